/*
 * Emulates the ZX Spectrum ULA. Run advances a beam position of 224 cycles per line and 312 lines
 * per frame, drawing each screen line from the bitmap and attribute areas as the beam reaches it,
 * or the whole screen at frame end when fullScreenUpdate is set. At frame end it also raises the
 * frame interrupt on the CPU and resets the display. It also owns a beeper channel on the device's
 * Sound, fed through SetSound, and stores the border colour given to SetBorderColor.
 * GetCurrentVRAM returns the attribute byte under the beam.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using System;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /*   HORIZONTAL
    Ths you can consider as a pixel
    Top blanking ->     0- 15 (always 0)
    Picture ->         16- 79
    Picture ->         80-143
    Bottom blanking -> 144-159 (always 0)
    Picture ->        160-223*/

    public class ZXSpectrum_ULA
    {
        //Screen stats
        public int SCREEN_WIDTH = 256;
        public int SCREEN_HEIGHT = 192;
        public float SCREEN_ASPECT_RATIO = 1.5f;
        /// <summary>
        /// Cycles per line; 312 lines of 224 cycles give 69888 cycles per frame.
        /// </summary>
        private const int HORIZONTAL_LINE = 224;
        private const int HORIZONTAL_DRAW = 0;
        /// <summary>
        /// GetCurrentVRAM treats cycles past this count in a line as outside the picture.
        /// </summary>
        private const int HORIZONTAL_BLANK = 128;
        private const int HORIZONTAL_NMI_WAIT = 0;
        private const int HORIZONTAL_NMI_CALL = 14;
        private const int HORIZONTAL_NMIHANDLER_START = 26;
        private const int HORIZONTAL_NMIHANDLER_END = 58;

        private const int VERTICAL_LINES = 312;
        private const int VERTICAL_TOP_BLANK = 0;
        private const int VERTICAL_DRAW = 64;
        private const int VERTICAL_BOT_BLANK = 256;

        /// <summary>
        /// Indices 0-7 are the normal colours and 8-15 their bright forms; a pixel's index is its
        /// 3-bit ink or paper value, plus 8 when the bright bit is set.
        /// </summary>
        private Color[] palette = new Color[]
        {
            new Color((byte) 0, (byte) 0, (byte) 0), //0x00: Black
            new Color((byte) 0, (byte) 0, (byte) 215), //0x01: Blue
            new Color((byte) 215, (byte) 0, (byte) 0), //0x02: Red
            new Color((byte) 215, (byte) 0, (byte) 215), //0x03: Magenta
            new Color((byte) 0, (byte) 215, (byte) 0), //0x04: Green
            new Color((byte) 0, (byte) 215, (byte) 215), //0x05: Cyan
            new Color((byte) 215, (byte) 215, (byte) 0), //0x06: Yellow
            new Color((byte) 215, (byte) 215, (byte) 215), //0x07: White
            new Color((byte) 0, (byte) 0, (byte) 0), //0x08: Black
            new Color((byte) 0, (byte) 0, (byte) 255), //0x09: Bright Blue
            new Color((byte) 255, (byte) 0, (byte) 0), //0x0A: Bright Red
            new Color((byte) 255, (byte) 0, (byte) 255), //0x0B: Bright Magenta
            new Color((byte) 0, (byte) 255, (byte) 0), //0x0C: Bright Green
            new Color((byte) 0, (byte) 255, (byte) 255), //0x0D: Bright Cyan
            new Color((byte) 255, (byte) 255, (byte) 0), //0x0E: Bright Yellow
            new Color((byte) 255, (byte) 255, (byte) 255), //0x0F: Bright White!!
        };
        /// <summary>
        /// Start of the pixel bitmap and of the colour attributes, which hold one byte per 8x8 cell
        /// and 32 bytes per character row.
        /// </summary>
        private const ushort BITMAP_AREA = 0x4000;
        private const ushort ATTRIBUTE_AREA = 0x5800;

        /// <summary>
        /// When set, the picture is drawn once per frame at frame end instead of line by line.
        /// </summary>
        private bool fullScreenUpdate = false;
        /// <summary>
        /// When set, the frame interrupt is raised only while the Z80 has interrupts enabled.
        /// </summary>
        public bool safeInterrupts = false;

        //Internal stats
        private int verticalPos = VERTICAL_TOP_BLANK;
        private int horizontalPos = HORIZONTAL_DRAW;
        /// <summary>
        /// Palette index stored by SetBorderColor; it is applied to the display only when
        /// showBorder is set.
        /// </summary>
        private byte borderColor;
        private bool showBorder;
        private bool flashFix;
        /// <summary>
        /// Index of this ULA's beeper channel on the shared Sound object.
        /// </summary>
        private int soundChannel;

        public Device device;
        public Memory memory;
        public Memory memory2;
        public Display display;
        public Sound sound;

        /// <summary>
        /// Reads the Graphics flags and the Sound volume from the program element. If the device
        /// has no Sound yet, one is created and channel 0 is used; otherwise a new channel is added
        /// to the existing one. The Display is created last and installed on the device.
        /// </summary>
        public ZXSpectrum_ULA(Device device)
        {
            this.device = device;
            memory = device.memory;

            XmlElement graphicsElem = DOM.GetChild(device.programElem, "Graphics");
            if (DOM.HasChild(device.programElem, "Graphics"))
            { 
                fullScreenUpdate = DOM.HasAttribute(graphicsElem, "fullScreenUpdate");
                showBorder = DOM.HasAttribute(graphicsElem, "showBorder");
                flashFix = DOM.HasAttribute(graphicsElem, "flashFix");
            }
            
            float volume = 1.0f;
            if (DOM.HasChild(device.programElem, "Sound"))
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                    volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
            if (device.sound == null)
            {
                sound = new Sound(1, SAMPLE_RATE, 0.35f * volume);
                device.sound = sound;
                soundChannel = 0;
            }
            else
            {
                sound = device.sound;
                soundChannel = sound.AddChannel();
            }
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);
            device.display = display;
        }

        public void SetBorderColor(byte val)
        {
            borderColor = val;
        }

        public void SetSound(bool val)
        {
            // Each call schedules a volume step at the current device time, full when val is true
            // and silent otherwise, so the sound follows the timing of these calls.
            sound.AddEvent(soundChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (val) ? 1.0f : 0.0f);
        }

        public void VSync_Start()
        {
            
        }

        public void VSync_End()
        {

        }

        public byte GetCurrentVRAM()
        {
            if (verticalPos < VERTICAL_DRAW || verticalPos > VERTICAL_BOT_BLANK)
                return 0xFF;
            int row = (verticalPos < VERTICAL_DRAW) ? SCREEN_HEIGHT : verticalPos - VERTICAL_DRAW;
            int col = ((row >= SCREEN_HEIGHT) || (horizontalPos >= HORIZONTAL_BLANK)) ? 0x1F : horizontalPos / 4;
            if (row >= SCREEN_HEIGHT)
                row = SCREEN_HEIGHT - 1;
            int A = (ATTRIBUTE_AREA + (row / 8) * 32);
            A += col;
            return memory.cell[A];
        }

        /// <summary>
        /// Sample rate passed to a newly created Sound.
        /// </summary>
        private const int SAMPLE_RATE = 70000;

        /// <summary>
        /// Steps the beam one cycle at a time; work happens only when a line completes, so each
        /// picture line is drawn right after verticalPos reaches it.
        /// </summary>
        public void Run(int cycles)
        {
            for (; cycles > 0; cycles--)
            {
                horizontalPos++;
                if (horizontalPos == HORIZONTAL_LINE)
                {
                    horizontalPos = 0;
                    verticalPos++;
                    if (verticalPos >= VERTICAL_DRAW && verticalPos < VERTICAL_BOT_BLANK)
                    {
                        if (fullScreenUpdate == false)
                            Draw_ScanLine(verticalPos - VERTICAL_DRAW);
                    }
                    else if (verticalPos == VERTICAL_LINES)
                    {
                        if ((safeInterrupts == false) || ((((ZilogZ80)device.cpu)).interruptEnabled))
                            device.cpu.ChangeState(CPU.ZX_INT);
                        display.Reset();
                        if (fullScreenUpdate)
                            Draw_Frame();
                        verticalPos = VERTICAL_TOP_BLANK;
                    }
                }
            }
        }

        private void Draw_EmptyFrame()
        {
            for (int i = 0; i < display.activeSurface.Length; i++)
                display.activeSurface[i] = palette[0];
        }

        /// <summary>
        /// Draws all 192 lines the same way Draw_ScanLine draws one, setting the border colour
        /// first when showBorder is on.
        /// </summary>
        public void Draw_Frame()
        {
            if (showBorder)
                display.borderColor = palette[borderColor];
            // With secondScreen set, pixels and attributes come from memory2 at offset 0x18000
            // plus the usual address.
            bool secondSet = ((Sinclair_ZXSpectrum)device).secondScreen;
            for (int i = 0; i < 192; i++)
            {
                // Screen row bits are interleaved: bits 6-7 select the third, bits 0-2 the pixel
                // row within a cell (times 8) and bits 3-5 the character row. Example: row 9 gives
                // 0 + 8 + 1 = 9, times 32 = 0x120, so the address is 0x4120.
                int B = BITMAP_AREA + (((i & 192) + ((i & 7) << 3) + ((i & 56) >> 3)) * 32);
                int A = (ushort)(ATTRIBUTE_AREA + ((i / 8) * 32));
                for (int j = 0; j < 32; j++)
                {
                    int c = j * 8;
                    byte bitmap_pixels = (secondSet) ? memory2.cell[0x18000 + B++] : memory.cell[B++];
                    byte attribute = (secondSet) ? memory2.cell[0x18000 + A++] : memory.cell[A++];

                    bool bright = BitLogic.IsSet(0x40, attribute);
                    bool flash = BitLogic.IsSet(0x80, attribute);
                    // Flashing cells swap ink and paper during the second half of each 32-frame
                    // cycle of display.counter.
                    bool formatflash = (flash && !((display.counter % 32) < 16));

                    for (int k = 0; k < 8; k++)
                    {
                        bool ink = (((bitmap_pixels >> (7 - k)) & 1) == 1);
                        if (formatflash)
                            ink = !ink;
                        int clut = 0x00;
                        if (ink)
                            clut = attribute & 0x07;
                        else
                            clut = (attribute >> 3) & 0x07;
                        if (bright)
                            clut += 8;
                        display.activeSurface[i * display.width + c + k] = palette[clut];
                    }
                }
            }
        }

        /// <summary>
        /// Draws screen row i (0..191) into row i of the surface; Run calls it for each picture
        /// line when fullScreenUpdate is off. Ink comes from attribute bits 0-2 and paper from bits
        /// 3-5; bit 6 adds 8 for bright and bit 7 makes the cell flash.
        /// </summary>
        public void Draw_ScanLine(int i)
        {
            if (showBorder)
                display.borderColor = palette[borderColor];
            int B = BITMAP_AREA + (((i & 192) + ((i & 7) << 3) + ((i & 56) >> 3)) * 32);
            int A = ATTRIBUTE_AREA + ((i / 8) * 32);
            bool secondSet = ((Sinclair_ZXSpectrum)device).secondScreen;
            for (int j = 0; j < 32; j++)
            {
                int c = j * 8;
                byte bitmap_pixels = (secondSet) ? memory2.cell[0x18000 + B++] : memory.cell[B++];
                byte attribute = (secondSet) ? memory2.cell[0x18000 + A++] : memory.cell[A++];

                bool bright = BitLogic.IsSet(0x40, attribute);
                bool flash = BitLogic.IsSet(0x80, attribute);
                bool formatflash = (flash && !((display.counter % 32) < 16));

                for (int k = 0; k < 8; k++)
                {
                    bool ink = (((bitmap_pixels >> (7 - k)) & 1) == 1);
                    if (formatflash)
                        ink = !ink;
                    int clut = 0x00;
                    if (ink)
                        clut = attribute & 0x07;
                    else
                        clut = (attribute >> 3) & 0x07;
                    if (bright)
                        clut += 8;
                    display.activeSurface[i * display.width + c + k] = palette[clut];
                }
            }
        }

        /// <summary>
        /// Saves verticalPos, horizontalPos and borderColor; SetSnapshot reads them back in the
        /// same order.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            snapshot.Write(borderColor);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            borderColor = snapshot.ReadByte();
            return true;
        }

        public bool GetStatus(List<DataValue> dataBlock, ZXSpectrum_ULA checkState)
        {
            int nItem = -1;
            dataBlock[++nItem].Data = null;
            dataBlock[++nItem].Data = "Frame";
            dataBlock[nItem].Value = display.counter.ToString();
            dataBlock[nItem].Status = (checkState == null) ? false : !(display.counter == checkState.display.counter);
            dataBlock[++nItem].Data = "Cycle";
            dataBlock[nItem].Value = (verticalPos * HORIZONTAL_LINE + horizontalPos).ToString();
            dataBlock[nItem].Status = false;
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
