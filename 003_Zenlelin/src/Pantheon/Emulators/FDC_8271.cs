/*
 * Emulates the disk controller as a state machine reached through a small register window.
 * Memory_Writing collects a command byte and its parameters, then calls Execute. Execute either
 * answers a register command at once, or records the track, sector, size and count and loads
 * timeCounter with the step time. Run counts that timer down and, at each expiry, moves one byte
 * between the data register and the SSD image through Request, or ends the command through Finish.
 * The program's reads and writes of the data register clear the request. The snapshot methods save
 * and restore every piece of state in a fixed order.
 */
using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Intel 8271 floppy disk controller, driven without DMA: a command byte and its
    /// parameters go in, data bytes come out (or go in) one at a time through the data register,
    /// each announced by an interrupt with the non-DMA request bit, and the command ends with a
    /// completion code in the result register and a last interrupt. The interrupt line goes to the
    /// CPU's NMI. The disk is the machine's single-sided image of 256-byte sectors, ten a track,
    /// sector by sector from track 0.
    /// </summary>
    public class FDC_8271
    {
        // Register offsets: A1-A0 select the four registers, A2 the data register.
        public const uint COMMAND_STATUS = 0x0;
        public const uint PARAMETER_RESULT = 0x1;
        public const uint RESET = 0x2;
        /// <summary>
        /// Both memory hooks mask the offset to three bits and test register &gt;= DATA, so every
        /// offset from 4 to 7 reaches the data register.
        /// </summary>
        public const uint DATA = 0x4;

        // Status register bits.
        private const byte STATUS_BUSY = 0x80;
        private const byte STATUS_COMMAND_FULL = 0x40;
        private const byte STATUS_PARAMETER_FULL = 0x20;
        private const byte STATUS_RESULT_FULL = 0x10;
        private const byte STATUS_INTERRUPT = 0x08;
        private const byte STATUS_DATA_REQUEST = 0x04;

        // Commands: bits 7-6 select the drive, bits 5-0 the operation.
        private const int WRITE_DATA_128 = 0x0A;
        private const int WRITE_DATA = 0x0B;
        private const int WRITE_DELETED_DATA_128 = 0x0E;
        private const int WRITE_DELETED_DATA = 0x0F;
        private const int READ_DATA_128 = 0x12;
        private const int READ_DATA = 0x13;
        private const int READ_DATA_DELETED_128 = 0x16;
        private const int READ_DATA_DELETED = 0x17;
        private const int READ_ID = 0x1B;
        private const int VERIFY_DATA_128 = 0x1E;
        private const int VERIFY_DATA = 0x1F;
        private const int FORMAT = 0x23;
        private const int SEEK = 0x29;
        private const int READ_DRIVE_STATUS = 0x2C;
        private const int SPECIFY = 0x35;
        private const int WRITE_SPECIAL_REGISTER = 0x3A;
        private const int READ_SPECIAL_REGISTER = 0x3D;

        // Completion codes.
        private const byte RESULT_OK = 0x00;
        /// <summary>
        /// Run gives this code when the program leaves a data request unanswered until the next
        /// byte time, even though no DMA is involved.
        /// </summary>
        private const byte RESULT_LATE_DMA = 0x0A;
        private const byte RESULT_NOT_READY = 0x10;
        private const byte RESULT_SECTOR_NOT_FOUND = 0x18;

        // Special registers.
        private const int REGISTER_SCAN_SECTOR = 0x06;
        private const int REGISTER_TRACK_SURFACE0 = 0x12;
        private const int REGISTER_MODE = 0x17;
        private const int REGISTER_TRACK_SURFACE1 = 0x1A;
        private const int REGISTER_DRIVE_INPUT = 0x22;
        private const int REGISTER_DRIVE_OUTPUT = 0x23;

        // Drive status bits (Read Drive Status, drive control input port).
        private const byte DRIVE_READY1 = 0x40;
        private const byte DRIVE_READY0 = 0x04;
        private const byte DRIVE_TRACK0 = 0x02;

        private const int SECTORS_PER_TRACK = 10;
        private const int BYTES_PER_SECTOR = 256;
        /// <summary>
        /// Read ID and Format move four bytes per sector, so they reuse sectorSize = 4 and the same
        /// byte loop as data transfers.
        /// </summary>
        private const int ID_BYTES = 4;

        /// <summary>
        /// Cycles per data byte (125 kbit/s single density at 1 MHz), per track stepped and for a
        /// command to get going.
        /// </summary>
        private const int BYTE_DELAY = 64;
        /// <summary>
        /// Execute waits COMMAND_DELAY plus STEP_DELAY for each track moved. For example, track 2
        /// to track 7 waits 200 + 5 × 3000 = 15200 cycles before the first byte; the 64-cycle byte
        /// time is 8 bits at 125 kbit/s.
        /// </summary>
        private const int STEP_DELAY = 3000;
        private const int COMMAND_DELAY = 200;

        public Device device;
        public Memory memory;
        public uint memoryLocation;

        byte status;
        byte result;
        byte command;
        /// <summary>
        /// Five bytes hold the longest parameter list, FORMAT's. parameterCount indexes this array
        /// and parametersWanted comes from ParameterCount.
        /// </summary>
        byte[] parameters = new byte[5];
        int parameterCount;
        int parametersWanted;
        byte data;
        /// <summary>
        /// Writing a one to the reset register sets this; while it is set, command writes are
        /// ignored until a zero is written.
        /// </summary>
        bool resetting;
        /// <summary>
        /// Indexed directly by register number up to 0x23, so the special-register commands
        /// bound-check against its length; the two track registers also serve as the head position
        /// for each surface.
        /// </summary>
        byte[] specialRegisters = new byte[0x24];

        byte track;
        byte sector;
        /// <summary>
        /// Counts the sectors still to move; Run finishes with RESULT_OK once this reaches zero.
        /// </summary>
        int sectorsLeft;
        int sectorSize;
        /// <summary>
        /// Position within the current sector, from 0 to sectorSize - 1; NextByte wraps it to 0 and
        /// advances sector.
        /// </summary>
        int bytePos;
        /// <summary>
        /// Stays false until Run issues a command's first request, so the late-byte test cannot
        /// fire before any byte was offered; it also gates StoreByte.
        /// </summary>
        bool transferring;

        /// <summary>
        /// Cycles left before the running command moves on: the next byte or the completion.
        /// </summary>
        public int timeCounter;

        public FDC_8271(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
        }

        /// <summary>
        /// Puts the selected register's value into memory at the accessed location. Register 3 has
        /// no case and leaves memory untouched, and reading the status clears no bits.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            uint register = (location - memoryLocation) & 0x07;
            if (register >= DATA)
            {
                // Reading the data register answers the request and clears the interrupt.
                memory.WriteByte(location, data);
                status &= unchecked((byte)~(STATUS_DATA_REQUEST | STATUS_INTERRUPT));
                return;
            }
            switch (register)
            {
                case COMMAND_STATUS:
                    memory.WriteByte(location, status);
                    break;
                case PARAMETER_RESULT:
                    memory.WriteByte(location, result);
                    // Taking the result clears result-full and interrupt, which is how the program
                    // acknowledges a command's final interrupt.
                    status &= unchecked((byte)~(STATUS_RESULT_FULL | STATUS_INTERRUPT));
                    break;
            }
        }

        public void Memory_Writing(uint location)
        {
            uint register = (location - memoryLocation) & 0x07;
            // The written byte is already in memory at this location, so it is read back from
            // there.
            byte value = memory.ReadByte(location);
            if (register >= DATA)
            {
                data = value;
                status &= unchecked((byte)~(STATUS_DATA_REQUEST | STATUS_INTERRUPT));
                // The byte is stored only during a write command with a transfer under way; at any
                // other time it just lands in data and clears the request.
                if (transferring && IsWrite())
                {
                    StoreByte();
                }
                return;
            }
            switch (register)
            {
                case COMMAND_STATUS:
                    // A command byte written while busy or mid-reset is dropped, and the running
                    // command continues.
                    if (resetting || (status & STATUS_BUSY) != 0)
                    {
                        break;
                    }
                    command = value;
                    parameterCount = 0;
                    parametersWanted = ParameterCount(command & 0x3F);
                    // Setting status to busy alone also drops any result-full or interrupt bit
                    // left over from the previous command.
                    status = STATUS_BUSY;
                    // Commands with no parameters, such as Read Drive Status, run on the command
                    // write itself; unknown operations also count zero and are dropped inside
                    // Execute.
                    if (parametersWanted == 0)
                    {
                        Execute();
                    }
                    break;
                case PARAMETER_RESULT:
                    // Parameter bytes are taken only while busy and until the count is met, so
                    // extras are ignored; the last one starts Execute.
                    if ((status & STATUS_BUSY) != 0 && parameterCount < parametersWanted)
                    {
                        parameters[parameterCount++] = value;
                        if (parameterCount == parametersWanted)
                        {
                            Execute();
                        }
                    }
                    break;
                case RESET:
                    // A one then a zero resets the controller; the special registers stay.
                    if ((value & 0x01) != 0)
                    {
                        resetting = true;
                    }
                    else if (resetting)
                    {
                        resetting = false;
                        status = 0;
                        result = 0;
                        transferring = false;
                        // Zeroing the timer stops Run from acting on whatever command the reset
                        // interrupted.
                        timeCounter = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps an operation (command bits 5-0) to its parameter count; zero marks an operation
        /// Execute does not recognise.
        /// </summary>
        private static int ParameterCount(int operation)
        {
            switch (operation)
            {
                case WRITE_DATA_128:
                case WRITE_DELETED_DATA_128:
                case READ_DATA_128:
                case READ_DATA_DELETED_128:
                case VERIFY_DATA_128:
                case WRITE_SPECIAL_REGISTER:
                    return 2;
                case WRITE_DATA:
                case WRITE_DELETED_DATA:
                case READ_DATA:
                case READ_DATA_DELETED:
                case VERIFY_DATA:
                case READ_ID:
                    return 3;
                case SPECIFY:
                    return 4;
                case FORMAT:
                    return 5;
                case SEEK:
                case READ_SPECIAL_REGISTER:
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Starts a command once its parameters are in. The register commands finish at once
        /// without an interrupt (the program polls the busy bit); the disk commands step to their
        /// track, then move their data and end with an interrupt.
        /// </summary>
        private void Execute()
        {
            int operation = command & 0x3F;
            switch (operation)
            {
                case SPECIFY:
                    Finish(RESULT_OK, false);
                    return;
                case WRITE_SPECIAL_REGISTER:
                    // An out-of-range register number is ignored, but the command still finishes
                    // OK.
                    if (parameters[0] < specialRegisters.Length)
                    {
                        specialRegisters[parameters[0]] = parameters[1];
                    }
                    Finish(RESULT_OK, false);
                    return;
                case READ_SPECIAL_REGISTER:
                    // The value read becomes the result byte. The drive input register is computed
                    // live by DriveStatus rather than stored, and a number past the array gives 0.
                    Finish(parameters[0] == REGISTER_DRIVE_INPUT ? DriveStatus() : parameters[0] < specialRegisters.Length ? specialRegisters[parameters[0]] : (byte)0, false);
                    return;
                case READ_DRIVE_STATUS:
                    Finish(DriveStatus(), false);
                    return;
            }

            if (ParameterCount(operation) == 0)
            {
                // Not a command of the 8271: it is dropped.
                status = 0;
                return;
            }

            // For SEEK only parameters[0] matters; it becomes the target track.
            track = parameters[0];
            sector = parameters[1];
            sectorsLeft = 1;
            sectorSize = 128;
            if (ParameterCount(operation) == 3 && operation != READ_ID)
            {
                // Bits 7-5 give the sector size (128 << n), bits 4-0 the number of sectors.
                sectorSize = 128 << (parameters[2] >> 5);
                sectorsLeft = parameters[2] & 0x1F;
            }
            else if (operation == READ_ID)
            {
                // parameters[2] is the number of ID fields to return, four bytes each, counted
                // from sector 0.
                sectorSize = ID_BYTES;
                sectorsLeft = parameters[2];
                sector = 0;
            }
            else if (operation == FORMAT)
            {
                sectorSize = ID_BYTES;
                sectorsLeft = parameters[2] & 0x1F;
                sector = 0;
            }
            bytePos = 0;
            transferring = false;

            // The track register takes the target at once, before the wait runs, so CurrentTrack
            // and DriveStatus already report the new track during the step time.
            int steps = Math.Abs(track - CurrentTrack());
            specialRegisters[Surface1() ? REGISTER_TRACK_SURFACE1 : REGISTER_TRACK_SURFACE0] = track;
            timeCounter = COMMAND_DELAY + steps * STEP_DELAY;
        }

        public void Update()
        {
        }

        public void Run(int cycles)
        {
            // A counter of zero or below is the idle state, left by Finish, a reset or a register
            // command.
            if (timeCounter <= 0)
            {
                return;
            }
            timeCounter -= cycles;
            if (timeCounter > 0)
            {
                return;
            }

            int operation = command & 0x3F;
            // A seek is completed before the disk image is checked, so it succeeds with no disk
            // present.
            if (operation == SEEK)
            {
                Finish(RESULT_OK, true);
                return;
            }
            if (DiskImage() == null || Surface1())
            {
                Finish(RESULT_NOT_READY, true);
                return;
            }
            // This runs at every expiry after a byte or sector, so a count of zero ends the
            // command right after the step time, and so does the last sector finishing.
            if (sectorsLeft == 0)
            {
                Finish(RESULT_OK, true);
                return;
            }
            // Read ID and Format skip this bounds test. Example: track 39, sector 9 ends at (39 ×
            // 10 + 9 + 1) × 256 = 102400, which must fit within the image.
            if (operation != READ_ID && operation != FORMAT && (sector >= SECTORS_PER_TRACK || Offset() + sectorSize > DiskImage().Length))
            {
                Finish(RESULT_SECTOR_NOT_FOUND, true);
                return;
            }

            switch (operation)
            {
                case READ_DATA_128:
                case READ_DATA:
                case READ_DATA_DELETED_128:
                case READ_DATA_DELETED:
                case READ_ID:
                    // A byte the program has not taken by the time the next one arrives is lost.
                    if (transferring && (status & STATUS_DATA_REQUEST) != 0)
                    {
                        Finish(RESULT_LATE_DMA, true);
                        return;
                    }
                    transferring = true;
                    // The byte is loaded and the position advanced before the program reads it;
                    // the program's read then clears the request ahead of the next expiry.
                    data = operation == READ_ID ? IdByte() : DiskImage()[Offset() + bytePos];
                    Request();
                    NextByte();
                    break;
                case WRITE_DATA_128:
                case WRITE_DATA:
                case WRITE_DELETED_DATA_128:
                case WRITE_DELETED_DATA:
                case FORMAT:
                    if (transferring && (status & STATUS_DATA_REQUEST) != 0)
                    {
                        Finish(RESULT_LATE_DMA, true);
                        return;
                    }
                    transferring = true;
                    Request();
                    // No byte is stored here. The program answers the request by writing the data
                    // register, where StoreByte stores the byte and NextByte restarts the timer.
                    timeCounter = BYTE_DELAY;
                    break;
                case VERIFY_DATA_128:
                case VERIFY_DATA:
                    // Verify moves no data; it waits one sector's byte times per sector, for
                    // example 256 × 64 = 16384 cycles.
                    sectorsLeft--;
                    sector++;
                    timeCounter = sectorSize * BYTE_DELAY;
                    break;
            }
        }

        /// <summary>
        /// Steps through the transfer after a byte: the next byte, the next sector or the end.
        /// </summary>
        private void NextByte()
        {
            bytePos++;
            if (bytePos == sectorSize)
            {
                bytePos = 0;
                sector++;
                sectorsLeft--;
            }
            // The timer restarts on every byte, so n bytes take about n × BYTE_DELAY cycles plus
            // one more expiry to finish.
            timeCounter = BYTE_DELAY;
        }

        /// <summary>
        /// A byte the program wrote to the data register during a write: it goes to the sector
        /// (for a format, the four ID bytes of each sector are taken and the sector filled with
        /// 0xE5).
        /// </summary>
        private void StoreByte()
        {
            int operation = command & 0x3F;
            if (operation == FORMAT)
            {
                // Only after the fourth ID byte (bytePos 3) is the sector filled. The ID values
                // themselves are not kept, and the fill always covers 256 bytes.
                if (bytePos == ID_BYTES - 1)
                {
                    int offset = (track * SECTORS_PER_TRACK + sector) * BYTES_PER_SECTOR;
                    for (int i = 0; i < BYTES_PER_SECTOR && offset + i < DiskImage().Length; i++)
                    {
                        DiskImage()[offset + i] = 0xE5;
                    }
                }
            }
            else
            {
                // Offset gives the sector's start in the image, and bytePos indexes within it.
                DiskImage()[Offset() + bytePos] = data;
            }
            NextByte();
        }

        private byte IdByte()
        {
            // Each ID field holds track, head, sector and size code (1: 256 bytes).
            switch (bytePos)
            {
                case 0: return track;
                case 1: return 0;
                case 2: return (byte)(sector % SECTORS_PER_TRACK);
                default: return 1;
            }
        }

        private void Request()
        {
            // Called once per byte; each call sets both status bits and raises the CPU's
            // non-maskable interrupt.
            status |= STATUS_DATA_REQUEST | STATUS_INTERRUPT;
            device.cpu.ChangeState(CPU.IRQ_NONMASKABLE);
        }

        private void Finish(byte code, bool interrupt)
        {
            // The whole status is replaced by result-full, clearing busy and any pending request.
            // Register commands pass interrupt false and are seen by polling.
            result = code;
            transferring = false;
            timeCounter = 0;
            status = STATUS_RESULT_FULL;
            if (interrupt)
            {
                status |= STATUS_INTERRUPT;
                device.cpu.ChangeState(CPU.IRQ_NONMASKABLE);
            }
        }

        private bool IsWrite()
        {
            switch (command & 0x3F)
            {
                case WRITE_DATA_128:
                case WRITE_DATA:
                case WRITE_DELETED_DATA_128:
                case WRITE_DELETED_DATA:
                case FORMAT:
                    return true;
            }
            return false;
        }

        private int Offset()
        {
            // Example: track 3, sector 4 starts at (3 × 10 + 4) × 256 = 8704.
            return (track * SECTORS_PER_TRACK + sector) * BYTES_PER_SECTOR;
        }

        /// <summary>
        /// Command bit 7 selects the second drive (surface 1), which has no disk.
        /// </summary>
        private bool Surface1()
        {
            return (command & 0x80) != 0;
        }

        private byte CurrentTrack()
        {
            return specialRegisters[Surface1() ? REGISTER_TRACK_SURFACE1 : REGISTER_TRACK_SURFACE0];
        }

        private byte DriveStatus()
        {
            // Only drive 0's ready bit is ever set, when an image exists. Track 0 comes from the
            // stored surface 0 track register, the value the last command stepped to.
            byte driveStatus = 0;
            if (DiskImage() != null)
            {
                driveStatus |= DRIVE_READY0;
            }
            if (specialRegisters[REGISTER_TRACK_SURFACE0] == 0)
            {
                driveStatus |= DRIVE_TRACK0;
            }
            return driveStatus;
        }

        private byte[] DiskImage()
        {
            // Only an Acorn_Atom device whose loaded file has type SSD_FILE supplies an image;
            // anything else gives null, which Run reports as not ready. The array is modified in
            // place by StoreByte.
            if (device is Acorn_Atom && ((Acorn_Atom)device).file != null && ((Acorn_Atom)device).file.type == Acorn_Atom.File.SSD_FILE)
            {
                return ((Acorn_Atom)device).file.data;
            }
            return null;
        }

        public bool GetSnapshot(Snapshot snapshot)
        {
            // The write order here must match the read order in SetSnapshot field by field.
            snapshot.Write(status);
            snapshot.Write(result);
            snapshot.Write(command);
            snapshot.Write(parameters);
            snapshot.Write(parameterCount);
            snapshot.Write(parametersWanted);
            snapshot.Write(data);
            snapshot.Write(resetting);
            snapshot.Write(specialRegisters);
            snapshot.Write(track);
            snapshot.Write(sector);
            snapshot.Write(sectorsLeft);
            snapshot.Write(sectorSize);
            snapshot.Write(bytePos);
            snapshot.Write(transferring);
            snapshot.Write(timeCounter);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            status = snapshot.ReadByte();
            result = snapshot.ReadByte();
            command = snapshot.ReadByte();
            snapshot.ReadBytes(parameters);
            parameterCount = snapshot.ReadInt();
            parametersWanted = snapshot.ReadInt();
            data = snapshot.ReadByte();
            resetting = snapshot.ReadBoolean();
            snapshot.ReadBytes(specialRegisters);
            track = snapshot.ReadByte();
            sector = snapshot.ReadByte();
            sectorsLeft = snapshot.ReadInt();
            sectorSize = snapshot.ReadInt();
            bytePos = snapshot.ReadInt();
            transferring = snapshot.ReadBoolean();
            timeCounter = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Writes the title at pos and the seven rows after it.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, FDC_8271 checkState, int pos)
        {
            // Each row is flagged when a checkState is given and its value differs; pos ends on
            // the seventh row after the title.
            DataValue c;

            dataBlock[pos].Data = "FDC 8271";
            dataBlock[pos].Status = true;

            c = dataBlock[pos += 1];
            c.Data = "Status";
            c.Value = Text.ToBinary(status);
            c.Status = checkState != null && status != checkState.status;

            c = dataBlock[pos += 1];
            c.Data = "Result";
            c.Value = "$" + result.ToString("X2");
            c.Status = checkState != null && result != checkState.result;

            c = dataBlock[pos += 1];
            c.Data = "Command";
            c.Value = "$" + command.ToString("X2");
            c.Status = checkState != null && command != checkState.command;

            c = dataBlock[pos += 1];
            c.Data = "Trk/Sect/Pos";
            c.Value = track.ToString() + "/" + sector.ToString() + "/" + bytePos.ToString();
            c.Status = checkState != null && (track != checkState.track || sector != checkState.sector || bytePos != checkState.bytePos);

            c = dataBlock[pos += 1];
            c.Data = "Head track";
            c.Value = CurrentTrack().ToString();
            c.Status = checkState != null && CurrentTrack() != checkState.CurrentTrack();

            c = dataBlock[pos += 1];
            c.Data = "Mode";
            c.Value = "$" + specialRegisters[REGISTER_MODE].ToString("X2");
            c.Status = checkState != null && specialRegisters[REGISTER_MODE] != checkState.specialRegisters[REGISTER_MODE];

            c = dataBlock[pos += 1];
            c.Data = "Data";
            c.Value = "$" + data.ToString("X2");
            c.Status = checkState != null && data != checkState.data;

            return true;
        }

        /// <summary>
        /// Names the register of each line whose " $" operand falls in the controller's window.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];
                // An address below memoryLocation wraps to a large unsigned offset and fails the
                // test below.
                uint offset = (uint)Text.FindHex(programLine.Instruction, " $") - memoryLocation;
                if (offset >= 8)
                {
                    continue;
                }
                switch (offset)
                {
                    case COMMAND_STATUS: programLine.Comment += "; FDC_8271_COMMAND_STATUS"; break;
                    case PARAMETER_RESULT: programLine.Comment += "; FDC_8271_PARAMETER_RESULT"; break;
                    case RESET: programLine.Comment += "; FDC_8271_RESET"; break;
                    // Offset 3 has no register and gets no name; offsets 4 to 7 fall through to
                    // default as the data register.
                    case 3: break;
                    default: programLine.Comment += "; FDC_8271_DATA"; break;
                }
            }
        }
    }
}
