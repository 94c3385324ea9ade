/*
 * Emulates an analog-to-digital converter whose three registers sit at memoryLocation and the two
 * addresses after it. A write to the control register selects a channel and resolution and starts
 * a countdown. Run counts that down by elapsed cycles and, when it expires, samples the joystick
 * directions or the paddle positions that Update accumulates into conversionValue. Memory_Reading
 * stores the current status or data byte at the accessed address. The snapshot, status and
 * disassembly methods expose the same few fields for saving and debugging.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class BBC_ADC
    {
        /// <summary>
        /// Register offsets from memoryLocation. Callers compare them against the unsigned
        /// difference location - memoryLocation, so an address below the base wraps to a huge value
        /// and matches no case.
        /// </summary>
        public const uint CONTROL_STATUS  = 0x00;
        public const uint HI_DATA_BYTE    = 0x01;
        public const uint LO_DATA_BYTE    = 0x02;

        /// <summary>
        /// Countdown lengths, in the same units as the cycles passed to Run; high resolution takes
        /// 2.5 times as long.
        /// </summary>
        public const int HIRES_CONVERSION_TIME = 10000;
        public const int LORES_CONVERSION_TIME = 4000;

        public const byte JOYSTICK_LEFT   = 0xFF;
        public const byte JOYSTICK_RIGHT  = 0x00;
        public const byte JOYSTICK_UP     = 0xFF;
        public const byte JOYSTICK_DOWN   = 0x00;
        public const byte JOYSTICK_CENTER = 0x80;       // Est.
        public const byte ANALOG_SPEED    = 0x02;       // Est.

        /// <summary>
        /// Memory_Writing sets only the low two bits: bit 1 picks joystick 0 or 1, and bit 0 picks
        /// the X or Y axis (or paddle 0 or 1).
        /// </summary>
        public int inputChannel;
        public bool highResolution;
        /// <summary>
        /// Positive while a conversion runs and 0 once it has finished, because Run clamps it
        /// there; the status byte is built from this value.
        /// </summary>
        public int conversionTimer;
        public byte conversionValue;

        /// <summary>
        /// Both paddles start centred. Update moves them in steps of 2 from 0x80, so they stay
        /// within 0x40..0xC0.
        /// </summary>
        private byte paddle0Pos = 0x80;
        private byte paddle1Pos = 0x80;

        public Device device;
        public Memory memory;
        public uint memoryLocation;

        
        public BBC_ADC(Device device, uint memoryLocation)
        {
            this.device = device;
            this.memory = device.memory;
            this.memoryLocation = memoryLocation;
        }


        public void Memory_Reading(uint location)
        {          
            // Offsets other than the three registers leave memory untouched.
            switch (location - memoryLocation)
            {
                case CONTROL_STATUS:
                {
                    byte status = (byte)inputChannel;
                    if (highResolution) { status |= 0x08; }
                    // The top two bits of the result become status bits 4 and 5. For example,
                    // channel 2, high resolution, value 0xC5 and a finished timer give
                    // 0x02|0x08|0x30|0x40 = 0x7A.
                    status |= (byte)((conversionValue  >> 6) << 4);          // top 2 bits become bits 4 & 5
                    // Bit 6 marks a finished conversion and bit 7 a busy one; with a non-negative
                    // timer exactly one of them is set.
                    if (conversionTimer == 0) { status |= 0x40; }
                    if (conversionTimer > 0) { status |= 0x80; }    
                    memory.WriteByte(location, status);
                    break;   
                }

                case HI_DATA_BYTE:
                    memory.WriteByte(location, conversionValue);
                    break;
                        
                case LO_DATA_BYTE:
                    // The low data byte always reads 0, so the whole result is carried by the
                    // 8-bit high byte, even in high-resolution mode.
                    memory.WriteByte(location, 0x00);
                    break; 
            }
        }


        public void Memory_Writing(uint location) 
        {
            byte status;
            switch (location - memoryLocation)
            {
                case CONTROL_STATUS:
                    // The new control value is taken from memory at the written address.
                    status = memory.ReadByte(location);
                    inputChannel = status & 0b_0000_0011;
                    highResolution = BitLogic.IsSet(0b_0000_1000, status);
                    // Every control write starts a fresh conversion, restarting the timer even if
                    // one is already running. Writes to the data registers are ignored.
                    conversionTimer = highResolution ? HIRES_CONVERSION_TIME : LORES_CONVERSION_TIME;  
                    break;      
            }
        }


        /// <summary>
        /// Each call moves a paddle by 2 while its direction is held: left raises the position and
        /// right lowers it. Holding both cancels out while the paddle is inside its range. Starting
        /// from 0x80, left stops at 0xC0, because 0xBE passes the &lt; 0xBF check once more, and
        /// right stops at 0x40.
        /// </summary>
        public void Update()
        {
            // Do Key Presses for Paddle sticks.
            if (device.controller.type == Controller.Type.PADDLE)
            {
                if (device.controller.player[0].left)
                {
                    if (paddle0Pos < 0xBF) { paddle0Pos += 0x02; }
                }

                if (device.controller.player[0].right)
                {
                    if (paddle0Pos > 0x40) { paddle0Pos -= 0x02; }
                }

                if (device.controller.player[1].left)
                {
                    if (paddle1Pos < 0xBF) { paddle1Pos += 0x02; }
                }

                if (device.controller.player[1].right)
                {
                    if (paddle1Pos > 0x40) { paddle1Pos -= 0x02; }
                }
            }
        }


        public void Run(int cycles)
        {
            if (conversionTimer > 0) 
            {
                // Overshoot is clamped. For example, a timer of 4000 with Run(4100) reaches -100,
                // is set to 0, and the sample is taken in that same call.
                conversionTimer -= cycles;

                if (conversionTimer <= 0)
                {
                    conversionTimer = 0;      

                    // BBC
                    if (device is Acorn_BBC)                        
                    {                        
                        // Get Joystick Position.
                        if (device.controller.type == Controller.Type.JOYSTICK)
                        {
                            switch (inputChannel & 2)
                            {
                                // Joystick 0.
                                case 0x00:                                     
                                    if ((inputChannel & 1) == 0)
                                    {
                                        // Analog Joy 0 - X
                                        if (device.controller.rotation == 3 || device.controller.rotation == 5)
                                        {
                                            conversionValue = device.controller.player[0].left ? (byte)0x00 :
                                                              device.controller.player[0].right ? (byte)0xFF : (byte)0x80;
                                        }
                                        else
                                        {
                                            conversionValue = device.controller.player[0].left ? (byte)0xFF :
                                                              device.controller.player[0].right ? (byte)0x00 : (byte)0x80;
                                        }                                        
                                    }
                                    else
                                    {
                                        // Analog Joy 0 - Y
                                        if (device.controller.rotation == 4 || device.controller.rotation == 5)
                                        {
                                            conversionValue = device.controller.player[0].up ? (byte)0x00 :
                                                              device.controller.player[0].down ? (byte)0xFF : (byte)0x80;
                                        }
                                        else
                                        {
                                            conversionValue = device.controller.player[0].up ? (byte)0xFF :
                                                              device.controller.player[0].down ? (byte)0x00 : (byte)0x80; 
                                        }
                                    }
                                    break;

                                // Joystick 1.
                                case 0x02:
                                    // Channels 2 and 3 read player 1 with the same axis and
                                    // rotation rules as player 0.
                                    if ((inputChannel & 1) == 0)
                                    {
                                        // Analog Joy 1 - X
                                        if (device.controller.rotation == 3 || device.controller.rotation == 5)
                                        {
                                            conversionValue = device.controller.player[1].left ? (byte)0x00 :
                                                              device.controller.player[1].right ? (byte)0xFF : (byte)0x80;
                                        }
                                        else
                                        {
                                            conversionValue = device.controller.player[1].left ? (byte)0xFF :
                                                              device.controller.player[1].right ? (byte)0x00 : (byte)0x80;
                                        }                                        
                                    }
                                    else
                                    {
                                        // Analog Joy 1 - Y
                                        if (device.controller.rotation == 4 || device.controller.rotation == 5)
                                        {
                                            conversionValue = device.controller.player[1].up ? (byte)0x00 :
                                                              device.controller.player[1].down ? (byte)0xFF : (byte)0x80;
                                        }
                                        else
                                        {
                                            conversionValue = device.controller.player[1].up ? (byte)0xFF :
                                                              device.controller.player[1].down ? (byte)0x00 : (byte)0x80;
                                        }
                                    }
                                    break;
                            }
                        }

                        // Get Paddle Position.
                        if (device.controller.type == Controller.Type.PADDLE)
                        {
                            // Only channels 0 and 1 map to paddles; channels 2 and 3 leave
                            // conversionValue unchanged.
                            switch (inputChannel & 2)
                            {
                                case 0x00:
                                    if ((inputChannel & 1) == 0)
                                    {
                                        // Paddle 0.
                                        if (device.controller.rotation == 3 || device.controller.rotation == 5)
                                        {
                                            // The reversed reading mirrors the position around the
                                            // centre, so 0xC0 reads 0x3F.
                                            conversionValue = (byte)(0xFF - paddle0Pos);
                                        }
                                        else
                                        {
                                            conversionValue = paddle0Pos;
                                        }                                        
                                    }
                                    else
                                    {
                                        // Paddle 1.
                                        if (device.controller.rotation == 3 || device.controller.rotation == 5)
                                        {
                                            conversionValue = (byte)(0xFF - paddle1Pos);
                                        }
                                        else
                                        {
                                            conversionValue = paddle1Pos;
                                        }
                                    }
                                    break;
                            }       
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The fields are written in the order SetSnapshot reads them. The two paddle bytes are
        /// included only when the controller is a paddle, so a restore needs the same controller
        /// type as when the snapshot was saved.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(inputChannel);
            snapshot.Write(highResolution);
            snapshot.Write(conversionTimer);
            snapshot.Write(conversionValue);
            if (device.controller.type == Controller.Type.PADDLE)
            {
                snapshot.Write(paddle0Pos);
                snapshot.Write(paddle1Pos);                
            }

            return true;
        }


        public bool SetSnapshot(Snapshot snapshot)
        {
            // The read order must match GetSnapshot exactly, or every later field in the stream
            // shifts.
            inputChannel = snapshot.ReadInt();
            highResolution = snapshot.ReadBoolean();
            conversionTimer = snapshot.ReadInt();
            conversionValue = snapshot.ReadByte();
            if (device.controller.type == Controller.Type.PADDLE)
            {
                paddle0Pos = snapshot.ReadByte();
                paddle1Pos = snapshot.ReadByte();                
            }

            return true;
        }


        /// <summary>
        /// Fills five consecutive entries from pos onward, so the list must already hold entries
        /// pos through pos+4. Status flags fields that differ from checkState; with a null
        /// checkState, only the header entry is flagged.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, BBC_ADC checkState, int pos)
        {
            dataBlock[pos].Data = "A/D Converter";
            dataBlock[pos].Status = true;

            dataBlock[++pos].Data = "Input channel";
            dataBlock[pos].Value = inputChannel.ToString();
            dataBlock[pos].Status = checkState != null && inputChannel != checkState.inputChannel ? true : false;

            dataBlock[++pos].Data = "Resolution";
            // The label follows the resolution bit, although the shown data path delivers only an
            // 8-bit value.
            dataBlock[pos].Value = highResolution ? "10-bit" : "8-bit";
            dataBlock[pos].Status = checkState != null && highResolution != checkState.highResolution ? true : false;

            dataBlock[++pos].Data = "Conversion Time";
            // The remaining countdown is shown while it is positive, and "Off" once it reaches 0.
            dataBlock[pos].Value = conversionTimer > 0 ? conversionTimer.ToString() : "Off";
            dataBlock[pos].Status = checkState != null && conversionTimer != checkState.conversionTimer ? true : false;

            dataBlock[++pos].Data = "Conversion Val";
            dataBlock[pos].Value = "$" + conversionValue.ToString("X2");
            dataBlock[pos].Status = checkState != null && conversionValue != checkState.conversionValue ? true : false;

            return true;
        }


        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine code = programCode[i];
                // Takes the hex address after " $" in each instruction, subtracts the base and
                // appends a register label when the offset is 0, 1 or 2. Other lines are left
                // unchanged.
                switch ((uint)Pantheon.Utils.Text.FindHex(code.Instruction, " $") - memoryLocation)
                {
                    case CONTROL_STATUS:
                        code.Comment += "; ADC_CONTROL_STATUS";
                        break;

                    case HI_DATA_BYTE:
                        code.Comment += "; ADC_HI_DATA_BYTE";
                        break;

                    case LO_DATA_BYTE:
                        code.Comment += "; ADC_LO_DATA_BYTE";
                        break;
                }  
            }
        }
    }
}
