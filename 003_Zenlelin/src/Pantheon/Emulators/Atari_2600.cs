/*
 * Emulates a console built around a MOS6507 CPU, a TIA_1A and a PIA_6532 that share an 8K Memory
 * object. Cartridge images are loaded into the 0xF000-0xFFFF window directly (2K and 4K images) or
 * split into bank arrays chosen by the XML Memory_Banking value. Initialize must run first: it
 * builds the memory and its mirrors, applies ROM patches, picks the banking mode, then creates the
 * CPU, chips and controller that the other members dereference. Run spends one frame's CPU cycle
 * budget instruction by instruction, feeding the TIA three cycles and the PIA one per CPU cycle.
 * Memory_Reading and Memory_Writing first give Check_BankSwitch the address, so it can copy
 * another bank array into the window and update activeBank, then forward the address to the TIA
 * and PIA. The banking mode fixed in Initialize also decides the snapshot layout, the disassembly
 * range and the debug title.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Device implementation whose state is shared across members: banking is set once in
    /// Initialize, while activeBank, the programDataBank arrays, memory2 and the supercharger
    /// fields change as Check_BankSwitch and the memory hooks react to addresses.
    /// </summary>
    public class Atari_2600 : Device
    {
        /// <summary>
        /// DEVICE_ID and RELEASE open every snapshot written by GetSnapshot; CheckSnapshot accepts
        /// only this exact pair, so a change to the snapshot layout below needs a new RELEASE
        /// value.
        /// </summary>
        private const byte DEVICE_ID = 0x01;
        private const byte RELEASE = 0x05;

        /// <summary>
        /// At 1194720 Hz one 60 Hz frame is 1194720 / 60 = 19912 cycles, which is
        /// CPU_CYCLES_PER_FRAME, and 19912 cycles / 1194.72 cycles per ms = 16.667 ms, the
        /// FRAME_TIME_MS set in the constructor; GetCurrentTimeMS divides by this clock as well.
        /// </summary>
        private const int CPU_CLOCK = 1194720;
        private const uint CPU_ADDRESS_SPACE = 65535;
        private const int CPU_CYCLES_PER_FRAME = 19912;     // n = (1194.72 * 1000)/(60 * ((228 * 262) / 3.58)) --> (TIA frequency / 60Hz) / 3 cycles
        private const double PIA_CLOCK_MHZ = 1.19;//RIOT=PIA
        private const double TIA_CLOCK_MHZ = 3.58;//NTSC

        /// <summary>
        /// tia.Run receives cpu.cyclesSpent multiplied by this, matching 3.58 / 1.19 ≈ 3; a 4-cycle
        /// instruction advances the TIA by 12 cycles and the PIA by 4.
        /// </summary>
        private const int TIA_CYCLES_PER_CPU_CYCLE = 3;

        private const uint MEMORY_START = 0;
        /// <summary>
        /// Size of the main Memory; bank-switch checks mask addresses with 0x1FFF, so 0xFFF8 and
        /// 0x1FF8 match the same hotspot case.
        /// </summary>
        private const uint MEMORY_AMOUNT = 0x2000;//8192

        private const uint MEMORY_TIA_START = 0x0000;//TIA$
        private const uint MEMORY_TIA_AMOUNT = 0x40;//64
        /// <summary>
        /// Base addresses registered with SetMirror as copies of the 64-byte TIA range at 0x0000;
        /// the first entry, 0x40, is the mirror both memory hooks rebase before calling the TIA.
        /// </summary>
        private readonly uint[] MEMORY_TIA_MIRRORS = new uint[] { 0x40, 0x100, 0x140, 0x200, 0x240, 0x300, 0x340, 0x400, 0x440, 0x500, 0x540, 0x600, 0x640, 0x700, 0x740, 0x800, 0x840, 0x900, 0x940, 0xA00, 0xA40, 0xB00, 0xB40, 0xC00, 0xC40, 0xD00, 0xD40, 0xE00, 0xE40, 0xF00, 0xF40 };

        private const uint MEMORY_PIA_RAM_START = 0x0080;//RIOT=RAM
        private const uint MEMORY_PIA_RAM_AMOUNT = 0x80;//128
        /// <summary>
        /// Copies of the 128-byte RAM block at 0x80, registered in Initialize after the TIA
        /// mirrors.
        /// </summary>
        private readonly uint[] MEMORY_PIA_RAM_MIRRORS = new uint[] { 0x180, 0x480, 0x580, 0x880, 0x980, 0xB80, 0xC80 };

        private const uint MEMORY_PIA_IO_START = 0x0280;//RIOT=I/O+TIMER
        private const uint MEMORY_PIA_IO_AMOUNT = 0x20;//32
        /// <summary>
        /// Copies of the 32-byte I/O and timer block at 0x280, registered last.
        /// </summary>
        private readonly uint[] MEMORY_PIA_IO_MIRRORS = new uint[] { 0x2a0, 0x2c0, 0x2e0, 0x380, 0x3a0, 0x3c0, 0x3e0, 0x680, 0x6a0, 0x6c0, 0x6e0, 0x780, 0x7a0, 0x7c0, 0x7e0, 0xA80, 0xAA0, 0xAC0, 0xAE0, 0xB80, 0xBA0, 0xBC0, 0xBE0, 0xD80, 0xDA0, 0xDC0, 0xDE0, 0xE80, 0xEA0, 0xEC0, 0xEE0 };

        private const uint MEMORY_ROM_START = 0xF000;//CARTRIDGE=ROM
        private const uint MEMORY_ROM_END = 0xFFFF;

        private const uint MEMORY_RAMIO_AMOUNT = 0x1000;//CARTRIDGE
        /// <summary>
        /// Bank sizes: 1K for 8x1, 2K for 4x2, 8x2 and 3x2, 4K for Nx4, 2x4 and 2x4UA; multiples of
        /// CARTRIDGE_2K also serve as the image-length thresholds that decide how many Nx4 banks
        /// exist.
        /// </summary>
        private const uint CARTRIDGE_1K = 0x400; //1024
        private const uint CARTRIDGE_2K = 0x800; //2048
        private const uint CARTRIDGE_4K = 0x1000;//4096

        /// <summary>
        /// Defaults copied into a paddle controller whose range or speed the Controller XML leaves
        /// at 0.
        /// </summary>
        public const int PADDLE_RANGE = 180;
        public const int PADDLE_SPEED = 4;

        /// <summary>
        /// Created in Initialize; Run, Update, the memory hooks and the status members dereference
        /// them, so none of those can be used before Initialize succeeds.
        /// </summary>
        public TIA_1A tia;
        public PIA_6532 pia;

        /// <summary>
        /// Second Memory, allocated only for 8x2 with a "ram" attribute: offsets 0x000-0x3FF back
        /// the 1K RAM window of bank index 7, and 0x400-0x7FF hold four 256-byte pages chosen by
        /// bits 4-5 of activeBank. Snapshots include it only when it is non-null.
        /// </summary>
        private Memory memory2;

        //CARTRIDGE

        private const uint BANKING_Nx4K = 1;//threw the object a curveball and make its origin set in Memory_Banking attribute. Will be 4, 8(Pitfall II) banks.
        private const uint BANKING_2x4K = 2;// UA CBS 7 in 1 games, (UA Origin or CBS)?
        private const uint BANKING_4x2K = 3;//Tooth Protector
        private const uint BANKING_8x1K = 4;//Activision 8k Megabyte Cartridge (Ghostbusters, Toy Bonkers, Double Dragon).
        private const uint BANKING_3x2K = 5;//Tigervision "3-E" cartridges -Radar Lock.
        private const uint BANKING_2x4K_UA = 6;//Grand Prix. Bank 1 to 2: access 0x240, Bank 2 to 1: access 0x220.
        private const uint BANKING_8x2K = 7;//M-Network (Bank 1, 2, 3 & 4 - 3872 & 4080 write / Bank 5-8 3892-3900). Donkey Kong 3872-3879, Burger Time 3880-3887

        /// <summary>
        /// 0 when the image is 2K or 4K or when Memory_Banking holds an unrecognised value;
        /// otherwise one of the BANKING_ constants, which select the branches of Check_BankSwitch,
        /// the memory hooks, GetDebugTitle, GetProgramCode and the extra snapshot fields.
        /// </summary>
        private uint banking;//no banking by default is (2kb or 4kb)

        /// <summary>
        /// Byte count of cartridge RAM, from the Memory_Banking "ram" attribute for Nx4 or fixed at
        /// 2048 for 8x2; Nx4 treats the first ramOnCartridge bytes of the window as the write side
        /// and the next ramOnCartridge bytes as the read side, so its bank switches skip
        /// ramOnCartridge * 2 bytes to keep both.
        /// </summary>
        private int ramOnCartridge;
        /// <summary>
        /// Bank images copied out of the ROM; only the ones a mode needs are allocated, and Nx4
        /// infers its bank count from which of programDataBank3, 4 and 8 are non-null.
        /// </summary>
        private byte[] programDataBank1;
        private byte[] programDataBank2;
        private byte[] programDataBank3;
        private byte[] programDataBank4;
        private byte[] programDataBank5;
        private byte[] programDataBank6;
        private byte[] programDataBank7;
        private byte[] programDataBank8;

        /// <summary>
        /// Set from the 3x2 "noBankSwitching" attribute; banks 1 and 2 are then mapped once and the
        /// 3x2 branch of Check_BankSwitch does nothing.
        /// </summary>
        private bool noBankSwitching;
        /// <summary>
        /// From the "programCounterFix" attribute: Run and Debug then also call Check_BankSwitch
        /// whenever the program counter reaches 0x1FF8, not only when memory at 0x1FF8 is accessed.
        /// </summary>
        private bool programCounterFix;
        /// <summary>
        /// Opcode from the "instructionFix" attribute, 0 meaning off; when set, a 3x2 cartridge
        /// access made while the byte at the program counter equals it is not recorded as a pending
        /// write value.
        /// </summary>
        private byte instructionFix;

        /// <summary>
        /// Second instance, built on first use, that restores a snapshot so GetDataBlock can hand
        /// its CPU, TIA, PIA and memory to the status methods for comparison; cleared when a call
        /// passes no snapshot.
        /// </summary>
        private Atari_2600 checkState;

        /// <summary>
        /// 3x2 write state: writeEnabled comes from bit 1 of the last control value, prevLocation
        /// holds the last cartridge address touched (its low byte is the value a later access
        /// writes), and prevCycle holds the CPU cycle count at that touch, so a write happens only
        /// 4 to 6 cycles later.
        /// </summary>
        private bool supercharger_writeEnabled;
        private uint supercharger_prevLocation;
        private long supercharger_prevCycle;

        //control options

        public Option reset;
        public Option select;
        public Option color;
        public Option advancedDifficultyP0;
        public Option advancedDifficultyP1;

        /// <summary>
        /// Meaning depends on banking: the 1-based bank for Nx4, 2x4 and 4x2; two decimal digits
        /// (lower slot, upper slot) for 3x2, e.g. 13; packed nibbles for 8x1 (bits 12-15 for slot
        /// 0xF000, 8-11 for slot 0xFC00, 4-7 for slot 0xF800); and for 8x2 the lower-slot index in
        /// bits 0-2 with the RAM page in bits 4-5.
        /// </summary>
        private int activeBank = 1; //helps to know what bank active (active.bank%10 if 8k mode).

        /// <summary>
        /// Only creates the five options and reads switch defaults from the program XML; memory,
        /// CPU and chips are built later by Initialize.
        /// </summary>
        public Atari_2600(XmlElement programElem) : base(programElem)
        {
            // 1000 ms / 60 frames, matching the 19912-cycle budget of one Run call.
            this.FRAME_TIME_MS = 16.666666666666668;

            reset = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button");
            select = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Select", "Select button");
            color = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, "Color", "Colors switch");
            advancedDifficultyP0 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, "Player 1", "Player 1 - Difficulty switch");
            advancedDifficultyP1 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, "Player 2", "Player 2 - Difficulty switch");

            // A "Color", "Player_1" or "Player_2" child turns the matching switch on, whatever its
            // starting status.
            if (DOM.HasChild(programElem, "Color"))
                this.color.Enabled = true;
            if (DOM.HasChild(programElem, "Player_1"))
                this.advancedDifficultyP0.Enabled = true;
            if (DOM.HasChild(programElem, "Player_2"))
                this.advancedDifficultyP1.Enabled = true;
        }

        /// <summary>
        /// Returns false without building anything if the base class rejects the image. A null
        /// image skips all ROM loading and leaves banking at 0, which GetDataBlock relies on when
        /// it builds its snapshot twin. The steps run in a fixed order: mirrors, XML patches, ROM
        /// placement and bank setup, then the CPU (possibly with an explicit start address), the
        /// chips and the controller.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
                return false;

            // Stays 0 unless the 3x2 mode reads a start address from the image; 0 selects the
            // MOS6507 constructor without an address.
            ushort initialPC = 0;

            this.memory = new Memory(this, MEMORY_AMOUNT, true);

            //Part 1 : mirrors

            this.memory.SetMirror(0x0000, MEMORY_TIA_AMOUNT, this.MEMORY_TIA_MIRRORS);//dont change order.
            // The literals 0x0080 and 0x80 equal MEMORY_PIA_RAM_START and MEMORY_PIA_RAM_AMOUNT.
            this.memory.SetMirror(0x0080, 0x80, this.MEMORY_PIA_RAM_MIRRORS);
            this.memory.SetMirror(MEMORY_PIA_IO_START, MEMORY_PIA_IO_AMOUNT, this.MEMORY_PIA_IO_MIRRORS);

            //ROM
            if (programROM != null)
            {
                //Part 2 : try edits if code wont work.
                if (DOM.HasChild(this.programElem, "Change"))//copy and paste this if needed to patch other glitches.
                {
                    // The "Change" child holds one "address,value" pair per line, both hex and
                    // parsed by Text.HexToDec with "$" as the prefix; each pair overwrites one
                    // image byte before the image is split into banks, e.g. "$10,$20" sets image
                    // byte 0x10 to 0x20. An address past the end of the image throws.
                    string[] changes = Text.SplitString(DOM.GetChildValue(this.programElem, "Change").Trim(), "\n");
                    foreach (string change in changes)
                    {
                        string[] parts = Text.SplitString(change.Trim(), ",");
                        programROM[Text.HexToDec(parts[0], "$")] = (byte)Text.HexToDec(parts[1], "$");
                    }
                }

                //Part 3 : load game  with mirroing or banking.
                uint programLength = (uint)programROM.Length;

                switch (programLength)//NORMAL MODE (2k/4k)
                {
                    // A 2K image is written at 0xF000 and again at 0xF800, so both halves of the
                    // 4K window read the same bytes; image offset 0x7FC appears at 0xF7FC and at
                    // 0xFFFC. The whole 4K is then set read-only.
                    case 2048:
                        this.memory.WriteArray(MEMORY_ROM_START, programROM);//Memory 0xF000-0xF7FF (2k)
                        this.memory.WriteArray(0xF800, programROM);//Memory 0xF800-0xFFFF (2k)[mirror 1]
                        this.memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_4K);//ROM locked
                        break;
                    case 4096:
                        this.memory.WriteArray(MEMORY_ROM_START, programROM);//Memory 0xF000-0xFFFF (4k)
                        this.memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_4K);//ROM locked
                        break;
                    // Any other length is banked according to Memory_Banking; if the value matches
                    // no case, banking stays 0 and nothing is written into the window.
                    default://BANKING
                        switch (DOM.GetChildValue(this.programElem, "Memory_Banking"))
                        {
                            case "Nx4":
                                banking = BANKING_Nx4K;
                                // Nx4: banks 1 and 2 are always allocated, and each later bank
                                // only when the image reaches the next threshold; a 16384-byte
                                // image (CARTRIDGE_2K * 8) fills banks 1-4, and a 32768-byte one
                                // fills all eight.
                                programDataBank1 = new byte[CARTRIDGE_4K];//4k (running bank)
                                programDataBank2 = new byte[CARTRIDGE_4K];//everything else is a init blank.
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_4K);//copy array from array
                                if (programROM.Length >= CARTRIDGE_2K * 4)
                                    Array.Copy(programROM, CARTRIDGE_4K, programDataBank2, 0, CARTRIDGE_4K);
                                if (programROM.Length >= CARTRIDGE_2K * 6)
                                {
                                    programDataBank3 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 4, programDataBank3, 0, CARTRIDGE_4K);
                                }
                                if (programROM.Length >= CARTRIDGE_2K * 8)
                                {
                                    programDataBank4 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 6, programDataBank4, 0, CARTRIDGE_4K);
                                }
                                if (programROM.Length >= CARTRIDGE_2K * 10)
                                {
                                    programDataBank5 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 8, programDataBank5, 0, CARTRIDGE_4K);
                                }
                                if (programROM.Length >= CARTRIDGE_2K * 12)
                                {
                                    programDataBank6 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 10, programDataBank6, 0, CARTRIDGE_4K);
                                }
                                if (programROM.Length >= CARTRIDGE_2K * 14)
                                {
                                    programDataBank7 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 12, programDataBank7, 0, CARTRIDGE_4K);
                                }
                                if (programROM.Length >= CARTRIDGE_2K * 16)
                                {
                                    programDataBank8 = new byte[CARTRIDGE_4K];
                                    Array.Copy(programROM, CARTRIDGE_2K * 14, programDataBank8, 0, CARTRIDGE_4K);
                                }

                                // The optional "ram" attribute sets ramOnCartridge; "active" picks
                                // which bank first occupies the window and sets activeBank to
                                // match, and without it bank 1 is used.
                                XmlElement nxAAttri = DOM.GetChild(programElem, "Memory_Banking");//attribtues for Nx4k
                                if (DOM.HasAttribute(nxAAttri, "ram"))
                                    ramOnCartridge = DOM.GetAttributeInt(nxAAttri, "ram");

                                if (DOM.HasAttribute(nxAAttri, "active"))
                                {
                                    int ab = DOM.GetAttributeInt(nxAAttri, "active");
                                    switch (ab)
                                    {
                                        case 1:
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                            break;
                                        case 2:
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                                            this.activeBank = 2;
                                            break;
                                        case 3: 
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank3);
                                            this.activeBank = 3;
                                            break;
                                        case 4: 
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank4);
                                            this.activeBank = 4;
                                            break;
                                        case 5: 
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank5);
                                            this.activeBank = 5;
                                            break;
                                        case 6: 
                                            this.memory.WriteArray(MEMORY_ROM_START, programDataBank6);
                                            this.activeBank = 6;
                                            break;
                                        default://should not get here.
                                            break;
                                    }
                                }
                                else this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);//if no active bank is programmed, default is 1st bank.

                                // Protects the window from 0xF000 + ramOnCartridge up to 16 bytes
                                // before its end; with ram=128 that is 3952 bytes, 0xF080-0xFFEF,
                                // which leaves the write side 0xF000-0xF07F and the last 16 bytes,
                                // where the hotspots lie, writable.
                                this.memory.SetReadOnly((uint)(0xF000 + ramOnCartridge), (uint)(CARTRIDGE_4K - ramOnCartridge - 16));

                                break;
                            case "2x4":
                                // 2x4: bank 1 is mapped first; no memory hook handles this mode,
                                // and Run switches banks instead by checking the unmasked program
                                // counter after each instruction.
                                banking = BANKING_2x4K;
                                programDataBank1 = new byte[CARTRIDGE_4K];//4k (running bank)
                                programDataBank2 = new byte[CARTRIDGE_4K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_4K);//copy array from array
                                Array.Copy(programROM, CARTRIDGE_4K, programDataBank2, 0, CARTRIDGE_4K);
                                this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                break;
                            case "2x4UA":
                                banking = BANKING_2x4K_UA;
                                programDataBank1 = new byte[CARTRIDGE_4K];//4k (running bank)
                                programDataBank2 = new byte[CARTRIDGE_4K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_4K);//copy array from array
                                Array.Copy(programROM, CARTRIDGE_4K, programDataBank2, 0, CARTRIDGE_4K);
                                this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                // Drops the TIA mirror copies at 0x0200 and 0x0240; 0x0240 is the
                                // address that switches this mode to bank 2.
                                this.memory.RemoveMirror(0x0200);//512
                                this.memory.RemoveMirror(0x0240);//576
                                break;
                            case "4x2":
                                // 4x2: the lower 2K slot starts with bank 1, and the upper slot at
                                // 0xF800 keeps bank 4, since this mode's bank switch rewrites only
                                // 0xF000. No read-only range is set in this mode.
                                banking = BANKING_4x2K;
                                programDataBank1 = new byte[CARTRIDGE_2K];
                                programDataBank2 = new byte[CARTRIDGE_2K];
                                programDataBank3 = new byte[CARTRIDGE_2K];
                                programDataBank4 = new byte[CARTRIDGE_2K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K, programDataBank2, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 2, programDataBank3, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 3, programDataBank4, 0, CARTRIDGE_2K);
                                this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                this.memory.WriteArray(0xF800, programDataBank4);
                                break;
                            case "8x1":
                                // 8x1: eight 1K banks; bank 1 fills the slots at 0xF000, 0xF400
                                // and 0xF800, and bank 8 the slot at 0xFC00, until hotspots
                                // replace them.
                                banking = BANKING_8x1K;
                                programDataBank1 = new byte[CARTRIDGE_1K];
                                programDataBank2 = new byte[CARTRIDGE_1K];
                                programDataBank3 = new byte[CARTRIDGE_1K];
                                programDataBank4 = new byte[CARTRIDGE_1K];
                                programDataBank5 = new byte[CARTRIDGE_1K];
                                programDataBank6 = new byte[CARTRIDGE_1K];
                                programDataBank7 = new byte[CARTRIDGE_1K];
                                programDataBank8 = new byte[CARTRIDGE_1K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K, programDataBank2, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 2, programDataBank3, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 3, programDataBank4, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 4, programDataBank5, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 5, programDataBank6, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 6, programDataBank7, 0, CARTRIDGE_1K);
                                Array.Copy(programROM, CARTRIDGE_1K * 7, programDataBank8, 0, CARTRIDGE_1K);
                                this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);//0xF000
                                this.memory.WriteArray(0xF400, programDataBank1);//0xF400
                                this.memory.WriteArray(0xF800, programDataBank1);//0xF800 boot sector
                                this.memory.WriteArray(0xFC00, programDataBank8);//0xFC00

                                // ramOnCartridge is not set in this mode, so this protects
                                // 0xF000-0xFFDF (4096 - 32 bytes) and leaves the top 32 bytes
                                // writable.
                                this.memory.SetReadOnly((uint)(0xF000 + ramOnCartridge), (uint)(CARTRIDGE_4K - ramOnCartridge - 32));
                                break;
                            case "8x2":
                                // 8x2: eight 2K banks, with bank 1 at 0xF000 and bank 8 fixed at
                                // 0xF800.
                                banking = BANKING_8x2K;
                                programDataBank1 = new byte[CARTRIDGE_2K];
                                programDataBank2 = new byte[CARTRIDGE_2K];
                                programDataBank3 = new byte[CARTRIDGE_2K];
                                programDataBank4 = new byte[CARTRIDGE_2K];
                                programDataBank5 = new byte[CARTRIDGE_2K];
                                programDataBank6 = new byte[CARTRIDGE_2K];
                                programDataBank7 = new byte[CARTRIDGE_2K];
                                programDataBank8 = new byte[CARTRIDGE_2K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K, programDataBank2, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 2, programDataBank3, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 3, programDataBank4, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 4, programDataBank5, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 5, programDataBank6, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 6, programDataBank7, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 7, programDataBank8, 0, CARTRIDGE_2K);
                                this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);//0xF000
                                this.memory.WriteArray(0xF800, programDataBank8);//0xF800 boot sector

                                // 2048 * 2 - 32 = 4064 bytes, so the top 32 bytes stay writable.
                                this.memory.SetReadOnly(MEMORY_ROM_START, (uint)(CARTRIDGE_2K * 2 - 32));//0xF000 to 0xFFDF.

                                XmlElement M_NetAttri = DOM.GetChild(programElem, "Memory_Banking");//attribtues for M-Network
                                // With a "ram" attribute, the first 256 bytes of the upper slot,
                                // 0xF800-0xF8FF, become writable as the write side of the paged
                                // RAM, and memory2 is created to hold the RAM contents.
                                if (DOM.HasAttribute(M_NetAttri, "ram"))//only M-Network ram.
                                {
                                    ramOnCartridge = (int)CARTRIDGE_2K;
                                    this.memory.SetReadWrite(0xF800, 0x100);//set of memory 256 bytes Read+Write (mirror of 0x1000)
                                    this.memory2 = new Memory(this, CARTRIDGE_2K, true);
                                }
                                break;
                            case "3x2"://SubChapter Z 1.5 [misses a frame in  between battle-start/battle-end msg's]
                            case "3x2_FIX":
                                // 3x2: four 2K banks; after them the image holds a start address
                                // at offsets 8192-8193 (low byte first, so 0x34 and 0x12 give
                                // 0x1234) and a control byte at 8194, which the first 0x1FF8
                                // access reads, so the image must be longer than 8194 bytes.
                                banking = BANKING_3x2K;
                                programDataBank1 = new byte[CARTRIDGE_2K];
                                programDataBank2 = new byte[CARTRIDGE_2K];
                                programDataBank3 = new byte[CARTRIDGE_2K];
                                programDataBank4 = new byte[CARTRIDGE_2K];
                                Array.Copy(programROM, 0, programDataBank1, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K, programDataBank2, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 2, programDataBank3, 0, CARTRIDGE_2K);
                                Array.Copy(programROM, CARTRIDGE_2K * 3, programDataBank4, 0, CARTRIDGE_2K);
                                initialPC = (ushort)(programROM[8192] + programROM[8193] * 256);

                                XmlElement Tiger3Ex = DOM.GetChild(programElem, "Memory_Banking");//attribtues for Tiger 3-E Ram
                                this.programCounterFix = DOM.HasAttribute(Tiger3Ex, "programCounterFix");
                                this.instructionFix = (byte)(DOM.HasAttribute(Tiger3Ex, "instructionFix") ? DOM.GetAttributeInt(Tiger3Ex, "instructionFix") : 0x00);
                                // Without noBankSwitching, the first layout is built by running
                                // the 0x1FF8 hotspot, which also seeds the control value from
                                // image byte 8194.
                                if (DOM.HasAttribute(Tiger3Ex, "noBankSwitching"))//Radarlock, tank fast.
                                {
                                    this.noBankSwitching = true;
                                    this.memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                    this.memory.WriteArray(0xF800, programDataBank2);//only 1 and 2 should be active for radar lock
                                }
                                else Check_BankSwitch(0x1FF8);//bank 0
                                break;
                            default:
                                break;
                        }
                        break;
                }
            }

            if (initialPC != 0)
                this.cpu = new MOS6507(this, initialPC);
            else
                this.cpu = new MOS6507(this);

            // The TIA and PIA are created after the CPU, and Run advances all three in step.
            this.tia = new TIA_1A(this);
            this.pia = new PIA_6532(this);

            //Part 4 : controls
            this.controller = new Controller(DOM.GetChild(programElem, "Controller"));
            // Paddle controllers get PADDLE_RANGE and PADDLE_SPEED when the XML leaves range or
            // speed at 0.
            if (this.controller.type == Controller.Type.PADDLE)//used by kaboom and few others.
            {
                if (this.controller.range == 0)//uses default paddle range values if uninitialized
                    this.controller.range = Atari_2600.PADDLE_RANGE;
                if (this.controller.speed == 0)//uses default paddle speed if uninitialized
                    this.controller.speed = Atari_2600.PADDLE_SPEED;
            }

            // A Keyboard is built only for keyboard controllers whose Controller element has a
            // "setup" attribute; KeyPressed and KeyReleased use it.
            if (this.controller.type == Controller.Type.KEYBOARD && DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "setup"))
                this.keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), Keyboard.ListFromString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Controller"), "setup")));

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
                return 0;

            // Emulated time from cycles: 1194720 cycles / 1194.72 = 1000 ms; the result is 0
            // before the CPU exists.
            return cpu.totalCyclesSpent / (CPU_CLOCK / 1000.0);//amount of cpu cycles divided by 1194.72
        }

        public override string GetRuntimeStatus()
        {
            // Reports the raw cycle count, or an empty string before Initialize.
            if (cpu == null)
                return "";

            return (cpu.totalCyclesSpent).ToString();
        }

        //helps with ux control switching and reset/select switch buttons
        public override List<Option> GetOptions()
        {
            // This order is the contract for index-based calls: 1 reset, 2 select, 3 color, 4
            // player 1 difficulty, 5 player 2 difficulty.
            List<Option> options = new List<Option>();
            options.Add(reset);
            options.Add(select);
            options.Add(color);
            options.Add(advancedDifficultyP0);
            options.Add(advancedDifficultyP1);

            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf is 0-based and the switch is 1-based, hence the + 1; an option not in the
            // list gives -1 + 1 = 0 and falls to the default case.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            // Buttons (1, 2) stay held until OptionReleased; switches (3-5) flip state on each
            // press and ignore release.
            switch (index)
            {
                case 1: reset.Pressed = true; break;
                case 2: select.Pressed = true; break;
                case 3: this.color.Enabled = !this.color.Enabled; break;//inversion because this is a switch
                case 4: this.advancedDifficultyP0.Enabled = !this.advancedDifficultyP0.Enabled; break;//inversion because this is a switch
                case 5: this.advancedDifficultyP1.Enabled = !this.advancedDifficultyP1.Enabled; break;//inversion because this is a switch
                default:
                    break;
            }
        }

        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionReleased(int index)
        {
            // Only the two buttons react to release; indices 3-5 and unknown values are ignored.
            switch (index)
            {
                case 1: reset.Pressed = false; break;
                case 2: select.Pressed = false; break;
            }
        }

        public override void KeyPressed(int index)
        {
            // Status codes 1 (press) and 3 (release) are written at the given index; keyboard is
            // only assigned for keyboard controllers with a setup attribute.
            this.keyboard.keyStatus[index] = 1;//press
        }

        public override void KeyReleased(int index)
        {
            this.keyboard.keyStatus[index] = 3;//release
        }

        //CODE & MEMORY

        private void GetMemoryDump(List<ProgramLine> programCode)
        {
            // Adds a "-- RAM --" header line, then dumps 0x80-0xFF as eight rows of sixteen bytes.
            ProgramLine memoryLine = new ProgramLine();
            memoryLine.Location = "";
            memoryLine.Instruction = "-- RAM --";
            memoryLine.Comment = "";
            memoryLine.Time = "";
            programCode.Add(memoryLine);

            for (uint loc = 0x80; loc < 0x100; loc++)
            {
                // Opens a new row every sixteen bytes, labelled with its first address, e.g.
                // "$80", "$90" and so on to "$F0"; since the loop starts at 0x80, a multiple of
                // 16, the first byte always opens a row and the header line never receives bytes.
                if (loc % 16 == 0)
                {
                    memoryLine = new ProgramLine();
                    memoryLine.Location = "$" + loc.ToString("X2");
                    memoryLine.Instruction = "                ";
                    memoryLine.Comment = "";
                    memoryLine.Time = "";
                    programCode.Add(memoryLine);
                }

                // Bytes accumulate in the row's Comment as two hex digits and a space each.
                memoryLine.Comment += memory.ReadByte(loc).ToString("X2") + " ";

            }


        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // The RAM dump comes first, then a cartridge disassembly starting at the program
            // counter's 4K page plus ramOnCartridge * 2 (except for 8x2), so Nx4 cartridge RAM is
            // not disassembled: PC 0x1234 with ramOnCartridge 128 starts at 0x1100 and covers 4095
            // - 256 bytes. The TIA and PIA listings follow.
            GetMemoryDump(programCode);

            //                                                                                                CARTRIDGE(4K)  Modes
            cpu.Disassemble(programCode, (uint)(((int)(cpu.ProgramCounter() / 4096) * 4096) + (banking == BANKING_8x2K ? 0 : ramOnCartridge * 2))
                                , (uint)(4095 - (banking == BANKING_8x2K ? 0 : ramOnCartridge * 2)), "---- CARTRIDGE ---");

            tia.Disassemble(programCode);
            pia.Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// uint.MaxValue marks that no call has happened yet, so the first IsProgramCodeDirty call
        /// never reports dirty.
        /// </summary>
        private uint prevProgramCounter = uint.MaxValue;
        private int prevActiveBank = 1;
        /// <summary>
        /// Reports that the disassembly from GetProgramCode is stale when, since the previous call,
        /// the program counter entered another 4K page, activeBank changed, or the CPU reports the
        /// counter outside the pre-assembled code. Moving from 0xF123 to 0x1FFE crosses from page
        /// 0xF000 to page 0x1000 and so marks it dirty.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool isDirty = false;

            if (prevProgramCounter != uint.MaxValue)
            {
                if ((cpu.ProgramCounter() / 4096) * 4096 != (prevProgramCounter / 4096) * 4096)
                    isDirty = true;

                if (activeBank != prevActiveBank)
                    isDirty = true;

                if (!cpu.Program_InsidePreassembledCode())
                    isDirty = true;
            }

            // Recorded on every call, so each call compares against the state at the previous one.
            prevProgramCounter = cpu.ProgramCounter();
            prevActiveBank = activeBank;

            return isDirty;
        }

        public override string GetDebugTitle()
        {
            // Returns null when banking is 0; otherwise "Banking" plus the mode and the current
            // bank.
            if (banking != 0)
            {
                string programTitle = "Banking ";

                switch (banking)
                {
                    case BANKING_Nx4K:
                        programTitle += "Nx4K (";
                        // Nx4 derives its bank total from the highest allocated bank array: 8, 4,
                        // 3, or else 2.
                        if (programDataBank8 != null)
                            programTitle += activeBank + "/8)";
                        else if (programDataBank4 != null)
                            programTitle += activeBank + "/4)";
                        else if (programDataBank3 != null)
                            programTitle += activeBank + "/3)";
                        else programTitle += activeBank + "/2)";
                        break;
                    case BANKING_2x4K:
                    case BANKING_2x4K_UA:
                        programTitle += "2x4K (";
                        programTitle += activeBank + "/2)";
                        break;
                    case BANKING_4x2K:
                        programTitle += "4x2K (";
                        programTitle += activeBank + "/4)";
                        break;
                    case BANKING_8x1K:
                        // 8x1 shows no bank, since activeBank packs three slots there.
                        programTitle += "8x1K";
                        break;
                    case BANKING_8x2K:
                        programTitle += "8x2K (";
                        // Only the lower-slot index 0-7 is shown; the RAM page bits are masked
                        // off.
                        programTitle += (activeBank & 0x7) + ")";//mode 0-7 *assumes 8.
                        break;
                    case BANKING_3x2K:
                        programTitle += "3x2K (";
                        // Splits the two-digit activeBank, e.g. 31 shows as "3+1".
                        programTitle += activeBank / 10 + "+" + activeBank % 10 + ")";//0-> rom /test+bios 1+4 for test.
                        break;
                }
                return programTitle;
            }
            return null;
        }

        //Data

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // With a snapshot, a twin device is built once from the same XML, initialized without
            // ROM and given this device's banking, so its SetSnapshot reads the same optional 3x2
            // fields; the snapshot is loaded into it on every call. Without a snapshot the twin is
            // discarded and the status methods get null comparison targets.
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Atari_2600(programElem);
                    checkState.Initialize((byte[])null);
                    checkState.banking = banking;
                }

                checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;


            // Block 0 is the CPU, 1 and 2 are the two TIA pages (the bool picks the page) and 3 is
            // the PIA; any other index returns false. GetDataBlockTitle uses the same numbering.
            switch (index)
            {
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1:
                    return tia.GetStatus(dataBlock, checkState != null ? checkState.memory : null, true, checkState != null ? checkState.tia : null);
                case 2:
                    return tia.GetStatus(dataBlock, checkState != null ? checkState.memory : null, false, checkState != null ? checkState.tia : null);
                case 3:
                    return pia.GetStatus(dataBlock, checkState != null ? checkState.memory : null, checkState != null ? checkState.pia : null);
                default:
                    break;
            }
            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            // Titles follow GetDataBlock's indices; unknown indices give an empty string.
            switch (index)
            {
                case 0:
                    return "CPU - MOS6507";
                case 1:
                    return "TIA 1A - 1/2";
                case 2:
                    return "TIA 1A - 2/2";
                case 3:
                    return "PIA 6532";
                default:
                    break;
            }
            return "";
        }



        //INFO

        public override string GetDataBlockInfo(int index)
        {
            // No block has extra info, so every index yields an empty string.
            return "";
        }

        //STATUS / SOUND

        public override string GetStatus()
        {
            // Null until a sound object exists. The text is built as tab-separated rows prefixed
            // TEXT: or BAR:, holding a header, each channel's event count, each channel's last
            // volume change as an absolute value and each channel's played time.
            if (sound == null)
                return null;

            string status = "";
            status += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";

            status += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
                status += sound.channel[i].GetEventCount() + "\t";

            status += "\nBAR:";
            // InvariantCulture keeps the decimal separator a dot whatever the system locale.
            for (int i = 0; i < sound.channel.Count; i++)
                status += Math.Abs(sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";

            status += "\nTEXT:";
            // Played times are shown relative to the smallest channel time as three-digit
            // integers: times 1000.4 and 1003.9 give "000" and "003". Reading channel[0] expects
            // at least one channel.
            double playedTime = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
                if (sound.channel[i].playedTime < playedTime)
                    playedTime = sound.channel[i].playedTime;

            for (int i = 0; i < sound.channel.Count; i++)
                status += ((int)(sound.channel[i].playedTime - playedTime)).ToString("D3") + "\t";

            return status;
        }


        //SNAPSHOT

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // Matches only snapshots written by this class with the same RELEASE.
            return deviceID == Atari_2600.DEVICE_ID && release == Atari_2600.RELEASE;
        }

        /// <summary>
        /// Layout: device ID, release, activeBank, then for 3x2 only the write state and banks 1-3,
        /// then CPU, TIA, PIA, main memory, memory2 when present, display and sound. The &amp;&amp;
        /// chain stops at the first component that fails and the result stays false; Close runs
        /// either way. SetSnapshot reads the same sequence.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            //Header
            snapshot.Write(Atari_2600.DEVICE_ID);
            snapshot.Write(Atari_2600.RELEASE);

            //Banking
            snapshot.Write(activeBank);
            // Banks 1-3 are saved because 3x2 cartridge writes are mirrored into them; bank 4
            // receives no such writes.
            if (banking == Atari_2600.BANKING_3x2K) 
            {
                snapshot.Write(supercharger_writeEnabled);//extended for supercharger
                snapshot.Write(supercharger_prevLocation);
                snapshot.Write(supercharger_prevCycle);
                snapshot.Write(programDataBank1);
                snapshot.Write(programDataBank2);
                snapshot.Write(programDataBank3);
            }

            //Memory
            if (cpu.GetSnapshot(snapshot)
                && tia.GetSnapshot(snapshot)
                && pia.GetSnapshot(snapshot)
                && memory.GetSnapshot(snapshot)
                && (memory2 == null || memory2.GetSnapshot(snapshot)))
            {

                if (display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                    result = true;
            }

            snapshot.Close();
            return result;
        }

        /// <summary>
        /// Skips the two header bytes without checking them, since CheckSnapshot compares them.
        /// banking must already equal the saving device's, or the optional 3x2 fields shift every
        /// later read.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            snapshot.ReadByte();//deviceID
            snapshot.ReadByte();//release

            activeBank = snapshot.ReadInt();
            if (banking == Atari_2600.BANKING_3x2K) 
            {
                supercharger_writeEnabled = snapshot.ReadBoolean();
                supercharger_prevLocation = snapshot.ReadUInt();
                supercharger_prevCycle = snapshot.ReadLong();
                // With a null bank array, the 2048 bytes are read into a scratch array and
                // dropped, which keeps the stream aligned.
                snapshot.ReadBytes(programDataBank1 != null ? programDataBank1 : new byte[2048]);
                snapshot.ReadBytes(programDataBank2 != null ? programDataBank2 : new byte[2048]);
                snapshot.ReadBytes(programDataBank3 != null ? programDataBank3 : new byte[2048]);
            }

            if (cpu.SetSnapshot(snapshot)
            && tia.SetSnapshot(snapshot)
            && pia.SetSnapshot(snapshot)
            && memory.SetSnapshot(snapshot)
            && (memory2 == null || memory2.SetSnapshot(snapshot)))
            {

                if (display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                    result = true;
            }

            snapshot.Close();
            return result;
        }

        //MEMORY BANKING-BANKSWITCHING----------------

        private bool Check_BankSwitch(uint location)
        {
            // Returns true only from the Nx4 branch when a hotspot is hit; the memory hooks then
            // skip RAM handling and the TIA/PIA forwarding for that access. Every other branch
            // returns false, even after switching.
            uint subLocation = 0;
            switch (banking)
            {
                case BANKING_Nx4K:
                    // Hotspot sets depend on the bank count: eight banks use 0x1FF4-0x1FFB, four
                    // banks 0x1FF6-0x1FF9, and two or three banks 0x1FF8-0x1FFA.
                    if (this.programDataBank8 != null)
                    {
                        subLocation = location & 0x1FFF;
                        switch (subLocation)
                        {
                            case 0x1FF4:
                                // The copy skips the first ramOnCartridge * 2 bytes of both the
                                // bank and the window so cartridge RAM survives the switch: with
                                // ramOnCartridge 128 it writes bank bytes 256-4095 to
                                // 0xF100-0xFFFF.
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank1, ramOnCartridge * 2, programDataBank1.Length - (ramOnCartridge * 2));
                                activeBank = 1;
                                return true;
                            case 0x1FF5:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank2, ramOnCartridge * 2, programDataBank2.Length - (ramOnCartridge * 2));
                                activeBank = 2;
                                return true;
                            case 0x1FF6:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank3, ramOnCartridge * 2, programDataBank3.Length - (ramOnCartridge * 2));
                                activeBank = 3;
                                return true;
                            case 0x1FF7:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank4, ramOnCartridge * 2, programDataBank4.Length - (ramOnCartridge * 2));
                                activeBank = 4;
                                return true;
                            case 0x1FF8:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank5, ramOnCartridge * 2, programDataBank5.Length - (ramOnCartridge * 2));
                                activeBank = 5;
                                return true;
                            case 0x1FF9:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank6, ramOnCartridge * 2, programDataBank6.Length - (ramOnCartridge * 2));
                                activeBank = 6;
                                return true;
                            case 0x1FFA:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank7, ramOnCartridge * 2, programDataBank7.Length - (ramOnCartridge * 2));
                                activeBank = 7;
                                return true;
                            case 0x1FFB:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank8, ramOnCartridge * 2, programDataBank8.Length - (ramOnCartridge * 2));
                                activeBank = 8;
                                return true;
                            default:
                                break;
                        }
                    }
                    else if (this.programDataBank4 != null)
                    {
                        subLocation = location & 0x1FFF;
                        switch (subLocation)
                        {
                            case 0x1FF6:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank1, ramOnCartridge * 2, programDataBank1.Length - (ramOnCartridge * 2));
                                activeBank = 1;
                                return true;
                            case 0x1FF7:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank2, ramOnCartridge * 2, programDataBank2.Length - (ramOnCartridge * 2));
                                activeBank = 2;
                                return true;
                            case 0x1FF8:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank3, ramOnCartridge * 2, programDataBank3.Length - (ramOnCartridge * 2));
                                activeBank = 3;
                                return true;
                            case 0x1FF9:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank4, ramOnCartridge * 2, programDataBank4.Length - (ramOnCartridge * 2));
                                activeBank = 4;
                                return true;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        subLocation = location & 0x1FFF;
                        switch (subLocation)
                        {
                            case 0x1FF8:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank1, ramOnCartridge * 2, programDataBank1.Length - (ramOnCartridge * 2));
                                activeBank = 1;
                                return true;
                            case 0x1FF9:
                                memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank2, ramOnCartridge * 2, programDataBank2.Length - (ramOnCartridge * 2));
                                activeBank = 2;
                                return true;
                            case 0x1FFA:
                                // Bank 3 is copied only when it exists; the hotspot is consumed
                                // either way.
                                if (this.programDataBank3 != null)
                                {
                                    memory.WriteArray((uint)(0xF000 + ramOnCartridge * 2), programDataBank3, ramOnCartridge * 2, programDataBank3.Length - (ramOnCartridge * 2));
                                    this.activeBank = 3;
                                }
                                return true;
                            default:
                                break;
                        }
                    }
                    break;
                case BANKING_2x4K:
                    // Called from Run with the unmasked program counter: executing below 0xF000
                    // while bank 1 is mapped loads bank 2, and returning to 0xF000 or above while
                    // bank 2 is mapped loads bank 1; further steps in the same range copy nothing.
                    if (location < 0xF000 && activeBank == 1)
                    {
                        memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                        activeBank = 2;
                    }
                    else if (location >= 0xF000 && activeBank == 2)
                    {
                        memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                        activeBank = 1;
                    }
                    break;
                case BANKING_2x4K_UA:
                    // Exact addresses, no masking: 0x0240 moves from bank 1 to 2 and 0x0220 from
                    // bank 2 to 1; other accesses, or a hotspot for the bank already mapped,
                    // change nothing.
                    if (location == 0x0240 && activeBank == 1)
                    {
                        memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                        activeBank = 2;
                    }
                    else if (location == 0x0220 && activeBank == 2)
                    {
                        memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                        activeBank = 1;
                    }
                    break;
                case BANKING_4x2K:
                    // Reached from Memory_Writing for address 0x003F; the bank is switched only
                    // when the opcode at the current program counter is one of the three store
                    // opcodes, so other accesses to 0x003F are ignored.
                    if (location == 0x003F)
                    {
                        byte cmd = memory.ReadByte(cpu.ProgramCounter());

                        if (cmd == 0x84 || cmd == 0x85 || cmd == 0x86)//STA|STX|STY
                        {
                            // The byte now at 0x003F picks the bank: 0, 1 or 2 loads bank 1, 2 or
                            // 3 into 0xF000, and activeBank becomes value + 1, e.g. 2 gives bank
                            // 3.
                            byte loc = memory.ReadByte(0x003F);

                            switch (loc)
                            {
                                case 0x00:
                                    memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                    break;
                                case 0x01:
                                    memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                                    break;
                                case 0x02:
                                    memory.WriteArray(MEMORY_ROM_START, programDataBank3);
                                    break;
                            }

                            this.activeBank = (int)(loc + 1);

                        }
                    }
                    break;
                case BANKING_8x1K:
                    // Three hotspot ranges, one per slot; each uses the low three bits as the bank
                    // index, e.g. 0x1FE3 loads bank 4 into 0xF000.
                    if ((location & 0x1FFF) >= 0x1FE0 && (location & 0x1FFF) <= 0x1FE7)
                    {
                        uint sublocation = location & 0x0007;
                        switch (sublocation)
                        {
                            case 0:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                break;
                            case 1:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                                break;
                            case 2:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank3);
                                break;
                            case 3:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank4);
                                break;
                            case 4:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank5);
                                break;
                            case 5:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank6);
                                break;
                            case 6:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank7);
                                break;
                            case 7:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank8);
                                break;
                            default:
                                break;
                        }

                        // Replaces bits 12-15 of activeBank with the index: activeBank 0x0001 and
                        // hotspot 0x1FE3 give 0x3001.
                        activeBank = (int)((activeBank & 0x0FFF) + ((location & 0x0007) << 12));
                    }

                    // 0x1FE8-0x1FEF select the 0xFC00 slot; subtracting 8 from the low nibble
                    // gives the index, e.g. 0x1FEA loads bank 3 there, and the index is stored in
                    // bits 8-11.
                    if ((location & 0x1FFF) >= 0x1FE8 && (location & 0x1FFF) <= 0x1FEF)
                    {
                        uint sublocation = (location & 0x000F) - 0x08;
                        switch (sublocation)
                        {
                            case 0:
                                memory.WriteArray(0xFC00, programDataBank1);
                                break;
                            case 1:
                                memory.WriteArray(0xFC00, programDataBank2);
                                break;
                            case 2:
                                memory.WriteArray(0xFC00, programDataBank3);
                                break;
                            case 3:
                                memory.WriteArray(0xFC00, programDataBank4);
                                break;
                            case 4:
                                memory.WriteArray(0xFC00, programDataBank5);
                                break;
                            case 5:
                                memory.WriteArray(0xFC00, programDataBank6);
                                break;
                            case 6:
                                memory.WriteArray(0xFC00, programDataBank7);
                                break;
                            case 7:
                                memory.WriteArray(0xFC00, programDataBank8);
                                break;
                            default:
                                break;
                        }

                        activeBank = (int)((activeBank & 0xF0FF) + (((location & 0x000F) - 0x08) << 8));
                    }

                    // 0x1FF0-0x1FF7 load into the 0xF800 slot, where a 1K bank covers
                    // 0xF800-0xFBFF; the index goes to bits 4-7.
                    if ((location & 0x1FFF) >= 0x1FF0 && (location & 0x1FFF) <= 0x1FF7)
                    {
                        uint sublocation = location & 0x0007;
                        switch (sublocation)
                        {
                            case 0:
                                memory.WriteArray(0xF800, programDataBank1);
                                break;
                            case 1:
                                memory.WriteArray(0xF800, programDataBank2);
                                break;
                            case 2:
                                memory.WriteArray(0xF800, programDataBank3);
                                break;
                            case 3:
                                memory.WriteArray(0xF800, programDataBank4);
                                break;
                            case 4:
                                memory.WriteArray(0xF800, programDataBank5);
                                break;
                            case 5:
                                memory.WriteArray(0xF800, programDataBank6);
                                break;
                            case 6:
                                memory.WriteArray(0xF800, programDataBank7);
                                break;
                            case 7:
                                memory.WriteArray(0xF800, programDataBank8);
                                break;
                            default:
                                break;
                        }

                        activeBank = (int)((activeBank & 0xFF0F) + ((location & 0x0007) << 4));
                    }
                    break;
                case BANKING_8x2K:
                    // 0x1FE0-0x1FE7 choose the 2K bank for 0xF000 by the low three bits; the copy
                    // is skipped when activeBank already equals that index.
                    if ((location & 0x1FFF) >= 0x1FE0 && (location & 0x1FFF) <= 0x1FE7 && activeBank != (location & 0x0007))
                    {
                        uint sublocation = location & 0x0007;
                        switch (sublocation)
                        {
                            case 0:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank1);
                                // Leaving index 7 for another bank re-protects 0xF000-0xF3FF,
                                // which was opened for RAM writes while index 7 was mapped.
                                if (memory2 != null && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 1:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank2);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 2:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank3);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 3:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank4);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 4:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank5);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 5:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank6);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 6:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank7);
                                if (ramOnCartridge != 0 && (activeBank & 0x07) == 0x07)
                                    memory.SetReadOnly(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            case 7:
                                memory.WriteArray(MEMORY_ROM_START, programDataBank8);
                                // Selecting index 7 from another bank opens 0xF000-0xF3FF for
                                // writes when cartridge RAM exists; Memory_Writing copies those
                                // writes into memory2, and Memory_Reading serves 0xF400-0xF7FF
                                // from it.
                                if (ramOnCartridge != 0 && (activeBank & 0x07) != 0x07)
                                    memory.SetReadWrite(MEMORY_ROM_START, CARTRIDGE_1K);
                                break;
                            default:
                                break;
                        }

                        // Keeps the RAM page bits 4-7 and replaces bits 0-3 with the new index.
                        activeBank = (int)((activeBank & 0x00F0) + (location & 0x0007));
                    }

                    if ((location & 0x1FFF) >= 0x1FE8 && (location & 0x1FFF) <= 0x1FEB)
                    {
                        // 0x1FE8-0x1FEB choose RAM page 0-3, stored in bits 4-7 while the bank
                        // index is kept: 0x1FEA sets page 2.
                        activeBank = (int)((activeBank & 0x000F) + ((location & 0x0007) << 4));
                    }
                    break;
                //Activisions Private Eye has verbose writeArray calls, 50% runtime is *only* bankswitching.

                case BANKING_3x2K:
                    //-Special-
                    //BANK  0x800-   0x0xxx, 0xxx
                    //BIOS  0x000-0x7FF    1xx, 1101 1100(write)
                    //RAM         0x000+   000, 1xxx xxxx

                    if (!noBankSwitching)
                    {
                        // The 0x1FF8 hotspot applies a control value; on first use, while
                        // prevLocation is still 0, that value is taken from image byte 8194.
                        if ((location & 0x1FFF) == 0x1FF8)
                        {
                            if (supercharger_prevLocation == 0)
                            {
                                supercharger_prevLocation = (uint)this.programROM[8194];

                                // Image byte 8194 is stored at 0x0080, four fixed bytes go to
                                // 0x00FA-0x00FD, and the start address bytes 8192 and 8193 go to
                                // 0x00FE-0x00FF.
                                memory.WriteByte(0x0080, this.programROM[8194]);

                                memory.WriteByte(0x00FA, 0xCD);
                                memory.WriteByte(0x00FB, 0xF8);
                                memory.WriteByte(0x00FC, 0xFF);
                                memory.WriteByte(0x00FD, 0x4C);
                                memory.WriteByte(0x00FE, this.programROM[8192]);
                                memory.WriteByte(0x00FF, this.programROM[8193]);
                            }

                            // Bit 1 of the control value enables writes and bits 2-4 choose the
                            // slot pair: 0x0E gives (0x0E & 0x1F) >> 2 = 3, mapping bank 1 at
                            // 0xF000 and bank 3 at 0xF800 with writes enabled and activeBank 13.
                            supercharger_writeEnabled = (supercharger_prevLocation & 0x0002) == 0x0002;
                            switch ((supercharger_prevLocation & 0x001F) >> 2)
                            {
                                case 0x00://Bank3+Bank4 L3+L2
                                case 0x04://same as 0x00 but L1 selectable.
                                    memory.WriteArray(0xF000, programDataBank3);
                                    memory.WriteArray(0xF800, programDataBank4);
                                    // activeBank keeps the lower-slot bank as tens and the
                                    // upper-slot bank as units; the write-back below relies on
                                    // this.
                                    this.activeBank = 34;
                                    break;
                                case 0x01://Bank1+Bank4 L3+L2 
                                    memory.WriteArray(0xF000, programDataBank1);
                                    memory.WriteArray(0xF800, programDataBank4);
                                    this.activeBank = 14;
                                    break;
                                case 0x02://Bank3+Bank1 L3+L2
                                    memory.WriteArray(0xF000, programDataBank3);
                                    memory.WriteArray(0xF800, programDataBank1);
                                    this.activeBank = 31;
                                    break;
                                case 0x03://Bank1+Bank3 L3+L2
                                    memory.WriteArray(0xF000, programDataBank1);
                                    memory.WriteArray(0xF800, programDataBank3);
                                    this.activeBank = 13;
                                    break;
                                case 0x05://Bank2+Bank4 L3+L2
                                    memory.WriteArray(0xF000, programDataBank2);
                                    memory.WriteArray(0xF800, programDataBank4);
                                    this.activeBank = 24;
                                    break;
                                case 0x06://Bank3+Bank2 L3+L2
                                    memory.WriteArray(0xF000, programDataBank3);
                                    memory.WriteArray(0xF800, programDataBank2);
                                    this.activeBank = 32;
                                    break;
                                case 0x07://Bank2+Bank3 L3+L2
                                    memory.WriteArray(0xF000, programDataBank2);
                                    memory.WriteArray(0xF800, programDataBank3);
                                    this.activeBank = 23;
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if ((location & 0x1000) > 0)
                        {
                            // Other accesses with bit 12 set are cartridge accesses. One becomes a
                            // write when writes are enabled, the pending address lies in
                            // 0xF000-0xF200 and 4 to 6 CPU cycles have passed since it was
                            // recorded: the pending address's low byte goes to this address.
                            // Touching 0xF0AB and then 0xF123 five cycles later stores 0xAB at
                            // 0xF123.
                            if (supercharger_writeEnabled && supercharger_prevLocation >= 0xF000 && supercharger_prevLocation <= 0xF200 && cpu.totalCyclesSpent - supercharger_prevCycle < 7 && cpu.totalCyclesSpent - supercharger_prevCycle > 3)
                            {
                                bool writeRam = true;
                                // For one program title, only window offsets up to 0xF00 are
                                // written; the break leaves the switch without storing anything
                                // and keeps the pending value and cycle.
                                if (programTitle.Equals("Suicide Mission"))//For Suicide Mission - Don't write over the code for loop writing
                                    writeRam = (location & 0xFFF) <= 0xF00;

                                if (!writeRam)
                                    break;

                                memory.WriteByte(location, (byte)(supercharger_prevLocation & 0xFF));
                                // Zeroing prevCycle makes the elapsed count equal the whole cycle
                                // total, which falls outside the 4-6 window once more than 6
                                // cycles have run, so the same value is not written twice.
                                supercharger_prevCycle = 0;

                                int bank;
                                // The value is mirrored into the bank image behind the slot:
                                // window offsets below 0x800 use the tens digit of activeBank and
                                // others the units digit, and location % 2048 is the offset within
                                // that bank. Only banks 1-3 are updated.
                                if ((location % 0x1000) < 0x800)
                                    bank = activeBank / 10;
                                else
                                    bank = activeBank % 10;

                                switch (bank)
                                {
                                    case 1://Bank 1
                                        programDataBank1[location % CARTRIDGE_2K] = (byte)(supercharger_prevLocation & 0xFF);
                                        break;
                                    case 2://Bank2
                                        programDataBank2[location % CARTRIDGE_2K] = (byte)(supercharger_prevLocation & 0xFF);
                                        break;
                                    case 3://Bank3
                                        programDataBank3[location % CARTRIDGE_2K] = (byte)(supercharger_prevLocation & 0xFF);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // A cartridge access that does not write becomes the new pending
                                // address and cycle, unless instructionFix is set and the opcode
                                // at the program counter equals it.
                                if (instructionFix != 0x00)
                                {
                                    byte instruction = memory.ReadByte(cpu.ProgramCounter());

                                    if (instruction != instructionFix)
                                    {
                                        supercharger_prevLocation = location;
                                        supercharger_prevCycle = cpu.totalCyclesSpent;
                                    }
                                }
                                else
                                {
                                    supercharger_prevLocation = location;
                                    supercharger_prevCycle = cpu.totalCyclesSpent;
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            // Every path other than an Nx4 hotspot ends here with false.
            return false;
        }

        /// <summary>
        /// Hook for a memory read at location. For the banked modes other than 2x4 and 4x2 it first
        /// runs Check_BankSwitch and returns early when that reports an Nx4 hotspot; cartridge RAM
        /// read sides are then refreshed from their backing bytes before the TIA and PIA see the
        /// address.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            if (banking == BANKING_Nx4K || banking == BANKING_8x1K || banking == BANKING_8x2K || banking == BANKING_3x2K || banking == BANKING_2x4K_UA)//banks to check
            {
                if (Check_BankSwitch(location))
                    return;

                // ramOnCartridge is only non-zero for Nx4 with a "ram" attribute and for 8x2 with
                // one.
                if (ramOnCartridge > 0)
                {
                    uint bankType = banking;

                    switch (bankType)//RAM: Read $1000-$10FF (256 bytes) => Write: $1100-11FF (256 Bytes)
                    {
                        case Atari_2600.BANKING_Nx4K:
                            int bankLoc = (int)(location & 0x1FFF) - 0x1000;//converts the range from 0x1000-0x1FFF into 0-0xFFF
                            // Offsets ramOnCartridge to 2 * ramOnCartridge - 1 are the read side,
                            // and each read copies in the byte written ramOnCartridge lower: with
                            // 128, reading 0x1085 first copies 0x1005 into it.
                            if (bankLoc >= ramOnCartridge && bankLoc < (ramOnCartridge * 2))//command from write to read
                                memory.WriteByte(location, memory.ReadByte((uint)(location - ramOnCartridge)));
                            break;
                        case Atari_2600.BANKING_8x2K:
                            int ramLoc = (int)(location & 0x1FFF) - 0x1000;
                            // With index 7 mapped, 0x1400-0x17FF read the 1K RAM in memory2 at
                            // offset ramLoc - 0x400; 0x1900-0x19FF read the selected page, so page
                            // 2 and 0x1905 read offset 0x905 - 0x500 + 0x200 = 0x605, the byte
                            // Memory_Writing stored for 0x1805.
                            if (ramLoc >= 0x400 && ramLoc < 0x800 && (activeBank & 0x7) == 0x7)
                                memory.WriteByte(location, memory2.ReadByte((uint)(ramLoc - 0x400)));
                            if (ramLoc >= 0x900 && ramLoc < 0xA00)
                                memory.WriteByte(location, memory2.ReadByte((uint)(ramLoc - 0x500 + ((activeBank >> 4 & 0x3) * 0x100))));
                            break;
                        default:
                            break;
                    }

                }
            }

            // TIA registers at 0x00-0x3F are passed as they are, and the mirror at 0x40-0x7F is
            // rebased, so 0x45 reaches the TIA as 0x05.
            if (location >= MEMORY_TIA_START && location < MEMORY_TIA_START + MEMORY_TIA_AMOUNT)//0x40 (64)
                this.tia.Memory_Reading(location);
            else if (location >= this.MEMORY_TIA_MIRRORS[0] && location < this.MEMORY_TIA_MIRRORS[0] + MEMORY_TIA_AMOUNT)
                this.tia.Memory_Reading(location - this.MEMORY_TIA_MIRRORS[0]);//TIA Mirror 1
            else if (location >= this.MEMORY_TIA_MIRRORS[4] && location < this.MEMORY_TIA_MIRRORS[4] + MEMORY_TIA_AMOUNT)
                this.tia.Memory_Reading(location);//TIA Mirror 5

            // The PIA is given every address, whatever its range.
            this.pia.Memory_Reading(location);
        }

        /// <summary>
        /// Hook for a memory write, in the same order as Memory_Reading; 4x2 is included so stores
        /// to 0x003F can switch banks, and for 8x2 RAM the byte now at the address is copied into
        /// memory2.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (banking == BANKING_Nx4K || banking == BANKING_4x2K || banking == BANKING_8x1K || banking == BANKING_8x2K || banking == BANKING_3x2K || banking == BANKING_2x4K_UA)
            {
                if (Check_BankSwitch(location))
                    return;

                if (banking == BANKING_8x2K && ramOnCartridge > 0)
                {
                    int ramLoc = (int)(location & 0x1FFF) - 0x1000;
                    // Writes to 0x1000-0x13FF with index 7 mapped go to memory2 at offset ramLoc;
                    // writes to 0x1800-0x18FF go to the selected page, so page 2 and 0x1805 give
                    // offset 0x805 - 0x400 + 0x200 = 0x605.
                    if (ramLoc >= 0x000 && ramLoc < 0x400 && (activeBank & 0x7) == 0x7)
                        memory2.WriteByte((uint)ramLoc, memory.ReadByte(location));
                    if (ramLoc >= 0x800 && ramLoc < 0x900)
                        memory2.WriteByte((uint)(ramLoc - 0x400 + ((activeBank >> 4 & 0x3) * 0x100)), memory.ReadByte(location));
                }                
            }

            // Only the base TIA range and the 0x40 mirror reach tia.Memory_Writing, with the
            // mirror rebased by 0x40.
            if (location >= MEMORY_TIA_START && location < MEMORY_TIA_START + MEMORY_TIA_AMOUNT)//0x40 (64)
                this.tia.Memory_Writing(location);
            else if (location >= this.MEMORY_TIA_MIRRORS[0] && location < this.MEMORY_TIA_MIRRORS[0] + MEMORY_TIA_AMOUNT)
                this.tia.Memory_Writing(location - this.MEMORY_TIA_MIRRORS[0]);//TIA Mirror 1

            this.pia.Memory_Writing(location);
        }

        //NEW----------------------------

        public override void Update()
        {
            // Forwards the update to the TIA, then the PIA.
            tia.Update();
            pia.Update();
        }

        public override bool Run()
        {
            // Runs one frame: returns false when the base class refuses or the CPU stops;
            // otherwise it steps instructions until 19912 cycles are used.
            if (!base.Run())
                return false;

            // The budget restarts at 19912 on each call; an instruction that crosses zero still
            // completes, and the excess is not carried into the next frame.
            int cyclesRemaining = CPU_CYCLES_PER_FRAME;

            while (cyclesRemaining > 0)
            {
                if (!cpu.Run())
                    return false;

                cyclesRemaining -= cpu.cyclesSpent;

                // 2x4 banking is driven here after every instruction, from the unmasked program
                // counter; with programCounterFix, reaching 0x1FF8 runs the hotspot as if it were
                // accessed.
                if (this.banking == BANKING_2x4K)
                    Check_BankSwitch(cpu.ProgramCounter_Unmasked());
                else if (this.programCounterFix && cpu.ProgramCounter() == 0x1FF8)
                    Check_BankSwitch(cpu.ProgramCounter());

                // The chips advance after the bank check, by the cycles the instruction used.
                tia.Run(cpu.cyclesSpent * TIA_CYCLES_PER_CPU_CYCLE);
                pia.Run(cpu.cyclesSpent);
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            // Same frame loop as Run, with breakpoint checks added.
            if (!base.Debug(debugger))
                return false;

            int cyclesRemaining = CPU_CYCLES_PER_FRAME;

            while (cyclesRemaining > 0)
            {
                if (!cpu.Run())
                    return false;

                cyclesRemaining -= cpu.cyclesSpent;

                if (this.banking == BANKING_2x4K)
                    Check_BankSwitch(cpu.ProgramCounter_Unmasked());
                else if (this.programCounterFix && cpu.ProgramCounter() == 0x1FF8)
                    Check_BankSwitch(cpu.ProgramCounter());

                tia.Run(cpu.cyclesSpent * TIA_CYCLES_PER_CPU_CYCLE);
                pia.Run(cpu.cyclesSpent);

                // Breakpoints are checked when the CPU is about to fetch a new opcode (state 0x20,
                // nothing pending) and when an instruction is about to end (pending 0x20);
                // continue avoids checking twice in one step. A break ends the frame early but
                // still returns true.
                if (cpu.state == 0x20 && cpu.pendingState == 0x00)//fetch new cmd-fetch opcode
                {
                    if (debugger.CheckBreak())
                        break;

                    continue;
                }
                if (cpu.state != 0x20 && cpu.pendingState == 0x20)//good place to catch end of executino
                {
                    if (debugger.CheckBreak())
                        break;
                }
            }
            return true;
        }

        public override bool Terminate()
        {
            // Only forwards to the base class; there is no extra teardown.
            if (!base.Terminate())
                return false;

            return true;
        }
    }
}
