/*
 * Emulates a cartridge-based Z80 machine. Initialize builds a 64KB memory map of ROM, RAM and
 * mirrors, chosen by child elements of the program XML. It then wires a ZilogZ80 CPU, a TMS9918A
 * video chip, an SN76489 sound chip and a controller together through the port handlers. Run and
 * Debug step the CPU one instruction at a time until a frame's cycle budget is used, passing each
 * instruction's cycles to the video chip (times three) and to the sound chip. Snapshots store the
 * device ID, release, controller mode and then each component in a fixed order, and SetSnapshot
 * reads them back in that same order. The debug data blocks compare live state against a second
 * instance loaded from a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class Sega_SG1000 : Device
    {
        /// <summary>
        /// DEVICE_ID and RELEASE are written at the head of every snapshot and matched by
        /// CheckSnapshot, so changing either makes earlier snapshots fail that check.
        /// </summary>
        private const byte DEVICE_ID = 26;
        private const byte RELEASE = 1;
        /// <summary>
        /// CPU cycles per second, used as the time base: GetCurrentTimeMS divides total cycles by
        /// 3584.16 cycles per millisecond.
        /// </summary>
        private const int CPU_CLOCK = 3584160;
        /// <summary>
        /// Cycle budget of one Run or Debug call, equal to 3584160 / 60, so one frame covers the
        /// 16.67 ms set in FRAME_TIME_MS.
        /// </summary>
        private const int CPU_CYCLES_PER_FRAME = 59736;
        private const int GFX_CYCLES_PER_CPU_CYCLE = 3;

        private const uint MEMORY_START = 0x0000;
        /// <summary>
        /// 0x10000 bytes spans the whole 16-bit address space, 0x0000-0xFFFF.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x10000;

        private const uint MEMORY_RAM_START = 0xC000;
        /// <summary>
        /// RAM occupies 0xC000-0xC3FF before mirroring.
        /// </summary>
        private const uint MEMORY_RAM_AMOUNT = 0x0400;     // 1KB-RAM

        private const uint ROM_CARTRIDGE_START = 0x0000;
        /// <summary>
        /// Cartridge region 0x0000-0xBFFF (48KB); its start is also where disassembly begins.
        /// </summary>
        private const uint ROM_CARTRIDGE_AMOUNT = 0xC000;

        public TMS9918A tms9918A;
        public SN76489 sn76489;

        /// <summary>
        /// Fifteen copies spaced 0x400 apart, so together with the base block the 1KB RAM repeats
        /// across all of 0xC000-0xFFFF.
        /// </summary>
        private uint[] MEMORY_RAM_MIRRORS = { 0xC400, 0xC800, 0xCC00, 0xD000, 0xD400, 0xD800, 0xDC00, 0xE000, 0xE400, 0xE800, 0xEC00, 0xF000, 0xF400, 0xF800, 0xFC00 };

        /// <summary>
        /// Port_Read and Port_Write mask the port to its low 8 bits before matching these values.
        /// </summary>
        private const byte PORT_AUDIO_0 = 0x7E;
        private const byte PORT_AUDIO_1 = 0x7F;
        /// <summary>
        /// The video ports come in two pairs that reach the same chip; subtracting the pair's first
        /// port gives chip port 0 or 1.
        /// </summary>
        private const byte PORT_VIDEO_0_ = 0x98;
        private const byte PORT_VIDEO_1_ = 0x99;
        private const byte PORT_VIDEO_0 = 0xBE;
        private const byte PORT_VIDEO_1 = 0xBF;
        /// <summary>
        /// Each joystick byte is served at two port numbers, and both return the same value.
        /// </summary>
        private const byte PORT_JOY_A_0 = 0xC0;
        private const byte PORT_JOY_A_1 = 0xDC;
        private const byte PORT_JOY_B_0 = 0xC1;
        private const byte PORT_JOY_B_1 = 0xDD;

        // Options
        public Option resetBtn;
        public Option pauseBtn;

        /// <summary>
        /// Saved in snapshots and shown in the Misc data block; in this class only SetSnapshot
        /// assigns it.
        /// </summary>
        private bool controllersJoystickMode = true;

        public Sega_SG1000(XmlElement programElem) :
            base(programElem)
        {
            // 1000 / 60 ms, matching CPU_CYCLES_PER_FRAME.
            this.FRAME_TIME_MS = 16.666666666666668d;

            // The order these options are returned by GetOptions fixes their indexes: reset is 1
            // and pause is 2.
            this.resetBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button");
            this.pauseBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Pause", "Pause button");
        }

        public override bool Initialize(byte[] programROM)
        {
            // Stops before any memory or chip is built if the base device rejects the program.
            if (!base.Initialize(programROM)) return false;

            // Create memory
            this.memory = new Memory(this, MEMORY_AMOUNT, true);
            // Memory is filled first, the whole space is then marked read-only, and the steps
            // below open writable ranges and mirrors for the selected layout.
            this.memory.Randomize();
            this.memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);
            this.memory.SetReadWrite(MEMORY_RAM_START, MEMORY_RAM_AMOUNT);
            // Jumbo adds 8KB writable at 0x2000-0x3FFF on top of the mirrored 1KB RAM; DahJee
            // opens 16KB at 0xC000-0xFFFF with its own mirror; otherwise the standard mirrored RAM
            // is used, plus 8KB at 0x8000-0x9FFF when SRAM is present.
            if (DOM.HasChild(programElem, "Jumbo"))
            {
                this.memory.SetReadWrite(0x2000, 0x2000);
                this.memory.SetMirror(MEMORY_RAM_START, MEMORY_RAM_AMOUNT, MEMORY_RAM_MIRRORS);
            }
            else if (DOM.HasChild(programElem, "DahJee"))
            {
                this.memory.SetReadWrite(0xC000, 0x4000);
                this.memory.SetMirror(0xE000, 0x2000, 0x2000);
            }
            else
            {
                this.memory.SetMirror(MEMORY_RAM_START, MEMORY_RAM_AMOUNT, MEMORY_RAM_MIRRORS);
                if (DOM.HasChild(programElem, "SRAM"))
                {
                    this.memory.SetReadWrite(0x8000, 0x2000);
                }
            }
            // A null ROM is passed when the snapshot comparison instance is built, leaving memory
            // as initialized.
            if (programROM != null)
            {
                // The image is copied from address 0 with no length check against the cartridge
                // region.
                this.memory.WriteArray(MEMORY_START, programROM);
            }

            // Create CPU
            this.cpu = new ZilogZ80(this, 1);

            // Create GFX
            this.tms9918A = new TMS9918A(this, false);

            // Create SND
            this.sn76489 = new SN76489(this, CPU_CLOCK, 0, 1, 14);

            // Controller settings, including swapped buttons, come from the program's Controller
            // element.
            this.controller = new Controller(DOM.GetChild(programElem, "Controller"));

            // Per-program CPU adjustments are turned on only by the presence of these child
            // elements.
            if (DOM.HasChild(programElem, "SBC16OverflowFix")) ((ZilogZ80)this.cpu).sbc16OverflowFix = true;
            if (DOM.HasChild(programElem, "RandomFix")) ((ZilogZ80)this.cpu).randomFix = true;
            if (DOM.HasChild(programElem, "ResetI")) ((ZilogZ80)this.cpu).registerI = 0x00;

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            if (this.cpu == null) return 0;
            // For example, 3584160 cycles spent gives 3584160 / 3584.16 = 1000 ms.
            return this.cpu.totalCyclesSpent / (CPU_CLOCK / 1000.0d);
        }

        public override string GetRuntimeStatus()
        {
            // Returns an empty string before Initialize has created the CPU.
            if (this.cpu == null) return "";
            return this.cpu.totalCyclesSpent.ToString();
        }

        public override List<Control> GetControls(int index)
        {
            return base.GetControls(index);
        }

        public override void KeyPressed(int index)
        {
            // The index is used directly as a position in keyStatus.
            keyboard.keyStatus[index] = (byte)Keyboard.KEY_PRESSED;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = (byte)Keyboard.KEY_RELEASED;
        }

        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(this.resetBtn);
            options.Add(this.pauseBtn);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf returns -1 for an unknown option, which becomes 0, falls to the default case
            // and is ignored.
            OptionPressed(this.GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1: this.resetBtn.Pressed = true; break;
                case 2: this.pauseBtn.Pressed = true; break;
                default: break;
            }
        }

        public override void OptionReleased(Option option)
        {
            // Same mapping as OptionPressed: an unknown option becomes 0 and is ignored.
            OptionReleased(this.GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            switch (index)
            {
                case 1: this.resetBtn.Pressed = false; break;
                case 2: this.pauseBtn.Pressed = false; break;
                default: break;
            }
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // Disassembles the cartridge range up to the RAM start, then adds section headers and
            // port notes.
            this.cpu.Disassemble(programCode, ROM_CARTRIDGE_START, MEMORY_RAM_START);

            Disassemble(programCode);

            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            // When a header is inserted at i, the current line shifts to i+1; the i++ in Insert
            // moves back onto it, so the loop's own increment still goes to the next original
            // line.
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pl = programCode[i];

                // Locations are hex text after a "$" prefix; 0x0000 and 0xC000 mark the starts of
                // the ROM and RAM sections.
                int loc = Text.HexToDec(pl.location, "$");
                if (loc == 0xC000)
                {
                    ProgramLine p = new ProgramLine();
                    p.Location = "#####";
                    p.Instruction = "RAM START";
                    p.Comment = "";
                    p.Time = "";
                    programCode.Insert(i++, p);
                }
                if (loc == 0x0000)
                {
                    ProgramLine p = new ProgramLine();
                    p.Location = "#####";
                    p.Instruction = "CARTRIDGE ROM START";
                    p.Comment = "";
                    p.Time = "";
                    programCode.Insert(i++, p);
                }

                // The port number is read from the hex after "($" in the instruction text; IN
                // marks the audio ports as write-only, and OUT below marks the joystick ports as
                // read-only.
                if (pl.Instruction.StartsWith("IN"))
                {
                    uint port = (uint)Text.FindHex(pl.Instruction, "($");
                    switch (port)
                    {
                        case PORT_AUDIO_0: pl.Comment += "; PORT_AUDIO_0 (WO!!!)"; break;
                        case PORT_AUDIO_1: pl.Comment += "; PORT_AUDIO_1 (WO!!!)"; break;
                        case PORT_VIDEO_0: case PORT_VIDEO_0_: pl.Comment += "; PORT_VIDEO_0"; break;
                        case PORT_VIDEO_1: case PORT_VIDEO_1_: pl.Comment += "; PORT_VIDEO_1"; break;
                        case PORT_JOY_A_0: pl.Comment += "; PORT_JOY_A_0"; break;
                        case PORT_JOY_A_1: pl.Comment += "; PORT_JOY_A_1"; break;
                        case PORT_JOY_B_0: pl.Comment += "; PORT_JOY_B_0"; break;
                        case PORT_JOY_B_1: pl.Comment += "; PORT_JOY_B_1"; break;
                    }
                }
                if (pl.Instruction.StartsWith("OUT"))
                {
                    uint port = (uint)Text.FindHex(pl.Instruction, "($");
                    switch (port)
                    {
                        case PORT_AUDIO_0: pl.Comment += "; PORT_AUDIO_0"; break;
                        case PORT_AUDIO_1: pl.Comment += "; PORT_AUDIO_1"; break;
                        case PORT_VIDEO_0: case PORT_VIDEO_0_: pl.Comment += "; PORT_VIDEO_0"; break;
                        case PORT_VIDEO_1: case PORT_VIDEO_1_: pl.Comment += "; PORT_VIDEO_1"; break;
                        case PORT_JOY_A_0: pl.Comment += "; PORT_JOY_A_0  (RO!!!)"; break;
                        case PORT_JOY_A_1: pl.Comment += "; PORT_JOY_A_1  (RO!!!)"; break;
                        case PORT_JOY_B_0: pl.Comment += "; PORT_JOY_B_0  (RO!!!)"; break;
                        case PORT_JOY_B_1: pl.Comment += "; PORT_JOY_B_1  (RO!!!)"; break;
                    }
                }
            }
        }

        public override bool IsProgramCodeDirty()
        {
            bool update = false;
            // The listing is reported dirty whenever the CPU is outside the code that was
            // disassembled in advance.
            if (!this.cpu.Program_InsidePreassembledCode())
            {
                update = true;
            }
            return update;
        }

        public override string GetDebugTitle()
        {
            // Integer division rounds down: a 32768-byte ROM shows "32KB", and anything under 1024
            // bytes shows "0KB".
            return "Cartridge:" + ((this.programROM.Length / 1024)).ToString() + "KB";
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - ZilogZ80";
                case 1: return "TMS9918A";
                case 2: return "Sprites";
                case 3: return "Misc";
            }
            return "";
        }

        /// <summary>
        /// A second instance created on demand to hold snapshot state, so each component can mark
        /// values that differ from live state.
        /// </summary>
        private Sega_SG1000 checkState = null;

        public override string GetDataBlockInfo(int index)
        {
            switch (index)
            {
                case 0: return "";
                case 1: return "";
                case 2: return "";
            }
            return "";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                // Created once and reused; each call loads the given snapshot into it, and a null
                // snapshot discards it so nothing is compared.
                if (checkState == null)
                {
                    checkState = new Sega_SG1000(this.programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                checkState = null;
            }

            switch (index)
            {
                case 0:
                    return this.cpu.GetStatus(dataBlock, (checkState != null) ? checkState.cpu : null);
                case 1:
                    return this.tms9918A.GetStatus(dataBlock, (checkState != null) ? checkState.tms9918A : null);
                case 2:
                    return this.tms9918A.GetSpriteStatus(dataBlock, (checkState != null) ? checkState.tms9918A : null);
                case 3:
                    // i starts at -1 so that ++i writes slot 0; dataBlock must already contain
                    // that entry.
                    int i = -1;

                    dataBlock[++i].Data = "Controller Mode";
                    dataBlock[i].Value = (this.controllersJoystickMode) ? "Joystick" : "Keyboard";
                    // Status is true only when a snapshot is loaded and its controller mode
                    // differs from the live one.
                    dataBlock[i].Status = (checkState != null && this.controllersJoystickMode != checkState.controllersJoystickMode);

                    return true;
            }
            return false;
        }

        public override string GetStatus()
        {
            // Returns null until a sound device exists; the text is laid out as TEXT: and BAR:
            // rows with one tab-separated column per channel.
            if (this.sound == null) return null;

            string ret = "";
            ret += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            ret += "TEXT:";
            for (int i = 0; i < this.sound.channel.Count; i++)
            {
                ret += this.sound.channel[i].GetEventCount() + "\t";
            }
            ret += "\nBAR:";
            for (int i = 0; i < this.sound.channel.Count; i++)
            {
                // Invariant culture keeps the decimal separator as a dot regardless of system
                // locale.
                ret += Math.Abs(this.sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
            }
            ret += "\nTEXT:";
            // Times are shown relative to the earliest channel, as 3-digit integers: 1205.7 and
            // 1200.2 give "005" and "000". At least one channel is needed.
            double first = this.sound.channel[0].playedTime;
            for (int i = 1; i < this.sound.channel.Count; i++)
            {
                if (this.sound.channel[i].playedTime < first) first = this.sound.channel[i].playedTime;
            }
            for (int i = 0; i < this.sound.channel.Count; i++)
            {
                ret += ((int)(this.sound.channel[i].playedTime - first)).ToString("D3") + "\t";
            }
            return ret;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool ret = false;

            // The header order here must match the reads at the start of SetSnapshot.
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(this.controllersJoystickMode);

            // && stops at the first component that fails, so later components are not written and
            // the result is false; Close still runs.
            if (this.cpu.GetSnapshot(snapshot) &&
                this.tms9918A.GetSnapshot(snapshot) &&
                this.sn76489.GetSnapshot(snapshot) &&
                this.memory.GetSnapshot(snapshot) &&
                this.display.GetSnapshot(snapshot) &&
                this.sound.GetSnapshot(snapshot)
            )
            {
                ret = true;
            }

            snapshot.Close();
            return ret;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool ret = false;

            // The two bytes skipped are the device ID and release; they are compared in
            // CheckSnapshot, not here.
            snapshot.ReadByte();
            snapshot.ReadByte();
            this.controllersJoystickMode = snapshot.ReadBoolean();
            // Components must be read in exactly the order GetSnapshot wrote them.
            if (this.cpu.SetSnapshot(snapshot) &&
                this.tms9918A.SetSnapshot(snapshot) &&
                this.sn76489.SetSnapshot(snapshot) &&
                this.memory.SetSnapshot(snapshot) &&
                this.display.SetSnapshot(snapshot) &&
                this.sound.SetSnapshot(snapshot)
            )
            {
                ret = true;
            }

            snapshot.Close();
            return ret;
        }

        public override byte Port_Read(uint index)
        {
            index &= 0xFF;
            switch (index)
            {
                case PORT_VIDEO_0_:
                case PORT_VIDEO_1_:
                    // Subtracting the pair's base gives 0 for the first port and 1 for the second.
                    return this.tms9918A.Port_Reading((int)(index - PORT_VIDEO_0_));

                case PORT_VIDEO_0:
                case PORT_VIDEO_1:
                    return this.tms9918A.Port_Reading((int)(index - PORT_VIDEO_0));

                case PORT_JOY_A_0:
                case PORT_JOY_A_1:
                    // The bits are active low, so a pressed input reads as 0. This byte holds
                    // player 0's directions and two buttons, with the buttons exchanged when
                    // swappedButtons is set, followed by player 1's up and down.
                    return BitLogic.GetByte(
                        !this.controller.player[0].up,
                        !this.controller.player[0].down,
                        !this.controller.player[0].left,
                        !this.controller.player[0].right,
                        (this.controller.swappedButtons) ? !this.controller.player[0].button2 : !this.controller.player[0].button1,
                        (this.controller.swappedButtons) ? !this.controller.player[0].button1 : !this.controller.player[0].button2,
                        !this.controller.player[1].up, !this.controller.player[1].down
                    );

                case PORT_JOY_B_0:
                case PORT_JOY_B_1:
                    // Player 1's remaining inputs and the reset button, also active low, followed
                    // by three bits that are always set.
                    return BitLogic.GetByte(
                        !this.controller.player[1].left, !this.controller.player[1].right,
                        (this.controller.swappedButtons) ? !this.controller.player[1].button2 : !this.controller.player[1].button1,
                        (this.controller.swappedButtons) ? !this.controller.player[1].button1 : !this.controller.player[1].button2,
                        !this.resetBtn.Pressed,
                        true,
                        true,
                        true
                    );

                default:
                    // Unmapped ports read as 0xFF.
                    return 0xFF;
            }
        }

        public override void Port_Write(uint index, byte val)
        {
            index &= 0xFF;
            switch (index)
            {
                case PORT_AUDIO_0:
                case PORT_AUDIO_1:
                    // Both audio ports feed the same write path of the sound chip.
                    this.sn76489.Write(val);
                    break;

                case PORT_VIDEO_0_:
                case PORT_VIDEO_1_:
                    this.tms9918A.Port_Writing((int)(index - PORT_VIDEO_0_), val);
                    break;

                case PORT_VIDEO_0:
                case PORT_VIDEO_1:
                    this.tms9918A.Port_Writing((int)(index - PORT_VIDEO_0), val);
                    break;
            }
        }

        #region Update and Run methods

        public override void Update()
        {
            // While pause is held, each Update requests CPU state 8 and sets the button's status
            // to DOWN.
            if (this.pauseBtn.Pressed)
            {
                this.cpu.ChangeState(8u);
                this.pauseBtn.status = Option.Status.DOWN;
            }
        }

        public override bool Run()
        {
            if (!base.Run()) return false;

            // The last instruction can run past the budget; cpuCycles then ends below zero, and
            // the overshoot is not carried into the next frame.
            int cpuCycles = CPU_CYCLES_PER_FRAME;


            while (cpuCycles > 0)
            {
                // A CPU failure ends the frame at once, and the chips do not run for that
                // instruction.
                if (!this.cpu.Run()) return false;

                cpuCycles -= this.cpu.cyclesSpent;
                // The video chip advances three ticks per CPU cycle; the sound chip gets the raw
                // CPU cycle count.
                this.tms9918A.Run(this.cpu.cyclesSpent * 3);
                this.sn76489.Run(this.cpu.cyclesSpent);
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) return false;

            int cpuCycles = CPU_CYCLES_PER_FRAME;

            while (cpuCycles > 0)
            {
                if (!this.cpu.Run()) return false;

                cpuCycles -= this.cpu.cyclesSpent;
                this.tms9918A.Run(this.cpu.cyclesSpent * 3);
                this.sn76489.Run(this.cpu.cyclesSpent);


                // Detect and stop
                if (this.cpu.state == 32u && this.cpu.pendingState == 0u)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else if (this.cpu.state != 32u && this.cpu.pendingState == 32u)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
            }

            return true;
        }

        public override bool Terminate()
        {
            // Only the base device's result decides the outcome; there is nothing here to release.
            if (!base.Terminate()) return false;

            return true;
        }

        #endregion
    }
}
