/*
 * Emulates a console built from an Intel_8048 CPU object and a VDC_8244 video object. The 1K BIOS
 * and the cartridge share a 4K memory image, and CPU bus and port traffic is routed by the bits of
 * port 1 and port 2. Initialize loads the BIOS, picks a cartridge banking scheme from the ROM size
 * or the Memory_Banking setting, and then creates the CPU, VDC, controller and keyboard. Run steps
 * the CPU for one frame's cycle budget, feeds the same cycles to the VDC, and applies a pending
 * reset once the frame ends. The CPU calls back into Memory_Read, Memory_Write and the Port_
 * hooks, which choose between VDC, the 128-byte RAM, cartridge ROM, joysticks and keyboard, and
 * which also switch banks. GetSnapshot and SetSnapshot must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class Magnavox_Odyssey_2 : Device
    {
        /// <summary>
        /// Written as the first two bytes of every snapshot. CheckSnapshot compares both before a
        /// snapshot is accepted.
        /// </summary>
        const  byte DEVICE_ID = 10;
        const  byte RELEASE = 1;

        /// <summary>
        /// Set by Initialize from the VDC's NTSC or PAL mode. GetCurrentTimeMS uses it to turn CPU
        /// cycles into milliseconds.
        /// </summary>
        int CPU_CLOCK;
        // Device memory regions
        private const uint MEMORY_START = 0x0000; // $0000
        private const uint MEMORY_AMOUNT = 4096; // 4K
        private const int RAM_AMOUNT = 128; // 128 bytes
        private const uint ROM_SYSTEM_START = 0x0000; // $0000
        private const uint ROM_SYSTEM_AMOUNT = 1024; // 1024 bytes
        private const uint ROM_CARTRIDGE_START = 0x0400; // $0400
        /// <summary>
        /// Also the divisor used to count cartridge banks from the ROM length, both when loading
        /// and for the bank total in the debugger title.
        /// </summary>
        private const uint ROM_CARTRIDGE_BANK_SIZE = 2048; // 2K per ROM bank

        // Cartridge banking types
        private const int BANKING_1x2K = 1; // 1 bank of 2K (banked)
        private const int BANKING_2x2K = 2; // 2 bank of 2K (banked)
        private const int BANKING_1x4K = 3; // 1 bank of 4K (not banked)
        private const int BANKING_4x2K = 4; // 4 bank of 2K (banked)
        private const  int BANKING_4x3K = 5;  // 4 bank of 3K (banked) - Omega Race, Jungle Search

        // Buttons (switches)
        public Option reset;

        /// <summary>
        /// External RAM. The CPU reaches it through Memory_Read and Memory_Write while port 1 bit
        /// $10 is clear. It is dumped by GetMemoryDump and saved in snapshots.
        /// </summary>
        public byte[] ram = new byte[RAM_AMOUNT];

        // The key code of each key in accordance to the control codes at the device
        public Keys[] KeyList = { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, // $00 - $07
            Keys.D8, Keys.D9, Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, // $08 - $0F
            Keys.G, Keys.H, Keys.I, Keys.J, Keys.K, Keys.L, Keys.M, Keys.N, // $10 - $17
            Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T, Keys.U, Keys.V, // $18 - $1F
            Keys.W, Keys.X, Keys.Y, Keys.Z, Keys.Space, Keys.OemPeriod, Keys.OemQuestion, Keys.OemMinus, // $20 - $27
            Keys.OemPlus, Keys.OemCloseBrackets, Keys.OemOpenBrackets, Keys.OemTilde, Keys.Enter, Keys.Back}; // $28 - $2D

        /// <summary>
        /// Starts true, so the first call to Run ends by calling Reset. Releasing the Reset option
        /// sets it again.
        /// </summary>
        private bool resetButtonPressed = true;
        
        /// <summary>
        /// Holds one of the BANKING_ constants. It stays 0 when there is no cartridge or when the
        /// ROM size matches no case, and then no bank switching or reloading happens.
        /// </summary>
        private int banking;
        /// <summary>
        /// Zero-based bank currently copied to $0400. Bank-switching hardware starts on the last
        /// bank: 1 for 2x2K, 3 for 4x2K and 4x3K.
        /// </summary>
        private int activeBank;

        /// <summary>
        /// Cleared by Reset and set by Run or Debug once the program counter reaches $0408.
        /// IsKeyDisabled uses it to choose between the game-select filter and the control-key
        /// filter.
        /// </summary>
        private bool gameStarted = false;

        /// <summary>
        /// Key names split from the controller's allowGameSelectKeys attribute. It stays null when
        /// the attribute is absent, and then every key is allowed before the game starts.
        /// </summary>
        private string[] allowedGameSelectKeys;
        /// <summary>
        /// Tokens such as "left1" or "button2" from the disableControlKeys attribute. They are
        /// checked only after the game has started, and null means none.
        /// </summary>
        private string[] disabledControlKeys;

        /// <summary>
        /// Video chip. It is created after memory in Initialize, and its ntsc flag sets frame time,
        /// clock and the per-frame cycle budget.
        /// </summary>
        private VDC_8244 vdc;
        // -----------------
        private Magnavox_Odyssey_2 checkState = null;

        /// <summary>
        /// Only the Reset option is built here. Memory, CPU and VDC do not exist until Initialize
        /// runs.
        /// </summary>
        public Magnavox_Odyssey_2(XmlElement programElem) : base(programElem)
        {
            reset = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Reset", "Reset button");
        }

        /// <summary>
        /// Returns false if base initialization fails or the BIOS cannot be loaded. A null
        /// programROM leaves the cartridge area empty but still builds CPU, VDC and inputs, and
        /// GetDataBlock relies on that for its comparison instance.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            // Perform base initialization (a must)
            if (!base.Initialize(programROM))
                return false;

            // Create device memory map
            memory = new Memory(this, MEMORY_AMOUNT, true);

            // Load BIOS
            try
            {
                // Loading BIOS saved as embedded resource
                System.IO.Stream str =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        "Pantheon.Emulators.BIOS.Magnavox_Odyssey_2.rom");
                // The BIOS is copied to $0000. An absent resource makes the stream null, and the
                // catch below turns that into a false result.
                biosROM = new byte[str.Length];
                str.Read(biosROM, 0, (int) str.Length);
                memory.WriteArray(ROM_SYSTEM_START, biosROM);
            }
            catch
            {
                // Any failure while reading the BIOS aborts initialization before CPU or VDC are
                // created.
                return false;
            }

            // Reset to 0 before choosing a layout, because the banked cases below set their own
            // starting bank.
            activeBank = 0;

            // With no cartridge, banking keeps its current value and no ROM bytes are mapped above
            // $0400.
            if (programROM != null)
            {
                // Check if memory is banked
                string memoryBanking = DOM.GetChildValue(programElem, "Memory_Banking");

                // The explicit "1x4" setting overrides size detection. It copies the 3072 bytes
                // that start at ROM offset 1024 into $0400–$0FFF, and the first 1K of the ROM is
                // not mapped here.
                if (memoryBanking == "1x4")
                {
                    // Cartridge: 4K (not banked)
                    banking = BANKING_1x4K;
                    memory.WriteArray(0x0400, programROM, 1024, 3072);
                }
                else
                {
                    // Check banking (1x2k, 2x2k or 4x2k)
                    long ROMBanks = programROM.Length / ROM_CARTRIDGE_BANK_SIZE;

                    // The bank count uses integer division, so a 3000-byte ROM counts as 1 bank.
                    // Any count other than 1, 2, 4 or 6 loads nothing.
                    switch (ROMBanks)
                    {
                        // A single 2K bank fills $0400–$0BFF. Its upper 1K, at offset 1024, is
                        // copied again to $0C00–$0FFF, the top of the 4K map.
                        case 1:
                            activeBank = 0;
                            banking = BANKING_1x2K;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 2048),
                                ROM_CARTRIDGE_BANK_SIZE);
                            memory.WriteArray(0x0C00, programROM, (uint) (activeBank * 2048 + 1024), 1024);
                            break;
                        // With two banks the last one starts active. Offset 1 × 2048 = 2048 goes
                        // to $0400.
                        case 2:
                            activeBank = 1;
                            banking = BANKING_2x2K;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 2048),
                                ROM_CARTRIDGE_BANK_SIZE);
                            break;
                        // With four banks, bank 3 starts active, at offset 3 × 2048 = 6144.
                        case 4:
                            activeBank = 3;
                            banking = BANKING_4x2K;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 2048),
                                ROM_CARTRIDGE_BANK_SIZE);
                            break;
                        // Six 2K units make 12288 bytes, treated as four 3K banks. Bank 3 at
                        // offset 9216 supplies 3072 bytes, ending exactly at 12288, and fills
                        // $0400–$0FFF.
                        case 6: // Omega Race, Jungle Hunt, Espial
                            activeBank = 3;
                            banking = BANKING_4x3K;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 3072),
                                ROM_CARTRIDGE_BANK_SIZE + 1024);
                            break;
                    }
                }
            }

            // Create devices
            cpu = new Intel_8048(this);
            vdc = new VDC_8244(this);
            
            // NTSC gives about 16.67 ms per frame and PAL 20 ms. CPU_CLOCK changes with the mode,
            // and GetCurrentTimeMS divides by it.
            if (vdc.ntsc)
            {
                FRAME_TIME_MS = (1000d / 60d);
                CPU_CLOCK = 358980; // Clock NTSC: ((120 * 160) + 60) * 10 * 15.729 KHz = 3,589,800 Hz
            }
            else
            {
                FRAME_TIME_MS = (1000d / 50d);
                CPU_CLOCK = 396450; // Clock PAL: ((124 * 160) + 50) * 10 * 15.625 KHz = 3,964,500 Hz
            }

            // Create controller
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            // KeyList order fixes which key each control code index in KeyPressed and KeyReleased
            // refers to.
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);
            
            
            // Both attributes are optional. If either is missing, its array stays null, which
            // IsKeyDisabled treats as no restriction.
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "allowGameSelectKeys"))
            {
                allowedGameSelectKeys = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Controller"), "allowGameSelectKeys"), ",");
            }
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "disableControlKeys"))
            {
                disabledControlKeys = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Controller"), "disableControlKeys"), ",");
            }

            // Finished
            return true;
        }

        /// <summary>
        /// Called from Run at the end of a frame when a reset is pending. It restores the power-on
        /// bank for each banking type, so a game restarts from the same ROM view that Initialize
        /// set up.
        /// </summary>
        private void Reset()
        {
            gameStarted = false;

            switch(banking)
            {
                case BANKING_1x4K:
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM, 1024, 3072);
                    break;
                case BANKING_1x2K:
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM, (uint)(activeBank * ROM_CARTRIDGE_BANK_SIZE), ROM_CARTRIDGE_BANK_SIZE);
                    break;
                case BANKING_2x2K:
                    activeBank = 1;
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM, (uint)(activeBank * ROM_CARTRIDGE_BANK_SIZE), ROM_CARTRIDGE_BANK_SIZE);
                    break;
                case BANKING_4x2K:
                    activeBank = 3;
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM, (uint)(activeBank * ROM_CARTRIDGE_BANK_SIZE), ROM_CARTRIDGE_BANK_SIZE);
                    break;
                case BANKING_4x3K:
                    activeBank = 3;
                    memory.WriteArray(ROM_CARTRIDGE_START, programROM, (uint)(activeBank * 3072), ROM_CARTRIDGE_BANK_SIZE + 1024);
                    break;
            }

            // The CPU state change is requested before the VDC is reset. The flag is cleared last
            // so the reset runs once per request.
            cpu.ChangeState(1);
            vdc.Reset();

            resetButtonPressed = false;
        }

        // Control timer
        public override double GetCurrentTimeMS()
        {
            // Before Initialize there is no CPU, so the timer reads 0. On NTSC, 358980 / 1000 =
            // 358.98 cycles per ms, so 717960 cycles gives 2000 ms.
            if (cpu == null)
                return 0;

            return ((double)cpu.totalCyclesSpent / ((double)CPU_CLOCK / 1000d));
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
                return "";

            // Reports the raw running cycle total as text, or an empty string before the CPU
            // exists.
            return cpu.totalCyclesSpent.ToString();
        }
        
        public override List<Control> GetControls(int index)
        {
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

        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(reset);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // Maps an option to its 1-based position in GetOptions. An option not in the list
            // gives IndexOf −1, then 0, which matches no case.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1:
                    reset.Pressed = true;
                    break;
            }
            return;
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
                    reset.Pressed = false;
                    // Only the release arms the reset. Run performs it after the current frame, so
                    // the reset happens once per press-release, not while the button is held.
                    resetButtonPressed = true;
                    break;
            }
            return;
        }

        // ----------------------------------- DEBUGGER FUNCTIONS -------------------------------

        public void GetMemoryDump(List<ProgramLine> programCode)
        {
            // Writes a header row, then one row per 16 bytes of the 128-byte RAM, which gives 8
            // rows labelled $00, $10 … $70.
            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = "-- EXTERNAL RAM --";
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            const int bytesPerLine = 16;
            for (int i = 0; i < RAM_AMOUNT; i++)
            {
                // A new row starts at each multiple of 16. The following bytes are appended to the
                // row created most recently.
                if ((i % bytesPerLine) == 0)
                {
                    line = new ProgramLine();
                    line.Location = '$' + i.ToString("X2");
                    line.Instruction = "                ";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Add(line);
                }

                // Each byte is added as two hex digits plus a space in the Comment column, so a
                // full row holds 48 characters.
                line.Comment = line.Comment + ram[i].ToString("X2") + " ";
            }
        }

        /// <summary>
        /// Disassembles the 1K BIOS, then the cartridge window from $0400. The window is 2048
        /// bytes, or 3072 for the 1x4K and 4x3K layouts, which map 3K there. CPU, device and VDC
        /// memory dumps are appended in that order.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // Print System BIOS code
            cpu.Disassemble(programCode, ROM_SYSTEM_START, ROM_SYSTEM_START + ROM_SYSTEM_AMOUNT, "------ BIOS ------",
                ROM_CARTRIDGE_START, (uint)(ROM_CARTRIDGE_BANK_SIZE + (((banking == BANKING_1x4K) || (banking == BANKING_4x3K)) ? 1024 : 0)),
                "---- CARTRIDGE ---");

            // Print cartridge code
            Disassemble(programCode);

            // Print Intel 8048 RAM
            ((Intel_8048)cpu).GetMemoryDump(programCode);

            // Print device RAM
            GetMemoryDump(programCode);

            // Print VDC RAM
            vdc.GetMemoryDump(programCode);

            // Enabled program codes to be changed (for breakpoint updating)
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                int address = Text.HexToDec(line.location, "$");
            }
        }

        /// <summary>
        /// Always reports the listing as changed, so the debugger rebuilds it every time it asks.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            return true;
        }

        // ----------------------------------- DEBUGGER STATUS FUNCTIONS -------------------------------
        public override string GetDebugTitle()
        {
            // Unbanked layouts show only "Cartridge". Banked ones show the 1-based active bank
            // over the ROM length divided by 2048. For example, 4x3K on bank 3 of a 12288-byte ROM
            // reads "Bank: 4/6".
            switch (banking)
            {
                case BANKING_1x4K:
                case BANKING_1x2K:
                    return "Cartridge";
                case BANKING_2x2K:
                case BANKING_4x2K:
                case BANKING_4x3K:
                    return "Cartridge - Bank: " + (activeBank + 1) + "/" + (programROM.Length / ROM_CARTRIDGE_BANK_SIZE);
            }
            return "";
        }

        /// <summary>
        /// With a snapshot, a second instance is loaded from it, and each Status flag marks a value
        /// that differs from the live machine. Without one, the comparison instance is dropped and
        /// every Status is false.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                // The comparison instance is built once, without a cartridge, and reused for later
                // snapshots until a call without a snapshot clears it.
                if (checkState == null)
                {
                    checkState = new Magnavox_Odyssey_2(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;

            switch (index)
            {
                // Index 0 is the CPU, 1 is the device lines plus VDC group 0, and 2 and 3 are VDC
                // groups 1 and 2. Other indexes return false.
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1:
                    dataBlock[0].Data = "EXT RAM bus";
                    // Bus lines are active-low, so a clear port 1 bit reads "On": $10 for the
                    // external RAM bus and $08 for the VDC bus. Copy mode, bit $40, is "On" when
                    // set. dataBlock needs at least three entries.
                    dataBlock[0].Value = BitLogic.IsSet(0x10, ((Intel_8048)cpu).port1) ? "Off" : "On";
                    dataBlock[0].Status = checkState == null ? false : BitLogic.IsSet(0x10, ((Intel_8048)cpu).port1) != BitLogic.IsSet(0x10, ((Intel_8048)checkState.cpu).port1);

                    dataBlock[1].Data = "VDC RAM bus";
                    dataBlock[1].Value = BitLogic.IsSet(0x08, ((Intel_8048)cpu).port1) ? "Off" : "On";
                    dataBlock[1].Status = checkState == null?false:BitLogic.IsSet(0x08, ((Intel_8048)cpu).port1)!=BitLogic.IsSet(0x08, ((Intel_8048)checkState.cpu).port1);

                    dataBlock[2].Data = "Copy mode";
                    dataBlock[2].Value = BitLogic.IsSet(0x40, ((Intel_8048)cpu).port1) ? "On" : "Off";
                    dataBlock[2].Status = checkState == null ? false : BitLogic.IsSet(0x40, ((Intel_8048)cpu).port1) != BitLogic.IsSet(0x40, ((Intel_8048)checkState.cpu).port1);

                    // The same list is passed on to the VDC, which fills its own entries for group
                    // 0.
                    return vdc.GetStatus(dataBlock, checkState != null ? checkState.vdc : null, 0);
                case 2:
                    return vdc.GetStatus(dataBlock, checkState != null ? checkState.vdc : null, 1);
                case 3:
                    return vdc.GetStatus(dataBlock, checkState != null ? checkState.vdc : null, 2);
            }
            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "Intel 8048";
                case 1:
                    return "Device";
                case 2:
                    return "Intel VDC8244";
                case 3:
                    return "Intel VDC8244";
            }
            return "";
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        // ----------------------------------- STATUS FUNCTIONS -------------------------------

        public override string GetStatus()
        {
            // Returns null when no sound object exists. Otherwise it builds tab-separated TEXT and
            // BAR lines with one column per sound channel.
            if (sound == null)
                return null;

            string status = "";


            // Sound
            status += "TEXT:SOUND" + "" + "\t\t\t\t\t\t\t\t\t\t" + "\n";
            status+="TEXT:";
            for (int i = 0; i < sound.channel.Count; i++)
                status += sound.channel[i].GetEventCount()+"\t";
            status+="\nBAR:";
            // The invariant culture keeps a dot as the decimal separator, so the tab and comma
            // based status format is not broken by locale.
            for (int i = 0; i < sound.channel.Count; i++)
                status += Math.Abs(sound.channel[i].lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t"; // Do not use "," as decimal divisor
            status += "\nTEXT:";
            // Channel 0 seeds the minimum, so at least one channel must exist.
            double time = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
                if (sound.channel[i].playedTime < time)
                    time = sound.channel[i].playedTime;
            // Played times are shown relative to the slowest channel, padded to three digits. For
            // example, times 105.7 and 100.2 print "005" and "000".
            for (int i = 0; i < sound.channel.Count; i++)
                status += ((int)(sound.channel[i].playedTime - time)).ToString("D3") + "\t";

            return status;
        }

        // -------------------------------------- SNAPSHOT ---------------------------

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // A snapshot is accepted only when both header bytes match this device's ID and
            // release.
            return (deviceID == DEVICE_ID) && (release == RELEASE);
        }

        /// <summary>
        /// The layout is ID, release, RAM, active bank, game-started flag, then CPU, memory, VDC,
        /// display and sound. SetSnapshot must read in exactly this order. banking is not stored;
        /// it keeps the value Initialize derived from the cartridge.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool ok = false;

            // Header
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            // Self
            snapshot.Write(ram);
            snapshot.Write(activeBank);
            snapshot.Write(gameStarted);

            // Short-circuit evaluation stops at the first part that fails, and the remaining parts
            // are not written. The snapshot is closed either way.
            if (cpu.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && vdc.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                ok = true;

            snapshot.Close();

            return ok;
        }

        /// <summary>
        /// The header bytes are read only to advance past them. Validation is left to
        /// CheckSnapshot.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool ok = false;

            // Header
            snapshot.ReadByte();  // DEVICE_ID
            snapshot.ReadByte();  // RELEASE

            // Self
            snapshot.ReadBytes(ram);
            // The field order mirrors GetSnapshot. Reading in any other order would misalign every
            // later part.
            activeBank = snapshot.ReadInt();
            gameStarted = snapshot.ReadBoolean();

            // As in GetSnapshot, the first failing part stops the rest from loading, and false is
            // returned after closing.
            if (cpu.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && vdc.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                ok = true;

            snapshot.Close();

            return ok;
        }

        // -------------------------------------- INHERITED MEMORY AND PORT HANDLING ---------------------------

        public override byte Memory_Read(uint location)
        {
            // Port 1 selects the source, all active-low. With bits $08 and $40 both clear the VDC
            // answers. Otherwise, with $10 clear, RAM answers: for example, port 1 = $E7 has $08
            // and $10 clear but $40 set, so the read comes from RAM. If none of the branches
            // supply a value, the result is 0.
            if (!BitLogic.IsSet(8, ((Intel_8048)cpu).port1) && !BitLogic.IsSet(64, ((Intel_8048)cpu).port1))
            {
                return vdc.Read(location);
            }
            else if ((!BitLogic.IsSet(16, ((Intel_8048)cpu).port1)))
            {
               // Only the first 128 addresses hold RAM. Higher locations fall through and read 0.
               if (location < RAM_AMOUNT) // Internal RAM
                    return ram[(int)location];
            }
            else if ((!BitLogic.IsSet(32, ((Intel_8048)cpu).port1)))
            {
                // This branch applies when $20 is clear and both the VDC and RAM paths are
                // deselected. It only logs and returns 0.
                Console.WriteLine("Error: no VideoPac+ support");
            }
            else
            {
                // Only 1x4K cartridges are readable as data here, and only while port1 bit 1 is
                // set. The low four bits of port 2 give the high bits of the index into programROM
                // and the bus address gives the low byte. For example, port2 = $0C and location $34 reads
                // programROM[$0C34].
                if ((banking == BANKING_1x4K) && (BitLogic.IsSet(2, ((Intel_8048)cpu).port1)))
                    return programROM[((((Intel_8048)cpu).port2 << 8) & 0x0F00) + ((int)location & 0xFF)];
            }

            return 0;
        }

        public override void Memory_Write(uint location, byte val)
        {
            // Writes reach the VDC whenever $08 is clear, even with $40 set. So with copy mode on,
            // a read comes from RAM while a write goes to the VDC. Writes that match neither
            // branch are dropped.
            if (!BitLogic.IsSet(8, ((Intel_8048)cpu).port1))
            {
                vdc.Write(location, val);
            }
            else if ((!BitLogic.IsSet(16, ((Intel_8048)cpu).port1)) && (BitLogic.IsSet(64, ((Intel_8048)cpu).port1) == false))
            {
                if (location < RAM_AMOUNT) // Internal RAM
                    ram[(int)location] = val;
                else
                {
                    // Writes past the 128 bytes of RAM go to the voice output, but only when the
                    // VDC reports voice enabled.
                    if (vdc.voice)
                        vdc.Voice(location, val);
                }
            }
        }

        /// <summary>
        /// Called before the CPU reads a port, so the device can place fresh input on the bus or in
        /// port 2. Index 1 needs no preparation.
        /// </summary>
        public override void Port_Reading(uint index)
        {
            switch (index)
            {
                case 0: // Handle controller status
                    // Joystick data is put on the bus only while port 1 bits $08 and $10 are both
                    // set, which deselects VDC and RAM. Otherwise the bus is left unchanged.
                    if ((BitLogic.IsSet(8, ((Intel_8048)cpu).port1)) && (BitLogic.IsSet(16, ((Intel_8048)cpu).port1)))
                    {
                        byte val = 255;

                        // With port 1 bit $04 set, no stick is scanned and the bus reads $FF.
                        if (BitLogic.IsSet(4, ((Intel_8048)cpu).port1) == false)
                        {
                            // The low two bits of port 2 choose which player's stick is read.
                            int playerIndex = ((Intel_8048)cpu).port2 & 0x03;
                            // The five bits are active-low, as each condition is true only while
                            // the input is not held. In merged mode an input counts as pressed if
                            // either player holds it.
                            if (controller.merged)
                            {
                                val = (byte)BitLogic.SetBit(0x01, (!controller.player[0].up && !controller.player[1].up), val); // 1 = joy 1
                                val = (byte)BitLogic.SetBit(0x02, (!controller.player[0].right && !controller.player[1].right), val); // 2 = joy 2
                                val = (byte)BitLogic.SetBit(0x04, (!controller.player[0].down && !controller.player[1].down), val); // 4 = joy 3
                                val = (byte)BitLogic.SetBit(0x08, (!controller.player[0].left && !controller.player[1].left), val); // 8 = joy 4
                                val = (byte)BitLogic.SetBit(0x10, (!controller.player[0].button1 && !controller.player[1].button1), val); // 16 = switches and paddle buttons
                            }
                            else
                            {
                                val = (byte)BitLogic.SetBit(0x01, !controller.player[playerIndex].up, val); // 1 = joy 1
                                val = (byte)BitLogic.SetBit(0x02, !controller.player[playerIndex].right, val); // 2 = joy 2
                                val = (byte)BitLogic.SetBit(0x04, !controller.player[playerIndex].down, val); // 4 = joy 3
                                val = (byte)BitLogic.SetBit(0x08, !controller.player[playerIndex].left, val); // 8 = joy 4
                                val = (byte)BitLogic.SetBit(0x10, !controller.player[playerIndex].button1, val); // 16 = switches and paddle buttons
                            }
                        }

                        ((Intel_8048)cpu).bus = val;
                    }
                    break;
                case 1:
                    break;
                case 2: // Handle keyboard status
                    if (BitLogic.IsSet(4, ((Intel_8048)cpu).port1) == false)
                    {                            
                        // The low three bits of port 2 pick the keyboard row, and GetKeyDown
                        // returns the pressed column or −1.
                        int row= ((Intel_8048)cpu).port2 & 0x07;
                        int key = GetKeyDown(row);
                        // With no key, the upper nibble is set to $F0. A found key clears bit $10
                        // and stores the inverted column in bits 5–7. For example, column 2 gives
                        // 2 ^ 7 = 5, and 5 << 5 = $A0, so port 2 becomes $A0 plus its low nibble.
                        if (key == -1)
                        {
                            ((Intel_8048)cpu).port2 |= 0xF0;
                        }
                        else
                        {
                            ((Intel_8048)cpu).port2 &= 0x0F;
                            ((Intel_8048)cpu).port2 |= (byte)(((key ^ 0x07) << 5) & 0xF0);
                        }
                    }
                    else
                    {
                        ((Intel_8048)cpu).port2 |= 0xF0;
                    }
                    break;
            }

            return;
        }

        /// <summary>
        /// Index 3 returns 1 only when voice is enabled and more than one wave file is loaded.
        /// Index 4 returns 1 during horizontal or vertical blank. Everything else returns 0.
        /// </summary>
        public override byte Port_Read(uint index)
        {
            switch (index)
            {
                // Reading
                case 3:
                    if (vdc.voice)
                    {
                        if (sound.waveFiles.Count > 1)
                            return 0x01;
                        else
                            return 0x00;
                    }
                    break;
                case 4:
                    return (byte)((vdc.IsHorizontalBlank() || vdc.IsVerticalBlank()) ? 1 : 0);
            }
            return 0;
        }

        // Writing
        public override void Port_Writing(uint index)
        {
            // Only port 1 writes matter. They switch cartridge banks, and the 1x2K and 1x4K
            // layouts ignore them.
            switch (index)
            {
                case 0:
                    break;
                case 1:
                    // The low bits of port 1 give the bank number: one bit for 2x2K and two bits
                    // for the four-bank layouts.
                    byte val = ((Intel_8048)cpu).port1;
                    switch (banking)
                    {
                        case BANKING_2x2K:
                        {
                            int n = val & 0x01;
                            // The copy is skipped when the bank is unchanged, because port 1 is
                            // also written for other purposes such as bus selection.
                            if (n == activeBank)
                                break;

                            activeBank = n;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 2048),
                                ROM_CARTRIDGE_BANK_SIZE);
                            break;
                        }
                        case BANKING_4x2K:
                        {
                            int n = val & 0x03;
                            if (n == activeBank)
                                break;

                            activeBank = n;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 2048),
                                ROM_CARTRIDGE_BANK_SIZE);
                            break;
                        }
                        // 3K banks use a 3072-byte stride. Bank 2 copies ROM offset 6144, 3072
                        // bytes long, into $0400–$0FFF.
                        case BANKING_4x3K:
                        {
                            int n = val & 0x03;
                            if (n == activeBank)
                                break;

                            activeBank = n;
                            memory.WriteArray(0x0400, programROM, (uint) (activeBank * 3072),
                                ROM_CARTRIDGE_BANK_SIZE + 1024);
                            break;
                        }
                    }
                    break;
                case 2:
                    break;
            }

            return;
        }

        // -------------------------------------- MORE FUNCTIONS ---------------------------

        public bool IsBackgroundLuminanceEnabled()
        {
            // Port 1 bit $80 clear means the background luminance is on.
            return ((((Intel_8048)cpu).port1 & 0x80) == 0);
        }

        // Used by VDC-8244 to increase timer
        public void NewLine(bool verticalBlank)
        {
            // The timer advances once per visible line, and only while the CPU is in timer mode 2.
            // Lines in vertical blank are skipped.
            if ((!verticalBlank) && (((Intel_8048)cpu).timerMode == 2))
                ((Intel_8048)cpu).IncreaseTimer();
        }

        // ---------------------------------- KEYBOARD ----------------------------
        // Check if key is disabled because it not an allowed key for game selection or it is a disabled control key
        private bool IsKeyDisabled(Keys key)
        {
            // If game is not started, only the allowed keys for starting a game is allowed
            if (!gameStarted)
            {
                // Before the game starts, a configured list admits only keys whose Keys name
                // appears in it. The disabled control keys are not consulted yet.
                if (allowedGameSelectKeys != null)
                {
                    if (!allowedGameSelectKeys.Contains(key.ToString()))
                        return true;
                }
                
                // Without a select-key list, every key is allowed before the game starts.
                return false;
            }

            // Check if key is disabled on controllers
            if (disabledControlKeys != null)
            {
                // After the game starts, a key is blocked if it is the one the settings assign to
                // a listed command for player 1 or player 2.
                for (int i = 0; i < disabledControlKeys.Length; i++)
                {
                    // Unknown tokens match no case and block nothing.
                    switch (disabledControlKeys[i])
                    {
                        case "left1":
                            if (Settings.Controls_GetKey(Controller.Command.LEFT, 1) == key)
                                return true;
                            break;
                        case "right1":
                            if (Settings.Controls_GetKey(Controller.Command.RIGHT, 1) == key)
                                return true;
                            break;
                        case "up1":
                            if (Settings.Controls_GetKey(Controller.Command.UP, 1) == key)
                                return true;
                            break;
                        case "down1":
                            if (Settings.Controls_GetKey(Controller.Command.DOWN, 1) == key)
                                return true;
                            break;
                        case "button1":
                            if (Settings.Controls_GetKey(Controller.Command.BUTTON1, 1) == key)
                                return true;
                            break;
                        case "left2":
                            if (Settings.Controls_GetKey(Controller.Command.LEFT, 2) == key)
                                return true;
                            break;
                        case "right2":
                            if (Settings.Controls_GetKey(Controller.Command.RIGHT, 2) == key)
                                return true;
                            break;
                        case "up2":
                            if (Settings.Controls_GetKey(Controller.Command.UP, 2) == key)
                                return true;
                            break;
                        case "down2":
                            if (Settings.Controls_GetKey(Controller.Command.DOWN, 2) == key)
                                return true;
                            break;
                        case "button2":
                            if (Settings.Controls_GetKey(Controller.Command.BUTTON1, 2) == key)
                                return true;
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the column 0–7 of the first enabled, pressed key in the given row, checked in
        /// the listed order. When several keys in a row are held, the earliest check wins. Rows
        /// outside 0–5 return −1.
        /// </summary>
        public int GetKeyDown(int row)
        {
            switch (row)
            {
                case 0:
                    if (keyboard.IsKeyPressed(Keys.D0)&&!IsKeyDisabled(Keys.D0)) return 0;
                    if (keyboard.IsKeyPressed(Keys.D1)&&!IsKeyDisabled(Keys.D1)) return 1;
                    if (keyboard.IsKeyPressed(Keys.D2)&&!IsKeyDisabled(Keys.D2)) return 2;
                    if (keyboard.IsKeyPressed(Keys.D3)&&!IsKeyDisabled(Keys.D3)) return 3;
                    if (keyboard.IsKeyPressed(Keys.D4)&&!IsKeyDisabled(Keys.D4)) return 4;
                    if (keyboard.IsKeyPressed(Keys.D5)&&!IsKeyDisabled(Keys.D5)) return 5;
                    if (keyboard.IsKeyPressed(Keys.D6)&&!IsKeyDisabled(Keys.D6)) return 6;
                    if (keyboard.IsKeyPressed(Keys.D7)&&!IsKeyDisabled(Keys.D7)) return 7;
                    break;
                case 1:
                    // Row 1 has no keys in columns 2 and 3, so those values never come back for
                    // this row.
                    if (keyboard.IsKeyPressed(Keys.D8)&&!IsKeyDisabled(Keys.D8)) return 0;
                    if (keyboard.IsKeyPressed(Keys.D9)&&!IsKeyDisabled(Keys.D9)) return 1;
                    if (keyboard.IsKeyPressed(Keys.Space)&&!IsKeyDisabled(Keys.Space)) return 4;
                    if (keyboard.IsKeyPressed(Keys.OemQuestion)&&!IsKeyDisabled(Keys.OemQuestion)) return 5;
                    if (keyboard.IsKeyPressed(Keys.L)&&!IsKeyDisabled(Keys.L)) return 6;
                    if (keyboard.IsKeyPressed(Keys.P)&&!IsKeyDisabled(Keys.P)) return 7;
                    break;
                case 2:
                    if (keyboard.IsKeyPressed(Keys.OemPlus)&&!IsKeyDisabled(Keys.OemPlus)) return 0;
                    if (keyboard.IsKeyPressed(Keys.W)&&!IsKeyDisabled(Keys.W)) return 1;
                    if (keyboard.IsKeyPressed(Keys.E)&&!IsKeyDisabled(Keys.E)) return 2;
                    if (keyboard.IsKeyPressed(Keys.R)&&!IsKeyDisabled(Keys.R)) return 3;
                    if (keyboard.IsKeyPressed(Keys.T)&&!IsKeyDisabled(Keys.T)) return 4;
                    if (keyboard.IsKeyPressed(Keys.U)&&!IsKeyDisabled(Keys.U)) return 5;
                    if (keyboard.IsKeyPressed(Keys.I)&&!IsKeyDisabled(Keys.I)) return 6;
                    if (keyboard.IsKeyPressed(Keys.O)&&!IsKeyDisabled(Keys.O)) return 7;
                    break;
                case 3:
                    if (keyboard.IsKeyPressed(Keys.Q)&&!IsKeyDisabled(Keys.Q)) return 0;
                    if (keyboard.IsKeyPressed(Keys.S)&&!IsKeyDisabled(Keys.S)) return 1;
                    if (keyboard.IsKeyPressed(Keys.D)&&!IsKeyDisabled(Keys.D)) return 2;
                    if (keyboard.IsKeyPressed(Keys.F)&&!IsKeyDisabled(Keys.F)) return 3;
                    if (keyboard.IsKeyPressed(Keys.G)&&!IsKeyDisabled(Keys.G)) return 4;
                    if (keyboard.IsKeyPressed(Keys.H)&&!IsKeyDisabled(Keys.H)) return 5;
                    if (keyboard.IsKeyPressed(Keys.J)&&!IsKeyDisabled(Keys.J)) return 6;
                    if (keyboard.IsKeyPressed(Keys.K)&&!IsKeyDisabled(Keys.K)) return 7;
                    break;
                case 4:
                    if (keyboard.IsKeyPressed(Keys.A)&&!IsKeyDisabled(Keys.A)) return 0;
                    if (keyboard.IsKeyPressed(Keys.Z)&&!IsKeyDisabled(Keys.Z)) return 1;
                    if (keyboard.IsKeyPressed(Keys.X)&&!IsKeyDisabled(Keys.X)) return 2;
                    if (keyboard.IsKeyPressed(Keys.C)&&!IsKeyDisabled(Keys.C)) return 3;
                    if (keyboard.IsKeyPressed(Keys.V)&&!IsKeyDisabled(Keys.V)) return 4;
                    if (keyboard.IsKeyPressed(Keys.B)&&!IsKeyDisabled(Keys.B)) return 5;
                    if (keyboard.IsKeyPressed(Keys.M)&&!IsKeyDisabled(Keys.M)) return 6;
                    if (keyboard.IsKeyPressed(Keys.OemPeriod)&&!IsKeyDisabled(Keys.OemPeriod)) return 7;
                    break;
                case 5:
                    if (keyboard.IsKeyPressed(Keys.OemMinus)&&!IsKeyDisabled(Keys.OemMinus)) return 0;
                    if (keyboard.IsKeyPressed(Keys.OemOpenBrackets)&&!IsKeyDisabled(Keys.OemOpenBrackets)) return 1;
                    if (keyboard.IsKeyPressed(Keys.OemCloseBrackets)&&!IsKeyDisabled(Keys.OemCloseBrackets)) return 2;
                    if (keyboard.IsKeyPressed(Keys.OemTilde)&&!IsKeyDisabled(Keys.OemTilde)) return 3;
                    if (keyboard.IsKeyPressed(Keys.Y)&&!IsKeyDisabled(Keys.Y)) return 4;
                    if (keyboard.IsKeyPressed(Keys.N)&&!IsKeyDisabled(Keys.N)) return 5;
                    if (keyboard.IsKeyPressed(Keys.Back)&&!IsKeyDisabled(Keys.Back)) return 6;
                    if (keyboard.IsKeyPressed(Keys.Enter)&&!IsKeyDisabled(Keys.Enter)) return 7;
                    break;
            }
            // −1 makes Port_Reading report no key by setting all of port 2's upper nibble.
            return -1;
        }
        
        // -------------------------------------- MAIN ---------------------------

        public override void Update()
        {
        }

        /// <summary>
        /// Runs whole instructions until the frame budget of 5983 (NTSC) or 7929 (PAL) cycles is
        /// used up. The last instruction may overrun the budget, and the overrun is not carried
        /// into the next frame.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
                return false;

            int cyclesForFrame = vdc.ntsc ? 5983 : 7929;
                
            // The VDC is advanced by exactly the cycles each instruction used, which keeps video
            // timing and its line callbacks in step with the CPU.
            while(cyclesForFrame>0)
            {
                if (!cpu.Run())
                    return false;
                // Reaching $0408 marks the game as started for key filtering. Reset clears it
                // again.
                if (cpu.ProgramCounter() == 0x0408)
                    gameStarted = true;
                cyclesForFrame -= cpu.cyclesSpent;
                vdc.Run(cpu.cyclesSpent);
            }

            // A reset requested during the frame is applied only here, between frames.
            if (resetButtonPressed)
                Reset();

            return true;
        }

        /// <summary>
        /// Same frame loop as Run, but it may stop early at a breakpoint, and it does not apply a
        /// pending reset.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            int cyclesForFrame = vdc.ntsc ? 5983 : 7929;

            while (cyclesForFrame > 0)
            {
                if (!cpu.Run())
                    return false;
                if (cpu.ProgramCounter() == 0x0408)
                    gameStarted = true;
                cyclesForFrame -= cpu.cyclesSpent;
                vdc.Run(cpu.cyclesSpent);

                // Breaks are checked only when the CPU state moves to or from 32 with nothing else
                // pending. An early break leaves the rest of the frame's cycles unspent.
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
            return true; // everything ok
        }
    }
}
