using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class SharpLR35902Tests
	{
		/// <summary>
		/// A bare machine around the CPU: 64KB of RAM.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				memory = new Memory(this, 0x10000, true);
				cpu = new SharpLR35902(this);
			}
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		/// <summary>
		/// Places the program at 0 and runs the given number of steps.
		/// </summary>
		private static SharpLR35902 Run(int steps, params byte[] program)
		{
			SharpLR35902 cpu = (SharpLR35902)new Bench().cpu;
			cpu.memory.WriteArray(0, program);
			for (int i = 0; i < steps; i++)
				cpu.Run();
			return cpu;
		}

		[Theory]
		[InlineData(2, 0x00, 0xB0, new byte[] { 0x3E, 0x3A, 0xC6, 0xC6 })]             // ADD: Z, H from bit 3, C
		[InlineData(3, 0x10, 0x20, new byte[] { 0x37, 0x3E, 0x0F, 0xCE, 0x00 })]       // ADC: carry in makes H
		[InlineData(2, 0xEC, 0x70, new byte[] { 0x3E, 0x3B, 0xD6, 0x4F })]             // SUB: N, borrows H and C
		[InlineData(3, 0x00, 0xE0, new byte[] { 0x37, 0x3E, 0x10, 0xDE, 0x0F })]       // SBC: borrow in
		[InlineData(2, 0x05, 0xC0, new byte[] { 0x3E, 0x05, 0xFE, 0x05 })]             // CP keeps A
		[InlineData(2, 0x00, 0xA0, new byte[] { 0x3E, 0xF0, 0xE6, 0x0F })]             // AND sets H
		[InlineData(3, 0x00, 0xB0, new byte[] { 0x37, 0x3E, 0xFF, 0x3C })]             // INC keeps C
		[InlineData(3, 0x17, 0x00, new byte[] { 0x3E, 0x09, 0xC6, 0x08, 0x27 })]       // DAA after an addition with H
		[InlineData(3, 0x00, 0x90, new byte[] { 0x3E, 0x99, 0xC6, 0x01, 0x27 })]       // DAA carries past 99
		[InlineData(3, 0x09, 0x40, new byte[] { 0x3E, 0x10, 0xD6, 0x01, 0x27 })]       // DAA after a subtraction
		[InlineData(2, 0x00, 0x30, new byte[] { 0x31, 0xFF, 0x00, 0xF8, 0x01 })]       // LD HL,SP+1: H and C of the low byte
		public void ArithmeticSetsTheDocumentedFlags(int steps, int a, int f, byte[] program)
		{
			SharpLR35902 cpu = Run(steps, program);
			Assert.Equal(a, cpu.registerA);
			Assert.Equal(f, (byte)cpu.registerAF);
		}

		[Theory]
		[InlineData(2, 0x0B, 0x10, new byte[] { 0x3E, 0x85, 0xCB, 0x07 })]             // RLC A
		[InlineData(3, 0x80, 0x10, new byte[] { 0x37, 0x3E, 0x01, 0xCB, 0x1F })]       // RR A through carry
		[InlineData(2, 0xC0, 0x10, new byte[] { 0x3E, 0x81, 0xCB, 0x2F })]             // SRA keeps bit 7
		[InlineData(2, 0x00, 0x90, new byte[] { 0x3E, 0x01, 0xCB, 0x3F })]             // SRL: Z and C
		[InlineData(3, 0x1F, 0x00, new byte[] { 0x37, 0x3E, 0xF1, 0xCB, 0x37 })]       // SWAP clears C
		[InlineData(2, 0x00, 0x00, new byte[] { 0xAF, 0x07 })]                         // RLCA clears Z
		[InlineData(3, 0x7F, 0xB0, new byte[] { 0x37, 0x3E, 0x7F, 0xCB, 0x7F })]       // BIT 7,A: Z, H, C kept
		[InlineData(3, 0x00, 0x20, new byte[] { 0x21, 0x00, 0xC0, 0x36, 0x01, 0xCB, 0x46 })] // BIT 0,(HL) set
		public void CBRotatesAndBitTests(int steps, int a, int f, byte[] program)
		{
			SharpLR35902 cpu = Run(steps, program);
			Assert.Equal(a, cpu.registerA);
			Assert.Equal(f, (byte)cpu.registerAF);
		}

		[Fact]
		public void HighPageAndAutoIncrementLoads()
		{
			SharpLR35902 cpu = Run(10,
				0x3E, 0x42, 0xE0, 0x80,     // LD A,$42; LDH ($FF80),A
				0x0E, 0x81, 0x3C, 0xE2,     // LD C,$81; INC A; LD (C),A
				0xF0, 0x80,                 // LDH A,($FF80)
				0x21, 0x00, 0xC0,           // LD HL,$C000
				0x22, 0x32, 0x2A);          // LD (HL+),A; LD (HL-),A; LD A,(HL+)
			Assert.Equal(new byte[] { 0x42, 0x43 }, cpu.memory.cell[0xFF80..0xFF82]);
			Assert.Equal(new byte[] { 0x42, 0x42 }, cpu.memory.cell[0xC000..0xC002]);
			Assert.Equal((0x42, 0xC001), (cpu.registerA, cpu.registerHL));
		}

		[Fact]
		public void CallRstAndReturnsUseTheStackAndTheirCycles()
		{
			SharpLR35902 cpu = (SharpLR35902)new Bench().cpu;
			cpu.memory.WriteArray(0, new byte[] { 0x31, 0x00, 0xD0, 0xCD, 0x10, 0x00, 0x76 }); // LD SP,$D000; CALL $0010; HALT
			cpu.memory.WriteArray(0x10, new byte[] { 0xFF, 0xC9 });                            // RST $38; RET
			cpu.memory.WriteArray(0x38, new byte[] { 0xC8, 0xC9 });                            // RET Z (not taken); RET
			for (int i = 0; i < 3; i++)
				cpu.Run();
			Assert.Equal((0x38, 0xCFFC), (cpu.programCounter, cpu.stackPointer));
			Assert.Equal((0x0011, 0x0006), (cpu.memory.ReadWord(0xCFFC), cpu.memory.ReadWord(0xCFFE)));
			for (int i = 0; i < 4; i++)
				cpu.Run();
			Assert.Equal((0x07, 0xD000, CPU.HALT), (cpu.programCounter, cpu.stackPointer, cpu.state));
			// 12 + 24 + 16 + 8 + 16 + 16 + 4
			Assert.Equal(96, cpu.totalCyclesSpent);
		}
	}
}
