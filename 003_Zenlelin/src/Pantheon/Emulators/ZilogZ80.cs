using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Zilog Z80 core. Each Run call performs one step: an instruction, an interrupt entry, a reset
    /// or one halted NOP. cyclesSpent holds that step's T-states. Memory goes through the mapped
    /// Memory calls, so the device sees every read and write (and read-only cells stay unchanged),
    /// and I/O goes through Port_Read/Port_Write with the full 16-bit port address. During an
    /// instruction programCounter still points at its first byte; it moves on when the instruction
    /// ends.
    /// </summary>
    public partial class ZilogZ80 : CPU
    {
        /// <summary>
        /// The state names the machines use. INT is a maskable interrupt request, IDLE the running
        /// state and FETCH "no change pending", that is, an opcode fetch comes next.
        /// </summary>
        public static class State
        {
            public const uint INT = IRQ_MASKABLE;
            public const uint IDLE = RUN;
            public const uint FETCH = NONE;

            public enum StateType : uint
            {
                INTERRUPT = IRQ_MASKABLE
            }
        }

        public const uint STATE_RESET = RESET;

        // Flag bits of F. X and Y are the undocumented copies of bits 3 and 5.
        private const int FLAG_CARRY = 0x01;
        private const int FLAG_SUBTRACT = 0x02;
        private const int FLAG_PARITY = 0x04;
        private const int FLAG_X = 0x08;
        private const int FLAG_HALFCARRY = 0x10;
        private const int FLAG_Y = 0x20;
        private const int FLAG_ZERO = 0x40;
        private const int FLAG_SIGN = 0x80;
        private const int FLAGS_XY = FLAG_X | FLAG_Y;

        private const ushort NMI_ADDRESS = 0x0066;
        private const ushort IRQ_ADDRESS = 0x0038;
        /// <summary>
        /// The data bus holds 0xFF while an interrupt is acknowledged (no device drives it): in IM 0
        /// that is RST 38h, in IM 2 the low byte of the vector address.
        /// </summary>
        private const byte INTERRUPT_BUS_VALUE = 0xFF;

        /// <summary>
        /// T-states of the unprefixed opcodes. Conditional jumps, calls and returns list the cost
        /// when the condition fails; a taken JR/DJNZ adds 5, a taken CALL 7 and a taken RET 6.
        /// </summary>
        private static readonly byte[] CYCLES =
        {
             4,10, 7, 6, 4, 4, 7, 4, 4,11, 7, 6, 4, 4, 7, 4,
             8,10, 7, 6, 4, 4, 7, 4,12,11, 7, 6, 4, 4, 7, 4,
             7,10,16, 6, 4, 4, 7, 4, 7,11,16, 6, 4, 4, 7, 4,
             7,10,13, 6,11,11,10, 4, 7,11,13, 6, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             7, 7, 7, 7, 7, 7, 4, 7, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             4, 4, 4, 4, 4, 4, 7, 4, 4, 4, 4, 4, 4, 4, 7, 4,
             5,10,10,10,10,11, 7,11, 5,10,10, 0,10,17, 7,11,
             5,10,10,11,10,11, 7,11, 5, 4,10,11,10, 0, 7,11,
             5,10,10,19,10,11, 7,11, 5, 4,10, 4,10, 0, 7,11,
             5,10,10, 4,10,11, 7,11, 5, 6,10, 4,10, 0, 7,11
        };

        /// <summary>
        /// Interrupt mode set by ED 46/56/5E and their mirrors, indexed by bits 3-5 of the opcode.
        /// </summary>
        private static readonly byte[] INTERRUPT_MODES = { 0, 0, 1, 2, 0, 0, 1, 2 };

        // Registers - Z80
        public ushort registerAF, registerBC, registerDE, registerHL;
        public ushort registerAF_, registerBC_, registerDE_, registerHL_;
        public ushort registerIX, registerIY;
        public ushort stackPointer;
        public ushort programCounter;
        public byte registerI;
        /// <summary>
        /// Counts opcode fetches in its low 7 bits; bit 7 only changes through LD R,A.
        /// </summary>
        public byte registerR;
        /// <summary>
        /// IFF1, the flip-flop that lets maskable interrupts in. IFF2 keeps a copy for NMIs.
        /// </summary>
        public bool interruptEnabled;
        private bool interruptEnabled2;
        public byte interruptMode;

        // Fixes that the machines switch on per title
        /// <summary>
        /// LD A,R reads a random value in the low 7 bits, for programs that take their random
        /// numbers from R and would otherwise see the same sequence on every run.
        /// </summary>
        public bool randomFix = false;
        /// <summary>
        /// A maskable interrupt request ends a HALT even while interrupts are disabled; execution
        /// goes on after the HALT without entering the handler.
        /// </summary>
        public bool haltFix = false;
        /// <summary>
        /// A maskable interrupt request that comes while interrupts are disabled is kept and taken
        /// once they are enabled, instead of being dropped.
        /// </summary>
        public bool delayedInterrupts = false;
        /// <summary>
        /// SBC HL,rr reports the overflow of the whole HL - rr - carry. Without it the overflow is
        /// that of HL - rr, before the carry is taken off.
        /// </summary>
        public bool sbc16OverflowFix = false;
        /// <summary>
        /// The block I/O instructions (INI, IND, OUTI, OUTD and their repeats) set carry,
        /// half-carry, parity, sign and bits 3/5 as the chip does. Without it they change only
        /// zero and subtract, as documented.
        /// </summary>
        public bool carryFlagFix = false;
        /// <summary>
        /// Bits 3 and 5 of F take the undocumented values the chip gives them. Without it every
        /// flag-setting instruction leaves them clear.
        /// </summary>
        public bool flagRegisterFix = false;
        /// <summary>
        /// In IM 2 the vector is read at I * 256 + 0xFF, the whole byte on the bus. Without it the
        /// low bit is taken as 0, as documented (I * 256 + 0xFE).
        /// </summary>
        public bool interruptMode2Fix = false;

        /// <summary>
        /// Each T-state counts as this many device cycles in cyclesSpent.
        /// </summary>
        private int clockMultiplier;
        private bool eiDelay;
        private ushort pc;
        private ushort opcodeAddress;
        private int tStates;
        /// <summary>
        /// 0 while HL is used, 1 after a DD prefix (IX), 2 after FD (IY).
        /// </summary>
        private int indexMode;
        private Random random = new Random();

        public ZilogZ80(Device device, int clockMultiplier)
            : base(device)
        {
            this.clockMultiplier = clockMultiplier;

            // Power-on values: PC is 0 with interrupts off in IM 0; the other registers hold all
            // ones. A reset later clears I and R, which power-on does not promise.
            registerAF = registerBC = registerDE = registerHL = 0xFFFF;
            registerAF_ = registerBC_ = registerDE_ = registerHL_ = 0xFFFF;
            registerIX = registerIY = stackPointer = 0xFFFF;
            registerI = 0xFF;
            state = RUN;
            callStackFrom.Add(0);
            callStackTo.Add(0);
        }

        /// <summary>
        /// A second processor with its own address space, such as a sound CPU.
        /// </summary>
        public ZilogZ80(Device device, int clockMultiplier, Memory memory)
            : this(device, clockMultiplier)
        {
            this.memory = memory;
        }

        // 8-bit halves of the register pairs
        public byte registerA { get { return (byte)(registerAF >> 8); } set { registerAF = (ushort)((value << 8) | (registerAF & 0xFF)); } }
        private byte registerF { get { return (byte)registerAF; } set { registerAF = (ushort)((registerAF & 0xFF00) | value); } }
        public byte registerB { get { return (byte)(registerBC >> 8); } set { registerBC = (ushort)((value << 8) | (registerBC & 0xFF)); } }
        private byte registerC { get { return (byte)registerBC; } set { registerBC = (ushort)((registerBC & 0xFF00) | value); } }
        private byte registerH { get { return (byte)(registerHL >> 8); } set { registerHL = (ushort)((value << 8) | (registerHL & 0xFF)); } }
        private byte registerL { get { return (byte)registerHL; } set { registerHL = (ushort)((registerHL & 0xFF00) | value); } }

        /// <summary>
        /// The interrupt page as an address (I * 256): the base of the IM 2 vector table, which
        /// the ZX81 also uses as its character set.
        /// </summary>
        public ushort InterruptPage()
        {
            return (ushort)(registerI << 8);
        }

        public void SetFlag_Carry() { registerF = (byte)(registerF | FLAG_CARRY); }
        public void ClearFlag_Carry() { registerF = (byte)(registerF & ~FLAG_CARRY); }
        public bool GetFlag_Zero() { return (registerF & FLAG_ZERO) != 0; }
        public void SetFlag_Zero() { registerF = (byte)(registerF | FLAG_ZERO); }

        /// <summary>
        /// Pushes a word as the Z80 does: the high byte at SP - 1, then the low byte at SP - 2.
        /// </summary>
        public void PUSH(ushort value)
        {
            memory.WriteByte_Mapped(--stackPointer, (byte)(value >> 8));
            memory.WriteByte_Mapped(--stackPointer, (byte)value);
        }

        public ushort POP_Word()
        {
            int low = memory.ReadByte_Mapped(stackPointer++);
            return (ushort)(low | (memory.ReadByte_Mapped(stackPointer++) << 8));
        }

        ////////////////////////
        // States

        /// <summary>
        /// Reset, NMI, maskable interrupt, HALT and RUN requests are kept in pendingState and taken
        /// by the next Run; other states are refused. A maskable interrupt is refused (false) while
        /// interrupts are disabled, unless delayedInterrupts keeps it or haltFix ends a HALT with it.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if ((newState & (RESET | IRQ_MASKABLE | IRQ_NONMASKABLE | HALT | RUN)) != newState)
                return false;
            if (newState == IRQ_MASKABLE && !interruptEnabled && !delayedInterrupts)
            {
                if (haltFix && state == HALT)
                {
                    pendingState |= RUN;
                    return true;
                }
                return false;
            }
            pendingState |= newState;
            return true;
        }

        /// <summary>
        /// A maskable interrupt is accepted while interrupts are enabled and no EI has just run (or
        /// always with delayedInterrupts); the other requests always are.
        /// </summary>
        public override bool IsStateAvailable(uint state)
        {
            if (state == IRQ_MASKABLE)
                return delayedInterrupts || (interruptEnabled && !eiDelay);
            return true;
        }

        public override bool Run()
        {
            tStates = 0;
            if (pendingState == NONE || !TakePendingState())
            {
                if (state == HALT)
                {
                    // A halted Z80 keeps executing NOPs, which also count in R.
                    eiDelay = false;
                    IncrementR();
                    tStates = 4;
                }
                else
                    Execute();
            }
            cyclesSpent = tStates * clockMultiplier;
            totalCyclesSpent += cyclesSpent;
            return true;
        }

        /// <summary>
        /// Takes the pending requests in order of priority: reset, NMI, maskable interrupt, then
        /// the plain HALT and RUN changes. Returns true when a reset or an interrupt entry used this
        /// step.
        /// </summary>
        private bool TakePendingState()
        {
            if ((pendingState & RESET) != 0)
            {
                pendingState = NONE;
                programCounter = 0;
                registerI = 0;
                registerR = 0;
                interruptEnabled = interruptEnabled2 = false;
                interruptMode = 0;
                eiDelay = false;
                state = RUN;
                callStackFrom.Clear();
                callStackTo.Clear();
                callStackFrom.Add(0);
                callStackTo.Add(0);
                tStates = 3;
                return true;
            }
            if ((pendingState & IRQ_NONMASKABLE) != 0)
            {
                // IFF2 keeps the state of IFF1 so RETN can restore it.
                pendingState &= ~(IRQ_NONMASKABLE | HALT | RUN);
                interruptEnabled = false;
                Interrupt(NMI_ADDRESS);
                tStates = 11;
                return true;
            }
            if ((pendingState & IRQ_MASKABLE) != 0)
            {
                if (interruptEnabled && !eiDelay)
                {
                    pendingState &= ~(IRQ_MASKABLE | HALT | RUN);
                    interruptEnabled = interruptEnabled2 = false;
                    if (interruptMode == 2)
                    {
                        int vector = (registerI << 8) | (interruptMode2Fix ? INTERRUPT_BUS_VALUE : INTERRUPT_BUS_VALUE & 0xFE);
                        Interrupt((ushort)(memory.ReadByte_Mapped((uint)vector) | (memory.ReadByte_Mapped((uint)((vector + 1) & 0xFFFF)) << 8)));
                        tStates = 19;
                    }
                    else
                    {
                        // IM 1, and IM 0 executing RST 38h from the bus
                        Interrupt(IRQ_ADDRESS);
                        tStates = 13;
                    }
                    return true;
                }
                if (!interruptEnabled && !delayedInterrupts)
                    pendingState &= ~IRQ_MASKABLE;
            }
            if ((pendingState & HALT) != 0)
            {
                pendingState &= ~HALT;
                state = HALT;
            }
            if ((pendingState & RUN) != 0)
            {
                pendingState &= ~RUN;
                state = RUN;
            }
            return false;
        }

        private void Interrupt(ushort address)
        {
            state = RUN;
            IncrementR();
            PUSH(programCounter);
            AddCallStack(programCounter, address);
            programCounter = address;
        }


        ////////////////////////
        // Fetching and addressing

        private void IncrementR()
        {
            registerR = (byte)((registerR & 0x80) | ((registerR + 1) & 0x7F));
        }

        private byte FetchOpcode()
        {
            IncrementR();
            return memory.ReadByte_Mapped(pc++);
        }

        private byte Fetch()
        {
            return memory.ReadByte_Mapped(pc++);
        }

        private ushort FetchWord()
        {
            int low = memory.ReadByte_Mapped(pc++);
            return (ushort)(low | (memory.ReadByte_Mapped(pc++) << 8));
        }

        private byte Read(int address)
        {
            return memory.ReadByte_Mapped((uint)(address & 0xFFFF));
        }

        private void Write(int address, int value)
        {
            memory.WriteByte_Mapped((uint)(address & 0xFFFF), (byte)value);
        }

        private ushort ReadWord(int address)
        {
            return (ushort)(Read(address) | (Read(address + 1) << 8));
        }

        private void WriteWord(int address, int value)
        {
            Write(address, value);
            Write(address + 1, value >> 8);
        }

        /// <summary>
        /// HL, or IX/IY after a DD/FD prefix.
        /// </summary>
        private ushort IndexRegister
        {
            get { return indexMode == 0 ? registerHL : indexMode == 1 ? registerIX : registerIY; }
            set
            {
                if (indexMode == 0) registerHL = value;
                else if (indexMode == 1) registerIX = value;
                else registerIY = value;
            }
        }

        /// <summary>
        /// The address of a (HL) operand: HL, or IX/IY plus the displacement byte that follows the
        /// opcode, which costs extra T-states.
        /// </summary>
        private int OperandAddress(int extraStates)
        {
            if (indexMode == 0)
                return registerHL;
            tStates += extraStates;
            return (IndexRegister + (sbyte)Fetch()) & 0xFFFF;
        }

        /// <summary>
        /// Register by its 3-bit code: B, C, D, E, H, L, -, A. With index set, H and L are the
        /// halves of IX/IY after a prefix.
        /// </summary>
        private byte GetRegister(int r, bool index)
        {
            switch (r)
            {
                case 0: return (byte)(registerBC >> 8);
                case 1: return (byte)registerBC;
                case 2: return (byte)(registerDE >> 8);
                case 3: return (byte)registerDE;
                case 4: return (byte)((index ? IndexRegister : registerHL) >> 8);
                case 5: return (byte)(index ? IndexRegister : registerHL);
                default: return (byte)(registerAF >> 8);
            }
        }

        private void SetRegister(int r, int value, bool index)
        {
            byte v = (byte)value;
            switch (r)
            {
                case 0: registerB = v; break;
                case 1: registerC = v; break;
                case 2: registerDE = (ushort)((v << 8) | (registerDE & 0xFF)); break;
                case 3: registerDE = (ushort)((registerDE & 0xFF00) | v); break;
                case 4:
                    if (index) IndexRegister = (ushort)((v << 8) | (IndexRegister & 0xFF));
                    else registerH = v;
                    break;
                case 5:
                    if (index) IndexRegister = (ushort)((IndexRegister & 0xFF00) | v);
                    else registerL = v;
                    break;
                case 7: registerA = v; break;
            }
        }

        /// <summary>
        /// Register pair by its 2-bit code: BC, DE, HL (or IX/IY), SP; with af the last is AF.
        /// </summary>
        private ushort GetPair(int p, bool af)
        {
            switch (p)
            {
                case 0: return registerBC;
                case 1: return registerDE;
                case 2: return IndexRegister;
                default: return af ? registerAF : stackPointer;
            }
        }

        private void SetPair(int p, int value, bool af)
        {
            ushort v = (ushort)value;
            switch (p)
            {
                case 0: registerBC = v; break;
                case 1: registerDE = v; break;
                case 2: IndexRegister = v; break;
                default:
                    if (af) registerAF = v;
                    else stackPointer = v;
                    break;
            }
        }

        private bool Condition(int cc)
        {
            int f = registerF;
            switch (cc)
            {
                case 0: return (f & FLAG_ZERO) == 0;
                case 1: return (f & FLAG_ZERO) != 0;
                case 2: return (f & FLAG_CARRY) == 0;
                case 3: return (f & FLAG_CARRY) != 0;
                case 4: return (f & FLAG_PARITY) == 0;
                case 5: return (f & FLAG_PARITY) != 0;
                case 6: return (f & FLAG_SIGN) == 0;
                default: return (f & FLAG_SIGN) != 0;
            }
        }

        private byte In(int port)
        {
            return device.Port_Read((uint)(port & 0xFFFF));
        }

        private void Out(int port, int value)
        {
            device.Port_Write((uint)(port & 0xFFFF), (byte)value);
        }

        private void Call(ushort address)
        {
            PUSH(pc);
            AddCallStack(opcodeAddress, address);
            pc = address;
        }

        private void Return()
        {
            pc = POP_Word();
            RemoveCallStack();
        }

        ////////////////////////
        // Flags

        /// <summary>
        /// Stores F; bits 3 and 5 are kept only with flagRegisterFix.
        /// </summary>
        private void SetFlags(int f)
        {
            registerF = (byte)(flagRegisterFix ? f : f & ~FLAGS_XY);
        }

        private static int Parity(int v)
        {
            v ^= v >> 4;
            v ^= v >> 2;
            v ^= v >> 1;
            return (v & 1) == 0 ? FLAG_PARITY : 0;
        }

        /// <summary>
        /// Sign, zero and bits 3/5 of a byte result.
        /// </summary>
        private static int SZXY(int v)
        {
            v &= 0xFF;
            return (v & (FLAG_SIGN | FLAGS_XY)) | (v == 0 ? FLAG_ZERO : 0);
        }

        private static int SZXYP(int v)
        {
            return SZXY(v) | Parity(v & 0xFF);
        }

        private void Alu(int operation, int v)
        {
            int a = registerA, carry = registerF & FLAG_CARRY, r;
            switch (operation)
            {
                case 0: // ADD
                case 1: // ADC
                    r = a + v + (operation == 1 ? carry : 0);
                    SetFlags(SZXY(r) | ((a ^ v ^ r) & FLAG_HALFCARRY) | ((((a ^ ~v) & (a ^ r)) >> 5) & FLAG_PARITY) | ((r >> 8) & FLAG_CARRY));
                    registerA = (byte)r;
                    break;
                case 2: // SUB
                case 3: // SBC
                case 7: // CP
                    r = a - v - (operation == 3 ? carry : 0);
                    int f = SZXY(r) | ((a ^ v ^ r) & FLAG_HALFCARRY) | ((((a ^ v) & (a ^ r)) >> 5) & FLAG_PARITY) | FLAG_SUBTRACT | ((r >> 8) & FLAG_CARRY);
                    if (operation == 7)
                        SetFlags((f & ~FLAGS_XY) | (v & FLAGS_XY)); // CP takes bits 3/5 from the operand
                    else
                    {
                        SetFlags(f);
                        registerA = (byte)r;
                    }
                    break;
                case 4: // AND
                    registerA = (byte)(a & v);
                    SetFlags(SZXYP(registerA) | FLAG_HALFCARRY);
                    break;
                case 5: // XOR
                    registerA = (byte)(a ^ v);
                    SetFlags(SZXYP(registerA));
                    break;
                default: // OR
                    registerA = (byte)(a | v);
                    SetFlags(SZXYP(registerA));
                    break;
            }
        }

        private byte Increment(int v)
        {
            int r = (v + 1) & 0xFF;
            SetFlags((registerF & FLAG_CARRY) | SZXY(r) | ((r & 0x0F) == 0 ? FLAG_HALFCARRY : 0) | (r == 0x80 ? FLAG_PARITY : 0));
            return (byte)r;
        }

        private byte Decrement(int v)
        {
            int r = (v - 1) & 0xFF;
            SetFlags((registerF & FLAG_CARRY) | SZXY(r) | ((r & 0x0F) == 0x0F ? FLAG_HALFCARRY : 0) | (r == 0x7F ? FLAG_PARITY : 0) | FLAG_SUBTRACT);
            return (byte)r;
        }

        private ushort Add16(int a, int v)
        {
            int r = a + v;
            SetFlags((registerF & (FLAG_SIGN | FLAG_ZERO | FLAG_PARITY)) | (((a ^ v ^ r) >> 8) & FLAG_HALFCARRY) | ((r >> 8) & FLAGS_XY) | ((r >> 16) & FLAG_CARRY));
            return (ushort)r;
        }

        private void Adc16(int v)
        {
            int a = registerHL, r = a + v + (registerF & FLAG_CARRY);
            SetFlags(((r >> 8) & (FLAG_SIGN | FLAGS_XY)) | ((r & 0xFFFF) == 0 ? FLAG_ZERO : 0) | (((a ^ v ^ r) >> 8) & FLAG_HALFCARRY) |
                     ((((a ^ ~v) & (a ^ r)) >> 13) & FLAG_PARITY) | ((r >> 16) & FLAG_CARRY));
            registerHL = (ushort)r;
        }

        private void Sbc16(int v)
        {
            int a = registerHL, r = a - v - (registerF & FLAG_CARRY);
            int overflowResult = sbc16OverflowFix ? r : a - v;
            SetFlags(((r >> 8) & (FLAG_SIGN | FLAGS_XY)) | ((r & 0xFFFF) == 0 ? FLAG_ZERO : 0) | (((a ^ v ^ r) >> 8) & FLAG_HALFCARRY) |
                     ((((a ^ v) & (a ^ overflowResult)) >> 13) & FLAG_PARITY) | FLAG_SUBTRACT | ((r >> 16) & FLAG_CARRY));
            registerHL = (ushort)r;
        }

        /// <summary>
        /// The CB rotates and shifts: RLC, RRC, RL, RR, SLA, SRA, SLL (undocumented) and SRL.
        /// </summary>
        private byte Rotate(int operation, int v)
        {
            int carry;
            switch (operation)
            {
                case 0: carry = v >> 7; v = (v << 1) | carry; break;
                case 1: carry = v & 1; v = (v >> 1) | (carry << 7); break;
                case 2: carry = v >> 7; v = (v << 1) | (registerF & FLAG_CARRY); break;
                case 3: carry = v & 1; v = (v >> 1) | ((registerF & FLAG_CARRY) << 7); break;
                case 4: carry = v >> 7; v <<= 1; break;
                case 5: carry = v & 1; v = (v >> 1) | (v & 0x80); break;
                case 6: carry = v >> 7; v = (v << 1) | 1; break;
                default: carry = v & 1; v >>= 1; break;
            }
            SetFlags(SZXYP(v) | carry);
            return (byte)v;
        }

        ////////////////////////
        // Execution

        private void Execute()
        {
            eiDelay = false;
            opcodeAddress = pc = programCounter;
            indexMode = 0;
            int op = FetchOpcode();
            while (op == 0xDD || op == 0xFD)
            {
                // Only the last of several prefixes counts; each costs 4 T-states.
                indexMode = op == 0xDD ? 1 : 2;
                tStates += 4;
                op = FetchOpcode();
            }

            if (op == 0xCB)
                ExecuteCB();
            else if (op == 0xED)
            {
                indexMode = 0;
                ExecuteED();
            }
            else
                ExecuteMain(op);

            programCounter = pc;
            totalInstructionsExecuted++;
        }

        private void ExecuteMain(int op)
        {
            tStates += CYCLES[op];
            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            switch (op >> 6)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            if (y == 1)
                            {
                                ushort af = registerAF; registerAF = registerAF_; registerAF_ = af;
                            }
                            else if (y >= 2)
                            {
                                int distance = (sbyte)Fetch();
                                bool jump = y == 2 ? --registerB != 0 : y == 3 || Condition(y - 4);
                                if (jump)
                                {
                                    pc = (ushort)(pc + distance);
                                    if (y != 3) tStates += 5;
                                }
                            }
                            break;
                        case 1:
                            if (q == 0) SetPair(p, FetchWord(), false);
                            else IndexRegister = Add16(IndexRegister, GetPair(p, false));
                            break;
                        case 2:
                            switch (y)
                            {
                                case 0: Write(registerBC, registerA); break;
                                case 1: registerA = Read(registerBC); break;
                                case 2: Write(registerDE, registerA); break;
                                case 3: registerA = Read(registerDE); break;
                                case 4: WriteWord(FetchWord(), IndexRegister); break;
                                case 5: IndexRegister = ReadWord(FetchWord()); break;
                                case 6: Write(FetchWord(), registerA); break;
                                default: registerA = Read(FetchWord()); break;
                            }
                            break;
                        case 3:
                            SetPair(p, GetPair(p, false) + (q == 0 ? 1 : -1), false);
                            break;
                        case 4:
                        case 5:
                            if (y == 6)
                            {
                                int address = OperandAddress(8);
                                byte v = Read(address);
                                Write(address, z == 4 ? Increment(v) : Decrement(v));
                            }
                            else
                                SetRegister(y, z == 4 ? Increment(GetRegister(y, true)) : Decrement(GetRegister(y, true)), true);
                            break;
                        case 6:
                            if (y == 6)
                            {
                                int address = OperandAddress(5);
                                Write(address, Fetch());
                            }
                            else
                                SetRegister(y, Fetch(), true);
                            break;
                        default:
                            ExecuteAccumulator(y);
                            break;
                    }
                    break;

                case 1:
                    if (op == 0x76)
                        state = HALT; // PC already points after the HALT
                    else if (y == 6)
                        Write(OperandAddress(8), GetRegister(z, false));
                    else if (z == 6)
                        SetRegister(y, Read(OperandAddress(8)), false);
                    else
                        SetRegister(y, GetRegister(z, true), true);
                    break;

                case 2:
                    Alu(y, z == 6 ? Read(OperandAddress(8)) : GetRegister(z, true));
                    break;

                default:
                    ExecuteGroup3(op, y, z, p, q);
                    break;
            }
        }

        /// <summary>
        /// RLCA, RRCA, RLA, RRA, DAA, CPL, SCF and CCF.
        /// </summary>
        private void ExecuteAccumulator(int y)
        {
            int a = registerA, f = registerF, keep = f & (FLAG_SIGN | FLAG_ZERO | FLAG_PARITY), carry;
            switch (y)
            {
                case 0: carry = a >> 7; a = ((a << 1) | carry) & 0xFF; SetFlags(keep | (a & FLAGS_XY) | carry); break;
                case 1: carry = a & 1; a = (a >> 1) | (carry << 7); SetFlags(keep | (a & FLAGS_XY) | carry); break;
                case 2: carry = a >> 7; a = ((a << 1) | (f & FLAG_CARRY)) & 0xFF; SetFlags(keep | (a & FLAGS_XY) | carry); break;
                case 3: carry = a & 1; a = (a >> 1) | ((f & FLAG_CARRY) << 7); SetFlags(keep | (a & FLAGS_XY) | carry); break;
                case 4:
                    {
                        // DAA corrects A after a BCD addition or subtraction, by N, H and C.
                        int correction = 0, halfCarry;
                        carry = f & FLAG_CARRY;
                        if ((f & FLAG_HALFCARRY) != 0 || (a & 0x0F) > 9)
                            correction = 0x06;
                        if (carry != 0 || a > 0x99)
                        {
                            correction |= 0x60;
                            carry = FLAG_CARRY;
                        }
                        if ((f & FLAG_SUBTRACT) != 0)
                        {
                            halfCarry = (f & FLAG_HALFCARRY) != 0 && (a & 0x0F) < 6 ? FLAG_HALFCARRY : 0;
                            a = (a - correction) & 0xFF;
                        }
                        else
                        {
                            halfCarry = (a & 0x0F) > 9 ? FLAG_HALFCARRY : 0;
                            a = (a + correction) & 0xFF;
                        }
                        SetFlags(SZXYP(a) | halfCarry | (f & FLAG_SUBTRACT) | carry);
                        break;
                    }
                case 5: a ^= 0xFF; SetFlags((f & ~FLAGS_XY) | FLAG_HALFCARRY | FLAG_SUBTRACT | (a & FLAGS_XY)); break;
                case 6: SetFlags(keep | (a & FLAGS_XY) | FLAG_CARRY); break;
                default: SetFlags(keep | (a & FLAGS_XY) | ((f & FLAG_CARRY) << 4) | ((f & FLAG_CARRY) ^ FLAG_CARRY)); break;
            }
            registerA = (byte)a;
        }

        private void ExecuteGroup3(int op, int y, int z, int p, int q)
        {
            switch (z)
            {
                case 0: // RET cc
                    if (Condition(y))
                    {
                        Return();
                        tStates += 6;
                        device.Check_SubroutineReturn(pc);
                    }
                    break;
                case 1:
                    if (q == 0)
                        SetPair(p, POP_Word(), true);
                    else if (p == 0)
                    {
                        Return();
                        device.Check_SubroutineReturn(pc);
                    }
                    else if (p == 1)
                    {
                        ushort t = registerBC; registerBC = registerBC_; registerBC_ = t;
                        t = registerDE; registerDE = registerDE_; registerDE_ = t;
                        t = registerHL; registerHL = registerHL_; registerHL_ = t;
                    }
                    else if (p == 2)
                        pc = IndexRegister;
                    else
                        stackPointer = IndexRegister;
                    break;
                case 2: // JP cc,nn
                    {
                        ushort address = FetchWord();
                        if (Condition(y)) pc = address;
                        break;
                    }
                case 3:
                    switch (y)
                    {
                        case 0: pc = FetchWord(); break;
                        case 2: Out((registerA << 8) | Fetch(), registerA); break;
                        case 3: registerA = In((registerA << 8) | Fetch()); break;
                        case 4:
                            {
                                ushort value = ReadWord(stackPointer);
                                Write(stackPointer + 1, IndexRegister >> 8);
                                Write(stackPointer, IndexRegister);
                                IndexRegister = value;
                                break;
                            }
                        case 5:
                            {
                                ushort t = registerDE; registerDE = registerHL; registerHL = t;
                                break;
                            }
                        case 6: interruptEnabled = interruptEnabled2 = false; break;
                        case 7: interruptEnabled = interruptEnabled2 = true; eiDelay = true; break;
                    }
                    break;
                case 4: // CALL cc,nn
                    {
                        ushort address = FetchWord();
                        if (Condition(y))
                        {
                            Call(address);
                            tStates += 7;
                        }
                        break;
                    }
                case 5:
                    if (q == 0)
                        PUSH(GetPair(p, true));
                    else
                        CallChecked(FetchWord());
                    break;
                case 6:
                    Alu(y, Fetch());
                    break;
                default: // RST
                    Call((ushort)(y * 8));
                    break;
            }
        }

        /// <summary>
        /// CALL nn, which the device may take over (Check_SubroutineCall): a positive answer means
        /// it did the routine's work itself, so execution goes on after the CALL (or where the
        /// device put programCounter) and the answer is charged as extra cycles with the cost of a
        /// RET; a negative answer repeats the CALL on the next step.
        /// </summary>
        private void CallChecked(ushort address)
        {
            programCounter = pc;
            int answer = device.Check_SubroutineCall(address);
            ushort next = programCounter;
            programCounter = opcodeAddress;
            if (answer > 0)
            {
                pc = next;
                tStates += 10 + answer;
            }
            else if (answer < 0)
                pc = opcodeAddress;
            else
                Call(address);
        }

        private void ExecuteCB()
        {
            int address = 0, op;
            if (indexMode != 0)
            {
                // DD CB d op: the displacement comes before the opcode, which is not an M1 fetch.
                address = (IndexRegister + (sbyte)Fetch()) & 0xFFFF;
                op = Fetch();
            }
            else
            {
                op = FetchOpcode();
                address = registerHL;
            }
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            bool inMemory = indexMode != 0 || z == 6;
            if (indexMode != 0)
                tStates += x == 1 ? 16 : 19;
            else
                tStates += z != 6 ? 8 : x == 1 ? 12 : 15;

            int v = inMemory ? Read(address) : GetRegister(z, false);
            switch (x)
            {
                case 0:
                    v = Rotate(y, v);
                    break;
                case 1:
                    {
                        // BIT: Z and P/V tell the bit is clear, S is set for bit 7 when it is set.
                        // Bits 3/5 come from the value, or from the address high byte in memory.
                        bool set = (v & (1 << y)) != 0;
                        int source = inMemory ? address >> 8 : v;
                        SetFlags((registerF & FLAG_CARRY) | FLAG_HALFCARRY | (set ? 0 : FLAG_ZERO | FLAG_PARITY) | (set && y == 7 ? FLAG_SIGN : 0) | (source & FLAGS_XY));
                        return;
                    }
                case 2:
                    v &= ~(1 << y);
                    break;
                default:
                    v |= 1 << y;
                    break;
            }
            if (inMemory)
            {
                Write(address, v);
                // DD CB d op with a register code also copies the result there (undocumented).
                if (z != 6)
                    SetRegister(z, v, false);
            }
            else
                SetRegister(z, v, false);
        }

        private void ExecuteED()
        {
            int op = FetchOpcode();
            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            tStates += 8;
            if (op >> 6 == 1)
            {
                switch (z)
                {
                    case 0: // IN r,(C); code 6 only sets the flags
                        {
                            byte v = In(registerBC);
                            if (y != 6) SetRegister(y, v, false);
                            SetFlags((registerF & FLAG_CARRY) | SZXYP(v));
                            tStates += 4;
                            break;
                        }
                    case 1: // OUT (C),r; code 6 outputs 0
                        Out(registerBC, y == 6 ? 0 : GetRegister(y, false));
                        tStates += 4;
                        break;
                    case 2:
                        if (q == 0) Sbc16(GetPair(p, false));
                        else Adc16(GetPair(p, false));
                        tStates += 7;
                        break;
                    case 3:
                        {
                            ushort address = FetchWord();
                            if (q == 0) WriteWord(address, GetPair(p, false));
                            else SetPair(p, ReadWord(address), false);
                            tStates += 12;
                            break;
                        }
                    case 4: // NEG
                        {
                            int a = registerA;
                            registerA = 0;
                            Alu(2, a);
                            break;
                        }
                    case 5: // RETN, RETI
                        interruptEnabled = interruptEnabled2;
                        Return();
                        tStates += 6;
                        device.Check_InterruptReturn(pc);
                        break;
                    case 6:
                        interruptMode = INTERRUPT_MODES[y];
                        break;
                    default:
                        ExecuteEDSpecial(y);
                        break;
                }
            }
            else if (op >> 6 == 2 && z <= 3 && y >= 4)
                ExecuteBlock(y, z);
            // Any other ED code does nothing, as a two-byte NOP.
        }

        /// <summary>
        /// LD I,A; LD R,A; LD A,I; LD A,R; RRD and RLD.
        /// </summary>
        private void ExecuteEDSpecial(int y)
        {
            int a = registerA;
            switch (y)
            {
                case 0: registerI = (byte)a; tStates += 1; break;
                case 1: registerR = (byte)a; tStates += 1; break;
                case 2:
                case 3:
                    {
                        byte v = y == 2 ? registerI : randomFix ? (byte)((registerR & 0x80) | random.Next(0x80)) : registerR;
                        registerA = v;
                        SetFlags((registerF & FLAG_CARRY) | SZXY(v) | (interruptEnabled2 ? FLAG_PARITY : 0));
                        tStates += 1;
                        break;
                    }
                case 4:
                case 5:
                    {
                        int m = Read(registerHL);
                        if (y == 4)
                        {
                            Write(registerHL, (a << 4) | (m >> 4));
                            a = (a & 0xF0) | (m & 0x0F);
                        }
                        else
                        {
                            Write(registerHL, (m << 4) | (a & 0x0F));
                            a = (a & 0xF0) | (m >> 4);
                        }
                        registerA = (byte)a;
                        SetFlags((registerF & FLAG_CARRY) | SZXYP(a));
                        tStates += 10;
                        break;
                    }
            }
        }

        /// <summary>
        /// LDI, CPI, INI, OUTI, their decrementing forms and the repeating ones. A repeat puts PC
        /// back on the instruction, so interrupts are taken between rounds.
        /// </summary>
        private void ExecuteBlock(int y, int z)
        {
            int step = (y & 1) == 0 ? 1 : -1;
            bool again;
            tStates += 8;
            switch (z)
            {
                case 0:
                    {
                        byte v = Read(registerHL);
                        Write(registerDE, v);
                        registerHL = (ushort)(registerHL + step);
                        registerDE = (ushort)(registerDE + step);
                        registerBC--;
                        int n = v + registerA;
                        SetFlags((registerF & (FLAG_SIGN | FLAG_ZERO | FLAG_CARRY)) | (registerBC != 0 ? FLAG_PARITY : 0) | (n & FLAG_X) | ((n << 4) & FLAG_Y));
                        again = registerBC != 0;
                        break;
                    }
                case 1:
                    {
                        int v = Read(registerHL), r = registerA - v;
                        int halfCarry = (registerA ^ v ^ r) & FLAG_HALFCARRY;
                        registerHL = (ushort)(registerHL + step);
                        registerBC--;
                        int n = r - (halfCarry >> 4);
                        SetFlags((registerF & FLAG_CARRY) | (SZXY(r) & ~FLAGS_XY) | halfCarry | (registerBC != 0 ? FLAG_PARITY : 0) | FLAG_SUBTRACT | (n & FLAG_X) | ((n << 4) & FLAG_Y));
                        again = registerBC != 0 && (r & 0xFF) != 0;
                        break;
                    }
                case 2:
                    {
                        byte v = In(registerBC);
                        Write(registerHL, v);
                        registerHL = (ushort)(registerHL + step);
                        registerB--;
                        BlockIOFlags(v, ((registerC + step) & 0xFF) + v);
                        again = registerB != 0;
                        break;
                    }
                default:
                    {
                        byte v = Read(registerHL);
                        registerB--;
                        Out(registerBC, v);
                        registerHL = (ushort)(registerHL + step);
                        BlockIOFlags(v, registerL + v);
                        again = registerB != 0;
                        break;
                    }
            }
            if (y >= 6 && again)
            {
                pc = opcodeAddress;
                tStates += 5;
            }
        }

        private void BlockIOFlags(byte v, int k)
        {
            int b = registerB;
            if (carryFlagFix)
                SetFlags(SZXY(b) | ((v >> 6) & FLAG_SUBTRACT) | (k > 0xFF ? FLAG_HALFCARRY | FLAG_CARRY : 0) | Parity((k & 7) ^ b));
            else
                SetFlags((registerF & ~(FLAG_ZERO | FLAG_SUBTRACT)) | (b == 0 ? FLAG_ZERO : 0) | FLAG_SUBTRACT);
        }
    }
}
