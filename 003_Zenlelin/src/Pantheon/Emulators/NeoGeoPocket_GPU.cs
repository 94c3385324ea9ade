/*
 * Emulates the handheld's video chip one scanline at a time. Run adds CPU cycles to a horizontal
 * counter, and every 515 cycles ScanLine_Update draws one row into the Display surface: it clears
 * the row to the background colour, paints the back and front scroll planes, then up to 64
 * sprites, and a per-column priority buffer decides which layer wins each pixel. Register writes
 * reach the class through Memory_Writing, which copies bytes from the shared Memory cells into
 * fields and refreshes the cached Color palette. Memory_Reading rewrites the status bytes from the
 * current raster state. VBlank and HBlank requests are kept as pending flags during the scan, and
 * Run hands VBlank to the CPU. The snapshot methods save and restore the register fields in one
 * fixed order, and the status and Disassemble helpers expose the same state to a debugger view.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using Pantheon.Utils;

namespace Pantheon.Emulators
{
	/// <summary>
	/// Neo Geo Pocket Graphics Processing Unit
	/// </summary>
	public class NeoGeoPocket_GPU
	{
		#region "Constants"
		///// Screen size
		public const Int32 SCREEN_WIDTH = 160;
		public const Int32 SCREEN_HEIGHT = 152;

		// Screen raster size
		private const Int32 HORIZONTAL_LINE	= 515;
		/// <summary>
		/// A frame runs verticalPos through the values 0 to 199, which is 200 lines of
		/// HORIZONTAL_LINE cycles each; ScanLine_Update wraps the counter when it reaches this
		/// value.
		/// </summary>
		private const Int32 VERTICAL_LINES		= 199;
		private const Int32 VERTICAL_VISIBLE_START = 0;
		/// <summary>
		/// Rows 0 to 151 are drawn. The STATUS read reports the blanking period once verticalPos is
		/// past this row.
		/// </summary>
		private const Int32 VERTICAL_VISIBLE_END = SCREEN_HEIGHT - 1;

		// Number of sprites processed per line
		private const Int32 SPRITES = 64;

		// GPU Address (Absolute Memory Mapping)
		private const UInt32 IRQ_CONTROL					= 0x8000;  // Enable/Disable IRQ
		private const UInt32 WINDOW_X							= 0x8002;  // Display Origin X
		private const UInt32 WINDOW_Y							= 0x8003;  // Display Origin Y
		private const UInt32 WINDOW_WIDTH					= 0x8004;  // Display Width
		private const UInt32 WINDOW_HEIGHT				= 0x8005;  // Display Height
		private const UInt32 FRAME_RATE						= 0x8006;  // Screen FPS
		private const UInt32 RASTER_X							= 0x8008;  // Raster X coordonate
		private const UInt32 RASTER_Y							= 0x8009;  // Raster Y coordonate
		private const UInt32 STATUS								= 0x8010;  // GPU Status
		private const UInt32 NEG_OOWC_SETTING			= 0x8012;  // OOWC = Out-Of-Window Character/Dot, NEG = Negative Character/Dot
		
		private const UInt32 SPRITE_PLANE_SCROLL_X= 0x8020;  // Sprite Plane Origin X
		private const UInt32 SPRITE_PLANE_SCROLL_Y= 0x8021;	 // Sprite Plane Origin Y
		private const UInt32 SCROLL_PLANE_PRIORITY= 0x8030;	 // Scroll Plane Priority
		private const UInt32 SCROLL_PLANE1_SCROLL_X= 0x8032;	// Scroll Plane 1 Origin X
		private const UInt32 SCROLL_PLANE1_SCROLL_Y= 0x8033;	// Scroll Plane 1 Origin Y
		private const UInt32 SCROLL_PLANE2_SCROLL_X= 0x8034;	// Scroll Plane 2 Origin X
		private const UInt32 SCROLL_PLANE2_SCROLL_Y= 0x8035;	// Scroll Plane 2 Origin Y

		/// <summary>
		/// Monochrome palette registers, one byte each. UpdatePalette maps 0x8100..0x8117 to
		/// palette indices 0..23 and keeps only the low 3 bits as a grayPalette shade.
		/// </summary>
		private const UInt32 SPRITE_PALETTE_0 = 0x8100;
		private const UInt32 SPRITE_PALETTE_1 = 0x8101;
		private const UInt32 SPRITE_PALETTE_2 = 0x8102;
		private const UInt32 SPRITE_PALETTE_3 = 0x8103;
		private const UInt32 SPRITE_PALETTE_4 = 0x8104;
		private const UInt32 SPRITE_PALETTE_5 = 0x8105;
		private const UInt32 SPRITE_PALETTE_6 = 0x8106;
		private const UInt32 SPRITE_PALETTE_7 = 0x8107;

		private const UInt32 SCROLL1_PALETTE_0= 0x8108;
		private const UInt32 SCROLL1_PALETTE_1= 0x8109;
		private const UInt32 SCROLL1_PALETTE_2= 0x810a;
		private const UInt32 SCROLL1_PALETTE_3= 0x810b;
		private const UInt32 SCROLL1_PALETTE_4= 0x810c;
		private const UInt32 SCROLL1_PALETTE_5= 0x810d;
		private const UInt32 SCROLL1_PALETTE_6= 0x810e;
		private const UInt32 SCROLL1_PALETTE_7= 0x810f;

		private const UInt32 SCROLL2_PALETTE_0= 0x8110;
		private const UInt32 SCROLL2_PALETTE_1= 0x8111;
		private const UInt32 SCROLL2_PALETTE_2= 0x8112;
		private const UInt32 SCROLL2_PALETTE_3= 0x8113;
		private const UInt32 SCROLL2_PALETTE_4= 0x8114;
		private const UInt32 SCROLL2_PALETTE_5= 0x8115;
		private const UInt32 SCROLL2_PALETTE_6= 0x8116;
		private const UInt32 SCROLL2_PALETTE_7= 0x8117;

		private const UInt32 BACKGROUND_COLOR	= 0x8118;

		/// <summary>
		/// Colour palette RAM uses two bytes per entry. 0x8200..0x837f is 0x180 bytes, giving 192
		/// entries (64 per layer) at palette indices 24..215. 0x83e0..0x83ff gives 16 entries at
		/// indices 216..231.
		/// </summary>
		private const UInt32 SPRITE_PALETTE_START = 0x8200;
		private const UInt32 SPRITE_PALETTE_END		= 0x827f;
		private const UInt32 SCROLL1_PALETTE_START= 0x8280;
		private const UInt32 SCROLL1_PALETTE_END	= 0x82ff;
		private const UInt32 SCROLL2_PALETTE_START= 0x8300;
		private const UInt32 SCROLL2_PALETTE_END	= 0x837f;
		private const UInt32 BACKGROUND_PALETTE_START= 0x83e0;
		private const UInt32 BACKGROUND_PALETTE_END= 0x83ef;
		private const UInt32 WINDOW_PALETTE_START	= 0x83f0;
		private const UInt32 WINDOW_PALETTE_END		= 0x83ff;

		private const UInt32 LED_CONTROL					= 0x8400;
		private const UInt32 LED_FLASH_CYCLE			= 0x8402;

		private const UInt32 SOFTWARE_RESET				= 0x87e0;
		private const UInt32 MODE_SELECTION				= 0x87e2;  // K1GE Compatibility Mode
		private const UInt32 MODE_WRITE_ACCESS		= 0x87f0;  // Access to OTHER GPU Registers

		/// <summary>
		/// Sprite table of 4 bytes per sprite (tile low byte, attribute, x, y). 0x100 bytes hold
		/// exactly SPRITES = 64 entries.
		/// </summary>
		private const UInt32 SPRITES_START				= 0x8800;
		private const UInt32 SPRITES_END					= 0x88ff;
		/// <summary>
		/// One palette byte per sprite, indexed by sprite number; only its low 4 bits are used when
		/// drawing.
		/// </summary>
		private const UInt32 SPRITE_PALETTE_IDX_START= 0x8c00;
		private const UInt32 SPRITE_PALETTE_IDX_END= 0x8c3f;
		/// <summary>
		/// Each scroll map is 32 by 32 two-byte entries (0x800 bytes), and rows are 64 bytes apart.
		/// </summary>
		private const UInt32 SCROLL1_MAP_START		=	0x9000;
		private const UInt32 SCROLL1_MAP_END			= 0x97ff;
		private const UInt32 SCROLL2_MAP_START		= 0x9800;
		private const UInt32 SCROLL2_MAP_END			= 0x9fff;
		/// <summary>
		/// Each tile takes 16 bytes: one 16-bit word per 8-pixel row, 2 bits per pixel. The 0x2000
		/// bytes hold 512 tiles, which matches the 9-bit tile number.
		/// </summary>
		private const UInt32 PATTERN_TABLE_START	= 0xa000;
		private const UInt32 PATTERN_TABLE_END		=	0xbfff;

		// Palette start number for each layer
		private const UInt32 SPRITE_PALETTE_BW		= 0;
		/// <summary>
		/// Layout of the palette array: 0-7 sprite gray, 8-15 scroll 1 gray, 16-23 scroll 2 gray,
		/// 24-87 sprite colour, 88-151 scroll 1 colour, 152-215 scroll 2 colour, 216-223
		/// background, 224-231 window. Each colour layer holds 16 palettes of 4 entries, and the
		/// total is PALETTE_COLORS.
		/// </summary>
		private const UInt32 SCROLL1_PALETTE_BW		= 8;
		private const UInt32 SCROLL2_PALETTE_BW		= 16;
		private const UInt32 SPRITE_PALETTE_COL		= 24;
		private const UInt32 SCROLL1_PALETTE_COL= 88;
		private const UInt32 SCROLL2_PALETTE_COL= 152;
		private const UInt32 BACKGROUND_PALETTE_COL = 216;
		private const UInt32 WINDOW_PALETTE_COL		= 224;

		// Number of colors in the palette
		private const UInt32 PALETTE_COLORS = 232;
		#endregion

		#region "Variables"
		// Screen aspect ratio
		public Single SCREEN_ASPECT_RATIO = 1.4f;

		// Console color model
		private Boolean color;

		// GPU update type
		private Boolean delayedUpdate;

		// Color palette
		public Color[] palette = new Color[232];
		/// <summary>
		/// Eight shades ordered from lightest to black and indexed by a 3-bit value. They are used
		/// for the gray palette entries and, in monochrome mode, for the background and
		/// out-of-window fills.
		/// </summary>
		public Color[] grayPalette = { 
		  new Color(232, 232, 232),
		  new Color(196, 196, 196),
		  new Color(160, 160, 160),
		  new Color(128, 128, 128),
		  new Color( 96,  96,  96),
		  new Color( 64,  64,  64),
		  new Color( 32,  32,  32),
		  new Color(  0,   0,   0)
		};

		// GPU Mode
		private Boolean upperPaletteCompatibleMode;

		// GPU Interrupts
		private Boolean enabledVBlankIRQ;
		/// <summary>
		/// Set on the first line after the visible area when VBlank is enabled. It is cleared when
		/// Run delivers it to the CPU, when the IRQ is disabled, or when the frame wraps.
		/// </summary>
		private Boolean pendVBlankIRQ;
		private Boolean enabledHBlankIRQ;
		/// <summary>
		/// Set on each visible line while HBlank is enabled, and cleared at the end of the visible
		/// area or when disabled. This class only sets and clears it and never acts on it.
		/// </summary>
		public Boolean pendHBlankIRQ;

		// GPU raster position
		private Int32 verticalPos;
		/// <summary>
		/// Cycles consumed within the current line; after Run returns it is between 0 and 514.
		/// </summary>
		private Int32 horizontalPos;

		// GPU origin info
		private Boolean windowWidthFix;
		/// <summary>
		/// These fields hold raw register bytes that Memory_Writing copies from memory. Drawing
		/// reads only these fields, never the registers.
		/// </summary>
		private Byte windowHorizontalOrigin;
		private Byte windowVerticalOrigin;
		private Byte windowHorizontalSize;
		private Byte windowVerticalSize;
		private Boolean scroll2PlaneInFront;
		private Byte scrollPlane1OriginX;
		private Byte scrollPlane1OriginY;
		private Byte scrollPlane2OriginX;
		private Byte scrollPlane2OriginY;
		private Byte spritePlaneOriginX;
		private Byte spritePlaneOriginY;
		/// <summary>
		/// Raw register value. The background colour is used only when bits 7-6 are 10, and then
		/// the low 3 bits pick the shade or entry.
		/// </summary>
		private Byte backgroundColor;
		/// <summary>
		/// Low 3 bits of NEG_OOWC_SETTING, used as an offset into the window palette (224..231) or
		/// grayPalette.
		/// </summary>
		private Byte windowColor;
		/// <summary>
		/// Option from the program configuration; it changes which palette entry ScanLine_Clear
		/// uses when the background register is not enabled.
		/// </summary>
		private Boolean backgroundColorFix;

		// Sprite and Window Display
		private const Byte PRIORITY_FARSPRITE = 1;
		/// <summary>
		/// Higher values win. Plane pixels store 2 (back) or 4 (front), and sprites store 1, 3 or 5
		/// from their 2-bit priority. A cleared buffer (0) lets any sprite draw, a mid sprite
		/// covers the back plane but not the front plane, and a top sprite covers both.
		/// </summary>
		private const Byte PRIORITY_BACKPLANE = 2;
		private const Byte PRIORITY_MIDSPRITE = 3;
		private const Byte PRIORITY_FRONTPLANE = 4;
		private const Byte PRIORITY_TOPSPRITE = 5;
		/// <summary>
		/// One entry per screen column for the row being drawn. It is reset in ScanLine_Clear and
		/// filled by the plane passes before sprites test it.
		/// </summary>
		private Byte[] priorityBuffer = new Byte[SCREEN_WIDTH];

		// Hardware components
		public Device device;
		/// <summary>
		/// Shared memory. Its cell array is read directly by the drawing code, so GPU registers,
		/// maps and tiles are whatever it currently holds.
		/// </summary>
		public Memory memory;
		public Display display;
		#endregion

		/// <summary>
		/// Create the Neo Geo Pocket GPU
		/// </summary>
		public NeoGeoPocket_GPU(Device device, Boolean color)
		{
			// Set parameters
			this.device = device;
			// Memory must be taken from the device before the IRQ control byte below is preset.
			memory = device.memory;
			this.color = color;

			// Set Init GPU State
			memory.cell[IRQ_CONTROL] = 0xc0;

			// Initialize Screen
			display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, (Byte[])null, SCREEN_ASPECT_RATIO, false);
			// The display is created with no buffer, and publishing it on the device lets the rest
			// of the emulator use the same surface.
			device.display = display;

			// Load options
			XmlElement elemGraphics = DOM.GetChild(device.programElem, "Graphics");
			if (elemGraphics != null)
			{
				// Each option is enabled only by the attribute being present; its value is never
				// read.
				if (DOM.HasAttribute(elemGraphics, "delayedUpdate"))
				{
					delayedUpdate = true;
				}
				if (DOM.HasAttribute(elemGraphics, "windowWidthFix"))
				{
					windowWidthFix = true;
				}
				if (DOM.HasAttribute(elemGraphics, "backgroundColorFix"))
				{
					backgroundColorFix = true;
				}
			}
		}

		/// <summary>
		/// Reset GPU State
		/// </summary>
		public void Reset()
		{
			// GPU Register
			memory.WriteByte_Mapped(IRQ_CONTROL,		0xc0);
			
			// Width and height of 0xff make the window span the whole screen once they reach the
			// window fields, because drawing clips the window end to display.width and the
			// vertical test compares against origin plus size.
			memory.WriteByte_Mapped(WINDOW_WIDTH,		0xff);
			memory.WriteByte_Mapped(WINDOW_HEIGHT,	0xff);
			memory.WriteByte_Mapped(FRAME_RATE,			0xc6);

			// 0x80 has bits 7-6 equal to 10, so ScanLine_Clear uses background entry 0 (palette
			// index 216) in colour mode.
			memory.WriteByte_Mapped(BACKGROUND_COLOR,0x80);
			memory.WriteByte_Mapped(BACKGROUND_PALETTE_START + 0x0, 0xff);
			memory.WriteByte_Mapped(BACKGROUND_PALETTE_START + 0x1, 0x0f);
			memory.WriteByte_Mapped(WINDOW_PALETTE_START + 0x0, 0xff);
			memory.WriteByte_Mapped(WINDOW_PALETTE_START + 0x1, 0x0f);

			memory.WriteByte_Mapped(LED_CONTROL,		0xff);
			memory.WriteByte_Mapped(LED_FLASH_CYCLE,0x80);
		}

		/// <summary>
		/// Instruction - Update GPU registers
		/// </summary>
		public void Memory_Reading(UInt32 location)
		{
			// Rewrites the memory byte at location from current GPU state so the value held there
			// is live; any other address is left as it is.
			switch (location)
			{
				// Set Status
				case FRAME_RATE:
					memory.WriteByte(location, 0xc6);
					break;
				case RASTER_X:
					// Counts down across the line in steps of 4 cycles. horizontalPos 0 gives (515
					// - 0) / 4 = 128, and 514 gives 1 / 4 = 0.
					memory.WriteByte(location, (Byte)((HORIZONTAL_LINE - horizontalPos) / 4));
					break;
				case RASTER_Y:
					// verticalPos ranges from 0 to 199 here, so the byte cast does not truncate.
					memory.WriteByte(location, (Byte)verticalPos);
					break;
				case STATUS:
					// Only the seventh argument is live: it is true while verticalPos is 152..199.
					// Every other bit reads as 0.
					memory.WriteByte(location, BitLogic.GetByte(
						false,
						false,
						false,
						false,
						false,
						false,
						verticalPos > VERTICAL_VISIBLE_END,
						false));
					break;
				case MODE_SELECTION:
					// The mode register always reads back as 0, whatever was written.
					memory.WriteByte(location, 0x00);
					break;
			}
		}

		/// <summary>
		/// Instruction - Update GPU
		/// </summary>
		public void Memory_Writing(UInt32 location)
		{
			Byte value;
			// Each case reads the new value back from memory, so memory must already hold the
			// written byte when this runs.
			switch (location)
			{
				// Set IRQ control
				case IRQ_CONTROL:
					value = memory.ReadByte(location);
					// Bit 7 enables VBlank and bit 6 enables HBlank. Disabling either one also
					// drops its pending request, so a stale request is never delivered after it is
					// re-enabled.
					enabledVBlankIRQ	= BitLogic.IsSet(0x80, value);
					if (!enabledVBlankIRQ)
					{
						pendVBlankIRQ		= false;
					}
					enabledHBlankIRQ	= BitLogic.IsSet(0x40, value);
					if (!enabledHBlankIRQ)
					{
						pendHBlankIRQ		= false;
					}
					break;

				// Set plane origin
				case WINDOW_X:
					windowHorizontalOrigin= memory.ReadByte(location);
					break;
				case WINDOW_Y:
					windowVerticalOrigin	= memory.ReadByte(location);
					break;
				case WINDOW_WIDTH:
					windowHorizontalSize	= memory.ReadByte(location);
					break;
				case WINDOW_HEIGHT:
					windowVerticalSize		= memory.ReadByte(location);
					break;

				// Negative display
				case NEG_OOWC_SETTING:
					// Only 3 bits are kept, so 224 + windowColor stays inside the 232-entry
					// palette.
					windowColor						= (Byte)(memory.ReadByte(location) & 0x07);
					break;

				// Set planes origin
				case SPRITE_PLANE_SCROLL_X:
					spritePlaneOriginX		= memory.ReadByte(location);
					break;
				case SPRITE_PLANE_SCROLL_Y:
					spritePlaneOriginY		= memory.ReadByte(location);
					break;
				case SCROLL_PLANE_PRIORITY:
					value									= memory.ReadByte(location);
					// Only bit 7 is used. When it is set, scroll plane 2 is drawn in the front
					// pass and plane 1 in the back pass.
					scroll2PlaneInFront		= BitLogic.IsSet(0x80, value);
					break;
				case SCROLL_PLANE1_SCROLL_X:
					scrollPlane1OriginX		= memory.ReadByte(location);
					break;
				case SCROLL_PLANE1_SCROLL_Y:
					scrollPlane1OriginY		= memory.ReadByte(location);
					break;
				case SCROLL_PLANE2_SCROLL_X:
					scrollPlane2OriginX		= memory.ReadByte(location);
					break;
				case SCROLL_PLANE2_SCROLL_Y:
					scrollPlane2OriginY		= memory.ReadByte(location);
					break;

				// Set background color
				case BACKGROUND_COLOR:
					backgroundColor				= memory.ReadByte(location);
					break;

				// Set mode
				case MODE_SELECTION:
					value									= memory.ReadByte(location);
					// The mode flag is only stored and logged; rendering does not change when it
					// is set.
					upperPaletteCompatibleMode= BitLogic.IsSet(0x80, value);
					if (upperPaletteCompatibleMode)
					{
						Console.WriteLine("K1GE Upper compatibility mode not supported");
					}
					break;

				// Set palette colors
				case SPRITE_PALETTE_0:
				case SPRITE_PALETTE_1:
				case SPRITE_PALETTE_2:
				case SPRITE_PALETTE_3:
				case SPRITE_PALETTE_4:
				case SPRITE_PALETTE_5:
				case SPRITE_PALETTE_6:
				case SPRITE_PALETTE_7:
				case SCROLL1_PALETTE_0:
				case SCROLL1_PALETTE_1:
				case SCROLL1_PALETTE_2:
				case SCROLL1_PALETTE_3:
				case SCROLL1_PALETTE_4:
				case SCROLL1_PALETTE_5:
				case SCROLL1_PALETTE_6:
				case SCROLL1_PALETTE_7:
				case SCROLL2_PALETTE_0:
				case SCROLL2_PALETTE_1:
				case SCROLL2_PALETTE_2:
				case SCROLL2_PALETTE_3:
				case SCROLL2_PALETTE_4:
				case SCROLL2_PALETTE_5:
				case SCROLL2_PALETTE_6:
				case SCROLL2_PALETTE_7:
					// Register address minus 0x8100 is the gray palette index. For example, 0x810a
					// gives 10, which is scroll 1 shade entry 2.
					UpdatePalette(location - SPRITE_PALETTE_0);
					break;
				default:
					// Each colour entry is two bytes, so halving the byte offset gives the entry,
					// and a write to either byte refreshes it. For example, 0x8285 gives 0x85 / 2
					// = 66, and 66 + 24 = 90, which is scroll 1 colour entry 2. The range spans
					// the sprite, scroll 1 and scroll 2 blocks, which are contiguous.
					if (location >= SPRITE_PALETTE_START &&
							location <= SCROLL2_PALETTE_END)
					{
						UpdatePalette((UInt32)((location - SPRITE_PALETTE_START) / 2)
							+ SPRITE_PALETTE_COL);
					}
					// The same halving for the background and window block. For example, 0x83f3
					// gives 0x13 / 2 = 9, and 9 + 216 = 225, which is window entry 1. Addresses
					// 0x8380..0x83df match neither range.
					if (location >= BACKGROUND_PALETTE_START &&
							location <= WINDOW_PALETTE_END)
					{
						UpdatePalette((UInt32)((location - BACKGROUND_PALETTE_START) / 2)
							+ BACKGROUND_PALETTE_COL);
					}
					break;
			}
		}

		/// <summary>
		/// Update Sprite, Window and Background color palette
		/// </summary>
		private void UpdatePalette(UInt32 index)
		{
			// Indices below 24 are gray entries with one byte per index; higher indices are read
			// back as 16-bit colour words.
			if (index >= SPRITE_PALETTE_COL)
			{
				UInt32 palEntry = 0;
				// Reverses the index mapping used by Memory_Writing. For example, index 90 reads
				// the word at 0x8200 + 2 * 66 = 0x8284.
				if (index >= SPRITE_PALETTE_COL && index < BACKGROUND_PALETTE_COL)
				{
					palEntry = memory.ReadWord(SPRITE_PALETTE_START + 2 * (index - SPRITE_PALETTE_COL));
				}
				else if (index >= BACKGROUND_PALETTE_COL && index < PALETTE_COLORS)
				{
					palEntry = memory.ReadWord(BACKGROUND_PALETTE_START + 2 * (index - BACKGROUND_PALETTE_COL));
				}
				// Bits 0-3 are red, 4-7 green and 8-11 blue; bits 12-15 are ignored. Each 4-bit
				// channel is multiplied by 0x10, so 0xf becomes 240 and full white is (240, 240,
				// 240).
				Byte r = (Byte)((palEntry & 0x000f) * 0x10);
				Byte g = (Byte)(((palEntry & 0x00f0) >> 4) * 0x10);
				Byte b = (Byte)(((palEntry & 0x0f00) >> 8) * 0x10);
				palette[index] = new Color(r, g, b);
			}
			else
			{
				// Index 0..23 reads the register at 0x8100 + index, and its low 3 bits select one
				// of the 8 gray shades.
				palette[index] = grayPalette[memory.ReadByte(SPRITE_PALETTE_0 + index) & 0x07];
			}
		}

		/// <summary>
		/// Update all palettes
		/// </summary>
		private void UpdatePalette()
		{
			// Rebuilds every entry from memory. The index-only path updates a single entry on each
			// register write.
			for (UInt32 i = 0; i < PALETTE_COLORS; i++)
			{
				UpdatePalette(i);
			}
		}

		/// <summary>
		/// Update Screen
		/// </summary>
		public void Update()
		{
		}

		/// <summary>
		/// Run GPU
		/// </summary>
		public void Run(Int32 cycles)
		{
			// The loop lets one call cross several lines. For example, 500 + 40 = 540 runs one
			// scanline and leaves 25.
			horizontalPos += cycles;
			while (horizontalPos >= HORIZONTAL_LINE)
			{
				horizontalPos -= HORIZONTAL_LINE;
				ScanLine_Update();
			}

			// Process VBlank Interrupt
			if (pendVBlankIRQ && device.cpu.IsStateAvailable(4, 5))
			{
				// Delivered only when the CPU reports the state as available; otherwise the flag
				// stays set and is retried on each later Run until it is delivered, disabled, or
				// dropped at the frame wrap.
				device.cpu.ChangeState(4, 5, 0x6fcc);
				pendVBlankIRQ = false;
			}
		}

		/// <summary>
		/// Update Scan Line
		/// </summary>
		private void ScanLine_Update()
		{
			// Inside raster display
			if (verticalPos >= VERTICAL_VISIBLE_START &&
					verticalPos <= VERTICAL_VISIBLE_END)
			{
				// Reset output
				if (verticalPos == 0)
				{
					// surfacePos is restarted on row 0 and advanced by one display width per drawn
					// row. The drawing methods themselves address rows by scanLine * width.
					display.surfacePos = 0;
				}
				if (enabledHBlankIRQ)
				{
					// Every visible line raises HBlank while it is enabled; nothing in this method
					// clears it before row 152.
					pendHBlankIRQ = true;
				}

				// Process Scan Line
				Int32 scanLine = verticalPos;
				if (delayedUpdate)
				{
					scanLine--;
				}
				if (scanLine >= 0)
				{
					// Clear Background
					ScanLine_Clear(scanLine);

					// Back Planes (Scroll1 or Scroll2)
					if (scroll2PlaneInFront)
					{
						// Order matters. The back pass (inFront false) also fills rows outside the
						// window, the front pass paints over it, and sprites come last because
						// they test the priority values both passes wrote.
						ScanLine_DrawPlane(scanLine, false, false);
					}
					else
					{
						ScanLine_DrawPlane(scanLine, true, false);
					}

					// Front Planes (Scroll1 or Scroll2)
					if (scroll2PlaneInFront)
					{
						ScanLine_DrawPlane(scanLine, true, true);
					}
					else
					{
						ScanLine_DrawPlane(scanLine, false, true);
					}

					// Sprites
					ScanLine_DrawSprites(scanLine);

					// Update display buffer
					display.surfacePos += display.width;
				}
			}
			
			// First line after the visible area: delayed mode draws the last row here, HBlank
			// requests stop, and VBlank becomes pending if enabled.
			if (verticalPos == SCREEN_HEIGHT)
			{
				// Update display buffer
				if (delayedUpdate)
				{
					// Process Scan Line
					Int32 scanLine = verticalPos - 1;

					// Clear Background
					ScanLine_Clear(scanLine);

					// Back Planes (Scroll1 or Scroll2)
					if (scroll2PlaneInFront)
					{
						ScanLine_DrawPlane(scanLine, false, false);
					}
					else
					{
						ScanLine_DrawPlane(scanLine, true, false);
					}

					// Front Planes (Scroll1 or Scroll2)
					if (scroll2PlaneInFront)
					{
						ScanLine_DrawPlane(scanLine, true, true);
					}
					else
					{
						ScanLine_DrawPlane(scanLine, false, true);
					}

					// Sprites
					ScanLine_DrawSprites(scanLine);

					// Update display buffer
					display.surfacePos += display.width;
				}
				pendHBlankIRQ = false;
				if (enabledVBlankIRQ)
				{
					pendVBlankIRQ = true;
				}
			}
			else if (verticalPos == VERTICAL_LINES)
			{
				// Set to -1 so the increment below makes it 0, and the next call starts a new
				// frame. An undelivered VBlank is dropped here.
				verticalPos = -1;
				display.Reset();
				pendVBlankIRQ = false;
			}

			verticalPos++;
		}

		/// <summary>
		/// Clear Scan Line
		/// </summary>
		private void ScanLine_Clear(Int32 scanLine)
		{
			// Clear priority buffer
			Array.Clear(priorityBuffer, 0, display.width);

			// Clear line
			Int32 y = scanLine * display.width;
			// Default fill is window entry 0 (224), or background entry 0 (216) with
			// backgroundColorFix. When bits 7-6 of the register are 10, the low bits choose
			// instead. For example, 0x83 gives palette[219] in colour mode or grayPalette[3] in
			// monochrome.
			Color bgColor = palette[backgroundColorFix ? 216 : 224];
			if ((backgroundColor & 0xc0) == 0x80)
			{
				if (color)
				{
					bgColor = palette[216 + (backgroundColor & 0x07)];
				}
				else
				{
					bgColor = grayPalette[backgroundColor & 0x07];
				}
			}
			// Writes the whole row, so every pixel has a colour before the planes skip their
			// transparent pixels.
			for (Int32 x = 0; x < display.width; x++)
			{
				display.activeSurface[y++] = bgColor;
			}
		}

		/// <summary>
		/// Draw plane scan Line
		/// </summary>
		private void ScanLine_DrawPlane(Int32 scanLine, Boolean plane2, Boolean inFront)
		{
			// Set display line location
			Int32 y = scanLine * display.width;

			// Check window scan line
			if (scanLine < windowVerticalOrigin ||
					scanLine >= windowVerticalOrigin + windowVerticalSize)
			{
				// Fill line
				if (!inFront)
				{
					// Rows outside the window's vertical range are filled once with the window
					// colour by the back pass only; the front pass returns without drawing, and
					// sprites skip these rows too.
					Color color = Color.Black;
					if (this.color)
					{
						color = palette[224 + windowColor];
					}
					else
					{
						color = grayPalette[windowColor & 0x07];
					}
					for (Int32 x = 0; x < display.width; x++)
					{
						display.activeSurface[y++] = color;
					}
				}
				return;
			}

			// Set window range
			Int32 windowStart = windowHorizontalOrigin;
			// The window end is clipped to the screen width. For example, origin 100 with size 255
			// gives 355, which is clipped to 160. The window start needs no clip because it is a
			// byte and the loops test against width.
			Int32 windowEnd = windowHorizontalOrigin + windowHorizontalSize;
			if (windowEnd > display.width)
			{
				windowEnd = display.width;
			}

			// Out of window
			if (windowWidthFix && !inFront)
			{
				// With windowWidthFix, columns left and right of the window are blacked out in the
				// back pass only; without it they keep the background colour from ScanLine_Clear.
				for (Int32 x = 0; x < windowStart && x < display.width; x++)
				{
					display.activeSurface[y + x] = Color.Black;
				}
				for (Int32 x = windowEnd; x < display.width; x++)
				{
					display.activeSurface[y + x] = Color.Black;
				}
			}

			// Set tile Y position
			Byte tileYPos = (Byte)(scanLine + (plane2 ? scrollPlane2OriginY : scrollPlane1OriginY));
			// Set tile X position
			Int32 tileXPos = ((plane2 ? scrollPlane2OriginX : scrollPlane1OriginX) / 8);
			// The byte cast wraps the row at 256 pixels. For example, scroll X 13 gives tileXPos 1
			// and tileXDelta 5, so tile 0 starts at x = -5, and 21 tiles (168 pixels) cover 160
			// columns with a partial tile at each edge.
			Int32 tileXDelta = (plane2 ? scrollPlane2OriginX : scrollPlane1OriginX) % 8;

			// Pixel columns that fall outside the window are skipped by the window range tests.
			// Because windowStart is never negative and windowEnd is at most the width, those same
			// tests keep partial-tile columns inside the row.
			for (Int32 tileI = 0; tileI < 21; tileI++)
			{
				// Get tile data
				UInt32 vMapTile = (plane2 ? (UInt32)0x9800 : (UInt32)0x9000)
					+ (UInt32)(tileYPos / 8) * 32 * 2
					+ (UInt32)((tileI + tileXPos) % 32) * 2;
				// Map entry address is the base, plus (tileYPos / 8) * 64, plus the wrapped column
				// * 2; columns wrap at 32 tiles. For example, tileYPos 20, tileI 3 and tileXPos 30
				// give row 2 and column 1, so the address is 0x9000 + 128 + 2 = 0x9082. The
				// attribute word is built low byte first.
				UInt16 tileAttr = (UInt16)(memory.cell[vMapTile + 0]
					+ memory.cell[vMapTile + 1] * 0x100);
				// Attribute bits: 15 reverses the pixel order, 14 flips vertically, 13 picks the
				// gray palette (0 or 1), 9-12 pick the colour palette (0-15), and 0-8 are the tile
				// number.
				Boolean tileHV = (tileAttr & 0x8000) == 0x8000;
				Boolean tileVF = (tileAttr & 0x4000) == 0x4000;
				Int32 tilePal = (tileAttr & 0x1e00) >> 9;
				Int32 tilePalIdx = (tileAttr & 0x2000) == 0x2000 ? 1 : 0;
				// The local palette is a base index into the palette field, which is why the field
				// is written as this.palette below. For example, scroll 2 colour palette 5 gives
				// 152 + 20 = 172, and scroll 1 gray palette 1 gives 8 + 4 = 12.
				UInt32 palette = (UInt32)(color ? (plane2 ? SCROLL2_PALETTE_COL : SCROLL1_PALETTE_COL) + tilePal * 4
					: (plane2 ? SCROLL2_PALETTE_BW : SCROLL1_PALETTE_BW) + tilePalIdx * 4);
				// Tile address is 0xa000 + tile * 16 + row * 2, and a vertical flip uses row 7 -
				// row. For example, tile 0x105 on row 3 gives 0xa000 + 0x1050 + 6 = 0xb056.
				UInt32 tile = (UInt32)0xa000 + (UInt32)((tileAttr & 0x1ff) * 16)
					+ (UInt32)(tileVF ? 7 - tileYPos % 8 : tileYPos % 8) * 2;

				// Get tile 8px line
				UInt16 pixelMap = (UInt16)(memory.cell[tile] + memory.cell[tile + 1] * 0x100);

				// Draw scan line
				Int32 x = 8 * tileI - tileXDelta;
				// The word is consumed two bits at a time from the bottom. Without bit 15 the
				// first pair goes to column 7 of the tile, so the word's high bits are its
				// leftmost pixel; with bit 15 the order is mirrored. A pair value of 0 is
				// transparent and leaves the layer below.
				if (!tileHV)
				{
					for (Int32 tileJ = 0; tileJ < 8; tileJ++)
					{
						if ((pixelMap & 0x0003) != 0 &&
								x + (7 - tileJ) >= windowStart &&
								x + (7 - tileJ) < windowEnd)
						{
							// A pixel value of 1..3 is added to the palette base, and the column
							// is marked with the plane's priority for the sprite test.
							display.activeSurface[y + x + (7 - tileJ)] = this.palette[palette + (pixelMap & 0x0003)];
							priorityBuffer[x + (7 - tileJ)] = inFront ? PRIORITY_FRONTPLANE : PRIORITY_BACKPLANE;
						}
						pixelMap >>= 2;
					}
				}
				else
				{
					for (Int32 tileJ = 0; tileJ < 8; tileJ++)
					{
						if ((pixelMap & 0x0003) != 0 &&
								x + tileJ >= windowStart &&
								x + tileJ < windowEnd)
						{
							display.activeSurface[y + x + tileJ] = this.palette[palette + (pixelMap & 0x0003)];
							priorityBuffer[x + tileJ] = inFront ? PRIORITY_FRONTPLANE : PRIORITY_BACKPLANE;
						}
						pixelMap >>= 2;
					}
				}
			}
		}

		/// <summary>
		/// Draw sprite scan Line
		/// </summary>
		private void ScanLine_DrawSprites(Int32 scanLine)
		{
			// Check window scan line
			if (scanLine < windowVerticalOrigin ||
					scanLine >= windowVerticalOrigin + windowVerticalSize)
			{
				// No sprite pixel is drawn on rows outside the window's vertical range.
				return;
			}

			// Set display line location
			Int32 y = scanLine * display.width;

			// Set window range
			Int32 windowStart = windowHorizontalOrigin;
			Int32 windowEnd = windowHorizontalOrigin + windowHorizontalSize;
			if (windowEnd > display.width)
			{
				windowEnd = display.width;
			}

			// Get sprite tile
			UInt32 vSprite = 0x8800;
			// Position of the previous sprite after chaining, so the next sprite can be placed
			// relative to it.
			Int32 xSpritePos = 0, ySpritePos = 0;
			Int32 count = 0;
			for (Int32 spriteI = 0; spriteI < SPRITES; spriteI++)
			{
				// Get sprite data
				Int32 spritePal = memory.cell[0x8C00 + spriteI] & 0x0f;
				UInt16 spriteTile = memory.cell[vSprite++];
				Byte attr = memory.cell[vSprite++];
				Int32 xPos = memory.cell[vSprite++];
				Int32 yPos = memory.cell[vSprite++];
				Int32 priority = (attr & 0x18) >> 3;
				// Attribute bit 0 supplies bit 8 of the tile number, reaching tiles 256..511.
				spriteTile += (UInt16)((attr & 0x01) == 0x01 ? 0x100 : 0x000);
				// Bit 1 makes y, and bit 2 makes x, relative to the previous sprite's position.
				// These positions are stored before the priority test, so a hidden sprite still
				// anchors the next one. For example, sprite 0 at y 40 followed by a chained y of 8
				// gives 48.
				if ((attr & 0x02) == 0x02)
				{
					yPos = ySpritePos + yPos;
				}
				if ((attr & 0x04) == 0x04)
				{
					xPos = xSpritePos + xPos;
				}
				Boolean spriteG = (attr & 0x20) == 0x20;
				ySpritePos = yPos;
				xSpritePos = xPos;
				// Priority 0 hides the sprite, which is skipped after its position is recorded.
				if (priority == 0) continue;
				// Maps 1, 2, 3 to 1, 3, 5 so sprite priorities interleave with the plane values 2
				// and 4.
				priority = priority * 2 - 1;

				// Sprite Offset
				yPos = (yPos + spritePlaneOriginY);
				xPos = (xPos + spritePlaneOriginX);
				// Positions wrap to 0..255, and then 0xf9..0xff become -7..-1, so a sprite can
				// hang partly past the top or left edge. Chained sums above 255 wrap the same way.
				yPos &= 0xff;
				xPos &= 0xff;
				if (yPos > 0xf8 && yPos < 0x100) yPos -= 0x100;
				if (xPos > 0xf8 && xPos < 0x100) xPos -= 0x100;

				// Draw sprite on scan line
				if (scanLine >= yPos && scanLine <= yPos + 7)
				{
					count++;
					// The sprite is drawn only if some of its 8 columns overlap the window's
					// horizontal range.
					if (xPos + 7 >= windowStart && xPos < windowEnd)
					{
						// Get sprite data
						Boolean spriteHV = (attr & 0x80) == 0x80;
						Boolean spriteVF = (attr & 0x40) == 0x40;
						// Uses the same tile row addressing as the planes, with attribute bit 6
						// flipping rows and the row taken as scanLine - yPos (0..7).
						UInt32 vSpriteTile = (UInt32)0xa000 + (UInt32)spriteTile * 16 + (UInt32)(spriteVF
							? 7 - (scanLine - yPos) : (scanLine - yPos)) * (UInt32)2;
						UInt16 pixelMap = (UInt16)(memory.cell[vSpriteTile] + memory.cell[vSpriteTile + 1] * 0x100);

						// Draw scan line
						Int32 x = xPos;
						for (Int32 i = 0; i < 8; i++)
						{
							// Pixel i uses the bit pair at shift i * 2 and lands on column i when
							// attribute bit 7 is set, or on 7 - i otherwise. The strict less-than
							// test means an earlier sprite keeps a pixel over a later one of equal
							// priority, so lower-numbered sprites win ties.
							if ((pixelMap >> (i * 2) & 0x03) != 0 &&
									x + (spriteHV ? i : 7 - i) >= windowStart &&
									x + (spriteHV ? i : 7 - i) < windowEnd &&
									priorityBuffer[x + (spriteHV ? i : 7 - i)] < priority)
							{
								// Colour mode uses 24 + palette * 4 + pixel; for example, palette
								// 3 with pixel 2 gives 38. Monochrome uses attribute bit 5 to pick
								// gray palette 0 or 1, giving index 0..7.
								display.activeSurface[y + x + (spriteHV ? i : 7 - i)]
									= color ? this.palette[SPRITE_PALETTE_COL + spritePal * 4 + ((pixelMap >> (i * 2)) & 0x03)]
										: this.palette[(spriteG ? 1 : 0) * 4 + ((pixelMap >> (i * 2)) & 0x03)];
								priorityBuffer[x + (spriteHV ? i : 7 - i)] = (Byte)priority;
							}
						}
					}
				}
			}
		}
		#region "State"
		/// <summary>
		/// Get State
		/// </summary>
		public Boolean GetSnapshot(Snapshot snapshot)
		{
			// SetSnapshot must read the fields in exactly this order and with the same types. The
			// palette and the configuration options are not saved.
			snapshot.Write(upperPaletteCompatibleMode);
			snapshot.Write(enabledVBlankIRQ);
			snapshot.Write(pendVBlankIRQ);
			snapshot.Write(enabledHBlankIRQ);
			snapshot.Write(pendHBlankIRQ);
			snapshot.Write(verticalPos);
			snapshot.Write(horizontalPos);
			snapshot.Write(windowHorizontalOrigin);
			snapshot.Write(windowVerticalOrigin);
			snapshot.Write(windowHorizontalSize);
			snapshot.Write(windowVerticalSize);
			snapshot.Write(scroll2PlaneInFront);
			snapshot.Write(scrollPlane1OriginX);
			snapshot.Write(scrollPlane1OriginY);
			snapshot.Write(scrollPlane2OriginX);
			snapshot.Write(scrollPlane2OriginY);
			snapshot.Write(spritePlaneOriginX);
			snapshot.Write(spritePlaneOriginY);
			snapshot.Write(backgroundColor);
			snapshot.Write(windowColor);
			return true;
		}

		/// <summary>
		/// Set State
		/// </summary>
		public Boolean SetSnapshot(Snapshot snapshot)
		{
			// Reads in the same order that GetSnapshot writes.
			upperPaletteCompatibleMode = snapshot.ReadBoolean();
			enabledVBlankIRQ = snapshot.ReadBoolean();
			pendVBlankIRQ = snapshot.ReadBoolean();
			enabledHBlankIRQ = snapshot.ReadBoolean();
			pendHBlankIRQ = snapshot.ReadBoolean();
			verticalPos = snapshot.ReadInt();
			horizontalPos = snapshot.ReadInt();
			windowHorizontalOrigin = snapshot.ReadByte();
			windowVerticalOrigin = snapshot.ReadByte();
			windowHorizontalSize = snapshot.ReadByte();
			windowVerticalSize = snapshot.ReadByte();
			scroll2PlaneInFront = snapshot.ReadBoolean();
			scrollPlane1OriginX = snapshot.ReadByte();
			scrollPlane1OriginY = snapshot.ReadByte();
			scrollPlane2OriginX = snapshot.ReadByte();
			scrollPlane2OriginY = snapshot.ReadByte();
			spritePlaneOriginX = snapshot.ReadByte();
			spritePlaneOriginY = snapshot.ReadByte();
			backgroundColor = snapshot.ReadByte();
			windowColor = snapshot.ReadByte();
			// The palette is rebuilt from the palette bytes memory holds when this runs, since the
			// colours themselves are not saved.
			UpdatePalette();
			return true;
		}

		/// <summary>
		/// Get status
		/// </summary>
		public Boolean GetStatus(List<DataValue> dataBlock, NeoGeoPocket_GPU checkState)
		{
			// Fills fixed slots in the caller's list without adding any, so the list must already
			// hold every slot used here. Status marks a value that differs from checkState, and a
			// null checkState leaves every Status false.
			Int32 i = -1;

			dataBlock[++i].Data = "Frame";
			dataBlock[i].Value = display.counter.ToString();
			dataBlock[i].Status = checkState != null && display.counter != checkState.display.counter;

			dataBlock[++i].Data = "Scan Y";
			dataBlock[i].Value = verticalPos + "/" + VERTICAL_LINES;
			dataBlock[i].Status = checkState != null && verticalPos != checkState.verticalPos;

			dataBlock[++i].Data = "Scan X";
			dataBlock[i].Value = horizontalPos + "/" + HORIZONTAL_LINE;
			dataBlock[i].Status = checkState != null && horizontalPos != checkState.horizontalPos;

			// Slots whose Data is set to null carry no value and separate the groups.
			dataBlock[++i].Data = null;
			dataBlock[++i].Data = "K1GE pal. mode";
			dataBlock[i].Value = upperPaletteCompatibleMode ? "Yes" : "No";
			dataBlock[i].Status = checkState != null && upperPaletteCompatibleMode != checkState.upperPaletteCompatibleMode;

			dataBlock[++i].Data = null;
			dataBlock[++i].Data = "Window origin";
			dataBlock[i].Value = windowVerticalOrigin + "," + windowHorizontalOrigin;
			dataBlock[i].Status = checkState != null && (windowVerticalOrigin != checkState.windowVerticalOrigin || windowHorizontalOrigin != checkState.windowHorizontalOrigin);
			dataBlock[++i].Data = "Window size";
			dataBlock[i].Value = windowVerticalSize + "," + windowHorizontalSize;
			dataBlock[i].Status = checkState != null && (windowVerticalSize != checkState.windowVerticalSize || windowHorizontalSize != checkState.windowHorizontalSize);

			dataBlock[++i].Data = null;
			dataBlock[++i].Data = "Plane in front";
			dataBlock[i].Value = scroll2PlaneInFront ? "Plane 2" : "Plane 1";
			dataBlock[i].Status = checkState != null && scroll2PlaneInFront != checkState.scroll2PlaneInFront;
			dataBlock[++i].Data = "Plane 1 origin";
			dataBlock[i].Value = scrollPlane1OriginY + "," + scrollPlane1OriginX;
			dataBlock[i].Status = checkState != null && (scrollPlane1OriginY != checkState.scrollPlane1OriginY || scrollPlane1OriginX != checkState.scrollPlane1OriginX);
			dataBlock[++i].Data = "Plane 2 origin";
			dataBlock[i].Value = scrollPlane2OriginY + "," + scrollPlane2OriginX;
			dataBlock[i].Status = checkState != null && (scrollPlane2OriginY != checkState.scrollPlane2OriginY || scrollPlane2OriginX != checkState.scrollPlane2OriginX);

			dataBlock[++i].Data = null;
			dataBlock[++i].Data = "VBlank IRQ";
			// Shows Disabled when the IRQ is off, otherwise Pending or Ready depending on the
			// pending flag.
			dataBlock[i].Value = enabledVBlankIRQ ? pendVBlankIRQ ? "Pending" : "Ready" : "Disabled";
			dataBlock[i].Status = checkState != null && (enabledVBlankIRQ != checkState.enabledVBlankIRQ
				|| pendVBlankIRQ != checkState.pendVBlankIRQ);
			dataBlock[++i].Data = "HBlank IRQ";
			dataBlock[i].Value = enabledHBlankIRQ ? pendHBlankIRQ ? "Pending" : "Ready" : "Disabled";
			dataBlock[i].Status = checkState != null && (enabledHBlankIRQ != checkState.enabledHBlankIRQ
				|| pendHBlankIRQ != checkState.pendHBlankIRQ);

			return true;
		}

		/// <summary>
		/// Get status
		/// </summary>
		public Boolean GetSpriteStatus(List<DataValue> dataBlock, NeoGeoPocket_GPU checkState)
		{
			// Get status
			Int32 dataI = -1;
			// Unlike GetStatus, this grows the list as needed and removes any extra entries at the
			// end, so its length always matches one header plus 64 sprites.
			dataBlock[++dataI].Data = "Plane origin";
			dataBlock[dataI].Value = spritePlaneOriginY + "," + spritePlaneOriginX;
			dataBlock[dataI].Status = checkState != null && (spritePlaneOriginY != checkState.spritePlaneOriginY || spritePlaneOriginX != checkState.spritePlaneOriginX);
			UInt32 vSprite = 0x8800;

			for (Int32 spriteI = 0; spriteI < SPRITES; spriteI++)
			{
				// Get sprite data
				Int32 pal = memory.cell[vSprite + 0x400] & 0x0f;
				UInt16 tile = memory.cell[vSprite++];
				Byte attr = memory.cell[vSprite++];

				// Position
				Int32 xPos = memory.cell[vSprite++];
				Int32 yPos = memory.cell[vSprite++];
				tile += (UInt16)((attr & 0x01) == 0x01 ? 0x100 : 0x000);
				Boolean spriteHV = (attr & 0x02) == 0x02;
				Boolean spriteVF = (attr & 0x04) == 0x04;
				Int32 priority = (attr & 0x18) >> 3;

				// Add to datablock
				if (dataI >= dataBlock.Count - 1)
				{
					DataValue dataValue = new DataValue();
					dataValue.Status = false;
					dataBlock.Add(dataValue);
				}
				// Label format is the two-digit sprite number, then the priority name (0 Hid, 1
				// Far, 2 Mid, 3 Top), then y and x, each prefixed with + when the matching
				// attribute flag is set. For example: 07:Mid:+16,40.
				dataBlock[++dataI].Data = (spriteI < 10 ? "0" : "") + spriteI + ":"
					+ (priority == 2 ? "Mid" : priority == 1 ? "Far" : priority == 0 ? "Hid" : "Top")
					+ ":" + (spriteHV ? "+" : "") + yPos + "," + (spriteVF ? "+" : "") + xPos;
				// Shows the tile's pattern address in hex. For example, tile 0x105 gives B050.
				dataBlock[dataI].Value = (0xa000 + tile * 0x10).ToString("X4");
				dataBlock[dataI].Status = false;
			}

			// Remove extra elements
			while (dataBlock.Count > dataI + 1)
			{
				// Drops entries left over from a longer list built earlier.
				dataBlock.RemoveAt(dataI + 1);
			}

			return true;
		}
		#endregion
		#region "Processing Support"
		/// <summary>
		/// Disassemble
		/// </summary>
		public void Disassemble(List<ProgramLine> programCode)
		{
			for (Int32 i = 0; i < programCode.Count; i++)
			{
				ProgramLine line = programCode[i];
				// Only results between 0x8000 and 0xbfff are annotated; anything else leaves the
				// line unchanged.
				UInt32 loc = (UInt32)Text.FindHex(line.Instruction, "($", IRQ_CONTROL, 0x4000);
				if (loc >= IRQ_CONTROL && loc <= 0xbfff)
				{
					// The switch names single registers and the range tests below name whole
					// blocks. None of these addresses overlap, so each address gets at most one
					// tag appended, and gaps such as 0x8001 or 0x8380 get none.
					switch (loc)
					{
						case IRQ_CONTROL:
							line.Comment += "; GPU-IRQ_CONTROL";
							break;
						case WINDOW_X:
							line.Comment += "; GPU-WINDOW_X";
							break;
						case WINDOW_Y:
							line.Comment += "; GPU-WINDOW_Y";
							break;
						case WINDOW_WIDTH:
							line.Comment += "; GPU-WINDOW_WIDTH";
							break;
						case WINDOW_HEIGHT:
							line.Comment += "; GPU-WINDOW_HEIGHT";
							break;
						case FRAME_RATE:
							line.Comment += "; GPU-FRAME_RATE";
							break;
						case RASTER_X:
							line.Comment += "; GPU-RASTER_X";
							break;
						case RASTER_Y:
							line.Comment += "; GPU-RASTER_Y";
							break;
						case STATUS:
							line.Comment += "; GPU-STATUS";
							break;
						case NEG_OOWC_SETTING:
							line.Comment += "; GPU-NEG_OOWC_SETTING";
							break;

						case SPRITE_PLANE_SCROLL_X:
							line.Comment += "; GPU-SPRITE_PLANE_SCROLL_X";
							break;
						case SPRITE_PLANE_SCROLL_Y:
							line.Comment += "; GPU-SPRITE_PLANE_SCROLL_Y";
							break;
						case SCROLL_PLANE_PRIORITY:
							line.Comment += "; GPU-SCROLL_PLANE_PRIORITY";
							break;
						case SCROLL_PLANE1_SCROLL_X:
							line.Comment += "; GPU-SCROLL_PLANE1_SCROLL_X";
							break;
						case SCROLL_PLANE1_SCROLL_Y:
							line.Comment += "; GPU-SCROLL_PLANE1_SCROLL_Y";
							break;
						case SCROLL_PLANE2_SCROLL_X:
							line.Comment += "; GPU-SCROLL_PLANE2_SCROLL_X";
							break;
						case SCROLL_PLANE2_SCROLL_Y:
							line.Comment += "; GPU-SCROLL_PLANE2_SCROLL_Y";
							break;

						case SPRITE_PALETTE_0:
							line.Comment += "; GPU-SPRITE_PALETTE_0";
							break;
						case SPRITE_PALETTE_1:
							line.Comment += "; GPU-SPRITE_PALETTE_1";
							break;
						case SPRITE_PALETTE_2:
							line.Comment += "; GPU-SPRITE_PALETTE_2";
							break;
						case SPRITE_PALETTE_3:
							line.Comment += "; GPU-SPRITE_PALETTE_3";
							break;
						case SPRITE_PALETTE_4:
							line.Comment += "; GPU-SPRITE_PALETTE_4";
							break;
						case SPRITE_PALETTE_5:
							line.Comment += "; GPU-SPRITE_PALETTE_5";
							break;
						case SPRITE_PALETTE_6:
							line.Comment += "; GPU-SPRITE_PALETTE_6";
							break;
						case SPRITE_PALETTE_7:
							line.Comment += "; GPU-SPRITE_PALETTE_7";
							break;

						case SCROLL1_PALETTE_0:
							line.Comment += "; GPU-SCROLL1_PALETTE_0";
							break;
						case SCROLL1_PALETTE_1:
							line.Comment += "; GPU-SCROLL1_PALETTE_1";
							break;
						case SCROLL1_PALETTE_2:
							line.Comment += "; GPU-SCROLL1_PALETTE_2";
							break;
						case SCROLL1_PALETTE_3:
							line.Comment += "; GPU-SCROLL1_PALETTE_3";
							break;
						case SCROLL1_PALETTE_4:
							line.Comment += "; GPU-SCROLL1_PALETTE_4";
							break;
						case SCROLL1_PALETTE_5:
							line.Comment += "; GPU-SCROLL1_PALETTE_5";
							break;
						case SCROLL1_PALETTE_6:
							line.Comment += "; GPU-SCROLL1_PALETTE_6";
							break;
						case SCROLL1_PALETTE_7:
							line.Comment += "; GPU-SCROLL1_PALETTE_7";
							break;

						case SCROLL2_PALETTE_0:
							line.Comment += "; GPU-SCROLL2_PALETTE_0";
							break;
						case SCROLL2_PALETTE_1:
							line.Comment += "; GPU-SCROLL2_PALETTE_1";
							break;
						case SCROLL2_PALETTE_2:
							line.Comment += "; GPU-SCROLL2_PALETTE_2";
							break;
						case SCROLL2_PALETTE_3:
							line.Comment += "; GPU-SCROLL2_PALETTE_3";
							break;
						case SCROLL2_PALETTE_4:
							line.Comment += "; GPU-SCROLL2_PALETTE_4";
							break;
						case SCROLL2_PALETTE_5:
							line.Comment += "; GPU-SCROLL2_PALETTE_5";
							break;
						case SCROLL2_PALETTE_6:
							line.Comment += "; GPU-SCROLL2_PALETTE_6";
							break;
						case SCROLL2_PALETTE_7:
							line.Comment += "; GPU-SCROLL2_PALETTE_7";
							break;

						case BACKGROUND_COLOR:
							line.Comment += "; GPU-BACKGROUND_COLOR";
							break;
						case LED_CONTROL:
							line.Comment += "; GPU-LED_CONTROL";
							break;
						case LED_FLASH_CYCLE:
							line.Comment += "; GPU-LED_FLASH_CYCLE";
							break;
						case SOFTWARE_RESET:
							line.Comment += "; GPU-SOFTWARE_RESET";
							break;
						case MODE_SELECTION:
							line.Comment += "; GPU-MODE_SELECTION";
							break;
						case MODE_WRITE_ACCESS:
							line.Comment += "; GPU-MODE_WRITE_ACCESS";
							break;
					}

					// Block ranges are tested independently, and each matching block appends its
					// own tag after any existing comment text.
					if (loc >= SPRITE_PALETTE_START && loc <= SPRITE_PALETTE_END)
					{
						line.Comment += "; GPU-SPRITE_PALETTE";
					}
					if (loc >= SCROLL1_PALETTE_START && loc <= SCROLL1_PALETTE_END)
					{
						line.Comment += "; GPU-SCROLL1_PALETTE";
					}
					if (loc >= SCROLL2_PALETTE_START && loc <= SCROLL2_PALETTE_END)
					{
						line.Comment += "; GPU-SCROLL2_PALETTE";
					}
					if (loc >= BACKGROUND_PALETTE_START && loc <= BACKGROUND_PALETTE_END)
					{
						line.Comment += "; GPU-BACKGROUND_PALETTE";
					}
					if (loc >= WINDOW_PALETTE_START && loc <= WINDOW_PALETTE_END)
					{
						line.Comment += "; GPU-WINDOW_PALETTE";
					}

					if (loc >= SPRITES_START && loc <= SPRITES_END)
					{
						line.Comment += "; GPU-SPRITES";
					}
					if (loc >= SPRITE_PALETTE_IDX_START && loc <= SPRITE_PALETTE_IDX_END)
					{
						line.Comment += "; GPU-SPRITE_PALETTE_IDX";
					}
					if (loc >= SCROLL1_MAP_START && loc <= SCROLL1_MAP_END)
					{
						line.Comment += "; GPU-SCROLL1_MAP";
					}
					if (loc >= SCROLL2_MAP_START && loc <= SCROLL2_MAP_END)
					{
						line.Comment += "; GPU-SCROLL2_MAP";
					}
					if (loc >= PATTERN_TABLE_START && loc <= PATTERN_TABLE_END)
					{
						line.Comment += "; GPU-PATTERN_TABLE";
					}
				}
			}
		}
		#endregion
	}
}
