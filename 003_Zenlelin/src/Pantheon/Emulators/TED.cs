/*
 * Emulates a combined video, sound, timer and keyboard chip whose registers sit at offsets from
 * memoryLocation in the device's memory. Memory_Writing must run after a byte has been stored in a
 * register, because it reads that byte back and applies its effects; Memory_Reading must run
 * before a register is read, because it writes the live value into memory. Run is driven with CPU
 * cycle counts: it ticks three timers, counts lines and frames, draws each visible line into the
 * Display after a delay, and raises CPU interrupts. Sound register writes become timed events on a
 * Sound object. Snapshot, status and disassembly helpers read the same shared register state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System.Xml;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Register offsets, timing and per-program fix flags share the same fields, so a change in one
    /// register handler can affect drawing in Draw_ScanLine and timing in Run.
    /// </summary>
    public class TED
    {
        #region constants


		/// <summary>
		/// Passed to the Sound object as its sample rate.
		/// </summary>
		public const int SAMPLE_RATE = 44100;
        public const int SOUND_CHANNELS = 2;

        /// <summary>
        /// Base clock divided by (1024 - register value) when converting a channel frequency
        /// register into a tone in hertz.
        /// </summary>
        public const int SOUND_BASE_FREQUENCY_NTSC = 223720;
        public const int SOUND_BASE_FREQUENCY_PAL = 223680;


        /// <summary>
        /// Cycles per frame: 262 lines of 912 cycles, 238944 in total. Run wraps frameCycle at this
        /// value.
        /// </summary>
        public const int NTSC_FRAME_CYCLES = 262 * 912;
        public const int NTSC_LINE_CYCLES = 912;
        /// <summary>
        /// Every this many cycles Run decrements each timer once. Draw_ScanLine also uses this
        /// constant, 16, as the blink threshold for both standards.
        /// </summary>
        public const int NTSC_SYSTEM_CYCLES = 16;

        /// <summary>
        /// 312 lines of 1140 cycles, 355680 cycles per frame.
        /// </summary>
        public const int PAL_FRAME_CYCLES = 312 * 1140;
        public const int PAL_LINE_CYCLES = 1140;
        public const int PAL_SYSTEM_CYCLES = 20;


        /// <summary>
        /// Lines from this value to VERTICAL_VISIBLE_END inclusive get a draw scheduled in Run,
        /// which is 201 lines. Draw_ScanLine subtracts this value to get the row in the display
        /// surface.
        /// </summary>
        private const int VERTICAL_VISIBLE_START = 4;
        private const int VERTICAL_VISIBLE_END = 204;

		
		
        #region graphic registers


        /// <summary>
        /// Register offsets are relative to memoryLocation. Each pair of counter registers holds
        /// the low and high byte of a 16-bit timer.
        /// </summary>
        public const byte COUNTER_1_LOW = 0x00;
        public const byte COUNTER_1_HIGH = 0x01;
        public const byte COUNTER_2_LOW = 0x02;
        public const byte COUNTER_2_HIGH = 0x03;
        public const byte COUNTER_3_LOW = 0x04;
        public const byte COUNTER_3_HIGH = 0x05;
    
        /// <summary>
        /// Writing this register sets vertical scroll, row count, display enable, bitmap mode and
        /// extended colour mode.
        /// </summary>
        public const byte SCREEN_CONTROL_1 = 0x06;
        public const byte SCREEN_CONTROL_2 = 0x07;

        /// <summary>
        /// Writing this register selects which joystick port and keyboard lines are sampled.
        /// Reading it returns the result, with pressed inputs as 0 bits.
        /// </summary>
        public const byte KEYBOARD_LATCH = 0x08;


        #region Interrupt
        /// <summary>
        /// Status bits are set by PendInterrupt. Bit 7 is set only when a source is both flagged
        /// and enabled.
        /// </summary>
        public const byte INTERRUPT_STATUS = 0x09;
        public const byte INTERRUPT_CONTROL = 0x0A;

        /// <summary>
        /// Low 8 bits of the raster compare line. The ninth bit comes from bit 0 of
        /// INTERRUPT_CONTROL.
        /// </summary>
        public const byte RASTER_IRQ_LINE = 0x0B;


        /// <summary>
        /// Masks for interrupt sources. They are used both in interruptStatus and in the enable
        /// mask interruptControl.
        /// </summary>
        public const byte RASTER_INTERRUPT = 0x02;
        public const byte LIGHTPEN_INTERRUPT = 0x04;
        public const byte COUNTER1_INTERRUPT = 0x08;
        public const byte COUNTER2_INTERRUPT = 0x10;
        public const byte COUNTER3_INTERRUPT = 0x40;
        /// <summary>
        /// Summary bit 7 in interruptStatus. It is set when any enabled source fires.
        /// </summary>
        public const byte ANY_INTERRUPT = 0x80;
        #endregion

        /// <summary>
        /// Together these form a 10-bit cursor cell index, 0 to 1023. Only the two low bits of the
        /// high register are kept.
        /// </summary>
        public const byte CURSOR_POS_HIGH = 0x0C;
        public const byte CURSOR_POS_LOW = 0x0D;

        
        #region Sound
        /// <summary>
        /// Channel frequency registers are 10 bits wide: the low byte comes from the LOW register
        /// and two bits from the HIGH register. SOUND_1_HIGH also carries the character-set-in-ROM
        /// bit and the bitmap base.
        /// </summary>
        public const byte SOUND_1_LOW = 0x0E;
        public const byte SOUND_2_LOW = 0x0F;
        public const byte SOUND_2_HIGH = 0x10;
        public const byte SOUND_CONTROL = 0x11;
        public const byte SOUND_1_HIGH = 0x12;
        #endregion


        /// <summary>
        /// Writing this register sets the character set base, from the top six bits, and single
        /// clock mode, from bit 1.
        /// </summary>
        public const byte CHAR_GENERATOR = 0x13;
        public const byte VIDEO_RAM = 0x14;

        /// <summary>
        /// Colour registers store 7-bit palette indices. The colour register reads below return
        /// them with bit 7 forced on.
        /// </summary>
        public const byte BACKGROUND_COLOR = 0x15;
        


        #region color registers
        /// <summary>
        /// Three further background colours. They are used by multicolour text, extended colour
        /// mode and bitmap multicolour pixels.
        /// </summary>
        public const byte COLOR_REGISTER_1 = 0x16;
        public const byte COLOR_REGISTER_2 = 0x17;
        public const byte COLOR_REGISTER_3 = 0x18;
    
        /// <summary>
        /// Number of palette entries, which is also the bit ORed in when COLOR_REGISTER_1 to 3 are
        /// read back.
        /// </summary>
        public const int SCREEN_COLORS = 128;
        #endregion



        public const byte BORDER_COLOR = 0x19;


        /// <summary>
        /// Reading these two registers returns characterPosition: the first shifted right by 2, the
        /// second as its low byte.
        /// </summary>
        public const byte CHAR_POSITION_1 = 0x1A;
        public const byte CHAR_POSITION_2 = 0x1B;

        /// <summary>
        /// Reading these registers gives the current line, adjusted by lineWriteDiff and
        /// delayedLineCount. Writes are handled only for RASTER_LINE_2, and only when lineWriteFix
        /// is on.
        /// </summary>
        public const byte RASTER_LINE_1 = 0x1C;
        public const byte RASTER_LINE_2 = 0x1D;
        
        /// <summary>
        /// Reading this register returns a scaled position within the current line, computed from
        /// lineCycle.
        /// </summary>
        public const byte HORIZONTAL_SCAN = 0x1E;

        /// <summary>
        /// Reading this register packs the line within a character row (bits 0 to 2) and the frame
        /// counter (bits 3 to 6).
        /// </summary>
        public const byte VERTICAL_ROW_FRAME_CNT = 0x1F;
        #endregion

        #endregion

        #region variables


        /// <summary>
        /// Either palette_PAL or palette_NTSC, chosen once in the constructor from the pal flag.
        /// The same array is handed to every Display created.
        /// </summary>
        public Color[] palette;

        /// <summary>
        /// Passed to every Display this class creates.
        /// </summary>
        public float SCREEN_ASPECT_RATIO = 1.5f;

        #region graphical 
        

        /// <summary>
        /// 128 entries, eight groups of 16. Every colour register and colour RAM value is masked to
        /// 7 bits before it indexes this table.
        /// </summary>
        public Color[] palette_PAL = new Color[]
        {   
            new Color(  00,  00,  00),
			new Color(  44, 44,  44),
			new Color(  98,  19,  07),
			new Color(  00,  66,  76),
			new Color(  81,  03, 120),
			new Color(  00,  78,  00),
			new Color(  39,  24, 142),
			new Color(  48,  62,  00),
			new Color(  88,  33,  00),
			new Color(  70,  48,  00),
			new Color(  36,  68,  00),
			new Color(  99,  04,  72),
			new Color(  00,  78,  12),
			new Color(  14,  39, 132),
			new Color(  51, 17, 142),
			new Color(  24,  72,  00),
            new Color(  00,  00,  00),
			new Color(  59,  59,  59),
			new Color( 112,  36,  25),
			new Color(  00,  80,  90),
			new Color(  96,  22, 133),
			new Color(  18,  93,  00),
			new Color(  54, 40,  155),
			new Color(  63,  76,  00),
			new Color( 102,  49,  00),
			new Color(  85,  63,  00),
			new Color(  52,  82,  00),
			new Color( 113,  22,  86),
			new Color(  00,  92,  29),
			new Color(  31,  54, 145),
			new Color(  66,  34, 155),
			new Color(  40,  87,  00),
            new Color(  00,  00,  00),
			new Color(  66,  66,  66),
			new Color( 119,  44,  33),
			new Color(  05,  88,  97),
			new Color( 102,  30, 140),
			new Color(  27, 100,  00),
			new Color(  62,  48, 162),
			new Color(  71,  84,  00),
			new Color( 109,  57,  00),
			new Color(  92,  71,  00),
			new Color(  59,  89,  00),
			new Color( 119,  31,  93),
			new Color(  04,  99,  37),
			new Color(  39,  62, 152),
			new Color(  73,  42, 161),
			new Color(  48,  94,  00),
            new Color(  00,  00,  00),
			new Color(  81,  81,  81),
			new Color( 132,  59,  49),
			new Color(  23, 101, 111),
			new Color( 116,  46, 153),
			new Color(  43, 113,  00),
			new Color(  76, 63,  175),
			new Color(  85, 98,  00),
			new Color( 122, 71, 9),
			new Color( 106, 85,  00),
			new Color(  74, 103,  00),
			new Color( 133,  47, 107),
			new Color(  23,	 113,  53),
			new Color(  54, 76, 165),
			new Color(  87,  57, 174),
			new Color(  63,  107,  00),
            new Color(  00,  00,  00),
			new Color( 122, 122, 122),
			new Color( 172, 102,  92),
			new Color(  70, 142, 151),
			new Color( 156,  90,  192),
			new Color(  87, 153,  46),
			new Color( 118, 106, 213),
			new Color( 126, 138,  19),
			new Color( 162, 113,  58),
			new Color( 146, 126,  32),
			new Color( 116, 143,  20),
			new Color( 172,  90, 147),
			new Color(  69, 153,  96),
			new Color(  98, 118, 203),
			new Color( 128, 100,  212),
			new Color( 106, 148, 25),
            new Color(  00,  00,  00),
			new Color( 149, 149,  149),
			new Color( 197, 129,  120),
			new Color(  98, 168,  177),
			new Color( 182, 117,  217),
			new Color( 115, 179,  76),
			new Color( 145, 133,  237),
			new Color( 153, 164,  51),
			new Color( 187, 140,  87),
			new Color( 172, 153,  62),
			new Color( 143, 170,  52),
			new Color( 198, 118,  173),
			new Color(  98, 179,  123),
			new Color( 125, 145,  228),
			new Color( 155, 128,  237),
			new Color( 133, 174, 56),
            new Color(  00,  00,  00),
			new Color( 175, 175,  175),
			new Color( 222, 155,  147),
			new Color( 125, 194,  202),
			new Color( 207, 144,  242),
			new Color( 141, 205, 104),
			new Color( 171, 159,  255),
			new Color( 179, 190,  81),
			new Color( 213, 166,  115),
			new Color( 198, 179,  91),
			new Color( 169, 195,  81),
			new Color( 223, 145,  199),
			new Color( 125, 204,  150),
			new Color( 151, 171,  253),
			new Color( 181, 154,  255),
			new Color( 159, 199,  85),
       
            new Color(  00,  00,  00),
			new Color( 225, 225,  225),
			new Color( 255, 207,  198),
			new Color( 178, 244,  252),
			new Color( 255, 196,  255),
			new Color( 193, 254,  157),
			new Color( 221, 210,  255),
			new Color( 229, 240,  136),
			new Color( 255, 217,  168),
			new Color( 247, 229, 145),
			new Color( 219, 245,  136),
			new Color( 255, 196,  249),
			new Color( 177, 254, 201),
			new Color( 203, 221,  255),
			new Color( 231, 205, 255),
			new Color( 210, 249, 140),
        };


        /// <summary>
        /// Same layout as palette_PAL, 128 entries in eight groups of 16. It is used when the
        /// constructor's pal argument is false.
        /// </summary>
        public Color[] palette_NTSC = new Color[]
        {   
            new Color(  00,  00,  00),
			new Color(  32,  32,  32),
			new Color(  97,  11,  14),
			new Color(  00,  52,  49),
			new Color(  70,   8,  74),
			new Color(  00,  55,   00),
			new Color(  00,  28, 110),
			new Color(  67,  35,  00),
			new Color(  96,  17,  00),
			new Color(  85,  26,  00),
			new Color(  42,  44,  00),
			new Color(  88,   8,  45),
			new Color(  00,  55,  18),
			new Color(  00,  37,  99),
			new Color(  21,  19, 110),
			new Color(  16,  51,   0),
            new Color(  00,  00,  00),
			new Color(  48,  48,  48),
			new Color( 113,  27,  30),
			new Color(  00,  68,  65),
			new Color(  86,  24,  90),
			new Color(   9,  71,   5),
			new Color(  12,  44, 126),
			new Color(  83,  51,  00),
			new Color( 112,  33,   1),
			new Color( 101,  42,  00),
			new Color(  58,  60,   0),
			new Color( 104,  24,  61),
			new Color(  00,  71,  34),
			new Color(  00,  53, 115),
			new Color(  37,  35, 126),
			new Color(  32,  67,   0),
            new Color(  00,  00,  00),
			new Color(  64,  64,  64),
			new Color( 129,  43,  46),
			new Color(  00,  84,  81),
			new Color( 102,  40, 106),
			new Color(  25,  87,  21),
			new Color(  28,  60, 142),
			new Color(  99,  67,  00),
			new Color( 128,  49,  17),
			new Color( 117,  58,  00),
			new Color(  74,  76,   0),
			new Color( 120,  40,  77),
			new Color(   7,  87,  50),
			new Color(  10,  69, 131),
			new Color(  53,  51, 142),
			new Color(  48,  83,   0),
            new Color(  00,  00,  00),
			new Color(  80,  80,  80),
			new Color( 145,  59,  62),
			new Color(  14, 100,  97),
			new Color( 118,  56, 122),
			new Color(  41, 103,  37),
			new Color(  44,  76, 158),
			new Color( 115,  83,   1),
			new Color( 144,  65,  33),
			new Color( 133,  74,  12),
			new Color(  90,  92,   1),
			new Color( 136,  56,  93),
			new Color(  23, 103,  66),
			new Color(  26,  85, 147),
			new Color(  69,  67, 158),
			new Color(  64,  99,  14),
            new Color(  00,  00,  00),
			new Color( 120, 120, 120),
			new Color( 185,  99, 102),
			new Color(  54, 140, 137),
			new Color( 158,  96, 162),
			new Color(  81, 143,  77),
			new Color(  84, 116, 198),
			new Color( 155, 123,  41),
			new Color( 184, 105,  73),
			new Color( 173, 114,  52),
			new Color( 130, 132,  41),
			new Color( 176, 96, 133),
			new Color(  63, 143, 106),
			new Color(  66, 125, 187),
			new Color( 109, 107, 198),
			new Color( 104, 139, 54),
            new Color(  00,  00,  00),
			new Color( 144, 144, 144),
			new Color( 209, 123, 126),
			new Color(  78, 164, 161),
			new Color( 182, 120, 186),
			new Color( 105, 167, 101),
			new Color( 108, 140, 222),
			new Color( 179, 147,  65),
			new Color( 208, 129,  97),
			new Color( 197, 138,  76),
			new Color( 154, 156,  65),
			new Color( 200, 120, 157),
			new Color(  87, 167, 130),
			new Color(  90, 149, 211),
			new Color( 133, 131, 222),
			new Color( 128, 163, 78),
            new Color(  00,  00,  00),
			new Color( 192, 192,  192),
			new Color( 255, 171,  174),
			new Color( 126, 212,  209),
			new Color( 230, 168,  234),
			new Color( 153, 215,  149),
			new Color( 156, 188,  255),
			new Color( 227, 195,  113),
			new Color( 255, 177,  145),
			new Color( 245, 186,  124),
			new Color( 202, 204,  113),
			new Color( 248, 168,  205),
			new Color( 135, 215,  178),
			new Color( 138, 197,  255),
			new Color( 181,  179,  255),
			new Color( 176, 211,  126),
            new Color(  00,  00,  00),
			new Color( 255, 255,  255),
			new Color( 255, 235,  238),
			new Color( 190, 255,  255),
			new Color( 255, 232,  255),
			new Color( 217, 255,  213),
			new Color( 220,  252,  255),
			new Color( 255, 255,  177),
			new Color( 255, 241,  209),
			new Color( 255, 250,  188),
			new Color( 255, 255,  177),
			new Color( 255, 232,  255),
			new Color( 199, 255,  242),
			new Color( 202, 255,  255),
			new Color( 245, 243,  255),
			new Color( 240, 255,  190)
        };


        #endregion


        #region timing
        /// <summary>
        /// Cycles elapsed in the current frame. Run wraps it at the frame length, and a control
        /// register write can zero it through frameCycleReset.
        /// </summary>
        private int frameCycle;
        /// <summary>
        /// Cycles elapsed in the current line. When it wraps, Run moves activeLine on and schedules
        /// a draw.
        /// </summary>
        private int lineCycle;
        /// <summary>
        /// Line counter that Run advances and resets to 0 at frame end. Register reads and raster
        /// compares use it.
        /// </summary>
        private int activeLine;
        #endregion

        #region drawing
        /// <summary>
        /// Countdown in cycles until drawLine is rendered. 0 means no draw is pending.
        /// </summary>
        private int drawCycle;
        /// <summary>
        /// Line number handed to Draw_ScanLine when drawCycle reaches 0.
        /// </summary>
        private int drawLine;
        /// <summary>
        /// Set when speedBoost made Run call display.Skip for this frame, so no draws are scheduled
        /// until the next frame start.
        /// </summary>
        private bool skippedFrame;
        /// <summary>
        /// Reset at each drawn frame start. Each drawn line sets it to (character row + 1) * 40.
        /// </summary>
        private int characterPosition;
        /// <summary>
        /// Horizontal scroll latched when text row data is loaded. Scroll changes in the middle of
        /// a row therefore wait for the next buffer load.
        /// </summary>
        private int horizontalRasterScroll2;
        #endregion

        /// <summary>
        /// Cycles not yet turned into timer ticks. The remainder carries over between Run calls.
        /// </summary>
        private int systemCycle;


        /// <summary>
        /// Hardware timing standard given to the constructor. It picks the palette, frame and line
        /// lengths, the timer divisor and the sound base clock.
        /// </summary>
        public bool pal;

        

        #region interrupt
        /// <summary>
        /// Set by PendInterrupt when an enabled source fires. Run keeps asking the CPU to change
        /// state until the CPU accepts, or only once with interruptFix.
        /// </summary>
        private bool pendInterrupt;
        /// <summary>
        /// 9-bit raster compare line built from RASTER_IRQ_LINE and bit 0 of INTERRUPT_CONTROL.
        /// </summary>
        private int interruptLine;
        /// <summary>
        /// Copy of interruptLine taken when a raster interrupt fires. Register reads report it
        /// unless interruptLineFix is on.
        /// </summary>
        private int interruptedLine;

        /// <summary>
        /// Source bits 0 to 6 plus summary bit 7. Acknowledge and UnPend remove bits by
        /// subtraction, and they do so only after checking that each bit is set.
        /// </summary>
        private byte interruptStatus;
        /// <summary>
        /// Enable mask for interrupt sources. Bit 0 is also stored as bit 8 of interruptLine.
        /// </summary>
        private byte interruptControl;
        #endregion


        #region fixes
        /// <summary>
        /// The following flags are set from attributes of the program's Graphics XML element. With
        /// interruptFix, Run clears pendInterrupt right after its first request to the CPU,
        /// whatever the CPU returns.
        /// </summary>
        private bool interruptFix;
        /// <summary>
        /// Makes a write to INTERRUPT_STATUS store the byte directly instead of acknowledging the 1
        /// bits.
        /// </summary>
        private bool interruptStatusFix;
        /// <summary>
        /// Makes register reads report interruptLine instead of interruptedLine.
        /// </summary>
        private bool interruptLineFix;

        /// <summary>
        /// Switches the HORIZONTAL_SCAN read formula to a different divisor and a modulo 192.
        /// </summary>
        private bool horizontalScanFix;

        /// <summary>
        /// When not -1, replaces the default draw delay of a quarter line.
        /// </summary>
        private int drawCycleFix = -1;

        // fix for games using an altered DMA-delay (+/- 1 cycle)
        private int stolenCyclesFix = -1;

        
        /// <summary>
        /// When activeLine equals this value, a write to either screen control register zeroes
        /// frameCycle. The default -1 never matches, because activeLine starts at 0.
        /// </summary>
        private int frameCycleReset = -1;

        /// <summary>
        /// In 24-row mode, uses the vertical scroll value directly as the row offset instead of 7
        /// minus it.
        /// </summary>
        private bool verticalScrollFix;
        #endregion

        #region registers
        /// <summary>
        /// Last raw bytes written to the two screen control registers. Reads return them unchanged.
        /// </summary>
        public byte screenControl1;
        public byte screenControl2;


        /// <summary>
        /// Set by bit 5 of SCREEN_CONTROL_2. While set, Run skips timers, cycle counting and
        /// drawing, and Draw_ScanLine fills the border colour.
        /// </summary>
        public bool stopped;
        /// <summary>
        /// Bit 6 of SCREEN_CONTROL_2. It is stored and shown in status but does not change pal
        /// timing in this class.
        /// </summary>
        public bool ntsc;

        public bool displayActive;
        
        /// <summary>
        /// Bitmap mode, from bit 5 of SCREEN_CONTROL_1. With modeSwitchFix the write goes to
        /// rasterMode_ and is applied in Draw_ScanLine.
        /// </summary>
        public bool rasterMode;
        
        /// <summary>
        /// Bit 1 of CHAR_GENERATOR. It is stored and read back but not used in this class's timing.
        /// </summary>
        public bool singleClockMode;

        
        /// <summary>
        /// 25 or 24 text rows, from bit 3 of SCREEN_CONTROL_1. Run uses it to size the display at
        /// frame start, unless force24Rows is set.
        /// </summary>
        public int verticalRowSize = 25;
        public int horizontalColumnSize = 40;

        /// <summary>
        /// 0 to 7, from the low three bits of the screen control registers. The vertical value
        /// shifts which row data a line shows, and the horizontal value shifts pixels right.
        /// </summary>
        public int verticalRasterScroll;
        public int horizontalRasterScroll;
       
        /// <summary>
        /// Extended colour mode. Character codes keep only 6 glyph bits, and the top two bits pick
        /// one of four background colours.
        /// </summary>
        public bool extendedColorMode;
        

        /// <summary>
        /// Enables multicolour drawing. In text mode it applies only to cells whose colour has bit
        /// 3 set.
        /// </summary>
        public bool multicolorMode;
        
        /// <summary>
        /// True when bit 7 of SCREEN_CONTROL_2 is clear. Character codes above 127 are then drawn
        /// inverted from the lower 128 glyphs, and bit 10 of the character set address is kept.
        /// </summary>
        public bool inverseMode = true;

        /// <summary>
        /// Chooses ROM_Read over RAM_Read for glyph bytes. It is bit 2 of SOUND_1_HIGH.
        /// </summary>
        public bool characterSetInROM;

        /// <summary>
        /// Character set base, from (value &amp; 0xfc) &lt;&lt; 8. For example, writing 0xD0 gives
        /// 0xD000.
        /// </summary>
        public ushort characterSetAddress;

        /// <summary>
        /// Bitmap base, from bits 3 to 5 of SOUND_1_HIGH shifted into address bits 13 to 15. For
        /// example, writing 0x18 gives 0x6000.
        /// </summary>
        public ushort bitmapPlane;

        /// <summary>
        /// Base of the 1 KB colour/attribute area. Character codes or bitmap colours are read from
        /// videoRAM + 0x400.
        /// </summary>
        public ushort videoRAM;

        #endregion

        #region fixes
        /// <summary>
        /// When not -1, a cursor at exactly this cell index is not drawn.
        /// </summary>
        private int hideCursor = -1;

        /// <summary>
        /// When set, writes to bitmap mode and video RAM are staged in rasterMode_ and videoRAM_.
        /// Draw_ScanLine applies them only on lines whose offset is a multiple of 4.
        /// </summary>
        private bool modeSwitchFix;
        /// <summary>
        /// Staged values for modeSwitchFix. A videoRAM_ of 0 means nothing is waiting.
        /// </summary>
        public bool rasterMode_;
        public ushort videoRAM_;

        
        /// <summary>
        /// Fixes the display height at 24 rows of 8 lines, 192 pixels, whatever the row count
        /// register says.
        /// </summary>
        private bool force24Rows;

        private bool delayedUpdate;


        /// <summary>
        /// Makes raster line reads report one less than the counted line whenever the counted line
        /// is above 0.
        /// </summary>
        private bool delayedLineCount;

        /// <summary>
        /// Raster compares fire one line later. For example, with interruptLine 100 the interrupt
        /// fires when activeLine becomes 101.
        /// </summary>
        private bool delayedInterrupt;

        /// <summary>
        /// Makes text mode reload charBuffer and colorBuffer on every drawn line, not just at the
        /// first line of each character row.
        /// </summary>
        private bool bufferFix;

        /// <summary>
        /// One character row: 40 codes and 40 colours. They are loaded in Draw_ScanLine and reused
        /// for the following lines of the row.
        /// </summary>
        private byte[] charBuffer = new byte[40];
        private byte[] colorBuffer = new byte[40];

        private bool lineWriteFix;
        /// <summary>
        /// Offset set by writing RASTER_LINE_2 with lineWriteFix on, as value minus activeLine. It
        /// is added to line reads and raster compares, and cleared at each frame end.
        /// </summary>
        private int lineWriteDiff;

        // turns off blinking
        private bool noBlink;
        #endregion

        /// <summary>
        /// Colour indices are stored masked to 7 bits.
        /// </summary>
        public byte borderColor;

        public byte backgroundColor;
        public byte backgroundColor1;
        public byte backgroundColor2;
        public byte backgroundColor3;

        /// <summary>
        /// Cell index, row * 40 + column. Draw_ScanLine compares it with the cell index of each
        /// drawn column.
        /// </summary>
        public ushort cursorPosition;


        #region sound
        /// <summary>
        /// 10-bit frequency register values, 0 to 1023.
        /// </summary>
        private ushort frequencyChannel1;
        private ushort frequencyChannel2;
       

        // $FF11 - bit 0-3 - volume
        // $FF11 - bit 4 - voice 1
        // $FF11 - bit 5 - voice 2
        // $FF11 - bit 6 - noise
        // $FF11 - bit 7 - D/A
        public byte soundControl;
        /// <summary>
        /// Bit 7 of the sound control byte. When set, both channels are switched to VOLUME_PATTERN.
        /// </summary>
        public bool volumeControlled;
        /// <summary>
        /// Set from a lowFrqFix attribute on the Sound element. With it, register values of 1022 or
        /// more send frequency 0 instead of using FREQUENCY_FIX.
        /// </summary>
        public bool lowFrqFix;
        /// <summary>
        /// Indexed by register value minus 1013, so only entries 9 and 10 are reachable, for
        /// register values 1022 and 1023.
        /// </summary>
        public ushort[] FREQUENCY_FIX = new ushort[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 836, 1 };

        /// <summary>
        /// Waveforms handed to Sound as PATTERN events: a single false step, an alternating
        /// two-step square, and a 4080-step noise sequence built in the constructor.
        /// </summary>
        private bool[] VOLUME_PATTERN;
        private bool[] PURETONE_PATTERN;
        private bool[] WHITENOISE_PATTERN;
        #endregion

        #region controller
        /// <summary>
        /// Last value computed on a KEYBOARD_LATCH write, already inverted so that pressed inputs
        /// are 0 bits.
        /// </summary>
        private byte keyboardLatch;

        /// <summary>
        /// Set from attributes of the Controller XML element. A disabled port is never sampled for
        /// joystick bits.
        /// </summary>
        private bool disablePort1;
        private bool disablePort2;
        #endregion

        /// <summary>
        /// Each timer holds a reload value and a running value. Writing either byte updates the
        /// reload value and restarts the running value from it.
        /// </summary>
        public ushort counter1_StartValue = 0xffff;
        public ushort counter1_Value = 0xffff;
        public ushort counter2_StartValue = 0xffff;
        public ushort counter2_Value = 0xffff;
        public ushort counter3_StartValue = 0xffff;
        public ushort counter3_Value = 0xffff;
        #endregion



        /// <summary>
        /// Owning device. It supplies memory, the program XML, the controller, the CPU and the
        /// timing clock. Several paths cast it to the concrete machine type for RAM, ROM and
        /// keyboard access.
        /// </summary>
        public Device device;
		public Memory memory;
        

		/// <summary>
		/// Address of register 0. Each register offset is the accessed address minus this value.
		/// </summary>
		public uint memoryLocation;

        /// <summary>
        /// Both are created here and also assigned to the device. Run replaces display with a new
        /// instance when the required height changes.
        /// </summary>
        public Display display;
        public Sound sound;
		
		
		#region constructor

		/// <summary>
		/// Requires device.memory and device.programElem to be set. The constructor reads
		/// per-program options from XML before it sizes the display and builds the sound patterns.
		/// </summary>
		public TED(Device device, uint memoryLocation, bool pal)
        {
            this.device = device;
			this.memory = device.memory;
            this.memoryLocation = memoryLocation;
            this.pal = pal;

           
            // Palette choice is fixed for this instance. Switching the register ntsc bit later
            // does not change it.
            if (pal)
            {
                palette = palette_PAL;
            }
            else
            {
                palette = palette_NTSC;
            }


            // Each fix flag turns on when its attribute is present, whatever the attribute's
            // value; the integer options read the value. A missing Graphics element leaves every
            // fix at its default.
            XmlElement tmp = DOM.GetChild(device.programElem, "Graphics");
            if (tmp != null)
            {
                if (DOM.HasAttribute(tmp, "force24Rows"))
                {
                    force24Rows = true;
                }
                if (DOM.HasAttribute(tmp, "delayedUpdate"))
                {
                    delayedUpdate = true;
                }
                if (DOM.HasAttribute(tmp, "delayedLineCount"))
                {
                    delayedLineCount = true;
                }
                if (DOM.HasAttribute(tmp, "delayedInterrupt"))
                {
                    delayedInterrupt = true;
                }
                if (DOM.HasAttribute(tmp, "modeSwitchFix"))
                {
                    modeSwitchFix = true;
                }
                if (DOM.HasAttribute(tmp, "bufferFix"))
                {
                    bufferFix = true;
                }
                if (DOM.HasAttribute(tmp, "lineWriteFix"))
                {
                    lineWriteFix = true;
                }
                if (DOM.HasAttribute(tmp, "interruptFix"))
                {
                    interruptFix = true;
                }
                if (DOM.HasAttribute(tmp, "interruptStatusFix"))
                {
                    interruptStatusFix = true;
                }
                if (DOM.HasAttribute(tmp, "interruptLineFix"))
                {
                    interruptLineFix = true;
                }
                if (DOM.HasAttribute(tmp, "horizontalScanFix"))
                {
                    horizontalScanFix = true;
                }
                // Integer options keep -1 as "not set", so any other value found in the XML
                // overrides the default behaviour.
                if (DOM.HasAttribute(tmp, "drawCycleFix"))
                {
                    drawCycleFix = DOM.GetAttributeInt(tmp, "drawCycleFix");
                }
                if (DOM.HasAttribute(tmp, "stolenCyclesFix"))
                {
                    stolenCyclesFix = DOM.GetAttributeInt(tmp, "stolenCyclesFix");
                }
                if (DOM.HasAttribute(tmp, "frameCycleReset"))
                {
                    frameCycleReset = DOM.GetAttributeInt(tmp, "frameCycleReset");
                }
                if (DOM.HasAttribute(tmp, "verticalScrollFix"))
                {
                    verticalScrollFix = true;
                }
                if (DOM.HasAttribute(tmp, "noBlink"))
                {
                    noBlink = true;
                }
                if (DOM.HasAttribute(tmp, "hideCursor"))
                {
                    hideCursor = DOM.GetAttributeInt(tmp, "hideCursor");
                }
            }


            // Unlike Graphics, this Controller lookup is not guarded by a null check before
            // HasAttribute is called.
            XmlElement tmp1 = DOM.GetChild(device.programElem, "Controller");
            if (DOM.HasAttribute(tmp1, "disablePort1"))
            {
                disablePort1 = true;
            }
            if (DOM.HasAttribute(tmp1, "disablePort2"))
            {
                disablePort2 = true;
            }


            // Initial size is 320 x 200, or 320 x 192 with force24Rows. verticalRowSize is still
            // 25 at this point.
            int width = 320;
            int height = (force24Rows ? 24 : verticalRowSize) * 8;


            display = new Display(width, height, palette, SCREEN_ASPECT_RATIO, false);
            device.display = display;



			// Sound volume defaults to 1. It is then halved when passed to Sound, so the default
			// output level is 0.5.
			float volume = 1f;
			if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume")) {
				volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
			}
			if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "lowFrqFix")) {
				lowFrqFix = true;
			}

            sound = new Sound(3, SAMPLE_RATE, 0.5f * volume);
            device.sound = sound;

			
            // A single false step. It is selected when sound control bit 7 is set.
            VOLUME_PATTERN = new bool[]
            {
                false,
            };

            // Two-step on/off square wave used for tone output on both channels.
            PURETONE_PATTERN = new bool[]
            {
                true,
                false
            };

            // Fills 4080 steps from an 8-bit shift register that starts at 0. Each step records
            // bit 0, then shifts left and feeds in inverted bit 7 XOR bits 5, 4 and 1. Because bit
            // 7 is inverted, the all-zero start still produces 1 bits.
            WHITENOISE_PATTERN = new bool[4080];
            int shift = 0x0000;
            for (int i = 0; i < 4080; i++)
            {
                WHITENOISE_PATTERN[i] = ((shift & 0x01) == 0x01);

                // Shift grows past 8 bits, but only bits 0 to 7 are ever tested, so the higher
                // bits never affect the output.
                shift = (shift << 1) + (((1 ^ (shift >> 7)) & 0x01) ^ ((shift >> 5) & 0x01) ^ ((shift >> 4) & 0x01) ^ ((shift >> 1) & 0x01));
            }

            // Both channels start on the square wave at time 0, before any sound control write.
            sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
            sound.AddEvent(1, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
        }
		#endregion
		

		#region Memory

		/// <summary>
		/// Copies the live value of the register at location into memory, so that the following
		/// read of that address sees it. Unknown offsets are logged and memory is left unchanged.
		/// </summary>
		public void Memory_Reading(uint location) {
            uint register = location - memoryLocation;
            switch (register) {
                // Counter reads return the running value, not the reload value. The low and high
                // halves are taken separately, so a tick between the two reads can give a mixed
                // pair.
                case COUNTER_1_LOW: {
                        memory.WriteByte(location, (byte)counter1_Value);
                        break;
                    }
                case COUNTER_1_HIGH: {
                        memory.WriteByte(location, (byte)(counter1_Value >> 8));
                        break;
                    }
                case COUNTER_2_LOW: {
                        memory.WriteByte(location, (byte)counter2_Value);
                        break;
                    }
                case COUNTER_2_HIGH: {
                        memory.WriteByte(location, (byte)(counter2_Value >> 8));
                        break;
                    }
                case COUNTER_3_LOW: {
                        memory.WriteByte(location, (byte)counter3_Value);
                        break;
                    }
                case COUNTER_3_HIGH: {
                        memory.WriteByte(location, (byte)(counter3_Value >> 8));
                        break;
                    }
                // Control registers read back exactly the byte last written.
                case SCREEN_CONTROL_1: {
                        memory.WriteByte(location, screenControl1);
                        break;
                    }
                case SCREEN_CONTROL_2: {
                        memory.WriteByte(location, screenControl2);
                        break;
                    }
                // Returns the latch computed at the last KEYBOARD_LATCH write. Inputs are not
                // sampled again on read.
                case KEYBOARD_LATCH: {
                        memory.WriteByte(location, keyboardLatch);
                        break;
                    }

                case INTERRUPT_STATUS: {
                        memory.WriteByte(location, interruptStatus);
                        break;
                    }
                case INTERRUPT_CONTROL: {
                        memory.WriteByte(location, (byte)(interruptControl & 0xfe | ((interruptLineFix ? interruptLine : interruptedLine) >> 8 & 0x01)));
                        break;
                    }
                // Only the low 8 bits of the reported line fit in this register.
                case RASTER_IRQ_LINE: {
					memory.WriteByte(location, (byte)(interruptLineFix ? interruptLine : interruptedLine));
                        break;
                    }
                // Frequency reads return the 10-bit register split into a low byte and two high
                // bits.
                case SOUND_1_LOW: {
                        memory.WriteByte(location, (byte)frequencyChannel1);
                        break;
                    }
                case SOUND_2_LOW: {
                        memory.WriteByte(location, (byte)frequencyChannel2);
                        break;
                    }
                case SOUND_CONTROL: {
                        memory.WriteByte(location, soundControl);
                        break;
                    }
                case SOUND_2_HIGH: {
                        memory.WriteByte(location, (byte)(frequencyChannel2 >> 8));
                        break;
                    }
                case SOUND_1_HIGH: {
                        // Combines frequency bits 8 and 9, ROM flag bit 2, bitmap base bits 3 to 5
                        // and forced-on bits 6 and 7. For example, frequency 0x2A5, ROM on and
                        // bitmap 0x6000 read as 0x02 | 0x04 | 0x18 | 0xC0 = 0xDE.
                        memory.WriteByte(location, (byte)((frequencyChannel1 >> 8) | (characterSetInROM ? 0x04 : 0) | (bitmapPlane >> 10) | 0xc0));
                        break;
                    }

                case CHAR_GENERATOR: {
                        // Bit 0 reads as 1 when the device's upper RAM is not active. Bit 1
                        // reflects single clock mode, and the high bits give the character set
                        // base.
                        memory.WriteByte(location, (byte)((characterSetAddress >> 8) | (singleClockMode ? 0x02 : 0) | (((Commodore_Plus4)device).upperRAMActive ? 0x00 : 0x01)));
                        break;
                    }

                // Only the page byte of the video RAM base is returned. It is always a multiple of
                // 8, since writes mask with 0xf8.
                case VIDEO_RAM: {
                        memory.WriteByte(location, (byte)(videoRAM >> 8));
                        break;
                    }

                // BASIC SETS HIGH BIT ON, adding 255 is for arctic fox (flickering)
                case RASTER_LINE_1: {
						int tmp = activeLine + lineWriteDiff - (delayedLineCount && activeLine + lineWriteDiff > 0 ? 1 : 0);
						memory.WriteByte(location, (byte)((tmp >> 8) != 0 ? 0xff : 0xfe));
						break;
                    }

				case RASTER_LINE_2: {
						int tmp = activeLine + lineWriteDiff - (delayedLineCount && activeLine + lineWriteDiff > 0 ? 1 : 0);
						memory.WriteByte(location, (byte)tmp);
						break;
                    }

				// Background colour reads back the 7-bit value, with no high bit added.
				case BACKGROUND_COLOR: {
                        memory.WriteByte(location, backgroundColor);
                        break;
                    }
                        
                // Bit 7 reads as set: a stored 0x32 reads back as 0xB2.
                case COLOR_REGISTER_1: {
                        memory.WriteByte(location, (byte)(backgroundColor1 | SCREEN_COLORS));
                        break;
                    }
                case COLOR_REGISTER_2: {
                        memory.WriteByte(location, (byte)(backgroundColor2 | SCREEN_COLORS));
                        break;
                    }
                case COLOR_REGISTER_3: {
                        memory.WriteByte(location, (byte)(backgroundColor3 | SCREEN_COLORS));
                        break;
                    }

                case BORDER_COLOR: {
                        memory.WriteByte(location, borderColor);
                        break;
                    }

                // characterPosition can exceed 255, because row 24 gives 1000. The first register
                // carries it shifted right by 2, and the second carries its low byte.
                case CHAR_POSITION_1: {
                        memory.WriteByte(location, (byte)(characterPosition >> 2));
                        break;
                    }
                case CHAR_POSITION_2: {
                        memory.WriteByte(location, (byte)characterPosition);
                        break;
                    }

                // Scales lineCycle into a smaller range. Without the fix, PAL cycle 570 gives 570
                // / 7.125 = 80, which stays 80 after rounding down to a multiple of 4. With the
                // fix, PAL cycle 1139 gives 214, and 214 % 192 = 22.
                case HORIZONTAL_SCAN: {
						// The byte cast happens before the modulo, so quotients above 255 would
						// wrap first. Within one PAL line of 1140 cycles the quotient stays below
						// 216.
						if (horizontalScanFix) {
							if (pal) {
								memory.WriteByte(location, (byte)(((byte)(lineCycle / 5.3)) % 192));
							} else {
								memory.WriteByte(location, (byte)(((byte)(lineCycle / 4.3)) % 192));
							}
						} else {
							if (pal) {
								memory.WriteByte(location, (byte)(((byte)(lineCycle / 7.125)) / 4 * 4));
							} else {
								memory.WriteByte(location, (byte)(((byte)(lineCycle / 5.7)) / 4 * 4));
							}
						}
						break;
                    }

                // Low three bits are (activeLine - 4) & 7 and bits 3 to 6 are the low nibble of
                // the frame counter. For example, activeLine 13 and frame 21 give (5 << 3) | 1 =
                // 0x29.
                case VERTICAL_ROW_FRAME_CNT: {
                        int tmp2 = (activeLine - 4) & 0x07;
                        int tmp3 = display.counter & 0x0f;
                        memory.WriteByte(location, (byte)(((tmp3 << 3) | tmp2)));
                        break;
                    }
                // Unknown offsets only log the offset in hex.
                default: {
                        System.Console.WriteLine("Read from register $" + (location - memoryLocation).ToString("X2"));
                        break;
                    }
            }
        }

        /// <summary>
        /// Applies the effect of the byte that was just stored at location, which it reads back
        /// from memory first. Registers without a case only log the offset.
        /// </summary>
        public void Memory_Writing(uint location) {
            byte val = memory.ReadByte(location);
            ushort tmp;
            uint register = location - memoryLocation;
            switch (register) {
                // Each byte write replaces half of the reload value and restarts the running
                // count. For example, reload 0xFFFF with low byte 0x34 written gives 0xFF34.
                case COUNTER_1_LOW: {
                        counter1_StartValue = (ushort)((counter1_StartValue & 0xff00) | val);
                        counter1_Value = counter1_StartValue;
                        break;
                    }
                case COUNTER_1_HIGH: {
                        counter1_StartValue = (ushort)((val << 8) | (counter1_StartValue & 0xff));
                        counter1_Value = counter1_StartValue;
                        break;
                    }
                case COUNTER_2_LOW: {
                        counter2_StartValue = (ushort)((counter2_StartValue & 0xff00) | val);
                        counter2_Value = counter2_StartValue;
                        break;
                    }
                case COUNTER_2_HIGH: {
                        counter2_StartValue = (ushort)((val << 8) | (counter2_StartValue & 0xff));
                        counter2_Value = counter2_StartValue;
                        break;
                    }
                case COUNTER_3_LOW: {
                        counter3_StartValue = (ushort)((counter3_StartValue & 0xff00) | val);
                        counter3_Value = counter3_StartValue;
                        break;
                    }
                case COUNTER_3_HIGH: {
                        counter3_StartValue = (ushort)((val << 8) | (counter3_StartValue & 0xff));
                        counter3_Value = counter3_StartValue;
                        break;
                    }
                // The raw byte is kept for reads, and each bit field is decoded into its own field
                // below.
                case SCREEN_CONTROL_1: {
                        screenControl1 = val;

                        // Bits 0 to 2 are vertical scroll, bit 3 is the row count (25 when set),
                        // bit 4 is display enable, bit 5 is bitmap mode and bit 6 is extended
                        // colour mode.
                        verticalRasterScroll = (byte)(val & 0x07);
                        
                        verticalRowSize = BitLogic.IsSet(0x08, val) ? 25 : 24;
                        displayActive = BitLogic.IsSet(0x10, val);
                        
                        // With modeSwitchFix the new bitmap mode waits in rasterMode_ until
                        // Draw_ScanLine reaches a line offset that is a multiple of 4.
                        if (modeSwitchFix)
                        {
                            rasterMode_ = BitLogic.IsSet(0x20, val);
                        }
                        else
                        {
                            rasterMode = BitLogic.IsSet(0x20, val);
                        }
                        
                        extendedColorMode = BitLogic.IsSet(0x40, val);


                        // Optional frame resynchronisation: a write on the configured line
                        // restarts frame cycle counting from zero.
                        if (frameCycleReset == activeLine) {
                            frameCycle = 0;
                        }
                        break;
                    }
                // Bits 0 to 2 are horizontal scroll, bit 3 selects 40 columns or 38, bit 4 is
                // multicolour, bit 5 stops the chip, bit 6 is the ntsc flag, and bit 7 clears
                // inverse mode.
                case SCREEN_CONTROL_2: {
                        screenControl2 = val;

                        horizontalRasterScroll = (byte)(val & 0x07);
                        
                        horizontalColumnSize = BitLogic.IsSet(0x08, val) ? 40 : 38;
                        multicolorMode = BitLogic.IsSet(0x10, val);
                        

                        // While stopped, Run no longer counts cycles, so the line and frame
                        // counters hold still as well.
                        stopped = BitLogic.IsSet(0x20, val);
                        ntsc = BitLogic.IsSet(0x40, val);
                        inverseMode = !BitLogic.IsSet(0x80, val);

                        // Same resynchronisation as SCREEN_CONTROL_1. A write to either register
                        // on the configured line zeroes frameCycle.
                        if (frameCycleReset == activeLine) {
                            frameCycle = 0;
                        }
                        break;
                    }
                // Samples inputs at write time. Bits are first set for each pressed input, then
                // the whole byte is inverted, so pressed inputs read as 0.
                case KEYBOARD_LATCH: {
					// With the controller fix, writing 0 leaves the previous latch untouched.
					if (val == 0 && device.controller.fix) {
						break;
					}
                        // Port 1 is checked first when bit 2 of the value is clear; port 2 is
                        // considered only if port 1 was not selected. Joystick up, down, left and
                        // right map to bits 0 to 3, and fire maps to bit 6 on port 1 or bit 7 on
                        // port 2.
                        keyboardLatch = 0x00;
                        if (!BitLogic.IsSet(0x04, val) && device.controller.type == Controller.Type.JOYSTICK && !disablePort1) {
                            if (device.controller.player[0].up) {
                                keyboardLatch |= 0x01;
                            }
                            if (device.controller.player[0].down) {
                                keyboardLatch |= 0x02;
                            }
                            if (device.controller.player[0].left) {
                                keyboardLatch |= 0x04;
                            }
                            if (device.controller.player[0].right) {
                                keyboardLatch |= 0x08;
                            }
                            if (device.controller.player[0].button1) {
                                keyboardLatch |= 0x40;
                            }

                            // Keyboard bits are merged into a joystick reading only when the
                            // written value equals the inverse of the device's active keyboard
                            // columns mask.
                            if (val == (((Commodore_Plus4)device).activeKeyboardColumns ^ 0xff)) {
                                // For each row bit set in the active columns mask, a key held at
                                // (column, row) sets bit "column" in the latch. For example, a
                                // held key at column 3 sets 0x08 before inversion.
                                for (int column = 0; column < 8; column++) {
                                    for (int row = 0; row < 8; row++) {
                                        int tmp2 = 0x01 << row;
                                        if ((((Commodore_Plus4)device).activeKeyboardColumns & tmp2) == tmp2) {
                                            if (((Commodore_Plus4)device).IsKeyDown(column, row)) {
                                                keyboardLatch |= (byte)(0x01 << column);
                                            }
                                        }
                                    }
                                }
                            }
                        } else if (!BitLogic.IsSet(0x02, val) && device.controller.type == Controller.Type.JOYSTICK && !disablePort2) {
                            // Same mapping as port 1, except that the fire button sets bit 7
                            // instead of bit 6.
                            if (device.controller.player[1].up) {
                                keyboardLatch |= 0x01;
                            }
                            if (device.controller.player[1].down) {
                                keyboardLatch |= 0x02;
                            }
                            if (device.controller.player[1].left) {
                                keyboardLatch |= 0x04;
                            }
                            if (device.controller.player[1].right) {
                                keyboardLatch |= 0x08;
                            }
                            if (device.controller.player[1].button1) {
                                keyboardLatch |= 0x80;
                            }

                            if (val == (((Commodore_Plus4)device).activeKeyboardColumns ^ 0xff)) {
                                for (int column = 0; column < 8; column++) {
                                    for (int row = 0; row < 8; row++) {
                                        int tmp2 = 0x01 << row;
                                        if ((((Commodore_Plus4)device).activeKeyboardColumns & tmp2) == tmp2) {
                                            if (((Commodore_Plus4)device).IsKeyDown(column, row)) {
                                                keyboardLatch |= (byte)(0x01 << column);
                                            }
                                        }
                                    }
                                }
                            }
                        } else {
                            // With no joystick port selected, only the keyboard matrix is scanned,
                            // with no extra condition on the written value.
                            for (int column = 0; column < 8; column++) {
                                for (int row = 0; row < 8; row++) {
                                    int tmp2 = 0x01 << row;
                                    if ((((Commodore_Plus4)device).activeKeyboardColumns & tmp2) == tmp2) {
                                        if (((Commodore_Plus4)device).IsKeyDown(column, row)) {
                                            keyboardLatch |= (byte)(0x01 << column);
                                        }
									}
                                }
                            }
                        }
                        // Example: port 1 up plus fire gives 0x41, which is stored as 0xBE.
                        keyboardLatch ^= 0xff;
                        break;
                    }

                // By default a write acknowledges, so 1 bits clear the matching pending sources.
                // With interruptStatusFix the byte simply replaces the status.
                case INTERRUPT_STATUS: {
                        if (interruptStatusFix) {
                            interruptStatus = val;
                        } else {
                            AcknowledgeInterrupts(val);
                        }
                        break;
                    }
                case INTERRUPT_CONTROL: {
                        interruptControl = val;
                        interruptLine = (val & 0x01) << 8 | interruptLine & 0xff;
                        break;
                    }
                case RASTER_IRQ_LINE: {
                        // Replaces the low 8 bits and keeps bit 8 from the control register.
                        interruptLine = interruptLine & 0x100 | val;
                        break;
                    }
                case CURSOR_POS_HIGH: {
                        // Only two bits are kept, which caps the cursor index at 1023. For
                        // example, high 0x03 with low 0xE7 gives 999, which the status panel shows
                        // as row 24, column 39.
                        cursorPosition = (ushort)(((val & 0x03) << 8) | cursorPosition & 0xff);
                        break;
                    }
                case CURSOR_POS_LOW: {
                        cursorPosition = (ushort)((cursorPosition & 0x300) | val);
                        break;
                    }
                case SOUND_1_LOW: {
                        // Channel 0 is updated on each low or high byte write, so a two-byte
                        // change briefly plays the mixed value.
                        frequencyChannel1 = (ushort)((frequencyChannel1 & 0xff00) | val);
						// With lowFrqFix, register values 1022 and 1023 silence the frequency by
						// sending 0 Hz.
						if (lowFrqFix && frequencyChannel1 >= 1022) {
							sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, 0f);
							break;
						}
						tmp = frequencyChannel1;
                        // Values 1022 and 1023 would otherwise make the divisor very small, so
                        // they are replaced by FREQUENCY_FIX entries 9 and 10 before dividing.
                        if (tmp > 1021) {
                            tmp = FREQUENCY_FIX[tmp - 1013];
                        }
                        // Tone frequency is base / (1024 - value). On PAL, 0 gives 223680 / 1024,
                        // about 218 Hz, and 1000 gives 223680 / 24 = 9320 Hz.
                        sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (pal ? SOUND_BASE_FREQUENCY_PAL : SOUND_BASE_FREQUENCY_NTSC) / (float)(1024 - tmp));

                        break;
                    }
                case SOUND_2_LOW: {
                        frequencyChannel2 = (ushort)((frequencyChannel2 & 0xff00) | val);
						if (lowFrqFix && frequencyChannel2 >= 1022) {
							sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, 0f);
							break;
						}
						tmp = frequencyChannel2;
                        if (tmp > 1021) {
                            tmp = FREQUENCY_FIX[tmp - 1013];
                        }
                        sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (pal ? SOUND_BASE_FREQUENCY_PAL : SOUND_BASE_FREQUENCY_NTSC) / (float)(1024 - tmp));

                        break;
                    }

                case SOUND_CONTROL: {
                        // Bits 0 to 3 are volume, bit 4 enables channel 0, bit 5 selects the
                        // square wave on channel 1, bit 6 the noise wave, and bit 7 the
                        // volume-only pattern.
                        soundControl = val;
                        volumeControlled = BitLogic.IsSet(0x80, val);


                        // Both channels share one volume nibble, capped at 8 and scaled to 0 to 1.
                        // For example, 0x37 gives 7 / 8 = 0.875 on both channels.
                        int sound1 = ((val & 0x0f));
                        int sound2 = ((val & 0x0f));

                        if (sound1 > 8) {
                            sound1 = 8;
                        }
                        if (sound2 > 8) {
                            sound2 = 8;
                        }

                        // Channel 0 goes silent when bit 4 is clear. Channel 1 is silent only when
                        // bits 5 and 6 are both clear, and when both are set the square wave wins.
                        if (!BitLogic.IsSet(0x10, val)) {
                            sound1 = 0;
                        }
                        if (!BitLogic.IsSet(0x20, val) && !BitLogic.IsSet(0x40, val)) {
                            sound2 = 0;
                        } else if (BitLogic.IsSet(0x20, val)) {
                            sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PURETONE_PATTERN);
                        } else {
                            sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
                        }

						// Bit 7 overrides both channels with the single-step pattern. Otherwise
						// only channel 0 is put back on the square wave, because channel 1's
						// pattern was already set above.
						if (BitLogic.IsSet(0x80, val)) {
							sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, VOLUME_PATTERN);
							sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, VOLUME_PATTERN);
						} else {
							sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PURETONE_PATTERN);
						}


						// Volumes are sent on every control write, even if only a pattern bit
						// changed.
						sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, sound1 / 8f);
						sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, sound2 / 8f);
						break;
                    }
                case SOUND_2_HIGH: {
                        // Only bits 0 and 1 of the written byte reach the frequency. The rest of
                        // the byte is ignored for channel 1.
                        frequencyChannel2 = (ushort)(((val & 0x03) << 8) | frequencyChannel2 & 0xff);
						if (lowFrqFix && frequencyChannel2 >= 1022) {
							sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, 0f);
							break;
						}
						tmp = frequencyChannel2;
                        if (tmp > 1021) {
                            tmp = FREQUENCY_FIX[tmp - 1013];
                        }
                        sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (pal ? SOUND_BASE_FREQUENCY_PAL : SOUND_BASE_FREQUENCY_NTSC) / (float)(1024 - tmp));

                        break;
                    }
                case SOUND_1_HIGH: {
                        // Same frequency handling as SOUND_1_LOW, but this register also carries
                        // the ROM flag and bitmap base in its upper bits.
                        frequencyChannel1 = (ushort)(((val & 0x03) << 8) | frequencyChannel1 & 0xff);
						if (lowFrqFix && frequencyChannel1 >= 1022) {
							sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, 0f);
							break;
						}
						tmp = frequencyChannel1;
                        if (tmp > 1021) {
                            tmp = FREQUENCY_FIX[tmp - 1013];
                        }
                        sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (pal ? SOUND_BASE_FREQUENCY_PAL : SOUND_BASE_FREQUENCY_NTSC) / (float)(1024 - tmp));

                        // Bit 2 selects ROM glyphs. Bits 3 to 5 are moved to address bits 13 to 15
                        // for the bitmap base.
                        characterSetInROM = BitLogic.IsSet(0x04, val);
                        bitmapPlane = (ushort)((val & 0x38) << 10);

                        break;
                    }
                case CHAR_GENERATOR: {
                        // Bits 2 to 7 become the top of the character set address; bit 0 is not
                        // stored.
                        singleClockMode = BitLogic.IsSet(0x02, val);
                        characterSetAddress = (ushort)((val & 0xfc) << 8);
                        break;
                    }

                case VIDEO_RAM: {
                        // Staged under modeSwitchFix. Draw_ScanLine treats a staged 0 as "nothing
                        // pending", so a staged base of 0 is not applied.
                        if (modeSwitchFix) {
                            videoRAM_ = (ushort)((val & 0xf8) << 8);
                        } else {
                            videoRAM = (ushort)((val & 0xf8) << 8);
                        }
                        break;
                    }

                case BACKGROUND_COLOR: {
                        // Colour writes drop bit 7 so that every stored index fits the 128-entry
                        // palette.
                        backgroundColor = (byte)(val & 0x7f);
                        break;
                    }
                case COLOR_REGISTER_1: {
                        backgroundColor1 = (byte)(val & 0x7f);
                        break;
                    }
                case COLOR_REGISTER_2: {
                        backgroundColor2 = (byte)(val & 0x7f);
                        break;
                    }
                case COLOR_REGISTER_3: {
                        backgroundColor3 = (byte)(val & 0x7f);
                        break;
                    }
                case BORDER_COLOR: {
                        borderColor = (byte)(val & 0x7f);
                        break;
                    }


                case RASTER_LINE_2: {
                        if (lineWriteFix) {
                            lineWriteDiff = val - activeLine;
                        } else {
                            System.Console.WriteLine("Write to register $" + (location - memoryLocation).ToString("X2"));
                        }
                        break;
                    }

                    
                // Remaining offsets, such as the cursor or scan registers, only log the write.
                default: {
                        System.Console.WriteLine("Write to register $" + (location - memoryLocation).ToString("X2"));
                        break;
                    }
            }
        }
		#endregion
		

		#region Interrupts
        /// <summary>
        /// Marks a source as fired. The summary bit and the CPU request follow only if the same bit
        /// is enabled in interruptControl.
        /// </summary>
        public void PendInterrupt(byte val) {
            interruptStatus |= val;
            if (BitLogic.IsSet(val, interruptControl)) {
                interruptStatus |= 0x80;
                pendInterrupt = true;
            }
        }
        /// <summary>
        /// Clears flagged sources whose enable bit is now off, checking bits 0 to 6. Then it drops
        /// the summary bit and the pending request if bit 7 was the only bit left.
        /// </summary>
        public void UnPendInterrupts() {
            // Bits are removed with subtraction, which matches clearing only because each bit is
            // tested as set first.
            for (int i = 0; i < 7; i++) {
                if (!BitLogic.IsSet((byte)(0x01 << i), interruptControl) && BitLogic.IsSet((byte)(0x01 << i), interruptStatus)) {
                    interruptStatus -= (byte)(0x01 << i);
                }
            }

            // The summary bit stays while any source bit remains. For example, 0x88 stays pending,
            // while 0x80 becomes 0.
            if ((interruptStatus & 0x7f) == 0x00 && interruptStatus == 0x80) {
                interruptStatus -= 0x80;
                pendInterrupt = false;
            }
        }
        /// <summary>
        /// Clears each source bit that is 1 in val and currently set. For example, status 0x82
        /// acknowledged with 0x02 becomes 0x80 and then 0, which also clears pendInterrupt.
        /// </summary>
        public void AcknowledgeInterrupts(byte val) {
            for (int i = 0; i < 7; i++) {
                if (BitLogic.IsSet((byte)(0x01 << i), val) && BitLogic.IsSet((byte)(0x01 << i), interruptStatus)) {
                    interruptStatus -= (byte)(0x01 << i);
                }
            }
            // Same final check as UnPendInterrupts: the CPU request is dropped only when no source
            // bit is left.
            if ((interruptStatus & 0x7f) == 0x00 && interruptStatus == 0x80) {
                interruptStatus -= 0x80;
                pendInterrupt = false;
            }
        }
		#endregion
		

		/// <summary>
		/// Has no body; per-cycle work happens in Run.
		/// </summary>
		public void Update() {
            
		}
		
		#region run()
        /// <summary>
        /// Advances the chip by the given CPU cycles and returns the number of cycles taken from
        /// the CPU by a line drawn in this call, or 0 if none was drawn. It must be called often
        /// enough that a single call does not cross more than one line boundary, since each check
        /// below handles one wrap.
        /// </summary>
        public int Run(int cycles) {
			int ret = 0;

            // While stopped, timers, cycle counters and pending draws are frozen. The line and
            // frame checks below still run but find nothing new.
            if (!stopped) {
                systemCycle += cycles;
                // One timer tick per 16 cycles on NTSC or 20 on PAL. For example, 50 cycles on PAL
                // give two ticks and leave 10 for the next call.
                while (systemCycle >= (pal ? PAL_SYSTEM_CYCLES : NTSC_SYSTEM_CYCLES)) {
                    systemCycle -= pal ? PAL_SYSTEM_CYCLES : NTSC_SYSTEM_CYCLES;

                    // Counter 1 reloads from its start value when it reaches 0.
                    counter1_Value--;
                    if (counter1_Value == 0) {
                        counter1_Value = counter1_StartValue;

                        PendInterrupt(COUNTER1_INTERRUPT);
                    }

                    // Counters 2 and 3 restart at 0xFFFF when they reach 0.
                    counter2_Value--;
                    if (counter2_Value == 0) {
                        counter2_Value = 0xffff;

                        PendInterrupt(COUNTER2_INTERRUPT);
                    }

                    counter3_Value--;
                    if (counter3_Value == 0) {
                        counter3_Value = 0xffff;

                        PendInterrupt(COUNTER3_INTERRUPT);
                    }

                }
                

                // Both counters move together. The line counter wraps below; the frame counter
                // wraps further down.
                frameCycle += cycles;
                lineCycle += cycles;
                


                // The draw scheduled at the last line start runs once its delay has elapsed. For
                // example, on PAL the default delay is 1140 / 4 = 285 cycles into the line.
                if (drawCycle > 0) {
                    drawCycle -= cycles;
                    if (drawCycle <= 0) {
                        drawCycle = 0;
                        ret = Draw_ScanLine(drawLine);
						// Any drawn line costs the CPU a fixed 57 cycles, or stolenCyclesFix when
						// set, whatever count Draw_ScanLine returned.
						if (ret > 0) {
							ret = (stolenCyclesFix != -1 ? stolenCyclesFix : 57);
						}
                    }
                }

            }


            // End of line: lineCycle keeps the overshoot, so timing does not drift.
            if (lineCycle >= (pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES)) {
                lineCycle -= (pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES);

				// The line that just ended decides whether a draw is scheduled for the next line
				// period.
				if (activeLine >= VERTICAL_VISIBLE_START && activeLine <= VERTICAL_VISIBLE_END) {

					// At the first visible line the frame begins. The display is rebuilt if the
					// row count changed its height; otherwise, with speedBoost, nine of every ten
					// frames are skipped by frame counter modulo 10.
					if (activeLine == VERTICAL_VISIBLE_START) {
						

						int width = 320;
						int height = (force24Rows ? 24 : verticalRowSize) * 8;

                        // A new Display also replaces the device's reference, so callers must not
                        // hold on to an old display across frames.
                        if (display.width != width || display.height != height) {
							display = new Display(width, height, palette, SCREEN_ASPECT_RATIO, false);

                            device.display = display;

                            skippedFrame = false;

						} else {
                            if (((Commodore_Plus4)device).speedBoost && display.counter % 10 != 0) {
                                display.Skip();

                                skippedFrame = true;
                            } else {
                                // Frame reset also restarts characterPosition for the new frame.
                                display.Reset();

                                characterPosition = 0;

                                skippedFrame = false;
                            }
                        }
					}


                    // Skipped frames schedule no draws, so lines in them are never rendered and
                    // steal no cycles.
                    if (!skippedFrame) {
                        drawCycle = (drawCycleFix != -1 ? drawCycleFix : ((pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES) / 4));
                        // With delayedUpdate the drawn line is one ahead of the counted line.
                        drawLine = (delayedUpdate ? activeLine + 1 : activeLine);
                    }
				} else {
					if (delayedUpdate && activeLine == (VERTICAL_VISIBLE_START - 1) && !skippedFrame) {
						drawCycle = (drawCycleFix != -1 ? drawCycleFix : ((pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES) / 4));
						drawLine = activeLine + 1;
					}
				}
                

                // activeLine is increased before the raster compare, so interruptLine N fires at
                // the end of line N - 1.
                activeLine++;

                if (BitLogic.IsSet(RASTER_INTERRUPT, interruptControl)) {
                    // The compare includes lineWriteDiff and the optional one-line delay. Matching
                    // sets interruptedLine for register reads.
                    if (activeLine + lineWriteDiff - (delayedInterrupt ? 1 : 0) == interruptLine) {
                        PendInterrupt(RASTER_INTERRUPT);

                        interruptedLine = interruptLine;
                        
                    }
                }
            }


            if (frameCycle >= (pal ? PAL_FRAME_CYCLES : NTSC_FRAME_CYCLES)) {
                frameCycle -= (pal ? PAL_FRAME_CYCLES : NTSC_FRAME_CYCLES);

                activeLine = 0;
                lineWriteDiff = 0;

                if (BitLogic.IsSet(RASTER_INTERRUPT, interruptControl)) {
                    if (activeLine - (delayedInterrupt ? 1 : 0) == interruptLine) {
                        PendInterrupt(RASTER_INTERRUPT);

                        interruptedLine = interruptLine;

                    }
                }

                // lineCycle is set to the frame overshoot so that the first line of the new frame
                // lines up with the frame start.
                lineCycle = frameCycle;
            }

            // A pending request is handed to the CPU. By default it is retried on each call until
            // ChangeState returns true; with interruptFix it is sent once and cleared.
            if (pendInterrupt) {
				if (interruptFix) {
					device.cpu.ChangeState(4u);
					pendInterrupt = false;
				} else if (device.cpu.ChangeState(4u)) {
					pendInterrupt = false;
				}
            }


			return ret;
        }
		#endregion
		
		#region void drawLine(int scanLine)
        /// <summary>
        /// Renders one line into display.activeSurface and returns the cycles used for fetching: 0
        /// when nothing was fetched, 49 for bitmap lines, and 91 or 49 for text lines. It reads the
        /// shared register fields as they stand at draw time.
        /// </summary>
        private int Draw_ScanLine(int scanLine) {


            // Display row = scanLine - 4, and 24-row mode shifts up by another 4. For example,
            // scanLine 12 is row 8 with 25 rows and row 4 with 24 rows.
            int tmp1 = scanLine - VERTICAL_VISIBLE_START;
            if (verticalRowSize == 24) {
                tmp1 -= VERTICAL_VISIBLE_START;
            }
            // Staged mode and video base changes are applied before the range check, so they can
            // land even on lines that are not drawn.
            if (modeSwitchFix) {
                if (tmp1 % 4 == 0) {
                    if (videoRAM_ != 0) {
                        videoRAM = videoRAM_;
                        videoRAM_ = 0;
                    }
                    if (rasterMode_ != rasterMode) {
                        rasterMode = rasterMode_;
                        rasterMode_ = rasterMode;
                    }
                }
            }
            // Lines outside the surface draw nothing and steal no cycles.
            if (tmp1 < 0 || tmp1 >= display.height) {
                return 0;
            }

            // pos is the first pixel of this row in the flat surface, and surfacePos marks its
            // last pixel.
            int pos = tmp1 * display.width;
            // surfacePos is set before the border-only early return, so it also advances on blank
            // lines.
            display.surfacePos = pos + display.width - 1;

            // A blanked or stopped display fills the whole row with the border colour and costs no
            // fetch cycles.
            if (!displayActive || stopped) {
                for (int i = 0; i < display.width; i++) {
                    display.activeSurface[pos++] = display.palette[borderColor];
                }
                return 0;
            }


			// counter is the vertical scroll offset added to the row index when choosing which
			// character row and pixel line to fetch.
			int counter = 0;
            // In 24-row mode the offset is 7 minus scroll, so scroll 7 gives 0. With
            // verticalScrollFix the scroll value is used as is.
            if (verticalRowSize == 24) {
                if (verticalScrollFix) {
                    counter = verticalRasterScroll;
                } else {
                    if (verticalRasterScroll != 7) {
                        counter = 7 - verticalRasterScroll;
                    }
                }
            }
            // In 25-row mode the offset is 3 minus scroll. For example, scroll 0 shifts fetches
            // down by 3 lines, and rows whose shifted index leaves the surface show only border.
            if (verticalRowSize == 25) {
                if (verticalRasterScroll != 3) {
                    counter = 3 - verticalRasterScroll;
                    // The shifted index can become negative, for example with scroll 7 on row 0.
                    // Such rows are filled with border colour instead.
                    if (tmp1 + counter < 0 || tmp1 + counter >= display.height) {

                        for (int i = 0; i < display.width; i++) {
                            display.activeSurface[pos++] = display.palette[borderColor];
                        }
                        return 0;
                    }
                }
			}

            // 38-column mode paints 8 border pixels at each edge, and every later pixel write is
            // clipped to columns 8 to 311.
            if (horizontalColumnSize == 38) {
                for (int i = 0; i < 8; i++) {
                    display.activeSurface[pos + i] = display.palette[borderColor];
                    display.activeSurface[pos + 312 + i] = display.palette[borderColor];
                }
            }

            // Palette colours for background 0 to 3 are taken once per line.
            Color col0 = display.palette[backgroundColor & 0x7f];
            Color col1 = display.palette[backgroundColor1 & 0x7f];
            Color col2 = display.palette[backgroundColor2 & 0x7f];
            Color col3 = display.palette[backgroundColor3 & 0x7f];


            Color mcCol1, mcCol2;


            // Bitmap mode reads per-cell colours from video RAM and pixel bits from the bitmap
            // plane.
            if (rasterMode) {
                ushort dimension_cols = videoRAM;
                ushort bitmap_base = bitmapPlane;

                // x is the character row and x2 the pixel line within it. Both include the
                // vertical scroll offset.
                int x = (tmp1 + counter) / 8;
                int x2 = (tmp1 + counter) % 8;


                // characterPosition then points at the start of the next character row.
                characterPosition = (x + 1) * 40;


                // Indices wrap at 1024 within each 1 KB area. For the last row, 24 * 40 + 39 =
                // 999.
                for (int i = 0; i < 40; i++) {
                    int t = ((Commodore_Plus4)device).RAM_Read((uint)((dimension_cols + 0x0400) + ((((x * 40) + i) & 1023))));
                    int colorRam = ((Commodore_Plus4)device).RAM_Read((uint)(dimension_cols + (((x * 40) + i) & 1023)));

                    // Two colours per cell, built from nibbles of the two bytes. For example, t
                    // 0x52 with colour byte 0x63 gives c = 0x35 and d = 0x62.
                    int c = (t >> 4) | ((colorRam & 0x07) << 4);
                    int d = (t & 0x0f) | (colorRam & 0x70);
            

                    mcCol1 = display.palette[c & 127];
                    mcCol2 = display.palette[d & 127];

                    // l is the left pixel of the cell, shifted right by the horizontal scroll.
                    // Pixels pushed past the right edge are clipped.
                    int l = i * 8 + horizontalRasterScroll;

                    // Bitmap bytes are laid out per cell, 8 bytes each and 320 bytes per character
                    // row, with x2 selecting the line inside the cell.
                    uint tmp = (uint)(bitmap_base + (x * 320 + i * 8 + x2));
                    int x3 = ((Commodore_Plus4)device).RAM_Read(tmp);

                    // MULTICOLOR

                    if (multicolorMode) {
                        // Multicolour mode uses two bits per double-width pixel, highest pair
                        // first: 0 is the background, 1 is colour c, 2 is colour d and 3 is
                        // background colour 1.
                        for (int p = 0; p < 8; p += 2) {
                            // Example: byte 0xB4, binary 10 11 01 00, gives the pairs 2, 3, 1, 0.
                            int colorN = ((x3 >> (6 - p)) & 0x03);

                            switch (colorN) {
                                case 0: {
                                        // Each half of a double-width pixel is clipped against the
                                        // border on its own.
                                        if (l + p >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p] = col0;
                                            }
                                        }
                                        if (l + p + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p + 1] = col0;
                                            }
                                        }
                                        break;
                                    }
                                case 1: {
                                        if (l + p >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p] = mcCol1;
                                            }
                                        }
                                        if (l + p + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p + 1] = mcCol1;
                                            }
                                        }
                                        break;
                                    }
                                case 2: {
                                        if (l + p >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p] = mcCol2;
                                            }
                                        }
                                        if (l + p + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p + 1] = mcCol2;
                                            }
                                        }
                                        break;
                                    }
                                case 3: {
                                        if (l + p >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p] = col1;
                                            }
                                        }
                                        if (l + p + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                            if (l + p + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                                display.activeSurface[pos + l + p + 1] = col1;
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    
                    // NORMAL
                    } else {
                        // High-resolution bitmap: each bit is one pixel, with 1 in colour c and 0
                        // in colour d.
                        for (int p = 0; p < 8; p++) {
                            if (l + p >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                if (l + p < (horizontalColumnSize == 38 ? 312 : 320)) {

									if (((x3 >> (7 - p)) & 0x01) == 0) {
										display.activeSurface[pos + l + p] = mcCol2;
									} else {
										display.activeSurface[pos + l + p] = mcCol1;
									}
								}
                            }
                        }
                    }
                }


                // Bitmap lines always report 49 cycles; Run maps any positive result to its fixed
                // steal count.
                return 49;
            }


            
            // Text mode: colour bytes come from the video RAM base and character codes from base +
            // 0x400.
            ushort dimension_cols0 = videoRAM;
            ushort dimension_cols1 = (ushort)((videoRAM + 0x0400));

            // ix0 is the character row and ix1 the glyph line within it, both shifted by the
            // vertical scroll offset.
            int ix0 = (tmp1 + counter) / 8;
            int ix1 = (tmp1 + counter) % 8;


            characterPosition = (ix0 + 1) * 40;


            // Row data is loaded only at the top line of a character row or the first display
            // line, unless bufferFix is set. The lines in between reuse the buffers, so mid-row
            // writes to screen memory appear only at the next load.
            if (ix1 == 0 || tmp1 == 0 || bufferFix) {
                for (int column = 0; column < 40; column++) {
                    charBuffer[column] = ((Commodore_Plus4)device).RAM_Read((uint)((dimension_cols1 + ((((ix0 * 40) + column) & 1023)))));
                    colorBuffer[column] = ((Commodore_Plus4)device).RAM_Read((uint)(dimension_cols0 + ((((ix0 * 40) + column) & 1023))));
                }

				// Horizontal scroll is latched together with the row data.
				horizontalRasterScroll2 = horizontalRasterScroll;
            }


            // Draws the 40 cells; every pixel is clipped to the active column window.
            for (int column = 0; column < 40; column++) {
                int character = charBuffer[column];
                int originalCharacter = character;
                int color = colorBuffer[column];
                
                // The cursor cell blinks: it is inverted in the first 16 of every 32 frames,
                // unless hideCursor names this exact position.
                bool cursorStrobe = ((hideCursor == -1 || cursorPosition != hideCursor) && cursorPosition == ((ix0 * 40) + column & 1023) && ((display.counter & 0x1f) < NTSC_SYSTEM_CYCLES));
                // Colours with bit 7 set blink on the same 32-frame cycle; during the on half the
                // cell shows only background.
                bool flashing = color > 127 && (display.counter & 0x1f) < NTSC_SYSTEM_CYCLES;

                if (noBlink) {
                    flashing = false;
                }


                // In inverse mode, codes 128 to 255 reuse glyphs 0 to 127 drawn inverted through
                // the cursor strobe flag.
                if (inverseMode) {
                    if (character > 127) {
                        cursorStrobe = true;
                        character &= 0x7f;
                    }
                }


                // Per-cell multicolour needs both the global flag and bit 3 of the cell colour.
                bool multicolor = ((color & 0x08) != 0) && multicolorMode;


                // The glyph address is the character base plus code * 8. Extended colour mode
                // keeps only 6 code bits, and with inverse mode off bit 10 of the base is cleared.
                // For example, base 0xD000 and code 0x41 give 0xD208 in normal mode.
                int tmp3 = (characterSetAddress & (inverseMode ? 0xffff : 0xfbff)) + (extendedColorMode ? (character & 0x3f) * 8 : (character * 8));

                // Left pixel of the cell after the latched horizontal scroll.
                int x = column * 8 + horizontalRasterScroll2;


                // ROM glyphs use the full address. RAM glyphs wrap at 16 KB on a 16K machine, and
                // ix1 selects the glyph line.
                int t = (characterSetInROM ? ((Commodore_Plus4)device).ROM_Read((uint)(tmp3 + ix1)) : ((Commodore_Plus4)device).RAM_Read((uint)((tmp3 & (((Commodore_Plus4)device).is16K ? 0x3fff : 0xffff)) + ix1)));

                // Multicolour cells use two bits per double pixel: 0 is the background, 1 and 2
                // are background colours 1 and 2, and 3 is the cell colour with bits 3 and 7
                // masked off.
                if (multicolor) {
                    // Masking with 0x77 drops the multicolour select bit 3 and the blink bit 7
                    // from the palette index.
                    Color charColor = display.palette[color & 0x77];

                    for (int i = 0; i < 8; i += 2) {
                        // Pairs are taken from the highest bits first, as in bitmap multicolour.
                        int n = (t >> (6 - i)) & 0x03;
                        switch (n) {
                            case 0: {
                                    if (x + i >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i] = col0;
                                        }
                                    }
                                    if (x + i + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i + 1] = col0;
                                        }
                                    }
                                    break;
                                }
                            case 1: {
                                    if (x + i >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i] = col1;
                                        }
                                    }
                                    if (x + i + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i + 1] = col1;
                                        }
                                    }
                                    break;
                                }
                            case 2: {
                                    if (x + i >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i] = col2;
                                        }
                                    }
                                    if (x + i + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i + 1] = col2;
                                        }
                                    }
                                    break;
                                }
                            case 3: {
                                    if (x + i >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i] = charColor;
                                        }
                                    }
                                    if (x + i + 1 >= (horizontalColumnSize == 38 ? 8 : 0)) {
                                        if (x + i + 1 < (horizontalColumnSize == 38 ? 312 : 320)) {
                                            display.activeSurface[pos + x + i + 1] = charColor;
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                } else {
                    // Single-colour cells: a set glyph bit draws the cell colour and a clear bit
                    // draws a background.
                    Color charColor = display.palette[color & 0x7f];
                    for (int i = 0; i < 8; i++) {
                        if (x + i >= (horizontalColumnSize == 38 ? 8 : 0)) {
                            if (x + i < (horizontalColumnSize == 38 ? 312 : 320)) {
								// In extended colour mode, codes above 0x40 choose their
								// background from the top two code bits: for example, 0x85 gives
								// 2, which is background colour 2.
								if (extendedColorMode && originalCharacter > 0x40) {
									if (((t >> (7 - i)) & 0x01) == 0) {
										// originalCharacter is used here because character has
										// been masked in inverse mode, and the top bits must come
										// from the unmasked code.
										switch (originalCharacter >> 6) {
											case 0: {
													display.activeSurface[pos + x + i] = col0;
													break;
												}
											case 1: {
													display.activeSurface[pos + x + i] = col1;
													break;
												}
											case 2: {
													display.activeSurface[pos + x + i] = col2;
													break;
												}
											case 3: {
													display.activeSurface[pos + x + i] = col3;
													break;
												}
										}
									} else {
										display.activeSurface[pos + x + i] = charColor;
									}
								} else {
									// Foreground is drawn where the glyph bit equals 1, or 0 when
									// the cursor or an inverse code strobes. Blinking hides the
									// foreground except in extended colour mode.
									if (!flashing || extendedColorMode) {
										if (((t >> (7 - i)) & 0x01) == (cursorStrobe ? 0 : 1)) {
											display.activeSurface[pos + x + i] = charColor;
											continue;
										}
									}
									// Every pixel that is not foreground falls through to
									// background 0.
									display.activeSurface[pos + x + i] = col0;
								}
							}
                        }
                    }
                }
            }

            // The top line of each character row, where the row data was fetched, reports 91
            // cycles; the other lines report 49.
            return (ix1 == 0 ? 91 : 49);
        }
		#endregion
		
		#region Snapshot
		/// <summary>
		/// Writes state in a fixed order that SetSnapshot must read back with matching types. The
		/// optional fields at the end depend on fix flags that both sides take from the same XML
		/// configuration.
		/// </summary>
		public bool GetSnapshot(Snapshot snapshot) {
            snapshot.Write(skippedFrame);

            snapshot.Write(frameCycle);
            snapshot.Write(lineCycle);
            snapshot.Write(activeLine);

            snapshot.Write(drawCycle);
            snapshot.Write(drawLine);

            snapshot.Write(systemCycle);

            snapshot.Write(characterPosition);

            snapshot.Write(counter1_StartValue);
            snapshot.Write(counter1_Value);
            snapshot.Write(counter2_StartValue);
            snapshot.Write(counter2_Value);
            snapshot.Write(counter3_StartValue);
            snapshot.Write(counter3_Value);

            
            snapshot.Write(pendInterrupt);
            snapshot.Write(interruptLine);
            snapshot.Write(interruptedLine);
            
            snapshot.Write(interruptStatus);
            snapshot.Write(interruptControl);


            snapshot.Write(screenControl1);
            snapshot.Write(screenControl2);

            snapshot.Write(stopped);
            snapshot.Write(ntsc);

            snapshot.Write(displayActive);
            snapshot.Write(rasterMode);

            snapshot.Write(singleClockMode);

            snapshot.Write(verticalRowSize);
            snapshot.Write(horizontalColumnSize);

            snapshot.Write(verticalRasterScroll);
            snapshot.Write(horizontalRasterScroll);

            snapshot.Write(extendedColorMode);
            snapshot.Write(multicolorMode);
            
            snapshot.Write(inverseMode);

            snapshot.Write(characterSetInROM);
            snapshot.Write(characterSetAddress);

            snapshot.Write(bitmapPlane);
            snapshot.Write(videoRAM);



            snapshot.Write(borderColor);
            
            snapshot.Write(backgroundColor);
            snapshot.Write(backgroundColor1);
            snapshot.Write(backgroundColor2);
            snapshot.Write(backgroundColor3);

            snapshot.Write(cursorPosition);


            snapshot.Write(frequencyChannel1);
            snapshot.Write(frequencyChannel2);
            
            snapshot.Write(soundControl);


            snapshot.Write(keyboardLatch);


            // Staged and offset fields are saved only when their fix is active, so a snapshot can
            // be restored only with the same flags set.
            if (lineWriteFix) {
                snapshot.Write(lineWriteDiff);
            }
            if (modeSwitchFix) {
                snapshot.Write(rasterMode_);
                snapshot.Write(videoRAM_);
            }

			return true;
		}

        /// <summary>
        /// Reads fields in exactly the order and types GetSnapshot wrote them. It does not rebuild
        /// the display or resend sound events, so those follow the next register writes.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot) {
            skippedFrame = snapshot.ReadBoolean();

            frameCycle = snapshot.ReadInt();
            lineCycle = snapshot.ReadInt();
            activeLine = snapshot.ReadInt();

            drawCycle = snapshot.ReadInt();
            drawLine = snapshot.ReadInt();

            systemCycle = snapshot.ReadInt();


            characterPosition = snapshot.ReadInt();

            counter1_StartValue = snapshot.ReadUShort();
            counter1_Value = snapshot.ReadUShort();
            counter2_StartValue = snapshot.ReadUShort();
            counter2_Value = snapshot.ReadUShort();
            counter3_StartValue = snapshot.ReadUShort();
            counter3_Value = snapshot.ReadUShort();


            
            pendInterrupt = snapshot.ReadBoolean();
            interruptLine = snapshot.ReadInt();
            interruptedLine = snapshot.ReadInt();

            interruptStatus = snapshot.ReadByte();
            interruptControl = snapshot.ReadByte();


            screenControl1 = snapshot.ReadByte();
            screenControl2 = snapshot.ReadByte();

            stopped = snapshot.ReadBoolean();
            ntsc = snapshot.ReadBoolean();

            displayActive = snapshot.ReadBoolean();
            rasterMode = snapshot.ReadBoolean();

            singleClockMode = snapshot.ReadBoolean();

            verticalRowSize = snapshot.ReadInt();
            horizontalColumnSize = snapshot.ReadInt();

            verticalRasterScroll = snapshot.ReadInt();
            horizontalRasterScroll = snapshot.ReadInt();

            extendedColorMode = snapshot.ReadBoolean();
            multicolorMode = snapshot.ReadBoolean();

            inverseMode = snapshot.ReadBoolean();

            characterSetInROM = snapshot.ReadBoolean();
            characterSetAddress = snapshot.ReadUShort();

            bitmapPlane = snapshot.ReadUShort();
            videoRAM = snapshot.ReadUShort();


           
            borderColor = snapshot.ReadByte();

            backgroundColor = snapshot.ReadByte();
            backgroundColor1 = snapshot.ReadByte();
            backgroundColor2 = snapshot.ReadByte();
            backgroundColor3 = snapshot.ReadByte();

            cursorPosition = snapshot.ReadUShort();



            frequencyChannel1 = snapshot.ReadUShort();
            frequencyChannel2 = snapshot.ReadUShort();
            
            soundControl = snapshot.ReadByte();


            keyboardLatch = snapshot.ReadByte();


            // Flag-dependent fields are read only when the same fix is on, mirroring GetSnapshot.
            if (lineWriteFix) {
                lineWriteDiff = snapshot.ReadInt();
            }
            if (modeSwitchFix) {
                rasterMode_ = snapshot.ReadBoolean();
                videoRAM_ = snapshot.ReadUShort();
            }

            return true;
        }
		#endregion

        #region status
        /// <summary>
        /// Fills a preallocated list of rows with labels and values. Status is true when a value
        /// differs from checkState, or false when checkState is null. The list must already hold
        /// enough entries for every index written.
        /// </summary>
        public bool GetVideoStatus(List<DataValue> dataBlock, TED checkState) {
            int k = 0;

            
            // Rows whose Data is set to null separate groups.
            dataBlock[k].Data = "Stopped";
            dataBlock[k].Value = (stopped == true ? "Yes" : "No");
            // Every comparison is guarded by a null check, so a null checkState marks no row as
            // changed.
            dataBlock[k].Status = checkState != null && stopped != checkState.stopped;

            dataBlock[++k].Data = null;

            dataBlock[++k].Data = "Harware";
            dataBlock[k].Value = (pal == true ? "PAL" : "NTSC");
            dataBlock[k].Status = false;

            dataBlock[++k].Data = "Software";
            dataBlock[k].Value = (ntsc == true ? "PAL" : "NTSC");
            dataBlock[k].Status = checkState != null && ntsc != checkState.ntsc;

            dataBlock[++k].Data = null;


            dataBlock[++k].Data = "Frame";
            dataBlock[k].Value = display.counter.ToString();
            dataBlock[k].Status = checkState != null && display.counter != checkState.display.counter;

            dataBlock[++k].Data = "Line";
            dataBlock[k].Value = activeLine.ToString() + "/" + (pal ? "312" : "262");
            dataBlock[k].Status = checkState != null && activeLine != checkState.activeLine;

            dataBlock[++k].Data = "Line cycle";
            dataBlock[k].Value = lineCycle.ToString() + "/" + (pal ? PAL_LINE_CYCLES : NTSC_LINE_CYCLES).ToString();
            dataBlock[k].Status = checkState != null && activeLine != checkState.activeLine;

            // Refreshes the horizontal scan register in memory through Memory_Reading, then reads
            // it by absolute address. This only matches when memoryLocation puts register 0x1E at
            // 0xFF1E.
            Memory_Reading(0xFF1E);
            dataBlock[++k].Data = "Horizontal scan";
            dataBlock[k].Value = memory.ReadByte(0xFF1E).ToString() + " $" + memory.ReadByte(0xFF1E).ToString("X2");
            dataBlock[k].Status = checkState != null && memory.ReadByte(0xFF1E) != checkState.memory.ReadByte(0xFF1E);

            dataBlock[++k].Data = "Raster IRQ - " + (BitLogic.IsSet(RASTER_INTERRUPT, interruptControl) ? "On" : "Off");
            dataBlock[k].Value = interruptLine.ToString();
            dataBlock[k].Status = checkState != null && interruptLine != checkState.interruptLine;

            dataBlock[++k].Data = "Single clock";
            dataBlock[k].Value = (singleClockMode == true ? "Yes" : "No");
            dataBlock[k].Status = checkState != null && singleClockMode != checkState.singleClockMode;

            // The line fix row appears only when lineWriteFix is on, which shifts the indices of
            // all later rows by one.
            if (lineWriteFix) {
                dataBlock[++k].Data = "Line fix";
                dataBlock[k].Value = lineWriteDiff.ToString();
                dataBlock[k].Status = checkState != null && lineWriteDiff != checkState.lineWriteDiff;
            }

            dataBlock[++k].Data = null;

            dataBlock[++k].Data = "Display";
            dataBlock[k].Value = (displayActive == true ? "On" : "Off");
            dataBlock[k].Status = checkState != null && displayActive != checkState.displayActive;

            dataBlock[++k].Data = "Mode";
            dataBlock[k].Value = (rasterMode == true ? "Raster" : "Text");
            dataBlock[k].Status = checkState != null && rasterMode != checkState.rasterMode;

            dataBlock[++k].Data = "Size";
            dataBlock[k].Value = verticalRowSize.ToString() + "," + horizontalColumnSize.ToString();
            dataBlock[k].Status = checkState != null && (verticalRowSize != checkState.verticalRowSize || horizontalColumnSize != checkState.horizontalColumnSize);

            dataBlock[++k].Data = "Scroll";
            dataBlock[k].Value = verticalRasterScroll.ToString() + "," + horizontalRasterScroll.ToString();
            dataBlock[k].Status = checkState != null && (verticalRasterScroll != checkState.verticalRasterScroll || horizontalRasterScroll != checkState.horizontalRasterScroll);

            dataBlock[++k].Data = "Cursor";
            dataBlock[k].Value = (cursorPosition / 40).ToString() + "," + (cursorPosition % 40).ToString();
            dataBlock[k].Status = checkState != null && cursorPosition != checkState.cursorPosition;

            dataBlock[++k].Data = "Extended mode";
            dataBlock[k].Value = (extendedColorMode == true ? "On" : "Off");
            dataBlock[k].Status = checkState != null && extendedColorMode != checkState.extendedColorMode;

            dataBlock[++k].Data = "Multicolor mode";
            dataBlock[k].Value = (multicolorMode == true ? "On" : "Off");
            dataBlock[k].Status = checkState != null && multicolorMode != checkState.multicolorMode;

            dataBlock[++k].Data = "Inverse mode";
            dataBlock[k].Value = (inverseMode == true ? "On" : "Off");
            dataBlock[k].Status = checkState != null && inverseMode != checkState.inverseMode;


            dataBlock[++k].Data = "Character set";
            dataBlock[k].Value = (characterSetInROM == true ? "ROM" : "RAM");
            dataBlock[k].Status = checkState != null && characterSetInROM != checkState.characterSetInROM;

            dataBlock[++k].Data = "";
            dataBlock[k].Value = "$" + characterSetAddress.ToString("X4");
            dataBlock[k].Status = checkState != null && characterSetAddress != checkState.characterSetAddress;

            dataBlock[++k].Data = "Bitmap plane";
            dataBlock[k].Value = "$" + bitmapPlane.ToString("X4");
            dataBlock[k].Status = checkState != null && bitmapPlane != checkState.bitmapPlane;

            dataBlock[++k].Data = "Video RAM";
            dataBlock[k].Value = "$" + videoRAM.ToString("X4");
            dataBlock[k].Status = checkState != null && videoRAM != checkState.videoRAM;

            dataBlock[++k].Data = null;

            dataBlock[++k].Data = "Border";
            dataBlock[k].Value = borderColor + " $" + borderColor.ToString("X2");
            dataBlock[k].Status = checkState != null && borderColor != checkState.borderColor;

            dataBlock[++k].Data = "Background";
            dataBlock[k].Value = backgroundColor.ToString() + " $" + backgroundColor.ToString("X2");
            dataBlock[k].Status = checkState != null && backgroundColor != checkState.backgroundColor;

            dataBlock[++k].Data = "Background 1";
            dataBlock[k].Value = backgroundColor1.ToString() + " $" + backgroundColor1.ToString("X2");
            dataBlock[k].Status = checkState != null && (backgroundColor1 != checkState.backgroundColor1);

            dataBlock[++k].Data = "Background 2";
            dataBlock[k].Value = backgroundColor2.ToString() + " $" + backgroundColor2.ToString("X2");
            dataBlock[k].Status = checkState != null && (backgroundColor2 != checkState.backgroundColor2);

            dataBlock[++k].Data = "Background 3";
            dataBlock[k].Value = backgroundColor3.ToString() + " $" + backgroundColor3.ToString("X2");
            dataBlock[k].Status = checkState != null && (backgroundColor3 != checkState.backgroundColor3);


            return true;
        }

        /// <summary>
        /// Lists timer values with their reload values, the per-source interrupt flag and enable
        /// state, and the sound registers. Row contents follow the same Data, Value and Status
        /// layout as GetVideoStatus.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, TED checkState) {
            int k = 0;

            dataBlock[k].Data = "Counter 1";
            dataBlock[k].Value = "";
            dataBlock[k].Status = true;

            dataBlock[++k].Data = "Value (" + counter1_StartValue.ToString() + ")";
            dataBlock[k].Value = counter1_Value.ToString();
            dataBlock[k].Status = checkState != null && counter1_Value != checkState.counter1_Value;
            
            dataBlock[++k].Data = null;

            dataBlock[k].Data = "Counter 2";
            dataBlock[k].Value = "";
            dataBlock[k].Status = true;

            dataBlock[++k].Data = "Value (" + counter2_StartValue.ToString() + ")";
            dataBlock[k].Value = counter2_Value.ToString();
            dataBlock[k].Status = checkState != null && counter2_Value != checkState.counter2_Value;


            dataBlock[++k].Data = null;

            dataBlock[k].Data = "Counter 3";
            dataBlock[k].Value = "";
            dataBlock[k].Status = true;

            dataBlock[++k].Data = "Value (" + counter3_StartValue.ToString() + ")";
            dataBlock[k].Value = counter3_Value.ToString();
            dataBlock[k].Status = checkState != null && counter3_Value != checkState.counter3_Value;

            dataBlock[++k].Data = null;


            // Each interrupt row shows Set or Clr from the status bit and IRQ or --- from the
            // enable bit; it counts as changed if either differs from checkState.
            dataBlock[++k].Data = "Interrupts";
            dataBlock[k].Value = BitLogic.IsSet(ANY_INTERRUPT, interruptStatus) ? "Set" : "Clr";
            dataBlock[k].Status = true;

            dataBlock[++k].Data = "Raster";
            dataBlock[k].Value = (BitLogic.IsSet(RASTER_INTERRUPT, interruptStatus) ? "Set" : "Clr") + "/" + (BitLogic.IsSet(RASTER_INTERRUPT, interruptControl) ? "IRQ" : "---");
            dataBlock[k].Status = checkState != null && (BitLogic.IsSet(RASTER_INTERRUPT, interruptStatus) != BitLogic.IsSet(RASTER_INTERRUPT, checkState.interruptStatus) ||
                BitLogic.IsSet(RASTER_INTERRUPT, interruptControl) != BitLogic.IsSet(RASTER_INTERRUPT, checkState.interruptControl));

            dataBlock[++k].Data = "Counter 1";
            dataBlock[k].Value = (BitLogic.IsSet(COUNTER1_INTERRUPT, interruptStatus) ? "Set" : "Clr") + "/" + (BitLogic.IsSet(COUNTER1_INTERRUPT, interruptControl) ? "IRQ" : "---");
            dataBlock[k].Status = checkState != null && (BitLogic.IsSet(COUNTER1_INTERRUPT, interruptStatus) != BitLogic.IsSet(COUNTER1_INTERRUPT, checkState.interruptStatus) ||
                BitLogic.IsSet(COUNTER1_INTERRUPT, interruptControl) != BitLogic.IsSet(COUNTER1_INTERRUPT, checkState.interruptControl));

            dataBlock[++k].Data = "Counter 2";
            dataBlock[k].Value = (BitLogic.IsSet(COUNTER2_INTERRUPT, interruptStatus) ? "Set" : "Clr") + "/" + (BitLogic.IsSet(COUNTER2_INTERRUPT, interruptControl) ? "IRQ" : "---");
            dataBlock[k].Status = checkState != null && (BitLogic.IsSet(COUNTER2_INTERRUPT, interruptStatus) != BitLogic.IsSet(COUNTER2_INTERRUPT, checkState.interruptStatus) ||
                BitLogic.IsSet(COUNTER2_INTERRUPT, interruptControl) != BitLogic.IsSet(COUNTER2_INTERRUPT, checkState.interruptControl));

            dataBlock[++k].Data = "Counter 3";
            dataBlock[k].Value = (BitLogic.IsSet(COUNTER3_INTERRUPT, interruptStatus) ? "Set" : "Clr") + "/" + (BitLogic.IsSet(COUNTER3_INTERRUPT, interruptControl) ? "IRQ" : "---");
            dataBlock[k].Status = checkState != null && (BitLogic.IsSet(COUNTER3_INTERRUPT, interruptStatus) != BitLogic.IsSet(COUNTER3_INTERRUPT, checkState.interruptStatus) ||
                BitLogic.IsSet(COUNTER3_INTERRUPT, interruptControl) != BitLogic.IsSet(COUNTER3_INTERRUPT, checkState.interruptControl));

            dataBlock[++k].Data = null;


            dataBlock[++k].Data = "Sound";
            dataBlock[k].Value = "";
            dataBlock[k].Status = true;

            dataBlock[++k].Data = "Volume";
            dataBlock[k].Value = (soundControl & 0x0f).ToString();
            dataBlock[k].Status = checkState != null && (soundControl & 0x0f) != (checkState.soundControl & 0x0f);

            dataBlock[++k].Data = "Channel 1";
            dataBlock[k].Value = BitLogic.IsSet(0x10, soundControl) ? "On" : "Off";
            dataBlock[k].Status = checkState != null && BitLogic.IsSet(0x10, soundControl) != BitLogic.IsSet(0x10, checkState.soundControl);

            dataBlock[++k].Data = "Channel 2";
            // Square takes precedence over Noise when both bits are set, matching how the
            // SOUND_CONTROL write picks the pattern.
            dataBlock[k].Value = BitLogic.IsSet(0x20, soundControl) ? "Square" : BitLogic.IsSet(0x40, soundControl) ? "Noise" : "Off";
            dataBlock[k].Status = checkState != null && (soundControl & 0x30) != (checkState.soundControl & 0x30);

            dataBlock[++k].Data = "D/A";
            dataBlock[k].Value = BitLogic.IsSet(0x40, soundControl) ? "On" : "Off";
            dataBlock[k].Status = checkState != null && BitLogic.IsSet(0x40, soundControl) != BitLogic.IsSet(0x40, checkState.soundControl);

            dataBlock[++k].Data = "Frequency 1";
            dataBlock[k].Value = "$" + frequencyChannel1.ToString("X4");
            dataBlock[k].Status = checkState != null && frequencyChannel1 != checkState.frequencyChannel1;

            dataBlock[++k].Data = "Frequency 2";
            dataBlock[k].Value = "$" + frequencyChannel2.ToString("X4");
            dataBlock[k].Status = checkState != null && frequencyChannel2 != checkState.frequencyChannel2;


			return true;
		}
        #endregion

        #region disassemble
        /// <summary>
        /// Annotates program lines whose operand address falls in this chip's register range by
        /// appending the register name to the line's comment.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode) {
            for (int i = 0; i < programCode.Count; i++) {
                ProgramLine line = programCode[i];

                // The first hex value after " $" in the instruction text is taken as the operand
                // address.
                uint tmpLoc = (uint)Text.FindHex(line.Instruction, " $");
                // Only addresses from memoryLocation up to 0x1E above it are annotated.
                if (tmpLoc >= memoryLocation && tmpLoc < memoryLocation + 0x1f) {
                    switch ((tmpLoc - memoryLocation) & 0x3f) {
                        case COUNTER_1_LOW: {
                                line.Comment += "; TED-COUNTER_1_LOW";
                                break;
                            }
                        case COUNTER_1_HIGH: {
                                line.Comment += "; TED-COUNTER_1_HIGH";
                                break;
                            }
                        case COUNTER_2_LOW: {
                                line.Comment += "; TED-COUNTER_2_LOW";
                                break;
                            }
                        case COUNTER_2_HIGH: {
                                line.Comment += "; TED-COUNTER_2_HIGH";
                                break;
                            }
                        case COUNTER_3_LOW: {
                                line.Comment += "; TED-COUNTER_3_LOW";
                                break;
                            }
                        case COUNTER_3_HIGH: {
                                line.Comment += "; TED-COUNTER_3_HIGH";
                                break;
                            }
                        case SCREEN_CONTROL_1: {
                                line.Comment += "; TED-SCREEN_CONTROL_1";
                                break;
                            }
                        case SCREEN_CONTROL_2: {
                                line.Comment += "; TED-SCREEN_CONTROL_2";
                                break;
                            }
                        case KEYBOARD_LATCH: {
                                line.Comment += "; TED-KEYBOARD_LATCH";
                                break;
                            }
                        case INTERRUPT_STATUS: {
                                line.Comment += "; TED-INTERRUPT_STATUS";
                                break;
                            }
                        case INTERRUPT_CONTROL: {
                                line.Comment += "; TED-INTERRUPT_CONTROL";
                                break;
                            }
                        case RASTER_IRQ_LINE: {
                                line.Comment += "; TED-RASTER_IRQ_LINE";
                                break;
                            }
                        case CURSOR_POS_HIGH: {
                                line.Comment += "; TED-CURSOR_POS_HIGH";
                                break;
                            }
                        case CURSOR_POS_LOW: {
                                line.Comment += "; TED-CURSOR_POS_LOW";
                                break;
                            }
                        case SOUND_1_LOW: {
                                line.Comment += "; TED-SOUND_1_LOW";
                                break;
                            }
                        case SOUND_2_LOW: {
                                line.Comment += "; TED-SOUND_2_LOW";
                                break;
                            }
                        case SOUND_1_HIGH: {
                                line.Comment += "; TED-SOUND_1_HIGH";
                                break;
                            }
                        case SOUND_CONTROL: {
                                line.Comment += "; TED-SOUND_CONTROL";
                                break;
                            }
                        case SOUND_2_HIGH: {
                                line.Comment += "; TED-SOUND_2_HIGH";
                                break;
                            }
                        case CHAR_GENERATOR: {
                                line.Comment += "; TED-CHAR_GENERATOR";
                                break;
                            }
                        case VIDEO_RAM: {
                                line.Comment += "; TED-VIDEO_RAM";
                                break;
                            }
                        case BACKGROUND_COLOR: {
                                line.Comment += "; TED-BACKGROUND_COLOR";
                                break;
                            }
                        case COLOR_REGISTER_1: {
                                line.Comment += "; TED-COLOR_REGISTER_1";
                                break;
                            }
                        case COLOR_REGISTER_2: {
                                line.Comment += "; TED-COLOR_REGISTER_2";
                                break;
                            }
                        case COLOR_REGISTER_3: {
                                line.Comment += "; TED-COLOR_REGISTER_3";
                                break;
                            }
                        case BORDER_COLOR: {
                                line.Comment += "; TED-BORDER_COLOR";
                                break;
                            }
                        case CHAR_POSITION_1: {
                                line.Comment += "; TED-CHAR_POSITION_1";
                                break;
                            }
                        case CHAR_POSITION_2: {
                                line.Comment += "; TED-CHAR_POSITION_2";
                                break;
                            }
                        case RASTER_LINE_1: {
                                line.Comment += "; TED-RASTER_LINE_1";
                                break;
                            }
                        case RASTER_LINE_2: {
                                line.Comment += "; TED-RASTER_LINE_2";
                                break;
                            }
                        case HORIZONTAL_SCAN: {
                                line.Comment += "; TED-HORIZONTAL_SCAN";
                                break;
                            }
                        case VERTICAL_ROW_FRAME_CNT: {
                                line.Comment += "; TED-VERTICAL_ROW_FRAME_CNT";
                                break;
                            }
                        default: {
                                line.Comment += "; TED-UNKNOWN_REGISTER";
                                break; 
                            }
                    }
                }
            }
        }
		#endregion
		
	}
}
