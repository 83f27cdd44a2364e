/*
 * Translates keyboard scan-code byte sequences into HID usages, each a page plus a usage number,
 * and maps page 0x07 usages back to a single scan-code byte. The constructor runs PopulateTable
 * once, which fills a forward and a reverse dictionary through Add. Add keeps the first pair seen
 * for a key in each direction, so the order of the Add calls decides every result. Callers reach a
 * shared object through Instance: IsValidStart tests whether a list is exactly the single byte
 * 0xe0, GetHid turns a byte list into a usage or null, and GetScanCode answers the reverse
 * question for page 0x07 only. Both key types compare by value, so a freshly built key finds the
 * entry stored under equal content.
 */
using System;
using System.Collections.Generic;

namespace DriverCommunication
{
    /// <summary>
    /// Holds the two tables for the life of the object; nothing in the class changes them after
    /// construction, so lookups only read them.
    /// </summary>
    public class ScanCodeToHIDTranslator
    {
        /// <summary>
        /// Value key for a scan-code sequence. Two instances are equal when their arrays have the
        /// same length and the same bytes in the same order, which is what lets GetHid find an
        /// entry with a newly built instance.
        /// </summary>
        public class ScanCode : IComparable<ScanCode>, IEquatable<ScanCode>
        {
            /// <summary>
            /// The array passed to the constructor, kept as given; changing its bytes after the
            /// instance is a dictionary key would change which sequences it is equal to, and so
            /// which lookups find the entry.
            /// </summary>
            private readonly byte[] codes;
            /// <summary>
            /// Returns the stored array itself, not a copy, so GetScanCode reads the same bytes the
            /// key holds.
            /// </summary>
            public byte[] Codes { get { return this.codes; } }

            /// <summary>
            /// Orders longer sequences first, then equal-length ones byte by byte ascending: {0xe0,
            /// 0x48} sorts before {0x1e}, and {0xe0, 0x48} before {0xe0, 0x4b}. other must not be
            /// null, since its array is read at once.
            /// </summary>
            public int CompareTo(ScanCode other)
            {
                if (other.codes.Length != this.codes.Length)
                {
                    // Comparing other's length to this one's reverses the usual order: with this
                    // of length 2 and other of length 1, 1.CompareTo(2) gives -1, so the longer
                    // sequence comes first.
                    return other.codes.Length.CompareTo(this.codes.Length);
                }
                for (int i = 0; i < this.codes.Length; i++)
                {
                    // The first differing byte decides; for {0xe0, 0x48} against {0xe0, 0x4b} the
                    // loop reaches index 1, where 0x48.CompareTo(0x4b) is negative.
                    int c = this.codes[i].CompareTo(other.codes[i]);
                    if (c != 0)
                    {
                        return c;
                    }
                }
                // Same length and every byte equal, so the sequences are equal; two empty arrays
                // also end here.
                return 0;
            }

            /// <summary>
            /// Because the class implements IEquatable&lt;ScanCode&gt;, the default equality
            /// comparer, which Dictionary uses when none is given, calls this method, so keys match
            /// by content rather than by reference.
            /// </summary>
            public bool Equals(ScanCode other)
            {
                return CompareTo(other) == 0;
            }

            public ScanCode(byte[] codes)
            {
                this.codes = codes;
            }

            /// <summary>
            /// The hash is the length alone, so all keys of one length share a hash and Equals
            /// separates them; it stays consistent with Equals because equal sequences always have
            /// equal lengths.
            /// </summary>
            public override int GetHashCode()
            {
                return codes.Length;
            }
        }

        /// <summary>
        /// Value key for a HID usage: a page plus a usage number within it. Equality compares both
        /// parts, so (0x07, 0xe2) and (0x0c, 0xe2), both registered below, are different keys.
        /// </summary>
        public class HIDCode : IComparable<HIDCode>, IEquatable<HIDCode>
        {
            private readonly uint page;
            private readonly uint hid;
            public uint Page { get { return this.page; } }
            public uint Hid { get { return this.hid; } }
            public HIDCode(uint page, uint hid)
            {
                this.page = page;
                this.hid = hid;
            }

