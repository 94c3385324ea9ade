using System;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class SinclairQLTests
	{
		/// <summary>
		/// A QL whose reset vectors start the program at 30000h with the stack at the top of RAM,
		/// and whose level 2 autovector points at 30100h.
		/// </summary>
		private static Sinclair_QL Machine(ushort[] program, ushort[] handler)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Keyboard</Controller></Title>");
			Sinclair_QL ql = new Sinclair_QL(doc.DocumentElement);
			Assert.True(ql.Initialize((byte[])null));
			ql.memory.WriteDoubleWord(0x00, 0x40000);
			ql.memory.WriteDoubleWord(0x04, 0x30000);
			ql.memory.WriteDoubleWord(0x68, 0x30100);
			for (int i = 0; i < program.Length; i++)
				ql.memory.WriteWord(0x30000 + (uint)i * 2, program[i]);
			for (int i = 0; i < handler.Length; i++)
				ql.memory.WriteWord(0x30100 + (uint)i * 2, handler[i]);
			return ql;
		}

		[Fact]
		public void ProgramDrawsTakesTheFrameInterruptAndReadsAKeyRowThroughTheIpc()
		{
			Sinclair_QL ql = Machine(new ushort[] {
				0x33FC, 0xAAFF, 0x0002, 0x0000,     // MOVE.W #$AAFF,$20000: the first 8 pixels
				0x46FC, 0x2000,                     // MOVE #$2000,SR
				0x323C, 0x0091,                     // MOVE.W #$91,D1: command 9 (KEYROW), row 1
				0x7407,                             // MOVEQ #7,D2
				0x700C, 0x0501, 0x6702, 0x700E,     // send: MOVEQ #$0C,D0; BTST D2,D1; BEQ.S +2; MOVEQ #$0E,D0
				0x13C0, 0x0001, 0x8003,             //       MOVE.B D0,$18003
				0x51CA, 0xFFF0,                     //       DBRA D2,send
				0x7407, 0x7600,                     // MOVEQ #7,D2; MOVEQ #0,D3
				0x13FC, 0x000E, 0x0001, 0x8003,     // receive: MOVE.B #$0E,$18003
				0x1039, 0x0001, 0x8020,             //          MOVE.B $18020,D0
				0xE308, 0xD703,                     //          LSL.B #1,D0; ADDX.B D3,D3
				0x51CA, 0xFFEC,                     //          DBRA D2,receive
				0x13C3, 0x0003, 0x8001,             // MOVE.B D3,$38001
				0x60FE                              // BRA.S *
			}, new ushort[] {
				0x5239, 0x0003, 0x8000,             // ADDQ.B #1,$38000
				0x13FC, 0x0008, 0x0001, 0x8021,     // MOVE.B #8,$18021: the frame interrupt acknowledged
				0x4E73                              // RTE
			});
			ql.KeyPressed(Array.IndexOf(ql.KeyList, Keys.Space));

			// The interrupt raised as a frame ends is served at the start of the next one.
			for (int frame = 0; frame < 3; frame++)
			{
				Assert.True(ql.Run());
				Assert.Equal(frame, ql.memory.ReadByte(0x38000));
			}
			Assert.Equal(0x40, ql.memory.ReadByte(0x38001));
			Color white = new Color(215, 215, 215), red = new Color(215, 0, 0);
			Assert.Equal(new[] { white, red, white, red, white, red, white, red, Color.Black }, ql.display.inactiveSurface[0..9]);
		}

		[Fact]
		public void TransmitInterruptComesOnlyWhenEnabledButTheFrameInterruptAlways()
		{
			Sinclair_QL ql = Machine(new ushort[] { 0x60FE }, new ushort[0]);
			ql.memory.WriteByte_Mapped(0x18002, 0x00);              // 19200 baud
			ql.memory.WriteByte_Mapped(0x18022, 0x41);
			Assert.Equal(0x02, ql.memory.ReadByte_Mapped(0x18020) & 0x02);
			Assert.True(ql.Run());
			Assert.Equal(0x00, ql.memory.ReadByte_Mapped(0x18020) & 0x02);
			Assert.Equal(0x08, ql.memory.ReadByte_Mapped(0x18021));

			ql.memory.WriteByte_Mapped(0x18021, 0x88);              // frame acknowledged, transmit enabled
			Assert.Equal(0x00, ql.memory.ReadByte_Mapped(0x18021));
			ql.memory.WriteByte_Mapped(0x18022, 0x41);
			Assert.True(ql.Run());
			Assert.Equal(0x0C, ql.memory.ReadByte_Mapped(0x18021));
		}
	}
}
