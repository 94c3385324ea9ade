using System;
using System.Collections.Generic;
using System.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Sharp LR35902, the Game Boy's CPU: the 8080-like core with the CB prefix, LDH, LD (C),
    /// LD (HL+)/(HL-), ADD SP/LD HL,SP+e, SWAP and STOP, the flags Z, N, H and C in bits 7-4 of F.
    /// Each Run call performs one step: an instruction, an interrupt entry or one idle machine
    /// cycle while halted, stopped or held; cyclesSpent holds that step's clock cycles (4 per
    /// machine cycle). Memory goes through the mapped Memory calls, so the device sees every read
    /// and write; the I/O registers, IF and IE are memory at FF00-FFFF.
    /// The device that owns IF/IE serves the interrupts: while IsStateAvailable(IRQ_MASKABLE) (IME
    /// set and EI's delay over) it calls ChangeState(IRQ_MASKABLE, n) for n = 0 VBlank, 1 LCD STAT,
    /// 2 timer, 3 serial, 4 joypad, which the next step enters at 40h + 8n with IME cleared; while
    /// IsStateAvailable(RUN) (a HALT with IME clear) ChangeState(RUN) ends the HALT. A DMA holds the
    /// CPU with ChangeState(HALT) and lets it go with ChangeState(RUN).
    /// </summary>
    public class SharpLR35902 : CPU
    {
        // Flag bits of F; bits 3-0 always read 0.
        private const int FLAG_ZERO = 0x80;
        private const int FLAG_SUBTRACT = 0x40;
        private const int FLAG_HALFCARRY = 0x20;
        private const int FLAG_CARRY = 0x10;

        private const ushort INTERRUPT_VECTORS = 0x0040;
        private static readonly string[] INTERRUPT_NAMES = { "VBLANK", "LCD STAT", "TIMER", "SERIAL", "JOYPAD" };

        /// <summary>
        /// Clock cycles of the unprefixed opcodes. Conditional jumps, calls and returns list the
        /// cost when the condition fails; a taken JR/JP adds 4, a taken CALL or RET 12. CB costs 8,
        /// or 16 on (HL) (12 for BIT), counted with its second byte. The undefined opcodes hang the
        /// CPU.
        /// </summary>
        private static readonly byte[] CYCLES =
        {
             4,12, 8, 8, 4, 4, 8, 4,20, 8, 8, 8, 4, 4, 8, 4,
             4,12, 8, 8, 4, 4, 8, 4,12, 8, 8, 8, 4, 4, 8, 4,
             8,12, 8, 8, 4, 4, 8, 4, 8, 8, 8, 8, 4, 4, 8, 4,
             8,12, 8, 8,12,12,12, 4, 8, 8, 8, 8, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             8, 8, 8, 8, 8, 8, 4, 8, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             4, 4, 4, 4, 4, 4, 8, 4, 4, 4, 4, 4, 4, 4, 8, 4,
             8,12,12,16,12,16, 8,16, 8,16,12, 0,12,24, 8,16,
             8,12,12, 4,12,16, 8,16, 8,16,12, 4,12, 4, 8,16,
            12,12, 8, 4, 4,16, 8,16,16, 4,16, 4, 4, 4, 8,16,
            12,12, 8, 4, 4,16, 8,16,12, 8,16, 4, 4, 4, 8,16
        };

        private static readonly string[] REGISTER_NAMES = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
        private static readonly string[] PAIR_NAMES = { "BC", "DE", "HL", "SP" };
        private static readonly string[] PAIR_NAMES_AF = { "BC", "DE", "HL", "AF" };
        private static readonly string[] CONDITION_NAMES = { "NZ", "Z", "NC", "C" };
        private static readonly string[] ALU_NAMES = { "ADD A,", "ADC A,", "SUB ", "SBC A,", "AND ", "XOR ", "OR ", "CP " };
        private static readonly string[] ROTATE_NAMES = { "RLC ", "RRC ", "RL ", "RR ", "SLA ", "SRA ", "SWAP ", "SRL " };
        private static readonly string[] ACCUMULATOR_NAMES = { "RLCA", "RRCA", "RLA", "RRA", "DAA", "CPL", "SCF", "CCF" };
        private static readonly string[] INDIRECT_NAMES = { "(BC)", "(BC)", "(DE)", "(DE)", "(HL+)", "(HL+)", "(HL-)", "(HL-)" };

        // Registers
        public ushort registerAF, registerBC, registerDE, registerHL;
        public ushort stackPointer;
        public ushort programCounter;
        /// <summary>
        /// IME, the master switch of the interrupts: set by EI (one instruction late) and RETI,
        /// cleared by DI and by every interrupt entry.
        /// </summary>
        public bool interruptEnabled;
        /// <summary>
        /// Set by STOP: the CPU idles until the machine lets it go with ChangeState(RUN), when a
        /// key is pressed or, on the Color, once the prepared speed switch is done.
        /// </summary>
        public bool stopped;

        private bool eiDelay;
        /// <summary>
        /// Held by a DMA (ChangeState(HALT)); no interrupt ends it.
        /// </summary>
        private bool held;
        /// <summary>
        /// An undefined opcode hangs the CPU for good.
        /// </summary>
        private bool locked;
        private ushort pc;
        private ushort opcodeAddress;
        private int cycles;

        /// <summary>
        /// Addresses where the last listing started a line, so the debugger can tell whether the
        /// PC still lands on one.
        /// </summary>
        private bool[] listedLine = new bool[0x10000];
        private int markedLocation = -1;
        private uint listAddress;
        private int listLength;

        public SharpLR35902(Device device)
            : base(device)
        {
            state = RUN;
            callStackFrom.Add(0);
            callStackTo.Add(0);
        }

        public byte registerA { get { return (byte)(registerAF >> 8); } set { registerAF = (ushort)((value << 8) | (registerAF & 0xFF)); } }
        private byte registerF { get { return (byte)registerAF; } set { registerAF = (ushort)((registerAF & 0xFF00) | (value & 0xF0)); } }

        ////////////////////////
        // States

        public override bool ChangeState(uint newState)
        {
            return ChangeState(newState, 0);
        }

        /// <summary>
        /// IRQ_MASKABLE with the interrupt's number (0-4) is accepted while IsStateAvailable says
        /// so: IME is cleared at once, a HALT ends, and the next step enters the vector. HALT holds
        /// the CPU for a DMA; RUN ends a HALT, a STOP or a hold.
        /// </summary>
        public override bool ChangeState(uint newState, uint data)
        {
            switch (newState)
            {
                case IRQ_MASKABLE:
                    if (!IsStateAvailable(IRQ_MASKABLE))
                        return false;
                    interruptEnabled = false;
                    state = RUN;
                    pendingState |= IRQ_MASKABLE;
                    pendingStateData = data;
                    pendingStateVector = INTERRUPT_VECTORS + data * 8;
                    return true;
                case HALT:
                    held = true;
                    state = HALT;
                    return true;
                case RUN:
                    if (locked)
                        return false;
                    held = stopped = false;
                    state = RUN;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// IRQ_MASKABLE: IME is set, the instruction after EI has run and the CPU is neither held,
        /// stopped nor hung. RUN: the CPU sits in a HALT that only an interrupt request ends.
        /// </summary>
        public override bool IsStateAvailable(uint newState)
        {
            if (locked || held || stopped)
                return false;
            if (newState == IRQ_MASKABLE)
                return interruptEnabled && !eiDelay;
            if (newState == RUN)
                return state == HALT;
            return false;
        }

        public override bool Run()
        {
            cycles = 0;
            if ((pendingState & IRQ_MASKABLE) != 0)
            {
                // The entry pushes PC and jumps to the vector in 5 machine cycles.
                pendingState &= ~IRQ_MASKABLE;
                PUSH(programCounter);
                AddCallStack(programCounter, pendingStateVector);
                programCounter = (ushort)pendingStateVector;
                cycles = 20;
            }
            else if (state == HALT)
            {
                eiDelay = false;
                cycles = 4;
            }
            else
                Execute();
            cyclesSpent = cycles;
            totalCyclesSpent += cycles;
            return true;
        }

        /// <summary>
        /// Pushes a word: the high byte at SP - 1, then the low byte at SP - 2.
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
        // Fetching and addressing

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

        /// <summary>
        /// Register by its 3-bit code: B, C, D, E, H, L, (HL), A.
        /// </summary>
        private byte GetRegister(int r)
        {
            switch (r)
            {
                case 0: return (byte)(registerBC >> 8);
                case 1: return (byte)registerBC;
                case 2: return (byte)(registerDE >> 8);
                case 3: return (byte)registerDE;
                case 4: return (byte)(registerHL >> 8);
                case 5: return (byte)registerHL;
                case 6: return Read(registerHL);
                default: return registerA;
            }
        }

        private void SetRegister(int r, int value)
        {
            byte v = (byte)value;
            switch (r)
            {
                case 0: registerBC = (ushort)((v << 8) | (registerBC & 0xFF)); break;
                case 1: registerBC = (ushort)((registerBC & 0xFF00) | v); break;
                case 2: registerDE = (ushort)((v << 8) | (registerDE & 0xFF)); break;
                case 3: registerDE = (ushort)((registerDE & 0xFF00) | v); break;
                case 4: registerHL = (ushort)((v << 8) | (registerHL & 0xFF)); break;
                case 5: registerHL = (ushort)((registerHL & 0xFF00) | v); break;
                case 6: Write(registerHL, v); break;
                default: registerA = v; break;
            }
        }

        /// <summary>
        /// Register pair by its 2-bit code: BC, DE, HL, SP; with af the last is AF.
        /// </summary>
        private ushort GetPair(int p, bool af)
        {
            switch (p)
            {
                case 0: return registerBC;
                case 1: return registerDE;
                case 2: return registerHL;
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
                case 2: registerHL = v; break;
                default:
                    if (af) registerAF = (ushort)(v & 0xFFF0);
                    else stackPointer = v;
                    break;
            }
        }

        private bool Condition(int cc)
        {
            switch (cc)
            {
                case 0: return (registerF & FLAG_ZERO) == 0;
                case 1: return (registerF & FLAG_ZERO) != 0;
                case 2: return (registerF & FLAG_CARRY) == 0;
                default: return (registerF & FLAG_CARRY) != 0;
            }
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
        // Flags and arithmetic

        private static int Zero(int v)
        {
            return (v & 0xFF) == 0 ? FLAG_ZERO : 0;
        }

        private void Alu(int operation, int v)
        {
            int a = registerA, carry = 0, r;
            switch (operation)
            {
                case 0: // ADD
                case 1: // ADC
                    if (operation == 1) carry = (registerF & FLAG_CARRY) >> 4;
                    r = a + v + carry;
                    registerF = (byte)(Zero(r) | ((a & 0x0F) + (v & 0x0F) + carry > 0x0F ? FLAG_HALFCARRY : 0) | (r > 0xFF ? FLAG_CARRY : 0));
                    registerA = (byte)r;
                    break;
                case 2: // SUB
                case 3: // SBC
                case 7: // CP
                    if (operation == 3) carry = (registerF & FLAG_CARRY) >> 4;
                    r = a - v - carry;
                    registerF = (byte)(Zero(r) | FLAG_SUBTRACT | ((a & 0x0F) - (v & 0x0F) - carry < 0 ? FLAG_HALFCARRY : 0) | (r < 0 ? FLAG_CARRY : 0));
                    if (operation != 7) registerA = (byte)r;
                    break;
                case 4: // AND
                    registerA = (byte)(a & v);
                    registerF = (byte)(Zero(registerA) | FLAG_HALFCARRY);
                    break;
                case 5: // XOR
                    registerA = (byte)(a ^ v);
                    registerF = (byte)Zero(registerA);
                    break;
                default: // OR
                    registerA = (byte)(a | v);
                    registerF = (byte)Zero(registerA);
                    break;
            }
        }

        /// <summary>
        /// SP plus a signed byte, for ADD SP,e and LD HL,SP+e: H and C come from the unsigned
        /// addition of the low byte, Z and N are cleared.
        /// </summary>
        private ushort AddSigned(int e)
        {
            int sp = stackPointer;
            registerF = (byte)(((sp & 0x0F) + (e & 0x0F) > 0x0F ? FLAG_HALFCARRY : 0) | ((sp & 0xFF) + (e & 0xFF) > 0xFF ? FLAG_CARRY : 0));
            return (ushort)(sp + (sbyte)e);
        }

        /// <summary>
        /// The CB rotates and shifts: RLC, RRC, RL, RR, SLA, SRA, SWAP and SRL. Z from the result,
        /// C from the bit shifted out (SWAP clears it).
        /// </summary>
        private byte Rotate(int operation, int v)
        {
            int carry = 0, oldCarry = (registerF & FLAG_CARRY) >> 4;
            switch (operation)
            {
                case 0: carry = v >> 7; v = (v << 1) | carry; break;
                case 1: carry = v & 1; v = (v >> 1) | (carry << 7); break;
                case 2: carry = v >> 7; v = (v << 1) | oldCarry; break;
                case 3: carry = v & 1; v = (v >> 1) | (oldCarry << 7); break;
                case 4: carry = v >> 7; v <<= 1; break;
                case 5: carry = v & 1; v = (v >> 1) | (v & 0x80); break;
                case 6: v = ((v << 4) | (v >> 4)) & 0xFF; break;
                default: carry = v & 1; v >>= 1; break;
            }
            registerF = (byte)(Zero(v) | (carry << 4));
            return (byte)v;
        }

        ////////////////////////
        // Execution

        private void Execute()
        {
            eiDelay = false;
            opcodeAddress = pc = programCounter;
            int op = Fetch();
            if (op == 0xCB)
                ExecuteCB();
            else
                ExecuteMain(op);
            programCounter = pc;
            totalInstructionsExecuted++;
        }

        private void ExecuteMain(int op)
        {
            cycles += CYCLES[op];
            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            switch (op >> 6)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            if (y == 1)
                            {
                                ushort address = FetchWord();
                                Write(address, stackPointer);
                                Write(address + 1, stackPointer >> 8);
                            }
                            else if (y == 2)
                            {
                                // STOP is two bytes long; the second is ignored.
                                pc++;
                                stopped = true;
                                state = HALT;
                            }
                            else if (y >= 3)
                            {
                                int distance = (sbyte)Fetch();
                                if (y == 3 || Condition(y - 4))
                                {
                                    pc = (ushort)(pc + distance);
                                    if (y != 3) cycles += 4;
                                }
                            }
                            break;
                        case 1:
                            if (q == 0)
                                SetPair(p, FetchWord(), false);
                            else
                            {
                                int hl = registerHL, v = GetPair(p, false);
                                registerF = (byte)((registerF & FLAG_ZERO) | ((hl & 0x0FFF) + (v & 0x0FFF) > 0x0FFF ? FLAG_HALFCARRY : 0) | (hl + v > 0xFFFF ? FLAG_CARRY : 0));
                                registerHL = (ushort)(hl + v);
                            }
                            break;
                        case 2:
                            {
                                // (BC), (DE), then (HL) with increment or decrement after the access
                                int address = y < 2 ? registerBC : y < 4 ? registerDE : registerHL;
                                if (q == 0) Write(address, registerA);
                                else registerA = Read(address);
                                if (y >= 4) registerHL = (ushort)(registerHL + (y < 6 ? 1 : -1));
                                break;
                            }
                        case 3:
                            SetPair(p, GetPair(p, false) + (q == 0 ? 1 : -1), false);
                            break;
                        case 4:
                            {
                                int r = (GetRegister(y) + 1) & 0xFF;
                                registerF = (byte)((registerF & FLAG_CARRY) | Zero(r) | ((r & 0x0F) == 0 ? FLAG_HALFCARRY : 0));
                                SetRegister(y, r);
                                break;
                            }
                        case 5:
                            {
                                int r = (GetRegister(y) - 1) & 0xFF;
                                registerF = (byte)((registerF & FLAG_CARRY) | Zero(r) | FLAG_SUBTRACT | ((r & 0x0F) == 0x0F ? FLAG_HALFCARRY : 0));
                                SetRegister(y, r);
                                break;
                            }
                        case 6:
                            SetRegister(y, Fetch());
                            break;
                        default:
                            ExecuteAccumulator(y);
                            break;
                    }
                    break;

                case 1:
                    if (op == 0x76)
                        state = HALT; // PC already points after the HALT
                    else
                        SetRegister(y, GetRegister(z));
                    break;

                case 2:
                    Alu(y, GetRegister(z));
                    break;

                default:
                    ExecuteGroup3(y, z, p, q);
                    break;
            }
        }

        /// <summary>
        /// RLCA, RRCA, RLA, RRA (Z cleared, C from the bit shifted out), DAA, CPL, SCF and CCF.
        /// </summary>
        private void ExecuteAccumulator(int y)
        {
            int a = registerA, f = registerF, carry;
            switch (y)
            {
                case 0: carry = a >> 7; a = (a << 1) | carry; f = carry << 4; break;
                case 1: carry = a & 1; a = (a >> 1) | (carry << 7); f = carry << 4; break;
                case 2: carry = a >> 7; a = (a << 1) | ((f & FLAG_CARRY) >> 4); f = carry << 4; break;
                case 3: carry = a & 1; a = (a >> 1) | ((f & FLAG_CARRY) << 3); f = carry << 4; break;
                case 4:
                    // DAA corrects A after a BCD addition or subtraction, by N, H and C.
                    if ((f & FLAG_SUBTRACT) == 0)
                    {
                        if ((f & FLAG_CARRY) != 0 || a > 0x99)
                        {
                            a += 0x60;
                            f |= FLAG_CARRY;
                        }
                        if ((f & FLAG_HALFCARRY) != 0 || (a & 0x0F) > 0x09)
                            a += 0x06;
                    }
                    else
                    {
                        if ((f & FLAG_CARRY) != 0) a -= 0x60;
                        if ((f & FLAG_HALFCARRY) != 0) a -= 0x06;
                    }
                    f = (f & (FLAG_SUBTRACT | FLAG_CARRY)) | Zero(a);
                    break;
                case 5: a ^= 0xFF; f |= FLAG_SUBTRACT | FLAG_HALFCARRY; break;
                case 6: f = (f & FLAG_ZERO) | FLAG_CARRY; break;
                default: f = (f & FLAG_ZERO) | ((f & FLAG_CARRY) ^ FLAG_CARRY); break;
            }
            registerA = (byte)a;
            registerF = (byte)f;
        }

        private void ExecuteGroup3(int y, int z, int p, int q)
        {
            switch (z)
            {
                case 0:
                    switch (y)
                    {
                        case 4: Write(0xFF00 | Fetch(), registerA); break;          // LDH (n),A
                        case 5: stackPointer = AddSigned(Fetch()); break;            // ADD SP,e
                        case 6: registerA = Read(0xFF00 | Fetch()); break;           // LDH A,(n)
                        case 7: registerHL = AddSigned(Fetch()); break;              // LD HL,SP+e
                        default: // RET cc
                            if (Condition(y))
                            {
                                Return();
                                cycles += 12;
                            }
                            break;
                    }
                    break;
                case 1:
                    if (q == 0)
                        SetPair(p, POP_Word(), true);
                    else if (p == 0)
                        Return();
                    else if (p == 1)
                    {
                        // RETI enables the interrupts at once, without EI's delay.
                        Return();
                        interruptEnabled = true;
                    }
                    else if (p == 2)
                        pc = registerHL;
                    else
                        stackPointer = registerHL;
                    break;
                case 2:
                    switch (y)
                    {
                        case 4: Write(0xFF00 | (registerBC & 0xFF), registerA); break;   // LD (C),A
                        case 5: Write(FetchWord(), registerA); break;
                        case 6: registerA = Read(0xFF00 | (registerBC & 0xFF)); break;  // LD A,(C)
                        case 7: registerA = Read(FetchWord()); break;
                        default: // JP cc,nn
                            {
                                ushort address = FetchWord();
                                if (Condition(y))
                                {
                                    pc = address;
                                    cycles += 4;
                                }
                                break;
                            }
                    }
                    break;
                case 3:
                    switch (y)
                    {
                        case 0: pc = FetchWord(); break;
                        case 6: interruptEnabled = false; break;
                        case 7: interruptEnabled = true; eiDelay = true; break;
                        default: Hang(); break;
                    }
                    break;
                case 4: // CALL cc,nn
                    if (y >= 4)
                        Hang();
                    else
                    {
                        ushort address = FetchWord();
                        if (Condition(y))
                        {
                            Call(address);
                            cycles += 12;
                        }
                    }
                    break;
                case 5:
                    if (q == 0)
                        PUSH(GetPair(p, true));
                    else if (p == 0)
                        Call(FetchWord());
                    else
                        Hang();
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
        /// An undefined opcode stops the CPU for good: it stays on the opcode and takes no
        /// interrupt.
        /// </summary>
        private void Hang()
        {
            locked = true;
            state = HALT;
            pc = opcodeAddress;
        }

        private void ExecuteCB()
        {
            int op = Fetch();
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            cycles += z != 6 ? 8 : x == 1 ? 12 : 16;
            int v = GetRegister(z);
            switch (x)
            {
                case 0:
                    v = Rotate(y, v);
                    break;
                case 1:
                    // BIT: Z tells the bit is clear; H is set, N cleared, C kept.
                    registerF = (byte)((registerF & FLAG_CARRY) | FLAG_HALFCARRY | ((v & (1 << y)) == 0 ? FLAG_ZERO : 0));
                    return;
                case 2:
                    v &= ~(1 << y);
                    break;
                default:
                    v |= 1 << y;
                    break;
            }
            SetRegister(z, v);
        }

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            if (!base.GetSnapshot(snapshot))
                return false;

            snapshot.Write(registerAF);
            snapshot.Write(registerBC);
            snapshot.Write(registerDE);
            snapshot.Write(registerHL);
            snapshot.Write(stackPointer);
            snapshot.Write(programCounter);
            snapshot.Write(interruptEnabled);
            snapshot.Write(eiDelay);
            snapshot.Write(stopped);
            snapshot.Write(held);
            snapshot.Write(locked);
            snapshot.Write(pendingStateVector);
            return true;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            if (!base.SetSnapshot(snapshot))
                return false;

            registerAF = snapshot.ReadUShort();
            registerBC = snapshot.ReadUShort();
            registerDE = snapshot.ReadUShort();
            registerHL = snapshot.ReadUShort();
            stackPointer = snapshot.ReadUShort();
            programCounter = snapshot.ReadUShort();
            interruptEnabled = snapshot.ReadBoolean();
            eiDelay = snapshot.ReadBoolean();
            stopped = snapshot.ReadBoolean();
            held = snapshot.ReadBoolean();
            locked = snapshot.ReadBoolean();
            pendingStateVector = snapshot.ReadUInt();
            return true;
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return programCounter; }
        public override uint ProgramCounter_Unmasked() { return programCounter; }
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        public override bool Program_InsidePreassembledCode() { return listedLine[programCounter]; }

        /// <summary>
        /// True on CALL, CALL cc and RST, the instructions the debugger can step over.
        /// </summary>
        public override bool Program_OnSubroutine()
        {
            int opcode = memory.ReadByte(programCounter);
            return opcode == 0xCD || (opcode & 0xE7) == 0xC4 || (opcode & 0xC7) == 0xC7;
        }

        public override void ProgramCounter(uint address)
        {
            programCounter = (ushort)address;
        }

        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves PC as it
        /// is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                programCounter = (ushort)Convert.ToInt32(addressStr.Substring(1), 16);
            }
            catch (Exception) { }
        }

        public override string GetActiveProgramLine()
        {
            return "$" + programCounter.ToString("X4");
        }

        /// <summary>
        /// The memory address of an instruction's "($nnnn)" operand, or -1.
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {
            int start = instruction.IndexOf("($");
            if (start == -1 || instruction.IndexOf(')', start) != start + 6)
                return -1;
            try
            {
                return Convert.ToInt32(instruction.Substring(start + 2, 4), 16);
            }
            catch (Exception) { }
            return -1;
        }

        /// <summary>
        /// Fills the fixed layout the debugger shows; rows 6, 9, 15, 19 and 25 are spacers. Status
        /// marks a difference from checkState, which must be a SharpLR35902 when it is not null.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            SharpLR35902 check = (SharpLR35902)checkState;
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + programCounter.ToString("X4");
            StatusWord(dataBlock, 1, "Stack pointer", stackPointer, check?.stackPointer);
            StatusWord(dataBlock, 2, "Register AF", registerAF, check?.registerAF);
            StatusWord(dataBlock, 3, "Register BC", registerBC, check?.registerBC);
            StatusWord(dataBlock, 4, "Register DE", registerDE, check?.registerDE);
            StatusWord(dataBlock, 5, "Register HL", registerHL, check?.registerHL);
            dataBlock[7].Data = "Interrupts";
            dataBlock[7].Value = interruptEnabled ? "EI" : "DI";
            dataBlock[7].Status = check != null && interruptEnabled != check.interruptEnabled;
            dataBlock[8].Data = "State";
            dataBlock[8].Value = locked ? "Hung" : stopped ? "Stopped" : held ? "Held" : state == HALT ? "Halted" : "Running";
            dataBlock[8].Status = check != null && (state != check.state || stopped != check.stopped);

            dataBlock[10].Data = "Flags"; dataBlock[10].Status = true;
            string[] flagNames = { "Zero", "Subtract", "Half carry", "Carry" };
            int[] flagBits = { FLAG_ZERO, FLAG_SUBTRACT, FLAG_HALFCARRY, FLAG_CARRY };
            for (int i = 0; i < flagBits.Length; i++)
            {
                dataBlock[11 + i].Data = flagNames[i];
                dataBlock[11 + i].Value = (registerF & flagBits[i]) != 0 ? "1" : "0";
                dataBlock[11 + i].Status = check != null && (registerF & flagBits[i]) != (check.registerF & flagBits[i]);
            }

            dataBlock[16].Data = "Counters"; dataBlock[16].Status = true;
            dataBlock[17].Data = "Instructions";
            dataBlock[17].Value = totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString();
            dataBlock[17].Status = false;
            dataBlock[18].Data = "CPU cycles";
            dataBlock[18].Value = totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString();
            dataBlock[18].Status = false;

            // The four most recent calls; unused rows are cleared.
            dataBlock[20].Data = "Call stack"; dataBlock[20].Status = true;
            int first = Math.Max(0, callStackFrom.Count - 4);
            for (int i = 0; i < 4; i++)
            {
                bool used = first + i < callStackFrom.Count;
                dataBlock[21 + i].Data = used ? "$" + callStackFrom[first + i].ToString("X4") + "        ->" : null;
                dataBlock[21 + i].Value = used ? "$" + callStackTo[first + i].ToString("X4") : null;
                dataBlock[21 + i].Status = false;
            }

            dataBlock[26].Data = "Watches"; dataBlock[26].Value = ""; dataBlock[26].Status = true;
            for (int i = 0; i < watches.Length; i++)
            {
                // -1 is an empty slot; otherwise the little-endian word at the address is shown.
                dataBlock[27 + i].Data = watches[i] == -1 ? "----------" : watches[i].ToString("X4");
                dataBlock[27 + i].Value = watches[i] == -1 ? "--------" : memory.ReadWord((int)(ushort)watches[i]).ToString("X4");
                dataBlock[27 + i].Status = watches[i] != -1 && checkState != null && memory.ReadWord((int)(ushort)watches[i]) != checkState.memory.ReadWord((int)(ushort)watches[i]);
            }
            return true;
        }

        private static void StatusWord(List<DataValue> dataBlock, int row, string name, ushort value, ushort? check)
        {
            dataBlock[row].Data = name;
            dataBlock[row].Value = "$" + value.ToString("X4");
            dataBlock[row].Status = check != null && check != value;
        }

        ////////////////////////
        // Methods for disassembling

        protected override void Preassemble()
        {
            Array.Clear(listedLine, 0, listedLine.Length);
            markedLocation = -1;
        }

        /// <summary>
        /// Lists one instruction at disassemblerProgramCounter: Location "$nnnn", the instruction
        /// with "$" hex operands (memory and LDH ones as "($nnnn)"), its bytes as comment and its
        /// clock cycles ("taken/not taken" for conditional ones). The interrupt vectors and the
        /// cartridge entry at 0100h get a header line first. An instruction that would run over the
        /// current PC is cut to a one-byte "DB", so the PC always starts a line.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine line = new ProgramLine();
            uint address = disassemblerProgramCounter & 0xFFFF;

            string header = address == 0x0100 ? "ENTRY" : address >= INTERRUPT_VECTORS && address <= 0x60 && (address & 7) == 0 ? INTERRUPT_NAMES[(address - INTERRUPT_VECTORS) / 8] : null;
            if (header != null && markedLocation != address)
            {
                line.Location = "#####";
                line.Instruction = header;
                line.Comment = "";
                line.Time = "";
                markedLocation = (int)address;
                return line;
            }

            line.Location = "$" + address.ToString("X4");
            string time;
            string instruction = DecodeInstruction(address, out time);
            if (programCounter > address && programCounter < address + listLength)
            {
                listLength = 1;
                instruction = "DB $" + memory.ReadByte(address).ToString("X2");
                time = "";
            }

            StringBuilder bytes = new StringBuilder();
            for (int i = 0; i < listLength; i++)
                bytes.Append(memory.ReadByte((address + (uint)i) & 0xFFFF).ToString("X2")).Append(i < listLength - 1 ? " " : "");
            line.Instruction = instruction;
            line.Comment = bytes.ToString();
            line.Time = time;
            listedLine[address] = true;
            disassemblerProgramCounter += (uint)listLength;
            return line;
        }

        private byte ListByte()
        {
            return memory.ReadByte((listAddress + (uint)listLength++) & 0xFFFF);
        }

        private string ListWord()
        {
            int low = ListByte();
            return "$" + (low | (ListByte() << 8)).ToString("X4");
        }

        private string ListImmediate()
        {
            return "$" + ListByte().ToString("X2");
        }

        private string ListSigned()
        {
            int e = (sbyte)ListByte();
            return (e < 0 ? "-$" : "+$") + Math.Abs(e).ToString("X2");
        }

        private string ListRelative()
        {
            int distance = (sbyte)ListByte();
            return "$" + ((listAddress + listLength + distance) & 0xFFFF).ToString("X4");
        }

        private string DecodeInstruction(uint address, out string time)
        {
            listAddress = address;
            listLength = 0;
            int op = ListByte();
            if (op == 0xCB)
            {
                int cb = ListByte();
                int x = cb >> 6, b = (cb >> 3) & 7, r = cb & 7;
                time = (r != 6 ? 8 : x == 1 ? 12 : 16).ToString();
                switch (x)
                {
                    case 0: return ROTATE_NAMES[b] + REGISTER_NAMES[r];
                    case 1: return "BIT " + b + "," + REGISTER_NAMES[r];
                    case 2: return "RES " + b + "," + REGISTER_NAMES[r];
                    default: return "SET " + b + "," + REGISTER_NAMES[r];
                }
            }

            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1, states = CYCLES[op];
            time = states.ToString();
            switch (op >> 6)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            switch (y)
                            {
                                case 0: return "NOP";
                                case 1: return "LD (" + ListWord() + "),SP";
                                case 2: ListByte(); return "STOP";
                                case 3: return "JR " + ListRelative();
                                default:
                                    time = (states + 4) + "/" + states;
                                    return "JR " + CONDITION_NAMES[y - 4] + "," + ListRelative();
                            }
                        case 1: return q == 0 ? "LD " + PAIR_NAMES[p] + "," + ListWord() : "ADD HL," + PAIR_NAMES[p];
                        case 2: return q == 0 ? "LD " + INDIRECT_NAMES[y] + ",A" : "LD A," + INDIRECT_NAMES[y];
                        case 3: return (q == 0 ? "INC " : "DEC ") + PAIR_NAMES[p];
                        case 4: return "INC " + REGISTER_NAMES[y];
                        case 5: return "DEC " + REGISTER_NAMES[y];
                        case 6: return "LD " + REGISTER_NAMES[y] + "," + ListImmediate();
                        default: return ACCUMULATOR_NAMES[y];
                    }
                case 1:
                    return op == 0x76 ? "HALT" : "LD " + REGISTER_NAMES[y] + "," + REGISTER_NAMES[z];
                case 2:
                    return ALU_NAMES[y] + REGISTER_NAMES[z];
            }

            switch (z)
            {
                case 0:
                    switch (y)
                    {
                        case 4: return "LDH ($FF" + ListByte().ToString("X2") + "),A";
                        case 5: return "ADD SP," + ListSigned();
                        case 6: return "LDH A,($FF" + ListByte().ToString("X2") + ")";
                        case 7: return "LD HL,SP" + ListSigned();
                        default:
                            time = (states + 12) + "/" + states;
                            return "RET " + CONDITION_NAMES[y];
                    }
                case 1:
                    if (q == 0) return "POP " + PAIR_NAMES_AF[p];
                    return p == 0 ? "RET" : p == 1 ? "RETI" : p == 2 ? "JP (HL)" : "LD SP,HL";
                case 2:
                    switch (y)
                    {
                        case 4: return "LD (C),A";
                        case 5: return "LD (" + ListWord() + "),A";
                        case 6: return "LD A,(C)";
                        case 7: return "LD A,(" + ListWord() + ")";
                        default:
                            time = (states + 4) + "/" + states;
                            return "JP " + CONDITION_NAMES[y] + "," + ListWord();
                    }
                case 3:
                    return y == 0 ? "JP " + ListWord() : y == 6 ? "DI" : y == 7 ? "EI" : "DB $" + op.ToString("X2");
                case 4:
                    if (y >= 4) return "DB $" + op.ToString("X2");
                    time = (states + 12) + "/" + states;
                    return "CALL " + CONDITION_NAMES[y] + "," + ListWord();
                case 5:
                    if (q == 0) return "PUSH " + PAIR_NAMES_AF[p];
                    return p == 0 ? "CALL " + ListWord() : "DB $" + op.ToString("X2");
                case 6:
                    return ALU_NAMES[y] + ListImmediate();
                default:
                    return "RST $" + (y * 8).ToString("X2");
            }
        }
    }
}
