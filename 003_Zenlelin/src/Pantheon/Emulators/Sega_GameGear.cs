/*
 * Emulates a handheld console built around a ZilogZ80 CPU, a video chip (GG_VDP, or SMS_VDP when
 * the program element has an SMSMode child) and an SN76489 sound chip, all sharing one 64KB Memory
 * map. Initialize reads options from the program's XML element, strips a 512-byte header if
 * present, applies byte patches and maps the cartridge. From then on, Map_Cartridge copies 16KB
 * ROM banks or cartridge RAM into the three pages whenever the mapper registers at 0xFFFC–0xFFFF
 * or the memory control port change, and Memory_Writing is what catches the register writes. Run
 * and Debug step the CPU one instruction at a time for one frame's cycle budget and pass each
 * instruction's cycles on to the video and sound chips. Port_Read and Port_Write decode I/O ports
 * from the low byte, and GetSnapshot and SetSnapshot must handle the same fields in the same
 * order.
 */
using System.Xml;
using System.Collections.Generic;
using Pantheon.Utils;
using System;
using System.Linq;
using System.Globalization;

namespace Pantheon.Emulators
{
    public class Sega_GameGear : Device
    {
        /// <summary>
        /// GetSnapshot writes DEVICE_ID and RELEASE as the first two bytes, and CheckSnapshot
        /// accepts a snapshot only when both values match.
        /// </summary>
        const byte DEVICE_ID = 13;
        const byte RELEASE = 1;

        const int CPU_CLOCK = 3584160;
        /// <summary>
        /// 3,584,160 / 60 gives 59,736 CPU cycles, which is the budget that Run and Debug spend on
        /// each frame.
        /// </summary>
        const int CPU_CYCLES_PER_FRAME = CPU_CLOCK / 60;
        /// <summary>
        /// The video chip is advanced by three times the cycles each CPU instruction took, so a
        /// 4-cycle instruction advances it by 12.
        /// </summary>
        const int GFX_CYCLES_PER_CPU_CYCLE = 3;
        /// <summary>
        /// Set from the Domestic child. Port 0x00 reports its inverse in bit 1, and GetDebugTitle
        /// appends a suffix when it is set.
        /// </summary>
        bool domestic = false;
        /// <summary>
        /// When set, every video call goes to vdp2 instead of vdp, and Update treats Start as a CPU
        /// state change.
        /// </summary>
        bool smsMode = false;

        const uint MEMORY_START = 0x0000;
        const uint MEMORY_AMOUNT = 0x10000;     //0x0000 to 0xFFFF

        const uint ROM_PAGE0_START = 0x0000;    //0x0000 to 0x3FFF
        const uint ROM_PAGE0_AMOUNT = 0x4000;   //fixed first bank or 1st page of selected bank
        const uint ROM_PAGE1_START = 0x4000;    //0x4000 to 0x7FFF
        const uint ROM_PAGE1_AMOUNT = 0x4000;   //fixed 2nd page of 2 pages or 1st page of selected bank
        const uint ROM_PAGE2_START = 0x8000;    //0x8000 to 0xBFFF
        const uint ROM_PAGE2_AMOUNT = 0x4000;   //last page of 2 pages or 2nd page of selected bank
        const uint RAM_START = 0xC000;          //0xC000 to 0xDFFF
        const uint RAM_AMOUNT = 0x2000;
        const uint RAM_MIRROR_START = 0xE000;   //0xE000 to 0xFFFF
        /// <summary>
        /// This is 0x1FFC rather than 0x2000, so the mirror stops before 0xFFFC. The four mapper
        /// registers at 0xFFFC–0xFFFF therefore keep their own bytes instead of aliasing
        /// 0xDFFC–0xDFFF.
        /// </summary>
        const uint RAM_MIRROR_AMOUNT = 0x1FFC;

        const uint CART_BANK_AMOUNT = 0x4000;  //16KB

        /// <summary>
        /// These six flags are written by the memory control port with inverted bits. Of them, only
        /// ioChipEnabled changes behaviour, by gating the masked ports in Port_Read. The rest are
        /// only shown in debug data and stored in snapshots.
        /// </summary>
        bool expansionSlotEnabled = false;
        bool cartridgeSlotEnabled = false;
        bool cardSlotEnabled = false;
        bool workRAMEnabled = true;
        bool biosROMEnabled = true;
        bool ioChipEnabled = true;
        /// <summary>
        /// Number of whole 16KB banks in the ROM. It is the modulus in every bank calculation, so
        /// register values wrap around the ROM.
        /// </summary>
        byte cartBanks = 0;
        /// <summary>
        /// 0xFF means the page has never been loaded. It differs from any computed bank, so the
        /// first Map_Cartridge call always copies, and the debug view shows "/" for it.
        /// </summary>
        byte page0_CartBank = 0xFF;
        byte page1_CartBank = 0xFF;
        byte page2_CartBank = 0xFF;
        bool codemastersMapper = false;
        /// <summary>
        /// True while page 2 holds cartridge RAM instead of ROM.
        /// </summary>
        bool cartRAMEnabled = false;
        /// <summary>
        /// Stays 0xFF until a RAM bank is first loaded, which tells Map_Cartridge there is no
        /// earlier bank to save back.
        /// </summary>
        byte cartRAM_Bank = 0xFF;
        /// <summary>
        /// Backing store for cartridge RAM. It is allocated only by the Memory_Banking ram
        /// attribute or the special-title path in Initialize, and it stays null otherwise, in which
        /// case the snapshot section for it is skipped.
        /// </summary>
        byte[] cartRAM;
        bool stackOverflowFix = false;
        /// <summary>
        /// Scratch instance that GetDataBlock loads from a snapshot so that current values can be
        /// compared against it.
        /// </summary>
        Sega_GameGear checkState = null;
        bool ioChipAlwaysOn = false;

