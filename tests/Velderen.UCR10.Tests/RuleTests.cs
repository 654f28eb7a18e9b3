/*
 * Calls the static helpers behind the jobs directly with buffers and values built in memory, so no
 * reader session is opened. It covers how ParseEpcList walks records, how RssiDbm maps raw
 * readings, and how KeyboardFormat rounds, range-checks and decodes its fields.
 */
using System;
using System.Linq;
using Xunit;

namespace Velderen.UCR10.Tests
{
    /// <summary>The rules the jobs rest on, where no job's test takes that path.</summary>
    public class RuleTests
    {
        [Fact]
        public void ParseEpcListDropsRepeatsAndCutRecordsAndCountsEmptyOnes()
        {
            // AABB, an empty record, AABB again, CCDD, then a record cut off at the end.
            var buf = new byte[] { 2, 0xAA, 0xBB, 100, 0, 7, 2, 0xAA, 0xBB, 50, 2, 0xCC, 0xDD, 60, 4, 1, 2 };
            // Each record is a length byte, that many EPC bytes and an RSSI byte. The third
            // argument caps how many records are read, and the empty record counts toward it. A
            // repeated EPC keeps its first RSSI, 100 rather than 50.
            var tags = Ucr10Reader.ParseEpcList(buf, buf.Length, 5, DateTime.Now);
            Assert.Equal(new[] { "AABB", "CCDD" }, tags.Select(t => t.Epc));
            Assert.Equal(100, tags[0].RawRssi);
            // With a count of 3, only AABB, the empty record and the repeat are read, which leaves
            // one tag.
            Assert.Single(Ucr10Reader.ParseEpcList(buf, buf.Length, 3, DateTime.Now));
            // Cutting the buffer at 13 bytes leaves CCDD without its RSSI byte, so that record is
            // dropped.
            Assert.Single(Ucr10Reader.ParseEpcList(buf, 13, 5, DateTime.Now));
        }

        [Fact]
        public void RssiDbmCountsFromEitherSideOf90AndClamps()
        {
            // Zero and negative readings give -100. From 90 upward a reading maps to raw minus
            // 129, so 90 gives -39. Below 90 it maps to raw minus 130, so 89 gives -41. Results
            // are held between -110 and -10, so 200 gives -10 and 5 gives -110.
            Assert.Equal(-100, Ucr10Reader.RssiDbm(0));
            Assert.Equal(-100, Ucr10Reader.RssiDbm(-3));
            Assert.Equal(-39, Ucr10Reader.RssiDbm(90));
            Assert.Equal(-41, Ucr10Reader.RssiDbm(89));
            Assert.Equal(-10, Ucr10Reader.RssiDbm(200));
            Assert.Equal(-110, Ucr10Reader.RssiDbm(5));
        }

        [Fact]
        public void KeyboardFormatRoundsIntervalsAndChecksRanges()
        {
            var f = KeyboardFormat.Default;
            // Tag intervals round half up to 10 ms steps, and repeat filters to 100 ms steps. The
            // key interval must lie in 1..255, 2551 ms is refused as a tag interval, and cut
            // offset and length may not exceed 64.
            Assert.Equal(10, f.WithTagIntervalMs(14).TagIntervalMs);
            Assert.Equal(20, f.WithTagIntervalMs(15).TagIntervalMs);
            Assert.Equal(25400, f.WithRepeatFilterMs(25449).RepeatFilterMs);
            Assert.Equal(25500, f.WithRepeatFilterMs(25450).RepeatFilterMs);
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithKeyIntervalMs(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithKeyIntervalMs(256));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithTagIntervalMs(2551));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithRepeatFilterMs(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithCut(65, 0, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithCut(0, 65, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => f.WithEncoding((KeyboardEncoding)4));
        }

        [Fact]
        public void KeyboardFormatRefusesLongOrUntypeableText()
        {
            var f = KeyboardFormat.Default;
            // Eight characters fit in a prefix and nine do not. A carriage return and a non-ASCII
            // letter are both refused.
            Assert.Equal("12345678", f.WithPrefix("12345678").Prefix);
            Assert.Throws<ArgumentException>(() => f.WithPrefix("123456789"));
            Assert.Throws<ArgumentException>(() => f.WithSuffix("\r"));
            Assert.Throws<ArgumentException>(() => f.WithSuffix("é"));
        }

        [Fact]
        public void KeyboardFormatFromBytesDefaultsAShortBlockAndClampsFields()
        {
            // A 22-byte block gives back the shared Default instance instead of a decoded format.
            Assert.Same(KeyboardFormat.Default, KeyboardFormat.FromBytes(new byte[32], 22));
            var b = new byte[32];
            // Bytes 1, 2 and 3 hold cut offset, cut length and encoding. Offset and length above
            // 64 are clamped to 64, and the unknown encoding 7 reads as Hex. The zero bytes left
            // elsewhere give the default key interval.
            b[1] = 200; b[2] = 65; b[3] = 7;
            var f = KeyboardFormat.FromBytes(b, 32);
            Assert.Equal(64, f.CutOffset);
            Assert.Equal(64, f.CutLength);
            Assert.Equal(KeyboardEncoding.Hex, f.Encoding);
            Assert.Equal(KeyboardFormat.Default.KeyIntervalMs, f.KeyIntervalMs);
        }
    }
}
