/*
 * Emulates a scanline video chip that turns display-list data in emulated memory into pixels on a
 * Display surface. Memory_Writing records the last register written in 0x20–0x3F, and
 * RegisterUpdateCheck applies it when a Run batch ends; Memory_Reading patches the status byte
 * before the CPU sees it. Run advances one column per cycle over 228 columns and 262 lines. At
 * column 0 of each visible line it reads the next display-list-list entry (DisplayLists_Create) or
 * steps within the current zone (DisplayLists_NewLine). At column 68 it builds the line's active
 * lists (DisplayLists_PrepareDraw), then decodes two pixels per column. The snapshot and UI
 * methods read and write this shared state.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using Pantheon.Emulators;

namespace Pantheon.Emulators
{
// Device to emulate Atari 7800 VBC
public class MARIA
{	// MARIA Registers
	/// <summary>
	/// Every address from BACKGRND to P7C3 is a register. Memory_Writing notes a write anywhere in
	/// that span, and RegisterUpdateCheck acts only on the addresses that have a case there.
	/// BACKGRND fills colour slot 0.
	/// </summary>
	public const uint BACKGRND		= 0x0020;
	/// <summary>
	/// Palette n's three colour registers PnC1..PnC3 fill colorIndex/color slots 3n+1 to 3n+3. For
	/// example, P2C3 goes to slot 3*2+3 = 9.
	/// </summary>
	public const uint P0C1			= 0x0021;
	public const uint P0C2			= 0x0022;
	public const uint P0C3			= 0x0023;
	/// <summary>
	/// A write here stalls the CPU (Device.State.WSYNC) until Run reaches the end of the current
	/// line, subject to wsyncFix.
	/// </summary>
	public const uint WSYNC			= 0x0024;
	
	public const uint P1C1			= 0x0025;
	public const uint P1C2			= 0x0026;
	public const uint P1C3			= 0x0027;
	/// <summary>
	/// Never handled on write; Memory_Reading sets bit 7 of this byte while the beam is outside the
	/// visible lines.
	/// </summary>
	public const uint MSTAT			= 0x0028;
	
	public const uint P2C1			= 0x0029;
	public const uint P2C2			= 0x002A;
	public const uint P2C3			= 0x002B;
	/// <summary>
	/// DPPH and DPPL are combined into displayListListAddress, which Run copies into the working
	/// pointer only when the frame reaches VERTICAL_VISIBLE_START.
	/// </summary>
	public const uint DPPH			= 0x002C;
	
	public const uint P3C1			= 0x002D;
	public const uint P3C2			= 0x002E;
	public const uint P3C3			= 0x002F;
	public const uint DPPL			= 0x0030;
	
	public const uint P4C1			= 0x0031;
	public const uint P4C2			= 0x0032;
	public const uint P4C3			= 0x0033;
	/// <summary>
	/// Holds the high byte of the character set address; RegisterUpdateCheck multiplies it by
	/// 0x100.
	/// </summary>
	public const uint CHARBASE		= 0x0034;
	
	public const uint P5C1			= 0x0035;
	public const uint P5C2			= 0x0036;
	public const uint P5C3			= 0x0037;
	/// <summary>
	/// Only named by Disassemble; writes to it change no emulator state.
	/// </summary>
	public const uint OFFSET		= 0x0038;
	
	public const uint P6C1			= 0x0039;
	public const uint P6C2			= 0x003A;
	public const uint P6C3			= 0x003B;
	/// <summary>
	/// Bits of this register pick DMA on/off, two-byte characters, transparency and the read mode
	/// that PrepareDraw uses to choose a graphics mode.
	/// </summary>
	public const uint CTRL			= 0x003C;
	
	public const uint P7C1			= 0x003D;
	public const uint P7C2			= 0x003E;
	public const uint P7C3			= 0x003F;
	
	/// <summary>
	/// Values stored in DisplayList.graphicsMode. PrepareDraw selects them from writeMode, readMode
	/// and the palette number, and Run's decoder switches on them.
	/// </summary>
	public const int MODE_160A      = 0;
	public const int MODE_160B      = 1;
	public const int MODE_320A      = 2;
	public const int MODE_320B      = 3;
	public const int MODE_320C      = 4;
	public const int MODE_320D      = 5;
	
	// Constants
	private const int HORIZONTAL_LINE = 228;
	private const int HORIZONTAL_BLANK = 0;
	/// <summary>
	/// First column where pixels are produced. Header x positions are stored with this value added,
	/// so an x byte of 0 starts at column 68.
	/// </summary>
	private const int HORIZONTAL_VISIBLE = 68;
	private const int VERTICAL_LINES = 262;
	private const int VERTICAL_BLANK = 0;
	private const int VERTICAL_VISIBLE_START = 15;
	private const int VERTICAL_VISIBLE_END = 258;
	
	// Internal state
	private int verticalPos;
	/// <summary>
	/// Counts columns 0..227 within a line. Column 0 fetches display lists, and columns from 68
	/// onward draw.
	/// </summary>
	private int horizontalPos;
	/// <summary>
	/// Recomputed only at each line change, as enabled &amp;&amp; enabled_DMA inside the visible
	/// lines. Toggling either flag mid-line therefore takes effect on the next line.
	/// </summary>
	private bool visible;
	/// <summary>
	/// True only on lines between VERTICAL_DRAWABLE_START and VERTICAL_DRAWABLE_END, which are the
	/// only lines that write pixels.
	/// </summary>
	private bool drawable;
	private bool artifacting;
	/// <summary>
	/// artifactingMin and artifactingMax are row numbers; Run multiplies them by SCREEN_WIDTH to
	/// get the pixel span passed to ApplyArtifacting.
	/// </summary>
	private int artifactingMin;
	private int artifactingMax;
	private bool forceDLI;
	private bool wsync;
	/// <summary>
	/// 0 makes every WSYNC write stall the CPU. 2 stalls unless the word at the CPU's program
	/// counter is 0x2485. Any other value never stalls.
	/// </summary>
	private int wsyncFix;
	
	/// <summary>
	/// Public switch that, together with enabled_DMA, decides whether visible lines fetch and draw.
	/// </summary>
	public bool enabled;
	/// <summary>
	/// Cleared when CTRL bit 5 (value 32) is set.
	/// </summary>
	private bool enabled_DMA;
	/// <summary>
	/// Comes from CTRL bit 2 being clear. In this class it is only saved, restored and reported.
	/// </summary>
	private bool transparentMode = true;
	/// <summary>
	/// Set from bit 7 of each extended header and inherited by the normal headers that follow it in
	/// the same zone. Run resets it to false at the top of each frame.
	/// </summary>
	private bool writeMode;
	/// <summary>
	/// CTRL bits 1-0. The values 2 and 3 pick the 320 modes in PrepareDraw; 0 and 1 fall through to
	/// the 160 modes.
	/// </summary>
	private int readMode;
	
	private bool twoByteCharacters;
	private ushort characterSetAddress;
	/// <summary>
	/// displayListListAddress is the start of the entry table set through DPPH/DPPL.
	/// displayListListPointer walks it, advancing three bytes per entry as DisplayLists_Create
	/// reads each one.
	/// </summary>
	private ushort displayListListAddress;
	private ushort displayListListPointer;
	private ushort displayListAddress;
	/// <summary>
	/// Low four bits of the entry's control byte. A zone spans height+1 lines, so a height of 7
	/// gives 8 lines.
	/// </summary>
	private int displayListHeight;
	/// <summary>
	/// Counts down from the height to 0 over a zone's lines, and a value of 0 at column 0 makes Run
	/// read the next entry. It also picks the graphics row: the first line reads dataAddress +
	/// height*256 and the last reads dataAddress itself.
	/// </summary>
	private ushort displayListOffset;
	private bool displayListInterrupt;
	/// <summary>
	/// Run adds twice this value to its remaining cycle count whenever a display-list interrupt is
	/// raised.
	/// </summary>
	private int displayListInterruptCycles;
	/// <summary>
	/// Selects how display-list interrupts are timed. 0 raises them on the entry's own line, 1 and
	/// 2 look ahead at following entries, and the value also shifts Memory_Reading's status window
	/// up by that many lines.
	/// </summary>
	private int displayListInterruptFix = 2;
	/// <summary>
	/// Holds 0x1000 and/or 0x0800, taken from bits 6 and 5 of the entry's control byte. A graphics
	/// fetch at an address of 0x8000 or above with any of these bits set reads as zero.
	/// </summary>
	private int holyDMAMask;
	/// <summary>
	/// When set, DisplayLists_NewLine re-reads each header's palette and x position on every line
	/// of a zone, not only on its first line.
	/// </summary>
	private bool perScanLineUpdate;
	/// <summary>
	/// A header whose data address equals this value is read but not counted, so the next header
	/// overwrites its slot.
	/// </summary>
	private ushort skipDisplayList;
	/// <summary>
	/// When set, lists starting beyond column 228 are left out of the line.
	/// </summary>
	private bool displayListMarginFix;
	/// <summary>
	/// When set, a list that starts on screen and runs past column 296 is also drawn as a copy
	/// shifted 256 columns left.
	/// </summary>
	private bool displayListWrapFix;
	
	/// <summary>
	/// Caps how many headers one zone can hold; any headers beyond 64 are ignored.
	/// </summary>
	private const int DISPLAY_LISTS = 64;
	/// <summary>
	/// Pool of DisplayList objects created once in the constructor and reused for every zone. Only
	/// the first displayLists entries are current.
	/// </summary>
	private DisplayList[] displayList = new DisplayList[DISPLAY_LISTS];
	private int displayLists;
	/// <summary>
	/// Rebuilt at column 68 of each drawn line. Entries are removed as Run reaches their end
	/// column, and later entries paint over earlier ones.
	/// </summary>
	private List<DisplayList> scanLineDL = new List<DisplayList>();
	/// <summary>
	/// Optional second terminator for header parsing: a header whose second byte equals this value
	/// and whose first byte is 0 ends the zone.
	/// </summary>
	private int displayListEnd;
	
	/// <summary>
	/// One background slot plus 8 palettes of 3 colours each: 1 + 24 = 25.
	/// </summary>
	public const int COLORS = 25;
	/// <summary>
	/// colorIndex keeps the raw register bytes, which are what snapshots save. color caches the
	/// matching display.palette entries, which are what Run writes to the surface.
	/// </summary>
	public byte[] colorIndex = new byte[COLORS];
	public Color[] color = new Color[COLORS];
	
	public Device device;
	public Memory memory;
	public Display display;
	
	// Light gun
	private int lightGunCounter;
	/// <summary>
	/// -1 means no hit is in progress. Otherwise it counts how many further calls still report
	/// light before the sensor stops.
	/// </summary>
	private int lightGunDetectedColumn = -1;
	
	/// <summary>
	/// Defaults that the Graphics element can replace. Each drawn line gives 160 columns × 2 pixels
	/// = 320, matching the default width.
	/// </summary>
	public int SCREEN_WIDTH = 320;
	public int SCREEN_HEIGHT = 192;
	public int SCREEN_COLORS = 256;
	public float SCREEN_ASPECT_RATIO = 1.6f;
	
	/// <summary>
	/// HORIZONTAL_DRAWABLE and HORIZONTAL_END only scale the light gun cursor and the status screen
	/// X; pixel output itself starts at HORIZONTAL_VISIBLE. By default the drawable lines are 15+25
	/// = 40 up to but not including 40+192 = 232, i.e. 192 lines.
	/// </summary>
	private int HORIZONTAL_DRAWABLE = HORIZONTAL_VISIBLE;
	private int HORIZONTAL_END = HORIZONTAL_LINE;
	private int VERTICAL_DRAWABLE_START = VERTICAL_VISIBLE_START + 25;
	private int VERTICAL_DRAWABLE_END =	VERTICAL_VISIBLE_START + 25 + 192;
	
	/// <summary>
	/// RGB byte triples handed to the Display constructor; register bytes later index the resulting
	/// display.palette.
	/// </summary>
	public byte[] ntscPallete = {
	0, 0, 0, 		37, 37, 37, 		52, 52, 52, 	79, 79, 79, 	91, 91, 91, 	105, 105, 105, 	123, 123, 123, 	138, 138, 138,	
	167, 167, 167, 	185, 185, 185, 		197, 197, 197, 	208, 208, 208, 	215, 215, 215, 	225, 225, 225, 	244, 244, 244, 		255, 255, 255,
	76, 50, 0, 		98, 58, 0, 			123, 74, 0, 	154, 96, 0, 	181, 116, 0, 	204, 133, 0, 	231, 158, 8, 		247, 175, 16,
	255, 195, 24, 	255, 208, 32, 		255, 216, 40, 	255, 223, 48, 	255, 230, 59, 	255, 244, 64, 	255, 250, 75, 		255, 255, 80,
	153, 37, 0, 	170, 37, 0, 		180, 37, 0, 	211, 48, 0, 	221, 72, 2, 	226, 80, 9, 	244, 103, 0, 		244, 117, 16,
	255, 158, 16, 	255, 172, 32, 		255, 186, 58, 	255, 191, 80, 	255, 198, 109, 	255, 213, 128, 	255, 228, 144, 		255, 230, 153,
	152, 12, 12, 	153, 12, 12, 		194, 19, 0, 	211, 19, 0, 	226, 53, 0, 	227, 64, 0, 	228, 64, 32, 		229, 82, 48,
	253, 120, 84, 	255, 138, 106, 		255, 152, 124, 	255, 164, 139, 	255, 179, 158, 	255, 194, 178, 	255, 208, 186, 		255, 215, 192,
	153, 0, 0, 		169, 0, 0, 			194, 4, 0, 		211, 4, 0, 		218, 4, 0, 		219, 8, 0, 		228, 32, 32, 		246, 64, 64,
	251, 112, 112, 	251, 126, 126, 		251, 143, 143, 	255, 159, 159, 	255, 171, 171, 	255, 185, 185, 	255, 201, 201, 		255, 207, 207,
	126, 0, 80, 	128, 0, 80, 		128, 0, 	95, 149, 11, 	116, 170, 34, 	136, 187, 47, 	154, 206, 63, 		173, 215, 90,
	182, 228, 103, 	195, 239, 114, 		206, 251, 126, 	218, 255, 141, 	225, 255, 157, 	229, 255, 165, 	231, 255, 175, 		234, 255, 184, 236,
	72, 0, 108, 	92, 4, 136, 		101, 13, 144, 	123, 35, 167, 	147, 59, 191, 	157, 69, 201, 	167, 79, 211, 		178, 90, 222,
	189, 101, 233, 	197, 109, 241, 		206, 118, 250, 	213, 131, 255, 	218, 144, 255, 	222, 156, 255, 	226, 169, 255, 		230, 182, 255,
	27, 0, 112, 	34, 27, 141, 		55, 48, 162, 	72, 65, 179, 	89, 82, 196, 	99, 92, 206, 	111, 104, 218, 		125, 118, 232,
	135, 128, 248, 	147, 140, 255, 		157, 151, 255, 	168, 163, 255, 	179, 175, 255, 	188, 184, 255, 	196, 193, 255, 		218, 209, 255,
	0, 13, 127, 	0, 18, 167, 		0, 24, 192, 	10, 43, 209, 	27, 74, 227, 	47, 88, 240, 	55, 104, 255, 		73, 121, 255,
	91, 133, 255, 	109, 150, 255, 		127, 163, 255, 	140, 173, 255, 	150, 180, 255, 	168, 192, 255, 	183, 203, 255, 		198, 214, 255,
	0, 41, 90, 		0, 56, 118, 		0, 72, 146, 	0, 92, 172, 	0, 113, 198, 	0, 134, 208, 	10, 155, 223, 		26, 168, 236,
	43, 182, 255, 	63, 194, 255, 		69, 203, 255, 	89, 211, 255, 	127, 218, 255, 	143, 222, 255, 	160, 226, 255, 		176, 235, 255,
	0, 74, 0, 		0, 76, 0, 			0, 106, 32, 	80, 142, 121, 	64, 153, 153, 	0, 156, 170, 	0, 161, 187, 		1, 164, 204,
	3, 165, 215, 	5, 218, 226, 		24, 229, 255, 	52, 234, 255, 	73, 239, 255, 	102, 242, 255, 	132, 244, 255, 		158, 249, 255,
	0, 74, 0, 		0, 93, 0, 			0, 112, 0, 		0, 131, 0, 		0, 149, 0, 		0, 171, 0, 		7, 189, 7, 			10, 208, 10,
	26, 213, 64, 	90, 241, 119, 		130, 239, 167, 	132, 237, 209, 	137, 255, 237, 	125, 255, 255, 	147, 255, 255, 		155, 255, 255,
	34, 74, 3, 		39, 83, 4, 			48, 100, 5, 	60, 119, 12, 	69, 140, 17, 	90, 165, 19, 	27, 210, 9, 		31, 221, 0,
	61, 205, 45, 	61, 205, 48, 		88, 204, 64, 	96, 211, 80, 	162, 236, 85, 	179, 242, 74, 	187, 246, 93, 		196, 248, 112,
	46, 63, 12, 	54, 74, 15, 		64, 86, 21, 	70, 95, 23, 	87, 119, 26, 	101, 133, 28, 	116, 147, 29, 		143, 165, 37,
	173, 183, 44, 	188, 199, 48, 		201, 213, 51, 	212, 224, 59, 	224, 236, 66, 	234, 246, 69, 	240, 253, 71, 		244, 255, 111,
	85, 36, 0, 		90, 44, 0, 			108, 59, 0, 	121, 75, 0,	 	185, 117, 0, 	187, 133, 0, 	193, 161, 32, 		208, 176, 47,
	222, 190, 63, 	230, 198, 69, 		237, 205, 87, 	245, 219, 98, 	251, 229, 105, 	252, 238, 111, 	253, 243, 119, 		253, 243, 127,
	92, 39, 0, 		92, 47, 0, 			113, 59, 0, 	123, 72, 0, 		185, 104, 32, 	187, 114, 32, 	197, 134, 41, 		215, 150, 51,
	230, 164, 64, 	244, 177, 75, 		253, 193, 88, 	255, 204, 85, 	255, 212, 97, 	255, 221, 105, 	255, 230, 121, 		255, 234, 152
	};

	/// <summary>
	/// 0x7FFFFFFF means no register write is pending. Only the last register written during a Run
	/// batch is applied, because a later write replaces the location.
	/// </summary>
	public uint registerLocation = 0x7FFFFFFF;
	
	// Emulation
	public MARIA(Device device)
	{
		// The device's memory is cached here, and every register, display-list and graphics read
		// in this class goes through it.
		this.device = device;
		memory = device.memory;

		// Set settings from drivers
		XmlElement screen = DOM.GetChild(device.programElem, "Graphics");
		// Without a Graphics element, all the field defaults above stay in force.
		if (screen != null) {
			// Screen resolution
			if (DOM.GetValue(screen) != null)
			{
				// Keeps the displayed shape when the height changes. For example, going from 192
				// to 240 lines scales 1.6 by 192/240, giving 1.28.
				float tmp = SCREEN_HEIGHT;
				SCREEN_WIDTH = Text.GetWidth(DOM.GetValue(screen));
				SCREEN_HEIGHT = Text.GetHeight(DOM.GetValue(screen));
				SCREEN_ASPECT_RATIO *= tmp / SCREEN_HEIGHT;
			}
			
			// Screen Aspect ratio
			if (DOM.HasAttribute(screen, "aspect"))
			{
				// An explicit aspect attribute replaces any value computed from the resolution.
				SCREEN_ASPECT_RATIO = DOM.GetAttributeFloat(screen, "aspect");
			}
			
			// Visibility
			if (DOM.HasAttribute(screen, "vsync"))
			{
				// Moves the first drawn line down by the given count of lines.
				VERTICAL_DRAWABLE_START += DOM.GetAttributeInt(screen, "vsync");
			}
			if (DOM.HasAttribute(screen, "hsync"))
			{
				// Shifts only the light gun and status reference column, not where pixels are
				// drawn.
				HORIZONTAL_DRAWABLE += DOM.GetAttributeInt(screen, "hsync");
			}
			// Recomputed so the number of drawn lines equals SCREEN_HEIGHT after any vsync shift
			// or resolution change.
			VERTICAL_DRAWABLE_END = VERTICAL_DRAWABLE_START + SCREEN_HEIGHT;

			// Special modes
			forceDLI = DOM.HasAttribute(screen, "forceDLI");
			
			if (DOM.HasAttribute(screen, "wsyncFix")) {
				wsyncFix = DOM.GetAttributeInt(screen, "wsyncFix");
			}
			
			if (DOM.HasAttribute(screen, "dlEnd"))
			{
				displayListEnd = DOM.GetAttributeInt(screen, "dlEnd");
			}
			if (DOM.HasAttribute(screen, "dlMarginFix"))
			{
				displayListMarginFix = true;
			}
			if (DOM.HasAttribute(screen, "dlWrapFix"))
			{
				displayListWrapFix = true;
			}
			if (DOM.HasAttribute(screen, "dliFix"))
			{
				// Replaces the default display-list interrupt mode of 2.
				displayListInterruptFix = DOM.GetAttributeInt(screen, "dliFix");
			}
			if (DOM.HasAttribute(screen, "dliCycles"))
			{
				displayListInterruptCycles = DOM.GetAttributeInt(screen, "dliCycles");
			}
			if (DOM.HasAttribute(screen, "skipDL"))
			{
				// The value is truncated to 16 bits so it can be compared with header data
				// addresses.
				skipDisplayList = (ushort) DOM.GetAttributeInt(screen, "skipDL");
			}
			perScanLineUpdate = DOM.HasAttribute(screen, "perScanLineUpdate");
			
			// Analog artifacting
			artifacting = DOM.HasAttribute(screen, "artifacting");
			if (artifacting) {
				artifactingMin = DOM.GetAttributeRangeMin(screen, "artifacting");
				artifactingMax = DOM.GetAttributeRangeMax(screen, "artifacting");
				// A range with no upper bound (max 0) covers the full screen height.
				if (artifactingMax == 0) {
					artifactingMax = SCREEN_HEIGHT;
				}
			}
		}
		
		// Prepare display
		display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, ntscPallete, SCREEN_ASPECT_RATIO, false);
		// Publishing the display on the device lets other components reach the surface this class
		// draws into.
		device.display = display;
		
		// Create display lists
		for (int i = 0; i < DISPLAY_LISTS; i++)
		{
			// The pool must exist before Run or DisplayLists_Create touch displayList entries.
			displayList[i] = new DisplayList();
		}
	}

	/// <summary>
	/// Writes bit 7 (value 128) of MSTAT back into memory so the CPU's read of it sees the current
	/// state. The bit is set while verticalPos is before VERTICAL_VISIBLE_START -
	/// displayListInterruptFix or at/after VERTICAL_VISIBLE_END - displayListInterruptFix. With the
	/// default fix of 2, that means lines below 13 or from 256 on.
	/// </summary>
	public void Memory_Reading(uint location)
	{
		if (location == MSTAT)
		{
			uint data = memory.ReadByte(location);
			data = BitLogic.SetBit(128, 
				(verticalPos < VERTICAL_VISIBLE_START - displayListInterruptFix || verticalPos >= VERTICAL_VISIBLE_END - displayListInterruptFix), 
				data);
			memory.WriteByte(location, (byte) data);
		}
	}
	
	/// <summary>
	/// Only records the address; its effect is deferred until RegisterUpdateCheck runs at the end
	/// of the current Run call.
	/// </summary>
	public void Memory_Writing(uint location)
	{
		if ((location >= BACKGRND) && (location <= P7C3))
		{
			registerLocation = location;
		}
	}
	
	/// <summary>
	/// Reads the register's current byte from memory, updates the matching state, and then clears
	/// the pending location. A write seen here therefore acts once, after the cycles of the Run
	/// batch in which it happened.
	/// </summary>
	public void RegisterUpdateCheck()
	{
		switch (registerLocation)
		{
			case BACKGRND:
				// The byte is resolved through display.palette immediately, so Run only has to
				// copy color entries during drawing.
				byte data = memory.ReadByte(BACKGRND);
				colorIndex[0] = data;
				color[0] = display.palette[data];
				break;

				
			case P0C1:
				data = memory.ReadByte(P0C1);
				colorIndex[1] = data;
				color[1] = display.palette[data];
				break;
			case P0C2:
				data = memory.ReadByte(P0C2);
				colorIndex[2] = data;
				color[2] = display.palette[data];
				break;
			case P0C3:
				data = memory.ReadByte(P0C3);
				colorIndex[3] = data;
				color[3] = display.palette[data];
				break;
			case P1C1:
				data = memory.ReadByte(P1C1);
				colorIndex[4] = data;
				color[4] = display.palette[data];
				break;
			case P1C2:
				data = memory.ReadByte(P1C2);
				colorIndex[5] = data;
				color[5] = display.palette[data];
				break;
			case P1C3:
				data = memory.ReadByte(P1C3);
				colorIndex[6] = data;
				color[6] = display.palette[data];
				break;
			case P2C1:
				data = memory.ReadByte(P2C1);
				colorIndex[7] = data;
				color[7] = display.palette[data];
				break;
			case P2C2:
				data = memory.ReadByte(P2C2);
				colorIndex[8] = data;
				color[8] = display.palette[data];
				break;
			case P2C3:
				data = memory.ReadByte(P2C3);
				colorIndex[9] = data;
				color[9] = display.palette[data];
				break;
			case P3C1:
				data = memory.ReadByte(P3C1);
				colorIndex[10] = data;
				color[10] = display.palette[data];
				break;
			case P3C2:
				data = memory.ReadByte(P3C2);
				colorIndex[11] = data;
				color[11] = display.palette[data];
				break;
			case P3C3:
				data = memory.ReadByte(P3C3);
				colorIndex[12] = data;
				color[12] = display.palette[data];
				break;
			case P4C1:
				data = memory.ReadByte(P4C1);
				colorIndex[13] = data;
				color[13] = display.palette[data];
				break;
			case P4C2:
				data = memory.ReadByte(P4C2);
				colorIndex[14] = data;
				color[14] = display.palette[data];
				break;
			case P4C3:
				data = memory.ReadByte(P4C3);
				colorIndex[15] = data;
				color[15] = display.palette[data];
				break;
				
			case P5C1:
				data = memory.ReadByte(P5C1);
				colorIndex[16] = data;
				color[16] = display.palette[data];
				break;
			case P5C2:
				data = memory.ReadByte(P5C2);
				colorIndex[17] = data;
				color[17] = display.palette[data];
				break;
			case P5C3:
				data = memory.ReadByte(P5C3);
				colorIndex[18] = data;
				color[18] = display.palette[data];
				break;
			case P6C1:
				data = memory.ReadByte(P6C1);
				colorIndex[19] = data;
				color[19] = display.palette[data];
				break;
			case P6C2:
				data = memory.ReadByte(P6C2);
				colorIndex[20] = data;
				color[20] = display.palette[data];
				break;
			case P6C3:
				data = memory.ReadByte(P6C3);
				colorIndex[21] = data;
				color[21] = display.palette[data];
				break;
			case P7C1:
				data = memory.ReadByte(P7C1);
				colorIndex[22] = data;
				color[22] = display.palette[data];
				break;
			case P7C2:
				data = memory.ReadByte(P7C2);
				colorIndex[23] = data;
				color[23] = display.palette[data];
				break;
			case P7C3:
				data = memory.ReadByte(P7C3);
				colorIndex[24] = data;
				color[24] = display.palette[data];
				break;
			// The CPU is released from WSYNC state at the next line end in Run, which clears
			// wsync.
			case WSYNC:
				// Check for homebrew that misses the WSYNC and uses a CMP instead
				if (wsyncFix == 0 || (wsyncFix == 2 && memory.ReadWord(device.cpu.ProgramCounter()) != 0x2485))
				{
					wsync = true;
					device.cpu.ChangeState(Device.State.WSYNC);
				}
				break;
			case DPPH:
			case DPPL:
				// Either half triggers a rebuild from both bytes, e.g. DPPH 0x18 and DPPL 0x80
				// give 0x1880. The new table takes effect at the next VERTICAL_VISIBLE_START.
				byte hi = memory.ReadByte(DPPH);
				byte lo = memory.ReadByte(DPPL);
				displayListListAddress = (ushort) ((hi * 0x100) + lo);
				break;
			case CHARBASE:
				byte charset = memory.ReadByte(CHARBASE);
				// For example, 0xE0 gives 0xE000. Each indirect list copies this value on the
				// first line where its own charSetAddress is 0.
				characterSetAddress = (ushort) (charset * 0x100);
				break;
			case CTRL:
				// Bit 5 (32) set turns DMA off, bit 4 (16) enables two-byte characters, bit 2 (4)
				// clear means transparent, and bits 1-0 are the read mode.
				data = memory.ReadByte(registerLocation);
				enabled_DMA = (BitLogic.IsSet(32, data) == false);
				twoByteCharacters = BitLogic.IsSet(16, data);
				transparentMode = (BitLogic.IsSet(4, data) == false);
				readMode = (data & 3);
				break;
		}
		// Also cleared for addresses with no case, such as MSTAT or OFFSET, so those writes have
		// no effect.
		registerLocation = 0x7FFFFFFF;
	}

	/// <summary>
	/// Each call is one step of a counter-based sensor scan. Once a hit is found it keeps reporting
	/// light for a random count of further calls, then stays dark until the frame wraps and Run
	/// resets the state.
	/// </summary>
	public bool LightGunSensorSeesLight()
	{
		// Converts the cursor into the drawable span, by default 192 lines and 228-68 = 160
		// columns, then adds the controller's correction offsets.
		int vertical = (int) ((VERTICAL_DRAWABLE_END - VERTICAL_DRAWABLE_START) * device.controller.cursor.y_pos) + device.controller.verticalFix;
		int horizontal = (int) ((HORIZONTAL_END - HORIZONTAL_DRAWABLE) * device.controller.cursor.x_pos) + device.controller.horizontalFix;

		// After a hit, Random.Next(11) set a value from 0 to 10. Each call returns true and counts
		// it down, and once it reaches 0 every call returns false until the reset.
		if (lightGunDetectedColumn != -1) {
			// Still exiting from previous sensor activation
			if (lightGunDetectedColumn == 0) {
				return false;
			} else {
				lightGunDetectedColumn--;
				return true;
			}
		}
		
		// Regular detection
		int lightGunLine = lightGunCounter / VERTICAL_VISIBLE_START;
		int lightGunColumn = lightGunCounter % VERTICAL_VISIBLE_START;

		// The target column is (horizontal + 12) / 11, so horizontal 80 targets column 8. The
		// counter only advances on misses, so the scan stops at the first hit.
		if (lightGunColumn == (horizontal + 12) / 11 && lightGunLine >= vertical) {
			lightGunDetectedColumn = new Random().Next(11);
			return true;
		} else {
			lightGunCounter++;
			return false;
		}
	}
	
	/// <summary>
	/// Empty; all timing and drawing work happens in Run.
	/// </summary>
	public void Update()
	{
	}
	
	// Get current set of display lists
	private int DisplayLists_Create()
	{
		// A null table pointer leaves the previous zone's lists in place and costs no cycles.
		if (displayListListPointer == 0) return 0;
		int cyclesUsed = 0;

		// Each table entry is three bytes: control, data address high, data address low. The
		// pointer ends just past the entry, which is where the look-ahead checks below read the
		// next control byte.
		byte control = memory.ReadByte(displayListListPointer++);
			
		// Check for display list interrupt
		if (BitLogic.IsSet(0x80, control))
		{
			// The interrupt fires here only with fix 0, or on the first visible line. In the other
			// modes it is raised by the look-ahead code below, one or more lines before the
			// flagged zone.
			if (displayListInterruptFix == 0 || verticalPos == VERTICAL_VISIBLE_START) {
				device.cpu.ChangeState(Device.State.IRQ);
				cyclesUsed = displayListInterruptCycles * 2;
			}
			displayListInterrupt = true;
		}
		
		// Check for holy DMA
		holyDMAMask = 0;
		if (BitLogic.IsSet(0x40, control))
		{
			holyDMAMask |= 0x1000;
		}
		if (BitLogic.IsSet(0x20, control))
		{
			holyDMAMask |= 0x0800;
		}
		
		// Start of new display list
		ushort newAddress = (ushort) (memory.ReadByte(displayListListPointer++) * 0x100);
		newAddress += memory.ReadByte(displayListListPointer++);
		displayListAddress = newAddress;
		// Both are set to the height so the zone runs height+1 lines. For example, control 0x87
		// gives a DLI, height 7 and 8 lines, counted 7 down to 0.
		displayListHeight = (control & 15);
		displayListOffset = (ushort) (control & 15);

		// Check for T.V. Go Home special case, DLI is set on last line on scanLampCountHack
		if (displayListInterruptFix == 1 && verticalPos < VERTICAL_VISIBLE_END 
				- displayListInterruptFix) {
			if (displayListOffset == 0) {
				// Check for DLI in following line
				byte nextControl = memory.ReadByte(displayListListPointer);
				// Check for display list interrupt
				if (BitLogic.IsSet(0x80, nextControl))
				{
					device.cpu.ChangeState(Device.State.IRQ);
					cyclesUsed = displayListInterruptCycles * 2;
				}
			}
		} else 
		// Check for Pole Position II special case, DLI is triggered with 32 cycle delay
		if (displayListInterruptFix == 2 && verticalPos 
				< VERTICAL_VISIBLE_END - displayListInterruptFix) {
			if (displayListOffset == 1) {
				// Check for DLI
				byte nextControl = memory.ReadByte(displayListListPointer);
				if (BitLogic.IsSet(0x80, nextControl))
				{
					device.cpu.ChangeState(Device.State.IRQ);
					cyclesUsed = displayListInterruptCycles * 2;
				}
			} else if (displayListOffset == 0) {
				// Check for DLI in following line
				byte nextControl = memory.ReadByte(displayListListPointer);
				if ((nextControl & 15) == 0x0) {
					// Check for DLI
					nextControl = memory.ReadByte(displayListListPointer + 3);
					if (BitLogic.IsSet(0x80, nextControl))
					{
						device.cpu.ChangeState(Device.State.IRQ);
						cyclesUsed = displayListInterruptCycles * 2;
					}
				}
			}
		}
				
		// Prepare each DL
		displayLists = 0;
		// Headers end at a second byte of 0, or at a second byte equal to displayListEnd together
		// with a first byte of 0. With the default displayListEnd of 0, only the first test
		// matters.
		while ((memory.ReadByte(newAddress + 1) != 0) && (displayListEnd != memory.ReadByte(newAddress + 1) || 
				memory.ReadByte(newAddress) != 0x00))
		{
			if (displayLists == DISPLAY_LISTS) break;
			// The slot is filled even if the header is later rejected, because displayLists only
			// advances for accepted headers and the next header then reuses the same slot.
			DisplayList dList = displayList[displayLists];
			
			// A second byte whose low five bits are 0 marks a five-byte extended header. Its bytes
			// are: data low, mode flags (bit 7 write mode, bit 5 indirect), data high, palette in
			// the top three bits and width in the low five, then x.
			if ((memory.ReadByte(newAddress + 1) & 0x1F) == 0)
			{
				dList.extended = true;
				dList.address = newAddress;
				dList.dataAddress = (ushort) ((memory.ReadByte(newAddress + 2) * 0x100) + 
						memory.ReadByte(newAddress));
				// The width field counts down from 32: 0x1C gives 4 bytes, and 0 gives 32.
				dList.dataLength = (32 - (memory.ReadByte(newAddress + 3)  & 0x1F));
				dList.start = memory.ReadByte(newAddress + 4) + HORIZONTAL_VISIBLE;
				// Setting end equal to start lets PrepareDraw recognise the zone's first line when
				// deciding whether to double the length for two-byte characters.
				dList.end = dList.start;
				
				dList.palette = memory.ReadByte(newAddress + 3) >> 5;
				dList.indirectMode = (memory.ReadByte(newAddress + 1) & 0x20) == 0x20;

				// Stored in the shared field as well, because following normal headers inherit the
				// last extended header's write mode.
				writeMode = (memory.ReadByte(newAddress + 1) & 0x80) == 0x80;
				dList.writeMode = writeMode;			
				// Cleared so PrepareDraw copies the current CHARBASE value on the zone's first
				// line.
				dList.charSetAddress = 0;
				
				// Start ranges from 68 to 323. The list is kept if it starts before column 228, or
				// if its four-columns-per-byte extent passes 296 so it can wrap onto the left
				// edge. For example, x 240 with 4 bytes gives 308..324, which is kept; x 200 with
				// 4 bytes gives 268..284, which is dropped.
				if (dList.start < HORIZONTAL_END || dList.start + dList.dataLength * 4 > HORIZONTAL_END + HORIZONTAL_VISIBLE) {
					if (dList.dataAddress != skipDisplayList) {
						displayLists++;
					}
				}
				newAddress = (ushort) (newAddress + 5);
			}
			else
			{
				// A four-byte normal header has the palette and width in byte 1 and x in byte 3.
				// It is never indirect and takes the inherited writeMode.
				dList.extended = false;
				
				dList.address = newAddress;
				dList.dataAddress = (ushort) ((memory.ReadByte(newAddress + 2) * 0x100) + memory.ReadByte(newAddress));
				dList.dataLength = (32 - (memory.ReadByte(newAddress + 1) & 0x1F));
				dList.start = memory.ReadByte(newAddress + 3) + HORIZONTAL_VISIBLE;
				dList.end = dList.start;
				
				dList.palette = memory.ReadByte(newAddress + 1) >> 5;
				
				dList.writeMode = writeMode;
				dList.indirectMode = false;
				
				if (dList.start < HORIZONTAL_END || dList.start + dList.dataLength * 4 > HORIZONTAL_END + HORIZONTAL_VISIBLE) {
					if (dList.dataAddress != skipDisplayList) {
						displayLists++;
					}
				}
				newAddress = (ushort) (newAddress + 4);
			}
		}
		
		return cyclesUsed;
	}
	
	// Get first display list constructor, and clear the start/end writing cycle flag
	private int DisplayLists_NewLine()
	{
		// Runs at column 0 of every line after a zone's first. It moves the row offset down by one
		// and repeats Create's look-ahead interrupt checks.
		int cyclesUsed = 0;
		displayListOffset--;
			
		// Check for T.V. Go Home special case, DLI is set on last line on scanLampCountHack
		if (displayListInterruptFix == 1 && verticalPos < VERTICAL_VISIBLE_END 
				- displayListInterruptFix) {
			if (displayListOffset == 0) {
				// Check for DLI in following line
				byte nextControl = memory.ReadByte(displayListListPointer);
				// Check for display list interrupt
				if (BitLogic.IsSet(0x80, nextControl))
				{
					device.cpu.ChangeState(Device.State.IRQ);
					cyclesUsed = displayListInterruptCycles * 2;
				}
			}
		} else 
		// Check for Pole Position II special case, DLI is triggered 32 cycles later
		if (displayListInterruptFix == 2 && verticalPos 
				< VERTICAL_VISIBLE_END - displayListInterruptFix) {
			if (displayListOffset == 1) {
				// Check for DLI
				byte nextControl = memory.ReadByte(displayListListPointer);
				if (BitLogic.IsSet(0x80, nextControl))
				{
					device.cpu.ChangeState(Device.State.IRQ);
					cyclesUsed = displayListInterruptCycles * 2;
				}
			} else if (displayListOffset == 0) {
				// Check for DLI in following line
				byte nextControl = memory.ReadByte(displayListListPointer);
				if ((nextControl & 15) == 0x0) {
					// Check for DLI
					nextControl = memory.ReadByte(displayListListPointer + 3);
					if (BitLogic.IsSet(0x80, nextControl))
					{
						device.cpu.ChangeState(Device.State.IRQ);
						cyclesUsed = displayListInterruptCycles * 2;
					}
				}
			}
		}
		
		// Check scan line update
		if (perScanLineUpdate) {
			for (int i = 0; i < displayLists; i++) {
				DisplayList dList = displayList[i];
				if (dList.extended) {
					dList.palette = memory.ReadByte(dList.address + 3) >> 5;
					dList.start = memory.ReadByte(dList.address + 4) + HORIZONTAL_VISIBLE;
				} else {
					dList.palette = memory.ReadByte(dList.address + 1) >> 5;
					dList.start = memory.ReadByte(dList.address + 3) + HORIZONTAL_VISIBLE;
				}
			}
		}
		
		return cyclesUsed;
	}

	// Adjust start and width of display lists so they are ready to draw for the whole scan line
	private void DisplayLists_PrepareDraw()
	{
		// Rebuilt at column 68 of every drawn line because the dataPointer reset at column 0
		// invalidates any wrap skip from the previous line.
		scanLineDL.Clear();

		for (int i = 0; i < displayLists; i++)
		{
			DisplayList dList = displayList[i];
			// Write-mode lists cover two columns per data byte (160B, 320B, 320C), while the
			// others cover four (160A, 320A, 320D). end is set from dataLength accordingly.
			if (dList.writeMode)
			{
				if (readMode == 2)
				{
					if (dList.indirectMode && twoByteCharacters) {
						// Two byte character decoding
						if (dList.start == dList.end) {
							// The doubling happens only when start still equals end, which is true
							// only on a zone's first pass. Later lines of the zone keep the
							// already doubled length.
							dList.dataLength = dList.dataLength	* 2;
						}
						dList.firstChar = true;
					}
					dList.graphicsMode = MODE_320B;
					dList.end = dList.start + (2 * dList.dataLength);
					// A dataBit of 0 makes Run's 160B/320B/320C decoders fetch a byte at the first
					// column, which then sets it to 8.
					dList.dataBit = 0;
				}
				else if (readMode == 3)
				{
					if (dList.indirectMode && twoByteCharacters) {
						// Two byte character decoding
						if (dList.start == dList.end) {
							dList.dataLength = dList.dataLength	* 2;
						}
						dList.firstChar = true;
					}
					dList.graphicsMode = MODE_320C;
					dList.end = dList.start + (2 * dList.dataLength);
					dList.dataBit = 0;
				}
				else
				{
					if (dList.indirectMode && twoByteCharacters) {
						// Two byte character decoding
						if (dList.start == dList.end) {
							dList.dataLength = dList.dataLength	* 2;
						}
						dList.firstChar = true;
					}
					dList.graphicsMode = MODE_160B;
					dList.end = dList.start + (2 * dList.dataLength);
					dList.dataBit = 0;
				}
			}
			else
			{
				if (readMode == 2)
				{
					// In read mode 2, palettes 0 and 4 use 320A and all others use 320D.
					if (dList.palette == 0 || dList.palette == 4)
					{
						dList.graphicsMode = MODE_320A;
						dList.end = dList.start + (4 * dList.dataLength);
						// Starting at -1 makes the first fetch set dataBit to 7, so each column
						// reads bit pairs 7-6, 5-4 and so on.
						dList.dataBit = -1;
					}
					else
					{
						dList.graphicsMode = MODE_320D;
						dList.end = dList.start + (4 * dList.dataLength);
					}
				}
				else if (readMode == 3)
				{
					dList.graphicsMode = MODE_320A;
					dList.end = dList.start + (4 * dList.dataLength);
					dList.dataBit = -1;
				}
				else
				{
					if (dList.indirectMode && twoByteCharacters) {
						// Two byte character decoding
						if (dList.start == dList.end) {
							dList.dataLength = dList.dataLength	* 2;
						}
						dList.firstChar = true;
					}

					dList.graphicsMode = MODE_160A;
					dList.end = dList.start + (4 * dList.dataLength);
					// Starting at -2 makes the first fetch set dataBit to 6, so the first column
					// reads bits 7-6.
					dList.dataBit = -2;
				}
			}
			
			// Once copied, the character base stays fixed for the rest of the zone even if
			// CHARBASE is rewritten. A zero CHARBASE is copied again on every line.
			if (dList.indirectMode && dList.charSetAddress == 0) {
				// Update character set address on first line
				dList.charSetAddress = characterSetAddress;
			}
			
			// Only lists whose start lies outside columns 68..227 are adjusted. Create always sets
			// start at 68 or above, so a start below 68 means an earlier line of this zone already
			// shifted the list.
			if (dList.start >= HORIZONTAL_END || dList.start < HORIZONTAL_VISIBLE) 
			{
				// This undoes the earlier shift so the skip below is computed afresh from the
				// dataPointer Run reset at column 0.
				if (dList.start < HORIZONTAL_VISIBLE && dList.end > HORIZONTAL_VISIBLE) {
					dList.start += 256;
					dList.end += 256;
				}
				// If shifting 256 columns left still leaves the list ending at or past column 68,
				// it is drawn wrapped on the left edge. The leading (68 - start) columns are then
				// skipped in the data.
				if (dList.end - 256 - HORIZONTAL_VISIBLE >= 0)
				{
					dList.start -= 256;
					dList.end -= 256;
					switch (dList.graphicsMode)
					{
					case (MODE_160A):
					case (MODE_320A):
						if (dList.indirectMode && twoByteCharacters) {
							// Each two-byte character spans 8 columns. The quotient advances past
							// whole characters, and remainders of 4 or more start on the
							// character's second byte.
							dList.dataPointer += (ushort)((HORIZONTAL_VISIBLE - dList.start) / 8);
							switch ((HORIZONTAL_VISIBLE - dList.start) % 8) {
							case 1:
								dList.dataBit = -4;
								break;
							case 2:
								dList.dataBit = -6;
								break;
							case 3:
								dList.dataBit = -8;
								break;
							case 4:
								dList.firstChar = false;
								break;
							case 5:
								dList.firstChar = false;
								dList.dataBit = -4;
								break;
							case 6:
								dList.firstChar = false;
								dList.dataBit = -6;
								break;
							case 7:
								dList.firstChar = false;
								dList.dataBit = -8;
								break;
							};
							break;
						}
						// Each byte covers four columns, so the remainder picks the starting bit
						// within the byte. For example, a start of 54 skips 14 columns: 3 bytes,
						// remainder 2, dataBit -6 for 160A, and the next fetch makes it 2 (bits
						// 3-2).
						dList.dataPointer += (ushort)((HORIZONTAL_VISIBLE - dList.start) / 4);
						switch ((HORIZONTAL_VISIBLE - dList.start) % 4)
						{
						case 1:
							dList.dataBit = (dList.graphicsMode == MODE_320A) ? -3 : -4;
							break;
						case 2:
							dList.dataBit = (dList.graphicsMode == MODE_320A) ? -5 : -6;
							break;
						case 3:
							dList.dataBit = (dList.graphicsMode == MODE_320A) ? -7 : -8;
							break;
						};
						break;
						
					case (MODE_160B):
						if (dList.indirectMode && twoByteCharacters) {
							// Two byte characters
							dList.dataPointer += (ushort)((HORIZONTAL_VISIBLE - dList.start) / 4);
							switch ((HORIZONTAL_VISIBLE - dList.start) % 4)
							{
							case 1:
								dList.dataBit = -4;
								break;
							case 2:
								dList.firstChar = false;
								break;
							case 3:
								dList.firstChar = false;
								dList.dataBit = -4;
								break;
							};
							break;
						}
						break;
					}
				}
			}
			
			// With the margin fix on, lists starting after column 228 are dropped here.
			if (displayListMarginFix == false || dList.start <= HORIZONTAL_END) {
				if (displayListWrapFix && dList.start < HORIZONTAL_END && dList.end > HORIZONTAL_END + HORIZONTAL_VISIBLE) {
					// Wrap fix, used so big bitmaps stay on screen long enough and we don't end up with an artificial 
					// bitmap cutoff edge when the game doesn't expect there to be one because it doesn't add
					// a second display list with the rest of the bitmap since the width is too wide
					DisplayList tDList = new DisplayList(dList);
					// The copy is a fresh object, not a pool entry. It is added ahead of the
					// original so the original paints over it where they overlap.
					tDList.start -= 256;
					tDList.end -= 256;
					switch (tDList.graphicsMode)
					{
					case (MODE_160A):
					case (MODE_320A):
						if (tDList.indirectMode && twoByteCharacters) {
							tDList.dataPointer += (ushort)((HORIZONTAL_VISIBLE - tDList.start) / 8);
							switch ((HORIZONTAL_VISIBLE - tDList.start) % 8) {
							case 1:
								tDList.dataBit = -4;
								break;
							case 2:
								tDList.dataBit = -6;
								break;
							case 3:
								tDList.dataBit = -8;
								break;
							case 4:
								tDList.firstChar = false;
								break;
							case 5:
								tDList.firstChar = false;
								tDList.dataBit = -4;
								break;
							case 6:
								tDList.firstChar = false;
								tDList.dataBit = -6;
								break;
							case 7:
								tDList.firstChar = false;
								tDList.dataBit = -8;
								break;
							}
							break;
						}
						tDList.dataPointer += (ushort)((HORIZONTAL_VISIBLE - tDList.start) / 4);
						switch ((HORIZONTAL_VISIBLE - tDList.start) % 4)
						{
						case 1:
							tDList.dataBit = (tDList.graphicsMode == MODE_320A) ? -3 : -4;
							break;
						case 2:
							tDList.dataBit = (tDList.graphicsMode == MODE_320A) ? -5 : -6;
							break;
						case 3:
							tDList.dataBit = (tDList.graphicsMode == MODE_320A) ? -7 : -8;
							break;
						}
						break;
					}
					scanLineDL.Add(tDList);
				}
				scanLineDL.Add(dList);
			}
		}
	}
	
	// Run emulation defined amount of cycles
	public void Run(int cycles)
	{
		// One iteration is one column. Interrupt costs returned by the display-list methods are
		// added to cycles, which lengthens this batch.
		for (; cycles > 0; cycles--)
		{
			if (visible)
			{
				// Update display lists
				if (horizontalPos == 0)
				{
					// The first visible line of each frame restarts at the table address and
					// forces a fresh Create by zeroing the offset.
					if (verticalPos == VERTICAL_VISIBLE_START)
					{
						// Start of display lists
						displayListListPointer = displayListListAddress;
						displayListOffset = 0;
						writeMode = false;
					}
					if (displayListOffset == 0)
					{
						// Create new display lists
						cycles += DisplayLists_Create();
					} else {
						// Use data from new line
						cycles += DisplayLists_NewLine();
					}
					// Direct lists point at the current row, e.g. dataAddress 0xA000 with offset 3
					// gives 0xA300. Indirect lists restart at their character codes, and the row
					// is added later to the character base.
					for (int i = 0; i < displayLists; i++)
					{
						DisplayList dList = displayList[i];
						if (dList.indirectMode)
						{
							dList.dataPointer = dList.dataAddress;
						}
						else
						{
							dList.dataPointer = (ushort)(dList.dataAddress + displayListOffset * 256);
						}
					}
				}
				
				// Update screen
				else if (drawable && horizontalPos >= HORIZONTAL_VISIBLE)
				{
					// Prepare display lists
					if (horizontalPos == HORIZONTAL_VISIBLE) DisplayLists_PrepareDraw();

					// Draw pixel
					byte paletteColor1 = 0;
					byte paletteColor2 = 0;

					for (int i = 0; i < scanLineDL.Count; i++)
					{
						DisplayList dList = scanLineDL[i];
						// A list is active from start to end. At end it is removed, and i is
						// stepped back so the next entry is not skipped, so in effect end is
						// exclusive.
						if (horizontalPos >= dList.start && horizontalPos <= dList.end)
						{
							if (horizontalPos == dList.end)
							{
								scanLineDL.RemoveAt(i);
								i--;
								continue;
							}
							switch (dList.graphicsMode)
							{
							// 160A gives one 2-bit pixel per column and fetches a new byte
							// whenever dataBit drops below 0.
							case MODE_160A:
								if (dList.dataBit < 0)
								{
									if (dList.indirectMode)
									{
										// Indirect mode
										dList.dataBit += 8;
										byte data = memory.cell[dList.dataPointer];
										if (twoByteCharacters) {
											// Two byte character decoding
											if (dList.firstChar) {
												// The glyph byte lives at charSetAddress + code +
												// offset*256. For example, base 0xE000, code 0x12
												// and offset 2 give 0xE212. The second byte of a
												// two-byte character is one higher, and the code
												// pointer only advances after it.
												int addr = (dList.charSetAddress + (data) + displayListOffset * 256);
												// Holey check: with mask 0x1000, address 0x9100 is
												// at or above 0x8000 and has bit 0x1000 set, so it
												// reads as 0.
												if (addr >= 0x8000 && (addr & holyDMAMask) != 0)
												{
													dList.dataValue = 0x00;
												}
												else 
												{
													dList.dataValue = memory.cell[dList.charSetAddress + (data) + displayListOffset * 256];
												}
												dList.firstChar = false;
											} else {
												int addr = (dList.charSetAddress + (data) + 1 + displayListOffset * 256);
												if (addr >= 0x8000 && (addr & holyDMAMask) != 0)
												{
													dList.dataValue = 0x00;
												}
												else 
												{
													dList.dataValue = memory.cell[dList.charSetAddress + (data) + 1 + displayListOffset * 256];
												}
												dList.dataPointer++;
												dList.firstChar = true;
											}
										} else {
											dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
											                              displayListOffset * 256];
											dList.dataPointer++;
										}
									}
									else
									{
										// Direct mode
										dList.dataBit += 8;
										if (dList.dataPointer >= 0x8000 && (dList.dataPointer & holyDMAMask) != 0)
										{
											dList.dataValue = 0x00;
										}
										else 
										{
											dList.dataValue = memory.cell[dList.dataPointer];
										}
										dList.dataPointer++;
									}
								}
								
								// A value of 0 leaves the colour chosen so far. Otherwise it picks
								// slot value + palette*3, e.g. value 2 in palette 3 gives slot 11
								// (P3C2).
								int value = (dList.dataValue >> dList.dataBit) & 3;
								if (value != 0) {
									int cIndex = value + dList.palette * 3;
									paletteColor1 = (byte)cIndex;
									paletteColor2 = (byte)cIndex;
								}
								
								// After bits 1-0 (dataBit 0), this makes dataBit -2, triggering
								// the next fetch.
								dList.dataBit -= 2;
								break;
								
							case MODE_160B:
								// 160B gives two pixels per byte, one per column. Bits 7-6 and 3-2
								// form the first pixel and bits 5-4 and 1-0 the second. The low
								// pair adds to the palette's group bit (value 4).
								if (dList.dataBit <= 0)
								{
									if (dList.indirectMode)
									{
										// Indirect mode
										dList.dataBit += 8;
										byte data = memory.cell[dList.dataPointer];
										if (twoByteCharacters) {
											// Two byte character decoding
											if (dList.firstChar) {
												dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
												                              displayListOffset * 256];
												dList.firstChar = false;
											} else {
												dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
												                              1 + displayListOffset * 256];
												dList.dataPointer++;
												dList.firstChar = true;
											}
										} else {
											dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
											                              displayListOffset * 256];
											dList.dataPointer++;
										}
									}
									else
									{
										// Direct mode
										dList.dataBit += 8;
										if (dList.dataPointer >= 0x8000 && (dList.dataPointer & holyDMAMask) != 0)
										{
											dList.dataValue = 0x00;
										}
										else 
										{
											dList.dataValue = memory.cell[dList.dataPointer];
										}
										dList.dataPointer++;
									}
								}
								
								if (dList.dataBit == 8)
								{
									int val = dList.dataValue >> 6;
									if (val != 0) {
										// For example, byte 0xC4 in palette 0 gives val 3 and a
										// palette offset of 1, so slot 3 + 1*3 = 6 (P1C3).
										int cIndex = val + ((dList.palette & 4) + ((dList.dataValue >> 2) & 3)) * 3;
										paletteColor1 = (byte)cIndex;
										paletteColor2 = (byte)cIndex;
									}
									dList.dataBit = 4;
								}
								else
								{
									int val = (dList.dataValue >> 4) & 3;
									if (val != 0) {
										int cIndex = val + ((dList.palette & 4) + (dList.dataValue & 3)) * 3;
										paletteColor1 = (byte)cIndex;
										paletteColor2 = (byte)cIndex;
									}
									dList.dataBit = 0;
								}
								break;
								
							case MODE_320A:
								if (dList.dataBit < 0)
								{
									if (dList.indirectMode)
									{
										// Indirect mode
										dList.dataBit += 8;
										byte data = memory.cell[dList.dataPointer];
										dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
										                              displayListOffset * 256];
										dList.dataPointer++;
									}
									else
									{
										// Direct mode
										dList.dataBit += 8;
										if (dList.dataPointer >= 0x8000 && (dList.dataPointer & holyDMAMask) != 0)
										{
											dList.dataValue = 0x00;
										}
										else 
										{
											dList.dataValue = memory.cell[dList.dataPointer];
										}
										dList.dataPointer++;
									}
								}

								// 320A is one bit per screen pixel, two per column. A set bit uses
								// the palette's C2 slot, e.g. palette 1 gives slot 5.
								if (((dList.dataValue >> dList.dataBit) & 1) != 0) {
									paletteColor1 = (byte)(dList.palette * 3 + 2);
								}
								dList.dataBit--;
								if (((dList.dataValue >> dList.dataBit) & 1) != 0) {
									paletteColor2 = (byte)(dList.palette * 3 + 2);
								}
								dList.dataBit--;
								break;
								
							case MODE_320B:
								
							case MODE_320C:
								// A byte lasts two columns: dataBit 8 means the first half was
								// just fetched, 4 means the second half, and 0 means a new fetch
								// is due.
								if (dList.dataBit == 0)
								{
									if (dList.indirectMode)
									{
										// Indirect mode
										dList.dataBit += 8;
										byte data = memory.cell[dList.dataPointer];
										if (twoByteCharacters) {
											// Two byte character decoding
											if (dList.firstChar) {
												dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
												                              displayListOffset * 256];
												dList.firstChar = false;
											} else {
												dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
												                              1 + displayListOffset * 256];
												dList.dataPointer++;
												dList.firstChar = true;
											}
										} else {
											dList.dataValue = memory.cell[dList.charSetAddress + (data) + 
											                              displayListOffset * 256];
											dList.dataPointer++;
										}
									}
									else
									{
										// Direct mode
										dList.dataBit += 8;
										if (dList.dataPointer >= 0x8000 && (dList.dataPointer & holyDMAMask) != 0)
										{
											dList.dataValue = 0x00;
										}
										else 
										{
											dList.dataValue = memory.cell[dList.dataPointer];
										}
										dList.dataPointer++;
									}
								}

								if (dList.dataBit == 8)
								{
									if (dList.graphicsMode == MODE_320B)
									{
										// 320B builds each pixel from a high bit and a low bit:
										// bits 7 and 3 for the first pixel, 6 and 2 for the
										// second. The second column uses bits 5/1 and 4/0.
										int val = ((dList.dataValue >> 6) & 2) + ((dList.dataValue >> 3) & 1);
										if (val != 0) {
											int cIndex = val + dList.palette * 3;
											paletteColor1 = (byte)cIndex;
										}
										val = ((dList.dataValue >> 5) & 2) + ((dList.dataValue >> 2) & 1);
										if (val != 0) {
											int cIndex = val + dList.palette * 3;
											paletteColor2 = (byte)cIndex;
										}
									}
									else
									{
										// 320C turns bits 7..4 into on/off pixels. Each half takes
										// its palette within the palette's group from bits 3-2 or
										// 1-0, and always uses that palette's C2 slot.
										if ((dList.dataValue & 128) != 0) {
											paletteColor1 = (byte)(((dList.palette & 4) + (dList.dataValue >> 2 & 3)) * 3 + 2);
										}
										if ((dList.dataValue & 64) != 0) {
											paletteColor2 = (byte)(((dList.palette & 4) + (dList.dataValue >> 2 & 3)) * 3 + 2);
										}
									}
									dList.dataBit = 4;
								}
								else
								{
									if (dList.graphicsMode == MODE_320B)
									{
										int val = ((dList.dataValue >> 4) & 2) + ((dList.dataValue >> 1) & 1);
										if (val != 0) {
											int cIndex = val + dList.palette * 3;
											paletteColor1 = (byte)cIndex;
										}
										val = ((dList.dataValue >> 3) & 2) + ((dList.dataValue & 1));
										if (val != 0) {
											int cIndex = val + dList.palette * 3;
											paletteColor2 = (byte)cIndex;
										}
									}
									else
									{
										if ((dList.dataValue & 32) != 0) {
											paletteColor1 = (byte)(((dList.palette & 4) + (dList.dataValue & 3)) * 3 + 2);
										}
										if ((dList.dataValue & 16) != 0) {
											paletteColor2 = (byte)(((dList.palette & 4) + (dList.dataValue & 3)) * 3 + 2);
										}
									}
									dList.dataBit = 0;
								}
								break;
							}
						}
					}

					// Two pixels are written for every drawn column, whether or not any list
					// covered it.
					display.activeSurface[display.surfacePos] = color[paletteColor1];
					display.surfacePos++;
					display.activeSurface[display.surfacePos] = color[paletteColor2];
					display.surfacePos++;
				}
			}
			
			// End of scanLine
			horizontalPos++;
			if (horizontalPos == HORIZONTAL_END)
			{
				horizontalPos = 0;
				verticalPos++;
				
				// Check for WSYNC
				if (wsync)
				{
					// Releasing at line end is what gives WSYNC its effect of stalling the CPU
					// until the next line.
					wsync = false;
					device.cpu.ChangeState(Device.State.NONE);
				}
				
				// Check for start of drawing
				if (verticalPos == VERTICAL_DRAWABLE_START)
				{
					// The filter runs over the finished frame's rows before Reset, with rows
					// converted to pixels. For example, 0..192 at width 320 covers 0..61440.
					if (artifacting) {
						display.ApplyArtifacting(artifactingMin * SCREEN_WIDTH, artifactingMax * SCREEN_WIDTH, 2, false);	// Halve without caching
					}
					display.Reset();
				}

				// Check for forceDLI
				if (verticalPos == VERTICAL_VISIBLE_END && forceDLI) {
					device.cpu.ChangeState(Device.State.IRQ);
				}

				// Check for end of screen
				if (verticalPos == VERTICAL_LINES)
				{
					// The frame wrap also clears the light gun scan so each frame starts a new
					// search.
					verticalPos = 0;
					lightGunCounter = 0;
					lightGunDetectedColumn = -1;
				}
				
				// Check for start/end of a visible scanLine
				if (verticalPos >= VERTICAL_VISIBLE_START && verticalPos < VERTICAL_VISIBLE_END)
				{
					visible = enabled && enabled_DMA;
					drawable = verticalPos >= VERTICAL_DRAWABLE_START && verticalPos < VERTICAL_DRAWABLE_END;
				}
				else
				{
					visible = false;
				}
			}
		}
		
		// Check changes to MARIA registers
		if (registerLocation != 0x7FFFFFFF) RegisterUpdateCheck();
	}

	// Support for snapshotting emulator state
	public bool GetSnapshot(Snapshot snapshot)
	{
		// The field order must match SetSnapshot exactly, since the stream carries no names.
		snapshot.Write(registerLocation);

		snapshot.Write(verticalPos);
		snapshot.Write(horizontalPos);
		snapshot.Write(visible);
		snapshot.Write(drawable);
		snapshot.Write(wsync);
		
		snapshot.Write(enabled);
		snapshot.Write(enabled_DMA);
		snapshot.Write(transparentMode);
		snapshot.Write(characterSetAddress);
		snapshot.Write(twoByteCharacters);
		snapshot.Write(writeMode);
		snapshot.Write(readMode);
		
		snapshot.Write(displayListListAddress);
		snapshot.Write(displayListListPointer);
		snapshot.Write(displayListAddress);
		snapshot.Write(displayListHeight);
		snapshot.Write(displayListOffset);
		snapshot.Write(displayListInterrupt);
		snapshot.Write(holyDMAMask);
		
		snapshot.Write(displayLists);
		for (int i = 0; i < displayLists; i++)
		{
			DisplayList dList = displayList[i];
			snapshot.Write(dList.extended);
			snapshot.Write(dList.dataAddress);
			snapshot.Write(dList.dataLength);
			snapshot.Write(dList.dataPointer);
			snapshot.Write(dList.dataBit);
			snapshot.Write(dList.dataValue);
			snapshot.Write(dList.start);
			snapshot.Write(dList.end);
			snapshot.Write(dList.graphicsMode);
			snapshot.Write(dList.palette);
			snapshot.Write(dList.writeMode);
			snapshot.Write(dList.indirectMode);
			snapshot.Write(dList.charSetAddress);
			snapshot.Write(dList.firstChar);
			
			// Membership is checked by reference, so only pool entries still in scanLineDL are
			// recorded as active for this line.
			bool addToSngleLine = false;
			for (int j = 0; j < scanLineDL.Count; j++) {
				if (scanLineDL[j] == dList) {
					addToSngleLine = true;
					break;
				}
			}
			snapshot.Write(addToSngleLine);
		}
		
		// Palette
		for (int i = 0; i < COLORS; i++)
		{
			// Only the raw register bytes are stored; SetSnapshot rebuilds the resolved colours
			// from them.
			snapshot.Write(colorIndex[i]);
		}
		
		// Light gun
		if (device.controller.type == Controller.Type.LIGHTGUN) {
			snapshot.Write(lightGunCounter);
			snapshot.Write(lightGunDetectedColumn);
		}
		return true;
	}

	public bool SetSnapshot(Snapshot snapshot)
	{
		registerLocation = snapshot.ReadUInt();
		
		verticalPos = snapshot.ReadInt();
		horizontalPos = snapshot.ReadInt();
		visible = snapshot.ReadBoolean();
		drawable = snapshot.ReadBoolean();
		wsync = snapshot.ReadBoolean();
		
		enabled = snapshot.ReadBoolean();
		enabled_DMA = snapshot.ReadBoolean();
		transparentMode = snapshot.ReadBoolean();
		characterSetAddress = snapshot.ReadUShort();
		twoByteCharacters = snapshot.ReadBoolean();
		writeMode = snapshot.ReadBoolean();
		readMode = snapshot.ReadInt();
		
		displayListListAddress = snapshot.ReadUShort();
		displayListListPointer = snapshot.ReadUShort();
		displayListAddress = snapshot.ReadUShort();
		displayListHeight = snapshot.ReadInt();
		displayListOffset = snapshot.ReadUShort();
		displayListInterrupt = snapshot.ReadBoolean();
		holyDMAMask = snapshot.ReadInt();
		
		displayLists = snapshot.ReadInt();
		// The active-line list is rebuilt from the per-list flags written by GetSnapshot.
		scanLineDL.Clear();
		for (int i = 0; i < displayLists; i++)
		{
			DisplayList dList = displayList[i];
			dList.extended = snapshot.ReadBoolean();
			dList.dataAddress = snapshot.ReadUShort();
			dList.dataLength = snapshot.ReadInt();
			dList.dataPointer = snapshot.ReadUShort();
			dList.dataBit = snapshot.ReadInt();
			dList.dataValue = snapshot.ReadByte();
			dList.start = snapshot.ReadInt();
			dList.end = snapshot.ReadInt();
			dList.graphicsMode = snapshot.ReadInt();
			dList.palette = snapshot.ReadInt();
			dList.writeMode = snapshot.ReadBoolean();
			dList.indirectMode = snapshot.ReadBoolean();
			dList.charSetAddress = snapshot.ReadUShort();
			dList.firstChar = snapshot.ReadBoolean();
			if (snapshot.ReadBoolean()) {
				scanLineDL.Add(dList);
			}
		}

		// Palette
		for (int i = 0; i < COLORS; i++)
		{
			colorIndex[i] = snapshot.ReadByte();
			// Colours are re-resolved through the current display palette, not read from the
			// stream.
			color[i] = display.palette[colorIndex[i]];
		}
		
		// Light gun
		if (device.controller.type == Controller.Type.LIGHTGUN) {
			lightGunCounter = snapshot.ReadInt();
			lightGunDetectedColumn = snapshot.ReadInt();
		}
		return true;
	}

	// Methods to support UI
	public bool GetStatus(List<DataValue> dataBlock, MARIA checkState)
	{
		// Fills the caller's dataBlock in place, so it must already hold enough entries for the
		// fixed rows. Status marks values that differ from checkState, and rows with a null Data
		// field are left as spacers.
		int i = 0;
		dataBlock[i].Data = "Enabled";
		dataBlock[i].Value = (enabled ? "Yes" : "No");
		dataBlock[i].Status = (checkState != null && enabled != checkState.enabled);

		dataBlock[++i].Data = null;
		dataBlock[++i].Data = "Frame";
		dataBlock[i].Value = display.counter.ToString();
		dataBlock[i].Status = (checkState != null && display.counter != checkState.display.counter);

		dataBlock[++i].Data = "Scan Y";
		dataBlock[i].Value = verticalPos.ToString();
		dataBlock[i].Status = (checkState != null && verticalPos != checkState.verticalPos);

		dataBlock[++i].Data = "Scan X";
		dataBlock[i].Value = horizontalPos.ToString();
		dataBlock[i].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

		dataBlock[++i].Data = "Screen Y";
		// Screen coordinates are measured from the drawable origin and can be negative during
		// blanking.
		dataBlock[i].Value = (verticalPos - VERTICAL_DRAWABLE_START).ToString();
		dataBlock[i].Status = (checkState != null && verticalPos != checkState.verticalPos);

		dataBlock[++i].Data = "Screen X";
		dataBlock[i].Value = (horizontalPos - HORIZONTAL_DRAWABLE).ToString();
		dataBlock[i].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

		dataBlock[++i].Data = null;
		dataBlock[++i].Data = "DMA";
		dataBlock[i].Value = (enabled_DMA ? "On" : "Off");
		dataBlock[i].Status = (checkState != null && enabled_DMA != checkState.enabled_DMA);

		dataBlock[++i].Data = "Transparency";
		dataBlock[i].Value = (transparentMode ? "On" : "Off");
		dataBlock[i].Status = (checkState != null && transparentMode != checkState.transparentMode);

		dataBlock[++i].Data = null;
		dataBlock[++i].Data = "CharSet Address";
		dataBlock[i].Value = "$" + characterSetAddress.ToString("X4");
		dataBlock[i].Status = (checkState != null && characterSetAddress != checkState.characterSetAddress);

		dataBlock[++i].Data = "Two-byte chars";
		dataBlock[i].Value = (twoByteCharacters ? "On" : "Off");
		dataBlock[i].Status = (checkState != null && twoByteCharacters != checkState.twoByteCharacters);

		dataBlock[++i].Data = null;
		dataBlock[++i].Data = "DLL Address";
		dataBlock[i].Value = "$" + displayListListAddress.ToString("X4");
		dataBlock[i].Status = (checkState != null && displayListListAddress != checkState.displayListListAddress);

		dataBlock[++i].Data = null;
		// Walks the entry table from the top of the frame, one row per zone, advancing y by
		// height+1 until the visible lines are covered. For example, zones 16 lines tall need 16
		// rows for 243 lines.
		if (enabled_DMA && displayListListAddress != 0)
		{
			uint dllAddress = displayListListAddress;
			for (int y = VERTICAL_VISIBLE_START; y < VERTICAL_VISIBLE_END; )
			{
				byte control = memory.ReadByte(dllAddress++);
				ushort address = (ushort)((memory.ReadByte(dllAddress++) * 0x100) + memory.ReadByte(dllAddress++));
				
				string history = (y - VERTICAL_DRAWABLE_START).ToString();
				string addressString = address.ToString("X4");
				if (BitLogic.IsSet(0x40, control))
				{
					history +=  " (H16)";
				}
				if (BitLogic.IsSet(0x20, control))
				{
					history += " (H8)";
				}
				// An entry is marked with "> " when the walker's position after reading it equals
				// the live pointer, meaning it is the zone Run read most recently.
				history = (dllAddress == displayListListPointer ? "> " : "  ") + history;
				// Grows the list on demand so the table can be longer than the caller supplied.
				if (i + 1 == dataBlock.Count)
				{
					DataValue dataValue = new DataValue();
					dataValue.Status = false;
					dataBlock.Add(dataValue);
				}

				dataBlock[++i].Data = history;
				dataBlock[i].Value = (addressString);
				dataBlock[i].Status = BitLogic.IsSet(0x80, control);
				
				y += (control & 15) + 1;
			}
		}
		
		// Remove extra lines
		while (dataBlock.Count > i + 1) dataBlock.RemoveAt(i + 1);
		return true;
	}

	/// <summary>
	/// Appends 64*11 + 16 = 720 blank rows first (11 per list plus the header rows) and trims the
	/// unused ones at the end.
	/// </summary>
	public bool GetDisplayList(List<DataValue> dataBlock, MARIA checkState)
	{
		// Add empty lines
		for (int i = 0; i < DISPLAY_LISTS * 11 + 16; i++)
		{
			DataValue dataValue = new DataValue();
			dataValue.Status = false;
			dataBlock.Add(dataValue);
		}
		
		int line = 0;
		dataBlock[line].Data = "";
		dataBlock[line].Value = "";
		if (enabled_DMA && displayListListAddress != 0)
		{
			dataBlock[line].Data = "DLL Location";
			// The pointer already sits past the current three-byte entry, so subtracting 3 shows
			// where that entry starts.
			dataBlock[line].Value = "$" + (displayListListPointer - 3).ToString("X4");
			dataBlock[line].Status = (checkState != null && displayListListPointer != checkState.displayListListPointer);

			dataBlock[++line].Data = "DL Location";
			dataBlock[line].Value = "$" + displayListAddress.ToString("X4");
			dataBlock[line].Status = (checkState != null && displayListAddress != checkState.displayListAddress);

			dataBlock[++line].Data = "Current line";
			// Shows lines done out of total, e.g. height 7 and offset 5 give "2 / 8".
			dataBlock[line].Value = (displayListHeight - displayListOffset).ToString() + " / " + (displayListHeight + 1);
			dataBlock[line].Status = (checkState != null && displayListHeight != checkState.displayListHeight);

			dataBlock[++line].Data = null;
			dataBlock[++line].Data = "Interrupt";
			dataBlock[line].Value = (displayListInterrupt ? "On" : "Off");
			dataBlock[line].Status = (checkState != null && displayListInterrupt != checkState.displayListInterrupt);

			dataBlock[++line].Data = "Holey DMA16";
			dataBlock[line].Value = ((holyDMAMask & 0x1000) == 0x1000 ? "On" : "Off");
			dataBlock[line].Status = (checkState != null && holyDMAMask != checkState.holyDMAMask);

			dataBlock[++line].Data = "Holey DMA8";
			dataBlock[line].Value = ((holyDMAMask & 0x0800) == 0x0800 ? "On" : "Off");
			dataBlock[line].Status = (checkState != null && holyDMAMask != checkState.holyDMAMask);	

			// Per-list details are shown only when a checkState is supplied; each list is compared
			// with the list at the same index in it.
			if (checkState != null)
			{
				for (int i = 0; i < displayLists; i++)
				{
					DisplayList currDL = displayList[i];
					DisplayList checkDL = checkState.displayList[i];
					
					dataBlock[++line].Data = null;
					dataBlock[++line].Data = (currDL.extended ? "Extended" : "Normal");
					dataBlock[line].Value = (currDL.indirectMode ? "Indirect" : "");
					dataBlock[line].Status = true;

					dataBlock[++line].Data = "Data Address";
					dataBlock[line].Value = "$" + currDL.dataAddress.ToString("X4");
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "Data Length";
					dataBlock[line].Value = currDL.dataLength.ToString();
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "Data Pointer";
					dataBlock[line].Value = "$" + currDL.dataPointer.ToString("X4");
					dataBlock[line].Status = (checkState != null && currDL.dataPointer != checkDL.dataPointer);

					dataBlock[++line].Data = "Value";
					dataBlock[line].Value = Text.ToBinary(currDL.dataValue, "11111111");
					dataBlock[line].Status = (checkState != null && currDL.dataValue != checkDL.dataValue);

					dataBlock[++line].Data = "Start";
					dataBlock[line].Value = currDL.start.ToString();
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "Width";
					dataBlock[line].Value = (currDL.end - currDL.start).ToString();
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "GFX mode";
					switch (currDL.graphicsMode)
					{
						case MODE_160A:
							dataBlock[line].Value = "160A";
							break;
						case MODE_160B:
							dataBlock[line].Value = "160B";
							break;
						case MODE_320A:
							dataBlock[line].Value = "320A";
							break;
						case MODE_320B:
							dataBlock[line].Value = "320B";
							break;
						case MODE_320C:
							dataBlock[line].Value = "320C";
							break;
						case MODE_320D:
							dataBlock[line].Value = "320D";
							break;
					}
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "Palette";
					dataBlock[line].Value = currDL.palette.ToString();
					dataBlock[line].Status = false;

					dataBlock[++line].Data = "Colors";
					// Shows the palette's three colour slots converted back to palette indexes by
					// the display.
					dataBlock[line].Value =
							display.GetColorIndex(color[currDL.palette * 3 + 1]).ToString("X2") + " " +
							display.GetColorIndex(color[currDL.palette * 3 + 2]).ToString("X2") + " " +
							display.GetColorIndex(color[currDL.palette * 3 + 3]).ToString("X2");
					dataBlock[line].Status = (checkState != null && currDL.palette != checkDL.palette);
				}
			} 
		}
		
		// Remove empty lines
		while (dataBlock.Count > line + 1) dataBlock.RemoveAt(line + 1);
		
		return true;
	}
	
	// Convert ASMType code into human recognizable instructions
	public void Disassemble(List<ProgramLine> programCode) 
	{
		// For each line, takes the hex number after " $" in the instruction text, and if it equals
		// a register address appends that register's name to the line's comment.
		for (int i = 0; i < programCode.Count; i++)
		{
			ProgramLine programLine = programCode[i];
			switch ((uint)Text.FindHex(programLine.Instruction, " $"))
			{
				case BACKGRND:
					programLine.Comment += "; BACKGRND";
					break;
				case P0C1:
					programLine.Comment += "; P0C1";
					break;
				case P0C2:
					programLine.Comment += "; P0C2";
					break;
				case P0C3:
					programLine.Comment += "; P0C3";
					break;
				case WSYNC:
					programLine.Comment += "; WSYNC";
					break;
				case P1C1:
					programLine.Comment += "; P1C1";
					break;
				case P1C2:
					programLine.Comment += "; P1C2";
					break;
				case P1C3:
					programLine.Comment += "; P1C3";
					break;
				case MSTAT:
					programLine.Comment += "; MSTAT";
					break;
				case P2C1:
					programLine.Comment += "; P2C1";
					break;
				case P2C2:
					programLine.Comment += "; P2C2";
					break;
				case P2C3:
					programLine.Comment += "; P2C3";
					break;
				case DPPH:
					programLine.Comment += "; DPPH";
					break;
				case P3C1:
					programLine.Comment += "; P3C1";
					break;
				case P3C2:
					programLine.Comment += "; P3C2";
					break;
				case P3C3:
					programLine.Comment += "; P3C3";
					break;
				case DPPL:
					programLine.Comment += "; DPPL";
					break;
				case P4C1:
					programLine.Comment += "; P4C1";
					break;
				case P4C2:
					programLine.Comment += "; P4C2";
					break;
				case P4C3:
					programLine.Comment += "; P4C3";
					break;
				case CHARBASE:
					programLine.Comment += "; CHARBASE";
					break;
				case P5C1:
					programLine.Comment += "; P5C1";
					break;
				case P5C2:
					programLine.Comment += "; P5C2";
					break;
				case P5C3:
					programLine.Comment += "; P5C3";
					break;
				case OFFSET:
					programLine.Comment += "; OFFSET";
					break;
				case P6C1:
					programLine.Comment += "; P6C1";
					break;
				case P6C2:
					programLine.Comment += "; P6C2";
					break;
				case P6C3:
					programLine.Comment += "; P6C3";
					break;
				case CTRL:
					programLine.Comment += "; CTRL";
					break;
				case P7C1:
					programLine.Comment += "; P7C1";
					break;
				case P7C2:
					programLine.Comment += "; P7C2";
					break;
				case P7C3:
					programLine.Comment += "; P7C3";
					break;
			}
		}
	}
	
	// Internal classes
	private class DisplayList
	{
		public bool extended;
		/// <summary>
		/// The header's own address, used by DisplayLists_NewLine to re-read palette and x on every
		/// line.
		/// </summary>
		public ushort address;
		public ushort dataAddress;
		/// <summary>
		/// Byte count from the header, doubled once per zone for two-byte characters.
		/// </summary>
		public int dataLength;
		/// <summary>
		/// Address of the next byte or character code to fetch, reset by Run at column 0 of every
		/// line.
		/// </summary>
		public ushort dataPointer;
		/// <summary>
		/// Bit position of the next pixel in dataValue. Each mode's decoder fetches a new byte when
		/// it drops below or to 0.
		/// </summary>
		public int dataBit;
		public byte dataValue;
		/// <summary>
		/// start and end are column numbers with 68 already added. Run draws from start up to, but
		/// not including, end.
		/// </summary>
		public int start;
		public int end;
		public int graphicsMode;
		/// <summary>
		/// Palette number 0..7 from the header's top three bits. Bit 2 (value 4) selects the group
		/// used by 160B and 320C.
		/// </summary>
		public int palette;
		public bool writeMode;
		public bool indirectMode;
		/// <summary>
		/// Character base copied from CHARBASE on the zone's first line; 0 means not yet copied.
		/// </summary>
		public ushort charSetAddress;
		/// <summary>
		/// Toggles between the two bytes of a two-byte character. The code pointer advances only
		/// after the second byte.
		/// </summary>
		public bool firstChar;
		
		public DisplayList() {
		}
		/// <summary>
		/// Used by the wrap fix to make a shifted twin of a list without touching the pooled
		/// original.
		/// </summary>
		public DisplayList(DisplayList src) {
			extended = src.extended;
			address = src.address;
			dataAddress = src.dataAddress;
			dataLength = src.dataLength;
			dataPointer = src.dataPointer;
			dataBit = src.dataBit;
			dataValue = src.dataValue;
			start = src.start;
			end = src.end;
			graphicsMode = src.graphicsMode;
			palette = src.palette;
			writeMode = src.writeMode;
			indirectMode = src.indirectMode;
			charSetAddress = src.charSetAddress;
			firstChar = src.firstChar;
		}
	}
}
}
