/*
 * Checks the Atari 7800 emulator on machines built from a minimal XML title: one test runs a
 * hand-placed RAM program for one Run and checks its memory, registers and queued volume; the
 * other toggles INPTCTRL and checks that a 16K cartridge ends up at $C000.
 */
using System.Linq;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class Atari7800Tests
	{
		[Fact]
		public void FrameRunsTheProgramInRamAndItsTiaVolumeWrite()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller></Title>");
			Atari_7800 atari = new Atari_7800(doc.DocumentElement);
			Assert.True(atari.Initialize((byte[])null));

			// LDX #0; loop: TXA; ASL A; STA $1900,X; INX; CPX #$10; BNE loop; LDA #$0F; STA AUDV0; JMP *
			atari.memory.WriteArray(0x1800, new byte[] { 0xA2, 0x00, 0x8A, 0x0A, 0x9D, 0x00, 0x19, 0xE8, 0xE0, 0x10, 0xD0, 0xF6, 0xA9, 0x0F, 0x85, 0x19, 0x4C, 0x10, 0x18 });
			atari.cpu.ProgramCounter(0x1800);
			Assert.True(atari.Run());

			MOS6502 cpu = (MOS6502)atari.cpu;
			Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)(2 * i)), Enumerable.Range(0x1900, 16).Select(a => atari.memory.ReadByte(a)));
			// The loop stops when X reaches 16, the last LDA leaves $0F in A, and the final JMP
			// targets its own address $1810, so the PC stays there.
			Assert.Equal(((byte)0x0F, (byte)0x10, 0x1810u), (cpu.accumulator, cpu.registerX, cpu.ProgramCounter()));
			// AUDV0 $0F is the top of the 4-bit volume range, which the sound queue reports as 1.
			Assert.Equal(1f, atari.sound.GetNextEvent(0).value);
		}

		[Fact]
		public void BiosHandsA16KCartridgeBackAtC000OnEverySwitch()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller><System/><Memory_Banking>1x16</Memory_Banking></Title>");
			Atari_7800 atari = new Atari_7800(doc.DocumentElement);
			byte[] cart = Enumerable.Range(0, 0x4000).Select(i => (byte)(i * 7 + 1)).ToArray();
			Assert.True(atari.Initialize(cart));

			// INPTCTRL bit 2 maps the cartridge over the BIOS; clearing it maps the BIOS back.
			foreach (byte control in new byte[] { 0x04, 0x00, 0x04 })
				atari.memory.WriteByte_Mapped(Atari_7800.INPTCTRL, control);
			Assert.Equal(cart, atari.memory.cell[0xC000..0x10000]);
		}
	}
}
