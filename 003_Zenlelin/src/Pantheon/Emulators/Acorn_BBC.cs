using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

// Time Clock - 2MHz
//
// Memory
// 0x0000-0x7FFF  RAM                  32K
// 0x8000-0xBFFF  Paged (sideways) ROM 16K, one of 16 selected at 0xFE30
// 0xC000-0xFBFF  MOS ROM
// 0xFC00-0xFEFF  I/O: 0xFE00 CRTC, 0xFE20 video ULA, 0xFE30 ROM select, 0xFE40 system VIA,
//                0xFE60 user VIA, 0xFE80 disk controller, 0xFEC0 A/D converter
// 0xFF00-0xFFFF  MOS ROM
//
// Video System
// MC6845 CRTC with the video ULA (modes 0-6) and teletext (mode 7), 50Hz
//
// Audio System
// SN76489 at 4MHz, written through the system VIA's port A and addressable latch

namespace Pantheon.Emulators
{
    /// <summary>
    /// The BBC Micro Model B with the Acorn 1770 disk interface. The system VIA carries the
    /// keyboard, the sound chip's data, the addressable latch (sound write, keyboard scan, screen
    /// wrap size), the vertical sync (CA1), the keyboard interrupt (CA2), the A/D converter's end
    /// of conversion (CB1) and the joystick buttons (PB4-PB5); both VIAs interrupt the CPU's IRQ
    /// and the disk controller its NMI. A diskette boots the way the machine does when SHIFT is
    /// held as it starts.
    /// </summary>
    public class Acorn_BBC : Device
    {
        private const byte DEVICE_ID = 0x06;
        private const byte RELEASE = 0x01;

        private const int CPU_CLOCK = 2000000;
        private const int SOUND_CLOCK = 4000000;
        /// <summary>
        /// 312 lines of 128 cycles: one 50Hz frame.
        /// </summary>
        public const int CPU_CYCLES_PER_FRAME = BBC_ULA.LINES_PER_FRAME * BBC_ULA.CYCLES_PER_LINE;

        private const uint MEMORY_START = 0x0000;
        private const uint MEMORY_AMOUNT = 0x10000;
        private const uint ROM_PAGED_START = 0x8000;
        private const uint ROM_PAGED_AMOUNT = 0x4000;
        private const uint ROM_SYSTEM_START = 0xC000;
        private const uint ROM_SYSTEM_AMOUNT = 0x4000;
        private const uint MAPPED_IO_START = 0xFC00;
        private const uint MAPPED_IO_AMOUNT = 0x300;

        public const uint REGISTERS_CRTC = 0xFE00;
        public const uint REGISTERS_ULA = 0xFE20;
        public const uint REGISTER_ROM_SELECT = 0xFE30;
        public const uint REGISTERS_SYSTEM_VIA = 0xFE40;
        public const uint REGISTERS_USER_VIA = 0xFE60;
        public const uint REGISTERS_FDC = 0xFE80;
        public const uint REGISTERS_ADC = 0xFEC0;

        private const int ROM_BASIC = 15;
        private const int ROM_DFS = 14;
        /// <summary>
        /// Frames SHIFT is held from power-on when a diskette is in, so the disk boots.
        /// </summary>
        private const int BOOT_SHIFT_FRAMES = 50;

        private static readonly uint[] VECTORS = { 0x0200, 0x0202, 0x0204, 0x0206, 0x0208, 0x020A, 0x020C };
        private static readonly string[] VECTOR_NAMES = { "USER", "BREAK", "IRQ1", "IRQ2", "CLI", "OSBYTE", "OSWORD" };

        public MC6845 crtc;
        public BBC_ULA ula;
        public PIA_6522 systemVia;
        public PIA_6522 userVia;
        public WD_1770 fdc;
        public BBC_ADC adc;
        public SN76489 sn76489;

        public class File
        {
            public byte[] data;
        }

        public File file = new File { data = new byte[0] };

        /// <summary>
        /// The addressable latch the system VIA's PB0-PB3 write: bit 0 sound write (active low),
        /// bit 3 keyboard auto-scan, bits 4-5 the screen wrap size, bits 6-7 the lock LEDs.
        /// </summary>
        public byte addressableLatch = 0xFF;
        private byte[][] pagedROM = new byte[16][];
        private byte[] emptyROM = new byte[ROM_PAGED_AMOUNT];
        private int romSelected;
        private int bootShiftFrames;

