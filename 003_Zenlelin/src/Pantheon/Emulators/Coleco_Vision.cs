/*
 * Emulates a Z80-based console by wiring a 64 KB memory map, a video chip, one or two sound chips
 * and the controller ports into the Device lifecycle. Initialize builds the memory layout, loads
 * the embedded BIOS and the cartridge, then creates the CPU and peripherals. Run and Debug then
 * drive the CPU for one frame's worth of cycles, clocking the video chip and the optional second
 * sound chip after every CPU step. The CPU reaches the hardware through Port_Read and Port_Write,
 * which decode the port number, and through Memory_Reading and Memory_Writing, which swap
 * cartridge banks into 0xC000. Controller mode, SGM state and the banking flags are fields shared
 * by these paths, and snapshots save and restore them alongside each chip's state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using static Pantheon.Utils.BitLogic;
using static Pantheon.Utils.DOM;
using static Pantheon.Utils.Text;


namespace Pantheon.Emulators
{
    public class Coleco_Vision : Device
    {
        /// <summary>
        /// Written as the first two bytes of every snapshot and compared by CheckSnapshot, so a
        /// snapshot is accepted only by this device and this release of its layout.
        /// </summary>
        private const byte DEVICE_ID = 0x07;
        private const byte RELEASE = 0x01;

        private const int CPU_CLOCK_NTSC = 3584160;
        /// <summary>
        /// Cycles the CPU runs per displayed frame: 3584160 / 60 = 59736 at 60 Hz. Run and Debug
        /// choose this value or the PAL one based on tms9918A.pal.
        /// </summary>
        private const int CPU_CYCLES_PER_FRAME_NTSC = CPU_CLOCK_NTSC / 60;
        private const int CPU_CLOCK_PAL = 3568200;
        /// <summary>
        /// 3568200 / 50 = 71364 cycles per 50 Hz frame.
        /// </summary>
        private const int CPU_CYCLES_PER_FRAME_PAL = CPU_CLOCK_PAL / 50;

        /// <summary>
        /// The video chip is advanced three of its own cycles for each CPU cycle, so a 4-cycle
        /// instruction runs it for 12.
        /// </summary>
        private const int GFX_CYCLES_PER_CPU_CYCLE = 3;

        private const uint MEMORY_START = 0x0000;
        /// <summary>
        /// 0x10000 bytes covers the whole 16-bit address space, 0x0000–0xFFFF.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x10000;

        private const uint ROM_SYSTEM_START = 0x0000;
        /// <summary>
        /// The BIOS occupies 0x0000–0x1FFF. Initialize copies the embedded image here, and the SGM
        /// BIOS switch can replace it with writable memory.
        /// </summary>
        private const uint ROM_SYSTEM_AMOUNT = 0x2000;



        private const uint MEMORY_RAM_START = 0x6000;
        /// <summary>
        /// Seven further 1 KB copies of the RAM at 0x6000, so the original plus its mirrors fill
        /// 0x6000–0x7FFF (0x6000 + 8 × 0x400 = 0x8000). Port_Write calls RemoveAllMirrors when the
        /// SGM RAM is enabled.
        /// </summary>
        uint[] MEMORY_RAM_MIRRORS = new uint[] { 0x6400, 0x6800, 0x6C00, 0x7000, 0x7400, 0x7800, 0x7C00 };
        private const uint MEMORY_RAM_AMOUNT = 0x400;

        private const uint SGM_MEMORY_RAM_START = 0x2000;
        /// <summary>
        /// With the SGM enabled, 0x2000–0x7FFF becomes writable (0x2000 + 0x6000 = 0x8000), a span
        /// that includes the base RAM window.
        /// </summary>
        private const uint SGM_MEMORY_RAM_AMOUNT = 0x6000;

        /// <summary>
        /// Cartridges up to 32 KB fill 0x8000–0xFFFF directly. Larger ones are banked through
        /// 0xC000.
        /// </summary>
        private const uint ROM_CARTRIDGE_START = 0x8000;
        private const uint ROM_CARTRIDGE_AMOUNT = 0x8000;



        /// <summary>
        /// Port_Read, Port_Write and Disassemble compare these against the port number masked with
        /// 0xE0, so each stands for a 32-port range: 0xA0, for example, covers 0xA0–0xBF.
        /// </summary>
        private const byte PORT_VIDEO = 0xA0;
        private const byte PORT_SOUND = 0xE0;

        private const byte PORT_CTRL_KEYBOARD_MODE = 0x80;
        private const byte PORT_CTRL_JOYSTICK_MODE = 0xC0;

        /// <summary>
        /// Same value as PORT_SOUND. On the 0xE0–0xFF range, reads return the controllers and
        /// writes go to the sound chip.
        /// </summary>
        private const byte PORT_CONTROLLER_STATUS = 0xE0;

        /// <summary>
        /// The SGM ports below are matched on the full low 8 bits rather than the 0xE0 mask. All of
        /// them mask to 0x40 or 0x60, so they never collide with the ranged ports above.
        /// </summary>
        private const byte PORT_SUPER_GAME_MODULE = 0x53;

        private const byte PORT_AY_3_8910_ADDRESS = 0x50;
        private const byte PORT_AY_3_8910_WRITE = 0x51;
        private const byte PORT_AY_3_8910_READ = 0x52;

        /// <summary>
        /// When the SGM is present, bit 1 of the value written here chooses between the BIOS (set)
        /// and writable memory (clear) at 0x0000–0x1FFF.
        /// </summary>
        private const byte PORT_BIOS_SWITCH = 0x7F;


        /// <summary>
        /// Starts in joystick mode. Any write to 0x80–0x9F switches to keypad reads, and any write
        /// to 0xC0–0xDF switches back. The value is saved in snapshots and shown in the Misc data
        /// block.
        /// </summary>
        bool controllersJoystickMode = true;

        /// <summary>
        /// Set from attributes on the Controller element. mergedNumpad lets the keypad also be read
        /// on controller 2. combinedPaddle makes controller 2 read as a joystick while the type
        /// stays PADDLE. superActionController maps button3 and button4 onto two extra keypad
        /// codes.
        /// </summary>
        bool mergedNumpad = false;
        bool combinedPaddle = false;
        bool superActionController = false;

        /// <summary>
        /// superGameModule is fixed in Initialize from the SGM element. superGameModule_On and
        /// superGameModule_BIOS track the runtime state set through ports 0x53 and 0x7F, and they
        /// are written to snapshots only when superGameModule is true.
        /// </summary>
        bool superGameModule = false;
        bool superGameModule_On = false;
        bool superGameModule_BIOS = true;

        /// <summary>
        /// Set once in Initialize from the cartridge layout. Memory_Reading and Memory_Writing read
        /// them to decide which bank switching applies, and at most one of them is ever true.
        /// </summary>
        bool cartActivisionPCB = false;
        bool cartMegaCart = false;

        /// <summary>
        /// Host keys in the index order that keyboard.KeyDown reports: 0–9 are the digits, 10 is *
        /// and 11 is #, matching the cases in Port_Read.
        /// </summary>
        public Microsoft.Xna.Framework.Input.Keys[] KeyList =
        {
            Microsoft.Xna.Framework.Input.Keys.D0, // KEY_0
            Microsoft.Xna.Framework.Input.Keys.D1, // KEY_1
            Microsoft.Xna.Framework.Input.Keys.D2, // KEY_2
            Microsoft.Xna.Framework.Input.Keys.D3, // KEY_3
            Microsoft.Xna.Framework.Input.Keys.D4, // KEY_4
            Microsoft.Xna.Framework.Input.Keys.D5, // KEY_5
            Microsoft.Xna.Framework.Input.Keys.D6, // KEY_6
            Microsoft.Xna.Framework.Input.Keys.D7, // KEY_7
            Microsoft.Xna.Framework.Input.Keys.D8, // KEY_8
            Microsoft.Xna.Framework.Input.Keys.D9, // KEY_9
            Microsoft.Xna.Framework.Input.Keys.OemMinus, // KEY_*
            Microsoft.Xna.Framework.Input.Keys.OemPlus, // KEY_#
        };

        /// <summary>
        /// sn76489 is always created, while ay_3_8910 exists only when the SGM is configured, so
        /// every use of ay_3_8910 is null-checked.
        /// </summary>
        public TMS9918A tms9918A;
        public SN76489 sn76489;
        AY_3_8910 ay_3_8910;


        /// <summary>
        /// On-screen * and # buttons. Their Pressed flags override the keypad code that Port_Read
        /// builds from the keyboard.
        /// </summary>
        public Option padAstx, padHash;


        /// <summary>
        /// A second instance that GetDataBlock loads from a snapshot, so each displayed value can
        /// be flagged where it differs from the live machine. It is null when no snapshot is given.
        /// </summary>
        Coleco_Vision checkState;



        public Coleco_Vision(XmlElement programElem)
            : base(programElem)
        {
            // The default frame time is for 60 Hz, about 16.67 ms. Initialize switches it to 50 Hz
            // once the video chip reports PAL.
            FRAME_TIME_MS = 1000.0 / 60;

            padAstx = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "*", "Numpad * button");
            padHash = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "#", "Numpad # button");
        }

        /// <summary>
        /// Returns false if the base setup fails or the embedded BIOS cannot be read. A null
        /// programROM skips cartridge loading, which is how GetDataBlock builds its comparison
        /// instance.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
                return false;


            if (HasChild(programElem, "SGM"))
                superGameModule = true;


            memory = new Memory(this, MEMORY_AMOUNT, true);

            if (!HasChild(programElem, "NoRand"))
                memory.Randomize();

            // The whole map starts read-only. The next calls open only the RAM window, and
            // cartridge banking and the SGM ports open further ranges later.
            memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);

            // Opens ROM_SYSTEM_AMOUNT (0x2000) bytes from 0x6000, that is 0x6000–0x7FFF, the same
            // span covered by the 1 KB RAM and its seven mirrors.
            memory.SetReadWrite(MEMORY_RAM_START, ROM_SYSTEM_AMOUNT);
            memory.SetMirror(MEMORY_RAM_START, MEMORY_RAM_AMOUNT, MEMORY_RAM_MIRRORS);

            try
            {
                // The BIOS image is an embedded resource. Any exception in this block, including
                // one caused by a missing resource stream, makes Initialize return false.
                var curAssembly = Assembly.GetExecutingAssembly();
                var rom = curAssembly.GetManifestResourceStream("Pantheon.Emulators.BIOS.Coleco_Vision.rom");

                // biosROM is kept after loading because the SGM BIOS switch in Port_Write copies
                // it back into 0x0000.
                biosROM = new byte[rom.Length];
                rom.Read(biosROM, 0, (int)rom.Length);

                memory.WriteArray(ROM_SYSTEM_START, biosROM);
            }
            catch
            {
                return false;
            }


            if (programROM != null)
            {
                // 32 * 1024 = 0x8000, the size of the whole cartridge window.
                if (programROM.Length > 32 * 1024)
                {
                    // A cartridge over 32 KB is always banked.
                    // A leading 0x55 0xAA marks the linear layout, where the first 32 KB is mapped
                    // straight in and a later bank is copied to 0xC000.
                    if (programROM[0] == 0x55 && programROM[1] == 0xAA) // linear
                    {
                        cartActivisionPCB = true;
                        memory.WriteArray(0x8000, programROM, 0, 0x8000);
                        memory.WriteArray(0xC000, programROM, 0x4000, 0x4000);
                        // Opens 0xFF80–0xFFFF (128 bytes) for writes. Memory_Writing watches
                        // 0xFF90, 0xFFA0 and 0xFFB0 within this range to switch banks.
                        memory.SetReadWrite(0xff80, 128);
                    }
                    else // backwards
                    {
                        // In the backwards layout, the last 16 KB bank is fixed at 0x8000 and bank
                        // 0 sits at 0xC000 until Memory_Reading selects another. For a 128 KB
                        // cartridge, 0x1C000–0x1FFFF is copied to 0x8000.
                        cartMegaCart = true;
                        memory.WriteArray(0x8000, programROM, programROM.Length - 0x4000, 0x4000);
                        memory.WriteArray(0xC000, programROM, 0x0000, 0x4000);
                        // The bank count, rounded down, chooses how many top addresses become
                        // writable. For example, 8 banks (128 KB) open 0xFFF8–0xFFFF. A count
                        // other than 4, 8, 16 or 32 matches no case and leaves the top read-only.
                        switch (programROM.Length / 0x4000)
                        {
                            case 4:
                                memory.SetReadWrite(0xfffc, 4);
                                break;

                            case 8:
                                memory.SetReadWrite(0xfff8, 8);
                                break;

                            case 16:
                                memory.SetReadWrite(0xfff0, 16);
                                break;

                            case 32:
                                memory.SetReadWrite(0xffe0, 16);
                                break;
                        }
                    }               
                }
                else
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM);
            }


            cpu = new ZilogZ80(this, 1);


            // tms9918A.pal is read right after this to choose the clocks for both sound chips and
            // the frame time, so the video chip must be created first.
            tms9918A = new TMS9918A(this, false);


            // The sound chip is clocked at the region's CPU rate: 3584160 Hz for NTSC or 3568200
            // Hz for PAL.
            sn76489 = new SN76489(this, tms9918A.pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, 0, 1, 14);


            // Both controller and keyboard are configured from the same Controller child element.
            // keyboard also receives KeyList, so its indexes match the codes used in Port_Read.
            controller = new Controller(GetChild(programElem, "Controller"));


            keyboard = new Keyboard(GetChild(programElem, "Controller"), KeyList);


            if (superGameModule)
                ay_3_8910 = new AY_3_8910(this, tms9918A.pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, 0, 1, 14);


            if (tms9918A.pal)
                FRAME_TIME_MS = 1000.0 / 50;

            if (HasAttribute(GetChild(programElem, "Controller"), "mergedNumpad"))
                mergedNumpad = true;

            if (HasAttribute(GetChild(programElem, "Controller"), "superActionController"))
                superActionController = true;

            // combinedPaddle applies only to paddle setups, because Port_Read switches the type to
            // JOYSTICK around controller 2 reads and then restores PADDLE.
            if (controller.type == Controller.Type.PADDLE && HasAttribute(GetChild(programElem, "Controller"), "combined"))
                combinedPaddle = true;

            return true;
        }

        /// <summary>
        /// Converts executed CPU cycles to milliseconds by dividing by cycles per millisecond. For
        /// example, 3584160 cycles at the NTSC clock give 1000 ms. Returns 0 before Initialize has
        /// created the CPU.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
                return 0;

            return cpu.totalCyclesSpent / ((tms9918A.pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC) / 1000.0);
        }

        /// <summary>
        /// Shows the total CPU cycle count, or an empty string before the CPU exists.
        /// </summary>
        public override string GetRuntimeStatus()
        {
            if (cpu == null)
                return "";

            return cpu.totalCyclesSpent.ToString();
        }


        /// <summary>
        /// Control list 4 is the keypad: the base list is extended with *, # and the ten digits. *
        /// and # are inserted at 0 and 1, then digit i at position i pushes them down. The final
        /// order is 0–9, *, #, then the base entries, the same order as KeyList.
        /// </summary>
        public override List<Control> GetControls(int index)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    return base.GetControls(index);

                case 4:
                    var keyList = base.GetControls(index);
                    var keyAsterisk = new Control(Controller.Command.CUSTOM);
                    keyAsterisk.Title = "*";
                    keyAsterisk.Description = "Numpad * button";
                    keyAsterisk.Key = Pantheon.XNA.Input.KeyName(Microsoft.Xna.Framework.Input.Keys.OemMinus);
                    keyList.Insert(0, keyAsterisk);

                    var keyHash = new Control(Controller.Command.CUSTOM);
                    keyHash.Title = "#";
                    keyHash.Description = "Numpad # button";
                    keyHash.Key = Pantheon.XNA.Input.KeyName(Microsoft.Xna.Framework.Input.Keys.OemPlus);
                    keyList.Insert(1, keyHash);

                    for (int i = 0; i <= 9; i++)
                    {
                        var key = new Control(Controller.Command.CUSTOM);
                        key.Title = i.ToString();
                        key.Description = "Numpad " + i.ToString() + " button";
                        key.Key = i.ToString();
                        keyList.Insert(i, key);
                    }

                    return keyList;
            }

            return base.GetControls(index);
        }

        /// <summary>
        /// 0x01 marks a fresh press. Update turns it into 0x02 once per frame, and KeyReleased
        /// writes 0x03.
        /// </summary>
        public override void KeyPressed(int index)
        {
            keyboard.keyStatus[index] = 0x01;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 0x03;
        }


        /// <summary>
        /// The position in this list defines the 1-based indexes used by OptionPressed and
        /// OptionReleased: 1 is * and 2 is #.
        /// </summary>
        public override List<Option> GetOptions()
        {
            var options = new List<Option>();
            options.Add(padAstx);
            options.Add(padHash);
            return options;
        }

        /// <summary>
        /// For an option not in the list, IndexOf returns -1, giving index 0, which matches no case
        /// and is ignored. OptionReleased behaves the same way.
        /// </summary>
        public override void OptionPressed(Option option)
        {
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1:
                    padAstx.Pressed = true;
                    break;

                case 2:
                    padHash.Pressed = true;
                    break;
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
                case 1:
                    padAstx.Pressed = false;
                    break;

                case 2:
                    padHash.Pressed = false;
                    break;
            }
        }

        /// <summary>
        /// Disassembles the whole 64 KB address space, then annotates the listing with region
        /// markers and port names.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, 0x0000, MEMORY_AMOUNT);
            Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// Walks the listing once. It inserts a marker line before the instructions at 0x6000 and
        /// 0x8000 and appends port names to the comments of IN and OUT instructions.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                var programLine = programCode[i];
                // Locations are hex strings with a $ prefix.
                var location = HexToDec(programLine.location, "$");

                if (location == MEMORY_RAM_START)
                {
                    var newProgramLine = new ProgramLine();
                    newProgramLine.Location = "#####";
                    newProgramLine.Instruction = "RAM START";
                    newProgramLine.Comment = "";
                    newProgramLine.Time = "";
                    // Insert(i++) puts the marker at i and moves i onto the current line.
                    // programLine is therefore still annotated below, and the loop's own i++ then
                    // steps past it without revisiting the marker.
                    programCode.Insert(i++, newProgramLine);
                }

                if (location == ROM_CARTRIDGE_START)
                {
                    var newProgramLine = new ProgramLine();
                    newProgramLine.Location = "#####";
                    newProgramLine.Instruction = "CARTRIDGE ROM START";
                    newProgramLine.Comment = "";
                    newProgramLine.Time = "";
                    programCode.Insert(i++, newProgramLine);
                }


                // Uses the same 0xE0 masks as Port_Read and Port_Write, so 0xE0 names the
                // controller port on IN and the sound port on OUT. For a port of 0xFC, 0xFC & 0xE0
                // = 0xE0 and bit 1 is clear, so the line is labelled controller 1.
                if (programLine.Instruction.StartsWith("IN"))
                {
                    var port = (uint)FindHex(programLine.Instruction, "($");

                    switch (port & 0xE0)
                    {
                        case PORT_VIDEO:
                            programLine.Comment += "; PORT_VIDEO " + (port & 0x01);
                            break;

                        case PORT_CONTROLLER_STATUS:
                            programLine.Comment += "; CONTROLLER_STATUS " + (((port & 0x02) == 0) ? "1" : "2");
                            break;
                    }
                }

                if (programLine.Instruction.StartsWith("OUT"))
                {
                    var port = (uint)FindHex(programLine.Instruction, "($");

                    switch (port & 0xE0)
                    {
                        case PORT_VIDEO:
                            programLine.Comment += "; PORT_VIDEO " + (port & 0x01);
                            break;

                        case PORT_SOUND:
                            programLine.Comment += "; PORT_SOUND ";
                            break;

                        case PORT_CTRL_KEYBOARD_MODE:
                            programLine.Comment += "; CTRL_KEYBOARD_MODE";
                            break;

                        case PORT_CTRL_JOYSTICK_MODE:
                            programLine.Comment += "; CTRL_JOYSTICK_MODE";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The listing counts as stale whenever the CPU is executing outside the code that was
        /// disassembled in advance.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool isDirty = false;

            if (!cpu.Program_InsidePreassembledCode())
                isDirty = true;

            return isDirty;
        }


        public override string GetDebugTitle()
        {
            // Integer division rounds down, so a 24576-byte cartridge shows as 24KB.
            return "Cartridge:" + ((programROM.Length / 1024).ToString()) + "KB";
        }

        /// <summary>
        /// Indexes 0–3 match the blocks that GetDataBlock fills. Any other index gives an empty
        /// title.
        /// </summary>
        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - ZilogZ80";

                case 1:
                    return "TMS9918A";

                case 2:
                    return "Sprites";

                case 3:
                    return "Misc";
            }

            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        /// <summary>
        /// When a snapshot is passed, a cartridge-less second instance is built once and reloaded
        /// from the snapshot on each call. Each chip's GetStatus then receives its counterpart to
        /// compare against. Without a snapshot, the comparison instance is dropped and nothing is
        /// flagged.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Coleco_Vision(programElem);
                    // The cast picks the byte[] overload for null, so no cartridge is loaded into
                    // the comparison instance.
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
                    return tms9918A.GetStatus(dataBlock, checkState != null ? checkState.tms9918A : null);

                case 2:
                    return tms9918A.GetSpriteStatus(dataBlock, checkState != null ? checkState.tms9918A : null);

                // The Misc block fills an entry that dataBlock must already hold. Status is true
                // when the live controller mode differs from the snapshot's.
                case 3:
                    {
                        int i = -1;
                        dataBlock[++i].Data = "Controller Mode";
                        dataBlock[i].Value = controllersJoystickMode ? "Joystick" : "Keyboard";
                        dataBlock[i].Status = checkState != null ? controllersJoystickMode != checkState.controllersJoystickMode : false;
                    }
                    return true;
            }

            // Unknown indexes return false.
            return false;
        }

        /// <summary>
        /// Builds tab-separated text for the status display: a header, each sound channel's event
        /// count, each channel's last volume change as a bar, and each channel's played time
        /// relative to the earliest one. Returns null while sound is null.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null)
                return null;

            string status = "";

            status += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";

            status += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
                status += sound.channel[i].GetEventCount().ToString() + "\t";

            status += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
                status += Math.Abs(sound.channel[i].lastChangedVolume).ToString("", System.Globalization.CultureInfo.InvariantCulture) + "\t";

            status += "\nTEXT:";
            // Times are shown relative to the channel furthest behind, so times of 105.7 and 100.2
            // print as 005 and 000. Channel 0 must exist, since it seeds the minimum.
            var zeroPoint = sound.channel[0].playedTime;

            for (int i = 1; i < sound.channel.Count; i++)
            {
                if (sound.channel[i].playedTime < zeroPoint)
                    zeroPoint = sound.channel[i].playedTime;
            }

            for (int i = 0; i < sound.channel.Count; i++)
                status += ((int)(sound.channel[i].playedTime - zeroPoint)).ToString("D3") + "\t";

            return status;
        }


        /// <summary>
        /// Accepts only snapshots whose header bytes equal DEVICE_ID 0x07 and RELEASE 0x01.
        /// </summary>
        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        /// <summary>
        /// The write order here is the stream layout that SetSnapshot reads back: the header, the
        /// controller mode, the two SGM flags only when the SGM is configured, then cpu, video,
        /// sound chip, the second sound chip if present, memory, display and sound. A snapshot can
        /// therefore only be read by an instance with the same SGM setting.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(controllersJoystickMode);
            if (superGameModule)
            {
                snapshot.Write(superGameModule_On);
                snapshot.Write(superGameModule_BIOS);
            }

            // && stops at the first component that fails, so later components are not written. The
            // snapshot is closed either way, and false is returned.
            if (cpu.GetSnapshot(snapshot) &&
                tms9918A.GetSnapshot(snapshot) &&
                sn76489.GetSnapshot(snapshot) &&
                (ay_3_8910 == null || ay_3_8910.GetSnapshot(snapshot)) &&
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

            // The header bytes are read only to reach the payload. Matching them is left to
            // CheckSnapshot.
            var deviceID = snapshot.ReadByte();
            var release = snapshot.ReadByte();

            controllersJoystickMode = snapshot.ReadBoolean();
            if (superGameModule)
            {
                superGameModule_On = snapshot.ReadBoolean();
                superGameModule_BIOS = snapshot.ReadBoolean();
            }

            if (cpu.SetSnapshot(snapshot) &&
                tms9918A.SetSnapshot(snapshot) &&
                sn76489.SetSnapshot(snapshot) &&
                (ay_3_8910 == null || ay_3_8910.SetSnapshot(snapshot)) &&
                memory.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) &&
                sound.SetSnapshot(snapshot))
            {
                success = true;
            }

            snapshot.Close();

            return success;
        }


        /// <summary>
        /// Decodes reads by 0xE0 range. 0xA0–0xBF read the video chip. 0xE0–0xFF read a controller,
        /// with bit 1 clear for controller 1 and set for controller 2. Other ports return the
        /// second sound chip at 0x52 when the SGM is present, and 0xFF otherwise.
        /// </summary>
        public override byte Port_Read(uint index)
        {
            switch (index & 0xE0)
            {
                case PORT_VIDEO: // $A0~$BF
                    return tms9918A.Port_Reading((int)index & 0x01);

                case PORT_CONTROLLER_STATUS: // $E0~$FF
                    {
                        byte data = 0x00;

                        // In joystick mode each direction and the fire button is passed negated,
                        // so a pressed input gives a clear bit and an idle one a set bit. The two
                        // fixed true flags and the final false are constant bits of the returned
                        // byte.
                        if ((index & 0x02) == 0)
                        {
                            if (controllersJoystickMode)
                            {
                                switch (controller.type)
                                {
                                    case Controller.Type.JOYSTICK:
                                        data = GetByte(
                                            !controller.player[0].up,
                                            !controller.player[0].right,
                                            !controller.player[0].down,
                                            !controller.player[0].left,
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button2 : !controller.player[0].button1,
                                            false);
                                        break;

                                    // Paddle and trackball report movement by subtracting from a
                                    // byte built with the six leading flags set: 0x10 for one
                                    // direction, 0x30 for the other, and nothing when idle.
                                    case Controller.Type.PADDLE:
                                        data = GetByte(
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button1 : !controller.player[0].button3,
                                            false);

                                        if (controller.player[0].left || controller.player[0].up)
                                            data -= 0x10;
                                        else if (controller.player[0].right || controller.player[0].down)
                                            data -= 0x30;
                                        break;

                                    case Controller.Type.TRACKBALL:
                                        data = GetByte(
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button2 : !controller.player[0].button1,
                                            false);

                                        if (controller.player[0].left)
                                            data -= 0x10;
                                        else if (controller.player[0].right)
                                            data -= 0x30;
                                        break;
                                }
                            }
                            else
                            {
                                // keyBits holds the 4-bit keypad code, where 0x0F means no key.
                                // KeyDown returns an index in KeyList order, so key 5 gives 0x03.
                                // Later assignments win: the on-screen * and # options override
                                // the keyboard, and the extra controller buttons override both.
                                var keyBits = (byte)0x0f;

                                switch (keyboard.KeyDown())
                                {
                                    case 0:
                                        keyBits = 0x0a; // %1010
                                        break;

                                    case 1:
                                        keyBits = 0x0d; // %1101
                                        break;

                                    case 2:
                                        keyBits = 0x07; // %0111
                                        break;

                                    case 3:
                                        keyBits = 0x0c; // %1100
                                        break;

                                    case 4:
                                        keyBits = 0x02; // %0010
                                        break;

                                    case 5:
                                        keyBits = 0x03; // %0011
                                        break;

                                    case 6:
                                        keyBits = 0x0e; // %1110
                                        break;

                                    case 7:
                                        keyBits = 0x05; // %0101
                                        break;

                                    case 8:
                                        keyBits = 0x01; // %0001
                                        break;

                                    case 9:
                                        keyBits = 0x0b; // %1011
                                        break;

                                    case 10:
                                        keyBits = 0x09; // *, %1001
                                        break;

                                    case 11:
                                        keyBits = 0x06; // #, %0110
                                        break;
                                }

                                if (padAstx.Pressed)
                                    keyBits = 0x09;

                                if (padHash.Pressed)
                                    keyBits = 0x06;

                                // With the extra-button controller, button3 and button4 produce
                                // codes 0x08 and 0x04, which no keypad key uses.
                                if (superActionController)
                                {
                                    if (controller.player[0].button3)
                                        keyBits = 0x08;

                                    if (controller.player[0].button4)
                                        keyBits = 0x04;
                                }


                                // The four code bits fill the first four flags without negation,
                                // since the codes already use 0x0F for idle. The fire flag reads a
                                // different button than in joystick mode, and the button depends
                                // on the controller type.
                                switch (controller.type)
                                {
                                    case Controller.Type.JOYSTICK:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button1 : !controller.player[0].button2,
                                            false);
                                        break;

                                    case Controller.Type.PADDLE:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button2 : !controller.player[0].button4,
                                            false);
                                        break;

                                    case Controller.Type.TRACKBALL:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[0].button1 : !controller.player[0].button2,
                                            false);
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // With combinedPaddle, controller 2 is read as a joystick.
                            // controller.type is switched here and set back to PADDLE at the end
                            // of this branch.
                            if (combinedPaddle)
                                controller.type = Controller.Type.JOYSTICK;

                            if (controllersJoystickMode)
                            {
                                switch (controller.type)
                                {
                                    case Controller.Type.JOYSTICK:
                                        data = GetByte(
                                            !controller.player[1].up,
                                            !controller.player[1].right,
                                            !controller.player[1].down,
                                            !controller.player[1].left,
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[1].button2 : !controller.player[1].button1,
                                            false);
                                        break;

                                    case Controller.Type.PADDLE:
                                        data = GetByte(
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[1].button1 : !controller.player[0].button1,
                                            false);

                                        if (controller.player[1].left || controller.player[1].up)
                                            data -= 0x10;
                                        else if (controller.player[1].right || controller.player[1].down)
                                            data -= 0x30;
                                        break;

                                    case Controller.Type.TRACKBALL:
                                        data = GetByte(
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            false);

                                        if (controller.player[0].down)
                                            data -= 0x10;
                                        else if (controller.player[0].up)
                                            data -= 0x30;
                                        break;
                                }
                            }
                            else
                            {
                                // Controller 2's keypad is read only when mergedNumpad is set.
                                // Otherwise it reports 0x0F, meaning no key, unless an extra
                                // controller button is held.
                                var keyBits = (byte)0x0f;

                                if (mergedNumpad)
                                {
                                    switch (keyboard.KeyDown())
                                    {
                                        case 0:
                                            keyBits = 0x0a; // %1010
                                            break;

                                        case 1:
                                            keyBits = 0x0d; // %1101
                                            break;

                                        case 2:
                                            keyBits = 0x07; // %0111
                                            break;

                                        case 3:
                                            keyBits = 0x0c; // %1100
                                            break;

                                        case 4:
                                            keyBits = 0x02; // %0010
                                            break;

                                        case 5:
                                            keyBits = 0x03; // %0011
                                            break;

                                        case 6:
                                            keyBits = 0x0e; // %1110
                                            break;

                                        case 7:
                                            keyBits = 0x05; // %0101
                                            break;

                                        case 8:
                                            keyBits = 0x01; // %0001
                                            break;

                                        case 9:
                                            keyBits = 0x0b; // %1011
                                            break;

                                        case 10:
                                            keyBits = 0x09; // *, %1001
                                            break;

                                        case 11:
                                            keyBits = 0x06; // #, %0110
                                            break;
                                    }

                                    if (padAstx.Pressed)
                                        keyBits = 0x09;

                                    if (padHash.Pressed)
                                        keyBits = 0x06;
                                }

                                if (superActionController)
                                {
                                    if (controller.player[1].button3)
                                        keyBits = 0x08;

                                    if (controller.player[1].button4)
                                        keyBits = 0x04;
                                }


                                switch (controller.type)
                                {
                                    case Controller.Type.JOYSTICK:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[1].button1 : !controller.player[1].button2,
                                            false);
                                        break;

                                    case Controller.Type.PADDLE:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[1].button2 : !controller.player[0].button2,
                                            false);
                                        break;

                                    case Controller.Type.TRACKBALL:
                                        data = GetByte(
                                            IsSet(0x01, keyBits),
                                            IsSet(0x02, keyBits),
                                            IsSet(0x04, keyBits),
                                            IsSet(0x08, keyBits),
                                            true,
                                            true,
                                            controller.swappedButtons ? !controller.player[1].button1 : !controller.player[1].button2,
                                            false);
                                        break;
                                }
                            }

                            if (combinedPaddle)
                                controller.type = Controller.Type.PADDLE;
                        }

                        return data;
                    }

                // Port 0x52 falls here because 0x52 & 0xE0 = 0x40. Without the SGM, or for any
                // other port in these ranges, the read returns 0xFF.
                default: // $00~$9F, $C0~$DF
                    {
                        if (superGameModule)
                        {
                            var low8BitsPortAddr = (index & 0xFF);

                            switch (low8BitsPortAddr)
                            {
                                case PORT_AY_3_8910_READ:
                                    if (ay_3_8910 != null)
                                        return (ay_3_8910.Read());
                                    break;
                            }
                        }
                    }
                    break;
            }

            return 0xFF;
        }

        /// <summary>
        /// The 0xE0-range switch and the SGM low-byte switch both run for every write. The SGM
        /// ports all mask to 0x40 or 0x60, so for any given port only one of the two acts.
        /// </summary>
        public override void Port_Write(uint index, byte val)
        {
            var highPort = index & 0xE0;

            switch (highPort)
            {
                case PORT_VIDEO: // $A0~$BF
                    tms9918A.Port_Writing((int)index & 0x01, val);
                    break;

                case PORT_SOUND: // $E0~$FF
                    sn76489.Write(val);
                    break;

                // Any write in 0x80–0x9F or 0xC0–0xDF switches the controller mode, whatever value
                // is written.
                case PORT_CTRL_KEYBOARD_MODE: // $80~$9F
                    controllersJoystickMode = false;
                    break;

                case PORT_CTRL_JOYSTICK_MODE: // $C0~$DF
                    controllersJoystickMode = true;
                    break;
            }

            if (superGameModule)
            {
                var low8BitsPortAddr = (index & 0xFF);

                switch (low8BitsPortAddr)
                {
                    // Writes to the read port are ignored.
                    case PORT_AY_3_8910_READ:
                        break;

                    case PORT_SUPER_GAME_MODULE:
                        // Writing 1 enables the SGM RAM: 0x2000–0x7FFF becomes writable and the
                        // RAM mirrors are removed. superGameModule_On stops later writes of 1 from
                        // repeating this. Any other value only logs a debug message.
                        if (val == 1)
                        {
                            if (!superGameModule_On)
                            {
                                memory.SetReadWrite(SGM_MEMORY_RAM_START, SGM_MEMORY_RAM_AMOUNT);
                                memory.RemoveAllMirrors();

                                superGameModule_On = true;
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("SGM disable not supported!");
                        }
                        break;

                    // Port 0x50 passes the value to Select and port 0x51 passes it to Write on the
                    // second sound chip. Both are skipped when that chip does not exist.
                    case PORT_AY_3_8910_ADDRESS:
                        if (ay_3_8910 != null)
                            ay_3_8910.Select(val);
                        break;

                    case PORT_AY_3_8910_WRITE:
                        if (ay_3_8910 != null)
                            ay_3_8910.Write(val);
                        break;

                    case PORT_BIOS_SWITCH:
                        // Only a change of bit 1 has an effect. Clearing it while the BIOS is
                        // mapped opens 0x0000–0x1FFF for writes. Setting it again copies biosROM
                        // back and makes the range read-only, overwriting anything written there
                        // in the meantime. Writing the same state again does nothing.
                        if (IsSet(0x02, val) == false && superGameModule_BIOS == true)
                        {
                            superGameModule_BIOS = false;

                            memory.SetReadWrite(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);
                        }
                        else if (IsSet(0x02, val) == true && superGameModule_BIOS == false)
                        {
                            superGameModule_BIOS = true;

                            memory.WriteArray(ROM_SYSTEM_START, biosROM);
                            memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);
                        }
                        break;
                }
            }
            else if (index == PORT_SUPER_GAME_MODULE)
            {
                // Without the SGM configured, a write to port 0x53 only logs a debug message.
                System.Diagnostics.Debug.WriteLine("SGM not supported!");
            }
        }

        /// <summary>
        /// With the backwards layout, a read at 0xFFC0 or above selects a 16 KB bank for 0xC000,
        /// where bank = (location − 0xFFC0) mod bank count. For a 128 KB cartridge (8 banks),
        /// reading 0xFFC9 gives 9 mod 8 = 1 and copies 0x4000–0x7FFF to 0xC000. The copy is
        /// repeated on every such read, even when that bank is already in place.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            if (cartActivisionPCB == false && cartMegaCart == true && location >= 0xFFC0) // mega cart
            {
                var cartBankCount = programROM.Length / 0x4000;

                var cartBank = (int)(location - 0xFFC0) % cartBankCount;

                memory.WriteArray(0xC000, programROM, cartBank * 0x4000, 0x4000);
            }
        }

        /// <summary>
        /// With the linear layout, a write to 0xFF90, 0xFFA0 or 0xFFB0 copies the 16 KB bank at
        /// offset 0x4000, 0x8000 or 0xC000 to 0xC000. Other addresses, and the backwards layout, do
        /// nothing here.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (cartActivisionPCB == true)
            {
                switch (location)
                {
                    case 0xFF90:
                        memory.WriteArray(0xC000, programROM, 0x04000, 0x4000);
                        break;

                    case 0xFFA0:
                        memory.WriteArray(0xC000, programROM, 0x08000, 0x4000);
                        break;

                    case 0xFFB0:
                        memory.WriteArray(0xC000, programROM, 0x0c000, 0x4000);
                        break;
                }
            }
        }

        /// <summary>
        /// Called once per frame. It promotes keys pressed this frame from status 0x01 to 0x02,
        /// then raises a CPU interrupt while any paddle or trackball direction is held by either
        /// player.
        /// </summary>
        public override void Update()
        {
            // Each pass rewrites the key that KeyPressed reports, and the loop ends once
            // KeyPressed returns -1. KeyPressed is called twice per pass: once to test and once to
            // index.
            while (keyboard.KeyPressed() != -1)
                keyboard.keyStatus[keyboard.KeyPressed()] = 0x02;

            if (controller.type == Controller.Type.PADDLE ||
                controller.type == Controller.Type.TRACKBALL)
            {
                if (controller.player[0].left || controller.player[0].right || controller.player[0].up || controller.player[0].down ||
                    controller.player[1].left || controller.player[1].right || controller.player[1].up || controller.player[1].down)
                    cpu.ChangeState(ZilogZ80.State.INT);
            }
        }

        /// <summary>
        /// Runs one frame of CPU cycles once base.Run allows it. After each CPU step, the video
        /// chip runs three cycles per CPU cycle and the second sound chip runs the same count as
        /// the CPU. The last step can overshoot and leave cycleCount below zero, and that excess is
        /// not carried into the next frame. A false from the CPU aborts the frame.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
                return false;

            var cycleCount = tms9918A.pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;

            while (cycleCount > 0)
            {
                if (!cpu.Run())
                    return false;

                cycleCount -= cpu.cyclesSpent;

                tms9918A.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);

                if (ay_3_8910 != null)
                    ay_3_8910.Run(cpu.cyclesSpent);
            }

            return true;
        }


        /// <summary>
        /// Uses the same frame loop as Run, but after each CPU step asks the debugger whether to
        /// stop at an instruction boundary: when the CPU is idle and about to fetch, or about to go
        /// idle. A break ends the frame early and still returns true.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            var cycleCount = tms9918A.pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;

            while (cycleCount > 0)
            {
                if (!cpu.Run())
                    return false;

                cycleCount -= cpu.cyclesSpent;

                tms9918A.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);

                if (ay_3_8910 != null)
                    ay_3_8910.Run(cpu.cyclesSpent);


                if (cpu.state == ZilogZ80.State.IDLE && cpu.pendingState == ZilogZ80.State.FETCH)
                {
                    if (debugger.CheckBreak())
                        break;
                }
                else if (cpu.state != ZilogZ80.State.IDLE && cpu.pendingState == ZilogZ80.State.IDLE)
                {
                    if (debugger.CheckBreak())
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Only delegates to base.Terminate; no device-specific cleanup happens here.
        /// </summary>
        public override bool Terminate()
        {
            if (!base.Terminate())
                return false;

            return true;
        }
    }
}
