/*
 * Emulates the sound and input registers of the 7800 device. The constructor builds a Sound mixer
 * from the program's Sound element and prebuilds sixteen one-bit waveform tables, one for each
 * control value. Memory_Writing reads the register's new byte back out of memory, so the byte must
 * already be stored when it runs; it turns control, frequency and volume writes into timed events
 * on sound channels 0 and 1. Memory_Reading rewrites bit 7 of the input bytes in memory from the
 * controller state, so it must run before the byte is fetched for the fresh value to be seen.
 * GetStatus and Disassemble only label these addresses for debug views.
 */
using System.Collections.Generic;
using Pantheon.Utils;
using NAudio.Wave;

namespace Pantheon.Emulators
{
    public class TIA_7800
    {
        public Device device;
        /// <summary>
        /// Shared with the device, so bytes written here are what the emulated CPU reads.
        /// </summary>
        public Memory memory;
        public Sound sound;
        public const uint VBLANK = 0x01;
        /// <summary>
        /// Matched by exact address in Memory_Writing, with no mirroring.
        /// </summary>
        public const uint AUDC0 = 0x15, AUDC1 = 0x16, AUDF0 = 0x17, AUDF1 = 0x18, AUDV0 = 0x19, AUDV1 = 0x1A;
        /// <summary>
        /// Found through the folding of addresses below 0x20 in Memory_Reading.
        /// </summary>
        public const uint INPT0 = 0x08, INPT1 = 0x09, INPT2 = 0x0A, INPT3 = 0x0B, INPT4 = 0x0C, INPT5 = 0x0D;
        /// <summary>
        /// Rate in Hz given to Sound, and also the numerator of every channel frequency computed in
        /// Memory_Writing.
        /// </summary>
        private int SAMPLE_RATE = 31440;
        /// <summary>
        /// Indexed by the low nibble of AUDC0/AUDC1; each entry holds one period of the waveform,
        /// from 1 to 511 samples long.
        /// </summary>
        private bool[][] SOUND_PATTERN = new bool[16][];

