using System.Collections.Generic;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class TLCS900HTests
	{
		// Full register codes of the current bank and the index registers
		private const int A = 0xE0, W = 0xE1, B = 0xE5, D = 0xE9, E = 0xE8;
		private const int WA = 0xE0, BC = 0xE4, DE = 0xE8, HL = 0xEC, XWA = 0xE0, XBC = 0xE4, XDE = 0xE8, XHL = 0xEC, XIX = 0xF0;

		/// <summary>
		/// A bare machine around the CPU: 64KB of RAM, zero-filled, so the reset vector is 0.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				memory = new Memory(this, 0x10000, true);
				cpu = new TLCS_900H(this);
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
		private static TLCS_900H Run(int steps, params byte[] program)
		{
			TLCS_900H cpu = (TLCS_900H)new Bench().cpu;
			cpu.memory.WriteArray(0, program);
			for (int i = 0; i < steps; i++)
				cpu.Run();
			return cpu;
		}

		[Theory]
		[InlineData(2, 0x80, 0x94, new byte[] { 0x21, 0x7F, 0xC9, 0xC8, 0x01 })]              // ADD: overflow and half carry
		[InlineData(2, 0xFF, 0x93, new byte[] { 0x21, 0x00, 0xC9, 0xCA, 0x01 })]              // SUB: borrow
		[InlineData(3, 0x00, 0x51, new byte[] { 0x11, 0x21, 0xFF, 0xC9, 0xC9, 0x00 })]        // ADC: carry in
		[InlineData(2, 0x00, 0x54, new byte[] { 0x21, 0xF0, 0xC9, 0xCC, 0x0F })]              // AND: H set, even parity
		[InlineData(2, 0x05, 0x42, new byte[] { 0x21, 0x05, 0xC9, 0xCF, 0x05 })]              // CP keeps A
		[InlineData(3, 0x80, 0x95, new byte[] { 0x11, 0x21, 0x7F, 0xC9, 0x61 })]              // INC on a byte keeps carry
		[InlineData(3, 0x00, 0x01, new byte[] { 0x11, 0x30, 0xFF, 0xFF, 0xD8, 0x61 })]        // INC on a word changes no flag
		[InlineData(3, 0x42, 0x14, new byte[] { 0x21, 0x15, 0xC9, 0xC8, 0x27, 0xC9, 0x10 })]  // DAA after a BCD add
		[InlineData(2, 0xFF, 0x93, new byte[] { 0x21, 0x01, 0xC9, 0x07 })]                    // NEG
		[InlineData(2, 0x03, 0x05, new byte[] { 0x21, 0x81, 0xC9, 0xE8, 0x01 })]              // RLC: carry, parity
		[InlineData(2, 0xC0, 0x85, new byte[] { 0x21, 0x81, 0xC9, 0xED, 0x01 })]              // SRA keeps the sign
		public void ArithmeticAndLogicSetTheDocumentedFlags(int steps, int a, int f, byte[] program)
		{
			TLCS_900H cpu = Run(steps, program);
			Assert.Equal((uint)a, cpu.GetRegister(A, 0));
			Assert.Equal(f, cpu.registerF);
		}

		[Fact]
		public void MultiplyAndDivideUseTheDoubleWidthRegister()
		{
			TLCS_900H cpu = Run(9,
				0x30, 0x10, 0x00,               // LD WA,$0010
				0x22, 0x12,                     // LD B,$12
				0xCA, 0x40,                     // MUL WA,B
				0x42, 0x07, 0x01, 0x00, 0x00,   // LD XDE,$107
				0x23, 0x10,                     // LD C,$10
				0xCB, 0x52,                     // DIV DE,C: remainder high, quotient low
				0x21, 0xFE,                     // LD A,-2
				0xCA, 0x48,                     // MULS WA,B
				0xCF, 0x50);                    // DIV WA,L (L is 0): overflow, WA kept
			Assert.Equal(0x0710u, cpu.GetRegister(DE, 1));
			Assert.Equal(0xFFDCu, cpu.GetRegister(WA, 1));
			Assert.Equal(0x04, cpu.registerF & 0x04);
		}

		[Fact]
		public void AddressingModesReachTheDocumentedCells()
		{
			TLCS_900H cpu = (TLCS_900H)new Bench().cpu;
			cpu.memory.WriteArray(0x1000, new byte[] { 0x44, 0x55 });
			cpu.memory.WriteByte(0x2031, 0x77);
			cpu.memory.WriteArray(0, new byte[]
			{
				0x44, 0x00, 0x10, 0x00, 0x00,   // LD XIX,$1000
				0x21, 0x11,                     // LD A,$11
				0xBC, 0x04, 0x41,               // LD (XIX+4),A
				0x41, 0x00, 0x20, 0x00, 0x00,   // LD XBC,$2000
				0x30, 0x33, 0x22,               // LD WA,$2233
				0xF3, 0xE5, 0x23, 0x01, 0x50,   // LD (XBC+$123),WA
				0xF4, 0xE5, 0x50,               // LD (-XBC:2),WA
				0xD5, 0xF1, 0x23,               // LD HL,(XIX+:2)
				0xC3, 0x03, 0xE4, 0xE0, 0x25,   // LD E,(XBC+A)
				0xC1, 0x04, 0x10, 0x24          // LD D,($1004)
			});
			for (int i = 0; i < 10; i++)
				cpu.Run();
			Assert.Equal(new byte[] { 0x33, 0x22 }, cpu.memory.cell[0x2123..0x2125]);
			Assert.Equal(new byte[] { 0x33, 0x22 }, cpu.memory.cell[0x1FFE..0x2000]);
			Assert.Equal((0x1FFEu, 0x1002u, 0x5544u), (cpu.GetRegister(XBC, 2), cpu.GetRegister(XIX, 2), cpu.GetRegister(HL, 1)));
			Assert.Equal((0x77u, 0x11u), (cpu.GetRegister(E, 0), cpu.GetRegister(D, 0)));
		}

		[Fact]
		public void RegisterBanksAreSwitchedAndReachedByFullCodes()
		{
			TLCS_900H cpu = Run(6,
				0x17, 0x03,                     // LDF 3
				0x21, 0x5A,                     // LD A,$5A (RA3)
				0x17, 0x00,                     // LDF 0
				0x21, 0x01,                     // LD A,$01
				0xC7, 0x30, 0x88,               // LD W,RA3
				0x0C);                          // INCF
			Assert.Equal(0x5A, cpu.registerA3);
			Assert.Equal((0x5Au, 0x01u), (cpu.GetRegister(0x01, 0), cpu.GetRegister(0x00, 0)));
			Assert.Equal(0x00u, cpu.GetRegister(W, 0));            // bank 1 now
		}

		[Fact]
		public void CallsPushTheLongReturnAddressAndLoopsCountDown()
		{
			TLCS_900H cpu = Run(0, 0x1C, 0x10, 0x00, 0x05);         // CALL $0010; HALT
			cpu.memory.WriteArray(0x10, new byte[] { 0x22, 0x03, 0xC9, 0x61, 0xCA, 0x1C, 0xFB, 0x0E }); // LD B,3; INC 1,A; DJNZ B,$12; RET
			cpu.Run();
			cpu.Run();
			Assert.Equal((0x0012u, 0xFCu), (cpu.programCounter, cpu.registerXSP));
			Assert.Equal(new byte[] { 0x03, 0x00, 0x00, 0x00 }, cpu.memory.cell[0xFC..0x100]);
			for (int i = 0; i < 8; i++)
				cpu.Run();
			Assert.Equal((3u, 0x100u, CPU.HALT), (cpu.GetRegister(A, 0), cpu.registerXSP, cpu.state));
		}

		[Fact]
		public void BlockMoveRepeatsUntilTheCountIsDone()
		{
			TLCS_900H cpu = (TLCS_900H)new Bench().cpu;
			cpu.memory.WriteArray(0x1000, new byte[] { 1, 2, 3, 4, 5 });
			cpu.memory.WriteArray(0, new byte[]
			{
				0x43, 0x00, 0x10, 0x00, 0x00,   // LD XHL,$1000
				0x42, 0x00, 0x20, 0x00, 0x00,   // LD XDE,$2000
				0x31, 0x04, 0x00,               // LD BC,4
				0x83, 0x11, 0x05                // LDIR; HALT
			});
			for (int i = 0; i < 8; i++)
				cpu.Run();
			Assert.Equal(new byte[] { 1, 2, 3, 4, 0 }, cpu.memory.cell[0x2000..0x2005]);
			Assert.Equal((0u, 0x1004u, 0x2004u), (cpu.GetRegister(BC, 1), cpu.GetRegister(XHL, 2), cpu.GetRegister(XDE, 2)));
			Assert.Equal((0, CPU.HALT), (cpu.registerF & 0x04, cpu.state));
		}

		[Fact]
		public void InterruptLevelsAreMaskedAndTheVectorHoldsTheHandler()
		{
			TLCS_900H cpu = Run(2, 0x06, 0x03, 0x05, 0x22, 0x22);  // EI 3; HALT; LD B,$22
			cpu.memory.WriteArray(0x40, new byte[] { 0x21, 0x77, 0x07 });  // LD A,$77; RETI
			cpu.memory.WriteDoubleWord(0x6FD4, 0x40);
			uint interrupt = (uint)TLCS_900H.State.StateType.INTERRUPT;
			Assert.False(cpu.ChangeState(interrupt, 2, 0x6FD4));
			Assert.True(cpu.ChangeState(interrupt, 4, 0x6FD4));
			Assert.Equal((0x40u, CPU.RUN, 0xFAu), (cpu.programCounter, cpu.state, cpu.registerXSP));
			Assert.Equal(new byte[] { 0x00, 0xB8, 0x03, 0x00, 0x00, 0x00 }, cpu.memory.cell[0xFA..0x100]); // SR, then PC
			Assert.False(cpu.IsStateAvailable(interrupt, 4));       // the mask is now 5
			Assert.True(cpu.IsStateAvailable(interrupt, 5));
			cpu.Run();
			Assert.Equal(36 + 4, cpu.cyclesSpent);                  // the entry counts with the next step
			cpu.Run();
			cpu.Run();
			Assert.Equal((0x77u, 0x22u, 0x100u), (cpu.GetRegister(A, 0), cpu.GetRegister(B, 0), cpu.registerXSP));
			Assert.True(cpu.IsStateAvailable(interrupt, 3));
		}

		[Fact]
		public void LdcLoadsTheMicroDmaChannels()
		{
			TLCS_900H cpu = Run(9,
				0x40, 0x34, 0x12, 0x00, 0x00,   // LD XWA,$1234
				0xE8, 0x2E, 0x04,               // LDC DMAS1,XWA
				0x41, 0x00, 0x80, 0x00, 0x00,   // LD XBC,$8000
				0xE9, 0x2E, 0x14,               // LDC DMAD1,XBC
				0x30, 0x05, 0x00,               // LD WA,5
				0xD8, 0x2E, 0x24,               // LDC DMAC1,WA
				0x21, 0x09,                     // LD A,9
				0xC9, 0x2E, 0x26,               // LDC DMAM1,A
				0xEA, 0x2F, 0x14);              // LDC XDE,DMAD1
			TLCS_900H.DMA channel = cpu.dmaRegister[1];
			Assert.Equal((0x1234u, 0x8000u, (ushort)5, (byte)9), (channel.source, channel.destination, channel.counter, channel.mode));
			Assert.Equal(0x8000u, cpu.GetRegister(XDE, 2));
		}

		[Fact]
		public void ListingShowsToshibaSyntax()
		{
			TLCS_900H cpu = Run(0, 0xBC, 0x04, 0x41, 0xF1, 0x82, 0x6F, 0x00, 0x07, 0xE8, 0x2E, 0x00, 0x66, 0xFC);
			List<ProgramLine> lines = new List<ProgramLine>();
			cpu.Disassemble(lines, 0, 13);
			Assert.Equal(new[] { "RESET", "LD (XIX+$4),A", "LD ($6F82),$07", "LDC DMAS0,XWA", "JR Z,$000009" },
				lines.ConvertAll(line => line.Instruction));
		}
	}
}
