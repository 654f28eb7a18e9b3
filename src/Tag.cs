using System;

namespace Velderen.UCR10
{
    /// <summary>
    /// One tag (an EPC) the reader saw, exactly as it arrived.
    /// </summary>
    public sealed class Tag
    {
        /// <summary>The tag's EPC, uppercase hex.</summary>
        public string Epc { get; }

        /// <summary>The signal strength in dBm, converted from <see cref="RawRssi"/>.</summary>
        public int Rssi { get; }

        /// <summary>The signal strength as the reader reports it.</summary>
        public int RawRssi { get; }

        /// <summary>
        /// Words read along with the tag, uppercase hex; empty if none.
        /// </summary>
        public string Data { get; }

        /// <summary>
        /// When the tag was read.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Rssi is derived once here from the raw value, and both are stored.
        /// </summary>
        internal Tag(string epc, int rawRssi, string data, DateTime timestamp)
        {
            Epc = epc;
            RawRssi = rawRssi;
            Rssi = Ucr10Reader.RssiDbm(rawRssi);
            // Null becomes "", so ToString's Data.Length never meets null.
            Data = data ?? "";
            Timestamp = timestamp;
        }

        /// <summary>
        /// Keeps the EPC, signal and Timestamp and replaces only the data. Tag has no setters, so a
        /// new Tag is returned.
        /// </summary>
        internal Tag WithData(string data) { return new Tag(Epc, RawRssi, data, Timestamp); }

        public override string ToString()
        {
            return Epc + " " + Rssi + " dBm" + (Data.Length == 0 ? "" : " data=" + Data);
        }
    }
}
