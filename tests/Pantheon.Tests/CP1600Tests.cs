using System.Collections.Generic;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class CP1600Tests
	{
		/// <summary>
		/// A bare machine around the CP1600: 64K words of RAM.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				memory = new Memory(this, 0x20000, false);
				cpu = new GI_CP1600(this);
			}
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		private static void Place(GI_CP1600 cpu, int address, params int[] words)
		{
			for (int i = 0; i < words.Length; i++)
				cpu.memory.WriteWord((uint)(address + i) * 2, (ushort)words[i]);
		}

		/// <summary>
		/// Places the program at $5000 and runs the given number of steps.
		/// </summary>
		private static GI_CP1600 Run(int steps, params int[] program)
		{
			GI_CP1600 cpu = (GI_CP1600)new Bench().cpu;
			Place(cpu, 0x5000, program);
			cpu.ProgramCounter(0x5000);
			for (int i = 0; i < steps; i++)
				cpu.Run();
			return cpu;
		}

		private static string Flags(GI_CP1600 cpu)
		{
			return (cpu.flagSign ? "S" : "") + (cpu.flagZero ? "Z" : "") + (cpu.flagOverflow ? "O" : "") + (cpu.flagCarry ? "C" : "");
		}

		[Theory]
		[InlineData(2, 0x8000, "SO", new[] { 0x2B8, 0x7FFF, 0x2F8, 0x0001 })]  // MVII #$7FFF,R0; ADDI #1,R0: overflow
		[InlineData(2, 0x0000, "ZC", new[] { 0x2B8, 0xFFFF, 0x2F8, 0x0001 })]  // ADDI: carry out, zero
		[InlineData(2, 0xFFFF, "S", new[] { 0x2B8, 0x0000, 0x338, 0x0001 })]   // SUBI: a borrow clears C
		[InlineData(2, 0x0003, "S", new[] { 0x2B8, 0x0003, 0x378, 0x0005 })]   // CMPI keeps R0
		[InlineData(2, 0x0000, "C", new[] { 0x007, 0x2B8, 0x0000 })]           // SETC; MVII #0,R0: MVI sets no flags
		[InlineData(3, 0x0005, "", new[] { 0x2B8, 0x0005, 0x081, 0x240, 0x0300 })] // MOVR R0,R1; MVO R0,$0300
		public void ArithmeticSetsTheDocumentedFlags(int steps, int r0, string flags, int[] program)
		{
			GI_CP1600 cpu = Run(steps, program);
			Assert.Equal(r0, cpu.register[0]);
			Assert.Equal(flags, Flags(cpu));
			if (program.Length == 5)
				Assert.Equal((5, 5), ((int)cpu.register[1], (int)cpu.memory.ReadWord(0x600)));
		}

		[Fact]
		public void SdbdReadsTheNextOperandAsTwoBytes()
		{
			// SDBD; MVII #$1234,R0 (two bytes); MVII #$1100,R4; SDBD; MVI@ R4,R1; MVII #$5678,R2
			GI_CP1600 cpu = Run(0, 0x001, 0x2B8, 0x0034, 0x0012, 0x2BC, 0x1100, 0x001, 0x2A1, 0x2BA, 0x5678);
			Place(cpu, 0x1100, 0x00CD, 0x00AB);
			for (int i = 0; i < 6; i++)
				cpu.Run();
			Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0x5678 }, cpu.register[0..3]);
			Assert.Equal(0x1102, cpu.register[4]);
			Assert.Equal(0x500Au, cpu.ProgramCounter());
		}

		[Fact]
		public void AutoIncrementAndStackAddressing()
		{
			GI_CP1600 cpu = Run(0);
			Place(cpu, 0x1100, 0x4242);
			Place(cpu, 0x5000,
				0x2BC, 0x1100, 0x2BD, 0x1200, 0x2BE, 0x1300, 0x2B9, 0x1100, // MVII R4, R5, R6, R1
				0x2A0,  // MVI@ R4,R0
				0x268,  // MVO@ R0,R5
				0x270,  // PSHR R0
				0x2B2,  // PULR R2
				0x28B); // MVI@ R1,R3
			for (int i = 0; i < 9; i++)
				cpu.Run();
			Assert.Equal(new ushort[] { 0x4242, 0x1100, 0x4242, 0x4242, 0x1101, 0x1201, 0x1300 }, cpu.register[0..7]);
			Assert.Equal(new ushort[] { 0x4242, 0x4242 }, new[] { cpu.memory.ReadWord(0x2400), cpu.memory.ReadWord(0x2600) });
		}

		[Fact]
		public void JsrSavesTheReturnAddressAndJrReturns()
		{
			GI_CP1600 cpu = Run(0);
			// JSRE R5,$5010; INCR R0 ... $5010: MVII #$42,R0; JR R5
			Place(cpu, 0x5000, 0x004, 0x151, 0x010, 0x008);
			Place(cpu, 0x5010, 0x2B8, 0x0042, 0x0AF);
			cpu.Run();
			Assert.Equal((0x5010u, (ushort)0x5003, true), (cpu.ProgramCounter(), cpu.register[5], cpu.interruptEnabled));
			for (int i = 0; i < 3; i++)
				cpu.Run();
			Assert.Equal((0x5004u, (ushort)0x43), (cpu.ProgramCounter(), cpu.register[0]));
			Assert.Equal(12 + 8 + 7 + 6, cpu.totalCyclesSpent);
		}

		[Fact]
		public void BranchesGoBothWaysOnTheirCondition()
		{
			// MVII #3,R0; loop: DECR R0; BNEQ loop; B over; INCR R1; over: INCR R2
			GI_CP1600 cpu = Run(9, 0x2B8, 0x0003, 0x010, 0x22C, 0x0002, 0x200, 0x0001, 0x009, 0x00A);
			Assert.Equal(new ushort[] { 0, 0, 1 }, cpu.register[0..3]);
			Assert.Equal(0x5009u, cpu.ProgramCounter());
			Assert.Equal(8 + 3 * 6 + 9 + 9 + 7 + 9 + 6, cpu.totalCyclesSpent);
		}

		[Theory]
		[InlineData(0x0006, "OC", new[] { 0x007, 0x2B8, 0xC001, 0x054 })] // SETC; RLC R0,2: C and O take bits 15 and 14
		[InlineData(0xC001, "", new[] { 0x2B8, 0x8002, 0x068 })]          // SAR R0: sign kept, S from bit 7
		[InlineData(0x3434, "", new[] { 0x2B8, 0x1234, 0x044 })]          // SWAP R0,2: low byte twice
		[InlineData(0x0000, "ZC", new[] { 0x2B8, 0x0001, 0x070 })]        // RRC R0: bit 0 into C
		public void ShiftsAndRotates(int r0, string flags, int[] program)
		{
			GI_CP1600 cpu = Run(program.Length - 1, program);
			Assert.Equal((r0, flags), ((int)cpu.register[0], Flags(cpu)));
		}

		[Fact]
		public void InterruptPushesR7AndEntersTheVectorAfterAnInterruptibleInstruction()
		{
			GI_CP1600 cpu = Run(0);
			// MVII #$0300,R6; EIS; INCR R0
			Place(cpu, 0x5000, 0x2BE, 0x0300, 0x002, 0x008);
			cpu.Run();
			Assert.False(cpu.ChangeState(CPU.IRQ_MASKABLE)); // interrupts disabled
			cpu.Run();
			Assert.False(cpu.ChangeState(CPU.IRQ_MASKABLE)); // EIS is not interruptible
			cpu.Run();
			Assert.True(cpu.ChangeState(CPU.IRQ_MASKABLE));
			cpu.Run();
			Assert.Equal((0x1004u, (ushort)0x0301, (ushort)0x5004), (cpu.ProgramCounter(), cpu.register[6], cpu.memory.ReadWord(0x600)));
		}

		[Fact]
		public void DisassemblyListsEachInstructionWithItsWords()
		{
			GI_CP1600 cpu = Run(0);
			// SDBD; MVII #$1234,R0; JSR R5,$5010; B $5000; MVO R1,$0200; PULR R7
			Place(cpu, 0x5000, 0x001, 0x2B8, 0x34, 0x12, 0x004, 0x150, 0x010, 0x220, 0x0008, 0x241, 0x0200, 0x2B7);
			List<ProgramLine> lines = new List<ProgramLine>();
			cpu.Disassemble(lines, 0x5000, 12);
			Assert.Equal(new[] { "SDBD", "MVII #$1234, R0", "JSR R5, $5010", "B $5000", "MVO R1, $0200", "PULR R7" }, lines.ConvertAll(l => l.Instruction));
			Assert.Equal(new[] { "$5000", "$5001", "$5004", "$5007", "$5009", "$500B" }, lines.ConvertAll(l => l.Location));
			Assert.Equal(0x0200, cpu.GetMemoryLocation(lines[4].Instruction));
		}

		[Fact]
		public void IntellivisionFrameServesTheStickInterruptAndReadsTheController()
		{
			Mattel_Intellivision machine = new Mattel_Intellivision(Element("<Title><Name>Test</Name><Controller>joystick</Controller></Title>"));
			Assert.True(machine.Initialize((byte[])null));
			GI_CP1600 cpu = (GI_CP1600)machine.cpu;
			// MVII #$02F0,R6; MVI $01FF,R1; MVO R1,$0201; EIS; B *
			Place(cpu, 0x5000, 0x2BE, 0x02F0, 0x281, 0x01FF, 0x241, 0x0201, 0x002, 0x220, 0x0001);
			// The interrupt handler counts in $0200: MVI $0200,R0; INCR R0; MVO R0,$0200; PULR R7
			Place(cpu, 0x1004, 0x280, 0x0200, 0x008, 0x240, 0x0200, 0x2B7);
			cpu.ProgramCounter(0x5000);
			for (int frame = 1; frame <= 3; frame++)
			{
				Assert.True(machine.Run());
				Assert.Equal(frame, machine.memory.ReadWord(0x400));
			}
			// The idle right controller reads $FF (active low)
			Assert.Equal(0x00FF, machine.memory.ReadWord(0x402));
			Assert.Equal(0x5007u, cpu.ProgramCounter());
		}
	}
}
