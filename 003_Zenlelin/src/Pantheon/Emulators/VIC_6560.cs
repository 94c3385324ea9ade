/*
 * Emulates a video and sound chip whose sixteen registers start at memoryLocation and repeat every
 * 16 bytes. Memory_Writing decodes a byte written to a register into fields, and Memory_Reading
 * refreshes the raster, vertical-size and paddle cells from live state. Run adds up cycles, draws
 * one scanline into the Display each time a line period passes and restarts the beam at each frame
 * end, while Update moves the paddle positions from controller input. Size writes rebuild the
 * Display through SetUpDisplay, and oscillator or volume writes become timed events on four Sound
 * channels. Feature flags read once from the program's Sound and Graphics settings change sizing,
 * counting and drawing, and GetSnapshot and SetSnapshot save and restore the register state in one
 * fixed order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

using Pantheon.Utils;
using Color = Microsoft.Xna.Framework.Color;

/*
    $9000 36864     Screen origin (horizontal) / interlace
    $9001 36865     Screen origin (vertical)
    $9002 36866     Columns
    $9003 36867     Rows/Char Height
    $9004 36868     Raster beam
    $9005 36869     Base
    $9006 36870     Light pen
    $9007 36871     Light pen
    $9008 36872     Paddle
    $9009 36873     Paddle
    $900A 36874     Low FRQ Oscillator
    $900B 36875     Medium FRQ Oscillator
    $900C 36876     High FRQ Oscillator
    $900D 36877     Noise Source FRQ Oscillator
    $900E 36878     Sound volume
    $900F 36879     Color Control
*/

namespace Pantheon.Emulators
{
    /// <summary>
    /// VIC_6560 
    /// </summary>
    public class VIC_6560
    {
        // self
        public int NTSC_FRAME_CYCLES = 238420;
        /// <summary>
        /// Cycle budgets for one frame and one scanline. The constructor overwrites the pair for
        /// the selected standard from the device's CPU cycles per frame, so only the other
        /// standard's pair keeps these starting values. Run and GetStatus use the pair that matches
        /// pal.
        /// </summary>
        public int NTSC_LINE_CYCLES = 910;
        public int PAL_FRAME_CYCLES = 88608;
        public int PAL_LINE_CYCLES = 284;

        // screen
        public float SCREEN_ASPECT_RATIO = 1.5f;

        /// <summary>
        /// Sixteen colours indexed by the colour registers. Background and auxiliary take 4-bit
        /// indices 0 to 15, while character colours and the border use only the first eight
        /// entries. The constructor and SetUpDisplay choose between this table and palpalette.
        /// </summary>
        public Color[] ntscpalette =
        {
            new Color((byte)0x00, (byte)0x00, (byte)0x00),
            new Color((byte)0xFF, (byte)0xFF, (byte)0xFF),
            new Color((byte)0xF9, (byte)0x11, (byte)0x37),
            new Color((byte)0x35, (byte)0xF9, (byte)0xF6),
            new Color((byte)0xFF, (byte)0x3C, (byte)0xC6),
            new Color((byte)0x3C, (byte)0xED, (byte)0xA9),
            new Color((byte)0x0F, (byte)0x57, (byte)0xF7),
            new Color((byte)0xFE, (byte)0xE9, (byte)0x63),
            new Color((byte)0xFB, (byte)0x62, (byte)0x44),
            new Color((byte)0xFB, (byte)0xBF, (byte)0xDE),
            new Color((byte)0xF3, (byte)0xAC, (byte)0xE5),
            new Color((byte)0xA8, (byte)0xEA, (byte)0xDD),
            new Color((byte)0xE6, (byte)0xB8, (byte)0xF7),
            new Color((byte)0xAB, (byte)0xDD, (byte)0xA4),
            new Color((byte)0x6A, (byte)0xB3, (byte)0xE7),
            new Color((byte)0xF7, (byte)0xDA, (byte)0xA5),
        };

        /// <summary>
        /// Alternative sixteen-entry table. It is chosen when pal and switchPalette differ;
        /// otherwise ntscpalette is used.
        /// </summary>
        public Color[] palpalette =
        {
            new Color((byte)0x00, (byte)0x00, (byte)0x00),
            new Color((byte)0xFF, (byte)0xFF, (byte)0xFF),
            new Color((byte)0xB6, (byte)0x1F, (byte)0x21),
            new Color((byte)0x4D, (byte)0xF0, (byte)0xFF),
            new Color((byte)0xB4, (byte)0x3F, (byte)0xFF),
            new Color((byte)0x44, (byte)0xE2, (byte)0x37),
            new Color((byte)0x1A, (byte)0x34, (byte)0xFF),
            new Color((byte)0xDC, (byte)0xD7, (byte)0x1B),
            new Color((byte)0xCA, (byte)0x54, (byte)0x00),
            new Color((byte)0xE9, (byte)0xB0, (byte)0x72),
            new Color((byte)0xE7, (byte)0x92, (byte)0x93),
            new Color((byte)0x9A, (byte)0xF7, (byte)0xFD),
            new Color((byte)0xE0, (byte)0x9F, (byte)0xFF),
            new Color((byte)0x8F, (byte)0xE4, (byte)0x93),
            new Color((byte)0x82, (byte)0x90, (byte)0xFF),
            new Color((byte)0xE5, (byte)0xDE, (byte)0x85),
        };

        // device
        public bool pal;

        // features
        public bool delayedUpdate;

        /// <summary>
        /// Feature switches set from the program's Graphics settings in the constructor.
        /// verticalSizeFix keeps the row height at 8 even in big-character mode. verticalSizeFixed
        /// stops SetUpDisplay from shrinking the display and makes Run use display.height as the
        /// visible line count.
        /// </summary>
        public bool verticalSizeFix;
        public bool verticalSizeFixed;
        /// <summary>
        /// Height limits in pixels, where -1 means no limit. SetUpDisplay clamps the computed
        /// height into this range.
        /// </summary>
        public int verticalSizeMin = -1;
        public int verticalSizeMax = -1;
        /// <summary>
        /// Column limit counted in characters, not pixels: SetUpDisplay caps the width at
        /// horizontalSizeMax * 8, and Draw_ScanLine draws at most this many columns. -1 disables
        /// it.
        /// </summary>
        public int horizontalSizeMax = -1;
        /// <summary>
        /// When set, Draw_ScanLine takes the character row and pixel row from the per-frame
        /// characterLine counter instead of from the scanline number.
        /// </summary>
        public bool characterCounterFix;
        /// <summary>
        /// Added to activeLine before the halving that produces the raster register value. For
        /// example, activeLine 100 with rasterBeamFix 2 reads back as 51.
        /// </summary>
        public int rasterBeamFix = 0; // VIC20
        /// <summary>
        /// Shifts every drawn scanline down by screenOriginY * 2 - 4 surface rows and drops lines
        /// that land outside the surface.
        /// </summary>
        public bool scrollFix;
        /// <summary>
        /// Character code whose glyph data is replaced by zero while drawing. The value 0 turns the
        /// feature off, so code 0 itself can never be blanked this way.
        /// </summary>
        public byte crapFix;

        /// <summary>
        /// Come from the low seven bits of register 0 and the full byte of register 1. Run doubles
        /// screenOriginY to get the first visible raster line, and GetStatus shows screenOriginX
        /// multiplied by 4.
        /// </summary>
        public byte screenOriginX = 0;
        public byte screenOriginY = 0;

        /// <summary>
        /// Bit 7 of register 0, kept for snapshots and GetStatus.
        /// </summary>
        public bool interlaceScan = false;

        /// <summary>
        /// Bit 0 of register 3. When true, each character is 16 pixel rows tall and each glyph
        /// takes 16 bytes; unless verticalSizeFix is set, the display height also doubles.
        /// </summary>
        public bool bigCharacters = false;