        const byte PORT_MEMORY_CONTROL  = 0x00;
        const byte PORT_IO_CONTROL      = 0x01;
        const byte PORT_V_COUNTER       = 0x40;
        const byte PORT_H_COUNTER       = 0x41;
        const byte PORT_AUDIO_0         = 0x40;
        const byte PORT_AUDIO_1         = 0x41;
        const byte PORT_VIDEO_0         = 0x80;
        const byte PORT_VIDEO_1         = 0x81;
        const byte IO_PORT_A            = 0xC0;
        const byte IO_PORT_B            = 0xC1;
        const byte PORT_AUDIOFM_0       = 0xC0;
        const byte PORT_AUDIOFM_1       = 0xC1;

        /// <summary>
        /// Ports 0x01–0x06 are plain storage: Port_Write stores the byte here and Port_Read returns
        /// it unchanged.
        /// </summary>
        byte inputOutputExtData = 0x7F;         //0 = output, bits 7 and 5: 1 = input
        byte inputOutputDirection = 0xFF;       //0 = output, 1 = input
        byte serialCommSend = 0xFF;
        byte serialCommReceived = 0xFF;
        byte serialCommPreferences = 0x00;
        byte soundDistribution = 0xFF;          //from bit 7 to 0 noise/chan2/chan1/chan0 left/right pairs of bits

        public GG_VDP vdp = null;
        public SMS_VDP vdp2 = null;
        public SN76489 sn76489 = null;

        /// <summary>
        /// A byte temporarily replaced by Memory_Reading, waiting to be put back after the current
        /// instruction. uint.MaxValue in dirtyLocation means nothing is pending.
        /// </summary>
        byte dirtyValue;
        uint dirtyLocation = uint.MaxValue;

        public Option startBtn;
        /// <summary>
        /// Bank state as seen at the previous IsProgramCodeDirty call, used to detect remapping
        /// between calls.
        /// </summary>
        bool prevCartRAMEnabled;
        byte prev0_CartBank = 0xFF;
        byte prev1_CartBank = 0xFF;
        byte prev2_CartBank = 0xFF;
        byte prevCartRAM_Bank = 0xFF;

        public Sega_GameGear(XmlElement programElem) : base(programElem)
        {
            // 1000 / 60 gives about 16.67 ms per frame, which matches the 60 Hz cycle budget used
            // by Run.
            this.FRAME_TIME_MS = 1000.0 / 60.0;

            this.startBtn = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Start", "Start/Pause button");
        }

        /// <summary>
        /// Returns false without building anything if the base initialization fails. It builds the
        /// memory map before it touches the ROM, because patches past the ROM end and Map_Cartridge
        /// both write into that map.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            // The whole map is made read-only first, and the later calls then open the RAM and the
            // four register bytes. The register bytes must be writable so that a CPU write really
            // lands there before Memory_Writing reads it back.
            this.memory = new Memory(this, MEMORY_AMOUNT, true);
            this.memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);
            this.memory.SetReadWrite(RAM_START, RAM_AMOUNT);
            this.memory.SetReadWrite(0xFFFC, 0x0004);
            this.memory.SetMirror(RAM_START, RAM_MIRROR_AMOUNT, RAM_MIRROR_START);
            // With 0xFFFD–0xFFFF set to 0, 1 and 2, the first Map_Cartridge loads banks 0, 1 and 2
            // into pages 0–2, provided 0xFFFC's low two bits add no offset.
            this.memory.WriteByte(0xFFFD, 0x00);
            this.memory.WriteByte(0xFFFE, 0x01);
            this.memory.WriteByte(0xFFFF, 0x02);

            domestic = DOM.HasChild(programElem, "Domestic"); //Japan

            // A null ROM is accepted, as GetDataBlock does for its scratch instance; ROM
            // stripping, patching and mapping are then skipped.
            if (programROM != null)
            {
                // A length that leaves 512 over a multiple of 8KB is taken to carry a header. For
                // example, 262,656 % 8,192 = 512, so the first 512 bytes are dropped, leaving
                // 262,144. The field is updated too, so Map_Cartridge reads the stripped copy.
                if (programROM.Length % (8 * 1024) == 512) //is there a header at the beginning?
                {
                    byte[] newROM = new byte[programROM.Length - 512];
                    for (uint i = 0; i < newROM.Length; i++)
                    {
                        newROM[i] = programROM[i + 512];
                    }
                    programROM = newROM;
                    this.programROM = programROM;
                }

                // Any partial trailing bank is dropped: 262,144 / 16,384 gives 16 banks.
                cartBanks = (byte)(programROM.Length / CART_BANK_AMOUNT);

                // Applies a hex byte patch from the program element. "3E01" at address 0x100
                // writes 0x3E to 0x100 and 0x01 to 0x101. Addresses beyond the ROM go into the
                // memory map instead. This runs before Map_Cartridge so that patched ROM bytes are
                // included in the first copy.
                if (DOM.HasChild(programElem, "Fix"))
                {
                    XmlElement xmlFix = DOM.GetChild(programElem, "Fix");
                    if (DOM.HasAttribute(xmlFix, "address"))
                    {
                        uint fixAddress = (uint) DOM.GetAttributeInt(xmlFix, "address");
                        string fixData = DOM.GetValue(xmlFix);
                        for (int i = 0; i < fixData.Length; i += 2)
                        {
                            int dataValue = Convert.ToInt32("0x" + fixData.Substring(i, 2), 16);
                            if (fixAddress >= programROM.Length)
                            {
                                memory.WriteByte(fixAddress, (byte)dataValue);
                            }
                            else
                            {
                                programROM[fixAddress] = (byte)dataValue;
                            }
                            fixAddress++;
                        }
                    }
                }

                Map_Cartridge();
            }

