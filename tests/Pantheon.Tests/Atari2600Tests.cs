using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class Atari2600Tests
	{
		private static Atari_2600 Machine(params byte[] program)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller></Title>");
			Atari_2600 atari = new Atari_2600(doc.DocumentElement);
			byte[] rom = new byte[0x1000];
			program.CopyTo(rom, 0);
			rom[0xFFC] = 0x00;
			rom[0xFFD] = 0xF0;
			Assert.True(atari.Initialize(rom));
			return atari;
		}

		// A register write as a 3-cycle store makes it: it lands on the current colour clock.
		private static void Write(Atari_2600 atari, uint register, byte value)
		{
			atari.memory.WriteByte_Mapped(register, value);
			atari.tia.Run(3);
		}

		private static Color[] Row(Atari_2600 atari, int row)
		{
			return atari.display.activeSurface.Skip(row * 160).Take(160).ToArray();
		}

		private static int[] Pixels(Color[] row, Color colour)
		{
			return Enumerable.Range(0, row.Length).Where(x => row[x] == colour).ToArray();
		}

		[Fact]
		public void PlayfieldAndPlayerPixelsLandOnTheirColourClocks()
		{
			Atari_2600 atari = Machine();
			Color[] palette = atari.display.palette;
			atari.tia.Run(228 * 40);
			Write(atari, TIA_1A.COLUBK, 0x0E);
			Write(atari, TIA_1A.COLUPF, 0x44);
			Write(atari, TIA_1A.COLUP0, 0x86);
			Write(atari, TIA_1A.PF0, 0x10);
			Write(atari, TIA_1A.NUSIZ0, 0x01);
			// RESP0 at colour clock 108 (pixel 40) starts the player 5 clocks later, at pixel 45.
			atari.tia.Run(108 - 15);
			Write(atari, TIA_1A.RESP0, 0);
			Write(atari, TIA_1A.GRP0, 0x81);
			atari.tia.Run(228 - 114);
			Write(atari, TIA_1A.CTRLPF, 0x01);
			atari.tia.Run(225);
			// HMP0 +1 moves the player one pixel left; HMOVE in horizontal blank blanks the first 8 pixels.
			Write(atari, TIA_1A.HMP0, 0x10);
			Write(atari, TIA_1A.HMOVE, 0);
			atari.tia.Run(222);

			int first = Enumerable.Range(0, 210).First(r => Row(atari, r).Any(c => c != palette[0]));
			Color[] repeated = Row(atari, first), reflected = Row(atari, first + 1), moved = Row(atari, first + 2);
			// PF0 bit 4 is the first 4 pixels of each half: repeated, then mirrored to the right edge.
			Assert.Equal(new[] { 0, 1, 2, 3, 80, 81, 82, 83 }, Pixels(repeated, palette[0x44 >> 1]));
			Assert.Equal(new[] { 0, 1, 2, 3, 156, 157, 158, 159 }, Pixels(reflected, palette[0x44 >> 1]));
			// GRP0 bits 7 and 0 in two close copies (NUSIZ 1), 16 pixels apart.
			Assert.Equal(new[] { 45, 52, 61, 68 }, Pixels(reflected, palette[0x86 >> 1]));
			Assert.Equal(new[] { 44, 51, 60, 67 }, Pixels(moved, palette[0x86 >> 1]));
			Assert.Equal(Enumerable.Range(0, 8), Pixels(moved, palette[0]));
		}

		[Fact]
		public void CollisionsLatchUntilCxclr()
		{
			Atari_2600 atari = Machine();
			Write(atari, TIA_1A.GRP0, 0x80);
			atari.tia.Run(108 - 3);
			Write(atari, TIA_1A.RESP0, 0);
			atari.tia.Run(228 - 111 + 228);
			Assert.Equal(0x00, atari.memory.ReadByte_Mapped(TIA_1A.CXP0FB));
			// PF1 covers pixels 16-47, so for one line it meets the player at pixel 45.
			Write(atari, TIA_1A.PF1, 0xFF);
			atari.tia.Run(225);
			Write(atari, TIA_1A.PF1, 0x00);
			atari.tia.Run(225);
			Assert.Equal(0x80, atari.memory.ReadByte_Mapped(TIA_1A.CXP0FB));
			Assert.Equal(0x00, atari.memory.ReadByte_Mapped(TIA_1A.CXPPMM));
			Write(atari, TIA_1A.CXCLR, 0);
			Assert.Equal(0x00, atari.memory.ReadByte_Mapped(TIA_1A.CXP0FB));
		}

		[Fact]
		public void WsyncHaltsTheCpuUntilTheLineEnds()
		{
			Atari_2600 atari = Machine(
				0xA9, 0x1E, 0x85, 0x09,             // LDA #$1E; STA COLUBK
				0x85, 0x02, 0xE6, 0x80, 0xD0, 0xFA, // loop: STA WSYNC; INC $80; BNE loop
				0xE6, 0x81, 0x4C, 0x04, 0xF0);      // INC $81; JMP loop
			Assert.True(atari.Run());
			// A frame's 19912 cycles are 262 lines of 76; every line after the first starts with
			// the INC, except the frame's end, which falls on the last line's end.
			Assert.Equal(261, atari.memory.ReadByte(0x80) + 256 * atari.memory.ReadByte(0x81));
			Assert.All(atari.display.activeSurface, c => Assert.Equal(atari.display.palette[0x1E >> 1], c));
		}

		[Fact]
		public void AudioRegistersQueueThePolynomialPatternAndTheDividedFrequency()
		{
			Atari_2600 atari = Machine();
			Write(atari, TIA_1A.AUDC1, 0x01);
			Write(atari, TIA_1A.AUDF1, 0x1F);
			Write(atari, TIA_1A.AUDV1, 0x0F);
			bool[] pattern = (bool[])atari.sound.GetNextEvent(1).value;
			// AUDC 1 is the 4-bit polynomial: 15 steps, eight of them 1, with no shorter repeat.
			Assert.Equal((15, 8), (pattern.Length, pattern.Count(b => b)));
			Assert.DoesNotContain(new[] { 3, 5 }, n => Enumerable.Range(0, 15).All(i => pattern[i] == pattern[(i + n) % 15]));
			// AUDF divides the 31440 Hz audio clock by 1 to 32, and AUDV 15 is full volume.
			Assert.Equal(31440f / 32, atari.sound.GetNextEvent(1).value);
			Assert.Equal(1f, atari.sound.GetNextEvent(1).value);
			Assert.Null(atari.sound.GetNextEvent(0));
		}
	}
}
