/*
 * Emulates a 6502-family processor one step at a time and supplies the debugger with register
 * views and a disassembler. ChangeState posts interrupt, reset, halt and resume requests as bits
 * in pendingState. Each Run call promotes the highest-priority bit into state, then services
 * reset, NMI, IRQ or halt, or reads one opcode and dispatches to a handler. Handlers update the
 * registers, programCounter and cyclesSpent through shared helpers such as ADC, Branch and
 * Stack_Push. Preassemble walks code from the vectors, the current address and recent call-stack
 * entries to build address ranges, which Disassemble uses to tell instructions from raw data.
 */
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Instruction handlers move programCounter past their own bytes and set cyclesSpent to their
    /// cost. Run adds cyclesSpent to totalCyclesSpent only after the handler returns, so a handler
    /// that skips the assignment is charged whatever the previous step left there.
    /// </summary>
    public class MOS6502 : CPU
    {
        // CPU states
        public const uint CPU_STATE_RESET = RESET;
        /// <summary>
        /// The state values act as bit masks: ChangeState ORs them into pendingState, and Run tests
        /// and removes them with &amp;. Each must therefore occupy bits of its own, or the priority
        /// checks in Run cannot tell one request from another.
        /// </summary>
        public const uint CPU_STATE_INTERRUPT = IRQ_MASKABLE;
        public const uint CPU_STATE_NMI = IRQ_NONMASKABLE;
        /// <summary>
        /// While state is CPU_STATE_BREAK, Run only charges one cycle per call. The CPU leaves this
        /// state once Run promotes a newer pending request, such as reset, NMI, IRQ or a resume.
        /// </summary>
        public const uint CPU_STATE_BREAK = HALT;
        public const uint CPU_STATE_ACTIVE = RUN;
        // A step ends in the active state; nothing pending means the next step executes an instruction.
        public const uint STATE_EXECUTION_ENDED = RUN;
        public const uint STATE_PRE_EXEC_INS = RUN;
        /// <summary>
        /// STATE_EXECUTE and STATE_FETCH_INS share one value, and STATE_PRE_EXEC_INS equals
        /// CPU_STATE_ACTIVE, so a comparison against these names cannot tell the paired names
        /// apart.
        /// </summary>
        public const uint STATE_EXECUTE = NONE;
        public const uint STATE_FETCH_INS = NONE;
        /// <summary>
        /// Stack_Push and Stack_Pull address STACK_START plus the 8-bit stackPointer, so every
        /// stack byte lands between 0x0100 and 0x01FF however the pointer wraps. STACK_START also
        /// serves AXS as its 0x100 no-borrow limit. STACK_END is read only by the
        /// ignoreUntilStackEnd filter in Preassemble.
        /// </summary>
        private const uint STACK_START = 0x0100;
        private const uint STACK_END   = 0x01FF;
        /// <summary>
        /// Each vector holds a two-byte target read with memory.ReadWord. The reset one is read on
        /// construction and in the reset step, the NMI one on NMI entry, and the IRQ one on IRQ
        /// entry and on BRK. Preassemble and Disassemble also read all three, to seed ranges and to
        /// print markers.
        /// </summary>
        private const uint NMI_ADDRESS = 0xFFFA;
        private const uint RESET_ADDRESS = 0xFFFC;
        private const uint IRQ_ADDRESS = 0xFFFE;

        // Status flags - 6502
        private const byte FLAG_CARRY = 0x01;
        /// <summary>
        /// Bit masks for statusRegister. The Set and Clear helpers below use |= mask and &amp;=
        /// ~mask, so each touches only its own bit, and the Get helpers compare the masked value
        /// with the mask.
        /// </summary>
        private const byte FLAG_ZERO = 0x02;
        private const byte FLAG_IRQ_DISABLE = 0x04;
        private const byte FLAG_DECIMAL = 0x08;
        private const byte FLAG_BREAK = 0x10;
        /// <summary>
        /// Set by both constructors and by the reset step. No handler in this class clears it, but
        /// PLP and RTI replace all eight bits with whatever byte they pull from the stack.
        /// </summary>
        private const byte FLAG_NOTUSED = 0x20;
        private const byte FLAG_OVERFLOW = 0x40;
        /// <summary>
        /// FLAG_SIGN also works as a numeric threshold. SetFlag_Sign treats any value of 0x80 or
        /// more as negative, and Branch, Preassemble and Display_Relative test an offset byte
        /// against it to detect a backward jump.
        /// </summary>
        private const byte FLAG_SIGN = 0x80;

        // Registers - 6502
        public byte accumulator;
        public byte registerX;
        public byte registerY;
        /// <summary>
        /// A 16-bit register, so += on it wraps from 0xFFFF to 0x0000. The debugger views AND it
        /// with memory.accessMask before showing or comparing it, while execution uses the raw
        /// value.
        /// </summary>
        public ushort programCounter;
        /// <summary>
        /// An offset into page 1 that names the next free slot: Stack_Push stores and then
        /// decrements, and Stack_Pull increments and then loads.
        /// </summary>
        public byte stackPointer;
        public byte statusRegister;
        public bool delayedInterrupts = false;  // Flag for the 2600's CPU that has some delayed interrupts.

        // Support variables
        private bool branchToDifferentPage;
        /// <summary>
        /// Armed by CLI when delayedInterrupts is on. The next time Run is in the interrupt state
        /// it only disarms this flag, charges 7 cycles and returns to the active state, without
        /// pushing anything or reading the IRQ vector.
        /// </summary>
        private bool delayInterrupt = false;
        public bool ignoreUntilStackEnd = false; // If this is true, then anything before STACK_END is ignored during preassembly

        // Disassembly
        public ushort programStart = 0;
        /// <summary>
        /// Parallel lists: entry i covers preStart[i] to preEnd[i] inclusive, and preCurr[i] is its
        /// walking cursor during Preassemble. Entries are added to all three lists together, but
        /// the merge pass later keeps only preStart and preEnd in step.
        /// </summary>
        private List<UInt16> preStart = new List<ushort>();
        private List<UInt16> preEnd = new List<ushort>();
        private List<UInt16> preCurr = new List<ushort>();
        /// <summary>
        /// True right after Disassemble has printed a RESET, NMI or IRQ marker for the current
        /// address, so the following call disassembles the instruction there instead of printing
        /// the marker again.
        /// </summary>
        private bool markedLocation;

        // The device has additional undocumented instructions that should be fixed (used by the Vic 20 and C64)
        public bool fixUndocumentedInstructions = false;

        protected MOS6502() // should only be called by ReadSnapshot
        {
        }

        /// <summary>
        /// Starts at the target held in the reset vector. It records the vector location and that
        /// target as the first call-stack pair, the base level that Program_InsideSubroutine looks
        /// past by testing for more than one entry.
        /// </summary>
        public MOS6502(Device device)
            : base(device)
        {
            state = CPU_STATE_ACTIVE;
            programCounter = memory.ReadWord(RESET_ADDRESS);
            callStackFrom.Add((uint)RESET_ADDRESS);
            callStackTo.Add(programCounter);
            // Bit 0x20 is set from the start, so status bytes pushed by interrupts, BRK and PHP
            // carry it.
            SetFlag_NotUsed();
            // Counts the reset sequence as 6 cycles, so Program_AtBeginning, which tests for 0, is
            // false right after construction. cyclesSpent gets them too, as in the reset step, so an
            // unhandled first opcode, which re-adds it, cannot leave a frame loop stuck at 0 cycles.
            cyclesSpent = 6;
            totalCyclesSpent = 6;
        }

        /// <summary>
        /// Starts at a caller-chosen address instead of the reset vector; the base call-stack pair
        /// records that address as both source and target.
        /// </summary>
        public MOS6502(Device device, ushort address)
            : base(device)
        {
            state = CPU_STATE_ACTIVE;
            programCounter = address;
            callStackFrom.Add((uint)address);
            callStackTo.Add(programCounter);

            // The Atari 2600 doesn't reset the stack for some reason.
            if (device is Atari_2600)
            {
                // Four byte decrements wrap stackPointer, so a pointer still at its default 0 ends
                // at 0xFC before the first push.
                stackPointer--;
                stackPointer--;
                stackPointer--;
                stackPointer--;
            }

            SetFlag_NotUsed();
            cyclesSpent = 6;
            totalCyclesSpent = 6;
        }

        /// <summary>
        /// Only records a request; Run acts on it at its next call. A maskable interrupt is refused
        /// with false while the IRQ-disable flag is set, and because the test happens now, clearing
        /// the flag later does not revive a refused request. Every other request, NMI and reset
        /// included, is ORed in and accepted, so repeating a request before Run consumes it has no
        /// further effect.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if (newState == CPU_STATE_INTERRUPT && (statusRegister & FLAG_IRQ_DISABLE) == FLAG_IRQ_DISABLE)
                return false; // Interrupts are being ignored

            pendingState |= newState;
            return true;
        }

        /// <summary>
        /// One step: promote at most one pending request into state, do the work for that state,
        /// and return true. Priority runs reset, break, NMI, IRQ, then resume. Reset wipes every
        /// pending bit, while each other case removes only its own. With NMI and IRQ both pending,
        /// this call services the NMI and the next call services the IRQ.
        /// </summary>
        public override bool Run()
        {
            // Check for any pending interrupt-requests, and reset them
            if (pendingState > 0)
            {
                if ((pendingState & CPU_STATE_RESET) == CPU_STATE_RESET)
                {
                    state = CPU_STATE_RESET;
                    // Reset discards every other pending request, including an NMI or IRQ posted
                    // in the same window.
                    pendingState = 0;
                }
                else if ((pendingState & CPU_STATE_BREAK) == CPU_STATE_BREAK)
                {
                    state = CPU_STATE_BREAK;
                    // The test above proved these bits are set, so subtracting them equals
                    // clearing them and leaves lower-priority requests pending for later calls.
                    pendingState -= CPU_STATE_BREAK;
                }
                else if ((pendingState & CPU_STATE_NMI) == CPU_STATE_NMI)
                {
                    state = CPU_STATE_NMI;
                    pendingState -= CPU_STATE_NMI;
                }
                else if ((pendingState & CPU_STATE_INTERRUPT) == CPU_STATE_INTERRUPT)
                {
                    state = CPU_STATE_INTERRUPT;
                    pendingState -= CPU_STATE_INTERRUPT;
                }
                else if ((pendingState & CPU_STATE_ACTIVE) == CPU_STATE_ACTIVE)
                {
                    // A resume request, lowest in priority, simply makes the state active; short
                    // of reset, NMI or IRQ, it is the way out of the halt state.
                    state = CPU_STATE_ACTIVE;
                    pendingState -= CPU_STATE_ACTIVE;
                }
            }

            // state persists between calls. The reset, NMI and IRQ cases fall back to active by
            // themselves, halt stays until a request changes it, and every other value runs an
            // instruction.
            switch (state)
            {
                case CPU_STATE_RESET:
                    // Reloads programCounter from the reset vector but leaves A, X, Y,
                    // stackPointer and the other status bits as they were. totalCyclesSpent
                    // restarts at 6 instead of accumulating, and another call-stack pair is
                    // appended.
                    programCounter = memory.ReadWord(RESET_ADDRESS);
                    callStackFrom.Add((uint)RESET_ADDRESS);
                    callStackTo.Add(programCounter);
                    SetFlag_NotUsed();
                    cyclesSpent = 6;
                    totalCyclesSpent = cyclesSpent;
                    state = CPU_STATE_ACTIVE; // Allow the CPU to run after resetting
                    break;

                case CPU_STATE_NMI:
                    // Pushes the return address high byte first, then the low byte, then the
                    // status with Break cleared, which is the reverse of the order RTI pulls. With
                    // stackPointer 0xFF the bytes land at 0x01FF, 0x01FE and 0x01FD, and the
                    // pointer ends at 0xFC.
                    Stack_Push((byte)(programCounter / 0x100));
                    Stack_Push((byte)(programCounter % 0x100));
                    ClearFlag_Break();
                    Stack_Push(statusRegister);
                    // IRQ-disable is set only after the status push, so the saved copy keeps the
                    // interrupted code's flag and RTI restores it.
                    SetFlag_InterruptDisable();
                    programCounter = memory.ReadWord(NMI_ADDRESS);
                    cyclesSpent = 7;
                    totalCyclesSpent += cyclesSpent;
                    state = CPU_STATE_ACTIVE;
                    break;

                case CPU_STATE_INTERRUPT:
                    // When CLI armed the delay, this entry is spent disarming it. The IRQ bit was
                    // already removed from pendingState above, so the interrupt is not taken later
                    // unless ChangeState posts it again.
                    if (delayInterrupt)
                    {
                        delayInterrupt = false;
                    }
                    else
                    {
                        Stack_Push((byte)(programCounter / 0x100));
                        Stack_Push((byte)(programCounter % 0x100));
                        ClearFlag_Break();
                        Stack_Push(statusRegister);
                        SetFlag_InterruptDisable();
                        programCounter = memory.ReadWord(IRQ_ADDRESS);
                    }

                    // Both paths charge 7 cycles, including the one that skipped the push and the
                    // vector jump.
                    cyclesSpent = 7;
                    totalCyclesSpent += cyclesSpent;
                    state = CPU_STATE_ACTIVE;
                    break;

                case CPU_STATE_BREAK:
                    // Halted: time still advances by one cycle per call, so callers that count
                    // cycles keep moving while no instruction runs.
                    cyclesSpent = 1;
                    totalCyclesSpent += cyclesSpent;
                    break;

                default: // CPU_STATE_ACTIVE
                    // An opcode with no case below leaves programCounter and cyclesSpent
                    // untouched. The next call then reads the same byte again, and
                    // totalCyclesSpent grows by the previous step's cost each time.
                    int opcode = memory.ReadByte((uint)programCounter);

                    switch (opcode)
                    {
                        // Encodings that behave alike here share one handler: 0x0B and 0x2B both
                        // run AAC, and the same grouping covers the DOP, NOP, SBC and TOP aliases
                        // further down.
                        case 0x0B:
                        case 0x2B:
                            AAC_Immediate();
                            break;

                        case 0x87:
                            AAX_ZeroPage();
                            break;

                        case 0x97:
                            AAX_ZeroPageIndexed();
                            break;

                        case 0x8F:
                            AAX_Absolute();
                            break;

                        case 0x83:
                            AAX_IndexedIndirect();
                            break;

                        case 0x69:
                            ADC_Immediate();
                            break;

                        case 0x65:
                            ADC_ZeroPage();
                            break;

                        case 0x75:
                            ADC_ZeroPageIndexed();
                            break;

                        case 0x6D:
                            ADC_Absolute();
                            break;

                        case 0x7D:
                            ADC_AbsoluteIndexedX();
                            break;

                        case 0x79:
                            ADC_AbsoluteIndexedY();
                            break;

                        case 0x61:
                            ADC_IndexedIndirect();
                            break;

                        case 0x71:
                            ADC_IndirectIndexed();
                            break;

                        case 0x29:
                            AND_Immediate();
                            break;

                        case 0x25:
                            AND_ZeroPage();
                            break;

                        case 0x35:
                            AND_ZeroPageIndexed();
                            break;

                        case 0x2D:
                            AND_Absolute();
                            break;

                        case 0x3D:
                            AND_AbsoluteIndexedX();
                            break;

                        case 0x39:
                            AND_AbsoluteIndexedY();
                            break;

                        case 0x21:
                            AND_IndexedIndirect();
                            break;

                        case 0x31:
                            AND_IndirectIndexed();
                            break;

                        case 0x6B:
                            ARR_Immediate();
                            break;

                        case 0x0A:
                            ASL_Accumulator();
                            break;

                        case 0x06:
                            ASL_ZeroPage();
                            break;

                        case 0x16:
                            ASL_ZeroPageIndexed();
                            break;

                        case 0x0E:
                            ASL_Absolute();
                            break;

                        case 0x1E:
                            ASL_AbsoluteIndexed();
                            break;

                        case 0x4B:
                            ASR_Immediate();
                            break;

                        case 0x9F:
                            AXA_AbsoluteIndexedY();
                            break;

                        case 0x93:
                            AXA_IndirectIndexed();
                            break;

                        case 0xCB:
                            AXS_Immediate();
                            break;

                        // Each branch opcode tests one status flag; its handler either calls
                        // Branch or steps over the two-byte instruction.
                        case 0x90:
                            BCC();
                            break;

                        case 0xB0:
                            BCS();
                            break;

                        case 0xF0:
                            BEQ();
                            break;

                        case 0x24:
                            BIT_ZeroPage();
                            break;

                        case 0x2C:
                            BIT_Absolute();
                            break;

                        case 0x30:
                            BMI();
                            break;

                        case 0xD0:
                            BNE();
                            break;

                        case 0x10:
                            BPL();
                            break;

                        // BRK goes through the IRQ vector whatever the IRQ-disable flag says,
                        // since that flag is consulted only in ChangeState.
                        case 0x00:
                            BRK();
                            break;

                        case 0x50:
                            BVC();
                            break;

                        case 0x70:
                            BVS();
                            break;

                        case 0x18:
                            CLC();
                            break;

                        case 0xD8:
                            CLD();
                            break;

                        case 0x58:
                            CLI();
                            break;

                        case 0xB8:
                            CLV();
                            break;

                        case 0xC9:
                            CMP_Immediate();
                            break;

                        case 0xC5:
                            CMP_ZeroPage();
                            break;

                        case 0xD5:
                            CMP_ZeroPageIndexed();
                            break;

                        case 0xCD:
                            CMP_Absolute();
                            break;

                        case 0xDD:
                            CMP_AbsoluteIndexedX();
                            break;

                        case 0xD9:
                            CMP_AbsoluteIndexedY();
                            break;

                        case 0xC1:
                            CMP_IndexedIndirect();
                            break;

                        case 0xD1:
                            CMP_IndirectIndexed();
                            break;

                        case 0xE0:
                            CPX_Immediate();
                            break;

                        case 0xE4:
                            CPX_ZeroPage();
                            break;

                        case 0xEC:
                            CPX_Absolute();
                            break;

                        case 0xC0:
                            CPY_Immediate();
                            break;

                        case 0xC4:
                            CPY_ZeroPage();
                            break;

                        case 0xCC:
                            CPY_Absolute();
                            break;

                        case 0xC6:
                            DEC_ZeroPage();
                            break;

                        case 0xD6:
                            DEC_ZeroPageIndexed();
                            break;

                        case 0xCE:
                            DEC_Absolute();
                            break;

                        case 0xDE:
                            DEC_AbsoluteIndexed();
                            break;

                        case 0xCA:
                            DEX();
                            break;

                        case 0x88:
                            DEY();
                            break;

                        case 0xC7:
                            DCM_ZeroPage();
                            break;

                        case 0xD7:
                            DCM_ZeroPageIndexed();
                            break;

                        case 0xCF:
                            DCM_Absolute();
                            break;

                        case 0xDF:
                            DCM_AbsoluteIndexedX();
                            break;

                        case 0xDB:
                            DCM_AbsoluteIndexedY();
                            break;

                        case 0xC3:
                            DCM_IndexedIndirect();
                            break;

                        case 0xD3:
                            DCM_IndirectIndexed();
                            break;

                        // These encodings only skip an operand byte; the three DOP handlers differ
                        // only in whether they charge 2, 3 or 4 cycles.
                        case 0x80:
                        case 0x82:
                        case 0x89:
                        case 0xC2:
                        case 0xE2:
                            DOP_Immediate();
                            break;

                        case 0x04:
                        case 0x44:
                        case 0x64:
                            DOP_ZeroPage();
                            break;

                        case 0x14:
                        case 0x34:
                        case 0x54:
                        case 0x74:
                        case 0xd4:
                        case 0xf4:
                            DOP_ZeroPageIndexed();
                            break;

                        case 0x49:
                            EOR_Immediate();
                            break;

                        case 0x45:
                            EOR_ZeroPage();
                            break;

                        case 0x55:
                            EOR_ZeroPageIndexed();
                            break;

                        case 0x4D:
                            EOR_Absolute();
                            break;

                        case 0x5D:
                            EOR_AbsoluteIndexedX();
                            break;

                        case 0x59:
                            EOR_AbsoluteIndexedY();
                            break;

                        case 0x41:
                            EOR_IndexedIndirect();
                            break;

                        case 0x51:
                            EOR_IndirectIndexed();
                            break;

                        case 0xE6:
                            INC_ZeroPage();
                            break;

                        case 0xF6:
                            INC_ZeroPageIndexed();
                            break;

                        case 0xEE:
                            INC_Absolute();
                            break;

                        case 0xFE:
                            INC_AbsoluteIndexed();
                            break;

                        case 0xE8:
                            INX();
                            break;

                        case 0xC8:
                            INY();
                            break;

                        case 0xE7:
                            ISC_ZeroPage();
                            break;

                        case 0xF7:
                            ISC_ZeroPageIndexed();
                            break;

                        case 0xEF:
                            ISC_Absolute();
                            break;

                        case 0xFF:
                            ISC_AbsoluteIndexedX();
                            break;

                        case 0xFB:
                            ISC_AbsoluteIndexedY();
                            break;

                        case 0xE3:
                            ISC_IndexedIndirect();
                            break;

                        case 0xF3:
                            ISC_IndirectIndexed();
                            break;

                        // JMP absolute and JSR consult device.Check_SubroutineCall before
                        // transferring control, so a device can take a routine over; JMP indirect
                        // does not ask.
                        case 0x4C:
                            JMP_Absolute();
                            break;

                        case 0x6C:
                            JMP_Indirect();
                            break;

                        case 0x20:
                            JSR();
                            break;

                        case 0xA9:
                            LDA_Immediate();
                            break;

                        case 0xA5:
                            LDA_ZeroPage();
                            break;

                        case 0xB5:
                            LDA_ZeroPageIndexed();
                            break;

                        case 0xAD:
                            LDA_Absolute();
                            break;

                        case 0xBD:
                            LDA_AbsoluteIndexedX();
                            break;

                        case 0xB9:
                            LDA_AbsoluteIndexedY();
                            break;

                        case 0xA1:
                            LDA_IndexedIndirect();
                            break;

                        case 0xB1:
                            LDA_IndirectIndexed();
                            break;

                        case 0xA2:
                            LDX_Immediate();
                            break;

                        case 0xA6:
                            LDX_ZeroPage();
                            break;

                        case 0xB6:
                            LDX_ZeroPageIndexed();
                            break;

                        case 0xAE:
                            LDX_Absolute();
                            break;

                        case 0xBE:
                            LDX_AbsoluteIndexed();
                            break;

                        case 0xA0:
                            LDY_Immediate();
                            break;

                        case 0xA4:
                            LDY_ZeroPage();
                            break;

                        case 0xB4:
                            LDY_ZeroPageIndexed();
                            break;

                        case 0xAC:
                            LDY_Absolute();
                            break;

                        case 0xBC:
                            LDY_AbsoluteIndexed();
                            break;

                        case 0xBB:
                            LAS_AbsoluteIndexedY();
                            break;

                        case 0xAB:
                            LAX_Immediate();
                            break;

                        case 0xA7:
                            LAX_ZeroPage();
                            break;

                        case 0xB7:
                            LAX_ZeroPageIndexed();
                            break;

                        case 0xAF:
                            LAX_Absolute();
                            break;

                        case 0xBF:
                            LAX_AbsoluteIndexed();
                            break;

                        case 0xA3:
                            LAX_IndexedIndirect();
                            break;

                        case 0xB3:
                            LAX_IndirectIndexed();
                            break;

                        case 0x4A:
                            LSR_Accumulator();
                            break;

                        case 0x46:
                            LSR_ZeroPage();
                            break;

                        case 0x56:
                            LSR_ZeroPageIndexed();
                            break;

                        case 0x4E:
                            LSR_Absolute();
                            break;

                        case 0x5E:
                            LSR_AbsoluteIndexed();
                            break;

                        // All seven one-byte no-op encodings share NOP, which charges 2 cycles.
                        case 0x1A:
                        case 0x3A:
                        case 0x5A:
                        case 0x7A:
                        case 0xDA:
                        case 0xEA:
                        case 0xFA:
                            NOP();
                            break;

                        case 0x09:
                            ORA_Immediate();
                            break;

                        case 0x05:
                            ORA_ZeroPage();
                            break;

                        case 0x15:
                            ORA_ZeroPageIndexed();
                            break;

                        case 0x0D:
                            ORA_Absolute();
                            break;

                        case 0x1D:
                            ORA_AbsoluteIndexedX();
                            break;

                        case 0x19:
                            ORA_AbsoluteIndexedY();
                            break;

                        case 0x01:
                            ORA_IndexedIndirect();
                            break;

                        case 0x11:
                            ORA_IndirectIndexed();
                            break;

                        case 0x48:
                            PHA();
                            break;

                        case 0x08:
                            PHP();
                            break;

                        case 0x68:
                            PLA();
                            break;

                        case 0x28:
                            PLP();
                            break;

                        case 0x27:
                            RLA_ZeroPage();
                            break;

                        case 0x37:
                            RLA_ZeroPageIndexed();
                            break;

                        case 0x2F:
                            RLA_Absolute();
                            break;

                        case 0x3F:
                            RLA_AbsoluteIndexedX();
                            break;

                        case 0x3B:
                            RLA_AbsoluteIndexedY();
                            break;

                        case 0x23:
                            RLA_IndexedIndirect();
                            break;

                        case 0x33:
                            RLA_IndirectIndexed();
                            break;

                        case 0x2A:
                            ROL_Accumulator();
                            break;

                        case 0x26:
                            ROL_ZeroPage();
                            break;

                        case 0x36:
                            ROL_ZeroPageIndexed();
                            break;

                        case 0x2E:
                            ROL_Absolute();
                            break;

                        case 0x3E:
                            ROL_AbsoluteIndexed();
                            break;

                        case 0x6A:
                            ROR_Accumulator();
                            break;

                        case 0x66:
                            ROR_ZeroPage();
                            break;

                        case 0x76:
                            ROR_ZeroPageIndexed();
                            break;

                        case 0x6E:
                            ROR_Absolute();
                            break;

                        case 0x7E:
                            ROR_AbsoluteIndexed();
                            break;

                        case 0x67:
                            RRA_ZeroPage();
                            break;

                        case 0x77:
                            RRA_ZeroPageIndexed();
                            break;

                        case 0x6F:
                            RRA_Absolute();
                            break;

                        case 0x7F:
                            RRA_AbsoluteIndexedX();
                            break;

                        case 0x7B:
                            RRA_AbsoluteIndexedY();
                            break;

                        case 0x63:
                            RRA_IndexedIndirect();
                            break;

                        case 0x73:
                            RRA_IndirectIndexed();
                            break;

                        // RTI and RTS both pull the return address low byte first; only RTS adds 1
                        // to it and notifies the device.
                        case 0x40:
                            RTI();
                            break;

                        case 0x60:
                            RTS();
                            break;

                        // 0xEB runs the same immediate subtraction as 0xE9.
                        case 0xe9:
                        case 0xeb:
                            SBC_Immediate();
                            break;

                        case 0xe5:
                            SBC_ZeroPage();
                            break;

                        case 0xf5:
                            SBC_ZeroPageIndexed();
                            break;

                        case 0xed:
                            SBC_Absolute();
                            break;

                        case 0xfd:
                            SBC_AbsoluteIndexedX();
                            break;

                        case 0xf9:
                            SBC_AbsoluteIndexedY();
                            break;

                        case 0xe1:
                            SBC_IndexedIndirect();
                            break;

                        case 0xf1:
                            SBC_IndirectIndexed();
                            break;

                        case 0x38:
                            SEC();
                            break;

                        case 0xF8:
                            SED();
                            break;

                        case 0x78:
                            SEI();
                            break;

                        case 0x07:
                            SLO_ZeroPage();
                            break;

                        case 0x17:
                            SLO_ZeroPageIndexed();
                            break;

                        case 0x0f:
                            SLO_Absolute();
                            break;

                        case 0x1f:
                            SLO_AbsoluteIndexedX();
                            break;

                        case 0x1b:
                            SLO_AbsoluteIndexedY();
                            break;

                        case 0x03:
                            SLO_IndexedIndirect();
                            break;

                        case 0x13:
                            SLO_IndirectIndexed();
                            break;

                        case 0x47:
                            SRE_ZeroPage();
                            break;

                        case 0x57:
                            SRE_ZeroPageIndexed();
                            break;

                        case 0x4f:
                            SRE_Absolute();
                            break;

                        case 0x5f:
                            SRE_AbsoluteIndexedX();
                            break;

                        case 0x5b:
                            SRE_AbsoluteIndexedY();
                            break;

                        case 0x43:
                            SRE_IndexedIndirect();
                            break;

                        case 0x53:
                            SRE_IndirectIndexed();
                            break;

                        case 0x85:
                            STA_ZeroPage();
                            break;

                        case 0x95:
                            STA_ZeroPageIndexed();
                            break;

                        case 0x8D:
                            STA_Absolute();
                            break;

                        case 0x9D:
                            STA_AbsoluteIndexedX();
                            break;

                        case 0x99:
                            STA_AbsoluteIndexedY();
                            break;

                        case 0x81:
                            STA_IndexedIndirect();
                            break;

                        case 0x91:
                            STA_IndirectIndexed();
                            break;

                        case 0x86:
                            STX_ZeroPage();
                            break;

                        case 0x96:
                            STX_ZeroPageIndexed();
                            break;

                        case 0x8E:
                            STX_Absolute();
                            break;

                        case 0x84:
                            STY_ZeroPage();
                            break;

                        case 0x94:
                            STY_ZeroPageIndexed();
                            break;

                        case 0x8C:
                            STY_Absolute();
                            break;

                        case 0x9E:
                            SXA_AbsoluteIndexedY();
                            break;

                        case 0x9C:
                            SYA_AbsoluteIndexedX();
                            break;

                        case 0xAA:
                            TAX();
                            break;

                        case 0xA8:
                            TAY();
                            break;

                        case 0xBA:
                            TSX();
                            break;

                        case 0x8A:
                            TXA();
                            break;

                        case 0x9A:
                            TXS();
                            break;

                        case 0x98:
                            TYA();
                            break;

                        // The TOP variants skip a two-byte operand. Their handlers resolve the
                        // operand address and pass it to memory.WriteByte_Fake, changing no
                        // register or flag.
                        case 0x0C:
                            TOP_Absolute();
                            break;

                        case 0x1C:
                        case 0x3C:
                        case 0x5C:
                        case 0x7C:
                        case 0xdc:
                        case 0xfc:
                            TOP_AbsoluteIndexedX();
                            break;

                        // XAA copies X into A before ANDing with the operand, so A's previous
                        // value does not affect the result.
                        case 0x8B:
                            XAA_Immediate();
                            break;
                    }

                    // Added after the handler, so branch and page-crossing extras are included.
                    // The interrupt and halt cases add their own cost, and the reset case
                    // overwrites the total.
                    totalCyclesSpent += cyclesSpent;
                    break;
            }

            return true;
        }

        ////////////////////////
        // Instruction implementations

        private void AAC_Immediate()
        {
            // AND sets sign from the new accumulator, and carry is then copied from that sign bit.
            // A=0xF0 with operand 0x81 gives 0x80, so sign and carry are both set.
            AND(memory.ReadByte(programCounter + 1));
            if (GetFlag_Sign())
                SetFlag_Carry();
            else
                ClearFlag_Carry();
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void AAX_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                AND(registerX);
            else
                AND(memory.ReadByte_Mapped(address));

            memory.WriteByte_Mapped(address, accumulator);
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void AAX_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerY);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                AND(registerX);
            else
                AND(memory.ReadByte_Mapped(address));

            memory.WriteByte_Mapped(address, accumulator);
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void AAX_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                AND(registerX);
            else
                AND(memory.ReadByte_Mapped(address));

            memory.WriteByte_Mapped(address, accumulator);
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void AAX_IndexedIndirect()
        {
            // The address used is the target that the indirect pointer holds.
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                AND(registerX);
            else
                AND(memory.ReadByte_Mapped(address));

            memory.WriteByte_Mapped(address, accumulator);
            programCounter += 2;
            cyclesSpent = 6;
        }

        /// <summary>
        /// In these read handlers the immediate form reads its operand straight after the opcode
        /// with memory.ReadByte. The other modes first build an address and read it with
        /// memory.ReadByte_Mapped.
        /// </summary>
        private void ADC_Immediate()
        {
            ADC(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void ADC_ZeroPage()
        {
            // Fixed costs by mode for these reads: 2 for immediate, 3 for zero page, 4 for zero
            // page indexed or absolute, and 6 for pre-indexed indirect.
            ADC(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void ADC_ZeroPageIndexed()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void ADC_Absolute()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        /// <summary>
        /// The extra cycle comes from memory.pageBoundryCrossed, read after Address_AbsoluteIndexed
        /// in this same method. The cost is 4 plus that field, so 5 when it holds 1; the same
        /// pattern appears in every read-only indexed handler.
        /// </summary>
        private void ADC_AbsoluteIndexedX()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void ADC_AbsoluteIndexedY()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void ADC_IndexedIndirect()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        /// <summary>
        /// Post-indexed indirect reads cost 5 plus the crossing value, while the pre-indexed form
        /// above costs a flat 6.
        /// </summary>
        private void ADC_IndirectIndexed()
        {
            ADC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void AND_Immediate()
        {
            AND(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void AND_ZeroPage()
        {
            AND(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void AND_ZeroPageIndexed()
        {
            AND(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void AND_Absolute()
        {
            AND(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void AND_AbsoluteIndexedX()
        {
            AND(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void AND_AbsoluteIndexedY()
        {
            AND(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void AND_IndexedIndirect()
        {
            AND(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void AND_IndirectIndexed()
        {
            AND(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void ARR_Immediate()
        {
            AND(memory.ReadByte(programCounter + 1));
            // ROR shifts the carry held on entry into bit 7, so ARR's result depends on the carry
            // left by the previous instruction.
            accumulator = ROR(accumulator);

            // bit6 holds the 0x20 test and bit5 the 0x40 test. Across the four cases, carry ends
            // equal to the 0x40 bit and overflow to the 0x40 bit XOR the 0x20 bit. With A=0xFF,
            // operand 0xC0 and carry clear, AND gives 0xC0 and ROR gives 0x60. Both bits are then
            // set, so carry becomes 1 and overflow 0.
            bool bit6 = ((accumulator & 0x20) == 0x20);
            bool bit5 = ((accumulator & 0x40) == 0x40);

            if (bit6 && bit5)
            {
                SetFlag_Carry();
                ClearFlag_Overflow();
            }
            else if (bit6 && !bit5)
            {
                ClearFlag_Carry();
                SetFlag_Overflow();
            }
            else if (!bit6 && bit5)
            {
                SetFlag_Carry();
                SetFlag_Overflow();
            }
            else
            {
                ClearFlag_Carry();
                ClearFlag_Overflow();
            }

            programCounter += 2;
            cyclesSpent = 2;
        }

        private void ASL_Accumulator()
        {
            accumulator = ASL(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void ASL_ZeroPage()
        {
            // Read-modify-write: the address helper runs once, and the shifted byte is written
            // back to the same resolved address it was read from.
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, ASL(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void ASL_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ASL(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void ASL_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, ASL(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void ASL_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ASL(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            // Read-modify-write indexed forms charge a flat 7, with no page-crossing term, unlike
            // the read-only indexed handlers.
            cyclesSpent = 7;
        }

        private void ASR_Immediate()
        {
            // ANDs with the operand, then LSR moves bit 0 of the masked value into carry. A=0x07
            // with operand 0x05 gives 0x05, then 0x02 with carry set.
            AND(memory.ReadByte(programCounter + 1));
            accumulator = LSR(accumulator);
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void AXA_AbsoluteIndexedY()
        {
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY), (byte)(accumulator & registerX & 0x07));
            programCounter += 3;
            cyclesSpent = 5;
        }

        private void AXA_IndirectIndexed()
        {
            registerX &= accumulator;
            registerX &= 0x07;
            memory.WriteByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY), (byte)(accumulator & registerX & 0x07));

            programCounter += 2;
            cyclesSpent = 6;
        }

        private void AXS_Immediate()
        {
            // Subtracts in uint, so a negative difference wraps to a huge value. With X AND A =
            // 0x10, operand 0x05 gives 0x0B and carry set. Operand 0x20 wraps instead, leaving
            // X=0xF0 with sign set and carry clear.
            uint s = (uint)((uint)registerX & (uint)accumulator) - (uint)memory.ReadByte(programCounter + 1);
            registerX = (byte)s;
            SetFlag_SignZero(registerX);

            // STACK_START equals 0x100 and serves here as the no-borrow limit: any result below it
            // means the subtraction stayed non-negative.
            if (s < STACK_START)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            programCounter += 2;
            cyclesSpent = 2;
        }

        private void BCC()
        {
            // Taken branches cost 3, or 4 when Branch reports a new page. Untaken ones cost 2 and
            // step over the opcode and its offset byte.
            if ((statusRegister & FLAG_CARRY) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1u));
                // Branch has already moved programCounter, so this only charges cycles from
                // branchToDifferentPage, which Branch set just before.
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BCS()
        {
            if ((statusRegister & FLAG_CARRY) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1u));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BEQ()
        {
            if ((statusRegister & FLAG_ZERO) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1u));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BIT_ZeroPage()
        {
            // BIT leaves A unchanged; it only sets sign, overflow and zero from the memory byte
            // and A.
            BIT(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void BIT_Absolute()
        {
            BIT(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void BMI()
        {
            // BMI and BPL test sign, BVC and BVS test overflow, BEQ and BNE test zero, and BCC and
            // BCS test carry; every taken path goes through Branch.
            if ((statusRegister & FLAG_SIGN) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BNE()
        {
            if ((statusRegister & FLAG_ZERO) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BPL()
        {
            if ((statusRegister & FLAG_SIGN) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BRK()
        {
            // programCounter + 2 is pushed, so RTI resumes two bytes after the BRK opcode: BRK at
            // 0x0600 pushes 0x0602.
            programCounter += 2;
            Stack_Push((byte)(programCounter / 0x100));
            Stack_Push((byte)(programCounter % 0x100));
            // Break is set before the status push, so the saved byte marks a software break, while
            // the NMI and IRQ entries in Run clear it. The live register keeps Break set
            // afterwards.
            SetFlag_Break();
            Stack_Push(statusRegister);
            SetFlag_InterruptDisable();
            programCounter = memory.ReadWord(IRQ_ADDRESS);
            cyclesSpent = 7;
        }

        private void BVC()
        {
            if ((statusRegister & FLAG_OVERFLOW) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void BVS()
        {
            if ((statusRegister & FLAG_OVERFLOW) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2 + (branchToDifferentPage ? 2 : 1);
            }
            else
            {
                programCounter += 2;
                cyclesSpent = 2;
            }
        }

        private void CLC()
        {
            ClearFlag_Carry();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void CLD()
        {
            ClearFlag_Decimal();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void CLI()
        {
            // Clearing the flag lets ChangeState accept IRQ requests again. With delayedInterrupts
            // on, the next interrupt entry in Run is swallowed by delayInterrupt instead.
            ClearFlag_InterruptDisable();

            if (delayedInterrupts)
                delayInterrupt = true;

            programCounter += 1;
            cyclesSpent = 2;
        }

        private void CLV()
        {
            ClearFlag_Overflow();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void CMP_Immediate()
        {
            CMP(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void CMP_ZeroPage()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void CMP_ZeroPageIndexed()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void CMP_Absolute()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void CMP_AbsoluteIndexedX()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void CMP_AbsoluteIndexedY()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void CMP_IndexedIndirect()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void CMP_IndirectIndexed()
        {
            CMP(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void CPX_Immediate()
        {
            CPX(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void CPX_ZeroPage()
        {
            CPX(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void CPX_Absolute()
        {
            CPX(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void CPY_Immediate()
        {
            CPY(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void CPY_ZeroPage()
        {
            CPY(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void CPY_Absolute()
        {
            CPY(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void DEC_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, DEC(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void DEC_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte(address, DEC(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void DEC_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, DEC(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void DEC_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, DEC(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 7;
        }

        private byte DEC(byte value)
        {
            // Byte arithmetic wraps, so 0x00 becomes 0xFF with sign set and zero clear; the caller
            // writes the returned value back.
            value--;
            SetFlag_SignZero((byte)value);
            return value;
        }

        private void DEX()
        {
            // X wraps from 0x00 to 0xFF the same way. The register increments and transfers also
            // set sign and zero from the new value.
            registerX--;
            SetFlag_SignZero(registerX);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void DEY()
        {
            registerY--;
            SetFlag_SignZero(registerY);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private byte DCM(byte value)
        {
            // Flags come from comparing A with the decremented value, not from the value alone.
            // A=0x05 with memory 0x06 stores 0x05 and sets carry and zero.
            value--;
            CMP(value);

            return value;
        }

        private void DCM_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);

            memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void DCM_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);

            // With fixUndocumentedInstructions the result is written with WriteByte_Mapped,
            // otherwise with WriteByte; either way it goes to the same address.
            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 2;
            cyclesSpent = 6;
        }

        private void DCM_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 3;
            cyclesSpent = 6;
        }

        private void DCM_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 3;
            // The indexed DCM forms add memory.pageBoundryCrossed on top of 7, and the
            // post-indexed form adds it on top of 8.
            cyclesSpent = 7 + memory.pageBoundryCrossed;
        }

        private void DCM_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 3;
            cyclesSpent = 7 + memory.pageBoundryCrossed;
        }

        private void DCM_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 2;
            // Pre-indexed DCM costs a flat 8 cycles.
            cyclesSpent = 8;
        }

        private void DCM_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);

            if (fixUndocumentedInstructions) // Vic 20 and C64
                memory.WriteByte_Mapped(address, DCM(memory.ReadByte_Mapped(address)));
            else
                memory.WriteByte(address, DCM(memory.ReadByte_Mapped(address)));

            programCounter += 2;
            cyclesSpent = 8 + memory.pageBoundryCrossed;
        }

        private void DOP_Immediate()
        {
            // The operand byte is skipped without being read.
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void DOP_ZeroPage()
        {
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void DOP_ZeroPageIndexed()
        {
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void EOR_Immediate()
        {
            EOR(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void EOR_ZeroPage()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void EOR_ZeroPageIndexed()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void EOR_Absolute()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void EOR_AbsoluteIndexedX()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void EOR_AbsoluteIndexedY()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void EOR_IndexedIndirect()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void EOR_IndirectIndexed()
        {
            EOR(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void ISC_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            // t is written back before SBC, so memory holds the incremented byte whatever the
            // subtraction does.
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            // SBC overwrites INC's sign and zero results, and the carry from before the increment
            // becomes the borrow input. Memory 0x0F, A=0x20 and carry set give memory 0x10, A=0x10
            // and carry set.
            SBC(t);
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void ISC_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void ISC_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void ISC_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void ISC_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void ISC_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void ISC_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);
            byte t = INC(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            SBC(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void INC_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, INC(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void INC_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, INC(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void INC_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, INC(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void INC_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, INC(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 7;
        }

        private byte INC(byte value)
        {
            // Wraps 0xFF to 0x00, which sets zero and clears sign.
            value++;
            SetFlag_SignZero((byte)value);
            return value;
        }

        private void INX()
        {
            registerX++;
            SetFlag_SignZero(registerX);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void INY()
        {
            registerY++;
            SetFlag_SignZero(registerY);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void JMP_Absolute()
        {
            ushort tmpProgramCounter = programCounter;
            // The jump is applied first, so the device is asked about the actual target address.
            programCounter = (ushort)memory.Address_Absolute(programCounter + 1);

            // Ask the device about subroutine call overrides (only doing this for JMP, not JSR)
            int newLocation = device.Check_SubroutineCall((ushort)programCounter);
            // A positive answer undoes the jump, resumes after the three-byte JMP and charges 3
            // plus the returned count. Zero or a negative answer keeps the jump at 3 cycles.
            if (newLocation > 0)
            {
                programCounter = (ushort)(tmpProgramCounter + 3);
                cyclesSpent = 3 + newLocation;
            }
            else 
            {
                cyclesSpent = 3;
            }
        }

        private void JMP_Indirect()
        {
            // Resolved through memory.Address_IndirectWithinPage. This path has no device check
            // and costs 5 cycles.
            programCounter = (ushort)memory.Address_IndirectWithinPage(programCounter + 1);
            cyclesSpent = 5;
        }

        private void JSR()
        {
            // The target is read before anything is pushed, so a device override can skip the call
            // without touching the stack.
            ushort newAddress = (ushort)memory.Address_Absolute(programCounter + 1);

            // Ask the device about subroutine call overrides
            int newLocation = device.Check_SubroutineCall(newAddress);
            if (newLocation > 0)
            {
                // A positive answer means the device took the call over: execution continues after
                // the JSR with nothing pushed, charged 12 plus the returned count.
                programCounter += 3;
                cyclesSpent = 12 + newLocation;
            }
            else if (newLocation < 0) // Stop already in the subroutine
            {
                // Returns with programCounter still on this JSR and cyclesSpent unchanged. Run
                // then adds the previous step's cost, and the next call meets the same JSR again.
                return;
            }
            else { 
                // Pushes programCounter + 2, the JSR's last byte, high byte first, and RTS adds 1
                // after pulling. JSR at 0x1000 pushes 0x1002, and RTS resumes at 0x1003.
                Stack_Push((byte)((uint)(programCounter + 2) / 0x100));
                Stack_Push((byte)((uint)(programCounter + 2) % 0x100));
                programCounter = newAddress;
                cyclesSpent = 6;
            }
        }

        // This is a special call, only to be used by the debugger interface
        public void JSR(ushort address)
        {
            // Pushes programCounter - 1 so that a later RTS, which adds 1, resumes exactly at the
            // address that was current when the debugger made the call: PC 0x2000 pushes 0x1FFF.
            // No cycles are charged and no device check is made.
            Stack_Push((byte)((uint)(programCounter - 1) / 0x100));
            Stack_Push((byte)((uint)(programCounter - 1) % 0x100));
            programCounter = address;
        }

        private void LDA_Immediate()
        {
            LDA(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void LDA_ZeroPage()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void LDA_ZeroPageIndexed()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void LDA_Absolute()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void LDA_AbsoluteIndexedX()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LDA_AbsoluteIndexedY()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LDA_IndexedIndirect()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void LDA_IndirectIndexed()
        {
            LDA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void LDX_Immediate()
        {
            LDX(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void LDX_ZeroPage()
        {
            LDX(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void LDX_ZeroPageIndexed()
        {
            // LDX's indexed forms use Y, as do those of LAX and STX, since X is their destination
            // or source.
            LDX(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void LDX_Absolute()
        {
            LDX(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void LDX_AbsoluteIndexed()
        {
            LDX(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LDY_Immediate()
        {
            LDY(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void LDY_ZeroPage()
        {
            LDY(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void LDY_ZeroPageIndexed()
        {
            LDY(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void LDY_Absolute()
        {
            LDY(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void LDY_AbsoluteIndexed()
        {
            LDY(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LAS_AbsoluteIndexedY()
        {
            // Reads once, ANDs the byte with stackPointer and copies the result to A, X and
            // stackPointer; unlike the other loads it sets no flags.
            byte value = memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY));

            value &= stackPointer;
            accumulator = value;
            registerX = value;
            stackPointer = value;

            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LAX_Immediate()
        {
            // Immediate LAX ANDs the operand into the current accumulator before copying it to X,
            // while the memory forms load the byte directly through LAX. A=0xF0 with operand 0x3C
            // gives A=X=0x30.
            accumulator &= memory.ReadByte(programCounter + 1);
            registerX = accumulator;
            SetFlag_SignZero(accumulator);
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void LAX_ZeroPage()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void LAX_ZeroPageIndexed()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void LAX_Absolute()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void LAX_AbsoluteIndexed()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void LAX_IndexedIndirect()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void LAX_IndirectIndexed()
        {
            LAX(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void LSR_Accumulator()
        {
            accumulator = LSR(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void LSR_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, LSR(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void LSR_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, LSR(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void LSR_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, LSR(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void LSR_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, LSR(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void NOP()
        {
            // Used for all seven one-byte no-op encodings; only programCounter and cyclesSpent
            // change.
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void ORA_Immediate()
        {
            ORA(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void ORA_ZeroPage()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void ORA_ZeroPageIndexed()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void ORA_Absolute()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void ORA_AbsoluteIndexedX()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void ORA_AbsoluteIndexedY()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void ORA_IndexedIndirect()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void ORA_IndirectIndexed()
        {
            ORA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void PHA()
        {
            Stack_Push(accumulator);
            programCounter += 1;
            cyclesSpent = 3;
        }

        private void PHP()
        {
            // Pushes statusRegister exactly as it is, without forcing the Break bit.
            Stack_Push(statusRegister);
            programCounter += 1;
            cyclesSpent = 3;
        }

        private void PLA()
        {
            // Flags follow the pulled byte: pulling 0x00 sets zero and clears sign.
            accumulator = Stack_Pull();
            SetFlag_SignZero(accumulator);
            programCounter += 1;
            cyclesSpent = 4;
        }

        private void PLP()
        {
            // Replaces all eight bits, including Break and the 0x20 bit. It does not arm
            // delayInterrupt, even when this clears IRQ-disable.
            statusRegister = Stack_Pull();
            programCounter += 1;
            cyclesSpent = 4;
        }

        private void ROL_Accumulator()
        {
            accumulator = ROL(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void ROL_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, ROL(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void ROL_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ROL(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void ROL_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, ROL(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void ROL_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ROL(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void ROR_Accumulator()
        {
            accumulator = ROR(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void ROR_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(address, ROR(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void ROR_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ROR(memory.ReadByte_Mapped(address)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void ROR_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(address, ROR(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void ROR_AbsoluteIndexed()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(address, ROR(memory.ReadByte_Mapped(address)));
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void RLA_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            // ROL takes the carry held on entry into bit 0 and leaves old bit 7 in carry. AND then
            // changes only A, sign and zero, so that carry survives.
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void RLA_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void RLA_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void RLA_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void RLA_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void RLA_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void RLA_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);
            byte t = ROL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            AND(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void RRA_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            // ROR leaves old bit 0 in carry, and ADC adds it. Memory 0x03, A=0x10 and carry clear
            // give memory 0x01 with carry 1, then A = 0x10 + 0x01 + 1 = 0x12.
            ADC(t);
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void RRA_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void RRA_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void RRA_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void RRA_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void RRA_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void RRA_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);
            byte t = ROR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ADC(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void RTI()
        {
            // Status comes off first because interrupts and BRK push it last.
            statusRegister = Stack_Pull();
            // C# evaluates the operands of + left to right, so the first pull is the low byte and
            // the second the high byte. No 1 is added, unlike RTS.
            programCounter = (ushort)(Stack_Pull() + Stack_Pull() * 0x100);
            cyclesSpent = 6;
        }

        // RTS - used by the debugger to detect returning from a subroutine
        public void RTS()
        {
            // Same left-to-right pull as RTI, then 1 is added because JSR pushed the address of
            // its own last byte.
            programCounter = (ushort)(Stack_Pull() + Stack_Pull() * 0x100);
            programCounter += 1;
            cyclesSpent = 6;

            // Ask the device about subroutine returns
            device.Check_SubroutineReturn((ushort)programCounter);
        }

        private void SBC_Immediate()
        {
            SBC(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        private void SBC_ZeroPage()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void SBC_ZeroPageIndexed()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void SBC_Absolute()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void SBC_AbsoluteIndexedX()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void SBC_AbsoluteIndexedY()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3;
            cyclesSpent = 4 + memory.pageBoundryCrossed;
        }

        private void SBC_IndexedIndirect()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void SBC_IndirectIndexed()
        {
            SBC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2;
            cyclesSpent = 5 + memory.pageBoundryCrossed;
        }

        private void SEC()
        {
            SetFlag_Carry();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void SED()
        {
            SetFlag_Decimal();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void SEI()
        {
            SetFlag_InterruptDisable();
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void SLO_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            // ASL moves bit 7 into carry, and ORA merges the shifted byte into A. Memory 0x81 with
            // A=0x02 gives memory 0x02, carry 1 and A=0x02.
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void SLO_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void SLO_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void SLO_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void SLO_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void SLO_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void SLO_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);
            byte t = ASL(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            ORA(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void SRE_ZeroPage()
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            // LSR moves bit 0 into carry and clears bit 7 of the stored byte; EOR then sets sign
            // and zero from the new A.
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 2;
            cyclesSpent = 5;
        }

        private void SRE_ZeroPageIndexed()
        {
            uint address = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void SRE_Absolute()
        {
            uint address = memory.Address_Absolute(programCounter + 1);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 3;
            cyclesSpent = 6;
        }

        private void SRE_AbsoluteIndexedX()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void SRE_AbsoluteIndexedY()
        {
            uint address = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 3;
            cyclesSpent = 7;
        }

        private void SRE_IndexedIndirect()
        {
            uint address = memory.Address_IndexedIndirect(programCounter + 1, registerX);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void SRE_IndirectIndexed()
        {
            uint address = memory.Address_IndirectIndexed(programCounter + 1, registerY);
            byte t = LSR(memory.ReadByte_Mapped(address));
            memory.WriteByte_Mapped(address, t);
            EOR(t);
            programCounter += 2;
            cyclesSpent = 8;
        }

        private void STA_ZeroPage()
        {
            // Stores change no flags; the value goes through WriteByte_Mapped at the resolved
            // address.
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), accumulator);
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void STA_ZeroPageIndexed()
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX), accumulator);
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void STA_Absolute()
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), accumulator);
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void STA_AbsoluteIndexedX()
        {
            // Indexed stores cost a flat 5 cycles and the post-indexed store below a flat 6,
            // without the page-crossing term used by the read handlers.
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX), accumulator);
            programCounter += 3;
            cyclesSpent = 5;
        }

        private void STA_AbsoluteIndexedY()
        {
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY), accumulator);
            programCounter += 3;
            cyclesSpent = 5;
        }

        private void STA_IndexedIndirect()
        {
            memory.WriteByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX), accumulator);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void STA_IndirectIndexed()
        {
            memory.WriteByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY), accumulator);
            programCounter += 2;
            cyclesSpent = 6;
        }

        private void STX_ZeroPage()
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), registerX);
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void STX_ZeroPageIndexed()
        {
            // STX zero page indexed uses Y, as LDX does.
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerY), registerX);
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void STX_Absolute()
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), registerX);
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void STY_ZeroPage()
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), registerY);
            programCounter += 2;
            cyclesSpent = 3;
        }

        private void STY_ZeroPageIndexed()
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX), registerY);
            programCounter += 2;
            cyclesSpent = 4;
        }

        private void STY_Absolute()
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), registerY);
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void SXA_AbsoluteIndexedY()
        {
            uint tmp = memory.Address_AbsoluteIndexed(programCounter + 1, registerY);
            // The stored value is X ANDed with the target's high byte plus 1. For a resolved
            // address of 0x12F5, the high byte 0x12 becomes 0x13, so X=0xFF stores 0x13 there.
            byte val = (byte)(registerX & ((tmp >> 8) + 1));
            memory.WriteByte_Mapped(tmp, val);
            programCounter += 3;
            cyclesSpent = 5;
        }

        private void SYA_AbsoluteIndexedX()
        {
            uint tmp = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            // Same rule as SXA, with Y and an X-indexed address. Y=0x0F at resolved address 0x30A0
            // stores 0x0F AND 0x31 = 0x01.
            byte val = (byte)(registerY & ((tmp >> 8) + 1));
            memory.WriteByte_Mapped(tmp, val);
            programCounter += 3;
            cyclesSpent = 5;
        }

        private void TAX()
        {
            registerX = accumulator;
            SetFlag_SignZero(registerX);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TAY()
        {
            registerY = accumulator;
            SetFlag_SignZero(registerY);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TSX()
        {
            registerX = stackPointer;
            SetFlag_SignZero(registerX);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TXA()
        {
            accumulator = registerX;
            SetFlag_SignZero(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TXS()
        {
            // Unlike the other transfers, TXS leaves the flags untouched.
            stackPointer = registerX;
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TYA()
        {
            accumulator = registerY;
            SetFlag_SignZero(accumulator);
            programCounter += 1;
            cyclesSpent = 2;
        }

        private void TOP_Absolute()
        {
            // The operand address is handed to memory.WriteByte_Fake; no register or flag changes
            // here.
            memory.WriteByte_Fake(memory.Address_Absolute(programCounter + 1));
            programCounter += 3;
            cyclesSpent = 4;
        }

        private void TOP_AbsoluteIndexedX()
        {
            // Charges a flat 4 cycles, with no page-crossing term.
            memory.WriteByte_Fake(memory.Address_AbsoluteIndexed(programCounter + 1, registerX));
            programCounter += 3;
            cyclesSpent = 4;
        }

        ////////////////////////
        // Flags

        public void SetFlag_Carry() { statusRegister |= FLAG_CARRY; }
        /// <summary>
        /// unchecked is needed because ~ on a byte yields an int such as -2, which a constant cast
        /// to byte would reject; the cast keeps the low eight bits, 0xFE.
        /// </summary>
        public void ClearFlag_Carry() { statusRegister &= unchecked((byte)~FLAG_CARRY); }
        private void SetFlag_Zero(byte val)
        {
            // Sets or clears zero from val; BIT calls it with A AND the memory byte.
            if (val == 0)
                statusRegister |= FLAG_ZERO;
            else
                statusRegister &= unchecked((byte)~FLAG_ZERO);
        }

        private void SetFlag_InterruptDisable() { statusRegister |= FLAG_IRQ_DISABLE; }
        public void ClearFlag_InterruptDisable() { statusRegister &= unchecked((byte)~FLAG_IRQ_DISABLE); }
        private void SetFlag_Decimal() { statusRegister |= FLAG_DECIMAL; }
        private void ClearFlag_Decimal() { statusRegister &= unchecked((byte)~FLAG_DECIMAL); }
        public void SetFlag_Break() { statusRegister |= FLAG_BREAK; }
        public void ClearFlag_Break() { statusRegister &= unchecked((byte)~FLAG_BREAK); }
        public void SetFlag_NotUsed() { statusRegister |= FLAG_NOTUSED; }
        public void ClearFlag_NotUsed() { statusRegister &= unchecked((byte)~FLAG_NOTUSED); }
        public void SetFlag_Overflow() { statusRegister |= FLAG_OVERFLOW; }
        public void ClearFlag_Overflow() { statusRegister &= unchecked((byte)~FLAG_OVERFLOW); }
        public void SetFlag_Sign(byte val)
        {
            // A value of 0x80 or more has bit 7 set, so this is the same as testing bit 7.
            if (val >= FLAG_SIGN)
                statusRegister |= FLAG_SIGN;
            else
                statusRegister &= unchecked((byte)~FLAG_SIGN);
        }

        /// <summary>
        /// Called after most results. 0x00 gives zero set and sign clear, 0x80 gives sign set and
        /// zero clear, and 0x7F clears both.
        /// </summary>
        public void SetFlag_SignZero(byte val)
        {
            // Setting the sign flag
            if (val >= FLAG_SIGN)
                statusRegister |= FLAG_SIGN;
            else
                statusRegister &= unchecked((byte)~FLAG_SIGN);

            // Setting the zero flag
            if (val == 0)
                statusRegister |= FLAG_ZERO;
            else
                statusRegister &= unchecked((byte)~FLAG_ZERO);
        }

        /// <summary>
        /// ADC, SBC, ROL and ROR read carry as an input, so the order of flag updates inside those
        /// helpers matters.
        /// </summary>
        public bool GetFlag_Carry() { return (statusRegister & FLAG_CARRY) == FLAG_CARRY; }
        private bool GetFlag_Zero() { return (statusRegister & FLAG_ZERO) == FLAG_ZERO; }
        private bool GetFlag_InterruptDisable() { return (statusRegister & FLAG_IRQ_DISABLE) == FLAG_IRQ_DISABLE; }
        private bool GetFlag_Decimal() { return (statusRegister & FLAG_DECIMAL) == FLAG_DECIMAL; }
        private bool GetFlag_Break() { return (statusRegister & FLAG_BREAK) == FLAG_BREAK; }
        private bool GetFlag_NotUsed() { return (statusRegister & FLAG_NOTUSED) == FLAG_NOTUSED; }
        private bool GetFlag_Overflow() { return (statusRegister & FLAG_OVERFLOW) == FLAG_OVERFLOW; }
        private bool GetFlag_Sign() { return (statusRegister & FLAG_SIGN) == FLAG_SIGN; }

        ////////////////////////
        // Misc. methods

        // Stack

        private void Stack_Push(byte val)
        {
            // Stores first, then decrements: with stackPointer 0x00 the byte goes to 0x0100 and
            // the pointer wraps to 0xFF.
            memory.WriteByte_Mapped(STACK_START + (uint)stackPointer, val);
            stackPointer--;
        }

        private byte Stack_Pull()
        {
            // Increments first, then loads, undoing Stack_Push: pulling at 0xFF wraps the pointer
            // to 0x00 and reads 0x0100.
            stackPointer++;
            return memory.ReadByte_Mapped(STACK_START + (uint)stackPointer);
        }

        // Branching

        private void Branch(byte dist)
        {
            // Offsets count from the address after the two-byte branch, so programCounter is moved
            // there first.
            programCounter += 2;
            ushort tmpPC = programCounter;

            // An offset with bit 7 set is negative. 0xFE steps back 256 - 254 = 2 bytes, which
            // lands on the branch opcode itself and forms a tight loop.
            if ((dist & FLAG_SIGN) == FLAG_SIGN)
                programCounter -= (ushort)(256 - dist);
            else
                programCounter += dist;

            // Compares the high bytes before and after the jump. From 0x10F2, an offset of 0x20
            // reaches 0x1112, a new page, so that taken branch costs 4.
            branchToDifferentPage = !(tmpPC >> 8 == programCounter >> 8);
        }

        // Adding and subtracting

        private void ADC(byte value)
        {
            // Different code for normal and decimal mode
            if (GetFlag_Decimal())
            {
                // Decimal mode adds each BCD digit separately: l is the low digits plus carry, and
                // m is the high digits.
                uint l = (uint)((byte)(accumulator & 0xF) + (byte)(value & 0xF) + (GetFlag_Carry() ? 1 : 0));
                uint m = (uint)(((int)(accumulator & 0xF0) >> 4) + ((int)(value & 0xF0) >> 4));

                // The spec says the BCD NIBBLE is just higher than 9
                if (l > 9)
                {
                    // A low digit above 9 carries into the high digit. 0x25 + 0x38 gives l=13, so
                    // m becomes 6 and l becomes 3, for a result of 0x63.
                    m++;
                    l -= 10;
                }

                uint decimalResult = (m << 4) + l;
                // Sign and zero are taken before the high digit is corrected. 0x99 + 0x01 gives
                // 0xA0 at this point, setting sign and clearing zero, although A ends as 0x00.
                SetFlag_SignZero((byte)decimalResult);

                // Overflow uses the uncorrected high digit m<<4 in the same sign test as binary
                // mode. For 0x25 + 0x38 this is 0x60, whose sign matches 0x25, so overflow clears.
                if ((byte)(~(accumulator ^ value) & (accumulator ^ (m << 4)) & FLAG_SIGN) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();

                // A high digit above 9 wraps and sets carry: in 0x99 + 0x01, m reaches 10, becomes
                // 0, and carry is set.
                if (m > 9)
                {
                    m -= 10;
                    SetFlag_Carry();
                }
                else
                {
                    ClearFlag_Carry();
                }

                // The final byte packs the corrected high digit over the low one, so 0x99 + 0x01
                // leaves 0x00.
                decimalResult = (m << 4) + l;
                accumulator = (byte)decimalResult;
            }

            else
            {
                // Computed in uint so the ninth bit survives for the carry test. 0x50 + 0x50 =
                // 0xA0: both inputs are positive and the result negative, so overflow sets. 0xFF +
                // 0x01 gives 0x100, which sets carry and leaves A=0x00 with zero set.
                uint result = (uint)(accumulator + value + (GetFlag_Carry() ? 1 : 0));

                // Setting the overflow flag
                if ((byte)(~(accumulator ^ value) & (accumulator ^ result) & FLAG_SIGN) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();

                // Setting the carry flag
                if (result > 0xFF)
                    SetFlag_Carry();
                else
                    ClearFlag_Carry();

                accumulator = (byte)result;
                SetFlag_SignZero(accumulator);
            }
        }

        private void AND(byte value)
        {
            // Shared by the AND handlers and by AAC, AAX, ARR, ASR, RLA and XAA, all of which rely
            // on it setting sign and zero from the new A.
            accumulator = (byte)(accumulator & value);
            SetFlag_SignZero(accumulator);
        }

        private byte ASL(byte value)
        {
            // Bit 7 goes to carry before the shift discards it; the shift also clears bit 0.
            if ((value & 0x80) > 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            value <<= 1;
            SetFlag_SignZero(value);
            return value;
        }

        private void BIT(byte value)
        {
            // Sign and overflow come from bits 7 and 6 of the memory byte itself; only zero looks
            // at A.
            SetFlag_Sign(value);

            if ((0x40 & value) > 0)
                SetFlag_Overflow();
            else
                ClearFlag_Overflow();

            // A=0x0F with memory 0xC0 sets sign and overflow from 0xC0, and 0x0F AND 0xC0 = 0 sets
            // zero.
            SetFlag_Zero((byte)(value & accumulator));
        }

        private void CMP(byte value)
        {
            // The byte operands are promoted to int, so the difference can be negative, and carry
            // means A is at least value. A=0x10 against 0x20 gives -16, so carry clears.
            if (accumulator - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            // Only flags change. The low byte of the difference, 0xF0 in the example, sets sign
            // and clears zero; A keeps its value.
            value = (byte)(accumulator - value);
            SetFlag_SignZero(value);
        }

        private void CPX(byte value)
        {
            // Same rules as CMP, with X instead of A; CPY below does the same with Y.
            if (registerX - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            value = (byte)(registerX - value);
            SetFlag_SignZero(value);
        }

        private void CPY(byte value)
        {
            if (registerY - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            value = (byte)(registerY - value);
            SetFlag_SignZero(value);
        }

        private void EOR(byte value)
        {
            // Shared with SRE, which relies on it setting sign and zero after the shift.
            accumulator ^= value;
            SetFlag_SignZero(accumulator);
        }

        private void LDA(byte value)
        {
            // Loads set sign and zero from the loaded value, so loading 0x00 sets zero.
            accumulator = value;
            SetFlag_SignZero(accumulator);
        }

        private void LDX(byte value)
        {
            registerX = value;
            SetFlag_SignZero(registerX);
        }

        private void LDY(byte value)
        {
            registerY = value;
            SetFlag_SignZero(registerY);
        }

        private void LAX(byte value)
        {
            // Flags are set from A, which equals X here.
            accumulator = value;
            registerX = value;
            SetFlag_SignZero(accumulator);
        }

        private byte LSR(byte value)
        {
            // Bit 0 goes to carry, and the shift puts 0 into bit 7, so sign ends clear.
            if ((value & 0x01) == 0x01)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            value >>= 1;
            SetFlag_SignZero(value);
            return value;
        }

        private void ORA(byte value)
        {
            // Shared with SLO, which ORs the shifted byte in through here.
            accumulator = (byte)(accumulator | value);
            SetFlag_SignZero(accumulator);
        }

        private byte ROL(byte value)
        {
            // tmp keeps bit 7 for the new carry, because the old carry is shifted in before carry
            // is updated. 0x81 with carry clear gives 0x02 with carry set.
            byte tmp = value;
            value <<= 1;

            if (GetFlag_Carry())
                value |= 0x01;

            if ((tmp & 0x80) == 0x80)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            SetFlag_SignZero(value);
            return value;
        }

        /// <summary>
        /// The mirror of ROL: 0x01 with carry set gives 0x80, with carry set and sign set.
        /// </summary>
        private byte ROR(byte value)
        {
            // Store initial value because it is easier to check flags that way
            int tmpVal = value;

            // Move all bits one step
            value >>= 1;

            // Move carry into new bit
            if (GetFlag_Carry())
                value |= 0x80;

            // If new carry is true, set flag
            if ((tmpVal & 0x01) == 0x01)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            SetFlag_SignZero(value);
            return value;
        }

        private void SBC(byte value)
        {
            if (GetFlag_Decimal())
            {
                // In decimal mode the binary result is used only for the overflow flag. A negative
                // difference wraps in uint, but the sign test reads only bit 7.
                uint result = (uint)(accumulator - value - (GetFlag_Carry() ? 0 : 1));

                if (((accumulator ^ value) & (accumulator ^ result) & FLAG_SIGN) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();

                // The digits are subtracted separately, and the low one takes the borrow when
                // carry is clear.
                int l = (accumulator & 0x0F) - (value & 0x0F) - (GetFlag_Carry() ? 0 : 1);
                int m = ((accumulator & 0xF0) >> 4) - ((value & 0xF0) >> 4);

                // A negative low digit borrows from the high one. 0x42 - 0x15 with carry set gives
                // l=-3, so l becomes 7 and m becomes 2, for 0x27 with carry set.
                if (l < 0)
                {
                    m--;
                    l += 0x0A;
                }

                // A negative high digit wraps by 10 and clears carry. 0x15 - 0x42 gives m=-3, so m
                // becomes 7, for 0x73 with carry clear.
                if (m < 0)
                {
                    m += 0x0A;
                    ClearFlag_Carry();
                }
                else
                    SetFlag_Carry();

                // Unlike decimal ADC, sign and zero here come from the corrected digits.
                int decimalResult = (m << 4) + l;
                SetFlag_SignZero((byte)decimalResult);
                accumulator = (byte)decimalResult;
            }
            else
            {
                // A negative difference wraps to a large uint, so result < 0x100 means no borrow.
                // 0x05 - 0x03 with carry set gives 2 with carry set, while 0x03 - 0x05 gives 0xFE
                // with carry clear. 0x80 - 0x01 gives 0x7F; the inputs' signs differ and the
                // result's sign differs from A, so overflow sets.
                uint result = (uint)(accumulator - value - (GetFlag_Carry() ? 0 : 1));

                // Setting overflow flag
                if (((accumulator ^ value) & (accumulator ^ result) & FLAG_SIGN) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();

                // Setting carry flag
                if (result < 0x100)
                    SetFlag_Carry();
                else
                    ClearFlag_Carry();

                accumulator = (byte)result;

                // Zero and sign is set according to the accumulater
                SetFlag_SignZero(accumulator);
            }
        }

        // Undocumented instructions

        private void XAA_Immediate()
        {
            // A takes X first, so the old accumulator is discarded before the AND.
            accumulator = registerX;
            AND(memory.ReadByte(programCounter + 1));
            programCounter += 2;
            cyclesSpent = 2;
        }

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            // Writes the base state first, then six registers in a fixed order; SetSnapshot must
            // read them back in exactly this order.
            if (!base.GetSnapshot(snapshot))
                return false;

            snapshot.Write(accumulator);
            snapshot.Write(registerX);
            snapshot.Write(registerY);
            snapshot.Write(programCounter);
            snapshot.Write(stackPointer);
            snapshot.Write(statusRegister);

            // delayInterrupt is written only when delayedInterrupts is on, so a snapshot can be
            // read back correctly only by a CPU with the same setting; otherwise the reads that
            // follow fall out of step.
            if (delayedInterrupts)
                snapshot.Write(delayInterrupt);

            return true;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            // base.SetSnapshot runs first, and a false result stops the method before any register
            // changes.
            if (!base.SetSnapshot(snapshot))
                return false;

            // Mirror of GetSnapshot; programCounter is the only 16-bit field.
            accumulator = snapshot.ReadByte();
            registerX = snapshot.ReadByte();
            registerY = snapshot.ReadByte();
            programCounter = snapshot.ReadUShort();
            stackPointer = snapshot.ReadByte();
            statusRegister = snapshot.ReadByte();

            // Reads the extra flag under the same delayedInterrupts condition used when writing.
            if (delayedInterrupts)
                delayInterrupt = snapshot.ReadBoolean();
            return true;
        }

        public bool ReadSnapshot(Snapshot snapshot)
        {
            MOS6502 cpu = new MOS6502();
            return cpu.SetSnapshot(snapshot);
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return (uint)(programCounter & memory.accessMask); }
        /// <summary>
        /// ProgramCounter() masks with memory.accessMask for display and comparison; this form
        /// returns the raw register.
        /// </summary>
        public override uint ProgramCounter_Unmasked() { return (uint)(programCounter); }
        public override bool Program_AtBeginning() { return (totalCyclesSpent == 0); }
        /// <summary>
        /// Opcode 32 is 0x20, JSR, so this reports whether the next step is a subroutine call.
        /// </summary>
        public override bool Program_OnSubroutine() { ushort opcode = memory.ReadByte((uint)programCounter); return (opcode == 32); }
        /// <summary>
        /// Counts call-stack pairs. Each constructor puts one pair there, so more than one is
        /// reported as being inside a subroutine.
        /// </summary>
        public override bool Program_InsideSubroutine() { return (callStackFrom.Count > 1); }

        public override void ProgramCounter(uint address)
        {
            // The setter masks too, so an address outside the visible range is folded into it.
            programCounter = (ushort)(address & memory.accessMask);
        }

        public override void ProgramCounter(string addressStr)
        {
            try
            {
                // The first character is dropped as a prefix and the rest parsed as hex, so
                // '$C000' sets 0xC000, masked by accessMask. Empty, null or unparsable input
                // throws inside the try and is ignored, leaving programCounter as it was.
                uint address = (uint)Convert.ToInt32("0x" + addressStr.Substring(1), 16);
                programCounter = (ushort)(address & memory.accessMask);
            }
            catch (Exception) {}
        }

        public override string GetActiveProgramLine()
        {
            // Four hex digits after '$', e.g. $C000, the same format as the disassembly locations.
            return "$" + (((uint)programCounter) & memory.accessMask).ToString("X4");
        }

        public override int GetCallStackSize()
        {
            return callStackFrom.Count;
        }

        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            // Fills fixed rows of dataBlock, which must hold at least 35 plus watches.Length
            // entries. Rows 3, 7, 17, 21 and 33 are left as they are.
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + (((uint)programCounter) & memory.accessMask).ToString("X4");

            dataBlock[1].Data = "Stack pointer";
            // Shown as a full page-1 address: stackPointer 0xFD prints as $1FD.
            dataBlock[1].Value = "$" + (STACK_START + stackPointer).ToString("X3");
            // Status is true when the value differs from checkState, the CPU to compare against; a
            // null checkState marks nothing. checkState is cast to MOS6502 for each comparison.
            dataBlock[1].Status = (checkState == null || this.stackPointer == ((MOS6502)checkState).stackPointer ? false : true);

            dataBlock[2].Data = "Status register";
            dataBlock[2].Value = "$" + statusRegister.ToString("X2");
            dataBlock[2].Status = (checkState == null || this.statusRegister == ((MOS6502)checkState).statusRegister ? false : true);

            dataBlock[4].Data = "Accumulator";
            dataBlock[4].Value = "$" + accumulator.ToString("X2");
            dataBlock[4].Status = (checkState == null || this.accumulator == ((MOS6502)checkState).accumulator ? false : true);

            dataBlock[5].Data = "Register X";
            dataBlock[5].Value = "$" + registerX.ToString("X2");
            dataBlock[5].Status = (checkState == null || this.registerX == ((MOS6502)checkState).registerX ? false : true);

            dataBlock[6].Data = "Register Y";
            dataBlock[6].Value = "$" + registerY.ToString("X2");
            dataBlock[6].Status = (checkState == null || this.registerY == ((MOS6502)checkState).registerY ? false : true);

            dataBlock[8].Data = "Flags";
            // The header rows for flags, counters, call stack and watches get Status true and no
            // comparison.
            dataBlock[8].Status = true;

            dataBlock[9].Data = "Carry";
            dataBlock[9].Value = (this.GetFlag_Carry() ? "1" : "0");
            dataBlock[9].Status = (checkState == null || this.GetFlag_Carry() == ((MOS6502)checkState).GetFlag_Carry() ? false : true);

            dataBlock[10].Data = "Zero";
            dataBlock[10].Value = (this.GetFlag_Zero() ? "1" : "0");
            dataBlock[10].Status = (checkState == null || this.GetFlag_Zero() == ((MOS6502)checkState).GetFlag_Zero() ? false : true);

            dataBlock[11].Data = "IRQ disable";
            dataBlock[11].Value = (this.GetFlag_InterruptDisable() ? "1" : "0");
            dataBlock[11].Status = (checkState == null || this.GetFlag_InterruptDisable() == ((MOS6502)checkState).GetFlag_InterruptDisable() ? false : true);

            dataBlock[12].Data = "Decimal";
            dataBlock[12].Value = (this.GetFlag_Decimal() ? "1" : "0");
            dataBlock[12].Status = (checkState == null || this.GetFlag_Decimal() == ((MOS6502)checkState).GetFlag_Decimal() ? false : true);

            dataBlock[13].Data = "Break";
            dataBlock[13].Value = (this.GetFlag_Break() ? "1" : "0");
            dataBlock[13].Status = (checkState == null || this.GetFlag_Break() == ((MOS6502)checkState).GetFlag_Break() ? false : true);

            dataBlock[14].Data = "Not used";
            dataBlock[14].Value = (this.GetFlag_NotUsed() ? "1" : "0");
            dataBlock[14].Status = (checkState == null || this.GetFlag_NotUsed() == ((MOS6502)checkState).GetFlag_NotUsed() ? false : true);

            dataBlock[15].Data = "Overflow";
            dataBlock[15].Value = (this.GetFlag_Overflow() ? "1" : "0");
            dataBlock[15].Status = (checkState == null || this.GetFlag_Overflow() == ((MOS6502)checkState).GetFlag_Overflow() ? false : true);

            dataBlock[16].Data = "Sign";
            dataBlock[16].Value = (this.GetFlag_Sign() ? "1" : "0");
            dataBlock[16].Status = (checkState == null || this.GetFlag_Sign() == ((MOS6502)checkState).GetFlag_Sign() ? false : true);

            dataBlock[18].Data = "Counters";
            dataBlock[18].Status = true;

            dataBlock[19].Data = "Instructions";
            // Counts above one million print in thousands with a K suffix, so 2,500,000 shows as
            // 2500K. Exactly 1,000,000 still prints in full, since the test is strict.
            dataBlock[19].Value = (totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString());
            dataBlock[19].Status = false;
            dataBlock[20].Data = "CPU cycles";
            dataBlock[20].Value = (totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString());
            dataBlock[20].Status = false;

            dataBlock[22].Data = "Call stack";
            dataBlock[22].Status = true;

            // Shows the last ten call-stack pairs: with 13 entries, pairs 3 to 12 fill rows 23 to
            // 32.
            int start = callStackFrom.Count - 10;
            if (start < 0)
                start = 0;

            for (int i = 0; i < 10; i++)
            {
                // i + start indexes the call stack; rows past its end are blanked rather than
                // skipped.
                if (i + start < callStackFrom.Count)
                {
                    dataBlock[23 + i].Data = "$" + ((callStackFrom[i + start]) & memory.accessMask).ToString("X4") + "        ->";
                    dataBlock[23 + i].Value = "$" + ((callStackTo[i + start]) & memory.accessMask).ToString("X4");
                    dataBlock[23 + i].Status = false;
                }
                else
                {
                    // Unused rows are cleared, so entries from an earlier, longer call stack do
                    // not linger.
                    dataBlock[23 + i].Data = null;
                    dataBlock[23 + i].Value = null;
                }
            }

            dataBlock[34].Data = "Watches";
            dataBlock[34].Value = "";
            dataBlock[34].Status = true;
            for (int i = 0; i < watches.Length; i++)
            {
                // A watch of -1 marks an empty slot. Otherwise the word at that address is read
                // and, when checkState is given, compared against the same address in the other
                // CPU's memory.
                dataBlock[35 + i].Data = watches[i] == -1 ? "----------" : watches[i].ToString("X4");
                dataBlock[35 + i].Value = watches[i] == -1 ? "--------" : memory.ReadWord((int)(ushort)watches[i]).ToString("X4");
                dataBlock[35 + i].Status = ((watches[i] != -1) && checkState != null) ? (memory.ReadWord((int)(ushort)watches[i]) != checkState.memory.ReadWord((int)(ushort)watches[i])) : false;
            }

            return true;
        }

        ////////////////////////
        // Methods for disassembling

        public override bool Program_InsidePreassembledCode()
        {
            // Ranges are inclusive at both ends and compared against the masked programCounter.
            for (int i = 0; i < preStart.Count; i++)
            {
                if ((programCounter & memory.accessMask) >= preStart[i] && ((programCounter & memory.accessMask) <= preEnd[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the code ranges from scratch. Seeds come from the three vectors, the current
        /// address, programStart and the last ten call-stack pairs. Each seed is walked one
        /// instruction at a time, following branch, JSR and JMP targets as new entries, until an
        /// RTS, a JMP or an unknown opcode ends it. Overlapping and adjacent ranges are then
        /// merged, optionally dropped below the stack end, and sorted by start.
        /// </summary>
        protected override void Preassemble()
        {
            // Find interrupt locations and assign as jumping points
            preStart.Clear();
            preEnd.Clear();
            preCurr.Clear();

            // Everything is masked with memory.accessMask, so the seeds compare equal to the
            // masked addresses used in the walk and by Disassemble.
            ushort nmi = (ushort)(memory.ReadWord(NMI_ADDRESS) & memory.accessMask);
            ushort reset = (ushort)(memory.ReadWord(RESET_ADDRESS) & memory.accessMask);
            ushort irq = (ushort)(memory.ReadWord(IRQ_ADDRESS) & memory.accessMask);
            ushort pc = (ushort)(programCounter & memory.accessMask);
            // Reset is always the first entry. The NMI, IRQ and current-address seeds are added
            // only when no entry starts there yet, so vectors sharing a target yield one entry.
            preStart.Add(reset);
            preEnd.Add(reset);
            preCurr.Add(reset);

            if (!preStart.Contains(nmi))
            {
                preStart.Add(nmi);
                preEnd.Add(nmi);
                preCurr.Add(nmi);
            }

            if (!preStart.Contains(irq))
            {
                preStart.Add(irq);
                preEnd.Add(irq);
                preCurr.Add(irq);
            }

            if (!preStart.Contains(pc))
            {
                preStart.Add(pc);
                preEnd.Add(pc);
                preCurr.Add(pc);
            }

            // If specified, then the start of the program should also be preassembled.
            if (programStart != 0)
            {
                // programStart is added even if an entry already starts there; the merge pass
                // later folds such duplicates together.
                preStart.Add(programStart);
                preEnd.Add(programStart);
                preCurr.Add(programStart);
            }

            if (callStackTo.Count > 0)
            {
                // Only the last ten call-stack pairs are used. Both source and target are seeded,
                // each unless an entry already starts there.
                int start = callStackTo.Count - 10;
                if (start < 0)
                    start = 0;

                for (uint i = (uint)start; i < callStackTo.Count; i++)
                {
                    if (!preStart.Contains((ushort)(callStackFrom[(int)i])))
                    {
                        preStart.Add((ushort)(callStackFrom[(int)i]));
                        preEnd.Add((ushort)(callStackFrom[(int)i]));
                        preCurr.Add((ushort)(callStackFrom[(int)i]));
                    }

                    if (!preStart.Contains((ushort)(callStackTo[(int)i])))
                    {
                        preStart.Add((ushort)(callStackTo[(int)i]));
                        preEnd.Add((ushort)(callStackTo[(int)i]));
                        preCurr.Add((ushort)(callStackTo[(int)i]));
                    }
                }
            }

            // Each pass advances every entry that is still walking by one instruction, then checks
            // whether any is left.
            bool workToBeDone;
            do
            {
                // preStart.Count is re-read on every iteration, so entries added during a pass are
                // walked in that same pass.
                for (int i = 0; i < preStart.Count; i++)
                {
                    // An entry is walking while its cursor is at or past its end. Walking entries
                    // keep preEnd at their start; an end point sets preEnd and puts the cursor at
                    // 0, which stops the walk for any entry whose end lies above 0.
                    if (preCurr[i] >= preEnd[i]) // preassemble is going linearly
                    {
                        // Most cases below only move the cursor by the instruction's length in
                        // bytes. The branch, JSR and jump cases may also add entries, and the
                        // end-point cases close the range.
                        ushort opcode = memory.ReadByte((int)preCurr[i]);

                        switch (opcode)
                        {
                            // undocumented (AAC - Vic 20, C64) - Immediate 2 bytes
                            case 0x0B:
                            case 0x2B:
                                preCurr[i] += 2;
                                break;

                            // undocumented (AAX - Vic 20, C64) - Indexed Indirect, Zero Page, Zero Page Indexed (with Y) 2 bytes
                            case 0x83:
                            case 0x87:
                            case 0x97:
                                preCurr[i] += 2;
                                break;

                            // undocumented (AAX - Vic 20, C64) - Absolute 3 bytes
                            case 0x8F:
                                preCurr[i] += 3;
                                break;

                            // ADC - Add with Carry - 2 bytes
                            case 0x61:
                            case 0x65:
                            case 0x69:
                            case 0x71:
                            case 0x75:
                                preCurr[i] += 2;
                                break;

                            // ADC - Add with Carry - 3 bytes
                            case 0x6D:
                            case 0x79:
                            case 0x7D:
                                preCurr[i] += 3;
                                break;

                            // AND - Logical AND - 2 bytes
                            case 0x21:
                            case 0x25:
                            case 0x29:
                            case 0x31:
                            case 0x35:
                                preCurr[i] += 2;
                                break;

                            // undocumented (ARR) - Immediate 2 bytes
                            case 0x6B:
                                preCurr[i] += 2;
                                break;

                            // AND - Logical AND - 3 bytes
                            case 0x2D:
                            case 0x39:
                            case 0x3D:
                                preCurr[i] += 3;
                                break;

                            // ASL - Accumulator 1 byte
                            case 0x0A:
                                preCurr[i] += 1;
                                break;

                            // ASL - Zero Page, Zero Page Indexed (with X) 2 bytes
                            case 0x06:
                            case 0x16:
                                preCurr[i] += 2;
                                break;

                            // ASL - Absolute, Absolute Indexed (with X) 3 bytes
                            case 0x0E:
                            case 0x1E:
                                preCurr[i] += 3;
                                break;

                            // undocumented (ASR) - Immediate 2 bytes
                            case 0x4B:
                                preCurr[i] += 2;
                                break;

                            // undocumented (AXA) - Absolute Indexed (with Y) 3 bytes
                            case 0x9F:
                                preCurr[i] += 3;
                                break;

                            // undocumented (AXA) - Indirect Indexed 2 bytes
                            case 0x93:
                                preCurr[i] += 2;
                                break;

                            // undocumented (AXS) - Immediate 2 bytes
                            case 0xCB:
                                preCurr[i] += 2;
                                break;

                            // Branches - Relative 2 bytes
                            case 0x10:
                            case 0x30:
                            case 0x50:
                            case 0x70:
                            case 0x90:
                            case 0xB0:
                            case 0xD0:
                            case 0xF0:
                                {
                                    // The target is computed as Branch does at run time, from the
                                    // address after the branch: cursor 0x1000 with offset 0xFB
                                    // gives 0x1002 - 5 = 0x0FFD.
                                    byte dist = memory.ReadByte(preCurr[i] + 1);
                                    ushort dest = (ushort)((preCurr[i] + 2) & memory.accessMask);

                                    // Same signed-offset rule as Branch: with bit 7 set, 256 minus
                                    // the offset is subtracted.
                                    if ((dist & FLAG_SIGN) == FLAG_SIGN)
                                        dest -= (ushort)(256 - dist);
                                    else
                                        dest += (ushort)dist;

                                    // notFound becomes true when the target already lies inside an
                                    // entry, either within its finished range or within the part
                                    // walked so far, from start to cursor. Only if it stays false
                                    // is the target added, with start, end and cursor all equal.
                                    bool notFound = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (dest >= preStart[j] && (dest <= preEnd[j] || dest <= preCurr[j]))
                                        {
                                            notFound = true;
                                            break;
                                        }
                                    }

                                    if (!notFound)
                                    {
                                        preStart.Add(dest);
                                        preEnd.Add(dest);
                                        preCurr.Add(dest);
                                    }

                                    // Both paths of a conditional branch are followed: the target
                                    // as its own entry, and the fall-through by walking on.
                                    preCurr[i] += 2;
                                    break;
                                }

                            // BIT - Zero Page 2 bytes
                            case 0x24:
                                preCurr[i] += 2;
                                break;

                            // BIT - Absolute 3 bytes
                            case 0x2C:
                                preCurr[i] += 3;
                                break;

                            // BRK - Break
                            case 0x00:
                                preCurr[i] += 1;
                                break;

                            // CLC, CLI, CLV, CLD - Implied 1 bytes
                            case 0x18:
                            case 0x58:
                            case 0xB8:
                            case 0xD8:
                                preCurr[i] += 1;
                                break;

                            // CMP - Compare - 2 bytes
                            case 0xC1:
                            case 0xC5:
                            case 0xC9:
                            case 0xD1:
                            case 0xD5:
                                preCurr[i] += 2;
                                break;

                            // CMP - Compare - 3 bytes
                            case 0xCD:
                            case 0xD9:
                            case 0xDD:
                                preCurr[i] += 3;
                                break;

                            // CPX - Immediate, Zero Page 2 bytes
                            case 0xE0:
                            case 0xE4:
                                preCurr[i] += 2;
                                break;

                            // CPX - Absolute 3 bytes
                            case 0xEC:
                                preCurr[i] += 3;
                                break;

                            // CPY - Immediate, Zero Page 2 bytes
                            case 0xC0:
                            case 0xC4:
                                preCurr[i] += 2;
                                break;

                            // CPY - Absolute 3 bytes
                            case 0xCC:
                                preCurr[i] += 3;
                                break;

                            // DEC - Zero Page, Zero Page Indexed 2 bytes
                            case 0xC6:
                            case 0xD6:
                                preCurr[i] += 2;
                                break;

                            // DEC - Absolute, Absolute Indexed 3 bytes
                            case 0xCE:
                            case 0xDE:
                                preCurr[i] += 3;
                                break;

                            // DEY, DEX - Implied 1 bytes
                            case 0x88:
                            case 0xCA:
                                preCurr[i] += 1;
                                break;

                            // undocumented (DCM) - 2 bytes
                            case 0xC3:
                            case 0xC7:
                            case 0xD3:
                            case 0xD7:
                                preCurr[i] += 2;
                                break;

                            // undocumented (DCM) - 3 bytes
                            case 0xCF:
                            case 0xDB:
                            case 0xDF:
                                preCurr[i] += 3;
                                break;

                            // undocumented DOP - Vic 20 and C64
                            case 0x04:
                            case 0x14:
                            case 0x34:
                            case 0x44:
                            case 0x54:
                            case 0x64:
                            case 0x74:
                            case 0x80:
                            case 0x82:
                            case 0x89:
                            case 0xC2:
                            case 0xD4:
                            case 0xE2:
                            case 0xF4:
                                preCurr[i] += 2;
                                break;

                            // EOR - Exclusive-OR - 2 bytes
                            case 0x41:
                            case 0x45:
                            case 0x49:
                            case 0x51:
                            case 0x55:
                                preCurr[i] += 2;
                                break;

                            // EOR - Exclusive-OR - 3 bytes
                            case 0x4D:
                            case 0x59:
                            case 0x5D:
                                preCurr[i] += 3;
                                break;

                            // undocumented (ISC) - 2 bytes
                            case 0xE3:
                            case 0xE7:
                            case 0xF3:
                            case 0xF7:
                                preCurr[i] += 2;
                                break;

                            // undocumented (ISC) - 3 bytes
                            case 0xEF:
                            case 0xFB:
                            case 0xFF:
                                preCurr[i] += 3;
                                break;

                            // INC - Zero Page, Zero Page Indexed 2 bytes
                            case 0xE6:
                            case 0xF6:
                                preCurr[i] += 2;
                                break;

                            // INC - Absolute, Absolute Indexed 3 bytes
                            case 0xEE:
                            case 0xFE:
                                preCurr[i] += 3;
                                break;

                            // INY, INX - Implied 1 bytes
                            case 0xC8:
                            case 0xE8:
                                preCurr[i] += 1;
                                break;

                            // JMP - Jump
                            // Absolute 3 bytes (it's an end point)
                            case 0x4C:
                                {
                                    // JMP absolute closes this entry at its last byte, cursor + 2.
                                    // Nothing after it is walked from here, and the target is
                                    // added unless it is already covered.
                                    ushort dest = (ushort)(memory.Address_Absolute(preCurr[i] + 1) & memory.accessMask);
                                    preEnd[i] = (ushort)(preCurr[i] + 2);
                                    // Cursor 0 is below the new end, so this entry stops walking
                                    // on later passes.
                                    preCurr[i] = 0;
                                    bool notFound = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (dest >= preStart[j] && (dest <= preEnd[j] || dest <= preCurr[j]))
                                        {
                                            notFound = true;
                                            break;
                                        }
                                    }

                                    if (!notFound)
                                    {
                                        preStart.Add(dest);
                                        preEnd.Add(dest);
                                        preCurr.Add(dest);
                                    }

                                    break;
                                }

                            // Indirect 3 bytes (it's an end|start point)
                            case 0x6C:
                                {
                                    // The pointer is read through memory.Address_Indirect at
                                    // preassembly time, so the followed target is whatever memory
                                    // holds now. A zero target is not followed.
                                    ushort dest = (ushort)(memory.Address_Indirect(preCurr[i] + 1) & memory.accessMask);
                                    preEnd[i] = (ushort)(preCurr[i] + 2); 
                                    preCurr[i] = 0;

                                    if (dest == 0)
                                        break;

                                    bool notFound = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (dest >= preStart[j] && (dest <= preEnd[j] || dest <= preCurr[j]))
                                        {
                                            notFound = true;
                                            break;
                                        }
                                    }

                                    if (!notFound)
                                    {
                                        preStart.Add(dest);
                                        preEnd.Add(dest);
                                        preCurr.Add(dest);
                                    }

                                    break;
                                }

                            // JSR
                            case 0x20:
                                {
                                    // JSR adds its target but, unlike JMP, keeps walking after its
                                    // three bytes, on the assumption that the call returns.
                                    ushort dest = (ushort)(memory.Address_Absolute(preCurr[i] + 1) & memory.accessMask);
                                    bool notFound = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (dest >= preStart[j] && (dest <= preEnd[j] || dest <= preCurr[j]))
                                        {
                                            notFound = true;
                                            break;
                                        }
                                    }

                                    if (!notFound)
                                    {
                                        preStart.Add(dest);
                                        preEnd.Add(dest);
                                        preCurr.Add(dest);
                                    }

                                    // The fall-through continues after the three-byte JSR.
                                    preCurr[i] += 3;
                                    break;
                                }

                            // LDA - 2 bytes
                            case 0xA1:
                            case 0xA5:
                            case 0xA9:
                            case 0xB1:
                            case 0xB5:
                                preCurr[i] += 2;
                                break;

                            // LDA - 3 bytes, undocumented (LAS) Absolute Indexed (with Y) 3 bytes
                            case 0xAD:
                            case 0xB9:
                            case 0xBB:
                            case 0xBD:
                                preCurr[i] += 3;
                                break;

                            // LDX - Immediate, Zero Page, Zero Page Indexed (with Y) 2 bytes
                            case 0xA2:
                            case 0xA6:
                            case 0xB6:
                                preCurr[i] += 2;
                                break;

                            // LDX - Absolute, Absolute Indexed (with Y) 3 bytes
                            case 0xAE:
                            case 0xBE:
                                preCurr[i] += 3;
                                break;

                            // LDY - Immediate, Zero Page, Zero Page Indexed (with X) 2 bytes
                            case 0xA0:
                            case 0xA4:
                            case 0xB4:
                                preCurr[i] += 2;
                                break;

                            // LDY - Absolute, Absolute Indexed (with X) 3 bytes
                            case 0xAC:
                            case 0xBC:
                                preCurr[i] += 3;
                                break;

                            // undocumented (LAX) - 2 bytes
                            case 0xA3:
                            case 0xA7:
                            case 0xAB:
                            case 0xB3:
                            case 0xB7:
                                preCurr[i] += 2;
                                break;

                            // undocumented (LAX) - 3 bytes
                            case 0xAF:
                            case 0xBF:
                                preCurr[i] += 3;
                                break;

                            // LSR - Accumulator 1 byte
                            case 0x4A:
                                preCurr[i] += 1;
                                break;

                            // LSR - Zero Page, Zero Page Indexed 2 bytes
                            case 0x46:
                            case 0x56:
                                preCurr[i] += 2;
                                break;

                            // LSR - Absolute, Absolute Indexed 3 bytes
                            case 0x4E:
                            case 0x5E:
                                preCurr[i] += 3;
                                break;

                            // NOP - No Operation (including unofficial ones)
                            case 0x1A:
                            case 0x3A:
                            case 0x5A:
                            case 0x7A:
                            case 0xDA:
                            case 0xEA:
                            case 0xFA:
                                preCurr[i] += 1;
                                break;

                            // ORA - Logical Inclusive OR - 2 bytes
                            case 0x01:
                            case 0x05:
                            case 0x09:
                            case 0x11:
                            case 0x15:
                                preCurr[i] += 2;
                                break;

                            // ORA - Logical Inclusive OR - 3 bytes
                            case 0x0D:
                            case 0x19:
                            case 0x1D:
                                preCurr[i] += 3;
                                break;

                            // PHP, PLP, PHA, PLA - Implied 1 bytes
                            case 0x08:
                            case 0x28:
                            case 0x48:
                            case 0x68:
                                preCurr[i] += 1;
                                break;

                            // ROL - Accumulator 1 byte
                            case 0x2A:
                                preCurr[i] += 1;
                                break;

                            // ROL - Zero Page, Zero Page Indexed 2 bytes
                            case 0x26:
                            case 0x36:
                                preCurr[i] += 2;
                                break;

                            // ROL - Absolute, Absolute Indexed 3 bytes
                            case 0x2E:
                            case 0x3E:
                                preCurr[i] += 3;
                                break;

                            // undocumented (RLA) - 2 bytes
                            case 0x23:
                            case 0x27:
                            case 0x33:
                            case 0x37:
                                preCurr[i] += 2;
                                break;

                            // undocumented (RLA) - 3 bytes
                            case 0x2F:
                            case 0x3B:
                            case 0x3F:
                                preCurr[i] += 3;
                                break;

                            // ROR - Accumulator 1 byte
                            case 0x6A:
                                preCurr[i] += 1;
                                break;

                            // ROR - Zero Page, Zero Page Indexed 2 bytes
                            case 0x66:
                            case 0x76:
                                preCurr[i] += 2;
                                break;

                            // ROR - Absolute, Absolute Indexed 3 bytes
                            case 0x6E:
                            case 0x7E:
                                preCurr[i] += 3;
                                break;

                            // undocumented (RRA) - 2 bytes
                            case 0x63:
                            case 0x67:
                            case 0x73:
                            case 0x77:
                                preCurr[i] += 2;
                                break;

                            // undocumented (RRA) - 3 bytes
                            case 0x6F:
                            case 0x7B:
                            case 0x7F:
                                preCurr[i] += 3;
                                break;

                            // RTI - Return from Interrupt
                            case 0x40:
                                // Implied 1 bytes
                                preCurr[i] += 1;
                                break;

                            // RTS - Return from Subroutine
                            case 0x60:
                                // Implied 1 bytes
                                // Here is also an end-point        
                                preEnd[i] = preCurr[i];
                                preCurr[i] = 0;
                                break;

                            // SBC - Subtract with Carry - 2 bytes (0xEB is undocumented)
                            case 0xE1:
                            case 0xE5:
                            case 0xE9:
                            case 0xEB:
                            case 0xF1:
                            case 0xF5:
                                preCurr[i] += 2;
                                break;

                            // SBC - Subtract with Carry - 3 bytes
                            case 0xED:
                            case 0xF9:
                            case 0xFD:
                                preCurr[i] += 3;
                                break;

                            // SEC, SEI, SED - Implied 1 bytes
                            case 0x38:
                            case 0x78:
                            case 0xF8:
                                preCurr[i] += 1;
                                break;

                            // undocumented (SLO) - 2 bytes
                            case 0x03:
                            case 0x07:
                            case 0x13:
                            case 0x17:
                                preCurr[i] += 2;
                                break;

                            // undocumented (SLO) - 3 bytes
                            case 0x0F:
                            case 0x1B:
                            case 0x1F:
                                preCurr[i] += 3;
                                break;

                            // undocumented (SRE) - 2 bytes
                            case 0x43:
                            case 0x47:
                            case 0x53:
                            case 0x57:
                                preCurr[i] += 2;
                                break;

                            // undocumented (SRE) - 3 bytes
                            case 0x4F:
                            case 0x5B:
                            case 0x5F:
                                preCurr[i] += 3;
                                break;

                            // STA - 2 bytes
                            case 0x81:
                            case 0x85:
                            case 0x91:
                            case 0x95:
                                preCurr[i] += 2;
                                break;

                            // STA - 3 bytes
                            case 0x8D:
                            case 0x99:
                            case 0x9D:
                                preCurr[i] += 3;
                                break;

                            // STX - Zero Page, Zero Page Indexed 2 bytes
                            case 0x86:
                            case 0x96:
                                preCurr[i] += 2;
                                break;

                            // STX - Absolute 3 bytes
                            case 0x8E:
                                preCurr[i] += 3;
                                break;

                            // STY - Zero Page, Zero Page Indexed 2 bytes
                            case 0x84:
                            case 0x94:
                                preCurr[i] += 2;
                                break;

                            // STY - Absolute 3 bytes
                            case 0x8C:
                                preCurr[i] += 3;
                                break;

                            // undocumented (SYA, SXA) - Absolute Indexed 3 bytes
                            case 0x9C:
                            case 0x9E:
                                preCurr[i] += 3;
                                break;

                            // TXA, TYA, TXS, TAY, TAX, TSX - Implied 1 bytes
                            case 0x8A:
                            case 0x98:
                            case 0x9A:
                            case 0xA8:
                            case 0xAA:
                            case 0xBA:
                                preCurr[i] += 1;
                                break;

                            // undocumented (TOP) - Tripple NOP (Absolute, Absolute Indexed X)
                            case 0x0C:
                            case 0x1C:
                            case 0x3C:
                            case 0x5C:
                            case 0x7C:
                            case 0xDC:
                            case 0xFC:
                                preCurr[i] += 3;
                                break;

                            // XAA - X -> A, A AND VAL (Immediate) - Usafe instruction
                            case 0x8B:
                                preCurr[i] += 2;
                                break;

                            // Unknown opcode - end point
                            default:
                                // An unknown opcode ends the range on the byte before it, so that
                                // byte falls outside this entry; a cursor at 0 gives end 0 instead
                                // of wrapping.
                                preEnd[i] = (ushort)(preCurr[i] == 0 ? 0 : preCurr[i] - 1);
                                preCurr[i] = 0;
                                break;
                        }
                    }
                }

                // workToBeDone ends false, repeating the do loop, while any entry with a non-zero
                // end still has its cursor at or past that end, i.e. is still walking. Entries
                // whose end is 0 do not hold the loop open.
                workToBeDone = true;
                for (int j = 0; j < preStart.Count; j++)
                {
                    if (preCurr[j] >= preEnd[j] && preEnd[j] != 0)
                    {
                        workToBeDone = false;
                        break;
                    }
                }

            }
            while (!workToBeDone);

            // Optimising the preassembled code
            for (int i = 0; i < preStart.Count; i++)
            {
                // Merge pass: compares every pair and, after each change, restarts from the first
                // entry, since RemoveAt shifts indices and the enlarged range may now touch
                // earlier ones. For example, [0x1000,0x1010] and [0x1011,0x1020] are adjacent and
                // become [0x1000,0x1020].
                for (int j = i + 1; j < preStart.Count; j++)
                {
                    if (preStart[i] >= preStart[j] && preEnd[i] <= preEnd[j])
                    {
                        // Range i lies inside range j, so i takes j's bounds and j is removed.
                        preStart[i] = preStart[j];
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        // -1 becomes 0 after the for loop's increment, restarting the scan.
                        i = -1; // Start over
                        break;
                    }
                    else if (preStart[i] <= preStart[j] && preEnd[i] >= preEnd[j])
                    {
                        // Range j lies inside range i and is simply dropped.
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] <= preStart[j] && preEnd[i] >= preStart[j])
                    {
                        // j starts inside i and runs past it, so i's end extends to j's end.
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] <= preEnd[j] && preEnd[i] >= preEnd[j])
                    {
                        // j ends inside i and starts before it, so i's start moves back to j's
                        // start.
                        preStart[i] = preStart[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }

                    // The code should be combined
                    else if (preStart[i] == preEnd[j] + 1)
                    {
                        // j ends on the byte just before i starts, so the two become one range.
                        preStart[i] = preStart[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preEnd[i] == preStart[j] - 1)
                    {
                        // i ends on the byte just before j starts, so the two become one range.
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                }
            }

            // Remove stuff from the stack
            if (ignoreUntilStackEnd == true)
            {
                // Drops every range that starts below 0x01FF, covering zero page and most of the
                // stack page; the scan restarts after each removal.
                for (int i = 0; i < preStart.Count; i++)
                {
                    if (preStart[i] < STACK_END)
                    {
                        preStart.RemoveAt(i);
                        preEnd.RemoveAt(i);
                        i = -1;
                    }
                }
            }

            // Sorting the entries
            for (int i = 0; i < preStart.Count; i++)
            {
                // Find lowest
                ushort lowest = preStart[i];
                // Selection sort by start address, swapping start and end together so each pair
                // stays intact.
                int lowestPos = i;
                for (int j = i + 1; j < preStart.Count; j++)
                {
                    if (preStart[j] < lowest)
                    {
                        lowest = preStart[j];
                        lowestPos = j;
                    }
                }
                if (lowestPos != i)
                {
                    // Switch i and lowestPos
                    ushort tempStart = preStart[i];
                    ushort tempEnd = preEnd[i];
                    preStart[i] = preStart[lowestPos];
                    preEnd[i] = preEnd[lowestPos];
                    preStart[lowestPos] = tempStart;
                    preEnd[lowestPos] = tempEnd;
                }
            }
        }

        /// <summary>
        /// Returns one listing line for disassemblerProgramCounter and advances it by the bytes
        /// shown; marker lines advance nothing. Checks run in this order: vector-target marker,
        /// vector table words, raw data outside the preassembled ranges, then the opcode table.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine pLine = new ProgramLine();
            // Location defaults to the address in four hex digits; marker lines replace it with
            // #####.
            pLine.Location = "$" + this.disassemblerProgramCounter.ToString("X4");

            if (!markedLocation)
            {
                // RESET is tested first, so when the reset and NMI vectors share a target only the
                // RESET marker is printed.
                if (disassemblerProgramCounter == (memory.ReadWord(RESET_ADDRESS) & memory.accessMask))
                {
                    pLine.Location = "#####";
                    pLine.Instruction = "RESET";
                    pLine.Comment = "";
                    pLine.Time = "";
                    markedLocation = true;
                    // Returns without advancing, so the next call comes back to this address with
                    // markedLocation set and disassembles the instruction there.
                    return pLine;
                }
                else if (disassemblerProgramCounter == (memory.ReadWord(NMI_ADDRESS) & memory.accessMask))
                {
                    pLine.Location = "#####";
                    pLine.Instruction = "NMI";
                    // NMI and IRQ vectors that share a target produce one combined marker.
                    if (disassemblerProgramCounter == (memory.ReadWord(IRQ_ADDRESS) & memory.accessMask))
                        pLine.Instruction += ", IRQ";

                    pLine.Comment = "";
                    pLine.Time = "";
                    markedLocation = true;
                    return pLine;
                }
                else if (disassemblerProgramCounter == (memory.ReadWord(IRQ_ADDRESS) & memory.accessMask))
                {
                    pLine.Location = "#####";
                    pLine.Instruction = "IRQ";
                    pLine.Comment = "";
                    pLine.Time = "";
                    markedLocation = true;
                    return pLine;
                }
            }

            // Cleared so that the marker shows again the next time the listing reaches a vector
            // target.
            markedLocation = false;

            // Interupt locations
            if (disassemblerProgramCounter == (NMI_ADDRESS & memory.accessMask))
            {
                // The vector table itself is shown as its two raw bytes, with the comment naming
                // the vector, and consumes two bytes. The addresses are masked, so with accessMask
                // 0x1FFF the NMI entry sits at 0x1FFA.
                pLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " + memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                pLine.Comment = "NMI - jump at interrupt";
                pLine.Time = "";
                disassemblerProgramCounter += 2;
                return pLine;
            }
            else if (disassemblerProgramCounter == (RESET_ADDRESS & memory.accessMask))
            {
                pLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " + memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                pLine.Comment = "RESET - jump at reset";
                pLine.Time = "";
                disassemblerProgramCounter += 2;
                return pLine;
            }
            else if (disassemblerProgramCounter == (IRQ_ADDRESS & memory.accessMask))
            {
                pLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " + memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                pLine.Comment = "IRQ - jump at interrupt";
                pLine.Time = "";
                disassemblerProgramCounter += 2;
                return pLine;
            }

            bool found = false;

            // Inclusive range test against preStart and preEnd, as in
            // Program_InsidePreassembledCode.
            for (int i = 0; i < preStart.Count; i++)
            {
                if (disassemblerProgramCounter >= preStart[i] && disassemblerProgramCounter <= preEnd[i])
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // Bytes outside every range are listed as data, up to 16 per line. The first three
                // are appended after the 16-space Instruction text, and the rest go into Comment.
                pLine.Instruction = "                ";
                pLine.Comment = "";
                for (int i = 0; i < 16; i++)
                {
                    // Each byte is checked before it is taken. The run stops at the masked NMI
                    // vector address or beyond, or at the first byte inside a range, so a data
                    // line never swallows code or the vector table.
                    found = (disassemblerProgramCounter >= (NMI_ADDRESS & memory.accessMask));

                    for (int j = 0; j < preStart.Count; j++)
                    {
                        if ((disassemblerProgramCounter >= preStart[j]) && (disassemblerProgramCounter <= preEnd[j]))
                            found = true;
                    }

                    if (found)
                        break;

                    // A gap of 5 data bytes gives three in Instruction and two in Comment; a
                    // longer gap continues on the next call after 16 bytes.
                    if (i < 3)
                        pLine.Instruction += memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " ";
                    else
                        pLine.Comment += memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " ";

                    disassemblerProgramCounter++;
                }

                pLine.Time = "";
                return pLine;
            }

            // From here each case prints the mnemonic and operand, a short description and the
            // cycle count, and advances by the instruction length.
            ushort opcode = memory.ReadByte(disassemblerProgramCounter);

            switch (opcode)
            {
                // Immediate 2 bytes
                case 0x0B: // undocumented (AAC - Vic 20, C64) ANC (Acc = Acc + #$i8, Carry = Sign)
                case 0x2B: // undocumented (AAC - Vic 20, C64)
                    // Time holds the cycle count as text. A '*' suffix marks counts that Run
                    // raises by memory.pageBoundryCrossed, and '2**' marks branches, which cost 3
                    // or 4 when taken.
                    pLine.Instruction = "AAC " + Display_Immediate();
                    pLine.Comment = "And byte with accumulator";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes // undocumented (AAX - Vic 20, C64) SAX (Acc = (Acc & X) -> Memory)
                case 0x87:
                    pLine.Instruction = "AAX " + Display_ZeroPage();
                    pLine.Comment = "And X and A and store";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed (with Y) 2 bytes // undocumented (AAX - Vic 20, C64) SAX (Acc = (Acc & X) -> Memory)
                case 0x97:
                    pLine.Instruction = "AAX " + Display_ZeroPageIndexedY();
                    pLine.Comment = "And X and A and store";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes // undocumented (AAX - Vic 20, C64) SAX (Acc = (Acc & X) -> Memory)
                case 0x8F:
                    pLine.Instruction = "AAX " + Display_Absolute();
                    pLine.Comment = "And X and A and store";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes // undocumented (AAX - Vic 20, C64) SAX (Acc = (Acc & X) -> Memory)
                case 0x83:
                    // Pre-indexed indirect operands print as $(zz,X), built from the single
                    // zero-page byte after the opcode.
                    pLine.Instruction = "AAX " + Display_PreIndexedIndirect();
                    pLine.Comment = "And X and A and store";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // ADC - Add with Carry
                // Immediate 2 bytes
                case 0x69:
                    pLine.Instruction = "ADC " + Display_Immediate();
                    pLine.Comment = "Add to Accumulator (A + V + C -> A, C)";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0x65:
                    pLine.Instruction = "ADC " + Display_ZeroPage();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x75:
                    pLine.Instruction = "ADC " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x6D:
                    pLine.Instruction = "ADC " + Display_Absolute();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x7D:
                    pLine.Instruction = "ADC " + Display_IndexedX();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x79:
                    pLine.Instruction = "ADC " + Display_IndexedY();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0x61:
                    pLine.Instruction = "ADC " + Display_PreIndexedIndirect();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0x71:
                    pLine.Instruction = "ADC " + Display_PostIndexedIndirect();
                    pLine.Comment = "Add to A with carry";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // AND - Logical AND
                // Immediate 2 bytes
                case 0x29:
                    pLine.Instruction = "AND " + Display_Immediate();
                    pLine.Comment = "And with A";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0x25:
                    pLine.Instruction = "AND " + Display_ZeroPage();
                    pLine.Comment = "And with A";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x35:
                    pLine.Instruction = "AND " + Display_ZeroPageIndexedX();
                    pLine.Comment = "And with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x2D:
                    pLine.Instruction = "AND " + Display_Absolute();
                    pLine.Comment = "And with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x3D:
                    pLine.Instruction = "AND " + Display_IndexedX();
                    pLine.Comment = "And with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x39:
                    pLine.Instruction = "AND " + Display_IndexedY();
                    pLine.Comment = "And with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0x21:
                    pLine.Instruction = "AND " + Display_PreIndexedIndirect();
                    pLine.Comment = "And with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0x31:
                    pLine.Instruction = "AND " + Display_PostIndexedIndirect();
                    pLine.Comment = "And with A";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (ARR)
                case 0x6B:
                    // Immediate 2 bytes
                    pLine.Instruction = "ARR " + Display_Immediate();
                    pLine.Comment = "And with A, rotate right and test bit 5,6";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // ASL - Arithmetic Shift Left
                // Accumulator 1 byte
                case 0x0A:
                    pLine.Instruction = "ASL A";
                    pLine.Comment = "Shift A left";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                //Zero Page 2 bytes
                case 0x06:
                    pLine.Instruction = "ASL " + Display_ZeroPage();
                    pLine.Comment = "Shift memory left";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed (with X) 2 bytes
                case 0x16:
                    pLine.Instruction = "ASL " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Shift memory left";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x0E:
                    pLine.Instruction = "ASL " + Display_Absolute();
                    pLine.Comment = "Shift memory left";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed (with X) 3 bytes
                case 0x1E:
                    pLine.Instruction = "ASL " + Display_IndexedX();
                    pLine.Comment = "Shift memory left";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (ASR)
                case 0x4B:
                    // Immediate 2 bytes
                    pLine.Instruction = "ASR " + Display_Immediate();
                    pLine.Comment = "And with A, shift right accumulator";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (AXA) - Absolute Indexed (with Y) 3 bytes
                case 0x9F:
                    pLine.Instruction = "AXA " + Display_IndexedY();
                    pLine.Comment = "And X with A and 7";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (AXA) - Indirect Indexed 2 bytes
                case 0x93:
                    pLine.Instruction = "AXA " + Display_PostIndexedIndirect();
                    pLine.Comment = "And X with A and 7";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (AXS)
                case 0xCB:
                    // Immediate 2 bytes
                    pLine.Instruction = "AXS " + Display_Immediate();
                    pLine.Comment = "And X with A, then subtract from X";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0x90:
                    pLine.Instruction = "BCC " + Display_Relative();
                    pLine.Comment = "Branch on Carry = 0";
                    // Display_Relative prints the computed destination, not the raw offset byte.
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0xB0:
                    pLine.Instruction = "BCS " + Display_Relative();
                    pLine.Comment = "Branch on Carry = 1";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0xF0:
                    pLine.Instruction = "BEQ " + Display_Relative();
                    pLine.Comment = "Branch on Zero = 1";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0x24:
                    pLine.Instruction = "BIT " + Display_ZeroPage();
                    pLine.Comment = "Test if equal to Acc., Sign and Overflow";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x2C:
                    pLine.Instruction = "BIT " + Display_Absolute();
                    pLine.Comment = "Test if equal to Acc., Sign and Overflow";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Relative 2 bytes
                case 0x30:
                    pLine.Instruction = "BMI " + Display_Relative();
                    pLine.Comment = "Branch on Sign = 1";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0xD0:
                    pLine.Instruction = "BNE " + Display_Relative();
                    pLine.Comment = "Branch on Zero = 0";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0x10:
                    pLine.Instruction = "BPL " + Display_Relative();
                    pLine.Comment = "Branch on Sign = 0";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // BRK - Break
                case 0x00:
                    pLine.Instruction = "BRK";
                    pLine.Comment = "Force break";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // Relative 2 bytes
                case 0x50:
                    pLine.Instruction = "BVC " + Display_Relative();
                    pLine.Comment = "Branch on Overflow = 0";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Relative 2 bytes
                case 0x70:
                    pLine.Instruction = "BVS " + Display_Relative();
                    pLine.Comment = "Branch on Overflow = 1";
                    pLine.Time = "2**";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // CLC - Clear Carry Flag
                case 0x18:
                    pLine.Instruction = "CLC";
                    pLine.Comment = "Clear Carry flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // CLD - Clear Decimal Mode
                case 0xD8:
                    pLine.Instruction = "CLD";
                    pLine.Comment = "Clear Decimal flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // CLI - Clear Interrupt Disable Bit
                case 0x58:
                    pLine.Instruction = "CLI";
                    pLine.Comment = "Clear Interrupt disable flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // CLV - Clear Overflow Flag
                case 0xB8:
                    pLine.Instruction = "CLV";
                    pLine.Comment = "Clear Overflow flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // CMP - Compare
                // Immediate 2 bytes
                case 0xC9:
                    pLine.Instruction = "CMP " + Display_Immediate();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xC5:
                    pLine.Instruction = "CMP " + Display_ZeroPage();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0xD5:
                    pLine.Instruction = "CMP " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xCD:
                    pLine.Instruction = "CMP " + Display_Absolute();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xDD:
                    pLine.Instruction = "CMP " + Display_IndexedX();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xD9:
                    pLine.Instruction = "CMP " + Display_IndexedY();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0xC1:
                    pLine.Instruction = "CMP " + Display_PreIndexedIndirect();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0xD1:
                    pLine.Instruction = "CMP " + Display_PostIndexedIndirect();
                    pLine.Comment = "Compare with A";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Immediate 2 bytes
                case 0xE0:
                    pLine.Instruction = "CPX " + Display_Immediate();
                    pLine.Comment = "Compare with X";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xE4:
                    pLine.Instruction = "CPX " + Display_ZeroPage();
                    pLine.Comment = "Compare with X";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xEC:
                    pLine.Instruction = "CPX " + Display_Absolute();
                    pLine.Comment = "Compare with X";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Immediate 2 bytes
                case 0xC0:
                    pLine.Instruction = "CPY " + Display_Immediate();
                    pLine.Comment = "Compare with Y";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xC4:
                    pLine.Instruction = "CPY " + Display_ZeroPage();
                    pLine.Comment = "Compare with Y";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xCC:
                    pLine.Instruction = "CPY " + Display_Absolute();
                    pLine.Comment = "Compare with Y";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // DEC - Decrement Memory by One
                // Zero Page 2 bytes
                case 0xC6:
                    pLine.Instruction = "DEC " + Display_ZeroPage();
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0xD6:
                    pLine.Instruction = "DEC " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xCE:
                    pLine.Instruction = "DEC " + Display_Absolute();
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xDE:
                    pLine.Instruction = "DEC " + Display_IndexedX();
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // DEX - Decrement Index Register X by One
                case 0xCA:
                    pLine.Instruction = "DEX";
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // DEY - Decrement Index Register Y by One
                case 0x88:
                    pLine.Instruction = "DEY";
                    pLine.Comment = "Decrement by one";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // undocumented (DCM)
                // Zero Page 2 bytes
                case 0xC7:
                    pLine.Instruction = "DCM " + Display_ZeroPage();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (DCM)
                // Zero Page Indexed 2 bytes
                case 0xD7:
                    pLine.Instruction = "DCM " + Display_ZeroPageIndexedX();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (DCM)
                // Absolute 3 bytes
                case 0xCF:
                    pLine.Instruction = "DCM " + Display_Absolute();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (DCM)
                // Absolute Indexed 3 bytes
                case 0xDF:
                    pLine.Instruction = "DCM " + Display_IndexedX();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "7*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (DCM)
                // Absolute Indexed 3 bytes
                case 0xDB:
                    pLine.Instruction = "DCM " + Display_IndexedY();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "7*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (DCM)
                // Indexed Indirect 2 bytes
                case 0xC3:
                    pLine.Instruction = "DCM " + Display_PreIndexedIndirect();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (DCM)
                // Indirect Indexed 2 bytes
                case 0xD3:
                    pLine.Instruction = "DCM " + Display_PostIndexedIndirect();
                    pLine.Comment = "DEC and CMP";
                    pLine.Time = "8*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented DOP - Vic 20 and C64
                case 0x80:
                // undocumented DOP - Vic 20 and C64
                case 0x82:
                // undocumented DOP - Vic 20 and C64
                case 0x89:
                // undocumented DOP - Vic 20 and C64
                case 0xC2:
                // undocumented DOP - Vic 20 and C64
                case 0xE2:
                    pLine.Instruction = "DOP " + Display_Immediate();
                    // The three DOP groups differ only in operand format and cycle count; each
                    // consumes two bytes.
                    pLine.Comment = "Double NOP, argument has no significance";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented DOP - Vic 20 and C64
                case 0x04:
                // undocumented DOP - Vic 20 and C64
                case 0x44:
                // undocumented DOP - Vic 20 and C64
                case 0x64:
                    pLine.Instruction = "DOP " + Display_ZeroPage();
                    pLine.Comment = "Double NOP, argument has no significance";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented DOP - Vic 20 and C64
                case 0x14:
                // undocumented DOP - Vic 20 and C64
                case 0x34:
                // undocumented DOP - Vic 20 and C64
                case 0x54:
                // undocumented DOP - Vic 20 and C64
                case 0x74:
                // undocumented DOP - Vic 20 and C64
                case 0xD4:
                // undocumented DOP - Vic 20 and C64
                case 0xF4:
                    pLine.Instruction = "DOP " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Double NOP, argument has no significance";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // EOR - Exclusive-OR
                // Immediate 2 bytes
                case 0x49:
                    pLine.Instruction = "EOR " + Display_Immediate();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0x45:
                    pLine.Instruction = "EOR " + Display_ZeroPage();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x55:
                    pLine.Instruction = "EOR " + Display_ZeroPageIndexedX();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x4D:
                    pLine.Instruction = "EOR " + Display_Absolute();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x5D:
                    pLine.Instruction = "EOR " + Display_IndexedX();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x59:
                    pLine.Instruction = "EOR " + Display_IndexedY();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0x41:
                    pLine.Instruction = "EOR " + Display_PreIndexedIndirect();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0x51:
                    pLine.Instruction = "EOR " + Display_PostIndexedIndirect();
                    pLine.Comment = "XOR with A";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented: (ISC) Zero Page 2 bytes
                case 0xE7:
                    pLine.Instruction = "ISC " + Display_ZeroPage();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented: (ISC) Zero Page Indexed 2 bytes
                case 0xF7:
                    pLine.Instruction = "ISC " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented: (ISC) Absolute 3 bytes
                case 0xEF:
                    pLine.Instruction = "ISC " + Display_Absolute();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented: (ISC) Absolute Indexed 3 bytes
                case 0xFF:
                    pLine.Instruction = "ISC " + Display_IndexedX();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented: (ISC) Absolute Indexed 3 bytes
                case 0xFB:
                    pLine.Instruction = "ISC " + Display_IndexedY();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented: (ISC) Indexed Indirect 2 bytes
                case 0xE3:
                    pLine.Instruction = "ISC " + Display_PreIndexedIndirect();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented: (ISC) Indirect Indexed 2 bytes
                case 0xF3:
                    pLine.Instruction = "ISC " + Display_PostIndexedIndirect();
                    pLine.Comment = "Increase by one, then subtract from A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // INC - Increment Memory by One
                // Zero Page 2 bytes
                case 0xE6:
                    pLine.Instruction = "INC " + Display_ZeroPage();
                    pLine.Comment = "Increment by one";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0xF6:
                    pLine.Instruction = "INC " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Increment by one";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xEE:
                    pLine.Instruction = "INC " + Display_Absolute();
                    pLine.Comment = "Increment by one";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xFE:
                    pLine.Instruction = "INC " + Display_IndexedX();
                    pLine.Comment = "Increment by one";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // INX - Increment Index Register X by One
                case 0xE8:
                    pLine.Instruction = "INX";
                    pLine.Comment = "Increment by one";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // INY - Increment Index Register Y by One
                case 0xC8:
                    pLine.Instruction = "INY";
                    pLine.Comment = "Increment by one";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // JMP - Jump
                // Absolute 3 bytes
                case 0x4C:
                    pLine.Instruction = "JMP " + Display_Absolute();
                    pLine.Comment = "Jump absolute";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indirect 3 bytes
                case 0x6C:
                    // Display_Indirect shows the pointer location in parentheses, not the address
                    // stored there.
                    pLine.Instruction = "JMP " + Display_Indirect();
                    pLine.Comment = "Jump indirect";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // JSR - Jump to Subroutine
                // Absolute 3 bytes
                case 0x20:
                    // The listing shows the JSR target as encoded; a device override from
                    // Check_SubroutineCall applies only when the instruction runs.
                    pLine.Instruction = "JSR " + Display_Absolute();
                    pLine.Comment = "Jump to subroutine";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // LDA - Load Accumulator
                // Immediate 2 bytes
                case 0xA9:
                    pLine.Instruction = "LDA " + Display_Immediate();
                    pLine.Comment = "Load to A";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xA5:
                    pLine.Instruction = "LDA " + Display_ZeroPage();
                    pLine.Comment = "Load to A";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0xB5:
                    pLine.Instruction = "LDA " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Load to A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xAD:
                    pLine.Instruction = "LDA " + Display_Absolute();
                    pLine.Comment = "Load to A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xBD:
                    pLine.Instruction = "LDA " + Display_IndexedX();
                    pLine.Comment = "Load to A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xB9:
                    pLine.Instruction = "LDA " + Display_IndexedY();
                    pLine.Comment = "Load to A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0xA1:
                    pLine.Instruction = "LDA " + Display_PreIndexedIndirect();
                    pLine.Comment = "Load to A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0xB1:
                    pLine.Instruction = "LDA " + Display_PostIndexedIndirect();
                    pLine.Comment = "Load to A";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // LDX - Load Index X
                // Immediate 2 bytes
                case 0xA2:
                    pLine.Instruction = "LDX " + Display_Immediate();
                    pLine.Comment = "Load to X";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xA6:
                    pLine.Instruction = "LDX " + Display_ZeroPage();
                    pLine.Comment = "Load to X";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed (with Y) 2 bytes
                case 0xB6:
                    pLine.Instruction = "LDX " + Display_ZeroPageIndexedY();
                    pLine.Comment = "Load to X";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xAE:
                    pLine.Instruction = "LDX " + Display_Absolute();
                    pLine.Comment = "Load to X";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed (with Y) 3 bytes
                case 0xBE:
                    pLine.Instruction = "LDX " + Display_IndexedY();
                    pLine.Comment = "Load to X";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // LDY - Load Index Y
                // Immediate 2 bytes
                case 0xA0:
                    pLine.Instruction = "LDY " + Display_Immediate();
                    pLine.Comment = "Load to Y";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xA4:
                    pLine.Instruction = "LDY " + Display_ZeroPage();
                    pLine.Comment = "Load to Y";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed (with X) 2 bytes
                case 0xB4:
                    pLine.Instruction = "LDY " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Load to Y";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xAC:
                    pLine.Instruction = "LDY " + Display_Absolute();
                    pLine.Comment = "Load to Y";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed (with X) 3 bytes
                case 0xBC:
                    pLine.Instruction = "LDY " + Display_IndexedX();
                    pLine.Comment = "Load to Y";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented: (LAS) Absolute Indexed (with Y) 3 bytes
                case 0xBB:
                    pLine.Instruction = "LAS " + Display_IndexedY();
                    pLine.Comment = "AND SP; store to A, X, SP";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (LAX) - Immediate 2 bytes
                case 0xAB:
                    // Listed with the same LAX text as the memory forms, although Run's immediate
                    // form ANDs the operand into A.
                    pLine.Instruction = "LAX " + Display_Immediate();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (LAX) - Zero Page 2 bytes
                case 0xA7:
                    pLine.Instruction = "LAX " + Display_ZeroPage();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (LAX) - Zero Page Indexed (with Y) 2 bytes
                case 0xB7:
                    pLine.Instruction = "LAX " + Display_ZeroPageIndexedY();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (LAX) - Absolute 3 bytes
                case 0xAF:
                    pLine.Instruction = "LAX " + Display_Absolute();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (LAX) - Absolute Indexed (with Y) 3 bytes
                case 0xBF:
                    pLine.Instruction = "LAX " + Display_IndexedY();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (LAX) - Indexed Indirect 2 bytes
                case 0xA3:
                    pLine.Instruction = "LAX " + Display_PreIndexedIndirect();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (LAX) - Indirect Indexed 2 bytes
                case 0xB3:
                    pLine.Instruction = "LAX " + Display_PostIndexedIndirect();
                    pLine.Comment = "Load to A and X";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // LSR - Logical Shift Right
                // Accumulator 1 byte
                case 0x4A:
                    pLine.Instruction = "LSR A";
                    pLine.Comment = "Shift A right";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // Zero Page 2 bytes
                case 0x46:
                    pLine.Instruction = "LSR " + Display_ZeroPage();
                    pLine.Comment = "Shift memory right";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x56:
                    pLine.Instruction = "LSR " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Shift memory right";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x4E:
                    pLine.Instruction = "LSR " + Display_Absolute();
                    pLine.Comment = "Shift memory right";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x5E:
                    pLine.Instruction = "LSR " + Display_IndexedX();
                    pLine.Comment = "Shift memory right";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // NOP - No Operation
                // Implied 1 bytes
                case 0xEA:

                // NOP (unofficial)
                case 0x1A:
                // NOP (unofficial)
                case 0x3A:
                // NOP (unofficial)
                case 0x5A:
                // NOP (unofficial)
                case 0x7A:
                // NOP (unofficial)
                case 0xDA:
                // NOP (unofficial)
                case 0xFA:
                    pLine.Instruction = "NOP";
                    pLine.Comment = "No operation";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // ORA - Logical Inclusive OR
                // Immediate 2 bytes
                case 0x09:
                    pLine.Instruction = "ORA " + Display_Immediate();
                    pLine.Comment = "OR with A";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0x05:
                    pLine.Instruction = "ORA " + Display_ZeroPage();
                    pLine.Comment = "OR with A";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x15:
                    pLine.Instruction = "ORA " + Display_ZeroPageIndexedX();
                    pLine.Comment = "OR with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x0D:
                    pLine.Instruction = "ORA " + Display_Absolute();
                    pLine.Comment = "OR with A";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x1D:
                    pLine.Instruction = "ORA " + Display_IndexedX();
                    pLine.Comment = "OR with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x19:
                    pLine.Instruction = "ORA " + Display_IndexedY();
                    pLine.Comment = "OR with A";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0x01:
                    pLine.Instruction = "ORA " + Display_PreIndexedIndirect();
                    pLine.Comment = "OR with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0x11:
                    pLine.Instruction = "ORA " + Display_PostIndexedIndirect();
                    pLine.Comment = "OR with A";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // PHA - Push Accumulator
                case 0x48:
                    pLine.Instruction = "PHA";
                    pLine.Comment = "Push A on stack";
                    pLine.Time = "3";
                    disassemblerProgramCounter++;
                    return pLine;

                // PHP - Push Processor Status
                case 0x08:
                    pLine.Instruction = "PHP";
                    pLine.Comment = "Push Status on stack";
                    pLine.Time = "3";
                    disassemblerProgramCounter++;
                    return pLine;

                // PLA - Pull Accumulator
                case 0x68:
                    pLine.Instruction = "PLA";
                    pLine.Comment = "Pull A from stack";
                    pLine.Time = "4";
                    disassemblerProgramCounter++;
                    return pLine;

                // PLP - Pull Processor Status
                case 0x28:
                    pLine.Instruction = "PLP";
                    pLine.Comment = "Pull Status from stack";
                    pLine.Time = "4";
                    disassemblerProgramCounter++;
                    return pLine;

                // undocumented (RLA) Zero Page 2 bytes
                case 0x27:
                    pLine.Instruction = "RLA " + Display_ZeroPage();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RLA) Zero Page Indexed 2 bytes
                case 0x37:
                    pLine.Instruction = "RLA " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RLA) Absolute 3 bytes
                case 0x2F:
                    pLine.Instruction = "RLA " + Display_Absolute();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RLA) Absolute Indexed 3 bytes
                case 0x3F:
                    pLine.Instruction = "RLA " + Display_IndexedX();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RLA) Absolute Indexed 3 bytes
                case 0x3B:
                    pLine.Instruction = "RLA " + Display_IndexedY();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RLA) Indexed Indirect 2 bytes
                case 0x23:
                    pLine.Instruction = "RLA " + Display_PreIndexedIndirect();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RLA) Indirect Indexed 2 bytes
                case 0x33:
                    pLine.Instruction = "RLA " + Display_PostIndexedIndirect();
                    pLine.Comment = "Rotate left, then and with A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // ROL - Rotate Left
                // Accumulator 1 byte
                case 0x2A:
                    pLine.Instruction = "ROL A";
                    pLine.Comment = "Roll A left";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // Zero Page 2 bytes
                case 0x26:
                    pLine.Instruction = "ROL " + Display_ZeroPage();
                    pLine.Comment = "Roll memory left";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x36:
                    pLine.Instruction = "ROL " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Roll memory left";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x2E:
                    pLine.Instruction = "ROL " + Display_Absolute();
                    pLine.Comment = "Roll memory left";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x3E:
                    pLine.Instruction = "ROL " + Display_IndexedX();
                    pLine.Comment = "Roll memory left";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // ROR - Rotate Right
                // Accumulator 1 byte
                case 0x6A:
                    pLine.Instruction = "ROR A";
                    pLine.Comment = "Roll A right";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // Zero Page 2 bytes
                case 0x66:
                    pLine.Instruction = "ROR " + Display_ZeroPage();
                    pLine.Comment = "Roll memory right";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RRA) Zero Page 2 bytes
                case 0x67:
                    pLine.Instruction = "RRA " + Display_ZeroPage();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x76:
                    pLine.Instruction = "ROR " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Roll memory right";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RRA) Zero Page Indexed 2 bytes
                case 0x77:
                    pLine.Instruction = "RRA " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x6E:
                    pLine.Instruction = "ROR " + Display_Absolute();
                    pLine.Comment = "Roll memory right";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RRA) Absolute 3 bytes
                case 0x6F:
                    pLine.Instruction = "RRA " + Display_Absolute();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x7E:
                    pLine.Instruction = "ROR " + Display_IndexedX();
                    pLine.Comment = "Roll memory right";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RRA) Absolute Indexed 3 bytes
                case 0x7F:
                    pLine.Instruction = "RRA " + Display_IndexedX();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RRA) Absolute Indexed 3 bytes
                case 0x7B:
                    pLine.Instruction = "RRA " + Display_IndexedY();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (RRA) Indexed Indirect 2 bytes
                case 0x63:
                    pLine.Instruction = "RRA " + Display_PreIndexedIndirect();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (RRA) Indirect Indexed 2 bytes
                case 0x73:
                    pLine.Instruction = "RRA " + Display_PostIndexedIndirect();
                    pLine.Comment = "Rotate right, then add memory to A";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // RTI - Return from Interrupt
                case 0x40:
                    pLine.Instruction = "RTI";
                    pLine.Comment = "Return from interrupt";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // RTS - Return from Subroutine
                case 0x60:
                    pLine.Instruction = "RTS";
                    pLine.Comment = "Return from subroutine";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 1;
                    return pLine;

                // SBC - Subtract with Carry
                // Undocumented: 0xEB is handled the same as 0xE9
                case 0xEB:
                // Immediate 2 bytes
                case 0xE9:
                    // 0xEB falls through to the 0xE9 line and prints as an ordinary immediate SBC.
                    pLine.Instruction = "SBC " + Display_Immediate();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page 2 bytes
                case 0xE5:
                    pLine.Instruction = "SBC " + Display_ZeroPage();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0xF5:
                    pLine.Instruction = "SBC " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0xED:
                    pLine.Instruction = "SBC " + Display_Absolute();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xFD:
                    pLine.Instruction = "SBC " + Display_IndexedX();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0xF9:
                    pLine.Instruction = "SBC " + Display_IndexedY();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "4*";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0xE1:
                    pLine.Instruction = "SBC " + Display_PreIndexedIndirect();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0xF1:
                    pLine.Instruction = "SBC " + Display_PostIndexedIndirect();
                    pLine.Comment = "Subtract from A with carry";
                    pLine.Time = "5*";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // SEC - Set Carry Flag
                case 0x38:
                    pLine.Instruction = "SEC";
                    pLine.Comment = "Set Carry flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // SED - Set Decimal Mode
                case 0xF8:
                    pLine.Instruction = "SED";
                    pLine.Comment = "Set Decimal flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // SEI - Set Interrupt Disable Status
                case 0x78:
                    pLine.Instruction = "SEI";
                    pLine.Comment = "Set Interrupt disable flag";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // undocumented (SLO) Zero Page 2 bytes
                case 0x07:
                    pLine.Instruction = "SLE " + Display_ZeroPage();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SLO) Zero Page Indexed 2 bytes
                case 0x17:
                    pLine.Instruction = "SLE " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SLO) Absolute 3 bytes
                case 0x0F:
                    pLine.Instruction = "SLE " + Display_Absolute();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SLO) Absolute Indexed 3 bytes
                case 0x1F:
                    pLine.Instruction = "SLE " + Display_IndexedX();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SLO) Absolute Indexed 3 bytes
                case 0x1B:
                    pLine.Instruction = "SLE " + Display_IndexedY();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SLO) Indexed Indirect 2 bytes
                case 0x03:
                    pLine.Instruction = "SLE " + Display_PreIndexedIndirect();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SLO) Indirect Indexed 2 bytes
                case 0x13:
                    pLine.Instruction = "SLE " + Display_PostIndexedIndirect();
                    pLine.Comment = "Shift left then OR accumulator with memory";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SRE) Zero Page 2 bytes
                case 0x47:
                    pLine.Instruction = "SRE " + Display_ZeroPage();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SRE) Zero Page Indexed 2 bytes
                case 0x57:
                    pLine.Instruction = "SRE " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SRE) Absolute 3 bytes
                case 0x4F:
                    pLine.Instruction = "SRE " + Display_Absolute();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SRE) Absolute Indexed 3 bytes
                case 0x5F:
                    pLine.Instruction = "SRE " + Display_IndexedX();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SRE) Absolute Indexed 3 bytes
                case 0x5B:
                    pLine.Instruction = "SRE " + Display_IndexedY();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "7";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented (SRE) Indexed Indirect 2 bytes
                case 0x43:
                    pLine.Instruction = "SRE " + Display_PreIndexedIndirect();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // undocumented (SRE) Indirect Indexed 2 bytes
                case 0x53:
                    pLine.Instruction = "SRE " + Display_PostIndexedIndirect();
                    pLine.Comment = "Shift right then EOR accumulator with memory";
                    pLine.Time = "8";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // STA - Store Accumulator
                // Zero Page 2 bytes
                case 0x85:
                    pLine.Instruction = "STA " + Display_ZeroPage();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x95:
                    pLine.Instruction = "STA " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x8D:
                    pLine.Instruction = "STA " + Display_Absolute();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x9D:
                    pLine.Instruction = "STA " + Display_IndexedX();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x99:
                    pLine.Instruction = "STA " + Display_IndexedY();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Indexed Indirect 2 bytes
                case 0x81:
                    pLine.Instruction = "STA " + Display_PreIndexedIndirect();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Indirect Indexed 2 bytes
                case 0x91:
                    pLine.Instruction = "STA " + Display_PostIndexedIndirect();
                    pLine.Comment = "Store A in memory";
                    pLine.Time = "6";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // STX - Store Index X
                // Zero Page 2 bytes
                case 0x86:
                    pLine.Instruction = "STX " + Display_ZeroPage();
                    pLine.Comment = "Store X in memory";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x96:
                    pLine.Instruction = "STX " + Display_ZeroPageIndexedY();
                    pLine.Comment = "Store X in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x8E:
                    pLine.Instruction = "STX " + Display_Absolute();
                    pLine.Comment = "Store X in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // STY - Store Index Y
                // Zero Page 2 bytes
                case 0x84:
                    pLine.Instruction = "STY " + Display_ZeroPage();
                    pLine.Comment = "Store Y in memory";
                    pLine.Time = "3";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Zero Page Indexed 2 bytes
                case 0x94:
                    pLine.Instruction = "STY " + Display_ZeroPageIndexedX();
                    pLine.Comment = "Store Y in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 2;
                    return pLine;

                // Absolute 3 bytes
                case 0x8C:
                    pLine.Instruction = "STY " + Display_Absolute();
                    pLine.Comment = "Store Y in memory";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x9E:
                    // 0x9E and 0x9C sit among the STY cases but print as SXA and SYA.
                    pLine.Instruction = "SXA " + Display_IndexedY();
                    pLine.Comment = "X AND high byte in memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // Absolute Indexed 3 bytes
                case 0x9C:
                    pLine.Instruction = "SYA " + Display_IndexedX();
                    pLine.Comment = "Y AND high byte in memory";
                    pLine.Time = "5";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // TAX - Transfer Accumulator to Index X
                case 0xAA:
                    pLine.Instruction = "TAX";
                    pLine.Comment = "Accumulator to Register X";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // TAY - Transfer Accumulator to Index Y
                case 0xA8:
                    pLine.Instruction = "TAY";
                    pLine.Comment = "Accumulator to Register Y";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // TSX - Transfer Stack Pointer to Index X
                case 0xBA:
                    pLine.Instruction = "TSX";
                    pLine.Comment = "Stack pointer to Register X";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // TXA - Transfer Index X to Accumulator
                case 0x8A:
                    pLine.Instruction = "TXA";
                    pLine.Comment = "Register X to Accumulator";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // TXS - Transfer Index X to Stack Register
                case 0x9A:
                    pLine.Instruction = "TXS";
                    pLine.Comment = "Register X to Stack pointer";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // TYA - Transfer Index Y to Accumulator
                case 0x98:
                    pLine.Instruction = "TYA";
                    pLine.Comment = "Register Y to Accumulator";
                    pLine.Time = "2";
                    disassemblerProgramCounter++;
                    return pLine;

                // undocumented - Tripple NOP (Absolute)
                case 0x0C:
                    pLine.Instruction = "TOP " + Display_Absolute();
                    pLine.Comment = "Tripple NOP, argument has no significance";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // undocumented - Tripple NOP (Absolute Indexed X)
                case 0x1C:
                case 0x3C:
                case 0x5C:
                case 0x7C:
                case 0xDC:
                case 0xFC:
                    // Six encodings share one line format, and each consumes three bytes.
                    pLine.Instruction = "TOP " + Display_IndexedX();
                    pLine.Comment = "Tripple NOP, argument has no significance";
                    pLine.Time = "4";
                    disassemblerProgramCounter += 3;
                    return pLine;

                // XAA - X -> A, A AND VAL (Immediate) - Usafe instruction
                case 0x8B:
                    pLine.Instruction = "XAA " + Display_Immediate();
                    pLine.Comment = "XAA - X -> A, A AND VAL";
                    pLine.Time = "2";
                    disassemblerProgramCounter += 2;
                    return pLine;


                default:
                    // Unknown opcodes print as ??? with no cycle count and consume one byte, so
                    // the listing moves on.
                    pLine.Instruction = "???";
                    pLine.Time = "";
                    disassemblerProgramCounter++;
                    return pLine;
            }
        }

        // Instructions with arguments
        private string Display_Immediate()
        {
            // Immediate operands print as #$ plus two hex digits, without masking.
            byte val = memory.ReadByte(disassemblerProgramCounter + 1);
            return "#$" + val.ToString("X2");
        }

        private string Display_Relative()
        {
            // Computes the destination exactly as Branch does: at 0x1000, an offset of 0x10 gives
            // 0x1012, and 0xFE gives 0x1000.
            byte dist = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort result = (ushort)(disassemblerProgramCounter + 2);

            if ((dist & FLAG_SIGN) == FLAG_SIGN)
                result -= (ushort)(256 - dist);
            else
                result += dist;

            // X2 is only a minimum width, so a 16-bit destination such as 0x1012 prints all four
            // digits. Unlike the absolute forms, it is not masked.
            return "$" + result.ToString("X2");
        }

        private string Display_ZeroPage()
        {
            byte val = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + val.ToString("X2");
        }

        private string Display_ZeroPageIndexedX()
        {
            byte val = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + val.ToString("X2") + ",X";
        }

        private string Display_ZeroPageIndexedY()
        {
            byte val = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + val.ToString("X2") + ",Y";
        }

        private string Display_Absolute()
        {
            // Operands are stored low byte first: bytes 0x34 0x12 give $1234, which is then masked
            // with accessMask.
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            ushort val2 = (ushort)memory.ReadByte(disassemblerProgramCounter + 2);

            return "$" + ((ushort)(val2 * 0x100 + val1) & memory.accessMask).ToString("X4");
        }

        private string Display_IndexedX()
        {
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            ushort val2 = (ushort)memory.ReadByte(disassemblerProgramCounter + 2);

            return "$" + ((ushort)(val2 * 0x100 + val1) & memory.accessMask).ToString("X4") + ",X";
        }

        private string Display_IndexedY()
        {
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            ushort val2 = (ushort)memory.ReadByte(disassemblerProgramCounter + 2);

            return "$" + ((ushort)(val2 * 0x100 + val1) & memory.accessMask).ToString("X4") + ",Y";
        }

        private string Display_Indirect()
        {
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            ushort val2 = (ushort)memory.ReadByte(disassemblerProgramCounter + 2);

            // The pointer location is masked like an absolute operand and wrapped in $( ).
            return "$(" + ((ushort)(val2 * 0x100 + val1) & memory.accessMask).ToString("X4") + ")";
        }

        private string Display_PreIndexedIndirect()
        {
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            // Only the zero-page byte is shown; X is added at run time.
            return "$(" + val1.ToString("X2") + ",X)";
        }

        private string Display_PostIndexedIndirect()
        {
            ushort val1 = (ushort)memory.ReadByte(disassemblerProgramCounter + 1);
            // The pointer byte is shown with Y outside the parentheses, since Y is added after the
            // pointer is read.
            return "$(" + val1.ToString("X2") + "),Y";
        }

        /// <summary>
        /// Extracts the address from a listing line such as 'LDA $1234,X', returning 0x1234, or -1
        /// when there is no '$' operand.
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {
            if (instruction.IndexOf(' ') == -1)
                return -1;

            // Cut of first argument
            instruction = instruction.Substring(instruction.IndexOf(' ') + 1);
            // Immediate ('#$12'), accumulator ('A') and similar operands fail here and return -1.
            if (instruction[0] != '$')
                return -1;

            // Cut off second argument
            string addressStr = null;
            // Everything after the first comma is dropped: '$1234,X' leaves '1234', and '$(12),Y'
            // leaves '(12)'.
            if (instruction.IndexOf(',') != -1)
                addressStr = instruction.Substring(1, instruction.IndexOf(',') - 1);
            else
                addressStr = instruction.Substring(1);

            // Parentheses are stripped: '(1234)' from JMP indirect gives '1234', and the '(12'
            // left over from '$(12,X)' gives '12'.
            if(addressStr[0] == '(')
            {
                if (addressStr.EndsWith(")"))
                    addressStr = addressStr.Substring(1, addressStr.Length - 2);
                else
                    addressStr = addressStr.Substring(1, addressStr.Length - 1);
            }

            try
            {
                // Any parse failure is swallowed and falls through to -1.
                return Convert.ToInt32("0x" + addressStr, 16);
            }
            catch (Exception) { }

            return -1;
        }
    }
}
