/*
 * Emulates a three-channel sound chip with sixteen byte registers: Select picks a register index,
 * then Read and Write access it. It works in one of two modes, chosen from the device's Sound
 * settings. In generated mode, Run steps tone, noise and envelope counters once per 16 input
 * cycles and sends each channel's signed level to the Sound object as a volume event. Otherwise,
 * Write turns register changes directly into frequency and volume events for six pattern channels:
 * three square tones and three noise. Registers 14 and 15 act as I/O ports, and on MSX machines
 * port A reads return controller state. Snapshot save and restore use one fixed field order, and
 * GetStatus and Disassemble expose the registers to debugger views.
 */
using System.Windows.Forms;

namespace Pantheon.Emulators
{
    public class AY_3_8910
    {
        private const int SAMPLE_RATE = 22050;

        /// <summary>
        /// Two-step on/off pattern given to the three tone channels; it is built only when
        /// generated is false.
        /// </summary>
        private bool[] PURETONE_PATTERN;
        /// <summary>
        /// 32768 precomputed output bits of the same shift register that Run uses, given to the
        /// three noise channels in non-generated mode.
        /// </summary>
        private bool[] WHITENOISE_PATTERN;

        public Device device;
        public Sound sound;
        /// <summary>
        /// Input clock in cycles per second; frequencies are derived from inputClock / 32 using
        /// integer division.
        /// </summary>
        public int inputClock;
        /// <summary>
        /// tapBit1 and tapBit2 are the two shift-register bits XORed to make the feedback bit, and
        /// feedbackBit is where that bit is inserted after each right shift.
        /// </summary>
        public int tapBit1;
        public int tapBit2;
        public int feedbackBit;
        /// <summary>
        /// Register index from 0 to 15, set by Select and used by the next Read or Write.
        /// </summary>
        public byte address;
        /// <summary>
        /// 16-bit tone periods built from a low-byte and a high-byte register; only the low 12 bits
        /// are compared in Run and used for event frequencies.
        /// </summary>
        private ushort frequencyChannel0;
        private ushort frequencyChannel1;
        private ushort frequencyChannel2;
        /// <summary>
        /// Only the low 5 bits are used, giving noise periods from 0 to 31.
        /// </summary>
        private byte noiseFrequency;
        /// <summary>
        /// A set bit disables a source: bits 0-2 turn off tone on channels 0-2, and bits 3-5 turn
        /// off noise on them. Bit 6 makes port A an output and bit 7 does the same for port B.
        /// </summary>
        private byte mixer;
        /// <summary>
        /// The low 4 bits give a fixed level. In Run, bit 4 switches the channel to the envelope
        /// level instead, while non-generated mode treats exactly 0x10 as full scale.
        /// </summary>
        private byte volumeChannel0;
        private byte volumeChannel1;
        private byte volumeChannel2;
        /// <summary>
        /// Envelope step period; an envelope step happens once envelope_Counter reaches this value.
        /// </summary>
        private ushort envelopeFrequency;
        private byte envelopeShape;
        private byte portA_value;
        private byte portB_value;
        /// <summary>
        /// Carries leftover input cycles between Run calls, so cycles that don't fill a 16-cycle
        /// step are not lost.
        /// </summary>
        private int cycleCounter;
        /// <summary>
        /// Steps counted since each tone channel last reached its period.
        /// </summary>
        private int channel0_Counter;
        private int channel1_Counter;
        private int channel2_Counter;
        private int noise_Counter;
        private int envelope_Counter;
        /// <summary>
        /// Index of the next envelope step. It is reset to 0 only by a write to register 13 and
        /// otherwise keeps growing; repeating shapes mask it with 15 or 31, and one-shot shapes
        /// hold once it reaches 16.
        /// </summary>
        private int envelope_Phase;
        /// <summary>
        /// Current envelope level from 0 to 15; it keeps its old value until the first envelope
        /// step after a shape write.
        /// </summary>
        private int envelope_Volume;
        /// <summary>
        /// Square-wave sign of each tone channel, +1 or -1, multiplied into that channel's output
        /// level.
        /// </summary>
        private int tone0_Val = 1;
        private int tone1_Val = 1;
        private int tone2_Val = 1;
        /// <summary>
        /// Shift-register state for noise, seeded with the same 0x10000 value used to build
        /// WHITENOISE_PATTERN.
        /// </summary>
        private int noise_Val = 0x10000;
        /// <summary>
        /// Per-channel noise sign, +1 or -1. It is updated only while that channel's noise is
        /// enabled, so a disabled channel keeps its last sign.
        /// </summary>
        private int noise0_Val = 1;
        private int noise1_Val = 1;
        private int noise2_Val = 1;
        /// <summary>
        /// Last signed level sent for each channel; Run emits a volume event only when the new
        /// level differs from this value.
        /// </summary>
        private int channel0_Volume;
        private int channel1_Volume;
        private int channel2_Volume;
        /// <summary>
        /// Maps a 4-bit level to output amplitude: 0 is silence and 15 is 1.0, and each step up
        /// multiplies the amplitude by roughly 0.8 to 1.26.
        /// </summary>
        private float[] volumeScale = new float[] { 0f, 0.0398f, 0.0501f, 0.0631f, 0.0794f, 0.1f, 0.1259f, 0.1585f, 0.2004f, 0.2512f, 0.3162f, 0.3981f, 0.5011f, 0.6210f, 0.7943f, 1.0f };
        /// <summary>
        /// Index of this chip's first channel in the Sound object. It is 0 for a Sound created
        /// here, or the previous channel count when the channels are appended to a Coleco_Vision
        /// device's Sound.
        /// </summary>
        private int firstChannel;
        /// <summary>
        /// True selects the cycle-stepped model in Run; false selects the pattern-channel model
        /// driven by Write.
        /// </summary>
        public bool generated = true;
        /// <summary>
        /// Set when the matching attribute is present, whatever its value. noiseFix keeps the noise
        /// counter running, envelopeFix halves the envelope step rate, and overflowFix masks
        /// high-byte period writes to 12 bits. lowFrqFix, when nonzero, is the lowest tone period
        /// accepted.
        /// </summary>
        private bool noiseFix;
        private bool envelopeFix;
        private bool overflowFix;
        private int lowFrqFix;