        private bool insidePreassembledCode;
        private uint vectorsSetCountPrev;
        private uint vectorsSetCountCurr;
        private Acorn_BBC checkState;

        /// <summary>
        /// The order gives the keyStatus indexes KeyPressed and KeyReleased use.
        /// </summary>
        public Keys[] KeyList =
        {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J, Keys.K, Keys.L, Keys.M,
            Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T, Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z,
            Keys.Escape, Keys.Tab, Keys.CapsLock, Keys.LeftControl, Keys.LeftShift, Keys.RightShift, Keys.Enter,
            Keys.Back, Keys.Delete, Keys.Space, Keys.OemMinus, Keys.OemPlus, Keys.OemTilde, Keys.OemOpenBrackets,
            Keys.OemCloseBrackets, Keys.OemSemicolon, Keys.OemQuotes, Keys.OemPipe, Keys.OemBackslash,
            Keys.OemComma, Keys.OemPeriod, Keys.OemQuestion, Keys.Left, Keys.Right, Keys.Up, Keys.Down
        };

        /// <summary>
        /// The keyboard matrix by row (key number bits 4-6) and column (bits 0-3). Row 0 holds
        /// SHIFT, CTRL and the start-up option links; the function keys are not mapped. @, [, _,
        /// ^, :, ] and COPY sit on the PC keys in their places.
        /// </summary>
        private Keys[,] keyMatrix = new Keys[,] {
            { Keys.LeftShift, Keys.LeftControl, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None },
            { Keys.Q, Keys.D3, Keys.D4, Keys.D5, Keys.None, Keys.D8, Keys.None, Keys.OemMinus, Keys.OemPlus, Keys.Left },
            { Keys.None, Keys.W, Keys.E, Keys.T, Keys.D7, Keys.I, Keys.D9, Keys.D0, Keys.OemTilde, Keys.Down },
            { Keys.D1, Keys.D2, Keys.D, Keys.R, Keys.D6, Keys.U, Keys.O, Keys.P, Keys.OemCloseBrackets, Keys.Up },
            { Keys.CapsLock, Keys.A, Keys.X, Keys.F, Keys.Y, Keys.J, Keys.K, Keys.OemOpenBrackets, Keys.OemQuotes, Keys.Enter },
            { Keys.None, Keys.S, Keys.C, Keys.G, Keys.H, Keys.N, Keys.L, Keys.OemSemicolon, Keys.OemPipe, Keys.Back },
            { Keys.Tab, Keys.Z, Keys.Space, Keys.V, Keys.B, Keys.M, Keys.OemComma, Keys.OemPeriod, Keys.OemQuestion, Keys.Delete },
            { Keys.Escape, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.OemBackslash, Keys.Right }
        };

        public Acorn_BBC(XmlElement programElem) : base(programElem)
        {
            FRAME_TIME_MS = 20.0;
        }

        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            memory = new Memory(this, MEMORY_AMOUNT, true);

            try
            {
                // Any missing resource throws, and Initialize fails.
                biosROM = ReadROM("Pantheon.Emulators.BIOS.Acorn_BBC.rom");
                memory.WriteArray(ROM_SYSTEM_START, biosROM);
                pagedROM[ROM_BASIC] = ReadROM("Pantheon.Emulators.BIOS.Acorn_BBCBASIC.rom");

                if (programROM != null && mediaType == MEDIA_DISKETTE)
                {
                    pagedROM[ROM_DFS] = ReadROM("Pantheon.Emulators.BIOS.Acorn_BBCDFS.rom");
                }
            }
            catch
            {
                return false;
            }
            memory.SetReadOnly(ROM_PAGED_START, ROM_PAGED_AMOUNT + ROM_SYSTEM_AMOUNT);
            memory.SetReadWrite(MAPPED_IO_START, MAPPED_IO_AMOUNT);

