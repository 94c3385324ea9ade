using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class Z80Tests
	{
		/// <summary>
		/// A bare machine around the Z80: 64KB of RAM, and ports that read back the high byte of
		/// their address.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				memory = new Memory(this, 0x10000, true);
				cpu = new ZilogZ80(this, 1);
			}

			public override byte Port_Read(uint index) { return (byte)(index >> 8); }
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
		private static ZilogZ80 Run(int steps, params byte[] program)
		{
			ZilogZ80 cpu = (ZilogZ80)new Bench().cpu;
			cpu.memory.WriteArray(0, program);
			cpu.stackPointer = 0xF000;
			for (int i = 0; i < steps; i++)
				cpu.Run();
			return cpu;
		}

		[Theory]
		[InlineData(2, 0x80, 0x94, new byte[] { 0x3E, 0x7F, 0xC6, 0x01 })]             // ADD: overflow and half carry
		[InlineData(2, 0xFF, 0x93, new byte[] { 0x3E, 0x00, 0xD6, 0x01 })]             // SUB: borrow
		[InlineData(3, 0x00, 0x51, new byte[] { 0x37, 0x3E, 0xFF, 0xCE, 0x00 })]       // ADC: carry in
		[InlineData(2, 0x00, 0x54, new byte[] { 0x3E, 0xF0, 0xE6, 0x0F })]             // AND: H set, parity
		[InlineData(2, 0x05, 0x42, new byte[] { 0x3E, 0x05, 0xFE, 0x05 })]             // CP keeps A
		[InlineData(3, 0x80, 0x95, new byte[] { 0x37, 0x3E, 0x7F, 0x3C })]             // INC keeps carry
		[InlineData(3, 0x42, 0x14, new byte[] { 0x3E, 0x15, 0xC6, 0x27, 0x27 })]       // DAA after BCD add
		[InlineData(2, 0xFF, 0x93, new byte[] { 0x3E, 0x01, 0xED, 0x44 })]             // NEG
		public void ArithmeticAndLogicSetTheDocumentedFlags(int steps, int a, int f, byte[] program)
		{
			ZilogZ80 cpu = Run(steps, program);
			Assert.Equal(a, cpu.registerA);
			Assert.Equal(f, (byte)cpu.registerAF);
		}

		[Fact]
		public void FlagRegisterFixKeepsBits3And5()
		{
			byte[] program = { 0x3E, 0x28, 0xB7 }; // LD A,$28; OR A
			Assert.Equal(0x04, (byte)Run(2, program).registerAF);
			ZilogZ80 cpu = (ZilogZ80)new Bench().cpu;
			cpu.flagRegisterFix = true;
			cpu.memory.WriteArray(0, program);
			cpu.Run();
			cpu.Run();
			Assert.Equal(0x2C, (byte)cpu.registerAF);
		}

		[Fact]
		public void SixteenBitArithmetic()
		{
			// LD HL,$FFFF; LD DE,1; ADD HL,DE: carry out of bit 15
			ZilogZ80 cpu = Run(3, 0x21, 0xFF, 0xFF, 0x11, 0x01, 0x00, 0x19);
			Assert.Equal(0, cpu.registerHL);
			Assert.Equal(0x01 | 0x10, (byte)cpu.registerAF & 0x13);
			// LD HL,$8000; LD DE,1; OR A; SBC HL,DE: signed overflow
			cpu = Run(4, 0x21, 0x00, 0x80, 0x11, 0x01, 0x00, 0xB7, 0xED, 0x52);
			Assert.Equal(0x7FFF, cpu.registerHL);
			Assert.Equal(0x16, (byte)cpu.registerAF);
			// SCF; LD HL,$7FFF; LD BC,0; ADC HL,BC
			cpu = Run(4, 0x37, 0x21, 0xFF, 0x7F, 0x01, 0x00, 0x00, 0xED, 0x4A);
			Assert.Equal(0x8000, cpu.registerHL);
			Assert.Equal(0x94, (byte)cpu.registerAF);
		}

		[Theory]
		[InlineData(false, 0x04)]
		[InlineData(true, 0x00)]
		public void Sbc16OverflowFixCountsTheCarry(bool fix, int overflow)
		{
			// SCF; LD HL,0; LD DE,$8000; SBC HL,DE: 0 - (-32768) - 1 fits, 0 - (-32768) does not
			ZilogZ80 cpu = (ZilogZ80)new Bench().cpu;
			cpu.sbc16OverflowFix = fix;
			cpu.memory.WriteArray(0, new byte[] { 0x37, 0x21, 0x00, 0x00, 0x11, 0x00, 0x80, 0xED, 0x52 });
			for (int i = 0; i < 4; i++)
				cpu.Run();
			Assert.Equal(0x7FFF, cpu.registerHL);
			Assert.Equal(overflow, (byte)cpu.registerAF & 0x04);
		}

		[Fact]
		public void BlockMovesRepeatUntilDone()
		{
			// LD HL,$1000; LD DE,$2000; LD BC,4; LDIR; HALT
			byte[] program = { 0x21, 0x00, 0x10, 0x11, 0x00, 0x20, 0x01, 0x04, 0x00, 0xED, 0xB0, 0x76 };
			ZilogZ80 cpu = (ZilogZ80)new Bench().cpu;
			cpu.memory.WriteArray(0, program);
			cpu.memory.WriteArray(0x1000, new byte[] { 1, 2, 3, 4, 5 });
			for (int i = 0; i < 8; i++)
				cpu.Run();
			Assert.Equal(new byte[] { 1, 2, 3, 4, 0 }, cpu.memory.cell[0x2000..0x2005]);
			Assert.Equal((0, 0x1004, 0x2004), (cpu.registerBC, cpu.registerHL, cpu.registerDE));
			Assert.Equal(0, (byte)cpu.registerAF & 0x04);
			Assert.Equal(CPU.HALT, cpu.state);
			Assert.Equal(3 * 10 + 3 * 21 + 16 + 4, cpu.totalCyclesSpent);

			// LD HL,$1000; LD BC,5; LD A,3; CPIR stops on the match
			cpu = (ZilogZ80)new Bench().cpu;
			cpu.memory.WriteArray(0, new byte[] { 0x21, 0x00, 0x10, 0x01, 0x05, 0x00, 0x3E, 0x03, 0xED, 0xB1 });
			cpu.memory.WriteArray(0x1000, new byte[] { 1, 2, 3, 4, 5 });
			for (int i = 0; i < 6; i++)
				cpu.Run();
			Assert.Equal((0x1003, 2), (cpu.registerHL, cpu.registerBC));
			Assert.Equal(0x40 | 0x04, (byte)cpu.registerAF & 0x44);
			Assert.Equal(0x000A, cpu.programCounter);
		}

		[Fact]
		public void IndexedFormsUseTheDisplacement()
		{
			ZilogZ80 cpu = Run(8,
				0xDD, 0x21, 0x00, 0x30,     // LD IX,$3000
				0xFD, 0x21, 0x10, 0x30,     // LD IY,$3010
				0x3E, 0x5A,                 // LD A,$5A
				0xDD, 0x77, 0x05,           // LD (IX+5),A
				0xFD, 0x46, 0xF5,           // LD B,(IY-11)
				0xDD, 0xCB, 0x05, 0xC6,     // SET 0,(IX+5)
				0xFD, 0x34, 0xF5,           // INC (IY-11)
				0xDD, 0xCB, 0x05, 0x7E);    // BIT 7,(IX+5)
			Assert.Equal(0x5C, cpu.memory.cell[0x3005]);
			Assert.Equal(0x5A, cpu.registerB);
			Assert.Equal(0x40, (byte)cpu.registerAF & 0x40);
			Assert.Equal(14 + 14 + 7 + 19 + 19 + 23 + 23 + 20, cpu.totalCyclesSpent);
		}

		[Fact]
		public void CallPushesTheReturnAddressAndRetPopsIt()
		{
			// LD BC,$1234; CALL $0010; HALT ... $0010: PUSH BC; POP DE; RET
			ZilogZ80 cpu = Run(0, 0x01, 0x34, 0x12, 0xCD, 0x10, 0x00, 0x76);
			cpu.memory.WriteArray(0x10, new byte[] { 0xC5, 0xD1, 0xC9 });
			cpu.Run();
			cpu.Run();
			Assert.Equal((0x0010, 0xEFFE), (cpu.programCounter, cpu.stackPointer));
			Assert.Equal(new byte[] { 0x06, 0x00 }, cpu.memory.cell[0xEFFE..0xF000]);
			for (int i = 0; i < 4; i++)
				cpu.Run();
			Assert.Equal((0x1234, 0xF000, 0x0007), (cpu.registerDE, cpu.stackPointer, cpu.programCounter));
		}

		[Fact]
		public void InterruptMode1WaitsOneInstructionAfterEI()
		{
			// IM 1; EI; HALT ... $0038: LD A,$77; RETI
			ZilogZ80 cpu = Run(2, 0xED, 0x56, 0xFB, 0x76);
			cpu.memory.WriteArray(0x38, new byte[] { 0x3E, 0x77, 0xED, 0x4D });
			Assert.True(cpu.ChangeState(CPU.IRQ_MASKABLE));
			cpu.Run();                                      // the HALT still runs
			Assert.Equal((CPU.HALT, 0x0004), (cpu.state, cpu.programCounter));
			cpu.Run();
			Assert.Equal((0x0038, 13), (cpu.programCounter, cpu.cyclesSpent));
			Assert.False(cpu.interruptEnabled);
			cpu.Run();
			cpu.Run();
			Assert.Equal((0x77, 0x0004, CPU.RUN), (cpu.registerA, cpu.programCounter, cpu.state));
		}

		[Fact]
		public void MaskableRequestWhileDisabledIsDroppedUnlessDelayed()
		{
			ZilogZ80 cpu = Run(0, 0xED, 0x56, 0x00, 0xFB, 0x00);    // IM 1; NOP; EI; NOP
			Assert.False(cpu.ChangeState(CPU.IRQ_MASKABLE));
			cpu.delayedInterrupts = true;
			Assert.True(cpu.ChangeState(CPU.IRQ_MASKABLE));
			for (int i = 0; i < 4; i++)
				cpu.Run();
			Assert.Equal(0x0005, cpu.programCounter);               // taken only after EI and one more
			cpu.Run();
			Assert.Equal(0x0038, cpu.programCounter);
		}

		[Theory]
		[InlineData(false, 0x1234)]
		[InlineData(true, 0x5612)]
		public void InterruptMode2ReadsTheVectorInTheInterruptPage(bool fix, int handler)
		{
			// LD A,$40; LD I,A; IM 2; EI; NOP
			ZilogZ80 cpu = (ZilogZ80)new Bench().cpu;
			cpu.interruptMode2Fix = fix;
			cpu.memory.WriteArray(0, new byte[] { 0x3E, 0x40, 0xED, 0x47, 0xED, 0x5E, 0xFB, 0x00 });
			cpu.memory.WriteArray(0x40FE, new byte[] { 0x34, 0x12, 0x56 });
			for (int i = 0; i < 5; i++)
				cpu.Run();
			cpu.ChangeState(CPU.IRQ_MASKABLE);
			cpu.Run();
			Assert.Equal((handler, 19), (cpu.programCounter, cpu.cyclesSpent));
		}

		[Fact]
		public void NonMaskableInterruptGoesTo66AndRetnRestoresInterrupts()
		{
			ZilogZ80 cpu = Run(1, 0xFB);                            // EI ... $0066: RETN
			cpu.memory.WriteArray(0x66, new byte[] { 0xED, 0x45 });
			cpu.ChangeState(CPU.IRQ_NONMASKABLE);
			cpu.Run();
			Assert.Equal((0x0066, 11, false), (cpu.programCounter, cpu.cyclesSpent, cpu.interruptEnabled));
			cpu.Run();
			Assert.Equal((0x0001, true), (cpu.programCounter, cpu.interruptEnabled));
		}

		[Fact]
		public void DisassemblyListsPortsAndTargetsInHex()
		{
			// IN A,($BE); LD A,(IX-5); DJNZ to itself
			ZilogZ80 cpu = Run(0);
			cpu.memory.WriteArray(0x100, new byte[] { 0xDB, 0xBE, 0xDD, 0x7E, 0xFB, 0x10, 0xFE });
			cpu.programCounter = 0x100;
			List<ProgramLine> lines = new List<ProgramLine>();
			cpu.Disassemble(lines, 0x100, 7);
			Assert.Equal(new[] { "IN A,($BE)", "LD A,(IX-$05)", "DJNZ $0105" }, lines.Select(line => line.Instruction));
			Assert.Equal(new[] { "$0100", "$0102", "$0105" }, lines.Select(line => line.Location));
			Assert.Equal("13/8", lines[2].Time);
		}
	}
}
