using System;
using System.Collections.Generic;
using System.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// General Instrument CP1600/CP1610 core. Each Run call performs one step: an instruction, an
    /// interrupt entry or one halted pause; cyclesSpent holds its cycles. The CPU addresses 16-bit
    /// words; the device's memory holds each word as two bytes, high byte first, so word n sits at
    /// bytes 2n and 2n+1. Reads and writes go through the mapped Memory calls, odd (low) byte
    /// first, so the device sees them and can place a chip's value before the word is read.
    /// Opcodes are 10-bit decles: only the low 10 bits of an instruction word count.
    /// </summary>
    public class GI_CP1600 : CPU
    {
        /// <summary>
        /// The addresses the Intellivision places on the bus when the CPU asks for them: the start
        /// address after reset and the interrupt address when INTRM is acknowledged.
        /// </summary>
        private const ushort RESET_ADDRESS = 0x1000;
        private const ushort INTERRUPT_ADDRESS = 0x1004;
        /// <summary>
        /// An interrupt entry pushes R7 as a PSHR does and reads the address off the bus.
        /// </summary>
        private const int INTERRUPT_CYCLES = 12;

        private static readonly string[] INTERNAL_NAMES = { "HLT", "SDBD", "EIS", "DIS", "J", "TCI", "CLRC", "SETC" };
        private static readonly string[] SINGLE_NAMES = { "", "INCR", "DECR", "COMR", "NEGR", "ADCR", "GSWD", "RSWD" };
        private static readonly string[] SHIFT_NAMES = { "SWAP", "SLL", "RLC", "SLLC", "SLR", "SAR", "RRC", "SARC" };
        private static readonly string[] PAIR_NAMES = { "MOVR", "ADDR", "SUBR", "CMPR", "ANDR", "XORR" };
        private static readonly string[] BRANCH_NAMES = { "B", "BC", "BOV", "BPL", "BEQ", "BLT", "BLE", "BUSC", "NOPP", "BNC", "BNOV", "BMI", "BNEQ", "BGE", "BGT", "BESC" };
        private static readonly string[] EXTERNAL_NAMES = { "MVO", "MVI", "ADD", "SUB", "CMP", "AND", "XOR" };

        // Registers - CP1600: R0-R7, R6 the stack pointer, R7 the program counter
        public ushort[] register = new ushort[8];
        public bool flagSign, flagZero, flagOverflow, flagCarry;
        public bool interruptEnabled;
        /// <summary>
        /// Set by SDBD: the next instruction reads its indirect or immediate operand as two bytes,
        /// low byte first, from the low 8 bits of two words.
        /// </summary>
        private bool doubleByteData;
        /// <summary>
        /// False after the instructions an interrupt may not follow: SDBD, EIS, DIS, the shifts and
        /// rotates, and MVO in all its forms.
        /// </summary>
        private bool interruptible;
        private int cycles;

        // Disassembly
        private bool[] listedLine = new bool[0x10000];
        private bool markedLocation;
        private bool listDoubleByte;
        private uint listAddress;
        private int listLength;

        public GI_CP1600(Device device)
            : base(device)
        {
            register[7] = RESET_ADDRESS;
            state = RUN;
            callStackFrom.Add(RESET_ADDRESS);
            callStackTo.Add(RESET_ADDRESS);
        }

        ////////////////////////
        // States

        /// <summary>
        /// A maskable interrupt (INTRM) is taken only while interrupts are enabled, the CPU runs
        /// and the last instruction was interruptible.
        /// </summary>
        public override bool IsStateAvailable(uint state)
        {
            return state == IRQ_MASKABLE && this.state == RUN && interruptEnabled && interruptible;
        }

        /// <summary>
        /// Accepts a maskable interrupt when IsStateAvailable allows it; the next Run enters it.
        /// A refused request (false) stays with the caller, which asks again.
        /// </summary>
        public override bool ChangeState(uint newState)
        {
            if (!IsStateAvailable(newState))
                return false;
            pendingState |= newState;
            return true;
        }

        public override bool Run()
        {
            if ((pendingState & IRQ_MASKABLE) != 0)
            {
                pendingState &= ~IRQ_MASKABLE;
                Write(register[6]++, register[7]);
                AddCallStack(register[7], INTERRUPT_ADDRESS);
                register[7] = INTERRUPT_ADDRESS;
                cycles = INTERRUPT_CYCLES;
            }
            else if (state == HALT)
                cycles = 4; // HLT stops the CPU until a reset
            else
                Execute();
            cyclesSpent = cycles;
            totalCyclesSpent += cyclesSpent;
            return true;
        }


        ////////////////////////
        // Memory and flags

        private ushort Read(int address)
        {
            return memory.ReadWord_Mapped((uint)(address & 0xFFFF) * 2);
        }

        private void Write(int address, int value)
        {
            memory.WriteWord_Mapped((uint)(address & 0xFFFF) * 2, (ushort)value);
        }

        private ushort Fetch()
        {
            return Read(register[7]++);
        }

        /// <summary>
        /// The address of an indirect access through R1-R7: R4, R5 and R7 step on after it, R6
        /// steps on after a write (push) and back before a read (pull).
        /// </summary>
        private int Pointer(int m, bool write)
        {
            if (m == 6 && !write)
                return --register[6];
            int address = register[m];
            if (m >= 4)
                register[m]++;
            return address;
        }

        private ushort SignZero(int value)
        {
            value &= 0xFFFF;
            flagSign = (value & 0x8000) != 0;
            flagZero = value == 0;
            return (ushort)value;
        }

        /// <summary>
        /// a + b + carry with all four flags; a subtraction adds the complement with carry 1, so C
        /// set means no borrow.
        /// </summary>
        private ushort Add(int a, int b, int carry)
        {
            b &= 0xFFFF;
            int sum = a + b + carry;
            flagCarry = sum > 0xFFFF;
            flagOverflow = ((a ^ sum) & (b ^ sum) & 0x8000) != 0;
            return SignZero(sum);
        }

        /// <summary>
        /// The status word of GSWD: S, Z, O and C in bits 15-12 and again in bits 7-4.
        /// </summary>
        private int StatusWord()
        {
            int flags = (flagSign ? 8 : 0) | (flagZero ? 4 : 0) | (flagOverflow ? 2 : 0) | (flagCarry ? 1 : 0);
            return (flags << 12) | (flags << 4);
        }

        private bool Condition(int condition)
        {
            bool result;
            switch (condition & 7)
            {
                case 0: result = true; break;
                case 1: result = flagCarry; break;
                case 2: result = flagOverflow; break;
                case 3: result = !flagSign; break;
                case 4: result = flagZero; break;
                case 5: result = flagSign ^ flagOverflow; break;
                case 6: result = flagZero || (flagSign ^ flagOverflow); break;
                default: result = flagSign ^ flagCarry; break;
            }
            return (condition & 8) != 0 ? !result : result;
        }

        /// <summary>
        /// Cycles of MVO/MVI/ADD/SUB/CMP/AND/XOR by addressing: direct, indirect (R6 pulls take
        /// longer) or immediate; SDBD adds two to a read.
        /// </summary>
        private static int ExternalCycles(int op, int m, bool doubleByte)
        {
            if (op == 9)
                return m == 0 ? 11 : 9;
            if (m == 0)
                return 10;
            return (m == 6 ? 11 : 8) + (doubleByte ? 2 : 0);
        }

        ////////////////////////
        // Execution

        private void Execute()
        {
            int address = register[7];
            int opcode = Fetch() & 0x3FF;
            bool doubleByte = doubleByteData;
            doubleByteData = false;
            interruptible = true;
            totalInstructionsExecuted++;

            if (opcode < 0x040)
                Internal(opcode, address);
            else if (opcode < 0x080)
                Shift(opcode);
            else if (opcode < 0x200)
                RegisterPair(opcode);
            else if (opcode < 0x240)
            {
                // Branch: bit 5 is the direction, bit 4 selects the external condition lines,
                // which nothing drives on this machine, so BEXT never branches.
                int displacement = Fetch();
                bool taken = (opcode & 0x10) == 0 && Condition(opcode & 0x0F);
                if (taken)
                    register[7] = (ushort)((opcode & 0x20) != 0 ? register[7] - displacement - 1 : register[7] + displacement);
                cycles = taken ? 9 : 7;
            }
            else
                External(opcode, doubleByte);
        }

        private void Internal(int opcode, int address)
        {
            int r = opcode & 7;
            // INCR, DECR, COMR, NEGR and ADCR take one cycle more on R6 and R7
            cycles = r >= 6 ? 7 : 6;
            switch (opcode >> 3)
            {
                case 0:
                    cycles = 4;
                    switch (opcode)
                    {
                        case 0: state = HALT; break;
                        case 1: doubleByteData = true; interruptible = false; break;
                        case 2: interruptEnabled = true; interruptible = false; break;
                        case 3: interruptEnabled = false; interruptible = false; break;
                        case 4: Jump(address); break;
                        case 6: flagCarry = false; break;
                        case 7: flagCarry = true; break;
                        // TCI only pulses an output
                    }
                    break;
                case 1: register[r] = SignZero(register[r] + 1); break;
                case 2: register[r] = SignZero(register[r] - 1); break;
                case 3: register[r] = SignZero(~register[r]); break;
                case 4: register[r] = Add(0, ~register[r], 1); break;
                case 5: register[r] = Add(register[r], 0, flagCarry ? 1 : 0); break;
                case 6:
                    // GSWD R0-R3; 0x034-0x037 are NOP and SIN, whose pulse has no receiver here
                    cycles = 6;
                    if (r < 4)
                        register[r] = (ushort)StatusWord();
                    break;
                case 7:
                    cycles = 6;
                    flagSign = (register[r] & 0x80) != 0;
                    flagZero = (register[r] & 0x40) != 0;
                    flagOverflow = (register[r] & 0x20) != 0;
                    flagCarry = (register[r] & 0x10) != 0;
                    break;
            }
        }

        /// <summary>
        /// J, JE, JD, JSR, JSRE and JSRD: the second decle holds the return register in bits 9-8
        /// (R4, R5, R6, or 3 for none), address bits 15-10 in bits 7-2 and the interrupt change in
        /// bits 1-0 (1 enables, 2 disables); the third decle holds address bits 9-0.
        /// </summary>
        private void Jump(int address)
        {
            int second = Fetch() & 0x3FF;
            int target = ((second & 0xFC) << 8) | (Fetch() & 0x3FF);
            int save = second >> 8;
            if (save != 3)
            {
                register[4 + save] = register[7];
                AddCallStack((uint)address, (uint)target);
            }
            if ((second & 3) == 1)
                interruptEnabled = true;
            else if ((second & 3) == 2)
                interruptEnabled = false;
            register[7] = (ushort)target;
            cycles = 12;
        }

        /// <summary>
        /// Shifts and rotates of R0-R3 by one or (bit 2) two places. Two-place rotates and shifts
        /// into carry use C and O: C takes the outer bit, O the next. SWAP and the right shifts set
        /// S from bit 7 of the result, the left shifts from bit 15.
        /// </summary>
        private void Shift(int opcode)
        {
            int r = opcode & 3;
            bool twice = (opcode & 4) != 0;
            int value = register[r];
            int carry = flagCarry ? 1 : 0, overflow = flagOverflow ? 1 : 0;
            int result;
            interruptible = false;
            cycles = twice ? 8 : 6;

            switch ((opcode >> 3) & 7)
            {
                case 0: // SWAP
                    result = twice ? (value & 0xFF) * 0x101 : (value << 8) | (value >> 8);
                    break;
                case 1: // SLL
                    result = value << (twice ? 2 : 1);
                    break;
                case 2: // RLC
                    result = twice ? (value << 2) | (carry << 1) | overflow : (value << 1) | carry;
                    ShiftedOutLeft(value, twice);
                    break;
                case 3: // SLLC
                    result = value << (twice ? 2 : 1);
                    ShiftedOutLeft(value, twice);
                    break;
                case 4: // SLR
                    result = value >> (twice ? 2 : 1);
                    break;
                case 5: // SAR
                    result = (short)value >> (twice ? 2 : 1);
                    break;
                case 6: // RRC
                    result = twice ? (value >> 2) | (carry << 14) | (overflow << 15) : (value >> 1) | (carry << 15);
                    ShiftedOutRight(value, twice);
                    break;
                default: // SARC
                    result = (short)value >> (twice ? 2 : 1);
                    ShiftedOutRight(value, twice);
                    break;
            }

            register[r] = SignZero(result);
            if (((opcode >> 3) & 7) == 0 || ((opcode >> 3) & 7) >= 4)
                flagSign = (result & 0x80) != 0;
        }

        private void ShiftedOutLeft(int value, bool twice)
        {
            flagCarry = (value & 0x8000) != 0;
            if (twice)
                flagOverflow = (value & 0x4000) != 0;
        }

        private void ShiftedOutRight(int value, bool twice)
        {
            flagCarry = (value & 1) != 0;
            if (twice)
                flagOverflow = (value & 2) != 0;
        }

        /// <summary>
        /// MOVR, ADDR, SUBR, CMPR, ANDR and XORR: source register in bits 5-3, destination in bits
        /// 2-0. A destination of R6 or R7 costs one cycle more.
        /// </summary>
        private void RegisterPair(int opcode)
        {
            int s = (opcode >> 3) & 7, d = opcode & 7;
            int source = register[s], destination = register[d];
            int op = opcode >> 6;
            ushort result;
            switch (op)
            {
                case 2: result = SignZero(source); break;
                case 3: result = Add(destination, source, 0); break;
                case 4:
                case 5: result = Add(destination, ~source, 1); break;
                case 6: result = SignZero(destination & source); break;
                default: result = SignZero(destination ^ source); break;
            }
            cycles = 6;
            if (op != 5)
            {
                register[d] = result;
                if (d >= 6)
                    cycles = 7;
                // JR R4/R5 is the usual return
                if (op == 2 && d == 7 && (s == 4 || s == 5))
                    RemoveCallStack();
            }
        }

        /// <summary>
        /// MVO, MVI, ADD, SUB, CMP, AND and XOR: the addressing register in bits 5-3 (0 direct with
        /// the address in the next word, 7 immediate), the register in bits 2-0. MVI sets no flags.
        /// </summary>
        private void External(int opcode, bool doubleByte)
        {
            int op = opcode >> 6, m = (opcode >> 3) & 7, r = opcode & 7;
            if (m == 0)
                doubleByte = false;
            cycles = ExternalCycles(op, m, doubleByte);

            if (op == 9)
            {
                interruptible = false;
                Write(m == 0 ? Fetch() : Pointer(m, true), register[r]);
                return;
            }

            int value;
            if (m == 0)
                value = Read(Fetch());
            else if (doubleByte)
                value = (Read(Pointer(m, false)) & 0xFF) | ((Read(Pointer(m, false)) & 0xFF) << 8);
            else
                value = Read(Pointer(m, false));

            switch (op)
            {
                case 10:
                    register[r] = (ushort)value;
                    // PULR R7 is the usual return from an interrupt or a pushed call
                    if (m == 6 && r == 7)
                        RemoveCallStack();
                    break;
                case 11: register[r] = Add(register[r], value, 0); break;
                case 12: register[r] = Add(register[r], ~value, 1); break;
                case 13: Add(register[r], ~value, 1); break;
                case 14: register[r] = SignZero(register[r] & value); break;
                default: register[r] = SignZero(register[r] ^ value); break;
            }
        }

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            if (!base.GetSnapshot(snapshot))
                return false;

            snapshot.Write(register);
            snapshot.Write(flagSign);
            snapshot.Write(flagZero);
            snapshot.Write(flagOverflow);
            snapshot.Write(flagCarry);
            snapshot.Write(interruptEnabled);
            snapshot.Write(doubleByteData);
            snapshot.Write(interruptible);
            return true;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            if (!base.SetSnapshot(snapshot))
                return false;

            snapshot.ReadUShorts(register);
            flagSign = snapshot.ReadBoolean();
            flagZero = snapshot.ReadBoolean();
            flagOverflow = snapshot.ReadBoolean();
            flagCarry = snapshot.ReadBoolean();
            interruptEnabled = snapshot.ReadBoolean();
            doubleByteData = snapshot.ReadBoolean();
            interruptible = snapshot.ReadBoolean();
            return true;
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return register[7]; }
        public override uint ProgramCounter_Unmasked() { return register[7]; }
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        public override bool Program_InsidePreassembledCode() { return listedLine[register[7]]; }

        /// <summary>
        /// True on JSR, JSRE and JSRD, the calls the debugger can step over.
        /// </summary>
        public override bool Program_OnSubroutine()
        {
            return (memory.ReadWord((uint)register[7] * 2) & 0x3FF) == 0x004 && (memory.ReadWord((uint)(ushort)(register[7] + 1) * 2) & 0x300) != 0x300;
        }

        public override void ProgramCounter(uint address)
        {
            register[7] = (ushort)address;
        }

        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves R7 as it is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                register[7] = (ushort)Convert.ToInt32(addressStr.Substring(1), 16);
            }
            catch (Exception) { }
        }

        public override string GetActiveProgramLine()
        {
            return "$" + register[7].ToString("X4");
        }

        /// <summary>
        /// The word address of a direct MVO/MVI/ADD/SUB/CMP/AND/XOR operand, or -1.
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {
            int start = instruction.IndexOf('$');
            if (start == -1 || start + 5 > instruction.Length || Array.IndexOf(EXTERNAL_NAMES, instruction.Split(' ')[0]) == -1)
                return -1;
            try
            {
                return Convert.ToInt32(instruction.Substring(start + 1, 4), 16);
            }
            catch (Exception) { }
            return -1;
        }

        /// <summary>
        /// Fills the fixed layout the debugger shows; rows 8, 16, 20, 32 and 33 are spacers. Status
        /// marks a difference from checkState, which must be a GI_CP1600 when it is not null.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            GI_CP1600 check = (GI_CP1600)checkState;
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + register[7].ToString("X4");
            dataBlock[1].Data = "Stack pointer";
            dataBlock[1].Value = "$" + register[6].ToString("X4");
            dataBlock[1].Status = check != null && register[6] != check.register[6];
            for (int i = 0; i < 6; i++)
            {
                dataBlock[2 + i].Data = "Register R" + i;
                dataBlock[2 + i].Value = "$" + register[i].ToString("X4");
                dataBlock[2 + i].Status = check != null && register[i] != check.register[i];
            }

            dataBlock[9].Data = "Flags"; dataBlock[9].Status = true;
            string[] flagNames = { "Sign", "Zero", "Overflow", "Carry", "Interrupt enable", "Double byte data" };
            bool[] flags = { flagSign, flagZero, flagOverflow, flagCarry, interruptEnabled, doubleByteData };
            bool[] checkFlags = check == null ? null : new bool[] { check.flagSign, check.flagZero, check.flagOverflow, check.flagCarry, check.interruptEnabled, check.doubleByteData };
            for (int i = 0; i < flags.Length; i++)
            {
                dataBlock[10 + i].Data = flagNames[i];
                dataBlock[10 + i].Value = flags[i] ? "1" : "0";
                dataBlock[10 + i].Status = check != null && flags[i] != checkFlags[i];
            }

            dataBlock[17].Data = "Counters"; dataBlock[17].Status = true;
            dataBlock[18].Data = "Instructions";
            dataBlock[18].Value = totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString();
            dataBlock[18].Status = false;
            dataBlock[19].Data = "CPU cycles";
            dataBlock[19].Value = totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString();
            dataBlock[19].Status = false;

            // The ten most recent calls; unused rows are cleared.
            dataBlock[21].Data = "Call stack"; dataBlock[21].Status = true;
            int first = Math.Max(0, callStackFrom.Count - 10);
            for (int i = 0; i < 10; i++)
            {
                bool used = first + i < callStackFrom.Count;
                dataBlock[22 + i].Data = used ? "$" + callStackFrom[first + i].ToString("X4") + "        ->" : null;
                dataBlock[22 + i].Value = used ? "$" + callStackTo[first + i].ToString("X4") : null;
                dataBlock[22 + i].Status = false;
            }

            dataBlock[34].Data = "Watches"; dataBlock[34].Value = ""; dataBlock[34].Status = true;
            for (int i = 0; i < watches.Length; i++)
            {
                // -1 is an empty slot; otherwise the word at the word address is shown.
                dataBlock[35 + i].Data = watches[i] == -1 ? "----------" : watches[i].ToString("X4");
                dataBlock[35 + i].Value = watches[i] == -1 ? "--------" : memory.ReadWord((uint)(ushort)watches[i] * 2).ToString("X4");
                dataBlock[35 + i].Status = watches[i] != -1 && checkState != null && memory.ReadWord((uint)(ushort)watches[i] * 2) != checkState.memory.ReadWord((uint)(ushort)watches[i] * 2);
            }
            return true;
        }

        ////////////////////////
        // Methods for disassembling

        /// <summary>
        /// The listing decodes its ranges linearly, so the only preparation is to forget the line
        /// starts of the last listing.
        /// </summary>
        protected override void Preassemble()
        {
            Array.Clear(listedLine, 0, listedLine.Length);
            markedLocation = false;
            listDoubleByte = false;
        }

        /// <summary>
        /// Lists one instruction at disassemblerProgramCounter (a word address): Location "$nnnn",
        /// the instruction with "$" hex operands, its words as comment and its cycles ("not
        /// taken/taken" for branches). The reset and interrupt addresses get a header line first.
        /// An instruction that would run over the current PC is cut to one "DECLE" word.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine line = new ProgramLine();
            uint address = disassemblerProgramCounter & 0xFFFF;

            if (!markedLocation && (address == RESET_ADDRESS || address == INTERRUPT_ADDRESS))
            {
                line.Location = "#####";
                line.Instruction = address == RESET_ADDRESS ? "RESET" : "INTERRUPT";
                line.Comment = "";
                line.Time = "";
                markedLocation = true;
                return line;
            }
            markedLocation = false;

            listAddress = address;
            listLength = 0;
            string time;
            string instruction = DecodeInstruction(out time);
            uint current = register[7];
            if (current > address && current < address + listLength)
            {
                listLength = 1;
                listDoubleByte = false;
                instruction = "DECLE $" + memory.ReadWord(address * 2).ToString("X4");
                time = "";
            }

            StringBuilder words = new StringBuilder();
            for (int i = 0; i < listLength; i++)
                words.Append(memory.ReadWord(((address + (uint)i) & 0xFFFF) * 2).ToString("X4")).Append(i < listLength - 1 ? " " : "");
            line.Location = "$" + address.ToString("X4");
            line.Instruction = instruction;
            line.Comment = words.ToString();
            line.Time = time;
            listedLine[address] = true;
            disassemblerProgramCounter += (uint)listLength;
            return line;
        }

        private int ListWord()
        {
            return memory.ReadWord(((listAddress + (uint)listLength++) & 0xFFFF) * 2);
        }

        private string DecodeInstruction(out string time)
        {
            int opcode = ListWord() & 0x3FF;
            bool doubleByte = listDoubleByte;
            listDoubleByte = false;
            int r = opcode & 7;

            if (opcode < 0x040)
            {
                time = r >= 6 ? "7" : "6";
                switch (opcode >> 3)
                {
                    case 0:
                        time = "4";
                        if (opcode == 4)
                        {
                            int second = ListWord() & 0x3FF;
                            int target = ((second & 0xFC) << 8) | (ListWord() & 0x3FF);
                            string name = (second >> 8) == 3 ? "J" : "JSR";
                            name += (second & 3) == 1 ? "E" : (second & 3) == 2 ? "D" : "";
                            time = "12";
                            return name + ((second >> 8) == 3 ? " $" : " R" + (4 + (second >> 8)) + ", $") + target.ToString("X4");
                        }
                        listDoubleByte = opcode == 1;
                        return INTERNAL_NAMES[opcode];
                    case 6:
                        time = "6";
                        return r < 4 ? "GSWD R" + r : r < 6 ? "NOP" : "SIN";
                    default:
                        time = opcode >> 3 == 7 ? "6" : time;
                        return SINGLE_NAMES[opcode >> 3] + " R" + r;
                }
            }
            if (opcode < 0x080)
            {
                bool twice = (opcode & 4) != 0;
                time = twice ? "8" : "6";
                return SHIFT_NAMES[(opcode >> 3) & 7] + " R" + (opcode & 3) + (twice ? ", 2" : "");
            }
            if (opcode < 0x200)
            {
                int op = opcode >> 6;
                time = r >= 6 && op != 5 ? "7" : "6";
                return PAIR_NAMES[op - 2] + " R" + ((opcode >> 3) & 7) + ", R" + r;
            }
            if (opcode < 0x240)
            {
                int displacement = ListWord();
                int next = (int)listAddress + listLength;
                int target = ((opcode & 0x20) != 0 ? next - displacement - 1 : next + displacement) & 0xFFFF;
                time = "7/9";
                if ((opcode & 0x10) != 0)
                    return "BEXT $" + target.ToString("X4") + ", " + (opcode & 0x0F);
                return BRANCH_NAMES[opcode & 0x0F] + " $" + target.ToString("X4");
            }

            int ext = opcode >> 6, m = (opcode >> 3) & 7;
            string mnemonic = EXTERNAL_NAMES[ext - 9];
            time = ExternalCycles(ext, m, doubleByte && m != 0).ToString();
            if (m == 0)
            {
                string location = "$" + ListWord().ToString("X4");
                return ext == 9 ? mnemonic + " R" + r + ", " + location : mnemonic + " " + location + ", R" + r;
            }
            if (m == 7)
            {
                int value = ListWord();
                if (doubleByte && ext != 9)
                    value = (value & 0xFF) | ((ListWord() & 0xFF) << 8);
                return ext == 9 ? "MVOI R" + r + ", $" + value.ToString("X4") : mnemonic + "I #$" + value.ToString("X4") + ", R" + r;
            }
            if (m == 6 && ext <= 10)
                return (ext == 9 ? "PSHR R" : "PULR R") + r;
            return ext == 9 ? mnemonic + "@ R" + r + ", R" + m : mnemonic + "@ R" + m + ", R" + r;
        }
    }
}
