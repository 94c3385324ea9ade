using System.Collections.Generic;
using System.Xml;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Game Boy Color: the Game Boy's map with two 8KB video RAM banks (VBK, FF4Fh), eight 4KB
    /// work RAM banks of which D000h shows 1-7 (SVBK, FF70h), and the double speed the CPU
    /// switches to with KEY1 (FF4Dh) and STOP. GBC_VDSC at FF00h draws in colour and runs the
    /// sound, the timer, the joypad, the serial port, the interrupts and the VRAM DMA; it reads
    /// the video RAM bank that is not mapped from vram, where bank 0 lies at 0000h and bank 1 at
    /// 2000h. The machine starts in the state the boot ROM leaves, at the cartridge entry 0100h.
    /// The rest is the Game Boy's.
    /// </summary>
    public class Nintendo_GameBoyColor : Nintendo_GameBoy
    {
        const byte DEVICE_ID = 18;

        // The normal speed is the Game Boy's; the double speed runs the CPU, the timer and the
        // divider twice as fast, the display and the sound as before.

        const uint VRAM_BANK_AMOUNT = 0x2000;
        const uint WORK_RAM_BANK_START = 0xD000, WORK_RAM_BANK_AMOUNT = 0x1000;
        const uint ECHO_BANK_START = 0xF000, ECHO_BANK_AMOUNT = 0x0E00;
        const uint KEY1 = 0xFF4D;
        const uint VBK = 0xFF4F;
        const uint SVBK = 0xFF70;

        /// <summary>
        /// The CPU's AF, BC, DE and HL as the boot ROM leaves them in colour mode.
        /// </summary>
        static readonly ushort[] BOOT_CPU_REGISTERS = { 0x1180, 0x0000, 0xFF56, 0x000D };
        /// <summary>
        /// The I/O registers as the boot ROM leaves them in colour mode (address, value). The NRx4
        /// registers are only stored: written through the sound unit they would start their
        /// channels.
        /// </summary>
        static readonly ushort[] BOOT_REGISTERS =
        {
            0xFF00, 0xCF, 0xFF02, 0x7F, 0xFF05, 0x00, 0xFF06, 0x00, 0xFF07, 0xF8, 0xFF0F, 0xE1,
            0xFF10, 0x80, 0xFF11, 0xBF, 0xFF12, 0xF3, 0xFF16, 0x3F, 0xFF17, 0x00, 0xFF1A, 0x7F, 0xFF1B, 0xFF,
            0xFF1C, 0x9F, 0xFF20, 0xFF, 0xFF21, 0x00, 0xFF22, 0x00, 0xFF24, 0x77, 0xFF25, 0xF3, 0xFF26, 0xF1,
            0xFF40, 0x91, 0xFF42, 0x00, 0xFF43, 0x00, 0xFF45, 0x00, 0xFF47, 0xFC, 0xFF4A, 0x00, 0xFF4B, 0x00,
            0xFF4D, 0x7E, 0xFF4F, 0xFE, 0xFF70, 0xF8, 0xFFFF, 0x00
        };

        public new GBC_VDSC vdsc;

        /// <summary>
        /// The video RAM bank that is not mapped at 8000h keeps its contents here.
        /// </summary>
        public Memory vram;
        public byte activeVRAMBank;
        byte[] workRAM = new byte[8 * WORK_RAM_BANK_AMOUNT];
        byte activeWorkRAMBank = 1;
        bool doubleSpeed;
        bool speedSwitchArmed;

        /// <summary>
        /// Cycles of the normal speed since power-on: the emulated time.
        /// </summary>
        long cycles;

        public Nintendo_GameBoyColor(XmlElement programElem) : base(programElem, DEVICE_ID, BOOT_CPU_REGISTERS, BOOT_REGISTERS)
        {
        }

        protected override void CreateChip()
        {
            vram = new Memory(this, 2 * VRAM_BANK_AMOUNT, true);
            vdsc = new GBC_VDSC(this, REGISTERS_START);
        }

        public override double GetCurrentTimeMS()
        {
            return cycles / (CPU_CLOCK / 1000.0);
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            vdsc.Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// The ROM banks and the work RAM bank.
        /// </summary>
        protected override int GetBanks()
        {
            return base.GetBanks() ^ (activeWorkRAMBank << 28);
        }

        public override string GetDataBlockTitle(int index)
        {
            return index == 4 ? "System" : base.GetDataBlockTitle(index);
        }

        protected override bool GetDataBlock(int index, List<DataValue> dataBlock)
        {
            Nintendo_GameBoyColor check = (Nintendo_GameBoyColor)checkState;
            switch (index)
            {
                case 1: return vdsc.GetDisplayStatus(dataBlock, check?.vdsc);
                case 2: return vdsc.GetSpriteStatus(dataBlock, check?.vdsc);
                case 3: return vdsc.GetSoundStatus(dataBlock, check?.vdsc);
                case 4:
                    {
                        int i = 0;
                        dataBlock[i].Data = "Speed"; dataBlock[i].Value = doubleSpeed ? "Double" : "Normal";
                        dataBlock[i].Status = check != null && doubleSpeed != check.doubleSpeed;
                        dataBlock[++i].Data = "VRAM bank"; dataBlock[i].Value = activeVRAMBank.ToString();
                        dataBlock[i].Status = check != null && activeVRAMBank != check.activeVRAMBank;
                        dataBlock[++i].Data = "WRAM bank"; dataBlock[i].Value = activeWorkRAMBank.ToString();
                        dataBlock[i].Status = check != null && activeWorkRAMBank != check.activeWorkRAMBank;
                        dataBlock[++i].Data = null;
                        return cartridge.GetStatus(dataBlock, check?.cartridge, ++i);
                    }
            }
            return base.GetDataBlock(index, dataBlock);
        }

        protected override bool GetSnapshotOfParts(Snapshot snapshot)
        {
            snapshot.Write(cycles);
            snapshot.Write(doubleSpeed);
            snapshot.Write(speedSwitchArmed);
            snapshot.Write(activeVRAMBank);
            snapshot.Write(activeWorkRAMBank);
            snapshot.Write(workRAM);
            return cartridge.GetSnapshot(snapshot) && cpu.GetSnapshot(snapshot) && vdsc.GetSnapshot(snapshot)
                && memory.GetSnapshot(snapshot) && vram.GetSnapshot(snapshot);
        }

        protected override bool SetSnapshotOfParts(Snapshot snapshot)
        {
            cycles = snapshot.ReadLong();
            doubleSpeed = snapshot.ReadBoolean();
            speedSwitchArmed = snapshot.ReadBoolean();
            activeVRAMBank = snapshot.ReadByte();
            activeWorkRAMBank = snapshot.ReadByte();
            snapshot.ReadBytes(workRAM);
            return cartridge.SetSnapshot(snapshot) && cpu.SetSnapshot(snapshot) && vdsc.SetSnapshot(snapshot)
                && memory.SetSnapshot(snapshot) && vram.SetSnapshot(snapshot);
        }

        /// <summary>
        /// KEY1, VBK and SVBK are the machine's; the rest goes as on the Game Boy. Each keeps in
        /// memory the value it reads back, unused bits as ones.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            byte value = memory.ReadByte(location);
            switch (location)
            {
                case KEY1:
                    speedSwitchArmed = (value & 0x01) != 0;
                    memory.WriteByte(KEY1, (byte)(0x7E | (doubleSpeed ? 0x80 : 0) | (speedSwitchArmed ? 0x01 : 0)));
                    return;
                case VBK:
                    SelectVRAMBank((byte)(value & 0x01));
                    memory.WriteByte(VBK, (byte)(0xFE | activeVRAMBank));
                    return;
                case SVBK:
                    // Bank 0 always sits at C000h; selecting it gives bank 1.
                    SelectWorkRAMBank((byte)((value & 0x07) == 0 ? 1 : value & 0x07));
                    memory.WriteByte(SVBK, (byte)(0xF8 | (value & 0x07)));
                    return;
            }
            base.Memory_Writing(location);
        }

        protected override void ChipReading(uint location)
        {
            vdsc.Memory_Reading(location);
        }

        protected override void ChipWriting(uint location)
        {
            vdsc.Memory_Writing(location);
        }

        /// <summary>
        /// The mapped bank lives at 8000h; the other one keeps its place in vram.
        /// </summary>
        private void SelectVRAMBank(byte bank)
        {
            if (bank == activeVRAMBank) return;
            memory.WriteToArray(VRAM_START, vram.cell, activeVRAMBank * VRAM_BANK_AMOUNT, VRAM_BANK_AMOUNT);
            memory.WriteArray(VRAM_START, vram.cell, bank * VRAM_BANK_AMOUNT, VRAM_BANK_AMOUNT);
            activeVRAMBank = bank;
        }

        private void SelectWorkRAMBank(byte bank)
        {
            if (bank == activeWorkRAMBank) return;
            memory.WriteToArray(WORK_RAM_BANK_START, workRAM, activeWorkRAMBank * WORK_RAM_BANK_AMOUNT, WORK_RAM_BANK_AMOUNT);
            memory.WriteArray(WORK_RAM_BANK_START, workRAM, bank * WORK_RAM_BANK_AMOUNT, WORK_RAM_BANK_AMOUNT);
            memory.WriteArray(ECHO_BANK_START, workRAM, bank * WORK_RAM_BANK_AMOUNT, ECHO_BANK_AMOUNT);
            activeWorkRAMBank = bank;
        }

        /// <summary>
        /// One CPU step. In double speed its cycles count half on the display, the sound and the
        /// cartridge clock. A STOP with KEY1 armed switches the speed and goes on; any other STOP
        /// lasts until a key is pressed.
        /// </summary>
        protected override bool Step()
        {
            if (!cpu.Run()) return false;
            int videoCycles = doubleSpeed ? cpu.cyclesSpent / 2 : cpu.cyclesSpent;
            frameCycles -= videoCycles;
            cycles += videoCycles;
            vdsc.Run(videoCycles, doubleSpeed);
            cartridge.Run(videoCycles);
            if (((SharpLR35902)cpu).stopped)
            {
                if (speedSwitchArmed)
                {
                    doubleSpeed = !doubleSpeed;
                    speedSwitchArmed = false;
                    memory.WriteByte(KEY1, (byte)(0x7E | (doubleSpeed ? 0x80 : 0)));
                    cpu.ChangeState(CPU.RUN);
                }
                else if (AnyKeyPressed())
                    cpu.ChangeState(CPU.RUN);
            }
            return true;
        }

        public override void Update()
        {
            vdsc.Update();
        }
    }
}
