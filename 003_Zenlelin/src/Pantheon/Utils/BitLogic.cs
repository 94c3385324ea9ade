/*
 * Static helpers and mask constants for testing, setting, packing and splitting bits in integer
 * values. Single-bit masks (BIT_n, with BITn aliases for the low byte) are passed as the bit
 * argument to the test and set methods, and any OR of them works as a multi-bit mask. The byte
 * helpers build and split values least significant byte first.
 */
namespace Pantheon.Utils
{
    public class BitLogic
    {

        /// <summary>
        /// Each BIT_n equals 1 &lt;&lt; n; BIT0 to BIT7 below repeat the low eight under a second
        /// spelling.
        /// </summary>
        public const uint BIT_0 = 0x01;
        public const uint BIT_1 = 0x02;
        public const uint BIT_2 = 0x04;
        public const uint BIT_3 = 0x08;
        public const uint BIT_4 = 0x10;
        public const uint BIT_5 = 0x20;
        public const uint BIT_6 = 0x40;
        public const uint BIT_7 = 0x80;

        public const uint BIT0 = BIT_0;
        public const uint BIT1 = BIT_1;
        public const uint BIT2 = BIT_2;
        public const uint BIT3 = BIT_3;
        public const uint BIT4 = BIT_4;
        public const uint BIT5 = BIT_5;
        public const uint BIT6 = BIT_6;
        public const uint BIT7 = BIT_7;

        public const uint BIT_8 = 0x100;
        public const uint BIT_9 = 0x200;
        public const uint BIT_10 = 0x400;
        public const uint BIT_11 = 0x800;
        public const uint BIT_12 = 0x1000;
        public const uint BIT_13 = 0x2000;
        public const uint BIT_14 = 0x4000;
        public const uint BIT_15 = 0x8000;

        public const uint BIT_16 = 0x10000;
        public const uint BIT_17 = 0x20000;
        public const uint BIT_18 = 0x40000;
        public const uint BIT_19 = 0x80000;
        public const uint BIT_20 = 0x100000;
        public const uint BIT_21 = 0x200000;
        public const uint BIT_22 = 0x400000;
        public const uint BIT_23 = 0x800000;

        public const uint BIT_24 = 0x1000000;
        public const uint BIT_25 = 0x2000000;
        public const uint BIT_26 = 0x4000000;
        public const uint BIT_27 = 0x8000000;
        public const uint BIT_28 = 0x10000000;
        public const uint BIT_29 = 0x20000000;
        public const uint BIT_30 = 0x40000000;
        public const uint BIT_31 = 0x80000000;

        /// <summary>
        /// Each NOTBIT_n is the complement of BIT_n within 16 bits only, so ANDing a uint with one
        /// also clears bits 16 to 31: 0x12345 &amp; NOTBIT_0 gives 0x2344.
        /// </summary>
        public const uint NOTBIT_0 = 0xfffe;
        public const uint NOTBIT_1 = 0xfffd;
        public const uint NOTBIT_2 = 0xfffb;
        public const uint NOTBIT_3 = 0xfff7;
        public const uint NOTBIT_4 = 0xffef;
        public const uint NOTBIT_5 = 0xffdf;
        public const uint NOTBIT_6 = 0xffbf;
        public const uint NOTBIT_7 = 0xff7f;

        public const uint NOTBIT_8 = 0xfeff;
        public const uint NOTBIT_9 = 0xfdff;
        public const uint NOTBIT_10 = 0xfbff;
        public const uint NOTBIT_11 = 0xf7ff;
        public const uint NOTBIT_12 = 0xefff;
        public const uint NOTBIT_13 = 0xdfff;
        public const uint NOTBIT_14 = 0xbfff;
        public const uint NOTBIT_15 = 0x7fff;


