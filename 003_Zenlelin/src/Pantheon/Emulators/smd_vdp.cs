using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ionic.Zip;
using System.Xml;
using Pantheon;
using Pantheon.Utils;
using Pantheon.Emulators;

namespace Pantheon.Emulators {
	/// <summary>
	/// Implements the VDP_SMD device.
	/// </summary>
	public class SMD_VDP {
		/// <summary>
		/// The port numbers of Port_Reading and Port_Writing.
		/// </summary>
		public const int PORT_DATA = 0x00;
		public const int PORT_CONTROL = 0x01;
		public const int PORT_V_COUNTER = 0x02;
		public const int PORT_H_COUNTER = 0x03;
		/// <summary>
		/// Video memory mask.
		/// </summary>
		private const ushort VIDEO_MEM_MASK = 0xffff;
		/// <summary>
		/// Palette memory mask.
		/// </summary>
		private const ushort PALETTE_MEM_MASK = 0x7f;
		/// <summary>
		/// Vertical scroll memory mask.
		/// </summary>
		private const ushort VSCROLL_MEM_MASK = 0x7f;
		/// <summary>
		/// Shadow palette offset in the color table.
		/// </summary>
		public const int SHADOW_PALETTE = 0x00;
		/// <summary>
		/// Normal palette offset in the color table.
		/// </summary>
		public const int NORMAL_PALETTE = 0x40;
		/// <summary>
		/// Highlight palette offset in the color table.
		/// </summary>
		public const int HIGHLIGHT_PALETTE = 0x80;
		/// <summary>
		/// The number of cycles per horizontal line (3420 cycles).
		/// </summary>
		private const int HORIZONTAL_LINE_CYCLES = 0xd5c;
		/// <summary>
		/// The number of clock pixels per horizontal line.
		/// </summary>
		private const int HORIZONTAL_LINE = 342;
		/// <summary>
		/// The number of horizontal lines per frame in NTSC.
		/// </summary>
		private const int VERTICAL_LINES_NTSC = 262;
		/// <summary>
		/// The number of horizontal lines per frame in PAL.
		/// </summary>
		private const int VERTICAL_LINES_PAL = 312;
		/// <summary>
		/// The first visible vertical scan line.
		/// </summary>
		private const int VERTICAL_VISIBLE_START = 16;
		/// <summary>
		/// The last visible vertical scan line for the 30 rows mode.
		/// </summary>
		private int VERTICAL_VISIBLE30_END = 256;
		/// <summary>
		/// The last visible vertical scan line.
		/// </summary>
		private const int VERTICAL_VISIBLE_END = 240;
		/// <summary>
		/// Video write code.
		/// </summary>
		private const int VRAM_WRITE = 0x01;
		/// <summary>
		/// Palette write code.
		/// </summary>
		private const int CRAM_WRITE = 0x03;
		/// <summary>
		/// Vertical scroll write code.
		/// </summary>
		private const int VSRAM_WRITE = 0x05;
		/// <summary>
		/// Video read code.
		/// </summary>
		private const int VRAM_READ = 0x00;
		/// <summary>
		/// Palette read code.
		/// </summary>
		private const int CRAM_READ = 0x08;
		/// <summary>
		/// Vertical scroll read code.
		/// </summary>
		private const int VSRAM_READ = 0x04;
		/// <summary>
		/// dma: copys from memory to video memory
		/// </summary>
		private const int MEM_TO_VRAM = 0x00;
		/// <summary>
		/// dma: fills video memory with a value; next write to the data port fills
		/// </summary>
		private const int VRAM_FILL = 0x01;
		/// <summary>
		/// dma: copys video memory to video memory
		/// </summary>
		private const int VRAM_COPY = 0x02;
		/// <summary>
		/// Drawing priority of the plane B.
		/// </summary>
		private const ushort PRIORITY_PLANEB = 0x100;
		/// <summary>
		/// Drawing priority of the plane A.
		/// </summary>
		private const ushort PRIORITY_PLANEA = 0x200;
		/// <summary>
		/// Drawing priority of the window.
		/// </summary>
		private const ushort PRIORITY_WINDOW = 0x400;
		/// <summary>
		/// Drawing priority of the sprites.
		/// </summary>
		private const ushort PRIORITY_SPRITE = 0x800;
		/// <summary>
		/// High priority flag.
		/// </summary>
		private const ushort HIGH_PRIORITY = 0x1000;
		// VDP mode
		private bool pal;
		// settings
		private bool fullFPS;
		private bool delayedUpdate;
		private bool fullDMA;
		private bool halfDMA;
		// flags
		private bool generateIRQ;
		private bool enabledIRQ;
		private bool pendIRQ;
		private int pendIRQDelay;
		private int pendIRQDelayCounter;
		private bool generateLineIRQ;
		private bool enabledLineIRQ;
		private bool pendLineIRQ;
		private byte lineCounter = 0xff;
		private byte lineCounterValue = 0xff;
		private bool keepIRQ;
		private bool kickIRQ;
		private int updateCycle;
		private int verticalPos;
		private bool verticalBlankingFix;
		private bool verticalBlankingFix2;
		private bool displayActive;
		private bool videoActive;
		private bool videoMode5;
		private bool videoMode4Fix;
		private bool rows30Mode;
		private bool no30RowMode;
		private bool columns40Mode;
		private bool shadowHighlight;
		private bool latchedCounters;
		private int interlaceMode;
		private int verticalScrollMode;
		private int horizontalScrollMode;
		private int scrollPlaneHeight = 0x20;
		private int scrollPlaneWidth = 0x20;
		private bool bigPlaneFix;
		private bool vramWriteFix;
		private ushort statusRegisterDefault = 0x3400;
		private bool dmaEnabled;
		private int dmaOperation;
		private ushort dmaCount;
		private uint dmaSourceAddress;
		private ushort dmaCurrentCount;
		private uint dmaCurrentAddress;
		private uint dmaFillData;
		private bool dmaFillFix;
		private bool dmaFillFix2;
		private bool dmaFillFix3;
		private bool dmaCounterFix;
		private bool dmaCounterResetFix;
		private bool dmaOddCounterFix;
		private bool dmaRAMFix;
		private byte memoryAccess;
		private ushort memoryAddress;
		private byte autoIncrementValue;
		private uint lastData;
		private bool needMoreData;
		private bool needMoreDataFix;
		private byte borderColor;
		private bool spriteCollision;
		private bool spriteOverflow;
		private bool spriteMaskingOff;
		private bool spriteTableFix;
		private ushort patternWNameTable;
		private ushort patternANameTable;
		private ushort patternBNameTable;
		private ushort patternGeneratorTable;
		private ushort colourTable;
		private ushort spriteAttributeTable;
		private ushort horizontalScrollTable;
		private byte latchedVCounter;
		private byte latchedHCounter;
		private byte windowHorizontal;
		private byte windowVertical;
		private bool horizontalBlankingFix;
		private int horizontalBlankingFix2;
		private uint horizontalScrollFix;
		private bool lineCounterFix;
		private bool lineCounterFix2;
		private bool verticalCounterVBFix;
		private int verticalCounterFix;
		private int verticalCounterFixAt;
		// video memory
		private byte[] videoMemory = new byte[65536];
		// colour memory
		private ushort[] paletteMemory = new ushort[64];
		// vertical scroll memory
		private ushort[] verticalScrollMemory = new ushort[64];
		// color palette
		public Color[] palette = new Color[192];
		public Color[] mode4NTSCPalette = {
			new Color(0x00, 0x00, 0x00), new Color(0x55, 0x00, 0x00), new Color(0xaa, 0x00, 0x00), new Color(0xff, 0x00, 0x00),
			new Color(0x00, 0x55, 0x00), new Color(0x55, 0x55, 0x00), new Color(0xaa, 0x55, 0x00), new Color(0xff, 0x55, 0x00),
			new Color(0x00, 0xaa, 0x00), new Color(0x55, 0xaa, 0x00), new Color(0xaa, 0xaa, 0x00), new Color(0xff, 0xaa, 0x00),
			new Color(0x00, 0xff, 0x00), new Color(0x55, 0xff, 0x00), new Color(0xaa, 0xff, 0x00), new Color(0xff, 0xff, 0x00),
			new Color(0x00, 0x00, 0x55), new Color(0x55, 0x00, 0x55), new Color(0xaa, 0x00, 0x55), new Color(0xff, 0x00, 0x55),
			new Color(0x00, 0x55, 0x55), new Color(0x55, 0x55, 0x55), new Color(0xaa, 0x55, 0x55), new Color(0xff, 0x55, 0x55),
			new Color(0x00, 0xaa, 0x55), new Color(0x55, 0xaa, 0x55), new Color(0xaa, 0xaa, 0x55), new Color(0xff, 0xaa, 0x55),
			new Color(0x00, 0xff, 0x55), new Color(0x55, 0xff, 0x55), new Color(0xaa, 0xff, 0x55), new Color(0xff, 0xff, 0x55),
			new Color(0x00, 0x00, 0xaa), new Color(0x55, 0x00, 0xaa), new Color(0xaa, 0x00, 0xaa), new Color(0xff, 0x00, 0xaa),
			new Color(0x00, 0x55, 0xaa), new Color(0x55, 0x55, 0xaa), new Color(0xaa, 0x55, 0xaa), new Color(0xff, 0x55, 0xaa),
			new Color(0x00, 0xaa, 0xaa), new Color(0x55, 0xaa, 0xaa), new Color(0xaa, 0xaa, 0xaa), new Color(0xff, 0xaa, 0xaa),
			new Color(0x00, 0xff, 0xaa), new Color(0x55, 0xff, 0xaa), new Color(0xaa, 0xff, 0xaa), new Color(0xff, 0xff, 0xaa),
			new Color(0x00, 0x00, 0xff), new Color(0x55, 0x00, 0xff), new Color(0xaa, 0x00, 0xff), new Color(0xff, 0x00, 0xff),
			new Color(0x00, 0x55, 0xff), new Color(0x55, 0x55, 0xff), new Color(0xaa, 0x55, 0xff), new Color(0xff, 0x55, 0xff),
			new Color(0x00, 0xaa, 0xff), new Color(0x55, 0xaa, 0xff), new Color(0xaa, 0xaa, 0xff), new Color(0xff, 0xaa, 0xff),
			new Color(0x00, 0xff, 0xff), new Color(0x55, 0xff, 0xff), new Color(0xaa, 0xff, 0xff), new Color(0xff, 0xff, 0xff)
		};
		// video output surface
		private int[] scanLineBuffer = new int[320];
		// collision buffer for sprites
		private bool[] collisionBuffer = new bool[320];
		public Device device;
		public Display display;
		public bool longRead;
		/// <summary>
		/// Defines the normal screen width size.
		/// </summary>
		public int SCREEN_WIDTH = 320;
		/// <summary>
		/// Defines the normal screen height size.
		/// </summary>
		public int SCREEN_HEIGHT = 224;
		/// <summary>
		/// The default screen aspect ratio for NTSC devices.
		/// </summary>
		public float SCREEN_ASPECT_RATIO = 3.0f / 2.0f;
		/// <summary>
		/// Initializes a new instance of the <see cref="SMD_VDP"/> class.
		/// </summary>
		/// <param name="pal">Defines if the device works in PAL mode or not.</param>
		public SMD_VDP(Device device, bool pal) {
			this.device = device;
			this.pal = pal;
			display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, (Color[])null, SCREEN_ASPECT_RATIO, false);

			device.display = display;

