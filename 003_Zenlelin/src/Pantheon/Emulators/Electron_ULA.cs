/*
 * Emulates a memory-mapped video, interrupt, sound and cassette chip whose sixteen register slots
 * sit at memoryLocation, with every address in the block folded onto them through its low four
 * bits. Memory_Writing is called with an address after a byte lands there and decodes it into
 * display mode, screen start, ROM paging, tone and interrupt state. Memory_Reading places status
 * or tape data into memory at the address being read. Run is fed elapsed CPU cycles: it counts
 * 128-cycle scanlines, draws each visible line through Draw_ScanLine, raises timer, frame and tape
 * flags, and signals the CPU. Snapshot and status methods expose the same fields for saving and
 * for a debugger view.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using BitLogic = Pantheon.Utils.BitLogic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Register state lives in plain fields, except the palette registers, which
    /// CreateLogicalPalette reads back from memory at memoryLocation each time it rebuilds the
    /// colors.
    /// </summary>
    public class Electron_ULA
    {
        /// <summary>
        /// Register offsets from memoryLocation. PALETTE_7 (0x0F) also serves as the mask that
        /// folds any address onto these slots; offset 0x01 has no name and no case, so writes there
        /// have no effect here.
        /// </summary>
        public const uint IRQ_STATUS_CONTROL = 0x00;
        public const uint SCREEN_START_LO = 0x02;
        public const uint SCREEN_START_HI = 0x03;
        public const uint CASS_DATA_SHIFT = 0x04;
        /// <summary>
        /// Written value: the low nibble picks the paged ROM and bits 4 to 6 acknowledge interrupt
        /// flags; see Memory_Writing.
        /// </summary>
        public const uint IRQ_CLEAR_PAGING = 0x05;
        public const uint COUNTER = 0x06;
        public const uint MISC_CONTROL = 0x07;
        public const uint PALETTE_0 = 0x08;
        public const uint PALETTE_1 = 0x09;
        public const uint PALETTE_2 = 0x0A;
        public const uint PALETTE_3 = 0x0B;
        public const uint PALETTE_4 = 0x0C;
        public const uint PALETTE_5 = 0x0D;
        public const uint PALETTE_6 = 0x0E;
        public const uint PALETTE_7 = 0x0F;

        public const int RTC_SCANLINE = 100;
        public const int VBL_SCANLINE = 256;
        public const int LAST_SCANLINE = 312;

        public const int SCREEN_COLORS = 8;

        /// <summary>
        /// Sample rate handed to the Sound object built in the constructor.
        /// </summary>
        public const int SAMPLE_RATE = 22050;

        /// <summary>
        /// Passed to every Display created by SetUpDisplay.
        /// </summary>
        public float SCREEN_ASPECT_RATIO = 1.5f;
        /// <summary>
        /// Bit rate for tape timing, replaced by the Media element's baudRate attribute. Timer
        /// values use integer division: at 1200, 1000000 / 1200 = 833 cycles per bit.
        /// </summary>
        public int CASSETTE_BAUD_RATE = 1200;

        /// <summary>
        /// Current scanline, 0 to 311; Run increments it and resets it at LAST_SCANLINE.
        /// </summary>
        public int verticalPos;
        /// <summary>
        /// Cycles consumed in the current scanline; Run ends the line once this reaches 128 and
        /// carries the remainder into the next one.
        /// </summary>
        public int horizontalPos;
        /// <summary>
        /// Set from bits 3 to 5 of MISC_CONTROL, so 0 to 7; value 7 has no entry in
        /// displayModeList, and SetUpDisplay and Draw_ScanLine return early for it.
        /// </summary>
        public int displayMode; // responsible for addressability, pixels width, characters width, colors

        /// <summary>
        /// One entry per display mode 0 to 6, indexed by displayMode; each supplies the color
        /// count, pixel size and character grid read by SetUpDisplay, the draw methods and
        /// GetStatus_Video. Modes 2 and 5 are listed 320 pixels wide because Draw_ScanLine writes
        /// each of their pixels twice across.
        /// </summary>
        private DisplayMode[] displayModeList = new DisplayMode[] {
                    new GraphicsMode(2, 640, 256, 80, 32),
                    new GraphicsMode(4, 320, 256, 40, 32),
                    new GraphicsMode(16, 320, 256, 20, 32),
                    new GraphicsMode(2, 640, 256, 80, 25),
                    new GraphicsMode(2, 320, 256, 40, 32),
                    new GraphicsMode(4, 320, 256, 20, 32),
                    new GraphicsMode(2, 320, 256, 40, 25)
            };

        /// <summary>
        /// Built from SCREEN_START_LO bits 5 to 7 (moved to bits 6 to 8) and SCREEN_START_HI bits 0
        /// to 5 (moved to bits 9 to 14), so it is always a multiple of 64 below 0x8000.
        /// </summary>
        private ushort displayStartAddr; // the start address of display memory (in 32Kb memory)
        /// <summary>
        /// Added to the start address by Draw_ScanLine; it steps one byte per scanline inside a
        /// character row, jumps to the next row after the row's last line, and returns to 0 at the
        /// frame wrap in Run.
        /// </summary>
        private ushort displayAddrCounter; // internal counter for video ram
        /// <summary>
        /// True when the Graphics element carries a displayAddressFix attribute; then modes 1, 2
        /// and 5 draw from 0x3000 or 0x5800 while the start address is still 0.
        /// </summary>
        private bool displayAddressFix;

        /// <summary>
        /// Eight physical colors given to each Display; every full-on or full-off RGB mix appears
        /// here exactly once, which is the set CreateLogicalColor can produce.
        /// </summary>
        public Color[] palette = new Color[] {
            new Color(0x00, 0x00, 0x00),    // 00-Black            
            new Color(0xFF, 0x00, 0x00),    // 01-Red
            new Color(0x00, 0xFF, 0x00),    // 02-Green
            new Color(0xFF, 0xFF, 0x00),    // 03-Yellow
            new Color(0x00, 0x00, 0xFF),    // 04-Blue
            new Color(0xFF, 0x00, 0xFF),    // 05-Magenta
            new Color(0x00, 0xFF, 0xFF),    // 06-Cyan
            new Color(0xFF, 0xFF, 0xFF)     // 07-White
        };

        /// <summary>
        /// CreateLogicalPalette refills only the first 2, 4 or 16 entries for the current mode, so
        /// higher entries keep older values; indexes are the pixel values decoded by the draw
        /// methods.
        /// </summary>
        private Color[] logicalPalette = new Color[16]; // this is a cach of the above palette, converted to logical colors

        /// <summary>
        /// Enable mask written through IRQ_STATUS_CONTROL. Bits 0x04, 0x08, 0x10, 0x20 and 0x40
        /// gate the frame, timer, receive, send and high-tone flags, as GetStatus_Misc labels them.
        /// </summary>
        private byte interrupt_Enabled;
        /// <summary>
        /// Pending flags: 0x01 is set together with any raised source, and 0x02 starts set and is
        /// dropped by the first status read. Run treats 0x00 and 0x02 on its own as nothing
        /// pending.
        /// </summary>
        private byte interrupt_Status = 2;
        /// <summary>
        /// Low nibble of the last IRQ_CLEAR_PAGING write; kept for snapshots and the status view.
        /// </summary>
        private byte activePagedROM;
        public bool keyboardScanEnabled;
        /// <summary>
        /// Bits 1 to 2 of MISC_CONTROL: 0 input, 1 sound, 2 output, 3 not used, as GetStatus_Misc
        /// labels them. Tone and volume follow mode 1, and IsLoading needs mode 0.
        /// </summary>
        public int inputOuputMode;
        /// <summary>
        /// Bit 6 of MISC_CONTROL; Run can also turn it off when cassetteMotorOnFix is set and the
        /// tape file has no more data.
        /// </summary>
        private bool cassetteMotorOn;
        private bool cassetteMotorOnFix;
        /// <summary>
        /// Run feeds tape bytes only while this and the motor are both on.
        /// </summary>
        private bool cassetteLoad;
        /// <summary>
        /// Cycles until the next tape byte, or -1 while the motor is off. Run counts it down and
        /// reloads it by eight bit times.
        /// </summary>
        public int cassetteTimer = -1;
        /// <summary>
        /// Last byte taken from the tape file, or 0 after a skipped block; returned by reads of
        /// CASS_DATA_SHIFT.
        /// </summary>
        private byte dataShiftRegister;
        /// <summary>
        /// From the Media element's irqFix attribute. When set, Run raises flags even while their
        /// enable bit is clear, and then signals the CPU only when a flag among 0x04 to 0x20 is
        /// both enabled and set.
        /// </summary>
        private bool irqFix;

        public Device device = null;
        /// <summary>
        /// Taken from device.memory; register bytes are read and written through it.
        /// </summary>
        public Memory memory;
        /// <summary>
        /// Base address of the register block; reads, writes and Disassemble turn addresses into an
        /// offset from it.
        /// </summary>
        public uint memoryLocation;

        public Display display;
        public Sound sound;

        /// <summary>
        /// Reads optional settings from device.programElem, builds the sound channel and the first
        /// display, and registers both on the device, so device must already carry memory and
        /// programElem.
        /// </summary>
        public Electron_ULA(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;

            // Scaled by 0.5 when the Sound is built, so a volume attribute of 1.0 and the default
            // both give 0.5.
            float soundVolume = 1.0f;

            // Only the attribute's presence counts; its value is never read. The same holds for
            // motorOnFix and irqFix below.
            if (Utils.DOM.HasChild(device.programElem, "Graphics") && Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Graphics"), "displayAddressFix"))
            {
                displayAddressFix = true;
            }

            if (Utils.DOM.HasChild(device.programElem, "Sound") && Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "volume"))
            {
                soundVolume = Utils.DOM.GetAttributeFloat(Utils.DOM.GetChild(this.device.programElem, "Sound"), "volume");
            }
            if (Utils.DOM.HasChild(device.programElem, "Media") && Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Media"), "baudRate"))
            {
                CASSETTE_BAUD_RATE = Utils.DOM.GetAttributeInt(Utils.DOM.GetChild(device.programElem, "Media"), "baudRate");
            }

            cassetteMotorOnFix = Utils.DOM.HasChild(device.programElem, "Media") && Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Media"), "motorOnFix");
            irqFix = Utils.DOM.HasChild(device.programElem, "Media") && Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Media"), "irqFix");

            // The volume setting is scaled by 0.5 before it reaches Sound; later changes arrive as
            // timed events from Memory_Writing on channel 0.
            this.sound = new Sound(1, Electron_ULA.SAMPLE_RATE, 0.5f * soundVolume);
            this.device.sound = this.sound;
            // Sets a two-step on/off pattern at time 0; COUNTER writes later send FREQUENCY events
            // and MISC_CONTROL writes VOLUME events to this same channel.
            this.sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, new bool[] { true, false });

            // displayMode is still 0 here, so the first Display is 640 by 256.
            SetUpDisplay();

        }

        /// <summary>
        /// Creates a Display for the current mode only when none exists or its size differs, and
        /// hands it to the device. Modes 0 and 3 share 640 by 256 and modes 1, 2, 4, 5 and 6 share
        /// 320 by 256, so switching within a group keeps the same Display. Run calls this at each
        /// frame wrap, so a new size takes effect only then.
        /// </summary>
        public void SetUpDisplay()
        {
            // Mode 7 has no table entry, so the current Display is kept.
            if (this.displayMode == 7)
            {
                return;
            }

            int displayWidth = ((GraphicsMode)displayModeList[this.displayMode]).pixelWidth;
            int displayHeight = ((GraphicsMode)displayModeList[this.displayMode]).pixelHeight;

            if (this.display != null && this.display.width == displayWidth && this.display.height == displayHeight)
            {
                return;
            }

            this.display = new Display(displayWidth, displayHeight, this.palette, SCREEN_ASPECT_RATIO, false);
            this.device.display = this.display;

        }

        /// <summary>
        /// Called with an address in the register block; for the status and tape offsets it stores
        /// the register value into memory at that address, where a read of it finds it. Other
        /// offsets leave memory untouched.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            // uint subtraction then masking with 0x0F maps every mirror onto 0 to 15; e.g.
            // memoryLocation + 0x18 becomes 0x08.
            switch ((location - memoryLocation) & PALETTE_7)
            {
                case IRQ_STATUS_CONTROL:
                    memory.WriteByte(location, interrupt_Status);
                    // The 0x02 flag is reported once: the first read returns it and then drops it.
                    // Subtracting 0x02 clears only that bit because it was just tested set.
                    if (Utils.BitLogic.IsSet(0x02, interrupt_Status))
                    {
                        this.interrupt_Status -= 0x02;
                    }
                    break;
                case CASS_DATA_SHIFT:
                    memory.WriteByte(location, dataShiftRegister);
                    // 0xEF clears the receive flag 0x10 once its byte has been read; the 0x01 bit
                    // is left as it is.
                    interrupt_Status &= 0xEF;
                    break;
            }
        }

        /// <summary>
        /// Decodes the byte just stored at an address in the register block. Palette offsets need
        /// no case because CreateLogicalPalette reads them straight from memory.
        /// </summary>
        public void Memory_Writing(uint location)
        {

            switch ((location - memoryLocation) & PALETTE_7)
            {
                case IRQ_STATUS_CONTROL:
                    byte irqStatus = (byte)memory.ReadByte(location);
                    // The whole byte becomes the enable mask; pending flags are not changed.
                    this.interrupt_Enabled = irqStatus;
                    break;
                case SCREEN_START_LO:
                    byte screenStartL = (byte)memory.ReadByte(location);
                    // 0xFE3F clears bits 6 to 8, and the low register's bits 5 to 7 land there;
                    // e.g. LO 0xE0 contributes 0x1C0.
                    this.displayStartAddr = (ushort)((this.displayStartAddr & 0xFE3F) | ((screenStartL & 0xE0) << 1));

                    break;
                case SCREEN_START_HI:
                    byte screenStartH = (byte)memory.ReadByte(location);
                    // Bits 0 to 8 from the low register are kept; e.g. HI 0x18 with LO 0x00 gives
                    // 0x18 << 9 = 0x3000, and HI 0x3F gives 0x7E00. The new start applies from the
                    // next scanline drawn.
                    this.displayStartAddr = (ushort)(((screenStartH & 0x3F) << 9) | (this.displayStartAddr & 0x1FF));
                    break;
                case IRQ_CLEAR_PAGING:
                    byte pagingControl = (byte)memory.ReadByte(location);
                    // Low nibble 0 to 15 is the ROM number passed to the device's EnableROM.
                    int page = (byte)(pagingControl & 0x0F);
                    ((Acorn_Electron)device).EnableROM(page);
                    activePagedROM = (byte)page;

                    // Bits 4, 5 and 6 acknowledge the frame flag 0x04, the timer flag 0x08 and the
                    // high-tone flag 0x40; the receive flag 0x10 is cleared by reading
                    // CASS_DATA_SHIFT instead.
                    if (BitLogic.IsSet(0x10, (byte)pagingControl))
                    {
                        this.interrupt_Status &= 0xFB;
                    }
                    if (BitLogic.IsSet(0x20, (byte)pagingControl))
                    {
                        this.interrupt_Status &= 0xF7;
                    }
                    if (BitLogic.IsSet(0x40, (byte)pagingControl))
                    {
                        this.interrupt_Status &= 0xBF;
                    }

                    // When only the 0x01 summary bit would remain, it is dropped too. E.g. status
                    // 0x05 and a write of 0x10 leave 0x01, which becomes 0; status 0x03 stays 0x03
                    // because 0x02 still counts.
                    if ((interrupt_Status & 0xFE) == 0)
                    {
                        interrupt_Status = 0;
                    }
                    break;

                case COUNTER:
                    byte counter = (byte)memory.ReadByte(location);
                    // Tone only changes in I/O mode 1; in other modes the byte is ignored and not
                    // kept for later.
                    if (inputOuputMode == 1)
                    {
                        if (counter > 0)
                        {
                            // Frequency is 1000000 over 16 × (counter + 1): counter 127 gives
                            // 1000000 / 2048 ≈ 488 Hz and counter 1 gives 31250 Hz. Counter 0
                            // sends 0 rather than 62500 Hz.
                            this.sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(1000000.0f / (8 * 2 * (counter + 1))));
                        }
                        else
                        {
                            this.sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, 0.0f);
                        }
                    }
                    break;

                case MISC_CONTROL:
                    byte miscControl = (byte)memory.ReadByte(location);
                    // Bits 1 to 2 give the I/O mode, bits 3 to 5 the display mode and bit 6 the
                    // motor; bits 0 and 7 are not read. The new display mode is drawn from the
                    // next scanline, and its Display size applies at the next frame wrap.
                    inputOuputMode = (miscControl >> 1) & 0x03;
                    displayMode = (miscControl >> 3) & 0x07;
                    cassetteMotorOn = BitLogic.IsSet(0x40, miscControl);
                    // Only I/O mode 2 counts as save; every other mode counts as load.
                    cassetteLoad = inputOuputMode != 0x02;

                    // With the motor on, the wait before the first byte is nine bit times, 833 × 9
                    // = 7497 cycles at 1200 baud; with it off the timer stops at -1. Every
                    // MISC_CONTROL write restarts the wait, even when the motor was already on.
                    cassetteTimer = this.cassetteMotorOn ? (int)(1000000 / CASSETTE_BAUD_RATE * 9) : -1;
                    // Volume is 1 only in I/O mode 1, so leaving sound mode silences the tone
                    // without changing its frequency.
                    this.sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (float)(inputOuputMode == 1 ? 1.0f : 0.0f));
                    break;
            }
        }

        /// <summary>
        /// True only while the motor runs in I/O mode 0 and a byte is still scheduled; Run's tape
        /// feed also runs in modes 1 and 3, where this reports false.
        /// </summary>
        public bool IsLoading()
        {
            return cassetteMotorOn && inputOuputMode == 0 && cassetteTimer > 0;
        }

        /// <summary>
        /// Does nothing; timing, drawing and tape work all happen in Run.
        /// </summary>
        public void Update()
        {
        }


        // there are 8 bits per palette entry - 5 of the bits are used for R, G and B
        private Color CreateLogicalColor(uint addrR, int bitR, uint addrG, int bitG, uint addrB, int bitB)
        {
            // Each channel is read from its own register and bit, so one logical color can draw on
            // two registers. A set bit turns the channel off and a clear bit gives 255; e.g. all
            // three bits clear gives white and all three set gives black.
            int red = BitLogic.IsSet((uint)1 << bitR, memory.ReadByte(this.memoryLocation + addrR)) ? 0 : 255;
            int green = BitLogic.IsSet((uint)1 << bitG, memory.ReadByte(this.memoryLocation + addrG)) ? 0 : 255;
            int blue = BitLogic.IsSet((uint)1 << bitB, memory.ReadByte(this.memoryLocation + addrB)) ? 0 : 255;
            return new Color(red, green, blue);
        }

        /// <summary>
        /// Rebuilds logicalPalette from the palette registers in memory for the current mode; the
        /// draw methods call it before each line or frame, so a palette write shows from the next
        /// line drawn.
        /// </summary>
        private void CreateLogicalPalette()
        {
            // The case comes from the table's color count, not the mode number, so modes 0, 3, 4
            // and 6 share the 2-color case, 1 and 5 the 4-color case, and only mode 2 uses 16.
            switch (((GraphicsMode)displayModeList[displayMode]).colors)
            {
                case 2:
                    // Two-color modes use the same register bits as logical colors 0 and 2 of the
                    // 4-color case.
                    this.logicalPalette[0] = CreateLogicalColor(PALETTE_1, 0, PALETTE_1, 4, PALETTE_0, 4); // 00: black/red (6)
                    this.logicalPalette[1] = CreateLogicalColor(PALETTE_1, 2, PALETTE_0, 2, PALETTE_0, 6); // 01: magenta (5)/cyan (6)
                    break;
                case 4:
                    this.logicalPalette[0] = CreateLogicalColor(PALETTE_1, 0, PALETTE_1, 4, PALETTE_0, 4); // 00: black/red (6)
                    this.logicalPalette[1] = CreateLogicalColor(PALETTE_1, 1, PALETTE_1, 5, PALETTE_0, 5); // 01: white (7)/yellow (3)
                    this.logicalPalette[2] = CreateLogicalColor(PALETTE_1, 2, PALETTE_0, 2, PALETTE_0, 6); // 10: magenta (5)/cyan (6)
                    this.logicalPalette[3] = CreateLogicalColor(PALETTE_1, 3, PALETTE_0, 3, PALETTE_0, 7); // 11: blue (4)/green (2)
                    break;
                case 16:
                    // Sixteen-color entries take their bits from register pairs: PALETTE_0 and 1
                    // for entries 0, 2, 8 and 10, PALETTE_2 and 3 for 4, 6, 12 and 14, PALETTE_4
                    // and 5 for 5, 7, 13 and 15, and PALETTE_6 and 7 for 1, 3, 9 and 11.
                    this.logicalPalette[0] = CreateLogicalColor(PALETTE_1, 0, PALETTE_1, 4, PALETTE_0, 4); // 0000: black/red (6)
                    this.logicalPalette[1] = CreateLogicalColor(PALETTE_7, 0, PALETTE_7, 4, PALETTE_6, 4); // 0001: invalid/invalid
                    this.logicalPalette[2] = CreateLogicalColor(PALETTE_1, 1, PALETTE_1, 5, PALETTE_0, 5); // 0010: white (7)/yellow (3)
                    this.logicalPalette[3] = CreateLogicalColor(PALETTE_7, 1, PALETTE_7, 5, PALETTE_6, 5); // 0011: invalid/invalid
                    this.logicalPalette[4] = CreateLogicalColor(PALETTE_3, 0, PALETTE_3, 4, PALETTE_2, 4); // 0100: blue/magenta (5)
                    this.logicalPalette[5] = CreateLogicalColor(PALETTE_5, 0, PALETTE_5, 4, PALETTE_4, 4); // 0101: cyan (6)/white (7)
                    this.logicalPalette[6] = CreateLogicalColor(PALETTE_3, 1, PALETTE_3, 5, PALETTE_2, 5); // 0110: invalid/invalid
                    this.logicalPalette[7] = CreateLogicalColor(PALETTE_5, 1, PALETTE_5, 5, PALETTE_4, 5); // 0111: invalid/invalid
                    this.logicalPalette[8] = CreateLogicalColor(PALETTE_1, 2, PALETTE_0, 2, PALETTE_0, 6); // 1000: red/black (0)
                    this.logicalPalette[9] = CreateLogicalColor(PALETTE_7, 2, PALETTE_6, 2, PALETTE_6, 6); // 1001: invalid/invalid
                    this.logicalPalette[10] = CreateLogicalColor(PALETTE_1, 3, PALETTE_0, 3, PALETTE_0, 7); // 1010: magenta (5)/black (0)
                    this.logicalPalette[11] = CreateLogicalColor(PALETTE_7, 3, PALETTE_6, 3, PALETTE_6, 7); // 1011: invalid/invalid
                    this.logicalPalette[12] = CreateLogicalColor(PALETTE_3, 2, PALETTE_2, 2, PALETTE_2, 6); // 1100: green (2)/blue (4)
                    this.logicalPalette[13] = CreateLogicalColor(PALETTE_5, 2, PALETTE_4, 2, PALETTE_4, 6); // 1101: cyan (6)/black (0)
                    this.logicalPalette[14] = CreateLogicalColor(PALETTE_3, 3, PALETTE_2, 3, PALETTE_2, 7); // 1110: invalid/invalid
                    this.logicalPalette[15] = CreateLogicalColor(PALETTE_5, 3, PALETTE_4, 3, PALETTE_4, 7); // 1111: invalid/invalid
                    break;
            }
        }

        /// <summary>
        /// Advances the chip by the CPU cycles just run and returns true when the CPU should lose
        /// time to screen fetches. At most one scanline ends per call; cycles beyond 128 stay in
        /// horizontalPos for the next call. Flags, the tape timer and the frame wrap all move only
        /// here, so calls must follow the CPU in order.
        /// </summary>
        public bool Run(int cycles, bool boost)
        {
            bool isScreenMemoryUpdate = false;
            this.horizontalPos += cycles;

            // confirm the end of a horizontal scan line
            if (this.horizontalPos >= 128)
            {
                if (!skippedFrame && this.verticalPos < this.display.height)
                    this.Draw_ScanLine(this.verticalPos);
                // Subtracting keeps the overshoot; e.g. horizontalPos 130 leaves 2 cycles already
                // spent in the new line.
                this.horizontalPos -= 128;
                this.verticalPos++;

                // check if this is a good place for an interrupt		
                switch (this.verticalPos)
                {
                    // Each raised source also sets the summary bit 0x01; with irqFix the flag is
                    // raised even while its enable bit is clear.
                    case RTC_SCANLINE:
                        if (BitLogic.IsSet(0x08, interrupt_Enabled) || irqFix)
                        {
                            this.interrupt_Status |= 0x01;
                            this.interrupt_Status |= 0x08;
                        }
                        break;
                    case VBL_SCANLINE:
                        if (BitLogic.IsSet(0x04, interrupt_Enabled) || irqFix)
                        {
                            this.interrupt_Status |= 0x01;
                            this.interrupt_Status |= 0x04;
                        }
                        break;
                    case LAST_SCANLINE:
                        // With boost on, only frames where display.counter is a multiple of 10 are
                        // reset and drawn; the others are skipped and their lines left undrawn.
                        if (!boost || this.display.counter % 10 == 0)
                        {
                            this.display.Reset();
                            skippedFrame = false;
                        }
                        else
                        {
                            this.display.Skip();
                            skippedFrame = true;
                        }
                        // Restarting both counters here makes the next frame begin drawing at
                        // displayStartAddr again.
                        this.verticalPos = 0;
                        this.displayAddrCounter = 0;

                        // Display size follows mode changes only at this point.
                        SetUpDisplay();
                        break;
                }

                // if we are not currently able to access the system ram, stall the CPU
                isScreenMemoryUpdate = this.displayMode < 4 && this.verticalPos < Electron_ULA.VBL_SCANLINE;
                if (isScreenMemoryUpdate)
                {
                    // The 80 cycles go into both the line position and cycles, so this line ends
                    // after 48 more CPU cycles and the tape timer below also counts the stall.
                    this.horizontalPos += 80;
                    cycles += 80;
                }
            }

            // get cassette data
            if (this.cassetteTimer > 0)
            {
                this.cassetteTimer -= cycles;
                if (this.cassetteTimer <= 0)
                {
                    // Bytes arrive only with the motor on in a load mode, with mediaType 1 and a
                    // file that still has data; otherwise the timer just reloads.
                    if (this.cassetteMotorOn && this.cassetteLoad)
                    {
                        if (((Acorn_Electron)device).mediaType == 1 && ((Acorn_Electron)device).file.IsDataAvailable())
                        {
                            int itemType = ((Acorn_Electron)device).file.GetItemType();
                            switch (itemType)
                            {
                                case 0x100:
                                    // Item type 0x100 moves the next byte into the shift register
                                    // and raises the receive flag 0x10.
                                    this.dataShiftRegister = ((Acorn_Electron)device).file.GetData();
                                    if (BitLogic.IsSet(0x10, this.interrupt_Enabled) || irqFix)
                                    {
                                        this.interrupt_Status |= 0x01;
                                        this.interrupt_Status |= 0x10;
                                    }
                                    break;
                                case 0x110:
                                    // Item type 0x110 skips the rest of its block, clears the
                                    // shift register and raises the high-tone flag 0x40; any other
                                    // item type delivers nothing.
                                    this.dataShiftRegister = 0x00;
                                    ((Acorn_Electron)device).file.SkipBlock();
                                    if (BitLogic.IsSet(0x40, this.interrupt_Enabled) || irqFix)
                                    {
                                        this.interrupt_Status |= 0x01;
                                        this.interrupt_Status |= 0x40;
                                    }
                                    break;
                            }
                        }
                        else if (this.cassetteMotorOnFix && ((Acorn_Electron)device).mediaType == 1 && !((Acorn_Electron)device).file.IsDataAvailable())
                        {
                            // With cassetteMotorOnFix set, an exhausted file turns the motor off,
                            // which ends deliveries and makes IsLoading false while the timer
                            // keeps reloading.
                            this.cassetteMotorOn = false;
                        }
                    }
                    // Reloads by eight bit times, 833 × 8 = 6664 cycles at 1200 baud, added to the
                    // negative remainder so overshoot is not lost; this happens whether or not a
                    // byte was delivered.
                    this.cassetteTimer += (int)(1000000 / CASSETTE_BAUD_RATE * 8);
                }
            }

            // check for interrupts
            if (this.interrupt_Status != 0x00 && this.interrupt_Status != 0x02)
            {
                // Without irqFix any flag other than 0x02 on its own signals the CPU. With irqFix
                // a set flag must also be enabled, and only 0x04, 0x08, 0x10 and 0x20 are checked,
                // so the high-tone flag 0x40 alone does not signal.
                if (!irqFix || (
                        BitLogic.IsSet(0x04, this.interrupt_Enabled) && BitLogic.IsSet(0x04, this.interrupt_Status) ||
                        BitLogic.IsSet(0x08, this.interrupt_Enabled) && BitLogic.IsSet(0x08, this.interrupt_Status) ||
                        BitLogic.IsSet(0x10, this.interrupt_Enabled) && BitLogic.IsSet(0x10, this.interrupt_Status) ||
                        BitLogic.IsSet(0x20, this.interrupt_Enabled) && BitLogic.IsSet(0x20, this.interrupt_Status)))
                {
                    // Nothing here clears a flag, so the CPU is signalled again on every call
                    // until the program acknowledges through IRQ_CLEAR_PAGING or a CASS_DATA_SHIFT
                    // read.
                    device.cpu.ChangeState(4u);
                }
            }

            // return an indicator of whether the CPU should be stalled
            return isScreenMemoryUpdate;
        }

        /// <summary>
        /// Works from its own localCounter set to displayStartAddr and never touches
        /// displayAddrCounter, so the per-line drawing state in Run is left as it was. A cell's
        /// first byte is the start plus (row × characterWidth + col) times the bytes per cell.
        /// </summary>
        private void Draw_Frame()
        {
            // This draws the whole frame at once, while Run draws line by line through
            // Draw_ScanLine. Modes 3 and 6 here use 10-pixel character rows.
            ushort localCounter = this.displayStartAddr;

            int characterHeight = ((GraphicsMode)displayModeList[displayMode]).characterHeight;
            int characterWidth = ((GraphicsMode)displayModeList[displayMode]).characterWidth;

            CreateLogicalPalette();

            switch (displayMode)
            {
                case 0: // mode 0, 640x256
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            // displayX holds the cell's first pixel row and displayY its first
                            // pixel column, whatever the names suggest; a surface index is row ×
                            // display.width + column.
                            int displayX = row * 8;
                            int displayY = col * 8;

                            // Eight bytes per cell, one per pixel line; e.g. row 1, col 2 in mode
                            // 0 is cell 1 × 80 + 2 = 82, which starts 656 bytes past the start.
                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    // Offsets from 0x8000 up wrap into memory from 0x3000; e.g.
                                    // 0x8010 reads 0x3010.
                                    memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                                }

                                byte pixBlock = device.memory.cell[memOffset];

                                for (int d = 0; d < 8; d++)
                                {
                                    // Bits are taken from bit 7 down, so the top bit is the
                                    // leftmost pixel; a 0 bit draws logical color 0 and a 1 bit
                                    // color 1.
                                    if (((pixBlock >> (7 - d)) & 0x01) == 0)
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[0];
                                    }
                                    else
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[1];
                                    }
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
                case 1: // mode 1, 320x256
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayX = row * 8;
                            int displayY = col * 8;

                            // Sixteen bytes per cell in 4-color modes: bytes 0 to 7 hold the left
                            // four pixels of each line and bytes 8 to 15 the right four.
                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8 * 2);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                                }

                                byte pixBlock = device.memory.cell[memOffset];
                                for (int d = 0; d < 4; d++)
                                {
                                    // Pixel d takes bit 7 - d as its high bit and bit 3 - d as its
                                    // low bit; e.g. byte 0x88 gives pixel 0 the value 2 + 1 = 3
                                    // and pixels 1 to 3 the value 0.
                                    int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                                    display.activeSurface[displayPos++] = logicalPalette[pal];
                                }

                                pixBlock = device.memory.cell[memOffset + 8];
                                for (int d = 0; d < 4; d++)
                                {
                                    int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                                    display.activeSurface[displayPos++] = logicalPalette[pal];
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
                case 2: // mode 2, 160x256
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayX = row * 8;
                            int displayY = col * 8;

                            // Thirty-two bytes per cell in mode 2: four groups of eight bytes,
                            // each byte giving two pixels of one line.
                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8 * 4);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                                }

                                for (int d = 0; d < 4; d++)
                                {
                                    byte pixBlock = device.memory.cell[memOffset + (d * 8)];
                                    // pal0 gathers bits 7, 5, 3 and 1 and pal1 bits 6, 4, 2 and 0,
                                    // high bit first; e.g. byte 0xAA gives 15 and then 0.
                                    int pal0 = ((pixBlock & 0x80) >> 4) + ((pixBlock & 0x20) >> 3) + ((pixBlock & 0x08) >> 2) + ((pixBlock & 0x02) >> 1); ;
                                    display.activeSurface[displayPos++] = logicalPalette[pal0];
                                    int pal1 = ((pixBlock & 0x40) >> 3) + ((pixBlock & 0x10) >> 2) + ((pixBlock & 0x04) >> 1) + (pixBlock & 0x01);
                                    display.activeSurface[displayPos++] = logicalPalette[pal1];
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
                case 4: // mode 4, 320x256
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayX = row * 8;
                            int displayY = col * 8;

                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    // Modes 4 and 5 wrap into memory from 0x5800 rather than
                                    // 0x3000.
                                    memOffset = (ushort)(0x5800 + (memOffset - 0x8000));
                                }

                                byte pixBlock = device.memory.cell[memOffset];

                                for (int d = 0; d < 8; d++)
                                {
                                    if (((pixBlock >> (7 - d)) & 0x01) == 0)
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[0];
                                    }
                                    else
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[1];
                                    }
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
                case 5: // mode 5, 160x256
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayX = row * 8;
                            int displayY = col * 8;

                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8 * 2);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    memOffset = (ushort)(0x5800 + (memOffset - 0x8000));
                                }

                                byte pixBlock = device.memory.cell[memOffset];
                                for (int d = 0; d < 4; d++)
                                {
                                    int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                                    display.activeSurface[displayPos++] = logicalPalette[pal];
                                }

                                pixBlock = device.memory.cell[memOffset + 8];
                                for (int d = 0; d < 4; d++)
                                {
                                    int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                                    display.activeSurface[displayPos++] = logicalPalette[pal];
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
                case 3: // mode 3, 80x25 text
                case 6: // mode 6, 40x25 text
                        // currently no color support, just using mode 0 drawing
                    for (int row = 0; row < characterHeight; row++)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            // Character rows sit 10 pixel lines apart, but only 8 lines of each
                            // are written, so the two lines below every row are left as they were.
                            int displayX = row * 10;
                            int displayY = col * 8;

                            ushort memOffset = (ushort)(localCounter + ((row * characterWidth) + col) * 8);

                            for (int c = 0; c < 8; c++)
                            {
                                int displayPos = ((displayX + c) * display.width) + displayY;

                                // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                                if (memOffset >= 0x8000)
                                {
                                    // Mode 3 wraps into memory from 0x4000 and mode 6 from 0x6000.
                                    memOffset = (ushort)((displayMode == 3 ? 0x4000 : 0x6000) + (memOffset - 0x8000));
                                }

                                byte pixBlock = device.memory.cell[memOffset];

                                for (int d = 0; d < 8; d++)
                                {
                                    if (((pixBlock >> (7 - d)) & 0x01) == 0)
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[0];
                                    }
                                    else
                                    {
                                        display.activeSurface[displayPos++] = logicalPalette[1];
                                    }
                                }
                                memOffset++;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Set at each frame wrap in Run; while true, none of that frame's scanlines are drawn.
        /// </summary>
        private bool skippedFrame;

        private void Draw_ScanLine(int scanLine)
        {
            // Mode 7 draws nothing and leaves displayAddrCounter unchanged.
            if (this.displayMode == 7)
            {
                return;
            }

            int characterHeight = ((GraphicsMode)displayModeList[displayMode]).characterHeight;
            int characterWidth = ((GraphicsMode)displayModeList[displayMode]).characterWidth;

            CreateLogicalPalette();

            switch (displayMode)
            {
                case 0: // mode 0, 640x256
                    for (int col = 0; col < characterWidth; col++)
                    {
                        int displayPos = scanLine * display.width + col * 8;

                        // Inside a character row the counter selects the byte for this line, 0 to
                        // 7, and each cell lies 8 bytes further on.
                        ushort memOffset = (ushort)(displayStartAddr + displayAddrCounter + (col * 8));

                        // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                        if (memOffset >= 0x8000)
                        {
                            memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                        }

                        byte pixBlock = device.memory.cell[memOffset];
                        for (int d = 0; d < 8; d++)
                        {
                            // Mode 0 checks the surface bound before each write, so pixels past
                            // its end are dropped.
                            if (displayPos < display.activeSurface.Length)
                            {
                                if (((pixBlock >> (7 - d)) & 0x01) == 0)
                                {
                                    display.activeSurface[displayPos++] = logicalPalette[0];
                                }
                                else
                                {
                                    display.activeSurface[displayPos++] = logicalPalette[1];
                                }
                            }
                        }
                    }

                    displayAddrCounter++;
                    if (scanLine % 8 == 7)
                    {
                        // After the row's last line the counter has just reached a multiple of 8;
                        // e.g. 8 becomes 8 + 632 = 640, which is 80 cells × 8 bytes, the start of
                        // the next row.
                        displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + 640 - 8);
                    }

                    break;
                case 1: // mode 1, 320x256
                    for (int col = 0; col < characterWidth; col++)
                    {
                        int displayPos = scanLine * display.width + col * 8;
                        ushort displayStart;

                        // With displayAddressFix set, a start address still at 0 is drawn from
                        // 0x3000.
                        if (this.displayStartAddr == 0 && this.displayAddressFix)
                        {
                            displayStart = 0x3000;
                        }
                        else
                        {
                            displayStart = displayStartAddr;
                        }

                        // Sixteen bytes per cell; the right four pixels come from the byte 8
                        // further on.
                        ushort memOffset = (ushort)(displayStart + displayAddrCounter + (col * 8 * 2));

                        // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                        if (memOffset >= 0x8000)
                        {
                            memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                        }

                        byte pixBlock = device.memory.cell[memOffset];
                        for (int d = 0; d < 4; d++)
                        {
                            int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                        }

                        pixBlock = device.memory.cell[memOffset + 8];
                        for (int d = 0; d < 4; d++)
                        {
                            int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                        }
                    }

                    displayAddrCounter++;
                    if (scanLine % 8 == 7)
                    {
                        // The row step matches mode 0 because 40 cells × 16 bytes is also 640.
                        displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + 640 - 8);
                    }

                    break;
                case 2: // mode 2, 160x256
                    for (int col = 0; col < characterWidth; col++)
                    {
                        // Each mode 2 pixel is written twice across, so a cell spans 16 surface
                        // pixels and 20 cells fill the 320-wide surface.
                        int displayPos = scanLine * display.width + col * 16;
                        ushort displayStart;
                        if (this.displayStartAddr == 0 && this.displayAddressFix)
                        {
                            displayStart = 0x3000;
                        }
                        else
                        {
                            displayStart = displayStartAddr;
                        }

                        // Thirty-two bytes per cell, read as four bytes 8 apart for this line.
                        ushort memOffset = (ushort)(displayStart + displayAddrCounter + (col * 8 * 4));

                        // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                        if (memOffset >= 0x8000)
                        {
                            memOffset = (ushort)(0x3000 + (memOffset - 0x8000));
                        }

                        for (int d = 0; d < 4; d++)
                        {
                            byte pixBlock = device.memory.cell[memOffset + (d * 8)];
                            int pal0 = ((pixBlock & 0x80) >> 4) + ((pixBlock & 0x20) >> 3) + ((pixBlock & 0x08) >> 2) + ((pixBlock & 0x02) >> 1); ;
                            display.activeSurface[displayPos++] = logicalPalette[pal0];
                            display.activeSurface[displayPos++] = logicalPalette[pal0];
                            int pal1 = ((pixBlock & 0x40) >> 3) + ((pixBlock & 0x10) >> 2) + ((pixBlock & 0x04) >> 1) + (pixBlock & 0x01);
                            display.activeSurface[displayPos++] = logicalPalette[pal1];
                            display.activeSurface[displayPos++] = logicalPalette[pal1];
                        }
                    }
                    displayAddrCounter++;
                    if (scanLine % 8 == 7)
                    {
                        // 20 cells × 32 bytes gives the same 640-byte row step.
                        displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + 640 - 8);
                    }
                    break;
                case 4: // mode 4, 320x256
                    for (int col = 0; col < characterWidth; col++)
                    {
                        int displayPos = scanLine * display.width + col * 8;

                        ushort memOffset = (ushort)(displayStartAddr + displayAddrCounter + (col * 8));

                        // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                        if (memOffset >= 0x8000)
                        {
                            memOffset = (ushort)(0x5800 + (memOffset - 0x8000));
                        }

                        byte pixBlock = device.memory.cell[memOffset];
                        for (int d = 0; d < 8; d++)
                        {
                            if (((pixBlock >> (7 - d)) & 0x01) == 0)
                            {
                                display.activeSurface[displayPos++] = logicalPalette[0];
                            }
                            else
                            {
                                display.activeSurface[displayPos++] = logicalPalette[1];
                            }
                        }
                    }

                    displayAddrCounter++;
                    if (scanLine % 8 == 7)
                    {
                        // LAST_SCANLINE serves here as a byte count: 8 + 312 = 320, the 40 cells ×
                        // 8 bytes of one mode 4 row.
                        displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + Electron_ULA.LAST_SCANLINE);
                    }

                    break;
                case 5: // mode 5, 160x256
                    for (int col = 0; col < characterWidth; col++)
                    {
                        // Mode 5 pixels are also doubled across, 16 surface pixels per cell.
                        int displayPos = scanLine * display.width + col * 16;
                        ushort displayStart;
                        if (this.displayStartAddr == 0 && this.displayAddressFix)
                        {
                            // With displayAddressFix set, a start address still at 0 is drawn from
                            // 0x5800 in this mode.
                            displayStart = 0x5800;
                        }
                        else
                        {
                            displayStart = displayStartAddr;
                        }

                        ushort memOffset = (ushort)(displayStart + displayAddrCounter + (col * 8 * 2));

                        // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                        if (memOffset >= 0x8000)
                        {
                            memOffset = (ushort)(0x5800 + (memOffset - 0x8000));
                        }

                        byte pixBlock = device.memory.cell[memOffset];
                        for (int d = 0; d < 4; d++)
                        {
                            int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                        }

                        pixBlock = device.memory.cell[memOffset + 8];
                        for (int d = 0; d < 4; d++)
                        {
                            int pal = ((pixBlock >> (6 - d)) & 0x02) + ((pixBlock >> (3 - d)) & 0x01);
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                            display.activeSurface[displayPos++] = logicalPalette[pal];
                        }
                    }

                    displayAddrCounter++;
                    if (scanLine % 8 == 7)
                    {
                        // 20 cells × 16 bytes gives the same 320-byte step, reached through
                        // LAST_SCANLINE as in mode 4.
                        displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + Electron_ULA.LAST_SCANLINE);
                    }

                    break;
                case 3: // mode 3, 80x25 text
                case 6: // mode 6, 40x25 text
                        // currently no color support, just using mode 0 drawing
                    if (scanLine % 10 < 8 && scanLine < 250)
                    {
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayPos = scanLine * display.width + col * 8;

                            ushort memOffset = (ushort)(displayStartAddr + displayAddrCounter + (col * 8));

                            // adjust for RAM split, in MOS 1.2 the boot message address would be (D028 + M1.0: (633<<3)) 5350 (code should be D350)
                            if (memOffset >= 0x8000)
                            {
                                memOffset = (ushort)((displayMode == 3 ? 0x4000 : 0x6000) + (memOffset - 0x8000));
                            }

                            byte pixBlock = device.memory.cell[memOffset];
                            for (int d = 0; d < 8; d++)
                            {
                                if (((pixBlock >> (7 - d)) & 0x01) == 0)
                                {
                                    display.activeSurface[displayPos++] = logicalPalette[0];
                                }
                                else
                                {
                                    display.activeSurface[displayPos++] = logicalPalette[1];
                                }
                            }
                        }
                        displayAddrCounter++;
                        // Modes 3 and 6 step to the next character row on line 7 of each 10-line
                        // group, because the gap lines below do not advance the counter.
                        if (scanLine % 10 == 7)
                        {
                            displayAddrCounter = (ushort)(((displayAddrCounter / 8) * 8) + (displayMode == 3 ? 640 - 8 : Electron_ULA.LAST_SCANLINE));
                        }
                    }
                    else
                    {
                        // Gap lines and lines from 250 on are filled with logical color 0 and
                        // leave displayAddrCounter where it is.
                        for (int col = 0; col < characterWidth; col++)
                        {
                            int displayPos = scanLine * display.width + col * 8;

                            for (int d = 0; d < 8; d++)
                            {
                                display.activeSurface[displayPos++] = logicalPalette[0];
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Writes fifteen fields in a fixed order that SetSnapshot reads back with matching types,
        /// so both methods must change together. Settings read from programElem, the palette cache
        /// and the Display are not stored; the result is always true.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(skippedFrame);
            snapshot.Write(this.verticalPos);
            snapshot.Write(this.horizontalPos);
            snapshot.Write(this.displayMode);
            snapshot.Write(this.displayStartAddr);
            snapshot.Write(this.displayAddrCounter);
            snapshot.Write(this.interrupt_Enabled);
            snapshot.Write(this.interrupt_Status);
            snapshot.Write(this.activePagedROM);
            snapshot.Write(this.keyboardScanEnabled);
            snapshot.Write(this.inputOuputMode);
            snapshot.Write(this.cassetteMotorOn);
            snapshot.Write(this.cassetteLoad);
            snapshot.Write(this.cassetteTimer);
            snapshot.Write(this.dataShiftRegister);
            return true;
        }

        /// <summary>
        /// Reads the fields in GetSnapshot's order. The Display is not rebuilt and no sound event
        /// is sent, so a restored mode's size applies at the next frame wrap and the tone follows
        /// the next COUNTER or MISC_CONTROL write.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            skippedFrame = snapshot.ReadBoolean();
            this.verticalPos = snapshot.ReadInt();
            this.horizontalPos = snapshot.ReadInt();
            this.displayMode = snapshot.ReadInt();
            this.displayStartAddr = snapshot.ReadUShort();
            this.displayAddrCounter = snapshot.ReadUShort();
            this.interrupt_Enabled = snapshot.ReadByte();
            this.interrupt_Status = snapshot.ReadByte();
            this.activePagedROM = snapshot.ReadByte();
            this.keyboardScanEnabled = snapshot.ReadBoolean();
            this.inputOuputMode = snapshot.ReadInt();
            this.cassetteMotorOn = snapshot.ReadBoolean();
            this.cassetteLoad = snapshot.ReadBoolean();
            this.cassetteTimer = snapshot.ReadInt();
            this.dataShiftRegister = snapshot.ReadByte();
            return true;
        }

        // get status
        public bool GetStatus_Video(List<DataValue> dataBlock, Electron_ULA checkState)
        {
            // Fills dataBlock by position for a debugger view and needs at least nine entries,
            // indices 0 to 8, before the palette rows. Status is true where a value differs from
            // checkState; with checkState null every status is false.
            int blockPos = 0;

            dataBlock[blockPos].Data = "Pixels";
            dataBlock[blockPos].Value = ((GraphicsMode)displayModeList[displayMode]).pixelWidth.ToString() + "x" + ((GraphicsMode)displayModeList[displayMode]).pixelHeight.ToString();
            // The three mode rows report a change only when a Display exists and the mode differs.
            dataBlock[blockPos].Status = (display != null && checkState != null && displayMode != checkState.displayMode) ? true : false;

            dataBlock[++blockPos].Data = "Characters";
            dataBlock[blockPos].Value = ((GraphicsMode)displayModeList[displayMode]).characterWidth.ToString() + "x" + ((GraphicsMode)displayModeList[displayMode]).characterHeight.ToString();
            dataBlock[blockPos].Status = (display != null && checkState != null && displayMode != checkState.displayMode) ? true : false;

            dataBlock[++blockPos].Data = "Colors";
            dataBlock[blockPos].Value = ((GraphicsMode)displayModeList[displayMode]).colors.ToString();
            dataBlock[blockPos].Status = (display != null && checkState != null && displayMode != checkState.displayMode) ? true : false;

            dataBlock[++blockPos].Data = "Frame";
            // Shows ??? until a Display exists.
            dataBlock[blockPos].Value = (display != null) ? display.counter.ToString() : "???";
            dataBlock[blockPos].Status = (display != null && checkState != null && checkState.display != null && display.counter != checkState.display.counter) ? true : false;

            dataBlock[++blockPos].Data = "Vertical";
            dataBlock[blockPos].Value = verticalPos.ToString();
            dataBlock[blockPos].Status = (checkState != null && verticalPos != checkState.verticalPos) ? true : false;

            dataBlock[++blockPos].Data = "Horizontal";
            dataBlock[blockPos].Value = horizontalPos.ToString();
            dataBlock[blockPos].Status = (checkState != null && horizontalPos != checkState.horizontalPos) ? true : false;

            dataBlock[++blockPos].Data = null;

            // video memory
            dataBlock[++blockPos].Data = "Start";

            dataBlock[blockPos].Value = "$" + displayStartAddr.ToString("X4");
            dataBlock[blockPos].Status = (checkState != null && displayStartAddr != checkState.displayStartAddr) ? true : false;

            // palette
            dataBlock[++blockPos].Data = null;

            CreateLogicalPalette();
            // One entry is appended per color before it is filled, so the index always exists;
            // mode 2 adds sixteen rows, mode 1 four.
            for (int z = 0; z < ((GraphicsMode)displayModeList[displayMode]).colors; z++)
            {
                DataValue x = new DataValue();
                x.Status = false;
                dataBlock.Add(x);

                dataBlock[++blockPos].Data = "Color " + z.ToString();
                dataBlock[blockPos].Value = this.logicalPalette[z].R.ToString("X2") + "," + this.logicalPalette[z].G.ToString("X2") + "," + this.logicalPalette[z].B.ToString("X2");
                dataBlock[blockPos].Status = false;
            }

            // Trims rows beyond the last one written, such as those left by an earlier call with
            // more colors; e.g. mode 0 ends at blockPos 10, so the list keeps 11 entries whatever
            // it held before.
            while (dataBlock.Count > (blockPos + 1))
            {
                dataBlock.RemoveAt(blockPos + 1);
            }


            // done!
            return true;
        }

        public bool GetStatus_Misc(List<DataValue> dataBlock, Electron_ULA checkState)
        {
            // Fills 19 fixed positions, indices 0 to 18, for a debugger view; nothing is added or
            // removed, so the list must already hold them. Status marks a difference from
            // checkState.
            int blockPos = 0;

            dataBlock[blockPos].Data = "PagedROM";
            dataBlock[blockPos].Value = activePagedROM.ToString("X2");
            dataBlock[blockPos].Status = (checkState != null) && (activePagedROM != checkState.activePagedROM) ? true : false;

            dataBlock[++blockPos].Data = "BASIC";
            // Reads basicEnabled through a cast of device to Acorn_Electron, and the same cast is
            // applied to checkState's device.
            dataBlock[blockPos].Value = (((Acorn_Electron)device).basicEnabled ? "On" : "Off");
            dataBlock[blockPos].Status = (checkState != null) && (((Acorn_Electron)device).basicEnabled != ((Acorn_Electron)checkState.device).basicEnabled) ? true : false;

            dataBlock[++blockPos].Data = null;

            dataBlock[++blockPos].Data = "Keyboard scan";
            dataBlock[blockPos].Value = (keyboardScanEnabled ? "On" : "Off");
            dataBlock[blockPos].Status = (checkState != null && keyboardScanEnabled != checkState.keyboardScanEnabled) ? true : false;

            dataBlock[++blockPos].Data = null;

            dataBlock[++blockPos].Data = "I/O mode";
            // A value outside 0 to 3 leaves the previous Value text in place.
            switch (inputOuputMode)
            {
                case 0:
                    dataBlock[blockPos].Value = "Input";
                    break;
                case 1:
                    dataBlock[blockPos].Value = "Sound";
                    break;
                case 2:
                    dataBlock[blockPos].Value = "Output";
                    break;
                case 3:
                    dataBlock[blockPos].Value = "Not used";
                    break;
                default:
                    break;
            }
            dataBlock[blockPos].Status = (checkState != null && inputOuputMode != checkState.inputOuputMode) ? true : false;

            // cassette
            dataBlock[++blockPos].Data = "Cassette motor";
            dataBlock[blockPos].Value = (cassetteMotorOn ? "On" : "Off");
            dataBlock[blockPos].Status = (checkState != null && cassetteMotorOn != checkState.cassetteMotorOn) ? true : false;

            dataBlock[++blockPos].Data = "Cassette mode";
            dataBlock[blockPos].Value = (cassetteLoad ? "Load" : "Save");
            dataBlock[blockPos].Status = (checkState != null && cassetteLoad != checkState.cassetteLoad) ? true : false;

            dataBlock[++blockPos].Data = "Cassette timer";
            dataBlock[blockPos].Value = cassetteTimer.ToString();
            dataBlock[blockPos].Status = (checkState != null && cassetteTimer != checkState.cassetteTimer) ? true : false;

            dataBlock[++blockPos].Data = "File item";
            // The file rows read the device's file object, which must not be null even when no
            // tape is in use; positions are compared as strings.
            dataBlock[blockPos].Value = ((Acorn_Electron)device).file.currItem.ToString() + "/" + ((Acorn_Electron)device).file.items.Count.ToString();
            dataBlock[blockPos].Status = (checkState != null && ((Acorn_Electron)device).file.currItem.ToString() != ((Acorn_Electron)checkState.device).file.currItem.ToString()) ? true : false;

            dataBlock[++blockPos].Data = "Item type";
            dataBlock[blockPos].Value = ((Acorn_Electron)device).file.GetItemType().ToString("X4");
            // Item type is never flagged as changed.
            dataBlock[blockPos].Status = false;

            dataBlock[++blockPos].Data = "Item position";
            dataBlock[blockPos].Value = ((Acorn_Electron)device).file.currPos.ToString() + "/" + ((Acorn_Electron)device).file.GetItemLength().ToString();
            dataBlock[blockPos].Status = (checkState != null && ((Acorn_Electron)device).file.currPos.ToString() != ((Acorn_Electron)checkState.device).file.currPos.ToString()) ? true : false;

            // interrupts
            dataBlock[++blockPos].Data = null;
            // Header row: only Data is set, so Value keeps whatever it held before.
            dataBlock[++blockPos].Data = "IRQ";

            dataBlock[++blockPos].Data = "V-Blank";
            // Each interrupt row shows the enable bit as On or Off and the status bit as Set or
            // Clr, and is flagged when either differs from checkState.
            dataBlock[blockPos].Value = (BitLogic.IsSet(0x04, (byte)interrupt_Enabled) ? "On" : "Off")
                + "/" + (BitLogic.IsSet(0x04, (byte)interrupt_Status) ? "Set" : "Clr");

            dataBlock[blockPos].Status = (checkState != null && (BitLogic.IsSet(0x04, (byte)interrupt_Enabled) != BitLogic.IsSet(0x04, (byte)checkState.interrupt_Enabled) || BitLogic.IsSet(0x04, (byte)interrupt_Status) != BitLogic.IsSet(0x04, (byte)checkState.interrupt_Status))) ? true : false;

            dataBlock[++blockPos].Data = "RT-Clock";
            dataBlock[blockPos].Value = (BitLogic.IsSet(0x08, (byte)interrupt_Enabled) ? "On" : "Off")
                + "/" + (BitLogic.IsSet(0x08, (byte)interrupt_Status) ? "Set" : "Clr");

            dataBlock[blockPos].Status = (checkState != null && (BitLogic.IsSet(0x08, (byte)interrupt_Enabled) != BitLogic.IsSet(0x08, (byte)checkState.interrupt_Enabled) || BitLogic.IsSet(0x08, (byte)interrupt_Status) != BitLogic.IsSet(0x08, (byte)checkState.interrupt_Status))) ? true : false;

            dataBlock[++blockPos].Data = "Receive";
            dataBlock[blockPos].Value = (BitLogic.IsSet(0x10, (byte)interrupt_Enabled) ? "On" : "Off")
                + "/" + (BitLogic.IsSet(0x10, (byte)interrupt_Status) ? "Set" : "Clr");
            dataBlock[blockPos].Status = (checkState != null && (BitLogic.IsSet(0x10, (byte)interrupt_Enabled) != BitLogic.IsSet(0x10, (byte)checkState.interrupt_Enabled) || BitLogic.IsSet(0x10, (byte)interrupt_Status) != BitLogic.IsSet(0x10, (byte)checkState.interrupt_Status))) ? true : false;

            dataBlock[++blockPos].Data = "Send";
            dataBlock[blockPos].Value = (BitLogic.IsSet(0x20, (byte)interrupt_Enabled) ? "On" : "Off")
                + "/" + (BitLogic.IsSet(0x20, (byte)interrupt_Status) ? "Set" : "Clr");
            dataBlock[blockPos].Status = (checkState != null && (BitLogic.IsSet(0x20, (byte)interrupt_Enabled) != BitLogic.IsSet(0x20, (byte)checkState.interrupt_Enabled) || BitLogic.IsSet(0x20, (byte)interrupt_Status) != BitLogic.IsSet(0x20, (byte)checkState.interrupt_Status))) ? true : false;


            dataBlock[++blockPos].Data = "High-tone";
            dataBlock[blockPos].Value = (BitLogic.IsSet(0x40, (byte)interrupt_Enabled) ? "On" : "Off")
                + "/" + (BitLogic.IsSet(0x40, (byte)interrupt_Status) ? "Set" : "Clr");
            dataBlock[blockPos].Status = (checkState != null && (BitLogic.IsSet(0x40, (byte)interrupt_Enabled) != BitLogic.IsSet(0x40, (byte)checkState.interrupt_Enabled) || BitLogic.IsSet(0x40, (byte)interrupt_Status) != BitLogic.IsSet(0x40, (byte)checkState.interrupt_Status))) ? true : false;

            // done!
            return true;
        }


        /// <summary>
        /// Appends a register label to each program line whose operand, found after " $", lies
        /// within 256 bytes of memoryLocation. The address is folded by its low four bits, so
        /// memoryLocation + 0x27 is labelled as MISC_CONTROL.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine x = programCode[i];

                // 0xFF matches no case, so operands outside the range get no label; offset 0x01
                // gets none either.
                uint tempLoc = 0xFF;
                uint tempVal = (uint)Utils.Text.FindHex(x.Instruction, " $");

                if (tempVal >= memoryLocation && tempVal < memoryLocation + 0x100)
                {
                    tempLoc = (tempVal - memoryLocation) & PALETTE_7;
                }

                switch (tempLoc)
                {
                    // Labels are appended to any comment text the line already has.
                    case IRQ_STATUS_CONTROL: x.Comment += "; ULA_IRQ_STATUS_CONTROL"; break;
                    case SCREEN_START_LO: x.Comment += "; ULA_SCREEN_START_LO"; break;
                    case SCREEN_START_HI: x.Comment += "; ULA_SCREEN_START_HI"; break;
                    case CASS_DATA_SHIFT: x.Comment += "; ULA_CASS_DATA_SHIFT"; break;
                    case IRQ_CLEAR_PAGING: x.Comment += "; ULA_IRQ_CLEAR_PAGING"; break;
                    case COUNTER: x.Comment += "; ULA_COUNTER"; break;
                    case MISC_CONTROL: x.Comment += "; ULA_MISC_CONTROL"; break;
                    case PALETTE_0: x.Comment += "; ULA_PALETTE_0"; break;
                    case PALETTE_1: x.Comment += "; ULA_PALETTE_1"; break;
                    case PALETTE_2: x.Comment += "; ULA_PALETTE_2"; break;
                    case PALETTE_3: x.Comment += "; ULA_PALETTE_3"; break;
                    case PALETTE_4: x.Comment += "; ULA_PALETTE_4"; break;
                    case PALETTE_5: x.Comment += "; ULA_PALETTE_5"; break;
                    case PALETTE_6: x.Comment += "; ULA_PALETTE_6"; break;
                    case PALETTE_7: x.Comment += "; ULA_PALETTE_7"; break;
                }
            }
        }
    }
}