        /// <summary>
        /// KB_1 is 1024, the same value as BIT_10, and each following constant doubles it, up to
        /// KB_64 = 65536 = BIT_16.
        /// </summary>
        public const uint KB_1 = 0x400;
        public const uint KB_2 = 0x800;
        public const uint KB_4 = 0x1000;
        public const uint KB_8 = 0x2000;
        public const uint KB_16 = 0x4000;
        public const uint KB_32 = 0x8000;
        public const uint KB_64 = 0x10000;

        /// <summary>
        /// True only when every bit of the mask is set in value; a zero mask always gives true.
        /// </summary>
        public static bool IsSet(uint bit, uint value)
        {
            return (value & bit) == bit;
        }

        /// <summary>
        /// True when no bit of the mask is set; for a multi-bit mask this is not the negation of
        /// IsSet, since a partly set mask fails both.
        /// </summary>
        public static bool IsClear(uint bit, uint value)
        {
            return (value & bit) == 0;
        }

        /// <summary>
        /// The mask or 0 is narrowed to a byte, so only masks within bits 0 to 7 survive; BIT_8
        /// with set true yields 0.
        /// </summary>
        public static byte SetBit(uint bit, bool set)
        {
            return (byte)(set ? bit : 0);
        }

        /// <summary>
        /// uint.MaxValue - bit equals ~bit, so the first step clears the masked bits and the second
        /// sets them if requested. Example: bit 0x04, value 0x0F gives 0x0B when set is false and
        /// 0x0F when true.
        /// </summary>
        public static uint SetBit(uint bit, bool set, uint value)
        {
            value &= uint.MaxValue - bit;
            if (set)
                value |= bit;

            return value;
        }

        /// <summary>
        /// For each bit present in src, sets or clears that bit in val and leaves the rest; the
        /// loop visits bits 0 to 30 only, so bit 31 of val is never changed. Example: val 0x0F, src
        /// 0x05, set false gives 0x0A.
        /// </summary>
        public static uint SetBits(uint val, bool set, uint src)
        {
            uint bit = 1;
            for (int i = 0; i < 31; ++i)
            {
                if ((src & bit) == bit)
                {
                    if (set)
                        val |= bit;
                    else
                        val &= uint.MaxValue - bit;
                }
                bit *= 2;
            }
            return val;
        }

        /// <summary>
        /// Packs the flags with bit0 worth 1, bit1 worth 2 and so on; the other overloads do the
        /// same for three and eight flags, so (true, false, true) gives 5.
        /// </summary>
        public static byte GetByte(bool bit0, bool bit1)
        {
            return (byte)((bit0 ? 1 : 0) + (bit1 ? 2 : 0));
        }

        public static byte GetByte(bool bit0, bool bit1, bool bit2)
        {
            return (byte)((bit0 ? 1 : 0) + (bit1 ? 2 : 0) + (bit2 ? 4 : 0));
        }

        public static byte GetByte(bool bit0, bool bit1, bool bit2, bool bit3, bool bit4, bool bit5, bool bit6, bool bit7)
        {
            return (byte)((bit0 ? 1 : 0) + (bit1 ? 2 : 0) + (bit2 ? 4 : 0) + (bit3 ? 8 : 0) + (bit4 ? 16 : 0) + (bit5 ? 32 : 0) + (bit6 ? 64 : 0) + (bit7 ? 128 : 0));
        }

        /// <summary>
        /// &amp; binds tighter than |, so this is (val &amp; ~mask) | (src &amp; mask): masked bits
        /// come from src, the rest from val. Example: src 0xAB, val 0x12, mask 0x0F gives 0x1B.
        /// </summary>
        public static uint MergeBits(uint src, uint val, uint mask)
        {
            return val & (uint.MaxValue - mask) | src & mask;
        }

        /// <summary>
        /// val widens to uint, so a mask with any bit above 7 can never be fully matched and
        /// returns false.
        /// </summary>
        public static bool BitSet(uint bit, byte val)
        {
            return (val & bit) == bit;
        }

