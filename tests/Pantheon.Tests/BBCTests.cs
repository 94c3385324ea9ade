using System;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class BBCTests
	{
		[Fact]
		public void ProgramSetsAModeReadsTheKeyboardAndWritesTheSoundChipThroughTheSystemVia()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Keyboard</Controller></Title>");
			Acorn_BBC bbc = new Acorn_BBC(doc.DocumentElement);
			Assert.True(bbc.Initialize((byte[])null));
			bbc.KeyPressed(Array.IndexOf(bbc.KeyList, Keys.Space));

			bbc.memory.WriteArray(0x1900, new byte[] {
				0x78, 0xA2, 0x00,                               // SEI; LDX #0
				0xBD, 0x80, 0x19, 0x8D, 0x00, 0xFE,             // crtc: LDA table,X; STA $FE00
				0xBD, 0x81, 0x19, 0x8D, 0x01, 0xFE,             //       LDA table+1,X; STA $FE01
				0xE8, 0xE8, 0xE0, 0x0A, 0xD0, 0xEE,             //       INX; INX; CPX #10; BNE crtc
				0xA9, 0x88, 0x8D, 0x20, 0xFE,                   // ULA control $88: 40 bytes a line, 1 bit a pixel
				0xA9, 0x07, 0x8D, 0x21, 0xFE, 0x18, 0x69, 0x10, 0x90, 0xF8, // every logical colour black
				0xA9, 0x80, 0x8D, 0x21, 0xFE, 0x18, 0x69, 0x10, 0x90, 0xF8, // 8-15 white
				0xA9, 0xF0, 0x8D, 0x00, 0x58,                   // four lit pixels at the screen start $5800
				0xA9, 0x03, 0x8D, 0x40, 0xFE,                   // ORB: latch bit 3 low, the CPU scans the keyboard,
				0xA9, 0x0F, 0x8D, 0x42, 0xFE,                   // once DDRB lets PB0-PB3 drive the latch
				0xA9, 0x7F, 0x8D, 0x43, 0xFE,                   // DDRA: PA0-PA6 name a key
				0xA9, 0x62, 0x8D, 0x4F, 0xFE, 0xAD, 0x4F, 0xFE, 0x85, 0x70, // SPACE -> $70
				0xA9, 0x61, 0x8D, 0x4F, 0xFE, 0xAD, 0x4F, 0xFE, 0x85, 0x71, // Z -> $71
				0xA9, 0xFF, 0x8D, 0x43, 0xFE,                   // DDRA: the slow data bus out
				0xA9, 0x90, 0x8D, 0x4F, 0xFE,                   // tone 1 at full volume
				0xA9, 0x00, 0x8D, 0x40, 0xFE, 0xA9, 0x08, 0x8D, 0x40, 0xFE, // sound write enable low, then high
				0x4C, 0x6A, 0x19                                // JMP *
			});
			// R1 40 characters, R6 32 rows, R9 8 lines a row, R12-R13 the screen at $5800 / 8
			bbc.memory.WriteArray(0x1980, new byte[] { 1, 40, 6, 32, 9, 7, 12, 0x0B, 13, 0x00 });
			bbc.cpu.ProgramCounter(0x1900);

			// The first line of the first frame is drawn before the program has set the mode.
			Assert.True(bbc.Run());
			Assert.True(bbc.Run());

			Assert.Equal(0x196Au, bbc.cpu.ProgramCounter());
			Assert.Equal(0xE2, bbc.memory.ReadByte(0x70));
			Assert.Equal(0x61, bbc.memory.ReadByte(0x71));
			Assert.Equal((320, 256), (bbc.display.width, bbc.display.height));
			Assert.Equal(new[] { Color.White, Color.White, Color.White, Color.White, Color.Black }, bbc.display.inactiveSurface[0..5]);
			Assert.Equal(SoundEvent.Target.PATTERN, bbc.sound.GetNextEvent(0).target);
			Assert.Equal(1f, bbc.sound.GetNextEvent(0).value);
		}

		[Fact]
		public void RestoreSetsTheTrackZeroStatusBitOnlyOnceTheHeadIsAtTrackZero()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Keyboard</Controller></Title>");
			Acorn_BBC bbc = new Acorn_BBC(doc.DocumentElement);
			Assert.True(bbc.Initialize((byte[])null));
			bbc.memory.WriteByte_Mapped(Acorn_BBC.REGISTERS_FDC + WD_1770.TRACK, 5);
			bbc.memory.WriteByte_Mapped(Acorn_BBC.REGISTERS_FDC + WD_1770.COMMAND, 0x00);     // restore
			Assert.Equal(0x01, bbc.memory.ReadByte_Mapped(Acorn_BBC.REGISTERS_FDC + WD_1770.STATUS) & 0x05);
			bbc.fdc.Run(bbc.fdc.READ_DELAY);
			Assert.Equal(0, bbc.memory.ReadByte_Mapped(Acorn_BBC.REGISTERS_FDC + WD_1770.TRACK));
			Assert.Equal(0x04, bbc.memory.ReadByte_Mapped(Acorn_BBC.REGISTERS_FDC + WD_1770.STATUS) & 0x05);
		}
	}
}
