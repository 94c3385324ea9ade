using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Game Boy: the Sharp LR35902 at 4194304 Hz, the cartridge's ROM and RAM behind its bank
    /// controller, 8KB of video RAM, 8KB of work RAM echoed at E000h, the sprite table at FE00h,
    /// and GB_VDSC at FF00h for the display, the sound, the timer, the joypad, the serial port
    /// and the interrupts (IF/IE). There is no boot ROM: the machine starts in the state the boot
    /// ROM leaves, at the cartridge entry 0100h. The Game Boy Color builds on this machine.
    /// </summary>
    public class Nintendo_GameBoy : Device
    {
        const byte DEVICE_ID = 17;
        const byte RELEASE = 1;

        protected const int CPU_CLOCK = 4194304;
        /// <summary>
        /// 154 lines of 456 cycles.
        /// </summary>
        const int FRAME_CYCLES = 70224;

        protected const uint MEMORY_START = 0x0000;
        protected const uint MEMORY_AMOUNT = 0x10000;
        protected const uint VRAM_START = 0x8000;
        const uint WORK_RAM_START = 0xC000;
        const uint ECHO_START = 0xE000, ECHO_AMOUNT = 0x1E00;
        protected const uint REGISTERS_START = 0xFF00;
        const uint HIGH_RAM_START = 0xFF80;
        const uint INTERRUPT_ENABLE = 0xFFFF;

        /// <summary>
        /// The CPU's AF, BC, DE and HL as the boot ROM leaves them.
        /// </summary>
        static readonly ushort[] BOOT_CPU_REGISTERS = { 0x01B0, 0x0013, 0x00D8, 0x014D };
        /// <summary>
        /// The I/O registers as the boot ROM leaves them (address, value). The NRx4 registers are
        /// only stored: written through the sound unit they would start their channels.
        /// </summary>
        static readonly ushort[] BOOT_REGISTERS =
        {
            0xFF00, 0xCF, 0xFF02, 0x7E, 0xFF05, 0x00, 0xFF06, 0x00, 0xFF07, 0xF8, 0xFF0F, 0xE1,
            0xFF10, 0x80, 0xFF11, 0xBF, 0xFF12, 0xF3, 0xFF16, 0x3F, 0xFF17, 0x00, 0xFF1A, 0x7F, 0xFF1B, 0xFF,
            0xFF1C, 0x9F, 0xFF20, 0xFF, 0xFF21, 0x00, 0xFF22, 0x00, 0xFF24, 0x77, 0xFF25, 0xF3, 0xFF26, 0xF1,
            0xFF40, 0x91, 0xFF42, 0x00, 0xFF43, 0x00, 0xFF45, 0x00, 0xFF47, 0xFC, 0xFF4A, 0x00, 0xFF4B, 0x00,
            0xFFFF, 0x00
        };
        static readonly ushort[] BOOT_TRIGGER_REGISTERS = { 0xFF14, 0xBF, 0xFF19, 0xBF, 0xFF1E, 0xBF, 0xFF23, 0xBF };

        /// <summary>
        /// The Color keeps its GBC_VDSC in a vdsc of its own and overrides every member that calls
        /// the chip.
        /// </summary>
        public GB_VDSC vdsc;
        public GB_Cartridge cartridge;
        public Option selectBtn, startBtn;

        readonly byte deviceID;
        readonly ushort[] bootCPURegisters, bootRegisters;
        protected int frameCycles;
        int prevBanks = -1;
        protected Nintendo_GameBoy checkState = null;

        public Nintendo_GameBoy(XmlElement programElem) : this(programElem, DEVICE_ID, BOOT_CPU_REGISTERS, BOOT_REGISTERS)
        {
        }

        /// <summary>
        /// A machine of this family with its snapshot ID and the registers its boot ROM leaves.
        /// </summary>
        protected Nintendo_GameBoy(XmlElement programElem, byte deviceID, ushort[] bootCPURegisters, ushort[] bootRegisters) : base(programElem)
        {
            this.deviceID = deviceID;
            this.bootCPURegisters = bootCPURegisters;
            this.bootRegisters = bootRegisters;
            FRAME_TIME_MS = 1000.0 * FRAME_CYCLES / CPU_CLOCK;

            selectBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Select", "Select button");
            startBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start button");
        }

        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM)) return false;

            memory = new Memory(this, MEMORY_AMOUNT, true);
            memory.SetMirror(WORK_RAM_START, ECHO_AMOUNT, ECHO_START);
            cartridge = new GB_Cartridge(this, programROM);
            cpu = new SharpLR35902(this);
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            CreateChip();

            SharpLR35902 lr35902 = (SharpLR35902)cpu;
            lr35902.registerAF = bootCPURegisters[0];
            lr35902.registerBC = bootCPURegisters[1];
            lr35902.registerDE = bootCPURegisters[2];
            lr35902.registerHL = bootCPURegisters[3];
            lr35902.stackPointer = 0xFFFE;
            lr35902.programCounter = 0x0100;
            for (int i = 0; i < bootRegisters.Length; i += 2)
                memory.WriteByte_Mapped(bootRegisters[i], (byte)bootRegisters[i + 1]);
            for (int i = 0; i < BOOT_TRIGGER_REGISTERS.Length; i += 2)
                memory.WriteByte(BOOT_TRIGGER_REGISTERS[i], (byte)BOOT_TRIGGER_REGISTERS[i + 1]);
            // Without a cartridge the boot ROM finds no valid header and stops there.
            if (programROM == null) cpu.ChangeState(CPU.HALT);
            return true;
        }

        /// <summary>
        /// The display and sound chip at FF00h; the Color has its own.
        /// </summary>
        protected virtual void CreateChip()
        {
            vdsc = new GB_VDSC(this, REGISTERS_START);
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null) return 0.0;
            return cpu.totalCyclesSpent / (CPU_CLOCK / 1000.0);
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
        /// The listing is out of date once the PC leaves it or another bank is mapped.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            int banks = GetBanks();
            bool dirty = !cpu.Program_InsidePreassembledCode() || prevBanks != banks;
            prevBanks = banks;
            return dirty;
        }

        /// <summary>
        /// The mapped banks the listing depends on: the cartridge's ROM banks.
        /// </summary>
        protected virtual int GetBanks()
        {
            return cartridge.GetBanks();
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
                case 4: return "Cartridge";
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
                // A second machine without a cartridge decodes the snapshot, and its fields are
                // compared to find changed values.
                if (checkState == null)
                {
                    checkState = (Nintendo_GameBoy)Activator.CreateInstance(GetType(), programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else checkState = null;
            return GetDataBlock(index, dataBlock);
        }

        /// <summary>
        /// The debugger's block by its index, changes marked against checkState.
        /// </summary>
        protected virtual bool GetDataBlock(int index, List<DataValue> dataBlock)
        {
            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1: return vdsc.GetDisplayStatus(dataBlock, checkState?.vdsc);
                case 2: return vdsc.GetSpriteStatus(dataBlock, checkState?.vdsc);
                case 3: return vdsc.GetSoundStatus(dataBlock, checkState?.vdsc);
                case 4: return cartridge.GetStatus(dataBlock, checkState?.cartridge, 0);
            }
            return false;
        }

        /// <summary>
        /// The sound channels' queued events, volumes and play positions for the status bar.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null) return null;

            string txt = "";
            txt += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            txt += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += sound.channel[i].GetEventCount().ToString() + "\t";
            }
            txt += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += Math.Abs(sound.channel[i].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            }
            txt += "\nTEXT:";
            double lowest_time = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
            {
                if (sound.channel[i].playedTime < lowest_time) lowest_time = sound.channel[i].playedTime;
            }
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += ((int)(sound.channel[i].playedTime - lowest_time)).ToString("D3") + "\t";
            }
            return txt;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == this.deviceID && release == RELEASE;
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(deviceID);
            snapshot.Write(RELEASE);
            snapshot.Write(frameCycles);
            if (GetSnapshotOfParts(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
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
            if (SetSnapshotOfParts(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
            {
                success = true;
            }
            snapshot.Close();
            return success;
        }

        /// <summary>
        /// What the snapshot holds between the frame cycles and the display.
        /// </summary>
        protected virtual bool GetSnapshotOfParts(Snapshot snapshot)
        {
            return cartridge.GetSnapshot(snapshot) && cpu.GetSnapshot(snapshot) && vdsc.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot);
        }

        protected virtual bool SetSnapshotOfParts(Snapshot snapshot)
        {
            return cartridge.SetSnapshot(snapshot) && cpu.SetSnapshot(snapshot) && vdsc.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot);
        }

        /// <summary>
        /// The chip's registers (FF00h-FF7Fh and IE) are brought up to date before the CPU reads
        /// them.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            if (location >= REGISTERS_START && (location < HIGH_RAM_START || location == INTERRUPT_ENABLE))
                ChipReading(location);
        }

        public override void Memory_Writing(uint location)
        {
            if (location < VRAM_START || (location >= GB_Cartridge.RAM_START && location < WORK_RAM_START))
                cartridge.Memory_Writing(location);
            else if (location >= REGISTERS_START && (location < HIGH_RAM_START || location == INTERRUPT_ENABLE))
                ChipWriting(location);
        }

        protected virtual void ChipReading(uint location)
        {
            vdsc.Memory_Reading(location);
        }

        protected virtual void ChipWriting(uint location)
        {
            vdsc.Memory_Writing(location);
        }

        /// <summary>
        /// A STOP lasts until a key is pressed.
        /// </summary>
        protected bool AnyKeyPressed()
        {
            Controller.Commands player = controller.player[0];
            return player.up || player.down || player.left || player.right || player.button1 || player.button2 ||
                   player.button3 || player.button4 || selectBtn.Pressed || startBtn.Pressed;
        }

        /// <summary>
        /// One CPU step and the cycles it took on the chip and the cartridge clock.
        /// </summary>
        protected virtual bool Step()
        {
            if (!cpu.Run()) return false;
            int cycles = cpu.cyclesSpent;
            frameCycles -= cycles;
            vdsc.Run(cycles);
            cartridge.Run(cycles);
            if (((SharpLR35902)cpu).stopped && AnyKeyPressed())
                cpu.ChangeState(CPU.RUN);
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
                // Breaks are checked only before an instruction, not in a HALT or an interrupt
                // entry.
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
