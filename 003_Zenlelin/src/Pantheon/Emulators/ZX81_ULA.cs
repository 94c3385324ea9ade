using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml;
using Microsoft.Xna.Framework.Input;
using System;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /*   HORIZONTAL
    Top blanking ->     0- 63 (always 0)
    Command list ->     0- 27[HALT 0->14, correct cycles]
    NMI gen ->          1- 63 (28->32)
    Bottom blanking ->  0- 63 (always 0)
    Horizontal sync -> 64- 95 (empty)
                      128-159 (empty)
    Plain picture ->   96-127
                     *160-191 (picture + NMI wait states ?)

    NMI Counter
    Idle l.g.->         0- 24 (always 0)
    Retrace ->         25-104  <Synchronisation control chars added> (always 0)
    Slow ext.in->     224-231 (13[0-13]+TP) {=-13}
    Quick ext.in->    232-240 ( 8[0-7]+TP) {=-13}
    Int handler ->    192-223 ( 8[0-7]+TP) *PROBLEM*
                      241-255 (not used)
    */

    public class ZX81_ULA
    {
        //Screen stats
        public int SCREEN_WIDTH = 256;
        public int SCREEN_HEIGHT = 192;
        public float SCREEN_ASPECT_RATIO = 1.5f;
        /// <summary>
        /// Cycles per scan line; horizontalPos wraps to 0 when it reaches this value.
        /// </summary>
        private const int HORIZONTAL_LINE = 207;
        private const int HORIZONTAL_DISPLAY = 0;
        /// <summary>
        /// Draw_Frame also uses this value as the threshold for inverse characters: codes 128 and
        /// up draw with ink and paper swapped.
        /// </summary>
        private const int HORIZONTAL_BLANKING = 128;
        /// <summary>
        /// Besides naming a beam position, this value is used in Draw_Frame as the 192-row count of
        /// the hi-res modes.
        /// </summary>
        private const int HORIZONTAL_RETRACE = 192;
        private const int HORIZONTAL_NMI_WAIT = 0;
        private const int HORIZONTAL_NMI_CALL = 14;
        private const int HORIZONTAL_NMIHANDLER_START = 26;
        private const int HORIZONTAL_NMIHANDLER_END = 58;

        /// <summary>
        /// Lines per frame; verticalPos wraps to 0 when it reaches this value.
        /// </summary>
        private const int VERTICAL_LINES = 310;
        private const int VERTICAL_TOP_BLANKING_START = 0;
        private const int VERTICAL_TOP_BLANKING_READY = 2;
        /// <summary>
        /// Line at which the frame is drawn and at which Run may halt the CPU.
        /// </summary>
        private const int VERTICAL_VISIBLE_START = 56;
        private const int VERTICAL_VISIBLE_END = 248;
        private const int VERTICAL_BOT_BLANKING_START = 248;
        private const int VERTICAL_BOT_BLANKING_READY = 250;
        private const int VERTICAL_RETRACE = 304;

        /// <summary>
        /// When set, Run halts the CPU at the start of each line in the blanking bands and raises
        /// an NMI 14 cycles later.
        /// </summary>
        public bool generateNMI = false;
        /// <summary>
        /// When set, Run raises one NMI per frame, right after the frame is drawn.
        /// </summary>
        public bool fakeNMI = false;

        //Internal stats
        private int verticalPos = VERTICAL_VISIBLE_START;
        /// <summary>
        /// Beam position: horizontalPos counts 0..206 inside a line and verticalPos counts 0..309
        /// lines; both are saved in snapshots.
        /// </summary>
        private int horizontalPos = 0;

        /// <summary>
        /// Two entries: index 0 is the paper colour and index 1 the ink colour, so a pixel bit of 1
        /// picks index 1.
        /// </summary>
        private Color[] palette;
        /// <summary>
        /// A non-zero value replaces the D_FILE pointer as the start of the text display list.
        /// </summary>
        private ushort displayListFix;
        /// <summary>
        /// Start address for the hi-res modes; zero keeps Draw_Frame in text mode.
        /// </summary>
        private ushort hiResSupport;
        /// <summary>
        /// Suppresses the HALT that Run otherwise issues when the display file starts with 0x76.
        /// </summary>
        private bool skipHalt;

        public Device device;
        public Memory memory;
        public Display display;

        /// <summary>
        /// Normal is white paper with black ink; inverted swaps them.
        /// </summary>
        private Color[] paletteNormal = new Color[] { new Color((byte)255, (byte)255, (byte)255), new Color((byte)0, (byte)0, (byte)0) };
        private Color[] paletteInverted = new Color[] { new Color((byte)0, (byte)0, (byte)0), new Color((byte)255, (byte)255, (byte)255) };

        // Classics
        private bool pseudoHiResSupport = true; // used onmy when hiResSupport is enabled

        /// <summary>
        /// Reads optional attributes of the program's Graphics element, then creates the 256x192
        /// Display and installs it on the device. The palette has to be chosen before the Display
        /// is created because it is passed in. When both hiResSupport and trueHiResSupport are
        /// present, the latter wins and switches Draw_Frame to the raw bitmap path.
        /// </summary>
        public ZX81_ULA(Device device)
        {
            this.device = device;
            memory = device.memory;
            palette = paletteNormal;
            XmlElement graphicsElem = DOM.GetChild(device.programElem, "Graphics");
            if (graphicsElem != null)
            {
                if (DOM.HasAttributeEqual(graphicsElem, "palette", "inverted"))
                    palette = paletteInverted;
                skipHalt = DOM.HasAttribute(graphicsElem, "skipHalt");
                // Display List invalid start point fix
                if (DOM.HasAttribute(graphicsElem, "displayListFix"))
                    displayListFix = (ushort)DOM.GetAttributeInt(graphicsElem, "displayListFix");
                // Hi-res Support
                if (DOM.HasAttribute(graphicsElem, "hiResSupport"))
                    hiResSupport = (ushort)DOM.GetAttributeInt(graphicsElem, "hiResSupport");
                if (DOM.HasAttribute(graphicsElem, "trueHiResSupport"))
                {
                    hiResSupport = (ushort)DOM.GetAttributeInt(graphicsElem, "trueHiResSupport");
                    pseudoHiResSupport = false;
                }
            }
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);
            device.display = display;
        }

        public void VSync_Start()
        {

        }

        public void VSync_End()
        {

        }

        /// <summary>
        /// System variable holding the address of the display file; 0x76 marks the end of a line in
        /// it.
        /// </summary>
        const ushort D_LIST = 0x400C; //0x400C = D_FILE
        const byte DELIMITER = 0x76;

        public void Run_Fast(int cycles)
        {
            for (; cycles > 0; cycles--)
            {
                horizontalPos++;
                if (horizontalPos == HORIZONTAL_LINE)
                {
                    horizontalPos = 0;
                    verticalPos++;
                    if (verticalPos == VERTICAL_VISIBLE_START)
                    {
                        display.Reset();
                        Draw_Frame();
                    }
                    else if (verticalPos == VERTICAL_LINES)
                    {
                        verticalPos = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Steps the beam as Run_Fast does and, at line boundaries, also feeds events to the CPU.
        /// Setting fast suppresses the per-line HALT in the NMI bands but still lets the NMI at
        /// cycle 14 through.
        /// </summary>
        public void Run(int cycles, bool fast)
        {
            for (; cycles > 0; cycles--)
            {
                horizontalPos++;

                if (horizontalPos == HORIZONTAL_LINE)
                {
                    horizontalPos = 0;
                    verticalPos++;

                    // These checks run once per line, right after verticalPos is incremented, so
                    // each event fires at cycle 0 of its line.
                    if (verticalPos == VERTICAL_TOP_BLANKING_READY)
                        device.cpu.ChangeState(CPU.INTERRUPT);
                    else if (verticalPos == VERTICAL_VISIBLE_START)
                    {
                        //READ: only firts halt will be not be replaced with NOP
                        ushort address = memory.ReadWord(D_LIST);
                        //Halts were not working so I needed to implement it
                        if (memory.ReadByte(address++) == DELIMITER && (skipHalt == false))
                            device.cpu.ChangeState(CPU.HALTED);

                        display.Reset();
                        Draw_Frame();
                        if (fakeNMI)
                            device.cpu.ChangeState(CPU.NMI_INT);
                    }
                    else if (verticalPos == VERTICAL_BOT_BLANKING_READY)
                        device.cpu.ChangeState(CPU.INTERRUPT);
                    else if (verticalPos == VERTICAL_LINES)
                        verticalPos = 0;

                }
                // The NMI band check runs every cycle; horizontalPos is 0 only just after a line
                // wrap, so each case fires once per line.
                if (generateNMI)
                {
                    if (((verticalPos >= VERTICAL_TOP_BLANKING_READY && verticalPos < VERTICAL_VISIBLE_START) ||
                        (verticalPos >= VERTICAL_BOT_BLANKING_READY && verticalPos < VERTICAL_RETRACE))) //Drawing an NMI area?
                        switch (horizontalPos)
                        {
                            case HORIZONTAL_NMI_WAIT:
                                if (fast == false)
                                {
                                    // The INTERRUPT bit is removed by subtraction, which only
                                    // gives the right result because the bit is tested first.
                                    if ((device.cpu.pendingState & CPU.INTERRUPT) == CPU.INTERRUPT)
                                        device.cpu.pendingState -= CPU.INTERRUPT;
                                    device.cpu.ChangeState(CPU.HALTED);
                                }
                                break;
                            case HORIZONTAL_NMI_CALL:
                                device.cpu.ChangeState(CPU.NMI_INT);
                                break;
                        }
                }
            }
        }

        /// <summary>
        /// Fills the whole surface with the paper colour, palette[0].
        /// </summary>
        private void Draw_EmptyFrame()
        {
            for (int i = 0; i < display.activeSurface.Length; i++)
                display.activeSurface[i] = palette[0];
        }

        /// <summary>
        /// Rebuilds the full 256x192 surface in one pass and picks the layout in order. A raw
        /// bitmap is used when trueHiResSupport was given. The text display file is used when
        /// hiResSupport is 0 or the interrupt page is 0x1E00. Otherwise a hi-res character list at
        /// hiResSupport is used.
        /// </summary>
        private void Draw_Frame()
        {
            if (pseudoHiResSupport == false)
            {
                // Raw bitmap: 192 rows of 32 bytes read in sequence from hiResSupport, each byte
                // giving 8 pixels with bit 7 leftmost; for example, byte 0x80 sets only the first
                // pixel of its cell to ink.
                ushort A = hiResSupport;
                // Hi-Res/Modern8 support
                for (int i = 0; i < HORIZONTAL_RETRACE; i++)
                {
                    for (int j = 0; j < 32; j++)
                    {
                        int c = j * 8;
                        ushort bitmap_pixels = memory.ReadByte(A++);
                        for (int k = 0; k < 8; k++)
                        {
                            int r = (bitmap_pixels >> (7 - k)) & 1;
                            display.activeSurface[i * display.width + c + k] = palette[r];
                        }
                    }
                }
                return;
            }
            // HiRes enabled and in RAM (Interrupt Page has to be 0x1E) (Programs: Eliza, Blockbusters, Turtle)
            if (hiResSupport == 0 || (((ZilogZ80)device.cpu).InterruptPage() == 0x1E00))
            {
                // Intro
                ushort A = memory.ReadWord(D_LIST);
                // A configured displayListFix overrides the pointer read from D_FILE.
                if (displayListFix != 0)
                    A = displayListFix;
                // The display file must open with 0x76, otherwise the frame is blanked; the
                // increment steps past that opening byte.
                if (memory.ReadByte(A++) != DELIMITER)
                {
                    Draw_EmptyFrame();
                    return;
                }
                // The interrupt page value serves as the base address of a 64-glyph character set
                // with 8 bytes per glyph.
                ushort I = ((ZilogZ80)device.cpu).InterruptPage();
                for (int i = 0; i < 24; i++)
                {
                    // Once a row's 0x76 has been read, the rest of the row is drawn with the glyph
                    // at I (code 0) without reading memory, leaving A at the next row's first
                    // character.
                    bool displayStops = false;
                    for (int j = 0; j < 32; j++)
                    {
                        int y = i * 8;
                        int x = j * 8;
                        byte nextchar = (displayStops) ? DELIMITER : memory.ReadByte(A++);
                        if (nextchar == DELIMITER)
                            displayStops = true;
                        // Example: code 0x85 gives index 5, so the glyph bytes start at I + 40;
                        // because 0x85 >= 128, its pixels are inverted.
                        ushort D = (ushort)((displayStops) ? I : (I + (nextchar & 0x3F) * 8));
                        bool reverse = nextchar >= HORIZONTAL_BLANKING;
                        for (int k = 0; k < 8; k++)
                        {
                            // Each glyph has eight bytes, one per pixel row, which are written to
                            // surface rows y..y+7.
                            ushort bitmap_pixels = memory.ReadByte(D++);
                            for (int l = 0; l < 8; l++)
                            {
                                int r = (bitmap_pixels >> (7 - l)) & 1;
                                if (reverse)
                                    r ^= 1;
                                display.activeSurface[(y + k) * display.width + x + l] = palette[r];
                            }
                        }
                    }
                    // Program may get out of sync ([Movies] or when [D_LIST.Start] is wrong)
                    if (displayStops == false) {
                        // A full row of 32 characters leaves its 0x76 unread, so a following 0x76
                        // is skipped here to keep the next row aligned.
                        if (memory.ReadByte(A) == DELIMITER)
                            A++;
                    }
                }
            }
            else
            {
                // Classic Hi-Res/Modern8 support
                ushort A = hiResSupport;
                // Classic hi-res: 192 pixel rows, each a list of up to 32 character codes ended by
                // 0xC9. Each code contributes only the first byte of its glyph at I, so it
                // supplies one pixel row.
                ushort I = ((ZilogZ80)device.cpu).InterruptPage();
                for (int i = 0; i < HORIZONTAL_RETRACE; i++)
                {
                    bool displayStop = false;
                    for (int j = 0; j < 32; j++)
                    {
                        int c = j * 8;
                        // After 0xC9 the remaining cells use the glyph byte at I, and A stays just
                        // past the 0xC9.
                        byte nextbyte = (displayStop) ? (byte)0xC9 : memory.ReadByte(A++);
                        if (nextbyte == 0xC9)
                            displayStop = true;
                        ushort D = (ushort)((displayStop) ? I : (I + (nextbyte & 0x3F) * 8));
                        bool reverse = nextbyte >= HORIZONTAL_BLANKING;
                        ushort bitmap_pixels = memory.ReadByte(D);
                        for (int k = 0; k < 8; k++)
                        {
                            int r = (bitmap_pixels >> (7 - k)) & 1;
                            if (reverse)
                                r ^= 1;
                            display.activeSurface[i * display.width + c + k] = palette[r];
                        }
                    }
                    // As in text mode, a 0xC9 that follows 32 codes is consumed so the next row
                    // starts aligned.
                    if (displayStop == false)
                    {
                        // Program may get out of sync for some reason
                        if (memory.ReadByte(A) == 0xC9)
                            A++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes generateNMI, then verticalPos and horizontalPos; SetSnapshot must read them back
        /// in the same order and with the same types.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(generateNMI);
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            generateNMI = snapshot.ReadBoolean();
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Fills five consecutive entries of dataBlock: NMI flag, an entry with null Data, frame
        /// counter, line and cycle. The list must therefore already hold at least five entries.
        /// Status marks a value that differs from checkState, and every Status is false when
        /// checkState is null.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, ZX81_ULA checkState)
        {
            int nItem = -1;
            dataBlock[++nItem].Data = "Generate NMI";
            dataBlock[nItem].Value = (generateNMI) ? "On" : "Off";
            dataBlock[nItem].Status = (checkState == null) ? false : !(generateNMI == checkState.generateNMI);
            dataBlock[++nItem].Data = null;
            dataBlock[++nItem].Data = "Frame";
            dataBlock[nItem].Value = display.counter.ToString();
            dataBlock[nItem].Status = (checkState == null) ? false : !(display.counter == checkState.display.counter);
            dataBlock[++nItem].Data = "Scan Y";
            dataBlock[nItem].Value = verticalPos.ToString();
            dataBlock[nItem].Status = (checkState == null) ? false : !(verticalPos == checkState.verticalPos);
            dataBlock[++nItem].Data = "Scan X";
            dataBlock[nItem].Value = horizontalPos.ToString();
            dataBlock[nItem].Status = (checkState == null) ? false : !(horizontalPos == checkState.horizontalPos);
            return true;
        }
    }
}
