using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Toshiba TLCS-900/H core, the NeoGeo Pocket's main CPU. Each Run call performs one step: an
    /// instruction (one iteration of a repeated block instruction), a reset or one halted pause;
    /// cyclesSpent holds its clocks plus those of any interrupt entered since the last step. The
    /// 24-bit address space goes through the mapped Memory calls, little-endian, so the device sees
    /// every read and write. Interrupts come from the peripherals as ChangeState(INTERRUPT, level,
    /// vector): a level at or above the mask IFF is entered at once, and the handler's address is
    /// the long word stored at the vector address. The four micro-DMA channels are register sets
    /// that LDC loads and that the peripherals step when their start vector fires.
    /// </summary>
    public partial class TLCS_900H : CPU
    {
        public static class State
        {
            public enum StateType : uint
            {
                INTERRUPT = IRQ_MASKABLE
            }
        }

        /// <summary>
        /// One micro-DMA channel (control registers DMASn, DMADn, DMACn, DMAMn). Mode bits 4-2 pick
        /// how the addresses move and bits 1-0 the unit (byte, word, long); the counter counts the
        /// transfers left. The peripherals hold the same objects, so both see one set.
        /// </summary>
        public class DMA
        {
            public uint source;
            public uint destination;
            public ushort counter;
            public byte mode;
        }

        // Operand sizes
        private const int BYTE = 0;
        private const int WORD = 1;
        private const int LONG = 2;

        // Flag bits of F
        private const int FLAG_C = 0x01;
        private const int FLAG_N = 0x02;
        private const int FLAG_V = 0x04;
        private const int FLAG_H = 0x10;
        private const int FLAG_Z = 0x40;
        private const int FLAG_S = 0x80;

        // ALU operations, in the order of the opcode fields
        private const int ADD = 0, ADC = 1, SUB = 2, SBC = 3, AND = 4, XOR = 5, OR = 6, CP = 7;

        private const uint ADDRESS_MASK = 0xFFFFFF;
        /// <summary>
        /// The vector table: reset and SWI 0 at the first entry, SWI n at 4 * n.
        /// </summary>
        private const uint VECTOR_TABLE = 0xFFFF00;
        private const int SWI_ILLEGAL = 2;
        private const int SWI_SYSTEM_CALL = 1;
        private const int XIX = 16, XIY = 17, XIZ = 18, XSP = 19;

        // Clocks of the steps that are not instructions
        private const int INTERRUPT_CYCLES = 36;
        private const int HALT_CYCLES = 8;
        private const int RESET_CYCLES = 8;

        public DMA[] dmaRegister = { new DMA(), new DMA(), new DMA(), new DMA() };

        /// <summary>
        /// XWA, XBC, XDE and XHL of the four banks (bank * 4 + n), then XIX, XIY, XIZ and XSP.
        /// </summary>
        private uint[] register = new uint[20];
        public uint programCounter;
        internal byte registerF;
        private byte registerF_;
        /// <summary>
        /// IFF2-0: interrupts below this level wait.
        /// </summary>
        private int interruptMask;
        /// <summary>
        /// RFP, the register bank in use.
        /// </summary>
        private int registerBank;
        /// <summary>
        /// INTNEST: interrupts entered and not yet left by RETI.
        /// </summary>
        private ushort interruptNesting;

        /// <summary>
        /// The program's start address; the listing marks it.
        /// </summary>
        public uint initialProgramCounter;
        /// <summary>
        /// SWI 1 carries out the system ROM's flash calls itself (number in RW3): FLASHWRITE,
        /// FLASHALLERS and FLASHERS, which the memory cannot take as command sequences.
        /// </summary>
        public bool enableSystemCalls;

        private uint opcodeAddress;
        private int cycles;
        private int interruptCycles;

        public TLCS_900H(Device device)
            : base(device)
        {
            callStackFrom.Add(0);
            callStackTo.Add(0);
            Reset();
        }

        public uint registerXSP
        {
            get { return register[XSP]; }
            set { register[XSP] = value; }
        }

        /// <summary>
        /// RA3, where the system calls return their result.
        /// </summary>
        public byte registerA3
        {
            get { return (byte)register[12]; }
            set { register[12] = (register[12] & 0xFFFFFF00) | value; }
        }

        private ushort StatusRegister
        {
            get { return (ushort)(0x8800 | (interruptMask << 12) | (registerBank << 8) | registerF); }
            set
            {
                interruptMask = (value >> 12) & 7;
                registerBank = (value >> 8) & 3;
                registerF = (byte)value;
            }
        }

        /// <summary>
        /// SR = F800: system mode, mask 7, bank 0; XSP = 100; PC from the reset vector.
        /// </summary>
        private void Reset()
        {
            pendingState = NONE;
            state = RUN;
            StatusRegister = 0xF800;
            register[XSP] = 0x100;
            interruptNesting = 0;
            programCounter = memory.ReadDoubleWord(VECTOR_TABLE) & ADDRESS_MASK;
            callStackFrom.RemoveRange(1, callStackFrom.Count - 1);
            callStackTo.RemoveRange(1, callStackTo.Count - 1);
        }

        ////////////////////////
        // States

        /// <summary>
        /// An interrupt is taken when its level is not 0 and not below the mask; level 7 always is.
        /// </summary>
        public override bool IsStateAvailable(uint state, uint level)
        {
            return state == (uint)State.StateType.INTERRUPT && level != 0 && level >= interruptMask;
        }

        /// <summary>
        /// Only a reset is kept for the next step.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if (newState != RESET)
                return false;
            pendingState |= RESET;
            return true;
        }

        /// <summary>
        /// Enters an interrupt of the given level at once (false if the mask refuses it): PC and
        /// SR are pushed, the mask rises to level + 1 (7 stays 7), INTNEST counts it, a HALT ends,
        /// and execution goes on at the long word stored at vector.
        /// </summary>
        public override bool ChangeState(uint newState, uint level, uint vector)
        {
            if (!IsStateAvailable(newState, level))
                return false;
            uint from = programCounter;
            Push(programCounter, LONG);
            Push(StatusRegister, WORD);
            interruptMask = level >= 7 ? 7 : (int)level + 1;
            interruptNesting++;
            programCounter = Read(vector, LONG) & ADDRESS_MASK;
            AddCallStack(from, programCounter);
            state = RUN;
            interruptCycles += INTERRUPT_CYCLES;
            return true;
        }

        public override bool Run()
        {
            cycles = 0;
            if ((pendingState & RESET) != 0)
            {
                Reset();
                cycles = RESET_CYCLES;
            }
            else if (state == HALT)
                cycles = HALT_CYCLES;
            else
            {
                Execute();
                totalInstructionsExecuted++;
            }
            cyclesSpent = cycles + interruptCycles;
            interruptCycles = 0;
            totalCyclesSpent += cyclesSpent;
            return true;
        }


        ////////////////////////
        // Registers

        /// <summary>
        /// The register of a full register code: 00-3F bank 0-3, D0-DF the previous bank, E0-EF
        /// the current one, F0-FF XIX, XIY, XIZ and XSP. Within a bank the four bytes of XWA come
        /// first (A, W, QA, QW), then XBC (C, B, ...), XDE and XHL.
        /// </summary>
        private int RegisterIndex(int code)
        {
            if (code >= 0xF0)
                return 16 + ((code >> 2) & 3);
            int bank = code >= 0xE0 ? registerBank : code >= 0xD0 ? (registerBank - 1) & 3 : (code >> 4) & 3;
            return bank * 4 + ((code >> 2) & 3);
        }

        internal uint GetRegister(int code, int size)
        {
            uint value = register[RegisterIndex(code)];
            if (size == BYTE)
                return (value >> ((code & 3) * 8)) & 0xFF;
            if (size == WORD)
                return (value >> ((code & 2) * 8)) & 0xFFFF;
            return value;
        }

        private void SetRegister(int code, int size, uint value)
        {
            int index = RegisterIndex(code);
            if (size == LONG)
                register[index] = value;
            else
            {
                int shift = size == BYTE ? (code & 3) * 8 : (code & 2) * 8;
                uint mask = Mask(size) << shift;
                register[index] = (register[index] & ~mask) | ((value << shift) & mask);
            }
        }

        /// <summary>
        /// The full code of a 3-bit register field: W, A, B, C, D, E, H, L for bytes; WA, BC, DE,
        /// HL, IX, IY, IZ, SP (or their 32-bit forms) otherwise.
        /// </summary>
        private static int RegisterCode(int r, int size)
        {
            return size == BYTE ? 0xE0 + ((r >> 1) << 2) + ((r & 1) ^ 1) : 0xE0 + (r << 2);
        }

        private uint GetRegister3(int r, int size)
        {
            return GetRegister(RegisterCode(r, size), size);
        }

        private void SetRegister3(int r, int size, uint value)
        {
            SetRegister(RegisterCode(r, size), size, value);
        }

        private static uint Mask(int size)
        {
            return size == BYTE ? 0xFFu : size == WORD ? 0xFFFFu : 0xFFFFFFFFu;
        }

        private static uint SignBit(int size)
        {
            return size == BYTE ? 0x80u : size == WORD ? 0x8000u : 0x80000000u;
        }

        private static uint Bytes(int size)
        {
            return 1u << size;
        }

        private static long SignExtend(uint value, int size)
        {
            return size == BYTE ? (sbyte)value : size == WORD ? (short)value : (int)value;
        }

        ////////////////////////
        // Memory

        private uint Read(uint address, int size)
        {
            address &= ADDRESS_MASK;
            if (size == BYTE)
                return memory.ReadByte_Mapped(address);
            if (size == WORD)
                return memory.ReadWord_Mapped(address);
            return memory.ReadDoubleWord_Mapped(address);
        }

        private void Write(uint address, int size, uint value)
        {
            address &= ADDRESS_MASK;
            for (uint i = 0; i < Bytes(size); i++)
                memory.WriteByte_Mapped((address + i) & ADDRESS_MASK, (byte)(value >> (int)(i * 8)));
        }

        private byte Fetch()
        {
            byte value = memory.ReadByte_Mapped(programCounter);
            programCounter = (programCounter + 1) & ADDRESS_MASK;
            return value;
        }

        private uint Fetch(int size)
        {
            uint value = 0;
            for (int i = 0; i < (1 << size); i++)
                value |= (uint)Fetch() << (i * 8);
            return value;
        }

        private uint Fetch24()
        {
            return Fetch(WORD) | ((uint)Fetch() << 16);
        }

        private void Push(uint value, int size)
        {
            register[XSP] -= Bytes(size);
            Write(register[XSP], size, value);
        }

        private uint Pop(int size)
        {
            uint value = Read(register[XSP], size);
            register[XSP] += Bytes(size);
            return value;
        }

        ////////////////////////
        // Flags

        private bool Flag(int flag)
        {
            return (registerF & flag) != 0;
        }

        private void SetFlag(int flag, bool on)
        {
            registerF = (byte)(on ? registerF | flag : registerF & ~flag);
        }

        private static bool EvenParity(uint value)
        {
            return (BitOperations.PopCount(value) & 1) == 0;
        }

        /// <summary>
        /// Sign and zero of a result, the other flags as given.
        /// </summary>
        private void SetFlags(uint value, int size, int others)
        {
            value &= Mask(size);
            registerF = (byte)(others | (value == 0 ? FLAG_Z : 0) | ((value & SignBit(size)) != 0 ? FLAG_S : 0));
        }

        /// <summary>
        /// The condition codes: F, LT, LE, ULE, OV, MI, Z, C; the upper eight are their opposites
        /// (T, GE, GT, UGT, NOV, PL, NZ, NC).
        /// </summary>
        private bool Condition(int cc)
        {
            bool s = Flag(FLAG_S), v = Flag(FLAG_V), result;
            switch (cc & 7)
            {
                case 0: result = false; break;
                case 1: result = s ^ v; break;
                case 2: result = (s ^ v) || Flag(FLAG_Z); break;
                case 3: result = Flag(FLAG_C) || Flag(FLAG_Z); break;
                case 4: result = v; break;
                case 5: result = s; break;
                case 6: result = Flag(FLAG_Z); break;
                default: result = Flag(FLAG_C); break;
            }
            return (cc & 8) != 0 ? !result : result;
        }

        ////////////////////////
        // Top level

        private void Execute()
        {
            opcodeAddress = programCounter;
            int op = Fetch();
            if (op >= 0x80)
            {
                ExecutePrefixed(op);
                return;
            }
            int r = op & 7;
            switch (op)
            {
                case 0x00: cycles = 2; break;                                           // NOP
                case 0x02: Push(StatusRegister, WORD); cycles = 6; break;               // PUSH SR
                case 0x03: StatusRegister = (ushort)Pop(WORD); cycles = 8; break;       // POP SR
                case 0x05: state = HALT; cycles = 12; break;                            // HALT
                case 0x06: interruptMask = Fetch() & 7; cycles = 6; break;              // EI n (DI = EI 7)
                case 0x07:                                                              // RETI
                    StatusRegister = (ushort)Pop(WORD);
                    programCounter = Pop(LONG) & ADDRESS_MASK;
                    interruptNesting--;
                    RemoveCallStack();
                    device.Check_InterruptReturn(programCounter);
                    cycles = 24;
                    break;
                case 0x08: { uint address = Fetch(); Write(address, BYTE, Fetch()); cycles = 10; break; }      // LD (n),#
                case 0x09: Push(Fetch(), BYTE); cycles = 8; break;                                              // PUSH #
                case 0x0A: { uint address = Fetch(); Write(address, WORD, Fetch(WORD)); cycles = 12; break; }   // LDW (n),##
                case 0x0B: Push(Fetch(WORD), WORD); cycles = 10; break;                                         // PUSHW ##
                case 0x0C: registerBank = (registerBank + 1) & 3; cycles = 4; break;    // INCF
                case 0x0D: registerBank = (registerBank - 1) & 3; cycles = 4; break;    // DECF
                case 0x0E: Return(); cycles = 18; break;                                // RET
                case 0x0F: { uint skip = Fetch(WORD); Return(); register[XSP] += (uint)(short)skip; cycles = 18; break; } // RETD d16
                case 0x10: registerF = (byte)(registerF & ~(FLAG_C | FLAG_H | FLAG_N)); cycles = 2; break;       // RCF
                case 0x11: registerF = (byte)((registerF & ~(FLAG_H | FLAG_N)) | FLAG_C); cycles = 2; break;     // SCF
                case 0x12:                                                                                       // CCF
                    registerF = (byte)(((registerF & ~(FLAG_H | FLAG_N)) ^ FLAG_C) | ((registerF & FLAG_C) != 0 ? FLAG_H : 0));
                    cycles = 2;
                    break;
                case 0x13: registerF = (byte)((registerF & ~(FLAG_C | FLAG_N)) | (Flag(FLAG_Z) ? 0 : FLAG_C)); cycles = 2; break; // ZCF
                case 0x14: Push(GetRegister3(1, BYTE), BYTE); cycles = 6; break;         // PUSH A
                case 0x15: SetRegister3(1, BYTE, Pop(BYTE)); cycles = 8; break;          // POP A
                case 0x16: { byte f = registerF; registerF = registerF_; registerF_ = f; cycles = 2; break; }   // EX F,F'
                case 0x17: registerBank = Fetch() & 3; cycles = 4; break;               // LDF #
                case 0x18: Push(registerF, BYTE); cycles = 6; break;                    // PUSH F
                case 0x19: registerF = (byte)Pop(BYTE); cycles = 8; break;              // POP F
                case 0x1A: programCounter = Fetch(WORD); cycles = 8; break;             // JP #16
                case 0x1B: programCounter = Fetch24(); cycles = 10; break;              // JP #24
                case 0x1C: Call(Fetch(WORD)); break;                                     // CALL #16
                case 0x1D: Call(Fetch24()); break;                                       // CALL #24
                case 0x1E: { uint d = Fetch(WORD); Call((uint)(programCounter + (short)d) & ADDRESS_MASK); break; } // CALR
                default:
                    switch (op >> 3)
                    {
                        case 4: SetRegister3(r, BYTE, Fetch()); cycles = 4; break;              // LD R,#8
                        case 5: Push(GetRegister3(r, WORD), WORD); cycles = 6; break;           // PUSH RR
                        case 6: SetRegister3(r, WORD, Fetch(WORD)); cycles = 6; break;          // LD RR,#16
                        case 7: Push(GetRegister3(r, LONG), LONG); cycles = 8; break;           // PUSH XRR
                        case 8: SetRegister3(r, LONG, Fetch(LONG)); cycles = 10; break;         // LD XRR,#32
                        case 9: SetRegister3(r, WORD, Pop(WORD)); cycles = 8; break;            // POP RR
                        case 11: SetRegister3(r, LONG, Pop(LONG)); cycles = 10; break;          // POP XRR
                        case 12:
                        case 13:                                                                // JR cc,d8
                            {
                                uint d = (uint)(sbyte)Fetch();
                                Jump(op & 0x0F, (programCounter + d) & ADDRESS_MASK, 8, 4);
                                break;
                            }
                        case 14:
                        case 15:                                                                // JRL cc,d16
                            {
                                uint d = (uint)(short)Fetch(WORD);
                                Jump(op & 0x0F, (programCounter + d) & ADDRESS_MASK, 8, 4);
                                break;
                            }
                        default:
                            Illegal();
                            break;
                    }
                    break;
            }
        }

        private void ExecutePrefixed(int op)
        {
            if (op == 0xF7)
            {
                // LDX (n),#: F7 00 n 00 # 00
                Fetch();
                uint address = Fetch();
                Fetch();
                byte value = Fetch();
                Fetch();
                Write(address, BYTE, value);
                cycles = 12;
                return;
            }
            if (op >= 0xF8)
            {
                SoftwareInterrupt(op & 7);
                return;
            }
            int group = op >> 4, low = op & 0x0F;
            if (op < 0xC0)
            {
                // 80-BF: (XRR) and (XRR+d8), source of byte, word or long, or destination
                int size = group == 0x8 ? BYTE : group == 0x9 ? WORD : group == 0xA ? LONG : -1;
                uint address = GetRegister3(low & 7, LONG);
                int extra = 0;
                if ((low & 8) != 0)
                {
                    address += (uint)(sbyte)Fetch();
                    extra = 2;
                }
                if (size < 0)
                    ExecuteDestination(address & ADDRESS_MASK, extra);
                else
                    ExecuteSource(size, address & ADDRESS_MASK, extra, (low & 8) == 0 ? low & 7 : -1);
                return;
            }
            int kind = group - 0xC;                     // 0 byte, 1 word, 2 long, 3 destination
            if (low >= 8)
            {
                if (kind == 3)
                    Illegal();
                else
                    ExecuteRegister(kind, RegisterCode(low & 7, kind), RegisterCode(low & 7, WORD));
                return;
            }
            if (low == 7)
            {
                if (kind == 3)
                    Illegal();
                else
                {
                    int code = Fetch();
                    ExecuteRegister(kind, code, kind == BYTE ? code & ~1 : code & ~3);
                }
                return;
            }
            if (low == 6)
            {
                Illegal();
                return;
            }
            int addressCycles;
            uint effective;
            if (low == 3 && kind == 3 && memory.ReadByte(programCounter) == 0x13)
            {
                // LDAR R,$+4+d16: F3 13 d16 20+R / 30+R
                Fetch();
                uint d = Fetch(WORD);
                uint target = (programCounter + (uint)(short)d) & ADDRESS_MASK;
                int next = Fetch();
                if ((next & 0xF0) == 0x20)
                    SetRegister3(next & 7, WORD, target);
                else if ((next & 0xF0) == 0x30)
                    SetRegister3(next & 7, LONG, target);
                else
                    Illegal();
                cycles = 10;
                return;
            }
            effective = EffectiveAddress(low, out addressCycles);
            if (kind == 3)
                ExecuteDestination(effective, addressCycles);
            else
                ExecuteSource(kind, effective, addressCycles, -1);
        }

        /// <summary>
        /// The address of the memory forms x0-x5 (after C0, D0, E0, F0): (#8), (#16), (#24), then a
        /// mode byte for (r32), (r32+d16), (r32+r8), (r32+r16), (-r32) and (r32+). The last two step
        /// by 1, 2 or 4 as the mode byte's low bits say.
        /// </summary>
        private uint EffectiveAddress(int form, out int extra)
        {
            uint address;
            switch (form)
            {
                case 0: extra = 2; return Fetch();
                case 1: extra = 4; return Fetch(WORD);
                case 2: extra = 6; return Fetch24();
                case 3:
                    {
                        int mode = Fetch();
                        switch (mode & 3)
                        {
                            case 0:
                                extra = 2;
                                return GetRegister(mode, LONG) & ADDRESS_MASK;
                            case 1:
                                extra = 6;
                                address = GetRegister(mode & 0xFC, LONG);
                                return (address + (uint)(short)Fetch(WORD)) & ADDRESS_MASK;
                            default:
                                {
                                    extra = 6;
                                    int baseCode = Fetch(), indexCode = Fetch();
                                    address = GetRegister(baseCode, LONG);
                                    if (mode == 0x03)
                                        address += (uint)(sbyte)GetRegister(indexCode, BYTE);
                                    else
                                        address += (uint)(short)GetRegister(indexCode, WORD);
                                    return address & ADDRESS_MASK;
                                }
                        }
                    }
                default:
                    {
                        int mode = Fetch();
                        int code = mode & 0xFC;
                        uint step = 1u << (mode & 3);
                        extra = 2;
                        address = GetRegister(code, LONG);
                        if (form == 4)
                        {
                            address -= step;
                            SetRegister(code, LONG, address);
                            return address & ADDRESS_MASK;
                        }
                        SetRegister(code, LONG, address + step);
                        return address & ADDRESS_MASK;
                    }
            }
        }

        private void Jump(int cc, uint target, int taken, int notTaken)
        {
            if (Condition(cc))
            {
                programCounter = target;
                cycles += taken;
            }
            else
                cycles += notTaken;
        }

        /// <summary>
        /// CALL, which the device may take over (Check_SubroutineCall): a positive answer means it
        /// did the routine's work itself, so execution goes on after the CALL; a negative answer
        /// repeats the CALL on the next step.
        /// </summary>
        private void Call(uint target)
        {
            int answer = device.Check_SubroutineCall(target);
            if (answer > 0)
            {
                cycles += 18 + answer;
                return;
            }
            if (answer < 0)
            {
                programCounter = opcodeAddress;
                cycles += 2;
                return;
            }
            AddCallStack(opcodeAddress, target);
            Push(programCounter, LONG);
            programCounter = target & ADDRESS_MASK;
            cycles += 18;
        }

        private void Return()
        {
            programCounter = Pop(LONG) & ADDRESS_MASK;
            RemoveCallStack();
            device.Check_SubroutineReturn(programCounter);
        }

        /// <summary>
        /// SWI n pushes PC and SR and goes on at the long word of vector n; an undefined opcode
        /// does SWI 2. SWI 1 with enableSystemCalls carries out the flash calls.
        /// </summary>
        private void SoftwareInterrupt(int n)
        {
            cycles += 32;
            if (n == SWI_SYSTEM_CALL && enableSystemCalls && SystemCall())
                return;
            uint from = opcodeAddress;
            Push(programCounter, LONG);
            Push(StatusRegister, WORD);
            programCounter = Read(VECTOR_TABLE + (uint)n * 4, LONG) & ADDRESS_MASK;
            AddCallStack(from, programCounter);
        }

        private void Illegal()
        {
            SoftwareInterrupt(SWI_ILLEGAL);
        }

        /// <summary>
        /// The system ROM's flash calls, numbered in RW3: 6 FLASHWRITE copies RBC3 blocks of 256
        /// bytes from XHL3 to offset XDE3 of bank RA3 (0 at 200000, 1 at 800000), 7 FLASHALLERS
        /// and 8 FLASHERS (block RB3) fill with FF. Writes go through the mapped path, so only cells
        /// the device made writable change. RA3 returns 0 (success). Other calls are not taken.
        /// </summary>
        private bool SystemCall()
        {
            const int RA3 = 0x30, RW3 = 0x31, RB3 = 0x35, RBC3 = 0x34, XDE3 = 0x38, XHL3 = 0x3C;
            uint bank = GetRegister(RA3, BYTE) == 0 ? 0x200000u : 0x800000u;
            uint start, amount;
            switch (GetRegister(RW3, BYTE))
            {
                case 6:
                    amount = GetRegister(RBC3, WORD) * 256;
                    uint from = GetRegister(XHL3, LONG), to = bank + GetRegister(XDE3, LONG);
                    for (uint i = 0; i < amount; i++)
                        memory.WriteByte_Mapped((to + i) & ADDRESS_MASK, memory.ReadByte_Mapped((from + i) & ADDRESS_MASK));
                    break;
                case 7:
                    Erase(bank, 0x200000);
                    break;
                case 8:
                    // Blocks of 64 KiB, the last 64 KiB split into 32, 8, 8 and 16 KiB
                    uint block = GetRegister(RB3, BYTE);
                    if (block < 31) { start = block * 0x10000; amount = 0x10000; }
                    else if (block == 31) { start = 0x1F0000; amount = 0x8000; }
                    else if (block == 32) { start = 0x1F8000; amount = 0x2000; }
                    else if (block == 33) { start = 0x1FA000; amount = 0x2000; }
                    else { start = 0x1FC000; amount = 0x4000; }
                    Erase(bank + start, amount);
                    break;
                default:
                    return false;
            }
            SetRegister(RA3, BYTE, 0);
            return true;
        }

        private void Erase(uint start, uint amount)
        {
            for (uint i = 0; i < amount; i++)
                memory.WriteByte_Mapped((start + i) & ADDRESS_MASK, 0xFF);
        }
    }
}
