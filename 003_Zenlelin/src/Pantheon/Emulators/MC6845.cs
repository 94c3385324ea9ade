/*
 * Emulates a CRT controller's register file mapped into memory at memoryLocation, where offset 0
 * holds the selected register number and offset 1 holds the data byte. Memory_Writing is given the
 * address a write touched and, if it is the data offset, reads back both stored bytes, splits the
 * value into masked fields and, on an Acorn_BBC device, has its ula rebuild the display.
 * Memory_Reading, on a data-offset read, stores the selected cursor position half in memory so the
 * read can pick it up. GetSnapshot and SetSnapshot move the same eighteen fields in one fixed
 * order. GetStatus fills debugger rows, and Disassemble tags instructions that address the two
 * registers.
 */
namespace Pantheon.Emulators
{
    using System;
    using System.Collections.Generic;

    using Pantheon.Utils;

    public class MC6845
    {
        /// <summary>
        /// Offsets relative to memoryLocation: offset 0 is the register-select byte and offset 1 is
        /// the data byte for the selected register.
        /// </summary>
        public const uint ADDR_REGISTER = 0x0000;
        public const uint DATA_REGISTER = 0x0001;

        /// <summary>
        /// Register numbers are matched against the select byte masked with 0x1f, so only its low
        /// five bits count; for example 0x2c selects 0x0c.
        /// </summary>
        public const byte R00_HORIZONTAL_TOTAL = 0x00;
        public const byte R01_HORIZONTAL_DISPLAYED = 0x01;
        public const byte R02_HORIZONTAL_SYNC_POS = 0x02;
        public const byte R03_SYNC_PULSE_WIDTH = 0x03;

        public const byte R04_VERTICAL_TOTAL = 0x04;
        public const byte R05_VERTICAL_ADJUST = 0x05;
        public const byte R06_VERTICAL_DISPLAYED = 0x06;
        public const byte R07_VERTICAL_SYNC_POS = 0x07;

        public const byte R08_INTERLACE_AND_DELAY = 0x08;
        public const byte R09_SCANLINES_PER_CHAR = 0x09;

        public const byte R10_CURSOR_START = 0x0a;
        public const byte R11_CURSOR_END = 0x0b;

        public const byte R12_DISPLAY_HI = 0x0c;
        public const byte R13_DISPLAY_LO = 0x0d;
        public const byte R14_CURSOR_POSITION_HI = 0x0e;
        public const byte R15_CURSOR_POSITION_LO = 0x0f;

        /// <summary>
        /// The fields hold values already masked to the bit widths applied in Memory_Writing, not
        /// the raw bytes written.
        /// </summary>
        public byte horizontalTotal;
        public byte horizontalDisplayed;
        public byte horizontalSyncPosition;
        public byte horizontalSyncPulseWidth;

        public byte verticalTotal;
        public byte verticalAdjust;
        public byte verticalDisplayed;
        public byte verticalSyncPosition;
        /// <summary>
        /// No register of its own: it comes from the upper nibble of R03.
        /// </summary>
        public byte verticalSyncPulseWidth;

        public byte interlaceMode;
        public byte displayBlankingDelay;
        public byte cursorBlankingDelay;

        public byte scanLinesPerChar;

        public byte cursorStart;
        public byte cursorEnd;
        /// <summary>
        /// Holds a code chosen from bits 5 and 6 of R10 in Memory_Writing, not those raw bits.
        /// </summary>
        public byte cursorBlinkRate;

        /// <summary>
        /// Holds 14 bits, because the R12 high byte is masked to six bits.
        /// </summary>
        public ushort displayLocation;
        public ushort cursorPosition; // 14 bits, top 6 of R14

        /// <summary>
        /// memory is read from device once, in the constructor, and every later register access
        /// goes through that stored reference.
        /// </summary>
        public Device device;
        public Memory memory;
        public uint memoryLocation;

        public MC6845(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
        }

        /// <summary>
        /// For the read to return these values, this must run before the byte at location is
        /// fetched, because it works by overwriting that memory byte.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            // The subtraction is unsigned, so a location below the base wraps to a huge value and
            // fails the check; for example base 0xFE00 and location 0xFDFF give 0xFFFFFFFF.
            uint offset = location - this.memoryLocation;
            if (offset != MC6845.DATA_REGISTER)
            {
                return;
            }
            byte registerNum = memory.ReadByte(this.memoryLocation);