        public TIA_7800(Device device)
        {
            this.device = device;
            memory = device.memory;

            float volume = 1;
            bool pokey = false;
            if (DOM.HasChild(device.programElem, "Sound"))
            {
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume")) volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
                // The pokey attribute counts by its presence alone and its value is not read; it
                // raises the channel count from 2 to 6.
                if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "pokey")) pokey = true;
            }
            // The gain is half the configured volume, so the default volume of 1 gives 0.5.
            sound = new Sound(pokey ? 6 : 2, SAMPLE_RATE, 0.5f * volume);
            device.sound = sound;
            // Memory_Writing indexes these tables, so they are filled here before any write can
            // reach it.
            CreateSoundPatterns();
        }

        public void CreateSoundPatterns()
        {
            // All sixteen indices have a case, so no entry is left null.
            for (int i = 0; i < 16; i++)
            {
                switch (i)
                {
                    // A constant high level with a period of one sample.
                    case 0x0:
                    case 0xB:
                        SOUND_PATTERN[i] = new bool[1];
                        SOUND_PATTERN[i][0] = true;
                        break;
                    // This 4-bit shift register starts at 15, outputs its low bit, then shifts
                    // right and feeds bit0 XOR bit1 into bit 3. For example 15 gives out 1 and
                    // becomes 7, then 3, then 1, then 8, giving outputs 1,1,1,1,0 so far.
                    case 0x1:
                        SOUND_PATTERN[i] = new bool[15];
                        int reg1 = 15;
                        for (int h = 0; h < 15; h++)
                        {
                            SOUND_PATTERN[i][h] = (reg1 & 1) == 1;
                            int bit1 = ((reg1 & 2) >> 1) ^ (reg1 & 1);
                            reg1 = (reg1 >> 1) + (bit1 << 3);
                        }
                        break;
                    // This register is stepped before output, and each state emits a run of 18
                    // samples if its low bit is set or 13 if it is clear. The 15 states hold eight
                    // odd and seven even values, so 8×18 + 7×13 = 235 fills the array exactly; a
                    // changed run length needs a new size.
                    case 0x2:
                        SOUND_PATTERN[i] = new bool[235];
                        int reg2 = 15;
                        int k = 0;
                        for (int h = 0; h < 15; h++)
                        {
                            int bit2 = ((reg2 & 2) >> 1) ^ (reg2 & 1);
                            reg2 = (reg2 >> 1) + (bit2 << 3);
                            for (int j = 0; j < ((reg2 & 1) == 1 ? 18 : 13); j++)
                            {
                                SOUND_PATTERN[i][k++] = (reg2 & 1) == 1;
                            }
                        }
                        break;
                    // A 5-bit register (seed 19, feedback bit0 XOR bit2 into bit 4) steps on every
                    // sample. The 4-bit register that gives the output steps only when the 5-bit
                    // register's new low bit is 1. The length 465 is 15 × 31.
                    case 0x3:
                        SOUND_PATTERN[i] = new bool[465];
                        int reg3h = 19, reg3 = 15;
                        for (int h = 0; h < 465; h++)
                        {
                            SOUND_PATTERN[i][h] = (reg3 & 1) == 1;
                            int bit3h = ((reg3h & 4) >> 2) ^ (reg3h & 1);
                            reg3h = (reg3h >> 1) + (bit3h << 4);
                            if ((reg3h & 1) == 1)
                            {
                                int bit3 = ((reg3 & 2) >> 1) ^ (reg3 & 1);
                                reg3 = (reg3 >> 1) + (bit3 << 3);
                            }
                        }
                        break;
                    // A square wave with a period of two samples.
                    case 0x4:
                    case 0x5:
                        SOUND_PATTERN[i] = new bool[2];
                        SOUND_PATTERN[i][0] = true;
                        SOUND_PATTERN[i][1] = false;
                        break;
                    // 18 high samples followed by 13 low samples, 31 in all.
                    case 0x6:
                    case 0xA:
                        SOUND_PATTERN[i] = new bool[31];
                        for (int j = 0; j < 18; j++) SOUND_PATTERN[i][j] = true;
                        for (int j = 0; j < 13; j++) SOUND_PATTERN[i][j + 18] = false;
                        break;
                    // A 5-bit register with seed 31 and feedback bit0 XOR bit2 into bit 4; its low
                    // bit is recorded for 31 steps.
                    case 0x7:
                    case 0x9:
                        SOUND_PATTERN[i] = new bool[31];
                        int reg7 = 31;
                        for (int h = 0; h < 31; h++)
                        {
                            SOUND_PATTERN[i][h] = (reg7 & 1) == 1;
                            int bit7 = ((reg7 & 4) >> 2) ^ (reg7 & 1);
                            reg7 = (reg7 >> 1) + (bit7 << 4);
                        }
                        break;
                    // A 9-bit register with seed 511 and feedback bit0 XOR bit4 into bit 8; its
                    // low bit is recorded for 511 steps.
                    case 0x8:
                        SOUND_PATTERN[i] = new bool[511];
                        int reg8 = 511;
                        for (int h = 0; h < 511; h++)
                        {
                            SOUND_PATTERN[i][h] = (reg8 & 1) == 1;
                            int bit8 = ((reg8 & 0x10) >> 4) ^ (reg8 & 1);
                            reg8 = (reg8 >> 1) + (bit8 << 8);
                        }
                        break;
                    // Three high samples, then three low.
                    case 0xC:
                    case 0xD:
                        SOUND_PATTERN[i] = new bool[6];
                        SOUND_PATTERN[i][0] = true;
                        SOUND_PATTERN[i][1] = true;
                        SOUND_PATTERN[i][2] = true;
                        SOUND_PATTERN[i][3] = false;
                        SOUND_PATTERN[i][4] = false;
                        SOUND_PATTERN[i][5] = false;
                        break;
                    // The 18/13 split of case 6 stretched three times: 54 high samples, then 39
                    // low.
                    case 0xE:
                        SOUND_PATTERN[i] = new bool[93];
                        for (int j = 0; j < 54; j++) SOUND_PATTERN[i][j] = true;
                        for (int j = 0; j < 39; j++) SOUND_PATTERN[i][j + 54] = false;
                        break;
                    // The same 5-bit sequence as case 7, with each output held for three samples,
                    // so 31 × 3 = 93.
                    case 0xF:
                        SOUND_PATTERN[i] = new bool[93];
                        int regf = 31;
                        for (int h = 0; h < 31; h++)
                        {
                            SOUND_PATTERN[i][h * 3] = (regf & 1) == 1;
                            SOUND_PATTERN[i][h * 3 + 1] = SOUND_PATTERN[i][h * 3];
                            SOUND_PATTERN[i][h * 3 + 2] = SOUND_PATTERN[i][h * 3];
                            int bitf = ((regf & 4) >> 2) ^ (regf & 1);
                            regf = (regf >> 1) + (bitf << 4);
                        }
                        break;
                }
            }
        }

        public void Memory_Reading(uint location)
        {
            uint mappedLocation = location;
            // Addresses below 0x20 fold onto 0x00–0x0F, so 0x18 is handled as INPT0 (0x08).
            // Addresses at 0x20 or above stay unchanged and match no case. The refreshed byte is
            // still written at the original location.
            if (mappedLocation < 0x20) mappedLocation %= 0x10;
            switch (mappedLocation)
            {
                case INPT0:
                    // Only bit 7 is replaced and the other bits keep their stored value;
                    // swappedButtons exchanges which button feeds INPT0 and which feeds INPT1.
                    memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, device.controller.swappedButtons ? device.controller.player[0].button1 : device.controller.player[0].button2)));
                    break;
                case INPT1:
                    memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, device.controller.swappedButtons ? device.controller.player[0].button2 : device.controller.player[0].button1)));
                    break;
                case INPT2:
                    memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, device.controller.swappedButtons ? device.controller.player[1].button1 : device.controller.player[1].button2)));
                    break;
                case INPT3:
                    memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, device.controller.swappedButtons ? device.controller.player[1].button2 : device.controller.player[1].button1)));
                    break;
                case INPT4:
                    // When the byte at 0x283 equals 0x14, bit 7 is forced to 1. Otherwise it is 1
                    // only while both of player 0's buttons are released, so a press reads as 0.
                    if (memory.ReadByte(0x283) == 0x14)
                        memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, true)));
                    else
                        memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, !device.controller.player[0].button1 && !device.controller.player[0].button2)));
                    // A light gun overrides the button result: bit 7 reads 0 while the sensor sees
                    // light. The cast requires the device to be an Atari_7800.
                    if (device.controller.type == Controller.Type.LIGHTGUN)
                        memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, !((Atari_7800)device).LightGunSensorSeesLight())));
                    break;
                case INPT5:
                    // The same as INPT4, but for player 1, with no light-gun override.
                    if (memory.ReadByte(0x283) == 0x14)
                        memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, true)));
                    else
                        memory.WriteByte(location, (byte)((memory.ReadByte(location) & ~0x80) | BitLogic.SetBit(0x80, !device.controller.player[1].button1 && !device.controller.player[1].button2)));
                    break;
                // These two addresses are set to 0x0F on every read.
                case 0x0E:
                case 0x0F:
                    memory.WriteByte(location, 0x0F);
                    break;
                default:
                    break;
            }
        }

        public void Memory_Writing(uint location)
        {
            switch (location)
            {
                case AUDC0:
                    // The low nibble picks the table, so a write of 0x34 selects pattern 4, the
                    // two-sample square wave.
                    sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[memory.ReadByte(AUDC0) & 0x0F]);
                    break;
                case AUDC1:
                    sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERN[memory.ReadByte(AUDC1) & 0x0F]);
                    break;
                case AUDF0:
                    // The frequency is 31440 / (n + 1), where n is the low five bits: n = 0 gives
                    // 31440 and n = 31 gives 982.5. The upper three bits are ignored.
                    sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)SAMPLE_RATE / ((float)(memory.ReadByte(AUDF0) & 0x1F) + 1));
                    break;
                case AUDF1:
                    sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)SAMPLE_RATE / ((float)(memory.ReadByte(AUDF1) & 0x1F) + 1));
                    break;
                case AUDV0:
                    // The low four bits are scaled over 15: a value of 15 gives 1.0, 8 gives about
                    // 0.533 and 0 gives silence.
                    sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (float)(memory.ReadByte(AUDV0) & 0x0F) / 15);
                    break;
                case AUDV1:
                    sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (float)(memory.ReadByte(AUDV1) & 0x0F) / 15);
                    break;
                default:
                    break;
            }
        }

        public void Update()
        {
        }

        public void Run(int cycles)
        {
        }

        public bool GetSnapshot(Snapshot snapshot)
        {
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            return true;
        }

        public bool GetStatus(List<DataValue> dataBlock, Memory checkState, TIA_7800 checkStateTIA)
        {
            // The first ++i makes 16, so rows 16 to 22 are filled and dataBlock needs at least 23
            // entries; rows below 16 are left as they are. Row 16 is a header with Status set to
            // true.
            int i = 15;
            dataBlock[++i].Data = "Input";
            dataBlock[i].Status = true;
            dataBlock[++i].Data = "P0 - B1";
            // Value is "True" only when the mapped byte equals exactly 0x80; any other bit set
            // gives "False". Status marks a row whose result differs from checkState, and it is
            // false for every row when checkState is null.
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT0) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT0) == 0x80) != (checkState.ReadByte_Mapped(INPT0) == 0x80)) ? true : false;
            dataBlock[++i].Data = "P0 - B2";
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT1) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT1) == 0x80) != (checkState.ReadByte_Mapped(INPT1) == 0x80)) ? true : false;
            dataBlock[++i].Data = "P1 - B1";
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT2) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT2) == 0x80) != (checkState.ReadByte_Mapped(INPT2) == 0x80)) ? true : false;
            dataBlock[++i].Data = "P1 - B2";
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT3) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT3) == 0x80) != (checkState.ReadByte_Mapped(INPT3) == 0x80)) ? true : false;
            dataBlock[++i].Data = "P0 - B1+2";
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT4) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT4) == 0x80) != (checkState.ReadByte_Mapped(INPT4) == 0x80)) ? true : false;
            dataBlock[++i].Data = "P1 - B1+2";
            dataBlock[i].Value = (memory.ReadByte_Mapped(INPT5) == 0x80).ToString();
            dataBlock[i].Status = (checkState != null && (memory.ReadByte_Mapped(INPT5) == 0x80) != (checkState.ReadByte_Mapped(INPT5) == 0x80)) ? true : false;
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            // Each line is annotated in place.
            for (int i = 0; i < programCode.Count; i++) Disassemble(programCode[i]);
        }

        private void Disassemble(ProgramLine programLine)
        {
            // Lines with no hex operand after " $" are left untouched. The match is by exact
            // address, so a folded address such as $18 gets no label; only the thirteen named
            // addresses append "; NAME" to the existing comment.
            int addr = Text.FindHex(programLine.Instruction, " $");
            if (addr == int.MinValue) return;

            switch ((uint)addr)
            {
                case VBLANK: programLine.Comment += "; VBLANK"; break;
                case AUDC0: programLine.Comment += "; AUDC0"; break;
                case AUDC1: programLine.Comment += "; AUDC1"; break;
                case AUDF0: programLine.Comment += "; AUDF0"; break;
                case AUDF1: programLine.Comment += "; AUDF1"; break;
                case AUDV0: programLine.Comment += "; AUDV0"; break;
                case AUDV1: programLine.Comment += "; AUDV1"; break;
                case INPT0: programLine.Comment += "; INPT0"; break;
                case INPT1: programLine.Comment += "; INPT1"; break;
                case INPT2: programLine.Comment += "; INPT2"; break;
                case INPT3: programLine.Comment += "; INPT3"; break;
                case INPT4: programLine.Comment += "; INPT4"; break;
                case INPT5: programLine.Comment += "; INPT5"; break;
            }
        }
    }
}
