using System.Collections.Generic;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class GameBoyTests
	{
		private static XmlElement Title()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller></Title>");
			return document.DocumentElement;
		}

		/// <summary>
		/// A cartridge of the given type, size in banks and 8KB of RAM, with the program after the
		/// header (the entry at 0100h jumps to 0150h) and a routine at the given address.
		/// </summary>
		private static byte[] Cartridge(byte type, int banks, byte[] program, byte[] routine = null, int routineAddress = 0)
		{
			byte[] rom = new byte[banks * 0x4000];
			System.Array.Fill(rom, (byte)0xFF); // RST $38 wherever no code is
			rom[0x147] = type;
			rom[0x149] = 0x02;
			new byte[] { 0x00, 0xC3, 0x50, 0x01 }.CopyTo(rom, 0x100);
			program.CopyTo(rom, 0x150);
			routine?.CopyTo(rom, routineAddress);
			return rom;
		}

		private static Nintendo_GameBoy GameBoy(byte[] rom)
		{
			Nintendo_GameBoy machine = new Nintendo_GameBoy(Title());
			Assert.True(machine.Initialize(rom));
			return machine;
		}

		[Fact]
		public void InterruptRequestedInIfAndEnabledInIeEntersItsVector()
		{
			Nintendo_GameBoy machine = GameBoy(Cartridge(0x00, 2, new byte[]
			{
				0x3E, 0x04, 0xE0, 0xFF, 0xE0, 0x0F,     // LD A,4; LDH (IE),A; LDH (IF),A
				0xFB, 0x00, 0x18, 0xFE                  // EI; NOP; JR $
			}, new byte[]
			{
				0xF0, 0x0F, 0xEA, 0x00, 0xC0, 0x18, 0xFE // timer: LDH A,(IF); LD ($C000),A; JR $
			}, 0x50));
			Assert.True(machine.Run());
			SharpLR35902 cpu = (SharpLR35902)machine.cpu;
			// EI takes effect after the NOP, so the return address is the JR; the entry clears IME and IF's bit.
			Assert.Equal((0x55, 0xFFFC, 0x0158), (cpu.programCounter, cpu.stackPointer, machine.memory.ReadWord(0xFFFC)));
			Assert.False(cpu.interruptEnabled);
			Assert.Equal(0, machine.memory.ReadByte(0xC000) & 0x04);
		}

		[Fact]
		public void TimerOverflowsInterruptAHaltedCpu()
		{
			Nintendo_GameBoy machine = GameBoy(Cartridge(0x00, 2, new byte[]
			{
				0xAF, 0xE0, 0x06, 0x3E, 0x06, 0xE0, 0x07, // TMA = 0; TAC = on, 64 cycles a count
				0x3E, 0x04, 0xE0, 0xFF,                 // IE = timer
				0xFB, 0x76, 0x18, 0xFD                  // EI; HALT; JR back to the HALT
			}, new byte[]
			{
				0x21, 0x00, 0xC0, 0x34, 0xD9            // LD HL,$C000; INC (HL); RETI
			}, 0x50));
			// An overflow every 256 * 64 cycles: four in a frame of 70224.
			Assert.True(machine.Run());
			Assert.Equal(4, machine.memory.ReadByte(0xC000));
		}

		[Fact]
		public void SquareChannelPlaysAtItsFrequency()
		{
			Nintendo_GameBoy machine = GameBoy(Cartridge(0x00, 2, new byte[]
			{
				0x3E, 0x77, 0xE0, 0x24, 0x3E, 0x11, 0xE0, 0x25, // NR50 = $77; NR51 = channel 1 on both sides
				0x3E, 0xF0, 0xE0, 0x12, 0xAF, 0xE0, 0x13,       // NR12 = volume 15; NR13 = 0
				0x3E, 0x87, 0xE0, 0x14, 0x18, 0xFE              // NR14 = trigger, frequency $700; JR $
			}));
			Assert.True(machine.Run());
			List<SoundEvent> rises = new List<SoundEvent>();
			for (SoundEvent e = machine.sound.GetNextEvent(0); e != null; e = machine.sound.GetNextEvent(0))
				if ((float)e.value > 0) rises.Add(e);
			// 131072 / (2048 - $700) = 512 Hz: a rise every 1.953 ms, 8 or 9 in a frame of 16.74 ms.
			Assert.InRange(rises.Count, 8, 9);
			Assert.InRange(rises[2].timeMS - rises[1].timeMS, 1.94, 1.97);
		}

		[Fact]
		public void Mbc1SwitchesRomBanksAndGuardsItsRam()
		{
			byte[] rom = Cartridge(0x03, 4, new byte[]
			{
				0x3E, 0x02, 0xEA, 0x00, 0x20, 0xFA, 0x00, 0x40, 0xEA, 0x00, 0xC0, // bank 2; ($C000) = ($4000)
				0xAF, 0xEA, 0x00, 0x20, 0xFA, 0x00, 0x40, 0xEA, 0x01, 0xC0,       // bank 0 gives 1; ($C001) = ($4000)
				0x3E, 0x0A, 0xEA, 0x00, 0x00, 0x3E, 0x5A, 0xEA, 0x00, 0xA0,       // RAM on; ($A000) = $5A
				0xAF, 0xEA, 0x00, 0x00, 0xFA, 0x00, 0xA0, 0xEA, 0x02, 0xC0,       // RAM off; ($C002) = ($A000)
				0x18, 0xFE
			});
			for (int bank = 1; bank < 4; bank++)
				rom[bank * 0x4000] = (byte)bank;
			Nintendo_GameBoy machine = GameBoy(rom);
			Assert.True(machine.Run());
			Assert.Equal(new byte[] { 2, 1, 0xFF }, machine.memory.cell[0xC000..0xC003]);
			Assert.Equal(0x5A, machine.cartridge.ram[0]);
			Assert.Equal(rom[0x2000], machine.memory.ReadByte(0x2000));
		}

		[Fact]
		public void Mbc3ClockRunsAndLatches()
		{
			Nintendo_GameBoy machine = GameBoy(Cartridge(0x0F, 2, new byte[]
			{
				0x3E, 0x0A, 0xEA, 0x00, 0x00,                           // RAM and clock on
				0x3E, 0x08, 0xEA, 0x00, 0x40, 0x3E, 0x3B, 0xEA, 0x00, 0xA0, // seconds = 59
				0x3E, 0x09, 0xEA, 0x00, 0x40, 0x3E, 0x3B, 0xEA, 0x00, 0xA0, // minutes = 59
				0x3E, 0x0A, 0xEA, 0x00, 0x40, 0x3E, 0x17, 0xEA, 0x00, 0xA0, // hours = 23
				0x18, 0xFE
			}));
			for (int frame = 0; frame < 61; frame++)
				Assert.True(machine.Run());
			// The registers show the time of the last latch (00h then 01h written at 6000h).
			Assert.Equal(23, machine.memory.ReadByte(0xA000));
			machine.memory.WriteByte_Mapped(0x6000, 0x00);
			machine.memory.WriteByte_Mapped(0x6000, 0x01);
			byte[] clock = new byte[4];
			for (int register = 0; register < 4; register++)
			{
				machine.memory.WriteByte_Mapped(0x4000, (byte)(0x08 + register));
				clock[register] = machine.memory.ReadByte(0xA000);
			}
			Assert.Equal(new byte[] { 0, 0, 0, 1 }, clock);
		}

		[Fact]
		public void ColorBanksSpeedSwitchAndVramDma()
		{
			Nintendo_GameBoyColor machine = new Nintendo_GameBoyColor(Title());
			Assert.True(machine.Initialize(Cartridge(0x00, 2, new byte[]
			{
				0x3E, 0x02, 0xE0, 0x70, 0x3E, 0xBB, 0xEA, 0x00, 0xD0, // SVBK = 2; ($D000) = $BB
				0x3E, 0x01, 0xE0, 0x70, 0xFA, 0x00, 0xD0, 0xEA, 0x00, 0xC0, // SVBK = 1; ($C000) = ($D000)
				0x3E, 0x01, 0xE0, 0x4F, 0x3E, 0x55, 0xEA, 0x00, 0x80, // VBK = 1; ($8000) = $55
				0xAF, 0xE0, 0x4F, 0xFA, 0x00, 0x80, 0xEA, 0x01, 0xC0, // VBK = 0; ($C001) = ($8000)
				0x3E, 0x01, 0xE0, 0x4D, 0x10, 0x00,                   // KEY1 = prepare; STOP
				0xF0, 0x4D, 0xEA, 0x02, 0xC0,                         // ($C002) = KEY1
				0x3E, 0x02, 0xE0, 0x70, 0xFA, 0x00, 0xD0, 0xEA, 0x03, 0xC0, // SVBK = 2; ($C003) = ($D000)
				0x3E, 0xC0, 0xE0, 0x51, 0xAF, 0xE0, 0x52,             // DMA source $C000
				0x3E, 0x10, 0xE0, 0x53, 0xAF, 0xE0, 0x54,             // DMA destination $9000
				0xAF, 0xE0, 0x55, 0x18, 0xFE                          // 16 bytes at once; JR $
			})));
			Assert.True(machine.Run());
			// Bank 1 of each RAM was empty, bank 2 kept its byte; KEY1 shows the double speed; the DMA
			// copied the results into video RAM.
			Assert.Equal(new byte[] { 0x00, 0x00, 0xFE, 0xBB }, machine.memory.cell[0x9000..0x9004]);
			Assert.Equal(0x55, machine.vram.cell[0x2000]);
		}
	}
}
