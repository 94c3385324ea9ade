using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The 6522 versatile interface adapter: two 8-bit ports with data direction registers and
    /// their CA1/CA2 and CB1/CB2 handshake lines, two 16-bit timers, a shift register and the
    /// interrupt flag and enable registers. Its IRQ output goes to the CPU as a maskable interrupt,
    /// held while an enabled flag is set; the VIC-20's first VIA drives the NMI line instead.
    /// value_PortA and value_PortB hold the levels on the port pins: output bits follow the output
    /// registers, input bits are set by the machine (or here, for the VIC-20's keyboard and
    /// joystick) before a read.
    /// </summary>
    public class PIA_6522
    {
        // Register offsets; the four low address bits select them, so they repeat every 16 bytes.
        public const uint ORB = 0x0;
        public const uint ORA = 0x1;
        public const uint DDRB = 0x2;
        public const uint DDRA = 0x3;
        public const uint T1C_L = 0x4;
        public const uint T1C_H = 0x5;
        public const uint T1L_L = 0x6;
        public const uint T1L_H = 0x7;
        public const uint T2C_L = 0x8;
        public const uint T2C_H = 0x9;
        public const uint SR = 0xA;
        public const uint ACR = 0xB;
        public const uint PCR = 0xC;
        public const uint IFR = 0xD;
        public const uint IER = 0xE;
        public const uint ORA_NH = 0xF;

        private static readonly string[] REGISTER_NAMES = {
            "ORB", "ORA", "DDRB", "DDRA", "T1C_L", "T1C_H", "T1L_L", "T1L_H", "T2C_L", "T2C_H", "SR", "ACR", "PCR", "IFR", "IER", "ORA_NH" };

        /// <summary>
        /// Interrupt flag (and enable) bits. The four control line flags also name the lines for
        /// SetControlLine.
        /// </summary>
        public const byte IRQ_CA2 = 0x01;
        public const byte IRQ_CA1 = 0x02;
        public const byte IRQ_SR = 0x04;
        public const byte IRQ_CB2 = 0x08;
        public const byte IRQ_CB1 = 0x10;
        public const byte IRQ_T2 = 0x20;
        public const byte IRQ_T1 = 0x40;
        public const byte IRQ_ANY = 0x80;

        // Auxiliary control register bits and fields.
        private const byte ACR_PA_LATCH = 0x01;
        private const byte ACR_PB_LATCH = 0x02;
        private const byte ACR_T2_PULSES = 0x20;
        private const byte ACR_T1_FREE_RUN = 0x40;
        private const byte ACR_T1_PB7 = 0x80;

        // Shift register modes (ACR bits 4-2).
        private const int SR_DISABLED = 0;
        private const int SR_IN_T2 = 1;
        private const int SR_IN_CLOCK = 2;
        private const int SR_IN_CB1 = 3;
        private const int SR_OUT_FREE = 4;
        private const int SR_OUT_T2 = 5;
        private const int SR_OUT_CLOCK = 6;
        private const int SR_OUT_CB1 = 7;
        private static readonly string[] SR_MODE_NAMES = {
            "Off", "In/T2", "In/Clock", "In/CB1", "Out/Free", "Out/T2", "Out/Clock", "Out/CB1" };

        // CA2/CB2 modes (PCR bits 3-1 and 7-5): 0-3 are inputs (bit 0: independent interrupt,
        // bit 1: positive edge), then handshake, pulse, low and high outputs.
        private const int C2_INDEPENDENT = 1;
        private const int C2_POSITIVE = 2;
        private const int C2_HANDSHAKE = 4;
        private const int C2_PULSE = 5;
        private const int C2_LOW = 6;
        private const int C2_HIGH = 7;

        public Device device;
        public Memory memory;
        public uint memoryLocation;

        public byte value_PortA = 0xFF;
        public byte value_PortB = 0xFF;
        private byte output_PortA;
        private byte output_PortB;
        private byte direction_PortA;
        private byte direction_PortB;
        private byte latch_PortA;
        private byte latch_PortB;

        private int timer1_Counter;
        private byte timer1_LowLatches;
        private byte timer1_HighLatches;
        /// <summary>
        /// Armed by a write to T1C_H: the next time-out sets the flag (once in one-shot mode).
        /// </summary>
        private bool timer1_Active;
        /// <summary>
        /// The counter of a free-running timer is 0xFFFF for one cycle after the time-out, then
        /// reloads from the latches: a period of latch + 2 cycles.
        /// </summary>
        private bool timer1_Reload;
        private bool timer1_PB7 = true;

        private int timer2_Counter;
        public byte timer2_LowLatches;
        private bool timer2_Active;
        private bool lastPB6 = true;

        /// <summary>
        /// A timer or shift started by a register write does not count the cycles of the
        /// instruction that wrote it, which Run is handed after the write.
        /// </summary>
        private bool timer1_Written;
        private bool timer2_Written;
        private bool shift_Written;

        /// <summary>
        /// Shifted-out data circulates, so shiftRegister keeps the byte written and shiftCount
        /// tells how far it has turned; shifted-in bits enter shiftRegister itself.
        /// </summary>
        public byte shiftRegister;
        private int shiftCount;
        private bool shiftActive;
        private int shiftTimer;

        public byte auxiliaryControlReg;
        public byte peripheralControlReg;
        private byte interruptFlags;
        private byte interruptEnable;

        private bool ca1Level = true;
        private bool ca2Level = true;
        private bool cb1Level = true;
        private bool cb2Level = true;
        private bool ca2Output = true;
        private bool cb2Output = true;
        private bool ca2Pulse;
        private bool cb2Pulse;
        private bool irqOutput;

        public PIA_6522(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
        }

        public void Memory_Reading(uint location)
        {
            uint register = (location - memoryLocation) & 0x0F;
            byte value = 0;

            switch (register)
            {
                case ORB:
                    ReadInputs();
                    value = PortB();
                    ClearControlFlags(IRQ_CB1, IRQ_CB2, (peripheralControlReg >> 5) & 7);
                    break;
                case ORA:
                    ReadInputs();
                    value = PortA();
                    ClearControlFlags(IRQ_CA1, IRQ_CA2, (peripheralControlReg >> 1) & 7);
                    Handshake_PortA();
                    break;
                case ORA_NH:
                    ReadInputs();
                    value = PortA();
                    break;
                case DDRB:
                    value = direction_PortB;
                    break;
                case DDRA:
                    value = direction_PortA;
                    break;
                case T1C_L:
                    value = (byte)(timer1_Counter & 0xFF);
                    interruptFlags &= unchecked((byte)~IRQ_T1);
                    break;
                case T1C_H:
                    value = (byte)(timer1_Counter >> 8);
                    break;
                case T1L_L:
                    value = timer1_LowLatches;
                    break;
                case T1L_H:
                    value = timer1_HighLatches;
                    break;
                case T2C_L:
                    value = (byte)(timer2_Counter & 0xFF);
                    interruptFlags &= unchecked((byte)~IRQ_T2);
                    break;
                case T2C_H:
                    value = (byte)(timer2_Counter >> 8);
                    break;
                case SR:
                    value = ShiftRegisterValue();
                    StartShift();
                    break;
                case ACR:
                    value = auxiliaryControlReg;
                    break;
                case PCR:
                    value = peripheralControlReg;
                    break;
                case IFR:
                    value = (byte)(interruptFlags | (IsIrqActive() ? IRQ_ANY : 0));
                    break;
                case IER:
                    value = (byte)(interruptEnable | IRQ_ANY);
                    break;
            }

            memory.WriteByte(location, value);
        }

        public void Memory_Writing(uint location)
        {
            uint register = (location - memoryLocation) & 0x0F;
            byte value = memory.ReadByte(location);

            switch (register)
            {
                case ORB:
                    output_PortB = value;
                    UpdateOutputs();
                    ClearControlFlags(IRQ_CB1, IRQ_CB2, (peripheralControlReg >> 5) & 7);
                    // Port B hands shake on writes only.
                    switch ((peripheralControlReg >> 5) & 7)
                    {
                        case C2_HANDSHAKE: cb2Output = false; break;
                        case C2_PULSE: cb2Output = false; cb2Pulse = true; break;
                    }
                    break;
                case ORA:
                    output_PortA = value;
                    UpdateOutputs();
                    ClearControlFlags(IRQ_CA1, IRQ_CA2, (peripheralControlReg >> 1) & 7);
                    Handshake_PortA();
                    break;
                case ORA_NH:
                    output_PortA = value;
                    UpdateOutputs();
                    break;
                case DDRB:
                    direction_PortB = value;
                    UpdateOutputs();
                    break;
                case DDRA:
                    direction_PortA = value;
                    UpdateOutputs();
                    break;
                case T1C_L:
                case T1L_L:
                    timer1_LowLatches = value;
                    break;
                case T1C_H:
                    // Loads the counter from both latches and starts a new count; PB7 goes low
                    // until the time-out when it is the timer's output.
                    timer1_HighLatches = value;
                    timer1_Counter = timer1_LowLatches | (timer1_HighLatches << 8);
                    interruptFlags &= unchecked((byte)~IRQ_T1);
                    timer1_Active = true;
                    timer1_Reload = false;
                    timer1_Written = true;
                    timer1_PB7 = false;
                    UpdateOutputs();
                    break;
                case T1L_H:
                    timer1_HighLatches = value;
                    interruptFlags &= unchecked((byte)~IRQ_T1);
                    break;
                case T2C_L:
                    timer2_LowLatches = value;
                    break;
                case T2C_H:
                    timer2_Counter = timer2_LowLatches | (value << 8);
                    interruptFlags &= unchecked((byte)~IRQ_T2);
                    timer2_Active = true;
                    timer2_Written = true;
                    break;
                case SR:
                    shiftRegister = value;
                    StartShift();
                    break;
                case ACR:
                    auxiliaryControlReg = value;
                    if (ShiftMode() == SR_DISABLED)
                    {
                        shiftActive = false;
                    }
                    UpdateOutputs();
                    break;
                case PCR:
                    peripheralControlReg = value;
                    ca2Output = ControlOutput((value >> 1) & 7, ca2Output);
                    cb2Output = ControlOutput((value >> 5) & 7, cb2Output);
                    break;
                case IFR:
                    // Writing a one clears that flag; bit 7 follows the others.
                    interruptFlags &= (byte)~(value & 0x7F);
                    break;
                case IER:
                    // Bit 7 says whether the ones set (1) or clear (0) their enable bits.
                    if ((value & IRQ_ANY) != 0)
                    {
                        interruptEnable |= (byte)(value & 0x7F);
                    }
                    else
                    {
                        interruptEnable &= (byte)~(value & 0x7F);
                    }
                    break;
            }
        }

        /// <summary>
        /// Drives an input level onto CA1, CA2, CB1 or CB2 (named by its interrupt flag). The
        /// transition the PCR selects sets the line's flag; on CA1/CB1 it also latches the port
        /// when latching is on and ends a handshake, and CB1 clocks the shift register in the
        /// external clock modes.
        /// </summary>
        public void SetControlLine(byte line, bool level)
        {
            switch (line)
            {
                case IRQ_CA1:
                    if (level != ca1Level)
                    {
                        ca1Level = level;
                        if (level == BitLogic.IsSet(0x01, peripheralControlReg))
                        {
                            interruptFlags |= IRQ_CA1;
                            if (BitLogic.IsSet(ACR_PA_LATCH, auxiliaryControlReg))
                            {
                                ReadInputs();
                                latch_PortA = value_PortA;
                            }
                            if (((peripheralControlReg >> 1) & 7) == C2_HANDSHAKE)
                            {
                                ca2Output = true;
                            }
                        }
                    }
                    break;
                case IRQ_CA2:
                    if (level != ca2Level)
                    {
                        ca2Level = level;
                        int mode = (peripheralControlReg >> 1) & 7;
                        if (mode < C2_HANDSHAKE && level == ((mode & C2_POSITIVE) != 0))
                        {
                            interruptFlags |= IRQ_CA2;
                        }
                    }
                    break;
                case IRQ_CB1:
                    if (level != cb1Level)
                    {
                        cb1Level = level;
                        if (level == BitLogic.IsSet(0x10, peripheralControlReg))
                        {
                            interruptFlags |= IRQ_CB1;
                            if (BitLogic.IsSet(ACR_PB_LATCH, auxiliaryControlReg))
                            {
                                ReadInputs();
                                latch_PortB = value_PortB;
                            }
                            if (((peripheralControlReg >> 5) & 7) == C2_HANDSHAKE)
                            {
                                cb2Output = true;
                            }
                        }
                        // External shift clock: data goes in on the rising edge, out on the
                        // falling one.
                        if (shiftActive && ((ShiftMode() == SR_IN_CB1 && level) || (ShiftMode() == SR_OUT_CB1 && !level)))
                        {
                            Shift();
                        }
                    }
                    break;
                case IRQ_CB2:
                    if (level != cb2Level)
                    {
                        cb2Level = level;
                        int mode = (peripheralControlReg >> 5) & 7;
                        if (mode < C2_HANDSHAKE && level == ((mode & C2_POSITIVE) != 0))
                        {
                            interruptFlags |= IRQ_CB2;
                        }
                    }
                    break;
            }
        }

        public void Update()
        {
        }

        /// <summary>
        /// Counts the timers and the shift clock down by the cycles of the last instruction and
        /// then sets the IRQ line from the enabled flags.
        /// </summary>
        public void Run(int cycles)
        {
            // A pulse output lasts one cycle after the port access.
            if (ca2Pulse)
            {
                ca2Pulse = false;
                ca2Output = true;
            }
            if (cb2Pulse)
            {
                cb2Pulse = false;
                cb2Output = true;
            }

            if (timer1_Written)
            {
                timer1_Written = false;
            }
            else
            {
                RunTimer1(cycles);
            }

            if (BitLogic.IsSet(ACR_T2_PULSES, auxiliaryControlReg))
            {
                // Pulse counting: each falling edge on PB6 counts one; the flag is set when the
                // count reaches zero.
                bool pb6 = BitLogic.IsSet(0x40, value_PortB);
                if (lastPB6 && !pb6)
                {
                    timer2_Counter = (timer2_Counter - 1) & 0xFFFF;
                    if (timer2_Counter == 0 && timer2_Active)
                    {
                        interruptFlags |= IRQ_T2;
                        timer2_Active = false;
                    }
                }
                lastPB6 = pb6;
                timer2_Written = false;
            }
            else if (timer2_Written)
            {
                timer2_Written = false;
            }
            else
            {
                // Interval mode: the flag is set as the counter passes zero, once per write; the
                // counter goes on down from 0xFFFF.
                timer2_Counter -= cycles;
                if (timer2_Counter < 0)
                {
                    timer2_Counter &= 0xFFFF;
                    if (timer2_Active)
                    {
                        interruptFlags |= IRQ_T2;
                        timer2_Active = false;
                    }
                }
            }

            if (shift_Written)
            {
                shift_Written = false;
            }
            else if (shiftActive)
            {
                RunShift(cycles);
            }

            bool irq = IsIrqActive();
            if (IsNmiSource())
            {
                // An NMI is taken on the edge of the line.
                if (irq && !irqOutput)
                {
                    device.cpu.ChangeState(CPU.IRQ_NONMASKABLE);
                }
            }
            else if (irq)
            {
                device.cpu.ChangeState(CPU.IRQ_MASKABLE);
            }
            irqOutput = irq;
        }

        private void RunTimer1(int cycles)
        {
            while (cycles > 0)
            {
                if (timer1_Reload)
                {
                    timer1_Reload = false;
                    timer1_Counter = timer1_LowLatches | (timer1_HighLatches << 8);
                    cycles--;
                    continue;
                }
                if (timer1_Counter >= cycles)
                {
                    timer1_Counter -= cycles;
                    return;
                }
                // The counter passes zero: the flag is set and, free-running, the latches reload.
                cycles -= timer1_Counter + 1;
                timer1_Counter = 0xFFFF;
                if (BitLogic.IsSet(ACR_T1_FREE_RUN, auxiliaryControlReg))
                {
                    interruptFlags |= IRQ_T1;
                    timer1_PB7 = !timer1_PB7;
                    timer1_Reload = true;
                }
                else if (timer1_Active)
                {
                    interruptFlags |= IRQ_T1;
                    timer1_PB7 = true;
                    timer1_Active = false;
                }
                UpdateOutputs();
            }
        }

        /// <summary>
        /// The T2-clocked modes shift once every two time-outs of T2's low byte (latch + 2 cycles
        /// each), the system-clocked ones every two cycles, like the CB1 clock they put out.
        /// </summary>
        private void RunShift(int cycles)
        {
            int mode = ShiftMode();
            if (mode == SR_IN_CB1 || mode == SR_OUT_CB1)
            {
                return;
            }
            int period = (mode == SR_IN_CLOCK || mode == SR_OUT_CLOCK) ? 2 : 2 * (timer2_LowLatches + 2);
            shiftTimer -= cycles;
            while (shiftTimer <= 0 && shiftActive)
            {
                shiftTimer += period;
                Shift();
            }
        }

        private void StartShift()
        {
            interruptFlags &= unchecked((byte)~IRQ_SR);
            int mode = ShiftMode();
            if (mode == SR_DISABLED)
            {
                return;
            }
            shiftCount = 0;
            shiftActive = true;
            shift_Written = true;
            shiftTimer = (mode == SR_IN_CLOCK || mode == SR_OUT_CLOCK) ? 2 : 2 * (timer2_LowLatches + 2);
        }

        /// <summary>
        /// One bit: in the input modes CB2's level enters at bit 0; in the output modes the byte
        /// turns, bit 7 going out on CB2 and back in at bit 0. After eight shifts the flag is set
        /// and shifting stops, except in the free-running output mode.
        /// </summary>
        private void Shift()
        {
            int mode = ShiftMode();
            if (mode < SR_OUT_FREE)
            {
                shiftRegister = (byte)((shiftRegister << 1) | (cb2Level ? 1 : 0));
            }
            else
            {
                cb2Output = BitLogic.IsSet(0x80, ShiftRegisterValue());
            }
            shiftCount++;
            if (shiftCount == 8)
            {
                shiftCount = 0;
                if (mode != SR_OUT_FREE)
                {
                    interruptFlags |= IRQ_SR;
                    shiftActive = false;
                }
            }
        }

        private byte ShiftRegisterValue()
        {
            if (ShiftMode() < SR_OUT_FREE || shiftCount == 0)
            {
                return shiftRegister;
            }
            return (byte)((shiftRegister << shiftCount) | (shiftRegister >> (8 - shiftCount)));
        }

        private int ShiftMode()
        {
            return (auxiliaryControlReg >> 2) & 7;
        }

        private bool IsIrqActive()
        {
            return (interruptFlags & interruptEnable & 0x7F) != 0;
        }

        /// <summary>
        /// The VIC-20 wires its first VIA (RS-232 and the RESTORE key) to the NMI line.
        /// </summary>
        private bool IsNmiSource()
        {
            return device is Commodore_VIC20 && memoryLocation == Commodore_VIC20.REGISTERS_VIA1;
        }

        /// <summary>
        /// Reading or writing ORA or ORB clears the port's CA1/CB1 flag and its CA2/CB2 flag
        /// unless that line is an independent interrupt input.
        /// </summary>
        private void ClearControlFlags(byte flag1, byte flag2, int mode2)
        {
            interruptFlags &= (byte)~flag1;
            if (!(mode2 < C2_HANDSHAKE && (mode2 & C2_INDEPENDENT) != 0))
            {
                interruptFlags &= (byte)~flag2;
            }
        }

        /// <summary>
        /// CA2 as handshake output goes low on a read or write of ORA until the next active CA1
        /// edge; as pulse output it goes low for one cycle.
        /// </summary>
        private void Handshake_PortA()
        {
            switch ((peripheralControlReg >> 1) & 7)
            {
                case C2_HANDSHAKE: ca2Output = false; break;
                case C2_PULSE: ca2Output = false; ca2Pulse = true; break;
            }
        }

        private static bool ControlOutput(int mode, bool current)
        {
            switch (mode)
            {
                case C2_LOW: return false;
                case C2_HIGH: return true;
                case C2_HANDSHAKE:
                case C2_PULSE: return current;
            }
            return true;
        }

        /// <summary>
        /// Port A reads its pins, or the latched pins when latching is on.
        /// </summary>
        private byte PortA()
        {
            return BitLogic.IsSet(ACR_PA_LATCH, auxiliaryControlReg) ? latch_PortA : value_PortA;
        }

        /// <summary>
        /// Port B reads its output register on output pins and the pins (or their latch) on
        /// input pins; PB7 shows timer 1's output while the timer drives it.
        /// </summary>
        private byte PortB()
        {
            byte inputs = BitLogic.IsSet(ACR_PB_LATCH, auxiliaryControlReg) ? latch_PortB : value_PortB;
            byte value = (byte)((output_PortB & direction_PortB) | (inputs & ~direction_PortB));
            if (BitLogic.IsSet(ACR_T1_PB7, auxiliaryControlReg))
            {
                value = (byte)BitLogic.SetBit(0x80, timer1_PB7, value);
            }
            return value;
        }

        /// <summary>
        /// Output pins take the output registers' bits; PB7 is timer 1's output while ACR bit 7 is
        /// set.
        /// </summary>
        private void UpdateOutputs()
        {
            value_PortA = (byte)((value_PortA & ~direction_PortA) | (output_PortA & direction_PortA));
            value_PortB = (byte)((value_PortB & ~direction_PortB) | (output_PortB & direction_PortB));
            if (BitLogic.IsSet(ACR_T1_PB7, auxiliaryControlReg))
            {
                value_PortB = (byte)BitLogic.SetBit(0x80, timer1_PB7, value_PortB);
            }
        }

        /// <summary>
        /// The inputs wired to the VIC-20's VIAs: the first reads the joystick (up, down, left and
        /// fire on PA2-PA5, active low); the second scans the keyboard matrix, columns on port B
        /// and rows on port A (a low on either side pulls down the crossing lines of the pressed
        /// keys), with joystick right on PB7.
        /// </summary>
        private void ReadInputs()
        {
            if (!(device is Commodore_VIC20) || device.controller == null)
            {
                return;
            }

            Commodore_VIC20 vic20 = (Commodore_VIC20)device;
            bool paddle = device.controller.type == Controller.Type.PADDLE;
            if (memoryLocation == Commodore_VIC20.REGISTERS_VIA1)
            {
                Controller.Commands joystick = device.controller.player[0];
                byte pins = 0xFF;
                if (paddle)
                {
                    if (joystick.button1) pins &= 0xEF;
                }
                else
                {
                    if (joystick.up) pins &= 0xFB;
                    if (joystick.down) pins &= 0xF7;
                    if (joystick.left) pins &= 0xEF;
                    if (joystick.button1) pins &= 0xDF;
                }
                value_PortA = (byte)((value_PortA & direction_PortA) | (pins & ~direction_PortA));
            }
            else if (memoryLocation == Commodore_VIC20.REGISTERS_VIA2)
            {
                byte columns = (byte)((output_PortB & direction_PortB) | ~direction_PortB);
                if (paddle ? device.controller.player[1].button1 : device.controller.player[0].right)
                {
                    columns &= 0x7F;
                }
                byte rows = (byte)((output_PortA & direction_PortA) | ~direction_PortA);
                byte rowsLow = 0;
                byte columnsLow = 0;
                for (int column = 0; column < 8; column++)
                {
                    for (int row = 0; row < 8; row++)
                    {
                        if (vic20.IsKeyDown(column, row))
                        {
                            if ((columns & (1 << column)) == 0) rowsLow |= (byte)(1 << row);
                            if ((rows & (1 << row)) == 0) columnsLow |= (byte)(1 << column);
                        }
                    }
                }
                value_PortA = (byte)((value_PortA & direction_PortA) | (~rowsLow & ~direction_PortA));
                value_PortB = (byte)((value_PortB & direction_PortB) | (columns & ~columnsLow & ~direction_PortB));
            }
        }

        /// <summary>
        /// Field order must match SetSnapshot exactly.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(value_PortA);
            snapshot.Write(value_PortB);
            snapshot.Write(output_PortA);
            snapshot.Write(output_PortB);
            snapshot.Write(direction_PortA);
            snapshot.Write(direction_PortB);
            snapshot.Write(latch_PortA);
            snapshot.Write(latch_PortB);
            snapshot.Write(timer1_Counter);
            snapshot.Write(timer1_LowLatches);
            snapshot.Write(timer1_HighLatches);
            snapshot.Write(timer1_Active);
            snapshot.Write(timer1_Reload);
            snapshot.Write(timer1_PB7);
            snapshot.Write(timer2_Counter);
            snapshot.Write(timer2_LowLatches);
            snapshot.Write(timer2_Active);
            snapshot.Write(lastPB6);
            snapshot.Write(shiftRegister);
            snapshot.Write(shiftCount);
            snapshot.Write(shiftActive);
            snapshot.Write(shiftTimer);
            snapshot.Write(auxiliaryControlReg);
            snapshot.Write(peripheralControlReg);
            snapshot.Write(interruptFlags);
            snapshot.Write(interruptEnable);
            snapshot.Write(ca1Level);
            snapshot.Write(ca2Level);
            snapshot.Write(cb1Level);
            snapshot.Write(cb2Level);
            snapshot.Write(ca2Output);
            snapshot.Write(cb2Output);
            snapshot.Write(irqOutput);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            value_PortA = snapshot.ReadByte();
            value_PortB = snapshot.ReadByte();
            output_PortA = snapshot.ReadByte();
            output_PortB = snapshot.ReadByte();
            direction_PortA = snapshot.ReadByte();
            direction_PortB = snapshot.ReadByte();
            latch_PortA = snapshot.ReadByte();
            latch_PortB = snapshot.ReadByte();
            timer1_Counter = snapshot.ReadInt();
            timer1_LowLatches = snapshot.ReadByte();
            timer1_HighLatches = snapshot.ReadByte();
            timer1_Active = snapshot.ReadBoolean();
            timer1_Reload = snapshot.ReadBoolean();
            timer1_PB7 = snapshot.ReadBoolean();
            timer2_Counter = snapshot.ReadInt();
            timer2_LowLatches = snapshot.ReadByte();
            timer2_Active = snapshot.ReadBoolean();
            lastPB6 = snapshot.ReadBoolean();
            shiftRegister = snapshot.ReadByte();
            shiftCount = snapshot.ReadInt();
            shiftActive = snapshot.ReadBoolean();
            shiftTimer = snapshot.ReadInt();
            auxiliaryControlReg = snapshot.ReadByte();
            peripheralControlReg = snapshot.ReadByte();
            interruptFlags = snapshot.ReadByte();
            interruptEnable = snapshot.ReadByte();
            ca1Level = snapshot.ReadBoolean();
            ca2Level = snapshot.ReadBoolean();
            cb1Level = snapshot.ReadBoolean();
            cb2Level = snapshot.ReadBoolean();
            ca2Output = snapshot.ReadBoolean();
            cb2Output = snapshot.ReadBoolean();
            irqOutput = snapshot.ReadBoolean();
            return true;
        }

        /// <summary>
        /// Fills 25 rows from 0: the ports, the timers, the shift register and the interrupts.
        /// A row's Status is true when it differs from checkState (never when that is null).
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, PIA_6522 checkState)
        {
            int pos = 0;

            dataBlock[pos].Data = "Port A";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Data";
            dataBlock[pos].Value = value_PortA.ToString("X2");
            dataBlock[pos].Status = checkState != null && value_PortA != checkState.value_PortA;
            dataBlock[++pos].Data = "I/O";
            dataBlock[pos].Value = Text.ToBinary(direction_PortA);
            dataBlock[pos].Status = checkState != null && direction_PortA != checkState.direction_PortA;
            dataBlock[++pos].Data = "CA1/CA2";
            dataBlock[pos].Value = (ca1Level ? "Hi" : "Lo") + "/" + (ca2Output && ca2Level ? "Hi" : "Lo");
            dataBlock[pos].Status = checkState != null && (ca1Level != checkState.ca1Level || ca2Level != checkState.ca2Level || ca2Output != checkState.ca2Output);
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Port B";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Data";
            dataBlock[pos].Value = value_PortB.ToString("X2");
            dataBlock[pos].Status = checkState != null && value_PortB != checkState.value_PortB;
            dataBlock[++pos].Data = "I/O";
            dataBlock[pos].Value = Text.ToBinary(direction_PortB);
            dataBlock[pos].Status = checkState != null && direction_PortB != checkState.direction_PortB;
            dataBlock[++pos].Data = "CB1/CB2";
            dataBlock[pos].Value = (cb1Level ? "Hi" : "Lo") + "/" + (cb2Output && cb2Level ? "Hi" : "Lo");
            dataBlock[pos].Status = checkState != null && (cb1Level != checkState.cb1Level || cb2Level != checkState.cb2Level || cb2Output != checkState.cb2Output);
            dataBlock[++pos].Data = "PCR";
            dataBlock[pos].Value = Text.ToBinary(peripheralControlReg);
            dataBlock[pos].Status = checkState != null && peripheralControlReg != checkState.peripheralControlReg;
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Timer 1";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Counter";
            dataBlock[pos].Value = "$" + timer1_Counter.ToString("X4");
            dataBlock[pos].Status = checkState != null && timer1_Counter != checkState.timer1_Counter;
            dataBlock[++pos].Data = "Latch";
            dataBlock[pos].Value = "$" + timer1_HighLatches.ToString("X2") + timer1_LowLatches.ToString("X2");
            dataBlock[pos].Status = checkState != null && (timer1_HighLatches != checkState.timer1_HighLatches || timer1_LowLatches != checkState.timer1_LowLatches);
            dataBlock[++pos].Data = "Mode";
            dataBlock[pos].Value = (BitLogic.IsSet(ACR_T1_FREE_RUN, auxiliaryControlReg) ? "Free-run" : "One-shot") + (BitLogic.IsSet(ACR_T1_PB7, auxiliaryControlReg) ? "/PB7" : "");
            dataBlock[pos].Status = checkState != null && (auxiliaryControlReg & 0xC0) != (checkState.auxiliaryControlReg & 0xC0);
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Timer 2";
            dataBlock[pos].Status = true;
            dataBlock[++pos].Data = "Counter";
            dataBlock[pos].Value = "$" + timer2_Counter.ToString("X4");
            dataBlock[pos].Status = checkState != null && timer2_Counter != checkState.timer2_Counter;
            dataBlock[++pos].Data = "Mode";
            dataBlock[pos].Value = BitLogic.IsSet(ACR_T2_PULSES, auxiliaryControlReg) ? "PB6 pulses" : "One-shot";
            dataBlock[pos].Status = checkState != null && (auxiliaryControlReg & ACR_T2_PULSES) != (checkState.auxiliaryControlReg & ACR_T2_PULSES);
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "Shift";
            dataBlock[pos].Value = Text.ToBinary(ShiftRegisterValue());
            dataBlock[pos].Status = checkState != null && ShiftRegisterValue() != checkState.ShiftRegisterValue();
            dataBlock[++pos].Data = "Shift mode";
            dataBlock[pos].Value = SR_MODE_NAMES[ShiftMode()];
            dataBlock[pos].Status = checkState != null && ShiftMode() != checkState.ShiftMode();
            dataBlock[++pos].Data = null;

            dataBlock[++pos].Data = "IFR";
            dataBlock[pos].Value = Text.ToBinary((byte)(interruptFlags | (IsIrqActive() ? IRQ_ANY : 0)));
            dataBlock[pos].Status = checkState != null && interruptFlags != checkState.interruptFlags;
            dataBlock[++pos].Data = "IER";
            dataBlock[pos].Value = Text.ToBinary(interruptEnable);
            dataBlock[pos].Status = checkState != null && interruptEnable != checkState.interruptEnable;

            return true;
        }

        /// <summary>
        /// Names the register of each line whose " $" operand falls in this VIA's 16 bytes.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            string name = "VIA";
            if (device is Commodore_VIC20)
            {
                name = memoryLocation == Commodore_VIC20.REGISTERS_VIA1 ? "VIA1" : "VIA2";
            }
            for (int i = 0; i < programCode.Count; i++)
            {
                // The uint subtraction wraps for operands below the base, so they match nothing.
                uint offset = (uint)Text.FindHex(programCode[i].Instruction, " $") - memoryLocation;
                if (offset < 16)
                {
                    programCode[i].Comment += "; " + name + "-" + REGISTER_NAMES[offset];
                }
            }
        }
    }
}