            // Any ram value other than the three listed leaves cartRAM null, which also leaves it
            // out of snapshots.
            if (DOM.HasChild(programElem, "Memory_Banking"))
            {
                switch (DOM.GetAttributeValue(DOM.GetChild(programElem, "Memory_Banking"), "ram"))
                {
                    case "8KB": cartRAM = new byte[0x2000]; break; //8KB
                    case "16KB": cartRAM = new byte[0x4000]; break; //16KB
                    case "32KB": cartRAM = new byte[0x8000]; break; //32KB
                }
            }

            if (DOM.HasChild(programElem, "Memory_Banking"))
            {
                // For the special title, this adds 8KB of cartridge RAM and makes the first byte
                // of pages 0 and 1 writable. Every program with this attribute gets 0x8000
                // writable, so bank-select writes land and Memory_Writing can read the value back.
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Memory_Banking"), "codemasters"))
                {
                    codemastersMapper = true;
                    if(this.programTitle.Equals("Ernie Els Golf"))
                    {
                        cartRAM = new byte[8 * 1024];
                        memory.SetReadWrite(ROM_PAGE0_START, 0x0001);
                        memory.SetReadWrite(ROM_PAGE1_START, 0x0001);
                    }
                    memory.SetReadWrite(ROM_PAGE2_START, 0x0001); //control register
                }
            }

            if (DOM.HasChild(programElem, "SMSMode"))
            {
                smsMode = true;
            }

            if (DOM.HasChild(programElem, "StackOverflowFix"))
            {
                stackOverflowFix = true;
            }

            if (DOM.HasChild(programElem, "IoChipAlwaysOn"))
            {
                ioChipAlwaysOn = true;
            }

            // The CPU is created only after memory is ready, and the CPU options below need it to
            // exist, which is why they come after this line.
            this.cpu = new ZilogZ80(this, 1);
            if (DOM.HasChild(programElem, "SBC16OverflowFix"))
            {
                ((ZilogZ80)cpu).sbc16OverflowFix = true;
            }

            // Only one video chip is created and the other stays null, so every video call
            // elsewhere tests smsMode first.
            if(smsMode) this.vdp2 = new SMS_VDP(this);
            else this.vdp = new GG_VDP(this);
            this.sn76489 = new SN76489(this, CPU_CLOCK, 0, 3, 0x000F);

            this.controller = new Controller(DOM.GetChild(programElem, "Controller"));

            // Overrides the CPU's stack pointer after construction, starting it at the bottom of
            // the mirror area.
            if (DOM.HasChild(programElem, "StackFix"))
            {
                ((ZilogZ80)cpu).stackPointer = 0xE000;
            }
            if (DOM.HasChild(programElem, "RandomFix"))
            {
                ((ZilogZ80)cpu).randomFix = true;
            }

