/*
 * Checks ActionMemmory against a function-key memory of 24 slots of 512 words each. The first test
 * parses every slot into actions, serializes them back into the same image, serializes one slot on
 * its own, and diffs two images by write block. The second test covers the empty-slot marker, the
 * largest action count one slot may hold, and images of unequal size. Each slot starts with a
 * count word followed by one word per action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriverCommunication;
using Xunit;

namespace DriverCommunication.Tests
{
    public class ActionMemmoryTests
    {
        /// <summary>
        /// 24 slots of 512 words: slot 0 presses key 4, waits 100 and releases it; slot 5 holds
        /// key 0xe1 around a press and release of key 5.
        /// </summary>
        private static ushort[] Image()
        {
            ushort[] memory = new ushort[24 * 512];
            // Slot 0 holds a count of 3 and three actions. The asserts below read 0x0004 as a
            // press of key 4, 0x8064 as a delay of 100 (0x64), and 0x0104 as the release of key 4.
            new ushort[] { 3, 0x0004, 0x8064, 0x0104 }.CopyTo(memory, 0);
            new ushort[] { 4, 0x00e1, 0x0005, 0x0105, 0x01e1 }.CopyTo(memory, 5 * 512);
            return memory;
        }

        [Fact]
        public void Memory_ParsesSerializesBackAndDiffsByWriteBlock()
        {
            ushort[] memory = Image();
            ActionMemmory actionMemory = new ActionMemmory(memory);
            List<ActionMemmory.FunctionKeyAction>[] slots = new List<ActionMemmory.FunctionKeyAction>[24];
            // Each slot is cut out at i * 512 and parsed on its own, so slots[i] lines up with the
            // slot indexes that Serialize and MakeDiffs use.
            for (int i = 0; i < 24; i++)
                slots[i] = ActionMemmory.ParseSignleSlot(memory.Skip(i * 512).Take(512).ToArray());

            ActionMemmory.Key press = (ActionMemmory.Key)slots[0][0];
            Assert.True(press.IsPress);
            Assert.Equal(4, press.KeyNr);
            Assert.Equal(100, ((ActionMemmory.Delay)slots[0][1]).Lenght);
            Assert.False(((ActionMemmory.Key)slots[0][2]).IsPress);
            Assert.Equal(4, slots[5].Count);

            // The whole image must come back unchanged, including the zero words that follow each
            // slot's actions.
            Assert.Equal(memory, actionMemory.Serialize(slots));
            // SerializeSlot returns 256 words, half a slot, so it is compared only with the first
            // 256 words of slot 5.
            Assert.Equal(memory.Skip(5 * 512).Take(256), ActionMemmory.SerializeSlot(slots[5]));
            Assert.Empty(actionMemory.MakeDiffs(memory, actionMemory.Serialize(slots)));

            // The added delay changes words inside slot 5, near word 5 * 512 = 2560. With
            // 1024-word blocks that is block 2 (2560 / 1024 = 2), so block 2 is the only diff, and
            // it holds the whole block, words 2048 to 3071.
            slots[5].Add(new ActionMemmory.Delay(20));
            ushort[] changed = actionMemory.Serialize(slots);
            Dictionary<int, ushort[]> diffs = actionMemory.MakeDiffs(memory, changed);
            Assert.Equal(new[] { 2 }, diffs.Keys);
            Assert.Equal(changed.Skip(2048).Take(1024), diffs[2]);
        }

        [Fact]
        public void Memory_EmptySlotMarkerActionLimitAndSizeMismatch()
        {
            // A count word of 0xFFFF marks the slot as empty, and the word after it is not parsed.
            Assert.Empty(ActionMemmory.ParseSignleSlot(new ushort[] { 0xFFFF, 0x0004 }));

            ActionMemmory.FunctionKeyAction press = new ActionMemmory.Key(true, 4);
            // 254 actions is the most a slot accepts; at 255, SerializeSlot returns null rather
            // than throwing.
            Assert.NotNull(ActionMemmory.SerializeSlot(Enumerable.Repeat(press, 254).ToList()));
            Assert.Null(ActionMemmory.SerializeSlot(Enumerable.Repeat(press, 255).ToList()));

            // Assert.Throws needs the exact type, so MakeDiffs must throw a plain Exception when
            // the two images differ in length.
            Assert.Throws<Exception>(() => new ActionMemmory(Image()).MakeDiffs(new ushort[1024], new ushort[2048]));
        }
    }
}
