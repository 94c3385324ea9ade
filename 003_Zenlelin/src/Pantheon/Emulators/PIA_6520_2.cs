/*
 * Emulates a two-port interface chip whose four registers sit at consecutive addresses starting at
 * memoryLocation. Memory_Reading writes the current register value into the shared memory at the
 * accessed address, and Memory_Writing copies the byte already stored there into the chip's state.
 * For each port, bit 2 of its control register decides whether the port address reaches the data
 * byte or the direction byte. PendInterrupt queues interrupt lines into a bitmask, and Run clears
 * one line at a time once the CPU accepts the IRQ state change. The remaining methods save and
 * restore the seven state bytes, fill a debugger status table and label disassembly lines.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class PIA_6520_2
    {
        /// <summary>
        /// Register offsets from memoryLocation: port A data or direction at 0, port A control at
        /// 1, port B data or direction at 2, port B control at 3.
        /// </summary>
        public const uint PORTA = 0;
        public const uint PORTB = 2;
        public const uint PACTL = 1;
        public const uint PBCTL = 3;

        /// <summary>
        /// One bit per interrupt line, so several lines can be pending in pendInterrupts at the
        /// same time.
        /// </summary>
        public const uint IRQ_A1 = 1;
        public const uint IRQ_A2 = 2;
        public const uint IRQ_B1 = 4;
        public const uint IRQ_B2 = 8;
        public const uint IRQ1_ENABLE = 1;
        public const uint DATAREG_OUTREG_SELECT = 4;
        public const uint IRQ2_ENABLE = 8;
        public const uint IRQ2_STATUS = 64;
        public const uint IRQ1_STATUS = 128;

        /// <summary>
        /// Every register starts at zero, so the port addresses reach the direction bytes until
        /// software sets bit 2 of a control register.
        /// </summary>
        byte value_PortA;
        byte value_PortB;
        byte direction_PortA;
        byte direction_PortB;
        byte control_PortA;
        byte control_PortB;
        /// <summary>
        /// Bitmask of IRQ_A1..IRQ_B2 values, OR-ed in by PendInterrupt and cleared one bit per call
        /// by Run.
        /// </summary>
        byte pendInterrupts;

        public Device device;
        public Memory memory;
        public uint memoryLocation;

        /// <summary>
        /// Keeps the device's memory so register values are exchanged through the same byte store
        /// the CPU reads and writes.
        /// </summary>
        public PIA_6520_2(Device device, uint memoryLocation)
        {
            this.device = device;
            memory = device.memory;
            this.memoryLocation = memoryLocation;
        }

        // Handle reading to PIA registers.
        public void Memory_Reading(uint location)
        {
            // The subtraction is unsigned, so an address below memoryLocation wraps to a huge
            // value, matches no case, and nothing happens.
            switch (location - memoryLocation)
            {
                case PORTA:
                    if (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortA))
                    {
                        byte port = value_PortA;
                        // On the device's pia1, bit 7 is forced to 1 only in the returned byte;
                        // value_PortA keeps its stored bit.
                        if (device is Commodore_PET && this == ((Commodore_PET)device).pia1)
                            port |= 0x80;  // Bit 7 held high (Commodore PET test)
                        memory.WriteByte(location, port);
                        // 63 is 0b00111111, so reading the data byte clears both status flags
                        // (bits 6 and 7), e.g. 0xC5 becomes 0x05.
                        control_PortA &= 63;
                    }
                    else
                    {
                        memory.WriteByte(location, direction_PortA);
                    }
                    break;
                case PORTB:
                    if (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortB))
                    {
                        byte port = value_PortB;
                        if (device is Commodore_PET && this == ((Commodore_PET)device).pia1)
                        {
                            // Keyboard scan on pia1: the low nibble of port A picks a row (0..15),
                            // and each port B bit becomes 0 when IsKeyDown reports that column
                            // pressed and 1 otherwise. IRQ1_STATUS and IRQ2_STATUS serve here only
                            // as the masks for bits 7 and 6. Example: port A 0x03 with only column
                            // 2 down gives 0xFB.
                            port = (byte)BitLogic.SetBit(IRQ1_STATUS, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 7), port);
                            port = (byte)BitLogic.SetBit(IRQ2_STATUS, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 6), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT5, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 5), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT4, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 4), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT3, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 3), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT2, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 2), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT1, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 1), port);
                            port = (byte)BitLogic.SetBit(BitLogic.BIT0, !((Commodore_PET)device).IsKeyDown(value_PortA & 0x0f, 0), port);
                        }
                        memory.WriteByte(location, port);
                        // As with port A, the data read acknowledges port B by dropping bits 6 and
                        // 7.
                        control_PortB &= 63;
                    }
                    else
                    {
                        memory.WriteByte(location, direction_PortB);
                    }
                    break;
                case PACTL:
                    // Control reads return the register as is and, unlike data reads, leave the
                    // status flags set.
                    memory.WriteByte(location, control_PortA);
                    break;
                case PBCTL:
                    memory.WriteByte(location, control_PortB);
                    break;
            }
        }

        // Handle writting to PIA registers.
        public void Memory_Writing(uint location)
        {
            // The CPU's byte is already in memory at this address; each case copies it into the
            // matching register.
            switch (location - memoryLocation)
            {
                case PORTA:
                    // The mode is taken from the control register at the time of the write, so the
                    // control register must be written before the direction or data byte.
                    if (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortA))
                        value_PortA = memory.ReadByte(location);
                    else
                        direction_PortA = memory.ReadByte(location);
                    break;
                case PORTB:
                    if (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortB))
                        value_PortB = memory.ReadByte(location);
                    else
                        direction_PortB = memory.ReadByte(location);
                    break;
                case PACTL:
                    // The whole byte is replaced, status bits included, so a control write can
                    // also set or clear the status flags.
                    control_PortA = memory.ReadByte(location);
                    break;
                case PBCTL:
                    control_PortB = memory.ReadByte(location);
                    break;
            }
        }

        /// <summary>
        /// Queues a line only if its enable bit is set and its status flag is clear. Otherwise the
        /// request is dropped, not deferred. Nothing here sets the status flag.
        /// </summary>
        public void PendInterrupt(uint irq)
        {
            if (irq == IRQ_A1)
            {
                if (!BitLogic.IsSet(IRQ1_ENABLE, control_PortA) || BitLogic.IsSet(IRQ1_STATUS, control_PortA)) return;
            }
            if (irq == IRQ_A2)
            {
                if (!BitLogic.IsSet(IRQ2_ENABLE, control_PortA) || BitLogic.IsSet(IRQ2_STATUS, control_PortA)) return;
            }
            if (irq == IRQ_B1)
            {
                if (!BitLogic.IsSet(IRQ1_ENABLE, control_PortB) || BitLogic.IsSet(IRQ1_STATUS, control_PortB)) return;
            }
            if (irq == IRQ_B2)
            {
                if (!BitLogic.IsSet(IRQ2_ENABLE, control_PortB) || BitLogic.IsSet(IRQ2_STATUS, control_PortB)) return;
            }
            // OR-ing means pending the same line twice leaves a single bit. An irq outside the
            // four line values passes every check and is OR-ed in as given.
            pendInterrupts |= (byte)irq;
        }

        /// <summary>
        /// Empty; all per-step work happens in Run.
        /// </summary>
        public void Update()
        {

        }

        // Process the PIA regardless of emulated CPU cycles.
        public void Run(int cycles)
        {
            // At most one pending line is cleared per call, in the order A1, A2, B1, B2, and only
            // when ChangeState returns true; otherwise the mask waits for a later call. cycles is
            // not used.
            if (pendInterrupts != 0)
            {
                // If interrupt already in service....don't do anything.
                if (device.cpu.ChangeState(Device.CpuState.IRQPROCESSED))
                {
                    if ((pendInterrupts & IRQ_A1) == IRQ_A1)
                    {
                        // IRQ_A1 is 1 and its bit was just found set, so the decrement clears
                        // exactly that bit.
                        pendInterrupts--;
                    }
                    else if ((pendInterrupts & IRQ_A2) == IRQ_A2)
                    {
                        pendInterrupts -= (byte)IRQ_A2;
                    }
                    else if ((pendInterrupts & IRQ_B1) == IRQ_B1)
                    {
                        pendInterrupts -= (byte)IRQ_B1;
                    }
                    else if ((pendInterrupts & IRQ_B2) == IRQ_B2)
                    {
                        pendInterrupts -= (byte)IRQ_B2;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the seven state bytes, which SetSnapshot must read back in the same order.
        /// device, memory and memoryLocation are not saved.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(value_PortA);
            snapshot.Write(value_PortB);
            snapshot.Write(direction_PortA);
            snapshot.Write(direction_PortB);
            snapshot.Write(control_PortA);
            snapshot.Write(control_PortB);
            snapshot.Write(pendInterrupts);

            return true;
        }
        public bool SetSnapshot(Snapshot snapshot)
        {
            // The order matches GetSnapshot exactly, so any change must be made in both methods.
            value_PortA = snapshot.ReadByte();
            value_PortB = snapshot.ReadByte();
            direction_PortA = snapshot.ReadByte();
            direction_PortB = snapshot.ReadByte();
            control_PortA = snapshot.ReadByte();
            control_PortB = snapshot.ReadByte();
            pendInterrupts = snapshot.ReadByte();

            return true;
        }

        /// <summary>
        /// Fills 15 consecutive entries from pos to pos+14: a title, a blank, six rows per port,
        /// and a blank between the ports. The list must already hold those entries. A value row's
        /// Status is true only when checkState is given and that field differs from it; header rows
        /// always get true.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, PIA_6520_2 checkState, int pos)
        {
            dataBlock[pos].Data = "PIA 6520";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Port A";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Mode";
            dataBlock[pos].Value = (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortA)) ? "Data" : "I/O";
            dataBlock[pos].Status = (checkState == null || BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortA) == BitLogic.IsSet(DATAREG_OUTREG_SELECT, checkState.control_PortA)) ? false : true;
            dataBlock[++pos].Data = "Data";
            dataBlock[pos].Value = value_PortA.ToString("X2");
            dataBlock[pos].Status = (checkState == null || value_PortA == checkState.value_PortA) ? false : true;
            dataBlock[++pos].Data = "I/O";
            dataBlock[pos].Value = Text.ToBinary((byte)direction_PortA, "11111111");
            dataBlock[pos].Status = (checkState == null || direction_PortA == checkState.direction_PortA) ? false : true;
            dataBlock[++pos].Data = "IRQ1";
            // Shown as enable/status, e.g. control 0x81 gives "On/Set". The row counts as changed
            // if either bit differs.
            dataBlock[pos].Value = ((BitLogic.IsSet(IRQ1_ENABLE, control_PortA)) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ1_STATUS, control_PortA) ? "Set" : "Clr");
            dataBlock[pos].Status = (checkState == null || (BitLogic.IsSet(IRQ1_ENABLE, control_PortA) == BitLogic.IsSet(IRQ1_ENABLE, checkState.control_PortA) &&
                BitLogic.IsSet(IRQ1_STATUS, control_PortA) == BitLogic.IsSet(IRQ1_STATUS, checkState.control_PortA))) ? false : true;
            dataBlock[++pos].Data = "IRQ2";
            dataBlock[pos].Value = ((BitLogic.IsSet(IRQ2_ENABLE, control_PortA)) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ2_STATUS, control_PortA) ? "Set" : "Clr");
            dataBlock[pos].Status = (checkState == null || (BitLogic.IsSet(IRQ2_ENABLE, control_PortA) == BitLogic.IsSet(IRQ2_ENABLE, checkState.control_PortA) &&
                BitLogic.IsSet(IRQ2_STATUS, control_PortA) == BitLogic.IsSet(IRQ2_STATUS, checkState.control_PortA))) ? false : true;
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Port B";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Mode";
            dataBlock[pos].Value = (BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortB)) ? "Data" : "I/O";
            dataBlock[pos].Status = (checkState == null || BitLogic.IsSet(DATAREG_OUTREG_SELECT, control_PortB) == BitLogic.IsSet(DATAREG_OUTREG_SELECT, checkState.control_PortB)) ? false : true;
            dataBlock[++pos].Data = "Data";
            dataBlock[pos].Value = value_PortB.ToString("X2");
            dataBlock[pos].Status = (checkState == null || value_PortB == checkState.value_PortB) ? false : true;
            dataBlock[++pos].Data = "I/O";
            dataBlock[pos].Value = Text.ToBinary((byte)direction_PortB, "11111111");
            dataBlock[pos].Status = (checkState == null || direction_PortB == checkState.direction_PortB) ? false : true;
            dataBlock[++pos].Data = "IRQ1";
            dataBlock[pos].Value = ((BitLogic.IsSet(IRQ1_ENABLE, control_PortB)) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ1_STATUS, control_PortB) ? "Set" : "Clr");
            dataBlock[pos].Status = (checkState == null || (BitLogic.IsSet(IRQ1_ENABLE, control_PortB) == BitLogic.IsSet(IRQ1_ENABLE, checkState.control_PortB) &&
                BitLogic.IsSet(IRQ1_STATUS, control_PortB) == BitLogic.IsSet(IRQ1_STATUS, checkState.control_PortB))) ? false : true;
            dataBlock[++pos].Data = "IRQ2";
            dataBlock[pos].Value = ((BitLogic.IsSet(IRQ2_ENABLE, control_PortB)) ? "On" : "Off") + "/" + (BitLogic.IsSet(IRQ2_STATUS, control_PortB) ? "Set" : "Clr");
            dataBlock[pos].Status = (checkState == null || (BitLogic.IsSet(IRQ2_ENABLE, control_PortB) == BitLogic.IsSet(IRQ2_ENABLE, checkState.control_PortB) &&
                BitLogic.IsSet(IRQ2_STATUS, control_PortB) == BitLogic.IsSet(IRQ2_STATUS, checkState.control_PortB))) ? false : true;

            return true;
        }


        /// <summary>
        /// Appends a register label to the comment of each line whose instruction names one of the
        /// four register addresses. The label prefix is PIA1 or PIA2 on the Commodore_PET device
        /// and PIA elsewhere.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            string piaType = "PIA";
            if (device is Commodore_PET)
            {
                if (this == ((Commodore_PET)device).pia1)
                    piaType = "PIA1";
                else
                    piaType = "PIA2";
            }
            for (int line = 0; line < programCode.Count; line++)
            {
                var progLine = programCode[line];
                // An address found after " $" that is not one of the four registers matches no
                // case, and the line is left unchanged.
                switch (Text.FindHex(progLine.Instruction, " $") - memoryLocation)
                {
                    case PORTA:
                        // The label is appended, so running this twice over the same lines adds it
                        // twice.
                        progLine.Comment += "; " + piaType + "-PORTA";
                        break;
                    case PORTB:
                        progLine.Comment += "; " + piaType + "-PORTB";
                        break;
                    case PACTL:
                        progLine.Comment += "; " + piaType + "-PACTL";
                        break;
                    case PBCTL:
                        progLine.Comment += "; " + piaType + "-PBCTL";
                        break;
                }
            }
        }
    }
}
