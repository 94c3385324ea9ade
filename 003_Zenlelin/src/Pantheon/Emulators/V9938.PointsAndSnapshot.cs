/*
 * Reads, combines and writes single pixels in video memory for four bitmap modes, and saves or
 * restores the chip's register and memory state through a Snapshot. Each pixel routine follows the
 * same steps: check the coordinates for the current videoMode, take the old pixel out of its
 * packed byte, combine it with a source value using the logical operation in the low four bits of
 * commandRegister, then write the result back without touching the other pixels in that byte.
 * GetSnapshot and SetSnapshot must handle the same fields in the same order, with the same types.
 */
using System;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        //	Drawing functions for all the video modes
        private void Draw_Point(int y, int x, bool logicalOperation)
        {
            // Starts at zero, so an unmatched videoMode reaches the logical step with 0 as the old
            // pixel. The write switch skips that mode too, so nothing is stored.
            int color = 0;

            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    // Out-of-range coordinates return before any memory access. The limits match
                    // the layout: 256 pixels at 4 bits is 128 bytes per row, and 1024 rows of 128
                    // bytes fill the index range used here.
                    if ((y < 0) || (y >= 1024) || (x < 0) || (x >= 256))
                        return;
                    // Two pixels share a byte, with the even x in the high nibble. Example: y=2,
                    // x=5 gives index 2*128+2=258, and since x is odd the pixel is the low nibble.
                    color = this.videoMemory[y * 128 + x / 2];
                    if ((x & 1) == 0)
                        color >>= 4;
                    else
                        color &= 0x0F;
                    break;
                // GRAPHIC5
                case 0x10:
                    // Here 512 pixels at 2 bits still take 128 bytes per row, so the row count
                    // limit stays 1024 and only the x limit doubles.
                    if ((y < 0) || (y >= 1024) || (x < 0) || (x >= 512))
                        return;
                    // Four pixels share a byte, with x&3 picking the bit pair from the top.
                    // Example: x=6 gives byte x/4=1 and x&3=2, which is bits 3-2, so the value is
                    // shifted right by 2 and masked with 3.
                    color = this.videoMemory[y * 128 + x / 4];
                    switch (x & 3)
                    {
                        case 0: color >>= 6; break;
                        case 1: color = (color >> 4) & 3; break;
                        case 2: color = (color >> 2) & 3; break;
                        case 3: color &= 3; break;
                    }
                    break;
                // GRAPHIC6
                case 0x14:
                    // Here 512 pixels at 4 bits need 256 bytes per row. The row limit drops to 512
                    // so the largest index stays the same as in the 128-byte modes.
                    if ((y < 0) || (y >= 512) || (x < 0) || (x >= 512))
                        return;
                    // Same nibble packing as the 0x0C case, with a 256-byte row stride.
                    color = this.videoMemory[y * 256 + x / 2];
                    if ((x & 1) == 0)
                        color >>= 4;
                    else
                        color &= 0x0F;
                    break;
                // GRAPHIC7
                case 0x1C:
                    // One byte per pixel: 256 pixels make a 256-byte row, so the index is simply
                    // y*256+x.
                    if ((y < 0) || (y >= 512) || (x < 0) || (x >= 256))
                        return;
                    color = this.videoMemory[y * 256 + x];
                    break;
            }

            // The operation code is the low nibble of commandRegister. Codes 0x00-0x04 always
            // apply, and 0x08-0x0C do the same work only when colorRegister is nonzero, so a zero
            // color leaves the pixel as it was.
            if (logicalOperation)
            {
                // colorRegister is used at full width here. Any bits above the pixel width are
                // dropped later, by the masks and byte casts in the write step.
                switch (this.commandRegister & 0x0F)
                {
                    case 0x00:
                        color = this.colorRegister;
                        break;
                    case 0x01:
                        color = this.colorRegister & color;
                        break;
                    case 0x02:
                        color = this.colorRegister | color;
                        break;
                    case 0x03:
                        color = this.colorRegister ^ color;
                        break;
                    case 0x04:
                        // The result can go past the pixel width. Example: colorRegister 3 gives
                        // 252, and an odd-x GRAPHIC4 write stores 252 & 0x0F = 12.
                        color = 255 - this.colorRegister;
                        break;
                    case 0x08:
                        if (this.colorRegister != 0)
                            color = this.colorRegister;
                        break;
                    case 0x09:
                        if (this.colorRegister != 0)
                            color = this.colorRegister & color;
                        break;
                    case 0x0A:
                        if (this.colorRegister != 0)
                            color = this.colorRegister | color;
                        break;
                    case 0x0B:
                        if (this.colorRegister != 0)
                            color = this.colorRegister ^ color;
                        break;
                    case 0x0C:
                        if (this.colorRegister != 0)
                            color = 255 - this.colorRegister;
                        break;
                    // An unknown code only logs a message. color keeps the old pixel value and is
                    // still written back below.
                    default:
                        System.Console.WriteLine("Unsupported logical operator: " + (this.commandRegister & 0x0F).ToString("X1"));
                        break;
                }
            }

            // Puts the new value back into its slot and keeps the neighbouring pixels that share
            // the byte, using the same index formulas as the read step.
            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    // For even x the value goes into the high nibble and the low nibble is kept (&
                    // 0x0F). For odd x the value is masked to 4 bits and the high nibble is kept
                    // (& 0xF0).
                    if ((x & 1) == 0)
                        this.videoMemory[y * 128 + x / 2] = (byte)((color << 4) | (this.videoMemory[y * 128 + x / 2] & 0x0F));
                    else
                        this.videoMemory[y * 128 + x / 2] = (byte)((color & 0x0F) | (this.videoMemory[y * 128 + x / 2] & 0xF0));
                    break;
                // GRAPHIC5
                case 0x10:
                    // Each case clears only its own bit pair. 64-1 (0x3F) keeps bits 5-0 for slot
                    // 0, 255-48 (0xCF) clears bits 5-4, 255-12 (0xF3) clears bits 3-2, and 255-3
                    // (0xFC) clears bits 1-0.
                    switch (x & 3)
                    {
                        // Slot 0 shifts the value into bits 7-6. The (byte) cast drops anything
                        // shifted past bit 7.
                        case 0: this.videoMemory[y * 128 + x / 4] = (byte)((color << 6) | (this.videoMemory[y * 128 + x / 4] & (64 - 1))); break;
                        case 1: this.videoMemory[y * 128 + x / 4] = (byte)(((color & 3) << 4) | (this.videoMemory[y * 128 + x / 4] & (255 - 48))); break;
                        case 2: this.videoMemory[y * 128 + x / 4] = (byte)(((color & 3) << 2) | (this.videoMemory[y * 128 + x / 4] & (255 - 12))); break;
                        case 3: this.videoMemory[y * 128 + x / 4] = (byte)((color & 3) | (this.videoMemory[y * 128 + x / 4] & (255 - 3))); break;
                    }
                    break;
                // GRAPHIC6
                case 0x14:
                    if ((x & 1) == 0)
                        this.videoMemory[y * 256 + x / 2] = (byte)((color << 4) | (this.videoMemory[y * 256 + x / 2] & 0x0F));
                    else
                        this.videoMemory[y * 256 + x / 2] = (byte)((color & 0x0F) | (this.videoMemory[y * 256 + x / 2] & 0xF0));
                    break;
                // GRAPHIC7
                case 0x1C:
                    this.videoMemory[y * 256 + x] = (byte)color;
                    break;
            }
        }

        /// <summary>
        /// Combines the pixel at (sy, sx) into the pixel at (dy, dx) using the logical operation,
        /// so a copy can work one pixel at a time. Both points use the current videoMode layout.
        /// Unlike the overload above, the operation is always applied.
        /// </summary>
        private void Draw_Point(int sy, int sx, int dy, int dx)
        {
            // Both stay zero for an unmatched videoMode. In that case the final switch writes
            // nothing.
            int source = 0, destination = 0;

            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    // If either the source or the destination is out of range, the method returns
                    // and nothing is written, even when the other point is valid.
                    if ((sy < 0) || (sy >= 1024) || (sx < 0) || (sx >= 256) || (dy < 0) || (dy >= 1024) || (dx < 0) || (dx >= 256))
                        return;
                    // Both pixels are taken out of their packed bytes first, so the operation
                    // works on values of pixel width.
                    source = this.videoMemory[sy * 128 + sx / 2];
                    if ((sx & 1) == 0)
                        source >>= 4;
                    else
                        source &= 0x0F;
                    destination = this.videoMemory[dy * 128 + dx / 2];
                    if ((dx & 1) == 0)
                        destination >>= 4;
                    else
                        destination &= 0x0F;
                    break;
                // GRAPHIC5
                case 0x10:
                    if ((sy < 0) || (sy >= 1024) || (sx < 0) || (sx >= 512) || (dy < 0) || (dy >= 1024) || (dx < 0) || (dx >= 512))
                        return;
                    source = this.videoMemory[sy * 128 + sx / 4];
                    switch (sx & 3)
                    {
                        case 0: source >>= 6; break;
                        case 1: source = (source >> 4) & 3; break;
                        case 2: source = (source >> 2) & 3; break;
                        case 3: source &= 3; break;
                    }
                    destination = this.videoMemory[dy * 128 + dx / 4];
                    switch (dx & 3)
                    {
                        case 0: destination >>= 6; break;
                        case 1: destination = (destination >> 4) & 3; break;
                        case 2: destination = (destination >> 2) & 3; break;
                        case 3: destination &= 3; break;
                    }
                    break;
                // GRAPHIC6
                case 0x14:
                    if ((sy < 0) || (sy >= 512) || (sx < 0) || (sx >= 512) || (dy < 0) || (dy >= 512) || (dx < 0) || (dx >= 512))
                        return;
                    source = this.videoMemory[sy * 256 + sx / 2];
                    if ((sx & 1) == 0)
                        source >>= 4;
                    else
                        source &= 0x0F;
                    destination = this.videoMemory[dy * 256 + dx / 2];
                    if ((dx & 1) == 0)
                        destination >>= 4;
                    else
                        destination &= 0x0F;
                    break;
                // GRAPHIC7
                case 0x1C:
                    if ((sy < 0) || (sy >= 512) || (sx < 0) || (sx >= 256) || (dy < 0) || (dy >= 512) || (dx < 0) || (dx >= 256))
                        return;
                    source = this.videoMemory[sy * 256 + sx];
                    destination = this.videoMemory[dy * 256 + dx];
                    break;
            }

            // The same operation table as the single-point version, with the source pixel in place
            // of colorRegister. In codes 0x08-0x0C a zero source pixel leaves the destination as
            // it was.
            switch (this.commandRegister & 0x0F)
            {
                case 0x00:
                    destination = source;
                    break;
                case 0x01:
                    destination = source & destination;
                    break;
                case 0x02:
                    destination = source | destination;
                    break;
                case 0x03:
                    destination = source ^ destination;
                    break;
                case 0x04:
                    // The 255 - source result is cut down to pixel width only by the masks and
                    // casts in the write step.
                    destination = 255 - source;
                    break;
                case 0x08:
                    if (source != 0)
                        destination = source;
                    break;
                case 0x09:
                    if (source != 0)
                        destination = source & destination;
                    break;
                case 0x0A:
                    if (source != 0)
                        destination = source | destination;
                    break;
                case 0x0B:
                    if (source != 0)
                        destination = source ^ destination;
                    break;
                case 0x0C:
                    if (source != 0)
                        destination = 255 - source;
                    break;
                // An unknown code leaves destination as the value it already had, so the write
                // below stores the same pixel again.
                default:
                    System.Console.WriteLine("Unsupported logical operator: " + (this.commandRegister & 0x0F).ToString("X1"));
                    break;
            }

            // Only the destination byte changes. The same masks keep the other pixels packed with
            // it.
            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    if ((dx & 1) == 0)
                        this.videoMemory[dy * 128 + dx / 2] = (byte)((destination << 4) | (this.videoMemory[dy * 128 + dx / 2] & 0x0F));
                    else
                        this.videoMemory[dy * 128 + dx / 2] = (byte)((destination & 0x0F) | (this.videoMemory[dy * 128 + dx / 2] & 0xF0));
                    break;
                // GRAPHIC5
                case 0x10:
                    switch (dx & 3)
                    {
                        // Slot 0 stores into bits 7-6 and keeps bits 5-0 through the 0x3F mask.
                        // Slots 1-3 first cut the value to 2 bits.
                        case 0: this.videoMemory[dy * 128 + dx / 4] = (byte)((destination << 6) | (this.videoMemory[dy * 128 + dx / 4] & (64 - 1))); break;
                        case 1: this.videoMemory[dy * 128 + dx / 4] = (byte)(((destination & 3) << 4) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 48))); break;
                        case 2: this.videoMemory[dy * 128 + dx / 4] = (byte)(((destination & 3) << 2) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 12))); break;
                        case 3: this.videoMemory[dy * 128 + dx / 4] = (byte)((destination & 3) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 3))); break;
                    }
                    break;
                // GRAPHIC6
                case 0x14:
                    if ((dx & 1) == 0)
                        this.videoMemory[dy * 256 + dx / 2] = (byte)((destination << 4) | (this.videoMemory[dy * 256 + dx / 2] & 0x0F));
                    else
                        this.videoMemory[dy * 256 + dx / 2] = (byte)((destination & 0x0F) | (this.videoMemory[dy * 256 + dx / 2] & 0xF0));
                    break;
                // GRAPHIC7
                case 0x1C:
                    this.videoMemory[dy * 256 + dx] = (byte)destination;
                    break;
            }
        }

        /// <summary>
        /// Applies colorRegister to the pixel at (dy, dx), like the first Draw_Point with the
        /// logical step always on. The difference is that the color is first masked to the pixel
        /// width of the mode.
        /// </summary>
        private void Draw_PointVDP(int dy, int dx)
        {
            // The mask below cuts this down before the operation. Example: colorRegister 0x37
            // becomes 0x07 in GRAPHIC4 and 3 in GRAPHIC5. In GRAPHIC7 it stays a full byte.
            int source = this.colorRegister;
            int destination = 0;

            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    if ((dy < 0) || (dy >= 1024) || (dx < 0) || (dx >= 256))
                        return;
                    // With the color cut to 4 bits, the zero test in codes 0x08-0x0C looks only at
                    // the bits that are really drawn. A color such as 0x30 counts as zero here.
                    source &= 0x0F;
                    destination = this.videoMemory[dy * 128 + dx / 2];
                    if ((dx & 1) == 0)
                        destination >>= 4;
                    else
                        destination &= 0x0F;
                    break;
                // GRAPHIC5
                case 0x10:
                    if ((dy < 0) || (dy >= 1024) || (dx < 0) || (dx >= 512))
                        return;
                    // GRAPHIC5 pixels are 2 bits, so only colorRegister bits 1-0 take part.
                    source &= 3;
                    destination = this.videoMemory[dy * 128 + dx / 4];
                    switch (dx & 3)
                    {
                        case 0: destination >>= 6; break;
                        case 1: destination = (destination >> 4) & 3; break;
                        case 2: destination = (destination >> 2) & 3; break;
                        case 3: destination &= 3; break;
                    }
                    break;
                case 0x14:
                    // When mode6HeightFix is set, rows 512-1023 are accepted here instead of
                    // rejected.
                    if ((dy < 0) || (dy >= (this.mode6HeightFix ? 1024 : 512)) || (dx < 0) || (dx >= 512))
                        return;
                    // Folds an accepted row back into 0-511. Example: dy=600 becomes 600 & 0x1ff =
                    // 88. The row stays folded for the write step below, so it always indexes
                    // inside the 512-row range.
                    if (this.mode6HeightFix)
                        dy &= 0x1ff;
                    source &= 0x0F;
                    destination = this.videoMemory[dy * 256 + dx / 2];
                    if ((dx & 1) == 0)
                        destination >>= 4;
                    else
                        destination &= 0x0F;
                    break;
                // GRAPHIC7
                case 0x1C:
                    if ((dy < 0) || (dy >= 512) || (dx < 0) || (dx >= 256))
                        return;
                    // No mask is applied in GRAPHIC7, because every bit of colorRegister is one
                    // bit of the byte-wide pixel.
                    destination = this.videoMemory[dy * 256 + dx];
                    break;
            }

            // The same operation table as the other pixel routines. Because source is already
            // masked, only the 0x04 and 0x0C results can be wider than the pixel.
            switch (this.commandRegister & 0x0F)
            {
                case 0x00:
                    destination = source;
                    break;
                case 0x01:
                    destination = source & destination;
                    break;
                case 0x02:
                    destination = source | destination;
                    break;
                case 0x03:
                    destination = source ^ destination;
                    break;
                case 0x04:
                    destination = 255 - source;
                    break;
                case 0x08:
                    if (source != 0)
                        destination = source;
                    break;
                case 0x09:
                    if (source != 0)
                        destination = source & destination;
                    break;
                case 0x0A:
                    if (source != 0)
                        destination = source | destination;
                    break;
                case 0x0B:
                    if (source != 0)
                        destination = source ^ destination;
                    break;
                case 0x0C:
                    if (source != 0)
                        destination = 255 - source;
                    break;
                // An unknown code only logs. The old destination value is stored again below.
                default:
                    System.Console.WriteLine("Unsupported logical operator: " + (this.commandRegister & 0x0F).ToString("X1"));
                    break;
            }

            // Writes back using the dy that may have been folded above, so the read and the write
            // address the same byte.
            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    if ((dx & 1) == 0)
                        this.videoMemory[dy * 128 + dx / 2] = (byte)((destination << 4) | (this.videoMemory[dy * 128 + dx / 2] & 0x0F));
                    else
                        this.videoMemory[dy * 128 + dx / 2] = (byte)((destination & 0x0F) | (this.videoMemory[dy * 128 + dx / 2] & 0xF0));
                    break;
                // GRAPHIC5
                case 0x10:
                    switch (dx & 3)
                    {
                        case 0: this.videoMemory[dy * 128 + dx / 4] = (byte)((destination << 6) | (this.videoMemory[dy * 128 + dx / 4] & (64 - 1))); break;
                        case 1: this.videoMemory[dy * 128 + dx / 4] = (byte)(((destination & 3) << 4) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 48))); break;
                        case 2: this.videoMemory[dy * 128 + dx / 4] = (byte)(((destination & 3) << 2) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 12))); break;
                        case 3: this.videoMemory[dy * 128 + dx / 4] = (byte)((destination & 3) | (this.videoMemory[dy * 128 + dx / 4] & (255 - 3))); break;
                    }
                    break;
                case 0x14:
                    if ((dx & 1) == 0)
                        this.videoMemory[dy * 256 + dx / 2] = (byte)((destination << 4) | (this.videoMemory[dy * 256 + dx / 2] & 0x0F));
                    else
                        this.videoMemory[dy * 256 + dx / 2] = (byte)((destination & 0x0F) | (this.videoMemory[dy * 256 + dx / 2] & 0xF0));
                    break;
                // GRAPHIC7
                case 0x1C:
                    this.videoMemory[dy * 256 + dx] = (byte)destination;
                    break;
            }
        }

        /// <summary>
        /// Returns the pixel at (y, x) as a number from 0 up to the mode's maximum: 15 for 4-bit
        /// modes, 3 for GRAPHIC5, 255 for GRAPHIC7. This is the same read step the draw routines
        /// use.
        /// </summary>
        private byte Get_Point(int y, int x)
        {
            // Out-of-range coordinates and unlisted modes return this 0, which looks the same as a
            // pixel that really holds color 0.
            byte color = 0;
            switch (this.videoMode)
            {
                // GRAPHIC4
                case 0x0C:
                    if ((y < 0) || (y >= 1024) || (x < 0) || (x >= 256))
                        return color;
                    color = this.videoMemory[y * 128 + x / 2];
                    if ((x & 1) == 0)
                        color >>= 4;
                    else
                        color &= 0x0F;
                    break;
                // GRAPHIC5
                case 0x10:
                    if ((y < 0) || (y >= 1024) || (x < 0) || (x >= 512))
                        return color;
                    color = this.videoMemory[y * 128 + x / 4];
                    switch (x & 3)
                    {
                        case 0: color >>= 6; break;
                        // Shifting promotes a byte to int, so the mask result must be cast back to
                        // byte here. The compound operators in the other cases cast for you.
                        case 1: color = (byte)((color >> 4) & 3); break;
                        case 2: color = (byte)((color >> 2) & 3); break;
                        case 3: color &= 3; break;
                    }
                    break;
                // GRAPHIC6
                case 0x14:
                    if ((y < 0) || (y >= 512) || (x < 0) || (x >= 512))
                        return color;
                    color = this.videoMemory[y * 256 + x / 2];
                    if ((x & 1) == 0)
                        color >>= 4;
                    else
                        color &= 0x0F;
                    break;
                // GRAPHIC7
                case 0x1C:
                    if ((y < 0) || (y >= 512) || (x < 0) || (x >= 256))
                        return color;
                    color = this.videoMemory[y * 256 + x];
                    break;
            }
            return color;
        }

        /// <summary>
        /// Writes the state in a fixed order that SetSnapshot reads back field by field. A field
        /// added to or moved in one method has to be matched in the other, or every later value
        /// will be read out of place. Always returns true.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            // The first field in the stream, written as the uint that SetSnapshot reads with
            // ReadUInt.
            snapshot.Write(this.portFirstByteReceived);
            // VDP state
            snapshot.Write(this.readAheadBuffer);
            //	Status Registers and Control Registers
            snapshot.Write(this.activeStatusRegister);
            snapshot.Write(this.activeControlRegister);
            snapshot.Write(this.activePaletteRegister);
            snapshot.Write(this.increasePaletteRegister);
            snapshot.Write(this.generateIRQ);
            snapshot.Write(this.enabledIRQ);
            snapshot.Write(this.generateLineIRQ);
            snapshot.Write(this.enabledLineIRQ);
            snapshot.Write(this.lineIRQPosition);
            snapshot.Write(this.pendIRQ);
            snapshot.Write(this.displayActive);
            snapshot.Write(this.videoMode);
            snapshot.Write(this.colorBusInputMode);
            snapshot.Write(this.videoMemoryMode);
            snapshot.Write(this.videoMemoryAddress);
            snapshot.Write(this.verticalSizeExtended);
            snapshot.Write(this.displayStartLine);
            snapshot.Write(this.updateCycle);
            snapshot.Write(this.verticalPos);
            snapshot.Write(this.horizontalPos);
            // These fields are written only when the matching flag is set. The flags are not
            // stored, so the restoring instance must have the same allowTilt, allowTiltY,
            // supportV9958 and transferReadyPend values, or the reads after this point will shift.
            if (this.allowTilt)
                snapshot.Write(this.scrollX);
            if (this.allowTiltY)
                snapshot.Write(this.scrollY);

            // The two extra fields exist in the stream only when supportV9958 is true. On a
            // snapshot made without it, they are left out.
            if (this.supportV9958)
            {
                snapshot.Write(this.registerV9958);
                snapshot.Write(this.scrollXV9958);
            }

            // Colour index state
            snapshot.Write(this.backgroundColor);
            snapshot.Write(this.textColor);
            snapshot.Write(this.inverseBackgroundColor);
            snapshot.Write(this.inverseTextColor);
            snapshot.Write(this.blinkingPeriods);
            snapshot.Write(this.transparencyEnabled);
            snapshot.Write(this.spritesActive);
            snapshot.Write(this.bigSprites);
            snapshot.Write(this.scaleSprites);
            snapshot.Write(this.collisionDetected);
            snapshot.Write(this.illegalSpriteIndex);
            snapshot.Write(this.illegalSpriteDetected);
            // The table base fields are written as uint, to match the ReadUInt calls when
            // restoring.
            snapshot.Write(this.colourTable);
            snapshot.Write(this.patternNameTable);
            snapshot.Write(this.patternGeneratorTable);
            snapshot.Write(this.spriteAttributeTable);
            snapshot.Write(this.spriteGeneratorTable);
            // V9938
            snapshot.Write(this.commandRegister);
            snapshot.Write(this.argumentRegister);
            snapshot.Write(this.colorRegister);
            snapshot.Write(this.sourceX);
            snapshot.Write(this.sourceY);
            snapshot.Write(this.destinationX);
            snapshot.Write(this.destinationY);
            snapshot.Write(this.sizeX);
            snapshot.Write(this.sizeY);
            snapshot.Write(this.currentY);
            snapshot.Write(this.currentX);
            snapshot.Write(this.commandExecution);
            snapshot.Write(this.commandExecutionTime);
            snapshot.Write(this.transferReady);
            // Controlled by transferReadyPend, like the tilt and V9958 fields above. The flag
            // itself is not saved.
            if (this.transferReadyPend)
                snapshot.Write(this.transferReadyFlag);

            // Video memory
            snapshot.Write(this.videoMemory);
            // Palette memory
            snapshot.Write(this.paletteMemory);

            // No write is checked, so the result is true whether or not the stream took every
            // field.
            return true;
        }

        /// <summary>
        /// Restores the fields in exactly the order and types that GetSnapshot writes them. Then it
        /// rebuilds the derived palette and display state from what was read. It depends on the
        /// same optional-field flags being set on this instance as on the one that saved the
        /// snapshot.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            // Each read must use the same type as the matching Write. Reading a byte where a uint
            // was written would misalign everything that follows.
            this.portFirstByteReceived = snapshot.ReadUInt();
            // VDP state
            this.readAheadBuffer = snapshot.ReadByte();
            //	Status Registers and Control Registers
            this.activeStatusRegister = snapshot.ReadByte();
            this.activeControlRegister = snapshot.ReadByte();
            this.activePaletteRegister = snapshot.ReadByte();
            this.increasePaletteRegister = snapshot.ReadBoolean();
            this.generateIRQ = snapshot.ReadBoolean();
            this.enabledIRQ = snapshot.ReadBoolean();
            this.generateLineIRQ = snapshot.ReadBoolean();
            this.enabledLineIRQ = snapshot.ReadBoolean();
            this.lineIRQPosition = snapshot.ReadByte();
            this.pendIRQ = snapshot.ReadBoolean();
            this.displayActive = snapshot.ReadBoolean();
            // videoMode is restored directly. The pixel routines choose their layout from it, so a
            // value outside the four handled modes makes them skip memory access.
            this.videoMode = snapshot.ReadByte();
            this.colorBusInputMode = snapshot.ReadBoolean();
            this.videoMemoryMode = snapshot.ReadUInt();
            this.videoMemoryAddress = snapshot.ReadUInt();
            this.verticalSizeExtended = snapshot.ReadBoolean();
            this.displayStartLine = snapshot.ReadUInt();
            this.updateCycle = snapshot.ReadBoolean();
            this.verticalPos = snapshot.ReadInt();
            this.horizontalPos = snapshot.ReadInt();
            // Reads these only when the matching flag is set on this instance, mirroring the
            // conditional writes in GetSnapshot.
            if (this.allowTilt)
                this.scrollX = snapshot.ReadInt();
            if (this.allowTiltY)
                this.scrollY = snapshot.ReadInt();

            if (this.supportV9958)
            {
                this.registerV9958 = snapshot.ReadByte();
                this.scrollXV9958 = snapshot.ReadInt();
            }

            // Colour index state
            this.backgroundColor = snapshot.ReadByte();
            this.textColor = snapshot.ReadByte();
            this.inverseBackgroundColor = snapshot.ReadByte();
            this.inverseTextColor = snapshot.ReadByte();
            this.blinkingPeriods = snapshot.ReadByte();
            this.transparencyEnabled = snapshot.ReadBoolean();
            this.spritesActive = snapshot.ReadBoolean();
            this.bigSprites = snapshot.ReadBoolean();
            this.scaleSprites = snapshot.ReadBoolean();
            this.collisionDetected = snapshot.ReadBoolean();
            this.illegalSpriteIndex = snapshot.ReadByte();
            this.illegalSpriteDetected = snapshot.ReadBoolean();
            this.colourTable = snapshot.ReadUInt();
            this.patternNameTable = snapshot.ReadUInt();
            this.patternGeneratorTable = snapshot.ReadUInt();
            this.spriteAttributeTable = snapshot.ReadUInt();
            this.spriteGeneratorTable = snapshot.ReadUInt();
            // V9938
            this.commandRegister = snapshot.ReadByte();
            this.argumentRegister = snapshot.ReadByte();
            // The restored commandRegister and colorRegister decide the operation and color for
            // the next pixel drawn.
            this.colorRegister = snapshot.ReadByte();
            this.sourceX = snapshot.ReadUInt();
            this.sourceY = snapshot.ReadUInt();
            this.destinationX = snapshot.ReadUInt();
            this.destinationY = snapshot.ReadUInt();
            this.sizeX = snapshot.ReadUInt();
            this.sizeY = snapshot.ReadUInt();
            this.currentY = snapshot.ReadUInt();
            this.currentX = snapshot.ReadUInt();
            this.commandExecution = snapshot.ReadBoolean();
            this.commandExecutionTime = snapshot.ReadInt();
            this.transferReady = snapshot.ReadBoolean();
            // Must stay last among the register fields, before the memory blocks, to keep the same
            // order as GetSnapshot.
            if (this.transferReadyPend)
                this.transferReadyFlag = snapshot.ReadBoolean();

            // Video memory
            snapshot.ReadBytes(this.videoMemory);
            // Palette memory
            snapshot.ReadBytes(this.paletteMemory);

            // Called only after paletteMemory and the mode fields are loaded, since the palette
            // and display setup are rebuilt from the restored values. Calling them earlier would
            // use the old state.
            this.UpdatePalette();
            this.SetUpDisplay();

            // Returns true even if the stream held fewer fields than expected.
            return true;
        }
    }
}
