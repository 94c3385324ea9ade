/*
 * Emulates a WD1793 floppy controller for MSX machines, working on an in-memory diskette image
 * reached through the owning device. The CPU side calls Read and Write with a register number.
 * Writing the command register while not busy stores the command, sets busy and runs ExecuteCMD,
 * which updates the track and status flags and arms timeCounter. Run is then called with elapsed
 * cycles: when timeCounter runs out it clears busy and, for sector reads and writes, moves data
 * one byte at a time between the data register and the diskette, re-arming the timer for each
 * byte. Once a command ends, motorOffCounter counts down and then clears the motor bit.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pantheon.Emulators
{
    //WD1793
    public class WD1793
    {
        /// <summary>
        /// Register numbers accepted by Read and Write; any other number, including 5 and 6, falls
        /// through to a result of 0 in both.
        /// </summary>
        public const uint COMMAND_STATUS = 0;
        public const uint TRACK_REGISTER = 1;
        public const uint SECTOR_REGISTER = 2;
        public const uint DATA_REGISTER = 3;
        public const uint SIDE_REGISTER = 4;
        public const uint DRIVE_REGISTER = 7;

        private const int SECTORS_PER_TRACK = 10;
        private const int BYTES_PER_SECTOR = 256;

        /// <summary>
        /// Status bit masks. The methods below change status through BitLogic bit names instead,
        /// using BIT0 as busy, BIT1 as data request, BIT2 as track 0, BIT4 as the error set when a
        /// move leaves the image, and BIT7 as motor on.
        /// </summary>
        private const byte STATUS_MOTOR_ON = 128;
        private const byte STATUS_WRITE_PROTECT = 64;
        private const byte STATUS_RECORD_TYPE_SPINUP = 32;
        private const byte STATUS_RECORD_NOT_FOUND = 16;
        private const byte STATUS_CRC_ERROR = 8;
        private const byte STATUS_LOST_DATA_TRACK_0 = 4;
        private const byte STATUS_DATA_REQUEST = 2;
        private const byte STATUS_CMD_BUSY = 1;

        public Device device;

        byte status = STATUS_MOTOR_ON;      // Status
        byte control;         // Control

        byte result;
        /// <summary>
        /// drive0 only appears in snapshots and the status view; side0 true selects diskette side 0
        /// and false selects side 1 for every sector access.
        /// </summary>
        bool drive0 = true, side0 = true;
        byte command;         // Command

        byte track;           // Track
        byte sector;          // Sector
        byte length;          // Field
        byte data;            // Data
        /// <summary>
        /// Direction used by the STEP commands; STEP_IN sets it and STEP_OUT clears it.
        /// </summary>
        bool stepIn = true;           // StepIn: true- Step In, false- Step Out
        /// <summary>
        /// Index of the next byte within the current sector for read and write transfers; starting
        /// a read or write sector resets it to 0, and Run or Write advance it.
        /// </summary>
        int sectorPos;

        /// <summary>
        /// Cycles left before the current command or byte step completes; IsLoading reports true
        /// while this is positive.
        /// </summary>
        int timeCounter;
        /// <summary>
        /// Cycles left, after a command ends, before the motor bit is cleared.
        /// </summary>
        int motorOffCounter;

        /// <summary>
        /// Delays in the same cycle units that Run receives: READ_DELAY for moves and for each read
        /// byte, WRITE_DELAY for each written byte, and AUTO_MOTOR_OFF for the motor-off countdown.
        /// </summary>
        int READ_DELAY = 100;
        int WRITE_DELAY = 200;
        int AUTO_MOTOR_OFF = 20;

        /// <summary>
        /// ExecuteCMD reads the track count from MSX, or else from MSX2, so the device passed here
        /// must be one of those when a command is written.
        /// </summary>
        public WD1793(Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// Returns the register selected by number. Only the data register read changes state;
        /// unknown numbers give 0.
        /// </summary>
        public byte Read(uint register)
        {
            switch (register)
            {
                case COMMAND_STATUS:
                    return status;
                case TRACK_REGISTER:
                    return track;
                case SECTOR_REGISTER:
                    return sector;
                case DATA_REGISTER:
                    status = (byte)BitLogic.SetBit((uint)BitLogic.BIT1, false, (uint)status); //DRQ = 0  Data Request is reset when the Data Register is read.
                    return data;
                case SIDE_REGISTER:
                    // Bit 0 reports the side and all other bits read as 1: side 1 gives 0xFF and
                    // side 0 gives 0xFE.
                    return (byte)(0xFE | (side0 ? 0 : 1));
                case DRIVE_REGISTER:
                    // Bits 0 to 5 always read 1. Bit 7 is set while BIT1 (data request) is clear,
                    // and bit 6 follows BIT0 (busy). For example, busy with no data pending gives
                    // 0x3F|0x80|0x40 = 0xFF, and data pending while not busy gives 0x3F.
                    return (byte)(0x3F |
                        (BitLogic.IsSet((uint)BitLogic.BIT1, status) ? 0x00 : 0x80) |
                        (BitLogic.IsSet((uint)BitLogic.BIT0, status) ? 0x40 : 0x00));
            }
            return (byte)0;
        }

        /// <summary>
        /// Stores val in the chosen register and returns the register's resulting value; unhandled
        /// numbers return 0.
        /// </summary>
        public byte Write(uint register, byte val)
        {
            switch (register)
            {
                case COMMAND_STATUS:
                    // A command written while busy is dropped, so the program must wait for busy
                    // to clear. Busy is set before ExecuteCMD so that commands which finish at
                    // once can clear it there.
                    if (!BitLogic.IsSet((uint)BitLogic.BIT0, status))
                    {
                        command = val;
                        status = (byte)BitLogic.SetBit((uint)BitLogic.BIT0, true, (uint)status); //set command busy status
                        ExecuteCMD();
                    }
                    break;
                case TRACK_REGISTER:
                    return track;
                case SECTOR_REGISTER:
                    sector = (byte)val;
                    return sector;
                case DATA_REGISTER:
                    // The byte is always latched, but it is moved into the diskette only while a
                    // data request raised by Run during a write sector is pending.
                    data = (byte)val;
                    if (BitLogic.IsSet((uint)BitLogic.BIT1, status))
                    {
                        status = (byte)BitLogic.SetBit((uint)BitLogic.BIT1, false, (uint)status); //set DRQ status to 0: data is in register
                        ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data[sectorPos] = data;
                        sectorPos++;
                        // After the last byte, the whole sector is handed to OverwriteDisk for the
                        // active disk; otherwise busy is set again so Run keeps requesting bytes.
                        // For a sector of n bytes, the n-th write makes sectorPos equal n and
                        // triggers the flush.
                        if (sectorPos == ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count())
                        {
                            ((MSX2)device).OverwriteDisk(((MSX2)device).activeDisk, side0 ? 0 : 1, track, sector - 1);
                        }
                        else
                        {
                            status = (byte)BitLogic.SetBit((uint)BitLogic.BIT0, true, (uint)status); //set busy flag to 1 to notice program to emit more bytes
                        }
                    }
                    return data;
                case SIDE_REGISTER:
                    // Only bit 0 of the value matters: 1 selects side 1 and 0 selects side 0.
                    side0 = !BitLogic.IsSet((uint)BitLogic.BIT0, val);
                    return (byte)(0xFE | (side0 ? 0 : 1));
            }
            return (byte)0;
        }

        /// <summary>
        /// Decodes the command by its upper four bits using the WD_1770 numbering, updates track
        /// and status, and arms timeCounter so Run completes the command later. maxTrack is the
        /// track count on side 0 of the inserted image. A move that would leave the image sets
        /// trackLost, which skips the timer and ends the command with the error bit.
        /// </summary>
        private void ExecuteCMD()
        {
            int maxTrack = (device is MSX) ? ((MSX)device).diskette.side[0].track.Count : ((MSX2)device).diskette.side[0].track.Count;
            bool trackLost = false;
            switch (command >> 4)
            {
                case WD_1770.RESTORE:
                    track = 0;
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    // BIT2 is set only when the head now sits on track 0, and BIT4 is cleared
                    // because the move succeeded.
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status);
                    status = (byte)BitLogic.SetBit(BitLogic.BIT4, false, (uint)status);
                    break;
                case WD_1770.SEEK:
                    // The seek target comes from the data register; a target equal to or beyond
                    // the track count is refused and the track stays put. For example, with 80
                    // tracks data 79 moves there, while data 80 sets trackLost.
                    if (data < maxTrack)
                    {
                        track = data;
                        timeCounter = READ_DELAY;
                        status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                        status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status);
                        status = (byte)BitLogic.SetBit(BitLogic.BIT4, false, (uint)status);
                    }
                    else
                    {
                        trackLost = true;
                    }
                    break;
                case WD_1770.STEP:
                case WD_1770.STEP_UPDATE:
                    // The plain step form changes neither track nor direction. Only the update
                    // form moves, by one track in the stored direction, refusing to go past the
                    // last track or below 0.
                    if (stepIn && command >> 4 == WD_1770.STEP_UPDATE)
                    {
                        // The bound is the track count, so the head stops at the last index of the
                        // image.
                        if (track < maxTrack - 1)
                        {
                            track = (byte)(track + 1);
                        }
                        else
                        {
                            trackLost = true;
                        }
                    }
                    if (!stepIn && command >> 4 == WD_1770.STEP_UPDATE)
                    {
                        if (track > 0)
                        {
                            track = (byte)(track - 1);
                        }
                        else
                        {
                            trackLost = true;
                        }
                    }
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status);
                    status = (byte)BitLogic.SetBit(BitLogic.BIT4, false, (uint)status);
                    break;
                case WD_1770.STEP_IN:
                case WD_1770.STEP_IN_UPDATE:
                    // STEP_IN always records the inward direction for later STEP commands, but
                    // only the update form moves the head; STEP_OUT below mirrors this outward.
                    if (command >> 4 == WD_1770.STEP_IN_UPDATE)
                    {
                        if (track < maxTrack - 1)
                        {
                            track = (byte)(track + 1);
                        }
                        else
                        {
                            trackLost = true;
                        }
                    }
                    stepIn = true;
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status);
                    status = (byte)BitLogic.SetBit(BitLogic.BIT4, false, (uint)status);
                    break;
                case WD_1770.STEP_OUT:
                case WD_1770.STEP_OUT_UPDATE:
                    if (command >> 4 == WD_1770.STEP_OUT_UPDATE)
                    {
                        if (track > 0)
                        {
                            track = (byte)(track - 1);
                        }
                        else
                        {
                            trackLost = true;
                        }
                    }
                    stepIn = false;
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status);
                    status = (byte)BitLogic.SetBit(BitLogic.BIT4, false, (uint)status);
                    break;
                // Only arms the timer and resets sectorPos; Run delivers the bytes, one per
                // READ_DELAY.
                case WD_1770.READ_SECTOR:
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, false, (uint)status);
                    status = (byte)BitLogic.SetBit(BitLogic.BIT1, false, (uint)status); //cleared when the DR is read
                    sectorPos = 0;
                    break;
                // The multiple-sector form and command 14 only start the timer. Run has no byte
                // transfer for them, so they just end busy when the timer expires.
                case WD_1770.READ_SECTOR_MULTIPLE:
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, false, (uint)status);
                    break;
                case WD_1770.WRITE_SECTOR:
                    // Writing is allowed only on MSX2, and only when the active disk is the
                    // writeable one, or when no writeable disk is chosen (int.MaxValue) and the
                    // active disk is not 0.
                    if (device is MSX2)
                    {
                        if (((MSX2)device).activeDisk == ((MSX2)device).writeableDisk || ((((MSX2)device).activeDisk) != 0 && ((MSX2)device).writeableDisk == int.MaxValue))
                        {
                            timeCounter = WRITE_DELAY;
                            status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                            status = (byte)BitLogic.SetBit(BitLogic.BIT2, false, (uint)status);
                            status = (byte)BitLogic.SetBit(BitLogic.BIT1, false, (uint)status); //cleared state to write into data register
                            sectorPos = 0;

                            //does not write immediatelly, but when the data register is written
                        }
                        else
                        {
                            // A protected disk starts no timer and clears busy at once.
                            Console.WriteLine("WD1793: Disk write-protected");
                            status = (byte)BitLogic.SetBit(BitLogic.BIT0, false, (uint)status);
                        }
                    }
                    else
                        status = (byte)BitLogic.SetBit(BitLogic.BIT0, false, (uint)status);
                    break;
                case WD_1770.FORCE_INTERRUPT:
                    // With command bit 2 set, a short timer of SECTORS_PER_TRACK cycles is armed,
                    // after which Run only starts the motor-off countdown.
                    status = (byte)BitLogic.SetBit(BitLogic.BIT0, false, (uint)status); //Command is done
                    if (BitLogic.IsSet((uint)BitLogic.BIT2, command))
                    {
                        if (device is MSX || device is MSX2)
                        {
                            timeCounter = SECTORS_PER_TRACK + 0;
                        }
                    }
                    break;
                case 14: //similar to WD_1770.READ_SECTOR
                    timeCounter = READ_DELAY;
                    status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                    status = (byte)BitLogic.SetBit(BitLogic.BIT2, false, (uint)status);
                    break;
                default:
                    // Codes 11, 12 and 15 are only logged here and arm no timer.
                    Console.WriteLine("WD1793: Unknown command: " + (command >> 4).ToString("X2"));
                    break;
            }

            // A refused move ends the command immediately: the timer is zeroed, BIT4 is set and
            // busy is cleared, with track 0 reported from the unchanged track.
            if (trackLost)
            {
                timeCounter = 0;
                status = (byte)BitLogic.SetBit(BitLogic.BIT7, !BitLogic.IsSet((uint)BitLogic.BIT3, command), (uint)status); //Motor On; Bit 3 = "h". If h = 0, E = 30 ms, if h = 1, E = 0
                status = (byte)BitLogic.SetBit(BitLogic.BIT2, track == 0, (uint)status); //Track 0
                status = (byte)BitLogic.SetBit(BitLogic.BIT4, true, (uint)status);
                status = (byte)BitLogic.SetBit(BitLogic.BIT0, false, (uint)status);
            }
        }

        public bool IsLoading()
        {
            return (timeCounter > 0);
        }

        public void Update()
        {
        }

        /// <summary>
        /// Advances the controller by the given number of cycles. While timeCounter is positive it
        /// only counts that down; the motor-off countdown runs only when no command timer is
        /// active.
        /// </summary>
        public void Run(int cycles)
        {
            if (timeCounter > 0)
            {
                timeCounter -= cycles;
                if (timeCounter <= 0)
                {
                    // Busy is cleared first on expiry; sector reads and writes set it again and
                    // re-arm the timer if bytes remain.
                    status = (byte)BitLogic.SetBit(BitLogic.BIT0, false, (uint)status);

                    switch (command >> 4)
                    {
                        case WD_1770.READ_SECTOR:
                            // Each expiry loads the next sector byte into data, sets data request
                            // and advances sectorPos. After the increment sectorPos is at most the
                            // count, so the inner test passes and one more READ_DELAY runs even
                            // after the last byte. The following expiry finds sectorPos equal to
                            // the count and ends, so a 256-byte sector takes 257 expiries.
                            if (device is MSX)
                            {
                                if (sectorPos < ((MSX)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count())
                                {
                                    data = ((MSX)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data[sectorPos];
                                    status = (byte)BitLogic.SetBit(BitLogic.BIT1, true, (uint)status);//data is ready
                                    sectorPos++;
                                    if (sectorPos <= ((MSX)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count())
                                    {
                                        status = (byte)BitLogic.SetBit(BitLogic.BIT0, true, (uint)status);
                                        timeCounter = READ_DELAY;
                                        return;
                                    }
                                }
                            }
                            // Same transfer for MSX2, reading through the MSX2 cast.
                            if (device is MSX2)
                            {
                                if (sectorPos < ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count())
                                {
                                    data = ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data[sectorPos];
                                    status = (byte)BitLogic.SetBit(BitLogic.BIT1, true, (uint)status);//data is ready
                                    sectorPos++;
                                    if (sectorPos <= ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count())
                                    {
                                        status = (byte)BitLogic.SetBit(BitLogic.BIT0, true, (uint)status);
                                        timeCounter = READ_DELAY;
                                        return;
                                    }
                                }
                            }
                            motorOffCounter = AUTO_MOTOR_OFF;
                            break;
                        // For writes, each expiry with bytes left raises data request and busy and
                        // waits WRITE_DELAY for the next data register write. Only those writes
                        // advance sectorPos, so the request is raised again each period until the
                        // program supplies the byte.
                        case WD_1770.WRITE_SECTOR:
                            if ((device is MSX2) && (sectorPos < ((MSX2)device).diskette.side[side0 ? 0 : 1].track[track].sector[sector - 1].data.Count()))
                            {
                                status = (byte)BitLogic.SetBit(BitLogic.BIT1, true, (uint)status);//data is ready
                                status = (byte)BitLogic.SetBit(BitLogic.BIT0, true, (uint)status);
                                timeCounter = WRITE_DELAY;
                                return;
                            }
                            motorOffCounter = AUTO_MOTOR_OFF;
                            break;

                        default:
                            motorOffCounter = AUTO_MOTOR_OFF;
                            break;
                    }
                }
                return;
            }
            // Counts down only while no command timer runs; the motor bit is cleared when the
            // count drops below zero.
            if (motorOffCounter > 0)
            {
                motorOffCounter -= cycles;
                if (motorOffCounter < 0)
                {
                    status = (byte)BitLogic.SetBit((uint)BitLogic.BIT7, false, (uint)status);
                }
            }
        }

        /// <summary>
        /// Writes fourteen fields in a fixed order that SetSnapshot reads back in the same order
        /// and types, so any added field needs the same change in both.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(status);
            snapshot.Write(control);
            snapshot.Write(result);
            snapshot.Write(drive0);
            snapshot.Write(side0);
            snapshot.Write(command);
            snapshot.Write(track);
            snapshot.Write(sector);
            snapshot.Write(length);
            snapshot.Write(data);
            snapshot.Write(stepIn);
            snapshot.Write(sectorPos);
            snapshot.Write(timeCounter);
            snapshot.Write(motorOffCounter);
            return true;
        }

        /// <summary>
        /// Must mirror GetSnapshot exactly; the diskette contents are not part of this state.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            status = snapshot.ReadByte();
            control = snapshot.ReadByte();
            result = snapshot.ReadByte();
            drive0 = snapshot.ReadBoolean();
            side0 = snapshot.ReadBoolean();
            command = snapshot.ReadByte();
            track = snapshot.ReadByte();
            sector = snapshot.ReadByte();
            length = snapshot.ReadByte();
            data = snapshot.ReadByte();
            stepIn = snapshot.ReadBoolean();
            sectorPos = snapshot.ReadInt();
            timeCounter = snapshot.ReadInt();
            motorOffCounter = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Fills consecutive rows of dataBlock starting at pos: a header row only when pos is not
        /// 0, then five value rows at pos+1 to pos+5. Each row is flagged when it differs from
        /// checkState, and no row is flagged when checkState is null. dataBlock needs at least
        /// pos+6 entries.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, WD1793 checkState, int pos)
        {
            DataValue c;

            /* Define columns */
            if (pos != 0)
            {
                dataBlock[pos].Data = "WD1793";
                dataBlock[pos].Status = true;
            }

            /* Status */
            c = dataBlock[pos += 1];
            c.Data = "Status";
            c.Value = Text.ToBinary(status, "11111111");
            c.Status = (checkState != null && status != checkState.status);

            /* Control */
            c = dataBlock[pos += 1];
            c.Data = "Control";
            c.Value = Text.ToBinary(control, "11111111");
            c.Status = (checkState != null && command != checkState.command);

            /* Command */
            c = dataBlock[pos += 1];
            c.Data = "Command";
            c.Value = "$" + command.ToString("X2");
            c.Status = (checkState != null && (drive0 != checkState.drive0 || command != checkState.command));

            /* Track/Sector/Field */
            c = dataBlock[pos += 1];
            c.Data = "Trk/Sct/Data";
            // The sector is shown counted from 0, so sector register 1 appears as 0.
            c.Value = track.ToString() + "/" + (sector - 1).ToString() + "/$" + data.ToString("X2");
            c.Status = (checkState != null && (track != checkState.track || sector != checkState.sector || data != checkState.data));

            /* Data */
            c = dataBlock[pos += 1];
            c.Data = "Sector pos";
            c.Value = sectorPos.ToString() + "/512";
            c.Status = (checkState != null && sectorPos != checkState.sectorPos);

            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
        }
    }
}
