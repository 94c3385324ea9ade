/*
 * Emulates an Atari Lynx handheld by tying a WDC65C02 CPU, the SUZY and MIKEY chips and a 64K
 * address space to a cartridge ROM and an embedded BIOS. Initialize loads the BIOS into a 1K side
 * buffer (memory2) and then maps the SUZY, MIKEY, ROM and vector regions into main memory. Writes
 * to MAPCTL remap those regions at run time by exchanging them with memory2. Run and Debug step
 * the CPU and charge the MIKEY clock until one frame's budget of MIKEY cycles is spent. The
 * cartridge is read through a shifted segment address plus a wrapping counter, and all of this
 * state is saved and restored in a fixed order through snapshots.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

using Pantheon;
using Pantheon.Utils;
using System.IO;

namespace Pantheon.Emulators
{
    public class Atari_Lynx : Device
    {
        /// <summary>
        /// Written first in every snapshot; CheckSnapshot rejects any snapshot whose ID or release
        /// byte differs from these two.
        /// </summary>
        const byte DEVICE_ID = 0x05;
        const byte RELEASE = 0x02;

        public const int CPU_CLOCK = 4032000;
        public const int MIKEY_CLOCK = 16027200;
        /// <summary>
        /// One frame's budget in MIKEY cycles: 267120 * 60 = 16027200, so a frame at MIKEY_CLOCK
        /// lasts exactly 1/60 s, matching FRAME_TIME_MS.
        /// </summary>
        public const int MIKEY_CYCLES_PER_FRAME = 267120;

        public const int CPU_READWRITE_CYCLES = 5;
        public const int DMA_READWRITE_CYCLES = 4;
        public const int SPRITE_READWRITE_CYCLES = 3;

        const uint MEMORY_START = 0x0000, MEMORY_AMOUNT = 0x10000; // 64K
        const uint RAM_START = 0x0000, RAM_AMOUNT = 0x0FE00; // 65024
        const uint ROM_SYSTEM_START = 0x0FE00, ROM_SYSTEM_AMOUNT = 0x200; // 512
        /// <summary>
        /// This is eight bytes short of ROM_SYSTEM_AMOUNT, so 0xFFF8..0xFFFF are never exchanged
        /// with the ROM region. RESERVED and MAPCTL therefore always stay in main memory, and the
        /// last six bytes are handled by the vector exchange instead.
        /// </summary>
        const uint ROM_SWITCHABLE_AMOUNT = 0x1f8; // 504
        public const uint SUZY_START = 0xFC00, SUZY_AMOUNT = 0x100;
        public const uint MIKEY_START = 0xFD00, MIKEY_AMOUNT = 0x100;
        public const uint MAPCTL = 0xFFF9;
        public const uint RESERVED = 0xFFF8;

        /// <summary>
        /// Size of the cartridge image header; Cart_Read and Cart_Write add it so cart addresses
        /// start after the header.
        /// </summary>
        uint LNX_HEADER = 0x40;

        public bool suzySpace_Enabled = false;
        public bool mikeySpace_Enabled = false;
        public bool romSpace_Enabled = false;
        public bool vectorSpace_Enabled = false;

        public byte cart_ShiftedAddress = 0;
        public int cart_CountedAddress = 0;
        public int cart_SegmentSize = 0;

        public Memory memory2;
        public SUZY suzy;
        public MIKEY mikey;

        public Option restart, pause, option1, option2;

        /// <summary>
        /// Last flag values seen by IsProgramCodeDirty, so each remap is reported only once.
        /// </summary>
        private bool prevSuzySpace_Enabled = false;
        private bool prevMikeySpace_Enabled = false;
        private bool prevRomSpace_Enabled = false;
        private bool prevVectorSpace_Enabled = false;

        /// <summary>
        /// Lazily built second machine with a snapshot loaded into it; GetDataBlock compares live
        /// values against it.
        /// </summary>
        private Atari_Lynx checkState = null;
        /// <summary>
        /// Saved by DisableMemorySpace and restored by ReenableMemorySpace, so those two calls must
        /// be paired.
        /// </summary>
        private bool suzySpace_WasEnabled = false;
        private bool mikeySpace_WasEnabled = false;
        private bool romSpace_WasEnabled = false;
        private bool vectorSpace_WasEnabled = false;

        public Atari_Lynx(XmlElement programElem) : base(programElem)
        {
            FRAME_TIME_MS = 1000.0 / 60;

            restart = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Restart", "Restart button");
            pause = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Pause", "Pause button");
            option1 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Option 1", "Option 1 button");
            option2 = new Option(this, Option.Type.BUTTON, Option.Status.RELEASED, "Option 2", "Option 2 button");
        }

        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM)) return false;

            // Main 64K address space, plus a 1K side buffer laid out as SUZY at 0x000, MIKEY at
            // 0x100, ROM at 0x200 and vectors at 0x3FA; EnableMemorySpace exchanges these with
            // main memory.
            memory = new Memory(this, MEMORY_AMOUNT, true);
            memory2 = new Memory(this, 0x400, true);

            if (programROM != null)
            {
                try
                {
                    // copy BIOS
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Atari_Lynx.rom");
                    biosROM = new byte[stream.Length];
                    stream.Read(biosROM, 0, (int)stream.Length);
                    // The BIOS goes into memory2 at 0x200 and the range 0x200..0x3FF is made
                    // read-only, which covers the vector bytes at 0x3FA too. It only reaches main
                    // memory through the exchange in EnableMemorySpace.
                    memory2.WriteArray(ROM_SYSTEM_AMOUNT, biosROM);
                    memory2.SetReadOnly(ROM_SYSTEM_AMOUNT, ROM_SYSTEM_AMOUNT);
                }
                catch { return false; }

                // All four flags start false, so this call exchanges all four regions and brings
                // the BIOS into 0xFE00 onward.
                EnableMemorySpace(true, true, true, true);

                // fixing anomalies in ROMs code
                if (DOM.HasChild(programElem, "Media") && DOM.GetChildValue(programElem, "Media").ToUpper().Equals("CARTRIDGE") &&
                    DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fix"))
                {
                    byte high_strarterAddress = programROM[5];
                    // In this case the image is padded to 0x40040 bytes: the 0x40 header plus 256K
                    // of data. Bytes past the end of the original ROM read as 0x11.
                    if (high_strarterAddress == 0x04)
                    {
                        // encode missing as unused instruction
                        byte[] fix = new byte[0x40040];
                        for (int i = 0; i < fix.Length; i++) fix[i] = 0x11;
                        Array.Copy(programROM, 0, fix, 0, programROM.Length);
                        this.programROM = fix;
                    }
                }

                // Segment size is the ROM length divided by 256. For the padded 0x40040-byte
                // image, 0x40040 >> 8 = 0x400, which gives 1024-byte segments.
                cart_SegmentSize = this.programROM.Length >> 8;
            }

            // These are built even when programROM is null, so the snapshot comparison machine in
            // GetDataBlock has components without a BIOS or cartridge. SUZY and MIKEY hold
            // references to each other.
            cpu = new WDC65C02(this);
            suzy = new SUZY(this, SUZY_START);
            mikey = new MIKEY(this, MIKEY_START);
            suzy.mikey = mikey;
            mikey.suzy = suzy;

            controller = new Controller(DOM.GetChild(programElem, "Controller"));

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            if(mikey == null) return 0;

            // Converts MIKEY cycles to milliseconds by dividing by 16027.2. One frame of 267120
            // cycles gives about 16.667 ms.
            return mikey.cycle / (double)(MIKEY_CLOCK / 1000f);
        }

        public override string GetRuntimeStatus()
        {
            if (mikey == null) return "";

            return mikey.cycle.ToString();
        }

        public override List<Control> GetControls(int index)
        {
            return base.GetControls(index);
        }

        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();
            options.Add(restart);
            options.Add(pause);
            options.Add(option1);
            options.Add(option2);
            return options;
        }

        public override void OptionPressed(Option option)
        {
            // Options map to indexes 1..4 in GetOptions order; an unknown option gives IndexOf -1
            // + 1 = 0, which no case matches, so it is ignored.
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }

        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1:
                    restart.Pressed = true;
                    break;
                case 2:
                    pause.Pressed = true;
                    break;
                case 3:
                    option1.Pressed = true;
                    break;
                case 4:
                    option2.Pressed = true;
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
                    restart.Pressed = false;
                    break;
                case 2:
                    pause.Pressed = false;
                    break;
                case 3:
                    option1.Pressed = false;
                    break;
                case 4:
                    option2.Pressed = false;
                    break;
            }
        }

        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            // Annotates in layers: the CPU disassembles the whole 64K first, and then this class,
            // SUZY and MIKEY add comments to those lines.
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            suzy.Disassemble(programCode);
            mikey.Disassemble(programCode);
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int j = 0; j < programCode.Count; j++)
            {
                ProgramLine line = programCode[j];
                int address = Text.HexToDec(line.location, "$");

                // Takes the hex value that follows " $" in the instruction text and tags
                // references to the two fixed control addresses by appending to the line's
                // comment.
                uint operand = (uint)Text.FindHex(line.Instruction, " $");

                // determining comments system specific operands
                if (operand == RESERVED)
                {
                    line.Comment += "; RESERVED";
                }
                else if (operand == MAPCTL)
                {
                    line.Comment += "; MAPCTL";
                }
            }
        }

        public override bool IsProgramCodeDirty()
        {
            bool result = false;

            // Every comparison below runs even after result is set, so all four prev fields are
            // updated on every call. A flag change is therefore reported exactly once.
            if (!cpu.Program_InsidePreassembledCode()) result = true;

            if (prevVectorSpace_Enabled != vectorSpace_Enabled) result = true;
            prevVectorSpace_Enabled = vectorSpace_Enabled;

            if (prevRomSpace_Enabled != romSpace_Enabled) result = true;
            prevRomSpace_Enabled = romSpace_Enabled;

            if (prevMikeySpace_Enabled != mikeySpace_Enabled) result = true;
            prevMikeySpace_Enabled = mikeySpace_Enabled;

            if (prevSuzySpace_Enabled != suzySpace_Enabled) result = true;
            prevSuzySpace_Enabled = suzySpace_Enabled;

            return result;
        }

        public override string GetDebugTitle()
        {
            return "Cartridge";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // With a snapshot, the comparison machine is built once from the same program element
            // but with no ROM, then reloaded from the snapshot on each call. Without one, it is
            // dropped so no row is flagged as changed.
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Atari_Lynx(this.programElem);
                    checkState.Initialize((byte[])null);
                }

                checkState.SetSnapshot(snapshot);
            }
            else checkState = null;

            switch (index)
            {
                case 0: // CPU
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1: // MIKEY
                    return mikey.GetStatus(dataBlock, checkState != null ? checkState.mikey : null);
                case 2: // SUZY
                    return suzy.GetStatus(dataBlock, checkState != null ? checkState.suzy : null);
                case 3: // DEVICE
                    {
                        int i = 0;

                        // Rows are filled in a fixed order: a Memory header, the four region
                        // flags, a blank separator, then the Cart rows. A row's Status is true
                        // when its value differs from the snapshot.
                        dataBlock[i].Data = "Memory";
                        dataBlock[i].Status = true;
                        dataBlock[++i].Data = "VECTOR space";
                        dataBlock[i].Value = vectorSpace_Enabled ? "On" : "Off";
                        dataBlock[i].Status = checkState != null && vectorSpace_Enabled != checkState.vectorSpace_Enabled;
                        dataBlock[++i].Data = "ROM space";
                        dataBlock[i].Value = romSpace_Enabled ? "On" : "Off";
                        dataBlock[i].Status = checkState != null && romSpace_Enabled != checkState.romSpace_Enabled;
                        dataBlock[++i].Data = "MIKEY space";
                        dataBlock[i].Value = mikeySpace_Enabled ? "On" : "Off";
                        dataBlock[i].Status = checkState != null && mikeySpace_Enabled != checkState.mikeySpace_Enabled;
                        dataBlock[++i].Data = "SUZY space";
                        dataBlock[i].Value = suzySpace_Enabled ? "On" : "Off";
                        dataBlock[i].Status = checkState != null && suzySpace_Enabled != checkState.suzySpace_Enabled;

                        dataBlock[++i].Data = null;

                        dataBlock[++i].Data = "Cart";
                        dataBlock[i].Status = true;
                        dataBlock[++i].Data = "Size";
                        dataBlock[i].Value = programROM.Length.ToString();
                        dataBlock[i].Status = false;
                        dataBlock[++i].Data = "Address";
                        // Shown without the header offset that Cart_Read adds.
                        dataBlock[i].Value = Cart_GetActiveAddress().ToString();
                        dataBlock[i].Status = false;

                        // The rows after the cart section are filled by MIKEY's audio status, and
                        // its result is the result of this block.
                        return mikey.GetAudioStatus(dataBlock, checkState != null ? checkState.mikey : null);
                    }
                default:
                    return false;
            }
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - MOS6502";
                case 1:
                    return "MIKEY";
                case 2:
                    return "SUZY";
                case 3:
                    return "Device";
                default:
                    return "";
            }
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        public override string GetStatus()
        {
            // Without sound there is no status. Otherwise three lines are built: event counts,
            // absolute last volumes, and playing positions.
            if (sound == null) return null;

            string status = "";

            // channel events
            status += "TEXT" + ":" + "SOUND\t\t\t\t\t\t\t\t\t\t\n";
            status += "TEXT" + ":";
            for (int index = 0; index < sound.channel.Count; index++) status += sound.channel[index].GetEventCount().ToString() + "\t";
            status += "\n";

            // channel volumes
            status += "BAR" + ":";
            for (int index = 0; index < sound.channel.Count; index++) status += Math.Abs(sound.channel[index].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            status += "\n";

            // channels playing position            
            status += "TEXT" + ":";
            // Positions are shown relative to the channel that is furthest behind. For example,
            // played times of 1203.4, 1200 and 1210 print as 003, 000 and 010. This reads channel
            // 0, so sound must have at least one channel.
            double min = sound.channel[0].playedTime;
            for (int index = 1; index < sound.channel.Count; index++)
            {
                if (sound.channel[index].playedTime < min) min = sound.channel[index].playedTime;
            }
            for (int index = 0; index < sound.channel.Count; index++) status += ((int)(sound.channel[index].playedTime - min)).ToString("D3") + "\t";

            return status;
        }

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            if (deviceID != DEVICE_ID || release != RELEASE) return false;

            return true;
        }
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            // Field order here must match SetSnapshot exactly. Because of the &&, writing stops at
            // the first component that fails, but the snapshot is still closed.
            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(vectorSpace_Enabled);
            snapshot.Write(romSpace_Enabled);
            snapshot.Write(mikeySpace_Enabled);
            snapshot.Write(suzySpace_Enabled);
            snapshot.Write(cart_ShiftedAddress);
            snapshot.Write(cart_CountedAddress);

            if (cpu.GetSnapshot(snapshot)
                && suzy.GetSnapshot(snapshot) && mikey.GetSnapshot(snapshot)
                && memory.GetSnapshot(snapshot) && memory2.GetSnapshot(snapshot)
                && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
            {
                result = true;
            }

            snapshot.Close();

            return result;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            // Skips the device ID and release bytes, which CheckSnapshot validates separately.
            snapshot.ReadByte();
            snapshot.ReadByte();

            // Assigning the flags directly does not exchange memory. The region contents come back
            // from the memory and memory2 snapshots that are read afterwards.
            vectorSpace_Enabled = snapshot.ReadBoolean();
            romSpace_Enabled = snapshot.ReadBoolean();
            mikeySpace_Enabled = snapshot.ReadBoolean();
            suzySpace_Enabled = snapshot.ReadBoolean();
            cart_ShiftedAddress = snapshot.ReadByte();
            cart_CountedAddress= snapshot.ReadInt();

            if (cpu.SetSnapshot(snapshot) 
                && suzy.SetSnapshot(snapshot) && mikey.SetSnapshot(snapshot)
                && memory.SetSnapshot(snapshot) && memory2.SetSnapshot(snapshot)
                && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
            {
                result = true;
            }

            snapshot.Close();

            return result;
        }

        public override void Memory_Reading(uint location)
        {
            // Only 0xFC00 and above can hit chip registers. SUZY takes 0xFC00..0xFCFF and MIKEY
            // takes 0xFD00..0xFDFF, each only while its space is mapped; anything else is plain
            // memory.
            if (location < SUZY_START) return;

            if (suzySpace_Enabled && location < MIKEY_START)
            {
                suzy.Memory_Reading(location);
                return;
            }

            if (mikeySpace_Enabled && location >= MIKEY_START && location < ROM_SYSTEM_START)
            {
                mikey.Memory_Reading(location);
                return;
            }
        }

        public override void Memory_Writing(uint location)
        {
            if (location < SUZY_START) return;

            // MAPCTL is checked before the chip ranges. The byte already in memory is decoded, and
            // a set bit unmaps its region. For example, 0x05 turns SUZY and ROM off and leaves
            // MIKEY and the vectors on.
            if (location == MAPCTL)
            {
                byte value = memory.ReadByte(location);

                EnableMemorySpace(
                    !BitLogic.IsSet(0x01, value),
                    !BitLogic.IsSet(0x02, value),
                    !BitLogic.IsSet(0x04, value),
                    !BitLogic.IsSet(0x08, value)
                );
                return;
            }

            if (suzySpace_Enabled && location < MIKEY_START)
            {
                suzy.Memory_Writing(location);
                return;
            }

            if (mikeySpace_Enabled && location >= MIKEY_START && location < ROM_SYSTEM_START)
            {
                mikey.Memory_Writing(location);
                return;
            }
        }

        /*
        Cart memory is accessed segment by segment, the segment
        size can be 256, 512 or 1024 bytes. The cart counter is
        incremented every time the data is clocked out via $FC81.
        The cart counter is reset to zero by RESET or by low to
        high transitions to CART_SELECT_ ($08 bit 0 in address
        $FFF9).
        The low to high transitions of bit 7 in $08 (address
        $FFF9) will cause the cart address to be shifted by one
        bit (this will also clear the counter). This means that if the
        segment size is 1024, the segments (numbered 0 to 63) can
        be accessed one segment at a time by first clocking the bit
        address internally from the 12 bit segment shifter 6 times        
        */
        int Cart_GetActiveAddress()
        {
            // Same address Cart_Read uses, minus the header. For example, shifted address 3,
            // segment size 1024 and counter 10 give 3082.
            return cart_ShiftedAddress * cart_SegmentSize + cart_CountedAddress;
        }

        public void Cart_ShiftSegment(bool set)
        {
            // cart_ShiftedAddress is a byte, so bits shifted past bit 7 are lost. For example,
            // 0b101 shifted with set = true becomes 0b1011 = 11. The counter restarts at 0 for the
            // new segment.
            cart_ShiftedAddress <<= 1;
            if (set) cart_ShiftedAddress++;
            cart_CountedAddress = 0;
        }

        void Cart_IncreaseCounter()
        {
            cart_CountedAddress++;
            // Masking wraps the counter within a segment. For 1024 the mask is 0x3FF, so the
            // counter runs from 0 to 1023 and then back to 0.
            cart_CountedAddress &= (cart_SegmentSize - 1);
        }

        public byte Cart_Read()
        {
            // Reads the byte and then advances the counter, so successive reads walk through one
            // segment.
            byte result = programROM[cart_ShiftedAddress * cart_SegmentSize + cart_CountedAddress + LNX_HEADER];
            Cart_IncreaseCounter();
            return result;
        }

        public void Cart_Write(byte val)
        {
            programROM[cart_ShiftedAddress * cart_SegmentSize + cart_CountedAddress + LNX_HEADER] = val;
            Cart_IncreaseCounter();
        }

        public void EnableMemorySpace(bool suzySpace, bool mikeySpace, bool romSpace, bool vectorSpace)
        {
            // Each region is exchanged only when its flag actually changes. Repeated calls with
            // the same values are therefore no-ops and never swap contents back by mistake.
            if (suzySpace_Enabled != suzySpace)
            {
                memory.Exchange(SUZY_START, memory2, 0x000, SUZY_AMOUNT, false);
                suzySpace_Enabled = suzySpace;
            }

            if (mikeySpace_Enabled != mikeySpace)
            {
                memory.Exchange(MIKEY_START, memory2, MIKEY_AMOUNT, MIKEY_AMOUNT, false);
                mikeySpace_Enabled = mikeySpace;
            }

            if (romSpace_Enabled != romSpace)
            {
                memory.Exchange(ROM_SYSTEM_START, memory2, ROM_SYSTEM_AMOUNT, ROM_SWITCHABLE_AMOUNT, true);
                romSpace_Enabled = romSpace;
            }

            if (vectorSpace_Enabled != vectorSpace)
            {
                // Exchanges the last six bytes, 0xFFFA..0xFFFF, with memory2 0x3FA..0x3FF, which
                // lie inside the read-only BIOS copy.
                memory.Exchange(0xFFFA, memory2, 0x3FA, 0x6, true);
                vectorSpace_Enabled = vectorSpace;
            }
        }

        public void DisableMemorySpace()
        {
            // Calling this twice without ReenableMemorySpace in between overwrites the saved flags
            // with all false.
            suzySpace_WasEnabled = suzySpace_Enabled;
            mikeySpace_WasEnabled = mikeySpace_Enabled;
            romSpace_WasEnabled = romSpace_Enabled;
            vectorSpace_WasEnabled = vectorSpace_Enabled;

            EnableMemorySpace(false, false, false, false);
        }

        public void ReenableMemorySpace()
        {
            EnableMemorySpace(suzySpace_WasEnabled, mikeySpace_WasEnabled, romSpace_WasEnabled, vectorSpace_WasEnabled);
        }

        // this method is called when BIOS is running and detects that the test of the memory where the
        // snapshot will be stored is done and is trying to start the game ROM
        void LoadSnapshot()
        {
            // in case of running a snapshot
            if (mediaType == 100 && programROM != null)
            {
                // Cleared first so the load runs once and later passes through 0xFE57 do not
                // trigger it again.
                mediaType = 0;

                // The load address is big-endian in bytes 2 and 3; for example, 0x02 and 0x00 give
                // 0x0200. Bytes from offset 10 to the end are copied there, and the CPU jumps to
                // that address.
                UInt32 address = (UInt32)((UInt32)programROM[2] * 256) + (UInt32)programROM[3];
                memory.WriteArray(address, programROM, 10, programROM.Length - 10);
                cpu.ProgramCounter(address);
            }
        }

        public override void Update()
        {
            suzy.Update();
        }

        public override bool Run()
        {
            if (!base.Run()) return false;

            // Budget for one frame, counted down by MIKEY cycles. Any overshoot from the last step
            // is not carried into the next frame.
            int sliceCycle = MIKEY_CYCLES_PER_FRAME;

            if (mediaType == 100)
            {
                while (sliceCycle > 0)
                {
                    cpu.Run();
                    // While the CPU is in the WAR state, MIKEY is charged the sprite engine's
                    // cycles, capped at 16. Otherwise it is charged cyclesSpent * 5 - 4, so a
                    // 2-cycle instruction charges 6. The frame budget drops by what mikey.Run
                    // returns.
                    sliceCycle -= (int)mikey.Run(cpu.state == (uint)WDC65C02.State.WAR ? (suzy.spriteEngineCycles >= 16 ? 16 : suzy.spriteEngineCycles) : ((int)cpu.cyclesSpent * 5 - 4));
                    // Checked after every step so the load happens as soon as execution reaches
                    // 0xFE57.
                    if (cpu.ProgramCounter() == 0xFE57) LoadSnapshot();
                }
            }
            else
            {
                while (sliceCycle > 0)
                {
                    cpu.Run();
                    sliceCycle -= (int)mikey.Run(cpu.state == (uint)WDC65C02.State.WAR ? (suzy.spriteEngineCycles >= 16 ? 16 : suzy.spriteEngineCycles) : ((int)cpu.cyclesSpent * 5 - 4));
                }
            }
            return true;
        }

        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger)) return false;

            int sliceCycle = MIKEY_CYCLES_PER_FRAME;

            while (sliceCycle > 0)
            {
                cpu.Run();
                sliceCycle -= (int)mikey.Run(cpu.state == (uint)WDC65C02.State.WAR ? (suzy.spriteEngineCycles >= 16 ? 16 : suzy.spriteEngineCycles) : ((int)cpu.cyclesSpent * 5 - 4));
                if (mediaType == 100 && cpu.ProgramCounter() == 0xFE57) LoadSnapshot();

                // The debugger is asked to break either while the CPU is in state 32 with nothing
                // pending, or when a change into state 32 is pending. A break ends the frame
                // early, but the method still returns true.
                if (cpu.state == 32 && cpu.pendingState == 0)
                {
                    if (debugger.CheckBreak()) break;
                }
                else if (cpu.state != 32 && cpu.pendingState == 32)
                {
                    if (debugger.CheckBreak()) break;
                }
            }
            return true;
        }

        public override bool Terminate()
        {
            if (!base.Terminate()) return false;

            return true;
        }
    }
}
