/*
 * Emulates a 65C02-family processor one step at a time, and also traces and disassembles the
 * program it runs. Callers queue reset, interrupt, single-step and resume requests with
 * ChangeState. Each Run call first turns at most one queued request into the current state and
 * services reset, NMI or IRQ entry without executing an instruction; otherwise it decodes one
 * opcode at programCounter into a private handler, which moves programCounter and stores
 * cyclesSpent for Run to add to totalCyclesSpent. Handlers share the register fields, the
 * status-flag helpers and the page-one stack, and go through the device memory object for every
 * read and write. Preassemble traces reachable code from the vector targets, the current counter
 * and recent call-stack entries into sorted start-end blocks, and Disassemble uses those blocks to
 * decide whether an address is shown as an instruction or as raw bytes.
 */
using System;
using System.Collections.Generic;


namespace Pantheon.Emulators
{

    /// <summary>
    /// Registers are public fields that code outside the class can read and set; flag, stack and
    /// addressing work goes through the private helpers further down.
    /// </summary>
    public class WDC65C02 : CPU
    {
        #region----constants
        
        /// <summary>
        /// Stack_Push and Stack_Pull add the 8-bit stackPointer to STACK_START, so every stack
        /// access lands between $0100 and $01FF; SBC also compares against this constant as the
        /// plain number 0x100.
        /// </summary>
        const uint STACK_START = 0x0100;
        const uint STACK_END = 0x01FF;
        /// <summary>
        /// Each vector constant is the address of a two-byte entry read with ReadWord. The
        /// constructor and Run load programCounter from these entries, Preassemble seeds tracing
        /// from their targets, and Disassemble labels both the targets and the vector bytes
        /// themselves.
        /// </summary>
        const uint NMI_ADDRESS = 0xFFFA;
        const uint RESET_ADDRESS = 0xFFFC;
        const uint IRQ_ADDRESS = 0xFFFE;

        const uint CPUSTATE_INIT = RESET;           // the CPU states, as the values Run tests
        const uint CPUSTATE_IRQ = IRQ_MASKABLE;
        const uint CPUSTATE_NMI = IRQ_NONMASKABLE;
        /// <summary>
        /// While the state is single-step, Run charges one cycle per call and executes nothing
        /// until another queued request, such as resume, changes the state.
        /// </summary>
        const uint CPUSTATE_SINGLESTEP = HALT;
        const uint CPUSTATE_RUNNING = RUN;

        /// <summary>
        /// Publishes the single-step state value to code outside this class under the name WAR.
        /// </summary>
        public class State
        {
            public const uint WAR = CPUSTATE_SINGLESTEP;    // halted while Suzy draws sprites
        }

        const byte FLAG_CARRY = 0x01;               // bit value of each flag in the Status register
        const byte FLAG_ZERO = 0x02;
        const byte FLAG_IRQ_DISABLE = 0x04;
        const byte FLAG_DECIMAL = 0x08;
        const byte FLAG_BREAK = 0x10;
        /// <summary>
        /// Bit 5 is forced on by both constructors and by reset handling; PLP can still change it
        /// because it loads the status byte whole.
        /// </summary>
        const byte FLAG_NOTUSED = 0x20;
        const byte FLAG_OVERFLOW = 0x40;
        const byte FLAG_SIGN = 0x80;

        #endregion

        #region----variables

        public byte accumulator;                        // CPU registers
        public byte registerX;
        public byte registerY;
        public ushort programCounter;              // CPU program counter is 16 bit
        /// <summary>
        /// Offset of the next free stack byte within page one. Push writes and then decrements,
        /// pull increments and then reads, and byte arithmetic wraps $00 to $FF. The constructors
        /// leave it at the C# default of 0.
        /// </summary>
        public byte stackPointer;
        /// <summary>
        /// Flag byte built from the FLAG_ constants; it is pushed and pulled whole by interrupt
        /// entry, BRK, PHP, PLP and RTI.
        /// </summary>
        public byte statusRegister;

        /// <summary>
        /// Branch sets it when the high byte of the taken target differs from that of the address
        /// after the branch; Branch2 does not touch it.
        /// </summary>
        bool branchToDifferentPage;                     // internal for keeping track of cycles

        #endregion

        #region----de/assembler variables

        /// <summary>
        /// One-shot switch for Disassemble: it is set after a RESET, NMI or IRQ label line is
        /// returned, so the next call at the same address decodes the instruction instead of
        /// repeating the label, and it is cleared again after that.
        /// </summary>
        bool markedLocation = false;

        List<ushort> preStart = new List<ushort>();         // lists keeping track of start-end
        List<ushort> preEnd = new List<ushort>();           //  locations of preassembled code
        /// <summary>
        /// Parallel to preStart and preEnd, so one index is one traced block; preCurr holds the
        /// block's scan position during tracing and is set to 0 once the block has ended.
        /// </summary>
        List<ushort> preCurr = new List<ushort>();
        
        #endregion

        #region----Constructors

        /// <summary>
        /// Skips the base constructor that takes a device; ReadSnapshot builds its temporary
        /// instance with this constructor.
        /// </summary>
        protected WDC65C02() { } // this is a protected constructor to be used only in SetSnapshot

        /// <summary>
        /// Starts from the reset vector. It records the vector address and its target as the first
        /// call-stack pair, which is why Program_InsideSubroutine treats a single entry as top
        /// level, and it charges the six reset cycles.
        /// </summary>
        public WDC65C02(Device device) : base(device)
        {
            state = CPUSTATE_RUNNING;
            programCounter = memory.ReadWord(RESET_ADDRESS);  // reset gets the start address from $FFFC/D with a double byte 
            callStackFrom.Add(RESET_ADDRESS);
            callStackTo.Add(programCounter);
            SetFlag_NotUsed();                              // always set
            // Six cycles for the reset sequence, the same count Run charges when it serves a
            // queued reset.
            totalCyclesSpent = 6;
        }

        /// <summary>
        /// Starts at an address chosen by the caller instead of the reset vector; the first
        /// call-stack pair uses that address as both source and target.
        /// </summary>
        public WDC65C02(Device device, UInt16 address) : base(device)
        {
            state = CPUSTATE_RUNNING;
            programCounter = address;
            callStackFrom.Add(address);
            callStackTo.Add(programCounter);
            SetFlag_NotUsed();                              // always set
            totalCyclesSpent = 6;
        }

        #endregion



        #region----change CPU state

        /// <summary>
        /// Queues a request bit in pendingState for Run to act on. Requests combine with OR, so the
        /// same request made twice before Run consumes it counts once. An IRQ request is refused
        /// with false while the interrupt-disable flag is set, which drops it rather than holding
        /// it; every other request, NMI included, is accepted and returns true.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if (newState == CPUSTATE_IRQ)
            {                               // if IRQ is disabled
                if ((statusRegister & FLAG_IRQ_DISABLE) == FLAG_IRQ_DISABLE)
                    return false;               // then ignore IRQ request
            }
            pendingState |= newState;
            return true;
        }

        #endregion

        #region----execute program

        /// <summary>
        /// Advances the CPU by one step and returns true on every path. Queued requests are served
        /// one per call, in the order bit 1 (reset), 16 (single-step), 8 (NMI), 4 (IRQ) and 32
        /// (resume). Reset, NMI and IRQ entry each take a whole call and execute no instruction,
        /// and single-step state uses one call per cycle until it is left. In every other case one
        /// opcode is decoded, and its handler sets programCounter and cyclesSpent.
        /// </summary>
        public override bool Run()
        {
            /***** CPU main loop *****/
            if (pendingState > 0)
            {
                // give RESET priority 
                if ((pendingState & 1) == 1)
                {
                    // Bit 1 wins over every other bit and wipes the whole queue, so any NMI, IRQ
                    // or step request queued together with it is discarded.
                    state = CPUSTATE_INIT;
                    pendingState = 0;
                }
                else if ((pendingState & 16) == 16)
                {
                    state = CPUSTATE_SINGLESTEP;
                    // Subtracting clears only this bit because the test above proved it was set;
                    // any other queued bits stay for later calls.
                    pendingState -= 16;
                }
                else if ((pendingState & 8) == 8)
                {
                    // NMI is served before IRQ. With both queued, the IRQ bit waits one more call;
                    // by then NMI entry has set the interrupt-disable flag, but the bit is already
                    // in the queue and is still served, because the flag is only checked in
                    // ChangeState.
                    state = CPUSTATE_NMI;
                    pendingState -= 8;         // clear NMI flag
                }
                else if ((pendingState & 4) == 4)
                {
                    // An IRQ that reached the queue is served here even if interrupt-disable has
                    // been set since it was accepted.
                    state = CPUSTATE_IRQ;
                    pendingState -= 4;         // clear IRQ flag
                }
                else if ((pendingState & 32) == 32)
                {
                    // A resume request is consulted only when no higher-priority bit is pending;
                    // it is the way single-step state returns to normal execution.
                    state = CPUSTATE_RUNNING;
                    pendingState -= 32;
                }
            }

            // Only the special states are handled here; the running state falls through to
            // instruction decoding below.
            switch (state)
            {
                case CPUSTATE_INIT:
                    // https://wiki.nesdev.com/w/index.php/CPU_power_up_state( after_reset )
                    programCounter = (ushort)memory.ReadWord(RESET_ADDRESS);
                    // Each reset appends another vector-to-target pair, so callStackFrom grows by
                    // one per reset. Registers other than programCounter and bit 5 of the status
                    // keep their values.
                    callStackFrom.Add(RESET_ADDRESS);
                    callStackTo.Add(programCounter);
                    SetFlag_NotUsed();                              // always set
                    // Reset replaces the cycle total with 6 instead of adding to it.
                    cyclesSpent = 6;
                    totalCyclesSpent = cyclesSpent;
                    state = CPUSTATE_RUNNING;
                    return true;

                // NMI entry pushes the return address high byte first, then the low byte, then the
                // status, so RTI pulls them in reverse order: status, low, high. programCounter
                // already points at the next instruction, because entry happens between
                // instructions.
                case CPUSTATE_NMI:
                    Stack_Push((byte)((programCounter) / 256));
                    Stack_Push((byte)((programCounter) % 256));
                    // Break and decimal are cleared before the status push, so the saved copy
                    // carries B=0, which tells a hardware interrupt apart from BRK.
                    // Interrupt-disable is set only after the push, so RTI restores the setting
                    // that was in force before entry.
                    ClearFlag_Break();
                    ClearFlag_Decimal();
                    Stack_Push(statusRegister);
                    SetFlag_InterruptDisable();
                    // Execution continues at the address stored in the NMI vector; the next Run
                    // call executes the handler's first instruction.
                    programCounter = (ushort)memory.ReadWord(NMI_ADDRESS);
                    // Seven cycles for the entry sequence, added to the running total.
                    cyclesSpent = 7;
                    totalCyclesSpent += cyclesSpent;
                    state = CPUSTATE_RUNNING;
                    return true;
                // Same sequence as NMI apart from the vector used; an IRQ is only queued after
                // ChangeState found interrupt-disable clear.
                case CPUSTATE_IRQ:
                    Stack_Push((byte)((programCounter) / 256));
                    Stack_Push((byte)((programCounter) % 256));
                    ClearFlag_Break();
                    ClearFlag_Decimal();
                    Stack_Push(statusRegister);
                    SetFlag_InterruptDisable();
                    // https://wiki.nesdev.com/w/index.php/CPU_memory_map
                    programCounter = (ushort)memory.ReadWord(IRQ_ADDRESS);
                    cyclesSpent = 7;
                    totalCyclesSpent += cyclesSpent;
                    state = CPUSTATE_RUNNING;
                    return true;

                // Single-step state spins: each call charges one cycle, leaves programCounter
                // alone and keeps the state until another queued request replaces it.
                case CPUSTATE_SINGLESTEP:
                    cyclesSpent = 1;
                    totalCyclesSpent += cyclesSpent;
                    return true;
            }
            /***** Decode and Execute Instruction *****/

            switch (memory.ReadByte(programCounter))
            {
                /***** ADC - Add with Carry to Accumulator *****/
                case 0x69: ADC_Immediate(); break;
                // Two-byte forms (immediate, zero page, zero page indexed and the indirect modes)
                // and three-byte absolute forms each have their own handler, which advances
                // programCounter by its own length.
                case 0x65: ADC_ZeroPage(); break;
                case 0x75: ADC_ZeroPageIndexed(); break;
                case 0x6d: ADC_Absolute(); break;
                case 0x7d: ADC_AbsoluteIndexedX(); break;
                case 0x79: ADC_AbsoluteIndexedY(); break;
                case 0x61: ADC_IndexedIndirect(); break;
                case 0x71: ADC_IndirectIndexed(); break;
                // 0x72 is the (zp) form, like 0x12, 0x32, 0x52, 0x92, 0xB2, 0xD2 and 0xF2 in the
                // other groups; their handlers reuse the (zp),Y address helper with an index of 0.
                case 0x72: ADC_Indirect(); break;

                /***** AND - AND Accumulator *****/
                case 0x29: AND_Immediate(); break;
                case 0x25: AND_ZeroPage(); break;
                case 0x35: AND_ZeroPageIndexed(); break;
                case 0x2d: AND_Absolute(); break;
                case 0x3d: AND_AbsoluteIndexedX(); break;
                case 0x39: AND_AbsoluteIndexedY(); break;
                case 0x21: AND_IndexedIndirect(); break;
                case 0x31: AND_IndirectIndexed(); break;
                case 0x32: AND_Indirect(); break;

                /***** ASL - Arithmetic Shift Left *****/
                case 0x0a: ASL_Accumulator(); break;
                case 0x06: ASL_ZeroPage(); break;
                case 0x16: ASL_ZeroPageIndexed(); break;
                case 0x0e: ASL_Absolute(); break;
                case 0x1e: ASL_AbsoluteIndexed(); break;

                /***** BBR - Branch on Bit Reset *****/
                case 0x0F: BBR(0); break;
                // For BBR and BBS the high nibble of the opcode selects the tested bit, and that
                // bit number is passed to the shared handler.
                case 0x1F: BBR(1); break;
                case 0x2F: BBR(2); break;
                case 0x3F: BBR(3); break;
                case 0x4F: BBR(4); break;
                case 0x5F: BBR(5); break;
                case 0x6F: BBR(6); break;
                case 0x7F: BBR(7); break;

                /***** BBS - Branch on Bit Set *****/
                case 0x8F: BBS(0); break;
                case 0x9F: BBS(1); break;
                case 0xAF: BBS(2); break;
                case 0xBF: BBS(3); break;
                case 0xCF: BBS(4); break;
                case 0xDF: BBS(5); break;
                case 0xEF: BBS(6); break;
                case 0xFF: BBS(7); break;

                /***** BCC - Branch on Carry Clear *****/
                case 0x90: BCC(); break;

                /***** BCS - Branch on Carry Set *****/
                case 0xb0: BCS(); break;

                /***** BEQ - Branch on Zero Set *****/
                case 0xf0: BEQ(); break;

                /***** BIT - Test Bits in Memory and Accumulator *****/
                case 0x89: BIT_Immediate(); break;
                // 0x89 is the immediate BIT form, which updates only the zero flag; the memory
                // forms also copy bits 7 and 6.
                case 0x24: BIT_ZeroPage(); break;
                case 0x34: BIT_ZeroPageIndexed(); break;
                case 0x2c: BIT_Absolute(); break;
                case 0x3c: BIT_AbsoluteIndexed(); break;

                /***** BMI - Branch on Minus *****/
                case 0x30: BMI(); break;

                /***** BNE - Branch on Not Zero *****/
                case 0xd0: BNE(); break;

                /***** BPL - Branch on Plus *****/
                case 0x10: BPL(); break;

                /***** BRA - Branch Always *****/
                case 0x80: BRA(); break;

                /***** BRK - Force Break *****/
                case 0x00: BRK(); break;

                /***** BVC - Branch on Overflow Clear *****/
                case 0x50: BVC(); break;

                /***** BVS - Branch on Overflow Set *****/
                case 0x70: BVS(); break;

                /***** CLC - Clear Carry Flag *****/
                case 0x18: CLC(); break;

                /***** CLD - Clear Decimal Mode *****/
                case 0xD8: CLD(); break;

                /***** CLI - Clear Interrupt Disable *****/
                case 0x58: CLI(); break;

                /***** CLV - Clear Overflow Flag *****/
                case 0xB8: CLV(); break;

                /***** CMP - Compare with Accumulator *****/
                case 0xC9: CMP_Immediate(); break;
                case 0xC5: CMP_ZeroPage(); break;
                case 0xD5: CMP_ZeroPageIndexed(); break;
                case 0xCD: CMP_Absolute(); break;
                case 0xDD: CMP_AbsoluteIndexedX(); break;
                case 0xD9: CMP_AbsoluteIndexedY(); break;
                case 0xC1: CMP_IndexedIndirect(); break;
                case 0xD1: CMP_IndirectIndexed(); break;
                case 0xD2: CMP_Indirect(); break;

                /***** CPX - Compare with Register X *****/
                case 0xE0: CPX_Immediate(); break;
                case 0xE4: CPX_ZeroPage(); break;
                case 0xEC: CPX_Absolute(); break;

                /***** CPY - Compare with Register Y *****/
                case 0xC0: CPY_Immediate(); break;
                case 0xC4: CPY_ZeroPage(); break;
                case 0xCC: CPY_Absolute(); break;

                /***** DEC - Decrement Memory / Accumulator *****/
                case 0xC6: DEC_ZeroPage(); break;
                case 0xD6: DEC_ZeroPageIndexed(); break;
                case 0xCE: DEC_Absolute(); break;
                case 0xDE: DEC_AbsoluteIndexed(); break;
                // 0x3A and 0x1A act on the accumulator (DEA and INA); the memory forms go through
                // the DEC and INC helpers.
                case 0x3A: DEA(); break;

                /***** DEX - Decrement Register X *****/
                case 0xCA: DEX(); break;

                /***** DEY - Decrement Register Y *****/
                case 0x88: DEY(); break;

                /***** EOR - Exclusive OR with Accumulator *****/
                case 0x49: EOR_Immediate(); break;
                case 0x45: EOR_ZeroPage(); break;
                case 0x55: EOR_ZeroPageIndexed(); break;
                case 0x4d: EOR_Absolute(); break;
                case 0x5d: EOR_AbsoluteIndexedX(); break;
                case 0x59: EOR_AbsoluteIndexedY(); break;
                case 0x41: EOR_IndexedIndirect(); break;
                case 0x51: EOR_IndirectIndexed(); break;
                case 0x52: EOR_Indirect(); break;

                /***** INC - Increment Memory / Accumulator *****/
                case 0xE6: INC_ZeroPage(); break;
                case 0xF6: INC_ZeroPageIndexed(); break;
                case 0xEE: INC_Absolute(); break;
                case 0xFE: INC_AbsoluteIndexed(); break;
                case 0x1A: INA(); break;

                /***** INX - Increment Register X *****/
                case 0xE8: INX(); break;

                /***** INY - Increment Register Y *****/
                case 0xC8: INY(); break;

                /***** JMP - JuMP *****/
                case 0x4C: JMP_Absolute(); break;
                case 0x6C: JMP_Indirect(); break;
                // 0x7C jumps through a pointer stored at the absolute operand plus X.
                case 0x7C: JMP_IndexedIndirect(); break;

                /***** JSR - Jump to Subroutine *****/
                case 0x20: JSR(); break;

                /***** LDA - Load Accumulator *****/
                case 0xA9: LDA_Immediate(); break;
                case 0xA5: LDA_ZeroPage(); break;
                case 0xB5: LDA_ZeroPageIndexed(); break;
                case 0xAD: LDA_Absolute(); break;
                case 0xBD: LDA_AbsoluteIndexedX(); break;
                case 0xB9: LDA_AbsoluteIndexedY(); break;
                case 0xA1: LDA_IndexedIndirect(); break;
                case 0xB1: LDA_IndirectIndexed(); break;
                case 0xB2: LDA_Indirect(); break;

                /***** LDX - Load Register X *****/
                case 0xA2: LDX_Immediate(); break;
                case 0xA6: LDX_ZeroPage(); break;
                case 0xB6: LDX_ZeroPageIndexed(); break;
                case 0xAE: LDX_Absolute(); break;
                case 0xBE: LDX_AbsoluteIndexed(); break;

                /***** LDY - Load Register Y *****/
                case 0xA0: LDY_Immediate(); break;
                case 0xA4: LDY_ZeroPage(); break;
                case 0xB4: LDY_ZeroPageIndexed(); break;
                case 0xAC: LDY_Absolute(); break;
                case 0xBC: LDY_AbsoluteIndexed(); break;

                /***** LSR - Logical Shift Right *****/
                case 0x4a: LSR_Accumulator(); break;
                case 0x46: LSR_ZeroPage(); break;
                case 0x56: LSR_ZeroPageIndexed(); break;
                case 0x4e: LSR_Absolute(); break;
                case 0x5e: LSR_AbsoluteIndexed(); break;

                /***** NOP - No Operation *****/
                case 0xea: NOP(); break;
                case 0x03: NOP1(); break; // this is an undocumented NOP

                /***** ORA - OR with Accumulator *****/
                case 0x09: ORA_Immediate(); break;
                case 0x05: ORA_ZeroPage(); break;
                case 0x15: ORA_ZeroPageIndexed(); break;
                case 0x0d: ORA_Absolute(); break;
                case 0x1d: ORA_AbsoluteIndexedX(); break;
                case 0x19: ORA_AbsoluteIndexedY(); break;
                case 0x01: ORA_IndexedIndirect(); break;
                case 0x11: ORA_IndirectIndexed(); break;
                case 0x12: ORA_Indirect(); break;

                /***** PHA - Push Accumulator *****/
                case 0x48: PHA(); break;

                /***** PHP - Push Processor Status *****/
                case 0x08: PHP(); break;

                /***** PHX - Push Register X onto Stack *****/
                case 0xDA: PHX(); break;

                /***** PHY - Push Register Y onto Stack *****/
                case 0x5A: PHY(); break;

                /***** PLA - Pull Accumulator *****/
                case 0x68: PLA(); break;

                /***** PLP - Pull Processor Status *****/
                case 0x28: PLP(); break;

                /***** PLX - Pull Register X from Stack *****/
                case 0xFA: PLX(); break;

                /***** PLY - Pull Register Y from Stack *****/
                case 0x7A: PLY(); break;

                /***** RMB - Reset Memory Bit  *****/
                case 0x07: RMB_ZeroPage(0); break;
                case 0x17: RMB_ZeroPage(1); break;
                case 0x27: RMB_ZeroPage(2); break;
                case 0x37: RMB_ZeroPage(3); break;
                case 0x47: RMB_ZeroPage(4); break;
                case 0x57: RMB_ZeroPage(5); break;
                case 0x67: RMB_ZeroPage(6); break;
                case 0x77: RMB_ZeroPage(7); break;

                /***** ROL - Rotate Left *****/
                case 0x2a: ROL_Accumulator(); break;
                case 0x26: ROL_ZeroPage(); break;
                case 0x36: ROL_ZeroPageIndexed(); break;
                case 0x2e: ROL_Absolute(); break;
                case 0x3e: ROL_AbsoluteIndexed(); break;

                /***** ROR - Rotate Right *****/
                case 0x6a: ROR_Accumulator(); break;
                case 0x66: ROR_ZeroPage(); break;
                case 0x76: ROR_ZeroPageIndexed(); break;
                case 0x6e: ROR_Absolute(); break;
                case 0x7e: ROR_AbsoluteIndexed(); break;

                /***** RTI - Return from Interrupt *****/
                case 0x40: RTI(); break;

                /***** RTS - Return from Subroutine *****/
                case 0x60: RTS(); break;

                /***** SBC - Subtract with Carry *****/
                case 0xe9: SBC_Immediate(); break;
                case 0xe5: SBC_ZeroPage(); break;
                case 0xf5: SBC_ZeroPageIndexed(); break;
                case 0xed: SBC_Absolute(); break;
                case 0xfd: SBC_AbsoluteIndexedX(); break;
                case 0xf9: SBC_AbsoluteIndexedY(); break;
                case 0xe1: SBC_IndexedIndirect(); break;
                case 0xf1: SBC_IndirectIndexed(); break;
                case 0xf2: SBC_Indirect(); break;

                /***** SEC - Set Carry Flag *****/
                case 0x38: SEC(); break;

                /***** SED - Set Decimal Flag *****/
                case 0xf8: SED(); break;

                /***** SEI - Set Interrupt Disable *****/
                case 0x78: SEI(); break;

                /***** STA - Store Accumulator *****/
                case 0x85: STA_ZeroPage(); break;
                case 0x95: STA_ZeroPageIndexed(); break;
                case 0x8d: STA_Absolute(); break;
                case 0x9d: STA_AbsoluteIndexedX(); break;
                case 0x99: STA_AbsoluteIndexedY(); break;
                case 0x81: STA_IndexedIndirect(); break;
                case 0x91: STA_IndirectIndexed(); break;
                case 0x92: STA_Indirect(); break;

                /***** STX - Store Register X *****/
                case 0x86: STX_ZeroPage(); break;
                case 0x96: STX_ZeroPageIndexed(); break;
                case 0x8e: STX_Absolute(); break;

                /***** STY - Store Register Y *****/
                case 0x84: STY_ZeroPage(); break;
                case 0x94: STY_ZeroPageIndexed(); break;
                case 0x8c: STY_Absolute(); break;

                /***** STZ - Store Zero in Memory *****/
                case 0x64: STZ_ZeroPage(); break;
                case 0x74: STZ_ZeroPageIndexed(); break;
                case 0x9c: STZ_Absolute(); break;
                case 0x9e: STZ_AbsoluteIndexedX(); break;

                /***** TAX - Transfer A to X *****/
                case 0xaa: TAX(); break;

                /***** TAY - Transfer A to Y *****/
                case 0xa8: TAY(); break;

                /***** TSX - Transfer Stack Pointer to Register X ******/
                case 0xba: TSX(); break;

                /***** TXA - Transfer Register X to A ******/
                case 0x8a: TXA(); break;

                /***** TXS - Transfer Register X to Stack Pointer *****/
                case 0x9a: TXS(); break;

                /***** TYA - Transfer Register Y to A *****/
                case 0x98: TYA(); break;

                /***** TRB - Test and Reset Memory Bit *****/
                case 0x14: TRB_ZeroPage(); break;
                case 0x1c: TRB_Absolute(); break;

                /***** TSB - Test and Set Memory Bit *****/
                case 0x04: TSB_ZeroPage(); break;
                case 0x0c: TSB_Absolute(); break;

                default: NOP1(); break; // any other opcode runs as the undocumented one-byte NOP
            }

            // Every handler stores its own cyclesSpent, and it is added here once per decoded
            // instruction, so every handler must set cyclesSpent for the total to reflect the
            // instruction just run.
            totalCyclesSpent += cyclesSpent;
            return true;
        }

