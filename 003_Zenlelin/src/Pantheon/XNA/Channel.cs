/*
 * Generates an endless 8-bit mono unsigned waveform for one emulated sound channel, played through
 * an NAudio output. Read advances a channel clock by one sample period per byte. After each byte
 * it applies queued volume, frequency, pattern and phase-reset events whose time has been reached.
 * Samples swing around the midpoint 128. The clock trails the device clock, and the last byte is
 * held while sound is paused or locked.
 */
using System;
using NAudio.Wave;
using Pantheon.Emulators;

namespace Pantheon.XNA
{
    internal class Channel : WaveStream
    {
        /// <summary>
        /// Overwritten in the constructor when the emulated device reports a non-zero rate; 22050
        /// is the fallback.
        /// </summary>
        public int SAMPLE_RATE = 22050;
        public int BIT_RATE = 8;
        /// <summary>
        /// Milliseconds advanced per output byte, e.g. 1000 / 22050 ≈ 0.0454 ms.
        /// </summary>
        public double SAMPLE_PERIOD_MS;

        private Sound sound;
        private SoundChannel deviceSoundChannel;

        private float volume;
        private float frequency;
        /// <summary>
        /// Stepped through by the integer part of frequencyPosition; true gives the positive swing,
        /// false the negative.
        /// </summary>
        private bool[] pattern = new bool[] { true };

        private long position;
        private double frequencyPosition;
        private double frequencyStep;
        /// <summary>
        /// Last byte written, repeated whenever Read produces no new samples so the output stays
        /// level; 128 is the zero level for unsigned 8-bit audio.
        /// </summary>
        private byte currVal = 128;
        /// <summary>
        /// Channel clock in device milliseconds; events timed at or before it have been applied.
        /// </summary>
        public double time;

        public Channel(Sound sound, SoundChannel deviceSoundChannel)
        {
            this.sound = sound;
            this.deviceSoundChannel = deviceSoundChannel;
            if (sound.device.sound.sampleRate != 0)
            {
                SAMPLE_RATE = sound.device.sound.sampleRate;
            }
            SAMPLE_PERIOD_MS = 1000.0 / SAMPLE_RATE;
        }

        /// <summary>
        /// Rebinds to a new event source and zeroes the oscillator and clock; currVal is kept, so
        /// held output continues at the last level.
        /// </summary>
        public void Reset(SoundChannel deviceSoundChannel)
        {
            this.deviceSoundChannel = deviceSoundChannel;
            volume = 0;
            frequency = 0;
            pattern = new bool[] { true };
            position = 0;
            frequencyPosition = 0;
            frequencyStep = 0;
            time = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (sound.paused || sound.device.sound.locked)
            {
                for (int i = 0; i < count; i++)
                {
                    buffer[i] = currVal;
                }
                return count;
            }
            double currentTimeMS = sound.device.GetCurrentTimeMS();
            // Resynchronises when the channel clock has drifted more than 200 ms either way from
            // the device clock.
            if (Math.Abs(currentTimeMS - time) > 200)
            {
                time = currentTimeMS;
            }
            // Renders only while the channel clock is at least 50 ms behind the device clock;
            // otherwise it holds the last level and leaves time unchanged, keeping a 50 ms lag.
            if (currentTimeMS - time < 50)
            {
                for (int i = 0; i < count; i++)
                {
                    buffer[i] = currVal;
                }
                return count;
            }
            deviceSoundChannel.playedTime = time;
            // Master level from settings scaled by the device maximum; this local shadows the
            // event-driven field this.volume, and the two multiply.
            float volume = Settings.Audio_GetVolume() * sound.maxVolume;
            for (int i = 0; i < count; i++)
            {
                // Example: channel volume 100 and master 0.5 give 178 on a true pattern step and
                // 78 on a false one; results outside 0..255 are clamped below.
                int tempVal = (int)(this.volume * ((pattern[((int)frequencyPosition) % pattern.Length]) ? volume : -volume)) + 128;
                if (tempVal < 0)
                {
                    tempVal = 0;
                }
                else if (tempVal > 255)
                {
                    tempVal = 255;
                }
                currVal = (byte)tempVal;
                buffer[i] = currVal;

                position++;
                // Phase advances by frequency / SAMPLE_RATE per sample, e.g. 441 at 22050 gives
                // 0.02, so each pattern entry lasts 50 samples.
                frequencyPosition += frequencyStep;
                time += SAMPLE_PERIOD_MS;
                // Applies, in queue order, every pending event due at or before the new clock
                // value; the first later event ends the loop and waits for a following sample.
                while (deviceSoundChannel.HasNextEvent())
                {
                    if (deviceSoundChannel.GetNextEventTime() > time)
                    {
                        break;
                    }
                    SoundEvent soundEvent = deviceSoundChannel.GetNextEvent();
                    switch (soundEvent.target)
                    {
                        case SoundEvent.Target.VOLUME: this.volume = (float)soundEvent.value; break;
                        case SoundEvent.Target.FREQUENCY:
                            this.frequency = (float)soundEvent.value;
                            frequencyStep = (double)this.frequency / SAMPLE_RATE;
                            break;
                        case SoundEvent.Target.PATTERN: pattern = (bool[])soundEvent.value; break;
                        case SoundEvent.Target.RESET:
                            // Restarts the pattern from its first entry without touching frequency
                            // or volume.
                            this.frequencyPosition = 0;
                            break;
                    }
                }
            }
            return count;
        }

        public override WaveFormat WaveFormat => new WaveFormat(SAMPLE_RATE, BIT_RATE, 1);
        /// <summary>
        /// Reported as endless so the player keeps pulling data.
        /// </summary>
        public override long Length => long.MaxValue;
        public override long Position { get => position; set => position = value; }
    }
}
