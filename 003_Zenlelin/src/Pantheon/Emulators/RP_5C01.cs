/*
 * Emulates a clock chip whose sixteen 4-bit registers are reached by first latching a register
 * number with Select and then calling Read or Write. Registers 0–12 sit in four banks chosen by
 * the low two bits of the mode register (register 13), and 14 and 15 hold the test and reset
 * values. When actualTime is set and bank 0 is active, registers 0–5 return digits of the host
 * clock. GetSnapshot and SetSnapshot must keep the same field order. GetStatus fills display rows
 * and flags differences against another instance.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class RP_5C01
    {
        public const int REGISTER_BLOCKS = 4;
        public const int REGISTERS_IN_BLOCK = 13;

        public byte selectedRegister;
        public byte[,] blockRegister = new byte[REGISTER_BLOCKS, REGISTERS_IN_BLOCK];
        /// <summary>
        /// Starts in bank 0 with bit 3 set, which GetStatus reports as seconds "Active".
        /// </summary>
        public byte modeRegister = 0b1000;
        public byte testRegister;
        public byte resetRegister;

        public bool actualTime;

        public Device device;
        public Memory memory;

        public RP_5C01(Device device)
        {
            this.device = device;
            this.memory = device.memory;
        }

        public void Select(byte val)
        {
            // Masking keeps the number in 0..15: values 13–15 are handled by the switches, and
            // 0..12 index the block array directly.
            selectedRegister = (byte)(val & 0b1111);
        }

        public byte Read()
        {
            switch (selectedRegister)
            {
                // Register 13 is the mode register and is shared by all banks; the block-size
                // constant doubles as its number.
                case REGISTERS_IN_BLOCK:
                    return (byte)modeRegister;
                // Reads of 14 and 15 log the current bank and yield 0 rather than the stored test
                // or reset value.
                case 14:
                    System.Console.WriteLine("RTC read " + selectedRegister.ToString("X2") +
                        "(" + (modeRegister & 0b11).ToString() + ")");
                    return (byte)0;
                case 15:
                    System.Console.WriteLine("RTC read " + selectedRegister.ToString("X2") +
                        "(" + (modeRegister & 0b11).ToString() + ")");
                    return (byte)0;
            }

            // Each register holds one decimal digit, so at 14:37:09 registers 0–5 return 9, 0, 7,
            // 3, 4, 1.
            if (actualTime && (modeRegister & 0b11) == 0)
            {
                switch (selectedRegister)
                {
                    case 0:
                        return (byte)(DateTime.Now.Second % 10);
                    case 1:
                        return (byte)(DateTime.Now.Second / 10);
                    case 2:
                        return (byte)(DateTime.Now.Minute % 10);
                    case 3:
                        return (byte)(DateTime.Now.Minute / 10);
                    case 4:
                        return (byte)(DateTime.Now.Hour % 10);
                    case 5:
                        return (byte)(DateTime.Now.Hour / 10);
                }
            }


            // Registers 6–12 in bank 0, and all of 0–12 otherwise, return what Write stored.
            return (byte)blockRegister[modeRegister & 0b11, selectedRegister];
        }

        public void Write(byte val)
        {
            switch(selectedRegister)
            {
                case REGISTERS_IN_BLOCK:
                    // Changing the low two bits redirects later block accesses to another bank.
                    modeRegister = (byte)(val & 0b1111);
                    return;
                case 14:
                    testRegister = (byte)(val & 0b1111);
                    return;
                case 15:
                    resetRegister = (byte)(val & 0b1111);
                    return;
                default:
                    // Only the low nibble is kept, in the bank the mode register selects now.
                    blockRegister[modeRegister & 0b11,selectedRegister] = (byte)(val & 0b1111);
                    return;
            }
        }

        /// <summary>
        /// Writes 56 values: the register number, the four banks row by row (13 each), then mode,
        /// test and reset; actualTime is not included.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(selectedRegister);

            for (int b = 0; b < REGISTER_BLOCKS; b++)
            {
                for (int i = 0;i < REGISTERS_IN_BLOCK; i++)
                {
                    snapshot.Write(blockRegister[b, i]);
                }
            }

            snapshot.Write(modeRegister);
            snapshot.Write(testRegister);
            snapshot.Write(resetRegister);
            

            return true;
        }

        /// <summary>
        /// Must read in exactly the order GetSnapshot wrote; actualTime keeps its current value.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            selectedRegister = snapshot.ReadByte();

            for (int b = 0; b < REGISTER_BLOCKS; b++)
            {
                for (int i = 0; i < REGISTERS_IN_BLOCK; i++)
                {
                    blockRegister[b, i] = snapshot.ReadByte();
                }
            }

            modeRegister = snapshot.ReadByte();
            testRegister = snapshot.ReadByte();
            resetRegister = snapshot.ReadByte();

            return true;
        }

        /// <summary>
        /// Fills five consecutive entries from pos, so the list needs at least pos+5 items. The
        /// title row is always flagged, while the other rows are flagged only when checkState is
        /// non-null and differs.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, RP_5C01 checkState, int pos)
        {
            DataValue d = dataBlock[pos];
            d.Data = "RTC RP 5C01";
            d.Status = true;

            d = dataBlock[++pos];
            d.Data = "Register";
            d.Value = selectedRegister.ToString("X1");
            d.Status = checkState != null && selectedRegister != checkState.selectedRegister;

            d = dataBlock[++pos];
            d.Data = "Block";
            d.Value = (modeRegister & 0b11).ToString();
            d.Status = checkState != null && (modeRegister & 0b11) != (checkState.modeRegister & 0b11);

            d = dataBlock[++pos];
            d.Data = "Alarm";
            // Bit 2 of the mode register is shown as the alarm enable and bit 3 as the seconds run
            // flag.
            d.Value = BitLogic.IsSet(0b0100, modeRegister) ? "Enabled" : "Disabled";
            d.Status = checkState != null && BitLogic.IsSet(0b0100, modeRegister) != BitLogic.IsSet(0b0100, checkState.modeRegister);

            d = dataBlock[++pos];
            d.Data = "Seconds";
            d.Value = BitLogic.IsSet(0b1000, modeRegister) ? "Active" : "Freeze";
            d.Status = checkState != null && BitLogic.IsSet(0b1000, modeRegister) != BitLogic.IsSet(0b1000, checkState.modeRegister);

            return true;
        }
    }
}
