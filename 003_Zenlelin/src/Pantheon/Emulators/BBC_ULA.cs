using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The BBC Micro's video ULA with the picture the MC6845 addresses. The control register sets
    /// the mode (pixels per byte from the character rate and the 1/2 MHz clock, teletext, cursor
    /// width, flash phase); the palette maps each of the 16 logical colours to one of the eight
    /// physical ones. Run steps the raster a 64 µs line (128 CPU cycles) at a time through a 312
    /// line frame, draws each displayed line from the CRTC's addresses and drives VSYNC onto the
    /// system VIA's CA1. Teletext (mode 7) is drawn with the MOS ROM's 8x8 character set, with
    /// the SAA5050's colour, background and mosaic graphics codes.
    /// </summary>
    public class BBC_ULA
    {
        public const uint CONTROL = 0x00;
        public const uint PALETTE = 0x01;

        public const int CYCLES_PER_LINE = 128;
        public const int LINES_PER_FRAME = 312;
        private const int TELETEXT_LINES = 10;
        private const uint TELETEXT_MEMORY = 0x7C00;
        private const uint CHARACTER_SET = 0xC000;
        private const float SCREEN_ASPECT_RATIO = 1.5f;

        /// <summary>
        /// The hardware scroll: an address past 0x7FFF wraps back by the screen size the
        /// addressable latch's bits 4-5 select (16K, 8K, 20K or 10K).
        /// </summary>
        private static readonly int[] SCREEN_SIZE = { 0x4000, 0x2000, 0x5000, 0x2800 };

        public Color[] colors = new Color[] {
            new Color(0x00, 0x00, 0x00),    // Black
            new Color(0xFF, 0x00, 0x00),    // Red
            new Color(0x00, 0xFF, 0x00),    // Green
            new Color(0xFF, 0xFF, 0x00),    // Yellow
            new Color(0x00, 0x00, 0xFF),    // Blue
            new Color(0xFF, 0x00, 0xFF),    // Magenta
            new Color(0x00, 0xFF, 0xFF),    // Cyan
            new Color(0xFF, 0xFF, 0xFF)     // White
        };

        public Device device;
        public Memory memory;
        public uint memoryLocation;
        public Display display;

        private byte control;
        private byte[] palette = new byte[16];
        public int verticalPos;
        public int horizontalPos;
        private bool vsync;

        public BBC_ULA(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;

            SetUpDisplay();
        }

        private MC6845 Crtc()
        {
            return ((Acorn_BBC)device).crtc;
        }

        private bool Teletext()
        {
            return BitLogic.IsSet(0x02, control);
        }

        /// <summary>
        /// Pixels per byte: the character rate (10, 20, 40 or 80 a line) against the clock (80
        /// bytes a line at 2 MHz, 40 at 1 MHz) gives the bits per pixel: 80 a line at 2 MHz is
        /// one bit (8 pixels), 40 two bits, 20 four bits.
        /// </summary>
        private int PixelsPerByte()
        {
            int charactersPerLine = 10 << ((control >> 2) & 3);
            int bitsPerPixel = (BitLogic.IsSet(0x10, control) ? 80 : 40) / charactersPerLine;
            return bitsPerPixel == 1 || bitsPerPixel == 2 || bitsPerPixel == 4 ? 8 / bitsPerPixel : 8;
        }

        /// <summary>
        /// Raster lines a character row: R9 + 1, halved when the CRTC interlaces sync and video
        /// (then the row address counts in twos).
        /// </summary>
        private int LinesPerRow()
        {
            MC6845 crtc = Crtc();
            return (crtc.interlaceMode == 3) ? crtc.scanLinesPerChar / 2 + 1 : crtc.scanLinesPerChar + 1;
        }

        /// <summary>
        /// Sizes the display for the CRTC's displayed characters and rows and the ULA's mode. A
        /// size that is not yet sensible (the CRTC being programmed register by register) keeps the
        /// current display; a new size gets a new display, handed to the device as well.
        /// </summary>
        public void SetUpDisplay()
        {
            int width = 640;
            int height = 256;
            if (device is Acorn_BBC && Crtc() != null)
            {
                MC6845 crtc = Crtc();
                width = crtc.horizontalDisplayed * (Teletext() ? 8 : PixelsPerByte());
                height = crtc.verticalDisplayed * (Teletext() ? TELETEXT_LINES : LinesPerRow());
            }

            if (display != null && (width == display.width && height == display.height || width <= 0 || height <= 0 || width > 1024 || height > LINES_PER_FRAME))
            {
                return;
            }
            if (width <= 0 || height <= 0 || width > 1024 || height > LINES_PER_FRAME)
            {
                width = 640;
                height = 256;
            }

            display = new Display(width, height, colors, SCREEN_ASPECT_RATIO, false);
            device.display = display;
        }

        public void Memory_Reading(uint location)
        {
        }

        public void Memory_Writing(uint location)
        {
            byte value = memory.ReadByte(location);
            switch ((location - memoryLocation) & 0x01)
            {
                case CONTROL:
                    control = value;
                    SetUpDisplay();
                    break;
                case PALETTE:
                    // The high nibble names the logical colour, the low one the physical colour
                    // with its three colour bits inverted and bit 3 for flashing.
                    palette[value >> 4] = (byte)(value & 0x0F);
                    break;
            }
        }

        public void Update()
        {
        }

        /// <summary>
        /// Steps the raster by the CPU's cycles: each completed line is drawn, VSYNC is raised for
        /// the lines the CRTC's R3 gives from its R7 row, and the frame ends after 312 lines.
        /// </summary>
        public void Run(int cycles)
        {
            horizontalPos += cycles;
            while (horizontalPos >= CYCLES_PER_LINE)
            {
                horizontalPos -= CYCLES_PER_LINE;
                if (verticalPos < display.height)
                {
                    DrawLine(verticalPos);
                }
                verticalPos++;
                if (verticalPos == LINES_PER_FRAME)
                {
                    verticalPos = 0;
                    display.Reset();
                }

                MC6845 crtc = Crtc();
                int vsyncLine = crtc.verticalSyncPosition * LinesPerRow();
                int vsyncWidth = crtc.verticalSyncPulseWidth == 0 ? 16 : crtc.verticalSyncPulseWidth;
                bool inVsync = verticalPos >= vsyncLine && verticalPos < vsyncLine + vsyncWidth;
                if (inVsync != vsync)
                {
                    vsync = inVsync;
                    // The VIA sees the inverted pulse: CA1 falls as VSYNC starts.
                    ((Acorn_BBC)device).systemVia.SetControlLine(PIA_6522.IRQ_CA1, !vsync);
                }
            }
        }

        private Color Physical(int logical)
        {
            byte entry = palette[logical];
            int color = (entry & 7) ^ 7;
            if (BitLogic.IsSet(0x08, entry) && BitLogic.IsSet(0x01, control))
            {
                color ^= 7;
            }
            return colors[color];
        }

        /// <summary>
        /// The cursor shows on the CRTC's cursor address, on the row lines R10-R11 give, unless
        /// R10 turns it off; blinking it shows for half of every 16 or 32 frames.
        /// </summary>
        private bool CursorLine(int rasterLine)
        {
            MC6845 crtc = Crtc();
            if (crtc.cursorBlinkRate == 0xFF || (crtc.cursorBlinkRate != 0 && (display.counter & (crtc.cursorBlinkRate >> 1)) != 0))
            {
                return false;
            }
            return rasterLine >= crtc.cursorStart && rasterLine <= crtc.cursorEnd;
        }

        private void DrawLine(int line)
        {
            MC6845 crtc = Crtc();
            int linesPerRow = Teletext() ? TELETEXT_LINES : LinesPerRow();
            int row = line / linesPerRow;
            int rowLine = line % linesPerRow;
            int start = line * display.width;
            if (row >= crtc.verticalDisplayed)
            {
                Array.Fill(display.activeSurface, colors[0], start, display.width);
                return;
            }
            int address = crtc.displayLocation + row * crtc.horizontalDisplayed;

            if (Teletext())
            {
                DrawTeletextLine(line, address, rowLine);
                return;
            }

            int pixelsPerByte = PixelsPerByte();
            int columns = Math.Min(crtc.horizontalDisplayed, display.width / pixelsPerByte);
            // The row address counts in twos when interlacing sync and video.
            int rasterLine = crtc.interlaceMode == 3 ? rowLine * 2 : rowLine;
            int screenSize = SCREEN_SIZE[(((Acorn_BBC)device).addressableLatch >> 4) & 3];
            bool cursorLine = CursorLine(rasterLine);
            for (int column = 0; column < columns; column++)
            {
                int pos = start + column * pixelsPerByte;
                // Lines 8 and up of a row (modes 3 and 6) are blank.
                byte pixels = 0;
                int ma = (address + column) & 0x3FFF;
                if (rasterLine < 8)
                {
                    int location = (ma & 0x1FFF) * 8 + rasterLine;
                    if (location >= 0x8000)
                    {
                        location -= screenSize;
                    }
                    pixels = memory.cell[location & 0x7FFF];
                }
                // Each pixel's logical colour is bits 7, 5, 3 and 1 of the byte shifted left
                // once a pixel: mode 0's pixel 0 is bit 7, mode 1's bits 7 and 3, mode 2's bits
                // 7, 5, 3 and 1.
                int shifted = pixels;
                for (int k = 0; k < pixelsPerByte; k++)
                {
                    int logical = ((shifted >> 4) & 0x08) | ((shifted >> 3) & 0x04) | ((shifted >> 2) & 0x02) | ((shifted >> 1) & 0x01);
                    display.activeSurface[pos + k] = Physical(logical);
                    shifted = (shifted << 1) | 1;
                }
                if (cursorLine && IsCursorByte(ma - crtc.cursorPosition))
                {
                    for (int k = 0; k < pixelsPerByte; k++)
                    {
                        Color c = display.activeSurface[pos + k];
                        display.activeSurface[pos + k] = new Color(255 - c.R, 255 - c.G, 255 - c.B);
                    }
                }
            }
        }

        /// <summary>
        /// Control bits 7, 6 and 5 switch on the cursor's first byte, its second, and its third
        /// and fourth.
        /// </summary>
        private bool IsCursorByte(int offset)
        {
            switch (offset)
            {
                case 0: return BitLogic.IsSet(0x80, control);
                case 1: return BitLogic.IsSet(0x40, control);
                case 2:
                case 3: return BitLogic.IsSet(0x20, control);
            }
            return false;
        }

        /// <summary>
        /// One line of a teletext row: the codes below 0x20 set the alphanumeric (0x01-0x07) or
        /// graphics (0x11-0x17) colour from the next character on, contiguous (0x19) or separated
        /// (0x1A) mosaics, a black (0x1C) or new (0x1D) background, and show as spaces. In graphics
        /// the characters with bit 5 set are 2x3 mosaics (bits 0-4 and 6).
        /// </summary>
        private void DrawTeletextLine(int line, int address, int rowLine)
        {
            MC6845 crtc = Crtc();
            int columns = Math.Min(crtc.horizontalDisplayed, display.width / 8);
            int foreground = 7;
            int background = 0;
            bool graphics = false;
            bool separated = false;
            bool cursorLine = CursorLine(crtc.interlaceMode == 3 ? rowLine * 2 : rowLine);
            for (int column = 0; column < columns; column++)
            {
                int ma = (address + column) & 0x3FFF;
                int code = memory.cell[TELETEXT_MEMORY + (ma & 0x3FF)] & 0x7F;
                int pos = line * display.width + column * 8;
                int bits = 0;
                int nextForeground = foreground;
                bool nextGraphics = graphics;

                if (code < 0x20)
                {
                    if (code >= 0x01 && code <= 0x07) { nextForeground = code; nextGraphics = false; }
                    else if (code >= 0x11 && code <= 0x17) { nextForeground = code - 0x10; nextGraphics = true; }
                    else if (code == 0x19) separated = false;
                    else if (code == 0x1A) separated = true;
                    else if (code == 0x1C) background = 0;
                    else if (code == 0x1D) background = foreground;
                }
                else if (graphics && (code & 0x20) != 0)
                {
                    bits = Mosaic(code, rowLine, separated);
                }
                else if (rowLine < 8)
                {
                    bits = memory.cell[CHARACTER_SET + (code - 0x20) * 8 + rowLine];
                }

                bool cursor = cursorLine && ma == crtc.cursorPosition && (control & 0xE0) != 0;
                for (int k = 0; k < 8; k++)
                {
                    bool on = ((bits << k) & 0x80) != 0;
                    display.activeSurface[pos + k] = colors[(on ^ cursor) ? foreground : background];
                }
                foreground = nextForeground;
                graphics = nextGraphics;
            }
            int end = (line + 1) * display.width;
            int drawn = line * display.width + columns * 8;
            Array.Fill(display.activeSurface, colors[0], drawn, end - drawn);
        }

        /// <summary>
        /// A mosaic character's pixels on a line: the cell is two blocks across (4 pixels each)
        /// and three down (lines 0-2, 3-6, 7-9); separated blocks lose their right and bottom
        /// edge.
        /// </summary>
        private static int Mosaic(int code, int rowLine, bool separated)
        {
            int band = rowLine < 3 ? 0 : rowLine < 7 ? 1 : 2;
            int left = band == 2 ? 0x10 : band == 1 ? 0x04 : 0x01;
            int right = band == 2 ? 0x40 : band == 1 ? 0x08 : 0x02;
            if (separated && (rowLine == 2 || rowLine == 6 || rowLine == 9))
            {
                return 0;
            }
            int leftBits = separated ? 0xE0 : 0xF0;
            int rightBits = separated ? 0x0E : 0x0F;
            return ((code & left) != 0 ? leftBits : 0) | ((code & right) != 0 ? rightBits : 0);
        }

        /// <summary>
        /// Field order must match SetSnapshot exactly.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(control);
            snapshot.Write(palette);
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            snapshot.Write(vsync);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            control = snapshot.ReadByte();
            snapshot.ReadBytes(palette);
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            vsync = snapshot.ReadBoolean();
            return true;
        }

        /// <summary>
        /// Fills rows 0-6 and returns the last row written, for the CRTC's rows to follow.
        /// </summary>
        public int GetStatus(List<DataValue> dataBlock, BBC_ULA checkState)
        {
            int pos = 0;
            dataBlock[pos].Data = "Video ULA";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Control";
            dataBlock[pos].Value = Text.ToBinary(control);
            dataBlock[pos].Status = checkState != null && control != checkState.control;
            dataBlock[++pos].Data = "Pixels";
            dataBlock[pos].Value = display.width.ToString() + "x" + display.height.ToString();
            dataBlock[pos].Status = checkState != null && checkState.display != null && (display.width != checkState.display.width || display.height != checkState.display.height);
            dataBlock[++pos].Data = "Mode";
            dataBlock[pos].Value = Teletext() ? "Teletext" : (8 / PixelsPerByte()).ToString() + " bit/pixel";
            dataBlock[pos].Status = checkState != null && (control & 0x1E) != (checkState.control & 0x1E);
            dataBlock[++pos].Data = "Palette";
            string entries = "";
            for (int i = 0; i < palette.Length; i++)
            {
                entries += palette[i].ToString("X1");
            }
            dataBlock[pos].Value = entries;
            dataBlock[pos].Status = checkState != null && !palette.SequenceEqual(checkState.palette);
            dataBlock[++pos].Data = "Frame";
            dataBlock[pos].Value = display.counter.ToString();
            dataBlock[pos].Status = checkState != null && checkState.display != null && display.counter != checkState.display.counter;
            dataBlock[++pos].Data = "Vertical";
            dataBlock[pos].Value = verticalPos.ToString();
            dataBlock[pos].Status = checkState != null && verticalPos != checkState.verticalPos;
            return pos;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                uint offset = (uint)Text.FindHex(programCode[i].Instruction, " $") - memoryLocation;
                if (offset < 0x10)
                {
                    programCode[i].Comment += (offset & 1) == CONTROL ? "; ULA_CONTROL" : "; ULA_PALETTE";
                }
            }
        }
    }
}