        /// <summary>
        /// Column count, taken from the low 7 bits of register 2. It is also the row stride when
        /// indexing the video and colour matrices.
        /// </summary>
        public byte horizontalSize = 1; // set during init, POKE 36866 changes it!
        /// <summary>
        /// Row count, taken from bits 1 to 6 of register 3 on write.
        /// </summary>
        public byte verticalSize = 1; // set during init, POKE 36867 changes it!

        /// <summary>
        /// Low nibble of register 5. On the VIC20 it selects a character base through a fixed
        /// table; on other devices the base is this value shifted left by 10, which gives 1 KB
        /// steps.
        /// </summary>
        public byte characterSetLocation = 0;
        /// <summary>
        /// Five-bit value built from two registers: bit 0 comes from bit 7 of register 2, and bits
        /// 1 to 4 from the high nibble of register 5. On the VIC20, bits 0 to 3 shifted left by 9
        /// give the video matrix address. Bit 0 alone picks the colour matrix at 0x9600 or 0x9400.
        /// </summary>
        public byte videoMatrixLocation = 0;

        /// <summary>
        /// True when bit 3 of register 15 is clear. For high-resolution characters it swaps which
        /// glyph bit value draws the character colour.
        /// </summary>
        public bool inverseMode = false;

        /// <summary>
        /// Palette indices. Auxiliary comes from the high nibble of register 14, background from
        /// the high nibble of register 15, and border from the low three bits of register 15.
        /// </summary>
        public byte auxiliaryColor = 0;
        public byte backgroundColor = 0;
        public byte borderColor = 0;

        /// <summary>
        /// Set when the Graphics settings carry a palette attribute. It flips the palette choice
        /// that pal alone would make.
        /// </summary>
        public bool switchPalette = false;

        /// <summary>
        /// Each oscillator keeps its on bit (bit 7) and its 7-bit value from its register. Both
        /// feed the sound events sent on every write to that register or to the volume register.
        /// </summary>
        public bool lowFrqOscillatorOn = false;
        public byte lowFrqOscillator = 0;

        public bool mediumFrqOscillatorOn = false;
        public byte mediumFrqOscillator = 0;

        public bool highFrqOscillatorOn = false;
        public byte highFrqOscillator = 0;

        public bool noiseOscillatorOn = false;
        public byte noiseOscillator = 0;

        /// <summary>
        /// Master volume 0 to 15, from the low nibble of register 14. Each enabled channel plays at
        /// soundVolume / 15.
        /// </summary>
        public byte soundVolume = 0;

        /// <summary>
        /// Set by the presence of the matching attribute on the Sound settings. They change how a
        /// value of 127 is turned into a frequency, or 126 and above for the high oscillator.
        /// </summary>
        public bool lowFrqFix;
        public bool mediumFrqFix;
        public bool highFrqFix;

        /// <summary>
        /// Cycles since the frame started. Run wraps it by subtracting the frame length, so the
        /// excess carries into the next frame.
        /// </summary>
        public int frameCycle = 0;
        /// <summary>
        /// Cycles since the current scanline started.
        /// </summary>
        int lineCycle = 0;
        /// <summary>
        /// Raster line counter. It is incremented once per line period, reset to 0 at each frame
        /// end, and exposed by Memory_Reading through registers 3 and 4.
        /// </summary>
        int activeLine = 0;

        /// <summary>
        /// Counter used only with characterCounterFix. It grows by 2 per drawn line for 8-row
        /// characters and by 1 for 16-row characters, so 16 counts always make one character row.
        /// </summary>
        int characterLine = 0;

        /// <summary>
        /// Row height in pixels of big characters and glyph size in bytes for them. It is also the
        /// divisor for characterLine.
        /// </summary>
        public const int SCREEN_COLORS = 16; // bigCharactors show 16 scanlines per character line!

        /// <summary>
        /// The owning machine. The constructor casts it to Commodore_VIC20 to read its cycles per
        /// frame, and installs the display and sound on it.
        /// </summary>
        public Device device;
        public Memory memory;

        /// <summary>
        /// Address of register 0; register offsets are taken relative to it.
        /// </summary>
        public uint memoryLocation;

        /// <summary>
        /// Replaced by SetUpDisplay whenever the screen size changes. Each new instance is also
        /// assigned to device.display.
        /// </summary>
        public Display display;
        public Sound sound;

        /// <summary>
        /// Sample rate passed to the four-channel Sound.
        /// </summary>
        const int SAMPLE_RATE = 22050;

        /// <summary>
        /// Waveform tables: a two-step on/off pattern for the three tone channels, and 4096 random
        /// steps for the noise channel.
        /// </summary>
        bool[] PURETONE_PATTERN;
        bool[] WHITENOISE_PATTERN;

