/*
 * Carries out the video processor command held in the upper four bits of commandRegister, reading
 * and writing videoMemory through the source, destination, size, color and argument fields shared
 * across the partial class. Graphics modes 4 and 5 keep 128-byte rows with two and four dots per
 * byte, mode 6 keeps 256-byte rows with two dots per byte, and mode 7 keeps one byte per dot. Most
 * codes finish within one call, while 0xb and 0xf write one dot or byte per call, holding their
 * position in currentX/currentY and their progress in commandExecution and transferReady until the
 * last step sets transferReadyFlag.
 */
using System;
using System.IO.Compression;
using System.Timers;
using System.Xml.Linq;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        #region Instruction Handler (Commands)

        /// <summary>
        /// Every call first applies the optional sizeX and sizeY adjustments for codes 0x8 and up,
        /// then dispatches on the code, then restores sizeX. Codes 0xa, 0xb and 0xf test
        /// transferReady, so only their first call latches a start position; for 0xb and 0xf, later
        /// calls continue from currentX/currentY.
        /// </summary>
        private void ExecuteCommand_End()
        {
            // The rounding below writes to the sizeX field itself, so the caller's value is kept
            // here and put back at the end of the method; without that, repeated calls for a
            // stepped command would keep shrinking it.
            uint tempSizeX = sizeX;
            // The rounding happens only when the sizeXModeFix switch is on and the command code is
            // 0x8 or higher. Modes other than 4, 5 and 6 are left untouched.
            if (sizeXModeFix && (commandRegister >> 4) >= 0x8)
            {
                switch (videoMode)
                {
                    case GRAPHICS_MODE_4:
                        // With sizeXModeFix_ on, rounding is narrower. For example, sizeX 5 with
                        // sourceX 4 becomes 4, but sizeX 5 with sourceX 3 stays 5.
                        if (sizeXModeFix_)
                        {
                            if (sizeX != (sizeX / 2) * 2 && sourceX % 2 == 0)
                            {
                                sizeX = (sizeX / 2) * 2;
                            }
                        }
                        else
                        {
                            // Rounds down to an even width unconditionally, so 7 becomes 6 and 1
                            // becomes 0.
                            sizeX = (sizeX / 2) * 2;
                        }
                        break;
                    case GRAPHICS_MODE_5:
                        // Mode 5 rounds down to a multiple of four, so 7 becomes 4 and 3 becomes
                        // 0. A width of 0 then takes the full-row default in the branches that
                        // treat zero that way; for example, 0xc then fills 128 bytes.
                        sizeX = (sizeX / 4) * 4;
                        break;
                    case GRAPHICS_MODE_6:
                        // Same rule as mode 4, since both modes hold two dots per byte.
                        if (sizeXModeFix_)
                        {
                            if (sizeX != (sizeX / 2) * 2 && sourceX % 2 == 0)
                            {
                                sizeX = (sizeX / 2) * 2;
                            }
                        }
                        else
                        {
                            sizeX = (sizeX / 2) * 2;
                        }
                        break;
                }
            }
            // A zero sizeY is replaced by 256 only when sizeYFix is on and the code is 0x8 or
            // higher. Unlike sizeX, this change is not restored, so sizeY stays 256 after the
            // call.
            if (sizeYFix && sizeY == 0 && (commandRegister >> 4) >= 0x8)
            {
                sizeY = 256;
            }
            // Each case handles one code, 0x0 to 0xf. Codes 0x1 to 0x3 fall through to the
            // unsupported message.
            switch (commandRegister >> 4)
            {
                // Clearing both flags ends a stepped 0xa, 0xb or 0xf command in progress. The next
                // call for those codes sees transferReady false and latches a fresh start
                // position.
                case 0x0:
                    commandExecution = false;
                    transferReady = false;
                    break;
                case 0x4:
                    // Reads the single dot at the source coordinates into sourceColor; Y is passed
                    // before X, as in every point call here.
                    sourceColor = Get_Point((int)sourceY, (int)sourceX);
                    break;
                case 0x5:
                    // Draws one dot at the destination coordinates.
                    Draw_Point((int)destinationY, (int)destinationX, true);
                    break;
                case 0x6:
                    // Reset first so that a search which runs off the row edge reports no match.
                    colorFound = false;
                    // 0:=The area to search is where the color code does not match 1:=The area to search is where the color code matches
                    // So with EQ (bit 1) set the search stops at the first colour that differs.
                    bool notEqual = Utils.BitLogic.IsSet(2, argumentRegister);
                    // A match leaves colorFound true and colorPosition at the matching X. Running
                    // off the left edge gives 0x1ff, and running off the right edge gives the row
                    // width in dots. For a video mode not listed here, colorPosition keeps its old
                    // value.
                    switch (videoMode)
                    {
                        case GRAPHICS_MODE_4:
                            {
                                // The inclusive bound of 256 lets the edge branches always run
                                // before the loop ends when sourceX is 0..255. Rightward reaches X
                                // 256 by offset 256, and leftward reaches -1 by offset sourceX+1.
                                for (int offset = 0; offset <= 256; offset++)
                                {
                                    int positionY = (int)sourceY;
                                    // Argument flag 4 makes the search walk toward smaller X;
                                    // otherwise it walks toward larger X. The start dot itself is
                                    // tested at offset 0.
                                    int positionX = (int)(sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -offset : offset));
                                    if (positionX >= 0 && positionX < 256)
                                    {
                                        // Each 128-byte row holds 256 dots, two per byte. For
                                        // example, X 13 on row 2 is byte 2*128+6 = 262; X is odd,
                                        // so the dot is the low nibble.
                                        int colorCode = videoMemory[positionY * 128 + (positionX >> 1)];
                                        // an even X selects the high order 4 bits of the byte
                                        colorCode = (positionX & 0x1) == 0 ? colorCode >> 4 : colorCode & 0xF;
                                        // The EQ-style flag chooses between stopping at the first
                                        // dot that differs from the low four bits of colorRegister
                                        // and stopping at the first dot that equals them.
                                        if ((notEqual && colorCode != (colorRegister & 0xF)) || (!notEqual && colorCode == (colorRegister & 0xF)))
                                        {
                                            colorPosition = positionX;
                                            colorFound = true;
                                            break;
                                        }
                                    }
                                    else if (Utils.BitLogic.IsSet(4, argumentRegister))
                                    {
                                        // the direction of search of the color code is Minus X
                                        colorPosition = 0x1ff;
                                        break;
                                    }
                                    else
                                    {
                                        // For example, with sourceX 250, searching rightward with
                                        // no hit, offsets 0..5 test X 250..255. Offset 6 reaches
                                        // 256, which is reported here.
                                        colorPosition = 256;
                                        break;
                                    }
                                }
                                break;
                            };
                        case GRAPHICS_MODE_5: // Screen 6
                            {
                                // Same walk as mode 4, but the row width and the loop bound come
                                // from SCREEN_WIDTH.
                                for (int offset = 0; offset <= V9938.SCREEN_WIDTH; offset++)
                                {
                                    int positionY = (int)sourceY;
                                    int positionX = (int)(sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -offset : offset));
                                    if (positionX >= 0 && positionX < V9938.SCREEN_WIDTH)
                                    {
                                        // Four 2-bit dots share each byte of a 128-byte row, so
                                        // the byte is X/4 and X mod 4 picks the bit pair. For
                                        // example, X 6 is byte 1, case 2, bits 3-2.
                                        int colorCode = videoMemory[positionY * 128 + (positionX >> 2)];
                                        switch (positionX & 0x3)
                                        {
                                            //Bit 7-6 := Dot color code of (DX,DY)
                                            case 0:
                                                colorCode >>= 6;
                                                break;
                                            //Bit 5-4 := Dot color code of (DX+1,DY)
                                            case 1:
                                                colorCode = (colorCode >> 4) & 0x3;
                                                break;
                                            //Bit 3-2 := Dot color code of (DX+2,DY)
                                            case 2:
                                                colorCode = (colorCode >> 2) & 0x3;
                                                break;
                                            //Bit 1-0 := Dot color code of (DX+3,DY)
                                            case 3:
                                                colorCode = colorCode & 0x3;
                                                break;
                                        }
                                        // Only the low two bits of colorRegister are compared,
                                        // matching the 2-bit dot width.
                                        if ((notEqual && colorCode != (colorRegister & 0x3)) || (!notEqual && colorCode == (colorRegister & 0x3)))
                                        {
                                            colorPosition = positionX;
                                            colorFound = true;
                                            break;
                                        }
                                    }
                                    else if (Utils.BitLogic.IsSet(4, argumentRegister))
                                    {
                                        // the direction of search of the color code is Minus X
                                        colorPosition = 0x1ff;
                                        break;
                                    }
                                    else
                                    {
                                        // A rightward miss reports SCREEN_WIDTH, the first X past
                                        // the row.
                                        colorPosition = SCREEN_WIDTH;
                                        break;
                                    }
                                }
                                break;
                            };
                        case GRAPHICS_MODE_6:
                            {
                                for (int offset = 0; offset <= V9938.SCREEN_WIDTH; offset++)
                                {
                                    int positionY = (int)sourceY;
                                    int positionX = (int)(sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -offset : offset));
                                    if (positionX >= 0 && positionX < V9938.SCREEN_WIDTH)
                                    {
                                        // Mode 6 rows are 256 bytes of two 4-bit dots each, so the
                                        // byte is Y*256 + X/2. The nibble is chosen as in mode 4.
                                        int colorCode = videoMemory[positionY * 256 + (positionX >> 1)];
                                        // an even X selects the high order 4 bits of the byte
                                        colorCode = (positionX & 0x1) == 0 ? colorCode >> 4 : colorCode & 0xF;
                                        // Compares against the low four bits of colorRegister.
                                        if ((notEqual && colorCode != (colorRegister & 0xF)) || (!notEqual && colorCode == (colorRegister & 0xF)))
                                        {
                                            colorPosition = positionX;
                                            colorFound = true;
                                            break;
                                        }
                                    }
                                    else if (Utils.BitLogic.IsSet(4, argumentRegister))
                                    {
                                        // the direction of search of the color code is Minus X
                                        colorPosition = 0x1ff;
                                        break;
                                    }
                                    else
                                    {
                                        colorPosition = SCREEN_WIDTH;
                                        break;
                                    }
                                }
                                break;
                            };
                        case GRAPHICS_MODE_7:
                            {
                                for (int offset = 0; offset <= 256; offset++)
                                {
                                    int positionY = (int)sourceY;
                                    int positionX = (int)(sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -offset : offset));
                                    if (positionX >= 0 && positionX < 256)
                                    {
                                        // Mode 7 holds one byte per dot, so the whole
                                        // colorRegister byte is compared with no masking.
                                        if ((notEqual && colorRegister != videoMemory[positionY * 256 + positionX]) || (!notEqual && colorRegister == videoMemory[positionY * 256 + positionX]))
                                        {
                                            colorPosition = positionX;
                                            colorFound = true;
                                            break;
                                        }
                                    }
                                    else if (Utils.BitLogic.IsSet(4, argumentRegister))
                                    {
                                        // the direction of search of the color code is Minus X
                                        colorPosition = 0x1ff;
                                        break;
                                    }
                                    else
                                    {
                                        // A rightward miss in mode 7 reports 256.
                                        colorPosition = 256;
                                        break;
                                    }
                                }
                                break;
                            };
                    }
                    break;
                case 0x7:
                    {
                        // dest
                        int lineY = (int)destinationY;
                        int lineX = (int)destinationX;

                        // Argument flag 1 swaps which size goes on which axis: with it set, sizeX
                        // spans Y and sizeY spans X. Flag 8 makes the Y span negative and flag 4
                        // makes the X span negative. For example, destination (Y 0, X 0) with
                        // sizeX 4, sizeY 2 and no flags ends at (2, 4).
                        int endY = (int)(destinationY + (Utils.BitLogic.IsSet(1, argumentRegister) ? sizeX : sizeY) * (Utils.BitLogic.IsSet(8, argumentRegister) ? -1 : 1));
                        int endX = (int)(destinationX + (Utils.BitLogic.IsSet(1, argumentRegister) ? sizeY : sizeX) * (Utils.BitLogic.IsSet(4, argumentRegister) ? -1 : 1));
                        // The two absolute spans decide the major axis below, and the step signs
                        // carry the direction back in.
                        int deltaY = Math.Abs(endY - lineY);
                        int deltaX = Math.Abs(endX - lineX);

                        int stepY = (endY >= lineY) ? 1 : -1;
                        int stepX = (endX >= lineX) ? 1 : -1;

                        // horizontal line
                        if (deltaX >= deltaY)
                        {
                            // Starting the error at half of the major delta rounds the minor axis
                            // to the nearest point instead of always lagging.
                            int error = deltaX >> 1;
                            // Walks the major X axis one dot per pass and draws every point except
                            // the end point, which is drawn after the loop. Tracing (0,0) to
                            // (2,4): error starts at 2 and the dots drawn are (0,0), (1,1), (1,2)
                            // and (2,3), then (2,4) after the loop.
                            while (lineX != endX)
                            {
                                Draw_Point(lineY, lineX, true);
                                // The minor span builds up in error. Each time it reaches the
                                // major span, Y moves one step and the major span is taken back
                                // out.
                                error = error + deltaY;
                                if (error >= deltaX)
                                {
                                    error = error - deltaX;
                                    lineY = lineY + stepY;
                                }
                                lineX = lineX + stepX;
                            }
                        }
                        else
                        {
                            // Mirror of the X-major walk, with Y as the major axis, stepping X
                            // whenever the built-up X span reaches deltaY.
                            int error = deltaY >> 1;
                            while (lineY != endY)
                            {
                                Draw_Point(lineY, lineX, true);
                                error = error + deltaX;
                                if (error >= deltaY)
                                {
                                    error = error - deltaY;
                                    lineX = lineX + stepX;
                                }
                                lineY = lineY + stepY;
                            }
                        }
                        // Because the loops stop on reaching the end point, that point is drawn
                        // here. A zero-length line, with both sizes 0, still draws exactly one dot
                        // at the destination.
                        Draw_Point(endY, endX, true);
                        break;
                    }
                case 0x8:
                    {
                        // Diagnostic output only; with sizeY 0 the row loop below draws nothing.
                        // When sizeYFix is on, sizeY was already raised to 256 for this code.
                        if (sizeY == 0)
                        {
                            Console.WriteLine(sizeY + " " + sizeX);
                        }

                        // Size
                        for (int row = 0; row < sizeY; row++)
                        {
                            // Works dot by dot over the rectangle. The width is sizeX, or, when
                            // sizeX is 0, 256 dots in modes 4 and 7 and SCREEN_WIDTH dots
                            // otherwise. The bound is re-evaluated on every pass but does not
                            // change inside the loop.
                            for (int column = 0; column < (sizeX != 0 ? sizeX : (uint)(videoMode == GRAPHICS_MODE_4 || videoMode == GRAPHICS_MODE_7 ? 256 : SCREEN_WIDTH)); column++)
                            {
                                // Argument flags 8 and 4 make rows and columns grow toward smaller
                                // Y and X from the destination corner.
                                Draw_PointVDP((int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row), (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column));
                            }
                        }
                    }
                    break;
                case 0x9:
                    {
                        if (sizeY == 0)
                        {
                            // Diagnostic output only; a sizeY of 0 copies nothing.
                            Console.WriteLine(sizeY + " " + sizeX);
                        }

                        // Size
                        for (int row = 0; row < sizeY; row++)
                        {
                            for (int column = 0; column < (sizeX != 0 ? sizeX : (uint)(videoMode == GRAPHICS_MODE_4 || videoMode == GRAPHICS_MODE_7 ? 256 : SCREEN_WIDTH)); column++)
                            {
                                // The same row and column offsets, with the same direction flags,
                                // are applied to both corners. Each source dot is therefore paired
                                // with the destination dot at the same relative position.
                                Draw_Point((int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row), (int)sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column), (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row), (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column));
                            }
                        }
                    }
                    break;
                case 0xa:
                    // Diagnostic output only; this code does not use the sizes itself.
                    if (sizeY == 0 || sizeX == 0)
                    {
                        Console.WriteLine(sizeY + " " + sizeX);
                    }
                    // Only the first call raises both flags and latches currentX/currentY to the
                    // source corner. While transferReady stays set, later calls change nothing
                    // here.
                    if (transferReady == false)
                    {
                        commandExecution = true;
                        transferReady = true;
                        currentY = sourceY;
                        currentX = sourceX;
                    }
                    break;

                case 0xb:
                    // The first call of the sequence starts at the destination corner. Every call,
                    // including this first one, then handles one dot.
                    if (!transferReady)
                    {
                        commandExecution = true;
                        transferReady = true;
                        currentY = destinationY;
                        currentX = destinationX;
                        if (sizeY == 0 || sizeX == 0)
                        {
                            Console.WriteLine(sizeY + " " + sizeX);
                        }
                    }
                    // When ignoreCommandB is nonzero and equals the CPU program counter, the dot
                    // is not drawn. The position below still advances, so the rectangle walk stays
                    // in step.
                    if (ignoreCommandB == 0 || device.cpu.ProgramCounter() != ignoreCommandB)
                    {
                        Draw_Point((int)currentY, (int)currentX, true);
                    }

                    if (Utils.BitLogic.IsSet(4, argumentRegister))
                    {
                        // Leftward walk: the row wraps once X has gone sizeX dots to the left. For
                        // example, destinationX 10 and sizeX 3 draw 10, 9 and 8, then 7 meets the
                        // limit and X returns to 10.
                        currentX--;
                        if (currentX <= destinationX - sizeX)
                        {
                            currentX = destinationX;
                        }
                    }
                    else
                    {
                        currentX++;
                        // Rightward walk: the row wraps after sizeX dots. For example,
                        // destinationX 10 and sizeX 3 draw 10, 11 and 12, then 13 wraps back to
                        // 10.
                        if (currentX >= destinationX + sizeX)
                        {
                            currentX = destinationX;
                        }
                        else
                        {
                            // Before the size limit is reached, the row also wraps at the right
                            // screen edge: X 256 in modes 4 and 7, X 512 in modes 5 and 6.
                            switch (videoMode)
                            {
                                case GRAPHICS_MODE_4:
                                case GRAPHICS_MODE_7:
                                    {
                                        if (currentX == 256)
                                        {
                                            currentX = destinationX;
                                        }
                                        break;
                                    }
                                case GRAPHICS_MODE_5:
                                case GRAPHICS_MODE_6:
                                    {
                                        if (currentX == 512)
                                        {
                                            currentX = destinationX;
                                        }
                                        break;
                                    }

                            }
                        }
                    }
                    // X being back at destinationX marks a finished row. For example, destinationY
                    // 5 and sizeY 2 continue after the first row (Y 6 < 7) and finish after the
                    // second row (Y 7).
                    if (currentX == destinationX)
                    {
                        if (Utils.BitLogic.IsSet(8, argumentRegister))
                        {
                            currentY--;
                            if (currentY > destinationY - sizeY)
                            {
                                // This break leaves the whole command switch with both flags still
                                // set, so the next call carries on with the next row.
                                break;
                            }
                        }
                        else
                        {
                            currentY++;
                            if (currentY < destinationY + sizeY)
                            {
                                break;
                            }
                        }
                        // After the last row, both flags are cleared and transferReadyFlag is
                        // raised, so the next call for this code starts a new rectangle.
                        commandExecution = false;
                        transferReady = false;
                        transferReadyFlag = true;
                    }
                    break;
                case 0xc:
                    // Fills whole bytes with colorRegister rather than single dots, so every dot
                    // packed in a byte gets the same bit pattern. Modes other than 4-7 do nothing.
                    switch (videoMode)
                    {
                        case GRAPHICS_MODE_4:
                            // Mode 4 has two dots per byte, so the byte count is sizeX/2, or 128
                            // when sizeX is 0. For example, destinationX 10 and sizeX 6 fill bytes
                            // 5, 6 and 7 of each row, or bytes 5, 4 and 3 with flag 4 set.
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 2 : 128); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    // Bytes outside 0..127 horizontally and rows above Y 0 are
                                    // skipped. There is no upper row check or row masking in this
                                    // mode.
                                    if (targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        videoMemory[targetY * 128 + targetX] = colorRegister;
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_5:
                            for (int row = 0; row < sizeY; row++)
                            {
                                // Mode 5 has four dots per byte, so both the byte count and the
                                // start byte are divided by four.
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 4 : 128); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 4 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        videoMemory[targetY * 128 + targetX] = colorRegister;
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_6:
                            for (int row = 0; row < sizeY; row++)
                            {
                                // Mode 6 rows are 256 bytes, so the default byte count and the
                                // column limit are 256.
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 2 : 256); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        // The row index is masked to 0..511 before the 256-byte
                                        // row stride is applied.
                                        videoMemory[(targetY & 511) * 256 + targetX] = colorRegister;
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_7:
                            for (int row = 0; row < sizeY; row++)
                            {
                                // Mode 7 stores one dot per byte, so the sizes and coordinates are
                                // used as they are, with a default width of 256.
                                for (int column = 0; column < (sizeX != 0 ? sizeX : 256); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        videoMemory[(targetY & 511) * 256 + targetX] = colorRegister;
                                    }
                                }
                            }
                            break;
                    }
                    break;
                case 0xd:
                    // Byte-level copy. Each destination byte is written right after its source
                    // byte is read, in the order set by the direction flags, so that order decides
                    // what an overlapping copy reads.
                    switch (videoMode)
                    {
                        case GRAPHICS_MODE_4:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 2 : 128); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)sourceX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 128 && targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        // Mode 4 masks only the source row, to 0..1023; the
                                        // destination row is used unmasked.
                                        videoMemory[targetY * 128 + targetX] = videoMemory[(originY & 1023) * 128 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_5:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 4 : 128); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 4 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)sourceX / 4 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 128 && targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        // Mode 5 applies no row mask to either side.
                                        videoMemory[targetY * 128 + targetX] = videoMemory[originY * 128 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_6:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (sizeX != 0 ? sizeX / 2 : 256); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)sourceX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 256 && targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        // Modes 6 and 7 mask both rows to 0..511 within 256-byte
                                        // rows.
                                        videoMemory[(targetY & 511) * 256 + targetX] = videoMemory[(originY & 511) * 256 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_7:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (sizeX != 0 ? sizeX : 256); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)sourceX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 256 && targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        videoMemory[(targetY & 511) * 256 + targetX] = videoMemory[(originY & 511) * 256 + originX];
                                    }
                                }
                            }
                            break;
                    }
                    break;
                case 0xe:
                    // Unlike 0xd, the column count ignores sizeX. It runs from destinationX to the
                    // row edge: rightward it covers the remaining bytes, and leftward it takes
                    // destinationX's byte index as the count.
                    switch (videoMode)
                    {
                        case GRAPHICS_MODE_4:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (Utils.BitLogic.IsSet(4, argumentRegister) ? destinationX / 2 : 128 - destinationX / 2); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    // The source X byte is taken from destinationX, not sourceX,
                                    // so each byte moves only vertically, from row sourceY+row to
                                    // row destinationY+row at the same X.
                                    int originX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 128 && targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        videoMemory[targetY * 128 + targetX] = videoMemory[(originY & 1023) * 128 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_5:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (Utils.BitLogic.IsSet(4, argumentRegister) ? destinationX / 4 : 128 - destinationX / 4); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 4 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)destinationX / 4 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 128 && targetY >= 0 && targetX >= 0 && targetX < 128)
                                    {
                                        videoMemory[targetY * 128 + targetX] = videoMemory[originY * 128 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_6:
                            for (int row = 0; row < sizeY; row++)
                            {
                                for (int column = 0; column < (Utils.BitLogic.IsSet(4, argumentRegister) ? destinationX / 2 : 256 - destinationX / 2); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)destinationX / 2 + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 256 && targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        videoMemory[(targetY & 511) * 256 + targetX] = videoMemory[(originY & 511) * 256 + originX];
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_7:
                            for (int row = 0; row < sizeY; row++)
                            {
                                // For example, in mode 7 with destinationX 200 and flag 4 clear,
                                // 56 bytes per row are copied, covering X 200 to 255.
                                for (int column = 0; column < (Utils.BitLogic.IsSet(4, argumentRegister) ? destinationX : 256 - destinationX); column++)
                                {
                                    int targetY = (int)destinationY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int targetX = (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    int originY = (int)sourceY + (Utils.BitLogic.IsSet(8, argumentRegister) ? -row : row);
                                    int originX = (int)destinationX + (Utils.BitLogic.IsSet(4, argumentRegister) ? -column : column);
                                    if (originY >= 0 && originX >= 0 && originX < 256 && targetY >= 0 && targetX >= 0 && targetX < 256)
                                    {
                                        videoMemory[(targetY & 511) * 256 + targetX] = videoMemory[(originY & 511) * 256 + originX];
                                    }
                                }
                            }
                            break;
                    }
                    break;
                case 0xf:
                    // As in 0xb, only the first call latches currentX/currentY to the destination
                    // corner. Each call then writes one byte.
                    if (!transferReady)
                    {
                        commandExecution = true;
                        transferReady = true;
                        currentY = destinationY;
                        currentX = destinationX;
                        if (sizeY == 0)
                        {
                            Console.WriteLine("SizeY == 0");
                        }
                    }

                    switch (videoMode)
                    {
                        case GRAPHICS_MODE_4:
                            {
                                // Writes a whole byte holding two dots and moves X by two dots.
                                // For example, destinationX 8 and sizeX 4 write bytes 4 and 5 of
                                // the row, then X reaches 12 and wraps to 8.
                                videoMemory[(int)currentY * 128 + (int)(currentX / 2)] = colorRegister;
                                if (Utils.BitLogic.IsSet(4, argumentRegister))
                                {
                                    currentX -= 2;
                                    // The wrap width is sizeX, or 256 dots when sizeX is 0; the
                                    // same limit applies in both directions.
                                    if (currentX <= destinationX - (sizeX != 0 ? sizeX : 256))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                else
                                {
                                    currentX += 2;
                                    if (currentX >= destinationX + (sizeX != 0 ? sizeX : 256))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                break;
                            }
                        case GRAPHICS_MODE_5:
                            {
                                // Mode 5 writes four dots per byte and steps X by four, with a
                                // default width of 512 dots. For example, destinationX 8 and sizeX
                                // 8 write bytes 2 and 3 of the row.
                                videoMemory[(int)currentY * 128 + (int)(currentX / 4)] = colorRegister;
                                if (Utils.BitLogic.IsSet(4, argumentRegister))
                                {
                                    currentX -= 4;
                                    if (currentX <= destinationX - (sizeX != 0 ? sizeX : 512))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                else
                                {
                                    currentX += 4;
                                    if (currentX >= destinationX + (sizeX != 0 ? sizeX : 512))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                break;
                            }
                        case GRAPHICS_MODE_6:
                            {
                                // Mode 6 writes two dots per byte in 256-byte rows and steps X by
                                // two, with a default width of 512 dots.
                                videoMemory[(int)currentY * 256 + (int)(currentX / 2)] = colorRegister;
                                if (Utils.BitLogic.IsSet(4, argumentRegister))
                                {
                                    currentX -= 2;
                                    if (currentX <= destinationX - (sizeX != 0 ? sizeX : 512))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                else
                                {
                                    currentX += 2;
                                    if (currentX >= destinationX + (sizeX != 0 ? sizeX : 512))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                break;
                            }
                        case GRAPHICS_MODE_7:
                            {
                                // Mode 7 writes one dot per byte and steps X by one, with a
                                // default width of 256 dots.
                                videoMemory[(int)currentY * 256 + (int)currentX] = colorRegister;
                                if (Utils.BitLogic.IsSet(4, argumentRegister))
                                {
                                    currentX--;
                                    if (currentX <= destinationX - (sizeX != 0 ? sizeX : 256))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                else
                                {
                                    currentX++;
                                    if (currentX >= destinationX + (sizeX != 0 ? sizeX : 256))
                                    {
                                        currentX = destinationX;
                                    }
                                }
                                break;
                            }
                    }
                    // Row advance and completion work the same way as in 0xb. Breaking out early
                    // keeps the flags set for the next call, and the final row clears them and
                    // raises transferReadyFlag.
                    if (currentX == destinationX)
                    {
                        if (Utils.BitLogic.IsSet(8, argumentRegister))
                        {
                            currentY--;
                            if (currentY > destinationY - sizeY)
                            {
                                break;
                            }
                        }
                        else
                        {
                            currentY++;
                            if (currentY < destinationY + sizeY)
                            {
                                break;
                            }
                        }
                        commandExecution = false;
                        transferReady = false;
                        transferReadyFlag = true;
                    }
                    break;
                case 0x1:
                case 0x2:
                case 0x3:
                // Codes 0x1 to 0x3 and any other value only log the hexadecimal code; no state
                // changes.
                default:
                    Console.WriteLine("Unsupported command: " + (commandRegister >> 4).ToString("X1"));
                    break;
            }
            // Puts back the sizeX saved on entry, so any rounding applied at the top affects only
            // this call.
            sizeX = tempSizeX;
        }
        #endregion
    }
}