            /// <summary>
            /// Orders by page, then by usage, both descending, because each comparison asks other
            /// against this: (0x0c, 0xe2) sorts before (0x07, 0x04), since 7.CompareTo(12) is
            /// negative. other must not be null.
            /// </summary>
            public int CompareTo(HIDCode other)
            {
                int totalCompare;
                if ((totalCompare = other.Page.CompareTo(this.Page)) != 0)
                {
                    return totalCompare;
                }
                // Reached only when pages match; for this (7, 0x04) against other (7, 0x05),
                // 0x05.CompareTo(0x04) is positive, so (7, 0x04) sorts after.
                return other.hid.CompareTo(this.hid);
            }
            /// <summary>
            /// As with ScanCode, the dictionaries use this IEquatable method, so the HIDCode built
            /// in GetScanCode finds the one stored by PopulateTable.
            /// </summary>
            public bool Equals(HIDCode other)
            {
                return CompareTo(other) == 0;
            }
            public override int GetHashCode()
            {
                // XOR of page and usage, cast to int; for (0x07, 0x04) that is 0x03. Different
                // pairs can share a hash, for example (0x07, 0x04) and (0x04, 0x07), and Equals
                // then tells them apart; equal pairs always give equal hashes.
                return (int)(page ^ hid);
            }
        }

        /// <summary>
        /// Shared object behind Instance, created on first read. The constructor stays public, so
        /// separate instances can also be built, each with its own tables.
        /// </summary>
        static ScanCodeToHIDTranslator instance;
        public static ScanCodeToHIDTranslator Instance
        {
            get
            {
                // The first read builds the object, including both full tables; every later read
                // returns that same object.
                if (instance == null)
                {
                    instance = new ScanCodeToHIDTranslator();
                }
                return instance;
            }
        }

        /// <summary>
        /// translationTable maps sequences to usages and backTranslationTable maps usages back.
        /// The constructor replaces both of these empty dictionaries.
        /// </summary>
        private readonly Dictionary<ScanCode, HIDCode> translationTable = new Dictionary<ScanCode, HIDCode>();
        /// <summary>
        /// Reverse table keyed by page and usage; for each usage it holds the first scan-code
        /// sequence registered for it.
        /// </summary>
        private readonly Dictionary<HIDCode, ScanCode> backTranslationTable = new Dictionary<HIDCode, ScanCode>();


        /// <summary>
        /// Each call builds complete new tables, independent of the shared instance.
        /// </summary>
        public ScanCodeToHIDTranslator()
        {
            // Readonly fields may be passed as out arguments only inside a constructor.
            // PopulateTable assigns them at its very end, so the fields are replaced only after
            // both tables are complete, and the empty initializer dictionaries are discarded.
            PopulateTable(out translationTable, out backTranslationTable);
        }

