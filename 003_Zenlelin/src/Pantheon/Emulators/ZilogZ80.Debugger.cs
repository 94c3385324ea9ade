/*
 * Saves and restores the Z80 registers through a Snapshot, reports PC, call stack, flags, counters
 * and watches to the debugger, and disassembles memory one instruction per call to Disassemble.
 * Disassemble calls DecodeInstruction, which resets the shared fields listAddress, listLength and
 * listIndex; every operand helper (ListByte, ListWord, ListRegister and the rest) reads the next
 * byte through them. When decoding ends, listLength is the instruction's size and Disassemble
 * advances by it. Preassemble clears listedLine before a listing, Disassemble marks each line
 * start in it, and Program_InsidePreassembledCode reads it at the PC.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Z80's snapshot, debugger and disassembler side.
    /// </summary>
    public partial class ZilogZ80
    {
        /// <summary>
        /// Indexed by a 3-bit register field of the opcode; slot 6 is the memory operand (HL),
        /// which ListRegister replaces with (IX+d) or (IY+d) under an index prefix.
        /// </summary>
        private static readonly string[] REGISTER_NAMES = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
        /// <summary>
        /// Indexed by the p field (bits 5-4 of the opcode); slot 3 is SP for loads and arithmetic.
        /// </summary>
        private static readonly string[] PAIR_NAMES = { "BC", "DE", "HL", "SP" };
        /// <summary>
        /// The PUSH/POP variant, where slot 3 is AF instead of SP.
        /// </summary>
        private static readonly string[] PAIR_NAMES_AF = { "BC", "DE", "HL", "AF" };
        private static readonly string[] CONDITION_NAMES = { "NZ", "Z", "NC", "C", "PO", "PE", "P", "M" };
        /// <summary>
        /// Each name ends in "A," or a space so the operand text can be appended directly.
        /// </summary>
        private static readonly string[] ALU_NAMES = { "ADD A,", "ADC A,", "SUB ", "SBC A,", "AND ", "XOR ", "OR ", "CP " };
        private static readonly string[] ROTATE_NAMES = { "RLC ", "RRC ", "RL ", "RR ", "SLA ", "SRA ", "SLL ", "SRL " };
        /// <summary>
        /// The eight accumulator and flag opcodes with x = 0 and z = 7, indexed by y.
        /// </summary>
        private static readonly string[] ACCUMULATOR_NAMES = { "RLCA", "RRCA", "RLA", "RRA", "DAA", "CPL", "SCF", "CCF" };
        /// <summary>
        /// Rows are y - 4 (increment, decrement, and their repeating forms), columns are z.
        /// </summary>
        private static readonly string[,] BLOCK_NAMES =
        {
            { "LDI", "CPI", "INI", "OUTI" }, { "LDD", "CPD", "IND", "OUTD" },
            { "LDIR", "CPIR", "INIR", "OTIR" }, { "LDDR", "CPDR", "INDR", "OTDR" }
        };

        /// <summary>
        /// Addresses where the last listing started a line, so the debugger can tell whether the
        /// PC still lands on one.
        /// </summary>
        private bool[] listedLine = new bool[0x10000];
        /// <summary>
        /// Set after the header line for an entry point is returned, so the next call at the same
        /// address lists the instruction instead of a second header.
        /// </summary>
        private bool markedLocation;
        // Decoder state of the line being listed
        private uint listAddress;
        /// <summary>
        /// Bytes consumed so far; after decoding it is the instruction's length.
        /// </summary>
        private int listLength;
        /// <summary>
        /// 0 for no index prefix, 1 for DD (IX), 2 for FD (IY).
        /// </summary>
        private int listIndex;

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            // The base state is written first, then the Z80 fields in a fixed order that
            // SetSnapshot must read back in the same order and types.
            if (!base.GetSnapshot(snapshot))
                return false;

            snapshot.Write(registerAF);
            snapshot.Write(registerBC);
            snapshot.Write(registerDE);
            snapshot.Write(registerHL);
            snapshot.Write(registerAF_);
            snapshot.Write(registerBC_);
            snapshot.Write(registerDE_);
            snapshot.Write(registerHL_);
            snapshot.Write(registerIX);
            snapshot.Write(registerIY);
            snapshot.Write(stackPointer);
            snapshot.Write(programCounter);
            snapshot.Write(registerI);
            snapshot.Write(registerR);
            snapshot.Write(interruptEnabled);
            snapshot.Write(interruptEnabled2);
            snapshot.Write(interruptMode);
            snapshot.Write(eiDelay);
            return true;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            if (!base.SetSnapshot(snapshot))
                return false;

            // Reads mirror GetSnapshot field for field; changing one side without the other
            // misaligns every later value.
            registerAF = snapshot.ReadUShort();
            registerBC = snapshot.ReadUShort();
            registerDE = snapshot.ReadUShort();
            registerHL = snapshot.ReadUShort();
            registerAF_ = snapshot.ReadUShort();
            registerBC_ = snapshot.ReadUShort();
            registerDE_ = snapshot.ReadUShort();
            registerHL_ = snapshot.ReadUShort();
            registerIX = snapshot.ReadUShort();
            registerIY = snapshot.ReadUShort();
            stackPointer = snapshot.ReadUShort();
            programCounter = snapshot.ReadUShort();
            registerI = snapshot.ReadByte();
            registerR = snapshot.ReadByte();
            interruptEnabled = snapshot.ReadBoolean();
            interruptEnabled2 = snapshot.ReadBoolean();
            interruptMode = snapshot.ReadByte();
            eiDelay = snapshot.ReadBoolean();
            return true;
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return programCounter & memory.accessMask; }
        /// <summary>
        /// Returns the raw 16-bit value without the memory access mask.
        /// </summary>
        public override uint ProgramCounter_Unmasked() { return programCounter; }
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        /// <summary>
        /// A single entry counts as top level, so only deeper stacks report being inside a
        /// subroutine.
        /// </summary>
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        /// <summary>
        /// The unmasked PC is a ushort, so it always indexes within the 0x10000-entry array.
        /// </summary>
        public override bool Program_InsidePreassembledCode() { return listedLine[programCounter]; }

        /// <summary>
        /// True on CALL, CALL cc and RST, the instructions the debugger can step over.
        /// </summary>
        public override bool Program_OnSubroutine()
        {
            // Reads the opcode at the raw PC without decoding any prefix.
            int opcode = memory.ReadByte(programCounter);
            // 0xCD is CALL nn; masking with 0xC7 keeps the fixed bits, so 11ccc100 gives 0xC4 for
            // CALL cc,nn and 11ttt111 gives 0xC7 for RST. Example: 0xDC & 0xC7 = 0xC4, which is
            // CALL C.
            return opcode == 0xCD || (opcode & 0xC7) == 0xC4 || (opcode & 0xC7) == 0xC7;
        }

        public override void ProgramCounter(uint address)
        {
            // The address is masked first, then cut to 16 bits.
            programCounter = (ushort)(address & memory.accessMask);
        }

        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves PC as it
        /// is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                // Example: "$8000" drops the prefix, parses "8000" as hex and sets PC to 0x8000.
                // Any exception, including one from a too-short string, is swallowed.
                programCounter = (ushort)(Convert.ToInt32(addressStr.Substring(1), 16) & memory.accessMask);
            }
            catch (Exception) { }
        }

        public override string GetActiveProgramLine()
        {
            // Same masked four-digit form as the Location column, so this text can be compared
            // with listed lines.
            return "$" + (programCounter & memory.accessMask).ToString("X4");
        }

        /// <summary>
        /// The memory address of an instruction's "($nnnn)" operand, or -1 (ports such as
        /// "($BE)" have two digits and are not memory).
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {
            // Only the first "($" in the text is examined.
            int start = instruction.IndexOf("($");
            // A memory operand has ')' exactly six characters after "(": in "($C000)" the digits
            // sit at start+2 to start+5. A port "($BE)" has it at start+4 and is rejected.
            if (start == -1 || instruction.IndexOf(')', start) != start + 6)
                return -1;
            try
            {
                // Non-hex digits make Convert throw, which falls through to -1.
                return Convert.ToInt32(instruction.Substring(start + 2, 4), 16);
            }
            catch (Exception) { }
            return -1;
        }

        /// <summary>
        /// Fills the fixed layout the debugger shows; rows 8, 16, 24 and 33 are spacers. Status
        /// marks a difference from checkState, which must be a ZilogZ80 when it is not null.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            // A null checkState casts to null; any other CPU type throws here.
            ZilogZ80 check = (ZilogZ80)checkState;
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + (programCounter & memory.accessMask).ToString("X4");
            StatusWord(dataBlock, 1, "Stack pointer", stackPointer, check?.stackPointer);
            StatusWord(dataBlock, 2, "Register AF", registerAF, check?.registerAF);
            StatusWord(dataBlock, 3, "Register BC", registerBC, check?.registerBC);
            StatusWord(dataBlock, 4, "Register DE", registerDE, check?.registerDE);
            StatusWord(dataBlock, 5, "Register HL", registerHL, check?.registerHL);
            StatusWord(dataBlock, 6, "Register IX", registerIX, check?.registerIX);
            StatusWord(dataBlock, 7, "Register IY", registerIY, check?.registerIY);
            StatusWord(dataBlock, 9, "Register AF'", registerAF_, check?.registerAF_);
            StatusWord(dataBlock, 10, "Register BC'", registerBC_, check?.registerBC_);
            StatusWord(dataBlock, 11, "Register DE'", registerDE_, check?.registerDE_);
            StatusWord(dataBlock, 12, "Register HL'", registerHL_, check?.registerHL_);
            dataBlock[13].Data = "Register I"; dataBlock[13].Value = "$" + registerI.ToString("X2");
            dataBlock[13].Status = check != null && registerI != check.registerI;
            dataBlock[14].Data = "Register R"; dataBlock[14].Value = "$" + registerR.ToString("X2");
            dataBlock[14].Status = check != null && registerR != check.registerR;
            // Example: "IM 1 EI". Only interruptEnabled is shown and compared, not
            // interruptEnabled2.
            dataBlock[15].Data = "Interrupts"; dataBlock[15].Value = "IM " + interruptMode + (interruptEnabled ? " EI" : " DI");
            dataBlock[15].Status = check != null && (interruptMode != check.interruptMode || interruptEnabled != check.interruptEnabled);

            dataBlock[17].Data = "Flags"; dataBlock[17].Status = true;
            string[] flagNames = { "Sign", "Zero", "Half carry", "Parity/Overflow", "Subtract", "Carry" };
            // Masks tested against registerF; row 18 + i pairs flagNames[i] with flagBits[i].
            int[] flagBits = { FLAG_SIGN, FLAG_ZERO, FLAG_HALFCARRY, FLAG_PARITY, FLAG_SUBTRACT, FLAG_CARRY };
            for (int i = 0; i < flagBits.Length; i++)
            {
                dataBlock[18 + i].Data = flagNames[i];
                dataBlock[18 + i].Value = (registerF & flagBits[i]) != 0 ? "1" : "0";
                // Only this flag's bit is compared, so a change in one flag marks just its own
                // row.
                dataBlock[18 + i].Status = check != null && (registerF & flagBits[i]) != (check.registerF & flagBits[i]);
            }

            dataBlock[25].Data = "Counters"; dataBlock[25].Status = true;
            dataBlock[26].Data = "Instructions";
            // Counts above one million are shown in thousands: 2,500,000 becomes "2500K". Exactly
            // 1,000,000 is shown in full.
            dataBlock[26].Value = totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString();
            dataBlock[26].Status = false;
            dataBlock[27].Data = "CPU cycles";
            dataBlock[27].Value = totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString();
            dataBlock[27].Status = false;

            // The four most recent calls; unused rows are cleared.
            dataBlock[28].Data = "Call stack"; dataBlock[28].Status = true;
            // Example: six entries give first = 2, so rows 29-32 show entries 2 to 5. Two entries
            // fill rows 29 and 30 and set rows 31 and 32 to null.
            int first = Math.Max(0, callStackFrom.Count - 4);
            for (int i = 0; i < 4; i++)
            {
                bool used = first + i < callStackFrom.Count;
                // Data holds the call site with an arrow, and Value holds the target.
                dataBlock[29 + i].Data = used ? "$" + (callStackFrom[first + i] & memory.accessMask).ToString("X4") + "        ->" : null;
                dataBlock[29 + i].Value = used ? "$" + (callStackTo[first + i] & memory.accessMask).ToString("X4") : null;
                dataBlock[29 + i].Status = false;
            }

            dataBlock[34].Data = "Watches"; dataBlock[34].Value = ""; dataBlock[34].Status = true;
            // One row per watch from row 35, so dataBlock must have at least 35 + watches.Length
            // rows.
            for (int i = 0; i < watches.Length; i++)
            {
                // -1 is an empty slot; otherwise the little-endian word at the address is shown.
                dataBlock[35 + i].Data = watches[i] == -1 ? "----------" : watches[i].ToString("X4");
                // The cast to ushort wraps the watch address to 16 bits before the word is read.
                dataBlock[35 + i].Value = watches[i] == -1 ? "--------" : memory.ReadWord((int)(ushort)watches[i]).ToString("X4");
                // Compares through checkState's memory rather than the cast copy, so this works
                // with any CPU type.
                dataBlock[35 + i].Status = watches[i] != -1 && checkState != null && memory.ReadWord((int)(ushort)watches[i]) != checkState.memory.ReadWord((int)(ushort)watches[i]);
            }
            return true;
        }

        /// <summary>
        /// A null check never marks a difference, so with no reference state every row's Status is
        /// false.
        /// </summary>
        private static void StatusWord(List<DataValue> dataBlock, int row, string name, ushort value, ushort? check)
        {
            dataBlock[row].Data = name;
            dataBlock[row].Value = "$" + value.ToString("X4");
            dataBlock[row].Status = check != null && check != value;
        }

        ////////////////////////
        // Methods for disassembling

        /// <summary>
        /// The Z80 listing decodes its ranges linearly, so the only preparation is to forget the
        /// line starts of the last listing.
        /// </summary>
        protected override void Preassemble()
        {
            // Clears every line-start mark so Program_InsidePreassembledCode only reflects the new
            // listing.
            Array.Clear(listedLine, 0, listedLine.Length);
            markedLocation = false;
        }

        /// <summary>
        /// Lists one instruction at disassemblerProgramCounter: Location "$nnnn", the instruction
        /// with "$" hex operands (ports as "($nn)", memory as "($nnnn)"), its bytes as comment and
        /// its T-states ("taken/not taken" for conditional ones). The reset, IM 1 and NMI entry
        /// points get a header line first. An instruction that would run over the current PC is
        /// cut to a one-byte "DB", so the PC always starts a line.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine line = new ProgramLine();
            uint address = disassemblerProgramCounter & memory.accessMask;

            // The header goes before the instruction at reset (0), IRQ_ADDRESS and NMI_ADDRESS.
            // disassemblerProgramCounter is not advanced, so the next call reaches the same
            // address with markedLocation set and lists the instruction.
            if (!markedLocation && (address == 0 || address == IRQ_ADDRESS || address == NMI_ADDRESS))
            {
                line.Location = "#####";
                line.Instruction = address == 0 ? "RESET" : address == IRQ_ADDRESS ? "IRQ" : "NMI";
                line.Comment = "";
                line.Time = "";
                markedLocation = true;
                return line;
            }
            // Cleared so that the next entry point reached gets its own header.
            markedLocation = false;

            line.Location = "$" + address.ToString("X4");
            string time;
            string instruction = DecodeInstruction(address, out time);
            uint current = programCounter & memory.accessMask;
            // Example: a 3-byte instruction at $1000 with PC at $1001 fails 1001 < 1003, so it is
            // listed as "DB $xx" of length 1 and the next line starts at $1001. A PC equal to the
            // address is never cut.
            if (current > address && current < address + listLength)
            {
                listLength = 1;
                instruction = "DB $" + memory.ReadByte(address).ToString("X2");
                time = "";
            }

            StringBuilder bytes = new StringBuilder();
            for (int i = 0; i < listLength; i++)
                bytes.Append(memory.ReadByte((address + (uint)i) & memory.accessMask).ToString("X2")).Append(i < listLength - 1 ? " " : "");
            line.Instruction = instruction;
            line.Comment = bytes.ToString();
            line.Time = time;
            // Masked to 16 bits so the index stays inside the array.
            listedLine[address & 0xFFFF] = true;
            // Advances by the bytes actually consumed, including any truncation to DB above.
            disassemblerProgramCounter += (uint)listLength;
            return line;
        }

        private byte ListByte()
        {
            // Post-increment: reads at the current offset and then grows the length, so every
            // operand read also counts toward the instruction's size.
            return memory.ReadByte((listAddress + (uint)listLength++) & memory.accessMask);
        }

        private string ListWord()
        {
            // Little-endian, low byte first: bytes 34 12 give "$1234".
            int low = ListByte();
            return "$" + (low | (ListByte() << 8)).ToString("X4");
        }

        private string ListImmediate()
        {
            return "$" + ListByte().ToString("X2");
        }

        private string ListRelative()
        {
            int distance = (sbyte)ListByte();
            // listLength already counts the displacement byte, so the target is relative to the
            // next instruction. Example: JR at $1000 with $FE has length 2, so $1000 + 2 - 2 =
            // $1000.
            return "$" + ((listAddress + listLength + distance) & 0xFFFF).ToString("X4");
        }

        /// <summary>
        /// A register name; with the index prefix, (HL) becomes (IX+d) (reading d) and, unless
        /// plain is set, H and L become the halves IXH/IXL.
        /// </summary>
        private string ListRegister(int r, bool plain)
        {
            string index = listIndex == 1 ? "IX" : "IY";
            if (listIndex != 0 && r == 6)
            {
                // Reads d at the current position. In LD (IX+d),n, ListRegister is called before
                // ListImmediate, so d is consumed before n, matching byte order.
                int d = (sbyte)ListByte();
                // Signed display: d = -3 gives "(IX-$03)".
                return "(" + index + (d < 0 ? "-$" : "+$") + Math.Abs(d).ToString("X2") + ")";
            }
            // plain is passed by instructions that also use (IX+d), where H and L keep their own
            // names: DD 66 d lists as LD H,(IX+d).
            if (listIndex != 0 && !plain && (r == 4 || r == 5))
                return index + (r == 4 ? "H" : "L");
            return REGISTER_NAMES[r];
        }

        private string ListPair(int p, bool af)
        {
            // Only the HL slot is replaced by the index register.
            if (p == 2 && listIndex != 0)
                return listIndex == 1 ? "IX" : "IY";
            return af ? PAIR_NAMES_AF[p] : PAIR_NAMES[p];
        }

        private string DecodeInstruction(uint address, out string time)
        {
            listAddress = address;
            listLength = 0;
            listIndex = 0;
            // prefixStates adds 4 T-states for a DD/FD prefix to whatever the opcode itself costs.
            int op = ListByte(), prefixStates = 0;
            if (op == 0xDD || op == 0xFD)
            {
                // Peeks at the next byte without consuming it.
                int next = memory.ReadByte((address + 1) & memory.accessMask);
                if (next == 0xDD || next == 0xFD || next == 0xED)
                {
                    time = "4";
                    // A DD/FD followed by another prefix or ED is listed alone as a one-byte DB of
                    // 4 T-states; the next line starts at the following prefix.
                    return "DB $" + op.ToString("X2");
                }
                listIndex = op == 0xDD ? 1 : 2;
                prefixStates = 4;
                op = ListByte();
            }
            if (op == 0xCB)
                return DecodeCB(prefixStates, out time);
            if (op == 0xED)
                return DecodeED(out time);

            // Standard split of op as xx yyy zzz, with p = y >> 1 and q = y & 1. Example: 0x3E
            // gives x = 0, y = 7, z = 6, which is LD A,n. states starts from the CYCLES table plus
            // the prefix cost.
            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1, states = CYCLES[op] + prefixStates;
            string text;
            time = null;
            switch (op >> 6)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            text = y == 0 ? "NOP" : y == 1 ? "EX AF,AF'" : y == 2 ? "DJNZ " + ListRelative() :
                                   y == 3 ? "JR " + ListRelative() : "JR " + CONDITION_NAMES[y - 4] + "," + ListRelative();
                            // DJNZ and JR cc show "taken/not taken"; taken costs 5 more. Plain JR
                            // keeps the single value.
                            if (y == 2 || y >= 4) time = (states + 5) + "/" + states;
                            break;
                        case 1:
                            // With an index prefix both sides can become IX/IY: DD 29 lists as ADD
                            // IX,IX.
                            text = q == 0 ? "LD " + ListPair(p, false) + "," + ListWord() : "ADD " + ListPair(2, false) + "," + ListPair(p, false);
                            break;
                        case 2:
                            {
                                // y 0-1 use (BC), 2-3 use (DE), 4-7 an absolute address. y 4-5
                                // pair it with HL (or IX/IY) and 6-7 with A; q picks the
                                // direction.
                                string target = y == 0 || y == 1 ? "(BC)" : y == 2 || y == 3 ? "(DE)" : "(" + ListWord() + ")";
                                string other = y == 4 || y == 5 ? ListPair(2, false) : "A";
                                text = q == 0 ? "LD " + target + "," + other : "LD " + other + "," + target;
                                break;
                            }
                        case 3:
                            text = (q == 0 ? "INC " : "DEC ") + ListPair(p, false);
                            break;
                        case 4:
                        case 5:
                            text = (z == 4 ? "INC " : "DEC ") + ListRegister(y, false);
                            // (IX+d) or (IY+d) adds 8 T-states over the (HL) form.
                            if (y == 6 && listIndex != 0) states += 8;
                            break;
                        case 6:
                            text = "LD " + ListRegister(y, false) + "," + ListImmediate();
                            // Immediate store to (IX+d) adds 5 T-states.
                            if (y == 6 && listIndex != 0) states += 5;
                            break;
                        default:
                            text = ACCUMULATOR_NAMES[y];
                            break;
                    }
                    break;
                case 1:
                    // 0x76 sits where LD (HL),(HL) would decode, so it is caught before the
                    // register form.
                    if (op == 0x76)
                        text = "HALT";
                    else
                    {
                        // When either side is the memory operand, the other keeps H/L rather than
                        // IXH/IXL.
                        bool memoryForm = y == 6 || z == 6;
                        text = "LD " + ListRegister(y, memoryForm) + "," + ListRegister(z, memoryForm);
                        if (memoryForm && listIndex != 0) states += 8;
                    }
                    break;
                case 2:
                    text = ALU_NAMES[y] + ListRegister(z, false);
                    if (z == 6 && listIndex != 0) states += 8;
                    break;
                default:
                    // x = 3 covers returns, jumps, calls, stack, port and immediate ALU opcodes.
                    text = DecodeGroup3(y, z, p, q, states, out time);
                    break;
            }
            // Only conditional branches set time themselves; everything else reports the summed
            // states.
            if (time == null)
                time = states.ToString();
            return text;
        }

        private string DecodeGroup3(int y, int z, int p, int q, int states, out string time)
        {
            time = null;
            switch (z)
            {
                case 0:
                    // RET cc: taken costs 6 more than not taken.
                    time = (states + 6) + "/" + states;
                    return "RET " + CONDITION_NAMES[y];
                case 1:
                    if (q == 0) return "POP " + ListPair(p, true);
                    // p selects RET, EXX, JP (HL) or LD SP,HL; under an index prefix HL becomes
                    // IX/IY.
                    return p == 0 ? "RET" : p == 1 ? "EXX" : p == 2 ? "JP (" + ListPair(2, false) + ")" : "LD SP," + ListPair(2, false);
                case 2:
                    return "JP " + CONDITION_NAMES[y] + "," + ListWord();
                case 3:
                    // y = 1 is 0xCB, caught before this point, so default serves only y = 7 (EI).
                    switch (y)
                    {
                        case 0: return "JP " + ListWord();
                        case 2: return "OUT (" + ListImmediate() + "),A";
                        case 3: return "IN A,(" + ListImmediate() + ")";
                        case 4: return "EX (SP)," + ListPair(2, false);
                        case 5: return "EX DE,HL";
                        case 6: return "DI";
                        default: return "EI";
                    }
                case 4:
                    time = (states + 7) + "/" + states;
                    return "CALL " + CONDITION_NAMES[y] + "," + ListWord();
                case 5:
                    // Among q = 1 opcodes, p = 0 is 0xCD; the others are the DD, ED and FD
                    // prefixes handled earlier, so only CALL nn reaches here.
                    return q == 0 ? "PUSH " + ListPair(p, true) : "CALL " + ListWord();
                case 6:
                    return ALU_NAMES[y] + ListImmediate();
                default:
                    // The restart address is y * 8: y = 7 gives RST $38.
                    return "RST $" + (y * 8).ToString("X2");
            }
        }

        private string DecodeCB(int prefixStates, out string time)
        {
            string operand = null;
            if (listIndex != 0)
                operand = ListRegister(6, true); // the displacement comes before the opcode
            int op = ListByte();
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            if (operand == null)
                operand = REGISTER_NAMES[z];
            else if (z != 6 && x != 1)
                operand += "," + REGISTER_NAMES[z];
            bool inMemory = listIndex != 0 || z == 6;
            // Register 8; (HL) 12 for BIT, 15 otherwise; (IX+d) 16 for BIT, 19 otherwise; plus
            // prefixStates. Example: DD CB d 46 (BIT 0,(IX+d)) is 4 + 16 = 20.
            time = (prefixStates + (!inMemory ? 8 : x == 1 ? (listIndex != 0 ? 16 : 12) : (listIndex != 0 ? 19 : 15))).ToString();
            switch (x)
            {
                case 0: return ROTATE_NAMES[y] + operand;
                case 1: return "BIT " + y + "," + operand;
                case 2: return "RES " + y + "," + operand;
                default: return "SET " + y + "," + operand;
            }
        }

        private string DecodeED(out string time)
        {
            listIndex = 0;
            int op = ListByte();
            int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            time = "8";
            // x = 2 with z 0-3 and y 4-7 are the block transfers; the repeating rows (y 6-7) show
            // "21/16".
            if (op >> 6 == 2 && z <= 3 && y >= 4)
            {
                time = y >= 6 ? "21/16" : "16";
                return BLOCK_NAMES[y - 4, z];
            }
            // ED opcodes with x = 0 or 3, and x = 2 outside the block range, are listed as NOP.
            if (op >> 6 != 1)
                return "NOP";
            switch (z)
            {
                case 0:
                    time = "12";
                    // y = 6 would name "(HL)", so this form is spelled out as IN F,(C).
                    return y == 6 ? "IN F,(C)" : "IN " + REGISTER_NAMES[y] + ",(C)";
                case 1:
                    time = "12";
                    return y == 6 ? "OUT (C),0" : "OUT (C)," + REGISTER_NAMES[y];
                case 2:
                    time = "15";
                    // ED arithmetic always uses HL and PAIR_NAMES, so no index substitution
                    // applies.
                    return (q == 0 ? "SBC HL," : "ADC HL,") + PAIR_NAMES[p];
                case 3:
                    time = "20";
                    return q == 0 ? "LD (" + ListWord() + ")," + PAIR_NAMES[p] : "LD " + PAIR_NAMES[p] + ",(" + ListWord() + ")";
                case 4:
                    return "NEG";
                case 5:
                    time = "14";
                    return y == 1 ? "RETI" : "RETN";
                case 6:
                    // The mode text comes from INTERRUPT_MODES, indexed by y.
                    return "IM " + INTERRUPT_MODES[y];
                default:
                    // LD I/R forms cost 9, RRD/RLD 18, and the remaining y values listed as NOP 8.
                    time = y < 4 ? "9" : y < 6 ? "18" : "8";
                    switch (y)
                    {
                        case 0: return "LD I,A";
                        case 1: return "LD R,A";
                        case 2: return "LD A,I";
                        case 3: return "LD A,R";
                        case 4: return "RRD";
                        case 5: return "RLD";
                        default: return "NOP";
                    }
            }
        }
    }
}
