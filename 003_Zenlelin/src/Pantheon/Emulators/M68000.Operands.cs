/*
 * Resolves 68000-style effective addresses for the source and destination operands of the current
 * instruction and returns the operand value as a uint. Both methods switch on a six-bit field,
 * parameterSrc or parameterDest, that combines an addressing mode with a register number. They
 * read operands through the memory's _Mapped readers at the width given by operationSize, and
 * fetch extension words at programCounter with ReadWord or ReadDoubleWord. The update flag decides
 * whether side effects stick: when true, programCounter moves past extension words and
 * postincrement or predecrement registers keep their new value; when false the call mostly acts as
 * a peek, though an immediate source still advances programCounter. executionCounter lets one
 * instruction read consecutive operands over repeated calls, offsetting each address by
 * executionCounter times the operand size, and the source path latches sourceAddress and temp on
 * the first pass.
 */
using System;

namespace Pantheon.Emulators
{
    public partial class M68000 : CPU
    {
        /// <summary>
        /// Reads the source operand selected by parameterSrc; with update false, registers other
        /// than programCounter for an immediate are left as found, and with executionCounter above
        /// zero the call reads the next element after the one read on the previous pass.
        /// </summary>
        private uint GetSourceValue(bool update)
        {

            // Values 0 to 7 select data registers and 8 to 15 address registers; these are
            // returned as full 32-bit values without masking to operationSize.
            switch (parameterSrc)
            {
                case 0:
                    return dataRegister[0];
                case 1:
                    return dataRegister[1];
                case 2:
                    return dataRegister[2];
                case 3:
                    return dataRegister[3];
                case 4:
                    return dataRegister[4];
                case 5:
                    return dataRegister[5];
                case 6:
                    return dataRegister[6];
                case 7:
                    return dataRegister[7];
                case 8:
                    return addrRegister[0];
                case 9:
                    return addrRegister[1];
                case 10:
                    return addrRegister[2];
                case 11:
                    return addrRegister[3];
                case 12:
                    return addrRegister[4];
                case 13:
                    return addrRegister[5];
                case 14:
                    return addrRegister[6];
                case 15:
                    return addrRegister[7];
                // Register-indirect group: eight consecutive codes, one per address register, with
                // the register number recovered by subtracting the group base.
                case ADDR_REG_INDIRECT:
                case (ADDR_REG_INDIRECT + 1):
                case (ADDR_REG_INDIRECT + 2):
                case (ADDR_REG_INDIRECT + 3):
                case (ADDR_REG_INDIRECT + 4):
                case (ADDR_REG_INDIRECT + 5):
                case (ADDR_REG_INDIRECT + 6):
                case (ADDR_REG_INDIRECT + 7):
                    // The base address is captured only on the first pass, so later passes add
                    // executionCounter times the size to that saved base even if the register has
                    // changed; e.g. base 0x1000, WORD, executionCounter 2 reads at 0x1004.
                    if (executionCounter == 0)
                    {
                        sourceAddress = addrRegister[parameterSrc - ADDR_REG_INDIRECT];
                    }
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The numeric value of Size is used as the operand's byte count, both
                            // here and wherever an address register is stepped.
                            return memory.ReadByte_Mapped(sourceAddress + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped(sourceAddress + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped(sourceAddress + (uint)(executionCounter * (int)operationSize));
                    }
                    // An operationSize that matches none of the three cases leaves the switch and
                    // the method returns 0.
                    break;
                case ADDR_REG_POSTINCREMENT:
                case (ADDR_REG_POSTINCREMENT + 1):
                case (ADDR_REG_POSTINCREMENT + 2):
                case (ADDR_REG_POSTINCREMENT + 3):
                case (ADDR_REG_POSTINCREMENT + 4):
                case (ADDR_REG_POSTINCREMENT + 5):
                case (ADDR_REG_POSTINCREMENT + 6):
                case (ADDR_REG_POSTINCREMENT + 7):
                    // result is declared in this section but is also assigned and returned by the
                    // predecrement section below, which shares the switch's scope.
                    uint result = 0;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            result = memory.ReadByte_Mapped(addrRegister[parameterSrc - ADDR_REG_POSTINCREMENT]);
                            break;
                        case Size.WORD:
                            result = memory.ReadWord_Mapped(addrRegister[parameterSrc - ADDR_REG_POSTINCREMENT]);
                            break;
                        case Size.LONG:
                            result = memory.ReadDoubleWord_Mapped(addrRegister[parameterSrc - ADDR_REG_POSTINCREMENT]);
                            break;
                    }
                    // Without update the register is left unchanged, so the same operand would be
                    // read again by the next call.
                    if (update)
                    {
                        // A byte access through A7 steps the register by 2 instead of 1; e.g. A7 =
                        // 0x2000 becomes 0x2002, so A7 keeps its word parity.
                        if (parameterSrc - ADDR_REG_POSTINCREMENT == 7 && operationSize == Size.BYTE)
                        {
                            addrRegister[parameterSrc - ADDR_REG_POSTINCREMENT] += 2;
                        }
                        else
                        {
                            addrRegister[parameterSrc - ADDR_REG_POSTINCREMENT] += (uint)operationSize;
                        }
                    }
                    return result;
                case ADDR_REG_PREDECREMENT:
                case (ADDR_REG_PREDECREMENT + 1):
                case (ADDR_REG_PREDECREMENT + 2):
                case (ADDR_REG_PREDECREMENT + 3):
                case (ADDR_REG_PREDECREMENT + 4):
                case (ADDR_REG_PREDECREMENT + 5):
                case (ADDR_REG_PREDECREMENT + 6):
                case (ADDR_REG_PREDECREMENT + 7):
                    result = 0;
                    // The register is decremented before the read, so the operand comes from the
                    // new, lower address; the same A7 byte rule applies, stepping by 2.
                    if (parameterSrc - ADDR_REG_PREDECREMENT == 7 && operationSize == Size.BYTE)
                    {
                        addrRegister[parameterSrc - ADDR_REG_PREDECREMENT] -= 2;
                    }
                    else
                    {
                        addrRegister[parameterSrc - ADDR_REG_PREDECREMENT] -= (uint)operationSize;
                    }
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            result = memory.ReadByte_Mapped(addrRegister[parameterSrc - ADDR_REG_PREDECREMENT]);
                            break;
                        case Size.WORD:
                            result = memory.ReadWord_Mapped(addrRegister[parameterSrc - ADDR_REG_PREDECREMENT]);
                            break;
                        case Size.LONG:
                            result = memory.ReadDoubleWord_Mapped(addrRegister[parameterSrc - ADDR_REG_PREDECREMENT]);
                            break;
                    }
                    // Without update the decrement is undone after the read; e.g. A3 = 0x100 with
                    // LONG reads at 0xFC and A3 returns to 0x100.
                    if (!update)
                    {
                        if (parameterSrc - ADDR_REG_PREDECREMENT == 7 && operationSize == Size.BYTE)
                        {
                            addrRegister[parameterSrc - ADDR_REG_PREDECREMENT] += 2;
                        }
                        else
                        {
                            addrRegister[parameterSrc - ADDR_REG_PREDECREMENT] += (uint)operationSize;
                        }
                    }
                    return result;
                // Register plus signed 16-bit displacement: the displacement comes from the
                // extension word at programCounter.
                case ADDR_REG_DISPLACEMENT:
                case (ADDR_REG_DISPLACEMENT + 1):
                case (ADDR_REG_DISPLACEMENT + 2):
                case (ADDR_REG_DISPLACEMENT + 3):
                case (ADDR_REG_DISPLACEMENT + 4):
                case (ADDR_REG_DISPLACEMENT + 5):
                case (ADDR_REG_DISPLACEMENT + 6):
                case (ADDR_REG_DISPLACEMENT + 7):
                    // As in the indirect case, the register's value is latched on the first pass
                    // and reused afterward.
                    if (executionCounter == 0)
                    {
                        sourceAddress = addrRegister[parameterSrc - ADDR_REG_DISPLACEMENT];
                    }
                    // An earlier updating pass already moved programCounter past the extension
                    // word, so it is stepped back to read the same word again; the += 2 below then
                    // returns programCounter to where it was.
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    int displacement = (int)memory.ReadWord(programCounter);
                    // Sign extension of the 16-bit displacement; e.g. 0xFFFC gives -(65536 -
                    // 65532) = -4, while 0x0010 stays 16.
                    if ((displacement & 0x8000) == 0x8000)
                    {
                        displacement = -(65536 - displacement);
                    }
                    if (update)
                        programCounter += 2;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The sum is formed in long so a negative displacement cannot
                            // underflow the uint, and the cast back keeps the low 32 bits; e.g.
                            // base 0x2 with displacement -4 gives -2, read at 0xFFFFFFFE.
                            return memory.ReadByte_Mapped((uint)((long)sourceAddress + (long)displacement + (executionCounter * (int)operationSize)));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)((long)sourceAddress + (long)displacement + (executionCounter * (int)operationSize)));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)((long)sourceAddress + (long)displacement + (executionCounter * (int)operationSize)));
                    }
                    break;
                // Register plus 8-bit displacement plus index register, all described by one
                // extension word at programCounter.
                case ADDR_REG_WITHINDEX:
                case (ADDR_REG_WITHINDEX + 1):
                case (ADDR_REG_WITHINDEX + 2):
                case (ADDR_REG_WITHINDEX + 3):
                case (ADDR_REG_WITHINDEX + 4):
                case (ADDR_REG_WITHINDEX + 5):
                case (ADDR_REG_WITHINDEX + 6):
                case (ADDR_REG_WITHINDEX + 7):
                    if (executionCounter == 0)
                    {
                        sourceAddress = addrRegister[parameterSrc - ADDR_REG_WITHINDEX];
                    }
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    // In the extension word, bit 15 picks address or data register for the index,
                    // bits 12 to 14 give its number, bit 11 picks long or word index, and the low
                    // byte is the displacement; e.g. 0x1004 means D1 as a word index with
                    // displacement 4.
                    int expression = (int)memory.ReadWord(programCounter);
                    int displacement1 = expression & 0xFF;
                    // 8-bit sign extension; e.g. 0xF8 gives -(256 - 248) = -8.
                    if ((displacement1 & 128) == 128)
                    {
                        displacement1 = -(256 - displacement1);
                    }
                    int index = 0;
                    // The index register is read on the first pass and saved in temp; later passes
                    // reuse temp so every element is addressed from the same index value.
                    if (executionCounter == 0)
                    {
                        index = (int)(((expression & 0x8000) == 0x8000) ? addrRegister[((expression >> 12) & 7)] : dataRegister[((expression >> 12) & 7)]);
                        temp = index;
                    }
                    else
                    {
                        index = temp;
                    }

                    // With bit 11 clear only the low 16 bits of the index count, sign-extended;
                    // e.g. D1 = 0x0001FFFF becomes 0xFFFF and then -1, whereas with bit 11 set the
                    // full 32-bit value is used.
                    if ((expression & 0x0800) == 0)
                    {
                        index &= 0xffff;
                        if ((index & 0x8000) == 0x8000)
                        {
                            index = -(65536 - index);
                        }
                    }

                    if (update)
                        programCounter += 2;
                    // Effective address is base + displacement + index + executionCounter * size,
                    // computed in long and truncated to 32 bits by the cast.
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped((uint)((long)sourceAddress + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)((long)sourceAddress + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)((long)sourceAddress + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                    }
                    break;
                // Program-counter-relative with a signed 16-bit displacement; the rewind and
                // re-advance of programCounter follow the same pattern as the register
                // displacement case.
                case 0x3A:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    displacement = (int)memory.ReadWord(programCounter);
                    if ((displacement & 0x8000) == 0x8000)
                    {
                        displacement = -(65536 - displacement);
                    }
                    uint value = 0;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The base is programCounter before it is advanced, that is, the
                            // address of the extension word itself; e.g. programCounter 0x1002
                            // with displacement 0x0010 reads at 0x1012.
                            value = memory.ReadByte_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                        case Size.WORD:
                            value = memory.ReadWord_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                        case Size.LONG:
                            value = memory.ReadDoubleWord_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                    }
                    if (update)
                        programCounter += 2;
                    return value;
                // Program-counter-relative with 8-bit displacement and index, decoding the
                // extension word exactly as the register-with-index case does.
                case 0x3B:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    expression = (int)memory.ReadWord(programCounter);
                    displacement1 = expression & 0xFF;

                    if ((displacement1 & 0x80) == 0x80)
                    {
                        displacement1 = -(256 - displacement1);
                    }
                    // The index locals declared in the register-with-index section are reused
                    // here, and temp again carries the first-pass index to later passes.
                    index = 0;
                    if (executionCounter == 0)
                    {
                        index = (int)(((expression & 0x8000) == 0x8000) ? addrRegister[((expression >> 12) & 7)] : dataRegister[((expression >> 12) & 7)]);
                        temp = index;
                    }
                    else
                    {
                        index = temp;
                    }

                    if ((expression & 0x0800) == 0)
                    {
                        index &= 0xffff;
                        if ((index & 0x8000) == 0x8000)
                        {
                            index = -(65536 - index);
                        }
                    }

                    value = 0;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // As with the other program-counter modes, the base is the extension
                            // word's own address because programCounter is only advanced after the
                            // read.
                            value = memory.ReadByte_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                        case Size.WORD:
                            value = memory.ReadWord_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                        case Size.LONG:
                            value = memory.ReadDoubleWord_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                    }
                    if (update)
                        programCounter += 2;
                    return value;
                // Absolute address held in one 16-bit extension word, sign-extended to 32 bits
                // before use.
                case 0x38:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    displacement = (int)memory.ReadWord(programCounter);
                    // Adding 0xFFFF0000 fills the upper half with ones; e.g. 0x8000 becomes
                    // 0xFFFF8000, while 0x7FFF is left as 0x00007FFF.
                    if ((displacement & 0x8000) == 0x8000)
                        displacement = (int)(0xFFFF0000 + (int)displacement);

                    if (update)
                        programCounter += 2;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                    }
                    break;
                // Absolute 32-bit address taken from the two extension words at programCounter; on
                // later passes programCounter is stepped back by 4, the width of that address.
                case 0x39:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 4;
                    }
                    uint address = memory.ReadDoubleWord(programCounter);
                    if (update)
                        programCounter += 4;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped(address + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped(address + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped(address + (uint)(executionCounter * (int)operationSize));
                    }
                    break;
                // Immediate operand stored in the instruction stream at programCounter.
                case 0x3C:
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // A byte immediate occupies the low half of a full extension word, so
                            // it is read at programCounter + 1 while programCounter still advances
                            // by 2.
                            uint value2 = (memory.ReadByte(programCounter + 1));
                            // In the source path the immediate always advances programCounter,
                            // whatever update is, and there is no executionCounter rewind here.
                            programCounter += 2;
                            return value2;
                        case Size.WORD:
                            value2 = (memory.ReadWord(programCounter));
                            programCounter += 2;
                            return value2;
                        case Size.LONG:
                            value2 = (memory.ReadDoubleWord(programCounter));
                            programCounter += 4;
                            return value2;
                    }
                    break;
                // Code 0x3D returns the whole status register; 0x3E returns only its low byte
                // through the cast, e.g. 0x2704 gives 0x04.
                case 0x3D:
                    return statusRegister;
                case 0x3E:
                    return (byte)statusRegister;

                default:
                    // Unhandled codes are logged in two-digit hex and fall through to return 0, so
                    // the caller receives zero rather than an exception.
                    Console.WriteLine("Address mode not supported " + parameterSrc.ToString("X2"));

                    break;
            }
            // Reached by the default case and by any size switch that matched none of BYTE, WORD
            // or LONG.
            return 0;
        }
        /// <summary>
        /// Reads the operand selected by parameterDest using the same mode decoding as
        /// GetSourceValue, but without the first-pass latching: register-based modes read the
        /// register afresh on each call, the register displacement and both index modes never
        /// rewind programCounter, and an immediate advances programCounter only when update is
        /// true.
        /// </summary>
        private uint GetDestinationValue(bool update)
        {
            switch (parameterDest)
            {
                case 0:
                    return dataRegister[0];
                case 1:
                    return dataRegister[1];
                case 2:
                    return dataRegister[2];
                case 3:
                    return dataRegister[3];
                case 4:
                    return dataRegister[4];
                case 5:
                    return dataRegister[5];
                case 6:
                    return dataRegister[6];
                case 7:
                    return dataRegister[7];
                case 8:
                    return addrRegister[0];
                case 9:
                    return addrRegister[1];
                case 10:
                    return addrRegister[2];
                case 11:
                    return addrRegister[3];
                case 12:
                    return addrRegister[4];
                case 13:
                    return addrRegister[5];
                case 14:
                    return addrRegister[6];
                case 15:
                    return addrRegister[7];
                case ADDR_REG_INDIRECT:
                case (ADDR_REG_INDIRECT + 1):
                case (ADDR_REG_INDIRECT + 2):
                case (ADDR_REG_INDIRECT + 3):
                case (ADDR_REG_INDIRECT + 4):
                case (ADDR_REG_INDIRECT + 5):
                case (ADDR_REG_INDIRECT + 6):
                case (ADDR_REG_INDIRECT + 7):
                    // Unlike the source path, the address register is read on every call instead
                    // of being latched, so the element address is the register's current value
                    // plus executionCounter times the size.
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped(addrRegister[parameterDest - ADDR_REG_INDIRECT] + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped(addrRegister[parameterDest - ADDR_REG_INDIRECT] + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped(addrRegister[parameterDest - ADDR_REG_INDIRECT] + (uint)(executionCounter * (int)operationSize));
                    }
                    break;
                case ADDR_REG_POSTINCREMENT:
                case (ADDR_REG_POSTINCREMENT + 1):
                case (ADDR_REG_POSTINCREMENT + 2):
                case (ADDR_REG_POSTINCREMENT + 3):
                case (ADDR_REG_POSTINCREMENT + 4):
                case (ADDR_REG_POSTINCREMENT + 5):
                case (ADDR_REG_POSTINCREMENT + 6):
                case (ADDR_REG_POSTINCREMENT + 7):
                    // This local temp hides the class-level temp that GetSourceValue uses to hold
                    // an index, so the destination path never disturbs that saved value; it is
                    // reused by the predecrement section below.
                    uint temp = 0;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            temp = (uint)memory.ReadByte_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT]);
                            break;
                        case Size.WORD:
                            temp = (uint)memory.ReadWord_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT]);
                            break;
                        case Size.LONG:
                            temp = (uint)memory.ReadDoubleWord_Mapped(addrRegister[parameterDest - ADDR_REG_POSTINCREMENT]);
                            break;
                    }
                    // Same stepping rules as the source postincrement: 2 for a byte through A7,
                    // otherwise the operand's byte count, and only when update is set.
                    if (update)
                    {
                        if (parameterDest - ADDR_REG_POSTINCREMENT == 7 && operationSize == Size.BYTE)
                        {
                            addrRegister[parameterDest - ADDR_REG_POSTINCREMENT] += 2;
                        }
                        else
                        {
                            addrRegister[parameterDest - ADDR_REG_POSTINCREMENT] += (uint)operationSize;
                        }
                    }
                    return temp;
                case ADDR_REG_PREDECREMENT:
                case (ADDR_REG_PREDECREMENT + 1):
                case (ADDR_REG_PREDECREMENT + 2):
                case (ADDR_REG_PREDECREMENT + 3):
                case (ADDR_REG_PREDECREMENT + 4):
                case (ADDR_REG_PREDECREMENT + 5):
                case (ADDR_REG_PREDECREMENT + 6):
                case (ADDR_REG_PREDECREMENT + 7):
                    temp = 0;
                    // The register is decremented before the read; e.g. A5 = 0x400 with WORD reads
                    // at 0x3FE.
                    if (parameterDest - ADDR_REG_PREDECREMENT == 7 && operationSize == Size.BYTE)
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
                            temp = (uint)memory.ReadByte_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT]);
                            break;
                        case Size.WORD:
                            temp = (uint)memory.ReadWord_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT]);
                            break;
                        case Size.LONG:
                            temp = (uint)memory.ReadDoubleWord_Mapped(addrRegister[parameterDest - ADDR_REG_PREDECREMENT]);
                            break;
                    }
                    // Without update the decrement is reversed, leaving the register as it was
                    // before the call.
                    if (!update)
                    {
                        if (parameterDest - ADDR_REG_PREDECREMENT == 7 && operationSize == Size.BYTE)
                        {
                            addrRegister[parameterDest - ADDR_REG_PREDECREMENT] += 2;
                        }
                        else
                        {
                            addrRegister[parameterDest - ADDR_REG_PREDECREMENT] += (uint)operationSize;
                        }
                    }
                    return temp;
                case ADDR_REG_DISPLACEMENT:
                case (ADDR_REG_DISPLACEMENT + 1):
                case (ADDR_REG_DISPLACEMENT + 2):
                case (ADDR_REG_DISPLACEMENT + 3):
                case (ADDR_REG_DISPLACEMENT + 4):
                case (ADDR_REG_DISPLACEMENT + 5):
                case (ADDR_REG_DISPLACEMENT + 6):
                case (ADDR_REG_DISPLACEMENT + 7):
                    // The displacement is read at the current programCounter with no rewind on
                    // later passes, and the register is read directly rather than from a latched
                    // base.
                    int displacement = (int)memory.ReadWord(programCounter);
                    if ((displacement & 0x8000) == 0x8000)
                    {
                        // Sign extension as in the source path; e.g. 0x8000 gives -(65536 - 32768)
                        // = -32768.
                        displacement = -(65536 - displacement);
                    }
                    if (update)
                        programCounter += 2;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // Address arithmetic is done in long and cut back to 32 bits, so
                            // register 0x10 with displacement -0x20 reads at 0xFFFFFFF0.
                            return memory.ReadByte_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_DISPLACEMENT] + (long)displacement + (executionCounter * (int)operationSize)));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_DISPLACEMENT] + (long)displacement + (executionCounter * (int)operationSize)));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_DISPLACEMENT] + (long)displacement + (executionCounter * (int)operationSize)));
                    }
                    break;
                case ADDR_REG_WITHINDEX:
                case (ADDR_REG_WITHINDEX + 1):
                case (ADDR_REG_WITHINDEX + 2):
                case (ADDR_REG_WITHINDEX + 3):
                case (ADDR_REG_WITHINDEX + 4):
                case (ADDR_REG_WITHINDEX + 5):
                case (ADDR_REG_WITHINDEX + 6):
                case (ADDR_REG_WITHINDEX + 7):
                    // Extension word decoded as in the source path: bit 15 register kind, bits 12
                    // to 14 register number, bit 11 index width, low byte displacement.
                    int expression = (int)memory.ReadWord(programCounter);
                    int displacement1 = expression & 0xFF;
                    if ((displacement1 & 128) == 128)
                    {
                        displacement1 = -(256 - displacement1);
                    }
                    // The index register is read on every call and not stored in temp, so a change
                    // to it between passes changes the address.
                    int index = (int)(((expression & 0x8000) == 0x8000) ? addrRegister[((expression >> 12) & 7)] : dataRegister[((expression >> 12) & 7)]);
                    // Bit 11 clear limits the index to its sign-extended low word; e.g. an index
                    // of 0x00008000 becomes -32768.
                    if ((expression & 0x0800) == 0)
                    {
                        index &= 0xffff;
                        if ((index & 0x8000) == 0x8000)
                        {
                            index = -(65536 - index);
                        }
                    }
                    if (update)
                        programCounter += 2;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // Effective address is register + displacement + index +
                            // executionCounter * size, truncated to 32 bits by the cast.
                            return memory.ReadByte_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_WITHINDEX] + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_WITHINDEX] + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)((long)addrRegister[parameterDest - ADDR_REG_WITHINDEX] + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                    }
                    break;
                // Program-counter-relative destination, identical to the source case including the
                // step back by 2 on later updating passes.
                case 0x3A:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    displacement = (int)memory.ReadWord(programCounter);
                    if ((displacement & 0x8000) == 0x8000)
                    {
                        displacement = -(65536 - displacement);
                    }
                    uint value = 0;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The base is the extension word's address because programCounter is
                            // advanced only after the read.
                            value = memory.ReadByte_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                        case Size.WORD:
                            value = memory.ReadWord_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                        case Size.LONG:
                            value = memory.ReadDoubleWord_Mapped((uint)((long)programCounter + (long)displacement + (executionCounter * (int)operationSize)));
                            break;
                    }
                    if (update)
                        programCounter += 2;
                    return value;
                // The index form reads its extension word at the current programCounter without
                // the rewind that the 0x3A case applies on later passes.
                case 0x3B:
                    expression = (int)memory.ReadWord(programCounter);
                    displacement1 = expression & 0xFF;

                    if ((displacement1 & 0x80) == 0x80)
                    {
                        displacement1 = -(256 - displacement1);
                    }
                    // Index selection and the bit 11 width rule match the register-with-index
                    // case, again without latching into temp.
                    index = (int)(((expression & 0x8000) == 0x8000) ? addrRegister[((expression >> 12) & 7)] : dataRegister[((expression >> 12) & 7)]);
                    if ((expression & 0x0800) == 0)
                    {
                        index = index & 0x0000ffff;

                        if ((index & 0x8000) == 0x8000)
                        {
                            index = -(65536 - index);
                        }
                    }
                    value = 0;

                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // Address is extension-word address + displacement + index +
                            // executionCounter * size, wrapped to 32 bits.
                            value = memory.ReadByte_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                        case Size.WORD:
                            value = memory.ReadWord_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                        case Size.LONG:
                            value = memory.ReadDoubleWord_Mapped((uint)((long)programCounter + (long)displacement1 + (long)index + (executionCounter * (int)operationSize)));
                            break;
                    }
                    if (update)
                        programCounter += 2;
                    return value;
                // Absolute short destination: the 16-bit word is widened with ones in the upper
                // half when bit 15 is set, as in the source case.
                case 0x38:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 2;
                    }
                    displacement = (int)memory.ReadWord(programCounter);
                    if ((displacement & 0x8000) == 0x8000)
                        displacement = (int)(0xFFFF0000 + (int)displacement);

                    if (update)
                        programCounter += 2;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped((uint)displacement + (uint)(executionCounter * (int)operationSize));
                    }
                    break;
                // Absolute long destination: a 32-bit address read from the stream, with a step
                // back by 4 on later updating passes.
                case 0x39:
                    if (update && executionCounter > 0)
                    {
                        programCounter -= 4;
                    }
                    uint address = memory.ReadDoubleWord(programCounter);
                    if (update)
                        programCounter += 4;
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            return memory.ReadByte_Mapped(address + (uint)(executionCounter * (int)operationSize));
                        case Size.WORD:
                            return memory.ReadWord_Mapped(address + (uint)(executionCounter * (int)operationSize));
                        case Size.LONG:
                            return memory.ReadDoubleWord_Mapped(address + (uint)(executionCounter * (int)operationSize));
                    }
                    break;
                // Immediate destination: unlike the source path, programCounter moves past the
                // value only when update is true.
                case 0x3C:
                    switch (operationSize)
                    {
                        case Size.BYTE:
                            // The byte immediate sits in the low half of its extension word, hence
                            // the read at programCounter + 1 and the advance by 2.
                            uint value2 = (memory.ReadByte(programCounter + 1));
                            if (update)
                                programCounter += 2;
                            return value2;
                        case Size.WORD:
                            value2 = (memory.ReadWord(programCounter));
                            if (update)
                                programCounter += 2;
                            return value2;
                        case Size.LONG:
                            value2 = (memory.ReadDoubleWord(programCounter));
                            if (update)
                                programCounter += 4;
                            return value2;
                    }
                    break;
                // Code 0x3D yields the full status register and 0x3E its low byte.
                case 0x3D:
                    return statusRegister;
                case 0x3E:
                    return (byte)statusRegister;
                default:
                    // Unknown codes are printed in hex and the method returns 0.
                    Console.WriteLine("Address mode not supported " + parameterDest.ToString("X2"));

                    break;
            }
            // Also the result when operationSize matches none of the handled sizes.
            return 0;
        }
    }
}