        /// <summary>
        /// Returns true only for a list of exactly one byte equal to 0xe0. An empty list, a longer
        /// list starting with 0xe0, and a single 0xe1 all return false; a null list throws when
        /// Count is read.
        /// </summary>
        public bool IsValidStart(List<byte> checkWhat)
        {
            if (checkWhat.Count == 1 && checkWhat[0] == 0xe0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up a byte sequence and returns its usage, or null when the sequence is not in the
        /// table. For example, {0x1e} gives (0x07, 0x04) and {0xe0, 0x48} gives (0x07, 0x52), while
        /// {0xe0} alone gives null because no one-byte 0xe0 entry is registered.
        /// </summary>
        public HIDCode GetHid(List<byte> checkWhat)
        {
            // ToArray copies the list, so the temporary key is unaffected by later changes to the
            // caller's list.
            ScanCode sc = new ScanCode(checkWhat.ToArray());
            // ContainsKey and the indexer each hash and compare the key, so a hit costs two
            // lookups and a miss costs one.
            if (translationTable.ContainsKey(sc))
            {
                return translationTable[sc];
            } else
            {
                // A miss returns null, so callers must check for null before reading Page or Hid.
                return null;
            }
        }

        /// <summary>
        /// Builds both tables from a fixed list of pairs. Because Add keeps the first pair for a
        /// key in each direction, a later pair with a repeated scan code adds only its reverse
        /// entry, and a later pair with a repeated usage adds only its forward entry. Moving lines
        /// can therefore change what both lookups return.
        /// </summary>
        private void PopulateTable(
            out Dictionary<ScanCode, HIDCode> to, 
            out Dictionary<HIDCode, ScanCode> from)
        {
            Dictionary<ScanCode, HIDCode> translator = new Dictionary<ScanCode, HIDCode>();
            Dictionary<HIDCode, ScanCode> backtranslator = new Dictionary<HIDCode, ScanCode>();

            // The page 0x01 entries, each a two-byte sequence beginning with 0xe0.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x5e }), new HIDCode(0x01, 0x81));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x5f }), new HIDCode(0x01, 0x82));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x63 }), new HIDCode(0x01, 0x83));
            /*---Keyboard usage codes-------*/
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1e }), new HIDCode(0x07, 0x04));
            // On page 0x07 the usage number rises by one per line while the scan codes follow no
            // numeric order, so each pair has to be read on its own.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x30 }), new HIDCode(0x07, 0x05));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2e }), new HIDCode(0x07, 0x06));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x20 }), new HIDCode(0x07, 0x07));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x12 }), new HIDCode(0x07, 0x08));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x21 }), new HIDCode(0x07, 0x09));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x22 }), new HIDCode(0x07, 0x0a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x23 }), new HIDCode(0x07, 0x0b));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x17 }), new HIDCode(0x07, 0x0c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x24 }), new HIDCode(0x07, 0x0d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x25 }), new HIDCode(0x07, 0x0e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x26 }), new HIDCode(0x07, 0x0f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x32 }), new HIDCode(0x07, 0x10));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x31 }), new HIDCode(0x07, 0x11));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x18 }), new HIDCode(0x07, 0x12));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x19 }), new HIDCode(0x07, 0x13));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x10 }), new HIDCode(0x07, 0x14));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x13 }), new HIDCode(0x07, 0x15));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1f }), new HIDCode(0x07, 0x16));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x14 }), new HIDCode(0x07, 0x17));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x16 }), new HIDCode(0x07, 0x18));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2f }), new HIDCode(0x07, 0x19));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x11 }), new HIDCode(0x07, 0x1a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2d }), new HIDCode(0x07, 0x1b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x15 }), new HIDCode(0x07, 0x1c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2c }), new HIDCode(0x07, 0x1d));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x02 }), new HIDCode(0x07, 0x1e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x03 }), new HIDCode(0x07, 0x1f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x04 }), new HIDCode(0x07, 0x20));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x05 }), new HIDCode(0x07, 0x21));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x06 }), new HIDCode(0x07, 0x22));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x07 }), new HIDCode(0x07, 0x23));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x08 }), new HIDCode(0x07, 0x24));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x09 }), new HIDCode(0x07, 0x25));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0a }), new HIDCode(0x07, 0x26));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0b }), new HIDCode(0x07, 0x27));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1c }), new HIDCode(0x07, 0x28));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x01 }), new HIDCode(0x07, 0x29));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0e }), new HIDCode(0x07, 0x2a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0f }), new HIDCode(0x07, 0x2b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x39 }), new HIDCode(0x07, 0x2c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0c }), new HIDCode(0x07, 0x2d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x0d }), new HIDCode(0x07, 0x2e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1a }), new HIDCode(0x07, 0x2f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1b }), new HIDCode(0x07, 0x30));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2b }), new HIDCode(0x07, 0x31));
            // {0x2b} is already taken by usage 0x31 on the line above, so this pair adds only its
            // reverse entry: GetHid({0x2b}) stays (0x07, 0x31), while GetScanCode(0x32) returns
            // 0x2b.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2b }), new HIDCode(0x07, 0x32));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x27 }), new HIDCode(0x07, 0x33));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x28 }), new HIDCode(0x07, 0x34));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x29 }), new HIDCode(0x07, 0x35));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x33 }), new HIDCode(0x07, 0x36));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x34 }), new HIDCode(0x07, 0x37));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x35 }), new HIDCode(0x07, 0x38));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3a }), new HIDCode(0x07, 0x39));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3b }), new HIDCode(0x07, 0x3a));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3c }), new HIDCode(0x07, 0x3b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3d }), new HIDCode(0x07, 0x3c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3e }), new HIDCode(0x07, 0x3d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x3f }), new HIDCode(0x07, 0x3e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x40 }), new HIDCode(0x07, 0x3f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x41 }), new HIDCode(0x07, 0x40));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x42 }), new HIDCode(0x07, 0x41));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x43 }), new HIDCode(0x07, 0x42));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x44 }), new HIDCode(0x07, 0x43));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x57 }), new HIDCode(0x07, 0x44));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x58 }), new HIDCode(0x07, 0x45));

