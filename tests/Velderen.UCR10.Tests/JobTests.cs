/*
 * Drives each public job of Ucr10Reader through the Field helper. A test describes the reader and
 * its tags as text lines such as "tag epc=... rssi=... tid=...", opens a reader over that
 * description, runs one job, and checks either the result or the Ucr10Exception status that is
 * thrown. Field.Write and Field.Reader let a test edit the description between sessions, and
 * Field.Unplug takes the reader away in the middle of a test. Settings such as power and region
 * are therefore proved by reading them back in a fresh session. Order inside each body matters:
 * settings go before InventoryOnce, and a running loop is stopped before the next one-shot call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Velderen.UCR10.Tests
{
    /// <summary>One test a job, through Ucr10Reader.Open() and the reader stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// A and B differ only in their last digit, so both begin with the bytes of the "E280 11"
        /// select mask, while C shares no prefix with them.
        /// </summary>
        internal const string A = "E28011606000020000000001", B = "E28011606000020000000002", C = "300833B2DDD9014000000000";

        /// <summary>
        /// Returns an array so that Assert.Equal checks both the order and the EPCs of the list a
        /// job returns.
        /// </summary>
        private static string[] Epcs(IEnumerable<Tag> tags) { return tags.Select(t => t.Epc).ToArray(); }

        [Fact]
        public void OpenReportsTheReaderAndPutsItBackInAnswerMode()
        {
            using (var r = Field.Open()) Assert.False(r.WasInKeyboardMode);
            // Swapping mode=0 for mode=9 makes the next Open find the reader out of answer mode.
            // Open must report that through WasInKeyboardMode and still leave IsKeyboardMode
            // false.
            Field.Write(Field.Reader.Replace("mode=0", "mode=9"));
            using (var r = Ucr10Reader.Open())
            {
                Assert.True(r.IsOpen);
                Assert.Equal("3.7", r.Info.Firmware);
                Assert.Equal("1A2B3C4D", r.Info.Serial);
                Assert.Equal(20, r.Info.PowerDbm);
                Assert.Same(Region.EU, r.Info.Region);
                Assert.Equal(0x0F, r.Info.ModuleType);
                Assert.True(r.WasInKeyboardMode);
                Assert.False(r.IsKeyboardMode());
            }
            // With the reader unplugged, Open throws NotFound instead of handing back a closed
            // reader.
            Field.Unplug();
            Field.Throws(Ucr10Exception.NotFound, () => Ucr10Reader.Open());
        }

        [Fact]
        public void SetPowerClampsAndSkipsAnUnchangedValue()
        {
            using (var r = Field.Open())
            {
                // Power is clamped into 0..26 dBm, so 30 comes back as 26 and -5 comes back as 0.
                r.SetPower(30);
                Assert.Equal(26, r.Power);
                r.SetPower(-5);
                Assert.Equal(0, r.Power);
                // After unplugging, SetPower(0) still returns because 0 is already the power and
                // no command goes out. Only the changed value 10 has to reach the reader, so that
                // call fails with NoReply.
                Field.Unplug();
                r.SetPower(0);
                Field.Throws(Ucr10Exception.NoReply, () => r.SetPower(10));
            }
            // A fresh session reads 0 dBm from the reader, which shows the clamped value was
            // written to the reader and not only kept in the object.
            using (var r = Field.Open()) Assert.Equal(0, r.Info.PowerDbm);
        }

        [Fact]
        public void SetRegionReachesTheReaderForEveryRegion()
        {
            // Each region is set in one session and checked in the next, so both the write and the
            // decoding of Info.Region are covered for every value.
            foreach (var region in Region.Values)
            {
                using (var r = Field.Open()) { r.SetRegion(region); Assert.Same(region, r.Region); }
                using (var r = Field.Open()) { Assert.Same(region, r.Info.Region); Assert.Same(region, r.Region); }
            }
            // Region.Of hands back the shared instance, which is why Assert.Same is used for
            // regions throughout.
            Assert.Same(Region.Korea, Region.Of(3, 0, 31));
            // With max=12 the reader reports a setting that no Region matches. Region and
            // Info.Region then come back null instead of Open throwing.
            Field.Write(Field.Reader.Replace("max=14", "max=12"));
            using (var r = Ucr10Reader.Open()) { Assert.Null(r.Region); Assert.Null(r.Info.Region); }
        }

        [Fact]
        public void InventoryOnceListsTheTagsSeen()
        {
            // Raw RSSI 110 and 85 become -19 and -45 dBm through RssiDbm. The tags come back in
            // the order the field lists them.
            using (var r = Field.Open($"tag epc={A} rssi=110\ntag epc={C} rssi=85"))
            {
                var tags = r.InventoryOnce(300);
                Assert.Equal(new[] { A, C }, Epcs(tags));
                Assert.Equal(110, tags[0].RawRssi);
                Assert.Equal(-19, tags[0].Rssi);
                Assert.Equal(-45, tags[1].Rssi);
                // Timestamp is local time, since it is compared against DateTime.Now.
                Assert.InRange(tags[0].Timestamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
            // A round that finds nothing gives an empty list, not null and not an exception.
            using (var r = Field.Open("", "NoTags")) Assert.Empty(r.InventoryOnce(300));
        }

        [Fact]
        public void InventoryOnceAnswersToTheTargetFlagAtSession2()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                r.Session = 2;
                r.InitialQ = 0;
                // At session 2 a tag that answers has its inventoried flag moved from A to B. With
                // the default target, the first round therefore finds the tag and the second finds
                // nothing. Setting BThenA makes it answer again.
                Assert.Single(r.InventoryOnce(100));
                Assert.Empty(r.InventoryOnce(100));
                r.Target = Target.BThenA;
                Assert.Single(r.InventoryOnce(100));
            }
        }

        [Fact]
        public void SelectMaskKeepsTheTagsWithThePrefix()
        {
            using (var r = Field.Open($"tag epc={A}\ntag epc={C}"))
            {
                // The mask is hex with spaces allowed, and it keeps only EPCs that begin with
                // those bytes: A does, C does not.
                r.SetSelectMask("E280 11");
                Assert.Equal(new[] { A }, Epcs(r.InventoryOnce(100)));
                // Passing null clears the mask, so every tag answers again.
                r.SetSelectMask(null);
                Assert.Equal(2, r.InventoryOnce(100).Count);
                // An odd number of hex digits is refused with ArgumentException, not with a
                // Ucr10Exception.
                Assert.Throws<ArgumentException>(() => r.SetSelectMask("E28"));
            }
        }

        [Fact]
        public void EmbeddedReadCarriesTheWordsAndCachesTids()
        {
            using (var r = Field.Open($"tag epc={A} tid=E2801160AAAA\ntag epc={C} tid=E2003412BBBB"))
            {
                // Word 0 for 2 words of the TID bank is the first eight hex digits, which arrive
                // on each tag as Data.
                r.SetEmbeddedRead(MemoryBank.Tid, 0, 2);
                Assert.Equal(new[] { "E2801160", "E2003412" }, r.InventoryOnce(100).Select(t => t.Data));
                // The description now holds only A, with a different TID, yet Data is unchanged:
                // the TID read earlier for that EPC is reused.
                Field.Write(Field.Reader + $"\ntag epc={A} tid=11112222");
                Assert.Equal("E2801160", r.InventoryOnce(100).Single().Data);
                // Changing the window reads the tag again, so word 1 of the new TID, 2222, comes
                // back rather than a slice of the cached TID.
                r.SetEmbeddedRead(MemoryBank.Tid, 1, 1);
                Assert.Equal("2222", r.InventoryOnce(100).Single().Data);
                // A null bank turns the embedded read off, and Data becomes an empty string rather
                // than null.
                r.SetEmbeddedRead(null, 0, 0);
                Assert.Equal("", r.InventoryOnce(100).Single().Data);
            }
        }

        [Fact]
        public void StartInventoryReportsTagsUntilStopped()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                var seen = new ManualResetEventSlim();
                var stopped = new ManualResetEventSlim();
                IReadOnlyList<Tag> got = null;
                // The callbacks run on the loop's thread, so the test waits on events and reads
                // got only after the loop has stopped. The null is the error callback.
                r.StartInventory(t => { got = t; seen.Set(); }, null, stopped.Set);
                Assert.True(seen.Wait(5000));
                Assert.True(r.IsInventoryRunning);
                // While the loop runs, both a one-shot round and a second loop are refused with
                // Busy.
                Field.Throws(Ucr10Exception.Busy, () => r.InventoryOnce(100));
                Field.Throws(Ucr10Exception.Busy, () => r.StartInventory(t => { }));
                r.StopInventory();
                Assert.True(stopped.Wait(5000));
                Assert.False(r.IsInventoryRunning);
                Assert.Equal(A, got.Single().Epc);
                // Once StopInventory has returned and the stopped callback has fired, one-shot
                // rounds work again.
                Assert.Single(r.InventoryOnce(100));
            }
        }

        [Fact]
        public void InventoryLoopReportsAnUnpluggedReaderOnceThenStops()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                var events = new List<string>();
                var seen = new ManualResetEventSlim();
                var stopped = new ManualResetEventSlim();
                // events is locked because both callbacks add to it from the loop thread while the
                // test thread reads it after the wait.
                r.StartInventory(t => seen.Set(), e => { lock (events) events.Add("error " + e.Status); },
                    () => { lock (events) events.Add("stopped"); stopped.Set(); });
                Assert.True(seen.Wait(5000));
                Field.Unplug();
                Assert.True(stopped.Wait(5000));
                // Losing the reader mid-loop gives exactly one error callback, with status 48,
                // followed by the stopped callback. The loop then ends on its own.
                Assert.Equal(new[] { "error 48", "stopped" }, events);
                Assert.False(r.IsInventoryRunning);
            }
        }

        [Fact]
        public void InventoryLoopSwapsADualTargetToFlagBAtSession2()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                r.Session = 2;
                r.Target = Target.AThenB;
                // rounds is counted with Interlocked because the tag callback runs on the loop
                // thread.
                int rounds = 0;
                var twice = new ManualResetEventSlim();
                r.StartInventory(t => { if (Interlocked.Increment(ref rounds) == 2) twice.Set(); });
                // The tag answers on A, then only again once the loop has turned to B.
                Assert.True(twice.Wait(5000));
                r.StopInventory();
            }
        }

        [Fact]
        public void FindNearestTagGivesTheStrongest()
        {
            // B has the highest raw RSSI, 120, so it is the nearest even though it is listed
            // second.
            using (var r = Field.Open($"tag epc={A} rssi=90\ntag epc={B} rssi=120\ntag epc={C} rssi=100"))
                Assert.Equal(B, r.FindNearestTag(300).Epc);
            // When nothing answers, FindNearestTag gives null rather than throwing.
            using (var r = Field.Open("", "NoTagNear")) Assert.Null(r.FindNearestTag(100));
        }

        [Fact]
        public void ReadGivesTheTagsWords()
        {
            using (var r = Field.Open($"tag epc={A} rssi=90 tid=E2801160200012345678\ntag epc={B} rssi=110 tid=E2003412013CF100"))
            {
                // Five words from TID word 0 give all 20 hex digits of A's TID.
                Assert.Equal("E2801160200012345678", r.Read(A, MemoryBank.Tid, 0, 5));
                // With a null EPC the read is not tied to one tag. Here B answers, the tag with
                // the higher RSSI.
                Assert.Equal("E2003412", r.Read(null, MemoryBank.Tid, 0, 2));
            }
        }

        [Fact]
        public void WriteReplacesTheWords()
        {
            using (var r = Field.Open($"tag epc={A} user=0000000000000000 access=11223344"))
            {
                // Words 1 and 2 of the User bank are replaced: spaces in the data are ignored, and
                // the access password comes last. Words 0 and 3 stay 0000, so reading four words
                // gives 0000BEEFCAFE0000.
                r.Write(A, MemoryBank.User, 1, "BEEF CAFE", "11223344");
                Assert.Equal("0000BEEFCAFE0000", r.Read(A, MemoryBank.User, 0, 4));
            }
        }

        [Fact]
        public void WriteEpcKeepsThePcOrRewritesItsLength()
        {
            const string Same = "E28011606000020000000099", Longer = "E2801160600002000000000000000099";
            using (var r = Field.Open($"tag epc={A}"))
            {
                // Word 1 of the EPC bank is the PC. Writing 3005 there gives a known starting
                // value. By the Gen2 layout its top five bits count the EPC length in words: 0x30
                // is 6 words, or 24 hex digits.
                r.Write(A, MemoryBank.Epc, 1, "3005");
                // Writing an EPC of the same length leaves the PC as it was written.
                r.WriteEpc(A, Same);
                Assert.Equal(Same, r.InventoryOnce(100).Single().Epc);
                Assert.Equal("3005", r.Read(Same, MemoryBank.Epc, 1, 1));
                // A 32-digit EPC is 8 words, so the length bits become 8 and the PC becomes 4005,
                // keeping the low bits 005.
                r.WriteEpc(Same, Longer);
                Assert.Equal(Longer, r.InventoryOnce(100).Single().Epc);
                Assert.Equal("4005", r.Read(Longer, MemoryBank.Epc, 1, 1));
                // Six digits are padded with zeros to whole words, giving 12345600, which is 2
                // words, so the PC becomes 1005. With a null EPC, the write goes to whichever tag
                // answers.
                r.WriteEpc(null, "123456");
                Assert.Equal("12345600", r.InventoryOnce(100).Single().Epc);
                Assert.Equal("1005", r.Read(null, MemoryBank.Epc, 1, 1));
            }
        }

        [Fact]
        public void LockGuardsTheArea()
        {
            using (var r = Field.Open($"tag epc={A} user=00000000 access=11223344"))
            {
                // Once the User area is locked, a write without the password fails with tag error
                // 4, while the same write with the password goes through.
                r.Lock(A, LockArea.User, LockAction.Lock, "11223344");
                Assert.Equal(4, Field.Throws(Ucr10Exception.TagErrorStatus, () => r.Write(A, MemoryBank.User, 0, "BEEF")).TagError);
                r.Write(A, MemoryBank.User, 0, "BEEF", "11223344");
                // A permanent lock refuses writes even with the password and cannot be unlocked.
                // The earlier BEEF stays in place.
                r.Lock(A, LockArea.User, LockAction.PermanentLock, "11223344");
                Field.Throws(Ucr10Exception.TagErrorStatus, () => r.Write(A, MemoryBank.User, 0, "CAFE", "11223344"));
                Field.Throws(Ucr10Exception.TagErrorStatus, () => r.Lock(A, LockArea.User, LockAction.Unlock, "11223344"));
                Assert.Equal("BEEF0000", r.Read(A, MemoryBank.User, 0, 2));
            }
        }

        [Fact]
        public void KillSilencesTheTag()
        {
            using (var r = Field.Open($"tag epc={A} kill=CAFEBABE\ntag epc={C}"))
            {
                // A wrong kill password has its own status. C has a zero kill password, which
                // gives ZeroKillPassword instead of a kill.
                Field.Throws(Ucr10Exception.WrongKillPassword, () => r.Kill(A, "00000001"));
                Field.Throws(Ucr10Exception.ZeroKillPassword, () => r.Kill(C, "00000001"));
                // Once killed, A no longer answers rounds, and a read aimed at it gives NoTag.
                r.Kill(A, "CAFEBABE");
                Assert.Equal(new[] { C }, Epcs(r.InventoryOnce(100)));
                Field.Throws(Ucr10Exception.NoTag, () => r.Read(A, MemoryBank.Epc, 0, 1));
            }
        }

        [Fact]
        public void KeyboardModeIsSetAndReadBack()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                // Switching to keyboard mode stops the running loop first, so IsInventoryRunning
                // is false afterwards.
                r.StartInventory(t => { });
                r.SetKeyboardMode(true);
                Assert.False(r.IsInventoryRunning);
                Assert.True(r.IsKeyboardMode());
                r.SetKeyboardMode(false);
                Assert.False(r.IsKeyboardMode());
            }
        }

        [Fact]
        public void KeyboardFormatIsStoredAndReadBack()
        {
            using (var r = Field.Open())
            {
                Assert.Equal(KeyboardFormat.Default, r.GetKeyboardFormat());
                // Each With call returns a format, so the calls chain. The intervals are whole 10
                // ms and 100 ms steps, so the rounding checked in RuleTests leaves them as given.
                var f = KeyboardFormat.Default.WithEncoding(KeyboardEncoding.Ascii).WithPrefix("ID:").WithSuffix("\t\n")
                    .WithCut(2, 4, true).WithKeyIntervalMs(7).WithTagIntervalMs(120).WithRepeatFilterMs(1500);
                r.SetKeyboardFormat(f);
                var back = r.GetKeyboardFormat();
                // Equality is by value: the format read back from the reader is another instance,
                // equal to the one written.
                Assert.Equal(f, back);
                Assert.Equal(KeyboardEncoding.Ascii, back.Encoding);
                Assert.Equal("ID:", back.Prefix);
                Assert.Equal("\t\n", back.Suffix);
                Assert.True(back.Cut && back.CutFromEnd);
                Assert.Equal(new[] { 2, 4, 7, 120, 1500 },
                    new[] { back.CutOffset, back.CutLength, back.KeyIntervalMs, back.TagIntervalMs, back.RepeatFilterMs });
            }
        }

        [Fact]
        public void CloseEndsTheSession()
        {
            var r = Field.Open($"tag epc={A}");
            // Close ends the session, and later calls throw NotOpen instead of reaching the
            // reader.
            r.Close();
            Assert.False(r.IsOpen);
            Field.Throws(Ucr10Exception.NotOpen, () => r.InventoryOnce(100));
            Field.Throws(Ucr10Exception.NotOpen, () => r.SetPower(10));
            // Calling Dispose after Close returns quietly.
            r.Dispose();
            // Dispose on its own also closes the reader, leaving the same NotOpen state.
            var again = Ucr10Reader.Open();
            again.Dispose();
            Assert.False(again.IsOpen);
            Field.Throws(Ucr10Exception.NotOpen, () => again.Read(A, MemoryBank.Epc, 2, 6));
        }

        [Fact]
        public void RefusalsCarryStatusTagErrorAndMessage()
        {
            using (var r = Field.Open($"tag epc={A} access=11223344 user=0000\ntag epc={C}"))
            {
                // A wrong access password has its own status and carries this message.
                var e = Field.Throws(Ucr10Exception.WrongAccessPassword, () => r.Read(A, MemoryBank.User, 0, 1, "11111111"));
                Assert.Equal("wrong access password", e.Message);
                // Locking the access-password area makes Reserved words 2 and 3 unreadable without
                // the password: tag error 4, with the message "memory is locked". With the
                // password, the read returns the password itself.
                r.Lock(A, LockArea.AccessPassword, LockAction.Lock, "11223344");
                e = Field.Throws(Ucr10Exception.TagErrorStatus, () => r.Read(A, MemoryBank.Reserved, 2, 2));
                Assert.Equal(4, e.TagError);
                Assert.Equal("tag error: memory is locked", e.Message);
                Assert.Equal("11223344", r.Read(A, MemoryBank.Reserved, 2, 2, "11223344"));
                // User holds only one word, so reading two gives tag error 3, a different code
                // from the lock's 4.
                Assert.Equal(3, Field.Throws(Ucr10Exception.TagErrorStatus, () => r.Read(A, MemoryBank.User, 0, 2)).TagError);
                // C has a zero access password, and locking it is refused with ZeroAccessPassword.
                Field.Throws(Ucr10Exception.ZeroAccessPassword, () => r.Lock(C, LockArea.User, LockAction.Lock, "11223344"));
                // An EPC that no tag answers to gives NoTag with the message "no tag found".
                Assert.Equal("no tag found", Field.Throws(Ucr10Exception.NoTag, () => r.Read("DEADBEEF", MemoryBank.Tid, 0, 1)).Message);
            }
        }

        [Fact]
        public void InvalidArgumentsAreRefusedBeforeTheReader()
        {
            using (var r = Field.Open($"tag epc={A}"))
            {
                // EPCs must be whole words, so 6 hex digits are refused here, while DEADBEEF, with
                // 8 digits, reaches the reader.
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Read("E28011", MemoryBank.Tid, 0, 1));
                // Passwords must be exactly eight hex digits with no spaces, unlike data, where
                // spaces are ignored.
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Read(A, MemoryBank.Tid, 0, 1, "1234"));
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Read(A, MemoryBank.Tid, 0, 1, "1234567G"));
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Kill(A, "0000 0000"));
                // Data must be whole words, and 33 words is more than one write accepts.
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Write(A, MemoryBank.User, 0, "ABC"));
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.Write(A, MemoryBank.User, 0, new string('0', 33 * 4)));
                // A new EPC with an odd number of digits is refused, even though 6 digits were
                // padded in WriteEpcKeepsThePcOrRewritesItsLength.
                Field.Throws(Ucr10Exception.InvalidArgument, () => r.WriteEpc(A, "12345"));
            }
        }

        [Fact]
        public void RawDriverCallsReachTheReader()
        {
            // Writing the description back unchanged gives the raw calls a plain reader. Load runs
            // before any native entry point is called.
            Field.Write(Field.Reader);
            Ucr10Native.Load();
            int handle = 0;
            byte address = 0xFF, mode = 0, rep = 0, filter = 0, x = 0;
            Assert.Equal(0, Ucr10Native.OpenUSBPort(ref handle));
            // The repeat and filter values set here come back in the fourth and fifth by-ref
            // parameters of GetSystemParameter. x absorbs every output the test does not check.
            Assert.Equal(0, Ucr10Native.SetActiveModeTagFilterTime(ref address, 1, 30, handle));
            Assert.Equal(0, Ucr10Native.GetSystemParameter(ref address, ref mode, ref x, ref rep, ref filter, ref x, ref x,
                ref x, new byte[2], ref x, new byte[100], ref x, ref x, ref x, handle));
            Assert.Equal(new byte[] { 1, 30 }, new[] { rep, filter });
            Assert.Equal(0, Ucr10Native.CloseUSBPort(handle));
            // A second CloseUSBPort on the same handle returns 55 instead of 0.
            Assert.Equal(55, Ucr10Native.CloseUSBPort(handle));
        }
    }
}
