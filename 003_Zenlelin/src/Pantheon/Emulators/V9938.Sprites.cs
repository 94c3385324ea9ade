/*
 * Draws the V9938's sprites onto the display surface, either for a whole frame at once or for one
 * scan line at a time. Both overloads walk the sprite attribute table in 4-byte entries (Y, X,
 * pattern number, attribute), stopping at the first entry whose Y byte is 208 or after 32 entries.
 * They fetch pattern bytes from the sprite generator table and write palette colours into
 * display.activeSurface, and into display.activeOffscreen when flickering is on. Both record
 * overlaps in collisionDetected, and record lines holding more than four sprites in
 * illegalSpriteDetected and illegalSpriteIndex. The whole-frame overload tracks overlap per screen
 * position and sprites per line. The per-line overload keeps only one line of overlap counts and a
 * local sprite counter.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Pantheon.Emulators;

public partial class V9938
{
    /// <summary>
    /// Renders every sprite for the frame in attribute-table order, so a lower-numbered sprite's
    /// pixel keeps a position and any later sprite touching it only raises collisionDetected.
    /// Ordinary sizes are handled row by row with a per-line count. Magnified sizes are drawn as
    /// 2x2 blocks per pattern bit.
    /// </summary>
    private void Draw_Sprites()
    {
        // collisionBuffer holds one counter per screen position and illegalSpriteBuffer one
        // counter per line. Both must start at zero, or counts left from the previous call would
        // be read as overlaps and full lines.
        Array.Clear(collisionBuffer, 0, collisionBuffer.Length);
        Array.Clear(illegalSpriteBuffer, 0, illegalSpriteBuffer.Length);
        
        // With flickering on, every entry of inactiveOffscreen whose alpha is nonzero is copied
        // onto the active surface before any sprite is drawn. Entries with alpha 0 count as empty
        // and leave the surface unchanged.
        if (flickering)
        {
            for (var i = 0;  i < display.activeSurface.Length; i++)
            {
                if (display.inactiveOffscreen[i].A != 0)
                    display.activeSurface[i] = display.inactiveOffscreen[i];
            }
        }

        // The attribute table base is the low seven bits of spriteAttributeTable in 128-byte
        // steps. For example, 0x36 gives 54 * 128 = 6912.
        var dt = (spriteAttributeTable & 127) << 7;

        // Pre-scan: illegalSpriteIndex is set before the terminator test. It ends as the index of
        // the first entry whose Y is 208, or 31 if there is none. For example, entries 0 to 2
        // valid and entry 3 with Y = 208 leaves 3.
        for (var p = 0; p < 32; p++)
        {
            illegalSpriteIndex = (byte)p;
            var tmp = videoMemory[dt];
            dt += 4;

            if (tmp == 208)
                break;
        }
        
        // The pre-scan moved dt, so it is reset to the table base before the drawing pass.
        dt = (spriteAttributeTable & 127) << 7;

        for (var p = 0; p < 32; p++)
        {
            // Each entry is read in the order Y, X, pattern, attribute, and dt advances four bytes
            // per sprite whether or not it is drawn.
            int sy = videoMemory[dt++];
            int sx = videoMemory[dt++];
            var tp = videoMemory[dt++];
            var at = videoMemory[dt++];
            
            // A Y of 208 ends the list, so this sprite and every later one are not drawn.
            if (sy == 208)
                break;
            // Y values above 208 become negative so a sprite can start above the top edge: 240
            // gives -15, and 255 gives 0. All other values move down one line, so 0 gives 1 and
            // 100 gives 101.
            if (sy > 208)
                sy -= 255;
            else
                sy++;

            // Attribute bit 7 moves the sprite 32 pixels left so it can enter from the left edge.
            // For example, X = 10 becomes -22.
            if ((at & 128) == 128)
                sx -= 32;

            // The low four bits select the colour in ntscPalette. Colour 0 skips the sprite
            // entirely here, including the per-line count, so a transparent sprite never uses up a
            // line slot in this overload.
            at &= 15;

            if (at != 0)
            {
                if (!bigSprites)
                {
                    // The pattern address is the low three bits of spriteGeneratorTable in
                    // 2048-byte steps plus 8 bytes per pattern. For example, table 7 and pattern 3
                    // give 14336 + 24 = 14360. The ushort cast wraps any sum above 65535.
                    ushort et = (ushort)(((spriteGeneratorTable & 7) << 11) + tp * 8);

                    if (!scaleSprites)
                    {
                        // An 8x8 sprite has one pattern byte per row, with the most significant
                        // bit as the leftmost pixel.
                        for (var v = 0; v < 8; v++)
                        {
                            // Rows above or below the display are not drawn or counted. The else
                            // branch still advances et and sy so the next row reads the next
                            // pattern byte.
                            if (sy >= 0 && sy < display.height)
                            {
                                // Counts the sprites that have a row on this line. The fifth and
                                // later ones go past the four-per-line limit.
                                illegalSpriteBuffer[sy]++;

                                // Only the first four sprites on a line are drawn. With
                                // ignoreSpriteLimit set, every one is drawn, but the check below
                                // still flags the excess.
                                if (illegalSpriteBuffer[sy] < 5 || ignoreSpriteLimit)
                                {
                                    var pr = videoMemory[et];

                                    for (var ht = 0; ht < 8; ht++)
                                    {
                                        if ((sx + ht >= 0) && (sx + ht < display.width))
                                        {
                                            // Shifting by 7 - ht reads bit 7 first. For example,
                                            // pr = 0x81 sets pixels at ht 0 and ht 7 only.
                                            if (((pr >> (7 - ht)) & 1) == 1)
                                            {
                                                // A zero counter means no earlier sprite has drawn
                                                // at this position. Because sprites are processed in
                                                // index order, the lower-numbered sprite owns the
                                                // pixel.
                                                if (collisionBuffer[sy * display.width + sx + ht] == 0)
                                                {
                                                    // Each sprite pixel fills two consecutive surface
                                                    // entries, starting at sy * display.width + x * 2.
                                                    display.activeSurface[sy * display.width + (sx + ht) * 2] = ntscPalette[at];
                                                    display.activeSurface[sy * display.width + (sx + ht) * 2 + 1] = ntscPalette[at];

                                                    // With flickering on, the same two entries are also
                                                    // written to activeOffscreen, so that buffer holds
                                                    // the sprite pixels along with the surface.
                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[sy * display.width + (sx + ht) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[sy * display.width + (sx + ht) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    // The counter marks the position as taken for every
                                                    // later sprite in this call.
                                                    collisionBuffer[sy * display.width + sx + ht]++;
                                                }
                                                else
                                                {
                                                    // An occupied position is not redrawn. The counter
                                                    // still rises and collisionDetected is set, so
                                                    // overlap is reported even though only the first
                                                    // sprite is visible.
                                                    collisionBuffer[sy * display.width + sx + ht]++;
                                                    collisionDetected = true;
                                                }
                                            }   
                                        }
                                    }

                                    // A count above four can only be reached here when
                                    // ignoreSpriteLimit allowed the row to be drawn, so the excess
                                    // is still flagged.
                                    if (illegalSpriteBuffer[sy] > 4)
                                    {
                                        illegalSpriteDetected = true;
                                        if (illegalSpriteIndex == 0)
                                            illegalSpriteIndex = (byte)p;
                                    }
                                } 
                                else
                                {
                                    // Over the limit and not ignored: the row is skipped and the
                                    // line is flagged as holding too many sprites.
                                    illegalSpriteDetected = true;
                                    if (illegalSpriteIndex == 0)
                                        illegalSpriteIndex = (byte)p;
                                }

                                // Both pattern and screen row advance together, one byte and one
                                // line per row.
                                et++;
                                sy++;
                            }
                            else
                            {
                                et++;
                                sy++;
                            }
                        }
                    }
                    else
                    {
                        // Magnified 8x8 sprites turn each pattern bit into a 2x2 block, covering
                        // 16x16 pixels. This path keeps no per-line count, so no row is dropped
                        // for exceeding the limit and none is flagged.
                        for (var v = 0; v < 8; v++)
                        {
                            var pr = videoMemory[et];

                            for (var ht = 0; ht < 8; ht++)
                            {
                                if (((pr >> (7 - ht)) & 1) == 1)
                                {
                                    // Pattern row v starts at screen row sy + 2v, and bit ht
                                    // starts at column sx + 2ht. For example, with sy = sx = 10, v
                                    // = 3 and ht = 5 fill rows 16 to 17 and columns 20 to 21.
                                    var ru = sy + v * 2;
                                    var rx = sx + ht * 2;

                                    // Two passes draw the two rows of the block, and ru is
                                    // advanced at the end of each pass.
                                    for (var h = 0; h < 2; h++)
                                    {
                                        // Each of the four block pixels is bounds-checked on its
                                        // own, so a block cut by the edge still draws its visible
                                        // part.
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx >= 0) && (rx < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + rx] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx]++;
                                                    collisionDetected = true;
                                                }                                                                      
                                            }                                                         
                                        }
                                        
                                        // The second column of the block, at rx + 1, goes through
                                        // the same occupancy test as the first.
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx + 1 >= 0) && ((rx + 1) < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + (rx + 1)] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                    collisionDetected = true;
                                                }           
                                            }   
                                        }
                                        
                                        // Moves to the lower row of the 2x2 block.
                                        ru++;
                                    }
                                }                                                       
                            }

                            // Only the pattern byte advances here. The screen row comes from sy +
                            // v * 2, so sy itself is left unchanged.
                            et++;
                        }
                    }
                }
                else
                {
                    // 16x16 sprites ignore the two low bits of the pattern number, so patterns 4
                    // to 7 all give offset 4 * 8 = 32. Each pattern takes 32 bytes: 16 rows of the
                    // left half, then 16 rows of the right half.
                    ushort et = (ushort)(((spriteGeneratorTable & 7) << 11) + ((tp & 0xFC) * 8));

                    if (!scaleSprites)
                    {
                        // Sixteen rows follow the same per-line counting and limit as the 8x8
                        // case.
                        for (var v = 0; v < 16; v++)
                        {
                            if (sy >= 0 && sy < display.height)
                            {
                                illegalSpriteBuffer[sy]++;

                                if (illegalSpriteBuffer[sy] < 5 || ignoreSpriteLimit)
                                {
                                    var pr = videoMemory[et];
                                    // at1 is the right-half byte for the same row, 16 bytes after
                                    // the left-half byte.
                                    var at1 = videoMemory[et + 16];

                                    // One pass over ht draws a left pixel at sx + ht and a right
                                    // pixel at sx + 8 + ht.
                                    for (var ht = 0; ht < 8; ht++)
                                    {
                                        if ((sx + ht >= 0) && (sx + ht < display.width))
                                        {
                                            if (((pr >> (7 - ht)) & 1) == 1)
                                            {
                                                if (collisionBuffer[sy * display.width + sx + ht] == 0)
                                                {
                                                    display.activeSurface[sy * display.width + (sx + ht) * 2] = ntscPalette[at];
                                                    display.activeSurface[sy * display.width + (sx + ht) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[sy * display.width + (sx + ht) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[sy * display.width + (sx + ht) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[sy * display.width + sx + ht]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sy * display.width + sx + ht]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }

                                        // The right half is bounds-checked separately, so a sprite
                                        // cut by the right edge still shows its left half.
                                        if (((sx + 8 + ht ) >= 0) && ((sx + 8 + ht) < display.width))
                                        {
                                            if (((at1 >> (7 - ht)) & 1) == 1)
                                            {
                                                if (collisionBuffer[sy * display.width + sx + ht + 8] == 0)
                                                {
                                                    display.activeSurface[sy * display.width + (sx + ht + 8) * 2] = ntscPalette[at];
                                                    display.activeSurface[sy * display.width + (sx + ht + 8) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[sy * display.width + (sx + ht + 8) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[sy * display.width + (sx + ht + 8) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[sy * display.width + sx + ht + 8]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[sy * display.width + sx + ht + 8]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                    }

                                    // This is the same excess check as the 8x8 path: it flags a
                                    // fifth or later sprite that was drawn only because of
                                    // ignoreSpriteLimit.
                                    if (illegalSpriteBuffer[sy] > 4)
                                    {
                                        illegalSpriteDetected = true;
                                        if (illegalSpriteIndex == 0)
                                            illegalSpriteIndex = (byte)p;
                                    }
                                }
                                else
                                {
                                    illegalSpriteDetected = true;
                                    if (illegalSpriteIndex == 0)
                                        illegalSpriteIndex = (byte)p;
                                }

                                // Advances to the next left-half byte. The right-half byte stays
                                // 16 bytes ahead through et + 16.
                                et++;
                                sy++;
                            }
                            else
                            {
                                et++;
                                sy++;
                            }
                        }
                    }
                    else
                    {
                        // Magnified 16x16 sprites cover 32x32 pixels, with each bit of both halves
                        // drawn as a 2x2 block and no per-line count.
                        for (var v = 0; v < 16; v++)
                        {
                            var pr0 = videoMemory[et];
                            // pr1 is the right-half byte of the same row, read 16 bytes after pr0.
                            var pr1 = videoMemory[et + 16];

                            for (var ht = 0; ht < 8; ht++)
                            {
                                if (((pr0 >> (7 - ht)) & 1) == 1)
                                {
                                    // Left-half bit ht maps to the block at row sy + 2v and column
                                    // sx + 2ht.
                                    var ru = sy + v * 2;
                                    var rx = sx + ht * 2;

                                    // Both rows of the block are drawn, each with its own bounds
                                    // and occupancy test.
                                    for (var h = 0; h < 2; h++)
                                    {                                        
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx >= 0) && (rx < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + rx] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                        
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx + 1 >= 0) && ((rx + 1) < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + (rx + 1)] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }

                                        ru++;
                                    }
                                }
                                
                                // Right-half bit ht maps to column sx + (ht + 8) * 2. For example,
                                // ht = 0 starts at sx + 16, next to the last left-half block at sx
                                // + 14.
                                if (((pr1 >> (7 - ht)) & 1) == 1)
                                {
                                    var ru = sy + v * 2;
                                    var rx = sx + (ht + 8) * 2;

                                    for (var h = 0; h < 2; h++)
                                    {                                        
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx >= 0) && (rx < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + rx] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }
                                        
                                        if ((ru >= 0) && (ru < display.height))
                                        {
                                            if ((rx + 1 >= 0) && ((rx + 1) < display.width))
                                            {
                                                if (collisionBuffer[ru * display.width + (rx + 1)] == 0)
                                                {
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                    display.activeSurface[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];

                                                    if (flickering)
                                                    {
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2] = ntscPalette[at];
                                                        display.activeOffscreen[ru * display.width + (rx + 1) * 2 + 1] = ntscPalette[at];
                                                    }

                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                }
                                                else
                                                {
                                                    collisionBuffer[ru * display.width + rx + 1]++;
                                                    collisionDetected = true;
                                                }
                                            }
                                        }

                                        // Moves to the lower row of this right-half block.
                                        ru++;
                                    }
                                }
                            }

                            // Advances to the next pattern row. The right half is read again at et
                            // + 16 on the next pass.
                            et++;
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Renders only the sprite rows that cross scanLine, writing into the surface row that starts
    /// at scanLine * display.width. Overlap is tracked for this line alone, and sprites on the line
    /// are counted locally. illegalSpriteIndex carries over between calls and is only lowered here.
    /// </summary>
    private void Draw_Sprites(int scanLine)
    {
        // collisionBuffer2 holds one counter per X position of this line. It is cleared on every
        // call, so overlaps are detected only between sprites sharing the line.
        Array.Clear(collisionBuffer2, 0, collisionBuffer2.Length);
        
        // ofsp is the first surface index of this line, used for every write below.
        var ofsp = scanLine * display.width;
        var spriteCounter = 0;
        
        // With flickering on, only this line's display.width entries are restored from
        // inactiveOffscreen, again skipping entries whose alpha is 0.
        if (flickering)
        {
            for (var i = 0; i < display.width; i++)
            {
                if (display.inactiveOffscreen[ofsp + i].A != 0)
                    display.activeSurface[ofsp + i] = display.inactiveOffscreen[ofsp + i];
            }
        }
        
        var dt = (spriteAttributeTable & 127) << 7;

        // Zero is treated as unset and replaced with 31. Every later update only lowers the value,
        // so it settles on the smallest index seen.
        if (illegalSpriteIndex == 0)
            illegalSpriteIndex = 31;

        for (var p = 0; p < 32; p++)
        {
            int sy = videoMemory[dt++];

            // At the list terminator, the terminator's position replaces illegalSpriteIndex when
            // it is lower; otherwise the loop just ends.
            if (sy == 208)
            {
                if (p >= illegalSpriteIndex)
                    break;
                else
                {
                    illegalSpriteIndex = (byte)p;
                    // Nothing follows the loop, so returning here has the same effect as breaking.
                    return;
                }
            }

            if (sy > 208)
                sy -= 255;
            else
                sy++;

            if (scanLine >= sy && scanLine < (sy + (8 + (bigSprites ? 8 : 0)) * (scaleSprites ? 2 : 1)))
            {
                // The other three bytes are read only for sprites on this line. Otherwise dt skips
                // them by 3, so dt always lands on the next 4-byte entry.
                int sx = videoMemory[dt++];
                var tp = videoMemory[dt++];
                var at = videoMemory[dt++];

                if ((at & 128) == 128)
                    sx -= 32;

                at &= 15;
                
                // The counter rises for every sprite crossing the line, including colour 0 ones.
                // So, unlike the whole-frame overload, a transparent sprite uses up a slot.
                spriteCounter++;

                // A fifth or later sprite on the line sets the flag and lowers illegalSpriteIndex
                // to its index when smaller.
                if (spriteCounter > 4)
                {
                    illegalSpriteDetected = true;
                    if (p < illegalSpriteIndex)
                        illegalSpriteIndex = (byte)p;
                }

                if (at != 0)
                {
                    // Only the first four sprites on the line are drawn unless ignoreSpriteLimit
                    // is set.
                    if (spriteCounter < 5 || ignoreSpriteLimit)
                    {
                        if (!bigSprites)
                        {
                            if (!scaleSprites)
                            {
                                ushort et = (ushort)(((spriteGeneratorTable & 7) << 11) + tp * 8 + (scanLine - sy));
                                var pr = videoMemory[et];

                                for (var ht = 0; ht < 8; ht++)
                                {
                                    // In this overload the visible X range is fixed at 0 to 255.
                                    if ((sx + ht >= 0) && (sx + ht < 256))
                                    {
                                        if (((pr >> (7 - ht)) & 1) == 1)
                                        {
                                            // The first sprite to reach an X position keeps it;
                                            // later ones only raise the counter and set
                                            // collisionDetected.
                                            if (collisionBuffer2[sx + ht] == 0)
                                            {
                                                // Two consecutive surface entries per sprite pixel,
                                                // starting at ofsp + x * 2.
                                                display.activeSurface[ofsp + (sx + ht) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + ht) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + ht) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + ht) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + ht]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + ht]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Magnified rows repeat twice, so the pattern row is half the
                                // distance from sy. For example, line sy + 5 reads row 2.
                                var et = (ushort)(((spriteGeneratorTable & 7) << 11) + tp * 8 + ((scanLine - sy) >> 1));
                                var pr = videoMemory[et];

                                for (var ht = 0; ht < 8; ht++)
                                {
                                    if (((pr >> (7 - ht)) & 1) == 1)
                                    {
                                        // Each bit covers X positions sx + 2ht and sx + 2ht + 1,
                                        // each bounds-checked and occupancy-tested on its own.
                                        if ((sx + 2 * ht >= 0) && ((sx + 2 * ht) < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * ht] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * ht) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * ht) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * ht]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * ht]++;
                                                collisionDetected = true;
                                            }
                                        }

                                        // This is the right-hand copy of the doubled pixel, which
                                        // may be visible even when the left one is off screen.
                                        if ((sx + 2 * ht + 1 >= 0) && (sx + 2 * ht + 1 < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * ht + 1] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * ht + 1) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * ht + 1) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht + 1) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht + 1) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * ht + 1]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * ht + 1]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!scaleSprites)
                            {
                                // Big sprites read both halves of the same row: pr0 from the left
                                // 16 bytes and pr1 from the 16 bytes after.
                                ushort et = (ushort)(((spriteGeneratorTable & 7) << 11) + ((tp & 0xFC) * 8) + (scanLine - sy));
                                var pr0 = videoMemory[et];
                                var pr1 = videoMemory[et + 16];

                                for (var ht = 0; ht < 8; ht++)
                                {
                                    if ((sx + ht >= 0) && (sx + ht < 256))
                                    {
                                        if (((pr0 >> (7 - ht)) & 1) == 1)
                                        {
                                            if (collisionBuffer2[sx + ht] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + ht) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + ht) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + ht) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + ht) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + ht]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + ht]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }

                                    // Right-half pixels sit at sx + ht + 8 and are clipped
                                    // independently of the left half.
                                    if ((sx + ht + 8 >= 0) && (sx + ht + 8 < 256))
                                    {
                                        if (((pr1 >> (7 - ht)) & 1) == 1)
                                        {
                                            if (collisionBuffer2[sx + ht + 8] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + ht + 8) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + ht + 8) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + ht + 8) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + ht + 8) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + ht + 8]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + ht + 8]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // In magnified big sprites both halves use row (scanLine - sy) >>
                                // 1. For example, line sy + 31 reads row 15.
                                var et = (ushort)(((spriteGeneratorTable & 7) << 11) + ((tp & 0xFC) * 8) + ((scanLine - sy) >> 1));
                                var pr0 = videoMemory[et];
                                var pr1 = videoMemory[et + 16];

                                for (var ht = 0; ht < 8; ht++)
                                {
                                    if (((pr0 >> (7 - ht)) & 1) == 1)
                                    {
                                        if ((sx + 2 * ht >= 0) && ((sx + 2 * ht) < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * ht] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * ht) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * ht) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * ht]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * ht]++;
                                                collisionDetected = true;
                                            }
                                        }

                                        if ((sx + 2 * ht + 1 >= 0) && (sx + 2 * ht + 1 < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * ht + 1] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * ht + 1) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * ht + 1) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht + 1) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * ht + 1) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * ht + 1]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * ht + 1]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }

                                    // Right-half bit ht covers sx + 2(ht + 8) and the next
                                    // position. For example, ht = 0 gives sx + 16 and sx + 17.
                                    if (((pr1 >> (7 - ht)) & 1) == 1)
                                    {
                                        if ((sx + 2 * (ht + 8) >= 0) && ((sx + 2 * (ht + 8)) < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * (ht + 8)] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * (ht + 8)) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * (ht + 8)) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * (ht + 8)) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * (ht + 8)) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * (ht + 8)]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * (ht + 8)]++;
                                                collisionDetected = true;
                                            }
                                        }

                                        // The second copy of the right-half pixel is clipped
                                        // separately, so a sprite cut by the right edge keeps
                                        // whatever part lies below 256.
                                        if ((sx + 2 * (ht + 8) + 1 >= 0) && (sx + 2 * (ht + 8) + 1 < 256))
                                        {
                                            if (collisionBuffer2[sx + 2 * (ht + 8) + 1] == 0)
                                            {
                                                display.activeSurface[ofsp + (sx + 2 * (ht + 8) + 1) * 2] = ntscPalette[at];
                                                display.activeSurface[ofsp + (sx + 2 * (ht + 8) + 1) * 2 + 1] = ntscPalette[at];

                                                if (flickering)
                                                {
                                                    display.activeOffscreen[ofsp + (sx + 2 * (ht + 8) + 1) * 2] = ntscPalette[at];
                                                    display.activeOffscreen[ofsp + (sx + 2 * (ht + 8) + 1) * 2 + 1] = ntscPalette[at];
                                                }

                                                collisionBuffer2[sx + 2 * (ht + 8) + 1]++;
                                            }
                                            else
                                            {
                                                collisionBuffer2[sx + 2 * (ht + 8) + 1]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
                dt += 3;
        }
    }
}
