using System;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Emulates the YM2413 (OPLL), the FM sound chip of MSX-MUSIC: nine channels of two operators,
    /// a modulator that phase-modulates a carrier, or six channels and five rhythm sounds. Each
    /// channel plays one of the 15 built-in instruments or the user instrument of registers
    /// 0x00-0x07. The chip makes one sample every 72 clocks; Run averages them down to the sound
    /// object's rate and queues each result as a volume event. The machine adds the chip's two
    /// channels right after constructing it: the melody output first, then the rhythm output.
    /// </summary>
    public class YM2413
    {
        const int CHANNELS = 9;
        const int OPERATORS = 18;
        const int CLOCKS_PER_SAMPLE = 72;

        const int EG_ATTACK = 0;
        const int EG_DECAY = 1;
        const int EG_SUSTAIN = 2;
        const int EG_RELEASE = 3;

        /// <summary>
        /// The envelope counts attenuation in 0.375 dB steps with 16 fraction bits. Step 127
        /// (about 48 dB) is the end of the range and silences the operator.
        /// </summary>
        const int ENV_STEP = 1 << 16;
        const int ENV_MAX = 127 << 16;

        /// <summary>
        /// A channel at full level fills a quarter of an output's range; a louder sum is clamped.
        /// </summary>
        const float CHANNEL_LEVEL = 0.25f;

        /// <summary>
        /// The instrument ROM, eight bytes each in the layout of the user registers 0x00-0x07:
        /// 1 violin, 2 guitar, 3 piano, 4 flute, 5 clarinet, 6 oboe, 7 trumpet, 8 organ, 9 horn,
        /// 10 synthesizer, 11 harpsichord, 12 vibraphone, 13 synthesizer bass, 14 acoustic bass,
        /// 15 electric guitar, then the rhythm sounds: bass drum (channel 6), hi-hat and snare
        /// drum (channel 7's modulator and carrier), tom-tom and top cymbal (channel 8's).
        /// </summary>
        static readonly byte[] INSTRUMENTS = new byte[]
        {
            0x71, 0x61, 0x1E, 0x17, 0xD0, 0x78, 0x00, 0x17,
            0x13, 0x41, 0x1A, 0x0D, 0xD8, 0xF7, 0x23, 0x13,
            0x13, 0x01, 0x99, 0x00, 0xF2, 0xC4, 0x21, 0x23,
            0x11, 0x61, 0x0E, 0x07, 0x8D, 0x64, 0x70, 0x27,
            0x32, 0x21, 0x1E, 0x06, 0xE1, 0x76, 0x01, 0x28,
            0x31, 0x22, 0x16, 0x05, 0xE0, 0x71, 0x00, 0x18,
            0x21, 0x61, 0x1D, 0x07, 0x82, 0x81, 0x11, 0x07,
            0x33, 0x21, 0x2D, 0x13, 0xB0, 0x70, 0x00, 0x07,
            0x61, 0x61, 0x1B, 0x06, 0x64, 0x65, 0x10, 0x17,
            0x41, 0x61, 0x0B, 0x18, 0x85, 0xF0, 0x81, 0x07,
            0x33, 0x01, 0x83, 0x11, 0xEA, 0xEF, 0x10, 0x04,
            0x17, 0xC1, 0x24, 0x07, 0xF8, 0xF8, 0x22, 0x12,
            0x61, 0x50, 0x0C, 0x05, 0xD2, 0xF5, 0x40, 0x42,
            0x01, 0x01, 0x55, 0x03, 0xE9, 0x90, 0x03, 0x02,
            0x41, 0x41, 0x89, 0x03, 0xF1, 0xE4, 0xC0, 0x13,
            0x01, 0x01, 0x18, 0x0F, 0xDF, 0xF8, 0x6A, 0x6D,
            0x01, 0x01, 0x00, 0x00, 0xC8, 0xD8, 0xA7, 0x68,
            0x05, 0x01, 0x00, 0x00, 0xF8, 0xAA, 0x59, 0x55
        };

        /// <summary>
        /// MULTI times two: 0 stands for 1/2, and 11, 13 and 15 repeat 10, 12 and 15.
        /// </summary>
        static readonly int[] MULTIPLY2 = new int[] { 1, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 20, 24, 24, 30, 30 };

        /// <summary>
        /// The 0x0E bit that keys each rhythm operator, from channel 6's modulator on: bass drum
        /// (both operators), hi-hat, snare drum, tom-tom, top cymbal.
        /// </summary>
        static readonly int[] RHYTHM_KEY = new int[] { 0x10, 0x10, 0x01, 0x08, 0x04, 0x02 };

        /// <summary>
        /// One sine cycle in 1024 steps.
        /// </summary>
        static readonly float[] SINE = new float[1024];
        /// <summary>
        /// Amplitude by attenuation in 0.1875 dB units: 2 per envelope step, 4 per total level
        /// step (0.75 dB), 16 per volume step (3 dB). Larger sums are silent.
        /// </summary>
        static readonly float[] LEVEL = new float[1024];
        /// <summary>
        /// Share of the remaining attenuation (in 1/2^24) that the attack removes per sample, by
        /// rate. The attack is exponential and takes 86016 samples (1730 ms at 49.7 kHz) at rate 4,
        /// twice as fast every four rates; 60-63 are instant.
        /// </summary>
        static readonly int[] ATTACK = new int[64];
        /// <summary>
        /// Key scale attenuation at 3 dB per octave, by block * 16 + the top four F-number bits.
        /// </summary>
        static readonly int[] KEY_SCALE = new int[128];

        Device device;
        Sound sound;
        int clock;
        int firstChannel;

        byte address;
        byte[] registers = new byte[0x40];

        /// <summary>
        /// Per operator, channel n's modulator at 2n and carrier at 2n + 1. Phases run over one
        /// cycle in 2^19.
        /// </summary>
        int[] phase = new int[OPERATORS];
        int[] envelope = new int[OPERATORS];
        int[] envelopePhase = new int[OPERATORS];
        bool[] keyOn = new bool[OPERATORS];
        /// <summary>
        /// The last two modulator outputs per channel, averaged for feedback.
        /// </summary>
        float[] feedback1 = new float[CHANNELS];
        float[] feedback2 = new float[CHANNELS];

        uint vibratoCounter;
        uint tremoloCounter;
        uint vibratoStep;
        uint tremoloStep;
        int noise;

        int cycleCounter;
        int outputCounter;
        int sampleCount;
        float melodySum;
        float rhythmSum;

        static YM2413()
        {
            for (int i = 0; i < 1024; i++)
            {
                SINE[i] = (float)Math.Sin(2 * Math.PI * (i + 0.5) / 1024);
                LEVEL[i] = (float)Math.Pow(10, -i * 0.1875 / 20);
            }
            for (int rate = 4; rate < 60; rate++)
            {
                double samples = 86016.0 * 4 / ((4 + (rate & 3)) << ((rate >> 2) - 1));
                ATTACK[rate] = (int)((1 - Math.Exp(-Math.Log(128) / samples)) * (1 << 24));
            }
            for (int rate = 60; rate < 64; rate++)
                ATTACK[rate] = 1 << 24;
            // The attenuation rises with the logarithm of the pitch, from nothing in the lowest
            // octaves to 21 dB at the top.
            for (int block = 0; block < 8; block++)
                for (int top = 1; top < 16; top++)
                    KEY_SCALE[block * 16 + top] = Math.Max(0, (int)Math.Round((3 * block + 3 * Math.Log2(top) - 12) / 0.1875));
        }

        /// <summary>
        /// The clock is the chip's input clock; the LFOs (vibrato 6.4 Hz, tremolo 3.7 Hz) and the
        /// pitch follow from its sample rate, clock / 72.
        /// </summary>
        public YM2413(Device device, int clock, Sound sound)
        {
            this.device = device;
            this.clock = clock;
            this.sound = sound;
            firstChannel = sound.channel.Count;
            double sampleRate = (double)clock / CLOCKS_PER_SAMPLE;
            vibratoStep = (uint)(6.4 * 4294967296.0 / sampleRate);
            tremoloStep = (uint)(3.7 * 4294967296.0 / sampleRate);
            Reset();
        }

        /// <summary>
        /// The initial clear: registers zero, every operator silent and keyed off.
        /// </summary>
        public void Reset()
        {
            address = 0;
            Array.Clear(registers, 0, registers.Length);
            for (int op = 0; op < OPERATORS; op++)
            {
                phase[op] = 0;
                envelope[op] = ENV_MAX;
                envelopePhase[op] = EG_RELEASE;
                keyOn[op] = false;
            }
            Array.Clear(feedback1, 0, CHANNELS);
            Array.Clear(feedback2, 0, CHANNELS);
            vibratoCounter = 0;
            tremoloCounter = 0;
            noise = 1;
        }

        public void Select(byte val)
        {
            address = val;
        }

        /// <summary>
        /// Writes the selected register. The map: 0x00-0x07 the user instrument (per operator AM,
        /// vibrato, sustained envelope, key scale rate and MULTI; key scale levels, modulator
        /// total level, rectified waves and feedback; attack/decay, sustain level/release), 0x0E
        /// rhythm mode (bit 5) and the rhythm keys (bits 4-0: bass drum, snare drum, tom-tom, top
        /// cymbal, hi-hat), 0x0F test, 0x10-0x18 the F-number's low eight bits, 0x20-0x28 sustain
        /// (bit 5), key (bit 4), block (bits 3-1) and the F-number's ninth bit, 0x30-0x38 the
        /// instrument (bits 7-4) and volume (bits 3-0). In rhythm mode 0x36-0x38 hold the rhythm
        /// volumes instead: bass drum; hi-hat and snare drum; tom-tom and top cymbal. Other
        /// addresses hold no register.
        /// </summary>
        public void Write(byte val)
        {
            if (address >= 0x39 || (address >= 0x08 && address < 0x0E) || (address >= 0x10 && (address & 0x0F) > 8))
                return;
            registers[address] = val;
            if (address == 0x0E || (address >= 0x20 && address <= 0x28))
                UpdateKeys();
        }

        /// <summary>
        /// Runs the chip for the given input clocks, queuing an averaged output sample whenever the
        /// sound object's sample period has passed.
        /// </summary>
        public void Run(int cycles)
        {
            cycleCounter += cycles;
            while (cycleCounter >= CLOCKS_PER_SAMPLE)
            {
                cycleCounter -= CLOCKS_PER_SAMPLE;
                Step();
                sampleCount++;
                outputCounter += CLOCKS_PER_SAMPLE * sound.sampleRate;
                if (outputCounter >= clock)
                {
                    outputCounter -= clock;
                    sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, Mix(melodySum / sampleCount));
                    sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, Mix(rhythmSum / sampleCount));
                    melodySum = 0;
                    rhythmSum = 0;
                    sampleCount = 0;
                }
            }
        }

        private static float Mix(float sum)
        {
            return Math.Clamp(sum * CHANNEL_LEVEL, -1f, 1f);
        }

        private bool RhythmMode
        {
            get { return (registers[0x0E] & 0x20) != 0; }
        }

        /// <summary>
        /// Byte i of the channel's instrument; in rhythm mode channels 6-8 play the rhythm sounds.
        /// </summary>
        private int Patch(int ch, int i)
        {
            int instrument = (RhythmMode && ch >= 6) ? 10 + ch : registers[0x30 + ch] >> 4;
            return instrument == 0 ? registers[i] : INSTRUMENTS[(instrument - 1) * 8 + i];
        }

        private int FNumber(int ch)
        {
            return registers[0x10 + ch] | (registers[0x20 + ch] & 1) << 8;
        }

        private int Block(int ch)
        {
            return (registers[0x20 + ch] >> 1) & 7;
        }

        /// <summary>
        /// A key going on restarts the operator's phase and attack; going off starts its release.
        /// In rhythm mode the 0x0E bits key the rhythm operators as well as their channels' keys.
        /// </summary>
        private void UpdateKeys()
        {
            for (int op = 0; op < OPERATORS; op++)
            {
                bool on = (registers[0x20 + (op >> 1)] & 0x10) != 0;
                if (RhythmMode && op >= 12)
                    on |= (registers[0x0E] & RHYTHM_KEY[op - 12]) != 0;
                if (on && !keyOn[op])
                {
                    phase[op] = 0;
                    envelopePhase[op] = EG_ATTACK;
                }
                else if (!on && keyOn[op])
                {
                    envelopePhase[op] = EG_RELEASE;
                }
                keyOn[op] = on;
            }
        }

        /// <summary>
        /// The rate of a 4-bit AR/DR/RR value: 4 * R plus the key scale (block and F-number bit 8,
        /// in full with KSR, else its top two bits); R = 0 stops the envelope.
        /// </summary>
        private int Rate(int ch, int r, int patch)
        {
            if (r == 0)
                return 0;
            int keyScale = Block(ch) << 1 | FNumber(ch) >> 8;
            if ((patch & 0x10) == 0)
                keyScale >>= 2;
            return Math.Min(63, r * 4 + keyScale);
        }

        /// <summary>
        /// Decay and release add attenuation linearly: 127 steps take 2^20 samples (21 s) at
        /// rate 4, twice as fast every four rates.
        /// </summary>
        private static int Decay(int rate)
        {
            return rate == 0 ? 0 : (4 + (rate & 3)) << (rate >> 2);
        }

        /// <summary>
        /// Advances the operator's phase (with vibrato, 14 cents) and its envelope. After the
        /// decay reaches the sustain level, a sustained tone holds it while the key is on and a
        /// percussive one decays on at RR. After key-off, the release runs at RR for a sustained
        /// tone and 7 for a percussive one, or at 5 with the channel's sustain bit.
        /// </summary>
        private void Advance(int op, int vibrato)
        {
            int ch = op >> 1;
            int car = op & 1;
            int patch = Patch(ch, car);

            long step = FNumber(ch) << Block(ch);
            if ((patch & 0x40) != 0)
                step += step * vibrato * 532 >> 24;
            phase[op] = (int)((phase[op] + (step * MULTIPLY2[patch & 15] >> 1)) & 0x7FFFF);

            switch (envelopePhase[op])
            {
                case EG_ATTACK:
                    envelope[op] -= (int)((long)(envelope[op] + ENV_STEP) * ATTACK[Rate(ch, Patch(ch, 4 + car) >> 4, patch)] >> 24);
                    if (envelope[op] <= 0)
                    {
                        envelope[op] = 0;
                        envelopePhase[op] = EG_DECAY;
                    }
                    break;
                case EG_DECAY:
                    envelope[op] += Decay(Rate(ch, Patch(ch, 4 + car) & 15, patch));
                    // SL counts 3 dB, eight envelope steps.
                    int sustain = (Patch(ch, 6 + car) >> 4) << 19;
                    if (envelope[op] >= sustain)
                    {
                        envelope[op] = sustain;
                        envelopePhase[op] = EG_SUSTAIN;
                    }
                    break;
                case EG_SUSTAIN:
                    if ((patch & 0x20) == 0)
                        envelope[op] += Decay(Rate(ch, Patch(ch, 6 + car) & 15, patch));
                    break;
                case EG_RELEASE:
                    int release = (registers[0x20 + ch] & 0x20) != 0 ? 5 : (patch & 0x20) != 0 ? Patch(ch, 6 + car) & 15 : 7;
                    envelope[op] += Decay(Rate(ch, release, patch));
                    break;
            }
            if (envelope[op] > ENV_MAX)
                envelope[op] = ENV_MAX;
        }

        /// <summary>
        /// The operator's amplitude: envelope plus the given total level or volume, key scale
        /// level (1.5, 3 or 6 dB per octave) and tremolo when its AM bit is set.
        /// </summary>
        private float Level(int op, int attenuation, int tremolo)
        {
            if (envelope[op] >= ENV_MAX)
                return 0;
            int ch = op >> 1;
            int keyScaleLevel = Patch(ch, 2 + (op & 1)) >> 6;
            if (keyScaleLevel != 0)
                attenuation += KEY_SCALE[Block(ch) * 16 + (FNumber(ch) >> 5)] << (keyScaleLevel - 1) >> 1;
            if ((Patch(ch, op & 1) & 0x80) != 0)
                attenuation += tremolo;
            attenuation += (envelope[op] >> 16) * 2;
            return attenuation < LEVEL.Length ? LEVEL[attenuation] : 0;
        }

        /// <summary>
        /// The sine at the operator's phase moved by offset (in 1/1024 cycles); a rectified wave
        /// keeps only the positive half.
        /// </summary>
        private float Wave(int op, int offset, bool rectified)
        {
            float value = SINE[((phase[op] >> 9) + offset) & 1023];
            return (rectified && value < 0) ? 0 : value;
        }

        /// <summary>
        /// A two-operator voice. Feedback moves the modulator by its last two outputs' average
        /// times pi/16 to 4pi (FB 1-7); the modulator moves the carrier by up to 4pi.
        /// </summary>
        private float Voice(int ch, int tremolo)
        {
            int mod = ch * 2;
            int waves = Patch(ch, 3);
            int feedback = waves & 7;
            int offset = feedback == 0 ? 0 : (int)((feedback1[ch] + feedback2[ch]) * (16 << (feedback - 1)));
            float modulation = Wave(mod, offset, (waves & 0x08) != 0) * Level(mod, (Patch(ch, 2) & 0x3F) * 4, tremolo);
            feedback2[ch] = feedback1[ch];
            feedback1[ch] = modulation;
            return Wave(mod + 1, (int)(modulation * 2048), (waves & 0x10) != 0) * Level(mod + 1, (registers[0x30 + ch] & 15) * 16, tremolo);
        }

        /// <summary>
        /// One chip sample. Melody channels sum into the melody output; in rhythm mode the bass
        /// drum (a voice on channel 6) and the four other rhythm sounds sum into the rhythm
        /// output. Hi-hat and top cymbal ring-modulate the square waves of channel 7's modulator
        /// and channel 8's carrier, the hi-hat and snare drum add noise, the tom-tom is a plain
        /// sine.
        /// </summary>
        private void Step()
        {
            vibratoCounter += vibratoStep;
            tremoloCounter += tremoloStep;
            int lfo = (int)(vibratoCounter >> 22);
            int vibrato = lfo < 512 ? lfo - 256 : 767 - lfo;
            lfo = (int)(tremoloCounter >> 22);
            // 0 to 26 units, 4.8 dB.
            int tremolo = (lfo < 512 ? lfo : 1023 - lfo) * 26 / 511;
            noise = ((noise << 1) | (((noise >> 22) ^ (noise >> 17)) & 1)) & 0x7FFFFF;

            for (int op = 0; op < OPERATORS; op++)
                Advance(op, vibrato);

            bool rhythmMode = RhythmMode;
            for (int ch = 0; ch < (rhythmMode ? 6 : CHANNELS); ch++)
                melodySum += Voice(ch, tremolo);
            if (rhythmMode)
            {
                int metal = ((phase[14] ^ phase[17]) >> 18) & 1;
                int noiseBit = noise & 1;
                rhythmSum += Voice(6, tremolo);
                rhythmSum += Level(14, (registers[0x37] >> 4) * 16, tremolo) * ((metal ^ noiseBit) != 0 ? 1 : -1);
                rhythmSum += Level(15, (registers[0x37] & 15) * 16, tremolo) * 0.5f * (SINE[phase[15] >> 9] + (noiseBit != 0 ? 1 : -1));
                rhythmSum += Level(16, (registers[0x38] >> 4) * 16, tremolo) * SINE[phase[16] >> 9];
                rhythmSum += Level(17, (registers[0x38] & 15) * 16, tremolo) * (metal != 0 ? 1 : -1);
            }
        }

        /// <summary>
        /// Field order here must match SetSnapshot exactly.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(address);
            snapshot.Write(registers);
            for (int op = 0; op < OPERATORS; op++)
            {
                snapshot.Write(phase[op]);
                snapshot.Write(envelope[op]);
                snapshot.Write(envelopePhase[op]);
                snapshot.Write(keyOn[op]);
            }
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                snapshot.Write(feedback1[ch]);
                snapshot.Write(feedback2[ch]);
            }
            snapshot.Write(vibratoCounter);
            snapshot.Write(tremoloCounter);
            snapshot.Write(noise);
            snapshot.Write(cycleCounter);
            snapshot.Write(outputCounter);
            snapshot.Write(sampleCount);
            snapshot.Write(melodySum);
            snapshot.Write(rhythmSum);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            address = snapshot.ReadByte();
            snapshot.ReadBytes(registers);
            for (int op = 0; op < OPERATORS; op++)
            {
                phase[op] = snapshot.ReadInt();
                envelope[op] = snapshot.ReadInt();
                envelopePhase[op] = snapshot.ReadInt();
                keyOn[op] = snapshot.ReadBoolean();
            }
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                feedback1[ch] = snapshot.ReadFloat();
                feedback2[ch] = snapshot.ReadFloat();
            }
            vibratoCounter = snapshot.ReadUInt();
            tremoloCounter = snapshot.ReadUInt();
            noise = snapshot.ReadInt();
            cycleCounter = snapshot.ReadInt();
            outputCounter = snapshot.ReadInt();
            sampleCount = snapshot.ReadInt();
            melodySum = snapshot.ReadFloat();
            rhythmSum = snapshot.ReadFloat();
            return true;
        }
    }
}
