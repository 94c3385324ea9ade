/*
 * Emulates a three-port parallel interface chip for MSX and MSX2 machines, with CPU register reads
 * and writes arriving through Reading and Writing and reaching into the owning device. Port A
 * writes reconfigure the device's memory slots. Port C bit 7 and single-bit control commands set
 * the internal speaker volume. Port B reads in input mode scan the keyboard row selected by the
 * low nibble of port C. The control register sets each port's direction and mode, and the
 * direction then gates later writes, while the snapshot and status methods save, restore and
 * display the nine port fields.
 */
using Pantheon.Utils;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class PPI_8255
    {
        /// <summary>
        /// Register numbers 0 to 3 passed to Reading and Writing select port A, B, C or the control
        /// register.
        /// </summary>
        public const byte PORT_A = 0x00;
        public const byte PORT_B = 0x01;
        public const byte PORT_C = 0x02;
        public const byte CONTROL_REGISTER = 0x03;
        public const byte SIMPLE_IO = 0x00;
        public const byte STROBED_IO = 0x01;
        public const byte STROBED_BIDIRECTIONAL_IO = 0x02;
        /// <summary>
        /// Each port keeps a latched value, a direction flag (true means input) and a mode; all
        /// start at zero, so every port begins as output in mode 0.
        /// </summary>
        private byte portA_value;
        private bool portA_input;
        private byte portA_mode;
        private byte portB_value;
        private bool portB_input;
        private byte portB_mode;
        private byte portC_value;
        private bool portC_input;
        private byte portC_mode;
        /// <summary>
        /// Reading and Writing test this against MSX and MSX2; for any other device type they only
        /// update the latched fields.
        /// </summary>
        public Device device;

        public PPI_8255(Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// Returns 0 for the control register or any unknown register, since only the three ports
        /// have cases.
        /// </summary>
        public byte Reading(byte register)
        {
            byte value = 0x00;
            switch (register)
            {
                case PORT_A:
                    value = portA_value;
                    break;
                case PORT_B:
                    // In input mode port B reflects the keyboard, with the row taken from the low
                    // four bits of port C, so port C = 0x08 scans row 8. Each bit is the inverted
                    // key state, so a pressed key yields a 0 bit.
                    if (portB_input)
                    {
                        int row = portC_value & 0x0F;
                        if (device is MSX)
                        {
                            portB_value = BitLogic.GetByte(
                                !((MSX)device).IsKeyDown(row, 0),
                                !((MSX)device).IsKeyDown(row, 1),
                                !((MSX)device).IsKeyDown(row, 2),
                                !((MSX)device).IsKeyDown(row, 3),
                                !((MSX)device).IsKeyDown(row, 4),
                                !((MSX)device).IsKeyDown(row, 5),
                                !((MSX)device).IsKeyDown(row, 6),
                                !((MSX)device).IsKeyDown(row, 7));
                        }
						if (device is MSX2)
						{
                            portB_value = BitLogic.GetByte(
                                !((MSX2)device).IsKeyDown(row, 0),
                                !((MSX2)device).IsKeyDown(row, 1),
                                !((MSX2)device).IsKeyDown(row, 2),
                                !((MSX2)device).IsKeyDown(row, 3),
                                !((MSX2)device).IsKeyDown(row, 4),
                                !((MSX2)device).IsKeyDown(row, 5),
                                !((MSX2)device).IsKeyDown(row, 6),
                                !((MSX2)device).IsKeyDown(row, 7));
                        }
                    }
                    // In output mode, or on other device types, the last latched value is
                    // returned.
                    value = portB_value;
                    break;
                case PORT_C:
                    value = portC_value;
                    break;
            }
            return value;
        }

        public void Writing(byte register, byte val)
        {
            switch (register)
            {
                case PORT_A:
                    // Writes to a port configured as input are ignored, and the latched value
                    // stays as it was.
                    if (!portA_input)
                    {
                        portA_value = val;
                        // On MSX the byte is split into four 2-bit fields from the low bits up, so
                        // 0xE4 (binary 11 10 01 00) passes 0, 1, 2 and 3 as the first four
                        // arguments.
                        if(device is MSX)
                        {
                            ((MSX)device).ConfigureMemorySlots((byte)(portA_value & 3), (byte)((portA_value >> 2) & 3), (byte)((portA_value >> 4) & 3), (byte)((portA_value >> 6) & 3), 0);
                        }
                        // MSX2 receives the raw byte and re-passes its own current secondary slot
                        // register and RAM bank values.
                        if (device is MSX2)
						{
                            ((MSX2)device).ConfigureMemorySlots(portA_value, ((MSX2)device).secondarySlotRegister, ((MSX2)device).ramBankInMemoryBank0, ((MSX2)device).ramBankInMemoryBank1, ((MSX2)device).ramBankInMemoryBank2, ((MSX2)device).ramBankInMemoryBank3);
						}

                    }
                    break;
                case PORT_B:
                    if (!portB_input)
                    {
                        portB_value = val;
                    }
                    break;
                case PORT_C:
                    if (!portC_input)
                    {
                        portC_value = val;
                        // Bit 7 of port C sets the speaker volume to 1 or 0, stamped with the
                        // device's current time; an internalSpeaker of -1 skips the event.
                        if (device is MSX && ((MSX)device).internalSpeaker != -1)
                        {
                            ((MSX)device).sound.AddEvent(((MSX)device).internalSpeaker, ((MSX)device).GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(0x80, val) ? 1f : 0f);
                        }
                        if (device is MSX2 && ((MSX2)device).internalSpeaker != -1)
						{
                            ((MSX2)device).sound.AddEvent(((MSX2)device).internalSpeaker, ((MSX2)device).GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(0x80, val) ? 1f : 0f);
                        }
                    }
                    break;
                case CONTROL_REGISTER:
                    // With bit 7 set this is a mode-definition word: bit 0 sets port C direction,
                    // bit 1 port B direction, bit 2 port B mode, bit 4 port A direction and bits
                    // 5-6 port A mode. For example, 0x82 makes port B an input and A and C
                    // outputs, all in mode 0.
                    if (BitLogic.IsSet(0x80, val))
                    {
                        portC_input = BitLogic.IsSet(0x01, val);
                        portB_input = BitLogic.IsSet(0x02, val);
                        portB_mode = (byte)((val >> 2) & 1);
                        portA_input = BitLogic.IsSet(0x10, val);
                        portA_mode = (byte)((val >> 5) & 3);
                    }
                    else if ((val & 0x0E) == 0x0E)
                    {
                        // With bit 7 clear the word is a single-bit command, and bits 1-3 all set
                        // select port C bit 7 while bit 0 gives its level, so 0x0F turns the
                        // speaker on and 0x0E turns it off. The latched port C value is left
                        // unchanged here.
                        if (device is MSX && ((MSX)device).internalSpeaker != -1)
                        {
                            ((MSX)device).sound.AddEvent(((MSX)device).internalSpeaker, ((MSX)device).GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(0x01, val) ? 1f : 0f);
                        }
                        if (device is MSX2 && ((MSX2)device).internalSpeaker != -1)
                        {
                            ((MSX2)device).sound.AddEvent(((MSX2)device).internalSpeaker, ((MSX2)device).GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(0x01, val) ? 1f : 0f);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Update and Run do nothing, so state changes only through register access or snapshot
        /// restore.
        /// </summary>
        public void Update()
        {}

        public void Run(int cycles)
        {}

        /// <summary>
        /// Writes the nine fields in a fixed order that SetSnapshot reads back; changing one order
        /// without the other misaligns restored state.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(portA_value);
            snapshot.Write(portA_input);
            snapshot.Write(portA_mode);
            snapshot.Write(portB_value);
            snapshot.Write(portB_input);
            snapshot.Write(portB_mode);
            snapshot.Write(portC_value);
            snapshot.Write(portC_input);
            snapshot.Write(portC_mode);
            return true;
        }

        /// <summary>
        /// Restores only the fields and does not re-apply memory slots or speaker volume to the
        /// device.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            portA_value = snapshot.ReadByte();
            portA_input = snapshot.ReadBoolean();
            portA_mode = snapshot.ReadByte();
            portB_value = snapshot.ReadByte();
            portB_input = snapshot.ReadBoolean();
            portB_mode = snapshot.ReadByte();
            portC_value = snapshot.ReadByte();
            portC_input = snapshot.ReadBoolean();
            portC_mode = snapshot.ReadByte();
            return true;
        }

        /// <summary>
        /// Fills consecutive dataBlock entries from pos, so the list must already hold six entries
        /// from pos, or seven when pos is nonzero, which adds a heading row first. Status marks
        /// entries that differ from checkState, and all are false when checkState is null. Modes
        /// are shown one higher, so mode 0 appears as "M 1".
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, PPI_8255 checkState, int pos)
        {
            if (pos != 0)
            {
                dataBlock[pos].Data = "PPI 8255";
                dataBlock[pos].Status = true;
                pos++;
            }
            dataBlock[pos].Data = "Port A";
            dataBlock[pos].Value = (portA_input ? "IN" : "OUT") + "/M " + (portA_mode + 1);
            dataBlock[pos].Status = checkState != null && (portA_input != checkState.portA_input || portA_mode != checkState.portA_mode);
            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Text.ToBinary(portA_value, "11111111");
            dataBlock[pos].Status = checkState != null && portA_value != checkState.portA_value;

            dataBlock[++pos].Data = "Port B";
            dataBlock[pos].Value = (portB_input ? "IN" : "OUT") + "/M " + (portB_mode + 1);
            dataBlock[pos].Status = checkState != null && (portB_input != checkState.portB_input || portB_mode != checkState.portB_mode);
            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Text.ToBinary(portB_value, "11111111");
            dataBlock[pos].Status = checkState != null && portB_value != checkState.portB_value;

            dataBlock[++pos].Data = "Port C";
            dataBlock[pos].Value = (portC_input ? "IN" : "OUT") + "/M " + (portC_mode + 1);
            dataBlock[pos].Status = checkState != null && (portC_input != checkState.portC_input || portC_mode != checkState.portC_mode);
            dataBlock[++pos].Data = "Value";
            dataBlock[pos].Value = Text.ToBinary(portC_value, "11111111");
            dataBlock[pos].Status = checkState != null && portC_value != checkState.portC_value;

            return true;
        }
    }
}