            // Only R14 and R15 produce a value here; reading any other register leaves the byte
            // last stored at the data offset unchanged.
            switch (registerNum & 0x1f)
            {
                case MC6845.R14_CURSOR_POSITION_HI:
                    // R14 writes are masked to six bits, so this high half is at most 0x3f;
                    // cursorPosition 0x1234 reads back as 0x12 here and 0x34 through R15.
                    this.memory.WriteByte(location, (byte)(this.cursorPosition >> 8));
                    break;
                case MC6845.R15_CURSOR_POSITION_LO:
                    this.memory.WriteByte(location, (byte)(this.cursorPosition & 0xff));
                    break;
            }
        }

        /// <summary>
        /// The written byte must already be in memory when this runs, because the value is read
        /// back from memory rather than passed in.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            byte temp, command;

            uint offset = location - this.memoryLocation;
            if (offset != MC6845.DATA_REGISTER)
            {
                return;
            }
            command = memory.ReadByte(this.memoryLocation);
            // Since the offset check passed, memoryLocation + 1 is the same address as location.
            temp = this.memory.ReadByte(this.memoryLocation + 1);

            switch (command & 0x1f)
            {
                case MC6845.R00_HORIZONTAL_TOTAL:
                    this.horizontalTotal = temp;
                    break;
                case MC6845.R01_HORIZONTAL_DISPLAYED:
                    this.horizontalDisplayed = temp;
                    break;
                case MC6845.R02_HORIZONTAL_SYNC_POS:
                    this.horizontalSyncPosition = temp;
                    break;
                case MC6845.R03_SYNC_PULSE_WIDTH:
                    // R03 packs two widths; writing 0x28 gives horizontalSyncPulseWidth 8 and
                    // verticalSyncPulseWidth 2.
                    this.horizontalSyncPulseWidth = (byte)(temp & 0x0f);
                    this.verticalSyncPulseWidth = (byte)(temp >> 4);
                    break;

                case MC6845.R04_VERTICAL_TOTAL:
                    // Vertical total and displayed keep seven bits, adjust keeps five.
                    this.verticalTotal = (byte)(temp & 0x7f);
                    break;
                case MC6845.R05_VERTICAL_ADJUST:
                    this.verticalAdjust = (byte)(temp & 0x1f);
                    break;
                case MC6845.R06_VERTICAL_DISPLAYED:
                    this.verticalDisplayed = (byte)(temp & 0x7f);
                    break;
                case MC6845.R07_VERTICAL_SYNC_POS:
                    this.verticalSyncPosition = temp;
                    break;

                case MC6845.R08_INTERLACE_AND_DELAY:
                    // R08 layout: bits 0 and 1 are the interlace mode, bits 4 and 5 the display
                    // delay, and bits 6 and 7 the cursor delay, with bits 2 and 3 dropped. Writing
                    // 0xD3 gives 3, 1 and 3.
                    this.interlaceMode = (byte)(temp & 3);
                    this.displayBlankingDelay = (byte)(temp >> 4 & 3);
                    this.cursorBlankingDelay = (byte)(temp >> 6 & 3);
                    break;
                case MC6845.R09_SCANLINES_PER_CHAR:
                    this.scanLinesPerChar = (byte)(temp & 0x1f);
                    break;

                case MC6845.R10_CURSOR_START:
                    // Bits 6 and 5 choose the code: neither set gives 0x00, only bit 5 gives 0xff,
                    // only bit 6 gives 0x10, and both give 0x20. Writing 0x67 yields blink code
                    // 0x20 and cursorStart 7.
                    this.cursorBlinkRate = (byte)(BitLogic.IsSet(0x40, temp) ? (BitLogic.IsSet(0x20, temp) ? 0x20 : 0x10) : (BitLogic.IsSet(0x20, temp) ? 0xff : 0x00));
                    this.cursorStart = (byte)(temp & 0x1f);
                    break;
                case MC6845.R11_CURSOR_END:
                    this.cursorEnd = (byte)(temp & 0x1f);
                    break;

                case MC6845.R12_DISPLAY_HI:
                    // Replaces the high six bits while keeping the low byte; with displayLocation
                    // 0x0123, writing 0x45 gives 0x0523.
                    this.displayLocation = (ushort)(((temp & 0x3f) << 8) + (this.displayLocation & 0xff));
                    break;
                case MC6845.R13_DISPLAY_LO:
                    // Shifting right then left by 8 clears the low byte before the new one is
                    // added, so 0x0523 with 0x80 written becomes 0x0580. R12 and R13 can be
                    // written in either order.
                    displayLocation = (ushort)(((displayLocation >> 8) << 8) + temp);
                    break;
                case MC6845.R14_CURSOR_POSITION_HI:
                    this.cursorPosition = (ushort)(((temp & 0x3f) << 8) + (this.cursorPosition & 0xff));
                    break;
                case MC6845.R15_CURSOR_POSITION_LO:
                    this.cursorPosition = (ushort)(((cursorPosition >> 8) << 8) + temp);
                    break;
            }
            // Runs after every data-offset write, including writes to register numbers 16 to 31
            // that match no case and change no field.
            if (this.device is Acorn_BBC)
            {
                ((Acorn_BBC)this.device).ula.SetUpDisplay();
            }
        }

        /// <summary>
        /// Both this and Run return at once; the controller keeps only register state and does no
        /// timing.
        /// </summary>
        public void Update()
        {
            return;
        }

        public void Run(int cycles)
        {
            return;
        }

        /// <summary>
        /// The write order here must stay identical to the read order in SetSnapshot, with the two
        /// ushort fields last. The method always returns true.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(horizontalTotal);
            snapshot.Write(horizontalDisplayed);
            snapshot.Write(horizontalSyncPosition);
            snapshot.Write(horizontalSyncPulseWidth);
            snapshot.Write(verticalTotal);
            snapshot.Write(verticalAdjust);
            snapshot.Write(verticalDisplayed);
            snapshot.Write(verticalSyncPosition);
            snapshot.Write(verticalSyncPulseWidth);
            snapshot.Write(interlaceMode);
            snapshot.Write(displayBlankingDelay);
            snapshot.Write(cursorBlankingDelay);
            snapshot.Write(scanLinesPerChar);
            snapshot.Write(cursorStart);
            snapshot.Write(cursorEnd);
            snapshot.Write(cursorBlinkRate);
            snapshot.Write(displayLocation);
            snapshot.Write(cursorPosition);

            return true;
        }

        /// <summary>
        /// Only assigns the fields; unlike a register write, it does not call SetUpDisplay.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            horizontalTotal = snapshot.ReadByte();
            horizontalDisplayed = snapshot.ReadByte();
            horizontalSyncPosition = snapshot.ReadByte();
            horizontalSyncPulseWidth = snapshot.ReadByte();
            verticalTotal = snapshot.ReadByte();
            verticalAdjust = snapshot.ReadByte();
            verticalDisplayed = snapshot.ReadByte();
            verticalSyncPosition = snapshot.ReadByte();
            verticalSyncPulseWidth = snapshot.ReadByte();
            interlaceMode = snapshot.ReadByte();
            displayBlankingDelay = snapshot.ReadByte();
            cursorBlankingDelay = snapshot.ReadByte();
            scanLinesPerChar = snapshot.ReadByte();
            cursorStart = snapshot.ReadByte();
            cursorEnd = snapshot.ReadByte();
            cursorBlinkRate = snapshot.ReadByte();
            displayLocation = snapshot.ReadUShort();
            cursorPosition = snapshot.ReadUShort();

            return true;
        }

        /// <summary>
        /// Writes 24 rows, dataBlock[pos + 1] through dataBlock[pos + 24], so the list must already
        /// contain them. pos is passed by value, so the caller's index does not move. Heading rows
        /// get Status true. Value rows get true only when checkState is non-null and holds a
        /// different value, so a null checkState marks no value rows as changed.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, MC6845 checkState, int pos)
        {
            pos += 1;
            dataBlock[pos].Data = "MC6845";
            dataBlock[pos].Status = true;

            // Horizontal
            pos += 1;
            // A row with null Data acts as a blank separator before each group.
            dataBlock[pos].Data = null;
            pos += 1;
            dataBlock[pos].Data = "Horizontal";
            dataBlock[pos].Status = true;
            pos += 1;
            dataBlock[pos].Data = "Total";
            dataBlock[pos].Value = horizontalTotal.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.horizontalTotal != checkState.horizontalTotal));
            pos += 1;
            dataBlock[pos].Data = "Displayed";
            dataBlock[pos].Value = horizontalDisplayed.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.horizontalDisplayed != checkState.horizontalDisplayed));
            pos += 1;
            dataBlock[pos].Data = "Sync position";
            dataBlock[pos].Value = horizontalSyncPosition.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.horizontalSyncPosition != checkState.horizontalSyncPosition));
            pos += 1;
            dataBlock[pos].Data = "Sync width";
            dataBlock[pos].Value = horizontalSyncPulseWidth.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.horizontalSyncPulseWidth != checkState.horizontalSyncPulseWidth));

            // Vertical
            pos += 1;
            dataBlock[pos].Data = null;
            pos += 1;
            dataBlock[pos].Data = "Vectical";
            dataBlock[pos].Status = true;
            pos += 1;
            dataBlock[pos].Data = "Total";
            dataBlock[pos].Value = verticalTotal.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.verticalTotal != checkState.verticalTotal));
            pos += 1;
            dataBlock[pos].Data = "Adjust";
            dataBlock[pos].Value = verticalAdjust.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.verticalAdjust != checkState.verticalAdjust));
            pos += 1;
            dataBlock[pos].Data = "Displayed";
            dataBlock[pos].Value = verticalDisplayed.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.verticalDisplayed != checkState.verticalDisplayed));
            pos += 1;
            dataBlock[pos].Data = "Sync position";
            dataBlock[pos].Value = verticalSyncPosition.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.verticalSyncPosition != checkState.verticalSyncPosition));
            pos += 1;
            dataBlock[pos].Data = "Sync width";
            dataBlock[pos].Value = verticalSyncPulseWidth.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.verticalSyncPulseWidth != checkState.verticalSyncPulseWidth));

            // Registers
            pos += 1;
            dataBlock[pos].Data = null;
            pos += 1;
            dataBlock[pos].Data = "Interlace";
            dataBlock[pos].Value = interlaceMode.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.interlaceMode != checkState.interlaceMode));
            pos += 1;
            dataBlock[pos].Data = "Display blanking";
            dataBlock[pos].Value = displayBlankingDelay.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.displayBlankingDelay != checkState.displayBlankingDelay));
            pos += 1;
            dataBlock[pos].Data = "Cursor blanking";
            dataBlock[pos].Value = cursorBlankingDelay.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.cursorBlankingDelay != checkState.cursorBlankingDelay));
            pos += 1;
            dataBlock[pos].Data = "Scan lines/char";
            dataBlock[pos].Value = scanLinesPerChar.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.scanLinesPerChar != checkState.scanLinesPerChar));
            pos += 1;
            dataBlock[pos].Data = "Cursor start";
            dataBlock[pos].Value = cursorStart.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.cursorStart != checkState.cursorStart));
            pos += 1;
            dataBlock[pos].Data = "Cursor end";
            dataBlock[pos].Value = cursorEnd.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.cursorEnd != checkState.cursorEnd));
            pos += 1;
            dataBlock[pos].Data = "Cursor blink";
            dataBlock[pos].Value = cursorBlinkRate.ToString();
            dataBlock[pos].Status = ((checkState != null) && (this.cursorBlinkRate != checkState.cursorBlinkRate));
            pos += 1;
            dataBlock[pos].Data = "Display";
            // Formatted as four hex digits, so 0x0580 shows as $0580.
            dataBlock[pos].Value = "$" + displayLocation.ToString("X4");
            dataBlock[pos].Status = ((checkState != null) && (this.displayLocation != checkState.displayLocation));
            pos += 1;
            dataBlock[pos].Data = "Cursor";
            dataBlock[pos].Value = "$" + cursorPosition.ToString("X4");
            dataBlock[pos].Status = ((checkState != null) && (this.cursorPosition != checkState.cursorPosition));

            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            ProgramLine programLine;

            for (int i = 0; i < programCode.Count; i++)
            {
                programLine = programCode[i];

                // The hex address FindHex returns from the instruction text, minus the base, picks
                // the register. The uint subtraction makes addresses below the base wrap to large
                // values that match no case.
                switch ((uint)Text.FindHex(programLine.Instruction, " $") - (uint)this.memoryLocation)
                {
                    case MC6845.ADDR_REGISTER:
                        // Appended rather than assigned, so notes already on the line are kept.
                        programLine.Comment += "; MC6845_ADDR_REGISTER";
                        break;
                    case MC6845.DATA_REGISTER:
                        programLine.Comment += "; MC6845_DATA_REGISTER";
                        break;
                }
            }
        }
    }
}
