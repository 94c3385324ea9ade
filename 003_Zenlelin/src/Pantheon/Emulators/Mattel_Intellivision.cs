/*
 * Emulates a console built from a GI_CP1600 CPU, an AY_3_8900 and an AY_3_8914 on a 64K-word
 * memory stored as two bytes per word, so word address w lives at byte offsets 2w and 2w+1.
 * Initialize must run first: it builds the memory map, loads both BIOS images and the cartridge
 * sectors, and creates the CPU, chips and input devices that every other method uses. During Run
 * the CPU touches memory, and the Memory_Reading and Memory_Writing hooks route odd-byte accesses
 * to chip registers, the controllers or mirrored graphics RAM. Snapshots, status panels and the
 * debug listing all read the same components in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Reflection;
using Microsoft.Xna.Framework.Input;

namespace Pantheon.Emulators
{
    public class Mattel_Intellivision : Emulators.Device
    {
        /// <summary>
        /// Written as the two-byte snapshot header by GetSnapshot and compared by CheckSnapshot.
        /// </summary>
        const byte DEVICE_ID = 14;
        const byte RELEASE = 1;

        /// <summary>
        /// CPU cycles per second; GetCurrentTimeMS divides by it and Run budgets one sixtieth of it
        /// per frame.
        /// </summary>
        const int CPU_CLOCK = 896040;
        /// <summary>
        /// Integer division gives 14934 cycles per frame.
        /// </summary>
        const int CPU_CYCLES_PER_FRAME = CPU_CLOCK / 60; // cycles / 60 frames
        /// <summary>
        /// The chips are stepped by four times the CPU cycles spent, in both Run and Debug.
        /// </summary>
        const int SYSTEM_CLOCK_MULTIPLIER = 4;

        /// <summary>
        /// Region constants are word addresses; every use in memory calls multiplies them by two to
        /// get byte offsets.
        /// </summary>
        const uint MEMORY_START = 0x00000; //= 0 
        const uint MEMORY_AMOUNT = 0x10000; //= 65536
        /// <summary>
        /// Scratchpad words 0x100 to 0x1EF end exactly where the AY_3_8914 range starts at 0x1F0.
        /// </summary>
        const uint RAM_SCRATCHPAD_START = 0x00100; //= 256
        const uint RAM_SCRATCHPAD_AMOUNT = 0x00F0; //= 240
        const uint RAM_SYSTEM_START = 0x00200; //= 512
        const uint RAM_SYSTEM_AMOUNT = 0x0160; //= 352
        const uint ROM_SYSTEM_START = 0x01000; //= 4096
        const uint ROM_SYSTEM_AMOUNT = 0x01000; //= 4096
        const uint ROM_GRAPHICS_START = 0x03000;//= 12288
        const uint ROM_GRAPHICS_AMOUNT = 0x00800; //= 2048
        const uint RAM_GRAPHICS_START = 0x03800; //= 14336
        const uint RAM_GRAPHICS_AMOUNT = 0x0200; //= 512
        /// <summary>
        /// The three mirror blocks follow the 0x200-word graphics RAM at 0x3800 back to back, up to
        /// word 0x3FFF.
        /// </summary>
        const uint RAM_GRAPHICS_MIRROR1 = 0x3A00; //=14848 // mirrors the RAM_GRAPHICS
        const uint RAM_GRAPHICS_MIRROR2 = 0x3C00; //=15360
        const uint RAM_GRAPHICS_MIRROR3 = 0x3E00; //=15872
        /// <summary>
        /// The AY_3_8900 is reached through words 0x00 to 0x3F and the AY_3_8914 through words
        /// 0x1F0 to 0x1FF.
        /// </summary>
        const uint AY_3_8900_START = 0x00; //= 0
        const uint AY_3_8900_AMOUNT = 0x40; //= 64
        const uint AY_3_8914_START = 0x1F0; //= 496
        const uint AY_3_8914_AMOUNT = 0x10; //= 16

        /// <summary>
        /// One sector per comma-separated part of Memory_Banking, with start and amount in words;
        /// stays null when Initialize gets no ROM.
        /// </summary>
        MemorySector[] cartMapping;
        public byte[] graphicsROM;

        AY_3_8900 ay_3_8900 = null;
        AY_3_8914 ay_3_8914 = null;

        /// <summary>
        /// When true, both controller ports report the keypad regardless of activeNumPad.
        /// </summary>
        bool mergedNumpad = false;
        /// <summary>
        /// Either 1 or 2; picks which controller port reports keypad presses, flipped by option
        /// index 3.
        /// </summary>
        int activeNumPad = 1;

        public Option padClear, padEnter, numpadSwitch;

        /// <summary>
        /// A second instance loaded from a snapshot, used only as the comparison state in
        /// GetDataBlock.
        /// </summary>
        Mattel_Intellivision checkState = null;

        /// <summary>
        /// The index of each key here is the value matched by the keypad switches in
        /// Memory_Reading: 0 to 9 are digits, 10 is Clear and 11 is Enter.
        /// </summary>
        public Keys[] KeyList = new Keys[] {
            Keys.D0,
            Keys.D1,
            Keys.D2,
            Keys.D3,
            Keys.D4,
            Keys.D5,
            Keys.D6,
            Keys.D7,
            Keys.D8,
            Keys.D9,
            Keys.Back,
            Keys.Enter
        };


        public Mattel_Intellivision(XmlElement programElem) : base(programElem)
        {
            // One frame lasts 1000 / 60, about 16.67 ms.
            FRAME_TIME_MS = (double)1000 / (double)60;

            // Options
            padClear = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Clear", "Numpad Clear button");
            // numpadSwitch is not made here; Initialize adds it only when the Controller element
            // asks for it.
            padEnter = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Enter", "Numpad Enter button");
        }


        /// <summary>
        /// Returns false when the base fails or any BIOS resource cannot be read; a null ROM leaves
        /// the cartridge area filled with 0xFF and cartMapping null.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            // Initialize base class
            if (!base.Initialize(programROM)) return false;

            // Configure Memory (word-based, two bytes per address)
            memory = new Memory(this, MEMORY_AMOUNT * 2, false);
            // Everything starts read-only, and the SetReadWrite calls below open only the RAM and
            // chip windows; their arguments are byte offsets and byte counts.
            memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT * 2);

            // Fill memory with 0xFF as there's quite some mirroring region
            memory.SetAt(MEMORY_START, MEMORY_AMOUNT * 2, 0xFF);

            // Set memory regions that can read/write
            memory.SetReadWrite(0x00000, 0x0080);
            // Bytes 0x3E0 to 0x3FF are words 0x1F0 to 0x1FF, the AY_3_8914 and controller window;
            // bytes 0x000 to 0x07F above are the 64 AY_3_8900 words.
            memory.SetReadWrite(0x003E0, 0x0020);
            memory.SetAt(0x003E0, 0x0020, 0x00); // clear the 992-1023

            // 0x1E0 bytes at 0x200 cover scratchpad words 0x100 to 0x1EF, the 0xF0 words of
            // RAM_SCRATCHPAD_AMOUNT.
            memory.SetReadWrite(0x00200, 0x01E0);
            memory.SetAt(0x00200, 0x01E0, 0x00); // number of bytes
            // 0x2C0 bytes at 0x400 cover system RAM words 0x200 to 0x35F, the 0x160 words of
            // RAM_SYSTEM_AMOUNT.
            memory.SetReadWrite(0x00400, 0x02C0);
            memory.SetAt(0x00400, 0x02C0, 0x00); // number of bytes

            // Byte 0x7000 is word 0x3800, graphics RAM; the next three blocks are its mirrors at
            // 0x3A00, 0x3C00 and 0x3E00, and only the first block is zeroed.
            memory.SetReadWrite(0x07000, 0x0400); // TRAMP
            memory.SetReadWrite(0x07400, 0x0400);
            memory.SetReadWrite(0x07800, 0x0400);
            memory.SetReadWrite(0x07C00, 0x0400);
            memory.SetAt(0x07000, 0x0400, 0x00); // number of bytes

            // Load BIOS
            try
            {
                // GetManifestResourceStream returns null for a missing resource, so reading Length
                // then throws and the catch makes Initialize return false.
                Stream biosStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Mattel_Intellivision_EXEC.rom");
                biosROM = new byte[biosStream.Length];
                biosStream.Read(biosROM, 0, (int)biosStream.Length);
                // The EXEC image is copied byte for byte to word 0x1000, byte offset 0x2000.
                memory.WriteArray(ROM_SYSTEM_START * 2, biosROM);
                biosStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Mattel_Intellivision_GROM.rom");
                graphicsROM = new byte[biosStream.Length];
                biosStream.Read(graphicsROM, 0, (int)biosStream.Length);
                // One byte of the graphics image is patched for the program whose title is "Nova
                // Blast", before the image reaches memory.
                if(programTitle.Equals("Nova Blast"))
                    graphicsROM[0x78] = 0x02;
                // Uses the 16-bit write to place the graphics image at word 0x3000, byte offset
                // 0x6000; the array itself is kept in the public graphicsROM field.
                memory.WriteArray16(ROM_GRAPHICS_START * 2, graphicsROM);
            }
            catch { return false; }

            // Load ROM
            if (programROM != null)
            {
                // The Memory_Banking text is split on commas, and each part yields one sector
                // parsed by GetMemoryStart and GetMemoryAmount.
                string[] strParts = Utils.Text.SplitString(Utils.DOM.GetChildValue(programElem, "Memory_Banking"), ",");
                // Byte position in programROM where the next sector's data is read.
                uint offset = 0;
                cartMapping = new MemorySector[strParts.Length];

                // Optional offset of the memory
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(programElem, "Memory_Banking"), "offset"))
                {
                    // An offset attribute skips that many leading bytes of the ROM file before the
                    // first sector.
                    offset = (uint)Utils.DOM.GetAttributeInt(Utils.DOM.GetChild(programElem, "Memory_Banking"), "offset");
                }

                for (int i = 0; i < strParts.Length; i++)
                {
                    // uses word, not byte
                    cartMapping[i] = new MemorySector((uint)Utils.Text.GetMemoryStart(strParts[i]), (uint)Utils.Text.GetMemoryAmount(strParts[i]));
                    // Copies amount * 2 bytes; for example a sector at word 0x5000 of 0x2000 words
                    // takes 0x4000 bytes into byte offset 0xA000.
                    memory.WriteArray(cartMapping[i].start * 2, programROM, offset, cartMapping[i].amount * 2);
                    // The ROM file is consumed in sector order with no gaps, so the parts' order
                    // must match the layout of the image.
                    offset += cartMapping[i].amount * 2;
                }

                // Optional RAM for the cartridge
                if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(programElem, "Memory_Banking"), "ram"))
                {
                    // A ram attribute, parsed like a banking part, opens that word range for
                    // writing and zeroes it.
                    MemorySector temp = new MemorySector((uint)Utils.Text.GetMemoryStart(Utils.DOM.GetAttributeValue(Utils.DOM.GetChild(programElem, "Memory_Banking"), "ram")), (uint)Utils.Text.GetMemoryAmount((Utils.DOM.GetAttributeValue(Utils.DOM.GetChild(programElem, "Memory_Banking"), "ram"))));
                    memory.SetReadWrite(temp.start * 2, temp.amount * 2);
                    memory.SetAt(temp.start * 2, temp.amount * 2, 0x00);
                }
            }

            // Configure CPU
            cpu = new GI_CP1600(this);
            // The video chip is given the graphics RAM size, GROM start and graphics RAM start as
            // word addresses.
            ay_3_8900 = new AY_3_8900(this, RAM_GRAPHICS_AMOUNT, ROM_GRAPHICS_START, RAM_GRAPHICS_START);
            // 3584160 equals CPU_CLOCK times SYSTEM_CLOCK_MULTIPLIER, the same rate Run steps the
            // chips at.
            ay_3_8914 = new AY_3_8914(this, 3584160);

            // Configure Controller
            controller = new Controller(Utils.DOM.GetChild(programElem, "Controller"));
            // The keyboard tracks KeyList, so its indexes match the keypad codes.
            keyboard = new Keyboard(Utils.DOM.GetChild(programElem, "Controller"), KeyList);

            // The attribute's presence alone matters; it adds a third option, which becomes index
            // 3 in GetOptions.
            if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(programElem, "Controller"), "numpadSwitch"))
            {
                numpadSwitch = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Numpad 1", "Switch active controller numeric keypad");
            }

            // Check for the merged numpad option
            if (Utils.DOM.HasAttribute(Utils.DOM.GetChild(programElem, "Controller"), "mergedNumpad"))
            {
                // Only the attribute's presence is checked, not its value.
                mergedNumpad = true;
            }

            return true;
        }

        /// <summary>
        /// Elapsed emulated time from total CPU cycles; CPU_CLOCK / 1000 is integer 896, so 896040
        /// cycles give about 1000.04 ms.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
                return 0;
            return ((double)cpu.totalCyclesSpent / (double)(CPU_CLOCK / 1000));
        }

        /// <summary>
        /// Shows the raw total cycle count, or an empty string before Initialize.
        /// </summary>
        public override string GetRuntimeStatus()
        {
            if (cpu == null)
                return "";
            return cpu.totalCyclesSpent.ToString();
        }


        // -----------------------------------------------------

        public override List<Emulators.Control> GetControls(int index)
        {
            // Controller index 4 gets the twelve keypad entries in front of the base controls.
            if (index == 4)
            {
                // Clear and Enter go in at 0 and 1, then each digit i is inserted at i, which
                // pushes them down; the final order is 0 to 9, Clear, Enter, matching KeyList.
                List<Emulators.Control> controls = base.GetControls(index);
                Emulators.Control a = new Emulators.Control(Controller.Command.CUSTOM);
                a.Title = "Clear";
                a.Description = "Numpad Clear button";
                a.Key = "Backspace";
                controls.Insert(0, a);

                a = new Emulators.Control(Controller.Command.CUSTOM);
                a.Title = "Enter";
                a.Description = "Numpad Enter button";
                a.Key = "Enter";
                controls.Insert(1, a);

                for (int i = 0; i <= 9; i++)
                {
                    a = new Emulators.Control(Controller.Command.CUSTOM);
                    a.Title = i.ToString();
                    a.Description = "Numpad " + i.ToString() + " button";
                    a.Key = i.ToString();
                    controls.Insert(i, a);
                }
                return controls;
            }
            return base.GetControls(index);
        }


        // For Keyboard-based implementation only
        public override void KeyPressed(int index)
        {
            // Status values: 1 is set on press, 3 on release, and Update moves pressed keys to 2.
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }


        /// <summary>
        /// The order padClear, padEnter, numpadSwitch fixes the 1-based indexes used by
        /// OptionPressed and OptionReleased.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(padClear);
            options.Add(padEnter);
            if (numpadSwitch != null)
                options.Add(numpadSwitch);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf plus one maps the option to its case; an unknown option gives 0 and falls to
            // default.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }


        /// <summary>
        /// Cases 1 and 2 only set flags that Memory_Reading checks; case 3 also flips the active
        /// keypad port.
        /// </summary>
        public override void OptionPressed(int index)
        {
            switch (index)
            {
                default:
                    return;
                case 1:
                    padClear.Pressed = true;
                    return;
                case 2:
                    padEnter.Pressed = true;
                    return;
                case 3:
                    numpadSwitch.Pressed = true;
                    if (activeNumPad == 1)
                        activeNumPad = 2;
                    else activeNumPad = 1;
                    // The option's label follows the active port, alternating "Numpad 1" and
                    // "Numpad 2".
                    numpadSwitch.name = "Numpad " + activeNumPad.ToString();
                    return;
            }
        }

        public override void OptionReleased(Option option)
        {
            // Uses the same index mapping as OptionPressed.
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        /// <summary>
        /// Releasing clears the flag only; activeNumPad keeps its last value.
        /// </summary>
        public override void OptionReleased(int index)
        {
            switch (index)
            {
                default:
                    return;
                case 1:
                    padClear.Pressed = false;
                    return;
                case 2:
                    padEnter.Pressed = false;
                    return;
                case 3:
                    numpadSwitch.Pressed = false;
                    return;
            }
        }

        // -----------------------------------------------------

        private void GetMemoryDump(List<ProgramLine> programCode)
        {
            // Each section gets a header line, then one line per eight words whose location is the
            // word address in hex and whose values are appended to Comment as four-digit hex
            // words.
            ProgramLine programLine = new ProgramLine();
            programLine.Location = "";
            programLine.Instruction = "-- AY-3-8900 RAM --";
            programLine.Comment = "";
            programLine.Time = "";
            programCode.Add(programLine);
            // 64 words give eight lines.
            for (uint i = 0; i < AY_3_8900_AMOUNT; i++)
            {
                // A new line starts whenever the word address is a multiple of eight, and the
                // following words append to it.
                if (i % 8 == 0)
                {
                    programLine = new ProgramLine();
                    programLine.Location = "$" + i.ToString("X2");
                    programLine.Instruction = "                ";
                    programLine.Comment = "";
                    programLine.Time = "";
                    programCode.Add(programLine);
                }
                programLine.Comment = programLine.Comment + memory.ReadWord(i * 2).ToString("X4") + " ";
            }

            programLine = new ProgramLine();
            programLine.Location = "";
            programLine.Instruction = "-- SCRATCHPAD RAM --";
            programLine.Comment = "";
            programLine.Time = "";
            programCode.Add(programLine);
            // Runs to AY_3_8914_START, 240 words or 30 lines; "X2" is a minimum width, so 0x100
            // prints as "$100".
            for (uint i = RAM_SCRATCHPAD_START; i < AY_3_8914_START; i++)
            {
                if (i % 8 == 0)
                {
                    programLine = new ProgramLine();
                    programLine.Location = "$" + i.ToString("X2");
                    programLine.Instruction = "                ";
                    programLine.Comment = "";
                    programLine.Time = "";
                    programCode.Add(programLine);
                }
                programLine.Comment = programLine.Comment + memory.ReadWord(i * 2).ToString("X4") + " ";
            }

            programLine = new ProgramLine();
            programLine.Location = "";
            programLine.Instruction = "--- SYSTEM RAM ---";
            programLine.Comment = "";
            programLine.Time = "";
            programCode.Add(programLine);
            // 0x160 words from 0x200, giving 44 lines of eight.
            for (uint i = RAM_SYSTEM_START; i < RAM_SYSTEM_START + RAM_SYSTEM_AMOUNT; i++)
            {
                if (i % 8 == 0)
                {
                    programLine = new ProgramLine();
                    programLine.Location = "$" + i.ToString("X2");
                    programLine.Instruction = "                ";
                    programLine.Comment = "";
                    programLine.Time = "";
                    programCode.Add(programLine);
                }
                programLine.Comment = programLine.Comment + memory.ReadWord(i * 2).ToString("X4") + " ";
            }
        }

        /// <summary>
        /// Builds the listing in a fixed order: RAM dump, CPU disassembly of the EXEC ROM and the
        /// cartridge sectors, then both chips' register views.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            GetMemoryDump(programCode);
            cpu.Disassemble(programCode, ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT, "------ EXEC ------", cartMapping, "---- CARTRIDGE ---");
            Disassemble(programCode);
            ay_3_8900.Disassemble(programCode, AY_3_8900_START);
            ay_3_8914.Disassemble(programCode, AY_3_8914_START);

            return true;
        }

        /// <summary>
        /// Reads each listed line's location as a hex number after its "$" prefix.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pl = programCode[i];

                int line = Utils.Text.HexToDec(pl.location, "$");
            }
        }

        /// <summary>
        /// Reports the listing as changed on every call.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            return true;
        }


        /// <summary>
        /// Lists each cartridge sector as start:amount in four-digit hex words, for example
        /// "Cartridge: 5000:2000".
        /// </summary>
        public override string GetDebugTitle()
        {
            string title = "Cartridge:";
            for (int i = 0; i < cartMapping.Length; i++)
            {
                title += " " + cartMapping[i].start.ToString("X4") + ":" + cartMapping[i].amount.ToString("X4");
            }
            return title;
        }

        // While a snapshot is given, a separate instance holds the check state
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // With a snapshot, a second instance is built once and reloaded from it so that each
            // status block can be compared against that saved state.
            if(snapshot != null)
            {
                if(checkState == null)
                {
                    checkState = new Mattel_Intellivision(programElem);
                    // Initialized without a ROM, so its cartridge area stays 0xFF and its
                    // cartMapping stays null.
                    checkState.Initialize((byte[])null);
                }
                // SetSnapshot reads and then closes the snapshot, so the caller's snapshot is
                // consumed here.
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                // Without a snapshot the comparison instance is dropped and the blocks get null as
                // their comparison.
                checkState = null;
            }

            // Indexes 0 to 3 must stay in step with GetDataBlockTitle; any other index returns
            // false.
            switch (index)
            {
                default:
                    return false;
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1:
                    return ay_3_8900.GetStatus(dataBlock, checkState != null ? checkState.ay_3_8900 : null);
                case 2:
                    return ay_3_8900.GetSpriteStatus(dataBlock, checkState != null ? checkState.ay_3_8900 : null);
                case 3:
                    return ay_3_8914.GetStatus(dataBlock, checkState != null ? checkState.ay_3_8914 : null, 0);
            }
        }

        /// <summary>
        /// Titles for the four data blocks of GetDataBlock; other indexes give an empty string.
        /// </summary>
        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                default:
                    return "";
                case 0:
                    return "CP1600";
                case 1:
                    return "AY-3-8900";
                case 2:
                    return "Sprites";
                case 3:
                    return "AY-3-8914";
            }
        }

        /// <summary>
        /// Every index gives an empty string.
        /// </summary>
        public override string GetDataBlockInfo(int index)
        {
            switch (index)
            {
                default:
                    return "";
                case 0:
                    return "";
                case 1:
                    return "";
                case 2:
                    return "";
                case 3:
                    return "";
            }
        }

        /// <summary>
        /// Returns null before sound exists; otherwise three tab-separated rows, one value per
        /// sound channel, each prefixed by TEXT: or BAR:.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null)
                return null;
            string Status = "";


            // Sound
            Status += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t" + "\n";
            Status += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                // Row one is each channel's event count.
                Status += sound.channel[i].GetEventCount().ToString() + "\t";
            }
            Status += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                // Row two is each channel's absolute last volume change; the invariant culture
                // keeps the decimal point fixed.
                Status += Math.Abs(sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
            }
            Status += "\nTEXT:";

            double startTime;
            // Channel 0 seeds the minimum, so at least one channel must exist.
            startTime = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
            {
                if (sound.channel[i].playedTime < startTime)
                    startTime = sound.channel[i].playedTime;
            }
            for (int i = 0; i < sound.channel.Count; i++)
            {
                // Row three is time relative to the earliest channel, truncated to three digits:
                // times 1200.7, 1195.2 and 1198 give 005, 000 and 002.
                Status += ((int)(sound.channel[i].playedTime - startTime)).ToString("D3") + "\t";
            }
            return Status;
        }


        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // Accepts only device 14, release 1.
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        /// <summary>
        /// The header comes first, then each component in a fixed order that SetSnapshot must read
        /// back identically.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;
            // Write header
            snapshot.Write(DEVICE_ID);
            // With &&, the first component that fails stops the rest and leaves success false.
            snapshot.Write(RELEASE);

            // Submit emulated components
            if (
                cpu.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                ay_3_8900.GetSnapshot(snapshot) &&
                ay_3_8914.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot)
            ) success = true;

            // The snapshot is closed on both success and failure.
            snapshot.Close();
            return success;
        }


        /// <summary>
        /// Reads the same layout GetSnapshot writes; CheckSnapshot is where the header is compared.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;
            // We don't need to check the header, this is already done by the Program

            // Read header
            byte deviceID = snapshot.ReadByte();
            // Both header bytes are read only to move past them.
            byte release = snapshot.ReadByte();

            // Submit each snapshot
            if (
                cpu.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot) &&
                ay_3_8900.SetSnapshot(snapshot) &&
                ay_3_8914.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) &&
                sound.SetSnapshot(snapshot)
            ) success = true;

            // Closed whatever the components return.
            snapshot.Close();
            return success;
        }

        /// <summary>
        /// Runs before the CPU takes a byte at location, a byte offset; only odd offsets are
        /// handled, and location / 2 is the word address.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            // All is Word-based
            if ((location & 1) == 0) return; // Only odd-addresses are relevant

            // AY-3-8900
            if (location / 2 >= AY_3_8900_START && location / 2 < AY_3_8900_AMOUNT)
            {
                // The register number is the word address 0 to 0x3F; its value is written as a
                // whole word at the even byte location - 1, so the CPU reads the chip's current
                // value.
                ay_3_8900.Select((byte)(location / 2));
                memory.WriteWord(location - 1, ay_3_8900.Read());
            }

            // AY-3-8914
            if (location / 2 >= AY_3_8914_START && location / 2 < 0x200)
            {
                // In the 0x1F0 to 0x1FF window the low nibble picks the port: byte offset 0x3FF is
                // word 0x1FF, nibble F, so player[0] is read.
                if (
                    ((location / 2) & 15) == 0x0F
                ) // Right controller
                {
                    // Direction bits are set by an if-else chain, so diagonals are tested first
                    // and each gets the extra 0x10 bit; opposite directions cannot combine.
                    byte data = 0;
                    // Controller
                    if (controller.player[0].up && controller.player[0].left)
                        data = 0x04 | 0x08 | 0x10; // Run up, run left (7 = thrust+run up left)
                    else if (controller.player[0].up && controller.player[0].right)
                        data = 0x04 | 0x02 | 0x10; // Run up, run right (6 = thrust+run up right)
                    else if (controller.player[0].down && controller.player[0].left)
                        data = 0x08 | 0x01 | 0x10; // Run down, run left (9 = thrust+run down left)
                    else if (controller.player[0].down && controller.player[0].right)
                        data = 0x01 | 0x02 | 0x10; // Run down, run right (3 = thrust+run down right)
                    else if (controller.player[0].up)
                        data = 0x04; // Run up (4 = thrust+run up)
                    else if (controller.player[0].left)
                        data = 0x08; // Run left (8 = thrust+run left)
                    else if (controller.player[0].down)
                        data = 0x01; // Run down (1 = thrust+run down)
                    else if (controller.player[0].right)
                        data = 0x02; // Run right (2 = thrust+run right)

                    // Left controller button is 8-bit, right is 6 bit. If swapped-buttons are used, we just change the position
                    if (controller.swappedButtons ? controller.player[0].button3 : controller.player[0].button1)
                        data |= 0xC0; // Thruster (rotate) (8-bit has a secondary bit that we'll include)
                    // Button bits are ORed over the direction, and the right port trades button1
                    // and button3 when swappedButtons is set.
                    if (controller.player[0].button2)
                        data |= 0xA0; // Missile (fire missile) (8-bit has a secondary bit that we'll include)
                    if (controller.swappedButtons ? controller.player[0].button1 : controller.player[0].button3)
                        data |= 0x60; // Phaser (fire phaser) (8-bit has a secondary bit that we'll include)
                    // Keyboard
                    if (data == 0x00)
                    {
                        // The keypad is read only when no direction or button is active, and only
                        // if this port is the active keypad or the keypads are merged.
                        if (activeNumPad == 1 || mergedNumpad)
                        {
                            // The key index from KeyList picks the code; any other value leaves
                            // data at zero.
                            switch (keyboard.KeyDown())
                            {
                                case 0: // KC_0
                                    data = 0x48;
                                    break;
                                case 1: // KC_1
                                    data = 0x81;
                                    break;
                                case 2: // KC_2
                                    data = 0x41;
                                    break;
                                case 3: // KC_3
                                    data = 0x21;
                                    break;
                                case 4: // KC_4
                                    data = 0x82;
                                    break;
                                case 5: // KC_5
                                    data = 0x42;
                                    break;
                                case 6: // KC_6
                                    data = 0x22;
                                    break;
                                case 7: // KC_7
                                    data = 0x84;
                                    break;
                                case 8: // KC_8
                                    data = 0x44;
                                    break;
                                case 9: // KC_9
                                    data = 0x24;
                                    break;
                                case 10: // KC_CLEAR
                                    data = 0x88;
                                    break;
                                case 11: // KC_ENTER
                                    data = 0x28;
                                    break;
                            }
                            // The Clear and Enter options override whatever key was matched, with
                            // Enter winning when both are held.
                            if (padClear.Pressed) data = 0x88;
                            if (padEnter.Pressed) data = 0x28;
                        }
                    }

                    // After inversion an idle port reads 0xFF; up plus left gives 0x1C, which
                    // reads as 0xE3, and keypad 5 gives 0x42, which reads as 0xBD.
                    data ^= 0xFF; // Invert
                    // Only the odd byte is written; the even byte of the word is left untouched.
                    memory.WriteByte(location, data); // CONTR
                }
                else if (
                    ((location / 2) & 15) == 0x0E
                ) // Left controller
                {
                    // Same encoding as the right port, read from player[1], without swapped
                    // buttons and gated on activeNumPad being 2.
                    byte data = 0;

                    // Controller
                    if (controller.player[1].up && controller.player[1].left)
                        data = 0x04 | 0x08 | 0x10; // Run up, run left (7 = thrust+run up left)
                    else if (controller.player[1].up && controller.player[1].right)
                        data = 0x04 | 0x02 | 0x10; // Run up, run right (6 = thrust+run up right)
                    else if (controller.player[1].down && controller.player[1].left)
                        data = 0x08 | 0x01 | 0x10; // Run down, run left (9 = thrust+run down left)
                    else if (controller.player[1].down && controller.player[1].right)
                        data = 0x01 | 0x02 | 0x10; // Run down, run right (3 = thrust+run down right)
                    else if (controller.player[1].up)
                        data = 0x04; // Run up (4 = thrust+run up)
                    else if (controller.player[1].left)
                        data = 0x08; // Run left (8 = thrust+run left)
                    else if (controller.player[1].down)
                        data = 0x01; // Run down (1 = thrust+run down)
                    else if (controller.player[1].right)
                        data = 0x02; // Run right (2 = thrust+run right)

                    // Left controller button is 8-bit, right is 6 bit.
                    if (controller.player[1].button1)
                        data |= 0xC0; // Thruster (rotate) (8-bit has a secondary bit that we'll include)
                    if (controller.player[1].button2)
                        data |= 0xA0; // Missile (fire missile) (8-bit has a secondary bit that we'll include)
                    if (controller.player[1].button3)
                        data |= 0x60; // Phaser (fire phaser) (8-bit has a secondary bit that we'll include)

                    // Left keyboard
                    if (data == 0x00)
                    {
                        // Port 2 gets the keypad when the numpad switch has selected it or the
                        // keypads are merged.
                        if (activeNumPad == 2 || mergedNumpad)
                        {
                            switch (keyboard.KeyDown())
                            {
                                case 0: // KC_0
                                    data = 0x48;
                                    break;
                                case 1: // KC_1
                                    data = 0x81;
                                    break;
                                case 2: // KC_2
                                    data = 0x41;
                                    break;
                                case 3: // KC_3
                                    data = 0x21;
                                    break;
                                case 4: // KC_4
                                    data = 0x82;
                                    break;
                                case 5: // KC_5
                                    data = 0x42;
                                    break;
                                case 6: // KC_6
                                    data = 0x22;
                                    break;
                                case 7: // KC_7
                                    data = 0x84;
                                    break;
                                case 8: // KC_8
                                    data = 0x44;
                                    break;
                                case 9: // KC_9
                                    data = 0x24;
                                    break;
                                case 10: // KC_CLEAR
                                    data = 0x88;
                                    break;
                                case 11: // KC_ENTER
                                    data = 0x28;
                                    break;
                            }
                            if (padClear.Pressed) data = 0x88;
                            if (padEnter.Pressed) data = 0x28;
                        }
                    }

                    // Same inversion as the right port, so no input reads 0xFF.
                    data ^= 0xFF; // Invert
                    memory.WriteByte(location, data); // CONTL
                }
                else // other addresses are AY-3-8914
                {
                    // DecTtoH(PSG registers); in HEX
                    ay_3_8914.Select((byte)((location / 2) - AY_3_8914_START));
                    // Register number is the word address minus 0x1F0; for example byte offset
                    // 0x3E1 is word 0x1F0, register 0.
                    memory.WriteWord(location - 1, ay_3_8914.Read());
                }
            }

            // Reads in the 0x3A00 to 0x3DFF mirrors only print a console message.
            if (location / 2 >= RAM_GRAPHICS_MIRROR1 && location / 2 < RAM_GRAPHICS_MIRROR3)
            {
                Console.WriteLine("Mirroring not supported!");
            }

        }

        // Here, the memory field has already been updated
        public override void Memory_Writing(uint location)
        {
            // All is Word-based

            if ((location & 1) == 0) // Even
            {
                // An even-byte write into scratchpad words 0x100 to 0x1EF is zeroed again, so
                // those words keep a zero even byte.
                if (location / 2 >= RAM_SCRATCHPAD_START && location / 2 < AY_3_8914_START)
                {
                    memory.WriteByte(location, 0x00);
                }
                // Graphics RAM words 0x3800 to 0x39FF get the same treatment.
                if (location / 2 >= RAM_GRAPHICS_START && location / 2 < RAM_GRAPHICS_MIRROR1)
                {
                    memory.WriteByte(location, 0x00);
                }
                // Even bytes never reach a chip.
                return;
            }

            // Odd data needs work
            // AY-3-8900
            if (location / 2 >= AY_3_8900_START && location / 2 < AY_3_8900_AMOUNT)
            {
                // The odd byte just written goes to the selected AY_3_8900 register.
                ay_3_8900.Select((byte)(location / 2));
                ay_3_8900.Write(memory.ReadByte(location));
            }

            // AY-3-8914
            if (location / 2 >= AY_3_8914_START && location / 2 < 0x200)
            {
                // DecTtoH(PSG registers); in HEX
                ay_3_8914.Select((byte)((location / 2) - AY_3_8914_START));
                // Includes the controller words 0x1FE and 0x1FF, which select registers 14 and 15.
                ay_3_8914.Write(memory.ReadByte(location));
            }

            // mirroring
            if (location / 2 >= RAM_GRAPHICS_MIRROR1 && location / 2 < 0x4000)
            {
                // Mirror writes are copied into graphics RAM at byte 0x7000 plus the offset within
                // a 0x400-byte block: word 0x3A05 is byte 0x740B, which lands at 0x700B, word
                // 0x3805.
                memory.WriteByte(0x7000 + (location % 0x400), memory.ReadByte(location));
            }

            // Writes in these word ranges only print a console message.
            if (location / 2 >= 0x7800 && location / 2 < 0x8000)
            {
                Console.WriteLine("Mirroring not supported!");
            }
            if (location / 2 >= 0xB800 && location / 2 < 0xC000)
            {
                Console.WriteLine("Mirroring not supported!");
            }
            if (location / 2 >= 0xF800 && location / 2 <= 0xFFFF)
            {
                Console.WriteLine("Mirroring not supported!");
            }

        }


        /// <summary>
        /// Moves every key that KeyPressed reports into status 2, one key per pass; the loop ends
        /// once KeyPressed returns -1.
        /// </summary>
        public override void Update()
        {
            while (keyboard.KeyPressed() != -1)
            {
                keyboard.keyStatus[keyboard.KeyPressed()] = 2;
            }
        }


        /// <summary>
        /// Runs one frame: whole instructions until the 14934-cycle budget is used up, with any
        /// overshoot dropped when the next frame starts again from the full budget.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run()) return false;

            // Run the CPU
            int cycles = CPU_CYCLES_PER_FRAME;

            while (cycles > 0)
            {
                // A CPU failure ends the frame at once and returns false.
                if (!cpu.Run()) return false;
                cycles -= cpu.cyclesSpent;

                // System Clock is 4x CPU Clock
                ay_3_8900.Run(cpu.cyclesSpent * SYSTEM_CLOCK_MULTIPLIER);
                // The chips advance in lockstep after each instruction, by four times its cycles.
                ay_3_8914.Run(cpu.cyclesSpent * SYSTEM_CLOCK_MULTIPLIER);
            }
            return true;
        }
        /// <summary>
        /// Runs the same frame loop as Run, but asks the debugger whether to stop on two CPU state
        /// transitions.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) return false;

            // Run the CPU
            int cycles = CPU_CYCLES_PER_FRAME;

            while (cycles > 0)
            {
                if (!cpu.Run()) return false;
                cycles -= cpu.cyclesSpent;

                // System Clock is 4x CPU Clock
                ay_3_8900.Run(cpu.cyclesSpent * SYSTEM_CLOCK_MULTIPLIER);
                ay_3_8914.Run(cpu.cyclesSpent * SYSTEM_CLOCK_MULTIPLIER);

                // CP-1600 Special
                if (cpu.state == 32 && cpu.pendingState == 0)
                {
                    // The check runs when state is 32 with pendingState 0, or when state is not 32
                    // with pendingState 32; a break ends the frame early but still returns true.
                    if (debugger.CheckBreak()) break;
                }
                else if (cpu.state != 32 && cpu.pendingState == 32)
                {
                    if (debugger.CheckBreak()) break;
                }
            }
            return true;
        }


        /// <summary>
        /// Only delegates to the base class and passes on its failure.
        /// </summary>
        public override bool Terminate()
        {
            // Terminate base class
            if (!base.Terminate()) return false;
            return true;
        }


    }
}
