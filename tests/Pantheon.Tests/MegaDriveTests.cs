using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class MegaDriveTests
	{
		[Fact]
		public void CartridgeProgramRunsAndTakesTheVerticalInterrupt()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller><NoBIOS/></Title>");
			Sega_MegaDrive machine = new Sega_MegaDrive(document.DocumentElement);
			byte[] rom = new byte[0x400];
			new byte[] { 0x00, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x02, 0x00 }.CopyTo(rom, 0);  // SSP $FFFF00, PC $200
			new byte[] { 0x00, 0x00, 0x03, 0x00 }.CopyTo(rom, 0x78);                      // level 6: $300
			new byte[]
			{
				0x33, 0xFC, 0x81, 0x64, 0x00, 0xC0, 0x00, 0x04,             // MOVE.W #$8164,$C00004: VDP interrupt on
				0x46, 0xFC, 0x20, 0x00,                                     // MOVE #$2000,SR
				0x23, 0xFC, 0x12, 0x34, 0x56, 0x78, 0x00, 0xFF, 0x00, 0x00, // MOVE.L #$12345678,$FF0000
				0x52, 0x79, 0x00, 0xFF, 0x00, 0x04,                         // ADDQ.W #1,$FF0004
				0x60, 0xF8                                                  // BRA.S to the ADDQ
			}.CopyTo(rom, 0x200);
			new byte[]
			{
				0x52, 0x79, 0x00, 0xFF, 0x00, 0x06,                         // ADDQ.W #1,$FF0006
				0x4E, 0x73                                                  // RTE
			}.CopyTo(rom, 0x300);
			Assert.True(machine.Initialize(rom));

			for (int frame = 0; frame < 3; frame++)
				Assert.True(machine.Run());

			Assert.Equal(0x12345678u, machine.memory.ReadDoubleWord(0xFF0000));
			// One vertical interrupt per frame; a frame is 896040 / 7 68000 clocks and each pass of the
			// loop takes 20 + 10 of them.
			Assert.Equal(3, machine.memory.ReadWord(0xFF0006));
			Assert.InRange(machine.memory.ReadWord(0xFF0004), 12600, 12800);
		}

		[Fact]
		public void LongVramWriteAtTheTopOfVramWrapsToTheStart()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller><NoBIOS/></Title>");
			Sega_MegaDrive machine = new Sega_MegaDrive(document.DocumentElement);
			byte[] rom = new byte[0x400];
			new byte[] { 0x00, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x02, 0x00 }.CopyTo(rom, 0);  // SSP $FFFF00, PC $200
			new byte[]
			{
				0x23, 0xFC, 0x7F, 0xFF, 0x00, 0x03, 0x00, 0xC0, 0x00, 0x04, // MOVE.L #$7FFF0003,$C00004: VRAM write at $FFFF
				0x23, 0xFC, 0x11, 0x22, 0x33, 0x44, 0x00, 0xC0, 0x00, 0x00, // MOVE.L #$11223344,$C00000
				0x33, 0xFC, 0x00, 0x01, 0x00, 0xFF, 0x00, 0x00,             // MOVE.W #1,$FF0000
				0x60, 0xFE                                                  // BRA.S *
			}.CopyTo(rom, 0x200);
			Assert.True(machine.Initialize(rom));

			Assert.True(machine.Run());
			Assert.Equal(1, machine.memory.ReadWord(0xFF0000));
		}
	}
}
