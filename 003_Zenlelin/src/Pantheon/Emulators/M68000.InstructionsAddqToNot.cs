/*
 * Executes one group of 68000 instructions, from ADDQ through NOT, inside the M68000 CPU class.
 * Each handler reads its operands with GetSourceValue and GetDestinationValue, using the decoded
 * parameterSrc, parameterDest and operationSize fields. It writes the result with
 * SetParameterValue to whatever parameterDest names, updates the condition flags through the Set_
 * and Clear_ helpers, and stores the cost in cyclesSpent. Single-operand handlers copy
 * parameterSrc into parameterDest before writing, so the result goes back to the operand they
 * read. Some handlers force operationSize to LONG so the write covers all 32 bits. Several
 * handlers read extension words straight from memory at programCounter.
 */
using System;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public partial class M68000 : CPU
    {
        /// <summary>
        /// Adds the small immediate held in parameterSrc to the destination operand. The
        /// destination is written before the flag logic runs.
        /// </summary>
        private void Execute_ADDQ()
		{
			uint source = (uint)parameterSrc;

			uint dst = GetDestinationValue(false);
			uint result = dst + source;

			// Mode bits 3 to 5 (mask 56) equal to 8 select an address register, for example
			// parameterDest 9 gives 9 & 56 = 8. That path writes all 32 bits and leaves every flag
			// untouched.
			if ((parameterDest & 56) == 8)
			{
				operationSize = M68000.Size.LONG;
				SetParameterValue(result);
			}
			else
			{

				SetParameterValue(result);

				switch (operationSize)
				{
					case Size.BYTE:
						{
							byte src = (byte)source;
							byte dest = (byte)dst;

							// Adding the two bytes in a 16-bit value exposes the carry out of bit
							// 7. For example, 0xF0 + 0x20 = 0x110, which is above 0xFF, so C and X
							// are set.
							ushort carry = (ushort)((ushort)(src) + (ushort)(dest));

							Set_NegativeZero((byte)(src + dest));
							if (carry > 0xff)
								Set_CarryExtend();
							else
								Clear_CarryExtend();

							// Overflow means both operands have the same sign and the truncated
							// result has the other sign. For example, 0x70 + 0x20 = 0x90 sets V.
							if (((src >= 0x80) && (dest >= 0x80) && ((byte)result < 0x80)) ||
								((src < 0x80) && (dest < 0x80) && ((byte)result >= 0x80)))
								Set_Overflow();
							else
								Clear_Overflow();
							break;
						}

					case Size.WORD:
						{
							uint carry = (uint)((ushort)(source) + (ushort)(dst));

							Set_NegativeZero((ushort)(source + dst));
							if (carry > 0xffff)
								Set_CarryExtend();
							else
								Clear_CarryExtend();

							if ((((ushort)source >= 0x8000) && ((ushort)dst >= 0x8000) && ((ushort)result < 0x8000)) ||
								(((ushort)source < 0x8000) && ((ushort)dst < 0x8000) && ((ushort)result >= 0x8000)))
								Set_Overflow();
							else
								Clear_Overflow();
							break;
						}
					case Size.LONG:
						{
							// Summing as ulong keeps the carry out of bit 31. For example,
							// 0xFFFFFFFF + 1 = 0x100000000, which sets C and X.
							ulong carry = (ulong)source + (ulong)dst;

							Set_NegativeZero(source + dst);

							if (carry > 0xffffffff)
								Set_CarryExtend();
							else
								Clear_CarryExtend();

							if (((source >= 0x80000000) && (dst >= 0x80000000) && ((uint)result < 0x80000000)) ||
								((source < 0x80000000) && (dst < 0x80000000) && ((uint)result >= 0x80000000)))
								Set_Overflow();
							else
								Clear_Overflow();
							break;
						}
				}
			}

            // The cost is 4 plus the table entry for the destination mode, plus 8 for a long or 4
            // otherwise. The address register path forced LONG above, so it always pays the extra
            // 8.
            cyclesSpent = 4 + EXECUTION_TIME[parameterDest];
			if (operationSize == Size.LONG)
				cyclesSpent += 8;
			else
				cyclesSpent += 4;

		}

		/// <summary>
		/// Adds the source, the destination and the current X flag, writes the sum, and then
		/// derives the flags per size.
		/// </summary>
		private void Execute_ADDX()
		{
			uint src = GetSourceValue(true);
			uint dest = GetDestinationValue(false);
			// X contributes 1 or 0 to the sum, so a multi-precision add can chain the carry from
			// the previous step.
			uint extendedFlag = (uint)((Get_Extend()) ? 0x01 : 0x00);
			uint result = dest + src + extendedFlag;
			SetParameterValue(result);

			switch (operationSize)
			{
				case Size.BYTE:
					{
						ushort carry = (ushort)((byte)(src) + (byte)(dest));

						// N and Z come from the sum including X, truncated to a byte.
						Set_NegativeZero((byte)(src + dest + extendedFlag));
						if (carry > 0xff)
							Set_CarryExtend();
						else
							Clear_CarryExtend();

						if ((((byte)src >= 0x80) && ((byte)dest >= 0x80) && ((byte)result < 0x80)) ||
							(((byte)src < 0x80) && ((byte)dest < 0x80) && ((byte)result >= 0x80)))
							Set_Overflow();
						else
							Clear_Overflow();
						break;
					}

				case Size.WORD:
					{
						uint carry = (uint)((ushort)(src) + (ushort)(dest));

						Set_NegativeZero((ushort)(src + dest + extendedFlag));
						if (carry > 0xffff)
							Set_CarryExtend();
						else
							Clear_CarryExtend();


						if ((((ushort)src >= 0x8000) && ((ushort)dest >= 0x8000) && ((ushort)result < 0x8000)) ||
							(((ushort)src < 0x8000) && ((ushort)dest < 0x8000) && ((ushort)result >= 0x8000)))
							Set_Overflow();
						else
							Clear_Overflow();
						break;
					}
				case Size.LONG:
					{
						// The ulong sum exposes a carry out of bit 31 that a uint sum would drop.
						ulong carry = (ulong)src + (ulong)dest;

						Set_NegativeZero(src + dest + extendedFlag);
						if (carry > 0xffffffff)
							Set_CarryExtend();
						else
							Clear_CarryExtend();

						if (((src >= 0x80000000) && (dest >= 0x80000000) && ((uint)result < 0x80000000)) ||
							((src < 0x80000000) && (dest < 0x80000000) && ((uint)result >= 0x80000000)))
							Set_Overflow();
						else
							Clear_Overflow();
						break;
					}
			}

			// Both operand modes add to the cost, because ADDX reads two operands.
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];
			if (operationSize == Size.LONG)
				cyclesSpent += 8;
			else
				cyclesSpent += 4;
		}

		/// <summary>
		/// Destinations below STATUS_REGISTER are ordinary operands and get the full flag and cycle
		/// handling. The other branch writes the masked value to the status register form at a flat
		/// 20 cycles and sets no flags here.
		/// </summary>
		private void Execute_AND()
		{
			if (parameterDest < STATUS_REGISTER)
			{
				uint result;

				// V and C are cleared for a logical AND whatever the operands are.
				Clear_Overflow();
				Clear_Carry();

				uint src = GetSourceValue(true);
				uint dest = GetDestinationValue(false);

				result = dest & src;
				SetParameterValue(result);

				switch (operationSize)
				{
					case Size.BYTE:
						// Flags come from the result truncated to the operation size, so N follows
						// that size's top bit. For example, a byte result of 0x80 sets N.
						Set_NegativeZero((byte)(dest & src));
						break;

					case Size.WORD:
						Set_NegativeZero((ushort)(dest & src));
						break;

					case Size.LONG:
						Set_NegativeZero((uint)(dest & src));
						break;
				}

				cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];
				if (operationSize == Size.LONG)
					cyclesSpent += 8;
				else
					cyclesSpent += 4;
			}
			else
			{
				uint src = GetSourceValue(true);
				uint dest = GetDestinationValue(false);

				uint result = dest & src;
				SetParameterValue(result);
				cyclesSpent = 20;
			}
		}

		/// <summary>
		/// Inverts one bit of the operand in parameterSrc. When dataSize is WORD the bit number
		/// comes from an extension word, otherwise from the destination operand. The bit number is
		/// masked with 8 * (int)operationSize - 1 so it wraps within the operand width.
		/// </summary>
		private void Execute_BCHG()
		{
			uint bitMask = 0;
			if (dataSize == Size.WORD)
			{
				bitMask = (uint)(0x01 << (memory.ReadWord(programCounter) & (8 * (int)operationSize - 1)));
				// Steps past the immediate bit-number word so the next fetch starts at the
				// following instruction.
				programCounter += 2;
			}
			else
			{
				bitMask = (uint)(0x01 << (int)(GetDestinationValue(true) & (8 * (int)operationSize - 1)));
			}

			// Z is taken from the selected bit before the change is applied.
			Set_Zero(GetSourceValue(false) & bitMask);
			// The target operand is named by parameterSrc, so it is copied into parameterDest for
			// SetParameterValue to write back to it.
			parameterDest = parameterSrc;
			// XOR with the mask flips only the selected bit.
			SetParameterValue(GetSourceValue(false) ^ bitMask);
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] * 2;
		}

		/// <summary>
		/// Same bit selection as BCHG, but clears the chosen bit.
		/// </summary>
		private void Execute_BCLR()
		{
			uint bitMask = 0;
			if (dataSize == Size.WORD)
			{
				bitMask = (uint)(0x01 << (memory.ReadWord(programCounter) & (8 * (int)operationSize - 1)));
				programCounter += 2;
			}
			else
			{
				bitMask = (uint)(0x01 << (int)(GetDestinationValue(true) & (8 * (int)operationSize - 1)));
			}

			Set_Zero(GetSourceValue(false) & bitMask);
			parameterDest = parameterSrc;
			// uint.MaxValue ^ bitMask is the complement of the mask. For example, mask 0x08
			// becomes 0xFFFFFFF7, which clears bit 3.
			SetParameterValue(GetSourceValue(false) & (uint.MaxValue ^ bitMask));
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] * 2;
		}

		/// <summary>
		/// Same bit selection as BCHG, but sets the chosen bit with OR.
		/// </summary>
		private void Execute_BSET()
		{
			uint bitMask = 0;
			if (dataSize == Size.WORD)
			{
				bitMask = (uint)(0x01 << (memory.ReadWord(programCounter) & (8 * (int)operationSize - 1)));
				programCounter += 2;
			}
			else
			{
				bitMask = (uint)(0x01 << (int)(GetDestinationValue(true) & (8 * (int)operationSize - 1)));
			}

			Set_Zero(GetSourceValue(false) & bitMask);
			parameterDest = parameterSrc;
			SetParameterValue(GetSourceValue(false) | bitMask);
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] * 2;
		}

		/// <summary>
		/// Only tests the selected bit into Z and writes nothing back.
		/// </summary>
		private void Execute_BTST()
		{
			uint bitMask = 0;
			if (dataSize == Size.WORD)
			{
				bitMask = (uint)(0x01 << (memory.ReadWord(programCounter) & (8 * (int)operationSize - 1)));
				programCounter += 2;
			}
			else
			{
				bitMask = (uint)(0x01 << (int)(GetDestinationValue(true) & (8 * (int)operationSize - 1)));
			}

			Set_Zero(GetSourceValue(true) & bitMask);
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] * 2;
		}

		/// <summary>
		/// Handles both the unconditional branch and the conditional forms. CheckCondition is
		/// consulted only when condition is not TRUE.
		/// </summary>
		private void Execute_BRA()
		{
			bool jump = true;

			if (condition != Condition.TRUE)
				jump = CheckCondition();

			// An 8-bit displacement of 0 means a 16-bit displacement word follows at
			// programCounter. The jump is taken relative to that word's address.
			if (parameterSrc == 0)
			{
				if (jump == true)
				{
					uint displacement = memory.ReadWord(programCounter);

					// Sign-extends by subtraction. For example, displacement 0xFFFE gives
					// programCounter -= 0x10000 - 0xFFFE, which is 2.
					if ((displacement & 0x8000) == 0x8000)
						programCounter -= 0x10000 - displacement;
					else
						programCounter += displacement;
				}
				else
					programCounter += 2;
			}
			else if (parameterSrc == 0xff)
			{
				// An 8-bit displacement of 0xFF leaves without moving programCounter or setting
				// cyclesSpent.
				return;
			}
			else
			{
				if (jump == true)
				{
					// Negative 8-bit displacements are applied by subtraction. For example, 0xFC
					// moves programCounter back by 0x100 - 0xFC = 4.
					if ((parameterSrc & 0x80) == 0x80)
						programCounter -= (uint)(0x100 - parameterSrc);
					else
						programCounter += (uint)parameterSrc;
				}
			}

			// A taken branch costs 10 cycles and a branch that is not taken costs 8.
			if (jump == true)
				cyclesSpent = 10;
			else
				cyclesSpent = 8;
		}

		/// <summary>
		/// Pushes a return address and then branches. It returns false only when the 8-bit
		/// displacement is 0xFF, which leaves everything unchanged.
		/// </summary>
		private bool Execute_BSR()
		{
			if (parameterSrc == 0)
			{
				// The return address skips the 16-bit displacement word, so a later return resumes
				// after the whole instruction.
				PushOnStack(programCounter + 2);

				uint displacement = memory.ReadWord(programCounter);

				if ((displacement & 0x8000) == 0x8000)
					programCounter -= 0x10000 - displacement;
				else
					programCounter += displacement;
			}
			else if (parameterSrc == 0xff)
			{
				return false;
			}
			else
			{
				// With an 8-bit displacement the current programCounter is already the return
				// address.
				PushOnStack(programCounter);

				if ((parameterSrc & 0x80) == 0x80)
					programCounter -= (uint)(0x100 - parameterSrc);
				else
					programCounter += (uint)parameterSrc;
			}

			cyclesSpent = 18;
			return true;
		}

		/// <summary>
		/// Compares a 16-bit signed register value, dest, against the source, which acts as the
		/// upper bound.
		/// </summary>
		private void Execute_CHK()
		{
			Clear_Overflow();
			Clear_Carry();
			Clear_Negative();

			short src = (short)GetSourceValue(true);
			short dest = (short)GetDestinationValue(false);

			// Z comes from the low word of dataRegister indexed directly by parameterDest.
			Set_Zero(dataRegister[parameterDest] & 0xffff);

			// A value above the upper bound or below zero raises the CHK exception (vector 6), with
			// Negative cleared above the bound and set below zero.
			if (dest > src)
			{
				Execute_TRAP(0x18);

				Clear_Negative();
				cyclesSpent = 68;
			}
			else if (dest < 0)
			{
				Execute_TRAP(0x18);

				Set_Negative();
				cyclesSpent = 68;
			}
			else
			{
				// A value inside the bounds costs 14 cycles and raises no exception.
				cyclesSpent = 14;
			}
		}

		/// <summary>
		/// Zeroes its single operand and fixes the flags to N=0, Z=1, V=0, C=0 whatever the old
		/// value was.
		/// </summary>
		private void Execute_CLR()
		{
			Clear_Overflow();
			Clear_Carry();
			Clear_Negative();
			Set_Zero();

			// Copies the operand into parameterDest so SetParameterValue writes to it.
			parameterDest = parameterSrc;
			SetParameterValue((uint)0);

			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];

		}

		/// <summary>
		/// Computes destination minus source for the flags only. Nothing is written back and X is
		/// left alone.
		/// </summary>
		private void Execute_CMP()
		{
			uint source = GetSourceValue(true);
			uint destination = GetDestinationValue(true);

			switch (operationSize)
			{
				case Size.BYTE:
					{
						// Byte operands are held in ushort, so the unsigned comparison below can
						// detect a borrow.
						ushort src = (byte)source;
						ushort dest = (byte)destination;

						Set_NegativeZero((byte)(dest - src));

						// A borrow happens when the unsigned source exceeds the destination. For
						// example, dest 0x10 and src 0x20 set C.
						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						// Subtraction overflows when the operand signs differ and the result's
						// sign differs from the destination's. For example, 0x80 - 0x01 = 0x7F
						// sets V.
						if (((src < 0x80) && (dest >= 0x80) && ((byte)(dest - src) < 0x80)) ||
							((src >= 0x80) && (dest < 0x80) && ((byte)(dest - src) >= 0x80)))
							Set_Overflow();
						else
							Clear_Overflow();

						break;
					}

				case Size.WORD:
					{
						ushort src = (ushort)source;
						ushort dest = (ushort)destination;

						Set_NegativeZero((ushort)(dest - src));

						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						if (((src < 0x8000) && (dest >= 0x8000) && ((ushort)(dest - src) < 0x8000)) ||
							((src >= 0x8000) && (dest < 0x8000) && ((ushort)(dest - src) >= 0x8000)))
							Set_Overflow();
						else
							Clear_Overflow();

						break;
					}

				case Size.LONG:
					{
						uint src = source;
						uint dest = destination;

						Set_NegativeZero((uint)(dest - src));

						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						if (((src < 0x80000000) && (dest >= 0x80000000) && ((uint)(dest - src) < 0x80000000)) ||
							((src >= 0x80000000) && (dest < 0x80000000) && ((uint)(dest - src) >= 0x80000000)))
							Set_Overflow();
						else
							Clear_Overflow();
						break;
					}
			}

			// Both operand modes add to the cost, plus 8 for a long or 4 otherwise.
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];
			if (operationSize == Size.LONG)
				cyclesSpent += 8;
			else
				cyclesSpent += 4;
		}

		/// <summary>
		/// Compares against an address register, always on 32 bits.
		/// </summary>
		private void Execute_CMPA()
		{
			uint src = GetSourceValue(true);
			uint dest = GetDestinationValue(true);

			// A word source is sign-extended first. For example, 0xFFFF becomes 0xFFFFFFFF and
			// 0x7FFF stays 0x00007FFF.
			if (operationSize == Size.WORD)
			{
				if ((src & 0x00008000) == 0x00008000)
					src = src | 0xffff0000;
				else
					src &= 0x0000ffff;
			}

			Set_NegativeZero((uint)(dest - src));

			if (src > dest)
				Set_Carry();
			else
				Clear_Carry();

			if (((src < 0x80000000) && (dest >= 0x80000000) && ((uint)(dest - src) < 0x80000000)) ||
				((src >= 0x80000000) && (dest < 0x80000000) && ((uint)(dest - src) >= 0x80000000)))
				Set_Overflow();
			else
				Clear_Overflow();

			// The cost uses the EXECUTION_TIME_LEA table for the source mode, not EXECUTION_TIME.
			cyclesSpent = 6 + EXECUTION_TIME_LEA[parameterSrc];

		}

		/// <summary>
		/// Uses the same flag rules as CMP for memory-to-memory compares.
		/// </summary>
		private void Execute_CMPM()
		{
			uint source = GetSourceValue(true);
			uint destination = GetDestinationValue(true);

			switch (operationSize)
			{
				case Size.BYTE:
					{
						ushort src = (byte)source;
						ushort dest = (byte)destination;

						Set_NegativeZero((byte)(dest - src));

						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						if (((src < 0x80) && (dest >= 0x80) && ((byte)(dest - src) < 0x80)) ||
							((src >= 0x80) && (dest < 0x80) && ((byte)(dest - src) >= 0x80)))
							Set_Overflow();
						else
							Clear_Overflow();

						break;
					}
				case Size.WORD:
					{
						ushort src = (ushort)source;
						ushort dest = (ushort)destination;

						Set_NegativeZero((ushort)(dest - src));

						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						if (((src < 0x8000) && (dest >= 0x8000) && ((ushort)(dest - src) < 0x8000)) ||
							((src >= 0x8000) && (dest < 0x8000) && ((ushort)(dest - src) >= 0x8000)))
							Set_Overflow();
						else
							Clear_Overflow();

						break;
					}
				case Size.LONG:
					{
						uint src = source;
						uint dest = destination;

						Set_NegativeZero((uint)(dest - src));

						if (src > dest)
							Set_Carry();
						else
							Clear_Carry();

						if (((src < 0x80000000) && (dest >= 0x80000000) && ((uint)(dest - src) < 0x80000000)) ||
							((src >= 0x80000000) && (dest < 0x80000000) && ((uint)(dest - src) >= 0x80000000)))
							Set_Overflow();
						else
							Clear_Overflow();
						break;
					}
			}

			// These constants are added to any cycles already in cyclesSpent, chosen by size,
			// instead of replacing the value.
			if (operationSize == Size.LONG)
				cyclesSpent += ADDR_REG_DISPLACEMENT;
			else if (operationSize == Size.WORD)
				cyclesSpent += ADDR_REG_POSTINCREMENT;
			else
				cyclesSpent += ADDR_REG_INDIRECT;
		}

		/// <summary>
		/// parameterSrc indexes the data register whose low word is the loop counter.
		/// </summary>
		private void Execute_DBcc()
		{
			ushort dest = (ushort)dataRegister[parameterSrc];

			// The counter is decremented only when the condition is false. A true condition exits
			// at once.
			if (CheckCondition() == false)
			{
				// The 16-bit decrement wraps 0 to 0xFFFF, which is the value that ends the loop.
				dest--;

				// Only the low word changes and the upper word of the register is kept. For
				// example, 0x12340000 becomes 0x1234FFFF.
				dataRegister[parameterSrc] = (dataRegister[parameterSrc] & 0xffff0000) + dest;

				// if the loop isn't finished, jump to new address
				if (dest != 0xffff)
				{
					// The displacement is relative to the address of the displacement word itself.
					uint displacement = memory.ReadWord(programCounter);

					if ((displacement & 0x8000) == 0x8000)
						programCounter -= 0x10000 - displacement;
					else
						programCounter += displacement;

					// FixedCycles picks between two sets of cycle counts for each outcome.
					cyclesSpent = (FixedCycles) ? 12 : 10;
				}
				else
				{
					// the loop is finished so exit
					programCounter += 2;
					cyclesSpent = (FixedCycles) ? 10 : 14;
				}
			}
			else
			{
				// condition met, so exit loop
				programCounter += 2;
				cyclesSpent = (FixedCycles) ? 10 : 12;
			}
		}

		/// <summary>
		/// Divides a signed 32-bit destination by a signed 16-bit source.
		/// </summary>
		private void Execute_DIVS()
		{
			Clear_Carry();

			short src = (short)GetSourceValue(true);
			int dest = (int)GetDestinationValue(false);

			if (src == 0)
			{
				Clear_Overflow();
				// A zero divisor raises the divide exception and leaves the destination unchanged.
				Execute_TRAP(DIVIDE_BY_ZERO);
			}
			else
			{
				// Dividing in long avoids the OverflowException that int division throws for
				// int.MinValue / -1.
				long division = (long)dest / (long)src;

				// The quotient must fit in a signed word. For example, 0x10000 / 1 = 65536 sets V
				// and leaves the destination unwritten.
				if ((division > 0x7fff) || (division < -0x8000))
				{
					Set_Overflow();
				}
				else
				{
					// The C# remainder takes the dividend's sign. For example, -7 / 2 gives
					// quotient -3 and remainder -1.
					uint remainder = (uint)((int)dest % (int)src);

					Clear_Overflow();
					operationSize = M68000.Size.LONG;
					// Packs the remainder into the upper word and the quotient into the lower
					// word. For -7 / 2 that gives 0xFFFF0000 | 0xFFFD = 0xFFFFFFFD.
					uint result = ((remainder & 0xffff) << 16) | (uint)(division & 0xffff);
					SetParameterValue(result);
					Set_Zero(result & 0xffff);

					// N is chosen from the operand signs, not from the quotient bits. The zero
					// divisor has already been excluded, so src >= 0 here means a positive
					// divisor.
					if ((src < 0 && dest > 0) || (src >= 0 && dest < 0))
						Set_Negative();
					else
						Clear_Negative();
				}

			}

			cyclesSpent = 158;
		}

		/// <summary>
		/// Unsigned 32-bit by 16-bit division, packed the same way as DIVS.
		/// </summary>
		private void Execute_DIVU()
		{
			Clear_Carry();

			ushort src = (ushort)GetSourceValue(true);
			uint dest = GetDestinationValue(false);

			if (src == 0)
			{
				Execute_TRAP(DIVIDE_BY_ZERO);
			}
			else
			{
				uint division = (uint)dest / (uint)src;
				uint remainder = (uint)dest % (uint)src;

				// A quotient of 0x10000 or more does not fit in a word. For example, 0x20000 / 1
				// sets V and writes nothing.
				if (division >= 0x10000)
				{
					Set_Overflow();
				}
				else
				{
					operationSize = M68000.Size.LONG;
					uint result = (remainder & 0xffff) << 16 | (uint)(division & 0xffff);
					SetParameterValue(result);
					Clear_Overflow();
					// N and Z are derived from the 16-bit quotient alone.
					Set_NegativeZero((uint)(result & 0xffff));
				}
			}

			cyclesSpent = 140;
		}

		private void Execute_EOR()
		{
			// Uses the same split as AND: ordinary destinations get flags and computed cycles, the
			// status register form gets a flat 20 cycles.
			if (parameterDest < STATUS_REGISTER)
			{
				uint result;

				Clear_Overflow();
				Clear_Carry();

				uint src = GetSourceValue(true);
				uint dest = GetDestinationValue(false);
				result = dest ^ src;
				SetParameterValue(result);

				switch (operationSize)
				{
					case Size.BYTE:
						Set_NegativeZero((byte)(dest ^ src));
						break;

					case Size.WORD:
						Set_NegativeZero((ushort)(dest ^ src));
						break;

					case Size.LONG:
						Set_NegativeZero((uint)(dest ^ src));
						break;
				}

				cyclesSpent = 4 + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];
				if (operationSize == Size.LONG)
					cyclesSpent += 8;
				else
					cyclesSpent += 4;
			}
			else
			{
				// when dealing with the status register return this..
				uint src = GetSourceValue(true);
				uint dest = GetDestinationValue(false);

				uint result = dest ^ src;
				SetParameterValue(result);
				cyclesSpent = 20;
			}
		}

		/// <summary>
		/// Both values are read before either write, so the second write puts the old destination
		/// into the source register and the two are swapped.
		/// </summary>
		private void Execute_EXG()
		{
			uint src = GetSourceValue(true);
			uint dest = GetDestinationValue(false);

			SetParameterValue(src);
			// Points parameterDest at the source register for the second write.
			parameterDest = parameterSrc;
			SetParameterValue(dest);

			cyclesSpent = 6;
		}

		/// <summary>
		/// Sign-extends the register operand in place: byte to word for WORD, word to long for
		/// LONG.
		/// </summary>
		private void Execute_EXT()
		{
			Clear_Overflow();
			Clear_Carry();

			uint src = GetSourceValue(false);
			// sign extend lower byte of data register to word
			parameterDest = parameterSrc;

			switch (operationSize)
			{
				case Size.WORD:
					{
						// For example, byte 0x80 becomes 0xFF80 and 0x7F stays 0x007F.
						ushort result = (ushort)((byte)(src));
						if ((result & 0x0080) == 0x0080)
							result |= 0xff00;

						SetParameterValue(result);
						Set_NegativeZero((ushort)result);
						break;
					}

				case Size.LONG:
					{
						// For example, 0x8000 becomes 0xFFFF8000.
						uint result = (ushort)(src);
						if ((result & 0x00008000) == 0x00008000)
							result |= 0xffff0000;

						SetParameterValue(result);
						Set_NegativeZero((uint)(result));
						break;
					}
			}

			cyclesSpent = 4;
		}

		/// <summary>
		/// Loads programCounter with the computed effective address. The cost depends on the
		/// addressing mode in parameterSrc.
		/// </summary>
		private void Execute_JMP()
		{
			programCounter = GetEffectiveAddress();
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
		}

		private void Execute_JSR()
		{
			// The target is computed before the push, and the current programCounter becomes the
			// return address.
			uint ea = GetEffectiveAddress();

			PushOnStack(programCounter);
			programCounter = ea;
			cyclesSpent = 12 + EXECUTION_TIME[parameterSrc];
		}

		private void Execute_LEA()
		{
			// parameterDest 8 to 15 maps to addrRegister 0 to 7, hence the - 8.
			addrRegister[parameterDest - 8] = GetEffectiveAddress();
			cyclesSpent = 4 + EXECUTION_TIME_LEA[parameterSrc];
		}

		/// <summary>
		/// Saves the address register on the stack, makes it the new frame pointer, then moves A7
		/// by a signed 16-bit displacement.
		/// </summary>
		private void Execute_LINK()
		{
			PushOnStack(addrRegister[parameterSrc - 8]);
			addrRegister[parameterSrc - 8] = addrRegister[7];

			// Sign-extends the displacement word. For example, 0xFFF8 becomes -8, which reserves 8
			// bytes below the frame.
			int displacement = memory.ReadWord(programCounter);
			if ((displacement & 0x8000) == 0x8000)
				displacement = -(0x10000 - displacement);

			addrRegister[7] = (uint)(addrRegister[7] + displacement);
			// Skips the displacement word so execution continues after the instruction.
			programCounter += 2;

			cyclesSpent = 16;
		}

		private void Execute_MOVE()
		{
			uint value = GetSourceValue(true);

			// operations to address registers don't modify the status register
			if ((parameterDest < ADDR_REG_INDIRECT) && (parameterDest >= 8))
			{
				// The value is masked to the operation size. A word is then sign-extended, for
				// example 0x8000 becomes 0xFFFF8000, and written as a long.
				value = value & VALUE_SIZE_MASK[(int)operationSize];

				if ((operationSize == Size.WORD) && ((value & 0x00008000) == 0x00008000))
					value = value | 0xffff0000;
				operationSize = M68000.Size.LONG;

				// When MOVEABugFix is on and a zero is moved into A7 (parameterDest 15), A7 is
				// loaded from the long at memory address 0 instead.
				if ((MOVEABugFix == true) && (parameterDest == 15) && (value == 0 ))
				{
					addrRegister[7] = memory.ReadDoubleWord(0);
				}
				else
					SetParameterValue(value);
			}
			else
			{
				SetParameterValue(value);

				// Moves to or from the status register forms skip the N, Z, V and C update.
				if (parameterSrc < STATUS_REGISTER && parameterDest < STATUS_REGISTER)
				{
					switch (operationSize)
					{
						case Size.BYTE:
							Set_NegativeZero((byte)value);
							break;

						case Size.WORD:
							Set_NegativeZero((ushort)value);
							break;

						case Size.LONG:
							Set_NegativeZero((uint)value);
							break;
					}

					Clear_Overflow();
					Clear_Carry();
				}
			}

            // MOVEAddCycles is added on top of both operand mode costs, and a long adds 4 more.
            cyclesSpent = 4 + MOVEAddCycles + EXECUTION_TIME[parameterSrc] + EXECUTION_TIME[parameterDest];

			if (operationSize == Size.LONG)
				cyclesSpent += 4;
		}

		/// <summary>
		/// Moves the registers selected by the bit mask in data between the registers and memory.
		/// </summary>
		private void Execute_MOVEM()
		{
			// Skips the register-mask extension word.
			programCounter += 2;
            // A filled parameterSrc means memory is the source and registers are the destinations.
            // Otherwise registers are the sources.
            if ((parameterSrc != EMPTY_PARAMETER))
            {
				// Memory to Register
				if ((parameterSrc >= ADDR_REG_PREDECREMENT) && (parameterSrc < ADDR_REG_DISPLACEMENT))
				{
					for (int i = 0; i < 16; i++)
					{
						if ((data & (1 << i)) != 0)
						{
							parameterDest = 15 - i;
							uint sourceData = GetSourceValue(true);
							// Word loads are sign-extended and written as a long. operationSize is
							// then set back to WORD so the next read fetches a word again.
							if (operationSize == Size.WORD)
							{
								if ((sourceData & 0x00008000) == 0x00008000)
									sourceData = sourceData | 0xffff0000;
								else
									sourceData = sourceData & 0x0000ffff;
								operationSize = M68000.Size.LONG;

								SetParameterValue(sourceData);
								operationSize = M68000.Size.WORD;
							}
							else
								SetParameterValue(sourceData);
							// executionCounter counts the registers transferred so far and is
							// reset to 0 when the loop ends.
							executionCounter++;
						}
					}
					executionCounter = 0;
				}
				else
				{
					for (int i = 0; i < 16; i++)
					{
						if ((data & (1 << i)) != 0)
						{
							parameterDest = i;
							uint sourceData = GetSourceValue(true);
							if (operationSize == Size.WORD)
							{
								if ((sourceData & 0x00008000) == 0x00008000)
									sourceData = sourceData | 0xffff0000;
								else
									sourceData = sourceData & 0x0000ffff;
								operationSize = M68000.Size.LONG;

								SetParameterValue(sourceData);
								operationSize = M68000.Size.WORD;
							}
							else
								SetParameterValue(sourceData);
							executionCounter++;
						}
					}
					executionCounter = 0;
				}

			}
			else
			{
				// Register to Memory
				if ((parameterDest >= ADDR_REG_PREDECREMENT) && (parameterDest < ADDR_REG_DISPLACEMENT))
				{
					// In the predecrement range register sources are taken in reverse, bit i
					// giving register 15 - i.
					for (int i = 0; i < 16; i++)
					{
						if ((data & (1 << i)) != 0)
						{
							parameterSrc = 15 - i;
							uint sourceData = GetSourceValue(true);
							SetParameterValue(sourceData);
							executionCounter++;
						}
					}
					executionCounter = 0;
				}
				else
				{
					for (int i = 0; i < 16; i++)
					{
						if ((data & (1 << i)) != 0)
						{
							parameterSrc = i;
							uint sourceData = GetSourceValue(true);
							SetParameterValue(sourceData);
							executionCounter++;
						}
					}
					executionCounter = 0;
				}
			}

			if ((parameterSrc != EMPTY_PARAMETER))
				cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
			else
				cyclesSpent = 4 + EXECUTION_TIME[parameterDest];

			// Each selected register adds 8 cycles for long or 4 for word. For example, mask
			// 0x00FF has 8 bits set, which adds 32 for word.
			if (operationSize == Size.LONG)
				cyclesSpent += 8 * BitLogic.CountSetBits((uint)data);
			else
				cyclesSpent += 4 * BitLogic.CountSetBits((uint)data);

		}

		/// <summary>
		/// Moves a register to or from alternate bytes of memory, one byte at a time, with
		/// executionCounter advanced by 2 between the bytes.
		/// </summary>
		private void Execute_MOVEP()
		{
			// parameterSrc below 8 is a data register, which means register to memory.
			if (parameterSrc < 8)
			{
				// register to memory
				uint sourceData = GetSourceValue(true);

				if (operationSize == Size.LONG)
				{
					// Writes the long high byte first. For example, 0x12345678 goes out as 0x12,
					// 0x34, 0x56, 0x78.
					operationSize = M68000.Size.BYTE;
					SetParameterValue((byte)(sourceData >> 24));
					executionCounter += 2;
					SetParameterValue((byte)(sourceData >> 16));
					executionCounter += 2;
					SetParameterValue((byte)(sourceData >> 8));
					executionCounter += 2;
					SetParameterValue((byte)sourceData);
				}
				else
				{
					operationSize = M68000.Size.BYTE;
					SetParameterValue((byte)(sourceData >> 8));
					executionCounter += 2;
					SetParameterValue((byte)sourceData);
				}
			}
			else
			{
				// memory to register
                if (operationSize == Size.LONG)
                {
                    // Reads four bytes, high first, and rebuilds them with shifts into one long.
                    operationSize = M68000.Size.BYTE;
                    uint sourceData1 = GetSourceValue(true);
                    executionCounter += 2;
                    uint sourceData2 = GetSourceValue(true);
                    executionCounter += 2;
                    uint sourceData3 = GetSourceValue(true);
                    executionCounter += 2;
                    uint sourceData4 = GetSourceValue(true);
                    operationSize = M68000.Size.LONG;
                    SetParameterValue((sourceData1 << 24) + (sourceData2 << 16) + (sourceData3 << 8) + sourceData4);
                }
                else
                {
                    operationSize = M68000.Size.BYTE;
                    uint sourceData1 = GetSourceValue(true);
                    executionCounter += 2;
                    uint sourceData2 = GetSourceValue(true);
                    operationSize = M68000.Size.WORD;
                    SetParameterValue((sourceData1 << 8) + sourceData2);
                }
			}
			executionCounter = 0;

			// The register-to-memory path leaves operationSize at BYTE, so only a long
			// memory-to-register transfer reaches the first cycle value.
			if (operationSize == Size.LONG)
				cyclesSpent = ADDR_REG_POSTINCREMENT;
			else
				cyclesSpent = ADDR_REG_INDIRECT;
		}

		private void Execute_MOVEQ()
		{
			// Sign-extends the 8-bit immediate. For example, 0xFF becomes 0xFFFFFFFF, which is -1,
			// and 0x7F stays 0x7F.
			uint result = (uint)(sbyte)parameterSrc;

			operationSize = M68000.Size.LONG;
			SetParameterValue(result);

			Set_NegativeZero(result);
			Clear_Overflow();
			Clear_Carry();

			cyclesSpent = 4;
		}

		/// <summary>
		/// Outside supervisor state this raises Execute_TRAP(0x20) and touches no stack pointer.
		/// </summary>
		private void Execute_MOVEUSP()
		{
			if (Get_SupervisorState() == true)
			{
				// A filled parameterSrc loads inactiveStackPointer from the operand. Otherwise
				// inactiveStackPointer is written to the destination.
				if (parameterSrc != EMPTY_PARAMETER)
					inactiveStackPointer = GetSourceValue(true);
				else
					SetParameterValue(inactiveStackPointer);
			}
			else
			{
				Execute_TRAP(0x20);
			}

			cyclesSpent = 4;
		}

		/// <summary>
		/// Multiplies two signed 16-bit values into a full 32-bit result.
		/// </summary>
		private void Execute_MULS()
		{
			Clear_Overflow();
			Clear_Carry();

			short src = (short)GetSourceValue(true);
			short dest = (short)GetDestinationValue(false);

			operationSize = M68000.Size.LONG;
			// The product of two shorts always fits in an int. For example, -2 * 3 = -6 is stored
			// as 0xFFFFFFFA.
			uint result = (uint)(src * dest);
			SetParameterValue(result);

			Set_NegativeZero(result);

			cyclesSpent = 70;
		}

		private void Execute_MULU()
		{
			Clear_Overflow();
			Clear_Carry();

			ushort src = (ushort)GetSourceValue(true);
			ushort dest = (ushort)GetDestinationValue(false);

			operationSize = M68000.Size.LONG;
			// The int product 0xFFFF * 0xFFFF wraps in the default unchecked context, and the uint
			// cast recovers 0xFFFE0001.
			uint result = (uint)(src * dest);
			SetParameterValue(result);

			Set_NegativeZero(result);

			cyclesSpent = 70;
		}

		/// <summary>
		/// Subtracts the low byte of the operand and X from zero in BCD, working on each digit
		/// separately.
		/// </summary>
		private void Execute_NBCD()
		{
			uint dest = (GetSourceValue(true) & 0xff);

			// Low digit: 10 minus the digit minus X. A digit of 0 with X clear gives 10, so there
			// is no borrow and the digit result is 0. For example, a digit of 5 gives 5 and marks
			// a borrow.
			int difference = (int)((0x0a - (int)(dest & 0x0f)) - ((Get_Extend()) ? 1 : 0));
			bool carry = false;
			if (difference < 0x0a)
				carry = true;
			else
			{
				carry = false;
				difference = 0;
			}

			int difference2 = (int)(((TRAP08_EXCEPTION) - (int)(dest & 0xf0)) - ((carry) ? 0x10 : 0));
			if (difference2 < 0xa0)
				carry = true;
			else
			{
				carry = false;
				difference2 = 0;
			}

			int result = difference + difference2;

			parameterDest = parameterSrc;
			SetParameterValue((byte)result);

			// Z is only cleared for a nonzero result and is never set here, so a zero result keeps
			// the previous Z.
			if ((byte)result != 0)
				Clear_Zero();

			if (carry == true)
				Set_CarryExtend();
			else
				Clear_CarryExtend();

			// Modes below ADDR_REG_INDIRECT, the register forms, cost 6 cycles and memory forms
			// cost 8.
			if (parameterDest < ADDR_REG_INDIRECT)
				cyclesSpent = 6;
			else
				cyclesSpent = 8;
		}

		/// <summary>
		/// Writes 0 minus the operand, truncated to the operation size.
		/// </summary>
		private void Execute_NEG()
		{
			Clear_Overflow();
			Clear_Carry();

			uint source = GetSourceValue(false);

			parameterDest = parameterSrc;
			switch (operationSize)
			{
				case Size.BYTE:
					SetParameterValue((byte)(0 - (byte)source));
					Set_NegativeZero((byte)(0 - (byte)source));
					// Only the most negative value overflows. For example, byte 0x80 negates back
					// to 0x80.
					if ((byte)source == 0x80)
						Set_Overflow();
					else
						Clear_Overflow();
					break;

				case Size.WORD:
					SetParameterValue((ushort)(0 - (ushort)source));
					Set_NegativeZero((ushort)(0 - (ushort)source));
					if ((ushort)source == 0x8000)
						Set_Overflow();
					else
						Clear_Overflow();
					break;

				case Size.LONG:
					SetParameterValue((uint)(0 - source));
					Set_NegativeZero((uint)(0 - source));
					if (source == 0x80000000)
						Set_Overflow();
					else
						Clear_Overflow();
					break;
			}

			// C and X follow Z after negation. They are clear only when the result, and therefore
			// the operand, is zero.
			if (Get_Zero() == true)
			{
				Clear_Carry();
				Clear_Extend();
			}
			else
			{
				Set_Carry();
				Set_Extend();
			}

			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
		}

		/// <summary>
		/// Writes 0 minus the operand minus X, for multi-precision negation.
		/// </summary>
		private void Execute_NEGX()
		{
			Clear_Overflow();
			Clear_Carry();

			uint source = GetSourceValue(false);
			uint extendedFlag = (uint)((Get_Extend()) ? 0x01 : 0x00);
			parameterDest = parameterSrc;

			switch (operationSize)
			{
				case Size.BYTE:
					SetParameterValue((byte)(0 - (byte)source - (byte)extendedFlag));
					// Only N is derived from the result here. Z is handled after the switch.
					Set_Negative((uint)((byte)(0 - (byte)source - (byte)extendedFlag)));
					if (((byte)source + (byte)extendedFlag) == 0x80)
						Set_Overflow();
					else
						Clear_Overflow();
					break;

				case Size.WORD:
					SetParameterValue((ushort)(0 - (ushort)source - (ushort)extendedFlag));
					Set_Negative((uint)((ushort)(0 - (ushort)source - (ushort)extendedFlag)));
					if (((ushort)source + (ushort)extendedFlag) == 0x8000)
						Set_Overflow();
					else
						Clear_Overflow();
					break;

				case Size.LONG:
					SetParameterValue((uint)(0 - (uint)source - (uint)extendedFlag));
					Set_Negative((uint)(0 - source - extendedFlag));
					if ((source + extendedFlag) == 0x80000000)
						Set_Overflow();
					else
						Clear_Overflow();
					break;
			}

			// Z is cleared for a nonzero operand plus X and is never set here, so a zero result
			// keeps Z from earlier steps of the chain.
			if ((source + extendedFlag) != 0)
			{
				Clear_Zero();
				Set_CarryExtend();
			}
			else
			{
				Clear_CarryExtend();
			}

			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
		}

		private void Execute_NOP()
		{
			cyclesSpent = 4;
		}

		/// <summary>
		/// Outside supervisor state this raises Execute_TRAP(0x20) and leaves cyclesSpent
		/// unchanged.
		/// </summary>
		private void Execute_STOP()
		{
			if (Get_SupervisorState() == false)
			{
				Execute_TRAP(0x20);
				return;
			}
			else
			{
				// Loads the whole status register from the extension word that follows the opcode.
				statusRegister = memory.ReadWord(programCounter);
				// If the new status word leaves supervisor state, A7 and inactiveStackPointer are
				// swapped so A7 holds the other stack pointer.
				if (Get_SupervisorState() == false)
				{
					uint temp = addrRegister[7];
					addrRegister[7] = inactiveStackPointer;
					inactiveStackPointer = temp;
				}
				programCounter += 2;
				state = 0x10;
			}

			cyclesSpent = 4;
		}

		private void Execute_NOT()
		{
			Clear_Overflow();
			Clear_Carry();

			uint source = GetSourceValue(false);

			// XOR with all ones inverts every bit. Only the bits within the operation size matter
			// for the flags and the write.
			source = source ^ uint.MaxValue;

			parameterDest = parameterSrc;
			SetParameterValue(source);
			switch (operationSize)
			{
				case Size.BYTE:
					Set_NegativeZero((byte)source);
					break;
				case Size.WORD:
					Set_NegativeZero((ushort)source);
					break;
				case Size.LONG:
					Set_NegativeZero((uint)source);
					break;
			}

			// The cost is 4 plus the entry for the operand's mode.
			cyclesSpent = 4 + EXECUTION_TIME[parameterSrc];
		}
	}
}