        /// <summary>
        /// Immediate form: the operand is the byte right after the opcode, fetched with plain
        /// ReadByte rather than the mapped read used for data addresses. The instruction is two
        /// bytes long.
        /// </summary>
        private void ADC_Immediate()			// 0x69
        {
            ADC(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        /// <summary>
        /// Zero-page form: Address_ZeroPage turns the one-byte operand into an address, and the
        /// value is read through the mapped accessor.
        /// </summary>
        private void ADC_ZeroPage()				// 0x65
        {
            ADC(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        /// <summary>
        /// Zero page indexed by X; how the sum wraps is left to Address_ZeroPageIndexed.
        /// </summary>
        private void ADC_ZeroPageIndexed()		// 0x75
        {
            ADC(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        /// <summary>
        /// Absolute form: the two operand bytes form the address, so the instruction is three bytes
        /// long.
        /// </summary>
        private void ADC_Absolute()				// 0x6d
        {
            ADC(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        /// <summary>
        /// Absolute,X: the cycle count here is a fixed 4, with no extra added for crossing a page.
        /// </summary>
        private void ADC_AbsoluteIndexedX()		// 0x7d
        {
            ADC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        /// <summary>
        /// Absolute,Y uses the same helper as absolute,X and passes registerY as the index.
        /// </summary>
        private void ADC_AbsoluteIndexedY()		// 0x79
        {
            ADC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        /// <summary>
        /// (zp,X): X is added to the zero-page operand before the pointer is read; six cycles.
        /// </summary>
        private void ADC_IndexedIndirect()		// 0x61
        {
            ADC(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        /// <summary>
        /// (zp),Y: the pointer stored at the zero-page operand is read first and Y is then added to
        /// it; five cycles.
        /// </summary>
        private void ADC_IndirectIndexed()		// 0x71
        {
            ADC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        /// <summary>
        /// (zp) without an index: calling the (zp),Y helper with 0 gives the pointer's target
        /// unchanged.
        /// </summary>
        private void ADC_Indirect()		        // 0x72
        {
            ADC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// Same nine addressing forms, lengths and cycle counts as the ADC group above, with AND as
        /// the operation; only N and Z are affected.
        /// </summary>
        private void AND_Immediate()			// 0x29
        {
            AND(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void AND_ZeroPage()				// 0x25
        {
            AND(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void AND_ZeroPageIndexed()		// 0x35
        {
            AND(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void AND_Absolute()				// 0x2d
        {
            AND(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void AND_AbsoluteIndexedX()		// 0x3d
        {
            AND(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void AND_AbsoluteIndexedY()		// 0x39
        {
            AND(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void AND_IndexedIndirect()		// 0x21
        {
            AND(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void AND_IndirectIndexed()		// 0x31
        {
            AND(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void AND_Indirect()		        // 0x32
        {
            AND(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// Accumulator form shifts A in place; one byte, two cycles.
        /// </summary>
        private void ASL_Accumulator()			// 0x0a
        {
            accumulator = ASL(accumulator);
            programCounter++; cyclesSpent = 2;
        }
        /// <summary>
        /// Read-modify-write: the address is computed once into a, so the same location is read,
        /// shifted and written back.
        /// </summary>
        private void ASL_ZeroPage()				// 0x06
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, ASL(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        /// <summary>
        /// Zero page,X read-modify-write; the indexed address is also computed once and reused for
        /// the write.
        /// </summary>
        private void ASL_ZeroPageIndexed()		// 0x16
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ASL(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        /// <summary>
        /// Absolute read-modify-write; six cycles.
        /// </summary>
        private void ASL_Absolute()				// 0x0e
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, ASL(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        /// <summary>
        /// Absolute,X read-modify-write takes seven cycles, one more than the plain absolute form.
        /// </summary>
        private void ASL_AbsoluteIndexed()		// 0x1e
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ASL(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }

        /// <summary>
        /// Branches when the chosen bit of a zero-page byte is clear. The tested byte's address is
        /// at PC+1 and the signed offset at PC+2, and Branch2 measures the offset from PC+3, the
        /// end of this three-byte instruction. When the branch is not taken, the three bytes are
        /// skipped. Example: PC $8000, bit clear, offset $05 gives $8008.
        /// </summary>
        private void BBR(int bit)				// 0x0F,0x1F,0x2F,0x3F,0x4F,0x5F,0x6F,0x7F
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            // 1 << bit builds the test mask; bit 3 gives 0x08.
            if ((memory.ReadByte_Mapped(address) & (1 << bit)) == 0)
            {
                Branch2(memory.ReadByte(programCounter + 2));
                cyclesSpent = 5;
            }
            else
            {
                programCounter += 3; cyclesSpent = 5;
            } //5 or 6
        }
        /// <summary>
        /// Mirror of BBR that branches when the bit is set. Example: PC $8000, offset $FB (−5), bit
        /// set gives $8003 − 5 = $7FFE.
        /// </summary>
        private void BBS(int bit)				// 0x8F,0x9F,0xAF,0xBF,0xCF,0xDF,0xEF,0xFF
        {
            uint address = memory.Address_ZeroPage(programCounter + 1);
            if ((memory.ReadByte_Mapped(address) & (1 << bit)) != 0)
            {
                Branch2(memory.ReadByte(programCounter + 2));
                cyclesSpent = 5;
            }
            else
            {
                programCounter += 3; cyclesSpent = 5;
            } //5 or 6
        }

        /// <summary>
        /// Taken when carry is clear. Branch moves programCounter itself, so only the path that is
        /// not taken adds the two instruction bytes here.
        /// </summary>
        private void BCC()						// 0x90
        {
            if ((statusRegister & FLAG_CARRY) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1)); cyclesSpent = 2; //3 or 4
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }
        /// <summary>
        /// Taken when carry is set; testing for a value greater than 0 is the same as comparing
        /// with the mask, since only one bit can survive the AND.
        /// </summary>
        private void BCS()						// 0xb0
        {
            if ((statusRegister & FLAG_CARRY) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1)); cyclesSpent = 2; //3 or 4
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }
        /// <summary>
        /// Taken when the zero flag is set, meaning the last result that updated Z was 0.
        /// </summary>
        private void BEQ()						// 0xf0
        {
            if ((statusRegister & FLAG_ZERO) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1)); cyclesSpent = 2; //3 or 4
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }

        /// <summary>
        /// Immediate BIT sets only Z, from A &amp; operand; N and V keep their previous values,
        /// unlike the memory forms, which call BIT. Example: A=$0F, operand $F0 gives Z=1.
        /// </summary>
        private void BIT_Immediate()			// 0x89
        {
            byte val = memory.ReadByte(programCounter + 1);
            SetFlag_Zero((byte)(accumulator & val));
            programCounter += 2; cyclesSpent = 2;
        }
        /// <summary>
        /// The memory BIT forms delegate to BIT, which also loads N and V from bits 7 and 6 of the
        /// memory byte.
        /// </summary>
        private void BIT_ZeroPage()				// 0x24
        {
            BIT(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void BIT_ZeroPageIndexed()		// 0x34
        {
            BIT(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void BIT_Absolute()				// 0x2c
        {
            BIT(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void BIT_AbsoluteIndexed()		// 0x3c
        {
            BIT(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }

        /// <summary>
        /// Taken when the sign flag, bit 7 of the last result that updated N, is set.
        /// </summary>
        private void BMI()						// 0x30
        {
            if ((statusRegister & FLAG_SIGN) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2;
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            } // 3 or 4
        }
        /// <summary>
        /// Taken when Z is clear. Example: after DEX takes X from 1 to 0, Z=1 and execution falls
        /// through.
        /// </summary>
        private void BNE()						// 0xd0
        {
            if ((statusRegister & FLAG_ZERO) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2;
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }
        /// <summary>
        /// Taken when the sign flag is clear.
        /// </summary>
        private void BPL()						// 0x10
        {
            if ((statusRegister & FLAG_SIGN) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1));
                cyclesSpent = 2;
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }
        /// <summary>
        /// Unconditional relative branch; going through Branch also updates branchToDifferentPage.
        /// </summary>
        private void BRA()						// 0x80
        {
            Branch(memory.ReadByte(programCounter + 1));
            cyclesSpent = 3; // 4
        }
        /// <summary>
        /// Software interrupt. programCounter is moved two bytes past the opcode before the push,
        /// so the return address skips the byte after BRK. B is set before the status push so the
        /// saved copy shows B=1, and interrupt-disable is set after it. Example: BRK at $8000
        /// pushes $80 and then $02, and execution continues at the target of the IRQ vector.
        /// </summary>
        private void BRK()                      // 0x00
        {
            programCounter += 2;
            Stack_Push((byte)(programCounter / 256));
            Stack_Push((byte)(programCounter % 256));
            SetFlag_Break();
            ClearFlag_Decimal();
            Stack_Push(statusRegister);
            SetFlag_InterruptDisable();
            // https://wiki.nesdev.com/w/index.php/CPU_memory_map
            programCounter = memory.ReadWord(IRQ_ADDRESS);                  // IRQ vector to PC
            cyclesSpent = 7;
        }
        /// <summary>
        /// Taken when overflow is clear.
        /// </summary>
        private void BVC()						// 0x50
        {
            if ((statusRegister & FLAG_OVERFLOW) == 0)
            {
                Branch(memory.ReadByte(programCounter + 1)); cyclesSpent = 2; //3 or 4
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }
        /// <summary>
        /// Taken when overflow is set.
        /// </summary>
        private void BVS()						// 0x70
        {
            if ((statusRegister & FLAG_OVERFLOW) > 0)
            {
                Branch(memory.ReadByte(programCounter + 1)); cyclesSpent = 2; //3 or 4
            }
            else
            {
                programCounter += 2; cyclesSpent = 2;
            }
        }

        /// <summary>
        /// The flag instructions in this group each take one byte and two cycles, with no operand.
        /// </summary>
        private void CLC()						// 0x18
        {
            ClearFlag_Carry(); programCounter++; cyclesSpent = 2;
        }
        private void CLD()						// 0xd8
        {
            ClearFlag_Decimal(); programCounter++; cyclesSpent = 2;
        }
        private void CLI()						// 0x58
        {
            ClearFlag_InterruptDisable(); programCounter++; cyclesSpent = 2;
        }
        private void CLV()						// 0xb8
        {
            ClearFlag_Overflow(); programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// The compare forms follow the ADC set of addressing modes; CMP updates only N, Z and C
        /// and leaves A unchanged.
        /// </summary>
        private void CMP_Immediate()			// 0xc9
        {
            CMP(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void CMP_ZeroPage()				// 0xc5
        {
            CMP(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void CMP_ZeroPageIndexed()		// 0xd5
        {
            CMP(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void CMP_Absolute()				// 0xcd
        {
            CMP(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void CMP_AbsoluteIndexedX()		// 0xdd
        {
            CMP(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void CMP_AbsoluteIndexedY()		// 0xd9
        {
            CMP(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void CMP_IndexedIndirect()		// 0xc1
        {
            CMP(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void CMP_IndirectIndexed()		// 0xd1
        {
            CMP(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void CMP_Indirect()             // 0xd2
        {
            CMP(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// CPX has only immediate, zero-page and absolute forms.
        /// </summary>
        private void CPX_Immediate()			// 0xe0
        {
            CPX(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void CPX_ZeroPage()				// 0xe4
        {
            CPX(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void CPX_Absolute()				// 0xec
        {
            CPX(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }

        /// <summary>
        /// CPY likewise has only immediate, zero-page and absolute forms.
        /// </summary>
        private void CPY_Immediate()			// 0xc0
        {
            CPY(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void CPY_ZeroPage()				// 0xc4
        {
            CPY(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void CPY_Absolute()				// 0xcc
        {
            CPY(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }

        /// <summary>
        /// Read-modify-write decrement: DEC returns the new byte and also sets N and Z from it.
        /// </summary>
        private void DEC_ZeroPage()				// 0xc6
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, DEC(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void DEC_ZeroPageIndexed()		// 0xd6
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte(a, DEC(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void DEC_Absolute()				// 0xce
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, DEC(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        private void DEC_AbsoluteIndexed()		// 0xde
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, DEC(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }
        /// <summary>
        /// Byte arithmetic wraps: $00 becomes $FF with N=1, and $01 becomes $00 with Z=1.
        /// </summary>
        private byte DEC(byte value)
        {
            value--;
            SetFlag_SignZero(value);
            return value;
        }
        /// <summary>
        /// Decrements A directly, with the same wrap and N/Z rules as DEC.
        /// </summary>
        private void DEA()						// 0x3a
        {
            accumulator--;
            SetFlag_SignZero(accumulator);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// X wraps from $00 to $FF; N and Z follow the new value.
        /// </summary>
        private void DEX()						// 0xca
        {
            registerX--;
            SetFlag_SignZero(registerX);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Same as DEX, for Y.
        /// </summary>
        private void DEY()						// 0x88
        {
            registerY--;
            SetFlag_SignZero(registerY);
            programCounter++; cyclesSpent = 2;
        }
        
        /// <summary>
        /// The exclusive-OR forms share the ADC set of addressing modes and timings.
        /// </summary>
        private void EOR_Immediate()			// 0x49
        {
            EOR(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void EOR_ZeroPage()				// 0x45
        {
            EOR(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void EOR_ZeroPageIndexed()		// 0x55
        {
            EOR(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void EOR_Absolute()				// 0x4d
        {
            EOR(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void EOR_AbsoluteIndexedX()		// 0x5d
        {
            EOR(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void EOR_AbsoluteIndexedY()		// 0x59
        {
            EOR(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void EOR_IndexedIndirect()		// 0x41
        {
            EOR(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void EOR_IndirectIndexed()		// 0x51
        {
            EOR(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void EOR_Indirect()		        // 0x52
        {
            EOR(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// Read-modify-write increment; the address is kept in a, so the byte that is read is the
        /// byte that is written.
        /// </summary>
        private void INC_ZeroPage()				// 0xe6
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, INC(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void INC_ZeroPageIndexed()		// 0xf6
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, INC(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void INC_Absolute()				// 0xee
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, INC(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        private void INC_AbsoluteIndexed()		// 0xfe
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, INC(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }
        /// <summary>
        /// $FF wraps to $00, which sets Z and clears N; $7F becomes $80, which sets N.
        /// </summary>
        private byte INC(byte value)
        {
            value++;
            SetFlag_SignZero(value);
            return value;
        }
        /// <summary>
        /// Increments A in place, with the same wrap rules as INC.
        /// </summary>
        private void INA()						// 0x1a
        {
            accumulator++;
            SetFlag_SignZero(accumulator);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// X wraps from $FF to $00 with Z=1.
        /// </summary>
        private void INX()						// 0xe8
        {
            registerX++;
            SetFlag_SignZero(registerX);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Same as INX, for Y.
        /// </summary>
        private void INY()						// 0xc8
        {
            registerY++;
            SetFlag_SignZero(registerY);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Address_Absolute returns the two-byte operand itself, which becomes the new
        /// programCounter; nothing is pushed.
        /// </summary>
        private void JMP_Absolute()				// 0x4c
        {
            programCounter = (ushort)memory.Address_Absolute(programCounter + 1);           // Absolute
            cyclesSpent = 3;
        }
        /// <summary>
        /// Address_Indirect treats the operand as a pointer and returns the address stored there.
        /// </summary>
        private void JMP_Indirect()				// 0x6c
        {
            programCounter = (ushort)memory.Address_Indirect(programCounter + 1);           // Indirect
            cyclesSpent = 6;
        }
        /// <summary>
        /// Adds X to the absolute operand to find a pointer location, and Address_Absolute then
        /// reads the two-byte target stored there. Example: operand $2000 with X=4 reads the target
        /// from $2004.
        /// </summary>
        private void JMP_IndexedIndirect()		// 0x7c
        {
            programCounter = (ushort)memory.Address_Absolute((int)memory.Address_AbsoluteIndexed(programCounter + 1, registerX)); // (Indirect,X)
            cyclesSpent = 6;
        }

        /// <summary>
        /// Asks the device about the call target first. A positive result means the device took the
        /// call: the three JSR bytes are skipped with nothing pushed, and 12 plus the returned
        /// count is charged. A negative result returns at once with programCounter unchanged, so
        /// the same JSR is decoded again on the next Run call. Zero performs a normal JSR.
        /// </summary>
        private void JSR()						// 0x20
        {
            ushort addressTo = (ushort)memory.Address_Absolute(programCounter + 1);

            int extra = device.Check_SubroutineCall(addressTo);
            if (extra > 0)
            {
                programCounter += 3;
                cyclesSpent = 12 + extra;
            }
            else if (extra < 0)
                return;
            else
            { 
                // Pushes programCounter+2, the address of the JSR's last byte, high byte first;
                // RTS adds one after pulling, which lands on the instruction after the call.
                // Example: JSR at $8000 pushes $80 and $02, and RTS resumes at $8003.
                Stack_Push((byte)((programCounter + 2) / 256));
                Stack_Push((byte)((programCounter + 2) % 256));
                // The target is read from the operand again rather than taken from addressTo; both
                // give the same address.
                programCounter = (ushort)memory.Address_Absolute(programCounter + 1);  // Absolute
                cyclesSpent = 6;
            }
        }

        /// <summary>
        /// Lets outside code start a subroutine. It pushes programCounter−1 so that RTS, which adds
        /// one, returns exactly to the current programCounter. It charges no cycles and does not
        /// consult the device.
        /// </summary>
        public void JSR(ushort address)
        {
            Stack_Push((byte)((programCounter - 1) / 256));
            Stack_Push((byte)((programCounter - 1) % 256));
            programCounter = address;
        }

        /// <summary>
        /// The LDA forms copy the fetched byte into A and set N and Z; their timings match the ADC
        /// group.
        /// </summary>
        private void LDA_Immediate()			// 0xa9
        {
            LDA(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void LDA_ZeroPage()				// 0xa5
        {
            LDA(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void LDA_ZeroPageIndexed()		// 0xb5
        {
            LDA(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void LDA_Absolute()				// 0xad
        {
            LDA(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void LDA_AbsoluteIndexedX()		// 0xbd
        {
            LDA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void LDA_AbsoluteIndexedY()		// 0xb9
        {
            LDA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void LDA_IndexedIndirect()		// 0xa1
        {
            LDA(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void LDA_IndirectIndexed()		// 0xb1
        {
            LDA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void LDA_Indirect()		        // 0xb2
        {
            LDA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        private void LDX_Immediate()			// 0xa2
        {
            LDX(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void LDX_ZeroPage()				// 0xa6
        {
            LDX(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        /// <summary>
        /// LDX uses Y as the index in its zero page,Y and absolute,Y forms, since X is the
        /// destination.
        /// </summary>
        private void LDX_ZeroPageIndexed()		// 0xb6
        {
            LDX(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void LDX_Absolute()				// 0xae
        {
            LDX(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        /// <summary>
        /// Absolute,Y form of LDX; three bytes and a fixed four cycles.
        /// </summary>
        private void LDX_AbsoluteIndexed()		// 0xbe
        {
            LDX(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }

        private void LDY_Immediate()			// 0xa0
        {
            LDY(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void LDY_ZeroPage()				// 0xa4
        {
            LDY(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        /// <summary>
        /// LDY uses X as the index in its indexed forms.
        /// </summary>
        private void LDY_ZeroPageIndexed()		// 0xb4
        {
            LDY(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void LDY_Absolute()				// 0xac
        {
            LDY(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void LDY_AbsoluteIndexed()		// 0xbc
        {
            LDY(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }

        /// <summary>
        /// Shifts A in place; the old bit 0 goes to carry.
        /// </summary>
        private void LSR_Accumulator()			// 0x4a
        {
            accumulator = LSR(accumulator);
            programCounter++; cyclesSpent = 2;
        }
        /// <summary>
        /// Read-modify-write right shift of a zero-page byte.
        /// </summary>
        private void LSR_ZeroPage()				// 0x46
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, LSR(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void LSR_ZeroPageIndexed()		// 0x56
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, LSR(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void LSR_Absolute()				// 0x4e
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, LSR(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        private void LSR_AbsoluteIndexed()		// 0x5e
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a,  LSR(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }


        /// <summary>
        /// Documented one-byte NOP taking two cycles.
        /// </summary>
        private void NOP()						// 0xea
        {
            programCounter++; cyclesSpent = 2;
        }
        /// <summary>
        /// One-byte, one-cycle NOP; Run's default branch also uses it, so any opcode not listed in
        /// the decoder steps over a single byte.
        /// </summary>
        private void NOP1()						// 0x03
        {
            programCounter++; cyclesSpent = 1;
        }

        /// <summary>
        /// The OR forms share the ADC set of addressing modes and timings and set N and Z from the
        /// new A.
        /// </summary>
        private void ORA_Immediate()			// 0x09
        {
            ORA(memory.ReadByte(programCounter + 1)); programCounter += 2; cyclesSpent = 2;
        }
        private void ORA_ZeroPage()				// 0x05
        {
            ORA(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void ORA_ZeroPageIndexed()		// 0x15
        {
            ORA(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void ORA_Absolute()				// 0x0d
        {
            ORA(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void ORA_AbsoluteIndexedX()		// 0x1d
        {
            ORA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void ORA_AbsoluteIndexedY()		// 0x19
        {
            ORA(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void ORA_IndexedIndirect()		// 0x01
        {
            ORA(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void ORA_IndirectIndexed()		// 0x11
        {
            ORA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void ORA_Indirect()		        // 0x12
        {
            ORA(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// The push instructions store a register at the current stack slot and leave the flags
        /// untouched; three cycles.
        /// </summary>
        private void PHA()						// 0x48
        {
            Stack_Push(accumulator);
            programCounter++; cyclesSpent = 3;
        }
        /// <summary>
        /// Pushes the live status byte as it is, with whatever B and bit 5 hold at the time.
        /// </summary>
        private void PHP()						// 0x08
        {
            Stack_Push(statusRegister);
            programCounter++; cyclesSpent = 3;
        }
        private void PHX()						// 0xda
        {
            Stack_Push(registerX);
            programCounter++; cyclesSpent = 3;
        }
        private void PHY()						// 0x5a
        {
            Stack_Push(registerY);
            programCounter++; cyclesSpent = 3;
        }

        /// <summary>
        /// Pulls into A and sets N and Z from it; PHA followed by PLA restores A.
        /// </summary>
        private void PLA()						// 0x68
        {
            accumulator = Stack_Pull();
            SetFlag_SignZero(accumulator);
            programCounter++; cyclesSpent = 4;
        }
        /// <summary>
        /// Loads the whole status byte from the stack, bits 4 and 5 included, without forcing any
        /// bit.
        /// </summary>
        private void PLP()						// 0x28
        {
            statusRegister = Stack_Pull();
            programCounter++; cyclesSpent = 4;
        }
        /// <summary>
        /// Pulls into X and sets N and Z from it.
        /// </summary>
        private void PLX()						// 0xfa
        {
            registerX = Stack_Pull();
            SetFlag_SignZero(registerX);
            programCounter++; cyclesSpent = 4;
        }
        /// <summary>
        /// Pulls into Y and sets N and Z from it.
        /// </summary>
        private void PLY()						// 0x7a
        {
            registerY = Stack_Pull();
            SetFlag_SignZero(registerY);
            programCounter++; cyclesSpent = 4;
        }

        /// <summary>
        /// Clears the chosen bit of a zero-page byte and leaves the flags unchanged; two bytes,
        /// five cycles.
        /// </summary>
        private void RMB_ZeroPage(int bit)		// 0x07,0x17,0x27,0x37,0x47,0x57,0x67,0x77
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, RMB(memory.ReadByte_Mapped(a), bit));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// Rotates A left in place; the old carry enters bit 0.
        /// </summary>
        private void ROL_Accumulator()			// 0x2a
        {
            accumulator = ROL(accumulator);
            programCounter++; cyclesSpent = 2;
        }
        /// <summary>
        /// Read-modify-write rotate of a zero-page byte through carry.
        /// </summary>
        private void ROL_ZeroPage()				// 0x26
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, ROL(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void ROL_ZeroPageIndexed()		// 0x36
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ROL(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void ROL_Absolute()				// 0x2e
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, ROL(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        private void ROL_AbsoluteIndexed()		// 0x3e
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ROL(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }

        /// <summary>
        /// Rotates A right in place; the old carry enters bit 7.
        /// </summary>
        private void ROR_Accumulator()			// 0x6a
        {
            accumulator = ROR(accumulator);
            programCounter++; cyclesSpent = 2;
        }
        /// <summary>
        /// Read-modify-write rotate right of a zero-page byte.
        /// </summary>
        private void ROR_ZeroPage()				// 0x66
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, ROR(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void ROR_ZeroPageIndexed()		// 0x76
        {
            uint a = memory.Address_ZeroPageIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ROR(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void ROR_Absolute()				// 0x6e
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, ROR(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        private void ROR_AbsoluteIndexed()		// 0x7e
        {
            uint a = memory.Address_AbsoluteIndexed(programCounter + 1, registerX);
            memory.WriteByte_Mapped(a, ROR(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 7;
        }

        /// <summary>
        /// Pulls the status and then the low and high return bytes; C# evaluates the left
        /// Stack_Pull first, so the low byte comes off first. No one is added, because interrupt
        /// entry pushed the exact address to resume at. The device is told that address.
        /// </summary>
        private void RTI()						// 0x40
        {
            statusRegister = Stack_Pull();
            programCounter = (ushort)(Stack_Pull() + Stack_Pull() * 256);
            cyclesSpent = 6;
            device.Check_InterruptReturn(programCounter);
        }
        /// <summary>
        /// Pulls the return address, low byte first as in RTI, and adds one, since JSR pushed the
        /// address of its own last byte. The device is told where execution returns to.
        /// </summary>
        private void RTS()						// 0x60
        {
            programCounter = (ushort)(Stack_Pull() + Stack_Pull() * 256);
            programCounter++;
            cyclesSpent = 6;
            device.Check_SubroutineReturn(programCounter);
        }

        /// <summary>
        /// The SBC forms share the ADC set of addressing modes and timings.
        /// </summary>
        private void SBC_Immediate()			// 0xe9
        {
            SBC(memory.ReadByte(programCounter + 1));
            programCounter += 2; cyclesSpent = 2;
        }
        private void SBC_ZeroPage()				// 0xe5
        {
            SBC(memory.ReadByte_Mapped(memory.Address_ZeroPage(programCounter + 1)));
            programCounter += 2; cyclesSpent = 3;
        }
        private void SBC_ZeroPageIndexed()		// 0xf5
        {
            SBC(memory.ReadByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 4;
        }
        private void SBC_Absolute()				// 0xed
        {
            SBC(memory.ReadByte_Mapped(memory.Address_Absolute(programCounter + 1)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void SBC_AbsoluteIndexedX()		// 0xfd
        {
            SBC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void SBC_AbsoluteIndexedY()		// 0xf9
        {
            SBC(memory.ReadByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY)));
            programCounter += 3; cyclesSpent = 4;
        }
        private void SBC_IndexedIndirect()		// 0xe1
        {
            SBC(memory.ReadByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX)));
            programCounter += 2; cyclesSpent = 6;
        }
        private void SBC_IndirectIndexed()		// 0xf1
        {
            SBC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void SBC_Indirect()		        // 0xf2
        {
            SBC(memory.ReadByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0)));
            programCounter += 2; cyclesSpent = 5;
        }

        /// <summary>
        /// The set-flag instructions each take one byte and two cycles.
        /// </summary>
        private void SEC()						// 0x38
        {
            SetFlag_Carry();
            programCounter++; cyclesSpent = 2;
        }
        private void SED()						// 0xf8
        {
            SetFlag_Decimal();
            programCounter++; cyclesSpent = 2;
        }
        private void SEI()						// 0x78
        {
            SetFlag_InterruptDisable();
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// The store forms write the register through the mapped accessor and change no flags.
        /// </summary>
        private void STA_ZeroPage()				// 0x85
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), accumulator);
            programCounter += 2; cyclesSpent = 3;
        }
        private void STA_ZeroPageIndexed()		// 0x95
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX), accumulator);
            programCounter += 2; cyclesSpent = 4;
        }
        private void STA_Absolute()				// 0x8d
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), accumulator);
            programCounter += 3; cyclesSpent = 4;
        }
        private void STA_AbsoluteIndexedX()		// 0x9d
        {
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX), accumulator);
            programCounter += 3; cyclesSpent = 5;
        }
        private void STA_AbsoluteIndexedY()		// 0x99
        {
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerY), accumulator);
            programCounter += 3; cyclesSpent = 5;
        }
        private void STA_IndexedIndirect()		// 0x81
        {
            memory.WriteByte_Mapped(memory.Address_IndexedIndirect(programCounter + 1, registerX), accumulator);
            programCounter += 2; cyclesSpent = 6;
        }
        /// <summary>
        /// The (zp),Y store is charged six cycles, one more than the matching load.
        /// </summary>
        private void STA_IndirectIndexed()		// 0x91
        {
            memory.WriteByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, registerY), accumulator);
            programCounter += 2; cyclesSpent = 6;
        }
        private void STA_Indirect()		        // 0x92
        {
            memory.WriteByte_Mapped(memory.Address_IndirectIndexed(programCounter + 1, 0), accumulator);
            programCounter += 2; cyclesSpent = 5;
        }

        private void STX_ZeroPage()				// 0x86
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), registerX);
            programCounter += 2; cyclesSpent = 3;
        }
        /// <summary>
        /// STX zero page,Y uses Y as the index, since X is the value being stored.
        /// </summary>
        private void STX_ZeroPageIndexed()		// 0x96
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerY), registerX);
            programCounter += 2; cyclesSpent = 4;
        }
        private void STX_Absolute()				// 0x8e
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), registerX);
            programCounter += 3; cyclesSpent = 4;
        }

        private void STY_ZeroPage()				// 0x84
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), registerY);
            programCounter += 2; cyclesSpent = 3;
        }
        /// <summary>
        /// STY zero page,X uses X as the index.
        /// </summary>
        private void STY_ZeroPageIndexed()		// 0x94
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX), registerY);
            programCounter += 2; cyclesSpent = 4;
        }
        private void STY_Absolute()				// 0x8c
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), registerY);
            programCounter += 3; cyclesSpent = 4;
        }

        /// <summary>
        /// STZ writes a literal 0 and leaves A and the flags alone.
        /// </summary>
        private void STZ_ZeroPage()				// 0x64
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPage(programCounter + 1), 0);
            programCounter += 2; cyclesSpent = 3;
        }
        private void STZ_ZeroPageIndexed()		// 0x74
        {
            memory.WriteByte_Mapped(memory.Address_ZeroPageIndexed(programCounter + 1, registerX), 0);
            programCounter += 2; cyclesSpent = 4;
        }
        private void STZ_Absolute()				// 0x9c
        {
            memory.WriteByte_Mapped(memory.Address_Absolute(programCounter + 1), 0);
            programCounter += 3; cyclesSpent = 4;
        }
        private void STZ_AbsoluteIndexedX()		// 0x9e
        {
            memory.WriteByte_Mapped(memory.Address_AbsoluteIndexed(programCounter + 1, registerX), 0);
            programCounter += 3; cyclesSpent = 5;
        }

        /// <summary>
        /// Transfers set N and Z from the copied value; TXS is the only transfer here that leaves
        /// the flags alone.
        /// </summary>
        private void TAX()						// 0xaa
        {
            registerX = accumulator;
            SetFlag_SignZero(registerX);
            programCounter++; cyclesSpent = 2;
        }

        private void TAY()						// 0xa8
        {
            registerY = accumulator;
            SetFlag_SignZero(registerY);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Copies the stack pointer offset, not the full $01xx address, into X and sets N and Z.
        /// </summary>
        private void TSX()						// 0xba
        {
            registerX = stackPointer;
            SetFlag_SignZero(registerX);
            programCounter++; cyclesSpent = 2;
        }

        private void TXA()						// 0x8a
        {
            accumulator = registerX;
            SetFlag_SignZero(accumulator);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Sets the stack pointer without touching the flags; the next push writes to $0100 + X.
        /// </summary>
        private void TXS()						// 0x9a
        {
            stackPointer = registerX;
            programCounter++; cyclesSpent = 2;
        }

        private void TYA()						// 0x98
        {
            accumulator = registerY;
            SetFlag_SignZero(accumulator);
            programCounter++; cyclesSpent = 2;
        }

        /// <summary>
        /// Test and reset on a zero-page byte: Z reflects A &amp; M before the write, and the
        /// stored value has A's bits cleared.
        /// </summary>
        private void TRB_ZeroPage()				// 0x14
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, TRB(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void TRB_Absolute()				// 0x1c
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, TRB(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        /// <summary>
        /// Test and set: Z reflects A &amp; M, and the stored value has A's bits added.
        /// </summary>
        private void TSB_ZeroPage()				// 0x04
        {
            uint a = memory.Address_ZeroPage(programCounter + 1);
            memory.WriteByte_Mapped(a, TSB(memory.ReadByte_Mapped(a)));
            programCounter += 2; cyclesSpent = 5;
        }
        private void TSB_Absolute()				// 0x0c
        {
            uint a = memory.Address_Absolute(programCounter + 1);
            memory.WriteByte_Mapped(a, TSB(memory.ReadByte_Mapped(a)));
            programCounter += 3; cyclesSpent = 6;
        }
        #endregion

        #region----set status flags
        private void SetFlag_Carry() { statusRegister |= FLAG_CARRY; }
        /// <summary>
        /// ~FLAG_CARRY is an int in C#; masking it with 0xFF keeps a byte-sized constant (0xFE
        /// here), so the compound AND compiles and clears only bit 0.
        /// </summary>
        private void ClearFlag_Carry() {  statusRegister &= 0xFF & ~FLAG_CARRY; }
        /// <summary>
        /// Sets Z when val is 0 and clears it otherwise; no other flag changes.
        /// </summary>
        private void SetFlag_Zero(byte val)
        {
            if (val == 0)
                statusRegister |= FLAG_ZERO;
            else
                statusRegister &= 0xFF & ~FLAG_ZERO;
        }
        private void SetFlag_InterruptDisable() { statusRegister |= FLAG_IRQ_DISABLE; }
        private void ClearFlag_InterruptDisable() { statusRegister &= 0xFF & ~FLAG_IRQ_DISABLE; }
        private void SetFlag_Decimal() { statusRegister |= FLAG_DECIMAL; }
        private void ClearFlag_Decimal() { statusRegister &= 0xFF & ~FLAG_DECIMAL; }
        private void SetFlag_Break() { statusRegister |= FLAG_BREAK; }
        private void ClearFlag_Break() { statusRegister &= 0xFF & ~FLAG_BREAK; }
        private void SetFlag_NotUsed() { statusRegister |= FLAG_NOTUSED; }
        private void ClearFlag_NotUsed() { statusRegister &= 0xFF & ~FLAG_NOTUSED; }
        private void SetFlag_Overflow() { statusRegister |= FLAG_OVERFLOW; }
        private void ClearFlag_Overflow() { statusRegister &= 0xFF & ~FLAG_OVERFLOW; }
        /// <summary>
        /// val &gt;= 128 tests bit 7, the sign of the value read as a two's-complement byte.
        /// </summary>
        private void SetFlag_Sign(byte val)
        {
            if (val >= 128)
                statusRegister |= FLAG_SIGN;
            else
                statusRegister &= 0xFF & ~FLAG_SIGN;
        }
        /// <summary>
        /// Updates N and Z together from one result, as the loads, transfers and most arithmetic
        /// do. Example: $80 gives N=1, Z=0; $00 gives N=0, Z=1.
        /// </summary>
        private void SetFlag_SignZero(byte val)
        {
            if (val >= 128)
                statusRegister |= FLAG_SIGN;
            else
                statusRegister &= 0xFF & ~FLAG_SIGN;
            if (val == 0)
                statusRegister |= FLAG_ZERO;
            else
                statusRegister &= 0xFF & ~FLAG_ZERO;
        }
        /// <summary>
        /// Each getter tests one bit; GetStatus also calls them on the comparison CPU, which is
        /// allowed because private access works within the class.
        /// </summary>
        private bool GetFlag_Carry() { return ((statusRegister & FLAG_CARRY) == FLAG_CARRY); }
        private bool GetFlag_Zero() { return ((statusRegister & FLAG_ZERO) == FLAG_ZERO); }
        private bool GetFlag_InterruptDisable() { return ((statusRegister & FLAG_IRQ_DISABLE) == FLAG_IRQ_DISABLE); }
        private bool GetFlag_Decimal() { return ((statusRegister & FLAG_DECIMAL) == FLAG_DECIMAL); }
        private bool GetFlag_Break() { return ((statusRegister & FLAG_BREAK) == FLAG_BREAK); }
        private bool GetFlag_NotUsed() { return ((statusRegister & FLAG_NOTUSED) == FLAG_NOTUSED); }
        private bool GetFlag_Overflow() { return ((statusRegister & FLAG_OVERFLOW) == FLAG_OVERFLOW); }
        private bool GetFlag_Sign() { return ((statusRegister & FLAG_SIGN) == FLAG_SIGN); }
        #endregion

        #region----stack operations

        /* $0100-$01ff is the stack place
		 * the stack is empty when stackPointer == 0xFF, 
		 * pushing a value is using it then decrement stack pointer,
		 * pulling a value is incrementing the stack pointer then reading it */

        private void Stack_Push(byte val)
        {
            // Writes at $0100 + stackPointer before decrementing, so the pointer always names the
            // next free slot. Example: SP=$FF writes $01FF and leaves SP=$FE; SP=$00 writes $0100
            // and wraps to $FF.
            memory.WriteByte_Mapped((STACK_START + stackPointer), val);
            stackPointer--;
        }

        private byte Stack_Pull()
        {
            // Increments first and then reads, which undoes a push exactly: after the push above,
            // SP returns to $FF and the byte at $01FF is returned.
            stackPointer++;
            return memory.ReadByte_Mapped(STACK_START + stackPointer);
        }

        #endregion

        #region----branching

        /// <summary>
        /// Relative branch for two-byte instructions: the offset is a signed byte measured from the
        /// address after the instruction, and with bit 7 set it is negative and subtracted as 256 −
        /// dist. Example: a branch at $1000 with $FC goes to $1002 − 4 = $0FFE; with $10 it goes to
        /// $1012.
        /// </summary>
        private void Branch(byte dist)
        {
            programCounter += 2;
            ushort a = programCounter;	// BEQ, BNE, BMI, BPL, BVC, BVS, BCC, BCS
            if ((dist & 128) == 128)
                programCounter -= (ushort)(256 - dist);
            else
                programCounter += dist;
            // Compares the high bytes of the fall-through address and the target: $1002 to $0FFE
            // crosses a page, $1002 to $1012 does not.
            branchToDifferentPage = ((a >> 8) != (programCounter >> 8));
        }

        /// <summary>
        /// Relative branch for the three-byte BBR/BBS form: the same signed-offset rule, measured
        /// from programCounter + 3.
        /// </summary>
        private void Branch2(byte dist)
        {
            programCounter += 3;
            ushort a = programCounter;
            if ((dist & 128) == 128)
                programCounter -= (ushort)(256 - dist);
            else
                programCounter += dist;
        }

        #endregion

        #region----op code execution actions
        /// <summary>
        /// Adds in binary or BCD depending on the decimal flag. In both paths the incoming carry is
        /// read before the carry flag is rewritten, so the order of the steps matters.
        /// </summary>
        private void ADC(byte value)			// Add to Accumulator with Carry
		{																				// A + M + C -> A, C
            if (GetFlag_Decimal())
            {
                // The BCD path adds the low digits with the incoming carry, and a sum over 9 is
                // reduced by 10 and carried into the high digit. Example: A=$19, M=$28, C=0 gives
                // low 9+8=17, so 7, and high 1+2+1=4, so $47.
                uint lo = (uint)((accumulator & 0x0f) + (value & 0x0f) + (GetFlag_Carry() ? 1 : 0));
                uint hi = (uint)(((accumulator & 0xf0) >> 4) + ((value & 0xf0) >> 4));
                if (lo > 9)
                {
                    hi++;
                    lo -= 10;
                }
                uint f = hi << 4 | lo;

                // Overflow applies the binary overflow rule to the high digit before it is
                // adjusted: operands with the same sign whose partial result has a different sign
                // set V.
                if ((~(accumulator ^ value) & (accumulator ^ (hi << 4)) & 0x80) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();

                // A high digit over 9 is reduced by 10 and sets carry. Example: A=$99, M=$01, C=0
                // gives low 10, so 0 with a carry; high 10, so 0 with C=1; the result is $00 with
                // Z=1.
                if (hi > 9)
                {
                    hi -= 10;
                    SetFlag_Carry();
                }
                else
                {
                    ClearFlag_Carry();
                }

                f = hi << 4 | lo;
                SetFlag_SignZero((byte)f);
                accumulator = (byte)f;
            }
            else
            {
                // The binary path holds the sum in a uint, so a result above $FF is still visible
                // for the carry test.
                uint temp = (uint)(accumulator + value + (GetFlag_Carry() ? 1 : 0));
                // V is set when A and M share a sign bit and the result's bit 7 differs. Example:
                // $50 + $50 = $A0 gives V=1, C=0; $FF + $01 = $100 gives V=0, C=1, A=$00.
                if ((~(accumulator ^ value) & (accumulator ^ temp) & 0x80) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();
                if (temp > 0xff)
                    SetFlag_Carry();
                else
                    ClearFlag_Carry();

                accumulator = (byte)temp;
                SetFlag_SignZero(accumulator);
            }
        }

        private void AND(byte value)			// AND value with Accumulator
		{																				// A & M -> A
			// N and Z follow the new A; A=$F0 AND $0F leaves A=$00 with Z=1.
			accumulator &= value;
            SetFlag_SignZero(accumulator);
        }

        private byte ASL(byte value)			// Shift value left with Carry flag
		{																				// AS C <- [76543210] <- 0
			// The old bit 7 moves to carry and a 0 enters bit 0. Example: $81 becomes $02 with
			// C=1, N=0.
			if ((value & 0x80) > 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();
            value <<= 1;
            SetFlag_SignZero(value);
            return value;
        }

        private void BIT(byte value)			// Test Bits in Accumulator with Memory value
		{																				// A & M, N = M7, V = M6
            // N and V come straight from bits 7 and 6 of the memory byte, while Z comes from A &
            // M. Example: M=$C0, A=$0F gives N=1, V=1, Z=1.
            SetFlag_Sign(value);
            if ((0x40 & value) > 0)
                SetFlag_Overflow();
            else
                ClearFlag_Overflow();
            SetFlag_Zero((byte)(value & accumulator));
        }

        private void CMP(byte value)			// Compare value with Accumulator
		{																				// A - M

            // Carry is set when A ≥ M; the test uses int arithmetic, so the difference can go
            // negative. N and Z come from the 8-bit difference. Example: A=$10, M=$20 gives C=0
            // and difference $F0, so N=1, Z=0; A equal to M gives C=1, Z=1.
            if (accumulator - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

			value = (byte)(accumulator - value);
            SetFlag_SignZero(value);
        }

        private void CPX(byte value)			// Compare value with Register X
		{																				// X - M, N=S, Z=0, C=!S
            // Same rule, applied to X. Example: X=$05, M=$05 gives C=1, Z=1, N=0.
            if (registerX - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

			value = (byte)(registerX - value);
            SetFlag_SignZero(value);
        }

        private void CPY(byte value)			// Compare value with Register Y
		{																				// Y - M, N=S, Z=0, C=!S
            // Same rule, applied to Y. Example: Y=$00, M=$01 gives C=0 and difference $FF, so N=1.
            if (registerY - value >= 0)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

			value = (byte)(registerY - value);
            SetFlag_SignZero(value);
        }


        private void EOR(byte value)			// Exclusive OR with Accumulator
		{																				// A XOR M -> A
			// Example: A=$FF XOR $0F gives $F0 with N=1.
			accumulator ^= value;
            SetFlag_SignZero(accumulator);
        }

        private void LDA(byte value)			// Load value to Accumulator
		{                                                                               // M -> A
            accumulator = value;
            SetFlag_SignZero(accumulator);
        }

        private void LDX(byte value)			// Load value to Register X
		{                                                                               // M -> X
            registerX = value;
            SetFlag_SignZero(registerX);
        }

        private void LDY(byte value)			// Load value to Register Y
		{                                                                               // M -> Y
            registerY = value;
            SetFlag_SignZero(registerY);
        }

        private byte LSR(byte value)			// Shift value right with Carry flag
		{																				// 0 -> [76543210] -> C
			// The old bit 0 moves to carry and a 0 enters bit 7, so N always ends cleared.
			// Example: $01 becomes $00 with C=1, Z=1.
			if ((value & 0x01) == 0x01)
                SetFlag_Carry();
            else
                ClearFlag_Carry();
            value >>= 1;
            SetFlag_SignZero(value);
            return value;
        }

        private void ORA(byte value)			// Logical OR with Accumulator
		{																				// A v M -> A
			// Example: A=$00 OR $80 gives $80 with N=1.
			accumulator |= value;
            SetFlag_SignZero(accumulator);
        }

        /// <summary>
        /// 0xFF − (1 &lt;&lt; bit) is a mask with only that bit clear, so bit 3 gives $F7; the
        /// flags are untouched.
        /// </summary>
        private byte RMB(byte value, int bit) => (byte)(value & (0xFF - (1 << bit)));

        private byte ROL(byte value)			// Rotate Left value with Carry flag
		{																				// C <- [76543210] <- C
			// The original byte is kept so that its bit 7 can go to carry after the old carry has
			// been shifted into bit 0. Example: $81 with C=0 gives $02, C=1; $01 with C=1 gives
			// $03, C=0.
			byte carry = value;
            value <<= 1;
            if (GetFlag_Carry())
                value |= 0x01;
            if ((carry & 0x80) == 0x80)
                SetFlag_Carry();
            else
                ClearFlag_Carry();
            SetFlag_SignZero(value);
            return value;
        }

        private byte ROR(byte value)			// Rotate Right value with Carry flag
		{																				// C -> [76543210] -> C
            // Same ordering in the other direction: the old carry enters bit 7, and the old bit 0
            // leaves to carry. Example: $01 with C=1 gives $80 with C=1, N=1.
            int carry = value;
            value >>= 1;
            if (GetFlag_Carry())
                value |= 0x80;
            if ((carry & 0x01) == 0x01)
                SetFlag_Carry();
            else
                ClearFlag_Carry();

            SetFlag_SignZero(value);
            return value;
        }

        /// <summary>
        /// Subtracts M and the borrow (1 − C) from A, in BCD or binary depending on the decimal
        /// flag.
        /// </summary>
        private void SBC(byte value)
        {                                                              // A - M - C -> A
            if (GetFlag_Decimal())
            {
                // In decimal mode V comes from the plain binary difference: operands of differing
                // sign whose result sign differs from A set it.
                uint temp = (uint)(accumulator - value - (GetFlag_Carry() ? 0 : 1));
                if (((accumulator ^ value) & (accumulator ^ temp) & 0x80) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();
                // Digit-by-digit subtraction with the incoming borrow; the carry flag still holds
                // its incoming value here because it is only rewritten below.
                int lo = (accumulator & 0x0f) - (value & 0x0f) - (GetFlag_Carry() ? 0 : 1);
                int hi = ((accumulator & 0xf0) >> 4) - ((value & 0xf0) >> 4);
                // A negative low digit borrows ten from the high digit. Example: A=$42, M=$15, C=1
                // gives low 2−5=−3, so 7, and high 4−1−1=2, so $27 with C=1.
                if (lo < 0)
                {
                    hi--;
                    lo += 10;
                }
                // A negative high digit wraps by ten and clears carry to show a borrow. Example:
                // A=$10, M=$20, C=1 gives high −1, so 9; the result is $90 with C=0.
                if (hi < 0)
                {
                    hi += 10;
                    ClearFlag_Carry();
                }
                else
                {
                    SetFlag_Carry();
                }
                int res = (hi << 4) + lo;
                SetFlag_SignZero((byte)res);
                accumulator = (byte)res;
            }
            else
            {
                // In the binary path a negative difference wraps the uint to a huge value, so temp
                // < STACK_START (0x100) holds only when no borrow happened. Example: 5 − 3 with
                // C=1 gives 2 and C=1; 3 − 5 wraps, giving C=0 and A=$FE.
                uint temp = (uint)(accumulator - value - (GetFlag_Carry() ? 0 : 1));
                // Example: $50 − $B0 with C=1 gives $A0 with V=1, since a positive minus a
                // negative produced a negative byte.
                if (((accumulator ^ value) & (accumulator ^ temp) & 0x80) != 0)
                    SetFlag_Overflow();
                else
                    ClearFlag_Overflow();
                if (temp < STACK_START)
                    SetFlag_Carry();
                else
                    ClearFlag_Carry();

                accumulator = (byte)temp;
                SetFlag_SignZero(accumulator);
            }
        }

        /// <summary>
        /// Z is set when A and M share no bits, and the returned byte is M with every bit set in A
        /// cleared. Example: M=$F0, A=$30 gives Z=0 and result $C0.
        /// </summary>
        private byte TRB(byte value)
        {
            SetFlag_Zero((byte)(value & accumulator));
            return ((byte)(value & (accumulator ^ 0xFF)));
        }

        /// <summary>
        /// Same Z test, but the returned byte is M with A's bits set. Example: M=$F0, A=$0F gives
        /// Z=1 and result $FF.
        /// </summary>
        private byte TSB(byte value)
        {
            SetFlag_Zero((byte)(value & accumulator));
            return ((byte)(value | accumulator));
        }

        #endregion

        /// <summary>
        /// Writes the base-class state first, then A, X, Y, programCounter, stackPointer and
        /// status; SetSnapshot reads the same fields in the same order, so the two must change
        /// together. Returns false, without writing the registers, when the base write fails.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            if (!base.GetSnapshot(snapshot)) return false;

            snapshot.Write(accumulator);
            snapshot.Write(registerX);
            snapshot.Write(registerY);
            snapshot.Write(programCounter);
            snapshot.Write(stackPointer);
            snapshot.Write(statusRegister);

            return true;
        }

        /// <summary>
        /// Restores in exactly the order GetSnapshot wrote; programCounter is read as an unsigned
        /// 16-bit value and the other registers as bytes.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            if (!base.SetSnapshot(snapshot)) return false;

            accumulator = snapshot.ReadByte();
            registerX = snapshot.ReadByte();
            registerY = snapshot.ReadByte();
            programCounter = snapshot.ReadUShort();
            stackPointer = snapshot.ReadByte();
            statusRegister = snapshot.ReadByte();

            return true;
        }

        /// <summary>
        /// Parses snapshot data into a fresh instance built with the protected constructor and
        /// returns whether that succeeded; the registers of this object are not changed.
        /// </summary>
        public bool ReadSnapshot(Snapshot snapshot)
        {
            WDC65C02 cpu65c02 = new WDC65C02();
            return cpu65c02.SetSnapshot(snapshot);
        }

        /// <summary>
        /// Masks the counter with memory.accessMask; ProgramCounter_Unmasked returns the raw 16-bit
        /// value.
        /// </summary>
        public override uint ProgramCounter() { return (uint)(programCounter & memory.accessMask); }
        public override uint ProgramCounter_Unmasked() { return programCounter; }
        /// <summary>
        /// True only while totalCyclesSpent is 0; both constructors here start it at 6.
        /// </summary>
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        /// <summary>
        /// True when the opcode at programCounter is 0x20, the JSR opcode.
        /// </summary>
        public override bool Program_OnSubroutine() { return memory.ReadByte(programCounter) == 0x20; }
        /// <summary>
        /// The constructors add one call-stack entry for the start address, so a count above one
        /// means at least one more entry has been recorded.
        /// </summary>
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        /// <summary>
        /// Sets the counter from a number, masked with memory.accessMask.
        /// </summary>
        public override void ProgramCounter(uint address) { programCounter = (ushort)(address & memory.accessMask); }
        /// <summary>
        /// Parses text such as "$C000": the first character is dropped, the rest is read as hex and
        /// masked. Any parse error is swallowed, leaving programCounter unchanged.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                uint a = (uint)(Convert.ToInt32("0x" + addressStr.Substring(1), 16) & memory.accessMask);
                programCounter = (ushort)a;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Formats the masked counter as $ followed by four hex digits, for example "$C000".
        /// </summary>
        public override string GetActiveProgramLine() { return  "$" + ((uint)programCounter & memory.accessMask).ToString("X4"); }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        /// <summary>
        /// Fills a fixed layout of display rows: registers at 0–6, flags at 8–16, counters at
        /// 18–20, the call stack from 23 and watches from 34. A row's Status is true when
        /// checkState is non-null and its value differs from checkState's, and header rows always
        /// get true. Rows 3, 7, 17 and 21 are not written here. A non-null checkState is cast to
        /// WDC65C02, so any other CPU type throws.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            dataBlock[0].Data = "Program counter"; dataBlock[0].Value = "$" + ((uint)programCounter & memory.accessMask).ToString("X4");
            // The stack pointer is shown as its full page-one address, so SP=$FD appears as "$1FD"
            // with three digits.
            dataBlock[1].Data = "Stack pointer"; dataBlock[1].Value = "$" + (STACK_START + stackPointer).ToString("X3");
            dataBlock[1].Status = (checkState != null && stackPointer != ((WDC65C02)checkState).stackPointer) ? true : false;
            dataBlock[2].Data = "Status register"; dataBlock[2].Value = "$" + statusRegister.ToString("X2");
            dataBlock[2].Status = (checkState != null && statusRegister != ((WDC65C02)checkState).statusRegister) ? true : false;

            dataBlock[4].Data = "Accumulator"; dataBlock[4].Value = "$" + accumulator.ToString("X2");
            dataBlock[4].Status = (checkState != null && accumulator != ((WDC65C02)checkState).accumulator) ? true : false;
            dataBlock[5].Data = "Register X"; dataBlock[5].Value = "$" + registerX.ToString("X2");
            dataBlock[5].Status = (checkState != null && registerX != ((WDC65C02)checkState).registerX) ? true : false;
            dataBlock[6].Data = "Register Y"; dataBlock[6].Value = "$" + registerY.ToString("X2");
            dataBlock[6].Status = (checkState != null && registerY != ((WDC65C02)checkState).registerY) ? true : false;

            dataBlock[8].Data = "Flags"; dataBlock[8].Status = true;
            dataBlock[9].Data = "Carry"; dataBlock[9].Value = GetFlag_Carry() ? "1" : "0";
            dataBlock[9].Status = (checkState != null && GetFlag_Carry() != ((WDC65C02)checkState).GetFlag_Carry()) ? true : false;
            dataBlock[10].Data = "Zero"; dataBlock[10].Value = GetFlag_Zero() ? "1" : "0";
            dataBlock[10].Status = (checkState != null && GetFlag_Zero() != ((WDC65C02)checkState).GetFlag_Zero()) ? true : false;
            dataBlock[11].Data = "IRQ disable"; dataBlock[11].Value = GetFlag_InterruptDisable() ? "1" : "0";
            dataBlock[11].Status = (checkState != null && GetFlag_InterruptDisable() != ((WDC65C02)checkState).GetFlag_InterruptDisable()) ? true : false;

            dataBlock[12].Data = "Decimal"; dataBlock[12].Value = GetFlag_Decimal() ? "1" : "0";
            dataBlock[12].Status = (checkState != null && GetFlag_Decimal() != ((WDC65C02)checkState).GetFlag_Decimal()) ? true : false;
            dataBlock[13].Data = "Break"; dataBlock[13].Value = GetFlag_Break() ? "1" : "0";
            dataBlock[13].Status = (checkState != null && GetFlag_Break() != ((WDC65C02)checkState).GetFlag_Break()) ? true : false;
            dataBlock[14].Data = "Not used"; dataBlock[14].Value = GetFlag_NotUsed() ? "1" : "0";
            dataBlock[14].Status = (checkState != null && GetFlag_NotUsed() != ((WDC65C02)checkState).GetFlag_NotUsed()) ? true : false;

            dataBlock[15].Data = "Overflow"; dataBlock[15].Value = GetFlag_Overflow() ? "1" : "0";
            dataBlock[15].Status = (checkState != null && GetFlag_Overflow() != ((WDC65C02)checkState).GetFlag_Overflow()) ? true : false;
            dataBlock[16].Data = "Sign"; dataBlock[16].Value = GetFlag_Sign() ? "1" : "0";
            dataBlock[16].Status = (checkState != null && GetFlag_Sign() != ((WDC65C02)checkState).GetFlag_Sign()) ? true : false;

            dataBlock[18].Data = "Counters"; dataBlock[18].Status = true;
            // Counts above 1,000,000 are shown in thousands with a K suffix, so 2,345,678 becomes
            // "2345K".
            dataBlock[19].Data = "Instructions"; dataBlock[19].Value = ((totalInstructionsExecuted > 1000000) ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString());
            dataBlock[19].Status = false;
            dataBlock[20].Data = "CPU cycles"; dataBlock[20].Value = ((totalCyclesSpent > 1000000) ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString());
            dataBlock[20].Status = false;

            dataBlock[22].Data = "Call stack"; dataBlock[22].Status = true;
            int i;
            // Shows the newest call-stack pairs: j skips all but the last 11, and the loop writes
            // at most 11 rows. Example: with 15 entries j=4, and entries 4–14 go into rows 23–33.
            int j = callStackFrom.Count - 11;
            if (j < 0) j = 0;
            for (i = 0; i + j < callStackFrom.Count && i < 12; i++)
            {
                dataBlock[23 + i].Data = "$" + ((uint)callStackFrom[i + j] & memory.accessMask).ToString("X4") + "        ->";
                dataBlock[23 + i].Value = "$" + ((uint)callStackTo[i + j] & memory.accessMask).ToString("X4");
                dataBlock[23 + i].Status = false;
            }
            // Blanks the three rows after the last entry; with 11 entries these are rows 34–36,
            // which the watch section below then writes over.
            dataBlock[23 + i].Data = ""; dataBlock[23 + i].Value = "";
            dataBlock[24 + i].Data = ""; dataBlock[24 + i].Value = "";
            dataBlock[25 + i].Data = ""; dataBlock[25 + i].Value = "";

            dataBlock[34].Data = "Watches"; dataBlock[34].Value = ""; dataBlock[34].Status = true;
            // A watch value of −1 is an empty slot shown as dashes; otherwise the row shows the
            // watched address and the 16-bit word read there, flagged when that word differs from
            // the word in checkState's memory.
            for (i = 0; i < watches.Length; i++)
            {
                dataBlock[35 + i].Data = (watches[i] == -1) ? "----------" : watches[i].ToString("X4");
                dataBlock[35 + i].Value = (watches[i] == -1) ? "--------" : memory.ReadWord((ushort)watches[i]).ToString("X4");
                dataBlock[35 + i].Status = ((watches[i] != -1) && (checkState != null) && (memory.ReadWord((ushort)watches[i]) != checkState.memory.ReadWord((ushort)watches[i]))) ? true : false;
            }

            return true;
        }

        /// <summary>
        /// True when the masked programCounter lies inside any traced block, bounds included;
        /// before Preassemble has filled the lists they are empty and this returns false.
        /// </summary>
        public override bool Program_InsidePreassembledCode()
        {
            for (int i = 0; i < preStart.Count; i++)
                if ((programCounter & memory.accessMask) >= preStart[i] && (programCounter & memory.accessMask) <= preEnd[i])
                    return true;
            return false;
        }

        /// <summary>
        /// Finds code by tracing control flow. Each entry point becomes a block whose start, end
        /// and scan position all equal that address. Each pass advances every open block by one
        /// instruction and adds branch, jump and call targets as new blocks unless an existing
        /// block already covers them. Jumps, BRA, BRK, RTS and unknown opcodes close a block by
        /// setting its end and resetting its position to 0. Passes repeat until no block is open;
        /// then overlapping or touching blocks are merged and the list is sorted by start.
        /// </summary>
        protected override void Preassemble()
        {
            // All three lists are rebuilt from scratch on every call.
            preStart.Clear(); preEnd.Clear(); preCurr.Clear();

            // Seeds are masked with memory.accessMask so they compare directly with the masked
            // addresses used in the coverage tests and in Disassemble.
            ushort nmi = (ushort)(memory.ReadWord(NMI_ADDRESS) & memory.accessMask);
            ushort reset = (ushort)(memory.ReadWord(RESET_ADDRESS) & memory.accessMask);
            ushort irq = (ushort)(memory.ReadWord(IRQ_ADDRESS) & memory.accessMask);
            ushort pc = (ushort)(programCounter & memory.accessMask);

            // Reset is always the first block; the NMI, IRQ and current-counter seeds are added
            // only when their address is not already a block start, so shared targets do not
            // create duplicates.
            preStart.Add(reset); preEnd.Add(reset); preCurr.Add(reset);
            if (!preStart.Contains(nmi))
            {
                preStart.Add(nmi); preEnd.Add(nmi); preCurr.Add(nmi);
            }
            if (!preStart.Contains(irq))
            {
                preStart.Add(irq); preEnd.Add(irq); preCurr.Add(irq);
            }
            if (!preStart.Contains(pc))
            {
                preStart.Add(pc); preEnd.Add(pc); preCurr.Add(pc);
            }

            // Seeds from recent call history: i starts 10 entries from the end and stops before
            // the last pair, so at most nine from/to pairs are added. Example: with 15 entries,
            // indexes 5 to 13 are used.
            if (callStackTo.Count > 0)
            {
                int i = callStackTo.Count - 10;
                if (i < 0) i = 0;
                for (; i < callStackTo.Count - 1; i++)
                {
                    if (!preStart.Contains((ushort)callStackFrom[i]))
                    {
                        preStart.Add((ushort)callStackFrom[i]);
                        preEnd.Add((ushort)callStackFrom[i]);
                        preCurr.Add((ushort)callStackFrom[i]);
                    }
                    if (!preStart.Contains((ushort)callStackTo[i]))
                    {
                        preStart.Add((ushort)callStackTo[i]);
                        preEnd.Add((ushort)callStackTo[i]);
                        preCurr.Add((ushort)callStackTo[i]);
                    }
                }
            }

            // Repeats whole passes until the check at the bottom finds no open block.
            bool passAll2;
            do
            {
                for (int i = 0; i < preStart.Count; i++)
                {
                    // A block is open while its scan position is at or past its end: new blocks
                    // start with the two equal, scanning moves the position forward, and closing
                    // sets the position to 0, below the end.
                    if (preCurr[i] >= preEnd[i])
                    {
                        // The opcode byte is read with the unmapped ReadByte, as in the
                        // disassembler.
                        ushort value = memory.ReadByte(preCurr[i]);
                        // Each case either advances the position by the instruction length,
                        // leaving the block open, or closes it; continue leaves the switch and
                        // moves on to the next block, so one pass advances each open block by one
                        // instruction.
                        switch (value)
                        {
                            //   /*** ADC ***/
                            case 0x61: case 0x65: case 0x69: case 0x71:
                            // These lengths must match Run's handlers and Disassemble, or tracing
                            // falls out of step with the instruction stream: two bytes for
                            // immediate, zero-page and indirect forms, three for absolute forms.
                            case 0x72: case 0x75: preCurr[i] += 2; continue;

                            case 0x6d: case 0x79: case 0x7d: preCurr[i] += 3; continue;

                            //   /*** AND ***/
                            case 0x21: case 0x25: case 0x29: case 0x31:
                            case 0x32: case 0x35: preCurr[i] += 2; continue;

                            case 0x2d: case 0x39: case 0x3d: preCurr[i] += 3; continue;

                            //   /*** ASL ***/
                            case 0x0a: preCurr[i] += 1; continue;

                            case 0x06: case 0x16: preCurr[i] += 2; continue;

                            case 0x0e: case 0x1e: preCurr[i] += 3; continue;

                            //   /*** BBR ***/
                            //   /*** BBS ***/
                            case 0x0F: case 0x1F: case 0x2F: case 0x3F: case 0x4F: case 0x5F:
                            case 0x6F: case 0x7F: case 0x8F: case 0x9F: case 0xAF: case 0xBF:
                            case 0xCF: case 0xDF: case 0xEF: case 0xFF:
                                // BBR/BBS: the target comes from the offset at +2, measured from
                                // the address after the three-byte instruction, the same rule
                                // Branch2 uses. Example: at $8000 with offset $05 the target is
                                // $8008.
                                byte dist = memory.ReadByte(preCurr[i] + 2);
                                ushort addr = (ushort)((preCurr[i] + 3) & memory.accessMask);
                                if ((dist & 128) == 128)
                                    addr -= (ushort)(256 - dist);
                                else
                                    addr += dist;
                                bool contained = false;
                                // A target counts as covered when it lies in an existing block's
                                // range, where a block still being scanned uses its scan position
                                // as the upper bound; otherwise it seeds a new block. The branch
                                // itself does not end the block, because the fall-through path
                                // continues.
                                for (int j = 0; j < preStart.Count; j++)
                                {
                                    if (addr >= preStart[j] && (addr <= preEnd[j] || addr <= preCurr[j]))
                                    {
                                        contained = true; break;
                                    }
                                }
                                if (!contained)
                                {
                                    preStart.Add(addr); preEnd.Add(addr); preCurr.Add(addr);
                                }
                                preCurr[i] += 3; continue;

                            //   /*** BCC ***/
                            //   /*** BCS ***/
                            //   /*** BEQ ***/
                            //   /*** BMI ***/
                            //   /*** BNE ***/
                            //   /*** BPL ***/
                            //   /*** BRA ***/
                            //   /*** BVC ***/
                            //   /*** BVS ***/
                            case 0x10: case 0x30: case 0x50: case 0x70: case 0x80: case 0x90:
                            case 0xb0: case 0xd0: case 0xf0:
                                //   BEQ, BNE, BMI, BPL, BVC, BVS, BCC, BCS
                                byte dist2 = memory.ReadByte(preCurr[i] + 1);
                                // Two-byte relative branches: the target is measured from +2, as
                                // in Branch. Example: at $8000 with offset $FE the target is $8000
                                // itself.
                                ushort addr2 = (ushort)((preCurr[i] + 2) & memory.accessMask);
                                if ((dist2 & 128) == 128)
                                    addr2 -= (ushort)(256 - dist2);
                                else
                                    addr2 += dist2;
                                bool contained2 = false;
                                for (int j = 0; j < preStart.Count; j++)
                                {
                                    if (addr2 >= preStart[j] && (addr2 <= preEnd[j] || addr2 <= preCurr[j]))
                                    {
                                        contained2 = true; break;
                                    }
                                }
                                if (!contained2)
                                {
                                    preStart.Add(addr2); preEnd.Add(addr2); preCurr.Add(addr2);
                                }
                                // BRA is unconditional, so the block closes at its second byte
                                // (position + 1) and there is no fall-through to scan.
                                if (value == 0x80)
                                {
                                    preEnd[i] = (ushort)(preCurr[i] + 1);
                                    preCurr[i] = 0;
                                    continue;
                                }
                                preCurr[i] += 2; continue;

                            //   /*** BIT ***/
                            case 0x24: case 0x34: case 0x89: preCurr[i] += 2; continue;
                            case 0x2c: case 0x3c: preCurr[i] += 3; continue;

                            //   /*** BRK ***/
                            case 0x00:
                                // BRK ends the block at its own opcode byte.
                                preEnd[i] = preCurr[i]; preCurr[i] = 0;
                                continue;

                            //   /*** CLC ***/
                            //   /*** CLI ***/
                            //   /*** CLV ***/
                            //   /*** CLD ***/
                            case 0x18: case 0x58: case 0xb8: case 0xd8: preCurr[i] += 1; continue;

                            //   /*** CMP ***/
                            case 0xc1: case 0xc5: case 0xc9: case 0xd1:
                            case 0xd2: case 0xd5: preCurr[i] += 2; continue;

                            case 0xcd: case 0xd9: case 0xdd: preCurr[i] += 3; continue;

                            //   /*** CPX ***/
                            case 0xe0: case 0xe4: preCurr[i] += 2; continue;
                            case 0xec: preCurr[i] += 3; continue;
                            //   /*** CPY ***/
                            case 0xc0: case 0xc4: preCurr[i] += 2; continue;
                            case 0xcc: preCurr[i] += 3; continue;

                            //   /*** DEC ***/
                            case 0xc6: case 0xd6: preCurr[i] += 2; continue;
                            case 0xce: case 0xde: preCurr[i] += 3; continue;


                            //   /*** DEA ***/
                            //   /*** DEX ***/
                            //   /*** DEY ***/
                            case 0x3a: case 0x88: case 0xca: preCurr[i] += 1; continue;

                            //   /*** EOR ***/
                            case 0x41: case 0x45: case 0x49: case 0x51:
                            case 0x52: case 0x55: preCurr[i] += 2; continue;

                            case 0x4d: case 0x59: case 0x5d: preCurr[i] += 3; continue;

                            //   /*** INC ***/
                            case 0xe6: case 0xf6: preCurr[i] += 2; continue;

                            case 0xee: case 0xfe: preCurr[i] += 3; continue;

                            //   /*** INA ***/
                            //   /*** INX ***/
                            //   /*** INY ***/
                            case 0x1a: case 0xc8: case 0xe8: preCurr[i] += 1; continue;

                            //   /*** JMP ***/
                            // absolute
                            case 0x4C:
                                {
                                    // JMP absolute closes the block at its last operand byte and
                                    // seeds the jump target unless it is already covered. Closing
                                    // happens before the coverage test, so this block is judged by
                                    // its new end.
                                    ushort addr3 = (ushort)(memory.Address_Absolute(preCurr[i] + 1) & memory.accessMask);
                                    preEnd[i] = (ushort)(preCurr[i] + 2);
                                    preCurr[i] = 0;

                                    bool contained3 = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (addr3 >= preStart[j] && (addr3 <= preEnd[j] || addr3 <= preCurr[j]))
                                        {
                                            contained3 = true; break;
                                        }
                                    }
                                    if (contained3)
                                        continue;
                                    preStart.Add(addr3); preEnd.Add(addr3); preCurr.Add(addr3);
                                    continue;
                                }
                            // indirect
                            case 0x6C:
                                {
                                    // JMP indirect follows the pointer as it reads right now; a
                                    // zero result is not traced.
                                    ushort addr3 = (ushort)(memory.Address_Indirect(preCurr[i] + 1) & memory.accessMask);
                                    preEnd[i] = (ushort)(preCurr[i] + 2);
                                    preCurr[i] = 0;

                                    if (addr3 == 0) continue;

                                    bool contained3 = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (addr3 >= preStart[j] && (addr3 <= preEnd[j] || addr3 <= preCurr[j]))
                                        {
                                            contained3 = true; break;
                                        }
                                    }
                                    if (contained3)
                                        continue;
                                    preStart.Add(addr3); preEnd.Add(addr3); preCurr.Add(addr3);
                                    continue;
                                }
                            //indexed indirect
                            case 0x7C:
                                // The target of JMP (abs,X) depends on X at run time, so the block
                                // just ends and no target is added.
                                preEnd[i] = (ushort)(preCurr[i] + 2);
                                preCurr[i] = 0;
                                continue;
                            //   /*** JSR ***/
                            // absolute
                            case 0x20:
                                {
                                    // JSR seeds its target and keeps scanning after its three
                                    // bytes, since the call returns there.
                                    ushort addr3 = (ushort)(memory.Address_Absolute(preCurr[i] + 1) & memory.accessMask);

                                    bool contained3 = false;
                                    for (int j = 0; j < preStart.Count; j++)
                                    {
                                        if (addr3 >= preStart[j] && (addr3 <= preEnd[j] || addr3 <= preCurr[j]))
                                        {
                                            contained3 = true; break;
                                        }
                                    }
                                    if (!contained3)
                                    {
                                        preStart.Add(addr3); preEnd.Add(addr3); preCurr.Add(addr3);
                                    }
                                    preCurr[i] += 3; continue;
                                }
                            //   /*** LDA ***/
                            case 0xa1: case 0xa5: case 0xa9: case 0xb1:
                            case 0xb2: case 0xb5: preCurr[i] += 2; continue;

                            case 0xad: case 0xb9: case 0xbd: preCurr[i] += 3; continue;

                            //   /*** LDX ***/
                            case 0xa2: case 0xa6: case 0xb6: preCurr[i] += 2; continue;
                            case 0xae: case 0xbe: preCurr[i] += 3; continue;

                            //   /*** LDY ***/
                            case 0xa0: case 0xa4: case 0xb4: preCurr[i] += 2; continue;
                            case 0xac: case 0xbc: preCurr[i] += 3; continue;

                            //   /*** LSR ***/
                            case 0x4a: preCurr[i] += 1; continue;

                            case 0x46: case 0x56: preCurr[i] += 2; continue;

                            case 0x4e: case 0x5e: preCurr[i] += 3; continue;

                            //   /*** NOP ***/
                            case 0xea: preCurr[i] += 1; continue;
                            // 0x03 is stepped over as one byte, matching NOP1 in Run.
                            case 0x03: preCurr[i] += 1; continue;

                            //   /*** ORA ***/
                            case 0x01: case 0x05: case 0x09: case 0x11:
                            case 0x12: case 0x15: preCurr[i] += 2; continue;

                            case 0x0d: case 0x19: case 0x1d: preCurr[i] += 3; continue;

                            //   /*** PHA ***/
                            //   /*** PHP ***/
                            //   /*** PHX ***/
                            //   /*** PHY ***/
                            //   /*** PLA ***/
                            //   /*** PLP ***/
                            //   /*** PLX ***/
                            //   /*** PLY ***/
                            case 0x08: case 0x28: case 0x48: case 0x5a:
                            case 0x68: case 0x7a: case 0xda: case 0xfa: preCurr[i] += 1; continue;

                            //   /*** RMB ***/
                            case 0x07: case 0x17: case 0x27: case 0x37: case 0x47: case 0x57:
                            case 0x67: case 0x77: preCurr[i] += 2; continue;
                            //   /*** ROL ***/
                            case 0x2a: preCurr[i] += 1; continue;
                            case 0x26: case 0x36: preCurr[i] += 2; continue;
                            case 0x2e: case 0x3e: preCurr[i] += 3; continue;
                            //   /*** ROR ***/
                            case 0x6a: preCurr[i] += 1; continue;
                            case 0x66: case 0x76: preCurr[i] += 2; continue;
                            case 0x6e: case 0x7e: preCurr[i] += 3; continue;

                            //   /*** RTI ***/
                            case 0x40: preCurr[i] += 1; continue;
                            //   /*** RTS ***/
                            case 0x60: preEnd[i] = preCurr[i]; preCurr[i] = 0; continue;
                            //   /*** SBC ***/
                            case 0xe1: case 0xe5: case 0xe9: case 0xf1:
                            case 0xf2: case 0xf5: preCurr[i] += 2; continue;

                            case 0xed: case 0xf9: case 0xfd: preCurr[i] += 3; continue;

                            //   /*** SEC ***/
                            //   /*** SEI ***/
                            //   /*** SED ***/
                            case 0x38: case 0x78: case 0xf8: preCurr[i] += 1; continue;

                            //   /*** STA ***/
                            case 0x81: case 0x85: case 0x91: case 0x92: case 0x95: preCurr[i] += 2; continue;
                            case 0x8d: case 0x99: case 0x9d: preCurr[i] += 3; continue;

                            //   /*** STX ***/
                            case 0x86: case 0x96: preCurr[i] += 2; continue;
                            case 0x8e: preCurr[i] += 3; continue;

                            //   /*** STY ***/
                            case 0x84: case 0x94: preCurr[i] += 2; continue;
                            case 0x8c: preCurr[i] += 3; continue;

                            //   /*** STZ ***/
                            case 0x64: case 0x74: preCurr[i] += 2; continue;
                            case 0x9c: case 0x9e: preCurr[i] += 3; continue;

                            //   /*** TAX ***/
                            //   /*** TAY ***/
                            //   /*** TSX ***/
                            //   /*** TXA ***/
                            //   /*** TXS ***/
                            //   /*** TYA ***/
                            case 0x8a: case 0x98: case 0x9a: case 0xa8: case 0xaa: case 0xba:
                                preCurr[i] += 1; continue;

                            //   /*** TRB ***/
                            case 0x14: preCurr[i] += 2; continue;
                            case 0x1c: preCurr[i] += 3; continue;

                            //   /*** TSB ***/
                            case 0x04: preCurr[i] += 2; continue;
                            case 0x0c: preCurr[i] += 3; continue;

                            // Any opcode not listed ends the block at the byte before it, so the
                            // unknown byte falls outside the block; a position of 0 gives an end
                            // of 0.
                            default:
                                preEnd[i] = (ushort)(preCurr[i] == 0 ? 0 : preCurr[i] - 1);
                                preCurr[i] = 0;
                                continue;
                        }
                    }
                }

                // The loop ends once every block is closed; a block whose end is 0 does not count
                // as open.
                passAll2 = true;
                for (int i = 0; i < preStart.Count; i++)
                {
                    if (preCurr[i] >= preEnd[i] && preEnd[i] != 0)
                    {
                        passAll2 = false; break;
                    }
                }
            } while (!passAll2);
            // do a second pass to compact blocks and align them in order
            for (int i = 0; i < preStart.Count; i++)
            {
                // Merges block j into block i when j contains i, i contains j, they overlap, or
                // one ends right before the other starts. After a merge the inner loop breaks and
                // i is set to −1, so the outer increment restarts from 0 over the shortened list.
                // Only preStart and preEnd are merged; preCurr is not read after tracing.
                for (int j = i + 1; j < preStart.Count; j++)
                {
                    if (preStart[i] >= preStart[j] && preEnd[i] <= preEnd[j])
                    {
                        preStart[i] = preStart[j];
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] <= preStart[j] && preEnd[i] >= preEnd[j])
                    {
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] <= preStart[j] && preEnd[i] >= preStart[j])
                    {
                        // Overlap where i starts first: i's end is extended, so $8000–$8010 and
                        // $8005–$8020 become $8000–$8020.
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] <= preEnd[j] && preEnd[i] >= preEnd[j])
                    {
                        // Overlap where j starts first: i takes j's start.
                        preStart[i] = preStart[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preStart[i] == preEnd[j] + 1)
                    {
                        // j ends right before i starts: $7000–$7FFF and $8000–$8010 become
                        // $7000–$8010.
                        preStart[i] = preStart[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                    else if (preEnd[i] == preStart[j] - 1)
                    {
                        // j starts right after i ends: i takes j's end.
                        preEnd[i] = preEnd[j];
                        preStart.RemoveAt(j);
                        preEnd.RemoveAt(j);
                        i = -1;
                        break;
                    }
                }
            }

            // Selection sort by start address that moves each block's start and end together, so
            // the pairs stay aligned.
            for (int i = 0; i < preStart.Count; i++)
            {
                ushort minValue = preStart[i];
                int minValuePos = i;
                for (int j = i + 1; j < preStart.Count; j++)
                {
                    if (preStart[j] < minValue)
                    {
                        minValue = preStart[j];
                        minValuePos = j;
                    }
                }
                if (minValuePos != i)
                {
                    ushort tmp1 = preStart[i];
                    ushort tmp2 = preEnd[i];
                    preStart[i] = preStart[minValuePos];
                    preEnd[i] = preEnd[minValuePos];
                    preStart[minValuePos] = tmp1;
                    preEnd[minValuePos] = tmp2;
                }
            }
        }

        /// <summary>
        /// Produces one display line for disassemblerProgramCounter and advances the counter past
        /// what was shown. Vector targets first get a label line, vector table entries show their
        /// two raw bytes, addresses outside every traced block are dumped as up to 16 raw bytes,
        /// and everything else is decoded as one instruction with mnemonic, operand, description
        /// and cycle text.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine programLine = new ProgramLine();
            programLine.Location = "$" + disassemblerProgramCounter.ToString("X4");

            // At a vector target the first call returns only the label and sets markedLocation
            // without advancing the counter; the next call sees the flag, skips the label, decodes
            // the instruction and clears the flag.
            if (!markedLocation)
            {
                // Reset is checked first, so a target shared by reset and another vector is
                // labeled RESET only.
                if (disassemblerProgramCounter == ((memory.ReadWord(RESET_ADDRESS)) & memory.accessMask))
                {
                    programLine.Location = "#####";
                    programLine.Instruction = "RESET"; programLine.Comment = "";
                    programLine.Time = ""; markedLocation = true;
                    return programLine;
                }
                else if (disassemblerProgramCounter == ((memory.ReadWord(NMI_ADDRESS)) & memory.accessMask))
                {
                    programLine.Location = "#####";
                    programLine.Instruction = "NMI";
                    // An address used by both NMI and IRQ is labeled once as "NMI, IRQ".
                    if (disassemblerProgramCounter == ((memory.ReadWord(IRQ_ADDRESS)) & memory.accessMask))
                        programLine.Instruction += ", IRQ";
                    programLine.Comment = ""; programLine.Time = ""; markedLocation = true;
                    return programLine;
                }
                else if (disassemblerProgramCounter == ((memory.ReadWord(IRQ_ADDRESS)) & memory.accessMask))
                {
                    programLine.Location = "#####";
                    programLine.Instruction = "IRQ"; programLine.Comment = "";
                    programLine.Time = ""; markedLocation = true;
                    return programLine;
                }
            }
            markedLocation = false;

            // The vector entries themselves are shown as their two raw bytes instead of being
            // decoded, and the counter moves past both.
            if (disassemblerProgramCounter == (NMI_ADDRESS & memory.accessMask))
            {
                programLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " +
                    memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                programLine.Comment = "NMI - jump at interrupt";
                programLine.Time = "";
                disassemblerProgramCounter += 2;
                return programLine;
            }
            else if (disassemblerProgramCounter == (RESET_ADDRESS & memory.accessMask))
            {
                programLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " +
                    memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                programLine.Comment = "RESET - jump at reset";
                programLine.Time = "";
                disassemblerProgramCounter += 2;
                return programLine;
            }
            else if (disassemblerProgramCounter == (IRQ_ADDRESS & memory.accessMask))
            {
                programLine.Instruction = memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " " +
                    memory.ReadByte(disassemblerProgramCounter + 1).ToString("X2");
                programLine.Comment = "IRQ - jump at interrupt";
                programLine.Time = "";
                disassemblerProgramCounter += 2;
                return programLine;
            }

            // Inclusive test against the blocks traced by Preassemble.
            bool pass = false;
            for (int i = 0; i < preStart.Count; i++)
            {
                if (disassemblerProgramCounter >= preStart[i] &&
                    disassemblerProgramCounter <= preEnd[i])
                {
                    pass = true;
                    break;
                }
            }
            if (!pass)
            {
                programLine.Instruction = "";
                programLine.Comment = "";
                // Collects raw bytes into Comment, at most 16 per line, stopping early once the
                // next address is inside a traced block or has reached the NMI vector address, so
                // those addresses are handled by the branches above on a later call.
                for (int i = 0; i < 16; i++)
                {
                    pass = disassemblerProgramCounter >= (NMI_ADDRESS & memory.accessMask);
                    for (int j = 0; j < preStart.Count; j++)
                    {
                        if (disassemblerProgramCounter >= preStart[j] &&
                            disassemblerProgramCounter <= preEnd[j])
                        {
                            pass = true;
                            break;
                        }
                    }
                    if (pass) break;
                    programLine.Comment += memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " ";
                    disassemblerProgramCounter++;
                }
                programLine.Time = "";
                return programLine;
            }

            // Each case builds the operand text from the bytes after the opcode and advances by
            // the instruction's length; these lengths must agree with Preassemble's table and with
            // how far the handlers move programCounter.
            switch (memory.ReadByte((uint)disassemblerProgramCounter))
            {
                case 0x69: programLine.Instruction = "ADC " + Display_Immediate(); programLine.Comment = "Add to Accumulator (A + V + C -> A, C)"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0x65: programLine.Instruction = "ADC " + Display_ZeroPage(); programLine.Comment = "Add to A with carry"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x75: programLine.Instruction = "ADC " + Display_ZeroPageIndexedX(); programLine.Comment = "Add to A with carry"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x6D: programLine.Instruction = "ADC " + Display_Absolute(); programLine.Comment = "Add to A with carry"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x7D: programLine.Instruction = "ADC " + Display_IndexedX(); programLine.Comment = "Add to A with carry"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x79: programLine.Instruction = "ADC " + Display_IndexedY(); programLine.Comment = "Add to A with carry"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x61: programLine.Instruction = "ADC " + Display_PreIndexedIndirect(); programLine.Comment = "Add to A with carry"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x71: programLine.Instruction = "ADC " + Display_PostIndexedIndirect(); programLine.Comment = "Add to A with carry"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0x72: programLine.Instruction = "ADC " + Display_ZeroPageIndirect(); programLine.Comment = "Add to A with carry"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x29: programLine.Instruction = "AND " + Display_Immediate(); programLine.Comment = "And with A"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0x25: programLine.Instruction = "AND " + Display_ZeroPage(); programLine.Comment = "And with A"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x35: programLine.Instruction = "AND " + Display_ZeroPageIndexedX(); programLine.Comment = "And with A"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x2D: programLine.Instruction = "AND " + Display_Absolute(); programLine.Comment = "And with A"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x3D: programLine.Instruction = "AND " + Display_IndexedX(); programLine.Comment = "And with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x39: programLine.Instruction = "AND " + Display_IndexedY(); programLine.Comment = "And with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x21: programLine.Instruction = "AND " + Display_PreIndexedIndirect(); programLine.Comment = "And with A"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x31: programLine.Instruction = "AND " + Display_PostIndexedIndirect(); programLine.Comment = "And with A"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0x32: programLine.Instruction = "AND " + Display_ZeroPageIndirect(); programLine.Comment = "And with A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x0A: programLine.Instruction = "ASL A"; programLine.Comment = "Shift A left"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x06: programLine.Instruction = "ASL " + Display_ZeroPage(); programLine.Comment = "Shift memory left"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x16: programLine.Instruction = "ASL " + Display_ZeroPageIndexedX(); programLine.Comment = "Shift memory left"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x0E: programLine.Instruction = "ASL " + Display_Absolute(); programLine.Comment = "Shift memory left"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x1E: programLine.Instruction = "ASL " + Display_IndexedX(); programLine.Comment = "Shift memory left"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                // BBR/BBS show the zero-page operand followed by the branch target computed from
                // the third byte.
                case 0x0F: programLine.Instruction = "BBR0 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x1F: programLine.Instruction = "BBR1 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x2F: programLine.Instruction = "BBR2 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x3F: programLine.Instruction = "BBR3 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x4F: programLine.Instruction = "BBR4 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x5F: programLine.Instruction = "BBR5 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x6F: programLine.Instruction = "BBR6 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x7F: programLine.Instruction = "BBR7 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Reset"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x8F: programLine.Instruction = "BBS0 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x9F: programLine.Instruction = "BBS1 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xAF: programLine.Instruction = "BBS2 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xBF: programLine.Instruction = "BBS3 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xCF: programLine.Instruction = "BBS4 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xDF: programLine.Instruction = "BBS5 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xEF: programLine.Instruction = "BBS6 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xFF: programLine.Instruction = "BBS7 " + Display_ZeroPage() + "," + Display_Relative2(); programLine.Comment = "Branch on Bit Set"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x90: programLine.Instruction = "BCC " + Display_Relative(); programLine.Comment = "Branch on Carry = 0"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0xB0: programLine.Instruction = "BCS " + Display_Relative(); programLine.Comment = "Branch on Carry = 1"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0xF0: programLine.Instruction = "BEQ " + Display_Relative(); programLine.Comment = "Branch on Zero = 1"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0x24: programLine.Instruction = "BIT " + Display_ZeroPage(); programLine.Comment = "Test if equal to Acc., Sign and Overflow"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x89: programLine.Instruction = "BIT " + Display_Immediate(); programLine.Comment = "Test if equal to Acc., Sign"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0x34: programLine.Instruction = "BIT " + Display_ZeroPageIndexedX(); programLine.Comment = "Test if equal to Acc., Sign and Overflow"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x2C: programLine.Instruction = "BIT " + Display_Absolute(); programLine.Comment = "Test if equal to Acc., Sign and Overflow"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x3C: programLine.Instruction = "BIT " + Display_IndexedX(); programLine.Comment = "Test if equal to Acc., Sign and Overflow"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x30: programLine.Instruction = "BMI " + Display_Relative(); programLine.Comment = "Branch on Sign = 1"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0xD0: programLine.Instruction = "BNE " + Display_Relative(); programLine.Comment = "Branch on Zero = 0"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0x10: programLine.Instruction = "BPL " + Display_Relative(); programLine.Comment = "Branch on Sign = 0"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0x80: programLine.Instruction = "BRA " + Display_Relative(); programLine.Comment = "Branch always"; programLine.Time = "3*"; disassemblerProgramCounter += 2; return programLine;
                case 0x00: programLine.Instruction = "BRK"; programLine.Comment = "Force break"; programLine.Time = "7"; disassemblerProgramCounter += 1; return programLine;
                case 0x50: programLine.Instruction = "BVC " + Display_Relative(); programLine.Comment = "Branch on Overflow = 0"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0x70: programLine.Instruction = "BVS " + Display_Relative(); programLine.Comment = "Branch on Overflow = 1"; programLine.Time = "2**"; disassemblerProgramCounter += 2; return programLine;
                case 0x18: programLine.Instruction = "CLC"; programLine.Comment = "Clear Carry flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xD8: programLine.Instruction = "CLD"; programLine.Comment = "Clear Decimal flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x58: programLine.Instruction = "CLI"; programLine.Comment = "Clear Interrupt disable flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xB8: programLine.Instruction = "CLV"; programLine.Comment = "Clear Overflow flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xC9: programLine.Instruction = "CMP " + Display_Immediate(); programLine.Comment = "Compare with A"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xC5: programLine.Instruction = "CMP " + Display_ZeroPage(); programLine.Comment = "Compare with A"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xD5: programLine.Instruction = "CMP " + Display_ZeroPageIndexedX(); programLine.Comment = "Compare with A"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0xCD: programLine.Instruction = "CMP " + Display_Absolute(); programLine.Comment = "Compare with A"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xDD: programLine.Instruction = "CMP " + Display_IndexedX(); programLine.Comment = "Compare with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xD9: programLine.Instruction = "CMP " + Display_IndexedY(); programLine.Comment = "Compare with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xC1: programLine.Instruction = "CMP " + Display_PreIndexedIndirect(); programLine.Comment = "Compare with A"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0xD1: programLine.Instruction = "CMP " + Display_PostIndexedIndirect(); programLine.Comment = "Compare with A"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0xD2: programLine.Instruction = "CMP " + Display_ZeroPageIndirect(); programLine.Comment = "Compare with A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0xE0: programLine.Instruction = "CPX " + Display_Immediate(); programLine.Comment = "Compare with X"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xE4: programLine.Instruction = "CPX " + Display_ZeroPage(); programLine.Comment = "Compare with X"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xEC: programLine.Instruction = "CPX " + Display_Absolute(); programLine.Comment = "Compare with X"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xC0: programLine.Instruction = "CPY " + Display_Immediate(); programLine.Comment = "Compare with Y"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xC4: programLine.Instruction = "CPY " + Display_ZeroPage(); programLine.Comment = "Compare with Y"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xCC: programLine.Instruction = "CPY " + Display_Absolute(); programLine.Comment = "Compare with Y"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xC6: programLine.Instruction = "DEC " + Display_ZeroPage(); programLine.Comment = "Decrement by one"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0xD6: programLine.Instruction = "DEC " + Display_ZeroPageIndexedX(); programLine.Comment = "Decrement by one"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0xCE: programLine.Instruction = "DEC " + Display_Absolute(); programLine.Comment = "Decrement by one"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0xDE: programLine.Instruction = "DEC " + Display_IndexedX(); programLine.Comment = "Decrement by one"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                case 0x3A: programLine.Instruction = "DEA"; programLine.Comment = "Decrement by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xCA: programLine.Instruction = "DEX"; programLine.Comment = "Decrement by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x88: programLine.Instruction = "DEY"; programLine.Comment = "Decrement by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x49: programLine.Instruction = "EOR " + Display_Immediate(); programLine.Comment = "XOR with A"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0x45: programLine.Instruction = "EOR " + Display_ZeroPage(); programLine.Comment = "XOR with A"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x55: programLine.Instruction = "EOR " + Display_ZeroPageIndexedX(); programLine.Comment = "XOR with A"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x4D: programLine.Instruction = "EOR " + Display_Absolute(); programLine.Comment = "XOR with A"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x5D: programLine.Instruction = "EOR " + Display_IndexedX(); programLine.Comment = "XOR with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x59: programLine.Instruction = "EOR " + Display_IndexedY(); programLine.Comment = "XOR with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x41: programLine.Instruction = "EOR " + Display_PreIndexedIndirect(); programLine.Comment = "XOR with A"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x51: programLine.Instruction = "EOR " + Display_PostIndexedIndirect(); programLine.Comment = "XOR with A"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0x52: programLine.Instruction = "EOR " + Display_ZeroPageIndirect(); programLine.Comment = "XOR with A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0xE6: programLine.Instruction = "INC " + Display_ZeroPage(); programLine.Comment = "Increment by one"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0xF6: programLine.Instruction = "INC " + Display_ZeroPageIndexedX(); programLine.Comment = "Increment by one"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0xEE: programLine.Instruction = "INC " + Display_Absolute(); programLine.Comment = "Increment by one"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0xFE: programLine.Instruction = "INC " + Display_IndexedX(); programLine.Comment = "Increment by one"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                case 0x1A: programLine.Instruction = "INA"; programLine.Comment = "Increment by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xE8: programLine.Instruction = "INX"; programLine.Comment = "Increment by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xC8: programLine.Instruction = "INY"; programLine.Comment = "Increment by one"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x4C: programLine.Instruction = "JMP " + Display_Absolute(); programLine.Comment = "Jump absolute"; programLine.Time = "3"; disassemblerProgramCounter += 3; return programLine;
                case 0x6C: programLine.Instruction = "JMP " + Display_Indirect(); programLine.Comment = "Jump indirect"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                // JMP (abs,X) is three bytes long and is shown with a 16-bit pointer and ,X.
                case 0x7C: programLine.Instruction = "JMP " + Display_PreIndexedIndirect2(); programLine.Comment = "Jump indexed indirect"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x20: programLine.Instruction = "JSR " + Display_Absolute(); programLine.Comment = "Jump to subroutine"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0xA9: programLine.Instruction = "LDA " + Display_Immediate(); programLine.Comment = "Load to A"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xA5: programLine.Instruction = "LDA " + Display_ZeroPage(); programLine.Comment = "Load to A"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xB5: programLine.Instruction = "LDA " + Display_ZeroPageIndexedX(); programLine.Comment = "Load to A"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0xAD: programLine.Instruction = "LDA " + Display_Absolute(); programLine.Comment = "Load to A"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xBD: programLine.Instruction = "LDA " + Display_IndexedX(); programLine.Comment = "Load to A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xB9: programLine.Instruction = "LDA " + Display_IndexedY(); programLine.Comment = "Load to A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xA1: programLine.Instruction = "LDA " + Display_PreIndexedIndirect(); programLine.Comment = "Load to A"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0xB1: programLine.Instruction = "LDA " + Display_PostIndexedIndirect(); programLine.Comment = "Load to A"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0xB2: programLine.Instruction = "LDA " + Display_ZeroPageIndirect(); programLine.Comment = "Load to A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0xA2: programLine.Instruction = "LDX " + Display_Immediate(); programLine.Comment = "Load to X"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xA6: programLine.Instruction = "LDX " + Display_ZeroPage(); programLine.Comment = "Load to X"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xB6: programLine.Instruction = "LDX " + Display_ZeroPageIndexedY(); programLine.Comment = "Load to X"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0xAE: programLine.Instruction = "LDX " + Display_Absolute(); programLine.Comment = "Load to X"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xBE: programLine.Instruction = "LDX " + Display_IndexedY(); programLine.Comment = "Load to X"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xA0: programLine.Instruction = "LDY " + Display_Immediate(); programLine.Comment = "Load to Y"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xA4: programLine.Instruction = "LDY " + Display_ZeroPage(); programLine.Comment = "Load to Y"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xB4: programLine.Instruction = "LDY " + Display_ZeroPageIndexedX(); programLine.Comment = "Load to Y"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0xAC: programLine.Instruction = "LDY " + Display_Absolute(); programLine.Comment = "Load to Y"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xBC: programLine.Instruction = "LDY " + Display_IndexedX(); programLine.Comment = "Load to Y"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x4A: programLine.Instruction = "LSR A"; programLine.Comment = "Shift A right"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x46: programLine.Instruction = "LSR " + Display_ZeroPage(); programLine.Comment = "Shift memory right"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x56: programLine.Instruction = "LSR " + Display_ZeroPageIndexedX(); programLine.Comment = "Shift memory right"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x4E: programLine.Instruction = "LSR " + Display_Absolute(); programLine.Comment = "Shift memory right"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x5E: programLine.Instruction = "LSR " + Display_IndexedX(); programLine.Comment = "Shift memory right"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                case 0xEA: programLine.Instruction = "NOP"; programLine.Comment = "No operation"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                // 0x03 is listed as a one-byte NOP with a time of 1, matching NOP1.
                case 0x03: programLine.Instruction = "NOP"; programLine.Comment = "No operation"; programLine.Time = "1"; disassemblerProgramCounter += 1; return programLine;
                case 0x09: programLine.Instruction = "ORA " + Display_Immediate(); programLine.Comment = "OR with A"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0x05: programLine.Instruction = "ORA " + Display_ZeroPage(); programLine.Comment = "OR with A"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x15: programLine.Instruction = "ORA " + Display_ZeroPageIndexedX(); programLine.Comment = "OR with A"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x0D: programLine.Instruction = "ORA " + Display_Absolute(); programLine.Comment = "OR with A"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x1D: programLine.Instruction = "ORA " + Display_IndexedX(); programLine.Comment = "OR with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x19: programLine.Instruction = "ORA " + Display_IndexedY(); programLine.Comment = "OR with A"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0x01: programLine.Instruction = "ORA " + Display_PreIndexedIndirect(); programLine.Comment = "OR with A"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x11: programLine.Instruction = "ORA " + Display_PostIndexedIndirect(); programLine.Comment = "OR with A"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0x12: programLine.Instruction = "ORA " + Display_ZeroPageIndirect(); programLine.Comment = "OR with A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x48: programLine.Instruction = "PHA"; programLine.Comment = "Push A on stack"; programLine.Time = "3"; disassemblerProgramCounter += 1; return programLine;
                case 0x08: programLine.Instruction = "PHP"; programLine.Comment = "Push Status on stack"; programLine.Time = "3"; disassemblerProgramCounter += 1; return programLine;
                case 0xDA: programLine.Instruction = "PHX"; programLine.Comment = "Push X on stack"; programLine.Time = "3"; disassemblerProgramCounter += 1; return programLine;
                case 0x5A: programLine.Instruction = "PHY"; programLine.Comment = "Push Y on stack"; programLine.Time = "3"; disassemblerProgramCounter += 1; return programLine;
                case 0x68: programLine.Instruction = "PLA"; programLine.Comment = "Pull A from stack"; programLine.Time = "4"; disassemblerProgramCounter += 1; return programLine;
                case 0x28: programLine.Instruction = "PLP"; programLine.Comment = "Pull Status from stack"; programLine.Time = "4"; disassemblerProgramCounter += 1; return programLine;
                case 0xFA: programLine.Instruction = "PLX"; programLine.Comment = "Pull X from stack"; programLine.Time = "4"; disassemblerProgramCounter += 1; return programLine;
                case 0x7A: programLine.Instruction = "PLY"; programLine.Comment = "Pull Y from stack"; programLine.Time = "4"; disassemblerProgramCounter += 1; return programLine;
                case 0x07: programLine.Instruction = "RMB " + Display_ZeroPage() + ",0"; programLine.Comment = "Reset memory bit 0"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x17: programLine.Instruction = "RMB " + Display_ZeroPage() + ",1"; programLine.Comment = "Reset memory bit 1"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x27: programLine.Instruction = "RMB " + Display_ZeroPage() + ",2"; programLine.Comment = "Reset memory bit 2"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x37: programLine.Instruction = "RMB " + Display_ZeroPage() + ",3"; programLine.Comment = "Reset memory bit 3"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x47: programLine.Instruction = "RMB " + Display_ZeroPage() + ",4"; programLine.Comment = "Reset memory bit 4"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x57: programLine.Instruction = "RMB " + Display_ZeroPage() + ",5"; programLine.Comment = "Reset memory bit 5"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x67: programLine.Instruction = "RMB " + Display_ZeroPage() + ",6"; programLine.Comment = "Reset memory bit 6"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x77: programLine.Instruction = "RMB " + Display_ZeroPage() + ",7"; programLine.Comment = "Reset memory bit 7"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x2A: programLine.Instruction = "ROL A"; programLine.Comment = "Roll A left"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x26: programLine.Instruction = "ROL " + Display_ZeroPage(); programLine.Comment = "Roll memory left"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x36: programLine.Instruction = "ROL " + Display_ZeroPageIndexedX(); programLine.Comment = "Roll memory left"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x2E: programLine.Instruction = "ROL " + Display_Absolute(); programLine.Comment = "Roll memory left"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x3E: programLine.Instruction = "ROL " + Display_IndexedX(); programLine.Comment = "Roll memory left"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                case 0x6A: programLine.Instruction = "ROR A"; programLine.Comment = "Roll A right"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x66: programLine.Instruction = "ROR " + Display_ZeroPage(); programLine.Comment = "Roll memory right"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x76: programLine.Instruction = "ROR " + Display_ZeroPageIndexedX(); programLine.Comment = "Roll memory right"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x6E: programLine.Instruction = "ROR " + Display_Absolute(); programLine.Comment = "Roll memory right"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x7E: programLine.Instruction = "ROR " + Display_IndexedX(); programLine.Comment = "Roll memory right"; programLine.Time = "7"; disassemblerProgramCounter += 3; return programLine;
                case 0x40: programLine.Instruction = "RTI"; programLine.Comment = "Return from interrupt"; programLine.Time = "6"; disassemblerProgramCounter += 1; return programLine;
                case 0x60: programLine.Instruction = "RTS"; programLine.Comment = "Return from subroutine"; programLine.Time = "6"; disassemblerProgramCounter += 1; return programLine;
                case 0xE9: programLine.Instruction = "SBC " + Display_Immediate(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "2"; disassemblerProgramCounter += 2; return programLine;
                case 0xE5: programLine.Instruction = "SBC " + Display_ZeroPage(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0xF5: programLine.Instruction = "SBC " + Display_ZeroPageIndexedX(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0xED: programLine.Instruction = "SBC " + Display_Absolute(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0xFD: programLine.Instruction = "SBC " + Display_IndexedX(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xF9: programLine.Instruction = "SBC " + Display_IndexedY(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "4*"; disassemblerProgramCounter += 3; return programLine;
                case 0xE1: programLine.Instruction = "SBC " + Display_PreIndexedIndirect(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0xF1: programLine.Instruction = "SBC " + Display_PostIndexedIndirect(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "5*"; disassemblerProgramCounter += 2; return programLine;
                case 0xF2: programLine.Instruction = "SBC " + Display_ZeroPageIndirect(); programLine.Comment = "Subtract from A with carry"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x38: programLine.Instruction = "SEC"; programLine.Comment = "Set Carry flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xF8: programLine.Instruction = "SED"; programLine.Comment = "Set Decimal flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x78: programLine.Instruction = "SEI"; programLine.Comment = "Set Interrupt disable flag"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x85: programLine.Instruction = "STA " + Display_ZeroPage(); programLine.Comment = "Store A in memory"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x95: programLine.Instruction = "STA " + Display_ZeroPageIndexedX(); programLine.Comment = "Store A in memory"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x8D: programLine.Instruction = "STA " + Display_Absolute(); programLine.Comment = "Store A in memory"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x9D: programLine.Instruction = "STA " + Display_IndexedX(); programLine.Comment = "Store A in memory"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x99: programLine.Instruction = "STA " + Display_IndexedY(); programLine.Comment = "Store A in memory"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0x81: programLine.Instruction = "STA " + Display_PreIndexedIndirect(); programLine.Comment = "Store A in memory"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x91: programLine.Instruction = "STA " + Display_PostIndexedIndirect(); programLine.Comment = "Store A in memory"; programLine.Time = "6"; disassemblerProgramCounter += 2; return programLine;
                case 0x92: programLine.Instruction = "STA " + Display_ZeroPageIndirect(); programLine.Comment = "Store A in memory"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x86: programLine.Instruction = "STX " + Display_ZeroPage(); programLine.Comment = "Store X in memory"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x96: programLine.Instruction = "STX " + Display_ZeroPageIndexedY(); programLine.Comment = "Store X in memory"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x8E: programLine.Instruction = "STX " + Display_Absolute(); programLine.Comment = "Store X in memory"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x84: programLine.Instruction = "STY " + Display_ZeroPage(); programLine.Comment = "Store Y in memory"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x94: programLine.Instruction = "STY " + Display_ZeroPageIndexedX(); programLine.Comment = "Store Y in memory"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x8C: programLine.Instruction = "STY " + Display_Absolute(); programLine.Comment = "Store Y in memory"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x64: programLine.Instruction = "STZ " + Display_ZeroPage(); programLine.Comment = "Store 0 in memory"; programLine.Time = "3"; disassemblerProgramCounter += 2; return programLine;
                case 0x74: programLine.Instruction = "STZ " + Display_ZeroPageIndexedX(); programLine.Comment = "Store 0 in memory"; programLine.Time = "4"; disassemblerProgramCounter += 2; return programLine;
                case 0x9C: programLine.Instruction = "STZ " + Display_Absolute(); programLine.Comment = "Store 0 in memory"; programLine.Time = "4"; disassemblerProgramCounter += 3; return programLine;
                case 0x9E: programLine.Instruction = "STZ " + Display_IndexedX(); programLine.Comment = "Store 0 in memory"; programLine.Time = "5"; disassemblerProgramCounter += 3; return programLine;
                case 0xAA: programLine.Instruction = "TAX"; programLine.Comment = "Accumulator to Register X"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xA8: programLine.Instruction = "TAY"; programLine.Comment = "Accumulator to Register Y"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0xBA: programLine.Instruction = "TSX"; programLine.Comment = "Stack pointer to Register X"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x8A: programLine.Instruction = "TXA"; programLine.Comment = "Register X to Accumulator"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x9A: programLine.Instruction = "TXS"; programLine.Comment = "Register X to Stack pointer"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x98: programLine.Instruction = "TYA"; programLine.Comment = "Register Y to Accumulator"; programLine.Time = "2"; disassemblerProgramCounter += 1; return programLine;
                case 0x14: programLine.Instruction = "TRB " + Display_ZeroPage(); programLine.Comment = "Test if equal to A, M=M & (A ^ 0xFF)"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x1C: programLine.Instruction = "TRB " + Display_Absolute(); programLine.Comment = "Test if equal to A, M=M & (A ^ 0xFF)"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;
                case 0x04: programLine.Instruction = "TSB " + Display_ZeroPage(); programLine.Comment = "Test if equal to A, M=M | A"; programLine.Time = "5"; disassemblerProgramCounter += 2; return programLine;
                case 0x0C: programLine.Instruction = "TSB " + Display_Absolute(); programLine.Comment = "Test if equal to A, M=M | A"; programLine.Time = "6"; disassemblerProgramCounter += 3; return programLine;

                default: programLine.Instruction = "???"; programLine.Time = ""; disassemblerProgramCounter++; return programLine; // this is for the cases where our disassembly is not valid, or unknown OpCode
            }
        }

        /// <summary>
        /// Each operand helper reads from disassemblerProgramCounter + 1 onward and never moves the
        /// counter; Disassemble advances it after building the text.
        /// </summary>
        string Display_Immediate()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "#$" + value1.ToString("X2");
        }
        /// <summary>
        /// Shows the branch target, not the raw offset: the offset is at +1 and is measured from
        /// the address after the two-byte branch. Example: at $8000 with $FE it shows "$8000". X2
        /// only sets a minimum of two digits, so full addresses print with four.
        /// </summary>
        string Display_Relative()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort a = (ushort)(disassemblerProgramCounter + 2);
            if ((value1 & 128) == 128)
                a -= (ushort)(256 - value1);
            else
                a += value1;
            return "$" + ((a)).ToString("X2");
        }
        /// <summary>
        /// Same for BBR/BBS, with the offset at +2 and the base at +3. Example: at $8000 with $05
        /// it shows "$8008".
        /// </summary>
        string Display_Relative2()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 2);
            ushort a = (ushort)(disassemblerProgramCounter + 3);
            if ((value1 & 128) == 128)
                a = (ushort)((ushort)a - (256 - value1));
            else
                a += value1;
            return "$" + (a).ToString("X2");
        }
        /// <summary>
        /// One-byte zero-page operand shown as two hex digits, for example "$12".
        /// </summary>
        string Display_ZeroPage()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + value1.ToString("X2");
        }

        string Display_ZeroPageIndexedX()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + value1.ToString("X2") + ",X";
        }

        string Display_ZeroPageIndexedY()
        {
            byte value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$" + value1.ToString("X2") + ",Y";
        }

        /// <summary>
        /// Operand bytes come low then high: $34 at +1 and $12 at +2 show as "$1234", masked with
        /// memory.accessMask.
        /// </summary>
        string Display_Absolute()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort value2 = memory.ReadByte(disassemblerProgramCounter + 2);
            return "$" + ((value2 * 256 + value1) & memory.accessMask).ToString("X4");
        }

        string Display_IndexedX()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort value2 = memory.ReadByte(disassemblerProgramCounter + 2);
            return "$" + ((value2 * 256 + value1) & memory.accessMask).ToString("X4") + ",X";
        }

        string Display_IndexedY()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort value2 = memory.ReadByte(disassemblerProgramCounter + 2);
            return "$" + ((value2 * 256 + value1) & memory.accessMask).ToString("X4") + ",Y";
        }

        /// <summary>
        /// Parenthesized 16-bit pointer for JMP indirect, for example "$(1234)".
        /// </summary>
        string Display_Indirect()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort value2 = memory.ReadByte(disassemblerProgramCounter + 2);
            return "$(" + ((value2 * 256 + value1) & memory.accessMask).ToString("X4") + ")";
        }

        /// <summary>
        /// One-byte pointer for the (zp) forms, shown as "$(12)".
        /// </summary>
        string Display_ZeroPageIndirect()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$(" + (value1).ToString("X2") + ")";
        }

        /// <summary>
        /// (zp,X) form, for example "$(12,X)".
        /// </summary>
        string Display_PreIndexedIndirect()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$(" + (value1).ToString("X2") + ",X)";
        }

        /// <summary>
        /// 16-bit pointer variant for JMP (abs,X), for example "$(1234,X)".
        /// </summary>
        string Display_PreIndexedIndirect2()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            ushort value2 = memory.ReadByte(disassemblerProgramCounter + 2);
            return "$(" + ((value2 * 256 + value1) & memory.accessMask).ToString("X4") + ",X)";
        }

        /// <summary>
        /// (zp),Y form, for example "$(12),Y".
        /// </summary>
        string Display_PostIndexedIndirect()
        {
            ushort value1 = memory.ReadByte(disassemblerProgramCounter + 1);
            return "$(" + (value1).ToString("X2") + "),Y";
        }

        /// <summary>
        /// Pulls an address out of a disassembled line such as "LDA $1234,X": the text after the
        /// first space must start with $, everything from the first comma on is dropped, and
        /// surrounding parentheses are stripped. Returns −1 when there is no space, when the
        /// operand does not start with $ (so immediate "#$12" gives −1), or when the hex does not
        /// parse.
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {

            if (instruction.IndexOf(" ") == -1)
                return -1;
            instruction = instruction.Substring(instruction.IndexOf(" ") + 1);
            if (instruction[0] != '$')
                return -1;
            string hexValue = null;
            if (instruction.IndexOf(",") != -1)
                hexValue = instruction.Substring(1, instruction.IndexOf(",") - 1);
            else
                hexValue = instruction.Substring(1);
            // Removes the first and last characters, so "(1234)" from "JMP $(1234)" becomes
            // "1234".
            if (hexValue[0] == '(')
                hexValue = hexValue.Substring(1, hexValue.Length - 2);
            // Convert.ToInt32 with base 16 accepts the 0x prefix; "LDA $(12),Y" yields 0x12 after
            // the comma cut and the parenthesis strip.
            try { return Convert.ToInt32("0x" + hexValue, 16); }
            catch (Exception) { }
            return -1;
        }
    }
}
