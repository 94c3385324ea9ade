using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Pantheon.Emulators
{
    public class TMS9918A
    {
        const int CLOCK = 10752480;

        /// <summary>
        /// Both sizes are powers of two, so subtracting one gives the wrap mask for the memory
        /// address: 4096 - 1 = 0x0FFF and 16384 - 1 = 0x3FFF.
        /// </summary>
        const ushort VIDEO_MEM_4K = 4096;
        const ushort VIDEO_MEM_16K = 16384;

        /// <summary>
        /// The frame is 256 x 192 pixels, which is 32 x 24 tiles of 8 x 8 for the tile modes.
        /// </summary>
        public const int FRAME_WIDTH = 256;
        public const int FRAME_HEIGHT = 192;
        public const int COLORS = 16;

        public int SCREEN_WIDTH = FRAME_WIDTH;
        public int SCREEN_HEIGHT = FRAME_HEIGHT;
        public float SCREEN_ASPECT_RATIO = 1.5f;

        /// <summary>
        /// One scan line lasts 342 horizontal units (256 visible plus 86); Run subtracts this from
        /// horizontalPos each time it moves to the next line.
        /// </summary>
        const int HORIZONTAL_LINE = FRAME_WIDTH + 86;
        const int HORIZONTAL_VISIBLE_START = 63;
        const int HORIZONTAL_VISIBLE_END = HORIZONTAL_VISIBLE_START + FRAME_WIDTH; // 319
        /// <summary>
        /// The drawable start values are read only by GetStatus, which uses them to turn beam
        /// positions into screen coordinates.
        /// </summary>
        int HORIZONTAL_DRAWABLE_START = HORIZONTAL_VISIBLE_START; // 63
        int HORIZONTAL_DRAWABLE_END = HORIZONTAL_VISIBLE_END; // 319

        /// <summary>
        /// A frame is 262 lines, or 313 when pal is set; Run wraps verticalPos to 0 when it reaches
        /// the count for the current standard.
        /// </summary>
        const int VERTICAL_LINES = 262;
        const int VERTICAL_LINES_PAL = 313;
        const int VERTICAL_VISIBLE_START = 40;
        const int VERTICAL_VISIBLE_END = VERTICAL_VISIBLE_START + FRAME_HEIGHT; // 232
        int VERTICAL_DRAWABLE_START = VERTICAL_VISIBLE_START; // 40
        int VERTICAL_DRAWABLE_END = VERTICAL_VISIBLE_END; // 232

        /// <summary>
        /// Sixteen colours indexed by the 4-bit colour values from video memory. Entry 0 has zero
        /// alpha; tile code replaces colour 0 with borderColor, sprites of colour 0 are not drawn,
        /// and the flicker pass copies back only pixels with non-zero alpha.
        /// </summary>
        public Color[] ntscPalette =
        {
            new Color(0, 0, 0, 0), new Color(0, 0, 0),          new Color(32, 192, 32), new Color(96, 224, 96),
            new Color(32, 32, 224), new Color(64, 96, 224),     new Color(160, 32, 32), new Color(64, 192, 224),
            new Color(224, 32, 32), new Color(224, 96, 96),     new Color(192, 192, 32),new Color(192, 192, 128),
            new Color(32, 128, 32), new Color(192, 64, 160),    new Color(160, 160, 160),new Color(224, 224, 224)
        };

        /// <summary>
        /// pal selects the 313-line frame; it is set from the constructor argument or from the pal
        /// attribute.
        /// </summary>
        public bool pal = false;
        bool fullScreenUpdate = false;
        bool flickering = false;
        /// <summary>
        /// blankScreen starts true, so only the border colour is drawn until register 1 sets its
        /// 0x40 bit.
        /// </summary>
        bool blankScreen = true;

        bool generateIRQ = false; // Frame Interrupt
        bool enabledIRQ = false; // Frame Flag
        bool irqFix = false;
        bool irqStatusFix = false;
        bool irqPendingFix = false;

        /// <summary>
        /// videoMode collects three register bits: 0x02 from register 0, and 0x01 and 0x04 from
        /// register 1. Run draws Graphics1 for 0, Text for 0x01, Graphics2 for 0x02 and MultiColor
        /// for 0x04; any other combination draws nothing.
        /// </summary>
        byte videoMode = 0;
        /// <summary>
        /// videoMemoryMode holds 4096 or 16384 and is used through videoMemoryMode - 1 as an
        /// address mask. videoMemoryAddress is the auto-incrementing pointer shared by port 0 reads
        /// and writes.
        /// </summary>
        ushort videoMemoryMode = VIDEO_MEM_4K;
        ushort videoMemoryAddress = 0;

        /// <summary>
        /// memoryFix is true by default only while no Graphics element exists; when the element is
        /// present it is set from DOM.HasAttribute and so becomes false if the attribute is absent.
        /// </summary>
        bool memoryFix = true;
        bool memoryAddressFix = false;
        bool patternTableFix = false;

        /// <summary>
        /// updateCycle carries the odd half cycle between Run calls; verticalPos is the current
        /// line (0 up to 261 or 312) and horizontalPos the position within it, 0..341.
        /// </summary>
        bool updateCycle = false;
        int verticalPos = 0;
        int horizontalPos = 0;

        /// <summary>
        /// Both come from register 7: borderColor from the low nibble, textColor from the high
        /// nibble. borderColor also stands in for every colour 0 in tile data.
        /// </summary>
        byte borderColor = 0;
        byte textColor = 0;

        /// <summary>
        /// bigSprites and scaleSprites come from register 1 bits 0x02 and 0x01; together they give
        /// sprite heights of 8, 16 or 32 lines.
        /// </summary>
        bool bigSprites = false;
        bool scaleSprites = false;
        /// <summary>
        /// collisionDetected, illegalSpriteDetected and illegalSpriteIndex form the 0x20 bit, the
        /// 0x40 bit and the low bits of the status byte; a port 1 read clears all three.
        /// </summary>
        bool collisionDetected = false;
        /// <summary>
        /// collisionBuffer counts sprite pixels per surface pixel for whole-frame drawing,
        /// collisionBuffer2 does the same for one line in per-line drawing, and illegalSpriteBuffer
        /// counts sprites on each line; the constructor sizes all three from the display.
        /// </summary>
        byte[] collisionBuffer;
        byte[] collisionBuffer2;
        byte illegalSpriteIndex = 0;
        bool illegalSpriteDetected = false;
        byte[] illegalSpriteBuffer;
        /// <summary>
        /// The half-open line range in which sprites past the fourth on a line are still drawn; -1
        /// for both leaves the range empty, so the limit holds on every line.
        /// </summary>
        int ignoreSpriteLimitStart = -1;
        int ignoreSpriteLimitEnd = -1;

        /// <summary>
        /// The five table bases are video memory addresses computed from registers 2 to 6 in
        /// Port_Writing; the Draw_ methods add tile and sprite offsets to them.
        /// </summary>
        ushort colourTable = 0;
        ushort patternNameTable = 0;
        ushort patternGeneratorTable = 0;
        ushort spriteAttributeTable = 0;
        ushort spriteGeneratorTable = 0;

        /// <summary>
        /// Holds the first byte of a two-byte control write; uint.MaxValue means no byte is
        /// waiting, a value no byte can take. Any port 0 access or any port 1 read discards a
        /// waiting byte.
        /// </summary>
        uint portFirstByteReceived = uint.MaxValue;
        /// <summary>
        /// This is what the next port 0 read returns; that read then refills it from the current
        /// address, so reads run one byte behind the address.
        /// </summary>
        byte readAheadBuffer = 0;

        public Device device;
        public Display display;
        /// <summary>
        /// Allocated at the full 16 KB in either memory mode; in 4 KB mode the port address mask
        /// keeps data access within the first 4096 bytes.
        /// </summary>
        public byte[] videoMemory = new byte[VIDEO_MEM_16K];

        /// <summary>
        /// Holds an interrupt request that arrived while a control pair was half written; the end
        /// of Run delivers it once portFirstByteReceived is back to uint.MaxValue.
        /// </summary>
        bool pendIRQ = false;

        /// <summary>
        /// Reads the optional Graphics element of the device's program XML to set pal and the
        /// behaviour flags, then creates the Display, hands it to the device, and sizes the sprite
        /// buffers from it. The display has to exist before the buffers, since collisionBuffer
        /// takes the surface length.
        /// </summary>
        public TMS9918A(Device device, bool pal)
        {
            this.device = device;
            this.pal = pal;

            // Load XML information
            XmlElement configElem = DOM.GetChild(device.programElem, "Graphics");
            if (configElem != null)
            {
                // The attribute can only turn PAL on; a pal argument of true stays true without
                // it.
                if (DOM.HasAttribute(configElem, "pal")) this.pal = true;

                fullScreenUpdate = DOM.HasAttribute(configElem, "fullScreenUpdate");

                flickering = DOM.HasAttribute(configElem, "flickering");

                irqFix = DOM.HasAttribute(configElem, "irqFix");
                irqStatusFix = DOM.HasAttribute(configElem, "irqStatusFix");
                irqPendingFix = DOM.HasAttribute(configElem, "irqPendingFix");

                memoryFix = DOM.HasAttribute(configElem, "memoryFix");
                memoryAddressFix = DOM.HasAttribute(configElem, "memoryAddressFix");
                patternTableFix = DOM.HasAttribute(configElem, "patternTableFix");

                // Starting in 16 KB mode here matches register 1 later, which also forces 16 KB
                // while memoryFix is set.
                if (memoryFix) videoMemoryMode = VIDEO_MEM_16K;

                if(DOM.HasAttribute(configElem, "ignoreSpriteLimit")) {
                    ignoreSpriteLimitStart = 0;
                    ignoreSpriteLimitEnd = SCREEN_HEIGHT;

                    if(DOM.GetAttributeValue(configElem, "ignoreSpriteLimit").Length > 0) {
                        if(DOM.GetAttributeInt(configElem, "ignoreSpriteLimit") > 0) {
                            ignoreSpriteLimitStart += DOM.GetAttributeInt(configElem, "ignoreSpriteLimit");
                        } else {
                            ignoreSpriteLimitEnd += DOM.GetAttributeInt(configElem, "ignoreSpriteLimit");
                        }
                    }
                }
            }

            // Fix IRQ Status for Sega SG1000
            if (device is Sega_SG1000) irqStatusFix = !irqStatusFix;

            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, ntscPalette, SCREEN_ASPECT_RATIO, flickering);
            device.display = display;

            collisionBuffer = new byte[display.activeSurface.Length];
            collisionBuffer2 = new byte[SCREEN_WIDTH];
            // One counter per screen line, indexed by the sprite row being drawn.
            illegalSpriteBuffer = new byte[SCREEN_HEIGHT];
        }

        /// <summary>
        /// Port 0 returns video memory through the read-ahead buffer, and port 1 returns the status
        /// byte and clears its flags. Every other port reads 0. Both ports drop a half-written
        /// control pair.
        /// </summary>
        public byte Port_Reading(int port)
        {
            byte ret;

            switch (port)
            {
                case 0:
                    portFirstByteReceived = uint.MaxValue;

                    // Example: after a read setup at 0x1234, the buffer already holds
                    // memory[0x1234] and the address is 0x1235; this read returns memory[0x1234],
                    // loads memory[0x1235] and moves on to 0x1236.
                    ret = readAheadBuffer;
                    readAheadBuffer = videoMemory[videoMemoryAddress];
                    // The mask wraps the address at the memory size: in 4 KB mode 0x0FFF + 1
                    // becomes 0x0000, and in 16 KB mode 0x3FFF + 1 becomes 0x0000.
                    videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & (videoMemoryMode - 1));
                    return ret;

                case 1:
                    portFirstByteReceived = uint.MaxValue;

                    // Status layout: the sprite index in the low bits, 0x20 collision, 0x40
                    // over-limit sprite, 0x80 frame flag. Example: frame flag and collision set
                    // with index 5 give 0xA5.
                    ret = illegalSpriteIndex;
                    ret |= BitLogic.SetBit(0x20, collisionDetected);
                    ret |= BitLogic.SetBit(0x40, illegalSpriteDetected);
                    ret |= BitLogic.SetBit(0x80, enabledIRQ);

                    // Reading clears the sprite state, so the next drawing pass reports fresh
                    // values.
                    collisionDetected = false;
                    illegalSpriteIndex = 0;
                    illegalSpriteDetected = false;

                    // With irqStatusFix the frame flag survives the read and is cleared instead
                    // when Run reaches the last line of the frame.
                    if (!irqStatusFix) enabledIRQ = false;

                    return ret;
            }

            return 0;
        }

        /// <summary>
        /// Port 0 stores a byte at the current address and advances it. Port 1 takes bytes in
        /// pairs: the first is latched in portFirstByteReceived, and the second decides between a
        /// register write (bit 7 set) and an address setup. Other ports are ignored.
        /// </summary>
        public void Port_Writing(int port, byte val)
        {
            switch (port)
            {
                case 0:
                    portFirstByteReceived = uint.MaxValue;

                    videoMemory[videoMemoryAddress] = val;
                    // The written byte also becomes the read-ahead value, so a read right after a
                    // write returns the byte just written rather than memory at the new address.
                    readAheadBuffer = val;
                    videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & (videoMemoryMode - 1));
                    return;

                case 1:
                    if (portFirstByteReceived == uint.MaxValue)
                    {
                        portFirstByteReceived = val;
                    }
                    else
                    {
                        // The latch is emptied before the pair is acted on, so the next port 1
                        // byte starts a new pair.
                        byte firstVal = (byte)portFirstByteReceived;
                        portFirstByteReceived = uint.MaxValue;

                        // Register write: the low three bits of the second byte pick register 0 to
                        // 7, and the first byte is the data. Example: bytes 0x06 then 0x82 write
                        // 0x06 to register 2.
                        if (BitLogic.IsSet(0x80, val))
                        {
                            switch (val & 7)
                            {
                                case 0:
                                    // Register 0 contributes only its 0x02 bit, which becomes
                                    // videoMode bit 0x02 (Graphics2); its other bits are ignored.
                                    videoMode = (byte)BitLogic.SetBit(0x2, BitLogic.IsSet(0x2, firstVal), videoMode);
                                    break;
                                case 1:
                                    // Bit 0x80 selects 16 KB addressing unless memoryFix already
                                    // forces it; a clear bit 0x40 blanks the screen to the border
                                    // colour.
                                    videoMemoryMode = memoryFix || BitLogic.IsSet(0x80, firstVal) ? VIDEO_MEM_16K : VIDEO_MEM_4K;
                                    blankScreen = !BitLogic.IsSet(0x40, firstVal);
                                    bool prevGenerateIRQ = generateIRQ;
                                    generateIRQ = BitLogic.IsSet(0x20, firstVal);

                                    // When the interrupt enable goes from off to on while the
                                    // frame flag is already set, the interrupt is raised at once
                                    // instead of at the next frame. Turning the enable off, or
                                    // rewriting it while on, does nothing here.
                                    if (!prevGenerateIRQ && generateIRQ && enabledIRQ)
                                    {
                                        bool inject = false;
                                        // With irqFix, for the two device types that use state
                                        // 0x04, the request is dropped when
                                        // device.cpu.IsStateAvailable(0x04) returns false.
                                        if (irqFix) if (device is MSX || device is Sega_SG1000) if (!device.cpu.IsStateAvailable(0x04)) inject = true;
                                        if (!inject)
                                        {
                                            if (portFirstByteReceived != uint.MaxValue)
                                            {
                                                pendIRQ = true;
                                            }
                                            else
                                            {
                                                // The value passed to ChangeState depends on the
                                                // device type: 0x08 for one type and 0x04 for two
                                                // others. Other device types get no request.
                                                if (device is Coleco_Vision) device.cpu.ChangeState(0x08);
                                                if (device is MSX || device is Sega_SG1000) device.cpu.ChangeState(0x04);
                                            }
                                        }
                                    }

                                    // Register bit 0x10 becomes videoMode 0x01, which Run draws as
                                    // Text, and bit 0x08 becomes videoMode 0x04, drawn as
                                    // MultiColor.
                                    videoMode = (byte)BitLogic.SetBit(0x01, BitLogic.IsSet(0x10, firstVal), videoMode); // M2
                                    videoMode = (byte)BitLogic.SetBit(0x04, BitLogic.IsSet(0x08, firstVal), videoMode); // M1

                                    bigSprites = BitLogic.IsSet(0x02, firstVal);
                                    scaleSprites = BitLogic.IsSet(0x01, firstVal);
                                    break;

                                case 2:
                                    // Name table base in steps of 0x400: data 0x06 gives 0x1800,
                                    // and the mask keeps it below 0x4000.
                                    patternNameTable = (ushort)((firstVal & 0x0F) << 10);
                                    break;
                                case 3:
                                    // Colour table base in steps of 0x40: data 0x80 gives 0x2000
                                    // and 0xFF gives 0x3FC0. Graphics2 reads only its 0x2000 and
                                    // 0x1000 bits.
                                    colourTable = (ushort)(firstVal << 6);
                                    break;
                                case 4:
                                    // Pattern generator base in steps of 0x800: data 0x03 gives
                                    // 0x1800. Graphics2 also reads bits 11 and 12 of this value to
                                    // pick the pattern set for the lower two thirds of the screen.
                                    patternGeneratorTable = (ushort)((firstVal & 0x07) << 11);
                                    break;
                                case 5:
                                    // Sprite attribute base in steps of 0x80: data 0x36 gives
                                    // 0x1B00.
                                    spriteAttributeTable = (ushort)((firstVal & 0x7F) << 7);
                                    break;
                                case 6:
                                    // Sprite pattern base in steps of 0x800: data 0x07 gives
                                    // 0x3800.
                                    spriteGeneratorTable = (ushort)((firstVal & 0x07) << 11);
                                    break;
                                case 7:
                                    // Example: data 0xF4 gives text colour 15 and border colour 4.
                                    borderColor = (byte)(firstVal & 0x0F);
                                    textColor = (byte)(firstVal >> 4);
                                    break;
                            }

                            // With memoryAddressFix, every register write also resets the data
                            // address to 0.
                            if (memoryAddressFix) videoMemoryAddress = 0;
                        }
                        else
                        {
                            // Address setup: the low six bits of the second byte are the high part
                            // and the first byte is the low part. Because + binds tighter than &,
                            // the sum is masked. Example: bytes 0x34, 0x12 give 0x1234 in 16 KB
                            // mode and 0x0234 in 4 KB mode.
                            videoMemoryAddress = (ushort)(((val & 0x3F) << 8) + firstVal & (videoMemoryMode - 1));
                            // A clear bit 0x40 marks a read setup: the byte at the new address is
                            // preloaded into readAheadBuffer and the address advances, so the
                            // first port 0 read returns it. With 0x40 set, as in bytes 0x34, 0x52,
                            // the address is left as given for writing.
                            if (!BitLogic.IsSet(0x40, val))
                            {
                                readAheadBuffer = videoMemory[videoMemoryAddress];
                                videoMemoryAddress = (ushort)((videoMemoryAddress + 1) & (videoMemoryMode - 1));
                            }
                        }
                    }
                    return;
            }
        }

        public void Update() {
        }

        /// <summary>
        /// Converts CPU cycles to beam units at half rate and steps through every line completed.
        /// At line boundaries it draws, raises the frame interrupt, or wraps the frame. It must get
        /// the cycles of each CPU step in order, since all beam timing comes from the running
        /// count.
        /// </summary>
        public void Run(int cycles)
        {
            // Halving keeps the odd cycle in updateCycle. Example: starting from false, Run(3)
            // adds 1 and sets updateCycle; the next Run(3) adds (3 + 1) / 2 = 2 and clears it, so
            // six cycles give three units. Run(4) with updateCycle set adds 2 and leaves it set.
            int increment = (cycles + (updateCycle ? 1 : 0)) / 2;
            updateCycle = ((cycles & 0x01) != (updateCycle ? 0x01 : 0x00));

            horizontalPos += increment;

            // A loop rather than an if, so a long cycle count crosses several lines in one call
            // and each line is still handled.
            while (horizontalPos >= HORIZONTAL_LINE)
            {
                horizontalPos -= HORIZONTAL_LINE;
                verticalPos++;

                if (!fullScreenUpdate)
                {
                    // Lines below 40 pass through here with nothing to do.
                    if (verticalPos >= VERTICAL_VISIBLE_START)
                    {
                        if (verticalPos < VERTICAL_VISIBLE_END)
                        {
                            // display.Reset is called once per frame, on reaching the first
                            // visible line and before that line is drawn.
                            if (verticalPos == VERTICAL_VISIBLE_START)
                                display.Reset();

                            // With the screen blanked, the line gets only the border colour and
                            // the mode switch is skipped; continue moves on to the next line of
                            // the loop.
                            if (blankScreen)
                            {
                                Draw_Blank(verticalPos - VERTICAL_VISIBLE_START);
                                continue;
                            }

                            // Sprites are drawn after the background of the same line so they
                            // cover it; Text mode has no sprites.
                            switch (videoMode)
                            {
                                case 0x00: Draw_Graphics1(verticalPos - VERTICAL_VISIBLE_START); Draw_Sprites(verticalPos - VERTICAL_VISIBLE_START); break;
                                case 0x01: Draw_Text(verticalPos - VERTICAL_VISIBLE_START); break;
                                case 0x02: Draw_Graphics2(verticalPos - VERTICAL_VISIBLE_START); Draw_Sprites(verticalPos - VERTICAL_VISIBLE_START); break;
                                case 0x04: Draw_MultiColor(verticalPos - VERTICAL_VISIBLE_START); Draw_Sprites(verticalPos - VERTICAL_VISIBLE_START); break;
                            }
                        }
                        else if (verticalPos == VERTICAL_VISIBLE_END)
                        {
                            //IRQ
                            if (generateIRQ && !enabledIRQ)
                            {
                                // The frame flag is set here whether or not a request follows. A
                                // CPU request is made only when the enable is on and the flag was
                                // clear, so a frame raises at most one request here.
                                enabledIRQ = true;

                                // If the CPU has sent only the first byte of a control pair, the
                                // request waits in pendIRQ until the end of Run finds the latch
                                // empty.
                                if (portFirstByteReceived != uint.MaxValue)
                                {
                                    pendIRQ = true;
                                }
                                else
                                {
                                    if (device is Coleco_Vision) device.cpu.ChangeState(0x08);
                                    if (device is MSX || device is Sega_SG1000) device.cpu.ChangeState(0x04);
                                }
                            }
                            else
                            {
                                enabledIRQ = true;
                            }
                        }
                        else if (verticalPos == VERTICAL_LINES && !pal)
                        {
                            verticalPos = 0;
                            if (irqStatusFix) enabledIRQ = false;
                        }
                        else if (verticalPos == VERTICAL_LINES_PAL && pal)
                        {
                            verticalPos = 0;
                            if (irqStatusFix) enabledIRQ = false;
                        }
                    }
                }
                else
                {
                  switch (verticalPos)
                    {
                        case VERTICAL_VISIBLE_START:
                            break;

                        case VERTICAL_VISIBLE_END:
                            if (generateIRQ && !enabledIRQ)
                            {
                                enabledIRQ = true;

                                if(portFirstByteReceived != uint.MaxValue) {
                                    pendIRQ = true;
                                } else {
                                    if (device is Coleco_Vision) device.cpu.ChangeState(0x08);
                                    if (device is MSX || device is Sega_SG1000) device.cpu.ChangeState(0x04);
                                }
                            }
                            else
                            {
                                enabledIRQ = true;
                            }

                            // The surface is reset just before the whole-frame draw, using the
                            // same mode choices as the per-line path.
                            display.Reset();

                            if (blankScreen)
                            {
                                Draw_Blank();
                                break;
                            }
    
                            switch (videoMode)
                            {
                                case 0x00: Draw_Graphics1(); Draw_Sprites(); break;
                                case 0x01: Draw_Text(); break;
                                case 0x02: Draw_Graphics2(); Draw_Sprites(); break;
                                case 0x04: Draw_MultiColor(); Draw_Sprites(); break;
                            }
                            break;

                        // Both frame-length cases are checked under either standard. Only the
                        // matching one wraps verticalPos, but the irqStatusFix clear runs in both.
                        case VERTICAL_LINES:
                            if (!pal) verticalPos = 0;
                            if (irqStatusFix) enabledIRQ = false;
                            break;

                        case VERTICAL_LINES_PAL:
                            if (pal) verticalPos = 0;
                            if (irqStatusFix) enabledIRQ = false;
                            break;
                    }
                }
            }

            // With irqPendingFix, pendIRQ follows the frame flag, so a request is repeated at the
            // end of each Run while the flag stays set.
            if (irqPendingFix) pendIRQ = enabledIRQ;
            // A deferred or repeated request is delivered only when no control pair is half
            // written, and is then cleared.
            if(pendIRQ && portFirstByteReceived == uint.MaxValue) {
                if (device is Coleco_Vision) device.cpu.ChangeState(0x08);
                if (device is MSX || device is Sega_SG1000) device.cpu.ChangeState(0x04);
                pendIRQ = false;
            }
        }

        /// <summary>
        /// Fills every pixel of the surface with the border colour.
        /// </summary>
        void Draw_Blank()
        {
            for (int c = 0; c < display.activeSurface.Length; c++) display.activeSurface[c] = ntscPalette[borderColor];
        }

        /// <summary>
        /// Fills one surface row; startSurfixel starts at the row's first pixel, scanLine * width.
        /// </summary>
        void Draw_Blank(int scanLine)
        {
            int startSurfixel = scanLine * display.width;

            Color c = ntscPalette[borderColor];
            for (int x = 0; x < display.width; x++) display.activeSurface[startSurfixel++] = c;
        }

        /// <summary>
        /// Draws all 32 x 24 tiles. Each name table byte picks an 8-byte pattern and shares one
        /// colour byte with seven neighbouring pattern numbers. Example: name byte 0x41 reads its
        /// pattern at patternGeneratorTable + 0x208 and its colour at colourTable + 8.
        /// </summary>
        void Draw_Graphics1()
        {
            for (int y = 0; y < 24; y++) {
                for (int x = 0; x < 32; x++) {
                    // x, y is the starting position of this character
                    int my = y * 8;
                    int mx = x * 8;

                    // Get character number and font colors
                    int charNo = videoMemory[patternNameTable + y * 32 + x];

                    ushort charAddr = (ushort)(patternGeneratorTable + charNo * 8);
                    ushort colorAddr = (ushort)(colourTable + charNo / 8);

                    for (int v = 0; v < 8; v++) {
                        byte data = videoMemory[charAddr];
                        byte col = videoMemory[colorAddr];
                        for (int h2 = 0; h2 < 8; h2++) {
                            // A set pattern bit takes the high nibble as its colour and a clear
                            // bit takes the low nibble; bit 7 is the leftmost pixel.
                            int c = ((data >> (7 - h2)) & 0x01) == 0 ? col & 15 : col >> 4;
                            // Colour 0 shows the border colour through the tile.
                            if (c == 0) c = borderColor;
                            display.activeSurface[(my + v) * display.width + (mx + h2)] = ntscPalette[c];
                        }
                        charAddr++;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one surface row: the tile row is scanLine / 8 and the pattern byte is scanLine %
        /// 8. Example: scanLine 77 reads names from patternNameTable + 288 and byte 5 of each
        /// pattern.
        /// </summary>
        void Draw_Graphics1(int scanLine)
        {
            int startSurfixel = scanLine * display.width;

            int addrStart = patternNameTable + (scanLine / 8) * 32;

            for (int x = 0; x < 32; x++) {
                int index = videoMemory[addrStart++];

                ushort charAddr = (ushort)(patternGeneratorTable + index * 8);
                ushort colorAddr = (ushort)(colourTable + index / 8);

                byte data = videoMemory[charAddr + (scanLine % 8)];
                byte col = videoMemory[colorAddr];

                for (int mh2 = 0; mh2 < 8; mh2++) {
                    int c = ((data >> (7 - mh2)) & 0x01) == 0 ? col & 15 : col >> 4;
                    if (c == 0) c = borderColor;
                    display.activeSurface[startSurfixel++] = ntscPalette[c];
                }
            }
        }

        /// <summary>
        /// Works like Graphics1 but with up to 768 patterns and one colour byte per pattern row.
        /// The screen is split into thirds of eight tile rows, each able to use its own 256
        /// patterns chosen by bits 11 and 12 of patternGeneratorTable. Both tables are based at
        /// their 0x2000 bit.
        /// </summary>
        void Draw_Graphics2()
        {
            for (int y = 0; y < 24; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // x, y is the starting position of this character
                    int my = y * 8;
                    int mx = x * 8;

                    // Get character number and font colors
                    int charNo = videoMemory[patternNameTable + y * 32 + x];
                    // The thirds are not applied only when patternTableFix is on and colourTable
                    // lacks bit 0x1000 (VIDEO_MEM_4K used as a bit mask); then every third uses
                    // patterns 0..255.
                    if (!patternTableFix || BitLogic.IsSet(VIDEO_MEM_4K, colourTable))
                    {
                        if (y >= 0x10)
                        {
                            // Example: patternGeneratorTable 0x1800 has bits 11 and 12 set, so
                            // tile rows 8..15 use patterns 256..511 and rows 16..23 use 512..767.
                            // Name byte 5 in row 20 becomes pattern 517.
                            if (((patternGeneratorTable >> 12) & 0x01) == 0x01) charNo += FRAME_WIDTH * 2;
                        }
                        else if (y >= 0x08)
                        {
                            if (((patternGeneratorTable >> 11) & 0x01) == 0x01) charNo += FRAME_WIDTH;
                        }
                    }

                    // Only the 0x2000 bit of each base counts, so each table sits at 0x0000 or
                    // 0x2000. Example: pattern 517 gives 517 * 8 = 0x1028, and with colourTable
                    // 0x2000 its colours start at 0x3028.
                    ushort charAddr = (ushort)((patternGeneratorTable & 0x2000) + charNo * 8);
                    ushort colorAddr = (ushort)((colourTable & 0x2000) + charNo * 8);

                    for (int v = 0; v < 8; v++)
                    {
                        byte data = videoMemory[charAddr];
                        byte col = videoMemory[colorAddr];
                        for (int h = 0; h < 8; h++)
                        {
                            int c = ((data >> (7 - h)) & 0x01) == 0 ? col & 0x0F : col >> 4;
                            if (c == 0) c = borderColor;
                            display.activeSurface[(my + v) * display.width + (mx + h)] = ntscPalette[c];
                        }
                        charAddr++;
                        // Both addresses advance together because each pattern row has its own
                        // colour byte.
                        colorAddr++;
                    }
                }
            }
        }

        void Draw_Graphics2(int scanLine) {
            int startSurfixel = scanLine * display.width;

            int addrStart = patternNameTable + (scanLine / 8) * 32;

            for (int x = 0; x < 32; x++) {
                int index = videoMemory[addrStart++];
                if (!patternTableFix || BitLogic.IsSet(VIDEO_MEM_4K, colourTable)) {
                    if (scanLine >= 128) {
                        if (((patternGeneratorTable >> 12) & 0x01) == 0x01) index += FRAME_WIDTH * 2;
                    } else if (scanLine >= 64) {
                        if (((patternGeneratorTable >> 11) & 0x01) == 0x01) index += FRAME_WIDTH;
                    }
                }

                ushort charAddr = (ushort)((patternGeneratorTable & 0x2000) + index * 8);
                ushort colorAddr = (ushort)((colourTable & 0x2000) + index * 8);

                byte data = videoMemory[charAddr + (scanLine % 8)];
                byte col = videoMemory[colorAddr + (scanLine % 8)];

                for (int mh2 = 0; mh2 < 8; mh2++) {
                    int c = ((data >> (7 - mh2)) & 0x01) == 0 ? col & 15 : col >> 4;
                    if (c == 0) c = borderColor;
                    display.activeSurface[startSurfixel++] = ntscPalette[c];
                }
            }
        }

        /// <summary>
        /// Draws 40 x 24 characters six pixels wide, 240 pixels in all, between 8-pixel border
        /// strips at columns 0..7 and 248..255. Name table rows are 40 bytes apart, and the only
        /// colours are textColor and borderColor.
        /// </summary>
        void Draw_Text()
        {
            for (int y = 0; y < 24; y++)
            {
                int my = y * 8;

                for (int v = 0; v < 8; v++)
                {
                    for (int h = 0; h < 8; h++)
                    {
                        display.activeSurface[(my + v) * display.width + (0 + h)] = ntscPalette[borderColor];
                        display.activeSurface[(my + v) * display.width + (248 + h)] = ntscPalette[borderColor];
                    }
                }

                for (int x = 0; x < 40; x++)
                {
                    int mx = x * 6 + 8;

                    // Get character number and font colors
                    int charNo = videoMemory[patternNameTable + y * 40 + x];

                    ushort charAddr = (ushort)(patternGeneratorTable + charNo * 8);

                    for (int v = 0; v < 8; v++)
                    {
                        byte data = videoMemory[charAddr];
                        for (int h2 = 0; h2 < 6; h2++)
                        {
                            // Only bits 7 to 2 of each pattern byte are shown; bits 1 and 0 fall
                            // outside the six-pixel cell.
                            int c = ((data >> (7 - h2)) & 0x01) == 0 ? borderColor : textColor;
                            display.activeSurface[(my + v) * display.width + (mx + h2)] = ntscPalette[c];
                        }
                        charAddr++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes 8 + 40 * 6 + 8 = 256 pixels, advancing startSurfixel across the row. Example:
        /// scanLine 17 reads names from patternNameTable + 80 and byte 1 of each pattern.
        /// </summary>
        void Draw_Text(int scanLine)
        {
            int startSurfixel = scanLine * display.width;

            for (int mh = 0; mh < 8; mh++) display.activeSurface[startSurfixel++] = ntscPalette[borderColor];

            int addrStart = patternNameTable + (scanLine / 8) * 40;

            for (int x = 0; x < 40; x++) {
                int index = videoMemory[addrStart++];

                ushort charAddr = (ushort)(patternGeneratorTable + index * 8);

                byte data = videoMemory[charAddr + (scanLine % 8)];

                for (int mh2 = 0; mh2 < 6; mh2++) {
                    int c = ((data >> (7 - mh2)) & 0x01) == 0 ? borderColor : textColor;
                    display.activeSurface[startSurfixel++] = ntscPalette[c];
                }
            }

            for (int v2 = 0; v2 < 8; v2++) display.activeSurface[startSurfixel++] = ntscPalette[borderColor];
        }

        /// <summary>
        /// Each tile is four 4 x 4 blocks of solid colour taken from two pattern bytes. The high
        /// and low nibbles of the first byte colour the top-left and top-right blocks, and those of
        /// the second byte colour the bottom ones. The tile row modulo 4 selects which byte pair of
        /// the pattern is used.
        /// </summary>
        void Draw_MultiColor()
        {
            for (int y = 0; y < 24; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // x, y is the starting position of this character
                    int my = y * 8;
                    int mx = x * 8;

                    int charNo = videoMemory[patternNameTable + y * 32 + x];

                    // Example: tile row 6 gives (6 % 4) * 2 = 4, so pattern bytes 4 and 5 are
                    // used; rows 0, 4, 8 and so on use bytes 0 and 1.
                    ushort charAddr = (ushort)(patternGeneratorTable + charNo * 8 + (y % 4) * 2);

                    byte col = (byte)(videoMemory[charAddr] >> 4);
                    if (col == 0) col = borderColor;
                    for (int v = 0; v < 4; v++)
                    {
                        for (int h = 0; h < 4; h++) display.activeSurface[(my + v) * display.width + (mx + h)] = ntscPalette[col];
                    }
                    col = (byte)(videoMemory[charAddr] & 0x0F);
                    if (col == 0) col = borderColor;
                    for (int v2 = 0; v2 < 4; v2++)
                    {
                        for (int h2 = 4; h2 < 8; h2++) display.activeSurface[(my + v2) * display.width + (mx + h2)] = ntscPalette[col];
                    }
                    col = (byte)(videoMemory[charAddr + 1] >> 4);
                    if (col == 0) col = borderColor;
                    for (int v3 = 4; v3 < 8; v3++)
                    {
                        for (int h3 = 0; h3 < 4; h3++) display.activeSurface[(my + v3) * display.width + (mx + h3)] = ntscPalette[col];
                    }
                    col = (byte)(videoMemory[charAddr + 1] & 0x0F);
                    if (col == 0) col = borderColor;
                    for (int v4 = 4; v4 < 8; v4++)
                    {
                        for (int h4 = 4; h4 < 8; h4++) display.activeSurface[(my + v4) * display.width + (mx + h4)] = ntscPalette[col];
                    }
                }
            }
        }

        void Draw_MultiColor(int scanLine) {
            int startSurfixel = scanLine * display.width;

            int addrStart = patternNameTable + (scanLine / 8) * 32;
            int y = scanLine / 8;

            for (int x = 0; x < 32; x++) {
                int charNo = videoMemory[addrStart++];

                ushort charAddr = (ushort)(patternGeneratorTable + charNo * 8 + (y % 4) * 2);
                byte data = videoMemory[charAddr + (scanLine % 8 < 4 ? 0 : 1)];

                int c = data >> 4;
                if (c == 0) c = borderColor;
                for (int mh2 = 0; mh2 < 4; mh2++) display.activeSurface[startSurfixel++] = ntscPalette[c];

                c = data & 0x0F;
                if (c == 0) c = borderColor;
                for (int mh3 = 0; mh3 < 4; mh3++) display.activeSurface[startSurfixel++] = ntscPalette[c];
            }
        }

        /// <summary>
        /// Draws all sprites over the finished frame in table order, so the lower-numbered sprite
        /// keeps a pixel where sprites overlap, and sets the collision, over-limit and index
        /// status. Sprite pixels are counted per surface pixel in collisionBuffer and sprites per
        /// line in illegalSpriteBuffer.
        /// </summary>
        void Draw_Sprites()
        {
            Array.Clear(collisionBuffer, 0, collisionBuffer.Length);
            Array.Clear(illegalSpriteBuffer, 0, illegalSpriteBuffer.Length);

            // With flickering, pixels left in inactiveOffscreen with non-zero alpha are copied
            // onto the surface before this frame's sprites; this frame's sprite pixels are then
            // also written to activeOffscreen.
            if (flickering) for (int i = 0; i < display.activeSurface.Length; i++) if (display.inactiveOffscreen[i].A != 0x00) display.activeSurface[i] = display.inactiveOffscreen[i];

            // The first pass leaves illegalSpriteIndex at the position of the first 0xD0 Y byte,
            // or at 31 if all 32 entries are read; a terminator at entry 6 gives 6.
            ushort addr = spriteAttributeTable;
            for (int n = 0; n < 32; n++)
            {
                illegalSpriteIndex = (byte)n;

                // Each attribute entry is four bytes (Y, X, pattern, colour with flag), so this
                // pass reads only Y and steps by 4.
                int dy = videoMemory[addr]; addr += 4;
                if (dy == 0xD0) break;
            }

            addr = spriteAttributeTable;
            for (int n = 0; n < 32; n++)
            {
                int dy = videoMemory[addr++];
                int dx = videoMemory[addr++];
                int charNo = videoMemory[addr++];
                int color = videoMemory[addr++];

                // A Y value of 0xD0 ends the list, and later entries are not drawn.
                if (dy == 0xD0) break;

                if (dy > 0xD0) dy -= 255; else dy++;
                // Colour byte bit 0x80 moves the sprite 32 pixels left, so X 10 becomes -22 and
                // only its pixels at X >= 0 are drawn; the low nibble is the colour.
                if ((color & 0x80) == 0x80) dx -= 32;
                color &= 0x0F;

                // Colour 0 sprites are skipped entirely, so in this pass they neither draw nor
                // count toward the line limit.
                if (color != 0x00)
                {
                    if (!bigSprites)
                    {
                        // An 8 x 8 sprite has one pattern byte per row, starting at
                        // spriteGeneratorTable + charNo * 8.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + charNo * 8);

                        if(!scaleSprites) {
                            for (int py = 0; py < 8; py++)
                            {
                                // Rows outside 0..191 are not drawn but still advance dy and
                                // patternAddr, so the next row lines up.
                                if (dy >= 0 && dy < display.height) {
                                    illegalSpriteBuffer[dy]++;
                                
                                    // The first four sprites on a line always draw; later ones
                                    // draw only if the line is in the ignore range.
                                    if (illegalSpriteBuffer[dy] < 5 || (dy >= ignoreSpriteLimitStart && dy < ignoreSpriteLimitEnd)) {
                                        byte pattern = videoMemory[patternAddr];
                                        for (int px = 0; px < 8; px++) {
                                            if (dx + px >= 0 && dx + px < display.width && ((pattern >> (7 - px)) & 0x01) == 0x01) {
                                                // The first sprite to reach a pixel colours it; a
                                                // later sprite pixel on the same spot only raises
                                                // the count and sets collisionDetected.
                                                if (collisionBuffer[(dy * display.width) + dx + px] == 0x00) {
                                                    display.activeSurface[(dy * display.width) + dx + px] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(dy * display.width) + dx + px] = ntscPalette[color];
                                                    collisionBuffer[(dy * display.width) + dx + px]++;
                                                } else {
                                                    collisionBuffer[(dy * display.width) + dx + px]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }

                                        // Past the fourth sprite on a line, the over-limit flag is
                                        // set even when the ignore range lets the sprite draw; the
                                        // sprite number is stored only while illegalSpriteIndex is
                                        // still 0.
                                        if (illegalSpriteBuffer[dy] > 4) {
                                            illegalSpriteDetected = true;
                                            if (illegalSpriteIndex == 0x00) illegalSpriteIndex = (byte)n;
                                        }
                                    } else {
                                        illegalSpriteDetected = true;
                                        if (illegalSpriteIndex == 0x00) illegalSpriteIndex = (byte)n;
                                    }

                                    patternAddr++;
                                    dy++;
                                } else {
                                    patternAddr++;
                                    dy++;
                                }
                            }
                        } else {
                            // Magnified 8 x 8: each set bit becomes a 2 x 2 block at (dx + px * 2,
                            // dy + py * 2), with each pixel clipped separately. This branch does
                            // not count sprites per line, so the four-sprite limit is not applied
                            // here.
                            for (int py = 0; py < 8; py++) {
                                byte pattern = videoMemory[patternAddr];
                                for (int px = 0; px < 8; px++) {
                                    if (((pattern >> (7 - px)) & 0x01) == 0x01) {
                                        int ddy = dy + py * 2;
                                        int ddx = dx + px * 2;
                                        // qy covers the two rows of the block by incrementing ddy,
                                        // and the two tests below cover its two columns.
                                        for (int qy = 0; qy < 2; qy++) { 
                                            if (ddy >= 0 && ddy < display.height && ddx >= 0 && ddx < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                    collisionDetected = true;
                                                }
                                            }

                                            if (ddy >= 0 && ddy < display.height && (ddx + 1) >= 0 && (ddx + 1) < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx + 1] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            ddy++;
                                        }
                                    }
                                }
                                patternAddr++;
                            }
                        }
                    }
                    else
                    {
                        // A 16 x 16 sprite ignores the low two bits of charNo. The left column
                        // takes 16 rows from bytes 0..15 and the right column from bytes 16..31.
                        // Example: charNo 7 becomes 4, with left rows at spriteGeneratorTable +
                        // 0x20 and right rows at + 0x30.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + (charNo & 0xFC) * 8);

                        if (!scaleSprites) {
                            for (int py = 0; py < 16; py++) {
                                if (dy >= 0 && dy < display.height) {
                                    illegalSpriteBuffer[dy]++;

                                    if (illegalSpriteBuffer[dy] < 5 || (dy >= ignoreSpriteLimitStart && dy < ignoreSpriteLimitEnd)) {
                                        byte pattern = videoMemory[patternAddr];
                                        byte pattern2 = videoMemory[patternAddr + 16];
                                        for (int px = 0; px < 8; px++) {
                                            if (dx + px >= 0 && dx + px < display.width && ((pattern >> (7 - px)) & 0x01) == 0x01) {
                                                if (collisionBuffer[(dy * display.width) + dx + px] == 0x00) {
                                                    display.activeSurface[(dy * display.width) + dx + px] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(dy * display.width) + dx + px] = ntscPalette[color];
                                                    collisionBuffer[(dy * display.width) + dx + px]++;
                                                } else {
                                                    collisionBuffer[(dy * display.width) + dx + px]++;
                                                    collisionDetected = true;
                                                }
                                            }

                                            // pattern2 supplies the right 8 pixels, at dx + 8 to
                                            // dx + 15.
                                            if (dx + px + 8 >= 0 && dx + px + 8 < display.width && ((pattern2 >> (7 - px)) & 0x01) == 0x01) {
                                                if (collisionBuffer[(dy * display.width) + dx + px + 8] == 0x00) {
                                                    display.activeSurface[(dy * display.width) + dx + px + 8] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(dy * display.width) + dx + px + 8] = ntscPalette[color];
                                                    collisionBuffer[(dy * display.width) + dx + px + 8]++;
                                                } else {
                                                    collisionBuffer[(dy * display.width) + dx + px + 8]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                        if (illegalSpriteBuffer[dy] > 4) {
                                            illegalSpriteDetected = true;
                                            if (illegalSpriteIndex == 0x00) illegalSpriteIndex = (byte)n;
                                        }
                                    } else {
                                        illegalSpriteDetected = true;
                                        if (illegalSpriteIndex == 0x00) illegalSpriteIndex = (byte)n;
                                    }
                                
                                    patternAddr++;
                                    dy++;
                                } else {
                                    patternAddr++;
                                    dy++;
                                }
                            }
                        } else {
                            // Magnified 16 x 16: the 16 source rows are drawn two lines tall and
                            // each bit two pixels wide, 32 x 32 on screen, with the right half
                            // starting at dx + 16. This branch does not count sprites per line
                            // either.
                            for (int py = 0; py < 16; py++) {
                                byte pattern = videoMemory[patternAddr];
                                byte pattern2 = videoMemory[patternAddr + 16];
                                for (int px = 0; px < 8; px++) {
                                    if (((pattern >> (7 - px)) & 0x01) == 0x01) {
                                        int ddy = dy + py * 2;
                                        int ddx = dx + px * 2;
                                        for (int qy = 0; qy < 2; qy++) {
                                            if (ddy >= 0 && ddy < display.height && ddx >= 0 && ddx < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                    collisionDetected = true;
                                                }
                                            }

                                            if (ddy >= 0 && ddy < display.height && (ddx + 1) >= 0 && (ddx + 1) < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx + 1] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            ddy++;
                                        }
                                    }

                                    if (((pattern2 >> (7 - px)) & 0x01) == 0x01) {
                                        int ddy = dy + py * 2;
                                        // (px + 8) * 2 places the right half, so px 0 lands at dx
                                        // + 16.
                                        int ddx = dx + (px + 8) * 2;
                                        for (int qy = 0; qy < 2; qy++) {
                                            if (ddy >= 0 && ddy < display.height && ddx >= 0 && ddx < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx]++;
                                                    collisionDetected = true;
                                                }
                                            }

                                            if (ddy >= 0 && ddy < display.height && (ddx + 1) >= 0 && (ddx + 1) < display.width) {
                                                if (collisionBuffer[(ddy * display.width) + ddx + 1] == 0x00) {
                                                    display.activeSurface[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    if (flickering) display.activeOffscreen[(ddy * display.width) + ddx + 1] = ntscPalette[color];
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                } else {
                                                    collisionBuffer[(ddy * display.width) + ddx + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                            ddy++;
                                        }
                                    }
                                }
                                patternAddr++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the sprites that cross one line, in table order, after that line's background, and
        /// updates the status fields. collisionBuffer2 holds one count per pixel of this line, and
        /// numSprites counts the sprites found on it.
        /// </summary>
        void Draw_Sprites(int scanLine)
        {
            Array.Clear(collisionBuffer2, 0, collisionBuffer2.Length);

            // plotPixel is the surface index of the line's first pixel, so sprite pixel x goes to
            // plotPixel + x.
            int plotPixel = scanLine * display.width;

            int numSprites = 0;

            // Same flicker copy as the whole-frame pass, limited to this row.
            if (flickering) for (int i = 0; i < display.width; i++) if (display.inactiveOffscreen[plotPixel + i].A != 0x00) display.activeSurface[plotPixel + i] = display.inactiveOffscreen[plotPixel + i];

            ushort addr = spriteAttributeTable;
            // A zero index becomes 31 here, so the terminator and over-limit checks below can only
            // lower it; a port 1 read sets it back to 0.
            if (illegalSpriteIndex == 0x00) illegalSpriteIndex = 31;

            for (int n = 0; n < 32; n++)
            {
                int dy = videoMemory[addr++];
                // When the list ends before the current index, the index drops to the terminator's
                // position; otherwise it is kept.
                if (dy == 0xD0) {
                    if (n >= illegalSpriteIndex) break;
                    illegalSpriteIndex = (byte)n;
                    break;
                }

                if (dy > 0xD0) dy -= 255; else dy++;
                if (scanLine < dy || scanLine >= dy + (8 + (bigSprites ? 8 : 0)) * (scaleSprites ? 2 : 1))
                {
                    // The other three attribute bytes are skipped to keep the four-byte stride.
                    addr += 3;
                    continue;
                }

                int dx = videoMemory[addr++];
                int charNo = videoMemory[addr++];
                int color = videoMemory[addr++];

                if ((color & 0x80) == 0x80) dx -= 32;
                color &= 0x0F;

                // Every sprite on the line counts toward the limit here, colour 0 ones included,
                // and the lowest-numbered sprite past the fourth is recorded.
                numSprites++;
                if (numSprites > 4)
                {
                    illegalSpriteDetected = true;
                    if (n < illegalSpriteIndex) illegalSpriteIndex = (byte)n;
                }

                if (color == 0x00) continue;
                // Sprites past the fourth are not drawn unless the line is in the ignore range.
                if (numSprites > 4 && (scanLine < ignoreSpriteLimitStart || scanLine >= ignoreSpriteLimitEnd)) continue;

                if (!bigSprites)
                {
                    if (!scaleSprites) {
                        // The pattern row is the line's distance from the sprite's top: scanLine
                        // 105 with dy 100 reads byte 5.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + charNo * 8 + (scanLine - dy));

                        byte pattern = videoMemory[patternAddr];
                        for (int px = 0; px < 8; px++) {
                            if (dx + px >= 0 && dx + px < display.width && (((pattern >> (7 - px)) & 0x01) == 0x01)) {
                                if (collisionBuffer2[dx + px] == 0x00) {
                                    display.activeSurface[plotPixel + dx + px] = ntscPalette[color];
                                    if (flickering) display.activeOffscreen[plotPixel + dx + px] = ntscPalette[color];
                                    collisionBuffer2[dx + px]++;
                                } else {
                                    collisionBuffer2[dx + px]++;
                                    collisionDetected = true;
                                }
                            }
                        }
                    } else {
                        // Magnified sprites repeat each source row twice: scanLine 105 with dy 100
                        // reads byte 5 / 2 = 2. Each set bit then fills two adjacent pixels.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + charNo * 8 + (scanLine - dy) / 2);

                        byte pattern = videoMemory[patternAddr];
                        for (int px = 0; px < 8; px++) {
                            if (((pattern >> (7 - px)) & 0x01) == 0x01) {
                                if (dx + px * 2 >= 0 && dx + px * 2 < display.width) {
                                    if (collisionBuffer2[dx + px * 2] == 0x00) {
                                        display.activeSurface[plotPixel + dx + px * 2] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + px * 2] = ntscPalette[color];
                                        collisionBuffer2[dx + px * 2]++;
                                    } else {
                                        collisionBuffer2[dx + px * 2]++;
                                        collisionDetected = true;
                                    }
                                }

                                if (dx + px * 2 + 1 >= 0 && dx + px * 2 + 1 < display.width) {
                                    if (collisionBuffer2[dx + px * 2 + 1] == 0x00) {
                                        display.activeSurface[plotPixel + dx + px * 2 + 1] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + px * 2 + 1] = ntscPalette[color];
                                        collisionBuffer2[dx + px * 2 + 1]++;
                                    } else {
                                        collisionBuffer2[dx + px * 2 + 1]++;
                                        collisionDetected = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (!scaleSprites) {
                        // Big sprites use charNo & 0xFC and a 16-row left column; the right
                        // column's byte for the same row is 16 bytes further on.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + (charNo & 0xFC) * 8 + (scanLine - dy));

                        byte pattern = videoMemory[patternAddr];
                        byte pattern2 = videoMemory[patternAddr + 16];
                        for (int px = 0; px < 8; px++) {
                            if (dx + px >= 0 && dx + px < display.width && ((pattern >> (7 - px)) & 0x01) == 0x01) {
                                if (collisionBuffer2[dx + px] == 0x00) {
                                    display.activeSurface[plotPixel + dx + px] = ntscPalette[color];
                                    if (flickering) display.activeOffscreen[plotPixel + dx + px] = ntscPalette[color];
                                    collisionBuffer2[dx + px]++;
                                } else {
                                    collisionBuffer2[dx + px]++;
                                    collisionDetected = true;
                                }
                            }

                            if (dx + px + 8 >= 0 && dx + px + 8 < display.width && ((pattern2 >> (7 - px)) & 0x01) == 0x01) {
                                if (collisionBuffer2[dx + px + 8] == 0x00) {
                                    display.activeSurface[plotPixel + dx + px + 8] = ntscPalette[color];
                                    if (flickering) display.activeOffscreen[plotPixel + dx + px + 8] = ntscPalette[color];
                                    collisionBuffer2[dx + px + 8]++;
                                } else {
                                    collisionBuffer2[dx + px + 8]++;
                                    collisionDetected = true;
                                }
                            }
                        }
                    } else {
                        // Big magnified: the source row is (scanLine - dy) / 2, in 0..15. The left
                        // half covers dx to dx + 15 and the right half dx + 16 to dx + 31.
                        ushort patternAddr = (ushort)(spriteGeneratorTable + (charNo & 0xFC) * 8 + (scanLine - dy) / 2);

                        byte pattern = videoMemory[patternAddr];
                        byte pattern2 = videoMemory[patternAddr + 16];
                        for (int px = 0; px < 8; px++) {
                            if (((pattern >> (7 - px)) & 0x01) == 0x01) {
                                if (dx + px * 2 >= 0 && dx + px * 2 < display.width) {
                                    if (collisionBuffer2[dx + px * 2] == 0x00) {
                                        display.activeSurface[plotPixel + dx + px * 2] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + px * 2] = ntscPalette[color];
                                        collisionBuffer2[dx + px * 2]++;
                                    } else {
                                        collisionBuffer2[dx + px * 2]++;
                                        collisionDetected = true;
                                    }
                                }

                                if (dx + px * 2 + 1 >= 0 && dx + px * 2 + 1 < display.width) {
                                    if (collisionBuffer2[dx + px * 2 + 1] == 0x00) {
                                        display.activeSurface[plotPixel + dx + px * 2 + 1] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + px * 2 + 1] = ntscPalette[color];
                                        collisionBuffer2[dx + px * 2 + 1]++;
                                    } else {
                                        collisionBuffer2[dx + px * 2 + 1]++;
                                        collisionDetected = true;
                                    }
                                }
                            }

                            if (((pattern2 >> (7 - px)) & 0x01) == 0x01) {
                                if (dx + (px + 8) * 2 >= 0 && dx + (px + 8) * 2 < display.width) {
                                    if (collisionBuffer2[dx + (px + 8) * 2] == 0x00) {
                                        display.activeSurface[plotPixel + dx + (px + 8) * 2] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + (px + 8) * 2] = ntscPalette[color];
                                        collisionBuffer2[dx + (px + 8) * 2]++;
                                    } else {
                                        collisionBuffer2[dx + (px + 8) * 2]++;
                                        collisionDetected = true;
                                    }
                                }

                                if (dx + (px + 8) * 2 + 1 >= 0 && dx + (px + 8) * 2 + 1 < display.width) {
                                    if (collisionBuffer2[dx + (px + 8) * 2 + 1] == 0x00) {
                                        display.activeSurface[plotPixel + dx + (px + 8) * 2 + 1] = ntscPalette[color];
                                        if (flickering) display.activeOffscreen[plotPixel + dx + (px + 8) * 2 + 1] = ntscPalette[color];
                                        collisionBuffer2[dx + (px + 8) * 2 + 1]++;
                                    } else {
                                        collisionBuffer2[dx + (px + 8) * 2 + 1]++;
                                        collisionDetected = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the latch, interrupt, mode, beam, colour, sprite status and table fields, then
        /// all 16 KB of video memory. SetSnapshot reads them back in the same order and types, so a
        /// field added here has to be added at the same place there.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            // The latch is stored as a uint so its uint.MaxValue empty marker survives the round
            // trip.
            snapshot.Write(portFirstByteReceived);
            snapshot.Write(readAheadBuffer);

            snapshot.Write(generateIRQ);
            snapshot.Write(enabledIRQ);

            snapshot.Write(blankScreen);
            snapshot.Write(videoMode);
            snapshot.Write(videoMemoryMode);
            snapshot.Write(videoMemoryAddress);

            snapshot.Write(updateCycle);
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);

            snapshot.Write(borderColor);
            snapshot.Write(textColor);

            snapshot.Write(bigSprites);
            snapshot.Write(scaleSprites);
            snapshot.Write(collisionDetected);
            snapshot.Write(illegalSpriteIndex);
            snapshot.Write(illegalSpriteDetected);

            snapshot.Write(colourTable);
            snapshot.Write(patternNameTable);
            snapshot.Write(patternGeneratorTable);
            snapshot.Write(spriteAttributeTable);
            snapshot.Write(spriteGeneratorTable);

            snapshot.Write(videoMemory);

            return true;
        }

        /// <summary>
        /// Restores fields in exactly the order and types GetSnapshot wrote; any mismatch would
        /// shift every later value. videoMemory is passed to ReadBytes rather than reassigned, so
        /// the array the drawing code reads stays the same object.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            portFirstByteReceived = snapshot.ReadUInt();
            readAheadBuffer = snapshot.ReadByte();

            generateIRQ = snapshot.ReadBoolean();
            enabledIRQ = snapshot.ReadBoolean();

            blankScreen = snapshot.ReadBoolean();
            videoMode = snapshot.ReadByte();
            videoMemoryMode = snapshot.ReadUShort();
            videoMemoryAddress = snapshot.ReadUShort();

            updateCycle = snapshot.ReadBoolean();
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();

            borderColor = snapshot.ReadByte();
            textColor = snapshot.ReadByte();

            bigSprites = snapshot.ReadBoolean();
            scaleSprites = snapshot.ReadBoolean();
            collisionDetected = snapshot.ReadBoolean();
            illegalSpriteIndex = snapshot.ReadByte();
            illegalSpriteDetected = snapshot.ReadBoolean();

            colourTable = snapshot.ReadUShort();
            patternNameTable = snapshot.ReadUShort();
            patternGeneratorTable = snapshot.ReadUShort();
            spriteAttributeTable = snapshot.ReadUShort();
            spriteGeneratorTable = snapshot.ReadUShort();

            snapshot.ReadBytes(videoMemory);

            return true;
        }

        /// <summary>
        /// Fills the first 20 rows of dataBlock with register and beam values, using rows whose
        /// Data is null as separators. Each Status is true when checkState is given and its value
        /// differs, so a viewer can mark changed fields. The list must already hold at least 20
        /// entries, since this method adds none.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, TMS9918A checkState)
        {
            int item = -1;
            dataBlock[++item].Data = "Generate IRQ"; dataBlock[item].Value = generateIRQ ? "Yes" : "No"; dataBlock[item].Status = (checkState == null ? false : (generateIRQ != checkState.generateIRQ) ? true : false);
            dataBlock[++item].Data = null;
            // Video mode shows the three videoMode bits in binary, or Off while the screen is
            // blanked.
            dataBlock[++item].Data = "Video mode"; dataBlock[item].Value = blankScreen ? "Off" : (Text.ToBinary(videoMode, "111")); dataBlock[item].Status = (checkState == null ? false : (videoMode != checkState.videoMode) ? true : false);
            dataBlock[++item].Data = "Memory mode"; dataBlock[item].Value = videoMemoryMode == VIDEO_MEM_16K ? "16KB" : "4KB"; dataBlock[item].Status = (checkState == null ? false : (videoMemoryMode != checkState.videoMemoryMode) ? true : false);
            dataBlock[++item].Data = "Memory address"; dataBlock[item].Value = videoMemoryAddress.ToString("X4"); dataBlock[item].Status = (checkState == null ? false : (videoMemoryAddress != checkState.videoMemoryAddress) ? true : false);
            dataBlock[++item].Data = null;
            dataBlock[++item].Data = "Frame"; dataBlock[item].Value = display.counter.ToString(); dataBlock[item].Status = (checkState == null ? false : (display.counter != checkState.display.counter) ? true : false);
            dataBlock[++item].Data = "Scan Y"; dataBlock[item].Value = verticalPos.ToString(); dataBlock[item].Status = (checkState == null ? false : (verticalPos != checkState.verticalPos) ? true : false);
            dataBlock[++item].Data = "Scan X"; dataBlock[item].Value = horizontalPos.ToString(); dataBlock[item].Status = (checkState == null ? false : (horizontalPos != checkState.horizontalPos) ? true : false);
            // Screen Y and X subtract the drawable starts 40 and 63, so they are negative before
            // the visible area; Screen Y 0 is verticalPos 40.
            dataBlock[++item].Data = "Screen Y"; dataBlock[item].Value = (verticalPos - VERTICAL_DRAWABLE_START).ToString(); dataBlock[item].Status = (checkState == null ? false : (verticalPos != checkState.verticalPos) ? true : false);
            dataBlock[++item].Data = "Screen X"; dataBlock[item].Value = (horizontalPos - HORIZONTAL_DRAWABLE_START).ToString(); dataBlock[item].Status = (checkState == null ? false : (horizontalPos != checkState.horizontalPos) ? true : false);
            dataBlock[++item].Data = null;
            dataBlock[++item].Data = "Border color"; dataBlock[item].Value = borderColor.ToString(); dataBlock[item].Status = (checkState == null ? false : (borderColor != checkState.borderColor) ? true : false);
            dataBlock[++item].Data = "Text color"; dataBlock[item].Value = textColor.ToString(); dataBlock[item].Status = (checkState == null ? false : (textColor != checkState.textColor) ? true : false);
            dataBlock[++item].Data = null;
            // In Graphics2 mode the colour and pattern tables show only their 0x2000 bit, the part
            // Draw_Graphics2 uses as a base.
            dataBlock[++item].Data = "Colour Table"; dataBlock[item].Value = "$" + (videoMode == 0x02 ? (colourTable & 0x2000).ToString("X4") : colourTable.ToString("X4")); dataBlock[item].Status = (checkState == null ? false : (colourTable != checkState.colourTable) ? true : false);
            dataBlock[++item].Data = "PatNam Table"; dataBlock[item].Value = "$" + patternNameTable.ToString("X4"); dataBlock[item].Status = (checkState == null ? false : (patternNameTable != checkState.patternNameTable) ? true : false);
            dataBlock[++item].Data = "PatGen Table"; dataBlock[item].Value = "$" + (videoMode == 0x02 ? (patternGeneratorTable & 0x2000).ToString("X4") : patternGeneratorTable.ToString("X4")); dataBlock[item].Status = (checkState == null ? false : (patternGeneratorTable != checkState.patternGeneratorTable) ? true : false);
            dataBlock[++item].Data = "SprAtr Table"; dataBlock[item].Value = "$" + spriteAttributeTable.ToString("X4"); dataBlock[item].Status = (checkState == null ? false : (spriteAttributeTable != checkState.spriteAttributeTable) ? true : false);
            dataBlock[++item].Data = "SprGen Table"; dataBlock[item].Value = "$" + spriteGeneratorTable.ToString("X4"); dataBlock[item].Status = (checkState == null ? false : (spriteGeneratorTable != checkState.spriteGeneratorTable) ? true : false);

            return true;
        }

        /// <summary>
        /// Writes four fixed rows. When sprites can show (screen on and not Text mode), it adds a
        /// separator plus Position and Pat/Color rows for each sprite up to the 0xD0 terminator. It
        /// grows dataBlock as needed and then trims rows left over from an earlier, longer call.
        /// Per-sprite Status is always false.
        /// </summary>
        public bool GetSpriteStatus(List<DataValue> dataBlock, TMS9918A checkState)
        {
            int item = -1;
            dataBlock[++item].Data = "Support"; dataBlock[item].Value = !blankScreen && videoMode != 0x01 ? "On" : "Off"; dataBlock[item].Status = (checkState == null ? false : (blankScreen != checkState.blankScreen || videoMode != checkState.videoMode) ? true : false);
            dataBlock[++item].Data = "Size"; dataBlock[item].Value = bigSprites ? "16x16" : "8x8"; dataBlock[item].Status = (checkState == null ? false : (bigSprites != checkState.bigSprites) ? true : false);
            dataBlock[++item].Data = "Scaling"; dataBlock[item].Value = scaleSprites ? "On" : "Off"; dataBlock[item].Status = (checkState == null ? false : (scaleSprites != checkState.scaleSprites) ? true : false);
            dataBlock[++item].Data = "Collision"; dataBlock[item].Value = collisionDetected ? "Yes" : "No"; dataBlock[item].Status = (checkState == null ? false : (collisionDetected != checkState.collisionDetected) ? true : false);

            if (!blankScreen && videoMode != 0x01)
            {
                ushort addr = spriteAttributeTable;

                for (int n = 0; n < 32; n++)
                {
                    // The guard adds a row before each ++item when the list is too short, so item
                    // never indexes past its end.
                    if (dataBlock.Count - 1 <= item) dataBlock.Add(new DataValue { Status = false });
                    dataBlock[++item].Data = null;

                    int dy = videoMemory[addr++];
                    int dx = videoMemory[addr++];
                    int charNo = videoMemory[addr++];
                    int color = videoMemory[addr++];
                    // The separator for the terminator entry is already added, so a list ending at
                    // entry 2 gives 4 + 2 * 3 + 1 = 11 rows.
                    if (dy == 0xD0) break;

                    if ((color & 0x80) == 0x80) dx -= 32;
                    color &= 0x0F;

                    if (dataBlock.Count - 1 <= item) dataBlock.Add(new DataValue { Status = false });
                    // Position shows the raw Y byte and the X after the 0x80 shift, not the
                    // adjusted Y used for drawing.
                    dataBlock[++item].Data = "Position"; dataBlock[item].Value = dy.ToString() + "," + dx.ToString(); dataBlock[item].Status = false;
                    if (dataBlock.Count - 1 <= item) dataBlock.Add(new DataValue { Status = false });
                    dataBlock[++item].Data = "Pat/Color"; dataBlock[item].Value = charNo.ToString() + "/" + color.ToString(); dataBlock[item].Status = false;
                }
            }

            while (dataBlock.Count > item + 1) dataBlock.RemoveAt(item + 1);

            return true;
        }
    }
}
