/*
 * Emulates a Sinclair ZX81 on top of the shared Device framework: Initialize builds 64K memory,
 * loads the embedded ROM, applies ROM patches and options from the program's XML element, and
 * creates the Z80 CPU, ULA, controller and keyboard. Run drives a cycle-budgeted loop that steps
 * the CPU, feeds the spent cycles to the ULA and calls CheckLoadStart. CheckLoadStart is a state
 * machine keyed on the program counter that fakes key presses through system variables and then
 * copies the program image into RAM. Port_Read and Port_Write turn the CPU's port traffic into
 * keyboard matrix reads, NMI switching and VSync start/end on the ULA. Snapshot methods save and
 * restore loadPhase together with CPU, ULA, memory and display state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using System.Xml;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

using Pantheon.Utils;


namespace Pantheon.Emulators
{
	public class Sinclair_ZX81 : Device
	{
		/// <summary>
		/// DEVICE_ID and RELEASE head every snapshot, and CheckSnapshot accepts only this exact
		/// pair.
		/// </summary>
		const byte DEVICE_ID					= 0x15;
		const byte RELEASE						= 0x01;

		/// <summary>
		/// CPU_CYCLES_PER_FRAME follows from this clock and the 20 ms frame: 3208500 * 0.020 =
		/// 64170.
		/// </summary>
		const int CPU_CLOCK						= 3208500; // == 3.2085 * 1000 * 1000
		const int CPU_CYCLES_PER_FRAME			= 64170;

		/// <summary>
		/// Memory map: an 8K ROM at 0x0000, optional RAM at 0x2000, and 16K RAM at 0x4000–0x7FFF
		/// inside a 64K address space.
		/// </summary>
		const uint MEMORY_START					= 0x00000;
		const uint MEMORY_AMOUNT				= 0x10000;
		const uint ROM_START					= 0x00000;
		const uint ROM_AMOUNT					= 0x02000; // 8k
		const uint RAM_START					= 0x04000;
		const uint RAM_AMOUNT					= 0x04000; // 16k
		
		const byte OUT_DISABLE_NMI				= 0xFD;
		const byte OUT_ENABLE_NMI				= 0xFE;
		const byte OUT_TERMINATE_VSYNC			= 0xFF;
		const byte IN_PRINTER_STATUS			= 0xFB;
		const byte IN_MISC						= 0xFE;

		/// <summary>
		/// Load phases are checked in CheckLoadStart; every phase except LOAD_PHASE_DONE keeps the
		/// machine in its scripted start-up.
		/// </summary>
		const int LOAD_PHASE_RUN_ON				= 1;
		const int LOAD_PHASE_RUN_OFF			= 2;
		const int LOAD_PHASE_ENTER_ON			= 3;
		const int LOAD_PHASE_ENTER_OFF			= 4;
		const int LOAD_PHASE_LOAD				= 5;
		const int LOAD_PHASE_DONE				= 6;
		const int LOAD_PHASE_RERUN				= 10;
		const int LOAD_PHASE_RERUN_ON			= 11;
		const int LOAD_PHASE_RERUN_OFF			= 12;
		const int LOAD_PHASE_REENTER_ON			= 13;
		const int LOAD_PHASE_REENTER_OFF		= 14;
		
		/// <summary>
		/// Multiplier for the per-frame cycle budget in Run; Debug ignores it.
		/// </summary>
		public int increaseSpeed = 1;
		public bool forceFastMode = false;
		public bool forceSlowMode = false;

		/// <summary>
		/// loadPhase starts the scripted load; Initialize moves it straight to LOAD_PHASE_DONE when
		/// there is no program or when a snapshot is loaded.
		/// </summary>
		public int loadPhase = LOAD_PHASE_RUN_ON;
		public bool loadResetLine = false;
		public int gotoLine = 0;
		public int rerun = 0;
		public bool delayedStart = false;
		public bool randomize = false;

		public bool nmiFix	= false;
		public bool mem2Ret = false;

		public bool noJoystick = false;

		public ZX81_ULA ula;

		public Keys[] KeyList = new Keys[]{Keys.D0,Keys.D1,Keys.D2,Keys.D3,Keys.D4,Keys.D5,Keys.D6,Keys.D7,Keys.D8,Keys.D9,
									Keys.A,Keys.B,Keys.C,Keys.D,Keys.E,Keys.F,Keys.G,Keys.H,Keys.I,Keys.J,
									Keys.K,Keys.L,Keys.M,Keys.N,Keys.O,Keys.P,Keys.Q,Keys.R,Keys.S,Keys.T,
									Keys.U,Keys.V,Keys.W,Keys.X,Keys.Y,Keys.Z,Keys.Enter,Keys.OemPeriod,Keys.OemComma,Keys.OemSemicolon,
									Keys.OemQuotes,Keys.OemMinus,Keys.OemPlus,Keys.LeftShift,Keys.RightShift,Keys.Space,Keys.Back};
		/// <summary>
		/// Second emulator instance built on demand by GetDataBlock to hold a snapshot's state for
		/// comparison.
		/// </summary>
		Sinclair_ZX81 checkState = null;

		public Sinclair_ZX81(XmlElement programElem) : base(programElem)
		{
			// All times are measured in ms ...
			FRAME_TIME_MS = 20f;
		}

		public override bool Initialize(byte[] programROM)
		{
			// Memory is set up after the base class has accepted the program, and must exist
			// before the ROM is written.
			if (!base.Initialize(programROM)) return false;

			memory = new Memory(this,MEMORY_AMOUNT,true);
			// The whole space is first marked read-only, then only the RAM window is reopened, so
			// unpopulated areas reject writes.
			memory.SetReadOnly(ROM_START,MEMORY_AMOUNT);
			memory.SetReadWrite(RAM_START,RAM_AMOUNT);
			if (DOM.HasChild(programElem,"Randomize")) memory.Randomize();
			if (DOM.HasChild(programElem,"Mem2Ret")) {
				// Fills all 64K with 0xC9 before the ROM is copied in, so only the area the ROM
				// does not cover keeps this value.
				memory.SetAt(ROM_START,MEMORY_AMOUNT,0xc9);
				mem2Ret = true;
			}
			// Install memory expansion at $2000 (optional):
			if (DOM.HasChild(programElem,"RAM2000")) {
				// ROM_AMOUNT serves as both start and size here, opening 0x2000–0x3FFF for
				// writing.
				memory.SetReadWrite(ROM_AMOUNT,ROM_AMOUNT);
			}
			// load ROM into memory:
			try
			{
				// Any failure in reading the embedded ROM resource, such as a missing stream, ends
				// up in the catch and makes Initialize return false.
				Stream biosStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Sinclair_ZX81.rom");
				biosROM = new byte[biosStream.Length];
				biosStream.Read(biosROM,0,(int)biosStream.Length);
				memory.WriteArray(ROM_START,biosROM);
			}
			catch
			{
				return false;
			}
			// general debugging:
			if (programROM == null)
			{
				// With no program image, the scripted load is skipped and the ROM runs as is.
				loadPhase = LOAD_PHASE_DONE;
			}
			else
			{
				// patch ROM (to allow program start)
				memory.cell[0x02f6] = 0xc3;
				// The ROM bytes at 0x02F6 become a Z80 JP (0xC3) whose little-endian operand is
				// 0x02A8.
				memory.cell[0x02f7] = 0xa8;
				memory.cell[0x02f8] = 0x02;
				// some options:
				if (DOM.HasChild(programElem,"NoClear")) memory.cell[0x0eb2] = 0xc9;
				if (DOM.HasChild(programElem,"SkipLine")) {
					memory.cell[0x0e81] = 0xc3;
					memory.cell[0x0e82] = 0x91;
					memory.cell[0x0e83] = 0x0e;
				}
				// Line number that CheckLoadStart later puts into BC once the program counter
				// reaches 0x0E84.
				if (DOM.HasChild(programElem,"GoTo"))		gotoLine		= DOM.GetValueInt(DOM.GetChild(programElem,"GoTo"));
				loadResetLine = DOM.HasChild(programElem,"ResetLine");
				// patch program code as specified:
				if (DOM.HasChild(programElem,"Fix")) {
					XmlElement tbFixed = DOM.GetChild(programElem,"Fix");
					if (DOM.HasAttribute(tbFixed,"address")) {
						// The Fix text is read as hex byte pairs, so it needs an even length; for
						// example "C9" at address 0x10 sets programROM[0x10] to 0xC9, and
						// addresses past the end of the image are written straight into memory.
						uint tbStartIndex = (uint)DOM.GetAttributeInt(tbFixed,"address");
						string code = DOM.GetValue(tbFixed);
						for (int i = 0; i < code.Length; i += 2) {
							int val = Convert.ToInt32("0x"+code.Substring(i,2),16);
							if (tbStartIndex < programROM.Length)	programROM[(int)tbStartIndex] = (byte)val;
							else									memory.WriteByte(tbStartIndex,(byte)val);
							tbStartIndex++;
						}
					}
				}
			}
			if (DOM.HasChild(programElem,"NMIFix"))				nmiFix = true;
			if (DOM.HasChild(programElem,"Fast"))				forceFastMode = true;
			if (DOM.HasChild(programElem,"Slow"))				forceSlowMode = true;
			// Speed4 is checked after Speed2, so it wins when both are present.
			if (DOM.HasChild(programElem,"Speed2"))				increaseSpeed = 2;
			if (DOM.HasChild(programElem,"Speed4"))				increaseSpeed = 4;
			if (DOM.HasChild(programElem,"DelayedStart"))		delayedStart = true;
			if (DOM.HasChild(programElem,"ReRun"))				rerun = DOM.GetChildValueInt(programElem,"ReRun");

			// Create a number of new active elements for this device:
			cpu = new ZilogZ80(this,1);// cpu should get executed first!
			// The ULA is given this device so that port and run calls can reach it; CPU creation
			// comes first so it is stepped ahead of the ULA.
			ula = new ZX81_ULA(this);
			controller = new Controller(DOM.GetChild(programElem,"Controller"));
			keyboard = new Keyboard(DOM.GetChild(programElem,"Controller"),KeyList);
			if (DOM.HasAttribute(DOM.GetChild(programElem,"Controller"),"noJoystick")) noJoystick = true;

			if (DOM.HasChild(programElem,"FakeNMI")) {
				ula.fakeNMI = true;
				// FakeNMI fills 0x8000–0xFFFF with 0xFF.
				memory.SetAt(0x8000,0x8000,0xff);
			}

			if (DOM.HasChild(programElem,"Rand")) randomize = true;
			((ZilogZ80)(cpu)).randomFix = DOM.HasChild(programElem,"NoRandFix") ? false : true;
			((ZilogZ80)(cpu)).sbc16OverflowFix = true;

			// For this media type the program bytes are a text snapshot; LoadSnapshot needs the
			// CPU created above, and the scripted load is skipped.
			if (mediaType == 100) {
				LoadSnapshot();
				loadPhase = LOAD_PHASE_DONE;
			}
			return true;
		}

		public override double GetCurrentTimeMS()
		{
			if (cpu == null) return 0;
			// Cycles divided by 3208.5 cycles per ms; one full frame of 64170 cycles gives 20 ms.
			return (double)cpu.totalCyclesSpent/(CPU_CLOCK/1000.0);
		}
		public override string GetRuntimeStatus()
		{
			if (cpu == null) return "";
			return cpu.totalCyclesSpent.ToString();
		}

		/// <summary>
		/// Both branches defer to the base class.
		/// </summary>
		public override List<Control> GetControls(int index)
		{
			switch (index)
			{
				case 4 :
					return base.GetControls(index);
			}
			return base.GetControls(index);
		}
		
		public override void KeyPressed(int index)
		{
			// KeyPressed stores 1 and KeyReleased stores 3 in the keyboard's status slot for the
			// given index.
			keyboard.keyStatus[index] = 1;
		}
		public override void KeyReleased(int index)
		{
			keyboard.keyStatus[index] = 3;
		}

		public override bool GetProgramCode(List<ProgramLine> programCode)
		{
			// Create default info via CPU disassembler:
			cpu.Disassemble(programCode,ROM_START,ROM_AMOUNT,RAM_START,RAM_AMOUNT);

			// Add device-specific info here:
			Disassemble(programCode);

			// Return success:
			return true;
		}
		/// <summary>
		/// Walks the CPU's disassembly, adds a marker line before the first RAM address, and
		/// appends port names to IN/OUT comments by the low byte of the "($" operand.
		/// </summary>
		public void Disassemble(List<ProgramLine> programCode)
		{
			for (int i = 0; i < programCode.Count; i++)
			{
				ProgramLine programLine = programCode[i];
				int location = Text.HexToDec(programLine.location,"$");
				if (location == RAM_START)
				{
					ProgramLine insert	= new ProgramLine();
					insert.Location		= "#####";
					insert.Instruction	= "RAM START";
					insert.Comment		= "";
					insert.Time			= "";
					// Insert at i and then step i, so i again points at the current line and the
					// marker is not visited twice.
					programCode.Insert(i++,insert);
				}
				if (programLine.Instruction.StartsWith("IN "))
				{
					uint localIndex = (uint)Text.FindHex(programLine.Instruction,"($");
					switch (localIndex & 0xFF)
					{
						case IN_PRINTER_STATUS	:
							programLine.Comment = programLine.Comment + "; IN_PRINTER_STATUS";
							break;
						case IN_MISC			:
							programLine.Comment = programLine.Comment + "; PORT_IN_MISC";
							break;
					}
				}
				if (programLine.Instruction.StartsWith("OUT "))
				{
					uint localIndex = (uint)Text.FindHex(programLine.Instruction,"($");
					switch (localIndex & 0xFF)
					{
						case OUT_DISABLE_NMI	:
							programLine.Comment = programLine.Comment + "; PORT_OUT_DISABLE_NMI";
							break;
						case OUT_ENABLE_NMI		:
							programLine.Comment = programLine.Comment + "; PORT_IO_CONTROL";
							break;
						case OUT_TERMINATE_VSYNC:
							programLine.Comment = programLine.Comment + "; PORT_OUT_TERMINATE_VSYNC";
							break;
					}
				}
			}
		}
		/// <summary>
		/// The listing counts as stale once the CPU is executing outside the code that was
		/// disassembled in advance.
		/// </summary>
		public override bool IsProgramCodeDirty()
		{
			bool isDirty = false;
			if (!cpu.Program_InsidePreassembledCode()) isDirty = true;
			return isDirty;
		}
		public override string GetDebugTitle()
		{
			if (cpu.ProgramCounter() >= RAM_START)											return "ROM";
			else																			return "Program";
		}

		public override bool GetDataBlock(int index,List<DataValue> dataBlock,Snapshot snapshot)
		{
			// A non-null snapshot is restored into a lazily created second instance initialized
			// without a program, and its CPU and ULA are passed along as the comparison state; a
			// null snapshot drops that instance.
			if (snapshot != null) {
				if (checkState == null) {
					checkState = new Sinclair_ZX81(this.programElem);
					checkState.Initialize((byte[])null);
				}
				checkState.SetSnapshot(snapshot);
			} else {
				checkState = null;
			}
			switch (index)
			{
				case 0		: return cpu.GetStatus(dataBlock,checkState != null ? checkState.cpu : null);
				case 1		: return      ula.GetStatus(dataBlock,checkState != null ? checkState.ula : null);
			}
			return false;
		}
		public override string GetDataBlockTitle(int index)
		{
			switch (index)
			{
				case 0		: return "CPU - ZilogZ80";
				case 1		: return "ULA";
				case 2		: return "";
				case 3		: return "";
			}
			return "";
		}
		public override string GetDataBlockInfo(int index)
		{
			return "";
		}

		public override bool CheckSnapshot(byte deviceID,byte release)
		{
			return deviceID == DEVICE_ID && release == RELEASE;
		}
		public override bool GetSnapshot(Snapshot snapshot)
		{
			bool success = false;
			// Write order is DEVICE_ID, RELEASE, loadPhase, then CPU, ULA, memory and display;
			// SetSnapshot must read in the same order.
			snapshot.Write(DEVICE_ID);
			snapshot.Write(RELEASE);
			snapshot.Write(loadPhase);
			// The && chain stops at the first part that fails, but the snapshot is closed either
			// way.
			if (cpu.GetSnapshot(snapshot) && ula.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && display.GetSnapshot(snapshot))
				success = true;
			snapshot.Close();
			return success;
		}
		public override bool SetSnapshot(Snapshot snapshot)
		{
			bool success = false;
			// The two header bytes are skipped here; CheckSnapshot is the place that compares
			// them.
			snapshot.ReadByte();
			snapshot.ReadByte();
			loadPhase = snapshot.ReadInt();
			if (cpu.SetSnapshot(snapshot) && ula.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && display.SetSnapshot(snapshot))
				success = true;
			snapshot.Close();
			return success;
		}

		public override void Memory_Reading(uint location)
		{
			// Once 15 million cycles have run, each memory read writes the low 16 bits of a fresh
			// random number to 16434 (0x4032).
			if (randomize && cpu.totalCyclesSpent > 15000000)
				memory.WriteWord(16434,(ushort)(new Random().Next()));
			// 16443 is 0x403B; with Slow forced and loading finished, reading that address clears
			// its bit 7 before the CPU sees it.
			if (forceSlowMode && location == 0x403B && loadPhase == LOAD_PHASE_DONE && cpu.totalCyclesSpent > 15000000)
				memory.WriteByte(16443,(byte)(memory.ReadByte(16443) & 0x7f));
		}
		public override void Memory_Writing(uint location)
		{
		}

		public override byte Port_Read(uint index)
		{
			// The upper address byte selects keyboard rows (active low) and the low byte selects
			// the port.
			byte outKey = (byte)(index >> 8);
			byte loc    = (byte)(index   &= 0xff);
			// With the controller's fix flag set, any port whose low nibble is 0xE is treated as
			// IN_MISC.
			if (controller.fix && (loc & 0xf) == 0x0e)
				loc = 0xFE;
			switch (loc)
			{
				case IN_PRINTER_STATUS	: return Utils.BitLogic.GetByte(true,true,true,true,true,true,true,false);
				case IN_MISC			:
				{
					// Each read of this port starts VSync on the ULA; any port write ends it
					// again.
					ula.VSync_Start();
					int qsLine = -1;
					switch (outKey)
					{
						// Exactly one zero bit selects one row; for example 0xFE reads row 0
						// (shift, Z, X, C, V).
						case 0xFE : qsLine = 0; break;
						case 0xFD : qsLine = 1; break;
						case 0xFB : qsLine = 2; break;
						case 0xF7 : qsLine = 3; break;
						case 0xEF : qsLine = 4; break;
						case 0xDF : qsLine = 5; break;
						case 0xBF : qsLine = 6; break;
						case 0x7F : qsLine = 7; break;
					}
					// With all row lines low, each of the five result bits is cleared when that
					// column is down in any row; bits 5 and 6 stay high.
					if (outKey == 0) {
						return Utils.BitLogic.GetByte(
							!(
							IsKeyDown(0,0) || IsKeyDown(1,0) || IsKeyDown(2,0) || IsKeyDown(3,0) || IsKeyDown(4,0) || IsKeyDown(5,0) || IsKeyDown(6,0) || IsKeyDown(7,0)
							),
							!(
							IsKeyDown(0,1) || IsKeyDown(1,1) || IsKeyDown(2,1) || IsKeyDown(3,1) || IsKeyDown(4,1) || IsKeyDown(5,1) || IsKeyDown(6,1) || IsKeyDown(7,1)
							),
							!(
							IsKeyDown(0,2) || IsKeyDown(1,2) || IsKeyDown(2,2) || IsKeyDown(3,2) || IsKeyDown(4,2) || IsKeyDown(5,2) || IsKeyDown(6,2) || IsKeyDown(7,2)
							),
							!(
							IsKeyDown(0,3) || IsKeyDown(1,3) || IsKeyDown(2,3) || IsKeyDown(3,3) || IsKeyDown(4,3) || IsKeyDown(5,3) || IsKeyDown(6,3) || IsKeyDown(7,3)
							),
							!(
							IsKeyDown(0,4) || IsKeyDown(1,4) || IsKeyDown(2,4) || IsKeyDown(3,4) || IsKeyDown(4,4) || IsKeyDown(5,4) || IsKeyDown(6,4) || IsKeyDown(7,4)
							),
							true,true,false
							);
					}
					// Patterns with several zero bits combine the rows whose bits are clear, so a
					// key down in any selected row pulls its column bit low.
					if (qsLine == -1) {
						bool b0, b1, b2, b3, b4;
						b0 = b1 = b2 = b3 = b4 = false;
						for (int i = 0; i < 8; i++)
						{
							if ((outKey & (1 << (i))) == 0)
							{
								b0 |= IsKeyDown(i,0);
								b1 |= IsKeyDown(i,1);
								b2 |= IsKeyDown(i,2);
								b3 |= IsKeyDown(i,3);
								b4 |= IsKeyDown(i,4);
							}
						}
						return Utils.BitLogic.GetByte(
							!b0,
							!b1,
							!b2,
							!b3,
							!b4,
							true,true,false
							);
					} else {
						return Utils.BitLogic.GetByte(
							!IsKeyDown(qsLine,0),
							!IsKeyDown(qsLine,1),
							!IsKeyDown(qsLine,2),
							!IsKeyDown(qsLine,3),
							!IsKeyDown(qsLine,4),
							true,true,false
							);
					}
				}
				default:
					Console.WriteLine("Port read: "+loc.ToString("X2"));
					// Unhandled ports are logged and read as 0xFF when noJoystick is set, else 0.
					return (byte)(noJoystick ? 0xFF : 0);
			}
		}
		public override void Port_Write(uint index,byte val)
		{
			byte loc = (byte)(index & 0xff);
			switch (loc)
			{
				case OUT_DISABLE_NMI	: ula.generateNMI = false; break;
				case OUT_ENABLE_NMI		:
					// With NMIFix, turning NMI on from off also asks the CPU for state 8 before
					// the flag is set.
					if (nmiFix && !ula.generateNMI)
						cpu.ChangeState(8);
					ula.generateNMI = true;
					break;
				case OUT_TERMINATE_VSYNC: break;
				default					:
					Console.WriteLine("Port write: "+loc.ToString("X2")+","+val.ToString("X2"));
					break;
			}
			ula.VSync_End();
		}

		/// <summary>
		/// Maps the eight 5-column rows of the keyboard matrix to host keys; positions outside it
		/// give Keys.None.
		/// </summary>
		public Keys GetKey(int row, int column) {
			switch (row)
			{
				case  0 :
					switch (column) {
						case  0 : return Keys.LeftShift;
						case  1 : return Keys.Z;
						case  2 : return Keys.X;
						case  3 : return Keys.C;
						case  4 : return Keys.V;
					}
					break;
				case  1 :
					switch (column) {
						case  0 : return Keys.A;
						case  1 : return Keys.S;
						case  2 : return Keys.D;
						case  3 : return Keys.F;
						case  4 : return Keys.G;
					}
					break;
				case  2 :
					switch (column) {
						case  0 : return Keys.Q;
						case  1 : return Keys.W;
						case  2 : return Keys.E;
						case  3 : return Keys.R;
						case  4 : return Keys.T;
					}
					break;
				case  3 :
					switch (column) {
						case  0 : return Keys.D1;
						case  1 : return Keys.D2;
						case  2 : return Keys.D3;
						case  3 : return Keys.D4;
						case  4 : return Keys.D5;
					}
					break;
				case  4 :
					switch (column) {
						case  0 : return Keys.D0;
						case  1 : return Keys.D9;
						case  2 : return Keys.D8;
						case  3 : return Keys.D7;
						case  4 : return Keys.D6;
					}
					break;
				case  5 :
					switch (column) {
						case  0 : return Keys.P;
						case  1 : return Keys.O;
						case  2 : return Keys.I;
						case  3 : return Keys.U;
						case  4 : return Keys.Y;
					}
					break;
				case  6 :
					switch (column) {
						case  0 : return Keys.Enter;
						case  1 : return Keys.L;
						case  2 : return Keys.K;
						case  3 : return Keys.J;
						case  4 : return Keys.H;
					}
					break;
				case  7 :
					switch (column) {
						case  0 : return Keys.Space;
						case  1 : return Keys.OemPeriod;
						case  2 : return Keys.M;
						case  3 : return Keys.N;
						case  4 : return Keys.B;
					}
					break;
			}
			return Keys.None;
		}
		/// <summary>
		/// Keys count only after loading is done, so the host keyboard cannot disturb the scripted
		/// start-up.
		/// </summary>
		public bool IsKeyDown(int row,int column)
		{
			switch (loadPhase)
			{
				case LOAD_PHASE_DONE :
					Keys key = GetKey(row,column);
					if (key != Keys.None) { if (keyboard.IsKeyPressed(key)) return true; }
					// Extra host keys press two matrix positions, shift (row 0, column 0) plus
					// another key; for example Back reports both shift and row 4 column 0.
					if (row == 0 && column == 0                      ) { if (keyboard.IsKeyPressed( Keys.RightShift )) return true; }
					if (row == 0 && column == 0 || row == 4 && column == 0) { if (keyboard.IsKeyPressed( Keys.Back        )) return true; }
					if (row == 0 && column == 0 || row == 7 && column == 1) { if (keyboard.IsKeyPressed( Keys.OemComma   )) return true; }
					if (row == 0 && column == 0 || row == 0 && column == 2) { if (keyboard.IsKeyPressed( Keys.OemSemicolon)) return true; }
					if (row == 0 && column == 0 || row == 0 && column == 1) { if (keyboard.IsKeyPressed( Keys.OemQuotes   )) return true; }
					if (row == 0 && column == 0 || row == 6 && column == 3) { if (keyboard.IsKeyPressed( Keys.OemMinus   )) return true; }
					if (row == 0 && column == 0 || row == 6 && column == 2) { if (keyboard.IsKeyPressed( Keys.OemPlus    )) return true; }
					break;
			}
			return false;
		}

		void LoadSnapshot()
		{
			string z80 = System.Text.Encoding.Default.GetString(programROM);
			((ZilogZ80)(cpu)).programCounter    = Convert.ToUInt16("0x"+z80.Substring( 10,4),16);
			((ZilogZ80)(cpu)).stackPointer      = Convert.ToUInt16("0x"+z80.Substring( 22,4),16);
			((ZilogZ80)(cpu)).registerHL        = Convert.ToUInt16("0x"+z80.Substring( 31,4),16);
			((ZilogZ80)(cpu)).registerHL_       = Convert.ToUInt16("0x"+z80.Substring( 43,4),16);
			((ZilogZ80)(cpu)).registerDE        = Convert.ToUInt16("0x"+z80.Substring( 52,4),16);
			((ZilogZ80)(cpu)).registerDE_       = Convert.ToUInt16("0x"+z80.Substring( 64,4),16);
			((ZilogZ80)(cpu)).registerBC        = Convert.ToUInt16("0x"+z80.Substring( 73,4),16);
			((ZilogZ80)(cpu)).registerBC_       = Convert.ToUInt16("0x"+z80.Substring( 85,4),16);
			((ZilogZ80)(cpu)).registerAF        = Convert.ToUInt16("0x"+z80.Substring( 94,4),16);
			((ZilogZ80)(cpu)).registerAF_       = Convert.ToUInt16("0x"+z80.Substring(106,4),16);
			((ZilogZ80)(cpu)).registerIX        = Convert.ToUInt16("0x"+z80.Substring(115,4),16);
			((ZilogZ80)(cpu)).registerIY        = Convert.ToUInt16("0x"+z80.Substring(127,4),16);
			((ZilogZ80)(cpu)).registerI         =  (byte)Convert.ToInt32("0x"+z80.Substring(136,2),16);
			((ZilogZ80)(cpu)).registerR         =  (byte)Convert.ToInt32("0x"+z80.Substring(138,2),16);
			int index = 252;
			for (uint i = 0; i < RAM_AMOUNT; i++) {
				// A '*' starts a run: four hex digits of count, a separator, then two hex digits
				// of value, 9 characters in total; for example "*0003 FF " writes FF three times
				// and moves i on by 3.
				if (z80[index] == '*') {
					uint amount = Convert.ToUInt32("0x"+z80.Substring(index+1,4),16);
					for (uint j = 0; j < amount; j++)
						memory.WriteByte(RAM_START+i+j,(byte)Convert.ToInt32("0x"+z80.Substring(index+6,2),16));
					i += amount-1;
					index += 9;
				}
				else {
					memory.WriteByte(RAM_START+i,(byte)Convert.ToInt32("0x"+z80.Substring(index,2),16));
					// A plain byte takes two hex digits and one separator.
					index += 3;
				}
			}
		}
		bool CheckLoadStart()
		{
			// delayedStart means loading can start 12 million cycles later
			if (delayedStart && cpu.totalCyclesSpent < 12000000) return false;
			switch (loadPhase)
			{
				case LOAD_PHASE_RUN_ON		:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						// Each ON phase sets bit 0 of 0x403B and writes a word to 0x4025 when the
						// ROM reaches 0x04D1; the next OFF phase clears the bit at the same
						// address.
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) | 0x01));
						memory.WriteWord(0x4025,(ushort)0xeffb);
						loadPhase = LOAD_PHASE_RUN_OFF;
					}
					break;
				case LOAD_PHASE_RUN_OFF		:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) & 0xfe));
						loadPhase = LOAD_PHASE_ENTER_ON;
					}
					break;
				case LOAD_PHASE_ENTER_ON	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) | 0x01));
						memory.WriteWord(0x4025,(ushort)0xfdbf);
						loadPhase = LOAD_PHASE_ENTER_OFF;
					}
					break;
				case LOAD_PHASE_ENTER_OFF	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) & 0xfe));
						loadPhase = LOAD_PHASE_LOAD;
					}
					break;
				case LOAD_PHASE_LOAD		:
					// At 0x0EAF the program image goes to 0x4009 while the byte at 0x403B keeps
					// its current value, and two random words are written to 0x4032 and 0x4034.
					if (cpu.ProgramCounter() == 0xEAF)
					{
						if (programTitle.Equals("Nim")) memory.WriteByte(0x4005, 0x48);
						byte state = memory.ReadByte(0x403B);
						memory.WriteArray(0x4009,programROM);
						memory.WriteByte(0x403B, state);
						if (rerun > 0) loadPhase = LOAD_PHASE_RERUN_ON;
						else if (!loadResetLine) loadPhase = LOAD_PHASE_DONE;
						memory.WriteWord(0x4032,(ushort)(new Random().Next()));
						memory.WriteWord(0x4034,(ushort)(new Random().Next()));
					}
					else if (cpu.ProgramCounter() == 0xE91)
					{
						// Ends loading at 0x0E91 and writes image bytes 0x20 and 0x21 to 0x4029
						// and 0x402A.
						loadPhase = LOAD_PHASE_DONE;
						memory.WriteWord(0x4029,programROM[0x20]);
						memory.WriteWord(0x402a,programROM[0x21]);
					}
					break;
				case LOAD_PHASE_DONE		:
					if (gotoLine != 0 && cpu.ProgramCounter() == 0xE84)
					{
						((ZilogZ80)(cpu)).registerBC = (ushort)gotoLine;
						// Cleared so that the line is injected only once.
						gotoLine = 0;
					}
					// Only the finished phase returns true, which lets Run count cycles against
					// the frame and allows fast mode.
					return true;
				case LOAD_PHASE_RERUN_ON	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) | 0x01));
						memory.WriteWord(0x4025,(ushort)0xeffb);
						loadPhase = LOAD_PHASE_RERUN_OFF;
					}
					break;
				case LOAD_PHASE_RERUN_OFF	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) & 0xfe));
						loadPhase = LOAD_PHASE_REENTER_ON;
					}
					break;
				case LOAD_PHASE_REENTER_ON	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) | 0x01));
						memory.WriteWord(0x4025,(ushort)0xfdbf);
						loadPhase = LOAD_PHASE_REENTER_OFF;
					}
					break;
				case LOAD_PHASE_REENTER_OFF	:
					if (cpu.ProgramCounter() == 0x4d1)
					{
						memory.WriteByte(0x403b,(byte)(memory.ReadByte(0x403b) & 0xfe));
						// Each pass through the four rerun phases lowers rerun; for example rerun
						// = 2 runs the sequence twice and then ends in LOAD_PHASE_DONE.
						rerun--;
						if (rerun > 0) loadPhase = LOAD_PHASE_RERUN_ON;
						else loadPhase = LOAD_PHASE_DONE;
					}
					break;
			}
			return false;
		}
		public bool IsLoading()
		{
			return loadPhase != LOAD_PHASE_DONE;
		}


		public override void Update()
		{
		}
		public override bool Run()
		{
			if (!base.Run()) return false;
			// The frame budget is 64170 cycles times the speed multiplier, for example 128340 with
			// Speed2.
			int cyclesPerFrame = CPU_CYCLES_PER_FRAME*increaseSpeed;
			while (cyclesPerFrame > 0)
			{
				if (!cpu.Run()) return false;
				// Unless Mem2Ret is set, execution at 0x8000 or above with no pending state
				// requests CPU state 4.
				if (!mem2Ret && (cpu.ProgramCounter() >= 0x8000) && (cpu.pendingState == 0))
					cpu.ChangeState(4);
				cyclesPerFrame -= cpu.cyclesSpent;
				bool canRunFast = CheckLoadStart();
				// During loading the spent cycles are added back, so one Run call keeps stepping
				// until loading finishes or the budget runs out afterwards.
				if (!canRunFast) cyclesPerFrame += cpu.cyclesSpent;
				ula.Run(cpu.cyclesSpent,canRunFast && forceFastMode);
			}
			return true;
		}

		public override bool Debug(Debugger debugger)
		{
			if (!base.Debug(debugger)) return false;
			// Debug uses the plain frame budget with no speed multiplier and no restored cycles,
			// and stops early when the debugger reports a break.
			int cyclesPerFrame = CPU_CYCLES_PER_FRAME;
			while (cyclesPerFrame > 0)
			{
				if (!cpu.Run()) return false;
				if (!mem2Ret && (cpu.ProgramCounter() >= 0x8000) && (cpu.pendingState == 0))
					cpu.ChangeState(4);
				cyclesPerFrame -= cpu.cyclesSpent;
				bool canRunFast = CheckLoadStart();
				ula.Run(cpu.cyclesSpent,canRunFast && forceFastMode);
				// The break check depends on whether the CPU is in state 32 or has state 32
				// pending.
				if      ( (cpu.state == 32) && (cpu.pendingState != 16) )
				{ if (debugger.CheckBreak()) break; }
				else if ( (cpu.state != 32) && (cpu.pendingState == 32) && debugger.CheckBreak())
				{ break; }
			}
			return true;
		}

		public override bool Terminate()
		{
			if (!base.Terminate()) return false;
			return true;
		}
	}
}