        /// <summary>
        /// Reads optional settings from a "Sound" child of device.programElem, picks the mode, and
        /// then either creates a Sound or extends the device's existing one. It ends by making that
        /// Sound the device's sound.
        /// </summary>
        public AY_3_8910(Device device, int inputClock, int tapBit1, int tapBit2, int feedbackBit)
        {
            this.device = device;
            this.inputClock = inputClock;
            this.tapBit1 = tapBit1;
            this.tapBit2 = tapBit2;
            this.feedbackBit = feedbackBit;
            // Default gain factor; a volume attribute replaces it, and the gain of a newly created
            // Sound is 0.35 times this value.
            float volume = 1.0f;
            if (Utils.DOM.HasChild(device.programElem, "Sound"))
            {
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "volume"))
                    volume = Utils.DOM.GetAttributeFloat(Utils.DOM.GetChild(device.programElem, "Sound"), "volume");
                if (Utils.DOM.HasAttributeEqual(Utils.DOM.GetChild(device.programElem, "Sound"), "generated", "false"))
                    generated = false;
                // These flags test only that the attribute exists, so overflowFix="false" still
                // enables the fix.
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "overflowFix"))
                    overflowFix = true;
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "noiseFix"))
                    noiseFix = true;
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "envelopeFix"))
                    envelopeFix = true;
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(device.programElem, "Sound"), "lowFrqFix"))
                    lowFrqFix = Utils.DOM.GetAttributeInt(Utils.DOM.GetChild(device.programElem, "Sound"), "lowFrqFix");
            }
            if (generated)
            {
                // A Coleco_Vision device already owns a Sound, so this chip adds its three
                // channels to that object instead of replacing it. Other devices get a new
                // three-channel Sound. Its second argument uses integer arithmetic in order, so an
                // inputClock of 1789772 gives 55930, then 111860, then 11186.
                if (device is Coleco_Vision)
                {
                    sound = device.sound;
                    firstChannel = sound.channel.Count;
                    sound.AddChannels(3);
                }
                else
                    sound = new Sound(3, inputClock / 32 * 2 / 10, 0.35f * volume);
            }
            else
            {
                // Non-generated mode needs six channels: three tone channels and three noise
                // channels. They are added to the shared Coleco_Vision Sound or created in a new
                // Sound, as in generated mode.
                if (device is Coleco_Vision)
                {
                    sound = device.sound;
                    firstChannel = sound.channel.Count;
                    sound.AddChannels(6);
                }
                else
                    sound = new Sound(6, inputClock / 32 * 2 / 10, 0.35f * volume);
                // A two-entry true/false pattern gives a square wave whose rate is set later by
                // the frequency events from Write.
                PURETONE_PATTERN = new bool[2];
                PURETONE_PATTERN[0] = true;
                PURETONE_PATTERN[1] = false;
                WHITENOISE_PATTERN = new bool[32768];
                // Runs the same shift register as the noise section of Run, from the same seed,
                // and records bit 0 before each shift. Bit 0 of 0x10000 is clear, so entry 0 is
                // false.
                int noise = 0x10000;
                for (int i = 0; i < 32768; i++)
                {
                    WHITENOISE_PATTERN[i] = ((noise & 1) == 1);
                    // The feedback is the XOR of the two tap bits. The register then shifts right
                    // by one and the feedback enters at feedbackBit.
                    int feedback = ((noise & (1 << tapBit1)) >> tapBit1) ^ ((noise & (1 << tapBit2)) >> tapBit2);
                    noise = (noise >> 1) | (feedback << feedbackBit);
                }
                // Events at time 0 attach the patterns: channels firstChannel to firstChannel+2
                // play tone and firstChannel+3 to firstChannel+5 play noise, which is the layout
                // every later Write event relies on.
                sound.AddEvent(firstChannel, 0.0d, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
                sound.AddEvent(firstChannel + 1, 0.0d, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
                sound.AddEvent(firstChannel + 2, 0.0d, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
                sound.AddEvent(firstChannel + 3, 0.0d, SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
                sound.AddEvent(firstChannel + 4, 0.0d, SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
                sound.AddEvent(firstChannel + 5, 0.0d, SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
            }
            // Assigned in every branch; for Coleco_Vision this stores back the same object the
            // chip appended to.
            device.sound = sound;
        }
        
        /// <summary>
        /// Keeps only the low 4 bits, so any value selects one of the 16 registers; for example
        /// 0x1F selects register 15.
        /// </summary>
        public void Select(byte val)
        {
            address = (byte)(val & 15);
        }

        /// <summary>
        /// Returns the selected register. Period registers are split into low and high bytes, and
        /// stored bytes come back unmasked. Register 14 on MSX and MSX2 machines returns live
        /// controller input instead.
        /// </summary>
        public byte Read()
        {
            switch(address)
            {
                case 0:
                    return (byte)(frequencyChannel0 & 255);
                case 1:
                    return (byte)(frequencyChannel0 >> 8);
                case 2:
                    return (byte)(frequencyChannel1 & 255);
                case 3:
                    return (byte)(frequencyChannel1 >> 8);
                case 4:
                    return (byte)(frequencyChannel2 & 255);
                case 5:
                    return (byte)(frequencyChannel2 >> 8);
                case 6:
                    return noiseFrequency;
                case 7:
                    return mixer;
                case 8:
                    return volumeChannel0;
                case 9:
                    return volumeChannel1;
                case 10:
                    return volumeChannel2;
                case 11:
                    return (byte)(envelopeFrequency & 255);
                case 12:
                    return (byte)(envelopeFrequency >> 8);
                case 13:
                    return envelopeShape;
                case 14:
                    // Port A reads controller input when it is set as an input (mixer bit 6 clear)
                    // or when controller.fix is set. Bit 6 of port B selects player 0 or 1. The
                    // flags passed to GetByte are active-low, so a pressed input is passed as
                    // false, and the eighth flag is false in every form.
                    if (device is MSX || device is MSX2)
                    {
                        if (!Utils.BitLogic.IsSet(0x40u, mixer) || device.controller.fix)
                        {
                            bool light = false;
                            // For a light gun, a detected light counts only while port B bit 6 is
                            // clear, and the trigger is reported only under the same condition.
                            // With force, light and trigger go into the second and fifth flags;
                            // without it, they go into the fifth and sixth.
                            if (device.controller.type == Controller.Type.LIGHTGUN)
                            {
                                light = device.display.IsLight(device.controller.cursor.y_pos, device.controller.cursor.x_pos, device.controller.range);
                                if (device.controller.force)
                                    return Utils.BitLogic.GetByte(true, !(((portB_value >> 6) & 1) == 0 && light), true, true, ((portB_value >> 6) & 1) != 0 || !device.controller.cursor.button, true, true, false);
                                else
                                    return Utils.BitLogic.GetByte(true, true, true, true, !(((portB_value >> 6) & 1) == 0 && light), ((portB_value >> 6) & 1) != 0 || !device.controller.cursor.button, true, false);
                            }
                            // For a joystick, the flags are up, down, left, right and then the two
                            // buttons, whose order is swapped when swappedButtons is set. Any
                            // other controller type gets true for the first seven flags, meaning
                            // nothing pressed.
                            return Utils.BitLogic.GetByte(device.controller.type == Controller.Type.JOYSTICK ? !device.controller.player[(portB_value >> 6) & 1].up : true, device.controller.type == Controller.Type.JOYSTICK ? !device.controller.player[(portB_value >> 6) & 1].down : true, device.controller.type == Controller.Type.JOYSTICK ? !device.controller.player[(portB_value >> 6) & 1].left : true, device.controller.type == Controller.Type.JOYSTICK ? !device.controller.player[(portB_value >> 6) & 1].right : true, device.controller.type == Controller.Type.JOYSTICK ? (device.controller.swappedButtons ? !device.controller.player[(portB_value >> 6) & 1].button2 : !device.controller.player[(portB_value >> 6) & 1].button1) : true, device.controller.type == Controller.Type.JOYSTICK ? (device.controller.swappedButtons ? !device.controller.player[(portB_value >> 6) & 1].button1 : !device.controller.player[(portB_value >> 6) & 1].button2) : true, true, false);
                        }
                    }
                    // Reached on other devices, or when port A is an output and controller.fix is
                    // clear.
                    return portA_value;
                case 15:
                    return portB_value;
            }
            return 0;
        }

        /// <summary>
        /// Stores a byte into the selected register. In non-generated mode, tone, noise, mixer and
        /// volume writes also queue Sound events stamped with the device's current time. Envelope
        /// and port writes only change state.
        /// </summary>
        public void Write(byte val)
        {
            switch (address)
            {
                #region Registers
                case 0:
                    // Replacing the low byte keeps the high byte, so the two halves can be written
                    // in either order.
                    frequencyChannel0 &= 0xff00;
                    frequencyChannel0 += val;
                    // Raises tone periods at or below lowFrqFix to that minimum, testing the full
                    // 16-bit value. For example, with lowFrqFix 5, a period of 3 becomes 5.
                    if (lowFrqFix != 0 && frequencyChannel0 <= lowFrqFix)
                        frequencyChannel0 = (ushort)lowFrqFix;
                    // Frequency is (inputClock / 32) / period, using the low 12 bits and treating
                    // period 0 as 1. With inputClock 1789772 and period 254, that gives 55930 /
                    // 254, about 220.2.
                    if (!generated)
                        sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel0 & 0xfff) != 0 ? (frequencyChannel0 & 0xfff) : 1));
                    break;
                case 1:
                    frequencyChannel0 &= 0xff;
                    // The whole 8-bit value is shifted in, so periods can exceed 12 bits unless
                    // overflowFix masks them. For example, a high byte of 0x1F leaves 0x0Fxx when
                    // masked.
                    frequencyChannel0 += (ushort)(val << 8);
                    if (lowFrqFix != 0 && frequencyChannel0 <= lowFrqFix)
                        frequencyChannel0 = (ushort)lowFrqFix;
                    if (overflowFix)
                        frequencyChannel0 &= 0xfff;
                    if (!generated)
                        sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel0 & 0xfff) != 0 ? (frequencyChannel0 & 0xfff) : 1));
                    break;
                case 2:
                    frequencyChannel1 &= 0xff00;
                    frequencyChannel1 += val;
                    if (lowFrqFix != 0 && frequencyChannel1 <= lowFrqFix)
                        frequencyChannel1 = (ushort)lowFrqFix;
                    if (!generated)
                        sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel1 & 0xfff) != 0 ? (frequencyChannel1 & 0xfff) : 1));
                    break;
                case 3:
                    frequencyChannel1 &= 0xff;
                    frequencyChannel1 += (ushort)(val << 8);
                    if (lowFrqFix != 0 && frequencyChannel1 <= lowFrqFix)
                        frequencyChannel1 = (ushort)lowFrqFix;
                    if (overflowFix)
                        frequencyChannel1 &= 0xfff;
                    if (!generated)
                        sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel1 & 0xfff) != 0 ? (frequencyChannel1 & 0xfff) : 1));
                    break;
                case 4:
                    frequencyChannel2 &= 0xff00;
                    frequencyChannel2 += val;
                    if (lowFrqFix != 0 && frequencyChannel2 <= lowFrqFix)
                        frequencyChannel2 = (ushort)lowFrqFix;
                    if (!generated)
                        sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel2 & 0xfff) != 0 ? (frequencyChannel2 & 0xfff) : 1));
                    break;
                case 5:
                    frequencyChannel2 &= 0xff;
                    frequencyChannel2 += (ushort)(val << 8);
                    if (lowFrqFix != 0 && frequencyChannel2 <= lowFrqFix)
                        frequencyChannel2 = (ushort)lowFrqFix;
                    if (overflowFix)
                        frequencyChannel2 &= 0xfff;
                    if (!generated)
                        sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((frequencyChannel2 & 0xfff) != 0 ? (frequencyChannel2 & 0xfff) : 1));
                    break;
                case 6:
                    noiseFrequency = val;
                    if (!generated)
                    {
                        // All three noise channels get the same frequency from the low 5 bits of
                        // the noise period, with 0 treated as 1.
                        sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((noiseFrequency & 31) != 0 ? (noiseFrequency & 31) : 1));
                        sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((noiseFrequency & 31) != 0 ? (noiseFrequency & 31) : 1));
                        sound.AddEvent(firstChannel + 5, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)(inputClock / 32) / (float)((noiseFrequency & 31) != 0 ? (noiseFrequency & 31) : 1));
                    }
                    break;
                case 7:
                    // A mixer change can switch any source on or off, so all six channel volumes
                    // are resent. A set bit sends 0.0. Noise channels 3 to 5 take their levels
                    // from volume registers 0 to 2.
                    mixer = val;
                    if (!generated)
                    {
                        // Exactly 0x10 plays at full scale; any other value uses its low 4 bits,
                        // so 0x13 plays at level 3 and 0x20 is silent.
                        if (Utils.BitLogic.IsSet(0x1u, mixer))
                            sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel0 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel0 & 15]);
                        if (Utils.BitLogic.IsSet(0x2u, mixer))
                            sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel1 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel1 & 15]);
                        if (Utils.BitLogic.IsSet(0x4u, mixer))
                            sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel2 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel2 & 15]);
                        if (Utils.BitLogic.IsSet(0x8u, mixer))
                            sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel0 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel0 & 15]);
                        if (Utils.BitLogic.IsSet(0x10u, mixer))
                            sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel1 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel1 & 15]);
                        if (Utils.BitLogic.IsSet(0x20u, mixer))
                            sound.AddEvent(firstChannel + 5, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 5, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel2 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel2 & 15]);
                    }
                    break;
                case 8:
                    // Each volume register drives two pattern channels: its tone channel and the
                    // noise channel paired with it, each still gated by its own mixer bit.
                    volumeChannel0 = val;
                    if (!generated)
                    {
                        if (Utils.BitLogic.IsSet(0x1u, mixer))
                            sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel0 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel0 & 15]);
                        if (Utils.BitLogic.IsSet(0x8u, mixer))
                            sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel0 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel0 & 15]);
                    }
                    break;
                case 9:
                    volumeChannel1 = val;
                    if (!generated)
                    {
                        if (Utils.BitLogic.IsSet(0x2u, mixer))
                            sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel1 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel1 & 15]);
                        if (Utils.BitLogic.IsSet(0x10u, mixer))
                            sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel1 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel1 & 15]);
                    }
                    break;
                case 10:
                    volumeChannel2 = val;
                    if (!generated)
                    {
                        if (Utils.BitLogic.IsSet(0x4u, mixer))
                            sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel2 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel2 & 15]);
                        if (Utils.BitLogic.IsSet(0x20u, mixer))
                            sound.AddEvent(firstChannel + 5, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
                        else
                            sound.AddEvent(firstChannel + 5, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (volumeChannel2 == 0x10) ? volumeScale[15] : volumeScale[volumeChannel2 & 15]);
                    }
                    break;
                case 11:
                    // Envelope registers only change state used by Run; they queue no events in
                    // either mode.
                    envelopeFrequency &= 0xff00;
                    envelopeFrequency += val;
                    break;
                case 12:
                    envelopeFrequency &= 0xff;
                    envelopeFrequency += (ushort)(val << 8);
                    break;
                case 13:
                    // Writing the shape restarts it at phase 0, but envelope_Counter keeps its
                    // value, so the first new step can come early.
                    envelopeShape = val;
                    envelope_Phase = 0;
                    break;
                case 14:
                    // Writes to port A are kept only when it is set as an output; otherwise they
                    // are dropped.
                    if (Utils.BitLogic.IsSet(0x40u, mixer))
                        portA_value = val;
                    break;
                case 15:
                    // Port B also accepts writes while it is an input if a forced light gun is
                    // attached, because bit 6 of portB_value selects the player and gates the
                    // light-gun flags in Read.
                    if (Utils.BitLogic.IsSet(0x80u, mixer))
                        portB_value = val;
                    else if (device.controller.type == Controller.Type.LIGHTGUN && device.controller.force)
                        portB_value = val;
                    break;
                #endregion
            }
        }

        /// <summary>
        /// Advances the generated model by a number of input cycles, doing one step per 16 cycles.
        /// For example, 40 cycles perform two steps and carry 8 into the next call. In
        /// non-generated mode it does nothing.
        /// </summary>
        public void Run(int cycles)
        {
            if (generated)
            {
                cycleCounter += cycles;
                while (cycleCounter >= 16)
                {
                    cycleCounter -= 16;
                    #region Tone0
                    channel0_Counter++;
                    // A tone sign flips each time the counter reaches the 12-bit period. That
                    // gives a full wave every 2 × period steps of 16 cycles, which matches the
                    // inputClock / 32 / period used by Write. Periods 0 and 1 are skipped. A
                    // period such as 0x1000 passes the > 1 test but compares as 0, so the counter
                    // matches at step 4096.
                    if (frequencyChannel0 > 1 && ((channel0_Counter & 0xfff) == (frequencyChannel0 & 0xfff)))
                    {
                        // The counter resets even when the tone is disabled, and the sign only
                        // stops flipping; a disabled tone therefore holds its last sign as a
                        // constant factor.
                        if ((mixer & 1) == 0)
                            tone0_Val = -tone0_Val;
                        channel0_Counter = 0;
                    }
                    #endregion
                    #region Tone1
                    channel1_Counter++;
                    if (frequencyChannel1 > 1 && ((channel1_Counter & 0xfff) == (frequencyChannel1 & 0xfff)))
                    {
                        if ((mixer & 2) == 0)
                            tone1_Val = -tone1_Val;
                        channel1_Counter = 0;
                    }
                    #endregion
                    #region Tone2
                    channel2_Counter++;
                    if (frequencyChannel2 > 1 && ((channel2_Counter & 0xfff) == (frequencyChannel2 & 0xfff)))
                    {
                        if ((mixer & 4) == 0)
                            tone2_Val = -tone2_Val;
                        channel2_Counter = 0;
                    }
                    #endregion
                    #region Noise
                    noise_Counter++;
                    // The counter is halved before the compare, so noise advances at half the tone
                    // rate. With period 4 and no fix, the counter matches at 8, resets, and the
                    // register shifts every 8 steps. With noiseFix there is no reset, so it
                    // matches at 8 and 9 and then again at 72 and 73.
                    if (((noise_Counter >> 1) & 31) == (noiseFrequency & 31))
                    {
                        // Same shift-register step used to build WHITENOISE_PATTERN in the
                        // constructor.
                        int feedback = ((noise_Val & (1 << tapBit1)) >> tapBit1) ^ ((noise_Val & (1 << tapBit2)) >> tapBit2);
                        noise_Val = (noise_Val >> 1) | (feedback << feedbackBit);
                        // Only channels with noise enabled take the new output bit; the others
                        // keep their last sign.
                        if ((mixer & 8) == 0)
                            noise0_Val = ((noise_Val & 1) == 1) ? 1 : -1;
                        if ((mixer & 16) == 0)
                            noise1_Val = ((noise_Val & 1) == 1) ? 1 : -1;
                        if ((mixer & 32) == 0)
                            noise2_Val = ((noise_Val & 1) == 1) ? 1 : -1;
                        if (!noiseFix)
                            noise_Counter = 0;
                    }
                    #endregion
                    #region Envelope
                    envelope_Counter++;
                    // An envelope step happens when the counter reaches envelopeFrequency, so a
                    // period of 0 steps on every pass. envelopeFix compares half the counter,
                    // which doubles the time between steps.
                    if (((envelopeFix ? (envelope_Counter >> 1) : envelope_Counter) >= envelopeFrequency))
                    {
                        // The level comes from the phase before it is incremented. Shapes 0-3 and
                        // 9 fall from 15 to 0 and hold 0, while 4-7 and F rise from 0 to 15 and
                        // then drop to 0. Shapes 8 and C repeat a falling or rising ramp. Shapes A
                        // and E are repeating triangles that start falling and rising
                        // respectively. Shape B falls and then holds 15, and shape D rises and
                        // then holds 15.
                        switch (envelopeShape & 15)
                        {
                            case 0x0:
                            case 0x1:
                            case 0x2:
                            case 0x3:
                            case 0x9:
                                if (envelope_Phase < 0x10)
                                    envelope_Volume = 15 - envelope_Phase;
                                else
                                    envelope_Volume = 0;
                                break;
                            case 0x4:
                            case 0x5:
                            case 0x6:
                            case 0x7:
                            case 0xf:
                                if (envelope_Phase < 0x10)
                                    envelope_Volume = envelope_Phase;
                                else
                                    envelope_Volume = 0;
                                break;
                            case 0x8:
                                envelope_Volume = 15 - (envelope_Phase & 15);
                                break;
                            case 0xa:
                                if ((envelope_Phase & 31) < 0x10)
                                    envelope_Volume = 15 - (envelope_Phase & 15);
                                else
                                    envelope_Volume = (envelope_Phase & 15);
                                break;
                            case 0xb:
                                if (envelope_Phase < 0x10)
                                    envelope_Volume = 15 - envelope_Phase;
                                else
                                    envelope_Volume = 15;
                                break;
                            case 0xc:
                                envelope_Volume = envelope_Phase & 15;
                                break;
                            case 0xd:
                                if (envelope_Phase < 0x10)
                                    envelope_Volume = envelope_Phase;
                                else
                                    envelope_Volume = 15;
                                break;
                            case 0xe:
                                if ((envelope_Phase & 31) < 0x10)
                                    envelope_Volume = (envelope_Phase & 15);
                                else
                                    envelope_Volume = 15 - (envelope_Phase & 15);
                                break;
                        }
                        // Each step moves the shape one position forward and starts counting the
                        // next period from zero.
                        envelope_Phase++;
                        envelope_Counter = 0;
                    }
                    #endregion
                    #region Volume
                    // The signed level is the 4-bit level times the tone sign times the noise
                    // sign, so it ranges from -15 to 15. With both sources disabled it stays
                    // constant, so no new events follow.
                    int volume = 0;
                    if ((volumeChannel0 & 0x10) == 0x10)
                        volume = envelope_Volume * tone0_Val * noise0_Val;
                    else
                        volume = ((volumeChannel0 & 15) * tone0_Val * noise0_Val);
                    if (channel0_Volume != volume)
                    {
                        channel0_Volume = volume;
                        // The magnitude indexes volumeScale and the sign is restored afterwards.
                        // For example, level 12 with tone -1 and noise +1 gives -12, sent as
                        // -0.5011.
                        sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (channel0_Volume < 0) ? -volumeScale[-channel0_Volume] : volumeScale[channel0_Volume]);
                    }
                    if ((volumeChannel1 & 0x10) == 0x10)
                        volume = envelope_Volume * tone1_Val * noise1_Val;
                    else
                        volume = ((volumeChannel1 & 15) * tone1_Val * noise1_Val);
                    if (channel1_Volume != volume)
                    {
                        channel1_Volume = volume;
                        sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (channel1_Volume < 0) ? -volumeScale[-channel1_Volume] : volumeScale[channel1_Volume]);
                    }
                    if ((volumeChannel2 & 0x10) == 0x10)
                        volume = envelope_Volume * tone2_Val * noise2_Val;
                    else
                        volume = ((volumeChannel2 & 15) * tone2_Val * noise2_Val);
                    if (channel2_Volume != volume)
                    {
                        channel2_Volume = volume;
                        sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (channel2_Volume < 0) ? -volumeScale[-channel2_Volume] : volumeScale[channel2_Volume]);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Writes the registers, counters and signs in a fixed order and with fixed types.
        /// SetSnapshot must read them back in exactly this sequence, so any field added here must
        /// be added there at the same position.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(address);
            snapshot.Write(frequencyChannel0);
            snapshot.Write(frequencyChannel1);
            snapshot.Write(frequencyChannel2);
            snapshot.Write(noiseFrequency);
            snapshot.Write(mixer);
            snapshot.Write(volumeChannel0);
            snapshot.Write(volumeChannel1);
            snapshot.Write(volumeChannel2);
            snapshot.Write(envelopeFrequency);
            snapshot.Write(envelopeShape);
            snapshot.Write(cycleCounter);
            snapshot.Write(channel0_Counter);
            snapshot.Write(channel1_Counter);
            snapshot.Write(channel2_Counter);
            snapshot.Write(noise_Counter);
            snapshot.Write(envelope_Counter);
            snapshot.Write(envelope_Phase);
            snapshot.Write(envelope_Volume);
            snapshot.Write(tone0_Val);
            snapshot.Write(tone1_Val);
            snapshot.Write(tone2_Val);
            snapshot.Write(noise0_Val);
            snapshot.Write(noise1_Val);
            snapshot.Write(noise2_Val);
            snapshot.Write(channel0_Volume);
            snapshot.Write(channel1_Volume);
            snapshot.Write(channel2_Volume);
            snapshot.Write(portA_value);
            snapshot.Write(portB_value);

            return true;
        }

        /// <summary>
        /// Restores fields in the order GetSnapshot wrote them. Restoring the channel*_Volume
        /// values means Run sends events only once a level differs from the restored state. The
        /// method itself queues no Sound events.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            address = snapshot.ReadByte();
            frequencyChannel0 = snapshot.ReadUShort();
            frequencyChannel1 = snapshot.ReadUShort();
            frequencyChannel2 = snapshot.ReadUShort();
            noiseFrequency = snapshot.ReadByte();
            mixer = snapshot.ReadByte();
            volumeChannel0 = snapshot.ReadByte();
            volumeChannel1 = snapshot.ReadByte();
            volumeChannel2 = snapshot.ReadByte();
            envelopeFrequency = snapshot.ReadUShort();
            envelopeShape = snapshot.ReadByte();
            cycleCounter = snapshot.ReadInt();
            channel0_Counter = snapshot.ReadInt();
            channel1_Counter = snapshot.ReadInt();
            channel2_Counter = snapshot.ReadInt();
            noise_Counter = snapshot.ReadInt();
            envelope_Counter = snapshot.ReadInt();
            envelope_Phase = snapshot.ReadInt();
            envelope_Volume = snapshot.ReadInt();
            tone0_Val = snapshot.ReadInt();
            tone1_Val = snapshot.ReadInt();
            tone2_Val = snapshot.ReadInt();
            noise0_Val = snapshot.ReadInt();
            noise1_Val = snapshot.ReadInt();
            noise2_Val = snapshot.ReadInt();
            channel0_Volume = snapshot.ReadInt();
            channel1_Volume = snapshot.ReadInt();
            channel2_Volume = snapshot.ReadInt();
            portA_value = snapshot.ReadByte();
            portB_value = snapshot.ReadByte();

            return true;
        }

        /// <summary>
        /// Fills debugger rows from pos onward with the channel, mixer and port state. A row's
        /// Status is true when its value differs from checkState, and a null checkState marks
        /// nothing as changed. A pos of 0 skips the title row, and the last index written is 19 for
        /// pos 0 or pos + 20 otherwise, so the list must already hold that many rows.
        /// </summary>
        public bool GetStatus(System.Collections.Generic.List<DataValue> dataBlock, AY_3_8910 checkState, int pos)
        {
            // The title goes into row pos and then pos moves past it. The ++pos below therefore
            // leaves one row untouched before "Channel 0", and each pos++ between groups leaves
            // another gap row.
            if (pos != 0)
            {
                dataBlock[pos].Data = "AY-3-8910";
                dataBlock[pos++].Status = true;
            }
            dataBlock[++pos].Data = "Channel 0";
            dataBlock[pos].Status = true;
                dataBlock[++pos].Data = "Tone";
                // The mixer bit disables the source when set, so a set bit shows as "Off".
                dataBlock[pos].Value = Utils.BitLogic.IsSet(1u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(1u, mixer) == Utils.BitLogic.IsSet(1u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Noise";
                dataBlock[pos].Value = Utils.BitLogic.IsSet(8u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(8u, mixer) == Utils.BitLogic.IsSet(8u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Volume";
                dataBlock[pos].Value = Utils.Text.ToBinary(volumeChannel0, "1111");
                dataBlock[pos].Status = (checkState == null || volumeChannel0 == checkState.volumeChannel0) ? false : true;
            pos++;
            dataBlock[++pos].Data = "Channel 1";
            dataBlock[pos].Status = true;
                dataBlock[++pos].Data = "Tone";
                dataBlock[pos].Value = Utils.BitLogic.IsSet(2u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(2u, mixer) == Utils.BitLogic.IsSet(2u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Noise";
                dataBlock[pos].Value = Utils.BitLogic.IsSet(16u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(16u, mixer) == Utils.BitLogic.IsSet(16u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Volume";
                dataBlock[pos].Value = Utils.Text.ToBinary(volumeChannel1, "1111");
                dataBlock[pos].Status = (checkState == null || volumeChannel1 == checkState.volumeChannel1) ? false : true;
            pos++;
            dataBlock[++pos].Data = "Channel 2";
            dataBlock[pos].Status = true;
                dataBlock[++pos].Data = "Tone";
                dataBlock[pos].Value = Utils.BitLogic.IsSet(4u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(4u, mixer) == Utils.BitLogic.IsSet(4u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Noise";
                dataBlock[pos].Value = Utils.BitLogic.IsSet(32u, mixer) ? "Off" : "On";
                dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(32u, mixer) == Utils.BitLogic.IsSet(32u, checkState.mixer)) ? false : true;
                dataBlock[++pos].Data = "Volume";
                dataBlock[pos].Value = Utils.Text.ToBinary(volumeChannel2, "1111");
                dataBlock[pos].Status = (checkState == null || volumeChannel2 == checkState.volumeChannel2) ? false : true;
            pos++;
            dataBlock[++pos].Data = "Port A";
            // Mixer bits 6 and 7 select the port direction, where a set bit means "Output".
            dataBlock[pos].Value = Utils.BitLogic.IsSet(64u, mixer) ? "Output" : "Input";
            dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(64u, mixer) == Utils.BitLogic.IsSet(64u, checkState.mixer)) ? false : true;
            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Utils.Text.ToBinary(portA_value, "11111111");
            dataBlock[pos].Status = (checkState == null || portA_value == checkState.portA_value) ? false : true;
            dataBlock[++pos].Data = "Port B";
            dataBlock[pos].Value = Utils.BitLogic.IsSet(128u, mixer) ? "Output" : "Input";
            dataBlock[pos].Status = (checkState == null || Utils.BitLogic.IsSet(128u, mixer) == Utils.BitLogic.IsSet(128u, checkState.mixer)) ? false : true;
            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Utils.Text.ToBinary(portB_value, "11111111");
            dataBlock[pos].Status = (checkState == null || portB_value == checkState.portB_value) ? false : true;

            return true;
        }

        /// <summary>
        /// Appends a register name to each program line whose hex operand after " $" falls within
        /// the 16 addresses starting at memoryLocation. For example, with memoryLocation 0x4000, an
        /// operand of $4007 gives index 7 and "MIXER".
        /// </summary>
        public void Disassemble(System.Collections.Generic.List<ProgramLine> programCode, uint memoryLocation)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                // 0xff matches no case, so lines outside the range are left unchanged.
                uint byte_index = 0xff;
                uint addr = (uint)Utils.Text.FindHex(line.Instruction, " $");
                if (addr >= memoryLocation && addr < memoryLocation + 16)
                    byte_index = (addr - memoryLocation) & 15;
                // Index 13 has no case, so accesses to the envelope shape register get no comment.
                switch (byte_index)
                {
                    case 0:
                        line.Comment += "; AY_3_8910-CHN_A-FRQ-LO"; break;
                    case 1:
                        line.Comment += "; AY_3_8910-CHN_A-FRQ-HI"; break;
                    case 2:
                        line.Comment += "; AY_3_8910-CHN_B-FRQ-LO"; break;
                    case 3:
                        line.Comment += "; AY_3_8910-CHN_B-FRQ-HI"; break;
                    case 4:
                        line.Comment += "; AY_3_8910-CHN_C-FRQ-LO"; break;
                    case 5:
                        line.Comment += "; AY_3_8910-CHN_C-FRQ-HI"; break;
                    case 6:
                        line.Comment += "; AY_3_8910-NOISE_FRQ"; break;
                    case 7:
                        line.Comment += "; AY_3_8910-MIXER"; break;
                    case 8:
                        line.Comment += "; AY_3_8910-CHN_A-VOL"; break;
                    case 9:
                        line.Comment += "; AY_3_8910-CHN_B-VOL"; break;
                    case 10:
                        line.Comment += "; AY_3_8910-CHN_C-VOL"; break;
                    case 11:
                        line.Comment += "; AY_3_8910-ENVELOPE-FRQ-LO"; break;
                    case 12:
                        line.Comment += "; AY_3_8910-ENVELOPE-FRQ-HI"; break;
                    case 14:
                        line.Comment += "; AY_3_8910-IO_PORT_A"; break;
                    case 15:
                        line.Comment += "; AY_3_8910-IO_PORT_B"; break;
                }
            }
        }
    }
}
