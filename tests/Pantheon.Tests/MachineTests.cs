/*
 * Runs small programs on whole machines and checks what they leave behind. The Lynx tests share a
 * helper that writes a 65C02 program at $0200, points the CPU there and runs one frame, then read
 * back memory and registers. The Electron test writes two screen bytes, a palette, the screen
 * address and the mode, steps the ULA through eleven lines, and checks the drawn pixels.
 */
using System.Xml;
using Microsoft.Xna.Framework;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class MachineTests
	{
		/// <summary>
		/// A Lynx that has run one frame of the program placed at $0200.
		/// </summary>
		private static Atari_Lynx RunLynx(params byte[] program)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Power On</Name><Controller>Joystick</Controller></Title>");
			Atari_Lynx lynx = new Atari_Lynx(doc.DocumentElement);
			Assert.True(lynx.Initialize(new byte[0x400]));
			lynx.memory.WriteArray(0x0200, program);
			// The program counter is set only after the program is written, so the frame starts at
			// $0200.
			lynx.cpu.ProgramCounter(0x0200);
			Assert.True(lynx.Run());
			return lynx;
		}

		[Fact]
		public void LynxFrameRunsTheProgramInMemory()
		{
			// SEI; LDA #$42; STA $10; LDX #$05; loop: INX; STX $11; CPX #$09; BNE loop; BRA *
			Atari_Lynx lynx = RunLynx(0x78, 0xA9, 0x42, 0x85, 0x10, 0xA2, 0x05, 0xE8, 0x86, 0x11, 0xE0, 0x09, 0xD0, 0xF9, 0x80, 0xFE);

			WDC65C02 cpu = (WDC65C02)lynx.cpu;
			Assert.Equal(0x42, lynx.memory.ReadByte(0x10));
			Assert.Equal(0x09, lynx.memory.ReadByte(0x11));
			// $020E holds the closing BRA *, which branches to itself, so the frame ends there
			// after X has counted from 5 up to 9.
			Assert.Equal(((byte)0x42, (byte)0x09, 0x020Eu), (cpu.accumulator, cpu.registerX, cpu.ProgramCounter()));
		}

		[Fact]
		public void LynxRunsPastAnOpcodeItHasNoInstructionFor()
		{
			// SEI; $0B (no instruction); LDA #$42; STA $10; BRA *
			Atari_Lynx lynx = RunLynx(0x78, 0x0B, 0xA9, 0x42, 0x85, 0x10, 0x80, 0xFE);
			// The PC ends at $0206, the BRA, so the $0B opcode was skipped as a single byte.
			Assert.Equal((0x42, 0x0206u), (lynx.memory.ReadByte(0x10), lynx.cpu.ProgramCounter()));
		}

		[Fact]
		public void ElectronMode3DrawsEightLinesOfEachTextRowThenTwoBlankOnes()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Keyboard</Controller></Title>");
			Acorn_Electron electron = new Acorn_Electron(doc.DocumentElement);
			Assert.True(electron.Initialize((byte[])null));
			electron.memory.WriteByte(0x4000, 0xF0);                 // row 0, line 0
			electron.memory.WriteByte(0x4000 + 640, 0x0F);           // row 1, line 0: 80 cells of 8 bytes on
			electron.memory.WriteByte_Mapped(0xFE08, 0x10);          // colour 0 black, colour 1 white
			electron.memory.WriteByte_Mapped(0xFE09, 0x11);
			electron.memory.WriteByte_Mapped(0xFE03, 0x20);          // screen at $4000
			electron.memory.WriteByte_Mapped(0xFE07, 3 << 3);        // mode 3
			for (int line = 0; line <= 10; line++)
				electron.ula.Run(128, false);

			Color w = Color.White, b = Color.Black;
			Assert.Equal(new[] { w, w, w, w, b, b, b, b, b }, electron.display.activeSurface[0..9]);
			Assert.Equal(b, electron.display.activeSurface[8 * 640]);
			Assert.Equal(new[] { b, b, b, b, w, w, w, w }, electron.display.activeSurface[(10 * 640)..(10 * 640 + 8)]);
		}
	}
}