            return true;
        }

        /// <summary>
        /// Works out the bank for each page from the registers at 0xFFFC–0xFFFF and copies data
        /// only into pages whose bank changed. Initialize calls it, as does any write to
        /// 0xFFFC–0xFFFF or to the memory control port.
        /// </summary>
        private void Map_Cartridge()
        {
            if (programROM == null) return;
            byte fffc_control = memory.ReadByte(0xFFFC);
            // The low two bits of 0xFFFC add 8 banks per step before the wrap. For example, with
            // 16 banks, 0xFFFC = 0x01 and 0xFFFF = 5 give (5 + 8) % 16 = 13.
            byte cartchange0 = (byte)((memory.ReadByte(0xFFFD) + ((fffc_control & 3) * 8)) % cartBanks);
            byte cartchange1 = (byte)((memory.ReadByte(0xFFFE) + ((fffc_control & 3) * 8)) % cartBanks);
            byte cartchange2 = (byte)((memory.ReadByte(0xFFFF) + ((fffc_control & 3) * 8)) % cartBanks);

            // When the ROM has exactly 8 banks, pages 0 and 1 are fixed to banks 0 and 1, and page
            // 2 follows 0xFFFF alone with no 0xFFFC offset.
            if (cartBanks == 8) //codemasters mapper
            {
                cartchange0 = 0; cartchange1 = 1; cartchange2 = (byte)(memory.ReadByte(0xFFFF) % cartBanks);
            }

            // The cached bank numbers skip the 16KB copy when the selection is unchanged. That
            // matters because this runs on every register write.
            if (page0_CartBank != cartchange0) { memory.WriteArray(ROM_PAGE0_START, programROM, cartchange0 * CART_BANK_AMOUNT, ROM_PAGE0_AMOUNT); page0_CartBank = cartchange0; }
            if (page1_CartBank != cartchange1) { memory.WriteArray(ROM_PAGE1_START, programROM, cartchange1 * CART_BANK_AMOUNT, ROM_PAGE1_AMOUNT); page1_CartBank = cartchange1; }

            // Bit 3 of 0xFFFC puts cartridge RAM in page 2, and bit 2 picks RAM bank 1 over bank
            // 0.
            if (BitLogic.IsSet(8, fffc_control))
            {
                byte newCartRAM_Bank = (byte)(BitLogic.IsSet(4, fffc_control) ? 1 : 0);
                if (cartRAM_Bank != newCartRAM_Bank || !cartRAMEnabled)
                {
                    // The live RAM contents are in the memory map, so the outgoing bank is copied
                    // back into cartRAM before it is overwritten. A bank of 0xFF has never been
                    // loaded and is not saved.
                    if (cartRAM_Bank != 0xFF && cartRAM_Bank != newCartRAM_Bank)
                    {
                        memory.WriteToArray(ROM_PAGE2_START, this.cartRAM, (uint)((cartRAM_Bank * CART_BANK_AMOUNT) > this.cartRAM.Length ? 0 : cartRAM_Bank * CART_BANK_AMOUNT), (uint)(this.cartRAM.Length > CART_BANK_AMOUNT ? (int)CART_BANK_AMOUNT : this.cartRAM.Length));
                    }
                    // The offset is bank × 16KB, or 0 when that exceeds the array, and the length
                    // is capped at 16KB. For 8KB of RAM, bank 1 gives 0x4000 > 0x2000, so offset 0
                    // and length 0x2000. For 32KB, bank 1 gives offset 0x4000 and length 0x4000.
                    memory.WriteArray(ROM_PAGE2_START, this.cartRAM, (uint)((newCartRAM_Bank * CART_BANK_AMOUNT) > this.cartRAM.Length ? 0 : newCartRAM_Bank * CART_BANK_AMOUNT), (uint)(this.cartRAM.Length > CART_BANK_AMOUNT ? (int)CART_BANK_AMOUNT : this.cartRAM.Length));
                    if (!cartRAMEnabled) 
                    { 
                        // Page 2 becomes writable only on the switch from ROM to RAM; switching
                        // between RAM banks leaves it writable.
                        memory.SetReadWrite(ROM_PAGE2_START, ROM_PAGE2_AMOUNT);
                    }
                }
                cartRAM_Bank = newCartRAM_Bank;
                cartRAMEnabled = true;
            }
            else
            {
                // When leaving RAM, the RAM contents are saved first. The ROM is then copied back
                // even if page2_CartBank is unchanged, because the RAM had overwritten it.
                if (cartRAMEnabled) memory.WriteToArray(ROM_PAGE2_START, this.cartRAM, (uint)((cartRAM_Bank * CART_BANK_AMOUNT) > this.cartRAM.Length ? 0 : cartRAM_Bank * CART_BANK_AMOUNT), (uint)(this.cartRAM.Length > CART_BANK_AMOUNT ? (int)CART_BANK_AMOUNT : this.cartRAM.Length));
                if (page2_CartBank != cartchange2 || cartRAMEnabled)
                {
                    memory.WriteArray(ROM_PAGE2_START, programROM, cartchange2 * CART_BANK_AMOUNT, ROM_PAGE2_AMOUNT);
                    // Page 2 is made read-only again only after it had been RAM; otherwise it is
                    // already read-only from Initialize.
                    if (cartRAMEnabled) memory.SetReadOnly(ROM_PAGE2_START, ROM_PAGE2_AMOUNT);
                    page2_CartBank = cartchange2;
                }
                cartRAMEnabled = false;
            }

            // Reopens 0xBFF0–0xBFFF as writable after every remap, because the previous step can
            // set all of page 2 read-only.
            if (stackOverflowFix) memory.SetReadWrite(0xBFF0, 16);

            // Bit 4 of 0xFFFC is only reported; nothing is mapped for it.
            if (BitLogic.IsSet(0x10, fffc_control))
            {
                Console.WriteLine("RAM at 0xC000 not supported");
            }
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null) return 0.0;
            // 3,584.16 cycles per millisecond follows from the 3,584,160 Hz clock, so 3,584,160
            // cycles give 1000 ms.
            return cpu.totalCyclesSpent / 3584.16;
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Control> GetControls(int index)
        {
            // None of the listed indices does anything, so every index falls through to the base
            // result.
            switch(index)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    break;
            }
            return base.GetControls(index);
        }

        public override void KeyPressed(int index)
        {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// Start is the only option, and its position in this list gives it index 1 in
        /// OptionPressed and OptionReleased.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(startBtn);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf + 1 gives 1 for startBtn. An option not in the list gives -1 + 1 = 0, which
            // matches no case and is ignored.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1: startBtn.Pressed = true; break;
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
                case 1: startBtn.Pressed = false; break;
            }
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // Disassembles the whole 64KB as it is currently mapped, then annotates the lines in
            // place.
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            // Inserts a marker before the line at 0xC000 and appends port names to IN and OUT
            // lines. Ports are decoded with the same 0xC1 mask that Port_Read and Port_Write use
            // for their masked ports.
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pline = programCode[i];
                int loc = Text.HexToDec(pline.location, "$");
                if (loc == 0xC000) //RAM
                {
                    ProgramLine pl = new ProgramLine();
                    pl.Location = "#####";
                    pl.Instruction = "RAM START";
                    pl.Comment = "";
                    pl.Time = "";
                    // After the marker is inserted at i, i++ moves to the original line's new
                    // position, so the loop does not visit that line twice. pline still refers to
                    // the original line and is annotated below.
                    programCode.Insert(i++, pl);
                }

                if (pline.Instruction.StartsWith("IN "))
                {
                    // Only bits 7, 6 and 0 of the port survive the mask. For example, IN A,($BE)
                    // gives 0xBE & 0xC1 = 0x80, which is PORT_VIDEO_0, and ($7E) gives 0x40, which
                    // is PORT_V_COUNTER.
                    uint n = (uint)Text.FindHex(pline.Instruction, "($");
                    switch (n & (PORT_IO_CONTROL | IO_PORT_B))
                    {
                        case PORT_MEMORY_CONTROL: pline.Comment += "; PORT_MEMORY_CONTROL"; break;
                        case PORT_IO_CONTROL: pline.Comment += "; PORT_IO_CONTROL"; break;
                        case PORT_V_COUNTER: pline.Comment += "; PORT_V_COUNTER"; break;
                        case PORT_H_COUNTER: pline.Comment += "; PORT_H_COUNTER"; break;
                        case PORT_VIDEO_0: pline.Comment += "; PORT_VIDEO_0"; break;
                        case PORT_VIDEO_1: pline.Comment += "; PORT_VIDEO_1"; break;
                        case IO_PORT_A: pline.Comment += "; IO_PORT_A"; break;
                        case IO_PORT_B: pline.Comment += "; IO_PORT_B"; break;
                    }
                }

                if (pline.Instruction.StartsWith("OUT "))
                {
                    // Port numbers are shared between reading and writing, so 0x40 is named as
                    // audio here and as the V counter for IN. OUT ($7F),A gives 0x7F & 0xC1 =
                    // 0x41, which is PORT_AUDIO_1.
                    uint n = (uint)Text.FindHex(pline.Instruction, "($");
                    switch (n & (PORT_IO_CONTROL | IO_PORT_B))
                    {
                        case PORT_MEMORY_CONTROL: pline.Comment += "; PORT_MEMORY_CONTROL"; break;
                        case PORT_IO_CONTROL: pline.Comment += "; PORT_IO_CONTROL"; break;
                        case PORT_AUDIO_0: pline.Comment += "; PORT_AUDIO_0"; break;
                        case PORT_AUDIO_1: pline.Comment += "; PORT_AUDIO_1"; break;
                        case PORT_VIDEO_0: pline.Comment += "; PORT_VIDEO_0"; break;
                        case PORT_VIDEO_1: pline.Comment += "; PORT_VIDEO_1"; break;
                        case PORT_AUDIOFM_0: pline.Comment += "; PORT_AUDIOFM_0"; break;
                        case PORT_AUDIOFM_1: pline.Comment += "; PORT_AUDIOFM_1"; break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the CPU is outside the preassembled code or if any bank or cartridge RAM
        /// setting changed since the last call. Each call records the current values, so a change
        /// is reported once, and an immediate second call reports it no more.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;
            if (cpu.Program_InsidePreassembledCode() == false) dirty = true;
            if (prev0_CartBank != page0_CartBank) dirty = true;
            prev0_CartBank = page0_CartBank;
            if (prev1_CartBank != page1_CartBank) dirty = true;
            prev1_CartBank = page1_CartBank;
            if (prev2_CartBank != page2_CartBank) dirty = true;
            prev2_CartBank = page2_CartBank;
            if (prevCartRAMEnabled != cartRAMEnabled) dirty = true;
            prevCartRAMEnabled = cartRAMEnabled;
            if (prevCartRAM_Bank != cartRAM_Bank) dirty = true;
            prevCartRAM_Bank = cartRAM_Bank;

            return dirty;
        }

        public override string GetDebugTitle()
        {
            // A 262,144-byte ROM gives "Cartridge:256KB", with " - Japanese" appended when
            // domestic is set.
            if (programROM != null) return "Cartridge:" + (programROM.Length/1024).ToString() + "KB" + (domestic?" - Japanese":"");
            else return "GameGear has no BIOS";
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0: return "CPU - ZilogZ80";
                case 1: return "TMS9918A";
                case 2: return "Sprites";
                case 3: return "System";
            }
            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        /// <summary>
        /// With a snapshot, a scratch instance is built once and reloaded from it, so each row can
        /// flag values that differ from the snapshot. Without one, the scratch instance is dropped
        /// and no row is flagged.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Sega_GameGear(programElem);
                    // Initializing with a null ROM skips the cartridge work. cartRAM is still
                    // sized from the program element, so the scratch instance reads the same
                    // optional RAM section that the snapshot contains.
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else checkState = null;

            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1: if (!smsMode) return vdp.GetStatus(dataBlock, checkState?.vdp); else return vdp2.GetStatus(dataBlock, checkState?.vdp2);
                case 2: if (!smsMode) return vdp.GetSpriteStatus(dataBlock, checkState?.vdp); else return vdp2.GetSpriteStatus(dataBlock, checkState?.vdp2);
                // Fills 11 existing rows, from index 0 through 10, including one spacer, so the
                // caller's list must already hold at least that many entries.
                case 3:
                    {
                        int num = -1;
                        dataBlock[++num].Data = "Expansion slot"; dataBlock[num].Value = (expansionSlotEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && expansionSlotEnabled != checkState.expansionSlotEnabled);
                        dataBlock[++num].Data = "Cartridge slot"; dataBlock[num].Value = (cartridgeSlotEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && cartridgeSlotEnabled != checkState.cartridgeSlotEnabled);
                        dataBlock[++num].Data = "Card slot"; dataBlock[num].Value = (cardSlotEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && cardSlotEnabled != checkState.cardSlotEnabled);
                        dataBlock[++num].Data = "Work RAM"; dataBlock[num].Value = (workRAMEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && workRAMEnabled != checkState.workRAMEnabled);
                        dataBlock[++num].Data = "BIOS ROM"; dataBlock[num].Value = (biosROMEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && biosROMEnabled != checkState.biosROMEnabled);
                        dataBlock[++num].Data = "I/O chip"; dataBlock[num].Value = (ioChipEnabled ? "On" : "Off"); dataBlock[num].Status = (checkState != null && ioChipEnabled != checkState.ioChipEnabled);
                        dataBlock[++num].Data = null; //SPACER
                        dataBlock[++num].Data = "Cart banks"; dataBlock[num].Value = cartBanks.ToString(); dataBlock[num].Status = (checkState != null && cartBanks != checkState.cartBanks);
                        dataBlock[++num].Data = "Page0 bank"; dataBlock[num].Value = (page0_CartBank == 0xFF ? "/" : page0_CartBank.ToString()); dataBlock[num].Status = (checkState != null && page0_CartBank != checkState.page0_CartBank);
                        dataBlock[++num].Data = "Page1 bank"; dataBlock[num].Value = (page1_CartBank == 0xFF ? "/" : page1_CartBank.ToString()); dataBlock[num].Status = (checkState != null && page1_CartBank != checkState.page1_CartBank);
                        // Page 2 shows either the RAM bank or the ROM bank. In both cases, a
                        // switch between RAM and ROM relative to the snapshot is also flagged.
                        if (cartRAMEnabled)
                        {
                            dataBlock[++num].Data = "Page2 RAM"; dataBlock[num].Value = cartRAM_Bank.ToString(); dataBlock[num].Status = (checkState != null && (cartRAM_Bank != checkState.cartRAM_Bank || cartRAMEnabled != checkState.cartRAMEnabled));
                        }
                        else
                        {
                            dataBlock[++num].Data = "Page2 bank"; dataBlock[num].Value = (page2_CartBank == 0xFF ? "/" : page2_CartBank.ToString()); dataBlock[num].Status = (checkState != null && (page2_CartBank != checkState.page2_CartBank || cartRAMEnabled != checkState.cartRAMEnabled));
                        }
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Builds tab-separated lines for a sound display: a header, each channel's event count,
        /// its absolute last volume in invariant culture, and its played time relative to the
        /// slowest channel.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null) return null;

            string txt = "";
            txt += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            txt += "TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += sound.channel[i].GetEventCount().ToString() + "\t";
            }
            txt += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += Math.Abs(sound.channel[i].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            }
            txt += "\nTEXT:";
            // Times are shown relative to the smallest one: played times of 1000.7 and 1002.3
            // print "000" and "001", because 1.6 is truncated to 1.
            double lowest_time = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
            {
                if (sound.channel[i].playedTime < lowest_time) lowest_time = sound.channel[i].playedTime;
            }
            for (int i = 0; i < sound.channel.Count; i++)
            {
                txt += ((int)(sound.channel[i].playedTime - lowest_time)).ToString("D3") + "\t";
            }

            return txt;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        /// <summary>
        /// The field order here must match SetSnapshot exactly. The cartridge RAM section is
        /// written only when cartRAM exists, and SetSnapshot tests the same condition.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(expansionSlotEnabled);
            snapshot.Write(cartridgeSlotEnabled);
            snapshot.Write(cardSlotEnabled);
            snapshot.Write(workRAMEnabled);
            snapshot.Write(biosROMEnabled);
            snapshot.Write(ioChipEnabled);
            snapshot.Write(page0_CartBank);
            snapshot.Write(page1_CartBank);
            snapshot.Write(page2_CartBank);
            if (cartRAM != null)
            {
                snapshot.Write(cartRAMEnabled);
                snapshot.Write(cartRAM_Bank);
                snapshot.Write(cartRAM);
            }
            if (cpu.GetSnapshot(snapshot))
            {
                // && stops at the first component that fails, so later components are not written
                // and the method returns false.
                if ((smsMode ? vdp2.GetSnapshot(snapshot) : vdp.GetSnapshot(snapshot)) && sn76489.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                {
                    success = true;
                }
            }
            // Close runs whether or not every component succeeded.
            snapshot.Close();
            return success;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // Those two bytes were already checked by CheckSnapshot; they are read here only to
            // move past them.
            snapshot.ReadByte(); //ignore DEVICE_ID and RELEASE numbers
            snapshot.ReadByte();
            expansionSlotEnabled = snapshot.ReadBoolean();
            cartridgeSlotEnabled = snapshot.ReadBoolean();
            cardSlotEnabled = snapshot.ReadBoolean();
            workRAMEnabled = snapshot.ReadBoolean();
            biosROMEnabled = snapshot.ReadBoolean();
            ioChipEnabled = snapshot.ReadBoolean();
            // Restoring the cached bank numbers alongside memory.SetSnapshot keeps them matching
            // the restored memory contents, so Map_Cartridge's change test stays correct
            // afterwards.
            page0_CartBank = snapshot.ReadByte();
            page1_CartBank = snapshot.ReadByte();
            page2_CartBank = snapshot.ReadByte();
            if (cartRAM != null)
            {
                cartRAMEnabled = snapshot.ReadBoolean();
                cartRAM_Bank = snapshot.ReadByte();
                snapshot.ReadBytes(cartRAM);
            }

            if (cpu.SetSnapshot(snapshot))
            {
                if ((smsMode ? vdp2.SetSnapshot(snapshot) : vdp.SetSnapshot(snapshot)) && sn76489.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                {
                    success = true;
                }
            }
            snapshot.Close();
            return success;
        }

        public override void Memory_Reading(uint location)
        {
            // Reads of 0xDFFC–0xDFFF by certain instructions return the mapper register bytes. The
            // RAM byte is swapped out for the duration of the read, and Run or Debug put it back
            // after the instruction.
            if (location >= RAM_START + RAM_AMOUNT - 4 && location <= RAM_START + RAM_AMOUNT - 1) //DFFC,DFFD,DFFE,DFFF
            {
                byte currCmd = memory.ReadByte(cpu.ProgramCounter()); //is it a commnad that reads?
                // The opcodes checked are the Z80 loads LD HL,(nn), LD DE,(nn), LD A,(nn) and LD
                // H,(HL). Other instructions read the RAM byte unchanged.
                if (currCmd == 0x2A || (currCmd == 0xED && memory.ReadByte(cpu.ProgramCounter() + 1) == 0x5B) || currCmd == 0x3A || currCmd == 0x66)
                {
                    dirtyLocation = location;
                    dirtyValue = memory.ReadByte(location);
                    // location + 0x2000 maps 0xDFFD to 0xFFFD, for example. Only one pending byte
                    // is kept in dirtyValue and dirtyLocation.
                    memory.WriteByte(location, memory.ReadByte(location + RAM_AMOUNT));
                }
            }
        }

        /// <summary>
        /// Runs after the byte is stored, which is why the written value is read back from memory.
        /// Under codemastersMapper, writes to 0x0000, 0x4000 and 0x8000 select banks and skip the
        /// 0xFFFC check.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (codemastersMapper)
            {
                if (location == ROM_PAGE0_START || location == ROM_PAGE1_START || location == ROM_PAGE2_START)
                {
                    if (this.programTitle.Equals("Ernie Els Golf"))
                    {
                        // The cartridge RAM at 0xA000 is saved before the pages are recopied,
                        // because a page 2 copy would overwrite the game's RAM data.
                        if (cartRAMEnabled) memory.WriteToArray(0xA000, this.cartRAM, 0, (uint)this.cartRAM.Length);
                        if (location == 0x0000)
                        {
                            // The written value wraps by the bank count: 10 with 8 banks selects
                            // bank 2, copied from offset 2 × 0x4000.
                            memory.WriteArray(0, programROM, (uint)(((memory.ReadByte(0) % cartBanks) * CART_BANK_AMOUNT)), (uint)ROM_PAGE0_AMOUNT);
                        }
                        if (location == 0x4000)
                        {
                            byte value = memory.ReadByte(0x4000);
                            memory.WriteArray(0x4000, programROM, (uint)(((memory.ReadByte(0x4000) % cartBanks) * CART_BANK_AMOUNT)), (uint)ROM_PAGE1_AMOUNT);
                            // Bit 7 of the value written to 0x4000 switches cartridge RAM at
                            // 0xA000 on or off.
                            cartRAMEnabled = BitLogic.IsSet(0x80, value);
                        }
                        if (location == ROM_PAGE2_START)
                        {
                            memory.WriteArray(ROM_PAGE2_START, programROM, (uint)(((memory.ReadByte(0x8000) % cartBanks) * CART_BANK_AMOUNT)), (uint)ROM_PAGE2_AMOUNT);
                        }
                        if (cartRAMEnabled)
                        {
                            memory.WriteArray(0xA000, this.cartRAM, 0, (uint)this.cartRAM.Length);
                            // RAM_AMOUNT (0x2000) is used as the length here, covering
                            // 0xA000–0xBFFF, which is the same size as the 8KB cartRAM.
                            memory.SetReadWrite(0xA000, RAM_AMOUNT);
                        }
                        else
                        {
                            memory.SetReadOnly(0xA000, RAM_AMOUNT);
                        }
                    }
                    else //normal codemasters register control
                    {
                        if (location == ROM_PAGE2_START)
                        { //This is for mappers that don't have it in the control register
                            // The page 2 bank value is copied into the 0xFFFF register byte, which
                            // Map_Cartridge reads for page 2.
                            memory.WriteByte_Mapped(0xFFFF, memory.ReadByte(0x8000));
                        }
                    }
                    return;
                }
            }

            // Any write to the four register bytes remaps the pages immediately.
            if (location >= 0xFFFC && location <= 0xFFFF)
            {
                Map_Cartridge();
            }
        }

        public override byte Port_Read(uint index)
        {
            // Only the low 8 bits of the port address are decoded.
            index = index & 0xFF;

            switch (index)
            {
                // Port 0x00 is built from individual bits. The last bit is cleared while Start or
                // button3 is held, so it is set only when neither is pressed.
                case 0x00: return Pantheon.Utils.BitLogic.GetByte(  false,      //bit7
                                                                    false,      //bit6
                                                                    false,      //bit5
                                                                    false,      //bit4
                                                                    false,      //bit3
                                                                    false,      //bit2
                                                                    !domestic,  //bit1
                                                                    (!startBtn.Pressed && !controller.player[0].button3)
                                                                );
                case 0x01: return inputOutputExtData;
                case 0x02: return inputOutputDirection;
                case 0x03: return serialCommSend;
                case 0x04: return serialCommReceived;
                case 0x05: return serialCommPreferences;
                case 0x06: return soundDistribution;
            }
            // The masked ports are answered only while the I/O chip is enabled or ioChipAlwaysOn
            // is set; otherwise they read 0xFF, video and counters included.
            if (ioChipEnabled || ioChipAlwaysOn)
            {
                // Keeps bits 7, 6 and 0: 0xBE becomes 0x80 (video), 0x7F becomes 0x41 (H counter)
                // and 0xDC becomes 0xC0 (port A).
                index = (byte)(index & (PORT_IO_CONTROL | IO_PORT_B));
                switch (index)
                {
                    case PORT_MEMORY_CONTROL: Console.WriteLine("Read not implemented: Memory control"); break;
                    case PORT_IO_CONTROL: Console.WriteLine("Read not implemented: IO control"); break;
                    case PORT_V_COUNTER: if (!smsMode) return vdp.V_Counter(); else return vdp2.V_Counter();
                    case PORT_H_COUNTER: if (!smsMode) return vdp.H_Counter(); else return vdp2.H_Counter();
                    // Subtracting PORT_VIDEO_0 gives the video chip port 0 or 1.
                    case PORT_VIDEO_0: if (!smsMode) return vdp.Port_Reading((int)(index - PORT_VIDEO_0)); else return vdp2.Port_Reading((int)(index - PORT_VIDEO_0));
                    case PORT_VIDEO_1: if (!smsMode) return vdp.Port_Reading((int)(index - PORT_VIDEO_0)); else return vdp2.Port_Reading((int)(index - PORT_VIDEO_0));
                    // Controller lines are active low, so a held direction or button reads 0.
                    // swappedButtons exchanges button1 and button2, and the last two bits always
                    // read 1.
                    case IO_PORT_A:
                        return Pantheon.Utils.BitLogic.GetByte(  !controller.player[0].up,
                                                                !controller.player[0].down,
                                                                !controller.player[0].left,
                                                                !controller.player[0].right,
                                                                controller.swappedButtons ? !controller.player[0].button2 : !controller.player[0].button1,
                                                                controller.swappedButtons ? !controller.player[0].button1 : !controller.player[0].button2,
                                                                true,
                                                                true
                                                            );
                    // No second-player input is wired, so this port reads all ones.
                    case IO_PORT_B: return Pantheon.Utils.BitLogic.GetByte(true, true, true, true, true, true, true, true);
                }
            }

            // Unmatched ports read 0xFF. So do memory control and I/O control reads, which only
            // log a message.
            return 0xFF;
        }

        /// <summary>
        /// Unlike Port_Read, writes are decoded whether or not the I/O chip is enabled. Ports
        /// 0x00–0x06 are handled first and return before the masked decoding.
        /// </summary>
        public override void Port_Write(uint index, byte val)
        {
            index = index & 0xFF;

            switch (index)
            {
                case 0x00: Console.WriteLine("Write Not implemented: port " + index); return;
                case 0x01: inputOutputExtData = val; return;
                case 0x02: inputOutputDirection = val; return;
                case 0x03: serialCommSend = val; return;
                case 0x04: serialCommReceived = val; return;
                case 0x05: serialCommPreferences = val; return;
                case 0x06:
                    soundDistribution = val;
                    // Each mask tests one channel's bit in both halves, left and right. For
                    // example, 0xEE & 0x11 = 0, so tone channel 1 is reported disabled. This only
                    // logs; the sound chip is not told.
                    if (soundDistribution != 0xFF)
                    {
                        if ((soundDistribution & 0x11) == 0x00) { Console.WriteLine("Tone Channel 1 is disabled"); }
                        if ((soundDistribution & 0x22) == 0x00) { Console.WriteLine("Tone Channel 2 is disabled"); }
                        if ((soundDistribution & 0x44) == 0x00) { Console.WriteLine("Tone Channel 3 is disabled"); }
                        if ((soundDistribution & 0x88) == 0x00) { Console.WriteLine("Noise Channel is disabled"); }
                    }
                    return;
            }

            // 0x3E masks to 0x00 (memory control) and 0x3F to 0x01. Writes to 0xC0 and 0xC1 match
            // no case and are dropped.
            index = (byte)(index & (PORT_IO_CONTROL | IO_PORT_B));
            switch (index)
            {
                case PORT_MEMORY_CONTROL:
                    // A set bit disables the unit. For example, 0xA8 turns off the expansion slot,
                    // the card slot and the BIOS ROM, and leaves the other three on.
                    expansionSlotEnabled = !BitLogic.IsSet(0x80, val);
                    cartridgeSlotEnabled = !BitLogic.IsSet(0x40, val);
                    cardSlotEnabled = !BitLogic.IsSet(0x20, val);
                    workRAMEnabled = !BitLogic.IsSet(0x10, val);
                    biosROMEnabled = !BitLogic.IsSet(0x08, val);
                    ioChipEnabled = !BitLogic.IsSet(0x04, val);
                    // Remaps right after the control byte changes, so the pages reflect the new
                    // state before the next instruction.
                    Map_Cartridge();
                    break;
                case PORT_IO_CONTROL: Console.WriteLine("Write not implemented: IO control"); break;
                case PORT_AUDIO_0: sn76489.Write(val); break;
                // Both audio ports send the byte to the same SN76489 write.
                case PORT_AUDIO_1: sn76489.Write(val); break;
                case PORT_VIDEO_0: if (!smsMode) vdp.Port_Writing((int)(index - PORT_VIDEO_0), val); else vdp2.Port_Writing((int)(index - PORT_VIDEO_0), val); break;
                case PORT_VIDEO_1: if (!smsMode) vdp.Port_Writing((int)(index - PORT_VIDEO_0), val); else vdp2.Port_Writing((int)(index - PORT_VIDEO_0), val); break;
            }
        }

        public override void Update()
        {
            // Only in smsMode does Start, or button3, act on the CPU, through ChangeState(8). In
            // Game Gear mode it is read through port 0x00 instead.
            if (smsMode)
            {
                if (startBtn.Pressed || controller.player[0].button3)
                {
                    this.cpu.ChangeState(8);
                    if (startBtn.Pressed) startBtn.status = Option.Status.DOWN; //so Pantheon will make it go back UP at the right time
                }
            }
        }

        /// <summary>
        /// Runs one frame and returns false as soon as the base Run or any CPU step fails.
        /// </summary>
        public override bool Run()
        {
            if (!(base.Run()))
            {
                return false;
            }

            // The budget restarts at 59,736 every frame, so an overshoot from the last instruction
            // is not carried into the next frame.
            int i = CPU_CYCLES_PER_FRAME;
            while (i > 0)
            {
                if (!cpu.Run()) return false;
                i -= cpu.cyclesSpent;

                if (smsMode)
                {
                    vdp2.Run((int)cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                }
                else
                {
                    vdp.Run((int)cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                }
                // The sound chip is advanced in CPU cycles, not video cycles, and only while its
                // generated flag is set.
                if (sn76489.generated)
                {
                    sn76489.Run((int)cpu.cyclesSpent);
                }
                // Puts back the RAM byte that Memory_Reading replaced for the instruction that
                // just ran.
                if (dirtyLocation != uint.MaxValue)
                {
                    memory.WriteByte(dirtyLocation, dirtyValue);
                    dirtyLocation = uint.MaxValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Same frame loop as Run, except that after each instruction it asks the debugger whether
        /// to stop. A break ends the frame early and still returns true.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!(base.Debug(debugger)))
            {
                return false;
            }

            int i = CPU_CYCLES_PER_FRAME;
            while (i > 0)
            {
                if (!cpu.Run()) return false;
                i -= cpu.cyclesSpent;
                if (smsMode)
                {
                    vdp2.Run((int)cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                }
                else
                {
                    vdp.Run((int)cpu.cyclesSpent * GFX_CYCLES_PER_CPU_CYCLE);
                }
                if (dirtyLocation != uint.MaxValue)
                {
                    memory.WriteByte(dirtyLocation, dirtyValue);
                    dirtyLocation = uint.MaxValue;
                }

                if (sn76489.generated)
                {
                    sn76489.Run((int)cpu.cyclesSpent);
                }

                // CheckBreak is consulted only under these combinations of cpu.state and
                // cpu.pendingState; in every other step the loop just continues.
                if (cpu.state == 32 && cpu.pendingState != 16)
                {
                    if (debugger.CheckBreak()) break;
                }
                else if (cpu.state != 32)
                {
                    if (cpu.pendingState == 32)
                    {
                        if (debugger.CheckBreak()) break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Nothing of this class is released beyond what the base Terminate does.
        /// </summary>
        public override bool Terminate()
        {
            if (!(base.Terminate()))
            {
                return false;
            }

            return true;
        }
    }
}
