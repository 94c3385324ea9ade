/*
 * Emulates a five-channel wavetable sound generator held in a 256-byte register array. Write
 * decodes register writes into per-channel frequency, volume and enable fields, while Read returns
 * the stored bytes. Run steps each enabled channel once per cycle. When a channel's counter
 * reaches its frequency, the next signed byte of that channel's 32-byte waveform is scaled by
 * volume and sent to the Sound object as a volume event on one of the channels this instance added
 * when constructed. GetSnapshot and SetSnapshot save and restore all channel fields and the array
 * in a fixed order.
 */
using Pantheon.Utils;
using System;

namespace Pantheon.Emulators
{
    public class SCC
    {
        /// <summary>
        /// Number of channels this chip adds to the shared Sound object.
        /// </summary>
        const int CHANNELS = 5;

        public Device device;
        public Sound sound;
        /// <summary>
        /// Only saved and restored here; nothing in this class reads it.
        /// </summary>
        public bool bankActive;

        /// <summary>
        /// Index of this chip's first channel in sound.channel; chip channel n maps to firstChannel
        /// + n.
        /// </summary>
        int firstChannel;
        bool channel0_Enabled;
        bool channel1_Enabled;
        bool channel2_Enabled;
        bool channel3_Enabled;
        bool channel4_Enabled;

        /// <summary>
        /// Cycle counters that count up to the channel frequency, then reset to 0.
        /// </summary>
        int channel0_Counter;
        int channel1_Counter;
        int channel2_Counter;
        int channel3_Counter;
        int channel4_Counter;

        /// <summary>
        /// Position 0..31 in the channel's 32-byte waveform.
        /// </summary>
        int channel0_SampleCounter;
        int channel1_SampleCounter;
        int channel2_SampleCounter;
        int channel3_SampleCounter;
        int channel4_SampleCounter;

        /// <summary>
        /// 12-bit period built from two registers, range 0..4095.
        /// </summary>
        int channel0_Frequency;
        int channel1_Frequency;
        int channel2_Frequency;
        int channel3_Frequency;
        int channel4_Frequency;

        /// <summary>
        /// 4-bit volume 0..15 from the low nibble of the volume register.
        /// </summary>
        int channel0_Volume;
        int channel1_Volume;
        int channel2_Volume;
        int channel3_Volume;
        int channel4_Volume;

        float[] volumeScale = new float[16]
        {
            0.0000f,0.0398f,0.0501f,0.0631f,0.0794f,0.1000f,0.1259f,0.1585f,
            0.2004f,0.2512f,0.3162f,0.3981f,0.5011f,0.6210f,0.7943f,1.0000f
        };
        /// <summary>
        /// Register image: waveforms at 0x00-0x7F, channel registers at 0x80-0x8F mirrored at
        /// 0x90-0x9F, and 0xE0 upward treated as a test area.
        /// </summary>
        byte[] memory = new byte[0x100];

        public SCC(Device device, Sound sound)
        {
            this.device = device;
            this.sound = sound;

            // Create the audio channels.
            firstChannel = sound.channel.Count;
            sound.AddChannels(CHANNELS);
        }

        public byte Read(byte address)
        {
            // Returns the stored byte, mirror copies included, with no side effects.
            return memory[address];
        }

