/*
 * Adds snapshot save and restore, debugger queries and a linear disassembler to the TLCS-900/H
 * core. GetSnapshot and SetSnapshot move the registers, PC, status register, F', interrupt nesting
 * and four fields per DMA channel in one matching order. Disassemble sets listAddress and
 * listLength, then ListInstruction dispatches on the first byte into ListPrefixed, which hands off
 * to ListSource, ListRegister or ListDestinationOperation. Every byte read goes through ListByte,
 * which grows listLength, so its final value is the instruction's length. Preassemble clears
 * listedLine, Disassemble marks each line start in it, and Program_InsidePreassembledCode reads it
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The TLCS-900/H's snapshot, debugger and disassembler side.
    /// </summary>
    public partial class TLCS_900H
    {
        /// <summary>
        /// Indexed by the 3-bit register field r of an opcode, so r = 0 is W and r = 1 is A.
        /// </summary>
        private static readonly string[] BYTE_NAMES = { "W", "A", "B", "C", "D", "E", "H", "L" };
        private static readonly string[] WORD_NAMES = { "WA", "BC", "DE", "HL", "IX", "IY", "IZ", "SP" };
        /// <summary>
        /// Indexed by the low nibble of a full register code. Bit 0 picks the high byte, bit 1 the
        /// upper word and bits 2-3 the register, so 5 gives "B" and 3 gives "QW".
        /// </summary>
        private static readonly string[] BANK_BYTE_NAMES = { "A", "W", "QA", "QW", "C", "B", "QC", "QB", "E", "D", "QE", "QD", "L", "H", "QL", "QH" };
        private static readonly string[] INDEX_NAMES = { "IX", "IY", "IZ", "SP" };
        private static readonly string[] ALU_NAMES = { "ADD", "ADC", "SUB", "SBC", "AND", "XOR", "OR", "CP" };
        private static readonly string[] SHIFT_NAMES = { "RLC", "RRC", "RL", "RR", "SLA", "SRA", "SLL", "SRL" };
        /// <summary>
        /// Indexed by a 4-bit condition code; ConditionPrefix drops code 8 ("T"), so an
        /// unconditional jump prints no condition.
        /// </summary>
        private static readonly string[] CONDITION_NAMES = { "F", "LT", "LE", "ULE", "OV", "MI", "Z", "C", "T", "GE", "GT", "UGT", "NOV", "PL", "NZ", "NC" };
        /// <summary>
        /// Indexed by r 0-4, matching the 0x20-0x24 and 0x28-0x2C operation groups.
        /// </summary>
        private static readonly string[] CARRY_NAMES = { "ANDCF", "ORCF", "XORCF", "LDCF", "STCF" };
        private static readonly string[] BIT_NAMES = { "RES", "SET", "CHG", "BIT", "TSET" };
        private static readonly string[] BLOCK_NAMES = { "LDI", "LDIR", "LDD", "LDDR", "CPI", "CPIR", "CPD", "CPDR" };
        private static readonly string[] MULTIPLY_NAMES = { "MUL", "MULS", "DIV", "DIVS" };
        /// <summary>
        /// Indexed by size 0, 1 or 2, the same values ListImmediate turns into 1, 2 or 4 bytes.
        /// </summary>
        private static readonly string[] SIZE_SUFFIX = { "", "W", "L" };

        /// <summary>
        /// Addresses where the last listing started a line, so the debugger can tell whether the
        /// PC still lands on one.
        /// </summary>
        private BitArray listedLine;
        /// <summary>
        /// Set after a RESET or START header is returned, so the next call at the same address
        /// decodes the instruction instead of repeating the header.
        /// </summary>
        private bool markedLocation;
        /// <summary>
        /// Start of the instruction being decoded; ListByte reads at listAddress + listLength and
        /// then increments listLength.
        /// </summary>
        private uint listAddress;
        private int listLength;

        ////////////////////////
        // Snapshot methods

        public override bool GetSnapshot(Snapshot snapshot)
        {
            // The base state is written first; a false result stops before any CPU state is
            // written.
            if (!base.GetSnapshot(snapshot))
                return false;

            // SetSnapshot reads these values back in exactly this order, so both methods must
            // change together.
            for (int i = 0; i < register.Length; i++)
                snapshot.Write(register[i]);
            snapshot.Write(programCounter);
            snapshot.Write(StatusRegister);
            snapshot.Write(registerF_);
            snapshot.Write(interruptNesting);
            foreach (DMA channel in dmaRegister)
            {
                snapshot.Write(channel.source);
                snapshot.Write(channel.destination);
                snapshot.Write(channel.counter);
                snapshot.Write(channel.mode);
            }
            return true;
        }

        /// <summary>
        /// The DMA channels are filled in place, so the peripherals that share them keep seeing
        /// the same objects.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            // Mirrors GetSnapshot's order; a false result from the base leaves every CPU field
            // untouched.
            if (!base.SetSnapshot(snapshot))
                return false;

            for (int i = 0; i < register.Length; i++)
                register[i] = snapshot.ReadUInt();
            programCounter = snapshot.ReadUInt();
            StatusRegister = snapshot.ReadUShort();
            registerF_ = snapshot.ReadByte();
            interruptNesting = snapshot.ReadUShort();
            foreach (DMA channel in dmaRegister)
            {
                channel.source = snapshot.ReadUInt();
                channel.destination = snapshot.ReadUInt();
                channel.counter = snapshot.ReadUShort();
                channel.mode = snapshot.ReadByte();
            }
            return true;
        }

        ////////////////////////
        // Methods for debugging

        public override uint ProgramCounter() { return programCounter & memory.accessMask; }
        public override uint ProgramCounter_Unmasked() { return programCounter; }
        public override bool Program_AtBeginning() { return totalCyclesSpent == 0; }
        public override bool Program_InsideSubroutine() { return callStackFrom.Count > 1; }
        public override int GetCallStackSize() { return callStackFrom.Count; }
        /// <summary>
        /// False before the first Preassemble. The index is masked with ADDRESS_MASK, which matches
        /// the BitArray's length of ADDRESS_MASK + 1.
        /// </summary>
        public override bool Program_InsidePreassembledCode() { return listedLine != null && listedLine[(int)(programCounter & ADDRESS_MASK)]; }

        /// <summary>
        /// True on CALL, CALR, CALL cc,mem and SWI, the instructions the debugger can step over.
        /// </summary>
        public override bool Program_OnSubroutine()
        {
            // 0x1C and 0x1D are CALL with a 16- or 24-bit address, 0x1E is CALR, and 0xF8-0xFF is
            // SWI n.
            int opcode = memory.ReadByte(programCounter);
            if (opcode == 0x1C || opcode == 0x1D || opcode == 0x1E || opcode >= 0xF8)
                return true;
            // 0xB0-0xBF and 0xF0-0xF5 are destination prefixes. An operation byte in 0xE0-0xEF
            // after their operand decodes as CALL cc in ListDestinationOperation.
            if ((opcode >= 0xB0 && opcode < 0xC0) || (opcode >= 0xF0 && opcode <= 0xF5))
            {
                // This reuses the listing cursor. Disassemble resets both fields at the start of
                // each instruction, so this does not disturb a listing.
                listAddress = programCounter;
                listLength = 1;
                // Called only to move listLength past the operand bytes; the returned text is
                // dropped.
                ListDestination(opcode);
                int next = memory.ReadByte((programCounter + (uint)listLength) & memory.accessMask);
                return next >= 0xE0 && next < 0xF0;
            }
            return false;
        }

        public override void ProgramCounter(uint address)
        {
            programCounter = address & memory.accessMask;
        }

        /// <summary>
        /// The first character is a prefix such as '$'. Text that does not parse leaves PC as it
        /// is.
        /// </summary>
        public override void ProgramCounter(string addressStr)
        {
            try
            {
                // Skips the prefix and parses the rest as hex, e.g. "$1234AB" becomes 0x1234AB
                // before masking. An empty string or bad digits throw and are caught.
                programCounter = (uint)Convert.ToInt32(addressStr.Substring(1), 16) & memory.accessMask;
            }
            catch (Exception) { }
        }

        public override string GetActiveProgramLine()
        {
            // Always six hex digits, the same format Disassemble uses for Location.
            return "$" + (programCounter & memory.accessMask).ToString("X6");
        }

        /// <summary>
        /// The memory address of an instruction's "($nnnn)" or "($nnnnnn)" operand, or -1 (the
        /// two-digit "($nn)" form is kept for the I/O registers and counts as memory too).
        /// </summary>
        public override int GetMemoryLocation(string instruction)
        {
            // Only the first "($" counts. E.g. "LD A,($1234)" gives start 5 and end 11, so the
            // substring from 7, four characters long, is "1234", returned as 0x1234.
            // Register-indirect forms such as "(XIX+$4)" have no "($" and give -1.
            int start = instruction.IndexOf("($");
            if (start == -1)
                return -1;
            int end = instruction.IndexOf(')', start);
            if (end == -1)
                return -1;
            try
            {
                // Text between the markers that is not hex throws and falls through to -1.
                return Convert.ToInt32(instruction.Substring(start + 2, end - start - 2), 16);
            }
            catch (Exception) { }
            return -1;
        }

        /// <summary>
        /// Fills the fixed layout the debugger shows; rows 14, 31 and 35 are spacers. Status
        /// marks a difference from checkState, which must be a TLCS_900H when it is not null.
        /// </summary>
        public override bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            // A null checkState stays null, and every Status then comes out false. A CPU of
            // another type throws here.
            TLCS_900H check = (TLCS_900H)checkState;
            dataBlock[0].Data = "Program counter";
            dataBlock[0].Value = "$" + (programCounter & ADDRESS_MASK).ToString("X6");
            dataBlock[0].Status = false;
            string[] names = { "XWA", "XBC", "XDE", "XHL" };
            // The shown XWA-XHL are the current bank's slots register[bank * 4 + i], e.g. bank 2
            // shows XWA from register[8]. The check side uses its own bank, so after a bank switch
            // different slots are compared.
            for (int i = 0; i < 4; i++)
                StatusLong(dataBlock, 1 + i, names[i], register[registerBank * 4 + i], check?.register[check.registerBank * 4 + i]);
            // XIX, XIY, XIZ and XSP sit in register[16..19] and are the same in every bank.
            for (int i = 0; i < 4; i++)
                StatusLong(dataBlock, 5 + i, "X" + INDEX_NAMES[i], register[16 + i], check?.register[16 + i]);
            dataBlock[9].Data = "Status register";
            dataBlock[9].Value = "$" + StatusRegister.ToString("X4");
            dataBlock[9].Status = check != null && StatusRegister != check.StatusRegister;
            dataBlock[10].Data = "Register F'";
            dataBlock[10].Value = "$" + registerF_.ToString("X2");
            dataBlock[10].Status = check != null && registerF_ != check.registerF_;
            dataBlock[11].Data = "Interrupts";
            dataBlock[11].Value = "Mask " + interruptMask + " Nest " + interruptNesting;
            dataBlock[11].Status = check != null && (interruptMask != check.interruptMask || interruptNesting != check.interruptNesting);
            dataBlock[12].Data = "Register bank";
            dataBlock[12].Value = registerBank.ToString();
            dataBlock[12].Status = check != null && registerBank != check.registerBank;
            dataBlock[13].Data = "State";
            dataBlock[13].Value = state == HALT ? "Halt" : "Run";
            dataBlock[13].Status = check != null && state != check.state;

            // Section header rows (15, 22, 32, 36) carry only a title and set Status to true.
            dataBlock[15].Data = "Flags"; dataBlock[15].Status = true;
            string[] flagNames = { "Sign", "Zero", "Half carry", "Parity/Overflow", "Subtract", "Carry" };
            int[] flagBits = { FLAG_S, FLAG_Z, FLAG_H, FLAG_V, FLAG_N, FLAG_C };
            for (int i = 0; i < flagBits.Length; i++)
            {
                dataBlock[16 + i].Data = flagNames[i];
                // These bits come from the live F register; F' is shown only as a whole byte in
                // row 10.
                dataBlock[16 + i].Value = (registerF & flagBits[i]) != 0 ? "1" : "0";
                dataBlock[16 + i].Status = check != null && (registerF & flagBits[i]) != (check.registerF & flagBits[i]);
            }

            dataBlock[22].Data = "Micro DMA"; dataBlock[22].Status = true;
            // Two rows per channel, so the four channels fill rows 23-30.
            for (int i = 0; i < 4; i++)
            {
                DMA channel = dmaRegister[i];
                dataBlock[23 + 2 * i].Data = "DMA" + i + " src/dst";
                dataBlock[23 + 2 * i].Value = "$" + (channel.source & ADDRESS_MASK).ToString("X6") + " $" + (channel.destination & ADDRESS_MASK).ToString("X6");
                dataBlock[23 + 2 * i].Status = check != null && (channel.source != check.dmaRegister[i].source || channel.destination != check.dmaRegister[i].destination);
                dataBlock[24 + 2 * i].Data = "DMA" + i + " count/mode";
                dataBlock[24 + 2 * i].Value = channel.counter + " $" + channel.mode.ToString("X2");
                dataBlock[24 + 2 * i].Status = check != null && (channel.counter != check.dmaRegister[i].counter || channel.mode != check.dmaRegister[i].mode);
            }

            dataBlock[32].Data = "Counters"; dataBlock[32].Status = true;
            dataBlock[33].Data = "Instructions";
            // Counts above one million are shown in thousands, rounded down, e.g. 2,345,678 shows
            // as "2345K".
            dataBlock[33].Value = totalInstructionsExecuted > 1000000 ? (totalInstructionsExecuted / 1000).ToString() + "K" : totalInstructionsExecuted.ToString();
            dataBlock[33].Status = false;
            dataBlock[34].Data = "CPU cycles";
            dataBlock[34].Value = totalCyclesSpent > 1000000 ? (totalCyclesSpent / 1000).ToString() + "K" : totalCyclesSpent.ToString();
            dataBlock[34].Status = false;

            // The four most recent calls; unused rows are cleared.
            dataBlock[36].Data = "Call stack"; dataBlock[36].Status = true;
            // With 6 entries, first is 2 and rows 37-40 show entries 2-5. With 2 entries, rows
            // 37-38 show them and rows 39-40 are cleared.
            int first = Math.Max(0, callStackFrom.Count - 4);
            for (int i = 0; i < 4; i++)
            {
                bool used = first + i < callStackFrom.Count;
                dataBlock[37 + i].Data = used ? "$" + (callStackFrom[first + i] & ADDRESS_MASK).ToString("X6") + "      ->" : null;
                dataBlock[37 + i].Value = used ? "$" + (callStackTo[first + i] & ADDRESS_MASK).ToString("X6") : null;
                dataBlock[37 + i].Status = false;
            }

            // The watches: -1 is an empty slot; otherwise the little-endian word at the address.
            for (int i = 0; i < watches.Length; i++)
            {
                // The mask makes -1 a large address, but that value is read only when the slot is
                // not -1.
                uint address = (uint)watches[i] & ADDRESS_MASK;
                dataBlock[41 + i].Data = watches[i] == -1 ? "----------" : "Watch $" + address.ToString("X6");
                dataBlock[41 + i].Value = watches[i] == -1 ? "--------" : memory.ReadWord(address).ToString("X4");
                // Compared against the memory of checkState itself, so this row works for any CPU
                // type passed in.
                dataBlock[41 + i].Status = watches[i] != -1 && checkState != null && memory.ReadWord(address) != checkState.memory.ReadWord(address);
            }
            return true;
        }

        /// <summary>
        /// A null check means no comparison, so Status is false.
        /// </summary>
        private static void StatusLong(List<DataValue> dataBlock, int row, string name, uint value, uint? check)
        {
            dataBlock[row].Data = "Register " + name;
            dataBlock[row].Value = "$" + value.ToString("X8");
            dataBlock[row].Status = check != null && check != value;
        }

        ////////////////////////
        // Methods for disassembling

        /// <summary>
        /// The listing decodes its ranges linearly, so the only preparation is to forget the line
        /// starts of the last listing.
        /// </summary>
        protected override void Preassemble()
        {
            // One bit for every address in ADDRESS_MASK's range. It is allocated once and reused
            // by later listings.
            if (listedLine == null)
                listedLine = new BitArray((int)ADDRESS_MASK + 1);
            else
                listedLine.SetAll(false);
            // Cleared so a new listing can open with its RESET or START header.
            markedLocation = false;
        }

        /// <summary>
        /// Lists one instruction at disassemblerProgramCounter: Location "$nnnnnn", the instruction
        /// in Toshiba's syntax with "$" hex operands (memory as "($nn)", "($nnnn)" or "($nnnnnn)")
        /// and its bytes as comment. The reset entry and the program's start get a header line
        /// first. An instruction that would run over the current PC is cut to a one-byte "DB", so
        /// the PC always starts a line.
        /// </summary>
        protected override ProgramLine Disassemble()
        {
            ProgramLine line = new ProgramLine();
            uint address = disassemblerProgramCounter & ADDRESS_MASK;
            // The reset entry is the 32-bit value at VECTOR_TABLE. An initialProgramCounter of 0
            // means there is no separate start marker.
            uint resetAddress = memory.ReadDoubleWord(VECTOR_TABLE) & ADDRESS_MASK;

            // The header does not advance disassemblerProgramCounter, so the following call lands
            // on the same address with markedLocation set and lists the real instruction.
            if (!markedLocation && (address == resetAddress || (initialProgramCounter != 0 && address == initialProgramCounter)))
            {
                line.Location = "#####";
                line.Instruction = address == resetAddress ? "RESET" : "START";
                line.Comment = "";
                line.Time = "";
                markedLocation = true;
                return line;
            }
            // Cleared after one instruction, so the header is given only once each time the
            // listing reaches that address.
            markedLocation = false;

            line.Location = "$" + address.ToString("X6");
            listAddress = address;
            listLength = 0;
            // listLength holds the instruction's byte count once ListInstruction returns.
            string instruction = ListInstruction();
            uint current = programCounter & ADDRESS_MASK;
            // E.g. an instruction at $1000 with 4 bytes while PC is $1002: PC lies strictly
            // inside, so one "DB" byte is listed. Later lines step forward until one starts
            // exactly at $1002. A PC equal to address needs no cut.
            if (current > address && current < address + listLength)
            {
                listLength = 1;
                instruction = "DB $" + memory.ReadByte(address).ToString("X2");
            }

            StringBuilder bytes = new StringBuilder();
            // Bytes separated by single spaces, e.g. "1C 34 12" for CALL $1234.
            for (int i = 0; i < listLength; i++)
                bytes.Append(memory.ReadByte((address + (uint)i) & memory.accessMask).ToString("X2")).Append(i < listLength - 1 ? " " : "");
            line.Instruction = instruction;
            line.Comment = bytes.ToString();
            line.Time = "";
            // Read by Program_InsidePreassembledCode to tell whether PC falls on a listed line
            // start.
            listedLine[(int)address] = true;
            // The counter advances unmasked; the mask at the top of the next call keeps the
            // address in range.
            disassemblerProgramCounter += (uint)listLength;
            return line;
        }

        private int ListByte()
        {
            // Post-increment: the byte at the current offset is read, then listLength grows by
            // one.
            return memory.ReadByte((listAddress + (uint)listLength++) & memory.accessMask);
        }

        private uint ListValue(int bytes)
        {
            // Little-endian, so bytes 34 12 give 0x1234.
            uint value = 0;
            for (int i = 0; i < bytes; i++)
                value |= (uint)ListByte() << (i * 8);
            return value;
        }

        private static string Hex(uint value, int digits)
        {
            return "$" + value.ToString("X" + digits);
        }

        private static string Signed(int value)
        {
            // E.g. -2 gives "-$2" and 16 gives "+$10". Callers pass only sbyte or short values.
            return (value < 0 ? "-$" : "+$") + Math.Abs(value).ToString("X");
        }

        private string ListImmediate(int size)
        {
            // Size 0 reads 1 byte as 2 digits, size 1 reads 2 bytes as 4 digits, and size 2 reads
            // 4 bytes as 8 digits.
            return Hex(ListValue(1 << size), 2 << size);
        }

        /// <summary>
        /// The name of a full register code, e.g. A, QW, XIX, or RA3 and XHL1 in a given bank and
        /// A' in the previous one.
        /// </summary>
        private static string RegisterName(int code, int size)
        {
            // Codes 0xF0-0xFF name XIX, XIY, XIZ and XSP or their parts. E.g. 0xF5 as a byte:
            // (0xF5 >> 2) & 3 is 1, giving IY; bit 1 is clear and bit 0 is set, so the name is
            // "IYH".
            if (code >= 0xF0)
            {
                string index = INDEX_NAMES[(code >> 2) & 3];
                if (size == LONG) return "X" + index;
                if (size == WORD) return ((code & 2) != 0 ? "Q" : "") + index;
                return ((code & 2) != 0 ? "Q" : "") + index + ((code & 1) != 0 ? "H" : "L");
            }
            // E.g. byte code 0x25 gives BANK_BYTE_NAMES[5] = "B". Word code 0x26 has bit 1 set and
            // (0x26 >> 2) & 3 = 1, so it gives "QBC".
            string name = size == BYTE ? BANK_BYTE_NAMES[code & 0x0F] : size == WORD ? ((code & 2) != 0 ? "Q" : "") + WORD_NAMES[(code >> 2) & 3] : "X" + WORD_NAMES[(code >> 2) & 3];
            // Codes 0xE0-0xEF print with no suffix and 0xD0-0xDF with a prime. Lower codes append
            // the bank from bits 4-5, e.g. 0x25 becomes "RB2" and long 0x24 becomes "XBC2".
            if (code >= 0xE0) return name;
            if (code >= 0xD0) return name + "'";
            return (size == LONG ? "" : "R") + name + ((code >> 4) & 3);
        }

        private static string Register3(int r, int size)
        {
            return size == BYTE ? BYTE_NAMES[r] : size == WORD ? WORD_NAMES[r] : "X" + WORD_NAMES[r];
        }

        private static string ControlName(int cr, int size)
        {
            // Long registers 0x00-0x0C are DMAS0-3 and 0x10-0x1C are DMAD0-3; word 0x20-0x2C are
            // DMAC0-3. Byte 0x22, 0x26, 0x2A and 0x2E are DMAM0-3, and word 0x3C is INTNEST.
            // Anything else prints as hex, e.g. long 0x14 gives DMAD1.
            if (size == LONG && cr < 0x20 && (cr & 3) == 0)
                return (cr < 0x10 ? "DMAS" : "DMAD") + ((cr >> 2) & 3);
            if (size == WORD && cr >= 0x20 && cr < 0x30 && (cr & 3) == 0)
                return "DMAC" + ((cr >> 2) & 3);
            if (size == BYTE && cr >= 0x20 && cr < 0x30 && (cr & 3) == 2)
                return "DMAM" + ((cr >> 2) & 3);
            if (size == WORD && cr == 0x3C)
                return "INTNEST";
            return Hex((uint)cr, 2);
        }

        private string ListInstruction()
        {
            int op = ListByte();
            // 0x80 and above are prefix bytes whose operation follows later.
            if (op >= 0x80)
                return ListPrefixed(op);
            int r = op & 7;
            switch (op)
            {
                case 0x00: return "NOP";
                case 0x02: return "PUSH SR";
                case 0x03: return "POP SR";
                case 0x05: return "HALT";
                // The next byte's low three bits are the interrupt level; level 7 is listed as DI.
                case 0x06: { int n = ListByte() & 7; return n == 7 ? "DI" : "EI " + n; }
                case 0x07: return "RETI";
                // In memory the address byte comes before the value byte, so the target is read
                // first.
                case 0x08: { string target = "(" + ListImmediate(BYTE) + ")"; return "LD " + target + "," + ListImmediate(BYTE); }
                case 0x09: return "PUSH " + ListImmediate(BYTE);
                case 0x0A: { string target = "(" + ListImmediate(BYTE) + ")"; return "LDW " + target + "," + ListImmediate(WORD); }
                case 0x0B: return "PUSHW " + ListImmediate(WORD);
                case 0x0C: return "INCF";
                case 0x0D: return "DECF";
                case 0x0E: return "RET";
                case 0x0F: return "RETD " + Hex(ListValue(2), 4);
                case 0x10: return "RCF";
                case 0x11: return "SCF";
                case 0x12: return "CCF";
                case 0x13: return "ZCF";
                case 0x14: return "PUSH A";
                case 0x15: return "POP A";
                case 0x16: return "EX F,F'";
                case 0x17: return "LDF " + (ListByte() & 3);
                case 0x18: return "PUSH F";
                case 0x19: return "POP F";
                case 0x1A: return "JP " + Hex(ListValue(2), 4);
                case 0x1B: return "JP " + Hex(ListValue(3), 6);
                case 0x1C: return "CALL " + Hex(ListValue(2), 4);
                case 0x1D: return "CALL " + Hex(ListValue(3), 6);
                // The displacement is relative to the end of the 3-byte instruction. E.g. at $1000
                // with d = +$10, the target is $1003 + $10 = $1013.
                case 0x1E: { int d = (short)ListValue(2); return "CALR " + Hex((uint)(listAddress + listLength + d) & ADDRESS_MASK, 6); }
            }
            // Groups of eight opcodes share an operation and take the register from r, e.g.
            // 0x20-0x27 is LD r,n.
            switch (op >> 3)
            {
                case 4: return "LD " + BYTE_NAMES[r] + "," + ListImmediate(BYTE);
                case 5: return "PUSH " + WORD_NAMES[r];
                case 6: return "LD " + WORD_NAMES[r] + "," + ListImmediate(WORD);
                case 7: return "PUSH X" + WORD_NAMES[r];
                case 8: return "LD X" + WORD_NAMES[r] + "," + ListImmediate(LONG);
                case 9: return "POP " + WORD_NAMES[r];
                case 11: return "POP X" + WORD_NAMES[r];
                // 0x60-0x6F: JR with an 8-bit displacement and condition from the low nibble. E.g.
                // at $2000, 0x6E with FE is NZ with d = -2, so the target is $2002 - 2 = $2000.
                case 12:
                case 13:
                    {
                        int d = (sbyte)ListByte();
                        return "JR " + ConditionPrefix(op & 0x0F) + Hex((uint)(listAddress + listLength + d) & ADDRESS_MASK, 6);
                    }
                // 0x70-0x7F: JRL, the same conditions with a 16-bit displacement.
                case 14:
                case 15:
                    {
                        int d = (short)ListValue(2);
                        return "JRL " + ConditionPrefix(op & 0x0F) + Hex((uint)(listAddress + listLength + d) & ADDRESS_MASK, 6);
                    }
            }
            // Unknown opcodes list as one DB byte, so the listing moves on one byte at a time.
            return "DB " + Hex((uint)op, 2);
        }

        private static string ConditionPrefix(int cc)
        {
            return cc == 8 ? "" : CONDITION_NAMES[cc] + ",";
        }

        private string ListPrefixed(int op)
        {
            if (op == 0xF7)
            {
                // LDX spreads its operands over six bytes. Bytes 1, 3 and 5 are skipped, but they
                // still count toward listLength.
                ListByte();
                string target = "(" + ListImmediate(BYTE) + ")";
                ListByte();
                string value = ListImmediate(BYTE);
                ListByte();
                return "LDX " + target + "," + value;
            }
            if (op >= 0xF8)
                return "SWI " + (op & 7);
            int group = op >> 4, low = op & 0x0F;
            // 0x80-0xBF address memory through a 32-bit register in low & 7, with an 8-bit signed
            // displacement when bit 3 is set. Groups 8, 9 and A are byte, word and long sources;
            // group B is a destination.
            if (op < 0xC0)
            {
                string operand = "(X" + WORD_NAMES[low & 7] + ((low & 8) != 0 ? Signed((sbyte)ListByte()) : "") + ")";
                if (group == 0xB)
                    return ListDestinationOperation(operand);
                // The pointer register goes along only without a displacement, since the block
                // instructions need a plain (XRR) operand.
                return ListSource(group == 0x8 ? BYTE : group == 0x9 ? WORD : LONG, operand, (low & 8) == 0 ? low & 7 : -1);
            }
            // Groups C, D and E give kind 0-2, the operand size; group F gives kind 3, a
            // destination prefix.
            int kind = group - 0xC;
            // 0xC8-0xEF with bit 3 set name a register by r. The second name is the next size up,
            // used by MUL and DIV.
            if (low >= 8 && kind < 3)
                return ListRegister(kind, RegisterCode(low & 7, kind), Register3(low & 7, kind), Register3(low & 7, kind + 1));
            if (low == 7 && kind < 3)
            {
                int code = ListByte();
                // A full register code follows. The wide name clears bit 0 for bytes and bits 0-1
                // for words, e.g. byte 0xE1 (W) widens to 0xE0, which is "WA" as a word.
                return ListRegister(kind, code, RegisterName(code, kind), RegisterName(kind == BYTE ? code & ~1 : code & ~3, kind + 1));
            }
            if (low == 6)
                return "DB " + Hex((uint)op, 2);
            // F3 followed by 0x13 is LDAR, with a 16-bit displacement from the address after it.
            // E.g. at $1000 with d = $10, the target is $1004 + $10 = $1014. In the following
            // byte, 0x3x picks a long register and any other value a word register.
            if (low == 3 && kind == 3 && memory.ReadByte((listAddress + (uint)listLength) & memory.accessMask) == 0x13)
            {
                ListByte();
                int d = (short)ListValue(2);
                uint target = (uint)(listAddress + listLength + d) & ADDRESS_MASK;
                int next = ListByte();
                return "LDAR " + ((next & 0xF0) == 0x30 ? "X" : "") + WORD_NAMES[next & 7] + "," + Hex(target, 6);
            }
            // What remains is low 0-5, the memory forms that ListMemory decodes.
            string memoryOperand = ListMemory(low);
            return kind == 3 ? ListDestinationOperation(memoryOperand) : ListSource(kind, memoryOperand, -1);
        }

        /// <summary>
        /// Reads a destination prefix's operand bytes, so the next byte is its operation.
        /// </summary>
        private string ListDestination(int op)
        {
            int low = op & 0x0F;
            if (op < 0xC0)
                return "(X" + WORD_NAMES[low & 7] + ((low & 8) != 0 ? Signed((sbyte)ListByte()) : "") + ")";
            return ListMemory(low);
        }

        private string ListMemory(int form)
        {
            // Forms 0-2 are absolute 8-, 16- and 24-bit addresses. Form 3 uses a mode byte. Form 4
            // is pre-decrement and form 5 is post-increment.
            switch (form)
            {
                case 0: return "(" + ListImmediate(BYTE) + ")";
                case 1: return "(" + ListImmediate(WORD) + ")";
                case 2: return "(" + Hex(ListValue(3), 6) + ")";
                case 3:
                    {
                        int mode = ListByte();
                        // Mode bits 0-1: 0 is a plain register, 1 adds a 16-bit signed
                        // displacement, and 2-3 add an index register. Only a mode byte of exactly
                        // 0x03 makes the index a byte register.
                        switch (mode & 3)
                        {
                            case 0: return "(" + RegisterName(mode, LONG) + ")";
                            case 1: return "(" + RegisterName(mode & 0xFC, LONG) + Signed((short)ListValue(2)) + ")";
                            default:
                                {
                                    int baseCode = ListByte(), indexCode = ListByte();
                                    return "(" + RegisterName(baseCode, LONG) + "+" + RegisterName(indexCode, mode == 0x03 ? BYTE : WORD) + ")";
                                }
                        }
                    }
                default:
                    {
                        int mode = ListByte();
                        string name = RegisterName(mode & 0xFC, LONG);
                        // Mode bits 0-1 give the step: none, ":2", ":4" or ":8". E.g. mode 0xF6 in
                        // form 5 gives "(XIY+:4)".
                        string step = (mode & 3) == 0 ? "" : ":" + (1 << (mode & 3));
                        return form == 4 ? "(-" + name + step + ")" : "(" + name + "+" + step + ")";
                    }
            }
        }

        private string ListRegister(int size, int code, string name, string wideName)
        {
            int op = ListByte(), r = op & 7;
            // For long operands MUL and DIV name the register itself, since there is no larger
            // size.
            string bigger = size == LONG ? name : wideName;
            switch (op)
            {
                case 0x03: return "LD " + name + "," + ListImmediate(size);
                case 0x04: return "PUSH " + name;
                case 0x05: return "POP " + name;
                case 0x06: return "CPL " + name;
                case 0x07: return "NEG " + name;
                case 0x08: case 0x09: case 0x0A: case 0x0B: return MULTIPLY_NAMES[op & 3] + " " + bigger + "," + ListImmediate(size);
                // LINK, UNLK and MULA act on the 32-bit register that holds the named part.
                case 0x0C: return "LINK " + RegisterName(code & ~3, LONG) + "," + Hex(ListValue(2), 4);
                case 0x0D: return "UNLK " + RegisterName(code & ~3, LONG);
                case 0x0E: return "BS1F A," + name;
                case 0x0F: return "BS1B A," + name;
                case 0x10: return "DAA " + name;
                case 0x12: return "EXTZ " + name;
                case 0x13: return "EXTS " + name;
                case 0x14: return "PAA " + name;
                case 0x16: return "MIRR " + name;
                case 0x19: return "MULA " + RegisterName(code & ~3, LONG);
                // The target is relative to the end of the displacement byte, as with JR.
                case 0x1C: { int d = (sbyte)ListByte(); return "DJNZ " + name + "," + Hex((uint)(listAddress + listLength + d) & ADDRESS_MASK, 6); }
                // 0x20-0x24 take the bit number from the next byte's low nibble; 0x28-0x2C take it
                // from A.
                case 0x20: case 0x21: case 0x22: case 0x23: case 0x24: return CARRY_NAMES[r] + " " + (ListByte() & 0x0F) + "," + name;
                case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x2C: return CARRY_NAMES[r] + " A," + name;
                case 0x2E: return "LDC " + ControlName(ListByte(), size) + "," + name;
                case 0x2F: return "LDC " + name + "," + ControlName(ListByte(), size);
                case 0x30: case 0x31: case 0x32: case 0x33: case 0x34: return BIT_NAMES[r] + " " + (ListByte() & 0x0F) + "," + name;
                // op & 3 of 0, 1 or 2 gives a step of 1, 2 or 4. The listed value is the word plus
                // the step, e.g. 0x39 with $0006 lists "MINC2 $0008".
                case 0x38: case 0x39: case 0x3A: return "MINC" + (1 << (op & 3)) + " " + Hex(ListValue(2) + (1u << (op & 3)), 4) + "," + name;
                case 0x3C: case 0x3D: case 0x3E: return "MDEC" + (1 << (op & 3)) + " " + Hex(ListValue(2) + (1u << (op & 3)), 4) + "," + name;
            }
            switch (op >> 3)
            {
                // 0x40-0x5F: MUL, MULS, DIV and DIVS with the result register r taken at the next
                // size up.
                case 8: case 9: case 10: case 11: return MULTIPLY_NAMES[(op >> 3) & 3] + " " + Register3(r, size + 1) + "," + name;
                // r = 0 stands for 8, so the count runs from 1 to 8.
                case 12: return "INC " + (r == 0 ? 8 : r) + "," + name;
                case 13: return "DEC " + (r == 0 ? 8 : r) + "," + name;
                case 14: case 15: return "SCC " + CONDITION_NAMES[op & 0x0F] + "," + name;
                // Groups with bit 3 set, from 0x88 up to 0xF8, are all matched here. LD to and
                // from r, LD of a 3-bit immediate, EX, ALU with an immediate, CP with an
                // immediate, and shifts by a count (0 meaning 16) or by A.
                case 0x11: return "LD " + Register3(r, size) + "," + name;
                case 0x13: return "LD " + name + "," + Register3(r, size);
                case 0x15: return "LD " + name + "," + r;
                case 0x17: return "EX " + Register3(r, size) + "," + name;
                case 0x19: return ALU_NAMES[r] + " " + name + "," + ListImmediate(size);
                case 0x1B: return "CP " + name + "," + r;
                case 0x1D: { int n = ListByte() & 0x0F; return SHIFT_NAMES[r] + " " + (n == 0 ? 16 : n) + "," + name; }
                case 0x1F: return SHIFT_NAMES[r] + " A," + name;
            }
            // Only opcodes with bit 3 clear reach this point. Bits 4-6 pick the operation, e.g.
            // 0x80 is ADD and 0xF0 is CP.
            if (op >= 0x80)
                return ALU_NAMES[(op >> 4) & 7] + " " + Register3(r, size) + "," + name;
            return "DB " + Hex((uint)op, 2);
        }

        private string ListSource(int size, string operand, int pointer)
        {
            int op = ListByte(), r = op & 7;
            string suffix = SIZE_SUFFIX[size];
            // With bit 3 clear the register is the destination; with bit 3 set the memory operand
            // is.
            if (op >= 0x80)
            {
                string name = ALU_NAMES[(op >> 4) & 7];
                return (op & 8) == 0 ? name + " " + Register3(r, size) + "," + operand : name + " " + operand + "," + Register3(r, size);
            }
            if (size == LONG && op >= 0x40 && (op >> 3) != 14)      // MUL...DIVS, INC, DEC, shifts: bytes and words only
                return "DB " + Hex((uint)op, 2);
            switch (op >> 3)
            {
                case 0:
                    if (op == 0x04 && size != LONG) return "PUSH" + suffix + " " + operand;
                    if (op == 0x06 && size == BYTE) return "RLD A," + operand;
                    if (op == 0x07 && size == BYTE) return "RRD A," + operand;
                    break;
                case 2:
                    // The source is the register from the prefix and the destination is the one
                    // before it. E.g. pointer 3 with op 0x11 gives "LDIR (XDE+),(XHL+)". The CP
                    // forms (bit 2 set) compare A or WA with the source.
                    if (pointer >= 0 && size != LONG)
                        return BLOCK_NAMES[r] + suffix + ((op & 4) == 0 ? " (X" + WORD_NAMES[pointer - 1 & 7] + "+),(X" + WORD_NAMES[pointer] + "+)" : " " + (size == BYTE ? "A" : "WA") + ",(X" + WORD_NAMES[pointer] + "+)");
                    break;
                case 3:
                    // A memory-to-memory copy whose destination is a 16-bit absolute address.
                    if (op == 0x19) return "LD" + suffix + " (" + ListImmediate(WORD) + ")," + operand;
                    break;
                case 4: return "LD " + Register3(r, size) + "," + operand;
                case 6: return "EX " + operand + "," + Register3(r, size);
                // 0x38-0x3F apply an ALU operation with an immediate of the operand's size to
                // memory.
                case 7: return ALU_NAMES[r] + suffix + " " + operand + "," + ListImmediate(size);
                case 8: case 9: case 10: case 11: return MULTIPLY_NAMES[(op >> 3) & 3] + " " + Register3(r, size + 1) + "," + operand;
                case 12: return "INC" + suffix + " " + (r == 0 ? 8 : r) + "," + operand;
                case 13: return "DEC" + suffix + " " + (r == 0 ? 8 : r) + "," + operand;
                // 0x78-0x7F shift or rotate the memory operand once.
                case 15: return SHIFT_NAMES[r] + suffix + " " + operand;
            }
            return "DB " + Hex((uint)op, 2);
        }

        private string ListDestinationOperation(string operand)
        {
            int op = ListByte(), r = op & 7;
            switch (op)
            {
                // The operation byte after a destination prefix; the prefix's operand bytes have
                // already been consumed.
                case 0x00: return "LD " + operand + "," + ListImmediate(BYTE);
                case 0x02: return "LDW " + operand + "," + ListImmediate(WORD);
                case 0x04: return "POP " + operand;
                case 0x06: return "POPW " + operand;
                case 0x14: return "LD " + operand + ",(" + ListImmediate(WORD) + ")";
                case 0x16: return "LDW " + operand + ",(" + ListImmediate(WORD) + ")";
                case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x2C: return CARRY_NAMES[r] + " A," + operand;
            }
            switch (op >> 3)
            {
                // LDA lists the effective-address expression without its parentheses, e.g.
                // "(XIX+$4)" becomes "XIX+$4".
                case 4: return "LDA " + WORD_NAMES[r] + "," + operand.Substring(1, operand.Length - 2);
                case 6: return "LDA X" + WORD_NAMES[r] + "," + operand.Substring(1, operand.Length - 2);
                case 8: return "LD " + operand + "," + BYTE_NAMES[r];
                case 10: return "LD " + operand + "," + WORD_NAMES[r];
                case 12: return "LD " + operand + ",X" + WORD_NAMES[r];
                // 0x80-0xA7 are ANDCF to STCF and 0xA8 is TSET, each with bit number r. 0xB0-0xCF
                // are RES, SET, CHG and BIT.
                case 16: case 17: case 18: case 19: case 20: return CARRY_NAMES[(op >> 3) & 7] + " " + r + "," + operand;
                case 21: return "TSET " + r + "," + operand;
                case 22: case 23: case 24: case 25: return BIT_NAMES[(op >> 3) - 22] + " " + r + "," + operand;
                // 0xD0-0xDF is JP cc and 0xE0-0xEF is CALL cc, both to the unwrapped memory
                // address.
                case 26: case 27: return "JP " + ConditionPrefix(op & 0x0F) + operand.Substring(1, operand.Length - 2);
                case 28: case 29: return "CALL " + ConditionPrefix(op & 0x0F) + operand.Substring(1, operand.Length - 2);
                // 0xF0-0xFF is RET cc; condition 8 lists as a plain RET.
                case 30: case 31: return (op & 0x0F) == 8 ? "RET" : "RET " + CONDITION_NAMES[op & 0x0F];
            }
            return "DB " + Hex((uint)op, 2);
        }
    }
}
