/*
 * Emulates a cycle-driven video chip that turns a block of emulated memory starting at 0x8000 into
 * a 256 x 192 colour surface, once per frame. The constructor builds a Display, gives it to the
 * device, and lets the program's "Graphics" XML element override palette slots 2 to 5. The host
 * sets the mode through SetUpDisplay and SetCSSMode, and must feed elapsed CPU cycles to Run. Run
 * advances a frame counter and calls DrawFrame when the counter reaches the vertical blank point;
 * OnFlyBack reports when the counter is past that point. The snapshot and status methods expose
 * the frame position, mode and colour-set flag that this rendering uses.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Xml;

namespace Pantheon.Emulators
{
    public class MC6847
    {
        // NTSC (Horizontal and Vertial are actually 228.9 and 262 according to some sources)
        private const int HORIZONTAL_DRAWABLE_START = 0;
        private int HORIZONTAL_DRAWABLE_END = 256;
        private int VERTICAL_BLANK = 192;
        /// <summary>
        /// Lines per frame; the constructor scales cyclesPerFrame by 201 of these lines to find the
        /// cycle at which a frame is drawn.
        /// </summary>
        private const int VERTICAL_LINES = 262;
        private const int VERTICAL_DRAWABLE_START = 0;
        private int VERTICAL_DRAWABLE_END = 192;

        /// <summary>
        /// Every mode fills exactly this 256 x 192 surface. Blocks and characters are sized so
        /// that, for example, 32 text cells x 8 pixels = 256 and 16 cell rows x 12 pixels = 192.
        /// </summary>
        public const int SCREEN_WIDTH = 256;
        public const int SCREEN_HEIGHT = 192;
        public const int SCREEN_COLORS = 9;
        public const float SCREEN_ASPECT_RATIO = 1.5f;

        /// <summary>
        /// Base address of video memory. Text mode reads 512 bytes (up to 0x81FF), and the largest
        /// graphics modes read 6144 bytes (up to 0x97FF), so the ushort address casts never wrap.
        /// </summary>
        private const int SCREEN_MEMORY = 0x8000;
        /// <summary>
        /// In a text cell with bit 6 clear, values 128 and above draw the glyph with foreground and
        /// background swapped.
        /// </summary>
        private const int CELL_INVERT = 128;
        /// <summary>
        /// Keeps the low six bits of a text cell, which index one of the 64 glyphs in charSet.
        /// </summary>
        private const int CELL_CHAR_MASK = 63;

        /// <summary>
        /// -1 selects text/semigraphics; 0 to 7 select a graphics layout in DrawFrame. SetUpDisplay
        /// writes it, and snapshots save and restore it.
        /// </summary>
        private int displayMode = -1;
        /// <summary>
        /// Length of one frame in cycles, fixed by the constructor; Run wraps frameCycle at this
        /// value.
        /// </summary>
        private int cyclesPerFrame;
        /// <summary>
        /// Cycle within the frame at which DrawFrame runs. OnFlyBack is true only for cycles after
        /// it.
        /// </summary>
        private int verticalBlankCycle;
        /// <summary>
        /// Position within the current frame. After each step of Run it lies in 0..cyclesPerFrame-1
        /// unless a snapshot loads another value.
        /// </summary>
        private int frameCycle;
        /// <summary>
        /// When set, text and two-colour modes draw in palette slot 9 instead of 1, and four-colour
        /// modes start at slot 6 instead of 2.
        /// </summary>
        private bool cssMode;

        // Communications
        public Device device;
        /// <summary>
        /// Taken from the device in the constructor; DrawFrame reads video bytes through its cell
        /// array.
        /// </summary>
        public Memory memory;
        public Display display;

        // The palette slots the display modes draw with.
        private class MCC109
        {
            /// <summary>
            /// Palette indices used as bases and fixed colours. Four-colour modes add a 2-bit pixel
            /// value to DARK_GREEN or DARK_ORANGE, so they use slots 2..5 or 6..9.
            /// </summary>
            public enum Color { BLACK = 0, GREEN = 1, DARK_GREEN = 2, DARK_ORANGE = 6, ORANGE = 9 }
        }

        // SB-Software colors
        public Color[] palette = new Color[]
        {
            new Color(  0,   0,   0), // 0 black
            new Color(  0, 224,   0), // 1 green
            new Color(  0, 224,   0), // 2 green
            new Color(224, 224,   0), // 3 yellow
            new Color(  0,   0, 224), // 4 blue
            new Color(224,   0,   0), // 5 red
            new Color(224, 224, 224), // 6 buff
            new Color(  0, 224, 224), // 7 cyan
            new Color(224,   0, 224), // 8 magenta
            new Color(224, 128,   0), // 9 orange
        };

        // Hardcoded character set
        private byte[,] charSet = new byte[,]
        {
            { 0x0e, 0x11, 0x01, 0x0d, 0x15, 0x15, 0x0e }, { 0x04, 0x0a, 0x11, 0x11, 0x1f, 0x11, 0x11 }, { 0x1e, 0x09, 0x09, 0x0e, 0x09, 0x09, 0x1e }, { 0x0e, 0x11, 0x10, 0x10, 0x10, 0x11, 0x0e }, { 0x1e, 0x09, 0x09, 0x09, 0x09, 0x09, 0x1e }, { 0x1f, 0x10, 0x10, 0x1c, 0x10, 0x10, 0x1f }, { 0x1f, 0x10, 0x10, 0x1e, 0x10, 0x10, 0x10 }, { 0x0f, 0x10, 0x10, 0x13, 0x11, 0x11, 0x0f },
            { 0x11, 0x11, 0x11, 0x1f, 0x11, 0x11, 0x11 }, { 0x0e, 0x04, 0x04, 0x04, 0x04, 0x04, 0x0e }, { 0x01, 0x01, 0x01, 0x01, 0x11, 0x11, 0x0e }, { 0x11, 0x12, 0x14, 0x18, 0x14, 0x12, 0x11 }, { 0x10, 0x10, 0x10, 0x10, 0x10, 0x10, 0x1f }, { 0x11, 0x1b, 0x15, 0x11, 0x11, 0x11, 0x11 }, { 0x11, 0x19, 0x15, 0x13, 0x11, 0x11, 0x11 }, { 0x0e, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0e },
            { 0x1e, 0x11, 0x11, 0x1e, 0x10, 0x10, 0x10 }, { 0x0e, 0x11, 0x11, 0x11, 0x15, 0x12, 0x0d }, { 0x1e, 0x11, 0x11, 0x1e, 0x14, 0x12, 0x11 }, { 0x0e, 0x11, 0x08, 0x04, 0x02, 0x11, 0x0e }, { 0x1f, 0x04, 0x04, 0x04, 0x04, 0x04, 0x04 }, { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0e }, { 0x11, 0x11, 0x11, 0x11, 0x0a, 0x0a, 0x04 }, { 0x11, 0x11, 0x11, 0x11, 0x15, 0x1b, 0x11 },
            { 0x11, 0x11, 0x0a, 0x04, 0x0a, 0x11, 0x11 }, { 0x11, 0x11, 0x0a, 0x04, 0x04, 0x04, 0x04 }, { 0x1f, 0x01, 0x02, 0x04, 0x08, 0x10, 0x1f }, { 0x0e, 0x08, 0x08, 0x08, 0x08, 0x08, 0x0e }, { 0x10, 0x10, 0x08, 0x04, 0x02, 0x01, 0x01 }, { 0x0e, 0x02, 0x02, 0x02, 0x02, 0x02, 0x0e }, { 0x04, 0x0e, 0x1f, 0x04, 0x04, 0x04, 0x04 }, { 0x00, 0x04, 0x08, 0x1f, 0x08, 0x04, 0x00 },
            { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, { 0x04, 0x04, 0x04, 0x04, 0x04, 0x00, 0x04 }, { 0x0a, 0x0a, 0x00, 0x00, 0x00, 0x00, 0x00 }, { 0x0a, 0x0a, 0x1b, 0x00, 0x1b, 0x0a, 0x0a }, { 0x04, 0x0f, 0x10, 0x0e, 0x01, 0x1e, 0x04 }, { 0x19, 0x19, 0x02, 0x04, 0x08, 0x13, 0x13 }, { 0x08, 0x14, 0x14, 0x09, 0x16, 0x16, 0x09 }, { 0x04, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 },
            { 0x02, 0x04, 0x08, 0x08, 0x08, 0x04, 0x02 }, { 0x08, 0x04, 0x02, 0x02, 0x02, 0x04, 0x08 }, { 0x00, 0x04, 0x0e, 0x1f, 0x0e, 0x04, 0x00 }, { 0x00, 0x04, 0x04, 0x1f, 0x04, 0x04, 0x00 }, { 0x00, 0x00, 0x00, 0x00, 0x04, 0x08, 0x00 }, { 0x00, 0x00, 0x00, 0x1f, 0x00, 0x00, 0x00 }, { 0x00, 0x00, 0x00, 0x00, 0x00, 0x04, 0x04 }, { 0x01, 0x01, 0x02, 0x04, 0x08, 0x10, 0x10 },
            { 0x0e, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0e }, { 0x04, 0x0c, 0x04, 0x04, 0x04, 0x04, 0x0e }, { 0x0e, 0x11, 0x01, 0x0e, 0x10, 0x10, 0x1f }, { 0x0e, 0x11, 0x01, 0x06, 0x01, 0x11, 0x0e }, { 0x02, 0x06, 0x0a, 0x1f, 0x02, 0x02, 0x02 }, { 0x1f, 0x10, 0x1e, 0x01, 0x01, 0x11, 0x0e }, { 0x0e, 0x10, 0x10, 0x1e, 0x11, 0x11, 0x0e }, { 0x1f, 0x01, 0x02, 0x04, 0x08, 0x10, 0x10 },
            { 0x0e, 0x11, 0x11, 0x0e, 0x11, 0x11, 0x0e }, { 0x0e, 0x11, 0x11, 0x0f, 0x01, 0x01, 0x0e }, { 0x00, 0x00, 0x04, 0x00, 0x04, 0x00, 0x00 }, { 0x00, 0x00, 0x04, 0x00, 0x04, 0x08, 0x00 }, { 0x02, 0x04, 0x08, 0x10, 0x08, 0x04, 0x02 }, { 0x00, 0x00, 0x1f, 0x00, 0x1f, 0x00, 0x00 }, { 0x10, 0x08, 0x04, 0x02, 0x04, 0x08, 0x10 }, { 0x0c, 0x12, 0x02, 0x04, 0x08, 0x00, 0x08 }
        };
        
        /// <summary>
        /// The device must already expose memory and programElem, because both are read here.
        /// </summary>
        public MC6847(Device device, int cyclesPerFrame)
        {
            this.device = device;
            memory = device.memory;

            this.cyclesPerFrame = cyclesPerFrame;
            verticalBlankCycle = cyclesPerFrame * 201 / VERTICAL_LINES;

            // The Display receives the palette array before the XML overrides below are applied to
            // its slots.
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);

            // The device holds the same Display object that DrawFrame writes into.
            device.display = display;

            // Get graphics settings
            XmlElement graphicsElem = Utils.DOM.GetChild(device.programElem, "Graphics");
            // A missing Graphics element keeps the built-in palette. Each colour attribute is
            // optional and replaces only its own slot.
            if (graphicsElem != null)
            {
                // Slots 2 to 5 are the colours that non-CSS four-colour modes and the semigraphics
                // blocks draw with. Overriding them recolours those modes, but not the text
                // foreground in slot 1.
                if (Utils.DOM.HasAttribute(graphicsElem, "color2")) { palette[2] = Utils.DOM.GetAttributeColor(graphicsElem, "color2"); }
                if (Utils.DOM.HasAttribute(graphicsElem, "color3")) { palette[3] = Utils.DOM.GetAttributeColor(graphicsElem, "color3"); }
                if (Utils.DOM.HasAttribute(graphicsElem, "color4")) { palette[4] = Utils.DOM.GetAttributeColor(graphicsElem, "color4"); }
                if (Utils.DOM.HasAttribute(graphicsElem, "color5")) { palette[5] = Utils.DOM.GetAttributeColor(graphicsElem, "color5"); }
            }
        }

        /// <summary>
        /// Bit 0 clear selects text; otherwise the remaining bits become the graphics mode. For
        /// example, 0x0F gives mode 7 and 0x01 gives mode 0. A value of 0x11 or more gives a number
        /// above 7, which matches no case in DrawFrame, so such a frame is only reset.
        /// </summary>
        public void SetUpDisplay(byte val)
        {
            if ((val & 1) == 0)
            {
                displayMode = -1; // Text mode
            }
            else
            {
                // The shift drops bit 0, which is known to be 1 here.
                displayMode = val >> 1;
            }
        }

        /// <summary>
        /// Takes effect on the next DrawFrame, because colours are chosen while drawing.
        /// </summary>
        public void SetCSSMode(bool on)
        {
            cssMode = on;
        }

        public void Update() { }

        /// <summary>
        /// True from the cycle after the draw point until frameCycle wraps at the end of the frame.
        /// At the draw cycle itself it is still false.
        /// </summary>
        public bool OnFlyBack()
        {
            return frameCycle > verticalBlankCycle;
        }

        /// <summary>
        /// Steps one cycle at a time so that the draw point and the wrap are each caught exactly. A
        /// large cycles value can therefore cover several frames and draw each of them.
        /// </summary>
        public void Run(int cycles)
        {
            for (int i = 0; i < cycles; i++)
            {
                frameCycle++;
                // An equality test means each frame draws once, when the counter passes the draw
                // cycle. It is checked before the wrap, so the draw cycle is always reached within
                // 0..cyclesPerFrame-1.
                if (frameCycle == verticalBlankCycle)
                {
                    DrawFrame();
                }
                if (frameCycle >= cyclesPerFrame)
                {
                    // Subtracting instead of zeroing keeps any count above the limit, for example
                    // from a restored snapshot.
                    frameCycle -= cyclesPerFrame;
                }
            }
        }
        
        /// <summary>
        /// Renders the whole surface from video memory according to displayMode and cssMode. Each
        /// case writes every pixel of the 256 x 192 surface, so nothing from the previous frame has
        /// to be cleared.
        /// </summary>
        private void DrawFrame()
        {
            display.Reset();
            // Rendering happens only on frames whose display.counter is a multiple of
            // device.speedBoost; other frames call Clone and skip the memory scan. With speedBoost
            // 1, every frame renders.
            if (display.counter % device.speedBoost != 0) { display.Clone(); return; }

            switch (displayMode)
            {
                // Each cell is one byte at 0x8000 + y * 32 + x and covers 8 x 12 pixels. Bit 6
                // chooses between a semigraphics block and a glyph.
                case -1: // 32 x 16 characters
                    {
                        Color textColorOn = cssMode ? palette[(int)MCC109.Color.ORANGE] : palette[(int)MCC109.Color.GREEN];
                        Color textColorOff = palette[(int)MCC109.Color.BLACK];
                        for (int y = 0; y < 16; y++) // font character set is 5 wide and 7 high
                        {
                            for (int x = 0; x < 32; x++)
                            {
                                ushort address = (ushort)(SCREEN_MEMORY + (y * 32 + x));
                                int memCell = memory.cell[address];
                                // 16 rows x 12 pixels fill the 192-pixel height.
                                int drawY = y * 12; // 3 blank rows above font + 2 below it = 12
                                int drawX = x * 8;
                                // Semigraphics: bits 5..0 light six 4 x 4 blocks, two per band
                                // across three bands, from top-left to bottom-right.
                                if ((memCell & 64) == 64) // Semigraphics mode
                                {
                                    // Bits 7-6 of a cell here are 01 or 11, so memCell >> 6 is 1
                                    // or 3. Without CSS this gives slot 3 or 5; with CSS the value
                                    // is doubled to 2 or 6, giving slot 4 or 8. For example, 0xFF
                                    // gives slot 5, or slot 8 with CSS. Unlit blocks use black.
                                    Color graphicColor = palette[(memCell >> 6 << (cssMode ? 1 : 0)) + (int)MCC109.Color.DARK_GREEN];
                                    // rect is the row within each 4-row band; rect0, rect1 and
                                    // rect2 are the starts of that row in the top, middle and
                                    // bottom bands.
                                    for (int rect = 0; rect < 4; rect++) // 8 pixels wide (in the actual monitor) and 12 pixels high measured from the real thing
                                    {
                                        int rect0 = (drawY + rect) * SCREEN_WIDTH;
                                        int rect1 = (drawY + rect + 4) * SCREEN_WIDTH;
                                        int rect2 = (drawY + rect + 8) * SCREEN_WIDTH;
                                        for (int col = 0; col < 4; col++)
                                        {
                                            // Columns 0..3 are the left block and 4..7 the right
                                            // block of the same band.
                                            display.activeSurface[rect0 + drawX + col] = (memCell & 32) == 32 ? graphicColor : textColorOff;
                                            display.activeSurface[rect0 + drawX + col + 4] = (memCell & 16) == 16 ? graphicColor : textColorOff;
                                            display.activeSurface[rect1 + drawX + col] = (memCell & 8) == 8 ? graphicColor : textColorOff;
                                            display.activeSurface[rect1 + drawX + col + 4] = (memCell & 4) == 4 ? graphicColor : textColorOff;
                                            display.activeSurface[rect2 + drawX + col] = (memCell & 2) == 2 ? graphicColor : textColorOff;
                                            display.activeSurface[rect2 + drawX + col + 4] = (memCell & 1) == 1 ? graphicColor : textColorOff;
                                        }
                                    }
                                }
                                else
                                {
                                    // Bit 6 is clear in this branch, so inversion applies to cell
                                    // values 128..191.
                                    bool textColorInvert = memCell >= CELL_INVERT; // Inverted colors
                                    byte charVal = (byte)(memCell & CELL_CHAR_MASK);
                                    for (int row = 0; row < 12; row++)
                                    {
                                        int row0 = (drawY + row) * SCREEN_WIDTH;
                                        byte rowBits = 0;
                                        // The 7-row glyph sits in rows 3..9. Rows 0..2, 10 and 11
                                        // stay at rowBits 0 and show only the background colour,
                                        // or the foreground colour when inverted.
                                        if (row >= 3 && row <= 9)
                                        {
                                            // Glyph rows are 5 bits wide. Shifting left by 1 puts
                                            // them in bits 5..1, so they land in columns 2..6,
                                            // leaving columns 0, 1 and 7 blank. For example, 0x1F
                                            // becomes 0x3E.
                                            rowBits = (byte)(charSet[charVal, row - 3] << 1);
                                        }
                                        for (int col = 0; col < 8; col++)
                                        {
                                            // Column 0 reads bit 7, so the leftmost column is the
                                            // most significant bit.
                                            if ((rowBits >> (7 - col) & 1) == 0)
                                            {
                                                display.activeSurface[row0 + drawX + col] = textColorInvert ? textColorOn : textColorOff;
                                            }
                                            else
                                            {
                                                display.activeSurface[row0 + drawX + col] = textColorInvert ? textColorOff : textColorOn;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                // 16 bytes per row over 64 rows (1024 bytes). Each byte holds four 2-bit pixels
                // drawn as 4 x 3 blocks: 16 * 4 * 4 = 256 wide and 64 * 3 = 192 high.
                case 0: // 64 x 64 resolution; 3 px height, 4 px width
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 16; x++)
                        {
                            // Start of the first of the three screen rows that this memory row
                            // covers.
                            int rows012 = y * SCREEN_WIDTH * 3;
                            int drawX = x * 16;
                            int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 16 + x))];
                            for (int ch = 0; ch < 4; ch++) // Four rectangles of color per byte
                            {
                                int drawCol = drawX + ch * 4;
                                // ch 0 takes bits 7-6 and ch 3 takes bits 1-0. For example, 0xE4
                                // (11 10 01 00) gives values 3, 2, 1 and 0, which are slots 5, 4,
                                // 3, 2 without CSS and 9, 8, 7, 6 with it.
                                Color rectColor = palette[((memCell >> (6 - ch * 2)) & 3) + (cssMode ? (int)MCC109.Color.DARK_ORANGE : (int)MCC109.Color.DARK_GREEN)];
                                // Draw each rectangle 4 pixels wide and 3 pixels high
                                display.activeSurface[rows012 + drawCol + 0] = rectColor;
                                display.activeSurface[rows012 + drawCol + 1] = rectColor;
                                display.activeSurface[rows012 + drawCol + 2] = rectColor;
                                display.activeSurface[rows012 + drawCol + 3] = rectColor;

                                display.activeSurface[rows012 + SCREEN_WIDTH + drawCol + 0] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH + drawCol + 1] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH + drawCol + 2] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH + drawCol + 3] = rectColor;

                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawCol + 0] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawCol + 1] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawCol + 2] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawCol + 3] = rectColor;
                            }
                        }
                    }
                    break;
                // 16 bytes per row over 64 rows (1024 bytes). Each bit is one pixel, 2 wide and 3
                // high, so 16 * 8 * 2 = 256 across.
                case 1: // 128 x 64 resolution; 3 px height, 2 px width
                    {
                        Color textColorOn = cssMode ? palette[(int)MCC109.Color.ORANGE] : palette[(int)MCC109.Color.GREEN];
                        Color textColorOff = palette[(int)MCC109.Color.BLACK];
                        for (int y = 0; y < 64; y++)
                        {
                            for (int x = 0; x < 16; x++)
                            {
                                int rows012 = y * SCREEN_WIDTH * 3;
                                // Despite its name, drawY is a horizontal offset: x * 16 pixels
                                // per byte.
                                int drawY = x * 16;
                                int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 16 + x))];
                                for (int pix = 0; pix < 8; pix++)
                                {
                                    // The most significant bit is the leftmost pixel. Set bits use
                                    // the foreground colour chosen by CSS; clear bits use black.
                                    if (((memCell >> (7 - pix)) & 0x01) == 1)
                                    {
                                        display.activeSurface[rows012 + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[rows012 + drawY + pix * 2 + 1] = textColorOn;

                                        display.activeSurface[rows012 + SCREEN_WIDTH + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[rows012 + SCREEN_WIDTH + drawY + pix * 2 + 1] = textColorOn;

                                        display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawY + pix * 2 + 1] = textColorOn;
                                    }
                                    else
                                    {
                                        display.activeSurface[rows012 + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[rows012 + drawY + pix * 2 + 1] = textColorOff;

                                        display.activeSurface[rows012 + SCREEN_WIDTH + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[rows012 + SCREEN_WIDTH + drawY + pix * 2 + 1] = textColorOff;

                                        display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawY + pix * 2 + 1] = textColorOff;
                                    }
                                }
                            }
                        }
                        break;
                    }
                // 32 bytes per row over 64 rows (2048 bytes). Each byte holds four 2-bit pixels
                // drawn 2 wide and 3 high: 32 * 4 * 2 = 256 across.
                case 2: // 128 x 64 resolution; 3 px height, 2 px width
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            int rows012 = y * SCREEN_WIDTH * 3;
                            int drawX = x * 8;
                            int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 32 + x))];
                            for (int pix = 0; pix < 4; pix++)
                            {
                                int drawn = drawX + pix * 2;
                                // Uses the same bit order and slot bases as mode 0: the high pair
                                // of bits is the leftmost pixel, plus 2, or 6 with CSS.
                                Color rectColor = palette[((memCell >> (6 - pix * 2)) & 3) + (cssMode ? (int)MCC109.Color.DARK_ORANGE : (int)MCC109.Color.DARK_GREEN)];
                                // Draw each rectangle 3 pixels high and 2 pixels wide
                                display.activeSurface[rows012 + drawn + 0] = rectColor;
                                display.activeSurface[rows012 + drawn + 1] = rectColor;

                                display.activeSurface[rows012 + SCREEN_WIDTH + drawn + 0] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH + drawn + 1] = rectColor;

                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawn + 0] = rectColor;
                                display.activeSurface[rows012 + SCREEN_WIDTH * 2 + drawn + 1] = rectColor;
                            }
                        }
                    }
                    break;
                // 16 bytes per row over 96 rows (1536 bytes). Each bit is a 2 x 2 pixel, so 96 * 2
                // = 192 rows high.
                case 3: // 128 x 96 resolution; 2px height, 2px width
                    {
                        Color textColorOn = cssMode ? palette[(int)MCC109.Color.ORANGE] : palette[(int)MCC109.Color.GREEN];
                        Color textColorOff = palette[(int)MCC109.Color.BLACK];
                        for (int y = 0; y < 96; y++)
                        {
                            for (int x = 0; x < 16; x++)
                            {
                                // Each memory row covers two screen rows, starting here.
                                int rows01 = y * SCREEN_WIDTH * 2;
                                int drawY = x * 16;
                                int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 16 + x))];
                                for (int pix = 0; pix < 8; pix++)
                                {
                                    if (((memCell >> (7 - pix)) & 0x01) == 1)
                                    {
                                        display.activeSurface[rows01 + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[rows01 + drawY + pix * 2 + 1] = textColorOn;

                                        display.activeSurface[rows01 + SCREEN_WIDTH + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[rows01 + SCREEN_WIDTH + drawY + pix * 2 + 1] = textColorOn;
                                    }
                                    else
                                    {
                                        display.activeSurface[rows01 + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[rows01 + drawY + pix * 2 + 1] = textColorOff;

                                        display.activeSurface[rows01 + SCREEN_WIDTH + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[rows01 + SCREEN_WIDTH + drawY + pix * 2 + 1] = textColorOff;
                                    }
                                }
                            }
                        }
                        break;
                    }
                // 32 bytes per row over 96 rows (3072 bytes). Each byte holds four 2-bit pixels
                // drawn as 2 x 2 squares, with the same slot choice as mode 0.
                case 4: // 128 x 96 resolution; 2px height AND 2px width
                    for (int y = 0; y < 96; y++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            int rows01 = y * SCREEN_WIDTH * 2;
                            int drawX = x * 8;
                            int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 32 + x))];
                            for (int pix = 0; pix < 4; pix++)
                            {
                                // drawY here is the horizontal start of the pixel within the row,
                                // not a row value.
                                int drawY = drawX + pix * 2;
                                Color rectColor = palette[((memCell >> (6 - pix * 2)) & 3) + (cssMode ? (int)MCC109.Color.DARK_ORANGE : (int)MCC109.Color.DARK_GREEN)];
                                // Draw each rectangle exactly 2 pixels high and 2 pixels wide
                                display.activeSurface[rows01 + drawY] = rectColor;
                                display.activeSurface[rows01 + drawY + 1] = rectColor;

                                display.activeSurface[rows01 + SCREEN_WIDTH + drawY] = rectColor;
                                display.activeSurface[rows01 + SCREEN_WIDTH + drawY + 1] = rectColor;
                            }
                        }
                    }
                    break;
                // 16 bytes per row over all 192 rows (3072 bytes). Each bit is 2 pixels wide and 1
                // high.
                case 5: // 128 x 192 resolution; 1px height, 2px width
                    {
                        Color textColorOn = cssMode ? palette[(int)MCC109.Color.ORANGE] : palette[(int)MCC109.Color.GREEN];
                        Color textColorOff = palette[(int)MCC109.Color.BLACK];
                        for (int y = 0; y < SCREEN_HEIGHT; y++)
                        {
                            for (int x = 0; x < 16; x++)
                            {
                                int row = y * SCREEN_WIDTH;
                                int drawY = x * 16;
                                int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 16 + x))];
                                for (int pix = 0; pix < 8; pix++)
                                {
                                    if (((memCell >> (7 - pix)) & 0x01) == 1)
                                    {
                                        display.activeSurface[row + drawY + pix * 2] = textColorOn;
                                        display.activeSurface[row + drawY + pix * 2 + 1] = textColorOn;
                                    }
                                    else
                                    {
                                        display.activeSurface[row + drawY + pix * 2] = textColorOff;
                                        display.activeSurface[row + drawY + pix * 2 + 1] = textColorOff;
                                    }
                                }
                            }
                        }
                        break;
                    }
                // 32 bytes per row over 192 rows (6144 bytes). Each byte holds four 2-bit pixels,
                // each 2 wide and 1 high, using the same slot bases as mode 0.
                case 6: // 128 x 192 resolution; 1px height, 2px width
                    for (int y = 0; y < SCREEN_HEIGHT; y++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            int row = y * SCREEN_WIDTH;
                            int drawY = x * 8;
                            int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 32 + x))];
                            for (int pix = 0; pix < 4; pix++)
                            {
                                int drawn = drawY + pix * 2;
                                Color rectColor = palette[((memCell >> (6 - pix * 2)) & 3) + (cssMode ? (int)MCC109.Color.DARK_ORANGE : (int)MCC109.Color.DARK_GREEN)];
                                // Draw each rectangle exactly 1 pixel high and 2 pixels wide
                                display.activeSurface[row + drawn] = rectColor;
                                display.activeSurface[row + drawn + 1] = rectColor;
                            }
                        }
                    }
                    break;
                // 32 bytes per row over 192 rows (6144 bytes, up to 0x97FF). Each bit maps to
                // exactly one surface pixel, with the most significant bit on the left.
                case 7: // 256 x 192 resolution; 1px height, AND 1px width
                    {
                        Color textColorOn = cssMode ? palette[(int)MCC109.Color.ORANGE] : palette[(int)MCC109.Color.GREEN];
                        Color textColorOff = palette[(int)MCC109.Color.BLACK];
                        for (int y = 0; y < SCREEN_HEIGHT; y++)
                        {
                            for (int x = 0; x < 32; x++)
                            {
                                int row = y * SCREEN_WIDTH;
                                int drawY = x * 8;
                                int memCell = memory.cell[(ushort)(SCREEN_MEMORY + (y * 32 + x))];
                                for (int pix = 0; pix < 8; pix++)
                                {
                                    if (((memCell >> (7 - pix)) & 0x01) == 1)
                                    {
                                        display.activeSurface[row + drawY + pix] = textColorOn;
                                    }
                                    else
                                    {
                                        display.activeSurface[row + drawY + pix] = textColorOff;
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Saves the frame position, mode and CSS flag in a fixed order that SetSnapshot must read
        /// back identically. cyclesPerFrame is not saved, because it comes from the constructor.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(frameCycle);
            snapshot.Write(displayMode);
            snapshot.Write(cssMode);
            return true;
        }

        /// <summary>
        /// Reads the fields in the same order GetSnapshot wrote them. Changing either method alone
        /// would misread the stream.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            frameCycle = snapshot.ReadInt();
            displayMode = snapshot.ReadInt();
            cssMode = snapshot.ReadBoolean();
            return true;
        }
        
        /// <summary>
        /// Fills the first six rows of dataBlock by position, so the list must already hold at
        /// least six entries. Status marks a row that differs from checkState; with no checkState,
        /// no row is marked.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, MC6847 checkState)
        {
            // Starts at -1 so that the first ++b addresses row 0.
            int b = -1;

            dataBlock[++b].Data = "Display mode";
            dataBlock[b].Value = displayMode == -1 ? "Text" : displayMode.ToString();
            dataBlock[b].Status = checkState != null && displayMode != checkState.displayMode;

            dataBlock[++b].Data = "CSS mode";
            dataBlock[b].Value = cssMode ? "On" : "Off";
            dataBlock[b].Status = checkState != null && cssMode != checkState.cssMode;

            // Row 2 gets only a null Data; its Value and Status are left as they were.
            dataBlock[++b].Data = null;

            dataBlock[++b].Data = "Frame";
            dataBlock[b].Value = display.counter.ToString();
            // Compares against the other instance's own Display, so checkState.display must be
            // set.
            dataBlock[b].Status = checkState != null && display.counter != checkState.display.counter;

            dataBlock[++b].Data = "Frame cycles";
            dataBlock[b].Value = cyclesPerFrame.ToString();
            dataBlock[b].Status = checkState != null && cyclesPerFrame != checkState.cyclesPerFrame;

            dataBlock[++b].Data = "Current cycle";
            dataBlock[b].Value = frameCycle.ToString();
            dataBlock[b].Status = checkState != null && frameCycle != checkState.frameCycle;
            return true;
        }
    }
}
