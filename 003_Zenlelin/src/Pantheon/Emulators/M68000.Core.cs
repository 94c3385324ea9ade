using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Motorola 68000 core: the registers, the fetch and dispatch around the Execute_* methods,
    /// exception processing and the disassembler's helpers. Each Run call performs one step: an
    /// instruction, a reset, an interrupt entry or one idle pause while stopped or halted;
    /// cyclesSpent holds its clocks. While an instruction executes, programCounter has moved past
    /// its opcode word and each operand read moves it past that operand's extension words. Reset
    /// loads the supervisor stack pointer from address 0 and PC from address 4 with SR 2700. The
    /// machine raises interrupts as ChangeState(IRQ_MASKABLE, level): a level above the SR mask
    /// (level 7 always) is kept and entered before the next instruction through its autovector,
    /// the long word at 0x60 + 4 * level.
    /// </summary>
    public partial class M68000
    {
        /// <summary>
        /// RUNNING executes; STOPPED is the STOP instruction's wait for an interrupt; HALTED is a
        /// held bus (the machine's DMA), left only when the machine asks for RUNNING again.
        /// </summary>
        public const uint STATE_RUNNING = RUN;
        public const uint STATE_STOPPED = HALT;
        public const uint STATE_HALTED = FROZEN;

        public const int ADDR_REG_PREDECREMENT = 32; // -(An)
        public const int ADDR_REG_WITHINDEX = 48; // d8(An,Xn)
        public const int IMMEDIATE = 60; // #data

        // Exception vector addresses
        private const uint ADDRESS_ERROR = 0x0C;
        private const uint DIVIDE_BY_ZERO = 0x14;
        private const uint PRIVILEGE_VIOLATION = 0x20;
        private const uint AUTOVECTOR = 0x60;
        private const uint TRAP00_EXCEPTION = 0x80;
        private const uint TRAP08_EXCEPTION = 0xA0;
        private const uint TRAP15_EXCEPTION = 0xBC;

        private const int RESET_CYCLES = 40;
        private const int ADDRESS_ERROR_CYCLES = 50;
        private const int IDLE_CYCLES = 4;

        /// <summary>
        /// The bits an operand of each size (indexed by Size) occupies, and the register bits it
        /// leaves alone.
        /// </summary>
        private static readonly uint[] VALUE_SIZE_MASK = { 0, 0xFF, 0xFFFF, 0, 0xFFFFFFFF };
        private static readonly uint[] DATA_SIZE_MASK = { 0xFFFFFFFF, 0xFFFFFF00, 0xFFFF0000, 0xFFFFFFFF, 0 };

        private static readonly string[] CONDITION_NAMES = { "T", "F", "HI", "LS", "CC", "CS", "NE", "EQ", "VC", "VS", "PL", "MI", "GE", "LT", "GT", "LE" };
        private static readonly string[] CONDITION_DESCRIPTIONS =
        {
            "always", "never", "higher", "lower or same", "carry clear", "carry set", "not equal", "equal",
            "overflow clear", "overflow set", "plus", "minus", "greater or equal", "less than", "greater than", "less or equal"
        };

        /// <summary>
        /// By Instruction, in the order of the enum.
        /// </summary>
        private static readonly string[] INSTRUCTION_DESCRIPTIONS =
        {
            "Illegal instruction", "Add decimal with extend", "Add", "Add address", "Add quick", "Add with extend", "Logical AND",
            "Arithmetic shift left", "Arithmetic shift right", "Test a bit and change", "Test a bit and clear", "Test a bit and set",
            "Test a bit", "Branch", "Branch to subroutine", "Check register against bounds", "Clear an operand", "Compare",
            "Compare address", "Compare memory", "Test condition, decrement and branch", "Signed divide", "Unsigned divide",
            "Exclusive OR", "Exchange registers", "Sign extend", "Jump", "Jump to subroutine", "Load effective address",
            "Link and allocate", "Unlink", "Logical shift left", "Logical shift right", "Move data", "Move multiple registers",
            "Move peripheral data", "Move quick", "Move user stack pointer", "Signed multiply", "Unsigned multiply",
            "Negate decimal with extend", "Negate", "Negate with extend", "No operation", "Logical complement",
            "Push effective address", "Inclusive OR", "Reset external devices", "Rotate left", "Rotate right",
            "Rotate left with extend", "Rotate right with extend", "Return from exception", "Return and restore condition codes",
            "Return from subroutine", "Subtract decimal with extend", "Subtract", "Subtract address", "Subtract quick",
            "Subtract with extend", "Swap register halves", "Load status register and stop", "Set according to condition",
            "Test and set an operand", "Test an operand", "Trap", "Trap on overflow"
        };

        // Timing fixes that the machines switch on per title
        /// <summary>
        /// Clocks an interrupt entry takes.
        /// </summary>
        public int IRQ_CYCLES = 44;
        /// <summary>
        /// Extra clocks added to every MOVE.
        /// </summary>
        public int MOVEAddCycles = 0;
        /// <summary>
        /// DBcc takes 12 clocks when it branches and 10 when it ends the loop or its condition
        /// holds, instead of 10, 14 and 12.
        /// </summary>
        public bool FixedCycles = false;
        /// <summary>
        /// A long written through -(An) reaches the machine's ports with its two words swapped;
        /// movelPredecrement is set during that write.
        /// </summary>
        public static bool MOVELBugFix = false;
        /// <summary>
        /// MOVEA of zero to A7 loads the stack pointer from address 0 instead.
        /// </summary>
        public static bool MOVEABugFix = false;
        public bool movelPredecrement = false;

        /// <summary>
        /// The size of the extension the decode found (WORD for a bit number in the next word).
        /// </summary>
        private Size dataSize;
        /// <summary>
        /// The step of an operation that moves several consecutive operands (MOVEM, MOVEP), with
        /// the base addresses and index latched on its first step.
        /// </summary>
        private int executionCounter;
        private uint sourceAddress;
        private uint destinationAddress;
        private int temp;

        /// <summary>
        /// The address of the instruction being executed.
        /// </summary>
        private uint instructionAddress;
        /// <summary>
        /// The interrupt waiting for the next instruction boundary (0 for none) and its vector
        /// address.
        /// </summary>
        private uint interruptLevel;
        private uint interruptVector;

        /// <summary>
        /// Inclusive ranges of code found by Preassemble, at matching indices; the listing decodes
        /// instructions inside them and shows bytes elsewhere.
        /// </summary>
        private List<uint> preStart = new List<uint>();
        private List<uint> preEnd = new List<uint>();
        /// <summary>
        /// Set once the listing has shown the reset or exception header of the current address.
        /// </summary>
        private bool markedLocation;

        public M68000(Device device)
            : base(device)
        {
            dataRegister = new uint[8];
            addrRegister = new uint[8];
            // Clocks of the effective address calculation, byte or word (a long adds 4 in the
            // Execute_* methods): Dn, An, (An), (An)+, -(An), d16(An), d8(An,Xn), then xxx.W,
            // xxx.L, d16(PC), d8(PC,Xn), #data, SR, CCR and none.
            EXECUTION_TIME = ModeTimes(0, 0, 4, 4, 6, 8, 10, 8, 12, 8, 10, 4, 0, 0, 0);
            // The same for the control modes as LEA takes them (LEA (An) is 4 in all).
            EXECUTION_TIME_LEA = ModeTimes(0, 0, 0, 0, 0, 4, 8, 4, 8, 4, 8, 0, 0, 0, 0);
            callStackFrom.Add(0);
            callStackTo.Add(0);
        }

        /// <summary>
        /// Spreads the time of each register mode over its eight registers, then the eight single
        /// modes of mode 7.
        /// </summary>
        private static int[] ModeTimes(params int[] times)
        {
            int[] table = new int[64];
            for (int i = 0; i < 64; i++)
                table[i] = i < ABSOLUTE_SHORT ? times[i >> 3] : times[7 + i - ABSOLUTE_SHORT];
            return table;
        }

        /// <summary>
        /// The reset exception: supervisor state with interrupts masked (SR 2700), the supervisor
        /// stack pointer from address 0 and PC from address 4. The data registers and the user
        /// stack pointer keep their values.
        /// </summary>
        private void Reset()
        {
            pendingState = NONE;
            state = STATE_RUNNING;
            interruptLevel = 0;
            statusRegister = 0x2700;
            addrRegister[7] = memory.ReadDoubleWord(0);
            programCounter = memory.ReadDoubleWord(4);
            callStackFrom.RemoveRange(1, callStackFrom.Count - 1);
            callStackTo.RemoveRange(1, callStackTo.Count - 1);
        }

        ////////////////////////
        // States

        /// <summary>
        /// A reset, a held bus (HALTED) and its release (RUNNING) can always be asked for.
        /// </summary>
        public override bool IsStateAvailable(uint state)
        {
            return state == RESET || state == STATE_HALTED || state == STATE_RUNNING;
        }

        /// <summary>
        /// An interrupt of level 1-7 is accepted when it is above the SR mask (level 7 always) and
        /// above any interrupt still waiting.
        /// </summary>
        public override bool IsStateAvailable(uint state, uint level)
        {
            return state == IRQ_MASKABLE && level >= 1 && level <= 7 && (level == 7 || level > Get_IRQMask()) && level > interruptLevel;
        }

        /// <summary>
        /// Keeps a reset, a hold or a release for the next Run; other states are refused.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if (!IsStateAvailable(newState))
                return false;
            pendingState = newState;
            return true;
        }

        /// <summary>
        /// Keeps an interrupt of the given level, to be entered through its autovector before the
        /// next instruction (false if the mask refuses it).
        /// </summary>
        public override bool ChangeState(uint newState, uint level)
        {
            if (!IsStateAvailable(newState, level))
                return false;
            interruptLevel = level;
            interruptVector = AUTOVECTOR + level * 4;
            return true;
        }

        public override bool Run()
        {
            cyclesSpent = 0;
            if (state == RESET || pendingState == RESET)
            {
                Reset();
                cyclesSpent = RESET_CYCLES;
            }
            else
            {
                if (pendingState != NONE)
                {
                    state = pendingState;
                    pendingState = NONE;
                }
                if (state == STATE_HALTED)
                    cyclesSpent = IDLE_CYCLES;
                else if (interruptLevel != 0)
                    Interrupt();
                else if (state == STATE_STOPPED)
                    cyclesSpent = IDLE_CYCLES;
                else
                    Execute();
            }
            totalCyclesSpent += cyclesSpent;
            return true;
        }

        /// <summary>
        /// Enters the waiting interrupt: PC and SR are pushed on the supervisor stack, the mask
        /// rises to the interrupt's level, trace ends and a STOP is over.
        /// </summary>
        private void Interrupt()
        {
            uint from = programCounter;
            uint level = interruptLevel;
            interruptLevel = 0;
            state = STATE_RUNNING;
            Execute_TRAP(interruptVector);
            Set_IRQMask((int)level);
            statusRegister &= 0x7FFF;
            AddCallStack(from, programCounter);
            cyclesSpent = IRQ_CYCLES;
        }

        /// <summary>
        /// The address error of an instruction fetched at an odd address. The frame holds, from
        /// the top of the supervisor stack: the access word (read, instruction, function code),
        /// the address, the instruction register, SR and PC.
        /// </summary>
        private void AddressError(uint address)
        {
            bool supervisor = Get_SupervisorState();
            if (!supervisor)
            {
                uint tempA7 = addrRegister[7];
                addrRegister[7] = inactiveStackPointer;
                inactiveStackPointer = tempA7;
            }
            PushOnStack(programCounter);
            PushOnStack(statusRegister);
            PushOnStack(memory.ReadWord(address & 0xFFFFFFFE));
            PushOnStack(address);
            PushOnStack((ushort)(0x10 | (supervisor ? 6 : 2)));
            Set_SupervisorState();
            statusRegister &= 0x7FFF;
            programCounter = memory.ReadDoubleWord(ADDRESS_ERROR);
            cyclesSpent = ADDRESS_ERROR_CYCLES;
        }

        /// <summary>
        /// Fetches, decodes and executes one instruction. The privileged ones (RESET, RTE, STOP,
        /// MOVE USP and every write to SR) raise a privilege violation in user state, and illegal
        /// opcodes their exception; both stack the instruction's own address (line A and line F
        /// step back to it themselves).
        /// </summary>
        private void Execute()
        {
            instructionAddress = programCounter;
            if ((programCounter & 1) != 0)
            {
                AddressError(programCounter);
                return;
            }
            instruction = Instruction.ILLEGAL;
            ParseInstruction(programCounter);
            int opcodeGroup = memory.ReadByte(programCounter) >> 4;
            programCounter += 2;
            totalInstructionsExecuted++;

            if (IsPrivileged() && !Get_SupervisorState())
            {
                programCounter = instructionAddress;
                Execute_TRAP(PRIVILEGE_VIOLATION);
                return;
            }

            switch (instruction)
            {
                case Instruction.ILLEGAL:
                    if (opcodeGroup == 0x0A)
                        Execute_IllegalInstuctionA();
                    else if (opcodeGroup == 0x0F)
                        Execute_IllegalInstuctionF();
                    else
                    {
                        programCounter = instructionAddress;
                        Execute_IllegalInstuction();
                    }
                    break;
                case Instruction.ABCD: Execute_ABCD(); break;
                case Instruction.ADD: Execute_ADD(); break;
                case Instruction.ADDA: Execute_ADDA(); break;
                case Instruction.ADDQ: Execute_ADDQ(); break;
                case Instruction.ADDX: Execute_ADDX(); break;
                case Instruction.AND: Execute_AND(); break;
                case Instruction.ASL: Execute_ASL(); break;
                case Instruction.ASR: Execute_ASR(); break;
                case Instruction.BCHG: Execute_BCHG(); break;
                case Instruction.BCLR: Execute_BCLR(); break;
                case Instruction.BSET: Execute_BSET(); break;
                case Instruction.BTST: Execute_BTST(); break;
                case Instruction.BRA: Execute_BRA(); break;
                case Instruction.BSR:
                    if (Execute_BSR())
                        AddCallStack(instructionAddress, programCounter);
                    break;
                case Instruction.CHK: Execute_CHK(); break;
                case Instruction.CLR: Execute_CLR(); break;
                case Instruction.CMP: Execute_CMP(); break;
                case Instruction.CMPA: Execute_CMPA(); break;
                case Instruction.CMPM: Execute_CMPM(); break;
                case Instruction.DBcc: Execute_DBcc(); break;
                case Instruction.DIVS: Execute_DIVS(); break;
                case Instruction.DIVU: Execute_DIVU(); break;
                case Instruction.EOR: Execute_EOR(); break;
                case Instruction.EXG: Execute_EXG(); break;
                case Instruction.EXT: Execute_EXT(); break;
                case Instruction.JMP: Execute_JMP(); break;
                case Instruction.JSR:
                    Execute_JSR();
                    AddCallStack(instructionAddress, programCounter);
                    break;
                case Instruction.LEA: Execute_LEA(); break;
                case Instruction.LINK: Execute_LINK(); break;
                case Instruction.UNLK: Execute_UNLK(); break;
                case Instruction.LSL: Execute_LSL(); break;
                case Instruction.LSR: Execute_LSR(); break;
                case Instruction.MOVE: Execute_MOVE(); break;
                case Instruction.MOVEM: Execute_MOVEM(); break;
                case Instruction.MOVEP: Execute_MOVEP(); break;
                case Instruction.MOVEQ: Execute_MOVEQ(); break;
                case Instruction.MOVEUSP: Execute_MOVEUSP(); break;
                case Instruction.MULS: Execute_MULS(); break;
                case Instruction.MULU: Execute_MULU(); break;
                case Instruction.NBCD: Execute_NBCD(); break;
                case Instruction.NEG: Execute_NEG(); break;
                case Instruction.NEGX: Execute_NEGX(); break;
                case Instruction.NOP: Execute_NOP(); break;
                case Instruction.NOT: Execute_NOT(); break;
                case Instruction.PEA: Execute_PEA(); break;
                case Instruction.OR: Execute_OR(); break;
                case Instruction.RESET: Execute_RESET(); break;
                case Instruction.ROL: Execute_ROL(); break;
                case Instruction.ROR: Execute_ROR(); break;
                case Instruction.ROXL: Execute_ROXL(); break;
                case Instruction.ROXR: Execute_ROXR(); break;
                case Instruction.RTE:
                    Execute_RTE();
                    RemoveCallStack();
                    break;
                case Instruction.RTR:
                    Execute_RTR();
                    RemoveCallStack();
                    break;
                case Instruction.RTS:
                    Execute_RTS();
                    RemoveCallStack();
                    break;
                case Instruction.SBCD: Execute_SBCD(); break;
                case Instruction.SUB: Execute_SUB(); break;
                case Instruction.SUBA: Execute_SUBA(); break;
                case Instruction.SUBQ: Execute_SUBQ(); break;
                case Instruction.SUBX: Execute_SUBX(); break;
                case Instruction.SWAP: Execute_SWAP(); break;
                case Instruction.STOP: Execute_STOP(); break;
                case Instruction.Scc: Execute_Scc(); break;
                case Instruction.TAS: Execute_TAS(); break;
                case Instruction.TST: Execute_TST(); break;
                case Instruction.TRAP:
                    Execute_TRAP();
                    AddCallStack(instructionAddress, programCounter);
                    break;
                case Instruction.TRAPV: Execute_TRAPV(); break;
            }
        }

        private bool IsPrivileged()
        {
            switch (instruction)
            {
                case Instruction.RESET:
                case Instruction.RTE:
                case Instruction.STOP:
                case Instruction.MOVEUSP:
                    return true;
                case Instruction.MOVE:
                case Instruction.AND:
                case Instruction.OR:
                case Instruction.EOR:
                    return parameterDest == STATUS_REGISTER;
            }
            return false;
        }


        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves PC as it
        /// is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                programCounter = (uint)Convert.ToInt32(addressStr.Substring(1), 16) & memory.accessMask;
            }
            catch (Exception) { }
        }

        ////////////////////////
        // Methods for disassembling

        public override bool Program_InsidePreassembledCode()
        {
            return InsideCode(programCounter & memory.accessMask, -1);
        }

        /// <summary>
        /// Whether an address lies in a code range other than the one numbered except.
        /// </summary>
        private bool InsideCode(uint address, int except)
        {
            for (int i = 0; i < preStart.Count; i++)
                if (i != except && address >= preStart[i] && address <= preEnd[i])
                    return true;
            return false;
        }

        /// <summary>
        /// Finds the code by following it from the reset address, the exception vectors, the PC
        /// and the last calls: each walk decodes instruction after instruction, adds the targets
        /// of branches, DBcc, BSR and absolute or PC-relative JMP/JSR as new walks, and ends at an
        /// unconditional branch or jump, a return, an illegal opcode or code already found. The
        /// vector table itself (below 0x100) is never code.
        /// </summary>
        protected override void Preassemble()
        {
            preStart.Clear();
            preEnd.Clear();
            List<uint> entries = new List<uint>();
            entries.Add(memory.ReadDoubleWord(4));
            for (uint vector = 0x08; vector < 0x100; vector += 4)
                entries.Add(memory.ReadDoubleWord(vector));
            entries.Add(programCounter);
            for (int i = Math.Max(1, callStackTo.Count - 10); i < callStackTo.Count; i++)
            {
                entries.Add(callStackFrom[i]);
                entries.Add(callStackTo[i]);
            }

            for (int e = 0; e < entries.Count; e++)
            {
                uint address = entries[e] & memory.accessMask;
                if (address < 0x100 || (address & 1) != 0 || InsideCode(address, -1))
                    continue;
                int range = preStart.Count;
                preStart.Add(address);
                preEnd.Add(address);
                while (true)
                {
                    preEnd[range] = address;
                    markedLocation = true;
                    instruction = Instruction.ILLEGAL;
                    disassemblerProgramCounter = address;
                    Disassemble();
                    uint next = disassemblerProgramCounter & memory.accessMask;
                    if (next <= address)
                        break;
                    preEnd[range] = next - 1;
                    uint target = BranchTarget(address);
                    if (target != uint.MaxValue)
                        entries.Add(target);
                    if (instruction == Instruction.RTS || instruction == Instruction.RTE || instruction == Instruction.RTR ||
                        instruction == Instruction.JMP || instruction == Instruction.ILLEGAL ||
                        (instruction == Instruction.BRA && condition == Condition.TRUE) || InsideCode(next, range))
                        break;
                    address = next;
                }
            }
            markedLocation = false;
        }

        /// <summary>
        /// Where the instruction just decoded at address goes, or uint.MaxValue when it is no
        /// branch or its target depends on registers.
        /// </summary>
        private uint BranchTarget(uint address)
        {
            long target;
            switch (instruction)
            {
                case Instruction.BRA:
                case Instruction.BSR:
                    if (parameterSrc == 0xFF)
                        return uint.MaxValue;
                    target = address + 2 + (parameterSrc == 0 ? (short)memory.ReadWord(address + 2) : (sbyte)parameterSrc);
                    break;
                case Instruction.DBcc:
                    target = address + 2 + (short)memory.ReadWord(address + 2);
                    break;
                case Instruction.JMP:
                case Instruction.JSR:
                    if (parameterSrc == ABSOLUTE_SHORT)
                        target = (short)memory.ReadWord(address + 2);
                    else if (parameterSrc == ABSOLUTE_SHORT + 1)
                        target = memory.ReadDoubleWord(address + 2);
                    else if (parameterSrc == ABSOLUTE_SHORT + 2)
                        target = address + 2 + (short)memory.ReadWord(address + 2);
                    else
                        return uint.MaxValue;
                    break;
                default:
                    return uint.MaxValue;
            }
            return (uint)target & memory.accessMask;
        }

        /// <summary>
        /// The mnemonic with its condition, and the size for the instructions that have one:
        /// "MOVE.L", "BEQ", "DBF", "SNE".
        /// </summary>
        private string InstructionName()
        {
            switch (instruction)
            {
                case Instruction.BRA:
                    return condition == Condition.TRUE ? "BRA" : "B" + CONDITION_NAMES[(int)condition];
                case Instruction.DBcc:
                    return "DB" + CONDITION_NAMES[(int)condition];
                case Instruction.Scc:
                    return "S" + CONDITION_NAMES[(int)condition];
                case Instruction.MOVEUSP:
                    return "MOVE";
                case Instruction.ADD:
                case Instruction.ADDA:
                case Instruction.ADDQ:
                case Instruction.ADDX:
                case Instruction.AND:
                case Instruction.ASL:
                case Instruction.ASR:
                case Instruction.CLR:
                case Instruction.CMP:
                case Instruction.CMPA:
                case Instruction.CMPM:
                case Instruction.EOR:
                case Instruction.EXT:
                case Instruction.LSL:
                case Instruction.LSR:
                case Instruction.MOVE:
                case Instruction.MOVEM:
                case Instruction.MOVEP:
                case Instruction.NEG:
                case Instruction.NEGX:
                case Instruction.NOT:
                case Instruction.OR:
                case Instruction.ROL:
                case Instruction.ROR:
                case Instruction.ROXL:
                case Instruction.ROXR:
                case Instruction.SUB:
                case Instruction.SUBA:
                case Instruction.SUBQ:
                case Instruction.SUBX:
                case Instruction.TST:
                    switch (operationSize)
                    {
                        case Size.BYTE: return instruction + ".B";
                        case Size.WORD: return instruction + ".W";
                        case Size.LONG: return instruction + ".L";
                    }
                    break;
            }
            return instruction.ToString();
        }

        private string InstructionDescription()
        {
            switch (instruction)
            {
                case Instruction.BRA:
                    return condition == Condition.TRUE ? "Branch always" : "Branch if " + CONDITION_DESCRIPTIONS[(int)condition];
                case Instruction.DBcc:
                    return "Decrement and branch until " + CONDITION_DESCRIPTIONS[(int)condition];
                case Instruction.Scc:
                    return "Set if " + CONDITION_DESCRIPTIONS[(int)condition];
            }
            return INSTRUCTION_DESCRIPTIONS[(int)instruction];
        }

        /// <summary>
        /// InstructionExecutionTime packs the alternative times one byte each, the shortest first:
        /// 0x0E0C0A reads "10/12/14".
        /// </summary>
        private string InstructionExecutionTimeDescription()
        {
            int cycles = InstructionExecutionTime();
            string description = (cycles & 0xFF).ToString();
            for (cycles >>= 8; cycles != 0; cycles >>= 8)
                description += "/" + (cycles & 0xFF);
            return description;
        }

        /// <summary>
        /// An operand: rD0-rD7, rA0-rA7, the memory modes (absolute addresses in parentheses,
        /// extension words read at disassemblerProgramCounter), "#" and the immediate in hex, SR
        /// or CCR.
        /// </summary>
        private string ParameterDescription(int parameter)
        {
            if (parameter < 8)
                return "rD" + parameter;
            if (parameter < ADDR_REG_INDIRECT)
                return "rA" + (parameter - 8);
            switch (parameter)
            {
                case ABSOLUTE_SHORT:
                case ABSOLUTE_SHORT + 1:
                    return "(" + ParameterAddressDescription(parameter) + ")";
                case IMMEDIATE:
                    uint value;
                    if (operationSize == Size.LONG)
                    {
                        value = memory.ReadDoubleWord(disassemblerProgramCounter);
                        disassemblerProgramCounter += 4;
                        return "#" + value.ToString("X8");
                    }
                    value = memory.ReadWord(disassemblerProgramCounter);
                    disassemblerProgramCounter += 2;
                    return operationSize == Size.BYTE ? "#" + (value & 0xFF).ToString("X2") : "#" + value.ToString("X4");
                case STATUS_REGISTER:
                    return "SR";
                case CONDITIONCODE_REGISTER:
                    return "CCR";
                case EMPTY_PARAMETER:
                    return "";
            }
            return ParameterAddressDescription(parameter);
        }
    }
}
