using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Velderen.UCR10
{
    /// <summary>
    /// One UCR10 reader. Open() attaches to the first one plugged in.
    /// All the wire work takes turns on one lock, so a call on another thread waits rather than failing.
    /// </summary>
    public sealed class Ucr10Reader : IDisposable
    {
        public const int MaxPowerDbm = 26;

        #region Native constants
        internal const byte Antenna1 = 0x80;
        internal const int RoundScanTime = 10;
        internal const int MinScanTime = 3;
        internal const int QIdentify = 2;

        internal const byte WorkModeAnswer = 0;
        internal const byte WorkModeKeyboard = 9;
        internal const byte CfgKeyboardFormat = 0x4A;
        #endregion

        internal const int OpRetries = 3;
        internal const int TidReadsPerRound = 4;
        internal const int LedReadsPerRound = 16;
        internal const int TidMaxTries = 3;
        internal const int MaxSilentRounds = 3;
        private const int EpcListSize = 50000;

        private readonly IUcr10Native native;
        private readonly int handle;
        private bool closed;
        private volatile bool open;

        // What the reader said about itself at attach.
        private volatile ReaderInfo info;

        /// <summary>
        /// This is passed by ref to every native call, so the device's answers can replace it.
        /// </summary>
        private byte address = 0xFF;
        private volatile int q = 4;
        private int powerDbm = -1;
        private int regionKey = -1;

        // Whether the device was switched out of keyboard mode at attach.
        private volatile bool wasInKeyboardMode;

        // Inventory settings, kept here only.
        private volatile int session;
        private volatile Target target;
        private volatile byte[] mask;
        private volatile EmbeddedRead embed;

        private volatile Thread loop;
        // The inventory thread and every caller take turns at the device.
        private readonly FairLock io = new FairLock();

        // TID reads are what embedded reads cost; a tag that won't answer one would otherwise cost every
        // round forever. Keyed on epc — same tag comes back under the same one — and the words read.
        private readonly Dictionary<string, string> tidCache = new Dictionary<string, string>();
        /// <summary>
        /// Counts failed TID reads per EPC and words read. It is touched only under io and cleared only by Close.
        /// </summary>
        private readonly Dictionary<string, int> tidTries = new Dictionary<string, int>();

        /// <summary>
        /// One buffer serves every round. It is used only under io, so rounds never overlap on it.
        /// </summary>
        private readonly byte[] epcList = new byte[EpcListSize];
        private readonly object loopGate = new object();

        private Ucr10Reader(IUcr10Native native, int handle)
        { this.native = native; this.handle = handle; }

        /// <summary>Open the first UCR10 plugged in. Throws if there isn't one.</summary>
        public static Ucr10Reader Open()
        {
            Ucr10Native.Load();
            int handle = 0;
            if (Ucr10Native.OpenUSBPort(ref handle) != 0)
                throw new Ucr10Exception(Ucr10Exception.NotFound);
            var native = new DllNative();
            var r = new Ucr10Reader(native, handle);
            // If set-up fails, the port opened here is closed before the error goes on, so no
            // handle is left open.
            try { r.SetUp(); }
            catch { native.CloseUSBPort(handle); throw; }
            return r;
        }

        internal static Ucr10Reader Attach(IUcr10Native native, int handle)
        {
            var r = new Ucr10Reader(native, handle);
            r.SetUp();
            return r;
        }

        private void SetUp()
        {
            io.Enter();
            try
            {
                var soft = new byte[2];
                byte type = 0, maxFreq = 0, minFreq = 0, power = 0, unused = 0;
                if (native.GetReaderInformation(ref address, soft, ref type, ref unused, ref maxFreq, ref minFreq, ref power,
                        ref unused, ref unused, ref unused, ref unused, ref unused, handle) != 0)
                    throw new Ucr10Exception(Ucr10Exception.NoReply, "the UCR10 didn't answer — unplug it and plug it back in");

                var ser = new byte[4];
                // An unreadable serial number becomes an empty string rather than failing the
                // attach.
                var serial = native.GetSeriaNo(ref address, ser, handle) == 0 ? Hex.Of(ser) : "";

                // Put a board that was left in keyboard mode back to answer mode — an RFID arrives as
                // keystrokes there, not as tags. Remembered in WasInKeyboardMode.
                int mode = ReadWorkModeLocked(out int rc);
                // The mode is changed only if it was read successfully. A failed read leaves the
                // device in whatever mode it was.
                if (rc == 0 && mode != WorkModeAnswer)
                {
                    int set = native.SetWorkMode(ref address, WorkModeAnswer, handle);
                    // This is true only if the switch itself succeeded.
                    wasInKeyboardMode = set == 0;
                    Trace.TraceInformation("UCR10 was in work mode {0} -> answer mode: {1}", mode, Ucr10Exception.Describe(set, 0));
                }

                powerDbm = power;
                // The band's four bits are split across the top two bits of each byte, and the
                // channels sit in the low six bits. For example, maxFreq 0x8A and minFreq 0x40
                // give band 9, minCh 0 and maxCh 10.
                int band = (maxFreq & 0xC0) >> 4 | minFreq >> 6, minCh = minFreq & 0x3F, maxCh = maxFreq & 0x3F;
                regionKey = Key(band, minCh, maxCh);
                info = new ReaderInfo($"{soft[0]}.{soft[1]}", serial, powerDbm, Region.Of(band, minCh, maxCh), type);
                // `open` is set last because EnsureOpen reads it without the lock; nothing may
                // pass that check before info, power and region are filled.
                open = true;
            }
            finally { io.Exit(); }
        }

        private int ReadWorkModeLocked(out int rc)
        {
            byte workMode = 0, unused = 0;
            rc = native.GetSystemParameter(ref address, ref workMode, ref unused, ref unused, ref unused, ref unused,
                ref unused, ref unused, new byte[2], ref unused, new byte[100], ref unused, ref unused, ref unused, handle);
            return workMode;
        }

        public bool IsOpen => open;
        public ReaderInfo Info => info;

        /// <summary>Output power, dBm. On a board that won't answer, whatever it last said — 0 if it never did.</summary>
        public int Power => Math.Max(0, Volatile.Read(ref powerDbm));

        /// <summary>The configured region, or null on a band the table doesn't know — see <see cref="Info"/>.</summary>
        public Region Region
        {
            get
            {
                int key = Volatile.Read(ref regionKey);
                // A region whose key matches nothing in Region.Values gives null, even though Info
                // still describes it.
                foreach (var c in Region.Values) if (Key(c.Band, c.MinChannel, c.MaxChannel) == key) return c;
                return null;
            }
        }

        /// <summary>Whether the device was in keyboard mode when it was found, and was switched to answer mode.</summary>
        public bool WasInKeyboardMode => wasInKeyboardMode;

        private void EnsureOpen() { if (!open) throw new Ucr10Exception(Ucr10Exception.NotOpen); }

        private void EnsureIdle()
        {
            EnsureOpen();
            // One-off operations are refused while the inventory loop runs rather than
            // interleaving with it.
            if (loop != null) throw new Ucr10Exception(Ucr10Exception.Busy);
        }

        // ---- config --------------------------------------------------------------------------

        /// <summary>Set output power, 0-26 dBm. Idempotent — a no-op if it's already that, so it can be called every round.</summary>
        public void SetPower(int dbm)
        {
            EnsureOpen();
            // Out-of-range values are clamped silently: 30 becomes 26, and -5 becomes 0.
            int p = Math.Max(0, Math.Min(MaxPowerDbm, dbm));
            io.Enter();
            try
            {
                // The comparison is made under the lock, so two callers setting the same power
                // send it only once.
                if (p == powerDbm) return;
                int rc = native.SetRfPower(ref address, (byte)p, handle);
                if (rc != 0) throw new Ucr10Exception(rc);
                Volatile.Write(ref powerDbm, p);
            }
            finally { io.Exit(); }
        }

        /// <summary>Set the frequency band and channel range. A no-op if it's already that.</summary>
        public void SetRegion(Region region)
        {
            if (region == null) throw new ArgumentNullException(nameof(region));
            EnsureOpen();
            int key = Key(region.Band, region.MinChannel, region.MaxChannel);
            io.Enter();
            try
            {
                if (key == regionKey) return;
                // This is the inverse of the split made at attach. Band 9 with channels 0..10
                // sends active 0x8A and minimum 0x40, the same bytes that were read back.
                byte active = (byte)((region.Band & 0x0C) << 4 | (region.MaxChannel & 0x3F));
                byte minimum = (byte)((region.Band & 0x03) << 6 | (region.MinChannel & 0x3F));
                int rc = native.SetRegion(ref address, active, minimum, handle);
                if (rc != 0) throw new Ucr10Exception(rc);
                Volatile.Write(ref regionKey, key);
            }
            finally { io.Exit(); }
        }

        /// <summary>Session 0-3 — how long a tag stays itself rather than re-inventorying.</summary>
        public int Session
        {
            get => session;
            set { if (value < 0 || value > 3) throw new ArgumentOutOfRangeException(nameof(value), "session must be 0..3"); session = value; }
        }

        /// <summary>Which inventory flag A/B the first round answers to.</summary>
        public Target Target
        {
            get => target;
            set { if (!Enum.IsDefined(typeof(Target), value)) throw new ArgumentOutOfRangeException(nameof(value)); target = value; }
        }

        /// <summary>The Q a round starts at; 4 (16 slots) by default.</summary>
        public int InitialQ
        {
            get => q;
            set { if (value < 0 || value > 15) throw new ArgumentOutOfRangeException(nameof(value), "Q must be 0..15"); q = value; }
        }

        /// <summary>
        /// A hex prefix of the EPC bank to inventory against — the tags whose EPC begins with it. Null to
        /// clear.
        /// </summary>
        public void SetSelectMask(string epcPrefixHex)
        {
            // Null or whitespace clears the mask. Only spaces are stripped from inside the string.
            if (epcPrefixHex == null || epcPrefixHex.Trim().Length == 0) { mask = null; return; }
            string s = epcPrefixHex.Trim().Replace(" ", "");
            if (s.Length % 2 != 0) throw new ArgumentException("epcPrefixHex needs an even number of hex digits", nameof(epcPrefixHex));
            var b = Hex.OrNull(s);
            if (b == null) throw new ArgumentException("epcPrefixHex must be hex", nameof(epcPrefixHex));
            this.mask = b.Length == 0 ? null : b;
        }

        /// <summary>
        /// Read this bank out of every tag as a round finds it. <paramref name="bank"/> null turns it off;
        /// otherwise 1–32 words allowed.
        /// </summary>
        public void SetEmbeddedRead(MemoryBank? bank, int wordAddress, int wordCount)
        {
            if (bank == null) { embed = null; return; }
            if (!Enum.IsDefined(typeof(MemoryBank), bank.Value)) throw new ArgumentOutOfRangeException(nameof(bank));
            if (wordAddress < 0 || wordAddress > 255) throw new ArgumentOutOfRangeException(nameof(wordAddress), "wordAddress must be 0..255");
            if (wordCount < 1 || wordCount > 32) throw new ArgumentOutOfRangeException(nameof(wordCount), "wordCount must be 1..32");
            // The settings are replaced as one object, so a round always reads a consistent bank,
            // address and count.
            embed = new EmbeddedRead(bank.Value, wordAddress, wordCount);
        }

        // ---- inventory -----------------------------------------------------------------------

        /// <summary>
        /// Keep inventorying until <see cref="StopInventory"/> or <see cref="Close"/>. Each round that finds
        /// tags calls <paramref name="onTags"/> with them, on the inventory thread: Invoke if it needs a window.
        /// <paramref name="onError"/> is called once if the reader stops answering, and
        /// <paramref name="onStopped"/> whenever the loop ends.
        /// </summary>
        public void StartInventory(Action<IReadOnlyList<Tag>> onTags, Action<Ucr10Exception> onError = null, Action onStopped = null)
        {
            if (onTags == null) throw new ArgumentNullException(nameof(onTags));
            EnsureOpen();
            lock (loopGate)
            {
                // The check and the start happen under loopGate, so two callers can't both start a
                // loop.
                if (loop != null) throw new Ucr10Exception(Ucr10Exception.Busy);
                var t = new Thread(() => InventoryLoop(onTags, onError, onStopped)) { IsBackground = true, Name = "ucr10-inventory" };
                // The slot is filled before Start so that the new thread's first `loop == me`
                // check passes; filling it after could let the loop exit at once.
                loop = t;
                t.Start();
            }
        }

        public void StopInventory()
        {
            Thread t;
            lock (loopGate) { t = loop; loop = null; }
            // Joining from the loop's own thread, such as inside onTags, would wait on itself, so
            // that case only clears the slot. Otherwise this waits at most 7 s. The loop ends by
            // seeing the slot no longer holds its thread.
            if (t != null && t != Thread.CurrentThread) t.Join(7000);
        }

        public bool IsInventoryRunning => loop != null;

        private void InventoryLoop(Action<IReadOnlyList<Tag>> onTags, Action<Ucr10Exception> onError, Action onStopped)
        {
            var me = Thread.CurrentThread;
            // Only the starting flag comes from this read. RoundTarget reads `target` live each
            // round, so a change to Target mid-loop takes effect.
            var tgt = target;
            bool onB = tgt == Target.B || tgt == Target.BThenA;
            int idle = 0, linkErrors = 0;
            try
            {
                while (loop == me && open)
                {
                    List<Tag> tags; int rc;
                    io.Enter();
                    // This is re-checked after taking the lock, because Stop or Close may have run
                    // while this thread waited. A thrown round counts as a link error (0x30) with
                    // no tags.
                    try { if (loop != me || !open) break; rc = RoundLocked(q, session, RoundTarget(onB), RoundScanTime, out tags); tags = FillEmbeddedLocked(tags, budgeted: true); }
                    catch (Exception e) { Trace.TraceWarning("UCR10 inventory round error: " + e); rc = Ucr10Exception.NoReply; tags = new List<Tag>(); }
                    finally { io.Exit(); }

                    // The callback runs after the lock is released, so other callers aren't held
                    // up by it. A callback that throws only leaves a trace.
                    if (tags.Count > 0) { try { onTags(tags.AsReadOnly()); } catch (Exception e) { Trace.TraceWarning("UCR10 onTags threw: " + e); } }

                    // A link error counts only when the round also found nothing. Three such
                    // rounds in a row end the loop, and any other round resets the count.
                    if (IsLinkError(rc) && tags.Count == 0)
                    {
                        if (++linkErrors >= MaxSilentRounds && loop == me)
                        {
                            // The slot is cleared before onError runs, so IsInventoryRunning is
                            // already false inside it. The finally still calls onStopped
                            // afterwards.
                            lock (loopGate) { if (loop == me) loop = null; }
                            try { onError?.Invoke(new Ucr10Exception(Ucr10Exception.NoReply, "the UCR10 stopped answering — check the USB-C connection")); }
                            catch (Exception e) { Trace.TraceWarning("UCR10 onError threw: " + e); }
                            return;
                        }
                    }
                    else linkErrors = 0;

                    if (tags.Count == 0)
                    {
                        // Nothing answered on this flag — after two empty rounds swap the next round onto
                        // the other one, on a dual target (A-then-B or B-then-A) at session 2 or 3.
                        if (IsDualTarget() && session >= 2 && ++idle >= 2) { onB = !onB; idle = 0; }
                        // A short pause after an empty round keeps an idle loop from hammering the
                        // device.
                        Thread.Sleep(5);
                    }
                    else idle = 0;
                }
            }
            finally
            {
                // Clear the slot only if it is still this thread's.
                lock (loopGate) { if (loop == me) loop = null; }
                try { onStopped?.Invoke(); } catch (Exception e) { Trace.TraceWarning("UCR10 onStopped threw: " + e); }
            }
        }

        private bool IsDualTarget() => target == Target.AThenB || target == Target.BThenA;
        /// <summary>
        /// 0 is flag A and 1 is flag B. A dual target uses whichever flag onB currently says.
        /// </summary>
        private int RoundTarget(bool onB) => target == Target.A ? 0 : target == Target.B ? 1 : (onB ? 1 : 0);

        /// <summary>
        /// One round, gathered in a window rather than handed over as it comes in: every tag within
        /// <paramref name="timeoutMs"/>, once. Returns empty on nothing seen; throws if the round failed
        /// and found nothing.
        /// </summary>
        public IReadOnlyList<Tag> InventoryOnce(int timeoutMs)
        {
            EnsureIdle();
            // Scan time is in tenths of a second, rounded up: 250 ms gives 3 and 1000 ms gives 10.
            // It is never below MinScanTime and at most 255, since it goes down as a byte.
            int scan = Clamp((timeoutMs + 99) / 100, MinScanTime, 255);
            io.Enter();
            try
            {
                var tgt = target;
                bool onB = tgt == Target.B || tgt == Target.BThenA;
                // A single round on the starting flag; no A/B swap happens here.
                int rc = RoundLocked(q, session, onB ? 1 : 0, scan, out var tags);
                if (tags.Count == 0 && rc != 0) throw new Ucr10Exception(rc);
                return FillEmbeddedLocked(tags, budgeted: false).AsReadOnly();
            }
            finally { io.Exit(); }
        }

        /// <summary>
        /// The tag with the strongest signal in the first round that finds any, or null if none is seen
        /// within <paramref name="timeoutMs"/> — for locating one item of stock among many.
        /// </summary>
        public Tag FindNearestTag(int timeoutMs)
        {
            EnsureIdle();
            var sw = Stopwatch.StartNew();
            long limit = Math.Max(100, timeoutMs);
            // Each round is capped at RoundScanTime, so the loop can retry short rounds until the
            // limit instead of waiting out one long one.
            int scan = Clamp((timeoutMs + 99) / 100, MinScanTime, RoundScanTime);
            io.Enter();
            try
            {
                do
                {
                    // Q, session and flag are fixed here whatever the inventory settings say,
                    // though the select mask still applies. A failed round is ignored and simply
                    // retried until time runs out.
                    RoundLocked(QIdentify, 0, 0, scan, out var tags);
                    Tag best = null;
                    // On equal RawRssi the first tag seen wins.
                    foreach (var t in tags) if (best == null || t.RawRssi > best.RawRssi) best = t;
                    if (best != null) return FillEmbeddedLocked(new List<Tag> { best }, budgeted: false)[0];
                }
                while (open && sw.ElapsedMilliseconds < limit);
                return null;
            }
            finally { io.Exit(); }
        }

        internal int RoundLocked(int qValue, int sess, int tgt, int scanTime, out List<Tag> tags)
        {
            byte bank = 0; byte[] adr = NoMaskAdr, data = NoMaskData; byte len = 0, flag = 0;
            var m = mask;
            if (m != null)
            {
                // The mask length goes down as a bit count in one byte, so 31 bytes (248 bits) is
                // the most that fits; 32 bytes would be 256 and wrap to 0.
                int l = Math.Min(m.Length, 31);
                // Bank 1 is the EPC bank, and bit 32 is where the EPC begins, after the CRC and PC
                // words, so the mask matches an EPC prefix.
                bank = (byte)MemoryBank.Epc; adr = new byte[] { 0, 32 }; len = (byte)(l * 8); data = new byte[l];
                Array.Copy(m, data, l);
                flag = 1;
            }
            byte antennaOut = 0; int total = 0, tagCount = 0, rc;
            rc = native.Inventory_G2(ref address, (byte)qValue, (byte)sess, bank, adr, len, data, flag,
                0, 0, 0, (byte)tgt, Antenna1, (byte)scanTime, 1,
                epcList, ref antennaOut, ref total, ref tagCount, handle);
            // Statuses 0-4 and 0xFB still carry a usable list, and they are reported as 0. Any
            // other status yields no tags and is returned, which makes a non-zero result always
            // mean an empty list.
            bool dataOk = rc <= 4 || rc == Ucr10Exception.NoTag;
            tags = dataOk ? ParseEpcList(epcList, total, tagCount, DateTime.Now) : new List<Tag>();
            return dataOk ? 0 : rc;
        }

        /// <summary>
        /// The EPC list a round fills in is a run of tags, each a length byte then that many EPC bytes then
        /// an RSSI byte. Returns the distinct tags, at most <paramref name="count"/> of them, never reading
        /// past <paramref name="totalLen"/>.
        /// </summary>
        internal static List<Tag> ParseEpcList(byte[] buf, int totalLen, int count, DateTime now)
        {
            // The capacity is capped so that a bad count from the device can't force a huge
            // allocation.
            var tags = new List<Tag>(Math.Max(0, Math.Min(count, 1024)));
            var seen = new HashSet<string>();
            int limit = Math.Min(Math.Max(0, totalLen), buf.Length);
            for (int p = 0, n = 0; n < count && p < limit; n++)
            {
                int len = buf[p];
                // Each record takes len + 2 bytes (length, EPC, RSSI). A record that would run
                // past the limit ends the parse, so a truncated tail is dropped. A 12-byte EPC at
                // p = 0 needs bytes 0..13, and the next record starts at 14.
                if (p + len + 2 > limit) break;
                // A zero-length record adds no tag but still uses up one of the count and advances
                // by 2.
                if (len > 0)
                {
                    string epc = Hex.Of(buf, p + 1, len);
                    // When an EPC appears twice, the first record's RSSI is the one kept.
                    if (seen.Add(epc)) tags.Add(new Tag(epc, buf[p + 1 + len], "", now));
                }
                p += len + 2;
            }
            return tags;
        }

        private List<Tag> FillEmbeddedLocked(List<Tag> tags, bool budgeted)
        {
            var e = embed;
            if (e == null || tags.Count == 0) return tags;
            bool tid = e.Bank == MemoryBank.Tid;
            // One-off calls read every tag. The inventory loop caps reads per round (4 for TID, 16
            // otherwise) so a crowd of tags can't stretch a round. Tags past the cap pass through
            // without data, in their original order.
            int budget = !budgeted ? int.MaxValue : tid ? TidReadsPerRound : LedReadsPerRound;
            var filled = new List<Tag>(tags.Count);
            foreach (var tag in tags)
            {
                // A changed address or count is a new read, not answered with the words cached before.
                string key = tag.Epc + "@" + e.Address + "+" + e.Words;
                // Cache hits and tags that have given up cost nothing against the budget.
                if (tid && tidCache.TryGetValue(key, out var cached)) { filled.Add(tag.WithData(cached)); continue; }
                if (tid && tidTries.TryGetValue(key, out var tries) && tries >= TidMaxTries) { filled.Add(tag); continue; }
                // The budget is checked after the decrement's old value, so exactly `budget` reads
                // happen per round.
                if (budget-- <= 0) { filled.Add(tag); continue; }     // over budget this round
                string got = ReadEmbeddedLocked(tag.Epc, e);
                if (got != null)
                {
                    if (tid) tidCache[key] = got;
                    filled.Add(tag.WithData(got));
                }
                else
                {
                    // Failures are counted only for TID. Once an EPC reaches TidMaxTries for a read it
                    // is never read so again until Close clears the counts. Other banks are retried
                    // every round within the budget.
                    if (tid) tidTries[key] = tidTries.TryGetValue(key, out var prior) ? prior + 1 : 1;
                    filled.Add(tag);
                }
            }
            return filled;
        }

        private string ReadEmbeddedLocked(string epcHex, EmbeddedRead e)
        {
            var epc = Hex.OrNull(epcHex) ?? NoEpc;
            // An EPC that can't be addressed (empty, odd byte count, over 15 words) yields no data
            // rather than an error, and the tag passes through as is.
            if (epc.Length == 0 || epc.Length % 2 != 0 || epc.Length > 30) return null;
            int n = Math.Max(1, e.Words);
            var data = new byte[Math.Max(320, n * 2)];
            int err = 0;
            int rc = native.ReadData_G2(ref address, epc, (byte)(epc.Length / 2),
                (byte)e.Bank, (byte)e.Address, (byte)n,
                new byte[4], 0, NoMaskAdr, 0, NoMaskData, data, ref err, handle);
            return rc == 0 ? Hex.Of(data, 0, n * 2) : null;
        }

        // ---- operations ----------------------------------------------------------------------

        /// <summary>
        /// Read <paramref name="wordCount"/> words (up to 120) from a bank, as hex.
        /// </summary>
        public string Read(string epc, MemoryBank bank, int wordAddress, int wordCount, string accessPassword = null)
        {
            CheckBank(bank);
            if (wordAddress < 0 || wordAddress > 255) throw Invalid("wordAddress must be 0..255");
            if (wordCount < 1 || wordCount > 120) throw Invalid("wordCount must be 1..120");
            var e = EpcArg(epc); var pwd = PwdArg(accessPassword);
            EnsureIdle();
            var data = new byte[Math.Max(320, wordCount * 2)]; int err = 0, rc;
            io.Enter();
            try
            {
                rc = 0;
                for (int attempt = 0; attempt < OpRetries; attempt++)
                {
                    rc = native.ReadData_G2(ref address, e ?? NoEpc, Words(e), (byte)bank, (byte)wordAddress, (byte)wordCount,
                        pwd, 0, NoMaskAdr, 0, NoMaskData, data, ref err, handle);
                    // Status 5 stops the retries as well as success, and is then thrown with the
                    // error code.
                    if (rc == 0 || rc == Ucr10Exception.WrongAccessPassword) break;
                }
                if (rc != 0) throw new Ucr10Exception(rc, err);
                return Hex.Of(data, 0, wordCount * 2);
            }
            finally { io.Exit(); }
        }

        /// <summary>
        /// Write whole 16-bit words, at most 32, to a bank. Everything on the tag at those words is replaced.
        /// </summary>
        public void Write(string epc, MemoryBank bank, int wordAddress, string dataHex, string accessPassword = null)
        {
            CheckBank(bank);
            if (wordAddress < 0 || wordAddress > 255) throw Invalid("wordAddress must be 0..255");
            string s = dataHex == null ? "" : dataHex.Trim().Replace(" ", "");
            if (s.Length == 0) throw Invalid("no data to write");
            if (s.Length % 4 != 0) throw Invalid("data must be whole 16-bit words (a multiple of 4 hex digits)");
            var b = Hex.OrNull(s);
            if (b == null) throw Invalid("dataHex must be hex");
            // 64 bytes is 32 words.
            if (b.Length > 64) throw Invalid("write at most 32 words at a time");
            var e = EpcArg(epc); var pwd = PwdArg(accessPassword);
            EnsureIdle();
            int err = 0;
            io.Enter();
            try
            {
                int rc = WriteWordsLocked(e, (byte)bank, wordAddress, b, pwd, ref err);
                if (rc != 0) throw new Ucr10Exception(rc, err);
            }
            finally { io.Exit(); }
        }

        private int WriteWordsLocked(byte[] tag, byte bank, int wordAddress, byte[] data, byte[] pwd, ref int err)
        {
            int rc = 0;
            for (int attempt = 0; attempt < OpRetries; attempt++)
            {
                rc = native.WriteData_G2(ref address, tag ?? NoEpc, (byte)(data.Length / 2),
                    Words(tag), bank, (byte)wordAddress, data, pwd, 0, NoMaskAdr, 0, NoMaskData, ref err, handle);
                if (rc == 0 || rc == Ucr10Exception.WrongAccessPassword) break;
            }
            return rc;
        }

        /// <summary>
        /// Point a tag at a new EPC. <paramref name="currentEpc"/> null writes whichever tag is on the air;
        /// otherwise the tag's PC word is read first and its length field brought in line with the new EPC.
        /// </summary>
        public void WriteEpc(string currentEpc, string newEpc, string accessPassword = null)
        {
            var s = newEpc == null ? "" : newEpc.Trim().Replace(" ", "");
            if (s.Length == 0) throw Invalid("no EPC to write");
            if (s.Length % 2 != 0) throw Invalid("newEpc must be whole bytes (an even number of hex digits)");
            var b = Hex.OrNull(s);
            if (b == null) throw Invalid("newEpc must be hex");
            // The byte count is padded to whole words, so 13 bytes becomes 14 (7 words). The
            // 15-word limit is checked after padding.
            if (b.Length % 2 != 0) Array.Resize(ref b, b.Length + 1);     // whole words: pad with a zero byte
            if (b.Length > 30) throw Invalid("an EPC can be at most 15 words (240 bits)");
            var cur = EpcArg(currentEpc); var pwd = PwdArg(accessPassword);
            EnsureIdle();
            int err = 0;
            io.Enter();
            try
            {
                if (cur == null)
                {
                    // With no current EPC the tag isn't addressed and its PC isn't read; whichever
                    // tag answers gets the new EPC.
                    int rc = native.WriteEPC_G2(ref address, pwd, b, (byte)(b.Length / 2), ref err, handle);
                    if (rc != 0) throw new Ucr10Exception(rc, err);
                    return;
                }
                // Keep the PC (it carries the EPC's length in words), or write length + EPC together.
                var pc = new byte[320];
                int readRc = -1;
                // readRc starts at -1 so at least one read is made. As in the other retry loops,
                // status 5 stops retrying as well as success.
                for (int attempt = 0; attempt < OpRetries && readRc != 0 && readRc != Ucr10Exception.WrongAccessPassword; attempt++)
                    readRc = native.ReadData_G2(ref address, cur, Words(cur), (byte)MemoryBank.Epc, 1, 1,
                        pwd, 0, NoMaskAdr, 0, NoMaskData, pc, ref err, handle);
                if (readRc != 0) throw new Ucr10Exception(readRc, "couldn't read the tag's PC word: " + Ucr10Exception.Describe(readRc, err));
                int oldPc = (pc[0] << 8) | pc[1];
                // The length lives in the PC's top five bits, and the rest is kept. For example,
                // old PC 0x3000 (6 words) with an 8-word EPC gives 0x4000.
                int newPc = PcFor(oldPc, b.Length / 2);
                int writeRc;
                // When the length is unchanged, only the EPC from word 2 is written. Otherwise PC
                // and EPC go in one write from word 1, so the tag never carries a length that
                // disagrees with its EPC.
                if (newPc == oldPc) writeRc = WriteWordsLocked(cur, (byte)MemoryBank.Epc, 2, b, pwd, ref err);
                else
                {
                    var both = new byte[2 + b.Length];
                    both[0] = (byte)(newPc >> 8); both[1] = (byte)newPc;
                    Array.Copy(b, 0, both, 2, b.Length);
                    writeRc = WriteWordsLocked(cur, (byte)MemoryBank.Epc, 1, both, pwd, ref err);
                }
                if (writeRc != 0) throw new Ucr10Exception(writeRc, err);
            }
            finally { io.Exit(); }
        }

        /// <summary>The PC word after changing the EPC to <paramref name="epcWords"/> words, keeping what else it says. The length is the PC's top 5 bits.</summary>
        internal static int PcFor(int oldPc, int epcWords) => (oldPc & 0x07FF) | ((epcWords & 0x1F) << 11);

        /// <summary>
        /// Lock a memory area, as <paramref name="action"/> says. The access password is how the tag knows
        /// the change is allowed.
        /// </summary>
        public void Lock(string epc, LockArea area, LockAction action, string accessPassword)
        {
            if (!Enum.IsDefined(typeof(LockArea), area)) throw new ArgumentOutOfRangeException(nameof(area));
            if (!Enum.IsDefined(typeof(LockAction), action)) throw new ArgumentOutOfRangeException(nameof(action));
            var e = EpcArg(epc); var pwd = PwdArg(accessPassword);
            EnsureIdle();
            int err = 0;
            io.Enter();
            try
            {
                int rc = native.Lock_G2(ref address, e ?? NoEpc, Words(e), (byte)area, (byte)action, pwd, 0, NoMaskAdr, 0, NoMaskData, ref err, handle);
                if (rc != 0) throw new Ucr10Exception(rc, err);
            }
            finally { io.Exit(); }
        }

        /// <summary>
        /// Switch a tag off for good — it stops answering inventories. Needs its kill password, which can't
        /// be zero: a tag ignores a kill with a zero password.
        /// </summary>
        public void Kill(string epc, string killPassword)
        {
            var pwd = PwdArg(killPassword);
            // An empty or missing kill password becomes four zero bytes, so it is rejected here
            // too.
            if (pwd[0] == 0 && pwd[1] == 0 && pwd[2] == 0 && pwd[3] == 0)
                throw Invalid("kill password can't be 00000000 — tags ignore a kill with a zero password");
            var e = EpcArg(epc);
            EnsureIdle();
            int err = 0;
            io.Enter();
            try
            {
                int rc = native.KillTag_G2(ref address, e ?? NoEpc, Words(e), pwd, 0, NoMaskAdr, 0, NoMaskData, ref err, handle);
                if (rc != 0) throw new Ucr10Exception(rc, err);
            }
            finally { io.Exit(); }
        }

        /// <summary>
        /// Put the reader into keyboard (HID) mode: every tag read becomes keystrokes typed at whatever has
        /// focus. Off puts it back into answer mode.
        /// </summary>
        public void SetKeyboardMode(bool on)
        {
            EnsureOpen();
            StopInventory();          // a round in flight would answer to the old mode
            io.Enter();
            try
            {
                int rc = native.SetWorkMode(ref address, on ? WorkModeKeyboard : WorkModeAnswer, handle);
                if (rc != 0) throw new Ucr10Exception(rc);
            }
            finally { io.Exit(); }
        }

        /// <summary>How keyboard mode types — see <see cref="KeyboardFormat"/>.</summary>
        public void SetKeyboardFormat(KeyboardFormat format)
        {
            if (format == null) throw new ArgumentNullException(nameof(format));
            EnsureOpen();
            var value = format.ToBytes();
            io.Enter();
            try
            {
                int rc = native.SetCfgParameter(ref address, 0, CfgKeyboardFormat, value, value.Length, handle);
                if (rc != 0) throw new Ucr10Exception(rc);
            }
            finally { io.Exit(); }
        }

        public KeyboardFormat GetKeyboardFormat()
        {
            EnsureOpen();
            var buf = new byte[256]; int len = 0;
            io.Enter();
            try
            {
                int rc = native.GetCfgParameter(ref address, CfgKeyboardFormat, buf, ref len, handle);
                if (rc != 0) throw new Ucr10Exception(rc);
                return KeyboardFormat.FromBytes(buf, len);
            }
            finally { io.Exit(); }
        }

        /// <summary>Whether the device is currently in keyboard mode (read back, not remembered — it survives the app going away).</summary>
        public bool IsKeyboardMode()
        {
            EnsureIdle();
            io.Enter();
            try
            {
                int mode = ReadWorkModeLocked(out int rc);
                if (rc != 0) throw new Ucr10Exception(rc);
                return mode != WorkModeAnswer;
            }
            finally { io.Exit(); }
        }

        // ---- cleanup -------------------------------------------------------------------------

        public void Close()
        {
            StopInventory();
            io.Enter();
            try
            {
                // `open` is cleared before the `closed` check, so a repeat Close still leaves the
                // reader unusable. The loop was stopped first, so the port isn't closed under a
                // running round.
                open = false;
                if (closed) return;
                closed = true;
                try { native.CloseUSBPort(handle); }
                catch (Exception e) { Trace.TraceWarning("UCR10 close: " + e); }
                // The TID cache and failure counts live only as long as the port is open.
                tidCache.Clear(); tidTries.Clear();
            }
            finally { io.Exit(); }
        }

        public void Dispose() => Close();

        // ---- conversions ---------------------------------------------------------------------

        /// <summary>
        /// dBm from a raw RSSI byte: 90 and up count from 129, below that from 130, kept within -110..-10.
        /// 0 or less is -100.
        /// </summary>
        internal static int RssiDbm(int raw)
        {
            if (raw <= 0) return -100;
            // 90 gives -39 and 89 gives -41, so -40 is never returned. Raw 200 would give 71,
            // which is clamped to -10.
            int dbm = raw >= 90 ? raw - 129 : raw - 130;
            return Math.Max(-110, Math.Min(-10, dbm));
        }

        /// <summary>
        /// The statuses 0x30–0x38: the round failed at the reader or the link, rather than finding no tags.
        /// </summary>
        private static bool IsLinkError(int rc) => rc >= Ucr10Exception.NoReply && rc <= 0x38;

        /// <summary>
        /// Band goes in bits 16 and up, the max channel in bits 8-15 and the min channel in bits
        /// 0-7. For example, band 9, min 0 and max 10 give 0x090A00.
        /// </summary>
        private static int Key(int band, int minChannel, int maxChannel) => band << 16 | maxChannel << 8 | minChannel;
        /// <summary>
        /// 0 means no EPC was given, so the call addresses whichever tag is on the air.
        /// </summary>
        private static byte Words(byte[] epc) => (byte)(epc == null ? 0 : epc.Length / 2);
        private static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));
        private static Ucr10Exception Invalid(string why) => new Ucr10Exception(Ucr10Exception.InvalidArgument, why);

        private static void CheckBank(MemoryBank bank)
        { if (!Enum.IsDefined(typeof(MemoryBank), bank)) throw new ArgumentOutOfRangeException(nameof(bank)); }

        /// <summary>null for "the tag on the air".</summary>
        private static byte[] EpcArg(string epc)
        {
            if (epc == null || epc.Trim().Length == 0) return null;
            string s = epc.Trim().Replace(" ", "");
            // A multiple of 4 hex digits and at most 30 bytes, which is 15 words.
            if (s.Length % 4 != 0) throw Invalid("epc must be whole 16-bit words (a multiple of 4 hex digits)");
            var b = Hex.OrNull(s);
            if (b == null || b.Length == 0) throw Invalid("epc must be hex");
            if (b.Length > 30) throw Invalid("an EPC longer than 15 words can't be addressed");
            return b;
        }

        private static byte[] PwdArg(string pwd)
        {
            // A missing password is sent as 00000000.
            if (pwd == null || pwd.Trim().Length == 0) return new byte[4];
            string s = pwd.Trim().Replace(" ", "");
            // It must be exactly 8 hex digits once spaces are removed; any other length is
            // rejected.
            var b = s.Length == 8 ? Hex.OrNull(s) : null;
            if (b == null) throw Invalid("a password is 8 hex digits");
            return b;
        }

        private static readonly byte[] NoEpc = new byte[0];
        private static readonly byte[] NoMaskAdr = new byte[2];
        private static readonly byte[] NoMaskData = new byte[100];

        private sealed class EmbeddedRead
        {
            internal readonly MemoryBank Bank;
            internal readonly int Address, Words;
            internal EmbeddedRead(MemoryBank bank, int address, int words) { Bank = bank; Address = address; Words = words; }
        }
    }
}
