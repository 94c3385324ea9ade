using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// A Game Boy cartridge: its ROM banks at 0000-7FFF, its RAM (or MBC3 clock register) at
    /// A000-BFFF, and the memory bank controller the header names at 0147h: none, MBC1, MBC2,
    /// MBC3 (with its clock) or MBC5. The banks in use are copied into the device's memory; a write
    /// to the ROM area is a controller command, and the ROM byte under it is put back.
    /// </summary>
    public class GB_Cartridge
    {
        public const uint ROM_START = 0x0000, ROM_BANK_AMOUNT = 0x4000;
        public const uint RAM_START = 0xA000, RAM_BANK_AMOUNT = 0x2000;
        /// <summary>
        /// The clock counts emulated time: one second every 4194304 cycles of the normal speed.
        /// </summary>
        private const int CLOCK_CYCLES = 4194304;

        private const int NO_MAPPER = 0, MBC1 = 1, MBC2 = 2, MBC3 = 3, MBC5 = 5;
        private static readonly string[] MAPPER_NAMES = { "ROM", "MBC1", "MBC2", "MBC3", "", "MBC5" };
        private const int MBC2_RAM_AMOUNT = 0x200;

        /// <summary>
        /// What the RAM window shows: nothing (reads FFh, writes lost), a RAM bank, MBC2's 4-bit
        /// RAM, or (from CLOCK_REGISTER) one of MBC3's clock registers 08h-0Ch.
        /// </summary>
        private const int WINDOW_NONE = -1;
        private const int WINDOW_MBC2 = -2;
        private const int CLOCK_REGISTER = 0x100;

        public Device device;
        public Memory memory;
        public byte[] rom;
        public byte[] ram;

        private int mapper;
        private bool hasClock;
        private bool rumble;
        private int romBanks;
        private int ramBanks;

        private int romBank0;
        private int romBank = 1;
        private int mappedRomBank0 = -1;
        private int mappedRomBank = -1;
        private bool ramEnabled;
        private int ramBank;
        private int window = WINDOW_NONE;
        // MBC1: the 5-bit and 2-bit bank registers and the banking mode
        private int bankLow = 1;
        private int bankHigh;
        private bool advancedMode;
        // MBC3 clock: seconds, minutes, hours, day low, day high (bit 0 day 8, bit 6 halt, bit 7 carry)
        private byte[] clock = new byte[5];
        private byte[] latchedClock = new byte[5];
        private int clockCycles;
        private byte lastLatchWrite = 0xFF;

        /// <summary>
        /// Loads the ROM (null: no cartridge, the bus reads FFh) padded to whole 16KB banks, at
        /// least two, and maps banks 0 and 1. The RAM size comes from the header at 0149h.
        /// </summary>
        public GB_Cartridge(Device device, byte[] programROM)
        {
            this.device = device;
            this.memory = device.memory;

            int length = programROM == null ? 0 : programROM.Length;
            romBanks = Math.Max(2, (int)((length + ROM_BANK_AMOUNT - 1) / ROM_BANK_AMOUNT));
            rom = new byte[romBanks * ROM_BANK_AMOUNT];
            for (int i = length; i < rom.Length; i++) rom[i] = 0xFF;
            if (programROM != null) Array.Copy(programROM, rom, length);

            int ramAmount = 0;
            switch (rom[0x149])
            {
                case 1: ramAmount = 0x800; break;
                case 2: ramAmount = 0x2000; break;
                case 3: ramAmount = 0x8000; break;
                case 4: ramAmount = 0x20000; break;
                case 5: ramAmount = 0x10000; break;
            }
            switch (rom[0x147])
            {
                case 0x00: case 0x08: case 0x09: mapper = NO_MAPPER; ramEnabled = true; break;
                case 0x01: case 0x02: case 0x03: mapper = MBC1; break;
                case 0x05: case 0x06: mapper = MBC2; ramAmount = MBC2_RAM_AMOUNT; break;
                case 0x0F: case 0x10: mapper = MBC3; hasClock = true; break;
                case 0x11: case 0x12: case 0x13: mapper = MBC3; break;
                case 0x19: case 0x1A: case 0x1B: mapper = MBC5; break;
                case 0x1C: case 0x1D: case 0x1E: mapper = MBC5; rumble = true; break;
                default:
                    if (programROM != null) Console.WriteLine("Cartridge type not supported: " + rom[0x147].ToString("X2"));
                    mapper = NO_MAPPER;
                    break;
            }
            ram = new byte[ramAmount];
            ramBanks = Math.Max(1, ramAmount / (int)RAM_BANK_AMOUNT);

            memory.SetReadOnly(RAM_START, RAM_BANK_AMOUNT);
            memory.SetAt(RAM_START, RAM_BANK_AMOUNT, 0xFF);
            Map();
        }

        /// <summary>
        /// Called after the CPU wrote to the ROM area (a controller register) or to the RAM window.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            byte value = memory.ReadByte(location);
            if (location < RAM_START)
            {
                memory.cell[location] = rom[(location < ROM_BANK_AMOUNT ? romBank0 : romBank) * ROM_BANK_AMOUNT + (location & 0x3FFF)];
                switch (mapper)
                {
                    case MBC1:
                        switch (location >> 13)
                        {
                            case 0: ramEnabled = (value & 0x0F) == 0x0A; break;
                            case 1: bankLow = (value & 0x1F) == 0 ? 1 : value & 0x1F; break;
                            case 2: bankHigh = value & 0x03; break;
                            default: advancedMode = (value & 0x01) != 0; break;
                        }
                        // The 2-bit register extends the ROM bank, and in the advanced mode also
                        // picks the bank at 0000h and the RAM bank.
                        romBank = (bankHigh << 5) | bankLow;
                        romBank0 = advancedMode ? bankHigh << 5 : 0;
                        ramBank = advancedMode ? bankHigh : 0;
                        break;
                    case MBC2:
                        // Address bit 8 tells the RAM switch from the ROM bank register.
                        if (location >= 0x4000)
                            break;
                        if ((location & 0x100) == 0)
                            ramEnabled = (value & 0x0F) == 0x0A;
                        else
                            romBank = (value & 0x0F) == 0 ? 1 : value & 0x0F;
                        break;
                    case MBC3:
                        switch (location >> 13)
                        {
                            case 0: ramEnabled = (value & 0x0F) == 0x0A; break;
                            case 1: romBank = (value & 0x7F) == 0 ? 1 : value & 0x7F; break;
                            case 2: ramBank = value; break;
                            default:
                                // Writing 00h then 01h latches the clock into the readable registers.
                                if (lastLatchWrite == 0x00 && value == 0x01)
                                    Array.Copy(clock, latchedClock, clock.Length);
                                lastLatchWrite = value;
                                break;
                        }
                        break;
                    case MBC5:
                        if (location < 0x2000)
                            ramEnabled = (value & 0x0F) == 0x0A;
                        else if (location < 0x3000)
                            romBank = (romBank & 0x100) | value;
                        else if (location < 0x4000)
                            romBank = ((value & 0x01) << 8) | (romBank & 0xFF);
                        else if (location < 0x6000)
                            ramBank = value & (rumble ? 0x07 : 0x0F);
                        break;
                }
                Map();
            }
            else if (window == WINDOW_MBC2)
            {
                // 512 half-bytes, repeated through the window; the upper half reads as ones.
                int offset = (int)(location & 0x1FF);
                ram[offset] = (byte)(value & 0x0F);
                for (uint echo = RAM_START + (uint)offset; echo < RAM_START + RAM_BANK_AMOUNT; echo += MBC2_RAM_AMOUNT)
                    memory.cell[echo] = (byte)(0xF0 | value);
            }
            else if (window >= CLOCK_REGISTER)
            {
                clock[window - CLOCK_REGISTER] = latchedClock[window - CLOCK_REGISTER] = value;
                memory.SetAt(RAM_START, RAM_BANK_AMOUNT, value);
            }
        }

        /// <summary>
        /// Advances the MBC3 clock by the cycles of the normal speed.
        /// </summary>
        public void Run(int cycles)
        {
            if (!hasClock)
                return;
            clockCycles += cycles;
            while (clockCycles >= CLOCK_CYCLES)
            {
                clockCycles -= CLOCK_CYCLES;
                if ((clock[4] & 0x40) == 0)
                    Tick();
            }
        }

        /// <summary>
        /// One second on: seconds and minutes run to 59, hours to 23, the day counter to 511 and
        /// then sets the carry bit. A counter written out of range runs to the end of its bits and
        /// wraps to 0 without a carry.
        /// </summary>
        private void Tick()
        {
            if (clock[0] != 59) { clock[0] = (byte)((clock[0] + 1) & 0x3F); return; }
            clock[0] = 0;
            if (clock[1] != 59) { clock[1] = (byte)((clock[1] + 1) & 0x3F); return; }
            clock[1] = 0;
            if (clock[2] != 23) { clock[2] = (byte)((clock[2] + 1) & 0x1F); return; }
            clock[2] = 0;
            int day = ((clock[4] & 0x01) << 8 | clock[3]) + 1;
            clock[3] = (byte)day;
            clock[4] = (byte)((clock[4] & 0xFE) | ((day >> 8) & 0x01) | (day > 0x1FF ? 0x80 : 0));
        }

        /// <summary>
        /// Copies the ROM banks and the RAM window contents that changed into memory; a RAM bank
        /// that leaves the window is saved first.
        /// </summary>
        private void Map()
        {
            romBank0 %= romBanks;
            romBank %= romBanks;
            if (mappedRomBank0 != romBank0)
            {
                memory.WriteArray(ROM_START, rom, (uint)romBank0 * ROM_BANK_AMOUNT, ROM_BANK_AMOUNT);
                mappedRomBank0 = romBank0;
            }
            if (mappedRomBank != romBank)
            {
                memory.WriteArray(ROM_START + ROM_BANK_AMOUNT, rom, (uint)romBank * ROM_BANK_AMOUNT, ROM_BANK_AMOUNT);
                mappedRomBank = romBank;
            }

            int newWindow = WINDOW_NONE;
            if (ramEnabled)
            {
                if (mapper == MBC2)
                    newWindow = WINDOW_MBC2;
                else if (mapper == MBC3 && ramBank >= 0x08)
                    newWindow = hasClock && ramBank <= 0x0C ? CLOCK_REGISTER + ramBank - 0x08 : WINDOW_NONE;
                else if (ram.Length > 0)
                    newWindow = ramBank % ramBanks;
            }
            if (newWindow == window && newWindow < CLOCK_REGISTER)
                return;

            SaveWindow();
            window = newWindow;
            if (window == WINDOW_NONE)
            {
                memory.SetAt(RAM_START, RAM_BANK_AMOUNT, 0xFF);
                memory.SetReadOnly(RAM_START, RAM_BANK_AMOUNT);
                return;
            }
            memory.SetReadWrite(RAM_START, RAM_BANK_AMOUNT);
            if (window == WINDOW_MBC2)
            {
                for (uint i = 0; i < RAM_BANK_AMOUNT; i++)
                    memory.cell[RAM_START + i] = (byte)(0xF0 | ram[i & 0x1FF]);
            }
            else if (window >= CLOCK_REGISTER)
                memory.SetAt(RAM_START, RAM_BANK_AMOUNT, latchedClock[window - CLOCK_REGISTER]);
            else
            {
                // A RAM smaller than the window (2KB) repeats through it.
                for (uint i = 0; i < RAM_BANK_AMOUNT; i += (uint)Math.Min(ram.Length, RAM_BANK_AMOUNT))
                    memory.WriteArray(RAM_START + i, ram, (uint)window * RAM_BANK_AMOUNT, (uint)Math.Min(ram.Length, RAM_BANK_AMOUNT));
            }
        }

        private void SaveWindow()
        {
            if (window >= 0 && window < CLOCK_REGISTER)
                memory.WriteToArray(RAM_START, ram, (uint)window * RAM_BANK_AMOUNT, (uint)Math.Min(ram.Length, RAM_BANK_AMOUNT));
        }

        /// <summary>
        /// The banks now mapped, to tell the debugger a listing is out of date.
        /// </summary>
        public int GetBanks()
        {
            return romBank0 << 16 | romBank;
        }

        public string GetTitle()
        {
            return (rom.Length / 1024).ToString() + "KB " + MAPPER_NAMES[mapper] + (hasClock ? "+CLOCK" : "") + (ram.Length > 0 ? " RAM:" + (ram.Length / 1024.0).ToString() + "KB" : "");
        }

        public bool GetStatus(List<DataValue> dataBlock, GB_Cartridge checkState, int row)
        {
            dataBlock[row].Data = "Cartridge"; dataBlock[row].Value = MAPPER_NAMES[mapper]; dataBlock[row].Status = true;
            dataBlock[++row].Data = "ROM banks"; dataBlock[row].Value = romBanks.ToString(); dataBlock[row].Status = false;
            dataBlock[++row].Data = "Bank 0000"; dataBlock[row].Value = romBank0.ToString();
            dataBlock[row].Status = checkState != null && romBank0 != checkState.romBank0;
            dataBlock[++row].Data = "Bank 4000"; dataBlock[row].Value = romBank.ToString();
            dataBlock[row].Status = checkState != null && romBank != checkState.romBank;
            dataBlock[++row].Data = "RAM"; dataBlock[row].Value = ram.Length.ToString() + (ramEnabled ? " On" : " Off");
            dataBlock[row].Status = checkState != null && ramEnabled != checkState.ramEnabled;
            dataBlock[++row].Data = "RAM bank"; dataBlock[row].Value = ramBank.ToString("X2");
            dataBlock[row].Status = checkState != null && ramBank != checkState.ramBank;
            if (hasClock)
            {
                dataBlock[++row].Data = "Clock";
                dataBlock[row].Value = (((clock[4] & 0x01) << 8) | clock[3]).ToString() + "d " + clock[2].ToString("D2") + ":" + clock[1].ToString("D2") + ":" + clock[0].ToString("D2");
                dataBlock[row].Status = false;
            }
            return true;
        }

        public bool GetSnapshot(Snapshot snapshot)
        {
            SaveWindow();
            snapshot.Write(romBank0);
            snapshot.Write(romBank);
            snapshot.Write(ramEnabled);
            snapshot.Write(ramBank);
            snapshot.Write(window);
            snapshot.Write(bankLow);
            snapshot.Write(bankHigh);
            snapshot.Write(advancedMode);
            snapshot.Write(ram);
            snapshot.Write(clock);
            snapshot.Write(latchedClock);
            snapshot.Write(clockCycles);
            snapshot.Write(lastLatchWrite);
            return true;
        }

        /// <summary>
        /// The memory snapshot, read after this one, brings the mapped banks back.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            romBank0 = mappedRomBank0 = snapshot.ReadInt();
            romBank = mappedRomBank = snapshot.ReadInt();
            ramEnabled = snapshot.ReadBoolean();
            ramBank = snapshot.ReadInt();
            window = snapshot.ReadInt();
            bankLow = snapshot.ReadInt();
            bankHigh = snapshot.ReadInt();
            advancedMode = snapshot.ReadBoolean();
            snapshot.ReadBytes(ram);
            snapshot.ReadBytes(clock);
            snapshot.ReadBytes(latchedClock);
            clockCycles = snapshot.ReadInt();
            lastLatchWrite = snapshot.ReadByte();
            return true;
        }
    }
}
