/*
 * Emulates the memory-mapped I/O block of a Game Boy Color at memoryLocation: joypad, serial,
 * divider and timer, four sound channels, LCD timing and line drawing, colour palette RAM, VRAM
 * DMA and interrupt dispatch. Memory_Writing decodes the byte already stored at a register address
 * into private fields. For the registers it handles, Memory_Reading writes live field values back
 * into the same memory cell, so memory.cell and the fields stay in step. Run advances that state
 * in two-cycle steps: it draws lines through Draw_ScanLine, feeds volume events through
 * Update_Sound, then raises and hands pending interrupts to device.cpu. The constructor reads
 * per-program options from the XML children Sound, Graphics, Serial and Timer. GetSnapshot and
 * SetSnapshot save and restore state in one shared order, and the Get*Status and Disassemble
 * methods only read it.
 */
using System;
using System.Collections.Generic;

using System.Xml;

using Pantheon.Utils;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Emulators
{
    /// <summary>
    /// One instance is made per device, because the constructor assigns device.display and
    /// device.sound and a second instance would replace both. All timing, sound and interrupt state
    /// lives in the fields below and changes only through the register handlers, Run and
    /// SetSnapshot.
    /// </summary>
    public class GBC_VDSC
    {
        /// <summary>
        /// Register offsets relative to memoryLocation. Memory_Reading, Memory_Writing and
        /// Disassemble subtract memoryLocation from an absolute address and switch on these values.
        /// INTERRUPT_ENABLE at 0xFF is the highest offset, so the block spans 0x100 addresses.
        /// </summary>
        public const uint INPUT_PORT = 0x00;
        public const uint SERIAL_TRANSFER_DATA = 0x01;
        public const uint SERIAL_TRANSFER_CONTROL = 0x02;
        public const uint DIVIDER_REGISTER = 0x04;
        public const uint TIMER_COUNTER = 0x05;
        public const uint TIMER_MODULO = 0x06;
        public const uint TIMER_CONTROL = 0x07;
        public const uint INTERRUPT_FLAG = 0x0F;
        public const uint CHANNEL1_SWEEP = 0x10;
        public const uint CHANNEL1_LENGTH_WAVE = 0x11;
        public const uint CHANNEL1_VOLUME_ENVELOPE = 0x12;
        public const uint CHANNEL1_FREQUENCY_LOW = 0x13;
        public const uint CHANNEL1_FREQUENCY_HIGH = 0x14;
        public const uint CHANNEL2_LENGTH_WAVE = 0x16;
        public const uint CHANNEL2_VOLUME_ENVELOPE = 0x17;
        public const uint CHANNEL2_FREQUENCY_LOW = 0x18;
        public const uint CHANNEL2_FREQUENCY_HIGH = 0x19;
        public const uint CHANNEL3_SOUND_ONOFF = 0x1A;
        public const uint CHANNEL3_SOUND_LENGTH = 0x1B;
        public const uint CHANNEL3_VOLUME = 0x1C;
        public const uint CHANNEL3_FREQUENCY_LOW = 0x1D;
        public const uint CHANNEL3_FREQUENCY_HIGH = 0x1E;
        public const uint CHANNEL4_SOUND_LENGTH = 0x20;
        public const uint CHANNEL4_VOLUME_ENVELOPE = 0x21;
        public const uint CHANNEL4_FREQUENCY = 0x22;
        public const uint CHANNEL4_MISCELLANEOUS = 0x23;
        public const uint SOUND_OUTPUT_CONTROL = 0x24;
        public const uint SOUND_OUTPUT_SELECTION = 0x25;
        public const uint SOUND_ONOFF = 0x26;
        /// <summary>
        /// The sixteen wave pattern bytes hold 32 four-bit samples for channel 3. Update_Sound
        /// reads them from the fixed address 0xFF30, so these offsets match that read only when
        /// memoryLocation is 0xFF00.
        /// </summary>
        public const uint WAVE_PATTERN_RAM_0 = 0x30;
        public const uint WAVE_PATTERN_RAM_1 = 0x31;
        public const uint WAVE_PATTERN_RAM_2 = 0x32;
        public const uint WAVE_PATTERN_RAM_3 = 0x33;
        public const uint WAVE_PATTERN_RAM_4 = 0x34;
        public const uint WAVE_PATTERN_RAM_5 = 0x35;
        public const uint WAVE_PATTERN_RAM_6 = 0x36;
        public const uint WAVE_PATTERN_RAM_7 = 0x37;
        public const uint WAVE_PATTERN_RAM_8 = 0x38;
        public const uint WAVE_PATTERN_RAM_9 = 0x39;
        public const uint WAVE_PATTERN_RAM_A = 0x3A;
        public const uint WAVE_PATTERN_RAM_B = 0x3B;
        public const uint WAVE_PATTERN_RAM_C = 0x3C;
        public const uint WAVE_PATTERN_RAM_D = 0x3D;
        public const uint WAVE_PATTERN_RAM_E = 0x3E;
        public const uint WAVE_PATTERN_RAM_F = 0x3F;
        public const uint LCD_CONTROL = 0x40;
        public const uint LCD_STATUS = 0x41;
        public const uint LCD_SCROLL_Y = 0x42;
        public const uint LCD_SCROLL_X = 0x43;
        public const uint LCD_SCANLINE = 0x44;
        public const uint LCD_SCANLINE_COMPARE = 0x45;
        public const uint LCD_OAM_DMA_TRANSFER = 0x46;
        public const uint LCD_BACKGROUND_PALETTE = 0x47;
        public const uint LCD_SPRITE0_PALETTE = 0x48;
        public const uint LCD_SPRITE1_PALETTE = 0x49;
        public const uint LCD_WINDOW_Y = 0x4A;
        public const uint LCD_WINDOW_X = 0x4B;
        public const uint KEY1_SPEED_SWITCH = 0x4D;
        public const uint VRAM_BANK = 0x4F;
        public const uint BOOTROM_ONOFF = 0x50;
        public const uint LCD_VRAM_DMA_TRANSFER_SRCH = 0x51;
        public const uint LCD_VRAM_DMA_TRANSFER_SRCL = 0x52;
        public const uint LCD_VRAM_DMA_TRANSFER_DSTH = 0x53;
        public const uint LCD_VRAM_DMA_TRANSFER_DSTL = 0x54;
        public const uint LCD_VRAM_DMA_TRANSFER_SIZE = 0x55;
        public const uint INFRARED_COMMUNICATION = 0x56;
        public const uint LCD_BACKGROUND_PALETTE_IDX = 0x68;
        public const uint LCD_BACKGROUND_PALETTE_COL = 0x69;
        public const uint LCD_SPRITE_PALETTE_IDX = 0x6A;
        public const uint LCD_SPRITE_PALETTE_COL = 0x6B;
        public const uint RAM_BANK = 0x70;
        public const uint INTERRUPT_ENABLE = 0xFF;

        /// <summary>
        /// Draw_ScanLine writes SCREEN_WIDTH pixels per line into display.activeSurface at row
        /// scanLine. Run stops drawing at display.height, which the Graphics displayHeight
        /// attribute may set to a value other than SCREEN_HEIGHT.
        /// </summary>
        public const int SCREEN_WIDTH = 160;
        public const int SCREEN_HEIGHT = 144;
        public const float SCREEN_ASPECT_RATIO = 1.4f;

        /// <summary>
        /// Fill colour for lines drawn while the display is off and the clearWhite option is set.
        /// 0xF8 in every channel is also what UpdatePalette yields for r = g = b = 31, for example
        /// R = (13·31 + 2·31 + 31) &gt;&gt; 1 = 248.
        /// </summary>
        private static Color White = new Color(0xF8, 0xF8, 0xF8);

        /// <summary>
        /// Frame timing is in the cycle units Run receives. A line lasts 456 cycles. VBLANK_CYCLE
        /// is 144 × 456 = 65664, where the 144 visible lines end, and FRAME_CYCLES is 154 × 456 =
        /// 70224, which leaves ten lines of vertical blank before frameCycle wraps.
        /// </summary>
        private const int FRAME_CYCLES = 70224;
        private const int SCANLINE_CYCLES = 456;
        private const int VBLANK_CYCLE = 65664;

        /// <summary>
        /// Values of modeFlag, reported in the low two bits of LCD_STATUS reads. Run sets them by
        /// position in the line: cycles 0–203 give MODE_HBLANK, 204–283 MODE_READING_OAM and
        /// 284–455 MODE_READING_VRAM. MODE_VBLANK is set once frameCycle reaches the vertical blank
        /// threshold and holds for the rest of the frame.
        /// </summary>
        private const byte MODE_HBLANK = 0;
        private const byte MODE_VBLANK = 1;
        private const byte MODE_READING_OAM = 2;
        private const byte MODE_READING_VRAM = 3;

        /// <summary>
        /// Bits of interruptFlag and interruptEnable. Run hands over one pending, enabled source
        /// per CPU state check and tries them from the lowest bit upward, so VBLANK wins over
        /// LCD_STAT, then TIMER, SERIAL and JOYPAD.
        /// </summary>
        private const byte IRQ_VBLANK = 0x01;
        private const byte IRQ_LCD_STAT = 0x02;
        private const byte IRQ_TIMER = 0x04;
        private const byte IRQ_SERIAL = 0x08;
        private const byte IRQ_JOYPAD = 0x10;

        /// <summary>
        /// SAMPLE_RATE goes to the Sound object. SOUND_CYCLES scales register lengths so that one
        /// length step is 0x40000 / 0x100 = 1024 sound ticks. PHASE_CYCLES (0x20000) is used only
        /// by GetSoundStatus to turn a period into a displayed frequency.
        /// </summary>
        private const int SAMPLE_RATE = 44100;
        private const int SOUND_CYCLES = 0x40000;
        private const int PHASE_CYCLES = (SOUND_CYCLES >> 1);
        /// <summary>
        /// FREQUENCY_SWEEP_CYCLES has two roles: it is the period base, so a square channel flips
        /// phase after 2048 − frequency ticks, and it is the number of ticks between sweep steps.
        /// VOLUME_SWEEP_CYCLES is the number of ticks between envelope steps. A tick is an
        /// Update_Sound call with soundCycle 0, which happens every 16 cycles.
        /// </summary>
        private const int FREQUENCY_SWEEP_CYCLES = 2048;
        private const int VOLUME_SWEEP_CYCLES = 4096;

        /// <summary>
        /// inputMode values come from bits 4–5 of a write to INPUT_PORT. A clear bit selects a key
        /// group, so 3 selects none and 0 selects both. SELECT_BUTTON_KEYS and
        /// SELECT_DIRECTION_KEYS also serve as the bit masks 0x01 and 0x02 for the two lowest key
        /// lines.
        /// </summary>
        private const int SELECT_NONE = 3;
        private const int SELECT_DIRECTION_KEYS = 2;
        private const int SELECT_BUTTON_KEYS = 1;
        private const int SELECT_BOTH_KEYS = 0;

        /// <summary>
        /// Cycles per timer step, indexed by timerControl &amp; 0x03. For example, a control value
        /// of 0x05 enables the timer (bit 0x04) and picks index 1, so the counter steps every 16
        /// cycles.
        /// </summary>
        public int[] TIMER_CYCLES = { 1024, 16, 64, 256 };

        /// <summary>
        /// Decoded from LCD_CONTROL writes and read by Draw_ScanLine. normalPriorities is bit 0x01
        /// and decides whether background and window pixels mark drawBuffer at all.
        /// </summary>
        private bool displayEnabled;
        private bool drawSprites;
        private bool drawWindow;
        private bool bigSprites;
        private bool normalPriorities;

        // Fixes
        private bool clearDisabledDisplay;
        /// <summary>
        /// Option flags and numbers from attributes of the Graphics element. Each is set only in
        /// the constructor and picks an alternate branch in Run, Draw_ScanLine or the register
        /// handlers; false or zero keeps the default branch.
        /// </summary>
        private bool clearDisabledDisplayWhite;
        private bool delayedUpdate;
        /// <summary>
        /// Program counter range from the delayedUpdateAt attribute. When the start is nonzero, at
        /// each line end Run sets delayedUpdate from whether the CPU's program counter lies inside
        /// the range, bounds included.
        /// </summary>
        private UInt16 delayedUpdateStart;
        private UInt16 delayedUpdateEnd;
        private bool fixedUpdate;
        private bool fixedUpdateNoWindow;
        private bool fixedUpdateIntro;
        private bool displayResetFix;
        private bool displayDisabledFix;
        private bool displayScanLineFix;
        private bool displayScanLineDelayed;
        /// <summary>
        /// When displayScanLineCompareFix is nonzero, a compare value of 0 also matches every line
        /// above that number in Run's coincidence check. When displayScanLineCycle is nonzero, the
        /// coincidence interrupt waits until scanLineCycle passes it.
        /// </summary>
        private int displayScanLineCompareFix;
        private int displayScanLineCycle;
        private bool displayIrqFix;
        private bool displayIrqFlagFix;
        private bool displayIrqStatusFix;
        private bool displayignoreIrqOAM;
        /// <summary>
        /// Timing state that Run advances in steps of 2. frameCycle counts through the whole frame,
        /// scanLineCycle counts from 0 to 456, and scanLine counts from 0 upward through the
        /// vertical blank lines.
        /// </summary>
        private int frameCycle;
        private int scanLineCycle;
        private int scanLine;
        private int scanLineCompare;
        /// <summary>
        /// Set once the coincidence check has fired on the current line. It is cleared when the
        /// line changes or the frame wraps, so a matching compare value raises LCD_STAT once per
        /// line.
        /// </summary>
        private bool scanLineCompared;
        /// <summary>
        /// Cycle offsets from the Graphics element, added to FRAME_CYCLES and VBLANK_CYCLE in Run's
        /// equality tests on counters that move in steps of 2.
        /// </summary>
        private int frameCyclesFix;
        private int vblankCyclesFix;

        /// <summary>
        /// Public bank number shown by GetDisplayStatus. Draw_ScanLine does not read it and takes
        /// the active bank from the device instead.
        /// </summary>
        public byte activeVRAMBank;

        /// <summary>
        /// Per-pixel marks for the line being drawn, cleared at the start of each Draw_ScanLine.
        /// 0x01 marks an opaque background pixel, 0x02 an opaque window pixel, and 0x04 a tile
        /// whose attribute has bit 0x80 set. The sprite pass reads these marks to decide whether a
        /// sprite may cover the pixel.
        /// </summary>
        private byte[] drawBuffer = new byte[SCREEN_WIDTH];

        private byte modeFlag = MODE_READING_OAM;
        /// <summary>
        /// The defaults match an LCD_CONTROL value with bits 0x08, 0x10 and 0x40 clear. With
        /// tileDataTable at 0x8800, tile numbers are read as signed around 0x9000; with 0x8000 they
        /// are unsigned.
        /// </summary>
        private UInt16 tileMapTable = 0x9800;
        private UInt16 tileDataTable = 0x8800;
        private UInt16 windowTileMapTable = 0x9800;
        private byte scrollY, scrollX;
        /// <summary>
        /// With windowUpdateFix, an LCD_WINDOW_Y write goes to windowY_ and is copied into windowY
        /// only at the frame wrap, so a write in mid-frame takes effect on the next frame.
        /// </summary>
        private byte windowY, windowY_, windowX;
        /// <summary>
        /// Row counter inside the window, used instead of scanLine − windowY when windowFix is on.
        /// It resets at the frame wrap and advances after each window line that is not an extra
        /// update. Some window register writes reset it or bump it.
        /// </summary>
        private byte windowScanLine;
        private bool windowFix;
        private bool windowScanlineFix;
        private bool windowUpdateFix;
        private bool windowTransparencyFix;
        /// <summary>
        /// Program counter value from the Graphics element. An LCD_WINDOW_Y write made while the
        /// CPU is at this address also advances windowScanLine; zero disables this.
        /// </summary>
        private UInt16 increaseWindowScanLineAt;

        /// <summary>
        /// Both default to -1, which disables them. forcedUpdateAt is a program counter value at
        /// which Run redraws the current line. fixedUpdateAt is a scan line number at which Run
        /// redraws the previous line.
        /// </summary>
        int forcedUpdateAt = -1;
        int fixedUpdateAt = -1;

        // DMA
        private UInt16 dmaSourceAddress, dmaDestinationAddress;
        /// <summary>
        /// dmaTransferSize is the last requested length and dmaTransferCounter the bytes still to
        /// copy. Both are multiples of 16, and every step lowers the counter by exactly 16, so it
        /// reaches exactly 0.
        /// </summary>
        private UInt16 dmaTransferSize, dmaTransferCounter;
        /// <summary>
        /// Counts cycles toward the next 16-byte block of a general transfer; one block moves every
        /// 8 cycles.
        /// </summary>
        private int dmaTransferCycle;
        private bool dmaHBlankMode;
        private bool fastDMA;
        private bool safeDMA;
        private bool delayedHDMA;
        private bool dmaTransferCounterFix;
        /// <summary>
        /// Number of HBlank steps to skip before an HBlank transfer starts copying. A size write
        /// sets it to 1 when delayedHDMA is on.
        /// </summary>
        private byte dmaHBlankModeDelay;

        /// <summary>
        /// Mirrors bit 7 of SOUND_ONOFF. When it is false, Update_Sound still runs every channel
        /// but sends a volume of 0.
        /// </summary>
        private bool soundEnabled;
        /// <summary>
        /// Master levels 0–7 for the two outputs, from SOUND_OUTPUT_CONTROL. Update_Sound
        /// multiplies each side's mix by its level.
        /// </summary>
        private int output1Volume;
        private int output2Volume;

        /// <summary>
        /// True while the channel's Time is above zero (for channel 3, also while playback is on).
        /// Update_Sound refreshes these flags, and SOUND_ONOFF reads report them in bits 0–3.
        /// </summary>
        private bool channel1_Active;
        private bool channel2_Active;
        private bool channel3_Active;
        private bool channel4_Active;

        /// <summary>
        /// Square channel 1 state. Volume is 0–15. Length is the tick count for the programmed
        /// length; 0x10000 = (0x40 − 0) × 1024 is the value for length 0. Time is the ticks left,
        /// and Infinite stops it from counting down. Counter counts ticks toward the next flip of
        /// Phase between 0 and 1, and Frequency is the 11-bit period value.
        /// </summary>
        private int channel1_Volume = 15;
        private int channel1_Length = 0x10000;
        private bool channel1_Infinite = true;
        private int channel1_Counter;
        private int channel1_Frequency;
        private int channel1_Phase;
        private int channel1_Time;

        /// <summary>
        /// Raw sweep register: bits 0–2 are the shift, bit 3 the direction, and bits 4–6 the number
        /// of sweep periods between steps. SweepCounter counts those periods down.
        /// </summary>
        private byte channel1_Sweep;
        private int channel1_SweepCounter;

        /// <summary>
        /// Low nibble of the envelope register: bits 0–2 are the step period in envelope periods
        /// and bit 3 the direction. EnvelopeCounter counts down to the next step.
        /// </summary>
        private byte channel1_Envelope;
        private int channel1_EnvelopeCounter;

        /// <summary>
        /// Square channel 2 state, laid out like channel 1 but without a frequency sweep.
        /// </summary>
        private int channel2_Volume = 15;
        private int channel2_Length = 0x10000;
        private bool channel2_Infinite = true;
        private int channel2_Counter;
        private int channel2_Frequency;
        private int channel2_Phase;
        private int channel2_Time;

        private byte channel2_Envelope;
        private int channel2_EnvelopeCounter;

        /// <summary>
        /// Wave channel 3 state. Playback mirrors bit 7 of CHANNEL3_SOUND_ONOFF and must be true
        /// for the channel to advance. Volume is one of 0, 15, 7 or 3. Length is (0x100 − value) ×
        /// 1024 ticks, so 0x40000 is the value for 0. SamplePosition is the index 0–31 of the next
        /// four-bit sample, and Phase holds the current sample value.
        /// </summary>
        private bool channel3_Playback;
        private int channel3_Volume = 15;
        private int channel3_Length = 0x40000;
        private bool channel3_Infinite = true;
        private int channel3_Counter;
        private int channel3_Frequency;
        private int channel3_Phase;
        private int channel3_Time;
        private int channel3_SamplePosition;

        /// <summary>
        /// Noise channel 4 state. Frequency is the number of ticks between shifts of NoiseRegister,
        /// whose bit 0 becomes Phase. The feedback is the XOR of the bits at NoiseTapBit1 and
        /// NoiseTapBit2, inserted at bit NoiseFeedbackBit: 14, or 7 when CHANNEL4_FREQUENCY has bit
        /// 0x08 set.
        /// </summary>
        private int channel4_Volume = 15;
        private int channel4_Length = 0x10000;
        private bool channel4_Infinite = true;
        private int channel4_Counter;
        private int channel4_Frequency;
        private int channel4_Phase;
        private int channel4_Time;
        private int channel4_NoiseRegister = 0x8000;
        private int channel4_NoiseTapBit1;
        private int channel4_NoiseTapBit2 = 1;
        private int channel4_NoiseFeedbackBit = 14;

        private byte channel4_Envelope;
        private int channel4_EnvelopeCounter;

        /// <summary>
        /// Routing from SOUND_OUTPUT_SELECTION, one flag per channel: the Output1 flags come from
        /// bits 0–3 and the Output2 flags from bits 4–7.
        /// </summary>
        private bool channel1_Output1, channel1_Output2;
        private bool channel2_Output1, channel2_Output2;
        private bool channel3_Output1, channel3_Output2;
        private bool channel4_Output1, channel4_Output2;

        /// <summary>
        /// The last volume passed to sound.AddEvent, so Update_Sound adds an event only when the
        /// mix changes.
        /// </summary>
        private float lastVolume;

        /// <summary>
        /// Options from attributes of the Sound element, set only in the constructor.
        /// </summary>
        private bool soundOnOffFix;
        private bool soundResetAtOff;
        private bool soundPlaybackResetAtOff;
        private bool soundCounterResetFix;
        private bool digitalFix;
        private bool soundInfinity1Fix;
        private bool soundInfinity2Fix;
        private bool soundNoiseFix;
        private bool soundNoiseSkip;
        private bool soundEnvelopeFix;
        private bool soundEnvelopeFix_;
        private bool soundWaveFix;
        private bool soundFrequency3Fix;
        private bool soundFrequency3ResetFix;

        /// <summary>
        /// soundCycle runs 2, 4, … 14, 0 with each two-cycle step of Run, so it is 0 once every 16
        /// cycles. soundUpdateCycle counts those ticks up to 4 and then triggers a new mix, once
        /// every 64 cycles. The sweep counters count ticks up to FREQUENCY_SWEEP_CYCLES and
        /// VOLUME_SWEEP_CYCLES.
        /// </summary>
        private int soundCycle, soundUpdateCycle;
        private int frequencySweepCycle, volumeSweepCycle;

        /// <summary>
        /// joypad holds the key bits from the last divider-step poll in Run. 0xFF means no poll has
        /// happened since start or since SetSnapshot, and the first poll after that never raises a
        /// joypad interrupt.
        /// </summary>
        private int inputMode = SELECT_NONE;
        private Byte joypad = 0xFF;
        /// <summary>
        /// divider goes up by one each time dividerCycle passes 0x100 cycles, and any write to
        /// DIVIDER_REGISTER clears it.
        /// </summary>
        private byte divider;
        private int dividerCycle;

        /// <summary>
        /// Timer counter, reload value and control byte. timerCycle gathers cycles toward the next
        /// step while control bit 0x04 is set.
        /// </summary>
        private byte timer;
        private byte timerModulo;
        private byte timerControl;
        private int timerCycle;

        private bool timerResetFix;

        /// <summary>
        /// interruptFlag holds pending IRQ_* bits. Run raises bits with |= and clears a handed-over
        /// bit by subtracting it. The subtraction clears only that bit because it always comes
        /// right after a check that the bit is set.
        /// </summary>
        private byte interruptEnable;
        private byte interruptFlag;

        /// <summary>
        /// The Enabled flags come from LCD_STATUS writes. LCD_STATUS reads report either these or
        /// the matching Flag fields, depending on displayIrqStatusFix.
        /// </summary>
        private bool statIRQHBlankEnabled, statIRQHBlankFlag;
        private bool statIRQVBlankEnabled, statIRQVBlankFlag;
        private bool statIRQOAMEnabled, statIRQOAMFlag;
        private bool statIRQCoincidenceEnabled, statIRQCoincidenceFlag;

        /// <summary>
        /// Serial options and state from the Serial element. After a transfer start,
        /// serialIrqCounter counts cycles down from serialIrqDelay and raises IRQ_SERIAL when it
        /// reaches zero or below. serialIrqValue indexes serialIrqValues, the bytes that reads of
        /// SERIAL_TRANSFER_DATA return in turn.
        /// </summary>
        private bool serialIrqFix;
        private int serialIrqCounter;
        private int serialIrqDelay = 1024;
        private byte[] serialIrqValues = { 0xFF };
        private bool serialStatusFix;
        private bool serialClockFix;
        private int serialIrqValue;

        /// <summary>
        /// Colour palette RAM. Each 64-byte set holds 8 palettes × 4 colours × 2 bytes, which
        /// UpdatePalette decodes into 32 colours. The index picks the byte used by the next data
        /// read or write; with autoincrement on, it wraps from 63 to 0.
        /// </summary>
        private int backgroundPaletteIndex;
        private bool backgroundPaletteAutoincrement;
        private byte[] backgroundPaletteData = new byte[64];
        private Color[] backgroundPalette = new Color[32];

        private int spritePaletteIndex;
        private bool spritePaletteAutoincrement;
        private byte[] spritePaletteData = new byte[64];
        private Color[] spritePalette = new Color[32];

        /// <summary>
        /// When false, writes to LCD_BACKGROUND_PALETTE and LCD_SPRITE0_PALETTE are ignored. When
        /// true, they rebuild the first four colours of the colour palettes.
        /// </summary>
        private bool monochromePalleteAllowed;
        private bool paletteIndexReadFix;

        /// <summary>
        /// Every UpdatePalette call sets colorChanged, and Run clears it after a fixed-update
        /// redraw. blockLineIRQ holds back the LCD_STAT branch of the first dispatch in Run after a
        /// fast DMA with safeDMA, until the line reaches MODE_READING_VRAM.
        /// </summary>
        private bool colorChanged;
        private bool blockLineIRQ;

        /// <summary>
        /// Draw_ScanLine lets a sprite cover a pixel marked 0x04 or more only in two cases: its x
        /// is at or below spritePrioritiesFix, or spritePrioritiesTestFix is on and the mark is not
        /// exactly 0x04.
        /// </summary>
        private int spritePrioritiesFix;
        private bool spritePrioritiesTestFix;

        /// <summary>
        /// device supplies the CPU, the controller and the shared memory. memory.cell is the flat
        /// address space that the register handlers read and write, and memoryLocation is the
        /// absolute address of offset 0.
        /// </summary>
        public Device device;
        public Memory memory;
        public uint memoryLocation;

        /// <summary>
        /// Second VRAM store, taken from the device. Draw_ScanLine reads the inactive bank from
        /// here at address − 0x8000 + bank × 0x2000, and reads the active bank from memory.cell at
        /// its normal address.
        /// </summary>
        public Memory vram;

        public Display display;
        public Sound sound;

        /// <summary>
        /// Reads the program's options from device.programElem and builds the display and sound
        /// outputs. Options only switch behaviours on; register state starts from the field
        /// initialisers.
        /// </summary>
        public GBC_VDSC(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;

            // The cast requires the device to be a Nintendo_GameBoyColor. Draw_ScanLine and the
            // input code cast it again for the active bank and for the select and start buttons.
            this.vram = ((Nintendo_GameBoyColor)device).vram;

            // A SCREEN_WIDTH × SCREEN_HEIGHT display is created and given to the device here. It
            // is replaced below when the Graphics element sets displayHeight.
            this.display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, (Color[])null, SCREEN_ASPECT_RATIO, false);
            this.device.display = this.display;

            float soundVolume = 1;
            // Every attribute of the Sound element is a presence flag except volume, which scales
            // the Sound object created at the end of the constructor. Without the element the
            // volume stays at 1.
            if (DOM.HasChild(device.programElem, "Sound"))
            {
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                    soundVolume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "onOffFix"))
                    this.soundOnOffFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "resetAtOff"))
                    this.soundResetAtOff = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "playbackResetAtOff"))
                    this.soundPlaybackResetAtOff = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "counterResetFix"))
                    this.soundCounterResetFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "digitalFix"))
                    this.digitalFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "infinity1Fix"))
                    this.soundInfinity1Fix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "infinity2Fix"))
                    this.soundInfinity2Fix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseFix"))
                    this.soundNoiseFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseSkip"))
                    this.soundNoiseSkip = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "envelopeFix"))
                    this.soundEnvelopeFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "envelopeFix_"))
                    this.soundEnvelopeFix_ = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "waveFix"))
                    this.soundWaveFix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "frequency3Fix"))
                    this.soundFrequency3Fix = true;
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "frequency3ResetFix"))
                    this.soundFrequency3ResetFix = true;
                // Passes the wave pattern base address and 0x10. 0x10 is the value of
                // CHANNEL1_SWEEP and equals the count of wave pattern bytes.
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "randomize"))
                    this.memory.Randomize(this.memoryLocation + WAVE_PATTERN_RAM_0, (uint)CHANNEL1_SWEEP);
            }

            // Presence attributes become flags directly. Numeric attributes are read only when
            // present, so missing ones keep 0, or the -1 that disables forcedUpdateAt and
            // fixedUpdateAt.
            if (DOM.HasChild(device.programElem, "Graphics"))
            {
                XmlElement graphicsProgramElem = DOM.GetChild(device.programElem, "Graphics");
                this.clearDisabledDisplay = DOM.HasAttribute(graphicsProgramElem, "clear");
                this.clearDisabledDisplayWhite = DOM.HasAttribute(graphicsProgramElem, "clearWhite");
                this.delayedUpdate = DOM.HasAttribute(graphicsProgramElem, "delayedUpdate");
                this.fixedUpdate = DOM.HasAttribute(graphicsProgramElem, "fixedUpdate");
                this.fixedUpdateNoWindow = DOM.HasAttribute(graphicsProgramElem, "fixedUpdateNoWindow");
                this.fixedUpdateIntro = DOM.HasAttribute(graphicsProgramElem, "fixedUpdateIntro");
                this.monochromePalleteAllowed = DOM.HasAttribute(graphicsProgramElem, "monochromePalleteAllowed");
                this.paletteIndexReadFix = DOM.HasAttribute(graphicsProgramElem, "paletteIndexReadFix");
                this.displayResetFix = DOM.HasAttribute(graphicsProgramElem, "resetFix");
                this.displayDisabledFix = DOM.HasAttribute(graphicsProgramElem, "displayDisabledFix");
                this.displayScanLineFix = DOM.HasAttribute(graphicsProgramElem, "scanLineFix");
                this.displayScanLineDelayed = DOM.HasAttribute(graphicsProgramElem, "scanLineDelayed");
                this.displayIrqFix = DOM.HasAttribute(graphicsProgramElem, "irqFix");
                this.displayIrqFlagFix = DOM.HasAttribute(graphicsProgramElem, "irqFlagFix");
                this.displayIrqStatusFix = DOM.HasAttribute(graphicsProgramElem, "irqStatusFix");
                this.displayignoreIrqOAM = DOM.HasAttribute(graphicsProgramElem, "ignoreIrqOAM");
                this.windowFix = DOM.HasAttribute(graphicsProgramElem, "windowFix");
                this.windowScanlineFix = DOM.HasAttribute(graphicsProgramElem, "windowScanlineFix");
                this.windowUpdateFix = DOM.HasAttribute(graphicsProgramElem, "windowUpdateFix");
                this.windowTransparencyFix = DOM.HasAttribute(graphicsProgramElem, "windowTransparencyFix");
                this.fastDMA = DOM.HasAttribute(graphicsProgramElem, "fastDMA");
                this.safeDMA = DOM.HasAttribute(graphicsProgramElem, "safeDMA");
                this.delayedHDMA = DOM.HasAttribute(graphicsProgramElem, "delayedHDMA");
                this.dmaTransferCounterFix = DOM.HasAttribute(graphicsProgramElem, "dmaTransferCounterFix");
                this.spritePrioritiesTestFix = DOM.HasAttribute(graphicsProgramElem, "spritePrioritiesTestFix");
                if (DOM.HasAttribute(graphicsProgramElem, "frameCyclesFix"))
                    this.frameCyclesFix = DOM.GetAttributeInt(graphicsProgramElem, "frameCyclesFix");
                if (DOM.HasAttribute(graphicsProgramElem, "vblankCyclesFix"))
                    this.vblankCyclesFix = DOM.GetAttributeInt(graphicsProgramElem, "vblankCyclesFix");
                if (DOM.HasAttribute(graphicsProgramElem, "scanLineCompareFix"))
                    this.displayScanLineCompareFix = DOM.GetAttributeInt(graphicsProgramElem, "scanLineCompareFix");
                if (DOM.HasAttribute(graphicsProgramElem, "scanLineCycle"))
                    this.displayScanLineCycle = DOM.GetAttributeInt(graphicsProgramElem, "scanLineCycle");
                if (DOM.HasAttribute(graphicsProgramElem, "spritePrioritiesFix"))
                    this.spritePrioritiesFix = DOM.GetAttributeInt(graphicsProgramElem, "spritePrioritiesFix");
                if (DOM.HasAttribute(graphicsProgramElem, "forceUpdateAt"))
                    forcedUpdateAt = DOM.GetAttributeInt(graphicsProgramElem, "forceUpdateAt");
                if (DOM.HasAttribute(graphicsProgramElem, "fixedUpdateAt"))
                    fixedUpdateAt = DOM.GetAttributeInt(graphicsProgramElem, "fixedUpdateAt");
                // A different display height changes how many lines Run draws, since drawing stops
                // at display.height. The line timing itself stays at 144 visible lines.
                if (DOM.HasAttribute(graphicsProgramElem, "displayHeight"))
                {
                    this.display = new Display(SCREEN_WIDTH, DOM.GetAttributeInt(graphicsProgramElem, "displayHeight"), (Color[])null, SCREEN_ASPECT_RATIO, false);
                    this.device.display = this.display;
                }
                // Both attributes are ranges. increaseWindowScanLineAt keeps only the lower bound,
                // while delayedUpdateAt keeps both bounds as the program counter window that Run
                // checks.
                if (DOM.HasAttribute(graphicsProgramElem, "increaseWindowScanLineAt"))
                    this.increaseWindowScanLineAt = (UInt16)DOM.GetAttributeRangeMin(graphicsProgramElem, "increaseWindowScanLineAt");
                if (DOM.HasAttribute(graphicsProgramElem, "delayedUpdateAt"))
                {
                    this.delayedUpdateStart = (UInt16)DOM.GetAttributeRangeMin(graphicsProgramElem, "delayedUpdateAt");
                    this.delayedUpdateEnd = (UInt16)DOM.GetAttributeRangeMax(graphicsProgramElem, "delayedUpdateAt");
                }

                // Some options imply others: windowScanlineFix turns windowFix on, and
                // fixedUpdateNoWindow turns fixedUpdate on. Later code tests only the broader flag
                // for the shared behaviour.
                if (this.windowScanlineFix)
                    this.windowFix = true;
                if (this.fixedUpdateNoWindow)
                    this.fixedUpdate = true;
            }

            if (DOM.HasChild(device.programElem, "Serial"))
            {
                XmlElement serialProgramElem = DOM.GetChild(device.programElem, "Serial");
                this.serialIrqFix = DOM.HasAttribute(serialProgramElem, "irqFix");
                // irqFix may carry a hex string with two digits per byte, which replaces the
                // default single 0xFF reply. For example "12AB" gives the bytes 0x12 and 0xAB,
                // which SERIAL_TRANSFER_DATA reads then return in turn.
                if (this.serialIrqFix && (DOM.GetAttributeValue(serialProgramElem, "irqFix") != ""))
                {
                    string irqValues = DOM.GetAttributeValue(serialProgramElem, "irqFix");
                    this.serialIrqValues = new byte[irqValues.Length / 2];
                    // Each pass parses one two-character pair as base 16 with a "0x" prefix and
                    // stores it at half the string index.
                    for (int i = 0; i < irqValues.Length; i += 2)
                    {
                        Int32 num = Convert.ToInt32("0x" + irqValues.Substring(i, 2), 16);
                        this.serialIrqValues[i / 2] = (byte)num;
                    }
                }
                // delay is the number of cycles between a serial transfer start and IRQ_SERIAL;
                // the default is 1024.
                if (DOM.HasAttribute(serialProgramElem, "delay"))
                    this.serialIrqDelay = DOM.GetAttributeInt(serialProgramElem, "delay");
                this.serialStatusFix = DOM.HasAttribute(serialProgramElem, "statusFix");
                this.serialClockFix = DOM.HasAttribute(serialProgramElem, "clockFix");
            }

            // With resetFix set, enabling the timer does not reload the counter from timerModulo.
            if (DOM.HasChild(device.programElem, "Timer"))
            {
                XmlElement timerProgramElem = DOM.GetChild(device.programElem, "Timer");
                this.timerResetFix = DOM.HasAttribute(timerProgramElem, "resetFix");
            }

            // Created last, once the volume from the Sound element is known. Update_Sound drives
            // it only through VOLUME events.
            this.sound = new Sound(1, SAMPLE_RATE, soundVolume);
            this.device.sound = this.sound;
        }

        /// <summary>
        /// Refreshes the memory cell at location with live state for the register at that offset,
        /// so the stored byte matches the emulated value. Registers whose cell already holds the
        /// right byte, such as scroll or mono palette registers, are left as written.
        /// </summary>
        public void Memory_Reading(UInt32 location)
        {
            Byte value;
            // Unsigned subtraction: a location below memoryLocation wraps to a large offset and
            // reaches the default case.
            UInt32 offset = location - this.memoryLocation;

            switch (offset)
            {
                case INPUT_PORT:
                    value = this.memory.ReadByte(location);
                    // Each of the four key lines combines one button with one direction. The
                    // condition passed to SetBit is true when every selected group has its key on
                    // this line released; a group that is not selected never holds the line. The
                    // first line pairs button1 (button2 when swapped) with right, the second pairs
                    // button2 with left, the third pairs select with up, and the fourth pairs
                    // start with down.
                    value = (Byte)(BitLogic.SetBit(SELECT_BUTTON_KEYS,
                        (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) ||
                        (this.device.controller.swappedButtons ? device.controller.player[0].button2 : this.device.controller.player[0].button1) == false) &&
                        (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) ||
                        this.device.controller.player[0].right == false), value));
                    value = (Byte)(BitLogic.SetBit(SELECT_DIRECTION_KEYS,
                        (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) ||
                        (this.device.controller.swappedButtons ? device.controller.player[0].button1 : this.device.controller.player[0].button2) == false) &&
                        (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) ||
                        this.device.controller.player[0].left == false), value));
                    value = (Byte)(BitLogic.SetBit(0x04,
                        (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) || (((Nintendo_GameBoyColor)(this.device)).selectBtn.Pressed == false && this.device.controller.player[0].button4 == false)) &&
                        (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) || this.device.controller.player[0].up == false), value));
                    value = (Byte)(BitLogic.SetBit(0x08,
                        (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) || (((Nintendo_GameBoyColor)(this.device)).startBtn.Pressed == false && this.device.controller.player[0].button3 == false)) &&
                        (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) || this.device.controller.player[0].down == false), value));
                    // With the controller's fix flag, at most one line reads as held. The lowest
                    // clear bit forces the other three bits high, so the later checks find them
                    // set. For example, a low nibble of 0b1100 has bit 0 clear and becomes 0b1110.
                    if (device.controller.fix)
                    {
                        if (BitLogic.IsClear(SELECT_BUTTON_KEYS, value)) value |= 0x0E;
                        if (BitLogic.IsClear(SELECT_DIRECTION_KEYS, value)) value |= 0x0D;
                        if (BitLogic.IsClear(0x04, value)) value |= 0x0B;
                        if (BitLogic.IsClear(0x08, value)) value |= 0x07;
                    }
                    memory.WriteByte(location, value);
                    break;
                // With serialIrqFix, each read returns the next byte of serialIrqValues and wraps
                // to the first after the last. Otherwise the cell keeps whatever was last stored
                // in it.
                case SERIAL_TRANSFER_DATA:
                    if (serialIrqFix)
                    {
                        memory.WriteByte(location, serialIrqValues[serialIrqValue]);
                        serialIrqValue++;
                        serialIrqValue %= serialIrqValues.Length;
                    }
                    break;
                // Bit 7 reads back as clear unless serialStatusFix is set, so the transfer start
                // bit written by the program does not stay in later reads.
                case SERIAL_TRANSFER_CONTROL:
                    value = memory.ReadByte(location);
                    if (!this.serialStatusFix)
                        value &= 0x7F;
                    memory.WriteByte(location, value);
                    break;
                // Divider, timer and interrupt flag values live in fields and are copied out on
                // each read, because Run changes them without touching memory.
                case DIVIDER_REGISTER:
                    memory.WriteByte(location, this.divider);
                    break;
                case TIMER_COUNTER:
                    memory.WriteByte(location, this.timer);
                    break;
                case TIMER_MODULO:
                    memory.WriteByte(location, this.timerModulo);
                    break;
                case TIMER_CONTROL:
                    memory.WriteByte(location, this.timerControl);
                    break;
                case INTERRUPT_FLAG:
                    memory.WriteByte(location, this.interruptFlag);
                    break;

                // Keeps the stored upper nibble and replaces bits 0–3 with the channel active
                // flags from Update_Sound. With soundOnOffFix the cell is not updated, and reads
                // see the last written byte.
                case SOUND_ONOFF:
                    value = memory.ReadByte(location);
                    value &= 0xF0;
                    value |= (Byte)(this.channel1_Active ? 0x01 : 0x00);
                    value |= (Byte)(this.channel2_Active ? 0x02 : 0x00);
                    value |= (Byte)(this.channel3_Active ? 0x04 : 0x00);
                    value |= (Byte)(this.channel4_Active ? 0x08 : 0x00);
                    if (!this.soundOnOffFix)
                        memory.WriteByte(location, value);
                    break;

                // These registers need no refresh here, so a read sees the byte last stored in the
                // cell.
                case CHANNEL1_SWEEP:
                case CHANNEL1_LENGTH_WAVE:
                case CHANNEL1_VOLUME_ENVELOPE:
                case CHANNEL1_FREQUENCY_LOW:
                case CHANNEL1_FREQUENCY_HIGH:
                case CHANNEL2_LENGTH_WAVE:
                case CHANNEL2_VOLUME_ENVELOPE:
                case CHANNEL2_FREQUENCY_LOW:
                case CHANNEL2_FREQUENCY_HIGH:
                case CHANNEL3_SOUND_ONOFF:
                case CHANNEL3_SOUND_LENGTH:
                case CHANNEL3_VOLUME:
                case CHANNEL3_FREQUENCY_LOW:
                case CHANNEL3_FREQUENCY_HIGH:
                case CHANNEL4_SOUND_LENGTH:
                case CHANNEL4_VOLUME_ENVELOPE:
                case CHANNEL4_FREQUENCY:
                case CHANNEL4_MISCELLANEOUS:
                case SOUND_OUTPUT_CONTROL:
                case SOUND_OUTPUT_SELECTION:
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
                case KEY1_SPEED_SWITCH:
                case VRAM_BANK:
                case INFRARED_COMMUNICATION:
                case RAM_BANK:
                    break;

                case LCD_CONTROL:
                    break;
                case LCD_STATUS:
                    value = 0x80;
                    value |= (Byte)(!this.displayEnabled && this.displayDisabledFix ? 0 : this.modeFlag);
                    value |= (Byte)(this.scanLineCompare == this.scanLine ? 0x04 : 0x00);
                    value |= (Byte)((this.displayIrqStatusFix ? this.statIRQHBlankEnabled : this.statIRQHBlankFlag) ? 0x08 : 0x00);
                    value |= (Byte)((this.displayIrqStatusFix ? this.statIRQVBlankEnabled : this.statIRQVBlankFlag) ? 0x10 : 0x00);
                    value |= (Byte)((this.displayIrqStatusFix ? this.statIRQOAMEnabled : this.statIRQOAMFlag) ? 0x20 : 0x00);
                    value |= (Byte)((this.displayIrqStatusFix ? this.statIRQCoincidenceEnabled : this.statIRQCoincidenceFlag) ? 0x40 : 0x00);
                    memory.WriteByte(location, value);
                    break;
                case LCD_SCROLL_Y:
                    break;
                case LCD_SCROLL_X:
                    break;
                // Reports the current line in one of three ways. With scanLineDelayed it is one
                // less, and 0 stays 0. With scanLineFix it is one more while the line is in
                // MODE_READING_VRAM. Otherwise it is scanLine itself. Writes to this offset never
                // change the counter.
                case LCD_SCANLINE:
                    if (this.displayScanLineDelayed)
                        memory.WriteByte(location, scanLine == 0 ? (Byte)0 : (Byte)(this.scanLine - 1));
                    else if (this.displayScanLineFix)
                        memory.WriteByte(location, (Byte)(this.scanLine + (this.modeFlag == MODE_READING_VRAM ? 1 : 0)));
                    else
                        memory.WriteByte(location, (Byte)this.scanLine);
                    break;
                case LCD_SCANLINE_COMPARE:
                    break;
                case LCD_BACKGROUND_PALETTE:
                    break;
                case LCD_SPRITE0_PALETTE:
                    break;
                case LCD_SPRITE1_PALETTE:
                    break;
                case LCD_WINDOW_Y:
                    break;
                case LCD_WINDOW_X:
                    break;
                // Gives the remaining length in 16-byte blocks minus one, with bit 7 applied once
                // the counter is 0. With 32 bytes left the read is 0x01. At 0 the base is 0xFF
                // from (0 / 16 − 1), or 0x00 with dmaTransferCounterFix.
                case LCD_VRAM_DMA_TRANSFER_SIZE:
                    value = memory.ReadByte(location);
                    if (this.dmaTransferCounterFix && this.dmaTransferCounter == 0)
                        value = 0x00;
                    else
                        value = (Byte)((this.dmaTransferCounter / 16) - 1);
                    value = (Byte)BitLogic.SetBit(0x80, this.dmaTransferCounter == 0, value);
                    memory.WriteByte(location, value);
                    break;

                // Index reads give the byte index in bits 0–5 and the autoincrement flag in bit 7;
                // paletteIndexReadFix also turns bit 6 on.
                case LCD_BACKGROUND_PALETTE_IDX:
                    value = 0x00;
                    value = (Byte)(this.backgroundPaletteIndex & 0x3F);
                    value = (Byte)BitLogic.SetBit(0x80, this.backgroundPaletteAutoincrement, value);
                    if (paletteIndexReadFix)
                        value |= 0x40;
                    memory.WriteByte(location, value);
                    break;
                // Data reads return the palette byte at the current index and do not advance it,
                // even with autoincrement on.
                case LCD_BACKGROUND_PALETTE_COL:
                    memory.WriteByte(location, this.backgroundPaletteData[this.backgroundPaletteIndex]);
                    break;
                case LCD_SPRITE_PALETTE_IDX:
                    value = 0x00;
                    value = (Byte)(this.spritePaletteIndex & 0x3F);
                    value = (Byte)BitLogic.SetBit(0x80, this.spritePaletteAutoincrement, value);
                    if (paletteIndexReadFix)
                        value |= 0x40;
                    memory.WriteByte(location, value);
                    break;
                case LCD_SPRITE_PALETTE_COL:
                    memory.WriteByte(location, this.spritePaletteData[this.spritePaletteIndex]);
                    break;

                case INTERRUPT_ENABLE:
                    memory.WriteByte(location, this.interruptEnable);
                    break;

                // Unhandled offsets are logged with the absolute address and otherwise left as
                // stored.
                default:
                    Console.WriteLine("Read from register: " + location.ToString("X4"));
                    break;
            }
        }

        /// <summary>
        /// Decodes the byte already stored at location into fields, and starts timers, sound
        /// channels or transfers as the register requires. Some cases call Memory_Writing again for
        /// another offset to reuse that offset's decoding of its stored byte.
        /// </summary>
        public void Memory_Writing(UInt32 location)
        {
            Byte value;
            UInt32 offset = location - this.memoryLocation;

            switch (offset)
            {
                // Only bits 4–5 are kept, as inputMode. The key bits in the low nibble are rebuilt
                // on the next read.
                case INPUT_PORT:
                    value = memory.ReadByte(location);
                    this.inputMode = (value >> 4) & 0x03;
                    break;
                // A write with bit 7 set starts the serial countdown only when serialIrqFix is on;
                // with serialClockFix it also needs bit 0 set. The interrupt then fires after
                // serialIrqDelay cycles of Run.
                case SERIAL_TRANSFER_CONTROL:
                    value = memory.ReadByte(location);
                    if (BitLogic.IsSet(0x80, value) && this.serialIrqFix && (!this.serialClockFix || BitLogic.IsSet(0x01, value)))
                        this.serialIrqCounter = this.serialIrqDelay;
                    break;
                // Any written value clears the divider. dividerCycle is not reset, so the next
                // step can come sooner than a full 0x100 cycles.
                case DIVIDER_REGISTER:
                    this.divider = 0;
                    break;
                case TIMER_COUNTER:
                    this.timer = memory.ReadByte(location);
                    break;
                case TIMER_MODULO:
                    this.timerModulo = memory.ReadByte(location);
                    break;
                // When the timer is enabled (bit 0x04 goes from clear to set), the counter reloads
                // from timerModulo and the cycle count restarts, unless timerResetFix is on.
                // Rewriting the rate of a running timer keeps both.
                case TIMER_CONTROL:
                    {
                        Byte oldValue = this.timerControl;
                        this.timerControl = memory.ReadByte(location);
                        if (!this.timerResetFix && BitLogic.IsSet(0x04, this.timerControl) && !BitLogic.IsSet(0x04, oldValue))
                        {
                            this.timer = this.timerModulo;
                            this.timerCycle = 0;
                        }
                    }
                    break;
                case INTERRUPT_FLAG:
                    this.interruptFlag = memory.ReadByte(location);
                    break;

                // Stores the raw sweep byte and loads the sweep period counter from bits 4–6. For
                // example, 0x35 gives period 3, shift 5 and a rising frequency.
                case CHANNEL1_SWEEP:
                    value = memory.ReadByte(location);
                    this.channel1_Sweep = value;
                    this.channel1_SweepCounter = (value >> 4) & 0x07;
                    break;
                // Length comes from bits 0–5 as (0x40 − t) × 0x40000 / 0x100 ticks, so t = 0x3F
                // gives 1024 ticks and t = 0 gives 65536. The square wave's two phases always have
                // equal length.
                case CHANNEL1_LENGTH_WAVE:
                    value = memory.ReadByte(location);
                    this.channel1_Length = ((0x40 - (value & 0x3F)) * SOUND_CYCLES) / 0x0100;
                    break;
                // Volume comes from bits 4–7 and the envelope from bits 0–3, with the step counter
                // loaded from bits 0–2. A trigger on CHANNEL1_FREQUENCY_HIGH runs this case again,
                // which reloads the volume from the stored byte.
                case CHANNEL1_VOLUME_ENVELOPE:
                    value = memory.ReadByte(location);
                    // With soundEnvelopeFix_, a byte whose low nibble is exactly 0x08 (rising,
                    // period 0) leaves the envelope off. It raises the current volume by one,
                    // wrapping 15 to 0, and does not load the volume bits.
                    if (this.soundEnvelopeFix_ && ((value & 0x0F) == 0x08))
                    {
                        this.channel1_Envelope = 0;
                        this.channel1_EnvelopeCounter = 0;
                        if (this.channel1_Volume == 15)
                            this.channel1_Volume = 0;
                        else
                            this.channel1_Volume++;
                        break;
                    }
                    this.channel1_Volume = value >> 4;
                    this.channel1_Envelope = (Byte)(value & 0x0F);
                    this.channel1_EnvelopeCounter = value & 0x07;
                    // With soundEnvelopeFix and the same 0x08 nibble, the loaded volume is
                    // mirrored, so 0x38 starts at 15 − 3 = 12.
                    if (this.soundEnvelopeFix && (channel1_Envelope == 0x08))
                        channel1_Volume = (15 - channel1_Volume);
                    // With soundInfinity1Fix, a channel without a length limit is held at volume
                    // 0.
                    if (this.soundInfinity1Fix && this.channel1_Infinite)
                        this.channel1_Volume = 0;
                    break;
                // Replaces the low eight bits of the 11-bit frequency. With soundCounterResetFix,
                // the period counter restarts and the phase is set to 1.
                case CHANNEL1_FREQUENCY_LOW:
                    value = memory.ReadByte(location);
                    this.channel1_Frequency = (this.channel1_Frequency & 0x700) | value;
                    if (this.soundCounterResetFix)
                    {
                        this.channel1_Counter = 0;
                        this.channel1_Phase = 1;
                    }
                    break;
                // Bits 0–2 become the top three frequency bits. If bit 6 is clear the channel
                // plays with no length limit, and bit 7 triggers it.
                case CHANNEL1_FREQUENCY_HIGH:
                    value = memory.ReadByte(location);
                    this.channel1_Frequency = ((value & 0x07) << 8) | (this.channel1_Frequency & 0xFF);
                    if (this.soundCounterResetFix)
                    {
                        this.channel1_Counter = 0;
                        this.channel1_Phase = 1;
                    }
                    this.channel1_Infinite = !BitLogic.IsSet(0x40, value);
                    // A trigger sets Time to the programmed length, or to 1 for an unlimited
                    // channel: Time above 0 keeps the channel playing, and an unlimited channel
                    // never lowers it. With soundInfinity1Fix, the unlimited case zeroes the
                    // volume and leaves Time unchanged.
                    if (BitLogic.IsSet(0x80, value))
                    {
                        if (this.channel1_Infinite)
                        {
                            if (this.soundInfinity1Fix)
                                this.channel1_Volume = 0;
                            else
                                this.channel1_Time = 1;
                        }
                        else
                            this.channel1_Time = this.channel1_Length;
                        // Reprocesses the stored envelope byte, so the trigger restarts volume and
                        // envelope from it.
                        Memory_Writing(this.memoryLocation + CHANNEL1_VOLUME_ENVELOPE);
                    }
                    break;
                // Channel 2 decodes its length, envelope and frequency as channel 1 does; its
                // envelope uses soundInfinity2Fix in place of channel 1's flag.
                case CHANNEL2_LENGTH_WAVE:
                    value = memory.ReadByte(location);
                    this.channel2_Length = ((0x40 - (value & 0x3F)) * SOUND_CYCLES) / 0x0100;
                    break;
                case CHANNEL2_VOLUME_ENVELOPE:
                    value = memory.ReadByte(location);
                    if (this.soundEnvelopeFix_ && ((value & 0x0F) == 0x08))
                    {
                        this.channel2_Envelope = 0;
                        this.channel2_EnvelopeCounter = 0;
                        if (this.channel2_Volume == 15)
                            this.channel2_Volume = 0;
                        else
                            this.channel2_Volume++;
                        break;
                    }
                    this.channel2_Volume = value >> 4;
                    this.channel2_Envelope = (Byte)(value & 0x0F);
                    this.channel2_EnvelopeCounter = value & 0x07;
                    if (this.soundEnvelopeFix && (channel2_Envelope == 0x08))
                        channel2_Volume = (15 - channel2_Volume);
                    if (this.soundInfinity2Fix && this.channel2_Infinite)
                        this.channel2_Volume = 0;
                    break;
                case CHANNEL2_FREQUENCY_LOW:
                    value = memory.ReadByte(location);
                    this.channel2_Frequency = (this.channel2_Frequency & 0x700) | value;
                    if (this.soundCounterResetFix)
                    {
                        this.channel2_Counter = 0;
                        this.channel2_Phase = 1;
                    }
                    break;
                case CHANNEL2_FREQUENCY_HIGH:
                    value = memory.ReadByte(location);
                    this.channel2_Frequency = ((value & 0x07) << 8) | (this.channel2_Frequency & 0xFF);
                    if (this.soundCounterResetFix)
                    {
                        this.channel2_Counter = 0;
                        this.channel2_Phase = 1;
                    }
                    this.channel2_Infinite = !BitLogic.IsSet(0x40, value);
                    if (BitLogic.IsSet(0x80, value))
                    {
                        if (this.channel2_Infinite)
                            this.channel2_Time = 1;
                        else
                            this.channel2_Time = this.channel2_Length;
                        Memory_Writing(this.memoryLocation + CHANNEL2_VOLUME_ENVELOPE);
                    }
                    break;
                // Bit 7 gates channel 3 playback. With soundFrequency3ResetFix, clearing it also
                // zeroes the frequency.
                case CHANNEL3_SOUND_ONOFF:
                    value = memory.ReadByte(location);
                    this.channel3_Playback = BitLogic.IsSet(0x80, value);
                    if (!this.channel3_Playback && this.soundFrequency3ResetFix)
                        this.channel3_Frequency = 0;
                    break;
                // Uses the full eight-bit length, (0x100 − value) × 1024 ticks, so 0xFF gives 1024
                // and 0x00 gives 262144.
                case CHANNEL3_SOUND_LENGTH:
                    value = memory.ReadByte(location);
                    this.channel3_Length = ((0x100 - value) * SOUND_CYCLES) / 0x0100;
                    break;
                // Bits 5–6 pick the output level: 0 mutes, 1 is 15, 2 is 7 and 3 is 3. After
                // Update_Sound divides by 15, these are about full, half and a quarter of the 0–15
                // samples.
                case CHANNEL3_VOLUME:
                    value = memory.ReadByte(location);
                    switch ((value >> 5) & 0x03)
                    {
                        case 0x00:
                            this.channel3_Volume = 0;
                            break;
                        case 0x01:
                            this.channel3_Volume = 15;
                            break;
                        case 0x02:
                            this.channel3_Volume = 7;
                            break;
                        case 0x03:
                            this.channel3_Volume = 3;
                            break;
                    }
                    break;
                case CHANNEL3_FREQUENCY_LOW:
                    value = memory.ReadByte(location);
                    this.channel3_Frequency = (this.channel3_Frequency & 0x700) | value;
                    // With soundFrequency3Fix, a frequency of 0x7FE becomes 0x7FF, which lowers
                    // the sample step threshold in Update_Sound from 2048 − 0x7FE = 2 to 1.
                    if (this.soundFrequency3Fix && this.channel3_Frequency == (0x7FF - 1))
                        this.channel3_Frequency = (0x7FF - 0);
                    break;
                // Trigger handling is the same as for the square channels, and the wave also
                // restarts from sample 0.
                case CHANNEL3_FREQUENCY_HIGH:
                    value = memory.ReadByte(location);
                    this.channel3_Frequency = ((value & 0x07) << 8) | (this.channel3_Frequency & 0xFF);
                    this.channel3_Infinite = !BitLogic.IsSet(0x40, value);
                    if (BitLogic.IsSet(0x80, value))
                    {
                        if (this.channel3_Infinite)
                            this.channel3_Time = 1;
                        else
                            this.channel3_Time = this.channel3_Length;
                        this.channel3_SamplePosition = 0;
                    }
                    if (this.soundFrequency3Fix && this.channel3_Frequency == (0x7FF - 1))
                        this.channel3_Frequency = (0x7FF - 0);
                    break;
                // Same length formula as the square channels, from bits 0–5.
                case CHANNEL4_SOUND_LENGTH:
                    value = memory.ReadByte(location);
                    this.channel4_Length = ((0x40 - (value & 0x3F)) * SOUND_CYCLES) / 0x0100;
                    break;
                // Volume and envelope are decoded as for the square channels, without any of the
                // alternate options.
                case CHANNEL4_VOLUME_ENVELOPE:
                    value = memory.ReadByte(location);
                    this.channel4_Volume = value >> 4;
                    this.channel4_Envelope = (Byte)(value & 0x0F);
                    this.channel4_EnvelopeCounter = value & 0x07;
                    break;
                // Bit 3 picks the feedback position, bits 4–7 a shift s and bits 0–2 a ratio r.
                // The interval starts at 2^(s+1) ticks, is halved for r = 0 or multiplied by r, is
                // raised to at least 4, and is then divided by 4 unless soundNoiseFix is set. For
                // example, 0x21 gives 8 × 1 = 8 and then 2 ticks; 0x00 gives 1, which is raised to
                // 4 and then divided down to 1.
                case CHANNEL4_FREQUENCY:
                    value = memory.ReadByte(location);
                    this.channel4_NoiseFeedbackBit = BitLogic.IsSet(0x08, value) ? 7 : 14;
                    this.channel4_Frequency = 1 << ((value >> 4) + 1);
                    if ((value & 0x07) == 0x00)
                        this.channel4_Frequency /= 2;
                    else
                        this.channel4_Frequency *= (value & 0x07);
                    if (this.channel4_Frequency < 4)
                        this.channel4_Frequency = 4;
                    if (!this.soundNoiseFix)
                        this.channel4_Frequency /= 4;
                    break;
                // Bits 6 and 7 work as for the square channels: a trigger reloads Time and
                // reprocesses the envelope byte. The noise register is not reseeded.
                case CHANNEL4_MISCELLANEOUS:
                    value = memory.ReadByte(location);
                    this.channel4_Infinite = !BitLogic.IsSet(0x40, value);
                    if (BitLogic.IsSet(0x80, value))
                    {
                        if (this.channel4_Infinite)
                            this.channel4_Time = 1;
                        else
                            this.channel4_Time = this.channel4_Length;
                        Memory_Writing(this.memoryLocation + CHANNEL4_VOLUME_ENVELOPE);
                    }
                    break;
                // The low three bits set output 1's level and bits 4–6 set output 2's; bits 3 and
                // 7 are ignored.
                case SOUND_OUTPUT_CONTROL:
                    value = memory.ReadByte(location);
                    this.output1Volume = value & 0x07;
                    this.output2Volume = (value >> 4) & 0x07;
                    break;
                case SOUND_OUTPUT_SELECTION:
                    value = memory.ReadByte(location);
                    this.channel1_Output1 = BitLogic.IsSet(0x01, value);
                    this.channel2_Output1 = BitLogic.IsSet(0x02, value);
                    this.channel3_Output1 = BitLogic.IsSet(0x04, value);
                    this.channel4_Output1 = BitLogic.IsSet(0x08, value);
                    this.channel1_Output2 = BitLogic.IsSet(0x10, value);
                    this.channel2_Output2 = BitLogic.IsSet(0x20, value);
                    this.channel3_Output2 = BitLogic.IsSet(0x40, value);
                    this.channel4_Output2 = BitLogic.IsSet(0x80, value);
                    break;
                // Only bit 7 is kept. With soundResetAtOff, turning sound off zeroes all four
                // volumes, and with soundPlaybackResetAtOff it also stops channel 3 playback.
                // Without soundResetAtOff the channels keep their state and are only muted in the
                // mix.
                case SOUND_ONOFF:
                    value = memory.ReadByte(location);
                    this.soundEnabled = BitLogic.IsSet(0x80, value);
                    if (!this.soundEnabled && this.soundResetAtOff)
                    {
                        this.channel1_Volume = 0;
                        this.channel2_Volume = 0;
                        this.channel3_Volume = 0;
                        this.channel4_Volume = 0;
                        if (this.soundPlaybackResetAtOff)
                            this.channel3_Playback = false;
                    }
                    break;
                // Each bit maps to one field: 0x01 priorities, 0x02 sprites, 0x04 8x16 sprites,
                // 0x08 background map at 0x9C00, 0x10 tile data at 0x8000, 0x20 window, 0x40
                // window map at 0x9C00 and 0x80 display on.
                case LCD_CONTROL:
                    value = memory.ReadByte(location);
                    if (this.displayResetFix && !this.displayEnabled && BitLogic.IsSet(0x80, value))
                    {
                        this.frameCycle = 0;
                        this.scanLineCycle = 0;
                        this.scanLine = 0;
                        this.scanLineCompared = false;
                        this.windowScanLine = 0;
                    }
                    this.normalPriorities = BitLogic.IsSet(0x01, value);
                    this.drawSprites = BitLogic.IsSet(0x02, value);
                    this.bigSprites = BitLogic.IsSet(0x04, value);
                    this.tileMapTable = (UInt16)(BitLogic.IsSet(0x08, value) ? 0x9C00 : 0x9800);
                    this.tileDataTable = (UInt16)(BitLogic.IsSet(0x10, value) ? 0x8000 : 0x8800);
                    this.drawWindow = BitLogic.IsSet(0x20, value);
                    this.windowTileMapTable = (UInt16)(BitLogic.IsSet(0x40, value) ? 0x9C00 : 0x9800);
                    this.displayEnabled = BitLogic.IsSet(0x80, value);
                    break;
                // Only the four interrupt enable bits are decoded. The mode and coincidence bits
                // come from Run's state when read.
                case LCD_STATUS:
                    value = memory.ReadByte(location);
                    this.statIRQHBlankEnabled = BitLogic.IsSet(0x08, value);
                    this.statIRQVBlankEnabled = BitLogic.IsSet(0x10, value);
                    this.statIRQOAMEnabled = BitLogic.IsSet(0x20, value);
                    this.statIRQCoincidenceEnabled = BitLogic.IsSet(0x40, value);
                    break;
                case LCD_SCROLL_Y:
                    this.scrollY = memory.ReadByte(location);
                    break;
                case LCD_SCROLL_X:
                    this.scrollX = memory.ReadByte(location);
                    break;
                // Writes are only logged; Run owns the line counter.
                case LCD_SCANLINE:
                    Console.WriteLine("Scanline counter reset");
                    break;
                case LCD_SCANLINE_COMPARE:
                    this.scanLineCompare = memory.ReadByte(location);
                    break;
                // Copies 160 bytes from the page named by the written value into object attribute
                // memory at 0xFE00 in one go, with no transfer time. For example, 0xC1 copies
                // 0xC100–0xC19F.
                case LCD_OAM_DMA_TRANSFER:
                    value = memory.ReadByte(location);
                    Array.Copy(memory.cell, value * 0x100, memory.cell, 0xFE00, 160);
                    break;
                // A monochrome palette maps each 2-bit shade s to level 3 − s in all three 5-bit
                // components and packs it into two bytes per colour for UpdatePalette. Since the
                // level is at most 3, each component decodes to level × 8. Shade 0 therefore gives
                // 24 per component and becomes grey 192, and shade 3 becomes black.
                case LCD_BACKGROUND_PALETTE:
                    if (!this.monochromePalleteAllowed)
                        break;

                    value = memory.ReadByte(location);
                    this.backgroundPaletteData[0] = (Byte)(((0x03 - (value & 0x03)) << 3));
                    this.backgroundPaletteData[1] = (Byte)(((0x03 - (value & 0x03)) | ((0x03 - (value & 0x03)) << 5)));
                    UpdatePalette(true, 0);
                    this.backgroundPaletteData[2] = (Byte)(((0x03 - ((value >> 2) & 0x03)) << 3));
                    this.backgroundPaletteData[3] = (Byte)(((0x03 - ((value >> 2) & 0x03)) | ((0x03 - ((value >> 2) & 0x03)) << 5)));
                    UpdatePalette(true, 1);
                    this.backgroundPaletteData[4] = (Byte)(((0x03 - ((value >> 4) & 0x03)) << 3));
                    this.backgroundPaletteData[5] = (Byte)(((0x03 - ((value >> 4) & 0x03)) | ((0x03 - ((value >> 4) & 0x03)) << 5)));
                    UpdatePalette(true, 2);
                    this.backgroundPaletteData[6] = (Byte)(((0x03 - ((value >> 6) & 0x03)) << 3));
                    this.backgroundPaletteData[7] = (Byte)(((0x03 - ((value >> 6) & 0x03)) | ((0x03 - ((value >> 6) & 0x03)) << 5)));
                    UpdatePalette(true, 3);
                    break;
                // Same conversion as the background palette, filling colours 0–3 of the sprite
                // palettes.
                case LCD_SPRITE0_PALETTE:
                    if (!this.monochromePalleteAllowed)
                        break;

                    value = memory.ReadByte(location);
                    this.spritePaletteData[0] = (Byte)(((0x03 - (value & 0x03)) << 3));
                    this.spritePaletteData[1] = (Byte)(((0x03 - (value & 0x03)) | ((0x03 - (value & 0x03)) << 5)));
                    UpdatePalette(false, 0);
                    this.spritePaletteData[2] = (Byte)(((0x03 - ((value >> 2) & 0x03)) << 3));
                    this.spritePaletteData[3] = (Byte)(((0x03 - ((value >> 2) & 0x03)) | ((0x03 - ((value >> 2) & 0x03)) << 5)));
                    UpdatePalette(false, 1);
                    this.spritePaletteData[4] = (Byte)(((0x03 - ((value >> 4) & 0x03)) << 3));
                    this.spritePaletteData[5] = (Byte)(((0x03 - ((value >> 4) & 0x03)) | ((0x03 - ((value >> 4) & 0x03)) << 5)));
                    UpdatePalette(false, 2);
                    this.spritePaletteData[6] = (Byte)(((0x03 - ((value >> 6) & 0x03)) << 3));
                    this.spritePaletteData[7] = (Byte)(((0x03 - ((value >> 6) & 0x03)) | ((0x03 - ((value >> 6) & 0x03)) << 5)));
                    UpdatePalette(false, 3);
                    break;
                case LCD_SPRITE1_PALETTE:
                    if (!this.monochromePalleteAllowed)
                        break;
                    break;
                // With windowUpdateFix the new row goes to windowY_ and applies from the next
                // frame; otherwise it applies from the next line drawn.
                case LCD_WINDOW_Y:
                    if (this.windowUpdateFix)
                        this.windowY_ = memory.ReadByte(location);
                    else
                        this.windowY = memory.ReadByte(location);
                    // If this write happens at the increaseWindowScanLineAt program counter, the
                    // window row counter also advances by one.
                    if (this.increaseWindowScanLineAt != 0 && this.increaseWindowScanLineAt == this.device.cpu.ProgramCounter())
                        this.windowScanLine++;
                    break;
                case LCD_WINDOW_X:
                    // Changing the window column restarts the window row counter unless
                    // windowScanlineFix is on. The check compares against the old column, so the
                    // store must come after it.
                    if (this.windowX != memory.ReadByte(location) && !this.windowScanlineFix)
                        this.windowScanLine = 0;
                    this.windowX = memory.ReadByte(location);
                    break;


                // VRAM DMA
                case LCD_VRAM_DMA_TRANSFER_SRCH:
                    // Source high byte. The source low byte keeps only bits 4–7, so every transfer
                    // starts on a 16-byte boundary.
                    value = memory.ReadByte(location);
                    this.dmaSourceAddress = (UInt16)((value << 8) | (this.dmaSourceAddress & 0xFF));
                    break;
                case LCD_VRAM_DMA_TRANSFER_SRCL:
                    value = memory.ReadByte(location);
                    // Clearing the low four bits turns a written 0x4F into 0x40.
                    this.dmaSourceAddress = (UInt16)((this.dmaSourceAddress & 0xFF00) | (value & 0xF0));
                    break;
                case LCD_VRAM_DMA_TRANSFER_DSTH:
                    value = memory.ReadByte(location);
                    // The destination is forced into 0x8000–0x9FF0: the code keeps bits 0–4 of the
                    // high byte and adds 0x8000, so a write of 0xFF gives 0x9F00.
                    this.dmaDestinationAddress = (UInt16)(0x8000 | (value & 0x1F) << 8 | (this.dmaDestinationAddress & 0xFF));
                    break;
                case LCD_VRAM_DMA_TRANSFER_DSTL:
                    value = memory.ReadByte(location);
                    this.dmaDestinationAddress = (UInt16)((this.dmaDestinationAddress & 0xFF00) | (value & 0xF0));
                    break;
                case LCD_VRAM_DMA_TRANSFER_SIZE:
                    // Starts a transfer of ((value & 0x7F) + 1) × 16 bytes, so 0x03 moves 64 bytes
                    // and 0x7F moves 2048. Bit 7 selects HBlank mode, which copies 16 bytes per
                    // visible line. Otherwise the blocks are copied on consecutive 8-cycle steps.
                    value = memory.ReadByte(location);
                    if (this.dmaTransferCounter > 0)
                    {
                        Console.WriteLine("Previous DMA transfer not completed!!!");
                        if (this.delayedHDMA && !BitLogic.IsSet(0x80, value))
                            this.dmaTransferCounter = 0;
                    }
                    this.dmaTransferSize = (UInt16)(((value & 0x7F) + 1) * 16);
                    this.dmaTransferCounter = (UInt16)this.dmaTransferSize;
                    this.dmaTransferCycle = 0;
                    this.dmaHBlankMode = BitLogic.IsSet(0x80, value);
                    if (this.delayedHDMA && this.dmaHBlankMode)
                        this.dmaHBlankModeDelay = 1;
                    // fastDMA copies the whole block at once through memory.cell and ends the
                    // transfer before the mode is used. With safeDMA it also holds back the next
                    // LCD_STAT dispatch until the line reaches MODE_READING_VRAM.
                    if (this.fastDMA)
                    {
                        // The copy uses 16-bit addresses, which wrap from 0xFFFF to 0 as they are
                        // incremented.
                        for (int i = 0; i < this.dmaTransferCounter; i++)
                        {
                            memory.cell[this.dmaDestinationAddress] = memory.cell[this.dmaSourceAddress];
                            this.dmaDestinationAddress++;
                            this.dmaSourceAddress++;
                        }
                        this.dmaTransferCounter = 0;
                        if (this.safeDMA)
                            this.blockLineIRQ = true;
                        break;
                    }
                    // A general transfer changes the CPU state with 0x10 here; Run changes it
                    // again with 0x20 once the last block is copied.
                    if (!this.dmaHBlankMode)
                        device.cpu.ChangeState(0x10);
                    break;
                // Index writes select byte 0–63 and take autoincrement from bit 7.
                case LCD_BACKGROUND_PALETTE_IDX:
                    value = memory.ReadByte(location);
                    this.backgroundPaletteIndex = (value & 0x3F);
                    this.backgroundPaletteAutoincrement = BitLogic.IsSet(0x80, value);
                    break;
                // Stores the byte and rebuilds the colour it belongs to (index / 2, so bytes 10
                // and 11 both rebuild colour 5). It then steps the index if autoincrement is on,
                // wrapping 63 to 0.
                case LCD_BACKGROUND_PALETTE_COL:
                    value = memory.ReadByte(location);
                    this.backgroundPaletteData[this.backgroundPaletteIndex] = value;
                    UpdatePalette(true, this.backgroundPaletteIndex / 2);
                    if (this.backgroundPaletteAutoincrement)
                    {
                        this.backgroundPaletteIndex++;
                        if (this.backgroundPaletteIndex == 64)
                            this.backgroundPaletteIndex = 0;
                    }
                    break;
                case LCD_SPRITE_PALETTE_IDX:
                    value = memory.ReadByte(location);
                    this.spritePaletteIndex = (value & 0x3F);
                    this.spritePaletteAutoincrement = BitLogic.IsSet(0x80, value);
                    break;
                case LCD_SPRITE_PALETTE_COL:
                    value = memory.ReadByte(location);
                    this.spritePaletteData[this.spritePaletteIndex] = value;
                    UpdatePalette(false, this.spritePaletteIndex / 2);
                    if (this.spritePaletteAutoincrement)
                    {
                        this.spritePaletteIndex++;
                        if (this.spritePaletteIndex == 64)
                            this.spritePaletteIndex = 0;
                    }
                    break;

                case INTERRUPT_ENABLE:
                    this.interruptEnable = memory.ReadByte(location);
                    break;

                // Update_Sound reads wave pattern bytes straight from memory, so writes to them
                // need no decoding.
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
                case INFRARED_COMMUNICATION:
                    break;

                // Unhandled offsets are logged, and the stored byte stays in memory.
                default:
                    Console.WriteLine("Write to register: " + location.ToString("X4"));
                    break;
            }
        }

        /// <summary>
        /// Rebuilds all 32 background and 32 sprite colours from the palette bytes. SetSnapshot
        /// calls it after restoring the raw data.
        /// </summary>
        private void UpdatePalette()
        {
            for (int i = 0; i < 32; i++)
            {
                UpdatePalette(true, i);
                UpdatePalette(false, i);
            }
        }

        /// <summary>
        /// Decodes colour index from the two bytes at index × 2 and index × 2 + 1, low byte first:
        /// 5 bits of red, 5 bits of green split 3/2 across the two bytes, and 5 bits of blue. The
        /// components are mixed with fixed weights and scaled to bytes. Every output peaks at 248
        /// for r = g = b = 31, so the byte casts never overflow.
        /// </summary>
        private void UpdatePalette(bool background, int index)
        {
            if (background)
            {
                int r, g, b;

                r = ((backgroundPaletteData[index * 2 + 0] & 0x1F) >> 0);
                // For example, the bytes 0xE0, 0x03 give r = 0, g = 7 | (3 << 3) = 31 and b = 0.
                g = ((backgroundPaletteData[index * 2 + 0] & 0xE0) >> 5) | ((backgroundPaletteData[index * 2 + 1] & 0x03) << 3);
                b = ((backgroundPaletteData[index * 2 + 1] & 0x7C) >> 2);

                // Pure red (r = 31, g = b = 0) gives (13 × 31) >> 1 = 201, 0 and (3 × 31) >> 1 =
                // 46.
                this.backgroundPalette[index] = new Color((Byte)((r * 13 + g * 2 + b) >> 1), (Byte)((g * 3 + b) << 1), (Byte)((r * 3 + g * 2 + b * 11) >> 1));
            }
            else
            {
                int r, g, b;

                r = ((spritePaletteData[index * 2 + 0] & 0x1F) >> 0);
                g = ((spritePaletteData[index * 2 + 0] & 0xE0) >> 5) | ((spritePaletteData[index * 2 + 1] & 0x03) << 3);
                b = ((spritePaletteData[index * 2 + 1] & 0x7C) >> 2);

                this.spritePalette[index] = new Color((Byte)((r * 13 + g * 2 + b) >> 1), (Byte)((g * 3 + b) << 1), (Byte)((r * 3 + g * 2 + b * 11) >> 1));
            }
            // Marks the change so Run's fixedUpdate path can redraw a line with the new colours.
            this.colorChanged = true;
        }

        public void Update()
        {
        }

        /// <summary>
        /// Advances the hardware by cycles in steps of 2. Each step moves frame and line timing,
        /// draws lines, raises LCD interrupts and steps VRAM DMA and sound. After the loop,
        /// divider, joypad, timer and serial advance by the whole amount at once, and pending
        /// interrupts are then handed to the CPU. turboMode doubles divider and timer progress but
        /// not video or sound timing.
        /// </summary>
        public void Run(int cycles, bool turboMode)
        {
            // An odd cycles value runs one extra step, because the test c < cycles comes after c
            // grows by 2; a value of 3 runs two steps.
            for (int c = 0; c < cycles; c += 2)
            {
                this.frameCycle += 2;
                this.scanLineCycle += 2;

                // soundCycle steps here and wraps from 16 to 0 just before Update_Sound, so the
                // sound code sees 2, 4, … 14, 0.
                this.soundCycle += 2;

                // Fin de ciclo de barrido
                if (this.frameCycle == FRAME_CYCLES + this.frameCyclesFix)
                {
                    // At the frame wrap, the line and window counters return to 0 and the display
                    // resets its frame. Unless displayIrqFlagFix is set, a VBLANK request still
                    // pending is dropped; subtracting 1 clears only bit 0 because that bit was
                    // just checked.
                    this.frameCycle = 0;
                    this.scanLineCycle = 0;
                    this.scanLine = 0;
                    this.scanLineCompared = false;
                    this.windowScanLine = 0;
                    if (!this.displayIrqFlagFix && ((this.interruptFlag & IRQ_VBLANK) == IRQ_VBLANK))
                        this.interruptFlag--;
                    // An LCD_WINDOW_Y value held back by windowUpdateFix takes effect here for the
                    // whole next frame.
                    if (this.windowUpdateFix)
                        this.windowY = this.windowY_;
                    this.display.Reset();
                }

                // Ciclo de escaneo
                if (this.scanLineCycle >= SCANLINE_CYCLES)
                {
                    if (this.delayedUpdateStart != 0)
                        this.delayedUpdate = this.device.cpu.ProgramCounter() >= this.delayedUpdateStart && this.device.cpu.ProgramCounter() <= this.delayedUpdateEnd;
                    if (this.delayedUpdate)
                    {
                        if (this.scanLine < this.display.height)
                            Draw_ScanLine(this.scanLine, false);
                    }
                    else if (this.scanLine == 0)
                        Draw_ScanLine(0, false);
                    this.scanLineCycle = 0;
                    // Lines keep counting past the display during vertical blank until the frame
                    // wraps, and no line at or past display.height is drawn.
                    this.scanLine++;
                    this.scanLineCompared = false;
                    if (!this.delayedUpdate && this.scanLine < this.display.height)
                        Draw_ScanLine(this.scanLine, false);
                }

                if ((this.forcedUpdateAt != -1 && this.device.cpu.ProgramCounter() == this.forcedUpdateAt) && this.scanLine < this.display.height)
                {
                    Draw_ScanLine(scanLine, true);
                    if (scanLine == 2)
                    {
                        for (int i = 0; i < GBC_VDSC.SCREEN_WIDTH; i++)
                            this.display.activeSurface[i] = this.display.activeSurface[i + GBC_VDSC.SCREEN_WIDTH];
                    }
                }
                // A fixed update happens when fixedUpdate is on (or fixedUpdateIntro with no
                // interrupts enabled) and a palette changed, or when the line equals
                // fixedUpdateAt. The previous line is then redrawn once, as the line enters
                // MODE_READING_VRAM at cycle 284, and colorChanged is cleared.
                if (((this.fixedUpdate || this.fixedUpdateIntro && this.interruptEnable == 0x00) && this.colorChanged) || this.fixedUpdateAt == scanLine)
                {
                    if (this.scanLineCycle == 284)
                    {
                        if ((this.scanLine > 0) && (this.scanLine <= this.display.height))
                            if (!this.fixedUpdateNoWindow || !this.drawWindow || this.scanLine + 1 < this.windowY)
                                Draw_ScanLine(this.scanLine - 1, true);
                        this.colorChanged = false;
                    }
                }

                // The coincidence check fires when the compare value equals the line, or, with
                // scanLineCompareFix, when the compare value is 0 and the line is past that
                // number. It also needs the coincidence enable and, when displayScanLineCycle is
                // set, a line cycle past it. The line is marked compared even with the display
                // off, so turning the display on later in the same line raises nothing.
                if (!this.scanLineCompared)
                    if ((this.scanLineCompare == this.scanLine) || ((this.displayScanLineCompareFix != 0) && (this.scanLineCompare == 0) && (this.scanLine > this.displayScanLineCompareFix)))
                        if (this.statIRQCoincidenceEnabled)
                            if (this.displayScanLineCycle == 0 || this.scanLineCycle > this.displayScanLineCycle)
                            {
                                if (this.displayEnabled)
                                    this.interruptFlag |= IRQ_LCD_STAT;
                                this.scanLineCompared = true;
                            }

                // Vertical blank sets the mode once, on the exact cycle, and raises IRQ_VBLANK if
                // the display is on or displayIrqFix is set. For the rest of the blank the mode
                // stays 1, because the line branches below are skipped.
                if (this.frameCycle >= VBLANK_CYCLE + this.vblankCyclesFix)
                {
                    if (this.frameCycle == VBLANK_CYCLE + this.vblankCyclesFix)
                    {
                        this.modeFlag = MODE_VBLANK;
                        if (this.displayEnabled || this.displayIrqFix)
                            this.interruptFlag |= IRQ_VBLANK;
                    }
                }
                else
                    if (this.scanLineCycle < 204)
                {
                    // HBLANK covers cycles 0–203 of each visible line, and its STAT interrupt
                    // fires only on cycle 0.
                    this.modeFlag = MODE_HBLANK;
                    if (this.displayEnabled && this.statIRQHBlankEnabled && this.scanLineCycle == 0)
                        this.interruptFlag |= IRQ_LCD_STAT;
                }
                else
                    if (this.scanLineCycle < 284)
                {
                    // OAM mode covers cycles 204–283. Its STAT interrupt fires on cycle 204 unless
                    // displayignoreIrqOAM is set.
                    this.modeFlag = MODE_READING_OAM;
                    if (this.displayEnabled && this.statIRQOAMEnabled && this.scanLineCycle == 204 && !this.displayignoreIrqOAM)
                        this.interruptFlag |= IRQ_LCD_STAT;
                }
                else // 284
                {
                    // Reaching MODE_READING_VRAM releases the LCD_STAT hold set after a fast
                    // transfer with safeDMA.
                    this.modeFlag = MODE_READING_VRAM;
                    this.blockLineIRQ = false;
                }



                // HBlank mode copies 16 bytes at cycle 0 of each visible line. General mode copies
                // 16 bytes every 8 cycles and changes the CPU state with 0x20 when done. Both
                // index memory.cell through addresses masked to 16 bits.
                if (this.dmaTransferCounter > 0)
                {
                    if (this.dmaHBlankMode)
                    {
                        // HBlank steps stop once frameCycle reaches VBLANK_CYCLE; vblankCyclesFix
                        // is not added to this threshold.
                        if ((this.frameCycle < VBLANK_CYCLE) && (this.scanLineCycle == 0))
                        {
                            // With delayedHDMA, the first eligible line only uses up the delay
                            // that the size write set.
                            if (this.delayedHDMA && this.dmaHBlankModeDelay > 0)
                                this.dmaHBlankModeDelay--;
                            else
                            {
                                for (int i = 0; i < 16; i++)
                                    this.memory.cell[this.dmaDestinationAddress++ & 0xFFFF] = this.memory.cell[this.dmaSourceAddress++ & 0xFFFF];
                            }
                            this.dmaTransferCounter -= 16;
                        }
                    }
                    else
                    {
                        this.dmaTransferCycle += 2;
                        if (this.dmaTransferCycle == 8)
                        {
                            for (int i = 0; i < 16; i++)
                                this.memory.cell[this.dmaDestinationAddress++ & 0xFFFF] = this.memory.cell[this.dmaSourceAddress++ & 0xFFFF];
                            // The cycle count restarts after each block, so a 64-byte transfer
                            // takes 4 × 8 = 32 cycles of Run steps.
                            this.dmaTransferCycle = 0;
                            this.dmaTransferCounter -= 16;
                            if (this.dmaTransferCounter == 0)
                                device.cpu.ChangeState(0x20);
                        }
                    }
                }

                // The wrap comes before the call, so Update_Sound never sees 16.
                if (this.soundCycle == 16)
                    soundCycle = 0;
                Update_Sound(this.soundCycle);
            }

            // Each Run call adds at most one divider step, and any excess stays in dividerCycle
            // for later calls.
            this.dividerCycle += cycles;
            if (turboMode)
                this.dividerCycle += cycles;
            if (this.dividerCycle >= 0x0100)
            {
                this.dividerCycle -= 0x0100;
                this.divider++;

                // Rebuilds the four key lines the same way an INPUT_PORT read does, but without
                // the controller's fix flag step. It raises IRQ_JOYPAD when the low nibble differs
                // from the previous poll. When joypad is 0xFF, the poll only records the value.
                Byte value = 0x00;
                value = (Byte)BitLogic.SetBit(SELECT_BUTTON_KEYS,
                    (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) ||
                    (this.device.controller.swappedButtons ? this.device.controller.player[0].button2 : this.device.controller.player[0].button1) == false) &&
                    (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) ||
                    this.device.controller.player[0].right == false), value);
                value = (Byte)BitLogic.SetBit(SELECT_DIRECTION_KEYS,
                    (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) ||
                    (this.device.controller.swappedButtons ? this.device.controller.player[0].button1 : this.device.controller.player[0].button2) == false) &&
                    (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) ||
                    this.device.controller.player[0].left == false), value);
                value = (Byte)BitLogic.SetBit(0x04,
                    (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) || (((Nintendo_GameBoyColor)(this.device)).selectBtn.Pressed == false && this.device.controller.player[0].button4 == false)) &&
                    (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) || this.device.controller.player[0].up == false), value);
                value = (Byte)BitLogic.SetBit(0x08,
                    (!(this.inputMode == SELECT_BUTTON_KEYS || this.inputMode == SELECT_BOTH_KEYS) || (((Nintendo_GameBoyColor)(this.device)).startBtn.Pressed == false && this.device.controller.player[0].button3 == false)) &&
                    (!(this.inputMode == SELECT_BOTH_KEYS || this.inputMode == SELECT_DIRECTION_KEYS) || this.device.controller.player[0].down == false), value);
                if (joypad != 0xFF && (joypad & 0x0F) != (value & 0x0F))
                    this.interruptFlag |= IRQ_JOYPAD;
                joypad = value;
            }


            // The timer runs only while control bit 0x04 is set, with at most one step per call.
            // When the counter wraps from 0xFF to 0x00, it reloads from timerModulo and raises
            // IRQ_TIMER. With a modulo of 0xF0, the next wrap comes 16 steps later.
            if (BitLogic.IsSet(0x04, timerControl))
            {
                this.timerCycle += cycles;
                if (turboMode)
                    this.timerCycle += cycles;
                if (this.timerCycle >= TIMER_CYCLES[timerControl & 0x03])
                {
                    this.timerCycle -= TIMER_CYCLES[timerControl & 0x03];
                    this.timer++;
                    if (this.timer == 0x00)
                    {
                        this.timer = this.timerModulo;
                        this.interruptFlag |= IRQ_TIMER;
                    }
                }
            }

            // Once the countdown crosses zero, the interrupt is raised only once: the counter then
            // stays at or below zero until a new transfer start reloads it.
            if (this.serialIrqCounter > 0)
            {
                this.serialIrqCounter -= cycles;
                if (this.serialIrqCounter <= 0)
                    this.interruptFlag |= IRQ_SERIAL;
            }

            // If the CPU reports state 0x04 as available, the lowest pending, enabled bit is
            // passed as 0–4 through ChangeState(0x04, n) and cleared; LCD_STAT is skipped there
            // while blockLineIRQ is set. Then, if state 0x20 is available, the lowest pending,
            // enabled bit is cleared with ChangeState(0x20).
            if (this.interruptFlag != 0)
            {
                if (device.cpu.IsStateAvailable(0x04))
                {
                    if (((this.interruptEnable & IRQ_VBLANK) == IRQ_VBLANK) && ((this.interruptFlag & IRQ_VBLANK) == IRQ_VBLANK))
                    {
                        device.cpu.ChangeState(0x04, 0x00);
                        this.interruptFlag -= IRQ_VBLANK;
                    }
                    else if (((this.interruptEnable & IRQ_LCD_STAT) == IRQ_LCD_STAT) && ((this.interruptFlag & IRQ_LCD_STAT) == IRQ_LCD_STAT) && !this.blockLineIRQ)
                    {
                        device.cpu.ChangeState(0x04, 0x01);
                        this.interruptFlag -= IRQ_LCD_STAT;
                    }
                    else if (((this.interruptEnable & IRQ_TIMER) == IRQ_TIMER) && ((this.interruptFlag & IRQ_TIMER) == IRQ_TIMER))
                    {
                        device.cpu.ChangeState(0x04, 0x02);
                        this.interruptFlag -= IRQ_TIMER;
                    }
                    else if (((this.interruptEnable & IRQ_SERIAL) == IRQ_SERIAL) && ((this.interruptFlag & IRQ_SERIAL) == IRQ_SERIAL))
                    {
                        device.cpu.ChangeState(0x04, 0x03);
                        this.interruptFlag -= IRQ_SERIAL;
                    }
                    else if (((this.interruptEnable & IRQ_JOYPAD) == IRQ_JOYPAD) && ((this.interruptFlag & IRQ_JOYPAD) == IRQ_JOYPAD))
                    {
                        device.cpu.ChangeState(0x04, 0x04);
                        this.interruptFlag -= IRQ_JOYPAD;
                    }
                }

                if (device.cpu.IsStateAvailable(0x20))
                {
                    if (((this.interruptEnable & IRQ_VBLANK) == IRQ_VBLANK) && ((this.interruptFlag & IRQ_VBLANK) == IRQ_VBLANK))
                    {
                        device.cpu.ChangeState(0x20);
                        this.interruptFlag -= IRQ_VBLANK;
                        // Returning ends Run, so this state hands over only one interrupt per
                        // call.
                        return;
                    }

                    if (((this.interruptEnable & IRQ_LCD_STAT) == IRQ_LCD_STAT) && ((this.interruptFlag & IRQ_LCD_STAT) == IRQ_LCD_STAT))
                    {
                        device.cpu.ChangeState(0x20);
                        this.interruptFlag -= IRQ_LCD_STAT;
                        return;
                    }

                    if (((this.interruptEnable & IRQ_TIMER) == IRQ_TIMER) && ((this.interruptFlag & IRQ_TIMER) == IRQ_TIMER))
                    {
                        device.cpu.ChangeState(0x20);
                        this.interruptFlag -= IRQ_TIMER;
                        return;
                    }

                    if (((this.interruptEnable & IRQ_SERIAL) == IRQ_SERIAL) && ((this.interruptFlag & IRQ_SERIAL) == IRQ_SERIAL))
                    {
                        device.cpu.ChangeState(0x20);
                        this.interruptFlag -= IRQ_SERIAL;
                        return;
                    }

                    if (((this.interruptEnable & IRQ_JOYPAD) == IRQ_JOYPAD) && ((this.interruptFlag & IRQ_JOYPAD) == IRQ_JOYPAD))
                    {
                        device.cpu.ChangeState(0x20);
                        this.interruptFlag -= IRQ_JOYPAD;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one line into display.activeSurface at row scanLine: first the background, then
        /// the window, then sprites, with drawBuffer passing background and window coverage to the
        /// sprite pass. extraUpdate marks a redraw of a line already drawn, which must not move the
        /// window row counter.
        /// </summary>
        public void Draw_ScanLine(int scanLine, bool extraUpdate)
        {
            // Records the row being drawn on the display before any early return.
            this.display.surfacePos = scanLine * SCREEN_WIDTH;

            // With the display off, nothing is drawn unless a clear option is set. clear fills the
            // line with background colour 0 and clearWhite with White; when both are set, White
            // wins.
            if (!this.displayEnabled)
            {
                if (this.clearDisabledDisplay)
                    for (int i = 0; i < SCREEN_WIDTH; i++)
                        this.display.activeSurface[(scanLine * this.display.width) + i] = this.backgroundPalette[0];
                if (this.clearDisabledDisplayWhite)
                    for (int i = 0; i < SCREEN_WIDTH; i++)
                        this.display.activeSurface[(scanLine * this.display.width) + i] = White;
                return;
            }

            Byte value;

            // Clear the drawings buffer
            Array.Clear(this.drawBuffer, 0, SCREEN_WIDTH);

            // Saves the current VRAM bank
            byte currentvrambank = ((Nintendo_GameBoyColor)this.device).activeVRAMBank;

            // Colors
            for (int i = 0; i < 21; i++)
            {
                // Each of the 21 columns covers one 8-pixel tile; 21 tiles are needed because a
                // fine scroll shifts the row left by up to 7 pixels. The map entry sits at row
                // ((scanLine + scrollY) / 8) % 32 and column (scrollX / 8 + i) % 32, so the map
                // wraps at 32 tiles both ways. The attribute byte is in bank 1 and the tile number
                // in bank 0; each is read from whichever store holds its bank.
                value = (currentvrambank == 1) ? this.memory.cell[this.tileMapTable + (((scanLine + this.scrollY) / 8) % 32) * 32 + ((this.scrollX / 8 + i) % 32)] : this.vram.cell[this.tileMapTable - 0x6000 + (((scanLine + this.scrollY) / 8) % 32) * 32 + ((this.scrollX / 8 + i) % 32)];

                // Attribute bits: 0–2 select the palette (times 4 colours), 3 the bank of the tile
                // data, 5 horizontal flip and 6 vertical flip. Bit 7, named tileMapTileFlipY, is
                // used only for the 0x04 mark in drawBuffer.
                int tileMapTilePalette = (value & 0x07) * 0x04;
                int tileMapTableBank = (value >> 3) & 0x01;
                bool tileMapTileFlipY = BitLogic.IsSet(0x80, value);
                bool tileMapTileVerticalFlip = BitLogic.IsSet(0x40, value);
                bool tileMapTileHorizontalFlip = BitLogic.IsSet(0x20, value);

                value = (currentvrambank == 0) ? this.memory.cell[this.tileMapTable + (((scanLine + this.scrollY) / 8) % 32) * 32 + ((this.scrollX / 8 + i) % 32)] : this.vram.cell[this.tileMapTable - (0x6000 + 0x2000) + (((scanLine + this.scrollY) / 8) % 32) * 32 + ((this.scrollX / 8 + i) % 32)];

                // With tile data at 0x8800, the tile number is signed around 0x9000: 0x7F gives
                // 0x97F0 and 0x80 gives 0x8800. With 0x8000 it is unsigned, so 0x80 gives 0x8800
                // there as well.
                UInt16 tileDataAddress = (UInt16)((this.tileDataTable == 0x8800) ? (this.tileDataTable + 0x800 + (value >= 128 ? -(256 - value) : value) * 16) : this.tileDataTable + (value * 16));
                // Each tile row is two bytes, so the row within the tile adds row × 2, counted
                // from the bottom when the tile is flipped vertically. For example, row 3 adds 6,
                // or 8 when flipped.
                if (tileMapTileVerticalFlip)
                    tileDataAddress += (UInt16)((7 - ((scanLine + this.scrollY) % 8)) * 2);
                else
                    tileDataAddress += (UInt16)(((scanLine + this.scrollY) % 8) * 2);
                // The start column shifts left by the fine scroll. Pixels that land outside 0–159
                // are skipped, not wrapped.
                int x = i * 8 - (this.scrollX % 8);
                // The low and high plane bytes come from memory.cell when the tile's bank is
                // active. Otherwise they come from vram at address − 0x8000 for bank 0 or − 0x6000
                // for bank 1, with the high byte one further.
                byte tileDataLow = (currentvrambank == tileMapTableBank) ? this.memory.cell[tileDataAddress] : this.vram.cell[tileDataAddress - ((tileMapTableBank == 0) ? 0x8000 : 0x6000)];
                byte tileDataHigh = (currentvrambank == tileMapTableBank) ? this.memory.cell[tileDataAddress + 1] : this.vram.cell[tileDataAddress - ((tileMapTableBank == 0) ? 0x8000 - 1 : 0x6000 - 1)];

                // Flipped tiles read bits from bit 0 upward, and unflipped tiles from bit 7 down,
                // so the leftmost pixel is bit 7. The colour number takes its high bit from the
                // high byte, so a set high bit and a clear low bit give colour 2.
                if (tileMapTileHorizontalFlip)
                {
                    for (int p = 0; p < 8; p++)
                    {
                        if (x >= 0 && x < SCREEN_WIDTH)
                        {
                            int palletIndex = ((tileDataHigh >> p & 0x01)) << 1 | ((tileDataLow >> p) & 0x01);
                            this.display.activeSurface[scanLine * this.display.width + x] = this.backgroundPalette[tileMapTilePalette + palletIndex];
                            // Pixels mark drawBuffer only with normalPriorities on. Non-zero
                            // colours mark 0x01, or 0x04 when attribute bit 7 is set. Colour 0
                            // never marks, so sprites may show over it.
                            if (this.normalPriorities)
                            {
                                if (tileMapTileFlipY)
                                {
                                    if (palletIndex > 0)
                                        this.drawBuffer[x] |= 0x04;
                                }
                                else if (palletIndex > 0)
                                    this.drawBuffer[x] |= 0x01;
                            }
                        }
                        x++;
                    }
                }
                else
                {
                    for (int p = 0; p < 8; p++)
                    {
                        if (x >= 0 && x < SCREEN_WIDTH)
                        {
                            int palletIndex = (((tileDataHigh >> (7 - p) & 0x01)) << 1) | ((tileDataLow >> (7 - p)) & 0x01);
                            this.display.activeSurface[scanLine * this.display.width + x] = this.backgroundPalette[tileMapTilePalette + palletIndex];
                            if (this.normalPriorities)
                            {
                                if (tileMapTileFlipY)
                                {
                                    if (palletIndex > 0)
                                        this.drawBuffer[x] |= 0x04;
                                }
                                else if (palletIndex > 0)
                                    this.drawBuffer[x] |= 0x01;
                            }
                        }
                        x++;
                    }
                }
            }

            // The window covers lines from windowY down and columns from windowX − 7, and
            // overwrites the background. Its row is windowScanLine with windowFix, otherwise
            // scanLine − windowY. The window map is not scrolled, so column i reads map column i.
            if (this.drawWindow && this.windowY <= scanLine)
            {
                for (int i = 0; i < 21; i++)
                {
                    value = (currentvrambank == 1) ? this.memory.cell[this.windowTileMapTable + ((this.windowFix ? this.windowScanLine : scanLine - this.windowY) / 8) % 32 * 32 + i] : this.vram.cell[this.windowTileMapTable - 0x6000 + (((this.windowFix ? this.windowScanLine : scanLine - this.windowY) / 8) % 32) * 32 + i];

                    int tileMapTilePalette = (value & 0x07) * 0x04;
                    int tileMapTableBank = (value >> 3) & 0x01;
                    bool tileMapTileFlipY = BitLogic.IsSet(0x80, value);
                    bool tileMapTileVerticalFlip = BitLogic.IsSet(0x40, value);
                    bool tileMapTileHorizontalFlip = BitLogic.IsSet(0x20, value);

                    value = (currentvrambank == 0) ? this.memory.cell[this.windowTileMapTable + ((this.windowFix ? this.windowScanLine : scanLine - this.windowY) / 8) % 32 * 32 + i] : this.vram.cell[this.windowTileMapTable - (0x6000 + 0x2000) + ((this.windowFix ? this.windowScanLine : scanLine - this.windowY) / 8 % 32) * 32 + i];

                    UInt16 tileDataAddress = (UInt16)((this.tileDataTable == 0x8800) ? (this.tileDataTable + 0x800 + (value >= 128 ? -(256 - value) : value) * 16) : this.tileDataTable + (value * 16));
                    if (tileMapTileVerticalFlip)
                        tileDataAddress += (UInt16)((7 - ((this.windowFix ? this.windowScanLine : scanLine - this.windowY) % 8)) * 2);
                    else
                        tileDataAddress += (UInt16)(((this.windowFix ? this.windowScanLine : scanLine - this.windowY) % 8) * 2);
                    // A windowX of 7 puts the window's first pixel at column 0; smaller values
                    // start it past the left edge.
                    int x = i * 8 + this.windowX - 7;
                    byte tileDataLow = (currentvrambank == tileMapTableBank) ? this.memory.cell[tileDataAddress] : this.vram.cell[tileDataAddress - ((tileMapTableBank == 0) ? 0x8000 : 0x6000)];
                    byte tileDataHigh = (currentvrambank == tileMapTableBank) ? this.memory.cell[tileDataAddress + 1] : this.vram.cell[tileDataAddress - ((tileMapTableBank == 0) ? 0x8000 - 1 : 0x6000 - 1)];

                    if (tileMapTileHorizontalFlip)
                    {
                        for (int p = 0; p < 8; p++)
                        {
                            if (x >= 0 && x < SCREEN_WIDTH)
                            {
                                int palletIndex = (((tileDataHigh >> p) & 0x01)) << 1 | ((tileDataLow >> p) & 0x01);
                                this.display.activeSurface[scanLine * this.display.width + x] = this.backgroundPalette[tileMapTilePalette + palletIndex];
                                // With attribute bit 7 set, a window pixel marks 0x04: every pixel
                                // does by default, or only non-zero colours with
                                // windowTransparencyFix. Without that bit, non-zero colours mark
                                // 0x02.
                                if (this.normalPriorities)
                                {
                                    if (tileMapTileFlipY)
                                    {
                                        if (this.windowTransparencyFix)
                                        {
                                            if (palletIndex > 0)
                                                this.drawBuffer[x] |= 0x04;
                                        }
                                        else
                                            this.drawBuffer[x] |= 0x04;
                                    }
                                    else if (palletIndex > 0)
                                        this.drawBuffer[x] |= 0x02;
                                }
                            }
                            x++;
                        }
                    }
                    else
                    {
                        for (int p = 0; p < 8; p++)
                        {
                            if (x >= 0 && x < SCREEN_WIDTH)
                            {
                                int palletIndex = (((tileDataHigh >> (7 - p)) & 0x01)) << 1 | ((tileDataLow >> (7 - p)) & 0x01);
                                this.display.activeSurface[scanLine * this.display.width + x] = this.backgroundPalette[tileMapTilePalette + palletIndex];
                                if (this.normalPriorities)
                                {
                                    if (tileMapTileFlipY)
                                    {
                                        if (this.windowTransparencyFix)
                                        {
                                            if (palletIndex > 0)
                                                this.drawBuffer[x] |= 0x04;
                                        }
                                        else
                                            this.drawBuffer[x] |= 0x04;
                                    }
                                    else if (palletIndex > 0)
                                        this.drawBuffer[x] |= 0x02;
                                }
                            }
                            x++;
                        }
                    }
                }

                // Only real draws advance the window row; with windowScanlineFix, they advance it
                // only while windowX is below 0xA7.
                if (!extraUpdate)
                    if (!this.windowScanlineFix || this.windowX < 0xA7)
                        this.windowScanLine++;
            }

            // Sprites are visited from the last object entry at 0xFE9C back to the first at
            // 0xFE00. Lower-numbered entries are therefore drawn later and end up on top where
            // sprites overlap.
            if (this.drawSprites)
            {
                UInt16 address = 0xFE9C;
                for (int spriteIndex = 0; spriteIndex < 40; spriteIndex++)
                {
                    int y = (this.memory.cell[address] - 16);
                    if (scanLine >= y)
                    {
                        if (scanLine <= y + (this.bigSprites ? 15 : 7))
                        {
                            int x = (this.memory.cell[address + 1] - 8);
                            byte tile = (this.memory.cell[address + 2]);
                            byte attributes = (this.memory.cell[address + 3]);

                            // Attribute bits work as for map entries, except that when bit 7 is
                            // clear the sprite is drawn over background and window whatever their
                            // marks.
                            bool priority = !BitLogic.IsSet(0x80, attributes);
                            bool flipY = BitLogic.IsSet(0x40, attributes);
                            bool flipX = BitLogic.IsSet(0x20, attributes);
                            int tileBank = (BitLogic.IsSet(0x08, attributes) ? 1 : 0);
                            int palette = (attributes & 0x07) * 0x04;

                            // In 8x16 mode the tile number's low bit is ignored, so tiles 0x05 and
                            // 0x04 both draw 0x04 on top and 0x05 below; the row offset then runs
                            // 0–15 across both tiles.
                            if (this.bigSprites)
                                tile &= 0xFE;
                            UInt16 tileDataAddress = (UInt16)(0x8000 + tile * 16 + (flipY ? ((this.bigSprites ? 0x0F : 0x07) - (scanLine - y)) : (scanLine - y)) * 2);

                            byte tileDataLow = (currentvrambank == tileBank) ? this.memory.cell[tileDataAddress] : this.vram.cell[tileDataAddress - ((tileBank == 0) ? 0x8000 : 0x6000)];
                            byte tileDataHigh = (currentvrambank == tileBank) ? this.memory.cell[tileDataAddress + 1] : this.vram.cell[tileDataAddress - ((tileBank == 0) ? 0x8000 - 1 : 0x6000 - 1)];
                            for (int p = 0; p < 8; p++)
                                if (x + p >= 0 && x + p < this.display.width)
                                {
                                    // Colour 0 is transparent for sprites.
                                    int pallet = ((((tileDataHigh >> (flipX ? p : 7 - p)) & 0x01)) << 1) | ((tileDataLow >> (flipX ? p : 7 - p)) & 0x01);
                                    if (pallet > 0)
                                    {
                                        // A pixel is written only when the sprite has priority or
                                        // the pixel is unmarked. Even then, a mark of 0x04 or more
                                        // blocks it unless spritePrioritiesFix or
                                        // spritePrioritiesTestFix lets it through.
                                        if (priority || (this.drawBuffer[x + p] == 0x00))
                                            if (x <= this.spritePrioritiesFix || (this.spritePrioritiesTestFix && this.drawBuffer[x + p] != 0x04) || this.drawBuffer[x + p] < 0x04)
                                                this.display.activeSurface[scanLine * this.display.width + x + p] = spritePalette[palette + pallet];
                                    }
                                }
                        }
                    }
                    // Steps back to the previous four-byte entry.
                    address -= 0x04;
                }
            }
        }

        /// <summary>
        /// Runs once per two-cycle step of Run. On ticks (soundCycle 0) it advances channels 1, 2
        /// and 4, their envelopes and the channel 1 sweep. Channel 3 advances on every step. Every
        /// fourth tick it mixes the channel outputs into one volume and sends it to sound if it
        /// changed.
        /// </summary>
        private void Update_Sound(int soundCycle)
        {
            if (soundCycle == 0)
            {
                this.soundUpdateCycle++;

                // All channels share the sweep and envelope periods: a frequency sweep step every
                // 2048 ticks (32768 cycles) and an envelope step every 4096 ticks (65536 cycles).
                this.frequencySweepCycle++;
                bool isFrequencySweep = this.frequencySweepCycle == FREQUENCY_SWEEP_CYCLES;
                if (isFrequencySweep)
                    this.frequencySweepCycle = 0;

                this.volumeSweepCycle++;
                bool isVolumeSweep = this.volumeSweepCycle == VOLUME_SWEEP_CYCLES;
                if (isVolumeSweep)
                    this.volumeSweepCycle = 0;

                //////
                // Channel 1
                //////
                if (this.channel1_Time > 0)
                {
                    // Channel 1 runs while Time is above 0; Time counts down only for
                    // length-limited channels. With frequency f the phase flips after 2048 − f
                    // ticks, so a full period is 2 × (2048 − f) ticks; for example, f = 1024 flips
                    // every 1024 ticks.
                    this.channel1_Active = true;
                    this.channel1_Counter++;
                    if (!this.channel1_Infinite)
                        this.channel1_Time--;
                    if (this.channel1_Counter >= FREQUENCY_SWEEP_CYCLES - (this.channel1_Frequency & 0x07FF))
                    {
                        this.channel1_Phase = (this.channel1_Phase == 0x01 ? 0x00 : 0x01);
                        this.channel1_Counter = 0;
                    }

                    // With a non-zero envelope period, the counter steps down each envelope
                    // period. When it reaches 0 it reloads, and the volume moves one step toward
                    // 15 (bit 3 set) or 0 and stops there.
                    if (isVolumeSweep && ((this.channel1_Envelope & 0x07) != 0))
                    {
                        this.channel1_EnvelopeCounter--;
                        if (this.channel1_EnvelopeCounter == 0)
                        {
                            this.channel1_EnvelopeCounter = this.channel1_Envelope & 0x07;
                            if (BitLogic.IsSet(0x08, this.channel1_Envelope) && (this.channel1_Volume < 15))
                                this.channel1_Volume++;
                            if (!BitLogic.IsSet(0x08, this.channel1_Envelope) && (this.channel1_Volume > 0))
                                this.channel1_Volume--;
                        }
                    }

                    // A sweep needs both a non-zero shift and a non-zero period. Each step adds or
                    // subtracts f >> shift, so f = 1024 with shift 1 rises to 1536; rises stop at
                    // 2047 and falls stop at 0.
                    if (isFrequencySweep && (this.channel1_Sweep & 0x07) != 0 && ((this.channel1_Sweep & 0x70)) != 0)
                    {
                        this.channel1_SweepCounter--;
                        if (this.channel1_SweepCounter == 0)
                        {
                            this.channel1_SweepCounter = (this.channel1_Sweep >> 4) & 0x07;
                            if (!BitLogic.IsSet(0x08, this.channel1_Sweep))
                            {
                                this.channel1_Frequency += this.channel1_Frequency / (1 << (this.channel1_Sweep & 0x07));
                                if (this.channel1_Frequency > 2047)
                                    this.channel1_Frequency = 2047;
                            }
                            if (BitLogic.IsSet(0x08, this.channel1_Sweep))
                            {
                                this.channel1_Frequency -= this.channel1_Frequency / (1 << (this.channel1_Sweep & 0x07));
                                if (this.channel1_Frequency < 0)
                                    this.channel1_Frequency = 0;
                            }
                        }
                    }
                }
                else
                {
                    // A stopped channel reports itself inactive and restarts its period counter.
                    this.channel1_Active = false;
                    this.channel1_Counter = 0;
                }

                //////
                // Channel 2
                //////
                if (this.channel2_Time > 0)
                {
                    // Channel 2 follows the same period and envelope steps as channel 1, without a
                    // sweep.
                    this.channel2_Active = true;
                    this.channel2_Counter++;
                    if (!this.channel2_Infinite)
                        this.channel2_Time--;
                    if (this.channel2_Counter >= FREQUENCY_SWEEP_CYCLES - (this.channel2_Frequency & 0x07FF))
                    {
                        this.channel2_Phase = (this.channel2_Phase == 0x01 ? 0x00 : 0x01);
                        this.channel2_Counter = 0;
                    }

                    if (isVolumeSweep && ((this.channel2_Envelope & 0x07) != 0))
                    {
                        this.channel2_EnvelopeCounter--;
                        if (this.channel2_EnvelopeCounter == 0)
                        {
                            this.channel2_EnvelopeCounter = this.channel2_Envelope & 0x07;
                            if (BitLogic.IsSet(0x08, this.channel2_Envelope) && (this.channel2_Volume < 15))
                                this.channel2_Volume++;
                            if (!BitLogic.IsSet(0x08, this.channel2_Envelope) && (this.channel2_Volume > 0))
                                this.channel2_Volume--;
                        }
                    }
                }
                else
                {
                    this.channel2_Active = false;
                    this.channel2_Counter = 0;
                }

                //////
                // Channel 4
                //////
                if (this.channel4_Time > 0)
                {
                    // The counter counts ticks up to channel4_Frequency, and then the register
                    // shifts once. With soundNoiseSkip and an interval of 1, the counter is zeroed
                    // before the test, so the register does not advance.
                    this.channel4_Active = true;
                    this.channel4_Counter++;
                    if (this.soundNoiseSkip && this.channel4_Frequency == 1)
                        this.channel4_Counter = 0;
                    if (!this.channel4_Infinite)
                        this.channel4_Time--;
                    if (this.channel4_Counter >= this.channel4_Frequency)
                    {
                        // The feedback is bit 0 XOR bit 1, inserted after a right shift. From the
                        // seed 0x8000 both taps are 0, so the first shift gives 0x4000 and Phase
                        // 0.
                        int shiftValue = (((channel4_NoiseRegister & (1 << channel4_NoiseTapBit1)) >> channel4_NoiseTapBit1) ^ ((channel4_NoiseRegister & (1 << channel4_NoiseTapBit2)) >> channel4_NoiseTapBit2));
                        channel4_NoiseRegister = ((channel4_NoiseRegister >> 1) | (shiftValue << channel4_NoiseFeedbackBit));
                        this.channel4_Phase = (this.channel4_NoiseRegister & 0x01) == 0x01 ? 0x01 : 0x00;

                        this.channel4_Counter = 0;
                    }

                    if (isVolumeSweep && ((this.channel4_Envelope & 0x07) != 0))
                    {
                        this.channel4_EnvelopeCounter--;
                        if (this.channel4_EnvelopeCounter == 0)
                        {
                            this.channel4_EnvelopeCounter = this.channel4_Envelope & 0x07;
                            if (BitLogic.IsSet(0x08, this.channel4_Envelope) && (this.channel4_Volume < 15))
                                this.channel4_Volume++;
                            if (!BitLogic.IsSet(0x08, this.channel4_Envelope) && (this.channel4_Volume > 0))
                                this.channel4_Volume--;
                        }
                    }
                }
                else
                {
                    this.channel4_Active = false;
                    this.channel4_Counter = 0;
                }
            }

            //////
            // Channel 3
            //////
            if (this.channel3_Playback && (this.channel3_Time > 0))
            {
                // Channel 3 runs only with playback on and Time above 0. Its counter moves on
                // every two-cycle step, but Time moves only on ticks.
                this.channel3_Active = true;
                this.channel3_Counter++;
                if (!this.channel3_Infinite && soundCycle == 0)
                    this.channel3_Time--;
                // Only the counter's low 11 bits are compared with 2048 − f. When the threshold is
                // reached, the next sample nibble is read: even positions use the high nibble of
                // byte position / 2 and odd positions the low nibble, so position 5 is the low
                // nibble of 0xFF32.
                if ((this.channel3_Counter & 0x07FF) >= FREQUENCY_SWEEP_CYCLES - (this.channel3_Frequency & 0x07FF))
                {
                    byte value = this.memory.ReadByte(0xFF30 + (this.channel3_SamplePosition >> 1));
                    this.channel3_Phase = ((this.channel3_SamplePosition & 0x01) == 0x00 ? value >> 4 : value & 0x0F);
                    // With soundWaveFix, samples are centred on 8 and doubled: 0 becomes −16, 8
                    // becomes 0 and 15 becomes 14.
                    if (soundWaveFix)
                        this.channel3_Phase = this.channel3_Phase < 8 ? -(8 - this.channel3_Phase) * 2 : (this.channel3_Phase - 8) * 2;
                    this.channel3_Counter = 0;
                    this.channel3_SamplePosition++;
                    // After 32 samples the wave restarts at position 0.
                    if (this.channel3_SamplePosition == 32)
                        this.channel3_SamplePosition = 0;
                }
            }
            else
            {
                this.channel3_Active = false;
                this.channel3_Counter = 0;
            }

            // Each side sums Phase × Volume over its routed channels, with channel 3 divided by
            // 15, and adds its level with digitalFix. The sum is divided by 420 and multiplied by
            // the side's level. With all four channels at full level and a side level of 7, the
            // sum is 60 and 60 / 420 × 7 = 1.0, so both sides together reach 2.0.
            if (this.soundUpdateCycle == 4)
            {
                this.soundUpdateCycle = 0;

                float volume = 0;
                if (this.soundEnabled)
                    volume = (((this.channel1_Output1 ? this.channel1_Phase * this.channel1_Volume : 0) +
                        (this.channel2_Output1 ? this.channel2_Phase * this.channel2_Volume : 0) +
                        (this.channel3_Output1 ? (this.channel3_Phase * this.channel3_Volume) / 15 : 0) +
                        (this.channel4_Output1 ? this.channel4_Phase * this.channel4_Volume : 0) +
                        (this.digitalFix ? this.output1Volume : 0)) / (420f)) * this.output1Volume +
                        (((this.channel1_Output2 ? this.channel1_Phase * this.channel1_Volume : 0) +
                        (this.channel2_Output2 ? this.channel2_Phase * this.channel2_Volume : 0) +
                        (this.channel3_Output2 ? (this.channel3_Phase * this.channel3_Volume) / 15 : 0) +
                        (this.channel4_Output2 ? this.channel4_Phase * this.channel4_Volume : 0) +
                        (this.digitalFix ? this.output2Volume : 0)) / (420f)) * this.output2Volume;
                if (this.lastVolume != volume)
                {
                    // Events carry the device's current time in milliseconds and are added only
                    // when the level changes, so a steady level adds nothing.
                    this.sound.AddEvent(0, this.device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volume);
                    this.lastVolume = volume;
                }
            }
        }

        /// <summary>
        /// Writes the register-derived state in a fixed order that SetSnapshot must read back the
        /// same way. windowScanLine and serialIrqCounter are written only when windowFix or
        /// serialIrqFix is on, so a snapshot must be read with the options it was taken with.
        /// Decoded colours, activeVRAMBank and the option flags are not saved.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(this.displayEnabled);
            snapshot.Write(this.drawSprites);
            snapshot.Write(this.drawWindow);
            snapshot.Write(this.bigSprites);
            snapshot.Write(this.normalPriorities);
            snapshot.Write(this.frameCycle);
            snapshot.Write(this.scanLineCycle);
            snapshot.Write(this.scanLine);
            snapshot.Write(this.scanLineCompare);
            snapshot.Write(this.scanLineCompared);
            snapshot.Write(this.modeFlag);
            snapshot.Write(this.tileMapTable);
            snapshot.Write(this.tileDataTable);
            snapshot.Write(this.windowTileMapTable);
            snapshot.Write(this.scrollY);
            snapshot.Write(this.scrollX);
            snapshot.Write(this.windowY);
            snapshot.Write(this.windowX);
            if (windowFix)
                snapshot.Write(this.windowScanLine);
            snapshot.Write(this.dmaSourceAddress);
            snapshot.Write(this.dmaDestinationAddress);
            snapshot.Write(this.dmaTransferSize);
            snapshot.Write(this.dmaTransferCounter);
            snapshot.Write(this.dmaTransferCycle);
            snapshot.Write(this.dmaHBlankMode);
            snapshot.Write(this.soundEnabled);
            snapshot.Write(this.output1Volume);
            snapshot.Write(this.output2Volume);
            snapshot.Write(this.channel1_Active);
            snapshot.Write(this.channel2_Active);
            snapshot.Write(this.channel3_Active);
            snapshot.Write(this.channel4_Active);
            snapshot.Write(this.channel1_Output1);
            snapshot.Write(this.channel1_Output2);
            snapshot.Write(this.channel2_Output1);
            snapshot.Write(this.channel2_Output2);
            snapshot.Write(this.channel3_Output1);
            snapshot.Write(this.channel3_Output2);
            snapshot.Write(this.channel4_Output1);
            snapshot.Write(this.channel4_Output2);
            snapshot.Write(this.soundCycle);
            snapshot.Write(this.soundUpdateCycle);
            snapshot.Write(this.frequencySweepCycle);
            snapshot.Write(this.volumeSweepCycle);
            snapshot.Write(this.channel1_Counter);
            snapshot.Write(this.channel1_Frequency);
            snapshot.Write(this.channel1_Volume);
            snapshot.Write(this.channel1_Length);
            snapshot.Write(this.channel1_Phase);
            snapshot.Write(this.channel1_Time);
            snapshot.Write(this.channel1_Infinite);
            snapshot.Write(this.channel1_Sweep);
            snapshot.Write(this.channel1_SweepCounter);
            snapshot.Write(this.channel1_Envelope);
            snapshot.Write(this.channel1_EnvelopeCounter);
            snapshot.Write(this.channel2_Counter);
            snapshot.Write(this.channel2_Frequency);
            snapshot.Write(this.channel2_Volume);
            snapshot.Write(this.channel2_Length);
            snapshot.Write(this.channel2_Phase);
            snapshot.Write(this.channel2_Time);
            snapshot.Write(this.channel2_Infinite);
            snapshot.Write(this.channel2_Envelope);
            snapshot.Write(this.channel2_EnvelopeCounter);
            snapshot.Write(this.channel3_Playback);
            snapshot.Write(this.channel3_Counter);
            snapshot.Write(this.channel3_Frequency);
            snapshot.Write(this.channel3_Volume);
            snapshot.Write(this.channel3_Length);
            snapshot.Write(this.channel3_Phase);
            snapshot.Write(this.channel3_Time);
            snapshot.Write(this.channel3_Infinite);
            snapshot.Write(this.channel3_SamplePosition);
            snapshot.Write(this.channel4_Counter);
            snapshot.Write(this.channel4_Frequency);
            snapshot.Write(this.channel4_Volume);
            snapshot.Write(this.channel4_Length);
            snapshot.Write(this.channel4_Phase);
            snapshot.Write(this.channel4_Time);
            snapshot.Write(this.channel4_Infinite);
            snapshot.Write(this.channel4_Envelope);
            snapshot.Write(this.channel4_EnvelopeCounter);
            snapshot.Write(this.channel4_NoiseRegister);
            snapshot.Write(this.inputMode);
            snapshot.Write(this.divider);
            snapshot.Write(this.dividerCycle);
            snapshot.Write(this.timer);
            snapshot.Write(this.timerModulo);
            snapshot.Write(this.timerControl);
            snapshot.Write(this.timerCycle);
            if (serialIrqFix)
                snapshot.Write(this.serialIrqCounter);
            snapshot.Write(this.interruptEnable);
            snapshot.Write(this.interruptFlag);
            snapshot.Write(this.statIRQHBlankEnabled);
            snapshot.Write(this.statIRQHBlankFlag);
            snapshot.Write(this.statIRQVBlankEnabled);
            snapshot.Write(this.statIRQVBlankFlag);
            snapshot.Write(this.statIRQOAMEnabled);
            snapshot.Write(this.statIRQOAMFlag);
            snapshot.Write(this.statIRQCoincidenceEnabled);
            snapshot.Write(this.statIRQCoincidenceFlag);
            snapshot.Write(this.backgroundPaletteIndex);
            snapshot.Write(this.backgroundPaletteAutoincrement);
            snapshot.Write(this.backgroundPaletteData);
            snapshot.Write(this.spritePaletteIndex);
            snapshot.Write(this.spritePaletteAutoincrement);
            snapshot.Write(this.spritePaletteData);
            return true;
        }
        /// <summary>
        /// Reads the fields in the exact order and types GetSnapshot wrote them, and rebuilds the
        /// colours from the raw palette bytes. It also resets joypad, so the next poll does not
        /// compare keys against a value from before the restore.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            this.displayEnabled = snapshot.ReadBoolean();
            this.drawSprites = snapshot.ReadBoolean();
            this.drawWindow = snapshot.ReadBoolean();
            this.bigSprites = snapshot.ReadBoolean();
            this.normalPriorities = snapshot.ReadBoolean();
            this.frameCycle = snapshot.ReadInt();
            this.scanLineCycle = snapshot.ReadInt();
            this.scanLine = snapshot.ReadInt();
            this.scanLineCompare = snapshot.ReadInt();
            this.scanLineCompared = snapshot.ReadBoolean();
            this.modeFlag = snapshot.ReadByte();
            this.tileMapTable = snapshot.ReadUShort();
            this.tileDataTable = snapshot.ReadUShort();
            this.windowTileMapTable = snapshot.ReadUShort();
            this.scrollY = snapshot.ReadByte();
            this.scrollX = snapshot.ReadByte();
            this.windowY = snapshot.ReadByte();
            this.windowX = snapshot.ReadByte();
            if (windowFix)
                this.windowScanLine = snapshot.ReadByte();
            this.dmaSourceAddress = snapshot.ReadUShort();
            this.dmaDestinationAddress = snapshot.ReadUShort();
            this.dmaTransferSize = snapshot.ReadUShort();
            this.dmaTransferCounter = snapshot.ReadUShort();
            this.dmaTransferCycle = snapshot.ReadInt();
            this.dmaHBlankMode = snapshot.ReadBoolean();
            this.soundEnabled = snapshot.ReadBoolean();
            this.output1Volume = snapshot.ReadInt();
            this.output2Volume = snapshot.ReadInt();
            this.channel1_Active = snapshot.ReadBoolean();
            this.channel2_Active = snapshot.ReadBoolean();
            this.channel3_Active = snapshot.ReadBoolean();
            this.channel4_Active = snapshot.ReadBoolean();
            this.channel1_Output1 = snapshot.ReadBoolean();
            this.channel1_Output2 = snapshot.ReadBoolean();
            this.channel2_Output1 = snapshot.ReadBoolean();
            this.channel2_Output2 = snapshot.ReadBoolean();
            this.channel3_Output1 = snapshot.ReadBoolean();
            this.channel3_Output2 = snapshot.ReadBoolean();
            this.channel4_Output1 = snapshot.ReadBoolean();
            this.channel4_Output2 = snapshot.ReadBoolean();
            this.soundCycle = snapshot.ReadInt();
            this.soundUpdateCycle = snapshot.ReadInt();
            this.frequencySweepCycle = snapshot.ReadInt();
            this.volumeSweepCycle = snapshot.ReadInt();
            this.channel1_Counter = snapshot.ReadInt();
            this.channel1_Frequency = snapshot.ReadInt();
            this.channel1_Volume = snapshot.ReadInt();
            this.channel1_Length = snapshot.ReadInt();
            this.channel1_Phase = snapshot.ReadInt();
            this.channel1_Time = snapshot.ReadInt();
            this.channel1_Infinite = snapshot.ReadBoolean();
            this.channel1_Sweep = snapshot.ReadByte();
            this.channel1_SweepCounter = snapshot.ReadInt();
            this.channel1_Envelope = snapshot.ReadByte();
            this.channel1_EnvelopeCounter = snapshot.ReadInt();
            this.channel2_Counter = snapshot.ReadInt();
            this.channel2_Frequency = snapshot.ReadInt();
            this.channel2_Volume = snapshot.ReadInt();
            this.channel2_Length = snapshot.ReadInt();
            this.channel2_Phase = snapshot.ReadInt();
            this.channel2_Time = snapshot.ReadInt();
            this.channel2_Infinite = snapshot.ReadBoolean();
            this.channel2_Envelope = snapshot.ReadByte();
            this.channel2_EnvelopeCounter = snapshot.ReadInt();
            this.channel3_Playback = snapshot.ReadBoolean();
            this.channel3_Counter = snapshot.ReadInt();
            this.channel3_Frequency = snapshot.ReadInt();
            this.channel3_Volume = snapshot.ReadInt();
            this.channel3_Length = snapshot.ReadInt();
            this.channel3_Phase = snapshot.ReadInt();
            this.channel3_Time = snapshot.ReadInt();
            this.channel3_Infinite = snapshot.ReadBoolean();
            this.channel3_SamplePosition = snapshot.ReadInt();
            this.channel4_Counter = snapshot.ReadInt();
            this.channel4_Frequency = snapshot.ReadInt();
            this.channel4_Volume = snapshot.ReadInt();
            this.channel4_Length = snapshot.ReadInt();
            this.channel4_Phase = snapshot.ReadInt();
            this.channel4_Time = snapshot.ReadInt();
            this.channel4_Infinite = snapshot.ReadBoolean();
            this.channel4_Envelope = snapshot.ReadByte();
            this.channel4_EnvelopeCounter = snapshot.ReadInt();
            this.channel4_NoiseRegister = snapshot.ReadInt();
            this.inputMode = snapshot.ReadInt();
            this.divider = snapshot.ReadByte();
            this.dividerCycle = snapshot.ReadInt();
            this.timer = snapshot.ReadByte();
            this.timerModulo = snapshot.ReadByte();
            this.timerControl = snapshot.ReadByte();
            this.timerCycle = snapshot.ReadInt();
            if (serialIrqFix)
                this.serialIrqCounter = snapshot.ReadInt();
            this.interruptEnable = snapshot.ReadByte();
            this.interruptFlag = snapshot.ReadByte();
            this.statIRQHBlankEnabled = snapshot.ReadBoolean();
            this.statIRQHBlankFlag = snapshot.ReadBoolean();
            this.statIRQVBlankEnabled = snapshot.ReadBoolean();
            this.statIRQVBlankFlag = snapshot.ReadBoolean();
            this.statIRQOAMEnabled = snapshot.ReadBoolean();
            this.statIRQOAMFlag = snapshot.ReadBoolean();
            this.statIRQCoincidenceEnabled = snapshot.ReadBoolean();
            this.statIRQCoincidenceFlag = snapshot.ReadBoolean();
            this.backgroundPaletteIndex = snapshot.ReadInt();
            this.backgroundPaletteAutoincrement = snapshot.ReadBoolean();
            // The arrays are filled in place, so their 64-byte lengths must match what was
            // written.
            snapshot.ReadBytes(this.backgroundPaletteData);
            this.spritePaletteIndex = snapshot.ReadInt();
            this.spritePaletteAutoincrement = snapshot.ReadBoolean();
            snapshot.ReadBytes(this.spritePaletteData);
            UpdatePalette();
            this.joypad = 0xFF;
            return true;
        }

        /// <summary>
        /// Fills dataBlock entries by index in a fixed order, so the list must already hold enough
        /// entries; this method never adds any. A Status is true when checkState is given and the
        /// value differs from it. Groups are separated by a null Data entry, and the Colors,
        /// Interrupts and Timer headings always get Status true.
        /// </summary>
        public bool GetDisplayStatus(List<DataValue> dataBlock, GBC_VDSC checkState)
        {
            int i = -1;

            dataBlock[++i].Data = "Status";
            dataBlock[i].Value = this.displayEnabled ? "On" : "Off";
            dataBlock[i].Status = checkState == null || this.displayEnabled == checkState.displayEnabled ? false : true;

            dataBlock[++i].Data = "Background";
            dataBlock[i].Value = "On";
            dataBlock[i].Status = false;
            dataBlock[++i].Data = "Sprites";
            dataBlock[i].Value = this.drawSprites ? "On" : "Off";
            dataBlock[i].Status = checkState == null || this.drawSprites == checkState.drawSprites ? false : true;
            dataBlock[++i].Data = "Window";
            dataBlock[i].Value = this.drawWindow ? "On" : "Off";
            dataBlock[i].Status = checkState == null || this.drawWindow == checkState.drawWindow ? false : true;
            dataBlock[++i].Data = "Sprite size";
            dataBlock[i].Value = this.bigSprites ? "8x16" : "8x8";
            dataBlock[i].Status = checkState == null || this.bigSprites == checkState.bigSprites ? false : true;
            dataBlock[++i].Data = "Normal Priorities";
            dataBlock[i].Value = this.normalPriorities ? "Yes" : "No";
            dataBlock[i].Status = checkState == null || this.normalPriorities == checkState.normalPriorities ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "VRAM bank";
            // Shows this object's own activeVRAMBank field, not the device bank used for drawing.
            dataBlock[i].Value = this.activeVRAMBank.ToString();
            dataBlock[i].Status = checkState == null || this.activeVRAMBank == checkState.activeVRAMBank ? false : true;
            dataBlock[++i].Data = "Tile Map";
            dataBlock[i].Value = this.tileMapTable.ToString("X4");
            dataBlock[i].Status = checkState == null || this.tileMapTable == checkState.tileMapTable ? false : true;
            dataBlock[++i].Data = "Tile Data";
            dataBlock[i].Value = this.tileDataTable.ToString("X4");
            dataBlock[i].Status = checkState == null || this.tileDataTable == checkState.tileDataTable ? false : true;
            dataBlock[++i].Data = "W-Tile Map";
            dataBlock[i].Value = this.windowTileMapTable.ToString("X4");
            dataBlock[i].Status = checkState == null || this.windowTileMapTable == checkState.windowTileMapTable ? false : true;
            dataBlock[++i].Data = null;
            dataBlock[++i].Data = "Scroll YX";
            dataBlock[i].Value = this.scrollY.ToString() + "," + this.scrollX.ToString();
            dataBlock[i].Status = checkState == null || (this.scrollY == checkState.scrollY && this.scrollX == checkState.scrollX) ? false : true;
            dataBlock[++i].Data = "Window YX";
            dataBlock[i].Value = this.windowY.ToString() + "," + this.windowX.ToString();
            dataBlock[i].Status = checkState == null || (this.windowY == checkState.windowY && this.windowX == checkState.windowX) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Frame";
            dataBlock[i].Value = display.counter.ToString();
            dataBlock[i].Status = checkState == null || display.counter == checkState.display.counter ? false : true;
            dataBlock[++i].Data = "Frame cycle";
            dataBlock[i].Value = this.frameCycle.ToString();
            dataBlock[i].Status = checkState == null || this.frameCycle == checkState.frameCycle ? false : true;
            dataBlock[++i].Data = "Line cycle";
            dataBlock[i].Value = this.scanLineCycle.ToString();
            dataBlock[i].Status = checkState == null || this.scanLineCycle == checkState.scanLineCycle ? false : true;
            dataBlock[++i].Data = "Scanline";
            dataBlock[i].Value = this.scanLine.ToString();
            dataBlock[i].Status = checkState == null || this.scanLine == checkState.scanLine ? false : true;
            dataBlock[++i].Data = "Scanline CMP";
            dataBlock[i].Value = this.scanLineCompare.ToString();
            dataBlock[i].Status = checkState == null || this.scanLineCompare == checkState.scanLineCompare ? false : true;
            dataBlock[++i].Data = "Mode";
            switch (this.modeFlag)
            {
                case GBC_VDSC.MODE_HBLANK:
                    dataBlock[i].Value = "H-BLANK";
                    break;
                case GBC_VDSC.MODE_VBLANK:
                    dataBlock[i].Value = "V-BLANK";
                    break;
                case GBC_VDSC.MODE_READING_OAM:
                    dataBlock[i].Value = "OAM";
                    break;
                case GBC_VDSC.MODE_READING_VRAM:
                    dataBlock[i].Value = "VRAM";
                    break;
            }
            dataBlock[i].Status = checkState == null || this.modeFlag == checkState.modeFlag ? false : true;
            dataBlock[++i].Data = "Coincidence";
            // Uses the same comparison as LCD_STATUS reads, not the interrupt state.
            dataBlock[i].Value = this.scanLineCompare == this.scanLine ? "On" : "Off";
            dataBlock[i].Status = checkState == null || (this.scanLineCompare == this.scanLine) == (checkState.scanLineCompare == checkState.scanLine) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Colors";
            dataBlock[i].Status = true;
            dataBlock[++i].Data = "Background";
            dataBlock[i].Value = this.backgroundPaletteIndex.ToString();
            dataBlock[i].Status = checkState == null || this.backgroundPaletteIndex == checkState.backgroundPaletteIndex ? false : true;
            dataBlock[++i].Data = "Sprite";
            dataBlock[i].Value = this.spritePaletteIndex.ToString();
            dataBlock[i].Status = checkState == null || this.spritePaletteIndex == checkState.spritePaletteIndex ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Interrupts";
            dataBlock[i].Status = true;
            dataBlock[++i].Data = "VBlank";
            dataBlock[i].Value = (BitLogic.IsSet(IRQ_VBLANK, this.interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_VBLANK, this.interruptFlag) ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (BitLogic.IsSet(IRQ_VBLANK, this.interruptEnable) == BitLogic.IsSet(IRQ_VBLANK, checkState.interruptEnable) && BitLogic.IsSet(IRQ_VBLANK, this.interruptFlag) == BitLogic.IsSet(IRQ_VBLANK, checkState.interruptFlag)) ? false : true;
            dataBlock[++i].Data = "LDC STAT";
            dataBlock[i].Value = (BitLogic.IsSet(IRQ_LCD_STAT, this.interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_LCD_STAT, this.interruptFlag) ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (BitLogic.IsSet(IRQ_LCD_STAT, this.interruptEnable) == BitLogic.IsSet(IRQ_LCD_STAT, checkState.interruptEnable) && BitLogic.IsSet(IRQ_LCD_STAT, this.interruptFlag) == BitLogic.IsSet(IRQ_LCD_STAT, checkState.interruptFlag)) ? false : true;
            dataBlock[++i].Data = "- HBlank";
            dataBlock[i].Value = (this.statIRQHBlankEnabled ? "On" : "Off") + "/" + (this.statIRQHBlankFlag ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (this.statIRQHBlankEnabled == checkState.statIRQHBlankEnabled && this.statIRQHBlankFlag == checkState.statIRQHBlankFlag) ? false : true;
            dataBlock[++i].Data = "- VBlank";
            dataBlock[i].Value = (this.statIRQVBlankEnabled ? "On" : "Off") + "/" + (this.statIRQVBlankFlag ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (this.statIRQVBlankEnabled == checkState.statIRQVBlankEnabled && this.statIRQVBlankFlag == checkState.statIRQVBlankFlag) ? false : true;
            dataBlock[++i].Data = "- OAM";
            dataBlock[i].Value = (this.statIRQOAMEnabled ? "On" : "Off") + "/" + (this.statIRQOAMFlag ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (this.statIRQOAMEnabled == checkState.statIRQOAMEnabled && this.statIRQOAMFlag == checkState.statIRQOAMFlag) ? false : true;
            dataBlock[++i].Data = "- Coinc";
            dataBlock[i].Value = (this.statIRQCoincidenceEnabled ? "On" : "Off") + "/" + (this.statIRQCoincidenceFlag ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (this.statIRQCoincidenceEnabled == checkState.statIRQCoincidenceEnabled && this.statIRQCoincidenceFlag == checkState.statIRQCoincidenceFlag) ? false : true;
            dataBlock[++i].Data = "Timer";
            dataBlock[i].Value = (BitLogic.IsSet(IRQ_TIMER, this.interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_TIMER, this.interruptFlag) ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (BitLogic.IsSet(IRQ_TIMER, this.interruptEnable) == BitLogic.IsSet(IRQ_TIMER, checkState.interruptEnable) && BitLogic.IsSet(IRQ_TIMER, this.interruptFlag) == BitLogic.IsSet(IRQ_TIMER, checkState.interruptFlag)) ? false : true;
            dataBlock[++i].Data = "Serial";
            dataBlock[i].Value = (BitLogic.IsSet(IRQ_SERIAL, this.interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_SERIAL, this.interruptFlag) ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (BitLogic.IsSet(IRQ_SERIAL, this.interruptEnable) == BitLogic.IsSet(IRQ_SERIAL, checkState.interruptEnable) && BitLogic.IsSet(IRQ_SERIAL, this.interruptFlag) == BitLogic.IsSet(IRQ_SERIAL, checkState.interruptFlag)) ? false : true;
            dataBlock[++i].Data = "Joypad";
            dataBlock[i].Value = (BitLogic.IsSet(IRQ_JOYPAD, this.interruptEnable) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ_JOYPAD, this.interruptFlag) ? "Set" : "Clr");
            dataBlock[i].Status = checkState == null || (BitLogic.IsSet(IRQ_JOYPAD, this.interruptEnable) == BitLogic.IsSet(IRQ_JOYPAD, checkState.interruptEnable) && BitLogic.IsSet(IRQ_JOYPAD, this.interruptFlag) == BitLogic.IsSet(IRQ_JOYPAD, checkState.interruptFlag)) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Input";
            switch (this.inputMode)
            {
                case SELECT_NONE:
                    dataBlock[i].Value = "None";
                    break;
                case SELECT_DIRECTION_KEYS:
                    dataBlock[i].Value = "Cursors";
                    break;
                case SELECT_BUTTON_KEYS:
                    dataBlock[i].Value = "Buttons";
                    break;
                case SELECT_BOTH_KEYS:
                    dataBlock[i].Value = "Both";
                    break;
            }
            dataBlock[i].Status = checkState == null || this.inputMode == checkState.inputMode ? false : true;

            dataBlock[++i].Data = null;
            dataBlock[++i].Data = "Timer";
            dataBlock[i].Status = true;
            dataBlock[++i].Data = "Status";
            dataBlock[i].Value = BitLogic.IsSet(0x04, this.timerControl) ? "On" : "Off";
            dataBlock[++i].Data = "Speed";
            // The speed is the cycles-per-step value from TIMER_CYCLES; a control value of 0x07
            // shows 256.
            dataBlock[i].Value = TIMER_CYCLES[timerControl & 0x03].ToString();
            dataBlock[i].Status = checkState == null || TIMER_CYCLES[timerControl & 0x03] == TIMER_CYCLES[checkState.timerControl & 0x03] ? false : true;
            dataBlock[++i].Data = "Value";
            dataBlock[i].Value = this.timer.ToString() + "/" + this.timerModulo.ToString();
            dataBlock[i].Status = checkState == null || this.timer == checkState.timer ? false : true;

            return true;
        }
        /// <summary>
        /// Lists all 40 object entries from 0xFE00 in memory order, five rows each: a null
        /// separator, priority, position, tile with attribute bit 4, and flips, for 200 rows in
        /// all. The list grows when it is short and is trimmed afterwards, so it may start at any
        /// length. checkState is not used.
        /// </summary>
        public bool GetSpriteStatus(List<DataValue> dataBlock, GBC_VDSC checkState)
        {
            int dataValueCount = -1;

            int y, x;
            byte tile;
            byte attributes;

            UInt16 address = 0xFE00;
            for (int spriteNumber = 0; spriteNumber < 40; spriteNumber++)
            {
                // Before each ++ the list grows by one if the next index does not yet exist.
                if (dataValueCount >= dataBlock.Count - 1)
                {
                    DataValue newDataValue = new DataValue();
                    newDataValue.Status = false;
                    dataBlock.Add(newDataValue);
                }
                dataBlock[++dataValueCount].Data = null;

                // Positions are shown with the stored offsets of 16 and 8 removed, so an entry
                // stored at 0, 0 shows as −16,−8.
                y = (int)(this.memory.cell[address++] - 0x10);
                x = (int)(this.memory.cell[address++] - 0x08);
                tile = this.memory.cell[address++];
                attributes = this.memory.cell[address++];

                if (dataValueCount >= dataBlock.Count - 1)
                {
                    DataValue newDataValue = new DataValue();
                    newDataValue.Status = false;
                    dataBlock.Add(newDataValue);
                }
                dataBlock[++dataValueCount].Data = "Priority";
                dataBlock[dataValueCount].Value = ((attributes >> 7) & 0x01) == 0 ? "Above" : "Behind";
                dataBlock[dataValueCount].Status = false;

                if (dataValueCount >= dataBlock.Count - 1)
                {
                    DataValue newDataValue = new DataValue();
                    newDataValue.Status = false;
                    dataBlock.Add(newDataValue);
                }
                dataBlock[++dataValueCount].Data = "Position";
                dataBlock[dataValueCount].Value = y.ToString() + "," + x.ToString();
                dataBlock[dataValueCount].Status = false;

                if (dataValueCount >= dataBlock.Count - 1)
                {
                    DataValue newDataValue = new DataValue();
                    newDataValue.Status = false;
                    dataBlock.Add(newDataValue);
                }
                dataBlock[++dataValueCount].Data = "Tile/Pal";
                dataBlock[dataValueCount].Value = tile.ToString() + "/" + ((attributes >> 4) & 0x01).ToString();
                dataBlock[dataValueCount].Status = false;

                if (dataValueCount >= dataBlock.Count - 1)
                {
                    DataValue newDataValue = new DataValue();
                    newDataValue.Status = false;
                    dataBlock.Add(newDataValue);
                }
                dataBlock[++dataValueCount].Data = "Flip Y/X";
                dataBlock[dataValueCount].Value = (((attributes >> 6) & 0x01) == 0 ? "No" : "Yes") + "/" + (((attributes >> 5) & 0x01) == 0 ? "No" : "Yes");
                dataBlock[dataValueCount].Status = false;
            }

            // Drops rows left over from an earlier, longer list.
            while (dataBlock.Count > dataValueCount + 1)
                dataBlock.RemoveAt(dataValueCount + 1);

            return true;
        }
        /// <summary>
        /// Fills a pre-sized list by index, as GetDisplayStatus does. Displayed frequencies use
        /// integer division: channels 1 and 2 show 131072 / (2048 − f), so f = 1750 shows 439;
        /// channel 3 uses 65536 over the same divisor; channel 4 shows 131072 divided by its tick
        /// interval. Frequencies stay at or below 0x7FF, so the divisors are at least 1.
        /// </summary>
        public bool GetSoundStatus(List<DataValue> dataBlock, GBC_VDSC checkState)
        {
            int i = -1;

            dataBlock[++i].Data = "Status";
            dataBlock[i].Value = this.soundEnabled ? "On" : "Off";
            dataBlock[i].Status = checkState == null || this.soundEnabled == checkState.soundEnabled ? false : true;
            dataBlock[++i].Data = "Output 1 Vol.";
            dataBlock[i].Value = this.output1Volume.ToString();
            dataBlock[i].Status = checkState == null || this.output1Volume == checkState.output1Volume ? false : true;
            dataBlock[++i].Data = "Output 2 Vol.";
            dataBlock[i].Value = this.output2Volume.ToString();
            dataBlock[i].Status = checkState == null || this.output2Volume == checkState.output2Volume ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Channel1";
            dataBlock[i].Value = this.channel1_Active ? "Playing" : "Stopped";
            dataBlock[i].Status = checkState == null || this.channel1_Active == checkState.channel1_Active ? false : true;
            dataBlock[++i].Data = "Frequency";
            dataBlock[i].Value = (PHASE_CYCLES / (FREQUENCY_SWEEP_CYCLES - this.channel1_Frequency)).ToString();
            dataBlock[i].Status = checkState == null || this.channel1_Frequency == checkState.channel1_Frequency ? false : true;
            dataBlock[++i].Data = "Volume";
            dataBlock[i].Value = this.channel1_Volume.ToString();
            dataBlock[i].Status = checkState == null || this.channel1_Volume == checkState.channel1_Volume ? false : true;
            dataBlock[++i].Data = "Envelope";
            dataBlock[i].Value = (this.channel1_Envelope & 0x07) == 0 ? "Off" : (BitLogic.IsSet(0x08, this.channel1_Envelope) ? "Inc" : "Dec") + " (" + (this.channel1_Envelope & 0x07).ToString() + ")";
            dataBlock[i].Status = checkState == null || this.channel1_Envelope == checkState.channel1_Envelope ? false : true;
            dataBlock[++i].Data = "Sweep";
            dataBlock[i].Value = (this.channel1_Sweep & 0x07) == 0 || (this.channel1_Sweep & 0x70) == 0 ? "Off" : (BitLogic.IsSet(0x08, this.channel1_Sweep) ? "Inc" : "Dec") + " (" + ((this.channel1_Sweep >> 4) & 0x07).ToString() + ")";
            dataBlock[i].Status = checkState == null || this.channel1_Sweep == checkState.channel1_Sweep ? false : true;
            dataBlock[++i].Data = "Output 1/2";
            dataBlock[i].Value = (this.channel1_Output1 ? "On" : "Off") + "/" + (this.channel1_Output2 ? "On" : "Off");
            dataBlock[i].Status = checkState == null || (this.channel1_Output1 == checkState.channel1_Output1 && this.channel1_Output2 == checkState.channel1_Output2) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Channel2";
            dataBlock[i].Value = this.channel2_Active ? "Playing" : "Stopped";
            dataBlock[i].Status = checkState == null || this.channel2_Active == checkState.channel2_Active ? false : true;
            dataBlock[++i].Data = "Frequency";
            dataBlock[i].Value = (PHASE_CYCLES / (FREQUENCY_SWEEP_CYCLES - this.channel2_Frequency)).ToString();
            dataBlock[i].Status = checkState == null || this.channel2_Frequency == checkState.channel2_Frequency ? false : true;
            dataBlock[++i].Data = "Volume";
            dataBlock[i].Value = this.channel2_Volume.ToString();
            dataBlock[i].Status = checkState == null || this.channel2_Volume == checkState.channel2_Volume ? false : true;
            dataBlock[++i].Data = "Envelope";
            dataBlock[i].Value = (this.channel2_Envelope & 0x07) == 0 ? "Off" : (BitLogic.IsSet(0x08, this.channel2_Envelope) ? "Inc" : "Dec") + " (" + (this.channel2_Envelope & 0x07).ToString() + ")";
            dataBlock[i].Status = checkState == null || this.channel2_Envelope == checkState.channel2_Envelope ? false : true;
            dataBlock[++i].Data = "Output 1/2";
            dataBlock[i].Value = (this.channel2_Output1 ? "On" : "Off") + "/" + (this.channel2_Output2 ? "On" : "Off");
            dataBlock[i].Status = checkState == null || (this.channel2_Output1 == checkState.channel2_Output1 && this.channel2_Output2 == checkState.channel2_Output2) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Channel3";
            // Channel 3 shows Playing only when both the active flag and playback are on, but its
            // Status compares the active flag alone.
            dataBlock[i].Value = this.channel3_Active && this.channel3_Playback ? "Playing" : "Stopped";
            dataBlock[i].Status = checkState == null || this.channel3_Active == checkState.channel3_Active ? false : true;
            dataBlock[++i].Data = "Frequency";
            dataBlock[i].Value = (65536 / (FREQUENCY_SWEEP_CYCLES - this.channel3_Frequency)).ToString();
            dataBlock[i].Status = checkState == null || this.channel3_Frequency == checkState.channel3_Frequency ? false : true;
            dataBlock[++i].Data = "Volume";
            dataBlock[i].Value = this.channel3_Volume.ToString();
            dataBlock[i].Status = checkState == null || this.channel3_Volume == checkState.channel3_Volume ? false : true;
            dataBlock[++i].Data = "Output 1/2";
            dataBlock[i].Value = (this.channel3_Output1 ? "On" : "Off") + "/" + (this.channel3_Output2 ? "On" : "Off");
            dataBlock[i].Status = checkState == null || (this.channel3_Output1 == checkState.channel3_Output1 && this.channel3_Output2 == checkState.channel3_Output2) ? false : true;

            dataBlock[++i].Data = null;

            dataBlock[++i].Data = "Channel4";
            dataBlock[i].Value = this.channel4_Active ? "Playing" : "Stopped";
            dataBlock[i].Status = checkState == null || this.channel4_Active == checkState.channel4_Active ? false : true;
            dataBlock[++i].Data = "Frequency";
            dataBlock[i].Value = (PHASE_CYCLES / (this.channel4_Frequency == 0 ? 1 : this.channel4_Frequency)).ToString();
            dataBlock[i].Status = checkState == null || checkState != null && this.channel4_Frequency == checkState.channel4_Frequency ? false : true;
            dataBlock[++i].Data = "Volume";
            dataBlock[i].Value = this.channel4_Volume.ToString();
            dataBlock[i].Status = checkState == null || this.channel4_Volume == checkState.channel4_Volume ? false : true;
            dataBlock[++i].Data = "Envelope";
            dataBlock[i].Value = (this.channel4_Envelope & 0x07) == 0 ? "Off" : (BitLogic.IsSet(0x08, this.channel4_Envelope) ? "Inc" : "Dec") + " (" + (this.channel4_Envelope & 0x07).ToString() + ")";
            dataBlock[i].Status = checkState == null || this.channel4_Envelope == checkState.channel4_Envelope ? false : true;
            dataBlock[++i].Data = "Output 1/2";
            dataBlock[i].Value = (this.channel4_Output1 ? "On" : "Off") + "/" + (this.channel4_Output2 ? "On" : "Off");
            dataBlock[i].Status = checkState == null || (this.channel4_Output1 == checkState.channel4_Output1 && this.channel4_Output2 == checkState.channel4_Output2) ? false : true;

            return true;
        }

        /// <summary>
        /// Appends a register name to the comment of each program line whose instruction holds a
        /// $-prefixed hex address inside this block. The address minus memoryLocation is matched
        /// against the offsets, and lines with other addresses are left unchanged.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];
                // Unsigned subtraction makes an address below memoryLocation wrap past every
                // offset, so it matches no case.
                switch ((uint)Text.FindHex(programLine.Instruction, "$") - this.memoryLocation)
                {
                    case INPUT_PORT:
                        programLine.Comment += "; INPUT_PORT";
                        break;
                    case SERIAL_TRANSFER_DATA:
                        programLine.Comment += "; SERIAL_DATA";
                        break;
                    case SERIAL_TRANSFER_CONTROL:
                        programLine.Comment += "; SERIAL_CONTROL";
                        break;
                    case DIVIDER_REGISTER:
                        programLine.Comment += "; DIVIDER_REGISTER";
                        break;
                    case TIMER_COUNTER:
                        programLine.Comment += "; TIMER_COUNTER";
                        break;
                    case TIMER_MODULO:
                        programLine.Comment += "; TIMER_MODULO";
                        break;
                    case TIMER_CONTROL:
                        programLine.Comment += "; TIMER_CONTROL";
                        break;
                    case INTERRUPT_FLAG:
                        programLine.Comment += "; INTERRUPT_FLAG";
                        break;
                    case CHANNEL1_SWEEP:
                        programLine.Comment += "; CHANNEL1_SWEEP";
                        break;
                    case CHANNEL1_LENGTH_WAVE:
                        programLine.Comment += "; CHANNEL1_LENGTH_WAVE";
                        break;
                    case CHANNEL1_VOLUME_ENVELOPE:
                        programLine.Comment += "; CHANNEL1_VOLUME_ENVELOPE";
                        break;
                    case CHANNEL1_FREQUENCY_LOW:
                        programLine.Comment += "; CHANNEL1_FREQUENCY_LOW";
                        break;
                    case CHANNEL1_FREQUENCY_HIGH:
                        programLine.Comment += "; CHANNEL1_FREQUENCY_HIGH";
                        break;
                    case CHANNEL2_LENGTH_WAVE:
                        programLine.Comment += "; CHANNEL2_LENGTH_WAVE";
                        break;
                    case CHANNEL2_VOLUME_ENVELOPE:
                        programLine.Comment += "; CHANNEL2_VOLUME_ENVELOPE";
                        break;
                    case CHANNEL2_FREQUENCY_LOW:
                        programLine.Comment += "; CHANNEL2_FREQUENCY_LOW";
                        break;
                    case CHANNEL2_FREQUENCY_HIGH:
                        programLine.Comment += "; CHANNEL2_FREQUENCY_HIGH";
                        break;
                    case CHANNEL3_SOUND_ONOFF:
                        programLine.Comment += "; CHANNEL3_SOUND_ONOFF";
                        break;
                    case CHANNEL3_SOUND_LENGTH:
                        programLine.Comment += "; CHANNEL3_SOUND_LENGTH";
                        break;
                    case CHANNEL3_VOLUME:
                        programLine.Comment += "; CHANNEL3_VOLUME";
                        break;
                    case CHANNEL3_FREQUENCY_LOW:
                        programLine.Comment += "; CHANNEL3_FREQUENCY_LOW";
                        break;
                    case CHANNEL3_FREQUENCY_HIGH:
                        programLine.Comment += "; CHANNEL3_FREQUENCY_HIGH";
                        break;
                    case CHANNEL4_SOUND_LENGTH:
                        programLine.Comment += "; CHANNEL4_SOUND_LENGTH";
                        break;
                    case CHANNEL4_VOLUME_ENVELOPE:
                        programLine.Comment += "; CHANNEL4_VOLUME_ENVELOPE";
                        break;
                    case CHANNEL4_FREQUENCY:
                        programLine.Comment += "; CHANNEL4_FREQUENCY";
                        break;
                    case CHANNEL4_MISCELLANEOUS:
                        programLine.Comment += "; CHANNEL4_MISCELLANEOUS";
                        break;
                    case SOUND_OUTPUT_CONTROL:
                        programLine.Comment += "; SOUND_OUTPUT_CONTROL";
                        break;
                    case SOUND_OUTPUT_SELECTION:
                        programLine.Comment += "; SOUND_OUTPUT_SELECTION";
                        break;
                    case SOUND_ONOFF:
                        programLine.Comment += "; SOUND_ONOFF";
                        break;
                    case WAVE_PATTERN_RAM_0:
                        programLine.Comment += "; WAVE_PATTERN_0";
                        break;
                    case WAVE_PATTERN_RAM_1:
                        programLine.Comment += "; WAVE_PATTERN_1";
                        break;
                    case WAVE_PATTERN_RAM_2:
                        programLine.Comment += "; WAVE_PATTERN_2";
                        break;
                    case WAVE_PATTERN_RAM_3:
                        programLine.Comment += "; WAVE_PATTERN_3";
                        break;
                    case WAVE_PATTERN_RAM_4:
                        programLine.Comment += "; WAVE_PATTERN_4";
                        break;
                    case WAVE_PATTERN_RAM_5:
                        programLine.Comment += "; WAVE_PATTERN_5";
                        break;
                    case WAVE_PATTERN_RAM_6:
                        programLine.Comment += "; WAVE_PATTERN_6";
                        break;
                    case WAVE_PATTERN_RAM_7:
                        programLine.Comment += "; WAVE_PATTERN_7";
                        break;
                    case WAVE_PATTERN_RAM_8:
                        programLine.Comment += "; WAVE_PATTERN_8";
                        break;
                    case WAVE_PATTERN_RAM_9:
                        programLine.Comment += "; WAVE_PATTERN_9";
                        break;
                    case WAVE_PATTERN_RAM_A:
                        programLine.Comment += "; WAVE_PATTERN_A";
                        break;
                    case WAVE_PATTERN_RAM_B:
                        programLine.Comment += "; WAVE_PATTERN_B";
                        break;
                    case WAVE_PATTERN_RAM_C:
                        programLine.Comment += "; WAVE_PATTERN_C";
                        break;
                    case WAVE_PATTERN_RAM_D:
                        programLine.Comment += "; WAVE_PATTERN_D";
                        break;
                    case WAVE_PATTERN_RAM_E:
                        programLine.Comment += "; WAVE_PATTERN_E";
                        break;
                    case WAVE_PATTERN_RAM_F:
                        programLine.Comment += "; WAVE_PATTERN_F";
                        break;
                    case LCD_CONTROL:
                        programLine.Comment += "; LCD_CONTROL";
                        break;
                    case LCD_STATUS:
                        programLine.Comment += "; LCD_STATUS";
                        break;
                    case LCD_SCROLL_Y:
                        programLine.Comment += "; LCD_SCROLL_Y";
                        break;
                    case LCD_SCROLL_X:
                        programLine.Comment += "; LCD_SCROLL_X";
                        break;
                    case LCD_SCANLINE:
                        programLine.Comment += "; LCD_SCANLINE";
                        break;
                    case LCD_SCANLINE_COMPARE:
                        programLine.Comment += "; LCD_SCANLINE_COMPARE";
                        break;
                    case LCD_OAM_DMA_TRANSFER:
                        programLine.Comment += "; LCD_OAM_DMA_TRANSFER";
                        break;
                    case INFRARED_COMMUNICATION:
                        programLine.Comment += "; INFRARED_COMMUNICATION";
                        break;
                    case LCD_BACKGROUND_PALETTE:
                        programLine.Comment += "; LCD_BACKGROUND_PALETTE";
                        break;
                    case LCD_SPRITE0_PALETTE:
                        programLine.Comment += "; LCD_SPRITE0_PALETTE";
                        break;
                    case LCD_SPRITE1_PALETTE:
                        programLine.Comment += "; LCD_SPRITE1_PALETTE";
                        break;
                    case LCD_WINDOW_Y:
                        programLine.Comment += "; LCD_WINDOW_Y";
                        break;
                    case LCD_WINDOW_X:
                        programLine.Comment += "; LCD_WINDOW_X";
                        break;
                    case KEY1_SPEED_SWITCH:
                        programLine.Comment += "; KEY1_SPEED_SWITCH";
                        break;
                    case VRAM_BANK:
                        programLine.Comment += "; VRAM_BANK";
                        break;
                    case BOOTROM_ONOFF:
                        programLine.Comment += "; BOOTROM_ONOFF";
                        break;
                    case LCD_VRAM_DMA_TRANSFER_SRCH:
                        programLine.Comment += "; LCD_VRAM_DMA_TRANSFER_SRCH";
                        break;
                    case LCD_VRAM_DMA_TRANSFER_SRCL:
                        programLine.Comment += "; LCD_VRAM_DMA_TRANSFER_SRCL";
                        break;
                    case LCD_VRAM_DMA_TRANSFER_DSTH:
                        programLine.Comment += "; LCD_VRAM_DMA_TRANSFER_DSTH";
                        break;
                    case LCD_VRAM_DMA_TRANSFER_DSTL:
                        programLine.Comment += "; LCD_VRAM_DMA_TRANSFER_DSTL";
                        break;
                    case LCD_VRAM_DMA_TRANSFER_SIZE:
                        programLine.Comment += "; LCD_VRAM_DMA_TRANSFER_SIZE";
                        break;
                    case LCD_BACKGROUND_PALETTE_IDX:
                        programLine.Comment += "; LCD_BACKGROUND_PALETTE_IDX";
                        break;
                    case LCD_BACKGROUND_PALETTE_COL:
                        programLine.Comment += "; LCD_BACKGROUND_PALETTE_COL";
                        break;
                    case LCD_SPRITE_PALETTE_IDX:
                        programLine.Comment += "; LCD_SPRITE_PALETTE_IDX";
                        break;
                    case LCD_SPRITE_PALETTE_COL:
                        programLine.Comment += "; LCD_SPRITE_PALETTE_COL";
                        break;
                    case RAM_BANK:
                        programLine.Comment += "; RAM_BANK";
                        break;
                    case INTERRUPT_ENABLE:
                        programLine.Comment += "; INTERRUPT_ENABLE";
                        break;
                }
            }
        }
    }
}
