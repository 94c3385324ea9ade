/*
 * Emulates a WD1770 disk controller whose registers sit in memory starting at memoryLocation,
 * reading sectors from the Acorn_BBC device's disk file. Memory_Writing handles a write to one of
 * its addresses by reading the new value back from memory, then latching control, track, sector or
 * data or starting a command. Memory_Reading places the matching register value into the addressed
 * memory location. A started command sets status and arms timeCounter with READ_DELAY; Run counts
 * it down and on expiry finishes the command, fetching one byte per period for sector reads, and
 * calls the CPU's ChangeState with 8. The command numbers defined here are also the ones WD1793
 * decodes.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    //WD1770
    public class WD_1770
    {
        /// <summary>
        /// Offsets from memoryLocation. COMMAND and STATUS share offset 4: a write there is a
        /// command and a read returns status.
        /// </summary>
        public const uint CONTROL = 0x0;
        public const uint COMMAND = 0x4;
        public const uint STATUS = 0x4;
        public const uint TRACK = 0x5;
        public const uint SECTOR = 0x6;
        public const uint DATA = 0x7;

        /// <summary>
        /// Command numbers are the upper four bits of the command byte, and WD1793 switches on
        /// these same values; codes 11 and 14 have no name here.
        /// </summary>
        internal const int RESTORE = 0;
        internal const int SEEK = 1;
        internal const int STEP = 2;
        internal const int STEP_UPDATE = 3;
        internal const int STEP_IN = 4;
        internal const int STEP_IN_UPDATE = 5;
        internal const int STEP_OUT = 6;
        internal const int STEP_OUT_UPDATE = 7;
        internal const int READ_SECTOR = 8;
        internal const int READ_SECTOR_MULTIPLE = 9;
        internal const int WRITE_SECTOR = 10;
        internal const int READ_ADDRESS = 12;
        internal const int FORCE_INTERRUPT = 13;
        internal const int WRITE_TRACK = 15;

        /// <summary>
        /// Used to turn track, sector and field into a flat offset in the disk file, as 10 sectors
        /// of 256 bytes per track.
        /// </summary>
        const int SECTORS_PER_TRACK = 10;
        const int BYTES_PER_SECTOR = 256;

        const byte STATUS_CMD_BUSY = 1;
        const byte STATUS_DATAREQUEST_INDEX = 2;
        const byte STATUS_LOST_DATA_TRACK0 = 4;
        const byte STATUS_CRC_ERROR = 8;
        const byte STATUS_RECORD_NOT_FOUND = 16;
        const byte STATUS_RECORDTYPE_SPINUP = 32;
        const byte STATUS_WRITE_PROTECT = 64;
        const byte STATUS_MOTOR_ON = 128;

        public Device device;
        public Memory memory;
        byte status;          // Status
        byte control;         // Control

        byte result;
        /// <summary>
        /// drive0, surface0 and density are decoded from the control register and shown in the
        /// status view; the file offset in Run uses track, sector and field only.
        /// </summary>
        bool drive0 = true, surface0 = true;
        byte command;         // Command

        byte track;           // Track
        /// <summary>
        /// Target track worked out when a move starts, copied into track when the timer expires.
        /// </summary>
        byte seekTrack;
        bool density;         // Density: 0- single, 1- double
        byte sector;          // Sector
        /// <summary>
        /// Byte index within the sector during a read; being a byte, it wraps after 256.
        /// </summary>
        byte field;           // Field
        bool stepIn = true;           // StepIn: true- Step In, false- Step Out

        byte length;          // FieldLength
        byte data;            // Data

        public uint memoryLocation;

        /// <summary>
        /// Cycles left before the current command or byte completes; positive means IsLoading is
        /// true.
        /// </summary>
        public int timeCounter;

        /// <summary>
        /// Cycles per command and per byte read.
        /// </summary>
        public int READ_DELAY = 2500;

        public WD_1770(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
        }

        /// <summary>
        /// Writes the register at the addressed offset into that same location so the value read
        /// there is current; CONTROL and any other offset give 0xFE. Reading status or data clears
        /// no flag.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            switch (location - memoryLocation)
            {
                case STATUS:
                    memory.WriteByte(location, status);
                    break;
                case TRACK:
                    memory.WriteByte(location, track);
                    break;
                case SECTOR:
                    memory.WriteByte(location, sector);
                    break;
                case DATA:
                    memory.WriteByte(location, data);
                    break;
                default:
                    memory.WriteByte(location, 0xFE);
                    break;
            }
        }

        public void Memory_Writing(uint location)
        {
            switch (location - memoryLocation)
            {
                case CONTROL:
                    control = memory.ReadByte(location);
                    // Control bits: bit 1 set selects drive 1, bit 2 set selects surface 1, and
                    // bit 3 set makes density false.
                    drive0 = !BitLogic.IsSet((uint)BitLogic.BIT1, control);
                    surface0 = !BitLogic.IsSet((uint)BitLogic.BIT2, control);
                    density = !BitLogic.IsSet((uint)BitLogic.BIT3, control);
                    break;
                case COMMAND:
                    // A new command is accepted when not busy, or at any time if its upper nibble
                    // is 13 (force interrupt).
                    if (!BitLogic.IsSet((uint)BitLogic.BIT0, status) // if not busy execute command
                        || memory.ReadByte(location) >> 4 == FORCE_INTERRUPT) // if busy, but need to execute force interrupt (mask=D)
                    {
                        command = memory.ReadByte(location);
                        timeCounter = READ_DELAY;

                        // Every accepted command arms the READ_DELAY timer. Codes with no case
                        // below keep the previous status and still run the timer, which then ends
                        // without an interrupt.
                        switch (command >> 4)
                        {
                            case RESTORE:
                                // The track-0 bit is set while the head is at track 0.
                                status = (byte)(STATUS_MOTOR_ON | STATUS_RECORDTYPE_SPINUP | STATUS_CMD_BUSY | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                seekTrack = 0;
                                break;
                            case SEEK:
                                status = (byte)(STATUS_MOTOR_ON | STATUS_RECORDTYPE_SPINUP | STATUS_CMD_BUSY | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                seekTrack = data;
                                break;
                            case STEP:
                            case STEP_UPDATE:
                                status = (byte)(STATUS_MOTOR_ON | STATUS_RECORDTYPE_SPINUP | STATUS_CMD_BUSY | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                // Moves one track in the stored direction; the byte cast wraps, so
                                // stepping out from track 0 targets 255.
                                seekTrack = (byte)(stepIn ? track + 1 : track - 1);
                                break;
                            case STEP_IN:
                            case STEP_IN_UPDATE:
                                status = (byte)(STATUS_MOTOR_ON | STATUS_RECORDTYPE_SPINUP | STATUS_CMD_BUSY | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                // The target is taken from the current track register, so a
                                // written or restored track is the starting point.
                                seekTrack = (byte)(track + 1);
                                stepIn = true;
                                break;
                            case STEP_OUT:
                            case STEP_OUT_UPDATE:
                                status = (byte)(STATUS_MOTOR_ON | STATUS_RECORDTYPE_SPINUP | STATUS_CMD_BUSY | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                seekTrack = (byte)(track - 1);
                                stepIn = false;
                                break;
                            case READ_SECTOR:
                                // Resetting field makes bytes come from the start of the sector;
                                // no byte is available until the first timer expiry.
                                status = (STATUS_MOTOR_ON | STATUS_CMD_BUSY);
                                field = 0;
                                break;
                            case WRITE_SECTOR:
                                // Raises data request at once; completion in Run only resets
                                // status, and no byte written to the data register is stored in
                                // the disk file.
                                status = (STATUS_MOTOR_ON | STATUS_DATAREQUEST_INDEX | STATUS_CMD_BUSY);
                                break;
                            case READ_ADDRESS:
                                status = (STATUS_MOTOR_ON | STATUS_CMD_BUSY);
                                break;
                            case FORCE_INTERRUPT:
                                // Force interrupt clears busy immediately; Run later decides
                                // whether to signal the CPU.
                                status = (byte)(STATUS_MOTOR_ON | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                                break;
                            case WRITE_TRACK:
                                status = (STATUS_MOTOR_ON | STATUS_CMD_BUSY);
                                break;
                        }
                    }
                    break;
                case TRACK:
                    track = memory.ReadByte(location);
                    break;
                case SECTOR:
                    sector = memory.ReadByte(location);
                    break;
                case DATA:
                    data = memory.ReadByte(location);
                    break;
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
        /// Counts the timer down by the given cycles and finishes the command on the cycle it
        /// reaches zero or below.
        /// </summary>
        public void Run(int cycles)
        {
            if (timeCounter > 0)
            {
                timeCounter -= cycles;

                if (timeCounter <= 0)
                {
                    bool interrupt = false;
                    switch (command >> 4)
                    {
                        case RESTORE:
                        case SEEK:
                        case STEP:
                        case STEP_UPDATE:
                        case STEP_IN:
                        case STEP_IN_UPDATE:
                        case STEP_OUT:
                        case STEP_OUT_UPDATE:
                            // Every head move completes here in one step: the track jumps to
                            // seekTrack, busy is dropped and the CPU is signalled.
                            track = seekTrack;
                            status = (byte)(STATUS_MOTOR_ON | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                            interrupt = true;
                            break;
                        case READ_SECTOR:
                            status = STATUS_MOTOR_ON;
                            // Flat file offset, with sector used as given: track 2, sector 3,
                            // field 5 gives (2*10+3)*256+5 = 5893.
                            int fpos = (track * SECTORS_PER_TRACK + sector) * BYTES_PER_SECTOR + field;
                            if (fpos < ((Acorn_BBC)device).file.data.Length)
                            {
                                data = ((Acorn_BBC)device).file.data[fpos];
                                interrupt = true;

                                field++;
                                // After 256 reads field wraps to 0 and no new period is armed,
                                // which ends the read. Until then each byte adds READ_DELAY to the
                                // counter, keeping any overshoot, so an overshoot of 10 cycles
                                // brings the next byte after 2490.
                                if (field != 0)
                                {
                                    timeCounter += READ_DELAY;
                                }
                            }
                            else
                            {
                                // Past the end of the file the read still ends with an interrupt,
                                // but data keeps its old value.
                                interrupt = true;
                            }
                            break;
                        case WRITE_SECTOR:
                            status = STATUS_MOTOR_ON;
                            interrupt = true;
                            break;
                        case READ_ADDRESS:
                            status = STATUS_MOTOR_ON;
                            // Leaves the current track number in the sector register.
                            sector = track;
                            interrupt = true;
                            break;
                        case FORCE_INTERRUPT:
                            status = (byte)(STATUS_MOTOR_ON | (track == 0 ? STATUS_LOST_DATA_TRACK0 : 0));
                            // Signals the CPU only when the BIT3 bit of the command byte is set.
                            interrupt = (command & BitLogic.BIT3) == BitLogic.BIT3;
                            break;
                        case WRITE_TRACK:
                            status = STATUS_MOTOR_ON;
                            interrupt = true;
                            break;
                    }
                    if (interrupt) { device.cpu.ChangeState(8u); }
                }
            }
        }

        /// <summary>
        /// Writes twelve fields in a fixed order that SetSnapshot reads back in the same order and
        /// types.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(status);
            snapshot.Write(control);
            snapshot.Write(result);
            snapshot.Write(drive0);
            snapshot.Write(surface0);
            snapshot.Write(command);
            snapshot.Write(track);
            snapshot.Write(sector);
            snapshot.Write(field);
            snapshot.Write(length);
            snapshot.Write(data);
            snapshot.Write(timeCounter);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            status = snapshot.ReadByte();
            control = snapshot.ReadByte();
            result = snapshot.ReadByte();
            drive0 = snapshot.ReadBoolean();
            surface0 = snapshot.ReadBoolean();
            command = snapshot.ReadByte();
            track = snapshot.ReadByte();
            sector = snapshot.ReadByte();
            field = snapshot.ReadByte();
            length = snapshot.ReadByte();
            data = snapshot.ReadByte();
            timeCounter = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Always writes the header at pos, then eight rows at pos+1 to pos+8, the last one
        /// blanked; dataBlock needs at least pos+9 entries.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, WD_1770 checkState, int pos)
        {
            DataValue c;

            /* Define columns */
            dataBlock[pos].Data = "WD 1770";
            dataBlock[pos].Status = true;

            /* Status */
            c = dataBlock[pos += 1];
            c.Data = "Status";
            c.Value = Text.ToBinary(status, "11111111");
            c.Status = (checkState != null && status != checkState.status);

            /* Control */
            c = dataBlock[pos += 1];
            c.Data = "Control";
            c.Value = Text.ToBinary(control, "11111111");
            c.Status = (checkState != null && control != checkState.control);

            /* Result */
            c = dataBlock[pos += 1];
            c.Data = "Result";
            c.Value = Text.ToBinary(result, "11111111");
            c.Status = (checkState != null && result != checkState.result);

            /* Drive/Surface */
            c = dataBlock[pos += 1];
            c.Data = "Drive/Surface";
            c.Value = ((drive0 == true) ? "0" : "1") + "/" + ((surface0 == true) ? "0" : "1");
            c.Status = (checkState != null && (drive0 != checkState.drive0 || command != checkState.command));

            /* Command */
            c = dataBlock[pos += 1];
            c.Data = "Command";
            c.Value = "$" + command.ToString("X2");
            c.Status = (checkState != null && (drive0 != checkState.drive0 || command != checkState.command));

            /* Track/Sector/Field */
            c = dataBlock[pos += 1];
            c.Data = "Trk/Sect/Fld";
            c.Value = track.ToString() + "/" + sector.ToString() + "/" + field.ToString();
            c.Status = (checkState != null && (track != checkState.track || sector != checkState.sector || field != checkState.field));

            /* Data */
            c = dataBlock[pos += 1];
            c.Data = "Data";
            c.Value = "$" + data.ToString("X2");
            c.Status = (checkState != null && data != checkState.data);

            /* Default */
            c = dataBlock[pos += 1];
            c.Data = "";
            c.Value = "";
            c.Status = false;

            return true;
        }

        /// <summary>
        /// For each program line, takes the hex number after " $" in the instruction, subtracts
        /// memoryLocation and appends a register label when the result is one of the five register
        /// offsets. Offset 4 gets the combined command/status label. The uint subtraction wraps for
        /// addresses below memoryLocation, so those match no case.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];
                switch ((uint)Text.FindHex(programLine.Instruction, " $") - memoryLocation)
                {
                    case WD_1770.CONTROL:
                        programLine.Comment += "; WD_1770_CONTROL";
                        break;
                    case WD_1770.STATUS:
                        programLine.Comment += "; WD_1770_COMMAND_STATUS";
                        break;
                    case WD_1770.TRACK:
                        programLine.Comment += "; WD_1770_TRACK";
                        break;
                    case WD_1770.SECTOR:
                        programLine.Comment += "; WD_1770_SECTOR";
                        break;
                    case WD_1770.DATA:
                        programLine.Comment += "; WD_1770_DATA";
                        break;
                }
            }
        }
    }
}
