/*
 * Emulates an Atari 7800 console on a 64K address space. Initialize builds the memory map with its
 * mirrors and read-only ROM area, and copies either the embedded BIOS or the cartridge image into
 * it. It then creates the 6502 CPU, one of two MARIA variants, the TIA, an optional POKEY and the
 * 6532 PIA. Run and Debug step the CPU repeatedly for one 60 Hz frame, advancing MARIA by twice
 * the CPU's cycles and the PIA by the same number. Memory_Reading and Memory_Writing route each
 * access to the chips by address, and writes also drive the INPTCTRL latch and bank switching,
 * both of which recopy ROM into memory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using Pantheon.Utils;

namespace Pantheon.Emulators
{
	public class Atari_7800 : Device
	{
		/// <summary>
		/// Written as the first two bytes of every snapshot by GetSnapshot and compared by
		/// CheckSnapshot; SetSnapshot skips over them.
		/// </summary>
		private const byte DEVICE_ID = 0x04, RELEASE = 0x01;

		private const int CPU_CLOCK = 1792080; // 1.79208Mhz.
		private const int CPU_CYCLES_PER_FRAME = 29868; // = 1.79208Mhz / 60fps.

		private const uint MEMORY_START = 0x0000,
						   MEMORY_AMOUNT = 0x10000; // = 65536

		private const uint RAM_START = 0x0000,
						   RAM_AMOUNT = 0x4000; // = 16384

		/// <summary>
		/// Two 192-byte RAM windows, 0x0040..0x00FF and 0x0140..0x01FF, each mirrored at its
		/// matching *_MIRROR address by Initialize.
		/// </summary>
		private const uint RAM_BLOCK_0 = 0x0040, // = 64
						   RAM_BLOCK_1 = 0x0140, // = 320
						   RAM_BLOCK_AMOUNT = 0x00c0; // = 192

		private const uint RAM_BLOCK_0_MIRROR = 0x2040, // = 8256
						   RAM_BLOCK_1_MIRROR = 0x2140; // = 8512

		private const uint ROM_START = 0x4000,
						   ROM_AMOUNT = 0xc000; // = 49152

		private const uint ROM_CARTRIDGE_END = 0xffff;

		/// <summary>
		/// Where the embedded BIOS is copied, 0xF000..0xFFFF; GetDebugTitle treats program counters
		/// from here up as BIOS code while the BIOS is mapped.
		/// </summary>
		private const uint ROM_SYSTEM_START = 0xf000,
							ROM_SYSTEM_AMOUNT = 0x1000; // = 4096

		public const uint MARIA_START = 0x0020,
						  MARIA_AMOUNT = 0x0020; // = 32

		/// <summary>
		/// Run and Debug pass MARIA twice the CPU's cycles for each step, matching this factor.
		/// </summary>
		public const int MARIA_CYCLES_PER_CPU_CYCLE = 2; // MARIA runs at 2x original speed.

		public const uint TIA_START = 0x0000,
						  TIA_AMOUNT = 0x0020; // = 32

		/// <summary>
		/// POKEY_START is also the split point for chip dispatch: Memory_Reading and Memory_Writing
		/// send addresses from 0x4000 up to POKEY, if present, and everything below to MARIA, TIA
		/// and PIA.
		/// </summary>
		public const uint POKEY_START = 0x4000,
						  POKEY_AMOUNT = 0x4000; // = 16384

		private const uint PIA_IO_START = 0x0280,
						   PIA_IO_AMOUNT = 0x0020; // = 32

		/// <summary>
		/// These sizes also serve as addresses: CARTRIDGE_32K is 0x8000, and ROM_START +
		/// CARTRIDGE_32K is 0xC000.
		/// </summary>
		private const uint // For use with SuperGame, SuperGame16 and Activision/Blackbird.
						   CARTRIDGE_8K = 0x2000, // = 8192
						   CARTRIDGE_16K = 0x4000, // = 16384
						   CARTRIDGE_32K = 0x8000, // = 32768
						   CARTRIDGE_48K = 0xc000; // = 49152

		/// <summary>
		/// Values for the banking field. Zero means no bank switching, which Memory_Writing and
		/// GetDebugTitle test for.
		/// </summary>
		private const uint BANKING_SUPERGAME = 1,
						   BANKING_SUPERGAME16 = 2,
						   BANKING_ACTIVISION = 3,
						   BANKING_1x32x2x16 = 4;

		/// <summary>
		/// Address whose writes Memory_Writing decodes as the INPTCTRL latch until lock mode is
		/// set; Disassemble also tags instructions that reference it.
		/// </summary>
		public const uint INPTCTRL = 0x0001;

		/// <summary>
		/// Initialize creates exactly one of maria or maria2, depending on the Graphics element's
		/// extended attribute. Each method that uses them tests maria2 for null to pick the active
		/// one.
		/// </summary>
		public MARIA maria;
		public MARIA_2 maria2;
		public TIA_7800 tia;
		/// <summary>
		/// Null unless the Sound element carries a pokey attribute; every use below checks for null
		/// first.
		/// </summary>
		public POKEY_7800 pokey;
		public PIA_6532 pia;

		public Option reset,
					  select,
					  pause,
					  advancedDifficultyP0,
					  advancedDifficultyP1;

		/// <summary>
		/// Where fixed, non-banked cartridge images are copied. 1x16 and 1x32 overwrite these
		/// values, while 1x48 uses the start as it stands, initially 0x4000.
		/// </summary>
		private uint ROM_CARTRIDGE_START = 0x4000,
					 ROM_CARTRIDGE_AMOUNT = 0xC000; // = 49152

		/// <summary>
		/// Extra base addresses passed to SetMirror for the TIA, MARIA and PIA register blocks. For
		/// example, MARIA's 0x0020 block also appears at 288 = 0x120, 544 = 0x220 and 800 = 0x320.
		/// </summary>
		private uint[] MARIA_MIRRORS = { 288, 544, 800 },
					   TIA_MIRRORS = { 256, 512, 768 },
					   PIA_IO_MIRRORS = { 1152, 1408 };

		/// <summary>
		/// Offset of the cartridge data inside programROM, added to every ROM copy.
		/// SwitchBIOSCartridge clears it when the image length is a multiple of 16384.
		/// </summary>
		private uint A78_HEADER = 128; // Set to 0 when the ROM has no header.

		/// <summary>
		/// Values from the previous IsProgramCodeDirty call. Because they start at true and 1, a
		/// first call reports dirty if the BIOS is already off or the active bank isn't 1.
		/// </summary>
		private bool prevBiosEnabled = true;

		private int prevActiveBank = 1;

		/// <summary>
		/// Decoded from INPTCTRL writes; once lockMode is set, Memory_Writing ignores further
		/// INPTCTRL writes. All three flags are saved in snapshots.
		/// </summary>
		private bool lockMode,
					 biosEnabled,
					 tiaVideoEnabled;

		// Banking variables:
		private uint banking;

		/// <summary>
		/// Bank index last switched in by Memory_Writing; GetDebugTitle shows it and
		/// IsProgramCodeDirty watches it.
		/// </summary>
		private int activeBank;

        // SkipCycles variables:
        private int skipCyclesAt,
					skipCycles;


		/// <summary>
		/// A second instance, built lazily by GetDataBlock and loaded from a snapshot, used only to
		/// mark values that differ from that snapshot.
		/// </summary>
		private Atari_7800 checkState;

		/// <summary>
		/// Sets a 60 Hz frame time (1000 / 60 ≈ 16.67 ms) and creates the five console options. The
		/// difficulty switches start disabled and are enabled only if the program element has
		/// Player_1 or Player_2 children.
		/// </summary>
		public Atari_7800
		(
			XmlElement programElem
		)
		: base( programElem )
		{
            FRAME_TIME_MS = 1000.0 / 60;

            reset = new Option( this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button" );
			select = new Option( this, Option.Type.BUTTON, Option.Status.RELEASED, "Select", "Select button" );
			pause = new Option( this, Option.Type.BUTTON, Option.Status.RELEASED, "Pause", "Pause button" );

			this.advancedDifficultyP0 = new Option( this, Option.Type.SWITCH, Option.Status.DISABLED, "Player 1", "Player 1 - Difficulty switch" );
			this.advancedDifficultyP1 = new Option( this, Option.Type.SWITCH, Option.Status.DISABLED, "Player 2", "Player 2 - Difficulty switch" );

			if ( DOM.HasChild( programElem, "Player_1" ) )
			{
				this.advancedDifficultyP0.Enabled = true;
			}

			if ( DOM.HasChild( programElem, "Player_2" ) )
			{
				this.advancedDifficultyP1.Enabled = true;
			}
		}

		///<inheritdoc/>
		public override bool Initialize
		(
			byte[] programROM
		)
		{
			// Base setup must succeed first. Memory has to exist before SwitchBIOSCartridge runs,
			// because that method writes into it and changes read-write ranges.
			if ( !base.Initialize( programROM ) )
			{
				return false;
			}

			//=== Memory ===
			this.memory = new Memory
			(
				this,
				MEMORY_AMOUNT,
				true
			);

			this.memory.SetMirror( TIA_START, TIA_AMOUNT, TIA_MIRRORS );
			this.memory.SetMirror( MARIA_START, MARIA_AMOUNT, MARIA_MIRRORS );

			// I/O:
			this.memory.SetMirror( PIA_IO_START, PIA_IO_AMOUNT, PIA_IO_MIRRORS );

			// RAM's repeating parts:
			this.memory.SetMirror( RAM_BLOCK_0, RAM_BLOCK_AMOUNT, RAM_BLOCK_0_MIRROR );
			this.memory.SetMirror( RAM_BLOCK_1, RAM_BLOCK_AMOUNT, RAM_BLOCK_1_MIRROR );

			// Marks 0x4000..0xFFFF read-only. Banked cartridges reopen parts of it in
			// SwitchBIOSCartridge, and POKEY later reopens 0x4000..0x7FFF.
			this.memory.SetReadOnly( ROM_START, ROM_AMOUNT );

			// With a System element, the BIOS goes in first and biosEnabled stays true, so the
			// second call below reloads the BIOS rather than the cartridge. The cartridge is then
			// copied only when an INPTCTRL write clears biosEnabled. Without a System element, the
			// call below copies the cartridge straight away.
			if ( DOM.HasChild( this.programElem, "System" ) )
			{
				this.biosEnabled = true;

				if ( !SwitchBIOSCartridge() )
				{
					return false;
				}
			}

			// A null programROM, as used for the checkState copy in GetDataBlock, skips this call.
			if ( programROM != null && !SwitchBIOSCartridge() )
			{
				return false;
			}

			//=== Components ===
			this.cpu = new MOS6502( this );

			// The short-circuit && keeps HasAttribute from running when there is no Graphics
			// element.
			if ( ( DOM.GetChild( programElem, "Graphics" ) != null ) && DOM.HasAttribute( DOM.GetChild( programElem, "Graphics" ), "extended" ) )
			{
				this.maria2 = new MARIA_2( this );
			}
			else
			{
				this.maria = new MARIA( this );
			}

			this.tia = new TIA_7800( this );

			if ( DOM.HasChild( programElem, "Sound" ) && DOM.HasAttribute( DOM.GetChild( programElem, "Sound" ), "pokey" ) )
			{
				this.pokey = new POKEY_7800( this, POKEY_START, POKEY_AMOUNT );

				// POKEY starts at the same address as cartridge ROM, so its range must be made
				// writable again after the SetReadOnly above.
				this.memory.SetReadWrite( POKEY_START, POKEY_AMOUNT ); // Make writable.
			}

			this.pia = new PIA_6532( this );

			//=== Controllers ===
			this.controller = new Controller
			(
				DOM.GetChild( this.programElem, "Controller" )
			);

			return true;
		}

		/// <summary>
		/// Copies whichever image biosEnabled selects into memory: the embedded BIOS resource into
		/// 0xF000..0xFFFF, or the cartridge laid out by its Memory_Banking value. It then reads the
		/// optional SkipCycles setting. Called from Initialize and whenever an INPTCTRL write flips
		/// biosEnabled. Returns false only when loading the BIOS throws.
		/// </summary>
		private bool SwitchBIOSCartridge()
		{
			// 0xf000...0xffff:
			if ( this.biosEnabled )
			{
				try
				{
					// BIOS cartridge:
					var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( "Pantheon.Emulators.BIOS.Atari_7800.rom" );

					this.biosROM = new byte[stream.Length];
					stream.Read( this.biosROM, 0, ( int ) stream.Length );

					this.memory.WriteArray( ROM_SYSTEM_START, this.biosROM );
				}
				catch
				{
					// Any exception fails initialization, including the one raised when
					// GetManifestResourceStream finds no resource and returns null.
					return false;
				}
			}
			// 0x4000...0xffff:
			else if ( this.programROM != null )
			{
				// If ROM of game doesn't have 128-byte header, set A78_Header at 0.
				if ( ( this.programROM.Length % 16384 ) == 0 )
				{
					// Example: a 32768-byte image gives 32768 % 16384 = 0, so the offset becomes
					// 0; a 32896-byte image keeps the 128-byte offset.
					A78_HEADER = 0;
				}

				// An unknown or absent Memory_Banking value matches no case, so no cartridge bytes
				// are copied and banking stays 0.
				switch ( DOM.GetChildValue( this.programElem, "Memory_Banking" ) )
				{
					// PAL- and NTSC-games with 16KB ROM:
					case "1x16":
						// ROM_CARTRIDGE_START is set from ROM_START on every call, so it holds the
						// right address however often this case runs. 0x4000 + 0x8000 =
						// 0xC000 for a 16K image.
						this.ROM_CARTRIDGE_START = ROM_START + CARTRIDGE_32K;
						this.ROM_CARTRIDGE_AMOUNT = CARTRIDGE_16K;

						this.memory.WriteArray
						(
							this.ROM_CARTRIDGE_START,
							this.programROM,
							( int ) A78_HEADER,
							( int ) this.ROM_CARTRIDGE_AMOUNT
						);
						break;

					// PAL- and NTSC-games with 32KB ROM:
					case "1x32":
						// 0x4000 + 0x4000 = 0x8000, so a 32K image fills 0x8000..0xFFFF.
						this.ROM_CARTRIDGE_START = ROM_START + CARTRIDGE_16K;
						this.ROM_CARTRIDGE_AMOUNT = CARTRIDGE_32K;

						this.memory.WriteArray
						(
							this.ROM_CARTRIDGE_START,
							this.programROM,
							( int ) A78_HEADER,
							( int ) this.ROM_CARTRIDGE_AMOUNT
						);
						break;

					case "1x48":
						// The start is not reassigned here; with its initial 0x4000, the 48K image
						// fills 0x4000..0xFFFF.
						this.ROM_CARTRIDGE_AMOUNT = CARTRIDGE_48K;

						this.memory.WriteArray
						(
							this.ROM_CARTRIDGE_START,
							this.programROM,
							( int ) A78_HEADER,
							( int ) this.ROM_CARTRIDGE_AMOUNT
						);
						break;

					// SuperGame is a banked cartridge with 16K banks:
					case "SuperGame":
						// Initial layout: bank 0 at 0x8000, bank 6 at 0x4000, and bank 7 fixed at
						// 0xC000. Memory_Writing later replaces only the 0x8000 window.
						this.banking = BANKING_SUPERGAME;

						// Duplicate ROM: for cartridges which don't have all banks.
						if ( DOM.HasAttribute( DOM.GetChild( this.programElem, "Memory_Banking" ), "duplicate" ) )
						{
							// Appends a second copy of the first four 16K banks. Example: a
							// 65664-byte image (128-byte header plus four banks) grows by 65536.
							// Bank 4, at offset 128 + 4*16384 = 65664, is then a copy of bank 0,
							// and bank 7, at 114816, is a copy of bank 3.
							byte[] rom = new byte[this.programROM.Length + 4 * CARTRIDGE_16K];

							Array.Copy( this.programROM, rom, this.programROM.Length );

							Array.Copy( this.programROM, A78_HEADER, rom, this.programROM.Length, 4 * CARTRIDGE_16K );

							this.programROM = rom;
						}

						this.memory.WriteArray
						(
							ROM_START + CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + 7 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) A78_HEADER,
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							ROM_START,
							this.programROM,
							( int ) ( A78_HEADER + 6 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						// The whole 0x4000..0xFFFF range becomes writable, so a bank-select store
						// stays in memory, where Memory_Writing reads the value back.
						this.memory.SetReadWrite
						(
							ROM_START,
							ROM_AMOUNT
						);
						break;
					
					// SuperGame with the ninth 16K bank at lower memory:
					case "SuperGame8":
						// Same as SuperGame, except 0x4000 gets bank 8, the ninth 16K bank, at
						// offset header + 131072.
						this.banking = BANKING_SUPERGAME;

						this.memory.WriteArray
						(
							ROM_START + CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + 7 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) A78_HEADER,
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							ROM_START,
							this.programROM,
							( int ) ( A78_HEADER + 8 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.memory.SetReadWrite
						(
							ROM_START,
							ROM_AMOUNT
						);
						break;

					// SuperGame16 is a banked cartridge with 16K banks, switched banks shifted by one:
					case "SuperGame16":
						// Initial layout: bank 0 at 0x4000, bank 1 at 0x8000 and bank 8 at 0xC000.
						// Memory_Writing maps a selected value n to bank n + 1.
						this.banking = BANKING_SUPERGAME16;

						this.memory.WriteArray
						(
							ROM_START + CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + 8 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + 1 * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							ROM_START,
							this.programROM,
							( int ) A78_HEADER,
							( int ) CARTRIDGE_16K
						);

						this.memory.SetReadWrite
						(
							ROM_START,
							ROM_AMOUNT
						);
						break;

					// Activision: fixed 8K segments and a switchable 16K bank at 0xa000:
					case "Activision":
						// Initial layout from 8K blocks: block 13 at 0x4000, 12 at 0x6000, 15 at
						// 0x8000 and 14 at 0xE000, plus the first 16K at 0xA000. Only the eight
						// bytes 0xFF80..0xFF87 become writable, and Memory_Writing picks the bank
						// from the written address, not the value.
						this.banking = BANKING_ACTIVISION;

						this.memory.WriteArray
						(
							ROM_START,
							this.programROM,
							( int ) ( A78_HEADER + 13 * CARTRIDGE_8K ),
							( int ) CARTRIDGE_8K
						);

						this.memory.WriteArray
						(
							0x6000,
							this.programROM,
							( int ) ( A78_HEADER + 12 * CARTRIDGE_8K ),
							( int ) CARTRIDGE_8K
						);

						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + 15 * CARTRIDGE_8K ),
							( int ) CARTRIDGE_8K
						);

						this.memory.WriteArray
						(
							0xa000,
							this.programROM,
							( int ) A78_HEADER,
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							0xe000,
							this.programROM,
							( int ) ( A78_HEADER + 14 * CARTRIDGE_8K ),
							( int ) CARTRIDGE_8K
						);

						this.memory.SetReadWrite
						(
							0xff80,
							8
						);
						break;

					// PAL and NTSC games with 32KB + 2x16KB ROM Memory Banking:
					case "1x32x2x16":
						// The first 16K goes to 0x4000, and the 32K starting at offset header +
						// 32768 goes to 0x8000..0xFFFF. Only 0x8000 is reopened, for bank-select
						// writes.
						this.banking = BANKING_1x32x2x16;

						// Cartridge part of ROM (48K):
						this.memory.WriteArray
						(
							ROM_START,
							this.programROM,
							( int ) A78_HEADER,
							( int ) CARTRIDGE_16K
						);

						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) ( A78_HEADER + CARTRIDGE_32K ),
							( int ) CARTRIDGE_32K
						);

						// Bank select register at 0x8000:
						this.memory.SetReadWrite
						(
							CARTRIDGE_32K,
							1
						);
						break;
				}
			}

			// Optional per-game SkipCycles:
			if ( DOM.HasChild( this.programElem, "SkipCycles" ) )
			{
				XmlElement skipCyclesElem = DOM.GetChild( this.programElem, "SkipCycles" );

				// The element's value is the extra cycle count and its pc attribute the trigger
				// address; Run and Debug treat a pc of 0 as no SkipCycles.
				this.skipCycles = DOM.GetValueInt( skipCyclesElem );
				this.skipCyclesAt = DOM.GetAttributeInt( skipCyclesElem, "pc" );
			}

			return true;
		}

		///<inheritdoc/>
		public override double GetCurrentTimeMS()
		{
			if ( this.cpu == null )
			{
				return 0;
			}

			// 1792.08 cycles per millisecond is CPU_CLOCK / 1000. For example, 29868 cycles, one
			// frame, give about 16.67 ms; without a CPU the result is 0.
			return ( this.cpu.totalCyclesSpent / 1792.08 );
		}

		///<inheritdoc/>
		public override string GetRuntimeStatus()
		{
			// Total cycles run so far as text, or an empty string while no CPU exists.
			if ( this.cpu == null )
			{
				return "";
			}

			return ( this.cpu.totalCyclesSpent.ToString() );
		}

		///<inheritdoc/>
		public override List<Control> GetControls( int index )
		{
			return ( base.GetControls( index ) );
		}

		///<inheritdoc/>
		public override List<Option> GetOptions()
		{
			// The list order fixes the 1-based indexes used by the int overloads of OptionPressed
			// and OptionReleased.
			List<Option> options = new List<Option>();

			options.Add( this.reset );
			options.Add( this.select );
			options.Add( this.pause );
			options.Add( this.advancedDifficultyP0 );
			options.Add( this.advancedDifficultyP1 );

			return ( options );
		}

		///<inheritdoc/>
		public override void OptionPressed
		(
			Option option
		)
		{
			// IndexOf returns -1 for an option not in the list; adding 1 gives 0, which matches no
			// case.
			this.OptionPressed( this.GetOptions().IndexOf( option ) + 1 );
		}

		///<inheritdoc/>
		public override void OptionPressed
		(
			int index
		)
		{
			switch ( index )
			{
				case 1:
					this.reset.Pressed = true;
					break;

				case 2:
					this.select.Pressed = true;
					break;

				case 3:
					this.pause.Pressed = true;
					break;

				// Difficulty switches toggle on each press. OptionReleased has no case for them,
				// so releasing leaves them unchanged.
				case 4:
					this.advancedDifficultyP0.Enabled = !this.advancedDifficultyP0.Enabled;
					break;

				case 5:
					this.advancedDifficultyP1.Enabled = !this.advancedDifficultyP1.Enabled;
					break;
			}
		}

		///<inheritdoc/>
		public override void OptionReleased
		(
			Option option
		)
		{
			this.OptionReleased( this.GetOptions().IndexOf( option ) + 1 );
		}

		///<inheritdoc/>
		public override void OptionReleased
		(
			int index
		)
		{
			switch ( index )
			{
				case 1:
					this.reset.Pressed = false;
					break;

				case 2:
					this.select.Pressed = false;
					break;

				case 3:
					this.pause.Pressed = false;
					break;
			}
		}

		///<inheritdoc/>
		public override bool GetProgramCode
		(
			List<ProgramLine> programCode
		)
		{
			// BIOS routine:
			if ( this.biosEnabled )
			{
				// With the BIOS mapped, only the system ROM range is disassembled; otherwise the
				// full 64K map is.
				this.cpu.Disassemble( programCode, 0x1800, ROM_SYSTEM_AMOUNT, ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT );
			}
			else
			{
				// Cartridge routine:
				this.cpu.Disassemble( programCode, MEMORY_START, MEMORY_AMOUNT );
			}

			// Annotation passes then run over the same list: this device's INPTCTRL tags first,
			// then the active MARIA, the TIA, POKEY if present, and the PIA.
			this.Disassemble( programCode );

			if ( this.maria2 != null )
			{
				this.maria2.Disassemble( programCode );
			}
			else
			{
				this.maria.Disassemble( programCode );
			}

			this.tia.Disassemble( programCode );

			if ( this.pokey != null )
			{
				this.pokey.Disassemble( programCode );
			}

			this.pia.Disassemble( programCode );

			return ( true );
		}

		/// <summary>
		/// Appends "; INPTCTRL" to each line for which Text.FindHex, searching after " $", yields
		/// 0x0001, such as a store to $01.
		/// </summary>
		public void Disassemble
		(
			List<ProgramLine> programCode
		)
		{
			// Add comments for INPTCTRL writings:
			for ( int i = 0; i < programCode.Count; i++ )
			{
				ProgramLine pl = programCode[i];

				uint at = ( uint ) Text.FindHex( pl.Instruction, " $" );

				if ( at == INPTCTRL )
				{
					pl.Comment += "; INPTCTRL";
				}
			}
		}

		/// <summary>
		/// Reports dirty when the program counter leaves the preassembled code, or when the BIOS
		/// flag or active bank changed since the previous call. The previous values are updated on
		/// every call, so each change is reported once: a switch from bank 1 to bank 3 returns true
		/// once, then false until the next change.
		/// </summary>
		public override bool IsProgramCodeDirty()
		{
			bool isDirty = false;

			// If program counter leaves the preassembled code:
			if ( !this.cpu.Program_InsidePreassembledCode() )
			{
				isDirty = true;
			}

			// If BIOS enabled:
			if ( this.prevBiosEnabled != this.biosEnabled )
			{
				isDirty = true;
			}

			// If active bank changes:
			if ( this.activeBank != this.prevActiveBank )
			{
				isDirty = true;
			}

			this.prevBiosEnabled = this.biosEnabled;
			this.prevActiveBank = this.activeBank;

			return ( isDirty );
		}

		public override string GetDebugTitle()
		{
			// BIOS counts only while the program counter is in 0xF000..0xFFFF and the BIOS is
			// mapped. Banked cartridges add the active bank, as in "Cartridge: bank 3".
			if ( this.cpu.ProgramCounter() >= ROM_SYSTEM_START && this.biosEnabled )
			{
				return ( "BIOS" );
			}

			return ( "Cartridge" + ( this.banking != 0 ? ": bank " + this.activeBank : "" ) );
		}

		///<inheritdoc/>
		public override bool GetDataBlock
		(
			int index,
			List<DataValue> dataBlock,
			Snapshot snapshot
		)
		{
			// A snapshot makes this method compare live state against it. The checkState copy is
			// created once with no cartridge, reloaded from the snapshot on each call, and passed
			// to every GetStatus so differing values can be flagged. A null snapshot drops the
			// copy.
			if ( snapshot != null )
			{
				if ( this.checkState == null )
				{
					this.checkState = new Atari_7800( this.programElem );
					this.checkState.Initialize( (byte[])null );
				}

				this.checkState.SetSnapshot( snapshot );
			}
			else
			{
				this.checkState = null;
			}

			switch ( index )
			{
				case 0: // CPU
					return ( this.cpu.GetStatus( dataBlock, ( this.checkState != null ? this.checkState.cpu : null ) ) );

				case 1: // MARIA
					if ( this.maria2 == null )
					{
						return ( this.maria.GetStatus( dataBlock, ( this.checkState != null ? this.checkState.maria : null ) ) );
					}
					else
					{
						return ( this.maria2.GetStatus( dataBlock, ( this.checkState != null ? this.checkState.maria2 : null ) ) );
					}

				case 2: // Display List
					if ( this.maria2 == null )
					{
						return ( this.maria.GetDisplayList( dataBlock, ( this.checkState != null ? this.checkState.maria : null ) ) );
					}
					else
					{
						return ( this.maria2.GetDisplayList( dataBlock, ( this.checkState != null ? this.checkState.maria2 : null ) ) );
					}

				case 3: // RIOT/TIA
					// Both the PIA and TIA must fill dataBlock first. Entries 24..26 are then
					// overwritten with console lines, so dataBlock must hold at least 27 entries.
					// Status marks a value that differs from the snapshot copy.
					if ( this.pia.GetStatus( dataBlock, ( this.checkState != null ? this.checkState.memory : null ), ( this.checkState != null ? this.checkState.pia : null ) ) )
					{
						if ( this.tia.GetStatus( dataBlock, this.checkState != null ? this.checkState.memory : null, ( this.checkState != null ? this.checkState.tia : null ) ) )
						{
							dataBlock[24].Data = "Atari 7800";
							dataBlock[24].Status = true;

							dataBlock[25].Data = "Lock mode";
							dataBlock[25].Value = ( this.lockMode ? "On" : "Off" );
							dataBlock[25].Status = ( this.checkState != null && this.lockMode != this.checkState.lockMode );

							dataBlock[26].Data = "Upper memory";
							dataBlock[26].Value = ( this.biosEnabled ? "BIOS" : "Cartridge" );
							dataBlock[26].Status = ( this.checkState != null && this.biosEnabled != this.checkState.biosEnabled );

							return ( true );
						}
					}
					break;
			}

			return ( false );
		}

		///<inheritdoc/>
		public override string GetDataBlockTitle( int index )
		{
			switch ( index )
			{
				case 0:
					return ( "CPU - MOS6502" );

				case 1:
					return ( "MARIA" );

				case 2:
					return ( "Display List" );

				case 3:
					return ( "RIOT/TIA" );
			}

			// Indexes outside 0..3 have no title.
			return ( "" );
		}

		///<inheritdoc/>
		public override string GetDataBlockInfo( int index )
		{
			return ( "" );
		}

		/// <summary>
		/// Builds a text panel for the sound channels: a header line, a TEXT: line of event counts,
		/// a BAR: line of absolute last volumes, and a TEXT: line of buffered time. Returns null
		/// when there is no sound object.
		/// </summary>
		public override string GetStatus()
		{
			if ( this.sound == null )
			{
				return null;
			}

			string text = "";

			text += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";

			// Number of events:
			text += "TEXT:";

			for ( int i = 0; i < this.sound.channel.Count; i++ )
			{
				text += this.sound.channel[i].GetEventCount().ToString() + "\t";
			}

			// Volume indicators:
			text += "\nBAR:";

			for ( int i = 0; i < this.sound.channel.Count; i++ )
			{
				text += Math.Abs( this.sound.channel[i].lastChangedVolume ).ToString( System.Globalization.CultureInfo.InvariantCulture ) + "\t";
			}

			text += "\nTEXT:";

			// Time buffered:
			double base_t = this.sound.channel[0].playedTime;

			// Buffered time is measured from the channel with the least playedTime, starting from
			// channel 0, so at least one channel must exist. Example: 1200.5 and 1195.2 give a
			// base of 1195.2 and print "005" and "000".
			for ( int i = 1; i < this.sound.channel.Count; i++ )
			{
				if ( this.sound.channel[i].playedTime < base_t )
				{
					base_t = this.sound.channel[i].playedTime;
				}
			}

			for ( int i = 0; i < this.sound.channel.Count; i++ )
			{
				text += ( ( int ) ( this.sound.channel[i].playedTime - base_t ) ).ToString( "D3" ) + "\t";
			}

			return ( text );
		}

		public override bool CheckSnapshot
		(
			byte deviceID,
			byte release
		)
		{
			// Accepts only snapshots whose first two bytes match this device's id and release.
			return ( deviceID == DEVICE_ID && release == RELEASE );
		}

		///<inheritdoc/>
		public override bool GetSnapshot( Snapshot snapshot )
		{
			// The write order here must match SetSnapshot exactly: id, release, the three flags,
			// activeBank, then CPU, active MARIA, TIA, POKEY if present, PIA, memory, display and
			// sound. The && chain stops at the first component that fails, and the snapshot is
			// closed either way.
			bool succeeded = false;

			snapshot.Write( ( byte ) DEVICE_ID );
			snapshot.Write( ( byte ) RELEASE );

			snapshot.Write( this.lockMode );

			snapshot.Write( this.biosEnabled );
			snapshot.Write( this.tiaVideoEnabled );

			snapshot.Write( this.activeBank );

			if ( this.cpu.GetSnapshot( snapshot ) )
			{
				if
				(
					( this.maria2 != null ? this.maria2.GetSnapshot( snapshot ) : this.maria.GetSnapshot( snapshot ) ) &&
					this.tia.GetSnapshot( snapshot )
				)
				{
					if ( ( this.pokey == null || this.pokey.GetSnapshot( snapshot ) ) )
					{
						if
						(
							this.pia.GetSnapshot( snapshot ) &&
							this.memory.GetSnapshot( snapshot ) &&
							this.display.GetSnapshot( snapshot ) &&
							this.sound.GetSnapshot( snapshot )
						)
						{
							succeeded = true;
						}
					}
				}
			}

			snapshot.Close();

			return ( succeeded );
		}

		///<inheritdoc/>
		public override bool SetSnapshot( Snapshot snapshot )
		{
			bool succeeded = false;

			// Skips the id and release bytes that CheckSnapshot compares. Whether POKEY data is
			// read depends on this instance having a POKEY, so saver and loader must agree on it.
			snapshot.ReadByte();
			snapshot.ReadByte();

			this.lockMode = snapshot.ReadBoolean();

			this.biosEnabled = snapshot.ReadBoolean();
			this.tiaVideoEnabled = snapshot.ReadBoolean();

			// Only the bank number is restored; unlike a bank switch in Memory_Writing, no ROM is
			// copied here.
			this.activeBank = snapshot.ReadInt();

			if ( this.cpu.SetSnapshot( snapshot ) )
			{
				if
				(
					( this.maria2 != null ? this.maria2.SetSnapshot( snapshot ) : this.maria.SetSnapshot( snapshot ) ) &&
					tia.SetSnapshot( snapshot )
				)
				{
					if ( ( this.pokey == null || this.pokey.SetSnapshot( snapshot ) ) )
					{
						if
						(
							this.pia.SetSnapshot( snapshot ) &&
							this.memory.SetSnapshot( snapshot ) &&
							this.display.SetSnapshot( snapshot ) &&
							this.sound.SetSnapshot( snapshot )
						)
						{
							succeeded = true;
						}
					}
				}
			}

			snapshot.Close();

			return ( succeeded );
		}

		///<inheritdoc/>
		public override void Memory_Reading
		(
			uint location
		)
		{
			// POKEY:
			if ( location >= POKEY_START ) 
			{
				// Reads from 0x4000 up go only to POKEY and are dropped when there is none. Below
				// that, the active MARIA, TIA and PIA all receive the address.
				if ( this.pokey != null ) 
				{
					this.pokey.Memory_Reading( location );
				}
			}

			// MARIA, TIA, PIA/6532:
			else
			{
				if ( this.maria2 != null )
				{
					this.maria2.Memory_Reading( location );
				}
				else
				{
					this.maria.Memory_Reading( location );
				}
			
				this.tia.Memory_Reading( location );
				this.pia.Memory_Reading( location );
			}
		}

		///<inheritdoc/>
		public override void Memory_Writing
		(
			uint location
		)
		{
			// MARIA, TIA, PIA/6532:
			if ( location < POKEY_START )
			{
				// INPTCTRL decoding, skipped once lockMode is set; the value is taken from memory
				// at the address. Example: writing 0x07 sets lock mode, enables MARIA, clears
				// biosEnabled because bit 2 is set, and leaves TIA video off. Since the BIOS flag
				// changed, SwitchBIOSCartridge then recopies the cartridge image.
				if ( location == INPTCTRL && !this.lockMode )
				{
					byte valueWritten = this.memory.ReadByte( location );

					bool prevBiosEnabled = this.biosEnabled;

					this.lockMode = BitLogic.IsSet( 0x01, valueWritten ); // Only enabled when locking is on.

					if ( this.maria2 != null )
					{
						this.maria2.enabled = BitLogic.IsSet( 0x02, valueWritten );
					}
					else
					{
						this.maria.enabled = BitLogic.IsSet( 0x02, valueWritten );
					}

					this.biosEnabled = !BitLogic.IsSet( 0x04, valueWritten );
					this.tiaVideoEnabled = BitLogic.IsSet( 0x08, valueWritten );

					// Recopying only on a change avoids reloading ROM when repeated writes keep
					// bit 2 the same.
					if ( prevBiosEnabled != this.biosEnabled )
					{
						this.SwitchBIOSCartridge();
					}
				}

				if ( this.maria2 != null )
				{
					this.maria2.Memory_Writing( location );
				}
				else
				{
					this.maria.Memory_Writing( location );
				}
				
				this.tia.Memory_Writing( location );
				this.pia.Memory_Writing( location );
			}
			
			// POKEY:
			else
			{
				if ( this.pokey != null ) 
				{
					this.pokey.Memory_Writing( location );
				}
			}

			// Banking:
			if ( this.banking > 0 )
			{
				// SuperGame: switch the 16K bank at 0x8000:
				if ( this.banking == BANKING_SUPERGAME )
				{
					// Any write in 0x8000..0xBFFF selects a bank from its low three bits. Example:
					// writing 5 with a 128-byte header copies offset 128 + 5*16384 = 82048 into
					// 0x8000.
					if ( location >= CARTRIDGE_32K && location < ROM_START + CARTRIDGE_32K )
					{
						int bank = this.memory.ReadByte( location ) & 0x07;

						this.memory.WriteArray
						(
							( uint ) CARTRIDGE_32K,
							this.programROM,
							( int ) ( this.A78_HEADER + bank * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.activeBank = bank;
					}
				}

				// SuperGame16:
				if ( this.banking == BANKING_SUPERGAME16 )
				{
					// Same window, but value n loads bank n + 1. For example, writing 0 puts bank
					// 1 at 0x8000 while activeBank records 0.
					if ( location >= CARTRIDGE_32K && location < ROM_START + CARTRIDGE_32K )
					{
						int bank = this.memory.ReadByte( location ) & 0x07;

						// 16K bank (bank + 1) at 0x8000:
						this.memory.WriteArray
						(
							CARTRIDGE_32K,
							this.programROM,
							( int ) ( this.A78_HEADER + ( bank + 1 ) * CARTRIDGE_16K ),
							( int ) CARTRIDGE_16K
						);

						this.activeBank = bank;
					}
				}

				// Activision BlackBird:
				if ( this.banking == BANKING_ACTIVISION )
				{
					// The address picks the bank: a write to 0xFF83 gives 0xFF83 & 0x07 = 3 and
					// copies offset header + 3*0x4000 to 0xA000.
					if ( location >= 0xff80 )
					{
						// Select 16K bank at 0xa000:
						int bank = ( int ) location & 0x07;

						if ( this.activeBank != bank ) // Prevent unnecessary writings.
						{
							this.memory.WriteArray( 0xa000, this.programROM, ( int ) ( this.A78_HEADER + bank * 0x4000 ), 0x4000 );

							this.activeBank = bank;
						}
					}
				}

				// PAL & NTSC 32KB + 2 x 16KB ROM Memory Banking
				if ( this.banking == BANKING_1x32x2x16 )
				{
					// The value stored at 0x8000 is one more than the bank index. For example,
					// writing 2 copies bank 1, at offset header + 0x4000, to 0x4000.
					if ( location == CARTRIDGE_32K )
					{
						// Select 16K bank at 0x4000:
						int bank = this.memory.ReadByte( location ) - 1;

						this.memory.WriteArray( ROM_START, this.programROM, ( int ) ( this.A78_HEADER + bank * 0x4000 ), ( int ) 0x4000 );

						this.activeBank = bank;
					}
				}
			}
		}

		/// <summary>
		/// Delegates to whichever MARIA variant is active.
		/// </summary>
		public bool LightGunSensorSeesLight()
		{
			if ( this.maria2 == null )
			{
				return ( this.maria.LightGunSensorSeesLight() );
			}
			else
			{
				return ( this.maria2.LightGunSensorSeesLight() );
			}
		}

		///<inheritdoc/>
		public override void Update()
		{
			if ( this.maria2 != null )
			{
				this.maria2.Update();
			}
			else
			{
				this.maria.Update();
			}
		}

        ///<inheritdoc/>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            // One frame: 29868 cycles.
            int cyclesToRun = CPU_CYCLES_PER_FRAME;

            // cpu.cyclesSpent holds the cycles of the latest CPU step. After any SkipCycles bonus,
            // it is charged against the frame budget and passed on, doubled to MARIA and unchanged
            // to the PIA. The last step may take the budget below zero, and each call starts again
            // from the full 29868.
            while (cyclesToRun > 0)
            {
                // Run MOS 6502. Handles memory reading/writing (event based).
                if (!this.cpu.Run())
                {
                    // A CPU failure ends the frame at once, skipping MARIA and the PIA for that
                    // step.
                    return false;
                }

				// Execute SkipCycles if set:
				if ( this.skipCyclesAt != 0 && this.skipCyclesAt == this.cpu.ProgramCounter() )
				{
					// The bonus is added each time a step ends at the configured PC, so it also
					// advances MARIA and the PIA and shortens the frame. For example, skipCycles
					// 100 with a 3-cycle step charges 103 and gives MARIA 206.
					this.cpu.cyclesSpent += skipCycles;
				}

                cyclesToRun -= this.cpu.cyclesSpent;

                // Run MARIA with 2x cycles of MOS6502/6507:
                if ( this.maria2 != null )
                {
                    this.maria2.Run( this.cpu.cyclesSpent * 2 );
                }
                else
                {
                    this.maria.Run( this.cpu.cyclesSpent * 2 );
                }
                
                // Run RIOT (timer, registers, ports).
                this.pia.Run( ( int ) this.cpu.cyclesSpent );
            }

            return true;
		}

		///<inheritdoc/>
		public override bool Debug
		(
			Debugger debugger
		)
		{
			// The same frame loop as Run follows, with a breakpoint check after each step.
			if ( !base.Debug( debugger ) )
			{
				return false;
			}

			// One frame: 29868 cycles.
			int cyclesToRun = CPU_CYCLES_PER_FRAME;

			while ( cyclesToRun > 0 )
			{
				// Run MOS 6502. Handles memory reading/writing (event based).
				if ( !this.cpu.Run() )
				{
					return false;
				}

				// Execute SkipCycles if set:
				if ( this.skipCyclesAt != 0 && this.skipCyclesAt == this.cpu.ProgramCounter() )
				{
					this.cpu.cyclesSpent += skipCycles;
				}

				cyclesToRun -= this.cpu.cyclesSpent;

				// Run MARIA with 2x cycles of MOS6502/6507:
				if ( this.maria2 != null )
				{
					this.maria2.Run( this.cpu.cyclesSpent * 2 );
				}
				else
				{
					this.maria.Run( this.cpu.cyclesSpent * 2 );
				}

				// Run RIOT (timer, registers, ports).
				this.pia.Run( this.cpu.cyclesSpent );

				// Break checks (0x20 = running, 0x00 = stopped):
				if ( this.cpu.state == 0x20 && this.cpu.pendingState == 0x00 )
				{
					// Breaks are checked only when the CPU is running with a stop pending, or not
					// running with a run pending. A true CheckBreak ends the frame early, but the
					// method still returns true.
					if ( debugger.CheckBreak() )
					{
						break;
					}
				}
				else if ( this.cpu.state != 0x20 && this.cpu.pendingState == 0x20 )
				{
					if ( debugger.CheckBreak() )
					{
						break;
					}
				}
			}

			return true;
		}

		///<inheritdoc/>
		public override bool Terminate()
		{
			// Adds nothing to the base shutdown beyond passing on its result.
			if ( !base.Terminate() )
			{
				return false;
			}

			return true;
		}
	}
}
