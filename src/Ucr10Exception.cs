/*
 * Carries a failed status from the reader DLL together with the tag's own error code, and builds
 * the message through Describe before the base constructor runs. Negative statuses are this SDK's
 * own and 0..255 are the reader's. Describe turns the known ones into text and falls back to a hex
 * byte for the rest. TagErrorText adds detail only under TagErrorStatus.
 */
using System;
using System.Globalization;

namespace Velderen.UCR10
{
    /// <summary>A VelderenUCR10.dll error status, with the tag's own code when there is one.</summary>
    public class Ucr10Exception : Exception
    {
        // The reader's status codes, plus negative ones of this SDK.
        public const int NotOpen = -1;
        public const int Busy = -3;
        public const int InvalidArgument = -4;
        public const int NotFound = -5;
        public const int WrongAccessPassword = 5;
        public const int ZeroAccessPassword = 12;
        public const int WrongKillPassword = 9;
        public const int ZeroKillPassword = 10;
        public const int UnsupportedByTag = 11;
        public const int WordsLocked = 16;
        public const int LockFailed = 17;
        public const int AlreadyLocked = 18;
        public const int NotSaved = 19;
        public const int SettingRejected = 20;
        public const int AntennaError = 248;
        public const int OperationFailed = 249;
        public const int WeakLink = 250;
        public const int NoTag = 251;
        public const int TagErrorStatus = 252;
        public const int LengthError = 253;
        public const int IllegalCommand = 254;
        public const int ParameterError = 255;
        /// <summary>
        /// Codes 49 to 56 have text in Describe, but only this one of that group has a constant.
        /// </summary>
        public const int NoReply = 48;

        /// <summary>The status as returned — negative for the SDK's own, 0..255 for the reader's.</summary>
        public int Status { get; }

        /// <summary>The tag's own error code when status is <see cref="TagErrorStatus"/>; 0 otherwise.</summary>
        public int TagError { get; }

        public Ucr10Exception(int status) : this(status, 0) { }

        /// <summary>
        /// Describe is static and is called in the base initializer, so it can use only the
        /// arguments, not Status or TagError, which are set afterwards.
        /// </summary>
        public Ucr10Exception(int status, int tagError) : base(Describe(status, tagError))
        {
            Status = status;
            TagError = tagError;
        }

        /// <summary>
        /// The message is taken as given and Describe is skipped; TagError keeps its default of 0.
        /// </summary>
        public Ucr10Exception(int status, string message) : base(message) { Status = status; }

        /// <summary>
        /// tagError is read only for TagErrorStatus; for every other status it is ignored, though
        /// the constructor still stores it. Status 0 yields "OK", so an exception built with 0
        /// carries that message.
        /// </summary>
        public static string Describe(int status, int tagError)
        {
            switch (status)
            {
                case NotOpen: return "reader not open";
                case Busy: return "an inventory is running";
                case InvalidArgument: return "invalid argument";
                case NotFound: return "no UCR10 found — plug it in";
                case 0: return "OK";
                case WrongAccessPassword: return "wrong access password";
                case WrongKillPassword: return "wrong kill password";
                case ZeroKillPassword: return "kill password can't be all zeros";
                case UnsupportedByTag: return "the tag doesn't support this command";
                case ZeroAccessPassword: return "this command needs a non-zero access password";
                case 13: return "the tag is read-protected";
                case 14: return "the tag isn't read-protected";
                case WordsLocked: return "some words are locked";
                case LockFailed: return "lock failed";
                case AlreadyLocked: return "already locked";
                case NotSaved: return "setting not saved (valid until the reader is unplugged)";
                case SettingRejected: return "the reader couldn't apply that setting";
                case 25: return "the tag doesn't support this command, or it needs a non-zero access password";
                case AntennaError: return "antenna check failed";
                case OperationFailed: return "operation failed";
                case WeakLink: return "tag found but the link was too weak — move closer";
                case NoTag: return "no tag found";
                case TagErrorStatus: return "tag error: " + TagErrorText(tagError);
                case LengthError: return "command length error";
                case IllegalCommand: return "the reader doesn't know this command";
                case NoReply: return "no reply from the reader";
                case 238: return "unexpected reply";
                case 49: return "garbled reply from the reader";
                case 50: return "reply of the wrong length";
                // 51 and 52 share one text, so the message alone does not tell them apart; Status
                // does.
                case 51: case 52: return "the reader is busy";
                case 53: return "the reader is already open";
                case 54: return "the reader is closed";
                case 55: return "invalid reader handle";
                case 56: return "invalid port";
                case ParameterError: return "invalid parameter";
                // Only the low byte is shown. Status 300 gives "error 0x2C", and an unlisted
                // negative such as -2 gives "error 0xFE".
                default: return "error 0x" + (status & 0xFF).ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        private static string TagErrorText(int e)
        {
            // Masked to the low byte, so 0x104 reads as 4, "memory is locked". Codes other than 3,
            // 4, 11 and 15 read "unspecified".
            switch (e & 0xFF)
            {
                case 3: return "address out of range for this tag";
                case 4: return "memory is locked";
                case 11: return "not enough power to write — move closer";
                case 15: return "not supported by this tag";
                default: return "unspecified";
            }
        }
    }
}
