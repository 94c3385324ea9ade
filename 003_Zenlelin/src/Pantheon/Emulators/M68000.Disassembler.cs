/*
 * Turns M68000 memory into listing lines, one ProgramLine per Disassemble call, around a shared
 * cursor, disassemblerProgramCounter, that each helper moves past the opcode and extension words
 * it reads. Disassemble may first return a marker line for the reset target or an exception vector
 * target, using markedLocation so that the instruction at that same address follows on the next
 * call. Addresses outside the preStart/preEnd ranges are dumped as bytes labelled with vector
 * names, and those inside are decoded by ParseInstruction, with their operands formatted in stream
 * order. GetMemoryLocation goes the other way, parsing a formatted line back into an address.
 */
using System;

namespace Pantheon.Emulators
{
	public partial class M68000 : CPU
	{
		/// <summary>
		/// Each member's value equals its operand width in bytes, with ZERO as 0, so a Size can be
		/// cast and used directly as a byte count.
		/// </summary>
		public enum Size { ZERO = 0, BYTE = 1, WORD = 2, LONG = 4 };

		/// <summary>
		/// Members take implicit values 0 to 15 in declaration order, so inserting or reordering
		/// members changes the number every condition maps to.
		/// </summary>
		public enum Condition
		{
			TRUE, FALSE, HIGHER, LOWER_OR_SAME, CARRY_CLEAR, CARRY_SET, NOT_EQUAL, EQUAL,
			OVERFLOW_CLEAR, OVERFLOW_SET, PLUS, MINUS, GREATER_OR_EQUAL, LESS_THAN,
			GREATER_THAN, LESS_OR_EQUAL
		};

		/// <summary>
		/// Values are implicit and follow declaration order; Disassemble's switch groups these
		/// members by operand layout, not by value.
		/// </summary>
		public enum Instruction
		{
			ILLEGAL, ABCD, ADD, ADDA, ADDQ, ADDX, AND, ASL, ASR, BCHG, BCLR, BSET, BTST,
			BRA, BSR, CHK, CLR, CMP, CMPA, CMPM, DBcc, DIVS, DIVU, EOR, EXG, EXT,
			JMP, JSR, LEA, LINK, UNLK, LSL, LSR, MOVE, MOVEM, MOVEP, MOVEQ, MOVEUSP, MULS,
			MULU, NBCD, NEG, NEGX, NOP, NOT, PEA, OR, RESET, ROL, ROR, ROXL, ROXR, RTE, RTR,
			RTS, SBCD, SUB, SUBA, SUBQ, SUBX, SWAP, STOP, Scc, TAS, TST, TRAP, TRAPV
		};

		/// <summary>
		/// Builds the register list text for a MOVEM mask by naming only the set bits that start or
		/// end a run of adjacent set bits, joining the names with "-". With predecrement the mask
		/// is read in reverse. Example without predecrement, mask 0x000F: bit 0 is named, bits 1
		/// and 2 are skipped because both neighbours are set, and bit 3 is named since bit 4 is
		/// clear, giving ParameterDescription(0) + "-" + ParameterDescription(3). An empty mask
		/// returns "".
		/// </summary>
		private string RegisterMaskDescription(int mask, bool predecrement)
		{
			string str = "";
			if (predecrement)
			{
				for (int i = 15; i >= 0; i--)
				{
					if ((mask & 1 << i) != 0)
					{
						// Short-circuit order matters here: the i == 0 test runs before the shift
						// by i - 1, and the i == 15 test before the shift by i + 1, so neither
						// out-of-range shift is evaluated at the ends. A lone set bit passes and
						// is named once.
						if (i == 0 || ((mask & 1 << (i - 1)) == 0) || i == 15 || ((mask & 1 << (i + 1)) == 0))
						{
							if (str.Length > 0)
								str += "-";
							// Reversed mapping: in the predecrement form bit 15 names register 0
							// and bit 0 names register 15.
							str += ParameterDescription(15 - i);
						}
					}
				}
			}
			else
			{
				for (int i = 0; i < M68000.ADDR_REG_INDIRECT; i++)
				{
					if ((mask & 1 << i) != 0)
					{
						if (i == 0 || ((mask & 1 << (i - 1)) == 0) || i == 15 || ((mask & 1 << (i + 1)) == 0))
						{
							if (str.Length > 0)
								str += "-";
							str += ParameterDescription(i);
						}
					}
				}
			}

			return str;
		}

