using System;
using System.Collections.Generic;
using System.Windows.Controls;

using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Emulates the 6532 chip's input ports and interval timer. Register writes are only recorded
    /// by Memory_Writing and take effect on the next Run call, so a newly written timer value is
    /// never counted down by the cycles of the instruction that wrote it.
    /// </summary>
    public class PIA_6532
    {
        public const uint RAM_START = 0x80;
        public const uint RAM_AMOUNT = 0x80;
        public const uint SWCHA = 0x280;   // Port A data register for joysticks.  Bits: 4 = right P0, 5 = left P0, 6 = down P0, 7 = up P0, 0 = right P1, 1 = left P1, 2 = down P1, 3 = up P1.
        public const uint SWACNT = 0x281;  // Port A data direction register (DDR).  1 = OUTPUT, 0 = INPUT.
        public const uint SWCHB = 0x282;   // Port B data (console switches).  Bits: 0 = Reset, 1 = Select, 3 = Diff. Switch P0 (human = B, pro = A), 6 = Diff. Switch P1 (human = B, pro = A).
        public const uint SWBCNT = 0x283;  // Port B data direction register (DDR).  1 = OUTPUT, 0 = INPUT.
        public const uint INTIM = 0x284;   // Interval timer output.  Write to TIM1T. (8 bits)
        public const uint INSTAT = 0x285;  // Timer status.  Bits: 6 = Timer Underflow 7
        public const uint INTIM2 = 0x286;  // Interval timer output.  Write to TIM64T. (8 bits)
        public const uint INSTAT2 = 0x287; // Timer status.  Bits: 6 = Timer Underflow 7
        public const uint TIM1T = 0x284;   // Use at start of VSYNC (arg * 1).
        public const uint TIM8T = 0x285;   // Use at end of QUARTER_BOTTOM (arg * 8).
        public const uint TIM64T = 0x286;  // Use to for OverScan (arg * 64).
        public const uint TIM1024T = 0x287;// Not used in current Atari games (arg * 1024).

        public Device device;
        public Memory memory;

        /// <summary>
        /// Remaining timer cycles, scaled by timerInterval while non-negative. A negative value
        /// counts cycles since underflow. Starting at -1 means a read before any timer write
        /// returns 254 with the underflow status set.
        /// </summary>
        private Int32 timerCycles = -1;
        /// <summary>
        /// Divisor for the INTIM read. It is one of 1, 8, 64 or 1024 once a timer register has been
        /// written.
        /// </summary>
        private Int32 timerInterval = 1;
        private Boolean timerFix = false;
        private Boolean disableTIM1 = false;

        /// <summary>
        /// Only one pending write is kept. If two chip registers are written before Run, only the
        /// last location is processed.
        /// </summary>
        private Boolean registerUpdated = false;
        private UInt32 registerLocation = 0;

        // Player Steering Checks
        private Int32 steeringCheckCounter = 0;
        private Int32 steeringP0 = 0;       // 0 = Middle, 1 = Right, 2 = Left, 3 = Transition
        private Int32 steeringP1 = 0;       // 0 = Middle, 1 = Right, 2 = Left, 3 = Transition

        public PIA_6532(Device device)
        {
            this.device = device;
            this.memory = device.memory;

            timerFix = DOM.HasChild(device.programElem, "TimerFix");
            disableTIM1 = DOM.HasChild(device.programElem, "DisableTIM1");
        }

        /// <summary>
        /// Reads processing of PIA 6532
        /// </summary>
        public void Memory_Reading(UInt32 location)
        {
            // Remove offsets
            UInt32 address = location;
            // Addresses 0x280-0x2FF repeat the eight chip registers every 8 bytes. For example,
            // 0x29C folds to 0x280 + 4 = 0x284.
            if ((address >= SWCHA) && (address <= 0x2FF))
                address = SWCHA + (address % 8);

            switch (address)
            {
                case SWCHA:
                    // Input values are supplied only while every port A pin is set as input (DDR
                    // zero), or when the controller forces them. Otherwise the byte the program
                    // stored stays in memory.
                    if ((memory.ReadByte(SWACNT) == 0) || device.controller.force)
                    {
                        Byte resultByte = 0;
                        switch (device.controller.type)
                        {
                            case Controller.Type.JOYSTICK:
                                resultByte = BitLogic.GetByte(
                                    !device.controller.player[1].up,
                                    !device.controller.player[1].down,
                                    !device.controller.player[1].left,
                                    !device.controller.player[1].right,
                                    !device.controller.player[0].up,
                                    !device.controller.player[0].down,
                                    !device.controller.player[0].left,
                                    !device.controller.player[0].right);
                                break;
                            case Controller.Type.PADDLE:
                                resultByte = BitLogic.GetByte(
                                    false,
                                    false,
                                    !device.controller.player[3].button1,
                                    !device.controller.player[2].button1,
                                    false,
                                    false,
                                    !device.controller.player[1].button1,
                                    !device.controller.player[0].button1);
                                break;
                            case Controller.Type.BUTTONS:
                                resultByte = BitLogic.GetByte(
                                    false,
                                    false,
                                    !device.controller.player[1].right,
                                    !device.controller.player[1].left,
                                    false,
                                    false,
                                    !device.controller.player[0].right,
                                    !device.controller.player[0].left);
                                break;
                            // The steering position is a two-bit code, put out inverted in each
                            // player's low pair of bits.
                            case Controller.Type.STEERING:
                                resultByte = BitLogic.GetByte(
                                    ((steeringP1 & (1 << 0)) == 0), // P1 bit 0 - invert 1 for 0 for 0 = right, 1 = left
                                    ((steeringP1 & (1 << 1)) == 0), // P1 bit 1 - invert 1 for 0 for 0 = right, 1 = left
                                    false,
                                    false,
                                    ((steeringP0 & (1 << 0)) == 0), // P0 bit 0 - invert 1 for 0 for 0 = right, 1 = left
                                    ((steeringP0 & (1 << 1)) == 0), // P0 bit 1 - invert 1 for 0 for 0 = right, 1 = left
                                    false,
                                    false);
                                break;
                            case Controller.Type.LIGHTGUN:
                                resultByte = BitLogic.GetByte(
                                    false,
                                    false,
                                    false,
                                    false,
                                    device.controller.cursor.button,
                                    false,
                                    false,
                                    false);
                                break;
                        }
                        // The value is written to the address actually read, which may be a
                        // mirror, so the read that follows picks it up.
                        memory.WriteByte(location, resultByte);
                    }
                    break;
                case SWCHB:
                    {
                        Byte localByte = 0;
                        if (device is Atari_2600)
                        {
                            localByte = BitLogic.GetByte(
                                ((Atari_2600)device).reset.Released,   // bit 0: game reset switch = 0 for off, 1 for on
                                ((Atari_2600)device).select.Released,  // bit 1: game select switch = 0 for off, 1 for on
                                true,                                  // bit 2: not used, always one
                                ((Atari_2600)device).color.Enabled,    // bit 3: TV type switch = 0 for color, 1 for b/w
                                true,                                  // bit 4: NTSC switch on rear of VCS = 0 for off (2600), 1 for on (7800)

                                true,                                  // bit 5: not used, always one
                                ((Atari_2600)device).advancedDifficultyP0.Enabled,  // bit 6: right/advanced difficulty switch = 0 for amateur, 1 for pro
                                ((Atari_2600)device).advancedDifficultyP1.Enabled); // bit 7: left/advanced difficulty switch = 0 for amateur, 1 for pro
                        }
                        else
                        {
                            localByte = BitLogic.GetByte(
                                ((Atari_7800)device).reset.Released,   // bit 0: game reset switch = 0 for off, 1 for on
                                ((Atari_7800)device).select.Released,  // bit 1: game select switch = 0 for off, 1 for on
                                true,                                  // bit 2: not used, always one
                                ((Atari_7800)device).pause.Released,   // bit 3: pause switch
                                true,                                  // bit 4: NTSC switch on rear of VCS = 0 for off (2600), 1 for on (7800)

                                true,                                  // bit 5: not used, always one
                                ((Atari_7800)device).advancedDifficultyP0.Enabled,  // bit 6: right/advanced difficulty switch = 0 for amateur, 1 for pro
                                ((Atari_7800)device).advancedDifficultyP1.Enabled); // bit 7: left/advanced difficulty switch = 0 for amateur, 1 for pro
                        }
                        // The mask joins the port B DDR with 52 (0x34, bits 2, 4 and 5), which
                        // decides how the stored SWCHB bits and the switch bits are combined.
                        memory.WriteByte(location, (Byte)BitLogic.MergeBits(memory.ReadByte(SWCHB), localByte, (UInt32)(memory.ReadByte(SWBCNT) | 52)));
                    }
                    break;
                case TIM1T:
                case TIM64T:
                    // While the timer is counting, the value read is the number of intervals left.
                    // For example, after a TIM64T write of 100, timerCycles is 6400, and after 640
                    // more cycles it reads 5760 / 64 = 90.
                    if ((timerCycles >= 0) && (timerInterval != 0))
                        memory.WriteByte(location, (Byte)(timerCycles / timerInterval));
                    else
                        memory.WriteByte(location, (Byte)(255 - ((-timerCycles) % 256)));
                    break;
                // Reads at these offsets return timer status. Bit 7 (0x80) is set only while the
                // timer has underflowed.
                case (UInt32)(TIM1T + 1): // Normally TIM8T
                case (UInt32)(TIM64T + 1): // Normally TIM1024T
                    if (timerCycles < 0)
                        memory.WriteByte(location, 0x80);
                    else
                        memory.WriteByte(location, 0);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes processing of PIA 6532
        /// </summary>
        public void Memory_Writing(UInt32 location)
        {
            // The write is only noted here. RegisterUpdatCheck acts on it during Run, so the byte
            // must already be in memory when Run is called.
            if ((location >= SWCHA) && (location <= 0x2FF))
            {
                registerUpdated = true;
                registerLocation = location;
            }
        }

        /// <summary>
        /// Check updated register address
        /// </summary>
        private void RegisterUpdatCheck()
        {
            // Remove offsets
            UInt32 address = registerLocation;
            if ((address >= SWCHA) && (address <= 0x2FF))
                address = SWCHA + (address % 8);

            switch (address)
            {
                case TIM1T: // Timer Interval 1
                    // With the DisableTIM1 program option set, writes to TIM1T leave the timer
                    // unchanged.
                    if (!disableTIM1)
                    {
                        // The byte is read from the mirror address that was written, not the
                        // folded one.
                        Byte data = memory.ReadByte(registerLocation);
                        // The start value is copied to the INTIM location, and the status byte at
                        // 0x285 is cleared, so reads before the next Run see a timer that has not
                        // underflowed.
                        memory.WriteByte(TIM1T, data);
                        memory.WriteByte(TIM8T, 0);
                        timerCycles = (Int32)data;
                        timerInterval = 1;
                    }
                    break;
                case (UInt32)(TIM1T + 1): // Timer Interval 8
                    {
                        Byte data = memory.ReadByte(registerLocation);
                        memory.WriteByte(TIM1T, data);
                        memory.WriteByte(TIM8T, 0);
                        // For example, a write of 10 gives 80 cycles, which read back as 80 / 8 =
                        // 10 intervals.
                        timerCycles = (Int32)data * 8;
                        timerInterval = 8;
                    }
                    break;
                case TIM64T: // Timer Interval 64
                    {
                        Byte data = memory.ReadByte(registerLocation);
                        memory.WriteByte(TIM1T, data);
                        memory.WriteByte(TIM8T, 0);
                        timerCycles = (Int32)data * 64;
                        timerInterval = 64;
                    }
                    break;
                case (UInt32)(TIM64T + 1): // Timer Interval 1024
                    {
                        Byte data = memory.ReadByte(registerLocation);
                        memory.WriteByte(TIM1T, data);
                        memory.WriteByte(TIM8T, 0);
                        // The largest value, 255 * 1024 = 261120, fits easily in Int32.
                        timerCycles = (Int32)data * 1024;
                        timerInterval = 1024;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the steering controller positions
        /// </summary>
        public void Update()
        {
            // Steering codes only change while a steering controller is attached. Every third call
            // moves each held wheel one step.
            if (device.controller.type == Controller.Type.STEERING)
            {
                steeringCheckCounter++;
                if (steeringCheckCounter == 3)
                {
                    // Holding left moves the code through 3, 2, 1, 3, ... and never returns to 0,
                    // the centre position, once the wheel has moved.
                    if (device.controller.player[0].left)
                    {
                        if (steeringP0 == 0)
                            steeringP0 = 3; // transition
                        else
                        {
                            steeringP0--;
                            if (steeringP0 == 0)
                                steeringP0 = 3; // transition
                        }

                    }
                    else if (device.controller.player[0].right)
                    {
                        if (steeringP0 == 0)
                            steeringP0 = 2; // transition
                        else
                        {
                            steeringP0++;
                            if (steeringP0 == 4)
                                steeringP0 = 1; // transition
                        }
                    }

                    if (device.controller.player[1].left)
                    {
                        if (steeringP1 == 0)
                            steeringP1 = 3; // transition
                        else
                        {
                            steeringP1--;
                            if (steeringP1 == 0)
                                steeringP1 = 3; // transition
                        }
                    }
                    else if (device.controller.player[1].right)
                    {
                        if (steeringP1 == 0)
                            steeringP1 = 2; // transition
                        else
                        {
                            steeringP1++;
                            if (steeringP1 == 4)
                                steeringP1 = 1; // transition
                        }
                    }

                    // The counter is reset only on the third call, so steps stay evenly spaced
                    // whether or not a direction is held.
                    steeringCheckCounter = 0;
                }
            }
        }

        /// <summary>
        /// Executes timer based on cycles ran
        /// </summary>
        /// <param name="cycles">Number of cycles</param>
        public void Run(int cycles)
        {
            // Process the timer interval
            if (timerFix)
            {
                // With the TimerFix option, a positive count stops at 0 instead of passing below
                // zero. After that it falls by one per call, whatever the cycle count.
                if (timerCycles > 0)
                {
                    timerCycles -= (Int32)cycles;
                    if (timerCycles < 0) // Rolling back from positive value into full negative value
                    {
                        timerCycles = 0;
                    }
                }
                else
                {
                    timerCycles--;
                    // Past -255 the count restarts at 0, so the underflow value read never falls
                    // below 0.
                    if (timerCycles < -255) // No other timer has kicked off so go to zero and reset.
                        timerCycles = 0;
                }
            }
            else
            {
                timerCycles -= (Int32)cycles;
                // The same reset keeps (-timerCycles) % 256 within a single countdown from 255 to
                // 0.
                if (timerCycles < -255)
                {
                    timerCycles = 0;
                }
            }

            // Process any was written into PIA
            if (registerUpdated)
            {
                RegisterUpdatCheck();
                registerUpdated = false;
            }
        }

        /// <summary>
        /// Saves internal state to a snapshot
        /// </summary>
        public Boolean GetSnapshot(Snapshot snapshot)
        {
            // SetSnapshot reads these back in the same order. Both methods must change together,
            // or restored state is misread.
            snapshot.Write(timerCycles);
            snapshot.Write(timerInterval);
            return true;
        }

        /// <summary>
        /// Restores internal state from a snapshot
        /// </summary>
        public Boolean SetSnapshot(Snapshot snapshot)
        {
            // Only the timer is restored. Steering codes and any pending write keep their current
            // values.
            timerCycles = snapshot.ReadInt();
            timerInterval = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Returns data block describing the state of the executed program. This
        /// method is a bit verbose because it is also responsible for marking
        /// the status of each register which is used for Change Data Capture. A
        /// false status is represented in the UI as normal, but true will appear
        /// red to indicate a change in status.
        /// </summary>
        public Boolean GetStatus(List<DataValue> dataBlock, Memory checkState, PIA_6532 checkStatePIA)
        {
            // dataBlock must already hold at least 15 entries, indexes 0 to 14. Entries are filled
            // in place, not added.
            int count = 0;
            dataBlock[count].Data = "Port A/B";
            dataBlock[count].Status = true;
            dataBlock[++count].Data = "SWCHA";
            dataBlock[count].Value = memory.ReadByte_Mapped(SWCHA).ToBinary("11111111");
            // With no earlier state to compare against, nothing is shown as changed.
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(SWCHA) == checkState.ReadByte_Mapped(SWCHA)) ? false : true);
            dataBlock[++count].Data = "SWACNT";
            dataBlock[count].Value = memory.ReadByte_Mapped(SWACNT).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(SWACNT) == checkState.ReadByte_Mapped(SWACNT)) ? false : true);
            dataBlock[++count].Data = "SWCHB";
            dataBlock[count].Value = memory.ReadByte_Mapped(SWCHB).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(SWCHB) == checkState.ReadByte_Mapped(SWCHB)) ? false : true);
            dataBlock[++count].Data = "SWBCNT";
            dataBlock[count].Value = memory.ReadByte_Mapped(SWBCNT).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(SWBCNT) == checkState.ReadByte_Mapped(SWBCNT)) ? false : true);

            // A null Data entry separates the port group from the timer group.
            dataBlock[++count].Data = null;
            dataBlock[++count].Data = "Timer";
            dataBlock[count].Status = true;
            dataBlock[++count].Data = "Cycles";
            dataBlock[count].Value = timerCycles.ToString();
            // Cycles and Interval compare against the other PIA's fields, because these values are
            // not stored in memory.
            dataBlock[count].Status = ((checkStatePIA == null) || (timerCycles == checkStatePIA.timerCycles) ? false : true);
            dataBlock[++count].Data = "Interval";
            dataBlock[count].Value = timerInterval.ToString();
            dataBlock[count].Status = ((checkStatePIA == null) || (timerInterval == checkStatePIA.timerInterval) ? false : true);
            dataBlock[++count].Data = "INTIM";
            dataBlock[count].Value = memory.ReadByte_Mapped(INTIM).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(INTIM) == checkState.ReadByte_Mapped(INTIM)) ? false : true);
            dataBlock[++count].Data = "INSTAT";
            // The mask shows only bits 7 and 6 of INSTAT, the status bits.
            dataBlock[count].Value = memory.ReadByte_Mapped(INSTAT).ToBinary("11......");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(INSTAT) == checkState.ReadByte_Mapped(INSTAT)) ? false : true);
            dataBlock[++count].Data = "TIM1T";
            dataBlock[count].Value = memory.ReadByte_Mapped(TIM1T).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(TIM1T) == checkState.ReadByte_Mapped(TIM1T)) ? false : true);
            dataBlock[++count].Data = "TIM8T";
            dataBlock[count].Value = memory.ReadByte_Mapped(TIM8T).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(TIM8T) == checkState.ReadByte_Mapped(TIM8T)) ? false : true);
            dataBlock[++count].Data = "TIM64T";
            dataBlock[count].Value = memory.ReadByte_Mapped(TIM64T).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(TIM64T) == checkState.ReadByte_Mapped(TIM64T)) ? false : true);
            dataBlock[++count].Data = "TIM1024T";
            dataBlock[count].Value = memory.ReadByte_Mapped(TIM1024T).ToBinary("11111111");
            dataBlock[count].Status = ((checkState == null) || (memory.ReadByte_Mapped(TIM1024T) == checkState.ReadByte_Mapped(TIM1024T)) ? false : true);

            return true;
        }

        /// <summary>
        /// Applies comments to disassembler listing
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                Disassemble(programCode[i]);
            }
        }

        private void Disassemble(ProgramLine programLine)
        {
            // Get the hexadecimal value
            int address = programLine.Instruction.FindHex(" $");
            // FindHex returns Int32.MinValue when the instruction has no " $" operand, and such
            // lines get no label.
            if (address == Int32.MinValue)
                return;

            // Remove offsets
            if (address >= 0x280 && address <= 0x2ff)
                address = 0x280 + (address % 8);

            // Apply comment based on address
            switch (address)
            {
                case (Int32)SWCHA:
                    programLine.Comment += "; SWCHA";
                    break;
                case (Int32)SWACNT:
                    programLine.Comment += "; SWACNT";
                    break;
                case (Int32)SWCHB:
                    programLine.Comment += "; SWCHB";
                    break;
                case (Int32)SWBCNT:
                    programLine.Comment += "; SWBCNT";
                    break;
                case (Int32)INTIM:
                    // Each timer address is a different register for reads and for writes, so both
                    // names are given.
                    programLine.Comment += "; INTIM/TIM1T";
                    break;
                case (Int32)INSTAT:
                    programLine.Comment += "; INSTAT/TIM8T";
                    break;
                case (Int32)INTIM2:
                    programLine.Comment += "; INTIM2/TIM64T";
                    break;
                case (Int32)INSTAT2:
                    programLine.Comment += "; INSTAT2/TIM1024T";
                    break;
            }
        }
    }
}
