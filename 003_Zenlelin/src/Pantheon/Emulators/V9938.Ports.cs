/*
 * Emulates a video display processor's I/O ports and its line timing. Port_Reading and
 * Port_Writing serve port 0 (VRAM data), port 1 (status reads, and register or address writes),
 * port 2 (palette data) and port 3 (indirect register writes). They update register fields, the
 * VRAM address pointer and command state that the rest of the class shares. A port 1 write takes
 * two bytes: the first waits in portFirstByteReceived, with uint.MaxValue meaning empty, and any
 * port 0 access or status read drops it. Run moves the beam, draws visible lines, raises frame and
 * line interrupt flags and passes them to the CPU.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        /// <summary>
        /// Picks the surface height from overscan and verticalSizeExtended. It builds a new Display
        /// and hands it to the device only when none exists or the height differs, so repeated
        /// calls with the same settings keep the current surface.
        /// </summary>
        private void SetUpDisplay()
        {
            // set up display type
            if (overscan && verticalSizeExtended)
            {
                // Exactly one of the three blocks matches for any pair of flag values. Overscan
                // changes the height only when verticalSizeExtended is also set.
                if (display == null || display.height != SCREEN_HEIGHT_OVERSCAN)
                {
                    display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT_OVERSCAN, ntscPalette, SCREEN_ASPECT_RATIO, flickering);
                    device.display = display;
                }
            }
            if (!overscan && verticalSizeExtended)
            {
                if (display == null || display.height != SCREEN_HEIGHT_EXT)
                {
                    display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT_EXT, ntscPalette, SCREEN_ASPECT_RATIO, flickering);
                    device.display = display;
                }
            }
            if (!verticalSizeExtended)
            {
                if (display == null || display.height != SCREEN_HEIGHT)
                {
                    display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, ntscPalette, SCREEN_ASPECT_RATIO, flickering);
                    device.display = display;
                }
            }

            // allocate variables used for sprite rendering
            if (fullScreenUpdate)
            {
                // Sprite buffers are sized to the current surface and reallocated on every call in
                // full-screen mode, even when the display was kept. In per-line mode they are not
                // touched here.
                collisionBuffer = new byte[display.activeSurface.Length];
                spriteColorBuffer = new byte[display.activeSurface.Length];
            }
        }

        /// <summary>
        /// Fills all 32*64*64 = 131072 entries, indexed by (y&lt;&lt;12)+(j&lt;&lt;6)+k. r = y+j, g
        /// = y+k and b = (5y-2j-k)/4 are each clamped to 0..31 and scaled by 8. For example, y=16,
        /// j=4, k=0 gives r=20, g=16, b=18, so index 65792 holds (160,128,144).
        /// </summary>
        private void CreateYJKPalette()
        {
            yjkPalette = new Color[131072];
            for (int y = 0; y < 32; y++)
            {
                for (int j = 0; j < 64; j++)
                {
                    for (int k = 0; k < 64; k++)
                    {
                        // j and k are read as 6-bit two's complement values, so for example j=40
                        // becomes -24.
                        int j2 = j >= 32 ? -(64 - j) : j;
                        int k2 = k >= 32 ? -(64 - k) : k;
                        int r = y + j2; if (r < 0) r = 0; if (r > 31) r = 31;
                        int g = y + k2; if (g < 0) g = 0; if (g > 31) g = 31;
                        // C# integer division truncates toward zero before the clamp, so -5/4
                        // gives -1, which the clamp then raises to 0.
                        int b = (5 * y - 2 * j2 - k2) / 4; if (b < 0) b = 0; if (b > 31) b = 31;
                        yjkPalette[(y << 12) + (j << 6) + k] = new Color((byte)(r * 8), (byte)(g * 8), (byte)(b * 8));
                    }
                }
            }
        }

        #region Port Reading
        /// <summary>
        /// Only ports 0 and 1 produce data. Both reads cancel a half-written port 1 pair.
        /// </summary>
        public byte Port_Reading(int port)
        {
            switch (port)
            {
                // Returns the byte fetched by the previous read or read-address setup, then
                // prefetches the byte at the current address and advances. A read therefore always
                // lags one byte behind the pointer.
                case 0x00:
                    portFirstByteReceived = uint.MaxValue;
                    byte readValue = readAheadBuffer;
                    readAheadBuffer = videoMemory[videoMemoryAddress];
                    // videoMemoryMode holds the VRAM size set by register 8, so size minus one
                    // serves as the wrap mask. This relies on the size being a power of two.
                    uint videoBankMask = videoMemoryMode - 1;
                    // In video modes below 8, unless memoryAddressFix is set, the pointer wraps
                    // within 16K. For example, 0x3FFF advances to 0.
                    if (!memoryAddressFix && videoMode < 8) videoBankMask = VIDEO_MEM_16K - 1;
                    videoMemoryAddress = (videoMemoryAddress + 1) & videoBankMask;
                    return readValue;
                // Returns the status register chosen by register 15.
                case 0x01:
                    portFirstByteReceived = uint.MaxValue;
                    byte value = 0;
                    switch (activeStatusRegister)
                    {
                        // The illegal sprite index fills the low bits. Bits 0x20, 0x40 and 0x80
                        // are ORed in for collision, illegal sprite (unless ignoreIllegalSprite is
                        // set) and the frame interrupt. Reading clears these flags.
                        case 0:
                            value = illegalSpriteIndex;
                            value |= BitLogic.SetBit(0x20, collisionDetected);
                            value |= BitLogic.SetBit(0x40, !ignoreIllegalSprite && illegalSpriteDetected);
                            value |= BitLogic.SetBit(0x80, enabledIRQ);
                            collisionDetected = false;
                            illegalSpriteIndex = 0;
                            illegalSpriteDetected = false;
                            // With irqStatusFix, enabledIRQ stays set after the read. Run then
                            // does not raise the frame flag again while it is still set.
                            if (!irqStatusFix) enabledIRQ = false;
                            if (lineIRQOverflow) enabledLineIRQ = false;
                            // Clearing pendIRQ stops Run from asserting the frame interrupt again
                            // until the next frame end.
                            pendIRQ = false;
                            break;
                        case 1:
                            // With lineIRQStatusFix, bit 0 is worked out from the current line
                            // rather than from the latched flag.
                            if (lineIRQStatusFix)
                            {
                                //FUNIV issue - proper calculation has to be determined
                                int newLineIRQPosition = lineIRQPosition + lineIRQFix;
                                // The target is lineIRQPosition + lineIRQFix - displayStartLine,
                                // with 255 added when it is negative. For example, 10 + 0 - 20 =
                                // -10 becomes 245.
                                newLineIRQPosition -= (int)displayStartLine;
                                if (newLineIRQPosition < 0) newLineIRQPosition += 255;

                                // The bit is set when the line counted from the visible start
                                // equals the target. With lineIRQOverscan it is also set on the
                                // last visible line.
                                if ((verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START) == newLineIRQPosition)
                                     || (lineIRQOverscan && verticalPos == (verticalSizeExtended ? (overscan ? VERTICAL_VISIBLE_END_OVERSCAN : VERTICAL_VISIBLE_END_EXT) : VERTICAL_VISIBLE_END) - 1))
                                {
                                    value |= BitLogic.SetBit(0x01, true);
                                }
                                else
                                {
                                    value |= BitLogic.SetBit(0x01, false);
                                }
                            }
                            else
                            {
                                value |= BitLogic.SetBit(0x01, enabledLineIRQ);
                            }
                            // Both branches end by clearing the latched line flag, so each line
                            // interrupt is reported once through this register.
                            enabledLineIRQ = false;
                            break;
                        // Starts from 0x0C. Bit 7 is transfer ready, bit 6 vertical blanking, bit
                        // 5 horizontal blanking, bit 4 color found and bit 0 command busy.
                        case 2:
                            //RMUSIC hack
                            value = 0x0C;
                            // When transferReadyFlag and transferReadyPend are both set, bit 7 is
                            // reported for one read only, because the flag is cleared here.
                            if (transferReadyFlag && transferReadyPend)
                            {
                                transferReadyFlag = false;
                                value |= 0x80;
                            }
                            else if (transferReady || transferReadyFix)
                                value |= 0x80;


                            // Bit 6 is set outside the vertical visible range for the current
                            // vertical size. The end bound used here ignores overscan.
                            if ((verticalPos < (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START)) || (verticalPos >= (verticalSizeExtended ? VERTICAL_VISIBLE_END_EXT : VERTICAL_VISIBLE_END))) value |= 0x40;

                            if ((horizontalPos < HORIZONTAL_VISIBLE_START) || (horizontalPos >= HORIZONTAL_VISIBLE_END)) value |= 0x20;
                            // A command counts as busy while it runs and while Run is still
                            // counting down commandExecutionTime.
                            if (commandExecution || commandExecutionTime > 0) value |= 0x01;
                            if (colorFound) value |= 0x10;
                            break;
                        // While a command with code 10 in its upper four bits runs, each read
                        // returns one pixel from Get_Point and steps the transfer position.
                        // Otherwise the read returns sourceColor.
                        case 7:
                            if (commandExecution && (commandRegister >> 4) == 10)
                            {
                                value = Get_Point((int)currentY, (int)currentX);
                                uint modSizeX = sizeX;

                                // MashRage hack
                                if (sizeXFixCmdA)
                                {
                                    // With sizeXFixCmdA, a width of 0 means a full line: 256 in
                                    // GRAPHICS_MODE_4 and mode 28, and 512 in modes 16 and 20.
                                    if (videoMode == GRAPHICS_MODE_4) modSizeX = sizeX == 0 ? 256 : sizeX;
                                    if (videoMode == 16) modSizeX = sizeX == 0 ? 512 : sizeX;
                                    if (videoMode == 20) modSizeX = sizeX == 0 ? 512 : sizeX;
                                    if (videoMode == 28) modSizeX = sizeX == 0 ? 256 : sizeX;
                                }


                                // Argument bit 0x04 makes X run downward. The row wraps back to
                                // sourceX after modSizeX pixels; for example, with sourceX=10 and
                                // width 4, reads cover 10 to 13 and then reset.
                                if (BitLogic.IsSet(4, argumentRegister))
                                {
                                    currentX--;
                                    if (currentX <= sourceX - modSizeX) currentX = sourceX;
                                }
                                else
                                {
                                    currentX++;
                                    if (currentX >= sourceX + modSizeX) currentX = sourceX;
                                }

                                // Y steps only when X has wrapped back to its start, which happens
                                // once per finished row.
                                if (currentX == sourceX)
                                {
                                    // Argument bit 0x08 makes Y run upward. After sizeY rows the
                                    // command stops and transfer ready drops.
                                    if (BitLogic.IsSet(8, argumentRegister))
                                    {
                                        currentY--;
                                        if (currentY <= sourceY - sizeY)
                                        {
                                            commandExecution = false;
                                            transferReady = false;
                                        }
                                    }
                                    else
                                    {
                                        currentY++;
                                        if (currentY >= sourceY + sizeY)
                                        {
                                            commandExecution = false;
                                            transferReady = false;
                                        }
                                    }
                                }
                            }
                            else
                                value = sourceColor;
                            break;
                        case 8:
                            // Returns the low 8 bits of colorPosition.
                            value = (byte)colorPosition;
                            break;
                        case 9:
                            // Every upper bit is set. Bit 0 is bit 8 of colorPosition, so it is 1
                            // when colorPosition is 256 or more.
                            value = 0b11111110;
                            if (colorPosition < 256) value |= 0x00;
                            else value |= 0x01;
                            break;
                        default:
                            // Status registers not handled above are logged and read as 0.
                            Console.WriteLine("Status register not supported:" + activeStatusRegister.ToString());
                            break;
                    }
                    return value;
            }

            // Ports 2 and 3, and any other port, read as 0.
            return 0x00;
        }
        #endregion

        #region Port Writing
        public void Port_Writing(int port, byte val)
        {
            switch (port)
            {
                // Stores the byte and mirrors it into the read-ahead buffer, so a following read
                // returns what was just written. The address then wraps by the same rule as a port
                // 0 read.
                case 0x00:
                    portFirstByteReceived = uint.MaxValue;
                    videoMemory[videoMemoryAddress] = val;
                    readAheadBuffer = val;
                    uint videoBankMask = videoMemoryMode - 1;
                    if (!memoryAddressFix && videoMode < 8) videoBankMask = VIDEO_MEM_16K - 1;
                    videoMemoryAddress = (videoMemoryAddress + 1) & videoBankMask;
                    break;
                // A byte that arrives while nothing is pending is only stored (see the else
                // branch). The next byte completes the pair.
                case 0x01:
                    //required two port writes
                    if (portFirstByteReceived != uint.MaxValue)
                    {
                        byte firstByte = (byte)portFirstByteReceived;
                        // The pending byte is cleared before the pair is handled, so the next port
                        // 1 write starts a new pair.
                        portFirstByteReceived = uint.MaxValue;

                        // The mode from before the write is kept so that a mode change can be
                        // spotted after register 0 or 1 updates it.
                        int prevVideoMode = videoMode;

                        // When bit 7 of the second byte is set, the pair is a register write. The
                        // low 6 bits give the register number and the first byte is the value.
                        // Otherwise the pair sets the VRAM address.
                        if (BitLogic.IsSet(0x80, val))
                        {
                            switch (val & 0x3f)
                            {
                                case 0:
                                    if (BitLogic.IsSet(0x40, firstByte))
                                    {
                                        Console.WriteLine("Sets the color bus to input mode, and input data into the VRAM!");
                                    }

                                    // Bit 4 enables line interrupts. Turning it off also drops any
                                    // latched line flag.
                                    generateLineIRQ = BitLogic.IsSet(0x10, firstByte);
                                    if (!generateLineIRQ) enabledLineIRQ = false;
                                    // Bits 3..1 of this register become bits 4..2 of videoMode.
                                    // For example, 0x06 gives mode bits 0x08|0x04 = 12, which Run
                                    // draws with Draw_Graphics4.
                                    videoMode = (byte)BitLogic.SetBit(0x10, BitLogic.IsSet(0x08, firstByte), videoMode);
                                    videoMode = (byte)BitLogic.SetBit(0x08, BitLogic.IsSet(0x04, firstByte), videoMode);
                                    videoMode = (byte)BitLogic.SetBit(0x04, BitLogic.IsSet(0x02, firstByte), videoMode);
                                    if (prevVideoMode != videoMode)
                                    {
                                        // With interleavingFix, VRAM is reordered when the mode
                                        // crosses the GRAPHICS_MODE_6 boundary.
                                        if (interleavingFix)
                                            DeInterleaveVRAM(prevVideoMode, videoMode);
                                        Console.WriteLine("Video mode:" + videoMode.ToString()); prevVideoMode = videoMode;
                                    }
                                    break;
                                case 1:
                                    // Bit 6 turns the display on. Bit 5 enables the frame
                                    // interrupt, and disabling it drops a pending one. Bits 4 and
                                    // 3 become videoMode bits 0 and 1. Bits 1 and 0 select sprite
                                    // size and scaling.
                                    displayActive = BitLogic.IsSet(0x40, firstByte);
                                    generateIRQ = BitLogic.IsSet(0x20, firstByte);
                                    if (!generateIRQ) pendIRQ = false;

                                    videoMode = (byte)BitLogic.SetBit(0x01, BitLogic.IsSet(0x10, firstByte), videoMode);
                                    videoMode = (byte)BitLogic.SetBit(0x02, BitLogic.IsSet(0x08, firstByte), videoMode);
                                    bigSprites = BitLogic.IsSet(0x02, firstByte);
                                    scaleSprites = BitLogic.IsSet(0x01, firstByte);
                                    if (prevVideoMode != videoMode)
                                    {
                                        if (interleavingFix)
                                            DeInterleaveVRAM(prevVideoMode, videoMode);
                                        Console.WriteLine("Video mode:" + videoMode.ToString()); prevVideoMode = videoMode;
                                    }
                                    break;
                                case 2:
                                    // Seven bits are kept here, but Draw_Graphics1 uses only the
                                    // low 4.
                                    patternNameTable = (uint)(firstByte & 0x7f);
                                    break;
                                case 3:
                                    // Replaces the low 8 bits of colourTable and keeps the 3 high
                                    // bits that register 10 sets.
                                    colourTable = (colourTable & 0x700) | firstByte;
                                    break;
                                case 4:
                                    patternGeneratorTable = (uint)(firstByte & 0x3f);
                                    break;
                                case 5:
                                    // Replaces the low 8 bits of spriteAttributeTable and keeps
                                    // the 2 high bits that register 11 sets.
                                    spriteAttributeTable = (spriteAttributeTable & 0x300) | firstByte;
                                    break;
                                case 6:
                                    spriteGeneratorTable = (uint)(firstByte & 0x3f);
                                    break;
                                case 7:
                                    // The low nibble is the background color and the high nibble
                                    // the text color.
                                    backgroundColor = (byte)(firstByte & 15);
                                    textColor = (byte)(firstByte >> 4);
                                    break;
                                case 8:
                                    if (BitLogic.IsSet(0x01, firstByte)) Console.WriteLine("Monochromatic display not supproted");
                                    // Clearing bit 1 enables sprites. Bit 3 selects 128K over 32K,
                                    // which also sets the port 0 wrap mask. Clearing bit 5 enables
                                    // transparency. The other bits are only logged.
                                    spritesActive = !BitLogic.IsSet(0x02, firstByte);
                                    videoMemoryMode = (uint)(BitLogic.IsSet(0x08, firstByte) ? VIDEO_MEM_128K : VIDEO_MEM_32K);
                                    if (videoMemoryMode == VIDEO_MEM_32K) Console.WriteLine("32K video mode");
                                    if (BitLogic.IsSet(0x10, firstByte)) Console.WriteLine("Color Bus Direction input");
                                    transparencyEnabled = !BitLogic.IsSet(0x20, firstByte);
                                    if (BitLogic.IsSet(0x40, firstByte)) Console.WriteLine("Lightpen not supported");
                                    if (BitLogic.IsSet(0x80, firstByte)) Console.WriteLine("Color Bus Direction input");
                                    break;
                                case 9:
                                    if (BitLogic.IsSet(0x01, firstByte)) Console.WriteLine("Dot Clock Direction input");
                                    if (BitLogic.IsSet(0x02, firstByte) != pal) Console.WriteLine("PAL/NTSC discrepancy");
                                    if (BitLogic.IsSet(0x04, firstByte)) Console.WriteLine("Interchangable display not supported");
                                    if (BitLogic.IsSet(0x08, firstByte)) Console.WriteLine("Interlace not supported");
                                    if ((firstByte & 0x30) != 0) Console.WriteLine("Simultaneous mode not supported");
                                    if (!(overscan && verticalPos == 231 && !BitLogic.IsSet(0x80, firstByte)) && !(overscan && verticalPos == 201 && BitLogic.IsSet(0x80, firstByte)))
                                        verticalSizeExtended = BitLogic.IsSet(0x80, firstByte);
                                    // Called on every write to this register. SetUpDisplay
                                    // replaces the surface only when the height actually changes.
                                    SetUpDisplay();
                                    break;
                                case 10:
                                    colourTable = ((uint)(firstByte & 0x07) << 8) | (colourTable & 0xff);
                                    break;
                                case 11:
                                    spriteAttributeTable = ((uint)(firstByte & 0x03) << 8) | (spriteAttributeTable & 0xff);
                                    break;
                                case 12:
                                    inverseBackgroundColor = (byte)(firstByte & 15);
                                    inverseTextColor = (byte)(firstByte >> 4);
                                    break;
                                case 13:
                                    blinkingPeriods = firstByte;
                                    break;
                                case 14:
                                    // Sets address bits 14..16 and keeps the low 14 bits. For
                                    // example, a value of 5 gives 0x14000 plus the low bits.
                                    videoMemoryAddress = (uint)(((firstByte & 0x7) << 14) + (videoMemoryAddress & 0x3fff));
                                    break;
                                case 15:
                                    // Chooses which status register a port 1 read returns.
                                    activeStatusRegister = firstByte;
                                    break;
                                case 16:
                                    // Chooses the palette entry that port 2 writes go to.
                                    activePaletteRegister = firstByte;
                                    break;
                                case 17:
                                    // Chooses the target for port 3 writes. If bit 7 is set, the
                                    // target does not auto-increment.
                                    activeControlRegister = firstByte;
                                    break;
                                case 18:
                                    // The low nibble is a signed 4-bit offset that is negated: 3
                                    // gives -3, and 12 gives -(12-16) = 4. It is applied only with
                                    // allowTilt; otherwise non-zero values are just logged.
                                    if (!allowTilt && firstByte != 0)
                                        Console.WriteLine("V/H Tilt: " + firstByte.ToString("X2"));
                                    if (allowTilt)
                                        scrollX = (firstByte & 15) >= 8 ? -((firstByte & 15) - 16) : -(firstByte & 15);

                                    if (allowTiltY)
                                        scrollY = ((firstByte >> 4) & 15) >= 8 ? -(((firstByte >> 4) & 15) - 16) : -((firstByte >> 4) & 15);
                                    break;
                                case 19:
                                    // The line interrupt target. It is offset by lineIRQFix and
                                    // displayStartLine before being compared.
                                    lineIRQPosition = firstByte;
                                    break;
                                case 23:
                                    // Subtracted from the line interrupt target both in status
                                    // register 1 and in Run.
                                    displayStartLine = firstByte;
                                    break;
                                case 25:
                                    // Registers 25 to 27 are ignored unless supportV9958 is set.
                                    if (!supportV9958)
                                        break;
                                    registerV9958 = firstByte;
                                    break;
                                case 26:
                                    if (!supportV9958)
                                        break;
                                    // Register 26 sets the coarse offset in steps of 8 from 6 bits
                                    // and keeps the fine part. Register 27 sets the fine part to 7
                                    // minus its value. For example, 2 and 3 give 16 + 4 = 20.
                                    scrollXV9958 = ((firstByte & 0x3F) * 8) + (scrollXV9958 & 0x07);
                                    break;
                                case 27:
                                    if (!supportV9958)
                                        break;
                                    scrollXV9958 = (scrollXV9958 & 0xFFF8) + (7 - (firstByte & 0x07));
                                    break;
                                case 32:
                                    // Coordinates come in pairs: the even register holds the low 8
                                    // bits and the odd register the high bits. X has 9 bits and Y
                                    // has 10. For example, source Y bytes 0x20 and 0x01 give 288.
                                    sourceX = (sourceX & 0x100) | (uint)firstByte;
                                    break;
                                case 33:
                                    sourceX = (sourceX & 0xff) | ((uint)(firstByte & 0x01) << 8);
                                    break;
                                case 34:
                                    sourceY = (sourceY & 0x300) | (uint)firstByte;
                                    break;
                                case 35:
                                    sourceY = (sourceY & 0xff) | ((uint)(firstByte & 0x03) << 8);
                                    break;
                                case 36:
                                    destinationX = (destinationX & 0x100) | (uint)firstByte;
                                    break;
                                case 37:
                                    destinationX = (destinationX & 0xff) | ((uint)(firstByte & 0x01) << 8);
                                    break;
                                case 38:
                                    destinationY = (destinationY & 0x300) | (uint)firstByte;
                                    break;
                                case 39:
                                    destinationY = (destinationY & 0xff) | ((uint)(firstByte & 0x03) << 8);
                                    break;
                                case 40:
                                    // With sizeXFix the width is 10 bits wide; otherwise it is 9
                                    // bits.
                                    if (sizeXFix)
                                        sizeX = (sizeX & 0x300) | (uint)firstByte;
                                    else
                                        sizeX = (sizeX & 0x100) | (uint)firstByte;
                                    break;
                                case 41:
                                    if (sizeXFix)
                                        sizeX = (sizeX & 0xff) | ((uint)(firstByte & 0x03) << 8);
                                    else
                                        sizeX = (sizeX & 0xff) | ((uint)(firstByte & 0x01) << 8);
                                    break;
                                case 42:
                                    // The height is 10 bits, made from registers 42 and 43.
                                    sizeY = (sizeY & 0x300) | (uint)firstByte;
                                    break;
                                case 43:
                                    sizeY = (sizeY & 0xff) | ((uint)(firstByte & 0x03) << 8);
                                    break;
                                case 44:
                                    // While a transfer is ready, each color write feeds the
                                    // running command through ExecuteCommand_Start. If that leaves
                                    // no execution time, ExecuteCommand_End runs at once;
                                    // otherwise Run calls it when the countdown ends.
                                    colorRegister = firstByte;
                                    if (transferReady)
                                    {
                                        ExecuteCommand_Start();
                                        if (commandExecutionTime == 0)
                                        {
                                            ExecuteCommand_End();
                                        }
                                    }
                                    break;
                                case 45:
                                    argumentRegister = firstByte;
                                    break;
                                case 46:
                                    commandRegister = firstByte;

                                    //getting wrong commands - game hack
                                    if (ignoreCommand != -1 && ignoreCommand == commandRegister)
                                    {
                                        break;
                                    }
                                    // Writing the command register starts the command unless it
                                    // equals ignoreCommand; a value of -1 disables that check. The
                                    // finishing rule is the same as for register 44.
                                    ExecuteCommand_Start();
                                    if (commandExecutionTime == 0)
                                    {
                                        ExecuteCommand_End();
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Address bits 14..16 are kept from register 14 through mask 0x1C000.
                            // The second byte supplies bits 8..13 and the first byte bits 0..7.
                            // For example, 0x34 then 0x12 gives low bits 0x1234.
                            uint addressMask = videoMemoryMode - 1;
                            if (!memoryAddressFix && videoMode < 8) addressMask = VIDEO_MEM_16K - 1;
                            videoMemoryAddress = ((videoMemoryAddress & 0x1C000) + (uint)((val & 0x3f) << 8) + firstByte) & addressMask;
                            // When bit 6 is clear, the pair sets up a read: the first byte is
                            // prefetched and the pointer advances. When bit 6 is set, the pair
                            // sets up a write and nothing is fetched.
                            if (!BitLogic.IsSet(0x40, val))
                            {
                                readAheadBuffer = videoMemory[videoMemoryAddress];
                                videoMemoryAddress = (videoMemoryAddress + 1) & addressMask;
                            }
                        }
                    }
                    else
                    {
                        // A byte is at most 255, so it can never be mistaken for the uint.MaxValue
                        // empty marker.
                        portFirstByteReceived = val;
                    }
                    break;
                case 0x02:
                    // Each palette entry takes two bytes. The toggle chooses byte 0 and then byte
                    // 1 at paletteMemory[index*2 + toggle], and the Color is rebuilt after each
                    // byte.
                    paletteMemory[((activePaletteRegister & 15) << 1) + (increasePaletteRegister ? 1 : 0)] = val;

                    //Update Palette immediately
                    UpdatePalette(activePaletteRegister & 15);

                    // After the second byte, the low nibble of the index advances, wrapping from
                    // 15 to 0, and the high nibble is kept.
                    if (increasePaletteRegister == true)
                        activePaletteRegister = (byte)((activePaletteRegister & 0xf0) | ((activePaletteRegister + 1) & 0x0f));

                    increasePaletteRegister = !increasePaletteRegister;
                    // A palette write cancels any half-written port 1 pair.
                    portFirstByteReceived = uint.MaxValue;
                    break;
                case 0x03:
                    // Places the value as a pending first byte and replays it through port 1 as a
                    // write to the register in register 17. Register 17 itself is never written
                    // this way.
                    portFirstByteReceived = val;

                    if ((activeControlRegister & 0x3f) != 17)
                    {
                        Port_Writing(0x01, (byte)(0x80 | (activeControlRegister & 0x3f)));
                    }

                    // Unless bit 7 is set, the target advances within 6 bits and the top two bits
                    // are kept. For example, 44 becomes 45.
                    if (!BitLogic.IsSet(0x80, activeControlRegister))
                        activeControlRegister = (byte)((activeControlRegister & 0xc0) | ((activeControlRegister + 1) & 0x3f));

                    // Needed for the register 17 case, where no nested port 1 call consumed the
                    // pending byte.
                    portFirstByteReceived = uint.MaxValue;
                    break;
            }
        }

        /// <summary>
        /// Red comes from bits 4..6 and blue from bits 0..2 of the first byte, and green from bits
        /// 0..2 of the second byte. Each 0..7 level is scaled by 32. For example, 0x72 and 0x05
        /// give (224,160,64).
        /// </summary>
        private void UpdatePalette(int color)
        {
            byte red = (byte)(((paletteMemory[color << 1] >> 4) & 0b111) * 32);
            byte green = (byte)(((paletteMemory[(color << 1) + 1]) & 0b111) * 32);
            byte blue = (byte)(((paletteMemory[color << 1]) & 0b111) * 32);

            palette[color] = new Color(red, green, blue);
        }

        /// <summary>
        /// Rebuilds all 16 palette Colors from paletteMemory.
        /// </summary>
        private void UpdatePalette()
        {
            for (int i = 0; i < 16; i++)
                UpdatePalette(i);
        }
        /// <summary>
        /// When leaving a mode at or above GRAPHICS_MODE_6, even bytes go to the lower 64K and odd
        /// bytes to the upper 64K; the other direction interleaves them again. For example,
        /// interleaved byte 7 maps to linear 0x10003. This needs at least 0x20000 bytes of VRAM.
        /// </summary>
        private void DeInterleaveVRAM(int prevVideoMode, int videoMode)
        {
            if (prevVideoMode >= GRAPHICS_MODE_6 && videoMode < GRAPHICS_MODE_6)
            {
                // A snapshot is copied first because reordering in place would overwrite source
                // bytes that have not been read yet.
                byte[] temp = new byte[videoMemory.Length];
                Array.Copy(videoMemory, temp, videoMemory.Length);
                for (int i = 0; i < 0x10000; i++)
                {
                    this.videoMemory[i] = temp[i * 2 + 0];
                    this.videoMemory[i + 0x10000] = temp[i * 2 + 1];
                }
            }
            if (prevVideoMode < GRAPHICS_MODE_6 && videoMode >= GRAPHICS_MODE_6)
            {
                byte[] temp = new byte[videoMemory.Length];
                Array.Copy(videoMemory, temp, videoMemory.Length);
                for (int i = 0; i < 0x10000; i++)
                {
                    this.videoMemory[i * 2 + 0] = temp[i];
                    this.videoMemory[i * 2 + 1] = temp[i + 0x10000];
                }
            }
        }
        #endregion

        public void Update()
        {
            //Nothing to do for now
        }
        /// <summary>
        /// Advances the processor by the given number of CPU cycles. It counts down command time,
        /// draws each line the beam crosses and delivers pending interrupts.
        /// </summary>
        public void Run(int cycles)
        {
            //Handle command execution if present
            if (commandExecutionTime > 0)
            {
                // When the countdown reaches zero, ExecuteCommand_End runs once. Setting the time
                // back to zero prevents a second call and clears the busy bit in status register
                // 2.
                commandExecutionTime -= cycles;

                if (commandExecutionTime <= 0)
                {
                    ExecuteCommand_End();
                    commandExecutionTime = 0;
                }
            }

            // The horizontal counter moves at half the cycle rate, and updateCycle carries an odd
            // leftover cycle. For example, two calls of 3 cycles add 1 and then 2, totalling 3.
            int halfCycles = (cycles + (updateCycle ? 1 : 0)) / 2;
            updateCycle = (cycles & 1) != (updateCycle ? 1 : 0);
            horizontalPos += halfCycles;

            // A large cycle count can cross several lines in a single call.
            while (horizontalPos >= HORIZONTAL_LINE)
            {
                horizontalPos -= HORIZONTAL_LINE;
                verticalPos++;

                //next line
                if (!fullScreenUpdate)
                {
                    // With lineIRQOverflow, line interrupts can also fire on lines before the
                    // visible start. Because the target wraps only below -64, negative targets in
                    // -64..-1 can match those early lines.
                    if (lineIRQOverflow)
                    {
                        if (verticalPos < (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START))
                        {
                            //FUNIV issue - proper calculation has to be determined
                            int newLineIRQPosition = lineIRQPosition + lineIRQFix;
                            newLineIRQPosition -= (int)displayStartLine;
                            if (newLineIRQPosition < -64) newLineIRQPosition += 255;

                            if (generateLineIRQ
                                 && ((verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START) == newLineIRQPosition)
                                 || (lineIRQOverscan && verticalPos == (verticalSizeExtended ? (overscan ? VERTICAL_VISIBLE_END_OVERSCAN : VERTICAL_VISIBLE_END_EXT) : VERTICAL_VISIBLE_END) - 1)))
                                enabledLineIRQ = true;
                        }
                    }

                    if (verticalPos >= (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START))
                    {
                        if (verticalPos < (verticalSizeExtended ? (overscan ? VERTICAL_VISIBLE_END_OVERSCAN : VERTICAL_VISIBLE_END_EXT) : VERTICAL_VISIBLE_END))
                        {
                            // The first visible line clears both interrupt flags and resets the
                            // display for a new frame.
                            if (verticalPos == (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START))
                            {
                                enabledIRQ = false;
                                enabledLineIRQ = false;
                                display.Reset();
                            }

                            //FUNIV issue - proper calculation has to be determined
                            int newLineIRQPosition = lineIRQPosition + lineIRQFix;
                            newLineIRQPosition -= (int)displayStartLine;
                            if (newLineIRQPosition < -64) newLineIRQPosition += 255;

                            if (generateLineIRQ
                                 && ((verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START) == newLineIRQPosition)
                                 || (lineIRQOverscan && verticalPos == (verticalSizeExtended ? (overscan ? VERTICAL_VISIBLE_END_OVERSCAN : VERTICAL_VISIBLE_END_EXT) : VERTICAL_VISIBLE_END) - 1)))
                                enabledLineIRQ = true;

                            // The line number counts from 0 at the first visible line.
                            int line = verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START);
                            if (!displayActive)
                            {
                                // A blank line skips the mode dispatch. continue moves on to the
                                // next crossed line.
                                Draw_Blank(line);
                                continue;
                            }
                            // Modes below 8 always draw sprites. Modes 8 and above draw them only
                            // when spritesActive is set, and text modes 1 and 9 draw none. Values
                            // not listed here leave the line untouched.
                            switch (videoMode)
                            {
                                case 0: Draw_Graphics1(line); Draw_Sprites(line); break;
                                case 1: Draw_Text(line); break;
                                case 2: Draw_MultiColor(line); Draw_Sprites(line); break;
                                case 4: Draw_Graphics2(line); Draw_Sprites(line); break;
                                case 8: Draw_Graphics2(line); if (spritesActive) Draw_SpritesExtended(line); break;
                                case 9: Draw_Text2(line); break;
                                case 12: Draw_Graphics4(line); if (spritesActive) Draw_SpritesExtended(line); break;
                                case 16: Draw_Graphics5(line); if (spritesActive) Draw_SpritesExtended(line); break;
                                case 20: Draw_Graphics6(line); if (spritesActive) Draw_SpritesExtended(line); break;
                                case 28: Draw_Graphics7(line); if (spritesActive) Draw_SpritesExtended(line); break;
                                default:
                                    break;
                            }
                        }
                        else if (verticalPos == (verticalSizeExtended ? (overscan ? VERTICAL_VISIBLE_END_OVERSCAN : VERTICAL_VISIBLE_END_EXT) : VERTICAL_VISIBLE_END))
                        {
                            // The line just past the visible area raises the frame flag, and
                            // pendIRQ too if generateIRQ is set. With irqStatusFix, this happens
                            // only if the flag is not still set.
                            if (!irqStatusFix || !enabledIRQ)
                            {
                                enabledIRQ = true;
                                if (generateIRQ) pendIRQ = true;
                            }
                        }
                        else if (verticalPos == VERTICAL_LINES && !pal)
                            verticalPos = 0;
                        else if (verticalPos == VERTICAL_LINES_PAL && pal)
                            verticalPos = 0;

                    }
                }
                else
                {
                    // In full-screen mode the whole frame is drawn at the first visible line. Line
                    // interrupt checks here compare against lineIRQPosition directly, without
                    // lineIRQFix or displayStartLine.
                    if (verticalPos == (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START))
                    {
                        if (generateLineIRQ && (verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START) == lineIRQPosition))
                        {
                            enabledLineIRQ = true;
                        }
                        display.Reset();
                        if (!displayActive)
                        {
                            Draw_Blank();
                            continue;
                        }
                        switch (videoMode)
                        {
                            case 0: Draw_Graphics1(); Draw_Sprites(); break;
                            case 1: Draw_Text(); break;
                            case 2: Draw_MultiColor(); Draw_Sprites(); break;
                            case 4: Draw_Graphics2(); Draw_Sprites(); break;
                            case 8: Draw_Graphics2(); if (spritesActive) Draw_SpritesExtended(); break;
                            case 9: Draw_Text2(); break;
                            case 12: Draw_Graphics4(); if (spritesActive) Draw_SpritesExtended(); break;
                            case 16: Draw_Graphics5(); if (spritesActive) Draw_SpritesExtended(); break;
                            case 20: Draw_Graphics6(); if (spritesActive) Draw_SpritesExtended(); break;
                            case 28: Draw_Graphics7(); if (spritesActive) Draw_SpritesExtended(); break;
                            default:
                                break;
                        }
                    }
                    else if (verticalPos < (verticalSizeExtended ? VERTICAL_VISIBLE_END_EXT : VERTICAL_VISIBLE_END))
                    {
                        if (generateLineIRQ && (verticalPos - (verticalSizeExtended ? VERTICAL_VISIBLE_START_EXT : VERTICAL_VISIBLE_START) == lineIRQPosition))
                        {
                            enabledLineIRQ = true;
                        }
                    }
                    else if (verticalPos == (verticalSizeExtended ? VERTICAL_VISIBLE_END_EXT : VERTICAL_VISIBLE_END))
                    {
                        if (!irqStatusFix || !enabledIRQ)
                        {
                            enabledIRQ = true;
                            if (generateIRQ) pendIRQ = true;
                        }
                    }
                    else if (verticalPos == VERTICAL_LINES && !pal)
                        verticalPos = 0;
                    else if (verticalPos == VERTICAL_LINES_PAL && pal)
                        verticalPos = 0;

                }
            }
            // An interrupt is delivered only when the CPU reports state 4 is available, and,
            // unless allowNonSafeIRQ is set, only when no port 1 pair is half-written.
            // enabledLineIRQ stays latched until status 1 is read or the next frame starts, so
            // delivery is attempted again on later calls.
            if (pendIRQ || enabledLineIRQ)
            {
                if (device.cpu.IsStateAvailable(4))
                {
                    if (portFirstByteReceived == uint.MaxValue || allowNonSafeIRQ)
                    {
                        device.cpu.ChangeState(4);
                        pendIRQ = false;
                    }
                }
            }
        }

        #region Draw Modes
        /// <summary>
        /// drawBlankBlack forces black. Otherwise GRAPHICS_MODE_7 looks up rgbPalette using the raw
        /// register 7 byte (text&lt;&lt;4 plus background). Modes at or above GRAPHICS_MODE_4 use
        /// the programmable palette, and lower modes use ntscPalette.
        /// </summary>
        private void Draw_Blank()
        {
            Color color = Color.Black;
            if (!drawBlankBlack)
            {
                if (videoMode == GRAPHICS_MODE_7)
                {
                    color = rgbPalette[(textColor << 4) + backgroundColor];
                }
                else if (videoMode >= GRAPHICS_MODE_4)
                {
                    color = palette[backgroundColor];
                }
                else
                {
                    color = ntscPalette[backgroundColor];
                }
            }

            for (int i = 0; i < display.activeSurface.Length; i++) display.activeSurface[i] = color;
        }

        /// <summary>
        /// Fills a single row of the surface, starting at scanLine times its width, using the same
        /// color choice.
        /// </summary>
        private void Draw_Blank(int scanLine)
        {
            int pixels = scanLine * display.width;
            Color color = Color.Black;
            if (!drawBlankBlack)
            {
                if (videoMode == GRAPHICS_MODE_7)
                {
                    color = rgbPalette[(textColor << 4) + backgroundColor];
                }
                else if (videoMode >= GRAPHICS_MODE_4)
                {
                    color = palette[backgroundColor];
                }
                else
                {
                    color = ntscPalette[backgroundColor];
                }
            }
            for (int j = 0; j < display.width; j++) display.activeSurface[pixels++] = color;
        }
        #region Graphics Mode 1
        /// <summary>
        /// Draws a 32x24 grid of tiles. Each name table byte is a tile number. The tile's 8 pattern
        /// bytes sit at (patternGeneratorTable&lt;&lt;11) + tile*8, and one color byte serves 8
        /// consecutive tiles at (colourTable&lt;&lt;6) + tile/8. For example, tile 0x41 reads
        /// patterns at +0x208 and color entry +8.
        /// </summary>
        private void Draw_Graphics1()
        {
            for (uint i = 0; i < 24; i++)
            {
                for (uint j = 0; j < 32; j++)
                {
                    uint y = i * 8, x = j * 8;
                    uint temp = videoMemory[((patternNameTable & 0xf) << 10) + i * 32 + j];
                    // The cast keeps only the low 16 bits of the computed address.
                    ushort patternGeneratorAddress = (ushort)((patternGeneratorTable << 11) + temp * 8);
                    ushort colorTableAddress = (ushort)(((colourTable & 0xff) << 6) + temp / 8);
                    for (uint k = 0; k < 8; k++)
                    {
                        byte patternLine = videoMemory[patternGeneratorAddress];
                        byte colorLine = videoMemory[colorTableAddress];
                        // The horizontal offset is doubled because each source pixel is written as
                        // two surface pixels.
                        int pixels = (int)((y + k) * display.width + x * 2);
                        for (int l = 0; l < 8; l++)
                        {
                            // Set pattern bits take the high nibble and clear bits the low nibble.
                            // Color 0 is replaced by the background color.
                            int color = (int)(((patternLine >> (7 - l)) & 0x01) == 0 ? colorLine & 0xf : colorLine >> 4);
                            if (color == 0)
                            {
                                color = backgroundColor;
                            }
                            Color temp2 = ntscPalette[color];
                            display.activeSurface[pixels++] = temp2;
                            display.activeSurface[pixels++] = temp2;
                        }

                        // Only the pattern address advances per row. The color byte is the same
                        // for all 8 rows of the tile.
                        patternGeneratorAddress++;
                    }
                }
            }

        }

        private void Draw_Graphics1(int scanLine)
        {
            int pixels = scanLine * display.width;
            int rowAddress = ((int)patternNameTable & 0xf) << 10;

            int line = scanLine / 8 * 32;
            rowAddress += line;

            for (int j = 0; j < 32; j++)
            {
                int temp = videoMemory[rowAddress++];
                ushort patternGeneratorAddress = (ushort)((patternGeneratorTable << 11) + temp * 8);
                ushort colorTableAddress = (ushort)(((colourTable & 0xff) << 6) + (temp / 8));
                byte patternLine = videoMemory[patternGeneratorAddress + (scanLine % 8)];
                byte colorLine = videoMemory[colorTableAddress];
                for (int k = 0; k < 8; k++)
                {
                    int color = ((patternLine >> (7 - k)) & 0x01) == 0 ? colorLine & 0xf : colorLine >> 4;
                    if (color == 0)
                    {
                        color = backgroundColor;
                    }
                    Color temp2 = ntscPalette[color];
                    display.activeSurface[pixels++] = temp2;
                    display.activeSurface[pixels++] = temp2;
                }
            }
        }
        #endregion
        #endregion
    }
}
