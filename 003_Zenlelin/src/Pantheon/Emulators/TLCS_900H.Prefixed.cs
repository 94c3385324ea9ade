/*
 * Executes the TLCS-900/H instructions that follow a prefix byte, once the prefix has picked the
 * operand: a register (by size and full code), a memory address to read from, or a memory address
 * to write to. Each Execute method fetches the second opcode byte and decodes it, first by exact
 * value and then by op >> 3. The shared helpers (Alu, IncrementOrDecrement, Shift,
 * MultiplyOrDivide, DecimalAdjust, CarryOperation, BitOperation) compute results and set the flags
 * in registerF. Every instruction leaves its cost in cycles. Block repeats itself by setting
 * programCounter back to opcodeAddress. Control registers are read and written one byte at a time,
 * lowest byte at the lowest number.
 */
using System;
using System.Numerics;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The TLCS-900/H's prefixed instructions: the register group (after C8-CF, D8-DF, E8-EF or
    /// C7/D7/E7 with a full register code), the source-memory group (after 80-AF, C0-C5, D0-D5,
    /// E0-E5) and the destination-memory group (after B0-BF, F0-F5), and the arithmetic they share.
    /// </summary>
    public partial class TLCS_900H
    {
        // Bit operations, in the order of the register group's opcodes 30-34
        private const int RES = 0, SET = 1, CHG = 2, BIT = 3, TSET = 4;

        ////////////////////////
        // Register group

        /// <summary>
        /// code is the operand register's full code; wideCode that of the register twice as wide
        /// that MUL, MULS, DIV and DIVS with an immediate work on.
        /// </summary>
        private void ExecuteRegister(int size, int code, int wideCode)
        {
            // r, the low three bits, names a register, an ALU or shift operation, or a small
            // constant, depending on the opcode. value is read before dispatch, so every case
            // works on the register's contents from before the instruction.
            int op = Fetch(), r = op & 7;
            uint value = GetRegister(code, size);
            // Long operands cost two more cycles for LD, PUSH and POP.
            int longExtra = size == LONG ? 2 : 0;
            // Opcodes 80-FF are decoded by ExecuteRegisterHigh on op >> 3; only opcodes below 80
            // are handled here.
            if (op >= 0x80)
            {
                ExecuteRegisterHigh(op, size, code, value);
                return;
            }
            switch (op)
            {
                // The immediate is fetched at the operand's own size, so a long load reads four
                // bytes.
                case 0x03: SetRegister(code, size, Fetch(size)); cycles = 6 + longExtra; return;            // LD r,#
                case 0x04: Push(value, size); cycles = 6 + longExtra; return;                                // PUSH r
                case 0x05: SetRegister(code, size, Pop(size)); cycles = 8 + longExtra; return;               // POP r
                case 0x06:                                                                                    // CPL r
                    SetRegister(code, size, ~value);
                    // Only H and N are ORed in; every other flag keeps its value.
                    registerF |= FLAG_H | FLAG_N;
                    cycles = 4;
                    return;
                // NEG computes 0 - value through the subtraction path, so it sets flags as a SUB
                // would. For example, byte 01 becomes FF with C set, because the difference -1 is
                // negative.
                case 0x07: SetRegister(code, size, Alu(SUB, 0, value, size)); cycles = 4; return;            // NEG r
                case 0x08:
                case 0x09:
                case 0x0A:
                case 0x0B:                                                                                    // MUL/MULS/DIV/DIVS rr,#
                    // op & 3 maps 08-0B to kinds 0-3 (MUL, MULS, DIV, DIVS). MultiplyOrDivide adds
                    // its own cost, and the two added here cover the immediate.
                    MultiplyOrDivide(op & 3, wideCode, size, Fetch(size));
                    cycles += 2;
                    return;
                case 0x0C:                                                                                    // LINK r,d16
                    {
                        // The displacement is fetched first. The old long value of r is pushed, r
                        // then takes the new XSP as its frame pointer, and XSP moves by the
                        // sign-extended displacement. For example, d = FFF0 lowers XSP by 16 to
                        // make room for locals.
                        uint d = Fetch(WORD);
                        Push(GetRegister(code, LONG), LONG);
                        SetRegister(code, LONG, register[XSP]);
                        register[XSP] += (uint)(short)d;
                        cycles = 14;
                        return;
                    }
                case 0x0D:                                                                                    // UNLK r
                    // UNLK undoes LINK. XSP must come back from the frame register before the pop,
                    // so the pop reads the slot that LINK pushed.
                    register[XSP] = GetRegister(code, LONG);
                    SetRegister(code, LONG, Pop(LONG));
                    cycles = 12;
                    return;
                case 0x0E:
                case 0x0F:                                                                                    // BS1F/BS1B A,r
                    // V is set only when no bit is 1, and A is then left unchanged. Otherwise A
                    // gets the index of the lowest set bit (0E) or the highest (0F). For example,
                    // value 0050 gives 4 for BS1F and 31 - 25 = 6 for BS1B.
                    SetFlag(FLAG_V, value == 0);
                    if (value != 0)
                        SetRegister3(1, BYTE, op == 0x0E ? (uint)BitOperations.TrailingZeroCount(value) : (uint)(31 - BitOperations.LeadingZeroCount(value)));
                    cycles = 6;
                    return;
                // The adjusted result is always written as a byte, whatever size the prefix gave.
                case 0x10: SetRegister(code, BYTE, DecimalAdjust(value)); cycles = 6; return;                // DAA r
                // Shifting the size mask right by half the operand width (4 << size bits) keeps
                // only the low half. For a word the shift is 8 bits, giving 00FF.
                case 0x12: SetRegister(code, size, value & (Mask(size) >> (4 << size))); cycles = 4; return;  // EXTZ r
                // SignExtend from size - 1 copies bit 7 of a word, or bit 15 of a long, into the
                // upper half. For example, word 0080 becomes FF80.
                case 0x13: SetRegister(code, size, (uint)SignExtend(value, size - 1)); cycles = 4; return;   // EXTS r
                // An odd value is rounded up to even and an even value is kept. For example, 1235
                // becomes 1236. No flag changes.
                case 0x14: SetRegister(code, size, (value & 1) != 0 ? value + 1 : value); cycles = 4; return; // PAA r
                case 0x16:                                                                                    // MIRR r
                    {
                        // Bit i moves to bit 15 - i, so 0001 becomes 8000. The result is always
                        // written as a word.
                        uint mirrored = 0;
                        for (int i = 0; i < 16; i++)
                            mirrored |= ((value >> i) & 1) << (15 - i);
                        SetRegister(code, WORD, mirrored);
                        cycles = 6;
                        return;
                    }
                case 0x19:                                                                                    // MULA rr
                    {
                        // The words at (XDE) and (XHL) are multiplied as signed 16-bit numbers and
                        // added to r taken as a signed long. XHL then steps down by 2.
                        int xde = RegisterCode(2, LONG), xhl = RegisterCode(3, LONG);
                        long product = (short)Read(GetRegister(xde, LONG), WORD) * (long)(short)Read(GetRegister(xhl, LONG), WORD);
                        long sum = (int)GetRegister(code, LONG) + product;
                        SetRegister(code, LONG, (uint)sum);
                        SetRegister(xhl, LONG, GetRegister(xhl, LONG) - 2);
                        SetFlag(FLAG_S, ((uint)sum & 0x80000000u) != 0);
                        SetFlag(FLAG_Z, (uint)sum == 0);
                        // V is set when the 64-bit sum does not survive a round trip through int.
                        // For example, 7FFFFFFF + 1 gives 80000000.
                        SetFlag(FLAG_V, sum != (int)sum);
                        cycles = 38;
                        return;
                    }
                case 0x1C:                                                                                    // DJNZ r,d8
                    {
                        // The signed displacement is taken relative to programCounter after the
                        // fetch, which is the next instruction.
                        uint d = (uint)(sbyte)Fetch();
                        // The count wraps inside the operand size, so a byte at 00 becomes FF and
                        // the branch is taken.
                        value = (value - 1) & Mask(size);
                        SetRegister(code, size, value);
                        if (value != 0)
                        {
                            // The target is masked with ADDRESS_MASK, so a branch past either end
                            // of the address space wraps around.
                            programCounter = (programCounter + d) & ADDRESS_MASK;
                            cycles = 10;
                        }
                        else
                            cycles = 8;
                        return;
                    }
                case 0x20: case 0x21: case 0x22: case 0x23: case 0x24:                                       // ANDCF...STCF #,r
                    // The fetched bit number is masked with (8 << size) - 1: 0-7 for a byte, 0-15
                    // for a word. The value is written back, but only STCF changes it.
                    SetRegister(code, size, CarryOperation(op & 7, value, Fetch() & (8u << size) - 1));
                    cycles = 6;
                    return;
                case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x2C:                                       // ANDCF...STCF A,r
                    {
                        // The bit number comes from the low four bits of A. If it is beyond the
                        // operand width (8 or more for a byte), nothing is changed, C included.
                        uint bit = GetRegister3(1, BYTE) & 0x0F;
                        if (bit < (8u << size))
                            SetRegister(code, size, CarryOperation(op & 7, value, bit));
                        cycles = 6;
                        return;
                    }
                // The byte after the opcode is the control register number, in the space laid out
                // at GetControlByte.
                case 0x2E: SetControl(Fetch(), size, value); cycles = 6; return;                            // LDC cr,r
                case 0x2F: SetRegister(code, size, GetControl(Fetch(), size)); cycles = 6; return;          // LDC r,cr
                case 0x30: case 0x31: case 0x32: case 0x33: case 0x34:                                       // RES...TSET #,r
                    {
                        // BIT only sets flags and does not write back; TSET costs two cycles more.
                        uint result = BitOperation(op & 7, value, Fetch() & (8u << size) - 1);
                        if ((op & 7) != BIT)
                            SetRegister(code, size, result);
                        cycles = (op & 7) == TSET ? 8 : 6;
                        return;
                    }
                case 0x38: case 0x39: case 0x3A:                                                             // MINC1/2/4 #,r
                case 0x3C: case 0x3D: case 0x3E:                                                             // MDEC1/2/4 #,r
                    {
                        // The operand is the modulus less the step; the modulus is a power of two.
                        uint step = 1u << (op & 3), modulus = Fetch(WORD) + step, position = value & (modulus - 1);
                        if (op < 0x3C)
                            value = position == modulus - step ? value - (modulus - step) : value + step;
                        else
                            value = position == 0 ? value + (modulus - step) : value - step;
                        // These instructions always write a word, whatever the prefix size.
                        SetRegister(code, WORD, value);
                        cycles = 10;
                        return;
                    }
            }
            // The remaining opcodes form groups of eight, found by op >> 3.
            switch (op >> 3)
            {
                case 8: case 9: case 10: case 11:                                                            // MUL/MULS/DIV/DIVS RR,r
                    // Opcodes 40-5F: the 3-bit field r names the double-width destination through
                    // its word code, and the prefixed register is the operand.
                    MultiplyOrDivide((op >> 3) & 3, RegisterCode(r, WORD), size, value);
                    return;
                case 12:                                                                                      // INC #3,r
                case 13:                                                                                      // DEC #3,r
                    // The count is 1-7, with 0 meaning 8; opcodes 68-6F decrement. Flags are set
                    // only for byte registers. For example, INC 0 on byte 05 gives 0D.
                    SetRegister(code, size, IncrementOrDecrement(value, r == 0 ? 8u : (uint)r, size, op >= 0x68, size == BYTE));
                    cycles = 4;
                    return;
                case 14:
                case 15:                                                                                      // SCC cc,r
                    // The register gets 1 or 0, depending on condition code op & 0x0F.
                    SetRegister(code, size, Condition(op & 0x0F) ? 1u : 0u);
                    cycles = 4;
                    return;
            }
            // Opcodes matched by neither switch end here.
            Illegal();
        }

        private void ExecuteRegisterHigh(int op, int size, int code, uint value)
        {
            // Depending on the group, r is a register number, an ALU or shift operation, or a
            // 3-bit constant.
            int r = op & 7;
            // Four cycles is the default; the cases that cost more overwrite it.
            cycles = 4;
            switch (op >> 3)
            {
                // Opcodes 88-8F copy the prefixed register into register R of the same size.
                case 0x11: SetRegister3(r, size, value); return;                                            // LD R,r
                case 0x13: SetRegister(code, size, GetRegister3(r, size)); return;                          // LD r,R
                // Opcodes A8-AF load the r field itself, 0-7, as the value.
                case 0x15: SetRegister(code, size, (uint)r); return;                                        // LD r,#3
                case 0x17:                                                                                   // EX R,r
                    // value was read before this write, so the swap needs no temporary.
                    SetRegister(code, size, GetRegister3(r, size));
                    SetRegister3(r, size, value);
                    cycles = 6;
                    return;
                case 0x19:                                                                                   // ADD...CP r,#
                    {
                        // Opcodes C8-CF: r selects the ALU operation, and the immediate has the
                        // operand's size. CP only sets flags.
                        uint result = Alu(r, value, Fetch(size), size);
                        if (r != CP)
                            SetRegister(code, size, result);
                        cycles = size == LONG ? 8 : 6;
                        return;
                    }
                // Opcodes D8-DF compare with the r field as a number 0-7, and store nothing.
                case 0x1B: Alu(CP, value, (uint)r, size); return;                                           // CP r,#3
                case 0x1D:                                                                                   // RLC...SRL #4,r
                    {
                        // Opcodes E8-EF: the low nibble of the next byte is the count, with 0
                        // meaning 16. The cost grows with it: a count of 3 costs 6 + 6 = 12.
                        int count = Fetch() & 0x0F;
                        count = count == 0 ? 16 : count;
                        SetRegister(code, size, Shift(r, value, count, size));
                        cycles = 6 + 2 * count;
                        return;
                    }
                case 0x1F:                                                                                   // RLC...SRL A,r
                    {
                        // Opcodes F8-FF take the count from A's low nibble, again with 0 meaning
                        // 16.
                        int count = (int)GetRegister3(1, BYTE) & 0x0F;
                        count = count == 0 ? 16 : count;
                        SetRegister(code, size, Shift(r, value, count, size));
                        cycles = 6 + 2 * count;
                        return;
                    }
                default:                                                                                     // ADD...CP R,r
                    {
                        // The remaining even groups (80-87, 90-97 ... F0-F7) take the ALU
                        // operation from bits 4-6. For example, 90-97 give operation 1, and the
                        // result goes to R.
                        int operation = (op >> 4) & 7;
                        uint result = Alu(operation, GetRegister3(r, size), value, size);
                        if (operation != CP)
                            SetRegister3(r, size, result);
                        return;
                    }
            }
        }

        ////////////////////////
        // Source-memory group

        /// <summary>
        /// pointer is the register of an (XRR) prefix (the block instructions use it), else -1.
        /// </summary>
        private void ExecuteSource(int size, uint address, int extra, int pointer)
        {
            // cycles starts from extra, the caller's cost for the address; each case adds to it.
            int op = Fetch(), r = op & 7;
            int longExtra = size == LONG ? 2 : 0;
            cycles = extra;
            // Opcodes 80-FF take the ALU operation from bits 4-6. Bit 3 clear means R op (mem)
            // stored in R; bit 3 set means (mem) op R stored back in memory.
            if (op >= 0x80)
            {
                int operation = (op >> 4) & 7;
                uint memoryValue = Read(address, size);
                if ((op & 8) == 0)
                {
                    uint result = Alu(operation, GetRegister3(r, size), memoryValue, size);
                    if (operation != CP)
                        SetRegister3(r, size, result);
                    cycles += 6 + longExtra;
                }
                else
                {
                    uint result = Alu(operation, memoryValue, GetRegister3(r, size), size);
                    if (operation != CP)
                        Write(address, size, result);
                    // A memory write costs more than a register write. CP writes nothing, so it
                    // costs the same as the register form.
                    cycles += operation == CP ? 6 + longExtra : 10 + 2 * longExtra;
                }
                return;
            }
            switch (op >> 3)
            {
                case 0:
                    // PUSH exists only for byte and word; a long size falls through to Illegal.
                    if (op == 0x04 && size != LONG)                                                         // PUSH (mem)
                    {
                        Push(Read(address, size), size);
                        cycles += 10;
                        return;
                    }
                    // RLD and RRD rotate BCD digits between A's low nibble and the memory byte.
                    // With m = 12 and A = 34, RLD leaves memory 24 and A 31; RRD leaves memory 41
                    // and A 32.
                    if ((op == 0x06 || op == 0x07) && size == BYTE)                                         // RLD/RRD A,(mem)
                    {
                        uint m = Read(address, BYTE), a = GetRegister3(1, BYTE);
                        if (op == 0x06)
                        {
                            Write(address, BYTE, ((m << 4) | (a & 0x0F)) & 0xFF);
                            a = (a & 0xF0) | (m >> 4);
                        }
                        else
                        {
                            Write(address, BYTE, ((a & 0x0F) << 4) | (m >> 4));
                            a = (a & 0xF0) | (m & 0x0F);
                        }
                        SetRegister3(1, BYTE, a);
                        // S, Z and V come from the new A; C is kept.
                        SetFlags(a, BYTE, (registerF & FLAG_C) | (EvenParity(a) ? FLAG_V : 0));
                        cycles += 16;
                        return;
                    }
                    break;
                case 2:
                    // Opcodes 10-17 are block instructions only after an (XRR) prefix and only for
                    // byte or word. Otherwise they are illegal.
                    if (pointer >= 0 && size != LONG)
                    {
                        Block(op & 7, size, pointer);
                        return;
                    }
                    break;
                case 3:
                    if (op == 0x19)                                                                          // LD (nn),(mem)
                    {
                        // The target is a 16-bit address fetched after the opcode.
                        uint target = Fetch(WORD);
                        Write(target, size, Read(address, size));
                        cycles += 12;
                        return;
                    }
                    break;
                // Opcodes 20-27 load R from memory at the prefix size.
                case 4: SetRegister3(r, size, Read(address, size)); cycles += 6 + longExtra; return;        // LD R,(mem)
                case 6:                                                                                      // EX (mem),R
                    {
                        // Memory is read before R is written, so the swap uses the old memory
                        // value.
                        uint m = Read(address, size);
                        Write(address, size, GetRegister3(r, size));
                        SetRegister3(r, size, m);
                        cycles += 12;
                        return;
                    }
                case 7:                                                                                      // ADD...CP (mem),#
                    {
                        // Opcodes 38-3F: r selects the ALU operation, and the immediate follows at
                        // the operand size.
                        uint result = Alu(r, Read(address, size), Fetch(size), size);
                        if (r != CP)
                            Write(address, size, result);
                        cycles += 10 + longExtra;
                        return;
                    }
                case 8: case 9: case 10: case 11:                                                            // MUL...DIVS RR,(mem)
                    // Multiply, divide, INC/DEC and shifts on memory have no long form; break
                    // leads to Illegal.
                    if (size == LONG)
                        break;
                    MultiplyOrDivide((op >> 3) & 3, RegisterCode(r, WORD), size, Read(address, size));
                    cycles += 4;
                    return;
                case 12:
                case 13:                                                                                     // INC/DEC #3,(mem)
                    if (size == LONG)
                        break;
                    // Memory INC and DEC always set flags, unlike word and long registers.
                    Write(address, size, IncrementOrDecrement(Read(address, size), r == 0 ? 8u : (uint)r, size, op >= 0x68, true));
                    cycles += 10;
                    return;
                case 15:                                                                                     // RLC...SRL (mem)
                    if (size == LONG)
                        break;
                    // Opcodes 78-7F shift memory by exactly one bit; r selects the shift.
                    Write(address, size, Shift(r, Read(address, size), 1, size));
                    cycles += 10;
                    return;
            }
            Illegal();
        }

        /// <summary>
        /// LDI, LDIR, LDD, LDDR copy from (pointer) to (pointer - 1), XHL to XDE or XIY to XIX;
        /// CPI, CPIR, CPD, CPDR compare A or WA with (pointer). BC counts down and V tells whether it
        /// is not yet 0. A repeat that goes on runs the instruction again on the next step.
        /// </summary>
        private void Block(int kind, int size, int pointer)
        {
            // For op & 7 from opcodes 10-17: bit 0 repeats, bit 1 steps down, bit 2 compares
            // instead of copying.
            bool decrement = (kind & 2) != 0, repeat = (kind & 1) != 0;
            uint step = Bytes(size), source = GetRegister3(pointer, LONG);
            // BC wraps inside 16 bits, so a count that starts at 0 runs on from FFFF.
            uint count = (GetRegister3(1, WORD) - 1) & 0xFFFF;
            SetRegister3(1, WORD, count);
            // The source address is read before the pointer steps, so this step reads the old
            // address.
            SetRegister3(pointer, LONG, decrement ? source - step : source + step);
            if ((kind & 4) == 0)
            {
                // The destination is the register one below the pointer, as in XHL to XDE.
                uint destination = GetRegister3(pointer - 1, LONG);
                Write(destination, size, Read(source, size));
                SetRegister3(pointer - 1, LONG, decrement ? destination - step : destination + step);
                // Copies clear H and N, and set V only while BC is not 0; every other flag is
                // kept.
                registerF = (byte)((registerF & ~(FLAG_H | FLAG_N | FLAG_V)) | (count != 0 ? FLAG_V : 0));
            }
            else
            {
                // C is saved because the CP in Alu would overwrite it. A is compared for bytes,
                // and WA for words.
                int carry = registerF & FLAG_C;
                Alu(CP, GetRegister3(size == BYTE ? 1 : 0, size), Read(source, size), size);
                registerF = (byte)((registerF & ~(FLAG_C | FLAG_V)) | carry | (count != 0 ? FLAG_V : 0));
                // A compare that finds equality (Z set) stops repeating, even if BC is not 0.
                repeat = repeat && !Flag(FLAG_Z);
            }
            if (repeat && count != 0)
            {
                // Setting programCounter back to the instruction's first byte makes the next step
                // run the same instruction again. The repeat costs 14 cycles, and the last pass
                // 10.
                programCounter = opcodeAddress;
                cycles += 14;
            }
            else
                cycles += 10;
        }

        ////////////////////////
        // Destination-memory group

        private void ExecuteDestination(uint address, int extra)
        {
            // No size parameter is passed: the opcode alone fixes byte, word or long.
            int op = Fetch(), r = op & 7;
            cycles = extra;
            switch (op)
            {
                case 0x00: Write(address, BYTE, Fetch()); cycles += 8; return;                               // LD (mem),#
                case 0x02: Write(address, WORD, Fetch(WORD)); cycles += 10; return;                          // LDW (mem),##
                case 0x04: Write(address, BYTE, Pop(BYTE)); cycles += 12; return;                            // POP (mem)
                case 0x06: Write(address, WORD, Pop(WORD)); cycles += 12; return;                            // POPW (mem)
                // (nn) is a 16-bit address fetched after the opcode.
                case 0x14: Write(address, BYTE, Read(Fetch(WORD), BYTE)); cycles += 12; return;             // LD (mem),(nn)
                case 0x16: Write(address, WORD, Read(Fetch(WORD), WORD)); cycles += 12; return;             // LDW (mem),(nn)
                case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x2C:                                       // ANDCF...STCF A,(mem)
                    {
                        uint bit = GetRegister3(1, BYTE) & 0x0F;
                        // Memory operands are bytes, so bit numbers 8-15 from A do nothing.
                        if (bit < 8)
                            Write(address, BYTE, CarryOperation(op & 7, Read(address, BYTE), bit));
                        cycles += 8;
                        return;
                    }
            }
            switch (op >> 3)
            {
                // LDA stores the address itself, not what is in memory there: as a word for 20-27,
                // as a long for 30-37.
                case 4: SetRegister3(r, WORD, address); cycles += 6; return;                                 // LDA R,mem
                case 6: SetRegister3(r, LONG, address); cycles += 6; return;                                 // LDA XR,mem
                case 8: Write(address, BYTE, GetRegister3(r, BYTE)); cycles += 6; return;                   // LD (mem),R
                case 10: Write(address, WORD, GetRegister3(r, WORD)); cycles += 6; return;                  // LDW (mem),R
                case 12: Write(address, LONG, GetRegister3(r, LONG)); cycles += 8; return;                  // LDL (mem),XR
                case 16: case 17: case 18: case 19: case 20:                                                 // ANDCF...STCF #3,(mem)
                    // Opcodes 80-A7: op >> 3 minus 16 gives the kind 0-4, and r is the bit number.
                    Write(address, BYTE, CarryOperation((op >> 3) & 7, Read(address, BYTE), (uint)r));
                    cycles += 8;
                    return;
                case 21: case 22: case 23: case 24: case 25:                                                 // TSET, RES, SET, CHG, BIT #3,(mem)
                    {
                        // A8-AF are TSET. For B0 onward, (op >> 3) - 22 gives 0-3, which is RES,
                        // SET, CHG, BIT in the constants' order; B0 gives RES.
                        int operation = op < 0xB0 ? TSET : ((op >> 3) - 22);
                        uint result = BitOperation(operation, Read(address, BYTE), (uint)r);
                        if (operation != BIT)
                            Write(address, BYTE, result);
                        cycles += operation == BIT ? 8 : 10;
                        return;
                    }
                case 26: case 27:                                                                            // JP cc,mem
                    // Opcodes D0-DF: the low nibble is the condition, and the computed address is
                    // the target.
                    Jump(op & 0x0F, address, 8, 4);
                    return;
                case 28: case 29:                                                                            // CALL cc,mem
                    // Opcodes E0-EF: a false condition costs 6 cycles on top of the addressing
                    // cost.
                    if (Condition(op & 0x0F))
                        Call(address);
                    else
                        cycles += 6;
                    return;
                case 30: case 31:                                                                            // RET cc
                    // Opcodes F0-FF: the prefix's address is not used.
                    if (Condition(op & 0x0F))
                    {
                        Return();
                        cycles += 18;
                    }
                    else
                        cycles += 6;
                    return;
            }
            Illegal();
        }

        ////////////////////////
        // Arithmetic

        /// <summary>
        /// ADD, ADC, SUB, SBC, AND, XOR, OR, CP: S and Z from the result; H is the carry out of bit
        /// 3; V is the signed overflow for the arithmetic and the even parity for the logic; N tells
        /// a subtraction; C the carry or borrow (cleared by the logic).
        /// </summary>
        private uint Alu(int operation, uint a, uint b, int size)
        {
            // Both operands are masked to the size, so stray high bits cannot reach the result or
            // the flags.
            uint mask = Mask(size), sign = SignBit(size);
            a &= mask;
            b &= mask;
            uint result;
            int flags;
            switch (operation)
            {
                case ADD:
                case ADC:
                    {
                        // ADC adds the carry as well. Working in 64 bits keeps the carry out of
                        // the top bit for long operands.
                        ulong sum = (ulong)a + b + (ulong)(operation == ADC ? registerF & FLAG_C : 0);
                        result = (uint)sum & mask;
                        // C when the sum exceeds the mask; H from bit 4 of a ^ b ^ result; V when
                        // both operands share a sign the result lacks. For example, 7F + 01 = 80
                        // sets V and H and clears C.
                        flags = (sum > mask ? FLAG_C : 0) | (((a ^ b ^ result) & 0x10) != 0 ? FLAG_H : 0) |
                                (((a ^ result) & (b ^ result) & sign) != 0 ? FLAG_V : 0);
                        break;
                    }
                case SUB:
                case SBC:
                case CP:
                    {
                        // A negative difference means a borrow. For example, 00 - 01 gives FF with
                        // C and H set, and 80 - 01 gives 7F with V set, since the operands' signs
                        // differ and the result's sign changed.
                        long difference = (long)a - b - (operation == SBC ? registerF & FLAG_C : 0);
                        result = (uint)difference & mask;
                        flags = FLAG_N | (difference < 0 ? FLAG_C : 0) | (((a ^ b ^ result) & 0x10) != 0 ? FLAG_H : 0) |
                                (((a ^ b) & (a ^ result) & sign) != 0 ? FLAG_V : 0);
                        break;
                    }
                case AND:
                    result = a & b;
                    // The logic operations put no C or N into flags; AND alone sets H.
                    flags = FLAG_H | (EvenParity(result) ? FLAG_V : 0);
                    break;
                case XOR:
                    result = a ^ b;
                    flags = EvenParity(result) ? FLAG_V : 0;
                    break;
                default:
                    result = a | b;
                    flags = EvenParity(result) ? FLAG_V : 0;
                    break;
            }
            SetFlags(result, size, flags);
            return result;
        }

        /// <summary>
        /// INC and DEC by 1 to 8. Bytes and memory set S, Z, H, V and N and keep C; word and long
        /// registers keep every flag.
        /// </summary>
        private uint IncrementOrDecrement(uint value, uint n, int size, bool decrement, bool setFlags)
        {
            uint mask = Mask(size), sign = SignBit(size);
            // The result wraps inside the size, so byte FF + 1 gives 00.
            uint result = (decrement ? value - n : value + n) & mask;
            if (setFlags)
            {
                // The same overflow test as Alu, with n as the second operand. For example, byte
                // 7F + 1 = 80 sets V.
                bool overflow = decrement ? ((value ^ n) & (value ^ result) & sign) != 0 : ((value ^ result) & (n ^ result) & sign) != 0;
                // C is carried through from registerF, so INC and DEC never change it.
                SetFlags(result, size, (registerF & FLAG_C) | (decrement ? FLAG_N : 0) |
                         (((value ^ n ^ result) & 0x10) != 0 ? FLAG_H : 0) | (overflow ? FLAG_V : 0));
            }
            return result;
        }

        /// <summary>
        /// RLC, RRC, RL, RR, SLA, SRA, SLL, SRL count times: C is the last bit out, V the even
        /// parity, H and N clear.
        /// </summary>
        private uint Shift(int operation, uint value, int count, int size)
        {
            uint mask = Mask(size), sign = SignBit(size);
            // carry starts as the current C, which RL and RR shift in.
            bool carry = Flag(FLAG_C);
            value &= mask;
            // One pass per bit; the callers charge two cycles for each.
            for (int i = 0; i < count; i++)
            {
                bool high = (value & sign) != 0, low = (value & 1) != 0;
                switch (operation)
                {
                    // Operation numbers: 0 RLC, 1 RRC, 2 RL, 3 RR, 5 SRA, 7 SRL, with 4 and 6
                    // (SLA, SLL) both in default. For example, RLC on byte 81 gives 03 with C set.
                    case 0: value = ((value << 1) | (high ? 1u : 0u)) & mask; carry = high; break;
                    case 1: value = (value >> 1) | (low ? sign : 0); carry = low; break;
                    case 2: value = ((value << 1) | (carry ? 1u : 0u)) & mask; carry = high; break;
                    case 3: value = (value >> 1) | (carry ? sign : 0); carry = low; break;
                    // SRA keeps the sign bit, so byte 80 shifted right becomes C0.
                    case 5: value = (value >> 1) | (value & sign); carry = low; break;
                    case 7: value >>= 1; carry = low; break;
                    default: value = (value << 1) & mask; carry = high; break;
                }
            }
            SetFlags(value, size, (carry ? FLAG_C : 0) | (EvenParity(value) ? FLAG_V : 0));
            return value;
        }

        /// <summary>
        /// MUL, MULS, DIV, DIVS (kind 0-3) of the low half of the register wideCode, which is twice
        /// the operand size, by operand. A division leaves the quotient in the low half and the
        /// remainder in the high half and sets V on division by 0 (register kept) or when the
        /// quotient does not fit. A multiplication changes no flag.
        /// </summary>
        private void MultiplyOrDivide(int kind, int wideCode, int size, uint operand)
        {
            // wide is the size one step up; bits is the operand width, the shift that puts the
            // remainder in the high half.
            int wide = size + 1, bits = 8 << size;
            uint mask = Mask(size);
            operand &= mask;
            if (kind < 2)
            {
                uint low = GetRegister(wideCode, size);
                // MULS multiplies signed, then truncates to 32 bits. For example, byte FF * 02
                // gives -2, which is FFFE as a word.
                uint product = kind == 0 ? low * operand : (uint)(SignExtend(low, size) * SignExtend(operand, size));
                SetRegister(wideCode, wide, product);
                cycles += size == BYTE ? 18 : 26;
                return;
            }
            // The division cost is charged before the zero check, so dividing by zero costs the
            // same.
            cycles += size == BYTE ? 22 : 30;
            uint dividend = GetRegister(wideCode, wide);
            if (operand == 0)
            {
                // On division by zero only V changes; the register keeps its dividend.
                SetFlag(FLAG_V, true);
                return;
            }
            long quotient, remainder;
            bool overflow;
            if (kind == 2)
            {
                quotient = dividend / operand;
                remainder = dividend % operand;
                // Unsigned overflow: for a byte divisor, 1000 / 01 = 1000 exceeds FF, so V is set.
                overflow = quotient > mask;
            }
            else
            {
                // The dividend is sign-extended at the wide size and the divisor at the operand
                // size. C# division truncates toward zero, so the remainder takes the dividend's
                // sign.
                long signedDividend = SignExtend(dividend, wide), divisor = SignExtend(operand, size);
                quotient = signedDividend / divisor;
                remainder = signedDividend % divisor;
                // The signed quotient must fit -(mask >> 1) - 1 to mask >> 1, which is -128 to 127
                // for bytes.
                overflow = quotient > (mask >> 1) || quotient < -(long)(mask >> 1) - 1;
                cycles += 2;
            }
            // For example, word 0007 / 02 gives quotient 03 and remainder 01, stored as 0103.
            SetRegister(wideCode, wide, ((uint)quotient & mask) | (((uint)remainder & mask) << bits));
            SetFlag(FLAG_V, overflow);
        }

        /// <summary>
        /// DAA after an addition (N clear) or subtraction (N set) of BCD bytes.
        /// </summary>
        private uint DecimalAdjust(uint a)
        {
            uint correction = 0;
            bool carry = Flag(FLAG_C), subtract = Flag(FLAG_N), half = Flag(FLAG_H);
            // The low digit needs 6 when H is set or it is above 9. For example, 19 + 28 = 41 with
            // H set becomes 47.
            if (half || (a & 0x0F) > 9)
                correction |= 0x06;
            // The high digit needs 60 when C is set or the byte is above 99. C then stays set.
            if (carry || a > 0x99)
            {
                correction |= 0x60;
                carry = true;
            }
            uint result = (subtract ? a - correction : a + correction) & 0xFF;
            // After a subtraction, H remains only when a half borrow left the low nibble below 6.
            // After an addition, it is set when the nibble was above 9.
            bool halfOut = subtract ? half && (a & 0x0F) < 6 : (a & 0x0F) > 9;
            // N is kept, so a second DAA still knows the direction.
            SetFlags(result, BYTE, (registerF & FLAG_N) | (carry ? FLAG_C : 0) | (halfOut ? FLAG_H : 0) | (EvenParity(result) ? FLAG_V : 0));
            return result;
        }

        /// <summary>
        /// ANDCF, ORCF, XORCF, LDCF (kind 0-3) combine bit n of value into C; STCF (4) stores C
        /// there. Returns the value, changed only by STCF.
        /// </summary>
        private uint CarryOperation(int kind, uint value, uint n)
        {
            // n is the bit number, and the callers keep it inside the operand's width.
            bool bit = ((value >> (int)n) & 1) != 0, carry = Flag(FLAG_C);
            switch (kind)
            {
                case 0: SetFlag(FLAG_C, carry && bit); break;
                case 1: SetFlag(FLAG_C, carry || bit); break;
                case 2: SetFlag(FLAG_C, carry ^ bit); break;
                case 3: SetFlag(FLAG_C, bit); break;
                // STCF leaves C unchanged and returns value with bit n set or cleared to match it.
                default: return carry ? value | (1u << (int)n) : value & ~(1u << (int)n);
            }
            return value;
        }

        /// <summary>
        /// RES, SET, CHG, BIT and TSET of bit n: BIT and TSET set Z when the bit was 0, H, and clear
        /// N; TSET then sets the bit.
        /// </summary>
        private uint BitOperation(int kind, uint value, uint n)
        {
            uint bit = 1u << (int)n;
            switch (kind)
            {
                case RES: return value & ~bit;
                case SET: return value | bit;
                case CHG: return value ^ bit;
                default:
                    // BIT and TSET set Z from the bit's old state, set H and clear N; S, V and C
                    // are kept. TSET then returns the value with the bit set.
                    registerF = (byte)((registerF & ~(FLAG_Z | FLAG_N)) | FLAG_H | ((value & bit) == 0 ? FLAG_Z : 0));
                    return kind == TSET ? value | bit : value;
            }
        }

        ////////////////////////
        // Control registers

        /// <summary>
        /// The control register space by byte: DMAS0-3 at 00-0F and DMAD0-3 at 10-1F (long),
        /// DMAC0-3 (word) and DMAM0-3 (byte) at 20 + 4n and 22 + 4n, INTNEST (word) at 3C.
        /// </summary>
        private byte GetControlByte(int cr)
        {
            // Bits 2-3 of cr pick the channel, so each channel owns four bytes in each block:
            // 04-07 is DMAS1, 14-17 is DMAD1.
            DMA channel = dmaRegister[(cr >> 2) & 3];
            if (cr < 0x20)
                return (byte)((cr < 0x10 ? channel.source : channel.destination) >> ((cr & 3) * 8));
            if (cr < 0x30)
                return (cr & 3) == 0 ? (byte)channel.counter : (cr & 3) == 1 ? (byte)(channel.counter >> 8) : (cr & 3) == 2 ? channel.mode : (byte)0;
            if (cr == 0x3C || cr == 0x3D)
                return (byte)(interruptNesting >> ((cr & 1) * 8));
            // Any other number reads as 0.
            return 0;
        }

        /// <summary>
        /// Writes one byte of the same layout into the selected channel's fields or INTNEST;
        /// numbers outside it are ignored.
        /// </summary>
        private void SetControlByte(int cr, byte value)
        {
            DMA channel = dmaRegister[(cr >> 2) & 3];
            int shift = (cr & 3) * 8;
            // Only the addressed byte is replaced. For example, cr 11 changes bits 8-15 of DMAD0
            // and keeps the other three bytes.
            if (cr < 0x10)
                channel.source = (channel.source & ~(0xFFu << shift)) | ((uint)value << shift);
            else if (cr < 0x20)
                channel.destination = (channel.destination & ~(0xFFu << shift)) | ((uint)value << shift);
            else if (cr < 0x30)
            {
                if ((cr & 3) == 0) channel.counter = (ushort)((channel.counter & 0xFF00) | value);
                else if ((cr & 3) == 1) channel.counter = (ushort)((channel.counter & 0x00FF) | (value << 8));
                else if ((cr & 3) == 2) channel.mode = value;
            }
            else if (cr == 0x3C)
                interruptNesting = (ushort)((interruptNesting & 0xFF00) | value);
            else if (cr == 0x3D)
                interruptNesting = (ushort)((interruptNesting & 0x00FF) | (value << 8));
        }

        /// <summary>
        /// Reads 1 &lt;&lt; size bytes from cr upward, lowest byte first, so a long at 04 assembles
        /// 04-07 into DMAS1.
        /// </summary>
        private uint GetControl(int cr, int size)
        {
            uint value = 0;
            for (int i = 0; i < (1 << size); i++)
                value |= (uint)GetControlByte(cr + i) << (i * 8);
            return value;
        }

        /// <summary>
        /// Splits value into 1 &lt;&lt; size bytes, writing the lowest to cr and the rest to the
        /// numbers above it.
        /// </summary>
        private void SetControl(int cr, int size, uint value)
        {
            for (int i = 0; i < (1 << size); i++)
                SetControlByte(cr + i, (byte)(value >> (i * 8)));
        }
    }
}
