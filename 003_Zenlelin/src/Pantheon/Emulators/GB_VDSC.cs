/*
 * Emulates the Game Boy's memory-mapped registers for the LCD, sound, joypad, timer, serial port
 * and interrupts, keeping their live state in private fields rather than in memory. Memory_Reading
 * refreshes a register's memory cell from those fields, and Memory_Writing folds a newly stored
 * byte back into them; both key on the address minus memoryLocation. Run advances the frame,
 * scanline, sound, divider and timer counters by the CPU's cycle count. Along the way it renders
 * lines into the Display through Draw_ScanLine, pushes volume changes to Sound through
 * Update_Sound, and hands pending interrupts to the CPU. The constructor's XML attributes turn on
 * per-program behaviour switches read throughout, and GetSnapshot and SetSnapshot must stay in
 * step field by field.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
	/// <summary>
	/// Game Boy video display controller and sound chip
	/// </summary>
	public class GB_VDSC
    {
    	/*
		 * register offsets - https://gbdev.gg8.se/wiki/articles/Memory_Map
		 */
		public const uint INPUT_PORT                      = 0x00U;
		/// <summary>
		/// Register offsets from INPUT_PORT downward are relative to memoryLocation.
		/// Memory_Reading, Memory_Writing and Disassemble each subtract memoryLocation from an
		/// address and switch on the result, so an offset missing from a switch reaches the log
		/// line in the first two and gets no label in Disassemble.
		/// </summary>
		public const uint SERIAL_TRANSFER_DATA            = 0x01U;
		public const uint SERIAL_TRANSFER_CONTROL         = 0x02U;
		public const uint DIVIDER_REGISTER                = 0x04U;
		public const uint TIMER_COUNTER                   = 0x05U;
		public const uint TIMER_MODULO                    = 0x06U;
		public const uint TIMER_CONTROL                   = 0x07U;
		public const uint INTERRUPT_FLAG                  = 0x0FU;
		public const uint CHANNEL1_SWEEP                  = 0x10U;
		public const uint CHANNEL1_LENGTH_WAVE            = 0x11U;
		public const uint CHANNEL1_VOLUME_ENVELOPE        = 0x12U;
		public const uint CHANNEL1_FREQUENCY_LOW          = 0x13U;
		public const uint CHANNEL1_FREQUENCY_HIGH         = 0x14U;
		public const uint CHANNEL2_LENGTH_WAVE            = 0x16U;
		public const uint CHANNEL2_VOLUME_ENVELOPE        = 0x17U;
		public const uint CHANNEL2_FREQUENCY_LOW          = 0x18U;
		public const uint CHANNEL2_FREQUENCY_HIGH         = 0x19U;
		public const uint CHANNEL3_SOUND_ONOFF            = 0x1AU;
		public const uint CHANNEL3_SOUND_LENGTH           = 0x1BU;
		public const uint CHANNEL3_VOLUME                 = 0x1CU;
		public const uint CHANNEL3_FREQUENCY_LOW          = 0x1DU;
		public const uint CHANNEL3_FREQUENCY_HIGH         = 0x1EU;
		public const uint CHANNEL4_SOUND_LENGTH           = 0x20U;
		public const uint CHANNEL4_VOLUME_ENVELOPE        = 0x21U;
		public const uint CHANNEL4_FREQUENCY              = 0x22U;
		public const uint CHANNEL4_MISCELLANEOUS          = 0x23U;
		public const uint SOUND_OUTPUT_CONTROL            = 0x24U;
		public const uint SOUND_OUTPUT_SELECTION          = 0x25U;
		public const uint SOUND_ONOFF                     = 0x26U;
		/// <summary>
		/// The sixteen wave pattern offsets get no handling on read or write. Update_Sound reads
		/// channel 3 samples straight from memory, two 4-bit samples per byte, high nibble first.
		/// </summary>
		public const uint WAVE_PATTERN_RAM_0              = 0x30U;
		public const uint WAVE_PATTERN_RAM_1              = 0x31U;
		public const uint WAVE_PATTERN_RAM_2              = 0x32U;
		public const uint WAVE_PATTERN_RAM_3              = 0x33U;
		public const uint WAVE_PATTERN_RAM_4              = 0x34U;
		public const uint WAVE_PATTERN_RAM_5              = 0x35U;
		public const uint WAVE_PATTERN_RAM_6              = 0x36U;
		public const uint WAVE_PATTERN_RAM_7              = 0x37U;
		public const uint WAVE_PATTERN_RAM_8              = 0x38U;
		public const uint WAVE_PATTERN_RAM_9              = 0x39U;
		public const uint WAVE_PATTERN_RAM_A              = 0x3AU;
		public const uint WAVE_PATTERN_RAM_B              = 0x3BU;
		public const uint WAVE_PATTERN_RAM_C              = 0x3CU;
		public const uint WAVE_PATTERN_RAM_D              = 0x3DU;
		public const uint WAVE_PATTERN_RAM_E              = 0x3EU;
		public const uint WAVE_PATTERN_RAM_F              = 0x3FU;
		public const uint LCD_CONTROL                     = 0x40U;
		public const uint LCD_STATUS                      = 0x41U;
		public const uint LCD_SCROLL_Y                    = 0x42U;
		public const uint LCD_SCROLL_X                    = 0x43U;
		public const uint LCD_SCANLINE                    = 0x44U;
		public const uint LCD_SCANLINE_COMPARE            = 0x45U;
		public const uint LCD_OAM_DMA_TRANSFER            = 0x46U;
		public const uint LCD_BACKGROUND_PALETTE          = 0x47U;
		public const uint LCD_SPRITE0_PALETTE             = 0x48U;
		public const uint LCD_SPRITE1_PALETTE             = 0x49U;
		public const uint LCD_WINDOW_Y                    = 0x4AU;
		public const uint LCD_WINDOW_X                    = 0x4BU;
		public const uint BOOTROM_ONOFF                   = 0x50U;
		/// <summary>
		/// INTERRUPT_ENABLE sits at offset 0xFF, far past the other registers. Only writes that
		/// reach Memory_Writing at that offset change interruptEnable, which Run checks before
		/// handing any interrupt to the CPU.
		/// </summary>
		public const uint INTERRUPT_ENABLE                = 0xFFU;
	
		public const int SCREEN_WIDTH                     = 160;
		public const int SCREEN_HEIGHT                    = 144;
		public const float SCREEN_ASPECT_RATIO            = 1.4f;
    	/// <summary>
    	/// One frame is 154 scanlines of SCANLINE_CYCLES, 154 × 456 = 70224 cycles; Run wraps
    	/// frameCycle when it reaches this value plus frameCyclesFix.
    	/// </summary>
    	private const int FRAME_CYCLES                    = 70224;
    	private const int SCANLINE_CYCLES                 = 456;
    	/// <summary>
    	/// The first 144 lines take 144 × 456 = 65664 cycles; from there to the frame wrap Run
    	/// keeps the mode at V-blank.
    	/// </summary>
    	private const int VBLANK_CYCLE                    = SCANLINE_CYCLES * 144;
		
		/// <summary>
		/// Mode values go into the low two bits of the status byte built by Memory_Reading, and Run
		/// picks them from scanLineCycle and frameCycle.
		/// </summary>
		private const byte MODE_HBLANK                    = 0x00;
		private const byte MODE_VBLANK                    = 0x01;
		private const byte MODE_READING_OAM               = 0x02;
		private const byte MODE_READING_VRAM              = 0x03;
		
		/// <summary>
		/// Bit masks shared by interruptFlag and interruptEnable; Run services them in this order,
		/// VBlank first and joypad last, one source per CPU hook per call.
		/// </summary>
		private const byte IRQ_VBLANK                     = 1;
		private const byte IRQ_LCD_STAT                   = 2;
		private const byte IRQ_TIMER                      = 4;
		private const byte IRQ_SERIAL                     = 8;
		private const byte IRQ_JOYPAD                     = 16;
		
		/// <summary>
		/// SAMPLE_RATE is used only as an argument to the Sound constructor.
		/// </summary>
		private const int SAMPLE_RATE                     = 44100;
		/// <summary>
		/// SOUND_CYCLES is 256 × 1024 = 262144, and the length registers scale by it, so a 6-bit
		/// length n gives (64 - n) × 1024 sound steps: n = 0 gives 65536 and n = 63 gives 1024.
		/// </summary>
		private const int SOUND_CYCLES                    = 256 * 1024;
		private const int PHASE_CYCLES                    = 128 * 1024;
		/// <summary>
		/// FREQUENCY_SWEEP_CYCLES does two jobs. It is the 2048 from which an 11-bit frequency is
		/// subtracted to give a tone channel's half-period in sound steps, and it is the step count
		/// between sweep events. VOLUME_SWEEP_CYCLES is the step count between envelope events.
		/// </summary>
		private const int FREQUENCY_SWEEP_CYCLES          = 2048;
		private const int VOLUME_SWEEP_CYCLES             = 4096;
		
		/// <summary>
		/// Values of inputMode, which Memory_Writing takes from bits 4 and 5 of the input port;
		/// GetDisplayStatus labels 3, 2, 1 and 0 as None, Cursors, Buttons and Both.
		/// </summary>
		private const int SELECT_NONE                     = 3;
		private const int SELECT_DIRECTION_KEYS           = 2;
		private const int SELECT_BUTTON_KEYS              = 1;
		private const int SELECT_BOTH_KEYS                = 0;
		
		/// <summary>
		/// Current LCD mode, rewritten by Run as scanLineCycle and frameCycle cross mode
		/// boundaries, reported in status reads and saved in snapshots.
		/// </summary>
		private byte modeFlag                             = MODE_READING_OAM;
		
		private bool displayEnabled                       = false;
		private bool drawBackground                       = false;
		private bool drawSprites                          = false;
		private bool drawWindow                           = false;
		private bool bigSprites                           = false;
		private bool backgroundAlwaysOn                   = false;
		private bool clearDisabledDisplay                 = false;
		/// <summary>
		/// When true, each line is drawn at the end of its 456-cycle period instead of at its
		/// start. It comes from the delayedUpdate attribute, and Run recomputes it at each line end
		/// from the program counter when delayedUpdateStart is non-zero.
		/// </summary>
		private bool delayedUpdate                        = false;
		/// <summary>
		/// Inclusive program counter bounds from the delayedUpdateAt attribute; a zero start turns
		/// the range test off.
		/// </summary>
		private ushort delayedUpdateStart                 = 0;
		private ushort delayedUpdateEnd                   = 0;
		
		private bool displayResetFix                      = false;
		private bool displayDisabledFix                   = false;
		
		private bool displayScanLineFix                   = false;
		
		/// <summary>
		/// A non-zero value makes a compare register of 0 also match every scanline above this
		/// number in Run's coincidence check.
		/// </summary>
		private int displayScanLineCompareFix             = 0;
		/// <summary>
		/// A non-zero value holds back the coincidence interrupt until scanLineCycle passes this
		/// value within the matching line.
		/// </summary>
		private int displayScanLineCycle                  = 0;
		
		private bool displayIrqFix                        = false;
		private bool displayIrqFlagFix                    = false;
		private bool displayIrqStatusFix                  = false;
		
		/// <summary>
		/// frameCycle runs from 0 to FRAME_CYCLES plus frameCyclesFix, and scanLineCycle from 0 to
		/// SCANLINE_CYCLES; Run moves both in steps of two.
		/// </summary>
		private int frameCycle                            = 0;
		private int scanLineCycle                         = 0;
		private int scanLine                              = 0;
		private int scanLineCompare                       = 0;
		private bool scanLineCompared                     = false;
		/// <summary>
		/// Signed adjustments from the Graphics element, added to the frame length and the V-blank
		/// start. Run tests both sums for equality while counting in steps of two, so each sum has
		/// to be even to be reached.
		/// </summary>
		private int frameCyclesFix                        = 0;
		private int vblankCyclesFix                       = 0;
		/// <summary>
		/// Base addresses chosen by LCD control bits. A tileDataTable of 0x8800 makes Draw_ScanLine
		/// treat tile numbers as signed around 0x9000.
		/// </summary>
		private ushort tileMapTable                       = 0x9800;
		private ushort tileDataTable                      = 0x8800;
		private ushort windowTileMapTable                 = 0x9800;
		private byte scrollY                              = 0;
		private byte scrollX                              = 0;
		private byte windowY                              = 0;
		/// <summary>
		/// Holds a window Y written while windowUpdateFix is set. Run copies it into windowY only
		/// when a frame wraps, so a mid-frame write takes effect on the next frame.
		/// </summary>
		private byte windowY_                             = 0;
		private byte windowX                              = 0;
		/// <summary>
		/// Window line counter used in place of scanLine - windowY when windowFix is set. It is
		/// reset on frame wrap, on display start under resetFix, and on window X changes.
		/// </summary>
		private byte windowScanLine                       = 0;
		private bool noWindow                             = false;
		private bool windowFix                            = false;
		private bool windowScanlineFix                    = false;
		private bool windowUpdateFix                      = false;
		
		private bool soundEnabled                         = false;
		private int output1Volume                         = 0;
		private int output2Volume                         = 0;

		private bool channel1_Active                      = false;
		private bool channel2_Active                      = false;
		private bool channel3_Active                      = false;
		private bool channel4_Active                      = false;

		private bool channel1_Output1                     = false;
		private bool channel1_Output2                     = false;
		private bool channel2_Output1                     = false;
		private bool channel2_Output2                     = false;
		private bool channel3_Output1                     = false;
		private bool channel3_Output2                     = false;
		private bool channel4_Output1                     = false;
		private bool channel4_Output2                     = false;
		
		/// <summary>
		/// Last mixed level sent to Sound; Update_Sound compares against it so an event is queued
		/// only when the level changes.
		/// </summary>
		private float lastVolume                          = 0;
		
		private bool soundOnOffFix                        = false;
		private bool soundResetAtOff                      = false;
		private bool soundPlaybackResetAtOff              = false;
		private bool soundCounterResetFix                 = false;
		private bool soundOverloaded                      = false;
		private bool digitalFix                           = false;
		private bool soundInfinity1Fix                    = false;
		private bool soundInfinity2Fix                    = false;
		private bool soundNoiseFix                        = false;
		private bool soundNoiseSkip                       = false;
		private bool soundEnvelopeFix                     = false;
		private bool soundEnvelopeFix_                    = false;
		private bool soundWaveFix                         = false;
		private bool soundFrequency3Fix                   = false;
		private bool soundFrequency3ResetFix              = false;
		
		/// <summary>
		/// Run counts soundCycle 2, 4 … 16 and wraps 16 to 0 before calling Update_Sound. Its
		/// per-step block therefore runs once every 16 cycles, while channel 3 advances on every
		/// two-cycle call.
		/// </summary>
		private int soundCycle                            = 0;
		private int soundUpdateCycle                      = 0;
		private int frequencySweepCycle                   = 0;
		private int volumeSweepCycle                      = 0;
		
		private int channel1_Volume                       = 0xF;
		/// <summary>
		/// Reload length for channel 1 in sound steps: 64 × 1024 = 65536 until a length write
		/// replaces it.
		/// </summary>
		private int channel1_Length                       = 64 * SOUND_CYCLES / 256;
		/// <summary>
		/// An untimed channel keeps Time at 1 after a trigger, because Update_Sound only decrements
		/// Time when this flag is false.
		/// </summary>
		private bool channel1_Infinite                    = true;
		private int channel1_Counter                      = 0;
		private int channel1_Frequency                    = 0;
		/// <summary>
		/// Phase is the square wave's current level, 0 or 1, multiplied by the volume when mixing.
		/// </summary>
		private int channel1_Phase                        = 0;
		/// <summary>
		/// Time is the number of sound steps left; Update_Sound treats the channel as active while
		/// it is above zero.
		/// </summary>
		private int channel1_Time                         = 0;
		private byte channel1_Sweep                       = 0;
		private int channel1_SweepCounter                 = 0;
		private byte channel1_Envelope                    = 0;
		private int channel1_EnvelopeCounter              = 0;

		private int channel2_Volume                       = 15;
		private int channel2_Length                       = 64 * SOUND_CYCLES / 256;
		private bool channel2_Infinite                    = true;
		private int channel2_Counter                      = 0;
		private int channel2_Frequency                    = 0;
		private int channel2_Phase                        = 0;
		private int channel2_Time                         = 0;
		private byte channel2_Envelope                    = 0;
		private int channel2_EnvelopeCounter              = 0;
		
		private bool channel3_Playback                    = false;
		private int channel3_Volume                       = 0xF;
		private int channel3_Length                       = SOUND_CYCLES;
		private bool channel3_Infinite                    = true;
		private int channel3_Counter                      = 0;
		private int channel3_Frequency                    = 0;
		private int channel3_Phase                        = 0;
		private int channel3_Time                         = 0;
		/// <summary>
		/// Index 0..31 of the next 4-bit sample; a trigger resets it and Update_Sound wraps it at
		/// 32.
		/// </summary>
		private int channel3_SamplePosition               = 0;
		
		private int channel4_Volume                       = 0xF;
		private int channel4_Length                       = 64 * SOUND_CYCLES / 256;
		private bool channel4_Infinite                    = true;
		private int channel4_Counter                      = 0;
		private int channel4_Frequency                    = 0;
		private int channel4_Phase                        = 0;
		private int channel4_Time                         = 0;
		/// <summary>
		/// Noise shift register: taps are bits 0 and 1, and the feedback goes into bit 14 or bit 7
		/// depending on bit 3 of CHANNEL4_FREQUENCY.
		/// </summary>
		private int channel4_NoiseRegister                = 0x8000;
		private int channel4_NoiseTapBit1                 = 0;
		private int channel4_NoiseTapBit2                 = 1;
		private int channel4_NoiseFeedbackBit             = 14;
		private byte channel4_Envelope                    = 0;
		private int channel4_EnvelopeCounter              = 0;

		/// <summary>
		/// Starts at 3, with no key group selected, so every key bit reads as released until the
		/// program selects a group.
		/// </summary>
		private int inputMode                             = 3;
		/// <summary>
		/// Last key nibble computed by Run. 0xFF marks "no earlier reading" and suppresses the
		/// joypad interrupt on the first comparison after construction or SetSnapshot.
		/// </summary>
		private byte joypad                               = 0xFF;
		
		private byte divider                              = 0;
		/// <summary>
		/// Cycles carried toward the next divider increment, which happens per 256 cycles.
		/// </summary>
		private int dividerCycle                          = 0;
		private byte timer                                = 0;
		private byte timerModulo                          = 0;
		private byte timerControl                         = 0;
		private int timerCycle                            = 0;
		private bool timerResetFix                        = false;
		
		/// <summary>
		/// Cycles between a serial start write and IRQ_SERIAL when irqFix is set: 0x400, that is
		/// 1024, unless the delay attribute overrides it.
		/// </summary>
		private int serialIrqDelay                        = 0x400;
		
		private byte interruptEnable                      = 0;
		/// <summary>
		/// Pending interrupt bits, set by Run and by writes to INTERRUPT_FLAG and cleared one bit
		/// at a time when Run hands an interrupt to the CPU.
		/// </summary>
		private byte interruptFlag                        = 0;
		/// <summary>
		/// The Enabled fields mirror bits 3..6 of the last status write. Status reads report the
		/// Flag fields in those bits unless irqStatusFix is set.
		/// </summary>
		private bool statIRQHBlankEnabled                 = false;
		private bool statIRQHBlankFlag                    = false;
		private bool statIRQVBlankEnabled                 = false;
		private bool statIRQVBlankFlag                    = false;
		private bool statIRQOAMEnabled                    = false;
		private bool statIRQOAMFlag                       = false;
		private bool statIRQCoincidenceEnabled            = false;
		private bool statIRQCoincidenceFlag               = false;
		
		private bool serialIrqFix                         = false;
		private int serialIrqCounter                      = 0;
		private bool serialStatusFix                      = false;
		private bool serialClockFix                       = false;
		/// <summary>
		/// Bytes returned in turn, wrapping, by reads of SERIAL_TRANSFER_DATA when irqFix is set; a
		/// non-empty attribute value replaces this single default byte.
		/// </summary>
		private byte[] serialIrqValues                    = { 0xFF };
		private int serialIrqValue                        = 0;
    	
    	/// <summary>
    	/// Colour lookups per palette register: each entry is one of the four pallete colours,
    	/// chosen by a two-bit field of the register.
    	/// </summary>
    	private Color[] backgroundPalette                 = new Color[4];
		private Color[] sprite0Palette                    = new Color[4];
		private Color[] sprite1Palette                    = new Color[4];
		
		public Device device;
		public Memory memory;
		public uint memoryLocation;
		public Display display;
		public Sound sound;

		/// <summary>
		/// The four shades, lightest first; index 0 also fills each enabled line before tiles are
		/// drawn.
		/// </summary>
		public Color[] pallete = new Color[] {
			new Color( 232, 232, 232 ),
			new Color( 160, 160, 160 ),
			new Color( 088, 088, 088 ),
			new Color( 016, 016, 016 )
		};
		/// <summary>
		/// Timer period in cycles, indexed by the low two bits of timerControl; for example,
		/// control 0x05 selects index 1, an increment every 16 cycles.
		/// </summary>
		public int[] TIMER_CYCLES = new int[] { 1024, 16, 64, 256 };
		
		/// <summary>
		/// Per-pixel record for the line being drawn: bit 0 marks a non-zero background pixel and
		/// bit 1 a non-zero window pixel, so sprites flagged behind draw only where it is zero.
		/// </summary>
		private byte[] drawBuffer = new byte[SCREEN_WIDTH];
		
		/// <summary>
		/// Initialise the class
		/// </summary>
		/// <param name="device">The master device object</param>
		/// <param name="memoryLocation">Where in memory our registers live</param>
		public GB_VDSC(Device device, uint memoryLocation)
		{
			// The Display and Sound created here are also assigned to device, so the rest of the
			// emulator draws and plays through the same objects.
			this.device = device;
			this.memory = device.memory;
			this.memoryLocation = memoryLocation;
			
			display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, pallete, SCREEN_ASPECT_RATIO, false);
			device.display = display;
			
			float soundVolume = 1.0f;
			// The presence of each Sound attribute alone turns its flag on, whatever its value;
			// the exception is volume, which is parsed as a float.
			if (DOM.HasChild(device.programElem, "Sound"))
			{
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume")) soundVolume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "onOffFix")) soundOnOffFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "resetAtOff")) soundResetAtOff = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "playbackResetAtOff")) soundPlaybackResetAtOff = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "counterResetFix")) soundCounterResetFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "overloaded")) soundOverloaded = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "digitalFix")) digitalFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "infinity1Fix")) soundInfinity1Fix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "infinity2Fix")) soundInfinity2Fix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseFix")) soundNoiseFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseSkip")) soundNoiseSkip = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "envelopeFix")) soundEnvelopeFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "envelopeFix_")) soundEnvelopeFix_ = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "waveFix")) soundWaveFix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "frequency3Fix")) soundFrequency3Fix = true;
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "frequency3ResetFix")) soundFrequency3ResetFix = true;
				// Fills wave memory starting at the first wave pattern register. The second
				// argument is CHANNEL1_SWEEP, whose value 0x10 equals the count of the sixteen
				// wave pattern registers.
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "randomize")) memory.Randomize(memoryLocation + WAVE_PATTERN_RAM_0, CHANNEL1_SWEEP);
			}
			if (DOM.HasChild(device.programElem, "Graphics"))
			{
				// Graphics flags are set straight from attribute presence, so an absent attribute
				// leaves its flag false.
				XmlElement graphics = DOM.GetChild(device.programElem, "Graphics");
				clearDisabledDisplay = DOM.HasAttribute(graphics, "clear");
				delayedUpdate = DOM.HasAttribute(graphics, "delayedUpdate");
				displayResetFix = DOM.HasAttribute(graphics, "resetFix");
				displayDisabledFix = DOM.HasAttribute(graphics, "displayDisabledFix");
				displayScanLineFix = DOM.HasAttribute(graphics, "scanLineFix");
				displayIrqFix = DOM.HasAttribute(graphics, "irqFix");
				displayIrqFlagFix = DOM.HasAttribute(graphics, "irqFlagFix");
				displayIrqStatusFix = DOM.HasAttribute(graphics, "irqStatusFix");
				backgroundAlwaysOn = DOM.HasAttribute(graphics, "backgroundAlwaysOn");
				noWindow = DOM.HasAttribute(graphics, "noWindow");
				windowFix = DOM.HasAttribute(graphics, "windowFix");
				windowScanlineFix = DOM.HasAttribute(graphics, "windowScanlineFix");
				windowUpdateFix = DOM.HasAttribute(graphics, "windowUpdateFix");
				// Numeric graphics attributes are read only when present; otherwise their fields
				// keep the default of zero.
				if (DOM.HasAttribute(graphics, "frameCyclesFix")) frameCyclesFix = DOM.GetAttributeInt(graphics, "frameCyclesFix");
				if (DOM.HasAttribute(graphics, "vblankCyclesFix")) vblankCyclesFix = DOM.GetAttributeInt(graphics, "vblankCyclesFix");
				if (DOM.HasAttribute(graphics, "scanLineCompareFix")) displayScanLineCompareFix = DOM.GetAttributeInt(graphics, "scanLineCompareFix");
				if (DOM.HasAttribute(graphics, "scanLineCycle")) displayScanLineCycle = DOM.GetAttributeInt(graphics, "scanLineCycle");
				// The minimum and maximum of the delayedUpdateAt range become the inclusive
				// program counter bounds tested in Run.
				if (DOM.HasAttribute(graphics, "delayedUpdateAt"))
				{
					delayedUpdateStart = (ushort)DOM.GetAttributeRangeMin(graphics, "delayedUpdateAt");
					delayedUpdateEnd = (ushort)DOM.GetAttributeRangeMax(graphics, "delayedUpdateAt");
				}
				// windowScanlineFix relies on the windowScanLine counter, which Draw_ScanLine uses
				// only under windowFix, so it forces windowFix on.
				if (windowScanlineFix) windowFix = true;
			}
			if (DOM.HasChild(device.programElem, "Serial"))
			{
				XmlElement serial = DOM.GetChild(device.programElem, "Serial");
				serialIrqFix = DOM.HasAttribute(serial, "irqFix");
				// A non-empty irqFix value is read as hex pairs, one byte per two characters; for
				// example, "FF00" gives the bytes 0xFF and 0x00.
				if (serialIrqFix && DOM.GetAttributeValue(serial, "irqFix") != "")
				{
					string serialIrqString = DOM.GetAttributeValue(serial, "irqFix");
					serialIrqValues = new byte[serialIrqString.Length / 2];
					for(int i = 0; i < serialIrqString.Length; i += 2)
					{
						int serialIrqValue = Convert.ToInt32("0x" + serialIrqString.Substring(i, 2), 16);
						serialIrqValues[i / 2] = (byte)serialIrqValue;
					}
				}
				if (DOM.HasAttribute(serial, "delay")) serialIrqDelay = DOM.GetAttributeInt(serial, "delay");
				serialStatusFix = DOM.HasAttribute(serial, "statusFix");
				serialClockFix = DOM.HasAttribute(serial, "clockFix");
			}
			// Without resetFix, turning the timer on through TIMER_CONTROL reloads the counter
			// from the modulo.
			if (DOM.HasChild(device.programElem, "Timer"))
			{
				XmlElement timer = DOM.GetChild(device.programElem, "Timer");
				timerResetFix = DOM.HasAttribute(timer, "resetFix");
			}
			
			sound = new Sound(1, SAMPLE_RATE, soundVolume);
			device.sound = sound;
			
			// The background palette starts as the identity mapping, so lines drawn before the
			// first palette write use the four shades in order.
			backgroundPalette[0] = pallete[0];
			backgroundPalette[1] = pallete[1];
			backgroundPalette[2] = pallete[2];
			backgroundPalette[3] = pallete[3];
		}

		/// <summary>
		/// Interception for when emulated device reads our location space
		/// </summary>
		/// <param name="location">The address in memory being read</param>
		public void Memory_Reading(uint location)
		{
			// Each case writes the live value into memory at location and returns, so the stored
			// byte reflects current state. Cases that only return leave whatever was last written.
			// Offsets with no case fall through to the log line.
			switch (location - memoryLocation)
			{
				// INPUT_PORTS
				case INPUT_PORT:
					// Bits 0..3 are active low: a bit is cleared when a key mapped to it is held
					// in a selected group. Buttons count when inputMode is 0 or 1, and directions
					// when it is 0 or 2; an unselected group contributes a 1. The upper bits of
					// the stored byte are kept.
					byte value = memory.ReadByte(location);
					int buttonU = 1;
					// Bit 0 pairs the first button (the second when swapped) with right. The lines
					// below pair the other button with left in bit 1, select or button4 with up in
					// bit 2, and start or button3 with down in bit 3.
					bool buttonDown = ((inputMode != 0 && inputMode != 1) || (!(device.controller.swappedButtons ? device.controller.player[ 0 ].button2 : device.controller.player[ 0 ].button1))) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].right : true);
					value = (byte)BitLogic.SetBit((uint)buttonU, buttonDown, value);
					
					int buttonA = 2;
					buttonDown = ((inputMode != 0 && inputMode != 1) || (!(device.controller.swappedButtons ? device.controller.player[ 0 ].button1 : device.controller.player[ 0 ].button2))) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].left : true);
					value = (byte)BitLogic.SetBit((uint)buttonA, buttonDown, value);
					
					value = (byte)BitLogic.SetBit(0x4, ((inputMode != 0 && inputMode != 1) || (!((Nintendo_GameBoy)device).selectBtn.Pressed && !device.controller.player[ 0 ].button4)) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].up : true), value);
					value = (byte)BitLogic.SetBit(0x8, ((inputMode != 0 && inputMode != 1) || (!((Nintendo_GameBoy)device).startBtn.Pressed && !device.controller.player[ 0 ].button3)) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].down : true), value);
					
					// Keeps only the lowest cleared bit. For example, low nibble 0x0C (bits 0 and
					// 1 held) becomes 0x0E after the first test, and the later tests then find
					// their bits already set.
					if (device.controller.fix)
					{
						if (BitLogic.IsClear(0x01, value)) value |= 0x0E;
						if (BitLogic.IsClear(0x02, value)) value |= 0x0D;
						if (BitLogic.IsClear(0x04, value)) value |= 0x0B;
						if (BitLogic.IsClear(0x08, value)) value |= 0x07;
					}
					
					memory.WriteByte(location, value);
					return;

				// With irqFix, each read steps through serialIrqValues; with three bytes the
				// fourth read returns the first again. Without it the stored byte is left as
				// written.
				case SERIAL_TRANSFER_DATA:
					if (serialIrqFix)
					{
						memory.WriteByte(location, serialIrqValues[serialIrqValue]);
						serialIrqValue++;
						serialIrqValue %= serialIrqValues.Length;
					}
					return;

				// Bit 7 is cleared unless statusFix is set, so a read after a start write shows no
				// transfer pending.
				case SERIAL_TRANSFER_CONTROL:
					byte control = memory.ReadByte(location);
					if (!serialStatusFix) control &= 0x7F;
					memory.WriteByte(location, control);
					return;

				// Divider, timer, flag and enable reads come straight from fields that Run and
				// Memory_Writing keep current.
				case DIVIDER_REGISTER:
					memory.WriteByte(location, divider);
					return;

				case TIMER_COUNTER:
					memory.WriteByte(location, timer);
					return;

				case TIMER_MODULO:
					memory.WriteByte(location, timerModulo);
					return;

				case TIMER_CONTROL:
					memory.WriteByte(location, timerControl);
					return;

				case INTERRUPT_FLAG:
					memory.WriteByte(location, interruptFlag);
					return;

				case CHANNEL1_SWEEP:
				case CHANNEL1_LENGTH_WAVE:
				case CHANNEL1_VOLUME_ENVELOPE:
				case CHANNEL1_FREQUENCY_LOW:
				case CHANNEL1_FREQUENCY_HIGH:
					return;

				case CHANNEL2_LENGTH_WAVE:
				case CHANNEL2_VOLUME_ENVELOPE:
				case CHANNEL2_FREQUENCY_LOW:
				case CHANNEL2_FREQUENCY_HIGH:
					return;

				case CHANNEL3_SOUND_ONOFF:
				case CHANNEL3_SOUND_LENGTH:
				case CHANNEL3_VOLUME:
				case CHANNEL3_FREQUENCY_LOW:
				case CHANNEL3_FREQUENCY_HIGH:
					return;

				case CHANNEL4_SOUND_LENGTH:
				case CHANNEL4_VOLUME_ENVELOPE:
				case CHANNEL4_FREQUENCY:
				case CHANNEL4_MISCELLANEOUS:
					return;

				case SOUND_OUTPUT_CONTROL:
				case SOUND_OUTPUT_SELECTION:
					return;

				// The upper nibble keeps the stored byte and the lower nibble shows which channels
				// Update_Sound last marked active; with onOffFix the stored byte is left
				// untouched.
				case SOUND_ONOFF:
					byte soundOnOff = memory.ReadByte(location);
					soundOnOff &= 0xF0;
					soundOnOff |= (byte)(channel1_Active ? 1 << 0 : 0);
					soundOnOff |= (byte)(channel2_Active ? 1 << 1 : 0);
					soundOnOff |= (byte)(channel3_Active ? 1 << 2 : 0);
					soundOnOff |= (byte)(channel4_Active ? 1 << 3 : 0);
					if (!soundOnOffFix) memory.WriteByte(location, soundOnOff);
					return;

				case WAVE_PATTERN_RAM_0:
				case WAVE_PATTERN_RAM_1:
				case WAVE_PATTERN_RAM_2:
				case WAVE_PATTERN_RAM_3:
				case WAVE_PATTERN_RAM_4:
				case WAVE_PATTERN_RAM_5:
				case WAVE_PATTERN_RAM_6:
				case WAVE_PATTERN_RAM_7:
				case WAVE_PATTERN_RAM_8:
				case WAVE_PATTERN_RAM_9:
				case WAVE_PATTERN_RAM_A:
				case WAVE_PATTERN_RAM_B:
				case WAVE_PATTERN_RAM_C:
				case WAVE_PATTERN_RAM_D:
				case WAVE_PATTERN_RAM_E:
				case WAVE_PATTERN_RAM_F:
					return;
				
				case LCD_CONTROL:
					return;

				// Bit 7 is always set; bits 0..1 give the mode, or zero when the display is off
				// and displayDisabledFix is set. Bit 2 shows scanLineCompare equal to scanLine,
				// and bits 3..6 the four interrupt sources.
				case LCD_STATUS:
					byte status = 0x80;
					status |= (byte)(displayEnabled || !displayDisabledFix ? modeFlag : 0);
					status |= (byte)((scanLineCompare == scanLine) ? (1 << 2) : 0);
					status |= (byte)((displayIrqStatusFix ? statIRQHBlankEnabled : statIRQHBlankFlag) ? (1 << 3) : 0);
					status |= (byte)((displayIrqStatusFix ? statIRQVBlankEnabled : statIRQVBlankFlag) ? (1 << 4) : 0);
					status |= (byte)((displayIrqStatusFix ? statIRQOAMEnabled : statIRQOAMFlag) ? (1 << 5) : 0);
					status |= (byte)((displayIrqStatusFix ? statIRQCoincidenceEnabled : statIRQCoincidenceFlag) ? (1 << 6) : 0);
					memory.WriteByte(location, status);
					return;

				case LCD_SCROLL_Y:
				case LCD_SCROLL_X:
					return;

				// With scanLineFix the counter reads one ahead during the VRAM mode, the last 172
				// cycles of each visible line.
				case LCD_SCANLINE:
					if (displayScanLineFix)
					{
						memory.WriteByte(location, (byte)(scanLine + (modeFlag == MODE_READING_VRAM ? 1 : 0)));
						return;
					}
					memory.WriteByte(location, (byte)scanLine);
					return;

				case LCD_SCANLINE_COMPARE:
				case LCD_BACKGROUND_PALETTE:
				case LCD_SPRITE0_PALETTE:
				case LCD_SPRITE1_PALETTE:
				case LCD_WINDOW_Y:
				case LCD_WINDOW_X:
					return;
				
				case INTERRUPT_ENABLE:
					memory.WriteByte(location, interruptEnable);
					return;
			}

			// Reached only for offsets that no case above lists.
			Console.WriteLine("Read from register: " + location.ToString("X4"));
		}

		/// <summary>
		/// Interception for when emulated device writes to our location space
		/// </summary>
		/// <param name="location">The address in memory being written</param>
		public void Memory_Writing(uint location)
		{
			// The byte has already been stored, so each case reads it back from location and
			// updates fields; offsets with no case are logged.
			switch (location - memoryLocation)
			{
				case INPUT_PORT:
					byte value = memory.ReadByte(location);
					
					// Select button keys/direction keys
					inputMode = (value >> 4) & 3;
					return;

				case SERIAL_TRANSFER_CONTROL:
					byte control = memory.ReadByte(location);
					// Bit 7 starts a transfer. With irqFix it arms serialIrqCounter, which Run
					// counts down to raise IRQ_SERIAL; with clockFix bit 0 must also be set.
					if (BitLogic.IsSet((uint)(1 << 7), control) && serialIrqFix && (!serialClockFix || BitLogic.IsSet(1 << 0, control)))
					{
						serialIrqCounter = serialIrqDelay;
					}
					return;

				// Any write resets the divider to zero, whatever the value; dividerCycle is left
				// as it is.
				case DIVIDER_REGISTER:
					divider = 0;
					return;

				case TIMER_COUNTER:
					timer = memory.ReadByte(location);
					return;

				case TIMER_MODULO:
					timerModulo = memory.ReadByte(location);
					return;

				case TIMER_CONTROL:
					byte lastTimerControl = timerControl;
					timerControl = memory.ReadByte(location);
					// Only a 0-to-1 change of the enable bit reloads the counter from the modulo
					// and clears the partial cycle count, and only when timerResetFix is off.
					if (!timerResetFix && BitLogic.IsSet(1 << 2, timerControl) && BitLogic.IsClear(1 << 2, lastTimerControl))
					{
						timer = timerModulo;
						timerCycle = 0;
					}
					return;

				case INTERRUPT_FLAG:
					interruptFlag = memory.ReadByte(location);
					return;

				case CHANNEL1_SWEEP:
					// The sweep byte is stored whole, and bits 4..6 reload the sweep counter. For
					// example, 0x35 gives period 3, bit 3 clear (increase) and shift 5.
					byte channel1Sweep = memory.ReadByte(location);
					channel1_Sweep = channel1Sweep;
					channel1_SweepCounter = (channel1Sweep >> 4) & 7;
					return;

				case CHANNEL1_LENGTH_WAVE:
					byte lengthWave1 = memory.ReadByte(location);
					// The low six bits give the length: (64 - n) × 1024 steps, so 0x3F gives 1024
					// and 0x00 gives 65536; bits 6..7 are ignored here.
					channel1_Length = (64 - (lengthWave1 & 0x3F)) * SOUND_CYCLES / 256;
					return;

				case CHANNEL1_VOLUME_ENVELOPE:
					byte volumeEnvelope1 = memory.ReadByte(location);
					
					// With envelopeFix_, a low nibble of exactly 8 is not stored. The envelope
					// stops, and the volume steps up by one, wrapping from 15 to 0.
					if (soundEnvelopeFix_ && (volumeEnvelope1 & 0xF) == 8)
					{
						channel1_Envelope = 0;
						channel1_EnvelopeCounter = 0;
						if (channel1_Volume < 15)
						{
							channel1_Volume++;
						}
						else
						{
							channel1_Volume = 0;
						}
						return;
					}
					
					// Bits 4..7 are the starting volume, bit 3 the direction, and bits 0..2 the
					// step period that Update_Sound counts down.
					channel1_Volume = volumeEnvelope1 >> 4;
					channel1_Envelope = (byte)(volumeEnvelope1 & 0xF);
					channel1_EnvelopeCounter = volumeEnvelope1 & 7;
					
					// With envelopeFix, an increasing envelope with period 0 inverts the volume;
					// for example, 5 becomes 10.
					if (soundEnvelopeFix && channel1_Envelope == 8)
					{
						channel1_Volume = 15 - channel1_Volume;
					}
					
					// With infinity1Fix, any envelope write to an untimed channel 1 mutes it,
					// including the one replayed on trigger.
					if (soundInfinity1Fix && channel1_Infinite)
					{
						channel1_Volume = 0;
					}
					
					return;

				case CHANNEL1_FREQUENCY_LOW:
					byte frequencyLow1 = memory.ReadByte(location);
					// The low byte replaces bits 0..7 and keeps bits 8..10; for example, frequency
					// 0x5AB written with 0x12 becomes 0x512.
					channel1_Frequency = (channel1_Frequency & 0x700) | frequencyLow1;
					
					// counterResetFix restarts the half-period count and sets the square high
					// whenever either frequency byte is written.
					if (soundCounterResetFix)
					{
						channel1_Counter = 0;
						channel1_Phase = 1;
					}
					return;

				case CHANNEL1_FREQUENCY_HIGH:
					byte frequencyHigh1 = memory.ReadByte(location);
					// Bits 0..2 of the byte become frequency bits 8..10.
					channel1_Frequency = ((frequencyHigh1 & 7) << 8) | (channel1_Frequency & 0xFF);
					
					if (soundCounterResetFix)
					{
						channel1_Counter = 0;
						channel1_Phase = 1;
					}
					
					// Bit 6 clear means the channel plays until stopped; set means it stops after
					// channel1_Length steps.
					channel1_Infinite = !BitLogic.IsSet(1 << 6, frequencyHigh1);
					
					// Bit 7 triggers the channel. An untimed channel gets Time 1, which
					// Update_Sound never decrements, or is muted instead under infinity1Fix. A
					// timed one gets its full length. The envelope byte is then replayed so the
					// volume restarts.
					if (BitLogic.IsSet(1 << 7, frequencyHigh1))
					{
						if (channel1_Infinite)
						{
							if (soundInfinity1Fix)
							{
								channel1_Volume = 0;
							}
							else
							{
								channel1_Time = 1;
							}
						}
						else
						{
							channel1_Time = channel1_Length;
						}
						// Replays the envelope case with the byte still stored there. It must
						// follow the channel1_Infinite update, because the infinity1Fix check in
						// that case tests it.
						Memory_Writing(memoryLocation + CHANNEL1_VOLUME_ENVELOPE);
					}
					return;

				case CHANNEL2_LENGTH_WAVE:
					byte lengthWave2 = memory.ReadByte(location);
					channel2_Length = (64 - (lengthWave2 & 0x3F)) * SOUND_CYCLES / 256;
					return;

				case CHANNEL2_VOLUME_ENVELOPE:
					byte volumeEnvelope2 = memory.ReadByte(location);
					
					if (soundEnvelopeFix_ && (volumeEnvelope2 & 0xF) == 8)
					{
						channel2_Envelope = 0;
						channel2_EnvelopeCounter = 0;
						if (channel2_Volume < 15)
						{
							channel2_Volume++;
						}
						else
						{
							channel2_Volume = 0;
						}
						return;
					}
					
					channel2_Volume = volumeEnvelope2 >> 4;
					channel2_Envelope = (byte)(volumeEnvelope2 & 0xF);
					channel2_EnvelopeCounter = volumeEnvelope2 & 7;
					
					if (soundEnvelopeFix && channel2_Envelope == 8)
					{
						channel2_Volume = 15 - channel2_Volume;
					}
					
					// Channel 2's infinity2Fix mutes only when the envelope period is zero, unlike
					// channel 1's check.
					if (soundInfinity2Fix && channel2_Infinite && (channel2_Envelope & 7) == 0)
					{
						channel2_Volume = 0;
					}
					
					return;

				case CHANNEL2_FREQUENCY_LOW:
					byte frequencyLow2 = memory.ReadByte(location);
					channel2_Frequency = (channel2_Frequency & 0x700) | frequencyLow2;
					
					if (soundCounterResetFix)
					{
						channel2_Counter = 0;
						channel2_Phase = 1;
					}
					return;

				case CHANNEL2_FREQUENCY_HIGH:
					byte frequencyHigh2 = memory.ReadByte(location);
					channel2_Frequency = ((frequencyHigh2 & 7) << 8) | (channel2_Frequency & 0xFF);
					
					if (soundCounterResetFix)
					{
						channel2_Counter = 0;
						channel2_Phase = 1;
					}
					
					channel2_Infinite = !BitLogic.IsSet(1 << 6, frequencyHigh2);
					
					if (BitLogic.IsSet(1 << 7, frequencyHigh2))
					{
						if (channel2_Infinite)
						{
							channel2_Time = 1;
						}
						else
						{
							channel2_Time = channel2_Length;
						}
						Memory_Writing(memoryLocation + CHANNEL2_VOLUME_ENVELOPE);
					}
					return;

				case CHANNEL3_SOUND_ONOFF:
					byte channel3OnOff = memory.ReadByte(location);
					// Bit 7 enables playback; Update_Sound plays channel 3 only while this flag is
					// set and Time is above zero. With frequency3ResetFix, turning it off also
					// zeroes the frequency.
					channel3_Playback = BitLogic.IsSet(1 << 7, channel3OnOff);
					
					if (!channel3_Playback && soundFrequency3ResetFix)
					{
						channel3_Frequency = 0;
					}
					return;

				case CHANNEL3_SOUND_LENGTH:
					byte soundLength = memory.ReadByte(location);
					// Channel 3 uses all eight bits: (256 - n) × 1024 steps, so 0xFF gives 1024
					// and 0x00 gives 262144.
					channel3_Length = (256 - soundLength) * SOUND_CYCLES / 256;
					return;

				case CHANNEL3_VOLUME:
					byte volume = memory.ReadByte(location);
					
					// Bits 5..6 select the level: 0 mutes, 1 gives 15, 2 gives 7 and 3 gives 3.
					switch ((volume >> 5) & 0x3)
					{
						case 0:
							channel3_Volume = 0;
							break;
							
						case 1:
							channel3_Volume = 15;
							break;
							
						case 2:
							channel3_Volume = 7;
							break;
							
						case 3:
							channel3_Volume = 3;
							break;
					}
					return;
					
				case CHANNEL3_FREQUENCY_LOW:
					byte frequencyLow3 = memory.ReadByte(location);
					channel3_Frequency = (channel3_Frequency & 0x700) | frequencyLow3;
					
					// frequency3Fix turns 0x7FE into 0x7FF, which shortens the sample period in
					// Update_Sound from 2048 - 0x7FE = 2 counts to 1.
					if (soundFrequency3Fix && (channel3_Frequency == 0x7FE)) channel3_Frequency = 0x7FF;
					return;

				case CHANNEL3_FREQUENCY_HIGH:
					byte frequencyHigh3 = memory.ReadByte(location);
					channel3_Frequency = ((frequencyHigh3 & 7) << 8) | (channel3_Frequency & 0xFF);
					
					channel3_Infinite = !BitLogic.IsSet(1 << 6, frequencyHigh3);
					
					if (BitLogic.IsSet(1 << 7, frequencyHigh3))
					{
						if (channel3_Infinite)
						{
							channel3_Time = 1;
						}
						else
						{
							channel3_Time = channel3_Length;
						}
						
						// A trigger restarts the wave at sample 0; the frequency3Fix check below
						// runs on every high-byte write, triggered or not.
						channel3_SamplePosition = 0;
					}
					
					if (soundFrequency3Fix && (channel3_Frequency == 0x7FE)) channel3_Frequency = 0x7FF;

					return;

				case CHANNEL4_SOUND_LENGTH:
					byte soundLength4 = memory.ReadByte(location);
					channel4_Length = (64 - (soundLength4 & 0x3F)) * SOUND_CYCLES / 256;
					return;

				case CHANNEL4_VOLUME_ENVELOPE:
					byte volumeEnvelope4 = memory.ReadByte(location);
					// The noise envelope write has no envelopeFix, envelopeFix_ or infinity
					// handling.
					channel4_Volume = volumeEnvelope4 >> 4;
					channel4_Envelope = (byte)(volumeEnvelope4 & 0xF);
					channel4_EnvelopeCounter = volumeEnvelope4 & 7;
					return;

				case CHANNEL4_FREQUENCY:
					byte frequency4 = memory.ReadByte(location);
					
					// Bit 3 moves the feedback into bit 7 instead of bit 14. The period is 2^(s+1)
					// for s = bits 4..7, halved when r = bits 0..2 is zero and multiplied by r
					// otherwise, raised to at least 4, then divided by 4 unless noiseFix is set.
					channel4_NoiseFeedbackBit = BitLogic.IsSet(1 << 3, frequency4) ? 7 : 14;
					channel4_Frequency = 1 << ((frequency4 >> 4) + 1);
					
					// For example, 0x21 gives 2^3 = 8, × 1 = 8, ÷ 4 = 2; 0x00 gives 2, ÷ 2 = 1,
					// raised to 4, ÷ 4 = 1.
					if ((frequency4 & 7) == 0)
					{
						channel4_Frequency /= 2;
					}
					else
					{
						channel4_Frequency *= frequency4 & 7;
					}
					
					if (channel4_Frequency < 4)
					{
						channel4_Frequency = 4;
					}
					
					if (soundNoiseFix == false)
					{
						channel4_Frequency /= 4;
					}
					return;

				case CHANNEL4_MISCELLANEOUS:
					byte miscellaneous4 = memory.ReadByte(location);
					channel4_Infinite = !BitLogic.IsSet(1 << 6, miscellaneous4);
					
					if (BitLogic.IsSet(1 << 7, miscellaneous4))
					{
						if (channel4_Infinite)
						{
							channel4_Time = 1;
						}
						else
						{
							channel4_Time = channel4_Length;
						}
						Memory_Writing(memoryLocation + CHANNEL4_VOLUME_ENVELOPE);
					}
					return;

				case SOUND_OUTPUT_CONTROL:
					byte outputControl = memory.ReadByte(location);
					// Output volumes are 3 bits each, 0..7, and each multiplies its output's mix
					// in Update_Sound; bits 3 and 7 are ignored.
					output1Volume = (int)outputControl & 7;
					output2Volume = ((int)outputControl >> 4) & 7;
					return;

				case SOUND_OUTPUT_SELECTION:
					byte outputSelection = memory.ReadByte(location);
					// The low nibble routes channels 1..4 to output 1, and the high nibble to
					// output 2.
					channel1_Output1 = BitLogic.IsSet(1 << 0, outputSelection);
					channel2_Output1 = BitLogic.IsSet(1 << 1, outputSelection);
					channel3_Output1 = BitLogic.IsSet(1 << 2, outputSelection);
					channel4_Output1 = BitLogic.IsSet(1 << 3, outputSelection);
					channel1_Output2 = BitLogic.IsSet(1 << 4, outputSelection);
					channel2_Output2 = BitLogic.IsSet(1 << 5, outputSelection);
					channel3_Output2 = BitLogic.IsSet(1 << 6, outputSelection);
					channel4_Output2 = BitLogic.IsSet(1 << 7, outputSelection);
					return;

				case SOUND_ONOFF:
					byte soundOnOff = memory.ReadByte(location);
					soundEnabled = BitLogic.IsSet(1 << 7, soundOnOff);
					
					// Turning sound off resets the channel volumes only when resetAtOff is set,
					// and playbackResetAtOff also stops channel 3; otherwise clearing soundEnabled
					// only zeroes the mix.
					if (!soundEnabled && soundResetAtOff)
					{
						channel1_Volume = 0;
						channel2_Volume = 0;
						channel3_Volume = 0;
						channel4_Volume = 0;
						
						if (soundPlaybackResetAtOff)
						{
							channel3_Playback = false;
						}
					}
					return;

				case WAVE_PATTERN_RAM_0:
				case WAVE_PATTERN_RAM_1:
				case WAVE_PATTERN_RAM_2:
				case WAVE_PATTERN_RAM_3:
				case WAVE_PATTERN_RAM_4:
				case WAVE_PATTERN_RAM_5:
				case WAVE_PATTERN_RAM_6:
				case WAVE_PATTERN_RAM_7:
				case WAVE_PATTERN_RAM_8:
				case WAVE_PATTERN_RAM_9:
				case WAVE_PATTERN_RAM_A:
				case WAVE_PATTERN_RAM_B:
				case WAVE_PATTERN_RAM_C:
				case WAVE_PATTERN_RAM_D:
				case WAVE_PATTERN_RAM_E:
				case WAVE_PATTERN_RAM_F:
					return;
				
				case LCD_CONTROL:
					byte lcdcontrol = memory.ReadByte(location);
					if (displayResetFix && !displayEnabled && BitLogic.IsSet((1 << 7), lcdcontrol))
					{
						frameCycle = 0;
						scanLineCycle = 0;
						scanLine = 0;
						scanLineCompared = false;
						windowScanLine = 0;
					}
					drawBackground = BitLogic.IsSet(1 << 0, lcdcontrol);
					drawSprites = BitLogic.IsSet(1 << 1, lcdcontrol);
					bigSprites = BitLogic.IsSet(1 << 2, lcdcontrol);
					// Bits 3 and 6 choose the 0x9C00 or 0x9800 map; bit 4 chooses unsigned tiles
					// from 0x8000 or signed tiles through 0x8800.
					tileMapTable = (ushort) (BitLogic.IsSet(1 << 3, lcdcontrol) ? 0x9C00 : 0x9800);
					tileDataTable = (ushort) (BitLogic.IsSet(1 << 4, lcdcontrol) ? 0x8000 : 0x8800);
					drawWindow = BitLogic.IsSet(1 << 5, lcdcontrol);
					windowTileMapTable = (ushort) (BitLogic.IsSet(1 << 6, lcdcontrol) ? 0x9C00 : 0x9800);
					displayEnabled = BitLogic.IsSet(1 << 7, lcdcontrol);
					// noWindow overrides bit 5, so the window stays off whatever is written.
					if (noWindow) drawWindow = false;
					return;

				case LCD_STATUS:
					byte status = memory.ReadByte(location);
					// Only bits 3..6 are kept; the mode and coincidence bits are rebuilt on every
					// status read.
					statIRQHBlankEnabled = BitLogic.IsSet(1 << 3, status);
					statIRQVBlankEnabled = BitLogic.IsSet(1 << 4, status);
					statIRQOAMEnabled = BitLogic.IsSet(1 << 5, status);
					statIRQCoincidenceEnabled = BitLogic.IsSet(1 << 6, status);
					return;

				case LCD_SCROLL_Y:
					scrollY = memory.ReadByte(location);
					return;

				case LCD_SCROLL_X:
					scrollX = memory.ReadByte(location);
					return;

				// A write here leaves scanLine unchanged and only logs.
				case LCD_SCANLINE:
					Console.WriteLine("Scanline counter reset");
					return;

				case LCD_SCANLINE_COMPARE:
					scanLineCompare = memory.ReadByte(location);
					return;

				case LCD_OAM_DMA_TRANSFER:
					byte oamPage = memory.ReadByte(location);
					// The copy goes directly into memory.cell, so the 160 bytes from page × 256
					// land at 0xFE00 without passing through interception; for example, page 0xC1
					// copies 0xC100..0xC19F.
					Array.Copy(memory.cell, oamPage * 256, memory.cell, 0xFE00, 160);
					return;

				case LCD_BACKGROUND_PALETTE:
					byte backgroundPalette = memory.ReadByte(location);
					// Two bits per colour index, lowest first: 0xE4 maps indexes 0, 1, 2, 3 to
					// shades 0, 1, 2, 3, and 0x1B reverses them.
					this.backgroundPalette[0] = pallete[backgroundPalette & 3];
					this.backgroundPalette[1] = pallete[(backgroundPalette >> 2) & 3];
					this.backgroundPalette[2] = pallete[(backgroundPalette >> 4) & 3];
					this.backgroundPalette[3] = pallete[(backgroundPalette >> 6) & 3];
					return;

				case LCD_SPRITE0_PALETTE:
					byte sprite0Palette = memory.ReadByte(location);
					this.sprite0Palette[0] = pallete[sprite0Palette & 3];
					this.sprite0Palette[1] = pallete[(sprite0Palette >> 2) & 3];
					this.sprite0Palette[2] = pallete[(sprite0Palette >> 4) & 3];
					this.sprite0Palette[3] = pallete[(sprite0Palette >> 6) & 3];
					return;

				case LCD_SPRITE1_PALETTE:
					byte sprite1Palette = memory.ReadByte(location);
					this.sprite1Palette[0] = pallete[sprite1Palette & 3];
					this.sprite1Palette[1] = pallete[(sprite1Palette >> 2) & 3];
					this.sprite1Palette[2] = pallete[(sprite1Palette >> 4) & 3];
					this.sprite1Palette[3] = pallete[(sprite1Palette >> 6) & 3];
					return;

				case LCD_WINDOW_Y:
					// With windowUpdateFix, the new Y waits in windowY_ until Run wraps the frame.
					if (windowUpdateFix)
					{
						windowY_ = memory.ReadByte(location);
					}
					else
					{
						windowY = memory.ReadByte(location);
					}
					return;

				case LCD_WINDOW_X:
					// A changed X restarts the window line counter unless windowScanlineFix is
					// set.
					if ((windowX != (memory.ReadByte(location))) && !windowScanlineFix) windowScanLine = 0;
					windowX = memory.ReadByte(location);
					return;
					
				case INTERRUPT_ENABLE:
					interruptEnable = memory.ReadByte(location);
					return;
			}
		
			Console.WriteLine("Write to register: " + location.ToString("X4"));
		}
		
		/// <summary>
		/// Called on the main thread outside of emulation
		/// </summary>
		public void Update()
		{
		}
		
		/// <summary>
		/// Called from a CPU inside emulation
		/// </summary>
		/// <param name="cycles">The amount of cycles to process</param>
		public void Run(int cycles)
		{
			// Display and sound advance in two-cycle steps, so an odd count such as 5 runs three
			// steps, covering 6 cycles. The divider, timer and serial counter after the loop use
			// the full cycles value once.
			for(int a = 0; a < cycles; a += 2)
			{
				frameCycle += 2;
				scanLineCycle += 2;
				soundCycle += 2;
				
				// Recycle after frame
				if (frameCycle == FRAME_CYCLES + frameCyclesFix)
				{
					// A frame wrap restarts line counting, and unless irqFlagFix is set it drops a
					// VBlank request that is still pending.
					frameCycle = 0;
					scanLineCycle = 0;
					scanLine = 0;
					scanLineCompared = false;
					windowScanLine = 0;
					
					// Subtracting 1 clears just bit 0, because the test has shown that bit is set.
					if (displayIrqFlagFix == false && (interruptFlag & IRQ_VBLANK) == IRQ_VBLANK) interruptFlag--;
					if (windowUpdateFix) windowY = windowY_;
					// Called on every wrap, before any line of the new frame is drawn, since
					// drawing only happens once a line's cycles are used up.
					display.Reset();
				}
				
				// Recycle after scanline
				if (scanLineCycle >= SCANLINE_CYCLES)
				{
					// With a delayedUpdateAt range, each line's drawing mode depends on whether
					// the program counter is inside the range.
					if (delayedUpdateStart != 0) delayedUpdate = device.cpu.ProgramCounter() >= delayedUpdateStart && device.cpu.ProgramCounter() <= delayedUpdateEnd;
					if (delayedUpdate)
					{
						if (scanLine < display.height) Draw_ScanLine(scanLine);
					}
					else
					{
						if (scanLine == 0) Draw_ScanLine(0);
					}
					scanLineCycle = 0;
					scanLine++;
					scanLineCompared = false;
					if (!delayedUpdate && scanLine < display.height) Draw_ScanLine(scanLine);
				}

				// STAT Coincidence
				if (!scanLineCompared)
				{
					// The check repeats each step until it fires, and then scanLineCompared holds
					// it off until the next line. With scanLineCompareFix, a compare value of 0
					// also matches lines above that number.
					if (scanLineCompare == scanLine || (displayScanLineCompareFix != 0 && scanLineCompare == 0 && scanLine > displayScanLineCompareFix))
					{
						if (statIRQCoincidenceEnabled)
						{
							// The interrupt is requested only while the display is on, but
							// scanLineCompared is set either way, so the line does not retry.
							if (displayScanLineCycle == 0 || scanLineCycle > displayScanLineCycle)
							{
								if (displayEnabled) interruptFlag |= IRQ_LCD_STAT;
								scanLineCompared = true;
							}
						}
					}
				}

				// VBlank and H-Blank
				if (frameCycle >= VBLANK_CYCLE + vblankCyclesFix)
				{
					if (frameCycle == VBLANK_CYCLE + vblankCyclesFix)
					{
						modeFlag = MODE_VBLANK;
						if ((displayEnabled || displayIrqFix) == true) interruptFlag |= IRQ_VBLANK;				
					}
				}
				else if (scanLineCycle < 204)
				{
					// In a visible line, cycles 0..203 are H-blank, 204..283 OAM and 284..455
					// VRAM. scanLineCycle reads 0 in the same step that a line wraps, which is
					// when the H-blank request fires; the OAM request fires at 204. Neither fires
					// during V-blank, because this branch is skipped.
					modeFlag = MODE_HBLANK;
					if (displayEnabled && statIRQHBlankEnabled && scanLineCycle == 0) interruptFlag |= IRQ_LCD_STAT;
				}
				else if (scanLineCycle < 284)
				{
					modeFlag = MODE_READING_OAM;
					if (displayEnabled && statIRQOAMEnabled && scanLineCycle == 204) interruptFlag |= IRQ_LCD_STAT;
				}
				else
				{
					modeFlag = MODE_READING_VRAM;
				}
				
				// soundCycle hits 16 and is wrapped to 0 before the call, so Update_Sound sees 0
				// once every 16 cycles.
				if (soundCycle == 16) soundCycle = 0;
				Update_Sound(soundCycle);
			}
			
			// Timers
			dividerCycle += cycles;
			// Each call adds at most one divider increment and carries the remainder; a call of
			// 600 cycles adds 1 and leaves 344.
			if (dividerCycle >= 256)
			{
				dividerCycle -= 256;
				divider++;
			
				// Input port
				byte joypad = 0;
				// The key nibble is rebuilt with the same rules as an INPUT_PORT read, starting
				// from zero so the upper bits are clear.
				int buttonU = 1;
				bool buttonDown = ((inputMode != 0 && inputMode != 1) || (!(device.controller.swappedButtons ? device.controller.player[ 0 ].button2 : device.controller.player[ 0 ].button1))) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].right : true);
				joypad = (byte)BitLogic.SetBit((uint)buttonU, buttonDown, joypad);
				
				int buttonA = 2;
				buttonDown = ((inputMode != 0 && inputMode != 1) || (!(device.controller.swappedButtons ? device.controller.player[ 0 ].button1 : device.controller.player[ 0 ].button2))) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].left : true);
				joypad = (byte)BitLogic.SetBit((uint)buttonA, buttonDown, joypad);
				
				joypad = (byte)BitLogic.SetBit(0x4, ((inputMode != 0 && inputMode != 1) || (!((Nintendo_GameBoy)device).selectBtn.Pressed && !device.controller.player[ 0 ].button4)) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].up : true), joypad);
				joypad = (byte)BitLogic.SetBit(0x8, ((inputMode != 0 && inputMode != 1) || (!((Nintendo_GameBoy)device).startBtn.Pressed && !device.controller.player[ 0 ].button3)) && (inputMode == 0 || inputMode == 2 ? !device.controller.player[ 0 ].down : true), joypad);
				
				// A joypad request is raised when any of the low four bits changes, press or
				// release, except on the first reading after the 0xFF marker.
				if (this.joypad != 0xFF && (this.joypad & 0x0F) != (joypad & 0x0F)) interruptFlag |= IRQ_JOYPAD;
				this.joypad = joypad;
			}
			// Like the divider, the timer advances at most once per call. On wrap to 0 it reloads
			// the modulo and requests IRQ_TIMER, so a modulo of 0xF0 gives a request every 16
			// increments.
			if (BitLogic.IsSet(1 << 2, timerControl))
			{
				timerCycle += cycles;
				if (timerCycle >= TIMER_CYCLES[timerControl & 3])
				{
					timerCycle -= TIMER_CYCLES[timerControl & 3];
					timer++;
					if (timer == 0)
					{
						timer = timerModulo;
						interruptFlag |= IRQ_TIMER;
					}
				}
			}
			// The counter runs only after a start write has armed it, and it stops once at or
			// below zero, so each arming raises IRQ_SERIAL once.
			if (serialIrqCounter > 0)
			{
				serialIrqCounter -= cycles;
				if (serialIrqCounter <= 0)
				{
					interruptFlag |= IRQ_SERIAL;
				}
			}
			
			// Interrupts
			if (interruptFlag != 0)
			{
				// Two CPU hooks are checked. For each one that IsStateAvailable reports, the
				// highest-priority source that is both pending and enabled is handed over and its
				// bit cleared, so one call can service two different sources.
				if (device.cpu.IsStateAvailable(4))
				{
					if ((interruptEnable & IRQ_VBLANK) == IRQ_VBLANK && (interruptFlag & IRQ_VBLANK) == IRQ_VBLANK)
					{
						// The second argument is the source's position in priority order: 0 for
						// VBlank through 4 for joypad.
						device.cpu.ChangeState(4, 0);
						interruptFlag -= IRQ_VBLANK;
					}
					else if ((interruptEnable & IRQ_LCD_STAT) == IRQ_LCD_STAT && (interruptFlag & IRQ_LCD_STAT) == IRQ_LCD_STAT)
					{
						device.cpu.ChangeState(4, 1);
						interruptFlag -= IRQ_LCD_STAT;
					}
					else if ((interruptEnable & IRQ_TIMER) == IRQ_TIMER && (interruptFlag & IRQ_TIMER) == IRQ_TIMER)
					{
						device.cpu.ChangeState(4, 2);
						interruptFlag -= IRQ_TIMER;
					}
					else if ((interruptEnable & IRQ_SERIAL) == IRQ_SERIAL && (interruptFlag & IRQ_SERIAL) == IRQ_SERIAL)
					{
						device.cpu.ChangeState(4, 3);
						interruptFlag -= IRQ_SERIAL;
					}
					else if ((interruptEnable & IRQ_JOYPAD) == IRQ_JOYPAD && (interruptFlag & IRQ_JOYPAD) == IRQ_JOYPAD)
					{
						device.cpu.ChangeState(4, 4);
						interruptFlag -= IRQ_JOYPAD;
					}
				}
				// This hook takes no source index, but it still clears the chosen source's bit.
				if (device.cpu.IsStateAvailable(32))
				{
					if ((interruptEnable & IRQ_VBLANK) == IRQ_VBLANK && (interruptFlag & IRQ_VBLANK) == IRQ_VBLANK)
					{
						device.cpu.ChangeState(32);
						interruptFlag -= IRQ_VBLANK;
					}
					else if ((interruptEnable & IRQ_LCD_STAT) == IRQ_LCD_STAT && (interruptFlag & IRQ_LCD_STAT) == IRQ_LCD_STAT)
					{
						device.cpu.ChangeState(32);
						interruptFlag -= IRQ_LCD_STAT;
					}
					else if ((interruptEnable & IRQ_TIMER) == IRQ_TIMER && (interruptFlag & IRQ_TIMER) == IRQ_TIMER)
					{
						device.cpu.ChangeState(32);
						interruptFlag -= IRQ_TIMER;
					}
					else if ((interruptEnable & IRQ_SERIAL) == IRQ_SERIAL && (interruptFlag & IRQ_SERIAL) == IRQ_SERIAL)
					{
						device.cpu.ChangeState(32);
						interruptFlag -= IRQ_SERIAL;
					}
					else if ((interruptEnable & IRQ_JOYPAD) == IRQ_JOYPAD && (interruptFlag & IRQ_JOYPAD) == IRQ_JOYPAD)
					{
						device.cpu.ChangeState(32);
						interruptFlag -= IRQ_JOYPAD;
					}
				}
			}
		}
		
		/// <summary>
		/// Renders one line into display.activeSurface in three passes, background, window and
		/// sprites, each overwriting the last. drawBuffer, filled by the first two passes, decides
		/// sprite priority. The parameter hides the scanLine field.
		/// </summary>
		public void Draw_ScanLine(int scanLine)
		{
			display.surfacePos = scanLine * SCREEN_WIDTH;
			
			// A disabled display leaves the line untouched unless the clear attribute was set, in
			// which case the line is filled with the lightest shade.
			if (!displayEnabled)
			{
				if (clearDisabledDisplay)
				{
					for(int i = 0; i < SCREEN_WIDTH; i++)
					{
						display.activeSurface[scanLine * display.width + i] = pallete[0];
					}
				}
				return;
			}
			
			// drawBuffer is cleared for each line, so sprite priority sees only this line's
			// background and window.
			Array.Clear(drawBuffer, 0, SCREEN_WIDTH);
			
			// Background
			var backgroundColor = pallete[0];
			// Filling with pallete[0] first means a line with background and window both off still
			// shows the lightest shade.
			for (int x = 0; x < display.width; x++)
			{
				display.activeSurface[scanLine * display.width + x] = backgroundColor;
			}
			
			// Tile background
			if (drawBackground || backgroundAlwaysOn)
			{
				// 21 tiles cover the 160 pixels plus the partial tile exposed by horizontal
				// scroll.
				for(int a = 0; a < 20 + 1; a++)
				{
					byte tileID = memory.cell[tileMapTable + (((scanLine + scrollY) / 8) % 32) * 32U + (scrollX / 8 + a) % 32];
					// In 0x8800 mode tiles are signed around 0x9000, and each tile takes 16 bytes.
					// Tile 5 sits at 0x9050; tile 200 counts as -56 and sits at 0x9000 - 896 =
					// 0x8C80.
					ushort pixelDataLow = (ushort)(tileDataTable == 0x8800 ? tileDataTable + 0x800 + (tileID >= 128 ? -(256 - tileID) : tileID) * 16 : tileDataTable + tileID * 16);
					pixelDataLow += (ushort)(((scanLine + scrollY) % 8) * 2);
					
					// The first tile starts scrollX % 8 pixels left of the screen; scrollX 13 puts
					// it at -5, so only its last three pixels show.
					int screenX = a * 8 - scrollX % 8;
					byte pixelLow = memory.cell[pixelDataLow];
					byte pixelHigh = memory.cell[pixelDataLow + 1];
					for (byte x = 0; x < 8; x++)
					{
						// Bit 7 is the leftmost pixel. The high byte gives the colour index's
						// upper bit and the low byte its lower bit, for a value 0..3 that indexes
						// the palette.
						int paletteColor = (((pixelHigh >> (7 - x)) & 1) << 1) | ((pixelLow >> (7 - x)) & 1);
						if (screenX >= 0 && screenX < SCREEN_WIDTH)
						{
							display.activeSurface[scanLine * display.width + screenX] = backgroundPalette[paletteColor];
							// Only non-zero indexes mark drawBuffer, so sprites behind the
							// background still show over index 0.
							if (paletteColor > 0) drawBuffer[screenX] |= 0x01;
						}
						screenX++;
					}
				}
			}
			
			// Tile window
			if (drawWindow && windowY <= scanLine)
			{
				// Drawn only once scanLine reaches windowY, with no horizontal scroll; tile a
				// starts at windowX - 7 + 8a.
				for(int a = 0; a < 20 + 1; a++)
				{
					// With windowFix, the row comes from windowScanLine, which counts only lines
					// where the window was drawn; otherwise it is the distance below windowY.
					byte tileID = memory.cell[windowTileMapTable + ((windowFix ? windowScanLine : scanLine - windowY) / 8) % 32 * 32U + a];
					ushort pixelDataLow = (ushort)(tileDataTable == 0x8800 ? tileDataTable + 0x800 + (tileID >= 128 ? -(256 - tileID) : tileID) * 16 : tileDataTable + tileID * 16);
					pixelDataLow += (ushort)(((windowFix ? windowScanLine : scanLine - windowY) % 8) * 2);
					
					int screenX = a * 8 + windowX - 7;
					byte pixelLow = memory.cell[pixelDataLow];
					byte pixelHigh = memory.cell[pixelDataLow + 1];
					for (byte x = 0; x < 8; x++)
					{
						int paletteColor = (((pixelHigh >> (7 - x)) & 1) << 1) | ((pixelLow >> (7 - x)) & 1);
						if (screenX >= 0 && screenX < SCREEN_WIDTH)
						{
							display.activeSurface[scanLine * display.width + screenX] = backgroundPalette[paletteColor];
							if (paletteColor > 0) drawBuffer[screenX] |= 0x02;
						}
						screenX++;
					}
				}
				// With windowScanlineFix, the counter stops while windowX is 0xA7 or more, where
				// the window would start at x = 167 - 7 = 160, off screen.
				if (!windowScanlineFix || windowX < 0xA7) windowScanLine++;
			}
			
			// Sprites
			if (drawSprites)
			{
				// Entries are four bytes each and are walked from the 40th, 0xFE00 + 39 × 4 =
				// 0xFE9C, down to the first. Lower-numbered sprites are therefore drawn last and
				// end up on top where they overlap.
				ushort spriteBank = 0xFE9C;
				for(int a = 0; a < 40; a++)
				{
					int y = memory.cell[spriteBank] - 16;
					
					if (scanLine >= y && scanLine <= (y + (bigSprites ? 15 : 7)))
					{
						int x = memory.cell[spriteBank + 1] - 8;
						byte tileNumber = memory.cell[spriteBank + 2];
						byte flags = memory.cell[spriteBank + 3];
						bool priority = !BitLogic.IsSet(1 << 7, flags);
						bool flipY = BitLogic.IsSet(1 << 6, flags);
						bool flipX = BitLogic.IsSet(1 << 5, flags);
						
						// Tall sprites use the even tile and the one after it, since rows 8..15
						// run on into the next 16 bytes.
						if (bigSprites) tileNumber &= 0xFE;
						
						// Sprite tiles always use unsigned addressing from 0x8000. flipY reads
						// rows bottom up, so row 2 of an 8-line sprite reads tile row 5.
						ushort pixelDataLow = (ushort)(0x8000 + tileNumber * 16 + (flipY == true ? (bigSprites ? 15 : 7) - (scanLine - y) : scanLine - y) * 2);
						byte pixelLow = memory.cell[pixelDataLow];
						byte pixelHigh = memory.cell[pixelDataLow + 1];
						
						for(int xx = 0; xx < 8; xx++)
						{
							if (x + xx >= 0 && x + xx < display.width)
							{
								int paletteColor = (((pixelHigh >> (flipX ? xx : 7 - xx)) & 1) << 1) | ((pixelLow >> (flipX ? xx : 7 - xx)) & 1);
								if (paletteColor > 0)
								{
									// Index 0 is transparent. A sprite with bit 7 clear draws over
									// everything; otherwise it draws only where drawBuffer shows
									// background and window at index 0.
									if (priority || drawBuffer[x + xx] == 0)
									{
										// Bit 4 selects the second sprite palette.
										display.activeSurface[scanLine * display.width + x + xx] = BitLogic.IsSet(1 << 4, flags) ? sprite1Palette[paletteColor] : sprite0Palette[paletteColor];
									}
								}
							}
						}
					}
					spriteBank -= 4;
				}
			}
		}

		/// <summary>
		/// Updates audio output
		/// </summary>
		/// <param name="soundCycle">Position within the current sound step</param>
		private void Update_Sound(int soundCycle)
		{
			// Called every two cycles. This block, entered when soundCycle is 0, is one sound step
			// every 16 cycles: it advances channels 1, 2 and 4 and the sweep and envelope
			// dividers. Channel 3 and the output mix follow it.
			if (soundCycle == 0)
			{
				soundUpdateCycle++;
				
				frequencySweepCycle++;
				// Sweep events come every 2048 steps and envelope events every 4096, both counted
				// from these step calls.
				bool frequencySweep = frequencySweepCycle == FREQUENCY_SWEEP_CYCLES;
				if (frequencySweep) frequencySweepCycle = 0;

				volumeSweepCycle++;
				bool volumeSweep = volumeSweepCycle == VOLUME_SWEEP_CYCLES;
				if (volumeSweep) volumeSweepCycle = 0;

				if (channel1_Time > 0)
				{
					channel1_Active = true;

					channel1_Counter++;
					// Only timed channels use up Time; an untimed one keeps its trigger value of 1
					// and stays active.
					if (!channel1_Infinite) channel1_Time--;

					// The square toggles every 2048 - frequency steps; frequency 1024 gives a
					// half-period of 1024 steps, and 2047 toggles on every step.
					if (channel1_Counter >= FREQUENCY_SWEEP_CYCLES - (channel1_Frequency & 2047))
					{
						channel1_Phase = channel1_Phase == 1 ? 0 : 1;
						channel1_Counter = 0;
					}

					// An envelope period of 0 turns it off. Otherwise the counter drops once per
					// envelope event, and on reaching 0 it reloads and moves the volume one step
					// toward 15 or 0, depending on bit 3.
					if (volumeSweep && (channel1_Envelope & 7) != 0)
					{
						channel1_EnvelopeCounter--;
						if (channel1_EnvelopeCounter == 0)
						{
							channel1_EnvelopeCounter = channel1_Envelope & 7;
							if (BitLogic.IsSet(1 << 3, channel1_Envelope) && channel1_Volume < 15)
							{
								channel1_Volume++;
							}
							if (BitLogic.IsClear(1 << 3, channel1_Envelope) && channel1_Volume > 0)
							{
								channel1_Volume--;
							}
						}
					}
					
					// The sweep needs both a non-zero shift (bits 0..2) and a non-zero period
					// (bits 4..6).
					if (frequencySweep && (channel1_Sweep & 7) != 0 && (channel1_Sweep & 112) != 0)
					{
						channel1_SweepCounter--;
						if (channel1_SweepCounter == 0)
						{
							channel1_SweepCounter = (channel1_Sweep >> 4) & 7;
							if (!BitLogic.IsSet(1 << 3, channel1_Sweep))
							{
								//Calculation Sweep increase: X(t) = X(t-1) + X(t-1)/2^n => New Frequency = Old Frequency + Old Frequency/2^(Sweep Shift bits)
								channel1_Frequency += (channel1_Frequency / (1 << (channel1_Sweep & 7)));
								// The increase is capped at 2047: 1024 with shift 1 becomes 1536,
								// then 2304, which is capped to 2047.
								if (channel1_Frequency > 2047) channel1_Frequency = 2047;
							}
							if (BitLogic.IsSet(1 << 3, channel1_Sweep))
							{
								// A decrease removes frequency / 2^shift and cannot go below 0.
								channel1_Frequency -= (channel1_Frequency / (1 << (channel1_Sweep & 7)));
								if (channel1_Frequency < 0) channel1_Frequency = 0;
							}
						}
					}
				}
				else
				{
					// Once Time reaches 0 the channel reports inactive and its counter restarts.
					channel1_Active = false;
					channel1_Counter = 0;
				}
				
				// Channel 2 follows the same steps as channel 1, without the frequency sweep.
				if (channel2_Time > 0)
				{
					channel2_Active = true;

					channel2_Counter++;
					if (!channel2_Infinite) channel2_Time--;

					if (channel2_Counter >= FREQUENCY_SWEEP_CYCLES - (channel2_Frequency & 2047))
					{
						channel2_Phase = channel2_Phase == 1 ? 0 : 1;
						channel2_Counter = 0;
					}
					
					if (volumeSweep && (channel2_Envelope & 7) != 0)
					{
						channel2_EnvelopeCounter--;
						if (channel2_EnvelopeCounter == 0)
						{
							channel2_EnvelopeCounter = channel2_Envelope & 7;
							if (BitLogic.IsSet(1 << 3, channel2_Envelope) && channel2_Volume < 15)
							{
								channel2_Volume++;
							}
							if (BitLogic.IsClear(1 << 3, channel2_Envelope) && channel2_Volume > 0)
							{
								channel2_Volume--;
							}
						}
					}
				}
				else
				{
					channel2_Active = false;
					channel2_Counter = 0;
				}
				
				if (channel4_Time > 0)
				{
					channel4_Active = true;
					
					channel4_Counter++;
					// With noiseSkip and a period of 1, the counter is held at 0, so the register
					// never shifts.
					if (soundNoiseSkip && channel4_Frequency == 1) channel4_Counter = 0;
					if (!channel4_Infinite) channel4_Time--;
					
					if (channel4_Counter >= channel4_Frequency)
					{
						// The new bit is bit 0 XOR bit 1; the register shifts right and the bit
						// goes into the feedback position. Starting from 0x8000, shifts give
						// 0x4000, 0x2000 and so on until a 1 reaches bit 0 or 1.
						int newBit = (channel4_NoiseRegister & (1 << channel4_NoiseTapBit1)) >> channel4_NoiseTapBit1 ^ (channel4_NoiseRegister & (1 << channel4_NoiseTapBit2)) >> channel4_NoiseTapBit2;
						channel4_NoiseRegister = channel4_NoiseRegister >> 1 | (newBit << channel4_NoiseFeedbackBit);
						// The output level is bit 0 after the shift.
						channel4_Phase = ((channel4_NoiseRegister & 1) == 1) ? 1 : 0;
						channel4_Counter = 0;
					}
					
					if (volumeSweep && (channel4_Envelope & 7) != 0)
					{
						channel4_EnvelopeCounter--;
						if (channel4_EnvelopeCounter == 0)
						{
							channel4_EnvelopeCounter = channel4_Envelope & 7;
							if (BitLogic.IsSet(1 << 3, channel4_Envelope) && channel4_Volume < 15)
							{
								channel4_Volume++;
							}
							if (BitLogic.IsClear(1 << 3, channel4_Envelope) && channel4_Volume > 0)
							{
								channel4_Volume--;
							}
						}
					}
				}
				else
				{
					channel4_Active = false;
					channel4_Counter = 0;
				}
			}
			
			// Channel 3 counts on every two-cycle call, eight times as often as the other
			// channels, but its Time drops only on step calls.
			if (channel3_Playback && channel3_Time > 0)
			{
				channel3_Active = true;
				
				channel3_Counter++;
				if (!channel3_Infinite && soundCycle == 0) channel3_Time--;
				
				// Only the low 11 bits of the counter are compared, against 2048 - frequency as
				// for the tone channels.
				if ((channel3_Counter & 2047) >= FREQUENCY_SWEEP_CYCLES - (channel3_Frequency & 2047))
				{
					// Two samples per byte: even positions take the high nibble and odd ones the
					// low nibble, so position 5 reads the low nibble of byte 2, and 32 positions
					// cover 16 bytes.
					byte pcm = memory.ReadByte(65328 + (channel3_SamplePosition >> 1));
					channel3_Phase = (((channel3_SamplePosition & 1) == 0) ? pcm >> 4 : pcm & 0xF);
					if (soundWaveFix)
					{
						// waveFix recentres samples on zero at double scale: 0 becomes -16, 8
						// becomes 0 and 15 becomes 14.
						channel3_Phase = channel3_Phase < 8 ? -(8 - channel3_Phase) * 2 : (channel3_Phase - 8) * 2;
					}
					channel3_Counter = 0;
					channel3_SamplePosition++;
					if (channel3_SamplePosition == 32) channel3_SamplePosition = 0;
				}
			}
			else
			{
				channel3_Active = false;
				channel3_Counter = 0;
			}
			
			// Mixing runs every 4 step calls (64 cycles), or every 8 with overloaded set.
			if (soundUpdateCycle == (soundOverloaded ? 8 : 4))
			{
				soundUpdateCycle = 0;
				float currentVolume = 0;
				if (soundEnabled)
				{
					// Each output sums phase × volume for its routed channels, with channel 3
					// divided by 15, adds its own volume under digitalFix, then scales by volume /
					// 420. Four channels at 15 give 60, and 60 / 420 × 7 = 1.0, so each output
					// peaks near 1 and the sum near 2.
					currentVolume = ((channel1_Output1 ? channel1_Phase * channel1_Volume : 0) + (channel2_Output1 ? channel2_Phase * channel2_Volume : 0) + (channel3_Output1 ? (channel3_Phase * channel3_Volume) / 15 : 0) + (channel4_Output1 ? channel4_Phase * channel4_Volume : 0) + (digitalFix ? output1Volume : 0)) / 420f * output1Volume + ((channel1_Output2 ? channel1_Phase * channel1_Volume : 0) + (channel2_Output2 ? channel2_Phase * channel2_Volume : 0) + (channel3_Output2 ? (channel3_Phase * channel3_Volume) / 15 : 0) + (channel4_Output2 ? channel4_Phase * channel4_Volume : 0) + (digitalFix ? output2Volume : 0)) / 420f * output2Volume;
				}
				// An event stamped with the device's current time is queued only when the level
				// changes.
				if (lastVolume != currentVolume)
				{
					sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, currentVolume);
					lastVolume = currentVolume;
				}
			}
		}
		
		/// <summary>
		/// Called from the main thread we are being saved from emulation
		/// </summary>
		/// <param name="snapshot">Where to save to</param>
		public bool GetSnapshot(Snapshot snapshot)
		{
			// Fields are written in a fixed order, and SetSnapshot reads them back in the same
			// order with matching types; a field added here needs a read at the same position
			// there.
			snapshot.Write(displayEnabled);
			snapshot.Write(drawBackground);
			snapshot.Write(drawSprites);
			snapshot.Write(drawWindow);
			snapshot.Write(bigSprites);
			snapshot.Write(frameCycle);
			snapshot.Write(scanLineCycle);
			snapshot.Write(scanLine);
			snapshot.Write(scanLineCompare);
			snapshot.Write(scanLineCompared);
			snapshot.Write(modeFlag);
			snapshot.Write(tileMapTable);
			snapshot.Write(tileDataTable);
			snapshot.Write(windowTileMapTable);
			snapshot.Write(scrollY);
			snapshot.Write(scrollX);
			snapshot.Write(windowY);
			snapshot.Write(windowX);
			// windowScanLine and serialIrqCounter are written only under windowFix and
			// serialIrqFix, so a snapshot loads correctly only with the same settings.
			if (windowFix) snapshot.Write(windowScanLine);
			
			snapshot.Write(soundEnabled);
			snapshot.Write(output1Volume);
			snapshot.Write(output2Volume);

			snapshot.Write(channel1_Active);
			snapshot.Write(channel2_Active);
			snapshot.Write(channel3_Active);
			snapshot.Write(channel4_Active);

			snapshot.Write(channel1_Output1);
			snapshot.Write(channel1_Output2);
			snapshot.Write(channel2_Output1);
			snapshot.Write(channel2_Output2);
			snapshot.Write(channel3_Output1);
			snapshot.Write(channel3_Output2);
			snapshot.Write(channel4_Output1);
			snapshot.Write(channel4_Output2);
			
			snapshot.Write(soundCycle);
			snapshot.Write(soundUpdateCycle);
			snapshot.Write(frequencySweepCycle);
			snapshot.Write(volumeSweepCycle);
			
			snapshot.Write(channel1_Counter);
			snapshot.Write(channel1_Frequency);
			snapshot.Write(channel1_Volume);
			snapshot.Write(channel1_Length);
			snapshot.Write(channel1_Phase);
			snapshot.Write(channel1_Time);
			snapshot.Write(channel1_Infinite);
			snapshot.Write(channel1_Sweep);
			snapshot.Write(channel1_SweepCounter);
			snapshot.Write(channel1_Envelope);
			snapshot.Write(channel1_EnvelopeCounter);

			snapshot.Write(channel2_Counter);
			snapshot.Write(channel2_Frequency);
			snapshot.Write(channel2_Volume);
			snapshot.Write(channel2_Length);
			snapshot.Write(channel2_Phase);
			snapshot.Write(channel2_Time);
			snapshot.Write(channel2_Infinite);
			snapshot.Write(channel2_Envelope);
			snapshot.Write(channel2_EnvelopeCounter);

			snapshot.Write(channel3_Playback);
			snapshot.Write(channel3_Counter);
			snapshot.Write(channel3_Frequency);
			snapshot.Write(channel3_Volume);
			snapshot.Write(channel3_Length);
			snapshot.Write(channel3_Phase);
			snapshot.Write(channel3_Time);
			snapshot.Write(channel3_Infinite);
			snapshot.Write(channel3_SamplePosition);

			snapshot.Write(channel4_Counter);
			snapshot.Write(channel4_Frequency);
			snapshot.Write(channel4_Volume);
			snapshot.Write(channel4_Length);
			snapshot.Write(channel4_Phase);
			snapshot.Write(channel4_Time);
			snapshot.Write(channel4_Infinite);
			snapshot.Write(channel4_Envelope);
			snapshot.Write(channel4_EnvelopeCounter);
			snapshot.Write(channel4_NoiseRegister);

			snapshot.Write(inputMode);
			
			snapshot.Write(divider);
			snapshot.Write(dividerCycle);
			snapshot.Write(timer);
			snapshot.Write(timerModulo);
			snapshot.Write(timerControl);
			snapshot.Write(timerCycle);
			if (serialIrqFix) snapshot.Write(serialIrqCounter);

			snapshot.Write(interruptEnable);
			snapshot.Write(interruptFlag);
			snapshot.Write(statIRQHBlankEnabled);
			snapshot.Write(statIRQHBlankFlag);
			snapshot.Write(statIRQVBlankEnabled);
			snapshot.Write(statIRQVBlankFlag);
			snapshot.Write(statIRQOAMEnabled);
			snapshot.Write(statIRQOAMFlag);
			snapshot.Write(statIRQCoincidenceEnabled);
			snapshot.Write(statIRQCoincidenceFlag);
			
			// Palettes are saved as resolved colours, not as register bytes.
			snapshot.Write(backgroundPalette);
			snapshot.Write(sprite0Palette);
			snapshot.Write(sprite1Palette);

			return true;
		}

		/// <summary>
		/// Called from the main thread we are being restored from emulation
		/// </summary>
		/// <param name="snapshot">Where to restore from</param>
		public bool SetSnapshot(Snapshot snapshot)
		{
			// Mirrors GetSnapshot. The reader calls must match the written types: modeFlag, the
			// sweep and envelope fields and the scroll and window bytes use ReadByte, and the tile
			// tables use ReadUShort.
			displayEnabled = snapshot.ReadBoolean();
			drawBackground = snapshot.ReadBoolean();
			drawSprites = snapshot.ReadBoolean();
			drawWindow = snapshot.ReadBoolean();
			bigSprites = snapshot.ReadBoolean();
			frameCycle = snapshot.ReadInt();
			scanLineCycle = snapshot.ReadInt();
			scanLine = snapshot.ReadInt();
			scanLineCompare = snapshot.ReadInt();
			scanLineCompared = snapshot.ReadBoolean();
			modeFlag = snapshot.ReadByte();
			tileMapTable = snapshot.ReadUShort();
			tileDataTable = snapshot.ReadUShort();
			windowTileMapTable = snapshot.ReadUShort();
			scrollY = snapshot.ReadByte();
			scrollX = snapshot.ReadByte();
			windowY = snapshot.ReadByte();
			// windowY_ is not stored, so it takes the restored windowY.
			windowY_ = windowY;
			windowX = snapshot.ReadByte();
			if (windowFix) windowScanLine = snapshot.ReadByte();

			soundEnabled = snapshot.ReadBoolean();
			output1Volume = snapshot.ReadInt();
			output2Volume = snapshot.ReadInt();

			channel1_Active = snapshot.ReadBoolean();
			channel2_Active = snapshot.ReadBoolean();
			channel3_Active = snapshot.ReadBoolean();
			channel4_Active = snapshot.ReadBoolean();

			channel1_Output1 = snapshot.ReadBoolean();
			channel1_Output2 = snapshot.ReadBoolean();
			channel2_Output1 = snapshot.ReadBoolean();
			channel2_Output2 = snapshot.ReadBoolean();
			channel3_Output1 = snapshot.ReadBoolean();
			channel3_Output2 = snapshot.ReadBoolean();
			channel4_Output1 = snapshot.ReadBoolean();
			channel4_Output2 = snapshot.ReadBoolean();
			
			soundCycle = snapshot.ReadInt();
			soundUpdateCycle = snapshot.ReadInt();
			frequencySweepCycle = snapshot.ReadInt();
			volumeSweepCycle = snapshot.ReadInt();

			channel1_Counter = snapshot.ReadInt();
			channel1_Frequency = snapshot.ReadInt();
			channel1_Volume = snapshot.ReadInt();
			channel1_Length = snapshot.ReadInt();
			channel1_Phase = snapshot.ReadInt();
			channel1_Time = snapshot.ReadInt();
			channel1_Infinite = snapshot.ReadBoolean();
			channel1_Sweep = snapshot.ReadByte();
			channel1_SweepCounter = snapshot.ReadInt();
			channel1_Envelope = snapshot.ReadByte();
			channel1_EnvelopeCounter = snapshot.ReadInt();

			channel2_Counter = snapshot.ReadInt();
			channel2_Frequency = snapshot.ReadInt();
			channel2_Volume = snapshot.ReadInt();
			channel2_Length = snapshot.ReadInt();
			channel2_Phase = snapshot.ReadInt();
			channel2_Time = snapshot.ReadInt();
			channel2_Infinite = snapshot.ReadBoolean();
			channel2_Envelope = snapshot.ReadByte();
			channel2_EnvelopeCounter = snapshot.ReadInt();

			channel3_Playback = snapshot.ReadBoolean();
			channel3_Counter = snapshot.ReadInt();
			channel3_Frequency = snapshot.ReadInt();
			channel3_Volume = snapshot.ReadInt();
			channel3_Length = snapshot.ReadInt();
			channel3_Phase = snapshot.ReadInt();
			channel3_Time = snapshot.ReadInt();
			channel3_Infinite = snapshot.ReadBoolean();
			channel3_SamplePosition = snapshot.ReadInt();

			channel4_Counter = snapshot.ReadInt();
			channel4_Frequency = snapshot.ReadInt();
			channel4_Volume = snapshot.ReadInt();
			channel4_Length = snapshot.ReadInt();
			channel4_Phase = snapshot.ReadInt();
			channel4_Time = snapshot.ReadInt();
			channel4_Infinite = snapshot.ReadBoolean();
			channel4_Envelope = snapshot.ReadByte();
			channel4_EnvelopeCounter = snapshot.ReadInt();
			channel4_NoiseRegister = snapshot.ReadInt();

			inputMode = snapshot.ReadInt();
			
			divider = snapshot.ReadByte();
			dividerCycle = snapshot.ReadInt();
			timer = snapshot.ReadByte();
			timerModulo = snapshot.ReadByte();
			timerControl = snapshot.ReadByte();
			timerCycle = snapshot.ReadInt();
			if (serialIrqFix) serialIrqCounter = snapshot.ReadInt();

			interruptEnable = snapshot.ReadByte();
			interruptFlag = snapshot.ReadByte();
			statIRQHBlankEnabled = snapshot.ReadBoolean();
			statIRQHBlankFlag = snapshot.ReadBoolean();
			statIRQVBlankEnabled = snapshot.ReadBoolean();
			statIRQVBlankFlag = snapshot.ReadBoolean();
			statIRQOAMEnabled = snapshot.ReadBoolean();
			statIRQOAMFlag = snapshot.ReadBoolean();
			statIRQCoincidenceEnabled = snapshot.ReadBoolean();
			statIRQCoincidenceFlag = snapshot.ReadBoolean();
			
			snapshot.ReadColors(backgroundPalette);
			snapshot.ReadColors(sprite0Palette);
			snapshot.ReadColors(sprite1Palette);
			// joypad goes back to the 0xFF marker, so the next divider tick does not raise a
			// joypad request from a stale comparison.
			joypad = 0xFF;
			return true;
		}
		
		/// <summary>
		/// Fills rows of a list that must already hold enough entries, since rows are only assigned
		/// by index. A row's Status is true when checkState is null or the value differs from
		/// checkState.
		/// </summary>
		public bool GetDisplayStatus(List< DataValue > dataBlock, GB_VDSC checkState)
		{
			int i = -1;
			dataBlock[ ++i ].Data = "Status";
			dataBlock[ i ].Value = displayEnabled ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || displayEnabled != checkState.displayEnabled;
			dataBlock[ ++i ].Data = "Background";
			dataBlock[ i ].Value = drawBackground ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || drawBackground != checkState.drawBackground;
			dataBlock[ ++i ].Data = "Sprites";
			dataBlock[ i ].Value = drawSprites ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || drawSprites != checkState.drawSprites;
			dataBlock[ ++i ].Data = "Window";
			dataBlock[ i ].Value = drawWindow ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || drawWindow != checkState.drawWindow;
			dataBlock[ ++i ].Data = "Sprite size";
			dataBlock[ i ].Value = bigSprites ? "8x16" : "8x8";
			dataBlock[ i ].Status = checkState == null || bigSprites != checkState.bigSprites;
			// Rows with Data set to null act as separators; their other members are left as they
			// were.
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Tile Map";
			dataBlock[ i ].Value = tileMapTable.ToString("X4");
			dataBlock[ i ].Status = checkState == null || tileMapTable != checkState.tileMapTable;
			dataBlock[ ++i ].Data = "Tile Data";
			dataBlock[ i ].Value = tileDataTable.ToString("X4");
			dataBlock[ i ].Status = checkState == null || tileDataTable != checkState.tileDataTable;
			dataBlock[ ++i ].Data = "W-Tile Map";
			dataBlock[ i ].Value = windowTileMapTable.ToString("X4");
			dataBlock[ i ].Status = checkState == null || windowTileMapTable != checkState.windowTileMapTable;
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Scroll YX";
			dataBlock[ i ].Value = scrollY.ToString() + "," + scrollX.ToString();
			dataBlock[ i ].Status = checkState == null || (scrollY != checkState.scrollY || scrollX != checkState.scrollX);
			dataBlock[ ++i ].Data = "Window YX";
			dataBlock[ i ].Value = windowY.ToString() + "," + windowX.ToString();
			dataBlock[ i ].Status = checkState == null || (windowY != checkState.windowY || windowX != checkState.windowX);
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Frame";
			dataBlock[ i ].Value = display.counter.ToString();
			dataBlock[ i ].Status = checkState == null || display.counter != checkState.display.counter;
			dataBlock[ ++i ].Data = "Frame cycle";
			dataBlock[ i ].Value = frameCycle.ToString();
			dataBlock[ i ].Status = checkState == null || frameCycle != checkState.frameCycle;
			dataBlock[ ++i ].Data = "Line cycle";
			dataBlock[ i ].Value = scanLineCycle.ToString();
			dataBlock[ i ].Status = checkState == null || scanLineCycle != checkState.scanLineCycle;
			dataBlock[ ++i ].Data = "Scanline";
			dataBlock[ i ].Value = scanLine.ToString();
			dataBlock[ i ].Status = checkState == null || scanLine != checkState.scanLine;
			dataBlock[ ++i ].Data = "Scanline CMP";
			dataBlock[ i ].Value = scanLineCompare.ToString();
			dataBlock[ i ].Status = checkState == null || scanLineCompare != checkState.scanLineCompare;
			dataBlock[ ++i ].Data = "Mode";
			switch (modeFlag)
			{
				case MODE_HBLANK: dataBlock[ i ].Value = "H-BLANK"; break;
				case MODE_VBLANK: dataBlock[ i ].Value = "V-BLANK"; break;
				case MODE_READING_OAM: dataBlock[ i ].Value = "OAM"; break;
				case MODE_READING_VRAM: dataBlock[ i ].Value = "VRAM"; break;
			}
			dataBlock[ i ].Status = checkState == null || modeFlag != checkState.modeFlag;
			dataBlock[ ++i ].Data = "Coincidence";
			dataBlock[ i ].Value = scanLineCompare == scanLine ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || (scanLineCompare == scanLine) != (checkState.scanLineCompare == checkState.scanLine);
			dataBlock[ ++i ].Data = null;
			// Heading rows are marked with Status true.
			dataBlock[ ++i ].Data = "Interrupts";
			dataBlock[ i ].Status = true;
			dataBlock[ ++i ].Data = "VBlank";
			dataBlock[ i ].Value = (BitLogic.IsSet(IRQ_VBLANK, interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_VBLANK, interruptFlag) ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (BitLogic.IsSet(IRQ_VBLANK, interruptEnable) != BitLogic.IsSet(IRQ_VBLANK, checkState.interruptEnable) || BitLogic.IsSet(IRQ_VBLANK, interruptFlag) != BitLogic.IsSet(IRQ_VBLANK, checkState.interruptFlag));
			dataBlock[ ++i ].Data = "LDC STAT";
			dataBlock[ i ].Value = (BitLogic.IsSet(IRQ_LCD_STAT, interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_LCD_STAT, interruptFlag) ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (BitLogic.IsSet(IRQ_LCD_STAT, interruptEnable) != BitLogic.IsSet(IRQ_LCD_STAT, checkState.interruptEnable) || BitLogic.IsSet(IRQ_LCD_STAT, interruptFlag) != BitLogic.IsSet(IRQ_LCD_STAT, checkState.interruptFlag));
			dataBlock[ ++i ].Data = "- HBlank";
			dataBlock[ i ].Value = (statIRQHBlankEnabled ? "On" : "Off") + "/" + (statIRQHBlankFlag ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (statIRQHBlankEnabled != checkState.statIRQHBlankEnabled || statIRQHBlankFlag != checkState.statIRQHBlankFlag);
			dataBlock[ ++i ].Data = "- VBlank";
			dataBlock[ i ].Value = (statIRQVBlankEnabled ? "On" : "Off") + "/" + (statIRQVBlankFlag ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (statIRQVBlankEnabled != checkState.statIRQVBlankEnabled || statIRQVBlankFlag != checkState.statIRQVBlankFlag);
			dataBlock[ ++i ].Data = "- OAM";
			dataBlock[ i ].Value = (statIRQOAMEnabled ? "On" : "Off") + "/" + (statIRQOAMFlag ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (statIRQOAMEnabled != checkState.statIRQOAMEnabled || statIRQOAMFlag != checkState.statIRQOAMFlag);
			dataBlock[ ++i ].Data = "- Coinc";
			dataBlock[ i ].Value = (statIRQCoincidenceEnabled ? "On" : "Off") + "/" + (statIRQCoincidenceFlag ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (statIRQCoincidenceEnabled != checkState.statIRQCoincidenceEnabled || statIRQCoincidenceFlag != checkState.statIRQCoincidenceFlag);
			dataBlock[ ++i ].Data = "Timer";
			dataBlock[ i ].Value = (BitLogic.IsSet(IRQ_TIMER, interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_TIMER, interruptFlag) ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (BitLogic.IsSet(IRQ_TIMER, interruptEnable) != BitLogic.IsSet(IRQ_TIMER, checkState.interruptEnable) || BitLogic.IsSet(IRQ_TIMER, interruptFlag) != BitLogic.IsSet(IRQ_TIMER, checkState.interruptFlag));
			dataBlock[ ++i ].Data = "Serial";
			dataBlock[ i ].Value = (BitLogic.IsSet(IRQ_SERIAL, interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_SERIAL, interruptFlag) ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (BitLogic.IsSet(IRQ_SERIAL, interruptEnable) != BitLogic.IsSet(IRQ_SERIAL, checkState.interruptEnable) || BitLogic.IsSet(IRQ_SERIAL, interruptFlag) != BitLogic.IsSet(IRQ_SERIAL, checkState.interruptFlag));
			dataBlock[ ++i ].Data = "Joypad";
			dataBlock[ i ].Value = (BitLogic.IsSet(IRQ_JOYPAD, interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_JOYPAD, interruptFlag) ? "Set" : "Clr");
			dataBlock[ i ].Status = checkState == null || (BitLogic.IsSet(IRQ_JOYPAD, interruptEnable) != BitLogic.IsSet(IRQ_JOYPAD, checkState.interruptEnable) || BitLogic.IsSet(IRQ_JOYPAD, interruptFlag) != BitLogic.IsSet(IRQ_JOYPAD, checkState.interruptFlag));
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Input";
			switch(inputMode)
			{
				case 3: dataBlock[ i ].Value = "None"; break;
				case 2: dataBlock[ i ].Value = "Cursors"; break;
				case 1: dataBlock[ i ].Value = "Buttons"; break;
				case 0: dataBlock[ i ].Value = "Both"; break;
			}
			dataBlock[ i ].Status = checkState == null || inputMode != checkState.inputMode;
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Timer";
			dataBlock[ i ].Status = true;
			dataBlock[ ++i ].Data = "Status";
			dataBlock[ i ].Value = BitLogic.IsSet(1 << 2, timerControl) ? "On" : "Off";
			dataBlock[ ++i ].Data = "Speed";
			// Speed shows the period in cycles, for example 16 when the control's low bits are 01.
			dataBlock[ i ].Value = TIMER_CYCLES[timerControl & 3].ToString();
			dataBlock[ i ].Status = checkState == null || TIMER_CYCLES[timerControl & 3] != TIMER_CYCLES[checkState.timerControl & 3];
			dataBlock[ ++i ].Data = "Value";
			dataBlock[ i ].Value = timer.ToString() + "/" + timerModulo.ToString();
			dataBlock[ i ].Status = checkState == null || timer != checkState.timer;
			
			return true;
		}
		/// <summary>
		/// Lists all 40 entries from 0xFE00 in order, five rows each: separator, priority,
		/// position, tile and palette, and flip. That makes 200 rows. The list grows on demand, and
		/// rows past the last one used are removed after the loop.
		/// </summary>
		public bool GetSpriteStatus(List< DataValue > dataBlock, GB_VDSC checkState)
		{
			int index = -1;
			ushort spriteBank = 0xFE00;
			for(int i = 0; i < 40; i++)
			{
				// A row is added only when the index about to be used would be past the end.
				if (index >= dataBlock.Count - 1)
				{
					dataBlock.Add(new DataValue() { Status = false });
				}
				dataBlock[ ++index ].Data = null;
				
				// Positions are shown with the same -16 and -8 offsets that Draw_ScanLine applies.
				int y = (int)memory.cell[spriteBank++] - 16;
				int x = (int)memory.cell[spriteBank++] - 8;
				byte tileNumber = memory.cell[spriteBank++];
				byte flags = memory.cell[spriteBank++];
				
				if (index >= dataBlock.Count - 1)
				{
					dataBlock.Add(new DataValue() { Status = false });
				}
				dataBlock[ ++index ].Data = "Priority";
				dataBlock[ index ].Value = ((flags >> 7) & 1) == 0 ? "Above" : "Behind";
				dataBlock[ index ].Status = false;
				
				if (index >= dataBlock.Count - 1)
				{
					dataBlock.Add(new DataValue() { Status = false });
				}
				dataBlock[ ++index ].Data = "Position";
				dataBlock[ index ].Value = y.ToString() + "," + x.ToString();
				dataBlock[ index ].Status = false;
				
				if (index >= dataBlock.Count - 1)
				{
					dataBlock.Add(new DataValue() { Status = false });
				}
				dataBlock[ ++index ].Data = "Tile/Pal";
				dataBlock[ index ].Value = (tileNumber).ToString() + "/" + ((flags >> 4) & 1).ToString();
				dataBlock[ index ].Status = false;
				
				if (index >= dataBlock.Count - 1)
				{
					dataBlock.Add(new DataValue() { Status = false });
				}
				dataBlock[ ++index ].Data = "Flip Y/X";
				dataBlock[ index ].Value = (((flags >> 6) & 1) == 0 ? "No" : "Yes") + "/" + (((flags >> 5) & 1) == 0 ? "No" : "Yes");
				dataBlock[ index ].Status = false;
			}
			
			while (dataBlock.Count > index + 1) dataBlock.RemoveAt(index + 1);
			return true;
		}
		/// <summary>
		/// Like GetDisplayStatus, this assigns into a pre-sized list by index and flags values that
		/// differ from checkState.
		/// </summary>
		public bool GetSoundStatus(List< DataValue > dataBlock, GB_VDSC checkState)
		{
			int i = -1;
			dataBlock[ ++i ].Data = "Status";
			dataBlock[ i ].Value = soundEnabled ? "On" : "Off";
			dataBlock[ i ].Status = checkState == null || soundEnabled != checkState.soundEnabled;
			dataBlock[ ++i ].Data = "Output 1 Vol.";
			dataBlock[ i ].Value = output1Volume.ToString();
			dataBlock[ i ].Status = checkState == null || output1Volume != checkState.output1Volume;
			dataBlock[ ++i ].Data = "Output 2 Vol.";
			dataBlock[ i ].Value = output2Volume.ToString();
			dataBlock[ i ].Status = checkState == null || output2Volume != checkState.output2Volume;

			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Channel1";
			dataBlock[ i ].Value = channel1_Active ? "Playing" : "Stopped";
			dataBlock[ i ].Status = checkState == null || (channel1_Active != checkState.channel1_Active);
			
			dataBlock[ ++i ].Data = "Frequency";
			// The shown frequency is 131072 / (2048 - f); f = 1024 gives 128. Register writes and
			// the sweep keep f within 0..2047, so the divisor is at least 1.
			dataBlock[ i ].Value = (PHASE_CYCLES / (FREQUENCY_SWEEP_CYCLES - channel1_Frequency)).ToString();
			dataBlock[ i ].Status = checkState == null || (channel1_Frequency != checkState.channel1_Frequency);
			
			dataBlock[ ++i ].Data = "Volume";
			dataBlock[ i ].Value = channel1_Volume.ToString();
			dataBlock[ i ].Status = checkState == null || (channel1_Volume != checkState.channel1_Volume);
			
			dataBlock[ ++i ].Data = "Envelope";
			dataBlock[ i ].Value = (channel1_Envelope & 7) == 0 ? "Off" : (BitLogic.IsSet(1 << 3, channel1_Envelope) ? "Inc" : "Dec") + " (" + (channel1_Envelope & 7).ToString() + ")";
			dataBlock[ i ].Status = checkState == null || (channel1_Envelope != checkState.channel1_Envelope);
			
			dataBlock[ ++i ].Data = "Sweep";
			dataBlock[ i ].Value = (channel1_Sweep & 7) == 0 || (channel1_Sweep & 112) == 0 ? "Off" : (BitLogic.IsSet(1 << 3, channel1_Sweep) ? "Inc" : "Dec") +
			" (" + ((channel1_Sweep >> 4) & 7).ToString() + ")";
			dataBlock[ i ].Status = checkState == null || (channel1_Sweep != checkState.channel1_Sweep);

			dataBlock[ ++i ].Data = "Output 1/2";
			dataBlock[ i ].Value = (channel1_Output1 ? "On" : "Off") + "/" + (channel1_Output2 ? "On" : "Off");
			dataBlock[ i ].Status = checkState == null || (channel1_Output1 != checkState.channel1_Output1 || channel1_Output2 != checkState.channel1_Output2);
			
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Channel2";
			dataBlock[ i ].Value = channel2_Active ? "Playing" : "Stopped";
			dataBlock[ i ].Status = checkState == null || (channel2_Active != checkState.channel2_Active);

			dataBlock[ ++i ].Data = "Frequency";
			dataBlock[ i ].Value = (PHASE_CYCLES / (FREQUENCY_SWEEP_CYCLES - channel2_Frequency)).ToString();
			dataBlock[ i ].Status = checkState == null || (channel2_Frequency != checkState.channel2_Frequency);
			
			dataBlock[ ++i ].Data = "Volume";
			dataBlock[ i ].Value = channel2_Volume.ToString();
			dataBlock[ i ].Status = checkState == null || (channel2_Volume != checkState.channel2_Volume);
			
			dataBlock[ ++i ].Data = "Envelope";
			dataBlock[ i ].Value = (channel2_Envelope & 7) == 0 ? "Off" : (BitLogic.IsSet(1 << 3, channel2_Envelope) ? "Inc" : "Dec") + " (" + (channel2_Envelope & 7).ToString() + ")";
			dataBlock[ i ].Status = checkState == null || (channel2_Envelope != checkState.channel2_Envelope);

			dataBlock[ ++i ].Data = "Output 1/2";
			dataBlock[ i ].Value = (channel2_Output1 ? "On" : "Off") + "/" + (channel2_Output2 ? "On" : "Off");
			dataBlock[ i ].Status = checkState == null || (channel2_Output1 != checkState.channel2_Output1 || channel2_Output2 != checkState.channel2_Output2);
			
			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Channel3";
			dataBlock[ i ].Value = channel3_Active && channel3_Playback ? "Playing" : "Stopped";
			dataBlock[ i ].Status = checkState == null || (channel3_Active != checkState.channel3_Active);

			dataBlock[ ++i ].Data = "Frequency";
			// Channel 3 uses 65536 instead, half the tone channels' figure.
			dataBlock[ i ].Value = (65536 / (FREQUENCY_SWEEP_CYCLES - channel3_Frequency)).ToString();
			dataBlock[ i ].Status = checkState == null || (channel3_Frequency != checkState.channel3_Frequency);
			
			dataBlock[ ++i ].Data = "Volume";
			dataBlock[ i ].Value = channel3_Volume.ToString();
			dataBlock[ i ].Status = checkState == null || (channel3_Volume != checkState.channel3_Volume);

			dataBlock[ ++i ].Data = "Output 1/2";
			dataBlock[ i ].Value = (channel3_Output1 ? "On" : "Off") + "/" + (channel3_Output2 ? "On" : "Off");
			dataBlock[ i ].Status = checkState == null || (channel3_Output1 != checkState.channel3_Output1 || channel3_Output2 != checkState.channel3_Output2);

			dataBlock[ ++i ].Data = null;
			dataBlock[ ++i ].Data = "Channel4";
			dataBlock[ i ].Value = channel4_Active ? "Playing" : "Stopped";
			dataBlock[ i ].Status = checkState == null || (channel4_Active != checkState.channel4_Active);
			
			dataBlock[ ++i ].Data = "Frequency";
			// A zero noise period is shown as if it were 1, so the division never divides by zero.
			dataBlock[ i ].Value = (PHASE_CYCLES / (channel4_Frequency == 0 ? 1 : channel4_Frequency)).ToString();
			dataBlock[ i ].Status = checkState == null || (channel4_Frequency != checkState.channel4_Frequency);
			
			dataBlock[ ++i ].Data = "Volume";
			dataBlock[ i ].Value = channel4_Volume.ToString();
			dataBlock[ i ].Status = checkState == null || (channel4_Volume != checkState.channel4_Volume);
			
			dataBlock[ ++i ].Data = "Envelope";
			dataBlock[ i ].Value = (channel4_Envelope & 7) == 0 ? "Off" : (BitLogic.IsSet(1 << 3, channel4_Envelope) ? "Inc" : "Dec") + " (" + (channel4_Envelope & 7).ToString() + ")";
			dataBlock[ i ].Status = checkState == null || (channel4_Envelope != checkState.channel4_Envelope);
			
			dataBlock[ ++i ].Data = "Output 1/2";
			dataBlock[ i ].Value = (channel4_Output1 ? "On" : "Off") + "/" + (channel4_Output2 ? "On" : "Off");
			dataBlock[ i ].Status = checkState == null || (channel4_Output1 != checkState.channel4_Output1 || channel4_Output2 != checkState.channel4_Output2);
			return true;
		}
		
		/// <summary>
		/// Appends a register name to a line's comment when its $ operand minus memoryLocation
		/// matches an offset. The subtraction is unsigned, so operands below memoryLocation wrap to
		/// large values that match no case.
		/// </summary>
		public void Disassemble(List< ProgramLine > programCode)
		{
			for (int i = 0; i < programCode.Count; i++)
			{
				ProgramLine programLine = programCode[i];
				switch((uint)Text.FindHex(programLine.Instruction, "$") - memoryLocation)
				{
					case INPUT_PORT: programLine.Comment += "; INPUT_PORT"; break;
					
					case SERIAL_TRANSFER_DATA: programLine.Comment += "; SERIAL_DATA"; break;
					case SERIAL_TRANSFER_CONTROL: programLine.Comment += "; SERIAL_CONTROL"; break;

					case DIVIDER_REGISTER: programLine.Comment += "; DIVIDER_REGISTER"; break;
					case TIMER_COUNTER: programLine.Comment += "; TIMER_COUNTER"; break;
					case TIMER_MODULO: programLine.Comment += "; TIMER_MODULO"; break;
					case TIMER_CONTROL: programLine.Comment += "; TIMER_CONTROL"; break;

					case INTERRUPT_FLAG: programLine.Comment += "; INTERRUPT_FLAG"; break;

					case CHANNEL1_SWEEP: programLine.Comment += "; CHANNEL1_SWEEP"; break;
					case CHANNEL1_LENGTH_WAVE: programLine.Comment += "; CHANNEL1_LENGTH_WAVE"; break;
					case CHANNEL1_VOLUME_ENVELOPE: programLine.Comment += "; CHANNEL1_VOLUME_ENVELOPE"; break;
					case CHANNEL1_FREQUENCY_LOW: programLine.Comment += "; CHANNEL1_FREQUENCY_LOW"; break;
					case CHANNEL1_FREQUENCY_HIGH: programLine.Comment += "; CHANNEL1_FREQUENCY_HIGH"; break;

					case CHANNEL2_LENGTH_WAVE: programLine.Comment += "; CHANNEL2_LENGTH_WAVE"; break;
					case CHANNEL2_VOLUME_ENVELOPE: programLine.Comment += "; CHANNEL2_VOLUME_ENVELOPE"; break;
					case CHANNEL2_FREQUENCY_LOW: programLine.Comment += "; CHANNEL2_FREQUENCY_LOW"; break;
					case CHANNEL2_FREQUENCY_HIGH: programLine.Comment += "; CHANNEL2_FREQUENCY_HIGH"; break;

					case CHANNEL3_SOUND_ONOFF: programLine.Comment += "; CHANNEL3_SOUND_ONOFF"; break;
					case CHANNEL3_SOUND_LENGTH: programLine.Comment += "; CHANNEL3_SOUND_LENGTH"; break;
					case CHANNEL3_VOLUME: programLine.Comment += "; CHANNEL3_VOLUME"; break;
					case CHANNEL3_FREQUENCY_LOW: programLine.Comment += "; CHANNEL3_FREQUENCY_LOW"; break;
					case CHANNEL3_FREQUENCY_HIGH: programLine.Comment += "; CHANNEL3_FREQUENCY_HIGH"; break;

					case CHANNEL4_SOUND_LENGTH: programLine.Comment += "; CHANNEL4_SOUND_LENGTH"; break;
					case CHANNEL4_VOLUME_ENVELOPE: programLine.Comment += "; CHANNEL4_VOLUME_ENVELOPE"; break;
					case CHANNEL4_FREQUENCY: programLine.Comment += "; CHANNEL4_FREQUENCY"; break;
					case CHANNEL4_MISCELLANEOUS: programLine.Comment += "; CHANNEL4_MISCELLANEOUS"; break;
					
					case SOUND_OUTPUT_CONTROL: programLine.Comment += "; SOUND_OUTPUT_CONTROL"; break;
					case SOUND_OUTPUT_SELECTION: programLine.Comment += "; SOUND_OUTPUT_SELECTION"; break;
					case SOUND_ONOFF: programLine.Comment += "; SOUND_ONOFF"; break;

					case WAVE_PATTERN_RAM_0: programLine.Comment += "; WAVE_PATTERN_0"; break;
					case WAVE_PATTERN_RAM_1: programLine.Comment += "; WAVE_PATTERN_1"; break;
					case WAVE_PATTERN_RAM_2: programLine.Comment += "; WAVE_PATTERN_2"; break;
					case WAVE_PATTERN_RAM_3: programLine.Comment += "; WAVE_PATTERN_3"; break;
					case WAVE_PATTERN_RAM_4: programLine.Comment += "; WAVE_PATTERN_4"; break;
					case WAVE_PATTERN_RAM_5: programLine.Comment += "; WAVE_PATTERN_5"; break;
					case WAVE_PATTERN_RAM_6: programLine.Comment += "; WAVE_PATTERN_6"; break;
					case WAVE_PATTERN_RAM_7: programLine.Comment += "; WAVE_PATTERN_7"; break;
					case WAVE_PATTERN_RAM_8: programLine.Comment += "; WAVE_PATTERN_8"; break;
					case WAVE_PATTERN_RAM_9: programLine.Comment += "; WAVE_PATTERN_9"; break;
					case WAVE_PATTERN_RAM_A: programLine.Comment += "; WAVE_PATTERN_A"; break;
					case WAVE_PATTERN_RAM_B: programLine.Comment += "; WAVE_PATTERN_B"; break;
					case WAVE_PATTERN_RAM_C: programLine.Comment += "; WAVE_PATTERN_C"; break;
					case WAVE_PATTERN_RAM_D: programLine.Comment += "; WAVE_PATTERN_D"; break;
					case WAVE_PATTERN_RAM_E: programLine.Comment += "; WAVE_PATTERN_E"; break;
					case WAVE_PATTERN_RAM_F: programLine.Comment += "; WAVE_PATTERN_F"; break;

					case LCD_CONTROL: programLine.Comment += "; LCD_CONTROL"; break;
					case LCD_STATUS: programLine.Comment += "; LCD_STATUS"; break;
					case LCD_SCROLL_Y: programLine.Comment += "; LCD_SCROLL_Y"; break;
					case LCD_SCROLL_X: programLine.Comment += "; LCD_SCROLL_X"; break;
					case LCD_SCANLINE: programLine.Comment += "; LCD_SCANLINE"; break;
					case LCD_SCANLINE_COMPARE: programLine.Comment += "; LCD_SCANLINE_COMPARE"; break;
					case LCD_OAM_DMA_TRANSFER: programLine.Comment += "; LCD_OAM_DMA_TRANSFER"; break;
					case LCD_BACKGROUND_PALETTE: programLine.Comment += "; LCD_BACKGROUND_PALETTE"; break;
					case LCD_SPRITE0_PALETTE: programLine.Comment += "; LCD_SPRITE0_PALETTE"; break;
					case LCD_SPRITE1_PALETTE: programLine.Comment += "; LCD_SPRITE1_PALETTE"; break;
					case LCD_WINDOW_Y: programLine.Comment += "; LCD_WINDOW_Y"; break;
					case LCD_WINDOW_X: programLine.Comment += "; LCD_WINDOW_X"; break;

					// Only Disassemble names BOOTROM_ONOFF; Memory_Reading and Memory_Writing send
					// that offset to their log lines.
					case BOOTROM_ONOFF: programLine.Comment += "; BOOTROM_ONOFF"; break;

					case INTERRUPT_ENABLE: programLine.Comment += "; INTERRUPT_ENABLE"; break;
				}
			}
		}
    }
}
