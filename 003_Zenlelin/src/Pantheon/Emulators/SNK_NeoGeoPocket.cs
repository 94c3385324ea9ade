/*
 * Emulates a handheld built around a TLCS_900H main CPU and a ZilogZ80 sound CPU, joining a 16 MB
 * main address space, a separate 64 KB Z80 space, a GPU, a peripheral object and an SN76489 into
 * one Device. Initialize loads the bundled BIOS, patches the cartridge from the program's XML
 * element, maps it into memory and sets the start address. Run and Debug then call the main CPU
 * repeatedly, let the Z80 catch up at half its rate, and advance GPU and peripherals by the same
 * cycles until a frame's budget is spent. The shared Memory_Reading and Memory_Writing hooks,
 * steered by the z80running flag, give both CPUs their hardware: a sound RAM window, a one-byte
 * mailbox, sound registers, a Z80-to-main interrupt, and BIOS, clock and controller bytes filled
 * in on each read. The remaining members serve the debugger and save states through labelled
 * listings, status blocks compared against a snapshot, and snapshots written and read in one fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /* SNK NeoGeo Pocket/Color emulator                     *
     *                                                      *
     * +--CPU: Toshiba TLCS-900H @ 6.1491 MHz (customized)  *
     * |    +--CPU: Z80 @ 3.07455 MHz                       *
     * |    +--PSG: SN76489 @ 3.07455 MHz                   *
     * +--GPU: 160x152, 4096.                               *
     * +--Sprites: 64                                       *
     * +--Sound: 2 channels, 1 left / 1 right               */
    public class SNK_NeoGeoPocket : Device
    {
        /// <summary>
        /// Written as the first byte of every snapshot by GetSnapshot; CheckSnapshot accepts a
        /// snapshot only when this and RELEASE both match.
        /// </summary>
        private const byte DEVICE_ID = 24;
        /// <summary>
        /// Second snapshot byte. Any change to the fields or order used by GetSnapshot and
        /// SetSnapshot needs a new value here so CheckSnapshot refuses snapshots in the old layout.
        /// </summary>
        private const byte RELEASE = 1;

        // 6.1491 MHz
        private const int CPU_CLOCK = 6149100;
        /// <summary>
        /// Main-CPU cycle budget for one frame at 60 frames per second: 6149100 / 60 = 102485
        /// cycles, exact in integer division. Run and Debug spend this budget minus any overrun
        /// carried in remainingCycles.
        /// </summary>
        private const int CYCLES_PER_FRAME = CPU_CLOCK / 60;
        /// <summary>
        /// Passed to the SN76489 as its clock; the Z80 itself is paced through Z80_CLOCK_DIVIDER,
        /// not through this value.
        /// </summary>
        private const int Z80_CPU_CLOCK = 3074550;
        /// <summary>
        /// Each Z80 cycle is charged as two main-CPU cycles in the frame loop, so the Z80 advances
        /// at half the main rate, matching 3074550 being half of 6149100.
        /// </summary>
        private const int Z80_CLOCK_DIVIDER = 2;

        /// <summary>
        /// State number passed to the main CPU's IsStateAvailable and ChangeState when an interrupt
        /// requested by the Z80 is delivered.
        /// </summary>
        private const uint TLCS900H_STATE_WORK = 4;

        /* Memory areas */
        private const UInt32 MEMORY_START = 0X000000;
        /// <summary>
        /// The main address space is 0x1000000 bytes (16 MB); Initialize marks all of it read-only
        /// and then reopens the RAM range, and optionally the FLASH range, for writing.
        /// </summary>
        private const UInt32 MEMORY_AMOUNT = 0x1000000;

        private const UInt32 VECTOR_TABLE_AMOUNT = 128;

        private const UInt32 ROM_CARTRIDGE_START = 0x200000;            // ROM cartridge normal
        /// <summary>
        /// The cartridge window runs from 0x200000 to 0x3FFFFF; a longer ROM also has its part
        /// beyond 0x200000 bytes copied to ROM_CARTRIDGE_START_HIGH.
        /// </summary>
        private const UInt32 ROM_CARTRIDGE_AMOUNT = 0x200000;
        private const UInt32 ROM_CARTRIDGE_START_HIGH = 0x800000;       // ROM cartridge high part

        private const UInt32 RAM_START = 0x000000;
        /// <summary>
        /// RAM covers 0x0000 to 0xBFFF. It is the only part of main memory saved in snapshots, and
        /// it contains the register, sound window, video and BIOS work ranges that the memory hooks
        /// watch.
        /// </summary>
        private const UInt32 RAM_AMOUNT = 0xC000;

        private const UInt32 ROM_SYSTEM_START = 0xFF0000;    // ROM BIOS
        private const UInt32 ROM_SYSTEM_AMOUNT = 0x10000;
        /// <summary>
        /// Main-CPU addresses 0x7000 to 0x7FFF mirror the first 0x1000 bytes of Z80 memory; the
        /// memory hooks copy the byte across on every main-CPU read and write there.
        /// </summary>
        private const UInt32 SOUNDRAM_START = 0x7000;
        private const UInt32 SOUNDRAM_AMOUNT = 0x1000;
        /// <summary>
        /// Every main-CPU access from here up to 0xBFFF, just below Z80_INTERRUPT, is handed to the
        /// GPU by the memory hooks.
        /// </summary>
        private const UInt32 VIDEORAM_START = 0x8000;
        private const UInt32 VIDEORAM_AMOUNT = 0x4000;

        /// <summary>
        /// The Z80 has its own 64 KB memory, separate from the main space and linked to it only
        /// through the memory hooks.
        /// </summary>
        private const UInt32 Z80_MEMORY_AMOUNT = 0x10000;
        private const UInt32 Z80_MAINCODE_START = 0x0000;
        /// <summary>
        /// Equal to SOUNDRAM_AMOUNT: this is the part of Z80 memory the main CPU can reach through
        /// its sound RAM window.
        /// </summary>
        private const UInt32 Z80_MAINCODE_AMOUNT = 0x1000;
        /// <summary>
        /// Z80 RAM spans 0xF800 to 0xFFFF; GetProgramCode lists Z80 code from 0x0000 up to this
        /// address and this range separately.
        /// </summary>
        private const UInt32 Z80_RAM_START = 0xF800;
        private const UInt32 Z80_RAM_AMOUNT = 0x800;

        /* TLCS-900H Peripherials */
        private const UInt32 TIMER_CONTROL = 0x20;
        /// <summary>
        /// Register addresses in the low RAM range. Disassemble turns any matching operand into a
        /// comment label, and the memory hooks act on the ones they handle and forward other low
        /// addresses to the peripheral object.
        /// </summary>
        private const UInt32 TIME_REGISTER_0 = 0x22;
        private const UInt32 TIME_REGISTER_1 = 0x23;
        private const UInt32 TIMER_01_MODE = 0x24;
        private const UInt32 TIMER_FLIPFLOP_CONTROL = 0x25;
        private const UInt32 TIME_REGISTER_2 = 0x26;
        private const UInt32 TIME_REGISTER_3 = 0x27;
        private const UInt32 TIMER_23_MODE = 0x28;
        private const UInt32 TIMER_DBLBFR_CONTROL = 0x29;
        private const UInt32 SERIAL_BUFFER = 0x50;
        private const UInt32 SERIAL_CONTROL = 0x51;
        private const UInt32 SERIAL_MODE = 0x52;
        private const UInt32 WATCHDOG = 0x6F;
        private const UInt32 RTC_ALARM_LEVEL = 0x70;
        /// <summary>
        /// Only the low three bits written here are kept, as z80IRQlevel, the level at which the
        /// Z80's interrupt is raised on the main CPU.
        /// </summary>
        private const UInt32 Z80_IRQ_LEVEL = 0x71;
        private const UInt32 TIMER01_IRQ_LEVEL = 0x73;
        private const UInt32 TIMER23_IRQ_LEVEL = 0x74;
        private const UInt32 SERIAL_IRQ_LEVEL = 0x77;
        private const UInt32 DMA01_IRQ_LEVEL = 0x79;
        private const UInt32 DMA23_IRQ_LEVEL = 0x7A;
        private const UInt32 DMA0_START_VECTOR = 0x7C;
        private const UInt32 DMA1_START_VECTOR = 0x7D;
        private const UInt32 DMA2_START_VECTOR = 0x7E;
        private const UInt32 DMA3_START_VECTOR = 0x7F;
        private const UInt32 RTC_YEARS = 0x91;
        private const UInt32 RTC_MONTHS = 0x92;
        private const UInt32 RTC_DAYS = 0x93;
        private const UInt32 RTC_HOURS = 0x94;
        private const UInt32 RTC_MINUTES = 0x95;
        private const UInt32 RTC_SECONDS = 0x96;
        private const UInt32 RTC_WEAKDAY = 0x97;
        /// <summary>
        /// A main-CPU write here goes to the SN76489 with first argument true; TONE_CHANNEL uses
        /// false. The Z80 reaches the same chip through Z80_NOISECHANNEL and Z80_TONECHANNEL.
        /// </summary>
        private const UInt32 NOISE_CHANNEL = 0xA0;
        private const UInt32 TONE_CHANNEL = 0xA1;
        private const UInt32 LEFT_DAC = 0xA2;
        private const UInt32 RIGHT_DAC = 0xA3;
        private const UInt32 COMM_STATUS = 0xB2;
        /// <summary>
        /// Writing 0x55 to this or to SOUND_ACTIVATION starts the Z80, 0xAA stops it and silences
        /// the SN76489; any other value is ignored.
        /// </summary>
        private const UInt32 Z80_ACTIVATION = 0xB8;
        private const UInt32 SOUND_ACTIVATION = 0xB9;
        /// <summary>
        /// Any main-CPU write here, whatever its value, calls cpu2.ChangeState(0x08).
        /// </summary>
        private const UInt32 Z80_NMI = 0xBA;
        /// <summary>
        /// One-byte mailbox: a main-CPU write here is copied to Z80 address 0x8000, and a Z80 write
        /// there is copied back here. It is also the highest address Memory_Writing dispatches.
        /// </summary>
        private const UInt32 TLCS900H_Z80_INTERFACE = 0xBC;

        /* Program header */
        private const UInt32 GAMES_ENTRYPOINT = 0x6C00;
        /// <summary>
        /// Cartridge header fields as seen in RAM. They serve only as disassembly labels, apart
        /// from GAMES_ENTRYPOINT, which Initialize also loads into the stack pointer.
        /// </summary>
        private const UInt32 GAMES_CATALOGUE_ID = 0x6C04;
        private const UInt32 GAMES_CATALOGUE_SUBID = 0x6C06;
        private const UInt32 GAMES_NAME = 0x6C08;
        private const UInt32 PROGRAM_TYPE = 0x6C55;
        /// <summary>
        /// Also read-hooked: with the FLASH fix on, every main-CPU read of EEPROM_LO returns 1.
        /// </summary>
        private const UInt32 EEPROM_LO = 0x6C58;
        private const UInt32 EEPROM_HI = 0x6C59;
        private const UInt32 EEPROM_MANID_LO = 0x6C5A;
        private const UInt32 EEPROM_MANID_HI = 0x6C5B;
        private const UInt32 COMM_STATUS_FLAG = 0x6D05;

        /* BIOS areas */
        private const UInt32 BATTERY_LO = 0x6F80;
        /// <summary>
        /// BATTERY_LO and BATTERY_HI read as 0xFF and 0x03, which together form 0x03FF as a
        /// little-endian word.
        /// </summary>
        private const UInt32 BATTERY_HI = 0x6F81;
        /// <summary>
        /// Rebuilt from player 0's controls and the Option button on every main-CPU read.
        /// </summary>
        private const UInt32 CONTROLLER_STATUS = 0x6F82;
        private const UInt32 USER_BOOT = 0x6F84;
        private const UInt32 USER_SHUTDOWN = 0x6F85;
        private const UInt32 USER_ANSWER = 0x6F86;
        /// <summary>
        /// Reads as 0x00 for programs with a Domestic element and 0x01 otherwise.
        /// </summary>
        private const UInt32 LANGUAGE = 0x6F87;
        /// <summary>
        /// Reads as 0x10 in colour mode and 0x00 otherwise, the same value Initialize tests in
        /// cartridge header byte 0x23.
        /// </summary>
        private const UInt32 OS_VERSION = 0x6F91;
        private const UInt32 EEPROM_LO_2 = 0x6F92;
        private const UInt32 EEPROM_HI_2 = 0x6F93;
        private const UInt32 DISPLAY_MODE = 0x6F95;

        /* IRQs */
        public const uint SOFT_IRQ_3 = 0x6FB8;
        /// <summary>
        /// Vector slots are four bytes apart: SOFT_IRQ_3 at 0x6FB8 plus 4 gives this one, the step
        /// SoftwareInterrupt relies on.
        /// </summary>
        public const uint SOFT_IRQ_4 = 0x6FBC;
        public const uint SOFT_IRQ_5 = 0x6FC0;
        public const uint SOFT_IRQ_6 = 0x6FC4;
        public const uint RTC_ALARM_IRQ = 0x6FC8;
        public const uint V_BLANK_IRQ = 0x6FCC;
        /// <summary>
        /// Vector handed to the main CPU's ChangeState when a pending Z80 interrupt is delivered in
        /// Run or Debug.
        /// </summary>
        public const uint Z80_IRQ = 0x6FD0;
        public const uint TIMER0_IRQ = 0x6FD4;
        public const uint TIMER1_IRQ = 0x6FD8;
        public const uint TIMER2_IRQ = 0x6FDC;
        public const uint TIMER3_IRQ = 0x6FE0;
        public const uint SERIAL_TX_IRQ = 0x6FE4;
        public const uint SERIAL_RX_IRQ = 0x6FE8;
        public const uint MICRO_DMA0_IRQ = 0x6FF0;
        public const uint MICRO_DMA1_IRQ = 0x6FF4;
        public const uint MICRO_DMA2_IRQ = 0x6FF8;
        public const uint MICRO_DMA3_IRQ = 0x6FFC;

        /// <summary>
        /// BIOS vector table of 27 four-byte slots from 0xFFFE00 to 0xFFFE68, inside the BIOS copy
        /// at 0xFF0000. Disassemble reads each slot as a double word and marks the listing line
        /// whose address equals it.
        /// </summary>
        private const UInt32 VECT_SHUTDOWN = 0xFFFE00;
        private const UInt32 VECT_CLOCKGEARSET = 0xFFFE04;
        private const UInt32 VECT_RTCGET = 0xFFFE08;
        private const UInt32 VECT_UNKNOWN_1 = 0xFFFE0C;
        private const UInt32 VECT_INTLVSET = 0xFFFE10;
        private const UInt32 VECT_SYSFONTSET = 0xFFFE14;
        private const UInt32 VECT_FLASHWRITE = 0xFFFE18;
        private const UInt32 VECT_FLASHALLERS = 0xFFFE1C;
        private const UInt32 VECT_FLASHERS = 0xFFFE20;
        private const UInt32 VECT_ALARMSET = 0xFFFE24;
        private const UInt32 VECT_UNKNOWN_2 = 0xFFFE28;
        private const UInt32 VECT_ALARMDOWNSET = 0xFFFE2C;
        private const UInt32 VECT_UNKNOWN_3 = 0xFFFE30;
        private const UInt32 VECT_FLASHPROTECT = 0xFFFE34;
        private const UInt32 VECT_GEMODESET = 0xFFFE38;
        private const UInt32 VECT_UNKNOWN_4 = 0xFFFE3C;
        private const UInt32 VECT_COMINIT = 0xFFFE40;
        private const UInt32 VECT_COMSENDSTART = 0xFFFE44;
        private const UInt32 VECT_COMRECIVESTART = 0xFFFE48;
        private const UInt32 VECT_COMCREATEDATA = 0xFFFE4C;
        private const UInt32 VECT_COMGETDATA = 0xFFFE50;
        private const UInt32 VECT_COMONRTS = 0xFFFE54;
        private const UInt32 VECT_COMOFFRTS = 0xFFFE58;
        private const UInt32 VECT_COMSENDSTATUS = 0xFFFE5C;
        private const UInt32 VECT_COMRECIVESTATUS = 0xFFFE60;
        private const UInt32 VECT_COMCREATEBUFDATA = 0xFFFE64;
        private const UInt32 VECT_COMGETBUFDATA = 0xFFFE68;

        /* Z80 HW addresses */
        private const UInt32 Z80_NOISECHANNEL = 0x4000;
        private const UInt32 Z80_TONECHANNEL = 0x4001;
        /// <summary>
        /// Z80 side of the mailbox byte; pairs with TLCS900H_Z80_INTERFACE in main memory.
        /// </summary>
        private const UInt32 Z80_TLCS900H_INTERFACE = 0x8000;
        /// <summary>
        /// A Z80 write here only sets pendZ80IRQ; the main CPU gets the interrupt later, when the
        /// frame loop finds the level available. On the main side this value is also the upper
        /// bound of the GPU range.
        /// </summary>
        private const UInt32 Z80_INTERRUPT = 0xC000;

        /* Z80 Ports */
        private const byte PORT_Z80_COMMAND = 0x00;
        private const byte PORT_BANK4_NMI_ON = 0x08;
        private const byte PORT_BANK3_NMI_ON = 0x09;
        private const byte PORT_BANK2_NMI_ON = 0x0a;
        private const byte PORT_BANK1_NMI_ON = 0x0b;
        private const byte PORT_Z80_REPLY = 0x0c;
        private const byte PORT_BANK1_NMI_OFF = 0x18;

        private const byte PORT_Z80_COMMAND_MIRROR = 0xc0;
        
        /// <summary>
        /// Set from a Domestic child element; selects the value returned at LANGUAGE.
        /// </summary>
        private bool domestic = false;
        /// <summary>
        /// True when cartridge header byte 0x23 is 0x10; chooses the BIOS resource, the GPU's
        /// colour mode and the OS_VERSION value.
        /// </summary>
        private bool color = false;
        /// <summary>
        /// 24-bit start address from cartridge header bytes 0x1C to 0x1E; 0 means none was read,
        /// and the CPU then keeps its own reset values.
        /// </summary>
        private UInt32 initialProgramCounter = 0;

        public NeoGeoPocket_GPU gpu;
        public NeoGeoPocket_PRPH peripherial;
        public Memory z80memory;
        /// <summary>
        /// Set by writing 0x55 to an activation register and cleared by 0xAA; while false the Z80
        /// runs no code, but its time still passes in the frame loop.
        /// </summary>
        private bool z80active;
        /// <summary>
        /// Signed balance of main-CPU cycles the Z80 still owes. The frame loop adds each main
        /// step's cycles and subtracts twice each Z80 step's, so after catch-up it is zero or
        /// below, and that excess carries into the next step and into snapshots.
        /// </summary>
        private int z80cycles;
        /// <summary>
        /// True only while cpu2 is being stepped, so the shared memory hooks treat the location as
        /// a Z80 address rather than a main one.
        /// </summary>
        private bool z80running;
        /// <summary>
        /// Level 0 to 7, from the low three bits written to Z80_IRQ_LEVEL.
        /// </summary>
        private byte z80IRQlevel;
        /// <summary>
        /// Latched by a Z80 write to 0xC000 and cleared once the main CPU accepts the interrupt;
        /// until then it survives across frames and snapshots.
        /// </summary>
        private bool pendZ80IRQ;
        public SN76489 sn76489;

        public Option optionBtn;
        /// <summary>
        /// Set by an EEPROM child element; makes Check_SubroutineCall intercept calls to two fixed
        /// addresses in the BIOS range.
        /// </summary>
        private bool eepromFix;
        /// <summary>
        /// Set by a FLASH child element; opens 0x3F8000 to 0x3FFFFF for writing, enables the CPU's
        /// system calls and makes EEPROM_LO read as 1.
        /// </summary>
        private bool flashFix;
        /// <summary>
        /// Subroutine address at which the original cartridge bytes are put back; 0xffffff means no
        /// restore fix is configured, which also decides whether the restored flag is part of
        /// snapshots.
        /// </summary>
        private UInt32 restoreFix = 0xffffff;
        /// <summary>
        /// Cartridge offset of the patch to undo, counted from ROM_CARTRIDGE_START; 0xffffff when
        /// unset.
        /// </summary>
        private UInt32 restorePos = 0xffffff;
        /// <summary>
        /// Whether the original bytes are currently in memory; saved so SetSnapshot can put back
        /// the matching bytes.
        /// </summary>
        private bool restored;
        /// <summary>
        /// Subroutine address whose call gives cpu2.ChangeState(0x01); 0xffffff when the Sound
        /// element has no reset attribute.
        /// </summary>
        private UInt32 soundReset = 0xffffff;
        /// <summary>
        /// The original cartridge bytes saved from under the patch; the patched bytes remain in
        /// programROM.
        /// </summary>
        private byte[] restoreCnt;

        /// <summary>
        /// Second instance holding a loaded snapshot, so debugger status blocks can be compared
        /// with it; null when no snapshot is being compared.
        /// </summary>
        private SNK_NeoGeoPocket checkState;
        /// <summary>
        /// Cycles already run past the previous frame's budget, or a negative count when Debug
        /// stopped early; subtracted from the next frame's budget.
        /// </summary>
        private int remainingCycles = 0;

        /// <summary>
        /// Sets only timing and the option button; memory, CPUs and chips are created in
        /// Initialize, which has to run before frames, listings or snapshots are used.
        /// </summary>
        public SNK_NeoGeoPocket(XmlElement programElem)
            : base(programElem)
        {
            // One frame lasts 1000 / 60, about 16.67 ms, the same 60 Hz rate CYCLES_PER_FRAME is
            // built on.
            FRAME_TIME_MS = 1000.0 / 60.0;
            
            // The single option reported by GetOptions; its Pressed state is folded into
            // CONTROLLER_STATUS.
            optionBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Option", "Option button");
        }

        /// <summary>
        /// Builds the machine for one cartridge; programROM may be null, as for GetDataBlock's
        /// comparison instance. The order matters: memory and BIOS first, then patches applied to
        /// programROM before it is copied into memory, then CPUs and chips, and only then the start
        /// address and fix flags that touch the CPU. Returns false if the base class refuses or the
        /// BIOS resource cannot be loaded.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            // All of memory starts read-only and only the RAM range is reopened, so the cartridge
            // and BIOS areas are writable again only where the FLASH fix says so.
            this.memory = new Memory(this, MEMORY_AMOUNT, true);
            this.memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);
            this.memory.SetReadWrite(RAM_START, RAM_AMOUNT);

            // Header byte 0x23 decides the colour mode, and so the system ROM loaded below. Only
            // the value 0x10 selects colour.
            this.color = programROM != null && programROM[0x23] == 0x10;

            // Load BIOS ROM
            try
            {
                // The resource name gains "Color" in colour mode. A missing resource gives a null
                // stream, and the exception from using it is caught below and turned into a false
                // return.
                System.IO.Stream filestream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.SNK_NeoGeoPocket" + (color ? "Color" : "") + ".rom");
                this.biosROM = new byte[filestream.Length];
                filestream.Read(this.biosROM, 0, (int) filestream.Length);
                // The BIOS image is placed at 0xFF0000; the VECT_* slots near its top are read
                // from this copy.
                this.memory.WriteArray(ROM_SYSTEM_START, this.biosROM);
            }
            catch
            {
                return false;
            }

            this.domestic = DOM.HasChild(this.programElem, "Domestic");

            // game ROM - fixes
            if (programROM != null)
            {
                // Fix elements are read by index until GetChild returns null. fixaddress and
                // fixarray live outside the loop, so a Fix with only a restore attribute refers to
                // the patch of the closest earlier Fix that had an address.
                int fix = 0;
                UInt32 fixaddress = 0;
                byte[] fixarray = null;

                while (DOM.GetChild(this.programElem, "Fix", fix) != null)
                {
                    XmlElement fixElem = DOM.GetChild(this.programElem, "Fix", fix);
                    if (DOM.HasAttribute(fixElem, "address"))
                    {
                        // The element text is hex, two characters per byte, written over
                        // programROM from this address. Example: address 0x100 with text "C30000"
                        // stores 0xC3, 0x00, 0x00 at 0x100 to 0x102, while fixarray keeps the
                        // three bytes that were there.
                        UInt32 address = (UInt32)DOM.GetAttributeInt(fixElem, "address");
                        string fixData = DOM.GetValue(fixElem);

                        fixaddress = address;
                        fixarray = new byte[fixData.Length / 2];
                        for (int i = 0; i < fixData.Length; i += 2)
                        {
                            // Convert.ToInt32 with base 16 accepts the "0x" prefix.
                            int value = System.Convert.ToInt32("0x" + fixData.Substring(i, 2), 16);
                            // The old byte is saved before it is overwritten so a restore fix can
                            // undo the patch later.
                            fixarray[i / 2] = programROM[address];
                            programROM[address] = (byte)value;
                            address++;
                        }
                    }

                    if (DOM.HasAttribute(fixElem, "restore"))
                    {
                        // Check_SubroutineCall watches for a call to this address and then writes
                        // fixarray back over the patch.
                        this.restoreFix = (UInt32)DOM.GetAttributeInt(fixElem, "restore");
                        this.restorePos = fixaddress;
                        this.restoreCnt = fixarray;
                    }

                    fix++;
                }

                // Copies the patched ROM to 0x200000, clipped so it never runs past the end of the
                // 16 MB space: the length becomes the smaller of the ROM length and 0x1000000 −
                // 0x200000 = 0xE00000.
                this.memory.WriteArray(ROM_CARTRIDGE_START, programROM, 0, (int) ((programROM.Length + ROM_CARTRIDGE_START) > (MEMORY_START + MEMORY_AMOUNT) ? programROM.Length - ((programROM.Length + ROM_CARTRIDGE_START) - (MEMORY_START + MEMORY_AMOUNT)) : programROM.Length));
                if (programROM.Length > ROM_CARTRIDGE_AMOUNT)
                {
                    // Example: a 0x400000-byte ROM fills 0x200000 to 0x5FFFFF above, and its bytes
                    // 0x200000 to 0x3FFFFF also appear at 0x800000 to 0x9FFFFF.
                    this.memory.WriteArray(ROM_CARTRIDGE_START_HIGH, programROM, ROM_CARTRIDGE_AMOUNT, (uint) (programROM.Length - ROM_CARTRIDGE_AMOUNT));
                }

                // Little-endian 24-bit start address from header bytes 0x1C to 0x1E: bytes 0x10,
                // 0x00, 0x20 give 0x200010.
                this.initialProgramCounter = (UInt32) (programROM[0x1c] + (programROM[0x1d] << 8) + (programROM[0x1e] << 16));
            }

            // CPU devices

            this.cpu = new TLCS_900H(this);
            // The Z80's 64 KB is entirely writable and zero-filled, since the main CPU writes its
            // program through the sound RAM window.
            this.z80memory = new Memory(this, Z80_MEMORY_AMOUNT, true);
            this.z80memory.SetReadWrite(0x0000, Z80_MEMORY_AMOUNT);
            this.z80memory.SetAt(0x0000, Z80_MEMORY_AMOUNT, 0x00);

            this.cpu2 = new ZilogZ80(this, 1, z80memory);

            // The GPU is told the colour mode read from the header.
            this.gpu = new NeoGeoPocket_GPU(this, color);
            this.gpu.Reset();
            this.sn76489 = new SN76489(this, Z80_CPU_CLOCK, 0, 3, 15);

            this.peripherial = new NeoGeoPocket_PRPH(this);
            // GPU and peripherals are reset right after creation, before the CPU start address is
            // applied.
            this.peripherial.Reset();
            
            // Controller layout comes from the program's Controller element; CONTROLLER_STATUS
            // reads player 0 from it.
            this.controller = new Controller(DOM.GetChild(this.programElem, "Controller"));

            // Only a nonzero start address sets the program counter, and the stack pointer then
            // starts at GAMES_ENTRYPOINT (0x6C00); otherwise both keep the values TLCS_900H gave
            // them.
            if (this.initialProgramCounter != 0)
            {
                ((TLCS_900H)this.cpu).programCounter = this.initialProgramCounter;
                ((TLCS_900H)this.cpu).registerXSP = GAMES_ENTRYPOINT;
            }

            // EEPROM fix
            if (DOM.HasChild(this.programElem, "EEPROM"))
            {
                // Acted on in Check_SubroutineCall.
                this.eepromFix = true;
            }

            // FLASH fix
            if (DOM.HasChild(this.programElem, "FLASH"))
            {
                // The top 0x8000 bytes of the cartridge window (0x200000 + 0x1F8000 = 0x3F8000)
                // become writable.
                this.flashFix = true;
                this.memory.SetReadWrite(0x3F8000, 0x8000);
                ((TLCS_900H)this.cpu).enableSystemCalls = true;
            }

            // Sound reset
            if (DOM.HasChild(this.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(this.programElem, "Sound"), "reset"))
            {
                // Parsed as an address that Check_SubroutineCall compares with each main-CPU
                // subroutine call.
                this.soundReset = (uint) DOM.GetAttributeInt(DOM.GetChild(this.programElem, "Sound"), "reset");
            }

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
            {
                return 0;
            }
            // Emulated time from main-CPU cycles at 6149.1 cycles per ms: 6149100 cycles give 1000
            // ms. Before Initialize, cpu is null and 0 is returned above.
            return cpu.totalCyclesSpent / (CPU_CLOCK / 1000.0);
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
            {
                return "";
            }

            // Total cycles of the main CPU and of the Z80, separated by " - ".
            return cpu.totalCyclesSpent.ToString() + " - " + cpu2.totalCyclesSpent.ToString();
        }

        public override void KeyPressed(int index)
        {
            // keyStatus takes 1 on press here and 3 on release in KeyReleased.
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// The Option button is the only entry, so its position in this list plus one is always 1.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> optionDevices = new List<Option>();
            optionDevices.Add(this.optionBtn);
 
            return optionDevices;
        }

        public override void OptionPressed(Option option)
        {
            // Maps the option to its 1-based position; an option not in the list gives IndexOf −1,
            // hence index 0, and is ignored.
            this.OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            if (index == 1)
            {
                this.optionBtn.Pressed = true;
            }
        }

        public override void OptionReleased(Option option)
        {
            // Same mapping as OptionPressed, so only index 1 clears the button.
            this.OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            if (index == 1)
            {
                this.optionBtn.Pressed = false;
            }
        }

        /// <summary>
        /// Fills the listing for one CPU: the main CPU gets RAM, cartridge and kernel sections, or
        /// RAM and kernel only when no cartridge is loaded; the Z80 gets code from 0x0000 to 0xF7FF
        /// and RAM from 0xF800. The listing is then annotated by Disassemble and by the GPU.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode, CPU cpu)
        {
            if (cpu == this.cpu)
            {
                ((TLCS_900H) this.cpu).initialProgramCounter = this.initialProgramCounter;

                if (programROM != null)
                {
                    cpu.Disassemble(programCode, RAM_START, RAM_AMOUNT, "--- RAM ---", ROM_CARTRIDGE_START, (uint) programROM.Length, "--- CARTRIDGE ---", ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT, "----- KERNEL -----");
                }
                else
                {
                    cpu.Disassemble(programCode, RAM_START, RAM_AMOUNT, "--- RAM ---", ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT, "----- KERNEL -----");
                }
            }
            else
            {
                // Z80_RAM_START doubles as the code length here, so the code section covers 0x0000
                // to 0xF7FF and ends exactly where the RAM section begins.
                cpu2.Disassemble(programCode, Z80_MAINCODE_START, Z80_RAM_START, "------ CODE ------", Z80_RAM_START, Z80_RAM_AMOUNT, "------ RAM ------");
            }
            
            // Runs after the CPU's disassembly, since it labels the lines just produced.
            Disassemble(programCode, cpu);
            this.gpu.Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// Annotates a main-CPU listing; Z80 listings pass through unchanged. It inserts a marker
        /// line before any line whose address equals one of the 27 BIOS vector table entries, then
        /// appends a register or vector name to the line's comment when its operand holds a known
        /// low address.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, CPU cpu)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine programLine = programCode[i];

                if (cpu == this.cpu)
                {
                    // The address is parsed from the line's hex location after "$". Each vector
                    // comparison reads the current double word from the BIOS table in memory, so
                    // the markers follow whatever the table holds.
                    UInt32 location = (UInt32) Text.HexToDec(programLine.location, "$");

                    if (location == this.memory.ReadDoubleWord(VECT_SHUTDOWN))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_SHUTDOWN";
                        newLine.Comment = "";
                        newLine.Time = "";
                        // Insert(i++) puts the marker at i and moves the current line to i + 1;
                        // the post-increment keeps i on that line so the loop's own i++ moves past
                        // it. programLine still refers to the same line, so the later checks test
                        // the same address.
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_CLOCKGEARSET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_CLOCKGEARSET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_RTCGET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_RTCGET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_UNKNOWN_1))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_UNKNOWN_1";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_INTLVSET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_INTLVSET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_SYSFONTSET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_SYSFONTSET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_FLASHWRITE))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_FLASHWRITE";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_FLASHALLERS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_FLASHALLERS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_FLASHERS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_FLASHERS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_ALARMSET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_ALARMSET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_UNKNOWN_2))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_UNKNOWN_2";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_ALARMDOWNSET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_ALARMDOWNSET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_UNKNOWN_3))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_UNKNOWN_3";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_FLASHPROTECT))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_FLASHPROTECT";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_GEMODESET))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_GEMODESET";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_UNKNOWN_4))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_UNKNOWN_4";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMINIT))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMINIT";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMSENDSTART))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMSENDSTART";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMRECIVESTART))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMRECIVESTART";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMCREATEDATA))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMCREATEDATA";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMGETDATA))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMGETDATA";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMONRTS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMONRTS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMOFFRTS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMOFFRTS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMSENDSTATUS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMSENDSTATUS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMRECIVESTATUS))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMRECIVESTATUS";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMCREATEBUFDATA))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMCREATEBUFDATA";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    if (location == this.memory.ReadDoubleWord(VECT_COMGETBUFDATA))
                    {
                        ProgramLine newLine = new ProgramLine();
                        newLine.Location = "#####";
                        newLine.Instruction = "VECT_COMGETBUFDATA";
                        newLine.Comment = "";
                        newLine.Time = "";
                        programCode.Insert(i++, newLine);
                    }

                    // FindHex picks a hex operand following "($", with RAM_START and RAM_AMOUNT as
                    // bounds; its value selects the label appended to the comment, and nothing is
                    // added when no case matches.
                    switch ((uint) Text.FindHex(programLine.Instruction, "($", RAM_START, RAM_AMOUNT))
                    {
                        case TIMER_CONTROL:
                            programLine.Comment += "; TIMER_CONTROL";
                            break;
                        case TIME_REGISTER_0:
                            programLine.Comment += "; TIME_REGISTER_0";
                            break;
                        case TIME_REGISTER_1:
                            programLine.Comment += "; TIME_REGISTER_1";
                            break;
                        case TIMER_01_MODE:
                            programLine.Comment += "; TIMER_01_MODE";
                            break;
                        case TIMER_FLIPFLOP_CONTROL:
                            programLine.Comment += "; TIMER_FLIPFLOP_CONTROL";
                            break;
                        case TIME_REGISTER_2:
                            programLine.Comment += "; TIME_REGISTER_2";
                            break;
                        case TIME_REGISTER_3:
                            programLine.Comment += "; TIME_REGISTER_3";
                            break;
                        case TIMER_23_MODE:
                            programLine.Comment += "; TIMER_23_MODE";
                            break;
                        case TIMER_DBLBFR_CONTROL:
                            programLine.Comment += "; TIMER_DBLBFR_CONTROL";
                            break;
                        case SERIAL_BUFFER:
                            programLine.Comment += "; SERIAL_BUFFER";
                            break;
                        case SERIAL_CONTROL:
                            programLine.Comment += "; SERIAL_CONTROL";
                            break;
                        case SERIAL_MODE:
                            programLine.Comment += "; SERIAL_MODE";
                            break;
                        case WATCHDOG:
                            programLine.Comment += "; WATCHDOG";
                            break;
                        case RTC_ALARM_LEVEL:
                            programLine.Comment += "; RTC_ALARM_LEVEL";
                            break;
                        case Z80_IRQ_LEVEL:
                            programLine.Comment += "; Z80_IRQ_LEVEL";
                            break;
                        case TIMER01_IRQ_LEVEL:
                            programLine.Comment += "; TIMER01_IRQ_LEVEL";
                            break;
                        case TIMER23_IRQ_LEVEL:
                            programLine.Comment += "; TIMER23_IRQ_LEVEL";
                            break;
                        case SERIAL_IRQ_LEVEL:
                            programLine.Comment += "; SERIAL_IRQ_LEVEL";
                            break;
                        case DMA01_IRQ_LEVEL:
                            programLine.Comment += "; DMA01_IRQ_LEVEL";
                            break;
                        case DMA23_IRQ_LEVEL:
                            programLine.Comment += "; DMA23_IRQ_LEVEL";
                            break;
                        case DMA0_START_VECTOR:
                            programLine.Comment += "; DMA0_START_VECTOR";
                            break;
                        case DMA1_START_VECTOR:
                            programLine.Comment += "; DMA1_START_VECTOR";
                            break;
                        case DMA2_START_VECTOR:
                            programLine.Comment += "; DMA2_START_VECTOR";
                            break;
                        case DMA3_START_VECTOR:
                            programLine.Comment += "; DMA3_START_VECTOR";
                            break;
                        case RTC_YEARS:
                            programLine.Comment += "; RTC_YEARS";
                            break;
                        case RTC_MONTHS:
                            programLine.Comment += "; RTC_MONTHS";
                            break;
                        case RTC_DAYS:
                            programLine.Comment += "; RTC_DAYS";
                            break;
                        case RTC_HOURS:
                            programLine.Comment += "; RTC_HOURS";
                            break;
                        case RTC_MINUTES:
                            programLine.Comment += "; RTC_MINUTES";
                            break;
                        case RTC_SECONDS:
                            programLine.Comment += "; RTC_SECONDS";
                            break;
                        case RTC_WEAKDAY:
                            programLine.Comment += "; RTC_WEAKDAY";
                            break;
                        case NOISE_CHANNEL:
                            programLine.Comment += "; NOISE_CHANNEL";
                            break;
                        case TONE_CHANNEL:
                            programLine.Comment += "; TONE_CHANNEL";
                            break;
                        case LEFT_DAC:
                            programLine.Comment += "; LEFT_DAC";
                            break;
                        case RIGHT_DAC:
                            programLine.Comment += "; RIGHT_DAC";
                            break;
                        case COMM_STATUS:
                            programLine.Comment += "; COMM_STATUS";
                            break;
                        case Z80_ACTIVATION:
                            programLine.Comment += "; Z80_ACTIVATION";
                            break;
                        case Z80_NMI:
                            programLine.Comment += "; Z80_NMI";
                            break;
                        case SOUND_ACTIVATION:
                            programLine.Comment += "; SOUND_ACTIVATION";
                            break;
                        case TLCS900H_Z80_INTERFACE:
                            programLine.Comment += "; TLCS900H_Z80_INTERFACE";
                            break;
                        case GAMES_ENTRYPOINT:
                            programLine.Comment += "; GAMES_ENTRYPOINT";
                            break;
                        case GAMES_CATALOGUE_ID:
                            programLine.Comment += "; GAMES_CATALOGUE_ID";
                            break;
                        case GAMES_CATALOGUE_SUBID:
                            programLine.Comment += "; GAMES_CATALOGUE_SUBID";
                            break;
                        case GAMES_NAME:
                            programLine.Comment += "; GAMES_NAME";
                            break;
                        case PROGRAM_TYPE:
                            programLine.Comment += "; PROGRAM_TYPE";
                            break;
                        case EEPROM_LO:
                            programLine.Comment += "; EEPROM_LO";
                            break;
                        case EEPROM_HI:
                            programLine.Comment += "; EEPROM_HI";
                            break;
                        case EEPROM_MANID_LO:
                            programLine.Comment += "; EEPROM_MANID_LO";
                            break;
                        case EEPROM_MANID_HI:
                            programLine.Comment += "; EEPROM_MANID_HI";
                            break;
                        case COMM_STATUS_FLAG:
                            programLine.Comment += "; COMM_STATUS_FLAG";
                            break;
                        case BATTERY_LO:
                            programLine.Comment += "; BATTERY_LO";
                            break;
                        case BATTERY_HI:
                            programLine.Comment += "; BATTERY_HI";
                            break;
                        case CONTROLLER_STATUS:
                            programLine.Comment += "; CONTROLLER_STATUS";
                            break;
                        case USER_BOOT:
                            programLine.Comment += "; USER_BOOT";
                            break;
                        case USER_SHUTDOWN:
                            programLine.Comment += "; USER_SHUTDOWN";
                            break;
                        case USER_ANSWER:
                            programLine.Comment += "; USER_ANSWER";
                            break;
                        case LANGUAGE:
                            programLine.Comment += "; LANGUAGE";
                            break;
                        case OS_VERSION:
                            programLine.Comment += "; OS_VERSION";
                            break;
                        case EEPROM_LO_2:
                            programLine.Comment += "; EEPROM_LO_2";
                            break;
                        case EEPROM_HI_2:
                            programLine.Comment += "; EEPROM_HI_2";
                            break;
                        case DISPLAY_MODE:
                            programLine.Comment += "; DISPLAY_MODE";
                            break;
                        case SOFT_IRQ_3:
                            programLine.Comment += "; SOFT_IRQ_3";
                            break;
                        case SOFT_IRQ_4:
                            programLine.Comment += "; SOFT_IRQ_4";
                            break;
                        case SOFT_IRQ_5:
                            programLine.Comment += "; SOFT_IRQ_5";
                            break;
                        case SOFT_IRQ_6:
                            programLine.Comment += "; SOFT_IRQ_6";
                            break;
                        case RTC_ALARM_IRQ:
                            programLine.Comment += "; RTC_ALARM_IRQ";
                            break;
                        case V_BLANK_IRQ:
                            programLine.Comment += "; V_BLANK_IRQ";
                            break;
                        case Z80_IRQ:
                            programLine.Comment += "; Z80_IRQ";
                            break;
                        case TIMER0_IRQ:
                            programLine.Comment += "; TIMER0_IRQ";
                            break;
                        case TIMER1_IRQ:
                            programLine.Comment += "; TIMER1_IRQ";
                            break;
                        case TIMER2_IRQ:
                            programLine.Comment += "; TIMER2_IRQ";
                            break;
                        case TIMER3_IRQ:
                            programLine.Comment += "; TIMER3_IRQ";
                            break;
                        case SERIAL_TX_IRQ:
                            programLine.Comment += "; SERIAL_TX_IRQ";
                            break;
                        case SERIAL_RX_IRQ:
                            programLine.Comment += "; SERIAL_RX_IRQ";
                            break;
                        case MICRO_DMA0_IRQ:
                            programLine.Comment += "; MICRO_DMA0_IRQ";
                            break;
                        case MICRO_DMA1_IRQ:
                            programLine.Comment += "; MICRO_DMA1_IRQ";
                            break;
                        case MICRO_DMA2_IRQ:
                            programLine.Comment += "; MICRO_DMA2_IRQ";
                            break;
                        case MICRO_DMA3_IRQ:
                            programLine.Comment += "; MICRO_DMA3_IRQ";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports the listing as stale exactly when the selected CPU says it is outside its
        /// preassembled code.
        /// </summary>
        public override bool IsProgramCodeDirty(CPU cpu)
        {
            bool isDirty = false;

            if (cpu == this.cpu)
            {
                if (!cpu.Program_InsidePreassembledCode())
                {
                    isDirty = true;
                }
            }
            else
            {
                if (!cpu2.Program_InsidePreassembledCode())
                {
                    isDirty = true;
                }
            }

            return isDirty;
        }

        public override string GetDebugTitle()
        {
            return "KERNEL";
        }

        /// <summary>
        /// Titles line up with GetDataBlock's indexes: 0 to 3 for the main CPU, 0 for the Z80; any
        /// other index gives an empty title.
        /// </summary>
        public override string GetDataBlockTitle(int index, CPU cpu)
        {
            if (cpu == this.cpu)
            {
                switch (index)
                {
                    case 0: return "CPU - TLCS-900H";
                    case 1: return "GPU";
                    case 2: return "Sprites";
                    case 3: return "Timers";
                }
            }
            else
            {
                switch (index)
                {
                    case 0: return "CPU - ZilogZ80";
                }
            }

            return "";
        }

        /// <summary>
        /// Fills one debugger status block. With a snapshot, it is loaded into checkState, built
        /// once without a cartridge, so each block can set live values beside the snapshot's; a
        /// null snapshot drops the comparison instance. Returns false for an unknown index.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot, CPU cpu)
        {
            if (snapshot != null)
            {
                if (this.checkState == null)
                {
                    // Created from the same program element, so the EEPROM, FLASH and Sound
                    // settings, which do not depend on a cartridge, match this instance.
                    this.checkState = new SNK_NeoGeoPocket(this.programElem);
                    // Initialize with null skips all cartridge handling, Fix elements included.
                    this.checkState.Initialize((byte[])null);
                }
                this.checkState.SetSnapshot(snapshot);
            }
            else
            {
                this.checkState = null;
            }

            if (cpu == this.cpu)
            {
                switch (index)
                {
                    case 0:
                        // The CPU block always reports success; the other blocks return their
                        // provider's result.
                        cpu.GetStatus(dataBlock, this.checkState != null ? this.checkState.cpu : null);
                        return true;
                    case 1:
                        return this.gpu.GetStatus(dataBlock, this.checkState != null ? this.checkState.gpu : null);
                    case 2:
                        return this.gpu.GetSpriteStatus(dataBlock, this.checkState != null ? this.checkState.gpu : null);
                    case 3:
                        return this.peripherial.GetStatus(dataBlock, this.checkState != null ? this.checkState.peripherial : null);
                }
            }
            else
            {
                switch (index)
                {
                    case 0:
                        return this.cpu2.GetStatus(dataBlock, this.checkState != null ? this.checkState.cpu2 : null);
                }
            }

            return false;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        /// <summary>
        /// Writes the machine state in a fixed order that SetSnapshot reads back: ID and release
        /// bytes, Z80 control fields, the restored flag only when a restore fix exists, then main
        /// CPU, RAM 0x0000 to 0xBFFF, Z80 CPU and memory, GPU, peripherals, SN76489, display and
        /// sound. Cartridge and BIOS contents are not written. The chain stops at the first part
        /// that fails.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(this.z80active);
            snapshot.Write(this.z80cycles);
            snapshot.Write(this.z80IRQlevel);
            snapshot.Write(this.pendZ80IRQ);

            // Present only when a restore fix exists, so reading the snapshot back depends on the
            // same program configuration.
            if (this.restoreFix != 0xffffff)
            {
                snapshot.Write(this.restored);
            }

            if (this.cpu.GetSnapshot(snapshot))
            {
                if (this.memory.GetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
                {
                    if (this.cpu2.GetSnapshot(snapshot))
                    {
                        if (this.z80memory.GetSnapshot(snapshot))
                        {
                            if (this.gpu.GetSnapshot(snapshot))
                            {
                                if (this.peripherial.GetSnapshot(snapshot))
                                {
                                    if (this.sn76489.GetSnapshot(snapshot))
                                    {
                                        if (this.display.GetSnapshot(snapshot))
                                        {
                                            if (this.sound.GetSnapshot(snapshot))
                                            {
                                                success = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Closed whether or not every part succeeded; the return value tells which.
            snapshot.Close();
            return success;
        }

        /// <summary>
        /// Reads fields in exactly the order GetSnapshot wrote them; a change to either method has
        /// to be mirrored in the other.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // Device ID and release are skipped here; comparing them is CheckSnapshot's job.
            snapshot.ReadByte();
            snapshot.ReadByte();

            this.z80active = snapshot.ReadBoolean();
            this.z80cycles = snapshot.ReadInt();
            this.z80IRQlevel = snapshot.ReadByte();
            this.pendZ80IRQ = snapshot.ReadBoolean();

            // The patched cartridge bytes are rewritten to match the saved flag, because ROM
            // contents are not part of the snapshot. When restored is set, the original bytes go
            // back at 0x200000 + restorePos; otherwise the patch, kept in the patched programROM,
            // is written there.
            if (this.restoreFix != 0xffffff)
            {
                this.restored = snapshot.ReadBoolean();
                for (uint i = 0; i < this.restoreCnt.Length; i++)
                {
                    this.memory.WriteByte(0x200000 + this.restorePos + i, restored ? this.restoreCnt[i] : this.programROM[this.restorePos + i]);
                }
            }

            if (this.cpu.SetSnapshot(snapshot))
            {
                if (this.memory.SetSnapshot(snapshot, RAM_START, RAM_AMOUNT, false))
                {
                    if (this.cpu2.SetSnapshot(snapshot))
                    {
                        if (this.z80memory.SetSnapshot(snapshot))
                        {
                            if (this.gpu.SetSnapshot(snapshot))
                            {
                                if (this.peripherial.SetSnapshot(snapshot))
                                {
                                    if (this.sn76489.SetSnapshot(snapshot))
                                    {
                                        if (this.display.SetSnapshot(snapshot))
                                        {
                                            if (this.sound.SetSnapshot(snapshot))
                                            {
                                                success = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            snapshot.Close();
            return success;
        }

        /// <summary>
        /// Hook for memory reads, given only the address. While the main CPU runs, it forwards
        /// video reads to the GPU, copies the Z80 byte into the sound RAM window, and fills clock,
        /// BIOS and controller bytes at the read location; other low addresses go to the peripheral
        /// object. While the Z80 runs, reads of its hardware addresses are only logged to the
        /// console.
        /// </summary>
        public override void Memory_Reading(UInt32 location)
        {
            // Nothing at or above 0x10000 is handled, in either CPU's space.
            if (location >= 0x10000)
            {
                return;
            }

            if (!this.z80running)
            {
                if (location >= VIDEORAM_START && location < Z80_INTERRUPT)
                {
                    this.gpu.Memory_Reading(location);
                }
                else
                {
                    if (location >= SOUNDRAM_START && location < VIDEORAM_START)
                    {
                        // Sound RAM window: main address 0x7000 + n shows Z80 byte n, so 0x7123
                        // reads Z80 address 0x0123.
                        this.memory.WriteByte(location, this.z80memory.ReadByte(location - SOUNDRAM_START));
                    }
                    else if (location >= SOUNDRAM_START)
                    {
                        // Reached for 0xC000 to 0xFFFF, which have no read handling.
                        return;
                    }
                    else
                    {
                        switch (location)
                        {
                            case 0xB1:
                                // For one specific program title this register reads as 0x04; for
                                // all others it is left untouched.
                                if (this.programTitle == "SNK Gals' Fighters")
                                {
                                    this.memory.WriteByte(location, 0x04);
                                }
                                break;
                            case EEPROM_LO:
                                if (this.flashFix)
                                {
                                    this.memory.WriteByte(location, 1);
                                }
                                break;
                            case RTC_YEARS:
                                // Clock registers hold two BCD digits from the host's local time:
                                // minute 47 becomes (4 << 4) | 7 = 0x47. The year keeps only its
                                // last two digits.
                                this.memory.WriteByte(location, (byte) ((((System.DateTime.Now.Year % 100) / 10) << 4) | (System.DateTime.Now.Year % 10)));
                                break;
                            case RTC_MONTHS:
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Month / 10) << 4) | (System.DateTime.Now.Month % 10)));
                                break;
                            case RTC_DAYS:
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Day / 10) << 4) | (System.DateTime.Now.Day % 10)));
                                break;
                            case RTC_HOURS:
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Hour / 10) << 4) | (System.DateTime.Now.Hour % 10)));
                                break;
                            case RTC_MINUTES:
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Minute / 10) << 4) | (System.DateTime.Now.Minute % 10)));
                                break;
                            case RTC_SECONDS:
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Second / 10) << 4) | (System.DateTime.Now.Second % 10)));
                                break;
                            case RTC_WEAKDAY:
                                // High nibble is the year modulo 4, low nibble the day of the week
                                // as DayOfWeek numbers it, Sunday 0 to Saturday 6.
                                this.memory.WriteByte(location, (byte) (((System.DateTime.Now.Year % 4) << 4) | ((int) System.DateTime.Now.DayOfWeek % 10)));
                                break;
                            case BATTERY_LO:
                                this.memory.WriteByte(location, 0xff);
                                break;
                            case BATTERY_HI:
                                this.memory.WriteByte(location, 0x03);
                                break;
                            case USER_SHUTDOWN:
                                this.memory.WriteByte(location, 0x00);
                                break;
                            case USER_BOOT:
                                this.memory.WriteByte(location, 0x40);
                                break;
                            case USER_ANSWER:
                                this.memory.WriteByte(location, 0x00);
                                break;
                            case CONTROLLER_STATUS:
                                // BitLogic.GetByte packs the flags in the order listed; the Option
                                // button and button3 share one flag, and the last flag is always
                                // false.
                                this.memory.WriteByte(location, BitLogic.GetByte(
                                    controller.player[0].up,
                                    controller.player[0].down,
                                    controller.player[0].left,
                                    controller.player[0].right,
                                    controller.player[0].button1,
                                    controller.player[0].button2,
                                    this.optionBtn.Pressed || controller.player[0].button3,
                                    false
                                ));
                                break;
                            case LANGUAGE:
                                this.memory.WriteByte(location, (byte) (this.domestic ? 0x00 : 0x01));
                                break;
                            case OS_VERSION:
                                this.memory.WriteByte(location, (byte) (this.color ? 0x10 : 0x00));
                                break;
                            default:
                                // Any other address below 0x7000 goes to the peripheral object.
                                this.peripherial.Memory_Reading(location);
                                break;
                        }
                    }
                }
            }
            else
            {
                if (location == Z80_NOISECHANNEL || location == Z80_TONECHANNEL || location == Z80_TLCS900H_INTERFACE || location == Z80_INTERRUPT)
                {
                    // Z80 hardware addresses have no read behaviour; reads of them are just
                    // printed.
                    Console.WriteLine("Reading " + location.ToString("X4"));
                }
            }
        }

        /// <summary>
        /// Hook for memory writes, given only the address; each case reads the written byte back
        /// from memory at that address. Main-CPU writes feed the GPU, the sound RAM window, the Z80
        /// control registers and the mailbox; Z80 writes feed the SN76489, the mailbox and the
        /// interrupt request.
        /// </summary>
        public override void Memory_Writing(UInt32 location)
        {
            if (location >= 0x10000)
            {
                return;
            }

            if (!this.z80running)
            {
                if (location >= VIDEORAM_START && location < Z80_INTERRUPT)
                {
                    this.gpu.Memory_Writing(location);
                }
                else
                {
                    if (location >= SOUNDRAM_START && location < VIDEORAM_START)
                    {
                        // Keeps the Z80 copy in step: a main write to 0x7000 + n stores the byte
                        // at Z80 address n.
                        this.z80memory.WriteByte(location - SOUNDRAM_START, this.memory.ReadByte(location));
                    }
                    else if (location > TLCS900H_Z80_INTERFACE)
                    {
                        // Writes from 0xBD to 0x6FFF and from 0xC000 up are not dispatched at all,
                        // so registers above TLCS900H_Z80_INTERFACE never reach the peripheral
                        // object.
                        return;
                    }
                    else
                    {
                        switch (location)
                        {
                            case Z80_IRQ_LEVEL:
                                // Bits above the low three are dropped: writing 0x0D gives level
                                // 5.
                                this.z80IRQlevel = (byte) (this.memory.ReadByte(location) & 0x07);
                                break;
                            case NOISE_CHANNEL:
                                this.sn76489.Write(true, this.memory.ReadByte(location));
                                break;
                            case TONE_CHANNEL:
                                this.sn76489.Write(false, this.memory.ReadByte(location));
                                break;
                            case Z80_NMI:
                                this.cpu2.ChangeState(0x08);
                                break;
                            case Z80_ACTIVATION:
                            case SOUND_ACTIVATION:
                                switch (this.memory.ReadByte(location))
                                {
                                    case 0x55:
                                        // The Z80 is restarted only on the inactive-to-active
                                        // change, so writing 0x55 to a running Z80 does not call
                                        // ChangeState again.
                                        if (!this.z80active)
                                        {
                                            this.cpu2.ChangeState(0x01);
                                        }
                                        this.z80active = true;
                                        break;
                                    case 0xAA:
                                        this.z80active = false;
                                        this.sn76489.Silence();
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case TLCS900H_Z80_INTERFACE:
                                // Copied to Z80 address 0x8000, where the Z80 reads it from its
                                // own memory.
                                this.z80memory.WriteByte(Z80_TLCS900H_INTERFACE, this.memory.ReadByte(location));
                                break;
                            default:
                                // Registers up to 0xBC not handled above go to the peripheral
                                // object.
                                this.peripherial.Memory_Writing(location);
                                break;
                        }
                    }
                }
            }
            else
            {
                // Z80 writes: sound bytes go to the SN76489, the mailbox byte to main address
                // 0xBC, and any write to 0xC000 latches an interrupt request regardless of its
                // value.
                if (location == Z80_NOISECHANNEL)
                {
                    this.sn76489.Write(true, this.z80memory.ReadByte(location));
                }
                else if (location == Z80_TONECHANNEL)
                {
                    this.sn76489.Write(false, this.z80memory.ReadByte(location));
                }
                else if (location == Z80_TLCS900H_INTERFACE)
                {
                    this.memory.WriteByte(TLCS900H_Z80_INTERFACE, this.z80memory.ReadByte(location));
                }
                else if (location == Z80_INTERRUPT)
                {
                    this.pendZ80IRQ = true;
                }
            }
        }

        public override byte Port_Read(UInt32 index)
        {
            // Only the low 8 bits of the port number count. No port has behaviour: reads return 0
            // and writes are dropped.
            index &= 0xff;

            switch ((byte) index)
            {
                default:
                    break;
            }
            return 0;
        }

        public override void Port_Write(UInt32 index, byte val)
        {
            index &= 0xff;

            switch ((byte) index)
            {
                default:
                    break;
            }
        }

        /// <summary>
        /// Vector slot of software interrupt n, counted from SOFT_IRQ_3: n = 0 gives 0x6FB8 and n =
        /// 3 gives 0x6FC4 (SOFT_IRQ_6). n is not range-checked, so n = 4 already lands on
        /// RTC_ALARM_IRQ.
        /// </summary>
        public UInt32 SoftwareInterrupt(int n)
        {
            return SOFT_IRQ_3 + (UInt32) (n * 4);
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Called with the target of each subroutine call; only main-CPU calls are examined.
        /// Returns 1 when the EEPROM fix takes the call after clearing registerA3, and 0 otherwise;
        /// the sound reset and restore fix act but still return 0.
        /// </summary>
        public override int Check_SubroutineCall(UInt32 address)
        {
            if (!this.z80running)
            {
                // These two addresses lie in the BIOS range and are intercepted only when an
                // EEPROM element was given.
                if ((address == 0xff6254u) || (address == 0xff62feu))
                {
                    if (this.eepromFix)
                    {
                        ((TLCS_900H) this.cpu).registerA3 = 0;
                        return 1;
                    }
                }
                if (this.soundReset == address)
                {
                    this.cpu2.ChangeState(0x01);
                }
                // restorePos has to be set too, so a restore address without a patch position does
                // nothing.
                if ((this.restoreFix == address) && (this.restorePos != 0xffffff))
                {
                    for (uint i = 0; i < this.restoreCnt.Length; i++)
                    {
                        // Writes the saved bytes into the cartridge copy in memory; programROM
                        // keeps the patch, which SetSnapshot uses when restored is false.
                        this.memory.WriteByte(0x200000 + this.restorePos + i, this.restoreCnt[i]);
                    }
                    this.restored = true;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs one frame. Each loop pass calls the main CPU once, lets the Z80 catch up, advances
        /// GPU and peripherals by the same main cycles, then tries to deliver a pending Z80
        /// interrupt. The loop ends once the frame budget is spent, and any overrun carries into
        /// the next frame. A false from any CPU ends the frame at once.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            // Example: a previous frame that ended 7 cycles over leaves remainingCycles = 7, so
            // this frame aims at 102485 − 7 = 102478 cycles.
            int cyclesToSpend = (int) CYCLES_PER_FRAME - this.remainingCycles;
            while (cyclesToSpend > 0)
            {
                if (!this.cpu.Run())
                {
                    return false;
                }

                // Z80 catch-up: with 12 main cycles owed, a 4-cycle Z80 step costs 8 and leaves 4,
                // a second leaves −4, which carries forward. An inactive Z80 is charged a fixed 4
                // cycles per pass, so its time still passes at the same rate without running code.
                this.z80cycles += this.cpu.cyclesSpent;
                while (this.z80cycles > 0)
                {
                    // Set around the Z80 step so the memory hooks read addresses as Z80 addresses;
                    // it is cleared before the GPU and peripherals run.
                    this.z80running = true;
                    if (!this.z80active)
                    {
                        this.cpu2.cyclesSpent = 4;
                    }
                    else
                    {
                        if (!this.cpu2.Run())
                        {
                            return false;
                        }
                    }
                    this.z80running = false;
                    this.z80cycles -= this.cpu2.cyclesSpent * Z80_CLOCK_DIVIDER;
                }

                // GPU and peripherals get the main CPU's cycles, after the Z80 has caught up.
                this.gpu.Run(this.cpu.cyclesSpent);
                this.peripherial.Run(this.cpu.cyclesSpent);
                cyclesToSpend -= (int) this.cpu.cyclesSpent;

                // Z80 raise IRQ
                if (this.pendZ80IRQ && this.cpu.IsStateAvailable(TLCS900H_STATE_WORK, this.z80IRQlevel))
                {
                    // Delivered only when the main CPU reports the level available; until then
                    // pendZ80IRQ stays set and the check repeats after every main step, across
                    // frames if needed.
                    this.cpu.ChangeState(TLCS900H_STATE_WORK, this.z80IRQlevel, Z80_IRQ);
                    this.pendZ80IRQ = false;
                }
            }

            // cyclesToSpend is zero or negative here, and its negation is the overrun.
            this.remainingCycles = -cyclesToSpend;

            return true;
        }

        /// <summary>
        /// Same frame loop as Run, plus a debugger break check after each main step; a change to
        /// one loop should be mirrored in the other.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
            {
                return false;
            }

            int cyclesToSpend = (int) CYCLES_PER_FRAME - this.remainingCycles;
            while (cyclesToSpend > 0)
            {
                if (!this.cpu.Run())
                {
                    return false;
                }
                this.z80cycles += this.cpu.cyclesSpent;
                while (this.z80cycles > 0)
                {
                    this.z80running = true;
                    if (!this.z80active)
                    {
                        this.cpu2.cyclesSpent = 4;
                    }
                    else
                    {
                        if (!this.cpu2.Run())
                        {
                            return false;
                        }
                    }
                    this.z80running = false;
                    this.z80cycles -= this.cpu2.cyclesSpent * Z80_CLOCK_DIVIDER;
                }

                this.gpu.Run(this.cpu.cyclesSpent);
                this.peripherial.Run(this.cpu.cyclesSpent);
                cyclesToSpend -= (int) this.cpu.cyclesSpent;

                // Z80 raise IRQ
                if (this.pendZ80IRQ && this.cpu.IsStateAvailable(TLCS900H_STATE_WORK, this.z80IRQlevel))
                {
                    this.cpu.ChangeState(TLCS900H_STATE_WORK, this.z80IRQlevel, Z80_IRQ);
                    this.pendZ80IRQ = false;
                }

                // Check timers
                if ((this.cpu.state == TIMER_CONTROL) && (this.cpu.pendingState != 0x10))
                {
                    // The debugger is asked about a break only when the CPU's state equals the
                    // value TIMER_CONTROL holds with a different pending state, or is about to
                    // change to that value.
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else if ((this.cpu.state != TIMER_CONTROL) && (this.cpu.pendingState == TIMER_CONTROL))
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
            }

            // Stopping early keeps the unspent cycles: with 1000 left, remainingCycles becomes
            // −1000 and the next frame aims at 102485 + 1000 = 103485 cycles.
            this.remainingCycles = -cyclesToSpend;

            return true;
        }

        /// <summary>
        /// Nothing beyond the base class is released here.
        /// </summary>
        public override bool Terminate()
        {
            if (!base.Terminate())
            {
                return false;
            }

            return true;
        }
    }
}
