using System;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class MSX2Tests
	{
		[Fact]
		public void Ascii16CartridgeSelectsABankAgainAfterItsSramWasShown()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>keyboard</Controller><Memory_Banking mask=\"16\">ASCII16+SRAM</Memory_Banking></Title>");
			byte[] rom = new byte[4 * 0x4000];
			rom[2 * 0x4000] = 0x22;
			MSX2 machine = new MSX2(document.DocumentElement);
			Assert.True(machine.Initialize(rom));
			machine.memory.WriteArray(0, new byte[]
			{
				0xF3, 0x3E, 0x14, 0xD3, 0xA8,               // DI; pages 1 and 2 to the cartridge slot
				0x3E, 0x10, 0x32, 0x00, 0x60,               // page 1 shows the SRAM
				0x3E, 0x02, 0x32, 0x00, 0x60,               // page 1 back to ROM bank 2
				0x18, 0xFE                                  // JR to itself
			});

			Assert.True(machine.Run());
			Assert.Equal(0x22, machine.memory.ReadByte(0x4000));
		}

		[Fact]
		public void ProgramPlaysANoteOnMsxMusic()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>keyboard</Controller><Sound msxMusic=\"\"/></Title>");
			MSX2 machine = new MSX2(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			machine.memory.WriteArray(0, new byte[]
			{
				0xF3,                                       // DI
				0x3E, 0x30, 0xD3, 0x7C, 0x3E, 0x10, 0xD3, 0x7D, // channel 0: violin, volume 0
				0x3E, 0x10, 0xD3, 0x7C, 0x3E, 0x22, 0xD3, 0x7D, // F-number 0x122
				0x3E, 0x20, 0xD3, 0x7C, 0x3E, 0x19, 0xD3, 0x7D, // block 4, key on
				0x18, 0xFE                                  // JR to itself
			});

			Assert.True(machine.Run());

			// The melody output is the first of the chip's two channels, the last two of the machine.
			SoundChannel melody = machine.sound.channel[machine.sound.Channels - 2];
			float peak = 0;
			while (melody.HasNextEvent())
				peak = Math.Max(peak, Math.Abs((float)melody.GetNextEvent().value));
			Assert.True(peak > 0.1f);
		}

		[Fact]
		public void DiskControllerTakesCommandsAfterAWriteToAProtectedDisk()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>keyboard</Controller></Title>");
			MSX2 machine = new MSX2(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			machine.diskette = new MSX2.Diskette();
			Assert.True(machine.diskette.Create(new byte[180 * 1024]));
			WD1793 controller = new WD1793(machine);

			controller.Write(WD1793.COMMAND_STATUS, 0xA0);     // write sector: no disk is writeable
			controller.Write(WD1793.DATA_REGISTER, 5);
			controller.Write(WD1793.COMMAND_STATUS, 0x10);     // seek to track 5
			Assert.Equal(5, controller.Read(WD1793.TRACK_REGISTER));
		}

		[Fact]
		public void DiskControllerStepsInNoFurtherThanTheLastTrack()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>keyboard</Controller></Title>");
			MSX2 machine = new MSX2(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			machine.diskette = new MSX2.Diskette();
			Assert.True(machine.diskette.Create(new byte[180 * 1024]));
			WD1793 controller = new WD1793(machine);

			controller.Write(WD1793.DATA_REGISTER, 39);
			controller.Write(WD1793.COMMAND_STATUS, 0x10);     // seek to track 39, the last of 40
			controller.Run(100);
			controller.Write(WD1793.COMMAND_STATUS, 0x50);     // step in with update
			Assert.Equal(39, controller.Read(WD1793.TRACK_REGISTER));
			Assert.Equal(0x10, controller.Read(WD1793.COMMAND_STATUS) & 0x11);
		}

		/// <summary>
		/// A V9938 in GRAPHIC7 (one byte a point, 256 bytes a row).
		/// </summary>
		private static V9938 Graphic7()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>keyboard</Controller></Title>");
			MSX2 machine = new MSX2(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			V9938 vdp = new V9938(machine);
			WriteRegisters(vdp, (0, 0x0E));
			return vdp;
		}

		private static void WriteRegisters(V9938 vdp, params (int register, int value)[] registers)
		{
			foreach ((int register, int value) in registers)
			{
				vdp.Port_Writing(1, (byte)value);
				vdp.Port_Writing(1, (byte)(0x80 | register));
			}
		}

		[Fact]
		public void SearchWithEqualityClearStopsAtTheBorderColour()
		{
			V9938 vdp = Graphic7();
			vdp.videoMemory[0] = vdp.videoMemory[1] = vdp.videoMemory[2] = 7;
			vdp.videoMemory[3] = 5;
			// SX 0, SY 0, border colour 5, EQ clear, SRCH, then status 8 (found X)
			WriteRegisters(vdp, (32, 0), (34, 0), (44, 5), (45, 0), (46, 0x60), (15, 8));
			Assert.Equal(3, vdp.Port_Reading(1));
		}

		[Fact]
		public void LineWithAShallowSlopeStepsTheShortSideHalfway()
		{
			V9938 vdp = Graphic7();
			// DX 0, DY 0, long side 10 along X, short side 1, colour 0xFF, LINE
			WriteRegisters(vdp, (36, 0), (38, 0), (40, 10), (42, 1), (44, 0xFF), (45, 0), (46, 0x70));
			Assert.Equal((0xFF, 0x00), (vdp.videoMemory[4], vdp.videoMemory[5]));
			Assert.Equal((0x00, 0xFF, 0xFF), (vdp.videoMemory[256 + 4], vdp.videoMemory[256 + 5], vdp.videoMemory[256 + 10]));
		}
	}
}
