using System.Xml;
using Microsoft.Xna.Framework;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class OdysseyTests
	{
		/// <summary>
		/// A bare machine around the 8048: 4K of program memory and nothing on the ports.
		/// </summary>
		private class Bench : Device
		{
			public Bench() : base(Title())
			{
				memory = new Memory(this, 0x1000, true);
				cpu = new Intel_8048(this);
			}
		}

		private static XmlElement Title()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller></Title>");
			return document.DocumentElement;
		}

		/// <summary>
		/// Places the program at 0 (and the routine at 7 when given) and runs the given number of
		/// steps.
		/// </summary>
		private static Intel_8048 Run(int steps, byte[] program, params byte[] at7)
		{
			Intel_8048 cpu = (Intel_8048)new Bench().cpu;
			cpu.memory.WriteArray(0, program);
			cpu.memory.WriteArray(7, at7);
			for (int i = 0; i < steps; i++)
				cpu.Run();
			return cpu;
		}

		[Theory]
		[InlineData(2, 0x01, 0xC0, new byte[] { 0x23, 0xF8, 0x03, 0x09 })]             // ADD: carry and auxiliary carry
		[InlineData(4, 0x12, 0x00, new byte[] { 0x97, 0xA7, 0x23, 0x10, 0x13, 0x01 })] // ADDC adds the carry and clears it
		[InlineData(3, 0x42, 0x00, new byte[] { 0x23, 0x15, 0x03, 0x27, 0x57 })]       // DA A after a BCD add
		[InlineData(4, 0x01, 0x80, new byte[] { 0x97, 0xA7, 0x23, 0x80, 0xF7 })]       // RLC through the carry
		public void ArithmeticSetsCarryAndAuxiliaryCarry(int steps, int a, int flags, byte[] program)
		{
			Intel_8048 cpu = Run(steps, program);
			Assert.Equal(a, cpu.accumulator);
			Assert.Equal(flags, cpu.psw & 0xC0);
		}

		[Fact]
		public void RegisterBanksAndIndirectAddressingUseInternalRam()
		{
			// MOV R0,#$11; SEL RB1; MOV R0,#$22; SEL RB0; MOV A,R0; MOV R1,#$30; MOV @R1,#$55
			Intel_8048 cpu = Run(7, new byte[] { 0xB8, 0x11, 0xD5, 0xB8, 0x22, 0xC5, 0xF8, 0xB9, 0x30, 0xB1, 0x55 });
			Assert.Equal((0x11, 0x11, 0x22, 0x55), (cpu.accumulator, cpu.ram[0], cpu.ram[24], cpu.ram[0x30]));
		}

		[Theory]
		[InlineData(0x93, 0x88)] // RETR restores carry and bank
		[InlineData(0x83, 0x18)] // RET keeps them
		public void CallPushesPcAndStatusOnTheInternalStack(byte ret, int psw)
		{
			// CLR C; CPL C; CALL $010; JMP $004 / $010: SEL RB1; CLR C; RET(R)
			byte[] program = new byte[0x13];
			new byte[] { 0x97, 0xA7, 0x14, 0x10, 0x04, 0x04 }.CopyTo(program, 0);
			new byte[] { 0xD5, 0x97, ret }.CopyTo(program, 0x10);
			Intel_8048 cpu = Run(6, program);
			Assert.Equal((0x04, 0x80), (cpu.ram[8], cpu.ram[9]));
			Assert.Equal((0x004u, psw), (cpu.ProgramCounter(), (int)cpu.psw));
		}

		[Fact]
		public void TimerOverflowCallsLocation7()
		{
			// JMP $010 / at 7: INC R7; RETR / $010: MOV A,#$FE; MOV T,A; EN TCNTI; STRT T; JMP $015
			byte[] program = new byte[0x17];
			new byte[] { 0x04, 0x10 }.CopyTo(program, 0);
			new byte[] { 0x23, 0xFE, 0x62, 0x25, 0x55, 0x04, 0x15 }.CopyTo(program, 0x10);
			// Two counts of 32 cycles overflow the timer; the loop's JMP takes 2 cycles a step.
			Intel_8048 cpu = Run(44, program, 0x1F, 0x93);
			Assert.Equal(1, cpu.ram[7]);
			Assert.True(cpu.timerFlag);
			Assert.Equal(0x015u, cpu.ProgramCounter());
		}

		private static Magnavox_Odyssey_2 Machine()
		{
			Magnavox_Odyssey_2 machine = new Magnavox_Odyssey_2(Title());
			Assert.True(machine.Initialize((byte[])null));
			return machine;
		}

		[Fact]
		public void FourKCartridgeIsReadAsDataWhileTheKeyboardBitsOfPort2AreSet()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name><Controller>Joystick</Controller><Memory_Banking>1x4</Memory_Banking></Title>");
			byte[] rom = new byte[0x1000];
			rom[0xC34] = 0x5A;
			Magnavox_Odyssey_2 machine = new Magnavox_Odyssey_2(document.DocumentElement);
			Assert.True(machine.Initialize(rom));
			// P1 all high reaches the cartridge; P2 bits 4-7 are the keyboard scan bits.
			((Intel_8048)machine.cpu).port1 = 0xFF;
			((Intel_8048)machine.cpu).port2 = 0xFC;
			Assert.Equal(0x5A, machine.Memory_Read(0x34));
		}

		[Fact]
		public void CharacterIsDrawnAtItsPositionAndCollidesWithASprite()
		{
			Magnavox_Odyssey_2 machine = Machine();
			// P1 bits 3 and 6 low: MOVX reaches the VDC. The CPU runs the blank ROM's NOPs.
			((Intel_8048)machine.cpu).port1 = 0xB7;
			// Character 0 at (30, 60): the block ($2F) in red; pointer = $2F * 8 - 60 / 2 = $15A.
			byte[] character = { 60, 30, 0x5A, 0x03 };
			for (uint i = 0; i < 4; i++)
				machine.Memory_Write(0x10 + i, character[i]);
			// Sprite 1 at (36, 70), one pixel on its first row; collisions of sprite 1 are recorded.
			machine.Memory_Write(0x04, 70);
			machine.Memory_Write(0x05, 36);
			machine.Memory_Write(0x88, 0x01);
			machine.Memory_Write(0xA2, 0x02);
			machine.Memory_Write(0xA0, 0x20);
			Assert.True(machine.Run());

			Color[] frame = machine.display.inactiveSurface;
			Color red = machine.display.palette[9];
			Assert.Equal(Color.Black, frame[59 * 160 + 30]);
			Assert.Equal(red, frame[60 * 160 + 30]);
			Assert.Equal(red, frame[73 * 160 + 37]);
			Assert.Equal(Color.Black, frame[74 * 160 + 30]);
			Assert.Equal(Color.Black, frame[60 * 160 + 38]);
			Assert.Equal(0x82, machine.Memory_Read(0xA2));
			Assert.Equal(0x00, machine.Memory_Read(0xA2));
		}

		[Fact]
		public void OdysseyRunsAProgramServingTheVerticalBlankInterrupt()
		{
			Magnavox_Odyssey_2 machine = Machine();
			machine.memory.WriteArray(0, new byte[]
			{
				0x04, 0x09, 0x00, 0x04, 0x30, 0x00, 0x00, 0x93, 0x00, // JMP $009 / at 3: JMP $030
				0x99, 0xB7,                                         // ANL P1,#$B7: MOVX reaches the VDC
				0xB8, 0x00, 0x23, 0x28, 0x90,                       // sprite 0: Y = 40
				0x18, 0x23, 0x32, 0x90,                             // X = 50
				0x18, 0x23, 0x10, 0x90,                             // colour 2 (green)
				0xB8, 0x80, 0x23, 0xFF, 0x90,                       // first row of its shape
				0xB8, 0xA0, 0x23, 0x20, 0x90,                       // control: foreground on
				0x05, 0x04, 0x23                                    // EN I; JMP $023
			});
			// The interrupt routine reads the status, which ends the request, and counts in R7.
			machine.memory.WriteArray(0x30, new byte[] { 0xB9, 0xA1, 0x81, 0x1F, 0x93 });
			Assert.True(machine.Run());

			Intel_8048 cpu = (Intel_8048)machine.cpu;
			Assert.Equal(1, cpu.ram[7]);
			Color[] frame = machine.display.inactiveSurface;
			Color green = machine.display.palette[10];
			Assert.Equal(Color.Black, frame[40 * 160 + 49]);
			Assert.Equal(green, frame[40 * 160 + 50]);
			Assert.Equal(green, frame[41 * 160 + 57]);
			Assert.Equal(Color.Black, frame[42 * 160 + 50]);
		}
	}
}
