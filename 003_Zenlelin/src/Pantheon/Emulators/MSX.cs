/*
 * Emulates an MSX-style computer built around a Z80 core. Initialize reads the program's XML
 * element, loads an embedded BIOS image and creates the CPU, video, sound and PPI devices, plus an
 * SCC and a floppy controller when the media needs them. Run then steps all of them together for
 * one frame's worth of CPU cycles. The 64KB map the CPU sees lives in memory, while memory2 keeps
 * the RAM pages that are swapped out; ConfigureMemorySlots rebuilds each 16KB page when the slot
 * selection changes. Memory_Writing turns writes to cartridge mapper registers into bank copies,
 * and CheckLoadStart and CheckLoading watch the program counter to type commands and serve tape,
 * disk or file data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Pantheon;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators {
    /// <summary>
    /// Device subclass for the machine. Its fields hold the slot map, the cartridge mapper state,
    /// the loading state for tape, disk and file media, and the attached chips. Most fields are
    /// only meaningful after Initialize has run.
    /// </summary>
    public class MSX : Device {
        /// <summary>
        /// These two bytes are the first two written to every snapshot, and CheckSnapshot accepts a
        /// snapshot only when both match.
        /// </summary>
        private const byte DEVICE_ID = 9;
        private const byte RELEASE = 1;

        /// <summary>
        /// Clock rates are in cycles per second. Each cycles-per-frame value is the clock divided
        /// by the frame rate: 3584160 / 60 = 59736 and 3573900 / 50 = 71478. This is why each call
        /// to Run covers one video frame.
        /// </summary>
        private const int CPU_CLOCK_NTSC = 3584160;
        private const int CPU_CYCLES_PER_FRAME_NTSC = 59736;
        private const int CPU_CLOCK_PAL = 3573900;
        private const int CPU_CYCLES_PER_FRAME_PAL = 71478;
        /// <summary>
        /// The video chip is advanced three units for every CPU cycle. Run and Debug multiply
        /// cpu.cyclesSpent by this value before calling tms9918A.Run.
        /// </summary>
        private const int GFX_CYCLES_PER_CPU_CYCLE = 3;

        /// <summary>
        /// Start addresses of the four 16KB pages of the Z80 address space. MEMORY_BANK_MASK keeps
        /// the offset within a page. MEMORY_BANK_3 (0xC000) doubles as the mask that isolates the
        /// page bits in Memory_Reading.
        /// </summary>
        private const uint MEMORY_BANK_0 = 0x0000;
        private const uint MEMORY_BANK_1 = 0x4000;
        private const uint MEMORY_BANK_2 = 0x8000;
        private const uint MEMORY_BANK_3 = 0xC000;
        private const uint MEMORY_BANK_SIZE = 0x4000; // 16KB
        private const uint MEMORY_BANK_MASK = 0x3FFF;

        private const uint MEMORY_START = 0x0000;
        private const uint MEMORY_AMOUNT = 0x10000;

        /// <summary>
        /// Cartridge mapper kinds stored in cart_Banking. The five fixed-size kinds are inferred
        /// from the image length when Memory_Banking names no mapper; the others come from that
        /// element's text. CART_BANKING_SPECIAL also equals 0xFF, the value Port_Read and
        /// Port_Write use to mask port numbers.
        /// </summary>
        private const uint CART_BANKING_1x8K = 1;
        private const uint CART_BANKING_1x16K = 2;
        private const uint CART_BANKING_2x16K = 3;
        private const uint CART_BANKING_3x16K = 4;
        private const uint CART_BANKING_4x16K = 5;
        private const uint CART_BANKING_ASCII_8K = 6;
        private const uint CART_BANKING_ASCII_8K_SRAM = 7;
        private const uint CART_BANKING_ASCII_16K = 8;
        private const uint CART_BANKING_ASCII_16K_SRAM = 9;
        private const uint CART_BANKING_KONAMI4 = 10;
        private const uint CART_BANKING_KONAMI5 = 11;
        private const uint CART_BANKING_SPECIAL = 0xFF;

        /// <summary>
        /// I/O port numbers decoded by Port_Read and Port_Write and used by Disassemble to label IN
        /// and OUT instructions. Reads and writes accept different subsets of them: the sound chip
        /// is read only through AY_3_8910_READ, and PPI_8255_PORT_B is handled only on reads.
        /// </summary>
        private const byte PORT_VIDEO_0 = 0x98;
        private const byte PORT_VIDEO_1 = 0x99;
        private const byte AY_3_8910_ADDRESS = 0xA0;
        private const byte AY_3_8910_WRITE = 0xA1;
        private const byte AY_3_8910_READ = 0xA2;
        private const byte PPI_8255_PORT_A = 0xA8;
        private const byte PPI_8255_PORT_B = 0xA9;
        private const byte PPI_8255_PORT_C = 0xAA;
        private const byte PPI_8255_CONTROL_REG = 0xAB;

        /// <summary>
        /// Address of the secondary slot register. Memory_Reading and Memory_Writing intercept it
        /// only while memoryBank3 is 3.
        /// </summary>
        private const uint SECONDARY_SLOT_REG = 0xFFFF;

        /// <summary>
        /// Tape load commands for loadCommand, chosen from the Media element's cmd attribute. A
        /// value of zero means that no command is pending.
        /// </summary>
        private const uint COMMAND_BLOAD = 1;
        private const uint COMMAND_CLOAD = 2;
        private const uint COMMAND_RUN = 3;

        /// <summary>
        /// Slot currently mapped into each 16KB page: 0 for the BIOS or nothing, 1 and 2 for the
        /// two cartridge slots, 3 for RAM. The fields start at 0xFF so that the
        /// ConfigureMemorySlots(0, 0, 0, 0, 0) call in Initialize sees every page as changed and
        /// fills all four. Because 0xFF is not 3, no RAM exchange happens on that first call.
        /// </summary>
        public byte memoryBank0 = 0xFF;
        public byte memoryBank1 = 0xFF;
        public byte memoryBank2 = 0xFF;
        public byte memoryBank3 = 0xFF;
        /// <summary>
        /// Holds the value last applied through 0xFFFF. Bits 0x30 must be zero for page 2, and bits
        /// 0xC0 must be zero for page 3, before slot 3 shows RAM in that page.
        /// </summary>
        public byte secondarySlotRegister;
        /// <summary>
        /// Hardware flags. ramInSlot3 keeps page 3 always writable and bypasses its slot switching.
        /// ramInCartB treats any page mapped to slot 2 as RAM.
        /// </summary>
        private bool ramInSlot3;
        private bool ramInCartB;
        /// <summary>
        /// Set by a fix attribute on Memory_Banking. For a 2x16K cartridge it makes page 0 in slot
        /// 1 show the second 16KB of the image.
        /// </summary>
        private bool cartBankFix;
        /// <summary>
        /// Stays 0 for non-cartridge media, and for cartridges whose length matches none of the
        /// fixed sizes. No mapper case in Memory_Writing handles the value 0.
        /// </summary>
        private uint cart_Banking;
        /// <summary>
        /// Page where the cartridge image starts. The default of 1 puts the first 16KB of the image
        /// into page 1. A bank attribute of 0 puts it into page 0 instead and leaves page 1 of slot
        /// 1 filled with 0xFF.
        /// </summary>
        private int cartBank = 1;
        /// <summary>
        /// ROM bank numbers currently copied into the mapper windows. For 8KB mappers the windows
        /// are 0x4000, 0x6000, 0x8000 and 0xA000. The ASCII 16KB mappers use only the first two,
        /// for 0x4000 and 0x8000. A value of -1 means the window holds SRAM, the SCC area, or no
        /// bank yet, and it forces the next selection to copy.
        /// </summary>
        private int activeBank1 = -1;
        private int activeBank2 = -1;
        private int activeBank3 = -1;
        private int activeBank4 = -1;
        /// <summary>
        /// True while an ASCII 16KB SRAM mapper has switched its SRAM into a window in place of
        /// ROM.
        /// </summary>
        private bool activeSRAM;

        /// <summary>
        /// Hardware attributes that change the 0xFFFF hooks. With stackFix, ssrFixDE or ssrFixHL
        /// set, a write is ignored while SP, DE or HL respectively equals 0xFFFF. With stackFix, a
        /// read leaves the byte alone while SP is 0x0000. portReadFix makes unknown ports read 0xFF
        /// instead of 0x00.
        /// </summary>
        private bool stackFix;
        private bool ssrFixDE;
        private bool ssrFixHL;
        private bool portReadFix;

        /// <summary>
        /// All four are created in Initialize. The scc field is set only for the
        /// CART_BANKING_KONAMI5 mapper, so it is null otherwise; every use either checks for null
        /// or sits inside that mapper's code.
        /// </summary>
        private TMS9918A tms9918A;
        private AY_3_8910 ay_3_8910;
        private SCC scc;
        private PPI_8255 i8255;

        /// <summary>
        /// Selects PAL timing for the frame length, the sound clock and the cycle budget. It starts
        /// true and nothing here assigns it; changing it would switch every timing constant at
        /// once.
        /// </summary>
        private bool pal = true;

        /// <summary>
        /// Shadow 64KB store for RAM. A page that is not mapped to RAM keeps its RAM bytes here.
        /// ConfigureMemorySlots exchanges the page with memory whenever RAM is mapped in or out.
        /// </summary>
        private Memory memory2;
        /// <summary>
        /// Created only for the SRAM mappers: 0x2000 bytes for ASCII 8KB and 0x0800 bytes for ASCII
        /// 16KB. sramMask comes from the Memory_Banking mask attribute. A mapper write whose value
        /// has every mask bit set selects SRAM; for example, mask 0x10 with value 0x13 does.
        /// </summary>
        private Memory sram;
        private byte sramMask = 0xFF;

        /// <summary>
        /// Loading state for non-cartridge media. Run calls CheckLoadStart until loadStarted is
        /// true, then calls CheckLoading until loadEnded is true. loadTime counts the delay passes
        /// left for a file load, and ctrlOnBoot holds one key down for the first five seconds.
        /// </summary>
        private bool ctrlOnBoot;
        private bool loadStarted;
        private bool loadEnded;
        private int loadTime;
        private uint loadCommand;
        private string runCommand;
        private string execCommand;
        private bool commandEntered;
        /// <summary>
        /// tapePosition is the byte offset into the current tape image in programROM. activeTape is
        /// that image's index in the Download files list, and tapesAvailable is the number of
        /// labels. The safe, fixed and reset flags come from Media attributes and change how
        /// CheckLoading and ActivateTape behave.
        /// </summary>
        private uint tapePosition;
        private int activeTape;
        private int tapesAvailable;
        private bool safeTapeLoad;
        private bool fixedTapeLoad;
        private bool resetOnTapeChange;
        /// <summary>
        /// A 16KB disk ROM image, loaded only for disk media. When present, it replaces the
        /// cartridge in page 1 of slot 1.
        /// </summary>
        private byte[] dfsROM;

        /// <summary>
        /// In-memory disk made of sides, tracks and 512-byte sectors, built from a raw image by
        /// Create.
        /// </summary>
        public class Diskette {
            public class Sector {
                public byte[] data = new byte[512];
            }
            public class Track {
                public List<Sector> sector = new List<Sector>();
            }
            public class Side {
                public List<Track> track = new List<Track>();
            }

            public List<Side> side = new List<Side>();

            /// <summary>
            /// Accepts only three image sizes, each equal to sides × tracks × 9 sectors × 512
            /// bytes: 1×40 gives 184320, 1×80 gives 368640 and 2×80 gives 737280. Any other length
            /// returns false before any side is added. The structure is first built empty and then
            /// filled from the image.
            /// </summary>
            public bool Create(byte[] data) {
                int numSide = 0;
                int numTrack = 0;
                int numSector = 0;
                switch (data.Length) {
                case 184320:
                    numSide = 1; numTrack = 40; numSector = 9;
                    break;
                case 368640:
                    numSide = 1; numTrack = 80; numSector = 9;
                    break;
                case 737280:
                    numSide = 2; numTrack = 80; numSector = 9;
                    break;
                default:
                    return false;
                }

                for (int s = 0; s < numSide; s++) {
                    MSX.Diskette.Side sd = new MSX.Diskette.Side();
                    side.Add(sd);
                    for (int t = 0; t < numTrack; t++) {
                        MSX.Diskette.Track tk = new MSX.Diskette.Track();
                        sd.track.Add(tk);
                        for (int r = 0; r < numSector; r++) {
                            MSX.Diskette.Sector st = new MSX.Diskette.Sector();
                            tk.sector.Add(st);
                        }
                    }
                }

                // Sectors are read track by track, with the sides interleaved. For a 737280-byte
                // image, the first 4608 bytes (9 × 512) fill side 0 track 0, and the next 4608
                // fill side 1 track 0. The loops consume exactly the matched length, so the bounds
                // test cannot trigger after the size switch.
                int position = 0;
                for (int t = 0; t < numTrack; t++) {
                    for (int s = 0; s < numSide; s++) {
                        for (int r = 0; r < numSector; r++) {
                            Sector sector = side[s].track[t].sector[r];
                            if (position + 0x200 > data.Length) {
                                return false;
                            }
                            Array.Copy(data, position, sector.data, 0, 0x200);
                            position += 0x200;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Finds a sector by a running index that counts all tracks of side 0 before side 1.
            /// With 80 tracks of 9 sectors, index 720 is side 1, track 0, sector 0; this is not the
            /// interleaved order in which Create reads the image. Returns null when the index is
            /// past the last sector.
            /// </summary>
            private Sector GetSector(int id) {
                for (int s = 0; s < side.Count; s++) {
                    for (int t = 0; t < side[0].track.Count; t++) {
                        for (int r = 0; r < side[s].track[t].sector.Count; r++) {
                            if (id == 0) {
                                return side[s].track[t].sector[r];
                            }
                            id--;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Assigned for disk media in Initialize, just before Create fills it.
        /// </summary>
        public Diskette diskette;

        /// <summary>
        /// Created for disk media only. Its eight registers appear at 0x7FF8-0x7FFF through the
        /// memory hooks while page 1 is in slot 1.
        /// </summary>
        private WD1793 floppyDiskController;

        /// <summary>
        /// Only sets the frame time and the tape options; the hardware is built later by
        /// Initialize. The frame time is 20 ms for PAL and about 16.67 ms otherwise. Only the first
        /// label's option starts enabled, matching activeTape's initial value of 0. Options exist
        /// for at most four labels, while tapesAvailable counts every label.
        /// </summary>
        public MSX(XmlElement programElem) : base(programElem) {
            this.FRAME_TIME_MS = 1000.0/(pal? 50.0 : 60.0);

            // Tapes
            if (programElem.HasChild("Download") && programElem.GetChild("Download").HasAttribute("fileLabels")) {
                string[] labels = programElem.GetChild("Download").GetAttributeValue("fileLabels").SplitString(",");
                if (labels.Count() >= 1) {
                    tape1 = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, labels[0], "");
                }
                if (labels.Count() >= 2) {
                    tape2 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, labels[1], "");
                }
                if (labels.Count() >= 3) {
                    tape3 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, labels[2], "");
                }
                if (labels.Count() >= 4) {
                    tape4 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, labels[3], "");
                }
                tapesAvailable = labels.Count();
            }
        }

        /// <summary>
        /// Builds the machine in a fixed order: hardware flags, the two 64KB stores, the BIOS, the
        /// initial slot map, media-specific setup, CPU, peripherals, input and floppy. Returns
        /// false if the base call fails, the BIOS cannot be read, a tape lacks its leading marker,
        /// or a disk image has an unsupported size. GetDataBlock also calls it with null, which
        /// skips all media setup.
        /// </summary>
        public override bool Initialize(byte[] programROM) {
            if (!base.Initialize(programROM)) {
                return false;
            }

            // The BIOS resource name is built from this value, so a Hardware locale attribute
            // appends an underscore and its value before the .rom suffix.
            string locale = "MSX";

            // Hardware configuration
            bool randomFix = false;
            bool ipFix = false;
            bool haltFix = false;
            bool sbc16OverflowFix = false;
            bool carryFlagFix = false;
            bool delayedInterrupts = false;
            // Each flag is set only by the presence of its attribute on the Hardware element; the
            // attribute's value is never read.
            if (programElem.HasChild("Hardware")) {
                if (programElem.GetChild("Hardware").HasAttribute("locale")) {
                    locale += "_" + programElem.GetChild("Hardware").GetAttributeValue("locale");
                }
                stackFix = programElem.GetChild("Hardware").HasAttribute("stackFix");
                ssrFixDE = programElem.GetChild("Hardware").HasAttribute("ssrFixDE");
                ssrFixHL = programElem.GetChild("Hardware").HasAttribute("ssrFixHL");
                randomFix = programElem.GetChild("Hardware").HasAttribute("randomFix");
                haltFix = programElem.GetChild("Hardware").HasAttribute("haltFix");
                delayedInterrupts = programElem.GetChild("Hardware").HasAttribute("delayedInterrupts");
                portReadFix = programElem.GetChild("Hardware").HasAttribute("portReadFix");
                sbc16OverflowFix = programElem.GetChild("Hardware").HasAttribute("sbc16OverflowFix");
                carryFlagFix = programElem.GetChild("Hardware").HasAttribute("carryFlagFix");
                ipFix = programElem.GetChild("Hardware").HasAttribute("interruptPageFix");
                ctrlOnBoot = programElem.GetChild("Hardware").HasAttribute("ctrlOnBoot");
                ramInSlot3 = programElem.GetChild("Hardware").HasAttribute("ramInSlot3");
                ramInCartB = programElem.GetChild("Hardware").HasAttribute("ramInCartB");
            }

            // Memory setup
            memory = new Memory(this, MEMORY_AMOUNT, true);
            // Both stores start filled with 0xFF, so any byte not yet written reads as 0xFF.
            // memory is the map the CPU uses, and memory2 only stores RAM pages that are swapped
            // out.
            memory2 = new Memory(this, MEMORY_AMOUNT, true);
            memory.SetAt(0xFF);
            memory2.SetAt(0xFF);

            // BIOS loading
            try {
                // GetManifestResourceStream returns null for an unknown name, and the exception
                // that follows is caught below, so Initialize returns false instead of throwing.
                // biosROM must hold at least 32KB, because pages 0 and 1 copy its first two 16KB
                // blocks.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS." + locale + ".rom");
                biosROM = new byte[stream.Length];
                stream.Read(biosROM, 0, (int)stream.Length);

                // Disk media also load a second resource into a fixed 16KB buffer, which
                // ConfigureMemorySlots maps into page 1 of slot 1.
                if (mediaType == 2) {
                    dfsROM = new byte[0x4000];
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSX_DFS.rom");
                    stream.Read(dfsROM, 0, (int)stream.Length);
                }
            } catch {
                return false;
            }

            // Memory assignment
            ConfigureMemorySlots(0, 0, 0, 0, 0);
            // Decides below whether an SCC device is created.
            bool konamiBanking = false;
            if (programROM != null) {
                // Custom FIXes
                if (programElem.HasChild("Fix")) {
                    // Reads each Fix child in turn until GetChild returns null. Each value is
                    // pairs of hex digits written from address upward: into the program image
                    // while the address falls inside it, and into memory beyond it. For example,
                    // "AB12" at address 0x10 puts 0xAB at 0x10 and 0x12 at 0x11.
                    int count = 0;
                    while (true) {
                        XmlElement fixElem = programElem.GetChild("Fix", count);
                        if (fixElem == null) {
                            break;
                        }
                        if (fixElem.HasAttribute("address")) {
                            uint address = (uint)fixElem.GetAttributeInt("address");
                            string value = fixElem.GetValue();
                            for (int d = 0; d < value.Length; d += 2) {
                                int b = Convert.ToInt32("0x" + value.Substring(d, 2), 16);
                                if (address < this.programROM.Length) {
                                    this.programROM[address] = (byte)b;
                                } else {
                                    memory.WriteByte(address, (byte)b);
                                }
                                address++;
                            }
                        }
                        count++;
                    }
                }

                // mediaType 0 is a cartridge, 1 a tape and 2 a disk. Other values, such as 100 and
                // 101, need no setup here and are handled by CheckLoadStart.
                switch (mediaType) {
                case 0:
                    // Cartridge
                    int bankSize;
                    if (programElem.GetChild("Memory_Banking") != null && programElem.GetChild("Memory_Banking").HasAttribute("size")) {
                        // The ROM is cut or zero-padded to that size.
                        bankSize = programElem.GetChild("Memory_Banking").GetAttributeInt("size");
                        byte[] cleanProgramROM = new byte[bankSize];
                        Array.Copy(programROM, 0, cleanProgramROM, 0, cleanProgramROM.Length < programROM.Length ? cleanProgramROM.Length : programROM.Length);
                        programROM = cleanProgramROM;
                        this.programROM = programROM;
                    }
                    // The mapper kind comes from the element's text. Without a known value, the
                    // kind is inferred from an image length between 0x2000 and 0x10000 bytes. Any
                    // other length leaves cart_Banking at 0, which none of the page 2 cases or
                    // mapper cases handle.
                    switch (programElem.GetChildValue("Memory_Banking")) {
                    case "ASCII8":
                        cart_Banking = CART_BANKING_ASCII_8K;
                        break;
                    // An 8KB SRAM for the ASCII 8KB mapper, filled with 0xFF. The mask attribute
                    // decides which bank values select it.
                    case "ASCII8+SRAM":
                        cart_Banking = CART_BANKING_ASCII_8K_SRAM;
                        sram = new Memory(this, 0x2000, true);
                        sram.SetAt(0xFF);
                        sramMask = (byte)programElem.GetChild("Memory_Banking").GetAttributeInt("mask");
                        break;
                    case "ASCII16":
                        cart_Banking = CART_BANKING_ASCII_16K;
                        break;
                    // The ASCII 16KB SRAM is only 2KB. Memory_Writing mirrors it eight times to
                    // fill a 16KB window.
                    case "ASCII16+SRAM":
                        cart_Banking = CART_BANKING_ASCII_16K_SRAM;
                        sram = new Memory(this, 0x0800, true);
                        sram.SetAt(0xFF);
                        sramMask = (byte)programElem.GetChild("Memory_Banking").GetAttributeInt("mask");
                        break;
                    case "Konami4":
                        cart_Banking = CART_BANKING_KONAMI4;
                        break;
                    // Only this mapper sets konamiBanking, which adds the SCC device.
                    case "Konami5":
                        cart_Banking = CART_BANKING_KONAMI5;
                        konamiBanking = true;
                        break;
                    case "Special":
                        cart_Banking = CART_BANKING_SPECIAL;
                        break;
                    default:
                        if (programROM.Length == 0x2000) {
                            cart_Banking = CART_BANKING_1x8K;
                        } else if (programROM.Length == 0x4000) {
                            cart_Banking = CART_BANKING_1x16K;
                        } else if (programROM.Length == 0x8000) {
                            cart_Banking = CART_BANKING_2x16K;
                        } else if (programROM.Length == 0xC000) {
                            cart_Banking = CART_BANKING_3x16K;
                        } else if (programROM.Length == 0x10000) {
                            cart_Banking = CART_BANKING_4x16K;
                        }
                        break;
                    }
                    // The optional bank and fix attributes change where ConfigureMemorySlots
                    // places the image.
                    if (programElem.GetChild("Memory_Banking") != null && programElem.GetChild("Memory_Banking").HasAttribute("bank")) {
                        cartBank = programElem.GetChild("Memory_Banking").GetAttributeInt("bank");
                    }
                    if (programElem.GetChild("Memory_Banking") != null && programElem.GetChild("Memory_Banking").HasAttribute("fix")) {
                        cartBankFix = true;
                    }
                    break;
                // A tape image must begin with the same eight-byte marker that CheckLoadStart and
                // CheckLoading search for before each block; otherwise Initialize fails.
                case 1:
                    // Tape
                    if (programROM[0] != 0x1F || programROM[1] != 0xA6 || programROM[2] != 0xDE || programROM[3] != 0xBA ||
                        programROM[4] != 0xCC || programROM[5] != 0x13 || programROM[6] != 0x7D || programROM[7] != 0x74) {
                        Console.WriteLine("Invalid cassete file!");
                        return false;
                    }
                    // Any other cmd value leaves loadCommand at 0, so CheckLoadStart types no
                    // command for the tape.
                    switch (programElem.GetChild("Media").GetAttributeValue("cmd")) {
                    case "bload":
                        loadCommand = COMMAND_BLOAD;
                        break;
                    case "cload":
                        loadCommand = COMMAND_CLOAD;
                        break;
                    case "run":
                        loadCommand = COMMAND_RUN;
                        break;
                    }
                    // Each of these is enabled by the attribute's presence alone.
                    if (programElem.GetChild("Media").HasAttribute("safe")) {
                        safeTapeLoad = true;
                    }
                    if (programElem.GetChild("Media").HasAttribute("fixed")) {
                        fixedTapeLoad = true;
                    }
                    if (programElem.GetChild("Media").HasAttribute("reset")) {
                        resetOnTapeChange = true;
                    }
                    break;
                case 2:
                    // Disk
                    diskette = new Diskette();
                    // Create returns false for any length other than the three supported ones, and
                    // Initialize fails with it.
                    if (!diskette.Create(programROM)) {
                        return false;
                    }
                    // When neither run nor exec is given, loading counts as both started and
                    // ended. Run then never calls the loading hooks, and nothing is typed.
                    if (programElem.GetChild("Media").HasAttribute("run")) {
                        runCommand = programElem.GetChild("Media").GetAttributeValue("run");
                    } else if (programElem.GetChild("Media").HasAttribute("exec")) {
                        execCommand = programElem.GetChild("Media").GetAttributeValue("exec");
                    } else {
                        loadStarted = true;
                        loadEnded = true;
                    }
                    break;
                default:
                    // Misc
                    break;
                }
            }
            // Repeated outside the programROM check so that a machine initialized with a null
            // image still gets an SCC. GetDataBlock's comparison copy is such a machine, and it
            // needs the SCC to read snapshots in the same layout.
            if (mediaType == 0 && programElem.GetChildValue("Memory_Banking") != null && programElem.GetChildValue("Memory_Banking").Equals("Konami5")) {
                konamiBanking = true;
            }

            // CPU setup
            cpu = new ZilogZ80(this, 1);
            if (randomFix) {
                ((ZilogZ80)cpu).randomFix = true;
            }
            if (ipFix) {
                ((ZilogZ80)cpu).registerI = 0x00;
            }
            if (haltFix) {
                ((ZilogZ80)cpu).haltFix = true;
            }
            if (delayedInterrupts) {
                ((ZilogZ80)cpu).delayedInterrupts = true;
            }
            if (sbc16OverflowFix) {
                ((ZilogZ80)cpu).sbc16OverflowFix = true;
            }
            if (carryFlagFix) {
                ((ZilogZ80)cpu).carryFlagFix = true;
            }

            // Peripherals
            tms9918A = new TMS9918A(this, pal);
            // The sound chip is clocked at the CPU rate and receives the same cycle counts in Run.
            ay_3_8910 = new AY_3_8910(this, pal? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, 0, 1, 14);
            if (konamiBanking) {
                scc = new SCC(this, sound);
            }
            i8255 = new PPI_8255(this);
            // internalSpeaker records the index of the channel just added, which is the last one
            // in the list. It stays -1 when the attribute is absent.
            if (programElem.HasChild("Sound") && programElem.GetChild("Sound").HasAttribute("internalSpeaker")) {
                sound.AddChannels(1);
                internalSpeaker = sound.channel.Count - 1;
            }

            // Controller setup
            controller = new Controller(programElem.GetChild("Controller"));
            // Both are built from the same Controller element. The keyboard also receives KeyList,
            // the set of host keys it tracks.
            keyboard = new Keyboard(programElem.GetChild("Controller"), KeyList);

            // Floppy disk
            if (mediaType == 2) {
                // The controller is created last, after the slot map has already placed dfsROM in
                // page 1 of slot 1.
                floppyDiskController = new WD1793(this);
            }
            
            return true;
        }

        /// <summary>
        /// Divides the CPU's total cycle count by the cycles per millisecond. At the PAL clock that
        /// is 3573.9 cycles per ms, so one frame budget of 71478 cycles is 20 ms. Returns 0 before
        /// Initialize creates the CPU.
        /// </summary>
        public override double GetCurrentTimeMS() {
            if (cpu == null) {
                return 0;
            }
            return (double)cpu.totalCyclesSpent/((pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC)/1000d);
        }

        /// <summary>
        /// Reports the total cycle count as text, or an empty string before the CPU exists.
        /// </summary>
        public override string GetRuntimeStatus() {
            if (cpu == null) {
                return "";
            }
            return cpu.totalCyclesSpent.ToString();
        }

        /// <summary>
        /// Index of the extra sound channel added when the Sound element has internalSpeaker,
        /// otherwise -1.
        /// </summary>
        public int internalSpeaker = -1;

        /// <summary>
        /// Adds nothing to the base list of controls.
        /// </summary>
        public override List<Control> GetControls(int index) {
            return base.GetControls(index);
        }

        /// <summary>
        /// Sets the key's status entry to 1; KeyReleased sets the same entry to 3.
        /// </summary>
        public override void KeyPressed(int index) {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index) {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// Host keys the emulated keyboard uses. IsKeyDown maps matrix rows and bits onto these
        /// keys, and it also accepts the keypad digits and right shift as alternatives.
        /// </summary>
        public Keys[] KeyList = { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
                Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9,
                Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J, Keys.K, Keys.L, Keys.M,
                Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T, Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z,
                Keys.Escape, Keys.Tab, Keys.CapsLock, Keys.LeftControl, Keys.LeftShift, Keys.RightShift, Keys.LeftAlt, Keys.OemMinus, Keys.OemPlus,
                Keys.Back, Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.OemBackslash, Keys.OemSemicolon, Keys.OemQuotes, Keys.OemPipe, Keys.Enter, Keys.OemComma, Keys.OemPeriod, Keys.OemQuestion,
                Keys.OemTilde, Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Space, Keys.Delete, Keys.Insert, Keys.Home, Keys.PageUp, Keys.PageDown,
                Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5 };

        /// <summary>
        /// One switch option per tape label, created in the constructor. A field is null when there
        /// are fewer labels.
        /// </summary>
        public Option tape1;
        public Option tape2;
        public Option tape3;
        public Option tape4;

        /// <summary>
        /// Set only for the duration of OptionPressed(Option), so the index overload switches tapes
        /// only when reached through a clicked option.
        /// </summary>
        private bool optionClicked;

        /// <summary>
        /// Slot values seen at the last IsProgramCodeDirty call.
        /// </summary>
        private byte prevMemoryBank0;
        private byte prevMemoryBank1;
        private byte prevMemoryBank2;
        private byte prevMemoryBank3;
        private byte prevSecondarySlotRegister;
        /// <summary>
        /// Lists the tape options in order and skips null ones. Options are created for the first
        /// labels in sequence, so a position plus one equals the tape number that OptionPressed
        /// expects.
        /// </summary>
        public override List<Option> GetOptions() {
            List<Option> options = new List<Option>();
            if (tape1 != null) {
                options.Add(tape1);
            }
            if (tape2 != null) {
                options.Add(tape2);
            }
            if (tape3 != null) {
                options.Add(tape3);
            }
            if (tape4 != null) {
                options.Add(tape4);
            }
            return options;
        }

        /// <summary>
        /// An option not in the list gives IndexOf -1 and so index 0, which no case handles.
        /// </summary>
        public override void OptionPressed(Option option) {
            optionClicked = true;
            OptionPressed(GetOptions().IndexOf(option) + 1);
            optionClicked = false;
        }

        /// <summary>
        /// Indexes 1 to 4 load tapes 0 to 3 with init true, which may also reset the machine.
        /// Direct calls made without a click return at once.
        /// </summary>
        public override void OptionPressed(int index) {
            if (!optionClicked) {
                return;
            }
            switch (index) {
            case 1:
                if (tape1 != null) {
                    ActivateTape(0, true);
                }
                break;
            case 2:
                if (tape2 != null) {
                    ActivateTape(1, true);
                }
                break;
            case 3:
                if (tape3 != null) {
                    ActivateTape(2, true);
                }
                break;
            case 4:
                if (tape4 != null) {
                    ActivateTape(3, true);
                }
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// Releasing an option has no effect.
        /// </summary>
        public override void OptionReleased(Option option) {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index) {
        }

        /// <summary>
        /// Disassembles the whole 64KB map as currently paged, then adds bank markers and port
        /// labels. It always returns true.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode) {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// Walks the listing, inserting a marker line before the instruction at each page start and
        /// appending the port name to IN and OUT instructions that use a known port. Insert(c++,
        /// ...) places the marker at the current index and moves c onto the original line, so the
        /// loop's own increment steps past that line without visiting it again.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode) {
            for (int c = 0; c < programCode.Count; c++) {
                ProgramLine pl = programCode[c];
                int address = pl.location.HexToDec("$");

                if (address == 0x0000) {
                    ProgramLine plf = new ProgramLine();
                    plf.Location = "#####";
                    plf.Instruction = "MEMORY BANK 0";
                    plf.Comment = "";
                    plf.Time = "";
                    programCode.Insert(c++, plf);
                }
                if (address == 0x4000) {
                    ProgramLine plf = new ProgramLine();
                    plf.Location = "#####";
                    plf.Instruction = "MEMORY BANK 1";
                    plf.Comment = "";
                    plf.Time = "";
                    programCode.Insert(c++, plf);
                }
                if (address == 0x8000) {
                    ProgramLine plf = new ProgramLine();
                    plf.Location = "#####";
                    plf.Instruction = "MEMORY BANK 2";
                    plf.Comment = "";
                    plf.Time = "";
                    programCode.Insert(c++, plf);
                }
                if (address == 0xC000) {
                    ProgramLine plf = new ProgramLine();
                    plf.Location = "#####";
                    plf.Instruction = "MEMORY BANK 3";
                    plf.Comment = "";
                    plf.Time = "";
                    programCode.Insert(c++, plf);
                }

                // FindHex extracts the port number that follows "($". Instructions whose port is
                // not in the table get no label.
                if (pl.Instruction.StartsWith("IN")) {
                    uint port = (uint)pl.Instruction.FindHex("($");
                    switch (port) {
                    case PORT_VIDEO_0: pl.Comment += "; PORT_VIDEO_0"; break;
                    case PORT_VIDEO_1: pl.Comment += "; PORT_VIDEO_1"; break;
                    case AY_3_8910_READ: pl.Comment += "; AY_3_8910_READ"; break;
                    case PPI_8255_PORT_A: pl.Comment += "; PPI_8255_PORT_A"; break;
                    case PPI_8255_PORT_B: pl.Comment += "; PPI_8255_PORT_B"; break;
                    case PPI_8255_PORT_C: pl.Comment += "; PPI_8255_PORT_C"; break;
                    default: break;
                    }
                } else if (pl.Instruction.StartsWith("OUT")) {
                    uint port = (uint)pl.Instruction.FindHex("($");
                    switch (port) {
                    case PORT_VIDEO_0: pl.Comment += "; PORT_VIDEO_0"; break;
                    case PORT_VIDEO_1: pl.Comment += "; PORT_VIDEO_1"; break;
                    case AY_3_8910_ADDRESS: pl.Comment += "; AY_3_8910_ADDRESS"; break;
                    case AY_3_8910_WRITE: pl.Comment += "; AY_3_8910_WRITE"; break;
                    case PPI_8255_PORT_A: pl.Comment += "; PPI_8255_PORT_A"; break;
                    case PPI_8255_PORT_C: pl.Comment += "; PPI_8255_PORT_C"; break;
                    case PPI_8255_CONTROL_REG: pl.Comment += "; PPI_8255_CONTROL_REG"; break;
                    default: break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when execution has left the preassembled code, or when any page's slot has
        /// changed since the last call. For the secondary slot register only the page 2 bits (0x30)
        /// are compared. Each call records the current values, so a repeated call without changes
        /// returns false unless the CPU is outside the preassembled code.
        /// </summary>
        public override bool IsProgramCodeDirty() {
            bool dirty = false;

            if (!cpu.Program_InsidePreassembledCode()) {
                dirty = true;
            }

            if (prevMemoryBank0 != memoryBank0) {
                dirty = true;
            }
            prevMemoryBank0 = memoryBank0;

            if (prevMemoryBank1 != memoryBank1) {
                dirty = true;
            }
            prevMemoryBank1 = memoryBank1;

            if (prevMemoryBank2 != memoryBank2) {
                dirty = true;
            }
            prevMemoryBank2 = memoryBank2;

            if (prevMemoryBank3 != memoryBank3) {
                dirty = true;
            }
            prevMemoryBank3 = memoryBank3;

            if ((prevSecondarySlotRegister & 0x30) != (secondarySlotRegister & 0x30)) {
                dirty = true;
            }
            prevSecondarySlotRegister = secondarySlotRegister;

            return dirty;
        }

        /// <summary>
        /// Builds a title from the media type and, for cartridges, the mapper kind. Without a
        /// program image it returns a fixed text.
        /// </summary>
        public override string GetDebugTitle() {
            string debugTitle = "";
            if (programROM == null) {
                debugTitle += "MXS BASIC";
            } else {
                switch (mediaType) {
                case 0:
                    switch (cart_Banking) {
                    case CART_BANKING_1x8K:
                        debugTitle += ": Cartridge 8KB";
                        break;
                    case CART_BANKING_1x16K:
                        debugTitle += ": Cartridge 16KB";
                        break;
                    case CART_BANKING_2x16K:
                        debugTitle += ": Cartridge 2x16KB";
                        break;
                    case CART_BANKING_3x16K:
                        debugTitle += ": Cartridge 3x16KB";
                        break;
                    case CART_BANKING_4x16K:
                        debugTitle += ": Cartridge 4x16KB";
                        break;
                    case CART_BANKING_ASCII_8K:
                        debugTitle += ": Cartridge ASCII 8KB";
                        break;
                    case CART_BANKING_ASCII_8K_SRAM:
                        debugTitle += ": Cartridge ASCII 8KB SRAM";
                        break;
                    case CART_BANKING_ASCII_16K:
                        debugTitle += ": Cartridge ASCII 16KB";
                        break;
                    case CART_BANKING_ASCII_16K_SRAM:
                        debugTitle += ": Cartridge ASCII 16KB SRAM";
                        break;
                    case CART_BANKING_KONAMI4:
                        debugTitle += ": Cartridge Konami4";
                        break;
                    case CART_BANKING_KONAMI5:
                        debugTitle += ": Cartridge Konami5";
                        break;
                    case CART_BANKING_SPECIAL:
                        debugTitle += ": Cartridge special";
                        break;
                    }
                    break;
                case 1:
                    debugTitle += ": Cassette";
                    break;
                case 2:
                    debugTitle += ": Diskette";
                    break;
                }
            }
            return debugTitle;
        }

        /// <summary>
        /// Titles for the four blocks that GetDataBlock fills, indexed the same way.
        /// </summary>
        public override string GetDataBlockTitle(int index) {
            switch (index) {
            case 0:
                return "CPU - ZilogZ80";
            case 1:
                return "TMS9918A";
            case 2:
                return "Sprites";
            case 3:
                return "Peripheral";
            default:
                return "";
            }
        }

        public override string GetDataBlockInfo(int index) {
            return "";
        }

        /// <summary>
        /// A second machine built from the same XML with no program image. It only holds a
        /// snapshot's state for comparison; it is created on first use and dropped when no snapshot
        /// is passed.
        /// </summary>
        MSX checkState;
        /// <summary>
        /// Fills dataBlock for the given block and sets each entry's Status when the live value
        /// differs from the snapshot's. Block 3 uses fixed positions: entries 0-4 for the slots,
        /// the PPI from 6, the sound chip from 14, and tape or floppy data from 36, so dataBlock
        /// must hold at least 37 entries.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot) {
            if (snapshot != null) {
                if (checkState == null) {
                    checkState = new MSX(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            } else {
                checkState = null;
            }

            switch (index) {
            case 0:
                return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
            case 1:
                return tms9918A.GetStatus(dataBlock, checkState != null ? checkState.tms9918A : null);
            case 2:
                return tms9918A.GetSpriteStatus(dataBlock, checkState != null ? checkState.tms9918A : null);
            case 3:
                dataBlock[0].Data = "Memory bank 0";
                // Labels follow each page's slot number. Pages 2 and 3 show RAM only when their
                // secondary slot bits are zero; for example, slot 3 with bits 0x30 set shows N/A
                // for page 2.
                dataBlock[0].Value = memoryBank0 == 0 ? "BIOS" : (memoryBank0 == 1) ? "CART A" : (memoryBank0 == 2) ? "CART B" : "RAM";
                dataBlock[0].Status = (checkState != null && memoryBank0 != checkState.memoryBank0);
                dataBlock[1].Data = "Memory bank 1";
                dataBlock[1].Value = memoryBank1 == 0 ? "BASIC" : (memoryBank1 == 1) ? "CART A" : (memoryBank1 == 2) ? "CART B" : "RAM";
                dataBlock[1].Status = (checkState != null && memoryBank1 != checkState.memoryBank1);
                dataBlock[2].Data = "Memory bank 2";
                dataBlock[2].Value = (memoryBank2 == 0) ? "N/A" : (memoryBank2 == 1) ? "CART A" : (memoryBank2 == 2) ? "CART B" : (secondarySlotRegister & 0x30) == 0 ? "RAM" : "N/A";
                dataBlock[2].Status = (checkState != null && memoryBank2 != checkState.memoryBank2);
                dataBlock[3].Data = "Memory bank 3";
                dataBlock[3].Value = (memoryBank3 == 0) ? "N/A" : (memoryBank3 == 1) ? "CART A" : (memoryBank3 == 2) ? "CART B" : (secondarySlotRegister & 0xC0) == 0 ? "RAM" : "N/A";
                dataBlock[3].Status = (checkState != null && memoryBank3 != checkState.memoryBank3);
                dataBlock[4].Data = "Secondary Slot";
                dataBlock[4].Value = secondarySlotRegister.ToString("X2");
                dataBlock[4].Status = (checkState != null && secondarySlotRegister != checkState.secondarySlotRegister);
                // If a device's status call fails, the block stops and returns false.
                if (!i8255.GetStatus(dataBlock, checkState != null ? checkState.i8255 : null, 6)) {
                    return false;
                }
                if (!ay_3_8910.GetStatus(dataBlock, checkState != null ? checkState.ay_3_8910 : null, 14)) {
                    return false;
                }
                if (mediaType == 1) {
                    dataBlock[36].Data = "Tape position";
                    dataBlock[36].Value = "$" + tapePosition.ToString("X4");
                    dataBlock[36].Status = (checkState != null && tapePosition != checkState.tapePosition);
                } else if (floppyDiskController != null) {
                    floppyDiskController.GetStatus(dataBlock, checkState != null ? checkState.floppyDiskController : null, 36);
                }
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Builds tab-separated text with a header line, per-channel event counts, volume bars in
        /// the invariant culture, and each channel's played time minus the smallest, as three
        /// digits. For times 1005.7 and 1000.2 the last row reads 005 and 000. Returns null before
        /// sound exists and expects at least one channel.
        /// </summary>
        public override string GetStatus() {
            if (sound == null) {
                return null;
            }

            string status = "";
            status += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t" + "\n";

            status += "TEXT:";
            for (int p = 0; p < sound.channel.Count; p++) {
                status += sound.channel[p].GetEventCount().ToString() + "\t";
            }

            status += "\nBAR:";
            for (int p = 0; p < sound.channel.Count; p++) {
                status += Math.Abs(sound.channel[p].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            }

            status += "\nTEXT:";
            double minTime = sound.channel[0].playedTime;
            for (int p = 1; p < sound.channel.Count; p++) {
                if (sound.channel[p].playedTime < minTime) {
                    minTime = sound.channel[p].playedTime;
                }
            }
            for (int p = 0; p < sound.channel.Count; p++) {
                status += ((int)(sound.channel[p].playedTime - minTime)).ToString("D3") + "\t";
            }

            return status;
        }

        /// <summary>
        /// Matches only snapshots whose two header bytes equal this device's ID and release.
        /// </summary>
        public override bool CheckSnapshot(byte deviceID, byte release) {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        /// <summary>
        /// Writes state in the exact order SetSnapshot reads it back: header, load flags for
        /// non-cartridge media, tape index and position for tape, slot bytes, mapper banks, then
        /// each device. Which optional pieces are present depends on mediaType, tapesAvailable,
        /// scc, the floppy controller and sram, so both sides must be configured alike. The nested
        /// chain stops at the first device that fails and returns false, but floppy and SRAM data
        /// are still appended.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot) {
            bool res = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            if (mediaType != 0) {
                snapshot.Write(loadStarted);
                snapshot.Write(loadEnded);
                snapshot.Write(loadTime);
            }
            if (mediaType == 1) {
                if (tapesAvailable > 0) {
                    snapshot.Write(activeTape);
                }
                snapshot.Write(tapePosition);
            }
            snapshot.Write(memoryBank0);
            snapshot.Write(memoryBank1);
            snapshot.Write(memoryBank2);
            snapshot.Write(memoryBank3);
            snapshot.Write(secondarySlotRegister);
            snapshot.Write(activeBank1);
            snapshot.Write(activeBank2);
            snapshot.Write(activeBank3);
            snapshot.Write(activeBank4);

            if (cpu.GetSnapshot(snapshot)) {
                if (tms9918A.GetSnapshot(snapshot)) {
                    if (ay_3_8910.GetSnapshot(snapshot)) {
                        if (scc == null || scc.GetSnapshot(snapshot)) {
                            if (i8255.GetSnapshot(snapshot)) {
                                if (memory.GetSnapshot(snapshot)) {
                                    if (memory2.GetSnapshot(snapshot)) {
                                        if (display.GetSnapshot(snapshot)) {
                                            if (sound.GetSnapshot(snapshot)) {
                                                res = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (floppyDiskController != null) {
                floppyDiskController.GetSnapshot(snapshot);
            }
            if (sram != null) {
                sram.GetSnapshot(snapshot);
                snapshot.Write(activeSRAM);
            }

            // The snapshot is closed here, so nothing can be appended after this method returns.
            snapshot.Close();
            return res;
        }

        /// <summary>
        /// Reads the same sequence that GetSnapshot writes. The header bytes are read but not
        /// checked here; CheckSnapshot does that check. Slot fields are assigned directly rather
        /// than through ConfigureMemorySlots, because the memory and memory2 snapshots restore the
        /// page contents and the RAM split themselves. A tape index that differs from the current
        /// one reloads that tape image.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot) {
            bool res = false;

            byte deviceID = snapshot.ReadByte();
            byte release = snapshot.ReadByte();
            if (mediaType != 0) {
                loadStarted = snapshot.ReadBoolean();
                loadEnded = snapshot.ReadBoolean();
                loadTime = snapshot.ReadInt();
            }
            if (mediaType == 1) {
                if (tapesAvailable > 0) {
                    ActivateTape(snapshot.ReadInt(), false);
                }
                tapePosition = snapshot.ReadUInt();
            }
            memoryBank0 = snapshot.ReadByte();
            memoryBank1 = snapshot.ReadByte();
            memoryBank2 = snapshot.ReadByte();
            memoryBank3 = snapshot.ReadByte();
            secondarySlotRegister = snapshot.ReadByte();
            activeBank1 = snapshot.ReadInt();
            activeBank2 = snapshot.ReadInt();
            activeBank3 = snapshot.ReadInt();
            activeBank4 = snapshot.ReadInt();

            if (cpu.SetSnapshot(snapshot)) {
                if (tms9918A.SetSnapshot(snapshot)) {
                    if (ay_3_8910.SetSnapshot(snapshot)) {
                        if (scc == null || scc.SetSnapshot(snapshot)) {
                            if (i8255.SetSnapshot(snapshot)) {
                                if (memory.SetSnapshot(snapshot)) {
                                    if (memory2.SetSnapshot(snapshot)) {
                                        if (display.SetSnapshot(snapshot)) {
                                            if (sound.SetSnapshot(snapshot)) {
                                                res = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (floppyDiskController != null) {
                floppyDiskController.SetSnapshot(snapshot);
            }
            if (sram != null) {
                sram.SetSnapshot(snapshot);
                activeSRAM = snapshot.ReadBoolean();
            }

            snapshot.Close();
            return res;
        }

        /// <summary>
        /// Rebuilds only the pages whose slot has changed since the last call, or, for pages 2 and
        /// 3, whose secondary slot bits have changed. A page leaving RAM first exchanges its bytes
        /// back into memory2, and a page entering RAM exchanges them out, so RAM contents survive
        /// slot changes while ROM and 0xFF fills are rewritten each time. For example, page 0 going
        /// from slot 3 to 0 exchanges its RAM into memory2 and then copies the BIOS over it.
        /// </summary>
        public void ConfigureMemorySlots(byte memoryBank0, byte memoryBank1, byte memoryBank2, byte memoryBank3, byte secondarySlotRegister) {
            // With ramInCartB, slot 2 is turned into slot 3 before any comparison, so such pages
            // are recorded and built as RAM.
            if (memoryBank0 == 2 && ramInCartB) {
                memoryBank0 = 3;
            }
            if (memoryBank1 == 2 && ramInCartB) {
                memoryBank1 = 3;
            }
            if (memoryBank2 == 2 && ramInCartB) {
                memoryBank2 = 3;
            }
            if (memoryBank3 == 2 && ramInCartB) {
                memoryBank3 = 3;
            }

            uint startMemoryAddr;
            uint amountMemory;
            if (memoryBank0 != this.memoryBank0) {
                if (this.memoryBank0 == 3) {
                    memory.Exchange(MEMORY_BANK_0, memory2, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                }
                switch (memoryBank0) {
                case 0: // BIOS
                    startMemoryAddr = MEMORY_BANK_0;
                    amountMemory = MEMORY_BANK_SIZE;
                    memory.WriteArray(startMemoryAddr, biosROM, amountMemory);
                    memory.SetReadOnly(startMemoryAddr, amountMemory);
                    break;
                case 1: // Cart
                    // Slot 1 in page 0 shows ROM only when the image starts at page 0 (cartBank 0)
                    // or fills three or four pages. A 2x16K image with cartBankFix shows its
                    // second 16KB here. Without a cartridge image, every branch fills the page
                    // with 0xFF.
                    if (cartBank == 0 || cart_Banking == CART_BANKING_3x16K || cart_Banking == CART_BANKING_4x16K) {
                        if (programROM != null && mediaType == 0) {
                            memory.WriteArray(MEMORY_BANK_0, programROM, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        } else {
                            memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                        }
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    } else if (cart_Banking == CART_BANKING_2x16K && cartBankFix) {
                        if (programROM != null && mediaType == 0) {
                            memory.WriteArray(MEMORY_BANK_0, programROM, MEMORY_BANK_0 + MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                        } else {
                            memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                        }
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    } else {
                        memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    }
                    break;
                case 2:
                    memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                    memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    break;
                // RAM is the only writable case here; every other case marks the page read-only.
                case 3: // RAM
                    memory2.Exchange(MEMORY_BANK_0, memory, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    memory.SetReadWrite(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                    break;
                }
                this.memoryBank0 = memoryBank0;
            }

            if (memoryBank1 != this.memoryBank1) {
                if (this.memoryBank1 == 3) {
                    memory.Exchange(MEMORY_BANK_1, memory2, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                }
                switch (memoryBank1) {
                // Takes BIOS bytes 0x4000-0x7FFF.
                case 0: // BIOS
                    startMemoryAddr = MEMORY_BANK_1;
                    amountMemory = MEMORY_BANK_SIZE;
                    memory.WriteArray(startMemoryAddr, biosROM, MEMORY_BANK_1, amountMemory);
                    memory.SetReadOnly(startMemoryAddr, amountMemory);
                    break;
                case 1: // Cart
                    // The last eight bytes stay writable so that Memory_Writing can pass writes on
                    // to the floppy registers.
                    if (dfsROM != null) {
                        // Disk controller
                        memory.WriteArray(MEMORY_BANK_1, dfsROM, MEMORY_BANK_SIZE);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(0x7FF8, 0x08);
                    } else if (cartBank == 1) {
                        if (programROM != null && mediaType == 0) {
                            // Cartridge regular
                            if (cart_Banking == CART_BANKING_1x8K) {
                                memory.WriteArray(MEMORY_BANK_1, programROM, 0, 0x2000);
                            } else if (cart_Banking == CART_BANKING_3x16K || cart_Banking == CART_BANKING_4x16K) {
                                memory.WriteArray(MEMORY_BANK_1, programROM, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            } else {
                                if (programTitle.Equals("R-Type")) {
                                    memory.WriteArray(MEMORY_BANK_1, programROM, 0xF * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                                } else {
                                    memory.WriteArray(MEMORY_BANK_1, programROM, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                                }
                            }
                        } else {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                        }
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        if (programROM != null && mediaType == 0) {
                            // Called after the read-only marking so that the mapper register areas
                            // opened there stay writable.
                            SetupBanking(false);
                        }
                    } else {
                        memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    }
                    break;
                case 2:
                    memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                    memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    break;
                case 3: // RAM
                    memory2.Exchange(MEMORY_BANK_1, memory, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    memory.SetReadWrite(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    break;
                }
                this.memoryBank1 = memoryBank1;
            }

            // Page 2 is also rebuilt when the secondary slot bits 0x30 change, since they decide
            // whether slot 3 shows RAM. The exchange back into memory2 happens only if the old
            // state actually showed RAM.
            if (memoryBank2 != this.memoryBank2 || (secondarySlotRegister & 0x30) != (this.secondarySlotRegister & 0x30)) {
                if (this.memoryBank2 == 3 && (this.secondarySlotRegister & 0x30) == 0) {
                    memory.Exchange(MEMORY_BANK_2, memory2, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                }
                switch (memoryBank2) {
                case 0:
                    memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                    memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    break;
                case 1: // Cart
                    if (programROM != null && mediaType == 0) {
                        // Chooses which 16KB of the image appears at 0x8000. An 8KB image repeats
                        // its only bank, and a 16KB image repeats itself. Three- or four-page
                        // images map offset 0x8000. Mapper images start at offset 0x4000, which
                        // for 8KB mappers means banks 2 and 3. Two titles checked by name use
                        // offset 0 instead. The special mapper places data for three titles by
                        // name and writes nothing for any other.
                        switch (cart_Banking) {
                        case CART_BANKING_1x8K:
                            memory.WriteArray(MEMORY_BANK_2, programROM, 0, 0x2000);
                            break;
                        case CART_BANKING_1x16K:
                            memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            break;
                        case CART_BANKING_3x16K:
                        case CART_BANKING_4x16K:
                            memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            break;
                        case CART_BANKING_2x16K:
                        case CART_BANKING_ASCII_8K:
                        case CART_BANKING_ASCII_8K_SRAM:
                        case CART_BANKING_ASCII_16K:
                        case CART_BANKING_ASCII_16K_SRAM:
                        case CART_BANKING_KONAMI4:
                        case CART_BANKING_KONAMI5:
                            if (programTitle.Equals("Gall Force: Defence of Chaos") || programTitle.Equals("Eggerland Mistery 2 - Meikyushinwa")) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            } else {
                                memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            break;
                        case CART_BANKING_SPECIAL:
                            if (programTitle.Equals("Cross Blaim")) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            if (programTitle.Equals("Harry Fox: Yuki no Maou Hen")) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            if (programTitle.Equals("Super Pierrot")) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            }
                            break;
                        default:
                            break;
                        }
                    } else {
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                    }
                    memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    if (programROM != null && mediaType == 0) {
                        // Opens the page 2 mapper registers after the copy and the read-only
                        // marking.
                        SetupBanking(true);
                    }
                    break;
                case 2:
                    memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                    memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    break;
                case 3: // RAM
                    // Slot 3 shows RAM here only while bits 0x30 are clear; otherwise the page
                    // reads 0xFF and is read-only.
                    if ((secondarySlotRegister & 0x30) == 0) {
                        memory2.Exchange(MEMORY_BANK_2, memory, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    } else {
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;
                }
                this.memoryBank2 = memoryBank2;
            }

            // With ramInSlot3, page 3 is made writable on every call, and the rest of the page 3
            // logic, including updating this.memoryBank3, is bypassed.
            if (ramInSlot3) {
                memory.SetReadWrite(MEMORY_BANK_3, MEMORY_BANK_SIZE);
            } else {
                if (memoryBank3 != this.memoryBank3 || (secondarySlotRegister & 0xC0) != (this.secondarySlotRegister & 0xC0)) {
                    if (this.memoryBank3 == 3 && (this.secondarySlotRegister & 0xC0) == 0) {
                        memory.Exchange(MEMORY_BANK_3, memory2, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                    }
                    switch (memoryBank3) {
                    case 0: // N/A
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        break;
                    case 1: // Cart
                        // Only a four-page image has bytes for page 3, taken from offset 0xC000.
                        if (programROM != null && mediaType == 0 && cart_Banking == CART_BANKING_4x16K) {
                            memory.WriteArray(MEMORY_BANK_3, programROM, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        } else {
                            memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        }
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        break;
                    case 2:
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        break;
                    case 3: // RAM
                        if ((secondarySlotRegister & 0xC0) == 0) {
                            memory2.Exchange(MEMORY_BANK_3, memory, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                            memory.SetReadWrite(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        } else {
                            memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        }
                        break;
                    }
                    this.memoryBank3 = memoryBank3;
                    // Keeps 0xFFFF writable after page 3 changes, so the secondary slot register
                    // can still be written when the rest of the page is read-only.
                    memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                }
            }
            // Stored last so that every comparison above uses the previous register value.
            this.secondarySlotRegister = secondarySlotRegister;
        }

        /// <summary>
        /// After a cartridge page is loaded, opens that mapper's register areas for writing and
        /// sets the starting banks; secondSlot is false for page 1 and true for page 2. Writes into
        /// the opened areas land in memory, and Memory_Writing then reads them as bank numbers. For
        /// CART_BANKING_KONAMI4 and KONAMI5, the page 2 case copies back any banks already
        /// selected, because the page copy has just overwritten them.
        /// </summary>
        private void SetupBanking(bool secondSlot) {
            if (!secondSlot) {
                switch (cart_Banking) {
                case CART_BANKING_ASCII_8K:
                case CART_BANKING_ASCII_8K_SRAM:
                    // 0x6000-0x7FFF becomes writable, and banks 0 and 1 are recorded as the ones
                    // at 0x4000 and 0x6000.
                    memory.SetReadWrite(0x6000, 0x2000);
                    activeBank1 = 0;
                    activeBank2 = 1;
                    break;
                case CART_BANKING_ASCII_16K:
                case CART_BANKING_ASCII_16K_SRAM:
                    // One title, checked by name, opens only 0x7000-0x77FF and starts with bank 15
                    // at 0x4000, matching the 0x3C000 offset used when page 1 was loaded. All
                    // others open 0x6000-0x67FF and 0x7000-0x77FF with banks 0 and 1.
                    if (programTitle.Equals("R-Type")) {
                        memory.SetReadWrite(0x7000, 0x0800);
                        activeBank1 = 15;
                        activeBank2 = 1;
                    } else {
                        memory.SetReadWrite(0x6000, 0x0800);
                        memory.SetReadWrite(0x7000, 0x0800);
                        activeBank1 = 0;
                        activeBank2 = 1;
                    }
                    break;
                case CART_BANKING_KONAMI4:
                    memory.SetReadWrite(0x6000, 0x2000);
                    activeBank1 = 0;
                    activeBank2 = 1;
                    break;
                case CART_BANKING_KONAMI5:
                    // Only the register areas 0x5000-0x57FF and 0x7000-0x77FF become writable; the
                    // rest of page 1 stays read-only ROM.
                    memory.SetReadWrite(0x5000, 0x0800);
                    memory.SetReadWrite(0x7000, 0x0800);
                    activeBank1 = 0;
                    activeBank2 = 1;
                    break;
                case CART_BANKING_SPECIAL:
                    // For one title, checked by name, all of page 1 becomes writable, and bank 0
                    // is recorded for both windows.
                    if (programTitle.Equals("Super Pierrot")) {
                        memory.SetReadWrite(0x4000, 0x4000);
                        activeBank1 = 0;
                        activeBank2 = 0;
                    }
                    break;
                }
            } else {
                switch (cart_Banking) {
                case CART_BANKING_KONAMI4:
                    memory.SetReadWrite(0x8000, 0x2000);
                    memory.SetReadWrite(0xA000, 0x2000);
                    // activeBank3 and activeBank4 start at -1, so on the first page 2 load nothing
                    // is copied and the default image stays in place.
                    if (activeBank3 != -1) {
                        memory.WriteArray(0x8000, programROM, activeBank3 * 0x2000, 0x2000);
                    }
                    if (activeBank4 != -1) {
                        memory.WriteArray(0xA000, programROM, activeBank4 * 0x2000, 0x2000);
                    }
                    break;
                case CART_BANKING_KONAMI5:
                    memory.SetReadWrite(0x9000, 0x0800);
                    memory.SetReadWrite(0xB000, 0x0800);
                    if (activeBank3 != -1) {
                        memory.WriteArray(0x8000, programROM, activeBank3 * 0x2000, 0x2000);
                    }
                    if (activeBank4 != -1) {
                        memory.WriteArray(0xA000, programROM, activeBank4 * 0x2000, 0x2000);
                    }
                    break;
                case CART_BANKING_SPECIAL:
                    // Two titles, checked by name, open their own register areas. The first uses
                    // only 0x4005, and the second uses 0x6000-0x7FFF.
                    if (programTitle.Equals("Cross Blaim")) {
                        memory.SetReadWrite(0x4005, 0x01);
                        activeBank2 = 1;
                    }
                    if (programTitle.Equals("Harry Fox: Yuki no Maou Hen")) {
                        memory.SetReadWrite(0x6000, 0x2000);
                        activeBank1 = 0;
                        activeBank2 = 1;
                    }
                    break;
                }
            }
        }

        // State specific variables
        private string fileName;
        /// <summary>
        /// Parsed by CheckLoading when a file command is seen at 0x6EC6 and used at 0x7014: the
        /// file name, the video-memory flag and a signed offset. nextCMD holds the address just
        /// past the parsed options.
        /// </summary>
        private ushort execAddress;
        private ushort nextCMD;
        private bool toVDP;
        private ushort offset;
        private bool negativeOffset;

        /// <summary>
        /// Override called with the address of a read. Before the read completes, it stores in
        /// memory the byte the access should return. In order, it serves the floppy registers at
        /// 0x7FF8-0x7FFF, the secondary slot register at 0xFFFF, zeros at the top of page 1 in slot
        /// 2, and the SCC registers.
        /// </summary>
        public override void Memory_Reading(uint location) {
            if (location >= 0x7FF8 && location <= 0x7FFF) {
                if (floppyDiskController != null && memoryBank1 == 1) {
                    // location - 0x7FF8 gives register numbers 0 to 7.
                    memory.WriteByte(location, floppyDiskController.Read(location - 0x7FF8));
                }
            } else if (location == SECONDARY_SLOT_REG) {
                // The register reads back inverted: a stored 0x30 reads as 0xCF. The return below
                // stops the later checks for this address.
                if (memoryBank3 == 3) {
                    // Since value is not reliable, stack and pointer must be fixed
                    if (stackFix == false || ((ZilogZ80)cpu).stackPointer != 0x0000) {
                        memory.WriteByte(location, (byte)(secondarySlotRegister ^ 0xFF));
                    }
                }
                return;
            }

            // Addresses 0x7FF1-0x7FFF read as 0 while page 1 is in slot 2. The offset within the
            // page must be above 0x3FF0, and the page bits must equal 0x4000.
            if ((location & MEMORY_BANK_MASK) > 0x3FF0 && (location & MEMORY_BANK_3) == MEMORY_BANK_1 && memoryBank1 == 2) {
                memory.WriteByte(location, 0);
            }
            // While the SCC is switched in, reads in 0x9800-0x9FFF use the low address byte.
            // Offsets below 0x80 come from scc.Read and the rest read 0xFF: 0x9905 reads register
            // 0x05, while 0x9885 reads 0xFF. Each 256-byte block repeats the same layout.
            if (scc != null && scc.bankActive && (location >= 0x9800 && location < 0xA000)) {
                if ((location & 0xFF) < 0x80) {
                    memory.WriteByte(location, scc.Read((byte)(location & 0xFF)));
                } else {
                    memory.WriteByte(location, 0xFF);
                }
            }
        }

        /// <summary>
        /// Override called with the address of a write; every case reads the value just written
        /// back from memory. Floppy registers and the secondary slot register are handled first and
        /// end the call. Otherwise, the mapper in cart_Banking decides whether the write selects a
        /// bank. A bank write puts the original ROM byte back at the address and, when the number
        /// changes, copies the new bank from programROM into its window.
        /// </summary>
        public override void Memory_Writing(uint location) {
            if (location >= 0x7FF8 && location <= 0x7FFF) {
                if (floppyDiskController != null && memoryBank1 == 1) {
                    floppyDiskController.Write(location - 0x7FF8, memory.ReadByte(location));
                }
            } else if (location == SECONDARY_SLOT_REG) {
                if (memoryBank3 == 3) {
                    // Since value is not reliable, stack and pointer must be fixed
                    if (stackFix == false || ((ZilogZ80)cpu).stackPointer != 0xFFFF) {
                        if (ssrFixDE == false || ((ZilogZ80)cpu).registerDE != 0xFFFF) {
                            if (ssrFixHL == false || ((ZilogZ80)cpu).registerHL != 0xFFFF) {
                                // The new register value is read back from 0xFFFF and applied with
                                // the current page slots, which rebuilds pages 2 and 3 if their
                                // bits changed.
                                ConfigureMemorySlots(memoryBank0, memoryBank1, memoryBank2, memoryBank3, memory.ReadByte(location));
                            }
                        }
                    }
                }
                return;
            }

            switch (cart_Banking) {
            // Writes to 0x6000-0x7FFF select 8KB banks: 0x6000-0x67FF for 0x4000, 0x6800-0x6FFF
            // for 0x6000, 0x7000-0x77FF for 0x8000 and 0x7800-0x7FFF for 0xA000. The value is
            // masked by the bank count minus one, which is 31 for a 0x40000-byte image. Writing
            // 0x45 to 0x7000 therefore maps bank 5, image bytes 0xA000-0xBFFF, at 0x8000.
            case CART_BANKING_ASCII_8K:
                if (location >= 0x6000 && location < MEMORY_BANK_2) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= ((programROM.Length/0x2000)-1);
                    // The register byte is restored from the bank currently at 0x6000 before any
                    // switch, so the written value does not remain visible in ROM.
                    memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);
                    if (location >= 0x6000 && location < 0x6800) {
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                            activeBank1 = newBank;
                        }
                    } else if (location >= 0x6800 && location < 0x7000) {
                        if (activeBank2 != newBank) {
                            memory.WriteArray(0x6000, programROM, newBank * 0x2000, 0x2000);
                            activeBank2 = newBank;
                        }
                    } else if (location >= 0x7000 && location < 0x7800) {
                        if (activeBank3 != newBank) {
                            memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                            activeBank3 = newBank;
                        }
                    } else if (location >= 0x7800 && location < MEMORY_BANK_2) {
                        if (activeBank4 != newBank) {
                            memory.WriteArray(0xA000, programROM, newBank * 0x2000, 0x2000);
                            activeBank4 = newBank;
                        }
                    }
                }
                break;
            // Same register layout as ASCII 8KB, but the 0x8000 and 0xA000 windows can show SRAM
            // when the value has every sramMask bit set. Switching SRAM in copies its 8KB into the
            // window, makes the window writable and marks it -1. Switching it out first saves the
            // window back into sram, then makes it read-only and loads the ROM bank.
            case CART_BANKING_ASCII_8K_SRAM:
                if (location >= 0x6000 && location < MEMORY_BANK_2) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= programROM.Length/0x2000 - 1;
                    bool sramEnabled = ((memory.ReadByte(location) & sramMask) == sramMask);
                    memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);
                    if (location >= 0x6000 && location < 0x6800) {
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                            activeBank1 = newBank;
                        }
                    } else if (location >= 0x6800 && location < 0x7000) {
                        if (activeBank2 != newBank) {
                            memory.WriteArray(0x6000, programROM, newBank * 0x2000, 0x2000);
                            activeBank2 = newBank;
                        }
                    } else if (location >= 0x7000 && location < 0x7800) {
                        if (sramEnabled) {
                            if (activeBank3 != -1) {
                                memory.WriteArray(MEMORY_BANK_2, sram.cell, 0, 0x2000);
                                memory.SetReadWrite(MEMORY_BANK_2, 0x2000);
                                activeBank3 = -1;
                            }
                        } else {
                            if (activeBank3 == -1) {
                                sram.WriteArray(0, memory.cell, MEMORY_BANK_2, 0x2000);
                                memory.SetReadOnly(MEMORY_BANK_2, 0x2000);
                            }
                            if (activeBank3 != newBank) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                activeBank3 = newBank;
                            }
                        }
                    } else if (location >= 0x7800 && location < MEMORY_BANK_2) {
                        if (sramEnabled) {
                            if (activeBank4 != -1) {
                                memory.WriteArray(0xA000, sram.cell, 0, 0x2000);
                                memory.SetReadWrite(0xA000, 0x2000);
                                activeBank4 = -1;
                            }
                        } else {
                            if (activeBank4 == -1) {
                                sram.WriteArray(0, memory.cell, 0xA000, 0x2000);
                                memory.SetReadOnly(0xA000, 0x2000);
                            }
                            if (activeBank4 != newBank) {
                                memory.WriteArray(0xA000, programROM, newBank * 0x2000, 0x2000);
                                activeBank4 = newBank;
                            }
                        }
                    }
                }
                break;
            // Two 16KB windows. Writes to 0x6000-0x67FF select the bank at 0x4000, and writes to
            // 0x7000-0x77FF select the bank at 0x8000, masked by the 16KB bank count minus one.
            // The restored byte comes from the page 1 bank at offset 0x2000 or 0x3000 plus the low
            // 11 address bits, which is where the register sits inside page 1.
            case CART_BANKING_ASCII_16K:
                if (location >= 0x6000 && location < 0x6800) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= ((programROM.Length/0x4000)-1);
                    memory.WriteByte(location, programROM[activeBank1 * 0x4000 + 0x2000 + (location & 0x07FF)]);
                    if (activeBank1 != newBank) {
                        memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                        activeBank1 = newBank;
                    }
                }
                if (location >= 0x7000 && location < 0x7800) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= ((programROM.Length/0x4000)-1);
                    memory.WriteByte(location, programROM[activeBank1 * 0x4000 + 0x3000 + (location & 0x07FF)]);
                    if (activeBank2 != newBank) {
                        memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                        activeBank2 = newBank;
                    }
                }
                break;
            // While SRAM is selected, the 2KB buffer is copied eight times to fill the 16KB window
            // and the bank is marked -1. Register bytes are then restored from sram instead of the
            // ROM. For page 2 the window is also made writable. When SRAM is deselected there, the
            // window's first 2KB are saved back to sram before the ROM bank returns.
            case CART_BANKING_ASCII_16K_SRAM:
                if (location >= 0x6000 && location < 0x6800) {
                    int newBank = (int)(memory.ReadByte(location)&(programROM.Length/0x4000-1));
                    bool sramEnabled = ((memory.ReadByte(location) & sramMask) == sramMask);
                    memory.WriteByte(location, activeBank1 != -1 ? programROM[activeBank1 * 0x4000 + 0x2000 + (location & 0x07FF)] : sram.ReadByte(location & 0x07FF));
                    if (sramEnabled) {
                        if (activeSRAM == false) {
                            memory.WriteArray(MEMORY_BANK_1 + 0x0000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x0800, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x1000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x1800, sram.cell, 0x0000, 0x0800);

                            memory.WriteArray(MEMORY_BANK_1 + 0x2000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x2800, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x3000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_1 + 0x3800, sram.cell, 0x0000, 0x0800);

                            activeBank1 = -1;
                            activeSRAM = true;
                        }
                    } else {
                        if (activeSRAM) {
                            activeSRAM = false;
                        }
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                            activeBank1 = newBank;
                        }
                    }
                }
                if (location >= 0x7000 && location < 0x7800) {
                    int newBank = (int)(memory.ReadByte(location)&(programROM.Length/0x4000-1));
                    bool sramEnabled = ((memory.ReadByte(location) & sramMask) == sramMask);
                    memory.WriteByte(location, activeBank1 != -1 ? programROM[activeBank1 * 0x4000 + 0x3000 + (location & 0x07FF)] : sram.ReadByte(location & 0x07FF));
                    if (sramEnabled) {
                        if (activeSRAM == false) {
                            memory.WriteArray(MEMORY_BANK_2 + 0x0000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x0800, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x1000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x1800, sram.cell, 0x0000, 0x0800);

                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x2800, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x3000, sram.cell, 0x0000, 0x0800);
                            memory.WriteArray(MEMORY_BANK_2 + 0x3800, sram.cell, 0x0000, 0x0800);

                            memory.SetReadWrite(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            activeBank2 = -1;
                            activeSRAM = true;
                        }
                    } else {
                        if (activeSRAM) {
                            sram.WriteArray(0x0000, memory.cell, MEMORY_BANK_2, 0x0800);
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            activeSRAM = false;
                        }
                        if (activeBank2 != newBank) {
                            memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                            activeBank2 = newBank;
                        }
                    }
                }
                break;
            // A write anywhere in 0x6000-0xBFFF selects the 8KB bank for the window containing the
            // address: 0x6000, 0x8000 or 0xA000. The window at 0x4000 never changes. The ROM byte
            // is restored from the current bank; while a window is still -1, the written value
            // stays until the new bank is copied over it.
            case CART_BANKING_KONAMI4:
                if (location >= 0x6000 && location < MEMORY_BANK_3) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= ((programROM.Length/0x2000)-1);
                    if (location < MEMORY_BANK_2) {
                        memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);
                        if (activeBank2 != newBank) {
                            memory.WriteArray(0x6000, programROM, newBank * 0x2000, 0x2000);
                            activeBank2 = newBank;
                        }
                    } else if (location < 0xA000) {
                        if (activeBank3 != -1) {
                            memory.WriteByte(location, programROM[activeBank3 * 0x2000 + (location & 0x1FFF)]);
                        }
                        if (activeBank3 != newBank) {
                            memory.WriteArray(0x8000, programROM, newBank * 0x2000, 0x2000);
                            activeBank3 = newBank;
                        }
                    } else if (location < MEMORY_BANK_3) {
                        if (activeBank4 != -1) {
                            memory.WriteByte(location, programROM[activeBank4 * 0x2000 + (location & 0x1FFF)]);
                        }
                        if (activeBank4 != newBank) {
                            memory.WriteArray(0xA000, programROM, newBank * 0x2000, 0x2000);
                            activeBank4 = newBank;
                        }
                    }
                }
                break;
            // Registers sit at 0x5000, 0x7000, 0x9000 and 0xB000, each 2KB long, and select banks
            // for 0x4000, 0x6000, 0x8000 and 0xA000. At 0x9000, a value whose low six bits are all
            // set, such as 0x3F or 0xFF, switches the SCC in: 0x9800-0x9FFF becomes writable and
            // the bank is marked -1. Any other value switches the SCC out and maps the bank.
            case CART_BANKING_KONAMI5:
                if (location >= 0x5000 && location < 0xB800) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= (programROM.Length/0x2000-1);
                    if (location >= 0x5000 && location < 0x5800) {
                        memory.WriteByte(location, programROM[activeBank1 * 0x2000 + 0x1000 + (location & 0x07FF)]);
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                            activeBank1 = newBank;
                        }
                    } else if (location >= 0x7000 && location < 0x7800) {
                        memory.WriteByte(location, programROM[activeBank2 * 0x2000 + 0x1000 + (location & 0x07FF)]);
                        if (activeBank2 != newBank) {
                            memory.WriteArray(0x6000, programROM, newBank * 0x2000, 0x2000);
                            activeBank2 = newBank;
                        }
                    } else if (location >= 0x9000 && location < 0x9800) {
                        byte val = memory.ReadByte(location);
                        if (activeBank3 != -1) {
                            memory.WriteByte(location, programROM[activeBank3 * 0x2000 + 0x1000 + (location & 0x07FF)]);
                        }
                        if ((val & 0x3F) == 0x3F) {
                            if (scc.bankActive == false) {
                                scc.bankActive = true;
                                activeBank3 = -1;
                                memory.SetReadWrite(0x9800, 0x0800);
                            }
                        } else {
                            if (scc.bankActive) {
                                scc.bankActive = false;
                                memory.SetReadOnly(0x9800, 0x0800);
                            }
                            if (activeBank3 != newBank) {
                                memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                activeBank3 = newBank;
                            }
                        }
                    } else if (scc.bankActive && location >= 0x9800 && location < 0xA000) {
                        if (activeBank3 != -1) {
                            memory.WriteByte(location, programROM[activeBank3 * 0x2000 + 0x0800 + (location & 0x07FF)]);
                        }
                        // The SCC receives the written byte under the low address byte, after the
                        // ROM byte has been restored when a bank is recorded.
                        scc.Write((byte)(location & 0xFF), memory.ReadByte(location));
                    } else if (location >= 0xB000 && location < 0xB800) {
                        if (activeBank4 != -1) {
                            memory.WriteByte(location, programROM[activeBank4 * 0x2000 + 0x1000 + (location & 0x07FF)]);
                        }
                        if (activeBank4 != newBank) {
                            memory.WriteArray(0xA000, programROM, newBank * 0x2000, 0x2000);
                            activeBank4 = newBank;
                        }
                    } else {
                        // Writes to other addresses in this range only produce a console message.
                        Console.WriteLine("Writing to " + location.ToString("X4"));
                    }
                }
                break;
            // Per-title mappers, chosen by comparing programTitle. The first uses only 0x4005
            // while page 1 is in slot 1: values 0-3 choose the 16KB at 0x8000, and the register
            // byte is restored from image offset 0x45. The second selects 8KB banks through
            // 0x6000-0x6FFF and 0x7000-0x7FFF. The third uses four 4KB areas in page 1 to select
            // 16KB banks for 0x4000 and 0x8000.
            case CART_BANKING_SPECIAL:
                if (location == 0x4005 && programTitle.Equals("Cross Blaim") && memoryBank1 == 1) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= 0x03;
                    if (newBank != activeBank2) {
                        memory.WriteByte(location, programROM[0x45]);
                        memory.WriteArray(MEMORY_BANK_2, programROM, (uint)(0x4000 * newBank), 0x4000);
                        activeBank2 = newBank;
                    }
                }
                if (location >= 0x6000 && location < 0x8000 && programTitle.Equals("Harry Fox: Yuki no Maou Hen")) {
                    int newBank = (int)memory.ReadByte(location);
                    newBank &= ((programROM.Length/0x2000)-1);
                    memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);
                    if (location >= 0x6000 && location < 0x7000) {
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                            activeBank1 = newBank;
                        }
                    } else if (location >= 0x7000 && location < 0x8000) {
                        if (activeBank2 != newBank) {
                            memory.WriteArray(0x6000, programROM, newBank * 0x2000, 0x2000);
                            activeBank2 = newBank;
                        }
                    }
                }
                if (location >= 0x4000 && location < 0x8000 && programTitle.Equals("Super Pierrot")) {
                    if (location >= 0x4000 && location < 0x5000) {
                        int newBank = (int)memory.ReadByte(location);
                        newBank &= ((programROM.Length/0x4000)-1);
                        memory.WriteByte(location, programROM[activeBank1 * 0x4000 + (location & 0x0FFF)]);
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                            activeBank1 = newBank;
                        }
                    }
                    if (location >= 0x6000 && location < 0x7000) {
                        int newBank = (int)memory.ReadByte(location);
                        newBank &= ((programROM.Length/0x4000)-1);
                        memory.WriteByte(location, programROM[activeBank1 * 0x4000 + 0x2000 + (location & 0x0FFF)]);
                        if (activeBank1 != newBank) {
                            memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                            activeBank1 = newBank;
                        }
                    }
                    if (location >= 0x5000 && location < 0x6000) {
                        int newBank = (int)memory.ReadByte(location);
                        newBank &= ((programROM.Length/0x4000)-1);
                        memory.WriteByte(location, programROM[activeBank1 * 0x4000 + 0x1000 + (location & 0x0FFF)]);
                        if (activeBank2 != newBank) {
                            memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                            activeBank2 = newBank;
                        }
                    }
                    if (location >= 0x7000 && location < MEMORY_BANK_2) {
                        int newBank = (int)memory.ReadByte(location);
                        newBank &= ((programROM.Length/0x4000)-1);
                        memory.WriteByte(location, programROM[activeBank1 * 0x4000 + 0x3000 + (location & 0x0FFF)]);
                        if (activeBank2 != newBank) {
                            memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                            activeBank2 = newBank;
                        }
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Keeps only the low eight bits of the port number, so 0x1A8 is treated as PPI port A.
        /// Video ports pass 0 or 1, and PPI ports pass 0 to 2. Unknown ports above 0x7B are logged;
        /// all unknown ports read 0xFF with portReadFix and 0x00 otherwise.
        /// </summary>
        public override byte Port_Read(uint index) {
            index &= CART_BANKING_SPECIAL;
            switch (index) {
            case PORT_VIDEO_0:
            case PORT_VIDEO_1:
                return tms9918A.Port_Reading((int)index-PORT_VIDEO_0);
            case AY_3_8910_READ:
                return ay_3_8910.Read();
            case PPI_8255_PORT_A:
            case PPI_8255_PORT_B:
            case PPI_8255_PORT_C:
                return i8255.Reading((byte)(index-PPI_8255_PORT_A));
            default:
                if (index > 0x7B) {
                    Console.WriteLine("Reading: " + index.ToString("X1"));
                }
                break;
            }

            return (byte)(portReadFix ? 0xFF : 0x00);
        }

        /// <summary>
        /// Uses the same masking. The sound chip gets a register select on 0xA0 and data on 0xA1.
        /// The PPI gets offsets 0, 2 and 3 for port A, port C and the control register. Writes to
        /// other ports are dropped, with a log line above 0x7B.
        /// </summary>
        public override void Port_Write(uint index, byte val) {
            index &= CART_BANKING_SPECIAL;
            switch (index) {
            case PORT_VIDEO_0:
            case PORT_VIDEO_1:
                tms9918A.Port_Writing((int)index-PORT_VIDEO_0, val);
                break;
            case AY_3_8910_ADDRESS:
                ay_3_8910.Select(val);
                break;
            case AY_3_8910_WRITE:
                ay_3_8910.Write(val);
                break;
            case PPI_8255_PORT_A:
            case PPI_8255_PORT_C:
            case PPI_8255_CONTROL_REG:
                i8255.Writing((byte)(index-PPI_8255_PORT_A), val);
                break;
            default:
                if (index > 0x7B) {
                    Console.WriteLine("Writing: " + index.ToString("X1") + ", " + val.ToString());
                }
                break;
            }
        }

        /// <summary>
        /// Reports whether the key at a given keyboard matrix position is down, by mapping row 0-8
        /// and bit 0-7 to one host key. With ctrlOnBoot, row 6 bit 1 reads as down for the first
        /// 5000 ms of emulated time. For non-cartridge media, every key reads up until loading
        /// starts. Positions outside the table, and row 6 bit 4, map to no key and return false.
        /// </summary>
        public bool IsKeyDown(int keyboardLine, int bit) {
            if (ctrlOnBoot && GetCurrentTimeMS() < 5000 && keyboardLine == 6 && bit == 1) {
                return true;
            }
            if (mediaType != 0 && loadStarted == false) {
                return false;
            }
            Keys key = Keys.None;
            switch (keyboardLine) {
            case 0:
                switch (bit) {
                case 0:
                    key = Keys.D0;
                    break;
                case 1:
                    key = Keys.D1;
                    break;
                case 2:
                    key = Keys.D2;
                    break;
                case 3:
                    key = Keys.D3;
                    break;
                case 4:
                    key = Keys.D4;
                    break;
                case 5:
                    key = Keys.D5;
                    break;
                case 6:
                    key = Keys.D6;
                    break;
                case 7:
                    key = Keys.D7;
                    break;
                }
                break;
            case 1:
                switch (bit) {
                case 0:
                    key = Keys.D8;
                    break;
                case 1:
                    key = Keys.D9;
                    break;
                case 2:
                    key = Keys.OemMinus;
                    break;
                case 3:
                    key = Keys.OemPlus;
                    break;
                case 4:
                    key = Keys.OemBackslash;
                    break;
                case 5:
                    key = Keys.OemOpenBrackets;
                    break;
                case 6:
                    key = Keys.OemCloseBrackets;
                    break;
                case 7:
                    key = Keys.OemSemicolon;
                    break;
                }
                break;
            case 2:
                switch (bit) {
                case 0:
                    key = Keys.OemPipe;
                    break;
                case 1:
                    key = Keys.OemQuotes;
                    break;
                case 2:
                    key = Keys.OemComma;
                    break;
                case 3:
                    key = Keys.OemPeriod;
                    break;
                case 4:
                    key = Keys.OemQuestion;
                    break;
                case 5:
                    key = Keys.OemTilde;
                    break;
                case 6:
                    key = Keys.A;
                    break;
                case 7:
                    key = Keys.B;
                    break;
                }
                break;
            case 3:
                switch (bit) {
                case 0:
                    key = Keys.C;
                    break;
                case 1:
                    key = Keys.D;
                    break;
                case 2:
                    key = Keys.E;
                    break;
                case 3:
                    key = Keys.F;
                    break;
                case 4:
                    key = Keys.G;
                    break;
                case 5:
                    key = Keys.H;
                    break;
                case 6:
                    key = Keys.I;
                    break;
                case 7:
                    key = Keys.J;
                    break;
                }
                break;
            case 4:
                switch (bit) {
                case 0:
                    key = Keys.K;
                    break;
                case 1:
                    key = Keys.L;
                    break;
                case 2:
                    key = Keys.M;
                    break;
                case 3:
                    key = Keys.N;
                    break;
                case 4:
                    key = Keys.O;
                    break;
                case 5:
                    key = Keys.P;
                    break;
                case 6:
                    key = Keys.Q;
                    break;
                case 7:
                    key = Keys.R;
                    break;
                }
                break;
            case 5:
                switch (bit) {
                case 0:
                    key = Keys.S;
                    break;
                case 1:
                    key = Keys.T;
                    break;
                case 2:
                    key = Keys.U;
                    break;
                case 3:
                    key = Keys.V;
                    break;
                case 4:
                    key = Keys.W;
                    break;
                case 5:
                    key = Keys.X;
                    break;
                case 6:
                    key = Keys.Y;
                    break;
                case 7:
                    key = Keys.Z;
                    break;
                }
                break;
            case 6:
                switch (bit) {
                case 0:
                    key = Keys.LeftShift;
                    break;
                case 1:
                    key = Keys.LeftControl;
                    break;
                case 2:
                    key = Keys.LeftAlt;
                    break;
                case 3:
                    key = Keys.CapsLock;
                    break;
                case 4:
                    key = Keys.None;
                    break;
                case 5:
                    key = Keys.F1;
                    break;
                case 6:
                    key = Keys.F2;
                    break;
                case 7:
                    key = Keys.F3;
                    break;
                }
                break;
            case 7:
                switch (bit) {
                case 0:
                    key = Keys.F4;
                    break;
                case 1:
                    key = Keys.F5;
                    break;
                case 2:
                    key = Keys.Escape;
                    break;
                case 3:
                    key = Keys.Tab;
                    break;
                case 4:
                    key = Keys.PageUp;
                    break;
                case 5:
                    key = Keys.Back;
                    break;
                case 6:
                    key = Keys.PageDown;
                    break;
                case 7:
                    key = Keys.Enter;
                    break;
                }
                break;
            case 8:
                switch (bit) {
                case 0:
                    key = Keys.Space;
                    break;
                case 1:
                    key = Keys.Home;
                    break;
                case 2:
                    key = Keys.Insert;
                    break;
                case 3:
                    key = Keys.Delete;
                    break;
                case 4:
                    key = Keys.Left;
                    break;
                case 5:
                    key = Keys.Up;
                    break;
                case 6:
                    key = Keys.Down;
                    break;
                case 7:
                    key = Keys.Right;
                    break;
                }
                break;
            }

            // Each main-row digit falls back to the keypad digit when the main key is up, so
            // either key sets the same matrix bit. Left shift falls back to right shift in the
            // same way.
            if (key == Keys.D0 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad0;
            }
            if (key == Keys.D1 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad1;
            }
            if (key == Keys.D2 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad2;
            }
            if (key == Keys.D3 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad3;
            }
            if (key == Keys.D4 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad4;
            }
            if (key == Keys.D5 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad5;
            }
            if (key == Keys.D6 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad6;
            }
            if (key == Keys.D7 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad7;
            }
            if (key == Keys.D8 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad8;
            }
            if (key == Keys.D9 && keyboard.IsKeyPressed(key) == false) {
                key = Keys.NumPad9;
            }

            if (key != Keys.None) {
                if (key == Keys.LeftShift && !keyboard.IsKeyPressed(key)) {
                    key = Keys.RightShift;
                }
                return keyboard.IsKeyPressed(key);
            }
            return false;
        }

        /// <summary>
        /// Runs after each CPU step until loadStarted is set, and acts only when the program
        /// counter is 0x10D9. Depending on mediaType, it either places data in memory and jumps, or
        /// writes text from 0xFBF0 and raises the word at 0xF3F8 by that text's length counted from
        /// 0xFBF0.
        /// </summary>
        private void CheckLoadStart() {
            uint pc = cpu.ProgramCounter();
            if (pc == 0x10D9) {
                switch (mediaType) {
                // The header gives the load address in bytes 1-2 and the entry point in bytes 5-6,
                // low byte first. Everything from offset 7 is copied to the load address and
                // execution jumps to the entry. Header bytes 0x00 0x90 and 0x10 0x90 mean load at
                // 0x9000 and start at 0x9010. Both flags are set, so no later hook runs.
                case 100: { // com
                        uint start = (uint)(programROM[2]*0x100 + programROM[1]);
                        uint entryPoint = (uint)(programROM[6]*0x100 + programROM[5]);

                        memory.WriteArray(start, programROM, 7, programROM.Length - 7);
                        cpu.ProgramCounter(entryPoint);

                        loadStarted = true;
                        loadEnded = true;
                    }
                    break;
                // The whole image goes to 0x8000, and the three words at 0xF6C2-0xF6C6 point just
                // past it; a 0x1200-byte image gives 0x9200. The byte at 0x8000 is then zeroed and
                // run is typed. loadEnded stays false so that CheckLoading keeps handling file
                // commands.
                case 101: // msxdeep copy
                    memory.WriteArray(0x8000, programROM);
                    memory.WriteWord(0xF6C2, (ushort)(0x8000+programROM.Length));
                    memory.WriteWord(0xF6C4, (ushort)(0x8000+programROM.Length));
                    memory.WriteWord(0xF6C6, (ushort)(0x8000+programROM.Length));
                    memory.WriteByte(0x8000, 0);
                    // Enter RUN command
                    memory.WriteByte(0xFBF0, 0x72);      // r
                    memory.WriteByte(0xFBF1, 0x75);      // u
                    memory.WriteByte(0xFBF2, 0x6E);      // n
                    memory.WriteByte(0xFBF3, 0x0D);      // \r
                    memory.WriteWord(0xF3F8, (ushort)((memory.ReadWord(0xF3F8) + 4)));
                    loadStarted = true;
                    loadEnded = false;
                    break;
                case 1: // Tape
                    switch (loadCommand) {
                    // Skips the leading marker, searches for the next one and steps past it. It
                    // then reads the start, end and entry addresses, low byte first, copies end -
                    // start + 1 bytes to start and jumps to the entry. With start 0x9000 and end
                    // 0x90FF, 256 bytes are copied, and tapePosition ends just past them.
                    case COMMAND_BLOAD: {
                            tapePosition += 8;
                            while (programROM[tapePosition + 0] != 0x1F || programROM[tapePosition + 1] != 0xA6 ||
                                    programROM[tapePosition + 2] != 0xDE || programROM[tapePosition + 3] != 0xBA ||
                                    programROM[tapePosition + 4] != 0xCC || programROM[tapePosition + 5] != 0x13 ||
                                    programROM[tapePosition + 6] != 0x7D || programROM[tapePosition + 7] != 0x74) {
                                tapePosition++;
                            }
                            tapePosition += 8;
                            uint start = (uint)(programROM[tapePosition + 1] * 0x100 + programROM[tapePosition + 0]);
                            uint end = (uint)(programROM[tapePosition + 3] * 0x100 + programROM[tapePosition + 2]);
                            uint entryPoint = (uint)(programROM[tapePosition + 5] * 0x100 + programROM[tapePosition + 4]);
                            memory.WriteArray(start, programROM, tapePosition + 6, end - start + 1);
                            cpu.ProgramCounter(entryPoint);
                            tapePosition += 6 + end - start + 1;
                        }
                        break;
                    case COMMAND_CLOAD: {
                            // CLOAD + enter RUN command
                            memory.WriteByte(0xFBF0, 0x63);      // c
                            memory.WriteByte(0xFBF1, 0x6C);      // l
                            memory.WriteByte(0xFBF2, 0x6F);      // o
                            memory.WriteByte(0xFBF3, 0x61);      // a
                            memory.WriteByte(0xFBF4, 0x64);      // d
                            memory.WriteByte(0xFBF5, 0x0D);      // \r
                            memory.WriteWord(0xF3F8, (ushort)((memory.ReadWord(0xF3F8) + 6)));
                        }
                        break;
                    case COMMAND_RUN: {
                            // RUN
                            memory.WriteByte(0xFBF0, 0x72);      // r
                            memory.WriteByte(0xFBF1, 0x75);      // u
                            memory.WriteByte(0xFBF2, 0x6E);      // n
                            memory.WriteByte(0xFBF3, 0x22);      // "
                            memory.WriteByte(0xFBF4, 0x63);      // c
                            memory.WriteByte(0xFBF5, 0x61);      // a
                            memory.WriteByte(0xFBF6, 0x73);      // s
                            memory.WriteByte(0xFBF7, 0x3A);      // :
                            memory.WriteByte(0xFBF8, 0x22);      // "
                            memory.WriteByte(0xFBF9, 0x0D);      // \r
                            memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 10));
                        }
                        break;
                    }
                    // From here CheckLoading serves the tape's block and byte reads.
                    loadStarted = true;
                    loadEnded = false;
                    break;
                // Needs two visits to 0x10D9. The first types a single carriage return. The second
                // types the exec text as given, or run with the run name in quotes. After that
                // both flags are true and no hook runs again.
                case 2: // Disk
                    if (!commandEntered) {
                        memory.WriteByte(0xFBF0, 0x0D);      // \r
                        memory.WriteWord(0xF3F8, (ushort)((memory.ReadWord(0xF3F8) + 1)));
                        commandEntered = true;
                    } else {
                        if (execCommand != null) {
                            for (uint c = 0; c < execCommand.Length; c++) {
                                memory.WriteByte(0xFBF1 + c, (byte)execCommand[(int)c]);
                            }
                            memory.WriteByte((uint)(0xFBF1 + execCommand.Length), 0x0D);      // \r
                            memory.WriteWord(0xF3F8, (ushort)((memory.ReadWord(0xF3F8) + execCommand.Length + 2)));
                            execCommand = null;
                        } else {
                            // RUN
                            memory.WriteByte(0xFBF0, 0x72);      // r
                            memory.WriteByte(0xFBF1, 0x75);      // u
                            memory.WriteByte(0xFBF2, 0x6E);      // n
                            memory.WriteByte(0xFBF3, 0x22);      // "
                            for (uint c = 0; c < runCommand.Length; c++) {
                            memory.WriteByte(0xFBF4 + c, (byte)runCommand[(int)c]);
                            }
                            memory.WriteByte((uint)(0xFBF4 + runCommand.Length), 0x22);      // "
                            memory.WriteByte((uint)(0xFBF4 + runCommand.Length + 1), 0x0D);      // \r
                            memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + runCommand.Length + 6));
                        }
                        loadStarted = true;
                        loadEnded = true;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Runs after each CPU step once loading has started and until it ends. For tape, it serves
        /// data from the image at 0x00E1 and 0x00E4 and returns through a popped address, with
        /// carry clear on success or set at the end. Otherwise, while page 1 holds slot 0, it
        /// intercepts file commands by address. Disk and type 100 media set loadEnded when loading
        /// starts, so of the shown media only type 101 reaches that branch.
        /// </summary>
        private void CheckLoading() {
            if (mediaType == 1) {
                // Tape
                uint pc = cpu.ProgramCounter();
                switch (pc) {
                case 0x00E1:// CASIN
                    // With fixedTapeLoad, the tape hooks act only while page 0 holds slot 0.
                    if (fixedTapeLoad && memoryBank0 != 0) {
                        return;
                    }
                    // Safe mode moves to the next tape once the position reaches the last byte, or
                    // rewinds to 0 when there is no next tape. Its marker search also stops at the
                    // end of the image with carry set.
                    if (safeTapeLoad) {
                        if (tapePosition >= programROM.Length - 1 && tapesAvailable > 0) {
                            if (activeTape < tapesAvailable - 1) {
                                ActivateTape(activeTape + 1, false);
                            } else {
                                tapePosition = 0;
                            }
                        }
                        if (tapePosition >= programROM.Length) {
                            ((ZilogZ80)cpu).SetFlag_Carry();
                        } else {
                            while (programROM[tapePosition + 0] != 0x1F || programROM[tapePosition + 1] != 0xA6 ||
                                    programROM[tapePosition + 2] != 0xDE || programROM[tapePosition + 3] != 0xBA ||
                                    programROM[tapePosition + 4] != 0xCC || programROM[tapePosition + 5] != 0x13 ||
                                    programROM[tapePosition + 6] != 0x7D || programROM[tapePosition + 7] != 0x74) {
                                if (tapePosition + 7 >= programROM.Length) {
                                    tapePosition += 8;
                                    ((ZilogZ80)cpu).SetFlag_Carry();
                                    return;
                                }
                                tapePosition += 1;
                            }
                            tapePosition += 8;
                            // The position is left just past the marker, where reads at 0x00E4
                            // continue.
                            cpu.ProgramCounter(((ZilogZ80)cpu).POP_Word());
                            ((ZilogZ80)cpu).ClearFlag_Carry();
                        }
                    } else {
                        if (tapePosition >= programROM.Length && tapesAvailable > 0) {
                            if (activeTape < tapesAvailable - 1) {
                                ActivateTape(activeTape + 1, false);
                            } else {
                                tapePosition = 0;
                            }
                        }
                        if (tapePosition >= programROM.Length) {
                            ((ZilogZ80)cpu).SetFlag_Carry();
                        } else {
                            while (programROM[tapePosition + 0] != 0x1F || programROM[tapePosition + 1] != 0xA6 ||
                                    programROM[tapePosition + 2] != 0xDE || programROM[tapePosition + 3] != 0xBA ||
                                    programROM[tapePosition + 4] != 0xCC || programROM[tapePosition + 5] != 0x13 ||
                                    programROM[tapePosition + 6] != 0x7D || programROM[tapePosition + 7] != 0x74) {
                                tapePosition += 1;
                            }
                            tapePosition += 8;
                            cpu.ProgramCounter(((ZilogZ80)cpu).POP_Word());
                            ((ZilogZ80)cpu).ClearFlag_Carry();
                        }
                    }
                    break;
                case 0x00E4:// CASIN
                    if (fixedTapeLoad && memoryBank0 != 0) {
                        return;
                    }
                    // Each pass returns one byte in A and advances the position by one. Past the
                    // end, only carry is set. The return address is popped in both cases.
                    if (tapePosition >= programROM.Length) {
                        ((ZilogZ80)cpu).SetFlag_Carry();
                    } else {
                        ((ZilogZ80)cpu).registerA = programROM[tapePosition++];
                        ((ZilogZ80)cpu).ClearFlag_Carry();
                    }
                    cpu.ProgramCounter(((ZilogZ80)cpu).POP_Word());
                    break;
                // Clearing loadCommand below makes this typing happen only once.
                case 0x10D9:
                    if (loadCommand == COMMAND_CLOAD) {
                        // After load executed order for CLOAD, launch again with "run" pressing enter
                        memory.WriteByte(0xFBF6, 0x72);      // r
                        memory.WriteByte(0xFBF7, 0x75);      // u
                        memory.WriteByte(0xFBF8, 0x6E);      // n
                        memory.WriteByte(0xFBF9, 0x0D);      // \r
                        memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 10));
                        loadCommand = 0;
                    }
                    break;
                default:
                    break;
                }
            } else {
                // File hooks act only while page 1 holds slot 0.
                if (memoryBank1 != 0) {
                    return;
                }
                // Files
                uint pc = cpu.ProgramCounter();
                switch (pc) {
                // Parses a file command for type 101: the quoted name after HL, then options
                // separated by 0x2C bytes. 0x0C introduces a two-byte offset, low byte first, and
                // 0xF2 0x0C a negative one. nextCMD keeps the address after the last option.
                case 0x6EC6: {
                        if (mediaType != 101) {
                            break;
                        }
                        ushort address = ((ZilogZ80)cpu).registerHL;
                        address++;
                        fileName = "";
                        while (memory.ReadByte(address) != 0x22) {
                            fileName += ((char)memory.ReadByte(address)).ToString();
                            address++;
                        }
                        toVDP = false;
                        offset = 0;
                        address++;
                        while (memory.ReadByte(address) == 0x2C) {
                            address++;
                            if (memory.ReadByte(address) == 0x52) { // R
                                address++;
                            } else if (memory.ReadByte(address) == 0x53) { // S
                                toVDP = true;
                                address++;
                            } else if (memory.ReadByte(address) == 0x0C) { // ,
                                offset = (ushort)(memory.ReadByte(address+1) + memory.ReadByte(address+2)*0x100);
                                negativeOffset = false;
                                address += 3;
                            } else if (memory.ReadByte(address) == 0xF2 && memory.ReadByte(address + 1) == 0x0C) { // ,-
                                address++;
                                offset = (ushort)(memory.ReadByte(address + 1) + memory.ReadByte(address + 2)*0x100);
                                negativeOffset = true;
                                address += 3;
                            }
                        }
                        nextCMD = address;
                    }
                    break;
                // Loads the named file through Downloader; a missing file leaves everything
                // unchanged. Start and execution addresses come from bytes 1-2 and 5-6 and are
                // both moved by the offset: start 0x9000 with a negative offset of 0x0100 becomes
                // 0x8F00. Data from offset 7 goes to video memory, or to main memory with the
                // execution address stored at 0xFCBF. Both paths jump to 0x6EF4.
                case 0x7014: {
                        byte[] file = null;
                        file = Downloader.Load("MSX/" + programTitle + "/" + fileName, 0);
                        if (file == null) break;
                        // loadTime is 16 per byte of file, counting passes through 0x6EF7 before
                        // the load finishes.
                        loadTime = file.Length * 16;
                        uint start = (uint)(file[2]*0x100 + file[1]);
                        execAddress = (ushort)(file[6]*0x100 + file[5]);
                        if (offset != 0) {
                            if (negativeOffset) {
                                start -= offset;
                                execAddress -= offset;
                            } else {
                                start += offset;
                                execAddress += offset;
                            }
                        }
                        if (toVDP) {
                            for (int c = 0; c < file.Length-7; c++) {
                                tms9918A.videoMemory[c + start] = file[c + 7];
                            }
                            cpu.ProgramCounter(0x6EF4);
                        } else {
                            memory.WriteArray(start, file, 7, file.Length - 7);
                            memory.WriteWord(0xFCBF, execAddress);
                            cpu.ProgramCounter(0x6EF4);
                        }
                    }
                    break;
                // Each pass through 0x6EF7 uses one unit of loadTime and jumps back to 0x6EF4, so
                // a 1000-byte file adds 16000 extra passes before execution continues.
                case 0x6EF7: {
                        if (loadTime > 0) {
                            loadTime--;
                            cpu.ProgramCounter(0x6EF4);
                        }
                    }
                    break;
                // Both hooks push 0x4601 and then a continuation address: the parsed nextCMD at
                // 0x6CF3, or the current HL at 0x6F06.
                case 0x6CF3: {
                        ((ZilogZ80)cpu).PUSH(0x4601);
                        ((ZilogZ80)cpu).PUSH(nextCMD);
                    }
                    break;
                case 0x6F06: {
                        ((ZilogZ80)cpu).PUSH(0x4601);
                        ((ZilogZ80)cpu).PUSH(((ZilogZ80)cpu).registerHL);
                    }
                    break;
                // Acts only for type 101 when the zero flag is clear. The name ends at a quote or
                // a zero byte. The file is placed at 0x8000, the pointer words are set past it and
                // to 0x8001, and execution resumes at 0x479E with the zero flag set.
                case 0x47A7: { // LOAD
                        if (mediaType == 101) {
                            if (((ZilogZ80)cpu).GetFlag_Zero() == false) {
                                ushort address = ((ZilogZ80)cpu).registerHL;
                                address++;
                                fileName = "";
                                while (memory.ReadByte(address) != 0x22 && memory.ReadByte(address) != 0x00) {
                                    fileName += ((char)memory.ReadByte(address)).ToString();
                                    address++;
                                }
                                byte[] file = Downloader.Load("MSX/" + programTitle + "/" + fileName, 0);
                                if (file == null) break;
                                memory.WriteArray(0x8000, file);
                                memory.WriteWord(0xF6C2, (ushort)(0x8000 + file.Length));
                                memory.WriteWord(0xF6C4, (ushort)(0x8000 + file.Length));
                                memory.WriteWord(0xF6C6, (ushort)(0x8000 + file.Length));
                                memory.WriteWord(0xF6C0, 0x8001);
                                memory.WriteByte(0x8000, 0);
                                ((ZilogZ80)cpu).SetFlag_Zero();
                                cpu.ProgramCounter(0x479E);
                            }
                        }
                    }
                    break;
                // Execution skips straight from 0x6B46 to 0x6B49.
                case 0x6B46: // CLOAD
                    {
                        cpu.ProgramCounter(0x6B49);
                    }
                    break;
                default:
                    break;
                }
            }
        }

        /// <summary>
        /// Switches the tape image to entry tape of the Download files list. Nothing happens if
        /// that tape is already active, which is true of tape 0 at start, or if its file cannot be
        /// loaded. Otherwise the options' enabled states follow the new tape and reading restarts
        /// at position 0. With init and resetOnTapeChange, it also changes the CPU state to 1,
        /// clears the load flags and restores loadCommand so that CheckLoadStart types the command
        /// again.
        /// </summary>
        public void ActivateTape(int tape, bool init) {
            if (activeTape == tape) {
                return;
            }

            string[] cassetteFiles = programElem.GetChild("Download").GetAttributeValue("files").SplitString(",");
            string fileName = programElem.GetChild("Download").GetAttributeValue("files").SplitString(",")[tape];
            byte[] cartridge = Downloader.Load("MSX/" + programTitle + "/" + fileName, 0);
            if (cartridge == null) {
                return;
            }

            if (tape1 != null) {
                tape1.Enabled = (tape == 0);
            }
            if (tape2 != null) {
                tape2.Enabled = (tape == 1);
            }
            if (tape3 != null) {
                tape3.Enabled = (tape == 2);
            }
            if (tape4 != null) {
                tape4.Enabled = (tape == 3);
            }

            programROM = cartridge;
            activeTape = tape;
            tapePosition = 0;
            if (init && resetOnTapeChange) {
                cpu.ChangeState(1);
                loadStarted = false;
                loadEnded = false;
                switch (programElem.GetChild("Media").GetAttributeValue("cmd")) {
                case "bload":
                    loadCommand = COMMAND_BLOAD;
                    break;
                case "cload":
                    loadCommand = COMMAND_CLOAD;
                    break;
                case "run":
                    loadCommand = COMMAND_RUN;
                    break;
                }
            }
        }

        /// <summary>
        /// Per-frame work all happens in Run, so this does nothing.
        /// </summary>
        public override void Update() {
        }

        /// <summary>
        /// Runs one frame of CPU steps until the cycle budget is used up, 71478 for PAL. Each
        /// step's cycles go to the video chip (times three), the sound chips and the floppy
        /// controller. Cycles spent past the budget are not carried into the next frame. For
        /// non-cartridge media, the loading hooks are checked after every step.
        /// </summary>
        public override bool Run() {
            if (base.Run() == false) {
                return false;
            }
            int cycles = pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;
            while (cycles > 0) {
                if (cpu.Run() == false) {
                    return false;
                }
                cycles -= cpu.cyclesSpent;
                tms9918A.Run(cpu.cyclesSpent*GFX_CYCLES_PER_CPU_CYCLE);
                ay_3_8910.Run(cpu.cyclesSpent);
                if (scc != null) {
                    scc.Run(cpu.cyclesSpent);
                }
                if (floppyDiskController != null) {
                    floppyDiskController.Run(cpu.cyclesSpent);
                }

                if (mediaType != 0) {
                    if (!loadStarted) {
                        CheckLoadStart();
                    } else if (!loadEnded) {
                        CheckLoading();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same frame loop as Run, but after each step asks the debugger whether to stop
        /// when the CPU state is 32 with a pending state other than 16, or when 32 is pending from
        /// another state. A break ends the frame early and still returns true.
        /// </summary>
        public override bool Debug(Debugger debugger) {
            if (base.Debug(debugger) == false) {
                return false;
            }

            int cycles = pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;
            while (cycles > 0) {
                if (cpu.Run() == false) {
                    return false;
                }
                cycles -= cpu.cyclesSpent;
                tms9918A.Run(cpu.cyclesSpent*GFX_CYCLES_PER_CPU_CYCLE);
                ay_3_8910.Run(cpu.cyclesSpent);
                if (scc != null) {
                    scc.Run(cpu.cyclesSpent);
                }
                if (floppyDiskController != null) {
                    floppyDiskController.Run(cpu.cyclesSpent);
                }

                if (mediaType != 0) {
                    if (!loadStarted) {
                        CheckLoadStart();
                    } else if (!loadEnded) {
                        CheckLoading();
                    }
                }

                if ((cpu.state == 32 && cpu.pendingState != 16)) {
                    if (debugger.CheckBreak()) {
                        break;
                    }
                } else if (cpu.state != 32 && cpu.pendingState == 32) {
                    if (debugger.CheckBreak()) {
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds nothing beyond the base shutdown.
        /// </summary>
        public override bool Terminate() {
            if (base.Terminate() == false) {
                return false;
            }

            return true;
        }
    }
}
