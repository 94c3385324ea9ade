/*
 * Emulates an Atari 5200 console on the Device base. It builds a 64K memory map holding RAM, a
 * cartridge window, the GTIA, ANTIC and POKEY register blocks and a BIOS ROM. Each Run or Debug
 * call then advances one frame's cycle budget by interleaving MOS6502 steps with ANTIC and POKEY
 * time. Memory access callbacks route cartridge bank switching and chip register traffic. The same
 * address constants drive the debugger views: disassembly labels for vectors and shadow registers,
 * status pages compared against a snapshot copy, and a sound status string. Initialize must
 * succeed before most other calls, since they use the memory, cpu and chip objects it creates, and
 * snapshots are written and read in one shared field order.
 */
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Pantheon.Emulators
{
    public class Atari_5200 : Device
    {
        /// <summary>
        /// Header bytes written first into every snapshot; CheckSnapshot accepts a snapshot only
        /// when both values match.
        /// </summary>
        const byte DEVICE_ID = 2;
        const byte RELEASE = 4;

        /// <summary>
        /// CPU cycles per second and per frame; integer division gives 1792080 / 29868 = 60 frames
        /// per second, which sets the frame time in the constructor and scales the real-time clock
        /// shown in the data block.
        /// </summary>
        const int CPU_CLOCK = 1792080;
        const int CPU_CYCLES_PER_FRAME = 29868;
        const int FRAMES_PER_SECOND = CPU_CLOCK / CPU_CYCLES_PER_FRAME;

        /// <summary>
        /// The whole 16-bit address space, 0x0000 to 0xFFFF, is allocated as one 64K memory.
        /// </summary>
        const uint MEMORY_START = 0x0000;
        const uint MEMORY_AMOUNT = 0x10000;

        /// <summary>
        /// RAM covers 0x0000 to 0x3FFF, including the zero-page bytes named below.
        /// </summary>
        const uint RAM_START = 0x0000;
        const uint RAM_AMOUNT = 0x4000;

        /// <summary>
        /// Cartridge window from 0x4000 to 0xBFFF; ROM_CARTRIDGE_END works out to 0xC000, where the
        /// GTIA block begins.
        /// </summary>
        const uint ROM_CARTRIDGE_START = 0x4000;
        const uint ROM_CARTRIDGE_AMOUNT = 0x8000;
        const uint ROM_CARTRIDGE_END = ROM_CARTRIDGE_START + ROM_CARTRIDGE_AMOUNT;

        /// <summary>
        /// Character set at 0xF800 and system code at 0xFC00, each 1K and read-only; the BIOS
        /// resource is copied starting at 0xF800, while only a program counter at 0xFC00 or above
        /// counts as BIOS execution.
        /// </summary>
        const uint ROM_CHARSET_START = 0xf800;
        const uint ROM_CHARSET_AMOUNT = 0x0400;

        const uint ROM_SYSTEM_START = 0xfc00;
        const uint ROM_SYSTEM_AMOUNT = 0x0400;

        /// <summary>
        /// ANTIC is fed two of its cycles for each CPU cycle in Run and Debug.
        /// </summary>
        const double GFX_CLOCK_MHZ = 3.58;
        const int GFX_CYCLES_PER_CPU_CYCLE = 2;

        /// <summary>
        /// Chip register blocks. Memory_Reading and Memory_Writing compare only against ANTIC_START
        /// and POKEY_START, so addresses from 0xC000 below 0xD400 go to GTIA, from 0xD400 below
        /// 0xE800 go to ANTIC, and everything from 0xE800 to 0xFFFF goes to POKEY.
        /// </summary>
        public const uint GTIA_START = 0xc000;
        public const uint GTIA_AMOUNT = 0x0100;
        public const uint ANTIC_START = 0xd400;
        public const uint ANTIC_AMOUNT = 0x0200;
        public const uint POKEY_START = 0xe800;
        public const uint POKEY_AMOUNT = 0x0800;

        public const uint RTCLOCK_HI = 0x0001; // real time-clock with 16-bit precision
        public const uint RTCLOCK_LO = 0x0002;
        /// <summary>
        /// Zero-page bytes the data block shows as the critical section and attract mode flags; any
        /// nonzero value is shown as On.
        /// </summary>
        public const uint CRITIC = 0x0003;
        public const uint ATRACT = 0x0004;

        /// <summary>
        /// Zero-page addresses matched against instruction operands in Disassemble, so accesses can
        /// be labeled with the chip register they mirror.
        /// </summary>
        const uint SHADOW_POKEY_IRQEN = 0x0000;
        const uint SHADOW_ANTIC_DLISTL = 0x0005;
        const uint SHADOW_ANTIC_DLISTH = 0x0006;
        const uint SHADOW_ANTIC_DMACTL = 0x0007;
        const uint SHADOW_GTIA_COLPM0 = 0x0008;
        const uint SHADOW_GTIA_COLPM1 = 0x0009;
        const uint SHADOW_GTIA_COLPM2 = 0x000a;
        const uint SHADOW_GTIA_COLPM3 = 0x000b;
        const uint SHADOW_GTIA_COLPF0 = 0x000c;
        const uint SHADOW_GTIA_COLPF1 = 0x000d;
        const uint SHADOW_GTIA_COLPF2 = 0x000e;
        const uint SHADOW_GTIA_COLPF3 = 0x000f;
        const uint SHADOW_GTIA_COLBK = 0x0010;
        const uint SHADOW_POKEY_POT0 = 0x0011;
        const uint SHADOW_POKEY_POT1 = 0x0012;
        const uint SHADOW_POKEY_POT2 = 0x0013;
        const uint SHADOW_POKEY_POT3 = 0x0014;
        const uint SHADOW_POKEY_POT4 = 0x0015;
        const uint SHADOW_POKEY_POT5 = 0x0016;
        const uint SHADOW_POKEY_POT6 = 0x0017;
        const uint SHADOW_POKEY_POT7 = 0x0018;

        /// <summary>
        /// Two-byte vectors from 0x0200 to 0x021A; Disassemble reads each one as a word to mark the
        /// code it points to, and also labels operands that address the vector itself.
        /// </summary>
        const uint INTERRUPT_IMMEDIATE_IRQ = 0x0200;
        const uint INTERRUPT_IMMEDIATE_VBLANK = 0x0202;
        const uint INTERRUPT_DEFERRED_VBLANK = 0x0204;
        const uint INTERRUPT_DISPLAY_LIST = 0x0206;
        const uint INTERRUPT_IMMEDIATE_KEYBOARD = 0x0208;
        const uint INTERRUPT_DEFERRED_KEYBOARD = 0x020a;
        const uint INTERRUPT_SOFT_TRIGGER = 0x020c;
        const uint INTERRUPT_BRK_OPCODE = 0x020e;
        const uint INTERRUPT_SERIAL_IN_READY = 0x0210;
        const uint INTERRUPT_SERIAL_OUT_READY = 0x0212;
        const uint INTERRUPT_SERIAL_OUT_DONE = 0x0214;
        const uint INTERRUPT_POKEY_TIMER1 = 0x0216;
        const uint INTERRUPT_POKEY_TIMER2 = 0x0218;
        const uint INTERRUPT_POKEY_TIMER4 = 0x021a;
               
        /// <summary>
        /// Default trackball speed, applied in Initialize when the controller configuration leaves
        /// the speed at zero.
        /// </summary>
        const int TRACKBALL_SPEED = 1;

        /// <summary>
        /// Cartridge layout codes chosen from the Memory_Banking text. Only CARTRIDGE_2x4x4_1x8K
        /// enables bank switching, the extra snapshot bytes and the bank suffix in the debug title.
        /// </summary>
        const uint CARTRIDGE_1x8K = 1;
        const uint CARTRIDGE_2x8K = 2;
        const uint CARTRIDGE_1x16K = 3;
        const uint CARTRIDGE_1x32K = 4;
        const uint CARTRIDGE_2x4x4_1x8K = 5;

        /// <summary>
        /// Host keys for the numeric keypad, passed to the Keyboard; KeyPressed and KeyReleased
        /// index the keyboard's status array directly with the caller's index.
        /// </summary>
        public Keys[] KeyList = new Keys[] { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4,
                                             Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9 };

        /// <summary>
        /// Becomes true the first time the program counter drops below the system ROM in Run or
        /// Debug, and is also restored from snapshots; it picks the disassembly range and triggers
        /// the GTIA game hooks.
        /// </summary>
        bool gameRunning;
        /// <summary>
        /// Stays 0 when Initialize gets no program image, which matches no layout code.
        /// </summary>
        uint cartridgeType;
        /// <summary>
        /// Currently selected 4K bank in each switchable window, 0 to 3; changed only by
        /// Check_BankSwitch and snapshot restore.
        /// </summary>
        byte activeBank1, activeBank2;

        public ANTIC antic;
        public GTIA gtia;
        public POKEY pokey;

        public Option start, pause, reset, padAstx, padHash;

        /// <summary>
        /// Values seen by the previous IsProgramCodeDirty call, so each change is reported once;
        /// interruptVectorSetCountCurr is also saved and restored with snapshots.
        /// </summary>
        bool prevGameRunning;
        uint interruptVectorSetCountCurr, interruptVectorSetCountPrev;
        int prevActiveBank1, prevActiveBank2;

        /// <summary>
        /// Second console built on demand to hold a loaded snapshot, used only for comparing values
        /// in GetDataBlock; it is null whenever no snapshot is given.
        /// </summary>
        Atari_5200 checkState;

        public Atari_5200(XmlElement programElem) : base(programElem)
        {
            // 1000.0 / 60 gives about 16.67 ms per frame.
            FRAME_TIME_MS = 1000.0 / FRAMES_PER_SECOND;

            // Five console buttons, all starting released; GetOptions lists them as start, pause,
            // reset, *, #, which is the 1-based index order that OptionPressed and OptionReleased
            // use.
            start = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start button");
            pause = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Pause", "Pause button");
            reset = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button");
            padAstx = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "*", "Numpad * button");
            padHash = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "#", "Numpad # button");
        }

        public override bool Initialize(byte[] programROM)
        {
            // The base class runs first; a false result stops setup before any memory exists.
            if (!base.Initialize(programROM))
                return false;

            // Memory and ROMs

            memory = new Memory(this, MEMORY_AMOUNT, true);

            // The cartridge, charset and system areas are marked read-only before ROM images are
            // copied into them.
            memory.SetReadOnly(ROM_CARTRIDGE_START, ROM_CARTRIDGE_AMOUNT);
            memory.SetReadOnly(ROM_CHARSET_START, ROM_CHARSET_AMOUNT);
            memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

            try
            {
                // Loads the BIOS from an embedded resource and copies it starting at the charset
                // address. Any exception, including the null stream returned for a missing
                // resource, makes Initialize return false.
                Stream fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Atari_5200.rom");
                biosROM = new byte[fileStream.Length];
                fileStream.Read(biosROM, 0, (int)fileStream.Length);

                memory.WriteArray(ROM_CHARSET_START, biosROM);
            }
            catch
            {
                return false;
            }

            // A null image, as the snapshot comparison console uses, leaves the cartridge window
            // unwritten and cartridgeType at 0.
            if(programROM != null)
            {
                switch(Utils.DOM.GetChildValue(programElem, "Memory_Banking"))
                {
                    // An 8K image is mirrored four times, filling 0x4000, 0x6000, 0x8000 and
                    // 0xA000.
                    case "1x8":
                        cartridgeType = CARTRIDGE_1x8K;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM);                                 
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x2000, programROM);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x4000, programROM);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x6000, programROM);
                        break;

                    // Two 8K halves: the first appears at 0x4000 and 0x6000, the second at 0x8000
                    // and 0xA000.
                    case "2x8":
                        cartridgeType = CARTRIDGE_2x8K;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0, 0x2000);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x2000, programROM, 0, 0x2000);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x4000, programROM, 0x2000, 0x2000);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x6000, programROM, 0x2000, 0x2000);
                        break;

                    // A 16K image appears twice, at 0x4000 and 0x8000.
                    case "1x16":
                        cartridgeType = CARTRIDGE_1x16K;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0, 0x4000);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x4000, programROM, 0, 0x4000);
                        break;

                    // Two switchable 4K windows at 0x4000 and 0x5000, each fed from four 4K banks
                    // (image 0x0000-0x3FFF and 0x4000-0x7FFF). A fixed 8K block from image offset
                    // 0x8000 is mirrored at 0x8000 and 0xA000. Both windows start on bank 0.
                    case "2x4x4+1x8":
                        cartridgeType = CARTRIDGE_2x4x4_1x8K;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0, 0x1000);                          // bank 0 -> 0x4000
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x1000, programROM, 0x4000, 0x1000);            // bank 1 -> 0x5000
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x4000, programROM, 0x8000, 0x2000);
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x6000, programROM, 0x8000, 0x2000);
                        break;

                    // Any other or missing value copies the image once from 0x4000, the 32K
                    // layout.
                    default:
                        cartridgeType = CARTRIDGE_1x32K;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM);
                        break;
                }
            }

            // Other components

            cpu = new MOS6502(this);
            // Controller and keypad are both configured from the same Controller element.
            controller = new Controller(Utils.DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(Utils.DOM.GetChild(programElem, "Controller"), KeyList);
            // ANTIC creates the GTIA it drives, so gtia is taken from it; POKEY is made afterwards
            // and then linked into ANTIC.
            antic = new ANTIC(this, ANTIC_START, GTIA_START);
            gtia = antic.gtia;
            pokey = new POKEY(this, POKEY_START, POKEY_AMOUNT);
            antic.pokey = pokey;

            // A trackball with speed 0 would not move, so it gets TRACKBALL_SPEED.
            if (controller.type == Controller.Type.TRACKBALL && controller.speed == 0)
                controller.speed = TRACKBALL_SPEED;

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            // Returns zero until Initialize has created the cpu and ANTIC. Time is cycles divided
            // by cycles per millisecond: 1792080 cycles / 1792.08 = 1000 ms.
            if (cpu == null || antic == null) return 0;

            return (double)cpu.totalCyclesSpent / ((double)CPU_CLOCK / 1000);
        }

        public override string GetRuntimeStatus()
        {
            // Empty before Initialize; otherwise the total CPU cycle count, which includes the
            // ANTIC extra cycles added in Run and Debug.
            if (cpu == null || antic == null) return "";

            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Control> GetControls(int index)
        {        
            // Only control page 4 is changed; pages 1 to 3 and any others return the base list
            // unchanged.
            switch (index)
            {
                case 1:
                case 2:
                case 3:
                    break;

                case 4:
                {
                    // Inserts ten keypad digit controls at positions 3 to 12 of the base list, so
                    // that list must already hold at least three entries; each control uses a
                    // custom command keyed by its digit.
                    List<Control> list = base.GetControls(index);

                    for (int i = 0; i <= 9; i++)
                    {
                        Control control = new Control(Controller.Command.CUSTOM);

                        control.Title = i.ToString();
                        control.Description = "Numpad " + i.ToString() + " button";
                        control.Key = i.ToString();

                        list.Insert(3 + i, control);
                    }

                    return list;
                }                
            }

            return base.GetControls(index);
        }

        public override void KeyPressed(int index)
        {
            // The index addresses keyboard.keyStatus directly, so it must lie within that array.
            keyboard.keyStatus[index] = (byte)Keyboard.KEY_PRESSED;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = (byte)Keyboard.KEY_RELEASED;
        }

        public override List<Option> GetOptions()
        {
            // A new list is built on each call, in a fixed order from which the option overloads
            // derive 1-based indexes.
            List<Option> list = new List<Option>();

            list.Add(start);
            list.Add(pause);
            list.Add(reset);
            list.Add(padAstx);
            list.Add(padHash);

            return list;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf gives 0 to 4 for the five buttons, so start maps to 1 and # maps to 5; an
            // option not in the list gives -1 + 1 = 0, which matches no case and changes nothing.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            // Indexes outside 1 to 5 are ignored.
            switch (index)
            {
                case 1:
                    start.Pressed = true;
                    break;

                case 2:
                    pause.Pressed = true;
                    break;

                case 3:
                    reset.Pressed = true;
                    break;

                case 4:
                    padAstx.Pressed = true;
                    break;

                case 5:
                    padHash.Pressed = true;
                    break;
            }
        }

        public override void OptionReleased(Option option)
        {
            // Uses the same mapping as OptionPressed: list position plus one.
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            switch (index)
            {
                case 1:
                    start.Pressed = false;
                    break;

                case 2:
                    pause.Pressed = false;
                    break;

                case 3:
                    reset.Pressed = false;
                    break;

                case 4:
                    padAstx.Pressed = false;
                    break;

                case 5:
                    padHash.Pressed = false;
                    break;
            }
        }

        // This callback is called to get the complete program code that is currently used.
        // Before game execution = use system-ROM program code
        // Game execution = switch to full program code

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // The system-only range is 0xFC00 to 0xFFFF; once gameRunning is set, the whole 64K is
            // disassembled. Labels from Disassemble and from the chip disassemblers are then added
            // to the same list.
            if(!gameRunning)
                cpu.Disassemble(programCode, ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);
            else
                cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);

            Disassemble(programCode);

            antic.Disassemble(programCode);
            gtia.Disassemble(programCode);
            pokey.Disassemble(programCode);

            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            // Count is re-read on every pass because marker lines are inserted during the loop.
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];
                // Address of this line, parsed from the hex after '$'; it is compared with each
                // interrupt vector, read as a word from RAM on every check.
                int line = Utils.Text.HexToDec(programLine.location, "$");

                if (line == memory.ReadWord(INTERRUPT_IMMEDIATE_IRQ))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "IMMEDIATE IRQ";
                    item.Comment = "";
                    item.Time = "";

                    // Insert(i++) places the marker before the current line and advances i so it
                    // still points at that line. If several vectors share one address, each adds
                    // its own marker above the line, in the order checked here.
                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_IMMEDIATE_VBLANK))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "IMMEDIATE VBLANK";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_DEFERRED_VBLANK))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "DEFFERED VBLANK";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_DISPLAY_LIST))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "DISPLAY LIST";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_IMMEDIATE_KEYBOARD))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "IMMEDIATE KEYBOARD";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_DEFERRED_KEYBOARD))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "DEFERRED KEYBOARD";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_SOFT_TRIGGER))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "SOFT TRIGGER";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if(line == memory.ReadWord(INTERRUPT_BRK_OPCODE))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "BRK";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_SERIAL_IN_READY))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "SERIAL-IN RDY";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_SERIAL_OUT_READY))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "SERIAL-OUT RDY";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_SERIAL_OUT_DONE))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "SERIAL-OUT DONE";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_POKEY_TIMER1))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "POKEY TIMER 1";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_POKEY_TIMER2))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "POKEY TIMER 2";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                if (line == memory.ReadWord(INTERRUPT_POKEY_TIMER4))
                {
                    ProgramLine item = new ProgramLine();

                    item.Location = "#####";
                    item.Instruction = "POKEY TIMER 4";
                    item.Comment = "";
                    item.Time = "";

                    programCode.Insert(i++, item);
                }

                // The operand address after ' $' is matched against known RAM, vector and
                // cartridge header addresses, and a label is appended to the line's comment;
                // unmatched operands are left alone.
                switch((uint)Utils.Text.FindHex(programLine.Instruction, " $"))
                {
                    case SHADOW_POKEY_IRQEN:
                        programLine.Comment += "; POKEY_IRQEN";
                        break;

                    case RTCLOCK_HI:
                        programLine.Comment += "; RTCLOCK_HI";
                        break;

                    case RTCLOCK_LO:
                        programLine.Comment += "; RTCLOCK_LO";
                        break;

                    case CRITIC:
                        programLine.Comment += "; CRITIC";
                        break;

                    case ATRACT:
                        programLine.Comment += "; ATRACT";
                        break;

                    case SHADOW_ANTIC_DLISTL:
                        programLine.Comment += "; ANTIC_DLISTL";
                        break;

                    case SHADOW_ANTIC_DLISTH:
                        programLine.Comment += "; ANTIC_DLISTH";
                        break;

                    case SHADOW_ANTIC_DMACTL:
                        programLine.Comment += "; ANTIC_DMACTL";
                        break;

                    case SHADOW_GTIA_COLPM0:
                        programLine.Comment += "; GTIA_COLPM0";
                        break;

                    case SHADOW_GTIA_COLPM1:
                        programLine.Comment += "; GTIA_COLPM1";
                        break;

                    case SHADOW_GTIA_COLPM2:
                        programLine.Comment += "; GTIA_COLPM2";
                        break;

                    case SHADOW_GTIA_COLPM3:
                        programLine.Comment += "; GTIA_COLPM3";
                        break;

                    case SHADOW_GTIA_COLPF0:
                        programLine.Comment += "; GTIA_COLPF0";
                        break;

                    case SHADOW_GTIA_COLPF1:
                        programLine.Comment += "; GTIA_COLPF1";
                        break;

                    case SHADOW_GTIA_COLPF2:
                        programLine.Comment += "; GTIA_COLPF2";
                        break;

                    case SHADOW_GTIA_COLPF3:
                        programLine.Comment += "; GTIA_COLPF3";
                        break;

                    case SHADOW_GTIA_COLBK:
                        programLine.Comment += "; GTIA_COLBK";
                        break;

                    case SHADOW_POKEY_POT0:
                        programLine.Comment += "; POKEY_POT0";
                        break;

                    case SHADOW_POKEY_POT1:
                        programLine.Comment += "; POKEY_POT1";
                        break;

                    case SHADOW_POKEY_POT2:
                        programLine.Comment += "; POKEY_POT2";
                        break;

                    case SHADOW_POKEY_POT3:
                        programLine.Comment += "; POKEY_POT3";
                        break;

                    case SHADOW_POKEY_POT4:
                        programLine.Comment += "; POKEY_POT4";
                        break;

                    case SHADOW_POKEY_POT5:
                        programLine.Comment += "; POKEY_POT5";
                        break;

                    case SHADOW_POKEY_POT6:
                        programLine.Comment += "; POKEY_POT6";
                        break;

                    case SHADOW_POKEY_POT7:
                        programLine.Comment += "; POKEY_POT7";
                        break;

                    case INTERRUPT_IMMEDIATE_IRQ:
                        programLine.Comment += "; IMMEDIATE_IRQ";
                        break;

                    case INTERRUPT_IMMEDIATE_VBLANK:
                        programLine.Comment += "; IMMEDIATE_VBLANK";
                        break;

                    case INTERRUPT_DEFERRED_VBLANK:
                        programLine.Comment += "; DEFERRED_VBLANK";
                        break;

                    case INTERRUPT_DISPLAY_LIST:
                        programLine.Comment += "; DISPLAY_LIST";
                        break;

                    case INTERRUPT_IMMEDIATE_KEYBOARD:
                        programLine.Comment += "; IMMEDIATE_KEYBOARD";
                        break;

                    case INTERRUPT_DEFERRED_KEYBOARD:
                        programLine.Comment += "; DEFERRED_KEYBOARD";
                        break;

                    case INTERRUPT_SOFT_TRIGGER:
                        programLine.Comment += "; SOFT_TRIGGER";
                        break;

                    case INTERRUPT_BRK_OPCODE:
                        programLine.Comment += "; BRK_OPCODE";
                        break;

                    case INTERRUPT_SERIAL_IN_READY:
                        programLine.Comment += "; SERIAL_IN_READY";
                        break;

                    case INTERRUPT_SERIAL_OUT_READY:
                        programLine.Comment += "; SERIAL_OUT_READY";
                        break;

                    case INTERRUPT_SERIAL_OUT_DONE:
                        programLine.Comment += "; SERIAL_OUT_DONE";
                        break;

                    case INTERRUPT_POKEY_TIMER1:
                        programLine.Comment += "; POKEY_TIMER1";
                        break;

                    case INTERRUPT_POKEY_TIMER2:
                        programLine.Comment += "; POKEY_TIMER2";
                        break;

                    case INTERRUPT_POKEY_TIMER4:
                        programLine.Comment += "; POKEY_TIMER4";
                        break;

                    // Cartridge header locations at the top of the cartridge window, labeled as
                    // the code names them.
                    case 0xbfe8:
                        programLine.Comment += "; CART_NAME";
                        break;

                    case 0xbffc:
                        programLine.Comment += "; CART_DECADE";
                        break;

                    case 0xbffd:
                        programLine.Comment += "; CART_YEAR";
                        break;

                    case 0xbffe:
                        programLine.Comment += "; CART_START";
                        break;
                }
            }
        }

        public override bool IsProgramCodeDirty()
        {
            // Reports whether the disassembly must be rebuilt. Each check compares a value with
            // the one kept from the previous call and then stores the current value, so any single
            // change makes exactly one call return true.
            bool dirty = false;

            // This condition check helps to get the program code right after restarting a previous snapshot.
            
            if (!cpu.Program_InsidePreassembledCode())
                dirty = true;

            // We detect execution change of the pre-assembled program code, because we have to switch between system-ROM and game.

            if (prevGameRunning != gameRunning)
                dirty = true;

            prevGameRunning = gameRunning;

            // To detect the dirty state of interrupts we have to see if any vector was set.

            if (interruptVectorSetCountCurr != interruptVectorSetCountPrev)
                dirty = true;

            interruptVectorSetCountPrev = interruptVectorSetCountCurr;

            // Detect bank-switching changes.

            if (activeBank1 != prevActiveBank1 || activeBank2 != prevActiveBank2)
                dirty = true;

            // The previous-bank fields start at 0, matching the initial banks, so the first call
            // does not report a bank change.
            prevActiveBank1 = activeBank1;
            prevActiveBank2 = activeBank2;

            return dirty;
        }

        public override string GetDebugTitle()
        {
            // Only addresses from 0xFC00 up count as BIOS; the charset area and all lower
            // addresses are reported as the cartridge. For the switched layout the title shows
            // both banks, for example 'Cartridge: Bank 2-1'.
            if (cpu.ProgramCounter() >= ROM_SYSTEM_START)
                return "BIOS";

            return "Cartridge" + (cartridgeType == CARTRIDGE_2x4x4_1x8K ? ": Bank " + activeBank1.ToString() + "-" + activeBank2.ToString() : "");
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // With a snapshot, the comparison console is built once, initialized without a
            // cartridge and given this console's cartridgeType, so its SetSnapshot reads the bank
            // bytes exactly when GetSnapshot wrote them; the snapshot is reloaded into it on every
            // call.
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Atari_5200(programElem);
                    checkState.Initialize((byte[])null);
                    checkState.cartridgeType = cartridgeType;
                }

                checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;

            // Page 0 fills the last four preset entries of dataBlock, which must therefore hold at
            // least four, before the CPU status is added.
            if (index == 0)
            {
                dataBlock[dataBlock.Count - 4].Data = "Time (sec)";
                // Seconds are the 16-bit clock divided by 60 frames: HI 0x01 and LO 0x2C give 300
                // / 60 = '5.00', and Real time shows '$012C'. Both entries are flagged changed by
                // comparing only the LO byte with the snapshot.
                dataBlock[dataBlock.Count - 4].Value = ((float)(memory.ReadByte(RTCLOCK_HI) * 256 + memory.ReadByte(RTCLOCK_LO)) / (float)FRAMES_PER_SECOND).ToString("0.00");
                dataBlock[dataBlock.Count - 4].Status = checkState != null && memory.ReadByte(RTCLOCK_LO) != checkState.memory.ReadByte(RTCLOCK_LO) ? true : false;

                dataBlock[dataBlock.Count - 3].Data = "Real time";
                dataBlock[dataBlock.Count - 3].Value = "$" + (memory.ReadByte(RTCLOCK_HI) * 256 + memory.ReadByte(RTCLOCK_LO)).ToString("X4");
                dataBlock[dataBlock.Count - 3].Status = checkState != null && memory.ReadByte(RTCLOCK_LO) != checkState.memory.ReadByte(RTCLOCK_LO) ? true : false;

                dataBlock[dataBlock.Count - 2].Data = "Critical sect";
                dataBlock[dataBlock.Count - 2].Value = memory.ReadByte(CRITIC) != 0? "On" : "Off";
                dataBlock[dataBlock.Count - 2].Status = checkState != null && memory.ReadByte(CRITIC) != checkState.memory.ReadByte(CRITIC) ? true : false;

                dataBlock[dataBlock.Count - 1].Data = "Attract mode";
                dataBlock[dataBlock.Count - 1].Value = memory.ReadByte(ATRACT) != 0 ? "On" : "Off";
                dataBlock[dataBlock.Count - 1].Status = checkState != null && memory.ReadByte(ATRACT) != checkState.memory.ReadByte(ATRACT) ? true : false;
            }

            // Each page passes the matching component of the comparison console, or null, so the
            // component can flag values that differ; unknown pages return false.
            switch (index)
            {
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null? checkState.cpu : null);

                case 1:
                    return antic.GetStatus(dataBlock, checkState != null ? checkState.antic : null, checkState != null ? checkState.gtia : null);

                case 2:
                    return antic.GetPlayfield(dataBlock, checkState != null ? checkState.antic : null);

                case 3:
                    return pokey.GetStatus(dataBlock, checkState != null ? checkState.pokey : null);
            }

            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            // Titles use the same page numbers as GetDataBlock; other pages get an empty title.
            switch (index)
            {
                case 0:
                    return "CPU - MOS6502";

                case 1:
                    return "ANTIC/GTIA";

                case 2:
                    return "Playfield";

                case 3:
                    return "POKEY";
            }

            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override string GetStatus()
        {
            // Returns null until a sound object exists. The result is tab-separated rows tagged
            // TEXT or BAR: a header, per-channel event counts, absolute last volumes and relative
            // played time.
            if (sound == null) return null;

            string str = "";

            // Add event bars to status string

            str += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            str += "TEXT:";

            for (int i = 0; i < sound.channel.Count; i++)
                str += sound.channel[i].GetEventCount().ToString() + "\t";

            str += "\nBAR:";

            // Volumes are formatted in the invariant culture, so the decimal separator does not
            // follow the host locale.
            for (int i = 0; i < sound.channel.Count; i++)
                str += Math.Abs(sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
            
            // Add played time to status string

            str += "\nTEXT:";

            // Played time is shown relative to the channel furthest behind: times of 10.4 and 12.9
            // give '000' and '002'. channel[0] is read directly, so at least one channel must
            // exist.
            double minTime = sound.channel[0].playedTime;

            for (int i = 1; i < sound.channel.Count; i++)
                if (sound.channel[i].playedTime < minTime)
                    minTime = sound.channel[i].playedTime;

            for (int i = 0; i < sound.channel.Count; i++)
                str += ((int)(sound.channel[i].playedTime - minTime)).ToString("D3") + "\t";

            return str;
        }

        //
        // Snapshot and restore
        //

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // Both the device ID and the release must match; any other pair is rejected.
            if (deviceID == DEVICE_ID && release == RELEASE)
                return true;

            return false;
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            // This field order is the exact order SetSnapshot reads: device ID, release, vector
            // count, gameRunning, the two bank bytes only for the switched layout, then cpu,
            // ANTIC, GTIA, POKEY, memory, display and sound.
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(interruptVectorSetCountCurr);
            snapshot.Write(gameRunning);

            if(cartridgeType == CARTRIDGE_2x4x4_1x8K)
            {
                snapshot.Write(activeBank1);
                snapshot.Write(activeBank2);
            }

            // The && chain stops at the first component that fails, leaving later components
            // unwritten and the result false; the snapshot is closed either way.
            if (cpu.GetSnapshot(snapshot) &&
                antic.GetSnapshot(snapshot) &&
                gtia.GetSnapshot(snapshot) &&
                pokey.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot))
                result = true;

            snapshot.Close();

            return result;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;
            // Local copy of the old flag, separate from the field IsProgramCodeDirty uses, so the
            // transition can be detected after reading.
            bool prevGameRunning = gameRunning;

            // The device ID and release bytes are read and discarded.
            snapshot.ReadByte();
            snapshot.ReadByte();
            interruptVectorSetCountCurr = snapshot.ReadUInt();
            gameRunning = snapshot.ReadBoolean();

            // A snapshot that switches into or out of game execution calls the matching GTIA hook
            // before any component state is restored.
            if (!prevGameRunning && gameRunning)
                GameStarted();
            else if (prevGameRunning && !gameRunning)
                GameRestarted();

            // Bank bytes are read only when this console's own layout is the switched one, so the
            // snapshot must come from the same cartridge type or every later field is read at the
            // wrong offset.
            if (cartridgeType == CARTRIDGE_2x4x4_1x8K)
            {
                activeBank1 = snapshot.ReadByte();
                activeBank2 = snapshot.ReadByte();
            }

            if (cpu.SetSnapshot(snapshot) &&
                antic.SetSnapshot(snapshot) &&
                gtia.SetSnapshot(snapshot) &&
                pokey.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) &&
                sound.SetSnapshot(snapshot))
                result = true;

            snapshot.Close();

            return result;
        }

        // 
        // Event functions
        //

        void Check_BankSwitch(uint location)
        {
            // Accessing 0x4FF6 to 0x4FF9 selects bank 0 to 3 for the window at 0x4000, copied from
            // image offset bank * 0x1000. 0x5FF6 to 0x5FF9 does the same for 0x5000 from offset
            // 0x4000 + bank * 0x1000. Example: touching 0x5FF8 sets activeBank2 to 2 and copies
            // image bytes 0x6000-0x6FFF to 0x5000.
            if(cartridgeType == CARTRIDGE_2x4x4_1x8K)
            {
                switch (location)
                {
                    case 0x4ff6:
                        activeBank1 = 0;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0x0000, 0x1000);
                        break;
                    case 0x4ff7:
                        activeBank1 = 1;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0x1000, 0x1000);
                        break;
                    case 0x4ff8:
                        activeBank1 = 2;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0x2000, 0x1000);
                        break;
                    case 0x4ff9:
                        activeBank1 = 3;
                        memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0x3000, 0x1000);
                        break;
                    case 0x5ff6:
                        activeBank2 = 0;
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x1000, programROM, 0x4000, 0x1000);
                        break;
                    case 0x5ff7:
                        activeBank2 = 1;
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x1000, programROM, 0x5000, 0x1000);
                        break;
                    case 0x5ff8:
                        activeBank2 = 2;
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x1000, programROM, 0x6000, 0x1000);
                        break;
                    case 0x5ff9:
                        activeBank2 = 3;
                        memory.WriteArray(ROM_CARTRIDGE_START + 0x1000, programROM, 0x7000, 0x1000);
                        break;
                }
            }
        }

        public override void Memory_Reading(uint location)
        {
            // Reads and writes both trigger bank switching. Addresses from 0xC000 up then go to a
            // chip handler through the range checks; lower addresses need no further handling
            // here.
            if (cartridgeType == CARTRIDGE_2x4x4_1x8K)
                Check_BankSwitch(location);

            if (location >= 0xc000)
            {
                if (location < ANTIC_START)
                    gtia.Memory_Reading(location);
                else if (location < POKEY_START)
                    antic.Memory_Reading(location);
                else
                    pokey.Memory_Reading(location);
            }
        }

        public override void Memory_Writing(uint location)
        {
            // Uses the same routing as Memory_Reading, so a write to a switching address also
            // selects a bank.
            if (cartridgeType == CARTRIDGE_2x4x4_1x8K)
                Check_BankSwitch(location);

            if (location >= 0xc000)
            {
                if (location < ANTIC_START)
                    gtia.Memory_Writing(location);
                else if (location < POKEY_START)
                    antic.Memory_Writing(location);
                else
                    pokey.Memory_Writing(location);
            }
        }

        public void GameStarted()
        {
            // Forwarded only to GTIA; Run, Debug and SetSnapshot call this when gameRunning turns
            // true.
            gtia.GameStarted();
        }

        public void GameRestarted()
        {
            gtia.GameRestarted();
        }

        //
        // Execution & Debug
        //

        public override void Update()
        {
            // Per-frame chip updates run in a fixed order: ANTIC, then GTIA, then POKEY.
            antic.Update();
            gtia.Update();
            pokey.Update();
        }

        public override bool Run()
        {
            // The base check runs first; a false result runs no cycles.
            if (!base.Run())
                return false;

            // Per-frame budget of 29868 CPU cycles. cyclesLeft is local, so any overshoot from the
            // last step is dropped rather than carried into the next frame.
            int cyclesLeft = CPU_CYCLES_PER_FRAME, extraCycles;
            
            while (cyclesLeft > 0)
            {
                // A failing CPU step ends the frame with false.
                if (!cpu.Run())
                    return false;

                cyclesLeft -= cpu.cyclesSpent;

                // The first time the program counter falls below 0xFC00, the code treats the game
                // as started; this happens once because gameRunning then stays set.
                if (!gameRunning && cpu.ProgramCounter() < ROM_SYSTEM_START)
                {
                        GameStarted();
                        gameRunning = true;
                }

                // ANTIC gets twice the CPU cycles just spent and returns any extra cycles, which
                // are charged to the frame budget and to both CPU counters. Example: a 4-cycle
                // step runs ANTIC for 8 cycles; if it returns 3, the budget drops by 7 and POKEY
                // runs 7 cycles.
                if ((extraCycles = antic.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE)) > 0)
                {
                    cyclesLeft -= extraCycles;

                    cpu.cyclesSpent += extraCycles;
                    ((MOS6502)cpu).totalCyclesSpent += extraCycles;
                }

                // POKEY runs after the ANTIC adjustment, so it sees the same cycle count as the
                // CPU.
                pokey.Run(cpu.cyclesSpent);
            }

            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            // The same frame loop as Run, with break checks after each step.
            int cyclesLeft = CPU_CYCLES_PER_FRAME, extraCycles;

            while (cyclesLeft > 0)
            {
                if (!cpu.Run())
                    return false;

                cyclesLeft -= cpu.cyclesSpent;

                if (!gameRunning && cpu.ProgramCounter() < ROM_SYSTEM_START)
                {
                        GameStarted();
                        gameRunning = true;
                }

                if ((extraCycles = antic.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE)) > 0)
                {
                    cyclesLeft -= extraCycles;

                    cpu.cyclesSpent += extraCycles;
                    ((MOS6502)cpu).totalCyclesSpent += extraCycles;
                }

                pokey.Run(cpu.cyclesSpent);

                // A break is checked when the CPU is in the pre-execute state with an instruction
                // fetch pending, or when pre-execute is pending from another state. A break leaves
                // the rest of the frame budget unused but still returns true.
                if (cpu.state == MOS6502.STATE_PRE_EXEC_INS && cpu.pendingState == MOS6502.STATE_FETCH_INS)
                {
                    if (debugger.CheckBreak())
                        break;
                }
                else if (cpu.state != MOS6502.STATE_PRE_EXEC_INS && cpu.pendingState == MOS6502.STATE_PRE_EXEC_INS && debugger.CheckBreak())
                    break;
            }

            return true;
        }

        public override bool Terminate()
        {
            // There is nothing of its own to release; the base result is passed on.
            if (!base.Terminate())
                return false;

            return true;
        }
    }
}
