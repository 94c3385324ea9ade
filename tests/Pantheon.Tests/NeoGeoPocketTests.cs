using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class NeoGeoPocketTests
	{
		[Fact]
		public void TimerDrivenMicroDmaEndsWithItsInterrupt()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller></Title>");
			SNK_NeoGeoPocket machine = new SNK_NeoGeoPocket(document.DocumentElement);
			Assert.True(machine.Initialize((byte[])null));
			machine.memory.WriteArray(0x4000, new byte[]
			{
				0x40, 0x00, 0x50, 0x00, 0x00,   // LD XWA,$5000
				0xE8, 0x2E, 0x00,               // LDC DMAS0,XWA
				0x40, 0x00, 0x51, 0x00, 0x00,   // LD XWA,$5100
				0xE8, 0x2E, 0x10,               // LDC DMAD0,XWA
				0x30, 0x03, 0x00,               // LD WA,3
				0xD8, 0x2E, 0x20,               // LDC DMAC0,WA
				0x21, 0x00,                     // LD A,0: bytes, destination counts up
				0xC9, 0x2E, 0x22,               // LDC DMAM0,A
				0x08, 0x79, 0x05,               // LD ($79),5: end of DMA0 at level 5
				0x08, 0x7C, 0x10,               // LD ($7C),$10: DMA0 starts on timer 0
				0x08, 0x22, 0x01,               // LD ($22),1: timer 0 matches every count
				0x08, 0x24, 0x01,               // LD ($24),1: 8 bits, T1
				0x08, 0x20, 0x81,               // LD ($20),$81: prescaler and timer 0 run
				0x06, 0x00,                     // EI 0
				0x05, 0x68, 0xFD                // HALT; JR back to the HALT
			});
			machine.memory.WriteArray(0x4100, new byte[] { 0xF1, 0x00, 0x52, 0x00, 0x99, 0x07 });   // LD ($5200),$99; RETI
			machine.memory.WriteByte(0x4200, 0x07);                                                     // RETI
			machine.memory.WriteDoubleWord(SNK_NeoGeoPocket.MICRO_DMA0_IRQ, 0x4100);
			machine.memory.WriteDoubleWord(SNK_NeoGeoPocket.V_BLANK_IRQ, 0x4200);
			machine.memory.WriteByte(0x5000, 0xAB);
			TLCS_900H cpu = (TLCS_900H)machine.cpu;
			cpu.ProgramCounter(0x4000);
			cpu.registerXSP = 0x6C00;

			Assert.True(machine.Run());

			Assert.Equal(new byte[] { 0xAB, 0xAB, 0xAB, 0x00 }, machine.memory.cell[0x5100..0x5104]);
			Assert.Equal((0, 0x5103u), (cpu.dmaRegister[0].counter, cpu.dmaRegister[0].destination));
			Assert.Equal((0x99, 0x00), (machine.memory.ReadByte(0x5200), machine.memory.ReadByte(0x7C)));
			Assert.Equal(CPU.HALT, cpu.state);
		}

		[Fact]
		public void SnapshotTakenBeforeTheRestorePointKeepsThePatchedCartridgeBytes()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>joystick</Controller><Fix address=\"0x100\" restore=\"0x200100\">A0FF</Fix></Title>");
			SNK_NeoGeoPocket machine = new SNK_NeoGeoPocket(document.DocumentElement);
			byte[] rom = new byte[0x200];
			rom[0x100] = 0x12;
			rom[0x101] = 0x34;
			Assert.True(machine.Initialize(rom));
			Snapshot snapshot = new Snapshot();
			Assert.True(machine.GetSnapshot(snapshot));
			Assert.True(machine.SetSnapshot(snapshot));
			Assert.Equal(new byte[] { 0xA0, 0xFF }, machine.memory.cell[0x200100..0x200102]);
		}
	}
}
