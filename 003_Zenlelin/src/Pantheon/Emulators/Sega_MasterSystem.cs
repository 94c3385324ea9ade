using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Sega Master System: a Z80 with the SMS_VDP and the SN76489, the cartridge behind the Sega
    /// mapper (or the Codemasters one), 8KB of RAM mirrored at 0xE000, the two controller ports
    /// with the pause (NMI) and reset buttons, the Sports Pad trackball and the Light Phaser. The
    /// cartridge starts at once; no BIOS is run.
    /// </summary>
    public class Sega_MasterSystem : Device
    {
        const byte DEVICE_ID = 11;
        const byte RELEASE = 1;

        const int CPU_CLOCK_NTSC = 3579545;
        const int CPU_CLOCK_PAL = 3546893;
        const int GFX_CYCLES_PER_CPU_CYCLE = 3;

        const uint MEMORY_START = 0x0000;
        const uint MEMORY_AMOUNT = 0x10000;
        const uint ROM_PAGE0_START = 0x0000;    //0x0000 to 0x3FFF, the first 1KB always from bank 0
        const uint ROM_FIXED_AMOUNT = 0x0400;
        const uint ROM_PAGE1_START = 0x4000;    //0x4000 to 0x7FFF
        const uint ROM_PAGE2_START = 0x8000;    //0x8000 to 0xBFFF, or cartridge RAM
        const uint RAM_START = 0xC000;          //0xC000 to 0xDFFF
        const uint RAM_AMOUNT = 0x2000;         //mirrored at 0xE000 to 0xFFFF
        const uint MAPPER_CONTROL = 0xFFFC;     //0xFFFD-0xFFFF select the banks of pages 0-2
        const uint CART_BANK_AMOUNT = 0x4000;

        // Ports are decoded by bits 7, 6 and 0 only
        const byte PORT_MEMORY_CONTROL = 0x00;  //0x3E
        const byte PORT_IO_CONTROL = 0x01;      //0x3F
        const byte PORT_V_COUNTER = 0x40;       //0x7E, written: sound
        const byte PORT_H_COUNTER = 0x41;       //0x7F, written: sound
        const byte PORT_VIDEO_0 = 0x80;         //0xBE data
        const byte PORT_VIDEO_1 = 0x81;         //0xBF control
        const byte IO_PORT_A = 0xC0;            //0xDC
        const byte IO_PORT_B = 0xC1;            //0xDD

        SMS_VDP vdp = null;
        SN76489 sn76489 = null;
        /// <summary>
        /// Sports Pad nibble counters of ports A and B: each change of the port's TH output moves
        /// to the next nibble (X high, X low, Y high, Y low). The VDP sets them back to 0 every
        /// frame.
        /// </summary>
        public int trackball1Counter = 0;
        public int trackball2Counter = 0;

        Option pauseBtn;
        Option resetBtn;

        bool domestic = false;
        byte cartBanks = 0;
        byte[] bank = { 0, 1, 2 };
        /// <summary>
        /// The bank each page holds now; 0xFF when none (or cartridge RAM) is there.
        /// </summary>
        byte[] mappedBank = { 0xFF, 0xFF, 0xFF };
        byte mapperControl = 0;
        bool codemastersMapper = false;
        bool cartRAMEnabled = false;
        byte cartRAM_Bank = 0;
        byte[] cartRAM = new byte[2 * CART_BANK_AMOUNT];
        bool ioChipEnabled = true;
        byte ioControl = 0xFF;
        Sega_MasterSystem checkState = null;
        byte[] prevBank = new byte[3];
        bool prevCartRAMEnabled;

        public Sega_MasterSystem(XmlElement programElem) : base(programElem)
        {
            this.FRAME_TIME_MS = 1000.0 / 60.0;

            this.pauseBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Pause", "Pause button");
            this.resetBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button");
        }

        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            // The RAM and its mirror are both writable and kept equal in Memory_Writing, which
            // also sees the mapper register writes at 0xFFFC-0xFFFF.
            this.memory = new Memory(this, MEMORY_AMOUNT, true);
            this.memory.SetReadOnly(MEMORY_START, RAM_START);
            domestic = DOM.HasChild(programElem, "Domestic"); //Japan

            if (programROM != null)
            {
                // A 512-byte header before whole 8KB blocks is dropped, and the image is padded to
                // whole 16KB banks.
                int offset = programROM.Length % (8 * 1024) == 512 ? 512 : 0;
                cartBanks = (byte)Math.Max(1, (programROM.Length - offset + CART_BANK_AMOUNT - 1) / CART_BANK_AMOUNT);
                byte[] rom = new byte[cartBanks * CART_BANK_AMOUNT];
                Array.Copy(programROM, offset, rom, 0, programROM.Length - offset);
                this.programROM = rom;

                if (DOM.HasChild(programElem, "Memory_Banking") && DOM.HasAttribute(DOM.GetChild(programElem, "Memory_Banking"), "codemasters"))
                {
                    // The bank registers sit at 0x0000, 0x4000 and 0x8000; those cells stay
                    // writable so Memory_Writing can read the value written.
                    codemastersMapper = true;
                    memory.SetReadWrite(ROM_PAGE0_START, 1);
                    memory.SetReadWrite(ROM_PAGE1_START, 1);
                    memory.SetReadWrite(ROM_PAGE2_START, 1);
                }
                Map_Cartridge();
            }

            this.cpu = new ZilogZ80(this, 1);
            if (DOM.HasChild(programElem, "SBC16OverflowFix")) ((ZilogZ80)cpu).sbc16OverflowFix = true;
            if (DOM.HasChild(programElem, "RandomFix")) ((ZilogZ80)cpu).randomFix = true;
            // Without the BIOS the stack pointer would start at 0xFFFF, over the mapper registers.
            ((ZilogZ80)cpu).stackPointer = 0xDFF0;

            this.vdp = new SMS_VDP(this);
            this.sn76489 = new SN76489(this, vdp.pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, 0, 3, 0x000F);
            this.controller = new Controller(DOM.GetChild(programElem, "Controller"));
            if (controller.type == Controller.Type.TRACKBALL && controller.speed == 0)
                controller.speed = 4;
            if (vdp.pal) this.FRAME_TIME_MS = 1000.0 / 50.0;

            return true;
        }

        /// <summary>
        /// Copies the selected banks into pages 0-2; a page is copied again only when its bank
        /// changes. Bit 3 of the control register puts cartridge RAM (bank by bit 2) over page 2,
        /// and the RAM window is saved back before page 2 changes.
        /// </summary>
        private void Map_Cartridge()
        {
            if (programROM == null) return;
            int shift = codemastersMapper ? 0 : (mapperControl & 3) * 8;
            bool ramInPage2 = !codemastersMapper && (mapperControl & 0x08) != 0;
            byte ramBank = (byte)((mapperControl >> 2) & 1);
            if (cartRAMEnabled && (!ramInPage2 || ramBank != cartRAM_Bank))
                memory.WriteToArray(ROM_PAGE2_START, cartRAM, cartRAM_Bank * CART_BANK_AMOUNT, CART_BANK_AMOUNT);

            for (int page = 0; page < (ramInPage2 ? 2 : 3); page++)
            {
                byte selected = (byte)((bank[page] + shift) % cartBanks);
                if (mappedBank[page] != selected)
                {
                    memory.WriteArray((uint)page * CART_BANK_AMOUNT, programROM, selected * CART_BANK_AMOUNT, CART_BANK_AMOUNT);
                    if (page == 0 && !codemastersMapper)
                        memory.WriteArray(ROM_PAGE0_START, programROM, 0, ROM_FIXED_AMOUNT);
                    mappedBank[page] = selected;
                }
            }

            if (ramInPage2 && (!cartRAMEnabled || ramBank != cartRAM_Bank))
            {
                memory.WriteArray(ROM_PAGE2_START, cartRAM, ramBank * CART_BANK_AMOUNT, CART_BANK_AMOUNT);
                memory.SetReadWrite(ROM_PAGE2_START, CART_BANK_AMOUNT);
                mappedBank[2] = 0xFF;
            }
            else if (!ramInPage2 && cartRAMEnabled)
                memory.SetReadOnly(ROM_PAGE2_START, CART_BANK_AMOUNT);
            cartRAMEnabled = ramInPage2;
            cartRAM_Bank = ramBank;
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null) return 0.0;
            return cpu.totalCyclesSpent / ((vdp.pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC) / 1000.0);
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(pauseBtn);
            options.Add(resetBtn);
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
                case 1: pauseBtn.Pressed = true; break;
                case 2: resetBtn.Pressed = true; break;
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
                case 1: pauseBtn.Pressed = false; break;
                case 2: resetBtn.Pressed = false; break;
            }
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                if (Text.HexToDec(line.location, "$") == RAM_START)
                {
                    ProgramLine ram = new ProgramLine();
                    ram.Location = "#####";
                    ram.Instruction = "RAM START";
                    ram.Comment = "";
                    ram.Time = "";
                    programCode.Insert(i++, ram);
                }
                bool read = line.Instruction.StartsWith("IN ");
                if ((read || line.Instruction.StartsWith("OUT ")) && Text.FindHex(line.Instruction, "($") >= 0)
                {
                    switch (Text.FindHex(line.Instruction, "($") & (PORT_IO_CONTROL | IO_PORT_A))
                    {
                        case PORT_MEMORY_CONTROL: line.Comment += "; PORT_MEMORY_CONTROL"; break;
                        case PORT_IO_CONTROL: line.Comment += "; PORT_IO_CONTROL"; break;
                        case PORT_V_COUNTER: line.Comment += read ? "; PORT_V_COUNTER" : "; PORT_AUDIO"; break;
                        case PORT_H_COUNTER: line.Comment += read ? "; PORT_H_COUNTER" : "; PORT_AUDIO"; break;
                        case PORT_VIDEO_0: line.Comment += "; PORT_VIDEO_0"; break;
                        case PORT_VIDEO_1: line.Comment += "; PORT_VIDEO_1"; break;
                        case IO_PORT_A: line.Comment += "; IO_PORT_A"; break;
                        case IO_PORT_B: line.Comment += "; IO_PORT_B"; break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the banks with those of the last call and keeps the current ones.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = !cpu.Program_InsidePreassembledCode() || prevCartRAMEnabled != cartRAMEnabled;
            for (int i = 0; i < 3; i++)
            {
                dirty |= prevBank[i] != bank[i];
                prevBank[i] = bank[i];
            }
            prevCartRAMEnabled = cartRAMEnabled;
            return dirty;
        }

        public override string GetDebugTitle()
        {
            if (programROM != null) return "Cartridge:" + (programROM.Length / 1024).ToString() + "KB" + (domestic ? " - Japanese" : "");
            return "Master System";
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - ZilogZ80";
                case 1: return "SMS VDP";
                case 2: return "Sprites";
                case 3: return "System";
            }
            return "";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                // A second machine without a ROM decodes the snapshot, so changed values can be
                // marked.
                if (checkState == null)
                {
                    checkState = new Sega_MasterSystem(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else checkState = null;

            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1: return vdp.GetStatus(dataBlock, checkState?.vdp);
                case 2: return vdp.GetSpriteStatus(dataBlock, checkState?.vdp);
                case 3:
                    {
                        int num = -1;
                        dataBlock[++num].Data = "I/O chip"; dataBlock[num].Value = ioChipEnabled ? "On" : "Off"; dataBlock[num].Status = checkState != null && ioChipEnabled != checkState.ioChipEnabled;
                        dataBlock[++num].Data = "I/O control"; dataBlock[num].Value = "$" + ioControl.ToString("X2"); dataBlock[num].Status = checkState != null && ioControl != checkState.ioControl;
                        dataBlock[++num].Data = null; //SPACER
                        dataBlock[++num].Data = "Cart banks"; dataBlock[num].Value = cartBanks.ToString(); dataBlock[num].Status = checkState != null && cartBanks != checkState.cartBanks;
                        for (int i = 0; i < 3; i++)
                        {
                            dataBlock[++num].Data = "Page" + i + " bank"; dataBlock[num].Value = bank[i].ToString(); dataBlock[num].Status = checkState != null && bank[i] != checkState.bank[i];
                        }
                        dataBlock[++num].Data = "Page2 RAM"; dataBlock[num].Value = cartRAMEnabled ? cartRAM_Bank.ToString() : "Off"; dataBlock[num].Status = checkState != null && (cartRAMEnabled != checkState.cartRAMEnabled || cartRAM_Bank != checkState.cartRAM_Bank);
                        return true;
                    }
            }
            return false;
        }

        public override string GetStatus()
        {
            if (sound == null) return null;

            string txt = "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\nTEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
                txt += sound.channel[i].GetEventCount().ToString() + "\t";
            txt += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
                txt += Math.Abs(sound.channel[i].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            return txt;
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
            snapshot.Write(bank);
            snapshot.Write(mappedBank);
            snapshot.Write(mapperControl);
            snapshot.Write(cartRAMEnabled);
            snapshot.Write(cartRAM_Bank);
            snapshot.Write(cartRAM);
            snapshot.Write(ioChipEnabled);
            snapshot.Write(ioControl);
            if (cpu.GetSnapshot(snapshot) && vdp.GetSnapshot(snapshot) && sn76489.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                success = true;
            snapshot.Close();
            return success;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // CheckSnapshot has validated the ID and release.
            snapshot.ReadByte();
            snapshot.ReadByte();
            snapshot.ReadBytes(bank);
            snapshot.ReadBytes(mappedBank);
            mapperControl = snapshot.ReadByte();
            cartRAMEnabled = snapshot.ReadBoolean();
            cartRAM_Bank = snapshot.ReadByte();
            snapshot.ReadBytes(cartRAM);
            ioChipEnabled = snapshot.ReadBoolean();
            ioControl = snapshot.ReadByte();
            if (cpu.SetSnapshot(snapshot) && vdp.SetSnapshot(snapshot) && sn76489.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                success = true;
            snapshot.Close();
            return success;
        }

        /// <summary>
        /// Keeps RAM and its mirror equal and takes the bank register writes of both mappers.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            byte value = memory.ReadByte(location);
            if (location >= RAM_START)
            {
                memory.WriteByte(location ^ RAM_AMOUNT, value);
                if (location >= MAPPER_CONTROL && !codemastersMapper)
                {
                    if (location == MAPPER_CONTROL) mapperControl = value;
                    else bank[location - MAPPER_CONTROL - 1] = value;
                    Map_Cartridge();
                }
            }
            else if (codemastersMapper && (location == ROM_PAGE0_START || location == ROM_PAGE1_START || location == ROM_PAGE2_START))
            {
                // The page is copied again even for the same bank, which also puts back the ROM
                // byte that the write changed.
                bank[location / CART_BANK_AMOUNT] = value;
                mappedBank[location / CART_BANK_AMOUNT] = 0xFF;
                Map_Cartridge();
            }
        }

        public override byte Port_Read(uint index)
        {
            switch (index & (PORT_IO_CONTROL | IO_PORT_A))
            {
                case PORT_V_COUNTER: return vdp.V_Counter();
                case PORT_H_COUNTER: return vdp.H_Counter();
                case PORT_VIDEO_0: return vdp.Port_Reading(0);
                case PORT_VIDEO_1: return vdp.Port_Reading(1);
                case IO_PORT_A: return ioChipEnabled ? ReadPortA() : (byte)0xFF;
                case IO_PORT_B: return ioChipEnabled ? ReadPortB() : (byte)0xFF;
            }
            return 0xFF;
        }

        /// <summary>
        /// Player 1 and the up/down of player 2, active low: up, down, left, right, button 1,
        /// button 2. A Sports Pad gives the current nibble in the low four bits instead.
        /// </summary>
        private byte ReadPortA()
        {
            Controller.Commands p1 = controller.player[0], p2 = controller.player[1];
            bool b1 = controller.swappedButtons ? p1.button2 : p1.button1, b2 = controller.swappedButtons ? p1.button1 : p1.button2;
            if (controller.type == Controller.Type.LIGHTGUN)
                return BitLogic.GetByte(true, true, true, true, !controller.cursor.button, true, !p2.up, !p2.down);
            if (controller.type == Controller.Type.TRACKBALL)
                return (byte)(TrackballNibble(p1, trackball1Counter) | (b1 ? 0 : 0x10) | (b2 ? 0 : 0x20) | (p2.up ? 0 : 0x40) | (p2.down ? 0 : 0x80));
            return BitLogic.GetByte(!p1.up, !p1.down, !p1.left, !p1.right, !b1, !b2, !p2.up, !p2.down);
        }

        /// <summary>
        /// The rest of player 2, the reset button, and the TH lines of both ports. A TH line set
        /// as output reads back its level (the Japanese machine reads it inverted); as input on
        /// port A it is low while the Light Phaser sees the beam.
        /// </summary>
        private byte ReadPortB()
        {
            Controller.Commands p2 = controller.player[1];
            bool b1 = controller.swappedButtons ? p2.button2 : p2.button1, b2 = controller.swappedButtons ? p2.button1 : p2.button2;
            bool thA = (ioControl & 0x02) == 0 ? ((ioControl & 0x20) != 0) != domestic : !LightPhaserSeesBeam();
            bool thB = (ioControl & 0x08) == 0 ? ((ioControl & 0x80) != 0) != domestic : true;
            if (controller.type == Controller.Type.TRACKBALL)
                return (byte)(TrackballNibble(p2, trackball2Counter) | (resetBtn.Pressed ? 0 : 0x10) | 0x20 | (thA ? 0x40 : 0) | (thB ? 0x80 : 0));
            return BitLogic.GetByte(!p2.left, !p2.right, !b1, !b2, !resetBtn.Pressed, true, thA, thB);
        }

        /// <summary>
        /// The Sports Pad's movement this frame as signed X and Y bytes, sent as four nibbles.
        /// </summary>
        private int TrackballNibble(Controller.Commands player, int counter)
        {
            int dx = (player.right ? controller.speed : 0) - (player.left ? controller.speed : 0);
            int dy = (player.down ? controller.speed : 0) - (player.up ? controller.speed : 0);
            int value = (counter & 2) == 0 ? dx : dy;
            return ((counter & 1) == 0 ? value >> 4 : value) & 0x0F;
        }

        /// <summary>
        /// True while the beam is within a few lines of the gun's cursor and the screen is bright
        /// there; the VDP then reports the cursor position on its H counter.
        /// </summary>
        private bool LightPhaserSeesBeam()
        {
            if (controller.type != Controller.Type.LIGHTGUN)
                return false;
            int line = (int)(controller.cursor.y_pos * display.height) + controller.verticalFix;
            if (Math.Abs(vdp.verticalPos - line) > 4 || !display.IsLight(controller.cursor.y_pos, controller.cursor.x_pos, controller.range))
                return false;
            vdp.lgHorizontalPos = (int)(controller.cursor.x_pos * display.width) + controller.horizontalFix;
            return true;
        }

        public override void Port_Write(uint index, byte val)
        {
            switch (index & (PORT_IO_CONTROL | IO_PORT_A))
            {
                case PORT_MEMORY_CONTROL:
                    // Bit 2 (active low) switches the I/O chip off; the slot bits select BIOS and
                    // cartridge, and without a BIOS the cartridge stays in.
                    ioChipEnabled = (val & 0x04) == 0;
                    break;
                case PORT_IO_CONTROL:
                    if (((ioControl ^ val) & 0x20) != 0) trackball1Counter++;
                    if (((ioControl ^ val) & 0x80) != 0) trackball2Counter++;
                    ioControl = val;
                    break;
                case PORT_V_COUNTER:
                case PORT_H_COUNTER:
                    sn76489.Write(val);
                    break;
                case PORT_VIDEO_0: vdp.Port_Writing(0, val); break;
                case PORT_VIDEO_1: vdp.Port_Writing(1, val); break;
            }
        }

        public override void Update()
        {
            // The pause button reaches the Z80 as an NMI, once per press.
            if (pauseBtn.Pressed)
            {
                cpu.ChangeState(CPU.IRQ_NONMASKABLE);
                pauseBtn.status = Option.Status.DOWN;
            }
        }

        /// <summary>
        /// Runs one frame of CPU cycles, stepping the VDP (3 of its cycles per CPU cycle) and the
        /// sound after each instruction.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            int i = vdp.pal ? CPU_CLOCK_PAL / 50 : CPU_CLOCK_NTSC / 60;
            while (i > 0)
            {
                if (!cpu.Run()) return false;
                i -= cpu.cyclesSpent;
                vdp.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                if (sn76489.generated)
                    sn76489.Run(cpu.cyclesSpent);
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
            {
                return false;
            }

            int i = vdp.pal ? CPU_CLOCK_PAL / 50 : CPU_CLOCK_NTSC / 60;
            while (i > 0)
            {
                if (!cpu.Run()) return false;
                i -= cpu.cyclesSpent;
                vdp.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                if (sn76489.generated)
                    sn76489.Run(cpu.cyclesSpent);

                // A break is checked at instruction boundaries, and when the CPU leaves a halt.
                if (cpu.state == CPU.RUN && cpu.pendingState != CPU.HALT)
                {
                    if (debugger.CheckBreak()) break;
                }
                else if (cpu.state != CPU.RUN && cpu.pendingState == CPU.RUN)
                {
                    if (debugger.CheckBreak()) break;
                }
            }
            return true;
        }
    }
}
