/*
 * Emulates a three-voice sound chip mapped into a memory window, turning register writes and
 * elapsed CPU cycles into volume events on a Sound object. Memory_Writing decodes each byte stored
 * into the window into per-voice frequency, pulse width, control and envelope settings, and gate
 * changes start attack or release through StartPhase. Run advances each voice's phase accumulator,
 * noise shift register and envelope, derives a 0..15 waveform level, scales it by master volume
 * and envelope level, and posts a volume event only when the result changes. Memory_Reading puts
 * paddle, voice 3 waveform and envelope values into memory for reads, Update moves the paddles
 * from controller input, and GetSnapshot and SetSnapshot save and restore state in one fixed
 * order.
 */
using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Each voice's state is kept in separate numbered fields rather than arrays, so every
    /// per-voice step in Memory_Writing, StartPhase and Run appears three times and a change to one
    /// voice's logic has to be repeated for the other two.
    /// </summary>
    public class SID
    {
        /// <summary>
        /// Both values are passed only to Sound: the first constructor creates a Sound with three
        /// channels at this rate, and the second appends three channels to a Sound it is given.
        /// </summary>
        public const int SAMPLE_RATE = 22050;
        public const int SOUND_CHANNELS = 3;

        /// <summary>
        /// Register offsets relative to memoryLocation; each voice uses seven consecutive bytes
        /// starting at 0x00, 0x07 and 0x0E in the same layout. Some constants also act as plain
        /// numbers below: CHANNEL_3_FREQUENCY_HI (0x0F) as a four-bit mask and top level, and
        /// CHANNEL_3_PULSE_WIDTH_LO (0x10) as a shift of 16 and a factor of 16, so changing their
        /// values changes that arithmetic too.
        /// </summary>
        public const int CHANNEL_1_FREQUENCY_LO = 0x00;
        public const int CHANNEL_1_FREQUENCY_HI = 0x01;
        public const int CHANNEL_1_PULSE_WIDTH_LO = 0x02;
        public const int CHANNEL_1_PULSE_WIDTH_HI = 0x03;
        public const int CHANNEL_1_CONTROL = 0x04;
        public const int CHANNEL_1_ATTACK_DECAY = 0x05;
        public const int CHANNEL_1_SUST_RELEASE = 0x06;
        public const int CHANNEL_2_FREQUENCY_LO = 0x07;
        public const int CHANNEL_2_FREQUENCY_HI = 0x08;
        public const int CHANNEL_2_PULSE_WIDTH_LO = 0x09;
        public const int CHANNEL_2_PULSE_WIDTH_HI = 0x0A;
        public const int CHANNEL_2_CONTROL = 0x0B;
        public const int CHANNEL_2_ATTACK_DECAY = 0x0C;
        public const int CHANNEL_2_SUST_RELEASE = 0x0D;
        public const int CHANNEL_3_FREQUENCY_LO = 0x0E;
        public const int CHANNEL_3_FREQUENCY_HI = 0x0F;
        public const int CHANNEL_3_PULSE_WIDTH_LO = 0x10;
        public const int CHANNEL_3_PULSE_WIDTH_HI = 0x11;
        public const int CHANNEL_3_CONTROL = 0x12;
        public const int CHANNEL_3_ATTACK_DECAY = 0x13;
        public const int CHANNEL_3_SUST_RELEASE = 0x14;
        public const int FILTER_CUT_OFF_LO = 0x15;
        public const int FILTER_CUT_OFF_HI = 0x16;
        public const int FILTER_CONTROL = 0x17;
        public const int VOLUME_FILTER_MODES = 0x18;
        /// <summary>
        /// PADDLE_X through CHANNEL_3_ADSR are the read side: Memory_Reading fills them and
        /// Memory_Writing has no case for them.
        /// </summary>
        public const int PADDLE_X = 0x19;
        public const int PADDLE_Y = 0x1A;
        public const int CHANNEL_3_WAVE = 0x1B;
        public const int CHANNEL_3_ADSR = 0x1C;

        /// <summary>
        /// device supplies memory, controller state and the time stamp for sound events; memory is
        /// set to device.memory by both constructors.
        /// </summary>
        public Device device;
        public Memory memory;
        /// <summary>
        /// memoryLocation is the base address and memoryAmount the window size that Disassemble
        /// checks against. Register decoding uses only the low five bits of the offset, so inside
        /// the window the 32 register offsets repeat.
        /// </summary>
        public uint memoryLocation;
        public uint memoryAmount;
        public Sound sound;
        /// <summary>
        /// Index of this chip's first channel in sound; voices 1, 2 and 3 post to firstChannel,
        /// firstChannel + 1 and firstChannel + 2. It stays 0 when this object creates its own
        /// Sound.
        /// </summary>
        private int firstChannel = 0;

        // Paddle registers
        private int paddle0Pos = 0;
        /// <summary>
        /// Paddle positions range 0..255 and are changed by Update; only paddle0Pos and paddle1Pos
        /// are returned through the PADDLE_X and PADDLE_Y registers.
        /// </summary>
        private int paddle1Pos = 0;
        private int paddle2Pos = 0;
        private int paddle3Pos = 0;

        // MOS 6581 Sound Interface Device
        private bool enabledChannel3 = true;

        /// <summary>
        /// enabledChannel3 above is cleared when bit 0x80 of a VOLUME_FILTER_MODES write is set;
        /// Run then outputs zero volume for voice 3 while still updating waveChannel3. Frequencies
        /// are 16-bit values built from separate low and high byte writes, each write replacing one
        /// byte and keeping the other.
        /// </summary>
        private ushort frequencyChannel1 = 0;
        private ushort frequencyChannel2 = 0;
        private ushort frequencyChannel3 = 0;

        /// <summary>
        /// Pulse widths keep 12 bits because the high-byte write keeps only its low four bits; Run
        /// compares the top eight bits (width &gt;&gt; 4) with the 0..255 waveform position.
        /// </summary>
        private ushort pulseWidthChannel1 = 0;
        private ushort pulseWidthChannel2 = 0;
        private ushort pulseWidthChannel3 = 0;

        /// <summary>
        /// In the control bytes, bits 0xF0 pick the waveform in Run, mask 1 is the gate, and masks
        /// 2, 4 and 8 trigger the console messages and accumulator reset in Memory_Writing.
        /// </summary>
        private byte controlChannel1 = 0;
        private byte controlChannel2 = 0;
        private byte controlChannel3 = 0;
        /// <summary>
        /// Master level 0..15 from the low four bits of VOLUME_FILTER_MODES; it multiplies every
        /// voice's output, so 0 silences all three.
        /// </summary>
        private byte volume = 0;

        /// <summary>
        /// Attack, decay and release values are 0..15 indexes into ATTACK_LENGTH, DECAY_LENGTH and
        /// RELEASE_LENGTH; sustain volumes are the 0..15 level that decay falls to and release
        /// starts from.
        /// </summary>
        private byte attackLength1 = 0;
        private byte attackLength2 = 0;
        private byte attackLength3 = 0;
        private byte decayLength1 = 0;
        private byte decayLength2 = 0;
        private byte decayLength3 = 0;
        private byte releaseLength1 = 0;
        private byte releaseLength2 = 0;
        private byte releaseLength3 = 0;
        private byte sustainVolume1 = 0;
        private byte sustainVolume2 = 0;
        private byte sustainVolume3 = 0;

        // values in amounts of COUNTER_LIMIT
        private const uint COUNTER_LIMIT = 0x1000000;
        /// <summary>
        /// Phase accumulators: each Run adds frequency × cycles and wraps at COUNTER_LIMIT (24
        /// bits), and the top eight bits are used as the waveform position. A control write with
        /// mask 8 set resets the voice's accumulator to 0.
        /// </summary>
        private uint counterChannel1 = 0;
        private uint counterChannel2 = 0;
        private uint counterChannel3 = 0;

        /// <summary>
        /// 0..255 form of voice 3's current waveform, recomputed by Run and returned through the
        /// CHANNEL_3_WAVE register.
        /// </summary>
        private byte waveChannel3 = 0;

        /// <summary>
        /// Last level sent to sound for each voice, in 0..MAX_VOLUME; Run compares against it so
        /// that an event is posted only on change.
        /// </summary>
        private int volumeChannel1 = 0;
        private int volumeChannel2 = 0;
        private int volumeChannel3 = 0;

        // values in amounts of NOISE_LIMIT
        private const uint NOISE_LIMIT = 0x200000;
        /// <summary>
        /// Noise step counters grow at the same rate as the phase accumulators but step the voice's
        /// shift register each time they pass NOISE_LIMIT. All three shift registers start from the
        /// same nonzero seed 0x7FFFF8.
        /// </summary>
        private uint noiseCntChannel1 = 0;
        private uint noiseCntChannel2 = 0;
        private uint noiseCntChannel3 = 0;
        private uint noiseLFSRChannel1 = 0x7FFFF8;
        private uint noiseLFSRChannel2 = 0x7FFFF8;
        private uint noiseLFSRChannel3 = 0x7FFFF8;

        /// <summary>
        /// envelopeCycle collects CPU cycles, and every 64 of them make one envelope tick that
        /// increments all three envelope counters. Each counter counts ticks since its voice's
        /// current phase began and is reset to 0 by StartPhase.
        /// </summary>
        private int envelopeCycle = 0;
        private uint envelopeCounter1 = 0;
        private uint envelopeCounter2 = 0;
        private uint envelopeCounter3 = 0;
        /// <summary>
        /// Phase codes for envelopePhase1..3. Only ATTACK, DECAY and RELEASE change the level in
        /// Run; SUSTAIN holds sustainVolume while the gate stays on, and RELEASED holds 0.
        /// </summary>
        private const int ATTACK = 0x01;
        private const int DECAY = 0x02;
        private const int SUSTAIN = 0x03;
        private const int RELEASE = 0x04;
        private const int RELEASED = 0x05;
        private int envelopePhase1 = RELEASED;
        private int envelopePhase2 = RELEASED;
        private int envelopePhase3 = RELEASED;
        /// <summary>
        /// The 0..15 envelope level that each voice's waveform is multiplied by in Run.
        /// </summary>
        private byte envelopeVolume1 = 0x00;
        private byte envelopeVolume2 = 0x00;
        private byte envelopeVolume3 = 0x00;
        /// <summary>
        /// Indexed by the 4-bit attack, decay and release settings; Run ends a phase when the tick
        /// counter reaches entry × 16. For example attack index 0 gives 2 × 16 = 32 ticks, which is
        /// 2048 cycles, and index 15 gives 128000 ticks. As public arrays their entries can be
        /// replaced at run time, changing timing for every voice.
        /// </summary>
        public uint[] ATTACK_LENGTH = new uint[] { //in milliseconds
            2,8,16,24,38,56,68,80,100,250,500,800,1000,3000,5000,8000
        };
        public uint[] DECAY_LENGTH = new uint[] {
            6,24,48,72,114,168,204,240,300,750,1500,2400,3000,9000,15000,24000
        };
        public uint[] RELEASE_LENGTH = new uint[] {
            6,24,48,72,114,168,204,240,300,750,1500,2400,3000,9000,15000,24000
        };
        /// <summary>
        /// Gate flags remember the last gate state StartPhase applied, so Memory_Writing reacts
        /// only to gate changes; a repeated write with the gate still on does not restart attack.
        /// </summary>
        private bool gateBit1 = false;

        private bool gateBit2 = false;

        private bool gateBit3 = false;

        private System.Random rnd;

        /// <summary>
        /// Largest product of waveform level, master volume and envelope level, each at most 15;
        /// dividing by it maps volumeChannel values into 0..1 for sound events.
        /// </summary>
        private const float MAX_VOLUME = 15.0f * 15f * 15f; // = 3375;

        private int lineCounter;

        /// <summary>
        /// Shared by all three voices, so the combined-waveform message prints once per SID object,
        /// whichever voice triggers it first. It is not saved in snapshots.
        /// </summary>
        private bool warningDisplayed = false;

        private int last = 0;

        /// <summary>
        /// Creates its own three-channel Sound and assigns it to device.sound, replacing whatever
        /// the device held; firstChannel stays 0.
        /// </summary>
        public SID(Device device, uint memoryLocation, uint memoryAmount)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
            this.memoryAmount = memoryAmount;

            // Gain defaults to 1; an optional volume attribute on a Sound child of
            // device.programElem overrides it, and the Sound receives half that value, e.g. volume
            // 0.8 gives 0.4.
            float volume = 1;
            if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");

            this.sound = new Sound(SOUND_CHANNELS, SAMPLE_RATE, .5f * volume);
            device.sound = sound;

            rnd = new System.Random();
        }

        /// <summary>
        /// Shares an existing Sound: firstChannel is the channel count before AddChannels, so this
        /// chip's voices follow any channels already there, e.g. three existing channels put the
        /// voices on 3, 4 and 5. device.sound is left as it is.
        /// </summary>
        public SID(Device device, uint memoryLocation, uint memoryAmount, Sound sound)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
            this.memoryAmount = memoryAmount;

            this.sound = sound;
            this.firstChannel = sound.channel.Count;
            sound.AddChannels(SOUND_CHANNELS);

            rnd = new System.Random();
        }

        /// <summary>
        /// Called with an address in this chip's window; for the read-side registers it writes the
        /// current emulated value into memory at that address so the byte there reflects voice 3
        /// and paddle state. Other offsets leave memory untouched and so hold whatever was last
        /// stored there.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            // Only the low five bits of the offset select a register: with base 0xD400, an access
            // at 0xD43B gives 0x3B & 0x1F = 0x1B, which is CHANNEL_3_WAVE.
            switch ((location - memoryLocation) & 0x1F)
            {
                case PADDLE_X:
                    // Paddle values are supplied only with a paddle controller; otherwise the
                    // memory byte is left unchanged.
                    if (device.controller.type == Controller.Type.PADDLE)
                        memory.WriteByte(location, (byte)paddle0Pos);
                    break;
                case PADDLE_Y:
                    if (device.controller.type == Controller.Type.PADDLE)
                        memory.WriteByte(location, (byte)paddle1Pos);
                    break;
                case CHANNEL_3_WAVE: memory.WriteByte(location, waveChannel3); break;
                // The 0..15 envelope level is multiplied by 16, the value of
                // CHANNEL_3_PULSE_WIDTH_LO, which places it in the high four bits: level 15 reads
                // as 0xF0.
                case CHANNEL_3_ADSR: memory.WriteByte(location, (byte)(envelopeVolume3 * CHANNEL_3_PULSE_WIDTH_LO)); break;
            }
        }

        /// <summary>
        /// Reads back the byte just stored at location and updates the matching emulated register.
        /// Offsets without a case, such as the filter and read-side registers, change no state
        /// here.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            byte value = memory.ReadByte(location);

            switch ((location - memoryLocation) & 0x1F)
            {
                case CHANNEL_1_FREQUENCY_LO:
                    // Low and high halves are written separately, each keeping the other half, so
                    // a 16-bit value such as 0x1CD6 takes two writes (0xD6 to LO, 0x1C to HI) and
                    // holds a mixed value in between.
                    frequencyChannel1 = (ushort)((frequencyChannel1 & 0xFF00) | value);
                    break;
                case CHANNEL_1_FREQUENCY_HI:
                    frequencyChannel1 = (ushort)((value << 8) | (frequencyChannel1 & 0xFF));
                    break;
                case CHANNEL_1_PULSE_WIDTH_LO:
                    pulseWidthChannel1 = (ushort)((pulseWidthChannel1 & 0xFF00) | value);
                    break;
                case CHANNEL_1_PULSE_WIDTH_HI:
                    // Only the low four bits of the high byte count, giving a 12-bit width:
                    // writing 0xF8 to HI with 0x34 already in LO yields 0x834.
                    pulseWidthChannel1 = (ushort)(((value & CHANNEL_3_FREQUENCY_HI) << 8) | (pulseWidthChannel1 & 0xFF));
                    break;
                case CHANNEL_1_CONTROL:
                    controlChannel1 = value;
                    // The envelope reacts only when the gate bit differs from gateBit1: off to on
                    // restarts attack from level 0, on to off starts release. The waveform bits
                    // are stored either way and take effect on the next Run.
                    if (BitLogic.IsSet(1, value) != gateBit1)
                    {
                        if (BitLogic.IsSet(1, value))
                            StartPhase(1, ATTACK);
                        else
                            StartPhase(1, RELEASE);
                    }

                    // Masks 2 and 4 only print a message on every write that has them set; they do
                    // not change the sound.
                    if (BitLogic.IsSet(2, value))
                        Console.WriteLine("Channel 1: Synchronization not supported");
                    if (BitLogic.IsSet(4, value))
                        Console.WriteLine("Channel 1: Ring not supported");
                    // Mask 8 resets the phase accumulator to 0 on every write that has it set, so
                    // the waveform restarts at the beginning of its cycle.
                    if (BitLogic.IsSet(8, value))
                    {
                        counterChannel1 = 0;
                        Console.WriteLine("Channel 1: Disable voice");
                    }

                    break;
                case CHANNEL_1_ATTACK_DECAY:
                    // High nibble is the attack index and low nibble the decay index, each 0..15
                    // into the length tables; e.g. 0x29 gives attack 2 and decay 9.
                    attackLength1 = (byte)(value >> 4);
                    decayLength1 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    break;
                case CHANNEL_1_SUST_RELEASE:
                    // Low nibble is the release index and high nibble the sustain level, the
                    // reverse order of the attack/decay register.
                    releaseLength1 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    sustainVolume1 = (byte)(value >> 4);
                    break;
                case CHANNEL_2_FREQUENCY_LO:
                    frequencyChannel2 = (ushort)((frequencyChannel2 & 0xFF00) | value);
                    break;
                case CHANNEL_2_FREQUENCY_HI:
                    frequencyChannel2 = (ushort)((value << 8) | (frequencyChannel2 & 0xFF));
                    break;
                case CHANNEL_2_PULSE_WIDTH_LO:
                    pulseWidthChannel2 = (ushort)((pulseWidthChannel2 & 0xFF00) | value);
                    break;
                case CHANNEL_2_PULSE_WIDTH_HI:
                    pulseWidthChannel2 = (ushort)(((value & CHANNEL_3_FREQUENCY_HI) << 8) | (pulseWidthChannel2 & 0xFF));
                    break;
                case CHANNEL_2_CONTROL:
                    controlChannel2 = value; 
                    if (BitLogic.IsSet(1, value) != gateBit2)
                    {
                        if (BitLogic.IsSet(1, value))
                            StartPhase(2, ATTACK);
                        else
                            StartPhase(2, RELEASE);
                    }

                    if (BitLogic.IsSet(2, value))
                        Console.WriteLine("Channel 2: Synchronization not supported");
                    if (BitLogic.IsSet(4, value))
                        Console.WriteLine("Channel 2: Ring not supported");
                    if (BitLogic.IsSet(8, value))
                    {
                        counterChannel2 = 0;
                        Console.WriteLine("Channel 2: Disable voice");
                    }

                    break;
                case CHANNEL_2_ATTACK_DECAY: 
                    attackLength2 = (byte)(value >> 4);
                    decayLength2 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    break;
                case CHANNEL_2_SUST_RELEASE:
                    releaseLength2 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    sustainVolume2 = (byte)(value >> 4);
                    break;
                case CHANNEL_3_FREQUENCY_LO:
                    frequencyChannel3 = (ushort)((frequencyChannel3 & 0xFF00) | value);
                    break;
                case CHANNEL_3_FREQUENCY_HI:
                    frequencyChannel3 = (ushort)((value << 8) | (frequencyChannel3 & 0xFF));
                    break;
                case CHANNEL_3_PULSE_WIDTH_LO:
                    pulseWidthChannel3 = (ushort)((pulseWidthChannel3 & 0xFF00) | value);
                    break;
                case CHANNEL_3_PULSE_WIDTH_HI:
                    pulseWidthChannel3 = (ushort)(((value & CHANNEL_3_FREQUENCY_HI) << 8) | (pulseWidthChannel3 & 0xFF));
                    break;
                case CHANNEL_3_CONTROL:
                    controlChannel3 = value;
                    if (BitLogic.IsSet(1, value) != gateBit3)
                    {
                        if (BitLogic.IsSet(1, value))
                            StartPhase(3, ATTACK);
                        else
                            StartPhase(3, RELEASE);
                    }

                    if (BitLogic.IsSet(2, value))
                        Console.WriteLine("Channel 3: Synchronization not supported");
                    if (BitLogic.IsSet(4, value))
                        Console.WriteLine("Channel 3: Ring not supported");
                    if (BitLogic.IsSet(8, value))
                    {
                        counterChannel3 = 0;
                        Console.WriteLine("Channel 3: Disable voice");
                    }

                    break;
                case CHANNEL_3_ATTACK_DECAY: 
                    attackLength3 = (byte)(value >> 4);
                    decayLength3 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    break;
                case CHANNEL_3_SUST_RELEASE:
                    releaseLength3 = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    sustainVolume3 = (byte)(value >> 4);
                    break;
                // Low four bits set master volume; bit 0x80 set mutes voice 3's output through
                // enabledChannel3, and the other bits are ignored.
                case VOLUME_FILTER_MODES: 
                    volume = (byte)(value & CHANNEL_3_FREQUENCY_HI);
                    enabledChannel3 = !BitLogic.IsSet(0x80, value);
                    break;
            }
        }

        /// <summary>
        /// Moves the paddles by controller.speed per call while a direction is held and clamps them
        /// to 0..255; left raises the value, right lowers it, and holding both cancels out. Nothing
        /// happens unless the controller type is PADDLE. E.g. speed 4 at 253 with left held gives
        /// 255, not 257.
        /// </summary>
        public void Update()
        {
            if (device.controller.type == Controller.Type.PADDLE)
            {
                if (device.controller.player[0].left)
                {
                    // Comparing with 255 - speed before adding keeps the value from passing 255;
                    // the else branch clamps instead.
                    if (paddle0Pos <= 255 - device.controller.speed)
                        paddle0Pos += device.controller.speed;
                    else
                        paddle0Pos = 255;
                }
                if (device.controller.player[0].right)
                {
                    // Same check on the low side: a position smaller than speed clamps to 0
                    // instead of going negative.
                    if (paddle0Pos >= device.controller.speed)
                        paddle0Pos -= device.controller.speed;
                    else
                        paddle0Pos = 0;
                }
                if (device.controller.player[1].left)
                {
                    if (paddle1Pos <= 255 - device.controller.speed)
                        paddle1Pos += device.controller.speed;
                    else
                        paddle1Pos = 255;
                }
                if (device.controller.player[1].right)
                {
                    if (paddle1Pos >= device.controller.speed)
                        paddle1Pos -= device.controller.speed;
                    else
                        paddle1Pos = 0;
                }
                if (device.controller.player[2].left)
                {
                    if (paddle2Pos <= 255 - device.controller.speed)
                        paddle2Pos += device.controller.speed;
                    else
                        paddle2Pos = 255;
                }
                if (device.controller.player[2].right)
                {
                    if (paddle2Pos >= device.controller.speed)
                        paddle2Pos -= device.controller.speed;
                    else
                        paddle2Pos = 0;
                }
                if (device.controller.player[3].left)
                {
                    if (paddle3Pos <= 255 - device.controller.speed)
                        paddle3Pos += device.controller.speed;
                    else
                        paddle3Pos = 255;
                }
                if (device.controller.player[3].right)
                {
                    if (paddle3Pos >= device.controller.speed)
                        paddle3Pos -= device.controller.speed;
                    else
                        paddle3Pos = 0;
                }
            }
        }

        /// <summary>
        /// Sets the phase, resets the tick counter and gate flag, and sets the starting level for
        /// that phase. It is called from Memory_Writing on gate edges and from Run when a timed
        /// phase ends; channel numbers other than 1..3 do nothing.
        /// </summary>
        private void StartPhase(int channel, int phase)
        {
            switch (channel)
            {
                case 1:
                    envelopePhase1 = phase;
                    envelopeCounter1 = 0;
                    // The gate flag follows the phase, true for ATTACK, DECAY and SUSTAIN and
                    // false for RELEASE and RELEASED, which keeps Memory_Writing's edge test in
                    // step with phase changes made by Run.
                    gateBit1 = !(phase == RELEASE || phase == RELEASED);
                    switch (envelopePhase1)
                    {
                        case ATTACK:
                            // Attack ramps up from 0, decay starts from full level 15 (the value
                            // of CHANNEL_3_FREQUENCY_HI), and sustain and release both start from
                            // sustainVolume1.
                            envelopeVolume1 = 0x00;
                            break;
                        case DECAY:
                            envelopeVolume1 = CHANNEL_3_FREQUENCY_HI;
                            break;
                        case SUSTAIN:
                            envelopeVolume1 = (byte)sustainVolume1;
                            break;
                        case RELEASE:
                            envelopeVolume1 = (byte)sustainVolume1;
                            break;
                        case RELEASED:
                            envelopeVolume1 = 0x00;
                            break;
                    }
                    break;
                case 2:
                    envelopePhase2 = phase;
                    envelopeCounter2 = 0;
                    gateBit2 = !(phase == RELEASE || phase == RELEASED);
                    switch (envelopePhase2)
                    {
                        case ATTACK:
                            envelopeVolume2 = 0x00;
                            break;
                        case DECAY:
                            envelopeVolume2 = CHANNEL_3_FREQUENCY_HI;
                            break;
                        case SUSTAIN:
                            envelopeVolume2 = (byte)sustainVolume2;
                            break;
                        case RELEASE:
                            envelopeVolume2 = (byte)sustainVolume2;
                            break;
                        case RELEASED:
                            envelopeVolume2 = 0x00;
                            break;
                    }
                    break;
                case 3:
                    envelopePhase3 = phase;
                    envelopeCounter3 = 0;
                    gateBit3 = !(phase == RELEASE || phase == RELEASED);
                    switch (envelopePhase3)
                    {
                        case ATTACK:
                            envelopeVolume3 = 0x00;
                            break;
                        case DECAY:
                            envelopeVolume3 = CHANNEL_3_FREQUENCY_HI;
                            break;
                        case SUSTAIN:
                            envelopeVolume3 = (byte)sustainVolume3;
                            break;
                        case RELEASE:
                            envelopeVolume3 = (byte)sustainVolume3;
                            break;
                        case RELEASED:
                            envelopeVolume3 = 0x00;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Advances the emulation by the given number of CPU cycles: phase and noise counters
        /// first, then envelope ticks, then waveform levels and sound events. Each counter
        /// subtracts its limit once per call, and at most one envelope tick is counted per call.
        /// </summary>
        public void Run(int cycles)
        {
            // Example: frequency 0x1000 over 10 cycles adds 40960, so the accumulator passes
            // 0x1000000 after about 410 such calls and keeps the remainder.
            counterChannel1 += (uint)(frequencyChannel1 * cycles);
            if (counterChannel1 >= COUNTER_LIMIT)
            {
                counterChannel1 -= COUNTER_LIMIT;
            }
            noiseCntChannel1 += (uint)(frequencyChannel1 * cycles);
            if (noiseCntChannel1 >= NOISE_LIMIT)
            {
                noiseCntChannel1 -= NOISE_LIMIT;
                // The shift register moves left one bit and its new low bit is bit 22 XOR bit 17
                // of the old value. It steps once per NOISE_LIMIT of accumulated frequency ×
                // cycles, eight times as often as the phase accumulator wraps (0x1000000 /
                // 0x200000).
                noiseLFSRChannel1 = (noiseLFSRChannel1 << 1) | ((((noiseLFSRChannel1 >> 0x16) & 1) ^ ((noiseLFSRChannel1 >> 0x11) & 1)));
            }

            counterChannel2 += (uint)(frequencyChannel2 * cycles);
            if (counterChannel2 >= COUNTER_LIMIT)
            {
                counterChannel2 -= COUNTER_LIMIT;
            }
            noiseCntChannel2 += (uint)(frequencyChannel2 * cycles);
            if (noiseCntChannel2 >= NOISE_LIMIT)
            {
                noiseCntChannel2 -= NOISE_LIMIT;
                noiseLFSRChannel2 = (noiseLFSRChannel2 << 1) | ((((noiseLFSRChannel2 >> 0x16) & 1) ^ ((noiseLFSRChannel2 >> 0x11) & 1)));
            }

            counterChannel3 += (uint)(frequencyChannel3 * cycles);
            if (counterChannel3 >= COUNTER_LIMIT)
            {
                counterChannel3 -= COUNTER_LIMIT;
            }
            noiseCntChannel3 += (uint)(frequencyChannel3 * cycles);
            if (noiseCntChannel3 >= NOISE_LIMIT)
            {
                noiseCntChannel3 -= NOISE_LIMIT;
                noiseLFSRChannel3 = (noiseLFSRChannel3 << 1) | ((((noiseLFSRChannel3 >> 0x16) & 1) ^ ((noiseLFSRChannel3 >> 0x11) & 1)));
            }

            // Envelope timing is shared by all voices: every 64 cycles each voice's counter gets
            // one tick, whatever its phase.
            envelopeCycle += cycles;
            if (envelopeCycle >= 64)
            {
                envelopeCycle -= 64;
                envelopeCounter1++;
                switch (envelopePhase1)
                {
                    case ATTACK:
                        // Attack ends after ATTACK_LENGTH[i] × 16 ticks; until then level =
                        // counter × 16 / (entry × 16), rising from 0 and staying below 16. E.g.
                        // entry 8 is 128 ticks, and tick 64 gives 64 × 16 / 128 = 8.
                        if (envelopeCounter1 >= ATTACK_LENGTH[attackLength1] * 16)
                            StartPhase(1, DECAY);
                        else
                            envelopeVolume1 = (byte)((envelopeCounter1 * 0x10) / (ATTACK_LENGTH[attackLength1] * 16));
                        break;

                    case DECAY:
                        // Decay falls from 15 toward sustainVolume1: level = 15 − counter × (15 −
                        // sustain) / (entry × 16). E.g. entry 6 is 96 ticks, and with sustain 9 at
                        // tick 48 the level is 15 − 48 × 6 / 96 = 12. SUSTAIN then holds until the
                        // gate drops.
                        if (envelopeCounter1 >= DECAY_LENGTH[decayLength1] * 16)
                            StartPhase(1, SUSTAIN);
                        else
                            envelopeVolume1 = (byte)(15 - (((int)envelopeCounter1) * (CHANNEL_3_FREQUENCY_HI - sustainVolume1))
                            / (DECAY_LENGTH[decayLength1] * 16));
                        break;

                    case RELEASE:
                        // Release falls from sustainVolume1 to 0: level = sustain − counter ×
                        // sustain / (entry × 16), after which RELEASED fixes 0. With sustain 0 the
                        // level stays 0 for the whole release time.
                        if (envelopeCounter1 >= RELEASE_LENGTH[releaseLength1] * 16)
                            StartPhase(1, RELEASED);
                        else
                            envelopeVolume1 = (byte)(sustainVolume1 - (envelopeCounter1 * sustainVolume1)
                            / (RELEASE_LENGTH[releaseLength1] * 16));
                        break;

                    // 'RELEASED' phase: volume == 0, nothing to do
                }

                envelopeCounter2++;
                switch (envelopePhase2)
                {
                    case ATTACK:
                        if (envelopeCounter2 >= ATTACK_LENGTH[attackLength2] * 16)
                            StartPhase(2, DECAY);
                        else
                            envelopeVolume2 = (byte)((envelopeCounter2 * 0x10) / (ATTACK_LENGTH[attackLength2] * 16));
                        break;

                    case DECAY:
                        if (envelopeCounter2 >= DECAY_LENGTH[decayLength2] * 16)
                            StartPhase(2, SUSTAIN);
                        else
                            envelopeVolume2 = (byte)(15 - (((int)envelopeCounter2) * (CHANNEL_3_FREQUENCY_HI - sustainVolume2))
                            / (DECAY_LENGTH[decayLength2] * 16));
                        break;

                    case RELEASE:
                        if (envelopeCounter2 >= RELEASE_LENGTH[releaseLength2] * 16)
                            StartPhase(2, RELEASED);
                        else
                            envelopeVolume2 = (byte)(sustainVolume2 - (envelopeCounter2 * sustainVolume2)
                            / (RELEASE_LENGTH[releaseLength2] * 16));
                        break;

                    // 'RELEASED' phase: volume == 0, nothing to do
                }

                envelopeCounter3++;
                switch (envelopePhase3)
                {
                    case ATTACK:
                        if (envelopeCounter3 >= ATTACK_LENGTH[attackLength3] * 16)
                            StartPhase(3, DECAY);
                        else
                            envelopeVolume3 = (byte)((envelopeCounter3 * 0x10) / (ATTACK_LENGTH[attackLength3] * 16));
                        break;

                    case DECAY:
                        if (envelopeCounter3 >= DECAY_LENGTH[decayLength3] * 16)
                            StartPhase(3, SUSTAIN);
                        else
                            envelopeVolume3 = (byte)(15 - (((int)envelopeCounter3) * (CHANNEL_3_FREQUENCY_HI - sustainVolume3))
                            / (DECAY_LENGTH[decayLength3] * 16));
                        break;

                    case RELEASE:
                        if (envelopeCounter3 >= RELEASE_LENGTH[releaseLength3] * 16)
                            StartPhase(3, RELEASED);
                        else
                            envelopeVolume3 = (byte)(sustainVolume3 - (envelopeCounter3 * sustainVolume3)
                            / (RELEASE_LENGTH[releaseLength3] * 16));
                        break;

                    // 'RELEASED' phase: volume == 0, nothing to do
                }
            }

            // Shifting by 16, the value of CHANNEL_3_PULSE_WIDTH_LO, keeps the top eight bits of
            // the 24-bit accumulator as the waveform position 0..255, e.g. 0x804000 gives 0x80.
            uint currentCounterChannel1 = counterChannel1 >> CHANNEL_3_PULSE_WIDTH_LO;
            uint currentCounterChannel2 = counterChannel2 >> CHANNEL_3_PULSE_WIDTH_LO;
            uint currentCounterChannel3 = counterChannel3 >> CHANNEL_3_PULSE_WIDTH_LO;

            int tempVolume = 0;
            // The upper nibble of the control byte selects the waveform, and only the single
            // values 0x10, 0x20, 0x40 and 0x80 produce one. Zero selects none, and the voice then
            // outputs a level set by master volume alone, without the envelope.
            if ((controlChannel1 & 0xF0) == 0x00)
            {
                tempVolume = volume;
            }
            else if ((controlChannel1 & 0xF0) == 0x10) // triangle
            {
                // Triangle: the rising half (position below 0x80) gives position >> 3 and the
                // falling half (0xFF − position) >> 3, each 0..15. E.g. 0x40 gives 8 and 0xC0
                // gives 0x3F >> 3 = 7.
                tempVolume = (int)((((currentCounterChannel1 & 0xFF) < 0x80) ? (currentCounterChannel1 >> 3) : ((0xFF - (currentCounterChannel1)) >> 3)));
            }
            else if ((controlChannel1 & 0xF0) == 0x20) // saw
            {
                // Saw: the top four bits of the position, 0..15; e.g. 0xA7 gives 10.
                tempVolume = ((int)(currentCounterChannel1) & 0xFF) >> 4;
            }
            else if ((controlChannel1 & 0xF0) == 0x40) // pulse
            {
                // Pulse: level 15 once the position reaches the top eight bits of the 12-bit
                // width, else 0. Width 0x800 gives threshold 0x80, so the level is 0 for positions
                // below 128 and 15 from there on.
                tempVolume = (((currentCounterChannel1 & 0xFF) >= (pulseWidthChannel1 >> 4)) ? CHANNEL_3_FREQUENCY_HI : 0);

            }
            else if ((controlChannel1 & 0xF0) == 0x80) // noise
            {
                // Noise: four fixed bits of the shift register, bits 22, 20, 16 and 13, form a
                // 0..15 level.
                tempVolume = (BitLogic.IsSet(0x00400000, noiseLFSRChannel1) ? 8 : 0)
                        | (BitLogic.IsSet(0x00100000, noiseLFSRChannel1) ? 4 : 0)
                        | (BitLogic.IsSet(0x00010000, noiseLFSRChannel1) ? 2 : 0)
                        | (BitLogic.IsSet(0x00002000, noiseLFSRChannel1) ? 1 : 0);
            }
            else
            {
                // Any other nibble, with two or more waveform bits, leaves the level at 0 and
                // prints one message for the whole object.
                if (!warningDisplayed)
                {
                    Console.WriteLine("Anded waveforms not supported");
                    warningDisplayed = true;
                }
            }
            // Final level = waveform × volume × envelope, at most 15 × 15 × 15 = MAX_VOLUME. With
            // no waveform selected the envelope is replaced by 8, so volume 15 gives 15 × 15 × 8 =
            // 1800, about 0.53 of full scale.
            tempVolume *= volume;
            if ((controlChannel1 & 0xF0) == 0x00)
                tempVolume *= 8;
            else
                tempVolume *= envelopeVolume1;

            // An event is posted only when the integer level changes, stamped with the device's
            // current time and scaled into 0..1.
            if (volumeChannel1 != tempVolume)
            {
                volumeChannel1 = tempVolume;
                sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volumeChannel1 / MAX_VOLUME);
            }



            // Voice 2 repeats voice 1's computation with its own fields and posts to channel
            // firstChannel + 1.
            tempVolume = 0;
            if ((controlChannel2 & 0xF0) == 0x00)
            {
                tempVolume = volume;
            }
            else if ((controlChannel2 & 0xF0) == 0x10) // triangle
            {
                tempVolume = (int)((((currentCounterChannel2 & 0xFF) < 0x80) ? (currentCounterChannel2 >> 3) : ((0xFF - (currentCounterChannel2)) >> 3)));
            }
            else if ((controlChannel2 & 0xF0) == 0x20) // saw
            {
                tempVolume = ((int)(currentCounterChannel2) & 0xFF) >> 4;
            }
            else if ((controlChannel2 & 0xF0) == 0x40) // pulse
            {
                tempVolume = (((currentCounterChannel2 & 0xFF) >= (pulseWidthChannel2 >> 4)) ? CHANNEL_3_FREQUENCY_HI : 0);

            }
            else if ((controlChannel2 & 0xF0) == 0x80) // noise
            {
                tempVolume = (BitLogic.IsSet(0x00400000, noiseLFSRChannel2) ? 8 : 0)
                        | (BitLogic.IsSet(0x00100000, noiseLFSRChannel2) ? 4 : 0)
                        | (BitLogic.IsSet(0x00010000, noiseLFSRChannel2) ? 2 : 0)
                        | (BitLogic.IsSet(0x00002000, noiseLFSRChannel2) ? 1 : 0);
            }
            else
            {
                if (!warningDisplayed)
                {
                    Console.WriteLine("Anded waveforms not supported");
                    warningDisplayed = true;
                }
            }
            tempVolume *= volume;
            if ((controlChannel2 & 0xF0) == 0x00)
                tempVolume *= 8;
            else
                tempVolume *= envelopeVolume2;

            if (volumeChannel2 != tempVolume)
            {
                volumeChannel2 = tempVolume;
                sound.AddEvent(1 + firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volumeChannel2 / MAX_VOLUME);
            }



            // Voice 3 repeats the computation and also sets waveChannel3, the 0..255 form read
            // through CHANNEL_3_WAVE. The triangle byte doubles the position: 0x40 gives 0x80 and
            // 0xC0 gives 0x3F × 2 = 0x7E.
            tempVolume = 0;
            if ((controlChannel3 & 0xF0) == 0x00)
            {
                tempVolume = volume;
            }
            else if ((controlChannel3 & 0xF0) == 0x10) // triangle
            {
                tempVolume = (int)((((currentCounterChannel3 & 0xFF) < 0x80) ? (currentCounterChannel3 >> 3) : ((0xFF - (currentCounterChannel3)) >> 3)));
                waveChannel3 = (byte)(((currentCounterChannel3 & 0xFF) < 0x80) ? (currentCounterChannel3 * 2) : ((0xFF - (currentCounterChannel3)) * 2));
            }
            else if ((controlChannel3 & 0xF0) == 0x20) // saw
            {
                tempVolume = ((int)(currentCounterChannel3) & 0xFF) >> 4;
                // Saw reads back as the position itself; pulse reads back as 0xFF or 0x00 by the
                // same threshold as the level.
                waveChannel3 = (byte)(((int)(currentCounterChannel3) & 0xFF));
            }
            else if ((controlChannel3 & 0xF0) == 0x40) // pulse
            {
                tempVolume = (((currentCounterChannel3 & 0xFF) >= (pulseWidthChannel3 >> 4)) ? CHANNEL_3_FREQUENCY_HI : 0);
                waveChannel3 = (byte)(((currentCounterChannel3 & 0xFF) >= (pulseWidthChannel3 >> 4)) ? 0xFF : 0x00);

            }
            else if ((controlChannel3 & 0xF0) == 0x80) // noise
            {
                tempVolume = (BitLogic.IsSet(0x00400000, noiseLFSRChannel3) ? 8 : 0)
                        | (BitLogic.IsSet(0x00100000, noiseLFSRChannel3) ? 4 : 0)
                        | (BitLogic.IsSet(0x00010000, noiseLFSRChannel3) ? 2 : 0)
                        | (BitLogic.IsSet(0x00002000, noiseLFSRChannel3) ? 1 : 0);
                // Noise reads back as eight shift register bits packed into one byte, with the
                // four used for the level in the high nibble.
                waveChannel3 = (byte)((BitLogic.IsSet(0x00400000, noiseLFSRChannel3) ? 0x80 : 0x00)
                        | (BitLogic.IsSet(0x00100000, noiseLFSRChannel3) ? 0x40 : 0x00)
                        | (BitLogic.IsSet(0x00010000, noiseLFSRChannel3) ? 0x20 : 0x00)
                        | (BitLogic.IsSet(0x00002000, noiseLFSRChannel3) ? 0x10 : 0x00)
                        | (BitLogic.IsSet(0x00000800, noiseLFSRChannel3) ? 0x08 : 0x00)
                        | (BitLogic.IsSet(0x00000080, noiseLFSRChannel3) ? 0x04 : 0x00)
                        | (BitLogic.IsSet(0x00000010, noiseLFSRChannel3) ? 0x02 : 0x00)
                        | (BitLogic.IsSet(0x00000004, noiseLFSRChannel3) ? 0x01 : 0x00));
            }
            else
            {
                // For other nibbles waveChannel3 keeps its previous value.
                if (!warningDisplayed)
                {
                    Console.WriteLine("Anded waveforms not supported");
                    warningDisplayed = true;
                }
            }
            // Muting through enabledChannel3 is applied after waveChannel3 is computed, so that
            // register still follows voice 3 while its output is 0.
            if (enabledChannel3)
            {
                tempVolume *= volume;
                if ((controlChannel3 & 0xF0) == 0x00)
                    tempVolume *= 8;
                else
                    tempVolume *= envelopeVolume3;
            }
            else
            {
                tempVolume = 0;
            }
            if (volumeChannel3 != tempVolume)
            {
                volumeChannel3 = tempVolume;
                sound.AddEvent(2 + firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, volumeChannel3 / MAX_VOLUME);
            }
        }

        /// <summary>
        /// Writes state in a fixed order and with fixed types that SetSnapshot must read back
        /// exactly; a new field has to go in the same place in both methods. firstChannel,
        /// warningDisplayed and the length tables are not saved.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(paddle0Pos);
            snapshot.Write(paddle1Pos);
            snapshot.Write(paddle2Pos);
            snapshot.Write(paddle3Pos);
            snapshot.Write(enabledChannel3);
            snapshot.Write(frequencyChannel1);
            snapshot.Write(frequencyChannel2);
            snapshot.Write(frequencyChannel3);
            snapshot.Write(pulseWidthChannel1);
            snapshot.Write(pulseWidthChannel2);
            snapshot.Write(pulseWidthChannel3);
            snapshot.Write(controlChannel1);
            snapshot.Write(controlChannel2);
            snapshot.Write(controlChannel3);
            snapshot.Write(volume);
            snapshot.Write(attackLength1);
            snapshot.Write(attackLength2);
            snapshot.Write(attackLength3);
            snapshot.Write(decayLength1);
            snapshot.Write(decayLength2);
            snapshot.Write(decayLength3);
            snapshot.Write(releaseLength1);
            snapshot.Write(releaseLength2);
            snapshot.Write(releaseLength3);
            snapshot.Write(sustainVolume1);
            snapshot.Write(sustainVolume2);
            snapshot.Write(sustainVolume3);
            snapshot.Write(counterChannel1);
            snapshot.Write(counterChannel2);
            snapshot.Write(counterChannel3);
            snapshot.Write(waveChannel3);
            snapshot.Write(volumeChannel1);
            snapshot.Write(volumeChannel2);
            snapshot.Write(volumeChannel3);
            snapshot.Write(noiseCntChannel1);
            snapshot.Write(noiseCntChannel2);
            snapshot.Write(noiseCntChannel3);
            snapshot.Write(noiseLFSRChannel1);
            snapshot.Write(noiseLFSRChannel2);
            snapshot.Write(noiseLFSRChannel3);
            snapshot.Write(envelopeCycle);
            snapshot.Write(envelopePhase1);
            snapshot.Write(envelopePhase2);
            snapshot.Write(envelopePhase3);
            snapshot.Write(envelopeCounter1);
            snapshot.Write(envelopeCounter2);
            snapshot.Write(envelopeCounter3);
            snapshot.Write(envelopeVolume1);
            snapshot.Write(envelopeVolume2);
            snapshot.Write(envelopeVolume3);
            snapshot.Write(gateBit1);
            snapshot.Write(gateBit2);
            snapshot.Write(gateBit3);
            return true;
        }

        /// <summary>
        /// Restores fields only and posts no sound events, so sound keeps its last volumes until
        /// Run computes a level that differs from the restored volumeChannel values.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            paddle0Pos = snapshot.ReadInt();
            paddle1Pos = snapshot.ReadInt();
            paddle2Pos = snapshot.ReadInt();
            paddle3Pos = snapshot.ReadInt();
            enabledChannel3 = snapshot.ReadBoolean();
            frequencyChannel1 = snapshot.ReadUShort();
            frequencyChannel2 = snapshot.ReadUShort();
            frequencyChannel3 = snapshot.ReadUShort();
            pulseWidthChannel1 = snapshot.ReadUShort();
            pulseWidthChannel2 = snapshot.ReadUShort();
            pulseWidthChannel3 = snapshot.ReadUShort();
            controlChannel1 = snapshot.ReadByte();
            controlChannel2 = snapshot.ReadByte();
            controlChannel3 = snapshot.ReadByte();
            volume = snapshot.ReadByte();
            attackLength1 = snapshot.ReadByte();
            attackLength2 = snapshot.ReadByte();
            attackLength3 = snapshot.ReadByte();
            decayLength1 = snapshot.ReadByte();
            decayLength2 = snapshot.ReadByte();
            decayLength3 = snapshot.ReadByte();
            releaseLength1 = snapshot.ReadByte();
            releaseLength2 = snapshot.ReadByte();
            releaseLength3 = snapshot.ReadByte();
            sustainVolume1 = snapshot.ReadByte();
            sustainVolume2 = snapshot.ReadByte();
            sustainVolume3 = snapshot.ReadByte();
            counterChannel1 = snapshot.ReadUInt();
            counterChannel2 = snapshot.ReadUInt();
            counterChannel3 = snapshot.ReadUInt();
            waveChannel3 = snapshot.ReadByte();
            volumeChannel1 = snapshot.ReadInt();
            volumeChannel2 = snapshot.ReadInt();
            volumeChannel3 = snapshot.ReadInt();
            noiseCntChannel1 = snapshot.ReadUInt();
            noiseCntChannel2 = snapshot.ReadUInt();
            noiseCntChannel3 = snapshot.ReadUInt();
            noiseLFSRChannel1 = snapshot.ReadUInt();
            noiseLFSRChannel2 = snapshot.ReadUInt();
            noiseLFSRChannel3 = snapshot.ReadUInt();
            envelopeCycle = snapshot.ReadInt();
            envelopePhase1 = snapshot.ReadInt();
            envelopePhase2 = snapshot.ReadInt();
            envelopePhase3 = snapshot.ReadInt();
            envelopeCounter1 = snapshot.ReadUInt();
            envelopeCounter2 = snapshot.ReadUInt();
            envelopeCounter3 = snapshot.ReadUInt();
            envelopeVolume1 = snapshot.ReadByte();
            envelopeVolume2 = snapshot.ReadByte();
            envelopeVolume3 = snapshot.ReadByte();
            gateBit1 = snapshot.ReadBoolean();
            gateBit2 = snapshot.ReadBoolean();
            gateBit3 = snapshot.ReadBoolean();
            return true;
        }

        public bool GetStatus(List<DataValue> dataBlock, SID checkState)
        {
            return true;
        }

        /// <summary>
        /// Annotates each program line whose instruction holds an address after " $" inside this
        /// chip's window by appending the register name to its comment. Offsets are folded to five
        /// bits as in the memory hooks, and 0x1D to 0x1F get the SID-UNUSED_REGISTER label.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];

                uint memoryHex = (uint)Pantheon.Utils.Text.FindHex(programLine.Instruction, " $");

                // Lines whose address falls outside the window are left unchanged.
                if ((memoryHex >= memoryLocation) && (memoryHex < memoryLocation + memoryAmount))
                {
                    // The label is appended, so running this twice over the same lines adds it
                    // twice.
                    switch ((memoryHex - memoryLocation) & 0x1F)
                    {
                        case CHANNEL_1_FREQUENCY_LO:
                            programLine.Comment += "; SID-CHANNEL_1_FREQUENCY_LO";
                            break;
                        case CHANNEL_1_FREQUENCY_HI:
                            programLine.Comment += "; SID-CHANNEL_1_FREQUENCY_HI";
                            break;
                        case CHANNEL_1_PULSE_WIDTH_LO:
                            programLine.Comment += "; SID-CHANNEL_1_PULSE_WIDTH_LO";
                            break;
                        case CHANNEL_1_PULSE_WIDTH_HI:
                            programLine.Comment += "; SID-CHANNEL_1_PULSE_WIDTH_HI";
                            break;
                        case CHANNEL_1_CONTROL:
                            programLine.Comment += "; SID-CHANNEL_1_CONTROL";
                            break;
                        case CHANNEL_1_ATTACK_DECAY:
                            programLine.Comment += "; SID-CHANNEL_1_ATTACK_DECAY";
                            break;
                        case CHANNEL_1_SUST_RELEASE:
                            programLine.Comment += "; SID-CHANNEL_1_SUST_RELEASE";
                            break;
                        case CHANNEL_2_FREQUENCY_LO:
                            programLine.Comment += "; SID-CHANNEL_2_FREQUENCY_LO";
                            break;
                        case CHANNEL_2_FREQUENCY_HI:
                            programLine.Comment += "; SID-CHANNEL_2_FREQUENCY_HI";
                            break;
                        case CHANNEL_2_PULSE_WIDTH_LO:
                            programLine.Comment += "; SID-CHANNEL_2_PULSE_WIDTH_LO";
                            break;
                        case CHANNEL_2_PULSE_WIDTH_HI:
                            programLine.Comment += "; SID-CHANNEL_2_PULSE_WIDTH_HI";
                            break;
                        case CHANNEL_2_CONTROL:
                            programLine.Comment += "; SID-CHANNEL_2_CONTROL";
                            break;
                        case CHANNEL_2_ATTACK_DECAY:
                            programLine.Comment += "; SID-CHANNEL_2_ATTACK_DECAY";
                            break;
                        case CHANNEL_2_SUST_RELEASE:
                            programLine.Comment += "; SID-CHANNEL_2_SUST_RELEASE";
                            break;
                        case CHANNEL_3_FREQUENCY_LO:
                            programLine.Comment += "; SID-CHANNEL_3_FREQUENCY_LO";
                            break;
                        case CHANNEL_3_FREQUENCY_HI:
                            programLine.Comment += "; SID-CHANNEL_3_FREQUENCY_HI";
                            break;
                        case CHANNEL_3_PULSE_WIDTH_LO:
                            programLine.Comment += "; SID-CHANNEL_3_PULSE_WIDTH_LO";
                            break;
                        case CHANNEL_3_PULSE_WIDTH_HI:
                            programLine.Comment += "; SID-CHANNEL_3_PULSE_WIDTH_HI";
                            break;
                        case CHANNEL_3_CONTROL:
                            programLine.Comment += "; SID-CHANNEL_3_CONTROL";
                            break;
                        case CHANNEL_3_ATTACK_DECAY:
                            programLine.Comment += "; SID-CHANNEL_3_ATTACK_DECAY";
                            break;
                        case CHANNEL_3_SUST_RELEASE:
                            programLine.Comment += "; SID-CHANNEL_3_SUST_RELEASE";
                            break;
                        case FILTER_CUT_OFF_LO:
                            programLine.Comment += "; SID-FILTER_CUT_OFF_LO";
                            break;
                        case FILTER_CUT_OFF_HI:
                            programLine.Comment += "; SID-FILTER_CUT_OFF_HI";
                            break;
                        case FILTER_CONTROL:
                            programLine.Comment += "; SID-FILTER_CONTROL";
                            break;
                        case VOLUME_FILTER_MODES:
                            programLine.Comment += "; SID-VOLUME_FILTER_MODES";
                            break;
                        case PADDLE_X:
                            programLine.Comment += "; SID-PADDLE_X";
                            break;
                        case PADDLE_Y:
                            programLine.Comment += "; SID-PADDLE_Y";
                            break;
                        case CHANNEL_3_WAVE:
                            programLine.Comment += "; SID-CHANNEL_3_WAVE";
                            break;
                        case CHANNEL_3_ADSR:
                            programLine.Comment += "; SID-CHANNEL_3_ADSR";
                            break;
                        default:
                            programLine.Comment += "; SID-UNUSED_REGISTER";
                            break;
                    }
                }
            }
        }
    }
}
