using System;

namespace Velderen.UCR10
{
    // The block's layout:
    //   0      cut flag      bit0 enable, bit1 cut from the end
    //   1      cut offset    0..64, bytes
    //   2      cut length    0 = to the end
    //   3      output type   0 Hex, 1 ASCII, 2 Char, 3 Regular
    //   4-11   prefix        8 chars
    //   12-19  suffix        8 chars
    //   20     key interval  ms, 1..255
    //   21     tag interval  ×10 ms, 0..2550
    //   22     repeat filter ×100 ms, 0..25500
    //   23-31  unused
    /// <summary>
    /// How tags are typed in keyboard mode: the reader acts as a keyboard and the computer
    /// reads them as typed text.
    /// </summary>
    public sealed class KeyboardFormat : IEquatable<KeyboardFormat>
    {
        /// <summary>The reader's block is 32 bytes: the cut bytes, output type, prefix/suffix 8 each, and the intervals.</summary>
        internal const int BlockSize = 32;

        /// <summary>
        /// Written to byte 3. FromBytes maps any value above 3 to 0.
        /// </summary>
        public KeyboardEncoding Encoding { get; }

        /// <summary>Sent before every tag's keystrokes, max 8 characters (\n and \t count).</summary>
        public string Prefix { get; }

        /// <summary>Sent after every tag's keystrokes, max 8 characters.</summary>
        public string Suffix { get; }

        /// <summary>
        /// Take a slice of the tag instead of the whole thing (0..64 bytes, see
        /// <see cref="WithCut"/>).
        /// </summary>
        public bool Cut { get; }
        /// <summary>
        /// Bit 1 of byte 0. WithoutCut resets it to false.
        /// </summary>
        public bool CutFromEnd { get; }
        /// <summary>
        /// Byte 1, 0..64. FromBytes clamps larger values to 64.
        /// </summary>
        public int CutOffset { get; }

        /// <summary>Bytes to take, 0 = to the end.</summary>
        public int CutLength { get; }

        /// <summary>Gap between keys, 1..255 ms.</summary>
        public int KeyIntervalMs { get; }

        /// <summary>Gap between tags, 0..2550 ms.</summary>
        public int TagIntervalMs { get; }

        /// <summary>A tag read twice within this, 0..25500 ms, comes out once.</summary>
        public int RepeatFilterMs { get; }

        /// <summary>
        /// Private: instances come only from Default, the With* methods and FromBytes. Every With*
        /// returns a new object, so an instance never changes.
        /// </summary>
        private KeyboardFormat(KeyboardEncoding encoding, string prefix, string suffix,
            bool cut, bool cutFromEnd, int cutOffset, int cutLength,
            int keyIntervalMs, int tagIntervalMs, int repeatFilterMs)
        {
            Encoding = encoding; Prefix = prefix; Suffix = suffix;
            Cut = cut; CutFromEnd = cutFromEnd; CutOffset = cutOffset; CutLength = cutLength;
            KeyIntervalMs = keyIntervalMs; TagIntervalMs = tagIntervalMs; RepeatFilterMs = repeatFilterMs;
        }