        /// <summary>
        /// Since val is a byte, indices 8 to 31 always return false, as does any index outside 0 to
        /// 31.
        /// </summary>
        public static bool BitSet2(int bitIndex, byte val)
        {
            switch (bitIndex)
            {
                case 0: return BitSet(BIT_0, val);
                case 1: return BitSet(BIT_1, val);
                case 2: return BitSet(BIT_2, val);
                case 3: return BitSet(BIT_3, val);
                case 4: return BitSet(BIT_4, val);
                case 5: return BitSet(BIT_5, val);
                case 6: return BitSet(BIT_6, val);
                case 7: return BitSet(BIT_7, val);
                case 8: return BitSet(BIT_8, val);
                case 9: return BitSet(BIT_9, val);
                case 10: return BitSet(BIT_10, val);
                case 11: return BitSet(BIT_11, val);
                case 12: return BitSet(BIT_12, val);
                case 13: return BitSet(BIT_13, val);
                case 14: return BitSet(BIT_14, val);
                case 15: return BitSet(BIT_15, val);
                case 16: return BitSet(BIT_16, val);
                case 17: return BitSet(BIT_17, val);
                case 18: return BitSet(BIT_18, val);
                case 19: return BitSet(BIT_19, val);
                case 20: return BitSet(BIT_20, val);
                case 21: return BitSet(BIT_21, val);
                case 22: return BitSet(BIT_22, val);
                case 23: return BitSet(BIT_23, val);
                case 24: return BitSet(BIT_24, val);
                case 25: return BitSet(BIT_25, val);
                case 26: return BitSet(BIT_26, val);
                case 27: return BitSet(BIT_27, val);
                case 28: return BitSet(BIT_28, val);
                case 29: return BitSet(BIT_29, val);
                case 30: return BitSet(BIT_30, val);
                case 31: return BitSet(BIT_31, val);
            }
            return false;
        }

        /// <summary>
        /// Masks lying wholly above bit 7 can never meet a byte, so they are always reported as
        /// reset.
        /// </summary>
        public static bool BitReset(uint bit, byte val)
        {
            return (val & bit) == 0;
        }

        /// <summary>
        /// Index 0 is the least significant byte: 0x12345678 gives 0x78, 0x56, 0x34, 0x12 for
        /// indices 0 to 3; any other index returns 0.
        /// </summary>
        public static byte GetByte(uint val, int index)
        {
            switch (index)
            {
                case 0: return (byte)(val & 0xFF);
                case 1: return (byte)((val >> 8) & 0xFF);
                case 2: return (byte)((val >> 16) & 0xFF);
                case 3: return (byte)((val >> 24) & 0xFF);
            }
            return 0;
        }

        /// <summary>
        /// val0 is the low byte and val1 the high byte: (0x34, 0x12) gives 0x1234.
        /// </summary>
        public static ushort GetUShort(byte val0, byte val1)
        {
            return (ushort)(val0 + (val1 * 256));
        }

        public static uint GetUInt(byte val0, byte val1)
        {
            return (uint)(val0 + (val1 << 8));
        }

        /// <summary>
        /// The uint casts keep the shifts unsigned, so a val3 of 0x80 or more fills bit 31 without
        /// passing through a negative int. Example: (0x78, 0x56, 0x34, 0x12) gives 0x12345678.
        /// </summary>
        public static uint GetUInt(byte val0, byte val1, byte val2, byte val3)
        {
            return val0 + ((uint)val1 << 8) + ((uint)val2 << 16) + ((uint)val3 << 24);
        }

        /// <summary>
        /// Tests the low bit and shifts right until nothing is left, so the loop runs once per
        /// position up to the highest set bit; 0 gives 0 and 0b1011 gives 3.
        /// </summary>
        public static int CountSetBits(uint val)
        {
            int count = 0;

            while (val > 0)
            {
                if ((val & BIT_0) == BIT_0)
                    ++count;
                val >>= 1;
            }
            return count;
        }

    }
}