            if (programROM != null && mediaType == MEDIA_DISKETTE)
            {
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "decompress"))
                {
                    programROM = Downloader.UnGZip(programROM);
                    if (programROM == null)
                    {
                        return false;
                    }
                }
                file = new File { data = programROM };
                bootShiftFrames = BOOT_SHIFT_FRAMES;
            }

            cpu = new MOS6502(this);
            crtc = new MC6845(this, REGISTERS_CRTC);
            ula = new BBC_ULA(this, REGISTERS_ULA);
            systemVia = new PIA_6522(this, REGISTERS_SYSTEM_VIA);
            userVia = new PIA_6522(this, REGISTERS_USER_VIA);
            fdc = new WD_1770(this, REGISTERS_FDC);
            adc = new BBC_ADC(this, REGISTERS_ADC);
            sn76489 = new SN76489(this, SOUND_CLOCK, 0, 1, 14);

            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            return true;
        }

        /// <summary>
        /// Reads a ROM image resource into a 16K bank; an 8K image shows twice, as its chip does in
        /// a 16K socket.
        /// </summary>
        private static byte[] ReadROM(string name)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            byte[] rom = new byte[ROM_PAGED_AMOUNT];
            stream.ReadExactly(rom, 0, (int)stream.Length);
            for (long i = stream.Length; i < rom.Length; i++)
            {
                rom[i] = rom[i % stream.Length];
            }
            return rom;
        }

        /// <summary>
        /// Pages a sideways ROM in at 0x8000; an empty socket reads as zeros.
        /// </summary>
        private void SelectROM(int bank)
        {
            if (bank != romSelected)
            {
                memory.WriteArray(ROM_PAGED_START, pagedROM[bank] ?? emptyROM);
                romSelected = bank;
            }
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
            {
                return 0.0;
            }
            return (double)cpu.totalCyclesSpent / (CPU_CLOCK / 1000);
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
            {
                return "";
            }
            return cpu.totalCyclesSpent.ToString();
        }

        public override void KeyPressed(int index)
        {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        private bool IsKeyDown(int row, int column)
        {
            if (column >= 10)
            {
                return false;
            }
            if (row == 0 && column == 0)
            {
                return bootShiftFrames > 0 || keyboard.IsKeyDownOrPressed(Keys.LeftShift) || keyboard.IsKeyDownOrPressed(Keys.RightShift);
            }
            Keys key = keyMatrix[row, column];
            return key != Keys.None && keyboard.IsKeyDownOrPressed(key);
        }

        /// <summary>
        /// While the latch lets the keyboard scan itself, a key held in rows 1-7 raises CA2.
        /// </summary>
        private void UpdateKeyboardInterrupt()
        {
            bool anyKey = false;
            if (BitLogic.IsSet(0x08, addressableLatch))
            {
                for (int row = 1; row < 8 && !anyKey; row++)
                {
                    for (int column = 0; column < 10 && !anyKey; column++)
                    {
                        anyKey = IsKeyDown(row, column);
                    }
                }
            }
            systemVia.SetControlLine(PIA_6522.IRQ_CA2, anyKey);
        }

        /// <summary>
        /// The system VIA's inputs: PA7 is the key PA0-PA6 name (row in bits 4-6, column in
        /// bits 0-3) while the latch stops the auto-scan; PB4-PB5 are the joystick buttons
        /// (active low); the absent speech chip leaves PB6-PB7 high.
        /// </summary>
        private void SystemViaInputs()
        {
            byte keyNumber = systemVia.value_PortA;
            bool pressed = !BitLogic.IsSet(0x08, addressableLatch) && IsKeyDown((keyNumber >> 4) & 7, keyNumber & 0x0F);
            systemVia.value_PortA = (byte)BitLogic.SetBit(0x80, pressed, systemVia.value_PortA);

            byte buttons = 0xC0;
            if (!controller.player[0].button1) buttons |= 0x10;
            if (!controller.player[1].button1) buttons |= 0x20;
            systemVia.value_PortB = (byte)((systemVia.value_PortB & 0x0F) | buttons);
        }

        /// <summary>
        /// PB0-PB2 address a latch bit and PB3 gives its value. Sound write going low hands the
        /// slow data bus (port A) to the sound chip.
        /// </summary>
        private void UpdateLatch()
        {
            byte pins = systemVia.value_PortB;
            byte previous = addressableLatch;
            addressableLatch = (byte)BitLogic.SetBit((uint)(1 << (pins & 7)), BitLogic.IsSet(0x08, pins), addressableLatch);
            if (BitLogic.IsSet(0x01, previous) && !BitLogic.IsSet(0x01, addressableLatch))
            {
                sn76489.Write(systemVia.value_PortA);
            }
            if (((previous ^ addressableLatch) & 0x08) != 0)
            {
                UpdateKeyboardInterrupt();
            }
        }

        public override void Memory_Reading(uint location)
        {
            if (location < MAPPED_IO_START)
            {
                return;
            }

            if (location == REGISTERS_CRTC || location == REGISTERS_CRTC + 1)
            {
                crtc.Memory_Reading(location);
            }
            else if (location >= REGISTERS_SYSTEM_VIA && location < REGISTERS_SYSTEM_VIA + 0x20)
            {
                SystemViaInputs();
                systemVia.Memory_Reading(location);
            }
            else if (location >= REGISTERS_USER_VIA && location < REGISTERS_USER_VIA + 0x20)
            {
                userVia.Memory_Reading(location);
            }
            else if (location >= REGISTERS_FDC && location < REGISTERS_FDC + 8)
            {
                fdc.Memory_Reading(location);
            }
            else if (location >= REGISTERS_ADC && location < REGISTERS_ADC + 3)
            {
                adc.Memory_Reading(location);
            }
        }

        public override void Memory_Writing(uint location)
        {
            if (location >= VECTORS[0] && location <= VECTORS[VECTORS.Length - 1] + 1)
            {
                vectorsSetCountCurr++;
            }

            if (location < MAPPED_IO_START)
            {
                return;
            }

            if (location == REGISTERS_CRTC || location == REGISTERS_CRTC + 1)
            {
                crtc.Memory_Writing(location);
            }
            else if (location >= REGISTERS_ULA && location < REGISTERS_ULA + 0x10)
            {
                ula.Memory_Writing(location);
            }
            else if (location >= REGISTER_ROM_SELECT && location < REGISTER_ROM_SELECT + 0x10)
            {
                SelectROM(memory.ReadByte(location) & 0x0F);
            }
            else if (location >= REGISTERS_SYSTEM_VIA && location < REGISTERS_SYSTEM_VIA + 0x20)
            {
                systemVia.Memory_Writing(location);
                UpdateLatch();
            }
            else if (location >= REGISTERS_USER_VIA && location < REGISTERS_USER_VIA + 0x20)
            {
                userVia.Memory_Writing(location);
            }
            else if (location >= REGISTERS_FDC && location < REGISTERS_FDC + 8)
            {
                fdc.Memory_Writing(location);
            }
            else if (location >= REGISTERS_ADC && location < REGISTERS_ADC + 3)
            {
                adc.Memory_Writing(location);
            }
        }

        public override void Update()
        {
            adc.Update();
            systemVia.Update();
            userVia.Update();
        }

        /// <summary>
        /// The chips catch up with the cycles of the instruction just run. The A/D converter's end
        /// of conversion falls on CB1.
        /// </summary>
        private void RunChips(int cycles)
        {
            ula.Run(cycles);
            fdc.Run(cycles);
            adc.Run(cycles);
            systemVia.SetControlLine(PIA_6522.IRQ_CB1, adc.conversionTimer > 0);
            systemVia.Run(cycles);
            userVia.Run(cycles);
            sn76489.Run(cycles * SOUND_CLOCK / CPU_CLOCK);
        }

        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            if (bootShiftFrames > 0)
            {
                bootShiftFrames--;
            }
            UpdateKeyboardInterrupt();

            int cyclesLeft = CPU_CYCLES_PER_FRAME;
            while (cyclesLeft > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }
                RunChips(cpu.cyclesSpent);
                cyclesLeft -= cpu.cyclesSpent;
            }

            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
            {
                return false;
            }

            int cyclesLeft = CPU_CYCLES_PER_FRAME;
            while (cyclesLeft > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }
                RunChips(cpu.cyclesSpent);
                cyclesLeft -= cpu.cyclesSpent;

                // A break is checked as the CPU reaches the running state (32).
                if (cpu.state == 32u && cpu.pendingState == 0u)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else if (cpu.state != 32u && cpu.pendingState == 32u)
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
            return base.Terminate();
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            crtc.Disassemble(programCode);
            ula.Disassemble(programCode);
            systemVia.Disassemble(programCode);
            userVia.Disassemble(programCode);
            fdc.Disassemble(programCode);
            adc.Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// Heads each vector's target with a line naming it and names the vectors used as
        /// operands.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];
                int address = Text.HexToDec(programLine.location, "$");
                for (int v = 0; v < VECTORS.Length; v++)
                {
                    if (address == memory.ReadWord(VECTORS[v]))
                    {
                        ProgramLine line = new ProgramLine();
                        line.Location = "#####";
                        line.Instruction = VECTOR_NAMES[v] + " VECTOR";
                        line.Comment = "";
                        line.Time = "";
                        programCode.Insert(i++, line);
                    }
                }
                int operand = Array.IndexOf(VECTORS, (uint)Text.FindHex(programLine.Instruction, " $"));
                if (operand != -1)
                {
                    programLine.Comment += "; VECTOR_" + VECTOR_NAMES[operand];
                }
            }
        }

        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;

            bool insideNow = cpu.Program_InsidePreassembledCode();
            if (!insideNow && insidePreassembledCode)
            {
                dirty = true;
            }
            insidePreassembledCode = insideNow;

            if (vectorsSetCountCurr != vectorsSetCountPrev)
            {
                dirty = true;
            }
            vectorsSetCountPrev = vectorsSetCountCurr;

            return dirty;
        }

        public override string GetDebugTitle()
        {
            return "MOS" + (mediaType == MEDIA_DISKETTE ? ": Diskette" : "");
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - MOS6502";
                case 1: return "ULA/CRTC - Video";
                case 2: return "System VIA";
                case 3: return "User VIA";
                case 4: return "Disk/ADC";
            }
            return "";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Acorn_BBC(programElem);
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
                case 0: return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1: return crtc.GetStatus(dataBlock, checkState?.crtc, ula.GetStatus(dataBlock, checkState?.ula));
                case 2: return systemVia.GetStatus(dataBlock, checkState?.systemVia);
                case 3: return userVia.GetStatus(dataBlock, checkState?.userVia);
                case 4:
                    dataBlock[16].Data = "Paged ROM";
                    dataBlock[16].Value = romSelected.ToString();
                    dataBlock[16].Status = checkState != null && romSelected != checkState.romSelected;
                    return fdc.GetStatus(dataBlock, checkState?.fdc, 0) && adc.GetStatus(dataBlock, checkState?.adc, 10);
            }
            return false;
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override string GetStatus()
        {
            if (sound == null)
            {
                return null;
            }

            string status = "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            status += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                status += sound.channel[i].GetEventCount().ToString() + "\t";
            }
            status += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                status += Math.Abs(sound.channel[i].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            }
            status += "\nTEXT:";
            // Played times are shown against the channel furthest behind.
            double minTime = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
            {
                minTime = Math.Min(minTime, sound.channel[i].playedTime);
            }
            for (int i = 0; i < sound.channel.Count; i++)
            {
                status += ((int)(sound.channel[i].playedTime - minTime)).ToString("D3") + "\t";
            }
            return status;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        /// <summary>
        /// The order here must match SetSnapshot exactly.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(romSelected);
            snapshot.Write(addressableLatch);
            snapshot.Write(bootShiftFrames);
            snapshot.Write(vectorsSetCountCurr);

            if (cpu.GetSnapshot(snapshot) &&
                crtc.GetSnapshot(snapshot) &&
                ula.GetSnapshot(snapshot) &&
                systemVia.GetSnapshot(snapshot) &&
                userVia.GetSnapshot(snapshot) &&
                fdc.GetSnapshot(snapshot) &&
                adc.GetSnapshot(snapshot) &&
                sn76489.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot))
            {
                success = true;
            }

            snapshot.Close();

            return success;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // The id and release bytes were checked by CheckSnapshot.
            snapshot.ReadByte();
            snapshot.ReadByte();
            romSelected = snapshot.ReadInt();
            addressableLatch = snapshot.ReadByte();
            bootShiftFrames = snapshot.ReadInt();
            vectorsSetCountCurr = snapshot.ReadUInt();

            if (cpu.SetSnapshot(snapshot) &&
                crtc.SetSnapshot(snapshot) &&
                ula.SetSnapshot(snapshot) &&
                systemVia.SetSnapshot(snapshot) &&
                userVia.SetSnapshot(snapshot) &&
                fdc.SetSnapshot(snapshot) &&
                adc.SetSnapshot(snapshot) &&
                sn76489.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot))
            {
                // The restored registers may size the picture differently.
                ula.SetUpDisplay();
                success = display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot);
            }

            snapshot.Close();

            return success;
        }
    }
}
