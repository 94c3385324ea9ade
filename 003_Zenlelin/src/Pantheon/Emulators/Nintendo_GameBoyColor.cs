using System;
using System.Collections.Generic;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Game Boy Color: the Game Boy's map with two 8KB video RAM banks (VBK, FF4Fh), eight 4KB
    /// work RAM banks of which D000h shows 1-7 (SVBK, FF70h), and the double speed the CPU
    /// switches to with KEY1 (FF4Dh) and STOP. GBC_VDSC at FF00h draws in colour and runs the
    /// sound, the timer, the joypad, the serial port, the interrupts and the VRAM DMA; it reads
    /// the video RAM bank that is not mapped from vram, where bank 0 lies at 0000h and bank 1 at
    /// 2000h. The machine starts in the state the boot ROM leaves, at the cartridge entry 0100h.
    /// </summary>
    public class Nintendo_GameBoyColor : Device
    {
        const byte DEVICE_ID = 18;
        const byte RELEASE = 1;

        /// <summary>
        /// The normal speed; the double speed runs the CPU, the timer and the divider twice as
        /// fast, the display and the sound as before.
        /// </summary>
        const int CPU_CLOCK = 4194304;
        const int FRAME_CYCLES = 70224;

        const uint MEMORY_START = 0x0000;
        const uint MEMORY_AMOUNT = 0x10000;
        const uint VRAM_START = 0x8000, VRAM_BANK_AMOUNT = 0x2000;
        const uint WORK_RAM_START = 0xC000;
        const uint WORK_RAM_BANK_START = 0xD000, WORK_RAM_BANK_AMOUNT = 0x1000;
        const uint ECHO_START = 0xE000, ECHO_AMOUNT = 0x1E00;
        const uint ECHO_BANK_START = 0xF000, ECHO_BANK_AMOUNT = 0x0E00;
        const uint REGISTERS_START = 0xFF00;
        const uint KEY1 = 0xFF4D;
        const uint VBK = 0xFF4F;
        const uint SVBK = 0xFF70;
        const uint HIGH_RAM_START = 0xFF80;
        const uint INTERRUPT_ENABLE = 0xFFFF;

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
        static readonly ushort[] BOOT_TRIGGER_REGISTERS = { 0xFF14, 0xBF, 0xFF19, 0xBF, 0xFF1E, 0xBF, 0xFF23, 0xBF };

        public GBC_VDSC vdsc;
        public GB_Cartridge cartridge;
        public Option selectBtn, startBtn;

        /// <summary>
        /// The video RAM bank that is not mapped at 8000h keeps its contents here.
        /// </summary>
        public Memory vram;
        public byte activeVRAMBank;
        byte[] workRAM = new byte[8 * WORK_RAM_BANK_AMOUNT];
        byte activeWorkRAMBank = 1;
        bool doubleSpeed;
        bool speedSwitchArmed;

        int frameCycles;
        /// <summary>
        /// Cycles of the normal speed since power-on: the emulated time.
        /// </summary>
        long cycles;
        int prevBanks = -1;
        Nintendo_GameBoyColor checkState = null;

        public Nintendo_GameBoyColor(XmlElement programElem) : base(programElem)
        {
            FRAME_TIME_MS = 1000.0 * FRAME_CYCLES / CPU_CLOCK;

            selectBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Select", "Select button");
            startBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start button");
        }

        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM)) return false;

            memory = new Memory(this, MEMORY_AMOUNT, true);
            memory.SetMirror(WORK_RAM_START, ECHO_AMOUNT, ECHO_START);
            vram = new Memory(this, 2 * VRAM_BANK_AMOUNT, true);
            cartridge = new GB_Cartridge(this, programROM);
            cpu = new SharpLR35902(this);
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            vdsc = new GBC_VDSC(this, REGISTERS_START);

            SharpLR35902 lr35902 = (SharpLR35902)cpu;
            lr35902.registerAF = 0x1180;
            lr35902.registerBC = 0x0000;
            lr35902.registerDE = 0xFF56;
            lr35902.registerHL = 0x000D;
            lr35902.stackPointer = 0xFFFE;
            lr35902.programCounter = 0x0100;
            for (int i = 0; i < BOOT_REGISTERS.Length; i += 2)
                memory.WriteByte_Mapped(BOOT_REGISTERS[i], (byte)BOOT_REGISTERS[i + 1]);
            for (int i = 0; i < BOOT_TRIGGER_REGISTERS.Length; i += 2)
                memory.WriteByte(BOOT_TRIGGER_REGISTERS[i], (byte)BOOT_TRIGGER_REGISTERS[i + 1]);
            // Without a cartridge the boot ROM finds no valid header and stops there.
            if (programROM == null) cpu.ChangeState(CPU.HALT);
            return true;
        }

        public override double GetCurrentTimeMS()
        {
            return cycles / (CPU_CLOCK / 1000.0);
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(selectBtn);
            options.Add(startBtn);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1: selectBtn.Pressed = true; break;
                case 2: startBtn.Pressed = true; break;
            }
        }

        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            switch (index)
            {
                case 1: selectBtn.Pressed = false; break;
                case 2: startBtn.Pressed = false; break;
            }
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            vdsc.Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// The listing is out of date once the PC leaves it or another ROM or work RAM bank is
        /// mapped.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            int banks = cartridge.GetBanks() ^ (activeWorkRAMBank << 28);
            bool dirty = !cpu.Program_InsidePreassembledCode() || prevBanks != banks;
            prevBanks = banks;
            return dirty;
        }

        public override string GetDebugTitle()
        {
            return "Cartridge:" + cartridge.GetTitle();
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - Sharp LR35902";
                case 1: return "Display";
                case 2: return "Sprites";
                case 3: return "Sound";
                case 4: return "System";
            }
            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Nintendo_GameBoyColor(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else checkState = null;

            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1: return vdsc.GetDisplayStatus(dataBlock, checkState?.vdsc);
                case 2: return vdsc.GetSpriteStatus(dataBlock, checkState?.vdsc);
                case 3: return vdsc.GetSoundStatus(dataBlock, checkState?.vdsc);
                case 4:
                    {
                        int i = 0;
                        dataBlock[i].Data = "Speed"; dataBlock[i].Value = doubleSpeed ? "Double" : "Normal";
                        dataBlock[i].Status = checkState != null && doubleSpeed != checkState.doubleSpeed;
                        dataBlock[++i].Data = "VRAM bank"; dataBlock[i].Value = activeVRAMBank.ToString();
                        dataBlock[i].Status = checkState != null && activeVRAMBank != checkState.activeVRAMBank;
                        dataBlock[++i].Data = "WRAM bank"; dataBlock[i].Value = activeWorkRAMBank.ToString();
                        dataBlock[i].Status = checkState != null && activeWorkRAMBank != checkState.activeWorkRAMBank;
                        dataBlock[++i].Data = null;
                        return cartridge.GetStatus(dataBlock, checkState?.cartridge, ++i);
                    }
            }
            return false;
        }

        public override string GetStatus()
        {
            return Nintendo_GameBoy.SoundStatus(sound);
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(frameCycles);
            snapshot.Write(cycles);
            snapshot.Write(doubleSpeed);
            snapshot.Write(speedSwitchArmed);
            snapshot.Write(activeVRAMBank);
            snapshot.Write(activeWorkRAMBank);
            snapshot.Write(workRAM);
            if (cartridge.GetSnapshot(snapshot) && cpu.GetSnapshot(snapshot) && vdsc.GetSnapshot(snapshot)
                && memory.GetSnapshot(snapshot) && vram.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
            {
                success = true;
            }
            snapshot.Close();
            return success;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // The ID and release were checked by CheckSnapshot.
            snapshot.ReadByte();
            snapshot.ReadByte();
            frameCycles = snapshot.ReadInt();
            cycles = snapshot.ReadLong();
            doubleSpeed = snapshot.ReadBoolean();
            speedSwitchArmed = snapshot.ReadBoolean();
            activeVRAMBank = snapshot.ReadByte();
            activeWorkRAMBank = snapshot.ReadByte();
            snapshot.ReadBytes(workRAM);
            if (cartridge.SetSnapshot(snapshot) && cpu.SetSnapshot(snapshot) && vdsc.SetSnapshot(snapshot)
                && memory.SetSnapshot(snapshot) && vram.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
            {
                success = true;
            }
            snapshot.Close();
            return success;
        }

        public override void Memory_Reading(uint location)
        {
            if (location >= REGISTERS_START && (location < HIGH_RAM_START || location == INTERRUPT_ENABLE))
                vdsc.Memory_Reading(location);
        }

        /// <summary>
        /// KEY1, VBK and SVBK are the machine's; the rest of FF00h-FF7Fh and IE go to the chip.
        /// Each keeps in memory the value it reads back, unused bits as ones.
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
            if (location < VRAM_START || (location >= GB_Cartridge.RAM_START && location < WORK_RAM_START))
                cartridge.Memory_Writing(location);
            else if (location >= REGISTERS_START && (location < HIGH_RAM_START || location == INTERRUPT_ENABLE))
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
        private bool Step()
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
                else if (Nintendo_GameBoy.KeyPressed(controller, selectBtn, startBtn))
                    cpu.ChangeState(CPU.RUN);
            }
            return true;
        }

        public override void Update()
        {
            vdsc.Update();
        }

        /// <summary>
        /// Runs one frame's cycles; the last instruction's overshoot is taken from the next frame.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run()) return false;

            frameCycles += FRAME_CYCLES;
            while (frameCycles > 0)
            {
                if (!Step()) return false;
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) return false;

            frameCycles += FRAME_CYCLES;
            while (frameCycles > 0)
            {
                if (!Step()) return false;
                if (cpu.state == CPU.RUN && cpu.pendingState == CPU.NONE && debugger.CheckBreak())
                {
                    frameCycles = 0;
                    break;
                }
            }
            return true;
        }
    }
}
