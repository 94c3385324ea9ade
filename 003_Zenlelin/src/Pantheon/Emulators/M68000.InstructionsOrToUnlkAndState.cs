/*
 * Implements part of an emulated M68000 CPU: the instruction executors from OR to UNLK, the
 * illegal-instruction traps, a per-instruction cycle estimate, helpers for the status register
 * flags, save-state snapshots, and debugger queries. The executors share decoded state in fields:
 * instruction, operationSize, condition, data, parameterSrc and parameterDest. They read operands
 * through GetSourceValue or GetDestinationValue, write the result back through SetParameterValue
 * at the current operationSize, and then record cyclesSpent. Exception entry follows one pattern:
 * if the CPU is in user mode, A7 is exchanged with inactiveStackPointer, then PC and SR are
 * pushed, the S bit is set, and PC is loaded from the vector address. GetSnapshot and SetSnapshot
 * must read and write the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public partial class M68000 : CPU
    {
        /// <summary>
        /// Byte address of a vector-table entry, read as a 32-bit handler address by Execute_TRAPV.
        /// It is four times the vector number, as with address 16 for vector 4 further down.
        /// </summary>
        private const uint TRAPV_INSTRUCTION = 28;
        /// <summary>
        /// Vector-table byte addresses for the A-line and F-line traps. Execute_TRAP(uint) also
        /// compares against these two values to decide whether the program counter is rewound
        /// before it is pushed.
        /// </summary>
        private const uint LINE_A_VECTOR = 40;
        private const uint LINE_F_VECTOR = 44;

        /// <summary>
        /// The exception paths and RTE exchange this value with addrRegister[7] whenever the mode
        /// changes between user and supervisor, so A7 holds the stack pointer of the current mode.
        /// </summary>
        public uint inactiveStackPointer; // Holds the alternate (User/Supervisor) stack pointer.

        /// <summary>
        /// Stored unmasked; the debugger accessors below apply memory.accessMask when reading or
        /// setting it.
        /// </summary>
        public uint programCounter;
        /// <summary>
        /// Bit layout used by the helpers below: bit 0 is C, 1 is V, 2 is Z, 3 is N, 4 is X, bits 8
        /// to 10 are the interrupt mask, bit 13 is S and bit 15 is T.
        /// </summary>
        public ushort statusRegister;

        // Operand what is being pointed at
        public const int ADDR_REG_INDIRECT = 16; // (An)
        /// <summary>
        /// Operand codes keep the addressing mode in bits 3 to 5 and the register in bits 0 to 2,
        /// as SUBQ's test of parameterDest &amp; 0x38 against 0x08 shows. So 16 is mode 2, 24 is
        /// mode 3, and so on. Codes below ADDR_REG_INDIRECT are register operands, which is how
        /// SBCD and TAS choose their register timing.
        /// </summary>
        public const int ADDR_REG_POSTINCREMENT = 24; // (An)+, -(An)
        public const int ADDR_REG_DISPLACEMENT = 40; // d16(An), d8(An,Xn)
        public const int ABSOLUTE_SHORT = 56; // Xxx.W
        /// <summary>
        /// These codes sit above the ordinary operand range. Execute_OR uses parameterDest &lt;
        /// STATUS_REGISTER to separate ordinary destinations from SR and CCR.
        /// </summary>
        public const int STATUS_REGISTER = 61; // SR
        public const int CONDITIONCODE_REGISTER = 62; // CCR
        /// <summary>
        /// When parameterSrc holds this code, the MOVEM timing uses the effective-address cost of
        /// parameterDest instead.
        /// </summary>
        public const int EMPTY_PARAMETER = 63; // special case for use with MOVEM

        /// <summary>
        /// Selects the case used in InstructionExecutionTime.
        /// </summary>
        private Instruction instruction; // instruction type
        /// <summary>
        /// Controls the width of flag tests and of writes. Some executors overwrite it before
        /// writing: Scc forces BYTE, while SUBA and the address-register form of SUBQ force LONG.
        /// </summary>
        public Size operationSize; // size of the operand referred to by  parameterSrc/parameterDest
        /// <summary>
        /// InstructionExecutionTime compares this with Condition.TRUE to time BRA.
        /// </summary>
        private Condition condition; // used by Bcc and DBcc instructions

        /// <summary>
        /// For MOVEM, the number of set bits in this value decides the per-register cycle cost.
        /// </summary>
        private int data;
        /// <summary>
        /// When true, TAS writes its operand back without setting bit 7.
        /// </summary>
        public bool TASBugFix;

        /// <summary>
        /// Eight registers in each array, indexed 0 to 7. addrRegister[7] is the active stack
        /// pointer.
        /// </summary>
        public UInt32[] dataRegister;
        public UInt32[] addrRegister;

        /// <summary>
        /// Usually an operand code. SUBQ reads it as the quick immediate value and TRAP reads it as
        /// the trap number, so neither uses it as an index there.
        /// </summary>
        private int parameterSrc;
        /// <summary>
        /// SWAP and TAS copy parameterSrc into this field so that SetParameterValue writes the
        /// result back to the operand that was read. Shift timing tests bit 3 of it and otherwise
        /// multiplies it by two.
        /// </summary>
        private int parameterDest;

        /// <summary>
        /// Indexed by operand code, these tables give the extra cycles for that addressing mode.
        /// The LEA table is used where only an address is computed, as in PEA, LEA and CMPA.
        /// </summary>
        public int[] EXECUTION_TIME;
        public int[] EXECUTION_TIME_LEA;

        // logical OR
        private void Execute_OR()
        {
            uint src, dst;
            // A destination of SR (61) or CCR (62) takes the else branch. That branch writes the
            // result without updating flags through Set_NegativeZero and charges a fixed 20
            // cycles.
            if (parameterDest < STATUS_REGISTER)
            {
                // OR always clears V and C. N and Z are then taken from the result at the operand
                // width.
                Clear_Overflow();
                Clear_Carry();

                src = GetSourceValue(true);
                dst = GetDestinationValue(false);
                SetParameterValue(dst | src);
                // The casts truncate the result to the operand width before testing. For example,
                // BYTE 0x80 | 0x01 gives 0x81, which sets N and clears Z.
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_NegativeZero((byte)(dst | src));
                        break;
                    case Size.WORD:
                        Set_NegativeZero((ushort)(dst | src));
                        break;
                    case Size.LONG:
                        Set_NegativeZero(dst | src);
                        break;
                }
                // Timing is a base of 4, plus the effective-address cost of both operands, plus 8
                // for LONG or 4 otherwise. For example, two operands with zero cost give 8 cycles
                // for WORD and 12 for LONG. SUB, SUBA and SUBX use the same rule.
                cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

                if (operationSize == Size.LONG)
                    cyclesSpent += 8;
                else
                    cyclesSpent += 4;
            }
            else
            {
                // With SR or CCR as the destination, the OR result is written straight into the
                // status bits, so the flags change by the OR itself.
                src = GetSourceValue(true);
                dst = GetDestinationValue(false);
                SetParameterValue(dst | src);
                cyclesSpent = 20;
            }
        }

        //! push destinations address onto stack
        private void Execute_PEA()
        {
            // GetEffectiveAddress yields the operand's address rather than its contents, and that
            // 32-bit address is pushed.
            PushOnStack(GetEffectiveAddress());
            // ADDR_REG_INDIRECT serves here only as the number 16. The total matches the PEA entry
            // in InstructionExecutionTime.
            cyclesSpent = 4 + EXECUTION_TIME_LEA[parameterSrc] + ADDR_REG_INDIRECT;
        }

        //! reset external IO
        private void Execute_RESET()
        {
            // External devices are reset only in supervisor mode. In user mode nothing is reset,
            // but 132 cycles are still charged.
            if (Get_SupervisorState())
                device.ResetExternalDevices();
            cyclesSpent = 132;
        }

        //! return from exception
        private void Execute_RTE()
        {
            if (!Get_SupervisorState())
                Execute_TRAP(32);

            // SR is popped before PC, the reverse of Execute_TRAP, which pushes PC first and SR
            // second. SR is a word and PC is 32 bits.
            statusRegister = PopWordFromStack();
            programCounter = PopFromStack();

            // The restored SR decides the mode. If its S bit is clear, the CPU is returning to
            // user mode, so the supervisor A7 is parked in inactiveStackPointer and the user stack
            // pointer comes back. This is the inverse of exception entry.
            if (!Get_SupervisorState())
            {
                uint tempA7 = addrRegister[7];
                addrRegister[7] = inactiveStackPointer;
                inactiveStackPointer = tempA7;
            }
            cyclesSpent = 20;
        }

        //! pop CCR and PC from stack
        private void Execute_RTR()
        {
            // Only the low byte, the condition codes, is replaced; the high byte holding T, S and
            // the mask is kept. For example, SR 0x2704 with a popped word of 0x0011 becomes
            // 0x2711.
            statusRegister &= 0xff00;
            statusRegister |= (byte)PopWordFromStack();

            programCounter = PopFromStack();
            cyclesSpent = 20;
        }

        //! return from subroutine
        private void Execute_RTS()
        {
            programCounter = PopFromStack();
            // ADDR_REG_INDIRECT serves here only as the number 16, which matches the RTS entry in
            // the timing method.
            cyclesSpent = ADDR_REG_INDIRECT;
        }

        //! set byte according to condition
        private void Execute_Scc()
        {
            // The byte becomes 0xFF when CheckCondition is true and 0x00 otherwise.
            byte b = 0;
            if (CheckCondition())
                b = 0xFF;

            // Forced to BYTE so that SetParameterValue writes exactly one byte, whatever size was
            // decoded.
            operationSize = Size.BYTE;
            SetParameterValue(b);
            cyclesSpent = 4;
        }

        //! subtract BCD with extend
        private void Execute_SBCD()
        {
            // Subtracts two packed-BCD bytes one decimal digit at a time, with X as the incoming
            // borrow.
            uint src = GetSourceValue(true);
            uint dst = GetDestinationValue(false);
            int carry = 0;

            // When the source digit is larger, the unsigned difference wraps, and the cast to long
            // turns it back into a negative number. For example, dst 0x32 and src 0x15 with X
            // clear give 2 - 5 = -3, which borrows, so res_lo becomes 7.
            ulong lo = (dst & 0x0FUL) - (src & 0x0FUL);
            if (Get_Extend())
                carry = 1;
            int res_lo = (int)((long)lo - carry);

            bool hasCarry = false;
            if (res_lo < 0)
            {
                hasCarry = true;
                res_lo += 10;
            }

            // The high digits are compared in units of 16, and a borrow from the low digit takes
            // 16. A negative result adds 160 (ten units of 16). Continuing 0x32 - 0x15: 0x30 -
            // 0x10 - 16 = 16, so the result is 16 + 7 = 0x17.
            ulong hi = (dst & 0xF0UL) - (src & 0xF0UL);
            if (hasCarry)
                carry = 16;
            else
                carry = 0;

            int res_hi = (int)((long)hi - carry);
            if (res_hi < 0)
            {
                hasCarry = true;
                res_hi += 160;
            }
            else
                hasCarry = false;

            // Example with a final borrow: 0x10 - 0x20 gives res_hi = -16 + 160 = 0x90, so the
            // result is 0x90 with carry set, read as 90 with a borrow.
            int result = res_hi + res_lo;
            SetParameterValue((byte)result);

            // Z is only cleared here, never set. Across a chain of SBCD operations, Z therefore
            // stays set only while every byte result is zero.
            if ((byte)result != 0)
                Clear_Zero();

            if ((byte)result >= 0x80)
                Set_Negative();
            else
                Clear_Negative();

            // The borrow out of the high digit sets both C and X, so the next SBCD in a multi-byte
            // chain subtracts it.
            if (hasCarry)
                Set_CarryExtend();
            else
                Clear_CarryExtend();

            // The register-to-register form costs 6 cycles and the memory form 18, the same values
            // as the SBCD entry in InstructionExecutionTime.
            if (parameterDest < ADDR_REG_INDIRECT)
                cyclesSpent = 6;
            else
                cyclesSpent = 8 + 10;
        }

        //! subtract two integers
        private void Execute_SUB()
        {
            // The subtraction wraps in 32 bits. Flags are then computed from the truncated values
            // at operationSize.
            uint src = GetSourceValue(true);

            uint dst = GetDestinationValue(false);
            uint reg = dst - src;
            SetParameterValue(reg);

            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)((byte)dst - (byte)src));
                    // C and X are set on an unsigned borrow, meaning src is greater than dst. For
                    // example, BYTE 0x10 - 0x20 borrows and gives 0xF0, which also sets N.
                    if ((byte)src > (byte)dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    // V is set when the operands have different signs and the result's sign
                    // differs from dst. For example, BYTE 0x80 - 0x01 gives 0x7F, so V is set.
                    if (((byte)src < 128) && ((byte)dst >= 128) && ((byte)reg < 128) ||
                        ((byte)src >= 128) && ((byte)dst < 128) && ((byte)reg >= 128))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
                case Size.WORD:
                    Set_NegativeZero((ushort)((ushort)dst - (ushort)src));
                    if ((ushort)src > (ushort)dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    if (((ushort)src < 32768) && ((ushort)dst >= 32768) && ((ushort)reg < 32768) ||
                        ((ushort)src >= 32768) && ((ushort)dst < 32768) && ((ushort)reg >= 32768))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
                case Size.LONG:
                    Set_NegativeZero(dst - src);
                    if (src > dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    if ((src < 2147483648) && (dst >= 2147483648) && (reg < 2147483648) ||
                        (src >= 2147483648) && (dst < 2147483648) && (reg >= 2147483648))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
            }

            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
                cyclesSpent += 8;
            else
                cyclesSpent += 4;
        }

        //! substract address + register
        private void Execute_SUBA()
        {
            uint src = GetSourceValue(true);
            uint dst = GetDestinationValue(false);

            // sign extend a WORD to address size before subtracting
            if (operationSize == Size.WORD)
            {
                // A WORD source is sign-extended to 32 bits. For example, 0xFFFE becomes
                // 0xFFFFFFFE, so subtracting it adds 2. The else branch drops any high bits from a
                // non-negative source.
                if ((src & 0x8000) == 0x8000)
                    src |= 0xFFFF0000;
                else
                    src &= 0xFFFF;
            }

            uint result = dst - src;

            operationSize = Size.LONG;  // we sign extended so we force the using of LONG address size math
            SetParameterValue(result);  // instead of WORD, quote: "SUBA does not modify the CCR".
            // operationSize has already been forced to LONG at this point, so the LONG branch of
            // the timing applies.
            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
                cyclesSpent += 8;
            else
                cyclesSpent += 4;
        }

        //! Execute quick substract
        private void Execute_SUBQ()
        {
            // The quick immediate arrives in parameterSrc itself. It is used as a value, not as an
            // operand code, so only the destination's effective-address cost is added later.
            uint src = (uint)parameterSrc;  // quick value
            uint dst = GetDestinationValue(false);
            uint res = dst - src;

            //NOTE: No flags are affected if the destination is an ADDRESS register
            if ((parameterDest & 0x38) != 0x08)
            {
                // The flags follow the same borrow and overflow rules as Execute_SUB.
                SetParameterValue(res);
                switch (operationSize)
                {
                    case Size.BYTE:
                        Set_NegativeZero((byte)((byte)dst - (byte)src));
                        if ((byte)src > (byte)dst)
                            Set_CarryExtend();
                        else
                            Clear_CarryExtend();
                        if (((byte)src < 128) && ((byte)dst >= 128) && ((byte)res < 128) ||
                            ((byte)src >= 128) && ((byte)dst < 128) && ((byte)res >= 128))
                            Set_Overflow();
                        else
                            Clear_Overflow();
                        break;
                    case Size.WORD:
                        Set_NegativeZero((ushort)((ushort)dst - (ushort)src));
                        if ((ushort)src > (ushort)dst)
                            Set_CarryExtend();
                        else
                            Clear_CarryExtend();
                        if (((ushort)src < 32768) && ((ushort)dst >= 32768) && ((ushort)res < 32768) ||
                            ((ushort)src >= 32768) && ((ushort)dst < 32768) && ((ushort)res >= 32768))
                            Set_Overflow();
                        else
                            Clear_Overflow();
                        break;
                    case Size.LONG:
                        Set_NegativeZero(dst - src);
                        if (src > dst)
                            Set_CarryExtend();
                        else
                            Clear_CarryExtend();
                        if ((src < 2147483648) && (dst >= 2147483648) && (res < 2147483648) ||
                            (src >= 2147483648) && (dst < 2147483648) && (res >= 2147483648))
                            Set_Overflow();
                        else
                            Clear_Overflow();
                        break;
                }
            }
            else
            {
                operationSize = Size.LONG; // Force LONG math when using address registers.
                SetParameterValue(res);
            }
            // For example, if EXECUTION_TIME[parameterDest] is 0, a WORD SUBQ costs 8 cycles and a
            // LONG one costs 12.
            cyclesSpent = 4 + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
                cyclesSpent += 8;
            else
                cyclesSpent += 4;
        }

        //! substract binary with extend
        private void Execute_SUBX()
        {
            uint src = GetSourceValue(true);
            uint dst = GetDestinationValue(false);
            // X is subtracted as the incoming borrow. It is read before any flag helper runs, so
            // it reflects the previous instruction.
            uint res = dst - src - (Get_Extend() ? 1u : 0u);
            // Z is saved before Set_NegativeZero can set it. The check after the switch then
            // forces Z clear if it was clear before, so the final Z is the old Z AND "result is
            // zero".
            bool zero = Get_Zero();
            SetParameterValue(res);
            switch (operationSize)
            {
                case Size.BYTE:
                    // Set_NegativeZero does not touch X, so the Get_Extend calls that follow still
                    // see the incoming X until Set_CarryExtend or Clear_CarryExtend runs.
                    Set_NegativeZero((byte)((byte)dst - (byte)src - (Get_Extend() ? (byte)1 : (byte)0)));
                    // A borrow happens when src + X exceeds dst. For example, BYTE dst 0x05 and
                    // src 0x05 with X set give 6 > 5, so the result is 0xFF and C and X are set.
                    // The byte operands are promoted to int, so 0xFF + 1 does not wrap.
                    if ((byte)src + (Get_Extend() ? (byte)1 : (byte)0) > (byte)dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    if (((byte)src < 128) && ((byte)dst >= 128) && ((byte)res < 128) ||
                        ((byte)src >= 128) && ((byte)dst < 128) && ((byte)res >= 128))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
                case Size.WORD:
                    Set_NegativeZero((ushort)((ushort)dst - (ushort)src - (Get_Extend() ? (ushort)1 : (ushort)0)));
                    if ((ushort)src + (Get_Extend() ? (ushort)1 : (ushort)0) > (ushort)dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    if (((ushort)src < 32768) && ((ushort)dst >= 32768) && ((ushort)res < 32768) ||
                        ((ushort)src >= 32768) && ((ushort)dst < 32768) && ((ushort)res >= 32768))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
                case Size.LONG:
                    Set_NegativeZero(dst - src - (Get_Extend() ? 1u : 0u));
                    if ((src + (Get_Extend() ? 1u : 0u)) > dst)
                        Set_CarryExtend();
                    else
                        Clear_CarryExtend();
                    if ((src < 2147483648) && (dst >= 2147483648) && (res < 2147483648) ||
                        (src >= 2147483648) && (dst < 2147483648) && (res >= 2147483648))
                        Set_Overflow();
                    else
                        Clear_Overflow();
                    break;
            }
            // Example: with Z clear before, a zero result still leaves Z clear. A multi-precision
            // chain keeps Z only if every part is zero.
            if (!zero)
                Clear_Zero();
            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

            if (operationSize == Size.LONG)
                cyclesSpent += 8;
            else
                cyclesSpent += 4;
        }

        //! swap register words
        private void Execute_SWAP()
        {
            // SWAP always clears V and C.
            Clear_Overflow();
            Clear_Carry();

            uint lo, hi;
            // The full 32-bit register is read whatever size was decoded.
            lo = GetSourceValue(false);
            // Rotates by 16 bits, so 0x12345678 becomes 0x56781234.
            lo = ((lo << 16) | (lo >> 16));
            // N and Z are taken from the full 32-bit result.
            Set_NegativeZero(lo);
            parameterDest = parameterSrc;
            SetParameterValue(lo);
            cyclesSpent = 8;
        }

        //! execute TRAP #v
        private void Execute_TRAP()
        {
            // TRAP #n uses the vector at byte address 128 + 4n, so TRAP #0 reads 128 and TRAP #15
            // reads 188.
            uint vectorAddress = (uint)(128 + parameterSrc * 4);
            // The device gets the first chance to handle the trap. A nonzero return skips
            // exception processing entirely, though 34 cycles are still charged.
            int res = device.Check_Trap((uint)parameterSrc);

            if (res != 0)
            {
                cyclesSpent = 34;
                return;
            }
            // The stack is switched before the pushes so that the frame lands on the supervisor
            // stack.
            if (!Get_SupervisorState())
            {
                uint tempA7 = addrRegister[7];
                addrRegister[7] = inactiveStackPointer;
                inactiveStackPointer = tempA7;
            }

            // PC is pushed, then SR, so RTE pops SR first.
            PushOnStack(programCounter);
            PushOnStack(statusRegister);
            // S is set only after SR has been pushed, so the saved SR records the mode the CPU
            // came from, and RTE uses that to restore the stack.
            Set_SupervisorState();

            programCounter = memory.ReadDoubleWord(vectorAddress);
            cyclesSpent = 34;
        }

        //! execute trap handler
        private void Execute_TRAP(uint address)
        {
            // Shared exception entry for RTE in user mode and for the illegal-instruction
            // handlers. The address argument is a vector-table byte address, not a vector number.
            if (!Get_SupervisorState())
            {
                uint tempA7 = addrRegister[7];
                addrRegister[7] = inactiveStackPointer;
                inactiveStackPointer = tempA7;
            }

            // Exceptions may re-execute, so the machine must restore the program 
            // counter to the instruction that caused the error.
            if (address == LINE_A_VECTOR || address == LINE_F_VECTOR)
                programCounter -= 2;

            // The frame layout matches Execute_TRAP(): PC first, then SR, so RTE can unwind either
            // one.
            PushOnStack(programCounter);
            PushOnStack(statusRegister);
            Set_SupervisorState();

            programCounter = memory.ReadDoubleWord(address);
            cyclesSpent = 34;
        }

        //! execute TRAPV
        private void Execute_TRAPV()
        {
            // With V clear, TRAPV costs 8 cycles and raises no exception.
            if (!Get_Overflow())
            {
                cyclesSpent = 8;
                return;
            }

            // From here on, exception entry matches the other trap paths, using vector address 28.
            uint vectorAddress = TRAPV_INSTRUCTION;
            if (!Get_SupervisorState())
            {
                uint tempA7 = addrRegister[7];
                addrRegister[7] = inactiveStackPointer;
                inactiveStackPointer = tempA7;
            }

            PushOnStack(programCounter);
            PushOnStack(statusRegister);
            Set_SupervisorState();

            programCounter = memory.ReadDoubleWord(vectorAddress);
            cyclesSpent = 66; // (=34+32)
        }

        //! test and set operand
        private void Execute_TAS()
        {
            Clear_Overflow();
            Clear_Carry();

            byte b;
            // Only the low byte of the operand is used.
            b = (byte)GetSourceValue(false);

            // N and Z come from the byte as it was before bit 7 is set.
            Set_NegativeZero(b);

            // With TASBugFix false, bit 7 is set in the byte that is written. With it true, the
            // byte is written back unchanged.
            if (TASBugFix == false)
                b |= 0x80; // original instruction
     
            // The result is written to the same operand that was tested.
            parameterDest = parameterSrc;
            SetParameterValue(b);

            // A register operand costs 8 cycles; a memory operand costs 14 plus its
            // effective-address cost. These match the TAS entry in the timing method.
            if (parameterDest < ADDR_REG_INDIRECT)
                cyclesSpent = 8;
            else
                cyclesSpent = 14 + EXECUTION_TIME[parameterSrc];
        }

        //! test operand
        private void Execute_TST()
        {
            // TST only sets flags: V and C are cleared, N and Z come from the operand, and nothing
            // is written.
            Clear_Overflow();
            Clear_Carry();

            uint src = GetSourceValue(true);
            switch (operationSize)
            {
                case Size.BYTE:
                    Set_NegativeZero((byte)src);
                    break;
                case Size.WORD:
                    Set_NegativeZero((ushort)src);
                    break;
                case Size.LONG:
                    Set_NegativeZero(src);
                    break;
            }

            // The cost is a base of 4 plus the source's effective-address cost.
            cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
        }

        //! unlink(cancel) stack frame
        private void Execute_UNLK()
        {
            // Address-register operand codes are 8 to 15, so subtracting 8 gives the An index. The
            // stack pointer is loaded from An first, and then the saved value is popped from that
            // address back into An. For example, if A6 is 0x1000, A7 becomes 0x1000 and A6
            // receives the long stored there.
            addrRegister[7] = addrRegister[parameterSrc - 8];
            addrRegister[parameterSrc - 8] = PopFromStack();
            cyclesSpent = 12;
        }

        //! illegal instruction (Vector 4)
        private void Execute_IllegalInstuction()
        {
            // The 4 written here is replaced by the 34 that Execute_TRAP sets, so the final charge
            // is 34.
            cyclesSpent = 4;
            Execute_TRAP(16);
        }

        //! illegal A-line instruction (Vector 10)
        private void Execute_IllegalInstuctionA()
        {
            // For this vector, Execute_TRAP rewinds PC by 2 before pushing it.
            cyclesSpent = 4;
            Execute_TRAP(LINE_A_VECTOR);
        }

        //! illegal F-line instruction (Vector 11)
        private void Execute_IllegalInstuctionF()
        {
            cyclesSpent = 4;
            Execute_TRAP(LINE_F_VECTOR);
        }


        //! get cycle count for current instruction (M68000 has variable instruction execution cycles)
        private int InstructionExecutionTime()
        {
            // An estimate kept separately from the cyclesSpent values the executors set. Each case
            // either adds to the base of 4 or replaces it with a fixed count.
            int cycles = 4; // default execution time

            switch (instruction)
            {
                case Instruction.ASL:
                case Instruction.ASR:
                case Instruction.LSL:
                case Instruction.LSR:
                case Instruction.ROL:
                case Instruction.ROR:
                case Instruction.ROXL:
                case Instruction.ROXR:
                    // Shifts and rotates add twice the source's effective-address cost, plus 8 for
                    // LONG or 6 otherwise.
                    cycles += EXECUTION_TIME[parameterSrc] * 2;
                    if (operationSize == Size.LONG)
                        cycles += 8;
                    else
                        cycles += 6;

                    // Bit 3 of parameterDest selects the memory-rotate path, which adds 2 cycles
                    // and leaves the case early.
                    if ((parameterDest & 8) == 8) // when rotating memory, we always do 1 bit on word sized memory
                    {
                        cycles += 2; // add one bit movement
                        cycles += cycles + CONDITIONCODE_REGISTER << 8; // WORD operands only accepted in memory rotate mode so always WORD size
                        break;
                    }
                    // For register shifts, parameterDest is multiplied by 2. For example, a value
                    // of 3 on WORD with zero EA cost gives 4 + 6 + 6 = 16.
                    cycles += parameterDest * 2; // when rotating registers we add 2 cycles per bit rotated
                    break;

                // The bit-changing operations BCHG, BCLR and BSET add twice the source's EA cost,
                // while BTST below adds it once.
                case Instruction.BCHG:
                    cycles += EXECUTION_TIME[parameterSrc] * 2;
                    break;

                case Instruction.BCLR:
                    cycles += EXECUTION_TIME[parameterSrc] * 2;
                    break;

                case Instruction.BSET:
                    cycles += EXECUTION_TIME[parameterSrc] * 2;
                    break;

                case Instruction.BTST:
                    cycles += EXECUTION_TIME[parameterSrc];
                    break;

                case Instruction.BRA:
                    // When condition is TRUE, BRA costs 4 + 6 = 10.
                    if (condition == Condition.TRUE) // idle
                        cycles += 6;
                    else // 16bit reference
                    {
                        cycles += 4;
                        cycles += cycles + 4 << 8;
                    }
                    break;

                case Instruction.BSR:
                    // BSR replaces the base with a fixed 18.
                    cycles = 18;
                    break;

                case Instruction.CHK:
                    cycles += 10;
                    cycles += 17408;
                    break;

                case Instruction.CLR:
                case Instruction.NEG:
                case Instruction.NOT:
                    cycles += EXECUTION_TIME[parameterSrc];
                    break;

                case Instruction.CMPA:
                    cycles += 2 + EXECUTION_TIME_LEA[parameterSrc];
                    break;

                case Instruction.CMPM:
                    // CMPM totals 20 cycles for BYTE, 28 for WORD and 44 for LONG.
                    if (operationSize == Size.LONG)
                        cycles += 40;
                    else if (operationSize == Size.WORD)
                        cycles += 24;
                    else cycles += 16;
                    break;

                case Instruction.DBcc:
                    cycles = 920586;
                    break;

                case Instruction.EXG:
                    cycles = 6;
                    break;

                case Instruction.EXT:
                    cycles = 4;
                    break;

                case Instruction.DIVS:
                    cycles = 158;
                    break;

                case Instruction.DIVU:
                    cycles = 140;
                    break;

                case Instruction.JMP:
                    cycles += EXECUTION_TIME[parameterSrc];
                    break;

                case Instruction.JSR:
                    cycles += EXECUTION_TIME[parameterSrc] + 8;
                    break;

                case Instruction.LEA:
                    cycles += EXECUTION_TIME_LEA[parameterSrc];
                    break;

                case Instruction.LINK:
                    cycles = 16;
                    break;

                case Instruction.MOVE:
                    // MOVE adds both operands' EA costs, plus 4 more for LONG.
                    cycles += EXECUTION_TIME[parameterSrc];
                    cycles += EXECUTION_TIME[parameterDest];
                    if (operationSize == Size.LONG)
                        cycles += 4;
                    break;

                case Instruction.MOVEP:
                    if (operationSize == Size.LONG)
                        cycles = 24;
                    else
                        cycles = 16;
                    break;

                case Instruction.MOVEM:
                    // MOVEM takes the EA cost from whichever operand is not EMPTY_PARAMETER. It
                    // then adds 8 (LONG) or 4 (WORD) per set bit in data. For example, a mask of
                    // 0x00FF with LONG adds 64.
                    if (parameterSrc != EMPTY_PARAMETER)
                        cycles += EXECUTION_TIME[parameterSrc];
                    else
                        cycles += EXECUTION_TIME[parameterDest];

                    if (operationSize == Size.LONG)
                        cycles += 8 * BitLogic.CountSetBits((uint)data);
                    else
                        cycles += 4 * BitLogic.CountSetBits((uint)data);
                    break;

                case Instruction.MOVEUSP:
                    cycles = 4;
                    break;

                case Instruction.MULS:
                    cycles = 70;
                    break;

                case Instruction.MULU:
                    cycles = 70;
                    break;

                case Instruction.NOP:
                    cycles = 4;
                    break;

                case Instruction.PEA:
                    cycles += EXECUTION_TIME_LEA[parameterSrc] + 16;
                    break;

                case Instruction.ABCD:
                case Instruction.NBCD:
                case Instruction.SBCD:
                    // The three BCD operations share the SBCD timing: 6 for registers and 18 for
                    // memory.
                    if (parameterDest < ADDR_REG_INDIRECT)
                        cycles = 6;
                    else
                        cycles = 18;
                    break;

                case Instruction.SUBA:
                case Instruction.ADDA:
                case Instruction.ADD:
                case Instruction.AND:
                case Instruction.CMP:
                case Instruction.EOR:
                case Instruction.OR:
                case Instruction.SUB:
                    // Same rule as Execute_OR and Execute_SUB: both EA costs, plus 8 for LONG or 4
                    // otherwise.
                    cycles += EXECUTION_TIME[parameterSrc];
                    cycles += EXECUTION_TIME[parameterDest];
                    if (operationSize == Size.LONG)
                        cycles += 8;
                    else
                        cycles += 4;
                    break;

                case Instruction.ADDQ:
                case Instruction.SUBQ:
                    // Only the destination's EA cost counts, because the source is an immediate
                    // packed into the opcode.
                    cycles += EXECUTION_TIME[parameterDest];
                    if (operationSize == Size.LONG)
                        cycles += 8;
                    else
                        cycles += 4;
                    break;

                case Instruction.RESET:
                    cycles = 132;
                    break;

                case Instruction.RTE:
                case Instruction.RTR:
                    cycles = 20;
                    break;

                case Instruction.RTS:
                    cycles = 16;
                    break;

                case Instruction.SUBX:
                case Instruction.ADDX:
                    // Same operand and size rule as SUB.
                    cycles += EXECUTION_TIME[parameterSrc];
                    cycles += EXECUTION_TIME[parameterDest];
                    if (operationSize == Size.LONG)
                        cycles += 8;
                    else
                        cycles += 4;
                    break;

                case Instruction.STOP:
                    cycles = 4;
                    break;

                case Instruction.SWAP:
                    cycles = 8;
                    break;

                case Instruction.TAS:
                    // Same values that Execute_TAS sets.
                    if (parameterDest < ADDR_REG_INDIRECT)
                        cycles = 8;
                    else
                        cycles = 14 + EXECUTION_TIME[parameterSrc];
                    break;

                case Instruction.TRAP:
                    cycles = 34;
                    break;

                case Instruction.TST:
                    cycles += EXECUTION_TIME[parameterSrc];
                    break;

                case Instruction.UNLK:
                    cycles = 12;
                    break;

                // Any instruction not listed keeps the base of 4.
                default:
                    break;
            }
            return cycles;
        }

        //! Status register functions
        void Set_Carry()
        {
            // Bit 0 is C.
            statusRegister |= 1;
        }

        //! Status register functions
        void Set_Carry(bool set)
        {
            // 0xFFFF - 1 is the mask 0xFFFE, which clears only bit 0. The other clear helpers use
            // the same pattern.
            if (set)
                statusRegister |= 1;
            else
                statusRegister &= 0xFFFF - 1;
        }

        void Clear_Carry()
        {
            statusRegister &= 0xFFFF - 1;
        }

        public void Set_Overflow()
        {
            // Bit 1 is V.
            statusRegister |= 2;
        }

        public void Clear_Overflow()
        {
            statusRegister &= 0xFFFF - 2;
        }

        void Set_Zero()
        {
            // Bit 2 is Z.
            statusRegister |= 4;
        }

        public void Clear_Zero()
        {
            statusRegister &= 0xFFFF - 4;
        }

        /// <summary>
        /// Z is tested on the full 32-bit value.
        /// </summary>
        void Set_Zero(uint val)
        {
            if (val == 0)
                statusRegister |= 4;
            else
                statusRegister &= 0xFFFF - 4;
        }

        /// <summary>
        /// The byte overload tests Z and N on 8 bits. For example, 0x80 sets N and clears Z, and
        /// 0x00 sets Z and clears N.
        /// </summary>
        void Set_NegativeZero(byte val)
        {
            if (val == 0)
                statusRegister |= 4;
            else
                statusRegister &= 0xFFFF - 4;
            if (val >= 0x80)
                statusRegister |= 8;
            else
                statusRegister &= 0xFFFF - 8;
        }

        /// <summary>
        /// The word overload uses bit 15 for N.
        /// </summary>
        void Set_NegativeZero(ushort val)
        {
            if (val == 0u)
                statusRegister |= 4;
            else
                statusRegister &= 0xFFFF - 4;
            if (val >= 0x8000)
                statusRegister |= 8;
            else
                statusRegister &= 0xFFFF - 8;
        }

        /// <summary>
        /// The long overload uses bit 31 for N.
        /// </summary>
        void Set_NegativeZero(uint val)
        {
            if (val == 0)
                statusRegister |= 4;
            else
                statusRegister &= 0xFFFF - 4;
            if (val >= 0x80000000)
                statusRegister |= 8;
            else
                statusRegister &= 0xFFFF - 8;
        }

        void Set_Negative()
        {
            statusRegister |= 8;
        }

        public void Clear_Negative()
        {
            statusRegister &= 0xFFFF - 8;
        }

        /// <summary>
        /// Changes only N, from bit 31, and leaves Z alone.
        /// </summary>
        public void Set_Negative(uint val)
        {
            if (val >= 0x80000000)
                statusRegister |= 8;
            else
                statusRegister &= 0xFFFF - 8;
        }

        /// <summary>
        /// Bit 4 is X.
        /// </summary>
        public void Set_Extend()
        {
            statusRegister |= 16;
        }

        void Set_Extend(bool set)
        {
            if (set)
                statusRegister |= 16;
            else
                statusRegister &= 0xFFFF - 16;
        }

        public void Clear_Extend()
        {
            statusRegister &= 0xFFFF - 16;
        }

        /// <summary>
        /// 16 + 1 sets X and C together, which is how the arithmetic executors report a carry or
        /// borrow.
        /// </summary>
        void Set_CarryExtend()
        {
            statusRegister |= 16 + 1;
        }

        void Set_CarryExtend(bool set)
        {
            if (set)
                statusRegister |= 16 + 1;
            else
                statusRegister &= 0xFFFF - 16 - 1;
        }

        void Clear_CarryExtend()
        {
            statusRegister &= 0xFFFF - 16 - 1;
        }

        /// <summary>
        /// Bit 13 (0x2000) is the supervisor flag that selects which stack pointer is active.
        /// </summary>
        public void Clear_SupervisorState()
        {
            statusRegister &= 0xffff - 0x2000;
        }

        public void Set_SupervisorState()
        {
            statusRegister |= 0x2000;
        }

        public bool Get_Carry()
        {
            return ((statusRegister & 0x0001) == 0x0001);
        }

        bool Get_Overflow()
        {
            return ((statusRegister & 0x0002) == 0x0002);
        }

        bool Get_Zero()
        {
            return ((statusRegister & 0x0004) == 0x0004);
        }

        bool Get_Negative()
        {
            return ((statusRegister & 0x0008) == 0x0008);
        }

        bool Get_Extend()
        {
            return ((statusRegister & 0x0010) == 0x0010);
        }

        int Get_IRQMask()
        {
            // Returns the three mask bits as 0 to 7. For example, SR 0x2700 gives 7.
            return ((statusRegister & 0x0700) >> 8);
        }

        int Set_IRQMask(int mask)
        {
            // The old mask is cleared before the new one is ORed in. Only the low three bits of
            // the argument are used, so 9 sets a mask of 1. The new SR is returned.
            statusRegister &= 0xffff - 0x0700;  // clears bits 8, 9, 10 of SR

            return (statusRegister |= (ushort)((mask & 0x07) << 8));  // Set IRQ Mask
        }

        bool Get_SupervisorState()
        {
            return ((statusRegister & 0x2000) == 0x2000);
        }

        bool Get_TraceMode()
        {
            // Bit 15 is the trace flag. It is only read here, for the debugger display.
            return ((statusRegister & 0x8000) == 0x8000);
        }

        //! this routine saves CPU specific information (e.g. registers) used for save states
        public override bool GetSnapshot(Snapshot snapshot)
        {
            // The base class state is written first. The order D0 to D7, A0 to A7, inactive stack
            // pointer, PC, then SR must match SetSnapshot exactly.
            if (!base.GetSnapshot(snapshot))
                return false;

            //! write data register
            snapshot.Write(dataRegister[0]);
            snapshot.Write(dataRegister[1]);
            snapshot.Write(dataRegister[2]);
            snapshot.Write(dataRegister[3]);
            snapshot.Write(dataRegister[4]);
            snapshot.Write(dataRegister[5]);
            snapshot.Write(dataRegister[6]);
            snapshot.Write(dataRegister[7]);

            //! write address register
            snapshot.Write(addrRegister[0]);
            snapshot.Write(addrRegister[1]);
            snapshot.Write(addrRegister[2]);
            snapshot.Write(addrRegister[3]);
            snapshot.Write(addrRegister[4]);
            snapshot.Write(addrRegister[5]);
            snapshot.Write(addrRegister[6]);
            snapshot.Write(addrRegister[7]);

            //! write inactive stack pointer
            snapshot.Write(inactiveStackPointer);

            //! write program counter and status register
            snapshot.Write(programCounter);
            // SR is written as a 16-bit value, which is why SetSnapshot reads it back with
            // ReadUShort.
            snapshot.Write(statusRegister);

            return true;
        }

        //! this routine restores CPU specific information (e.g. registers) used for save states
        public override bool SetSnapshot(Snapshot snapshot)
        {
            // If the base class fails, this returns false before any register is changed. The
            // reads follow GetSnapshot's order.
            if (!base.SetSnapshot(snapshot))
                return false;

            //! read data register
            dataRegister[0] = snapshot.ReadUInt();
            dataRegister[1] = snapshot.ReadUInt();
            dataRegister[2] = snapshot.ReadUInt();
            dataRegister[3] = snapshot.ReadUInt();
            dataRegister[4] = snapshot.ReadUInt();
            dataRegister[5] = snapshot.ReadUInt();
            dataRegister[6] = snapshot.ReadUInt();
            dataRegister[7] = snapshot.ReadUInt();

            //! read address register
            addrRegister[0] = snapshot.ReadUInt();
            addrRegister[1] = snapshot.ReadUInt();
            addrRegister[2] = snapshot.ReadUInt();
            addrRegister[3] = snapshot.ReadUInt();
            addrRegister[4] = snapshot.ReadUInt();
            addrRegister[5] = snapshot.ReadUInt();
            addrRegister[6] = snapshot.ReadUInt();
            addrRegister[7] = snapshot.ReadUInt();

            //! read inactive stack pointer
            inactiveStackPointer = snapshot.ReadUInt();

            //! read program counter and status register
            programCounter = snapshot.ReadUInt();
            statusRegister = snapshot.ReadUShort();
            return true;
        }

        //! interface for debugger (getters / setters)
        public override uint ProgramCounter()
        {
            // The debugger sees PC masked to the memory's address range.
            return programCounter & memory.accessMask;
        }

        public override uint ProgramCounter_Unmasked()
        {
            return programCounter;
        }

        public override bool Program_AtBeginning()
        {
            // True while no cycles have been counted.
            return totalCyclesSpent == 0;
        }

        public override bool Program_OnSubroutine()
        {
            // Reads the opcode at PC and masks out its operand fields. For example, JSR (A0),
            // 0x4E90, ANDed with 0x4EC0 gives 0x4E80, and TRAP #1, 0x4E41, ANDed with 0x4EF0 gives
            // 0x4E40.
            ushort opcode = memory.ReadWord(programCounter);

            if ((opcode & 0x4EC0) == 0x4E80 ||   // JSR <EA>
                (opcode & 0x6F00) == 0x6100 ||   // BSR
                 (opcode & 0x4EF0) == 0x4E40)      // TRAP
                return true;

            return false;
        }

        public override bool Program_InsideSubroutine()
        {
            // A call stack with more than one entry counts as being inside a subroutine.
            return callStackFrom.Count > 1;
        }

        public override void ProgramCounter(uint address)
        {
            // Addresses set from the debugger are masked the same way as reads.
            programCounter = address & memory.accessMask;
        }

        public override string GetActiveProgramLine()
        {
            // Six hex digits after a dollar sign; for example, PC 0x1234 shows as "$001234".
            return "$" + (programCounter & memory.accessMask).ToString("X6");
        }

        public override int GetCallStackSize()
        {
            return callStackFrom.Count;
        }

        //! returns CPU specific information (e.g. registers) for display in the debugger
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            // Fixed row layout: row 0 is PC, rows 1 to 8 are D0 to D7, rows 9 to 16 are A0 to A7,
            // row 17 is the inactive stack pointer, rows 18 to 20 show SR, row 21 is cycles, rows
            // 23 to 33 are the call stack, and watches start at row 34. The list must already hold
            // that many entries. Each Status marks a value that differs from checkState, which is
            // cast to M68000.
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = programCounter.ToString("X6");

            for (int i = 0; i < 8; i++)
            {
                dataBlock[i + 1].Data = "Register D" + i;
                dataBlock[i + 1].Value = dataRegister[i].ToString("X8");
                dataBlock[i + 1].Status = (checkState != null && (dataRegister[i] != ((M68000)checkState).dataRegister[i]) ? true : false);
            }
            for (int i = 0; i < 8; i++)
            {
                dataBlock[i + 9].Data = "Register A" + i;
                dataBlock[i + 9].Value = addrRegister[i].ToString("X8");
                dataBlock[i + 9].Status = (checkState != null && (addrRegister[i] != ((M68000)checkState).addrRegister[i]) ? true : false);
            }

            dataBlock[17].Data = "Register A7'";
            dataBlock[17].Value = inactiveStackPointer.ToString("X8");
            dataBlock[17].Status = (checkState != null && (inactiveStackPointer != ((M68000)checkState).inactiveStackPointer) ? true : false);

            // Builds 16 characters, one per SR bit from bit 15 down to bit 0, with dots for unused
            // bits and uppercase for set flags. For example, SR 0x2704 gives "t.S..111...xnZvc".
            string statusRegisterString = "";
            statusRegisterString += Get_TraceMode() ? "T" : "t";
            statusRegisterString += ".";
            statusRegisterString += Get_SupervisorState() ? "S" : "s";
            statusRegisterString += "..";

            // now get the IRQ Mask
            statusRegisterString += ((Get_IRQMask() & 0x04) == 0x04) ? "1" : "0";
            statusRegisterString += ((Get_IRQMask() & 0x02) == 0x02) ? "1" : "0";
            statusRegisterString += ((Get_IRQMask() & 0x01) == 0x01) ? "1" : "0";

            statusRegisterString += "...";
            statusRegisterString += Get_Extend() ? "X" : "x";
            statusRegisterString += Get_Negative() ? "N" : "n";
            statusRegisterString += Get_Zero() ? "Z" : "z";
            statusRegisterString += Get_Overflow() ? "V" : "v";
            statusRegisterString += Get_Carry() ? "C" : "c";


            dataBlock[18].Data = "Status HI";
            // The first eight characters describe the high byte and the last eight the low byte,
            // so 0x2704 shows "t.S..111" and "...xnZvc".
            dataBlock[18].Value = statusRegisterString.Substring(0, 8);
            dataBlock[18].Status = (checkState != null && ((statusRegister >> 8) != ((M68000)checkState).statusRegister >> 8) ? true : false);

            dataBlock[19].Data = "Status LO";
            dataBlock[19].Value = statusRegisterString.Substring(8, 8);
            dataBlock[19].Status = (checkState != null && ((statusRegister & 0x00FF) != (((M68000)checkState).statusRegister & 0x00FF)) ? true : false);

            dataBlock[20].Data = "Status Reg";
            dataBlock[20].Value = statusRegister.ToString("X8");
            dataBlock[20].Status = (checkState != null && (statusRegister != ((M68000)checkState).statusRegister) ? true : false);

            dataBlock[21].Data = "CPU cycles";
            // Counts above one million are shown in thousands; for example, 2,345,678 displays as
            // "2345K".
            dataBlock[21].Value = ((totalCyclesSpent > 1000000) ? ((totalCyclesSpent / 1000).ToString() + "K") : totalCyclesSpent.ToString());
            dataBlock[21].Status = false;


            //! Call stack

            dataBlock[23].Data = "Call stack";
            dataBlock[23].Status = true;

            // choose the newest call stack entries
            int from_index = callStackFrom.Count - 10;
            if (from_index < 0) from_index = 0;

            // first clear all fields
            for (int i = 0; i < 10; i++)
            {
                dataBlock[24 + i].Data = "";
                dataBlock[24 + i].Value = "";
                dataBlock[24 + i].Status = false;
            }

            // show data
            for (int i = 0; i + from_index < callStackFrom.Count && i < 10; i++)
            {
                // Each row pairs a call's origin with its target, both masked and formatted as
                // four hex digits.
                dataBlock[24 + i].Data = (callStackFrom[i + from_index] & memory.accessMask).ToString("X4") + "        ->";
                dataBlock[24 + i].Value = (callStackTo[i + from_index] & memory.accessMask).ToString("X4");
            }


            //! Watches

            dataBlock[34].Data = "Watches";
            dataBlock[34].Value = "";
            dataBlock[34].Status = true;

            for (int i = 0; i < watches.Length; i++)
            {
                // A watch slot holding -1 is unused and shows dashes. Otherwise the row shows the
                // address and the 32-bit value read from it.
                dataBlock[35 + i].Data = (watches[i] == -1 ? "----------" : watches[i].ToString("X8"));
                dataBlock[35 + i].Value = (watches[i] == -1 ? "--------" : memory.ReadDoubleWord((uint)watches[i]).ToString("X8"));
                dataBlock[35 + i].Status = watches[i] != -1 && (checkState != null && memory.ReadWord((ushort)watches[i]) != checkState.memory.ReadWord((ushort)watches[i]));
            }
            return true;
        }
    }
}
