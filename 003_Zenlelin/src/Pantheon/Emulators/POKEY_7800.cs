/*
 * Emulates the subset of a POKEY chip that the 7800 uses, reacting to CPU accesses that fall
 * inside its memory window, where only the low four bits of the offset pick the register. Writes
 * to the audio registers become timed frequency, volume and waveform events on sound channels 2 to
 * 5. AUDCTL and IRQEN writes only update flags, so a new clock base or channel pairing takes
 * effect on the next AUDF write. Reads of RANDOM and IRQST store a fresh value into memory at the
 * accessed address. The waveform tables are built once at construction; the remaining state can be
 * saved, restored, shown as debug rows and used to label disassembly.
 */
using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// POKEY (chip 4/7800)
    /// </summary>
    /// <remarks>
    /// Here I emulate only the necessary parts that uses the 7800 System.
    /// </remarks>
    public class POKEY_7800
    {
        /// <summary>
        /// Write-side register offsets within the 16-byte block; the read-side names below reuse
        /// the same numbers, so the direction of an access decides which register is meant.
        /// </summary>
        public const uint AUDF1 = 0x00; //  Audio Frequency #1
        public const uint AUDC1 = 0x01; //  Audio Control #1
        public const uint AUDF2 = 0x02; //  Audio Frequency #2
        public const uint AUDC2 = 0x03; //  Audio Control #2
        public const uint AUDF3 = 0x04; //  Audio Frequency #3
        public const uint AUDC3 = 0x05; //  Audio Control #3
        public const uint AUDF4 = 0x06; //  Audio Frequency #4
        public const uint AUDC4 = 0x07; //  Audio Control #4
        public const uint AUDCTL = 0x08; //  Audio Control
        public const uint STIMER = 0x09; //  Start Timer
        public const uint SKRES = 0x0A; //  Reset SKSTAT
        public const uint POTGO = 0x0B; //  Pot Scan Start
        public const uint SEROUT = 0x0D; //  Serial Output
        public const uint IRQEN = 0x0E; //  IRQ Enable
        public const uint SKCTL = 0x0F; //  Control

        /// <summary>
        /// Read-side register offsets, sharing numbers with the write-side set above; offsets 0x0B
        /// and 0x0C have no read name here.
        /// </summary>
        public const uint POT0 = 0x00; //  Pot 0
        public const uint POT1 = 0x01; //  Pot 1
        public const uint POT2 = 0x02; //  Pot 2
        public const uint POT3 = 0x03; //  Pot 3
        public const uint POT4 = 0x04; //  Pot 4
        public const uint POT5 = 0x05; //  Pot 5
        public const uint POT6 = 0x06; //  Pot 6
        public const uint POT7 = 0x07; //  Pot 7
        public const uint ALLPOT = 0x08; //  All Pot Samples
        public const uint KBCODE = 0x09; //  Keyboard Code
        public const uint RANDOM = 0x0A; //  Random Number
        public const uint SERIN = 0x0D; //  Serial Input
        public const uint IRQST = 0x0E; //  IRQ Status
        public const uint SKSTAT = 0x0F; //  Status




        /// <summary>
        /// Interrupt enable flags, loaded bit by bit from IRQEN writes and kept in snapshots and
        /// the status view.
        /// </summary>
        private bool enabledIRQ_Timer1;
        private bool enabledIRQ_Timer2;
        private bool enabledIRQ_Timer4;
        private bool enabledIRQ_SerOutDone;
        private bool enabledIRQ_SerOutReady;
        private bool enabledIRQ_SerInReady;
        private bool enabledIRQ_KeyPressed;
        private bool enabledIRQ_BreakKey;

        /// <summary>
        /// Pending-interrupt flags; only SerInReady, KeyPressed and BreakKey feed the IRQST value
        /// built on reads.
        /// </summary>
        public bool statusIRQ_Timer1;
        public bool statusIRQ_Timer2;
        public bool statusIRQ_Timer4;
        public bool statusIRQ_SerOutDone;
        public bool statusIRQ_SerOutReady;
        public bool statusIRQ_SerInReady;
        public bool statusIRQ_KeyPressed;
        public bool statusIRQ_BreakKey;

        /// <summary>
        /// The num.of samples per seconds
        /// </summary>
        private const int SAMPLE_RATE = 22050;

        /// <summary>
        /// The frequency of POKEY for Channels 1 and 3 when they're set for 1Mhz base
        /// </summary>
        private const float FRQ_1MHZ = 1789790;

        /// <summary>
        /// The frequency of POKEY for 64Khz mode
        /// </summary>
        private const float FRQ_64KHZ = 63921;

        /// <summary>
        /// The frequency of POKEY for 15Khz mode
        /// </summary>
        private const float FRQ_15KHZ = 15699;

        /// <summary>
        /// If true, channel 1 is 1Mhz base, otherwise it's 63921Hz
        /// </summary>
        public bool frequencyBaseCh1_1MHZ;

        /// <summary>
        /// If true, channel 3 is 1Mhz base, otherwise it's 63921Hz
        /// </summary>
        public bool frequencyBaseCh3_1MHZ;

        /// <summary>
        /// If true, frequency base for all channels is 63921Hz, otherwise it's 15699Hz
        /// </summary>
        public bool frequencyBase64KHZ = true;

        /// <summary>
        /// True if channel 1 + 2 joined to create 16 bits control, false otherwise
        /// </summary>
        public bool channel1JoinedTo2;

        /// <summary>
        /// True if channel 3 + 4 joined to create 16 bits control, false otherwise
        /// </summary>
        public bool channel3JoinedTo4;

        /// <summary>
        /// Shared objects taken from the device in the constructor; memory holds the register bytes
        /// and sound receives the channel events.
        /// </summary>
        public Device device;
        public Memory memory;
        public Sound sound;

        /// <summary>
        /// Handled window is [memoryLocation, memoryLocation + memoryAmount); offsets are masked to
        /// 4 bits, so a window wider than 16 bytes mirrors the registers, e.g. with base 0x450 an
        /// access to 0x468 gives offset 0x18 &amp; 0x0F = 0x08, AUDCTL.
        /// </summary>
        public uint memoryLocation;
        public uint memoryAmount;


        // Values of registers at boot time
        public uint SKSTAT_DEFAULT;

        /// <summary>
        /// 17-bit polynomial state, seeded with all seventeen bits set and advanced by GetPoly17.
        /// </summary>
        private uint polynominalCounter = 0x1FFFF;

        /// <summary>
        /// Source for RANDOM reads; Next(0, 255) yields 0 to 254 because the upper bound is
        /// exclusive.
        /// </summary>
        private Random random = new Random();

        /// <summary>
        /// Waveform bit sequences indexed by AUDC bits 7 to 5 (values 0 to 7), plus index 8, which
        /// is used when AUDC bit 4 is set.
        /// </summary>
        private bool[][] SOUND_PATTERN = new bool[9][];

        /// <summary>
        /// Constructor POKEY 7800
        /// </summary>
        /// <param name="device">Device Object</param>
        /// <param name="memoryLocation">Memory location assigned</param>
        /// <param name="memoryAmount">Amount of memory used</param>
        public POKEY_7800(Device device, uint memoryLocation, uint memoryAmount)
        {
            // Memory and sound are cached from the device, so both must already exist when the
            // chip is constructed.
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
            this.memoryAmount = memoryAmount;
            this.sound = device.sound;

            // Tables are built here because every AUDC write indexes SOUND_PATTERN and would fail
            // on a missing entry.
            CreateSoundPatterns();
        }

        /// <summary>
        /// Fills all nine SOUND_PATTERN entries with linear-feedback shift register sequences or
        /// fixed square waves; each entry is a full period of output bits that the sound side plays
        /// in turn.
        /// </summary>
        public void CreateSoundPatterns()
        {
            // Single always-high step, giving a constant level for the volume-only mode selected
            // by AUDC bit 4.
            SOUND_PATTERN[0x08] = new bool[1];
            SOUND_PATTERN[0x08][0] = true;  // 1

            // Two-step on/off square wave; entries 5 and 7 are identical.
            SOUND_PATTERN[0x05] = new bool[2];
            SOUND_PATTERN[0x05][0] = true;  // 1 0
            SOUND_PATTERN[0x05][1] = false;

            SOUND_PATTERN[0x07] = new bool[2];
            SOUND_PATTERN[0x07][0] = true;  // 1 0
            SOUND_PATTERN[0x07][1] = false;

            // 4-bit register seeded 0x0F, feeding bit1 XOR bit0 back into bit 3 and emitting bit
            // 0; its period is 15, e.g. 0x0F, 0x07, 0x03, 0x01, 0x08 emit 1, 1, 1, 1, 0.
            SOUND_PATTERN[0x06] = new bool[15];
            int s = 0x0F;
            int aLow;
            for (aLow = 0; aLow < 15; aLow++)
            {
                SOUND_PATTERN[6][aLow] = (s & 0x01) == 1 ? true : false;
                int newBitShift = ((s & 0x02) / 0x02) ^ (s & 0x01);
                s = (s >> 1) + (newBitShift << 3);
            }

            // 465 = 31 * 15 steps: a 5-bit register (seed 0x13, bit2 XOR bit0 into bit 4) advances
            // every step, and the 4-bit register (seed 0x0F) advances only when the 5-bit one's
            // new low bit is 1; the output is the 4-bit register's low bit.
            SOUND_PATTERN[2] = new bool[465];
            s = 0x13;
            int poly4 = 0x0F;
            int i;
            for (i = 0; i < 31 * 15; i++)
            {
                SOUND_PATTERN[2][i] = (poly4 & 0x01) == 1;
                int aHigh = ((s & 0x04) / 0x04) ^ (s & 0x01);
                s = (s >> 1) + (aHigh << 4);
                if ((s & 0x01) == 1)
                {
                    aLow = ((poly4 & 0x02) / 0x02) ^ (poly4 & 0x01);
                    poly4 = (poly4 >> 1) + (aLow << 3);
                }
            }

            // 5-bit register seeded 0x1F with bit2 XOR bit0 fed into bit 4, period 31; the same
            // sequence is stored for entries 1 and 3.
            SOUND_PATTERN[1] = new bool[31];
            SOUND_PATTERN[3] = new bool[31];
            s = 0x1F;
            int aBit;
            for (i = 0; i < 0x1F; i++)
            {
                SOUND_PATTERN[1][i] = (s & 0x01) == 1;
                SOUND_PATTERN[3][i] = (s & 0x01) == 1;
                aBit = ((s & 0x04) / 0x04) ^ (s & 0x01);
                s = (s >> 1) + (aBit << 4);
            }

            // 9-bit register seeded 0x1FF with bit4 XOR bit0 fed into bit 8, period 511; the same
            // sequence is stored for entries 0 and 4.
            SOUND_PATTERN[0] = new bool[511];
            SOUND_PATTERN[4] = new bool[511];
            s = 0x01FF;
            for (i = 0; i < 0x01FF; i++)
            {
                SOUND_PATTERN[0][i] = (s & 0x01) == 1;
                SOUND_PATTERN[4][i] = (s & 0x01) == 1;
                aBit = ((s & 0x10) / 0x10) ^ (s & 0x01);
                s = (s >> 1) + (aBit << 8);
            }
        }

        /// <summary>
        /// Returns the low byte of the 17-bit state and then shifts right once, feeding bit8 XOR
        /// bit0 into bit 16, so the returned value is the state before the step.
        /// </summary>
        private byte GetPoly17()
        {
            byte value = (byte)this.polynominalCounter;
            byte result = (Utils.BitLogic.IsSet(0x100, this.polynominalCounter) ^ Utils.BitLogic.IsSet(1, this.polynominalCounter)) ? (byte)1 : (byte)0;
            this.polynominalCounter = (this.polynominalCounter >> 1) + (uint)(result * 0x10000);
            return value;
        }

        public void Memory_Reading(uint location)
        {
            // Addresses outside the window belong to other devices and are ignored.
            if (location < memoryLocation || location >= (memoryLocation + memoryAmount))
            {
                return;
            }

            // Masking the offset to 4 bits maps every mirror of the block onto the same register.
            uint aLo = (location - memoryLocation) & 0x0F;
            switch (aLo)
            {
                case POKEY_7800.RANDOM:
                    // The value is stored into memory at the accessed address rather than
                    // returned, so the memory system is what hands it to the reader.
                    memory.WriteByte(location, (byte)random.Next(0, 255));
                    break;
                case POKEY_7800.IRQST:
                    // Starts from all ones and drives bits 5, 6 and 7 from the inverted
                    // SerInReady, KeyPressed and BreakKey flags, so a pending interrupt shows as a
                    // 0 bit; the other bits keep the 1s from the starting value.
                    uint result = 0xFF;
                    result = BitLogic.SetBit(0b100000u, !statusIRQ_SerInReady, result);
                    result = BitLogic.SetBit(0b1000000u, !statusIRQ_KeyPressed, result);
                    result = BitLogic.SetBit(0b10000000u, !statusIRQ_BreakKey, result);
                    memory.WriteByte(location, (byte)result);
                    break;
            }
        }

        /// <summary>
        /// Reads the just-written byte back from memory, so it must be called after the byte is
        /// stored; audio writes emit timestamped sound events, while AUDCTL and IRQEN only update
        /// flags.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            if (location < memoryLocation || location >= (memoryLocation + memoryAmount))
            {
                return;
            }

            byte v;

            uint aLo = (location - memoryLocation) & 0x0F;
            switch (aLo)
            {
                // POKEY channels 1 to 4 map to sound channels 2 to 5 throughout this switch.
                case POKEY_7800.AUDF1:
                    float frq;
                    // Joined mode forms a 16-bit divisor with AUDF2 (two bytes up) as the high
                    // byte and AUDF1 as the low byte, plus 1; e.g. AUDF2 = 0x01, AUDF1 = 0x00
                    // gives 257, and on the 1 MHz base 1789790 / 257 is about 6964 Hz, sent to
                    // both paired channels.
                    if (channel1JoinedTo2)
                    {
                        frq = ((memory.ReadByte(location + 2) * 256) + memory.ReadByte(location)) + 1;
                        sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh1_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                        sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh1_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                    }
                    else
                    {
                        // Unjoined, the divisor is the register plus 1, e.g. 0x1F on the 64 kHz
                        // base gives 63921 / 32, about 1997.5 Hz; a register value of 0 (divisor
                        // 1) is sent as 0 on the 64 kHz path.
                        frq = (memory.ReadByte(location)) + (float)1;
                        sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh1_1MHZ ? FRQ_1MHZ / frq : (frequencyBase64KHZ ? (frq == 1 ? 0 : FRQ_64KHZ / frq) : FRQ_15KHZ / frq));
                    }
                    break;
                case POKEY_7800.AUDC1:
                    // The low nibble is the volume scaled to 0 to 1, e.g. 0x08 gives 8 / 15, about
                    // 0.53; bit 4 selects the constant-level pattern, otherwise bits 7 to 5 choose
                    // the waveform, e.g. 0xA8 picks SOUND_PATTERN[5].
                    v = memory.ReadByte(location);
                    sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (v & 0xF) / (float)0xF);
                    if ((v & 0b00010000) == 0b00010000)
                    {
                        sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[0x08]);
                    }
                    else
                    {
                        sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[v >> 5]);
                    }
                    break;
                case POKEY_7800.AUDF2:
                    // Joined mode reads AUDF1 two bytes below as the low byte, so writing either
                    // register of the pair recomputes the same 16-bit divisor for both channels.
                    if (channel1JoinedTo2)
                    {
                        frq = (memory.ReadByte(location) * 256 + memory.ReadByte(location - 2)) + 1;
                        sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh1_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                        sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh1_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                    }
                    else
                    {
                        // Unjoined channel 2 has no 1 MHz option, so only the 64 kHz or 15 kHz
                        // base applies.
                        frq = (memory.ReadByte(location)) + (float)1;
                        sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBase64KHZ ? (frq == 1 ? 0 : FRQ_64KHZ / frq) : FRQ_15KHZ / frq);
                    }
                    break;
                case POKEY_7800.AUDC2:
                    // Same volume and waveform decoding as AUDC1, sent to sound channel 3.
                    v = memory.ReadByte(location);
                    sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (v & 0xF) / (float)0xF);
                    if ((v & 0b00010000) == 0b00010000)
                    {
                        sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[0x08]);
                    }
                    else
                    {
                        sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[v >> 5]);
                    }
                    break;
                case POKEY_7800.AUDF3:
                    // Mirrors the AUDF1 logic for the 3+4 pair, using the channel 3 1 MHz flag and
                    // sound channels 4 and 5.
                    if (channel3JoinedTo4)
                    {
                        frq = ((memory.ReadByte(location + 2) * 256) + memory.ReadByte(location)) + 1;
                        sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh3_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                        sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh3_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                    }
                    else
                    {
                        // Unjoined channel 3 may use the 1 MHz base, like channel 1.
                        frq = (memory.ReadByte(location)) + (float)1;
                        sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh3_1MHZ ? FRQ_1MHZ / frq : (frequencyBase64KHZ ? (frq == 1 ? 0 : FRQ_64KHZ / frq) : FRQ_15KHZ / frq));
                    }
                    break;
                case POKEY_7800.AUDC3:
                    // Same volume and waveform decoding as AUDC1, sent to sound channel 4.
                    v = memory.ReadByte(location);
                    sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (v & 0xF) / (float)0xF);
                    if ((v & 0b00010000) == 0b00010000)
                    {
                        sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[0x08]);
                    }
                    else
                    {
                        sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[v >> 5]);
                    }
                    break;
                case POKEY_7800.AUDF4:
                    // Joined mode takes AUDF3, two bytes below, as the low byte of the 16-bit
                    // divisor.
                    if (channel3JoinedTo4)
                    {
                        frq = (memory.ReadByte(location) * 256 + memory.ReadByte(location - 2)) + 1;
                        sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh3_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                        sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBaseCh3_1MHZ ? (frq == 1 ? 0 : (FRQ_1MHZ / frq)) : (frequencyBase64KHZ ? (frq == 1 ? 0 : (FRQ_64KHZ / frq)) : (FRQ_15KHZ / frq)));
                    }
                    else
                    {
                        // Unjoined channel 4, like channel 2, uses only the 64 kHz or 15 kHz base.
                        frq = (memory.ReadByte(location)) + (float)1;
                        sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, frequencyBase64KHZ ? (frq == 1 ? 0 : FRQ_64KHZ / frq) : FRQ_15KHZ / frq);
                    }
                    break;
                case POKEY_7800.AUDC4:
                    // Same volume and waveform decoding as AUDC1, sent to sound channel 5.
                    v = memory.ReadByte(location);
                    sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (v & 0xF) / (float)0xF);
                    if ((v & 0b00010000) == 0b00010000)
                    {
                        sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[0x08]);
                    }
                    else
                    {
                        sound.AddEvent(5, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[v >> 5]);
                    }
                    break;
                case POKEY_7800.AUDCTL:
                    // Bit 0 clear keeps the 64 kHz base, bit 4 joins channels 1 and 2, bit 3 joins
                    // 3 and 4, bit 6 puts channel 1 and bit 5 channel 3 on the 1 MHz base; no
                    // frequency events are re-sent here, so the new settings reach the sound side
                    // on the next AUDF write.
                    v = memory.ReadByte(location);
                    frequencyBase64KHZ = Utils.BitLogic.IsSet(0b0001, v) == false;
                    channel1JoinedTo2 = Utils.BitLogic.IsSet(0b0010000, v);
                    channel3JoinedTo4 = Utils.BitLogic.IsSet(0b0001000, v);
                    frequencyBaseCh1_1MHZ = Utils.BitLogic.IsSet(0b1000000, v);
                    frequencyBaseCh3_1MHZ = Utils.BitLogic.IsSet(0b0100000, v);
                    break;
                case POKEY_7800.IRQEN:
                    // Each IRQEN bit, from bit 0 upward, maps to one enable flag in the order
                    // Timer1, Timer2, Timer4, SerOutDone, SerOutReady, SerInReady, KeyPressed,
                    // BreakKey.
                    v = memory.ReadByte(location);
                    enabledIRQ_Timer1 = Utils.BitLogic.IsSet(0b0000_0001, v);
                    enabledIRQ_Timer2 = Utils.BitLogic.IsSet(0b0000_0010, v);
                    enabledIRQ_Timer4 = Utils.BitLogic.IsSet(0b0000_0100, v);
                    enabledIRQ_SerOutDone = Utils.BitLogic.IsSet(0b0000_1000, v);
                    enabledIRQ_SerOutReady = Utils.BitLogic.IsSet(0b0001_0000, v);
                    enabledIRQ_SerInReady = Utils.BitLogic.IsSet(0b0010_0000, v);
                    enabledIRQ_KeyPressed = Utils.BitLogic.IsSet(0b0100_0000, v);
                    enabledIRQ_BreakKey = Utils.BitLogic.IsSet(0b1000_0000, v);
                    break;
            }
        }

        public void Update()
        {
        }

        public void Run(int cycles)
        {
        }

        /// <summary>
        /// Writes 22 values: eight enable flags, eight status flags, the polynomial state and five
        /// sound-mode flags; SetSnapshot reads them back in exactly this order, so both lists must
        /// change together. The waveform tables are not saved because the constructor rebuilds them
        /// identically.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(enabledIRQ_Timer1);
            snapshot.Write(enabledIRQ_Timer2);
            snapshot.Write(enabledIRQ_Timer4);
            snapshot.Write(enabledIRQ_SerOutDone);
            snapshot.Write(enabledIRQ_SerOutReady);
            snapshot.Write(enabledIRQ_SerInReady);
            snapshot.Write(enabledIRQ_KeyPressed);
            snapshot.Write(enabledIRQ_BreakKey);

            snapshot.Write(statusIRQ_Timer1);
            snapshot.Write(statusIRQ_Timer2);
            snapshot.Write(statusIRQ_Timer4);
            snapshot.Write(statusIRQ_SerOutDone);
            snapshot.Write(statusIRQ_SerOutReady);
            snapshot.Write(statusIRQ_SerInReady);
            snapshot.Write(statusIRQ_KeyPressed);
            snapshot.Write(statusIRQ_BreakKey);
            snapshot.Write(polynominalCounter);

            snapshot.Write(frequencyBase64KHZ);
            snapshot.Write(frequencyBaseCh1_1MHZ);
            snapshot.Write(frequencyBaseCh3_1MHZ);
            snapshot.Write(channel1JoinedTo2);
            snapshot.Write(channel3JoinedTo4);
            return true;
        }

        /// <summary>
        /// Restores fields in the order GetSnapshot wrote them; no sound events are sent, so the
        /// sound side keeps its current settings until the next audio register write.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            enabledIRQ_Timer1 = snapshot.ReadBoolean();
            enabledIRQ_Timer2 = snapshot.ReadBoolean();
            enabledIRQ_Timer4 = snapshot.ReadBoolean();
            enabledIRQ_SerOutDone = snapshot.ReadBoolean();
            enabledIRQ_SerOutReady = snapshot.ReadBoolean();
            enabledIRQ_SerInReady = snapshot.ReadBoolean();
            enabledIRQ_KeyPressed = snapshot.ReadBoolean();
            enabledIRQ_BreakKey = snapshot.ReadBoolean();

            statusIRQ_Timer1 = snapshot.ReadBoolean();
            statusIRQ_Timer2 = snapshot.ReadBoolean();
            statusIRQ_Timer4 = snapshot.ReadBoolean();
            statusIRQ_SerOutDone = snapshot.ReadBoolean();
            statusIRQ_SerOutReady = snapshot.ReadBoolean();
            statusIRQ_SerInReady = snapshot.ReadBoolean();
            statusIRQ_KeyPressed = snapshot.ReadBoolean();
            statusIRQ_BreakKey = snapshot.ReadBoolean();

            polynominalCounter = snapshot.ReadUInt();

            frequencyBase64KHZ = snapshot.ReadBoolean();
            frequencyBaseCh1_1MHZ = snapshot.ReadBoolean();
            frequencyBaseCh3_1MHZ = snapshot.ReadBoolean();
            channel1JoinedTo2 = snapshot.ReadBoolean();
            channel3JoinedTo4 = snapshot.ReadBoolean();

            return true;
        }

        /// <summary>
        /// Overwrites rows of a list that must already hold at least 15 entries: eight IRQ rows
        /// shown as enable/status, a separator, a Sound header and five sound-mode rows. Status
        /// flags a row whose values differ from checkState; with a null checkState only the header
        /// is flagged.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, POKEY_7800 checkState)
        {
            int position = 0;
            dataBlock[position].Data = "IRQ Timer 1";
            dataBlock[position].Value = (enabledIRQ_Timer1 ? "On" : "Off") + "/" + (statusIRQ_Timer1 ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_Timer1 != checkState.enabledIRQ_Timer1 || statusIRQ_Timer1 != checkState.statusIRQ_Timer1);

            dataBlock[++position].Data = "IRQ Timer 2";
            dataBlock[position].Value = (enabledIRQ_Timer2 ? "On" : "Off") + "/" + (statusIRQ_Timer2 ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_Timer2 != checkState.enabledIRQ_Timer2 || statusIRQ_Timer2 != checkState.statusIRQ_Timer2);

            dataBlock[++position].Data = "IRQ Timer 4";
            dataBlock[position].Value = (enabledIRQ_Timer4 ? "On" : "Off") + "/" + (statusIRQ_Timer4 ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_Timer4 != checkState.enabledIRQ_Timer4 || statusIRQ_Timer4 != checkState.statusIRQ_Timer4);

            dataBlock[++position].Data = "IRQ SOut Done";
            dataBlock[position].Value = (enabledIRQ_SerOutDone ? "On" : "Off") + "/" + (statusIRQ_SerOutDone ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_SerOutDone != checkState.enabledIRQ_SerOutDone || statusIRQ_SerOutDone != checkState.statusIRQ_SerOutDone);

            dataBlock[++position].Data = "IRQ SOut Ready";
            dataBlock[position].Value = (enabledIRQ_SerOutReady ? "On" : "Off") + "/" + (statusIRQ_SerOutReady ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_SerOutReady != checkState.enabledIRQ_SerOutReady || statusIRQ_SerOutReady != checkState.statusIRQ_SerOutReady);

            dataBlock[++position].Data = "IRQ SIn Ready";
            dataBlock[position].Value = (enabledIRQ_SerInReady ? "On" : "Off") + "/" + (statusIRQ_SerInReady ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_SerInReady != checkState.enabledIRQ_SerInReady || statusIRQ_SerInReady != checkState.statusIRQ_SerInReady);

            dataBlock[++position].Data = "IRQ KeyPressed";
            dataBlock[position].Value = (enabledIRQ_KeyPressed ? "On" : "Off") + "/" + (statusIRQ_KeyPressed ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_KeyPressed != checkState.enabledIRQ_KeyPressed || statusIRQ_KeyPressed != checkState.statusIRQ_KeyPressed);

            dataBlock[++position].Data = "IRQ BreakKey";
            dataBlock[position].Value = (enabledIRQ_BreakKey ? "On" : "Off") + "/" + (statusIRQ_BreakKey ? "Set" : "Clr");
            dataBlock[position].Status = checkState != null && (enabledIRQ_BreakKey != checkState.enabledIRQ_BreakKey || statusIRQ_BreakKey != checkState.statusIRQ_BreakKey);


            // The separator row gets only a null label; its Value and Status are left as they
            // were.
            dataBlock[++position].Data = null;
            dataBlock[++position].Data = "Sound";
            dataBlock[position].Status = true;
            dataBlock[++position].Data = "Frequency base";
            dataBlock[position].Value = frequencyBase64KHZ ? "64Khz" : "15Khz";
            dataBlock[position].Status = checkState != null && frequencyBase64KHZ != checkState.frequencyBase64KHZ;

            dataBlock[++position].Data = "Channel 1 1MHz";
            dataBlock[position].Value = frequencyBaseCh1_1MHZ ? "On" : "Off";
            dataBlock[position].Status = checkState != null && frequencyBaseCh1_1MHZ != checkState.frequencyBaseCh1_1MHZ;

            dataBlock[++position].Data = "Channel 3 1MHz";
            dataBlock[position].Value = frequencyBaseCh3_1MHZ ? "On" : "Off";
            dataBlock[position].Status = checkState != null && frequencyBaseCh3_1MHZ != checkState.frequencyBaseCh3_1MHZ;

            dataBlock[++position].Data = "Channel 1 + 2";
            dataBlock[position].Value = channel1JoinedTo2 ? "On" : "Off";
            dataBlock[position].Status = checkState != null && channel1JoinedTo2 != checkState.channel1JoinedTo2;

            dataBlock[++position].Data = "Channel 3 + 4";
            dataBlock[position].Value = channel3JoinedTo4 ? "On" : "Off";
            dataBlock[position].Status = checkState != null && channel3JoinedTo4 != checkState.channel3JoinedTo4;

            return true;
        }

        /// <summary>
        /// Appends POKEY register names to the comments of disassembled lines whose operand address
        /// falls in the chip's window, naming both the write and read register at that offset since
        /// the instruction's direction is not examined.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                var line = programCode[i];

                // Program code dissasembled by looking for occurrences of POKEY in the instruction so that we add the name to comments.
                uint readIndex = 255;
                // FindHex parses the hex number that follows " $" in the instruction text;
                // readIndex stays at 255, which matches no case, when the address lies outside the
                // window.
                uint locationPos = (uint)Utils.Text.FindHex(line.Instruction, " $");
                if (locationPos >= memoryLocation && locationPos < (memoryLocation + memoryAmount))
                {
                    // Same 4-bit mirroring as the read and write handlers, e.g. base 0x450 and
                    // operand $0458 give 0x08, labelled AUDCTL/ALLPOT; offset 0x0C has no case and
                    // gets no label.
                    readIndex = (locationPos - memoryLocation) & 0x0F;
                }
                switch (readIndex)
                {
                    case POKEY_7800.AUDF1:
                        line.Comment += "; POKEY-AUDF1/POT0";
                        break;
                    case POKEY_7800.AUDC1:
                        line.Comment += "; POKEY-AUDC1/POT1";
                        break;
                    case POKEY_7800.AUDF2:
                        line.Comment += "; POKEY-AUDF2/POT2";
                        break;
                    case POKEY_7800.AUDC2:
                        line.Comment += "; POKEY-AUDC2/POT3";
                        break;
                    case POKEY_7800.AUDF3:
                        line.Comment += "; POKEY-AUDF3/POT4";
                        break;
                    case POKEY_7800.AUDC3:
                        line.Comment += "; POKEY-AUDC3/POT5";
                        break;
                    case POKEY_7800.AUDF4:
                        line.Comment += "; POKEY-AUDF4/POT6";
                        break;
                    case POKEY_7800.AUDC4:
                        line.Comment += "; POKEY-AUDC4/POT7";
                        break;
                    case POKEY_7800.AUDCTL:
                        line.Comment += "; POKEY-AUDCTL/ALLPOT";
                        break;
                    case POKEY_7800.STIMER:
                        line.Comment += "; POKEY-STIMER/KBCODE";
                        break;
                    case POKEY_7800.SKRES:
                        line.Comment += "; POKEY-SKRES/RANDOM";
                        break;
                    case POKEY_7800.POTGO:
                        line.Comment += "; POKEY-POTGO";
                        break;
                    case POKEY_7800.SEROUT:
                        line.Comment += "; POKEY-SEROUT/SERIN";
                        break;
                    case POKEY_7800.IRQEN:
                        line.Comment += "; POKEY-IRQEN/IRQST";
                        break;
                    case POKEY_7800.SKCTL:
                        line.Comment += "; POKEY-SKCTL/SKSTAT";
                        break;
                }
            }
        }
    }
}
