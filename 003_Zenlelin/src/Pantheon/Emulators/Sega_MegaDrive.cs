/*
 * Emulates a console with a 68000 main CPU and a Z80 sound CPU that share a 16 MB main address
 * space with a video chip, two sound chips, controller ports and optional battery RAM. Initialize
 * loads the BIOS resource, normalizes the cartridge image, applies per-game XML settings and then
 * builds the CPUs and chips, so every other method depends on it having run. Memory_Reading fills
 * the touched cell with the register value a read should see, and Memory_Writing reads the byte
 * already stored and acts on it. The z80running flag decides whether an address in those hooks
 * belongs to the Z80 space or the main space. Run and Debug step the 68000 one instruction at a
 * time and turn its cycles into master-clock cycles, which pay for Z80, video and sound time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators {
	/// <summary>
	/// The hooks, Run and the snapshot methods all share the fields below, and GetSnapshot writes
	/// the state that must survive a save in a fixed order.
	/// </summary>
	public class Sega_MegaDrive : Device {
		private const byte DEVICE_ID = 0x0f;
		private const byte RELEASE = 1;

		/// <summary>
		/// Each master clock divided by its frame rate gives the per-frame counts below: 53762400 /
		/// 60 = 896040 and 53352000 / 50 = 1067040.
		/// </summary>
		private const int MASTER_CLOCK_NTSC = 53762400;
		private const int MASTER_CLOCK_PAL = 53352000;

		private const int CYCLES_PER_FRAME_NTSC = 896040;
		private const int CYCLES_PER_FRAME_PAL = 1067040;

		/// <summary>
		/// Initialize divides the 68000 clock for the region by 1000 to get CPU_CLOCK_PER_MS.
		/// </summary>
		private const int CPU_CLOCK_NTSC = 7680342;
		private const int CPU_CLOCK_PAL = 7621714;

		/// <summary>
		/// Cycles per millisecond used by GetCurrentTimeMS. It stays 0 until Initialize sets it.
		/// </summary>
		private double CPU_CLOCK_PER_MS;

		private const int Z80_CPU_CLOCK_NTSC = 3584160;
		private const int Z80_CPU_CLOCK_PAL = 3556800;

		/// <summary>
		/// Run counts both CPUs in master-clock cycles: each 68000 cycle costs 7 and each Z80 cycle
		/// costs 15. The x2 value is what a stalled Z80 uses up on each loop pass.
		/// </summary>
		private const int CPU_CLOCK_DIVIDER = 7;
		private const int Z80_CLOCK_DIVIDER = 15;
		private const int Z80_CLOCK_DIVIDERx2 = 30;

		private const uint MEMORY_START = 0x000000;
		/// <summary>
		/// The amount covers the whole 24-bit address range, 16 MB.
		/// </summary>
		private const uint MEMORY_AMOUNT = 0x1000000;

		private const uint ROM_SYSTEM_START	= 0x000000;
		private const uint ROM_SYSTEM_AMOUNT = 0x0000800;

		/// <summary>
		/// The BIOS and cartridge images both start at 0, so only one of them is mapped at a time,
		/// and cartridgeEnabled chooses which.
		/// </summary>
		private const uint ROM_CARTRIDGE_START	= 0x000000;
		private const uint ROM_CARTRIDGE_AMOUNT = 0x0400000;

		private const uint READ_WRITE_START	 = 0xA00000;
		private const uint READ_WRITE_AMOUNT = 0x0600000;

		public const uint RAM_START	 = 0xFF0000;
		public const uint RAM_AMOUNT = 0x0010000;

		/// <summary>
		/// Addresses from 0xE00000 up to RAM_START act as copies of the 64 KB work RAM, picked by
		/// the low 16 bits of the address.
		/// </summary>
		public const uint RAM_MIRRORS_START = 0xE00000;
		public const uint RAM_MIRRORS_END = 0xFF0000;

		private const uint Z80_MEMORY_START = 0xA00000;
		private const uint Z80_MEMORY_END = 0xA10000;
		/// <summary>
		/// The Z80 has its own 64 KB space. Its bottom 8 KB is RAM, which the 68000 sees at
		/// 0xA00000. A 32 KB window from 0x8000 maps into main memory at z80BankStart.
		/// </summary>
		private const uint Z80_MEMORY_AMOUNT = 0x0010000;
		private const uint Z80_RAM_AMOUNT = 0x2000;
		private const uint Z80_BANK_AREA = 0x8000;

		/// <summary>
		/// Each register has an even and an odd address. The names ending in an underscore are the
		/// even ones, and the hooks treat both addresses alike.
		/// </summary>
		private const uint VERSION_REGISTER_ = 0xA10000;
		private const uint VERSION_REGISTER = 0xA10001;

		private const uint CONTROLLER_1_DATA_ = 0xA10002;
		private const uint CONTROLLER_1_DATA = 0xA10003;
		private const uint CONTROLLER_2_DATA_ = 0xA10004;
		private const uint CONTROLLER_2_DATA = 0xA10005;
		private const uint EXPANSION_PORT_DATA_ = 0xA10006;
		private const uint EXPANSION_PORT_DATA = 0xA10007;

		private const uint CONTROLLER_1_CONTROL_ = 0xA10008;
		private const uint CONTROLLER_1_CONTROL  = 0xA10009;
		private const uint CONTROLLER_2_CONTROL_ = 0xA1000a;
		private const uint CONTROLLER_2_CONTROL  = 0xA1000b;
		private const uint EXPANSION_PORT_CONTROL_ = 0xA1000c;
		private const uint EXPANSION_PORT_CONTROL = 0xA1000d;
		/// <summary>
		/// Reads of controller 1's control register return this value. Initialize may set it from
		/// XML.
		/// </summary>
		private byte CONTROLLER_1_CONTROL_VALUE = 0x00;
		/// <summary>
		/// When this is set, reads of controller 2's control register leave the cell as it is
		/// instead of returning 0.
		/// </summary>
		private bool CONTROLLER_2_OPEN_PORT = false;

		private const uint TMSS_REGISTER = 0xA14000;

		private const uint CARTRIDGE_CONTROL = 0xA14101;

		private const uint Z80_BUS_REQUEST = 0xA11100;
		private const uint Z80_RESET_REQUEST = 0xA11200;
		private bool overseas = true;
		private bool pal = false;
		private bool cartridgeEnabled = false;
		/// <summary>
		/// The bus starts out requested, so the Z80 stays idle until the 68000 writes 0 to
		/// Z80_BUS_REQUEST.
		/// </summary>
		private bool z80busRequested = true;
		private bool z80resetRequested = false;

		private const uint YM2612_0 = 0xA04000;
		private const uint YM2612_1 = 0xA04001;
		private const uint YM2612_2 = 0xA04002;
		private const uint YM2612_3 = 0xA04003;
		private const uint BANK_REGISTER = 0xA06000;

		private const uint VDP_DATA_0 = 0xC00000;
		private const uint VDP_DATA_1 = 0xC00001;
		private const uint VDP_DATA_2 = 0xC00002;
		private const uint VDP_DATA_3 = 0xC00003;
		private const uint VDP_CONTROL_0 = 0xC00004;
		private const uint VDP_CONTROL_1 = 0xC00005;
		private const uint VDP_CONTROL_2 = 0xC00006;
		private const uint VDP_CONTROL_3 = 0xC00007;
		private const uint VDP_HV_COUNTER_0	= 0xC00008;
		private const uint VDP_HV_COUNTER_1	= 0xC0000a;
		private const uint VDP_HV_COUNTER_2	= 0xC0000c;
		private const uint VDP_HV_COUNTER_3 = 0xC0000e;

		private const uint PSG_DATA_0	 = 0xC00011;
		private const uint PSG_DATA_1 = 0xC00013;
		private const uint PSG_DATA_2 = 0xC00015;
		private const uint PSG_DATA_3 = 0xC00017;

		/// <summary>
		/// Z80-side addresses of the same chips, used while z80running is true.
		/// </summary>
		private const uint Z80_YM2612_0 = 0x004000;
		private const uint Z80_YM2612_1 = 0x004001;
		private const uint Z80_YM2612_2 = 0x004002;
		private const uint Z80_YM2612_3 = 0x004003;
		private const uint Z80_BANK_REGISTER = 0x006000;
		private const uint Z80_PSG_DATA	 = 0x007f11;

		/// <summary>
		/// The Z80 I/O port that Port_Write handles.
		/// </summary>
		private const byte PORT_PSG = 0x7f;

		public SMD_VDP vdp;
		public SN76489 sn76489;
		public YM2612 ym2612;

		public Memory z80memory;
		private bool z80running;
		/// <summary>
		/// Master-clock balance between the two CPUs. A positive value means the Z80 is behind and
		/// must run.
		/// </summary>
		private int z80Cycles = 0;
		/// <summary>
		/// The next bit of z80BankStart that a bank register write fills. It cycles from 15 up to
		/// 23.
		/// </summary>
		private int z80BankBit = 15;
		private uint z80BankStart = 0;
		private bool prevZ80busRequested = true;
		private bool prevZ80resetRequested;
		/// <summary>
		/// A value of 0 gives the plain bus request status and -1 always reports the bus as
		/// granted. Any other value is a delay, in 68000 cycles, before a request reads as granted.
		/// </summary>
		private int z80busRequestFix;
		private bool z80busRequestWordWrite;
		/// <summary>
		/// The 68000 cycle count at the last write to Z80_BUS_REQUEST.
		/// </summary>
		private long z80busRequestedAt;
		private bool z80busRequestedFix;
		private bool z80busResetFix;

		private bool soundQuietOnReset;
		private bool soundResetOnReset;

		/// <summary>
		/// Backing store for battery RAM, null unless the XML has an SRAM element. Main memory
		/// addresses from sramStart up to sramStart + sramAmount are sent here.
		/// </summary>
		private Memory sram;
		private uint sramStart;
		private uint sramAmount;
		private bool sramInverse;
		private bool sramWarning = true;

		/// <summary>
		/// The last bytes the 68000 wrote to the controller data registers. Reads echo bits 6 and
		/// 7, and bit 6 chooses which buttons are reported.
		/// </summary>
		private byte output_CONTROL_1;
		private byte output_CONTROL_2;
		/// <summary>
		/// These count falling edges of bit 6 on controller data writes. The count starts over when
		/// more than 8192 68000 cycles pass between writes.
		/// </summary>
		private bool controller1StatusTH;
		private int controller1StatusStep;
		private long controller1StatusCycle;
		private bool controller2StatusTH;
		private int controller2StatusStep;
		private long controller2StatusCycle;

		/// <summary>
		/// A second instance that GetDataBlock builds on demand to hold a snapshot for comparison.
		/// </summary>
		private Sega_MegaDrive checkState;

		public Option startBtn;

		private bool prevCartridgeEnabled;

		/// <summary>
		/// Counts write-hook calls on a VDP port until they add up to the 68000's current operation
		/// size.
		/// </summary>
		private int dataSize;

		public Sega_MegaDrive(XmlElement programElem) : base(programElem) {
			// Uses a 60 Hz frame time until Initialize picks PAL or NTSC.
			FRAME_TIME_MS = 1000.0 / 60;
			startBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start button");
		}

		public override bool Initialize(byte[] programROM) {
			if(!base.Initialize(programROM))
				return false;

			// Everything below 0xA00000 is read-only to the CPU and everything above is
			// read-write. All of memory starts as 0xFF except work RAM, which starts as 0.
			memory = new Memory(this, MEMORY_AMOUNT, false);
			memory.SetReadOnly(MEMORY_START, READ_WRITE_START);
			memory.SetReadWrite(READ_WRITE_START, READ_WRITE_AMOUNT);
			memory.SetAt(MEMORY_START, MEMORY_AMOUNT, 0xFF);
			memory.SetAt(RAM_START, RAM_AMOUNT, 0x00);
			//Control ports default setting
			memory.SetAt(CONTROLLER_1_CONTROL_, 6, 0x00);

			try {
				// The BIOS comes from an embedded resource, and any failure to load it makes
				// Initialize return false.
				System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Sega_MegaDrive.rom");
				biosROM = new byte[stream.Length];
				stream.Read(biosROM, 0, (int) stream.Length);
				memory.WriteArray(ROM_SYSTEM_START, biosROM);
			}
			catch {
				return false;
			}

			// A size that leaves exactly 512 bytes over a whole number of 16 KB blocks marks an
			// interleaved image with a header. The header is dropped, and in each block the second
			// 8 KB half supplies the even bytes and the first half the odd bytes. For the first
			// block, tmp[0] = programROM[512 + 8192] and tmp[1] = programROM[512].
			if(programROM != null && programROM.Length % (16 * 1024) == 512) {
				byte[] tmp = new byte[programROM.Length - 512];
				int i = 512;
				int disp = 0;
				for(; i < programROM.Length; i += 16 * 1024) {
					for(int j = 0; j < 8 * 1024; j++) {
						tmp[disp++] = programROM[i + 8 * 1024 + j];
						tmp[disp++] = programROM[i + j];
					}
				}
				programROM = tmp;
				this.programROM = programROM;
			}

			// With a null ROM, as when GetDataBlock builds its comparison device, all region and
			// ROM settings are skipped. That leaves NTSC timing and the overseas flag set.
			if(programROM != null) {
				// The region code at offset 0x1f0 of the header is checked here. 'E' or '8'
				// there selects PAL timing. The settings below can override the result either way.
				if(programROM[0x01f0] != 0x55 && programROM[0x01f1] != 0x55 && programROM[0x01f2] != 0x55) {
					// This check only runs when none of the three bytes from 0x1f0 to 0x1f2 is
					// 0x55.
					if(programROM[0x01f0] == 'E')
						pal = true;
					else if(programROM[0x01f0] == '8')
						pal = true;
				}

				// Later checks win, so an NTSC element overrides both the header and a PAL
				// element.
				if(DOM.HasChild(programElem, "PAL"))
					pal = true;
				if(DOM.HasChild(programElem, "NTSC"))
					pal = false;
				if(DOM.HasChild(programElem, "Japan"))
					overseas = false;
				if(DOM.HasChild(programElem, "CONTROLLER_1_CONTROL")) {
					CONTROLLER_1_CONTROL_VALUE = (byte) DOM.GetChildValueInt(programElem, "CONTROLLER_1_CONTROL");
				}
				if(DOM.HasChild(programElem, "CONTROLLER_2_OPEN_PORT")) {
					CONTROLLER_2_OPEN_PORT = true;
				}

				/****
				 * Rom fixes
				 ****/
				for(int i = 0; DOM.GetChild(programElem, "Fix", i) != null; i++) {
					// Each Fix element either patches bytes or crops the image. A patch value is a
					// string of hex digit pairs written from the address onward: address 0x100
					// with "4E71" writes 0x4E at 0x100 and 0x71 at 0x101. Addresses past the end
					// of the image go straight into main memory instead.
					XmlElement elem = DOM.GetChild(programElem, "Fix", i);

					if(DOM.HasAttribute(elem, "address")) {
						uint addr = (uint) DOM.GetAttributeInt(elem, "address");
						string value = DOM.GetValue(elem);

						for(int j = 0; j < value.Length; j += 2) {
							int val = Convert.ToInt32("0x" + value.Substring(j, 2), 16);
							if(addr >= this.programROM.Length)
								memory.WriteByte(addr, (byte) val);
							else
								this.programROM[addr] = (byte) val;
							addr++;
						}
					}
					// Cropping keeps length bytes from start and replaces the image, so any later
					// Fix elements see the cropped image.
					if(DOM.HasAttribute(elem, "start")) {
						uint start = (uint) DOM.GetAttributeInt(elem, "start");
						uint length = (uint) DOM.GetAttributeInt(elem, "length");

						byte[] tmp = new byte[length];
						for(int j = 0; j < length; j++)
							tmp[j] = programROM[start + j];
						programROM = tmp;
						this.programROM = programROM;
					}
				}

				// Repeats the image to fill 4 MB, so a 1 MB image appears 4 times. The repeat
				// count comes from integer division, so any part of the 4 MB that no whole copy
				// fills stays zero.
				if(DOM.HasChild(programElem, "Overdump")) {
					byte[] tmp = new byte[ROM_CARTRIDGE_AMOUNT];
					for(int i = 0; i < programROM.Length; i++)
						for(int j = 0; j < ROM_CARTRIDGE_AMOUNT / programROM.Length; j++)
							tmp[j * programROM.Length + i] = programROM[i];
					programROM = tmp;
					this.programROM = programROM;
				}

				// Maps the cartridge at address 0 at once and marks it enabled, so the 68000
				// starts in the game rather than the BIOS.
				if(DOM.HasChild(programElem, "NoBIOS")) {
					memory.WriteArray(ROM_SYSTEM_START, programROM);
					cartridgeEnabled = true;
				}
			}

			/******
			*M68K
			******/
			if(pal) {
				// The frame time follows the region. For NTSC, CPU_CLOCK_PER_MS is 7680342 / 1000
				// = 7680.342 cycles per ms.
				FRAME_TIME_MS = 1000.0 / 50;
				CPU_CLOCK_PER_MS = CPU_CLOCK_PAL / 1000.0;
			} else {
				FRAME_TIME_MS = 1000.0 / 60;
				CPU_CLOCK_PER_MS = CPU_CLOCK_NTSC / 1000.0;
			}

			cpu = new M68000(this);

			// Z80 RAM is zeroed in both places: in its own space and in the 0xA00000 window of
			// main memory that mirrors it.
			z80memory = new Memory(this, Z80_MEMORY_AMOUNT, true);
			z80memory.SetReadWrite(MEMORY_START, Z80_MEMORY_AMOUNT);

			memory.SetAt(Z80_MEMORY_START, Z80_MEMORY_AMOUNT, 0x00);
			z80memory.SetAt(MEMORY_START, Z80_MEMORY_AMOUNT, 0x00);
			cpu2 = new ZilogZ80(this, 1, z80memory);

			// The size is in KB, so size 8 gives 8192 bytes. The range is made writable in main
			// memory so that cartridge-area writes reach the write hook. With inject, the initial
			// contents are copied from the ROM at sramStart; otherwise they start as zeros.
			if(DOM.HasChild(programElem, "SRAM")) {
				XmlElement sramElem = DOM.GetChild(programElem, "SRAM");
				sramStart = (uint) DOM.GetAttributeInt(sramElem, "start");
				sramAmount = (uint) DOM.GetAttributeInt(sramElem, "size") * 1024;
				sramInverse = DOM.HasAttribute(sramElem, "inverse");
				sram = new Memory(this, sramAmount, false);

				if(DOM.HasAttribute(sramElem, "inject")) {
					if(programROM != null) {
						for(uint i = 0; i < sramAmount; i++)
							sram.cell[i] = this.programROM[sramStart + i];
					}
				} else
					sram.SetAt(MEMORY_START, sramAmount, 0x00);

				memory.SetReadWrite(sramStart, sramAmount);
			}

			// The element's value becomes z80busRequestFix. A wordWrite attribute makes the status
			// read store a word instead of a byte.
			if(DOM.HasChild(programElem, "BusRequestFix")) {
				z80busRequestFix = DOM.GetValueInt(DOM.GetChild(programElem, "BusRequestFix"));
				if(DOM.HasAttribute(DOM.GetChild(programElem, "BusRequestFix"), "wordWrite"))
					z80busRequestWordWrite = true;
			}

			if(DOM.HasChild(programElem, "BusResetFix"))
				z80busResetFix = true;
			if(DOM.HasChild(programElem, "BusRequestedFix"))
				z80busRequestedFix = true;
			if(DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "quietOnReset"))
				soundQuietOnReset = true;
			if(DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "resetOnReset"))
				soundResetOnReset = true;

			// CPU timing tweaks from XML are pushed into the cores. MOVELBugFix is static, so it
			// applies to every M68000 instance, and this line sets it on each call, clearing it
			// when the element is absent.
			if(DOM.HasChild(programElem, "IRQCyclesFix"))
				((M68000) cpu).IRQ_CYCLES = DOM.GetChildValueInt(programElem, "IRQCyclesFix");
			if(DOM.HasChild(programElem, "MOVEAddCycles"))
				((M68000) cpu).MOVEAddCycles = DOM.GetValueInt(DOM.GetChild(programElem, "MOVEAddCycles"));
			if(DOM.HasChild(programElem, "FixedCycles"))
				((M68000) cpu).FixedCycles = true;
			if(DOM.HasChild(programElem, "TASBugFix"))
				((M68000) cpu).TASBugFix = true;
			M68000.MOVELBugFix = DOM.HasChild(programElem, "MOVELBugFix");

			if(DOM.HasChild(programElem, "SBC16OverflowFix"))
				((ZilogZ80) cpu2).sbc16OverflowFix = true;

			/*******
			 *SMD - VDP
			 *******/
			vdp = new SMD_VDP(this, pal);
			// The PSG runs at the Z80 clock and the FM chip at the 68000 clock for the region.
			sn76489 = new SN76489(this, pal ? Z80_CPU_CLOCK_PAL : Z80_CPU_CLOCK_NTSC, 0, 3, 15);
			sn76489.volumeFactor = 0.25f;

			/******
			*YM2612
			******/
			ym2612 = new YM2612(this, pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, sound);

			//Controller
			controller = new Controller(DOM.GetChild(programElem, "Controller"));

			return true;
		}

		public override double GetCurrentTimeMS() {
			// Converts 68000 cycles into elapsed emulated time: 7680342 NTSC cycles give 1000 ms.
			if(cpu == null) return 0;
			return (cpu.totalCyclesSpent / CPU_CLOCK_PER_MS);
		}

		public override string GetRuntimeStatus() {
			if(cpu == null) return "";
			return cpu.totalCyclesSpent + " - " + cpu2.totalCyclesSpent;
		}

		public override void KeyPressed(int index) {
			keyboard.keyStatus[index] = 1;
		}

		public override void KeyReleased(int index) {
			keyboard.keyStatus[index] = 3;
		}

		public override List<Option> GetOptions() {
			List<Option> options = new List<Option>();
			options.Add(startBtn);
			return options;
		}

		public override void OptionPressed(Option option) {
			// Converts the option to a 1-based index. An option that is not in the list becomes 0
			// and is ignored.
			OptionPressed(GetOptions().IndexOf(option) + 1);
		}

		public override void OptionPressed(int index) {
			if(index == 1)
				startBtn.Pressed = true;
		}

		public override void OptionReleased(Option option) {
			OptionReleased(GetOptions().IndexOf(option) + 1);
		}

		public override void OptionReleased(int index) {
			if(index == 1)
				startBtn.Pressed = false;
		}

		/// <summary>
		/// For the 68000 this disassembles whichever of BIOS or cartridge is mapped, plus work RAM.
		/// For the Z80 it disassembles its RAM and bank window. Disassemble then adds register
		/// names to the lines.
		/// </summary>
		public override bool GetProgramCode(List<ProgramLine> programCode, CPU cpu) {
			if(cpu == this.cpu) {
				if(!cartridgeEnabled)
					cpu.Disassemble(programCode, ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT, "------ KERNEL ------",
						RAM_START, RAM_AMOUNT, "------ RAM ------");
				else
					cpu.Disassemble(programCode, ROM_CARTRIDGE_START, (uint) (programROM != null ? (uint) programROM.Length: ROM_CARTRIDGE_AMOUNT), "------ CARTRIDGE ------",
						RAM_START, RAM_AMOUNT, "------ RAM ------");
			} else {
				cpu2.Disassemble(programCode, 0, Z80_RAM_AMOUNT, "------ RAM ------",
					Z80_BANK_AREA, Z80_BANK_AREA, "------ BANK ------");
			}

			Disassemble(programCode, cpu);

			return true;
		}

		/// <summary>
		/// Adds register names to disassembled lines. A 68000 line is matched by an I/O-range
		/// address that Text.FindHex pulls out after "(" in the instruction. A Z80 line is matched
		/// by its own location.
		/// </summary>
		public void Disassemble(List<ProgramLine> programCode, CPU cpu) {
			for(int i = 0; i < programCode.Count; i++) {
				ProgramLine line = programCode[i];

				if(cpu == this.cpu) {
					uint value = (uint) Text.FindHex(line.Instruction, "(", READ_WRITE_START, READ_WRITE_AMOUNT);
					switch(value) {
						case VERSION_REGISTER_:
						case VERSION_REGISTER:
							line.Comment += "; VERSION_REGISTER";
							break;
						case CONTROLLER_1_DATA_:
						case CONTROLLER_1_DATA:
							line.Comment += "; CONTROLLER_1_DATA";
							break;
						case CONTROLLER_2_DATA_:
						case CONTROLLER_2_DATA:
							line.Comment += "; CONTROLLER_2_DATA";
							break;
						case CONTROLLER_1_CONTROL_:
						case CONTROLLER_1_CONTROL:
							line.Comment += "; CONTROLLER_1_CONTROL";
							break;
						case CONTROLLER_2_CONTROL_:
						case CONTROLLER_2_CONTROL:
							line.Comment += "; CONTROLLER_2_CONTROL";
							break;
						case EXPANSION_PORT_DATA_:
						case EXPANSION_PORT_DATA:
							line.Comment += "; EXPANSION_PORT_DATA";
							break;
						case EXPANSION_PORT_CONTROL_:
						case EXPANSION_PORT_CONTROL:
							line.Comment += "; EXPANSION_PORT_CONTROL";
							break;
						case TMSS_REGISTER:
							line.Comment += "; TMSS_REGISTER";
							break;
						case CARTRIDGE_CONTROL:
							line.Comment += "; CARTRIDGE_CONTROL";
							break;

						case YM2612_0:
							line.Comment += "; YM2612_0";
							break;
						case YM2612_1:
							line.Comment += "; YM2612_1";
							break;
						case YM2612_2:
							line.Comment += "; YM2612_2";
							break;
						case YM2612_3:
							line.Comment += "; YM2612_3";
							break;
						case BANK_REGISTER:
							line.Comment += "; BANK_REGISTER";
							break;

						case Z80_BUS_REQUEST:
							line.Comment += "; Z80_BUS_REQUEST";
							break;
						case Z80_RESET_REQUEST:
							line.Comment += "; Z80_RESET_REQUEST";
							break;

						case VDP_DATA_0:
						case VDP_DATA_1:
						case VDP_DATA_2:
						case VDP_DATA_3:
							line.Comment += "; VDP_DATA";
							break;
						case VDP_CONTROL_0:
						case VDP_CONTROL_1:
						case VDP_CONTROL_2:
						case VDP_CONTROL_3:
							line.Comment += "; VDP_CONTROL";
							break;
						case VDP_HV_COUNTER_0:
						case VDP_HV_COUNTER_1:
						case VDP_HV_COUNTER_2:
						case VDP_HV_COUNTER_3:
							line.Comment += "; VDP_HV_COUNTER";
							break;

						case PSG_DATA_0:
						case PSG_DATA_1:
						case PSG_DATA_2:
						case PSG_DATA_3:
							line.Comment += "; PSG_DATA";
							break;
					}
				} else {
					uint value = (uint) Text.HexToDec(line.location, "$");
					switch(value) {
						case Z80_YM2612_0:
							line.Comment += "; YM2612_0";
							break;
						case Z80_YM2612_1:
							line.Comment += "; YM2612_1";
							break;
						case Z80_YM2612_2:
							line.Comment += "; YM2612_2";
							break;
						case Z80_YM2612_3:
							line.Comment += "; YM2612_3";
							break;

						case Z80_BANK_REGISTER:
							line.Comment += "; BANK_REGISTER";
							break;

						case Z80_PSG_DATA:
							line.Comment += "; PSG_DATA";
							break;
					}
				}
			}
		}

		/// <summary>
		/// Reports whether the disassembly must be rebuilt. It also records the current cartridge
		/// state, or the Z80 bus and reset state, so a second call with no change returns false
		/// unless the CPU has left preassembled code.
		/// </summary>
		public override bool IsProgramCodeDirty(CPU cpu) {
			bool dirty = false;

			if (cpu == this.cpu) {
				if (!cpu.Program_InsidePreassembledCode())
					dirty = true;
				if (prevCartridgeEnabled != cartridgeEnabled)
					dirty = true;
				prevCartridgeEnabled = cartridgeEnabled;
			} else {
				if (!cpu2.Program_InsidePreassembledCode())
					dirty = true;
				if(prevZ80busRequested != z80busRequested)
					dirty = true;
				prevZ80busRequested = z80busRequested;
				if(prevZ80resetRequested != z80resetRequested)
					dirty = true;
				prevZ80resetRequested = z80resetRequested;
			}

			return dirty;
		}

		public override string GetDebugTitle() {
			// Shows the size in whole KB: 524288 bytes gives 512KB.
			if(cartridgeEnabled)
				return "Cartridge: " + (programROM != null ? (programROM.Length/1024).ToString() : "???") + "KB";
			else
				return "KERNEL";
		}

		public override string GetDataBlockTitle(int index, CPU cpu) {
			if(cpu == this.cpu) {
				switch(index) {
					case 0: return "CPU - M68000";
					case 1: return "VDP";
					case 2: return "Sprites";
				}
			} else {
				switch(index) {
					case 0: return "CPU - ZilogZ80";
					case 1: return "YM2612";
					case 2: return "Channel 1-6";
				}
			}
			return "";
		}

		public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot, CPU cpu = null) {
			// With a snapshot, a second device is built once from the same XML without a ROM and
			// then loaded with the snapshot. Values that differ from that device get Status true.
			// Without a snapshot, the comparison device is dropped.
			if(snapshot != null) {
				if(checkState == null) {
					checkState = new Sega_MegaDrive(programElem);
					checkState.Initialize((byte[])null);
				}
				checkState.SetSnapshot(snapshot);
			} else
				checkState = null;

			if(cpu == this.cpu) {
				switch(index) {
					case 0:
						// Rows 40 to 44 are overwritten after the CPU status, so dataBlock must
						// hold at least 45 entries.
						cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);

						dataBlock[40].Data = "Z80";
						dataBlock[40].Value = null;
						dataBlock[40].Status = true;
						dataBlock[41].Data = "Bus Requested";
						dataBlock[41].Value = z80busRequested ? "Yes" : "No";
						dataBlock[41].Status = checkState == null || z80busRequested == checkState.z80busRequested ? false : true;
						dataBlock[42].Data = "Reset Requested";
						dataBlock[42].Value = z80resetRequested ? "Yes" : "No";
						dataBlock[42].Status = checkState == null || z80resetRequested == checkState.z80resetRequested ? false : true;
						dataBlock[43].Data = "Bank Area";
						dataBlock[43].Value = z80BankStart.ToString("X6");
						dataBlock[43].Status = checkState == null || z80BankStart == checkState.z80BankStart ? false : true;

						dataBlock[44].Data = "";
						dataBlock[44].Value = null;
						dataBlock[44].Status = true;

						return true;
					case 1:
						return vdp.GetStatus(dataBlock, checkState != null ? checkState.vdp : null);
					case 2:
						return vdp.GetSpriteStatus(dataBlock, checkState != null ? checkState.vdp : null);
				}
			} else {
				switch(index) {
					case 0:
						return cpu2.GetStatus(dataBlock, checkState != null ? checkState.cpu2 : null);
					case 1:
						// Rows 40 to 43 are overwritten after the FM status, so dataBlock must
						// hold at least 44 entries.
						ym2612.GetStatus(dataBlock, checkState != null ? checkState.ym2612 : null);

						dataBlock[40].Data = "Z80";
						dataBlock[40].Value = null;
						dataBlock[40].Status = true;
						dataBlock[41].Data = "Bus Requested";
						dataBlock[41].Value = z80busRequested ? "Yes" : "No";
						dataBlock[41].Status = checkState == null || z80busRequested == checkState.z80busRequested ? false : true;
						dataBlock[42].Data = "Reset Requested";
						dataBlock[42].Value = z80resetRequested ? "Yes" : "No";
						dataBlock[42].Status = checkState == null || z80resetRequested == checkState.z80resetRequested ? false : true;
						dataBlock[43].Data = "Bank Area";
						dataBlock[43].Value = z80BankStart.ToString("X6");
						dataBlock[43].Status = checkState == null || z80BankStart == checkState.z80BankStart ? false : true;
						return true;
					case 2:
						return ym2612.GetChannelStatus(dataBlock, checkState != null ? checkState.ym2612 : null);
				}
			}

			return false;
		}

		public override string GetStatus() {
			// Builds text rows for each sound channel: event counts, the absolute last volume, and
			// each channel's played time minus the smallest one, three digits wide. Channel 0 is
			// read directly, so at least one channel is needed.
			if(sound == null || ym2612 == null) return null;

			string result = "";

			result += "TEXT:PSG\t\t\t\tYM2612\t\t\t\t\t\t\n";
			result += "TEXT:";

			for(int i = 0; i < sound.channel.Count; i++)
				result += sound.channel[i].GetEventCount() + "\t";

			result += "\nBAR:";

			for(int i = 0; i < sound.channel.Count; i++)
				result += (Math.Abs(sound.channel[i].lastChangedVolume)).ToString(CultureInfo.InvariantCulture) + "\t";

			result += "\nTEXT:";

			double min = sound.channel[0].playedTime;
			for(int i = 1; i < sound.channel.Count; i++)
				if(sound.channel[i].playedTime < min)
					min = sound.channel[i].playedTime;

			for(int i = 0; i < sound.channel.Count; i++)
				result += ((int) (sound.channel[i].playedTime - min)).ToString("D3") + "\t";

			result += "\n\n";

			result += ym2612.GetStatus();

			return result;
		}

		public override bool CheckSnapshot(byte deviceID, byte release) {
			// Z80_CLOCK_DIVIDER is 15, the same value as DEVICE_ID 0x0f, so snapshots that
			// GetSnapshot writes with release 1 are accepted.
			return deviceID == Z80_CLOCK_DIVIDER && release == RELEASE;
		}

		/// <summary>
		/// Writes a header and the device fields, then each component in a fixed order, and
		/// SetSnapshot must read them in that same order. The chain stops at the first component
		/// that fails, and the snapshot is closed either way.
		/// </summary>
		public override bool GetSnapshot(Snapshot snapshot) {
			bool success = false;

			snapshot.Write(DEVICE_ID);
			snapshot.Write(RELEASE);
			snapshot.Write(cartridgeEnabled);
			snapshot.Write(z80busRequested);
			snapshot.Write(z80resetRequested);
			snapshot.Write(z80Cycles);
			snapshot.Write(z80BankStart);
			snapshot.Write(z80BankBit);
			// This field is stored only when the bus request delay is over 1000. SetSnapshot tests
			// the same setting, so both sides need the same XML.
			if(z80busRequestFix > 1000)
				snapshot.Write(z80busRequestedAt);
			snapshot.Write(output_CONTROL_1);
			snapshot.Write(output_CONTROL_2);

			if(cpu.GetSnapshot(snapshot))
				if(memory.GetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
					if(cpu2.GetSnapshot(snapshot))
						if(z80memory.GetSnapshot(snapshot))
							if(sram == null || sram.GetSnapshot(snapshot))
								if(vdp.GetSnapshot(snapshot))
									if(sn76489.GetSnapshot(snapshot))
										if(ym2612.GetSnapshot(snapshot))
											if(display.GetSnapshot(snapshot))
												if(sound.GetSnapshot(snapshot))
													success = true;

			snapshot.Close();
			return success;
		}

		public override bool SetSnapshot(Snapshot snapshot) {
			bool success = false;

			// Skips the two header bytes that CheckSnapshot has already checked.
			snapshot.ReadByte();
			snapshot.ReadByte();

			bool oldCartridgeEnabled = cartridgeEnabled;
			cartridgeEnabled = snapshot.ReadBoolean();

			z80busRequested = snapshot.ReadBoolean();
			z80resetRequested = snapshot.ReadBoolean();
			z80Cycles = snapshot.ReadInt();
			z80BankStart = snapshot.ReadUInt();
			z80BankBit = snapshot.ReadInt();

			if(z80busRequestFix > 1000)
				z80busRequestedAt = snapshot.ReadLong();

			output_CONTROL_1 = snapshot.ReadByte();
			output_CONTROL_2 = snapshot.ReadByte();

			// The memory image at address 0 is not saved. A change in cartridge state is therefore
			// applied by remapping the BIOS or cartridge, the same way a CARTRIDGE_CONTROL write
			// does.
			if(cartridgeEnabled != oldCartridgeEnabled) {
				memory.SetAt(ROM_CARTRIDGE_START, ROM_CARTRIDGE_AMOUNT, 0xFF);
				if(!cartridgeEnabled)
					memory.WriteArray(ROM_SYSTEM_START, biosROM);
				else if(programROM != null)
					memory.WriteArray(ROM_CARTRIDGE_START, programROM);
			}

			if(cpu.SetSnapshot(snapshot))
				if(memory.SetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
					if(cpu2.SetSnapshot(snapshot))
						if(z80memory.SetSnapshot(snapshot))
							if(sram == null || sram.SetSnapshot(snapshot))
								if(vdp.SetSnapshot(snapshot))
									if(sn76489.SetSnapshot(snapshot))
										if(ym2612.SetSnapshot(snapshot))
											if(display.SetSnapshot(snapshot))
												if(sound.SetSnapshot(snapshot))
													success = true;

			// Copies the restored Z80 space into its 0xA00000 window so that 68000 reads of Z80
			// RAM match it.
			memory.WriteArray(Z80_MEMORY_START, z80memory.cell);

			snapshot.Close();
			return success;
		}

		/// <summary>
		/// For I/O addresses this writes the value a read should return into the cell. The register
		/// switch masks the address to 24 bits.
		/// </summary>
		public override void Memory_Reading(uint location) {
			if(!z80running) {
				switch(location & 0x00FFFFFF) {
					// Bit 7 is overseas, bit 6 is PAL, bits 5 and 4 are set and bit 0 is the
					// version. Overseas NTSC gives 0xB1, overseas PAL gives 0xF1 and Japan NTSC
					// gives 0x31.
					case VERSION_REGISTER: {
						byte value = 0;
						value = (byte) BitLogic.SetBit(0x80, overseas, value);
						value = (byte) BitLogic.SetBit(0x40, pal, value);
						value = (byte) BitLogic.SetBit(0x20, true, value); //DISK UNIT
						value = (byte) BitLogic.SetBit(0x10, true, value); //EXPANSION PORT
						value |= 1; //VERSION

						memory.WriteByte(location, value);
						break;
					}
					case CONTROLLER_1_DATA_:
					case CONTROLLER_1_DATA: {
						byte value = 0x00;

						// Button bits are active-low: a bit is set when its button is not pressed.
						// Bits 6 and 7 echo the last write, and bit 6 chooses the layout. With
						// nothing pressed, a high bit 6 reads 0x7F and a low bit 6 reads 0x33.
						value = (byte) (value | (output_CONTROL_1 & 0xc0));

						if(BitLogic.IsSet(0x40, output_CONTROL_1)) {
							if(!controller.player[0].up)
								value |= 0x01;
							if(!controller.player[0].down)
								value |= 0x02;
							if(!controller.player[0].left)
								value |= 0x04;
							if(!controller.player[0].right)
								value |= 0x08;
							if(!controller.player[0].button2)
								value |= 0x10;
							if(!controller.player[0].button3)
								value |= 0x20;
						} else {
							if(!controller.player[0].up)
								value |= 0x01;
							if(!controller.player[0].down)
								value |= 0x02;
							if(!controller.player[0].button1)
								value |= 0x10;
							// The Start option acts as player 1's fourth button. Player 2 has no
							// such option.
							if(!controller.player[0].button4 && !startBtn.Pressed)
								value |= 0x20;
						}

						memory.WriteByte(location, value);
						break;
					}
					case CONTROLLER_2_DATA_:
					case CONTROLLER_2_DATA: {
						byte value = 0x00;

						value = (byte) (value | (output_CONTROL_2 & 0xc0));

						if(BitLogic.IsSet(0x40, output_CONTROL_2)) {
							if(!controller.player[1].up)
								value |= 0x01;
							if(!controller.player[1].down)
								value |= 0x02;
							if(!controller.player[1].left)
								value |= 0x04;
							if(!controller.player[1].right)
								value |= 0x08;
							if(!controller.player[1].button2)
								value |= 0x10;
							if(!controller.player[1].button3)
								value |= 0x20;
						} else {
							if(!controller.player[1].up)
								value |= 0x01;
							if(!controller.player[1].down)
								value |= 0x02;
							if(!controller.player[1].button1)
								value |= 0x10;
							if(!controller.player[1].button4)
								value |= 0x20;
						}

						memory.WriteByte(location, value);
						break;
					}
					case CONTROLLER_1_CONTROL_:
					case CONTROLLER_1_CONTROL: {
						memory.WriteByte(location, CONTROLLER_1_CONTROL_VALUE);
						break;
					}
					case CONTROLLER_2_CONTROL_:
					case CONTROLLER_2_CONTROL: {
						if(!CONTROLLER_2_OPEN_PORT)
							memory.WriteByte(location, 0x00);
						break;
					}
					case EXPANSION_PORT_DATA_:
					case EXPANSION_PORT_DATA:
						// Forces the low six bits to 1 and keeps the upper two bits of the stored
						// byte.
						memory.WriteByte(location, (byte) (memory.ReadByte(location) | 0x3f));
						break;
					case EXPANSION_PORT_CONTROL_:
					case EXPANSION_PORT_CONTROL:
						memory.WriteByte(location, 0x00);
						break;

					case Z80_BUS_REQUEST: {
						// With delay 0 the status is 0 while the bus is requested and 1 otherwise,
						// and with -1 it always reads 0. For any other delay, take 100 with a
						// request written at cycle 1000: a read at cycle 1050 gives 1 and a read
						// at 1101 gives 0.
						if(z80busRequestFix == 0)
							memory.WriteByte(location, (byte) (z80busRequested ? 0x00 : 0x01));
						else if(z80busRequestFix == -1)
							memory.WriteByte(location, 0x00);
						else if(z80busRequestWordWrite)
							memory.WriteWord(location, (byte) (z80busRequested && (cpu.totalCyclesSpent - z80busRequestedAt) > z80busRequestFix ? 0x00 : 0x01));
						else
							memory.WriteByte(location, (byte) (z80busRequested && (cpu.totalCyclesSpent - z80busRequestedAt) > z80busRequestFix ? 0x00 : 0x01));
						break;
					}

					case YM2612_0:
					case YM2612_1:
					case YM2612_2:
					case YM2612_3:
						// All four FM addresses return the same status from ym2612.Read.
						memory.WriteByte(location, ym2612.Read());
						break;

					case VDP_DATA_0:
					case VDP_DATA_0 + 0x100000: {
						// Even addresses get the high byte of the 16-bit port value and odd
						// addresses the low byte. The + 0x100000 cases mirror the ports at
						// 0xD00000.
						memory.WriteByte(location, (byte) (vdp.Port_Reading(SMD_VDP.PORT_DATA, 0) >> 8));
						break;
					}
					case VDP_DATA_1:
					case VDP_DATA_1 + 0x100000: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_DATA, 1));
						break;
					}
					case VDP_DATA_2:
					case VDP_DATA_2 + 0x100000: {
						memory.WriteByte(location, (byte) (vdp.Port_Reading(SMD_VDP.PORT_DATA, 2) >> 8));
						break;
					}
					case VDP_DATA_3:
					case VDP_DATA_3 + 0x100000: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_DATA, 3));
						break;
					}
					case VDP_CONTROL_0:
					case VDP_CONTROL_0 + 0x100000: {
						memory.WriteByte(location, (byte) (vdp.Port_Reading(SMD_VDP.PORT_CONTROL, 0) >> 8));
						break;
					}
					case VDP_CONTROL_1:
					case VDP_CONTROL_1 + 0x100000: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_CONTROL, 1));
						break;
					}
					case VDP_CONTROL_2:
					case VDP_CONTROL_2 + 0x100000: {
						memory.WriteByte(location, (byte) (vdp.Port_Reading(SMD_VDP.PORT_CONTROL, 2) >> 8));
						break;
					}
					case VDP_CONTROL_3:
					case VDP_CONTROL_3 + 0x100000: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_CONTROL, 3));
						break;
					}

					// Even HV addresses read the V counter and odd ones read the H counter.
					case VDP_HV_COUNTER_0:
					case VDP_HV_COUNTER_1:
					case VDP_HV_COUNTER_2:
					case VDP_HV_COUNTER_3: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_V_COUNTER, 0));
						break;
					}
					case VDP_HV_COUNTER_0 + 1:
					case VDP_HV_COUNTER_1 + 1:
					case VDP_HV_COUNTER_2 + 1:
					case VDP_HV_COUNTER_3 + 1: {
						memory.WriteByte(location, (byte) vdp.Port_Reading(SMD_VDP.PORT_H_COUNTER, 1));
						break;
					}

					default: {
						// Z80 RAM reads come from z80memory at location - 0xA00000. Mirror reads
						// use the low 16 bits, so 0xE01234 reads 0xFF1234.
						if(location >= Z80_MEMORY_START && location < Z80_MEMORY_START + Z80_RAM_AMOUNT)
							memory.WriteByte(location, z80memory.ReadByte(location - Z80_MEMORY_START));
						else if((location & 0xFFFFFF) >= RAM_MIRRORS_START && (location & 0xFFFFFF) < RAM_MIRRORS_END)
							memory.WriteByte(location, memory.ReadByte(RAM_START + (location & 0xFFFF)));

						if(sram != null)
							if(location >= sramStart && location < sramStart + sramAmount) {
								// Inverse SRAM returns 255 minus the stored byte, so a stored 0x0F
								// reads as 0xF0.
								if(sramInverse)
									memory.WriteByte(location, (byte) (0xff - sram.ReadByte(location - sramStart)));
								else
									memory.WriteByte(location, sram.ReadByte(location - sramStart));
								break;
							}
						break;
					}
				}
			} else {
				// Z80 addresses are used without masking.
				switch(location) {
					case Z80_YM2612_0:
					case Z80_YM2612_1:
					case Z80_YM2612_2:
					case Z80_YM2612_3:
						z80memory.WriteByte(location, ym2612.Read());
						break;

					default: {
						// Reads at 0x8000 and above come from main memory at z80BankStart +
						// (location - 0x8000): with bank 0x018000, Z80 address 0x8010 reads
						// 0x018010. z80running is cleared around the call so that any hook it
						// raises is handled as a main-bus access, and is set again afterward.
						if(location >= Z80_BANK_AREA) {
							z80running = false;
							z80memory.WriteByte(location, memory.ReadByte_Mapped(z80BankStart + (location - Z80_BANK_AREA)));
							z80running = true;
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// The new byte is already in the cell, and this hook emulates its effect.
		/// </summary>
		public override void Memory_Writing(uint location) {
			if(!z80running) {
				switch(location & 0x00FFFFFF) {
					case CARTRIDGE_CONTROL: {
						// Bit 0 of the written byte selects the cartridge. Only a change remaps:
						// addresses from 0 up to 4 MB are filled with 0xFF, then the BIOS or the
						// cartridge image is copied in.
						if(cartridgeEnabled != BitLogic.IsSet(1, memory.ReadByte(location))) {
							cartridgeEnabled = BitLogic.IsSet(1, memory.ReadByte(location));

							//Cartridge
							memory.SetAt(ROM_CARTRIDGE_START, ROM_CARTRIDGE_AMOUNT, 0xFF);
							if(!cartridgeEnabled)
								memory.WriteArray(ROM_SYSTEM_START, biosROM);
							else if(programROM != null)
								memory.WriteArray(ROM_CARTRIDGE_START, programROM);
						}
						break;
					}

					case CONTROLLER_1_DATA: {
						byte val = memory.ReadByte(location);
						// A gap of more than 8192 68000 cycles since the last write restarts the
						// count. A write that takes bit 6 from 1 to 0 adds one step.
						if(cpu.totalCyclesSpent - controller1StatusCycle > 8192) {
							controller1StatusStep = 0;
							controller1StatusTH = false;
						}
						controller1StatusCycle = cpu.totalCyclesSpent;
						if(controller1StatusTH == true && !BitLogic.IsSet(0x40, val)) {
							controller1StatusStep++;
						}
						controller1StatusTH = BitLogic.IsSet(0x40, val);

						output_CONTROL_1 = val;
						break;
					}
					case CONTROLLER_2_DATA: {
						byte val = memory.ReadByte(location);
						if(cpu.totalCyclesSpent - controller2StatusCycle > 8192) {
							controller2StatusStep = 0;
							controller2StatusTH = false;
						}
						controller2StatusCycle = cpu.totalCyclesSpent;
						if(controller2StatusTH == true && !BitLogic.IsSet(0x40, val)) {
							controller2StatusStep++;
						}

						controller2StatusTH = BitLogic.IsSet(0x40, val);

						output_CONTROL_2 = val;
						break;
					}

					case Z80_BUS_REQUEST: {
						byte value = memory.ReadByte(location);

						// Setting bit 0 requests the bus, which keeps the Z80 from running in Run.
						// The time is kept for the delayed status read.
						z80busRequested = BitLogic.IsSet(1, value);
						z80busRequestedAt = cpu.totalCyclesSpent;
						break;
					}
					case Z80_RESET_REQUEST: {
						byte value = memory.ReadByte(location);

						// Reset is held while bit 0 is 0, and only a change has any effect.
						// Releasing reset resets the Z80 core, and so does entering reset when
						// BusResetFix is set. The bank bit counter returns to 15, so the next bank
						// write starts a new address.
						if(z80resetRequested != !BitLogic.IsSet(1, value)) {
							if(z80resetRequested || !z80resetRequested && z80busResetFix)
								cpu2.ChangeState(ZilogZ80.STATE_RESET);

							z80BankBit = Z80_CLOCK_DIVIDER;

							z80resetRequested = !BitLogic.IsSet(1, value);

							if(soundResetOnReset)
								ym2612.Reset();

							if(soundQuietOnReset)
								ym2612.Quiet();
						}
						break;
					}

					//Yamaha YM2612
					case YM2612_0:
						// Even FM addresses select a register and odd ones write data. The first
						// pair addresses part 0 and the second pair part 1.
						ym2612.WriteAddress(false, memory.ReadByte(location));
						break;
					case YM2612_1:
						ym2612.WriteData(false, memory.ReadByte(location));
						break;
					case YM2612_2:
						ym2612.WriteAddress(true, memory.ReadByte(location));
						break;
					case YM2612_3:
						ym2612.WriteData(true, memory.ReadByte(location));
						break;
					case BANK_REGISTER: {
						// Each write sets one bit of the bank start from bit 0 of the byte, moving
						// from bit 15 up to 23 and then wrapping, so nine writes build a full
						// address. Writing 1 and then eight 0s gives 0x008000. These writes only
						// ever set bits 15 to 23.
						z80BankStart &= ~((uint) (1 << z80BankBit));
						z80BankStart |= (uint) (memory.ReadByte(location) & 1) << z80BankBit;
						z80BankBit++;
						if(z80BankBit == 24)
							z80BankBit = Z80_CLOCK_DIVIDER;
						break;
					}

					//VDP
					case VDP_DATA_0:
					case VDP_DATA_0 + 0x100000:
					case VDP_DATA_1:
					case VDP_DATA_1 + 0x100000:
					case VDP_DATA_2:
					case VDP_DATA_2 + 0x100000:
					case VDP_DATA_3:
					case VDP_DATA_3 + 0x100000:
						// The VDP gets one write per 68000 operation, once the counter reaches the
						// operation size. A word is duplicated into both halves, so 0x1234 becomes
						// 0x12341234. A byte is copied into all four, so 0x12 becomes 0x12121212,
						// together with the real size.
						dataSize++;
						if(dataSize == (int) ((M68000) cpu).operationSize) {
							// With MOVELBugFix on and a predecrement move, the word at location +
							// 2 becomes the upper half and the word at location the lower half.
							if(M68000.MOVELBugFix && ((M68000) cpu).movelPredecrement)
								vdp.Port_Writing(SMD_VDP.PORT_DATA, (uint) memory.ReadWord(location + 2) << 16 | memory.ReadWord(location), dataSize);
							else
								vdp.Port_Writing(SMD_VDP.PORT_DATA, (uint) (dataSize == 4 ? (int) memory.ReadDoubleWord(location) : 
									(dataSize == 2 ? memory.ReadWord(location) << 16 | memory.ReadWord(location) : 
									memory.ReadByte(location) << 24 | memory.ReadByte(location) << 16 | memory.ReadByte(location) << 8 | memory.ReadByte(location))), dataSize);
							dataSize = 0;
						}
						break;
					case VDP_CONTROL_0:
					case VDP_CONTROL_0 + 0x100000:
					case VDP_CONTROL_1:
					case VDP_CONTROL_1 + 0x100000:
					case VDP_CONTROL_2:
					case VDP_CONTROL_2 + 0x100000:
					case VDP_CONTROL_3:
					case VDP_CONTROL_3 + 0x100000:
						dataSize++;
						if(dataSize == (int) ((M68000) cpu).operationSize) {
							vdp.Port_Writing(SMD_VDP.PORT_CONTROL, (uint) (dataSize == 4 ? (int) memory.ReadDoubleWord(location) :
								(dataSize == 2 ? memory.ReadWord(location) << 16 | memory.ReadWord(location) :
								memory.ReadByte(location) << 24 | memory.ReadByte(location) << 16 | memory.ReadByte(location) << 8 | memory.ReadByte(location))), dataSize);
							dataSize = 0;
						}
						break;

					//SN76489
					case PSG_DATA_0:
					case PSG_DATA_1:
					case PSG_DATA_2:
					case PSG_DATA_3:
						// All four PSG addresses feed the same chip.
						sn76489.Write(memory.ReadByte(location));
						break;

					//Cartridge bank registers
					case 0xa130f3:
						// These registers only act when the image is larger than 4 MB. Each one
						// copies a 512 KB page, chosen by the written value, into its own slot.
						// Writing 8 to 0xa130f3 maps image bytes 0x400000 to 0x47FFFF at 0x080000.
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x080000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130f5:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x100000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130f7:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x180000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130f9:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x200000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130fb:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x280000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130fd:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x300000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;
					case 0xa130ff:
						if(programROM.Length > ROM_CARTRIDGE_AMOUNT)
							memory.WriteArray(0x380000, programROM, memory.ReadByte(location) * 0x080000, 0x080000);
						break;

					default: {
						// Writes into the Z80 RAM window also update z80memory. With
						// BusRequestedFix set, they only do so while the bus is requested.
						if(location >= Z80_MEMORY_START && location < Z80_MEMORY_START + Z80_RAM_AMOUNT) {
							if(!z80busRequestedFix || z80busRequested)
								z80memory.WriteByte(location - Z80_MEMORY_START, memory.ReadByte(location));
						}
						// Mirror writes are copied to work RAM by the low 16 bits, so 0xE01234
						// goes to 0xFF1234.
						if((location & 0xFFFFFF) >= RAM_MIRRORS_START && (location & 0xFFFFFF) < RAM_MIRRORS_END)
							memory.WriteByte(RAM_START + (location & 0xFFFF), memory.ReadByte(location));

						if(sram != null)
							if(location >= sramStart && location < sramStart + sramAmount) {
								// The byte is stored in sram at its offset, and the read hook
								// returns it from there, inverted if configured.
								sram.WriteByte(location - sramStart, memory.ReadByte(location));
								break;
							}
						break;
					}
				}
			} else {
				switch(location) {
					// Z80 writes to 0x6000 or 0x6001 feed the same serial bank register as the
					// 68000's BANK_REGISTER.
					case Z80_BANK_REGISTER:
					case Z80_BANK_REGISTER + 1: {
						z80BankStart &= ~((uint) (1 << z80BankBit));
						z80BankStart |= (uint) (z80memory.ReadByte(location) & 1) << z80BankBit;
						z80BankBit++;
						if(z80BankBit == 24)
							z80BankBit = Z80_CLOCK_DIVIDER;
						break;
					}

					case Z80_YM2612_0:
						ym2612.WriteAddress(false, z80memory.ReadByte(location));
						break;
					case Z80_YM2612_1:
						ym2612.WriteData(false, z80memory.ReadByte(location));
						break;
					case Z80_YM2612_2:
						ym2612.WriteAddress(true, z80memory.ReadByte(location));
						break;
					case Z80_YM2612_3:
						ym2612.WriteData(true, z80memory.ReadByte(location));
						break;

					case Z80_PSG_DATA:
						sn76489.Write(z80memory.ReadByte(location));
						break;

					default: {
						// Writes at 0x8000 and above go through the bank window into main memory.
						// z80running is cleared meanwhile so the main-side write hook handles
						// them.
						if(location >= Z80_BANK_AREA) {
							z80running = false;
							memory.WriteByte_Mapped(z80BankStart + (location - Z80_BANK_AREA), z80memory.ReadByte(location));
							z80running = true;
						}
						break;
					}

				}
			}
		}

		/// <summary>
		/// A Z80 OUT to port 0x7f goes to the PSG, and other ports are ignored.
		/// </summary>
		public override void Port_Write(uint index, byte val) {
			switch(index) {
				case PORT_PSG:
					sn76489.Write(val);
					break;
			}
		}

		public override void Update() {
		}

		/// <summary>
		/// Runs one frame of master-clock cycles: 896040 for NTSC, which is about 128006 68000
		/// cycles. Returns false as soon as either CPU fails.
		/// </summary>
		public override bool Run() {
			if(!base.Run()) return false;

			int cyclesPerFrame = pal ? CYCLES_PER_FRAME_PAL : CYCLES_PER_FRAME_NTSC;

			while(cyclesPerFrame > 0) {
				if(!cpu.Run())
					return false;
				// Each 68000 cycle is 7 master cycles.
				int cpuCyclesSpent = cpu.cyclesSpent * CPU_CLOCK_DIVIDER;

				// The Z80 catches up until its balance is no longer positive, and any overshoot
				// carries into the next step. An 8-cycle 68000 instruction adds 56; a 4-cycle Z80
				// instruction then costs 60, leaving -4.
				z80Cycles += cpuCyclesSpent;
				while(z80Cycles > 0) {
					// While the bus is requested, each pass only uses up 30 master cycles.
					// z80running is true only during the Z80 step, so the memory hooks use the Z80
					// address space then.
					if(!z80busRequested) {
						z80running = true;
						if(!cpu2.Run())
							return false;
						z80Cycles -= cpu2.cyclesSpent * Z80_CLOCK_DIVIDER;
						z80running = false;
					} else
						z80Cycles -= Z80_CLOCK_DIVIDERx2;
				}

				// The VDP advances in master cycles and the FM chip in 68000 cycles.
				vdp.Run(cpuCyclesSpent);
				ym2612.Run(cpu.cyclesSpent);

				cyclesPerFrame -= cpuCyclesSpent;
			}

			return true;
		}

		/// <summary>
		/// Uses the same frame loop as Run, but after each step asks the debugger whether to break,
		/// so a frame can end early.
		/// </summary>
		public override bool Debug(Debugger debugger) {
			if(!base.Debug(debugger)) return false;

			int cyclesPerFrame = pal ? CYCLES_PER_FRAME_PAL : CYCLES_PER_FRAME_NTSC;

			while(cyclesPerFrame > 0) {
				if(!cpu.Run())
					return false;
				int cpuCyclesSpent = cpu.cyclesSpent * CPU_CLOCK_DIVIDER;

				z80Cycles += cpuCyclesSpent;
				while(z80Cycles > 0) {
					if(!z80busRequested) {
						z80running = true;
						if(!cpu2.Run())
							return false;
						z80Cycles -= cpu2.cyclesSpent * Z80_CLOCK_DIVIDER;
						z80running = false;
					} else
						z80Cycles -= Z80_CLOCK_DIVIDERx2;
				}
				vdp.Run(cpuCyclesSpent);
				ym2612.Run(cpu.cyclesSpent);
				cyclesPerFrame -= cpuCyclesSpent;

				// Breakpoints are checked while the 68000 is running and not about to halt or
				// stop. They are also checked when it is halted or stopped and about to run again.
				if(cpu.state == M68000.STATE_RUNNING && cpu.pendingState != M68000.STATE_HALTED && cpu.pendingState != M68000.STATE_STOPPED) {
					if(debugger.CheckBreak())
						break;
				} else if(cpu.state != M68000.STATE_RUNNING && cpu.pendingState == M68000.STATE_RUNNING) {
					if(debugger.CheckBreak())
						break;
				}
			}

			return true;
		}

		public override bool Terminate() {
			if(!base.Terminate()) return false;

			return true;
		}
	}
}
