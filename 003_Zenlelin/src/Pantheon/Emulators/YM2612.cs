using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Emulates the YM2612 (OPN2), the FM sound chip of the Mega Drive: six channels of four
    /// operators joined by one of eight algorithms, with feedback on operator 1, detune and
    /// multiple, total level, key scaling, attack/decay/sustain/release envelopes, the LFO's
    /// amplitude and pitch modulation, channel 3's special mode with a frequency per operator,
    /// the DAC that replaces channel 6, timers A and B and stereo pan. Registers 0x21-0xB6 of part
    /// I (port 0) hold the global settings and channels 1-3, those of part II (port 1) channels
    /// 4-6. The chip makes one sample every 144 clocks; Run averages them down to the sound
    /// object's rate and queues each channel's result as a volume event on the six channels the
    /// chip adds to the sound object (the SSG-EG register 0x90 is kept but shapes nothing).
    /// </summary>
    public class YM2612
    {
        const int CHANNELS = 6;
        const int OPERATORS = 24;
        const int CLOCKS_PER_SAMPLE = 144;

        const int EG_ATTACK = 0;
        const int EG_DECAY = 1;
        const int EG_SUSTAIN = 2;
        const int EG_RELEASE = 3;

        /// <summary>
        /// The envelope counts attenuation in 0.09375 dB steps with 16 fraction bits; step 1023
        /// (96 dB) silences the operator.
        /// </summary>
        const int ENV_STEP = 1 << 16;
        const int ENV_MAX = 1023 << 16;

        /// <summary>
        /// A channel at full level and panned to both sides fills half of its output's range.
        /// </summary>
        const float CHANNEL_LEVEL = 0.5f;

        /// <summary>
        /// The register slots of operators 1-4 within a block of four (0x30, 0x38, 0x34, 0x3C for
        /// channel 1), and the other way round.
        /// </summary>
        static readonly int[] OPERATOR_SLOT = new int[] { 0, 2, 1, 3 };

        /// <summary>
        /// LFO frequencies in Hz, and the AM depths (in 0.09375 dB steps: 0, 1.4, 5.9, 11.8 dB)
        /// and PM depths (in cents) by AMS and PMS.
        /// </summary>
        static readonly double[] LFO_FREQUENCY = new double[] { 3.98, 5.56, 6.02, 6.37, 6.88, 9.63, 48.1, 72.2 };
        static readonly int[] AM_DEPTH = new int[] { 0, 15, 63, 126 };
        static readonly double[] PM_DEPTH = new double[] { 0, 3.4, 6.7, 10, 14, 20, 40, 80 };

        /// <summary>
        /// One sine cycle in 1024 steps.
        /// </summary>
        static readonly float[] SINE = new float[1024];
        /// <summary>
        /// Amplitude by attenuation in 0.09375 dB steps.
        /// </summary>
        static readonly float[] LEVEL = new float[1024];
        /// <summary>
        /// Share of the remaining attenuation (in 1/2^24) that the attack removes per sample, by
        /// rate; 62 and 63 are instant.
        /// </summary>
        static readonly int[] ATTACK = new int[64];

        Device device;
        Sound sound;
        int clock;
        int firstChannel;

        /// <summary>
        /// The two parts' register files, part II at 0x100. 0xA4-0xA6 and 0xAC-0xAE hold the
        /// latched high frequency bits until 0xA0-0xA2 or 0xA8-0xAA are written.
        /// </summary>
        byte[] registers = new byte[0x200];
        byte[] address = new byte[2];

        /// <summary>
        /// F-number (11 bits) and block per channel, then channel 3's special-mode operators 1-3.
        /// </summary>
        int[] fNumber = new int[CHANNELS + 3];
        int[] block = new int[CHANNELS + 3];

        /// <summary>
        /// Per operator, channel n's operators 1-4 at 4n to 4n + 3. Phases run over one cycle in
        /// 2^20.
        /// </summary>
        int[] phase = new int[OPERATORS];
        int[] envelope = new int[OPERATORS];
        int[] envelopePhase = new int[OPERATORS];
        bool[] keyOn = new bool[OPERATORS];
        /// <summary>
        /// The last two outputs of each channel's operator 1, averaged for feedback.
        /// </summary>
        float[] feedback1 = new float[CHANNELS];
        float[] feedback2 = new float[CHANNELS];

        uint lfoCounter;
        int timerA;
        int timerB;
        int timerBDivider;
        /// <summary>
        /// Bit 0 timer A has overflowed, bit 1 timer B.
        /// </summary>
        byte status;
        /// <summary>
        /// Channel 3's operators keyed by the CSM mode for one sample.
        /// </summary>
        bool csmKeyed;

        int cycleCounter;
        int outputCounter;
        int sampleCount;
        float[] outputSum = new float[CHANNELS];
        float[] lastOutput = new float[CHANNELS];

        static YM2612()
        {
            for (int i = 0; i < 1024; i++)
            {
                SINE[i] = (float)Math.Sin(2 * Math.PI * (i + 0.5) / 1024);
                LEVEL[i] = (float)Math.Pow(10, -i * 0.09375 / 20);
            }
            // The envelope moves every third sample by an average of (4 + rate % 4) << rate / 4
            // units of 2^-14 steps; the attack takes that share of the attenuation left, /16.
            for (int rate = 1; rate < 62; rate++)
                ATTACK[rate] = (int)(((long)(4 + (rate & 3)) << (rate >> 2)) * 1024 / 48);
            ATTACK[62] = ATTACK[63] = 1 << 24;
        }

        /// <summary>
        /// The clock is the chip's input clock (the 68000's); the samples, timers and LFO follow
        /// from clock / 144.
        /// </summary>
        public YM2612(Device device, int clock, Sound sound)
        {
            this.device = device;
            this.clock = clock;
            this.sound = sound;
            firstChannel = sound.AddChannels(CHANNELS);
            Reset();
        }

        private double SampleRate
        {
            get { return (double)clock / CLOCKS_PER_SAMPLE; }
        }

        /// <summary>
        /// The initial clear: registers zero, timers stopped with their flags clear, every
        /// operator silent and keyed off.
        /// </summary>
        public void Reset()
        {
            Array.Clear(registers, 0, registers.Length);
            Array.Clear(address, 0, address.Length);
            Array.Clear(fNumber, 0, fNumber.Length);
            Array.Clear(block, 0, block.Length);
            Quiet();
            Array.Clear(phase, 0, OPERATORS);
            lfoCounter = 0;
            timerA = 0;
            timerB = 0;
            timerBDivider = 0;
            status = 0;
        }

        /// <summary>
        /// Silences the chip at once: every operator keyed off at full attenuation.
        /// </summary>
        public void Quiet()
        {
            for (int op = 0; op < OPERATORS; op++)
            {
                envelope[op] = ENV_MAX;
                envelopePhase[op] = EG_RELEASE;
                keyOn[op] = false;
            }
            csmKeyed = false;
            Array.Clear(feedback1, 0, CHANNELS);
            Array.Clear(feedback2, 0, CHANNELS);
        }

        public void WriteAddress(bool part2, byte val)
        {
            address[part2 ? 1 : 0] = val;
        }

        /// <summary>
        /// Writes the register selected on the same port. Part I only: 0x22 LFO (bit 3 on, bits
        /// 2-0 frequency), 0x24/0x25 timer A (ten bits, high eight first), 0x26 timer B, 0x27
        /// channel 3 mode (bits 7-6: normal, special, CSM) and the timer controls (bits 5-4 reset
        /// the B/A flags, 3-2 let B/A set them, 1-0 run B/A), 0x28 key on (bits 7-4 operators 4-1,
        /// bits 2-0 the channel: 0-2, 4-6), 0x2A DAC data, 0x2B DAC on (bit 7). Both parts, per
        /// operator: 0x30 detune/multiple, 0x40 total level, 0x50 key scale/attack rate, 0x60
        /// AM/first decay rate, 0x70 second decay rate, 0x80 sustain level/release rate, 0x90
        /// SSG-EG; per channel: 0xA4 and 0xA0 block and F-number, 0xAC and 0xA8 channel 3's
        /// operator frequencies, 0xB0 feedback/algorithm, 0xB4 left/right, AMS and PMS.
        /// </summary>
        public void WriteData(bool part2, byte val)
        {
            int part = part2 ? 1 : 0;
            int reg = address[part];
            if (part == 1 && reg < 0x30)
                return;
            int previous = registers[part * 0x100 + reg];
            registers[part * 0x100 + reg] = val;
            if (reg >= 0xA0 && reg <= 0xA2)
            {
                int ch = part * 3 + reg - 0xA0;
                fNumber[ch] = (registers[part * 0x100 + reg + 4] & 7) << 8 | val;
                block[ch] = (registers[part * 0x100 + reg + 4] >> 3) & 7;
            }
            else if (part == 0 && reg >= 0xA8 && reg <= 0xAA)
            {
                // 0xA9 holds operator 1, 0xAA operator 2 and 0xA8 operator 3.
                int op = reg == 0xA8 ? 2 : reg - 0xA9;
                fNumber[CHANNELS + op] = (registers[reg + 4] & 7) << 8 | val;
                block[CHANNELS + op] = (registers[reg + 4] >> 3) & 7;
            }
            else if (part == 0 && reg == 0x27)
            {
                // A timer restarts from its register when its run bit is set.
                if ((val & 0x01) != 0 && (previous & 0x01) == 0)
                    timerA = TimerA;
                if ((val & 0x02) != 0 && (previous & 0x02) == 0)
                {
                    timerB = registers[0x26];
                    timerBDivider = 0;
                }
                status &= (byte)~((val >> 4) & 3);
            }
            else if (part == 0 && reg == 0x28)
            {
                int ch = val & 3;
                if (ch == 3)
                    return;
                ch += (val & 4) != 0 ? 3 : 0;
                for (int n = 0; n < 4; n++)
                    Key(ch * 4 + n, (val & (0x10 << n)) != 0);
            }
        }

        /// <summary>
        /// The status: bit 0 timer A has overflowed, bit 1 timer B. The chip takes each write at
        /// once here, so the busy bit (7) stays clear.
        /// </summary>
        public byte Read()
        {
            return status;
        }

        private int TimerA
        {
            get { return registers[0x24] << 2 | (registers[0x25] & 3); }
        }

        /// <summary>
        /// A key going on restarts the operator's phase and attack; going off starts its release.
        /// </summary>
        private void Key(int op, bool on)
        {
            if (on && !keyOn[op])
            {
                phase[op] = 0;
                envelopePhase[op] = EG_ATTACK;
                if (Rate(op, OperatorRegister(op, 0x50) & 0x1F) >= 62)
                    envelope[op] = 0;
            }
            else if (!on && keyOn[op])
                envelopePhase[op] = EG_RELEASE;
            keyOn[op] = on;
        }

        /// <summary>
        /// Runs the chip for the given input clocks, queuing each channel's averaged output
        /// whenever the sound object's sample period has passed.
        /// </summary>
        public void Run(int cycles)
        {
            cycleCounter += cycles;
            while (cycleCounter >= CLOCKS_PER_SAMPLE)
            {
                cycleCounter -= CLOCKS_PER_SAMPLE;
                Timers();
                Step();
                sampleCount++;
                outputCounter += CLOCKS_PER_SAMPLE * sound.sampleRate;
                if (outputCounter >= clock)
                {
                    outputCounter -= clock;
                    for (int ch = 0; ch < CHANNELS; ch++)
                    {
                        lastOutput[ch] = outputSum[ch] / sampleCount;
                        sound.AddEvent(firstChannel + ch, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, lastOutput[ch]);
                        outputSum[ch] = 0;
                    }
                    sampleCount = 0;
                }
            }
        }

        /// <summary>
        /// Timer A counts samples from its value to 1024, timer B sixteen-sample steps from its
        /// value to 256. An overflow reloads the timer and, when its flag is let, raises the flag;
        /// timer A's overflow also keys channel 3's operators in CSM mode.
        /// </summary>
        private void Timers()
        {
            int control = registers[0x27];
            if ((control & 0x01) != 0 && ++timerA >= 1024)
            {
                timerA = TimerA;
                if ((control & 0x04) != 0)
                    status |= 0x01;
                if ((control & 0xC0) == 0x80)
                {
                    for (int op = 8; op < 12; op++)
                        Key(op, true);
                    csmKeyed = true;
                }
            }
            if ((control & 0x02) != 0 && ++timerBDivider >= 16)
            {
                timerBDivider = 0;
                if (++timerB >= 256)
                {
                    timerB = registers[0x26];
                    if ((control & 0x08) != 0)
                        status |= 0x02;
                }
            }
        }

        private int OperatorRegister(int op, int reg)
        {
            int ch = op >> 2;
            return registers[(ch / 3) * 0x100 + reg + OPERATOR_SLOT[op & 3] * 4 + ch % 3];
        }

        private int ChannelRegister(int ch, int reg)
        {
            return registers[(ch / 3) * 0x100 + reg + ch % 3];
        }

        /// <summary>
        /// The frequency entry of an operator: its channel's, or in channel 3's special and CSM
        /// modes operators 1-3 their own.
        /// </summary>
        private int FrequencyIndex(int op)
        {
            int ch = op >> 2;
            if (ch == 2 && (op & 3) < 3 && (registers[0x27] & 0xC0) != 0)
                return CHANNELS + (op & 3);
            return ch;
        }

        /// <summary>
        /// The key code: block and the top of the F-number (N4 is bit 11, N3 is bit 11 with any
        /// of bits 10-8, or bits 10-8 all set without bit 11).
        /// </summary>
        private int KeyCode(int op)
        {
            int f = FrequencyIndex(op);
            int fn = fNumber[f];
            int n4 = (fn >> 10) & 1;
            int n3 = n4 != 0 ? ((fn & 0x380) != 0 ? 1 : 0) : ((fn & 0x380) == 0x380 ? 1 : 0);
            return block[f] << 2 | n4 << 1 | n3;
        }

        /// <summary>
        /// The rate of a 5-bit rate value: 2 * R plus the key code shifted by 3 - RS; R = 0 stops
        /// the envelope.
        /// </summary>
        private int Rate(int op, int r)
        {
            if (r == 0)
                return 0;
            return Math.Min(63, r * 2 + (KeyCode(op) >> (3 - (OperatorRegister(op, 0x50) >> 6))));
        }

        /// <summary>
        /// Decay and release add attenuation linearly: 1023 steps take 2^25 samples at rate 1,
        /// twice as fast every four rates.
        /// </summary>
        private static int Decay(int rate)
        {
            return rate == 0 ? 0 : (int)(((long)(4 + (rate & 3)) << (rate >> 2)) * 4 / 3);
        }

        /// <summary>
        /// Advances the operator's phase (detuned, multiplied, with the channel's vibrato) and its
        /// envelope: the attack to 0, the first decay to the sustain level (3 dB steps, 15 is 93
        /// dB), the second decay while the key is on, the release after.
        /// </summary>
        private void Advance(int op, double vibrato)
        {
            int f = FrequencyIndex(op);
            int dtml = OperatorRegister(op, 0x30);
            long step = (long)fNumber[f] << block[f] >> 1;
            if (vibrato != 1)
                step = (long)(step * vibrato);
            // Detune moves the step by up to about 1/64 of the top octave's, growing with the key
            // code; values 5-7 lower it.
            int detune = dtml >> 4 & 3;
            if (detune != 0)
            {
                int amount = (int)Math.Round(detune * Math.Pow(2, KeyCode(op) / 4.0) * 8 / Math.Pow(2, 31 / 4.0));
                step += (dtml & 0x40) != 0 ? -amount : amount;
            }
            int multiple = dtml & 15;
            step = multiple == 0 ? step >> 1 : step * multiple;
            phase[op] = (int)((phase[op] + step) & 0xFFFFF);

            switch (envelopePhase[op])
            {
                case EG_ATTACK:
                    envelope[op] -= (int)((long)(envelope[op] + ENV_STEP) * ATTACK[Rate(op, OperatorRegister(op, 0x50) & 0x1F)] >> 24);
                    if (envelope[op] <= 0)
                    {
                        envelope[op] = 0;
                        envelopePhase[op] = EG_DECAY;
                    }
                    break;
                case EG_DECAY:
                    envelope[op] += Decay(Rate(op, OperatorRegister(op, 0x60) & 0x1F));
                    int level = OperatorRegister(op, 0x80) >> 4;
                    int sustain = (level == 15 ? 31 : level) << 21;
                    if (envelope[op] >= sustain)
                    {
                        envelope[op] = sustain;
                        envelopePhase[op] = EG_SUSTAIN;
                    }
                    break;
                case EG_SUSTAIN:
                    envelope[op] += Decay(Rate(op, OperatorRegister(op, 0x70) & 0x1F));
                    break;
                case EG_RELEASE:
                    envelope[op] += Decay(Rate(op, (OperatorRegister(op, 0x80) & 15) * 2 + 1));
                    break;
            }
            if (envelope[op] > ENV_MAX)
                envelope[op] = ENV_MAX;
        }

        /// <summary>
        /// The operator's output for a phase modulation (1 moves it by 4 pi): its sine times the
        /// amplitude of envelope, total level (0.75 dB steps) and, with its AM bit, tremolo. An
        /// envelope at its end is silent.
        /// </summary>
        private float Operator(int op, float modulation, int tremolo)
        {
            if (envelope[op] >= ENV_MAX)
                return 0;
            int attenuation = (envelope[op] >> 16) + (OperatorRegister(op, 0x40) & 0x7F) * 8;
            if ((OperatorRegister(op, 0x60) & 0x80) != 0)
                attenuation += tremolo;
            if (attenuation >= LEVEL.Length)
                return 0;
            return SINE[((phase[op] >> 10) + (int)(modulation * 2048)) & 1023] * LEVEL[attenuation];
        }

        /// <summary>
        /// A channel's four operators joined by its algorithm: 0 1-2-3-4 in series; 1 1 and 2
        /// into 3, then 4; 2 1 and 2-3 into 4; 3 1-2 and 3 into 4; 4 1-2 beside 3-4; 5 1 into
        /// each of 2, 3 and 4; 6 1-2 beside 3 and 4; 7 all four side by side. Operator 1 feeds
        /// back the average of its last two outputs times pi/16 to 4 pi (FB 1-7).
        /// </summary>
        private float Voice(int ch, int tremolo)
        {
            int op = ch * 4;
            int fbAlgorithm = ChannelRegister(ch, 0xB0);
            int feedback = fbAlgorithm >> 3 & 7;
            float m1 = Operator(op, feedback == 0 ? 0 : (feedback1[ch] + feedback2[ch]) / 128 * (1 << (feedback - 1)), tremolo);
            feedback2[ch] = feedback1[ch];
            feedback1[ch] = m1;
            float output;
            switch (fbAlgorithm & 7)
            {
                case 0: output = Operator(op + 3, Operator(op + 2, Operator(op + 1, m1, tremolo), tremolo), tremolo); break;
                case 1: output = Operator(op + 3, Operator(op + 2, m1 + Operator(op + 1, 0, tremolo), tremolo), tremolo); break;
                case 2: output = Operator(op + 3, m1 + Operator(op + 2, Operator(op + 1, 0, tremolo), tremolo), tremolo); break;
                case 3: output = Operator(op + 3, Operator(op + 1, m1, tremolo) + Operator(op + 2, 0, tremolo), tremolo); break;
                case 4: output = Operator(op + 1, m1, tremolo) + Operator(op + 3, Operator(op + 2, 0, tremolo), tremolo); break;
                case 5: output = Operator(op + 1, m1, tremolo) + Operator(op + 2, m1, tremolo) + Operator(op + 3, m1, tremolo); break;
                case 6: output = Operator(op + 1, m1, tremolo) + Operator(op + 2, 0, tremolo) + Operator(op + 3, 0, tremolo); break;
                default: output = m1 + Operator(op + 1, 0, tremolo) + Operator(op + 2, 0, tremolo) + Operator(op + 3, 0, tremolo); break;
            }
            return Math.Clamp(output, -1f, 1f);
        }

        /// <summary>
        /// One chip sample. The LFO, when on, is a triangle that lowers the AM operators by up to
        /// the channel's AMS depth and bends the pitch by up to its PMS depth. With the DAC on,
        /// channel 6 plays the DAC byte (0x80 is silence). Each channel reaches the output at full
        /// level on both sides, half on one, and not at all without L and R.
        /// </summary>
        private void Step()
        {
            bool lfoOn = (registers[0x22] & 0x08) != 0;
            float lfo = 0;
            if (lfoOn)
            {
                lfoCounter += (uint)(LFO_FREQUENCY[registers[0x22] & 7] * 4294967296.0 / SampleRate);
                // A triangle from -1 to 1 and back.
                lfo = (lfoCounter < 0x80000000 ? lfoCounter : ~lfoCounter) / 1073741824f - 1;
            }
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                int panAms = ChannelRegister(ch, 0xB4);
                double vibrato = lfoOn ? Math.Pow(2, PM_DEPTH[panAms & 7] * lfo / 1200) : 1;
                for (int op = ch * 4; op < ch * 4 + 4; op++)
                    Advance(op, vibrato);
                int tremolo = lfoOn ? (int)(AM_DEPTH[panAms >> 4 & 3] * (lfo + 1) / 2) : 0;
                float output = (ch == 5 && (registers[0x2B] & 0x80) != 0) ? (registers[0x2A] - 128) / 128f : Voice(ch, tremolo);
                int sides = (panAms >> 7 & 1) + (panAms >> 6 & 1);
                outputSum[ch] += output * sides / 2 * CHANNEL_LEVEL;
            }
            if (csmKeyed)
            {
                csmKeyed = false;
                for (int op = 8; op < 12; op++)
                    Key(op, false);
            }
        }

        ////////////////////////
        // Debugger

        /// <summary>
        /// The global registers: LFO, timers and their flags, channel 3's mode and the DAC.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, YM2612 checkState)
        {
            int row = 0;
            Status(dataBlock, ref row, "LFO", (registers[0x22] & 0x08) != 0 ? LFO_FREQUENCY[registers[0x22] & 7].ToString(CultureInfo.InvariantCulture) + " Hz" : "Off",
                checkState != null && checkState.registers[0x22] != registers[0x22]);
            Status(dataBlock, ref row, "Timer A", TimerA.ToString("X3") + ((registers[0x27] & 0x01) != 0 ? " on" : " off"),
                checkState != null && (checkState.TimerA != TimerA || ((checkState.registers[0x27] ^ registers[0x27]) & 0x01) != 0));
            Status(dataBlock, ref row, "Timer A count", timerA.ToString("X3"), checkState != null && checkState.timerA != timerA);
            Status(dataBlock, ref row, "Timer B", registers[0x26].ToString("X2") + ((registers[0x27] & 0x02) != 0 ? " on" : " off"),
                checkState != null && (checkState.registers[0x26] != registers[0x26] || ((checkState.registers[0x27] ^ registers[0x27]) & 0x02) != 0));
            Status(dataBlock, ref row, "Timer B count", timerB.ToString("X2"), checkState != null && checkState.timerB != timerB);
            Status(dataBlock, ref row, "Status", "A:" + ((status & 1) != 0 ? "1" : "0") + " B:" + ((status & 2) != 0 ? "1" : "0"),
                checkState != null && checkState.status != status);
            Status(dataBlock, ref row, "Channel 3 mode", new[] { "Normal", "Special", "CSM", "Special" }[registers[0x27] >> 6],
                checkState != null && (checkState.registers[0x27] >> 6) != (registers[0x27] >> 6));
            Status(dataBlock, ref row, "DAC", (registers[0x2B] & 0x80) != 0 ? registers[0x2A].ToString("X2") : "Off",
                checkState != null && (checkState.registers[0x2A] != registers[0x2A] || checkState.registers[0x2B] != registers[0x2B]));
            Status(dataBlock, ref row, "Address", address[0].ToString("X2") + " / " + address[1].ToString("X2"),
                checkState != null && (checkState.address[0] != address[0] || checkState.address[1] != address[1]));
            return true;
        }

        /// <summary>
        /// Seven rows per channel: its frequency, algorithm and feedback, pan with AMS and PMS, the
        /// operators' keys and their attenuations, two to a row.
        /// </summary>
        public bool GetChannelStatus(List<DataValue> dataBlock, YM2612 checkState)
        {
            int row = 0;
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                YM2612 check = checkState;
                int op = ch * 4;
                int panAms = ChannelRegister(ch, 0xB4);
                Status(dataBlock, ref row, "Channel " + (ch + 1), null, false);
                Status(dataBlock, ref row, "Block/F-number", block[ch] + "/" + fNumber[ch].ToString("X3"),
                    check != null && (check.block[ch] != block[ch] || check.fNumber[ch] != fNumber[ch]));
                Status(dataBlock, ref row, "Algorithm/Feedback", (ChannelRegister(ch, 0xB0) & 7) + "/" + (ChannelRegister(ch, 0xB0) >> 3 & 7),
                    check != null && check.ChannelRegister(ch, 0xB0) != ChannelRegister(ch, 0xB0));
                Status(dataBlock, ref row, "Pan/AMS/PMS", ((panAms & 0x80) != 0 ? "L" : "-") + ((panAms & 0x40) != 0 ? "R" : "-") + "/" + (panAms >> 4 & 3) + "/" + (panAms & 7),
                    check != null && check.ChannelRegister(ch, 0xB4) != panAms);
                string keys = "";
                bool keysChanged = false;
                for (int n = 0; n < 4; n++)
                {
                    keys += keyOn[op + n] ? (n + 1).ToString() : "-";
                    keysChanged |= check != null && check.keyOn[op + n] != keyOn[op + n];
                }
                Status(dataBlock, ref row, "Keys", keys, keysChanged);
                for (int n = 0; n < 4; n += 2)
                    Status(dataBlock, ref row, "Envelopes " + (n + 1) + "/" + (n + 2), (envelope[op + n] >> 16).ToString("X3") + " " + (envelope[op + n + 1] >> 16).ToString("X3"),
                        check != null && ((check.envelope[op + n] ^ envelope[op + n]) >> 16 != 0 || (check.envelope[op + n + 1] ^ envelope[op + n + 1]) >> 16 != 0));
            }
            return true;
        }

        /// <summary>
        /// Fills the next row, adding rows to a pane that another chip's status left shorter.
        /// </summary>
        private static void Status(List<DataValue> dataBlock, ref int row, string data, string value, bool changed)
        {
            while (dataBlock.Count <= row)
                dataBlock.Add(new DataValue());
            dataBlock[row].Data = data;
            dataBlock[row].Value = value;
            dataBlock[row].Status = changed;
            row++;
        }

        /// <summary>
        /// The status overlay's lines: each channel's algorithm and pitch, then its level as a bar.
        /// </summary>
        public string GetStatus()
        {
            string result = "TEXT:";
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                double hz = fNumber[ch] * Math.Pow(2, block[ch] - 1) * SampleRate / (1 << 20);
                result += "FM" + (ch + 1) + " A" + (ChannelRegister(ch, 0xB0) & 7) + " " + ((int)hz) + "Hz\t";
            }
            result += "\nBAR:";
            for (int ch = 0; ch < CHANNELS; ch++)
                result += Math.Abs(lastOutput[ch]).ToString(CultureInfo.InvariantCulture) + "\t";
            return result;
        }

        ////////////////////////
        // Snapshot

        /// <summary>
        /// Field order here must match SetSnapshot exactly.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(registers);
            snapshot.Write(address);
            for (int i = 0; i < fNumber.Length; i++)
            {
                snapshot.Write(fNumber[i]);
                snapshot.Write(block[i]);
            }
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
                snapshot.Write(outputSum[ch]);
            }
            snapshot.Write(lfoCounter);
            snapshot.Write(timerA);
            snapshot.Write(timerB);
            snapshot.Write(timerBDivider);
            snapshot.Write(status);
            snapshot.Write(csmKeyed);
            snapshot.Write(cycleCounter);
            snapshot.Write(outputCounter);
            snapshot.Write(sampleCount);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            snapshot.ReadBytes(registers);
            snapshot.ReadBytes(address);
            for (int i = 0; i < fNumber.Length; i++)
            {
                fNumber[i] = snapshot.ReadInt();
                block[i] = snapshot.ReadInt();
            }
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
                outputSum[ch] = snapshot.ReadFloat();
            }
            lfoCounter = snapshot.ReadUInt();
            timerA = snapshot.ReadInt();
            timerB = snapshot.ReadInt();
            timerBDivider = snapshot.ReadInt();
            status = snapshot.ReadByte();
            csmKeyed = snapshot.ReadBoolean();
            cycleCounter = snapshot.ReadInt();
            outputCounter = snapshot.ReadInt();
            sampleCount = snapshot.ReadInt();
            return true;
        }
    }
}