        /// <summary>Same format with a different encoding.</summary>
        public KeyboardFormat WithEncoding(KeyboardEncoding encoding)
        {
            // IsDefined rejects cast integers outside the enum, which would otherwise go into byte
            // 3 unchecked.
            if (!Enum.IsDefined(typeof(KeyboardEncoding), encoding)) { throw new ArgumentOutOfRangeException("encoding"); }
            return new KeyboardFormat(encoding, Prefix, Suffix, Cut, CutFromEnd, CutOffset, CutLength, KeyIntervalMs, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>Same format with a different prefix, 0..8 typeable characters.</summary>
        public KeyboardFormat WithPrefix(string text)
        {
            // A null text gives an empty prefix rather than an exception.
            return new KeyboardFormat(Encoding, Typeable(text, "prefix"), Suffix, Cut, CutFromEnd, CutOffset, CutLength, KeyIntervalMs, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>Same format with a different suffix, 0..8 typeable characters.</summary>
        public KeyboardFormat WithSuffix(string text)
        {
            return new KeyboardFormat(Encoding, Prefix, Typeable(text, "suffix"), Cut, CutFromEnd, CutOffset, CutLength, KeyIntervalMs, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>
        /// Same format, only these bytes of the tag typed, offset 0..64 and length 0..64
        /// from there, 0 to the end; fromEnd measures the offset from the last byte instead.
        /// </summary>
        public KeyboardFormat WithCut(int offsetBytes, int lengthBytes, bool fromEnd)
        {
            Check(offsetBytes, 0, 64, "offsetBytes");
            Check(lengthBytes, 0, 64, "lengthBytes");
            return new KeyboardFormat(Encoding, Prefix, Suffix, true, fromEnd, offsetBytes, lengthBytes, KeyIntervalMs, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>Same format, whole tag typed.</summary>
        public KeyboardFormat WithoutCut()
        {
            // Offset and length are reset to 0. Equals compares encoded bytes, so any two uncut
            // formats compare equal.
            return new KeyboardFormat(Encoding, Prefix, Suffix, false, false, 0, 0, KeyIntervalMs, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>
        /// Same format with a different gap between keys, 1..255 ms. Slow it down if some
        /// application on the other end drops keystrokes.
        /// </summary>
        public KeyboardFormat WithKeyIntervalMs(int ms)
        {
            // 0 is excluded because FromBytes reads a zero byte 20 back as the default 3 ms.
            Check(ms, 1, 255, "ms");
            return new KeyboardFormat(Encoding, Prefix, Suffix, Cut, CutFromEnd, CutOffset, CutLength, ms, TagIntervalMs, RepeatFilterMs);
        }

        /// <summary>Same format with a different gap between tags, 0..2550 ms, in 10 ms steps.</summary>
        public KeyboardFormat WithTagIntervalMs(int ms)
        {
            Check(ms, 0, 2550, "ms");
            // Rounds to the 10 ms step the block stores. Example: 14 → 10, 15 → 20, 2545 → 2550.
            // The maximum, 2550 / 10 = 255, still fits a byte.
            return new KeyboardFormat(Encoding, Prefix, Suffix, Cut, CutFromEnd, CutOffset, CutLength, KeyIntervalMs,
                (int)Math.Round(ms / 10.0, MidpointRounding.AwayFromZero) * 10, RepeatFilterMs);
        }

        /// <summary>
        /// Same format with a different repeat filter, 0..25500 ms, in 100 ms steps — 0
        /// turns filtering off (every reading of a tag still on the antenna gets typed).
        /// </summary>
        public KeyboardFormat WithRepeatFilterMs(int ms)
        {
            Check(ms, 0, 25500, "ms");
            // Example: 25449 → 25400, 25450 → 25500. 25500 / 100 = 255, the largest byte.
            return new KeyboardFormat(Encoding, Prefix, Suffix, Cut, CutFromEnd, CutOffset, CutLength, KeyIntervalMs, TagIntervalMs,
                (int)Math.Round(ms / 100.0, MidpointRounding.AwayFromZero) * 100);
        }

        internal byte[] ToBytes()
        {
            byte[] block = new byte[BlockSize];
            // Bit 0 = cut enabled, bit 1 = cut from the end.
            block[0] = (byte)((Cut ? 1 : 0) | (CutFromEnd ? 2 : 0));
            block[1] = (byte)CutOffset;
            block[2] = (byte)CutLength;
            block[3] = (byte)Encoding;
            // Typeable limits text to 8 ASCII characters, so it never spills into the suffix at 12
            // or the interval at 20. Unused bytes stay zero and end the text on reading.
            Put(block, 4, Prefix);
            Put(block, 12, Suffix);
            block[20] = (byte)KeyIntervalMs;
            // TagIntervalMs is always a multiple of 10 here, so the division is exact and at most
            // 255.
            block[21] = (byte)(TagIntervalMs / 10);
            block[22] = (byte)(RepeatFilterMs / 100);
            // Bytes 23..31 are always left zero.
            return block;
        }

        // A short or missing block reads as Default; out-of-range fields clamp instead of failing.
        internal static KeyboardFormat FromBytes(byte[] b, int len)
        {
            // 23 bytes cover offsets 0..22, the last field read. Anything shorter gives Default.
            if (b == null || len < 23 || b.Length < 23) { return Default; }
            int type = b[3] > 3 ? 0 : b[3];
            return new KeyboardFormat((KeyboardEncoding)type,
                Text(b, 4), Text(b, 12),
                (b[0] & 1) != 0, (b[0] & 2) != 0,
                Math.Min(64, (int)b[1]), Math.Min(64, (int)b[2]),
                b[20] == 0 ? Default.KeyIntervalMs : b[20], b[21] * 10, b[22] * 100);
        }

        private static void Put(byte[] b, int at, string s)
        {
            // One byte per char. Typeable keeps chars at 0x7E or below, so the cast loses nothing.
            for (int i = 0; i < s.Length; i++) { b[at + i] = (byte)s[i]; }
        }

        // To the first zero, 8 bytes at most.
        private static string Text(byte[] b, int at)
        {
            char[] chars = new char[8];
            int n = 0;
            // Stops at 8 bytes or the first zero. The highest index is 19, inside the 23-byte
            // minimum.
            for (int i = at; i < at + 8 && b[i] != 0; i++) { chars[n++] = (char)b[i]; }
            return new string(chars, 0, n);
        }

        // What the keyboard types verbatim: the ASCII graphics plus \n and \t.
        private static string Typeable(string s, string what)
        {
            if (s == null) { return ""; }
            if (s.Length > 8) { throw new ArgumentException(what + " can be at most 8 characters", what); }
            foreach (char c in s)
            {
                // 0x20..0x7E is printable ASCII including space. Other control characters are
                // rejected.
                if ((c < 0x20 || c > 0x7E) && c != '\n' && c != '\t')
                {
                    throw new ArgumentException(what + " can only hold plain ASCII characters, \\n and \\t", what);
                }
            }
            return s;
        }

        private static void Check(int v, int lo, int hi, string what)
        {
            if (v < lo || v > hi) { throw new ArgumentOutOfRangeException(what, what + " must be " + lo + ".." + hi); }
        }

        public bool Equals(KeyboardFormat other)
        {
            if (other == null) { return false; }
            // Equality is on the encoded block, so two formats are equal exactly when they would
            // write the same 32 bytes.
            byte[] a = ToBytes(), b = other.ToBytes();
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        public override bool Equals(object obj) { return Equals(obj as KeyboardFormat); }

        public override int GetHashCode()
        {
            int h = 17;
            // Built from the same bytes as Equals, so equal formats hash equally. The int
            // arithmetic wraps in the default unchecked context.
            foreach (byte x in ToBytes()) { h = h * 31 + x; }
            return h;
        }

        public override string ToString()
        {
            return "KeyboardFormat{" + Encoding + ", prefix=\"" + Escape(Prefix) + "\", suffix=\"" + Escape(Suffix) + "\""
                + (Cut ? ", cut " + CutOffset + "+" + CutLength + (CutFromEnd ? " from end" : "") : "")
                + ", repeat " + RepeatFilterMs + " ms}";
        }

        private static string Escape(string s) { return s.Replace("\n", "\\n").Replace("\t", "\\t"); }

        /// <summary>
        /// Typed as hex, Enter as a suffix, 3 ms between keys, 10 ms between tags and a
        /// 500 ms repeat filter.
        /// </summary>
        public static readonly KeyboardFormat Default = new KeyboardFormat(KeyboardEncoding.Hex, "", "\n",
            false, false, 0, 0, 3, 10, 500);
    }
}
