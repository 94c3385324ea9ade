/*
 * Emulates a video display chip with tile and sprite scanline rendering. Callers drive it through
 * two I/O ports: they read and write video and palette memory, set registers with two-byte control
 * pairs, and poll a status byte. Run turns CPU cycles into beam movement across 342-step lines and
 * 262-line frames, draws each visible line into the Display surface, raises frame and line
 * interrupts by switching the CPU to state 4, and hands finished frames to the Display. Tiles are
 * drawn first and mark where sprites may show; sprites are drawn over them and counted per pixel
 * for collisions. GetSnapshot and SetSnapshot must keep one field order, and compatibility flags
 * are read from a "Graphics" element of the program description.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Holds the whole chip state as fields shared by the port handlers, the beam timing in Run and
    /// the two scanline renderers.
    /// </summary>
    public class GG_VDP
    {
        // CONSTANTS
        private const int CLOCK = 10752480;
        
        /// <summary>
        /// Video memory is 16 KiB, and every address that is formed or incremented is ANDed with
        /// the mask, so it wraps: 0x3FFF + 1 becomes 0x0000.
        /// </summary>
        private const ushort VIDEO_MEM_SIZE = 0x4000;
        private const ushort VIDEO_MEM_MASK = 0x3FFF;
        
        /// <summary>
        /// Palette memory is 64 bytes (mask + 1), two bytes per color, so it holds the 32 entries
        /// of palette. Its address also wraps, from 0x3F back to 0x00.
        /// </summary>
        private const ushort PALETTE_MEM_MASK = 0x3F;
        
        public const int FRAME_WIDTH = 256;
        public const int FRAME_HEIGHT = 192;
        
        /// <summary>
        /// Color indexes 0–15 hold tile colors and 16–31 hold sprite colors. The border also reads
        /// from the upper half, and tile pixels whose tile word has bit 0x0800 set also shift up by
        /// 16.
        /// </summary>
        public const int TILE_PALETTE = 0x00;
        public const int SPRITE_PALETTE = 0x10;
        /// <summary>
        /// Size of palette and the number of colors UpdatePalette() rebuilds.
        /// </summary>
        public const int COLORS = 0x20;

        /// <summary>
        /// Presence-only config flag. When set, the first byte of a control pair replaces the low
        /// byte of the video address at once instead of only being latched.
        /// </summary>
        public bool vdpVersion2;

        /// <summary>
        /// One line is 342 pixel steps, and Run wraps horizontalPos at this value. The constants
        /// below are region boundaries inside that range; only the sync boundary is read, by
        /// H_Counter.
        /// </summary>
        private const int HORIZONTAL_LINE = 342;
        private const int HORIZONTAL_ACTIVE_DISPLAY = 0;
        private const int HORIZONTAL_RIGHT_BORDER = 256;
        private const int HORIZONTAL_RIGHT_BLANKING = 271;
        private const int HORIZONTAL_HORIZONTAL_SYNC = 279;
        private const int HORIZONTAL_LEFT_BLANKING = 305;
        private const int HORIZONTAL_LEFT_BORDER = 329;
        
        private const int VERTICAL_LINES = 262;
        private const int VERTICAL_VISIBLE_START = 0;
        private const int VERTICAL_VISIBLE_END = 192;
        private const int VERTICAL_VISIBLE_END_224 = 224;
        
        public int SCREEN_WIDTH = 160;
        public int SCREEN_HEIGHT = 144;
        public int SCREEN_LEFT = 48;
        public int SCREEN_RIGHT = 208;
        public int SCREEN_TOP = 24;
        public int SCREEN_BOTTOM = 168;
        public float SCREEN_ASPECT_RATIO = 1.4f;

        /// <summary>
        /// With skipFrames set, skipFrame alternates each frame so that display.Reset() runs only
        /// on every second frame end.
        /// </summary>
        public bool skipFrames;
        private bool skipFrame;

        /// <summary>
        /// generateIRQ is the frame-interrupt enable from register 1. enabledIRQ is the frame flag
        /// reported as status bit 0x80. pendIRQ is a raised request that stays set until the status
        /// port is read.
        /// </summary>
        private bool generateIRQ;
        private bool enabledIRQ;
        private bool pendIRQ;
        
        /// <summary>
        /// Line interrupt state. lineCounter counts down once per line and reloads from
        /// lineCounterValue (register 10) when it underflows past 0 or at frame reset. A request
        /// stays in pendLineIRQ until status is read.
        /// </summary>
        private bool generateLineIRQ;
        private bool pendLineIRQ;
        private byte lineCounter = 0xff;
        private byte lineCounterValue = 0xff;

        /// <summary>
        /// Compatibility switches set only from presence of same-named attributes in the
        /// constructor.
        /// </summary>
        private bool statusFix;
        private bool irqStatusFix;
        private bool simpleIRQ;
        private bool vCounterFix;
        private bool lineIRQFix;

        private bool displayActive;
        /// <summary>
        /// A four-bit mode value assembled from register bits: reg0 0x04→0x08, reg0 0x02→0x02, reg1
        /// 0x10→0x01, reg1 0x08→0x04. The value 11 (0x0B) is treated as the 224-line mode
        /// throughout.
        /// </summary>
        private byte videoMode;

        /// <summary>
        /// updateCycle carries an odd leftover cycle between Run calls, because one pixel step
        /// costs two cycles.
        /// </summary>
        private bool updateCycle;
        private int verticalPos;
        private int horizontalPos;

        /// <summary>
        /// Control-port latch. 0xFFFFFFFF means no first byte is waiting. Any byte value 0..255
        /// means the next control write completes the pair. A uint is used so the sentinel cannot
        /// collide with a real byte.
        /// </summary>
        private uint portFirstByteReceived = 0xffffffff;

        /// <summary>
        /// Selects the target of data-port reads and writes: video memory when true, palette memory
        /// when false.
        /// </summary>
        private bool videoMemoryActive;
        private ushort videoMemoryAddress;
        private bool codeRegisterFix;
        private byte[] videoMemory = new byte[VIDEO_MEM_SIZE];
        /// <summary>
        /// 0xFF is a sentinel that disables palette access on the data port. Valid addresses are
        /// 0x00..0x3F.
        /// </summary>
        private byte paletteMemoryAddress;
        private byte[] paletteMemory = new byte[PALETTE_MEM_MASK + 1];
        private bool colorFix;
        /// <summary>
        /// Data-port reads return this buffered byte and then refill it, so a read yields the byte
        /// fetched by the previous access.
        /// </summary>
        private byte readAheadBuffer;

        /// <summary>
        /// Colors actually used for rendering, rebuilt from paletteMemory by UpdatePalette whenever
        /// palette bytes change or a snapshot is loaded.
        /// </summary>
        private Color[] palette = new Color[COLORS];

        /// <summary>
        /// Sixteen colors passed to the Display constructor; the renderers here write colors from
        /// palette instead.
        /// </summary>
        public Color[] tmsNTSCPallete =
        {
            new Color(0x00,0x00,0x00,0x00),
            new Color(0x00, 0x00, 0x00),
            new Color(0x21, 0xad, 0x18),
            new Color(0x42, 0xd6, 0x5a),
            new Color(0x29, 0x31, 0xd6),
            new Color(0x5a, 0x73, 0xff),
            new Color(0xa5, 0x31, 0x21),
            new Color(0x39, 0xe7, 0xf7),
            new Color(0xd6, 0x39, 0x21),
            new Color(0xff, 0x73, 0x5a),
            new Color(0xde, 0xe7, 0x29),
            new Color(0xd6, 0xd6, 0x7b),
            new Color(0x18, 0x7b, 0x10),
            new Color(0xd6, 0x31, 0xe7),
            new Color(0xce, 0xce, 0xce),
            new Color(0xff, 0xff, 0xff),
        };

        /// <summary>
        /// Low nibble of register 7. ScanLine_Clear paints with palette[16 + borderColor].
        /// </summary>
        private byte borderColor;
        /// <summary>
        /// Set from register 0 bit 0x20. It is only saved and reported here.
        /// </summary>
        private bool hideLeftMostColumn;

        private byte horizontalScroll;
        private byte verticalScroll;
        private byte verticalScroll_;
        /// <summary>
        /// Register 0 stores these as inverted bits: a set bit there clears the flag, and the
        /// scroll then does not apply to that area.
        /// </summary>
        private bool horizontalScrollForRow01 = true;
        private bool verticalScrollForColumns24_31 = true;
        /// <summary>
        /// -1 means no deferred horizontal scroll value is waiting. Otherwise Run copies the value
        /// into horizontalScroll each time a line ends.
        /// </summary>
        private int pendHorizontalScroll;
        /// <summary>
        /// Line number from config at which register 8 writes are deferred; -1 disables the
        /// deferral.
        /// </summary>
        private int horizontalScrollFix = -1;

        private bool shiftSpritesToLeft;
        private bool bigSprites;
        private bool scaleSprites;

        /// <summary>
        /// collisionBuffer counts non-transparent sprite pixels per frame column on the current
        /// line. transparencyBuffer marks the columns where the tile layer lets sprites show. Both
        /// are 256 long, one entry per frame column.
        /// </summary>
        private bool collisionDetected;
        private byte[] collisionBuffer;
        private bool[] transparencyBuffer;
        /// <summary>
        /// Set when more than eight sprites meet one line. Reported as status bit 0x40 and cleared
        /// by reading status.
        /// </summary>
        private bool spriteBufferOverflow;

        private bool ignoreSpriteLimit;

        /// <summary>
        /// Base addresses in videoMemory derived from registers 2–6. Rendering reads the name,
        /// sprite attribute and sprite generator bases.
        /// </summary>
        private ushort patternNameTable;
        private ushort patternGeneratorTable;
        private ushort colourTable;
        private ushort spriteAttributeTable;
        private ushort spriteGeneratorTable;

        public Device device;
        public Display display;
        
        /// <summary>
        /// Builds the chip for a device. It reads optional config flags, creates the 160x144
        /// Display from the SCREEN_* fields, and publishes it on the device. Without a "Graphics"
        /// element all flags keep their defaults.
        /// </summary>
        public GG_VDP(Device device)
        {
            this.device = device;

            // Each flag depends only on whether its attribute is present; its value is not read,
            // except for horizontalScrollFix, which is parsed as an integer line number.
            var element = DOM.GetChild(device.programElem, "Graphics");
            if (element != null)
            {
                vdpVersion2 = DOM.HasAttribute(element, "vdpVersion2");
                ignoreSpriteLimit = DOM.HasAttribute(element, "ignoreSpriteLimit");
                skipFrames = DOM.HasAttribute(element, "skipFrames");
                statusFix = DOM.HasAttribute(element, "statusFix");
                irqStatusFix = DOM.HasAttribute(element, "irqStatusFix");
                simpleIRQ = DOM.HasAttribute(element, "simpleIRQ");
                vCounterFix = DOM.HasAttribute(element, "vCounterFix");
                colorFix = DOM.HasAttribute(element, "colorFix");
                lineIRQFix = DOM.HasAttribute(element, "lineIRQFix");
                codeRegisterFix = DOM.HasAttribute(element, "codeRegisterFix");

                if (DOM.HasAttribute(element, "horizontalScrollFix"))
                {
                    horizontalScrollFix = DOM.GetAttributeInt(element, "horizontalScrollFix");
                }
                if (DOM.HasAttribute(element, "patternNameTableFix"))
                {
                    // Presets the name table base, as register 2 with bits 1–3 all set would, for
                    // programs that draw before writing that register.
                    patternNameTable = 0x3800;
                }
            }

            // The display must exist before Run or the renderers are called, since they write to
            // display.activeSurface and display.width.
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, tmsNTSCPallete, SCREEN_ASPECT_RATIO, false);
            device.display = display;

            collisionBuffer = new byte[256];
            transparencyBuffer = new bool[256];
        }
        
        /// <summary>
        /// Port 0 is the data port and port 1 the status port; any other port reads 0. Every read
        /// cancels a half-received control pair.
        /// </summary>
        public byte Port_Reading(int port)
        {
            switch (port)
            {
            case 0x00:
                portFirstByteReceived = 0xffffffff;
                
                byte data = 0;
                // Read-ahead example: a read setup for 0x1000 prefetches [0x1000] and moves the
                // address to 0x1001. The first read then returns [0x1000], buffers [0x1001] and
                // moves the address to 0x1002.
                if (videoMemoryActive)
                {
                    data = readAheadBuffer;
                    
                    readAheadBuffer = videoMemory[videoMemoryAddress];
                    videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                }
                else if (paletteMemoryAddress != 0xff)
                {
                    data = paletteMemory[paletteMemoryAddress];
                    paletteMemoryAddress = (byte)((paletteMemoryAddress + 1) & PALETTE_MEM_MASK);
                }

                return data;

            case 0x01:
                portFirstByteReceived = 0xffffffff;

                // Status byte: bits 0–4 read as all ones only with statusFix. Collision, sprite
                // overflow and the frame flag fill bits 0x20, 0x40 and 0x80.
                byte a = (byte)(statusFix ? 0x1f : 0);
                a |= BitLogic.SetBit(0x20, collisionDetected);
                a |= BitLogic.SetBit(0x40, spriteBufferOverflow);
                a |= BitLogic.SetBit(0x80, enabledIRQ);

                collisionDetected = false;
                spriteBufferOverflow = false;
                if (!irqStatusFix)
                {
                    enabledIRQ = false;
                }
                pendIRQ = false;
                pendLineIRQ = false;

                return a;
            
            default:
                return 0;
            }
        }
        
        /// <summary>
        /// Port 0 writes data and port 1 takes control pairs; writes to any other port are ignored.
        /// </summary>
        public void Port_Writing(int port, byte val)
        {
            switch (port)
            {
            case 0x00:
                // A data write abandons any half-received control pair.
                portFirstByteReceived = 0xffffffff;
                
                if (videoMemoryActive)
                {
                    // The written byte also becomes the read-ahead value, so an immediately
                    // following read returns this same byte, not the next one in memory.
                    videoMemory[videoMemoryAddress] = val;
                    
                    readAheadBuffer = val;
                    videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                }
                else if (paletteMemoryAddress != 0xff)
                {
                    // Each color spans two bytes, so address / 2 selects the color. Example: a
                    // write to address 5 rebuilds color 2 from bytes 4 and 5, using whatever byte
                    // 4 already holds.
                    paletteMemory[paletteMemoryAddress] = val;
                
                    UpdatePalette(paletteMemoryAddress / 2);
                    
                    paletteMemoryAddress = (byte)((paletteMemoryAddress + 1) & PALETTE_MEM_MASK);
                }
                break;

            case 0x01:
                // Second byte of a control pair: b1 is the earlier byte (data or address low), and
                // val is the command byte.
                if (portFirstByteReceived != 0xffffffff)
                {
                    byte b1 = (byte)this.portFirstByteReceived;
                    this.portFirstByteReceived = 0xffffffff;

                    // With codeRegisterFix, a command byte 0xB0–0xBF is lowered to 0x70–0x7F,
                    // which makes it a video write setup. Example: 0xB5 becomes 0x75, giving
                    // address high bits 0x35 in write mode.
                    if (codeRegisterFix && ((val & 0xf0) == 0xb0))
                    {
                        val -= 0x40;
                    }

                    // Command bits 7 and 6 choose the action. Both set: select a palette address.
                    // Bit 7 only: write b1 to the register in the low nibble. Bit 7 clear: set a
                    // video address, reading when bit 6 is clear and writing when it is set.
                    if (BitLogic.IsSet(0x80, val))
                    {
                        if (BitLogic.IsSet(0x40, val))
                        {
                            // Switching to palette mode also leaves video mode, so later data-port
                            // traffic goes to palette memory.
                            paletteMemoryAddress = (byte)(b1 & 0x3F);
                            videoMemoryActive = false;
                        }
                        else
                        {
                            switch (val & 0x0f)
                            {
                            case 0:
                                verticalScrollForColumns24_31 = !BitLogic.IsSet(0x80, b1);
                                horizontalScrollForRow01 = !BitLogic.IsSet(0x40, b1);
                                hideLeftMostColumn = BitLogic.IsSet(0x20, b1);
                                generateLineIRQ = BitLogic.IsSet(0x10, b1);
                                // Disabling line interrupts drops a request already pending;
                                // re-enabling later does not restore it.
                                if (!generateLineIRQ)
                                {
                                    pendLineIRQ = false;
                                }
                                shiftSpritesToLeft = BitLogic.IsSet(0x08, b1);
                                // Register 0 contributes mode bits 0x08 and 0x02; register 1 below
                                // supplies 0x01 and 0x04.
                                videoMode = (byte)BitLogic.SetBit(0x08, BitLogic.IsSet(0x04, b1), videoMode);
                                videoMode = (byte)BitLogic.SetBit(0x02, BitLogic.IsSet(0x02, b1), videoMode);
                                if (BitLogic.IsSet(0x01, b1))
                                {
                                    // The monochrome bit is only logged and does not change
                                    // rendering.
                                    System.Console.WriteLine("Monochrome mode not supported");
                                }
                                break;
                            
                            case 1:
                                // When clear, Run clears visible lines to the border color instead
                                // of rendering tiles and sprites.
                                displayActive = BitLogic.IsSet(0x40, b1);
                                generateIRQ = BitLogic.IsSet(0x20, b1);
                                // Disabling frame interrupts drops a pending frame request, the
                                // same way register 0 handles line requests.
                                if (!generateIRQ)
                                {
                                    pendIRQ = false;
                                }
                                videoMode = (byte)BitLogic.SetBit(0x01, BitLogic.IsSet(0x10, b1), videoMode);
                                videoMode = (byte)BitLogic.SetBit(0x04, BitLogic.IsSet(0x08, b1), videoMode);
                                bigSprites = BitLogic.IsSet(0x02, b1);
                                scaleSprites = BitLogic.IsSet(0x01, b1);
                                break;
                            
                            case 2:
                                // Bits 1–3 select the name table in 2 KiB steps. Example: b1 0xFF
                                // gives (0x0E << 10) = 0x3800.
                                patternNameTable = (ushort)((b1 & 0x0e) << 10);
                                break;
                            
                            case 3:
                                // Example: b1 0xFF gives 0x3FC0.
                                colourTable = (ushort)(b1 << 6);
                                break;
                            
                            case 4:
                                // Bits 0–2 select 2 KiB steps: b1 0x07 gives 0x3800.
                                patternGeneratorTable = (ushort)((b1 & 0x07) << 11);
                                break;
                            
                            case 5:
                                // Bits 1–6 select 256-byte steps: b1 0x7F gives 0x3F00.
                                spriteAttributeTable = (ushort)((b1 & 0x7E) << 7);
                                break;
                            
                            case 6:
                                // Only bit 2 counts, so the sprite pattern base is either 0x0000
                                // or 0x2000.
                                spriteGeneratorTable = (ushort)((b1 & 0x04) << 11);
                                break;
                            
                            case 7:
                                borderColor = (byte)(b1 & 0x0f);
                                break;
                            
                            case 8:
                                // A write on the configured line is held back and applied when
                                // that line ends in Run. Any other write applies at once and
                                // cancels a held value.
                                pendHorizontalScroll = -1;
                                if (horizontalScrollFix != -1 && verticalPos == horizontalScrollFix)
                                {
                                    pendHorizontalScroll = b1;
                                }
                                else
                                {
                                    horizontalScroll = b1;
                                }
                                break;
                            
                            case 9:
                                verticalScroll_ = b1;
                                break;
                            
                            case 10:
                                // Only the reload value changes. The running counter picks it up
                                // at its next underflow or at the line-261 reset.
                                lineCounterValue = b1;
                                break;
                            
                            case 15:
                                // With colorFix, register 15 disables palette access on the data
                                // port until the next palette address select.
                                if (colorFix)
                                {
                                    paletteMemoryAddress = 0xff;
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Fourteen-bit address from the command's low six bits and the first byte.
                        // Example: val 0x7A, b1 0x34 gives 0x3A34 in write mode. In read mode the
                        // byte is prefetched and the address advances by one before the first data
                        // read.
                        videoMemoryAddress = (ushort)((((val & 0x3F) << 8) + b1) & VIDEO_MEM_MASK);
                        videoMemoryActive = true;
                        if (!BitLogic.IsSet(0x40, val))
                        {
                            readAheadBuffer = videoMemory[videoMemoryAddress];
                
                            videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                        }
                    }
                }
                else
                {
                    // Example with vdpVersion2: address 0x1234 and first byte 0x56 gives 0x1256;
                    // the high bits stay until the pair completes.
                    if (vdpVersion2)
                    {
                        videoMemoryAddress = (ushort)(((videoMemoryAddress & 0x3F00) + val) & VIDEO_MEM_MASK);
                    }
                    
                    this.portFirstByteReceived = val;
                }
                break;
            }
        }
        
        /// <summary>
        /// Color n is built from bytes 2n and 2n+1. The low nibble of the first byte gives red, its
        /// high nibble gives green, and the low nibble of the second byte gives blue, each shifted
        /// to the top nibble. Example: bytes 0x3C, 0x05 give red 0xC0, green 0x30, blue 0x50.
        /// </summary>
        private void UpdatePalette(int color)
        {
            byte red = (byte)((paletteMemory[color << 1] & 15) << 4);
            byte green = (byte)((paletteMemory[color << 1] & 240));
            byte blue = (byte)((paletteMemory[(color << 1) + 1] & 15) << 4);
            
            palette[color] = new Color(red, green, blue);
        }
        
        /// <summary>
        /// Rebuilds all 32 colors, needed after SetSnapshot replaces paletteMemory wholesale.
        /// </summary>
        private void UpdatePalette()
        {
            for (int color = 0; color < COLORS; color++)
            {
                UpdatePalette(color);
            }
        }

        public byte V_Counter()
        {
            if (videoMode == 11) // 224 lines
            {
                if (device.programTitle.Equals("Cosmic Spacehead"))
                {
                    return (byte)(verticalPos + 0x10);
                }
                else
                {
                    if (verticalPos <= 0xea)
                    {
                        return (byte)verticalPos;
                    }
                    else
                    {
                        return (byte)(verticalPos - 0x06);
                    }
                }
            }
            else
            {
                if (verticalPos <= 0xda)
                {
                    if (vCounterFix)
                    {
                        if (verticalPos >= 0x01)
                        {
                            return (byte)(verticalPos - 0x01);
                        }
                    }

                    return (byte)verticalPos;
                }
                else
                {
                    return (byte)(verticalPos - 0x06);
                }
            }
        }

        /// <summary>
        /// Maps the 342-step line position to the horizontal counter byte. Positions below 279 give
        /// position / 2, that is 0..139.
        /// </summary>
        public byte H_Counter()
        {
            if (horizontalPos < HORIZONTAL_HORIZONTAL_SYNC)
            {
                return (byte)(horizontalPos / 2);
            }

            else if (horizontalPos < 305)
            {
                // Example: position 300 gives 0x8B + 42 * 4 = 307, which the byte cast turns into
                // 51.
                return (byte)(0x8b + ((HORIZONTAL_LINE - horizontalPos) * 4));
            }

            else
            {
                // Example: position 305 gives 0xED + 37 / 2 = 0xFF, and position 341 gives 0xED.
                return (byte)(0xed + ((HORIZONTAL_LINE - horizontalPos) / 2));
            }
        }
        
        public void Update()
        {
        }
        
        /// <summary>
        /// Advances the beam by CPU cycles at two cycles per pixel step. Each completed line runs
        /// line-interrupt counting, drawing or frame-end work, and interrupt delivery is checked
        /// once at the end. Example: 5 cycles give 2 pixels and leave updateCycle set; a following
        /// 3 cycles give (3 + 1) / 2 = 2 pixels and clear it.
        /// </summary>
        public void Run(int cycles)
        {
            int pixels = (cycles + (updateCycle ? 1 : 0)) / 2;
            updateCycle = ((cycles & 1) == 1) ^ updateCycle;

            horizontalPos += pixels;
            
            // A single call can finish several lines, so each is processed in turn; leftover
            // pixels stay in horizontalPos.
            while (horizontalPos >= HORIZONTAL_LINE)
            {
                horizontalPos -= HORIZONTAL_LINE;
                
                // Line interrupt
                if (verticalPos <= VERTICAL_VISIBLE_END)
                {
                    lineCounter--;
                    if (lineCounter == 0xff)
                    {
                        lineCounter = lineCounterValue;
                        if (generateLineIRQ)
                        {
                            // With lineIRQFix the request is raised only while the display is
                            // enabled; the counter still reloads either way.
                            if (!lineIRQFix || displayActive)
                            {
                                pendLineIRQ = true;
                            }
                        }
                    }
                }
                
                // Line draw
                if (verticalPos < ((videoMode == 11) ? VERTICAL_VISIBLE_END_224 : VERTICAL_VISIBLE_END))
                {
                    // Vertical scroll is latched once per frame. Outside the 224-line mode it is
                    // reduced modulo 224, so register value 230 scrolls by 6.
                    if (verticalPos == 0)
                    {
                        if (videoMode == 11)
                        {
                            verticalScroll = verticalScroll_;
                        }
                        else
                        {
                            verticalScroll = (byte)(verticalScroll_ % VERTICAL_VISIBLE_END_224);
                        }
                    }
                    
                    if (displayActive)
                    {
                        // Only the listed mode values render; any other value logs a message for
                        // each visible line and draws nothing.
                        switch (videoMode)
                        {
                        case 0x08: // Mode 4
                        case 0x0a: // Mode 4
                        case 0x0b: // Mode 4 (224 lines)
                        case 0x0c: // Mode 4 (240 lines)
                        case 0x0e: // Mode 4
                            ScanLine_DrawMode4(verticalPos);
                            break;
                        
                        default:
                            System.Console.WriteLine("Not supported: video mode " + videoMode.ToString());
                            break;
                        }
                    }
                    else
                    {
                        ScanLine_Clear(verticalPos);
                    }
                    
                    // Records the current line's offset, in units of the display width, on the
                    // display.
                    display.surfacePos = verticalPos * display.width;
                }
                
                // End of frame
                else if (verticalPos == ((videoMode == 11) ? VERTICAL_VISIBLE_END_224 : VERTICAL_VISIBLE_END) + 1)
                {
                    enabledIRQ = true;
                    if (generateIRQ)
                    {
                        pendIRQ = true;
                    }

                    if (!skipFrames)
                    {
                        display.Reset();
                    }
                    else
                    {
                        if (skipFrame)
                        {
                            display.Reset();
                            skipFrame = false;
                        }
                        else
                        {
                            skipFrame = true;
                        }
                    }
                }

                // Reset
                else if (verticalPos == (VERTICAL_LINES - 1))
                {
                    verticalPos = -1;
                    lineCounter = lineCounterValue;

                    if (irqStatusFix)
                    {
                        enabledIRQ = false;
                    }
                }
                    
                // A held register-8 value is copied at every line end while it stays set.
                if (pendHorizontalScroll != -1)
                {
                    horizontalScroll = (byte)pendHorizontalScroll;
                }

                verticalPos++;
            }

            // Delivery waits while a control pair is half written. The pending flags are not
            // cleared here, so the CPU is asked again on later calls until a status read clears
            // them. simpleIRQ also counts the frame flag itself as a request.
            if (portFirstByteReceived == 0xffffffff)
            {
                if (pendIRQ || pendLineIRQ || (simpleIRQ && enabledIRQ))
                {
                    if (device.cpu.IsStateAvailable(4))
                    {
                        device.cpu.ChangeState(4);
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills one surface row with the border color. Lines outside the 24..167 window are
        /// skipped, and the row index is scanLine - 24.
        /// </summary>
        private void ScanLine_Clear(int scanLine)
        {
            if (scanLine < SCREEN_TOP || scanLine >= SCREEN_BOTTOM)
            {
                return;
            }
            
            for (var x = 0 ; x < display.width ; x++)
            {
                display.activeSurface[(scanLine - SCREEN_TOP) * display.width + x] = palette[borderColor + SPRITE_PALETTE];
            }
        }

        // Mode 4
        private void ScanLine_DrawMode4(int scanLine)
        {
            if (scanLine < SCREEN_TOP || scanLine >= SCREEN_BOTTOM)
            {
                return;
            }

            int tMax = SCREEN_LEFT;
            int tMin = SCREEN_RIGHT;

            // Tiles
            System.Array.Clear(transparencyBuffer, 0x00, transparencyBuffer.Length);

            // "row" counts tile columns 0..32; the extra one covers the partial tile that fine
            // horizontal scroll pulls in.
            for (var row = 0 ; row < 33 ; row++) // 32 cols of tiles +1 for border scroll
            {
                int column = row * 8;
                int rowScroll = 0;
                // Fine and coarse scroll. Example: horizontalScroll 19 gives 256 - 19 = 237, so
                // tiles shift left by 237 % 8 = 5 pixels and start 237 / 8 = 29 name-table columns
                // over.
                if (horizontalScroll > 0)
                {
                    if (horizontalScrollForRow01 || scanLine >= 16)
                    {
                        column -= (256 - horizontalScroll) % 8;
                        rowScroll = (256 - horizontalScroll) / 8;
                    }
                }
                
                int realScanLine = scanLine + ((videoMode == 11) ? 0x10 : 0);
                
                int usedVerticalScroll = verticalScroll;
                // When the right-side lock is on, tile columns 24 and up ignore vertical scroll.
                if (!verticalScrollForColumns24_31 && row >= 24)
                {
                    usedVerticalScroll = 0;
                }
                
                int rowAndScroll = realScanLine + usedVerticalScroll;
                if (videoMode == 11) // 224 lines
                {
                    if (rowAndScroll >= 0x100)
                    {
                        rowAndScroll -= 0x100;
                    }
                }
                else
                {
                    if (rowAndScroll >= VERTICAL_VISIBLE_END_224)
                    {
                        rowAndScroll -= VERTICAL_VISIBLE_END_224;
                    }
                }
                
                // Name table entries are two bytes, 32 per row, so a tile row spans 64 bytes and
                // the column wraps modulo 64. Example: base 0x3800, rowAndScroll 26, column 3, no
                // scroll gives 0x3800 + 3 * 64 + 6 = 0x38C6. The 224-line mode derives its base
                // from bits 12–13 of the table register ORed with 0x700.
                int tileAttrib = ((videoMode == 11) ? (patternNameTable & 0x3000) | 0x700 : patternNameTable) + (rowAndScroll / 8) * 64 + ((row * 2 + rowScroll * 2) % 64);
                
                // Bit 0x1000 of the tile word: when set, non-zero pixels of this tile keep sprites
                // hidden.
                var foreTransparency = (videoMemory[tileAttrib + 1] & 0x10) == 0x10;

                // The tile word is little-endian: the low byte comes first in memory.
                var tile =                  videoMemory[tileAttrib + 0] +
                          ((int)            videoMemory[tileAttrib + 1]) * 256;

                // Bit 0x0800 adds 16 to every pixel's color index, picking the upper palette half.
                // Bits 0x0200 and 0x0400 mirror the tile horizontally and vertically.
                var priority = ((tile & 0x0800) == 0x0800 ? 16 : 0);
                var hflip = ((tile & 0x0200) == 0x0200);
                var vflip = ((tile & 0x0400) == 0x0400);
                
                var tileOffset = (ushort)(((tile & 0x1ff) * 32) + ((vflip ? (7 - (rowAndScroll & 7)) : (rowAndScroll & 7)) * 4));
                int p1 = videoMemory[tileOffset + 0];
                int p2 = videoMemory[tileOffset + 1];
                int p3 = videoMemory[tileOffset + 2];
                int p4 = videoMemory[tileOffset + 3];
                
                // Each pixel combines one bit from each of the four planes into 0..15. Example:
                // bits set in p1 and p3 give 5, or 21 with bit 0x0800. Horizontal flip reads the
                // bits from the low end.
                for (int hpos = 0 ; hpos < 8 ; hpos++)
                {
                    if (column >= tMax && column < tMin)
                    {
                        var bit = 1 << (hflip ? hpos : 7 - hpos);

                        var col = priority;
                        if ((p1 & bit) != 0)
                        {
                            col += 1;
                        }
                        if ((p2 & bit) != 0)
                        {
                            col += 2;
                        }
                        if ((p3 & bit) != 0)
                        {
                            col += 4;
                        }
                        if ((p4 & bit) != 0)
                        {
                            col += 8;
                        }
                        
                        display.activeSurface[(scanLine - SCREEN_TOP) * display.width + column - SCREEN_LEFT] = palette[col];
                        // Used for spriteTransparency (?)
                        if (!foreTransparency || col == priority)
                        {
                            transparencyBuffer[column] = true;
                        }
                    }
                    // The column advances for every pixel, including those clipped by the window,
                    // so later pixels of the tile stay aligned.
                    column++;
                }
            }
           
            // Sprites
            
            var spriteCounter = 0;
            // Attribute layout: 64 y bytes at the base, then x and pattern byte pairs from base +
            // 0x80, two bytes per sprite.
            var spriteASpos = spriteAttributeTable;
            var sAddr0 = spriteAttributeTable + 0x80;
            var sAddr1 = spriteAttributeTable + 0x81;
            
            System.Array.Clear(collisionBuffer, 0x00, collisionBuffer.Length);

            var spriteCount = 64;
            for (var sNumber = 0 ; sNumber < spriteCount ; sNumber++)
            {
                // A y of 0xD0 ends the list; this sprite and every later one are skipped on this
                // line.
                int y = videoMemory[spriteASpos + sNumber];
                if (y == 0xd0)
                {
                    break;
                }

                if (y > 0xd0)
                {
                    y -= 0xff;
                }
                else
                {
                    y += 1;
                }

                // Moves sprites into the internal line numbering of the 224-line mode.
                if (videoMode == 11) // 224 lines
                {
                    y -= 0x10;
                }
                
                // Current scanline not used
                if (scanLine < y || scanLine >= y + (((bigSprites ? 0x10 : 0x08)) * (scaleSprites ? 2 : 1)))
                {
                    continue;
                }

                // The ninth sprite on a line sets the overflow flag. Unless ignoreSpriteLimit is
                // set it also ends the scan, so later sprites are not drawn.
                spriteCounter++;
                if (spriteCounter > 8)
                {
                    spriteBufferOverflow = true;
                    if (!ignoreSpriteLimit)
                    {
                        break;
                    }
                }

                int x = videoMemory[sAddr0 + 2 * sNumber];
                // Register 0 bit 0x08 moves every sprite 8 pixels left.
                if (shiftSpritesToLeft)
                {
                    x -= 8;
                }
                
                int n = videoMemory[sAddr1 + 2 * sNumber];
                if (bigSprites)
                {
                    n &= 0xfe;
                }
                
                var spriteLine = (scanLine - y) / (scaleSprites ? 2 : 1);
                
                if (spriteLine >= 8)
                {
                    n += 1;
                    spriteLine -= 8;
                }
                
                // Same 32-bytes-per-pattern, 4-bytes-per-line layout as tiles, offset by the
                // sprite generator base.
                var spriteAttrAddr = (ushort)(spriteGeneratorTable + n * 32 + spriteLine * 4);

                var spriteHpos = x;

                int p1 = videoMemory[spriteAttrAddr + 0];
                int p2 = videoMemory[spriteAttrAddr + 1];
                int p3 = videoMemory[spriteAttrAddr + 2];
                int p4 = videoMemory[spriteAttrAddr + 3];

                // Scaled sprites step two columns per source pixel and fill the second column
                // below; the clipping check precedes every buffer index.
                for (var t = 0 ; t < 8 ; t++)
                {
                    if (spriteHpos >= tMax && spriteHpos < tMin)
                    {
                        var bit = 1 << (7 - t);
                        
                        var col = 0;
                        if ((p1 & bit) != 0)
                        {
                            col += 1;
                        }
                        if ((p2 & bit) != 0)
                        {
                            col += 2;
                        }
                        if ((p3 & bit) != 0)
                        {
                            col += 4;
                        }
                        if ((p4 & bit) != 0)
                        {
                            col += 8;
                        }
                        
                        // No color = transparent
                        if (col != 0)
                        {
                            // The first sprite to put a non-zero pixel in a column wins, so
                            // earlier table entries take priority. It draws only where the tile
                            // pass left the column open, but it is counted either way, and a later
                            // overlapping pixel sets the collision flag.
                            if (collisionBuffer[spriteHpos] == 0x00)
                            {
                                if (transparencyBuffer[spriteHpos])
                                {
                                    display.activeSurface[(scanLine - SCREEN_TOP) * display.width + spriteHpos - SCREEN_LEFT] = palette[SPRITE_PALETTE + col];
                                }
                                collisionBuffer[spriteHpos]++;
                            }
                            else
                            {
                                collisionBuffer[spriteHpos]++;
                                collisionDetected = true;
                            }

                            // The duplicated scaled pixel follows the same draw-and-count rule,
                            // with its own right-edge check.
                            if (scaleSprites && spriteHpos + 1 < tMin)
                            {
                                if (collisionBuffer[spriteHpos + 1] == 0x00)
                                {
                                    if (transparencyBuffer[spriteHpos + 1])
                                    {
                                        display.activeSurface[(scanLine - SCREEN_TOP) * display.width + (spriteHpos + 1) - SCREEN_LEFT] = palette[SPRITE_PALETTE + col];
                                    }
                                    
                                    collisionBuffer[spriteHpos + 1]++;
                                }
                                else
                                {
                                    collisionBuffer[spriteHpos + 1]++;
                                    collisionDetected = true;
                                }
                            }
                        }
                    }

                    spriteHpos += (scaleSprites ? 2 : 1);
                }
            }
        }
        
        /// <summary>
        /// Writes the chip state in a fixed order that SetSnapshot reads back field by field.
        /// skipFrame is included only when skipFrames is set, so loading requires the same config
        /// flag. Palette colors are not stored; they are rebuilt on load.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(portFirstByteReceived);
            snapshot.Write(readAheadBuffer);
            
            snapshot.Write(generateIRQ);
            snapshot.Write(enabledIRQ);
            snapshot.Write(pendIRQ);
            snapshot.Write(generateLineIRQ);
            snapshot.Write(pendLineIRQ);
            snapshot.Write(lineCounter);
            snapshot.Write(lineCounterValue);
            snapshot.Write(displayActive);
            snapshot.Write(videoMode);
            snapshot.Write(videoMemoryActive);
            snapshot.Write(videoMemoryAddress);
            snapshot.Write(paletteMemoryAddress);
            if (skipFrames)
            {
                snapshot.Write(skipFrame);
            }
            snapshot.Write(updateCycle);
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            snapshot.Write(borderColor);
            snapshot.Write(hideLeftMostColumn);
            snapshot.Write(horizontalScroll);
            snapshot.Write(verticalScroll);
            snapshot.Write(verticalScroll_);
            snapshot.Write(horizontalScrollForRow01);
            snapshot.Write(verticalScrollForColumns24_31);
            snapshot.Write(shiftSpritesToLeft);
            snapshot.Write(bigSprites);
            snapshot.Write(scaleSprites);
            snapshot.Write(collisionDetected);
            snapshot.Write(spriteBufferOverflow);
            snapshot.Write(patternNameTable);
            snapshot.Write(patternGeneratorTable);
            snapshot.Write(colourTable);
            snapshot.Write(spriteAttributeTable);
            snapshot.Write(spriteGeneratorTable);
            
            snapshot.Write(videoMemory);
            snapshot.Write(paletteMemory);

            return true;
        }

        /// <summary>
        /// Restores fields in exactly the order GetSnapshot wrote them; any change to one method
        /// must be mirrored in the other. The palette rebuild at the end is required because the
        /// Color array is derived data.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            portFirstByteReceived = snapshot.ReadUInt();
            readAheadBuffer = snapshot.ReadByte();
            
            generateIRQ = snapshot.ReadBoolean();
            enabledIRQ = snapshot.ReadBoolean();
            pendIRQ = snapshot.ReadBoolean();
            generateLineIRQ = snapshot.ReadBoolean();
            pendLineIRQ = snapshot.ReadBoolean();
            lineCounter = snapshot.ReadByte();
            lineCounterValue = snapshot.ReadByte();
            displayActive = snapshot.ReadBoolean();
            videoMode = snapshot.ReadByte();
            videoMemoryActive = snapshot.ReadBoolean();
            videoMemoryAddress = snapshot.ReadUShort();
            paletteMemoryAddress = snapshot.ReadByte();
            if (skipFrames)
            {
                skipFrame = snapshot.ReadBoolean();
            }
            updateCycle = snapshot.ReadBoolean();
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            borderColor = snapshot.ReadByte();
            hideLeftMostColumn = snapshot.ReadBoolean();
            horizontalScroll = snapshot.ReadByte();
            verticalScroll = snapshot.ReadByte();
            verticalScroll_ = snapshot.ReadByte();
            horizontalScrollForRow01 = snapshot.ReadBoolean();
            verticalScrollForColumns24_31 = snapshot.ReadBoolean();
            shiftSpritesToLeft = snapshot.ReadBoolean();
            bigSprites = snapshot.ReadBoolean();
            scaleSprites = snapshot.ReadBoolean();
            collisionDetected = snapshot.ReadBoolean();
            spriteBufferOverflow = snapshot.ReadBoolean();
            patternNameTable = snapshot.ReadUShort();
            patternGeneratorTable = snapshot.ReadUShort();
            colourTable = snapshot.ReadUShort();
            spriteAttributeTable = snapshot.ReadUShort();
            spriteGeneratorTable = snapshot.ReadUShort();

            snapshot.ReadBytes(videoMemory);
            snapshot.ReadBytes(paletteMemory);

            UpdatePalette();

            return true;
        }
        
        /// <summary>
        /// Fills 25 entries of a caller-sized list from index 0 with labels and values. It never
        /// grows the list, so the list must already hold them. Status is true where this instance
        /// differs from checkState, and a null checkState marks nothing. Separator entries only get
        /// Data set to null, keeping their old Value and Status.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, GG_VDP checkState)
        {
            int d = -1;

            dataBlock[++d].Data = "Status";
            dataBlock[d].Value = displayActive ? "On" : "Off";
            dataBlock[d].Status = (checkState == null || displayActive == checkState.displayActive) ? false : true;
            
            dataBlock[++d].Data = "Video mode";
            dataBlock[d].Value = Text.ToBinary(videoMode, "1111");
            dataBlock[d].Status = (checkState == null || videoMode == checkState.videoMode) ? false : true;
            
            dataBlock[++d].Data = "VSync IRQ";
            dataBlock[d].Value = generateIRQ ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || generateIRQ == checkState.generateIRQ) ? false : true;
            
            dataBlock[++d].Data = "Line IRQ";
            dataBlock[d].Value = generateLineIRQ ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || generateLineIRQ == checkState.generateLineIRQ) ? false : true;
            
            dataBlock[++d].Data = "Line counter";
            dataBlock[d].Value = lineCounter.ToString() + "/" + lineCounterValue.ToString();
            dataBlock[d].Status = (checkState == null || (lineCounter == checkState.lineCounter &&
                                   lineCounterValue == checkState.lineCounterValue)) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "Video address";
            dataBlock[d].Value = videoMemoryAddress.ToString("X4");
            dataBlock[d].Status = (checkState == null || videoMemoryAddress == checkState.videoMemoryAddress) ? false : true;
            
            dataBlock[++d].Data = "Palette address";
            dataBlock[d].Value = paletteMemoryAddress.ToString("X4");
            dataBlock[d].Status = (checkState == null || paletteMemoryAddress == checkState.paletteMemoryAddress) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "PatNam Table";
            dataBlock[d].Value = "$" + patternNameTable.ToString("X4");
            dataBlock[d].Status = (checkState == null || patternNameTable == checkState.patternNameTable) ? false : true;
            
            dataBlock[++d].Data = "SprAtr Table";
            dataBlock[d].Value = "$" + spriteAttributeTable.ToString("X4");
            dataBlock[d].Status = (checkState == null || spriteAttributeTable == checkState.spriteAttributeTable) ? false : true;
            
            dataBlock[++d].Data = "SprGen Table";
            dataBlock[d].Value = "$" + spriteGeneratorTable.ToString("X4");
            dataBlock[d].Status = (checkState == null || spriteGeneratorTable == checkState.spriteGeneratorTable) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "Frame";
            dataBlock[d].Value = display.counter.ToString();
            dataBlock[d].Status = (checkState == null || display.counter == checkState.display.counter) ? false : true;
            
            dataBlock[++d].Data = "Scan Y";
            dataBlock[d].Value = verticalPos.ToString();
            dataBlock[d].Status = (checkState == null || verticalPos == checkState.verticalPos) ? false : true;
            
            dataBlock[++d].Data = "Scan X";
            dataBlock[d].Value = horizontalPos.ToString();
            dataBlock[d].Status = (checkState == null || horizontalPos == checkState.horizontalPos) ? false : true;
            
            dataBlock[++d].Data = "V-Counter";
            dataBlock[d].Value = V_Counter().ToString();
            // V_Counter and H_Counter are recomputed on both instances, so they compare derived
            // counter bytes rather than raw beam positions.
            dataBlock[d].Status = (checkState == null || V_Counter() == checkState.V_Counter()) ? false : true;
            
            dataBlock[++d].Data = "H-Counter";
            dataBlock[d].Value = H_Counter().ToString();
            dataBlock[d].Status = (checkState == null || H_Counter() == checkState.H_Counter()) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "Border color";
            dataBlock[d].Value = borderColor.ToString();
            dataBlock[d].Status = (checkState == null || borderColor == checkState.borderColor) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "Hide column 0";
            dataBlock[d].Value = hideLeftMostColumn ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || hideLeftMostColumn == checkState.hideLeftMostColumn) ? false : true;
            
            dataBlock[++d].Data = "H-Scroll";
            dataBlock[d].Value = horizontalScroll.ToString();
            dataBlock[d].Status = (checkState == null || horizontalScroll == checkState.horizontalScroll) ? false : true;
            
            dataBlock[++d].Data = "H-Scroll 01";
            dataBlock[d].Value = horizontalScrollForRow01 ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || horizontalScrollForRow01 == checkState.horizontalScrollForRow01) ? false : true;
            
            dataBlock[++d].Data = "V-Scroll";
            dataBlock[d].Value = verticalScroll.ToString();
            dataBlock[d].Status = (checkState == null || verticalScroll == checkState.verticalScroll) ? false : true;
            
            return true;
        }
        
        /// <summary>
        /// Writes seven fixed entries, then, while the display is on, three entries per sprite up
        /// to the 0xD0 terminator: a null separator, position as "y,x", and pattern as "n/address".
        /// Positions apply the renderer's y, x and pattern adjustments. The list grows on demand,
        /// and entries past the last one written are removed.
        /// </summary>
        public bool GetSpriteStatus(List<DataValue> dataBlock, GG_VDP checkState)
        {
            int d = -1;

            dataBlock[++d].Data = "Status";
            dataBlock[d].Value = displayActive ? "On" : "Off";
            dataBlock[d].Status = (checkState == null || displayActive == checkState.displayActive) ? false : true;
            
            dataBlock[++d].Data = "Size";
            dataBlock[d].Value = bigSprites ? "16x16" : "8x8";
            dataBlock[d].Status = (checkState == null || bigSprites == checkState.bigSprites) ? false : true;
            
            dataBlock[++d].Data = "Scaling";
            dataBlock[d].Value = scaleSprites ? "On" : "Off";
            dataBlock[d].Status = (checkState == null || scaleSprites == checkState.scaleSprites) ? false : true;
            
            dataBlock[++d].Data = "ShiftToLeft";
            dataBlock[d].Value = shiftSpritesToLeft ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || shiftSpritesToLeft == checkState.shiftSpritesToLeft) ? false : true;
            
            dataBlock[++d].Data = null;
            
            dataBlock[++d].Data = "Collision";
            dataBlock[d].Value = collisionDetected ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || collisionDetected == checkState.collisionDetected) ? false : true;
            
            dataBlock[++d].Data = "Buffer overflow";
            dataBlock[d].Value = spriteBufferOverflow ? "Yes" : "No";
            dataBlock[d].Status = (checkState == null || spriteBufferOverflow == checkState.spriteBufferOverflow) ? false : true;
            
            if (displayActive)
            {
                for (var i = 0 ; i < 64 ; i++)
                {
                    // Grows the list before each increment, so index d + 1 always exists when
                    // written.
                    if (d >= dataBlock.Count - 1)
                    {
                        dataBlock.Add(new DataValue() {Status = false});
                    }
                    // The separator is written before the terminator check, so a terminated list
                    // ends with one null entry.
                    dataBlock[++d].Data = null;
                    
                    int y = videoMemory[spriteAttributeTable + i];
                    int x = videoMemory[spriteAttributeTable + 128 + 2 * i];
                    int n = videoMemory[spriteAttributeTable + 129 + 2 * i];
                    
                    if (y == 0xd0)
                    {
                        break;
                    }

                    if (y > 0xd0)
                    {
                        y -= 0xff;
                    }
                    else
                    {
                        y += 1;
                    }
                    
                    if (videoMode == 11) // 224 lines
                    {
                        y -= 0x10;
                    }
                    
                    if (shiftSpritesToLeft)
                    {
                        x -= 8;
                    }
                    
                    if (bigSprites)
                    {
                        n &= 0xfe;
                    }

                    if (d >= dataBlock.Count - 1)
                    {
                        dataBlock.Add(new DataValue() {Status = false});
                    }
                    dataBlock[++d].Data = "Position";
                    dataBlock[d].Value = y.ToString() + "," + x.ToString();
                    dataBlock[d].Status = false;

                    if (d >= dataBlock.Count - 1)
                    {
                        dataBlock.Add(new DataValue() {Status = false});
                    }
                    dataBlock[++d].Data = "Pattern";
                    // Address of the sprite's first pattern: spriteGeneratorTable + n * 32, shown
                    // in hexadecimal.
                    dataBlock[d].Value = n.ToString() + "/" + (spriteGeneratorTable + n * 32).ToString("X4");
                    dataBlock[d].Status = false;
                }
            }

            // Trims the leftovers from a longer earlier listing, so the list length always matches
            // what was written this time.
            while (dataBlock.Count > d + 1)
            {
                dataBlock.RemoveAt(d + 1);
            }

            return true;
        }
    }
}
