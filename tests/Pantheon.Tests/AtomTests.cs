using System.Linq;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class AtomTests
	{
		private const uint VIA = Acorn_Atom.REGISTERS_PIA;
		private const uint FDC = Acorn_Atom.REGISTERS_FDC_8271;

		private static Acorn_Atom Atom(byte[] disk = null)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Title><Name>Test</Name><Controller>Keyboard</Controller>" + (disk != null ? "<Media fileName=\"GAME\">Diskette</Media>" : "") + "</Title>");
			Acorn_Atom atom = new Acorn_Atom(doc.DocumentElement);
			Assert.True(atom.Initialize(disk));
			return atom;
		}

		private static byte Read(Acorn_Atom atom, uint location) => atom.memory.ReadByte_Mapped(location);

		private static void Write(Acorn_Atom atom, uint location, byte value) => atom.memory.WriteByte_Mapped(location, value);

		private static bool IrqPending(Acorn_Atom atom, uint state) => (atom.cpu.pendingState & state) != 0;

		[Fact]
		public void Timer1InterruptsOnceInOneShotModeAndEveryLatchPlusTwoCyclesFreeRunning()
		{
			Acorn_Atom atom = Atom();
			Write(atom, VIA + PIA_6522.IER, 0xC0);
			Write(atom, VIA + PIA_6522.T1C_L, 100);
			Write(atom, VIA + PIA_6522.T1C_H, 0);
			atom.pia.Run(4);                       // the writing instruction's cycles do not count
			atom.pia.Run(100);
			Assert.Equal(0, Read(atom, VIA + PIA_6522.IFR));
			atom.pia.Run(1);
			Assert.Equal(0xC0, Read(atom, VIA + PIA_6522.IFR));
			Assert.True(IrqPending(atom, CPU.IRQ_MASKABLE));

			Read(atom, VIA + PIA_6522.T1C_L);       // reading the low counter clears the flag
			atom.pia.Run(70000);
			Assert.Equal(0, Read(atom, VIA + PIA_6522.IFR));

			Write(atom, VIA + PIA_6522.ACR, 0x40);
			Write(atom, VIA + PIA_6522.T1C_H, 0);
			atom.pia.Run(4);
			atom.pia.Run(101);
			Write(atom, VIA + PIA_6522.IFR, 0x40); // writing a one clears it too
			atom.pia.Run(101);
			Assert.Equal(0, Read(atom, VIA + PIA_6522.IFR));
			atom.pia.Run(1);
			Assert.Equal(0xC0, Read(atom, VIA + PIA_6522.IFR));

			// A flag that is not enabled leaves the IRQ line alone.
			Write(atom, VIA + PIA_6522.IER, 0x40);
			Write(atom, VIA + PIA_6522.IFR, 0x40);
			atom.cpu.pendingState = 0;
			atom.pia.Run(102);
			Assert.Equal(0x40, Read(atom, VIA + PIA_6522.IFR));
			Assert.False(IrqPending(atom, CPU.IRQ_MASKABLE));
		}

		[Fact]
		public void Ca1EdgeLatchesPortAAndReadingOraEndsTheHandshake()
		{
			Acorn_Atom atom = Atom();
			Write(atom, VIA + PIA_6522.PCR, 0x01);  // CA1 on a rising edge
			Write(atom, VIA + PIA_6522.ACR, 0x01);  // port A latched by CA1
			atom.pia.value_PortA = 0x5A;
			atom.pia.SetControlLine(PIA_6522.IRQ_CA1, false);
			Assert.Equal(0, Read(atom, VIA + PIA_6522.IFR));
			atom.pia.SetControlLine(PIA_6522.IRQ_CA1, true);
			Assert.Equal(PIA_6522.IRQ_CA1, Read(atom, VIA + PIA_6522.IFR));

			atom.pia.value_PortA = 0x00;
			Assert.Equal(0x5A, Read(atom, VIA + PIA_6522.ORA_NH));
			Assert.Equal(PIA_6522.IRQ_CA1, Read(atom, VIA + PIA_6522.IFR));
			Assert.Equal(0x5A, Read(atom, VIA + PIA_6522.ORA));
			Assert.Equal(0, Read(atom, VIA + PIA_6522.IFR));

			// Port B reads its output register on output pins and the pins elsewhere.
			atom.pia.value_PortB = 0x0F;
			Write(atom, VIA + PIA_6522.DDRB, 0xF0);
			Write(atom, VIA + PIA_6522.ORB, 0xA5);
			Assert.Equal(0xAF, Read(atom, VIA + PIA_6522.ORB));
		}

		private static void Command(Acorn_Atom atom, byte command, params byte[] parameters)
		{
			Write(atom, FDC + FDC_8271.COMMAND_STATUS, command);
			foreach (byte parameter in parameters)
			{
				Write(atom, FDC + FDC_8271.PARAMETER_RESULT, parameter);
			}
		}

		/// <summary>
		/// Runs the controller until it ends, taking each data byte it offers.
		/// </summary>
		private static byte[] Transfer(Acorn_Atom atom)
		{
			var bytes = new System.Collections.Generic.List<byte>();
			while ((Read(atom, FDC + FDC_8271.COMMAND_STATUS) & 0x80) != 0)
			{
				atom.fdc8271.Run(8);
				if ((Read(atom, FDC + FDC_8271.COMMAND_STATUS) & 0x04) != 0)
				{
					Assert.True(IrqPending(atom, CPU.IRQ_NONMASKABLE));
					atom.cpu.pendingState = 0;
					bytes.Add(Read(atom, FDC + FDC_8271.DATA));
				}
			}
			return bytes.ToArray();
		}

		[Fact]
		public void SeekAndReadIdEndWithTheirResultAndTheIdFields()
		{
			Acorn_Atom atom = Atom(new byte[40 * 10 * 256]);
			Command(atom, 0x69, 5);                // seek drive 0 to track 5
			Assert.Equal(0x80, Read(atom, FDC + FDC_8271.COMMAND_STATUS));
			Assert.Empty(Transfer(atom));
			Assert.Equal(0x18, Read(atom, FDC + FDC_8271.COMMAND_STATUS));
			Assert.True(IrqPending(atom, CPU.IRQ_NONMASKABLE));
			Assert.Equal(0x00, Read(atom, FDC + FDC_8271.PARAMETER_RESULT));
			Assert.Equal(0x00, Read(atom, FDC + FDC_8271.COMMAND_STATUS));

			Command(atom, 0x7D, 0x12);             // read special register: surface 0's track
			Assert.Equal(0x10, Read(atom, FDC + FDC_8271.COMMAND_STATUS));
			Assert.Equal(5, Read(atom, FDC + FDC_8271.PARAMETER_RESULT));

			Command(atom, 0x5B, 5, 0, 2);          // read two ID fields of track 5
			Assert.Equal(new byte[] { 5, 0, 0, 1, 5, 0, 1, 1 }, Transfer(atom));
			Assert.Equal(0x00, Read(atom, FDC + FDC_8271.PARAMETER_RESULT));
		}

		[Fact]
		public void ReadDataStopsWithSectorNotFoundPastTheTrack()
		{
			byte[] disk = new byte[40 * 10 * 256];
			for (int i = 0; i < 256; i++)
			{
				disk[(2 * 10 + 9) * 256 + i] = (byte)(i ^ 0x55);
			}
			Acorn_Atom atom = Atom(disk);
			Command(atom, 0x53, 2, 9, 0x22);       // read 2 sectors of 256 bytes from track 2, sector 9
			Assert.Equal(Enumerable.Range(0, 256).Select(i => (byte)(i ^ 0x55)), Transfer(atom));
			Assert.Equal(0x18, Read(atom, FDC + FDC_8271.PARAMETER_RESULT));

			// A byte left unread when the next one comes ends the command as late.
			Command(atom, 0x53, 2, 9, 0x21);
			atom.fdc8271.Run(4000);
			atom.fdc8271.Run(64);
			Assert.Equal(0x0A, Read(atom, FDC + FDC_8271.PARAMETER_RESULT));
		}

		[Fact]
		public void AtomFrameCountsTheViaTimerInterruptsOfAProgramInMemory()
		{
			Acorn_Atom atom = Atom();
			// SEI; IER = $C0; ACR = $40 (free run); T1 = 998; CLI; JMP *
			atom.memory.WriteArray(0x2900, new byte[] { 0x78, 0xA9, 0xC0, 0x8D, 0x0E, 0xB8, 0xA9, 0x40, 0x8D, 0x0B, 0xB8, 0xA9, 0xE6, 0x8D, 0x04, 0xB8, 0xA9, 0x03, 0x8D, 0x05, 0xB8, 0x58, 0x4C, 0x16, 0x29 });
			// IRQ: LDA T1C_L; INC $70; RTI
			atom.memory.WriteArray(0x2A00, new byte[] { 0xAD, 0x04, 0xB8, 0xE6, 0x70, 0x40 });
			atom.memory.WriteArray(0xFFFE, new byte[] { 0x00, 0x2A });
			atom.cpu.ProgramCounter(0x2900);
			Assert.True(atom.Run());

			// The timer starts 26 cycles in and times out every 1000 cycles of the 20000.
			Assert.Equal(19, atom.memory.ReadByte(0x70));
			Assert.Equal(0x2916u, atom.cpu.ProgramCounter());
		}
	}
}
