using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class Atari8BitTests
	{
		private static Atari_8BIT Machine(string controllerAttributes = "")
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller" + controllerAttributes + ">Keyboard</Controller></Title>");
			Atari_8BIT atari = new Atari_8BIT(doc.DocumentElement);
			Assert.True(atari.Initialize((byte[])null));
			return atari;
		}

		// A register write as a 4-cycle store: a GTIA register takes effect on its last cycle.
		private static void Write(Atari_8BIT atari, uint register, byte value)
		{
			atari.memory.WriteByte_Mapped(register, value);
			atari.antic.Run(8);
		}

		private static Color[] Row(Atari_8BIT atari, int line)
		{
			// The display starts at line 22 and colour clock 48, two pixels a clock.
			return atari.display.activeSurface.Skip((line - 22) * 320).Take(320).ToArray();
		}

		[Fact]
		public void DisplayListDrawsItsModeLinesAndTheDliRecoloursTheLinesBelow()
		{
			Atari_8BIT atari = Machine();
			atari.memory.WriteArray(0x2000, new byte[] {
				0x78, 0xA9, 0x00, 0x8D, 0x02, 0xD4, 0xA9, 0x22, 0x8D, 0x03, 0xD4, // SEI; DLIST = $2200
				0xA9, 0x30, 0x8D, 0x09, 0xD4, 0xA9, 0xC0, 0x8D, 0x0E, 0xD4,       // CHBASE = $30; NMIEN = DLI + VBI
				0xA9, 0x46, 0x8D, 0x16, 0xD0, 0xA9, 0x0A, 0x8D, 0x17, 0xD0,       // COLPF0 = $46; COLPF1 = $0A
				0xA9, 0x94, 0x8D, 0x18, 0xD0, 0xA9, 0x22, 0x8D, 0x00, 0xD4,       // COLPF2 = $94; DMACTL = normal + DL
				0x4C, 0x29, 0x20 });                                               // JMP *
			// NMI: BIT NMIST; BPL vbi; LDA #$34; STA WSYNC; STA COLBK; RTI - vbi: COLBK = 0
			atari.memory.WriteArray(0x2100, new byte[] {
				0x48, 0x2C, 0x0F, 0xD4, 0x10, 0x0A, 0xA9, 0x34, 0x8D, 0x0A, 0xD4, 0x8D, 0x1A, 0xD0, 0x68, 0x40,
				0xA9, 0x00, 0x8D, 0x1A, 0xD0, 0x68, 0x40 });
			atari.memory.WriteByte(0xFFFA, 0x00);
			atari.memory.WriteByte(0xFFFB, 0x21);
			// 3 x 8 blank lines, mode 2 with LMS $4000, mode E with a DLI, mode F, JVB $2200.
			atari.memory.WriteArray(0x2200, new byte[] { 0x70, 0x70, 0x70, 0x42, 0x00, 0x40, 0x8E, 0x0F, 0x41, 0x00, 0x22 });
			atari.memory.WriteByte(0x4000, 0x01);
			atari.memory.WriteByte(0x4028, 0x1B);
			atari.memory.WriteByte(0x4050, 0x80);
			for (int r = 0; r < 8; r++)
				atari.memory.WriteByte((uint)(0x3008 + r), (byte)(1 << r));
			atari.cpu.ProgramCounter(0x2000);

			Assert.True(atari.Run());
			Assert.True(atari.Run());

			Color[] palette = atari.display.palette;
			Color lit = palette[0x9A], unlit = palette[0x94];
			// Mode 2 (lines 32-39): character 1's row r lights hi-res pixel 7 - r of its cell.
			Assert.Equal(new[] { 7, 6, 5, 4, 3, 2, 1, 0 }, Enumerable.Range(32, 8).Select(line => System.Array.IndexOf(Row(atari, line), lit)));
			Assert.All(Row(atari, 39).Skip(8), c => Assert.Equal(unlit, c));
			// Mode E (line 40): $1B is background, PF0, PF1, PF2, a colour clock each; mode F (41) one hi-res pixel.
			Assert.Equal(new[] { palette[0], palette[0], palette[0x46], palette[0x46], palette[0x0A], palette[0x0A], unlit, unlit }, Row(atari, 40).Take(8));
			Assert.Equal(new[] { lit, unlit }, Row(atari, 41).Take(2));
			// The DLI of line 40 waits for its line's end, so COLBK changes from line 41: the blank
			// line above the playfield keeps the colour the VBI set, the lines after JVB show the new one.
			Assert.All(Row(atari, 31), c => Assert.Equal(palette[0], c));
			Assert.All(Row(atari, 42), c => Assert.Equal(palette[0x34], c));
		}

		[Fact]
		public void ScrolledRegionStartsAndEndsAtVscrolAndShiftsRightByHscrol()
		{
			Atari_8BIT atari = Machine();
			// 24 blank lines; mode A (4 lines) with LMS, VSCROL and HSCROL; mode A unscrolled; JVB.
			atari.memory.WriteArray(0x2200, new byte[] { 0x70, 0x70, 0x70, 0x7A, 0x00, 0x40, 0x0A, 0x41, 0x00, 0x22 });
			atari.memory.WriteByte(0x4002, 0xC0);
			atari.memory.WriteByte(0x4018, 0x40);
			atari.memory.WriteArray(0x3000, new byte[] { 0x4C, 0x00, 0x30 });
			atari.cpu.ProgramCounter(0x3000);
			Write(atari, 0xD402, 0x00);
			Write(atari, 0xD403, 0x22);
			Write(atari, 0xD404, 0x03);
			Write(atari, 0xD405, 0x01);
			Write(atari, 0xD016, 0x46);
			Write(atari, 0xD018, 0x94);
			Write(atari, 0xD01A, 0x00);
			Write(atari, 0xD400, 0x22);
			Assert.True(atari.Run());
			Assert.True(atari.Run());

			Color[] palette = atari.display.palette;
			// The scrolled line shows rows 1-3 (lines 32-34). It fetches 24 bytes from 16 colour
			// clocks left of the playfield, moved right by HSCROL: byte 2 starts at clock 48 + 3.
			Assert.All(Enumerable.Range(32, 3), line => Assert.Equal(6, System.Array.IndexOf(Row(atari, line), palette[0x94])));
			// The next line reads on from byte 24 and ends at row VSCROL (lines 35-36); 37 is the JVB.
			Assert.All(Enumerable.Range(35, 2), line => Assert.Equal(palette[0x46], Row(atari, line)[0]));
			Assert.All(Row(atari, 37).Concat(Row(atari, 38)), c => Assert.Equal(palette[0], c));
		}

		[Fact]
		public void PlayerDmaReadsEachLineFromPmbaseAtItsResolution()
		{
			// (DMACTL, address of line 40's player 0 byte, lines showing it)
			foreach (var (dmactl, address, lines) in new[] { (0x18, 0x4400u + 40, new[] { 40 }), (0x08, 0x4200u + 20, new[] { 40, 41 }) })
			{
				Atari_8BIT atari = Machine();
				atari.memory.WriteByte(address, 0x81);
				atari.memory.WriteArray(0x3000, new byte[] { 0x4C, 0x00, 0x30 });
				atari.cpu.ProgramCounter(0x3000);
				Write(atari, 0xD407, 0x40);
				Write(atari, 0xD01D, 0x02);
				Write(atari, 0xD000, 58);
				Write(atari, 0xD012, 0x1C);
				Write(atari, 0xD01A, 0x00);
				Write(atari, 0xD400, (byte)dmactl);
				Assert.True(atari.Run());
				Assert.True(atari.Run());

				// GRAFP0 $81 at HPOSP0 58: its first and last colour clocks, 10 and 17 clocks into the screen.
				Color player = atari.display.palette[0x1C];
				foreach (int line in Enumerable.Range(38, 6))
					Assert.Equal(lines.Contains(line) ? new[] { 20, 21, 34, 35 } : new int[0],
						Enumerable.Range(0, 320).Where(x => Row(atari, line)[x] == player));
			}
		}

		[Fact]
		public void DmaAndWsyncTakeTheirCyclesFromTheCpu()
		{
			Atari_8BIT atari = Machine();
			// Without playfield DMA a line keeps 9 refresh cycles: 105 CPU cycles fill it.
			Assert.Equal(9, atari.antic.Run(2 * 105));
			Assert.Equal((1, 0), (atari.gtia.verticalPos, atari.gtia.horizontalPos));
			// A WSYNC written on cycle 4 holds the CPU until cycle 104; one written there waits a line.
			atari.memory.WriteByte_Mapped(0xD40A, 0);
			Assert.Equal(100, atari.antic.Run(2 * 4));
			atari.memory.WriteByte_Mapped(0xD40A, 0);
			Assert.Equal(114 - 1, atari.antic.Run(2 * 1));
			Assert.Equal((2, 208), (atari.gtia.verticalPos, atari.gtia.horizontalPos));
			// VCOUNT reads the line halved.
			Assert.Equal(0, atari.antic.Run(2 * 10));
			for (int line = 3; line < 103; line++)
				atari.antic.Run(2 * 105);
			Assert.Equal(103 / 2, atari.memory.ReadByte_Mapped(0xD40B));
		}

		[Fact]
		public void PokeyTimersUnderflowAtTheirClockRatesAndRaiseEnabledIrqs()
		{
			// (AUDCTL, register, AUDF value, IRQ bit, period in machine cycles)
			var cases = new (byte audctl, uint audf, byte value, byte irq, int period)[] {
				(0x00, 0xD200, 9, 0x01, 10 * 28),      // 64 kHz: N+1 clocks of 28 cycles
				(0x01, 0xD202, 1, 0x02, 2 * 114),      // 15 kHz: N+1 clocks of 114 cycles
				(0x40, 0xD200, 0, 0x01, 4),            // channel 1 at 1.79 MHz: N+4
				(0x28, 0xD204, 0x28, 0x04, 0x28 + 7)   // channels 3+4 joined at 1.79 MHz: N+7
			};
			foreach (var c in cases)
			{
				Atari_8BIT atari = Machine();
				atari.memory.WriteByte_Mapped(0xD20F, 0x03);
				atari.memory.WriteByte_Mapped(0xD208, c.audctl);
				atari.memory.WriteByte_Mapped(c.audf, c.value);
				atari.memory.WriteByte_Mapped(0xD20E, 0xFF);
				atari.memory.WriteByte_Mapped(0xD209, 0);
				int cycles = 0;
				while ((atari.memory.ReadByte_Mapped(0xD20E) & c.irq) != 0 && cycles < 1000)
				{
					atari.pokey.Run(1);
					cycles++;
				}
				Assert.Equal(c.period, cycles);
				Assert.Equal(CPU.IRQ_MASKABLE, atari.cpu.pendingState & CPU.IRQ_MASKABLE);
				// Disabling the interrupt in IRQEN clears its status.
				atari.memory.WriteByte_Mapped(0xD20E, 0x00);
				Assert.Equal(0xF7, atari.memory.ReadByte_Mapped(0xD20E));
			}
		}

		[Fact]
		public void RandomIsHeldInInitModeAndRunsTheNineBitPolynomial()
		{
			Atari_8BIT atari = Machine();
			atari.pokey.Run(100);
			Assert.Equal(0xFF, atari.memory.ReadByte_Mapped(0xD20A));
			atari.memory.WriteByte_Mapped(0xD20F, 0x03);
			atari.memory.WriteByte_Mapped(0xD208, 0x80);
			byte[] values = new byte[511 + 8];
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = atari.memory.ReadByte_Mapped(0xD20A);
				atari.pokey.Run(1);
			}
			// Stepping once a cycle, its top eight bits take all 256 values and repeat after 511 cycles.
			Assert.Equal(256, values.Take(511).Distinct().Count());
			Assert.Equal(values.Take(8), values.Skip(511));
		}

		[Fact]
		public void KeyPressGivesItsCodeAndTheKeyboardIrq()
		{
			Atari_8BIT atari = Machine();
			atari.memory.WriteByte_Mapped(0xD20F, 0x03);
			atari.memory.WriteByte_Mapped(0xD20E, 0x40);
			int a = atari.keyboard.GetKeyIndex(Microsoft.Xna.Framework.Input.Keys.A);
			atari.KeyPressed(atari.keyboard.GetKeyIndex(Microsoft.Xna.Framework.Input.Keys.LeftShift));
			atari.KeyPressed(a);
			atari.pokey.Update();
			// A is $3F, Shift adds bit 6; SKSTAT bits 2 and 3 are low while a key and Shift are held.
			Assert.Equal(0x7F, atari.memory.ReadByte_Mapped(0xD209));
			Assert.Equal(0xB7, atari.memory.ReadByte_Mapped(0xD20E));
			Assert.Equal(0xF3, atari.memory.ReadByte_Mapped(0xD20F));
			atari.KeyReleased(a);
			atari.pokey.Update();
			Assert.Equal(0xF7, atari.memory.ReadByte_Mapped(0xD20F));
		}

		[Fact]
		public void DisableKeysPassesOverANameThatIsNotInTheKeyList()
		{
			Atari_8BIT atari = Machine(" disableKeys=\"Tab,Escpe\"");
			// Tab goes and Space moves up one; the misspelt Escape removes nothing.
			Assert.Equal((-1, 49), (atari.keyboard.GetKeyIndex(Microsoft.Xna.Framework.Input.Keys.Tab), atari.keyboard.GetKeyIndex(Microsoft.Xna.Framework.Input.Keys.Space)));
		}

		[Fact]
		public void PotScanCountsALineAStepUntilEachStickPosition()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller></Title>");
			Atari_5200 atari = new Atari_5200(doc.DocumentElement);
			Assert.True(atari.Initialize(new byte[0x8000]));
			// The 5200 stick's x and y are POT0 and POT1: pushed left x is 1, y rests at 114.
			atari.controller.player[0].left = true;
			atari.pokey.Update();
			atari.memory.WriteByte_Mapped(0xE80B, 0);
			atari.pokey.Run(114);
			Assert.Equal(0xFE, atari.memory.ReadByte_Mapped(0xE808));
			atari.pokey.Run(114 * 112);
			Assert.Equal(0xFE, atari.memory.ReadByte_Mapped(0xE808));
			atari.pokey.Run(114);
			Assert.Equal(0x00, atari.memory.ReadByte_Mapped(0xE808));
			Assert.Equal((1, 114), (atari.memory.ReadByte_Mapped(0xE800), atari.memory.ReadByte_Mapped(0xE801)));
		}
	}
}
