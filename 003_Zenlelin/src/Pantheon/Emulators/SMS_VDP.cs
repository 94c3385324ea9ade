/*
 * Emulates a video chip that the CPU drives through two ports, with Run advancing a beam position
 * and drawing one scan line each time that position passes the end of a line. Port 1 takes
 * two-byte commands that set a register or aim a shared address at 16 KB of video memory or at 32
 * palette bytes. Port 0 then streams data through that address, and port 1 reads return and clear
 * the status flags. Run draws each finished line with the TMS Graphics 1 or 2 path plus TMS
 * sprites, or with the Mode 4 path, raises frame and line interrupts on device.cpu and calls
 * display.Reset once per frame. Registers, scroll latches and the collision and overflow flags are
 * shared by the port handlers and the renderers, so a register write shows from the next line
 * drawn. GetSnapshot and SetSnapshot save and restore this state in one fixed order, and GetStatus
 * and GetSpriteStatus fill debugger rows from it.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pantheon.Emulators
{
    public class SMS_VDP
    {
        public bool pal; // PAL TV system

        // changes on the vdp
        public bool vdpVersion2; // different vdp
        /// <summary>
        /// When set, Run calls display.Reset only at every second frame end, alternating through
        /// skipFrame, and the trackball counters are then not zeroed.
        /// </summary>
        public bool skipFrames;

        /// <summary>
        /// Toggled at each frame end while skipFrames is on; it is written to and read from
        /// snapshots only in that case.
        /// </summary>
        private bool skipFrame;
        private bool statusFix;
        /// <summary>
        /// Moves the clearing of the frame flag (enabledIRQ) from the status read to the last line
        /// of each frame.
        /// </summary>
        private bool irqStatusFix;
        /// <summary>
        /// Makes Run wait for two calls that find an interrupt due and the CPU able to take it
        /// before ChangeState is called; pendIrqCounter holds that count.
        /// </summary>
        private bool safeIRQ;
        /// <summary>
        /// Lets the frame flag alone request an interrupt, even with frame interrupts disabled in
        /// register 1, until a status read (or, with irqStatusFix, the last line) clears it.
        /// </summary>
        private bool simpleIRQ;
        private bool vCounterFix;
        /// <summary>
        /// Upper line bound for the NTSC vCounterFix shift in V_Counter; 0 means the shift applies
        /// to every line from 144 on.
        /// </summary>
        private int vCounterFixAt;
        /// <summary>
        /// Register 1 bit 0x20; clearing it also drops a pendIRQ already raised.
        /// </summary>
        private bool generateIRQ; // end of each frame(60 or 50 Hz)
        /// <summary>
        /// Frame flag: set one line after the visible area, reported as status bit 0x80, and
        /// cleared by a status read or, with irqStatusFix, on the last line of the frame.
        /// </summary>
        private bool enabledIRQ;
        /// <summary>
        /// Frame interrupt request; it stays set and is offered to the CPU at the end of every Run
        /// until a status read or a register 1 write with bit 0x20 clear removes it.
        /// </summary>
        private bool pendIRQ;
        /// <summary>
        /// Register 0 bit 0x10; clearing it also drops a pending line interrupt.
        /// </summary>
        private bool generateLineIRQ; // each x scan lines
        /// <summary>
        /// Set when lineCounter wraps below zero while line interrupts are enabled; cleared, like
        /// pendIRQ, by a status read or by disabling.
        /// </summary>
        private bool pendLineIRQ;
        /// <summary>
        /// Used only with safeIRQ; it grows by one on each call that could raise an interrupt and
        /// returns to 0 once one is raised.
        /// </summary>
        private int pendIrqCounter;

        private bool updateCycle; // carries the odd cpu cycle over to the next call

        /// <summary>
        /// Current line, from 0 to 261 (NTSC) or 312 (PAL); Run sets it to -1 on the last line so
        /// its shared increment wraps it back to 0.
        /// </summary>
        public int verticalPos;
        /// <summary>
        /// Position within the current line, 0 to 341, advanced by half of the CPU cycles passed to
        /// Run.
        /// </summary>
        public int horizontalPos;
        /// <summary>
        /// Set from outside for a light gun; while it is -1 H_Counter reports 0, otherwise half of
        /// this value.
        /// </summary>
        public int lgHorizontalPos = -1;

        /// <summary>
        /// Register 1 bit 0x40; while clear, visible lines are filled with the border colour
        /// instead of tiles and sprites.
        /// </summary>
        private bool displayActive;

        /// <summary>
        /// Positions per line: Run ends a line each time horizontalPos reaches this, and H_Counter
        /// counts its later ranges back from it.
        /// </summary>
        private const int HORIZONTAL_LINE = 342;
        private const int HORIZONTAL_ACTIVE_DISPLAY = 0;
        private const int HORIZONTAL_RIGHT_BORDER = 256;
        private const int HORIZONTAL_RIGHT_BLANKING = 271;
        private const int HORIZONTAL_HORIZONTAL_SYNC = 279;
        private const int HORIZONTAL_LEFT_BLANKING = 305;
        private const int HORIZONTAL_LEFT_BORDER = 329;
        /// <summary>
        /// Lines per frame; the last of them (261 or 312) starts the next frame in Run.
        /// </summary>
        private const int VERTICAL_LINES = 262;
        private const int VERTICAL_LINES_PAL = 313;
        private const int VERTICAL_VISIBLE_START = 0;
        private const int VERTICAL_VISIBLE_END_192 = 192;
        private const int VERTICAL_VISIBLE_END_224 = 224;

        /// <summary>
        /// State code handed to device.cpu.IsStateAvailable and ChangeState to raise the interrupt.
        /// </summary>
        private const uint CPU_STATE_IRQ = 4;

        /// <summary>
        /// Bit 1 comes from register 1 bit 0x10, bit 2 from register 0 bit 0x02, bit 4 from
        /// register 1 bit 0x08 and bit 8 from register 0 bit 0x04; Run draws 0 and 2 as TMS modes,
        /// 8, 10, 12 and 14 as Mode 4, and 11 as Mode 4 with 224 lines.
        /// </summary>
        private byte videoMode; // combination of M1, M2, M3 and M4 bits
        private bool videoMemoryActive; // otherwise palette memory is active
        /// <summary>
        /// Shared by port 0 reads and writes; each update masks it with VIDEO_MEM_MASK, so stepping
        /// past 0x3FFF wraps to 0x0000.
        /// </summary>
        private ushort videoMemoryAddress;
        /// <summary>
        /// Same as videoMemoryAddress for the 32 palette bytes; stepping past 31 wraps to 0.
        /// </summary>
        private byte paletteMemoryAddress;
        private const ushort VIDEO_MEM_SIZE = 0x4000;
        private const ushort VIDEO_MEM_MASK = VIDEO_MEM_SIZE - 1;
        private const ushort PALETTE_MEM_MASK = 32 - 1;
        /// <summary>
        /// With this on, a second command byte from 0xB0 to 0xBF has 64 subtracted before it is
        /// decoded.
        /// </summary>
        private bool codeRegisterFix;

        /// <summary>
        /// Register 7 low nibble; blank lines and the hidden Mode 4 column look it up in the sprite
        /// half of palette, the TMS modes in tmsNTSCPallete.
        /// </summary>
        private byte borderColor;
        /// <summary>
        /// Register 0 bit 0x20; the first 8 pixels of each Mode 4 line get the border colour and no
        /// tiles or sprites.
        /// </summary>
        private bool hideLeftMostColumn;
        /// <summary>
        /// Register 8 value used by Mode 4; scroll 0 leaves the tiles in place.
        /// </summary>
        private byte horizontalScroll;
        private byte verticalScroll;
        private byte verticalScroll_; // copied into verticalScroll when the scan reaches Y = 0
        /// <summary>
        /// lineCounter counts down once per line over the visible lines plus one; lineCounterValue
        /// is register 10 and the reload value used at each underflow and at the end of each frame.
        /// </summary>
        private byte lineCounter = 0xff, lineCounterValue = 0xff;

        /// <summary>
        /// Both are true while the matching lock bit in register 0 is clear, that is, while
        /// scrolling applies everywhere.
        /// </summary>
        private bool horizontalScrollForRow01 = true;
        private bool verticalScrollForColumns24_31 = true;
        /// <summary>
        /// Mode 4 moves every sprite 8 pixels to the left.
        /// </summary>
        private bool shiftSpritesToLeft;
        /// <summary>
        /// Sprites become 16 lines tall, and TMS sprites also 16 pixels wide.
        /// </summary>
        private bool bigSprites;
        /// <summary>
        /// Each sprite pixel covers two pixels across and two lines down.
        /// </summary>
        private bool scaleSprites;

        /// <summary>
        /// Set when two opaque sprite pixels meet on the same pixel of a line; status bit 0x20,
        /// cleared by a status read.
        /// </summary>
        private bool collisionDetected;
        /// <summary>
        /// One counter per pixel of the current line, cleared before each sprite pass; a nonzero
        /// count means a sprite already owns that pixel.
        /// </summary>
        private byte[] collisionBuffer;
        /// <summary>
        /// Per pixel of the current Mode 4 line, true where the background lets a sprite pixel
        /// show.
        /// </summary>
        private bool[] transparencyBuffer;
        /// <summary>
        /// Set when Mode 4 finds more than 8 sprites on a line; status bit 0x40, cleared by a
        /// status read.
        /// </summary>
        private bool spriteBufferOverflow;

        public Device device;
        /// <summary>
        /// Replaced by SetUpDisplay when the line count changes; device.display is pointed at each
        /// new object too.
        /// </summary>
        public Display display;

        /// <summary>
        /// -1 leaves this off; otherwise it is the line on which register 8 writes go to
        /// pendHorizontalScroll.
        /// </summary>
        private int horizontalScrollFix = -1;
        /// <summary>
        /// -1 while nothing is deferred; a value here is copied into horizontalScroll at the end of
        /// every line Run completes, and the next register 8 write resets it.
        /// </summary>
        private int pendHorizontalScroll = -1;

        /// <summary>
        /// First byte of a two-byte port 1 command, or 0xFFFF_FFFF while none waits; no byte value
        /// can equal that marker. Any port 0 access or status read drops a waiting byte, and Run
        /// raises no interrupt while one waits.
        /// </summary>
        private uint portFirstByteReceived = 0xffff_ffff;

        /// <summary>
        /// Lifts the 4-per-line limit of TMS sprites and the 8-per-line limit of Mode 4 sprites; in
        /// Mode 4 only from line ignoreSpriteLimitStart on, which is 0 unless configured.
        /// </summary>
        private bool ignoreSpriteLimit;
        private int ignoreSpriteLimitStart;

        /// <summary>
        /// Table bases derived from registers 2 to 6; the Old variants keep more low bits and feed
        /// the TMS renderers, the others feed Mode 4.
        /// </summary>
        private ushort patternNameTable;
        private ushort patternGeneratorTable;
        private ushort colourTable;
        private ushort spriteAttributeTable, spriteAttributeTableOld;
        private ushort spriteGeneratorTable, spriteGeneratorTableOld;

        private ushort patternNameTableOld;

        /// <summary>
        /// Byte the next VRAM read on port 0 returns; set by a read setup, by each VRAM write and
        /// refilled after each read.
        /// </summary>
        private byte readAheadBuffer;
        private byte[] videoMemory = new byte[VIDEO_MEM_SIZE];
        /// <summary>
        /// Raw palette bytes, read back through port 0.
        /// </summary>
        private byte[] paletteMemory = new byte[32];
        /// <summary>
        /// Colours converted from paletteMemory at each write; entries 0 to 15 serve tiles, 16 to
        /// 31 serve sprites, the border and tiles whose palette bit is set.
        /// </summary>
        private Color[] palette = new Color[32];
        /// <summary>
        /// Indexed by the 4-bit colours of the TMS modes and TMS sprites.
        /// </summary>
        public Color[] tmsNTSCPallete = new Color[16]
        {
            new Color(0x00, 0x00, 0x00, 0x00), new Color(0x00, 0x00, 0x00),
            new Color(0x21, 0xAD, 0x18), new Color(0x42, 0xD6, 0x5A),
            new Color(0x29, 0x31, 0xD6), new Color(0x5A, 0x73, 0xFF),
            new Color(0xA5, 0x31, 0x21), new Color(0x39, 0xE7, 0xF7),
            new Color(0xD6, 0x39, 0x21), new Color(0xFF, 0x73, 0x5A),
            new Color(0xDE, 0xE7, 0x29), new Color(0xD6, 0xD6, 0x7B),
            new Color(0x18, 0x7B, 0x10), new Color(0xD6, 0x31, 0xE7),
            new Color(0xCE, 0xCE, 0xCE), new Color(0xFF, 0xFF, 0xFF)
        };
        /// <summary>
        /// Indexed by the low six bits of a palette byte; also passed to each Display created here.
        /// </summary>
        public Color[] mode4Pallete = new Color[64]
        {
            new Color(0x00, 0x00, 0x00), new Color(0x55, 0x00, 0x00), new Color(0xAA, 0x00, 0x00), new Color(0xFF, 0x00, 0x00),
            new Color(0x00, 0x55, 0x00), new Color(0x55, 0x55, 0x00), new Color(0xAA, 0x55, 0x00), new Color(0xFF, 0x55, 0x00),
            new Color(0x00, 0xAA, 0x00), new Color(0x55, 0xAA, 0x00), new Color(0xAA, 0xAA, 0x00), new Color(0xFF, 0xAA, 0x00),
            new Color(0x00, 0xFF, 0x00), new Color(0x55, 0xFF, 0x00), new Color(0xAA, 0xFF, 0x00), new Color(0xFF, 0xFF, 0x00),
            new Color(0x00, 0x00, 0x55), new Color(0x55, 0x00, 0x55), new Color(0xAA, 0x00, 0x55), new Color(0xFF, 0x00, 0x55),
            new Color(0x00, 0x55, 0x55), new Color(0x55, 0x55, 0x55), new Color(0xAA, 0x55, 0x55), new Color(0xFF, 0x55, 0x55),
            new Color(0x00, 0xAA, 0x55), new Color(0x55, 0xAA, 0x55), new Color(0xAA, 0xAA, 0x55), new Color(0xFF, 0xAA, 0x55),
            new Color(0x00, 0xFF, 0x55), new Color(0x55, 0xFF, 0x55), new Color(0xAA, 0xFF, 0x55), new Color(0xFF, 0xFF, 0x55),
            new Color(0x00, 0x00, 0xAA), new Color(0x55, 0x00, 0xAA), new Color(0xAA, 0x00, 0xAA), new Color(0xFF, 0x00, 0xAA),
            new Color(0x00, 0x55, 0xAA), new Color(0x55, 0x55, 0xAA), new Color(0xAA, 0x55, 0xAA), new Color(0xFF, 0x55, 0xAA),
            new Color(0x00, 0xAA, 0xAA), new Color(0x55, 0xAA, 0xAA), new Color(0xAA, 0xAA, 0xAA), new Color(0xFF, 0xAA, 0xAA),
            new Color(0x00, 0xFF, 0xAA), new Color(0x55, 0xFF, 0xAA), new Color(0xAA, 0xFF, 0xAA), new Color(0xFF, 0xFF, 0xAA),
            new Color(0x00, 0x00, 0xFF), new Color(0x55, 0x00, 0xFF), new Color(0xAA, 0x00, 0xFF), new Color(0xFF, 0x00, 0xFF),
            new Color(0x00, 0x55, 0xFF), new Color(0x55, 0x55, 0xFF), new Color(0xAA, 0x55, 0xFF), new Color(0xFF, 0x55, 0xFF),
            new Color(0x00, 0xAA, 0xFF), new Color(0x55, 0xAA, 0xFF), new Color(0xAA, 0xAA, 0xFF), new Color(0xFF, 0xAA, 0xFF),
            new Color(0x00, 0xFF, 0xFF), new Color(0x55, 0xFF, 0xFF), new Color(0xAA, 0xFF, 0xFF), new Color(0xFF, 0xFF, 0xFF)
        };

        private const int CLOCK = 10752480;
        /// <summary>
        /// Initial Display size; the width also sizes both per-pixel line buffers.
        /// </summary>
        public int SCREEN_WIDTH = 256;
        public int SCREEN_HEIGHT = 192;
        public float SCREEN_ASPECT_RATIO = 3f / 2f;

        public const int FRAME_WIDTH = 256;
        public const int FRAME_HEIGHT = 192;
        public const int TILE_PALETTE = 0;
        /// <summary>
        /// Index where the second half of palette starts; sprites, the border colour and tiles with
        /// the palette bit read from there.
        /// </summary>
        public const int SPRITE_PALETTE = 16;

        /// <summary>
        /// Reads optional switches from the Graphics child of device.programElem, where a switch is
        /// on when DOM.HasAttribute finds its attribute and the numeric ones keep their defaults
        /// (0, or -1 for horizontalScrollFix) when absent. It then builds a 256x192 Display,
        /// installs it as device.display and sizes the line buffers to the screen width.
        /// </summary>
        public SMS_VDP(Device device)
        {
            this.device = device;

            var emuNode = DOM.GetChild(device.programElem, "Graphics");
            if (emuNode != null)
            {
                // pal stays false when the attribute is absent or there is no Graphics node.
                if (DOM.HasAttribute(emuNode, "pal"))
                    pal = true;
                vdpVersion2 = DOM.HasAttribute(emuNode, "vdpVersion2");
                ignoreSpriteLimit = DOM.HasAttribute(emuNode, "ignoreSpriteLimit");
                skipFrames = DOM.HasAttribute(emuNode, "skipFrames");
                statusFix = DOM.HasAttribute(emuNode, "statusFix");
                irqStatusFix = DOM.HasAttribute(emuNode, "irqStatusFix");
                if (DOM.HasAttribute(emuNode, "ignoreSpriteLimitStart"))
                    ignoreSpriteLimitStart = DOM.GetAttributeInt(emuNode, "ignoreSpriteLimitStart");
                safeIRQ = DOM.HasAttribute(emuNode, "safeIRQ");
                simpleIRQ = DOM.HasAttribute(emuNode, "simpleIRQ");
                vCounterFix = DOM.HasAttribute(emuNode, "vCounterFix");
                if (DOM.HasAttribute(emuNode, "vCounterFixAt"))
                    vCounterFixAt = DOM.GetAttributeInt(emuNode, "vCounterFixAt");
                codeRegisterFix = DOM.HasAttribute(emuNode, "codeRegisterFix");
                if (DOM.HasAttribute(emuNode, "horizontalScrollFix"))
                    horizontalScrollFix = DOM.GetAttributeInt(emuNode, "horizontalScrollFix");
            }

            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, mode4Pallete, SCREEN_ASPECT_RATIO, false);
            device.display = display;

            collisionBuffer = new byte[SCREEN_WIDTH];
            transparencyBuffer = new bool[SCREEN_WIDTH];
        }

        /// <summary>
        /// Port 0 returns data from the current address, port 1 returns and clears the status; any
        /// other port returns 0. Both reads drop a waiting first command byte.
        /// </summary>
        public byte Port_Reading(int port)
        {
            switch (port)
            {
                case 0x00:
                    {
                        // The next port 1 write therefore starts a fresh command.
                        portFirstByteReceived = 0xffff_ffff;

                        {
                            if (videoMemoryActive)
                            {
                                // VRAM reads lag one byte: the prefetched value is returned, then
                                // the byte at the current address is fetched for the next read.
                                // After a read setup at 0x1234 the buffer holds [0x1234] and the
                                // address is 0x1235; this read returns [0x1234] and fetches
                                // [0x1235].
                                var rtn = readAheadBuffer;
                                readAheadBuffer = videoMemory[videoMemoryAddress];
                                videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                                return rtn;
                            }
                            else
                            {
                                // Palette reads have no buffer and return the stored raw byte.
                                var rtn = paletteMemory[paletteMemoryAddress];
                                paletteMemoryAddress = (byte)((paletteMemoryAddress + 1) & PALETTE_MEM_MASK);
                                return rtn;
                            }
                        }
                    }

                case 0x01:
                    {
                        portFirstByteReceived = 0xffff_ffff;

                        // statusFix sets the unused low bits of the status
                        var rtn = (byte)(statusFix ? 0x1f : 0);
                        // The collision, overflow and frame flags fill bits 0x20, 0x40 and 0x80.
                        rtn |= BitLogic.SetBit(0x20, collisionDetected);
                        rtn |= BitLogic.SetBit(0x40, spriteBufferOverflow);
                        rtn |= BitLogic.SetBit(0x80, enabledIRQ);
                        // Reading clears both sprite flags and both pending interrupts; Run keeps
                        // offering an interrupt until this read or a disabling register write.
                        collisionDetected = false;
                        spriteBufferOverflow = false;
                        if (!irqStatusFix)
                            enabledIRQ = false;

                        pendIRQ = false;
                        pendLineIRQ = false;
                        return rtn;
                    }
            }

            return 0;
        }

        /// <summary>
        /// Port 0 writes data at the current address; port 1 collects two-byte commands and decodes
        /// them when the second byte arrives. Other ports are ignored.
        /// </summary>
        public void Port_Writing(int port, byte val)
        {
            switch (port)
            {
                case 0x00:
                    {
                        portFirstByteReceived = 0xffff_ffff;

                        if (videoMemoryActive)
                        {
                            // The read buffer takes the written byte, so a read right after a
                            // write returns that byte, not the one at the new address.
                            videoMemory[videoMemoryAddress] = val;
                            readAheadBuffer = val;
                            videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                        }
                        else
                        {
                            // The raw byte is kept for reads and its colour is cached in palette
                            // for rendering; only the low six bits select the colour.
                            paletteMemory[paletteMemoryAddress] = val;
                            palette[paletteMemoryAddress] = mode4Pallete[val & 0b111111];
                            paletteMemoryAddress = (byte)((paletteMemoryAddress + 1) & PALETTE_MEM_MASK);
                        }
                        return;
                    }
                case 0x01:
                    {
                        // A first byte is waiting, so val is the command byte.
                        if (portFirstByteReceived != 0xffff_ffff)
                        {
                            // dataLo is the first byte: register data or the low address byte.
                            var dataLo = (byte)portFirstByteReceived;
                            portFirstByteReceived = 0xffff_ffff;

                            // codeRegisterFix turns a 1011 code into a register write
                            if (codeRegisterFix && ((val & 0b1111_0000) == 0b1011_0000))
                                val -= 64;

                            // Codes 0x80 to 0xBF write register val & 0x0F with dataLo, codes 0xC0
                            // to 0xFF aim at palette memory, codes below 0x80 aim at video memory.
                            // With codeRegisterFix, 0xB5 has become 0x75 by here and takes the
                            // video address branch with bit 6 set.
                            if (BitLogic.IsSet(0b1000_0000, val))
                            {
                                if (!BitLogic.IsSet(0b0100_0000, val))
                                {
                                    // Only the low four bits pick the register; registers above 10
                                    // are ignored.
                                    switch (val & 0x0f)
                                    {
                                        default:
                                            break;

                                        case 0x00:
                                            // Register 0: both scroll-lock bits are stored
                                            // inverted, so a set bit turns scrolling off in that
                                            // area.
                                            verticalScrollForColumns24_31 = !BitLogic.IsSet(0x80, dataLo);
                                            horizontalScrollForRow01 = !BitLogic.IsSet(0x40, dataLo);
                                            hideLeftMostColumn = BitLogic.IsSet(0x20, dataLo);
                                            generateLineIRQ = BitLogic.IsSet(0x10, dataLo);
                                            if (!generateLineIRQ)
                                                pendLineIRQ = false;
                                            shiftSpritesToLeft = BitLogic.IsSet(8, dataLo);
                                            // Register 0 bits 0x04 and 0x02 become videoMode bits
                                            // 8 and 2; the rest of videoMode is kept.
                                            videoMode = (byte)BitLogic.SetBit(8, BitLogic.IsSet(0x04, dataLo), videoMode);
                                            videoMode = (byte)BitLogic.SetBit(2, BitLogic.IsSet(0x02, dataLo), videoMode);
                                            if (BitLogic.IsSet(0x01, dataLo))
                                                Console.WriteLine("Monochrome mode not supported");
                                            break;

                                        case 0x01:
                                            // Register 1: bits 0x10 and 0x08 become videoMode bits
                                            // 1 and 4. Register 0 at 0x06 together with register 1
                                            // bit 0x10 gives 8 + 2 + 1 = 11, the 224-line mode.
                                            displayActive = BitLogic.IsSet(0x40, dataLo);
                                            generateIRQ = BitLogic.IsSet(0x20, dataLo);
                                            if (!generateIRQ)
                                                pendIRQ = false;
                                            videoMode = (byte)BitLogic.SetBit(1, BitLogic.IsSet(0x10, dataLo), videoMode);
                                            videoMode = (byte)BitLogic.SetBit(4, BitLogic.IsSet(0x08, dataLo), videoMode);
                                            bigSprites = BitLogic.IsSet(0x02, dataLo);
                                            scaleSprites = BitLogic.IsSet(0x01, dataLo);
                                            break;

                                        case 0x02:
                                            // Register 2: Mode 4 uses bits 3 to 1 in 1 KB steps
                                            // (0xFF gives 0x3800), the TMS modes bits 3 to 0 (0xFF
                                            // gives 0x3C00).
                                            patternNameTable = (ushort)((dataLo & 0b1110) << 10);
                                            patternNameTableOld = (ushort)((dataLo & 0b1111) << 10);
                                            break;

                                        case 0x03:
                                            // Register 3: 64-byte steps, so 0xFF gives 0x3FC0.
                                            colourTable = (ushort)(dataLo << 6);
                                            break;

                                        case 0x04:
                                            // Register 4: only bits 2 to 0 count, in 2 KB steps,
                                            // so 0x07 gives 0x3800.
                                            patternGeneratorTable = (ushort)((dataLo & 0b0111) << 11);
                                            break;

                                        case 0x05:
                                            // Register 5: Mode 4 drops bit 0 (0x7F gives 0x3F00),
                                            // the TMS copy keeps it (0x7F gives 0x3F80).
                                            spriteAttributeTable = (ushort)((dataLo & 0b_0111_1110) << 7);
                                            spriteAttributeTableOld = (ushort)((dataLo & 0b_0111_1111) << 7);
                                            break;

                                        case 0x06:
                                            // Register 6: Mode 4 uses only bit 2, choosing 0x0000
                                            // or 0x2000; the TMS copy keeps bits 2 to 0 in 2 KB
                                            // steps.
                                            spriteGeneratorTable = (ushort)((dataLo & 0b100) << 11);
                                            spriteGeneratorTableOld = (ushort)((dataLo & 0b111) << 11);
                                            break;

                                        case 0x07:
                                            borderColor = (byte)(dataLo & 0b0000_1111);
                                            break;

                                        case 0x08:
                                            // with horizontalScrollFix a write on that line is applied at the next line
                                            pendHorizontalScroll = -1;
                                            if (horizontalScrollFix != -1 && verticalPos == horizontalScrollFix)
                                                pendHorizontalScroll = dataLo;
                                            else
                                                horizontalScroll = dataLo;
                                            break;

                                        case 0x09:
                                            verticalScroll_ = dataLo;
                                            break;

                                        case 0x0a:
                                            // Register 10 only sets the reload value; lineCounter
                                            // takes it at its next underflow or at the end of the
                                            // frame.
                                            lineCounterValue = dataLo;
                                            break;
                                    }
                                }
                                else
                                {
                                    // The palette has 32 entries, so only the low five bits of the
                                    // first byte count.
                                    paletteMemoryAddress = (byte)(dataLo & PALETTE_MEM_MASK);
                                    videoMemoryActive = false;
                                }
                            }
                            else
                            {
                                // The address is the low six bits of the command byte over dataLo:
                                // 0x34 then 0x52 gives 0x1234. Addition binds before &, so the
                                // mask applies to the sum.
                                videoMemoryAddress = (ushort)(((val & 0b111111) << 8) + dataLo & VIDEO_MEM_MASK);
                                videoMemoryActive = true;
                                // A command byte with bit 6 clear, such as 0x12 after 0x34, is a
                                // read setup: the byte at 0x1234 is prefetched and the address
                                // moves to 0x1235. With bit 6 set, as 0x52, the next port 0 write
                                // lands at 0x1234.
                                if (!BitLogic.IsSet(0x40, val))
                                {
                                    readAheadBuffer = videoMemory[videoMemoryAddress];
                                    videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & VIDEO_MEM_MASK);
                                }
                            }
                        }
                        else
                        {
                            // the second vdp version already takes the low address byte from the first write
                            if (vdpVersion2)
                            {
                                // With the address at 0x1234, a first byte of 0x80 gives 0x1280;
                                // the high six bits wait for the second byte.
                                videoMemoryAddress = (ushort)(((videoMemoryAddress & 0b11_1111_0000_0000) + val) & VIDEO_MEM_MASK);
                            }

                            // The command completes at the next port 1 write unless a port 0
                            // access or a status read cancels it first.
                            portFirstByteReceived = val;
                        }
                        return;
                    }
            }
        }

        /// <summary>
        /// Folds verticalPos into the 8-bit value the CPU reads: lines count up unchanged to a jump
        /// point, then jump back; the point and size of the jump depend on PAL and on the 224-line
        /// mode.
        /// </summary>
        public byte V_Counter()
        {
            var mode = videoMode;

            if (mode == 11)
            {
                if (pal)
                {
                    if (verticalPos <= 258)
                    {
                        // 224-line PAL: 255 reads as 255, 256 to 258 as 0 to 2, and 259 as 203.
                        return (verticalPos <= 255 ? (byte)verticalPos : (byte)(verticalPos - 256));
                    }
                    else
                    {
                        return ((byte)(verticalPos - 56));
                    }
                }
                else
                {
                    // 224-line NTSC: 234 reads as 234 and 235 as 229.
                    return (verticalPos <= 234 ? (byte)verticalPos : (byte)(verticalPos - 6));
                }
            }
            else
            {
                if (pal)
                {
                    if (verticalPos <= 242)
                    {
                        return ((vCounterFix && verticalPos >= 1 ? (byte)(verticalPos - 1) : (byte)verticalPos));
                    }
                    else
                        return (byte)(verticalPos - 56);
                }
                else
                {
                    if (vCounterFix)
                    {
                        if (verticalPos >= 144)
                        {
                            if (vCounterFixAt == 0 || verticalPos < vCounterFixAt)
                                return ((byte)(verticalPos - 8));
                        }
                        var rtn = (verticalPos <= 218 ? verticalPos : verticalPos - 6);
                        return (byte)rtn;
                    }
                    // Normal NTSC mapping: 218 reads as 218, 219 as 213 and the last line, 261, as
                    // 255.
                    return (verticalPos <= 218 ? (byte)verticalPos : (byte)(verticalPos-6));
                }
            }
        }

        /// <summary>
        /// Builds the 8-bit horizontal counter. Positions 0 to 278 read as half their value, so 200
        /// reads as 100; from 279 on the value is computed from the distance to the end of the line
        /// (342 - horizontalPos) and cut to a byte.
        /// </summary>
        public byte H_Counter()
        {
            // With a light gun attached the gun's position is reported instead of the beam's.
            if (device.controller.type == Controller.Type.LIGHTGUN)
                return (byte)(lgHorizontalPos == -1 ? 0 : lgHorizontalPos / 2);

            // Two values of the horizontal position make up one step of the counter
            if (horizontalPos < HORIZONTAL_HORIZONTAL_SYNC)
                return (byte)(horizontalPos / 2);
            else if (horizontalPos < HORIZONTAL_LEFT_BLANKING)
                return (byte)(139 + ((HORIZONTAL_LINE - horizontalPos) * 4));
            else 
                return (byte)(237 + ((HORIZONTAL_LINE - horizontalPos) / 2));
        }

        public void Update()
        {
            
        }

        /// <summary>
        /// Matches the display height to the mode: 224 lines for videoMode 11, 192 otherwise. A new
        /// Display is built and installed in device only when the height differs; otherwise nothing
        /// changes.
        /// </summary>
        private void SetUpDisplay()
        {
            
            if (videoMode == 11 && display.height != VERTICAL_VISIBLE_END_224)
            {
                display = new Display(SCREEN_WIDTH, VERTICAL_VISIBLE_END_224, mode4Pallete, SCREEN_ASPECT_RATIO, false);
                device.display = display;
                return;
            }

            if (videoMode != 11 && display.height != VERTICAL_VISIBLE_END_192)
            {
                display = new Display(SCREEN_WIDTH, VERTICAL_VISIBLE_END_192, mode4Pallete, SCREEN_ASPECT_RATIO, false);
                device.display = display;
                return;
            }
        }

        /// <summary>
        /// Advances the beam by half of cycles, carrying an odd cycle in updateCycle: with the
        /// carry clear, 7 cycles move 3 positions and set it, then 5 cycles move (5 + 1) / 2 = 3
        /// and clear it, 6 positions for 12 cycles. Each full 342 positions completes a line, drawn
        /// at that moment with the registers as they are then; afterwards any due interrupt is
        /// offered to the CPU.
        /// </summary>
        public void Run(int cycles)
        {
            var remaining = (cycles + (updateCycle ? 1 : 0)) / 2;
            updateCycle = ((cycles & 1) == (updateCycle ? 1 : 0)) ? false : true;
            horizontalPos += remaining;

            // A large cycles value can finish several lines in one call; each pass handles one.
            while (horizontalPos >= HORIZONTAL_LINE)
            {
                horizontalPos -= HORIZONTAL_LINE;

                if ((videoMode != 11 && verticalPos <= 192) || (videoMode == 11 && verticalPos <= VERTICAL_VISIBLE_END_224))
                {
                    lineCounter--;
                    if (lineCounter == 0xff)
                    {
                        lineCounter = lineCounterValue;
                        if (generateLineIRQ)
                            pendLineIRQ = true;
                    }
                }

                if ((videoMode != 11 && verticalPos < VERTICAL_VISIBLE_END_192) || (videoMode == 11 && verticalPos < VERTICAL_VISIBLE_END_224))
                {
                    if (verticalPos == VERTICAL_VISIBLE_START)
                        SetUpDisplay();
                    
                    // Outside mode 11 the latched scroll is reduced modulo 224, so 230 becomes 6,
                    // matching the 224-row wrap in ScanLine_DrawMode4.
                    if (verticalPos == VERTICAL_VISIBLE_START)
                    {
                        if (videoMode == 11)
                            verticalScroll = verticalScroll_;
                        else
                            verticalScroll = (byte)(verticalScroll_ % VERTICAL_VISIBLE_END_224);
                    }
                    
                    if (verticalPos < display.height)
                    {
                        if (displayActive)
                        {
                            // TMS modes draw background then sprites; Mode 4 draws both layers in
                            // ScanLine_DrawMode4; any other videoMode only logs a message and
                            // leaves the line's pixels as they were.
                            switch (videoMode)
                            {
                                default:
                                    {
                                        Console.WriteLine("Not supported: video mode " + videoMode.ToString());
                                        break;
                                    }

                                case 0x00: // Graphics 1
                                    {
                                        ScanLine_DrawGraphics1(verticalPos);
                                        ScanLine_DrawSprites(verticalPos);
                                        break;
                                    }

                                case 0x02: // Graphics 2
                                    {
                                        ScanLine_DrawGraphics2(verticalPos);
                                        ScanLine_DrawSprites(verticalPos);
                                        break;
                                    }

                                case 8: // Mode 4
                                case 10:
                                case 12:
                                case 14:
                                    {
                                        ScanLine_DrawMode4(verticalPos);
                                        break;
                                    }

                                case 11: // Mode 4 with 224 lines
                                    {
                                        ScanLine_DrawMode4(verticalPos);
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            ScanLine_Clear(verticalPos);
                        }
                    }

                    display.surfacePos = verticalPos * display.width;
                }
                else if ((videoMode != 11 && verticalPos == VERTICAL_VISIBLE_END_192 + 1) ||
                        (videoMode == 11 && verticalPos == 225)) // Interrupt - after Active Display + Bottom Border
                {
                    // The frame flag is set whether or not frame interrupts are enabled, so status
                    // bit 0x80 and simpleIRQ see it either way.
                    enabledIRQ = true;
                    if (generateIRQ)
                        pendIRQ = true;

                    // skipFrames only presents every second frame
                    if (!skipFrames)
                    {
                        // Without skipFrames, display.Reset runs here once per frame, and on a
                        // Sega_MasterSystem both trackball counters are zeroed at the same point.
                        display.Reset();
                        if (device is Sega_MasterSystem)
                        {
                            ((Sega_MasterSystem)device).trackball1Counter = 0;
                            ((Sega_MasterSystem)device).trackball2Counter = 0;
                        }
                    }
                    else
                    {
                        // The first frame end only sets skipFrame; the next calls display.Reset
                        // and clears it.
                        if (skipFrame)
                        {
                            display.Reset();
                            skipFrame = false;
                        }
                        else
                            skipFrame = true;
                    }
                }
                else if (verticalPos == (pal ? VERTICAL_LINES_PAL : VERTICAL_LINES) - 1)
                {
                    // Last line of the frame: -1 becomes 0 at the increment below, the line
                    // counter restarts from lineCounterValue, and with irqStatusFix the frame flag
                    // is cleared here.
                    verticalPos = -1;
                    lineCounter = lineCounterValue;
                    if (irqStatusFix)
                        enabledIRQ = false;
                }

                // A deferred register 8 value is copied at the end of every line for as long as it
                // stays set.
                if (pendHorizontalScroll != -1)
                {
                    horizontalScroll = (byte)pendHorizontalScroll;
                }

                verticalPos++;
            }

            // While a first port 1 byte waits, no interrupt is raised. The pending flags are not
            // cleared here, so a request the CPU cannot take now is offered again on the next
            // call.
            if (portFirstByteReceived == 0xffff_ffff && (pendIRQ || pendLineIRQ || (simpleIRQ && enabledIRQ)))
            {
                // If the CPU reports the state as unavailable, the request simply waits for a
                // later call.
                if (device.cpu.IsStateAvailable(CPU_STATE_IRQ))
                {
                    if (safeIRQ)
                    {
                        // With safeIRQ the interrupt is raised on the second qualifying call, then
                        // the count starts again.
                        pendIrqCounter++;
                        if (pendIrqCounter >= 2)
                        {
                            device.cpu.ChangeState(CPU_STATE_IRQ);
                            pendIrqCounter = 0;
                        }
                    }
                    else
                    {
                        device.cpu.ChangeState(CPU_STATE_IRQ);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the whole line with entry 16 + borderColor of palette; Run uses it for visible
        /// lines while the display is off, in every mode.
        /// </summary>
        private void ScanLine_Clear(int scanLine)
        {
            var surfPos = scanLine * display.width;
            var color = palette[borderColor + SPRITE_PALETTE];

            for (var dX = 0; dX < display.width; dX++)
                display.activeSurface[surfPos + dX] = color;
        }

        #region TMS 9918 Graphics Mode 1
        private void ScanLine_DrawGraphics1(int scanLine)
        {
            int dY = scanLine;
            int surfPos = dY * display.width;

            // Setup Pattern Name-, Pattern Generator- and colour Table
            ushort ptrPatternNameTable = (ushort)(patternNameTableOld + ((dY / 8) * 0x20));

            // Loop all pattern name table entries
            for (int dX = 0; dX < 32; dX++)
            {
                var ntIndex = videoMemory[ptrPatternNameTable++];
                ushort ptrPatternGeneratorTable = (ushort)(patternGeneratorTable + ntIndex * 8);
                ushort ptrColourTable = (ushort)(colourTable + (ntIndex / 8));

                // Pattern byte for this pixel row; bit 7 is the leftmost pixel.
                var pgByte = videoMemory[ptrPatternGeneratorTable + (dY % 8)];
                var ctByte = videoMemory[ptrColourTable];

                // 32 chars/line, 8 pixels per char => 256 pixels per line
                for (int j = 0; j < 8; j++)
                {
                    // Set bits take the colour byte's high nibble, clear bits its low nibble, and
                    // colour 0 falls back to the border colour.
                    int color = ((pgByte >> (7 - j)) & 1) == 0 ? ctByte & 0xF : ctByte >> 4;
                    if (color == 0) color = borderColor;
                    display.activeSurface[surfPos++] = tmsNTSCPallete[color];
                }
            }
        }
        #endregion

        #region TMS 9918 Graphics Mode 2
        /// <summary>
        /// Like Graphics 1, but the screen is split into thirds of 64 lines that can use separate
        /// blocks of 256 definitions, and the colour table holds one byte per pattern row instead
        /// of per group of names.
        /// </summary>
        private void ScanLine_DrawGraphics2(int scanLine)
        {
            int dY = scanLine;
            int surfPos = dY * display.width;

            // Setup Pattern Name-, Pattern Generator- and colour Table
            
            ushort ptrPatternNameTable = (ushort)(patternNameTableOld + ((dY / 8) * 0x20));

            // Loop all pattern name table entries
            for (int dX = 0; dX < 32; dX++)
            {
                // ntValue gains 256 for the middle third when bit 11 of patternGeneratorTable is
                // set, or 512 for the bottom third when bit 12 is set.
                int ntValue = videoMemory[ptrPatternNameTable++];

                // the middle and bottom thirds of the screen use the 2nd and 3rd set of 256 definitions
                if (dY >= 128)
                {
                    if(((patternGeneratorTable >> 12) & 1) == 1) 
                        ntValue += 512; 
                }
                else
                {
                    if (dY >= 64)
                        if (((patternGeneratorTable >> 11) & 1) == 1)
                            ntValue += 256;
                }

                ushort ptrPatternGeneratorTable = (ushort)((patternGeneratorTable & 0b0010000000000000) + ntValue * 8);

                ushort ptrColourTable = (ushort)((colourTable & 0b0010000000000000) + ntValue * 8);

                byte pgByte = videoMemory[ptrPatternGeneratorTable + (dY % 8)];
                // The colour byte comes from the same offset in the colour table, giving two
                // colours per pattern row.
                byte ctByte = videoMemory[ptrColourTable + (dY % 8)];

                // 32 chars/line, 8 pixels per char => 256 pixels per line
                for (int j = 0; j < 8; j++)
                {
                    int color = ((pgByte >> (7 - j)) & 1) == 0 ? ctByte & 0xF : ctByte >> 4;
                    if (color == 0) color = borderColor;
                    display.activeSurface[surfPos++] = tmsNTSCPallete[color];
                }
            }
        }
        #endregion

        /// <summary>
        /// Draws TMS sprites for one line from 4-byte entries (Y, X, pattern, colour) at
        /// spriteAttributeTableOld, up to 32 of them. Where pixels overlap, the lower-numbered
        /// sprite wins because collisionBuffer turns later ones away, and each overlap sets
        /// collisionDetected.
        /// </summary>
        private void ScanLine_DrawSprites(int scanLine)
        {
            Array.Clear(collisionBuffer, 0, collisionBuffer.Length);

            var dY = scanLine;
            var surfPos = dY * display.width;
            var spritesOnLine = 0;
            ushort ptrSpriteAttributes = spriteAttributeTableOld;
            for (var nSprite = 0; nSprite < 32; nSprite++)
            {
                // A stored Y below 0xD0 is one above the first line drawn; values above 0xD0
                // become negative, so 0xF0 gives 240 - 255 = -15 and the sprite starts above the
                // screen.
                int sposy = videoMemory[ptrSpriteAttributes++];

                if (sposy == 0xD0)
                {
                    // 0xD0 ends the sprite list
                    break;
                }
                else if (sposy > 0xD0)
                {
                    sposy -= 0xff;
                }
                else
                {
                    sposy++;
                }

                // A sprite covers 8 lines, 16 with bigSprites, twice that when scaleSprites;
                // outside that range the three remaining bytes of the entry are skipped.
                if (dY < sposy || (scanLine >= sposy + ((8 + (bigSprites ? 8 : 0)) * (scaleSprites ? 2 : 1))))
                {
                    ptrSpriteAttributes += 3;
                }
                else
                {
                    int sposx = videoMemory[ptrSpriteAttributes++];
                    int spattern = videoMemory[ptrSpriteAttributes++];
                    int scolor = videoMemory[ptrSpriteAttributes++];

                    // Bit 7 of the colour byte moves the sprite 32 pixels left; the low nibble is
                    // the colour, with 0 transparent.
                    if ((scolor & 0b1000_0000) == 0b1000_0000)
                        sposx -= 32;
                    scolor &= 0x0F;

                    // Counted before the colour check, so a transparent sprite still takes one of
                    // the four drawn places on the line.
                    spritesOnLine++;

                    if (scolor != 0)
                    {
                        // only 4 sprites per line are drawn
                        if ((spritesOnLine < 5) || ignoreSpriteLimit)
                        {
                            if (!bigSprites)
                            {
                                if (!scaleSprites)
                                {
                                    // 8x8: 8 bytes per pattern, one per row, row = line - sposy.
                                    ushort ptrSpritePattern = (ushort)(spriteGeneratorTableOld + spattern * 8 + (dY - sposy));
                                    byte spatternbyte = videoMemory[ptrSpritePattern];

                                    for (var dX = 0; dX < 8; dX++)
                                    {
                                        // Pixels off either side are clipped one by one.
                                        if (sposx + dX < 0 || sposx + dX >= display.width)
                                            continue;

                                        if (((spatternbyte >> (7 - dX)) & 1) == 1)
                                        {
                                            // The first sprite to reach a pixel draws it; later
                                            // ones only count and flag a collision.
                                            if (collisionBuffer[sposx + dX] == 0)
                                            {
                                                display.activeSurface[surfPos + sposx + dX] = tmsNTSCPallete[scolor];
                                                collisionBuffer[sposx + dX]++;
                                            }
                                            else
                                            {
                                                collisionBuffer[sposx + dX]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Scaled 8x8: each pattern row covers two lines and each bit
                                    // two pixels, each pixel clipped and owned on its own.
                                    ushort ptrSpritePattern = (ushort)(spriteGeneratorTableOld + spattern * 8 + ((dY - sposy) / 2));
                                    byte spatternbyte = videoMemory[ptrSpritePattern];

                                    for (var dX = 0; dX < 8; dX++)
                                    {
                                        if (((spatternbyte >> (7 - dX)) & 1) == 1)
                                        {
                                            if (sposx + (2 * dX) >= 0 && sposx + (2 * dX) < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * dX)] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * dX)] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * dX)]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * dX)]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            if (sposx + (2 * dX) + 1 >= 0 && sposx + (2 * dX) + 1 < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * dX) + 1] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * dX) + 1] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * dX) + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * dX) + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (!scaleSprites)
                                {
                                    ushort ptrSpritePattern = (ushort)(spriteGeneratorTableOld + (spattern & 0b_1111_1100) * 8 + (dY - sposy));
                                    byte spatternbyte = videoMemory[ptrSpritePattern];
                                    byte spatternbyte2 = videoMemory[ptrSpritePattern + 16];

                                    for (var dX = 0; dX < 8; dX++)
                                    {
                                        if (((spatternbyte >> (7 - dX)) & 1) == 1)
                                        {
                                            if (sposx + dX >= 0 && sposx + dX < display.width)
                                            {
                                                if (collisionBuffer[sposx + dX] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + dX] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + dX]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + dX]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                        if (((spatternbyte2 >> (7 - dX)) & 1) == 1)
                                        {
                                            // right half of the 16 pixel wide sprite
                                            if (sposx + dX + 8 >= 0 && sposx + dX + 8 < display.width)
                                            {
                                                if (collisionBuffer[sposx + dX + 8] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (dX + 8)] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + dX + 8]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + dX + 8]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Scaled 16x16: the halved row as above and every bit doubled,
                                    // so the sprite spans 32 pixels with the right half starting
                                    // at x + 16.
                                    ushort ptrSpritePattern = (ushort)(spriteGeneratorTableOld + (spattern & 0b_1111_1100) * 8 + ((dY - sposy) / 2));
                                    byte spatternbyte = videoMemory[ptrSpritePattern];
                                    byte spatternbyte2 = videoMemory[ptrSpritePattern + 16];

                                    for (var dX = 0; dX < 8; dX++)
                                    {
                                        if (((spatternbyte >> (7 - dX)) & 1) == 1)
                                        {
                                            if (sposx + (2 * dX) >= 0 && sposx + (2 * dX) < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * dX)] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * dX)] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * dX)]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * dX)]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            if (sposx + (2 * dX) + 1 >= 0 && sposx + (2 * dX) + 1 < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * dX) + 1] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * dX) + 1] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * dX) + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * dX) + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                        if (((spatternbyte2 >> (7 - dX)) & 1) == 1)
                                        {
                                            if (sposx + (2 * (dX + 8)) >= 0 && sposx + (2 * (dX + 8)) < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * (dX + 8))] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * (dX + 8))] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * (dX + 8))]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * (dX + 8))]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            if (sposx + (2 * (dX + 8)) + 1 >= 0 && sposx + (2 * (dX + 8)) + 1 < display.width)
                                            {
                                                if (collisionBuffer[sposx + (2 * (dX + 8)) + 1] == 0)
                                                {
                                                    display.activeSurface[surfPos + sposx + (2 * (dX + 8)) + 1] = tmsNTSCPallete[scolor];
                                                    collisionBuffer[sposx + (2 * (dX + 8)) + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sposx + (2 * (dX + 8)) + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
            }

        }

        #region SMS Graphics Mode 4
        /// <summary>
        /// Draws one Mode 4 line: first the background tiles, marking in transparencyBuffer where
        /// sprites may show, then up to 64 sprites on top. stopPixel keeps both layers out of the
        /// first 8 pixels while the left column is hidden.
        /// </summary>
        private void ScanLine_DrawMode4(int scanLine)
        {
            int dY = scanLine;
            int surfPos = dY * display.width;
            int stopPixel = hideLeftMostColumn ? 8 : 0;

            int rightmostPixel = display.width;

            // the masked left column is filled with the border colour
            if (hideLeftMostColumn)
            {
                var borderColor = palette[this.borderColor + SPRITE_PALETTE];
                for (int dX = 0; dX < 8; dX++)
                    display.activeSurface[surfPos + dX] = borderColor;
            }

            #region Bg/Ta Layer
            // Pixels the background loop does not reach, such as the hidden left column, stay
            // false here.
            Array.Clear(transparencyBuffer, 0, transparencyBuffer.Length);
            // 33 tiles cover the 256 pixels plus the partly shown tile left over by a fine scroll.
            for (var nTile = 0; nTile < 33; nTile++)
            {
                var dX = nTile * 8;
                var hsCalc = 0;

                if (horizontalScroll > 0)
                {
                    // the top two rows can be kept from scrolling horizontally
                    if (horizontalScrollForRow01 || scanLine >= 16)
                    {
                        // The fine scroll shifts the tile start left by (256 - scroll) % 8 and the
                        // coarse scroll skips (256 - scroll) / 8 name columns. With scroll 3: 253
                        // gives fine 5 and coarse 31, so tile 0 draws name column 31 from x = -5
                        // and name column 0 starts at x = 3.
                        dX = dX - ((256 - horizontalScroll) % 8);
                        hsCalc = (256 - horizontalScroll) / 8;
                    }
                }

                // the columns 24 to 31 can be kept from scrolling vertically
                int vScroll = (!verticalScrollForColumns24_31 && nTile >= 24) ? 0 : verticalScroll;
                // The row in the name table wraps at 224 lines, or at 256 in mode 11.
                int row = dY + vScroll;
                if (videoMode == 11)
                {
                    if (row >= 256)
                        row -= 256;
                }
                else if (row >= VERTICAL_VISIBLE_END_224)
                {
                    row -= VERTICAL_VISIBLE_END_224;
                }

                // Entries are 2 bytes, 64 bytes per row of 32, and the column wraps within its row
                // through % 64. In mode 11 the base is (patternNameTable & 0x3000) | 0x0700, so
                // 0x3800 gives 0x3700.
                int ptrNameTable = (int)((videoMode == 11 ? patternNameTable & 0b011000000000000 | 0b00000011100000000 : patternNameTable) + ((row / 8) * 64) + (((nTile * 2) + (hsCalc * 2)) % 64));

                // The entry is stored low byte first.
                int attribute = videoMemory[ptrNameTable] + (videoMemory[ptrNameTable + 1] * 0x100);
                bool priority = 0b_0001_0000_0000_0000 == (attribute & 0b_0001_0000_0000_0000); // Bit 12 - Priority flag
                int palette =   0b_0000_1000_0000_0000 == (attribute & 0b_0000_1000_0000_0000) ? SPRITE_PALETTE : 0; // Bit 11 - Palette
                bool vFlip =    0b_0000_0100_0000_0000 == (attribute & 0b_0000_0100_0000_0000); // Bit 10 - Vertical flip
                bool hFlip =    0b_0000_0010_0000_0000 == (attribute & 0b_0000_0010_0000_0000); // Bit  9 - Horizontal flip
                // Bits 0-8 - Pattern index
                var tilebase = (ushort)(((attribute & 0b01_1111_1111) * 32) + ((vFlip ? 7 - (row % 8) : row % 8) * 4));
                // Each tile takes 32 bytes, 4 bitplane bytes per pixel row; vertical flip reads
                // row 7 - row % 8 instead.
                var planeB0 = videoMemory[tilebase];
                var planeB1 = videoMemory[tilebase + 1];
                var planeB2 = videoMemory[tilebase + 2];
                var planeB3 = videoMemory[tilebase + 3];

                for (var nColumn = 0; nColumn < 8; nColumn++)
                {
                    if (dX >= stopPixel && dX < rightmostPixel)
                    {
                        // Horizontal flip takes the bits from the low end of each plane byte.
                        var dotMask = 1 << (hFlip ? nColumn : 7 - nColumn);
                        var paletteAddress = palette;

                        // Pattern bits
                        if ((planeB0 & dotMask) != 0)
                            paletteAddress += 1;
                        if ((planeB1 & dotMask) != 0)
                            paletteAddress += 2;
                        if ((planeB2 & dotMask) != 0)
                            paletteAddress += 4;
                        if ((planeB3 & dotMask) != 0)
                            paletteAddress += 8;

                        // Planes 0 to 3 give bits 1, 2, 4 and 8 of the colour; with planes 0 and 2
                        // set the pixel uses palette[5], or palette[21] when the palette bit is
                        // set.
                        display.activeSurface[surfPos + dX] = this.palette[paletteAddress];

                        // sprites may cover pixels without priority or with the palette's first entry
                        if (!priority || paletteAddress == palette)
                            transparencyBuffer[dX] = true;
                    }
                    // dX moves on for clipped pixels too, keeping the following pixels in place.
                    dX++;
                }
            }
            #endregion

            #region Sprite Layer
            {
                int sprite;

                sprite = 0;
                var surfPos2 = surfPos;
                // Mode 4 attribute layout: 64 Y bytes at the table start, then X and tile pairs
                // from offset 128.
                var spriteAttributeTablePos = spriteAttributeTable;
                int spritesOnLine = 0;

                Array.Clear(collisionBuffer, 0, collisionBuffer.Length);

                while(sprite < 64)
                {
                    int sposy = videoMemory[spriteAttributeTablePos + sprite];

                    // The 0xD0 end marker and the Y adjustment apply outside mode 11; in mode 11 Y
                    // is used as stored and all 64 entries are checked.
                    if (videoMode != 11)
                    {
                        if (sposy == 0xD0)
                        {
                            // 0xD0 ends the sprite list
                            break;
                        }
                        else if (sposy > 0xD0)
                        {
                            sposy -= 0xff;
                        }
                        else
                        {
                            sposy++;
                        }
                    }

                    // Sprite height: 8 lines, 16 with bigSprites, doubled when scaleSprites.
                    if (scanLine < sposy || (scanLine >= sposy + ((8 + (bigSprites ? 8 : 0)) * (scaleSprites ? 2 : 1))))
                    {
                        sprite++;
                        continue;
                    }
                    else
                    {
                        // More than 8 sprites on the line sets the overflow flag; drawing stops
                        // there unless ignoreSpriteLimit is set and the line is at or past
                        // ignoreSpriteLimitStart.
                        spritesOnLine++;
                        if (spritesOnLine > 8)
                        {
                            spriteBufferOverflow = true;
                            if (!ignoreSpriteLimit || scanLine < ignoreSpriteLimitStart)
                            {
                                break;
                            }
                        }
                    }

                    int sposx = videoMemory[spriteAttributeTablePos + 128 + (2 * sprite)];
                    if (shiftSpritesToLeft)
                        sposx -= 8;

                    // Find the sprite image
                    int sprtTileIndex = videoMemory[spriteAttributeTablePos + 129 + (2 * sprite)];
                    if (bigSprites)
                        sprtTileIndex &= 0b_1111_1110;
                    
                    var sprtLineAdd = (scanLine - sposy) / (scaleSprites ? 2 : 1);
                    if (sprtLineAdd >= 8)
                    {
                        sprtTileIndex++;
                        sprtLineAdd -= 8;
                    }

                    // Sprite patterns use the same 32-byte, 4-plane layout as tiles, counted from
                    // spriteGeneratorTable.
                    var spatternAddress = (ushort)(spriteGeneratorTable + (sprtTileIndex * 32) + (sprtLineAdd * 4));

                    var spatby0 = videoMemory[spatternAddress];
                    var spatby1 = videoMemory[spatternAddress + 1];
                    var spatby2 = videoMemory[spatternAddress + 2];
                    var spatby3 = videoMemory[spatternAddress + 3];

                    for (var dX = 0; dX < 8; dX++)
                    {
                        // Pixels outside the drawable range are skipped, but x still moves on, by
                        // two when scaled.
                        if (sposx < stopPixel || sposx >= rightmostPixel)
                        {
                            sposx += scaleSprites ? 2 : 1;
                            continue;
                        }

                        var dotMask = 1 << (7 - dX);
                        var palette = 0;

                        if ((spatby0 & dotMask) != 0)
                            palette += 1;
                        if ((spatby1 & dotMask) != 0)
                            palette += 2;
                        if ((spatby2 & dotMask) != 0)
                            palette += 4;
                        if ((spatby3 & dotMask) != 0)
                            palette += 8;

                        // sprites use the second palette
                        palette |= palette == 0 ? 0 : SPRITE_PALETTE;

                        // Colour 0 is transparent and touches neither the line nor
                        // collisionBuffer; other colours come from the sprite half of palette.
                        if (palette != 0)
                        {
                            // The first sprite on a pixel claims it even where the background
                            // hides it, so a hidden pixel still blocks later sprites and counts
                            // toward collisions.
                            if (collisionBuffer[sposx] == 0)
                            {
                                if (transparencyBuffer[sposx])
                                    display.activeSurface[surfPos2 + sposx] = this.palette[palette];
                                collisionBuffer[sposx]++;
                            }
                            else
                            {
                                collisionBuffer[sposx]++;
                                collisionDetected = true;
                            }

                            // Scaled sprites also fill x + 1 when it lies inside the line, under
                            // the same ownership rule.
                            if (scaleSprites && sposx + 1 < rightmostPixel)
                            {
                                if (collisionBuffer[sposx + 1] == 0)
                                {
                                    if (transparencyBuffer[sposx + 1])
                                        display.activeSurface[surfPos2 + sposx + 1] = this.palette[palette];
                                    collisionBuffer[sposx + 1]++;

                                }
                                else
                                {
                                    collisionBuffer[sposx + 1]++;
                                    collisionDetected = true;
                                }
                            }
                        }

                        sposx += scaleSprites ? 2 : 1;
                    }
                    sprite++;
                }
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Writes the runtime state in a fixed order that SetSnapshot reads back field by field, so
        /// a change to one must be mirrored in the other. The configuration switches are not
        /// written, and skipFrame only is when skipFrames is on, so a snapshot reads back correctly
        /// only under the same skipFrames setting.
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
            // This condition must match the one in SetSnapshot, or every later field is read out
            // of step.
            if (skipFrames)
                snapshot.Write(skipFrame);
            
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

            snapshot.Write(patternNameTableOld);
            snapshot.Write(spriteAttributeTableOld);
            snapshot.Write(spriteGeneratorTableOld);

            snapshot.Write(videoMemory);
            snapshot.Write(paletteMemory);
            snapshot.Write(palette);

            return true;
        }

        /// <summary>
        /// Reads the fields back in GetSnapshot's order, then calls SetUpDisplay so the display
        /// height fits the restored videoMode. pendIrqCounter, pendHorizontalScroll and the line
        /// buffers keep their current values.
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
                skipFrame = snapshot.ReadBoolean();
            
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

            patternNameTableOld = snapshot.ReadUShort();
            spriteAttributeTableOld = snapshot.ReadUShort();
            spriteGeneratorTableOld = snapshot.ReadUShort();

            snapshot.ReadBytes(videoMemory);
            snapshot.ReadBytes(paletteMemory);
            snapshot.ReadColors(palette);

            SetUpDisplay();

            return true;
        }

        #region GetStatus
        /// <summary>
        /// Fills 25 rows of dataBlock in a fixed order for a debugger view; the rows are indexed,
        /// not added, so the list must already hold that many. Status marks a value that differs
        /// from checkState and is false throughout when checkState is null, while rows with Data
        /// null act as separators and keep their other fields.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, SMS_VDP checkState)
        {
            var ptr = -1;

            dataBlock[++ptr].Data = "Status";
            dataBlock[ptr].Value = (displayActive ? "On" : "Off");
            dataBlock[ptr].Status = (checkState != null && displayActive != checkState.displayActive);

            dataBlock[++ptr].Data = "Video mode";
            dataBlock[ptr].Value = Pantheon.Utils.Text.ToBinary(videoMode, "1111");
            dataBlock[ptr].Status = (checkState != null && videoMode != checkState.videoMode);

            dataBlock[++ptr].Data = "VSync IRQ";
            dataBlock[ptr].Value = (generateIRQ ?  "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && generateIRQ != checkState.generateIRQ);

            dataBlock[++ptr].Data = "Line IRQ";
            dataBlock[ptr].Value = (generateLineIRQ ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && generateLineIRQ != checkState.generateLineIRQ);

            dataBlock[++ptr].Data = "Line counter";
            dataBlock[ptr].Value = lineCounter.ToString() + "/" + lineCounterValue.ToString() ;
            dataBlock[ptr].Status = (checkState != null && lineCounter != checkState.lineCounter);

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "Video address";
            dataBlock[ptr].Value = videoMemoryAddress.ToString("X4");
            dataBlock[ptr].Status = (checkState != null && videoMemoryAddress != checkState.videoMemoryAddress);

            dataBlock[++ptr].Data = "Palette address";
            dataBlock[ptr].Value = paletteMemoryAddress.ToString("X4");
            dataBlock[ptr].Status = (checkState != null && paletteMemoryAddress != checkState.paletteMemoryAddress);

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "PatNam Table";
            dataBlock[ptr].Value = "$" + patternNameTable.ToString("X4");
            dataBlock[ptr].Status = (checkState != null && patternNameTable != checkState.patternNameTable);

            dataBlock[++ptr].Data = "SprAtr Table";
            dataBlock[ptr].Value = "$" + spriteAttributeTable.ToString("X4");
            dataBlock[ptr].Status = (checkState != null && spriteAttributeTable != checkState.spriteAttributeTable);

            dataBlock[++ptr].Data = "SprGen Table";
            dataBlock[ptr].Value = "$" + spriteGeneratorTable.ToString("X4");
            dataBlock[ptr].Status = (checkState != null && spriteGeneratorTable != checkState.spriteGeneratorTable);

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "Frame";
            dataBlock[ptr].Value = display.counter.ToString();
            dataBlock[ptr].Status = (checkState != null && display.counter != checkState.display.counter);

            dataBlock[++ptr].Data = "Scan Y";
            dataBlock[ptr].Value = verticalPos.ToString();
            dataBlock[ptr].Status = (checkState != null && verticalPos != checkState.verticalPos);

            dataBlock[++ptr].Data = "Scan X";
            dataBlock[ptr].Value = horizontalPos.ToString();
            dataBlock[ptr].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

            dataBlock[++ptr].Data = "V-Counter";
            dataBlock[ptr].Value = V_Counter().ToString();
            dataBlock[ptr].Status = (checkState != null && V_Counter() != checkState.V_Counter());

            dataBlock[++ptr].Data = "H-Counter";
            dataBlock[ptr].Value = H_Counter().ToString();
            dataBlock[ptr].Status = (checkState != null && H_Counter() != checkState.H_Counter());

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "Border color";
            dataBlock[ptr].Value = borderColor.ToString();
            dataBlock[ptr].Status = (checkState != null && borderColor != checkState.borderColor);

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "Hide column 0";
            dataBlock[ptr].Value = (hideLeftMostColumn ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && hideLeftMostColumn != checkState.hideLeftMostColumn);

            dataBlock[++ptr].Data = "H-Scroll";
            dataBlock[ptr].Value = horizontalScroll.ToString();
            dataBlock[ptr].Status = (checkState != null && horizontalScroll != checkState.horizontalScroll);

            dataBlock[++ptr].Data = "H-Scroll 01";
            dataBlock[ptr].Value = (horizontalScrollForRow01 ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && horizontalScrollForRow01 != checkState.horizontalScrollForRow01);

            dataBlock[++ptr].Data = "V-Scroll";
            dataBlock[ptr].Value = verticalScroll.ToString();
            dataBlock[ptr].Status = (checkState != null && verticalScroll != checkState.verticalScroll);

            return true;
        }

        /// <summary>
        /// Fills 7 fixed rows, which must already exist, then, while the display is on, adds a
        /// separator and two rows per sprite, growing dataBlock as needed. Rows beyond the last one
        /// written, left from an earlier and longer call, are removed at the end.
        /// </summary>
        public bool GetSpriteStatus(List<DataValue> dataBlock, SMS_VDP checkState)
        {
            var ptr = -1;

            dataBlock[++ptr].Data = "Status";
            dataBlock[ptr].Value = (displayActive ? "On" : "Off");
            dataBlock[ptr].Status = (checkState != null && displayActive != checkState.displayActive);

            dataBlock[++ptr].Data = "Size";
            dataBlock[ptr].Value = (bigSprites ? "16x16" : "8x8");
            dataBlock[ptr].Status = (checkState != null && bigSprites != checkState.bigSprites);

            dataBlock[++ptr].Data = "Scaling";
            dataBlock[ptr].Value =  scaleSprites ? "On" : "Off";
            dataBlock[ptr].Status = (checkState != null && scaleSprites != checkState.scaleSprites);

            dataBlock[++ptr].Data = "ShiftToLeft";
            dataBlock[ptr].Value = (shiftSpritesToLeft ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && shiftSpritesToLeft != checkState.shiftSpritesToLeft);

            dataBlock[++ptr].Data = null;
            dataBlock[++ptr].Data = "Collision";
            dataBlock[ptr].Value = (collisionDetected ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && collisionDetected != checkState.collisionDetected);

            dataBlock[++ptr].Data = "Buffer overflow";
            dataBlock[ptr].Value = (spriteBufferOverflow ? "Yes" : "No");
            dataBlock[ptr].Status = (checkState != null && spriteBufferOverflow != checkState.spriteBufferOverflow);

            if (displayActive)
            {
                ushort ptrSpriteAttributes = spriteAttributeTable;
                for (var n = 0; n < 64; n++)
                {
                    // A row is added only once ptr has reached the last existing one, so earlier
                    // rows are reused.
                    if (ptr >= dataBlock.Count - 1)
                    {
                        var dv4 = new DataValue();
                        dv4.Status = false;
                        dataBlock.Add(dv4);
                    }
                    dataBlock[++ptr].Data = null;

                    // videoMode 0 to 2 read the TMS 4-byte entries, other modes the split Mode 4
                    // layout; both stop at Y 0xD0, keeping the separator row just written.
                    if (videoMode <= 2)
                    {
                        int sposy = videoMemory[ptrSpriteAttributes++];
                        int sposx = videoMemory[ptrSpriteAttributes++];
                        int spattern = videoMemory[ptrSpriteAttributes++];
                        int scolor = videoMemory[ptrSpriteAttributes++];

                        if (sposy == 0xD0)
                        {
                            // 0xD0 ends the sprite list
                            break;
                        }

                        if ((scolor & 0b1000_0000) == 0b1000_0000)
                            sposx -= 32;
                        scolor &= 0x0F;

                        if (ptr >= dataBlock.Count - 1)
                        {
                            var dv4 = new DataValue();
                            dv4.Status = false;
                            dataBlock.Add(dv4);
                        }
                        dataBlock[++ptr].Data = "Position";
                        dataBlock[ptr].Value = sposy.ToString() + "," + sposx.ToString();
                        dataBlock[ptr].Status = false;

                        if (ptr >= dataBlock.Count - 1)
                        {
                            var dv5 = new DataValue();
                            dv5.Status = false;
                            dataBlock.Add(dv5);
                        }
                        dataBlock[++ptr].Data = "Pat/Color";
                        dataBlock[ptr].Value = spattern.ToString() + "/" + scolor.ToString();
                        dataBlock[ptr].Status = false;
                    }
                    else
                    {
                        int sposy = videoMemory[spriteAttributeTable + n];
                        int sposx = videoMemory[spriteAttributeTable + 128 + (2 * n)];
                        int spattern = videoMemory[spriteAttributeTable + 129 + (2 * n)];

                        if (sposy == 0xD0)
                        {
                            // 0xD0 ends the sprite list
                            break;
                        }
                        else if (sposy > 0xD0)
                        {
                            sposy -= 255;
                        }
                        else
                        {
                            sposy++;
                        }

                        // In mode 11 the Y shown here is 16 lower; the renderer does not apply
                        // this.
                        if (videoMode == 11)
                            sposy -= 16;

                        if (shiftSpritesToLeft)
                            sposx -= 8;

                        if (bigSprites)
                            spattern = spattern & 0b1111_1110;

                        if (ptr >= dataBlock.Count - 1)
                        {
                            var dv6 = new DataValue();
                            dv6.Status = false;
                            dataBlock.Add(dv6);
                        }
                        dataBlock[++ptr].Data = "Position";
                        dataBlock[ptr].Value = sposy.ToString() + "," + sposx.ToString();
                        dataBlock[ptr].Status = false;

                        if (ptr >= dataBlock.Count - 1)
                        {
                            var dv7 = new DataValue();
                            dv7.Status = false;
                            dataBlock.Add(dv7);
                        }
                        dataBlock[++ptr].Data = "Pattern";
                        // Shows the tile number and the address of its pattern, tile * 32 from
                        // spriteGeneratorTable, in hex.
                        dataBlock[ptr].Value= spattern.ToString() + "/" + (spriteGeneratorTable + (spattern * 32)).ToString("X4");
                        dataBlock[ptr].Status = false;
                    }
                }
                
            }

            // Removing from ptr + 1 leaves exactly the rows written in this call.
            while (dataBlock.Count > ptr + 1)
            {
                dataBlock.RemoveAt(ptr + 1);
            }

            return true;
        }
        #endregion
    }
}
