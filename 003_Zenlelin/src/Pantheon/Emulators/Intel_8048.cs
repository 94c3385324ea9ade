using System;
using System.Collections.Generic;
using System.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Intel 8048 (MCS-48) microcontroller. Each Run call performs one step: an interrupt call or
    /// one instruction; cyclesSpent holds its machine cycles (1 or 2). Program memory is the
    /// device's 4K memory, read through A0-A11: the PC counts in its low 11 bits and A11 comes from
    /// the memory bank flip-flop (SEL MB0/MB1) when a JMP or CALL loads the PC. R0-R7 and the
    /// 8-level stack live in the 64 bytes of internal RAM. External data memory (MOVX) and the
    /// ports go through the device: Memory_Read/Memory_Write, Port_Reading/Port_Writing with
    /// 0 = BUS, 1 = P1, 2 = P2 (the device may change bus, port1 or port2 before they are read),
    /// and Port_Read(3)/Port_Read(4) for the T0/T1 test inputs.
    /// </summary>
    public class Intel_8048 : CPU
    {
        private const int RAM_SIZE = 64;
        private const int STACK_START = 8;
        private const int BANK1_START = 24;
        private const ushort INTERRUPT_ADDRESS = 0x003;
        private const ushort TIMER_INTERRUPT_ADDRESS = 0x007;
        /// <summary>
        /// In timer mode the timer counts once every 32 machine cycles.
        /// </summary>
        private const int TIMER_PRESCALER = 32;

        // PSW bits: carry, auxiliary carry, F0, register bank select, bit 3 (always 1) and the
        // stack pointer in bits 0-2.
        private const byte FLAG_CARRY = 0x80;
        private const byte FLAG_AUXCARRY = 0x40;
        private const byte FLAG_F0 = 0x20;
        private const byte FLAG_BANK = 0x10;
        private const byte PSW_ONE = 0x08;
        private const byte STACK_POINTER = 0x07;

        // Timer/counter modes (timerMode)
        private const int TIMER_STOPPED = 0;
        private const int TIMER_TIMER = 1;
        private const int TIMER_COUNTER = 2;

        /// <summary>
        /// Machine cycles of each opcode: two for the two-byte instructions, the port, BUS, MOVX,
        /// MOVP, JMPP, RET and RETR ones, and the expander transfers; one for the rest.
        /// </summary>
        private static readonly byte[] CYCLES =
        {
            1, 1, 2, 2, 2, 1, 1, 1, 2, 2, 2, 1, 2, 2, 2, 2,
            1, 1, 2, 2, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 2, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 2, 1, 2, 1, 2, 1, 1, 2, 2, 1, 2, 2, 2, 2,
            1, 1, 1, 2, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 2, 2, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 2, 1, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            2, 2, 1, 2, 2, 1, 2, 1, 2, 2, 2, 1, 2, 2, 2, 2,
            2, 2, 2, 2, 2, 1, 2, 1, 2, 2, 2, 1, 2, 2, 2, 2,
            1, 1, 1, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            2, 2, 2, 2, 2, 1, 2, 1, 2, 2, 2, 2, 2, 2, 2, 2,
            1, 1, 1, 1, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 2, 2, 1, 2, 1, 2, 2, 2, 2, 2, 2, 2, 2,
            1, 1, 2, 1, 2, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1
        };

        /// <summary>
        /// The listing of each opcode: "#" stands for the immediate byte, "@" for the target of a
        /// jump within the page and "&amp;" for the 11-bit target of JMP and CALL. Opcodes the chip
        /// does not define list as "DB".
        /// </summary>
        private static readonly string[] MNEMONICS =
        {
            "NOP", null, "OUTL BUS,A", "ADD A,#", "JMP &", "EN I", null, "DEC A",
            "INS A,BUS", "IN A,P1", "IN A,P2", null, "MOVD A,P4", "MOVD A,P5", "MOVD A,P6", "MOVD A,P7",
            "INC @R0", "INC @R1", "JB0 @", "ADDC A,#", "CALL &", "DIS I", "JTF @", "INC A",
            "INC R0", "INC R1", "INC R2", "INC R3", "INC R4", "INC R5", "INC R6", "INC R7",
            "XCH A,@R0", "XCH A,@R1", null, "MOV A,#", "JMP &", "EN TCNTI", "JNT0 @", "CLR A",
            "XCH A,R0", "XCH A,R1", "XCH A,R2", "XCH A,R3", "XCH A,R4", "XCH A,R5", "XCH A,R6", "XCH A,R7",
            "XCHD A,@R0", "XCHD A,@R1", "JB1 @", null, "CALL &", "DIS TCNTI", "JT0 @", "CPL A",
            null, "OUTL P1,A", "OUTL P2,A", null, "MOVD P4,A", "MOVD P5,A", "MOVD P6,A", "MOVD P7,A",
            "ORL A,@R0", "ORL A,@R1", "MOV A,T", "ORL A,#", "JMP &", "STRT CNT", "JNT1 @", "SWAP A",
            "ORL A,R0", "ORL A,R1", "ORL A,R2", "ORL A,R3", "ORL A,R4", "ORL A,R5", "ORL A,R6", "ORL A,R7",
            "ANL A,@R0", "ANL A,@R1", "JB2 @", "ANL A,#", "CALL &", "STRT T", "JT1 @", "DA A",
            "ANL A,R0", "ANL A,R1", "ANL A,R2", "ANL A,R3", "ANL A,R4", "ANL A,R5", "ANL A,R6", "ANL A,R7",
            "ADD A,@R0", "ADD A,@R1", "MOV T,A", null, "JMP &", "STOP TCNT", null, "RRC A",
            "ADD A,R0", "ADD A,R1", "ADD A,R2", "ADD A,R3", "ADD A,R4", "ADD A,R5", "ADD A,R6", "ADD A,R7",
            "ADDC A,@R0", "ADDC A,@R1", "JB3 @", null, "CALL &", "ENT0 CLK", "JF1 @", "RR A",
            "ADDC A,R0", "ADDC A,R1", "ADDC A,R2", "ADDC A,R3", "ADDC A,R4", "ADDC A,R5", "ADDC A,R6", "ADDC A,R7",
            "MOVX A,@R0", "MOVX A,@R1", null, "RET", "JMP &", "CLR F0", "JNI @", null,
            "ORL BUS,#", "ORL P1,#", "ORL P2,#", null, "ORLD P4,A", "ORLD P5,A", "ORLD P6,A", "ORLD P7,A",
            "MOVX @R0,A", "MOVX @R1,A", "JB4 @", "RETR", "CALL &", "CPL F0", "JNZ @", "CLR C",
            "ANL BUS,#", "ANL P1,#", "ANL P2,#", null, "ANLD P4,A", "ANLD P5,A", "ANLD P6,A", "ANLD P7,A",
            "MOV @R0,A", "MOV @R1,A", null, "MOVP A,@A", "JMP &", "CLR F1", null, "CPL C",
            "MOV R0,A", "MOV R1,A", "MOV R2,A", "MOV R3,A", "MOV R4,A", "MOV R5,A", "MOV R6,A", "MOV R7,A",
            "MOV @R0,#", "MOV @R1,#", "JB5 @", "JMPP @A", "CALL &", "CPL F1", "JF0 @", null,
            "MOV R0,#", "MOV R1,#", "MOV R2,#", "MOV R3,#", "MOV R4,#", "MOV R5,#", "MOV R6,#", "MOV R7,#",
            null, null, null, null, "JMP &", "SEL RB0", "JZ @", "MOV A,PSW",
            "DEC R0", "DEC R1", "DEC R2", "DEC R3", "DEC R4", "DEC R5", "DEC R6", "DEC R7",
            "XRL A,@R0", "XRL A,@R1", "JB6 @", "XRL A,#", "CALL &", "SEL RB1", null, "MOV PSW,A",
            "XRL A,R0", "XRL A,R1", "XRL A,R2", "XRL A,R3", "XRL A,R4", "XRL A,R5", "XRL A,R6", "XRL A,R7",
            null, null, null, "MOVP3 A,@A", "JMP &", "SEL MB0", "JNC @", "RL A",
            "DJNZ R0,@", "DJNZ R1,@", "DJNZ R2,@", "DJNZ R3,@", "DJNZ R4,@", "DJNZ R5,@", "DJNZ R6,@", "DJNZ R7,@",
            "MOV A,@R0", "MOV A,@R1", "JB7 @", null, "CALL &", "SEL MB1", "JC @", "RLC A",
            "MOV A,R0", "MOV A,R1", "MOV A,R2", "MOV A,R3", "MOV A,R4", "MOV A,R5", "MOV A,R6", "MOV A,R7"
        };

        // Registers
        internal byte accumulator;
        /// <summary>
        /// A0-A11; increments carry through the low 11 bits only.
        /// </summary>
        internal ushort programCounter;
        /// <summary>
        /// Kept with bit 3 set, as the chip reads it.
        /// </summary>
        internal byte psw = PSW_ONE;
        internal byte[] ram = new byte[RAM_SIZE];
        internal bool flagF1;
        /// <summary>
        /// The memory bank flip-flop: A11 of the next JMP or CALL.
        /// </summary>
        internal bool memoryBank;

        // Ports. The quasi-bidirectional ports read back their latch, which the device may change
        // in Port_Reading as its inputs pull lines low.
        public byte port1 = 0xFF;
        public byte port2 = 0xFF;
        public byte bus;

        // Timer/counter
        internal byte timer;
        /// <summary>
        /// 0 stopped, 1 timer (STRT T: one count per 32 cycles), 2 event counter (STRT CNT: the
        /// device counts the T1 edges through IncreaseTimer).
        /// </summary>
        public int timerMode = TIMER_STOPPED;
        internal bool timerFlag;
        private int prescaler;

        // Interrupts
        internal bool interruptEnabled;
        internal bool timerInterruptEnabled;
        private bool timerInterruptPending;
        /// <summary>
        /// Set from the interrupt call to RETR: no other interrupt is taken meanwhile, and A11 is
        /// held at 0.
        /// </summary>
        private bool inInterrupt;
        /// <summary>
        /// The level of the INT input (true = asserted). It stays until the device releases it.
        /// </summary>
        private bool interruptLine;

        // Disassembler
        private bool[] listedLine = new bool[0x1000];
        private bool markedLocation;

        public Intel_8048(Device device)
            : base(device)
        {
            state = RUN;
            callStackFrom.Add(0);
            callStackTo.Add(0);
        }

        /// <summary>
        /// RESET (1) resets the chip before the next instruction; IRQ_MASKABLE (4) asserts INT.
        /// </summary>
        public override bool IsStateAvailable(uint state)
        {
            return state == RESET || state == IRQ_MASKABLE;
        }

        public override bool ChangeState(uint newState)
        {
            return ChangeState(newState, 1);
        }

        /// <summary>
        /// For IRQ_MASKABLE, data is the level of the INT input: 1 asserts it, 0 releases it. The
        /// input is level-sensitive: while it is asserted and interrupts are enabled, each RETR is
        /// followed by another interrupt call.
        /// </summary>
        public override bool ChangeState(uint newState, uint data)
        {
            switch (newState)
            {
                case RESET:
                    pendingState |= RESET;
                    return true;
                case IRQ_MASKABLE:
                    interruptLine = data != 0;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One count of the timer/counter: overflow from $FF to $00 sets the timer flag and, when
        /// the timer interrupt is enabled, requests it.
        /// </summary>
        public void IncreaseTimer()
        {
            timer++;
            if (timer == 0)
            {
                timerFlag = true;
                if (timerInterruptEnabled)
                    timerInterruptPending = true;
            }
        }

        /// <summary>
        /// The RESET input: PC, stack pointer, register and memory banks to 0, both interrupts
        /// disabled, the timer stopped with its flag clear, F0/F1 clear and the ports high. The
        /// accumulator, the RAM and the timer value are kept.
        /// </summary>
        private void Reset()
        {
            programCounter = 0;
            psw = PSW_ONE;
            memoryBank = false;
            flagF1 = false;
            interruptEnabled = false;
            timerInterruptEnabled = false;
            timerInterruptPending = false;
            inInterrupt = false;
            timerMode = TIMER_STOPPED;
            timerFlag = false;
            prescaler = 0;
            port1 = 0xFF;
            port2 = 0xFF;
            callStackFrom.Clear();
            callStackTo.Clear();
            callStackFrom.Add(0);
            callStackTo.Add(0);
        }

        ////////////////////////
        // Helpers

        private bool Carry { get { return (psw & FLAG_CARRY) != 0; } }

        private void SetFlag(byte flag, bool on)
        {
            psw = (byte)(on ? psw | flag : psw & ~flag);
        }

        /// <summary>
        /// The index in internal RAM of register n of the selected bank (RAM 0-7 or 24-31).
        /// </summary>
        private int Register(int n)
        {
            return ((psw & FLAG_BANK) != 0 ? BANK1_START : 0) + n;
        }

        /// <summary>
        /// The internal RAM cell that R0 or R1 points to.
        /// </summary>
        private int Indirect(int opcode)
        {
            return ram[Register(opcode & 1)] & (RAM_SIZE - 1);
        }

        private byte Fetch()
        {
            byte value = memory.ReadByte(programCounter);
            programCounter = (ushort)((programCounter & 0x800) | ((programCounter + 1) & 0x7FF));
            return value;
        }

        /// <summary>
        /// A conditional jump: the target replaces the low 8 bits of the address of the operand
        /// byte, so a jump whose operand starts a page stays in that page.
        /// </summary>
        private void JumpIf(bool condition)
        {
            int page = programCounter & 0xF00;
            byte target = Fetch();
            if (condition)
                programCounter = (ushort)(page | target);
        }

        /// <summary>
        /// The 11-bit address of JMP and CALL: bits 5-7 of the opcode and the operand, with A11
        /// from the memory bank flip-flop (0 during an interrupt routine).
        /// </summary>
        private ushort LongAddress(int opcode)
        {
            int address = ((opcode & 0xE0) << 3) | Fetch();
            return (ushort)(address | ((memoryBank && !inInterrupt) ? 0x800 : 0));
        }

        /// <summary>
        /// Pushes the PC and the upper PSW nibble (C, AC, F0, BS) as two bytes at 8 + 2 * SP: the
        /// low PC byte, then PSW bits 4-7 with PC bits 8-11.
        /// </summary>
        private void Push()
        {
            int sp = psw & STACK_POINTER;
            ram[STACK_START + sp * 2] = (byte)programCounter;
            ram[STACK_START + sp * 2 + 1] = (byte)((psw & 0xF0) | ((programCounter >> 8) & 0x0F));
            psw = (byte)((psw & ~STACK_POINTER) | ((sp + 1) & STACK_POINTER));
        }

        /// <summary>
        /// Pops the PC; RETR (restoreStatus) also restores the upper PSW nibble.
        /// </summary>
        private void Pop(bool restoreStatus)
        {
            int sp = ((psw & STACK_POINTER) - 1) & STACK_POINTER;
            byte high = ram[STACK_START + sp * 2 + 1];
            programCounter = (ushort)(ram[STACK_START + sp * 2] | ((high & 0x0F) << 8));
            psw = (byte)((psw & ~STACK_POINTER) | sp);
            if (restoreStatus)
                psw = (byte)((psw & 0x0F) | (high & 0xF0));
            if (callStackFrom.Count > 1)
            {
                callStackFrom.RemoveAt(callStackFrom.Count - 1);
                callStackTo.RemoveAt(callStackTo.Count - 1);
            }
        }

        private void Call(ushort address, uint from)
        {
            Push();
            callStackFrom.Add(from);
            callStackTo.Add(address);
            programCounter = address;
        }

        private void Add(byte value, bool withCarry)
        {
            int carry = withCarry && Carry ? 1 : 0;
            int result = accumulator + value + carry;
            SetFlag(FLAG_AUXCARRY, (accumulator & 0x0F) + (value & 0x0F) + carry > 0x0F);
            SetFlag(FLAG_CARRY, result > 0xFF);
            accumulator = (byte)result;
        }

        /// <summary>
        /// DA A: 6 is added when the low digit exceeds 9 or AC is set, then 6 to the high digit when
        /// it exceeds 9 or C is set; an overflow sets C, otherwise C is kept.
        /// </summary>
        private void DecimalAdjust()
        {
            int value = accumulator;
            if ((value & 0x0F) > 9 || (psw & FLAG_AUXCARRY) != 0)
                value += 0x06;
            if (value > 0xFF)
                SetFlag(FLAG_CARRY, true);
            value &= 0xFF;
            if ((value >> 4) > 9 || Carry)
                value += 0x60;
            if (value > 0xFF)
                SetFlag(FLAG_CARRY, true);
            accumulator = (byte)value;
        }

        ////////////////////////
        // Execution

        /// <summary>
        /// Runs one step. A pending reset is done first. Then, outside an interrupt routine, an
        /// asserted INT with interrupts enabled, or else a pending timer interrupt, is called at
        /// address 3 or 7 (two cycles); otherwise one instruction runs. The timer counts the step's
        /// cycles in timer mode.
        /// </summary>
        public override bool Run()
        {
            if ((pendingState & RESET) != 0)
            {
                pendingState &= ~RESET;
                Reset();
            }

            if (!inInterrupt && interruptLine && interruptEnabled)
            {
                EnterInterrupt(INTERRUPT_ADDRESS);
            }
            else if (!inInterrupt && timerInterruptPending && timerInterruptEnabled)
            {
                timerInterruptPending = false;
                EnterInterrupt(TIMER_INTERRUPT_ADDRESS);
            }
            else
            {
                byte opcode = Fetch();
                cyclesSpent = CYCLES[opcode];
                Execute(opcode);
                totalInstructionsExecuted++;
            }

            totalCyclesSpent += cyclesSpent;
            if (timerMode == TIMER_TIMER)
            {
                prescaler += cyclesSpent;
                while (prescaler >= TIMER_PRESCALER)
                {
                    prescaler -= TIMER_PRESCALER;
                    IncreaseTimer();
                }
            }
            return true;
        }

        private void EnterInterrupt(ushort address)
        {
            Call(address, programCounter);
            inInterrupt = true;
            cyclesSpent = 2;
        }

        private void Execute(byte opcode)
        {
            uint address = (uint)((programCounter - 1) & 0xFFF);
            int r;
            byte value;

            switch (opcode)
            {
                case 0x00: break; // NOP
                case 0x02: bus = accumulator; device.Port_Writing(0); break; // OUTL BUS,A
                case 0x03: Add(Fetch(), false); break;
                case 0x05: interruptEnabled = true; break; // EN I
                case 0x07: accumulator--; break;
                case 0x08: device.Port_Reading(0); accumulator = bus; break; // INS A,BUS
                case 0x09: device.Port_Reading(1); accumulator = port1; break;
                case 0x0A: device.Port_Reading(2); accumulator = port2; break;
                // MOVD A,Pp: no 8243 expander is attached, so the lower lines of P2 are read back.
                case 0x0C: case 0x0D: case 0x0E: case 0x0F: accumulator = (byte)(port2 & 0x0F); break;
                case 0x10: case 0x11: ram[Indirect(opcode)]++; break;
                case 0x13: Add(Fetch(), true); break;
                case 0x15: interruptEnabled = false; break; // DIS I
                case 0x16: // JTF: jump on the timer flag, which the test clears
                    bool flag = timerFlag;
                    timerFlag = false;
                    JumpIf(flag);
                    break;
                case 0x17: accumulator++; break;
                case 0x20: case 0x21:
                    r = Indirect(opcode);
                    value = ram[r]; ram[r] = accumulator; accumulator = value;
                    break;
                case 0x23: accumulator = Fetch(); break;
                case 0x25: timerInterruptEnabled = true; break; // EN TCNTI
                case 0x26: JumpIf(device.Port_Read(3) == 0); break; // JNT0
                case 0x27: accumulator = 0; break;
                case 0x30: case 0x31: // XCHD A,@Ri
                    r = Indirect(opcode);
                    value = ram[r];
                    ram[r] = (byte)((value & 0xF0) | (accumulator & 0x0F));
                    accumulator = (byte)((accumulator & 0xF0) | (value & 0x0F));
                    break;
                case 0x35: timerInterruptEnabled = false; timerInterruptPending = false; break; // DIS TCNTI
                case 0x36: JumpIf(device.Port_Read(3) != 0); break; // JT0
                case 0x37: accumulator = (byte)~accumulator; break;
                case 0x39: port1 = accumulator; device.Port_Writing(1); break;
                case 0x3A: port2 = accumulator; device.Port_Writing(2); break;
                case 0x3C: case 0x3D: case 0x3E: case 0x3F: break; // MOVD Pp,A (no expander)
                case 0x40: case 0x41: accumulator |= ram[Indirect(opcode)]; break;
                case 0x42: accumulator = timer; break;
                case 0x43: accumulator |= Fetch(); break;
                case 0x45: timerMode = TIMER_COUNTER; break; // STRT CNT
                case 0x46: JumpIf(device.Port_Read(4) == 0); break; // JNT1
                case 0x47: accumulator = (byte)((accumulator << 4) | (accumulator >> 4)); break;
                case 0x50: case 0x51: accumulator &= ram[Indirect(opcode)]; break;
                case 0x53: accumulator &= Fetch(); break;
                case 0x55: timerMode = TIMER_TIMER; prescaler = 0; break; // STRT T
                case 0x56: JumpIf(device.Port_Read(4) != 0); break; // JT1
                case 0x57: DecimalAdjust(); break;
                case 0x60: case 0x61: Add(ram[Indirect(opcode)], false); break;
                case 0x62: timer = accumulator; break;
                case 0x65: timerMode = TIMER_STOPPED; break; // STOP TCNT
                case 0x67: // RRC A
                    value = (byte)((accumulator >> 1) | (Carry ? 0x80 : 0));
                    SetFlag(FLAG_CARRY, (accumulator & 0x01) != 0);
                    accumulator = value;
                    break;
                case 0x70: case 0x71: Add(ram[Indirect(opcode)], true); break;
                case 0x75: break; // ENT0 CLK
                case 0x76: JumpIf(flagF1); break;
                case 0x77: accumulator = (byte)((accumulator >> 1) | (accumulator << 7)); break;
                case 0x80: case 0x81: accumulator = device.Memory_Read(ram[Register(opcode & 1)]); break;
                case 0x83: Pop(false); break; // RET
                case 0x85: SetFlag(FLAG_F0, false); break;
                case 0x86: JumpIf(interruptLine); break; // JNI
                case 0x88: bus |= Fetch(); device.Port_Writing(0); break;
                case 0x89: port1 |= Fetch(); device.Port_Writing(1); break;
                case 0x8A: port2 |= Fetch(); device.Port_Writing(2); break;
                case 0x8C: case 0x8D: case 0x8E: case 0x8F: break; // ORLD Pp,A (no expander)
                case 0x90: case 0x91: device.Memory_Write(ram[Register(opcode & 1)], accumulator); break;
                case 0x93: Pop(true); inInterrupt = false; break; // RETR
                case 0x95: psw ^= FLAG_F0; break;
                case 0x96: JumpIf(accumulator != 0); break;
                case 0x97: SetFlag(FLAG_CARRY, false); break;
                case 0x98: bus &= Fetch(); device.Port_Writing(0); break;
                case 0x99: port1 &= Fetch(); device.Port_Writing(1); break;
                case 0x9A: port2 &= Fetch(); device.Port_Writing(2); break;
                case 0x9C: case 0x9D: case 0x9E: case 0x9F: break; // ANLD Pp,A (no expander)
                case 0xA0: case 0xA1: ram[Indirect(opcode)] = accumulator; break;
                case 0xA3: accumulator = memory.ReadByte((uint)((programCounter & 0xF00) | accumulator)); break; // MOVP A,@A
                case 0xA5: flagF1 = false; break;
                case 0xA7: psw ^= FLAG_CARRY; break;
                case 0xB0: case 0xB1: value = Fetch(); ram[Indirect(opcode)] = value; break;
                case 0xB3: // JMPP @A
                    r = programCounter & 0xF00;
                    programCounter = (ushort)(r | memory.ReadByte((uint)(r | accumulator)));
                    break;
                case 0xB5: flagF1 = !flagF1; break;
                case 0xB6: JumpIf((psw & FLAG_F0) != 0); break;
                case 0xC5: SetFlag(FLAG_BANK, false); break; // SEL RB0
                case 0xC6: JumpIf(accumulator == 0); break;
                case 0xC7: accumulator = (byte)(psw | PSW_ONE); break;
                case 0xD0: case 0xD1: accumulator ^= ram[Indirect(opcode)]; break;
                case 0xD3: accumulator ^= Fetch(); break;
                case 0xD5: SetFlag(FLAG_BANK, true); break; // SEL RB1
                case 0xD7: psw = (byte)(accumulator | PSW_ONE); break;
                case 0xE3: accumulator = memory.ReadByte((uint)(0x300 | accumulator)); break; // MOVP3 A,@A
                case 0xE5: memoryBank = false; break;
                case 0xE6: JumpIf(!Carry); break;
                case 0xE7: accumulator = (byte)((accumulator << 1) | (accumulator >> 7)); break;
                case 0xF0: case 0xF1: accumulator = ram[Indirect(opcode)]; break;
                case 0xF5: memoryBank = true; break;
                case 0xF6: JumpIf(Carry); break;
                case 0xF7: // RLC A
                    value = (byte)((accumulator << 1) | (Carry ? 0x01 : 0));
                    SetFlag(FLAG_CARRY, (accumulator & 0x80) != 0);
                    accumulator = value;
                    break;
                default:
                    if ((opcode & 0x1F) == 0x04) // JMP
                        programCounter = LongAddress(opcode);
                    else if ((opcode & 0x1F) == 0x14) // CALL
                    {
                        ushort target = LongAddress(opcode);
                        Call(target, address);
                    }
                    else if ((opcode & 0x1F) == 0x12) // JBb
                        JumpIf((accumulator & (1 << (opcode >> 5))) != 0);
                    else if (opcode >= 0x18 && opcode <= 0x1F) ram[Register(opcode & 7)]++;
                    else if (opcode >= 0x28 && opcode <= 0x2F)
                    {
                        r = Register(opcode & 7);
                        value = ram[r]; ram[r] = accumulator; accumulator = value;
                    }
                    else if (opcode >= 0x48 && opcode <= 0x4F) accumulator |= ram[Register(opcode & 7)];
                    else if (opcode >= 0x58 && opcode <= 0x5F) accumulator &= ram[Register(opcode & 7)];
                    else if (opcode >= 0x68 && opcode <= 0x6F) Add(ram[Register(opcode & 7)], false);
                    else if (opcode >= 0x78 && opcode <= 0x7F) Add(ram[Register(opcode & 7)], true);
                    else if (opcode >= 0xA8 && opcode <= 0xAF) ram[Register(opcode & 7)] = accumulator;
                    else if (opcode >= 0xB8 && opcode <= 0xBF) { value = Fetch(); ram[Register(opcode & 7)] = value; }
                    else if (opcode >= 0xC8 && opcode <= 0xCF) ram[Register(opcode & 7)]--;
                    else if (opcode >= 0xD8 && opcode <= 0xDF) accumulator ^= ram[Register(opcode & 7)];
                    else if (opcode >= 0xE8 && opcode <= 0xEF) // DJNZ
                    {
                        r = Register(opcode & 7);
                        ram[r]--;
                        JumpIf(ram[r] != 0);
                    }
                    else if (opcode >= 0xF8) accumulator = ram[Register(opcode & 7)];
                    // The undefined opcodes do nothing for one cycle.
                    break;
            }
        }

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            if (!base.GetSnapshot(snapshot))
                return false;

            snapshot.Write(accumulator);
            snapshot.Write(programCounter);
            snapshot.Write(psw);
            snapshot.Write(ram);
            snapshot.Write(flagF1);
            snapshot.Write(memoryBank);
            snapshot.Write(port1);
            snapshot.Write(port2);
            snapshot.Write(bus);
            snapshot.Write(timer);
            snapshot.Write(timerMode);
            snapshot.Write(timerFlag);
            snapshot.Write(prescaler);
            snapshot.Write(interruptEnabled);
            snapshot.Write(timerInterruptEnabled);
            snapshot.Write(timerInterruptPending);
            snapshot.Write(inInterrupt);
            snapshot.Write(interruptLine);
            return true;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            if (!base.SetSnapshot(snapshot))
                return false;

            accumulator = snapshot.ReadByte();
            programCounter = snapshot.ReadUShort();
            psw = snapshot.ReadByte();
            snapshot.ReadBytes(ram);
            flagF1 = snapshot.ReadBoolean();
            memoryBank = snapshot.ReadBoolean();
            port1 = snapshot.ReadByte();
            port2 = snapshot.ReadByte();
            bus = snapshot.ReadByte();
            timer = snapshot.ReadByte();
            timerMode = snapshot.ReadInt();
            timerFlag = snapshot.ReadBoolean();
            prescaler = snapshot.ReadInt();
            interruptEnabled = snapshot.ReadBoolean();
            timerInterruptEnabled = snapshot.ReadBoolean();
            timerInterruptPending = snapshot.ReadBoolean();
            inInterrupt = snapshot.ReadBoolean();
            interruptLine = snapshot.ReadBoolean();
            return true;
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return programCounter & memory.accessMask; }
        public override uint ProgramCounter_Unmasked() { return programCounter; }
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        public override bool Program_InsidePreassembledCode() { return listedLine[programCounter & 0xFFF]; }

        /// <summary>
        /// True on a CALL, the instruction the debugger can step over.
        /// </summary>
        public override bool Program_OnSubroutine()
        {
            return (memory.ReadByte(programCounter) & 0x1F) == 0x14;
        }

        public override void ProgramCounter(uint address)
        {
            programCounter = (ushort)(address & 0xFFF);
        }

        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves PC as it
        /// is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                programCounter = (ushort)(Convert.ToInt32(addressStr.Substring(1), 16) & 0xFFF);
            }
            catch (Exception) { }
        }

        public override string GetActiveProgramLine()
        {
            return "$" + (programCounter & memory.accessMask).ToString("X4");
        }

        /// <summary>
        /// Fills the debugger's layout; rows 14, 21 and 30 are spacers. Status marks a difference
        /// from checkState, which must be an Intel_8048 when it is not null. Watches show internal
        /// RAM bytes.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            Intel_8048 check = (Intel_8048)checkState;
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + programCounter.ToString("X4");
            StatusByte(dataBlock, 1, "Accumulator", accumulator, check?.accumulator);
            StatusByte(dataBlock, 2, "PSW", psw, check?.psw);
            StatusText(dataBlock, 3, "Stack pointer", (psw & STACK_POINTER).ToString(), check == null ? null : (check.psw & STACK_POINTER).ToString());
            StatusText(dataBlock, 4, "Register bank", (psw & FLAG_BANK) != 0 ? "RB1" : "RB0", check == null ? null : (check.psw & FLAG_BANK) != 0 ? "RB1" : "RB0");
            StatusText(dataBlock, 5, "Memory bank", memoryBank ? "MB1" : "MB0", check == null ? null : check.memoryBank ? "MB1" : "MB0");
            for (int i = 0; i < 8; i++)
                StatusByte(dataBlock, 6 + i, "Register R" + i, ram[Register(i)], check?.ram[check.Register(i)]);

            dataBlock[15].Data = "Flags"; dataBlock[15].Status = true;
            StatusText(dataBlock, 16, "Carry", Carry ? "1" : "0", check == null ? null : check.Carry ? "1" : "0");
            StatusText(dataBlock, 17, "Auxiliary carry", (psw & FLAG_AUXCARRY) != 0 ? "1" : "0", check == null ? null : (check.psw & FLAG_AUXCARRY) != 0 ? "1" : "0");
            StatusText(dataBlock, 18, "F0", (psw & FLAG_F0) != 0 ? "1" : "0", check == null ? null : (check.psw & FLAG_F0) != 0 ? "1" : "0");
            StatusText(dataBlock, 19, "F1", flagF1 ? "1" : "0", check == null ? null : check.flagF1 ? "1" : "0");
            StatusText(dataBlock, 20, "Timer flag", timerFlag ? "1" : "0", check == null ? null : check.timerFlag ? "1" : "0");

            string[] modes = { "Stopped", "Timer", "Counter" };
            StatusByte(dataBlock, 22, "Timer", timer, check?.timer);
            StatusText(dataBlock, 23, "Timer mode", modes[timerMode], check == null ? null : modes[check.timerMode]);
            StatusText(dataBlock, 24, "Timer interrupt", timerInterruptEnabled ? "Enabled" : "Disabled", check == null ? null : check.timerInterruptEnabled ? "Enabled" : "Disabled");
            StatusText(dataBlock, 25, "Interrupts", interruptEnabled ? "EI" : "DI", check == null ? null : check.interruptEnabled ? "EI" : "DI");
            StatusText(dataBlock, 26, "In interrupt routine", inInterrupt ? "Yes" : "No", check == null ? null : check.inInterrupt ? "Yes" : "No");
            StatusByte(dataBlock, 27, "Port 1", port1, check?.port1);
            StatusByte(dataBlock, 28, "Port 2", port2, check?.port2);
            StatusByte(dataBlock, 29, "BUS", bus, check?.bus);

            dataBlock[31].Data = "Counters"; dataBlock[31].Status = true;
            dataBlock[32].Data = "Instructions";
            dataBlock[32].Value = totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString();
            dataBlock[32].Status = false;
            dataBlock[33].Data = "CPU cycles";
            dataBlock[33].Value = totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString();
            dataBlock[33].Status = false;

            // The four most recent calls; unused rows are cleared.
            dataBlock[34].Data = "Call stack"; dataBlock[34].Status = true;
            int first = Math.Max(0, callStackFrom.Count - 4);
            for (int i = 0; i < 4; i++)
            {
                bool used = first + i < callStackFrom.Count;
                dataBlock[35 + i].Data = used ? "$" + callStackFrom[first + i].ToString("X4") + "        ->" : null;
                dataBlock[35 + i].Value = used ? "$" + callStackTo[first + i].ToString("X4") : null;
                dataBlock[35 + i].Status = false;
            }

            dataBlock[39].Data = "Watches"; dataBlock[39].Value = ""; dataBlock[39].Status = true;
            for (int i = 0; i < watches.Length; i++)
            {
                // -1 is an empty slot; otherwise the internal RAM byte at the address is shown.
                bool set = watches[i] != -1;
                dataBlock[40 + i].Data = set ? watches[i].ToString("X2") : "----------";
                dataBlock[40 + i].Value = set ? ram[watches[i] & (RAM_SIZE - 1)].ToString("X2") : "--------";
                dataBlock[40 + i].Status = set && check != null && ram[watches[i] & (RAM_SIZE - 1)] != check.ram[watches[i] & (RAM_SIZE - 1)];
            }
            return true;
        }

        private static void StatusByte(List<DataValue> dataBlock, int row, string name, byte value, byte? check)
        {
            dataBlock[row].Data = name;
            dataBlock[row].Value = "$" + value.ToString("X2");
            dataBlock[row].Status = check != null && check != value;
        }

        private static void StatusText(List<DataValue> dataBlock, int row, string name, string value, string check)
        {
            dataBlock[row].Data = name;
            dataBlock[row].Value = value;
            dataBlock[row].Status = check != null && check != value;
        }

        /// <summary>
        /// The 64 bytes of internal RAM (registers of both banks and the stack), 16 to a line.
        /// </summary>
        public void GetMemoryDump(List<ProgramLine> programCode)
        {
            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = "-- INTERNAL RAM --";
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            for (int i = 0; i < RAM_SIZE; i += 16)
            {
                line = new ProgramLine();
                line.Location = '$' + i.ToString("X2");
                line.Instruction = "                ";
                line.Comment = "";
                line.Time = "";
                for (int j = 0; j < 16; j++)
                    line.Comment += ram[i + j].ToString("X2") + " ";
                programCode.Add(line);
            }
        }

        ////////////////////////
        // Methods for disassembling

        protected override void Preassemble()
        {
            Array.Clear(listedLine, 0, listedLine.Length);
            markedLocation = false;
        }

        /// <summary>
        /// Lists one instruction at disassemblerProgramCounter: Location "$nnnn", the mnemonic with
        /// "$" hex operands, its bytes as comment and its cycles. The reset, interrupt and timer
        /// interrupt entries get a header line first. An instruction that would run over the
        /// current PC is cut to a one-byte "DB", so the PC always starts a line.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine line = new ProgramLine();
            uint address = disassemblerProgramCounter & memory.accessMask;

            if (!markedLocation && (address == 0 || address == INTERRUPT_ADDRESS || address == TIMER_INTERRUPT_ADDRESS))
            {
                line.Location = "#####";
                line.Instruction = address == 0 ? "RESET" : address == INTERRUPT_ADDRESS ? "INTERRUPT" : "TIMER INTERRUPT";
                line.Comment = "";
                line.Time = "";
                markedLocation = true;
                return line;
            }
            markedLocation = false;

            byte opcode = memory.ReadByte(address);
            string mnemonic = MNEMONICS[opcode];
            int length = mnemonic != null && (mnemonic.Contains("#") || mnemonic.Contains("&") || mnemonic.EndsWith("@")) ? 2 : 1;
            uint current = programCounter & memory.accessMask;
            if (mnemonic == null || (current > address && current < address + length))
            {
                mnemonic = "DB $" + opcode.ToString("X2");
                length = 1;
            }
            else if (length == 2)
            {
                uint next = (address + 1) & memory.accessMask;
                byte operand = memory.ReadByte(next);
                if (mnemonic.Contains("#"))
                    mnemonic = mnemonic.Replace("#", "#$" + operand.ToString("X2"));
                else if (mnemonic.Contains("&"))
                    mnemonic = mnemonic.Replace("&", "$" + ((address & 0x800) | (uint)((opcode & 0xE0) << 3) | operand).ToString("X4"));
                else
                    mnemonic = mnemonic.Substring(0, mnemonic.Length - 1) + "$" + ((next & 0xF00) | operand).ToString("X4");
            }

            StringBuilder bytes = new StringBuilder();
            for (int i = 0; i < length; i++)
                bytes.Append(memory.ReadByte((address + (uint)i) & memory.accessMask).ToString("X2")).Append(i < length - 1 ? " " : "");
            line.Location = "$" + address.ToString("X4");
            line.Instruction = mnemonic;
            line.Comment = bytes.ToString();
            line.Time = length == 1 && mnemonic.StartsWith("DB") ? "" : CYCLES[opcode].ToString();
            listedLine[address & 0xFFF] = true;
            disassemblerProgramCounter += (uint)length;
            return line;
        }
    }
}
