using System.Collections.Generic;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class M68000Tests
	{
		private const uint START = 0x1000;
		private const uint STACK = 0x8000;

		/// <summary>
		/// A bare machine around the CPU: 64KB of RAM, the reset vectors pointing at a stack at
		/// 0x8000 and the program at 0x1000, and every other vector n at 0x2000 + 4 * n.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				memory = new Memory(this, 0x10000, Memory.BIG_ENDIAN);
				memory.WriteDoubleWord(0, STACK);
				memory.WriteDoubleWord(4, START);
				for (uint vector = 2; vector < 64; vector++)
					memory.WriteDoubleWord(vector * 4, 0x2000 + vector * 4);
				cpu = new M68000(this);
			}
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		/// <summary>
		/// Places the program at 0x1000, resets and runs the given number of steps after the reset.
		/// </summary>
		private static M68000 Run(int steps, params ushort[] program)
		{
			M68000 cpu = (M68000)new Bench().cpu;
			for (int i = 0; i < program.Length; i++)
				cpu.memory.WriteWord(START + (uint)i * 2, program[i]);
			for (int i = 0; i <= steps; i++)
				cpu.Run();
			return cpu;
		}

		[Theory]
		[InlineData(2, 0xFFFFFF00u, 0x04, new ushort[] { 0x70FF, 0x103C, 0x0000 })]          // MOVE.B keeps the upper bytes, Z
		[InlineData(2, 0x00000080u, 0x0A, new ushort[] { 0x707F, 0x0600, 0x0001 })]          // ADDI.B: N and V
		[InlineData(2, 0x00000000u, 0x15, new ushort[] { 0x303C, 0xFFFF, 0x5240 })]          // ADDQ.W: carry and extend out of the word
		[InlineData(2, 0x000000FFu, 0x19, new ushort[] { 0x7000, 0x5300 })]                  // SUBQ.B: borrow
		[InlineData(2, 0x00000001u, 0x09, new ushort[] { 0x7001, 0x0C80, 0x0000, 0x0002 })]  // CMPI.L keeps D0, leaves X
		[InlineData(2, 0x00000099u, 0x11, new ushort[] { 0x7001, 0x4800 })]                  // NBCD.B: 0 - 1 gives 99 and a borrow
		public void ArithmeticSetsTheDocumentedFlags(int steps, uint d0, int ccr, ushort[] program)
		{
			M68000 cpu = Run(steps, program);
			Assert.Equal(d0, cpu.dataRegister[0]);
			Assert.Equal(0x2700 | ccr, cpu.statusRegister);
		}

		[Fact]
		public void AddressingModesReachTheirOperands()
		{
			M68000 cpu = Run(9,
				0x41F8, 0x2000,         // LEA $2000.W,A0
				0x7204,                 // MOVEQ #4,D1
				0x30FC, 0x1234,         // MOVE.W #$1234,(A0)+
				0x30FC, 0x5678,         // MOVE.W #$5678,(A0)+
				0x2420,                 // MOVE.L -(A0),D2
				0x1628, 0x0003,         // MOVE.B 3(A0),D3
				0x3830, 0x10FE,         // MOVE.W -2(A0,D1.W),D4
				0x3A3A, 0x0006,         // MOVE.W 6(PC),D5: the word after the next instruction
				0x21C2, 0x2010,         // MOVE.L D2,$2010.W
				0xBEEF);
			Assert.Equal(0x2000u, cpu.addrRegister[0]);
			Assert.Equal(0x12345678u, cpu.dataRegister[2]);
			Assert.Equal(0x78u, cpu.dataRegister[3]);
			Assert.Equal(0x5678u, cpu.dataRegister[4]);
			Assert.Equal(0xBEEFu, cpu.dataRegister[5]);
			Assert.Equal(0x12345678u, cpu.memory.ReadDoubleWord(0x2010));
		}

		[Fact]
		public void MultiplyDivideAndDivisionByZero()
		{
			M68000 cpu = Run(3,
				0x303C, 300,            // MOVE.W #300,D0
				0xC0FC, 0x0100,         // MULU #256,D0
				0x80FC, 0x0007,         // DIVU #7,D0
				0x80FC, 0x0000);        // DIVU #0,D0
			// 76800 / 7 = 10971 remainder 3
			Assert.Equal(0x00032ADBu, cpu.dataRegister[0]);
			Assert.Equal(0x2700, cpu.statusRegister);

			cpu.Run();
			// Vector 5; the frame holds SR and the address after the instruction.
			Assert.Equal(0x2014u, cpu.programCounter);
			Assert.Equal(STACK - 6, cpu.addrRegister[7]);
			Assert.Equal(0x2700, cpu.memory.ReadWord(STACK - 6));
			Assert.Equal(START + 16, cpu.memory.ReadDoubleWord(STACK - 4));
			Assert.Equal(0x00032ADBu, cpu.dataRegister[0]);
		}

		[Fact]
		public void SubroutineCallAndReturn()
		{
			M68000 cpu = Run(2,
				0x6104,                 // BSR.S to 0x1006
				0x7201,                 // MOVEQ #1,D1
				0x60FE,                 // BRA.S to itself
				0x7005,                 // MOVEQ #5,D0
				0x4E75);                // RTS
			Assert.Equal(START + 8, cpu.programCounter);
			Assert.Equal(STACK - 4, cpu.addrRegister[7]);
			Assert.Equal(START + 2, cpu.memory.ReadDoubleWord(STACK - 4));
			Assert.True(cpu.Program_InsideSubroutine());

			cpu.Run();
			cpu.Run();
			Assert.Equal((START + 4, STACK, 5u, 1u), (cpu.programCounter, cpu.addrRegister[7], cpu.dataRegister[0], cpu.dataRegister[1]));
			Assert.False(cpu.Program_InsideSubroutine());
		}

		[Fact]
		public void InterruptAboveTheMaskEndsStopThroughItsAutovector()
		{
			M68000 cpu = Run(2,
				0x4E72, 0x2300,         // STOP #$2300
				0x7001);                // MOVEQ #1,D0
			cpu.memory.WriteWord(0x78, 0);
			cpu.memory.WriteWord(0x7A, 0x1100);                 // level 6 autovector
			cpu.memory.WriteWord(0x1100, 0x7E42);               // MOVEQ #$42,D7
			cpu.memory.WriteWord(0x1102, 0x4E73);               // RTE
			Assert.Equal((M68000.STATE_STOPPED, START + 4), (cpu.state, cpu.programCounter));

			// Level 3 is not above the mask.
			Assert.False(cpu.IsStateAvailable(CPU.IRQ_MASKABLE, 3));
			Assert.False(cpu.ChangeState(CPU.IRQ_MASKABLE, 3));
			Assert.True(cpu.ChangeState(CPU.IRQ_MASKABLE, 6));
			cpu.Run();
			Assert.Equal((0x1100u, (ushort)0x2600, M68000.STATE_RUNNING, 44), (cpu.programCounter, cpu.statusRegister, cpu.state, cpu.cyclesSpent));
			Assert.Equal(0x2300, cpu.memory.ReadWord(STACK - 6));
			Assert.Equal(START + 4, cpu.memory.ReadDoubleWord(STACK - 4));

			cpu.Run();
			cpu.Run();
			Assert.Equal((START + 4, (ushort)0x2300, STACK), (cpu.programCounter, cpu.statusRegister, cpu.addrRegister[7]));
			cpu.Run();
			Assert.Equal((0x42u, 1u), (cpu.dataRegister[7], cpu.dataRegister[0]));
		}

		/// <summary>
		/// From user state (USP 0x7000), each exception enters supervisor state on the supervisor
		/// stack through its vector, stacking the user SR and the PC the manual gives.
		/// </summary>
		[Theory]
		[InlineData(0x4E43, 0x208Cu, 0x100Cu)]    // TRAP #3: vector 35, after the instruction
		[InlineData(0x46FC, 0x2020u, 0x100Au)]    // MOVE #$2700,SR in user state: privilege violation
		[InlineData(0x4E70, 0x2020u, 0x100Au)]    // RESET in user state: privilege violation
		[InlineData(0x4AFC, 0x2010u, 0x100Au)]    // ILLEGAL: vector 4
		[InlineData(0xA000, 0x2028u, 0x100Au)]    // line A: vector 10
		public void ExceptionsEnterSupervisorStateThroughTheirVector(int opcode, uint handler, uint stackedPC)
		{
			M68000 cpu = Run(4,
				0x41F8, 0x7000,         // LEA $7000.W,A0
				0x4E60,                 // MOVE A0,USP
				0x46FC, 0x0000,         // MOVE #0,SR: user state
				(ushort)opcode, 0x2700);
			Assert.Equal(handler, cpu.programCounter);
			Assert.Equal((ushort)0x2000, (ushort)(cpu.statusRegister & 0x2000));
			Assert.Equal((STACK - 6, 0x7000u), (cpu.addrRegister[7], cpu.inactiveStackPointer));
			Assert.Equal(0x0000, cpu.memory.ReadWord(STACK - 6));
			Assert.Equal(stackedPC, cpu.memory.ReadDoubleWord(STACK - 4));
		}

		/// <summary>
		/// CHK D0 against 10, given as an immediate or in D1: out of bounds it traps through vector
		/// 6 (handler 0x2018), in bounds it goes on.
		/// </summary>
		[Theory]
		[InlineData(0xFF, 0x41BC, 0x2018u)]      // CHK #10,D0 with D0 = -1
		[InlineData(11, 0x41BC, 0x2018u)]        // CHK #10,D0 with D0 = 11
		[InlineData(5, 0x4181, START + 6)]       // CHK D1,D0 with D0 = 5, D1 = 10
		public void ChkTrapsThroughItsVectorOutOfBounds(int d0, int opcode, uint pc)
		{
			M68000 cpu = Run(3,
				(ushort)(0x7000 | d0),  // MOVEQ #d0,D0
				0x720A,                 // MOVEQ #10,D1
				(ushort)opcode, 0x000A);
			Assert.Equal(pc, cpu.programCounter);
		}

		[Fact]
		public void ListingDecodesTheCodeFromTheResetVector()
		{
			M68000 cpu = Run(0,
				0x7005,                 // MOVEQ #5,D0
				0x33C0, 0x00C0, 0x0004, // MOVE.W D0,$C00004
				0x60F6,                 // BRA.S to 0x1000
				0xFFFF);
			List<ProgramLine> lines = new List<ProgramLine>();
			cpu.Disassemble(lines, START, 12);

			Assert.Equal(new[] { "RESET", "MOVEQ #05,rD0", "MOVE.W rD0,(C00004)", "BRA 001000" },
				new[] { lines[0].Instruction, lines[1].Instruction, lines[2].Instruction, lines[3].Instruction });
			Assert.Equal("$00100A", lines[4].Location);
			Assert.StartsWith("                FF FF", lines[4].Instruction);
			Assert.True(cpu.Program_InsidePreassembledCode());
		}
	}
}
