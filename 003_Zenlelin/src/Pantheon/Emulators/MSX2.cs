/*
 * Emulates an MSX2 computer. It ties a Z80 CPU to a V9938 video chip, the sound chips (an
 * AY-3-8910, an optional SCC and an optional YM2413), an 8255 PPI, a clock chip and an optional
 * floppy controller, all behind a slot and RAM-bank mapper that builds a 64KB CPU view from ROM
 * images, 128KB of backing RAM and cartridge banks. Initialize reads hardware settings from the
 * program's XML element, loads BIOS images from embedded resources and prepares the cartridge,
 * cassette or disk image. Run steps the CPU for one frame's worth of cycles and passes each step's
 * cycle count to the other chips and to loading hooks that watch the program counter. CPU memory
 * and port accesses come back through Memory_Reading, Memory_Writing, Port_Read and Port_Write,
 * which drive bank switching, device registers and ConfigureMemorySlots. Snapshots write and read
 * every part in one fixed order, so GetSnapshot and SetSnapshot must change together.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using System.IO;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The CPU-visible memory holds only what is mapped right now. A RAM page is copied in from
    /// memory2 when it is mapped and copied back when it is unmapped, so memory2 is out of date for
    /// any RAM bank that a page currently shows. Cartridge windows are likewise copies of ROM
    /// slices that are replaced when a bank register changes.
    /// </summary>
    public class MSX2 : Device
    {
        /// <summary>
        /// DEVICE_ID and RELEASE open every snapshot. CheckSnapshot compares against the literals
        /// 10 and 1, not these constants, so a change to either value must be made in both places.
        /// </summary>
        private const byte DEVICE_ID = 10;
        private const byte RELEASE = 1;
        
		/// <summary>
		/// Cycles per frame are the clock divided by the frame rate: 3584160 / 60 = 59736 and
		/// 3573900 / 50 = 71478. Run and Debug spend this budget on each call, and GetCurrentTimeMS
		/// divides the running cycle count by the clock.
		/// </summary>
		private const int CPU_CLOCK_NTSC = 3584160;
        private const int CPU_CYCLES_PER_FRAME_NTSC = 59736;
        private const int CPU_CLOCK_PAL = 3573900;
        private const int CPU_CYCLES_PER_FRAME_PAL = 71478;
        /// <summary>
        /// The VDP gets three of its cycles for every CPU cycle; Run and Debug multiply each CPU
        /// step's count by this value before passing it on.
        /// </summary>
        private const int GFX_CYCLES_PER_CPU_CYCLE = 3;
        
        /// <summary>
        /// The 64KB address space is four 16KB pages; page n starts at n * 0x4000.
        /// ConfigureMemorySlots maps each page on its own, and many checks below compare an address
        /// against these starts.
        /// </summary>
        private const uint MEMORY_BANK_0 = 0x0000;
        private const uint MEMORY_BANK_1 = 0x4000;
        private const uint MEMORY_BANK_2 = 0x8000;
        private const uint MEMORY_BANK_3 = 0xC000;
        private const uint MEMORY_BANK_SIZE = 0x4000;

        /// <summary>
        /// MEMORY_AMOUNT sizes the CPU view built in Initialize, 0x10000 bytes covering addresses
        /// 0x0000 to 0xFFFF.
        /// </summary>
        private const uint MEMORY_START = 0x00000;
        private const uint MEMORY_AMOUNT = 0x10000;

        /// <summary>
        /// The backing RAM is RAM_BANKS banks of MEMORY_BANK_SIZE bytes, 8 * 0x4000 = 0x20000. A
        /// bank number of 8 or more maps nothing, and that page reads as 0xFF.
        /// </summary>
        private const uint RAM_AMOUNT = 0x20000;
        private const uint RAM_BANKS = 8;

        /// <summary>
        /// Mapper kinds stored in cart_Banking. The 8KB, 16KB, 32KB and 48KB kinds are picked by
        /// ROM length in Initialize, the rest by the text of the Memory_Banking element, and 0
        /// means no mapper. The values are not in size order, so 48KB is 10.
        /// </summary>
        const uint CART_BANKING_1x8K = 1;
        const uint CART_BANKING_1x16K = 2;
        const uint CART_BANKING_1x32K = 3;
        const uint CART_BANKING_1x48K = 10;
        const uint CART_BANKING_ASCII_8K = 4;
        const uint CART_BANKING_ASCII_8K_SRAM = 5;
        const uint CART_BANKING_ASCII_16K = 6;
        const uint CART_BANKING_ASCII_16K_SRAM = 9;
        const uint CART_BANKING_KONAMI4 = 7;
        const uint CART_BANKING_KONAMI5 = 8;
        const uint CART_BANKING_SPECIAL = 255;
        
        /// <summary>
        /// I/O port numbers. Port_Read and Port_Write mask the port to its low byte before matching
        /// these, and Disassemble uses them to name operands of IN and OUT.
        /// </summary>
        private const byte MSX_MUSIC_REGISTER = 0x7C;
        private const byte MSX_MUSIC_DATA = 0x7D;

        /// <summary>
        /// The four video ports reach the VDP as its ports 0 to 3 by their distance from 0x98; only
        /// the first two are readable in Port_Read.
        /// </summary>
        private const byte PORT_VIDEO_0 = 0x98;
        private const byte PORT_VIDEO_1 = 0x99;
        private const byte PORT_VIDEO_2 = 0x9A;
        private const byte PORT_VIDEO_3 = 0x9B;

        /// <summary>
        /// AY-3-8910 register select, data write and data read ports; the select must be written
        /// before a write or read reaches the chosen register.
        /// </summary>
        private const byte AY_3_8910_ADDRESS = 0xA0;
        private const byte AY_3_8910_WRITE = 0xA1;
        private const byte AY_3_8910_READ = 0xA2;

        /// <summary>
        /// PPI ports, passed on as their distance from 0xA8. Reads accept ports A to C, while
        /// writes accept A, C and the control register.
        /// </summary>
        private const byte PPI_8255_PORT_A = 0xA8;
        private const byte PPI_8255_PORT_B = 0xA9;
        private const byte PPI_8255_PORT_C = 0xAA;
        private const byte PPI_8255_CONTROL_REG = 0xAB;

        /// <summary>
        /// Clock chip index and data ports. The index is written first with Select, and later data
        /// reads and writes use that index.
        /// </summary>
        private const byte RTC_INDEX_REG = 0xB4;
        private const byte RTC_DATA_REG = 0xB5;

        /// <summary>
        /// Light pen ports are matched so they are silently ignored rather than logged as unknown
        /// ports.
        /// </summary>
        private const byte LIGHT_PEN_STATUS = 0xBA;
        private const byte LIGHT_PEN_CONTROL = 0xBB;

        /// <summary>
        /// Reads on 0xD9 return kanji pattern bytes. Writes on 0xD8 and 0xD9 set the low and high
        /// halves of the character index, which is why KANJI_ROM_CLASS_1 and KANJI_ROM_CLASS_1_HI
        /// share a value.
        /// </summary>
        private const byte KANJI_ROM_CLASS_1_LO = 0xD8;
        private const byte KANJI_ROM_CLASS_1_HI = 0xD9;
        private const byte KANJI_ROM_CLASS_1 = 0xD9;

        /// <summary>
        /// Ports that choose which of the eight 16KB RAM banks appears in each page while that page
        /// is on slot index 5.
        /// </summary>
        private const byte RAM_BANK_0 = 0xFC;
        private const byte RAM_BANK_1 = 0xFD;
        private const byte RAM_BANK_2 = 0xFE;
        private const byte RAM_BANK_3 = 0xFF;

        /// <summary>
        /// Memory address of the secondary slot register. Reads return the complement of
        /// secondarySlotRegister and writes remap pages, both only while page 3's primary slot
        /// allows it (see Memory_Reading).
        /// </summary>
        private const uint SECONDARY_SLOT_REG = 0xFFFF;

        /// <summary>
        /// Values of loadCommand, chosen by the Media element's cmd attribute for cassette images
        /// and used at the 0x10D9 hooks.
        /// </summary>
        private const uint COMMAND_BLOAD = 1;
        private const uint COMMAND_CLOAD = 2;
        private const uint COMMAND_RUN = 3;
        
        /*
         * System devices
         */
        public byte primarySlotRegister = 0xFF;
        /// <summary>
        /// Each bit pair of the primary register (bits 0-1 for page 0 up to bits 6-7 for page 3)
        /// selects a slot. A primary value of 3 adds the same pair from this register, which gives
        /// a flat index from 0 to 6 that is used throughout. Example: a primary value of 0xF0 with
        /// a secondary value of 0x20 gives page 2 the index 3 + 2 = 5, which is RAM.
        /// </summary>
        public byte secondarySlotRegister;
        /// <summary>
        /// RAM bank numbers for each page. They only matter while that page's slot index is 5, and
        /// ConfigureMemorySlots stores them only after the pages have been rebuilt.
        /// </summary>
        public byte ramBankInMemoryBank0;
        public byte ramBankInMemoryBank1;
        public byte ramBankInMemoryBank2;
        public byte ramBankInMemoryBank3;
		
		/*
         * Cartridge devices
         */
        uint cart_Banking;
        int cartBank = 1;
        /// <summary>
        /// Bank numbers for the four 8KB windows at 0x4000, 0x6000, 0x8000 and 0xA000 in the 8KB
        /// mappers. The 16KB mappers use activeBank1 and activeBank2 for pages 1 and 2. The value
        /// -1 marks a window that shows SRAM (or the SCC area) instead of a ROM bank.
        /// </summary>
        int activeBank1;
        int activeBank2;
        int activeBank3;
        int activeBank4;
        /// <summary>
        /// True while the ASCII16+SRAM mapper shows SRAM in a page. It stops the eight-fold SRAM
        /// mirror from being copied again on every repeated register write.
        /// </summary>
        bool activeSRAM;
        /// <summary>
        /// A bank register value counts as an SRAM select when every bit of this mask is set in it.
        /// With a mask of 0x10, writing 0x13 selects SRAM and 0x03 selects ROM bank 3.
        /// </summary>
        byte sramMask = 0xFF;
        /// <summary>
        /// Read from the Hardware bankFix attribute. Only the value 0x20 changes behaviour: the
        /// secondary slot register then needs page 3 on primary slot 3, and page 3 slot 2 presets
        /// 0xFFFF to 0x0F.
        /// </summary>
        int bankFix = 0;
        /// <summary>
        /// Hardware options read in Initialize. Each one is true when its attribute is present,
        /// whatever the attribute's value.
        /// </summary>
        bool ramBankingFix = false;
        bool ramPortFix = false;
        bool portReadFix = false;
        /// <summary>
        /// Copied from the V9938 after it is created. It picks the PAL or NTSC clock, the frame
        /// time and the per-frame cycle budget.
        /// </summary>
        bool pal;
        
        /// <summary>
        /// Chip instances created in Initialize. scc and ym2413 stay null unless the media or the
        /// Sound element asks for them, and every use of them below checks for null first.
        /// </summary>
        V9938 v9938;
        AY_3_8910 ay_3_8910;
        SCC scc;

        PPI_8255 i8255;
        /// <summary>
        /// Index of the sound channel added in Initialize right after the PPI is created; it stays
        /// -1 until Initialize runs.
        /// </summary>
        public int internalSpeaker = -1;
        
        YM2413 ym2413;
        
        RP_5C01 rtc;

        /// <summary>
        /// memory2 is the 128KB backing RAM. sram exists only for the SRAM mappers and holds 8KB
        /// (ASCII8) or 2KB (ASCII16) of cartridge memory, which is copied in and out of the CPU
        /// view like a RAM bank.
        /// </summary>
        Memory memory2;
        Memory sram;

        /* 
         * tape control
         */
        bool ctrlOnBoot;
        /// <summary>
        /// Together these flags gate the loading hooks in Run: CheckLoadStart runs until
        /// loadStarted is set, then CheckLoading runs until loadEnded is set. ctrlOnBoot holds the
        /// control key during the first 7000 ms (see IsKeyDown).
        /// </summary>
        bool loadStarted;
        bool loadEnded;
        /// <summary>
        /// Count of delay passes taken at the 0x6EF7 hook after a file load. It is set to 16 per
        /// loaded byte and saved in snapshots for non-cartridge media.
        /// </summary>
        int loadTime;
        uint loadCommand;
        string runCommand;
        string execCommand;
        /// <summary>
        /// Byte offset into the cassette image. The tape hooks move it past markers and data as
        /// they read.
        /// </summary>
        uint tapePosition;
        /// <summary>
        /// Kanji character index (12 bits, built from two port writes) and the byte within its
        /// 32-byte pattern. The byte counter goes back to 0 whenever either half of the index is
        /// written.
        /// </summary>
        int kanjiCharAddress;
        int kanjiCharByte;

        /// <summary>
        /// ROM images loaded by Initialize. dfsROM and msxMusicROM stay null unless disk media or
        /// the msxMusic sound attribute need them, and several mapping cases test them for null to
        /// choose between the ROM and a 0xFF fill.
        /// </summary>
        byte[] extROM;
        byte[] dfsROM;
        byte[] kanjiROM;
        byte[] msxMusicROM;

        /// <summary>
        /// 1-based number of the disk image that is currently loaded, or 0 when there is none. The
        /// constructor sets it to 1 when disk labels exist.
        /// </summary>
        public int activeDisk;
        public Diskette diskette;
        WD1793 floppyDiskController;

        /// <summary>
        /// Holds -1 when no disk is writeable, a disk number for a single writeable disk, or
        /// int.MaxValue for all disks. It also decides whether the overwritten-sector list is saved
        /// in snapshots.
        /// </summary>
        public int writeableDisk = -1;
        /// <summary>
        /// When this is set, disk changes made through the options ask for a reset. If
        /// resetOnDiskChangeFrom is not 0, only the change from that disk to resetOnDiskChangeTo
        /// does.
        /// </summary>
        bool resetOnDiskChange;
        int resetOnDiskChangeFrom;
		int resetOnDiskChangeTo;

        /*
         * Options
         */
        public Option disk1;
        /// <summary>
        /// Disk options, filled in order from disk1 by the constructor. A null field means that
        /// disk number has no option.
        /// </summary>
        public Option disk2;
        public Option disk3;
        public Option disk4;
        public Option disk5;
        public Option disk6;
        public Option disk7;
        public Option disk8;
        /// <summary>
        /// Set only while OptionPressed(Option) runs, so the int overload acts only when it is
        /// reached from there.
        /// </summary>
        bool optionClicked;

        /// <summary>
        /// Slot register values seen at the last IsProgramCodeDirty call.
        /// </summary>
        byte prevPrimarySlotRegister;
        byte prevSecondarySlotRegister;
        /// <summary>
        /// A second emulator built from the same XML element and loaded with a snapshot.
        /// GetDataBlock compares against it to flag values that changed.
        /// </summary>
        MSX2 checkState;

        /// <summary>
        /// Filled from the load command at the 0x6EC6 hook and used at 0x7014: the file name, the
        /// start address read from the file's header, whether the data goes to video memory, and an
        /// offset that is added or, when negativeOffset is set, subtracted.
        /// </summary>
        string fileName;
        ushort execAddress;
        /// <summary>
        /// Address just past the parsed load command. It is pushed at the 0x6CF3 hook so execution
        /// resumes there.
        /// </summary>
        ushort nextCMD;
        bool toVDP;
        ushort offset;
        bool negativeOffset;

        /// <summary>
        /// Latest content of each sector written on a writeable disk, keyed by disk, side, track
        /// and sector. UpdateDisk copies these back over a freshly loaded image, and snapshots
        /// carry them.
        /// </summary>
        List<Diskette.OverwrittenSector> overwritten = new List<Diskette.OverwrittenSector>();

        /// <summary>
        /// Set by ActivateDisk and consumed at the end of Run, so the reset happens between frames
        /// and not in the middle of a CPU step.
        /// </summary>
        bool pendReset;

        /// <summary>
        /// Host keys handed to the Keyboard. KeyPressed and KeyReleased index into this order, and
        /// IsKeyDown maps the MSX keyboard matrix onto these keys.
        /// </summary>
        public Keys[] KeyList = new Keys[]{
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9,
            Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J, Keys.K, Keys.L, Keys.M, Keys.N, Keys.O,
            Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T, Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z, Keys.Escape, Keys.Tab, Keys.CapsLock,
            Keys.LeftControl, Keys.LeftShift, Keys.RightShift, Keys.LeftAlt, Keys.OemMinus,  Keys.OemPlus, Keys.Back,
            Keys.OemOpenBrackets,
            Keys.OemCloseBrackets,
            Keys.OemBackslash,
            Keys.OemSemicolon,
            Keys.OemQuotes,
            Keys.OemPipe,
            Keys.Enter,
            Keys.OemComma,
            Keys.OemPeriod,
            Keys.OemQuestion,
            Keys.OemTilde,
            Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Space, Keys.Delete, Keys.Insert, Keys.Home, Keys.PageUp, Keys.PageDown, Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5};

        /*
         *
         * Constructors and destructors
         *
         */
        public MSX2(XmlElement programElem) : base(programElem)
        {
            // Builds one disk option for each comma-separated label in Download's fileLabels, up
            // to eight. The first option starts enabled, and any labels past the eighth are
            // ignored.
            if (DOM.HasChild(programElem, "Download"))
            {
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Download"), "fileLabels"))
                {
                    // Disk 1 counts as already active. ActivateDisk returns at once for the active
                    // disk, so choosing option 1 before any other disk does nothing.
                    activeDisk = 1;
                    var fileLabels = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "fileLabels"), ",");
                    if (fileLabels.Count() >= 1) disk1 = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, fileLabels[0], "");
                    if (fileLabels.Count() >= 2) disk2 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[1], "");
                    if (fileLabels.Count() >= 3) disk3 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[2], "");
                    if (fileLabels.Count() >= 4) disk4 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[3], "");
                    if (fileLabels.Count() >= 5) disk5 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[4], "");
                    if (fileLabels.Count() >= 6) disk6 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[5], "");
                    if (fileLabels.Count() >= 7) disk7 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[6], "");
                    if (fileLabels.Count() >= 8) disk8 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[7], "");
                }
            }
        }
        
        /*
         *
         * Internal functions
         *
         */
        public override bool Initialize(byte[] programROM)
        {
            // Base initialization runs first, and a false result from it stops here with nothing
            // else set up.
            if (!base.Initialize(programROM)) return false;

            /*
             * Hardware
             */
            bool randomFix = false;
            // CPU quirk flags are collected here and applied once the CPU object exists further
            // down.
            bool interruptPageFix = false;
            bool haltFix = false;
			bool delayedInterrupts = false;
            bool sbc16OverflowFix = false;
            bool carryFlagFix = false;
            string locale = "";
            bool plus = false;
			bool kanji = false;
            
            // Every Hardware option is a flag set by the attribute's presence alone, with two
            // exceptions: locale becomes part of the BIOS resource name, and bankFix is read as a
            // number.
            if (DOM.HasChild(programElem, "Hardware"))
            {
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "plus")) plus = true;
                // The locale text gets a leading underscore, so locale jp becomes the suffix _jp
                // on both BIOS resource names.
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "locale")) locale = "_" + DOM.GetAttributeValue(DOM.GetChild(programElem, "Hardware"), "locale");
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "kanji")) kanji = true;

                randomFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "randomFix");
                interruptPageFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "interruptPageFix");
                haltFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "haltFix");
                delayedInterrupts = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "delayedInterrupts");
                ramBankingFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ramBankingFix");
                ramPortFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ramPortFix");
                portReadFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "portReadFix");
                sbc16OverflowFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "sbc16OverflowFix");
                carryFlagFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "carryFlagFix");
                ctrlOnBoot = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ctrlOnBoot");
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "bankFix"))
                    bankFix = DOM.GetAttributeInt(DOM.GetChild(programElem, "Hardware"), "bankFix");
            }

            // Both the 64KB CPU view and the 128KB backing RAM start filled with 0xFF, the value
            // that unmapped areas read as.
            memory = new Memory(this, MEMORY_AMOUNT, true);
            memory2 = new Memory(this, RAM_AMOUNT, true);
            memory.SetAt(0xFF);
            memory2.SetAt(0xFF);
            
            if (DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "bdosHandler"))
            {
                // With bdosHandler set, byte 0xC9 (the Z80 RET opcode) is placed at offset 0x337D
                // of the backing RAM. That offset is below 0x4000, so it lies in RAM bank 0.
                memory2.cell[0x337D] = 0xC9;
            }

            /*
             * BIOS
             */
            try
            {
                // Resource names are built from the flags: plus adds P and locale adds its suffix.
                // Plus with locale jp therefore loads Pantheon.Emulators.BIOS.MSX2P_jp.rom. A
                // missing resource yields a null stream, reading its Length then throws, and the
                // catch below turns any such failure into a false result.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSX2" + (plus ? "P" : "") + locale + ".rom");
                biosROM = new byte[stream.Length];
                stream.Read(biosROM, 0, (int)stream.Length);
                
                // The extension ROM uses the same naming with EXT inserted after the optional P,
                // and it is mapped into page 0 under slot index 4.
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSX2" + (plus ? "P" : "") + "EXT" + locale + ".rom");
                extROM = new byte[stream.Length];
                stream.Read(extROM, 0, (int)stream.Length);
                
				// The kanji font is loaded only with the kanji attribute. The kanji port cases and
				// the snapshot fields test kanjiROM for null.
				if (kanji)
				{
					stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSXKANJI_CHRSET.rom");
                    kanjiROM = new byte[stream.Length];
                    stream.Read(kanjiROM, 0, (int)stream.Length);
				}

                if (mediaType == 2)
                {
                    // The disk ROM and the MSX-MUSIC ROM are read into fixed 16KB arrays, because
                    // ConfigureMemorySlots copies a whole page from them.
                    dfsROM = new byte[16384];
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSX_DFS.rom");
                    stream.Read(dfsROM, 0, (int)stream.Length);
                }

                if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "msxMusic"))
                {
                    msxMusicROM = new byte[16384];
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.MSX2PMUS" + ".rom");
                    stream.Read(msxMusicROM, 0, (int)stream.Length);
                }
            }
            catch (Exception)
            {
                return false;
            }
            // The slot register field starts at 0xFF, so every page's old index is 3 + 3 = 6. All
            // four pages therefore differ from slot 0 and are mapped here: BIOS in page 0, BASIC
            // in page 1, and 0xFF in pages 2 and 3. No page selects slot 1, so it does not matter
            // that the cartridge is not set up yet.
            ConfigureMemorySlots(0, 0, 0, 0, 0, 0);

            /*
             * CARTRIDGE
             */
            bool enableKonamiSCC = false;
            // With a null ROM, as for the comparison instance in GetDataBlock, no cartridge,
            // cassette or disk setup takes place.
            if (programROM != null)
            {
                if (DOM.HasChild(programElem, "Fix"))
                {
                    // Each Fix child holds hex digit pairs written from its address onward: into
                    // the ROM image while the address lies inside it, and into the CPU view beyond
                    // it. Example: address 0x10 with text C900 sets ROM bytes 0x10 and 0x11 to
                    // 0xC9 and 0x00. The loop ends at the first missing Fix child.
                    for (int i = 0;; i++)
                    {
                        XmlElement xmlData = DOM.GetChild(programElem, "Fix", i);
                        if (xmlData == null) break;
                        if (DOM.HasAttribute(xmlData, "address"))
                        {
                            uint address = (uint)(Int32)DOM.GetAttributeInt(xmlData, "address");
                            string content = DOM.GetValue(xmlData);
                            for (int j = 0; j < content.Length;  j += 2)
                            {
                                // Each pair of characters is parsed as a base-16 number and then
                                // stored as one byte.
                                int nr = Convert.ToInt32("0x" + content.Substring(j, 2), 16);
                                if (address >= this.programROM.Length)
                                    memory.WriteByte(address, (byte)nr);
                                else
                                    this.programROM[(int)address] = (byte)nr;
                                address++;
                            }
                        }
                    }
                }
                switch (mediaType)
                {
                    case 0:
                        // A size attribute resizes the ROM image before the mapper kind is chosen,
                        // cutting it or padding it with zeros. The length-based default below
                        // therefore sees the new size, and Memory_Writing's bank masks use it as
                        // well.
                        if ((DOM.GetChild(programElem, "Memory_Banking") != null) && DOM.HasAttribute(DOM.GetChild(programElem, "Memory_Banking"), "size")){
                            int size = cartBank = (int)DOM.GetAttributeInt(DOM.GetChild(programElem, "Memory_Banking"), "size");
                            byte[] temp = new byte[size];
                            Array.Copy(programROM, 0, temp, 0, temp.Length < programROM.Length? temp.Length : programROM.Length);
                            programROM = temp;
                            this.programROM = programROM;
                        }

                        // The Memory_Banking text picks the mapper kind. The SRAM kinds create
                        // their SRAM filled with 0xFF and read the mask attribute. Without a known
                        // text, plain ROMs of 8, 16, 32 or 48KB are told apart by length, and any
                        // other length leaves cart_Banking at 0.
                        switch (DOM.GetChildValue(programElem, "Memory_Banking"))
                        {
                            case "ASCII8":
                                cart_Banking = 4;
                                break;
                            case "ASCII8+SRAM":
                                cart_Banking = 5;
                                sram = new Memory(this, 0x2000, true);
                                sram.SetAt(0xFF);
                                sramMask = (byte)DOM.GetAttributeInt(DOM.GetChild(programElem, "Memory_Banking"), "mask");
                                break;
                            case "ASCII16":
                                cart_Banking = 6;
                                break;
                            case "ASCII16+SRAM":
                                cart_Banking = 9;
                                sram = new Memory(this, 0x0800, true);
                                sram.SetAt(0xFF);
                                sramMask = (byte)DOM.GetAttributeInt(DOM.GetChild(programElem, "Memory_Banking"), "mask");
                                break;
                            // Konami4 starts activeBank2 at 1, so the windows show banks 0, 1, 0
                            // and 0 until the program writes its bank registers.
                            case "Konami4":
                                cart_Banking = 7;
                                activeBank2 = 1;
                                break;
                            // Konami5 starts with banks 0 to 3 in order and always gets an SCC.
                            case "Konami5":
                                cart_Banking = 8;
                                enableKonamiSCC = true;
                                activeBank2 = 1;
                                activeBank3 = 2;
                                activeBank4 = 3;
                                break;
                            // The special kind does something only for one program title, checked
                            // again in ActivateCartridge and Memory_Writing.
                            case "Special":
								cart_Banking = 0xFF;
								
								if (programTitle.Equals("Super Lode Runner"))
                                {
									activeBank1 = 0;
                                }
								break;
                            default:
                                if (programROM.Length == 0x2000) cart_Banking = 1;
                                else if (programROM.Length == 0x4000) cart_Banking = 2;
                                else if (programROM.Length == 0x8000) cart_Banking = 3;
                                else if (programROM.Length == 0xC000) cart_Banking = 10;
                                break;
                        }

                        // A bank attribute replaces the cartBank value that the size attribute
                        // set.
                        if ((DOM.GetChild(programElem, "Memory_Banking") != null) && DOM.HasAttribute(DOM.GetChild(programElem, "Memory_Banking"), "bank")){
                            cartBank = (int)DOM.GetAttributeInt(DOM.GetChild(programElem, "Memory_Banking"), "bank");
                        }
                        break;

                    case 1:
                        // A cassette image must start with the same eight-byte marker that the
                        // tape hooks search for between blocks. Any other image fails
                        // initialization and prints a message.
                        if (programROM[0] != 0x1F ||
                            programROM[1] != 0xA6 ||
                            programROM[2] != 0xDE ||
                            programROM[3] != 0xBA ||
                            programROM[4] != 0xCC ||
                            programROM[5] != 0x13 ||
                            programROM[6] != 0x7D ||
                            programROM[7] != 0x74)
                        {
                            Console.WriteLine("Invalid cassete file!");
                            return false;
                        }

                        // The cmd attribute picks what happens at the 0x10D9 hook. An unknown or
                        // missing value leaves loadCommand at 0, and CheckLoadStart then only sets
                        // the load flags.
                        switch (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "cmd"))
                        {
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
                        break;

                    case 2:
                        // The disk image is split into sectors here, and an image of unsupported
                        // size fails initialization.
                        diskette = new Diskette();
                        if (!diskette.Create(programROM)) return false;

                        // run makes CheckLoadStart type run"name" after boot, and exec types the
                        // given text. With neither, both load flags are set at once, so the boot
                        // hooks never run and no command is typed.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "run"))
                        {
                            runCommand = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "run");
                        }
                        else if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "exec"))
                        {
                            execCommand = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "exec");
						}
						else
						{
							loadStarted = true;
							loadEnded = true;
						}

                        // A writeable value of "all" stores int.MaxValue; any other value is
                        // parsed as one disk number.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "writeable"))
                        {
                            if (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "writeable") == "all")
                            {
                                writeableDisk = int.MaxValue;
                            }
                            else
                            {
                                writeableDisk = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "writeable");
                            }
                        }

                        // A reset value of the form "from,to" limits the reset to that one disk
                        // change: "1,2" resets only when going from disk 1 to disk 2. An empty
                        // value resets on every change made through the options.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "reset"))
                        {
                            resetOnDiskChange = true;

                            if (DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "reset") != "")
                            {
                                string resetOnDiskChangeValue = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "reset");
						        resetOnDiskChangeFrom = int.Parse(resetOnDiskChangeValue.Split(',')[0]);
						        resetOnDiskChangeTo = int.Parse(resetOnDiskChangeValue.Split(',')[1]);
                            }
                        }
                        break;
                }
            }
            else if (mediaType == 0 && DOM.GetChildValue(programElem, "Memory_Banking") != null && DOM.GetChildValue(programElem, "Memory_Banking").Equals("Konami5"))
            {
                // Without a ROM, a Konami5 mapper still gets its SCC. An instance built with a
                // null ROM, as GetDataBlock does, then has the same parts as one with the ROM and
                // reads the same snapshot layout.
                enableKonamiSCC = true;
            }
			
			// The scc sound attribute adds an SCC without a Konami5 mapper. Memory_Writing then
			// handles its registers under cart_Banking 0.
			if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "scc"))
            {
				enableKonamiSCC = true;
			}
			
			cpu = new ZilogZ80(this, 1);
            if (randomFix) ((ZilogZ80)cpu).randomFix = true;
            if (interruptPageFix) ((ZilogZ80)cpu).registerI = 0;
            if (haltFix) ((ZilogZ80)cpu).haltFix = true;
			if (delayedInterrupts) ((ZilogZ80)cpu).delayedInterrupts = true;
            if (sbc16OverflowFix) ((ZilogZ80)cpu).sbc16OverflowFix = true;
            if (carryFlagFix) ((ZilogZ80)cpu).carryFlagFix = true;

            // The VDP is created before the sound chips because it decides PAL or NTSC. That
            // choice sets the frame time and the clock passed to the AY-3-8910 and YM2413.
            v9938 = new V9938(this);
            pal = v9938.pal;
            // Frame time is 1000 / 50 = 20 ms for PAL and 1000 / 60, about 16.67 ms, for NTSC.
            if (pal)
            {
                FRAME_TIME_MS = 1000.0 / 50;
            }
            else
            {
                FRAME_TIME_MS = 1000.0 / 60;
            }

            ay_3_8910 = new AY_3_8910(this, pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, 0, 1, 14);
            
            // The SCC shares the sound object; ym2413 below also receives it and adds two
            // channels.
            if (enableKonamiSCC)
            {
                scc = new SCC(this, sound);
            }

            // The PPI's channel is added right after the PPI is created, so the last index at this
            // point belongs to it. MSX-MUSIC adds its two channels after this one.
            i8255 = new PPI_8255(this);
            sound.AddChannels(1);
            internalSpeaker = sound.channel.Count - 1;

            // MSX-MUSIC exists only when its ROM was loaded, which ties the YM2413 to the Sound
            // element's msxMusic attribute.
            if (msxMusicROM != null)
            {
                ym2413 = new YM2413(this, pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC, sound);
                sound.AddChannels(2);
            }

            rtc = new RP_5C01(this);
            
            // Both the controller and the keyboard are configured from the Controller element, and
            // the keyboard also receives KeyList.
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            // Only disk media get a floppy controller. The memory hooks forward the 0x7FF8 and
            // 0xBFF8 register areas to it.
            if (mediaType == 2)
            {
                floppyDiskController = new WD1793(this);
            }

            /*
             * Intialize RTC to Ok value.
             */
            rtc.blockRegister[2, 0x4] = 40;
            // Clock chip block 2 registers 4 to 8 are given fixed start values, and rtcFix then
            // sets the chip's actualTime flag.
            rtc.blockRegister[2, 0x5] = 80;
            rtc.blockRegister[2, 0x6] = 15;
            rtc.blockRegister[2, 0x7] = 4;
            rtc.blockRegister[2, 0x8] = 4;
            
            rtc.actualTime = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "rtcFix");

            return true;
        }

        /*
         *
         * External (to system) functions (ordered alphabetically)
         *
         */
        public override double GetCurrentTimeMS()
        {
            // Emulated time is derived from the CPU cycle count as cycles / (clock / 1000). At
            // NTSC, 3,584,160 cycles give 1000 ms. Before the CPU exists the result is 0.
            if (cpu == null)
            {
                return 0;
            }
            return cpu.totalCyclesSpent / ((pal ? CPU_CLOCK_PAL : CPU_CLOCK_NTSC) / 1000.0);
        }

        /// <summary>
        /// Reports the total CPU cycle count as text, or an empty string before Initialize.
        /// </summary>
        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
            return cpu.totalCyclesSpent.ToString();

        }

        public override List<Control> GetControls(int index)
        {
            return base.GetControls(index);
        }

        /// <summary>
        /// Key status codes are stored by the key's index in KeyList: 1 on press and 3 on release.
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
        /// Options are listed in disk order with null fields skipped. The constructor fills disk1
        /// upward without gaps, so an option's position plus 1 is its disk number.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            if (disk1 != null) options.Add(disk1);
            if (disk2 != null) options.Add(disk2);
            if (disk3 != null) options.Add(disk3);
            if (disk4 != null) options.Add(disk4);
            if (disk5 != null) options.Add(disk5);
            if (disk6 != null) options.Add(disk6);
            if (disk7 != null) options.Add(disk7);
            if (disk8 != null) options.Add(disk8);
            return options;
        }

        /// <summary>
        /// optionClicked is set around the call, so the int overload, which ignores calls made
        /// without it, acts only on real option clicks. The index passed is the option's 1-based
        /// position.
        /// </summary>
        public override void OptionPressed(Option option)
        {
            optionClicked = true;
            OptionPressed(GetOptions().IndexOf(option) + 1);
            optionClicked = false;
        }

        public override void OptionPressed(int index)
        {
            // A call not made through OptionPressed(Option) is ignored.
            if (!optionClicked) return;
            // Every option is a disk, so each index loads that disk with init true, which can
            // request a reset and can clear saved sectors.
            switch (index)
            {
                case 1:
                    if (disk1 != null) ActivateDisk(1, true);
                    break;
                case 2:
                    if (disk2 != null) ActivateDisk(2, true);
                    break;
                case 3:
                    if (disk3 != null) ActivateDisk(3, true);
                    break;
                case 4:
                    if (disk4 != null) ActivateDisk(4, true);
                    break;
                case 5:
                    if (disk5 != null) ActivateDisk(5, true);
                    break;
                case 6:
                    if (disk6 != null) ActivateDisk(6, true);
                    break;
                case 7:
                    if (disk7 != null) ActivateDisk(7, true);
                    break;
                case 8:
                    if (disk8 != null) ActivateDisk(8, true);
                    break;
            }
        }

        /// <summary>
        /// Releases pass on a 1-based position like presses, and the int overload then does
        /// nothing.
        /// </summary>
        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
        }

        /*
         *
         * Debug functions
         *
         */
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // Disassembles the whole 64KB view as it is mapped now, then Disassemble adds page
            // headers and port names.
            cpu.Disassemble(programCode, 0x00000, 0x10000);
            Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// Adds a header line before the instruction at each 16KB page start, and appends a port
        /// name to IN and OUT instructions whose operand is a known port. Insert(i++, ...) puts the
        /// header in front of the current line and moves the index back onto that line, so the
        /// loop's own increment then steps past it.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];

                // The location text is parsed as hex after a dollar sign. Only the exact page
                // starts 0x0000, 0x4000, 0x8000 and 0xC000 get headers.
                int section = (int)Text.HexToDec(programLine.location, "$");

                if (section == (int)0x0000)
                {
                    ProgramLine memSection = new ProgramLine();
                    memSection.Location = "#####";
                    memSection.Instruction = "MEMORY BANK 0";
                    memSection.Comment = "";
                    memSection.Time = "";
                    programCode.Insert(i++, memSection);
                }
                if (section == (int)0x4000)
                {
                    ProgramLine memSection = new ProgramLine();
                    memSection.Location = "#####";
                    memSection.Instruction = "MEMORY BANK 1";
                    memSection.Comment = "";
                    memSection.Time = "";
                    programCode.Insert(i++, memSection);
                }
                if (section == (int)0x8000)
                {
                    ProgramLine memSection = new ProgramLine();
                    memSection.Location = "#####";
                    memSection.Instruction = "MEMORY BANK 2";
                    memSection.Comment = "";
                    memSection.Time = "";
                    programCode.Insert(i++, memSection);
                }
                if (section == (int)0xC000)
                {
                    ProgramLine memSection = new ProgramLine();
                    memSection.Location = "#####";
                    memSection.Instruction = "MEMORY BANK 3";
                    memSection.Comment = "";
                    memSection.Time = "";
                    programCode.Insert(i++, memSection);
                }

                /* IN A,($9A); OUT ($9B),A; */
                if (programLine.Instruction.StartsWith("IN"))
                {
                    // The port is the hex number after "($": IN A,($98) yields 0x98 and gets the
                    // PORT_VIDEO_0 note. Only readable ports are named here.
                    uint parameter = (uint)Text.FindHex(programLine.Instruction, "($");

                    switch (parameter)
                    {
                        case MSX_MUSIC_REGISTER:
                            programLine.Comment += "; MSX_MUSIC_REGISTER";
                            break;
                        case MSX_MUSIC_DATA:
                            programLine.Comment += "; MSX_MUSIC_DATA";
                            break;
                        case PORT_VIDEO_0:
                            programLine.Comment += "; PORT_VIDEO_0";
                            break;
                        case PORT_VIDEO_1:
                            programLine.Comment += "; PORT_VIDEO_1";
                            break;
                        case AY_3_8910_READ:
                            programLine.Comment += "; AY_3_8910_READ";
                            break;
                        case PPI_8255_PORT_A:
                            programLine.Comment += "; PPI_8255_PORT_A";
                            break;
                        case PPI_8255_PORT_B:
                            programLine.Comment += "; PPI_8255_PORT_B";
                            break;
                        case PPI_8255_PORT_C:
                            programLine.Comment += "; PPI_8255_PORT_C";
                            break;
                        case RAM_BANK_0:
                            programLine.Comment += "; RAM_BANK_0";
                            break;
                        case RAM_BANK_1:
                            programLine.Comment += "; RAM_BANK_1";
                            break;
                        case RAM_BANK_2:
                            programLine.Comment += "; RAM_BANK_2";
                            break;
                        case RAM_BANK_3:
                            programLine.Comment += "; RAM_BANK_3";
                            break;
                    }
                }

                // OUT gets the write-side names, including the AY register select and write ports
                // and the PPI control register, which IN does not list.
                if (programLine.Instruction.StartsWith("OUT"))
                {
                    uint parameter = (uint)Text.FindHex(programLine.Instruction, "($");

                    switch (parameter)
                    {
                        case MSX_MUSIC_REGISTER:
                            programLine.Comment += "; MSX_MUSIC_REGISTER";
                            break;
                        case MSX_MUSIC_DATA:
                            programLine.Comment += "; MSX_MUSIC_DATA";
                            break;
                        case PORT_VIDEO_0:
                            programLine.Comment += "; PORT_VIDEO_0";
                            break;
                        case PORT_VIDEO_1:
                            programLine.Comment += "; PORT_VIDEO_1";
                            break;
                        case AY_3_8910_ADDRESS:
                            programLine.Comment += "; AY_3_8910_ADDRESS";
                            break;
                        case AY_3_8910_WRITE:
                            programLine.Comment += "; AY_3_8910_WRITE";
                            break;
                        case PPI_8255_PORT_A:
                            programLine.Comment += "; PPI_8255_PORT_A";
                            break;
                        case PPI_8255_PORT_C:
                            programLine.Comment += "; PPI_8255_PORT_C";
                            break;
                        case PPI_8255_CONTROL_REG:
                            programLine.Comment += "; PPI_8255_CONTROL_REG";
                            break;
                        case RAM_BANK_0:
                            programLine.Comment += "; RAM_BANK_0";
                            break;
                        case RAM_BANK_1:
                            programLine.Comment += "; RAM_BANK_1";
                            break;
                        case RAM_BANK_2:
                            programLine.Comment += "; RAM_BANK_2";
                            break;
                        case RAM_BANK_3:
                            programLine.Comment += "; RAM_BANK_3";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports dirty when the CPU runs outside preassembled code or when a slot register
        /// changed since the last call. The saved values are updated on every call, so each change
        /// is reported once.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;

            if (!cpu.Program_InsidePreassembledCode()) dirty = true;

            if (prevPrimarySlotRegister != primarySlotRegister) dirty = true;
            prevPrimarySlotRegister = primarySlotRegister;

            if (prevSecondarySlotRegister != secondarySlotRegister) dirty = true;
            prevSecondarySlotRegister = secondarySlotRegister;

            return dirty;
        }

        /// <summary>
        /// Without a ROM image the title is the built-in BASIC. Otherwise the media kind decides
        /// the text, and for cartridges so does the mapper kind. A cartridge with cart_Banking 0
        /// gets an empty title.
        /// </summary>
        public override string GetDebugTitle()
        {
            string result = "";
            if (programROM == null)
            {
                result = "MSX BASIC";
            }
            else
            {
                switch (mediaType)
                {
                    case 0:
                        switch (cart_Banking)
                        {
                            case 1:
                                result += ": Cartridge 8KB";
                                break;
                            case 2:
                                result += ": Cartridge 16KB";
                                break;
                            case 3:
                                result += ": Cartridge 2x16KB";
                                break;
                            case 10:
                                result += ": Cartridge 3x16KB";
                                break;
                            case 4:
                                result += ": Cartridge ASCII 8KB";
                                break;
                            case 5:
                                result += ": Cartridge ASCII 8KB SRAM";
                                break;
                            case 6:
                                result += ": Cartridge ASCII 16KB";
                                break;
                            case 9:
                                result += ": Cartridge ASCII 16KB SRAM";
                                break;
                            case 7:
                                result += ": Cartridge Konami4";
                                break;
                            case 8:
                                result += ": Cartridge Konami5";
                                break;
                            case 255:
                                result += ": Cartridge special";
                                break;
                        }
                        break;
                    case 1:
                        result += ": Cassette";
                        break;
                    case 2:
                        result += ": Diskette";
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Titles of the four data blocks that GetDataBlock fills; the VDP title would change only
        /// if v9938 were null.
        /// </summary>
        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - ZilogZ80";
                case 1:
                    if (v9938 == null)
                    {
                        return "TMS9918A";
                    }
                    return "V9938";
                case 2:
                    return "Sprites";
                case 3:
                    return "Peripheral";
            }
            return "";
        }

        /// <summary>
        /// There is no per-block extra text; every index gives an empty string.
        /// </summary>
        public override string GetDataBlockInfo(int index)
        {
            switch (index)
            {
                default:
                    return "";
            }
        }

        /*
         * 
         * Snapshot
         *
         */
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // With a snapshot, a second instance is built once from the same XML, initialized
            // without a ROM and given the same writeableDisk, then loaded with the snapshot.
            // writeableDisk is copied because it decides whether the overwritten-sector list is
            // read. Each entry's Status then compares the live value with the loaded one.
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new MSX2(programElem);
                    checkState.Initialize((byte[])null);
                    checkState.writeableDisk = writeableDisk;
                }
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                // Without a snapshot no comparison is made, and every Status below comes out
                // false.
                checkState = null;
            }

            switch (index)
            {
                case 0:      /* ZilogZ80 CPU */
                    return cpu.GetStatus(dataBlock, checkState == null ? null : checkState.cpu);

                case 1:      /* TMS9918A/V9938 VDP */
                    return v9938.GetStatus(dataBlock, checkState == null ? null : checkState.v9938);

                case 2:      /* Sprites */
                    return v9938.GetSpriteStatus(dataBlock, checkState == null ? null : checkState.v9938);

                case 3:      /* Peripheral */
                    /*
                     * MSX2 configuration
                     */
                    dataBlock[0].Data = "Memory bank 0";
                    // Each page's slot index uses the same flat 0-to-6 scheme as
                    // ConfigureMemorySlots. With no snapshot the comparison value is 0, but it is
                    // unused because Status is then false anyway.
                    int activeSlot = checkState == null ? 0 : (checkState.primarySlotRegister & 0x03) + ((checkState.primarySlotRegister & 0x03) == 0x03 ? checkState.secondarySlotRegister & 0x03 : 0);
                    int newSlot = (primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0);
                    // Names for page 0: slot 0 is BIOS, 1 and 2 are AUX, 4 is the sub ROM, 5 shows
                    // the RAM bank number, and the rest are N/A.
                    switch (newSlot)
                    {
                        case 0x00:
                            dataBlock[0].Value = "BIOS";
                            break;
                        case 0x01:
                        case 0x02:
                            dataBlock[0].Value = "AUX";
                            break;
                        case 0x03:
                            dataBlock[0].Value = "N/A";
                            break;
                        case 0x04:
                            dataBlock[0].Value = "SUB";
                            break;
                        case 0x05:
                            dataBlock[0].Value = "RAM-" + ramBankInMemoryBank0;
                            break;
                        case 0x06:
                            dataBlock[0].Value = "N/A";
                            break;
                    }
                    // Status is true only when a snapshot is loaded and this page's slot differs
                    // from the snapshot's.
                    dataBlock[0].Status = checkState == null || newSlot == activeSlot ? false : true;

                    dataBlock[1].Data = "Memory bank 1";
                    activeSlot = checkState == null ? 0 : (checkState.primarySlotRegister >> 2 & 0x03) + ((checkState.primarySlotRegister >> 2 & 0x03) == 0x03 ? checkState.secondarySlotRegister >> 2 & 0x03 : 0);
                    newSlot = (primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0);
                    // Page 1: slot 0 is BASIC, and slot 4 is DISK only when the disk ROM was
                    // loaded.
                    switch (newSlot)
                    {
                        case 0x00:
                            dataBlock[1].Value = "BASIC";
                            break;
                        case 0x01:
                        case 0x02:
                            dataBlock[1].Value = "AUX";
                            break;
                        case 0x03:
                            dataBlock[1].Value = "N/A";
                            break;
                        case 0x04:
                            if (dfsROM != null)
                            {
                                dataBlock[1].Value = "DISK";
                            }
                            else
                            {
                                dataBlock[1].Value = "N/A";
                            }
                            break;
                        case 0x05:
                            dataBlock[1].Value = "RAM-" + ramBankInMemoryBank1;
                            break;
                        case 0x06:
                            dataBlock[1].Value = "N/A";
                            break;
                    }
                    dataBlock[1].Status = checkState == null || newSlot == activeSlot ? false : true;

                    dataBlock[2].Data = "Memory bank 2";
                    activeSlot = checkState == null ? 0 : (checkState.primarySlotRegister >> 4 & 0x03) + ((checkState.primarySlotRegister >> 4 & 0x03) == 0x03 ? checkState.secondarySlotRegister >> 4 & 0x03 : 0);
                    newSlot = (primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0);
                    // Page 2 shows nothing under slot 0; slot 4 is again DISK only with the disk
                    // ROM.
                    switch (newSlot)
                    {
                        case 0x00:
                            dataBlock[2].Value = "N/A";
                            break;
                        case 0x01:
                        case 0x02:
                            dataBlock[2].Value = "AUX";
                            break;
                        case 0x03:
                            dataBlock[2].Value = "N/A";
                            break;
                        case 0x04:
                            if (dfsROM != null)
                            {
                                dataBlock[2].Value = "DISK";
                            }
                            else
                            {
                                dataBlock[2].Value = "N/A";
                            }
                            break;
                        case 0x05:
                            dataBlock[2].Value = "RAM-" + ramBankInMemoryBank2;
                            break;
                        case 0x06:
                            dataBlock[2].Value = "N/A";
                            break;
                    }
                    dataBlock[2].Status = checkState == null || newSlot == activeSlot ? false : true;

                    dataBlock[3].Data = "Memory bank 3";
                    activeSlot = checkState == null ? 0 : (checkState.primarySlotRegister >> 6 & 0x03) + ((checkState.primarySlotRegister >> 6 & 0x03) == 0x03 ? checkState.secondarySlotRegister >> 6 & 0x03 : 0);
                    newSlot = (primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0);
                    // Page 3 shows RAM only under slot 5, and AUX under slots 1 and 2.
                    switch (newSlot)
                    {
                        case 0x00:
                            dataBlock[3].Value = "N/A";
                            break;
                        case 0x01:
                        case 0x02:
                            dataBlock[3].Value = "AUX";
                            break;
                        case 0x03:
                            dataBlock[3].Value = "N/A";
                            break;
                        case 0x04:
                            dataBlock[3].Value = "N/A";
                            break;
                        case 0x05:
                            dataBlock[3].Value = "RAM-" + ramBankInMemoryBank3;
                            break;
                        case 0x06:
                            dataBlock[3].Value = "N/A";
                            break;
                    }
                    dataBlock[3].Status = checkState == null || newSlot == activeSlot ? false : true;

                    dataBlock[4].Data = "Primery Slot";
                    // The raw slot registers are shown as two hex digits, so 0xF0 shows as F0.
                    dataBlock[4].Value = primarySlotRegister.ToString("X2");
                    dataBlock[4].Status = checkState == null || primarySlotRegister == checkState.primarySlotRegister ? false : true;

                    dataBlock[5].Data = "Secondary Slot";
                    dataBlock[5].Value = secondarySlotRegister.ToString("X2");
                    dataBlock[5].Status = checkState == null || secondarySlotRegister == checkState.secondarySlotRegister ? false : true;

                    // Later devices fill the list from fixed start indexes: the PPI from 7, the
                    // AY-3-8910 from 15 and the clock chip from 37. A false result from any of
                    // them ends the block with false.
                    if (!i8255.GetStatus(dataBlock, checkState == null ? null : checkState.i8255, 7))
                    {
                        return false;
                    }

                    if (!ay_3_8910.GetStatus(dataBlock, checkState == null ? null : checkState.ay_3_8910, 15))
                    {
                        return false;
                    }

                    if (!rtc.GetStatus(dataBlock, checkState == null ? null : checkState.rtc, 37))
                    {
                        return false;
                    }

                    // Cassette media show the tape position at entry 42 as four hex digits. Disk
                    // media let the floppy controller fill entries starting at 37.
                    if (mediaType == 1)
                    {
                        dataBlock[42].Data = "Tape position";
                        dataBlock[42].Value = "$" + tapePosition.ToString("X4");
                        dataBlock[42].Status = checkState == null || tapePosition == checkState.tapePosition ? false : true;
                    }
                    else if (floppyDiskController != null)
                    {
                        floppyDiskController.GetStatus(dataBlock, checkState == null ? null : checkState.floppyDiskController, 37);
                    }
                    return true;

            }
            return false;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // Accepts only snapshots written by this class with release 1; see GetSnapshot for the
            // layout.
            return deviceID == 10 && release == 1;
        }

        public override bool GetSnapshot(Snapshot snapshot)
        {
            // Writes state in a fixed order that SetSnapshot reads back. Several parts are written
            // only under conditions (media kind, kanji ROM, writeable disk, active disk, floppy
            // controller, SRAM), so a snapshot can only be read by an instance set up from the
            // same program element. The result reflects the device chain alone.
            bool result = false;

            /* 
             *
             * Write generic device information.
             *
             */
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            /*
             * Load status
             */
            if (mediaType != 0)
            {
                snapshot.Write(loadStarted);
                snapshot.Write(loadEnded);
                snapshot.Write(loadTime);
            }
            if (mediaType == 1)
            {
                snapshot.Write(tapePosition);
            }

            /*
             * System devices
             */
            snapshot.Write(primarySlotRegister);
            snapshot.Write(secondarySlotRegister);
            snapshot.Write(ramBankInMemoryBank0);
            snapshot.Write(ramBankInMemoryBank1);
            snapshot.Write(ramBankInMemoryBank2);
            snapshot.Write(ramBankInMemoryBank3);
            // The kanji index and byte counter are written only when the kanji font is present.
            if (kanjiROM != null)
            {
                snapshot.Write(kanjiCharAddress);
                snapshot.Write(kanjiCharByte);
            }

            // All four bank numbers are written whatever the mapper, so -1 SRAM markers survive a
            // save.
            snapshot.Write(activeBank1);
            snapshot.Write(activeBank2);
            snapshot.Write(activeBank3);
            snapshot.Write(activeBank4);

            // The overwritten-sector list is written with its count first, so SetSnapshot can
            // resize its own list before reading the entries.
            if (writeableDisk != -1)
            {
                snapshot.Write(overwritten.Count);
                for (int i = 0; i < overwritten.Count; i++)
                {
                    overwritten[i].GetSnapshot(snapshot);
                }
            }
            // The active disk number lets SetSnapshot reload the same image. It is written only
            // when non-zero, so the reading instance must also have an active disk.
            if (activeDisk != 0)
            {
                snapshot.Write(activeDisk);
            }

            // The && chain stops at the first part that fails, so later parts are not written once
            // one returns false.
            if (cpu.GetSnapshot(snapshot) && v9938.GetSnapshot(snapshot) && ay_3_8910.GetSnapshot(snapshot)
                && (scc == null || scc.GetSnapshot(snapshot)) && i8255.GetSnapshot(snapshot) && rtc.GetSnapshot(snapshot)
                && (ym2413 == null || ym2413.GetSnapshot(snapshot)) && memory.GetSnapshot(snapshot) && memory2.GetSnapshot(snapshot)
                && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
            {
                result = true;
            }

            // Floppy controller and SRAM state come after the chain and do not affect the result.
            if (floppyDiskController != null)
            {
                floppyDiskController.GetSnapshot(snapshot);
            }

            if (sram != null)
            {
                sram.GetSnapshot(snapshot);
                snapshot.Write(activeSRAM);
            }

            // The snapshot is closed here, so nothing may be written to it after this call.
            snapshot.Close();
            return result;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            // Reads fields in GetSnapshot's order. Slot and bank registers are assigned directly,
            // not through ConfigureMemorySlots, because the restored CPU view and backing RAM
            // already hold the mapped contents.
            bool result = false;

            /* 
             *
             * Skip generic device information already read.
             *
             */
            snapshot.ReadByte();
            snapshot.ReadByte();

            /*
             * Load status
             */
            if (mediaType != 0)
            {
                loadStarted = snapshot.ReadBoolean();
                loadEnded = snapshot.ReadBoolean();
                loadTime = snapshot.ReadInt();
            }
            if (mediaType == 1)
            {
                tapePosition = snapshot.ReadUInt();
            }

            /*
             * System devices
             */
            primarySlotRegister = snapshot.ReadByte();
            secondarySlotRegister = snapshot.ReadByte();
            ramBankInMemoryBank0 = snapshot.ReadByte();
            ramBankInMemoryBank1 = snapshot.ReadByte();
            ramBankInMemoryBank2 = snapshot.ReadByte();
            ramBankInMemoryBank3 = snapshot.ReadByte();
            if (kanjiROM != null)
            {
                kanjiCharAddress = snapshot.ReadInt();
                kanjiCharByte = snapshot.ReadInt();
            }
            activeBank1 = snapshot.ReadInt();
            activeBank2 = snapshot.ReadInt();
            activeBank3 = snapshot.ReadInt();
            activeBank4 = snapshot.ReadInt();

            if (writeableDisk != -1)
            {
                // The list is grown with empty entries or cut from the end until it matches the
                // saved count. Each entry then reads its disk, side, track, sector and 512 bytes.
                int temp = snapshot.ReadInt();
                if (temp != overwritten.Count)
                {
                    while (overwritten.Count < temp)
                    {
                        overwritten.Add(new Diskette.OverwrittenSector());
                    }
                    while (overwritten.Count > temp)
                    {
                        overwritten.RemoveAt(overwritten.Count - 1);
                    }
                }
                for (int i = 0; i < overwritten.Count; i++)
                {
                    overwritten[i].SetSnapshot(snapshot);
                }
            }

            // activeDisk is set to 0 first because ActivateDisk returns at once for the active
            // disk. The call passes init false, so no reset is requested and the overwritten list
            // is kept. If the image fails to download, activeDisk returns to its previous number.
            if (activeDisk != 0)
            {
                int previousDisk = activeDisk;
                activeDisk = 0;
                ActivateDisk(snapshot.ReadInt(), false);
                if (activeDisk == 0) activeDisk = previousDisk;
            }
            else if (writeableDisk != -1)
            {
                UpdateDisk((int)activeDisk);
            }

            // Chip states and both memories are read in the same order GetSnapshot wrote them, and
            // the chain stops at the first failure.
            if (cpu.SetSnapshot(snapshot) && v9938.SetSnapshot(snapshot) && ay_3_8910.SetSnapshot(snapshot)
                && (scc == null || scc.SetSnapshot(snapshot)) && i8255.SetSnapshot(snapshot) && rtc.SetSnapshot(snapshot)
                && (ym2413 == null || ym2413.SetSnapshot(snapshot))
                && memory.SetSnapshot(snapshot) && memory2.SetSnapshot(snapshot)
                && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
            {
                result = true;
            }

            if (floppyDiskController != null)
            {
                floppyDiskController.SetSnapshot(snapshot);
            }

            // SRAM content and the activeSRAM flag come last, matching the writer.
            if (sram != null)
            {
                sram.SetSnapshot(snapshot);
                activeSRAM = snapshot.ReadBoolean();
            }

            snapshot.Close();
            return result;
        }

        /// <summary>
        /// Maps each 16KB page for the given slot registers and RAM banks, taking pages 0 to 3 in
        /// order, and stores the new values at the end. A page is rebuilt only when its flat slot
        /// index changes, or when it stays on RAM (index 5) with a different bank. Before a
        /// rebuild, a page that showed RAM is copied back to its bank in memory2.
        /// </summary>
        public void ConfigureMemorySlots(byte primarySlotRegister, byte secondarySlotRegister,  byte ramBankInMemoryBank0, byte ramBankInMemoryBank1, byte ramBankInMemoryBank2, byte ramBankInMemoryBank3)
        {
            // Example: a primary value of 0x03 gives page 0 the index 3 + (secondary & 3); with a
            // secondary value of 0x01 that is 4, the extension ROM.
            uint oldPslotNo = (uint)((this.primarySlotRegister & 0x03) + ((this.primarySlotRegister & 0x03) == 3 ? this.secondarySlotRegister & 0x03 : 0));
            uint newPslotNo = (uint)((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 3 ? secondarySlotRegister & 0x03 : 0));

            if ((oldPslotNo != newPslotNo) || (newPslotNo == 0x05 && ramBankInMemoryBank0 != this.ramBankInMemoryBank0))
            {
                // A bank number of 8 or more was never copied in, so nothing is written back for
                // it.
                if (oldPslotNo == 0x05 && this.ramBankInMemoryBank0 < RAM_BANKS)
                {
                    memory.WriteToArray(MEMORY_BANK_0, memory2.cell, (uint)this.ramBankInMemoryBank0 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                }

                switch (newPslotNo)
                {
                    case 0x00:       //ROM_BIOS
                        // Slot 0 in page 0 is the first 16KB of the BIOS image.
                        memory.WriteArray(MEMORY_BANK_0, biosROM, MEMORY_BANK_SIZE);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        break;

                    case 0x01:       
                        // Only 48KB cartridges put ROM into page 0 (their first 16KB). Under any
                        // other mapper, slot 1 in page 0 reads 0xFF.
                        if (cart_Banking == CART_BANKING_1x48K)
                        {
                            if (programROM != null && mediaType == 0)
                            {
                                memory.WriteArray(MEMORY_BANK_0, programROM, 0, 0x4000);
                            }
                            else
                            {
                                memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                            }
                            memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_0, 0x04000, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x02:       //Not used
                        memory.SetAt(MEMORY_BANK_0, 0x4000, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        break;

                    case 0x03:       //Not used
                        memory.SetAt(MEMORY_BANK_0, 0x4000, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        break;

                    case 0x04:      //EXT_ROM
                        // Slot index 4 in page 0 shows the extension ROM loaded in Initialize.
                        memory.WriteArray(MEMORY_BANK_0, extROM, MEMORY_BANK_SIZE);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        break;

                    case 0x05:
                        // RAM banks are copied from memory2 into the page. With ramBankingFix, if
                        // the same bank is already shown in another RAM page, that page's live
                        // bytes are copied instead, since memory2 holds an older copy of a mapped
                        // bank. Pages 1 to 3 are checked against the registers still in force.
                        // Bank numbers of 8 or more leave the page at 0xFF and read-only.
                        if (ramBankInMemoryBank0 < RAM_BANKS)
                        {
                            if (ramBankingFix && ramBankInMemoryBank0 == ramBankInMemoryBank1 && (((this.primarySlotRegister >> 2 & 0x03) + ((this.primarySlotRegister >> 2 & 0x03) == 0x03 ? this.secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_0, memory.cell, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank0 == ramBankInMemoryBank2 && (((this.primarySlotRegister >> 4 & 0x03) + ((this.primarySlotRegister >> 4 & 0x03) == 0x03 ? this.secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_0, memory.cell, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank0 == ramBankInMemoryBank3 && (((this.primarySlotRegister >> 6 & 0x03) + ((this.primarySlotRegister >> 6 & 0x03) == 0x03 ? this.secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_0, memory.cell, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                            }
                            else
                            {
                                memory.WriteArray(MEMORY_BANK_0, memory2.cell, (uint)ramBankInMemoryBank0 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                            }
                            memory.SetReadWrite(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x06:
                        memory.SetAt(MEMORY_BANK_0, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_0, MEMORY_BANK_SIZE);
                        break;
						
                }
				
				// A title check makes byte 0 writable when page 2 is on slot 1, so that writes
				// there reach the special mapper in Memory_Writing.
				if (programTitle.Equals("Super Lode Runner"))
                {
                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                    {
                        memory.SetReadWrite(MEMORY_BANK_0, 1);
                    }
                }

            }

            oldPslotNo = (uint)((this.primarySlotRegister >> 2 & 0x03) + ((this.primarySlotRegister >> 2 & 0x03) == 0x03 ? this.secondarySlotRegister >> 2 & 0x03 : 0));
            newPslotNo = (uint)((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0));

            if ((oldPslotNo != newPslotNo) || (newPslotNo == 0x05 && ramBankInMemoryBank1 != this.ramBankInMemoryBank1))
            {
                if (oldPslotNo == 0x05 && this.ramBankInMemoryBank1 < RAM_BANKS)
                {
                    memory.WriteToArray(MEMORY_BANK_1, memory2.cell, (uint)this.ramBankInMemoryBank1 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                }

                switch (newPslotNo)
                {
                    case 0x00:      //BASIC_ROM
                        // BASIC is the second 16KB of the BIOS image, starting at offset
                        // MEMORY_BANK_SIZE.
                        memory.WriteArray(MEMORY_BANK_1, biosROM, MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        break;

                    case 0x01:      // CARTRIDGE
                        // Page 1 on slot 1 maps the cartridge's first window through
                        // ActivateCartridge. Without a cartridge it reads 0xFF.
                        if (programROM != null && mediaType == 0)
                        {
                            ActivateCartridge(true);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x02:      //Expansor
                        // Slot 2 in page 1 shows the MSX-MUSIC ROM when the Sound element asked
                        // for it.
                        if (msxMusicROM != null)
                        {
                            memory.WriteArray(MEMORY_BANK_1, msxMusicROM, MEMORY_BANK_SIZE);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x03:        //Not used
                        memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        break;

                    case 0x04:      //MSX-DOS
                        // The disk ROM is read-only except its last eight bytes, 0x7FF8 to 0x7FFF.
                        // Those are made writable so Memory_Writing can pass writes there to the
                        // floppy controller as registers 0 to 7.
                        if (dfsROM != null)
                        {
                            memory.WriteArray(MEMORY_BANK_1, dfsROM, MEMORY_BANK_SIZE);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            memory.SetReadWrite(MEMORY_BANK_1 + 0x3FF8, 8);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x05:      
                        // Same RAM rule as page 0. The check against page 0 uses the new
                        // registers, because page 0 has already been rebuilt in this call.
                        if (ramBankInMemoryBank1 < RAM_BANKS)
                        {
                            if (ramBankingFix && ramBankInMemoryBank1 == ramBankInMemoryBank0 && ((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                            {
                                memory.WriteArray(MEMORY_BANK_1, memory.cell, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank1 == ramBankInMemoryBank2 && (((this.primarySlotRegister >> 4 & 0x03) + ((this.primarySlotRegister >> 4 & 0x03) == 0x03 ? this.secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_1, memory.cell, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank1 == ramBankInMemoryBank3 && (((this.primarySlotRegister >> 6 & 0x03) + ((this.primarySlotRegister >> 6 & 0x03) == 0x03 ? this.secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_1, memory.cell, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                            }
                            else
                            {
                                memory.WriteArray(MEMORY_BANK_1, memory2.cell, (uint)ramBankInMemoryBank1 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                            }
                            memory.SetReadWrite(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x06:      //Not used
                        memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        break;

                }
            }

            oldPslotNo = (uint)((this.primarySlotRegister >> 4 & 0x03) + ((this.primarySlotRegister >> 4 & 0x03) == 0x03 ? this.secondarySlotRegister >> 4 & 0x03 : 0));
            newPslotNo = (uint)((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0));

            if ((oldPslotNo != newPslotNo) || (newPslotNo == 0x05 && ramBankInMemoryBank2 != this.ramBankInMemoryBank2))
            {
                if (oldPslotNo == 0x05 && this.ramBankInMemoryBank2 < RAM_BANKS)
                {
                    memory.WriteToArray(MEMORY_BANK_2, memory2.cell, (uint)this.ramBankInMemoryBank2 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                }

                // A page 2 that leaves slot 1 first saves any ASCII8+SRAM windows back to sram,
                // since the page's bytes are about to be replaced.
                if (oldPslotNo == 0x01)
                {
                    DeactivateCartridge(false);
                }


                switch (newPslotNo)
                {
                    case 0x00:       // MEMORY_NOT_USED
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        break;

                    case 0x01:       // CARTRIGE
                        // Without a cartridge but with an SCC, 0x9000 to 0x9FFF stays writable
                        // over the 0xFF fill, so Memory_Writing sees SCC register writes.
                        if (programROM != null && mediaType == 0)
                        {
                            ActivateCartridge(false);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            if (scc != null)
                            {
                                memory.SetReadWrite(0x9000, 0x1000);
                            }
                        }
                        break;

                    case 0x02:      //MSX_MUSIC
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        break;

                    case 0x03:       // DISK_NOT_USED
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        break;

                    case 0x04:       // DSF
                        // Page 2 on slot 4 only opens 0xBFF8 to 0xBFFF for floppy controller
                        // registers and leaves the rest of the page's bytes as they were.
                        if (dfsROM != null)
                        {
                            memory.SetReadWrite(MEMORY_BANK_2 + 0x3FF8, 8);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x05:      // RAM
                        // Same RAM rule as the other pages: pages 0 and 1 are checked against the
                        // new registers, and page 3 against the ones still stored.
                        if (ramBankInMemoryBank2 < RAM_BANKS)
                        {
                            if (ramBankingFix && ramBankInMemoryBank2 == ramBankInMemoryBank0 && ((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                            {
                                memory.WriteArray(MEMORY_BANK_2, memory.cell, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank2 == ramBankInMemoryBank1 && (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_2, memory.cell, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank2 == ramBankInMemoryBank3 && (((this.primarySlotRegister >> 6 & 0x03) + ((this.primarySlotRegister >> 6 & 0x03) == 0x03 ? this.secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05))
                            {
                                memory.WriteArray(MEMORY_BANK_2, memory.cell, MEMORY_BANK_3, MEMORY_BANK_SIZE);
                            }
                            else
                            {
                                memory.WriteArray(MEMORY_BANK_2, memory2.cell, (uint)ramBankInMemoryBank2 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                            }
                            memory.SetReadWrite(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        }
                        break;

                    case 0x06:       // MEMORY_NOT_USED
                        memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        break;
                }
            }

            oldPslotNo = (uint)((this.primarySlotRegister >> 6 & 0x03) + ((this.primarySlotRegister >> 6 & 0x03) == 0x03 ? this.secondarySlotRegister >> 6 & 0x03 : 0));
            newPslotNo = (uint)((primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0));

            if ((oldPslotNo != newPslotNo) || (newPslotNo == 0x05 && ramBankInMemoryBank3 != this.ramBankInMemoryBank3))
            {
                if (oldPslotNo == 0x05 && this.ramBankInMemoryBank3 < RAM_BANKS)
                {
                    memory.WriteToArray(MEMORY_BANK_3, memory2.cell, (uint)this.ramBankInMemoryBank3 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                }
                // Page 3 holds the secondary slot register at 0xFFFF, so several cases reopen that
                // one byte for writing after filling the page with 0xFF. Its writes then reach
                // Memory_Writing.
                switch (newPslotNo)
                {
                    case 0x00:      //ROM_MEMORY_NOT_USED
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        break;

                    case 0x01:      //CARTRIDGE
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        break;

                    case 0x02:      //MSX_MUSIC
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        // With bankFix 0x20, the register byte is preset to 0x0F instead of being
                        // made writable.
                        if (bankFix == 0x20)
                        {
                            memory.WriteByte(SECONDARY_SLOT_REG, 0x0F);
                        }
                        else
                        {
                            memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                        }

                        break;

                    case 0x03:      //DISK
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                        break;

                    case 0x04:
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                        break;

                    case 0x05:
                        // Page 3 RAM compares against the new registers of all three other pages,
                        // since they were all handled earlier in this call.
                        if (ramBankInMemoryBank3 < RAM_BANKS)
                        {
                            if (ramBankingFix && ramBankInMemoryBank3 == ramBankInMemoryBank0 && ((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                            {
                                memory.WriteArray(MEMORY_BANK_3, memory.cell, MEMORY_BANK_0, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank3 == ramBankInMemoryBank1 && ((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05)
                            {
                                memory.WriteArray(MEMORY_BANK_3, memory.cell, MEMORY_BANK_1, MEMORY_BANK_SIZE);
                            }
                            else if (ramBankingFix && ramBankInMemoryBank3 == ramBankInMemoryBank2 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05)
                            {
                                memory.WriteArray(MEMORY_BANK_3, memory.cell, MEMORY_BANK_2, MEMORY_BANK_SIZE);
                            }
                            else
                            {
                                memory.WriteArray(MEMORY_BANK_3, memory2.cell, (uint)ramBankInMemoryBank3 * MEMORY_BANK_SIZE, MEMORY_BANK_SIZE);
                            }
                            memory.SetReadWrite(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                            memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                        }
                        break;

                    case 0x06:      //Not used
                        memory.SetAt(MEMORY_BANK_3, MEMORY_BANK_SIZE, 0xFF);
                        memory.SetReadOnly(MEMORY_BANK_3, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(SECONDARY_SLOT_REG, 1);
                        break;
                }
            }

            // The new values are stored only after all four pages are rebuilt, because each page's
            // old slot index is computed from the stored values.
            this.primarySlotRegister = primarySlotRegister;
            this.secondarySlotRegister = secondarySlotRegister;
            this.ramBankInMemoryBank0 = ramBankInMemoryBank0;
            this.ramBankInMemoryBank1 = ramBankInMemoryBank1;
            this.ramBankInMemoryBank2 = ramBankInMemoryBank2;
            this.ramBankInMemoryBank3 = ramBankInMemoryBank3;
        }

        /// <summary>
        /// Copies cartridge windows from the ROM image into page 1 (firstSlot) or page 2 and sets
        /// which bytes can be written. Writable areas hold the mapper's bank registers, so writes
        /// reach Memory_Writing, which restores the ROM byte afterwards. Window offsets are the
        /// bank number times the window size: ASCII8 bank 3 starts at 3 * 0x2000 = 0x6000.
        /// </summary>
        private void ActivateCartridge(bool firstSlot)
        {
            switch (cart_Banking)
            {
                case CART_BANKING_1x8K:
                    // An 8KB ROM fills only the first half of the page, and the rest keeps
                    // whatever bytes were there, read-only.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, 0, 0x2000);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, 0, 0x2000);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;
                case CART_BANKING_1x16K:
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, 0, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, 0, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;
                case CART_BANKING_1x32K:
                    // A 32KB ROM shows its first half in page 1 and its second half in page 2.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, 0, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, 0x4000, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;
                case CART_BANKING_1x48K:
                    // A 48KB ROM shows bytes 0x4000 to 0x7FFF in page 1 and 0x8000 to 0xBFFF in
                    // page 2. Its first 16KB goes to page 0 in ConfigureMemorySlots.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, 0x4000, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, MEMORY_BANK_2, 0x4000);
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;
				
                case CART_BANKING_ASCII_8K:
                case CART_BANKING_ASCII_8K_SRAM:
                    // ASCII8: page 1 shows activeBank1 and activeBank2 and keeps 0x6000 to 0x7FFF
                    // writable for the four bank registers. Page 2 shows activeBank3 and
                    // activeBank4, or the SRAM where a bank is -1, and SRAM windows are writable.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, activeBank1 * 0x2000, 0x2000);
                        memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, activeBank2 * 0x2000, 0x2000);
                        memory.SetReadOnly(MEMORY_BANK_1, 0x2000);
                        memory.SetReadWrite(MEMORY_BANK_1 + 0x2000, 0x2000);
                    }
                    else
                    {
                        if (activeBank3 == -1)
                        {
                            memory.WriteArray(MEMORY_BANK_2, sram.cell, 0, 0x2000);
                            memory.SetReadWrite(MEMORY_BANK_2, 0x2000);
                        }
                        else
                        {
                            memory.WriteArray(MEMORY_BANK_2, programROM, activeBank3 * 0x2000, 0x2000);
                            memory.SetReadOnly(MEMORY_BANK_2, 0x2000);
                        }

                        if (activeBank4 == -1)
                        {
                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, sram.cell, 0, 0x2000);
                            memory.SetReadWrite(MEMORY_BANK_2 + 0x2000, 0x2000);
                        }
                        else
                        {
                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, activeBank4 * 0x2000, 0x2000);
                            memory.SetReadOnly(MEMORY_BANK_2 + 0x2000, 0x2000);
                        }
                    }
                    break;
				
                case CART_BANKING_ASCII_16K:
                case CART_BANKING_ASCII_16K_SRAM:
                    // ASCII16: the writable 2KB areas at 0x6000 and 0x7000 hold the registers for
                    // pages 1 and 2. A title check opens only those two areas and leaves the
                    // access of the rest of the page unchanged. In page 2 it also skips the
                    // read-only setting.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, (uint)(activeBank1 * 0x4000), 0x4000);
                        if (programTitle.Equals("Koronis Rift"))
                        {
                            memory.SetReadWrite(MEMORY_BANK_1 + 0x2000, 0x800);
                            memory.SetReadWrite(MEMORY_BANK_1 + 0x3000, 0x800);
                        }
                        else
                        {
                            memory.SetReadOnly(MEMORY_BANK_1, 0x2000);
                            memory.SetReadWrite(MEMORY_BANK_1 + 0x2000, 0x0800);
                            memory.SetReadOnly(MEMORY_BANK_1 + 0x2800, 0x0800);
                            memory.SetReadWrite(MEMORY_BANK_1 + 0x3000, 0x0800);
                            memory.SetReadOnly(MEMORY_BANK_1 + 0x3800, 0x0800);
                        }
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, (uint)(activeBank2 * 0x4000), 0x4000);
                        if (!programTitle.Equals("Koronis Rift"))
                        {
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE); 
                        }
                    }
                    break;

                case CART_BANKING_KONAMI4:
                    // Konami4: the 0x4000 window uses activeBank1. All of page 2 is writable
                    // because bank registers sit in both of its windows.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, activeBank1 * 0x2000, 0x2000);
                        memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, activeBank2 * 0x2000, 0x2000);
                        memory.SetReadOnly(MEMORY_BANK_1, 0x2000);
                        memory.SetReadWrite(MEMORY_BANK_1 + 0x2000, 0x2000);
                    }
                    else
                    {
                        memory.WriteArray(MEMORY_BANK_2, programROM, activeBank3 * 0x2000, 0x2000);
                        memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, activeBank4 * 0x2000, 0x2000);
                        memory.SetReadWrite(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                    }
                    break;

                case CART_BANKING_KONAMI5:
                    // Konami5: page 1 opens 0x5000 to 0x57FF and 0x7000 to 0x77FF for bank
                    // registers. In page 2 a window at -1 keeps its current bytes. 0x9000 to
                    // 0x97FF and 0xB000 to 0xB7FF stay writable, and while the SCC is active so
                    // does its area up to 0x9FFF.
                    if (firstSlot)
                    {
                        memory.WriteArray(MEMORY_BANK_1, programROM, activeBank1 * 0x2000, 0x2000);
                        memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, activeBank2 * 0x2000, 0x2000);
                        memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        memory.SetReadWrite(MEMORY_BANK_1 + 0x1000, 0x800);
                        memory.SetReadWrite(MEMORY_BANK_1 + 0x2000 + 0x1000, 0x800);
                    }
                    else
                    {
                        if (activeBank3 != -1)
                        {
                            memory.WriteArray(MEMORY_BANK_2, programROM, activeBank3 * 0x2000, 0x2000);
                        }

                        if (activeBank4 != -1)
                        {
                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, activeBank4 * 0x2000, 0x2000);
                        }
                        memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);

                        if (scc.bankActive)
                        {
                            memory.SetReadWrite(0x9000, 0x1000);
                        }
                        else
                        {
                            memory.SetReadWrite(0x9000, 0x0800);
                        }
                        memory.SetReadWrite(0xB000, 0x800);
                    }
                    break;

                case CART_BANKING_SPECIAL:
                    // The special mapper applies to one program title only. It shows activeBank1's
                    // 16KB in page 2 and 0xFF in page 1, and makes byte 0 writable for its bank
                    // register.
                    if (programTitle.Equals("Super Lode Runner"))
                    {
                        if (firstSlot)
                        {
                            memory.SetAt(MEMORY_BANK_1, MEMORY_BANK_SIZE, 0xFF);
                            memory.SetReadOnly(MEMORY_BANK_1, MEMORY_BANK_SIZE);
                        }
                        else
                        {
                            memory.WriteArray(MEMORY_BANK_2, programROM, (uint)(activeBank1 * 0x4000), 0x4000);
                            memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                        }
                        memory.SetReadWrite(0, 1);
                    }
                    break;
            }
        }

        private void DeactivateCartridge(bool firstSlot)
        {
            // Only the ASCII8+SRAM mapper needs work when page 2 is left: each window showing SRAM
            // is copied back into sram and made read-only.
            switch (cart_Banking)
            {
                case CART_BANKING_ASCII_8K_SRAM:
                    if (!firstSlot)
                    {
                        if (activeBank3 == -1)
                        {
                            sram.WriteArray(0, memory.cell, MEMORY_BANK_2, 0x2000);
                            memory.SetReadOnly(MEMORY_BANK_2, 0x2000);
                        }
                        if (activeBank4 == -1)
                        {
                            sram.WriteArray(0, memory.cell, MEMORY_BANK_2 + 0x2000, 0x2000);
                            memory.SetReadOnly(MEMORY_BANK_2 + 0x2000, 0x2000);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs for CPU reads of device areas and writes the device's current value into the CPU
        /// view at that address, so the read returns it. 0x7FF8 to 0x7FFF and 0xBFF8 to 0xBFFF give
        /// floppy registers 0 to 7 when page 1 or 2 is on slot 4. 0xFFFF gives the complement of
        /// the secondary slot register, and 0x9800 to 0x9FFF give SCC registers while the SCC is
        /// active.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            if (location >= MEMORY_BANK_2 - 8 && location < MEMORY_BANK_2)
            {
                if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x04)
                {
                    if (floppyDiskController != null)
                    {
                        // Example: a read at 0x7FFA gives floppy register 0x7FFA - 0x7FF8 = 2.
                        memory.WriteByte(location, floppyDiskController.Read(location - (MEMORY_BANK_2 - 8)));
                    }
                }
            }
            else if (location >= MEMORY_BANK_3 - 8 && location < MEMORY_BANK_3)
            {
                if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x04)
                {
                    if (floppyDiskController != null)
                    {
                        memory.WriteByte(location, floppyDiskController.Read(location - (MEMORY_BANK_3 - 8)));
                    }
                }
            }
            else if (location == SECONDARY_SLOT_REG)
            {
                // The register is visible only when page 3's primary slot has bit 7 set (slot 2 or
                // 3), or, with bankFix 0x20, only when it is slot 3. A primary value of 0xF0
                // passes both tests; 0x80 passes only the first.
                if ((primarySlotRegister & (bankFix == 0x20 ? 0xC0 : 0x80)) == (bankFix == 0x20 ? 0xC0 : 0x80))
                {
                    // Reads return 0xFF minus the register, its bitwise complement, so 0x21 reads
                    // as 0xDE.
                    memory.WriteByte(SECONDARY_SLOT_REG, (byte)(0xFF - secondarySlotRegister));
                }
            }

            if (scc != null && scc.bankActive && location >= 0x9800 && location < 0xA000)
            {
                if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                {
                    // Only the low 128 bytes of each 256-byte step come from the SCC, and the rest
                    // read 0xFF. Example: 0x9805 gives SCC register 5, while 0x9885 gives 0xFF.
                    if ((location & 0xFF) < 0x80)
                    {
                        memory.WriteByte(location, scc.Read((byte)(location & 0xFF)));
                    }
                    else
                    {
                        memory.WriteByte(location, 0xFF);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a CPU write and reads the written value back from the CPU view. It forwards
        /// floppy register writes, handles the secondary slot register, copies the write to other
        /// pages that show the same RAM bank, and then lets the cartridge mapper react to writes to
        /// its bank registers.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (location >= MEMORY_BANK_2 - 8 && location < MEMORY_BANK_2)
            {
                if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x04)
                {
                    // The floppy controller receives the register number from 0 to 7 and the
                    // written byte.
                    floppyDiskController.Write(location - (MEMORY_BANK_2 - 8), memory.ReadByte(location));
                }
            }
            else if (location >= MEMORY_BANK_3 - 8 && location < MEMORY_BANK_3)
            {
                if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x04)
                {
                    floppyDiskController.Write(location - (MEMORY_BANK_3 - 8), memory.ReadByte(location));
                }
            }
            else if (location == SECONDARY_SLOT_REG)
            {
                if ((primarySlotRegister & (bankFix == 0x20 ? 0xC0 : 0x80)) == (bankFix == 0x20 ? 0xC0 : 0x80))
                {
                    // A write to 0xFFFF remaps pages with the written value as the new secondary
                    // register, while the primary register and RAM banks stay as they are.
                    ConfigureMemorySlots(primarySlotRegister, memory.ReadByte(location), ramBankInMemoryBank0, ramBankInMemoryBank1, ramBankInMemoryBank2, ramBankInMemoryBank3);
                }
                // A write to 0xFFFF ends here even when the register is not visible, so it never
                // reaches the RAM or mapper code below.
                return;
            }

            // When two pages show the same RAM bank, each has its own copy in the CPU view, so a
            // write to one is repeated in the other at the same offset. Example: with bank 2 in
            // pages 0 and 3, a write to 0x0123 is also stored at 0xC123.
            if (location < MEMORY_BANK_1 && ((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
            {
                int bank = ramBankInMemoryBank0;
                if (ramBankInMemoryBank1 == bank) {
                    if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank2 == bank)
                {
                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_2, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank3 == bank)
                {
                    if (((primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_3, memory.ReadByte(location));
                    }
                }
            }
            else if (location < MEMORY_BANK_2 && ((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05)
            {
                // Writes in page 1 are copied to page 0 by subtracting 0x4000, to page 2 by adding
                // 0x4000 and to page 3 by adding 0x8000, each only when that page also shows RAM
                // with the same bank.
                int bank = ramBankInMemoryBank1;
                if (ramBankInMemoryBank0 == bank)
                {
                    if (((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank2 == bank)
                {
                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank3 == bank)
                {
                    if (((primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_2, memory.ReadByte(location));
                    }
                }
            }
            else if (location < MEMORY_BANK_3 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05)
            {
                // Writes in page 2 use the same offsets from 0x8000: minus 0x8000 for page 0,
                // minus 0x4000 for page 1 and plus 0x4000 for page 3.
                int bank = ramBankInMemoryBank2;
                if (ramBankInMemoryBank0 == bank)
                {
                    if (((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_2, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank1 == bank)
                {
                    if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank3 == bank)
                {
                    if (((primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location + MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
            }
            else if (((primarySlotRegister >> 6 & 0x03) + ((primarySlotRegister >> 6 & 0x03) == 0x03 ? secondarySlotRegister >> 6 & 0x03 : 0)) == 0x05)
            {
                // Writes in page 3 reach pages 0 to 2 by subtracting 0xC000, 0x8000 and 0x4000.
                int bank = ramBankInMemoryBank3;
                if (ramBankInMemoryBank0 == bank)
                {
                    if (((primarySlotRegister & 0x03) + ((primarySlotRegister & 0x03) == 0x03 ? secondarySlotRegister & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_3, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank1 == bank)
                {
                    if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_2, memory.ReadByte(location));
                    }
                }
                if (ramBankInMemoryBank2 == bank)
                {
                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x05)
                    {
                        memory.WriteByte(location - MEMORY_BANK_1, memory.ReadByte(location));
                    }
                }
            }

            // Mapper reactions follow. Bank register values are masked with the ROM's bank count
            // minus one, so the count must be a power of two: a 128KB ROM has 16 8KB banks, and a
            // value of 0x13 selects bank 3.
            switch (cart_Banking)
            {
				case 0:
					// With no mapper but an SCC, writing a value whose low six bits are all set to
					// 0x9000 to 0x97FF turns the SCC area on, and any other value turns it off.
					// While it is on, writes to 0x9800 to 0x9FFF go to SCC registers by their low
					// address byte.
					if (scc != null)
                    {
                        if (location >= 0x9000 && location < 0x9000 + 0x0800)
                        {
                            if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                            {
                                byte temp = memory.ReadByte(location);
                                if ((temp & 0x3F) == 0x3F)
                                {
                                    if (!scc.bankActive)
                                    {
                                        scc.bankActive = true;
                                        break;
                                    }
                                }
                                else if (scc.bankActive)
                                {
                                    scc.bankActive = false;
                                    break;
                                }
                            }
                        }
                        if (scc.bankActive)
                        {
                            if (location >= 0x9800 && location < 0xA000)
                            {
                                if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                {
                                    scc.Write((byte)(location & 0xFF), memory.ReadByte(location));
                                }
                            }
                        }
                    }
					break;
					
                // ASCII8 registers sit at 0x6000 to 0x7FFF in 2KB steps: 0x6000 selects the 0x4000
                // window, 0x6800 the 0x6000 window, 0x7000 the 0x8000 window and 0x7800 the 0xA000
                // window. The written byte is first replaced by the ROM byte the 0x6000 window
                // showed, and a window is copied only when its bank changes.
                case CART_BANKING_ASCII_8K:
                    if (location >= MEMORY_BANK_1 + 0x2000 && location < MEMORY_BANK_2)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x2000 - 1);
                            memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);

                            if (location < MEMORY_BANK_1 + 0x2000 + 0x0800)
                            {
                                if (activeBank1 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                                    activeBank1 = newBank;
                                }
                            }
                            else if (location < MEMORY_BANK_1 + 0x2000 + 0x1000)
                            {
                                if (activeBank2 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                    activeBank2 = newBank;
                                }
                            }
                            else if (location < MEMORY_BANK_1 + 0x2000 + 0x1800)
                            {
                                if (activeBank3 != newBank)
                                {
                                    // Page 2 windows are copied only while page 2 is on slot 1.
                                    // The bank number is recorded either way and applied by
                                    // ActivateCartridge when that slot returns.
                                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                    {
                                        memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                    }
                                    activeBank3 = newBank;
                                }
                            }
                            else if (location < MEMORY_BANK_2)
                            {
                                if (activeBank4 != newBank)
                                {
                                    if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                    {
                                        memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                    }
                                    activeBank4 = newBank;
                                }
                            }
                        }
                    }
                    break;
				
                // Same registers as ASCII8. A value with all sramMask bits set puts the SRAM into
                // the 0x8000 or 0xA000 window instead of a ROM bank.
                case CART_BANKING_ASCII_8K_SRAM:
                    if (location >= MEMORY_BANK_1 + 0x2000 && location < MEMORY_BANK_2)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x2000 - 1);
                            bool newSRAM = (memory.ReadByte(location) & sramMask) == sramMask;
                            memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);

                            if (location < MEMORY_BANK_1 + 0x2000 + 0x0800)
                            {
                                if (activeBank1 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                                    activeBank1 = newBank;
                                }
                            }
                            else if (location < MEMORY_BANK_1 + 0x2000 + 0x1000)
                            {
                                if (activeBank2 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                    activeBank2 = newBank;
                                }
                            }
                            else if (location < MEMORY_BANK_1 + 0x2000 + 0x1800)
                            {
                                if (newSRAM)
                                {
                                    if (activeBank3 != -1)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            memory.WriteArray(MEMORY_BANK_2, sram.cell, 0, 0x2000);
                                            memory.SetReadWrite(MEMORY_BANK_2, 0x2000);
                                        }
                                        activeBank3 = -1;
                                    }
                                }
                                else
                                {
                                    // Leaving SRAM first saves the window back to sram before a
                                    // ROM bank replaces it. activeBank3 is still -1 at that point,
                                    // so any ROM bank counts as a change below and gets copied.
                                    if (activeBank3 == -1)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            sram.WriteArray(0, memory.cell, MEMORY_BANK_2, 0x2000);
                                            memory.SetReadOnly(MEMORY_BANK_2, 0x2000);
                                        }
                                    }
                                    if (activeBank3 != newBank)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                        }
                                        activeBank3 = newBank;
                                    }
                                }
                            }
                            else if (location < MEMORY_BANK_2)
                            {
                                if (newSRAM)
                                {
                                    if (activeBank4 != -1)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, sram.cell, 0, 0x2000);
                                            memory.SetReadWrite(MEMORY_BANK_2 + 0x2000, 0x2000);
                                        }
                                        activeBank4 = -1;
                                    }
                                }
                                else
                                {
                                    if (activeBank4 == -1)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            sram.WriteArray(0, memory.cell, MEMORY_BANK_2 + 0x2000, 0x2000);
                                            memory.SetReadOnly(MEMORY_BANK_2 + 0x2000, 0x2000);
                                        }
                                    }
                                    if (activeBank4 != newBank)
                                    {
                                        if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                                        {
                                            memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                        }
                                        activeBank4 = newBank;
                                    }
                                }
                            }
                        }
                    }
                    break;
				
                // ASCII16 registers: 0x6000 to 0x67FF selects page 1's 16KB bank and 0x7000 to
                // 0x77FF selects page 2's. The written byte is replaced with page 1's ROM byte at
                // the same address.
                case CART_BANKING_ASCII_16K:
                    if (location >= MEMORY_BANK_1 + 0x2000 && location < MEMORY_BANK_1 + 0x2800)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x4000 - 1);
                            // Example: a write at 0x6005 with activeBank1 at 1 restores ROM byte 1
                            // * 0x4000 + 0x005 + 0x2000 = 0x6005, the byte the page showed there.
                            memory.WriteByte(location, programROM[activeBank1 * 0x4000 + (location & 0x7FF) + 0x2000]);
                            if (activeBank1 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                                activeBank1 = newBank;
                            }
                        }
                    }
                    if (location >= MEMORY_BANK_1 + 0x3000 && location < MEMORY_BANK_1 + 0x3800)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x4000 - 1);
                            memory.WriteByte(location, programROM[activeBank1 * 0x4000 + (location & 0x7FF) + 0x3000]);
                            if (activeBank2 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                                activeBank2 = newBank;
                            }
                        }
                    }
                    break;
				
                case CART_BANKING_ASCII_16K_SRAM:
                    // ASCII16+SRAM: an SRAM select mirrors the 2KB SRAM eight times across the
                    // 16KB page and marks that page's bank as -1. activeSRAM prevents the copy
                    // from being repeated.
                    if (location >= MEMORY_BANK_1 + 0x2000 && location < MEMORY_BANK_1 + 0x2800)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x4000 - 1);
                            bool newSRAM = (memory.ReadByte(location) & sramMask) == sramMask;
                            // When page 1 shows SRAM, the restored byte comes from the SRAM at the
                            // same 2KB offset.
                            memory.WriteByte(location, activeBank1 == -1 ? sram.ReadByte(location & 0x7FF) : programROM[activeBank1 * 0x4000 + (location & 0x7FF) + 0x2000]);
                            if (newSRAM)
                            {
                                if (!activeSRAM)
                                {
                                    memory.WriteArray(MEMORY_BANK_1 + 0x0000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x0800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x1000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x1800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x2000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x2800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x3000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_1 + 0x3800, sram.cell, 0x00000, 0x0800);
                                    activeBank1 = -1;
                                    activeSRAM = true;
                                }
                            }
                            else
                            {
                                if (activeSRAM)
                                {
                                    activeSRAM = false;
                                }

                                if (activeBank1 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x4000, 0x4000);
                                    activeBank1 = newBank;
                                }
                            }
                        }
                    }
                    if (location >= MEMORY_BANK_1 + 0x3000 && location < MEMORY_BANK_1 + 0x3800)
                    {
                        if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x4000 - 1);
                            bool newSRAM = (memory.ReadByte(location) & sramMask) == sramMask;

                            memory.WriteByte(location, activeBank1 == -1 ? sram.ReadByte(location & 0x7FF) : programROM[activeBank1 * 0x4000 + (location & 0x7FF) + 0x3000]);
                            if (newSRAM)
                            {
                                if (!activeSRAM)
                                {
                                    memory.WriteArray(MEMORY_BANK_2 + 0x0000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x0800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x1000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x1800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x2000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x2800, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x3000, sram.cell, 0x00000, 0x0800);
                                    memory.WriteArray(MEMORY_BANK_2 + 0x3800, sram.cell, 0x00000, 0x0800);
                                    memory.SetReadWrite(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                                    activeBank2 = -1;
                                    activeSRAM = true;
                                }
                            }
                            else
                            {
                                // Leaving SRAM in page 2 saves the first 2KB mirror at 0x8000 back
                                // into sram before the ROM bank is copied in.
                                if (activeSRAM)
                                {
                                    sram.WriteArray(0, memory.cell, 0x8000, 0x0800);
                                    memory.SetReadOnly(MEMORY_BANK_2, MEMORY_BANK_SIZE);
                                    activeSRAM = false;
                                }
                                if (activeBank2 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x4000, 0x4000);
                                    activeBank2 = newBank;
                                }
                            }
                        }
                    }
                    break;
				                
                // Konami4 registers share their windows: writes anywhere in 0x6000 to 0x7FFF
                // select the 0x6000 bank, in 0x8000 to 0x9FFF the 0x8000 bank, and in 0xA000 to
                // 0xBFFF the 0xA000 bank. The 0x4000 window never changes here.
                case CART_BANKING_KONAMI4:
                    if (location >= MEMORY_BANK_1 + 0x2000 && location < MEMORY_BANK_3)
                    {
                        int newBank = memory.ReadByte(location) & (programROM.Length / 0x2000 - 1);

                        if (location < MEMORY_BANK_2 && ((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            memory.WriteByte(location, programROM[activeBank2 * 0x2000 + (location & 0x1FFF)]);
                            if (activeBank2 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                activeBank2 = newBank;
                            }
                        }
                        else if (location < MEMORY_BANK_2 + 0x2000 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                        {
                            if (activeBank3 != -1)
                            {
                                memory.WriteByte(location, programROM[activeBank3 * 0x2000 + (location & 0x1FFF)]);
                            }
                            if (activeBank3 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                activeBank3 = newBank;
                            }
                        }
                        else if (((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                        {
                            if (activeBank4 != -1)
                            {
                                memory.WriteByte(location, programROM[activeBank4 * 0x2000 + (location & 0x1FFF)]);
                            }
                            if (activeBank4 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                activeBank4 = newBank;
                            }
                        }
                    }
                    break;
                // Konami5 registers are the 2KB areas at 0x5000, 0x7000, 0x9000 and 0xB000, one
                // for each 8KB window. At 0x9000, a value with the low six bits set also turns the
                // SCC area on; any other value turns it off and selects a ROM bank.
                case CART_BANKING_KONAMI5:

                    if (location >= MEMORY_BANK_1 + 0x1000 && location < MEMORY_BANK_2 + 0x3800)
                    {
                        int newBank = memory.ReadByte(location) & (programROM.Length / 0x2000 - 1);

                        if (location >= MEMORY_BANK_1 + 0x1000 && location < MEMORY_BANK_1 + 0x1800 && ((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            memory.WriteByte(location, programROM[activeBank1 * 0x2000 + 0x1000 + (location & 0x7FF)]);

                            if (activeBank1 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_1, programROM, newBank * 0x2000, 0x2000);
                                activeBank1 = newBank;
                            }
                        }
                        else if (location >= MEMORY_BANK_1 + 0x3000 && location < MEMORY_BANK_1 + 0x3800 && ((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x01)
                        {
                            memory.WriteByte(location, programROM[activeBank2 * 0x2000 + 0x1000 + (location & 0x7FF)]);

                            if (activeBank2 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_1 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                activeBank2 = newBank;
                            }
                        }
                        else if (location >= MEMORY_BANK_2 + 0x1000 && location < MEMORY_BANK_2 + 0x1800 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                        {
                            byte temp = memory.ReadByte(location);

                            if (activeBank3 != -1)
                            {
                                memory.WriteByte(location, programROM[activeBank3 * 0x2000 + 0x1000 + (location & 0x7FF)]);
                            }

                            if ((temp & 0x3F) == 0x3F)
                            {
                                if (!scc.bankActive)
                                {
                                    scc.bankActive = true;
                                    activeBank3 = -1;
                                    // Turning the SCC on marks the 0x8000 window as -1 and opens
                                    // 0x9800 to 0x9FFF for writes, while leaving the window's
                                    // bytes in place.
                                    memory.SetReadWrite(0x9800, 0x0800);
                                }
                            }
                            else
                            {
                                if (scc.bankActive)
                                {
                                    scc.bankActive = false;
                                    memory.SetReadOnly(0x9800, 0x0800);
                                }

                                if (activeBank3 != newBank)
                                {
                                    memory.WriteArray(MEMORY_BANK_2, programROM, newBank * 0x2000, 0x2000);
                                    activeBank3 = newBank;
                                }
                            }
                        }
                        else if (scc.bankActive && location >= MEMORY_BANK_2 + 0x1800 && location < MEMORY_BANK_2 + 0x2000 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                        {
                            // While the SCC area is on, writes to 0x9800 to 0x9FFF go to SCC
                            // registers by their low address byte, after the ROM byte is restored
                            // when the window still holds one.
                            if (activeBank3 != -1)
                            {
                                memory.WriteByte(location, programROM[activeBank3 * 0x2000 + 0x0800 + (location & 0x7FF)]);
                            }

                            scc.Write((byte)(location & 0xFF), memory.ReadByte(location));
                        }
                        else if (location >= MEMORY_BANK_2 + 0x3000 && location < MEMORY_BANK_2 + 0x3800 && ((primarySlotRegister >> 4 & 0x03) + ((primarySlotRegister >> 4 & 0x03) == 0x03 ? secondarySlotRegister >> 4 & 0x03 : 0)) == 0x01)
                        {
                            if (activeBank4 != -1)
                            {
                                memory.WriteByte(location, programROM[activeBank4 * 0x2000 + 0x1000 + (location & 0x7FF)]);
                            }

                            if (activeBank4 != newBank)
                            {
                                memory.WriteArray(MEMORY_BANK_2 + 0x2000, programROM, newBank * 0x2000, 0x2000);
                                activeBank4 = newBank;
                            }
                        }
                    }

                    break;
                // The special mapper treats a write to address 0 as a 16KB bank number for page 2,
                // for one program title only.
                case CART_BANKING_SPECIAL:
                    if (programTitle.Equals("Super Lode Runner"))
                    {
                        if (location == 0)
                        {
                            int newBank = memory.ReadByte(location) & (programROM.Length / 0x4000 - 1);
                            if (activeBank1 != newBank)
                            {
                                activeBank1 = newBank;
                                memory.WriteArray(MEMORY_BANK_2, programROM, (uint)(activeBank1 * 0x4000), 0x4000);
                            }
                        }
                    }
                    break;
            }
        }

        public override byte Port_Read(uint index)
        {
            // The Z80 can put extra bits above the port number on the address bus, so only the low
            // byte is matched. Unmatched ports, and matched ones with no value to return, fall
            // through to 0xFF with portReadFix and 0x00 without.
            index &= 0xFF;
            switch (index)
            {
                case MSX_MUSIC_DATA:
                    // Reading the MSX-MUSIC data port is only logged and returns the default
                    // value.
                    Console.WriteLine("MSX-MUSIC read???");
                    break;

                case PORT_VIDEO_0:
                case PORT_VIDEO_1:
                    // Video ports 0x98 and 0x99 become VDP ports 0 and 1.
                    return v9938.Port_Reading((int)index - PORT_VIDEO_0);

                case AY_3_8910_READ:
                    return ay_3_8910.Read();

                case PPI_8255_PORT_A:
                case PPI_8255_PORT_B:
                case PPI_8255_PORT_C:
                    // PPI ports map to 0, 1 and 2 by their distance from 0xA8.
                    return i8255.Reading((byte)(index - PPI_8255_PORT_A));

                case RTC_DATA_REG:
                    return rtc.Read();

                case KANJI_ROM_CLASS_1:
                    if (kanjiROM != null)
                    {
                        // Each read returns the next byte of the current character's 32-byte
                        // pattern; index 0x85 starts at 0x85 * 32 = 0x10A0. The counter goes back
                        // to 0 on the next index write.
                        return kanjiROM[kanjiCharAddress * 32 + kanjiCharByte++];
                    }
                    else
                    {
                        Console.WriteLine("Kanji not available");
                    }
                    break;

                case RAM_BANK_0:
                    // With ramPortFix, the unused upper bits read as 1, so bank 2 reads as 0xFA.
                    // Without it, the stored number is returned as it was written.
                    if (ramPortFix)
                    {
                        return (byte)(ramBankInMemoryBank0 | 0xF8);
                    }
                    else
                    {
                        return ramBankInMemoryBank0;
                    }

                case RAM_BANK_1:
                    if (ramPortFix)
                    {
                        return (byte)(ramBankInMemoryBank1 | 0xF8);
                    }
                    else
                    {
                        return ramBankInMemoryBank1;
                    }

                case RAM_BANK_2:
                    if (ramPortFix)
                    {
                        return (byte)(ramBankInMemoryBank2 | 0xF8);
                    }
                    else
                    {
                        return ramBankInMemoryBank2;
                    }

                case RAM_BANK_3:
                    if (ramPortFix)
                    {
                        return (byte)(ramBankInMemoryBank3 | 0xF8);
                    }
                    else
                    {
                        return ramBankInMemoryBank3;
                    }

                case 0xC0:
                    // Port 0xC0 reads 0xFF only when MSX-MUSIC exists; otherwise it returns the
                    // default value.
                    if (ym2413 != null)
                    {
                        return 0xFF;
                    }
                    break;

                case LIGHT_PEN_STATUS:
                    break;

                default:
                    // Unknown ports are logged in hex and return the default value.
                    Console.WriteLine("Read " + index.ToString("X2"));
                    break;

            }
            return (byte)(portReadFix ? 0xFF : 0x00);
        }

        public override void Port_Write(uint index, byte val)
        {
            // Port writes, masked to the low byte as in Port_Read. Unknown ports are logged to the
            // console.
            index &= 0xFF;
            switch (index)
            {
                case MSX_MUSIC_REGISTER:
                    // MSX-MUSIC uses a register select followed by a data write, the same pattern
                    // as the AY-3-8910 ports.
                    if (ym2413 != null)
                    {
                        ym2413.Select(val);
                    }
                    else
                    {
                        Console.WriteLine("MSX-MUSIC not available");
                    }
                    break;
                case MSX_MUSIC_DATA:
                    if (ym2413 != null)
                    {
                        ym2413.Write(val);
                    }
                    else
                    {
                        Console.WriteLine("MSX-MUSIC not available");
                    }
                    break;

                case PORT_VIDEO_0:
                case PORT_VIDEO_1:
                case PORT_VIDEO_2:
                case PORT_VIDEO_3:
                    // All four video ports go to the VDP as ports 0 to 3.
                    v9938.Port_Writing((int)index - PORT_VIDEO_0, val);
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
                    i8255.Writing((byte)(index - PPI_8255_PORT_A), val);
                    break;

                case RTC_INDEX_REG:
                    rtc.Select(val);
                    break;

                case RTC_DATA_REG:
                    rtc.Write(val);
                    break;

                case KANJI_ROM_CLASS_1_LO:
                    if (kanjiROM != null)
                    {
                        // The low port sets bits 0 to 5 and the high port sets bits 6 to 11 of the
                        // character index, each keeping the other half. Writing 0x02 to the high
                        // port and then 0x05 to the low port gives (2 << 6) | 5 = 0x85.
                        kanjiCharAddress = (kanjiCharAddress & 0xFFC0) | (val & 0x3F);
                        kanjiCharByte = 0;
                    }
                    else
                    {
                        Console.WriteLine("Kanji not available");
                    }
                    break;

                case KANJI_ROM_CLASS_1_HI:
                    if (kanjiROM != null)
                    {
                        kanjiCharAddress = ((val & 0x3F) << 6) | (kanjiCharAddress & 0x3F);
                        kanjiCharByte = 0;
                    }
                    else
                    {
                        Console.WriteLine("Kanji not available");
                    }
                    break;

                case RAM_BANK_0:
                    // RAM bank ports remap through ConfigureMemorySlots with only one bank
                    // changed. With ramPortFix only the low three bits count, so 9 selects bank 1;
                    // without it, 9 is kept and that page reads 0xFF while on RAM.
                    ConfigureMemorySlots(primarySlotRegister, secondarySlotRegister, (byte)(ramPortFix ? val & 7 : val), ramBankInMemoryBank1, ramBankInMemoryBank2, ramBankInMemoryBank3);
                    break;

                case RAM_BANK_1:
                    ConfigureMemorySlots(primarySlotRegister, secondarySlotRegister, ramBankInMemoryBank0, (byte)(ramPortFix ? val & 7 : val), ramBankInMemoryBank2, ramBankInMemoryBank3);
                    break;

                case RAM_BANK_2:
                    ConfigureMemorySlots(primarySlotRegister, secondarySlotRegister, ramBankInMemoryBank0, ramBankInMemoryBank1, (byte)(ramPortFix ? val & 7 : val), ramBankInMemoryBank3);
                    break;

                case RAM_BANK_3:
                    ConfigureMemorySlots(primarySlotRegister, secondarySlotRegister, ramBankInMemoryBank0, ramBankInMemoryBank1, ramBankInMemoryBank2, (byte)(ramPortFix ? val & 7 : val));
                    break;

                case LIGHT_PEN_CONTROL:     // Light pen control -> Gun enable
                    // Light pen control writes are accepted and ignored, so they are not logged.
                    break;
                default:
                    Console.WriteLine("Write " + index.ToString("X2"));
                    break;
            }
        }

        /// <summary>
        /// Says whether the MSX key at a keyboard matrix row and bit is down by mapping it to a
        /// host key. Two checks come first: the control key forced on during boot, and every key
        /// reported up while cassette or disk loading has not started yet.
        /// </summary>
        public bool IsKeyDown(int keyboardLine, int bit)
        {
            // Row 6 bit 1 is the control key in this map. The 7000 ms limit is emulated time from
            // GetCurrentTimeMS, which restarts at 0 after Reset.
            if (ctrlOnBoot && GetCurrentTimeMS() < 7000 && keyboardLine == 6 && bit == 1)  
            {
                return true;
            }
			
			// For cassette and disk media, no key counts as pressed before CheckLoadStart sets
			// loadStarted.
			if (mediaType != 0 && !loadStarted)
			{
				return false;
			}

			Keys key = 0;
            // Rows 0 to 8, each with bits 0 to 7, follow the matrix order below. Any other row
            // leaves key at 0 and reads as up.
            switch (keyboardLine)
            {
                case 0:
                    switch (bit)
                    {
                        case 0: key = Keys.D0; break;
                        case 1: key = Keys.D1; break;
                        case 2: key = Keys.D2; break;
                        case 3: key = Keys.D3; break;
                        case 4: key = Keys.D4; break;
                        case 5: key = Keys.D5; break;
                        case 6: key = Keys.D6; break;
                        case 7: key = Keys.D7; break;
                    }
                    break;
                case 1:
                    switch (bit)
                    {
                        case 0: key = Keys.D8; break;
                        case 1: key = Keys.D9; break;
                        case 2: key = Keys.OemMinus; break;
                        case 3: key = Keys.OemPlus; break;
                        case 4: key = Keys.OemBackslash; break;
                        case 5: key = Keys.OemOpenBrackets; break;
                        case 6: key = Keys.OemCloseBrackets; break;
                        case 7: key = Keys.OemSemicolon; break;
                    }
                    break;
                case 2:
                    switch (bit)
                    {
                        case 0: key = Keys.OemPipe; break;
                        case 1: key = Keys.OemQuotes; break;
                        case 2: key = Keys.OemComma; break;
                        case 3: key = Keys.OemPeriod; break;
                        case 4: key = Keys.OemQuestion; break;
                        case 5: key = Keys.OemTilde; break;
                        case 6: key = Keys.A; break;
                        case 7: key = Keys.B; break;
                    }
                    break;
                case 3:
                    switch (bit)
                    {
                        case 0: key = Keys.C; break;
                        case 1: key = Keys.D; break;
                        case 2: key = Keys.E; break;
                        case 3: key = Keys.F; break;
                        case 4: key = Keys.G; break;
                        case 5: key = Keys.H; break;
                        case 6: key = Keys.I; break;
                        case 7: key = Keys.J; break;
                    }
                    break;
                case 4:
                    switch (bit)
                    {
                        case 0: key = Keys.K; break;
                        case 1: key = Keys.L; break;
                        case 2: key = Keys.M; break;
                        case 3: key = Keys.N; break;
                        case 4: key = Keys.O; break;
                        case 5: key = Keys.P; break;
                        case 6: key = Keys.Q; break;
                        case 7: key = Keys.R; break;
                    }
                    break;
                case 5:
                    switch (bit)
                    {
                        case 0: key = Keys.S; break;
                        case 1: key = Keys.T; break;
                        case 2: key = Keys.U; break;
                        case 3: key = Keys.V; break;
                        case 4: key = Keys.W; break;
                        case 5: key = Keys.X; break;
                        case 6: key = Keys.Y; break;
                        case 7: key = Keys.Z; break;
                    }
                    break;
                case 6:
                    switch (bit)
                    {
                        case 0: key = Keys.LeftShift; break;
                        case 1: key = Keys.LeftControl; break;
                        case 2: key = Keys.LeftAlt; break;
                        case 3: key = Keys.CapsLock; break;
                        // Row 6 bit 4 has no host key and always reads as up.
                        case 4: key = 0; break;
                        case 5: key = Keys.F1; break;
                        case 6: key = Keys.F2; break;
                        case 7: key = Keys.F3; break;
                    }
                    break;
                case 7:
                    switch (bit)
                    {
                        case 0: key = Keys.F4; break;
                        case 1: key = Keys.F5; break;
                        case 2: key = Keys.Escape; break;
                        case 3: key = Keys.Tab; break;
                        case 4: key = Keys.PageUp; break;
                        case 5: key = Keys.Back; break;
                        case 6: key = Keys.PageDown; break;
                        case 7: key = Keys.Enter; break;
                    }
                    break;
                case 8:
                    switch (bit)
                    {
                        case 0: key = Keys.Space; break;
                        case 1: key = Keys.Home; break;
                        case 2: key = Keys.Insert; break;
                        case 3: key = Keys.Delete; break;
                        case 4: key = Keys.Left; break;
                        case 5: key = Keys.Up; break;
                        case 6: key = Keys.Down; break;
                        case 7: key = Keys.Right; break;
                    }
                    break;
            }
            // Number keys also accept the keypad. When the main digit is not pressed, the keypad
            // digit is checked instead, so either one reads as pressed.
            if (key == Keys.D0 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad0;
            if (key == Keys.D1 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad1;
            if (key == Keys.D2 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad2;
            if (key == Keys.D3 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad3;
            if (key == Keys.D4 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad4;
            if (key == Keys.D5 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad5;
            if (key == Keys.D6 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad6;
            if (key == Keys.D7 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad7;
            if (key == Keys.D8 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad8;
            if (key == Keys.D9 && !(keyboard.IsKeyPressed(key))) key = Keys.NumPad9;

            if (key != 0)
            {
                // Left shift falls back to right shift in the same way.
                if (key == Keys.LeftShift && !(keyboard.IsKeyPressed(key))) key = Keys.RightShift;
                return keyboard.IsKeyPressed(key);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Called after each CPU step in Run until loading has started. It acts only when the
        /// program counter reaches 0x10D9, and then feeds the media in according to mediaType.
        /// Every case here sets loadStarted, so it acts once per boot, and loadEnded decides
        /// whether CheckLoading takes over.
        /// </summary>
        private void CheckLoadStart()
        {
            uint pc = cpu.ProgramCounter();
            if (pc == 0x10D9)
            {
                switch (mediaType)
                {
                    case 100:
                        // Media 100 images start with a seven-byte header holding the load address
                        // in bytes 1 and 2 and the start address in bytes 5 and 6, low byte first.
                        // The rest is copied to the load address and the CPU jumps to the start.
                        // Bytes 0x00 and 0x90 at positions 1 and 2 give 0x9000.
                        uint basAddress = (uint)(programROM[0x02] << 8) + programROM[0x01];
                        uint execAddress = (uint)(programROM[0x06] << 8) + programROM[0x05];

                        memory.WriteArray(basAddress, programROM, 7, (int)(programROM.Length - 7));

                        cpu.ProgramCounter(execAddress);
                        loadStarted = true;
                        loadEnded = true;
                        break;

                    case 101:
                        // Media 101 images are copied to 0x8000 in full, and the words at 0xF6C2,
                        // 0xF6C4 and 0xF6C6 are set to the end address, 0x8000 plus the length.
                        // Byte 0x8000 is cleared, "run" and a carriage return go to 0xFBF0, and
                        // the word at 0xF3F8 moves on by 4, the length of that text.
                        memory.WriteArray(MEMORY_BANK_2, programROM);
                        memory.WriteWord(0xF6C2, (ushort)(0x8000 + programROM.Length));
                        memory.WriteWord(0xF6C4, (ushort)(0x8000 + programROM.Length));
                        memory.WriteWord(0xF6C6, (ushort)(0x8000 + programROM.Length));
                        memory.WriteByte(MEMORY_BANK_2, 0);
                        memory.WriteByte(0xFBF0, (byte)'r');
                        memory.WriteByte(0xFBF1, (byte)'u');
                        memory.WriteByte(0xFBF2, (byte)'n');
                        memory.WriteByte(0xFBF3, (byte)0x0D);
                        memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 4));
                        loadStarted = true;
                        loadEnded = false;
                        break;

                    case 1:
                        switch (loadCommand)
                        {
                            // bload skips eight bytes, searches for the next marker and skips it,
                            // then reads a six-byte header with the load, end and start addresses,
                            // low byte first. It copies end - load + 1 bytes and jumps to the
                            // start: load 0x9000 with end 0x90FF copies 0x100 bytes. tapePosition
                            // is left just past the data.
                            case COMMAND_BLOAD:
                                tapePosition += 8;
                                while (!(programROM[tapePosition] == 0x1F && programROM[tapePosition + 1] == 0xA6 && programROM[tapePosition + 2] == 0xDE && programROM[tapePosition + 3] == 0xBA && programROM[tapePosition + 4] == 0xCC && programROM[tapePosition + 5] == 0x13 && programROM[tapePosition + 6] == 0x7D && programROM[tapePosition + 7] == 0x74))
                                {
                                    tapePosition++;
                                }

                                tapePosition += 8;
                                uint tapeBasAddress = (uint)(programROM[tapePosition + 1] << 8) + programROM[tapePosition];
                                uint tapeEndAddress = (uint)(programROM[tapePosition + 3] << 8) + programROM[tapePosition + 2];
                                uint tapeExecAddress = (uint)(programROM[tapePosition + 5] << 8) + programROM[tapePosition + 4];

                                memory.WriteArray(tapeBasAddress, programROM, tapePosition + 6, tapeEndAddress - tapeBasAddress + 1);

                                cpu.ProgramCounter(tapeExecAddress);
                                tapePosition = tapePosition + 6 + tapeEndAddress - tapeBasAddress + 1;
                                break;

                            case COMMAND_CLOAD:
                                // cload and run put their text and a carriage return at 0xFBF0 and
                                // move the word at 0xF3F8 on by the number of bytes placed: 6 for
                                // cload and 10 for run"cas:".
                                memory.WriteByte(0xFBF0, (byte)'c');
                                memory.WriteByte(0xFBF1, (byte)'l');
                                memory.WriteByte(0xFBF2, (byte)'o');
                                memory.WriteByte(0xFBF3, (byte)'a');
                                memory.WriteByte(0xFBF4, (byte)'d');
                                memory.WriteByte(0xFBF5, (byte)0x0D);

                                memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 6));
                                break;

                            case COMMAND_RUN:
                                memory.WriteByte(0xFBF0, (byte)'r');
                                memory.WriteByte(0xFBF1, (byte)'u');
                                memory.WriteByte(0xFBF2, (byte)'n');
                                memory.WriteByte(0xFBF3, (byte)'\"');
                                memory.WriteByte(0xFBF4, (byte)'c');
                                memory.WriteByte(0xFBF5, (byte)'a');
                                memory.WriteByte(0xFBF6, (byte)'s');
                                memory.WriteByte(0xFBF7, (byte)':');
                                memory.WriteByte(0xFBF8, (byte)'\"');
                                memory.WriteByte(0xFBF9, (byte)0x0D);

                                memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 10));
                                break;
                        }
                        // For cassettes loadEnded stays false, so CheckLoading handles the tape
                        // reads that follow.
                        loadStarted = true;
                        loadEnded = false;
                        break;

                    case 2:
                        // exec text is placed as given, followed by a carriage return, and the
                        // word at 0xF3F8 moves on by its length plus 2. Otherwise run"name" is
                        // built around runCommand and the word moves on by its length plus 6:
                        // runCommand GAME gives run"GAME" plus a return, 10 bytes.
                        if (execCommand != null)
                        {
                            for (uint i = 0; i < execCommand.Length; i++)
                            {
                                memory.WriteByte((uint)(0xFBF0 + i), (byte)execCommand[(int)i]);
                            }
                            memory.WriteByte((uint)(0xFBF0 + execCommand.Length), 0x0D);
							memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + execCommand.Length + 2));
							// execCommand is cleared after use, so a later boot falls into the run
							// branch.
							execCommand = null;
                        }
						else
						{
							memory.WriteByte(0xFBF0, (byte)'r');
							memory.WriteByte(0xFBF1, (byte)'u');
							memory.WriteByte(0xFBF2, (byte)'n');
							memory.WriteByte(0xFBF3, (byte)'\"');
							for (uint i = 0; i < runCommand.Length; i++)
							{
								memory.WriteByte((uint)(0xFBF4 + i), (byte)runCommand[(int)i]);
							}
							memory.WriteByte((uint)(0xFBF4 + runCommand.Length), (byte)'\"');
							memory.WriteByte((uint)(0xFBF4 + runCommand.Length + 1), 0x0D);
							memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + runCommand.Length + 6));
						}

                        loadStarted = true;
                        loadEnded = true;
                        break;
                }
            }
        }
        
        /// <summary>
        /// Called after each CPU step in Run once loading has started and until it ends. It takes
        /// over routines at fixed program counter values by doing their work and returning to the
        /// caller itself. Nothing here sets loadEnded, so once the hooks are active they keep
        /// watching every step.
        /// </summary>
        private void CheckLoading()
        {
            if (mediaType == 1)
            {
                switch (cpu.ProgramCounter())
                {
                    case 0x00E1:
                        // At 0x00E1 the tape moves past the next marker and the routine returns
                        // with carry clear. At the end of the image, carry is set and the
                        // routine's own code carries on.
                        if (tapePosition >= programROM.Length)
                        {
                            ((ZilogZ80)cpu).SetFlag_Carry();
                            break;
                        }

                        while (!(programROM[tapePosition] == 0x1F && programROM[tapePosition + 1] == 0xA6 && programROM[tapePosition + 2] == 0xDE && programROM[tapePosition + 3] == 0xBA && programROM[tapePosition + 4] == 0xCC && programROM[tapePosition + 5] == 0x13 && programROM[tapePosition + 6] == 0x7D && programROM[tapePosition + 7] == 0x74))
                        {
                            tapePosition++;
                        }
                        tapePosition += 8;

                        // The return address is popped into the program counter, as a return
                        // instruction would do, so the routine's own code does not run.
                        cpu.ProgramCounter((uint)((ZilogZ80)cpu).POP_Word());
                        ((ZilogZ80)cpu).ClearFlag_Carry();
                        break;

                    case 0x00E4:
                        // At 0x00E4 the next tape byte goes to register A with carry clear, or
                        // carry is set past the end, and then the routine returns. The position is
                        // logged every 16 bytes.
                        if (tapePosition >= programROM.Length)
                        {
                            ((ZilogZ80)cpu).SetFlag_Carry();
                        }
                        else
                        {
                            ((ZilogZ80)cpu).registerA = programROM[tapePosition++];
							if ((tapePosition & 0xF) == 0)
							{
								Console.WriteLine(tapePosition.ToString("X4"));
							}
                            ((ZilogZ80)cpu).ClearFlag_Carry();
                        }

                        cpu.ProgramCounter((uint)((ZilogZ80)cpu).POP_Word());
                        break;
                    case 0x10D9:
                        // After a cload, "run" and a carriage return are placed from 0xFBF2 once,
                        // and loadCommand is cleared so this does not happen again.
                        if (loadCommand == COMMAND_CLOAD)
                        {
                            memory.WriteByte(0xFBF2, (byte)'r');
                            memory.WriteByte(0xFBF3, (byte)'u');
                            memory.WriteByte(0xFBF4, (byte)'n');
                            memory.WriteByte(0xFBF5, (byte)0x0D);
                            memory.WriteWord(0xF3F8, (ushort)(memory.ReadWord(0xF3F8) + 10));
                            loadCommand = 0;
                        }
                        break;
                }
            }
            else if (((primarySlotRegister >> 2 & 0x03) + ((primarySlotRegister >> 2 & 0x03) == 0x03 ? secondarySlotRegister >> 2 & 0x03 : 0)) == 0x00)
            {
                // The remaining hooks apply only while page 1 is on slot 0, the BASIC ROM. Of the
                // cases in CheckLoadStart, only 101 leaves loadEnded false for non-cassette media.
                switch (cpu.ProgramCounter())
                {
                    case 0x6EC6:
                        // For media 101, HL + 1 starts the quoted file name, which is read up to
                        // the closing quote. After it, each comma is followed by one option: byte
                        // 0x52 is skipped, 0x53 sends the data to video memory, 0x0C starts a
                        // two-byte offset (low byte first) to add, and 0xF2 then 0x0C a two-byte
                        // offset to subtract.
                        if (mediaType != 101)
                        {
                            break;
                        }

                        ushort address = ((ZilogZ80)cpu).registerHL;

                        address++;
                        fileName = "";
                        while (memory.ReadByte(address) != '\"')
                        {
                            fileName = fileName + ((char)memory.ReadByte(address));
                            address++;
                        }

                        toVDP = false;
                        offset = 0;

                        address++; // jump last "

                        while (memory.ReadByte(address) == 0x2C) // repeat while equal ",".
                        {
                            address++;
                            if (memory.ReadByte(address) == 0x52)
                            {
                                address++;
                            }
                            else if (memory.ReadByte(address) == 0x53)
                            {
                                toVDP = true;
                                address++;
                            }
                            else if (memory.ReadByte(address) == 0x0C)
                            {
                                offset = (ushort)(memory.ReadByte(address + 1) + memory.ReadByte(address + 2) * 256);
                                negativeOffset = false;
                                address += 3;
                            }
                            else if (memory.ReadByte(address) == 0xF2 && memory.ReadByte(address + 1) == 0x0C)
                            {
                                address++;
                                offset = (ushort)(memory.ReadByte(address + 1) + memory.ReadByte(address + 2) * 256);
                                negativeOffset = true;
                                address += 3;
                            }
                        }

                        // The address after the last option is kept, so the 0x6CF3 hook can resume
                        // there.
                        nextCMD = address;
                        break;

                    case 0x7014:
                        // Downloads the named file and reads its seven-byte header as in
                        // CheckLoadStart, moving both addresses by the offset. The data goes to
                        // video memory or to RAM, and for RAM loads the start address is stored at
                        // 0xFCBF. The CPU then jumps to 0x6EF4. loadTime is set to 16 per byte, so
                        // a 1000-byte file gives 16000.
                        byte[] content = null;

                        content = Downloader.Load("MSX/" + programTitle + "/" + fileName, 0);
                        // A missing file leaves everything unchanged, and the ROM routine
                        // continues at this address.
                        if (content == null) break;

                        loadTime = content.Length * 16;

                        uint basAddress = (uint)(content[2] << 8) + content[1];
                        execAddress = (ushort)((content[6] << 8) + content[5]);

                        if (offset != 0)
                        {
                            if (negativeOffset)
                            {
                                basAddress = basAddress - offset;
                                execAddress = (ushort)(execAddress - offset);
                            }
                            else
                            {
                                basAddress = basAddress + offset;
                                execAddress = (ushort)(execAddress + offset);
                            }
                        }

                        if (toVDP)
                        {
                            for (int i = 0; i < content.Length - 7; i++)
                            {
                                v9938.videoMemory[i + basAddress] = content[i + 7];
                            }
                            cpu.ProgramCounter(0x6EF4);
                            break;
                        }
                        else
                        {
                            memory.WriteArray(basAddress, content, 7, (int)(content.Length - 7));
                        }

                        memory.WriteWord(0xFCBF, execAddress);

                        cpu.ProgramCounter(0x6EF4);
                        break;

                    case 0x6EF7:
                        // While loadTime is above zero, each pass through 0x6EF7 is sent back to
                        // 0x6EF4 and the counter drops by one, so the load takes emulated time in
                        // proportion to the file size.
                        if (loadTime > 0)
                        {
                            loadTime--;
                            cpu.ProgramCounter(0x6EF4);
                        }
                        break;

                    // Pushes 0x4601 and then nextCMD, so the next return goes to nextCMD and the
                    // one after it goes to 0x4601.
                    case 0x6CF3:
                        ((ZilogZ80)cpu).PUSH(0x4601);
                        ((ZilogZ80)cpu).PUSH(nextCMD);
                        break;

                    // Same as the 0x6CF3 hook, but the resume address is the current HL.
                    case 0x6F06:
                        ((ZilogZ80)cpu).PUSH(0x4601);
                        ((ZilogZ80)cpu).PUSH(((ZilogZ80)cpu).registerHL);
                        break;

                    case 0x47A7:
                        // For media 101, when the zero flag is clear, a file name is read from HL
                        // + 1 up to a quote or a zero byte. The file replaces the program at
                        // 0x8000, the end words are set from its length, 0xF6C0 is set to 0x8001,
                        // and execution resumes at 0x479E with the zero flag set.
                        if (mediaType != 101)
                        {
                            break;
                        }

                        if (!((ZilogZ80)cpu).GetFlag_Zero())
                        {
                            address = ((ZilogZ80)cpu).registerHL;

                            address++;
                            fileName = "";
                            while (memory.ReadByte(address) != 0x22 && memory.ReadByte(address) != 0x00)
                            {
                                fileName = fileName + ((char)(memory.ReadByte(address)));
                                address++;
                            }

                            content = Downloader.Load("MSX/" + programTitle + "/" + fileName, 0);
                            if (content == null) break;
                            memory.WriteArray(MEMORY_BANK_2, content);

                            memory.WriteWord(0xF6C2, (ushort)(0x8000 + content.Length));
                            memory.WriteWord(0xF6C4, (ushort)(0x8000 + content.Length));
                            memory.WriteWord(0xF6C6, (ushort)(0x8000 + content.Length));
                            memory.WriteWord(0xF6C0, 0x8001);
                            memory.WriteByte(MEMORY_BANK_2, 0);
                            ((ZilogZ80)cpu).SetFlag_Zero();
                            cpu.ProgramCounter(0x479E);
                        }
                        break;

                    case 0x6B46:
                        // Jumps from 0x6B46 straight to 0x6B49, skipping the three bytes in
                        // between.
                        cpu.ProgramCounter(0x6B49);
                        break;
                }
            }
        }

        /// <summary>
        /// Loads disk number disk (1-based) from the Download element's files list and makes it
        /// active. Asking for the active disk, or for a file that does not download, changes
        /// nothing. init is true for option clicks, where it can request a reset and, with all
        /// disks writeable, clears saved sectors; SetSnapshot passes false.
        /// </summary>
        public void ActivateDisk(int disk, bool init)
        {
            if (activeDisk == disk) return;
            var files = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",");
            byte[] content = Downloader.Load("MSX/" + programTitle + "/" + Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",")[disk - 1], 0);
            if (content == null) return;

            // The options act as a radio group: only the chosen disk's option is enabled.
            if (disk1 != null) disk1.Enabled = (disk == 1);
            if (disk2 != null) disk2.Enabled = (disk == 2);
            if (disk3 != null) disk3.Enabled = (disk == 3);
            if (disk4 != null) disk4.Enabled = (disk == 4);
            if (disk5 != null) disk5.Enabled = (disk == 5);
            if (disk6 != null) disk6.Enabled = (disk == 6);
            if (disk7 != null) disk7.Enabled = (disk == 7);
            if (disk8 != null) disk8.Enabled = (disk == 8);

            // With a from,to rule, any change other than that exact pair is treated as init false,
            // which drops the reset and keeps saved sectors.
            if (resetOnDiskChangeFrom != 0)
            {
                if (resetOnDiskChangeFrom != activeDisk || resetOnDiskChangeTo != disk)
                {
                    init = false;
                }
            }

            activeDisk = disk;
			
            // A fresh Diskette is built from the downloaded bytes each time, so sectors written
            // earlier exist only in overwritten until UpdateDisk copies them back.
            diskette = new Diskette();
            if (!diskette.Create(content)) return;

            // A single writeable disk always gets its saved sectors back. With all disks
            // writeable, an option click clears the saved list so every image starts from its
            // downloaded contents, and otherwise the sectors are reapplied.
            if (writeableDisk == activeDisk)
            {
                UpdateDisk(activeDisk);
            }
            else if (writeableDisk == int.MaxValue && activeDisk > 0)
            {
                if (init)
                {
                    overwritten.Clear();
                }
                else if (disk == activeDisk)
                {
                    UpdateDisk(activeDisk);
                }
            }

            // The reset is only marked here; Run carries it out after the current frame.
            if (init && resetOnDiskChange)
            {
                pendReset = true;
            }
        }

        /// <summary>
        /// Records the current 512 bytes of a written sector so the write survives disk changes and
        /// snapshots. An existing entry with the same disk, side, track and sector is updated in
        /// place rather than added again.
        /// </summary>
        public void OverwriteDisk(int disk, int side, int track, int sector)
        {
            Diskette.OverwrittenSector os = null;
            for (int i = 0; i < overwritten.Count(); i++)
            {
                if (disk == overwritten[i].disk && side == overwritten[i].side && track == overwritten[i].track && sector == overwritten[i].sector)
                {
                    os = overwritten[i];
                }
            }

            if (os == null)
            {
                os = new Diskette.OverwrittenSector();
                os.disk = disk;
                os.side = side;
                os.track = track;
                os.sector = sector;
                overwritten.Add(os);
            }

            Array.Copy(diskette.side[side].track[track].sector[sector].data, 0, os.data, 0, 512);
        }

        /// <summary>
        /// Copies every saved sector of the given disk onto the current image, and does nothing
        /// before a diskette exists.
        /// </summary>
        public void UpdateDisk(int disk)
        {
            if (diskette != null)
            {
                for (int i = 0; i < overwritten.Count(); i++)
                {
                    if (disk == overwritten[i].disk)
                    {
                        Array.Copy(overwritten[i].data, 0, diskette.side[overwritten[i].side].track[overwritten[i].track].sector[overwritten[i].sector].data, 0, 512);
                    }
                }
            }
        }

        /// <summary>
        /// Carries out the reset requested after a disk change. It clears the cycle count, sets the
        /// CPU state, resets MSX-MUSIC and maps slot 0 with RAM bank 0 in every page. Loading flags
        /// are cleared except for disk media, so cassette and file hooks run again from boot.
        /// </summary>
        private void Reset()
        {
            cpu.totalCyclesSpent = 0;
            cpu.ChangeState(1);
            if (ym2413 != null)
            {
                ym2413.Reset();
            }
            // Pages already on slot 0 are not rebuilt, because ConfigureMemorySlots acts only on
            // changes.
            ConfigureMemorySlots(0, 0, 0, 0, 0, 0);
            if (mediaType != 2)
            {
                loadStarted = false;
                loadEnded = false;
            }
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Runs one frame: the CPU is stepped until the frame's cycle budget is spent, and each
        /// step's cycles are fed to the VDP (three times as many), the sound chips and the floppy
        /// controller. Cycles the last step goes over the budget are not carried into the next
        /// frame. A requested reset is carried out after the loop.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run()) return false;

            int cyclesLeft = pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;
            while (cyclesLeft > 0)
            {
                if (!cpu.Run()) return false;
                cyclesLeft -= cpu.cyclesSpent;

                v9938.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                ay_3_8910.Run(cpu.cyclesSpent);
                if (scc != null) scc.Run(cpu.cyclesSpent);
                if (ym2413 != null) ym2413.Run(cpu.cyclesSpent);
                if (floppyDiskController != null) floppyDiskController.Run(cpu.cyclesSpent);

                // Loading hooks check the program counter after every step, and cartridges need
                // none.
                if (mediaType != 0)
                {
                    if (!loadStarted)
                    {
                        CheckLoadStart();
                    }
                    else if (!loadEnded)
                    {
                        CheckLoading();
                    }
                }
            }

            if (pendReset)
            {
                pendReset = false;
                Reset();
            }
            return true;
        }

        /// <summary>
        /// Steps the same way as Run, but stops early when the debugger reports a break under
        /// either of the two CPU state conditions. A pending reset is not carried out here.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) return false;

            int cyclesLeft = pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;
            while (cyclesLeft > 0)
            {
                if (!cpu.Run()) return false;
                cyclesLeft -= cpu.cyclesSpent;

                v9938.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                ay_3_8910.Run(cpu.cyclesSpent);
                if (scc != null) scc.Run(cpu.cyclesSpent);
                if (ym2413 != null) ym2413.Run(cpu.cyclesSpent);
                if (floppyDiskController != null) floppyDiskController.Run(cpu.cyclesSpent);

                if (mediaType != 0)
                {
                    if (!loadStarted)
                    {
                        CheckLoadStart();
                    }
                    else if (!loadEnded)
                    {
                        CheckLoading();
                    }
                }

                if (cpu.state == 32 && cpu.pendingState != 16)
                {
                    if (debugger.CheckBreak()) break;
                }
                else if (cpu.state != 32 && cpu.pendingState == 32 && debugger.CheckBreak())
                {
                    break;
                }
            }
            return true;
        }

        public override bool Terminate()
        {
            if (!base.Terminate()) return false;
            return true;
        }

        /// <summary>
        /// A disk image held as sides of tracks of 512-byte sectors.
        /// </summary>
        public class Diskette
        {
            public List<Side> side = new List<Side>();

            public class Side
            {
                public List<Track> track = new List<Track>();
            }

            public class Track
            {
                public List<Sector> sector = new List<Sector>();
            }

            public class Sector
            {
                public byte[] data = new byte[512];
            }

            /// <summary>
            /// Saved copy of a written sector, keyed by disk, side, track and sector. Its snapshot
            /// methods read and write the fields in that order, followed by the 512 data bytes.
            /// </summary>
            public class OverwrittenSector
            {
                public int disk;
                public int side;
                public int track;
                public int sector;
                public byte[] data = new byte[512];

                public bool GetSnapshot(Snapshot snapshot)
                {
                    snapshot.Write(disk);
                    snapshot.Write(side);
                    snapshot.Write(track);
                    snapshot.Write(sector);
                    snapshot.Write(data);
                    return true;
                }

                public bool SetSnapshot(Snapshot snapshot)
                {
                    disk = snapshot.ReadInt();
                    side = snapshot.ReadInt();
                    track = snapshot.ReadInt();
                    sector = snapshot.ReadInt();
                    snapshot.ReadBytes(data);
                    return true;
                }
            }

            /// <summary>
            /// Accepts only the listed image sizes. 180KB is 1 side of 40 tracks of 9 sectors of
            /// 512 bytes, 184320 bytes, and 720KB is 2 x 80 x 9 x 512 = 737280. Any other size
            /// returns false with nothing built.
            /// </summary>
            public bool Create(byte[] data)
            {
                int nsides = 0;
                int ntracks = 0;
                int nsectors = 0;

                switch (data.Length)
                {
                    case 180 * 1024:        //MSXDOS 180KB
                        nsides = 1;
                        ntracks = 40;
                        nsectors = 9;
                        break;
                    case 360 * 1024:        //MSXDOS 360KB
                        nsides = 1;
                        ntracks = 80;
                        nsectors = 9;
                        break;
                    case 720 * 1024:     //MSXDOS 720KB
                        nsides = 2;
                        ntracks = 80;
                        nsectors = 9;
						break;
					case 720 * 1024 + 1:     //MSXDOS 720KB + 1
						nsides = 2;
						ntracks = 80;
						nsectors = 9;
                        break;
                    case 724 * 1024:     //724KB
                        nsides = 2;
                        ntracks = 80;
                        nsectors = 9;
                        break;
                    default:
                        return false;
                }

                for (int h = 0; h < nsides; h++)
                {
                    Side side = new Side();
                    this.side.Add(side);
                    for (int t = 0; t < ntracks; t++)
                    {
                        Track track = new Track();
                        side.track.Add(track);
                        for (int s = 0; s < nsectors; s++)
                        {
                            Sector sector = new Sector();
                            track.sector.Add(sector);
                        }
                    }
                }

                // For an odd length (720KB + 1) the data starts at offset 1, skipping the first
                // byte. A 724KB image uses only its first 720KB.
                int x = data.Length % 2;
                // Sectors are read track by track, with both sides of a track taken before the
                // next track. In a two-sided image, side 1 track 0 sector 0 starts at 9 * 512 =
                // 4608.
                for (int t = 0; t < ntracks; t++)
                {
                    for (int h = 0; h < nsides; h++)
                    {
                        for (int s = 0; s < nsectors; s++)
                        {
                            Sector sector = this.side[h].track[t].sector[s];
                            // Each copy is checked against the data length first, and the method
                            // returns false if a sector would run past the end.
                            if (x + 512 > data.Length)
                            {
                                return false;
                            }
                            Array.Copy(data, x, sector.data, 0, 512);
                            x += 512;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Finds a sector by a linear number, counting all tracks of side 0 before side 1;
            /// Create reads the image in a different, interleaved order. With 9 sectors per track,
            /// id 9 is side 0 track 1 sector 0. The track count comes from side 0, and a number
            /// past the last sector gives null.
            /// </summary>
            private Sector GetSector(int id)
            {
                for (int h = 0; h < side.Count; h++)
                {
                    for (int t = 0; t < side[0].track.Count; t++)
                    {
                        for (int s = 0; s < side[h].track[t].sector.Count; s++)
                        {
                            if (id == 0)
                            {
                                return side[h].track[t].sector[s];
                            }
                            id--;
                        }
                    }
                }
                return null;
            }
        }
    }
}
