/*
 * Emulates a VIC-20 style computer as a Device. Initialize builds a 64 KB Memory, copies three
 * embedded ROM images into it, places the program image according to mediaType, and creates the
 * MOS6502 CPU, the VIC_6560 video chip and two PIA_6522 chips, so it must succeed before Run,
 * Debug or any snapshot call. Run and Debug spend one frame's CPU cycle budget per call and
 * advance the chips by the cycles each instruction used. Memory_Reading and Memory_Writing route
 * I/O addresses to the chips, while CheckLoadStart and Check_SubroutineCall inject programs and
 * serve files from a sector-based disk image at fixed CPU addresses. GetSnapshot and SetSnapshot
 * share one fixed field order.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Holds the configuration flags read from the program XML, the media settings read once in
    /// Initialize, and the load state (loadStarted, activeFile, serialBuffer) that changes while
    /// running and is saved in snapshots.
    /// </summary>
    public class Commodore_VIC20 : Device
    {
        /// <summary>
        /// Written as the first two bytes of every snapshot; CheckSnapshot rejects any other pair,
        /// while SetSnapshot only skips over them.
        /// </summary>
        private const byte DEVICE_ID = 0x14;
        private const byte RELEASE = 0x01;

        /// <summary>
        /// Not const because Initialize can replace the cycles per frame from the Hardware "frame"
        /// attribute and then recomputes the clock as cycles times 60; the defaults already agree,
        /// as 17030 × 60 = 1021800.
        /// </summary>
        public int NTSC_CPU_CLOCK = 1021800;
        public int NTSC_CPU_CYCLES_PER_FRAME = 17030;

        /// <summary>
        /// Same relation at 50 frames per second: 22152 × 50 = 1107600. Run and Debug use the
        /// cycles per frame as their budget, and GetCurrentTimeMS divides by the clock.
        /// </summary>
        public int PAL_CPU_CLOCK = 1107600;
        public int PAL_CPU_CYCLES_PER_FRAME = 22152;

        /// <summary>
        /// Multiplies each instruction's CPU cycles before vic.Run; for example an instruction
        /// taking 3 cycles advances the VIC by 42 cycles on NTSC and by 12 on PAL.
        /// </summary>
        public const int NTSC_VIC_CYCLES_PER_CPU_CYCLE = 14;
        public const int PAL_VIC_CYCLES_PER_CPU_CYCLE = 4;

        /// <summary>
        /// The whole 16-bit address space; GetProgramCode disassembles this full range.
        /// </summary>
        private const uint MEMORY_START = 0x0000;
        private const uint MEMORY_AMOUNT = 0x10000;

        /// <summary>
        /// Each ROM region below is filled from an embedded resource in Initialize and then marked
        /// read-only for the stated amount: 4 KB of character data at 0x8000, 8 KB of BASIC at
        /// 0xC000 and 8 KB of kernel at 0xE000.
        /// </summary>
        private const uint CHARACTER_SET_START = 0x8000;
        private const uint CHARACTER_SET_AMOUNT = 0x1000;

        private const uint ROM_BASIC_START = 0xC000;
        private const uint ROM_BASIC_AMOUNT = 0x2000;

        private const uint ROM_SYSTEM_START = 0xE000;
        private const uint ROM_SYSTEM_AMOUNT = 0x2000;

        /// <summary>
        /// Base addresses given to the chip constructors; Memory_Reading and Memory_Writing route
        /// 0x9000–0x903F to the VIC, 0x9110–0x911F to via1 and 0x9120–0x912F to via2.
        /// </summary>
        public const uint REGISTERS_VIC  = 0x9000;
        public const uint REGISTERS_VIA1 = 0x9110;
        public const uint REGISTERS_VIA2 = 0x9120;

        /// <summary>
        /// Disk image geometry for ExtractFile: sectors are 256 bytes and directory entries 32
        /// bytes, and BAM_TRACK is a zero-based index into track, so the directory scan starts one
        /// sector past track[17] = 0x16500, at offset 0x16600.
        /// </summary>
        private const int SECTORS_PER_TACK = 21;
        private const int SECTOR_SIZE = 256;
        private const int BAM_TRACK = 17;
        private const int DIRECTORY_ENTRY_SIZE = 32;

        /// <summary>
        /// Kilobytes of RAM from the Hardware "ram" attribute; 32 needs no changes, while 5, 8 and
        /// 16 mark unused ranges read-only. GetDebugTitle shows the value, unsupported ones
        /// included.
        /// </summary>
        private int ramArea = 32;

        public Color[] palette = new Color[]
        {
            new Color((byte)0, (byte)0, (byte)0),
            new Color((byte)0, (byte)224, (byte)0)
        };

        /// <summary>
        /// Host keys handed to the Keyboard constructor in Initialize; every key that GetKey and
        /// IsKeyDown query appears in this list.
        /// </summary>
        public Keys[] KeyList = new Keys[] { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8,
                                              Keys.D9, Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I,
                                              Keys.J, Keys.K, Keys.L, Keys.M, Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S,
                                              Keys.T, Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z,
                                              Keys.Tab,
                                              Keys.LeftControl,
                                              Keys.LeftShift,
                                              Keys.RightShift,
                                              Keys.Back,
                                              Keys.Enter,
                                              Keys.Space,
                                              Keys.Insert,
                                              Keys.Delete,
                                              Keys.Home,
                                              Keys.OemMinus,
                                              Keys.OemPlus,
                                              Keys.OemOpenBrackets,
                                              Keys.OemCloseBrackets,
                                              Keys.OemSemicolon,
                                              Keys.OemQuotes,
                                              Keys.OemTilde,
                                              Keys.OemPipe,
                                              Keys.OemComma,
                                              Keys.OemPeriod,
                                              Keys.OemQuestion,
                                              Keys.OemBackslash,
                                              Keys.Left,
                                              Keys.Right,
                                              Keys.Up,
                                              Keys.Down
        };

        /// <summary>
        /// Byte offset of each track's first sector in the disk image, indexed by track number
        /// minus one, for 40 tracks. The spacing is 0x1500 (21 sectors of 256 bytes) up to
        /// track[17], then 0x1300, 0x1200 and 0x1100 (19, 18 and 17 sectors) for later tracks.
        /// </summary>
        public int[] track = new int[]
        {
            0x00000, 0x01500, 0x02A00, 0x03F00, 0x05400, 0x06900, 0x07E00, 0x09300, 0x0A800, 0x0BD00,
            0x0D200, 0x0E700, 0x0FC00, 0x11100, 0x12600, 0x13B00, 0x15000, 0x16500, 0x17800, 0x18B00,
            0x19E00, 0x1B100, 0x1C400, 0x1D700, 0x1EA00, 0x1FC00, 0x20E00, 0x22000, 0x23200, 0x24400,
            0x25600, 0x26700, 0x27800, 0x28900, 0x29A00, 0x2AB00, 0x2BC00, 0x2CD00, 0x2DE00, 0x2EF00
        };

        /// <summary>
        /// Each sector number from 0 to 20 appears once, in an interleaved order.
        /// </summary>
        public int[] sector = new int[]
        {
            0, 10, 20,  8, 18,  1, 11, 2, 12,  3, 13, 4, 14,  5, 15, 6, 16,  7, 17,  9, 19
        };

        /// <summary>
        /// Supplies the random byte served at 0x00A5 when randomFix is set.
        /// </summary>
        private System.Random rand = new System.Random();

        /// <summary>
        /// Reads the Controller and Download children of the program element. A functionKeyLabels
        /// attribute must hold at least four comma-separated names, because entries 0 to 3 are
        /// read; without it the labels are plain F1 to F7.
        /// </summary>
        public Commodore_VIC20(XmlElement programElem) : base(programElem)
        {
            XmlElement controller = DOM.GetChild(programElem, "Controller");

            if (DOM.HasAttribute(controller, "functionKeyLabels"))
            {
                string[] functionKeys = Text.SplitString(DOM.GetAttributeValue(controller, "functionKeyLabels"), ",");
                keyF1 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, functionKeys[0], "F1 button");
                keyF3 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, functionKeys[1], "F3 button");
                keyF5 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, functionKeys[2], "F5 button");
                keyF7 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, functionKeys[3], "F7 button");
            }
            else
            {
                keyF1 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F1", "F1 button");
                keyF3 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F3", "F3 button");
                keyF5 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F5", "F5 button");
                keyF7 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F7", "F7 button");
            }

            // file1 begins ENABLED and file2 DISABLED, matching activeFile's start value of 0.
            // multiFile adds activeFile to the snapshot layout, so it is set here from the
            // element, the same way for every instance built from it.
            if (DOM.HasChild(programElem, "Download") && DOM.HasAttribute(DOM.GetChild(programElem, "Download"), "title"))
            {
                if (DOM.GetChild(programElem, "Download", 0) != null)
                {
                    file1 = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, DOM.GetAttributeValue(DOM.GetChild(programElem, "Download", 0), "title"), "");
                }

                if (DOM.GetChild(programElem, "Download", 1) != null)
                {
                    file2 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, DOM.GetAttributeValue(DOM.GetChild(programElem, "Download", 1), "title"), "");
                }

                multiFile = true;
            }
        }

        /// <summary>
        /// Maps a keyboard matrix position (column and row, 0 to 7 each) to the host key that
        /// drives it. Positions with no host key, and any column or row outside 0–7, give
        /// Keys.None. For example column 1, row 3 gives LeftShift, and column 7 rows 2 to 7 give
        /// None here because IsKeyDown feeds them from the function-key options and cursor keys.
        /// </summary>
        public Keys GetKey(int column, int row)
        {
            switch (column)
            {
                case 0:
                    switch (row)
                    {
                        case 7: return Keys.D2;
                        case 6: return Keys.Q;
                        case 5: return Keys.LeftControl;
                        case 4: return Keys.Space;
                        case 3: return Keys.Insert;
                        case 2: return Keys.Tab;
                        case 1: return Keys.OemTilde;
                        case 0: return Keys.D1;
                    }
                    break;

                case 1:
                    switch (row)
                    {
                        case 7: return Keys.D4;
                        case 6: return Keys.E;
                        case 5: return Keys.S;
                        case 4: return Keys.Z;
                        case 3: return Keys.LeftShift;
                        case 2: return Keys.A;
                        case 1: return Keys.W;
                        case 0: return Keys.D3;
                    }
                    break;

                case 2:
                    switch (row)
                    {
                        case 7: return Keys.D6;
                        case 6: return Keys.T;
                        case 5: return Keys.F;
                        case 4: return Keys.C;
                        case 3: return Keys.X;
                        case 2: return Keys.D;
                        case 1: return Keys.R;
                        case 0: return Keys.D5;
                    }
                    break;

                case 3:
                    switch (row)
                    {
                        case 7: return Keys.D8;
                        case 6: return Keys.U;
                        case 5: return Keys.H;
                        case 4: return Keys.B;
                        case 3: return Keys.V;
                        case 2: return Keys.G;
                        case 1: return Keys.Y;
                        case 0: return Keys.D7;
                    }
                    break;

                case 4:
                    switch (row)
                    {
                        case 7: return Keys.D0;
                        case 6: return Keys.O;
                        case 5: return Keys.K;
                        case 4: return Keys.M;
                        case 3: return Keys.N;
                        case 2: return Keys.J;
                        case 1: return Keys.I;
                        case 0: return Keys.D9;
                    }
                    break;

                case 5:
                    switch (row)
                    {
                        case 7: return Keys.OemMinus;
                        case 6: return Keys.OemOpenBrackets;
                        case 5: return Keys.OemSemicolon;
                        case 4: return Keys.OemPeriod;
                        case 3: return Keys.OemComma;
                        case 2: return Keys.L;
                        case 1: return Keys.P;
                        case 0: return Keys.OemPlus;
                    }
                    break;

                case 6:
                    switch (row)
                    {
                        case 7: return Keys.Home;
                        case 6: return Keys.None;
                        case 5: return Keys.OemPipe;
                        case 4: return Keys.RightShift;
                        case 3: return Keys.OemQuestion;
                        case 2: return Keys.OemQuotes;
                        case 1: return Keys.OemCloseBrackets;
                        case 0: return Keys.None;
                    }
                    break;

                case 7:
                    switch (row)
                    {
                        case 7: return Keys.None;
                        case 6: return Keys.None;
                        case 5: return Keys.None;
                        case 4: return Keys.None;
                        case 3: return Keys.None;
                        case 2: return Keys.None;
                        case 1: return Keys.Enter;
                        case 0: return Keys.Back;
                    }
                    break;
            }

            return Keys.None;
        }

        /// <summary>
        /// A matrix position counts as down if its mapped host key is pressed, if it is one of the
        /// column 7 slots fed by the function-key options, or, with useCursors, if a cursor key
        /// aliases it. The sources are checked in that order and the first match returns true.
        /// </summary>
        public bool IsKeyDown(int column, int row)
        {
            Keys key = GetKey(column, row);

            if (key != Keys.None && keyboard.IsKeyPressed(key))
            {
                return true;
            }

            // Rows 4, 5, 6 and 7 of column 7 carry F1, F3, F5 and F7; their Pressed flags are set
            // and cleared by OptionPressed and OptionReleased.
            if (column == 7)
            {
                if (row == 4 && keyF1.Pressed)
                {
                    return true;
                }
                else if (row == 5 && keyF3.Pressed)
                {
                    return true;
                }
                else if (row == 6 && keyF5.Pressed)
                {
                    return true;
                }
                else if (row == 7 && keyF7.Pressed)
                {
                    return true;
                }
            }

            // Left and Right both hold column 7 row 2, and Up and Down both hold column 7 row 3;
            // Left and Up also hold column 1 row 3, the position GetKey maps to LeftShift, so each
            // reads as that pair pressed together.
            if (useCursors)
            {
                if (keyboard.IsKeyPressed(Keys.Left))
                {
                    if ((row == 2 && column == 7) || (row == 3 && column == 1))
                    {
                        return true;
                    }
                }

                if (keyboard.IsKeyPressed(Keys.Right))
                {
                    if (row == 2 && column == 7)
                    {
                        return true;
                    }
                }

                if (keyboard.IsKeyPressed(Keys.Up))
                {
                    if ((row == 3 && column == 7) || (row == 3 && column == 1))
                    {
                        return true;
                    }
                }

                if (keyboard.IsKeyPressed(Keys.Down))
                {
                    if (row == 3 && column == 7)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each flag is set only by the presence of its Controller or Hardware attribute in
        /// Initialize, whatever the value; randomFix, jiffyTimerFix, keyboardScanFix2 and
        /// ioAddressFix change what Memory_Reading and Memory_Writing do.
        /// </summary>
        public bool keyboardScanFix = false;
        public bool keyboardScanFix2 = false;
        public bool randomFix = false;
        public bool jiffyTimerFix = false;
        public bool ioAddressFix = false;

        /// <summary>
        /// Created in Initialize after the media is placed, so they are null until it succeeds.
        /// </summary>
        public VIC_6560 vic;
        public PIA_6522 via1;
        public PIA_6522 via2;

        /// <summary>
        /// Built by the constructor; GetOptions always lists them first, in this order, which fixes
        /// their option numbers 1 to 4.
        /// </summary>
        public Option keyF1;
        public Option keyF3;
        public Option keyF5;
        public Option keyF7;
        public bool useCursors = false;

        /// <summary>
        /// activeFile starts at 0, so ActivateFile(0, ...) returns at once until another file has
        /// been activated.
        /// </summary>
        private bool multiFile = false;
        private int activeFile = 0;
        public Option file1;
        public Option file2;

        /// <summary>
        /// Builds the machine in a fixed order: base setup, memory, Hardware settings, ROMs,
        /// program media, and only then the chips and input devices. Returns false when the base
        /// fails, a ROM resource cannot be read, a download or Memory_Banking lookup fails, or
        /// decompression fails.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM)) { return false; }

            memory = new Memory(this, MEMORY_AMOUNT, true);

            // Both options may apply, in this order, so the Initialize child's SetAt(0x20) runs
            // after any Randomize.
            if (DOM.HasChild(programElem, "Randomize"))
            {
                memory.Randomize();
            }

            if (DOM.HasChild(programElem, "Initialize"))
            {
                memory.SetAt(0x20);
            }

            bool pal = false;

            if (DOM.HasChild(programElem, "Hardware"))
            {
                XmlElement hardware = DOM.GetChild(programElem, "Hardware");

                // The mere presence of the pal attribute selects PAL, whatever its value; pal then
                // goes to the VIC_6560 constructor, which in turn decides the frame time.
                pal = DOM.HasAttribute(hardware, "pal");

                // Overrides the cycle budget per frame and recomputes the clock for the selected
                // standard; for example frame="20000" on NTSC gives a clock of 20000 × 60 =
                // 1200000.
                if (DOM.HasAttribute(hardware, "frame"))
                {
                    if (pal)
                    {
                        PAL_CPU_CYCLES_PER_FRAME = DOM.GetAttributeInt(hardware, "frame");
                        PAL_CPU_CLOCK = PAL_CPU_CYCLES_PER_FRAME * 50;
                    }
                    else
                    {
                        NTSC_CPU_CYCLES_PER_FRAME = DOM.GetAttributeInt(hardware, "frame");
                        NTSC_CPU_CLOCK = NTSC_CPU_CYCLES_PER_FRAME * 60;
                    }
                }

                if (DOM.HasAttribute(hardware, "ram"))
                {
                    ramArea = DOM.GetAttributeInt(hardware, "ram");

                    // Smaller RAM sizes are modelled by making ranges read-only: 5 blocks
                    // 0x0400–0x0FFF and 0x2000–0x7FFF, 8 blocks 0x2000–0x7FFF, and 16 blocks
                    // 0x4000–0x7FFF. An unsupported value only prints a message and leaves all RAM
                    // writable.
                    switch (ramArea)
                    {
                        case 32:
                            // default memory configuration, no need to do anything
                            break;

                        case 5:
                            memory.SetReadOnly(0x0400, 0x0C00);
                            memory.SetReadOnly(0x2000, 0x2000);
                            memory.SetReadOnly(0x4000, 0x2000);
                            memory.SetReadOnly(0x6000, 0x2000);
                            break;

                        case 8:
                            memory.SetReadOnly(0x2000, 0x2000);
                            memory.SetReadOnly(0x4000, 0x2000);
                            memory.SetReadOnly(0x6000, 0x2000);
                            break;

                        case 16:
                            memory.SetReadOnly(0x4000, 0x2000);
                            memory.SetReadOnly(0x6000, 0x2000);
                            break;

                        default:
                            Console.WriteLine("Unsupported RAM expansion!!!");
                            break;
                    }
                }

                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "randomFix"))
                {
                    randomFix = true;
                }

                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "jiffyTimerFix"))
                {
                    jiffyTimerFix = true;
                }

                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ioAddressFix"))
                {
                    ioAddressFix = true;
                }
            }

            // Each ROM is read from an embedded resource, copied to its base address and then made
            // read-only. A missing resource yields a null stream, and the exception that follows
            // is caught here so Initialize returns false.
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_VIC20_Kernel.rom");

                // The kernel image is also kept in biosROM.
                biosROM = new byte[stream.Length];
                stream.Read(biosROM, 0, (int)stream.Length);
                memory.WriteArray(ROM_SYSTEM_START, biosROM);
                memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_VIC20_BASIC.rom");

                byte[] romBASIC = new byte[stream.Length];
                stream.Read(romBASIC, 0, (int)stream.Length);
                memory.WriteArray(ROM_BASIC_START, romBASIC);
                memory.SetReadOnly(ROM_BASIC_START, ROM_BASIC_AMOUNT);

                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_VIC20_CharSet.rom");
                byte[] romCharSet = new byte[stream.Length];

                stream.Read(romCharSet, 0, (int)stream.Length);
                memory.WriteArray(CHARACTER_SET_START, romCharSet);
                memory.SetReadOnly(CHARACTER_SET_START, CHARACTER_SET_AMOUNT);
            }
            catch
            {
                return false;
            }

            // A null image, as used for the snapshot comparison instance, skips all media handling
            // and sets loadStarted, so CheckLoadStart never injects anything.
            if (programROM != null)
            {
                if (DOM.HasChild(programElem, "Fix"))
                {
                    XmlElement fix = DOM.GetChild(programElem, "Fix");

                    if (DOM.HasAttribute(fix, "address"))
                    {
                        // The Fix value is a string of hex byte pairs applied from address upward.
                        // Example: "A9 00" without spaces is 0xA9, 0x00. Addresses below the image
                        // length patch the image itself, and other addresses patch emulated
                        // memory. This runs before the media switch, so cartridges are loaded from
                        // the patched image.
                        uint address = (uint)DOM.GetAttributeInt(fix, "address");
                        // The hex string needs an even number of digits, as each step takes two
                        // characters.
                        string data = DOM.GetValue(fix);

                        for (int i = 0; i < data.Length; i += 2)
                        {
                            int value = Convert.ToInt32("0x" + data.Substring(i, 2), 16);

                            if (address >= this.programROM.Length)
                            {
                                memory.WriteByte(address, (byte)value);
                            }
                            else
                            {
                                this.programROM[address] = (byte)value;
                            }

                            address++;
                        }
                    }
                }

                // mediaType selects how the image is used: 0 places cartridge data into memory
                // now, while 101, 100 and 2 only record settings here and load later in
                // CheckLoadStart or Check_SubroutineCall.
                switch (mediaType)
                {
                    case 0:
                        {
                            // With a files list, each named file is downloaded from the program's
                            // folder and the i-th file goes to the i-th Memory_Banking value. A
                            // failed download, or no Memory_Banking child at all, fails
                            // Initialize.
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Download"), "files"))
                            {
                                string[] fileNames = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",");

                                for (int i = 0; i < fileNames.Length; i++)
                                {
                                    byte[] fileROM = Downloader.Load(@"Commodore_VIC20/" + programTitle + "/" + Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",")[i], 0);

                                    if (fileROM == null)
                                    {
                                        return false;
                                    }

                                    if (DOM.GetChild(programElem, "Memory_Banking", 0) == null)
                                    {
                                        return false;
                                    }

                                    ushort bank = (ushort)DOM.GetValueInt(DOM.GetChild(programElem, "Memory_Banking", i));

                                    // A length 2 more than a multiple of 4 KB is taken to start
                                    // with a two-byte header, which is skipped; for example a
                                    // 0x2002-byte file puts 0x2000 bytes at the bank and marks
                                    // them read-only.
                                    if ((fileROM.Length % 0x1000) == 0x0002)
                                    {
                                        memory.WriteArray(bank, fileROM, 2, fileROM.Length - 2);
                                        memory.SetReadOnly(bank, (uint)(fileROM.Length - 2));
                                    }
                                    else
                                    {
                                        memory.WriteArray(bank, fileROM, fileROM.Length);
                                        memory.SetReadOnly(bank, (uint)fileROM.Length);
                                    }
                                }
                            }
                            else
                            {
                                // Bare 4 KB and 8 KB images default to 0xA000 unless a
                                // Memory_Banking value is given; CHARACTER_SET_AMOUNT equals the
                                // 0x1000 written. Setting loadStarted keeps CheckLoadStart from
                                // acting on them.
                                if (programROM.Length == 0x1000)
                                {
                                    ushort address = 0xA000;

                                    if (DOM.HasChild(programElem, "Memory_Banking"))
                                    {
                                        address = (ushort)DOM.GetChildValueInt(programElem, "Memory_Banking");
                                    }

                                    memory.WriteArray(address, programROM, 0x1000);
                                    memory.SetReadOnly(address, CHARACTER_SET_AMOUNT);
                                    loadStarted = true;
                                }
                                else
                                {
                                    if (programROM.Length == 0x2000)
                                    {
                                        ushort address = 0xA000;

                                        if (DOM.HasChild(programElem, "Memory_Banking"))
                                        {
                                            address = (ushort)DOM.GetChildValueInt(programElem, "Memory_Banking");
                                        }

                                        memory.WriteArray(address, programROM, 0x2000);
                                        memory.SetReadOnly(address, 0x2000);
                                        loadStarted = true;
                                    }
                                    else
                                    {
                                        // A bare 16 KB image is split into two 8 KB halves, the
                                        // first at 0x6000 and the second, read from offset 0x2000,
                                        // at 0xA000; the first and second Memory_Banking values
                                        // override those addresses.
                                        if (programROM.Length == 0x4000)
                                        {
                                            ushort address1 = 0x6000;
                                            ushort address2 = 0xA000;

                                            if (DOM.GetChild(programElem, "Memory_Banking", 0) != null)
                                            {
                                                address1 = (ushort)DOM.GetValueInt(DOM.GetChild(programElem, "Memory_Banking", 0));
                                            }

                                            if (DOM.GetChild(programElem, "Memory_Banking", 1) != null)
                                            {
                                                address2 = (ushort)DOM.GetValueInt(DOM.GetChild(programElem, "Memory_Banking", 1));
                                            }

                                            memory.WriteArray(address1, programROM, 0x2000);
                                            memory.SetReadOnly(address1, 0x2000);

                                            memory.WriteArray(address2, programROM, 0x2000, 0x2000);
                                            memory.SetReadOnly(address2, 0x2000);
                                            loadStarted = true;
                                        }
                                        else
                                        {
                                            // Otherwise a little-endian value of 0xA000 in the
                                            // first two bytes marks a headed image: data from
                                            // offset 2 goes to 0xA000, 8 KB when the file is
                                            // longer than 0x1002 bytes and 4 KB otherwise.
                                            // Example: a 0x1002-byte file loads 4 KB, a
                                            // 0x2002-byte file 8 KB.
                                            if ((programROM[0] + (programROM[1] << 8)) == 0xA000)
                                            {
                                                memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, ((programROM.Length > 0x1002) ? 0x2000 : 0x1000));
                                                memory.SetReadOnly((uint)(programROM[0] + (programROM[1] << 8)), (uint)((programROM.Length > 0x1002) ? 0x2000 : 0x1000));
                                                loadStarted = true;
                                            }
                                            else
                                            {
                                                // Two headed 8 KB blocks back to back: the header at
                                                // offsets 0–1 gives the first block's address, and
                                                // the second header at offsets 8194–8195 must be
                                                // 0xA000, with that block's data from offset 8196.
                                                // If no layout matches, nothing is loaded and
                                                // loadStarted stays false.
                                                if ((programROM.Length > 0x2003) && ((programROM[8194] + (programROM[8195] << 8)) == 0xA000))
                                                {
                                                    memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, 0x2000);
                                                    memory.SetReadOnly((uint)(programROM[0] + (programROM[1] << 8)), 0x2000);
                                                    memory.WriteArray((uint)(programROM[8194] + (programROM[8195] << 8)), programROM, 8196, 0x2000);
                                                    memory.SetReadOnly((uint)(programROM[8194] + (programROM[8195] << 8)), 0x2000);
                                                    loadStarted = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // A call attribute clears loadStarted, so CheckLoadStart runs when the
                            // CPU reaches 0xE5E8 and then jumps to callAddress instead of writing
                            // the default start bytes.
                            if (DOM.HasChild(programElem, "Media") && DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
                            {
                                callAddress = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");
                                loadStarted = false;
                            }
                        }
                        break;

                    // Settings used later by CheckLoadStart for this media type; the Media child
                    // is expected to exist.
                    case 101:
                        {
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fixPointers"))
                            {
                                fixPointers = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairAddress"))
                            {
                                repairAddress = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "repairAddress");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairPointers"))
                            {
                                repairPointers = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "repairPointers");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairBASIC"))
                            {
                                repairBASIC = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "repairBASIC");
                            }
                        }
                        break;

                    // load replaces the header address when the image is injected, and call
                    // replaces the default start; both keep 0 to mean unset.
                    case 100:
                        {
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "load"))
                            {
                                loadAddress = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "load");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
                            {
                                callAddress = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");
                            }
                        }
                        break;

                    // Disk image options: nameEndCheck, checkDeleted and extendedFileSearch change
                    // ExtractFile's matching and scan, serialRead turns on the serial intercepts,
                    // and the repair, pointer, status and IRQ settings apply when files are
                    // loaded.
                    case 2:
                        {
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "nameEndCheck"))
                            {
                                nameEndCheck = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fixPointers"))
                            {
                                fixPointers = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "extended"))
                            {
                                extendedFileSearch = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "checkDeleted"))
                            {
                                checkDeleted = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "serialRead"))
                            {
                                serialRead = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "statusFix"))
                            {
                                statusFix = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "enableIRQ"))
                            {
                                enableIRQ = true;
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairAddress"))
                            {
                                repairAddress = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "repairAddress");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairPointers"))
                            {
                                repairPointers = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "repairPointers");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairFile"))
                            {
                                repairFile = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "repairFile");
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "repairFile2"))
                            {
                                repairFile2 = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "repairFile2");
                            }

                            // Both the local image and the field are replaced so ExtractFile,
                            // which reads the field, sees the unpacked image; a failed
                            // decompression fails Initialize.
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "decompress"))
                            {
                                programROM = Downloader.UnGZip(programROM);

                                if (programROM == null)
                                {
                                    return false;
                                }

                                this.programROM = programROM;
                            }
                        }
                        break;
                }
            }
            else
            {
                loadStarted = true;
            }

            // The chips are created after memory exists and media is placed; vic receives the pal
            // choice read above.
            cpu = new MOS6502(this);
            vic = new VIC_6560(this, REGISTERS_VIC, pal);
            via1 = new PIA_6522(this, REGISTERS_VIA1);
            via2 = new PIA_6522(this, REGISTERS_VIA2);

            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            // These Controller attributes switch features on by their presence alone.
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "useCursors"))
            {
                useCursors = true;
            }

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "keyboardScanFix"))
            {
                keyboardScanFix = true;
            }

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "keyboardScanFix2"))
            {
                keyboardScanFix2 = true;
            }

            // Frame time follows the VIC's standard: 20 ms at 50 Hz or about 16.67 ms at 60 Hz.
            if (vic.pal)
            {
                FRAME_TIME_MS = (double)1000 / 50; // 50Hz
            }
            else
            {
                FRAME_TIME_MS = (double)1000 / 60; // 60Hz
            }

            return true;
        }

        /// <summary>
        /// While loadStarted is false, Run and Debug call CheckLoadStart after every instruction.
        /// loadAddress and callAddress use 0 for not set, and a repair value of 0 means no repair.
        /// </summary>
        private bool loadStarted = false;
        private bool nameEndCheck = false;
        private bool fixPointers = false;
        private bool extendedFileSearch = false;
        private bool checkDeleted = false;
        private bool serialRead = false;
        private bool statusFix = false;
        private bool enableIRQ = false;
        private int repairPointers = 0;
        private int repairAddress = 0;
        private int repairBASIC = 0;
        private string repairFile = null;
        private string repairFile2 = null;
        private ushort loadAddress = 0x0000;
        private ushort callAddress = 0x0000;

        /// <summary>
        /// Finds a file in the disk image by name and returns its bytes, or null. Names are
        /// compared from entry offset 5: '?' matches any character and a '*' in the last position
        /// is skipped. Only fileName.Length characters are compared, so "ABC" also matches "ABCD"
        /// unless nameEndCheck requires the 0xA0 byte right after the name. Each sector starts with
        /// a two-byte link to the next track and sector, followed by 254 data bytes.
        /// </summary>
        private byte[] ExtractFile(string fileName)
        {
            int entry = track[BAM_TRACK] + SECTOR_SIZE;

            while (true)
            {
                bool found = true;

                // With checkDeleted, entries whose byte at offset 1 is 0xFF never match.
                if (checkDeleted && (programROM[entry + 1] == 0xFF))
                {
                    found = false;
                }

                for (int j = 0; j < fileName.Length; j++)
                {
                    if ((programROM[entry + j + 5] != fileName[j]) && (fileName[j] != '?'))
                    {
                        if ((fileName[j] == '*') && (j == (fileName.Length - 1)))
                        {
                            // Do nothing
                        }
                        else
                        {
                            found = false;
                            break;
                        }
                    }
                }

                if (nameEndCheck && (programROM[entry + fileName.Length + 5] != 0xA0))
                {
                    found = false;
                }

                // Offsets 3 and 4 hold the first track and sector, and offsets 30–31 a
                // little-endian size in blocks.
                int fileTrack = programROM[entry + 3];
                int fileSector = programROM[entry + 4];
                int fileSize = programROM[entry + 30] + (programROM[entry + 31] * SECTOR_SIZE);

                if (found)
                {
                    // Room for every block in full; the last block is trimmed below.
                    byte[] file = new byte[fileSize * 254];
                    int p = 0;

                    int track = fileTrack - 1;
                    int sector = fileSector;

                    for (int s = 0; s < fileSize; s++)
                    {
                        int position = this.track[track];
                        int blockSector = sector;

                        sector++;

                        if (sector == SECTORS_PER_TACK)
                        {
                            sector = 0;
                            track--;
                        }

                        position += blockSector * SECTOR_SIZE;

                        Array.Copy(programROM, position + 2, file, p, 254);
                        p += 254;

                        // Links store track numbers from 1, so subtracting one gives the track
                        // index, and a link track of 0 becomes -1.
                        track = programROM[position] - 1;
                        sector = programROM[position + 1];

                        // On the final block a link track of 0 means the sector byte is the index
                        // of the last used byte, so 255 minus it is the unused tail. Example: two
                        // blocks with final byte 80 give 508 − 175 = 333 bytes, that is 254 + 79.
                        if ((track == -1) && (s == (fileSize - 1)))
                        {
                            Array.Resize(ref file, file.Length - (255 - sector));
                        }
                    }

                    return file;
                }

                // Without extendedFileSearch the scan stops at the first entry with a zero size;
                // with it, the scan runs through every entry up to track[18], the start of the
                // following track, whatever the sizes.
                if ((extendedFileSearch && (entry >= track[18])) || (!extendedFileSearch && (fileSize == 0)))
                {
                    break;
                }

                entry += DIRECTORY_ENTRY_SIZE;
            }

            return null;
        }

        /// <summary>
        /// Walks the chain of line links in a loaded program image and adds offset to each, in
        /// place. startAddress is the header's load address minus 2, so address − startAddress
        /// gives a file index. Example with a header already moved to 0x1201: startAddress is
        /// 0x11FF, a first link of 0x100B with offset 0x200 becomes 0x120B, and the next index is
        /// 0x120B − 0x11FF = 12. The walk stops at a zero link or a negative index.
        /// </summary>
        private void RepairPointers(byte[] file, int offset)
        {
            int startAddress = ((file[0] + (file[1] << 8)) - 2);
            int index = 2;

            while (index < file.Length)
            {
                int nextAddress = (file[index] + (file[index + 1] << 8));

                if (nextAddress == 0)
                {
                    break;
                }

                nextAddress += offset;
                file[index] = (byte)(nextAddress & 0xFF);
                file[index + 1] = (byte)(nextAddress >> 8);

                index = nextAddress - startAddress;

                if (index < 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Converts the CPU's total cycles to milliseconds for the current standard; for example
        /// 17030 cycles at the NTSC clock of 1021800 is about 16.67 ms, one frame. Returns 0 before
        /// the CPU exists.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
            {
                return 0;
            }

            if (vic.pal)
            {
                return (double)cpu.totalCyclesSpent / ((double)PAL_CPU_CLOCK / (double)1000);
            }
            else
            {
                return (double)cpu.totalCyclesSpent / ((double)NTSC_CPU_CLOCK / (double)1000);
            }
        }

        /// <summary>
        /// The status text is the CPU's total cycle count, or empty before Initialize.
        /// </summary>
        public override string GetRuntimeStatus()
        {
            if (cpu == null)
            {
                return "";
            }

            return cpu.totalCyclesSpent.ToString();
        }

        /// <summary>
        /// Both branches return the base controls, so every index gets base.GetControls.
        /// </summary>
        public override List<Control> GetControls(int index)
        {
            if (index <= 3)
            {
                return base.GetControls(index);
            }
            else
            {
                return base.GetControls(index);
            }
        }

        /// <summary>
        /// Writes status code 1 on press and 3 on release into keyboard.keyStatus at the given
        /// index; the codes are interpreted by Keyboard.
        /// </summary>
        public override void KeyPressed(int index)
        {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// The list order fixes the numbers OptionPressed and OptionReleased use, position plus
        /// one: 1 to 4 are F1, F3, F5 and F7, and 5 and 6 are file1 and file2 when both exist.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> retVal = new List<Option>();

            retVal.Add(keyF1);
            retVal.Add(keyF3);
            retVal.Add(keyF5);
            retVal.Add(keyF7);

            if (file1 != null)
            {
                retVal.Add(file1);
            }

            if (file2 != null)
            {
                retVal.Add(file2);
            }

            return retVal;
        }

        /// <summary>
        /// An option not in the list has index -1, which becomes 0 and matches no case.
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
                    keyF1.Pressed = true;
                    break;

                case 2:
                    keyF3.Pressed = true;
                    break;

                case 3:
                    keyF5.Pressed = true;
                    break;

                case 4:
                    keyF7.Pressed = true;
                    break;

                // Selecting a file option activates and restarts that file; releasing it has no
                // effect, as OptionReleased handles only 1 to 4.
                case 5:
                    if (file1 != null)
                    {
                        ActivateFile(0, true);
                    }
                    break;

                case 6:
                    if (file2 != null)
                    {
                        ActivateFile(1, true);
                    }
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
                    keyF1.Pressed = false;
                    break;

                case 2:
                    keyF3.Pressed = false;
                    break;

                case 3:
                    keyF5.Pressed = false;
                    break;

                case 4:
                    keyF7.Pressed = false;
                    break;
            }
        }

        /// <summary>
        /// The CPU disassembles all 64 KB, then each chip appends its own lines to the same list.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            vic.Disassemble(programCode);
            via1.Disassemble(programCode);
            via2.Disassemble(programCode);

            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
        }

        private bool insidePreassembledCode = false;

        /// <summary>
        /// Reports dirty only on the call where the CPU has just left preassembled code; the
        /// current state is stored for the next call, so staying inside or outside returns false.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;
            bool inside = cpu.Program_InsidePreassembledCode();

            if (!inside && insidePreassembledCode)
            {
                dirty = true;
            }

            insidePreassembledCode = inside;

            return dirty;
        }

        public override void Update()
        {
            vic.Update();

            via1.Update();
            via2.Update();
        }

        /// <summary>
        /// Spends one frame's cycle budget. After each instruction the VIC advances by the scaled
        /// cycle count, both VIAs by the raw count, and CheckLoadStart is polled until the program
        /// has started. The last instruction may run past the budget; each call starts again from
        /// the full count.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run()) { return false; }

            int cyclesToRun = vic.pal ? PAL_CPU_CYCLES_PER_FRAME : NTSC_CPU_CYCLES_PER_FRAME;

            while (cyclesToRun > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }

                cyclesToRun -= cpu.cyclesSpent;

                vic.Run((vic.pal ? PAL_VIC_CYCLES_PER_CPU_CYCLE : NTSC_VIC_CYCLES_PER_CPU_CYCLE) * cpu.cyclesSpent);

                via1.Run(cpu.cyclesSpent);
                via2.Run(cpu.cyclesSpent);

                if (!loadStarted)
                {
                    CheckLoadStart();
                }
            }

            return true;
        }

        /// <summary>
        /// Swaps the program image to the file named by the dest attribute of the Download child at
        /// index. Does nothing if that file is already active or the download fails, so the options
        /// and activeFile change only together with the image. With init the CPU is put into state
        /// 1, loadStarted is cleared so CheckLoadStart injects from the new image at 0xE5E8, and
        /// four sound channels get volume 0 events. SetSnapshot passes init false so restored state
        /// is not reset.
        /// </summary>
        public void ActivateFile(int index, bool init)
        {
            if (activeFile == index)
            {
                return;
            }

            string title = DOM.GetAttributeValue(DOM.GetChild(programElem, "Download", index), "dest");
            byte[] fileROM = Downloader.Load(@"Commodore_VIC20/" + programTitle + "/" + title, 0);

            if (fileROM == null)
            {
                return;
            }

            if (file1 != null)
            {
                file1.Enabled = (index == 0);
            }

            if (file2 != null)
            {
                file2.Enabled = (index == 1);
            }

            this.programROM = fileROM;
            activeFile = index;

            if (init)
            {
                cpu.ChangeState(1);

                loadStarted = false;

                sound.ClearEvents();
                sound.AddEvent(0, 200, SoundEvent.Target.VOLUME, (float)0);
                sound.AddEvent(1, 200, SoundEvent.Target.VOLUME, (float)0);
                sound.AddEvent(2, 200, SoundEvent.Target.VOLUME, (float)0);
                sound.AddEvent(3, 200, SoundEvent.Target.VOLUME, (float)0);
            }
        }

        /// <summary>
        /// Runs the same frame loop as Run, but after each instruction asks the debugger whether to
        /// break when the CPU state is 32 with nothing pending, or when 32 is pending from another
        /// state. A break ends the frame early and the rest of the budget is dropped.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) { return false; }

            int cyclesToRun = vic.pal ? PAL_CPU_CYCLES_PER_FRAME : NTSC_CPU_CYCLES_PER_FRAME;

            while (cyclesToRun > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }

                cyclesToRun -= cpu.cyclesSpent;

                vic.Run((vic.pal ? PAL_VIC_CYCLES_PER_CPU_CYCLE : NTSC_VIC_CYCLES_PER_CPU_CYCLE) * cpu.cyclesSpent);

                via1.Run(cpu.cyclesSpent);
                via2.Run(cpu.cyclesSpent);

                if (!loadStarted)
                {
                    CheckLoadStart();
                }

                if ((cpu.state == 32) && (cpu.pendingState == 0))
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else
                {
                    if ((cpu.state != 32) && (cpu.pendingState == 32))
                    {
                        if (debugger.CheckBreak())
                        {
                            break;
                        }
                    }
                }
            }

            return true;
        }

        public override bool Terminate()
        {
            if (!base.Terminate()) { return false; }

            return true;
        }

        /// <summary>
        /// For example a ram value of 16 gives "16KB RAM".
        /// </summary>
        public override string GetDebugTitle()
        {
            return ramArea.ToString() + "KB RAM";
        }

        /// <summary>
        /// Titles for indexes 0 to 3 in the order GetDataBlock serves them; other indexes get an
        /// empty string.
        /// </summary>
        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - MOS6502";
                case 1: return "VIC-6560";
                case 2: return "VIA1";
                case 3: return "VIA2";
            }

            return "";
        }

        /// <summary>
        /// A second machine used only to decode a snapshot for comparison in GetDataBlock.
        /// </summary>
        Commodore_VIC20 checkState = null;

        /// <summary>
        /// With a snapshot, loads it into a lazily built second instance so each chip's status can
        /// be shown against the saved one; a null snapshot discards that instance. Indexes outside
        /// 0–3 return false.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Commodore_VIC20(programElem);
                    // A null image makes Initialize skip media handling and downloads for this
                    // instance.
                    checkState.Initialize((byte[])null);
                    // serialRead is copied because SetSnapshot's read order depends on it;
                    // multiFile already matches since the constructor sets it from the same
                    // element.
                    checkState.serialRead = this.serialRead;
                }

                checkState.SetSnapshot(snapshot);
            }
            else
            {
                checkState = null;
            }

            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState == null ? null : checkState.cpu);
                case 1: return vic.GetStatus(dataBlock, checkState == null ? null : checkState.vic);
                case 2: return via1.GetStatus(dataBlock, checkState == null ? null : checkState.via1);
                case 3: return via2.GetStatus(dataBlock, checkState == null ? null : checkState.via2);
            }

            return false;
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            if ((deviceID != DEVICE_ID) || (release != RELEASE))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Layout: device id, release, loadStarted, then the serial buffer as a count and bytes
        /// only when serialRead is set, activeFile only when multiFile is set, then CPU, VIC, both
        /// VIAs, memory, display and sound. The &amp;&amp; chain stops at the first part that
        /// fails, leaving later parts unwritten, and the snapshot is closed either way.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(loadStarted);

            if (serialRead)
            {
                // A null buffer and an empty one are both stored as count 0, which SetSnapshot
                // reads back as null.
                if (serialBuffer == null)
                {
                    snapshot.Write(0);
                }
                else
                {
                    snapshot.Write(serialBuffer.Count);
                    snapshot.Write(serialBuffer.ToArray());
                }
            }

            if (multiFile)
            {
                snapshot.Write(activeFile);
            }

            if (cpu.GetSnapshot(snapshot) &&
                vic.GetSnapshot(snapshot) &&
                via1.GetSnapshot(snapshot) &&
                via2.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot))
            {
                success = true;
            }

            snapshot.Close();

            return success;
        }

        /// <summary>
        /// Reads in exactly GetSnapshot's order, so serialRead and multiFile must match the saving
        /// instance. The id and release bytes are only skipped here; CheckSnapshot is where they
        /// are compared.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.ReadByte();
            snapshot.ReadByte();
            loadStarted = snapshot.ReadBoolean();

            if (serialRead)
            {
                int bufferSize = snapshot.ReadInt();

                if (bufferSize == 0)
                {
                    serialBuffer = null;
                }
                else
                {
                    byte[] buffer = new byte[bufferSize];

                    snapshot.ReadBytes(buffer);
                    serialBuffer = new List<byte>(buffer);
                }
            }

            if (multiFile)
            {
                // Restores the active file without a reset; if the saved index is already active,
                // no download happens.
                ActivateFile(snapshot.ReadInt(), false);
            }

            if (cpu.SetSnapshot(snapshot) &&
                vic.SetSnapshot(snapshot) &&
                via1.SetSnapshot(snapshot) &&
                via2.SetSnapshot(snapshot) &&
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
        /// Checks addresses in a fixed priority and acts only on the first match. With
        /// jiffyTimerFix, 0x00A2 gets the low byte of display.counter; with randomFix, 0x00A5 gets
        /// a random byte 0–255; 0x90F4 always gets the low byte of vic.frameCycle. After those,
        /// reads in the VIA and VIC ranges are passed to the chips.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            // With keyboardScanFix2, 0x0099 is set to 0 only while the program counter is 0xF1F5;
            // at any other program counter this read does nothing, since the rest of the chain is
            // in the else branch.
            if ((location == 0x0099) && keyboardScanFix2)
            {
                if (cpu.ProgramCounter() == 0xF1F5)
                {
                    memory.WriteByte(location, 0x00);
                }
            }
            else
            {
                if ((location == 0x00A2) && jiffyTimerFix)
                {
                    memory.WriteByte(location, (byte)(display.counter & 0xFF));
                }
                else
                {
                    if ((location == 0x00A5) && randomFix)
                    {
                        memory.WriteByte(location, (byte)rand.Next(0x100));
                    }
                    else
                    {
                        if (location == 0x90F4)
                        {
                            memory.WriteByte(location, (byte)(vic.frameCycle & 0xFF));
                        }
                        else
                        {
                            if ((location >= 0x9110) && (location < 0x9120))
                            {
                                via1.Memory_Reading(location);
                            }
                            else
                            {
                                if ((location >= 0x9120) && (location < 0x9130))
                                {
                                    via2.Memory_Reading(location);
                                }
                                else
                                {
                                    if ((location >= 0x9000) && (location < 0x9040))
                                    {
                                        vic.Memory_Reading(location);
                                    }
                                    else
                                    {
                                        // Because the exact ranges are tested first, ioAddressFix
                                        // only adds 0x9130–0x93FF, sending those to via2.
                                        if (ioAddressFix && (location >= 0x9110) && (location < 0x9400))
                                        {
                                            via2.Memory_Reading(location);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same routing as Memory_Reading without the special cells: VIC first, then via1, via2,
        /// and with ioAddressFix the remaining 0x9130–0x93FF to via2.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if ((location >= 0x9000) && (location < 0x9040))
            {
                vic.Memory_Writing(location);
            }
            else
            {
                if ((location >= 0x9110) && (location < 0x9120))
                {
                    via1.Memory_Writing(location);
                }
                else
                {
                    if ((location >= 0x9120) && (location < 0x9130))
                    {
                        via2.Memory_Writing(location);
                    }
                    else
                    {
                        if (ioAddressFix && (location >= 0x9110) && (location < 0x9400))
                        {
                            via2.Memory_Writing(location);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts once the program counter reaches 0xE5E8 while loadStarted is false. Adds a random
        /// 0–127 to the byte at 0xA2, wrapping within a byte, loads the program for the media type,
        /// then either jumps to callAddress or writes the default start bytes and continues at
        /// 0xE5F1. Setting loadStarted afterwards makes this happen once per load.
        /// </summary>
        private void CheckLoadStart()
        {
            if (!loadStarted)
            {
                if (cpu.ProgramCounter() == 0xE5E8)
                {
                    memory.cell[0xA2] = (byte)(memory.cell[0xA2] + (new System.Random()).Next(0x80));

                    switch (mediaType)
                    {
                        case 2:
                            string fileName = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "run");
                            // For disk media the file named by the Media "run" attribute is
                            // loaded; if it is not found nothing is written, but the start steps
                            // below still run.
                            byte[] hex = ExtractFile(fileName);

                            if (hex != null)
                            {
                                // repairAddress moves the header's load address; repairFile limits
                                // both repairs to one file name, and null applies them to any
                                // file.
                                if (repairAddress != 0)
                                {
                                    if ((repairFile == null) || repairFile.Equals(fileName))
                                    {
                                        int loadAddress = (hex[0] + (hex[1] << 8) + repairAddress);

                                        hex[0] = (byte)(loadAddress & 0xFF);
                                        hex[1] = (byte)(loadAddress >> 8);
                                    }
                                }

                                if (repairPointers != 0)
                                {
                                    if ((repairFile == null) || repairFile.Equals(fileName))
                                    {
                                        RepairPointers(hex, repairPointers);
                                    }
                                }

                                // Data after the two-byte header is copied to the address the
                                // header now holds.
                                memory.WriteArray((uint)(hex[0] + (hex[1] << 8)), hex, 2, hex.Length - 2);

                                // With fixPointers the end is the load address plus the data
                                // length, e.g. load 0x1001 with 0x300 data bytes gives 0x1301;
                                // otherwise the link chain in memory is followed from the load
                                // address to the address holding a zero link.
                                UInt16 endOfProgram = (UInt16)(hex[0] + (hex[1] << 8));

                                if (fixPointers)
                                {
                                    endOfProgram = (UInt16)(hex[0] + (hex[1] << 8) + hex.Length - 2);
                                }
                                else
                                {
                                    while (true)
                                    {
                                        UInt16 word = memory.ReadWord(endOfProgram);

                                        if (word == 0x0000)
                                        {
                                            break;
                                        }

                                        endOfProgram = word;
                                    }
                                }

                                // The same end address goes into the words at 0x2D, 0x2F and 0x31.
                                memory.WriteWord(0x2D, endOfProgram);
                                memory.WriteWord(0x2F, endOfProgram);
                                memory.WriteWord(0x31, endOfProgram);
                            }
                            break;

                        case 101:
                            {
                                // For this media type the repairs change programROM itself;
                                // pointer repair and the fixPointers end rule apply only while
                                // file 0 is active, and repairBASIC adds to the word at 0x2B.
                                if (repairAddress != 0)
                                {
                                    int loadAddress = (programROM[0] + (programROM[1] << 8) + repairAddress);

                                    programROM[0] = (byte)(loadAddress & 0xFF);
                                    programROM[1] = (byte)(loadAddress >> 8);
                                }

                                if (repairPointers != 0)
                                {
                                    if (activeFile == 0)
                                    {
                                        RepairPointers(programROM, repairPointers);
                                    }
                                }

                                memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, programROM.Length - 2);

                                UInt16 endOfProgram = (UInt16)(programROM[0] + (programROM[1] << 8));

                                if (fixPointers && (activeFile == 0))
                                {
                                    endOfProgram = (UInt16)(programROM[0] + (programROM[1] << 8) + programROM.Length - 2);
                                }
                                else
                                {
                                    while (true)
                                    {
                                        UInt16 word = memory.ReadWord(endOfProgram);

                                        if (word == 0x0000)
                                        {
                                            break;
                                        }

                                        endOfProgram = word;
                                    }
                                }

                                if (repairBASIC != 0)
                                {
                                    memory.WriteWord(0x2B, (UInt16)(memory.ReadWord(0x2B) + repairBASIC));
                                }

                                memory.WriteWord(0x2D, endOfProgram);
                                memory.WriteWord(0x2F, endOfProgram);
                                memory.WriteWord(0x31, endOfProgram);
                            }
                            break;

                        case 100:
                            {
                                // A configured load address replaces the header's; the two header
                                // bytes are skipped either way.
                                if (loadAddress != 0)
                                {
                                    memory.WriteArray(loadAddress, programROM, 2, programROM.Length - 2);
                                }
                                else
                                {
                                    memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, programROM.Length - 2);
                                }
                            }
                            break;

                        default:
                            break;
                    }

                    // Without a call address, the bytes 18, 21 and 14 are written from the address
                    // held in the word at 0xD1, then 0x0D at 631 and 1 at 198, before the program
                    // counter moves to 0xE5F1.
                    if (callAddress != 0)
                    {
                        (cpu as MOS6502).programCounter = callAddress;
                    }
                    else
                    {
                        UInt16 index = memory.ReadWord(0xD1);

                        memory.WriteByte(index++, (byte)18);
                        memory.WriteByte(index++, (byte)21);
                        memory.WriteByte(index++, (byte)14);
                        memory.WriteByte(631, (byte)0x0D);
                        memory.WriteByte(198, (byte)0x01);

                        (cpu as MOS6502).programCounter = 0xE5F1;
                    }

                    loadStarted = true;
                    
                    // mediaType -1, set by a rerun load in Check_SubroutineCall, makes the switch
                    // above skip loading; restoring 2 here re-enables the 0xF542 intercept, which
                    // needs mediaType 2.
                    if (mediaType == -1)
                    {
                        mediaType = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Remaining bytes of a file opened through the 0xFFC0 intercept; 0xFFCF and 0xFFE4 take
        /// bytes from its front, and snapshots save it when serialRead is set.
        /// </summary>
        List<byte> serialBuffer = null;

        /// <summary>
        /// Called with a subroutine's target address. For disk media, 0xF542 is served from the
        /// image: the file is written to memory and then RTS is performed on the CPU. With
        /// serialRead, 0xFFC0, 0xFFC6, 0xFFC3, 0xFFCF and 0xFFE4 are handled from serialBuffer.
        /// 0xFFC6, a successful 0xFFC0, and 0xFFCF or 0xFFE4 with data return 3; every other path
        /// returns 0.
        /// </summary>
        public override int Check_SubroutineCall(uint address)
        {
            if ((address == 0xF542) && (mediaType == 2))
            {
                // The name length is read from 0xB7 and its address from the word at 0xBB, and
                // zero bytes in the name are dropped. An empty name or a missing file falls
                // through to the serial checks below, where 0xF542 matches no case and 0 is
                // returned.
                int nameLength = memory.ReadByte(0xB7);

                if (nameLength != 0)
                {
                    UInt16 nameAddress = memory.ReadWord(0xBB);

                    string fileName = "";

                    for (int i = 0; i < nameLength; i++)
                    {
                        if (memory.ReadByte(nameAddress + i) != 0)
                        {
                            fileName = fileName + Convert.ToChar(memory.ReadByte(nameAddress + i)).ToString();
                        }
                    }

                    byte[] hex = ExtractFile(fileName);

                    if (hex != null)
                    {
                        if (repairAddress != 0)
                        {
                            // Unlike CheckLoadStart, a second name in repairFile2 also qualifies
                            // for the repairs.
                            if ((repairFile == null) || repairFile.Equals(fileName) || ((repairFile2 != null) && repairFile2.Equals(fileName)))
                            {
                                int loadAddress = (hex[0] + (hex[1] << 8) + repairAddress);

                                hex[0] = (byte)(loadAddress & 0xFF);
                                hex[1] = (byte)(loadAddress >> 8);
                            }
                        }

                        if (repairPointers != 0)
                        {
                            if ((repairFile == null) || repairFile.Equals(fileName) || ((repairFile2 != null) && repairFile2.Equals(fileName)))
                            {
                                RepairPointers(hex, repairPointers);
                            }
                        }

                        memory.WriteArray((uint)(hex[0] + (hex[1] << 8)), hex, 2, hex.Length - 2);

                        // The end pointers and the rest of this block apply when the name ends in
                        // ".PRG" or matches rerun, rerun2 or rerun3; an attribute with an empty
                        // value matches any name.
                        if (fileName.EndsWith(".PRG") || ((DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "rerun")) && (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun") == "" || DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun").Equals(fileName))) ||
                            ((DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "rerun2")) && (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun2") == "" || DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun2").Equals(fileName)))
                            || ((DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "rerun3")) && (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun3") == "" || DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "rerun3").Equals(fileName)))
                        )
                        {
                            UInt16 endOfProgram = (UInt16)(hex[0] + (hex[1] << 8));

                            if (fixPointers)
                            {
                                endOfProgram = (UInt16)(hex[0] + (hex[1] << 8) + hex.Length - 2);
                            }
                            else
                            {
                                while (true)
                                {
                                    UInt16 word = memory.ReadWord(endOfProgram);

                                    if (word == 0x0000)
                                    {
                                        break;
                                    }

                                    endOfProgram = word;
                                }
                            }

                            memory.WriteWord(0x2D, endOfProgram);
                            memory.WriteWord(0x2F, endOfProgram);
                            memory.WriteWord(0x31, endOfProgram);

                            // updateRegisters copies the end pointer bytes at 0x2D and 0x2E into X
                            // and Y.
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "updateRegisters"))
                            {
                                (cpu as MOS6502).registerX = memory.ReadByte(0x2D);
                                (cpu as MOS6502).registerY = memory.ReadByte(0x2E);
                            }

                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "varFix"))
                            {
                                // varFix writes 0x1A into the four bytes 0xE1A7 to 0xE1AA.
                                memory.WriteByte(0xE1A7, 0x1A);
                                memory.WriteByte(0xE1A8, 0x1A);
                                memory.WriteByte(0xE1A9, 0x1A);
                                memory.WriteByte(0xE1AA, 0x1A);
                            }

                            // Only the rerun attribute, not rerun2 or rerun3, re-arms
                            // CheckLoadStart: loadStarted is cleared and mediaType set to -1, so
                            // the next pass through 0xE5E8 skips loading and then restores
                            // mediaType 2.
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "rerun"))
                            {
                                loadStarted = false;
                                mediaType = -1;
                            }
                        }

                        // statusFix and enableIRQ apply to every file loaded here, not only to the
                        // names matched above; eofFix writes 0x09 at 0xAE.
                        if (statusFix)
                        {
                            (cpu as MOS6502).ClearFlag_Carry();
                        }

                        if (enableIRQ)
                        {
                            (cpu as MOS6502).ClearFlag_InterruptDisable();
                        }

                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "eofFix"))
                        {
                            memory.WriteByte(0xAE, 0x09);
                        }

                        (cpu as MOS6502).RTS();

                        return 0;
                    }
                }
            }

            if (serialRead)
            {
                switch (address)
                {
                    // Opening: the name is read without dropping zero bytes, a one- or
                    // two-character prefix ending in ':' is removed, and anything from the first
                    // comma is cut. Example: "0:GAME,P,R" becomes "GAME,P,R" and then "GAME". A
                    // found file fills serialBuffer and returns 3 with carry clear; otherwise 0 is
                    // returned.
                    case 0xFFC0:
                        int nameLength = memory.ReadByte(0xB7);

                        if (nameLength != 0)
                        {
                            UInt16 nameAddress = memory.ReadWord(0xBB);

                            string fileName = "";

                            for (int i = 0; i < nameLength; i++)
                            {
                                fileName = fileName + Convert.ToChar(memory.ReadByte(nameAddress + i)).ToString();
                            }

                            if ((fileName.Length > 1) && (fileName[1] == ':'))
                            {
                                fileName = fileName.Substring(2);
                            }

                            if ((fileName.Length > 2) && (fileName[2] == ':'))
                            {
                                fileName = fileName.Substring(3);
                            }

                            if (fileName.IndexOf(",") != -1)
                            {                            
                                fileName = fileName.Substring(0, fileName.IndexOf(","));
                            }

                            byte[] hex = ExtractFile(fileName);

                            if (hex != null)
                            {
                                serialBuffer = new List<byte>(hex);
                                (cpu as MOS6502).ClearFlag_Carry();
                                return 3;
                            }
                        }
                        break;

                    // Always returns 3 with carry clear, whether or not a buffer exists.
                    case 0xFFC6:
                        (cpu as MOS6502).ClearFlag_Carry();
                        return 3;

                    // Drops any remaining buffered bytes and returns 0.
                    case 0xFFC3:
                        serialBuffer = null;
                        break;

                    // Moves the next buffered byte into the accumulator and removes it from the
                    // buffer; with an empty or missing buffer 0 is returned.
                    case 0xFFCF:
                        if ((serialBuffer != null) && (serialBuffer.Count > 0))
                        {
                            byte value = serialBuffer[0];

                            (cpu as MOS6502).accumulator = value;
                            serialBuffer.RemoveAt(0);
                            (cpu as MOS6502).ClearFlag_Carry();
                            return 3;
                        }
                        break;

                    // Same as 0xFFCF, but only while the byte at 0x13 is nonzero.
                    case 0xFFE4:
                        if ((memory.ReadByte(0x13) != 0) && (serialBuffer != null) && (serialBuffer.Count > 0))
                        {
                            byte value = serialBuffer[0];

                            (cpu as MOS6502).accumulator = value;
                            serialBuffer.RemoveAt(0);
                            (cpu as MOS6502).ClearFlag_Carry();
                            return 3;
                        }
                        break;
                }
            }

            return 0;
        }
    }
}