		/// <summary>
		/// Formats a memory or PC-relative addressing mode, reading any extension word at
		/// disassemblerProgramCounter and advancing past it. Callers must therefore already have
		/// stepped over the opcode word and must call this in operand order. Modes with no
		/// extension word leave the cursor where it is, and an unknown type returns "???" without
		/// moving it.
		/// </summary>
		private string ParameterAddressDescription(int type)
		{
			switch (type)
			{
				// Types ADDR_REG_INDIRECT + 0 to 23 form three groups of eight (plain indirect,
				// postincrement and predecrement), each indexed by address register.
				case ADDR_REG_INDIRECT + 0: return "(rA0)";
				case ADDR_REG_INDIRECT + 1: return "(rA1)";
				case ADDR_REG_INDIRECT + 2: return "(rA2)";
				case ADDR_REG_INDIRECT + 3: return "(rA3)";
				case ADDR_REG_INDIRECT + 4: return "(rA4)";
				case ADDR_REG_INDIRECT + 5: return "(rA5)";
				case ADDR_REG_INDIRECT + 6: return "(rA6)";
				case ADDR_REG_INDIRECT + 7: return "(rA7)";
				case ADDR_REG_INDIRECT + 8: return "(rA0)+";
				case ADDR_REG_INDIRECT + 9: return "(rA1)+";
				case ADDR_REG_INDIRECT + 10: return "(rA2)+";
				case ADDR_REG_INDIRECT + 11: return "(rA3)+";
				case ADDR_REG_INDIRECT + 12: return "(rA4)+";
				case ADDR_REG_INDIRECT + 13: return "(rA5)+";
				case ADDR_REG_INDIRECT + 14: return "(rA6)+";
				case ADDR_REG_INDIRECT + 15: return "(rA7)+";
				case ADDR_REG_INDIRECT + 16: return "-(rA0)";
				case ADDR_REG_INDIRECT + 17: return "-(rA1)";
				case ADDR_REG_INDIRECT + 18: return "-(rA2)";
				case ADDR_REG_INDIRECT + 19: return "-(rA3)";
				case ADDR_REG_INDIRECT + 20: return "-(rA4)";
				case ADDR_REG_INDIRECT + 21: return "-(rA5)";
				case ADDR_REG_INDIRECT + 22: return "-(rA6)";
				case ADDR_REG_INDIRECT + 23: return "-(rA7)";
				case ADDR_REG_INDIRECT + 24:
				case ADDR_REG_INDIRECT + 25:
				case ADDR_REG_INDIRECT + 26:
				case ADDR_REG_INDIRECT + 27:
				case ADDR_REG_INDIRECT + 28:
				case ADDR_REG_INDIRECT + 29:
				case ADDR_REG_INDIRECT + 30:
				case ADDR_REG_INDIRECT + 31:
					// Register displacement: the 16-bit word is sign-extended, so 0xFFFE becomes
					// -2 and prints as "(-02,rAn)". Magnitudes under 256 use two hex digits and
					// larger ones four. The register digit is type minus ADDR_REG_DISPLACEMENT.
					int s = memory.ReadWord(disassemblerProgramCounter); // sign extended
					if ((s & 0x8000) == 0x8000)
						s = -(0x10000 - s);
					disassemblerProgramCounter += 2;
					return "(" + ((s & 0x8000) == 0x8000 ? "-" : "+")
						+ (Math.Abs(s) < 256 ? Math.Abs(s).ToString("X2") : Math.Abs(s).ToString("X4")) + ",rA" + (type - ADDR_REG_DISPLACEMENT).ToString() + ")";
				case ADDR_REG_INDIRECT + 32:
				case ADDR_REG_INDIRECT + 33:
				case ADDR_REG_INDIRECT + 34:
				case ADDR_REG_INDIRECT + 35:
				case ADDR_REG_INDIRECT + 36:
				case ADDR_REG_INDIRECT + 37:
				case ADDR_REG_INDIRECT + 38:
				case ADDR_REG_INDIRECT + 39:
					// Indexed mode: bit 15 of the extension word gives the index register kind (rA
					// when set, rD when clear), bits 14-12 its number, and bits 10-9 a scale of 1
					// << n. The low byte is printed unsigned. Example: 0x1204 prints
					// "(04,rAn,rD1*2)".
					ushort m = memory.ReadWord(disassemblerProgramCounter);
					disassemblerProgramCounter += 2;
					return "(" + ((Math.Abs((int)m) & 0xFF).ToString("X2")) + ",rA"
						+ (type - ADDR_REG_WITHINDEX).ToString() + ((m & 0x8000) == 0x8000 ? ",rA" : ",rD")
						+ ((m >> 12) & 7).ToString() + "*" + ((1 << ((m >> 9) & 3)).ToString()) + ")";
				case ADDR_REG_WITHINDEX + 10:		// PC with displacement
					ushort d = memory.ReadWord(disassemblerProgramCounter);
					// Negative displacements print as a minus sign and the magnitude, so 0xFFF0
					// gives "(-0010,PC)". The text shows the displacement, not the resolved
					// address.
					string ss = "(" + ((d & 0x8000) == 0x8000 ? "-" + (0x10000 - d).ToString("X4") : d.ToString("X4")) + ",PC)";
					disassemblerProgramCounter += 2;
					return ss;
				case ADDR_REG_WITHINDEX + 11:		// PC with displacement and index
					int w = memory.ReadWord(disassemblerProgramCounter);
					disassemblerProgramCounter += 2;
					// Only the low byte is the displacement, sign-extended from 8 bits, so its
					// magnitude never exceeds 128 and always prints as two hex digits. Example:
					// 0x80FE prints "(PC,-02,rA0*1)".
					int e = w & 0xFF;
					if ((e & 0x80) == 0x80)
						e = -(0x100 - e);
					return "(PC," + ((e < 0) ? "-" : "") + (Math.Abs(e) < 256 ? Math.Abs(e).ToString("X2") : Math.Abs(e).ToString("X4"))
						+((w & 0x8000) == 0x8000 ? ",rA" : ",rD") + ((w & 0x7000) >> 12).ToString() + "*" + (1 << ((w&0x600)>>9)).ToString() + ")";
				case ADDR_REG_WITHINDEX + 8:	// Absolute Word
					uint q = memory.ReadWord(disassemblerProgramCounter);
					disassemblerProgramCounter += 2;
					// A word address at or above 0x8000 is sign-extended into 24 bits and shown
					// with six digits, so 0x8000 prints "FF8000" while 0x1234 stays "1234".
					if (q >= 0x8000) {
						q |= 0xFF0000;
						return q.ToString("X6");
					}
					else
						return q.ToString("X4");
				case ADDR_REG_WITHINDEX + 9:		// Absolute Long
					uint r = memory.ReadDoubleWord(disassemblerProgramCounter);
					disassemblerProgramCounter += 4;
					string str = r.ToString("X6");
					// Text wider than six hex digits loses its first two characters, so 0x12345678
					// prints "345678".
					if (str.Length > 6)
						str = str.Substring(2);
					return str;
				default:
					return "???";
			}
		}