			XmlElement vdp = DOM.GetChild(device.programElem, "Graphics");
			if (vdp != null) {
				// some hardware settings
				if (DOM.HasAttribute(vdp, "rows30ModeFix")) {
					VERTICAL_VISIBLE30_END -= 1;
				}
				videoMode4Fix = DOM.HasAttribute(vdp, "videoMode4Fix");
				// south park rally won't work with 30 rows mode
				no30RowMode = DOM.HasAttribute(vdp, "no30RowMode");

				// graphic options
				fullFPS = DOM.HasAttribute(vdp, "fullFPS");
				delayedUpdate = DOM.HasAttribute(vdp, "delayedUpdate");
				fullDMA = DOM.HasAttribute(vdp, "fullDMA");
				halfDMA = DOM.HasAttribute(vdp, "halfDMA");

				// dma fixes
				dmaFillFix = DOM.HasAttribute(vdp, "dmaFillFix");
				dmaFillFix2 = DOM.HasAttribute(vdp, "dmaFillFix2");
				dmaFillFix3 = DOM.HasAttribute(vdp, "dmaFillFix3");
				dmaCounterFix = DOM.HasAttribute(vdp, "dmaCounterFix");
				dmaCounterResetFix = DOM.HasAttribute(vdp, "dmaCounterResetFix");
				dmaOddCounterFix = DOM.HasAttribute(vdp, "dmaOddCounterFix");
				dmaRAMFix = DOM.HasAttribute(vdp, "dmaRAMFix");
				horizontalBlankingFix = DOM.HasAttribute(vdp, "horizontalBlankingFix");
				lineCounterFix = DOM.HasAttribute(vdp, "lineCounterFix");
				lineCounterFix2 = DOM.HasAttribute(vdp, "lineCounterFix2");
				verticalCounterVBFix = DOM.HasAttribute(vdp, "vcounterVBFix");
				verticalBlankingFix = DOM.HasAttribute(vdp, "verticalBlankingFix");
				verticalBlankingFix2 = DOM.HasAttribute(vdp, "verticalBlankingFix2");
				needMoreDataFix = DOM.HasAttribute(vdp, "needMoreDataFix");
				bigPlaneFix = DOM.HasAttribute(vdp, "bigPlaneFix");
				vramWriteFix = DOM.HasAttribute(vdp, "vramWriteFix");
				spriteMaskingOff = DOM.HasAttribute(vdp, "spriteMaskingOff");
				spriteTableFix = DOM.HasAttribute(vdp, "spriteTableFix");

				keepIRQ = DOM.HasAttribute(vdp, "keepIRQ");
				kickIRQ = DOM.HasAttribute(vdp, "kickIRQ");

				if (DOM.HasAttribute(vdp, "statusRegister")) {
					statusRegisterDefault = (ushort)DOM.GetAttributeInt(vdp, "statusRegister");
				}
				if (DOM.HasAttribute(vdp, "vcounterFix")) {
					verticalCounterFix = DOM.GetAttributeInt(vdp, "vcounterFix");
				}
				if (DOM.HasAttribute(vdp, "vcounterFixAt")) {
					verticalCounterFixAt = DOM.GetAttributeInt(vdp, "vcounterFixAt");
				}
				if (DOM.HasAttribute(vdp, "horizontalBlankingFix2")) {
					horizontalBlankingFix2 = DOM.GetAttributeInt(vdp, "horizontalBlankingFix2");
				}
				if (DOM.HasAttribute(vdp, "horizontalScrollFix")) {
					horizontalScrollFix = (uint)DOM.GetAttributeInt(vdp, "horizontalScrollFix");
				}
				if (DOM.HasAttribute(vdp, "pendIRQDelay")) {
					pendIRQDelayCounter = DOM.GetAttributeInt(vdp, "pendIRQDelay");
				}
			}
		}
		/// <summary>
		/// Reads from a port.
		/// </summary>
		/// <param name="port">The port number.</param>
		/// <param name="byteIndex">The byte address in the port.</param>
		/// <returns>The requested value.</returns>
		public ushort Port_Reading(int port, int byteIndex) {
			ushort ret;
			int posInLine;
			switch (port) {
				case 0x00:
					// data
					if (needMoreData) {
						// try a secont chance
						memoryAddress = (ushort)((memoryAddress & 0xc000) | (lastData & 0x3fff));
						memoryAccess = (byte)((memoryAccess & 0x1c) | ((ushort)lastData >> 14));
						needMoreData = false;
					}
					switch (memoryAccess & 0xf) {
						case VRAM_READ: {
							// For a 32-bit read (byteIndex 2 reads the second word), the word is
							// taken one autoIncrement step ahead of the current address.
							int offset = byteIndex < 2 ? 0 : autoIncrementValue;
							// VRAM reads are word aligned: bit 0 of the address is dropped and the
							// high byte comes first.
							ushort ret2 = (ushort)(videoMemory[((memoryAddress & 0xfffe) + offset) & VIDEO_MEM_MASK] << 8 |
								videoMemory[((memoryAddress & 0xfffe) + 1 + offset) & VIDEO_MEM_MASK]);
							if (byteIndex == 0) {
								memoryAddress += (ushort)autoIncrementValue;
								// A preceding 32-bit read left the address one step behind, so the
								// catch-up step is applied on the next byteIndex 0 read.
								if (longRead) {
									memoryAddress += (ushort)autoIncrementValue;
								}
								longRead = false; // ?
							}
							if (byteIndex == 2) {
								longRead = true; // ?
							}
							return ret2;
						}
						case CRAM_READ: {
							int offset = byteIndex < 2 ? 0 : autoIncrementValue;
							// Palette memory is 64 words; the address is masked to 0x7f bytes and
							// halved to give a word index from 0 to 63.
							ushort ret2 = (ushort)paletteMemory[((memoryAddress + offset) & 0x7f) >> 1];
							if (byteIndex == 0) {
								memoryAddress += (ushort)autoIncrementValue;
								if (longRead) {
									memoryAddress += (ushort)autoIncrementValue;
								}
								longRead = false; // ?
							}
							if (byteIndex == 2) {
								longRead = true; // ?
							}
							return ret2;
						}
						case VSRAM_READ: {
							int offset = byteIndex < 2 ? 0 : autoIncrementValue;
							ushort ret2 = (ushort)verticalScrollMemory[((memoryAddress + offset) & 0x7f) >> 1];
							if (byteIndex == 0) {
								memoryAddress += (ushort)autoIncrementValue;
								if (longRead) {
									memoryAddress += (ushort)autoIncrementValue;
								}
								longRead = false; // ?
							}
							if (byteIndex == 2) {
								longRead = true; // ?
							}
							return ret2;
						}
						default:
							Console.WriteLine("Read memory access no." + (memoryAccess & 0xf) + " not supported");
							break;
					}
					break;

				case 0x01:
					// control
					if (needMoreData) {
						// try a secont chance
						memoryAddress = (ushort)((memoryAddress & 0xc000) | (lastData & 0x3fff));
						memoryAccess = (byte)((memoryAccess & 0x1c) | ((ushort)lastData >> 14));
						needMoreData = false;
					}
					// The status word starts from the configured default, and the flag bits below
					// are ORed in.
					ret = statusRegisterDefault;
					posInLine = horizontalPos();
					byte vcounter = V_Counter();

					if (pal) {
						ret |= 0x0001;
					}
					if (dmaCurrentCount > 0) {
						ret |= 0x0002;
					}
					if (horizontalBlankingFix) {
						// With horizontalBlankingFix the HBlank bit is set inside the 8..313
						// range; without it, outside that range.
						if (posInLine >= 8 && posInLine < 314) { // sonic spinball pinballs flippers
							ret |= 0x0004; // hints: 3420 -> 3401 -> 3394 -> 3392
						}
					} else {
						// A nonzero horizontalBlankingFix2 replaces 314 as the position where
						// HBlank starts.
						if (posInLine < 8 || posInLine >= (horizontalBlankingFix2 != 0 ? horizontalBlankingFix2 : 314)) {
							ret |= 0x0004;
						}
					}

					// do not flicker in the bottom scanlines...
					// This fixes megaman in mega man TNZ but sometimes the screen flicks while in
					// gameplay after a reset, but a checksum overvflow is also expected?????
					if (verticalBlankingFix && verticalPos > 224 && verticalPos < VERTICAL_LINES_NTSC - 1) {
						ret |= 0x0008;
					} else {
						if (!verticalBlankingFix) {
							// The V counter is a byte, so the upper bound of 0xff always holds;
							// the bit is set from 224, or 225 with verticalBlankingFix2.
							if (vcounter >= 224 + (verticalBlankingFix2 ? 1 : 0) && vcounter <= 0xff) {
								ret |= 0x0008;
							}
						}
					}

					if (spriteCollision) {
						ret |= 0x0020; // hints also: mk346
					}
					if (spriteOverflow) {
						ret |= 0x0040;
					}
					if (enabledIRQ) {
						ret |= 0x0080; // dino eggs (e3)
						// the status register is cleared after a status read
						// the command long word is only written when the vint happens
					}

					// A status read clears the collision, overflow and vertical interrupt flags,
					// so a second read reports them as zero.
					spriteCollision = false;
					spriteOverflow = false;
					enabledIRQ = false;
					// With keepIRQ a vertical interrupt that has not been delivered survives the
					// status read.
					if (!keepIRQ) {
						pendIRQ = false;
					}
					pendLineIRQ = false;
					return ret;

				case 0x02:
					// hv counter
					if (!latchedCounters) {
						// While the counters are latched, the values captured when latching was
						// enabled are returned instead of live ones.
						return V_Counter();
					} else {
						return latchedVCounter;
					}

				case 0x03:
					// hv counter
					if (!latchedCounters) {
						return H_Counter();
					} else {
						return latchedHCounter;
					}
			}
			return 0x0;
		}
		/// <summary>
		/// Writes a value in a port.
		/// </summary>
		/// <param name="port">The port number.</param>
		/// <param name="val">The value to set.</param>
		/// <param name="dataSize">The byte size of the value.</param>
		public void Port_Writing(int port, uint val, int dataSize) {
			int i;
			switch (port) {
				case 0x00: // data
					// A data port access completes any half-written command first, so a 16-bit
					// control write followed by data still sets the address.
					if (needMoreData) {
						// try a secont chance
						memoryAddress = (ushort)((memoryAddress & 0xc000) | (lastData & 0x3fff));
						memoryAccess = (byte)((memoryAccess & 0x1c) | ((ushort)lastData >> 14));
						needMoreData = false;
					}

					switch (memoryAccess & 0xf) {
						case VRAM_WRITE:
							switch (dataSize) {
								case 1:
									// Byte writes store only the low byte at the exact address;
									// the address then steps by autoIncrement.
									videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)val;
									memoryAddress += (byte)autoIncrementValue;
									break;
								case 2:
									// With vramWriteFix an odd address stores the word
									// byte-swapped around the address, into address and address -
									// 1.
									if (vramWriteFix && ((memoryAddress & 0x1) != 0)) {
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 8);
										videoMemory[(memoryAddress - 1) & VIDEO_MEM_MASK] = (byte)val;
									} else {
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 8);
										videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] = (byte)val;
									}
									memoryAddress += (byte)autoIncrementValue;
									break;
								// A 32-bit write is two word writes, high word first, with one
								// autoIncrement step between them and one after.
								case 4:
									if (vramWriteFix && ((memoryAddress & 0x1) != 0)) {
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 24);
										// This index is not masked, so an odd address of 0 gives
										// -1 here.
										videoMemory[memoryAddress - 1] = (byte)(val >> 16);
										memoryAddress += (byte)autoIncrementValue;
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 8);
										videoMemory[(memoryAddress - 1) & VIDEO_MEM_MASK] = (byte)val;
									} else {
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 24);
										// Masked index: memoryAddress 0xffff wraps to 0 within the
										// 64 KB array.
										videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] = (byte)(val >> 16);
										memoryAddress += (byte)autoIncrementValue;
										videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)(val >> 8);
										videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] = (byte)val;
									}
									memoryAddress += (byte)autoIncrementValue;
									break;
							}
							break;
						case CRAM_WRITE:
							switch (dataSize) {
								case 1:
									// A byte write replaces the whole palette word with the byte
									// value, clearing the high byte.
									paletteMemory[(memoryAddress & 0x7f) >> 1] = (byte)val;
									// The derived colour table is refreshed on every palette write
									// so the drawn lines always use current colours.
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									break;
								case 2:
									paletteMemory[(memoryAddress & 0x7f) >> 1] = (ushort)val;
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									break;
								case 4:
									paletteMemory[(memoryAddress & 0x7f) >> 1] = (ushort)(val >> 16);
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									paletteMemory[(memoryAddress & 0x7f) >> 1] = (ushort)val;
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									break;
							}
							break;
						case VSRAM_WRITE:
							switch (dataSize) {
								case 1:
									Console.WriteLine("VDP_VSRAM_WRITE_1: not implemented");
									break;
								case 2:
									verticalScrollMemory[(memoryAddress & 0x7f) >> 1] = (ushort)val;
									memoryAddress += (byte)autoIncrementValue;
									break;
								case 4:
									verticalScrollMemory[(memoryAddress & 0x7f) >> 1] = (ushort)(val >> 16);
									memoryAddress += (byte)autoIncrementValue;
									verticalScrollMemory[(memoryAddress & 0x7f) >> 1] = (ushort)val;
									memoryAddress += (byte)autoIncrementValue;
									break;
							}
							break;
						default:
							Console.WriteLine("Write memory access no." + (memoryAccess & 0xf) + " not supported");
							break;
					}

					// dma VRAM fill fix. The mega man and Formula 1 games need to have the next write fill
					if (dmaFillData == 0xffffffff) {
						dmaFillData = ((ushort)val) | 0x10000u;
					}
					break;

				case 0x01: // control
					if (dataSize == 1) {
						Console.WriteLine("8-bit write not supported");
					}

					// test if the register write bit is set
					if ((val & (dataSize == 4 ? 0x80000000 : 0x8000)) != 0 &&
						(val & (dataSize == 4 ? 0x40000000 : 0x4000)) == 0) {
						// register write
						if (needMoreData) {
							Console.WriteLine("Write to a VDP register while the pending bit on!");
							needMoreData = false;
							memoryAccess = 0;
						}
						// it should also check if there's a setting for both, but it's unaceptable
						// to have 2 recompile 68K code with an extra comparision
						if (dataSize == 4) {
							// For a 32-bit write the upper word is handled first; if the lower
							// word is not a register write it is sent again as a separate command
							// word.
							Port_Writing(port, val >> 16, 2);
							// check for address setting
							if (((val & 0x8000) == 0) || ((val & 0x4000) != 0)) {
								// next 16 bits of data
								Port_Writing(port, val & 0xffff, 2);
								return;
							}
						}

						// one of the reasons megaman won't work
						if (videoMode4Fix && !videoMode5 && ((val >> 8) & 0x1f) > 0x0a) {
							return;
						}
						switch ((val >> 8) & 0x1f) {
							case 0x06: // VDP_INTERLACE
							case 0x08:
							case 0x09:
							case 0x0e:
								break;
							case 0x00: // VDP_GEN_MODE_1
								generateLineIRQ = (val & 0x10) != 0;
								if (!generateLineIRQ) {
									pendLineIRQ = false;
								}
								// the H/V counters are keeped latched
								if ((val & 0x02) != 0 && !latchedCounters) {
									latchedVCounter = V_Counter();
									latchedHCounter = H_Counter();
								}
								latchedCounters = (val & 0x02) != 0;
								// Bit 0 set turns the display off; clear means active.
								displayActive = (val & 0x01) == 0;
								break;

							case 0x01: // VDP_GEN_MODE_2
								videoActive = (val & 0x40) != 0;
								// for rambo 3
								if (kickIRQ && !generateIRQ && (val & 0x20) != 0) {
									pendIRQ = true;
								}
								generateIRQ = (val & 0x20) != 0;
								// Disabling the vertical interrupt drops any one that is still
								// pending.
								if (!generateIRQ) {
									pendIRQ = false;
								}
								dmaEnabled = (val & 0x10) != 0;
								rows30Mode = (val & 0x08) != 0;
								videoMode5 = (val & 0x04) != 0;
								// top gear 2 set a mode 5 but tells it is a mode 4
								if (no30RowMode) {
									rows30Mode = false;
								}
								break;

							case 0x02: // PATTERN_NAME_TABLE_A
								// Register value times 0x400 with bits 3-5 kept: 0x30 gives plane
								// A at 0xc000.
								patternANameTable = (ushort)(((val & 0x38) << 10) & 0xffff);
								break;

							case 0x03: // PATTERN_NAME_TABLE_W
								// Window table address: bits 1-5 times 0x400; 0x34 gives 0xd000.
								// In 40-column mode bit 11 is later masked off.
								patternWNameTable = (ushort)(((val & 0x3e) << 10) & 0xffff);
								break;

							case 0x04: // PATTERN_NAME_TABLE_B
								// Plane B table address: bits 0-2 times 0x2000; 0x07 gives 0xe000.
								patternBNameTable = (ushort)(((val & 0x07) << 13) & 0xffff);
								break;

							case 0x05: // VDP_SPRITE_TABLE
								// Sprite table address: 7 bits times 0x200; 0x78 gives 0xf000.
								spriteAttributeTable = (ushort)(((val & 0x7f) << 9) & 0xffff);
								break;

							case 0x07: // BORDER_COLOUR
								borderColor = (byte)(val & 0x3f);
								break;
							case 0x0a: // VDP_HINT_COUNTER_SET
								lineCounterValue = (byte)val;
								// With lineCounterFix a new reload value takes effect immediately
								// only when the counter has just reached 0.
								if (lineCounterFix) {
									if (lineCounter == 0) {
										lineCounter = lineCounterValue;
									}
								}
								// With lineCounterFix2 a smaller reload value clamps the running
								// counter at once.
								if (lineCounterFix2) {
									// this is a problem during the last line
									if (lineCounter > lineCounterValue) {
										lineCounter = lineCounterValue;
									}
								}
								break;
							case 0x0b: // VDP_GEN_MODE_3
								verticalScrollMode = (int)(val >> 2) & 0x1; // 40 lines apart (otherwise overall)
								horizontalScrollMode = (int)val & 0x3; // bits 3-7 are irrelevant

								// fix Toe Jam & Earl scroll
								if (horizontalScrollFix != 0 && device.cpu.ProgramCounter() == horizontalScrollFix) {
									horizontalScrollMode = 0;
								}
								break;
							case 0x0c: // VDP_GEN_MODE_4
								columns40Mode = (val & 0x01) != 0;
								shadowHighlight = (val & 0x08) != 0;
								interlaceMode = (int)(val >> 1) & 3;
								break;
							case 0x0d: // HSCROLL_DATA_LOC
								horizontalScrollTable = (ushort)(((val & 0x3f) << 10) & 0xffff);
								break;
							case 0x0f: // VDP_AUTO_INCREMENT
								autoIncrementValue = (byte)val;
								break;
							case 0x10: // VDP_GEN_CONTROL
								switch ((val >> 4) & 3) {
									case 0x00:
										scrollPlaneHeight = 32;
										break;
									case 0x01:
										scrollPlaneHeight = 64;
										break;
										// import difference between using 0x02 or 0x03
									case 0x03:
										scrollPlaneHeight = 128;
										break;
								}
								switch (val & 3) {
									case 0x00:
										scrollPlaneWidth = 32;
										break;
									case 0x01:
										scrollPlaneWidth = 64;
										break;
									case 0x03:
										scrollPlaneWidth = 128;
										break;
								}
								break;
							case 0x11: // VDP_WINDOWH_POS
								windowHorizontal = (byte)val;
								break;
							case 0x12: // VDP_WINDOWV_POS
								windowVertical = (byte)val;
								break;
							case 0x13: // VDP_DMALENGTH_L
								// sunset riders needs the odd fix (0x0f 0x14)
								// dmaCurrentCount in other hand show show always odd!!
								if (dmaOddCounterFix && ((val & 1) == 1)) {
									val++;
								}
								// Toejam&Earl resets the counter before setting the low
								// byte
								// On the other hand, it only needs the high byte...
								if (dmaCounterResetFix) {
									// With dmaCounterResetFix the low-byte write also clears the
									// high byte, so register 0x14 has to be written after it.
									dmaCount = 0;
								} else {
									dmaCount &= 0xff00;
								}
								dmaCount |= (ushort)(val & 0xff);
								break;
							case 0x14: // VDP_DMALENGTH_H
								dmaCount &= 0xff;
								dmaCount |= (ushort)((val & 0xff) << 8);
								break;
							case 0x15: // VDP_DMASRC_L
								// The source address is held in bytes: register 0x15 fills bits
								// 1-8, 0x16 bits 9-16 and 0x17 bits 17-23, with bit 0 always 0.
								dmaSourceAddress &= 0xfffe00;
								dmaSourceAddress |= (val & 0xff) << 1;
								break;
							case 0x16: // VDP_DMASRC_M
								dmaSourceAddress &= 0xfe01ff;
								dmaSourceAddress |= (val & 0xff) << 9;
								break;
							case 0x17: // VDP_DMASRC_U
								// Register 0x17 bit 7 clear selects a memory-to-VRAM copy with 7
								// address bits; set, bit 6 chooses fill (clear) or copy (set),
								// with 6 address bits.
								if ((val & 0x80) == 0) {
									dmaSourceAddress &= 0x1ffff;
									dmaSourceAddress |= (val & 0x7f) << 17;
									dmaOperation = MEM_TO_VRAM;
								} else {
									dmaSourceAddress &= 0x1ffff;
									dmaSourceAddress |= (val & 0x3f) << 17;
									if ((val & 0x40) == 0) {
										dmaOperation = VRAM_FILL;

									} else {
										dmaOperation = VRAM_COPY;
									}
								}
								break;
							default:
								Console.WriteLine("Register: " + ((val >> 8) & 0x1f) + " not supported");
								break;
						}
						// we don't have to update variables because they are configure per line
					}
					// access or dma
					else {
						i = -1;
						// A 16-bit command arrives in two halves; the first only sets needMoreData
						// and is kept in lastData, the second is combined with it as the high
						// word.
						if (dataSize < 4) {
							// 16 bits
							if (needMoreData) {
								needMoreData = false;
								if (dataSize == 2) {
									val = ((ushort)val) | ((lastData & 0xffff) << 16);
								} else {
									Console.WriteLine("Not supported");
								}
							} else {
								needMoreData = true;
							}
						} else {
							// 32 bits
							if (needMoreData) {
								// With needMoreDataFix a 32-bit write over a pending half
								// completes the pending command with the high half and replays the
								// low half afterwards.
								if (needMoreDataFix) {
									needMoreData = false;
									i = (int)val & 0xffff;
									val = (val >> 16) | ((lastData & 0xffff) << 16);
								} else {
									Console.WriteLine("Writing 4 bytes while the pending bit is on!!!");
								}
							}
						}
						if (!needMoreData) {
							// control
							memoryAddress = (ushort)((((val & 0x03) << 30) | (val & 0x3fffffff)) >> 16);
							// The access code is command bits 30-31 as bits 0-1 and bits 4-6 as
							// bits 2-4, giving 1 for VRAM write, 3 for CRAM write and 5 for VSRAM
							// write.
							memoryAccess = (byte)(((val & 0x70) >> 2) | ((val & 0xc0000000) >> 30));
							// memory
							// check dma
							if (dmaEnabled && ((val & 0x80) != 0)) {
								// dma bit is high?
								// dma
								dmaCurrentCount = dmaCount != 0 ? dmaCount : (ushort)0xffff; // dark adventure, language.c:1347
								dmaCurrentAddress = dmaSourceAddress;
								// some wired ROMS (Thunderbolt menu)
								if (dmaRAMFix && dmaCurrentAddress + dmaCurrentCount > 0x1000000) {
									dmaCurrentCount = (ushort)(0x1000000 - dmaCurrentAddress);
								}

								switch (dmaOperation) {
									case MEM_TO_VRAM:
										if (dmaCounterFix) {
											dmaCurrentCount &= 0x7fff;
										}
										// The CPU is put into state 0x40 while the memory copy
										// runs; it is released with state 0x20 once the count
										// reaches zero.
										device.cpu.ChangeState(0x40);
										break;
									case VRAM_FILL:
										// needs a write here (Mega Man 3)
										dmaFillData = 0xffffffff;
										break;
									case VRAM_COPY:
										dmaFillData = 0xffffffff;
										break;
								}
							}
						}
						// The low half split off by needMoreDataFix is replayed as its own 16-bit
						// command once the first one is complete.
						if (i != -1) {
							// send the low 16-bits
							Port_Writing(port, (uint)i, 2);
							return;
						}
					}
					break;
			}
			// anti dummy read
			lastData = val;
		}
		/// <summary>
		/// Gets the last vertical scan line position.
		/// </summary>
		/// <returns>The line position.</returns>
		public byte V_Counter() {
			// vcounterFix shifts the line on every line when vcounterFixAt is 0, otherwise only on
			// that exact line; the first 16 lines of a frame map to the end of the previous count.
			int vpos = verticalPos + ((verticalCounterFixAt == 0 ||
				verticalCounterFixAt == verticalPos) ? verticalCounterFix : 0) - 16;
			if (vpos < 0) {
				vpos += VERTICAL_LINES_NTSC;
			}
			// Values above 0xea jump back by 6, so the counter goes 0xea, 0xe5 and on.
			if (vpos > 0xea) {
				vpos -= 6; // ? view Ayrton Senna
			}
			return (byte)(vpos);
		}
		/// <summary>
		/// Gets the last cpu clock position.
		/// </summary>
		/// <returns>The clock cycle.</returns>
		public int horizontalPos() {
			// With 3420 cycles per line this gives pixel positions from 0 to 341.
			return updateCycle / 10;
		}
		/// <summary>
		/// Gets the last horizontal '2-cells' position.
		/// </summary>
		/// <returns>The 'cell' position.</returns>
		public byte H_Counter() {
			// Positions above 0xe9 drop by 0x57, so the counter goes from 0xe9 to 0x93 (0xea -
			// 0x57) and ends at 0xfe for position 341.
			if (horizontalPos() <= 0xe9) {
				return (byte)horizontalPos();
			} else {
				return (byte)(horizontalPos() - 0x57);
			}
		}
		/// <summary>
		/// Updates a color in the palette table.
		/// </summary>
		/// <param name="color">The color number.</param>
		private void UpdatePalette(int color) {
			// Each colour channel is three bits (1-3, 5-7, 9-11); the normal level is the channel
			// times 16, 0x0e giving 0xe0.
			ushort col = paletteMemory[color];

			// The channels are passed to Color in blue, green, red order.
			byte b = (byte)((col & 0x0e) * 0x10);
			byte g = (byte)(((col >> 4) & 0x0e) * 0x10);
			byte r = (byte)(((col >> 8) & 0x0e) * 0x10);
			palette[NORMAL_PALETTE + color] = new Color(b, g, r);

			// The shadow entry (offset 0) is half of the normal level: 0x0e gives 0x70.
			b = (byte)(((col & 0x0e) >> 1) * 0x10);
			g = (byte)((((col >> 4) & 0x0e) >> 1) * 0x10);
			r = (byte)((((col >> 8) & 0x0e) >> 1) * 0x10);
			palette[color] = new Color(b, g, r);

			// Highlight is the half level plus 7 steps: 0x0e gives 0xe0 and 0 gives 0x70.
			b = (byte)((((col & 0x0e) >> 1) + 7) * 0x10);
			g = (byte)(((((col >> 4) & 0x0e) >> 1) + 7) * 0x10);
			r = (byte)(((((col >> 8) & 0x0e) >> 1) + 7) * 0x10);
			palette[HIGHLIGHT_PALETTE + color] = new Color(b, g, r);
		}
		/// <summary>
		/// Updates the palette.
		/// </summary>
		private void UpdatePalette() {
			// update all palette
			for (int i = 0; i < NORMAL_PALETTE; i++) {
				// Only the 64 normal entries are read; each call also refreshes its shadow and
				// highlight copies.
				UpdatePalette(i);
			}
		}
		/// <summary>
		/// Updates the VDP device.
		/// </summary>
		public void Update() {
		}
		/// <summary>
		/// Executes a clock cycle run in the device.
		/// </summary>
		/// <param name="cycles">The number of cycles.</param>
		public void Run(int cycles) {
			// One line is 3420 cycles; the extra is carried into the next line so timing does not
			// drift.
			updateCycle += cycles;
			// has it finished a scan line?
			if (updateCycle >= HORIZONTAL_LINE_CYCLES) {
				updateCycle -= HORIZONTAL_LINE_CYCLES;
				ScanLine_Update();
			}
			if (pendIRQ) {
				// pendIRQDelay counts Run calls, not cycles, before the vertical interrupt is
				// raised.
				if (pendIRQDelay > 0) {
					pendIRQDelay--;
				} else {
					// Interrupts are delivered only when the CPU can take them; otherwise they
					// stay pending and are retried on the next Run call.
					if (device.cpu.IsStateAvailable(0x04, 0x06)) {
						device.cpu.ChangeState(0x04, 0x06);
						pendIRQ = false;
					}
				}
			}
			if (pendLineIRQ) {
				if (device.cpu.IsStateAvailable(0x04, 0x04)) {
					device.cpu.ChangeState(0x04, 0x04);
					pendLineIRQ = false;
				}
			}
		}
		/// <summary>
		/// Draws a scan line.
		/// </summary>
		private void ScanLine_Update() {
			// update the scan line
			bool skipping = true;
			// Visible lines are 16 to 239, or 16 to 255 in 30-row mode.
			if (verticalPos >= VERTICAL_VISIBLE_START &&
				 verticalPos < (rows30Mode ? VERTICAL_VISIBLE30_END : VERTICAL_VISIBLE_END)) {
				// visible
				// check if it is the first line
				if (verticalPos == VERTICAL_VISIBLE_START) {
					// not sure about this...
					if (verticalCounterVBFix && lineCounter > 0) {
						lineCounter--;
					}

					// The screen size is read only on the first visible line, so mode changes in
					// the middle of a frame wait for the next frame.
					SCREEN_WIDTH = columns40Mode ? 320 : 256;
					SCREEN_HEIGHT = rows30Mode ? VERTICAL_VISIBLE_END : 224;
					if (SCREEN_WIDTH != display.width || SCREEN_HEIGHT != display.height) {
						display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, (Color[])null, SCREEN_ASPECT_RATIO, false);
						device.display = display;
					}
					display.surfacePos = 0;
				}
				// update internal line counter
				lineCounter--;
				if (lineCounter == 0xff) {
					lineCounter = lineCounterValue;
					if (generateLineIRQ) {
						pendLineIRQ = true;
					}
				}
				// check if it is needed to refresh
				if (fullFPS || (display.counter & 1) == 0) {
					int scanLine = verticalPos - VERTICAL_VISIBLE_START;
					if (delayedUpdate) {
						// With delayedUpdate every line is drawn one line late; the last one is
						// drawn at vertical blanking.
						scanLine--;
					}
					if (scanLine >= 0 && scanLine < display.height) {
						if (displayActive) {
							if (videoActive) {
								if (videoMode5) {
									// mode 5, valid line
									ScanLine_DrawMode5(scanLine);
								} else {
									// mode 4, valid line
									ScanLine_DrawMode4(scanLine);
								}
								// skipping stays true unless active video was drawn, which lets
								// DMA use the larger per-line budget.
								skipping = false;
							} else {
								// mode 4, valid line, but screen off
								ScanLine_DrawEmpty(scanLine);
							}
						} else {
							ScanLine_Clear(scanLine);
						}
						display.surfacePos += display.width;
					}
				} else if (displayActive && videoActive) {
					skipping = false;
				}
			} else if (verticalPos == (rows30Mode ? VERTICAL_VISIBLE30_END : VERTICAL_VISIBLE_END)) {
				// The first line past the visible area sets the vertical interrupt flag and raises
				// the second CPU's interrupt.
				enabledIRQ = true;
				if (generateIRQ) {
					pendIRQ = true;
					// The pending delay restarts from the configured count at every vertical
					// interrupt.
					pendIRQDelay = pendIRQDelayCounter;
				}
				device.cpu2.ChangeState(0x04);

				if (verticalCounterVBFix) {
					// not sure if it vcounter keeps the same when no update (sorcerer kings title)
					for (int x = 0; x < display.width; x++) {
						// Copies the line above into the last drawn line; it needs at least two
						// drawn lines in the surface.
						display.activeSurface[display.surfacePos - display.width + x] =
							display.activeSurface[display.surfacePos - (display.width * 2) + x];
					}
				}

				if (delayedUpdate && displayActive && videoActive) {
					// force a scan line update
					int scanLine = verticalPos - VERTICAL_VISIBLE_START - 1;
					if (videoMode5) {
						ScanLine_DrawMode5(scanLine);
					} else {
						ScanLine_DrawMode4(scanLine);
					}
				}
			} else {
				// not visible
				lineCounter = lineCounterValue;
				if (verticalPos == (pal ? VERTICAL_LINES_PAL : VERTICAL_LINES_NTSC)) {
					// -1 becomes 0 at the increment below, so the frame starts at line 0.
					verticalPos = -1;
					// get a new frame
					if (fullFPS || (display.counter & 1) == 0) {
						display.Reset();
					} else {
						display.counter++;
					}
				}
			}
			verticalPos++;

			// DMA
			if (dmaCurrentCount > 0) {
				// depends on the video mode
				int count = 0;
				switch (dmaOperation) {
					case MEM_TO_VRAM:
						// memory to VRAM
						if (columns40Mode) {
							// Words per line: many during blanking or with fullDMA, halved with
							// halfDMA, and only 18 (40 columns) or 16 (32 columns) during active
							// display.
							count = fullDMA || skipping ? (halfDMA ? 102 : 205) : 18; // see 80's 80 col -> 256+(342-256)*80/966
						} else {
							count = fullDMA || skipping ? (halfDMA ? 83 : 167) : 16;  // see 80's 80 col -> 256+(342-256)*64/938
						}

						switch (memoryAccess & 0xf) {
							case VRAM_WRITE:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									videoMemory[memoryAddress & VIDEO_MEM_MASK] =
										device.memory.ReadByte((dmaCurrentAddress >= 0xE00000) && (dmaCurrentAddress < 0xFF0000)
										? 0xFF0000 + (dmaCurrentAddress & VIDEO_MEM_MASK) : dmaCurrentAddress);
									dmaCurrentAddress++;
									videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] =
										device.memory.ReadByte((dmaCurrentAddress >= 0xE00000) && (dmaCurrentAddress < 0xFF0000)
										? 0xFF0000 + (dmaCurrentAddress & VIDEO_MEM_MASK) : dmaCurrentAddress);
									dmaCurrentAddress++;
									// memoryAddress is a ushort, so the VRAM address wraps at 64
									// KB.
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentCount--;
								}
								break;
							case CRAM_WRITE:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									paletteMemory[(memoryAddress & 0x7f) >> 1] =
										device.memory.ReadWord((dmaCurrentAddress >= 0xE00000) && (dmaCurrentAddress < 0xFF0000)
										? 0xFF0000 + (dmaCurrentAddress & VIDEO_MEM_MASK) : dmaCurrentAddress);
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentAddress += 2;
									dmaCurrentCount--;
								}
								break;
							case VSRAM_WRITE:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									verticalScrollMemory[(memoryAddress & 0x7f) >> 1] =
										device.memory.ReadWord((dmaCurrentAddress >= 0xE00000) && (dmaCurrentAddress < 0xFF0000)
										? 0xFF0000 + (dmaCurrentAddress & VIDEO_MEM_MASK) : dmaCurrentAddress);
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentAddress += 2;
									dmaCurrentCount--;
								}
								break;

							default:
								// avoid this situation, it can make infinity counter
								dmaCurrentCount = 0;
								Console.WriteLine("MEM2VRAM memory access no." + (memoryAccess & 0xf) + " not supported");
								break;
						}
						break;
					case VRAM_FILL:
						// fill VRAM (needs a write to start filling) (dino eggs)
						// 3217 cycles only in blank (16 * 167). Unbelievable for Sonic
						// 3217 cycles only in hblank (15 * 205). Unbelievable for Mega Man
						if (columns40Mode) {
							count = fullDMA || skipping ? 204 : 17; // see 80's 80 col display -> 256+(342-256)*80/966
						} else {
							count = fullDMA || skipping ? 166 : 15; // see 80's 80 col display -> 256+(342-256)*64/938
						}
						switch (memoryAccess & 0xf) {
							case VRAM_WRITE:
								// Nothing is filled until a data port write has replaced the
								// 0xffffffff marker.
								if (dmaFillData != 0xffffffff)  // when this dummy reads happen?
								{
									for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
										// check latest write
										if (dmaFillData >= 0x10000) {
											if ((memoryAddress & 0x01) == 0) {
												if (dmaFillFix2 && autoIncrementValue == 2) {
													// Sonic CD
													videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] = videoMemory[(memoryAddress - 2) & VIDEO_MEM_MASK];
													videoMemory[(memoryAddress - 2) & VIDEO_MEM_MASK] = videoMemory[(memoryAddress) & VIDEO_MEM_MASK];
												} else {
													// Sonic 2
													videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)dmaFillData;
													videoMemory[(memoryAddress + 1) & VIDEO_MEM_MASK] = (byte)(dmaFillData >> 8);
												}
											} else {
												// Ayrton Senna
												if (dmaFillFix2 && autoIncrementValue == 2) {
													// Sonic CD
													videoMemory[(memoryAddress - 3) & VIDEO_MEM_MASK] = videoMemory[(memoryAddress - 2) & VIDEO_MEM_MASK];
													videoMemory[(memoryAddress - 1) & VIDEO_MEM_MASK] = videoMemory[(memoryAddress - 2) & VIDEO_MEM_MASK];
													videoMemory[(memoryAddress - 2) & VIDEO_MEM_MASK] = videoMemory[memoryAddress & VIDEO_MEM_MASK];
												} else {
													// Sonic 2
													videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)dmaFillData;
													videoMemory[(memoryAddress - 1) & VIDEO_MEM_MASK] = (byte)(dmaFillData >> 8);
												}
											}
											dmaFillData -= 0x10000;
											dmaFillData >>= 8;
											// Without dmaFillFix3 the first fill step counts
											// twice, once here and once at the end of the loop.
											if (!dmaFillFix3) {
												dmaCurrentCount--;
											}
										} else if (dmaFillFix) {
											// With dmaFillFix the fill byte goes to the other byte
											// of the word (address XOR 1).
											videoMemory[(memoryAddress ^ 1) & VIDEO_MEM_MASK] = (byte)dmaFillData;
										} else {
											videoMemory[memoryAddress & VIDEO_MEM_MASK] = (byte)dmaFillData;
										}
										memoryAddress += (byte)autoIncrementValue;
										dmaCurrentCount--;
									}
								}
								break;
							case CRAM_WRITE:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									if ((memoryAddress & 0x1) == 0) {
										// Palette and vertical scroll fills write a whole word
										// with a single byte of the fill data.
										paletteMemory[(memoryAddress & 0x7f) >> 1] = (byte)dmaFillData;
									} else {
										paletteMemory[(memoryAddress & 0x7f) >> 1] = (byte)(dmaFillData >> 8);
									}
									UpdatePalette((memoryAddress & 0x7f) >> 1);
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentCount--;
								}
								break;
							case VSRAM_WRITE:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									if ((memoryAddress & 0x1) == 0) {
										verticalScrollMemory[(memoryAddress & 0x7f) >> 1] = (byte)dmaFillData;
									} else {
										verticalScrollMemory[(memoryAddress & 0x7f) >> 1] = (byte)(dmaFillData >> 8);
									}
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentCount--;
								}
								break;
							default:
								// avoid this situation, it can make infinity counter
								dmaCurrentCount = 0;
								Console.WriteLine("VRAMFILL memory access no." + (memoryAccess & 0xf) + " not supported");
								break;
						}
						break;

					case VRAM_COPY:
						// VRAM copy to VRAM (Shining force 2 intro, ushort)
						// hardware test shows 128 cycles
						// copy from one VRAM bank to another
						if (columns40Mode) {
							count = fullDMA || skipping ? 102 : 9; // see 80's 80 col display -> 256+(342-256)*80/966
						} else {
							count = fullDMA || skipping ? 83 : 8; // see 80's 80 col display -> 256+(342-256)*64/938
						}
						// Copy runs only with access code 0x10 or 0x11, meaning bit 4 set together
						// with a VRAM read or write code.
						switch (memoryAccess & 0x1f) {
							case 0x10:
							case 0x11:
								for (int i = 0; i < count && dmaCurrentCount > 0; i++) {
									videoMemory[memoryAddress & VIDEO_MEM_MASK] =
										videoMemory[(int)((dmaCurrentAddress >> 1) & VIDEO_MEM_MASK)];
									dmaCurrentAddress += 2;
									memoryAddress += (byte)autoIncrementValue;
									dmaCurrentCount--;
								}
								break;
							default:
								// avoid this situation, it can make infinity counter
								dmaCurrentCount = 0;
								Console.WriteLine("VRAMCOPY memory access no." + (memoryAccess & 0x1f) + " not supported");
								break;
						}
						break;
				}

				// is it done?
				// VRAM fill does not generate an interrupt
				if (dmaCurrentCount == 0 && dmaOperation == MEM_TO_VRAM) {
					// can this happen before an interrupt request? (Ex-Ranza)
					device.cpu.ChangeState(0x20);
				}
			}
		}

		/// <summary>
		/// Clears the color with the background color.
		/// </summary>
		/// <param name="scanLine">The scan line to draw.</param>
		private void ScanLine_Clear(int scanLine) {
			var surface = scanLine * display.width;
			int end = display.width;
			for (int i = 0; i < end; i++) {
				display.activeSurface[surface++] = Color.Black;
			}
		}
		/// <summary>
		/// Sets the background color in the buffer.
		/// </summary>
		private void ScanLine_SetBackground() {
			// The border colour is an index from 0 to 63; in shadow mode it comes from the shadow
			// half.
			int backgroundColor = (shadowHighlight ? SHADOW_PALETTE : NORMAL_PALETTE) + borderColor;
			for (int i = 0; i < display.width; i++) {
				scanLineBuffer[i] = backgroundColor;
			}
		}
		/// <summary>
		/// Sets the PlaneA in the buffer.
		/// </summary>
		/// <param name="scanLine">The scan line to set.</param>
		private void ScanLine_SetPlaneA(int scanLine) {
			int width = display.width;
			int windowLeftPos = -1;
			int windowRightPos = -1;

			// search window
			if (windowHorizontal != 0 || windowVertical != 0) {
				// 8-pixel based
				bool toBeWindowed = false;
				if (windowVertical != 0) {
					if ((windowVertical & 0x80) == 0) {
						if (scanLine < ((windowVertical & 0x1f) << 3)) {
							toBeWindowed = true;
						}
					} else {
						if (scanLine >= ((windowVertical & 0x1f) << 3)) {
							toBeWindowed = true;
						}
					}
				}

				if (toBeWindowed) {
					// all plane
					windowLeftPos = 0;
					windowRightPos = columns40Mode ? 40 : 32;
				} else {
					if (windowHorizontal != 0) {
						if ((windowHorizontal & 0x80) == 0) {
							// windowLeftPos~windowRightPos
							windowLeftPos = 0;
							// windowHorizontal counts pairs of columns, so 5 covers columns 0 to
							// 9.
							windowRightPos = ((windowHorizontal & 0x1f) * 2) - 1;
						} else {
							// 0~windowLeftPos and windowRightPos~lastColumn
							windowLeftPos = (windowHorizontal & 0x1f) * 2;
							windowRightPos = columns40Mode ? 40 : 32;
							// no windowing
							if (windowLeftPos >= windowRightPos) {
								windowLeftPos = -1;
								windowRightPos = -1;
							}
						}
					}
				}
			}

			// for scrolling
			int horScroll = 0;
			switch (horizontalScrollMode) {
				case 0x00: // Scroll entire display
					// Plane A scroll is the first word of each scroll entry and plane B the
					// second; entries are 4 bytes per line, and every 8 lines (32 bytes) in cell
					// mode.
					horScroll = (ushort)((videoMemory[horizontalScrollTable] << 8) +
						(videoMemory[horizontalScrollTable + 1]));
					break;
				case 0x01: // not sure
				case 0x03: // not sure
						   // Scroll per pixel row
					horScroll = (ushort)((videoMemory[horizontalScrollTable + (scanLine * 4)] << 8) +
						(videoMemory[horizontalScrollTable + 1 + (scanLine * 4)]));
					break;
				case 0x02: // Scroll per 8 pixel
						   // Scroll per pixel row
					horScroll = (ushort)((videoMemory[horizontalScrollTable + ((scanLine >> 3) * 32)] << 8) +
						(videoMemory[horizontalScrollTable + 1 + ((scanLine >> 3) * 32)]));
					break;
			}
			// Horizontal scroll is 10 bits, from 0 to 1023 pixels.
			horScroll &= 0x3ff;
			int verScroll = 0;
			bool diffScroll = false;
			if (verticalScrollMode == 0) {
				verScroll = verticalScrollMemory[0];
			} else {
				// mode 1 (40 pixels) kawasiki pro wrestling
				verScroll = verticalScrollMemory[0];
				// In 2-cell mode, if every column uses the same value the single value is used;
				// otherwise each cell reads its own value below.
				for (int i = 1; i < (columns40Mode ? 40 : 32) / 2; i++) {
					// palnet fighter (copyright) needs the second screen to
					// scroll only... is really a GPGX fault?
					if (verticalScrollMemory[2 * i] != verScroll) {
						diffScroll = true;
						break;
					}
				}
				if (diffScroll) {
					verScroll = 0;
				}
			}

			int yPos = scanLine;
			// Bit 9 makes the vertical scroll negative: 0x3f8 gives scanLine minus 8, wrapped into
			// the plane height.
			if ((verScroll & 0x200) != 0) {
				yPos -= 512 - (verScroll & 0x1ff);
				while (yPos < 0) {
					yPos += scrollPlaneHeight << 3;
				}
			} else {
				yPos += verScroll;
				while (yPos >= scrollPlaneHeight << 3) {
					yPos -= scrollPlaneHeight << 3;
				}
			}

			int lastScreenCell = columns40Mode ? 40 : 32;
			int vertAddrPos = (scanLine / 8) * (columns40Mode ? 128 : 64);
			int horAddrPos;

			// Each plane row is scrollPlaneWidth two-byte names; yPos 16 in a 64-wide plane gives
			// offset 256.
			horAddrPos = (yPos / 8) * scrollPlaneWidth * 2;

			if (bigPlaneFix) {
				horAddrPos &= 0x1fff;
			}

			bool flip2 = false;
			// One cell more than the screen is drawn, because a fine horizontal scroll shows part
			// of an extra cell.
			for (int screenCell = 0; screenCell <= lastScreenCell; screenCell++) {
				if (diffScroll) {
					if ((horScroll & 0x0f) != 0) {
						if (screenCell < 1) {
							verScroll = verticalScrollMemory[0];
						} else {
							verScroll = verticalScrollMemory[((screenCell - 1) / 2) * 2];
						}
					} else {
						verScroll = verticalScrollMemory[(screenCell / 2) * 2];
					}
					yPos = scanLine;
					if ((verScroll & 0x200) != 0) {
						yPos -= 512 - (verScroll & 0x1ff);
						while (yPos < 0) {
							yPos += scrollPlaneHeight << 3;
						}
					} else {
						yPos += verScroll;
						while (yPos >= scrollPlaneHeight << 3) {
							yPos -= scrollPlaneHeight << 3;
						}
					}
					horAddrPos = (yPos / 8) * scrollPlaneWidth * 2;
					if (bigPlaneFix) {
						horAddrPos &= 0x1fff;
					}
				}

				int xPos = screenCell << 3;
				int horSpace = 0;

				// Check for side blanking/clipping (top-left only)
				bool toBeWindowed = screenCell >= windowLeftPos && !(screenCell > windowRightPos);
				// When the window edge meets a finely scrolled plane the same cell is drawn twice:
				// first as the plane clipped at the edge, then as the window.
				if (screenCell == windowLeftPos && screenCell > 0 && (horScroll % 8) != 0) {
					// crossing planes problem for non-full plane windows with horizontal scrollings
					if (!flip2) {
						flip2 = true;
						// not blanking
						toBeWindowed = false;
						// crossing, so use this
						width = screenCell * 8;
					} else {
						flip2 = false;
						// continue
						width = display.width;
					}
				}

				if (toBeWindowed) {
					// display window
					horSpace = (int)(((columns40Mode ? patternWNameTable & 0xf7ff : patternWNameTable)) +
						vertAddrPos + ((screenCell % (columns40Mode ? 64 : 32)) * 2));

				} else {
					// display plane
					// check overflow
					int realX = 0;
					if ((horScroll % 8) == 0) {
						realX = (horScroll / 8);
					} else {
						// Fine scroll shifts the cell left by 8 minus the remainder; scroll 3 puts
						// cell 0 at x = -5 and uses cell index (3+7)/8 = 1.
						xPos -= 8 - (horScroll % 8);
						realX = (horScroll + 7) / 8;
					}
					// The C# remainder can be negative, so it is moved back into 0..width-1.
					int planeX = ((screenCell - realX) % scrollPlaneWidth);
					if (planeX < 0) {
						planeX += scrollPlaneWidth;
					}
					horSpace = patternANameTable + horAddrPos + (planeX * 2);
				}

				int horTiled = (videoMemory[horSpace] * 256 + videoMemory[horSpace + 1]);
				bool horFlip = (horTiled & 0x8000) == 0x8000;
				// Name bits 13-14 give the palette line times 16 (0, 16, 32 or 48).
				int cs = ((horTiled & 0x6000) >> 9); // palette selection (1..4)
				bool verFlip2 = (horTiled & 0x1000) == 0x1000;
				bool priority = (horTiled & 0x0800) == 0x0800;

				ushort horTilePos;

				if (toBeWindowed) {
					// Each tile is 32 bytes, 4 per row; the window uses the screen line, not the
					// scrolled line.
					horTilePos = (ushort)((horTiled << 5) + (((verFlip2) ? (7 - (scanLine & 0x07)) : scanLine & 0x07) * 4));
				} else {
					horTilePos = (ushort)((horTiled << 5) + (((verFlip2) ? (7 - (yPos & 0x07)) : yPos & 0x07) * 4));
				}

				// Buffer values carry the layer weight above the colour index; a pixel is drawn
				// only over a lower weight, and bit 15 of the name adds 0x1000 on top.
				int pri = (horFlip ? 0x1000 : 0) + (toBeWindowed ? PRIORITY_WINDOW : PRIORITY_PLANEA);

				// needs to swap the order for shadow/highlight mode (already draws
				// fonts wrong in Toy Story)
				int offsetColor = pri + (shadowHighlight && horFlip == false ? SHADOW_PALETTE : NORMAL_PALETTE) + cs;
				if (shadowHighlight) {
					// double pixel
					for (int step = 0; step < 8; step += 2) {
						int v = videoMemory[horTilePos++];
						int horTileData = v >> 4;
						// check position out of the window
						int cellPos = xPos + (priority ? 7 - step : step);
						if (cellPos >= 0 && cellPos < width) {
							if (horTileData != 0) {
								// Keeping bits 6-7 leaves the shadow/highlight level already in
								// the pixel, and the new colour is added to it.
								if (scanLineBuffer[cellPos] < pri) {
									scanLineBuffer[cellPos] = (scanLineBuffer[cellPos] & 0xc0) | (offsetColor + horTileData);
								}
							} else if (horFlip && ((scanLineBuffer[cellPos] >> 6) & 3) == 0) {
								// hardware test shows 3 results for shadow over shadowed tiles
								// see "t_18" in texttest.bin
								scanLineBuffer[cellPos] += NORMAL_PALETTE;
							}
						}
						cellPos = xPos + (priority ? 6 - step : 1 + step);
						horTileData = v & 15;
						if (cellPos >= 0 && cellPos < width) {
							if (horTileData != 0) {
								if (scanLineBuffer[cellPos] < pri) {
									scanLineBuffer[cellPos] = (scanLineBuffer[cellPos] & 0xc0) | (offsetColor + horTileData);
								}
							} else if (horFlip && (((scanLineBuffer[cellPos] >> 6) & 3) == 0)) {
								scanLineBuffer[cellPos] += NORMAL_PALETTE;
							}
						}
					}
				} else if (priority) {
					// backward drawing (adavanced battletoads)
					for (int step = xPos + 7; step > xPos; ) {
						int horTileData = videoMemory[horTilePos++];
						// A zero byte means two transparent pixels, skipped in one step.
						if (horTileData == 0) {
							step -= 2;
							continue;
						}
						int n = horTileData >> 4;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n;
							}
						}
						step--;
						n = horTileData & 0xf;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n; // last layer?
							}
						}
						step--;
					}
				} else {
					// normal drawing
					for (int step = xPos; step < xPos + 8; ) {
						int horTileData = videoMemory[horTilePos++];
						if (horTileData == 0) {
							step += 2;
							continue;
						}
						int n = horTileData >> 4;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n;
							}
						}
						step++;
						n = horTileData & 0xf;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n; // last layer?
							}
						}
						step++;
					}
				}
				// search next block otherwise thunder storm fx can get a graphic bug
				if (flip2) {
					// The cell just drawn clipped is drawn again as the window.
					screenCell--;
				}
			}
		}

		/// <summary>
		/// Sets the PlaneB in the buffer.
		/// </summary>
		/// <param name="scanLine">The scan line to set.</param>
		private void ScanLine_SetPlaneB(int scanLine) {
			int width = display.width;
			// for scrolling
			int horScroll = 0;
			switch (horizontalScrollMode) {
				case 0x00: // Scroll entire display
					horScroll = (ushort)((videoMemory[horizontalScrollTable + 2] << 8) +
						(videoMemory[horizontalScrollTable + 1 + 2]));
					break;
				case 0x01: // not sure
				case 0x03: // not sure
						   // Scroll per pixel row
					horScroll = (ushort)((videoMemory[horizontalScrollTable + (scanLine * 4) + 2] << 8) +
						(videoMemory[horizontalScrollTable + 1 + (scanLine * 4) + 2]));
					break;
				case 0x02: // Scroll per 8 pixel
						   // Scroll per pixel row
					horScroll = (ushort)((videoMemory[horizontalScrollTable + ((scanLine >> 3) * 32) + 2] << 8) +
						(videoMemory[horizontalScrollTable + 1 + ((scanLine >> 3) * 32) + 2]));
					break;
			}
			horScroll &= 0x3ff;
			int verScroll = 0;
			bool diffScroll = false;
			if (verticalScrollMode == 0) {
				verScroll = verticalScrollMemory[1];
			} else {
				// mode 1 (40 pixels) kawasiki pro wrestling
				verScroll = verticalScrollMemory[1];
				for (int i = 1; i < (columns40Mode ? 40 : 32) / 2; i++) {
					// palnet fighter (copyright) needs second screen to scroll only...
					// is really a GPGX fault?
					if (verticalScrollMemory[2 * i + 1] != verScroll) {
						diffScroll = true;
						break;
					}
				}
				if (diffScroll) {
					verScroll = 0;
				}
			}

			int yPos = scanLine;
			if ((verScroll & 0x200) != 0) {
				yPos -= 512 - (verScroll & 0x1ff);
				while (yPos < 0) {
					yPos += scrollPlaneHeight << 3;
				}
			} else {
				yPos += verScroll;
				while (yPos >= scrollPlaneHeight << 3) {
					yPos -= scrollPlaneHeight << 3;
				}
			}

			int lastScreenCell = columns40Mode ? 40 : 32;

			int vertAddrPos = (scanLine / 8) * (columns40Mode ? 128 : 64);

			int horAddrPos;

			horAddrPos = (yPos / 8) * scrollPlaneWidth * 2;
			if (bigPlaneFix) {
				horAddrPos &= 0x1fff;
			}

			for (int screenCell = 0; screenCell <= lastScreenCell; screenCell++) {
				if (diffScroll) {
					if ((horScroll & 0x0f) != 0) {
						if (screenCell < 1) {
							verScroll = verticalScrollMemory[1];
						} else {
							verScroll = verticalScrollMemory[((screenCell - 1) / 2) * 2 + 1];
						}
					} else {
						verScroll = verticalScrollMemory[(screenCell / 2) * 2 + 1];
					}
					yPos = scanLine;
					if ((verScroll & 0x200) != 0) {
						yPos -= 512 - (verScroll & 0x1ff);
						while (yPos < 0) {
							yPos += scrollPlaneHeight << 3;
						}
					} else {
						yPos += verScroll;
						while (yPos >= scrollPlaneHeight << 3) {
							yPos -= scrollPlaneHeight << 3;
						}
					}
					horAddrPos = (yPos / 8) * scrollPlaneWidth * 2;
					if (bigPlaneFix) {
						horAddrPos &= 0x1fff;
					}
				}

				int xPos = screenCell << 3;

				// display plane
				// check overflow
				int realX = 0;
				if ((horScroll % 8) == 0) {
					realX = (horScroll / 8);
				} else {
					xPos -= 8 - (horScroll % 8);
					realX = (horScroll + 7) / 8;
				}
				int planeX = ((screenCell - realX) % scrollPlaneWidth);
				if (planeX < 0) {
					planeX += scrollPlaneWidth;
				}
				int horSpace = patternBNameTable + horAddrPos + (planeX * 2);

				int horTiled = (videoMemory[horSpace] * 256 + videoMemory[horSpace + 1]);
				bool horFlip = (horTiled & 0x8000) == 0x8000;
				int cs = ((horTiled & 0x6000) >> 9); // palette selection (1..4)
				bool verFlip2 = (horTiled & 0x1000) == 0x1000;
				bool priority = (horTiled & 0x0800) == 0x0800;
				ushort horTilePos = (ushort)((horTiled << 5) + (((verFlip2) ? (7 - (yPos & 0x07)) : yPos & 0x07) * 4));
				int pri = (horFlip ? 0x1000 : 0) + PRIORITY_PLANEB;

				// needs to swap the order for shadow/highlight mode (already draws fonts wrong in Toy Story)
				int offsetColor = pri + (shadowHighlight && horFlip == false ? SHADOW_PALETTE : NORMAL_PALETTE) + cs;

				if (shadowHighlight) {
					// double pixel
					for (int step = 0; step < 8; step += 2) {
						int v = videoMemory[horTilePos++];
						int horTileData = v >> 4;
						// check position out of the window
						int cellPos = xPos + (priority ? 7 - step : step);
						if (cellPos >= 0 && cellPos < width) {
							if (horTileData != 0) {
								if (scanLineBuffer[cellPos] < pri) {
									// Plane B is drawn before plane A, so plane B does not keep
									// the shadow bits as plane A does.
									scanLineBuffer[cellPos] = (offsetColor + horTileData);
								}
							} else if (horFlip && ((scanLineBuffer[cellPos] >> 6) & 3) == 0) {
								// hardware test shows 3 results for shadow over shadowed tiles
								// see "t_18" in texttest.bin
								scanLineBuffer[cellPos] += NORMAL_PALETTE;
							}
						}
						cellPos = xPos + (priority ? 6 - step : 1 + step);
						horTileData = v & 15;
						if (cellPos >= 0 && cellPos < width) {
							if (horTileData != 0) {
								if (scanLineBuffer[cellPos] < pri) {
									scanLineBuffer[cellPos] = (offsetColor + horTileData);
								}
							} else if (horFlip && (((scanLineBuffer[cellPos] >> 6) & 3) == 0)) {
								scanLineBuffer[cellPos] += NORMAL_PALETTE;
							}
						}
					}
				} else if (priority) {
					// backward drawing (adavanced battletoads)
					for (int step = xPos + 7; step > xPos;) {
						int horTileData = videoMemory[horTilePos++];
						if (horTileData == 0) {
							step -= 2;
							continue;
						}
						int n = horTileData >> 4;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n;
							}
						}
						step--;
						n = horTileData & 0xf;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n; // last layer?
							}
						}
						step--;
					}
				} else {
					// normal drawing
					for (int step = xPos; step < xPos + 8;) {
						int horTileData = videoMemory[horTilePos++];
						if (horTileData == 0) {
							step += 2;
							continue;
						}
						int n = horTileData >> 4;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n;
							}
						}
						step++;
						n = horTileData & 0xf;
						if (n != 0 && step >= 0 && step < width) {
							if (scanLineBuffer[step] < pri) {
								scanLineBuffer[step] = offsetColor + n; // last layer?
							}
						}
						step++;
					}
				}
			}
		}

		/// <summary>
		/// Sets the sprites in the buffer.
		/// </summary>
		/// <param name="scanLine">The scan line to set.</param>
		private void ScanLine_SetSprites(int scanLine) {
			int width = display.width;
			int spriteAllSize = columns40Mode ? 80 : 64;
			// Pass limit: more than 20 (or 16) sprites on one line sets the overflow flag and
			// stops drawing.
			int ppl = columns40Mode ? 20 : 16;         // number of sprites per line
			int pixels_per_line = columns40Mode ? 320 : 256;
			int pixelsOnLine = 0, pixelsTotal = 0, yPos;
			bool toBeCleaned = true;

			ushort baseSprite = (ushort)(columns40Mode ? spriteAttributeTable & 0xfdff : spriteAttributeTable);

			// pass 1: Look for active sprites in the display list
			for (int sprite = 0; sprite < spriteAllSize; sprite++) {
				int link = videoMemory[baseSprite + 3] & 0x7f; // needed to calculate show order
				// Sprite Y is 9 bits with an offset of 128: a value of 128 is the top line.
				yPos = (((videoMemory[baseSprite] & 0x01) << 8) + videoMemory[baseSprite + 1]) -
					HIGHLIGHT_PALETTE;
				// Size bits 0-1 give the height in cells (1 to 4) and bits 2-3 the width.
				int yBND = (videoMemory[baseSprite + 2] & 3) + 1;
				int newYPos = yBND << 3;

				// cross this line with the sprite?
				if (scanLine >= yPos && scanLine < (yPos + newYPos)) {
					pixelsOnLine++;
					if (pixelsOnLine > ppl) {
						spriteOverflow = true;
						return;
					} else if (pixelsTotal >= pixels_per_line) {
						break;
					}

					// cross the sprite position?
					int xPos = (((videoMemory[baseSprite + 6] & 1) << 8) + videoMemory[baseSprite + 7]) -
						HIGHLIGHT_PALETTE;
					// Outside spriteMaskingOff, a sprite at X 0 (raw value) ends sprite processing
					// for this line.
					if (xPos == -128 && !spriteMaskingOff) {
						break;
					}

					int xBND = ((videoMemory[baseSprite + 2] >> 2) & 3) + 1;
					int numberOfPixels = xBND << 3;
					pixelsTotal += numberOfPixels;
					// Sprite pixels past one full line width are cut from the sprite.
					if (pixelsTotal > pixels_per_line) { // clip it at the sides
						numberOfPixels -= pixelsTotal - pixels_per_line;
					}

					// check if it is on visible window (sprit with one pixel still copies flags)
					if (xPos + numberOfPixels >= 0 && xPos < width) {
						// something to copy
						if (toBeCleaned) {
							toBeCleaned = false;
							// not sure if this really should be 0 filled or a mask...
							System.Array.Clear(collisionBuffer, 0, display.width);
						}

						// get sprite attributes
						ushort spriteAttr = (ushort)((videoMemory[baseSprite + 4] << 8) + videoMemory[baseSprite + 5]);
						bool horFlip = (spriteAttr & 0x8000) == 0x8000;
						int cs = ((spriteAttr & 0x6000) >> 9); // palette selection
						bool verFlip = (spriteAttr & 0x1000) == 0x1000;
						bool priority= (spriteAttr & 0x0800) == 0x0800;

						// get info about data to display
						ushort spritePixelDisplay = (ushort)((spriteAttr << 5) + (((verFlip) ? yBND * 8 - 1 - (scanLine - yPos) : (scanLine - yPos)) * 4));

						// needs to swap the order for shadow/highlight mode (?)
						int priorityOffset = (horFlip ? 0x1000 : 0) + PRIORITY_SPRITE;
						int offsetColorLow = priorityOffset + NORMAL_PALETTE + cs;
						int offsetColorHigh = priorityOffset + NORMAL_PALETTE + cs;

						if (shadowHighlight) {
							// shadow or highlight
							for (int step = 0; step < numberOfPixels; step += 2) {
								int v = videoMemory[spritePixelDisplay++]; // get data from sprite attribute (only
																		   // 8-bit video bus)

								// one pixel or double pixels
								if ((step & 0x7) == 0x6) {
									// next sprite line
									spritePixelDisplay += (ushort)(32 * yBND - 4);
								}

								if (v != 0) {
									int horTileData = v >> 4;
									if (horTileData != 0) {
										int cellPos = xPos + (priority ? numberOfPixels - 1 - step : step);
										if (cellPos >= 0 && cellPos < width) {
											if (scanLineBuffer[cellPos] < priorityOffset &&
												collisionBuffer[cellPos] == false) {
												// Palette line 3 with colour 14 or 15 works as an
												// operator: 15 lifts the pixel one level towards
												// highlight and 14 lowers it one level towards
												// shadow.
												if (cs == 48 && horTileData >= 14) {
													// operator, last layer
													int alreadyShadow = (scanLineBuffer[cellPos] >> 6) & 3;
													if (horTileData == 15 && alreadyShadow > 0) {
														// highlight
														scanLineBuffer[cellPos] -= NORMAL_PALETTE;
													} else if (horTileData == 14 && alreadyShadow < 2) {
														// shadow
														scanLineBuffer[cellPos] += NORMAL_PALETTE;
													}
												}
												else if (horTileData == 14) {
													scanLineBuffer[cellPos] = (int)(offsetColorHigh + horTileData);
												}
												else {
													scanLineBuffer[cellPos] = offsetColorLow + horTileData;
												}
											}
											// it can set, but no display (Simpson's Bart vs...)
											if (collisionBuffer[cellPos]) {
												spriteCollision = true;
											} else {
												collisionBuffer[cellPos] = true;
											}
										}
									}
									horTileData = v & 0xf;
									if (horTileData != 0) {
										int cellPos = xPos + (priority ? numberOfPixels - 2 - step : step + 1);
										if (cellPos >= 0 && cellPos < width) {
											if (scanLineBuffer[cellPos] < priorityOffset &&
												collisionBuffer[cellPos] == false) {
												if (cs == 48 && horTileData >= 14) {
													// operator, last layer
													int alreadyShadow = (scanLineBuffer[cellPos] >> 6) & 3;
													if (horTileData == 15 && alreadyShadow > 0) {
														// highlight
														scanLineBuffer[cellPos] -= NORMAL_PALETTE;
													} else if (horTileData == 14 && alreadyShadow < 2) {
														// shadow
														scanLineBuffer[cellPos] += NORMAL_PALETTE;
													}
												}
												else if (horTileData == 14) {
													scanLineBuffer[cellPos] = (int)(offsetColorHigh + horTileData);
												}
												else {
													scanLineBuffer[cellPos] = (int)(offsetColorLow + horTileData);
												}
											}
											// it can set, but no display (Simpson's Bart vs...)
											if (collisionBuffer[cellPos]) {
												spriteCollision = true;
											} else {
												collisionBuffer[cellPos] = true;
											}
										}
									}
								}
							}
						} else {
							// normal mode (not shadow/highlight)
							for (int step = 0; step < numberOfPixels; step += 2) {
								int v = videoMemory[spritePixelDisplay++]; // get data from sprite attribute (only
																		   // 8-bit video bus)

								// one pixel or double pixels
								if ((step & 0x7) == 0x6) {
									// next sprite line
									spritePixelDisplay += (ushort)(32 * yBND - 4);
								}

								if (v != 0) {
									int horTileData = v >> 4;
									if (horTileData != 0) {
										int cellPos = xPos + (priority ? numberOfPixels - 1 - step : step);
										if (cellPos >= 0 && cellPos < width) {
											if (scanLineBuffer[cellPos] < priorityOffset &&
												collisionBuffer[cellPos] == false) {
												scanLineBuffer[cellPos] = offsetColorLow + horTileData;
											}
											// it can set, but no display (Simpson's Bart vs...)
											if (collisionBuffer[cellPos]) {
												spriteCollision = true; // it doesn't depend on priority
																		// (sonic2)
											} else {
												collisionBuffer[cellPos] = true;
											}
										}
									}
									horTileData = v & 0xf;
									if (horTileData != 0) {
										int cellPos = xPos + (priority ? numberOfPixels - 2 - step : step + 1);
										if (cellPos >= 0 && cellPos < width) {
											if (scanLineBuffer[cellPos] < priorityOffset &&
												collisionBuffer[cellPos] == false) {
												scanLineBuffer[cellPos] = (int)(offsetColorLow + horTileData);
											}
											// it can set, but no display (Simpson's Bart vs...)
											if (collisionBuffer[cellPos]) {
												spriteCollision = true; // it doesn't depend on priority
																		// (sonic2)
											} else {
												collisionBuffer[cellPos] = true;
											}
										}
									}
								}
							}
						}
					}
				}

				// link to, it has reached the end (bit31)
				if (link == 0) {
					break;
				}

				// draw sprite
				baseSprite = (ushort)(spriteTableFix ? ((ushort)(columns40Mode ? spriteAttributeTable & 0xfdff : spriteAttributeTable) + link * 8)
					: spriteAttributeTable + link * 8);
			}
		}

		/// <summary>
		/// Draws an empty scan line.
		/// </summary>
		/// <param name="scanLine">The scan line to draw.</param>
		private void ScanLine_DrawEmpty(int scanLine) {
			int backgroundColor = (shadowHighlight ? SHADOW_PALETTE : NORMAL_PALETTE) + borderColor;
			Color col = palette[backgroundColor];
			int surface = scanLine * display.width;
			int end = display.width;
			for (int i = 0; i < end; i++) {
				display.activeSurface[surface++] = col;
			}
		}
		/// <summary>
		/// Draws a line in mode 4.
		/// </summary>
		/// <param name="scanLine">The scan line to set in the video.</param>
		private void ScanLine_DrawMode4(int scanLine) {
			Console.WriteLine("Mode 4 not implemented!!!");
		}

		private void ScanLine_DrawMode5(int scanLine) {
			ScanLine_SetBackground();
			ScanLine_SetPlaneB(scanLine);
			ScanLine_SetPlaneA(scanLine);
			ScanLine_SetSprites(scanLine);
			int surface = scanLine * display.width;
			int end = display.width;
			for (int i = 0; i < end; i++) {
				// Only the low byte of the buffer value picks the colour: the weight bits are cut
				// off, leaving 0..191.
				display.activeSurface[surface++] = palette[(byte)scanLineBuffer[i]];
			}
		}

		/// <summary>
		/// Gets a status snapshot of the device.
		/// </summary>
		/// <param name="snapshot">The snapshot to get.</param>
		/// <returns>True if the snapshot has been got, false otherwise.</returns>
		public bool GetSnapshot(Snapshot snapshot) {
			// variables
			snapshot.Write(generateIRQ);
			snapshot.Write(enabledIRQ);
			snapshot.Write(pendIRQ);
			//
			snapshot.Write(generateLineIRQ);
			snapshot.Write(enabledLineIRQ);
			snapshot.Write(pendLineIRQ);
			//
			snapshot.Write(lineCounter);
			snapshot.Write(lineCounterValue);
			//
			snapshot.Write(displayActive);
			snapshot.Write(videoActive);
			snapshot.Write(videoMode5);
			snapshot.Write(rows30Mode);
			snapshot.Write(columns40Mode);
			snapshot.Write(shadowHighlight);
			snapshot.Write(latchedCounters);
			//
			snapshot.Write(interlaceMode);
			snapshot.Write(verticalScrollMode);
			snapshot.Write(horizontalScrollMode);
			snapshot.Write(scrollPlaneHeight);
			snapshot.Write(scrollPlaneWidth);
			//
			snapshot.Write(dmaEnabled);
			snapshot.Write(dmaOperation);
			snapshot.Write(dmaCount);
			snapshot.Write(dmaSourceAddress);
			snapshot.Write(dmaCurrentCount);
			snapshot.Write(dmaCurrentAddress);
			snapshot.Write(dmaFillData);
			//
			snapshot.Write(memoryAccess);
			snapshot.Write(memoryAddress);
			snapshot.Write(autoIncrementValue);
			snapshot.Write(lastData);
			snapshot.Write(needMoreData);
			//
			snapshot.Write(updateCycle);
			snapshot.Write(verticalPos);
			//
			snapshot.Write(borderColor);
			snapshot.Write(spriteCollision);
			snapshot.Write(spriteOverflow);
			//
			snapshot.Write(patternWNameTable);
			snapshot.Write(patternANameTable);
			snapshot.Write(patternBNameTable);
			snapshot.Write(patternGeneratorTable);
			snapshot.Write(colourTable);
			snapshot.Write(spriteAttributeTable);
			snapshot.Write(horizontalScrollTable);
			//
			snapshot.Write(latchedVCounter);
			snapshot.Write(latchedHCounter);
			snapshot.Write(windowHorizontal);
			snapshot.Write(windowVertical);
			//
			snapshot.Write(videoMemory);
			snapshot.Write(paletteMemory);
			snapshot.Write(verticalScrollMemory);
			//
			snapshot.Write(display.width);
			snapshot.Write(display.height);
			return true;
		}

		/// <summary>
		/// Sets a status snapshot of the device.
		/// </summary>
		/// <param name="snapshot">The snapshot to set.</param>
		/// <returns>True if the snapshot has been set, false otherwise.</returns>
		public bool SetSnapshot(Snapshot snapshot) {
			// variables
			generateIRQ = snapshot.ReadBoolean();
			enabledIRQ = snapshot.ReadBoolean();
			pendIRQ = snapshot.ReadBoolean();
			//
			generateLineIRQ = snapshot.ReadBoolean();
			enabledLineIRQ = snapshot.ReadBoolean();
			pendLineIRQ = snapshot.ReadBoolean();
			//
			lineCounter = snapshot.ReadByte();
			lineCounterValue = snapshot.ReadByte();
			//
			displayActive = snapshot.ReadBoolean();
			videoActive = snapshot.ReadBoolean();
			videoMode5 = snapshot.ReadBoolean();
			rows30Mode = snapshot.ReadBoolean();
			columns40Mode = snapshot.ReadBoolean();
			shadowHighlight = snapshot.ReadBoolean();
			latchedCounters = snapshot.ReadBoolean();
			//
			interlaceMode = snapshot.ReadInt();
			verticalScrollMode = snapshot.ReadInt();
			horizontalScrollMode = snapshot.ReadInt();
			scrollPlaneHeight = snapshot.ReadInt();
			scrollPlaneWidth = snapshot.ReadInt();
			//
			dmaEnabled = snapshot.ReadBoolean();
			dmaOperation = snapshot.ReadInt();
			dmaCount = snapshot.ReadUShort();
			dmaSourceAddress = snapshot.ReadUInt();
			dmaCurrentCount = snapshot.ReadUShort();
			dmaCurrentAddress = snapshot.ReadUInt();
			dmaFillData = snapshot.ReadUInt();
			//
			memoryAccess = snapshot.ReadByte();
			memoryAddress = snapshot.ReadUShort();
			autoIncrementValue = snapshot.ReadByte();
			lastData = snapshot.ReadUInt();
			needMoreData = snapshot.ReadBoolean();
			//
			updateCycle = snapshot.ReadInt();
			verticalPos = snapshot.ReadInt();
			//
			borderColor = snapshot.ReadByte();
			spriteCollision = snapshot.ReadBoolean();
			spriteOverflow = snapshot.ReadBoolean();
			//
			patternWNameTable = snapshot.ReadUShort();
			patternANameTable = snapshot.ReadUShort();
			patternBNameTable = snapshot.ReadUShort();
			patternGeneratorTable = snapshot.ReadUShort();
			colourTable = snapshot.ReadUShort();
			spriteAttributeTable = snapshot.ReadUShort();
			horizontalScrollTable = snapshot.ReadUShort();
			//
			latchedVCounter = snapshot.ReadByte();
			latchedHCounter = snapshot.ReadByte();
			windowHorizontal = snapshot.ReadByte();
			windowVertical = snapshot.ReadByte();
			//
			snapshot.ReadBytes(videoMemory);
			snapshot.ReadUShorts(paletteMemory);
			snapshot.ReadUShorts(verticalScrollMemory);
			// update palette
			UpdatePalette();
			// surface
			int w = snapshot.ReadInt();
			int h = snapshot.ReadInt();
			// A new display is made only when the stored size differs from the current one.
			if (w != display.width || h != display.height) {
				display = new Display(w, h, (Color[])null, SCREEN_ASPECT_RATIO, false);
				device.display = display;
			}
			return true;
		}

		/// <summary>
		/// Gets the device information.
		/// </summary>
		/// <param name="dataBlock">The data block to set the information.</param>
		/// <param name="checkState">The device to be compared with this one.</param>
		/// <returns>True if the method could get, false otherwise.</returns>
		public bool GetStatus(List<DataValue> dataBlock, SMD_VDP checkState) {
			// get all variables
			int index = -1;

			// SMD
			dataBlock[++index].Data = "Frame";
			dataBlock[index].Value = display.counter.ToString();
			dataBlock[index].Status = checkState == null || display.counter == checkState.display.counter ? false : true;
			dataBlock[++index].Data = "Scan Y";
			dataBlock[index].Value = verticalPos + "/" + (pal ? VERTICAL_LINES_PAL : VERTICAL_LINES_NTSC);
			dataBlock[index].Status = checkState == null || verticalPos == checkState.verticalPos ? false : true;
			dataBlock[++index].Data = "Scan X";
			dataBlock[index].Value = horizontalPos() + "/" + HORIZONTAL_LINE;
			dataBlock[index].Status = checkState == null || horizontalPos() == checkState.horizontalPos() ? false : true;
			dataBlock[++index].Data = "V-Counter";
			dataBlock[index].Value = V_Counter().ToString();
			dataBlock[index].Status = checkState == null || V_Counter() == checkState.V_Counter() ? false : true;
			dataBlock[++index].Data = "H-Counter";
			dataBlock[index].Value = H_Counter().ToString();
			dataBlock[index].Status = checkState == null || H_Counter() == checkState.H_Counter() ? false : true;
			dataBlock[++index].Data = null;

			dataBlock[++index].Data = "Display";
			dataBlock[index].Value = displayActive ? "On" : "Off";
			dataBlock[index].Status =
				checkState == null || displayActive == checkState.displayActive ? false : true;
			dataBlock[++index].Data = "Video";
			dataBlock[index].Value = videoActive ? "On" : "Off";
			dataBlock[index].Status =
				checkState == null || videoActive == checkState.videoActive ? false : true;
			dataBlock[++index].Data = "Video mode";
			dataBlock[index].Value = videoMode5 ? "Mode 5" : "Mode 4";
			dataBlock[index].Status =
				checkState == null || videoMode5 == checkState.videoMode5 ? false : true;
			dataBlock[++index].Data = "Rows";
			dataBlock[index].Value = rows30Mode ? "30" : "28";
			dataBlock[index].Status =
				checkState == null || rows30Mode == checkState.rows30Mode ? false : true;
			dataBlock[++index].Data = "Columns";
			dataBlock[index].Value = columns40Mode ? "40" : "32";
			dataBlock[index].Status =
				checkState == null || columns40Mode == checkState.columns40Mode ? false : true;
			dataBlock[++index].Data = "Shd/HgLg";
			dataBlock[index].Value = shadowHighlight ? "On" : "Off";
			dataBlock[index].Status =
				checkState == null || shadowHighlight == checkState.shadowHighlight ? false : true;
			dataBlock[++index].Data = "Interlace";
			dataBlock[index].Value = (interlaceMode == 3 ? "Mode 2" : (interlaceMode == 1 ? "Mode 1" : "Off"));
			dataBlock[index].Status = checkState == null || interlaceMode == checkState.interlaceMode ? false : true;
			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "Scroll Size";
			dataBlock[index].Value = scrollPlaneHeight + "x" + scrollPlaneWidth;
			dataBlock[index].Status = checkState == null ||
				(scrollPlaneHeight == checkState.scrollPlaneHeight && scrollPlaneWidth == checkState.scrollPlaneWidth) ? false : true;
			dataBlock[++index].Data = "V-Scroll";
			dataBlock[index].Value = verticalScrollMode == 0 ? "Overall" : "2-cell";
			dataBlock[index].Status =
				checkState == null || verticalScrollMode == checkState.verticalScrollMode ? false : true;
			dataBlock[++index].Data = "H-Scroll";
			dataBlock[index].Value = horizontalScrollMode == 0 ? "Overall" :
				(horizontalScrollMode == 2 ? "Cell" : "Line");
			dataBlock[index].Status =
				checkState == null || horizontalScrollMode == checkState.horizontalScrollMode ? false : true;
			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "VSync IRQ";
			dataBlock[index].Value = generateIRQ ? "Yes" : "No";
			dataBlock[index].Status = checkState == null || generateIRQ == checkState.generateIRQ ? false : true;
			dataBlock[++index].Data = "Line IRQ";
			dataBlock[index].Value = generateLineIRQ ? "Yes" : "No";
			dataBlock[index].Status = checkState == null || generateLineIRQ == checkState.generateLineIRQ ? false : true;
			dataBlock[++index].Data = "Line counter";
			dataBlock[index].Value = lineCounter + "/" + lineCounterValue;
			dataBlock[index].Status = checkState == null || lineCounter == checkState.lineCounter ? false : true;

			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "DMA";
			dataBlock[index].Value = dmaEnabled ? (dmaOperation == MEM_TO_VRAM ? "MEM-VRAM" : (dmaOperation == VRAM_FILL ? "VRAMFILL" : "VRAMCOPY")) : "Off";
			dataBlock[index].Status = checkState == null || (dmaEnabled == checkState.dmaEnabled && dmaOperation == checkState.dmaOperation) ? false : true;
			dataBlock[++index].Data = "Counter";
			dataBlock[index].Value = dmaCount.ToString("X4");
			dataBlock[index].Status = checkState == null || dmaCount == checkState.dmaCount ? false : true;
			dataBlock[++index].Data = "Src. address";
			// Copy and fill addresses are shown halved, as they are held doubled.
			dataBlock[index].Value = (dmaOperation == MEM_TO_VRAM ? dmaSourceAddress.ToString("X6") :
				(dmaSourceAddress >> 1).ToString("X4"));
			dataBlock[index].Status = checkState == null ||
				dmaSourceAddress == checkState.dmaSourceAddress ? false : true;
			dataBlock[++index].Data = "Cur. counter";
			dataBlock[index].Value = dmaCurrentCount.ToString("X4");
			dataBlock[index].Status = checkState == null ||
				dmaCurrentCount == checkState.dmaCurrentCount ? false : true;
			dataBlock[++index].Data = "Cur. address";
			dataBlock[index].Value = (dmaOperation == MEM_TO_VRAM ? dmaCurrentAddress.ToString("X6") :
				(dmaCurrentAddress >> 1).ToString("X4"));
			dataBlock[index].Status = checkState == null ||
				dmaCurrentAddress == checkState.dmaCurrentAddress ? false : true;

			dataBlock[++index].Data = null;

			dataBlock[++index].Data = "Memory access";
			switch ((memoryAccess & 0x0f)) {
				case VRAM_WRITE:
					dataBlock[index].Value = " VRAM WR";
					break;
				case CRAM_WRITE:
					dataBlock[index].Value = " CRAM WR";
					break;
				case VSRAM_WRITE:
					dataBlock[index].Value = "VSRAM WR";
					break;
				case VRAM_READ:
					dataBlock[index].Value = " VRAM RD";
					break;
				case CRAM_READ:
					dataBlock[index].Value = " CRAM RD";
					break;
				case VSRAM_READ:
					dataBlock[index].Value = "VSRAM RD";
					break;
				default:
					dataBlock[index].Value = "????????";
					break;
			}
			dataBlock[index].Status = checkState == null ||
				memoryAccess == checkState.memoryAccess ? false : true;
			dataBlock[++index].Data = "Memory address";
			dataBlock[index].Value = memoryAddress.ToString("X4");
			dataBlock[index].Status = checkState == null ||
				memoryAddress == checkState.memoryAddress ? false : true;
			dataBlock[++index].Data = "Auto-increment";
			dataBlock[index].Value = autoIncrementValue.ToString("X4");
			dataBlock[index].Status = checkState == null ||
				autoIncrementValue == checkState.autoIncrementValue ? false : true;

			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "W Name Table";
			dataBlock[index].Value = "$" + (columns40Mode ? patternWNameTable & 0xf7ff : patternWNameTable).ToString("X4");
			dataBlock[index].Status = checkState == null || patternWNameTable ==
				checkState.patternWNameTable ? false : true;
			dataBlock[++index].Data = "A Name Table";
			dataBlock[index].Value = "$" + (patternANameTable).ToString("X4");
			dataBlock[index].Status = checkState == null || patternANameTable ==
				checkState.patternANameTable ? false : true;
			dataBlock[++index].Data = "B Name Table";
			dataBlock[index].Value = "$" + (patternBNameTable).ToString("X4");
			dataBlock[index].Status = checkState == null || patternBNameTable ==
				checkState.patternBNameTable ? false : true;
			dataBlock[++index].Data = "SprAtr Table";
			dataBlock[index].Value = "$" + (spriteAttributeTable).ToString("X4");
			dataBlock[index].Status = checkState == null ||
				spriteAttributeTable == checkState.spriteAttributeTable ? false : true;
			dataBlock[++index].Data = "H-Scroll Table";
			dataBlock[index].Value = "$" + (horizontalScrollTable).ToString("X4");
			dataBlock[index].Status = checkState == null || horizontalScrollTable ==
				checkState.horizontalScrollTable ? false : true;

			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "Window V";
			dataBlock[index].Value = !BitLogic.BitSet(0x80, windowVertical) ? "0-" + ((windowVertical & 0x1f) << 3) :
				((windowVertical & 0x1f) << 3) + "-" + (rows30Mode ? 240 : 224);
			dataBlock[index].Status = checkState == null || windowVertical ==
				checkState.windowVertical ? false : true;
			dataBlock[++index].Data = "Window H";
			dataBlock[index].Value = !BitLogic.BitSet(0x80, windowHorizontal) ? "0-" + ((windowHorizontal & 0x1e) << 4) :
				((windowHorizontal & 0x1f) << 4) + "-" + (columns40Mode ? 320 : 256);
			dataBlock[index].Status = checkState == null || windowHorizontal ==
				checkState.windowHorizontal ? false : true;

			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "Border color";
			dataBlock[index].Value = borderColor.ToString();
			dataBlock[index].Status = checkState == null || borderColor ==
				checkState.borderColor ? false : true;
			return true;
		}

		/// <summary>
		/// Gets object attributes status.
		/// </summary>
		/// <param name="dataBlock">The data block to set the information.</param>
		/// <param name="checkState">The device to compare.</param>
		/// <returns>True if everything's OK, false otherwise.</returns>
		public bool GetSpriteStatus(List<DataValue> dataBlock, SMD_VDP checkState) {
			// get sprites
			int index = -1;

			dataBlock[++index].Data = "Status";
			dataBlock[index].Value = displayActive ? "On" : "Off";
			dataBlock[index].Status = checkState == null || displayActive ==
				checkState.displayActive ? false : true;

			dataBlock[++index].Data = null;
			dataBlock[++index].Data = "Collision";
			dataBlock[index].Value = spriteCollision ? "Yes" : "No";
			dataBlock[index].Status = checkState == null || spriteCollision ==
				checkState.spriteCollision ? false : true;

			dataBlock[++index].Data = "Buffer overflow";
			dataBlock[index].Value = spriteOverflow ? "Yes" : "No";
			dataBlock[index].Status = checkState == null || spriteOverflow ==
				checkState.spriteOverflow ? false : true;

			dataBlock[++index].Data = null;

			if (displayActive) {
				ushort baseSprite = (ushort)(!spriteTableFix ? spriteAttributeTable : (ushort)(columns40Mode ? spriteAttributeTable & 0xfdff : spriteAttributeTable));
				for (int s = 0; s < (columns40Mode ? 80 : 64); s++) {
					// Entries are added as needed so that every sprite in the chain fits.
					if (index >= dataBlock.Count - 1) {
						// add more
						DataValue dv = new DataValue();
						dv.Status = false;
						dataBlock.Add(dv);
					}
					int yPos = (((videoMemory[baseSprite] & 0x01) << 8) + videoMemory[baseSprite + 1]) -
						HIGHLIGHT_PALETTE;
					int xPos = (((videoMemory[baseSprite + 6] & 0x01) << 8) + videoMemory[baseSprite + 7]) -
						HIGHLIGHT_PALETTE;
					int xBND = (videoMemory[baseSprite + 2] & 3) + 1;
					int yBND = ((videoMemory[baseSprite + 2] >> 2) & 3) + 1;
					int number = (baseSprite - spriteAttributeTable) / 8;
					ushort spriteAttr = (ushort)((videoMemory[baseSprite + 4] << 8) + videoMemory[baseSprite + 5]);
					dataBlock[++index].Data = (number < 10 ? "0" : "") + number + ":" + xBND + "x" + yBND + ":" + yPos + "," + xPos;
					dataBlock[index].Value = "$" + ((spriteAttr << 5) & 0xffff).ToString("X4");
					dataBlock[index].Status = false;
					int link = videoMemory[baseSprite + 3];
					if (link == 0) {
						break;
					}
					baseSprite = (ushort)(spriteAttributeTable + link * 8);
				}
			}
			// delete extra dummy sprites
			while (dataBlock.Count > index + 1) {
				dataBlock.RemoveAt(index + 1);
			}
			return true;
		}
	}
}
