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

		[Fact]
		public void MasterSystemMapsBanksThroughItsMapperRegisters()
		{
			byte[] rom = new byte[4 * 0x4000];
			for (int bank = 0; bank < 4; bank++)
				rom[bank * 0x4000 + 0x2000] = (byte)(0x10 + bank);
			new byte[]
			{
				0xF3, 0x3E, 0x03, 0x32, 0xFF, 0xFF,         // DI; page 2 = bank 3
				0x3A, 0x00, 0xA0, 0x32, 0x00, 0xC0,         // LD A,($A000); LD ($C000),A
				0x3A, 0x00, 0xE0, 0x32, 0x01, 0xC0,         // the RAM mirror: LD A,($E000); LD ($C001),A
				0x3E, 0x02, 0x32, 0xFD, 0xFF,               // page 0 = bank 2, the first 1KB stays
				0x3A, 0x00, 0x20, 0x32, 0x02, 0xC0,         // LD A,($2000); LD ($C002),A
				0x76                                        // HALT
			}.CopyTo(rom, 0);
			Sega_MasterSystem machine = new Sega_MasterSystem(Title());
			Assert.True(machine.Initialize(rom));
			Assert.True(machine.Run());
			Assert.Equal(new byte[] { 0x13, 0x13, 0x12 }, machine.memory.cell[0xC000..0xC003]);
		}

		[Fact]
		public void ColecoVisionBanksACartridgeOver32KWithoutTheExpansionModule()
		{
			byte[] rom = new byte[4 * 0x4000];
			for (int bank = 0; bank < 4; bank++)
				rom[bank * 0x4000] = (byte)(0x10 + bank);
			Coleco_Vision machine = new Coleco_Vision(Title());
			Assert.True(machine.Initialize(rom));
			// The last bank is fixed at $8000 and bank 0 starts in the window at $C000.
			Assert.Equal(((byte)0x13, (byte)0x10), (machine.memory.cell[0x8000], machine.memory.cell[0xC000]));
		}

		[Fact]
		public void JupiterAceTapWithoutExecOrCallEndsItsAutoload()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller><Media>Cassette</Media></Title>");
			Jupiter_ACE machine = new Jupiter_ACE(document.DocumentElement);
			Assert.True(machine.Initialize(new byte[] { 0x1A, 0x00 }));
			// JP $059B to the ROM's idle point, which starts the load at $1990; that returns there.
			machine.memory.WriteArray(0, new byte[] { 0xC3, 0x9B, 0x05 });
			machine.memory.WriteArray(0x1990, new byte[] { 0xC3, 0x9B, 0x05 });
			Assert.True(machine.Run());
		}

		[Fact]
		public void Spectrum128KPagesRamBanksAtC000()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller><Hardware v128K=\"\"/></Title>");
			Sinclair_ZXSpectrum machine = new Sinclair_ZXSpectrum(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			machine.memory.WriteArray(0, new byte[]
			{
				0xF3, 0x01, 0xFD, 0x7F,                     // DI; LD BC,$7FFD
				0x3E, 0x01, 0xED, 0x79,                     // bank 1
				0x3E, 0xAA, 0x32, 0x00, 0xC0,               // LD ($C000),$AA
				0x3E, 0x00, 0xED, 0x79,                     // bank 0
				0x3A, 0x00, 0xC0, 0x32, 0x00, 0x80,         // LD A,($C000); LD ($8000),A
				0x3E, 0x01, 0xED, 0x79,                     // bank 1
				0x3A, 0x00, 0xC0, 0x32, 0x01, 0x80,         // LD A,($C000); LD ($8001),A
				0x76                                        // HALT
			});
			Assert.True(machine.Run());
			Assert.Equal(new byte[] { 0x00, 0xAA }, machine.memory.cell[0x8000..0x8002]);
		}
	}
}
