/*
 * Part of the M68000 class: it writes results to the operand that parameterDest selects, tests
 * branch conditions against the flags, pushes and pops on the A7 stack, and executes shifts,
 * rotates, ABCD, ADD and ADDA. Each Execute_ method reads its operands, computes the result and
 * flags at operationSize, and passes the result to SetParameterValue, which picks a register, a
 * memory address or the status register. The shift and rotate methods first read parameterDest as
 * their count field and only then point it at parameterSrc, so that order must stay. Memory modes
 * with extension words move programCounter, and executionCounter lets repeated calls reach
 * consecutive elements while reading the same extension word again. Every Execute_ method ends by
 * setting cyclesSpent.
 */
using System;

namespace Pantheon.Emulators
{
    public partial class M68000 : CPU
    {
        // 0 = Dn , 8 = An  , 16 = (An) , 24 = (An)+ , 32 = -(An)
        //       16 + 24 = (d16,An) , 16 + 32 = (d8,An,Xn)

        private void SetParameterValue(uint val)
        {
            // The value is cut with the VALUE_SIZE_MASK entry for operationSize before any case
            // uses it. Register cases OR it in directly, so they depend on this mask.
            val &= VALUE_SIZE_MASK[(int)operationSize];

            // Destination codes come in groups of eight, and the low three bits give the register
            // number. For example, 27 is (An)+ with A3, and 43 is (d16,An) with A3.
            switch (parameterDest)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:

                    // The register is ANDed with the DATA_SIZE_MASK entry for the size, and then
                    // the masked value is ORed in. The register is merged rather than overwritten,
                    // so whatever bits that mask keeps survive the write.
                    dataRegister[parameterDest] &= DATA_SIZE_MASK[(int)operationSize];
                    dataRegister[parameterDest] |= val;
                    break;

                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    // The same mask-and-merge as the data registers, on addrRegister with the
                    // group offset of 8 removed.
                    addrRegister[parameterDest - 8] &= DATA_SIZE_MASK[(int)operationSize];
                    addrRegister[parameterDest - 8] |= val;
                    break;

                case 16: // (An)            
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                case 23:
                    // Only the first call of a sequence (executionCounter 0) latches An into
                    // destinationAddress. Later calls reuse that base even if An has changed in
                    // the meantime.
                    if (executionCounter == 0)
                    {
                        destinationAddress = addrRegister[parameterDest - ADDR_REG_INDIRECT];
                    }

                    // The element address is the base plus executionCounter times operationSize.
                    // The code uses the size's integer value as its step. For example, with base
                    // 0x2000, WORD and executionCounter 2, the write goes to 0x2000 + 2 ×
                    // (int)Size.WORD.
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped(destinationAddress + (uint)(executionCounter * (int)operationSize), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped(destinationAddress + (uint)(executionCounter * (int)operationSize), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped(destinationAddress + (uint)(executionCounter * (int)operationSize), val);
                            break;
                    }

                    break;

                case 24: // (An)+
                case 25:
                case 26:
                case 27:
                case 28:
                case 29:
                case 30:
                case 31:

                    // Postincrement writes at the current An first and only then advances the
                    // register.
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT], (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT], (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT], val);
                            break;
                    }

                    // A byte access through A7 moves it by 2 instead of by the size value, so the
                    // stack pointer keeps an even step.
                    if ((parameterDest - ADDR_REG_POSTINCREMENT) == 7 && operationSize == Size.BYTE)
                    {
                        addrRegister[(parameterDest - ADDR_REG_POSTINCREMENT)] += 2;
                    }
                    else
                    {
                        addrRegister[parameterDest - ADDR_REG_POSTINCREMENT] += (uint)operationSize;
                    }
                    break;

                case 32: // -(An)
                case 33:
                case 34:
                case 35:
                case 36:
                case 37:
                case 38:
                case 39:

                    // Predecrement lowers An before the write, and uses the same rule that gives
                    // A7 a step of 2 for bytes.
                    if ((parameterDest - ADDR_REG_PREDECREMENT) == 7 && operationSize == Size.BYTE)
                    {
                        addrRegister[parameterDest - ADDR_REG_PREDECREMENT] -= 2;
                    }
                    else
                    {
                        addrRegister[parameterDest - ADDR_REG_PREDECREMENT] -= (uint)operationSize;
                    }

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT], (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT], (ushort)val);
                            break;

                        case Size.LONG:
                            // movelPredecrement is true only while this long write runs and is
                            // reset straight after it.
                            movelPredecrement = true;
                            memory.WriteDoubleWord_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT], val);
                            movelPredecrement = false;
                            break;
                    }
                    break;

                case 40: // (d16, An)
                case 41:
                case 42:
                case 43:
                case 44:
                case 45:
                case 46:
                case 47:

                    // The base comes from An only on the first call, the same as in the (An) case.
                    if (executionCounter == 0)
                    {
                        destinationAddress = addrRegister[parameterDest - ADDR_REG_DISPLACEMENT];
                    }

                    // The first call leaves programCounter past the displacement word. Each later
                    // call steps back 2 and reads the same word again, and the += 2 below leaves
                    // programCounter in the same place after every call.
                    if (executionCounter > 0)
                    {
                        programCounter -= 2;    // Go Back
                    }

                    int d16 = memory.ReadWord(programCounter);

                    // The 16-bit displacement is sign-extended by hand. For example, 0xFFF0
                    // becomes -(0x10000 - 0xFFF0) = -16, so with An at 0x3000 the first element is
                    // at 0x2FF0.
                    if ((d16 & 0x8000) == 0x8000)
                    {
                        d16 = -(0x10000 - d16);
                    }

                    programCounter += 2;

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped((uint)(destinationAddress + d16 + (uint)(executionCounter * (int)operationSize)), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped((uint)(destinationAddress + d16 + (uint)(executionCounter * (int)operationSize)), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped((uint)(destinationAddress + d16 + (uint)(executionCounter * (int)operationSize)), val);
                            break;
                    }
                    break;

                case 48: // (d8, An, Xn)
                case 49:
                case 50:
                case 51:
                case 52:
                case 53:
                case 54:
                case 55:

                    if (executionCounter == 0)
                    {
                        destinationAddress = addrRegister[parameterDest - ADDR_REG_WITHINDEX];
                    }

                    // The same step back over the extension word as in the (d16,An) case, so
                    // repeated calls decode the same index word.
                    if (executionCounter > 0)
                    {
                        programCounter -= 2;    // Go Back
                    }

                    int d8 = memory.ReadWord(programCounter);
                    // The low byte of the extension word is a signed 8-bit displacement. For
                    // example, 0xFE gives -(0x100 - 0xFE) = -2.
                    int offset = d8 & 0xFF;

                    if ((offset & 0x80) == 0x80)
                    {
                        offset = -(0x100 - offset);
                    }

                    // Bit 15 of the extension word chooses an address register rather than a data
                    // register, and bits 12 to 14 give its number. For example, 0x2000 selects D2.
                    int registerValue = ((d8 & 0x8000) == 0x8000 ? (int)addrRegister[(d8 >> 12) & 7] : (int)dataRegister[(d8 >> 12) & 7]);

                    // With bit 11 clear, only the low 16 bits of the index register count,
                    // sign-extended. For example, an index of 0x0001FFFF is used as -1. With bit
                    // 11 set, the whole 32-bit register is used.
                    if ((d8 & 0x800) == 0)
                    {
                        registerValue &= 0xFFFF;

                        if ((registerValue & 0x8000) == 0x8000)
                        {
                            registerValue = -(0x10000 - registerValue);
                        }
                    }

                    programCounter += 2;

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The final address is the latched base plus the signed byte
                            // displacement, plus the index, plus the element step for
                            // executionCounter.
                            memory.WriteByte_Mapped((uint)(destinationAddress + offset + registerValue + (uint)(executionCounter * (int)operationSize)), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped((uint)(destinationAddress + offset + registerValue + (uint)(executionCounter * (int)operationSize)), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped((uint)(destinationAddress + offset + registerValue + (uint)(executionCounter * (int)operationSize)), val);
                            break;
                    }
                    break;

                // Code 58 uses the signed word at programCounter as an offset from programCounter
                // itself. The sum is formed before programCounter moves past the word, so the base
                // is the address of the extension word.
                case 58:

                    if (executionCounter > 0)
                    { programCounter -= 2; }

                    int address58 = memory.ReadWord(programCounter);

                    // Sign extension as in the d16 case. For example, with programCounter at
                    // 0x1000 and the word 0xFFFE, the target is 0x1000 - 2 = 0x0FFE.
                    if ((address58 & 0x8000) == 0x8000)
                    {
                        address58 = -(0x10000 - address58);
                    }

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped((uint)(programCounter + (uint)address58 + (uint)(executionCounter * (int)operationSize)), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped((uint)(programCounter + (uint)address58 + (uint)(executionCounter * (int)operationSize)), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped((uint)(programCounter + (uint)address58 + (uint)(executionCounter * (int)operationSize)), val);
                            break;
                    }

                    // programCounter advances past the offset word only after the write. Later
                    // calls step back 2 first, so every call reads the same offset.
                    programCounter += 2;

                    break;

                // Code 56 takes a 16-bit absolute address at programCounter and sign-extends it to
                // 32 bits. For example, 0x8000 becomes 0xFFFF8000, while 0x7FFF stays 0x00007FFF.
                case 56:
                    if (executionCounter > 0)
                    { programCounter -= 2; }

                    uint address56 = memory.ReadWord(programCounter);

                    if (address56 >= 0x8000)
                    {
                        address56 |= 0xFFFF0000;
                    }

                    programCounter += 2;

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped((uint)(address56 + (uint)(executionCounter * (int)operationSize)), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped((uint)(address56 + (uint)(executionCounter * (int)operationSize)), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped((uint)(address56 + (uint)(executionCounter * (int)operationSize)), (uint)val);
                            break;
                    }

                    break;

                // Code 57 reads a 32-bit absolute address. Later calls step back 4 rather than 2
                // because this extension is two words long.
                case 57:
                    if (executionCounter > 0)
                    { programCounter -= 4; }

                    uint address57 = memory.ReadDoubleWord(programCounter);
                    programCounter += 4;

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            memory.WriteByte_Mapped((uint)(address57 + (uint)(executionCounter * (int)operationSize)), (byte)val);
                            break;

                        case Size.WORD:
                            memory.WriteWord_Mapped((uint)(address57 + (uint)(executionCounter * (int)operationSize)), (ushort)val);
                            break;

                        case Size.LONG:
                            memory.WriteDoubleWord_Mapped((uint)(address57 + (uint)(executionCounter * (int)operationSize)), (uint)val);
                            break;
                    }

                    break;

                // Code 61 replaces the whole status register. Bit 0x2000 is the one checked
                // through Get_SupervisorState.
                case 61: // SR

                    // If that bit is currently clear, it is removed from the new value, so this
                    // write cannot set it. If the bit is currently set and the new value clears
                    // it, A7 is swapped with inactiveStackPointer before the register changes.
                    if (!Get_SupervisorState() && (val & 0x2000) == 0x2000)
                    { val -= 0x2000; }
                    else if (Get_SupervisorState() && (val & 0x2000) == 0)
                    {
                        uint aux = addrRegister[7];

                        addrRegister[7] = inactiveStackPointer;

                        inactiveStackPointer = aux;
                    }

                    statusRegister = (ushort)val;

                    break;

                // Code 62 replaces only the low byte of statusRegister and keeps the high byte.
                case 62:

                    statusRegister &= 0xFF00;
                    statusRegister |= (byte)val;

                    break;

                // Any code without a case, including 59, 60, 63 and anything above 63, only prints
                // its hex value. Nothing is written, and no exception is raised.
                default:
                    Console.WriteLine("Address mode not supported " + parameterDest.ToString("X2"));
                    break;
            }
        }

        /// <summary>
        /// Tests the current condition against the flag getters and returns whether it holds. A
        /// condition without a case, or one whose test fails, breaks out of the switch to the final
        /// false.
        /// </summary>
        private bool CheckCondition()
        {
            switch (condition)
            {
                case Condition.TRUE:
                    return true;
                case Condition.FALSE:
                    return false;
                case Condition.HIGHER:
                    if (Get_Carry() == false && Get_Zero() == false) { return true; }
                    break;
                case Condition.LOWER_OR_SAME:
                    if (Get_Carry() == true || Get_Zero() == true) { return true; }
                    break;
                case Condition.CARRY_CLEAR:
                    if (Get_Carry() == false) { return true; }
                    break;
                case Condition.CARRY_SET:
                    if (Get_Carry() == true) { return true; }
                    break;
                case Condition.NOT_EQUAL:
                    if (Get_Zero() == false) { return true; }
                    break;
                case Condition.EQUAL:
                    if (Get_Zero() == true) { return true; }
                    break;
                case Condition.OVERFLOW_CLEAR:
                    if (Get_Overflow() == false) { return true; }
                    break;
                case Condition.OVERFLOW_SET:
                    if (Get_Overflow() == true) { return true; }
                    break;
                case Condition.PLUS:
                    if (Get_Negative() == false) { return true; }
                    break;
                case Condition.MINUS:
                    if (Get_Negative() == true) { return true; }
                    break;
                case Condition.GREATER_OR_EQUAL:
                    // GREATER_OR_EQUAL holds when N equals V. For example, N=1 and V=1 gives true.
                    if ((Get_Negative() == true && Get_Overflow() == true) || (Get_Negative() == false && Get_Overflow() == false))
                    { return true; }
                    break;
                case Condition.LESS_THAN:
                    // LESS_THAN is the opposite case: N differs from V.
                    if ((Get_Negative() == true && Get_Overflow() == false) || (Get_Negative() == false && Get_Overflow() == true))
                    { return true; }
                    break;
                case Condition.GREATER_THAN:
                    // GREATER_THAN needs N equal to V and Z clear, which is the GREATER_OR_EQUAL
                    // test restricted to a nonzero result.
                    if ((Get_Negative() == true && Get_Overflow() == true && Get_Zero() == false) ||
                            (Get_Negative() == false && Get_Overflow() == false && Get_Zero() == false))
                    { return true; }
                    break;
                case Condition.LESS_OR_EQUAL:
                    // LESS_OR_EQUAL holds when Z is set or N differs from V.
                    if ((Get_Zero() == true) || (Get_Negative() == true && Get_Overflow() == false) ||
                            (Get_Negative() == false && Get_Overflow() == true))
                    { return true; }
                    break;
            }

            return false;
        }

        /// <summary>
        /// The stack grows downward. A7 is lowered by 4 first, and the long is then written at the
        /// new top.
        /// </summary>
        private void PushOnStack(uint value)
        {
            addrRegister[7] -= 4;
            memory.WriteDoubleWord_Mapped(addrRegister[7], value);
        }

        /// <summary>
        /// The word form lowers A7 by 2 and then writes, and pairs with PopWordFromStack.
        /// </summary>
        private void PushOnStack(ushort value)
        {
            addrRegister[7] -= 2;
            memory.WriteWord_Mapped(addrRegister[7], value);
        }

        /// <summary>
        /// Pops mirror the pushes: they read at the current A7 first and then raise it by the size
        /// read.
        /// </summary>
        private ushort PopWordFromStack()
        {
            ushort temp = memory.ReadWord_Mapped(addrRegister[7]);
            addrRegister[7] += 2;
            return temp;
        }

        private uint PopFromStack()
        {
            uint temp = memory.ReadDoubleWord_Mapped(addrRegister[7]);
            addrRegister[7] += 4;
            return temp;
        }

        /// <summary>
        /// Arithmetic shift left of the operand chosen by parameterSrc, by an immediate or register
        /// count. It sets C and the extend flag from the last bit shifted out, and sets V if the
        /// top bit ever changes. The result goes back to the same operand.
        /// </summary>
        private void Execute_ASL()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            // If bit 3 of parameterDest is set, the count is the data register numbered by its low
            // three bits, taken modulo 64. For example, with D2 = 70 and parameterDest = 0x0A, the
            // count is 6. Otherwise parameterDest is the count itself, with 0 meaning 8.
            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            // C is cleared before the loop, so a register count of 0 leaves C clear and the extend
            // flag unchanged.
            Clear_Overflow();
            Clear_Carry();

            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        // The byte case tests TRAP00_EXCEPTION where the word and long cases test
                        // their own top bit. Each step records the outgoing bit, so after the loop
                        // C holds the last bit shifted out.
                        Set_CarryExtend((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION);

                        // V is set when the top two bits differ before a step and is never cleared
                        // inside the loop. A single change of sign during the shift leaves V set.
                        if (((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION) != ((value & 0x40) == 0x40))
                        { Set_Overflow(); }

                        value <<= 1;
                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 0x8000) == 0x8000);

                        if (((value & 0x8000) == 0x8000) != ((value & 0x4000) == 0x4000))
                        { Set_Overflow(); }

                        value <<= 1;
                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 0x80000000) == 0x80000000);

                        if (((value & 0x80000000) == 0x80000000) != ((value & 0x40000000) == 0x40000000))
                        { Set_Overflow(); }

                        value <<= 1;
                        break;
                }
            }

            // Bits shifted above the operand size stay in value during the loop but are never
            // tested again. The cast here and the mask in SetParameterValue drop them.
            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            // This must come after the shift count is computed, because that computation reads
            // parameterDest as the count field. From here on, the written operand is the source
            // operand.
            parameterDest = parameterSrc;

            SetParameterValue(value);

            // Cycles are 4, plus twice the EXECUTION_TIME of the operand, plus 8 for long or 6
            // otherwise, plus 2 per shift. For example, a word shift by 3 with EXECUTION_TIME 0
            // costs 4 + 0 + 6 + 6 = 16.
            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Arithmetic shift right: it keeps the sign bit while shifting and records each bit that
        /// falls out of bit 0 in C and the extend flag. V stays clear.
        /// </summary>
        private void Execute_ASR()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();
            Clear_Carry();

            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_CarryExtend((value & 1) == 1);

                        // The top bit of the size is copied back in after each step. For example,
                        // the word 0x8001 shifted once gives 0xC000 with the carry set.
                        if ((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION)
                            value = (value >> 1) | TRAP00_EXCEPTION;
                        else
                            value >>= 1;

                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 1) == 1);

                        if ((value & 0x8000) == 0x8000)
                            value = (value >> 1) | 0x8000;
                        else
                            value >>= 1;

                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 1) == 1);

                        if ((value & 0x80000000) == 0x80000000)
                            value = (value >> 1) | 0x80000000;
                        else
                            value >>= 1;

                        break;
                }

            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Logical shift left: the same loop as the arithmetic shift left, without the overflow
        /// test, so V always ends clear.
        /// </summary>
        private void Execute_LSL()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();
            Clear_Carry();

            // The flags and the write-back follow the same steps as the arithmetic shift left,
            // including the zero-count case that leaves C clear.
            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_CarryExtend((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION);
                        value <<= 1;
                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 0x8000) == 0x8000);

                        value <<= 1;
                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 0x80000000) == 0x80000000);

                        value <<= 1;
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Logical shift right: zeros come in at the top, and each bit leaving bit 0 becomes C and
        /// the extend flag. For example, the byte 0x03 shifted twice gives 0 with the carry set.
        /// </summary>
        private void Execute_LSR()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();
            Clear_Carry();

            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_CarryExtend((value & 1) == 1);

                        value >>= 1;
                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 1) == 1);

                        value >>= 1;
                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 1) == 1);

                        value >>= 1;
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Rotate left through the extend flag: each step shifts in the old extend bit and moves
        /// the outgoing top bit into C and the extend flag.
        /// </summary>
        private void Execute_ROXL()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();

            // C is preloaded from the extend flag, so with a count of 0, C ends equal to the
            // extend flag.
            Set_Carry(Get_Extend());

            for (int i = 0; i < shifts; i++)
            {
                // The extend flag is captured before Set_CarryExtend overwrites it, because the
                // old value is the bit rotated in. For example, the byte 0x81 with extend 0,
                // rotated once, gives 0x02 with C and extend both 1.
                Boolean extend = Get_Extend();

                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_CarryExtend((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION);

                        value = (value << 1) | (extend ? 1u : 0);
                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 0x8000) == 0x8000);

                        value = (value << 1) | (extend ? 1u : 0);
                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 0x80000000) == 0x80000000);

                        value = (value << 1) | (extend ? 1u : 0);
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Rotate right through the extend flag: the old extend bit enters at the top of the size,
        /// and bit 0 leaves into C and the extend flag. A count of 0 leaves C equal to the extend
        /// flag.
        /// </summary>
        private void Execute_ROXR()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();

            Set_Carry(Get_Extend());

            for (int i = 0; i < shifts; i++)
            {
                Boolean extend = Get_Extend();

                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_CarryExtend((value & 1) == 1);

                        value = (value >> 1) | (extend ? 0x80u : 0);
                        break;

                    case Size.WORD:
                        Set_CarryExtend((value & 1) == 1);

                        value = (value >> 1) | (extend ? 0x8000u : 0);
                        break;

                    case Size.LONG:
                        Set_CarryExtend((value & 1) == 1);

                        value = (value >> 1) | (extend ? 0x80000000u : 0);
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Rotate left without the extend flag: the top bit wraps round to bit 0 and is copied into
        /// C only. The extend flag is not touched.
        /// </summary>
        private void Execute_ROL()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();
            Clear_Carry();

            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        // The wrapped bit is read from value before the shift. For example, the
                        // byte 0x81 rotated once gives 0x03 with C set.
                        Set_Carry((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION);
                        value = (value << 1) | ((value & TRAP00_EXCEPTION) == TRAP00_EXCEPTION ? 1u : 0);
                        break;

                    case Size.WORD:
                        Set_Carry((value & 0x8000) == 0x8000);

                        value = (value << 1) | ((value & 0x8000) == 0x8000 ? 1u : 0);
                        break;

                    case Size.LONG:
                        Set_Carry((value & 0x80000000) == 0x80000000);

                        value = (value << 1) | ((value & 0x80000000) == 0x80000000 ? 1u : 0);
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Rotate right without the extend flag: bit 0 wraps to the top bit of the size and into C.
        /// For example, the byte 0x01 rotated once gives 0x80 with C set.
        /// </summary>
        private void Execute_ROR()
        {
            uint value;
            int shifts;

            value = GetSourceValue(false);

            value &= VALUE_SIZE_MASK[(int)operationSize];

            shifts = ((parameterDest & 0x08) == 0x08) ? (int)dataRegister[(parameterDest & 7)] & 0x3F : ((parameterDest == 0) ? 8 : parameterDest);

            Clear_Overflow();
            Clear_Carry();

            for (int i = 0; i < shifts; i++)
            {
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_Carry((value & 1) == 1);

                        value = (value >> 1) | ((value & 1) == 1 ? 0x80u : 0);
                        break;

                    case Size.WORD:
                        Set_Carry((value & 1) == 1);

                        value = (value >> 1) | ((value & 1) == 1 ? 0x8000u : 0);
                        break;

                    case Size.LONG:
                        Set_Carry((value & 1) == 1);

                        value = (value >> 1) | ((value & 1) == 1 ? 0x80000000u : 0);
                        break;
                }
            }

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)value);
                    break;

                case Size.WORD:
                    Set_NegativeZero((ushort)value);
                    break;

                case Size.LONG:
                    Set_NegativeZero(value);
                    break;
            }

            parameterDest = parameterSrc;

            SetParameterValue(value);

            cyclesSpent = 4 + ((int)EXECUTION_TIME[parameterSrc] * 2);
            cyclesSpent += (operationSize == Size.LONG) ? 8 : 6;
            cyclesSpent += shifts * 2;
        }

        /// <summary>
        /// Adds two packed BCD bytes plus the extend flag, one decimal digit at a time. It writes
        /// the byte result, then updates Z, N, C and the extend flag.
        /// </summary>
        private void Execute_ABCD() // openbios
        {
            uint srcValue, destValue;

            srcValue = GetSourceValue(true);
            destValue = GetDestinationValue(false);

            Boolean carry = false;

            // Low digit sum: if it reaches 10, 10 is removed and a carry moves into the high
            // digit. For example, 5 + 8 + 0 = 13 gives 3 and a carry.
            ulong lowNibble = (ulong)((srcValue & 0x0F) + (destValue & 0x0F) + (Get_Extend() ? 1 : 0));

            if (lowNibble >= 10)
            {
                carry = true;
                lowNibble -= 10;
            }

            // The high digits are added in their shifted position, and the low carry enters as
            // 0x10. The sum is then compared against TRAP08_EXCEPTION to decide the outgoing
            // carry.
            ulong highNibble = (ulong)((srcValue & 0xF0) + (destValue & 0xF0) + (carry ? 0x10 : 0));

            if (highNibble >= TRAP08_EXCEPTION)
            {
                highNibble -= TRAP08_EXCEPTION;
                carry = true;
            }
            else
            {
                carry = false;
            }

            // The adjusted high part and the low digit are summed. Only the low byte of the result
            // is written.
            uint result = (uint)highNibble + (uint)lowNibble;

            SetParameterValue((byte)result);

            // Z is only ever cleared here, never set. A zero result leaves Z as it was, so a chain
            // of these additions ends with Z set only if every byte was zero and Z started set.
            if ((byte)result != 0)
            {
                Clear_Zero();
            }
                

            if ((byte)result >= 0x80) 
            {
                Set_Negative();
            }  
            else    
            { 
                Clear_Negative(); 
            };

            if (carry)
            {
                Set_CarryExtend();
            }
            else    
            { 
                Clear_CarryExtend(); 
            };

            if (parameterDest < ADDR_REG_INDIRECT) { cyclesSpent = 6; } else { cyclesSpent = 18; } // openbios says 6 and 18
        }

        /// <summary>
        /// Binary addition at operationSize. The masked sum is written to the destination operand,
        /// and N, Z, C, the extend flag and V are derived per size.
        /// </summary>
        private void Execute_ADD()
        {
            uint src = GetSourceValue(true), dest = GetDestinationValue(false);
            // The sum is formed in 32 bits and cut to size only when it is written and when each
            // flag is computed.
            uint value = dest + src;

            SetParameterValue(value);

            switch (operationSize)
            {
                case Size.BYTE:

                    Set_NegativeZero((byte)((byte)src + (byte)dest));

                    // Carry comes from adding the size-cast operands in a wider integer. For
                    // example, 0xF0 + 0x20 = 0x110 is above 0xFF, so C and the extend flag are set
                    // and the written byte is 0x10.
                    if ((byte)src + (byte)dest > 0xFF)
                    { Set_CarryExtend(); }
                    else
                    { Clear_CarryExtend(); }

                    // V is set when both operands have the same sign bit and the result's differs.
                    // For example, 0x70 + 0x20 = 0x90: two positive bytes give a negative result.
                    if ((((byte)src >= 0x80 && (byte)dest >= 0x80 && (byte)value < 0x80) || ((byte)src < 0x80 && (byte)dest < 0x80 && (byte)value >= 0x80)))
                    { Set_Overflow(); }
                    else
                    { Clear_Overflow(); }

                    break;

                case Size.WORD:

                    Set_NegativeZero((ushort)((ushort)src + (ushort)dest));

                    if ((ushort)src + (ushort)dest > 0xFFFF)
                    { Set_CarryExtend(); }
                    else
                    { Clear_CarryExtend(); }

                    if ((((ushort)src >= 0x8000 && (ushort)dest >= 0x8000 && (ushort)value < 0x8000) || ((ushort)src < 0x8000 && (ushort)dest < 0x8000 && (ushort)value >= 0x8000)))
                    { Set_Overflow(); }
                    else
                    { Clear_Overflow(); }

                    break;

                case Size.LONG:
                    Set_NegativeZero((uint)(src + dest));

                    // The long case widens to ulong so that a carry out of bit 31 can be seen.
                    if ((src + (ulong)dest) > 0xFFFFFFFF)
                    { Set_CarryExtend(); }
                    else
                    { Clear_CarryExtend(); }

                    if (((src >= 0x80000000 && dest >= 0x80000000 && value < 0x80000000) || (src < 0x80000000 && dest < 0x80000000 && value >= 0x80000000)))
                    { Set_Overflow(); }
                    else
                    { Clear_Overflow(); }

                    break;
            }

            // Cycles are 4 plus the EXECUTION_TIME of both operands, plus 8 for long or 4
            // otherwise.
            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
            { cyclesSpent += 8; }
            else
            { cyclesSpent += 4; }
        }

        /// <summary>
        /// Adds the source to the address register destination without changing any flags.
        /// </summary>
        private void Execute_ADDA()
        {
            uint src = GetSourceValue(true), dest = GetDestinationValue(false);

            // A word source is sign-extended to 32 bits first. For example, 0xFFFE becomes
            // 0xFFFFFFFE, so adding it to 0x1000 wraps to 0x0FFE.
            if (operationSize == Size.WORD)
            {
                if ((src & 0x8000) == 0x8000)
                { src |= 0xFFFF0000; }
                else
                { src &= 0xFFFF; }
            }

            uint value = dest + src;

            // Forcing LONG before the write makes SetParameterValue mask and merge the full 32
            // bits of the address register.
            operationSize = Size.LONG;

            SetParameterValue(value);

            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
            { cyclesSpent += 8; }
            else
            { cyclesSpent += 4; }
        }
    }
}