        public void Write(byte address, byte val)
        {
            // Folds the 0x90-0x9F mirror onto 0x80-0x8F, e.g. 0x93 becomes 0x83, so both ranges
            // drive the same channel.
            if (address >= 0x90 && address <= 0x9f) address -= 0x10;

            memory[address] = val;
            // Keeps the mirror copy in step, so a read from either range returns the value written
            // through either range.
            if (address >= 0x80 && address <= 0x8f) memory[address + 0x10] = val;
            switch (address)
            {
                case 0x80: case 0x81:
                    // The low register supplies the bottom 8 bits and the high register's low
                    // nibble the top 4. For example, 0x34 and 0xF2 give 0x234, which is 564.
                    // Writing either byte recomputes the value from both.
                    channel0_Frequency = (((memory[0x81] & 0x0f) << 8) + (memory[0x80]));
                    break;
                case 0x82: case 0x83:
                    channel1_Frequency = (((memory[0x83] & 0x0f) << 8) + (memory[0x82]));
                    break;
                case 0x84: case 0x85:
                    channel2_Frequency = (((memory[0x85] & 0x0f) << 8) + (memory[0x84]));
                    break;
                case 0x86: case 0x87:
                    channel3_Frequency = (((memory[0x87] & 0x0f) << 8) + (memory[0x86]));
                    break;
                case 0x88: case 0x89:
                    channel4_Frequency = (((memory[0x89] & 0x0f) << 8) + (memory[0x88]));
                    break;
                case 0x8a:
                    channel0_Volume = (memory[0x8a] & 0x0f);
                    break;
                case 0x8b:
                    channel1_Volume = (memory[0x8b] & 0x0f);
                    break;
                case 0x8c:
                    channel2_Volume = (memory[0x8c] & 0x0f);
                    break;
                case 0x8d:
                    channel3_Volume = (memory[0x8d] & 0x0f);
                    break;
                case 0x8e:
                    channel4_Volume = (memory[0x8e] & 0x0f);
                    break;
                case 0x8f:
                    // Bits 0-4 of 0x8F enable channels 0-4; bits 5-7 are ignored.
                    channel0_Enabled = BitLogic.IsSet(0x01, val);
                    channel1_Enabled = BitLogic.IsSet(0x02, val);
                    channel2_Enabled = BitLogic.IsSet(0x04, val);
                    channel3_Enabled = BitLogic.IsSet(0x08, val);
                    channel4_Enabled = BitLogic.IsSet(0x10, val);
                    // A disabled channel starts again from its first waveform byte, with a fresh
                    // counter, when it is re-enabled.
                    if (!channel0_Enabled)
                    {
                        channel0_Counter = 0;
                        channel0_SampleCounter = 0;
                    }
                    if (!channel1_Enabled)
                    {
                        channel1_Counter = 0;
                        channel1_SampleCounter = 0;
                    }
                    if (!channel2_Enabled)
                    {
                        channel2_Counter = 0;
                        channel2_SampleCounter = 0;
                    }
                    if (!channel3_Enabled)
                    {
                        channel3_Counter = 0;
                        channel3_SampleCounter = 0;
                    }
                    if (!channel4_Enabled)
                    {
                        channel4_Counter = 0;
                        channel4_SampleCounter = 0;
                    }
                    break;
                default:
                    // Waveform bytes and other addresses outside 0x80-0x8F are only stored; writes
                    // at 0xE0 and above also print a console message.
                    if (address >= 0xe0)
                        Console.WriteLine("SCC: Test register not supported");
                    break;
            }
        }

        public void Run(int cycles)
        {
            // One step per cycle; a cycles value of zero or less does nothing.
            while (cycles-- > 0)
            {
                // With a frequency of 0 or 1 the channel emits no events and its counter does not
                // move.
                if (channel0_Enabled && channel0_Frequency > 1)
                {
                    channel0_Counter++;
                    // The counter is masked to 12 bits for the compare. With frequency 564, a
                    // sample is emitted every 564 steps of the enabled channel.
                    if ((channel0_Counter & 0x0fff) == channel0_Frequency)
                    {
                        channel0_Counter = 0;
                        // Channel 0's waveform is 0x00-0x1F, and the index wraps to 0 after 32
                        // samples.
                        int sample = memory[channel0_SampleCounter++];
                        if (channel0_SampleCounter == 0x20) channel0_SampleCounter = 0;
                        // The byte is read as two's complement and scaled to -1.0..0.992: 0x40
                        // gives 0.5 and 0xC0 gives -0.5. Volume then scales it linearly, unchanged
                        // at 15 and 0 at 0.
                        float pos = ((sample < 0x80) ? sample : -(0x100 - sample)) / 128f;
                        pos = pos * channel0_Volume / 15f;
                        // Each sample becomes a volume event at the device's current time on this
                        // chip's first channel.
                        sound.AddEvent(firstChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, pos);
                    }
                }
                if (channel1_Enabled && channel1_Frequency > 1)
                {
                    channel1_Counter++;
                    if ((channel1_Counter & 0x0fff) == channel1_Frequency)
                    {
                        channel1_Counter = 0;
                        // Channel 1 reads its waveform from 0x20-0x3F.
                        int sample = memory[0x20 + channel1_SampleCounter++];
                        if (channel1_SampleCounter == 0x20) channel1_SampleCounter = 0;
                        float pos = ((sample < 0x80) ? sample : -(0x100 - sample)) / 128f;
                        pos = pos * channel1_Volume / 15f;
                        sound.AddEvent(firstChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, pos);
                    }
                }
                if (channel2_Enabled && channel2_Frequency > 1)
                {
                    channel2_Counter++;
                    if ((channel2_Counter & 0x0fff) == channel2_Frequency)
                    {
                        channel2_Counter = 0;

                        // Channel 2 reads its waveform from 0x40-0x5F.
                        int sample = memory[0x40 + channel2_SampleCounter++];
                        if (channel2_SampleCounter == 0x20) channel2_SampleCounter = 0;
                        float pos = ((sample < 0x80) ? sample : -(0x100 - sample)) / 128f;
                        pos = pos * channel2_Volume / 15f;
                        sound.AddEvent(firstChannel + 2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, pos);
                    }
                }
                if (channel3_Enabled && channel3_Frequency > 1)
                {
                    channel3_Counter++;
                    if ((channel3_Counter & 0x0fff) == channel3_Frequency)
                    {
                        channel3_Counter = 0;
                        // Channel 3 reads its waveform from 0x60-0x7F.
                        int sample = memory[0x60 + channel3_SampleCounter++];
                        if (channel3_SampleCounter == 0x20) channel3_SampleCounter = 0;
                        float pos = ((sample < 0x80) ? sample : -(0x100 - sample)) / 128f;
                        pos = pos * channel3_Volume / 15f;
                        sound.AddEvent(firstChannel + 3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, pos);
                    }
                }
                if (channel4_Enabled && channel4_Frequency > 1)
                {
                    channel4_Counter++;
                    if ((channel4_Counter & 0x0fff) == channel4_Frequency)
                    {
                        channel4_Counter = 0;
                        // Channel 4 also indexes from 0x60, reading the same 32 bytes as channel
                        // 3.
                        int sample = memory[0x60 + channel4_SampleCounter++];
                        if (channel4_SampleCounter == 0x20) channel4_SampleCounter = 0;
                        float pos = ((sample < 0x80) ? sample : -(0x100 - sample)) / 128f;
                        pos = pos * channel4_Volume / 15f;
                        sound.AddEvent(firstChannel + 4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, pos);
                    }
                }
            }
        }