		/// <summary>
		/// Names the vector-table entry at a byte offset for the raw-byte listing in Disassemble,
		/// which treats a null result as no vector there. Offset 0x100 and any offset not listed
		/// are passed to device.GetVectorDescription.
		/// </summary>
		private string GetVectorDescription(uint location)
		{
			switch (location)
			{
				case 0x00: return "RESET SUPERVISOR STACK PTR";		// 0x00000000
				case 0x04: return "RESET PROGRAM COUNTER";			// 0x00000004

				case 0x08: return "ACCESS FAULT";
				case 0x0C: return "ADDRESS ERROR";
				case 0x10: return "ILLEGAL INSTRUCTION";
				case 0x14: return "DIVIDE BY ZERO";
				case 0x18: return "CHK INSTRUCTION";
				case 0x1C: return "TRAP INSTRUCTION";
				case 0x20: return "PRIVILEGE VIOLATION";
				case 0x24: return "TRACE EXCEPTION";
				case 0x28: return "LINE A VECTOR";
				case 0x2C: return "LINE F VECTOR";

				case 0x64: return "INTERRUPT VECTOR LVL1";
				case 0x68: return "INTERRUPT VECTOR LVL2";
				case 0x6C: return "INTERRUPT VECTOR LVL3";
				case 0x70: return "INTERRUPT VECTOR LVL4";
				case 0x74: return "INTERRUPT VECTOR LVL5";
				case 0x78: return "INTERRUPT VECTOR LVL6";
				case 0x7C: return "INTERRUPT VECTOR LVL7";

				case 0x80: return "TRAP #0";
				case 0x84: return "TRAP #1";
				case 0x88: return "TRAP #2";
				case 0x8C: return "TRAP #3";
				case 0x90: return "TRAP #4";
				case 0x94: return "TRAP #5";
				case 0x98: return "TRAP #6";
				case 0x9C: return "TRAP #7";
				case 0xA0: return "TRAP #8";
				case 0xA4: return "TRAP #9";
				case 0xA8: return "TRAP #10";
				case 0xAC: return "TRAP #11";
				case 0xB0: return "TRAP #12";
				case 0xB4: return "TRAP #13";
				case 0xB8: return "TRAP #14";
				case 0xBC: return "TRAP #15";

				case 0x100:
				default:
					return device.GetVectorDescription(location);
			}
		}

