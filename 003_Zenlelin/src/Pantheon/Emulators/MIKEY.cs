/*
 * Emulates a memory-mapped chip with eight system timers, four audio channels with their own
 * timers and shift-register waveform generators, an interrupt latch, a serial port that only
 * models timing, a 16-colour palette and a display fetched one row at a time. Memory_Writing takes
 * the byte already stored at an address and applies it to register state. Memory_Reading writes a
 * register's live value into the memory cell at its address. Run advances all timers once per 16
 * CPU cycles, and timer underflows drive display rows, frame resets, serial steps and audio
 * samples, which go to the Sound and Display objects the constructor creates. GetSnapshot and
 * SetSnapshot save and restore this state in one fixed order, and suzy must be assigned before a
 * CPU_SLEEP write or a Run in the sprite-wait state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Register constants are byte offsets from memoryLocation. Each system timer takes four
    /// consecutive bytes (backup, control A, current, control B), so timer n starts at offset 4·n
    /// and the handlers find the timer as offset / 4.
    /// </summary>
    public class MIKEY
    {
        // Timers
        public const uint TIMER0_BACKUP = 0;
        public const uint TIMER0_CTRL_A = 1;
        public const uint TIMER0_CURRENT = 2;
        public const uint TIMER0_CTRL_B = 3;
        public const uint TIMER1_BACKUP = 4;
        public const uint TIMER1_CTRL_A = 5;
        public const uint TIMER1_CURRENT = 6;
        public const uint TIMER1_CTRL_B = 7;
        public const uint TIMER2_BACKUP = 8;
        public const uint TIMER2_CTRL_A = 9;
        public const uint TIMER2_CURRENT = 10;
        public const uint TIMER2_CTRL_B = 11;
        public const uint TIMER3_BACKUP = 12;
        public const uint TIMER3_CTRL_A = 13;
        public const uint TIMER3_CURRENT = 14;
        public const uint TIMER3_CTRL_B = 15;
        public const uint TIMER4_BACKUP = 16;
        public const uint TIMER4_CTRL_A = 17;
        public const uint TIMER4_CURRENT = 18;
        public const uint TIMER4_CTRL_B = 19;
        public const uint TIMER5_BACKUP = 20;
        public const uint TIMER5_CTRL_A = 21;
        public const uint TIMER5_CURRENT = 22;
        public const uint TIMER5_CTRL_B = 23;
        public const uint TIMER6_BACKUP = 24;
        public const uint TIMER6_CTRL_A = 25;
        public const uint TIMER6_CURRENT = 26;
        public const uint TIMER6_CTRL_B = 27;
        public const uint TIMER7_BACKUP = 28;
        public const uint TIMER7_CTRL_A = 29;
        public const uint TIMER7_CURRENT = 30;
        public const uint TIMER7_CTRL_B = 31;

        // Audio
        public const uint AUDIO0_VOLUME = 32;
        /// <summary>
        /// Each audio channel takes eight bytes from offset 32: volume, feedback, output, shift
        /// register, then its timer's backup, control A, current and control B. The handlers find
        /// the channel as (offset − 32) / 8, so AUDIO2_OUTPUT (50) gives (50 − 32) / 8 = 2.
        /// </summary>
        public const uint AUDIO0_FEEDBACK = 33;
        public const uint AUDIO0_OUTPUT = 34;
        public const uint AUDIO0_SHIFTREGISTER = 35;
        public const uint ATIMER0_BACKUP = 36;
        public const uint ATIMER0_CTRL_A = 37;
        public const uint ATIMER0_CURRENT = 38;
        public const uint ATIMER0_CTRL_B = 39;
        public const uint AUDIO1_VOLUME = 40;
        public const uint AUDIO1_FEEDBACK = 41;
        public const uint AUDIO1_OUTPUT = 42;
        public const uint AUDIO1_SHIFTREGISTER = 43;
        public const uint ATIMER1_BACKUP = 44;
        public const uint ATIMER1_CTRL_A = 45;
        public const uint ATIMER1_CURRENT = 46;
        public const uint ATIMER1_CTRL_B = 47;
        public const uint AUDIO2_VOLUME = 48;
        public const uint AUDIO2_FEEDBACK = 49;
        public const uint AUDIO2_OUTPUT = 50;
        public const uint AUDIO2_SHIFTREGISTER = 51;
        public const uint ATIMER2_BACKUP = 52;
        public const uint ATIMER2_CTRL_A = 53;
        public const uint ATIMER2_CURRENT = 54;
        public const uint ATIMER2_CTRL_B = 55;
        public const uint AUDIO3_VOLUME = 56;
        public const uint AUDIO3_FEEDBACK = 57;
        public const uint AUDIO3_OUTPUT = 58;
        public const uint AUDIO3_SHIFTREGISTER = 59;
        public const uint ATIMER3_BACKUP = 60;
        public const uint ATIMER3_CTRL_A = 61;
        public const uint ATIMER3_CURRENT = 62;
        public const uint ATIMER3_CTRL_B = 63;

        // Interrupts
        public const uint INTERRUPT_RESET = 128;
        /// <summary>
        /// Reads of either interrupt offset return timerInterruptStatus. Writes clear or set bits
        /// in it, and Memory_Writing then drops pending bits whose status bit is now clear.
        /// </summary>
        public const uint INTERRUPT_SET = 129;

        // System control
        public const uint SYSCTL1 = 135;
        public const uint HARDWARE_REV = 136;
        public const uint SOFTWARE_REV = 137;
        public const uint IO_DIRECTION = 138;
        public const uint IO_DATA = 139;
        public const uint SERIAL_CTRL = 140;
        public const uint SERIAL_DATA = 141;

        // Display
        public const uint SUZY_D0NE_ACK = 144;
        public const uint CPU_SLEEP = 145;
        public const uint DISPLAY_CTRL = 146;
        public const uint DISPLAY_ADRL = 148;
        public const uint DISPLAY_ADRH = 149;
        public const uint GREEN0 = 160;
        public const uint GREEN1 = 161;
        public const uint GREEN2 = 162;
        public const uint GREEN3 = 163;
        public const uint GREEN4 = 164;
        public const uint GREEN5 = 165;
        public const uint GREEN6 = 166;
        public const uint GREEN7 = 167;
        public const uint GREEN8 = 168;
        public const uint GREEN9 = 169;
        public const uint GREENA = 170;
        public const uint GREENB = 171;
        public const uint GREENC = 172;
        public const uint GREEND = 173;
        public const uint GREENE = 174;
        public const uint GREENF = 175;
        public const uint BLUERED0 = 176;
        public const uint BLUERED1 = 177;
        public const uint BLUERED2 = 178;
        public const uint BLUERED3 = 179;
        public const uint BLUERED4 = 180;
        public const uint BLUERED5 = 181;
        public const uint BLUERED6 = 182;
        public const uint BLUERED7 = 183;
        public const uint BLUERED8 = 184;
        public const uint BLUERED9 = 185;
        public const uint BLUEREDA = 186;
        public const uint BLUEREDB = 187;
        public const uint BLUEREDC = 188;
        public const uint BLUEREDD = 189;
        public const uint BLUEREDE = 190;
        public const uint BLUEREDF = 191;

        /// <summary>
        /// These instance fields are initialised from constants declared further down, which C#
        /// allows because constants are compile-time values. By default the horizontal window ends
        /// at 160 and the vertical window runs from 3 to 105. The constructor recomputes both ends
        /// when a Graphics element is present.
        /// </summary>
        int HORIZONTAL_DRAWABLE_END = HORIZONTAL_LINE + HORIZONTAL_VISIBLE_START;
        int VERTICAL_DRAWABLE_START = VERTICAL_VISIBLE_START;
        int VERTICAL_DRAWABLE_END = VERTICAL_VISIBLE_START + 102;

        // Video
        public int SCREEN_WIDTH = 160;
        public int SCREEN_HEIGHT = 102;
        public float SCREEN_ASPECT_RATIO = 1.5f;
        public const int SCREEN_COLORS = 16;
        /// <summary>
        /// Pixels per display row. Its value 160 also equals GREEN0, and the green palette handlers
        /// subtract it to turn a register offset into a palette index.
        /// </summary>
        const int HORIZONTAL_LINE = 160;
        const int HORIZONTAL_VISIBLE_START = 0;
        int HORIZONTAL_DRAWABLE_START = HORIZONTAL_VISIBLE_START;
        const int VERTICAL_LINES = 105;
        const int VERTICAL_BLANK = 0;
        const int VERTICAL_VISIBLE_START = VERTICAL_BLANK + 3;
        const int VERTICAL_VISIBLE_END = VERTICAL_VISIBLE_START + 102;
        /// <summary>
        /// Each byte holds two 4-bit pixels, so a row is 160 / 2 = 80 bytes and the full buffer is
        /// 80 × 102 = 8160 bytes. DisplayFrameLine uses the same 80-byte stride.
        /// </summary>
        public const uint DISPLAYBUFFER_SIZE = (HORIZONTAL_LINE / 2) * 102;

        // Audio
        public const int AUDIO_CHANNELS = 4;
        /// <summary>
        /// Passed to the Sound object together with the channel count and the scaled volume.
        /// </summary>
        const int SAMPLE_RATE = 22050;

        /// <summary>
        /// Total CPU cycles handed to Run so far. Its low four bits carry the position inside the
        /// current 16-cycle timer tick from one Run call to the next.
        /// </summary>
        public long cycle;
        /// <summary>
        /// Audio timers are built with isAudioTimer true, so the ×8 clock scaling that
        /// StaticControl applies to system timer 4 never reaches them. Their links are set in the
        /// constructor.
        /// </summary>
        public MIKEY.Timer[] audioTimers = new MIKEY.Timer[AUDIO_CHANNELS] { new Timer(0, true), new Timer(1, true), new Timer(2, true), new Timer(3, true) };
        public bool displayEnabled;
        public ushort displayBufferAddress;
        public bool suzyDoneAcknowledge;
        /// <summary>
        /// Bit n stands for system timer n; bit 4 (0x10) is also raised by the serial port. While
        /// any pending bit is set, each Run call passes 0x04 to the CPU's ChangeState.
        /// </summary>
        public byte timerInterruptPending;
        /// <summary>
        /// The value both interrupt registers read back. Clearing a bit here through
        /// INTERRUPT_RESET also drops the same bit from timerInterruptPending.
        /// </summary>
        public byte timerInterruptStatus;
        public const int TIMERS = 8;
        public Timer[] timers = new Timer[TIMERS] { new Timer(0, false), new Timer(1, false), new Timer(2, false), new Timer(3, false), new Timer(4, false), new Timer(5, false), new Timer(6, false), new Timer(7, false) };
        /// <summary>
        /// Raw register bytes treated as signed 8-bit values: audioVolume is the step or level a
        /// channel uses, and audioOutput is the last level sent to Sound.
        /// </summary>
        public byte[] audioVolume = new byte[AUDIO_CHANNELS];
        public byte[] audioOutput = new byte[AUDIO_CHANNELS];
        /// <summary>
        /// Packed per-channel generator state. Bits 0–7 hold the shift register byte, bits 8–11
        /// hold the upper shift bits taken from control B's high nibble, bit 12 holds control A bit
        /// 7, and bits 13–20 hold the feedback byte. UpdateShifter treats bits 0–11 as the register
        /// and bits 12–20 as nine tap switches.
        /// </summary>
        public uint[] audioWaveShaper = new uint[AUDIO_CHANNELS];
        /// <summary>
        /// Every entry starts black. Each channel stores a 4-bit register value multiplied by 16,
        /// so reads divide by 16 to recover the nibble.
        /// </summary>
        public Microsoft.Xna.Framework.Color[] palette = new Microsoft.Xna.Framework.Color[SCREEN_COLORS]
        {  new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0),
        new Microsoft.Xna.Framework.Color(0, 0, 0) };
        /// <summary>
        /// CPU cycles per timer tick. Run masks cycle with this value minus 1, so it must stay a
        /// power of two.
        /// </summary>
        public const int MICROSECOND_CYCLES = 16;

        // UART
        public const int SERIAL_WORD_LEN = 11;
        public const int SERIAL_NEXT_DELAY = 68;
        public bool serialTxIRQEnabled;
        public bool serialRxIRQEnabled;
        public bool serialSendBreak;
        public bool serialParityEnable;
        public bool serialParityEven;
        /// <summary>
        /// Both countdowns use −1 for idle. They count timer-4 underflows, and the status read
        /// reports the transmitter as free only while serialTxCountdown is −1.
        /// </summary>
        public int serialTxCountdown = -1;
        public int serialRxCountdown = -1;
        /// <summary>
        /// serialRxReady is nonzero while a received word waits to be read. serialRxWaiting counts
        /// words queued by TransmitUART, capped at 32.
        /// </summary>
        public int serialRxReady;
        public int serialRxWaiting;
        public bool serialRxOverrunError;
        public bool serialRxFramingError;

        public uint registerLocation = 0x7FFFFFFF;
        public Device device;
        /// <summary>
        /// The constructor takes this from device.memory, so register reads and writes go through
        /// the device's shared memory.
        /// </summary>
        public Memory memory;
        public uint memoryLocation;
        /// <summary>
        /// Not set by the constructor. It must be assigned before a CPU_SLEEP write or a Run while
        /// the CPU is in the sprite-wait state, because both dereference it.
        /// </summary>
        public SUZY suzy;
        public Display display;
        public Sound sound;

        /// <summary>
        /// Builds the Sound and Display objects from the device's program XML and registers them on
        /// the device. It also wires the fixed timer cascade, so it has to run before any
        /// control-register write that selects linked mode.
        /// </summary>
        public MIKEY(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;

            // The volume defaults to 1.0 and is replaced only when a Sound child exists and
            // carries a volume attribute. The Sound object gets half of it, so an attribute of 0.8
            // gives 0.4.
            float volume = 1.0f;
            if (DOM.HasChild(device.programElem, "Sound"))
            {
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                {
                    volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
                }
            }

            sound = new Sound(AUDIO_CHANNELS, SAMPLE_RATE, 0.5f * volume);
            device.sound = sound;

            // Cascade: 0→2→4 and 1→3→5→7→audio 0→audio 1→audio 2→audio 3→1. Run updates system
            // timers 0–7 and then audio timers 0–3 each tick, so most linked timers see their
            // source's borrow from the same tick. Timer 1 reads audio timer 3, which was last
            // updated in the previous tick.
            timers[2].linkedTimer = timers[0];
            timers[4].linkedTimer = timers[2];
            timers[3].linkedTimer = timers[1];
            timers[5].linkedTimer = timers[3];
            timers[7].linkedTimer = timers[5];
            audioTimers[0].linkedTimer = timers[7];
            audioTimers[1].linkedTimer = audioTimers[0];
            audioTimers[2].linkedTimer = audioTimers[1];
            audioTimers[3].linkedTimer = audioTimers[2];
            timers[1].linkedTimer = audioTimers[3];


            // With no Graphics element the default 160 × 102 screen, the 1.5 aspect ratio and
            // rotation 0 are kept.
            XmlElement gfx = DOM.GetChild(device.programElem, "Graphics");
            int rotation = 0;
            if (gfx != null)
            {
                // The aspect ratio is scaled by old height / new height so the picture keeps its
                // shape. For example, a height of 51 instead of 102 turns 1.5 into 1.5 × 2 = 3.0.
                float oldHeight = SCREEN_HEIGHT;
                if (DOM.GetValue(gfx) != null)
                {
                    SCREEN_WIDTH = Text.GetWidth(DOM.GetValue(gfx));
                    SCREEN_HEIGHT = Text.GetHeight(DOM.GetValue(gfx));
                    SCREEN_ASPECT_RATIO = SCREEN_ASPECT_RATIO * (oldHeight / SCREEN_HEIGHT);
                }

                // vsync shifts the vertical drawable window down by whole lines. hsync is halved
                // (integer division) before it moves the horizontal start, so an hsync of 5 moves
                // it by 2.
                if (DOM.HasAttribute(gfx, "vsync"))
                {
                    VERTICAL_DRAWABLE_START = VERTICAL_DRAWABLE_START + DOM.GetAttributeInt(gfx, "vsync");
                }

                if (DOM.HasAttribute(gfx, "hsync"))
                {
                    HORIZONTAL_DRAWABLE_START = HORIZONTAL_DRAWABLE_START + (DOM.GetAttributeInt(gfx, "hsync") / 2);
                }
                // The ends are recomputed only inside this block, after both starts are final, so
                // they follow the configured size and offsets.
                VERTICAL_DRAWABLE_END = VERTICAL_DRAWABLE_START + SCREEN_HEIGHT;
                HORIZONTAL_DRAWABLE_END = HORIZONTAL_DRAWABLE_START + SCREEN_WIDTH;
                // Rotation is 0 by default, 1 for "left" and 2 for "right". The right check runs
                // last, so it would win if both matched.
                if (DOM.HasAttributeEqual(gfx, "rotation", "left"))
                {
                    rotation = 1;
                }
                if (DOM.HasAttributeEqual(gfx, "rotation", "right"))
                {
                    rotation = 2;
                }
            }

            // The Display gets a null colour table; DisplayFrameLine writes finished colours from
            // this class's palette straight into its surface.
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, (Microsoft.Xna.Framework.Color[])null, SCREEN_ASPECT_RATIO, false);
            display.rotation = rotation;
            device.display = display;
        }

        /// <summary>
        /// Writes the live value of the register at location into that memory cell. Offsets that
        /// match no case, write-only registers among them, leave the cell unchanged.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            // The subtraction is unsigned, so an address below memoryLocation wraps to a huge
            // offset that matches no case.
            switch (location - memoryLocation)
            {
                //Timers - Read
                case TIMER0_BACKUP:
                case TIMER1_BACKUP:
                case TIMER2_BACKUP:
                case TIMER3_BACKUP:
                case TIMER4_BACKUP:
                case TIMER5_BACKUP:
                case TIMER6_BACKUP:
                case TIMER7_BACKUP:
                    // Offset / 4 selects the timer; TIMER5_CURRENT (22) gives 22 / 4 = 5. The same
                    // division serves all four system-timer register kinds.
                    memory.WriteByte(location, timers[(location - memoryLocation) / 0x4u].backupValue);
                    break;
                case TIMER0_CTRL_A:
                case TIMER1_CTRL_A:
                case TIMER2_CTRL_A:
                case TIMER3_CTRL_A:
                case TIMER4_CTRL_A:
                case TIMER5_CTRL_A:
                case TIMER6_CTRL_A:
                case TIMER7_CTRL_A:
                    memory.WriteByte(location, timers[(location - memoryLocation) / 0x4u].staticControl);
                    break;
                case TIMER0_CURRENT:
                case TIMER1_CURRENT:
                case TIMER2_CURRENT:
                case TIMER3_CURRENT:
                case TIMER4_CURRENT:
                case TIMER5_CURRENT:
                case TIMER6_CURRENT:
                case TIMER7_CURRENT:
                    memory.WriteByte(location, timers[(location - memoryLocation) / 0x4u].currentCount);
                    break;
                case TIMER0_CTRL_B:
                case TIMER1_CTRL_B:
                case TIMER2_CTRL_B:
                case TIMER3_CTRL_B:
                case TIMER4_CTRL_B:
                case TIMER5_CTRL_B:
                case TIMER6_CTRL_B:
                case TIMER7_CTRL_B:
                    memory.WriteByte(location, timers[(location - memoryLocation) / 0x4u].dynamicControl);
                    break;

                //Audio - Read
                case AUDIO0_VOLUME:
                case AUDIO1_VOLUME:
                case AUDIO2_VOLUME:
                case AUDIO3_VOLUME:

                    // The audio handlers all subtract AUDIO0_VOLUME (32) before dividing by 8,
                    // whatever register kind they serve, because every register of one channel
                    // lies within the same eight-byte block.
                    memory.WriteByte(location, audioVolume[(location - memoryLocation - AUDIO0_VOLUME) / 0x8]);
                    break;
                case AUDIO0_FEEDBACK:
                case AUDIO1_FEEDBACK:
                case AUDIO2_FEEDBACK:
                case AUDIO3_FEEDBACK:
                    // Shifting right by 13 and casting to byte returns bits 13–20, the feedback
                    // byte stored by the write handler. Bit 12 and the shift register bits are
                    // left out.
                    memory.WriteByte(location, (byte)(audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] >> 13));
                    break;
                case AUDIO0_OUTPUT:
                case AUDIO1_OUTPUT:
                case AUDIO2_OUTPUT:
                case AUDIO3_OUTPUT:
                    memory.WriteByte(location, audioOutput[(location - memoryLocation - AUDIO0_VOLUME) / 0x8]);
                    break;
                case ATIMER0_BACKUP:
                case ATIMER1_BACKUP:
                case ATIMER2_BACKUP:
                case ATIMER3_BACKUP:
                    memory.WriteByte(location, audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].backupValue);
                    break;
                case ATIMER0_CTRL_A:
                case ATIMER1_CTRL_A:
                case ATIMER2_CTRL_A:
                case ATIMER3_CTRL_A:
                    // The stored control byte is combined with bit 12 of the shaper through
                    // BitLogic.SetBit, using the same INTERRUPT_RESET (128) mask the write handler
                    // tests with BitLogic.IsSet. The write handler copies that bit in from the
                    // written value.
                    byte readValue0 = audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].staticControl;
                    readValue0 = (byte)BitLogic.SetBit(INTERRUPT_RESET, (audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8u] & 0x1000) != 0x00, readValue0);
                    memory.WriteByte(location, readValue0);
                    break;
                case ATIMER0_CURRENT:
                case ATIMER1_CURRENT:
                case ATIMER2_CURRENT:
                case ATIMER3_CURRENT:
                    memory.WriteByte(location, audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].currentCount);
                    break;
                case ATIMER0_CTRL_B:
                case ATIMER1_CTRL_B:
                case ATIMER2_CTRL_B:
                case ATIMER3_CTRL_B:
                    byte readValue1 = audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].dynamicControl;
                    // The low nibble comes from the timer's dynamic control. Bits 8-11 of
                    // audioWaveShaper shifted right by 4 fill the high nibble, giving back what
                    // the write handler stored from bits 4-7. The shifted value is masked to the
                    // high nibble, so the low 8 bits of the shaper do not reach the low nibble.
                    readValue1 = (byte)((readValue1 & 0x0F) | ((audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8u] >> 4) & 0xF0));
                    memory.WriteByte(location, readValue1);
                    break;

                //Interrupts - Read
                case INTERRUPT_RESET:
                    // Both offsets return the status byte unchanged. Reading has no side effect on
                    // either interrupt byte.
                    memory.WriteByte(location, timerInterruptStatus);
                    break;
                case INTERRUPT_SET:
                    memory.WriteByte(location, timerInterruptStatus);
                    break;

                //System control - Read
                case HARDWARE_REV:
                    // Fixed revision bytes: 0x01 for hardware and 0x00 for software.
                    memory.WriteByte(location, 0x01);
                    break;
                case SOFTWARE_REV:
                    memory.WriteByte(location, 0x00);
                    break;
                case IO_DATA:
                    // cart_address_strobe/MAPCTL
                    memory.WriteByte(location, 0x1B);
                    break;
                case SERIAL_CTRL:
                    // Example: with the transmitter idle, a word ready and no errors, the byte
                    // read is 0xA0 | 0x40 = 0xE0. The enable and parity flags written to this
                    // register are not reflected here.
                    byte value = 0;
                    // The transmitter bits are set only while the transmit countdown is idle (-1).
                    value |= (byte)((serialTxCountdown < 0) ? 0xA0 : 0);
                    value |= (byte)((serialRxReady != 0) ? 0x40 : 0);
                    value |= (byte)(serialRxOverrunError ? 0x08 : 0);
                    value |= (byte)(serialRxFramingError ? 0x04 : 0);
                    memory.WriteByte(location, value);
                    break;
                case SERIAL_DATA:
                    // Reading the data register always returns 0 and clears the ready flag. A word
                    // arriving later then does not set the overrun flag in UpdateUART.
                    serialRxReady = 0;
                    memory.WriteByte(location, 0x00);
                    break;

                //Display - Read
                case GREEN0:
                case GREEN1:
                case GREEN2:
                case GREEN3:
                case GREEN4:
                case GREEN5:
                case GREEN6:
                case GREEN7:
                case GREEN8:
                case GREEN9:
                case GREENA:
                case GREENB:
                case GREENC:
                case GREEND:
                case GREENE:
                case GREENF:
                    // Palette index = offset − 160, so GREEN5 (165) maps to entry 5. Dividing G by
                    // 16 returns the 4-bit value the write handler stored.
                    memory.WriteByte(location, (byte)(palette[(location - memoryLocation) - HORIZONTAL_LINE].G / 16));
                    break;
                case BLUERED0:
                case BLUERED1:
                case BLUERED2:
                case BLUERED3:
                case BLUERED4:
                case BLUERED5:
                case BLUERED6:
                case BLUERED7:
                case BLUERED8:
                case BLUERED9:
                case BLUEREDA:
                case BLUEREDB:
                case BLUEREDC:
                case BLUEREDD:
                case BLUEREDE:
                case BLUEREDF:
                    // R/16 fills the low nibble and B/16 the high nibble, mirroring the write
                    // handler. After writing 0x3A, R is 0xA0 and B is 0x30, and a read returns
                    // 0x0A + 0x30 = 0x3A.
                    memory.WriteByte(location, (byte)((palette[(location - memoryLocation) - BLUERED0].R / 16) + ((palette[(location - memoryLocation) - BLUERED0].B / 16) << 4)));
                    break;
            }
            return;
        }

        /// <summary>
        /// Applies the byte already stored at location to the matching register state. Every
        /// register that needs a value reads it with memory.ReadByte first.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            byte memoryValue;
            uint readOffset = location - memoryLocation;
            switch (readOffset)
            {
                //Timers - Write
                case TIMER0_BACKUP:
                case TIMER1_BACKUP:
                case TIMER2_BACKUP:
                case TIMER3_BACKUP:
                case TIMER4_BACKUP:
                case TIMER5_BACKUP:
                case TIMER6_BACKUP:
                case TIMER7_BACKUP:
                    // The backup value is only stored. Run copies it into the current count when a
                    // reload-enabled timer underflows.
                    memoryValue = memory.ReadByte(location);
                    timers[(location - memoryLocation) / 0x4u].backupValue = memoryValue;
                    break;
                case TIMER0_CTRL_A:
                case TIMER1_CTRL_A:
                case TIMER2_CTRL_A:
                case TIMER3_CTRL_A:
                case TIMER4_CTRL_A:
                case TIMER5_CTRL_A:
                case TIMER6_CTRL_A:
                case TIMER7_CTRL_A:
                    memoryValue = memory.ReadByte(location);
                    // Ordering matters. The StaticControl setter first rebuilds clock, link mode
                    // and running from the old Done bit. Bit 0x40 then clears Done, which
                    // recomputes running again. Bit 0x40 or the count-enable bit 0x08 also
                    // restarts the prescaler, so the first pulse comes a full clock period later.
                    timers[(location - memoryLocation) / 0x4u].StaticControl = memoryValue;
                    if (BitLogic.IsSet(0x40, memoryValue)) { timers[(location - memoryLocation) / 0x4u].Done = false; }
                    if ((memoryValue & 0x48) != 0) { timers[(location - memoryLocation) / 0x4u].cycle = 0; }
                    break;
                case TIMER0_CURRENT:
                case TIMER1_CURRENT:
                case TIMER2_CURRENT:
                case TIMER3_CURRENT:
                case TIMER4_CURRENT:
                case TIMER5_CURRENT:
                case TIMER6_CURRENT:
                case TIMER7_CURRENT:
                    memoryValue = memory.ReadByte(location);
                    // A direct write to the current count takes effect at the timer's next pulse.
                    timers[(location - memoryLocation) / 0x4u].currentCount = memoryValue;
                    break;
                case TIMER0_CTRL_B:
                case TIMER1_CTRL_B:
                case TIMER2_CTRL_B:
                case TIMER3_CTRL_B:
                case TIMER4_CTRL_B:
                case TIMER5_CTRL_B:
                case TIMER6_CTRL_B:
                case TIMER7_CTRL_B:
                    memoryValue = memory.ReadByte(location);
                    // The whole byte replaces the dynamic control, including Done and both borrow
                    // bits, and running is recomputed from it.
                    timers[(location - memoryLocation) / 0x4u].DynamicControl = memoryValue;
                    break;

                //Audio - Write
                case AUDIO0_VOLUME:
                case AUDIO1_VOLUME:
                case AUDIO2_VOLUME:
                case AUDIO3_VOLUME:
                    memoryValue = memory.ReadByte(location);
                    audioVolume[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] = memoryValue;
                    break;
                case AUDIO0_FEEDBACK:
                case AUDIO1_FEEDBACK:
                case AUDIO2_FEEDBACK:
                case AUDIO3_FEEDBACK:
                    memoryValue = memory.ReadByte(location);
                    // Masking with 0x1FFF keeps bits 0–12 (the shift register and the control A
                    // flag). The new feedback byte then goes into bits 13–20, so writing 0x01 sets
                    // bit 13, the second tap switch.
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] &= 0x1FFF;
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] |= (uint)memoryValue << 0x0D;
                    break;
                case AUDIO0_OUTPUT:
                case AUDIO1_OUTPUT:
                case AUDIO2_OUTPUT:
                case AUDIO3_OUTPUT:
                    memoryValue = memory.ReadByte(location);
                    // A Sound event is queued only when the level changes. The byte is read as
                    // signed and divided by 128, so 0xC0 becomes −64 and is sent as −0.5.
                    byte oldValue = audioOutput[(location - memoryLocation - AUDIO0_VOLUME) / 0x8];
                    if (oldValue != memoryValue)
                    {
                        audioOutput[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] = memoryValue;
                        float volume = ((memoryValue < 0x80 ? memoryValue : -0x100 + memoryValue) / 128f);

                        sound.AddEvent((int)(location - memoryLocation - AUDIO0_VOLUME) / 0x8, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volume);
                    }
                    break;
                case AUDIO0_SHIFTREGISTER:
                case AUDIO1_SHIFTREGISTER:
                case AUDIO2_SHIFTREGISTER:
                case AUDIO3_SHIFTREGISTER:
                    memoryValue = memory.ReadByte(location);
                    // Masking with 0x1FFF00 keeps bits 8–20, the upper shift bits, the flag and
                    // the feedback, before the new low byte is ORed in.
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] &= 0x1FFF00;
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] |= memoryValue;
                    break;
                case ATIMER0_BACKUP:
                case ATIMER1_BACKUP:
                case ATIMER2_BACKUP:
                case ATIMER3_BACKUP:
                    memoryValue = memory.ReadByte(location);
                    audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].backupValue = memoryValue;
                    break;
                case ATIMER0_CTRL_A:
                case ATIMER1_CTRL_A:
                case ATIMER2_CTRL_A:
                case ATIMER3_CTRL_A:
                    memoryValue = memory.ReadByte(location);
                    // After the timer update, 0x1FEFFF clears only bit 12 of the shaper. Bit 12 is
                    // set again when the written byte has bit 7 (128) set, so UpdateShifter sees
                    // it as the first tap switch.
                    audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].StaticControl = memoryValue;
                    if (BitLogic.IsSet(0x40, memoryValue)) { audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].Done = false; }
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] &= 0x1FEFFF;
                    if (BitLogic.IsSet(INTERRUPT_RESET, memoryValue)) { audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] |= 0x1000; }
                    break;
                case ATIMER0_CURRENT:
                case ATIMER1_CURRENT:
                case ATIMER2_CURRENT:
                case ATIMER3_CURRENT:
                    memoryValue = memory.ReadByte(location);
                    audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].currentCount = memoryValue;
                    break;
                case ATIMER0_CTRL_B:
                case ATIMER1_CTRL_B:
                case ATIMER2_CTRL_B:
                case ATIMER3_CTRL_B:
                    memoryValue = memory.ReadByte(location);
                    audioTimers[(location - memoryLocation - AUDIO0_VOLUME) / 0x8].DynamicControl = memoryValue;
                    // The control B high nibble becomes shaper bits 8–11. Writing 0xA3 clears bits
                    // 8–11 and ORs in 0xA0 << 4 = 0xA00, while the low nibble 3 goes only to the
                    // timer's dynamic control.
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] &= 0x1FF0FF;
                    audioWaveShaper[(location - memoryLocation - AUDIO0_VOLUME) / 0x8] |= (uint)(memoryValue & 0xF0) << 0x4;
                    break;

                //Interrupts - Write
                case INTERRUPT_RESET:
                    // The written byte is inverted and ANDed into the status, so each 1 clears a
                    // bit. With status 0x05 and pending 0x05, writing 0x01 leaves status 0x04, and
                    // the loop drops bit 0 from pending, leaving 0x04. Subtracting a bit that is
                    // known to be set is the same as clearing it.
                    memoryValue = memory.ReadByte(location);
                    memoryValue = (byte)(memoryValue ^ 0xFF);
                    timerInterruptStatus &= memoryValue;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((timerInterruptStatus & (1 << i)) == 0 && (timerInterruptPending & (1 << i)) != 0)
                        {
                            timerInterruptPending -= (byte)(1 << i);
                        }
                    }
                    break;
                case INTERRUPT_SET:
                    memoryValue = memory.ReadByte(location);
                    // Setting status bits cannot clear a status bit, so the loop only drops
                    // pending bits whose status was already clear. It never adds pending bits, so
                    // this write alone does not make Run signal the CPU.
                    timerInterruptStatus |= memoryValue;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((timerInterruptStatus & (1 << i)) == 0 && (timerInterruptPending & (1 << i)) != 0)
                        {
                            timerInterruptPending -= (byte)(1 << i);
                        }
                    }
                    break;

                //System Control - Write
                case SERIAL_CTRL:
                    memoryValue = memory.ReadByte(location);
                    // The flags are decoded from bits 7, 6, 4, 1 and 0. Bit 3 clears both receive
                    // error flags without being stored.
                    serialTxIRQEnabled = (memoryValue & 0x80) != 0;
                    serialRxIRQEnabled = (memoryValue & 0x40) != 0;
                    serialParityEnable = (memoryValue & 0x10) != 0;
                    serialSendBreak = (memoryValue & 0x02) != 0;
                    serialParityEven = (memoryValue & 0x01) != 0;
                    if ((memoryValue & 0x08) != 0)
                    {
                        serialRxOverrunError = false;
                        serialRxFramingError = false;
                    }

                    // A break restarts the transmit countdown and queues a word at once.
                    // UpdateUART keeps queuing a word at every countdown end while serialSendBreak
                    // stays set.
                    if (serialSendBreak)
                    {
                        serialTxCountdown = SERIAL_WORD_LEN;
                        TransmitUART(true);
                    }
                    break;
                case SERIAL_DATA:
                    // The byte written is not read here. The write only restarts the 11-underflow
                    // transmit countdown and queues one word on the receive side through
                    // TransmitUART.
                    serialTxCountdown = SERIAL_WORD_LEN;
                    TransmitUART(false);
                    break;
                case SYSCTL1:
                    memoryValue = memory.ReadByte(location);
                    // Only writes with bit 0 set call Cart_ShiftSegment. They pass whether bit 1
                    // of the byte held at the IO_DATA address is set, and the device must be the
                    // type this cast expects.
                    if ((memoryValue & 0x01) == 0x01)
                    {
                        // addr_data_strobe/MAPCTL
                        ((Atari_Lynx)device).Cart_ShiftSegment((memory.ReadByte(memoryLocation + IO_DATA) & 0x02) == 0x02);
                    }
                    break;

                // Display - Write
                case SUZY_D0NE_ACK:
                    // Only a write of 0 arms the acknowledge flag. Any other value leaves it as it
                    // was.
                    memoryValue = memory.ReadByte(location);
                    if (memoryValue == 0x00)
                    {
                        suzyDoneAcknowledge = true;
                    }
                    break;
                case CPU_SLEEP:
                    // A CPU_SLEEP write of 0 acts only after SUZY_D0NE_ACK is armed. If the sprite
                    // engine is on and has no cycles left, suzy.Draw runs first. If it then has
                    // cycles pending, the CPU gets state 16 (the TIMER4_BACKUP value), and Run
                    // counts those cycles down. Otherwise the engine and the acknowledge flag are
                    // cleared at once.
                    memoryValue = memory.ReadByte(location);
                    if (memoryValue == 0 && suzyDoneAcknowledge)
                    {
                        if (suzy.spriteEngineEnabled)
                        {
                            if (suzy.spriteEngineCycles == 0) { suzy.Draw(); }
                            if (suzy.spriteEngineCycles > 0)
                            {
                                device.cpu.ChangeState(TIMER4_BACKUP);
                            }
                            else
                            {
                                suzy.spriteEngineEnabled = false;
                                suzyDoneAcknowledge = false;
                            }
                        }
                        else
                        {
                            suzyDoneAcknowledge = false;
                        }
                    }
                    break;
                case DISPLAY_CTRL:
                    memoryValue = memory.ReadByte(location);
                    // Only bit 0 matters. DisplayFrameLine and DisplayFrame both do nothing while
                    // it is clear.
                    displayEnabled = BitLogic.IsSet(0x1, memoryValue);
                    break;
                case DISPLAY_ADRL:
                    memoryValue = memory.ReadByte(location);
                    // The low byte is masked with 0xFC, so the buffer base stays on a 4-byte
                    // boundary. Writing 0x37 stores 0x34 and keeps the high byte.
                    displayBufferAddress = (ushort)((displayBufferAddress & 0xFF00) + ((memoryValue) & 0xFC));
                    break;
                case DISPLAY_ADRH:
                    memoryValue = memory.ReadByte(location);
                    // The high byte replaces bits 8–15 and keeps the low byte. Writing 0xC0 after
                    // a low byte of 0x34 gives 0xC034.
                    displayBufferAddress = (ushort)((displayBufferAddress & 0x00FF) + ((memoryValue) * 0x100));
                    break;
                case GREEN0:
                case GREEN1:
                case GREEN2:
                case GREEN3:
                case GREEN4:
                case GREEN5:
                case GREEN6:
                case GREEN7:
                case GREEN8:
                case GREEN9:
                case GREENA:
                case GREENB:
                case GREENC:
                case GREEND:
                case GREENE:
                case GREENF:
                    memoryValue = memory.ReadByte(location);
                    // The byte cast keeps only the low nibble shifted left by 4. For example, 0x1F
                    // × 16 = 496 is stored as 0xF0.
                    palette[(location - memoryLocation) - HORIZONTAL_LINE].G = (byte)(memoryValue * 16);
                    break;
                case BLUERED0:
                case BLUERED1:
                case BLUERED2:
                case BLUERED3:
                case BLUERED4:
                case BLUERED5:
                case BLUERED6:
                case BLUERED7:
                case BLUERED8:
                case BLUERED9:
                case BLUEREDA:
                case BLUEREDB:
                case BLUEREDC:
                case BLUEREDD:
                case BLUEREDE:
                case BLUEREDF:
                    memoryValue = memory.ReadByte(location);
                    // The low nibble sets red and the high nibble sets blue, each scaled by 16, so
                    // 0x3A gives R = 0xA0 and B = 0x30.
                    palette[(location - memoryLocation) - BLUERED0].R = (byte)((memoryValue & 0x0F) * 16);
                    palette[(location - memoryLocation) - BLUERED0].B = (byte)((memoryValue >> 0x4) * 16);
                    break;
            }
            return;
        }

        public void Update()
        {
        }

        /// <summary>
        /// Advances the timers by cycles CPU cycles and returns the count actually used, which
        /// grows by 320 for each display row fetched. It then settles the sprite-engine wait and,
        /// while interrupts are pending, passes 0x04 to the CPU's ChangeState.
        /// </summary>
        public int Run(int cycles)
        {
            // Starting at the old position inside the current tick, a tick fires each time a
            // 16-cycle boundary is crossed. With cycle = 10 and cycles = 20, endCycle is 30, so
            // only timerCycle 15 fires. The next call starts from 30 & 15 = 14.
            for (int endCycle = (int)(cycle & (MICROSECOND_CYCLES - 1)) + cycles, timerCycle = MICROSECOND_CYCLES - 1; timerCycle < endCycle; timerCycle += MICROSECOND_CYCLES)
            {
                //Step 1: Count down timers
                for (int index = 0; index < TIMERS; index++)
                {
                    Timer timer = timers[index];
                    // A stopped timer keeps its count and its borrow bits, so anything linked to
                    // it sees a stale Borrow_Out until it runs again.
                    if (!timer.running) { continue; }
                    bool hasClockPulse;
                    // An unlinked timer pulses when its prescaler reaches clock. Clock 1 pulses
                    // every tick and clock 4 every fourth tick, because the counter is reset to 0
                    // on each pulse. A linked timer pulses whenever its source set Borrow_Out.
                    if (!timer.linked) { hasClockPulse = ++timer.cycle == timer.clock; }
                    else { hasClockPulse = timer.linkedTimer.Borrow_Out; }

                    if (hasClockPulse)
                    {
                        // Underflow happens on the pulse that finds the count already 0, so with
                        // reload a backup of 3 counts 3, 2, 1, 0 and underflows every 4 pulses.
                        // Without reload, setting Done stops the timer through its running flag.
                        if (timer.currentCount == 0)
                        {
                            timer.Borrow_Out = true;
                            timer.Done = true;
                            if (timer.Interrupt_Enabled)
                            {
                                timerInterruptPending |= (byte)(1 << index);
                                timerInterruptStatus |= (byte)(1 << index);
                            }
                            if (timer.Reload_Enabled) { timer.currentCount = timer.backupValue; }

                            // Underflows of timer 0 fetch one display row. The extra cycles are
                            // added to both endCycle and cycles, so this loop runs further and Run
                            // reports the longer time. The local cycle here hides the field only
                            // inside this block.
                            if (index == 0)
                            {
                                // Hsync
                                int cycle = DisplayFrameLine();
                                endCycle += cycle;
                                cycles += cycle;
                            }
                            else if (index == 2)
                            {
                                // Vsync
                                DisplayFrame();
                            }
                            else if (index == 4)
                            {
                                // UART
                                UpdateUART();
                            }
                        }
                        else
                        {
                            timer.currentCount--;
                            timer.Borrow_Out = false;
                        }

                        // After any pulse Borrow_In is set and the prescaler restarts, for linked
                        // timers too. A tick without a pulse clears both borrow bits through
                        // Borrow_InOut, so a borrow is visible for one tick only.
                        timer.Borrow_In = true;
                        timer.cycle = 0;
                    }
                    else { timer.Borrow_InOut = false; }
                }

                // Step 2: Count down audio timers
                for (int channel = 0; channel < AUDIO_CHANNELS; channel++)
                {
                    Timer timer = audioTimers[channel];
                    // An audio timer with a backup of 0 never counts. Its underflows do not raise
                    // interrupts; each one instead advances its channel's waveform through
                    // UpdateAudio.
                    if (!timer.running || timer.backupValue == 0) { continue; }

                    bool hasClockPulse;
                    if (!timer.linked) { hasClockPulse = ++timer.cycle == timer.clock; }
                    else { hasClockPulse = timer.linkedTimer.Borrow_Out; }

                    if (hasClockPulse)
                    {
                        if (timer.currentCount == 0)
                        {
                            timer.Borrow_Out = true;
                            timer.Done = true;
                            if (timer.Reload_Enabled) { timer.currentCount = timer.backupValue; }
                            UpdateAudio(channel);
                        }
                        else
                        {
                            timer.currentCount--;
                            timer.Borrow_Out = false;
                        }

                        timer.Borrow_In = true;
                        timer.cycle = 0;
                    }
                    else { timer.Borrow_InOut = false; }
                }
            }

            // State 16 is the sprite-wait state set by a CPU_SLEEP write. The remaining sprite
            // cycles go down by this call's cycles, and at zero or below the engine and
            // acknowledge flag are cleared and the CPU gets state 32 (the AUDIO0_VOLUME value).
            if (device.cpu.state == TIMER4_BACKUP)
            {
                suzy.spriteEngineCycles -= cycles;
                if (suzy.spriteEngineCycles <= 0)
                {
                    suzy.spriteEngineCycles = 0;
                    suzy.spriteEngineEnabled = false;
                    suzyDoneAcknowledge = false;
                    device.cpu.ChangeState(AUDIO0_VOLUME);
                }
            }

            // This is repeated on every call while any pending bit is set, so pending interrupts
            // keep being signalled until INTERRUPT_RESET clears them.
            if (timerInterruptPending != 0) { device.cpu.ChangeState(0x04); }
            // The possibly enlarged cycle count is added, so the low four bits stay in step with
            // the ticks this call processed.
            cycle += cycles;

            return cycles;
        }

        //Display
        private int DisplayFrameLine()
        {
            // A row is fetched only while the display is on, timer 2's Done bit is set and its
            // count is below 102. Counts 101 down to 0 map to rows 0 to 101. With base 0xC000 and
            // count 99, the row is 2 and the address is 0xC000 + 160 = 0xC0A0.
            if (displayEnabled && timers[2].Done && timers[2].currentCount < 102)
            {
                int offset = (101 - timers[2].currentCount);
                int address = displayBufferAddress + (offset * 80);

                // Rows starting above 0xFBB0 are read between DisableMemorySpace and
                // ReenableMemorySpace on the device. Rows starting above 0xFFB0 are not copied at
                // all, and surfacePos does not advance for them.
                if (address > 0xFBB0)
                {
                    ((Atari_Lynx)device).DisableMemorySpace();
                }

                Microsoft.Xna.Framework.Color pixel = Microsoft.Xna.Framework.Color.Black;
                if (address <= 0xFFB0)
                {
                    // Each byte gives two pixels, high nibble first. Both nibbles index the
                    // 16-entry palette, so no index can go out of range. surfacePos advances by
                    // 160 per copied row.
                    for (int i = 0; i < 80; i++)
                    {
                        byte twoPixels = memory.cell[address + i];
                        display.activeSurface[display.surfacePos] = palette[twoPixels >> 4];
                        display.surfacePos++;
                        display.activeSurface[display.surfacePos] = palette[twoPixels & 0xF];
                        display.surfacePos++;
                    }
                }

                if (address > 0xFBB0)
                {
                    ((Atari_Lynx)device).ReenableMemorySpace();
                }

                // 80 bytes × 4 cycles = 320 extra CPU cycles are charged for every row that passes
                // the first check, copied or not.
                return 80 * 4;
            }
            return 0;
        }

        /// <summary>
        /// Called when timer 2 underflows. It hands the frame to display.Reset only while the
        /// display is on.
        /// </summary>
        private void DisplayFrame()
        {
            if (!displayEnabled) { return; }
            display.Reset();
        }

        /// <summary>
        /// Steps one channel's generator. The 12 low bits are the register and bits 12–20 are nine
        /// tap switches. For each set switch i, register bit switchbits[i] is XORed in; the
        /// inverted parity is shifted into bit 0, and the switches are returned unchanged. Example:
        /// switches 0x001 (tap 7) and register 0x080 give parity 1, new bit 0, and 0x1100.
        /// </summary>
        private uint UpdateShifter(uint current)
        {
            switches = current >> 12;
            lfsr = current & 0xFFF;
            result = 0;
            for (int i = 0; i < 9; i++)
            {
                if (((switches >> i) & 0x1) == 1)
                {
                    result ^= ((lfsr >> switchbits[i]) & 0x1);
                }
            }
            result = result == 0 ? (uint)1 : (uint)0;
            // Masking with 0xFFE keeps the shifted register at 12 bits and frees bit 0 for the new
            // result.
            return (switches << 12) | ((lfsr << 1) & 0xFFE) | result;
        }

        /// <summary>
        /// Register bit tested by each tap switch: switch 0 (shaper bit 12) reads bit 7, switches
        /// 1–6 read bits 0–5, and switches 7–8 read bits 10 and 11. The three fields below are
        /// scratch storage used only inside UpdateShifter.
        /// </summary>
        private int[] switchbits = new int[] { 7, 0, 1, 2, 3, 4, 5, 10, 11 };
        private uint switches, lfsr, result;
        // Audio
        private void UpdateAudio(int channel)
        {
            // Runs on each audio timer underflow. The channel's shaper is stepped first, and bit 0
            // of the new value decides the sign or level, so the output follows the generator's
            // newest bit.
            uint shifterOutput = UpdateShifter(audioWaveShaper[channel]);
            byte oldValue = audioOutput[channel];
            // Integration mode adds the signed volume when the new bit is 1 and subtracts it when
            // 0, clamping to −128..127. From 126 with volume 5 and bit 1, the sum 131 clamps to
            // 127 and is stored as 0x7F.
            if (audioTimers[channel].IntegrationMode_Enabled)
            {
                int currentValue = audioOutput[channel];
                if (currentValue >= 128) { currentValue = -256 + currentValue; }

                int audioValue = audioVolume[channel];
                if (audioValue >= 128) { audioValue = -256 + audioValue; }
                if ((shifterOutput & 0x1) == 0) { audioValue = -audioValue; }

                currentValue += audioValue;

                if (currentValue > 127) { currentValue = 127; }
                else if (currentValue < -128) { currentValue = -128; }

                byte newValue = (byte)(currentValue >= 0 ? currentValue : 0x100 + currentValue);
                if (oldValue != newValue)
                {
                    // The integrated level is sent as value / 128, so 127 becomes about 0.99 and
                    // −128 becomes −1.0. No event is queued when the level did not change.
                    sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, currentValue / 128f);
                    audioOutput[channel] = newValue;
                }
            }
            else
            {
                // Without integration the output is the volume when the bit is 1 and its ones'
                // complement 0xFF − volume when 0. Volume 0x20 with bit 0 gives 0xDF, read as −33
                // and sent as −33/128.
                byte newValue = (byte)((shifterOutput & 0x1) > 0 ? audioVolume[channel] : (0xFF - audioVolume[channel]));
                if (oldValue != newValue)
                {
                    float volume = ((newValue < 0x80 ? newValue : -0x100 + newValue) / 128f);
                    sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volume);
                    audioOutput[channel] = newValue;
                }
            }
            // The stepped value is stored even when the output did not change, so the generator
            // advances on every underflow.
            audioWaveShaper[channel] = shifterOutput;
        }

        /// <summary>
        /// Runs on each underflow of timer 4, so every countdown value below counts those
        /// underflows. The receive side is handled before the transmit side, and the serial
        /// interrupt bits are raised last from the new state.
        /// </summary>
        private void UpdateUART()
        {
            // When a word finishes arriving, one queued word is taken. The next one, if any,
            // arrives after 79 underflows, otherwise receive goes idle. A word still unread from
            // before sets the overrun flag before ready is set again.
            if (serialRxCountdown == 0)
            {
                if (serialRxWaiting > 0)
                {
                    serialRxWaiting--;
                }
                if (serialRxWaiting > 0)
                {
                    serialRxCountdown = SERIAL_NEXT_DELAY + SERIAL_WORD_LEN;
                }
                else
                {
                    serialRxCountdown = -1;
                }

                if (serialRxReady != 0)
                {
                    serialRxOverrunError = true;
                }

                serialRxReady = 1;
            }
            else if (serialRxCountdown != -1)
            {
                serialRxCountdown--;
            }

            // At the end of a transmitted word the transmitter goes idle, unless a break is being
            // sent, in which case another word is started and queued on the receive side.
            if (serialTxCountdown == 0)
            {
                if (serialSendBreak)
                {
                    serialTxCountdown = SERIAL_WORD_LEN;
                    TransmitUART(false);
                }
                else
                {
                    serialTxCountdown = -1;
                }
            }
            else if (serialTxCountdown != -1)
            {
                serialTxCountdown--;
            }

            // Both conditions set bit 0x10, timer 4's interrupt bit, in pending and status. They
            // are checked on every underflow, so an idle transmitter with its interrupt enabled
            // raises the bit again even after it was cleared.
            if (serialTxCountdown == -1 && serialTxIRQEnabled)
            {
                timerInterruptPending |= 0x10;
                timerInterruptStatus |= 0x10;
            }
            if (serialRxReady > 0 && serialRxIRQEnabled)
            {
                timerInterruptPending |= 0x10;
                timerInterruptStatus |= 0x10;
            }
        }
        /// <summary>
        /// Queues one word on the receive side. The receive countdown starts only when nothing was
        /// queued, and words beyond 32 are dropped without an error flag. The breakCode argument
        /// does not change the result.
        /// </summary>
        private void TransmitUART(bool breakCode)
        {
            if (serialRxWaiting < 32)
            {
                if (serialRxWaiting == 0)
                {
                    serialRxCountdown = SERIAL_WORD_LEN;
                }
                serialRxWaiting++;
            }
        }

        /// <summary>
        /// One 8-bit down-counter. The static control byte holds the settings, and the dynamic
        /// control byte holds the Done and borrow bits. The fields running, linked and clock are
        /// cached and must be refreshed through the property setters whenever a control byte
        /// changes.
        /// </summary>
        public class Timer
        {
            public bool isAudioTimer = false;
            public int index;
            public byte currentCount;
            public byte backupValue;
            public byte staticControl;
            public byte dynamicControl;
            /// <summary>
            /// running caches Count_Enabled &amp;&amp; (Reload_Enabled || !Done). Run skips a timer
            /// while it is false, so direct writes to staticControl or dynamicControl that skip the
            /// setters leave it stale.
            /// </summary>
            public bool running;
            public bool linked;
            /// <summary>
            /// clock is the number of ticks per pulse, or 0 in linked mode. cycle is the prescaler
            /// counter, compared with clock after each increment.
            /// </summary>
            public byte clock;
            public byte cycle;
            public Timer linkedTimer;

            public Timer(int index, bool isAudioTimer)
            {
                this.index = index;
                this.isAudioTimer = isAudioTimer;
            }

            /// <summary>
            /// The low three bits select the clock. Value 7 means linked mode only when a
            /// linkedTimer exists, which gives clock 0. Otherwise clock = 1 &lt;&lt; selector, so
            /// selector 2 gives 4 ticks per pulse, or 128 for 7 without a link. System timer 4
            /// multiplies that by 8, so selector 0 gives 8.
            /// </summary>
            public byte StaticControl
            {
                set
                {
                    staticControl = value;
                    linked = (staticControl & 7) == 7;
                    running = Count_Enabled && (Reload_Enabled || !Done);
                    if ((staticControl & 7) == 7 && linkedTimer != null)
                    {
                        clock = 0;
                        return;
                    }
                    linked = false;
                    clock = (byte)(1 << (staticControl & 7));
                    if (!isAudioTimer && index == 4)
                    {
                        clock = (byte)(clock << 3);
                    }
                }
            }

            public byte DynamicControl
            {
                set
                {
                    dynamicControl = value;
                    // Replacing the whole byte can change Done, so running is recomputed from it.
                    running = Count_Enabled && (Reload_Enabled || !Done);
                }
            }

            public bool Done
            {
                // Done is bit 3 (0x08) of the dynamic control. Setting it on a timer without
                // reload stops the timer, and clearing it lets the timer run again.
                get { return (dynamicControl & 8) != 0x00; }
                set
                {
                    if (value) { dynamicControl |= 8; }
                    else { dynamicControl &= 0xF7; }
                    running = Count_Enabled && (Reload_Enabled || !Done);
                }
            }

            /// <summary>
            /// Static control bits: 0x08 count enable, 0x10 reload, 0x20 integration (used only by
            /// audio channels) and 0x80 interrupt enable.
            /// </summary>
            public bool Count_Enabled { get { return (staticControl & 8) != 0x00; } }
            public bool IntegrationMode_Enabled { get { return (staticControl & 0x20) != 0x00; } }
            public bool Reload_Enabled { get { return (staticControl & 0x10) != 0x00; } }

            public bool Interrupt_Enabled
            {
                get { return (staticControl & 0x80) != 0x00; }
                // The setter changes only bit 7. Running does not depend on it, so nothing is
                // recomputed.
                set
                {
                    if (value) { staticControl |= 0x80; }
                    else { staticControl &= 0x7F; }
                }
            }

            public bool Borrow_In
            {
                // Dynamic control bit 1 is borrow in and bit 0 is borrow out. Linked timers read
                // Borrow_Out as their clock pulse.
                get { return (dynamicControl & 2) != 0x00; }
                set
                {
                    if (value) { dynamicControl |= 0x02; }
                    else { dynamicControl &= 0xFD; }
                }
            }

            public bool Borrow_Out
            {
                get { return (dynamicControl & 1) != 0x00; }
                set
                {
                    if (value) { dynamicControl |= 0x01; }
                    else { dynamicControl &= 0xFE; }
                }
            }

            /// <summary>
            /// Sets or clears both borrow bits together. Run uses it to clear them on ticks without
            /// a pulse.
            /// </summary>
            public bool Borrow_InOut { set { if (value) { dynamicControl |= 0x03; } else { dynamicControl &= 0xFC; } } }
        }

        //Snapshot
        public bool GetSnapshot(Snapshot snapshot)
        {
            // Writes all emulated state in a fixed order. SetSnapshot reads it back in exactly
            // this order, so both methods must change together. The cached timer fields (running,
            // linked, clock) are not saved because SetSnapshot rebuilds them.
            snapshot.Write(cycle);
            snapshot.Write(displayEnabled);
            snapshot.Write(displayBufferAddress);
            snapshot.Write(suzyDoneAcknowledge);
            snapshot.Write(timerInterruptPending);
            snapshot.Write(timerInterruptStatus);
            for (int i = 0; i < TIMERS; i++)
            {
                snapshot.Write(timers[i].currentCount);
                snapshot.Write(timers[i].backupValue);
                snapshot.Write(timers[i].staticControl);
                snapshot.Write(timers[i].dynamicControl);
                snapshot.Write(timers[i].cycle);
            }
            for (int i = 0; i < AUDIO_CHANNELS; i++)
            {
                snapshot.Write(audioTimers[i].currentCount);
                snapshot.Write(audioTimers[i].backupValue);
                snapshot.Write(audioTimers[i].staticControl);
                snapshot.Write(audioTimers[i].dynamicControl);
                snapshot.Write(audioTimers[i].cycle);
                snapshot.Write(audioVolume[i]);
                snapshot.Write(audioOutput[i]);
                snapshot.Write(audioWaveShaper[i]);
            }
            snapshot.Write(palette);
            snapshot.Write(serialTxIRQEnabled);
            snapshot.Write(serialRxIRQEnabled);
            snapshot.Write(serialSendBreak);
            snapshot.Write(serialParityEnable);
            snapshot.Write(serialParityEven);
            snapshot.Write(serialTxCountdown);
            snapshot.Write(serialRxCountdown);
            snapshot.Write(serialRxReady);
            snapshot.Write(serialRxWaiting);
            snapshot.Write(serialRxOverrunError);
            snapshot.Write(serialRxFramingError);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            // Values are restored in the order GetSnapshot wrote them. Sound and Display objects
            // are not touched, so output queued before the restore is left as it was.
            cycle = snapshot.ReadLong();
            displayEnabled = snapshot.ReadBoolean();
            displayBufferAddress = snapshot.ReadUShort();
            suzyDoneAcknowledge = snapshot.ReadBoolean();
            timerInterruptPending = snapshot.ReadByte();
            timerInterruptStatus = snapshot.ReadByte();
            for (int i = 0; i < TIMERS; i++)
            {
                timers[i].currentCount = snapshot.ReadByte();
                timers[i].backupValue = snapshot.ReadByte();
                // Control bytes go through the property setters to rebuild clock, link mode and
                // running. The static byte comes first, so the dynamic setter recomputes running
                // with the restored Done bit.
                timers[i].StaticControl = snapshot.ReadByte();
                timers[i].DynamicControl = snapshot.ReadByte();
                timers[i].cycle = snapshot.ReadByte();
            }
            for (int i = 0; i < AUDIO_CHANNELS; i++)
            {
                audioTimers[i].currentCount = snapshot.ReadByte();
                audioTimers[i].backupValue = snapshot.ReadByte();
                audioTimers[i].StaticControl = snapshot.ReadByte();
                audioTimers[i].DynamicControl = snapshot.ReadByte();
                audioTimers[i].cycle = snapshot.ReadByte();
                audioVolume[i] = snapshot.ReadByte();
                audioOutput[i] = snapshot.ReadByte();
                audioWaveShaper[i] = snapshot.ReadUInt();
            }
            snapshot.ReadColors(palette);
            serialTxIRQEnabled = snapshot.ReadBoolean();
            serialRxIRQEnabled = snapshot.ReadBoolean();
            serialSendBreak = snapshot.ReadBoolean();
            serialParityEnable = snapshot.ReadBoolean();
            serialParityEven = snapshot.ReadBoolean();
            serialTxCountdown = snapshot.ReadInt();
            serialRxCountdown = snapshot.ReadInt();
            serialRxReady = snapshot.ReadInt();
            serialRxWaiting = snapshot.ReadInt();
            serialRxOverrunError = snapshot.ReadBoolean();
            serialRxFramingError = snapshot.ReadBoolean();
            return true;
        }

        //Debugger
        public bool GetStatus(List<DataValue> dataBlock, MIKEY checkState)
        {
            // Fills debugger rows in a fixed layout: cycle, frame, blank, three display rows,
            // blank, 16 colours, then eight rows per timer. The list must already hold the first
            // 23 entries. Each row's Status is true when checkState is given and the value differs
            // from it.
            int i = 0;
            //Frame
            dataBlock[i].Data = "Cycle";
            dataBlock[i].Value = cycle.ToString("X6");
            dataBlock[i].Status = (checkState != null && cycle != checkState.cycle);
            dataBlock[++i].Data = "Frame";
            dataBlock[i].Value = display.counter.ToString();
            dataBlock[i].Status = (checkState != null && display.counter != checkState.display.counter);
            dataBlock[++i].Data = null;

            //Display
            dataBlock[++i].Data = "Display enabled";
            dataBlock[i].Value = displayEnabled ? "On" : "Off";
            dataBlock[i].Status = (checkState != null && displayEnabled != checkState.displayEnabled);
            dataBlock[++i].Data = "Display address";
            dataBlock[i].Value = "$" + displayBufferAddress.ToString("X4");
            dataBlock[i].Status = (checkState != null && displayBufferAddress != checkState.displayBufferAddress);

            dataBlock[++i].Data = "Suzy Done ack.";
            dataBlock[i].Value = suzyDoneAcknowledge ? "On" : "Off";
            dataBlock[i].Status = (checkState != null && suzyDoneAcknowledge != checkState.suzyDoneAcknowledge);

            dataBlock[++i].Data = null;
            for (int j = 0; j < 16; j++)
            {
                dataBlock[++i].Data = "Color " + j;
                dataBlock[i].Value = palette[j].R.ToString("X2") + " " + palette[j].G.ToString("X2") + " " + palette[j].B.ToString("X2");
                dataBlock[i].Status = (checkState != null && !palette[j].Equals(checkState.palette[j]));
            }

            //Timers
            for (int i2 = 0; i2 < 8; i2++)
            {
                for (int j = 0; j < 10; j++)
                {
                    // Before each timer block, entries are added until the list reaches index i +
                    // 10, which leaves room for that timer's eight rows.
                    if (i + j >= dataBlock.Count - 1)
                    {
                        DataValue datavalue = new DataValue();
                        datavalue.Status = false;
                        dataBlock.Add(datavalue);
                    }
                }
                dataBlock[++i].Data = null;
                dataBlock[++i].Data = "Timer" + i2;
                // A linked timer has clock 0 and shows "Linked". Any other clock is shown as its
                // tick count followed by " us".
                dataBlock[i].Value = (timers[i2].clock == 0 ? "Linked" : timers[i2].clock + " us");
                dataBlock[i].Status = (checkState != null && (timers[i2].staticControl & 0x07) != (checkState.timers[i2].staticControl & 0x07));

                dataBlock[++i].Data = "Current";
                dataBlock[i].Value = timers[i2].currentCount.ToString();
                dataBlock[i].Status = (checkState != null && timers[i2].currentCount != checkState.timers[i2].currentCount);

                dataBlock[++i].Data = "Backup";
                dataBlock[i].Value = timers[i2].backupValue.ToString();
                dataBlock[i].Status = (checkState != null && timers[i2].backupValue != checkState.timers[i2].backupValue);

                dataBlock[++i].Data = "Done";
                dataBlock[i].Value = timers[i2].Done ? "Yes" : "No";
                dataBlock[i].Status = (checkState != null && timers[i2].Done != checkState.timers[i2].Done);

                dataBlock[++i].Data = "Interrupt";
                dataBlock[i].Value = timers[i2].Interrupt_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && timers[i2].Interrupt_Enabled != checkState.timers[i2].Interrupt_Enabled);

                dataBlock[++i].Data = "Reload";
                dataBlock[i].Value = timers[i2].Reload_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && timers[i2].Reload_Enabled != checkState.timers[i2].Reload_Enabled);

                dataBlock[++i].Data = "Count";
                dataBlock[i].Value = timers[i2].Count_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && timers[i2].Count_Enabled != checkState.timers[i2].Count_Enabled);
            }

            // Entries past the last row written are removed. With eight timers the list ends with
            // 23 + 64 = 87 entries.
            while (dataBlock.Count > i + 1)
            {
                dataBlock.RemoveAt(i + 1);
            }

            return true;
        }

        public bool GetAudioStatus(List<DataValue> dataBlock, MIKEY checkState)
        {
            // The audio rows start at index 11, since i is incremented before each write. Four
            // channels of eight rows reach index 42, and this method adds no entries, so the list
            // must already hold at least 43.
            int i = 10;
            // 4 audio
            for (int i2 = 0; i2 < 4; i2++)
            {
                dataBlock[++i].Data = null;
                dataBlock[++i].Data = "Audio timer" + i2;
                dataBlock[i].Value = (audioTimers[i2].clock == 0 ? "Linked" : audioTimers[i2].clock + " us");
                dataBlock[i].Status = (checkState != null && (audioTimers[i2].staticControl & 0x07) != (checkState.audioTimers[i2].staticControl & 0x07));

                dataBlock[++i].Data = "Current";
                dataBlock[i].Value = audioTimers[i2].currentCount.ToString();
                dataBlock[i].Status = (checkState != null && audioTimers[i2].currentCount != checkState.audioTimers[i2].currentCount);

                dataBlock[++i].Data = "Backup";
                dataBlock[i].Value = audioTimers[i2].backupValue.ToString();
                dataBlock[i].Status = (checkState != null && audioTimers[i2].backupValue != checkState.audioTimers[i2].backupValue);

                dataBlock[++i].Data = "Done";
                dataBlock[i].Value = audioTimers[i2].Done ? "Yes" : "No";
                dataBlock[i].Status = (checkState != null && audioTimers[i2].Done != checkState.audioTimers[i2].Done);

                dataBlock[++i].Data = "Integration";
                dataBlock[i].Value = audioTimers[i2].Interrupt_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && audioTimers[i2].Interrupt_Enabled != checkState.audioTimers[i2].Interrupt_Enabled);

                dataBlock[++i].Data = "Reload";
                dataBlock[i].Value = audioTimers[i2].Reload_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && audioTimers[i2].Reload_Enabled != checkState.audioTimers[i2].Reload_Enabled);

                dataBlock[++i].Data = "Count";
                dataBlock[i].Value = audioTimers[i2].Count_Enabled ? "Enabled" : "Disabled";
                dataBlock[i].Status = (checkState != null && audioTimers[i2].Count_Enabled != checkState.audioTimers[i2].Count_Enabled);
            }
            return true;
        }

        //Assembler
        public void Disassemble(List<ProgramLine> programCode)
        {
            // Appends "; MIKEY=NAME" to each line whose instruction text contains a " $" hex
            // address that falls on a named register of this chip. The subtraction is unsigned, so
            // addresses below memoryLocation wrap and match no case, leaving the line unchanged.
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                switch ((uint)Text.FindHex(line.Instruction, " $") - memoryLocation)
                {
                    // Timer
                    case TIMER0_BACKUP: line.Comment += "; MIKEY=TIMER0_BACKUP"; break;
                    case TIMER0_CTRL_A: line.Comment += "; MIKEY=TIMER0_CTRL_A"; break;
                    case TIMER0_CURRENT: line.Comment += "; MIKEY=TIMER0_CURRENT"; break;
                    case TIMER0_CTRL_B: line.Comment += "; MIKEY=TIMER0_CTRL_B"; break;

                    case TIMER1_BACKUP: line.Comment += "; MIKEY=TIMER1_BACKUP"; break;
                    case TIMER1_CTRL_A: line.Comment += "; MIKEY=TIMER1_CTRL_A"; break;
                    case TIMER1_CURRENT: line.Comment += "; MIKEY=TIMER1_CURRENT"; break;
                    case TIMER1_CTRL_B: line.Comment += "; MIKEY=TIMER1_CTRL_B"; break;

                    case TIMER2_BACKUP: line.Comment += "; MIKEY=TIMER2_BACKUP"; break;
                    case TIMER2_CTRL_A: line.Comment += "; MIKEY=TIMER2_CTRL_A"; break;
                    case TIMER2_CURRENT: line.Comment += "; MIKEY=TIMER2_CURRENT"; break;
                    case TIMER2_CTRL_B: line.Comment += "; MIKEY=TIMER2_CTRL_B"; break;

                    case TIMER3_BACKUP: line.Comment += "; MIKEY=TIMER3_BACKUP"; break;
                    case TIMER3_CTRL_A: line.Comment += "; MIKEY=TIMER3_CTRL_A"; break;
                    case TIMER3_CURRENT: line.Comment += "; MIKEY=TIMER3_CURRENT"; break;
                    case TIMER3_CTRL_B: line.Comment += "; MIKEY=TIMER3_CTRL_B"; break;

                    case TIMER4_BACKUP: line.Comment += "; MIKEY=TIMER4_BACKUP"; break;
                    case TIMER4_CTRL_A: line.Comment += "; MIKEY=TIMER4_CTRL_A"; break;
                    case TIMER4_CURRENT: line.Comment += "; MIKEY=TIMER4_CURRENT"; break;
                    case TIMER4_CTRL_B: line.Comment += "; MIKEY=TIMER4_CTRL_B"; break;

                    case TIMER5_BACKUP: line.Comment += "; MIKEY=TIMER5_BACKUP"; break;
                    case TIMER5_CTRL_A: line.Comment += "; MIKEY=TIMER5_CTRL_A"; break;
                    case TIMER5_CURRENT: line.Comment += "; MIKEY=TIMER5_CURRENT"; break;
                    case TIMER5_CTRL_B: line.Comment += "; MIKEY=TIMER5_CTRL_B"; break;

                    case TIMER6_BACKUP: line.Comment += "; MIKEY=TIMER6_BACKUP"; break;
                    case TIMER6_CTRL_A: line.Comment += "; MIKEY=TIMER6_CTRL_A"; break;
                    case TIMER6_CURRENT: line.Comment += "; MIKEY=TIMER6_CURRENT"; break;
                    case TIMER6_CTRL_B: line.Comment += "; MIKEY=TIMER6_CTRL_B"; break;

                    case TIMER7_BACKUP: line.Comment += "; MIKEY=TIMER7_BACKUP"; break;
                    case TIMER7_CTRL_A: line.Comment += "; MIKEY=TIMER7_CTRL_A"; break;
                    case TIMER7_CURRENT: line.Comment += "; MIKEY=TIMER7_CURRENT"; break;
                    case TIMER7_CTRL_B: line.Comment += "; MIKEY=TIMER7_CTRL_B"; break;

                    // Audio
                    case AUDIO0_VOLUME: line.Comment += "; MIKEY=AUDIO0_VOLUME"; break;
                    case AUDIO0_FEEDBACK: line.Comment += "; MIKEY=AUDIO0_FEEDBACK"; break;
                    case AUDIO0_OUTPUT: line.Comment += "; MIKEY=AUDIO0_OUTPUT"; break;
                    case AUDIO0_SHIFTREGISTER: line.Comment += "; MIKEY=AUDIO0_SHIFTREGISTER"; break;
                    case ATIMER0_BACKUP: line.Comment += "; MIKEY=ATIMER0_BACKUP"; break;
                    case ATIMER0_CTRL_A: line.Comment += "; MIKEY=ATIMER0_CTRL_A"; break;
                    case ATIMER0_CURRENT: line.Comment += "; MIKEY=ATIMER0_CURRENT"; break;
                    case ATIMER0_CTRL_B: line.Comment += "; MIKEY=ATIMER0_CTRL_B"; break;

                    case AUDIO1_VOLUME: line.Comment += "; MIKEY=AUDIO1_VOLUME"; break;
                    case AUDIO1_FEEDBACK: line.Comment += "; MIKEY=AUDIO1_FEEDBACK"; break;
                    case AUDIO1_OUTPUT: line.Comment += "; MIKEY=AUDIO1_OUTPUT"; break;
                    case AUDIO1_SHIFTREGISTER: line.Comment += "; MIKEY=AUDIO1_SHIFTREGISTER"; break;
                    case ATIMER1_BACKUP: line.Comment += "; MIKEY=ATIMER1_BACKUP"; break;
                    case ATIMER1_CTRL_A: line.Comment += "; MIKEY=ATIMER1_CTRL_A"; break;
                    case ATIMER1_CURRENT: line.Comment += "; MIKEY=ATIMER1_CURRENT"; break;
                    case ATIMER1_CTRL_B: line.Comment += "; MIKEY=ATIMER1_CTRL_B"; break;

                    case AUDIO2_VOLUME: line.Comment += "; MIKEY=AUDIO2_VOLUME"; break;
                    case AUDIO2_FEEDBACK: line.Comment += "; MIKEY=AUDIO2_FEEDBACK"; break;
                    case AUDIO2_OUTPUT: line.Comment += "; MIKEY=AUDIO2_OUTPUT"; break;
                    case AUDIO2_SHIFTREGISTER: line.Comment += "; MIKEY=AUDIO2_SHIFTREGISTER"; break;
                    case ATIMER2_BACKUP: line.Comment += "; MIKEY=ATIMER2_BACKUP"; break;
                    case ATIMER2_CTRL_A: line.Comment += "; MIKEY=ATIMER2_CTRL_A"; break;
                    case ATIMER2_CURRENT: line.Comment += "; MIKEY=ATIMER2_CURRENT"; break;
                    case ATIMER2_CTRL_B: line.Comment += "; MIKEY=ATIMER2_CTRL_B"; break;

                    case AUDIO3_VOLUME: line.Comment += "; MIKEY=AUDIO3_VOLUME"; break;
                    case AUDIO3_FEEDBACK: line.Comment += "; MIKEY=AUDIO3_FEEDBACK"; break;
                    case AUDIO3_OUTPUT: line.Comment += "; MIKEY=AUDIO3_OUTPUT"; break;
                    case AUDIO3_SHIFTREGISTER: line.Comment += "; MIKEY=AUDIO3_SHIFTREGISTER"; break;
                    case ATIMER3_BACKUP: line.Comment += "; MIKEY=ATIMER3_BACKUP"; break;
                    case ATIMER3_CTRL_A: line.Comment += "; MIKEY=ATIMER3_CTRL_A"; break;
                    case ATIMER3_CURRENT: line.Comment += "; MIKEY=ATIMER3_CURRENT"; break;
                    case ATIMER3_CTRL_B: line.Comment += "; MIKEY=ATIMER3_CTRL_B"; break;

                    //Interrupts
                    case INTERRUPT_RESET: line.Comment += "; MIKEY=INTERRUPT_RESET"; break;
                    case INTERRUPT_SET: line.Comment += "; MIKEY=INTERRUPT_SET"; break;

                    //System control
                    case SYSCTL1: line.Comment += "; MIKEY=SYSCTL1"; break;    // W/O
                    case HARDWARE_REV: line.Comment += "; MIKEY=HARDWARE_REV"; break;    // R/O
                    case SOFTWARE_REV: line.Comment += "; MIKEY=SOFTWARE_REV"; break;    // R/O
                    case IO_DIRECTION: line.Comment += "; MIKEY=IO_DIRECTION"; break;    // W/O
                    case IO_DATA: line.Comment += "; MIKEY=IO_DATA"; break;    // R/O
                    case SERIAL_CTRL: line.Comment += "; MIKEY=SERIAL_CTRL"; break;
                    case SERIAL_DATA: line.Comment += "; MIKEY=SERIAL_DATA"; break;

                    //Display
                    case SUZY_D0NE_ACK: line.Comment += "; MIKEY=SUZY_D0NE_ACK"; break;
                    case CPU_SLEEP: line.Comment += "; MIKEY=CPU_SLEEP"; break;
                    case DISPLAY_CTRL: line.Comment += "; MIKEY=DISPLAY_CTRL"; break;
                    case DISPLAY_ADRL: line.Comment += "; MIKEY=DISPLAY_ADRL"; break;
                    case DISPLAY_ADRH: line.Comment += "; MIKEY=DISPLAY_ADRH"; break;
                    case GREEN0: line.Comment += "; MIKEY=GREEN0"; break;
                    case GREEN1: line.Comment += "; MIKEY=GREEN1"; break;
                    case GREEN2: line.Comment += "; MIKEY=GREEN2"; break;
                    case GREEN3: line.Comment += "; MIKEY=GREEN3"; break;
                    case GREEN4: line.Comment += "; MIKEY=GREEN4"; break;
                    case GREEN5: line.Comment += "; MIKEY=GREEN5"; break;
                    case GREEN6: line.Comment += "; MIKEY=GREEN6"; break;
                    case GREEN7: line.Comment += "; MIKEY=GREEN7"; break;
                    case GREEN8: line.Comment += "; MIKEY=GREEN8"; break;
                    case GREEN9: line.Comment += "; MIKEY=GREEN9"; break;
                    case GREENA: line.Comment += "; MIKEY=GREENA"; break;
                    case GREENB: line.Comment += "; MIKEY=GREENB"; break;
                    case GREENC: line.Comment += "; MIKEY=GREENC"; break;
                    case GREEND: line.Comment += "; MIKEY=GREEND"; break;
                    case GREENE: line.Comment += "; MIKEY=GREENE"; break;
                    case GREENF: line.Comment += "; MIKEY=GREENF"; break;
                    case BLUERED0: line.Comment += "; MIKEY=BLUERED0"; break;
                    case BLUERED1: line.Comment += "; MIKEY=BLUERED1"; break;
                    case BLUERED2: line.Comment += "; MIKEY=BLUERED2"; break;
                    case BLUERED3: line.Comment += "; MIKEY=BLUERED3"; break;
                    case BLUERED4: line.Comment += "; MIKEY=BLUERED4"; break;
                    case BLUERED5: line.Comment += "; MIKEY=BLUERED5"; break;
                    case BLUERED6: line.Comment += "; MIKEY=BLUERED6"; break;
                    case BLUERED7: line.Comment += "; MIKEY=BLUERED7"; break;
                    case BLUERED8: line.Comment += "; MIKEY=BLUERED8"; break;
                    case BLUERED9: line.Comment += "; MIKEY=BLUERED9"; break;
                    case BLUEREDA: line.Comment += "; MIKEY=BLUEREDA"; break;
                    case BLUEREDB: line.Comment += "; MIKEY=BLUEREDB"; break;
                    case BLUEREDC: line.Comment += "; MIKEY=BLUEREDC"; break;
                    case BLUEREDD: line.Comment += "; MIKEY=BLUEREDD"; break;
                    case BLUEREDE: line.Comment += "; MIKEY=BLUEREDE"; break;
                    case BLUEREDF: line.Comment += "; MIKEY=BLUEREDF"; break;
                }
            }
        }
    }
}