        /// <summary>
        /// Order: bankActive, enables, counters, sample positions, frequencies, volumes, then the
        /// 256-byte array. SetSnapshot must read the same sequence. firstChannel is not saved and
        /// keeps its value from construction.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(bankActive);

            snapshot.Write(channel0_Enabled);
            snapshot.Write(channel1_Enabled);
            snapshot.Write(channel2_Enabled);
            snapshot.Write(channel3_Enabled);
            snapshot.Write(channel4_Enabled);

            snapshot.Write(channel0_Counter);
            snapshot.Write(channel1_Counter);
            snapshot.Write(channel2_Counter);
            snapshot.Write(channel3_Counter);
            snapshot.Write(channel4_Counter);

            snapshot.Write(channel0_SampleCounter);
            snapshot.Write(channel1_SampleCounter);
            snapshot.Write(channel2_SampleCounter);
            snapshot.Write(channel3_SampleCounter);
            snapshot.Write(channel4_SampleCounter);

            snapshot.Write(channel0_Frequency);
            snapshot.Write(channel1_Frequency);
            snapshot.Write(channel2_Frequency);
            snapshot.Write(channel3_Frequency);
            snapshot.Write(channel4_Frequency);

            snapshot.Write(channel0_Volume);
            snapshot.Write(channel1_Volume);
            snapshot.Write(channel2_Volume);
            snapshot.Write(channel3_Volume);
            snapshot.Write(channel4_Volume);

            snapshot.Write(memory);

            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            // Read types and order match GetSnapshot: booleans, then ints, then the array.
            bankActive = snapshot.ReadBoolean();

            channel0_Enabled = snapshot.ReadBoolean();
            channel1_Enabled = snapshot.ReadBoolean();
            channel2_Enabled = snapshot.ReadBoolean();
            channel3_Enabled = snapshot.ReadBoolean();
            channel4_Enabled = snapshot.ReadBoolean();

            channel0_Counter = snapshot.ReadInt();
            channel1_Counter = snapshot.ReadInt();
            channel2_Counter = snapshot.ReadInt();
            channel3_Counter = snapshot.ReadInt();
            channel4_Counter = snapshot.ReadInt();

            channel0_SampleCounter = snapshot.ReadInt();
            channel1_SampleCounter = snapshot.ReadInt();
            channel2_SampleCounter = snapshot.ReadInt();
            channel3_SampleCounter = snapshot.ReadInt();
            channel4_SampleCounter = snapshot.ReadInt();

            channel0_Frequency = snapshot.ReadInt();
            channel1_Frequency = snapshot.ReadInt();
            channel2_Frequency = snapshot.ReadInt();
            channel3_Frequency = snapshot.ReadInt();
            channel4_Frequency = snapshot.ReadInt();

            channel0_Volume = snapshot.ReadInt();
            channel1_Volume = snapshot.ReadInt();
            channel2_Volume = snapshot.ReadInt();
            channel3_Volume = snapshot.ReadInt();
            channel4_Volume = snapshot.ReadInt();

            // Fills the existing 256-byte array in place rather than replacing it.
            snapshot.ReadBytes(memory);

            return true;
        }
    }
}