		/// <summary>
		/// Produces the listing line at disassemblerProgramCounter and leaves the cursor at the
		/// start of the next line. Marker lines do not move the cursor, raw-byte lines move it by 1
		/// to 16 bytes, and decoded instructions move it past the opcode and every extension word.
		/// </summary>
		protected override ProgramLine Disassemble()
		{
			ProgramLine p = new ProgramLine();

			// Six hex digits match the 24-bit masking used for the vectors below; marker lines
			// overwrite this with "#####".
			p.Location = "$" + disassemblerProgramCounter.ToString("X6");

			// Is it an exception?
			if (markedLocation == false)
			{
				// Look for reset 
				if (disassemblerProgramCounter == memory.ReadDoubleWord(0x4))
				{
					// The reset target gets a marker line without moving the cursor.
					// markedLocation makes the next call skip these checks and decode the real
					// instruction at the same address, instead of emitting the marker again.
					p.Location = "#####";
					p.Instruction = "RESET";
					p.Comment = "";
					p.Time = "";
					markedLocation = true;
					return p;
				}

				// Look for exceptions
				for (uint i = 0x8; i < TRAP15_EXCEPTION; i += 4)
				{
					// Vector entries are masked to 24 bits before comparing, and a zero entry
					// never matches.
					uint vector = memory.ReadDoubleWord(i) & 0xFFFFFF;
					if (vector != 0 && disassemblerProgramCounter == vector)
					{
						p.Instruction = null;
						// Offsets not listed in this switch leave Instruction null, so the loop
						// carries on to the next vector instead of returning.
						switch (i)
						{
							case 0x8: p.Instruction = "ACCESS FAULT"; break;
							case 0xC: p.Instruction = "ADDRESS ERROR"; break;
							case 0x10: p.Instruction = "ILLEGAL INSTRUCTION"; break;
							case 0x14: p.Instruction = "DIVIDE BY ZERO"; break;
							case 0x18: p.Instruction = "CHK INSTRUCTION"; break;
							case 0x1C: p.Instruction = "TRAPV INSTRUCTION"; break;
							case 0x20: p.Instruction = "PRIVILEGE VIOLATION"; break;
							case 0x24: p.Instruction = "TRACE EXCEPTION"; break;
							case 0x28: p.Instruction = "LINE A VECTOR"; break;
							case 0x2C: p.Instruction = "LINE F VECTOR"; break;
							case 0x64: p.Instruction = "INTERRUPT VECTOR LVL1"; break;
							case 0x68: p.Instruction = "INTERRUPT VECTOR LVL2"; break;
							case 0x6C: p.Instruction = "INTERRUPT VECTOR LVL3"; break;
							case 0x70: p.Instruction = "INTERRUPT VECTOR LVL4"; break;
							case 0x74: p.Instruction = "INTERRUPT VECTOR LVL5"; break;
							case 0x78: p.Instruction = "INTERRUPT VECTOR LVL6"; break;
							case 0x7C: p.Instruction = "INTERRUPT VECTOR LVL7"; break;
							case 0x80: p.Instruction = "TRAP #0"; break;
							case 0x84: p.Instruction = "TRAP #1"; break;
							case 0x88: p.Instruction = "TRAP #2"; break;
							case 0x8C: p.Instruction = "TRAP #3"; break;
							case 0x90: p.Instruction = "TRAP #4"; break;
							case 0x94: p.Instruction = "TRAP #5"; break;
							case 0x98: p.Instruction = "TRAP #6"; break;
							case 0x9C: p.Instruction = "TRAP #7"; break;
							case 0xA0: p.Instruction = "TRAP #8"; break;
							case 0xA4: p.Instruction = "TRAP #9"; break;
							case 0xA8: p.Instruction = "TRAP #10"; break;
							case 0xAC: p.Instruction = "TRAP #11"; break;
							case 0xB0: p.Instruction = "TRAP #12"; break;
							case 0xB4: p.Instruction = "TRAP #13"; break;
							case 0xB8: p.Instruction = "TRAP #14"; break;
							case 0xBC: p.Instruction = "TRAP #15"; break;
						}

						if (p.Instruction != null)
						{
							p.Location = "#####";
							p.Comment = "";
							p.Time = "";
							markedLocation = true;
							return p;
						}
					}
				}
			}
			// Cleared once past the checks, so a marker appears at most once per arrival, and the
			// address is marked again the next time the cursor reaches it with the flag clear.
			markedLocation = false;

			bool instructionLocation = false;
			// preStart and preEnd are parallel lists of inclusive code ranges; only addresses
			// inside one of them are decoded as instructions.
			for (int i = 0; i < preStart.Count; i++)
			{
				if (disassemblerProgramCounter >= preStart[i] && disassemblerProgramCounter <= preEnd[i])
				{
					instructionLocation = true;
					break;
				}
			}

			// Outside every code range, bytes are dumped at most 16 per line: the first three go
			// in the Instruction column after the padding and the rest go in Comment.
			if (!instructionLocation)
			{
				// Bytes
				p.Instruction = "                ";
				p.Comment = "";

				string vectorDescription = null;
				bool vectorArea = false;
				for (int i = 0; i < preStart.Count; i++)
				{
					// vectorArea is set when some code range overlaps the 16-byte window starting
					// at the cursor. Only then is each byte re-checked, so the dump stops exactly
					// where code begins instead of showing its opcode as data.
					if (preEnd[i] >= disassemblerProgramCounter && preStart[i] <= disassemblerProgramCounter + 15)
					{
						vectorArea = true;
						break;
					}
				}

				for (int i = 0; i < 16; i++)
				{
					instructionLocation = false;
					if (vectorArea)
					{
						for (int j = 0; j < preStart.Count; j++)
						{
							if (disassemblerProgramCounter >= preStart[j] && disassemblerProgramCounter <= preEnd[j])
							{
								instructionLocation = true;
								break;
							}
						}
					}
					if (instructionLocation) 
						break;

					// Vector names split the dump. A name found at the first byte is kept, and the
					// line ends at the next named offset or after four bytes, whichever comes
					// first, with the kept name appended to Comment. A named offset after the
					// first byte, with nothing kept, ends the line before it so that vector starts
					// its own line. Example at 0x80: bytes 0x80-0x82 go to Instruction, 0x83 goes
					// to Comment, and at 0x84 "TRAP #0" is appended.
					string vector = GetVectorDescription(disassemblerProgramCounter);
					if (vector != null)
					{
						if (i == 0)
							vectorDescription = vector;
						else
						{
							if (vectorDescription == null)
								break;
							// Reaching the next vector before the fourth byte means Comment holds
							// no byte yet, so three spaces go in front of the name.
							if (i < 4) 
								p.Comment += "   ";
							p.Comment += vectorDescription;
							break;
						}
					}

					if (vectorDescription != null && i == 4)
					{
						p.Comment += vectorDescription;
						break;
					}
					if (i < 3)
						p.Instruction += memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " ";
					else
						p.Comment += memory.ReadByte(disassemblerProgramCounter).ToString("X2") + " ";
					// The first byte is always consumed, because the cursor is known to be outside
					// every range and no break can occur at i == 0, so repeated calls always
					// advance.
					disassemblerProgramCounter++;
				}
				p.Time = "";
				return p;
			}

			// The switch below reads instruction, parameterSrc, parameterDest, dataSize and data,
			// so these must describe the opcode at the cursor when it starts. Every recognised
			// case first steps over the 2-byte opcode so that the operand helpers read extension
			// words from the right place. Helpers run in the order their results are concatenated,
			// since C# evaluates left to right.
			ParseInstruction(disassemblerProgramCounter);

			switch (instruction)
			{
				case Instruction.ASL:
				case Instruction.ASR:
				case Instruction.LSL:
				case Instruction.LSR:
				case Instruction.ROL:
				case Instruction.ROR:
				case Instruction.ROXL:
				case Instruction.ROXR:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " ";
					// parameterSrc below 8 is the register form. Bit 3 of parameterDest picks a
					// count register (its low three bits) over an immediate count, and an
					// immediate 0 stands for 8, so parameterDest 0 prints "#8". Otherwise this is
					// the one-operand memory form.
					if (parameterSrc < 8)
					{
						if ((parameterDest & 8) == 8)
							p.Instruction += ParameterDescription(parameterDest & 7) + "," + ParameterDescription(parameterSrc);
						else
							p.Instruction += "#" + (parameterDest == 0 ? 8 : parameterDest).ToString() + "," + ParameterDescription(parameterSrc);
					}
					else
						p.Instruction += ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.ADDQ:
				case Instruction.SUBQ:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " #" + parameterSrc.ToString() + "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.BRA:
				case Instruction.BSR:
					disassemblerProgramCounter += 2;
					// The branch base is the address just after the opcode. parameterSrc holds the
					// 8-bit displacement: 0 means a 16-bit word follows, 0xFF means a 32-bit long
					// follows, and any other value is sign-extended in place. Example: a branch at
					// 0x1000 with byte 0xFE gives base 0x1002 and displacement -2, so the target
					// prints as "001000".
					uint d = disassemblerProgramCounter;
					int dd = parameterSrc;
					if (parameterSrc == 0)
					{
						dd = memory.ReadWord(disassemblerProgramCounter);
						if ((dd & 0x8000) == 0x8000)
							dd = -(0x10000 - dd);
						// In the word form the target is computed before the cursor moves past the
						// extension word, so the base stays that word's own address.
						d = (uint)((long)disassemblerProgramCounter + dd);
						disassemblerProgramCounter += 2;
					}
					else if (parameterSrc == 0xFF)
					{
						dd = (int)memory.ReadDoubleWord(disassemblerProgramCounter);
						d = (uint)((long)disassemblerProgramCounter + dd);
						disassemblerProgramCounter += 4;
					}
					else
					{
						if ((dd & 0x80) == 0x80)
							dd = -(0x100 - dd);
						d = (uint)((long)disassemblerProgramCounter + dd);
					}
					p.Instruction = InstructionName() + " " + d.ToString("X6");
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.BCHG:
				case Instruction.BCLR:
				case Instruction.BSET:
				case Instruction.BTST:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " ";
					// dataSize 0 is the register form, printed with the bit-number operand first.
					// Otherwise the bit number is an immediate word, read and reduced modulo
					// ADDR_REG_PREDECREMENT, and the cursor moves past it before the destination
					// operand reads any extension words of its own.
					if (dataSize == 0)
						p.Instruction += ParameterDescription(parameterDest) + "," + ParameterDescription(parameterSrc);
					else
					{
						p.Instruction += "#" + (memory.ReadWord(disassemblerProgramCounter) % M68000.ADDR_REG_PREDECREMENT).ToString();
						disassemblerProgramCounter += 2;
						p.Instruction += "," + ParameterDescription(parameterSrc);
					}
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.CHK:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc) + "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.CLR:
				case Instruction.EXT:
				case Instruction.NBCD:
				case Instruction.NEG:
				case Instruction.NEGX:
				case Instruction.NOT:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.DBcc:
					disassemblerProgramCounter += 2;
					// The DBcc displacement is a signed word relative to its own address, the one
					// just after the opcode. Example: DBcc at 0x2000 with 0xFFFC targets 0x2002 -
					// 4 = 0x1FFE, printed as "001FFE".
					uint e = disassemblerProgramCounter;
					int ee = memory.ReadWord(disassemblerProgramCounter);
					if ((ee & 0x8000) == 0x8000)
						ee = -(0x10000 - ee);
					e = (uint)((long)disassemblerProgramCounter + ee);
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc) + "," + e.ToString("X6");
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.JMP:
				case Instruction.JSR:
					disassemblerProgramCounter += 2;
					// These operands go through ParameterAddressDescription, which returns "???"
					// for any type outside its memory and PC-relative cases.
					p.Instruction = InstructionName() + " " + ParameterAddressDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.LEA:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterAddressDescription(parameterSrc) + "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.LINK:
					disassemblerProgramCounter += 2;
					// The LINK displacement is a signed word, printed with a minus sign for
					// negatives and with two or four hex digits by magnitude, so 0xFFF8 prints
					// "-08".
					int j = memory.ReadWord(disassemblerProgramCounter);
					if ((j & 0x8000) == 0x8000)
						j = -(0x10000 - j);
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc) + "," + ((Math.Abs(j) < 256) ? (j < 0 ? "-" + Math.Abs(j).ToString("X2") : j.ToString("X2")) :
						(j < 0 ? "-" + Math.Abs(j).ToString("X4") : j.ToString("X4")));
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.ABCD:
				case Instruction.ADD:
				case Instruction.ADDA:
				case Instruction.ADDX:
				case Instruction.AND:
				case Instruction.CMP:
				case Instruction.CMPA:
				case Instruction.CMPM:
				case Instruction.DIVS:
				case Instruction.DIVU:
				case Instruction.EOR:
				case Instruction.EXG:
				case Instruction.MOVE:
				case Instruction.MOVEP:
				case Instruction.MULS:
				case Instruction.MULU:
				case Instruction.OR:
				case Instruction.SBCD:
				case Instruction.SUB:
				case Instruction.SUBA:
				case Instruction.SUBX:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc) + "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.MOVEM:
					// Steps over both the opcode and the register mask word; the mask text is
					// built from data rather than read here. When parameterSrc is set, the mask is
					// printed after it; otherwise it comes before parameterDest. The mask is read
					// reversed when that memory operand's type lies from ADDR_REG_PREDECREMENT up
					// to, but not including, ADDR_REG_DISPLACEMENT.
					disassemblerProgramCounter += 4;
					if (parameterSrc != EMPTY_PARAMETER)
						p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc) + "," + RegisterMaskDescription(data,
							(parameterSrc >= M68000.ADDR_REG_PREDECREMENT) && (parameterSrc < M68000.ADDR_REG_DISPLACEMENT));
					else
						p.Instruction = InstructionName() + " " + RegisterMaskDescription(data,
							(parameterDest >= M68000.ADDR_REG_PREDECREMENT) && (parameterDest < M68000.ADDR_REG_DISPLACEMENT))+ "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.MOVEQ:
					disassemblerProgramCounter += 2;
					// The quick value is printed as two hex digits, unlike ADDQ/SUBQ and TRAP,
					// which print their numbers in decimal.
					p.Instruction = InstructionName() + " #" + parameterSrc.ToString("X2") + "," + ParameterDescription(parameterDest);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.MOVEUSP:
					disassemblerProgramCounter += 2;
					// The direction follows which parameter is EMPTY_PARAMETER: an empty source
					// means USP is shown moving into parameterDest.
					if (parameterSrc == M68000.EMPTY_PARAMETER)
					{
						p.Instruction = "MOVE USP," + ParameterDescription(parameterDest);
						p.Comment = "Move to inactive SP";
						p.Time = InstructionExecutionTimeDescription();
					}
					else
					{
						p.Instruction = "MOVE " + ParameterDescription(parameterSrc) + ",USP";
						p.Comment = "Move from inactive SP";
						p.Time = InstructionExecutionTimeDescription();
					}
					return p;
				case Instruction.NOP:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.PEA:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterAddressDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.RESET:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.RTE:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.RTR:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.RTS:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.Scc:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.STOP:
					disassemblerProgramCounter += 2;
					// STOP carries an immediate word after the opcode, which is printed as four
					// hex digits.
					ushort f = memory.ReadWord(disassemblerProgramCounter);
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " #" + f.ToString("X4");
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.SWAP:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.TAS:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.TRAP:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " #" + parameterSrc.ToString();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.TRAPV:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.TST:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				case Instruction.UNLK:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName() + " " + ParameterDescription(parameterSrc);
					p.Comment = InstructionDescription();
					p.Time = InstructionExecutionTimeDescription();
					return p;
				// ILLEGAL still consumes a full opcode word, but it gets fixed Comment and Time
				// text instead of the helper descriptions.
				case Instruction.ILLEGAL:
					disassemblerProgramCounter += 2;
					p.Instruction = InstructionName();
					p.Comment = "Breakpoint???";
					p.Time = "???";
					return p;
				// Unrecognised opcodes move the cursor by a single byte, so decoding restarts at
				// the very next address.
				default:
					p.Instruction = "???";
					p.Time = "";
					disassemblerProgramCounter++;	// Keep going till we get a valid instruction.
					return p;
			}
		}

		/// <summary>
		/// Recovers a numeric address from a formatted instruction line, returning -1 when none is
		/// found. It tries the first operand, then the text after its comma as a second operand. A
		/// displacement operand such as "(+10,rA2)" resolves to the current addrRegister[2] plus or
		/// minus the parsed displacement, while a bare number such as "FF8000" is parsed directly.
		/// Every Convert.ToInt32 attempt sits in try/catch, so a failed parse falls through to the
		/// next form.
		/// </summary>
		public override int GetMemoryLocation(string instruction)
		{
			// A mnemonic with no operand contains no space and has nothing to resolve.
			if (instruction.IndexOf(" ") == -1)
				return -1;

			if (instruction.StartsWith("LEA ")) {
				// LEA (xxxx).  ugh
				string s = instruction.Substring(4, instruction.IndexOf(",") - 4);
				try {
					return Convert.ToInt32("0x" + s, 16);
				}
				catch (Exception ex) {
				}
			}
			
			// Drops the mnemonic, so from here instruction holds only the operand text.
			instruction = instruction.Substring(instruction.IndexOf(" ") + 1);
			if (instruction[0] == '(')
			{
				string ss = instruction.Substring(1, instruction.IndexOf(")") - 1);
				// A leading sign marks the register-displacement text that
				// ParameterAddressDescription produces for types ADDR_REG_INDIRECT + 24 to 31. The
				// number after ",rA" indexes addrRegister, and the sign in instruction[1] decides
				// whether the displacement is added or subtracted.
				if (ss.StartsWith("+") || ss.StartsWith("-"))
				{
					if (ss.IndexOf(",rA") != -1)
					{
						uint offset = addrRegister[UInt32.Parse(ss.Substring(ss.IndexOf(",rA") + 3))];
						ss = ss.Substring(1, ss.IndexOf(",rA") - 1);
						try
						{
							return (int)(offset + Convert.ToInt32("0x" + ss, ADDR_REG_INDIRECT) * (instruction[1] == '-' ? -1 : 1));
						}
						catch (Exception ex)
						{
						}
					}
				}
				// Otherwise the text inside the parentheses is tried as a plain number.
				if (ss.IndexOf(",") != -1)
					ss = ss.Substring(0, instruction.IndexOf(",") - 1);
				try
				{
					return Convert.ToInt32("0x" + ss, ADDR_REG_INDIRECT);
				}
				catch (Exception ex)
				{
				}

				// When that fails, the part after ")," becomes the second operand, or null if
				// nothing follows the closing parenthesis and its comma.
				instruction = instruction.IndexOf(")") + 2 >= instruction.Length ? null : instruction.Substring(instruction.IndexOf(")") + 2);
			}
			else if (instruction.IndexOf(",") != -1)
			{
				// For two operands without a leading parenthesis, the first is tried as a number,
				// and then the text after the comma becomes the candidate.
				string ss = instruction.Substring(0, instruction.IndexOf(","));
				try
				{
					return Convert.ToInt32("0x" + ss, ADDR_REG_INDIRECT);
				}
				catch (Exception ex)
				{
				}
				instruction = instruction.Substring(instruction.IndexOf(",") + 1);
			}
			else
			{
				try
				{
					return Convert.ToInt32("0x" + instruction, ADDR_REG_INDIRECT);
				}
				catch (Exception ex)
				{
					// A single operand that is not a number leaves nothing else to try.
					instruction = null;
				}
			}

			if (instruction == null)
				return -1;
			// A leading comma left from the split is dropped, so the second operand starts with
			// its own first character.
			if (instruction[0] == ',')
				instruction = instruction.Substring(1);

			// The second operand is tried in the same forms as the first: signed register
			// displacement, then a number inside parentheses, then a bare number.
			if (instruction[0] == '(')
			{
				string ss = instruction.Substring(1, instruction.IndexOf(")") - 1);
				if (ss.StartsWith("+") || ss.StartsWith("-"))
				{
					if (ss.IndexOf(",rA") != -1)
					{
						uint offset = addrRegister[UInt32.Parse(ss.Substring(ss.IndexOf(",rA") + 3))];
						ss = ss.Substring(1, ss.IndexOf(",rA") - 1);
						try
						{
							return (int)(offset + Convert.ToInt32("0x" + ss, ADDR_REG_INDIRECT) * (instruction[1] == '-' ? -1 : 1));
						}
						catch (Exception ex)
						{
						}
					}
				}
				if (ss.IndexOf(",") != -1)
					ss = ss.Substring(0, instruction.IndexOf(",") - 1);
				try
				{
					return Convert.ToInt32("0x" + ss, ADDR_REG_INDIRECT);
				}
				catch (Exception ex)
				{
				}
			}
			else
			{
				try
				{
					return Convert.ToInt32("0x" + instruction, ADDR_REG_INDIRECT);
				}
				catch (Exception ex)
				{
				}
			}

			// No form parsed into an address.
			return -1;
		}
	}
}
