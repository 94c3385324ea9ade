using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class Z80MachineTests
	{
		private static XmlElement Title()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller></Title>");
			return document.DocumentElement;
		}

		[Fact]
		public void JupiterAceCountsItsFrameInterrupts()
		{
			Jupiter_ACE machine = new Jupiter_ACE(Title());
			Assert.True(machine.Initialize((byte[])null));
			machine.memory.WriteArray(0, new byte[]
			{
				0x31, 0x00, 0x30, 0xED, 0x56,               // LD SP,$3000; IM 1
				0xAF, 0x32, 0x00, 0x38,                     // XOR A; LD ($3800),A
				0xFB, 0x76, 0x18, 0xFD                      // EI; HALT; JR back to the HALT
			});
			machine.memory.WriteArray(0x38, new byte[]
			{
				0xF5, 0x3A, 0x00, 0x38, 0x3C, 0x32, 0x00, 0x38, // PUSH AF; count in $3800
				0xF1, 0xFB, 0xC9                            // POP AF; EI; RET
			});
			// The interrupt raised as a frame ends is served at the start of the next one.
			for (int frame = 0; frame < 3; frame++)
			{
				Assert.True(machine.Run());
				Assert.Equal(frame, machine.memory.ReadByte(0x3800));
			}
		}
	}
}
