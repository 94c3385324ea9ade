/*
 * Draws the sprites of one scanline into the display surface and works out how long a started
 * drawing command takes to run. The sprite routine walks the 32 sprite attribute entries in video
 * memory and reads a separate colour byte for every sprite line. It draws at most eight sprites
 * per line unless the limit is turned off. It keeps two 256-entry line buffers: one counts how
 * many sprite pixels landed on each X, and one holds colours that later sprites can OR into. Its
 * results are left in shared fields: the surfaces, collisionDetected, illegalSpriteDetected and
 * illegalSpriteIndex. The command routine only adds cycle costs to commandExecutionTime.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        /// <summary>
        /// Renders every sprite that covers scanLine, with lower-numbered sprites drawn first. A
        /// later sprite only shows on a pixel no earlier sprite took, unless its colour byte has
        /// bit 6 set. Each sprite follows one of four copies of the same pixel logic: 8x8 or 16x16
        /// (bigSprites), each normal or doubled (scaleSprites). The per-pixel buffers are indexed
        /// by sprite X (0–255). Surface writes go to two adjacent surface pixels per sprite pixel,
        /// starting at row offset i.
        /// </summary>
        private void Draw_SpritesExtended(int scanLine)
        {
            // Both buffers describe only the current line, so they are reset on each call;
            // otherwise collisions and colour ORs would leak in from the line above.
            Array.Clear(collisionBuffer2, 0, collisionBuffer2.Length);
            Array.Clear(spriteColorBuffer2, 0, spriteColorBuffer2.Length);

            // Start of this scanline in the flat surface arrays; every surface write below adds a
            // column to it.
            var i = scanLine * display.width;
            // Number of sprites found on this line so far; it drives the eight-sprite limit.
            var j = 0;

            // When flickering is on, the previous frame's sprite pixels (any with non-zero alpha
            // in inactiveOffscreen) are copied back over this row first. Sprites hidden by the
            // limit in one frame then still show from the other frame.
            if (flickering)
            {
                for (var k = 0; k < display.width; k++)
                {
                    if (display.inactiveOffscreen[i + k].A != 0)
                    {
                        display.activeSurface[i + k] = display.inactiveOffscreen[i + k];
                    }
                }
            }

            // Base address of the attribute table, taken from the table register with its low two
            // bits masked. Example: a register value of 0xEF masks to 0xEC, and 0xEC << 7 gives
            // 0x7600.
            var spriteBuffer = (uint)((spriteAttributeTable & 0x3FC) << 7);
            // The colour table sits 0x200 bytes below the attribute table (0x7400 in the example
            // above). It holds 16 bytes per sprite, one per sprite line, so this pointer moves by
            // 16 for each loop step.
            var spriteBuffer2 = spriteBuffer - 0x200;

            // Zero is treated as "not set yet" and becomes 31, the last sprite index. The
            // terminator and overflow checks below can then only lower it.
            if (illegalSpriteIndex == 0)
            {
                illegalSpriteIndex = 31;
            }

            var doNotErase8 = false;

            // spriteBuffer walks 4-byte attribute entries and is advanced by hand inside the body.
            // Every path through the body must consume exactly four bytes before the next sprite.
            for (var l = 0; l < 32; l++, spriteBuffer2 += 16)
            {
                // First attribute byte: the sprite's vertical position.
                int y = videoMemory[spriteBuffer++];
                // A Y of 0xD8 ends the sprite list. Both branches leave the method, since nothing
                // follows the loop. The second branch also records the lower index in
                // illegalSpriteIndex.
                if (y == 0xD8)
                {
                    if (l >= illegalSpriteIndex)
                    {
                        break;
                    }
                    illegalSpriteIndex = (byte)l;
                    return;
                }
                // Converts the raw Y to the first screen line the sprite covers. Values above 0xD8
                // become negative so that a sprite can start above the top edge. Example: 0xFF
                // gives 0, 0xE0 gives -31, and 0x10 gives 17, because sprites appear one line
                // below their stored value.
                y = y > 0xD8 ? y - 255 : y + 1;

                // Applies the vertical display offset so that sprites move with the scrolled
                // picture.
                y -= (int)displayStartLine - scrollY;

                // Wraps values pushed far above the screen by the scroll back to the bottom.
                // Example: -50 becomes 205.
                if (y < -40)
                {
                    y += 255;
                }
                if (scanLine < y || scanLine >= y + (8 + (bigSprites ? 8 : 0)) * (scaleSprites ? 2 : 1))
                {
                    // Skips the X, name and unused bytes so the pointer lands on the next entry.
                    spriteBuffer += 3;
                    continue;
                }
                // Second attribute byte is X, shifted by the horizontal scroll. Pixels that end up
                // outside 0–255 are dropped per pixel, not per sprite.
                var x = videoMemory[spriteBuffer++] + scrollX;

                // Third byte selects the pattern. The fourth byte is not used here and is only
                // skipped.
                var nameBuffer = videoMemory[spriteBuffer++];
                spriteBuffer++;

                // Counts only sprites that really cover this line. From the ninth onward, the
                // overflow is flagged and the lowest index that overflowed is kept.
                j++;
                if (j > 8)
                {
                    illegalSpriteDetected = true;
                    if (l < illegalSpriteIndex)
                    {
                        illegalSpriteIndex = (byte)l;
                    }
                }
                // Unless the limit is ignored, sprites beyond the eighth are not drawn. Their
                // attribute bytes were already consumed, so the loop stays aligned.
                if (j > 8 && !ignoreSpriteLimit)
                {
                    continue;
                }

                // The four branches differ only in how the pattern row is chosen and how many
                // screen pixels each pattern bit covers.
                if (!bigSprites)
                {
                    if (!scaleSprites)
                    {
                        // Pattern generator base plus 8 bytes per pattern number plus the row
                        // within the sprite. Example: name 3 on sprite row 5 reads base + 29.
                        var patternBuffer = (uint)((((spriteGeneratorTable & 0x3F) << 11) + (nameBuffer * 8) + (scanLine - y)));
                        var pattern = videoMemory[patternBuffer];
                        // Each sprite line has its own colour byte. Bits 0–3 hold the colour index
                        // and bits 4–7 are flags used below.
                        var color = videoMemory[spriteBuffer2 + scanLine - y];
                        // Skips the sprite on this line when its colour is 0 and transparency is
                        // on, or when ignoreSpritesFix is set and bit 4 of the colour byte is set.
                        // The && binds before ||, so the two tests are independent.
                        if (transparencyEnabled && (color & 0x0F) == 0 || (ignoreSpritesFix && (color & 0x10) != 0))
                        {
                            continue;
                        }
                        // GRAPHICS_MODE_7 takes sprite colours from spritePalette; other modes use
                        // the normal palette.
                        var c = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F] : palette[color & 0x0F];
                        var offset = (color & 0x80) == 0 ? 0 : -32;
                        // Bit 6 marks a line that ORs its colour with the sprite already under it
                        // instead of being hidden by it.
                        var cc = (color & 0x40) == 0x40 && true;
                        // Bit 5 stops this line from raising collisionDetected. With
                        // ignoreCollisionFix set, it also leaves no count in collisionBuffer2.
                        var setCollisionFlag = (color & 0x20) == 0x20 && true;

                        // When a line without bit 6 follows one that had it, the colour buffer is
                        // wiped. The OR chain only links consecutive bit-6 sprites to the sprite
                        // before them.
                        if (doNotErase8 && !cc)
                        {
                            Array.Clear(spriteColorBuffer2, 0, spriteColorBuffer2.Length);
                        }
                        doNotErase8 = cc;

                        // One pass per pattern bit, from bit 7 (leftmost) down to bit 0.
                        for (var m = 0; m < 8; m++)
                        {
                            // Drops pixels left or right of the 256-wide sprite area and pattern
                            // bits that are 0.
                            if ((x + offset + m < 0) || (x + offset + m >= 256) || ((pattern >> (7 - m) & 0x01) != 1))
                            {
                                continue;
                            }
                            var d = c;
                            var jump = false;
                            // On a bit-6 line over an earlier coloured pixel, the drawn colour is
                            // the OR of both indices. Example: colour 0x05 over a stored 0x0A
                            // draws palette entry 0x0F.
                            if (cc && spriteColorBuffer2[x + offset + m] != 0)
                            {
                                jump = true;
                                d = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F | spriteColorBuffer2[x + offset + m]] : palette[color & 0x0F | spriteColorBuffer2[x + offset + m]];
                            }
                            // The pixel is drawn only if no earlier sprite owns it, or if it is an
                            // OR pixel. Otherwise the earlier sprite keeps priority.
                            if (collisionBuffer2[x + offset + m] == 0 || jump)
                            {
                                // Each sprite pixel fills two neighbouring surface pixels, so
                                // sprite X 10 writes surface columns 20 and 21 of the row.
                                display.activeSurface[i + ((x + offset + m) * 2)] = d;
                                display.activeSurface[i + ((x + offset + m) * 2) + 1] = d;
                                // The flicker copy is kept in activeOffscreen so it can be
                                // restored over a later frame.
                                if (flickering)
                                {
                                    display.activeOffscreen[i + ((x + offset + m) * 2)] = d;
                                    display.activeOffscreen[i + ((x + offset + m) * 2) + 1] = d;
                                }
                                // Marks the pixel as taken unless it is an OR pixel. With
                                // ignoreCollisionFix, bit-6-free lines that have bit 5 set also
                                // leave it free.
                                if (!ignoreCollisionFix || !setCollisionFlag)
                                {
                                    if (!jump)
                                    {
                                        collisionBuffer2[x + offset + m]++;
                                    }
                                }
                                // A plain sprite stores its own colour for later OR sprites. A
                                // bit-6 sprite adds its bits to the stored colour only when
                                // colorCollisionFix is on.
                                if (!cc)
                                {
                                    spriteColorBuffer2[x + offset + m] = (byte)(color & 0x0F);
                                }
                                else if (colorCollisionFix)
                                {
                                    spriteColorBuffer2[x + offset + m] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + m]);
                                }
                            }
                            else if (!setCollisionFlag && !jump)
                            {
                                // The pixel already belonged to an earlier sprite. Unless this
                                // line has bit 5 set, that counts as a collision.
                                collisionBuffer2[x + offset + m]++;
                                collisionDetected = true;
                            }
                        }
                    }
                    else
                    {
                        // Doubled sprites show each pattern row on two screen lines, so the row is
                        // halved. Example: line offset 5 reads row 2, and the colour byte for row
                        // 2 is used as well.
                        var patternBuffer = (uint)((((spriteGeneratorTable & 0x3F) << 11) + (nameBuffer * 8) + (scanLine - y) / 2));
                        var pattern = videoMemory[patternBuffer];
                        var color = videoMemory[spriteBuffer2 + (scanLine - y) / 2];
                        if (transparencyEnabled && (color & 0x0F) == 0 || (ignoreSpritesFix && (color & 0x10) != 0))
                        {
                            continue;
                        }
                        var c = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F] : palette[color & 0x0F];
                        var offset = (color & 0x80) == 0 ? 0 : -32;
                        var cc = (color & 0x40) == 0x40 && true;
                        var setCollisionFlag = (color & 0x20) == 0x20 && true;

                        if (doNotErase8 && !cc)
                        {
                            Array.Clear(spriteColorBuffer2, 0, spriteColorBuffer2.Length);
                        }
                        doNotErase8 = cc;

                        // Each pattern bit covers two sprite pixels, 2m and 2m+1. Each is
                        // range-checked on its own, so half of a doubled pixel can still show at
                        // an edge.
                        for (var m = 0; m < 8; m++)
                        {
                            if (((pattern >> (7 - m) & 0x01) != 1))
                            {
                                continue;
                            }
                            // Left half of the doubled pixel, with the same priority, OR and
                            // collision rules as the unscaled case.
                            if (x + offset + (2 * m) >= 0 && x + offset + (2 * m) < 256)
                            {
                                var d = c;
                                var jump = false;
                                if (cc && spriteColorBuffer2[x + offset + 2 * m] != 0)
                                {
                                    jump = true;
                                    d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m]];
                                }
                                if (collisionBuffer2[x + offset + 2 * m] == 0 || jump)
                                {
                                    display.activeSurface[i + ((x + offset + 2 * m) * 2)] = d;
                                    display.activeSurface[i + ((x + offset + 2 * m) * 2) + 1] = d;
                                    if (flickering)
                                    {
                                        display.activeOffscreen[i + ((x + offset + 2 * m) * 2)] = d;
                                        display.activeOffscreen[i + ((x + offset + 2 * m) * 2) + 1] = d;
                                    }
                                    if (!ignoreCollisionFix || !setCollisionFlag)
                                    {
                                        if (!jump)
                                        {
                                            collisionBuffer2[x + offset + 2 * m]++;
                                        }
                                    }
                                    if (!cc)
                                    {
                                        spriteColorBuffer2[x + offset + 2 * m] = (byte)(color & 0x0F);
                                    }
                                    else if (colorCollisionFix)
                                    {
                                        spriteColorBuffer2[x + offset + 2 * m] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m]);
                                    }
                                }
                                else if (!setCollisionFlag && !jump)
                                {
                                    collisionBuffer2[x + offset + 2 * m]++;
                                    collisionDetected = true;
                                }
                            }
                            // Right half of the doubled pixel, handled exactly like the left half.
                            if (x + offset + (2 * m + 1) >= 0 && x + offset + (2 * m + 1) < 256)
                            {
                                var d = c;
                                var jump = false;
                                if (cc && spriteColorBuffer2[x + offset + 2 * m + 1] != 0)
                                {
                                    jump = true;
                                    d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]];
                                }
                                if (collisionBuffer2[x + offset + 2 * m + 1] == 0 || jump)
                                {
                                    display.activeSurface[i + ((x + offset + 2 * m + 1) * 2)] = d;
                                    display.activeSurface[i + ((x + offset + 2 * m + 1) * 2) + 1] = d;
                                    if (flickering)
                                    {
                                        display.activeOffscreen[i + ((x + offset + 2 * m + 1) * 2)] = d;
                                        display.activeOffscreen[i + ((x + offset + 2 * m + 1) * 2) + 1] = d;
                                    }
                                    if (!ignoreCollisionFix || !setCollisionFlag)
                                    {
                                        if (!jump)
                                        {
                                            collisionBuffer2[x + offset + 2 * m + 1]++;
                                        }
                                    }
                                    if (!cc)
                                    {
                                        spriteColorBuffer2[x + offset + 2 * m + 1] = (byte)(color & 0x0F);
                                    }
                                    else if (colorCollisionFix)
                                    {
                                        spriteColorBuffer2[x + offset + 2 * m + 1] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]);
                                    }
                                }
                                else if (!setCollisionFlag && !jump)
                                {
                                    collisionBuffer2[x + offset + 2 * m + 1]++;
                                    collisionDetected = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (!scaleSprites)
                    {
                        // A 16x16 sprite is built from four 8-byte blocks, so the low two bits of
                        // the name are ignored. Example: names 4–7 all use the blocks starting at
                        // name 4. The row runs 0–15 through the left column.
                        var patternBuffer = (uint)((((spriteGeneratorTable & 0x3F) << 11) + (nameBuffer & 0xFC) * 8 + (scanLine - y)));
                        var pattern = videoMemory[patternBuffer];
                        // The right 8-pixel column is stored 16 bytes after the left column's
                        // matching row.
                        var pattern2 = videoMemory[patternBuffer + 16];
                        var color = videoMemory[spriteBuffer2 + scanLine - y];
                        if (transparencyEnabled && (color & 0x0F) == 0 || (ignoreSpritesFix && (color & 0x10) != 0))
                        {
                            continue;
                        }
                        var c = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F] : palette[color & 0x0F];
                        var offset = (color & 0x80) == 0 ? 0 : -32;
                        var cc = (color & 0x40) == 0x40 && true;
                        var setCollisionFlag = (color & 0x20) == 0x20 && true;

                        if (doNotErase8 && !cc)
                        {
                            Array.Clear(spriteColorBuffer2, 0, spriteColorBuffer2.Length);
                        }
                        doNotErase8 = cc;

                        for (var m = 0; m < 8; m++)
                        {
                            // Left column pixel m, from the first pattern byte.
                            if (x + offset + m >= 0 && x + offset + m < 256 && ((pattern >> (7 - m)) & 0x01) == 1)
                            {
                                var d = c;
                                var jump = false;
                                if (cc && spriteColorBuffer2[x + offset + m] != 0)
                                {
                                    jump = true;
                                    d = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F | spriteColorBuffer2[x + offset + m]] : palette[color & 0x0F | spriteColorBuffer2[x + offset + m]];
                                }
                                if (collisionBuffer2[x + offset + m] == 0 || jump)
                                {
                                    display.activeSurface[i + ((x + offset + m) * 2)] = d;
                                    display.activeSurface[i + ((x + offset + m) * 2) + 1] = d;
                                    if (flickering)
                                    {
                                        display.activeOffscreen[i + ((x + offset + m) * 2)] = d;
                                        display.activeOffscreen[i + ((x + offset + m) * 2) + 1] = d;
                                    }
                                    if (!ignoreCollisionFix || !setCollisionFlag)
                                    {
                                        if (!jump)
                                        {
                                            collisionBuffer2[x + offset + m]++;
                                        }
                                    }
                                    if (!cc)
                                    {
                                        spriteColorBuffer2[x + offset + m] = (byte)(color & 0x0F);
                                    }
                                    else if (colorCollisionFix)
                                    {
                                        spriteColorBuffer2[x + offset + m] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + m]);
                                    }
                                }
                                else if (!setCollisionFlag && !jump)
                                {
                                    collisionBuffer2[x + offset + m]++;
                                    collisionDetected = true;
                                }
                            }
                            // Right column pixel m + 8, from the second pattern byte, under the
                            // same rules.
                            if (x + offset + m + 8 >= 0 && x + offset + m + 8 < 256 && ((pattern2 >> (7 - m)) & 0x01) == 1)
                            {
                                var d = c;
                                var jump = false;
                                if (cc && spriteColorBuffer2[x + offset + m + 8] != 0)
                                {
                                    jump = true;
                                    d = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F | spriteColorBuffer2[x + offset + m + 8]] : palette[color & 0x0F | spriteColorBuffer2[x + offset + m + 8]];
                                }
                                if (collisionBuffer2[x + offset + m + 8] == 0 || jump)
                                {
                                    display.activeSurface[i + ((x + offset + m + 8) * 2)] = d;
                                    display.activeSurface[i + ((x + offset + m + 8) * 2) + 1] = d;
                                    if (flickering)
                                    {
                                        display.activeOffscreen[i + ((x + offset + m + 8) * 2)] = d;
                                        display.activeOffscreen[i + ((x + offset + m + 8) * 2) + 1] = d;
                                    }
                                    if (!ignoreCollisionFix || !setCollisionFlag)
                                    {
                                        if (!jump)
                                        {
                                            collisionBuffer2[x + offset + m + 8]++;
                                        }
                                    }
                                    if (!cc)
                                    {
                                        spriteColorBuffer2[x + offset + m + 8] = (byte)(color & 0x0F);
                                    }
                                    else if (colorCollisionFix)
                                    {
                                        spriteColorBuffer2[x + offset + m + 8] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + m + 8]);
                                    }
                                }
                                else if (!setCollisionFlag && !jump)
                                {
                                    collisionBuffer2[x + offset + m + 8]++;
                                    collisionDetected = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Doubled 16x16 sprite. The row is halved as in the small doubled case,
                        // and the name is masked as in the big case, so 32 screen lines map onto
                        // 16 pattern rows.
                        var patternBuffer = (uint)((((spriteGeneratorTable & 0x3F) << 11) + (nameBuffer & 0xFC) * 8 + (scanLine - y) / 2));
                        var pattern = videoMemory[patternBuffer];
                        var pattern2 = videoMemory[patternBuffer + 16];
                        var color = videoMemory[spriteBuffer2 + (scanLine - y) / 2];
                        // The same two skip tests as the other branches, written as nested
                        // conditions that enclose the drawing code instead of a continue.
                        if (!transparencyEnabled || (color & 0x0F) > 0)
                        {
                            if (!ignoreSpritesFix || (color & 0x10) == 0)
                            {
                                var c = videoMode == GRAPHICS_MODE_7 ? spritePalette[color & 0x0F] : palette[color & 0x0F];
                                var offset = (color & 0x80) == 0 ? 0 : -32;
                                var cc = (color & 0x40) == 0x40 && true;
                                var setCollisionFlag = (color & 0x20) == 0x20 && true;

                                if (doNotErase8 && !cc)
                                {
                                    Array.Clear(spriteColorBuffer2, 0, spriteColorBuffer2.Length);
                                }
                                doNotErase8 = cc;

                                for (var m = 0; m < 8; m++)
                                {
                                    // Left column: bit m covers sprite pixels 2m and 2m+1.
                                    if (((pattern >> (7 - m) & 0x01) == 1))
                                    {
                                        if (x + offset + (2 * m) >= 0 && x + offset + (2 * m) < 256)
                                        {
                                            var d = c;
                                            var jump = false;
                                            if (cc && spriteColorBuffer2[x + offset + (2 * m)] != 0)
                                            {
                                                jump = true;
                                                d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + (2 * m)]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + (2 * m)]];
                                            }
                                            if (collisionBuffer2[x + offset + (2 * m)] == 0 || jump)
                                            {
                                                display.activeSurface[i + ((x + offset + (2 * m)) * 2)] = d;
                                                display.activeSurface[i + ((x + offset + (2 * m)) * 2) + 1] = d;
                                                if (flickering)
                                                {
                                                    display.activeOffscreen[i + ((x + offset + (2 * m)) * 2)] = d;
                                                    display.activeOffscreen[i + ((x + offset + (2 * m)) * 2) + 1] = d;
                                                }
                                                if (!ignoreCollisionFix || !setCollisionFlag)
                                                {
                                                    if (!jump)
                                                    {
                                                        collisionBuffer2[x + offset + (2 * m)]++;
                                                    }
                                                }
                                                if (!cc)
                                                {
                                                    spriteColorBuffer2[x + offset + (2 * m)] = (byte)(color & 0x0F);
                                                }
                                                else if (colorCollisionFix)
                                                {
                                                    spriteColorBuffer2[x + offset + (2 * m)] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + (2 * m)]);
                                                }
                                            }
                                            else if (!setCollisionFlag && !jump)
                                            {
                                                collisionBuffer2[x + offset + (2 * m)]++;
                                                collisionDetected = true;
                                            }
                                        }
                                        if (x + offset + (2 * m + 1) >= 0 && x + offset + (2 * m + 1) < 256)
                                        {
                                            var d = c;
                                            var jump = false;
                                            if (cc && spriteColorBuffer2[x + offset + 2 * m + 1] != 0)
                                            {
                                                jump = true;
                                                d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]];
                                            }
                                            if (collisionBuffer2[x + offset + 2 * m + 1] == 0 || jump)
                                            {
                                                display.activeSurface[i + ((x + offset + 2 * m + 1) * 2)] = d;
                                                display.activeSurface[i + ((x + offset + 2 * m + 1) * 2) + 1] = d;
                                                if (flickering)
                                                {
                                                    display.activeOffscreen[i + ((x + offset + 2 * m + 1) * 2)] = d;
                                                    display.activeOffscreen[i + ((x + offset + 2 * m + 1) * 2) + 1] = d;
                                                }
                                                if (!ignoreCollisionFix || !setCollisionFlag)
                                                {
                                                    if (!jump)
                                                    {
                                                        collisionBuffer2[x + offset + 2 * m + 1]++;
                                                    }
                                                }
                                                if (!cc)
                                                {
                                                    spriteColorBuffer2[x + offset + 2 * m + 1] = (byte)(color & 0x0F);
                                                }
                                                else if (colorCollisionFix)
                                                {
                                                    spriteColorBuffer2[x + offset + 2 * m + 1] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + 2 * m + 1]);
                                                }
                                            }
                                            else if (!setCollisionFlag && !jump)
                                            {
                                                collisionBuffer2[x + offset + 2 * m + 1]++;
                                                collisionDetected = true;
                                            }
                                        }
                                    }
                                    // Right column: bit m covers sprite pixels 2(m+8) and
                                    // 2(m+8)+1, which is 16 to 31 pixels from the sprite's X.
                                    if (((pattern2 >> (7 - m) & 0x01) == 1))
                                    {
                                        // First of the two pixels for this right-column bit.
                                        // Example: m = 0 with X 100 and no shift lands on sprite
                                        // pixel 116.
                                        if (x + offset + (2 * (m + 8)) >= 0 && x + offset + (2 * (m + 8)) < 256)
                                        {
                                            var d = c;
                                            var jump = false;
                                            if (cc && spriteColorBuffer2[x + offset + (2 * (m + 8))] != 0)
                                            {
                                                jump = true;
                                                d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + (2 * (m + 8))]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + (2 * (m + 8))]];
                                            }
                                            if (collisionBuffer2[x + offset + (2 * (m + 8))] == 0 || jump)
                                            {
                                                display.activeSurface[i + ((x + offset + (2 * (m + 8))) * 2)] = d;
                                                display.activeSurface[i + ((x + offset + (2 * (m + 8))) * 2) + 1] = d;
                                                if (flickering)
                                                {
                                                    display.activeOffscreen[i + ((x + offset + (2 * (m + 8))) * 2)] = d;
                                                    display.activeOffscreen[i + ((x + offset + (2 * (m + 8))) * 2) + 1] = d;
                                                }
                                                if (!ignoreCollisionFix || !setCollisionFlag)
                                                {
                                                    if (!jump)
                                                    {
                                                        collisionBuffer2[x + offset + (2 * (m + 8))]++;
                                                    }
                                                }
                                                if (!cc)
                                                {
                                                    spriteColorBuffer2[x + offset + (2 * (m + 8))] = (byte)(color & 0x0F);
                                                }
                                                else if (colorCollisionFix)
                                                {
                                                    spriteColorBuffer2[x + offset + (2 * (m + 8))] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + (2 * (m + 8))]);
                                                }
                                            }
                                            else if (!setCollisionFlag && !jump)
                                            {
                                                collisionBuffer2[x + offset + (2 * (m + 8))]++;
                                                collisionDetected = true;
                                            }
                                        }
                                        // Second pixel of the same bit, range-checked separately
                                        // so that a sprite at the right edge is cut off cleanly.
                                        if (x + offset + (2 * (m + 8)) + 1 >= 0 && x + offset + (2 * (m + 8)) + 1 < 256)
                                        {
                                            var d = c;
                                            var jump = false;
                                            if (cc && spriteColorBuffer2[x + offset + 2 * (m + 8) + 1] != 0)
                                            {
                                                jump = true;
                                                d = videoMode == GRAPHICS_MODE_7 ? spritePalette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * (m + 8) + 1]] : palette[(color & 0x0F) | spriteColorBuffer2[x + offset + 2 * (m + 8) + 1]];

                                            }
                                            if (collisionBuffer2[x + offset + 2 * (m + 8) + 1] == 0 || jump)
                                            {
                                                display.activeSurface[i + ((x + offset + 2 * (m + 8) + 1) * 2)] = d;
                                                display.activeSurface[i + ((x + offset + 2 * (m + 8) + 1) * 2) + 1] = d;
                                                if (flickering)
                                                {
                                                    display.activeOffscreen[i + ((x + offset + 2 * (m + 8) + 1) * 2)] = d;
                                                    display.activeOffscreen[i + ((x + offset + 2 * (m + 8) + 1) * 2) + 1] = d;
                                                }
                                                if (!ignoreCollisionFix || !setCollisionFlag)
                                                {
                                                    if (!jump)
                                                    {
                                                        collisionBuffer2[x + offset + 2 * (m + 8) + 1]++;
                                                    }
                                                }
                                                if (!cc)
                                                {
                                                    spriteColorBuffer2[x + offset + 2 * (m + 8) + 1] = (byte)(color & 0x0F);
                                                }
                                                else if (colorCollisionFix)
                                                {
                                                    spriteColorBuffer2[x + offset + 2 * (m + 8) + 1] = (byte)((color & 0x0F) | spriteColorBuffer2[x + offset + 2 * (m + 8) + 1]);
                                                }
                                            }
                                            else if (!setCollisionFlag && !jump)
                                            {
                                                collisionBuffer2[x + offset + 2 * (m + 8) + 1]++;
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
        }

        /// <summary>
        /// Estimates how long the command in the high nibble of commandRegister takes to run. It
        /// adds a fixed cost per step to commandExecutionTime, and the step count depends on the
        /// size registers and videoMode. Only codes 0x8, 0x9, 0xC, 0xD and 0xE, and only modes 12,
        /// 16, 20 and GRAPHICS_MODE_7 for the last three, add anything. When fastCommands is set,
        /// the loops still run but add nothing. Any time already in commandExecutionTime is kept.
        /// </summary>
        private void ExecuteCommand_Start()
        {
            // The command code is the upper four bits of the register.
            var command = (byte)(commandRegister >> 4);
            switch (command)
            {
                // One step per unit of the sizeX by sizeY area, at 48 each. Example: sizeX 4 and
                // sizeY 3 give 12 steps, or 576. A zero in either size adds nothing.
                case 0x8:
                    for (uint y = 0; y < sizeY; y++)
                    {
                        for (uint x = 0; x < sizeX; x++)
                        {
                            if (!fastCommands)
                            {
                                commandExecutionTime += 48;
                            }
                        }
                    }
                    break;
                // Same area loop as 0x8, at 60 per step.
                case 0x9:
                    for (uint y = 0; y < sizeY; y++)
                    {
                        for (uint x = 0; x < sizeX; x++)
                        {
                            if (!fastCommands)
                            {
                                commandExecutionTime += 60;
                            }
                        }
                    }
                    break;
                // The width is counted per mode: sizeX / 2 in modes 12 and 20, sizeX / 4 in mode
                // 16, and sizeX itself in GRAPHICS_MODE_7. Each step costs 24.
                case 0xC:
                    switch (videoMode)
                    {
                        case 12:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // A sizeX of 0 counts as the full width: 128 steps here and in
                                // mode 16, 256 in mode 20 and GRAPHICS_MODE_7. Example: sizeX 0
                                // with sizeY 2 gives 256 steps, or 6144.
                                for (var x = 0; x < (sizeX == 0 ? 128 : sizeX / 2); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 24;
                                    }
                                }
                            }
                            break;
                        case 16:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // Dividing by 4 means sizeX 100 gives 25 steps per row in this
                                // mode.
                                for (var x = 0; x < (sizeX == 0 ? 128 : sizeX / 4); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 24;
                                    }
                                }
                            }
                            break;
                        case 20:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 256 : sizeX / 2); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 24;
                                    }
                                }
                            }
                            break;
                        // In this mode each unit of sizeX is one step, so sizeX 100 gives 100
                        // steps per row.
                        case GRAPHICS_MODE_7:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 256 : sizeX); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 24;
                                    }
                                }
                            }
                            break;
                    }
                    break;
                // Same step counts as 0xC for each mode, but at 44 per step.
                case 0xD:
                    switch (videoMode)
                    {
                        case 12:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 128 : sizeX / 2); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 44;
                                    }
                                }
                            }
                            break;
                        case 16:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 128 : sizeX / 4); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 44;
                                    }
                                }
                            }
                            break;
                        case 20:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 256 : sizeX / 2); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 44;
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_7:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                for (var x = 0; x < (sizeX == 0 ? 256 : sizeX); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 44;
                                    }
                                }
                            }
                            break;
                    }
                    break;
                // These two codes add no time here.
                case 0xA:
                case 0xB:
                    break;
                // The width comes from destinationX and bit 4 of argumentRegister, not from sizeX,
                // at 32 per step.
                case 0xE:
                    switch (videoMode)
                    {
                        case 12:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // With bit 4 set, the count is the distance from the left edge
                                // (destinationX / 2). Otherwise it is the distance to a right edge
                                // at 128. Example: destinationX 40 gives 20 steps with the bit set
                                // and 108 without.
                                for (var x = 0; x < (BitLogic.IsSet(4, argumentRegister) ? destinationX / 2 : 128 - (destinationX / 2)); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 32;
                                    }
                                }
                            }
                            break;
                        case 16:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // Same rule with a divisor of 4. destinationX 40 gives 10 steps
                                // with bit 4 set and 118 without.
                                for (var x = 0; x < (BitLogic.IsSet(4, argumentRegister) ? destinationX / 4 : 128 - (destinationX / 4)); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 32;
                                    }
                                }
                            }
                            break;
                        case 20:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // Divisor 2 with the right edge at 256. Example: destinationX 40
                                // gives 20 or 236 steps.
                                for (var x = 0; x < (BitLogic.IsSet(4, argumentRegister) ? destinationX / 2 : 256 - (destinationX / 2)); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 32;
                                    }
                                }
                            }
                            break;
                        case GRAPHICS_MODE_7:
                            for (uint y = 0; y < sizeY; y++)
                            {
                                // No divisor here. destinationX 40 gives 40 steps with bit 4 set
                                // and 216 without.
                                for (var x = 0; x < (BitLogic.IsSet(4, argumentRegister) ? destinationX : 256 - destinationX); x++)
                                {
                                    if (!fastCommands)
                                    {
                                        commandExecutionTime += 32;
                                    }
                                }
                            }
                            break;
                    }
                    break;
            }
        }
    }
}
