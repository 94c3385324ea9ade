/*
 * Emulates a MOS6502-based computer with a TED video chip and an optional SID. Initialize builds a
 * 64K memory, loads kernel and BASIC images from embedded resources, reads options from the
 * program's XML element and creates the CPU, TED, SID and input objects. Run and Debug step the
 * CPU through one frame at a time, passing its cycles to TED and SID, and start a program
 * automatically by typing into the machine's keyboard buffer. The memory hooks emulate I/O
 * registers and switch the upper 32K between the ROM images and a shadow RAM array.
 * Check_SubroutineCall intercepts kernel entry points so that diskette reads are served from the
 * program image through Diskette_ReadNext.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Pantheon.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Pantheon.Emulators
{
    public class Commodore_Plus4 : Device
    {
        /// <summary>
        /// Every snapshot begins with this ID and RELEASE, and CheckSnapshot accepts a snapshot
        /// only when both bytes match exactly.
        /// </summary>
        private const byte DEVICE_ID = 0x1B;
        private const byte RELEASE = 0x01;

        // CPU clock and cycles.
        private const int NTSC_CPU_CLOCK = 1792080;
        /// <summary>
        /// Run and Debug use this as the NTSC cycle budget for one frame. While speedBoost is set,
        /// the budget is multiplied by PAL_VIC_CYCLES_PER_CPU_CYCLE, so 29868 becomes 298680.
        /// </summary>
        private const int NTSC_CPU_CYCLES_PER_FRAME = 29868; //1792080 / 60
        /// <summary>
        /// The TED clock is exactly 8 times the CPU clock (1792080 × 8 = 14336640), which is where
        /// the per-CPU-cycle ratio on the next line comes from.
        /// </summary>
        private const int NTSC_VIC_CLOCK = 14336640;
        private const int NTSC_VIC_CYCLES_PER_CPU_CYCLE = 8;
        private const int PAL_CPU_CLOCK = 1778400;
        private const int PAL_CPU_CYCLES_PER_FRAME = 35568; //1778400 / 50
        /// <summary>
        /// 1778400 × 10 = 17784000, so under PAL each CPU cycle is worth 10 TED cycles.
        /// </summary>
        private const int PAL_VIC_CLOCK = 17784000;
        /// <summary>
        /// Run and Debug use this factor for two things: converting CPU cycles to TED cycles under
        /// PAL, and, under either standard, scaling the frame budget while speedBoost is on.
        /// </summary>
        private const int PAL_VIC_CYCLES_PER_CPU_CYCLE = 10;

        // Memory sizes.
        public bool is16K;
        private const uint MEMORY_START = 0x0000;
        /// <summary>
        /// This is the full 64K address space. It is used to size the Memory object and as the
        /// range that GetProgramCode disassembles.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x10000;
        /// <summary>
        /// The upper 32K (0x8000-0xFFFF) is the banked area: it holds either the ROM images or the
        /// contents of upperRAM, depending on upperRAMActive and upperROMConfig.
        /// </summary>
        private const uint UPPER_MEMORY_START = 0x8000;
        private const uint UPPER_MEMORY_AMOUNT = 0x8000;
        /// <summary>
        /// Under ROM configuration 0, the BASIC image sits at 0x8000-0xBFFF and the kernel image at
        /// 0xC000-0xFFFF. ConfigureUpperMemory, ROM_Read and Memory_Writing all rely on these
        /// bases.
        /// </summary>
        private const uint ROM_BASIC_START = 0x8000;
        private const uint ROM_BASIC_AMOUNT = 0x4000;
        private const uint KERNEL_START = 0xC000;
        private const uint KERNEL_AMOUNT = 0x4000;
        private const uint CHARACTER_SET_START = 0xD000;
        private const uint CHARACTER_SET_AMOUNT = 0x1000;

        // Device specific memory locations.
        public const uint REGISTERS_TED_START = 0xFF00;
        /// <summary>
        /// The TED register window is 0xFF00-0xFF1F. ROM_SELECT and RAM_SELECT lie above it, so the
        /// memory hooks handle them here and never forward them to TED.
        /// </summary>
        public const uint REGISTERS_TED_AMOUNT = 32;
        /// <summary>
        /// Only one SID can exist. It sits at one of these two bases, and the memory hooks forward
        /// accesses within REGISTERS_SID_AMOUNT bytes of sid.memoryLocation.
        /// </summary>
        public const uint REGISTERS_SID1_START = 0xFD40;
        public const uint REGISTERS_SID2_START = 0xFE80;
        public const uint REGISTERS_SID_AMOUNT = 32;
        /// <summary>
        /// Addresses 0 and 1 get disassembly labels, and every read of address 1 is overridden in
        /// Memory_Reading.
        /// </summary>
        public const uint PROCESSOR_PORT_DIRECTION = 0;
        public const uint PROCESSOR_PORT_DATA = 1;
        /// <summary>
        /// On reads, all sixteen addresses 0xFD10-0xFD1F behave the same: Memory_Reading stores
        /// 0xFF with bit 4 reflecting the cassette key.
        /// </summary>
        public const uint PIO_6529B_0 = 0xFD10;
        public const uint PIO_6529B_1 = 0xFD11;
        public const uint PIO_6529B_2 = 0xFD12;
        public const uint PIO_6529B_3 = 0xFD13;
        public const uint PIO_6529B_4 = 0xFD14;
        public const uint PIO_6529B_5 = 0xFD15;
        public const uint PIO_6529B_6 = 0xFD16;
        public const uint PIO_6529B_7 = 0xFD17;
        public const uint PIO_6529B_8 = 0xFD18;
        public const uint PIO_6529B_9 = 0xFD19;
        public const uint PIO_6529B_A = 0xFD1A;
        public const uint PIO_6529B_B = 0xFD1B;
        public const uint PIO_6529B_C = 0xFD1C;
        public const uint PIO_6529B_D = 0xFD1D;
        public const uint PIO_6529B_E = 0xFD1E;
        public const uint PIO_6529B_F = 0xFD1F;
        /// <summary>
        /// A write to any address in 0xFD30-0xFD3F latches the inverted data byte into
        /// activeKeyboardColumns.
        /// </summary>
        public const uint KEYBOARD_MATRIX = 0xFD30;
        public const uint KEYBOARD_MATRIX_1 = 0xFD31;
        public const uint KEYBOARD_MATRIX_2 = 0xFD32;
        public const uint KEYBOARD_MATRIX_3 = 0xFD33;
        public const uint KEYBOARD_MATRIX_4 = 0xFD34;
        public const uint KEYBOARD_MATRIX_5 = 0xFD35;
        public const uint KEYBOARD_MATRIX_6 = 0xFD36;
        public const uint KEYBOARD_MATRIX_7 = 0xFD37;
        public const uint KEYBOARD_MATRIX_8 = 0xFD38;
        public const uint KEYBOARD_MATRIX_9 = 0xFD39;
        public const uint KEYBOARD_MATRIX_A = 0xFD3A;
        public const uint KEYBOARD_MATRIX_B = 0xFD3B;
        public const uint KEYBOARD_MATRIX_C = 0xFD3C;
        public const uint KEYBOARD_MATRIX_D = 0xFD3D;
        public const uint KEYBOARD_MATRIX_E = 0xFD3E;
        public const uint KEYBOARD_MATRIX_F = 0xFD3F;
        /// <summary>
        /// Writing to any of these sixteen addresses selects ROM configuration N, where N is the
        /// low nibble of the address; the data byte written is ignored.
        /// </summary>
        public const uint ROM_CONFIG_0 = 0xFDD0;
        public const uint ROM_CONFIG_1 = 0xFDD1;
        public const uint ROM_CONFIG_2 = 0xFDD2;
        public const uint ROM_CONFIG_3 = 0xFDD3;
        public const uint ROM_CONFIG_4 = 0xFDD4;
        public const uint ROM_CONFIG_5 = 0xFDD5;
        public const uint ROM_CONFIG_6 = 0xFDD6;
        public const uint ROM_CONFIG_7 = 0xFDD7;
        public const uint ROM_CONFIG_8 = 0xFDD8;
        public const uint ROM_CONFIG_9 = 0xFDD9;
        public const uint ROM_CONFIG_A = 0xFDDA;
        public const uint ROM_CONFIG_B = 0xFDDB;
        public const uint ROM_CONFIG_C = 0xFDDC;
        public const uint ROM_CONFIG_D = 0xFDDD;
        public const uint ROM_CONFIG_E = 0xFDDE;
        public const uint ROM_CONFIG_F = 0xFDDF;
        /// <summary>
        /// Writing ROM_SELECT switches the upper 32K back to ROM at once. Writing RAM_SELECT only
        /// arms a deferred switch to RAM, using upperRAMOnHold.
        /// </summary>
        public const uint ROM_SELECT = 0xFF3E;
        public const uint RAM_SELECT = 0xFF3F;
        /// <summary>
        /// The Disassemble and Memory_Reading code also treats the six addresses 0xFEF0-0xFEF5 as
        /// mirrors of these registers.
        /// </summary>
        public const uint TIA_6523A_PORTA_DATA = 0xFEE0;
        public const uint TIA_6523A_PORTB_STATUS = 0xFEE1;
        public const uint TIA_6523A_PORTC_HANDSHAKE = 0xFEE2;
        public const uint TIA_6523A_PORTA_DDR = 0xFEE3;
        public const uint TIA_6523A_PORTB_DDR = 0xFEE4;
        public const uint TIA_6523A_PORTC_DDR = 0xFEE5;

        // Paddle speed.
        public const int PADDLE_SPEED = 4;

        public Color[] palette = new Color[]
        {
            new Color(0, 0, 0), // Background.
            new Color(0, 224, 0) // Text.
        };

        // Supported options.
        public Option keyF1, keyF2, keyF3, keyF4;
        /// <summary>
        /// Set by the Controller element's cursorFix attribute. When true, IsKeyDown stops adding
        /// the extra matrix positions that the host Up and Left keys otherwise press.
        /// </summary>
        public bool cursorFix;

        // Key list.
        public Keys[] KeyList = new Keys[]
        {
            Keys.D0,            // Keyboard 00
			Keys.D1,            // Keyboard 01
			Keys.D2,            // Keyboard 02
			Keys.D3,            // Keyboard 03
			Keys.D4,            // Keyboard 04
			Keys.D5,            // Keyboard 05
			Keys.D6,            // Keyboard 06
			Keys.D7,            // Keyboard 07
			Keys.D8,            // Keyboard 08
			Keys.D9,            // Keyboard 09
            Keys.A,             // Keyboard 0A
			Keys.B,             // Keyboard 0B
			Keys.C,             // Keyboard 0C
			Keys.D,             // Keyboard 0D
			Keys.E,             // Keyboard 0E
			Keys.F,             // Keyboard 0F
			Keys.G,             // Keyboard 10
			Keys.H,             // Keyboard 11
			Keys.I,             // Keyboard 12
			Keys.J,             // Keyboard 13
			Keys.K,             // Keyboard 14
			Keys.L,             // Keyboard 15
			Keys.M,             // Keyboard 16
			Keys.N,             // Keyboard 17
			Keys.O,             // Keyboard 18
			Keys.P,             // Keyboard 19
			Keys.Q,             // Keyboard 1A
			Keys.R,             // Keyboard 1B
			Keys.S,             // Keyboard 1C
			Keys.T,             // Keyboard 1D
			Keys.U,             // Keyboard 1E
			Keys.V,             // Keyboard 1F
			Keys.W,             // Keyboard 20
			Keys.X,             // Keyboard 21
			Keys.Y,             // Keyboard 22
			Keys.Z,             // Keyboard 23
            Keys.Escape,        // Keyboard 24
			Keys.Tab,           // Keyboard 25
			Keys.CapsLock,      // Keyboard 26
			Keys.LeftControl,   // Keyboard 27
			Keys.LeftShift,     // Keyboard 28
			Keys.RightShift,    // Keyboard 29
			Keys.Back,          // Keyboard 2A
			Keys.Enter,         // Keyboard 2B
			Keys.Space,         // Keyboard 2C            
            Keys.Insert,        // Keyboard 2D
			Keys.Delete,        // Keyboard 2E
			Keys.Home,          // Keyboard 2F
			Keys.OemMinus,      // Keyboard 30
			Keys.OemPlus,       // Keyboard 31
			Keys.OemOpenBrackets,// Keyboard 32
			Keys.OemCloseBrackets,// Keyboard 33
			Keys.OemSemicolon,  // Keyboard 34
			Keys.OemQuotes,     // Keyboard 35
			Keys.OemTilde,      // Keyboard 36
			Keys.OemPipe,       // Keyboard 37
			Keys.OemComma,       // Keyboard 38
			Keys.OemPeriod,     // Keyboard 39
			Keys.OemQuestion,   // Keyboard 3A
            Keys.OemBackslash,  // Keyboard 3B
			Keys.Left,       // Keyboard 3C
			Keys.Right,     // Keyboard 3D
			Keys.Up,            // Keyboard 3E
			Keys.Down           // Keyboard 3F
        };

        // Status.
        public bool loadStarted, loadAsBASIC, speedBoost;

        // TEDs.
        public TED ted;
        /// <summary>
        /// Stays null unless the Hardware element has a sid1 or sid2 attribute. If both are
        /// present, the sid2 instance is the one kept, because it is assigned second.
        /// </summary>
        public SID sid;

        // Memory.
        private byte[] basicROM;
        /// <summary>
        /// This is a shadow copy of 0x8000-0xFFFF. Memory_Writing mirrors every write at or above
        /// 0x8000 into it, RAM_Read reads from it, and ConfigureUpperMemory copies it into memory
        /// when RAM is banked in.
        /// </summary>
        private byte[] upperRAM = new byte[UPPER_MEMORY_AMOUNT];
        /// <summary>
        /// Switching to RAM takes two steps. A RAM_SELECT write sets upperRAMOnHold, and the switch
        /// to upperRAMActive finishes later: either on a qualifying read in Memory_Reading, or in
        /// the run loop once the program counter is at or above 0x8000 or the CPU's pending state
        /// is not STATE_EXECUTE.
        /// </summary>
        public bool upperRAMActive, upperRAMOnHold;
        /// <summary>
        /// 0 means BASIC and kernel are mapped in. Any other value makes ConfigureUpperMemory zero
        /// the upper area and leave it writable.
        /// </summary>
        public byte upperROMConfig;
        /// <summary>
        /// Holds the inverted last value written to the keyboard matrix latch, e.g. writing 0xFB
        /// stores 0x04. It is saved and restored with snapshots.
        /// </summary>
        public byte activeKeyboardColumns;
        /// <summary>
        /// cassetteKeyPressed drives bit 4 of reads from the PIO addresses; cassetteMotorOn is
        /// carried through snapshots.
        /// </summary>
        public bool cassetteMotorOn, cassetteKeyPressed;

        // Tracks.
        public uint[] track = new uint[]
        {
            0,                  // Track 01.
			1 * 21 * 256,       // Track 02.
			2 * 21 * 256,       // Track 03.
			3 * 21 * 256,       // Track 04.
			4 * 21 * 256,       // Track 05.
			5 * 21 * 256,       // Track 06.
			6 * 21 * 256,       // Track 07.
			7 * 21 * 256,       // Track 08.
			8 * 21 * 256,       // Track 09.
			9 * 21 * 256,       // Track 10.
			10 * 21 * 256,      // Track 11.
			11 * 21 * 256,      // Track 12.
			12 * 21 * 256,      // Track 13.
			13 * 21 * 256,      // Track 14.
			14 * 21 * 256,      // Track 15.
			15 * 21 * 256,      // Track 16.
			16 * 21 * 256,      // Track 17.
			17 * 21 * 256,      // Track 18.
			17 * 21 * 256 + 1 * 19 * 256,      // Track 19.
			17 * 21 * 256 + 2 * 19 * 256,      // Track 20.
			17 * 21 * 256 + 3 * 19 * 256,      // Track 21.
			17 * 21 * 256 + 4 * 19 * 256,      // Track 22.
			17 * 21 * 256 + 5 * 19 * 256,      // Track 23.
			17 * 21 * 256 + 6 * 19 * 256,      // Track 24.
			17 * 21 * 256 + 7 * 19 * 256,      // Track 25.
			17 * 21 * 256 + 7 * 19 * 256 + 1 * 18 * 256,      // Track 26.
			17 * 21 * 256 + 7 * 19 * 256 + 2 * 18 * 256,      // Track 27.
			17 * 21 * 256 + 7 * 19 * 256 + 3 * 18 * 256,      // Track 28.
			17 * 21 * 256 + 7 * 19 * 256 + 4 * 18 * 256,      // Track 29.
			17 * 21 * 256 + 7 * 19 * 256 + 5 * 18 * 256,      // Track 30.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256,      // Track 31.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 1 * 17 * 256,      // Track 32.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 2 * 17 * 256,      // Track 33.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 3 * 17 * 256,      // Track 34.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 4 * 17 * 256,      // Track 35.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 5 * 17 * 256,      // Track 36.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 6 * 17 * 256,      // Track 37.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 7 * 17 * 256,      // Track 38.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 8 * 17 * 256,      // Track 39.
			17 * 21 * 256 + 7 * 19 * 256 + 6 * 18 * 256 + 9 * 17 * 256       // Track 40.
        };

        // Files.
        private const uint SECTORS_PER_TACK = 21, SECTOR_SIZE = 256, BAM_TRACK = 17, DIRECTORY_ENTRY_SIZE = 32;
        /// <summary>
        /// When true, a directory name may only be longer than the requested name if the extra
        /// characters are 0xA0 or 0x20 padding, so "AB" does not match "ABC". The noNameCheck
        /// attribute turns this off.
        /// </summary>
        public bool fileNameCheck = true;
        /// <summary>
        /// -1 means the file is found through the directory. Values below 255 give a track with
        /// sector 0. Larger values pack the track in the high byte and the sector in the low byte,
        /// e.g. 0x1203 gives track 18, sector 3.
        /// </summary>
        public int startSector = -1;
        /// <summary>
        /// currentTrack -1 means no file has been located yet, so the next read runs the directory
        /// lookup; 0 makes reads fail at once. Tracks are numbered from 1, so the track table is
        /// indexed with currentTrack - 1. sectorPosition is the payload index inside the current
        /// sector, or an absolute image offset in direct mode.
        /// </summary>
        private int currentTrack = -1, currentSector, sectorPosition;
        /// <summary>
        /// autoRun and rerun only choose the starting commandCounter. allowDirectMode enables "U1"
        /// block reads. skipBAMCheck bypasses the sector allocation test in Diskette_ReadNext.
        /// </summary>
        public bool autoRun, rerun, allowDirectMode, skipBAMCheck;
        /// <summary>
        /// lengthFix shortens the final sector by one byte and hands back the held final byte at
        /// end of file. inputQueSupport enables the 0xFFE4 hook. salStatusFix stops the write hook
        /// from clearing the status byte at 0x90.
        /// </summary>
        public bool lengthFix, inputQueSupport, salStatusFix;
        /// <summary>
        /// When true, reads come straight from the image at sectorPosition with no sector chain and
        /// no end.
        /// </summary>
        private bool directMode;
        /// <summary>
        /// Keeps the last payload byte of the final sector. The read hooks return it in the
        /// accumulator when lengthFix is set and end of file is reported.
        /// </summary>
        private byte tempRes;
        /// <summary>
        /// When nonzero and no command is pending, the program counter is set to this address
        /// instead of typing the default key sequence.
        /// </summary>
        private ushort callAddress;
        /// <summary>
        /// command is typed into the keyboard buffer once and then set to "". runFile, if given,
        /// replaces the default file name in the typed diskette load line.
        /// </summary>
        private string command, runFile;

        // Tap.
        public const int TAP_VERSION_0 = 0x00, TAP_VERSION_1 = 0x01;
        /// <summary>
        /// commandCounter is the number of prompt visits still to be handled after a diskette load.
        /// CheckLoadStart sets it to 2 with rerun, 0 with autoRun and 1 otherwise; PostLoad counts
        /// it down.
        /// </summary>
        public int fileFormatVersion, filePosition, commandCounter;
        /// <summary>
        /// inputOpen is set by a successful open through 0xFFC6 and cleared by 0xFFCC. The 0xFFCF
        /// and 0xFFE4 read hooks act only while it is true.
        /// </summary>
        public bool isPause, inputOpen;
        private bool fastPulse, skipPauses;

        /// <summary>
        /// The four buttons are created in F1-F4 order. GetOptions returns them in the same order,
        /// and that order defines the 1-based indices used by OptionPressed and OptionReleased.
        /// </summary>
        public Commodore_Plus4(XmlElement programElem) : base(programElem)
        {
            // Supported options.
            keyF1 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F1", "F1 button");
            keyF2 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F2", "F2 button");
            keyF3 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F3", "F3 button");
            keyF4 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "F4", "F4 button");
        }

        /// <summary>
        /// The order of steps matters. Memory must exist before k16 marks part of it read-only.
        /// Both ROM images must be loaded before ConfigureUpperMemory copies them. TED must exist
        /// before its pal flag chooses the frame time. The method returns false if the base fails
        /// or either ROM resource cannot be read.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
                return false;

            // Settings.
            memory = new Memory(this, MEMORY_AMOUNT, true);

            // Configuration.
            bool ntsc = true;
            // Hardware attributes are tested only for presence. Any ntsc attribute, whatever its
            // value, sets the local ntsc flag to false, and that flag is then passed to TED.
            if (DOM.HasChild(programElem, "Hardware"))
            {
                XmlElement mediaElem = DOM.GetChild(programElem, "Hardware");
                if (DOM.HasAttribute(mediaElem, "ntsc"))
                    ntsc = false;
                if (DOM.HasAttribute(mediaElem, "k16"))
                {
                    is16K = true;
                    // Marks 0x4000 bytes starting at 0x4000 (0x4000-0x7FFF) as read-only.
                    memory.SetReadOnly(0x4000, 0x4000);
                }
            }

            // Load BIOS.
            try
            {
                // GetManifestResourceStream returns null for a missing resource, so a missing
                // image fails on the Length access; the catch below turns that into a false
                // result.
                Stream fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_Plus4_Kernel.rom");
                biosROM = new byte[fileStream.Length];
                fileStream.Read(biosROM, 0, (int)fileStream.Length);

                fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_Plus4_BASIC.rom");
                basicROM = new byte[fileStream.Length];
                fileStream.Read(basicROM, 0, (int)fileStream.Length);
            }
            catch
            {
                return false;
            }

            // At this point the flags are false and upperROMConfig is 0, so this copies BASIC to
            // 0x8000 and the kernel to 0xC000.
            ConfigureUpperMemory();

            // A null image is also how the snapshot comparison instance is built. In that case
            // loadStarted is set so that no automatic load is ever attempted.
            if (programROM != null)
            {
                XmlElement mediaElem = DOM.GetChild(programElem, "Media");
                switch (mediaType)
                {
                    case 101:
                        // Sets byte 0 to 1 and shifts everything from index 3 down by one,
                        // dropping byte 2. For example, {a,b,c,d,e} becomes {1,b,d,e,e}. Since
                        // bytes 0-1 are later read as the little-endian load address, the result
                        // is 1 + b × 256.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fix"))
                        {
                            programROM[0] = 1;
                            for (int i = 3; i < programROM.Length; i++)
                                programROM[i - 1] = programROM[i];
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
                            callAddress = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "cmd"))
                            command = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "cmd");
                        break;
                    case MEDIA_DISKETTE:
                        // Each flag attribute is tested only for presence. Only run, call, cmd and
                        // startSector have their values read.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "loadStarted"))
                            loadStarted = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "loadAsBASIC"))
                            loadAsBASIC = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "allowDirectMode"))
                            allowDirectMode = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "noNameCheck"))
                            fileNameCheck = false;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "skipBAMCheck"))
                            skipBAMCheck = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "run"))
                            runFile = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "run");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
                            callAddress = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "cmd"))
                            command = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "cmd");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "autoRun"))
                            autoRun = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "rerun"))
                            rerun = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "startSector"))
                            startSector = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "startSector");
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "lengthFix"))
                            lengthFix = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "inputQueSupport"))
                            inputQueSupport = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "salStatusFix"))
                            salStatusFix = true;
                        // Patches one byte of the kernel array at offset 0x222F. That offset lands
                        // at address 0xE22F whenever the kernel array is used at 0xC000.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "irqFix"))
                            biosROM[0x222f] = 0xfa;
                        break;
                }
            }
            else
            {
                loadStarted = true;
            }

            // Hardware.
            cpu = new MOS6502(this);
            ((MOS6502)cpu).fixUndocumentedInstructions = true;
            // The CPU and chips are created after the media options, but they do not depend on
            // them. delayedInterrupts, sid1 and sid2 are presence-only Hardware attributes like
            // the ones above.
            if ((DOM.HasChild(programElem, "Hardware")) && (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "delayedInterrupts")))
                ((MOS6502)cpu).delayedInterrupts = true;
            // TED receives the ntsc flag. Its pal field then selects the frame time below and the
            // cycle budget and clock ratio in Run and Debug.
            ted = new TED(this, REGISTERS_TED_START, ntsc);
            if ((DOM.HasChild(programElem, "Hardware")) && (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "sid1")))
                sid = new SID(this, REGISTERS_SID1_START, REGISTERS_SID_AMOUNT, sound);            
            if ((DOM.HasChild(programElem, "Hardware")) && (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "sid2")))
                sid = new SID(this, REGISTERS_SID2_START, REGISTERS_SID_AMOUNT, sound);

            // Controllers.
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            // The keyboard is built over KeyList. KeyPressed and KeyReleased later address its
            // keyStatus array by the index the host passes in.
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "cursorFix"))
                cursorFix = true;

            // Timing.
            if (ted.pal)
                FRAME_TIME_MS = 1000.0 / 50.0;
            else
                FRAME_TIME_MS = 1000.0 / 60.0;

            return true;
        }

        /// <summary>
        /// When RAM is active or on hold, upperRAM is copied over 0x8000-0xFFFF and any hold is
        /// dropped. Note that this branch does not itself set upperRAMActive. Otherwise the ROM
        /// configuration decides what is mapped in.
        /// </summary>
        private void ConfigureUpperMemory()
        {
            if ((upperRAMActive) || (upperRAMOnHold))
            {
                memory.WriteArray(0x8000, upperRAM);
                upperRAMOnHold = false;
            }
            else
            {
                switch (upperROMConfig)
                {
                    case 0:
                        // Copies each whole image array to its base, so each image's length
                        // decides how much of its area is overwritten.
                        memory.WriteArray(0x8000, basicROM);
                        memory.WriteArray(KERNEL_START, biosROM);
                        break;
                    default:
                        // For every configuration other than 0, no ROM image is copied. SetAt is
                        // called from 0x8000 with a count of 0x7C00 and a value of 0, and the
                        // whole upper 32K is made read-write. Memory_Writing restores ROM bytes
                        // only under configuration 0, so writes here are kept.
                        memory.SetAt(0x8000, 0x7C00, 0);
                        memory.SetReadWrite(0x8000, 0x8000);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts cycles to milliseconds by dividing by the CPU cycles per millisecond; for
        /// example, 1778400 PAL cycles give 1000 ms. Returns 0 before the CPU exists.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
                return 0;

            if (ted.pal)
                return cpu.totalCyclesSpent / 1778.4; // 1778400
            else
                return cpu.totalCyclesSpent / 1792.08; // 1792080
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
                return "";
            else
                return cpu.totalCyclesSpent.ToString();
        }

        /// <summary>
        /// Every index, including the default case, is delegated to the base class unchanged.
        /// </summary>
        public override List<Control> GetControls(int index)
        {
            switch (index)
            {
                case 0:
                    return base.GetControls(index);
                case 1:
                    return base.GetControls(index);
                case 2:
                    return base.GetControls(index);
                case 3:
                    return base.GetControls(index);
                case 4:
                    return base.GetControls(index);
                default:
                    return base.GetControls(index);
            }
        }

        /// <summary>
        /// Any index is written straight into keyboard.keyStatus, so the caller must pass an index
        /// that is valid for that array.
        /// </summary>
        public override void KeyPressed(int index)
        {
            switch (index)
            {
                default:
                    keyboard.keyStatus[index] = Keyboard.KEY_PRESSED;
                    break;
            }
        }

        public override void KeyReleased(int index)
        {
            switch (index)
            {
                default:
                    keyboard.keyStatus[index] = Keyboard.KEY_RELEASED;
                    break;
            }
        }

        /// <summary>
        /// A new list is built on each call. An option that is not among the four gives IndexOf -1,
        /// which becomes 0 in the callers below, matches no case and is ignored.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(keyF1);
            options.Add(keyF2);
            options.Add(keyF3);
            options.Add(keyF4);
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
                case 1:
                    keyF1.Pressed = true;
                    break;
                case 2:
                    keyF2.Pressed = true;
                    break;
                case 3:
                    keyF3.Pressed = true;
                    break;
                case 4:
                    keyF4.Pressed = true;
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
                    keyF2.Pressed = false;
                    break;
                case 3:
                    keyF3.Pressed = false;
                    break;
                case 4:
                    keyF4.Pressed = false;
                    break;
            }
        }

        /// <summary>
        /// The CPU disassembly of the whole 64K must come first, because Disassemble and the TED
        /// and SID passes only add comments to the lines it produces.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            ((MOS6502)cpu).programStart = 0x1001; // Hex 1001 = Decimal 4097.
            cpu.Disassemble(programCode, 0x0000, MEMORY_AMOUNT);
            Disassemble(programCode);

            ted.Disassemble(programCode);

            if (sid != null)
                sid.Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// For each line, Text.FindHex takes the hex operand after " $". If it is one of the I/O
        /// addresses, the matching label is appended to the line's existing comment, so running the
        /// pass twice adds the label twice.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pl = programCode[i];

                switch ((uint)Text.FindHex(pl.Instruction, " $"))
                {
                    case PROCESSOR_PORT_DIRECTION:
                        pl.Comment += "; PROCESSOR_PORT_DIRECTION";
                        break;
                    case PROCESSOR_PORT_DATA:
                        pl.Comment += "; PROCESSOR_PORT_DATA";
                        break;
                    case PIO_6529B_0:
                    case PIO_6529B_1:
                    case PIO_6529B_2:
                    case PIO_6529B_3:
                    case PIO_6529B_4:
                    case PIO_6529B_5:
                    case PIO_6529B_6:
                    case PIO_6529B_7:
                    case PIO_6529B_8:
                    case PIO_6529B_9:
                    case PIO_6529B_A:
                    case PIO_6529B_B:
                    case PIO_6529B_C:
                    case PIO_6529B_D:
                    case PIO_6529B_E:
                    case PIO_6529B_F:
                        pl.Comment += "; PIO_6529B";
                        break;
                    case KEYBOARD_MATRIX:
                    case KEYBOARD_MATRIX_1:
                    case KEYBOARD_MATRIX_2:
                    case KEYBOARD_MATRIX_3:
                    case KEYBOARD_MATRIX_4:
                    case KEYBOARD_MATRIX_5:
                    case KEYBOARD_MATRIX_6:
                    case KEYBOARD_MATRIX_7:
                    case KEYBOARD_MATRIX_8:
                    case KEYBOARD_MATRIX_9:
                    case KEYBOARD_MATRIX_A:
                    case KEYBOARD_MATRIX_B:
                    case KEYBOARD_MATRIX_C:
                    case KEYBOARD_MATRIX_D:
                    case KEYBOARD_MATRIX_E:
                    case KEYBOARD_MATRIX_F:
                        pl.Comment += "; KEYBOARD_MATRIX";
                        break;
                    case ROM_CONFIG_0:
                        pl.Comment += "; ROM_CONFIG_0";
                        break;
                    case ROM_CONFIG_1:
                        pl.Comment += "; ROM_CONFIG_1";
                        break;
                    case ROM_CONFIG_2:
                        pl.Comment += "; ROM_CONFIG_2";
                        break;
                    case ROM_CONFIG_3:
                        pl.Comment += "; ROM_CONFIG_3";
                        break;
                    case ROM_CONFIG_4:
                        pl.Comment += "; ROM_CONFIG_4";
                        break;
                    case ROM_CONFIG_5:
                        pl.Comment += "; ROM_CONFIG_5";
                        break;
                    case ROM_CONFIG_6:
                        pl.Comment += "; ROM_CONFIG_6";
                        break;
                    case ROM_CONFIG_7:
                        pl.Comment += "; ROM_CONFIG_7";
                        break;
                    case ROM_CONFIG_8:
                        pl.Comment += "; ROM_CONFIG_8";
                        break;
                    case ROM_CONFIG_9:
                        pl.Comment += "; ROM_CONFIG_9";
                        break;
                    case ROM_CONFIG_A:
                        pl.Comment += "; ROM_CONFIG_A";
                        break;
                    case ROM_CONFIG_B:
                        pl.Comment += "; ROM_CONFIG_B";
                        break;
                    case ROM_CONFIG_C:
                        pl.Comment += "; ROM_CONFIG_C";
                        break;
                    case ROM_CONFIG_D:
                        pl.Comment += "; ROM_CONFIG_D";
                        break;
                    case ROM_CONFIG_E:
                        pl.Comment += "; ROM_CONFIG_E";
                        break;
                    case ROM_CONFIG_F:
                        pl.Comment += "; ROM_CONFIG_F";
                        break;
                    case ROM_SELECT:
                        pl.Comment += "; ROM_SELECT";
                        break;
                    case RAM_SELECT:
                        pl.Comment += "; RAM_SELECT";
                        break;
                    case TIA_6523A_PORTA_DATA:
                    // Mirror addresses 0xFEF0-0xFEF5 get the same labels as 0xFEE0-0xFEE5,
                    // matching how Memory_Reading treats 0xFEF1.
                    case 0xFEF0:
                        pl.Comment += "; TIA_6523A_PORTA_DATA";
                        break;
                    case TIA_6523A_PORTB_STATUS:
                    case 0xFEF1:
                        pl.Comment += "; TIA_6523A_PORTB_STATUS";
                        break;
                    case TIA_6523A_PORTC_HANDSHAKE:
                    case 0xFEF2:
                        pl.Comment += "; TIA_6523A_PORTC_HANDSHAKE";
                        break;
                    case TIA_6523A_PORTA_DDR:
                    case 0xFEF3:
                        pl.Comment += "; TIA_6523A_PORTA_DDR";
                        break;
                    case TIA_6523A_PORTB_DDR:
                    case 0xFEF4:
                        pl.Comment += "; TIA_6523A_PORTB_DDR";
                        break;
                    case TIA_6523A_PORTC_DDR:
                    case 0xFEF5:
                        pl.Comment += "; TIA_6523A_PORTC_DDR";
                        break;
                }
            }
        }

        private bool insidePreassembledCode;
        private bool previousUpperRAMActive;
        private byte previousUpperROMConfig;
        /// <summary>
        /// Reports a change only once. Each input is compared with the value stored on the previous
        /// call and then stored again. For example, a change from ROM configuration 0 to 3 returns
        /// true on the next call and false on the call after that, unless something else changes.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;

            bool preassemblerCode = cpu.Program_InsidePreassembledCode();
            // Only the step from inside to outside preassembled code counts as a change; entering
            // it does not.
            if ((!preassemblerCode) && (insidePreassembledCode))
                dirty = true;
            insidePreassembledCode = preassemblerCode;

            if (upperRAMActive != previousUpperRAMActive)
                dirty = true;
            previousUpperRAMActive = upperRAMActive;
            if (upperROMConfig != previousUpperROMConfig)
                dirty = true;
            previousUpperROMConfig = upperROMConfig;

            return dirty;
        }

        /// <summary>
        /// Media types other than cartridge and diskette, including 101, give an empty title.
        /// </summary>
        public override string GetDebugTitle()
        {
            string informationDevice = "";
            switch (mediaType)
            {
                case MEDIA_CARTRIDGE:
                    informationDevice = "Cartridge";
                    break;
                case MEDIA_DISKETTE:
                    informationDevice = "Diskette";
                    break;
            }
            return informationDevice;
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - MOS6502";
                case 1:
                    return "TED - Video";
                case 2:
                    return "TED - Other";
                case 3:
                    if(sid != null)
                        return "SID";
                    break;
            }

            return "";
        }

        /// <summary>
        /// A second instance holding a loaded snapshot, passed to the status methods as the state
        /// to compare against. It is created lazily with a null image, so it never starts a load.
        /// mediaType and allowDirectMode are copied because they decide which fields SetSnapshot
        /// reads.
        /// </summary>
        private Commodore_Plus4 checkState;
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Commodore_Plus4(programElem);
                    checkState.Initialize((byte[])null);
                    checkState.mediaType = mediaType;
                    checkState.allowDirectMode = allowDirectMode;
                }
                // The snapshot is loaded only when index 0 is requested; requests for other
                // indexes reuse whatever state index 0 loaded.
                if (index == 0)
                    checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;

            switch (index)
            {
                case 0:
                    // cpu.GetStatus must have filled at least 43 entries, because entries 40-42
                    // are overwritten with the current banking of the two upper ranges and any
                    // pending RAM switch.
                    if (cpu.GetStatus(dataBlock, checkState == null ? null : checkState.cpu))
                    {
                        dataBlock[40].Data = "$8000-$BFFF";
                        dataBlock[41].Data = "$C000-$FFFF";
                        if (upperRAMActive)
                        {
                            dataBlock[40].Value = "RAM";
                            dataBlock[41].Value = "RAM";
                            dataBlock[42].Value = "";
                        }
                        else
                        {
                            dataBlock[40].Value = "BASIC";
                            dataBlock[41].Value = "Kernal";
                            dataBlock[42].Value = (upperRAMOnHold) ? "On hold!" : "";
                        }
                        return true;
                    }
                    break;
                case 1:
                    return ted.GetVideoStatus(dataBlock, checkState == null ? null : checkState.ted);
                case 2:
                    if (!ted.GetStatus(dataBlock, checkState == null ? null : checkState.ted))
                        return false;
                    return true;
                case 3:
                    // For index 3, this method returns false both with and without a SID.
                    if(sid != null)
                        return false;
                    break;
            }

            return false;
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            if (deviceID != DEVICE_ID)
                return false;
            if (release != RELEASE)
                return false;
            return true;
        }

        /// <summary>
        /// Layout: ID and release, then the device flags, then the diskette fields (only for
        /// diskette media, with directMode only when allowDirectMode is set), then CPU, TED, an
        /// optional SID, memory, display and sound, and finally upperRAM. SetSnapshot must read in
        /// exactly this order, so any new field needs matching changes in both methods.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(loadStarted);
            snapshot.Write(upperRAMOnHold);
            snapshot.Write(upperRAMActive);
            snapshot.Write(upperROMConfig);
            snapshot.Write(activeKeyboardColumns);
            snapshot.Write(cassetteMotorOn);
            snapshot.Write(cassetteKeyPressed);
            if (mediaType == MEDIA_DISKETTE)
            {
                snapshot.Write(currentTrack);
                snapshot.Write(currentSector);
                snapshot.Write(sectorPosition);
                snapshot.Write(commandCounter);
                snapshot.Write(inputOpen);
                if (allowDirectMode)
                    snapshot.Write(directMode);
            }

            // The && chain stops at the first component that fails, so later components write
            // nothing. The result is then false, but upperRAM is still appended and the snapshot
            // closed.
            if ((cpu.GetSnapshot(snapshot)) && (ted.GetSnapshot(snapshot)))
                if((sid == null) || ((sid != null) && (sid.GetSnapshot(snapshot))))
                    if ((memory.GetSnapshot(snapshot)) && (display.GetSnapshot(snapshot)) && (sound.GetSnapshot(snapshot)))
                        result = true;
            snapshot.Write(upperRAM);

            snapshot.Close();
            return result;
        }

        /// <summary>
        /// The ID and release bytes are skipped here without checking; CheckSnapshot does that test
        /// separately. mediaType, allowDirectMode and the presence of a SID must match the writer,
        /// or every later field is read from the wrong place.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            snapshot.ReadByte();
            snapshot.ReadByte();

            loadStarted = snapshot.ReadBoolean();
            upperRAMOnHold = snapshot.ReadBoolean();
            upperRAMActive = snapshot.ReadBoolean();
            upperROMConfig = snapshot.ReadByte();
            activeKeyboardColumns = snapshot.ReadByte();
            cassetteMotorOn = snapshot.ReadBoolean();
            cassetteKeyPressed = snapshot.ReadBoolean();
            if (mediaType == MEDIA_DISKETTE)
            {
                currentTrack = snapshot.ReadInt();
                currentSector = snapshot.ReadInt();
                sectorPosition = snapshot.ReadInt();
                commandCounter = snapshot.ReadInt();
                inputOpen = snapshot.ReadBoolean();
                if (allowDirectMode)
                    directMode = snapshot.ReadBoolean();
            }

            if ((cpu.SetSnapshot(snapshot)) && (ted.SetSnapshot(snapshot)))
                if ((sid == null) || ((sid != null) && (sid.SetSnapshot(snapshot))))
                    if ((memory.SetSnapshot(snapshot)) && (display.SetSnapshot(snapshot)) && (sound.SetSnapshot(snapshot)))
                        result = true;
            snapshot.ReadBytes(upperRAM);

            snapshot.Close();
            return result;
        }

        /// <summary>
        /// Maps a keyboard matrix row (0-7) and column (0-7) to a host key; for example, row 1,
        /// column 0 gives Enter. Positions with no host key, and any row or column outside 0-7,
        /// give Keys.None.
        /// </summary>
        public Keys GetKey(int row, int column)
        {
            switch (row)
            {
                case 0:
                    switch (column)
                    {
                        case 7: return Keys.D1;
                        case 6: return Keys.Left;
                        case 5: return Keys.Down;
                        case 4: return Keys.D9;
                        case 3: return Keys.D7;
                        case 2: return Keys.D5;
                        case 1: return Keys.D3;
                        case 0: return Keys.Back;
                    }
                    break;
                case 1:
                    switch (column)
                    {
                        case 7: return Keys.Home;
                        case 6: return Keys.OemCloseBrackets;
                        case 5: return Keys.P;
                        case 4: return Keys.I;
                        case 3: return Keys.Y;
                        case 2: return Keys.R;
                        case 1: return Keys.W;
                        case 0: return Keys.Enter;
                    }
                    break;
                case 2:
                    switch (column)
                    {
                        case 7: return Keys.Tab;
                        case 6: return Keys.OemQuotes;
                        case 5: return Keys.L;
                        case 4: return Keys.J;
                        case 3: return Keys.G;
                        case 2: return Keys.D;
                        case 1: return Keys.A;
                        case 0: return Keys.Insert;
                    }
                    break;
                case 3:
                    switch (column)
                    {
                        case 7: return Keys.D2;
                        case 6: return Keys.Right;
                        case 5: return Keys.Up;
                        case 4: return Keys.D0;
                        case 3: return Keys.D8;
                        case 2: return Keys.D6;
                        case 1: return Keys.D4;
                        case 0: return Keys.None;
                    }
                    break;
                case 4:
                    switch (column)
                    {
                        case 7: return Keys.Space;
                        case 6: return Keys.Escape;
                        case 5: return Keys.OemPeriod;
                        case 4: return Keys.M;
                        case 3: return Keys.B;
                        case 2: return Keys.C;
                        case 1: return Keys.Z;
                        case 0: return Keys.None;
                    }
                    break;
                case 5:
                    switch (column)
                    {
                        case 7: return Keys.LeftControl;
                        case 6: return Keys.OemPipe;
                        case 5: return Keys.OemSemicolon;
                        case 4: return Keys.K;
                        case 3: return Keys.H;
                        case 2: return Keys.F;
                        case 1: return Keys.S;
                        case 0: return Keys.None;
                    }
                    break;
                case 6:
                    switch (column)
                    {
                        case 7: return Keys.Q;
                        case 6: return Keys.OemMinus;
                        case 5: return Keys.OemPlus;
                        case 4: return Keys.O;
                        case 3: return Keys.U;
                        case 2: return Keys.T;
                        case 1: return Keys.E;
                        case 0: return Keys.None;
                    }
                    break;
                case 7:
                    switch (column)
                    {
                        case 7: return Keys.CapsLock;
                        case 6: return Keys.OemQuestion;
                        case 5: return Keys.OemComma;
                        case 4: return Keys.N;
                        case 3: return Keys.V;
                        case 2: return Keys.X;
                        case 1: return Keys.LeftShift;
                        case 0: return Keys.OemOpenBrackets;
                    }
                    break;
            }

            return Keys.None;
        }

        public bool IsKeyDown(Keys key)
        {
            return keyboard.IsKeyPressed(key);
        }

        /// <summary>
        /// Combines three sources. The first is the host key that GetKey returns. The second is the
        /// F1-F4 options, which sit in column 0 of rows 4, 5, 6 and 3, where GetKey returns
        /// Keys.None. The third is the extra positions produced by the host cursor keys and right
        /// shift.
        /// </summary>
        public bool IsKeyDown(int row, int column)
        {
            Keys key = GetKey(row, column);
            if (key != Keys.None)
            {
                if (keyboard.IsKeyPressed(key))
                    return true;
            }

            if (column == 0)
            {
                if ((row == 4) && (keyF1.Pressed))
                    return true;
                else if ((row == 5) && (keyF2.Pressed))
                    return true;
                else if ((row == 6) && (keyF3.Pressed))
                    return true;
                else if ((row == 3) && (keyF4.Pressed))
                    return true;
            }

            // Unless cursorFix is set, host Up also presses the row 7 column 0 and row 7 column 1
            // positions, which GetKey assigns to OemOpenBrackets and LeftShift.
            if (((row == 7) && (column == 0)) || ((row == 7) && (column == 1)))
                if (keyboard.IsKeyPressed(Keys.Up) && (!cursorFix))
                    return true;
            // Unless cursorFix is set, host Left also presses row 2 column 0 (Insert's position)
            // and row 7 column 1 (LeftShift's position).
            if (((row == 2) && (column == 0)) || ((row == 7) && (column == 1)))
                if (keyboard.IsKeyPressed(Keys.Left) && (!cursorFix))
                    return true;
            // Right shift is reported at the same matrix position as left shift.
            if (((row == 7) && (column == 1)) && (keyboard.IsKeyPressed(Keys.RightShift)))
                return true;
            return false;
        }

        /// <summary>
        /// Reads from the ROM images rather than from memory. Under configuration 0, 0xC010 returns
        /// biosROM[0x10] and 0x8010 returns basicROM[0x10]. Any other configuration returns 0 for
        /// the upper 32K. Addresses below 0x8000 come from memory.
        /// </summary>
        public byte ROM_Read(uint location)
        {
            if (location >= 0x8000)
            {
                switch (upperROMConfig)
                {
                    case 0:
                        if (location >= KERNEL_START)
                            return biosROM[location - 0xc000];
                        return basicROM[location - 0x8000];
                }

                return 0;
            }
            return memory.cell[location];
        }

        /// <summary>
        /// Reads upper addresses from the shadow RAM, so the diskette lookup sees the file name the
        /// program wrote even while ROM is mapped over that address.
        /// </summary>
        public byte RAM_Read(uint location)
        {
            if (location >= 0x8000) 
                return upperRAM[location - 0x8000];
            return memory.cell[location];
        }

        /// <summary>
        /// Stores register values into memory at the address being read. It also finishes a pending
        /// switch to upper RAM, and then forwards TED and SID reads.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            // Status of ROM active.
            if (upperRAMOnHold)
            {
                // The pending switch to RAM finishes on a read in 0x8000-0xFCFF or above 0xFF3F.
                // Reads in 0xFD00-0xFF3F (the I/O registers, the TED window and the select
                // registers) leave it pending.
                if (((location >= 0x8000) && (location < 0xFD00)) || (location > RAM_SELECT))
                {
                    upperRAMOnHold = false;
                    upperRAMActive = true;
                    ConfigureUpperMemory();
                }
            }

            switch (location)
            {
                // Fix for BASIC HELP.
                case 0x1:
                    // Whatever was stored at address 1, every read of it finds 0xD8.
                    memory.WriteByte(location, 0xD8);
                    break;
                case PIO_6529B_0:
                case PIO_6529B_1:
                case PIO_6529B_2:
                case PIO_6529B_3:
                case PIO_6529B_4:
                case PIO_6529B_5:
                case PIO_6529B_6:
                case PIO_6529B_7:
                case PIO_6529B_8:
                case PIO_6529B_9:
                case PIO_6529B_A:
                case PIO_6529B_B:
                case PIO_6529B_C:
                case PIO_6529B_D:
                case PIO_6529B_E:
                case PIO_6529B_F:
                    // Bit 4 is the inverse of cassetteKeyPressed, so the read gives 0xEF while the
                    // key is pressed and 0xFF otherwise.
                    byte data = 0xFF;
                    data = (byte)BitLogic.SetBit(4, !cassetteKeyPressed, data);
                    memory.WriteByte(location, data);
                    break;
                case TIA_6523A_PORTB_STATUS:
                case 0xFEF1:
                    // Bit 1 of port B status is forced on at each read, at both the 0xFEE1 and
                    // 0xFEF1 addresses; the other bits keep their stored value.
                    memory.WriteByte(location, (byte)(memory.ReadByte(location) | 0x02));
                    break;
            }

            // These checks run after the switch and independently of it, so any read in either
            // window reaches the chip.
            if ((location >= REGISTERS_TED_START) && (location < REGISTERS_TED_START + REGISTERS_TED_AMOUNT))
                ted.Memory_Reading(location);
            if ((sid != null) && (location >= sid.memoryLocation) && (location < sid.memoryLocation + REGISTERS_SID_AMOUNT))
                sid.Memory_Reading(location);
        }

        /// <summary>
        /// The byte is already in memory when this runs, which is why the value is read back from
        /// there. Upper writes are shadowed, ROM contents are restored, and writes to banking,
        /// keyboard and chip registers are handled.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (location >= 0x8000) 
            {
                // For example, writing 0x55 to 0xA000 while ROM configuration 0 is active stores
                // 0x55 in upperRAM[0x2000], then puts basicROM[0x2000] back in memory. The program
                // keeps seeing ROM, and the RAM value reappears once RAM is selected.
                upperRAM[location - 0x8000] = memory.ReadByte(location);
                if(upperROMConfig == 0x00)
                    if((location < 0xFD00) || (location >= RAM_SELECT + 1))
                    {
                        if ((location >= KERNEL_START) && (upperRAMActive == false))
                            memory.WriteByte(location, biosROM[location - 0xC000]);
                        else if ((location >= 0x8000) && (upperRAMActive == false))
                            memory.WriteByte(location, basicROM[location - 0x8000]);
                    }
            }

            switch (location)
            {
                case KEYBOARD_MATRIX:
                case KEYBOARD_MATRIX_1:
                case KEYBOARD_MATRIX_2:
                case KEYBOARD_MATRIX_3:
                case KEYBOARD_MATRIX_4:
                case KEYBOARD_MATRIX_5:
                case KEYBOARD_MATRIX_6:
                case KEYBOARD_MATRIX_7:
                case KEYBOARD_MATRIX_8:
                case KEYBOARD_MATRIX_9:
                case KEYBOARD_MATRIX_A:
                case KEYBOARD_MATRIX_B:
                case KEYBOARD_MATRIX_C:
                case KEYBOARD_MATRIX_D:
                case KEYBOARD_MATRIX_E:
                case KEYBOARD_MATRIX_F:
                    // The data byte is inverted; for example, writing 0xFE gives 0x01.
                    activeKeyboardColumns = (byte)(memory.ReadByte(location) ^ 0xFF);
                    break;
                case ROM_CONFIG_0:
                    upperROMConfig = 0x0;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_1:
                    upperROMConfig = 0x1;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_2:
                    upperROMConfig = 0x2;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_3:
                    upperROMConfig = 0x3;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_4:
                    upperROMConfig = 0x4;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_5:
                    upperROMConfig = 0x5;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_6:
                    upperROMConfig = 0x6;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_7:
                    upperROMConfig = 0x7;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_8:
                    upperROMConfig = 0x8;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_9:
                    upperROMConfig = 0x9;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_A:
                    upperROMConfig = 0xA;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_B:
                    upperROMConfig = 0xB;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_C:
                    upperROMConfig = 0xC;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_D:
                    upperROMConfig = 0xD;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_E:
                    upperROMConfig = 0xE;
                    ConfigureUpperMemory();
                    break;
                case ROM_CONFIG_F:
                    upperROMConfig = 0xF;
                    ConfigureUpperMemory();
                    break;
                // Switches back to ROM immediately if RAM was active, and always cancels a pending
                // switch to RAM.
                case ROM_SELECT:
                    if (upperRAMActive)
                    {
                        upperRAMActive = false;
                        ConfigureUpperMemory();
                    }
                    upperRAMOnHold = false;
                    break;
                case RAM_SELECT:
                    // Only arms the switch. The memory map changes later, in Memory_Reading or in
                    // the run loop.
                    if (!upperRAMActive)
                        upperRAMOnHold = true;
                    break;
                default:
                    // Reached only for addresses not matched above. The select registers are
                    // outside the TED window, so they are never forwarded.
                    if ((location >= REGISTERS_TED_START) && (location < REGISTERS_TED_START + REGISTERS_TED_AMOUNT))
                        ted.Memory_Writing(location);
                    if ((sid != null) && (location >= sid.memoryLocation) && (location < sid.memoryLocation + REGISTERS_SID_AMOUNT))
                        sid.Memory_Writing(location);
                    break;
            }
        }

        /// <summary>
        /// Returns the next byte (0-255), -1 for end of file or a failed lookup, and 0 or 1 for an
        /// open (1 when the name is empty). The first call after a reset locates the file:
        /// currentTrack -1 triggers a search of the directory on track 18.
        /// </summary>
        private int Diskette_ReadNext(bool open)
        {
            if (currentTrack == 0)
                return -1;

            if (currentTrack == -1)
            {
                // track[17] is the start of track 18: 17 × 21 × 256 = 91392. Adding one sector
                // gives the directory at 91648.
                uint d = track[BAM_TRACK];
                d += SECTOR_SIZE;
                // The file name length is read from zero page 171, and the pointer to the name
                // from the word at 175.
                int fnLength = memory.ReadByte(171);
                ushort fn = memory.ReadWord(175);
                if ((open) && (fnLength == 0))
                    return 1;
                // A leading "0:" is stripped first and then a leading "@0:", with the length
                // reduced by the same amount.
                if (RAM_Read(fn) == '0' && RAM_Read((ushort)(fn + 1)) == ':')
                {
                    fn += 2;
                    fnLength -= 2;
                }
                if (RAM_Read(fn) == '@' && RAM_Read((ushort)(fn + 1)) == '0' && RAM_Read((ushort)(fn + 2)) == ':')
                {
                    fn += 3;
                    fnLength -= 3;
                }
                if (allowDirectMode)
                {
                    directMode = false;
                    // A name starting with "U1 " is split on spaces, with the track in part 3 and
                    // the sector in part 4. One starting with "#U1" is split on commas, with parts
                    // 2 and 3. For example, "U1 2 0 18 1" gives sectorPosition = track[17] + 1 ×
                    // 256 = 91648. Setting currentTrack to 1 only marks the lookup as done.
                    if (((RAM_Read(fn) == 'U') && (RAM_Read((ushort)(fn + 1)) == '1') && (RAM_Read((ushort)(fn + 2)) == ' ')) || ((RAM_Read(fn) == '#') && (RAM_Read((ushort)(fn + 1)) == 'U') && (RAM_Read((ushort)(fn + 2)) == '1')))
                    {
                        if(fnLength == 1)
                            fnLength = 15;
                        byte[] file = new byte[fnLength + 1];
                        for (int i = 0; i < fnLength; i++)
                            file[i] = RAM_Read((ushort)(fn + i));
                        string[] parameters = System.Text.Encoding.UTF8.GetString(file).Split((RAM_Read(fn) == '#') ? ',' : ' ');
                        currentTrack = 1;
                        sectorPosition = (int)(track[int.Parse(parameters[(RAM_Read(fn) == '#') ? 2 : 3]) - 1] + int.Parse(parameters[(RAM_Read(fn) == '#') ? 3 : 4]) * SECTOR_SIZE);
                        directMode = true;
                        return 0;
                    }
                }
                // For "*", startSector is used if it is set. Otherwise the code walks the 32-byte
                // directory entries and takes the first with a nonzero size. In an entry, bytes
                // 3-4 are the start track and sector and bytes 30-31 are the little-endian block
                // count.
                if ((fnLength == 1) && (RAM_Read(fn) == '*'))
                {
                    if (startSector != -1)
                    {
                        if (startSector < 255)
                        {
                            currentTrack = startSector;
                            currentSector = 0;
                        }
                        else
                        {
                            currentTrack = startSector >> 8;
                            currentSector = startSector & 0xFF;
                        }
                    }
                    else
                    {
                        uint size = 0;
                        do
                        {
                            currentTrack = programROM[d + 3];
                            currentSector = programROM[d + 4];
                            size = (uint)(programROM[d + 30] + programROM[d + 31] * SECTOR_SIZE);
                            d += DIRECTORY_ENTRY_SIZE;
                        } while (size == 0);
                    }
                }
                else
                {
                    // Entries are checked one after another until the start of track 19. Up to 16
                    // name bytes at entry offset 5 are compared. A '*' in the requested name
                    // matches any character, and when opening, a ',' or a byte 147 ends the
                    // comparison as a match.
                    do
                    {
                        bool found = true;
                        for (int i = 0; i < DIRECTORY_ENTRY_SIZE / 2; i++)
                        {
                            if (i < fnLength)
                            {
                                if ((open) && ((RAM_Read((ushort)(fn + i)) == ',') || (RAM_Read((ushort)(fn + i)) == 147)))
                                    break;
                                if ((RAM_Read((ushort)(fn + i)) != programROM[d + 5 + i]) && (RAM_Read((ushort)(fn + i)) != '*'))
                                {
                                    found = false;
                                    break;
                                }
                            }
                            else
                            {
                                if ((fileNameCheck) && (programROM[d + 5 + i] != 0xA0) && (programROM[d + 5 + i] != 0x20))
                                {
                                    found = false;
                                    break;
                                }
                            }
                        }
                        if (found)
                        {
                            currentTrack = programROM[d + 3];
                            currentSector = programROM[d + 4];
                            break;
                        }
                        d += DIRECTORY_ENTRY_SIZE;
                    } while (d < track[BAM_TRACK + 1]);
                    // If nothing matched, currentTrack is still -1, so the next read repeats the
                    // search.
                    if (currentTrack == -1)
                        return -1;
                }
            }

            // At the start of each sector, the sector's bit is checked in the allocation bytes on
            // track 18, at offset track[17] + 4 × track + 1, with 8 sectors per byte. While that
            // bit is set, the code follows the link bytes stored in that sector. For example,
            // track 1 sector 10 checks bit 2 of byte 91398.
            if ((sectorPosition == 0) && (!skipBAMCheck))
            {
                while (true)
				{
                    uint bam = track[BAM_TRACK] + (uint)4 * (uint)currentTrack + 1;
                    bool state = false;
                    if (currentSector < 8)
                        state = (programROM[bam] & (1 << currentSector)) == 0;
                    else if (currentSector < 16)
                        state = (programROM[bam + 1] & (1 << currentSector - 8)) == 0;
                    else
                        state = (programROM[bam + 2] & (1 << currentSector - 16)) == 0;
                    if (state)
                        break;
                    uint t = track[currentTrack - 1] + (uint)currentSector * SECTOR_SIZE;
                    currentTrack = programROM[t];
                    currentSector = programROM[t + 1];
                }
            }

            // Direct mode reads consecutive image bytes and has no end of data.
            if (directMode)
            {
                byte pbData = programROM[sectorPosition];
                sectorPosition++;
                return pbData;
            }
            else
            {
                // The first two bytes of a sector are the link to the next track and sector, and
                // the payload starts at offset 2. A linked sector carries 254 bytes. A sector
                // whose link track is 0 carries the count stored in its second byte, one less with
                // lengthFix.
                uint offset = track[currentTrack - 1] + (uint)currentSector * SECTOR_SIZE;
                byte length = 254;
                if (programROM[offset] == 0x00)
                    length = (byte)(programROM[offset + 1] - ((lengthFix) ? 1 : 0));
                if (length == 0)
                    return -1;
                // An open only confirms that the first sector has data; no byte is consumed.
                if (open)
                    return 0;

                byte returnValue = programROM[offset + 2 + sectorPosition];
                sectorPosition++;
                // When the payload runs out, a nonzero link moves to the next sector. On the final
                // sector, the last byte goes into tempRes, -1 is returned instead, and the
                // position steps back. Later calls therefore keep hitting the same end and
                // returning -1.
                if (sectorPosition == length)
                {
                    if (programROM[offset] != 0x00)
                    {
                        currentTrack = programROM[offset];
                        currentSector = programROM[offset + 1];
                    }
                    else
                    {
                        tempRes = returnValue;
                        sectorPosition--;
                        return -1;
                    }
                    sectorPosition = 0;
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Waits until the program counter reaches 0xD90A. Then it adds a random 0-127 (wrapping as
        /// a byte) to address 0xA5 and either loads the program itself or types a load line into
        /// the keyboard buffer for the kernel to carry out.
        /// </summary>
        private void CheckLoadStart()
        {
            if (loadStarted)
                return;

            if (cpu.ProgramCounter() == 0xD90A)
            {
                Random rnd = new Random();
                memory.cell[0xA5] = (byte)(memory.cell[0xA5] + (byte)rnd.Next(128));

                switch (mediaType)
                {
                    case 101:
                        // For media type 101, the image is copied in unless command is exactly the
                        // empty string; a null command still copies. After a command is typed,
                        // command becomes "". The next visit to 0xD90A then skips the copy and
                        // performs the call or the default key sequence.
                        if (command != "")
                        {
                            // For example, an image loading at 0x1001 with 0x70FE data bytes would
                            // end at 0x80FF. The first 0x6FFF bytes go to memory below 0x8000, and
                            // the last 0xFF bytes go to upperRAM from index 0.
                            if (programROM[0] + (programROM[1] << 8) + programROM.Length - 2 > 0x8000) // 1k (4096 + ROM + 1) -> 0x1001
                            {
                                int size = (int)(0x8000 - (programROM[0] + (programROM[1] << 8)));
                                memory.WriteArray(programROM[0] + ((uint)programROM[1] << 8), programROM, 2, size);
                                size = programROM.Length - 2 - size;
                                Array.Copy(programROM, programROM.Length - size, upperRAM, 0, size);
                            }
                            else
                                memory.WriteArray(programROM[0] + ((uint)programROM[1] << 8), programROM, 2, (int)(programROM.Length - 2));
                            // A program loaded at 0x1001 gets the end pointers at 0x2D, 0x2F, 0x31
                            // and 0x9D set to the address just past its last byte. For example,
                            // 0x400 data bytes give 0x1401.
                            if ((programROM[0] + (programROM[1] << 8)) == 0x1001)
                            {
                                ushort endPrg = (ushort)(0x1001 + programROM.Length - 2);
                                memory.WriteWord(0x2D, endPrg);
                                memory.WriteWord(0x2F, endPrg);
                                memory.WriteWord(0x31, endPrg);
                                memory.WriteWord(0x9D, endPrg);
                            }
                        }
                        if ((command != null) && (command != ""))
                        {
                            // Characters go into the buffer at the address stored at 0xC8. Letters
                            // from '@' to 'Z' are lowered by 0x40, so 'A' becomes 0x01, and other
                            // characters are stored unchanged. The writes to 0x527 and 0xEF follow
                            // every typed sequence in this class.
                            ushort keyBuffer = memory.ReadWord(0xC8);
                            for (int i = 0; i < command.Length; i++)
                            {
                                byte ch = (byte)command[i];
                                if ((ch >= '@') && (ch <= 'Z'))
                                    memory.WriteByte(keyBuffer++, (byte)(ch - '@'));
                                else
                                    memory.WriteByte(keyBuffer++, ch);
                            }
                            memory.WriteByte(0x527, 0x0D);
                            memory.WriteByte(0xEF, 0x01);
                            command = "";
                            return;
                        }
                        else if (callAddress != 0)
                            ((MOS6502)cpu).programCounter = callAddress;
                        else
                        {
                            ushort keyBuffer = memory.ReadWord(0xC8);
                            memory.WriteByte(keyBuffer++, 0x12);
                            memory.WriteByte(keyBuffer++, 0x15);
                            memory.WriteByte(keyBuffer++, 0x0E);
                            memory.WriteByte(0x527, 0x0D);
                            memory.WriteByte(0xEF, 0x01);
                            memory.WriteByte(0xAB, 0x0B);
                        }
                        loadStarted = true;
                        break;
                    case MEDIA_DISKETTE:
                        // Types a fixed byte sequence around the file name: runFile with the same
                        // letter shift, or a single default byte when runFile is null. The final
                        // byte depends on loadAsBASIC.
                        ushort keyBuffer1 = memory.ReadWord(0xC8);
                        memory.WriteByte(keyBuffer1++, 0x0C);
                        memory.WriteByte(keyBuffer1++, 0x0F);
                        memory.WriteByte(keyBuffer1++, 0x01);
                        memory.WriteByte(keyBuffer1++, 0x04);
                        memory.WriteByte(keyBuffer1++, 0x22);
                        if (runFile != null)
                            for (int i = 0; i < runFile.Length; i++)
                            {
                                byte ch = (byte)runFile[i];
                                if ((ch >= '@') && (ch <= 'Z'))
                                    memory.WriteByte(keyBuffer1++, (byte)(ch - '@'));
                                else
                                    memory.WriteByte(keyBuffer1++, ch);
                            }
                        else
                            memory.WriteByte(keyBuffer1++, 0x2A);
                        memory.WriteByte(keyBuffer1++, 0x22);
                        memory.WriteByte(keyBuffer1++, 0x2C);
                        memory.WriteByte(keyBuffer1++, 0x38);
                        memory.WriteByte(keyBuffer1++, 0x2C);
                        if (loadAsBASIC)
                            memory.WriteByte(keyBuffer1++, 0x30);
                        else
                            memory.WriteByte(keyBuffer1++, 0x31);
                        memory.WriteByte(0x527, 0x0D);
                        memory.WriteByte(0xEF, 0x01);
                        loadStarted = true;
                        // With autoRun the counter is 0, so Run never calls PostLoad. Otherwise it
                        // sets how many later prompt visits PostLoad handles.
                        commandCounter = rerun ? 2 : autoRun ? 0 : 1;
                        break;
                }
            }
        }

        /// <summary>
        /// Called by the run loops while commandCounter is positive. Each visit to 0xD90A uses up
        /// one count. A pending command is typed first, and its count is given back. Otherwise the
        /// call address is used or the default sequence typed. The result keeps speedBoost on while
        /// counts remain.
        /// </summary>
        private bool PostLoad(int cycles)
        {
            switch (mediaType)
            {
                case MEDIA_DISKETTE:
                    if (cpu.ProgramCounter() == 0xD90A)
                    {
                        // For example, with rerun the counter goes from 2 to 1 at the first prompt
                        // and from 1 to 0 at the second. Only the first of those visits returns
                        // true.
                        commandCounter--;
                        if ((command != null) && (command != ""))
                        {
                            ushort keyBuffer = memory.ReadWord(0xC8);
                            for (int i = 0; i < command.Length; i++)
                            {
                                byte ch = (byte)command[i];
                                if ((ch >= '@') && (ch <= 'Z'))
                                    memory.WriteByte(keyBuffer++, (byte)(ch - '@'));
                                else
                                    memory.WriteByte(keyBuffer++, ch);
                            }
                            memory.WriteByte(0x527, 0x0D);
                            memory.WriteByte(0xEF, 0x01);
                            command = "";
                            commandCounter++;
                            return true;
                        }
                        else if (callAddress != 0)
                        {
                            ((MOS6502)cpu).programCounter = callAddress;
                        }
                        else
                        {
                            ushort keyBuffer = memory.ReadWord(0xC8);
                            memory.WriteByte(keyBuffer++, 0x12);
                            memory.WriteByte(keyBuffer++, 0x15);
                            memory.WriteByte(keyBuffer++, 0x0E);
                            memory.WriteByte(0x527, 0x0D);
                            memory.WriteByte(0xEF, 0x01);
                        }
                    }
                    break;
            }
            if (commandCounter > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns 3 when the emulator has served a kernel call itself and 0 to leave the call
        /// alone. Most cases act only for diskette media. A serviced read reports end of file by
        /// writing 0x40 to the status byte at 0x90.
        /// </summary>
        public override int Check_SubroutineCall(uint address)
        {
             switch (address)
            {
                case 0xFFBD: // Reset diskette position.
                    // Sets currentTrack back to -1, so the next read runs the directory lookup
                    // again from the start.
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        currentTrack = -1;
                        currentSector = 0;
                        sectorPosition = 0;
                    }
                    break;
                case 0xEE2C: // Write byte.
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        // The write is discarded; only the status byte at 0x90 is cleared, and not
                        // even that when salStatusFix is set.
                        if (!salStatusFix)
                            memory.WriteByte(0x90, 0);
                        return 3;
                    }
                    break;
                case 0xEE4D: // Write string.
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        return 3;
                    }
                    break;
                case 0xE158: // Bypass readt (1).
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        memory.WriteByte(0x94, 0x40);
                        return 3;
                    }
                    break;
                case 0xE181: // Bypass readt (2).
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        return 3;
                    }
                    break;
                case 0xEC8B: // Read byte (1).
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        // On -1 the status byte signals end of file, and with lengthFix the held
                        // final byte is placed in the accumulator.
                        int returnValue = Diskette_ReadNext(false);
                        if (returnValue == -1)
                        {
                            memory.WriteByte(0x90, 0x40);
                            if(lengthFix)
                                ((MOS6502)cpu).accumulator = tempRes;
                        }
                        else
                            ((MOS6502)cpu).accumulator = (byte)returnValue;
                        return 3;
                    }
                    break;
                case 0xFFC6: // Read byte (2).
                    if (mediaType == MEDIA_DISKETTE)
                    {
                        // -1 sets carry. 0 marks the input as open, clears carry and leaves 0 in
                        // the accumulator. 1 (empty name) clears carry without opening anything.
                        int returnValue = Diskette_ReadNext(true);
                        if (returnValue == -1)
                            ((MOS6502)cpu).SetFlag_Carry();
                        else if (returnValue == 0)
                        {
                            inputOpen = true;
                            ((MOS6502)cpu).accumulator = (byte)returnValue;
                            ((MOS6502)cpu).ClearFlag_Carry();
                        }
                        else if (returnValue == 1)
                            ((MOS6502)cpu).ClearFlag_Carry();
                        return 3;
                    }
                    break;
                case 0xFFCC: // Close the opened input file.
                    // Returning 0 lets the kernel's own routine run after inputOpen is cleared.
                    inputOpen = false;
                    return 0;
                case 0xFFCF: // Read from an opened input file.
                    // Unlike the 0xEC8B hook, a successful read here also clears carry.
                    if ((mediaType == MEDIA_DISKETTE) && (inputOpen))
                    {
                        int returnValue = Diskette_ReadNext(false);
                        if (returnValue == -1)
                        {
                            memory.WriteByte(0x90, 0x40);
                            if (lengthFix)
                                ((MOS6502)cpu).accumulator = tempRes;
                        }
                        else
                        {
                            ((MOS6502)cpu).accumulator = (byte)returnValue;
                            ((MOS6502)cpu).ClearFlag_Carry();
                        }
                        return 3;
                    }
                    break;
                case 0xFFE4: // Read from an opened file with input queue support.
                    // Acts only when inputQueSupport is set, so by default calls to 0xFFE4 go to
                    // the kernel.
                    if ((mediaType == MEDIA_DISKETTE) && (inputOpen) && (inputQueSupport))
                    {
                        int returnValue = Diskette_ReadNext(false);
                        if (returnValue == -1)
                        {
                            memory.WriteByte(0x90, 0x40);
                            if (lengthFix)
                                ((MOS6502)cpu).accumulator = tempRes;
                        }
                        else
                            ((MOS6502)cpu).accumulator = (byte)returnValue;
                        return 3;
                    }
                    break;
            }
            return 0;
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Runs one frame's worth of CPU cycles. Each step settles any pending RAM switch, runs the
        /// CPU, passes the cycles on to TED and SID, and then moves the automatic load forward.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
                return false;

            // With speedBoost, a PAL frame gets 35568 × 10 = 355680 CPU cycles instead of 35568.
            int cycles = (ted.pal ? PAL_CPU_CYCLES_PER_FRAME : NTSC_CPU_CYCLES_PER_FRAME) * (speedBoost ? PAL_VIC_CYCLES_PER_CPU_CYCLE : 1);
            while (cycles > 0)
            {
                if (upperRAMOnHold)
                {
                    // A pending switch to RAM also finishes here, once execution is at or above
                    // 0x8000 or the CPU's pending state is not STATE_EXECUTE.
                    if((((MOS6502)cpu).programCounter >= 0x8000) || (((MOS6502)cpu).pendingState != MOS6502.STATE_EXECUTE))
                    {
                        upperRAMOnHold = false;
                        upperRAMActive = true;
                        ConfigureUpperMemory();
                    }
                }

                if (!cpu.Run())
                    return false;

                // TED receives the CPU cycles scaled by 8 (NTSC) or 10 (PAL) and may return extra
                // CPU cycles. These are charged to the budget, the total and the sound count, and
                // fed back until TED returns 0. For example, 4 PAL cycles run TED for 40; a return
                // of 1 charges one more and runs TED for 10.
                int cpuSpentCycles = cpu.cyclesSpent;
                int soundSpentCycles = cpu.cyclesSpent;
                while (cpuSpentCycles != 0)
                {
                    cycles -= cpuSpentCycles;
                    cpuSpentCycles = ted.Run(cpuSpentCycles * (ted.pal ? PAL_VIC_CYCLES_PER_CPU_CYCLE : NTSC_VIC_CYCLES_PER_CPU_CYCLE));
                    if (cpuSpentCycles != 0)
                    {
                        cpu.totalCyclesSpent += cpuSpentCycles;
                        soundSpentCycles += cpuSpentCycles;
                    }
                }
                if (sid != null)
                    sid.Run(soundSpentCycles);

                // speedBoost is cleared on every step and set again only when PostLoad returns
                // true. The next frame's budget therefore depends on the result of the last step
                // in this frame.
                speedBoost = false;
                if (!loadStarted)
                    CheckLoadStart();
                else
                {
                    if ((commandCounter > 0) && (PostLoad(cpu.cyclesSpent)))
                    {
                        speedBoost = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same frame loop as Run, plus a debugger check whenever the CPU crosses an instruction
        /// boundary in either direction. A break returns true with the frame's budget only partly
        /// used.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            int cycles = (ted.pal ? PAL_CPU_CYCLES_PER_FRAME : NTSC_CPU_CYCLES_PER_FRAME) * (speedBoost ? PAL_VIC_CYCLES_PER_CPU_CYCLE : 1);
            while (cycles > 0)
            {
                if (upperRAMOnHold)
                {
                    if ((((MOS6502)cpu).programCounter >= 0x8000) || (((MOS6502)cpu).pendingState != MOS6502.STATE_EXECUTE))
                    {
                        upperRAMOnHold = false;
                        upperRAMActive = true;
                        ConfigureUpperMemory();
                    }
                }

                if (!cpu.Run())
                    return false;
                int cpuSpentCycles = cpu.cyclesSpent;
                int soundSpentCycles = cpu.cyclesSpent;
                while (cpuSpentCycles != 0)
                {
                    cycles -= cpuSpentCycles;
                    cpuSpentCycles = ted.Run(cpuSpentCycles * (ted.pal ? PAL_VIC_CYCLES_PER_CPU_CYCLE : NTSC_VIC_CYCLES_PER_CPU_CYCLE));
                    if (cpuSpentCycles != 0)
                    {
                        cpu.totalCyclesSpent += cpuSpentCycles;
                        soundSpentCycles += cpuSpentCycles;
                    }
                }
                if (sid != null)
                    sid.Run(soundSpentCycles);

                speedBoost = false;
                if (!loadStarted)
                    CheckLoadStart();
                else
                {
                    if ((commandCounter > 0) && (PostLoad(cpu.cyclesSpent)))
                        speedBoost = true;
                }

                // This first branch catches the point where execution has ended and the next state
                // is a fresh STATE_EXECUTE.
                if ((cpu.state == MOS6502.STATE_EXECUTION_ENDED) && (cpu.pendingState == MOS6502.STATE_EXECUTE))
                {
                    if (debugger.CheckBreak())
                        break;
                }
                else if((cpu.state != MOS6502.STATE_EXECUTION_ENDED) && (cpu.pendingState == MOS6502.STATE_EXECUTION_ENDED))
                {
                    if(debugger.CheckBreak())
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
    }
}
