/*
 * Emulates a three-channel tone and noise sound chip with sixteen registers, and turns its output
 * into volume events on a Sound object. A caller picks a register with Select and then calls Read
 * or Write on it. Run takes elapsed input-clock cycles and advances the tone, noise and envelope
 * generators once per 16 cycles, sending a channel's signed level to the Sound only when that
 * level changes. GetSnapshot and SetSnapshot handle the same fields in the same order, so a change
 * to one needs the same change to the other. GetStatus fills debugger rows, and Disassemble labels
 * program lines that address the chip's sixteen-address window.
 */
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Pantheon.Emulators
{
    public class AY_3_8914
    {
        const int SAMPLE_RATE = 22050;

        /// <summary>
        /// Supplies the config element read by the constructor and the millisecond clock used to
        /// timestamp every volume event.
        /// </summary>
        public Device device;
        public Sound sound;

        /// <summary>
        /// Read only by the constructor, to size the Sound it creates.
        /// </summary>
        public int inputClock;

        /// <summary>
        /// Register index for Read and Write; Select keeps it in 0–15, but SetSnapshot restores it
        /// unmasked.
        /// </summary>
        public byte address;
        /// <summary>
        /// Each tone period is built from a low byte (registers 0–2) and a high byte (registers
        /// 4–6); Run compares only the low 12 bits.
        /// </summary>
        ushort frequencyChannel0;
        ushort frequencyChannel1;
        ushort frequencyChannel2;
        /// <summary>
        /// Only the low 5 bits reach the noise generator.
        /// </summary>
        byte noiseFrequency;
        /// <summary>
        /// Bits 0–2 turn tone off and bits 3–5 turn noise off for channels 0–2 when set; bits 6 and
        /// 7 make ports A and B outputs.
        /// </summary>
        byte mixer;
        /// <summary>
        /// Bit 4 makes the channel follow the shared envelope level; otherwise the low 4 bits give
        /// a fixed level.
        /// </summary>
        byte volumeChannel0;
        byte volumeChannel1;
        byte volumeChannel2;
        ushort envelopeFrequency;
        byte envelopeShape;

        byte portA_value;
        byte portB_value;

        /// <summary>
        /// Holds the leftover cycles, always under 16 after Run returns, so partial ticks carry
        /// over between calls.
        /// </summary>
        int cycleCounter;

        /// <summary>
        /// Ticks since the channel's last toggle, reset to 0 on each toggle.
        /// </summary>
        int channel0_Counter;
        int channel1_Counter;
        int channel2_Counter;
        int noise_Counter;
        int envelope_Counter;
        /// <summary>
        /// Envelope steps since the last shape write; it keeps counting, and the repeating shapes
        /// mask it to 0x0F or 0x1F.
        /// </summary>
        int envelope_Phase;
        /// <summary>
        /// Current envelope level, 0–15, shared by every channel that has volume bit 4 set.
        /// </summary>
        int envelope_Volume;

        bool tone0_Val;
        bool tone1_Val;
        bool tone2_Val;
        /// <summary>
        /// Noise shift register. It starts at 1 because from 0 with noise false it would stay 0:
        /// neither the shift nor the XOR can set a bit.
        /// </summary>
        int random = 1;
        bool noise = true;

        /// <summary>
        /// Amplitude per level, indexed by the magnitude of a signed level: level 0 gives 0.0 and
        /// level 15 gives 1.0.
        /// </summary>
        float[] volumeScale = new float[]
        {
            0.0f, 0.0398f, 0.0501f, 0.0631f, 0.0794f, 0.1f, 0.1259f, 0.1585f, 0.2004f, 0.2512f, 0.3162f, 0.3981f, 0.5011f, 0.6210f, 0.7943f, 1.0f
        };

        /// <summary>
        /// Last signed level sent for each channel, from −15 to 15; the sign carries the wave phase
        /// and lets Run skip unchanged levels.
        /// </summary>
        int channel0_Volume;
        int channel1_Volume;
        int channel2_Volume;

        /// <summary>
        /// Reads an optional volume attribute from a Sound child of the program element, defaulting
        /// to 1.0, and scales the 0.35 output gain by it.
        /// </summary>
        public AY_3_8914(Device device, int inputClock)
        {
            this.device = device;
            this.inputClock = inputClock;

            float volume = 1.0f;
            if (DOM.HasChild(device.programElem, "Sound"))
            {
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                {
                    volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
                }
            }

            // Integer maths runs left to right: for an input clock of 1,000,000 it gives 31250,
            // then 62500, then 6250. Three channels match the indices 0–2 that Run passes to
            // AddEvent.
            sound = new Sound(3, inputClock / 32 * 2 / 10, 0.35f * volume);
            device.sound = sound;
        }

        /// <summary>
        /// The upper four bits are dropped, so 0x1B selects register 0x0B.
        /// </summary>
        public void Select(byte val)
        {
            address = (byte)(val & 0xF);
        }

        /// <summary>
        /// Registers 0–3 hold low bytes and 4–7 the high bytes of the same four periods, so a
        /// 16-bit value is read one byte at a time.
        /// </summary>
        public byte Read()
        {
            switch (address)
            {
                case 0x00: return (byte)(frequencyChannel0 & 0x00FF);
                case 0x01: return (byte)(frequencyChannel1 & 0x00FF);
                case 0x02: return (byte)(frequencyChannel2 & 0x00FF);
                case 0x03: return (byte)(envelopeFrequency & 0x00FF);
                case 0x04: return (byte)(frequencyChannel0 >> 8);
                case 0x05: return (byte)(frequencyChannel1 >> 8);
                case 0x06: return (byte)(frequencyChannel2 >> 8);
                case 0x07: return (byte)(envelopeFrequency >> 8);
                case 0x08: return mixer;
                case 0x09: return noiseFrequency;
                case 0x0A: return envelopeShape;
                case 0x0B: return volumeChannel0;
                case 0x0C: return volumeChannel1;
                case 0x0D: return volumeChannel2;
                case 0x0E: return portA_value;
                case 0x0F: return portB_value;
            }

            // Reached only when address holds a value above 15, which Select never stores.
            return 0;
        }

        /// <summary>
        /// Each byte write keeps the other half of a 16-bit register. For example, with
        /// frequencyChannel0 at 0x0234, writing 0x56 to register 0 gives 0x0256.
        /// </summary>
        public void Write(byte val)
        {
            switch (address)
            {
                case 0x00:
                    frequencyChannel0 = (ushort)((frequencyChannel0 & 0xFF00) | val);
                    break;                    
                case 0x01:
                    frequencyChannel1 = (ushort)((frequencyChannel1 & 0xFF00) | val);
                    break;
                case 0x02:
                    frequencyChannel2 = (ushort)((frequencyChannel2 & 0xFF00) | val);
                    break;
                case 0x03:
                    envelopeFrequency = (ushort)((envelopeFrequency & 0xFF00) | val);
                    break;
                case 0x04:
                    frequencyChannel0 = (ushort)((frequencyChannel0 & 0x00FF) | (val<<8));
                    break;
                case 0x05:
                    frequencyChannel1 = (ushort)((frequencyChannel1 & 0x00FF) | (val << 8));
                    break;
                case 0x06:
                    frequencyChannel2 = (ushort)((frequencyChannel2 & 0x00FF) | (val << 8));
                    break;
                case 0x07:
                    envelopeFrequency = (ushort)((envelopeFrequency & 0x00FF) | (val << 8));
                    break;
                case 0x08:
                    mixer = (byte)val;
                    break;
                case 0x09:
                    noiseFrequency = (byte)val;
                    break;
                // Any write to the shape register, even of the same value, restarts the envelope
                // from phase 0 with a cleared counter.
                case 0x0A:
                    envelopeShape = (byte)val;
                    envelope_Phase = 0;
                    envelope_Counter = 0;
                    break;
                case 0x0B:
                    volumeChannel0 = (byte)val;
                    break;
                case 0x0C:
                    volumeChannel1 = (byte)val;
                    break;
                case 0x0D:
                    volumeChannel2 = (byte)val;
                    break;
                // Port values are stored only while the port's mixer bit marks it as an output;
                // otherwise the write is dropped.
                case 0x0E:
                    if (BitLogic.IsSet(0b1000000, mixer))
                    {
                        portA_value = (byte)val;
                    }
                    break;
                case 0x0F:
                    if (BitLogic.IsSet(0b10000000, mixer))
                    {
                        portB_value = (byte)val;
                    }
                    break;
            }
        }

        /// <summary>
        /// Each 16 input cycles make one tick. For example, Run(40) with nothing carried runs two
        /// ticks and keeps 8 cycles for the next call.
        /// </summary>
        public void Run(int cycles)
        {
            cycleCounter += cycles;
            while(cycleCounter >= 16)
            {
                cycleCounter -= 16;

                channel0_Counter++;
                // The counter increments before the compare, so a period F toggles the square wave
                // every F ticks, giving a full cycle every 2F ticks. Periods 0 and 1 leave the
                // tone frozen.
                if (frequencyChannel0 > 1 && (channel0_Counter & 0xFFF) == (frequencyChannel0 & 0xFFF))
                {
                    tone0_Val = !tone0_Val;
                    channel0_Counter = 0;
                }

                channel1_Counter++;
                if (frequencyChannel1 > 1 && (channel1_Counter & 0xFFF) == (frequencyChannel1 & 0xFFF))
                {
                    tone1_Val = !tone1_Val;
                    channel1_Counter = 0;
                }

                channel2_Counter++;
                if (frequencyChannel2 > 1 && (channel2_Counter & 0xFFF) == (frequencyChannel2 & 0xFFF))
                {
                    tone2_Val = !tone2_Val;
                    channel2_Counter = 0;
                }

                noise_Counter++;
                // The counter is halved and resets on each match, so a period of F steps the
                // shift register every 2F ticks, and every tick when F is 0.
                if (((noise_Counter >> 1) & 0x1F) == (noiseFrequency & 0x1F))
                {
                    // Shifts right and flips bits 16 and 14 when the previous output was set,
                    // which keeps the state within 17 bits; the new low bit becomes the noise
                    // output.
                    random = (random >> 1) ^ (noise ? 0x14000 : 0);
                    noise = (random & 0x0001) == 1;
                    noise_Counter = 0;
                }

                // This works like the noise timer: a period E steps the envelope every 2E ticks,
                // since counter 2E halves to E, and every tick when E is 0.
                envelope_Counter++;
                if (((envelope_Counter / 2) & 0xFFFF) == envelopeFrequency)
                {
                    // The level comes from the phase before this step's increment, so the first
                    // step after a shape write uses phase 0.
                    switch (envelopeShape & 0x0F)
                    {
                        // Falls 15 to 0 over 16 steps, then holds 0.
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                        case 9:
                            if (envelope_Phase < 16)
                            {
                                envelope_Volume = 15 - envelope_Phase;
                            }
                            else
                            {
                                envelope_Volume = 0;
                            }
                            break;

                        // Rises 0 to 15 over 16 steps, then drops to 0 and holds.
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 15:
                            if (envelope_Phase < 16)
                            {
                                envelope_Volume = envelope_Phase;
                            }
                            else
                            {
                                envelope_Volume = 0;
                            }
                            break;

                        // Repeating fall: 15 down to 0, then again from 15.
                        case 8:
                            {
                                envelope_Volume = 15 - (envelope_Phase & 0x0F);
                                break;
                            }

                        // Triangle starting downward: phases 0–15 fall, 16–31 rise, then the
                        // pattern repeats every 32 steps.
                        case 10:
                            if ((envelope_Phase & 0x1F) < 0x10)
                            {
                                envelope_Volume = 15 - (envelope_Phase & 0x0F);
                            }
                            else
                            {
                                envelope_Volume = (envelope_Phase & 0x0F);
                            }
                            break;

                        // Falls once, then holds at full level 15.
                        case 11:
                            if (envelope_Phase < 16)
                            {
                                envelope_Volume = 15 - envelope_Phase;
                            }
                            else
                            {
                                envelope_Volume = 15;
                            }
                            break;

                        // Repeating rise: 0 up to 15, then again from 0.
                        case 12:
                            {
                                envelope_Volume = (envelope_Phase & 0x0F);
                                break;
                            }

                        // Rises once, then holds at 15.
                        case 13:
                            if (envelope_Phase < 16)
                            {
                                envelope_Volume = envelope_Phase;
                            }
                            else
                            {
                                envelope_Volume = 15;
                            }
                            break;

                        // Triangle starting upward: phases 0–15 rise, 16–31 fall.
                        case 14:
                            if ((envelope_Phase & 0x1F) < 0x10)
                            {
                                envelope_Volume = (envelope_Phase & 0x0F);
                            }
                            else
                            {
                                envelope_Volume = 15 - (envelope_Phase & 0x0F);
                            }
                            break;
                    }

                    envelope_Phase++;
                    envelope_Counter = 0;
                }

                // The magnitude comes from the envelope or the fixed level, and it is negated
                // while an enabled tone is high or enabled noise is set. With both sources
                // disabled the level stays positive. For example, with only tone 0 enabled, a
                // volume of 0x0C and tone0_Val true, the result is −12.
                int volume = 0;
                if ((volumeChannel0 & 0x10) == 0x10)
                {
                    volume = envelope_Volume * (((mixer & 0x01) == 0 && tone0_Val)||((mixer & 0x08) == 0 && noise) ? -1 : 1);
                }
                else
                {
                    volume = (volumeChannel0 & 0x0F) * (((mixer & 0x01) == 0 && tone0_Val) || ((mixer & 0x08) == 0 && noise) ? -1 : 1);
                }
                // Events are sent only on change, stamped with the device's time. The sign is put
                // back after the table lookup, so −12 becomes −volumeScale[12], which is −0.5011.
                if (channel0_Volume != volume)
                {
                    channel0_Volume = volume;
                    sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, channel0_Volume < 0 ? -volumeScale[-channel0_Volume] : volumeScale[channel0_Volume]);
                }

                // Channel 1 uses mixer bits 1 and 4, and channel 2 below uses bits 2 and 5;
                // otherwise they follow channel 0's logic.
                if ((volumeChannel1 & 0x10) == 0x10)
                {
                    volume = envelope_Volume * (((mixer & 0x02) == 0 && tone1_Val) || ((mixer & 0x10) == 0 && noise) ? -1 : 1);
                }
                else
                {
                    volume = (volumeChannel1 & 0x0F) * (((mixer & 0x02) == 0 && tone1_Val) || ((mixer & 0x10) == 0 && noise) ? -1 : 1);
                }
                if (channel1_Volume != volume)
                {
                    channel1_Volume = volume;
                    sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, channel1_Volume < 0 ? -volumeScale[-channel1_Volume] : volumeScale[channel1_Volume]);
                }

                if ((volumeChannel2 & 0x10) == 0x10)
                {
                    volume = envelope_Volume * (((mixer & 0x04) == 0 && tone2_Val) || ((mixer & 0x20) == 0 && noise) ? -1 : 1);
                }
                else
                {
                    volume = (volumeChannel2 & 0x0F) * (((mixer & 0x04) == 0 && tone2_Val) || ((mixer & 0x20) == 0 && noise) ? -1 : 1);
                }
                if (channel2_Volume != volume)
                {
                    channel2_Volume = volume;
                    sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, channel2_Volume < 0 ? -volumeScale[-channel2_Volume] : volumeScale[channel2_Volume]);
                }
            }
        }

        /// <summary>
        /// The write order and widths (byte, ushort, int, bool) here set the layout SetSnapshot
        /// reads back. It always returns true.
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
            snapshot.Write(random);
            snapshot.Write(noise);

            snapshot.Write(channel0_Volume);
            snapshot.Write(channel1_Volume);
            snapshot.Write(channel2_Volume);

            snapshot.Write(portA_value);
            snapshot.Write(portB_value);

            return true;
        }

        /// <summary>
        /// Must read in exactly the order and widths GetSnapshot wrote. Restoring the channel
        /// levels sends no sound event, so the next Run emits an event only where a level differs
        /// from the restored one.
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

            tone0_Val = snapshot.ReadBoolean();
            tone1_Val = snapshot.ReadBoolean();
            tone2_Val = snapshot.ReadBoolean();
            random = snapshot.ReadInt();
            noise = snapshot.ReadBoolean();

            channel0_Volume = snapshot.ReadInt();
            channel1_Volume = snapshot.ReadInt();
            channel2_Volume = snapshot.ReadInt();

            portA_value = snapshot.ReadByte();
            portB_value = snapshot.ReadByte();

            return true;
        }

        /// <summary>
        /// A nonzero pos gets a chip header and is advanced, and every later row is
        /// pre-incremented. From pos 0, Channel 0 lands at index 1 and the last row at 19; from a
        /// nonzero pos the rows run from pos+2 to pos+20, so the list must already hold that many
        /// entries. A row's Status is true when checkState is given and that field differs from it.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, AY_3_8914 checkState, int pos)
        {
            if (pos != 0)
            {
                dataBlock[pos].Data = "AY-3-8914";
                dataBlock[pos].Status = true;
                pos++;
            }

            dataBlock[++pos].Data = "Channel 0";
            dataBlock[pos].Status = true;

            dataBlock[++pos].Data = "Tone";
            // Shows "Off" when the mixer bit is set, because set bits disable tone and noise.
            dataBlock[pos].Value = BitLogic.IsSet(0b00000001, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00000001, mixer) != BitLogic.IsSet(0b00000001, checkState.mixer));

            dataBlock[++pos].Data = "Noise";
            dataBlock[pos].Value = BitLogic.IsSet(0b00001000, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00001000, mixer) != BitLogic.IsSet(0b00001000, checkState.mixer));

            dataBlock[++pos].Data = "Volume";
            dataBlock[pos].Value = Text.ToBinary(volumeChannel0, "1111");
            dataBlock[pos].Status = (checkState != null && volumeChannel0 != checkState.volumeChannel0);
            // This extra increment leaves one empty row between channel groups.
            pos++;

            dataBlock[++pos].Data = "Channel 1";
            dataBlock[pos].Status = true;

            dataBlock[++pos].Data = "Tone";
            dataBlock[pos].Value = BitLogic.IsSet(0b00000010, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00000010, mixer) != BitLogic.IsSet(0b00000010, checkState.mixer));

            dataBlock[++pos].Data = "Noise";
            dataBlock[pos].Value = BitLogic.IsSet(0b00010000, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00010000, mixer) != BitLogic.IsSet(0b00010000, checkState.mixer));

            dataBlock[++pos].Data = "Volume";
            dataBlock[pos].Value = Text.ToBinary(volumeChannel1, "1111");
            dataBlock[pos].Status = (checkState != null && volumeChannel1 != checkState.volumeChannel1);
            pos++;

            dataBlock[++pos].Data = "Channel 2";
            dataBlock[pos].Status = true;

            dataBlock[++pos].Data = "Tone";
            dataBlock[pos].Value = BitLogic.IsSet(0b00000100, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00000100, mixer) != BitLogic.IsSet(0b00000100, checkState.mixer));

            dataBlock[++pos].Data = "Noise";
            dataBlock[pos].Value = BitLogic.IsSet(0b00100000, mixer) ? "Off" : "On";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b00100000, mixer) != BitLogic.IsSet(0b00100000, checkState.mixer));

            dataBlock[++pos].Data = "Volume";
            dataBlock[pos].Value = Text.ToBinary(volumeChannel2, "1111");
            dataBlock[pos].Status = (checkState != null && volumeChannel2 != checkState.volumeChannel2);
            pos++;

            dataBlock[++pos].Data = "Port A";
            // A set bit shows "Output", matching the bit Write checks before storing the port
            // value.
            dataBlock[pos].Value = BitLogic.IsSet(0b01000000, mixer) ? "Output" : "Input";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b01000000, mixer) != BitLogic.IsSet(0b01000000, checkState.mixer));

            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Text.ToBinary(portA_value, "11111111");
            dataBlock[pos].Status = (checkState != null && portA_value != checkState.portA_value);

            dataBlock[++pos].Data = "Port B";
            dataBlock[pos].Value = BitLogic.IsSet(0b10000000, mixer) ? "Output" : "Input";
            dataBlock[pos].Status = (checkState != null && BitLogic.IsSet(0b10000000, mixer) != BitLogic.IsSet(0b10000000, checkState.mixer));

            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Text.ToBinary(portB_value, "11111111");
            dataBlock[pos].Status = (checkState != null && portB_value != checkState.portB_value);

            return true;
        }

        /// <summary>
        /// Appends a register name to every line whose hex operand after " $" lies within the
        /// sixteen addresses starting at memoryLocation. Names are appended, not replaced, so a
        /// second pass over the same lines adds them again.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, uint memoryLocation)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine p = programCode[i];
                // 0xFF matches no case, so lines outside the window stay unchanged.
                uint port = 0xFF;
                uint loc = (uint)Text.FindHex(p.Instruction, " $");

                if (loc >= memoryLocation && loc < memoryLocation + 16) { port = (loc - memoryLocation) & 0x0F; }

                switch (port)
                {
                    case 0x00: p.Comment += "; AY_3_8914-CHN_A-FRQ-LO"; break;
                    case 0x01: p.Comment += "; AY_3_8914-CHN_B-FRQ-LO"; break;
                    case 0x02: p.Comment += "; AY_3_8914-CHN_C-FRQ-LO"; break;
                    case 0x03: p.Comment += "; AY_3_8914-ENVELOPE-FRQ-LO"; break;

                    case 0x04: p.Comment += "; AY_3_8914-CHN_A-FRQ-HI"; break;
                    case 0x05: p.Comment += "; AY_3_8914-CHN_B-FRQ-HI"; break;
                    case 0x06: p.Comment += "; AY_3_8914-CHN_C-FRQ-HI"; break;
                    case 0x07: p.Comment += "; AY_3_8914-ENVELOPE-FRQ-HI"; break;

                    case 0x08: p.Comment += "; AY_3_8914-MIXER"; break;
                    case 0x09: p.Comment += "; AY_3_8914-NOISE_FRQ"; break;
                    case 0x0A: p.Comment += "; AY_3_8914-ENVELOPE"; break;

                    case 0x0B: p.Comment += "; AY_3_8914-CHN_A-VOL"; break;
                    case 0x0C: p.Comment += "; AY_3_8914-CHN_B-VOL"; break;
                    case 0x0D: p.Comment += "; AY_3_8914-CHN_C-VOL"; break;

                    case 0x0E: p.Comment += "; AY_3_8914-IO_PORT_A"; break;
                    case 0x0F: p.Comment += "; AY_3_8914-IO_PORT_B"; break;
                }
            }
        }
    }
}
