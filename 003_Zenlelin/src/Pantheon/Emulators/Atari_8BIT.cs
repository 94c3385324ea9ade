/*
 * Emulates an Atari 8-bit computer on top of the Device base class. Initialize loads a built-in OS
 * ROM (XL with optional BASIC, or the older Rev.B image) into a 64K Memory, places the program
 * medium (cassette, diskette, banked cartridge or prepared RAM executable), then builds the CPU,
 * ANTIC with its GTIA, POKEY and PIA. Run spends one frame's CPU cycle budget, feeding each
 * instruction's cycles to ANTIC, POKEY and PIA. Memory hooks send I/O-page accesses to the chips
 * and trigger cartridge bank switches, while Check_SubroutineCall intercepts OS entry points and
 * serves disk, cassette and executable data from programROM, using programROM_ReadPos as the
 * shared cursor. GetSnapshot and SetSnapshot write and read the same fields in the same order, so
 * they must be changed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Device implementation for the Atari 8-bit family; the XL/800 choice and every loading tweak
    /// come from attributes of programElem, read in the constructor and in Initialize.
    /// </summary>
    public class Atari_8BIT : Device
    {
        /// <summary>
        /// Created in Initialize after the memory contents are in place; GetDataBlock and the
        /// snapshot methods assume it is non-null.
        /// </summary>
        public ANTIC antic;
        /// <summary>
        /// Not built separately: it is taken from antic.gtia, so this GTIA is the one ANTIC owns
        /// and drives.
        /// </summary>
        public GTIA gtia;
        /// <summary>
        /// Gets the 0xD200 page routed to it by Memory_Reading and Memory_Writing, and is handed to
        /// ANTIC through antic.pokey.
        /// </summary>
        public POKEY pokey;
        /// <summary>
        /// Covers the 0xD300 page; it is advanced by the same cycle count as POKEY in Run and
        /// Debug.
        /// </summary>
        public PIA_6520 pia;

        /// <summary>
        /// Console buttons; OptionPressed and OptionReleased address them by their 1-based position
        /// in the GetOptions list (start 1, select 2, option 3).
        /// </summary>
        public Option start;
        public Option select;
        /// <summary>
        /// Besides the user, Initialize holds this pressed when bootWithoutBasic is set, and the
        /// first SIOV call in Check_SubroutineCall releases it.
        /// </summary>
        public Option option;
        /// <summary>
        /// Created in the constructor, so it sits at position 4 of GetOptions.
        /// </summary>
        public Option help;
        /// <summary>
        /// Created in Initialize only when the Controller element has an "inverse" attribute, whose
        /// value serves as both label and description; when null, every later option moves up one
        /// position.
        /// </summary>
        public Option inverse;

        #region Constants

        /// <summary>
        /// Written as the first two snapshot bytes and checked by CheckSnapshot, so changing either
        /// value makes existing snapshots be rejected.
        /// </summary>
        private const byte DEVICE_ID = 3;
        private const byte RELEASE = 4;
        /// <summary>
        /// Set in Initialize from the GTIA video standard and used only by GetCurrentTimeMS; it
        /// stays 0 before Initialize, and GetCurrentTimeMS returns early in that state because cpu
        /// is null.
        /// </summary>
        private int CPU_CLOCK;
        /// <summary>
        /// NTSC: 1792080 cycles per second / 60 frames = 29868 cycles, the per-frame budget used by
        /// Run and Debug.
        /// </summary>
        private const int CPU_CLOCK_NTSC = 1792080;
        private const int CPU_CYCLES_PER_FRAME_NTSC = 29868;
        /// <summary>
        /// PAL: 1778400 cycles per second / 50 frames = 35568 cycles per frame.
        /// </summary>
        private const int CPU_CLOCK_PAL = 1778400;
        private const int CPU_CYCLES_PER_FRAME_PAL = 35568;
        

        // Memory
        private const uint MEMORY_START = 0x0000;
        /// <summary>
        /// Full 64K address space; it sizes the Memory and is the range handed to the CPU
        /// disassembler.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x10000;
        private const uint RAM_START = 0x0000;
        private const uint RAM_AMOUNT = 0x4000;
        private const uint CART_START = 0xF20F;
        private const uint CART_INIT = 0xF239;
        /// <summary>
        /// The 8K cartridge window is 0xA000-0xBFFF and the 16K window is 0x8000-0xBFFF, so both
        /// end at 0xBFFF and the 16K one contains the 8K one.
        /// </summary>
        private const uint ROM_CARTRIDGE_8K_START = 0xA000;
        private const uint ROM_CARTRIDGE_8K_AMOUNT = 0x2000;
        private const uint ROM_CARTRIDGE_16K_START = 0x8000;
        private const uint ROM_CARTRIDGE_16K_AMOUNT = 0x4000;

        // ROM Rev 2 / 800XL
        public const uint ROM_START = 0xD800;
        /// <summary>
        /// 0xD800-0xFFFF; the four sub-areas below add up exactly to it: 0x800 + 0x400 + 0x400 +
        /// 0x1800 = 0x2800.
        /// </summary>
        public const uint ROM_AMOUNT = 0x2800;
        public const uint ROM_FLOAT_START = 0xD800;
        public const uint ROM_FLOAT_AMOUNT = 0x800;
        public const uint ROM_CHARSET_START = 0xE000;
        public const uint ROM_CHARSET_AMOUNT = 0x400;
        public const uint ROM_VECTORS_START = 0xE400;
        public const uint ROM_VECTORS_AMOUNT = 0x400;
        public const uint ROM_SYSTEM_START = 0xE800;
        public const uint ROM_SYSTEM_AMOUNT = 0x1800;

        // ROM Extension
        public const uint ROM2_SYSTEM_START = 0xC000;
        /// <summary>
        /// The XL ROM image is used as three consecutive parts: bytes 0x0000-0x0FFF go to 0xC000,
        /// 0x1000-0x17FF to the self-test area at 0x5000, and 0x1800-0x3FFF to 0xD800, for a
        /// 0x4000-byte image in total.
        /// </summary>
        public const uint ROM2_SYSTEM_AMOUNT = 0x1000;
        public const uint ROM2_SELFTEST_START = 0x5000;
        public const uint ROM2_SELFTEST_AMOUNT = 0x800;

        // Memory Banking
        private const uint CART_BANKING_1x8K = 0;
        /// <summary>
        /// Stored in cart_Banking; the 1x8K default makes both memory hooks skip Check_BankSwitch
        /// entirely.
        /// </summary>
        private const uint CART_BANKING_1x16K = 1;
        private const uint CART_BANKING_4x8K = 2;
        private const uint CART_BANKING_XEGS = 3;
        private const uint CART_BANKING_2x4x4_1x8K = 4;
        private const uint CART_BANKING_SW_XEGS = 5;

        // ROM BASIC
        public const uint ROM2_BASIC_START = 0xA000;
        /// <summary>
        /// The BASIC window is the same range as the 8K cartridge window, 0xA000-0xBFFF.
        /// </summary>
        public const uint ROM2_BASIC_AMOUNT = 0x2000;

        // Video
        private const double GFX_CLOCK_MHZ = 3.58;
        /// <summary>
        /// Run and Debug pass cpu.cyclesSpent times this factor to antic.Run, so ANTIC counts two
        /// of its cycles per CPU cycle.
        /// </summary>
        private const int GFX_CYCLES_PER_CPU_CYCLE = 2;

        // Graphics
        public const uint GTIA_START = 0xD000;
        /// <summary>
        /// The hook routing relies on the order GTIA 0xD000 &lt; POKEY 0xD200 &lt; PIA 0xD300 &lt;
        /// ANTIC 0xD400; every address from 0xD400 up goes to ANTIC.
        /// </summary>
        public const uint GTIA_AMOUNT = 0x100;
        public const uint ANTIC_START = 0xD400;
        public const uint ANTIC_AMOUNT = 0x100;

        // Sound (and keyboard)
        public const uint POKEY_START = 0xD200;
        public const uint POKEY_AMOUNT = 0x100;

        // Controllers
        public const uint PIA_START = 0xD300;
        public const uint PIA_AMOUNT = 0x100;

        // Media, by the values Device reads from <Media>; a prepared RAM program (exe/com) comes as a snapshot.
        public const int FILE_CARTRIDGE = MEDIA_CARTRIDGE;
        /// <summary>
        /// mediaType also takes the literal value 101 (no program, or a BASIC cassette), which
        /// selects the BASIC paths at 0xE739 and 0xF2FD in Check_SubroutineCall.
        /// </summary>
        public const int FILE_CASSETTE = MEDIA_CASSETTE;
        public const int FILE_DISKETTE = MEDIA_DISKETTE;
        public const int FILE_PRGPRENA = MEDIA_SNAPSHOT;

        // OS variants.
        public const int OS_REV_A = 1;
        /// <summary>
        /// Initialize sets OS_REV_2 for XL hardware and OS_REV_B otherwise; the value selects which
        /// ROM addresses Check_SubroutineCall reacts to and the range GetDebugTitle treats as BIOS.
        /// </summary>
        public const int OS_REV_B = 2;
        public const int OS_REV_2 = 3;

        // Cassette
        public const int CASSETTE_STARTUP = 1792080; // 1 sec
        /// <summary>
        /// CASSETTE_STARTUP equals the NTSC CPU clock, so it is one second counted in CPU cycles.
        /// </summary>
        public const int CASSETTE_READBIT = 200;
        public const int CASSETTE_READBYTE = 500;
        public const int CASSETTE_RECORDGAP = 400000;

        // Address ATACRI OS 1.0 (a.k.a. Rev.A)
        // HW Label  Description
        private const uint ADDRESS_CASINI_LO = 0x0002;   // CASINI  Cassette init vector
        /// <summary>
        /// Disassemble appends these labels to any line whose " $" operand equals one of these
        /// addresses.
        /// </summary>
        private const uint ADDRESS_CASINI_HI = 0x0003;   //
        private const uint ADDRESS_WARMST = 0x0008;   // Warm start
        private const uint ADDRESS_BOOT_OK = 0x0009;   // BOOTQ  Boot status (0:fail, 1:ok)
        private const uint ADDRESS_DOSVEC_LO = 0x000A;   // DOSVEC Run vector
        private const uint ADDRESS_DOSVEC_HI = 0x000B;   //
        private const uint ADDRESS_COLDST = 0x0244;   // COLDST Coldstart flag

        // Address OS Rev.B (a.k.a. OS 2.0) & Rev.2
        // HW Label  Description    Locations
        private const uint INTERRUPT_DISPLAY_LIST = 0x0200; // VDSIV  Display List Interrupt (light pen read, mode switch) (=250)
        /// <summary>
        /// Each entry is a 16-bit vector in RAM; Disassemble reads its current value and puts a
        /// separator line before the disassembly line at that target.
        /// </summary>
        private const uint INTERRUPT_SERIAL_PROCEED = 0x0202; // VSRSI  Serial bus proceed interrupt (register V to be read in serial port)
        private const uint INTERRUPT_SERIAL_IRQ = 0x0204; // VIMIRQ IRQ Interrupt
        private const uint INTERRUPT_BRK_OPCODE = 0x0206; // VVBRKI Break Key Routine
        private const uint INTERRUPT_KEYBOARD = 0x0208; // VKEYBD Keyboard Routine
        private const uint INTERRUPT_SERIAL_IN_READY = 0x020A; // VSERIN Serial Bus Input Ready (R-port)
        private const uint INTERRUPT_SERIAL_OUT_READY = 0x020C; // VSEROR Serial Bus Input Ready (W-port)
        private const uint INTERRUPT_SERIAL_OUT_DONE = 0x020E; // VSEROC Serial Bus Output Complete (went out)
        private const uint INTERRUPT_POKEY_TIMER1 = 0x0210; // VTIMR1 POKEY Timer 1
        private const uint INTERRUPT_POKEY_TIMER2 = 0x0212; // VTIMR2 POKEY Timer 2
        private const uint INTERRUPT_POKEY_TIMER4 = 0x0214; // VTIMR4 POKEY Timer 4
        private const uint INTERRUPT_IMMEDIATE_IRQ = 0x0216; // VIMIRQ Immediate IRQ
        private const uint INTERRUPT_IMMEDIATE_VBLANK = 0x0222; // Immediate VBLANK vector
        private const uint INTERRUPT_DEFERRED_VBLANK = 0x0224; // Deferred VBLANK vector
        private const uint INTERRUPT_BREAK_KEY = 0x0236; // BRKKY Break Key IRQ

        // OS vectors
        private const uint VECTOR_DISKIV = 0xE450; // Disk handler initiation
        /// <summary>
        /// Entry points that Check_SubroutineCall matches on to serve disk, serial and cassette I/O
        /// directly; Disassemble also labels operands that refer to them.
        /// </summary>
        private const uint VECTOR_DSKINV = 0xE453; // Disk handler
        private const uint VECTOR_CIOV = 0xE456;   // Central I/O
        private const uint VECTOR_SIOV = 0xE459;   // Serial I/O
        private const uint VECTOR_SETVBV = 0xE45C; // Set system timers
        private const uint VECTOR_SIOINV = 0xE465; // Serial I/O init
        private const uint VECTOR_SENDEV = 0xE468; // Serial bus send enable
        private const uint VECTOR_CIOINV = 0xE46E; // Central I/O init
        private const uint VECTOR_RBLOKV = 0xE47A; // Cassette read block
        private const uint VECTOR_CSOPIV = 0xE47D; // Cassette open for input
        #endregion

        #region Constructors

        /// <summary>
        /// Creates the console buttons and, when a Download element lists fileLabels, up to four
        /// disk switches; ROM, media and chips are set up later by Initialize.
        /// </summary>
        public Atari_8BIT(XmlElement programElem)
          : base(programElem)
        {
            start = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start button");
            select = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Select", "Select button");
            option = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Option", "Option button");
            help = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Help", "Help button");

            // The attribute value is split on commas; each label becomes one disk switch, and
            // labels after the fourth are ignored.
            if (DOM.HasChild(programElem, "Download") &&
                DOM.HasAttribute(DOM.GetChild(programElem, "Download"), "fileLabels"))
            {
                // A nonzero activeDisk turns on multi-disk handling: GetSnapshot and SetSnapshot
                // then carry the disk number, and ActivateDisk compares against it to skip
                // reloading.
                activeDisk = 1;
                string[] fileLabels = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "fileLabels"), ",");
                if (fileLabels.Count() >= 1)
                    disk1 = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, fileLabels[0], "");
                if (fileLabels.Count() >= 2)
                    disk2 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[1], "");
                if (fileLabels.Count() >= 3)
                    disk3 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[2], "");
                if (fileLabels.Count() >= 4)
                    disk4 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, fileLabels[3], "");
            }
        }
        #endregion

        #region Public Atari_8BIT Methods

        /// <summary>
        /// Returns false if the base setup fails or if any exception is thrown while loading the OS
        /// ROMs. The order matters: memory and ROM first, then the program medium, then the chips,
        /// because ExtractCOMFile writes to memory and may set startAddress, which is applied to
        /// the CPU once it exists.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
                return false;

            // 64K memory; the third argument's meaning is defined by Memory.
            memory = new Memory(this, MEMORY_AMOUNT, true);

            // Any exception while reading the embedded resources or the Hardware element, such as
            // a missing resource stream, makes Initialize return false.
            try
            {
                // Hardware definition.
                if (DOM.HasChildWithValue(programElem, "Hardware", "XL"))
                {
                    // RAM hidden under the OS ROM: bytes 0-0xFFF back 0xC000-0xCFFF and bytes
                    // 0x1000-0x37FF back 0xD800-0xFFFF; SetROM swaps them in and out.
                    auxMemory = new byte[ROM2_SYSTEM_AMOUNT + ROM_AMOUNT];
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Atari_800XL.rom");
                    biosROM = new byte[stream.Length];
                    stream.Read(biosROM, 0, (int)stream.Length);
                    // Without this, basicROM stays null and enabling BASIC in SetROM maps nothing
                    // at 0xA000.
                    if (!DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "noBASIC"))
                    {
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Atari_BASIC.rom");
                        basicROM = new byte[stream.Length];
                        stream.Read(basicROM, 0, (int)stream.Length);
                    }
                    // Only with basicRAMFix is there a buffer, so the RAM under BASIC is saved
                    // when BASIC is enabled and restored when it is disabled; without it the
                    // region just becomes writable again.
                    if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "basicRAMFix"))
                        basicMemory = new byte[0x2000];
                    noSelfTest = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "noSelfTest");
                    fixedKernelROM = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "fixedKernelROM");
                    bootWithoutBasic = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "bootWithoutBasic");
                    // Holding Option during boot starts the machine without BASIC; the first SIOV
                    // call releases it.
                    if (bootWithoutBasic)
                        option.Pressed = true;

                    // With a fixed kernel, 0xD800-0xFFFF is loaded once and left read-only, and
                    // SetROM later swaps only the 0xC000 block.
                    if (fixedKernelROM)
                    {
                        memory.WriteArray(ROM_START, biosROM, ROM_SYSTEM_AMOUNT, ROM_AMOUNT);
                        memory.SetReadOnly(ROM_START, ROM_AMOUNT);
                    }

                    // All three romEnabled flags start false, so only the kernel toggle differs
                    // here: the kernel is mapped in while BASIC and self-test stay off.
                    SetROM(true, false, false);
                    osRevision = OS_REV_2;
                }
                // OS Rev. A / B
                else
                {
                    // Rev.B path: the whole 800 ROM image is written at 0xD800 and never banked,
                    // so auxMemory stays null and SetROM is not used.
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Atari_800.rom");
                    biosROM = new byte[stream.Length];
                    stream.Read(biosROM, 0, (int)stream.Length);

                    memory.WriteArray(ROM_START, biosROM);
                    osRevision = OS_REV_B;

                    // Makes the 0xC000-0xCFFF range read-only for programs that need it.
                    if (DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ramAreaFix"))
                        memory.SetReadOnly(ROM2_SYSTEM_START, ROM2_SYSTEM_AMOUNT);
                    // Patches the ROM byte directly in the cell array before 0xD800-0xFFFF is
                    // marked read-only on the next step.
                    if (DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "timer1Fix"))
                        memory.cell[0xE8CA] = 0x60; //RTS

                    memory.SetReadOnly(ROM_START, ROM_AMOUNT);
                }

                // Read for both hardware types; Memory_Writing uses it to skip chip handling for
                // writes made at opcode 0x91.
                if (DOM.HasChild(programElem, "Hardware"))
                    indirectAddressingFix = DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "indirectAddressingFix");
            }
            catch
            {
                return false;
            }

            // If we have a program ...
            if (programROM != null)
            {
                // mediaType comes from the base class, read from the Media element; this switch
                // may replace it with 101 or FILE_PRGPRENA.
                switch (mediaType)
                {
                    // Cassette
                    case FILE_CASSETTE:
                        // BASIC cassette: the raw image is kept in originalROM so later parts can
                        // be extracted again, and programROM starts as part 0. mediaType 101 makes
                        // the 0xF2FD hook inject the listing at cold start.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "basic"))
                        {
                            partCount = DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "parts") ? DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "parts") : 1;
                            activePart = 0;
                            originalROM = programROM;
                            this.programROM = ExtractBASFromCAS(originalROM, activePart);
                            mediaType = 101;
                        }
                        else
                        {
                            // Ordinary cassette: all data records are joined into one block, which
                            // the SIOV cassette case reads from programROM_ReadPos.
                            this.programROM = ExtractCASFile(programROM);

                            if (osRevision == OS_REV_2)
                                booting = 2;
                            else
                                booting = 1;

                            // Number of times Check_SubroutineReturn clears 0x02FC on returns
                            // through 0xF6E2 during boot.
                            this.bootingKeyPressed = DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "keypress") ? DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "keypress") : 0;
                        }
                        // With unlock, Memory_Reading forces 0x0F into 0xD017 when code in page
                        // 0x08 reads it.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "unlock"))
                            unlockLoading = true;
                        break;

                    // Diskette
                    case FILE_DISKETTE:
                        // Removes the 16-byte ATR header unless the Media element says the image
                        // is raw.
                        if (!DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "raw"))
                            this.programROM = ExtractATRFile(programROM);
                        
                        // toBasic lets the 0xE739 hook go to BASIC on XL even with a disk
                        // inserted; runCommand is typed as a RUN line by the 0xF2FD hook.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "basic"))
                            toBasic = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "run"))
                            runCommand = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "run");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "unlock"))
                            unlockLoading = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "singleDrive"))
                            singleDrive = true;
                        // The disk number (1-4) that accepts SIOV writes; it stays -1 when the
                        // attribute is missing, which also leaves the overwritten list out of
                        // snapshots.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "writeable"))
                            writeableDisk = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "writeable");
                        // siovFix changes how SIOV answers devices that the switch there does not
                        // handle; siovJump also enables it and gives the address to continue at.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "siovFix"))
                            siovFix = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "siovPosFix"))
                            siovPosFix = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "siovJump"))
                        {
                            siovFix = true;
                            siovJump = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "siovJump"); 
                        }
                        // Overrides the value Check_SubroutineCall returns after a disk read or
                        // write.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "delay"))
                            DISK_READ_DELAY = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "delay");
                        break;

                    // Cartridge
                    case FILE_CARTRIDGE:
                        // Only the XL OS gets a booting value for cartridges; on Rev.B it keeps
                        // its earlier value.
                        if (osRevision == OS_REV_2)
                            booting = 1;

                        // If the numbe of bytes is less that multiple of 8192,
                        // then the file should be cropped, from the start.
                        byte[] cartRomCopy;
                        // Sizes that are not a multiple of 8K lose bytes at the front, e.g. 16400
                        // bytes: 16400 % 8192 = 16, so 16384 bytes are kept starting at offset 16.
                        if (programROM.Length % ROM_CARTRIDGE_8K_AMOUNT != 0)
                        {
                            cartRomCopy = new byte[(programROM.Length / ROM_CARTRIDGE_8K_AMOUNT) * ROM_CARTRIDGE_8K_AMOUNT];
                            Array.Copy(programROM, programROM.Length % ROM_CARTRIDGE_8K_AMOUNT, cartRomCopy, 0, cartRomCopy.Length);
                            programROM = cartRomCopy;
                            // Both the local and the field are replaced so that bank switching
                            // later slices the cropped image.
                            this.programROM = programROM;
                        }

                        // Memory Banking
                        switch (DOM.GetChildValue(programElem, "Memory_Banking"))
                        {
                            // A missing or unknown Memory_Banking value also takes this case;
                            // cart_Banking stays 1x8K, so no bank switching happens.
                            case "1x8":
                            default:
                                memory.SetReadOnly(ROM_CARTRIDGE_8K_START, ROM_CARTRIDGE_8K_AMOUNT);
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM);
                                break;
                            case "1x16":
                                // One 16K image covering 0x8000-0xBFFF, with no switching in
                                // Check_BankSwitch.
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM);
                                cart_Banking = CART_BANKING_1x16K;
                                break;
                            case "4x8":
                                // The whole 16K window is read-only; Check_BankSwitch later copies
                                // one of the four 8K blocks into 0x8000-0x9FFF based on the low
                                // two bits of a 0xD500-0xD5FF address.
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                // 8K Block 2 (page 1 or 3) is the one that boots, so it gets to be put in bank 1.
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM, 3 * ROM_CARTRIDGE_8K_AMOUNT, ROM_CARTRIDGE_8K_AMOUNT);
                                // The remaining 3 blocks occupy the bottom 3 banks, in their original order (block1 in bank #2, block3 in #3, block4 in #4).
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, 0 * ROM_CARTRIDGE_8K_AMOUNT, ROM_CARTRIDGE_8K_AMOUNT);
                                cart_Banking = CART_BANKING_4x8K;
                                // Not changed by Check_BankSwitch for this scheme, so
                                // GetDebugTitle always shows bank 1.
                                cart_ActiveBank = 1;
                                break;
                            case "XEGS":
                                // With "riged" the whole 0x8000-0xBFFF range is read-only from the
                                // start; otherwise only 0xA000-0xBFFF is, and Check_BankSwitch
                                // protects 0x8000 at the first switch.
                                if (DOM.HasAttribute(DOM.GetChild(programElem, "Memory_Banking"), "riged"))
                                    memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                else
                                    memory.SetReadOnly(ROM_CARTRIDGE_8K_START, ROM_CARTRIDGE_8K_AMOUNT);
                                // The last 8K stays fixed at 0xA000, e.g. a 32K image puts offset
                                // 24576 there; 0x8000 gets a bank only once the program selects
                                // one.
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM, programROM.Length - 8192, 8192); //powers up with the last bank - 025.6
                                cart_Banking = CART_BANKING_XEGS;
                                // 0 means no bank has been loaded at 0x8000 yet; after a switch
                                // Check_BankSwitch stores bank number + 1.
                                cart_ActiveBank = 0;
                                break;
                            case "SWXEGS":
                                // The current RAM content of 0x8000-0xBFFF is saved in swram
                                // before the cartridge is overlaid, so Check_BankSwitch can bring
                                // it back when bit 7 selects RAM.
                                swram = new byte[16384];
                                memory.WriteToArray(ROM_CARTRIDGE_16K_START, swram, 0, ROM_CARTRIDGE_16K_AMOUNT);
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                // Initial map: first 8K bank at 0x8000, last 8K bank at 0xA000,
                                // the same as after a switch back from RAM.
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, 0, 8192);
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM, programROM.Length - 8192, 8192);
                                cart_Banking = CART_BANKING_SW_XEGS;
                                cart_ActiveBank = 0;
                                break;
                            case "2x4x4+1x8":
                                // RAM 4K Block 4 and RAM 4K Block 4
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                // Two 4-byte hotspots, 0x8FF6-0x8FF9 and 0x9FF6-0x9FF9, stay
                                // writable; an access to them selects a 4K bank in
                                // Check_BankSwitch.
                                memory.SetReadWrite(0x8FF6, 4);
                                memory.SetReadWrite(0x9FF6, 4);
                                // Initial map: offset 0 at 0x8000, offset 16384 at 0x9000 and
                                // offset 32768 as the fixed 8K at 0xA000, so the image has to be
                                // at least 40960 bytes.
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, 0, 4096);
                                memory.WriteArray(0x9000, programROM, 16384, 4096);
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM, 32768, 8192);
                                cart_Banking = CART_BANKING_2x4x4_1x8K;
                                break;
                        }
                        break;

                    // Prepared RAM Application
                    case FILE_PRGPRENA:
                        // exe: segments are loaded into memory now, and extractPos goes back to 0
                        // so the boot hook can parse the file again from the start; com: loading
                        // is left entirely to the boot hook.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "exe"))
                        {
                            mediaType = FILE_PRGPRENA;
                            ExtractCOMFile(programROM);
                            extractPos = 0;
                        }
                        else if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "com"))
                        {
                            mediaType = FILE_PRGPRENA;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "unlock"))
                            unlockLoading = true;
                        // startFix makes the boot hook jump straight to an already known
                        // startAddress instead of parsing again.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fix"))
                            startFix = true;
                        // endFix keeps extractPos at the end of the file after a full parse, so
                        // later calls to ExtractCOMFile load nothing more.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "end"))
                            endFix = true;
                        // warmStartFix lets the boot hook load the program whatever WARMST holds.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "warm"))
                            warmStartFix = true;
                        break;
                }
            }
            else
            {
                // Without a program, mediaType 101 lets the XL OS fall into BASIC through the
                // 0xE739 hook.
                mediaType = 101;
            } 

            // The chips are built only after the medium is placed, because they are created with a
            // Device whose memory content is already final.
            cpu = new MOS6502(this);
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            antic = new ANTIC(this, ANTIC_START, GTIA_START);
            gtia = antic.gtia;
            pokey = new POKEY(this, POKEY_START, POKEY_AMOUNT);
            pia = new PIA_6520(this, PIA_START);
            // ANTIC gets the POKEY instance only after both exist.
            antic.pokey = pokey;

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "inverse"))
                inverse = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, DOM.GetAttributeValue(DOM.GetChild(programElem, "Controller"), "inverse"), DOM.GetAttributeValue(DOM.GetChild(programElem, "Controller"), "inverse"));

            // A run address found by ExtractCOMFile during an exe load becomes the CPU start, and
            // is then cleared so the boot hook does not call it a second time.
            if (startAddress != 0)
            {
                cpu.ProgramCounter(startAddress);
                startAddress = 0;
            }

            // Timing Calibration
            if (gtia.pal)
            {
                // PAL runs 50 frames per second (20 ms each), NTSC 60 (about 16.67 ms); this has
                // to follow GTIA creation because it reads gtia.pal.
                CPU_CLOCK = CPU_CLOCK_PAL;
                FRAME_TIME_MS = 20;
            }
            else
            {
                CPU_CLOCK = CPU_CLOCK_NTSC;
                FRAME_TIME_MS = 16.66666_66666_66666_66666_66666;
            }

            return true;
        }

        /// <summary>
        /// Maps the kernel, BASIC and self-test ROMs in or out on their own, and acts only when the
        /// requested state differs from the current flag, so repeated calls leave memory alone. The
        /// RAM under each ROM is copied out before the ROM is written and written back on disable.
        /// Relies on biosROM and auxMemory from the XL branch of Initialize.
        /// </summary>
        public void SetROM(bool kernel, bool basic, bool selfTest)
        {
            // Kernel ROM toggling.
            if (romEnabled_Kernel != kernel)
            {
                // With a fixed kernel only the 0xC000-0xCFFF part swaps; 0xD800-0xFFFF stays ROM
                // all the time.
                romEnabled_Kernel = kernel;
                if (fixedKernelROM)
                {
                    if (romEnabled_Kernel)
                    {
                        // ROM extension goes in RAM.
                        memory.WriteToArray(ROM2_SYSTEM_START, auxMemory, 0, ROM2_SYSTEM_AMOUNT);
                        // ROM extension goes in ROM.
                        memory.WriteArray(ROM2_SYSTEM_START, biosROM, 0, ROM2_SYSTEM_AMOUNT);
                        memory.SetReadOnly(ROM2_SYSTEM_START, ROM2_SYSTEM_AMOUNT);
                    }
                    else
                    {
                        // ROM extension goes back in RAM.
                        memory.WriteArray(ROM2_SYSTEM_START, auxMemory, 0, ROM2_SYSTEM_AMOUNT);
                        memory.SetReadWrite(ROM2_SYSTEM_START, ROM2_SYSTEM_AMOUNT);
                    }
                }
                else
                {
                    if (romEnabled_Kernel)
                    {
                        // ROM+ROM extension goes in RAM.
                        memory.WriteToArray(ROM2_SYSTEM_START, auxMemory, 0, ROM2_SYSTEM_AMOUNT);
                        // Non-fixed case, traced: RAM at 0xC000 goes to auxMemory[0..0xFFF] and
                        // RAM at 0xD800 to auxMemory[0x1000..0x37FF], then biosROM[0..0xFFF] goes
                        // to 0xC000 and biosROM[0x1800..0x3FFF] to 0xD800.
                        memory.WriteToArray(ROM_START, auxMemory, ROM2_SYSTEM_AMOUNT, ROM_AMOUNT);
                        // ROM+ROM extension goes in ROM.
                        memory.WriteArray(ROM2_SYSTEM_START, biosROM, 0, ROM2_SYSTEM_AMOUNT);
                        memory.SetReadOnly(ROM2_SYSTEM_START, ROM2_SYSTEM_AMOUNT);
                        memory.WriteArray(ROM_START, biosROM, ROM_SYSTEM_AMOUNT, ROM_AMOUNT);
                        memory.SetReadOnly(ROM_START, ROM_AMOUNT);
                    }
                    else
                    {
                        // ROM+ROM extension goes back in RAM.
                        memory.WriteArray(ROM2_SYSTEM_START, auxMemory, 0, ROM2_SYSTEM_AMOUNT);
                        // The saved RAM comes back from the same auxMemory offsets before both
                        // regions become writable.
                        memory.WriteArray(ROM_START, auxMemory, ROM2_SYSTEM_AMOUNT, ROM_AMOUNT);
                        memory.SetReadWrite(ROM2_SYSTEM_START, ROM2_SYSTEM_AMOUNT);
                        memory.SetReadWrite(ROM_START, ROM_AMOUNT);
                    }
                }
            }

            // BASIC toggling.
            if (romEnabled_BASIC != basic)
            {
                // Enabling does nothing when basicROM is null (noBASIC), although the flag still
                // changes.
                romEnabled_BASIC = basic;
                if (romEnabled_BASIC)
                {
                    if (basicROM != null)
                    {
                        if (basicMemory != null)
                            memory.WriteToArray(ROM2_BASIC_START, basicMemory, 0, ROM2_BASIC_AMOUNT);
                        memory.WriteArray(ROM2_BASIC_START, basicROM, 0, ROM2_BASIC_AMOUNT);
                        memory.SetReadOnly(ROM2_BASIC_START, ROM2_BASIC_AMOUNT);
                    }
                }
                else
                {
                    // Without basicMemory the BASIC bytes stay visible at 0xA000 and only become
                    // writable.
                    if (basicMemory != null)
                        memory.WriteArray(ROM2_BASIC_START, basicMemory, 0, ROM2_BASIC_AMOUNT);
                    memory.SetReadWrite(ROM2_BASIC_START, ROM2_BASIC_AMOUNT);
                }
            }

            // Self-test toggling.
            if (romEnabled_SelfTest != selfTest)
            {
                // noSelfTest leaves 0x5000-0x57FF untouched on enable; disabling does not restore
                // RAM and only makes the region writable.
                romEnabled_SelfTest = selfTest;
                if (romEnabled_SelfTest)
                {
                    if (!noSelfTest)
                    {
                        memory.WriteArray(ROM2_SELFTEST_START, biosROM, ROM2_SYSTEM_AMOUNT, ROM2_SELFTEST_AMOUNT);
                        memory.SetReadOnly(ROM2_SELFTEST_START, ROM2_SELFTEST_AMOUNT);
                    }
                }
                else
                {
                    memory.SetReadWrite(ROM2_SELFTEST_START, ROM2_SELFTEST_AMOUNT);
                }
            }
        }

        // Take a .CAS file and produce a continuous memory block from all of the file's chunks.
        private byte[] ExtractCASFile(byte[] rom)
        {
            // Walks the chunk list: each chunk has a 4-byte header starting with the id byte, a
            // little-endian 2-byte length, 2 further bytes, then length bytes of data. Only data
            // records (id 0x64) add to the output.
            int program_Counter = 0;
            int entry = 0;
            MemoryStream casStream;
            BinaryWriter casWriter;
            casStream = new MemoryStream();
            casWriter = new BinaryWriter(casStream);

            byte id, resilient;

            while (program_Counter < rom.Length)
            {
                id = rom[program_Counter];
                switch (id)
                {
                    // Blank Medium (200k for Type F/B, 150k-300k for Type T)
                    case 0x46:
                    case 0x62:
                    case 0x66:
                        // Non-data chunk, traced: skip 4 header bytes, read the length, then skip
                        // the 2 further bytes plus length bytes of data.
                        program_Counter += 4;
                        int length = rom[program_Counter++] + rom[program_Counter++] * 256;
                        program_Counter += length + 2;
                        break;
                    // Data Record
                    // 0x64 BASIC program data for Type B
                    case 0x64:
                        program_Counter += 4;
                        length = rom[program_Counter++] + rom[program_Counter++] * 256;
                        program_Counter += 2;
                        // Only the first data record can be dropped entirely, and only if its
                        // first payload byte is not 0x55; entry is above 0 for every later record,
                        // so those are always copied.
                        resilient = (entry == 0 && rom[program_Counter] != 0x55) ? (byte)1 : (byte)0;
                        int startToWrite = Int32.MaxValue;
                        // When the payload byte two past the start is 0xFE, only the first 0x84
                        // (132) bytes of the record are written and the rest is skipped; the CIOV
                        // hook jumps the same 0x84 bytes.
                        if (resilient == 0)
                            if (program_Counter + 2 < rom.Length && rom[program_Counter + 2] == 0xFE)
                                startToWrite = 0x84;
                        for (int j = 0; j < length; j++)
                        {
                            if (resilient == 1)
                            {
                                program_Counter++;
                            }
                            else if (j < startToWrite)
                            {
                                casWriter.Write(rom[program_Counter++]);
                            }
                            else
                            {
                                program_Counter++;
                            }
                        }
                        entry++;
                        break;
                    default:
                        // Any unknown chunk id gives null and throws away everything collected so
                        // far.
                        return null;
                }
            }
            return casStream.ToArray();
        }

        // Take a .CAS file and produce a continuous memory block from all of the file's chunks.
        private byte[] ExtractBASFromCAS(byte[] rom, int activePart)
        {
            // Splits a BASIC cassette into parts: each data record must start with 0x55 0x55
            // followed by a marker byte, where 0xFA/0xFC carry data and 0xFE ends a part.
            // activePart counts down at each 0xFE, and the buffer restarts until the requested
            // part is reached.
            int program_Counter = 0;
            int entry = 0;
            bool resilient = true;
            MemoryStream casStream;
            BinaryWriter casWriter;
            casStream = new MemoryStream();
            casWriter = new BinaryWriter(casStream);

            while (program_Counter < rom.Length)
            {
                byte id = rom[program_Counter];
                switch (id)
                {
                    // Blank Medium (200k for Type F/B, 150k-300k for Type T)
                    case 0x46:
                    case 0x62:
                    case 0x66:
                        program_Counter += 4;
                        int length = rom[program_Counter++] + rom[program_Counter++] * 256;
                        program_Counter += length + 2;
                        break;
                    // Data Record
                    // 0x64 BASIC program data for Type B
                    case 0x64:
                        program_Counter += 4;
                        length = rom[program_Counter++] + rom[program_Counter++] * 256;
                        program_Counter += 2;
                        // A record without the 0x55 0x55 prefix makes the whole extraction return
                        // null.
                        bool data = (rom[program_Counter] == 0x55 && rom[program_Counter + 1] == 0x55);
                        if (!data)
                            return null;
                        program_Counter += 2;
                        switch (rom[program_Counter])
                        {
                            // Blank Medium
                            case 0xFA:
                            case 0xFC:
                                program_Counter++;
                                // Records after the first part go out whole, step back 3 to the
                                // payload start and copy length bytes, prefix and marker included.
                                if (!resilient)
                                {
                                    program_Counter -= 3;
                                    for (int i = 0; i < length; i++)
                                        casWriter.Write(rom[program_Counter++]);
                                }
                                else 
                                    for (int j = 0; j < length-3; j++)
                                    {
                                        if (j == length - 3 - 1)
                                            program_Counter++;
                                        else
                                            casWriter.Write(rom[program_Counter++]);
                                    }
                                break;
                            // Not resilient BASIC file
                            case 0xFE:
                                // At the requested part's end marker the collected bytes are
                                // returned; otherwise the buffer is thrown away and the cursor
                                // moves from the marker (payload + 2) to payload + length.
                                if (activePart == 0)
                                    return casStream.ToArray();
                                else
                                {
                                    resilient = false;
                                    activePart--;
                                    program_Counter += length - 2;
                                    casStream = new MemoryStream();
                                    casWriter = new BinaryWriter(casStream);
                                    break;
                                }                                
                            default:
                                return null;
                        }
                        
                        entry++;
                        break;
                    default:
                        return null;
                }
            }
            // If the data ran out before reaching the requested part, null is returned.
            if (activePart == 0)
                return casStream.ToArray();
            return null;
        }

        /// <summary>
        /// Moves every byte 16 positions down in place, so the caller's array is changed. The array
        /// keeps its length, so its last 16 bytes still hold their old values.
        /// </summary>
        private byte[] ExtractATRFile(byte[] rom)
        {
            for (int i = 16; i < rom.Length; ++i)
                rom[i - 16] = rom[i];
            return rom;
        }

        /// <summary>
        /// Loads executable segments from the programROM field (not from its argument), starting at
        /// extractPos. Each segment is an optional 0xFF 0xFF marker, a start and end word
        /// (little-endian), and end - start + 1 bytes. For example FF FF 00 20 03 20 plus four
        /// bytes puts them at 0x2000 and leaves extractPos at 10. It stops after a segment that
        /// covers 0x02E2, so the next call continues from there.
        /// </summary>
        private void ExtractCOMFile(byte[] rom)
        {
            // The loop needs at least four bytes left for a header; a tail of three bytes or fewer
            // is never parsed.
            while (extractPos < programROM.Length - 3)
            {
                if (programROM[extractPos] == 0xFF && programROM[extractPos + 1] == 0xFF)
                    extractPos += 2;
                ushort firstByte = (ushort)(programROM[extractPos] + programROM[extractPos + 1] * 256);
                ushort lastByte = (ushort)(programROM[extractPos + 2] + programROM[extractPos + 3] * 256);
                // A segment running past the end of the file stops parsing with a console message;
                // extractPos stays at the start of that segment.
                if (extractPos + 4 + lastByte - firstByte + 1 > programROM.Length)
                {
                    System.Console.WriteLine("This file is corrupt");
                    return;
                }
                memory.WriteArray(firstByte, programROM, extractPos + 4, lastByte - firstByte + 1);
                extractPos = (ushort)(extractPos + 4 + lastByte - firstByte + 1);
                // A segment covering 0x02E2 gives the address that the boot hook calls first
                // (jumpAddress); a segment starting at 0x02E0 right after it is loaded too, and
                // supplies startAddress.
                if (firstByte <= 0x02E2 && lastByte >= 0x02E2)
                {
                    jumpAddress = memory.ReadWord(0x02E2);
                    if (extractPos < programROM.Length)
                        if (programROM[extractPos] + programROM[extractPos + 1] * 256 == 0x02E0)
                        {
                            ushort firstByteRUNAD = (ushort)(programROM[extractPos] + programROM[extractPos + 1] * 256);
                            ushort lastByteRUNAD = (ushort)(programROM[extractPos + 2] + programROM[extractPos + 3] * 256);
                            memory.WriteArray(firstByteRUNAD, programROM, extractPos + 4, lastByteRUNAD - firstByteRUNAD + 1);
                            extractPos = (ushort)(extractPos + 4 + lastByteRUNAD - firstByteRUNAD + 1);
                            startAddress = memory.ReadWord(0x02E0);
                        }
                    if (firstByte <= 0x02E0 && lastByte >= 0x02E1)
                        startAddress = memory.ReadWord(0x02E0);
                    break;
                }
                else if (firstByte <= 0x02E0 && lastByte >= 0x02E1)
                    startAddress = memory.ReadWord(0x02E0);
            }

            // If the whole file was read and no address was found, the start address of the first
            // segment is used, skipping a leading 0xFF 0xFF marker.
            if (extractPos == programROM.Length && jumpAddress == 0 && startAddress == 0)
            {
                if (programROM[0] == 0xFF && programROM[1] == 0xFF)
                    startAddress = (ushort)(programROM[2] + programROM[3] * 256);
                else
                    startAddress = (ushort)(programROM[0] + programROM[1] * 256);
            }
            // Rewinding means the next boot-hook call loads the whole file again; endFix prevents
            // this.
            if (extractPos == programROM.Length && !endFix)
                extractPos = 0;
        }
        #endregion

        #region Public Device Methods

        /// <summary>
        /// Elapsed emulated time, e.g. 1792080 total cycles at the NTSC clock gives 1792080 /
        /// 1792.08 = 1000 ms.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null || antic == null)
                return 0;

            return cpu.totalCyclesSpent / (CPU_CLOCK / 1000.0);
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null || antic == null)
                return "";

            return (cpu.totalCyclesSpent).ToString();
        }

        public override List<Control> GetControls(int index)
        {
            return base.GetControls(index);
        }

        /// <summary>
        /// The status codes 1 (pressed) and 3 (released) are read by Keyboard; index is a position
        /// in its key table.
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
        /// The order (start, select, option, help, inverse, then the disks) defines the 1-based
        /// indices used by OptionPressed and OptionReleased; options that are null are left out,
        /// which moves later ones down.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(start);
            options.Add(select);
            options.Add(option);
            if (help != null)
                options.Add(help);
            if (inverse != null)
                options.Add(inverse);
            if (disk1 != null)
                options.Add(disk1);
            if (disk2 != null)
                options.Add(disk2);
            if (disk3 != null)
                options.Add(disk3);
            if (disk4 != null)
                options.Add(disk4);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // An option not in the list gives IndexOf -1, so index 0, which no case handles.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        /// <summary>
        /// Only indices 1-5 react to a press; disk switches act on release only.
        /// </summary>
        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1: this.start.Pressed = true; break;
                case 2: this.select.Pressed = true; break;
                case 3: this.option.Pressed = true; break;
                case 4: this.help.Pressed = true; break;
                case 5: if (inverse != null) this.inverse.Pressed = true; break;
            }
        }

        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        /// <summary>
        /// Indices 4-9 are decoded by which options exist. With help and inverse present, 4 is
        /// help, 5 inverse and 6-9 disks 1-4; with help but no inverse, 5-8 are disks 1-4.
        /// </summary>
        public override void OptionReleased(int index)
        {
            switch (index)
            {
                case 1: this.start.Pressed = false; break;
                case 2: this.select.Pressed = false; break;
                case 3: this.option.Pressed = false; break;
                case 4:
                    if (help != null)
                        this.help.Pressed = false;
                    else if (inverse != null)
                        this.inverse.Pressed = false;
                    else if (disk1 != null)
                        ActivateDisk(1);
                    break;
                case 5:
                    if (help != null)
                    {
                        if (inverse != null)
                            this.inverse.Pressed = false;
                        else if (disk1 != null)
                            ActivateDisk(1);
                    }
                    else if (disk2 != null)
                        ActivateDisk(2);
                    break;
                case 6:
                    if (help != null)
                    {
                        if (inverse != null)
                        {
                            if (disk1 != null)
                                ActivateDisk(1);
                        }
                        else if (disk2 != null)
                            ActivateDisk(2);
                    }
                    else if (disk3 != null)
                        ActivateDisk(3);
                    break;
                case 7:
                    if (help != null)
                    {
                        if (inverse != null)
                            ActivateDisk(2);
                        else if (disk3 != null)
                            ActivateDisk(3);
                    }
                    else if (disk4 != null)
                        ActivateDisk(4);
                    break;
                case 8:
                    if (help != null)
                    {
                        if (inverse != null)
                        {
                            if (disk3 != null)
                                ActivateDisk(3);
                        }
                        else if (disk4 != null)
                            ActivateDisk(4);
                    }
                    break;
                case 9:
                    if (help != null && inverse != null && disk4 != null)
                        ActivateDisk(4);
                    break;
            }
        }

        /// <summary>
        /// The CPU disassembles the full 64K first; then this class and each chip add their own
        /// annotations to the same list.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            antic.Disassemble(programCode);
            gtia.Disassemble(programCode);
            pokey.Disassemble(programCode);
            pia.Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// Adds separators before the code at each interrupt vector's current target and appends
        /// symbol names to operands. Vectors are read from memory on every line, so separators
        /// follow the vectors as programs change them.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];

                uint lineAddress = (uint)Text.HexToDec(line.location, "$");
                if (lineAddress == memory.ReadWord(INTERRUPT_DISPLAY_LIST))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "DISPLAY LIST";
                    separator.Comment = "";
                    separator.Time = "";
                    // Inserting at i and then incrementing leaves i on the original line again, so
                    // more than one separator can come before the same line.
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_SERIAL_PROCEED))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "SERIAL PROCEED";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_SERIAL_IRQ))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "SERIAL IRQ";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_BRK_OPCODE))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "BRK";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_KEYBOARD))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "KEYBOARD";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_SERIAL_IN_READY))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "SERIAL-IN RDY";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_SERIAL_OUT_READY))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "SERIAL-OUT RDY";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_SERIAL_OUT_DONE))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "SERIAL-OUT DONE";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_POKEY_TIMER1))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "POKEY TIMER 1";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_POKEY_TIMER2))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "POKEY TIMER 2";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_POKEY_TIMER4))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "POKEY TIMER 4";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_IMMEDIATE_IRQ))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "IMMEDIATE IRQ";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_IMMEDIATE_VBLANK))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "IMMEDIATE VBLANK";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_DEFERRED_VBLANK))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "DEFFERED VBLANK";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }
                if (lineAddress == memory.ReadWord(INTERRUPT_BREAK_KEY))
                {
                    ProgramLine separator = new ProgramLine();
                    separator.Location = "#####";
                    separator.Instruction = "BREAK KEY";
                    separator.Comment = "";
                    separator.Time = "";
                    programCode.Insert(i++, separator);
                }

                uint index;
                // The operand value after " $" picks the label; a line can get at most one name
                // from this switch.
                index = (uint)Text.FindHex(line.Instruction, " $");
                switch (index)
                {
                    case ADDRESS_CASINI_LO:
                        line.Comment += "; CASINI_LO";
                        break;
                    case ADDRESS_CASINI_HI:
                        line.Comment += "; CASINI_HI";
                        break;
                    case ADDRESS_WARMST:
                        line.Comment += "; WARMST";
                        break;
                    case ADDRESS_BOOT_OK:
                        line.Comment += "; BOOT_OK";
                        break;
                    case ADDRESS_DOSVEC_LO:
                        line.Comment += "; DOSVEC_LO";
                        break;
                    case ADDRESS_DOSVEC_HI:
                        line.Comment += "; DOSVEC_HI";
                        break;
                    case ADDRESS_COLDST:
                        line.Comment += "; COLDST";
                        break;
                    case INTERRUPT_DISPLAY_LIST:
                        line.Comment += "; DISPLAY_LIST";
                        break;
                    case INTERRUPT_SERIAL_PROCEED:
                        line.Comment += "; SERIAL_PROCEED";
                        break;
                    case INTERRUPT_SERIAL_IRQ:
                        line.Comment += "; SERIAL_IRQ";
                        break;
                    case INTERRUPT_BRK_OPCODE:
                        line.Comment += "; BRK_OPCODE";
                        break;
                    case INTERRUPT_KEYBOARD:
                        line.Comment += "; KEYBOARD";
                        break;
                    case INTERRUPT_SERIAL_IN_READY:
                        line.Comment += "; SERIAL_IN_READY";
                        break;
                    case INTERRUPT_SERIAL_OUT_READY:
                        line.Comment += "; SERIAL_OUT_READY";
                        break;
                    case INTERRUPT_SERIAL_OUT_DONE:
                        line.Comment += "; SERIAL_OUT_DONE";
                        break;
                    case INTERRUPT_POKEY_TIMER1:
                        line.Comment += "; POKEY_TIMER1";
                        break;
                    case INTERRUPT_POKEY_TIMER2:
                        line.Comment += "; POKEY_TIMER2";
                        break;
                    case INTERRUPT_POKEY_TIMER4:
                        line.Comment += "; POKEY_TIMER4";
                        break;
                    case INTERRUPT_IMMEDIATE_IRQ:
                        line.Comment += "; IMMEDIATE_IRQ";
                        break;
                    case INTERRUPT_IMMEDIATE_VBLANK:
                        line.Comment += "; IMMEDIATE_VBLANK";
                        break;
                    case INTERRUPT_DEFERRED_VBLANK:
                        line.Comment += "; DEFERRED_VBLANK";
                        break;
                    case INTERRUPT_BREAK_KEY:
                        line.Comment += "; BREAK_KEY";
                        break;
                    case 0xBFFA:
                        line.Comment += "; CART_START";
                        break;
                    case 0xBFFC:
                        line.Comment += "; CART_TEST";
                        break;
                    case 0xBFFD:
                        line.Comment += "; CART_DIAG";
                        break;
                    case 0xBFFE:
                        line.Comment += "; CART_INIT";
                        break;
                    case VECTOR_DISKIV:
                        line.Comment += "; DISK HANDLER INITIATION";
                        break;
                    case VECTOR_DSKINV:
                        line.Comment += "; DISK HANDLER";
                        break;
                    case VECTOR_CIOV:
                        line.Comment += "; CENTRAL I/O";
                        break;
                    case VECTOR_SIOV:
                        line.Comment += "; SERIAL I/O";
                        break;
                    case VECTOR_SETVBV:
                        line.Comment += "; SET SYSTEM TIMERS";
                        break;
                    case VECTOR_SIOINV:
                        line.Comment += "; SERIAL I/O INIT";
                        break;
                    case VECTOR_SENDEV:
                        line.Comment += "; SERIAL BUS SEND ENABLE";
                        break;
                    case VECTOR_CIOINV:
                        line.Comment += "; CENTRAL I/O INIT";
                        break;
                    case VECTOR_RBLOKV:
                        line.Comment += "; CASSETTE READ BLOCK";
                        break;
                    case VECTOR_CSOPIV:
                        line.Comment += "; CASSETTE OPEN FOR INPUT";
                        break;
                    default:
                        // Fields of the eight 16-byte I/O control blocks at 0x340-0x3BF. For
                        // example, 0x365 gives block (0x25 / 16) = 2 and field 5, which is "IOCB2
                        // ICBAH - buffer high".
                        if (index >= 0x340 && index < 0x3C0)
                        {
                            uint io = (index - 0x340) / 16;
                            string iocbField = null;
                            uint field = (index - 0x340) % 16;
                            switch (field)
                            {
                                case 0x0:
                                    iocbField = "HID - device id";
                                    break;
                                case 0x1:
                                    iocbField = "DNO - device num";
                                    break;
                                case 0x2:
                                    iocbField = "COM - command";
                                    break;
                                case 0x3:
                                    iocbField = "STA - returned status";
                                    break;
                                case 0x4:
                                    iocbField = "BAL - buffer low";
                                    break;
                                case 0x5:
                                    iocbField = "BAH - buffer high";
                                    break;
                                case 0x6:
                                    iocbField = "PRL - put character routine low";
                                    break;
                                case 0x7:
                                    iocbField = "PRH - put character routine high";
                                    break;
                                case 0x8:
                                    iocbField = "BLL - buffer length low";
                                    break;
                                case 0x9:
                                    iocbField = "BLH - buffer length high";
                                    break;
                                case 0xA:
                                case 0xB:
                                case 0xC:
                                case 0xD:
                                case 0xE:
                                case 0xF:
                                    // Fields 0xA-0xF become AX1-AX6, e.g. 0xA - 9 = 1.
                                    iocbField = "AX" + (((index - 0x340) % 16) - 9).ToString() + " - auxiliary byte";
                                    break;
                            }
                            line.Comment += "; IOCB" + io.ToString() + " IC" + iocbField;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reports a change once: all three checks run on every call, and the previous bank and
        /// vector count are updated after comparing, so a change counts only on the first call that
        /// sees it.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool returnValue = false;
            if (!cpu.Program_InsidePreassembledCode())
                returnValue = true;
            if (cart_ActiveBank != cart_PrevActiveBank)
                returnValue = true;
            cart_PrevActiveBank = cart_ActiveBank;
            if (interruptVectorSetCountCurr != interruptVectorSetCountPrev)
                returnValue = true;
            interruptVectorSetCountPrev = interruptVectorSetCountCurr;
            return returnValue;
        }

        /// <summary>
        /// The BIOS title has priority when the PC is in ROM: at or above 0xE800 for Rev.B, and
        /// only in 0xC000-0xCFFF for Rev.2. Otherwise the medium is described, and mediaType 101 or
        /// a prepared program gives an empty string.
        /// </summary>
        public override string GetDebugTitle()
        {
            switch (osRevision)
            {
                case OS_REV_B:
                    if (cpu.ProgramCounter() >= ROM_SYSTEM_START)
                        return "BIOS - Rev.B";
                    break;
                case OS_REV_2:
                    if (cpu.ProgramCounter() >= ROM2_SYSTEM_START && cpu.ProgramCounter() < GTIA_START)
                        return "BIOS - Rev.2";
                    break;
            }

            string extension = "";
            switch (mediaType)
            {
                case FILE_CARTRIDGE:
                    extension = "Cartridge";
                    if (cart_Banking != CART_BANKING_1x8K)
                    {
                        extension += " - Banking ";
                        switch (cart_Banking)
                        {
                            case CART_BANKING_1x8K:
                                extension += "1x8K";
                                break;
                            case CART_BANKING_1x16K:
                                extension += "1x16K";
                                break;
                            case CART_BANKING_4x8K:
                                extension += "4x8K (" + cart_ActiveBank.ToString() + ")";
                                break;
                            case CART_BANKING_XEGS:
                                // Active bank over bank count, e.g. a 128K image shows 16 banks.
                                extension += "XEGS (" + cart_ActiveBank.ToString() + "/" + ((programROM.Length / 8192)).ToString() + ")";
                                break;
                            case CART_BANKING_SW_XEGS:
                                extension += "SW XEGS (" + cart_ActiveBank.ToString() + "/" + ((programROM.Length / 8192)).ToString() + ")";
                                break;
                        }
                    }
                    break;
                case FILE_CASSETTE:
                    extension = "Cassette";
                    break;
                case FILE_DISKETTE:
                    extension = "Diskette";
                    break;
            }
            return extension;
        }

        /// <summary>
        /// When a snapshot is given, a second instance (checkState) is built once with no program,
        /// loaded from the snapshot, and compared against each chip to flag differing values; a
        /// null snapshot drops it. Indices 0-3 pick the CPU, ANTIC/GTIA, playfield and POKEY+PIA
        /// pages.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Atari_8BIT(this.programElem);
                    // Built from the same program element, so it reads the same conditional
                    // snapshot fields; writeableDisk and programROM are copied over.
                    checkState.Initialize((byte[])null);
                    checkState.writeableDisk = this.writeableDisk;
                    checkState.programROM = this.programROM;
                }
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                checkState = null;
            }


            if (index == 0)
            {
                // The last two entries are overwritten before cpu.GetStatus runs, so dataBlock
                // must already hold at least two entries.
                if (mediaType == FILE_CASSETTE || mediaType == FILE_DISKETTE)
                {
                    dataBlock[dataBlock.Count - 2].Data = "Load position";
                    dataBlock[dataBlock.Count - 2].Value = this.programROM_ReadPos.ToString();
                    // Marked as changed only when a comparison snapshot exists and its read
                    // position differs.
                    dataBlock[dataBlock.Count - 2].Status = (checkState == null || (this.programROM_ReadPos == checkState.programROM_ReadPos)) ? false : true;

                    dataBlock[dataBlock.Count - 1].Data = "Program length";
                    dataBlock[dataBlock.Count - 1].Value = this.programROM.Length.ToString();
                    dataBlock[dataBlock.Count - 1].Status = false;
                }
            }

            switch (index)
            {
                case 0:
                    return cpu.GetStatus(dataBlock, (checkState != null) ? checkState.cpu : null);
                case 1:
                    return antic.GetStatus(dataBlock, (checkState != null) ? checkState.antic : null, (checkState != null) ? checkState.gtia : null);
                case 2:
                    return antic.GetPlayfield(dataBlock, (checkState != null) ? checkState.antic : null);
                case 3:
                    // Both pages go into one list; a POKEY failure stops PIA from being added.
                    if (!pokey.GetStatus(dataBlock, (checkState != null) ? checkState.pokey : null))
                        return false;
                    if (!pia.GetStatus(dataBlock, (checkState != null) ? checkState.pia : null))
                        return false;
                    return true;
            }
            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - MOS6502";
                case 1:
                    return "ANTIC/GTIA";
                case 2:
                    return "Playfield";
                case 3:
                    return "POKEY/PIA";
                default:
                    return "";
            }
        }
        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        /// <summary>
        /// Three tab-separated rows: event count per channel, absolute last changed volume, and
        /// played time relative to the slowest channel, e.g. 105.2 and 100.0 give "005" and "000".
        /// It reads channel 0 with no count check, so it needs at least one channel.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null)
                return null;

            string str = "";
            str += "TEXT:SOUND" + "\t\t\t\t\t\t\t\t\t\t" + "\n";
            str += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
                str += sound.channel[i].GetEventCount() + "\t";
            str += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
                str += Math.Abs(sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
            str += "\nTEXT:";

            double minPTime = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
                if (sound.channel[i].playedTime < minPTime)
                    minPTime = sound.channel[i].playedTime;

            for (int i = 0; i < sound.channel.Count; i++)
                str += ((int)(sound.channel[i].playedTime - minPTime)).ToString("D3") + "\t";

            return str;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        /// <summary>
        /// Order: id, release, ROM flags, then the hidden RAM buffers that exist, bank, vector
        /// count, boot state, read position, and then the part, disk and overwrite data that this
        /// configuration uses, and last the chips, memory, display and sound. SetSnapshot has to
        /// read the same order, so a snapshot only loads into an instance set up from the same
        /// program element.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool status = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(romEnabled_Kernel);
            snapshot.Write(romEnabled_BASIC);
            snapshot.Write(romEnabled_SelfTest);
            if (auxMemory != null)
                snapshot.Write(auxMemory);
            if (basicMemory != null)
                snapshot.Write(basicMemory);
            if (swram != null)
                snapshot.Write(swram);
            snapshot.Write(cart_ActiveBank);
            snapshot.Write(interruptVectorSetCountCurr);
            snapshot.Write(booting);
            snapshot.Write(programROM_ReadPos);
            if (partCount > 1)
                snapshot.Write(activePart);
            if (activeDisk != 0)
                snapshot.Write(activeDisk);
            if (writeableDisk != -1)
            {
                snapshot.Write(overwritten.Count);
                for (int i = 0; i < overwritten.Count; i++)
                    overwritten[i].GetSnapshot(snapshot);
            }

            // The && chain stops at the first failure, so later components are not written; Close
            // runs either way.
            if (cpu.GetSnapshot(snapshot) && antic.GetSnapshot(snapshot) && gtia.GetSnapshot(snapshot) && pokey.GetSnapshot(snapshot) && pia.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                status = true;

            snapshot.Close();

            return status;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool status = false;

            // Id and release were already checked by CheckSnapshot and are only skipped here.
            snapshot.ReadByte();
            snapshot.ReadByte();
            romEnabled_Kernel = snapshot.ReadBoolean();
            romEnabled_BASIC = snapshot.ReadBoolean();
            romEnabled_SelfTest = snapshot.ReadBoolean();
            if (auxMemory != null)
                snapshot.ReadBytes(auxMemory);
            if (basicMemory != null)
                snapshot.ReadBytes(basicMemory);
            if (swram != null)
                snapshot.ReadBytes(swram);
            cart_ActiveBank = snapshot.ReadInt();
            interruptVectorSetCountCurr = snapshot.ReadUInt();
            booting = snapshot.ReadInt();
            programROM_ReadPos = snapshot.ReadInt();
            if (partCount > 1)
            {
                activePart = snapshot.ReadInt();
                // A later BASIC part is extracted again from originalROM; part 0 leaves programROM
                // as it is.
                if (activePart > 0)
                {
                    programROM = ExtractBASFromCAS(originalROM, activePart);
                    mediaType = FILE_CASSETTE;
                }
            }
            if (activeDisk != 0)
            {
                // The overwrite list is cleared first so that UpdateDisk, run inside ActivateDisk,
                // does not apply writes meant for the current disk to the newly loaded one.
                if (writeableDisk != -1)
                    overwritten = new List<OverwrittenData>();
                ActivateDisk(snapshot.ReadInt());
            }
            if (writeableDisk != -1)
            {
                int writingsCount = snapshot.ReadInt();
                overwritten = new List<OverwrittenData>();
                for (int i = 0; i < writingsCount; i++)
                {
                    overwritten.Add(new OverwrittenData());
                    overwritten[i].SetSnapshot(snapshot);
                }
                // The overwrite list read from the snapshot is written back onto the image only
                // when the writeable disk is the active one.
                if (writeableDisk == activeDisk)
                    UpdateDisk();
            }

            if (cpu.SetSnapshot(snapshot) && antic.SetSnapshot(snapshot) && gtia.SetSnapshot(snapshot) && pokey.SetSnapshot(snapshot) && pia.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                status = true;

            snapshot.Close();

            return status;
        }

        /// <summary>
        /// Does nothing when the disk is already active or the download returns null. Otherwise the
        /// file at position disk - 1 of the Download "files" list is loaded, exactly one switch is
        /// enabled, the ATR header is removed unless raw, and earlier writes are put back if this
        /// disk is writeable. programROM_ReadPos is not changed.
        /// </summary>
        public void ActivateDisk(int disk)
        {
            if (activeDisk == disk)
                return;
            string[] fileNames = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",");
            byte[] programROM = Downloader.Load("Atari_8BIT/" + this.programTitle + "/" + Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",")[disk - 1], 0);
            if (programROM == null)
                return;
            if (disk1 != null)
                disk1.Enabled = (disk == 1);
            if (disk2 != null)
                disk2.Enabled = (disk == 2);
            if (disk3 != null)
                disk3.Enabled = (disk == 3);
            if (disk4 != null)
                disk4.Enabled = (disk == 4);
            activeDisk = disk;
            if (!DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "raw"))
                this.programROM = ExtractATRFile(programROM);
            else
                this.programROM = programROM;
            if (writeableDisk == activeDisk)
                UpdateDisk();
        }

        /// <summary>
        /// Records a copy of bytes just written to the image, so they can be put back after a
        /// reload or saved in snapshots. An earlier entry with the same position and length is
        /// replaced, e.g. writing 128 bytes at 384 twice keeps one entry with the newer data.
        /// </summary>
        public void OverwriteDisk(int position, int length)
        {
            OverwrittenData overwriting = new OverwrittenData();

            for (int i = 0; i < overwritten.Count(); i++)
                if (position == overwritten[i].position && length == overwritten[i].length)
                {
                    overwritten.RemoveAt(i);
                    break;
                }
            overwriting.position = position;
            overwriting.length = length;
            overwriting.data = new byte[length];
            Array.Copy(programROM, position, overwriting.data, 0, length);
            overwritten.Add(overwriting);
        }

        /// <summary>
        /// Entries are applied in list order, so where they overlap, the later one wins.
        /// </summary>
        public void UpdateDisk()
        {
            for (int i = 0; i < overwritten.Count(); i++)
                Array.Copy(overwritten[i].data, 0, programROM, overwritten[i].position, overwritten[i].length);
        }

        public bool Cassette(int action)
        {
            return true;
        }
        #endregion

        #region Private Atari_8BIT Methods

        /// <summary>
        /// Called from both memory hooks for every access while banking is active; it always
        /// returns false, so the hooks always go on to chip routing.
        /// </summary>
        private bool Check_BankSwitch(uint location)
        {
            switch (cart_Banking)
            {
                case CART_BANKING_4x8K:
                    // Traced: an access to 0xD502 has low bits 2, so the block at offset 16384
                    // goes to 0x8000-0x9FFF.
                    if (location >= 0xD500 && location <= 0xD5FF)
                    {
                        switch (location & 3)
                        {
                            case 0:
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, 0, ROM_CARTRIDGE_8K_AMOUNT);
                                break;
                            case 1:
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, ROM_CARTRIDGE_8K_AMOUNT, ROM_CARTRIDGE_8K_AMOUNT);
                                break;
                            case 2:
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, ROM_CARTRIDGE_8K_AMOUNT * 2, ROM_CARTRIDGE_8K_AMOUNT);
                                break;
                            case 3:
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, ROM_CARTRIDGE_8K_AMOUNT * 3, ROM_CARTRIDGE_8K_AMOUNT);
                                break;
                        }
                    }
                    break;
                case CART_BANKING_XEGS:
                    // Bank switch by one time address access
                    if (location >= 0xD500 && location <= 0xD5FF)
                    {
                        // The first switch makes the whole 16K window read-only, replacing the
                        // 8K-only protection set up without "riged".
                        if (cart_ActiveBank == 0)
                            memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                        int banks = programROM.Length / 8192;
                        // The bank number is the byte now held at the accessed address, masked
                        // with banks - 1, so the bank count has to be a power of two. Traced for
                        // 64K: 8 banks, value 0x0B & 7 = 3, offset 24576, and cart_ActiveBank
                        // becomes 4.
                        int bankToUse = memory.ReadByte(location);
                        if ((bankToUse & (banks - 1)) != (cart_ActiveBank - 1))
                        {
                            cart_ActiveBank = (bankToUse & (banks - 1));
                            memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, cart_ActiveBank * 8192, 8192);
                            cart_ActiveBank++;
                        }
                    }
                    break;
                case CART_BANKING_SW_XEGS:
                    // Bank switch by one time address access
                    if (location >= 0xD500 && location <= 0xD5FF)
                    {
                        int banks = programROM.Length / 8192;
                        byte bankToUse = memory.ReadByte(location);
                        // Bit 7 set switches 0x8000-0xBFFF to RAM: the saved swram content is
                        // written back and made writable, and cart_ActiveBank becomes 0x80 to mark
                        // the RAM state.
                        if (BitLogic.IsSet(0x80, bankToUse))
                        {
                            if (!BitLogic.IsSet(0x80, (byte)cart_ActiveBank))
                            {
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, swram);
                                memory.SetReadWrite(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                            }
                            cart_ActiveBank = 0x80;
                        }
                        else
                        {
                            // Leaving RAM saves the current RAM into swram before making the
                            // window read-only, then maps the selected bank at 0x8000 and the last
                            // bank at 0xA000.
                            if (BitLogic.IsSet(0x80, (byte)cart_ActiveBank))
                            {
                                cart_ActiveBank = (bankToUse & (banks - 1));
                                memory.WriteToArray(ROM_CARTRIDGE_16K_START, swram, 0, ROM_CARTRIDGE_16K_AMOUNT);
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, cart_ActiveBank * 8192, 8192);
                                memory.WriteArray(ROM_CARTRIDGE_8K_START, programROM, programROM.Length - 8192, 8192);
                                this.cart_Banking = CART_BANKING_SW_XEGS;
                            }
                            else if ((bankToUse & (banks - 1)) != (cart_ActiveBank))
                            {
                                // A bank change while in ROM mode only replaces 0x8000-0x9FFF;
                                // 0xA000 keeps the last bank.
                                cart_ActiveBank = (bankToUse & (banks - 1));
                                memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, cart_ActiveBank * 8192, 8192);
                                memory.SetReadOnly(ROM_CARTRIDGE_16K_START, ROM_CARTRIDGE_16K_AMOUNT);
                            }
                        }
                    }
                    break;
                case CART_BANKING_2x4x4_1x8K:
                    switch (location)
                    {
                        // Traced: 0x8FF6 + n loads the 4K block at n * 4096 into 0x8000, and
                        // 0x9FF6 + n loads 16384 + n * 4096 into 0x9000, e.g. 0x9FF8 gives 24576.
                        case 0x8FF6:
                            memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, 0, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 1 (lower bank 0)
                            break;
                        case 0x8FF6 + 1:
                            memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, (ROM_CARTRIDGE_8K_AMOUNT / 2) * 1, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 1 (lower bank 1)
                            break;
                        case 0x8FF6 + 2:
                            memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, (ROM_CARTRIDGE_8K_AMOUNT / 2) * 2, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 1 (lower bank 2)
                            break;
                        case 0x8FF6 + 3:
                            memory.WriteArray(ROM_CARTRIDGE_16K_START, programROM, (ROM_CARTRIDGE_8K_AMOUNT / 2) * 3, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 1 (lower bank 3)
                            break;
                        case 0x9FF6:
                            memory.WriteArray(0x9000, programROM, 16384, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 2 (upper bank 0)
                            break;
                        case 0x9FF6 + 1:
                            memory.WriteArray(0x9000, programROM, 20480, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 2 (upper bank 1)
                            break;
                        case 0x9FF6 + 2:
                            memory.WriteArray(0x9000, programROM, 24576, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 2 (upper bank 2)
                            break;
                        case 0x9FF6 + 3:
                            memory.WriteArray(0x9000, programROM, 28672, ROM_CARTRIDGE_8K_AMOUNT / 2); // Block 2 (upper bank 3)
                            break;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Called with subroutine target addresses; each handled address either changes machine
        /// state and returns a nonzero value to the Device base, or returns 0 to let the OS code
        /// run. The SIOV case reads the device control block at 0x300-0x30B and copies data between
        /// programROM and memory at programROM_ReadPos.
        /// </summary>
        public override int Check_SubroutineCall(uint address)
        {
            switch (address)
            {
                case VECTOR_DSKINV:
                    if (mediaType == FILE_DISKETTE)
                        return 0;
                    // Outside diskette mode the disk handler is answered at once with status 0x80
                    // in 0x303 and the sign flag set.
                    memory.WriteByte(0x303, 0x80);
                    ((MOS6502)cpu).SetFlag_Sign(0x80);
                    return 3;

                case VECTOR_CSOPIV: return 3; // Cassette open for input

                case VECTOR_CIOV:
                    // For part 0 of a cassette, a block whose byte at offset 2 is 0xFE is skipped
                    // by 0x84 bytes, the same cut that ExtractCASFile applies.
                    if (mediaType == FILE_CASSETTE && activePart == 0 && programROM_ReadPos < programROM.Length)
                        if (programROM[programROM_ReadPos + 2] == 0xFE)
                            programROM_ReadPos += 0x84;
                    break;

                case VECTOR_SIOV:
                    // AUX1:
                    // $0A - Load program, binary
                    // $05, $08, $09 - Single, phisical and MFM read
                    byte deviceHex = memory.ReadByte(0x300);
                    byte deviceID = memory.ReadByte(0x301);
                    byte commandID = memory.ReadByte(0x302);
                    byte deviceStatus = memory.ReadByte(0x303);
                    ushort currentPosInMem = memory.ReadWord(0x304);
                    ushort sectorsTransfered = memory.ReadWord(0x308);

                    // Result returned by the SIOV paths; disk reads and writes replace it with
                    // DISK_READ_DELAY.
                    int external = 3;
                    if (bootWithoutBasic && option.Pressed)
                        option.Pressed = false;

                    switch (deviceHex)
                    {
                        // Disk Drive
                        case 0x31:
                            if (mediaType != FILE_DISKETTE)
                                break;
                            // The sector number at 0x30A gives the offset, e.g. sector 4 gives (4
                            // - 1) * 128 = 384. siovPosFix leaves the position unchanged for
                            // sector 0, which would give -128.
                            if (!siovPosFix || ((memory.ReadWord(0x30A) - 1) * 128) >= 0)
                                programROM_ReadPos = ((memory.ReadWord(0x30A) - 1) * 128);

                            // Layout:
                            // Reading:
                            // 0	= Read       $52 = R
                            // Writting:
                            // 1	= Put        $50 = P
                            // 3	= Write      $57 = W
                            // Others:
                            // 253	= Status     $53 = S

                            switch (commandID)
                            {
                                //Read
                                case 0x52:
                                    if (programROM_ReadPos < programROM.Length)
                                    {
                                        // The word at 0x308 counts bytes, not sectors; copying
                                        // stops at the end of the image, and the buffer address at
                                        // 0x304 moves forward by one per byte.
                                        for (int i = 0; i < sectorsTransfered; i++)
                                            if (programROM_ReadPos < programROM.Length)
                                                memory.WriteByte_Mapped(currentPosInMem++, programROM[programROM_ReadPos++]);
                                        external = DISK_READ_DELAY;
                                    }
                                    break;
                                case 0x53:
                                    // The status command sets 1 in DSTATS, clears the sign flag
                                    // and returns before the common status code at the end.
                                    memory.WriteByte(0x303, 1); //DSTATS
                                    ((MOS6502)cpu).SetFlag_Sign(0);
                                    return external;
                                case 0x57:
                                    // Writes change the image only when the active disk is the
                                    // writeable one; the bytes read from memory are recorded
                                    // through OverwriteDisk, and Y is set to 64.
                                    if (activeDisk == writeableDisk)
                                        if (programROM_ReadPos < programROM.Length)
                                        {
                                            // Store the original segment
                                            int oldPos = programROM_ReadPos;
                                            for (int i = 0; i < sectorsTransfered; i++)
                                                if (programROM_ReadPos < programROM.Length)
                                                    programROM[programROM_ReadPos++] = memory.ReadByte_Mapped(currentPosInMem++);
                                            OverwriteDisk(oldPos, sectorsTransfered);
                                            external = DISK_READ_DELAY;
                                            ((MOS6502)cpu).registerY = 64;
                                        }
                                    break;
                                case 0x50:
                                    if (activeDisk == writeableDisk)
                                        if (programROM_ReadPos < programROM.Length)
                                        {
                                            int oldPos = programROM_ReadPos;
                                            for (int i = 0; i < sectorsTransfered; i++)
                                                if (programROM_ReadPos < programROM.Length)
                                                    programROM[programROM_ReadPos++] = memory.ReadByte_Mapped(currentPosInMem++);
                                            OverwriteDisk(oldPos, sectorsTransfered);
                                            external = DISK_READ_DELAY;
                                            ((MOS6502)cpu).registerY = 64;
                                        }
                                    break;
                            }
                            break;

                        // Additional disk drives
                        case 0x32:
                        case 0x33:
                        case 0x34:
                            // With singleDrive, status requests to drives 2-4 get 0 in DSTATS;
                            // every other command falls through to the common status code.
                            if (singleDrive && commandID == 0x53)
                            {
                                memory.WriteByte(0x303, 0); //DSTATS
                                ((MOS6502)cpu).SetFlag_Sign(0);
                                return external;
                            }
                            break;

                        // Cassette
                        case 0x60: // Generally not kept with ready timings.
                            if (mediaType != FILE_CASSETTE)
                                break;

                            // When the current BASIC part has been read to the end and more parts
                            // exist, the next one is extracted and reading starts again at 0.
                            if (programROM_ReadPos == programROM.Length && partCount > activePart+1)
                            {
                                activePart++;
                                programROM = ExtractBASFromCAS(originalROM, activePart);
                                programROM_ReadPos = 0;
                                mediaType = FILE_CASSETTE;
                            }

                            if (commandID != 0x52)
                                break;

                            // One byte more than the 0x308 count is copied, e.g. a count of 131
                            // moves 132 bytes.
                            if (programROM_ReadPos < programROM.Length)
                                for (int i = 0; i < sectorsTransfered + 1; i++)
                                    if (programROM_ReadPos < programROM.Length)
                                        memory.WriteByte_Mapped(currentPosInMem++, programROM[programROM_ReadPos++]);
                            break;

                        // Drives other than the active fail on us (as opposed to read, but fail!).
                        default:
                            // Unhandled devices under siovFix either get the sign flag set to 0xFF
                            // (no jump address) or have the program counter moved to siovJump.
                            if (siovFix && siovJump == 0)
                            {
                                ((MOS6502)cpu).SetFlag_Sign(0xFF);
                                return external;
                            }
                            else if (siovFix && siovJump != 0)
                            {
                                ((MOS6502)cpu).programCounter = siovJump;
                                return 0;
                            }
                            break;
                    }
                    // Last chance fix for flicker
                    memory.WriteByte(0x0303, 1); //DSTATS
                    ((MOS6502)cpu).SetFlag_Sign(0);
                    // Every SIOV path that breaks out of the switch reaches this point, so its
                    // DSTATS is 1 and the sign flag is cleared.
                    return external;

                case VECTOR_SETVBV: // Clock fix
                    // X is divided by 3 only when SETVBV is reached at the OS-specific program
                    // counter checked for each revision.
                    if (osRevision == OS_REV_B && cpu.ProgramCounter() == 0xEF79)
                        ((MOS6502)cpu).registerX /= 3;
                    if (osRevision == OS_REV_2 && cpu.ProgramCounter() == 0xFD18)
                        ((MOS6502)cpu).registerX /= 3;
                    break;

                case 0xC66E:
                case 0xF3B2:
                    // Each address counts only for its own OS: 0xF3B2 on Rev.B and 0xC66E on
                    // Rev.2. It loads a prepared program when WARMST is 0 or warmStartFix is set.
                    if (osRevision == OS_REV_B && address == 0xF3B2 || osRevision == OS_REV_2 && address == 0xC66E)
                    {
                        if (mediaType == FILE_PRGPRENA)
                        {
                            if (memory.ReadByte(ADDRESS_WARMST) == 0x00 || warmStartFix)
                            {
                                // startFix goes straight to the known start address; COLDST is
                                // cleared first, and startAddress is reset so the call happens
                                // once.
                                if (startFix && startAddress != 0)
                                {
                                    memory.WriteByte(ADDRESS_COLDST, 0);
                                    ((MOS6502)cpu).JSR(startAddress);
                                    startAddress = 0;
                                    return -1;
                                }
                                // Parses the next run of segments; an INIT address found there is
                                // called before the run address, and the next time this hook is
                                // reached, parsing continues from extractPos.
                                ExtractCOMFile(programROM);
                                if (jumpAddress != 0)
                                {
                                    ((MOS6502)cpu).JSR(jumpAddress);
                                    jumpAddress = 0;
                                    return -1;
                                }
                                else if (startAddress != 0)
                                {
                                    memory.WriteByte(ADDRESS_COLDST, 0);
                                    ((MOS6502)cpu).JSR(startAddress);
                                    startAddress = 0;
                                    return -1;
                                }
                            }
                        }
                    }
                    break;

                case 0xFF73: // XL CIOV beg: Disable BASIC
                    if (osRevision == OS_REV_2)
                    {
                        ((MOS6502)cpu).ClearFlag_Carry();
                        return 3;
                    }
                    break;
                case 0xE739: // Run BASIC, there is probably a more natural approach
                    if (osRevision == OS_REV_2)
                        if (mediaType == 101 || toBasic)
                            return 3;
                    break;
                case 0xF2FD: // XL OS COLDSTAR
                    if (osRevision == OS_REV_2)
                    {
                        if (mediaType == 101 && programROM != null)
                        {
                            // Injects a BASIC listing at cold start. The first 14 bytes are seven
                            // little-endian words, each shifted by the word at 0x02E7 and stored
                            // from 0x80 on, with the seventh also stored at 0x8E and 0x90; the
                            // rest is copied to the second word's address. For example, offset
                            // 0x0700 and stored word 0x0012 give 0x0712.
                            ushort offset = memory.ReadWord(0x02E7);
                            // BASIC 1st Line:           10 XIO 15,#6,0,0,"DN:*"
                            memory.WriteWord(0x80, (ushort)(programROM[0] + programROM[1] * 256 + offset));
                            memory.WriteWord(0x82, (ushort)(programROM[2] + programROM[3] * 256 + offset));
                            memory.WriteWord(0x84, (ushort)(programROM[4] + programROM[5] * 256 + offset));
                            memory.WriteWord(0x86, (ushort)(programROM[6] + programROM[7] * 256 + offset));
                            memory.WriteWord(0x88, (ushort)(programROM[8] + programROM[9] * 256 + offset));
                            memory.WriteWord(0x8A, (ushort)(programROM[10] + programROM[11] * 256 + offset));
                            memory.WriteWord(0x8C, (ushort)(programROM[12] + programROM[13] * 256 + offset));
                            memory.WriteWord(0x8E, (ushort)(programROM[12] + programROM[13] * 256 + offset));
                            memory.WriteWord(0x90, (ushort)(programROM[12] + programROM[13] * 256 + offset));
                            // BASIC 1st Line:           XIO 15,#6,0,0,"DN:*"
                            memory.WriteArray((ushort)(programROM[2] + programROM[3] * 256 + offset), programROM, 14, programROM.Length - 14);
                            // Re-run the basic line     RUN "D:*.*"
                            memory.WriteByte(0x580, 0x52);
                            // The bytes from 0x580 are followed by 0x9B as the line end, and the
                            // PC moves to 0xA073 to run them.
                            memory.WriteByte(0x580 + 1, 0x55);
                            memory.WriteByte(0x580 + 2, 0x4E);
                            memory.WriteByte(0x580 + 3, 0x9B);
                            cpu.ProgramCounter(0xA073);
                            // The next part replaces programROM, or programROM becomes null, so
                            // the injection runs only once per part.
                            if (partCount > activePart + 1)
                            {
                                activePart++;
                                programROM = ExtractBASFromCAS(originalROM, activePart);
                                programROM_ReadPos = 0;
                                mediaType = FILE_CASSETTE;
                            }
                            else
                                programROM = null;
                            return 1;
                        }
                        else if (runCommand != null)
                        {
                            // Re-run the basic line     RUN "D:*.*"
                            memory.WriteByte(0x580, 0x52);
                            memory.WriteByte(0x580 + 1, 0x55);
                            memory.WriteByte(0x580 + 2, 0x4E);
                            memory.WriteByte(0x580 + 3, 0x22);
                            // The run command's characters are written as single bytes after the
                            // opening quote, followed by 0x9B; runCommand is then cleared so this
                            // happens once.
                            for (int i = 0; i < runCommand.Length; i++)
                                memory.WriteByte((uint)(0x580 + 4 + i), (byte)runCommand[i]);
                            memory.WriteByte((uint)(0x580 + 4 + runCommand.Length), 0x9B);
                            cpu.ProgramCounter(0xA073);
                            runCommand = null;
                            return 1;
                        }
                    }
                    break;
            }
            return 0;
        }

        public override int Check_SubroutineReturn(uint address)
        {
            // Each return through 0xF6E2 while the counter is positive writes 0 to 0x02FC, e.g.
            // keypress="2" affects the first two such returns.
            if (address == 0xF6E2 && bootingKeyPressed > 0)
            {
                memory.WriteByte(0x02FC, 0x00);
                bootingKeyPressed--;
            }
            return 0;
        }

        public override void Memory_Reading(uint location)
        {
            // Check if read happens on cartridge banking switching.
            if (cart_Banking != CART_BANKING_1x8K && Check_BankSwitch(location))
                return;
            // Routes addresses from 0xD000 up by range: below 0xD200 to GTIA, below 0xD300 to
            // POKEY, below 0xD400 to PIA, and all higher addresses to ANTIC.
            if (location >= GTIA_START)
                if (location < POKEY_START)
                {
                    // There is code that uses reading protection as a way to be able to save crash values from GTIA.
                    if (unlockLoading && location == 0xD017 && cpu.ProgramCounter() / 0x100 == 0x08)
                        memory.WriteByte(0xD017, 0x0F);

                    // The unlock write takes place before GTIA handles the read, and only while
                    // the PC is in 0x0800-0x08FF.
                    gtia.Memory_Reading(location);
                }
                else if (location < PIA_START)
                    pokey.Memory_Reading(location);
                else if (location < ANTIC_START)
                    pia.Memory_Reading(location);
                else
                    antic.Memory_Reading(location);
        }

        public override void Memory_Writing(uint location)
        {
            // Check if write happens on cartridge banking switching.
            if (cart_Banking != CART_BANKING_1x8K && Check_BankSwitch(location))
                return;
            // The chips are not told about a write while the byte at the address the CPU's
            // ProgramCounter() reports is 0x91.
            if (indirectAddressingFix && memory.ReadByte(cpu.ProgramCounter()) == 0x91)
                return;
            if (location >= GTIA_START)
                if (location < POKEY_START)
                    gtia.Memory_Writing(location);
                else if (location < PIA_START)
                    pokey.Memory_Writing(location);
                else if (location < ANTIC_START)
                    pia.Memory_Writing(location);
                else
                    antic.Memory_Writing(location);
        }

        public override void Update()
        {
            antic.Update();
            gtia.Update();
            pokey.Update();
            pia.Update();
        }

        public override bool Run()
        {
            if (!base.Run())
                return false;

            // Budget for one frame; the last instruction can overrun it, and the overrun is not
            // carried into the next frame.
            int cycles = gtia.pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;

            while (cycles > 0)
            {
                if (!cpu.Run())
                    return false;
                cycles -= cpu.cyclesSpent;

                // ANTIC gets two cycles per CPU cycle; any extra cycles it returns count against
                // the budget, the instruction and the CPU total. Traced: a 4-cycle instruction
                // plus 3 returned cycles uses 7 from the budget, and POKEY and PIA then advance by
                // 7.
                int cyclesClock = antic.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                if (cyclesClock > 0)
                {
                    cycles -= cyclesClock;
                    cpu.cyclesSpent += cyclesClock;
                    cpu.totalCyclesSpent += cyclesClock;
                }

                pokey.Run(cpu.cyclesSpent);
                pia.Run(cpu.cyclesSpent);
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            int cycles = gtia.pal ? CPU_CYCLES_PER_FRAME_PAL : CPU_CYCLES_PER_FRAME_NTSC;

            while (cycles > 0)
            {
                if (!cpu.Run())
                    return false;
                cycles -= cpu.cyclesSpent;

                int cyclesClock = antic.Run(cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                if (cyclesClock > 0)
                {
                    cycles -= cyclesClock;
                    cpu.cyclesSpent += cyclesClock;
                    cpu.totalCyclesSpent += cyclesClock;
                }

                pokey.Run(cpu.cyclesSpent);
                pia.Run(cpu.cyclesSpent);

                // Same loop as Run, but it asks the debugger whether to stop when the CPU is in
                // state 32 with nothing pending, or has a pending move into state 32.
                if (cpu.state == 32 && cpu.pendingState == 0)
                {
                    if (debugger.CheckBreak())
                        break;
                }
                else if (cpu.state != 32 && cpu.pendingState == 32)
                {
                    if (debugger.CheckBreak())
                        break;
                }
            }

            return true;
        }

        public override bool Terminate()
        {
            if (!base.Terminate())
                return false;
            return true;
        }
        #endregion

        #region Private Atari_8BIT Attributes

        // Memory.
        public int osRevision;
        /// <summary>
        /// Set from the Media "basic" attribute on diskettes; lets the 0xE739 hook go to BASIC on
        /// XL.
        /// </summary>
        private bool toBasic;
        private string runCommand;
        /// <summary>
        /// Set to 1 or 2 in Initialize and saved in snapshots.
        /// </summary>
        public int booting;
        public int bootingKeyPressed;
        private bool bootWithoutBasic; // literaly press an additional key -_-
        public bool indirectAddressingFix;
        /// <summary>
        /// Current ROM mapping; SetROM compares against these flags, and snapshots restore them
        /// without remapping memory.
        /// </summary>
        public bool romEnabled_Kernel;
        public bool romEnabled_BASIC;
        public bool romEnabled_SelfTest;
        public bool noSelfTest;
        private byte[] basicROM;
        /// <summary>
        /// Backing store for RAM under the XL kernel ROMs; it is only allocated for XL, so it only
        /// appears in snapshots there.
        /// </summary>
        private byte[] auxMemory;
        private byte[] basicMemory;
        private bool fixedKernelROM;
        /// <summary>
        /// Saved RAM of 0x8000-0xBFFF for the SWXEGS scheme, swapped by Check_BankSwitch when bit 7
        /// changes.
        /// </summary>
        private byte[] swram;

        // Tape & Disk
        public ushort extractPos;
        /// <summary>
        /// Set from 0x02E0 or the first segment; nonzero values are called once by Initialize or
        /// the boot hook and then cleared.
        /// </summary>
        public ushort startAddress;
        public ushort jumpAddress;
        private bool unlockLoading;
        private bool startFix;
        private bool endFix;
        private bool warmStartFix;
        private bool siovFix;
        private bool siovPosFix;
        private ushort siovJump;

        // Cartridge
        private uint cart_Banking = CART_BANKING_1x8K;
        /// <summary>
        /// Its meaning depends on the scheme: XEGS stores bank + 1 (0 = none), SWXEGS stores the
        /// bank or 0x80 for RAM, and 4x8K keeps its initial 1.
        /// </summary>
        private int cart_ActiveBank = 1;
        /// <summary>
        /// Compared against and updated by IsProgramCodeDirty.
        /// </summary>
        private int cart_PrevActiveBank = 1;

        // Disk
        private int activeDisk;
        /// <summary>
        /// Makes status requests to drives 2-4 succeed with 0 in DSTATS.
        /// </summary>
        private bool singleDrive;
        private int writeableDisk = -1; // 0 or greater to activate the writing facility.
        /// <summary>
        /// Writes to the writeable disk, kept so ActivateDisk, UpdateDisk and snapshots can apply
        /// them again to a freshly loaded image.
        /// </summary>
        private List<OverwrittenData> overwritten = new List<OverwrittenData>();
        /// <summary>
        /// Shared read/write cursor into programROM, used by the SIOV disk and cassette cases and
        /// by the CIOV skip.
        /// </summary>
        public int programROM_ReadPos;
        /// <summary>
        /// Returned by SIOV after disk transfers; the Media "delay" attribute overrides it.
        /// </summary>
        private int DISK_READ_DELAY = 30000;

        /// <summary>
        /// Only when there is more than one part do snapshots carry activePart and SIOV go on to
        /// the next part.
        /// </summary>
        private int partCount = 1;
        private int activePart;
        public byte[] originalROM;

        // Controller
        public Keys[] KeyList = new Keys[]
        {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J,
            Keys.K, Keys.L, Keys.M, Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T,
            Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z,
            Keys.OemMinus, Keys.OemPlus, Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.OemSemicolon, Keys.OemQuotes,
            Keys.OemPipe, Keys.OemComma, Keys.OemPeriod, Keys.OemQuestion,
            Keys.CapsLock, Keys.Enter, Keys.Escape, Keys.Tab, Keys.Space, Keys.Back,
            Keys.LeftControl, Keys.RightControl, Keys.LeftShift, Keys.RightShift
        };

        // Options
        public Option disk1;
        public Option disk2;
        public Option disk3;
        public Option disk4;

        // Change tag
        private uint interruptVectorSetCountCurr;
        /// <summary>
        /// IsProgramCodeDirty compares Curr against Prev; Curr is saved in snapshots.
        /// </summary>
        private uint interruptVectorSetCountPrev;

        /// <summary>
        /// Comparison instance rebuilt from snapshots by GetDataBlock; it is null when no snapshot
        /// is being compared.
        /// </summary>
        private Atari_8BIT checkState;

        #endregion

        #region OverwrittenData class

        /// <summary>
        /// One recorded disk write: image position, byte count and the bytes themselves; it is
        /// saved in snapshots as position, length, then data.
        /// </summary>
        public class OverwrittenData
        {
            public int position; // Position in the file.
            public int length; // Number of bytes written.
            public byte[] data; // What is written.
            public bool GetSnapshot(Snapshot snapshot)
            {
                snapshot.Write(position);
                snapshot.Write(length);
                snapshot.Write(data);
                return true;
            }

            /// <summary>
            /// The buffer is allocated from the length just read, so the position, length, data
            /// order must match GetSnapshot.
            /// </summary>
            public bool SetSnapshot(Snapshot snapshot)
            {
                position = snapshot.ReadInt();
                length = snapshot.ReadInt();
                data = new byte[length];
                snapshot.ReadBytes(data);
                return true;
            }
        }
        #endregion
    }
}
