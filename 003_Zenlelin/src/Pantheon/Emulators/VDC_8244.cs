using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Intel 8244 video display controller of the Odyssey 2 (the 8245 in PAL machines): 256
    /// bytes of registers reached by the CPU's MOVX, holding four 8x8 sprites, twelve characters
    /// and four quads of four characters from its character ROM, a 9x8 grid of horizontal and
    /// vertical segments with dots, the colours, the control, status and collision registers, the
    /// beam position and a 24-bit sound shift register. It follows the beam in step with the CPU
    /// cycles it is given, draws each visible line into the display as the line's horizontal blank
    /// ends, asserts the CPU's INT as vertical blank starts and counts the lines into the CPU's
    /// event counter through the machine.
    /// </summary>
    public class VDC_8244
    {
        // Register map
        internal const uint SPRITES = 0x00;          // 4 x (Y, X, attributes, unused)
        internal const uint CHARACTERS = 0x10;       // 12 x (Y, X, pointer, colour and pointer bit 8)
        internal const uint QUADS = 0x40;            // 4 x 4 characters as above
        internal const uint SPRITE_SHAPES = 0x80;    // 4 x 8 rows, bit 0 the leftmost pixel
        internal const uint CONTROL = 0xA0;
        internal const uint STATUS = 0xA1;
        internal const uint COLLISION = 0xA2;
        internal const uint COLOURS = 0xA3;
        internal const uint BEAM_Y = 0xA4;
        internal const uint BEAM_X = 0xA5;
        internal const uint SOUND_DATA = 0xA7;       // A7-A9, A9 shifted out first from bit 0
        internal const uint SOUND_CONTROL = 0xAA;
        internal const uint GRID_HORIZONTAL = 0xC0;  // C0-C8: bit n = segment of line n (0-7) in column 0-8
        internal const uint GRID_HORIZONTAL_8 = 0xD0; // D0-D8: bit 0 = segment of line 8
        internal const uint GRID_VERTICAL = 0xE0;    // E0-E9: bit n = segment of row n in line 0-9

        // Control register bits
        private const byte CONTROL_HBLANK_INTERRUPT = 0x01;
        private const byte CONTROL_LATCH_BEAM = 0x02;
        private const byte CONTROL_SOUND_INTERRUPT = 0x04;
        private const byte CONTROL_GRID = 0x08;
        private const byte CONTROL_FOREGROUND = 0x20;
        private const byte CONTROL_DOTS = 0x40;
        private const byte CONTROL_WIDE_SEGMENTS = 0x80;

        // Status register bits
        private const byte STATUS_HBLANK = 0x01;
        private const byte STATUS_SOUND = 0x04;
        private const byte STATUS_VBLANK = 0x08;

        // Collision bits: sprites 0-3 are bits 0-3
        private const byte COLLIDE_VERTICAL = 0x10;
        private const byte COLLIDE_HORIZONTAL = 0x20;
        private const byte COLLIDE_CHARACTERS = 0x80;

        // Sound control bits; bits 0-3 are the volume
        private const byte SOUND_ENABLE = 0x80;
        private const byte SOUND_LOOP = 0x40;
        private const byte SOUND_HIGH = 0x20;
        private const byte SOUND_NOISE = 0x10;
        private const int SOUND_BITS = 24;

        // The beam: a line is 228 clocks, the first 68 of them horizontal blank, and one clock is
        // one pixel of the 160 visible. A frame starts with vertical blank; 240 lines follow it.
        // The frame is as many CPU cycles long as the machine runs per frame.
        private const int LINE_CLOCKS = 228;
        private const int HBLANK_CLOCKS = 68;
        private const int SCREEN_WIDTH = 160;
        private const int SCREEN_HEIGHT = 240;
        private const float SCREEN_ASPECT_RATIO = 4.0f / 3.0f;
        private const int NTSC_LINES = 262;
        private const int NTSC_CYCLES_PER_FRAME = 5983;
        private const int NTSC_FRAMES_PER_SECOND = 60;
        private const int PAL_LINES = 312;
        private const int PAL_CYCLES_PER_FRAME = 7929;
        private const int PAL_FRAMES_PER_SECOND = 50;

        // The grid: boxes 16 pixels wide and 24 lines high from (8, 24); horizontal segments are
        // 3 lines thick and span a box and both its vertical lines, vertical segments are 2 pixels
        // wide (a whole box wide with CONTROL_WIDE_SEGMENTS) and span a box and the horizontal
        // line below it; dots are 2 pixels by 3 lines at the crossings.
        private const int GRID_LEFT = 8;
        private const int GRID_TOP = 24;
        private const int GRID_BOX_WIDTH = 16;
        private const int GRID_BOX_HEIGHT = 24;
        private const int GRID_LINE_WIDTH = 2;
        private const int GRID_LINE_HEIGHT = 3;

        private const int SAMPLE_RATE = 22050;
        /// <summary>
        /// The Voice's allophone recordings, named by allophone number ("00.wav" to "63.wav"); none
        /// ship with the program.
        /// </summary>
        private const string VOICE_FOLDER = "Content/Magnavox_Odyssey_2/Voice/";

        /// <summary>
        /// Colour index: bit 0 red, bit 1 green, bit 2 blue, bit 3 luminance. Sprites and
        /// characters are drawn with luminance; the grid takes it from COLOURS bit 6 and the
        /// background from the machine's P1 bit 7.
        /// </summary>
        private static readonly Color[] PALETTE = CreatePalette();

        /// <summary>
        /// A 15-bit polynomial counter's output, played for the noise.
        /// </summary>
        private static readonly bool[] NOISE = CreateNoise();

        /// <summary>
        /// The character ROM: 64 characters of 8 bytes, bit 7 the leftmost pixel. Seven rows are
        /// shown; the eighth byte ends the character. The order is the chip's (digits, then the
        /// letters and signs in keyboard order, the block, then the graphic symbols); the dot
        /// patterns are drawn here for this table, and those of the graphic symbols $30-$3F are
        /// only approximations of the chip's.
        /// </summary>
        private static readonly byte[] CHARACTER_SET =
        {
            0x7E, 0xC3, 0xC7, 0xDB, 0xE3, 0xC3, 0x7E, 0x00, // $00 0
            0x18, 0x38, 0x18, 0x18, 0x18, 0x18, 0x7E, 0x00, // $01 1
            0x7E, 0xC3, 0x03, 0x7E, 0xC0, 0xC0, 0xFF, 0x00, // $02 2
            0x7E, 0xC3, 0x03, 0x1E, 0x03, 0xC3, 0x7E, 0x00, // $03 3
            0x0E, 0x1E, 0x36, 0x66, 0xFF, 0x06, 0x06, 0x00, // $04 4
            0xFF, 0xC0, 0xFE, 0x03, 0x03, 0xC3, 0x7E, 0x00, // $05 5
            0x7E, 0xC0, 0xC0, 0xFE, 0xC3, 0xC3, 0x7E, 0x00, // $06 6
            0xFF, 0x03, 0x06, 0x0C, 0x18, 0x18, 0x18, 0x00, // $07 7
            0x7E, 0xC3, 0xC3, 0x7E, 0xC3, 0xC3, 0x7E, 0x00, // $08 8
            0x7E, 0xC3, 0xC3, 0x7F, 0x03, 0x03, 0x7E, 0x00, // $09 9
            0x00, 0x18, 0x18, 0x00, 0x18, 0x18, 0x00, 0x00, // $0A :
            0x18, 0x7E, 0xD8, 0x7E, 0x1B, 0x7E, 0x18, 0x00, // $0B $
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, // $0C  
            0x7E, 0xC3, 0x06, 0x0C, 0x18, 0x00, 0x18, 0x00, // $0D ?
            0xC0, 0xC0, 0xC0, 0xC0, 0xC0, 0xC0, 0xFF, 0x00, // $0E L
            0xFE, 0xC3, 0xC3, 0xFE, 0xC0, 0xC0, 0xC0, 0x00, // $0F P
            0x00, 0x18, 0x18, 0xFF, 0x18, 0x18, 0x00, 0x00, // $10 +
            0xC3, 0xC3, 0xC3, 0xDB, 0xDB, 0xFF, 0x66, 0x00, // $11 W
            0xFF, 0xC0, 0xC0, 0xFC, 0xC0, 0xC0, 0xFF, 0x00, // $12 E
            0xFE, 0xC3, 0xC3, 0xFE, 0xCC, 0xC6, 0xC3, 0x00, // $13 R
            0xFF, 0x18, 0x18, 0x18, 0x18, 0x18, 0x18, 0x00, // $14 T
            0xC3, 0xC3, 0xC3, 0xC3, 0xC3, 0xC3, 0x7E, 0x00, // $15 U
            0x7E, 0x18, 0x18, 0x18, 0x18, 0x18, 0x7E, 0x00, // $16 I
            0x7E, 0xC3, 0xC3, 0xC3, 0xC3, 0xC3, 0x7E, 0x00, // $17 O
            0x7E, 0xC3, 0xC3, 0xC3, 0xDB, 0xCE, 0x77, 0x00, // $18 Q
            0x7E, 0xC3, 0xC0, 0x7E, 0x03, 0xC3, 0x7E, 0x00, // $19 S
            0xFC, 0xC6, 0xC3, 0xC3, 0xC3, 0xC6, 0xFC, 0x00, // $1A D
            0xFF, 0xC0, 0xC0, 0xFC, 0xC0, 0xC0, 0xC0, 0x00, // $1B F
            0x7E, 0xC3, 0xC0, 0xCF, 0xC3, 0xC3, 0x7E, 0x00, // $1C G
            0xC3, 0xC3, 0xC3, 0xFF, 0xC3, 0xC3, 0xC3, 0x00, // $1D H
            0x03, 0x03, 0x03, 0x03, 0x03, 0xC3, 0x7E, 0x00, // $1E J
            0xC3, 0xC6, 0xCC, 0xF8, 0xCC, 0xC6, 0xC3, 0x00, // $1F K
            0x18, 0x3C, 0x66, 0xC3, 0xFF, 0xC3, 0xC3, 0x00, // $20 A
            0xFF, 0x06, 0x0C, 0x18, 0x30, 0x60, 0xFF, 0x00, // $21 Z
            0xC3, 0x66, 0x3C, 0x18, 0x3C, 0x66, 0xC3, 0x00, // $22 X
            0x7E, 0xC3, 0xC0, 0xC0, 0xC0, 0xC3, 0x7E, 0x00, // $23 C
            0xC3, 0xC3, 0xC3, 0x66, 0x66, 0x3C, 0x18, 0x00, // $24 V
            0xFE, 0xC3, 0xC3, 0xFE, 0xC3, 0xC3, 0xFE, 0x00, // $25 B
            0xC3, 0xE7, 0xFF, 0xDB, 0xC3, 0xC3, 0xC3, 0x00, // $26 M
            0x00, 0x00, 0x00, 0x00, 0x00, 0x18, 0x18, 0x00, // $27 .
            0x00, 0x00, 0x00, 0x7E, 0x00, 0x00, 0x00, 0x00, // $28 -
            0x00, 0xC3, 0x66, 0x3C, 0x66, 0xC3, 0x00, 0x00, // $29 x (times)
            0x18, 0x18, 0x00, 0xFF, 0x00, 0x18, 0x18, 0x00, // $2A / (divide)
            0x00, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x00, // $2B =
            0xC3, 0xC3, 0x66, 0x3C, 0x18, 0x18, 0x18, 0x00, // $2C Y
            0xC3, 0xE3, 0xF3, 0xDB, 0xCF, 0xC7, 0xC3, 0x00, // $2D N
            0x03, 0x06, 0x0C, 0x18, 0x30, 0x60, 0xC0, 0x00, // $2E /
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, // $2F block
            0x4E, 0xDB, 0x5B, 0x5B, 0x5B, 0x5B, 0xEE, 0x00, // $30 10
            0x00, 0x3C, 0x7E, 0x7E, 0x7E, 0x3C, 0x00, 0x00, // $31 ball
            0x18, 0x18, 0x7E, 0xBD, 0x18, 0x24, 0x66, 0x00, // $32 man, standing
            0x0C, 0x0C, 0x3C, 0x5A, 0x18, 0x24, 0x42, 0x00, // $33 man, walking right
            0x30, 0x30, 0x3C, 0x5A, 0x18, 0x24, 0x42, 0x00, // $34 man, walking left
            0x18, 0x3C, 0x7E, 0xFF, 0x18, 0x18, 0x18, 0x00, // $35 arrow up
            0x18, 0x18, 0x18, 0xFF, 0x7E, 0x3C, 0x18, 0x00, // $36 arrow down
            0x10, 0x30, 0x7F, 0xFF, 0x7F, 0x30, 0x10, 0x00, // $37 arrow left
            0x08, 0x0C, 0xFE, 0xFF, 0xFE, 0x0C, 0x08, 0x00, // $38 arrow right
            0x18, 0x18, 0x3C, 0x3C, 0x7E, 0x7E, 0xFF, 0x00, // $39 triangle
            0x18, 0x3C, 0x7E, 0xFF, 0x7E, 0x3C, 0x18, 0x00, // $3A diamond
            0xC3, 0xE7, 0x7E, 0x3C, 0x7E, 0xE7, 0xC3, 0x00, // $3B cross
            0x00, 0x3C, 0x42, 0xFF, 0xFF, 0x66, 0x00, 0x00, // $3C car
            0x10, 0x18, 0x1C, 0x10, 0xFF, 0x7E, 0x3C, 0x00, // $3D ship
            0x18, 0x3C, 0x7E, 0xFF, 0x66, 0x66, 0x7E, 0x00, // $3E house
            0x18, 0x3C, 0x7E, 0xFF, 0x18, 0x18, 0x3C, 0x00, // $3F tree
        };

        public bool ntsc = true;
        /// <summary>
        /// The Voice speech unit is attached (&lt;Sound voice/&gt;).
        /// </summary>
        public bool voice;

        private Device device;
        private Magnavox_Odyssey_2 machine;
        private Display display;
        private Sound sound;

        private byte[] ram = new byte[256];

        // Beam. position counts in 1/cyclesPerFrame of a line; each CPU cycle adds lines.
        private int lines;
        private int vblankLines;
        private int cyclesPerFrame;
        private int lineRate;
        private long position;
        private int line = -1;
        private bool lineDrawn;
        private byte latchedX, latchedY;

        // Collisions
        private byte collisionSelect;
        private byte collisions;

        // Interrupt requests, any of which holds the CPU's INT asserted
        private bool vblankRequest, hblankRequest, soundRequest;
        private bool interruptLevel;

        // Sound
        private bool soundService;
        private int shifts;
        private int soundLines;

        // The line being drawn: colour index and collision bits of each pixel
        private byte[] lineColour = new byte[SCREEN_WIDTH];
        private byte[] lineObjects = new byte[SCREEN_WIDTH];

        public VDC_8244(Device device)
        {
            this.device = device;
            machine = (Magnavox_Odyssey_2)device;

            // <Graphics pal/> picks the 8245's PAL timing.
            ntsc = !(DOM.HasChild(device.programElem, "Graphics") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Graphics"), "pal"));
            lines = ntsc ? NTSC_LINES : PAL_LINES;
            cyclesPerFrame = ntsc ? NTSC_CYCLES_PER_FRAME : PAL_CYCLES_PER_FRAME;
            lineRate = lines * (ntsc ? NTSC_FRAMES_PER_SECOND : PAL_FRAMES_PER_SECOND);
            vblankLines = lines - SCREEN_HEIGHT;
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, PALETTE, SCREEN_ASPECT_RATIO, false);
            device.display = display;

            // <Sound volume="v" voice/>: the volume scale, and the Voice attached.
            float volume = 1;
            if (DOM.HasChild(device.programElem, "Sound"))
            {
                XmlElement soundElem = DOM.GetChild(device.programElem, "Sound");
                if (DOM.HasAttribute(soundElem, "volume"))
                    volume = DOM.GetAttributeFloat(soundElem, "volume");
                voice = DOM.HasAttribute(soundElem, "voice");
            }
            sound = new Sound(1, SAMPLE_RATE, 0.5f * volume);
            device.sound = sound;
        }

        private static Color[] CreatePalette()
        {
            Color[] palette = new Color[16];
            for (int i = 0; i < 16; i++)
            {
                bool luminance = (i & 8) != 0;
                int on = luminance ? 0xFF : 0xAA;
                int off = luminance ? 0x55 : 0x00;
                palette[i] = new Color((i & 1) != 0 ? on : off, (i & 2) != 0 ? on : off, (i & 4) != 0 ? on : off);
            }
            return palette;
        }

        private static bool[] CreateNoise()
        {
            bool[] noise = new bool[0x7FFF];
            int shift = 0x7FFF;
            for (int i = 0; i < noise.Length; i++)
            {
                noise[i] = (shift & 1) != 0;
                shift = (shift >> 1) | ((((shift >> 1) ^ shift) & 1) << 14);
            }
            return noise;
        }

        /// <summary>
        /// The RESET input: display and sound off, no interrupt request, the sound service flag
        /// cleared. The beam runs on.
        /// </summary>
        public void Reset()
        {
            ram[CONTROL] = 0;
            ram[SOUND_CONTROL] = 0;
            soundService = false;
            shifts = 0;
            vblankRequest = hblankRequest = soundRequest = false;
            UpdateInterrupt();
            UpdateSound();
        }

        ////////////////////////
        // Registers

        /// <summary>
        /// STATUS returns the blank flags and the sound service flag, and reading it clears the
        /// interrupt requests and that flag. COLLISION returns the objects that met a selected
        /// object since it was last read, and clears them. BEAM_Y and BEAM_X return the beam in
        /// object coordinates, or its position when CONTROL bit 1 was set. The rest read back.
        /// </summary>
        public byte Read(uint location)
        {
            location &= 0xFF;
            switch (location)
            {
                case STATUS:
                    byte status = Status();
                    soundService = false;
                    vblankRequest = hblankRequest = soundRequest = false;
                    UpdateInterrupt();
                    return status;
                case COLLISION:
                    byte value = collisions;
                    collisions = 0;
                    return value;
                case BEAM_Y:
                    return (ram[CONTROL] & CONTROL_LATCH_BEAM) != 0 ? latchedY : BeamY();
                case BEAM_X:
                    return (ram[CONTROL] & CONTROL_LATCH_BEAM) != 0 ? latchedX : BeamX();
            }
            return ram[location];
        }

        /// <summary>
        /// Stores a register. Writing COLLISION selects the objects whose collisions are recorded;
        /// setting CONTROL bit 1 latches the beam position; writing the sound registers restarts
        /// the 24 shifts and the sound output.
        /// </summary>
        public void Write(uint location, byte val)
        {
            location &= 0xFF;
            switch (location)
            {
                case COLLISION:
                    collisionSelect = val;
                    break;
                case CONTROL:
                    if ((val & CONTROL_LATCH_BEAM) != 0 && (ram[CONTROL] & CONTROL_LATCH_BEAM) == 0)
                    {
                        latchedY = BeamY();
                        latchedX = BeamX();
                    }
                    break;
            }
            ram[location] = val;
            if (location >= SOUND_DATA && location <= SOUND_CONTROL)
            {
                shifts = 0;
                UpdateSound();
            }
        }

        /// <summary>
        /// The Voice: a write to $80-$BF speaks allophone (address &amp; $3F). Its recordings are
        /// queued as wave files for the machine's sound to play in turn.
        /// </summary>
        public void Voice(uint location, byte val)
        {
            if (location >= 0x80 && location < 0xC0)
                sound.waveFiles.Add(VOICE_FOLDER + (location & 0x3F).ToString("D2") + ".wav");
        }

        private byte Status()
        {
            return (byte)((IsHorizontalBlank() ? STATUS_HBLANK : 0) | (soundService ? STATUS_SOUND : 0) | (IsVerticalBlank() ? STATUS_VBLANK : 0));
        }

        private byte BeamY()
        {
            return (byte)(line - vblankLines);
        }

        private byte BeamX()
        {
            return (byte)(Clock() - HBLANK_CLOCKS);
        }

        ////////////////////////
        // Beam

        private int Clock()
        {
            return (int)(position % cyclesPerFrame * LINE_CLOCKS / cyclesPerFrame);
        }

        public bool IsHorizontalBlank()
        {
            return Clock() < HBLANK_CLOCKS;
        }

        public bool IsVerticalBlank()
        {
            return line < vblankLines;
        }

        /// <summary>
        /// Moves the beam on by the CPU cycles of one step.
        /// </summary>
        public void Run(int cycles)
        {
            long frame = (long)lines * cyclesPerFrame;
            for (int i = 0; i < cycles; i++)
            {
                position += lines;
                if (position >= frame)
                    position -= frame;
                int newLine = (int)(position / cyclesPerFrame);
                if (newLine != line)
                    StartLine(newLine);
                if (!lineDrawn && Clock() >= HBLANK_CLOCKS)
                {
                    lineDrawn = true;
                    hblankRequest = false;
                    UpdateInterrupt();
                    if (!IsVerticalBlank())
                        DrawLine(line - vblankLines);
                }
            }
        }

        /// <summary>
        /// A line starts with its horizontal blank: the machine counts it, a visible line requests
        /// the horizontal blank interrupt when CONTROL bit 0 is set, and the sound register shifts
        /// every 4 lines (high) or 16 lines (low). Line 0 starts the frame and vertical blank, and
        /// requests the interrupt, which lasts until STATUS is read or the blank ends.
        /// </summary>
        private void StartLine(int newLine)
        {
            line = newLine;
            lineDrawn = false;
            if (line == 0)
            {
                display.Reset();
                vblankRequest = true;
            }
            else if (line == vblankLines)
                vblankRequest = false;
            if (!IsVerticalBlank() && (ram[CONTROL] & CONTROL_HBLANK_INTERRUPT) != 0)
                hblankRequest = true;
            UpdateInterrupt();
            machine.NewLine(IsVerticalBlank());

            soundLines++;
            if (soundLines >= ((ram[SOUND_CONTROL] & SOUND_HIGH) != 0 ? 4 : 16))
            {
                soundLines = 0;
                if ((ram[SOUND_CONTROL] & SOUND_ENABLE) != 0)
                    Shift();
            }
        }

        private void UpdateInterrupt()
        {
            bool level = vblankRequest || hblankRequest || soundRequest;
            if (level != interruptLevel)
            {
                interruptLevel = level;
                device.cpu.ChangeState(CPU.IRQ_MASKABLE, level ? 1u : 0u);
            }
        }

        ////////////////////////
        // Drawing

        /// <summary>
        /// Draws a visible line: the background, then the grid, the characters and quads and the
        /// sprites (sprite 0 in front), and records the collisions of the selected objects.
        /// </summary>
        private void DrawLine(int y)
        {
            byte control = ram[CONTROL];
            byte background = (byte)(((ram[COLOURS] >> 3) & 7) | (machine.IsBackgroundLuminanceEnabled() ? 8 : 0));
            for (int x = 0; x < SCREEN_WIDTH; x++)
            {
                lineColour[x] = background;
                lineObjects[x] = 0;
            }

            if ((control & CONTROL_GRID) != 0)
                DrawGrid(y, control);
            if ((control & CONTROL_FOREGROUND) != 0)
            {
                for (uint c = 0; c < 12; c++)
                {
                    uint reg = CHARACTERS + c * 4;
                    DrawCharacter(y, reg, ram[reg], ram[reg + 1]);
                }
                // A quad's four characters share its first one's position, 16 pixels apart.
                for (uint q = 0; q < 4; q++)
                {
                    uint reg = QUADS + q * 16;
                    for (uint k = 0; k < 4; k++)
                        DrawCharacter(y, reg + k * 4, ram[reg], ram[reg + 1] + (int)k * 16);
                }
                for (int s = 3; s >= 0; s--)
                    DrawSprite(y, s);
            }

            for (int x = 0; x < SCREEN_WIDTH; x++)
            {
                byte objects = lineObjects[x];
                if ((objects & collisionSelect) != 0 && (objects & (objects - 1)) != 0)
                    collisions |= objects;
                display.SetPixel(x, y, lineColour[x]);
            }
        }

        private void Plot(int x, byte colour, byte objectBit)
        {
            if (x < 0 || x >= SCREEN_WIDTH)
                return;
            lineColour[x] = colour;
            lineObjects[x] |= objectBit;
        }

        private void Fill(int x, int width, byte colour, byte objectBit)
        {
            for (int i = 0; i < width; i++)
                Plot(x + i, colour, objectBit);
        }

        private void DrawGrid(int y, byte control)
        {
            int gy = y - GRID_TOP;
            if (gy < 0)
                return;
            byte colour = (byte)((ram[COLOURS] & 7) | ((ram[COLOURS] & 0x40) != 0 ? 8 : 0));
            int row = gy / GRID_BOX_HEIGHT;
            int inRow = gy % GRID_BOX_HEIGHT;
            bool onLine = inRow < GRID_LINE_HEIGHT && row <= 8;

            for (int column = 0; column < 10; column++)
            {
                // A vertical segment covers its box and the horizontal line below it.
                byte segments = ram[GRID_VERTICAL + column];
                bool on = (row < 8 && (segments & (1 << row)) != 0) || (inRow < GRID_LINE_HEIGHT && row >= 1 && row <= 8 && (segments & (1 << (row - 1))) != 0);
                if (on)
                    Fill(GRID_LEFT + column * GRID_BOX_WIDTH, (control & CONTROL_WIDE_SEGMENTS) != 0 ? GRID_BOX_WIDTH : GRID_LINE_WIDTH, colour, COLLIDE_VERTICAL);
            }
            if (!onLine)
                return;
            for (int column = 0; column < 9; column++)
            {
                bool on = row < 8 ? (ram[GRID_HORIZONTAL + column] & (1 << row)) != 0 : (ram[GRID_HORIZONTAL_8 + column] & 1) != 0;
                if (on)
                    Fill(GRID_LEFT + column * GRID_BOX_WIDTH, GRID_BOX_WIDTH + GRID_LINE_WIDTH, colour, COLLIDE_HORIZONTAL);
            }
            if ((control & CONTROL_DOTS) != 0)
                for (int column = 0; column < 10; column++)
                    Fill(GRID_LEFT + column * GRID_BOX_WIDTH, GRID_LINE_WIDTH, colour, COLLIDE_HORIZONTAL);
        }

        /// <summary>
        /// A character at (x, top): its ROM rows start at (pointer + top / 2) &amp; $1FF, each row
        /// two lines high, up to the last row of that character; bits 1-3 of its fourth byte give
        /// the colour.
        /// </summary>
        private void DrawCharacter(int y, uint reg, int top, int x)
        {
            int dy = y - top;
            if (dy < 0)
                return;
            int row = dy >> 1;
            int start = ((ram[reg + 2] | ((ram[reg + 3] & 1) << 8)) + (top >> 1)) & 0x1FF;
            if ((start & 7) + row >= 7)
                return;
            byte bits = CHARACTER_SET[start + row];
            byte colour = (byte)(((ram[reg + 3] >> 1) & 7) | 8);
            for (int i = 0; i < 8; i++)
                if ((bits & (0x80 >> i)) != 0)
                    Plot(x + i, colour, COLLIDE_CHARACTERS);
        }

        /// <summary>
        /// A sprite: 8 rows of 8 pixels, each row two lines high; attribute bit 2 doubles it (rows
        /// four lines high, pixels two wide) and bits 3-5 give the colour. Bits 0 and 1 shift it by
        /// half a pixel, which this display's one pixel per position does not show.
        /// </summary>
        private void DrawSprite(int y, int sprite)
        {
            uint reg = SPRITES + (uint)sprite * 4;
            byte attributes = ram[reg + 2];
            int scale = (attributes & 0x04) != 0 ? 2 : 1;
            int dy = y - ram[reg];
            if (dy < 0 || dy >= 16 * scale)
                return;
            byte bits = ram[SPRITE_SHAPES + sprite * 8 + dy / (2 * scale)];
            byte colour = (byte)(((attributes >> 3) & 7) | 8);
            for (int i = 0; i < 8; i++)
                if ((bits & (1 << i)) != 0)
                    Fill(ram[reg + 1] + i * scale, scale, colour, (byte)(1 << sprite));
        }

        ////////////////////////
        // Sound

        /// <summary>
        /// One shift of the sound register: bit 0 of A9 goes out and bit 7 of A7 takes it back
        /// (loop) or a 0. After 24 shifts the register has been played: the sound service flag is
        /// set, the interrupt requested when CONTROL bit 2 is set, and without loop the output
        /// falls silent.
        /// </summary>
        private void Shift()
        {
            int value = (ram[SOUND_DATA] << 16) | (ram[SOUND_DATA + 1] << 8) | ram[SOUND_DATA + 2];
            bool loop = (ram[SOUND_CONTROL] & SOUND_LOOP) != 0;
            value = (value >> 1) | (loop ? (value & 1) << 23 : 0);
            ram[SOUND_DATA] = (byte)(value >> 16);
            ram[SOUND_DATA + 1] = (byte)(value >> 8);
            ram[SOUND_DATA + 2] = (byte)value;
            shifts++;
            if (shifts < SOUND_BITS)
                return;
            shifts = 0;
            soundService = true;
            if ((ram[CONTROL] & CONTROL_SOUND_INTERRUPT) != 0)
            {
                soundRequest = true;
                UpdateInterrupt();
            }
            if (!loop)
                UpdateSound();
        }

        /// <summary>
        /// Queues the output from now: the register's bits in shift order (or the noise) played at
        /// the shift rate, the line rate / 4 or / 16, at volume bits 0-3 while bit 7 enables it.
        /// </summary>
        private void UpdateSound()
        {
            byte control = ram[SOUND_CONTROL];
            double time = device.GetCurrentTimeMS();
            bool[] pattern = NOISE;
            if ((control & SOUND_NOISE) == 0)
            {
                int value = (ram[SOUND_DATA] << 16) | (ram[SOUND_DATA + 1] << 8) | ram[SOUND_DATA + 2];
                pattern = new bool[SOUND_BITS];
                for (int i = 0; i < SOUND_BITS; i++)
                    pattern[i] = (value & (1 << i)) != 0;
            }
            sound.AddEvent(0, time, SoundEvent.Target.PATTERN, pattern);
            sound.AddEvent(0, time, SoundEvent.Target.RESET, null);
            sound.AddEvent(0, time, SoundEvent.Target.FREQUENCY, (float)lineRate / ((control & SOUND_HIGH) != 0 ? 4 : 16));
            sound.AddEvent(0, time, SoundEvent.Target.VOLUME, (control & SOUND_ENABLE) != 0 ? (control & 0x0F) / 15f : 0f);
        }

        ////////////////////////
        // Debugger

        /// <summary>
        /// The 256 registers, 16 to a line.
        /// </summary>
        public void GetMemoryDump(List<ProgramLine> programCode)
        {
            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = "-- VDC RAM --";
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            for (int i = 0; i < ram.Length; i += 16)
            {
                line = new ProgramLine();
                line.Location = '$' + i.ToString("X2");
                line.Instruction = "                ";
                line.Comment = "";
                line.Time = "";
                for (int j = 0; j < 16; j++)
                    line.Comment += ram[i + j].ToString("X2") + " ";
                programCode.Add(line);
            }
        }

        /// <summary>
        /// Page 0 continues the machine's rows from row 4 with the control, status, collision,
        /// colour, beam and sound registers; page 1 lists the sprites and characters, page 2 the
        /// quads and the grid. Status marks a difference from checkState.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, VDC_8244 checkState, int page)
        {
            VDC_8244 old = checkState;
            int i = 0;
            switch (page)
            {
                case 0:
                    i = 4;
                    i = Header(dataBlock, i, "Video");
                    i = Row(dataBlock, i, "Control", Hex(CONTROL), old?.Hex(CONTROL));
                    i = Row(dataBlock, i, "Status", "$" + Status().ToString("X2"), old == null ? null : "$" + old.Status().ToString("X2"));
                    i = Row(dataBlock, i, "Collision select", "$" + collisionSelect.ToString("X2"), old == null ? null : "$" + old.collisionSelect.ToString("X2"));
                    i = Row(dataBlock, i, "Collisions", "$" + collisions.ToString("X2"), old == null ? null : "$" + old.collisions.ToString("X2"));
                    i = Row(dataBlock, i, "Colours", Hex(COLOURS), old?.Hex(COLOURS));
                    i = Row(dataBlock, i, "Beam", BeamText(), old?.BeamText());
                    i = Row(dataBlock, i, "Interrupt request", interruptLevel ? "Yes" : "No", old == null ? null : old.interruptLevel ? "Yes" : "No");
                    i = Row(dataBlock, i, "Frame", display.counter.ToString(), old?.display.counter.ToString());
                    dataBlock[i++].Data = null;
                    i = Header(dataBlock, i, "Sound");
                    i = Row(dataBlock, i, "Shift register", "$" + ObjectText(SOUND_DATA, 3), old == null ? null : "$" + old.ObjectText(SOUND_DATA, 3));
                    i = Row(dataBlock, i, "Control", Hex(SOUND_CONTROL), old?.Hex(SOUND_CONTROL));
                    i = Row(dataBlock, i, "Shifts", shifts.ToString(), old?.shifts.ToString());
                    i = Row(dataBlock, i, "Voice queue", voice ? sound.waveFiles.Count.ToString() : "No voice", null);
                    break;
                case 1:
                    i = Header(dataBlock, i, "Sprites (Y X attributes)");
                    for (uint s = 0; s < 4; s++)
                        i = Row(dataBlock, i, "Sprite " + s, ObjectText(SPRITES + s * 4, 3), old?.ObjectText(SPRITES + s * 4, 3));
                    i = Header(dataBlock, i, "Sprite shapes");
                    i = Rows(dataBlock, i, "Shape", SPRITE_SHAPES, 32, old);
                    i = Header(dataBlock, i, "Characters (Y X pointer colour)");
                    for (uint c = 0; c < 12; c++)
                        i = Row(dataBlock, i, "Character " + c, ObjectText(CHARACTERS + c * 4, 4), old?.ObjectText(CHARACTERS + c * 4, 4));
                    break;
                case 2:
                    i = Header(dataBlock, i, "Quads (Y X pointer colour)");
                    for (uint c = 0; c < 16; c++)
                        i = Row(dataBlock, i, "Quad " + (c / 4) + " character " + (c % 4), ObjectText(QUADS + c * 4, 4), old?.ObjectText(QUADS + c * 4, 4));
                    i = Header(dataBlock, i, "Grid");
                    i = Rows(dataBlock, i, "Horizontal", GRID_HORIZONTAL, 9, old);
                    i = Rows(dataBlock, i, "Horizontal, line 8", GRID_HORIZONTAL_8, 9, old);
                    i = Rows(dataBlock, i, "Vertical", GRID_VERTICAL, 10, old);
                    break;
                default:
                    return false;
            }
            return true;
        }

        private string Hex(uint location)
        {
            return "$" + ram[location].ToString("X2");
        }

        private string BeamText()
        {
            return line + ", " + Clock();
        }

        /// <summary>
        /// Up to four registers as hex digits, which fill the debugger's 8-character value.
        /// </summary>
        private string ObjectText(uint location, int count)
        {
            string text = "";
            for (uint i = 0; i < count; i++)
                text += ram[location + i].ToString("X2");
            return text;
        }

        /// <summary>
        /// A block of registers, four to a row named by its first address.
        /// </summary>
        private int Rows(List<DataValue> dataBlock, int row, string name, uint location, int count, VDC_8244 old)
        {
            for (int i = 0; i < count; i += 4)
            {
                uint first = location + (uint)i;
                int n = Math.Min(4, count - i);
                row = Row(dataBlock, row, name + " $" + first.ToString("X2"), ObjectText(first, n), old?.ObjectText(first, n));
            }
            return row;
        }

        private static int Header(List<DataValue> dataBlock, int row, string title)
        {
            dataBlock[row].Data = title;
            dataBlock[row].Value = "";
            dataBlock[row].Status = true;
            return row + 1;
        }

        private static int Row(List<DataValue> dataBlock, int row, string name, string value, string check)
        {
            dataBlock[row].Data = name;
            dataBlock[row].Value = value;
            dataBlock[row].Status = check != null && check != value;
            return row + 1;
        }

        ////////////////////////
        // Snapshot

        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(ram);
            snapshot.Write(position);
            snapshot.Write(line);
            snapshot.Write(lineDrawn);
            snapshot.Write(latchedX);
            snapshot.Write(latchedY);
            snapshot.Write(collisionSelect);
            snapshot.Write(collisions);
            snapshot.Write(vblankRequest);
            snapshot.Write(hblankRequest);
            snapshot.Write(soundRequest);
            snapshot.Write(interruptLevel);
            snapshot.Write(soundService);
            snapshot.Write(shifts);
            snapshot.Write(soundLines);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            snapshot.ReadBytes(ram);
            position = snapshot.ReadLong();
            line = snapshot.ReadInt();
            lineDrawn = snapshot.ReadBoolean();
            latchedX = snapshot.ReadByte();
            latchedY = snapshot.ReadByte();
            collisionSelect = snapshot.ReadByte();
            collisions = snapshot.ReadByte();
            vblankRequest = snapshot.ReadBoolean();
            hblankRequest = snapshot.ReadBoolean();
            soundRequest = snapshot.ReadBoolean();
            interruptLevel = snapshot.ReadBoolean();
            soundService = snapshot.ReadBoolean();
            shifts = snapshot.ReadInt();
            soundLines = snapshot.ReadInt();
            return true;
        }
    }
}