        /// <summary>
        /// Sizes the frame and line cycle budgets, creates an 8x8 display, reads feature settings
        /// from the program element, and sets up four sound channels with their patterns. The
        /// settings are read after the first Display is built, so that display uses the default
        /// aspect ratio and palette choice. Any later SetUpDisplay call applies the configured
        /// ones.
        /// </summary>
        public VIC_6560(Device device, uint memoryLocation, bool pal)
        {
            this.device = device;

            this.memory = this.device.memory;
            this.memoryLocation = memoryLocation;

            this.pal = pal;

            if (pal)
            {
                // The frame length is the CPU cycles per frame times 4, and the line length is
                // that divided by 312 lines with integer division. For example, 22000 CPU cycles
                // give 88000 per frame and 282 per line.
                this.PAL_FRAME_CYCLES = ((Commodore_VIC20)this.device).PAL_CPU_CYCLES_PER_FRAME * 4; // 4 clock ticks per CPU tick?
                this.PAL_LINE_CYCLES = PAL_FRAME_CYCLES / 312;
            }
            else
            {
                // NTSC uses a factor of 14 and 262 lines. Integer division drops any remainder, so
                // 262 line periods can fall a few cycles short of a frame.
                this.NTSC_FRAME_CYCLES = ((Commodore_VIC20)this.device).NTSC_CPU_CYCLES_PER_FRAME * 14; // 14 clock ticks per CPU tick?
                this.NTSC_LINE_CYCLES = NTSC_FRAME_CYCLES / 262;
            }

            // add the display
            this.display = new Display(8, 8, (pal & !switchPalette) |
                (!pal & switchPalette) ?
                this.palpalette : this.ntscpalette, SCREEN_ASPECT_RATIO, false);

            // The device keeps its own reference, and SetUpDisplay updates it every time the
            // display is rebuilt.
            this.device.display = this.display;

            // features

            float volume = 0.5f;
            // Each setting below is looked up separately on the program element. A missing Sound
            // or Graphics child leaves the defaults in place.
            if (DOM.HasChild(this.device.programElem, "Sound") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Sound"), "volume"))
            {
                volume = DOM.GetAttributeFloat(DOM.GetChild(this.device.programElem, "Sound"), "volume");
            }

            // For these flags only the attribute's presence counts. Its value is never read, so
            // any value enables the flag.
            if (DOM.HasChild(this.device.programElem, "Sound") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Sound"), "lowFrqFix"))
            {
                this.lowFrqFix = true;
            }
            if (DOM.HasChild(this.device.programElem, "Sound") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Sound"), "mediumFrqFix"))
            {
                this.mediumFrqFix = true;
            }
            if (DOM.HasChild(this.device.programElem, "Sound") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Sound"), "highFrqFix"))
            {
                this.highFrqFix = true;
            }

            // Read after the first Display was created, so it takes effect only when SetUpDisplay
            // builds a new display.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "aspect"))
            {
                this.SCREEN_ASPECT_RATIO = DOM.GetAttributeFloat(DOM.GetChild(this.device.programElem, "Graphics"), "aspect");
            }

            // Presence alone selects the other palette. Like the aspect ratio, it applies only to
            // displays built later.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "palette"))
            {
                this.switchPalette = true;
            }

            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "delayedUpdate"))
            {
                this.delayedUpdate = true;
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeFix"))
            {
                this.verticalSizeFix = true;
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeFixed"))
            {
                this.verticalSizeFixed = true;
            }
            // Integer limits, in pixels for the vertical ones and in characters for
            // horizontalSizeMax. They stay -1 when the attribute is absent.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeMin"))
            {
                this.verticalSizeMin = DOM.GetAttributeInt(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeMin");
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeMax"))
            {
                this.verticalSizeMax = DOM.GetAttributeInt(DOM.GetChild(this.device.programElem, "Graphics"), "verticalSizeMax");
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "horizontalSizeMax"))
            {
                this.horizontalSizeMax = DOM.GetAttributeInt(DOM.GetChild(this.device.programElem, "Graphics"), "horizontalSizeMax");
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "characterCounterFix"))
            {
                this.characterCounterFix = true;
            }
            // An integer offset added to the raster line before Memory_Reading halves it.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "rasterBeamFix"))
            {
                this.rasterBeamFix = DOM.GetAttributeInt(DOM.GetChild(this.device.programElem, "Graphics"), "rasterBeamFix");
            }
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "scrollFix"))
            {
                this.scrollFix = true;
            }
            // The value is truncated to a byte; 0 leaves the feature off.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "crapFix"))
            {
                this.crapFix = (byte)DOM.GetAttributeInt(DOM.GetChild(this.device.programElem, "Graphics"), "crapFix");
            }

            // Presets a screen of 22 columns by 23 rows, which SetUpDisplay turns into a 176 by
            // 184 pixel display. The raw values 22 and 23 are then stored directly in the cells at
            // 36866 and 36867.
            if (DOM.HasChild(this.device.programElem, "Graphics") &&
                    DOM.HasAttribute(DOM.GetChild(this.device.programElem, "Graphics"), "initialize"))
            {
                // override defaults
                this.horizontalSize = 22;
                this.verticalSize = 23;
                SetUpDisplay();

                this.memory.cell[36866] = 22;
                this.memory.cell[36867] = 23;
            }

            // add the sound
            this.sound = new Sound(4, SAMPLE_RATE, 0.35f * volume);

            // Channels 0 to 2 are the low, medium and high oscillators, and channel 3 is noise.
            // Memory_Writing addresses them by these numbers.
            this.device.sound = this.sound;

            PURETONE_PATTERN = new bool[2];
            PURETONE_PATTERN[0] = true;
            PURETONE_PATTERN[1] = false;

            // new Random() is unseeded, so the noise pattern differs from run to run. Next(255)
            // yields 0 to 254, and its low bit becomes the step value.
            WHITENOISE_PATTERN = new bool[4096];
            Random rng = new Random();
            for (int i = 0; i < 4096; i++)
            {
                WHITENOISE_PATTERN[i] = (rng.Next(255) & 1) == 1;
            }

            // default sound events
            this.sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
            // Each channel starts with its waveform at time 0. Later register writes send only
            // volume and frequency events.
            this.sound.AddEvent(1, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
            this.sound.AddEvent(2, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
            this.sound.AddEvent(3, 0, SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
        }

        /// <summary>
        /// Rebuilds the display to match the current column and row counts. Width is columns times
        /// 8; height is rows times 8, or times 16 for big characters unless verticalSizeFix is set.
        /// So 22 by 23 gives 176 by 184, and with big characters 176 by 368. A zero size, an
        /// unchanged size, or a shrink under verticalSizeFixed keeps the existing display.
        /// Otherwise the height is clamped to the min and max limits and the width to
        /// horizontalSizeMax * 8, and a fresh Display is made.
        /// </summary>
        public void SetUpDisplay()
        {
            int viewportWidth = this.horizontalSize * 8;
            int viewportHeight = this.verticalSize *
                (this.bigCharacters && !this.verticalSizeFix ? SCREEN_COLORS : 8);

            // Writing 0 to the column or row register would give an empty surface, so the old
            // display is kept.
            if (viewportWidth == 0 || viewportHeight == 0)
            {
                return;
            }

            // Skips rebuilding when a register is rewritten with a value that gives the same size.
            if (this.display != null && this.display.width == viewportWidth && this.display.height == viewportHeight)
            {
                return;
            }

            // not allowed!
            if (this.verticalSizeFixed && viewportHeight < this.display.height)
            {
                // With verticalSizeFixed a smaller height is refused, so the display can only
                // grow.
                return;
            }

            // Clamping happens after the early checks. For example, verticalSizeMin 200 turns a
            // 184-pixel height into 200.
            if (this.verticalSizeMin != -1 && viewportHeight < this.verticalSizeMin)
            {
                viewportHeight = this.verticalSizeMin;
            }
            if (this.verticalSizeMax != -1 && viewportHeight > this.verticalSizeMax)
            {
                viewportHeight = this.verticalSizeMax;
            }
            // horizontalSizeMax counts characters, so a limit of 20 caps the width at 160 pixels.
            if (this.horizontalSizeMax != -1 && viewportWidth > this.horizontalSizeMax * 8)
            {
                viewportWidth = this.horizontalSizeMax * 8;
            }

            // add the display
            this.display = new Display(viewportWidth, viewportHeight, (pal & !switchPalette) |
                (!pal & switchPalette) ?
                this.palpalette : this.ntscpalette, SCREEN_ASPECT_RATIO, false);

            this.device.display = this.display;
        }

        /// <summary>
        /// Refreshes the memory cell of a register that reflects live state, so whatever reads the
        /// cell next sees the current value. The offset is masked to 4 bits, so the sixteen
        /// registers repeat every 16 bytes; for example, memoryLocation + 0x13 acts as register 3.
        /// Registers not listed here keep their last written value.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            switch ((location - memoryLocation) & 0x0F)
            {
                case VERTICAL_SIZE:
                    // bit 7 is being The LSB of line, but bit
                    // 7 in $9000 is interlace
                    this.memory.WriteByte(location, (byte)BitLogic.SetBit(0x80, (this.activeLine & 0x1) == 1, this.memory.ReadByte(location)));
                    break;
                case RASTER_BEAM_LINE:
                    // Holds the upper bits of the line number. The cast keeps only the low 8 bits
                    // of the shifted value.
                    this.memory.WriteByte(location, (byte)((this.activeLine + this.rasterBeamFix) >> 1));
                    break;
                case PADDLE_X:
                    // Paddle positions run around 0, so adding 127 centres them in the byte:
                    // position 0 reads as 127 and -50 as 77. Without a paddle controller, the cell
                    // is left alone and the read is logged.
                    if (device.controller.type == Controller.Type.PADDLE)
                    {
                        this.memory.WriteByte(location, (byte)(paddle0Pos + 127));
                    }
                    else
                    {
                        Console.WriteLine("VIC: reading paddle registers!!! " + (location - memoryLocation).ToString("X1"));
                    }
                    break;
                case PADDLE_Y:
                    if (device.controller.type == Controller.Type.PADDLE)
                    {
                        this.memory.WriteByte(location, (byte)(paddle1Pos + 127));
                    }
                    else
                    {
                        Console.WriteLine("VIC: reading paddle registers!!! " + (location - memoryLocation).ToString("X1"));
                    }
                    break;
                // Register 5 already holds the last written value, so nothing is refreshed.
                case BASE_ADDRESS:
                    break;
                // Light pen cells are not updated; the read is only logged.
                case LIGHT_PEN_X:
                case LIGHT_PEN_Y:
                    // readonly
                    Console.WriteLine("VIC: reading from register " + (location - memoryLocation).ToString("X1"));
                    break;
            }
        }

        /// <summary>
        /// Decodes the byte just stored in a register cell into the chip's fields, using the same
        /// 16-byte mirroring as Memory_Reading. Size writes rebuild the display. Oscillator and
        /// volume writes send timestamped volume and frequency events to the sound channels.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            switch ((location - memoryLocation) & 0x0F)
            {
                case SCREEN_ORIGIN_X:
                    byte originxbytes = memory.ReadByte(location);

                    // The low seven bits give the horizontal origin and bit 7 the interlace flag.
                    // For example, 0x85 gives origin 5 with interlace on.
                    this.screenOriginX = (byte)(originxbytes & 0x7F);
                    this.interlaceScan = BitLogic.IsSet(0x80, originxbytes);

                    break;
                case SCREEN_ORIGIN_Y:
                    byte originybytes = memory.ReadByte(location);

                    this.screenOriginY = originybytes;

                    break;
                case HORIZONTAL_SIZE:
                    // 8 CharX
                    byte sizexbytes = memory.ReadByte(location);

                    // The low seven bits are the column count. Bit 7 becomes bit 0 of
                    // videoMatrixLocation, leaving the other bits as register 5 set them. Writing
                    // 0x96 gives 22 columns and sets that bit.
                    this.horizontalSize = (byte)(sizexbytes & 0x7F);
                    this.videoMatrixLocation = (byte)((sizexbytes >> 7) | (this.videoMatrixLocation & 0xFE));

                    SetUpDisplay();

                    break;
                case VERTICAL_SIZE:
                    // 8 CharY
                    byte sizeybytes = memory.ReadByte(location);

                    // Bits 1 to 6 are the row count and bit 0 selects big characters. For example,
                    // 0x2E gives 23 rows of 8-pixel characters, and 0x2F gives the same rows 16
                    // pixels tall.
                    this.verticalSize = (byte)((sizeybytes & 0x7E) >> 1);
                    this.bigCharacters = BitLogic.IsSet(0x01, sizeybytes);

                    SetUpDisplay();

                    break;
                case BASE_ADDRESS:
                    byte basepointerbytes = memory.ReadByte(location);

                    // The low nibble selects the character set. The high nibble moves into bits 1
                    // to 4 of videoMatrixLocation while bit 0 from register 2 is kept. With 0xF0
                    // written and bit 7 of register 2 set, videoMatrixLocation is 0x1F: the VIC20
                    // screen then starts at 0x1E00 with colours at 0x9600, and
                    // characterSetLocation 0 maps to 0x8000.
                    this.characterSetLocation = (byte)(basepointerbytes & 0x0F);
                    this.videoMatrixLocation = (byte)(((basepointerbytes >> 4) << 1) | (this.videoMatrixLocation & 0x01));

                    break;
                case LOW_FRQ_OSCILLATOR:
                    byte lowfrqbytes = memory.ReadByte(location);

                    // Bit 7 switches the channel on, and the low seven bits set its pitch.
                    this.lowFrqOscillatorOn = BitLogic.IsSet(0x80, lowfrqbytes);
                    this.lowFrqOscillator = (byte)(lowfrqbytes & 0x7F);

                    // With lowFrqFix, a value of 127 is treated as 0. This gives the lowest
                    // frequency instead of the divisor-1 case below.
                    if (lowFrqFix && lowFrqOscillator == 127)
                    {
                        lowFrqOscillator = 0;
                    }

                    // Volume and frequency are sent together, stamped with the current device
                    // time, and an off channel gets volume 0. Frequency is a constant divided by
                    // 127 minus the value, with 127 mapped to a divisor of 1. On PAL, 100 gives
                    // 4329.705 / 27, about 160.4, and 0 gives about 34.1.
                    sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.lowFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, pal ? 4329.705f / (this.lowFrqOscillator == 0x7F ? 1 : 127 - this.lowFrqOscillator) : 3995.028f / (this.lowFrqOscillator == 0x7F ? 1 : 127 - this.lowFrqOscillator));
                    break;
                case MEDIUM_FRQ_OSCILLATOR:
                    byte mediumfrqbytes = memory.ReadByte(location);

                    this.mediumFrqOscillatorOn = BitLogic.IsSet(0x80, mediumfrqbytes);
                    this.mediumFrqOscillator = (byte)(mediumfrqbytes & 0x7F);

                    // Same 127 rule as the low oscillator, under mediumFrqFix.
                    if (mediumFrqFix && mediumFrqOscillator == 127)
                    {
                        mediumFrqOscillator = 0;
                    }

                    sound.AddEvent(1, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.mediumFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    // The constants are twice those of the low oscillator, so the same value gives
                    // double the frequency.
                    sound.AddEvent(1, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, pal ? 8659.410f / (this.mediumFrqOscillator == 0x7F ? 1 : 127 - this.mediumFrqOscillator) : 7990.056f / (this.mediumFrqOscillator == 0x7F ? 1 : 127 - this.mediumFrqOscillator));
                    break;
                case HIGH_FRQ_OSCILLATOR:
                    byte highfrqbytes = memory.ReadByte(location);

                    this.highFrqOscillatorOn = BitLogic.IsSet(0x80, highfrqbytes);
                    this.highFrqOscillator = (byte)(highfrqbytes & 0x7F);

                    // With highFrqFix, values 126 and 127 switch the channel off and zero the
                    // value, so the volume event that follows is 0.
                    if (highFrqFix && highFrqOscillator >= 126)
                    {
                        highFrqOscillatorOn = false;
                        highFrqOscillator = 0;
                    }

                    sound.AddEvent(2, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.highFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    // The constants double again over the medium oscillator. For example, PAL
                    // value 100 gives about 641.4.
                    sound.AddEvent(2, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, pal ? 17318.820f / (this.highFrqOscillator == 0x7F ? 1 : 127 - this.highFrqOscillator) : 15980.112f / (this.highFrqOscillator == 0x7F ? 1 : 127 - this.highFrqOscillator));
                    break;
                case NOISE_OSCILLATOR:
                    byte noisefrqbytes = memory.ReadByte(location);

                    this.noiseOscillatorOn = BitLogic.IsSet(0x80, noisefrqbytes);
                    // The noise channel uses the same formula with constants twice the high
                    // oscillator's. The pattern it steps through is the random table from the
                    // constructor.
                    this.noiseOscillator = (byte)(noisefrqbytes & 0x7F);

                    sound.AddEvent(3, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.noiseOscillatorOn ? this.soundVolume / 15f : 0f);
                    sound.AddEvent(3, this.device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, pal ? 34637.640f / (this.noiseOscillator == 0x7F ? 1 : 127 - this.noiseOscillator) : 31960.225f / (this.noiseOscillator == 0x7F ? 1 : 127 - this.noiseOscillator));
                    break;
                case SOUND_VOLUME:
                    byte volumebytes = memory.ReadByte(location);

                    // The low nibble is the master volume. Every channel's level depends on it, so
                    // all four volume events are resent; volume 6 gives 0.4 on each enabled
                    // channel.
                    this.soundVolume = (byte)(volumebytes & 0x0F);

                    sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.lowFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    sound.AddEvent(1, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.mediumFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    sound.AddEvent(2, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.highFrqOscillatorOn ? this.soundVolume / 15f : 0f);
                    sound.AddEvent(3, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, this.noiseOscillatorOn ? this.soundVolume / 15f : 0f);

                    // The high nibble of the same register is the auxiliary colour, which
                    // multicolour pixel pair 11 uses.
                    this.auxiliaryColor = (byte)(volumebytes >> 4);

                    break;
                case COLOR_CONTROL:
                    byte colorbytes = memory.ReadByte(location);

                    // The high nibble is the background index and the low three bits the border
                    // index; a clear bit 3 turns inverse mode on. For example, 0x1B gives
                    // background 1, border 3 and inverse off.
                    this.backgroundColor = (byte)(colorbytes >> 4);
                    this.borderColor = (byte)(colorbytes & 0x07);
                    this.inverseMode = BitLogic.IsClear(0x08, colorbytes);

                    break;
                default:
                    // Writes to registers 4 and 6 to 9 only produce a log line.
                    Console.WriteLine("VIC: writing to register " + (location - memoryLocation).ToString("X1"));
                    break;
            }
        }

        /// <summary>
        /// Moves both paddle positions by controller.speed on each call: left or down raises the
        /// value, and right or up lowers it. A step is taken only while the value is inside plus or
        /// minus range, so it can pass the limit by less than one step. For example, range 100 and
        /// speed 3 let 99 become 102.
        /// </summary>
        public void Update()
        {
            // update state using controller input
            if (this.device.controller.type == Controller.Type.PADDLE)
            {
                if (this.device.controller.player[0].left || this.device.controller.player[0].down)
                {
                    if (paddle0Pos < this.device.controller.range)
                    {
                        paddle0Pos += this.device.controller.speed;
                    }
                }
                if (this.device.controller.player[0].right || this.device.controller.player[0].up)
                {
                    if (paddle0Pos > -this.device.controller.range)
                    {
                        paddle0Pos -= this.device.controller.speed;
                    }
                }

                if (this.device.controller.player[1].left || this.device.controller.player[1].down)
                {
                    if (paddle1Pos < this.device.controller.range)
                    {
                        paddle1Pos += this.device.controller.speed;
                    }
                }
                if (this.device.controller.player[1].right || this.device.controller.player[1].up)
                {
                    if (paddle1Pos > -this.device.controller.range)
                    {
                        paddle1Pos -= this.device.controller.speed;
                    }
                }
            }
        }

        public void Run(int cycles)
        {
            this.frameCycle += cycles;
            this.lineCycle += cycles;

            if (this.lineCycle >= (pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES))
            {
                // Subtracting rather than zeroing keeps the leftover cycles, so lines stay on the
                // cycle grid. With 284 cycles per line, reaching 290 leaves 6.
                this.lineCycle -= pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES;

                if (delayedUpdate)
                {
                    int yScreenOriginMultiplier = screenOriginY * 2;
                    if (this.activeLine >= yScreenOriginMultiplier)
                    {
                        // The visible height is display.height under verticalSizeFixed. Otherwise
                        // it is rows times the character height, computed as in SetUpDisplay but
                        // without the min and max clamps.
                        if (this.activeLine < (yScreenOriginMultiplier +
                            (verticalSizeFixed ? display.height :
                            this.verticalSize * (bigCharacters && !this.verticalSizeFix ? SCREEN_COLORS : 8))))
                        {
                            Draw_ScanLine(this.activeLine - yScreenOriginMultiplier);
                        }
                    }
                }

                this.activeLine++;

                if (!delayedUpdate)
                {
                    int yScreenOriginMultiplier = screenOriginY * 2;
                    if (this.activeLine >= yScreenOriginMultiplier)
                    {
                        if (this.activeLine < (yScreenOriginMultiplier +
                            (verticalSizeFixed ? display.height :
                            this.verticalSize * (bigCharacters && !this.verticalSizeFix ? SCREEN_COLORS : 8))))
                        {
                            Draw_ScanLine(this.activeLine - yScreenOriginMultiplier);
                        }
                    }
                }
            }

            if (this.frameCycle >= (pal ? PAL_FRAME_CYCLES : NTSC_FRAME_CYCLES))
            {
                this.frameCycle -= pal ? PAL_FRAME_CYCLES : NTSC_FRAME_CYCLES;

                // activeLine and characterLine restart together. lineCycle takes the frame's
                // leftover cycles, so the first line of the new frame starts at the frame
                // boundary.
                this.activeLine = 0;
                this.characterLine = 0;
                this.lineCycle = this.frameCycle;

                this.display.Reset();
            }
        }

        private void Draw_Frame()
        {
            ushort screenLocation = (ushort)(videoMatrixLocation << 9);
            if (device is Commodore_VIC20)
            {
                screenLocation = (ushort)((videoMatrixLocation & 0x0F) << 9);
            }

            ushort colorLocation = (ushort)(BitLogic.IsSet(0x01, videoMatrixLocation) ? 0x9600 : 0x9400);

            ushort characterLocation = 0;
            if (device is Commodore_VIC20)
            {
                switch (characterSetLocation)
                {
                    case 0: characterLocation = 0x8000; break;
                    case 1: characterLocation = 0x8400; break;
                    case 2: characterLocation = 0x8800; break;
                    case 3: characterLocation = 0x8C00; break;
                    case 8: characterLocation = 0x0000; break;
                    case 12: characterLocation = 0x1000; break;
                    case 13: characterLocation = 0x1400; break;
                    case 14: characterLocation = 0x1800; break;
                    case 15: characterLocation = 0x1C00; break;
                    default: Console.WriteLine("VIC: invalid character set location"); break;
                }
            }
            else
            {
                characterLocation = (ushort)(characterSetLocation << 10);
            }

            for (int y = 0; y < this.verticalSize; y++)
            {
                for (int x = 0; x < this.horizontalSize; x++)
                {
                    int charCode = memory.cell[screenLocation +
                        y * horizontalSize + x];
                    int distinctColorOfChar = memory.cell[colorLocation +
                        y * horizontalSize + x];

                    int realColorOfChar = distinctColorOfChar & 0x7; // 3 bits
                    bool isMulticolor = BitLogic.IsSet(0x08, (byte)distinctColorOfChar);

                    int charDataLocation = characterLocation +
                        (charCode * (bigCharacters ? SCREEN_COLORS : 8));

                    if (characterSetLocation == 0x0F && charCode >= 128) // to the second half
                    {
                        if (device is Commodore_VIC20)
                        {
                            charDataLocation += 0x6000;
                        }
                        else
                        {
                            charDataLocation &= 0x4000;
                        }
                    }

                    int dataLine = y * (bigCharacters ? SCREEN_COLORS : 8);
                    int dataPixel = x * 8;

                    for (int i = 0; i < (bigCharacters ? SCREEN_COLORS : 8); i++)
                    {
                        int width = (dataLine + i) * (horizontalSize * 8) + dataPixel;
                        byte charData = memory.cell[charDataLocation++];

                        if (this.crapFix != 0 && charCode == this.crapFix)
                        {
                            charData = 0;
                        }

                        if (isMulticolor)
                        {
                            for (int p = 0; p < 8; p += 2)
                            {
                                switch (charData >> 6 - p & 0x3)
                                {
                                    case 0x00:
                                        display.activeSurface[width++] = display.palette[this.backgroundColor];
                                        display.activeSurface[width++] = display.palette[this.backgroundColor];

                                        break;
                                    case 0x01:
                                        display.activeSurface[width++] = display.palette[this.borderColor];
                                        display.activeSurface[width++] = display.palette[this.borderColor];

                                        break;
                                    case 0x02:
                                        display.activeSurface[width++] = display.palette[realColorOfChar];
                                        display.activeSurface[width++] = display.palette[realColorOfChar];

                                        break;
                                    case 0x03:
                                        display.activeSurface[width++] = display.palette[this.auxiliaryColor];
                                        display.activeSurface[width++] = display.palette[this.auxiliaryColor];

                                        break;
                                }
                            }
                        }
                        else
                        {
                            for (int p = 0; p < 8; p++)
                            {
                                if (((charData >> (7 - p)) & 0x1) == (this.inverseMode ? 0x0 : 0x1))
                                {
                                    display.activeSurface[width] = display.palette[realColorOfChar];
                                }
                                else
                                {
                                    display.activeSurface[width] = display.palette[this.backgroundColor];
                                }
                                width++;
                            }
                        }

                    }
                }
            }
        }

        private void Draw_ScanLine(int scanLine)
        {
            // The VIC20 uses only bits 0 to 3 of videoMatrixLocation, in 512-byte steps, so 0x0F
            // gives 0x1E00. Other devices shift all bits.
            ushort screenLocation = (ushort)(videoMatrixLocation << 9);
            if (device is Commodore_VIC20)
            {
                screenLocation = (ushort)((videoMatrixLocation & 0x0F) << 9);
            }

            // Bit 0 of videoMatrixLocation picks the colour matrix at 0x9600 or 0x9400.
            ushort colorLocation = (ushort)(BitLogic.IsSet(0x01, videoMatrixLocation) ? 0x9600 : 0x9400);

            ushort characterLocation = 0;
            if (device is Commodore_VIC20)
            {
                // VIC20 character set table: 0 to 3 map to 0x8000 upward in 0x400 steps, and 12 to
                // 15 map to 0x1000 upward; 8 maps to 0x0000. Any other value is logged and leaves
                // the base at 0.
                switch (characterSetLocation)
                {
                    case 0: characterLocation = 0x8000; break;
                    case 1: characterLocation = 0x8400; break;
                    case 2: characterLocation = 0x8800; break;
                    case 3: characterLocation = 0x8C00; break;
                    case 8: characterLocation = 0x0000; break;
                    case 12: characterLocation = 0x1000; break;
                    case 13: characterLocation = 0x1400; break;
                    case 14: characterLocation = 0x1800; break;
                    case 15: characterLocation = 0x1C00; break;
                    default: Console.WriteLine("VIC: invalid character set location"); break;
                }
            }
            else
            {
                // For example, characterSetLocation 3 gives 0x0C00.
                characterLocation = (ushort)(characterSetLocation << 10);
            }

            // Without characterCounterFix, the row and pixel row come from scanLine and the
            // character height: scanline 37 with 8-pixel characters is row 4, pixel row 5. With
            // it, they come from characterLine, which counts 16 per row in both modes. So for
            // 8-pixel characters, (characterLine / 2) % 8 steps once per line.
            int charLine = characterCounterFix ? characterLine / SCREEN_COLORS : scanLine /
                (bigCharacters ? SCREEN_COLORS : 8);
            int charPixels = characterCounterFix ?
                (bigCharacters ? characterLine % SCREEN_COLORS :
                    (characterLine / 2) % 8) : scanLine %
                (bigCharacters ? SCREEN_COLORS : 8);

            // Advanced after the values above are taken, so they belong to this line. Run clears
            // it at the start of each frame.
            if (characterCounterFix)
            {
                characterLine += bigCharacters ? 1 : 2;
            }

            // Draws at most horizontalSizeMax columns when that limit is set and smaller. Matrix
            // rows are still horizontalSize bytes apart.
            for (int x = 0; x < (horizontalSizeMax != -1 && this.horizontalSizeMax < this.horizontalSize ? this.horizontalSizeMax : horizontalSize); x++)
            {
                int charCode = memory.cell[screenLocation +
                    charLine * horizontalSize + x];
                int distinctColorOfChar = memory.cell[colorLocation +
                    charLine * horizontalSize + x];

                int realColorOfChar = distinctColorOfChar & 0x7; // 3 bits
                bool isMulticolor = BitLogic.IsSet(0x08, (byte)distinctColorOfChar);

                // Each glyph is 8 bytes, or 16 with big characters, so code 65 in 8-pixel mode
                // starts 520 bytes into the set.
                int charDataLocation = characterLocation +
                    charCode * (bigCharacters ? SCREEN_COLORS : 8);

                // On the VIC20 with set 15, codes 128 and up are moved by 0x6000. Base 0x1C00 plus
                // 128 * 8 is 0x2000, which becomes 0x8000.
                if (characterSetLocation == 0x0F && charCode >= 128) // to the second half
                {
                    if (device is Commodore_VIC20)
                    {
                        charDataLocation += 0x6000;
                    }
                    else
                    {
                        charDataLocation &= 0x4000;
                    }
                }

                int dataPixel = x * 8;

                // Surface index of this column's first pixel. The row width is the drawn column
                // count times 8, so with 22 columns, scanline 10, column 3 starts at 10 * 176 + 24
                // = 1784.
                display.surfacePos = scanLine * ((this.horizontalSizeMax != -1 && this.horizontalSizeMax < this.horizontalSize ? this.horizontalSizeMax : horizontalSize) * 8) +
                    dataPixel;

                if (this.scrollFix)
                {
                    // Moves the line down by screenOriginY * 2 - 4 surface rows; origin 25 adds 46
                    // rows. When the result falls outside the surface, the rest of the line is
                    // skipped.
                    display.surfacePos += ((int)screenOriginY * 2 - 4) *
                        ((this.horizontalSizeMax != -1 && this.horizontalSizeMax < this.horizontalSize ? this.horizontalSizeMax : horizontalSize) * 8);

                    if (display.surfacePos < 0 || display.surfacePos >= display.activeSurface.Length)
                    {
                        return;
                    }
                }

                // Scanlines at or beyond display.height are not painted. A verticalSizeMax clamp
                // can make the display shorter than the character rows.
                if (scanLine < display.height)
                {
                    byte charData = memory.cell[charDataLocation + charPixels];

                    // A zero glyph byte paints background in both modes. The exception is
                    // high-resolution inverse mode, where every pixel takes the character colour.
                    if (this.crapFix != 0 && charCode == this.crapFix)
                    {
                        charData = 0;
                    }

                    // Bit 3 of the colour cell selects multicolour. Each bit pair, from the left,
                    // paints two pixels with background (00), border (01), character colour (10)
                    // or auxiliary colour (11). For example, 0xE4 gives auxiliary, character,
                    // border, background.
                    if (isMulticolor)
                    {
                        for (int p = 0; p < 8; p += 2)
                        {
                            switch (charData >> 6 - p & 0x3)
                            {
                                case 0x00:
                                    display.activeSurface[display.surfacePos++] = display.palette[this.backgroundColor];
                                    display.activeSurface[display.surfacePos++] = display.palette[this.backgroundColor];
                                    break;
                                case 0x01:
                                    display.activeSurface[display.surfacePos++] = display.palette[this.borderColor];
                                    display.activeSurface[display.surfacePos++] = display.palette[this.borderColor];
                                    break;
                                case 0x02:
                                    display.activeSurface[display.surfacePos++] = display.palette[realColorOfChar];
                                    display.activeSurface[display.surfacePos++] = display.palette[realColorOfChar];
                                    break;
                                case 0x03:
                                    display.activeSurface[display.surfacePos++] = display.palette[this.auxiliaryColor];
                                    display.activeSurface[display.surfacePos++] = display.palette[this.auxiliaryColor];
                                    break;
                            }
                        }
                    }
                    else
                    {
                        for (int p = 0; p < 8; p++)
                        {
                            // Bit 7 is the leftmost pixel. Set bits draw the character colour and
                            // clear bits the background, reversed in inverse mode; for example,
                            // 0x81 lights the first and last pixel.
                            if (((charData >> (7 - p)) & 0x1) == (this.inverseMode ? 0x0 : 0x1))
                            {
                                display.activeSurface[display.surfacePos] = display.palette[realColorOfChar];
                            }
                            else
                            {
                                display.activeSurface[display.surfacePos] = display.palette[this.backgroundColor];
                            }
                            display.surfacePos++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Register offsets from memoryLocation, used as case labels in Memory_Reading,
        /// Memory_Writing and Disassemble.
        /// </summary>
        public const byte SCREEN_ORIGIN_X = 0x0000; // Screen origin (horizontal center)
        public const byte SCREEN_ORIGIN_Y = 0x0001; // Screen origin (vertical origin)
        public const byte HORIZONTAL_SIZE = 0x0002; // Horizontal character size
        public const byte VERTICAL_SIZE = 0x0003; // Vertical character size
        public const byte RASTER_BEAM_LINE = 0x0004; // Raster beam / LSB
        public const byte BASE_ADDRESS = 0x0005; // Base Address of video matrix and character base
        public const byte LIGHT_PEN_X = 0x0006; // Light pen, horizontal
        public const byte LIGHT_PEN_Y = 0x0007; // Light pen, vertical
        public const byte PADDLE_X = 0x0008; // Paddle X 
        public const byte PADDLE_Y = 0x0009; // Paddle Y
        public const byte LOW_FRQ_OSCILLATOR = 0x000A; // Low Frequency Oscillator
        public const byte MEDIUM_FRQ_OSCILLATOR = 0x000B; // Medium Frequency Oscillator
        public const byte HIGH_FRQ_OSCILLATOR = 0x000C; // High Frequency Oscillator
        public const byte NOISE_OSCILLATOR = 0x000D; // Noise FRQ Oscillator
        public const byte SOUND_VOLUME = 0x000E; // Sound volume / Auxiliary display color 
        public const byte COLOR_CONTROL = 0x000F; // Color control: background color and reverse mode

        /// <summary>
        /// Paddle offsets around 0. Update changes them and keeps them near plus or minus
        /// controller.range, and registers 8 and 9 return them with 127 added.
        /// </summary>
        int paddle0Pos = 0;
        int paddle1Pos = 0;

        /// <summary>
        /// Returns the device snapshot
        /// </summary>
        /// <param name="snapshot"></param>
        /// <returns></returns>
        public bool GetSnapshot(Snapshot snapshot)
        {
            // Fields are written in a fixed order that SetSnapshot reads back one for one, so any
            // addition must go in the same place in both. Paddle positions are written only for a
            // paddle controller, so saving and loading need the same controller type. Feature
            // flags, characterLine and the display itself are not saved.
            snapshot.Write(screenOriginX);
            snapshot.Write(screenOriginY);
            snapshot.Write(interlaceScan);

            snapshot.Write(bigCharacters);

            snapshot.Write(horizontalSize);
            snapshot.Write(verticalSize);

            snapshot.Write(characterSetLocation);
            snapshot.Write(videoMatrixLocation);

            snapshot.Write(auxiliaryColor);
            snapshot.Write(backgroundColor);
            snapshot.Write(borderColor);
            snapshot.Write(inverseMode);

            snapshot.Write(lowFrqOscillatorOn);
            snapshot.Write(lowFrqOscillator);

            snapshot.Write(mediumFrqOscillatorOn);
            snapshot.Write(mediumFrqOscillator);

            snapshot.Write(highFrqOscillatorOn);
            snapshot.Write(highFrqOscillator);

            snapshot.Write(noiseOscillatorOn);
            snapshot.Write(noiseOscillator);

            snapshot.Write(soundVolume);

            snapshot.Write(frameCycle);
            snapshot.Write(lineCycle);
            snapshot.Write(activeLine);

            if (device.controller.type == Controller.Type.PADDLE)
            {
                snapshot.Write(paddle0Pos);
                snapshot.Write(paddle1Pos);
            }

            return true;
        }

        /// <summary>
        /// Sets the device snapshot
        /// </summary>
        /// <param name="snapshot"></param>
        /// <returns></returns>
        public bool SetSnapshot(Snapshot snapshot)
        {
            // Reads in exactly the order GetSnapshot wrote. The display is rebuilt once the sizes
            // and the big-character flag are back; SetUpDisplay keeps the current display when the
            // size has not changed.
            this.screenOriginX = snapshot.ReadByte();
            this.screenOriginY = snapshot.ReadByte();
            this.interlaceScan = snapshot.ReadBoolean();

            this.bigCharacters = snapshot.ReadBoolean();

            this.horizontalSize = snapshot.ReadByte();
            this.verticalSize = snapshot.ReadByte();

            this.characterSetLocation = snapshot.ReadByte();
            this.videoMatrixLocation = snapshot.ReadByte();

            this.auxiliaryColor = snapshot.ReadByte();
            this.backgroundColor = snapshot.ReadByte();
            this.borderColor = snapshot.ReadByte();
            this.inverseMode = snapshot.ReadBoolean();

            // Called before the sound fields are read, since it needs only the screen fields
            // restored above.
            SetUpDisplay();

            this.lowFrqOscillatorOn = snapshot.ReadBoolean();
            this.lowFrqOscillator = snapshot.ReadByte();

            this.mediumFrqOscillatorOn = snapshot.ReadBoolean();
            this.mediumFrqOscillator = snapshot.ReadByte();

            this.highFrqOscillatorOn = snapshot.ReadBoolean();
            this.highFrqOscillator = snapshot.ReadByte();

            this.noiseOscillatorOn = snapshot.ReadBoolean();
            this.noiseOscillator = snapshot.ReadByte();

            this.soundVolume = snapshot.ReadByte();

            this.frameCycle = snapshot.ReadInt();
            this.lineCycle = snapshot.ReadInt();
            this.activeLine = snapshot.ReadInt();

            if (device.controller.type == Controller.Type.PADDLE)
            {
                paddle0Pos = snapshot.ReadInt();
                paddle1Pos = snapshot.ReadInt();
            }

            return true;
        }

        /// <summary>
        /// Returns true if the device state was changed
        /// </summary>
        /// <param name="dataBlock"></param>
        /// <param name="checkState"></param>
        /// <returns></returns>
        public bool GetStatus(List<DataValue> dataBlock, VIC_6560 checkState)
        {
            // Fills 27 consecutive entries of dataBlock, which must already hold that many items.
            // Entries with null Data split the values into groups. Each Status is true only when
            // checkState is given and the compared value differs, so a null checkState marks
            // nothing as changed. The Sound heading is the exception and is always true.
            int d = 0;

            dataBlock[d].Data = "Video";
            dataBlock[d].Value = pal ? "PAL" : "NTSC";
            dataBlock[d++].Status = !(checkState == null || this.display.counter == checkState.display.counter);

            dataBlock[d].Data = "Frame";
            dataBlock[d].Value = this.display.counter.ToString();
            dataBlock[d++].Status = !(checkState == null || this.display.counter == checkState.display.counter);

            dataBlock[d].Data = "Line";
            dataBlock[d].Value = this.activeLine.ToString() + "/" + (pal ? "312" : "262");
            dataBlock[d++].Status = !(checkState == null || this.activeLine == checkState.activeLine);

            dataBlock[d].Data = "Line cycle";
            dataBlock[d].Value = this.lineCycle.ToString() + "/" + (pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES);
            dataBlock[d++].Status = !(checkState == null || this.activeLine == checkState.activeLine);

            dataBlock[d++].Data = null;

            dataBlock[d].Data = "Origin Y,X";
            // The origin is shown scaled, Y times 2 as in Run and X times 4, so origin 25,5 reads
            // 50,20.
            dataBlock[d].Value = (this.screenOriginY * 2).ToString() + "," + (this.screenOriginX * 4).ToString();
            dataBlock[d++].Status = !(checkState == null ||
                this.screenOriginY == checkState.screenOriginY && this.screenOriginX == checkState.screenOriginX);

            dataBlock[d].Data = "Px. Size Y,X";
            // Pixel size uses 8 per row even with big characters.
            dataBlock[d].Value = (this.verticalSize * 8).ToString() + "," + (this.horizontalSize * 8).ToString();
            dataBlock[d++].Status = !(checkState == null ||
                this.verticalSize == checkState.verticalSize && this.horizontalSize == checkState.horizontalSize);

            dataBlock[d].Data = "Ch. Size Y,X";
            dataBlock[d].Value = this.verticalSize.ToString() + "," + this.horizontalSize.ToString();
            dataBlock[d++].Status = !(checkState == null ||
                this.verticalSize == checkState.verticalSize && this.horizontalSize == checkState.horizontalSize);

            dataBlock[d++].Data = null;

            dataBlock[d].Data = "Interlace";
            dataBlock[d].Value = this.interlaceScan ? "On" : "Off";
            dataBlock[d++].Status = !(checkState == null || this.interlaceScan == checkState.interlaceScan);

            dataBlock[d].Data = "Characters";
            dataBlock[d].Value = this.bigCharacters ? "8x16" : "8x8";
            dataBlock[d++].Status = !(checkState == null || this.bigCharacters == checkState.bigCharacters);

            dataBlock[d].Data = "Background";
            dataBlock[d].Value = this.backgroundColor.ToString();
            dataBlock[d++].Status = !(checkState == null || this.backgroundColor == checkState.backgroundColor);

            dataBlock[d].Data = "Border";
            dataBlock[d].Value = this.borderColor.ToString();
            dataBlock[d++].Status = !(checkState == null || this.borderColor == checkState.borderColor);

            dataBlock[d].Data = "Auxiliary";
            dataBlock[d].Value = this.auxiliaryColor.ToString();
            dataBlock[d++].Status = !(checkState == null || this.auxiliaryColor == checkState.auxiliaryColor);

            dataBlock[d].Data = "Inversted";
            dataBlock[d].Value = this.inverseMode ? "On" : "Off";
            dataBlock[d++].Status = !(checkState == null || this.inverseMode == checkState.inverseMode);

            dataBlock[d++].Data = null;

            // Same address computation as in Draw_ScanLine.
            ushort screenLocation = (ushort)(this.videoMatrixLocation << 9);
            if (device is Commodore_VIC20)
            {
                screenLocation = (ushort)((this.videoMatrixLocation & 0x0F) << 9);
            }

            dataBlock[d].Data = "VideoMatrix";
            dataBlock[d].Value = "$" + (screenLocation == UInt16.MaxValue ? "????" : screenLocation.ToString("X4"));
            dataBlock[d++].Status = !(checkState == null || this.videoMatrixLocation == checkState.videoMatrixLocation);

            ushort colorLocation = (ushort)(BitLogic.IsSet(0x01, this.videoMatrixLocation) ? 0x9600 : 0x9400);

            dataBlock[d].Data = "ColorMatrix";
            dataBlock[d].Value = "$" + (colorLocation == UInt16.MaxValue ? "????" : colorLocation.ToString("X4"));
            dataBlock[d++].Status = !(checkState == null || (this.videoMatrixLocation & 0x10) == (checkState.videoMatrixLocation & 0x10));

            // Unlike Draw_ScanLine, an unknown VIC20 character set value becomes UInt16.MaxValue
            // and is shown as ????.
            ushort characterLocation = 0;
            if (device is Commodore_VIC20)
            {
                switch (this.characterSetLocation)
                {
                    case 0: characterLocation = 0x8000; break;
                    case 1: characterLocation = 0x8400; break;
                    case 2: characterLocation = 0x8800; break;
                    case 3: characterLocation = 0x8C00; break;
                    case 8: characterLocation = 0x0000; break;
                    case 12: characterLocation = 0x1000; break;
                    case 13: characterLocation = 0x1400; break;
                    case 14: characterLocation = 0x1800; break;
                    case 15: characterLocation = 0x1C00; break;
                    default: characterLocation = UInt16.MaxValue; break;
                }
            }
            else
            {
                characterLocation = (ushort)(this.characterSetLocation << 10);
            }

            dataBlock[d].Data = "CharacterSet";
            dataBlock[d].Value = "$" + (characterLocation == UInt16.MaxValue ? "????" : characterLocation.ToString("X4"));
            dataBlock[d++].Status = !(checkState == null || this.characterSetLocation == checkState.characterSetLocation);

            dataBlock[d++].Data = null;

            dataBlock[d].Data = "Sound";
            dataBlock[d].Value = null;
            // Heading row for the sound group; its Status is always true.
            dataBlock[d++].Status = true;

            dataBlock[d].Data = "Volume";
            dataBlock[d].Value = this.soundVolume.ToString();
            dataBlock[d++].Status = !(checkState == null || this.soundVolume == checkState.soundVolume);

            dataBlock[d].Data = "Low-FRQ";
            dataBlock[d].Value = this.lowFrqOscillatorOn ? this.lowFrqOscillator.ToString() : "Off";
            dataBlock[d++].Status = !(checkState == null ||
                this.lowFrqOscillatorOn == checkState.lowFrqOscillatorOn && this.lowFrqOscillator == checkState.lowFrqOscillator);

            dataBlock[d].Data = "Med-FRQ";
            dataBlock[d].Value = this.mediumFrqOscillatorOn ? this.mediumFrqOscillator.ToString() : "Off";
            dataBlock[d++].Status = !(checkState == null ||
                this.mediumFrqOscillatorOn == checkState.mediumFrqOscillatorOn && this.mediumFrqOscillator == checkState.mediumFrqOscillator);

            dataBlock[d].Data = "Hig-FRQ";
            dataBlock[d].Value = this.highFrqOscillatorOn ? this.highFrqOscillator.ToString() : "Off";
            dataBlock[d++].Status = !(checkState == null ||
                this.highFrqOscillatorOn == checkState.highFrqOscillatorOn && this.highFrqOscillator == checkState.highFrqOscillator);

            dataBlock[d].Data = "Noise";
            dataBlock[d].Value = this.noiseOscillatorOn ? this.noiseOscillator.ToString() : "Off";
            dataBlock[d++].Status = !(checkState == null ||
                this.noiseOscillatorOn == checkState.noiseOscillatorOn && this.noiseOscillator == checkState.noiseOscillator);

            dataBlock[d++].Data = null;

            return true;
        }

        /// <summary>
        /// Disassemble the device code
        /// </summary>
        /// <param name="programCode"></param>
        public void Disassemble(List<ProgramLine> programCode)
        {
            // Appends a register name to the comment of each program line whose hex value found
            // after " $" lies at a register address. The offset is not masked as in register
            // access, so only memoryLocation + 0 to 15 are labelled and mirrored addresses get
            // nothing. For addresses below memoryLocation, the uint subtraction wraps to a large
            // value that matches no case.
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pLine = programCode[i];
                switch ((uint)(Text.FindHex(pLine.Instruction, " $") - memoryLocation))
                {
                    case SCREEN_ORIGIN_X:
                        pLine.Comment += "; VIC20-SCREEN_ORIGIN_X"; break;
                    case SCREEN_ORIGIN_Y:
                        pLine.Comment += "; VIC20-SCREEN_ORIGIN_Y"; break;
                    case HORIZONTAL_SIZE:
                        pLine.Comment += "; VIC20-HORIZONTAL_SIZE"; break;
                    case VERTICAL_SIZE:
                        pLine.Comment += "; VIC20-VERTICAL_SIZE"; break;
                    case RASTER_BEAM_LINE:
                        pLine.Comment += "; VIC20-RASTER_BEAM_LINE"; break;
                    case BASE_ADDRESS:
                        pLine.Comment += "; VIC20-BASE_ADDRESS"; break;
                    case LIGHT_PEN_X:
                        pLine.Comment += "; VIC20-LIGHT_PEN_X"; break;
                    case LIGHT_PEN_Y:
                        pLine.Comment += "; VIC20-LIGHT_PEN_Y"; break;
                    case PADDLE_X:
                        pLine.Comment += "; VIC20-PADDLE_X"; break;
                    case PADDLE_Y:
                        pLine.Comment += "; VIC20-PADDLE_Y"; break;
                    case LOW_FRQ_OSCILLATOR:
                        pLine.Comment += "; VIC20-LOW_FRQ_OSCILLATOR"; break;
                    case MEDIUM_FRQ_OSCILLATOR:
                        pLine.Comment += "; VIC20-MEDIUM_FRQ_OSCILLATOR"; break;
                    case HIGH_FRQ_OSCILLATOR:
                        pLine.Comment += "; VIC20-HIGH_FRQ_OSCILLATOR"; break;
                    case NOISE_OSCILLATOR:
                        pLine.Comment += "; VIC20-NOISE_OSCILLATOR"; break;
                    case SOUND_VOLUME:
                        pLine.Comment += "; VIC20-SOUND_VOLUME"; break;
                    case COLOR_CONTROL:
                        pLine.Comment += "; VIC20-COLOR_CONTROL"; break;
                }
            }
        }
    }
}
