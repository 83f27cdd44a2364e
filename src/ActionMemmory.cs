/*
 * Converts between a flat array of 16-bit words and 24 slot lists of key press, key release and
 * delay actions, and finds which 1024-word blocks differ between two such arrays. The constructor
 * decodes every slot at once, and Serialize rebuilds a 12288-word image from 24 lists. Each slot
 * starts at word i*512 with an action count followed by one word per action.
 * FunctionKeyAction.Factory decodes those words and each subclass's Serialize encodes them.
 * MakeDiffs splits two equal-length arrays into blocks and returns the modified copy of each block
 * that differs, keyed by block index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace DriverCommunication
{
    public class ActionMemmory
    {
        /// <summary>
        /// Number of slots in a full image, both when parsing and when serializing.
        /// </summary>
        private const int numberOrActions = 24;

        private const int sizeOfSlot = 512;
        /// <summary>
        /// Block size used only by MakeDiffs, so a full 12288-word image splits into 12 blocks.
        /// </summary>
        private const int sizeOfWriteSlot = 1024;
        /// <summary>
        /// Equals 24 slots times 512 words.
        /// </summary>
        private const int memorySize = 12288;
        private ushort[] memory;
        /// <summary>
        /// Decoded lists indexed by slot number 0 to 23, filled once by the constructor.
        /// </summary>
        private List<FunctionKeyAction>[] actions;

        /// <summary>
        /// Keeps a reference to the given array and parses all slots immediately. Slots start at
        /// words 0, 512, …, 11776, so an array too short for their counts and actions throws from
        /// ReadShort.
        /// </summary>
        public ActionMemmory(ushort[] memory)
        {
            this.memory = memory;
            actions = Parse(memory);
        }

        public ushort[] Serialize(List<FunctionKeyAction>[] allActions)
        {
            ushort[] serialized = new ushort[memorySize];
            // Words that no slot writes, such as those after a slot's last action, stay 0.
            NullIt(serialized);
            for (int i = 0; i < numberOrActions; i++)
            {
                // Slot 3, for example, starts at word 1536.
                int startAdress = i * sizeOfSlot;
                // allActions must hold at least 24 lists, and each list is written at the start of
                // its slot.
                SerializeSlot(serialized, startAdress, allActions[i]);
            }
            return serialized;
        }

        /// <summary>
        /// Encodes one slot into its own 256-word buffer starting at index 0, or returns null when
        /// the actions cannot fit.
        /// </summary>
        public static ushort[] SerializeSlot(List<FunctionKeyAction> slotActions)
        {
            ushort[] serialized = new ushort[sizeOfSlot/2];
            // Length-2 is 254, so 254 actions are accepted: the count goes at index 0, the actions
            // at 1 to 254, and index 255 stays 0.
            if(serialized.Length-2 < slotActions.Count)
            {
                return null;
            }
            SerializeSlot(serialized, 0, slotActions);
            return serialized;
        }

        /// <summary>
        /// Writes the count, then each action's encoded word in list order, and returns the index
        /// just past the last action written.
        /// </summary>
        private static int SerializeSlot(ushort[] serialized, int currAdress, List<FunctionKeyAction> slotActions)
        {
            WriteShort(serialized, ref currAdress, (ushort)slotActions.Count);
            serialized[currAdress] = (ushort)slotActions.Count;
            foreach (var act in slotActions)
            {
                WriteShort(serialized, ref currAdress, act.Serialize());
            }
            return currAdress;
        }

        private void NullIt(ushort[] serialized)
        {
            for (int i = 0; i < serialized.Length; i++)
            {
                serialized[i] = 0;
            }
        }

        /// <summary>
        /// Stores one word and advances the cursor, throwing a plain Exception instead of writing
        /// past the end of the array.
        /// </summary>
        private static void WriteShort(ushort[] serialized, ref int currAdress, ushort p)
        {
            if (currAdress >= serialized.Length)
            {
                throw new Exception("Index out of bounds");
            }
            serialized[currAdress] = p;
            currAdress++;
        }

        private List<FunctionKeyAction>[] Parse(ushort[] memory)
        {
            List<FunctionKeyAction>[] actions = new List<FunctionKeyAction>[numberOrActions];
            for (int i = 0; i < numberOrActions; i++)
            {
                int startAdress = i * sizeOfSlot;
                var actionsInSlot = ParseActionsInSlot(memory, startAdress, sizeOfSlot);
                actions[i] = actionsInSlot;
            }
            return actions;
        }

        public static List<FunctionKeyAction> ParseSignleSlot(ushort[] memory)
        {
            return ParseActionsInSlot(memory, 0, memory.Length);
        }

        /// <summary>
        /// Reads a count word, then that many action words, advancing one cursor through the array.
        /// </summary>
        private static List<FunctionKeyAction> ParseActionsInSlot(ushort[] memory, int startAdress, int sizeOfSlot)
        {
            List<FunctionKeyAction> slotActions = new List<FunctionKeyAction>();
            var currentAdress = startAdress;
            var actionCount = ReadShort(memory, ref currentAdress);
            // Because actionCount is a ushort, this matches only 0xFFFF, and such a slot reads as
            // empty.
            if (actionCount >= 0xFFFF)
            {
                return slotActions;
            }
            for (int i = 0; i < actionCount; i++)
            {
                var readShort = ReadShort(memory, ref currentAdress);
                var action = FunctionKeyAction.Factory(readShort);
                slotActions.Add(action);
            }
            return slotActions;
        }

        /// <summary>
        /// Returns the word at the cursor and moves the cursor forward by one. An index past the
        /// end throws IndexOutOfRangeException.
        /// </summary>
        private static ushort ReadShort(ushort[] memory, ref int currentAdress)
        {
            ushort toReturn = memory[currentAdress];
            currentAdress++;
            return toReturn;
        }

        /// <summary>
        /// Both arrays must be the same length or a localized exception is thrown.
        /// </summary>
        public Dictionary<int, ushort[]> MakeDiffs(ushort[] originalMem, ushort[] modifiedMem)
        {
            if(originalMem.Length != modifiedMem.Length)
            {
                throw new Exception(new LString("{c82f5985-e35b-4d4f-9748-505ad660e87b}", "Memory sizes differ").Translated);
            }

            // Integer division drops any trailing words that do not fill a whole 1024-word block.
            var originalMemslots = SplitMem(originalMem, sizeOfWriteSlot);
            var modifiedMemslots = SplitMem(modifiedMem, sizeOfWriteSlot);

            Dictionary<int, ushort[]> writeOps = new Dictionary<int, ushort[]>();
            // If only word 1500 changed, the result holds just key 1, with the modified words 1024
            // to 2047.
            for (int i = 0; i < originalMemslots.Count; i++)
            {
                var originalSlot = originalMemslots[i];
                var modifiedSlot = modifiedMemslots[i];
                var different = CheckIsDifferent(originalSlot, modifiedSlot);
                if(different)
                {
                    writeOps.Add(i, modifiedSlot);
                }
            }
            return writeOps;
        }

        /// <summary>
        /// Stops at the first mismatch; both blocks come from SplitMem with the same size, so their
        /// lengths match.
        /// </summary>
        private bool CheckIsDifferent(ushort[] originalSlot, ushort[] modifiedSlot)
        {
            for (int i = 0; i < originalSlot.Length; i++)
            {
                if (originalSlot[i] != modifiedSlot[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies each block into a new array, so the returned blocks do not share storage with
        /// mem.
        /// </summary>
        private List<ushort[]> SplitMem(ushort[] mem, int sizeOfWriteSlot)
        {
            var numberOfSlots = mem.Length / sizeOfWriteSlot;
            List<ushort[]> toReturn = new List<ushort[]>();
            for(int i= 0;i<numberOfSlots;i++)
            {
                var slot =new ushort[sizeOfWriteSlot];
                int index = i * sizeOfWriteSlot;
                Array.Copy(mem, index, slot, 0, sizeOfWriteSlot);
                toReturn.Add(slot);
            }
            return toReturn;
        }

        /// <summary>
        /// One 16-bit word per action. If bit 15 is set, the low 15 bits are a delay. Otherwise bit
        /// 8 marks press (0) or release (1), and the low 8 bits are the key number.
        /// </summary>
        public abstract class FunctionKeyAction
        {
            protected const int typeBitNr = 15;
            protected const int pressReleaseBitNr = 8;

            public abstract ushort Serialize();

            /// <summary>
            /// 0x8064 decodes to Delay 100, because bit 15 is set and 0x8064 % 32768 is 100.
            /// </summary>
            public static FunctionKeyAction Factory(ushort nr)
            {
                bool isDelay = GetBit(nr, typeBitNr);
                if(isDelay)
                {
                    var theRest = MakeNumber(nr, typeBitNr);
                    return new Delay(theRest);
                }
                // Bits 9 to 14 of a key word are discarded, because MakeNumber keeps only the bits
                // below bit 8.
                bool isPress = !GetBit(nr, pressReleaseBitNr);
                var key = MakeNumber(nr, pressReleaseBitNr);
                return new Key(isPress, key);
            }

            /// <summary>
            /// Integer division by 2^bit shifts the wanted bit to position 0, and an odd quotient
            /// means it was set.
            /// </summary>
            private static bool GetBit(ushort nr, int typeBitNr)
            {
                var shift = (ushort)Math.Pow(2, typeBitNr);
                var divided = nr / shift;
                bool toReturn = divided % 2 != 0;
                return toReturn;
            }

            /// <summary>
            /// Taking the remainder modulo 2^lastBit keeps only the bits below lastBit.
            /// </summary>
            private static ushort MakeNumber(ushort nr, int lastBit)
            {
                var shift = (int)Math.Pow(2, lastBit);
                var mod = nr % shift;
                return (ushort)mod;
            }

            protected ushort MakeBitNr(int bit)
            {
                return (ushort)Math.Pow(2, bit);
            }
        }

        public class Delay : FunctionKeyAction
        {
            /// <summary>
            /// Largest value that fits in the 15 bits below the delay flag.
            /// </summary>
            public const uint MaxValue = 32767;
            private readonly ushort lenght;
            public ushort Lenght
            {
                get { return lenght; }
            }
            public Delay(ushort lenght)
            {
                this.lenght = lenght;
            }

            /// <summary>
            /// Sets bit 15 on top of the length, so Delay 100 encodes to 0x8064 and Factory reads
            /// it back as 100.
            /// </summary>
            public override ushort Serialize()
            {
                int typeBit = MakeBitNr(typeBitNr);
                int toReturn = typeBit + lenght;
                return ((ushort)toReturn);
            }
        }

        public class Key : FunctionKeyAction
        {
            private readonly bool isPress;
            private readonly ushort keyNr;

            public bool IsPress
            {
                get { return isPress; }
            }

            public ushort KeyNr
            {
                get { return keyNr; }
            }

            public Key(bool isPress, ushort key)
            {
                this.isPress = isPress;
                this.keyNr = key;
            }

            /// <summary>
            /// Key numbers from 0 to 255 survive a round trip through Factory, which keeps the low
            /// 8 bits.
            /// </summary>
            public override ushort Serialize()
            {
                ushort pressOrReleaseBit = 0;
                if (!isPress)
                {
                    // Bit 8 is 0x100 and marks a release, so a release of key 4 serializes to
                    // 0x0104 and a press of key 4 to 0x0004.
                    pressOrReleaseBit = MakeBitNr(pressReleaseBitNr);
                }
                int toReturn = pressOrReleaseBit + keyNr;
                return ((ushort)toReturn);
            }
        }
    }
}
