/*
 * Emulates a Sinclair QL one frame at a time. Initialize builds the 1 MB big-endian memory map,
 * loads the embedded system ROM and any cartridge, and creates the 68000 core, the ZX8301 (ula)
 * and the IPC. Run steps the CPU until a frame's worth of clocks has gone, and Clock passes each
 * step's clocks to the chips and the serial transmitter. Memory_Reading and Memory_Writing emulate
 * the ZX8302 registers in the I/O area: interrupt latching and acknowledgement, transmit timing
 * and the bit path to the IPC. Snapshots save the ZX8302 fields and then each component, in a
 * fixed order that SetSnapshot reads back.
 */
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Sinclair QL: a 68008 at 7.5 MHz on a 20-bit address bus (1 MB, wrapping), 48K of system
    /// ROM, a 16K ROM cartridge slot, the ZX8301 (display, see SinclairQL_ULA) and ZX8302
    /// (clock, serial transmitter, microdrive control and interrupts) in the I/O area at 18000h,
    /// 128K of RAM from 20000h with the screen at its start, and the 8049 interface controller
    /// (keyboard, sound, see SinclairQL_IPC) reached through the ZX8302.
    /// </summary>
    public class Sinclair_QL : Device
    {
        /// <summary>
        /// The first two bytes of every snapshot, which CheckSnapshot compares; changing either
        /// value makes snapshots saved under the old values be refused.
        /// </summary>
        private const byte DEVICE_ID = 23;
        private const byte RELEASE = 1;

        // Hardware

        private const int CPU_CLOCK = 7500000;
        // 312 lines of 480 clocks and a half line: 20 ms
        private const int CPU_CYCLES_PER_FRAME = 150000;

        private const uint MEMORY_START = 0x00000;
        /// <summary>
        /// 100000h bytes cover the whole 20-bit address space.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x100000;
        private const uint ROM_START = 0x00000;
        /// <summary>
        /// C000h bytes = 48K of system ROM, directly followed by the 4000h-byte (16K) cartridge
        /// window.
        /// </summary>
        private const uint ROM_AMOUNT = 0x0C000;
        private const uint CARTRIDGE_START = 0x0C000;
        private const uint CARTRIDGE_AMOUNT = 0x04000;
        /// <summary>
        /// I/O area 18000h-1BFFFh; the read and write hooks act only on addresses in this window.
        /// </summary>
        private const uint IO_AREA_START = 0x18000;
        private const uint IO_AREA_AMOUNT = 0x04000;
        /// <summary>
        /// 20000h-3FFFFh, 128K of RAM; snapshots save only this range, since ROM and cartridge are
        /// reloaded by Initialize.
        /// </summary>
        private const uint RAM_START = 0x20000;
        private const uint RAM_AMOUNT = 0x20000;

        // ZX8302 registers
        private const uint PC_CLOCK = 0x18000;   // real-time clock, 4 bytes, seconds since 1961 (read)
        private const uint PC_TCTRL = 0x18002;   // transmit control, baud rate in bits 0-2 (write)
        private const uint PC_IPCWR = 0x18003;   // a bit to the IPC (write)
        private const uint PC_MCTRL = 0x18020;   // microdrive control (write), IPC and transmit status (read)
        private const uint PC_INTR = 0x18021;    // interrupts pending (read), acknowledge and masks (write)
        private const uint PC_TDATA = 0x18022;   // transmit data (write), microdrive track 1 (read)
        private const uint PC_TRAK2 = 0x18023;   // microdrive track 2 (read)
        // ZX8301 register
        private const uint MC_STAT = 0x18063;    // display control (write)

        // PC_INTR: interrupts by their bits; writing a bit 0-4 clears it, bits 5-7 enable gap,
        // interface and transmit. Frame and external interrupts can't be masked.
        public const int INTERRUPT_GAP = 0x01;
        public const int INTERRUPT_INTERFACE = 0x02;
        public const int INTERRUPT_TRANSMIT = 0x04;
        public const int INTERRUPT_FRAME = 0x08;
        public const int INTERRUPT_EXTERNAL = 0x10;
        /// <summary>
        /// 1Fh covers the five source bits a PC_INTR write can clear; E0h keeps the three enable
        /// bits in place.
        /// </summary>
        private const int INTERRUPT_ACKNOWLEDGE = 0x1F;
        private const int INTERRUPT_MASK = 0xE0;
        // The ZX8302 asks for its interrupts on level 2 of the 68008.
        private const uint INTERRUPT_LEVEL = 2;

        // PC_MCTRL read: the transmit register is busy
        private const byte STATUS_TXFL = 0x02;

        // A character goes out with a start bit, 8 data bits and 2 stop bits.
        private const int TRANSMIT_BITS = 11;
        /// <summary>
        /// Indexed by transmitControl &amp; 7, so value 0 gives 19200 baud and 7 gives 75.
        /// </summary>
        private static readonly int[] BAUD_RATE = { 19200, 9600, 4800, 2400, 1200, 600, 300, 75 };

        /// <summary>
        /// Both are null until Initialize has run.
        /// </summary>
        public SinclairQL_ULA ula;
        public SinclairQL_IPC ipc;

        /// <summary>
        /// Latched INTERRUPT_* bits; a bit stays set until a PC_INTR write with that bit clears it.
        /// </summary>
        private byte interruptPending;
        /// <summary>
        /// Only bits 5-7 are kept, in their register positions; Interrupt shifts them down to line
        /// up with bits 0-2.
        /// </summary>
        private byte interruptMask;
        private byte transmitControl;
        /// <summary>
        /// CPU clocks left until the character in the transmitter has gone; any value above 0 reads
        /// as STATUS_TXFL.
        /// </summary>
        private int transmitCycles;
        /// <summary>
        /// Stored from PC_MCTRL writes and only shown in the debugger and saved in snapshots.
        /// </summary>
        private byte microdriveControl;

        // Options

        public Option keyF1, keyF2, keyF3, keyF4, keyF5;

        // Debug

        private bool wasInsideProgramCode;

        // Check Snapshot

        private Sinclair_QL checkState;

        /// <summary>
        /// Host keys handed to the Keyboard; the right-hand modifiers, Back and Delete are absent
        /// from KEY_MATRIX and reach the QL only through IsKeyDown's fallbacks.
        /// </summary>
        public Keys[] KeyList = new Keys[] {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J,
            Keys.K, Keys.L, Keys.M, Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T,
            Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z, Keys.Enter, Keys.Space, Keys.Escape, Keys.Tab,
            Keys.CapsLock, Keys.LeftShift, Keys.RightShift, Keys.LeftControl, Keys.RightControl, Keys.LeftAlt, Keys.RightAlt,
            Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Back, Keys.Delete,
            Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.OemPipe, Keys.OemTilde, Keys.OemSemicolon, Keys.OemQuotes,
            Keys.OemComma, Keys.OemPeriod, Keys.OemQuestion, Keys.OemMinus, Keys.OemPlus };

        /// <summary>
        /// The keyboard by KEYROW row (0-7) and bit (0-7). The IPC asks for a key as (bit, 7 - row).
        /// Row 0 holds F1-F5 (the options, None here); row 7 holds SHIFT, CTRL and ALT.
        /// </summary>
        private static readonly Keys[,] KEY_MATRIX = new Keys[8, 8] {
            { Keys.None, Keys.None, Keys.D5, Keys.None, Keys.None, Keys.None, Keys.D4, Keys.D7 },
            { Keys.Enter, Keys.Left, Keys.Up, Keys.Escape, Keys.Right, Keys.OemPipe, Keys.Space, Keys.Down },
            { Keys.OemCloseBrackets, Keys.Z, Keys.OemPeriod, Keys.C, Keys.B, Keys.OemTilde, Keys.M, Keys.OemQuotes },
            { Keys.OemOpenBrackets, Keys.CapsLock, Keys.K, Keys.S, Keys.F, Keys.OemPlus, Keys.G, Keys.OemSemicolon },
            { Keys.L, Keys.D3, Keys.H, Keys.D1, Keys.A, Keys.P, Keys.D, Keys.J },
            { Keys.D9, Keys.W, Keys.I, Keys.Tab, Keys.R, Keys.OemMinus, Keys.Y, Keys.O },
            { Keys.D8, Keys.D2, Keys.D6, Keys.Q, Keys.E, Keys.D0, Keys.T, Keys.U },
            { Keys.LeftShift, Keys.LeftControl, Keys.LeftAlt, Keys.X, Keys.V, Keys.OemQuestion, Keys.N, Keys.OemComma } };

        public Sinclair_QL(XmlElement programElem) : base(programElem)
        {
            // 1000 * 150000 / 7500000 = 20 ms per frame.
            FRAME_TIME_MS = 1000.0 * CPU_CYCLES_PER_FRAME / CPU_CLOCK;

            // F1-F5 have no host key in the matrix; IsKeyDown reads these options' Pressed state
            // instead.
            keyF1 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F1", "F1 key");
            keyF2 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F2", "F2 key");
            keyF3 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F3", "F3 key");
            keyF4 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F4", "F4 key");
            keyF5 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F5", "F5 key");
        }

        /// <summary>
        /// A program ROM goes into the cartridge slot at C000h.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            // The base class must succeed first; on failure no memory or CPU is created.
            if (!base.Initialize(programROM))
                return false;

            memory = new Memory(this, MEMORY_AMOUNT, Memory.BIG_ENDIAN);
            // The whole space is made read-only first and the I/O and RAM windows are opened
            // afterwards, so ROM, cartridge and unmapped space stay read-only.
            memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);
            memory.SetReadWrite(IO_AREA_START, IO_AREA_AMOUNT);
            memory.SetReadWrite(RAM_START, RAM_AMOUNT);
            try
            {
                // GetManifestResourceStream returns null for a missing resource, so the catch
                // below also covers a missing ROM, and Initialize then returns false.
                System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS." + "Sinclair_QL.rom");
                biosROM = new byte[s.Length];
                s.Read(biosROM, 0, (int)s.Length);
                // At most 48K is copied, so an oversized image can't spill into the cartridge
                // window.
                memory.WriteArray(ROM_START, biosROM, Math.Min(biosROM.Length, (int)ROM_AMOUNT));
            }
            catch
            {
                return false;
            }
            // A null ROM is allowed; GetDataBlock builds its comparison machine this way, with
            // just the system ROM.
            if (programROM != null)
                memory.WriteArray(CARTRIDGE_START, programROM, Math.Min(programROM.Length, (int)CARTRIDGE_AMOUNT));

            cpu = new M68000(this);

            ula = new SinclairQL_ULA(this);
            ipc = new SinclairQL_IPC(this);

            XmlElement hardware = DOM.GetChild(programElem, "Hardware");
            // The mere presence of the attribute turns a setting on; its value is not read.
            ipc.commFix = hardware != null && DOM.HasAttribute(hardware, "commFix");
            ipc.rs232Fix = hardware != null && DOM.HasAttribute(hardware, "rs232Fix");
            XmlElement soundElem = DOM.GetChild(programElem, "Sound");
            // Without the attribute the IPC keeps its own default duration divisor.
            if (soundElem != null && DOM.HasAttribute(soundElem, "divSoundDuration"))
                ipc.divSoundDuration = DOM.GetAttributeInt(soundElem, "divSoundDuration");
            XmlElement graphics = DOM.GetChild(programElem, "Graphics");
            ula.noFlashing = graphics != null && DOM.HasAttribute(graphics, "noFlashing");

            // Controller and keyboard mappings both come from the same Controller element.
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            // Before Initialize there is no CPU, so time reads as 0.
            if (cpu == null) return 0.0;
            // Time follows emulated clocks, not wall time: 150000 cycles give 20 ms.
            return ((double)cpu.totalCyclesSpent / (double)CPU_CLOCK) * 1000.0;
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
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

        /// <summary>
        /// A new list in F1-F5 order on each call; the 1-based indexes below rely on this order.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(keyF1);
            options.Add(keyF2);
            options.Add(keyF3);
            options.Add(keyF4);
            options.Add(keyF5);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf gives -1 for an option not in the list, which becomes index 0 and is ignored
            // by the range check.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            if (index >= 1 && index <= 5)
                GetOptions()[index - 1].Pressed = true;
        }

        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            if (index >= 1 && index <= 5)
                GetOptions()[index - 1].Pressed = false;
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // ROM, cartridge and RAM are disassembled; the I/O area is left out.
            cpu.Disassemble(programCode, ROM_START, ROM_AMOUNT, "------ ROM ------",
                CARTRIDGE_START, CARTRIDGE_AMOUNT, "------ CARTRIDGE ------",
                RAM_START, RAM_AMOUNT, "------ RAM ------");
            return true;
        }

        public override bool IsProgramCodeDirty()
        {
            // Reports a change only when the program counter moves into or out of preassembled
            // code; saving the state means a second call without movement returns false.
            bool insideProgramCode = cpu.Program_InsidePreassembledCode();
            bool dirty = insideProgramCode != wasInsideProgramCode;
            wasInsideProgramCode = insideProgramCode;
            return dirty;
        }

        public override string GetDebugTitle()
        {
            // Everything from C000h to 17FFFh counts as Cartridge, and any address from 18000h up,
            // I/O included, as RAM.
            if (cpu.ProgramCounter() < CARTRIDGE_START)
                return "ROM";
            if (cpu.ProgramCounter() < IO_AREA_START)
                return "Cartridge";
            return "RAM";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                // A second machine is built once, with no cartridge, and loaded with the snapshot
                // so each value can be flagged where it differs from it.
                if (checkState == null)
                {
                    checkState = new Sinclair_QL(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;
            switch (index)
            {
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1:
                    return ula.GetStatus(dataBlock, checkState != null ? checkState.ula : null);
                case 2:
                    return ipc.GetStatus(dataBlock, checkState != null ? checkState.ipc : null);
                case 3:
                    // j is pre-incremented, so dataBlock must already hold at least five entries
                    // for this block.
                    int j = -1;
                    dataBlock[++j].Data = "Interrupts";
                    dataBlock[j].Value = interruptPending.ToString("X2");
                    dataBlock[j].Status = checkState != null && interruptPending != checkState.interruptPending;
                    dataBlock[++j].Data = "Mask";
                    dataBlock[j].Value = interruptMask.ToString("X2");
                    dataBlock[j].Status = checkState != null && interruptMask != checkState.interruptMask;
                    // The third entry gets null Data and no value, between the interrupt rows and
                    // the port rows.
                    dataBlock[++j].Data = null;
                    dataBlock[++j].Data = "Transmit";
                    dataBlock[j].Value = transmitControl.ToString("X2");
                    dataBlock[j].Status = checkState != null && transmitControl != checkState.transmitControl;
                    dataBlock[++j].Data = "Microdrive";
                    dataBlock[j].Value = microdriveControl.ToString("X2");
                    dataBlock[j].Status = checkState != null && microdriveControl != checkState.microdriveControl;
                    return true;
            }
            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - M68000";
                case 1: return "ZX8301";
                case 2: return "IPC";
                case 3: return "ZX8302";
            }
            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            // Write order is ID, release, the five ZX8302 fields, then CPU, ULA, IPC, RAM, display
            // and sound; SetSnapshot must read in exactly this order.
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(interruptPending);
            snapshot.Write(interruptMask);
            snapshot.Write(transmitControl);
            snapshot.Write(transmitCycles);
            snapshot.Write(microdriveControl);

            // The && chain stops at the first failing part, leaving later parts unwritten, but the
            // snapshot is still closed below.
            if (cpu.GetSnapshot(snapshot) && ula.GetSnapshot(snapshot) && ipc.GetSnapshot(snapshot))
                if (memory.GetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
                    if (display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                        result = true;

            snapshot.Close();

            return result;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            // Skips the ID and release bytes, which CheckSnapshot compares.
            snapshot.ReadByte();
            snapshot.ReadByte();

            interruptPending = snapshot.ReadByte();
            interruptMask = snapshot.ReadByte();
            transmitControl = snapshot.ReadByte();
            // transmitCycles is an int in the snapshot, unlike the byte fields around it.
            transmitCycles = snapshot.ReadInt();
            microdriveControl = snapshot.ReadByte();

            if (cpu.SetSnapshot(snapshot) && ula.SetSnapshot(snapshot) && ipc.SetSnapshot(snapshot))
                if (memory.SetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
                    if (display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                        result = true;

            snapshot.Close();

            return result;
        }

        /// <summary>
        /// Puts the value of the ZX8302 register being read into its cell.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            // The address is reduced with the memory's access mask before the range test, so
            // mirrored addresses hit the same registers.
            location &= memory.accessMask;
            if (location < IO_AREA_START || location >= IO_AREA_START + IO_AREA_AMOUNT)
                return;
            switch (location)
            {
                case PC_CLOCK:
                case PC_CLOCK + 1:
                case PC_CLOCK + 2:
                case PC_CLOCK + 3:
                    // The counter is read big-endian: 18000h gets bits 24-31 and 18003h bits 0-7;
                    // for 18001h the shift is 8 * (18003h - 18001h) = 16.
                    memory.WriteByte(location, (byte)(ipc.secCounter >> (int)(8 * (PC_CLOCK + 3 - location))));
                    break;
                case PC_MCTRL:
                    // No microdrive cartridge: no gap and no data ever come.
                    memory.WriteByte(location, (byte)(ipc.Read() | (transmitCycles > 0 ? STATUS_TXFL : 0)));
                    break;
                case PC_INTR:
                    memory.WriteByte(location, interruptPending);
                    break;
                case PC_TDATA:
                case PC_TRAK2:
                    // Both microdrive track registers always read 0.
                    memory.WriteByte(location, 0);
                    break;
            }
        }

        public override void Memory_Writing(uint location)
        {
            if (location < IO_AREA_START || location >= IO_AREA_START + IO_AREA_AMOUNT)
                return;
            // The written value is taken back from the cell the CPU has just written.
            byte val = memory.ReadByte(location);
            switch (location)
            {
                case PC_TCTRL:
                    // Only bits 0-2 are used here, to choose the baud rate when a character is
                    // sent.
                    transmitControl = val;
                    break;
                case PC_IPCWR:
                    ipc.Received(val);
                    break;
                case PC_MCTRL:
                    microdriveControl = val;
                    break;
                case PC_INTR:
                    // Acknowledge and mask share one write: 28h clears the frame bit (08h) and
                    // leaves only gap enabled (20h), since the mask is replaced on every write.
                    interruptPending &= (byte)~(val & INTERRUPT_ACKNOWLEDGE);
                    interruptMask = (byte)(val & INTERRUPT_MASK);
                    break;
                case PC_TDATA:
                    // Nothing is attached to the serial ports or the network: the character just
                    // takes its time to go.
                    transmitCycles = TRANSMIT_BITS * (CPU_CLOCK / BAUD_RATE[transmitControl & 7]);
                    break;
                case MC_STAT:
                    ula.Control(val);
                    break;
            }
        }

        /// <summary>
        /// Latches an interrupt of the ZX8302 (an INTERRUPT_* bit) unless it is masked; the 68008
        /// is asked for level 2 while any is pending.
        /// </summary>
        public void Interrupt(int source)
        {
            // Masking happens only when the interrupt is raised: with mask 40h, enabled is 08h |
            // 10h | 02h = 1Ah, so a transmit interrupt (04h) is dropped and not latched for later.
            int enabled = INTERRUPT_FRAME | INTERRUPT_EXTERNAL | (interruptMask >> 5);
            interruptPending |= (byte)(source & enabled);
        }

        /// <summary>
        /// The key at bit row of KEYROW row 7 - column, as the IPC scans it. The right SHIFT, CTRL
        /// and ALT work as the left ones, BACKSPACE and DELETE are CTRL with LEFT or RIGHT, and
        /// the joystick drives the cursor keys and SPACE as the CTL1 port does.
        /// </summary>
        public bool IsKeyDown(int row, int column)
        {
            // The IPC gives (bit, 7 - row), so the matrix is indexed back as [row, bit]:
            // IsKeyDown(2, 7) reads row 0, bit 2, the 5 key.
            int keyRow = 7 - column;
            Keys key = KEY_MATRIX[keyRow, row];
            // A mapped host key wins at once; otherwise the fallbacks below still get a chance.
            if (key != Keys.None && keyboard.IsKeyPressed(key))
                return true;
            switch (key)
            {
                case Keys.None:
                    // The empty cells of row 0 are F4 (bit 0), F1 (1), F2 (3), F3 (4) and F5 (5);
                    // bits 2, 6 and 7 hold 5, 4 and 7.
                    switch (row)
                    {
                        case 0: return keyF4.Pressed;
                        case 1: return keyF1.Pressed;
                        case 3: return keyF2.Pressed;
                        case 4: return keyF3.Pressed;
                        case 5: return keyF5.Pressed;
                    }
                    break;
                case Keys.LeftShift:
                    return keyboard.IsKeyPressed(Keys.RightShift);
                case Keys.LeftControl:
                    // Back and Delete press CTRL here and LEFT or RIGHT below, so together they
                    // make the QL's CTRL+LEFT and CTRL+RIGHT.
                    return keyboard.IsKeyPressed(Keys.RightControl) || keyboard.IsKeyPressed(Keys.Back) || keyboard.IsKeyPressed(Keys.Delete);
                case Keys.LeftAlt:
                    return keyboard.IsKeyPressed(Keys.RightAlt);
                case Keys.Left:
                    return keyboard.IsKeyPressed(Keys.Back) || controller.player[0].left;
                case Keys.Right:
                    return keyboard.IsKeyPressed(Keys.Delete) || controller.player[0].right;
                case Keys.Up:
                    return controller.player[0].up;
                case Keys.Down:
                    return controller.player[0].down;
                case Keys.Space:
                    return controller.player[0].button1;
            }
            return false;
        }

        /// <summary>
        /// Intentionally empty; all per-frame work happens in Run.
        /// </summary>
        public override void Update()
        {
        }

        /// <summary>
        /// The chips run for the clocks of the last CPU step; the serial transmitter raises its
        /// interrupt when a character has gone, and a pending interrupt is asked for again after
        /// every step as the ZX8302 holds it until it is acknowledged.
        /// </summary>
        private void Clock(int cycles)
        {
            // Both chips get the exact clocks of the CPU step that has just run, so their timing
            // follows the instruction stream.
            ula.Run(cycles);
            ipc.Run(cycles);
            if (transmitCycles > 0)
            {
                transmitCycles -= cycles;
                if (transmitCycles <= 0)
                {
                    // Clamped to 0 so a step that overshoots leaves the transmitter idle rather
                    // than negative.
                    transmitCycles = 0;
                    Interrupt(INTERRUPT_TRANSMIT);
                }
            }
            // The request is renewed after each step while any bit is latched, so it holds until
            // the program acknowledges it through PC_INTR.
            if (interruptPending != 0)
                cpu.ChangeState(CPU.IRQ_MASKABLE, INTERRUPT_LEVEL);
        }

        public override bool Run()
        {
            if (!base.Run())
                return false;

            // The count starts afresh at 150000 on each call, so clocks that a frame's last step
            // runs past the limit are not taken off the next frame.
            int n = CPU_CYCLES_PER_FRAME;
            while (n > 0)
            {
                if (!cpu.Run())
                    return false;
                // The clocks are subtracted before Clock runs so both use the same cyclesSpent of
                // the step just taken.
                n -= cpu.cyclesSpent;
                Clock(cpu.cyclesSpent);
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            int n = CPU_CYCLES_PER_FRAME;
            while (n > 0)
            {
                if (!cpu.Run())
                    return false;
                n -= cpu.cyclesSpent;
                Clock(cpu.cyclesSpent);

                // The debugger is asked to break after steps that run an instruction, and after a
                // step where a halted or stopped CPU is about to resume; steps going into HALTED
                // or STOPPED are skipped.
                if (cpu.state == M68000.STATE_RUNNING && cpu.pendingState != M68000.STATE_HALTED && cpu.pendingState != M68000.STATE_STOPPED)
                {
                    // Breaking ends the frame early; the next call still counts a full 150000
                    // clocks.
                    if (debugger.CheckBreak())
                        break;
                }
                else if (cpu.state != M68000.STATE_RUNNING && cpu.pendingState == M68000.STATE_RUNNING)
                {
                    if (debugger.CheckBreak())
                        break;
                }
            }
            return true;
        }

        public override bool Terminate()
        {
            // No state of its own to release beyond what the base class handles.
            if (!base.Terminate())
                return false;

            return true;
        }
    }
}
