using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// ANTIC, the display processor of the Atari 8-bit computers and the 5200. It runs the display
    /// list by DMA (blank lines, jumps, the fourteen modes with LMS, DLI and fine scrolling), feeds
    /// the GTIA it creates the playfield colour of each colour clock and the player/missile
    /// graphics of each line, and takes its DMA cycles from the CPU: Run advances the beam by the
    /// CPU cycles an instruction needs and returns the cycles stolen on the way (DMA and refresh,
    /// and the wait of a WSYNC write). It also raises the display-list and vertical-blank NMIs and
    /// reports the beam in VCOUNT.
    /// </summary>
    public class ANTIC
    {
        // Write registers (the low four address bits select them)
        public const uint DMACTL = 0x00, CHACTL = 0x01, DLISTL = 0x02, DLISTH = 0x03, HSCROL = 0x04, VSCROL = 0x05;
        public const uint PMBASE = 0x07, CHBASE = 0x09, WSYNC = 0x0A, NMIEN = 0x0E, NMIRES = 0x0F;

        // Read registers
        public const uint VCOUNT = 0x0B, PENH = 0x0C, PENV = 0x0D, NMIST = 0x0F;

        private static readonly string[] NAMES = {
            "DMACTL", "CHACTL", "DLISTL", "DLISTH", "HSCROL", "VSCROL", "", "PMBASE", "", "CHBASE", "WSYNC", "VCOUNT", "PENH", "PENV", "NMIEN", "NMIRES/NMIST" };

        // NMIEN/NMIST bits
        private const byte NMI_DLI = 0x80, NMI_VBI = 0x40, NMI_RESET = 0x20;

        /// <summary>
        /// Scan lines per mode line and colour clocks per fetched byte of each mode: 2-7 are the
        /// character modes (40 or 20 characters a line), 8-F the map modes.
        /// </summary>
        private static readonly int[] LINES = { 0, 0, 8, 10, 8, 16, 8, 16, 8, 4, 4, 2, 1, 2, 1, 1 };
        private static readonly int[] CLOCKS_PER_BYTE = { 0, 0, 4, 4, 4, 4, 8, 8, 16, 16, 8, 8, 8, 4, 4, 4 };

        // Playfield windows in colour clocks (narrow, normal and wide), as GTIA counts them.
        private static readonly int[] WINDOW_START = { 0, 64, 48, 32 };
        private static readonly int[] WINDOW_WIDTH = { 0, 128, 160, 192 };
        private const int WIDE_END = 224;
        private const int SCROLL_EXTRA = 32;

        /// <summary>
        /// A line is 114 machine cycles of two colour clocks. ANTIC's DMA takes its cycles at fixed
        /// places: missiles at cycle 0, the instruction at 1, players at 2-5, an LMS or jump
        /// address at 6-7, the playfield bytes just ahead of the clocks they show, and the memory
        /// refresh every fourth cycle from 25, each pushed to the next free cycle before 106 or
        /// lost. The NMIs come at cycle 8.
        /// </summary>
        private const int CLOCKS_PER_CYCLE = 2;
        private const int CYCLES_PER_LINE = 114;
        private const int CYCLE_MISSILES = 0, CYCLE_INSTRUCTION = 1, CYCLE_PLAYERS = 2, CYCLE_ADDRESS = 6;
        private const int FETCH_LEAD = 2;
        private const int REFRESH_START = 25, REFRESH_STEP = 4, REFRESH_END = 106;
        private const int NMI_CLOCK = 16;

        public Device device;
        public Memory memory;
        public GTIA gtia;
        public POKEY pokey;
        public uint memoryLocation;

        public bool enabled_DMA;
        public bool playfieldDraw;
        public bool hiResDisplayMode;
        public int displayMode;

        /// <summary>
        /// The title's timing and quirk settings (GTIA reads them from the Graphics element):
        /// memory refresh cycles a line; the colour clock from which a WSYNC write waits for the
        /// next line's release; the line of each pair on which double-line players and missiles
        /// with VDELAY take new data (1, odd).
        /// </summary>
        public byte STEAL_CYCLES = 9;
        public byte longWsyncAt = GTIA.HORIZONTAL_WSYNC_END;
        public byte DHEIGHT_REFRESH_LINE = 1;

        /// <summary>
        /// Per-title departures from the documented behaviour: player/missile DMA on every line
        /// (readPMOffscreen); missile DMA only from DMACTL bit 2 (fixMissileDMA); blank lines drawn
        /// unlit (blankPlayfieldFix); a narrow playfield shown at normal width; horizontally scrolled
        /// lines shown out to the wide playfield's edges (scrollOverflowFix); the memory scan
        /// counter crossing 4K boundaries (playfieldOverflowFix); CHBASE taken to the page
        /// (charSetFix); VSCROL latched once a frame (verticalScrollFix); blank lines not ending a
        /// vertically scrolled region (verticalScrollBlankFix); a scrolled mode line never running
        /// past its last row (verticalScrollOverflowFix); WSYNC releasing at the next line's start
        /// (wsyncFix); the vertical-blank NMI at the start of its line (vbiFix).
        /// </summary>
        public bool readPMOffscreen, fixMissileDMA, blankPlayfieldFix, narrowPlayfieldFix, scrollOverflowFix, playfieldOverflowFix;
        public bool charSetFix, verticalScrollFix, verticalScrollBlankFix, verticalScrollOverflowFix, wsyncFix, vbiFix;

        private byte dmactl, chactl, hscrol, vscrol, pmbase, chbase, nmien, nmist, penH, penV;
        private ushort displayList;
        private ushort memoryScan;
        private ushort frameDisplayList;
        private byte frameVscrol;

        // The mode line in progress.
        private byte instruction;
        private bool modeLine;
        private bool firstLine;
        private int row;
        private int lastRow;
        private int blankLines;
        private bool scrolled;
        private bool waitVerticalBlank;

        // The current scan line.
        private bool lineStarted;
        private bool dliLine;
        private bool vbiPending;
        private bool wsync;
        private bool[] dma = new bool[CYCLES_PER_LINE];
        private byte[] lineData = new byte[48];
        private int dataStart, dataWidth, windowStart, windowEnd;

        public ANTIC(Device device, uint memoryLocation, uint gtiaLocation)
        {
            this.device = device;
            memory = device.memory;
            this.memoryLocation = memoryLocation;
            gtia = new GTIA(this, gtiaLocation);
        }

        public void Memory_Reading(uint location)
        {
            if (location < memoryLocation || location >= memoryLocation + 0x100)
                return;

            switch ((location - memoryLocation) & 0x0F)
            {
                case VCOUNT:
                    memory.WriteByte(location, (byte)(gtia.verticalPos >> 1));
                    break;
                case PENH:
                    memory.WriteByte(location, penH);
                    break;
                case PENV:
                    memory.WriteByte(location, penV);
                    break;
                case NMIST:
                    memory.WriteByte(location, (byte)(nmist | 0x1F));
                    break;
            }
        }

        public void Memory_Writing(uint location)
        {
            if (location < memoryLocation || location >= memoryLocation + 0x100)
                return;

            byte value = memory.ReadByte(location);
            switch ((location - memoryLocation) & 0x0F)
            {
                case DMACTL:
                    // Bits 0-1 playfield width, 2 missiles, 3 players (and missiles), 4 single-line
                    // player/missile resolution, 5 display-list DMA.
                    dmactl = value;
                    enabled_DMA = (value & 0x20) != 0;
                    break;
                case CHACTL:
                    chactl = value;
                    break;
                case DLISTL:
                    displayList = (ushort)((displayList & 0xFF00) | value);
                    break;
                case DLISTH:
                    displayList = (ushort)((value << 8) | (displayList & 0x00FF));
                    break;
                case HSCROL:
                    hscrol = (byte)(value & 0x0F);
                    break;
                case VSCROL:
                    vscrol = (byte)(value & 0x0F);
                    break;
                case PMBASE:
                    pmbase = value;
                    break;
                case CHBASE:
                    chbase = value;
                    break;
                case WSYNC:
                    wsync = true;
                    break;
                case NMIEN:
                    nmien = value;
                    break;
                case NMIRES:
                    nmist = 0;
                    break;
            }
        }

        /// <summary>
        /// The light pen (a light gun) latches the beam position under its cursor.
        /// </summary>
        public void Update()
        {
            Controller controller = device.controller;
            if (controller.type == Controller.Type.LIGHTGUN)
            {
                penH = (byte)(gtia.HORIZONTAL_DRAWABLE_START + (int)(controller.cursor.x_pos * gtia.SCREEN_WIDTH / 2) + controller.horizontalFix);
                penV = (byte)((gtia.VERTICAL_DRAWABLE_START + (int)(controller.cursor.y_pos * gtia.SCREEN_HEIGHT) + controller.verticalFix) >> 1);
            }
        }

        /// <summary>
        /// Runs the beam through the CPU cycles of one instruction (clocks is twice their number):
        /// every cycle ANTIC's DMA takes delays the CPU by one. A GTIA register the instruction
        /// wrote takes effect on its last cycle, and a WSYNC write then holds the CPU until the
        /// release clock. Returns the cycles the CPU lost.
        /// </summary>
        public int Run(int clocks)
        {
            int need = clocks / CLOCKS_PER_CYCLE;
            int spent = 0;
            while (need > 0)
            {
                bool taken = BeginCycle();
                if (!taken && need == 1 && gtia.registerLocation != int.MaxValue)
                    gtia.RegisterUpdateCheck();
                Clock();
                Clock();
                spent++;
                if (!taken)
                    need--;
            }

            if (wsync)
            {
                wsync = false;
                int release = wsyncFix ? 0 : GTIA.HORIZONTAL_WSYNC_END;
                if (!wsyncFix && gtia.horizontalPos >= longWsyncAt)
                    spent += RunUntil(0);
                spent += RunUntil(release);
            }
            return spent - clocks / CLOCKS_PER_CYCLE;
        }

        private int RunUntil(int position)
        {
            int cycles = 0;
            do
            {
                BeginCycle();
                Clock();
                Clock();
                cycles++;
            }
            while (gtia.horizontalPos != position);
            return cycles;
        }

        /// <summary>
        /// Starts the line on its first cycle and tells whether ANTIC's DMA takes this cycle.
        /// </summary>
        private bool BeginCycle()
        {
            if (gtia.horizontalPos == 0)
                StartLine();
            return dma[gtia.horizontalPos / CLOCKS_PER_CYCLE];
        }

        /// <summary>
        /// One colour clock: the NMIs due at this clock, the playfield colour for GTIA, then GTIA's
        /// own clock (players, missiles, priorities and the beam).
        /// </summary>
        private void Clock()
        {
            int h = gtia.horizontalPos;
            if (h == NMI_CLOCK)
            {
                if (dliLine)
                    Nmi(NMI_DLI);
                if (vbiPending)
                {
                    vbiPending = false;
                    Nmi(NMI_VBI);
                }
            }
            if (displayMode >= 2)
            {
                if (h >= windowStart && h < windowEnd)
                    Pixels(h - dataStart);
            }
            else if (blankPlayfieldFix && modeLine)
            {
                gtia.pixel_1 = GTIA.COLOR_BLANK;
                gtia.pixel_2 = GTIA.COLOR_BLANK;
            }
            gtia.Run();
        }

        /// <summary>
        /// The status bit of the newest NMI replaces the other one's; the CPU gets it if NMIEN
        /// enables it.
        /// </summary>
        private void Nmi(byte source)
        {
            nmist = (byte)((nmist & NMI_RESET) | source);
            if ((nmien & source) != 0)
                device.cpu.ChangeState(CPU.IRQ_NONMASKABLE);
        }

        /// <summary>
        /// Called by GTIA when the beam reaches the first display line (8): the display list goes
        /// on from where it stands (the jump address after a JVB).
        /// </summary>
        public void VerticalOverscan()
        {
            frameDisplayList = displayList;
            frameVscrol = vscrol;
        }

        /// <summary>
        /// Called by GTIA at line 248: the display ends, a JVB's wait is over, and the
        /// vertical-blank NMI follows at cycle 8.
        /// </summary>
        public void VerticalBlank()
        {
            modeLine = false;
            waitVerticalBlank = false;
            scrolled = false;
            lineStarted = false;
            displayMode = 0;
            hiResDisplayMode = false;
            if (vbiFix)
                Nmi(NMI_VBI);
            else
                vbiPending = true;
        }

        /// <summary>
        /// The first cycle of a scan line: player/missile DMA, the display list (a new instruction
        /// when the last mode line is done), the playfield fetch, the DLI of a mode line's last
        /// line and the memory refresh, all marked in this line's DMA map.
        /// </summary>
        private void StartLine()
        {
            int line = gtia.verticalPos;
            if (lineStarted)
                EndLine();
            lineStarted = true;
            Array.Clear(dma, 0, dma.Length);
            dliLine = false;

            if (line >= GTIA.VERTICAL_OVERSCAN_TOP && line < GTIA.VERTICAL_BLANK || readPMOffscreen)
                PlayerMissileDMA(line);

            if (!playfieldDraw)
                modeLine = false;
            else if (!modeLine && !waitVerticalBlank)
                FetchInstruction();

            if (modeLine && (instruction & 0x0E) != 0)
            {
                displayMode = instruction & 0x0F;
                hiResDisplayMode = (displayMode == 2 || displayMode == 3 || displayMode == 15) && gtia.gtiaMode == 0;
                PlayfieldDMA();
                dliLine = row == lastRow && (instruction & 0x80) != 0;
            }
            else
            {
                displayMode = 0;
                hiResDisplayMode = false;
                dliLine = modeLine && blankLines == 1 && (instruction & 0x80) != 0;
            }

            int slot = REFRESH_START;
            for (int n = 0; n < STEAL_CYCLES; n++, slot += REFRESH_STEP)
            {
                int cycle = slot;
                while (cycle < REFRESH_END && dma[cycle])
                    cycle++;
                if (cycle < REFRESH_END)
                    dma[cycle] = true;
            }
        }

        /// <summary>
        /// Moves the mode line on by the line just drawn: the row counter is four bits, so a
        /// scrolled line that starts past its end row wraps through 15.
        /// </summary>
        private void EndLine()
        {
            if (!modeLine)
                return;
            firstLine = false;
            if ((instruction & 0x0E) == 0)
            {
                if (--blankLines == 0)
                    modeLine = false;
            }
            else if (row == lastRow)
                modeLine = false;
            else
                row = (row + 1) & 0x0F;
        }

        private byte Fetch()
        {
            // The display list counter counts within its 1K block.
            byte value = memory.ReadByte(displayList);
            displayList = (ushort)((displayList & 0xFC00) | ((displayList + 1) & 0x03FF));
            return value;
        }

        /// <summary>
        /// Reads the next instruction: 0 is 1-8 blank lines (bits 4-6), 1 a jump (JVB with bit 6,
        /// which waits for vertical blank) taking one blank line, 2-F a mode line with LMS (bit 6),
        /// VSCROL (bit 5) and HSCROL (bit 4); bit 7 asks for a DLI on its last line. The first
        /// line of a vertically scrolled region starts at row VSCROL, and the first unscrolled
        /// line after it ends there.
        /// </summary>
        private void FetchInstruction()
        {
            instruction = Fetch();
            dma[CYCLE_INSTRUCTION] = true;
            modeLine = true;
            firstLine = true;
            int mode = instruction & 0x0F;
            if (mode < 2)
            {
                blankLines = 1;
                if (mode == 0)
                {
                    blankLines = ((instruction >> 4) & 0x07) + 1;
                    if (!verticalScrollBlankFix)
                        scrolled = false;
                }
                else
                {
                    displayList = (ushort)(Fetch() | Fetch() << 8);
                    dma[CYCLE_ADDRESS] = dma[CYCLE_ADDRESS + 1] = true;
                    waitVerticalBlank = (instruction & 0x40) != 0;
                }
                return;
            }

            if ((instruction & 0x40) != 0)
            {
                memoryScan = (ushort)(Fetch() | Fetch() << 8);
                dma[CYCLE_ADDRESS] = dma[CYCLE_ADDRESS + 1] = true;
            }
            bool vertical = (instruction & 0x20) != 0;
            int scroll = verticalScrollFix ? frameVscrol : vscrol;
            row = vertical && !scrolled ? scroll : 0;
            lastRow = !vertical && scrolled ? scroll : LINES[mode] - 1;
            if (verticalScrollOverflowFix)
            {
                lastRow = Math.Min(lastRow, LINES[mode] - 1);
                row = Math.Min(row, lastRow);
            }
            scrolled = vertical;
        }

        /// <summary>
        /// The playfield of this line: its window, where its data starts (a horizontally scrolled
        /// line fetches 32 colour clocks more, up to the wide width, and shifts right by HSCROL),
        /// the screen bytes on the mode line's first line, and the character shapes on each line
        /// of a character mode.
        /// </summary>
        private void PlayfieldDMA()
        {
            int width = dmactl & 0x03;
            if (width == 1 && narrowPlayfieldFix)
                width = 2;
            windowStart = WINDOW_START[width];
            windowEnd = windowStart + WINDOW_WIDTH[width];
            if (width == 0)
                return;

            bool horizontal = (instruction & 0x10) != 0;
            dataWidth = horizontal ? Math.Min(WINDOW_WIDTH[width] + SCROLL_EXTRA, WINDOW_WIDTH[3]) : WINDOW_WIDTH[width];
            dataStart = horizontal ? windowStart - SCROLL_EXTRA / 2 + hscrol : windowStart;
            if (horizontal && scrollOverflowFix)
            {
                windowStart = WINDOW_START[3];
                windowEnd = WIDE_END;
            }

            int clocksPerByte = CLOCKS_PER_BYTE[displayMode];
            int bytes = dataWidth / clocksPerByte;
            for (int i = 0; i < bytes; i++)
            {
                int cycle = (dataStart + i * clocksPerByte) / CLOCKS_PER_CYCLE - FETCH_LEAD;
                if (firstLine)
                {
                    lineData[i] = memory.ReadByte(ScanAddress(i));
                    dma[cycle] = true;
                }
                if (displayMode <= 7)
                    dma[cycle + 1] = true;
            }
            if (firstLine)
                memoryScan = ScanAddress(bytes);
        }

        /// <summary>
        /// The memory scan counter counts within its 4K block.
        /// </summary>
        private ushort ScanAddress(int offset)
        {
            if (playfieldOverflowFix)
                return (ushort)(memoryScan + offset);
            return (ushort)((memoryScan & 0xF000) | ((memoryScan + offset) & 0x0FFF));
        }

        /// <summary>
        /// Player/missile DMA of a line from PMBASE: single-line resolution reads a byte a line
        /// (missiles at +$300, players at +$400-$700), double-line resolution a byte every two
        /// lines (+$180, +$200-$380). GTIA takes them as GRAFM/GRAFPn when GRACTL enables it; in
        /// double-line resolution an object with its VDELAY bit takes new data only on the
        /// DHEIGHT_REFRESH_LINE line of each pair.
        /// </summary>
        private void PlayerMissileDMA(int line)
        {
            bool players = (dmactl & 0x08) != 0;
            bool missiles = (dmactl & 0x04) != 0 || players && !fixMissileDMA;
            if (!players && !missiles)
                return;

            bool single = (dmactl & 0x10) != 0;
            uint pmAddress = single ? (uint)(pmbase & 0xF8) << 8 : (uint)(pmbase & 0xFC) << 8;
            uint index = single ? (uint)(line & 0xFF) : (uint)((line >> 1) & 0x7F);
            byte delayed = single || (line & 1) == DHEIGHT_REFRESH_LINE ? (byte)0 : memory.ReadByte(gtia.memoryLocation + GTIA.VDELAY);

            byte data;
            if (missiles)
            {
                dma[CYCLE_MISSILES] = true;
                data = memory.ReadByte(pmAddress + (single ? 0x300u : 0x180u) + index);
                if (gtia.enabledMissiles)
                {
                    int keep = 0;
                    for (int m = 0; m < 4; m++)
                        if ((delayed & (1 << m)) != 0)
                            keep |= 0x03 << (2 * m);
                    gtia.graphicsMissiles = (byte)((gtia.graphicsMissiles & keep) | (data & ~keep));
                }
            }

            if (!players)
                return;
            for (int p = 0; p < 4; p++)
            {
                dma[CYCLE_PLAYERS + p] = true;
                data = memory.ReadByte(pmAddress + (single ? 0x400u + 0x100u * (uint)p : 0x200u + 0x80u * (uint)p) + index);
                if (!gtia.enabledPlayers || (delayed & (0x10 << p)) != 0)
                    continue;
                switch (p)
                {
                    case 0: gtia.graphicsPlayer0 = data; break;
                    case 1: gtia.graphicsPlayer1 = data; break;
                    case 2: gtia.graphicsPlayer2 = data; break;
                    case 3: gtia.graphicsPlayer3 = data; break;
                }
            }
        }

        /// <summary>
        /// The playfield colour of a colour clock x clocks into the line's data. Hi-res modes (2,
        /// 3, F) give two half-clock pixels of PF2 with PF1's luminance where set (or, with a GTIA
        /// mode in PRIOR, one colour a nibble); the others one colour a clock: four-colour pixels
        /// are background, PF0, PF1, PF2 (PF3 for inverse characters of modes 4-5), two-colour
        /// pixels background or PF0, and modes 6-7 take the colour from the character's top bits.
        /// </summary>
        private void Pixels(int x)
        {
            if (x < 0 || x >= dataWidth)
                return;

            int colour;
            switch (displayMode)
            {
                case 2:
                case 3:
                case 15:
                    byte graphics = displayMode == 15 ? lineData[x >> 2] : CharacterRow(lineData[x >> 2]);
                    if (gtia.gtiaMode != 0)
                    {
                        colour = GtiaColour((x & 2) == 0 ? graphics >> 4 : graphics & 0x0F);
                        break;
                    }
                    int shift = 6 - 2 * (x & 3);
                    gtia.pixel_1 = (graphics >> (shift + 1) & 1) != 0 ? GTIA.COLOR_PLAYFIELD12 : GTIA.COLOR_PLAYFIELD2;
                    gtia.pixel_2 = (graphics >> shift & 1) != 0 ? GTIA.COLOR_PLAYFIELD12 : GTIA.COLOR_PLAYFIELD2;
                    return;
                case 4:
                case 5:
                    byte character = lineData[x >> 2];
                    colour = CharacterRow(character) >> (6 - 2 * (x & 3)) & 0x03;
                    if (colour == 3 && (character & 0x80) != 0)
                        colour = GTIA.COLOR_PLAYFIELD3;
                    break;
                case 6:
                case 7:
                    character = lineData[x >> 3];
                    colour = (CharacterRow(character) >> (7 - (x & 7)) & 1) != 0 ? GTIA.COLOR_PLAYFIELD0 + (character >> 6) : GTIA.COLOR_BACKGROUND;
                    break;
                case 8:
                    colour = lineData[x >> 4] >> (6 - 2 * ((x >> 2) & 3)) & 0x03;
                    break;
                case 9:
                    colour = lineData[x >> 4] >> (7 - ((x >> 1) & 7)) & 1;
                    break;
                case 10:
                    colour = lineData[x >> 3] >> (6 - 2 * ((x >> 1) & 3)) & 0x03;
                    break;
                case 11:
                case 12:
                    colour = lineData[x >> 3] >> (7 - (x & 7)) & 1;
                    break;
                default:
                    colour = lineData[x >> 2] >> (6 - 2 * (x & 3)) & 0x03;
                    break;
            }
            // The two-bit values 0-3 are background, PF0, PF1 and PF2 in GTIA's colour order.
            gtia.pixel_1 = colour;
            gtia.pixel_2 = colour;
        }

        /// <summary>
        /// A character's shape byte for the current row. Modes 2-5 take 128 characters from a 1K
        /// set, 6-7 64 from a 512-byte set (bits 6-7 are the colour), 5 and 7 show each row twice.
        /// Mode 3 has ten rows: characters $60-$7F drop their first two rows below the others.
        /// CHACTL bit 2 turns the rows upside down; in modes 2-3 a character with bit 7 set is
        /// blank with bit 0 and inverse with bit 1.
        /// </summary>
        private byte CharacterRow(byte character)
        {
            int r = displayMode == 5 || displayMode == 7 ? row >> 1 : row;
            bool blank = false;
            int code = displayMode >= 6 ? character & 0x3F : character & 0x7F;
            if (displayMode == 3)
            {
                if (code >= 0x60)
                {
                    blank = r < 2 || r >= 10;
                    if (r >= 8)
                        r -= 8;
                }
                else
                    blank = r >= 8;
            }
            r &= 0x07;
            if ((chactl & 0x04) != 0)
                r = 7 - r;

            int set = charSetFix ? chbase : chbase & (displayMode >= 6 ? 0xFE : 0xFC);
            byte shape = blank ? (byte)0 : memory.ReadByte((uint)((set << 8) + code * 8 + r));
            if (displayMode <= 3 && (character & 0x80) != 0)
            {
                if ((chactl & 0x01) != 0)
                    shape = 0;
                if ((chactl & 0x02) != 0)
                    shape ^= 0xFF;
            }
            return shape;
        }

        /// <summary>
        /// GTIA modes (PRIOR bits 6-7): 16 luminances of COLBK's hue, 16 hues at COLBK's
        /// luminance, or nine colours (players 0-3, playfields 0-3, then background).
        /// </summary>
        private int GtiaColour(int nibble)
        {
            switch (gtia.gtiaMode)
            {
                case 1:
                    return GTIA.COLOR_BACKGROUND_LUM0 + nibble;
                case 3:
                    return GTIA.COLOR_BACKGROUND_COL0 + nibble;
                default:
                    if (nibble < 4)
                        return GTIA.COLOR_PLAYERMISSILE0 + nibble;
                    return nibble < 8 ? GTIA.COLOR_PLAYFIELD0 + nibble - 4 : GTIA.COLOR_BACKGROUND;
            }
        }

        /// <summary>
        /// The write order here is the read order of SetSnapshot.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(dmactl);
            snapshot.Write(chactl);
            snapshot.Write(hscrol);
            snapshot.Write(vscrol);
            snapshot.Write(pmbase);
            snapshot.Write(chbase);
            snapshot.Write(nmien);
            snapshot.Write(nmist);
            snapshot.Write(penH);
            snapshot.Write(penV);
            snapshot.Write(displayList);
            snapshot.Write(memoryScan);
            snapshot.Write(frameDisplayList);
            snapshot.Write(frameVscrol);
            snapshot.Write(instruction);
            snapshot.Write(modeLine);
            snapshot.Write(firstLine);
            snapshot.Write(row);
            snapshot.Write(lastRow);
            snapshot.Write(blankLines);
            snapshot.Write(scrolled);
            snapshot.Write(waitVerticalBlank);
            snapshot.Write(lineStarted);
            snapshot.Write(dliLine);
            snapshot.Write(vbiPending);
            snapshot.Write(wsync);
            snapshot.Write(dma);
            snapshot.Write(lineData);
            snapshot.Write(dataStart);
            snapshot.Write(dataWidth);
            snapshot.Write(windowStart);
            snapshot.Write(windowEnd);
            snapshot.Write(enabled_DMA);
            snapshot.Write(playfieldDraw);
            snapshot.Write(hiResDisplayMode);
            snapshot.Write(displayMode);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            dmactl = snapshot.ReadByte();
            chactl = snapshot.ReadByte();
            hscrol = snapshot.ReadByte();
            vscrol = snapshot.ReadByte();
            pmbase = snapshot.ReadByte();
            chbase = snapshot.ReadByte();
            nmien = snapshot.ReadByte();
            nmist = snapshot.ReadByte();
            penH = snapshot.ReadByte();
            penV = snapshot.ReadByte();
            displayList = snapshot.ReadUShort();
            memoryScan = snapshot.ReadUShort();
            frameDisplayList = snapshot.ReadUShort();
            frameVscrol = snapshot.ReadByte();
            instruction = snapshot.ReadByte();
            modeLine = snapshot.ReadBoolean();
            firstLine = snapshot.ReadBoolean();
            row = snapshot.ReadInt();
            lastRow = snapshot.ReadInt();
            blankLines = snapshot.ReadInt();
            scrolled = snapshot.ReadBoolean();
            waitVerticalBlank = snapshot.ReadBoolean();
            lineStarted = snapshot.ReadBoolean();
            dliLine = snapshot.ReadBoolean();
            vbiPending = snapshot.ReadBoolean();
            wsync = snapshot.ReadBoolean();
            snapshot.ReadBools(dma);
            snapshot.ReadBytes(lineData);
            dataStart = snapshot.ReadInt();
            dataWidth = snapshot.ReadInt();
            windowStart = snapshot.ReadInt();
            windowEnd = snapshot.ReadInt();
            enabled_DMA = snapshot.ReadBoolean();
            playfieldDraw = snapshot.ReadBoolean();
            hiResDisplayMode = snapshot.ReadBoolean();
            displayMode = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// ANTIC's registers and beam, then GTIA's rows.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, ANTIC checkState, GTIA checkStateGTIA)
        {
            int i = 0;
            dataBlock[i].Data = "DMA";
            dataBlock[i].Value = Text.ToBinary(dmactl);
            dataBlock[i].Status = checkState != null && dmactl != checkState.dmactl;

            dataBlock[++i].Data = "Display list";
            dataBlock[i].Value = "$" + displayList.ToString("X4");
            dataBlock[i].Status = checkState != null && displayList != checkState.displayList;

            dataBlock[++i].Data = "Memory scan";
            dataBlock[i].Value = "$" + memoryScan.ToString("X4");
            dataBlock[i].Status = checkState != null && memoryScan != checkState.memoryScan;

            dataBlock[++i].Data = "Mode";
            dataBlock[i].Value = displayMode == 0 ? "Blank" : displayMode.ToString("X") + " row " + row;
            dataBlock[i].Status = checkState != null && (displayMode != checkState.displayMode || row != checkState.row);

            dataBlock[++i].Data = "Scan line";
            dataBlock[i].Value = gtia.verticalPos + " / " + gtia.horizontalPos;
            dataBlock[i].Status = checkState != null && gtia.verticalPos != checkState.gtia.verticalPos;

            dataBlock[++i].Data = null;
            dataBlock[++i].Data = "CHBASE";
            dataBlock[i].Value = "$" + chbase.ToString("X2");
            dataBlock[i].Status = checkState != null && chbase != checkState.chbase;

            dataBlock[++i].Data = "CHACTL";
            dataBlock[i].Value = Text.ToBinary(chactl);
            dataBlock[i].Status = checkState != null && chactl != checkState.chactl;

            dataBlock[++i].Data = "PMBASE";
            dataBlock[i].Value = "$" + pmbase.ToString("X2");
            dataBlock[i].Status = checkState != null && pmbase != checkState.pmbase;

            dataBlock[++i].Data = "HSCROL/VSCROL";
            dataBlock[i].Value = hscrol + " / " + vscrol;
            dataBlock[i].Status = checkState != null && (hscrol != checkState.hscrol || vscrol != checkState.vscrol);

            dataBlock[++i].Data = "NMIEN";
            dataBlock[i].Value = Text.ToBinary(nmien);
            dataBlock[i].Status = checkState != null && nmien != checkState.nmien;

            dataBlock[++i].Data = "NMIST";
            dataBlock[i].Value = Text.ToBinary((byte)(nmist | 0x1F));
            dataBlock[i].Status = checkState != null && nmist != checkState.nmist;

            dataBlock[++i].Data = null;
            return gtia.GetStatus(dataBlock, checkStateGTIA, ++i);
        }

        /// <summary>
        /// The display list of this frame, one row an instruction with the scan line it starts on;
        /// rows with a DLI are marked.
        /// </summary>
        public bool GetPlayfield(List<DataValue> dataBlock, ANTIC checkState)
        {
            int i = -1;
            ushort address = frameDisplayList;
            for (int line = GTIA.VERTICAL_OVERSCAN_TOP; line < GTIA.VERTICAL_BLANK; )
            {
                ushort location = address;
                byte code = memory.ReadByte(address);
                address = (ushort)((address & 0xFC00) | ((address + 1) & 0x03FF));
                int mode = code & 0x0F;
                string text;
                ushort target = 0;
                if (mode == 1 || mode >= 2 && (code & 0x40) != 0)
                {
                    target = memory.ReadWord(address);
                    address = (ushort)((address & 0xFC00) | ((address + 2) & 0x03FF));
                }
                if (mode == 0)
                    text = (((code >> 4) & 0x07) + 1) + " blank";
                else if (mode == 1)
                    text = ((code & 0x40) != 0 ? "JVB $" : "JMP $") + target.ToString("X4");
                else
                    text = "Mode " + mode.ToString("X") + ((code & 0x40) != 0 ? " LMS $" + target.ToString("X4") : "") + ((code & 0x20) != 0 ? " V" : "") + ((code & 0x10) != 0 ? " H" : "");

                if (i + 1 == dataBlock.Count)
                {
                    DataValue dataValue = new DataValue();
                    dataValue.Status = false;
                    dataBlock.Add(dataValue);
                }
                dataBlock[++i].Data = line + ": " + text;
                dataBlock[i].Value = "$" + location.ToString("X4");
                dataBlock[i].Status = (code & 0x80) != 0;

                if (mode == 1)
                {
                    if ((code & 0x40) != 0)
                        break;
                    address = target;
                    line++;
                }
                else
                    line += mode == 0 ? ((code >> 4) & 0x07) + 1 : LINES[mode];
            }
            while (dataBlock.Count > i + 1)
                dataBlock.RemoveAt(i + 1);
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                uint location = (uint)Text.FindHex(line.Instruction, " $");
                if (location >= memoryLocation && location < memoryLocation + 0x100 && NAMES[(location - memoryLocation) & 0x0F] != "")
                    line.Comment += "; ANTIC-" + NAMES[(location - memoryLocation) & 0x0F];
            }
        }
    }
}