            // Usage 0x46 is first registered here with {0xe0, 0x37}, so the reverse table keeps
            // this sequence for it; the {0x2a, 0x37} pair near the end of the method adds only a
            // forward entry.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x37 }), new HIDCode(0x07, 0x46));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x46 }), new HIDCode(0x07, 0x47)); // SCROLL LOCK
            // This is the first pair for usage 0x48, so its reverse entry is {0xe0, 0x46}. The
            // three later sequences for 0x48, including the one at the end of the method, are
            // forward-only entries that GetHid also maps to (0x07, 0x48).
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x46 }), new HIDCode(0x07, 0x48)); // PAUSE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0xc6 }), new HIDCode(0x07, 0x48));
            // A six-byte key; GetHid matches it only when the list it receives holds all six
            // bytes.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe1, 0x1d, 0x45, 0xe1, 0x9d, 0xc5 }), new HIDCode(0x07, 0x48)); // PAUSE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x52 }), new HIDCode(0x07, 0x49)); // INSERT
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x47 }), new HIDCode(0x07, 0x4a)); // HOME
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x49 }), new HIDCode(0x07, 0x4b)); // PAGE UP
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x53 }), new HIDCode(0x07, 0x4c)); // DELETE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x4f }), new HIDCode(0x07, 0x4d)); // END
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x51 }), new HIDCode(0x07, 0x4e)); // PAGE DOWN
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x4d }), new HIDCode(0x07, 0x4f)); // RIGHT ARROW
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x4b }), new HIDCode(0x07, 0x50)); // LEFT ARROW
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x50 }), new HIDCode(0x07, 0x51)); // DOWN ARROW
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x48 }), new HIDCode(0x07, 0x52)); // UP ARROW
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x45 }), new HIDCode(0x07, 0x53)); // NUM LOCK
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x35 }), new HIDCode(0x07, 0x54)); // KEYPAD DIVIDE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x37 }), new HIDCode(0x07, 0x55)); // KEYPAD MULTIPLY
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4a }), new HIDCode(0x07, 0x56)); // KEYPAD SUBTRACT
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4e }), new HIDCode(0x07, 0x57)); // KEYPAD ADD
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x1c }), new HIDCode(0x07, 0x58)); // KEYPAD ENTER
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4f }), new HIDCode(0x07, 0x59));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x50 }), new HIDCode(0x07, 0x5a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x51 }), new HIDCode(0x07, 0x5b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4b }), new HIDCode(0x07, 0x5c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4c }), new HIDCode(0x07, 0x5d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x4d }), new HIDCode(0x07, 0x5e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x47 }), new HIDCode(0x07, 0x5f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x48 }), new HIDCode(0x07, 0x60));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x49 }), new HIDCode(0x07, 0x61));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x52 }), new HIDCode(0x07, 0x62));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x53 }), new HIDCode(0x07, 0x63));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x56 }), new HIDCode(0x07, 0x64));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x5d}), new HIDCode(0x07, 0x65));
            // First pair with {0x00}, so GetHid({0x00}) returns (0x07, 0x66). Every later {0x00}
            // pair in the method, on either page, adds only a reverse entry.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x66));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x59 }), new HIDCode(0x07, 0x67));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x5d }), new HIDCode(0x07, 0x68));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x5e }), new HIDCode(0x07, 0x69));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x5f }), new HIDCode(0x07, 0x6a));

            // Reverse-only entries: these usages map back to {0x00}, so GetScanCode returns 0 for
            // them, the same value it returns for a usage that is not registered.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x6b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x6c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x6d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x6e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x6f));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x70));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x71));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x72));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x73));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x74));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x75));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x76));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x77));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x78));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x79));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x7f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x80));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x81));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x82));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x83));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x84));
            // A nonzero scan code inside the run of {0x00} pairs, so it gets both directions:
            // {0x7e} maps to (0x07, 0x85) and back.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x7e }), new HIDCode(0x07, 0x85));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x86));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x73 }), new HIDCode(0x07, 0x87));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x70 }), new HIDCode(0x07, 0x88));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x7d }), new HIDCode(0x07, 0x89));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x79 }), new HIDCode(0x07, 0x8a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x7b }), new HIDCode(0x07, 0x8b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x5c }), new HIDCode(0x07, 0x8c));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x8d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x8e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x8f));
            // One-byte sequences at or above 0xe0 are ordinary keys here: GetHid({0xf2}) gives
            // (0x07, 0x90), though IsValidStart returns false for them.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xf2 }), new HIDCode(0x07, 0x90));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xf1 }), new HIDCode(0x07, 0x91));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x78 }), new HIDCode(0x07, 0x92));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x77 }), new HIDCode(0x07, 0x93));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x76 }), new HIDCode(0x07, 0x94));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x95));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x96));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x97));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x98));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x99));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9a));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9b));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9c));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9d));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9e));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0x9f));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0xa0));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0xa1));

            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0xa2));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0xa3));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x07, 0xa4));

            // Usages jump from 0xa4 to 0xe0 here; nothing registers the usages in between, so
            // GetScanCode returns 0 for them and GetHid never yields them.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x1d }), new HIDCode(0x07, 0xe0));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2a }), new HIDCode(0x07, 0xe1));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x38 }), new HIDCode(0x07, 0xe2));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x5b }), new HIDCode(0x07, 0xe3));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x1d }), new HIDCode(0x07, 0xe4));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x36 }), new HIDCode(0x07, 0xe5));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x38 }), new HIDCode(0x07, 0xe6));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x5c }), new HIDCode(0x07, 0xe7));

            /*--------Consumer usage codes------*/
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x19 }), new HIDCode(0x0c, 0xb5));
            // Consumer entries use page 0x0c, and GetScanCode only builds page 0x07 keys, so these
            // are reachable through GetHid alone.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x10 }), new HIDCode(0x0c, 0xb6));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x24 }), new HIDCode(0x0c, 0xb7));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x22 }), new HIDCode(0x0c, 0xcd));
            // Usage 0xe2 also exists on page 0x07 with {0x38}; because the page is part of
            // equality, the two keys stay separate in the reverse table.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x20 }), new HIDCode(0x0c, 0xe2));// MUTE
            // The two {0x00} entries add only the reverse entry of usage 0 on this page, and the
            // second repeats the first.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x000));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x000));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x30 }), new HIDCode(0x0c, 0xe9));// VOLUME UP
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x2e }), new HIDCode(0x0c, 0xea));
            // Reverse-only, since {0x00} is already taken; these consumer usages map back to
            // {0x00}, and GetScanCode never looks them up.
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x152));// NEXT TRACK
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x153));// PREVIOUS TRACK
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x154));// STOP
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x00 }), new HIDCode(0x0c, 0x155));// PLAY/PAUSE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x6d }), new HIDCode(0x0c, 0x183));// MEDIA SELECT
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x6c }), new HIDCode(0x0c, 0x18a));// MAIL
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x21 }), new HIDCode(0x0c, 0x192));// CALCULATOR
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x6b }), new HIDCode(0x0c, 0x194));
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x65 }), new HIDCode(0x0c, 0x221));// SEARCH
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x32 }), new HIDCode(0x0c, 0x223));// HOMEPAGE
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x6a }), new HIDCode(0x0c, 0x224));// BAVK
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x69 }), new HIDCode(0x0c, 0x225));// FORWARD
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x68 }), new HIDCode(0x0c, 0x226));// STOP
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x67 }), new HIDCode(0x0c, 0x227));// REFRESH
            Add(translator, backtranslator, new ScanCode(new byte[] { 0xe0, 0x66 }), new HIDCode(0x0c, 0x22a));// BOOKMARKS

            /*codes for emulation of MSSW_*/
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x2a, 0x37 }), new HIDCode(0x07, 0x46));// PRINTSCREEN
            // This pair and the one above reuse usages 0x46 and 0x48, which are already in the
            // reverse table, so both add only forward entries: GetHid({0x2a, 0x37}) gives (0x07,
            // 0x46) and GetHid({0x45, 0x1d}) gives (0x07, 0x48).
            Add(translator, backtranslator, new ScanCode(new byte[] { 0x45, 0x1d }), new HIDCode(0x07, 0x48));// PAUSE

            // Out parameters must be assigned before returning; assigning them only here hands the
            // constructor the finished tables.
            to = translator;
            from = backtranslator;
        }

        /// <summary>
        /// Inserts one pair into both tables independently, skipping each direction whose key is
        /// already present, so repeats never throw and the first pair for a key wins. After {0x2b}
        /// to (7, 0x31), adding {0x2b} to (7, 0x32) skips the forward insert but stores (7, 0x32)
        /// to {0x2b}.
        /// </summary>
        private void Add(
            Dictionary<ScanCode, HIDCode> translator,
            Dictionary<HIDCode, ScanCode> backtranslator,
            ScanCode scanCode, HIDCode hIDCode)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key; this check turns a
            // repeat into a silent skip instead.
            if (!translator.ContainsKey(scanCode))
            {
                translator.Add(scanCode, hIDCode);
            }
            // Checked separately from the forward table, so a pair can land in one direction only.
            if (!backtranslator.ContainsKey(hIDCode))
            {
                backtranslator.Add(hIDCode, scanCode);
            }
        }

        /// <summary>
        /// Returns the first byte of the sequence registered for usage nr on page 0x07, or 0 when
        /// there is none. For nr = 0x04 the table holds {0x1e}, giving 0x1e; for nr = 0x52 it holds
        /// {0xe0, 0x48}, giving 0xe0; for nr = 0x6b it holds {0x00}, giving 0.
        /// </summary>
        internal uint GetScanCode(uint nr)
        {
            // The page is fixed at 7, so usages on pages 0x01 and 0x0c are never found here.
            HIDCode sc = new HIDCode(7, nr);
            // The length check keeps Codes[0] from throwing on an empty sequence.
            if (backTranslationTable.ContainsKey(sc) && backTranslationTable[sc].Codes.Length > 0)
            {
                return backTranslationTable[sc].Codes[0];
            }
            // 0 is also the byte returned for usages mapped to {0x00}, so a caller cannot tell
            // those apart from unregistered usages.
            return 0;
        }
    }
}
