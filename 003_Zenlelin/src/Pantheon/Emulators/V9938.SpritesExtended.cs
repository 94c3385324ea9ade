/*
 * Draws up to 32 sprites for one frame onto display.activeSurface, reading each sprite's position,
 * pattern number and per-row colour bytes from videoMemory. A first pass over the attribute table
 * stops at the first entry whose Y byte is 216 and leaves that entry's index in
 * illegalSpriteIndex. A second pass draws the sprites before that entry in table order. It takes
 * one of four paths, chosen by bigSprites (8 or 16 pixel patterns) and scaleSprites (each pattern
 * bit drawn as a 2 by 2 block). Three buffers, cleared on entry, link the sprites: collisionBuffer
 * marks spots owned by earlier sprites, spriteColorBuffer keeps colour indices for rows that OR
 * their colour into earlier ones, and illegalSpriteBuffer counts rows per line in the unscaled
 * paths. Results leave through collisionDetected, illegalSpriteDetected, illegalSpriteIndex and
 * the surface; when flickering is set, display.inactiveOffscreen is laid down first and drawn
 * pixels also go to display.activeOffscreen.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        /// <summary>
        /// All inputs are fields (videoMemory, the table registers, palette and option flags), and
        /// all output goes to fields and display buffers. Loop order is priority order: a
        /// lower-numbered sprite is drawn first, and the opaque pixels it marks in collisionBuffer
        /// keep later sprites off those spots. Reordering the sprite loop would therefore change
        /// which sprite shows where two overlap.
        /// </summary>
        private void Draw_SpritesExtended()
        {
            // collisionBuffer holds one count per sprite pixel position, with the same row stride
            // as the surface. Any nonzero count means an earlier sprite already marked that spot,
            // and this blocks later opaque pixels there.
            Array.Clear(collisionBuffer, 0, collisionBuffer.Length);
            // spriteColorBuffer stores the colour index last recorded at each position, with 0
            // meaning none. Rows flagged 0x40 read it to mix their own index with what is already
            // there.
            Array.Clear(spriteColorBuffer, 0, spriteColorBuffer.Length);
            // illegalSpriteBuffer counts sprite rows per screen line for the unscaled paths;
            // clearing it here restarts every line's count at zero each frame.
            Array.Clear(illegalSpriteBuffer, 0, illegalSpriteBuffer.Length);

            uint attributeAreaAddr, overflowAreaAddr;
            // Remembers whether the last colour row processed had bit 0x40 set. It carries over
            // from row to row and from sprite to sprite, so a run of OR rows keeps the colour
            // buffer until a normal row ends the run.
            bool transparentRowPresent;

            // Pixels in display.inactiveOffscreen with nonzero alpha are laid on the surface
            // before any sprite of this call, so this call's sprites overwrite them where they
            // overlap. Zero-alpha pixels leave the surface as it was.
            if (flickering)
            {
                for (int i = 0; i < display.activeSurface.Length; i++)
                {
                    if (display.inactiveOffscreen[i].A != 0)
                    {
                        display.activeSurface[i] = display.inactiveOffscreen[i];
                    }
                }
            }

            // The table register is masked (with 0x7C in mode 8, 0x3FC otherwise) and shifted left
            // 7, giving a 128-byte aligned address. Example: register 0xEF gives 0xEC << 7 =
            // 0x7600 outside mode 8, and 0x6C << 7 = 0x3600 in mode 8.
            attributeAreaAddr = (videoMode == 8) ? ((spriteAttributeTable & 0x7C) << 7) : ((spriteAttributeTable & 0x3FC) << 7);
            // The per-line colour and flag bytes sit 512 bytes below the attribute table; each
            // sprite reads its row j at overflowAreaAddr + j. This base moves on 16 bytes per
            // sprite in the drawing loop, so each sprite reads its own colour rows.
            overflowAreaAddr = attributeAreaAddr - 512;
            // illegalSpriteIndex takes each index in turn, and the loop stops at the first Y byte
            // of 216. It therefore ends as that entry's index, or 31 when no entry holds 216. Only
            // the Y byte of each 4-byte entry is read here.
            for (int sprite = 0; sprite < 32; sprite++)
            {
                illegalSpriteIndex = (byte)sprite;
                int yCoordinate = videoMemory[attributeAreaAddr];
                attributeAreaAddr += 4;
                if (yCoordinate == 216) break;
            }

            // The drawing pass starts again from the table base, this time computed with the 0x3FC
            // mask.
            attributeAreaAddr = (spriteAttributeTable & 0x3FC) << 7;
            // Starts clear so that the first colour row of the frame cannot wipe
            // spriteColorBuffer.
            transparentRowPresent = false;
            for (int sprite = 0; sprite < 32; sprite++)
            {
                // Each entry is 4 bytes: Y, X, pattern number, and a fourth byte that this pass
                // steps over without reading.
                int yCoordinate = videoMemory[attributeAreaAddr++];
                int xCoordinate = videoMemory[attributeAreaAddr++];
                int spritePattern = videoMemory[attributeAreaAddr++];
                attributeAreaAddr++;
                // Sprite n's colour rows start at the first base plus 16 * n. With a base of
                // 0x7400, sprite 5 reads 0x7450 up to 0x745F. The step comes before the 216 test,
                // but the loop ends there anyway.
                if (sprite > 0) overflowAreaAddr += 16;
                // A Y byte of 216 ends the list: this entry and every later one are left undrawn.
                if (yCoordinate == 216) break;
                // Y bytes above 216 map to lines at or above the top so sprites can slide in from
                // there: 255 becomes 0 and 217 becomes -38. Other values move down one line, so 0
                // becomes 1.
                if (yCoordinate > 216) yCoordinate -= 255;
                else yCoordinate++;
                // Makes the line relative to displayStartLine, so a changed start line moves every
                // sprite by the same amount.
                yCoordinate -= (int)displayStartLine;
                // Lines more than 40 above the top wrap round by 255. Example: Y byte 10 with
                // displayStartLine 100 gives 11 - 100 = -89, which becomes 166.
                if (yCoordinate < -40) yCoordinate += 255;
                // 8 by 8 patterns use one generator byte per row, 8 bytes per pattern number.
                if (!bigSprites)
                {
                    // The address is (register & 0x3F) << 11 plus 8 per pattern. Example: register
                    // 0x07 and pattern 3 give 0x3800 + 24 = 0x3818. The ushort cast drops any bits
                    // above 16.
                    ushort spritePatternTableAddr = (ushort)(((spriteGeneratorTable & 0x3F) << 11) + (spritePattern * 8));
                    // The unscaled path uses one screen line per pattern row and applies the
                    // per-line limit.
                    if (!scaleSprites)
                    {
                        // Row j pairs pattern byte j and colour byte j with line yCoordinate. Both
                        // branches below step the pattern address and the line together, so they
                        // stay in step even across rows clipped off screen.
                        for (int j = 0; j < 8; j++)
                        {
                            if (yCoordinate >= 0 && yCoordinate < display.height)
                            {
                                // Counts how many sprite rows land on this scanline. From the 9th
                                // one on, rows are no longer drawn unless ignoreSpriteLimit is
                                // set, but they still raise the illegal-sprite flag.
                                illegalSpriteBuffer[yCoordinate]++;
                                if (illegalSpriteBuffer[yCoordinate] <= 8 || ignoreSpriteLimit)
                                {
                                    byte spritePatternValue = videoMemory[spritePatternTableAddr];
                                    // Colour byte layout used below: the low nibble is the palette
                                    // index, 0x80 moves the sprite 32 columns left, 0x40 makes the
                                    // row combine with colours already recorded, 0x20 keeps the
                                    // row from reporting collisions, and 0x10 hides the row when
                                    // ignoreSpritesFix is set.
                                    byte colorAndFlags = videoMemory[overflowAreaAddr + j];
                                    // With transparencyEnabled, colour index 0 skips the whole
                                    // row. The row was already counted above, so it still uses up
                                    // one of the line's eight slots.
                                    if (!transparencyEnabled || (colorAndFlags & 0x0F) > 0)
                                    {
                                        // A row hidden through 0x10 also leaves
                                        // transparentRowPresent and spriteColorBuffer untouched,
                                        // because both are updated only inside this block.
                                        if (!ignoreSpritesFix || (colorAndFlags & 0x10) == 0)
                                        {
                                            var spriteColor = palette[colorAndFlags & 0x0F];
                                            // A sprite at X 28 with the 0x80 bit covers columns -4
                                            // to 3, so its four left pixels are clipped by the
                                            // range test below.
                                            int earlyClockValue = ((colorAndFlags & 0x80) == 0 ? 0 : -32);
                                            bool colorSpriteBelongsToNextRow = (colorAndFlags & 0x40) == 0x40;
                                            bool disableCollisionDetection = (colorAndFlags & 0x20) == 0x20;
                                            // When a normal row follows a run of 0x40 rows, the
                                            // whole colour buffer is wiped. Later OR rows can then
                                            // only combine with colours recorded after this point.
                                            if (transparentRowPresent && !colorSpriteBelongsToNextRow)
                                            {
                                                Array.Clear(spriteColorBuffer, 0, spriteColorBuffer.Length);
                                            }
                                            transparentRowPresent = colorSpriteBelongsToNextRow;
                                            for (int k = 0; k < 8; k++)
                                            {
                                                // Bit (7 - k) of the pattern byte is pixel k, so
                                                // 0x80 lights the leftmost column. Columns outside 0
                                                // to 255 are dropped before any buffer is touched.
                                                if ((xCoordinate + earlyClockValue + k) >= 0 && (xCoordinate + earlyClockValue + k) < 256 && ((spritePatternValue >> (7 - k)) & 0b1) == 1)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    // An OR row over a spot that already holds a colour
                                                    // index mixes the two: its own index 3 over a stored
                                                    // 4 draws palette[7]. Such a pixel draws even over
                                                    // an occupied spot and never adds to
                                                    // collisionBuffer.
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]];
                                                    }
                                                    // A pixel draws only where no earlier sprite has
                                                    // marked the spot, which gives lower-numbered
                                                    // sprites priority. Mixed OR pixels skip this test.
                                                    if (collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] == 0 || renderColorIsTransparent)
                                                    {
                                                        // Sprite column x fills surface columns 2x and 2x+1
                                                        // on the same row, while the three buffers index
                                                        // column x directly; both use display.width as the
                                                        // row stride.
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2] = renderColor;
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2 + 1] = renderColor;
                                                        // The drawn pixel is also kept in activeOffscreen,
                                                        // the buffer that the flicker overlay reads from its
                                                        // inactive counterpart at the start of a call.
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2 + 1] = renderColor;
                                                        }
                                                        // The spot is marked unless ignoreCollisionFix is
                                                        // set and the row has 0x20. So with
                                                        // ignoreCollisionFix clear, a 0x20 row still blocks
                                                        // later sprites, and a later sprite without 0x20
                                                        // landing there still raises collisionDetected.
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]++;
                                                            }
                                                        }
                                                        // Normal rows record their own index for later OR
                                                        // rows. An OR row updates the record only with
                                                        // colorCollisionFix, which lets a third sprite
                                                        // combine with both: 2 stored and an OR row of 4
                                                        // leave 6.
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        // The spot belongs to an earlier sprite, so this
                                                        // pixel is not drawn. Unless its row has 0x20, the
                                                        // overlap raises collisionDetected and adds to the
                                                        // count.
                                                        collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // After a drawn row, a line count of 9 or more still flags the
                                    // line. This can only happen when ignoreSpriteLimit let the
                                    // row be drawn.
                                    if (illegalSpriteBuffer[yCoordinate] > 8)
                                    {
                                        illegalSpriteDetected = true;
                                        // illegalSpriteIndex is replaced here only while it still
                                        // holds 0; otherwise the value from the first pass is
                                        // kept.
                                        if (illegalSpriteIndex == 0)
                                        {
                                            illegalSpriteIndex = (byte)sprite;
                                        }
                                    }
                                }
                                else
                                {
                                    // This row is over the line limit, so it is not drawn and its
                                    // pattern and colour bytes are not read.
                                    illegalSpriteDetected = true;
                                    if (illegalSpriteIndex == 0)
                                    {
                                        illegalSpriteIndex = (byte)sprite;
                                    }
                                }
                                // Steps to the next pattern row and the next line together; the
                                // off-screen branch below does the same.
                                spritePatternTableAddr++;
                                yCoordinate++;
                            }
                            else
                            {
                                spritePatternTableAddr++;
                                yCoordinate++;
                            }
                        }
                    }
                    else
                    {
                        // In the scaled path each pattern row covers two lines and each bit covers
                        // two columns, so an 8 by 8 pattern fills 16 by 16 sprite pixels. No
                        // per-line count is kept here, and illegalSpriteBuffer,
                        // illegalSpriteDetected and illegalSpriteIndex are left as they are.
                        for (int j = 0; j < 8; j++)
                        {
                            // Every row is read whatever its line, because clipping here happens
                            // per pixel rather than per row.
                            byte spritePatternValue = videoMemory[spritePatternTableAddr];
                            byte colorAndFlags = videoMemory[overflowAreaAddr + j];
                            if (!transparencyEnabled || (colorAndFlags & 0x0F) > 0)
                            {
                                if (!ignoreSpritesFix || (colorAndFlags & 0x10) == 0)
                                {
                                    var spriteColor = palette[colorAndFlags & 0x0F];
                                    int earlyClockValue = ((colorAndFlags & 0x80) == 0 ? 0 : -32);
                                    bool colorSpriteBelongsToNextRow = (colorAndFlags & 0x40) == 0x40;
                                    bool disableCollisionDetection = (colorAndFlags & 0x20) == 0x20;
                                    // Uses the same colour-buffer reset rule as the unscaled path,
                                    // applied once per pattern row.
                                    if (transparentRowPresent && !colorSpriteBelongsToNextRow)
                                    {
                                        Array.Clear(spriteColorBuffer, 0, spriteColorBuffer.Length);
                                    }
                                    transparentRowPresent = colorSpriteBelongsToNextRow;
                                    for (int k = 0; k < 8; k++)
                                    {
                                        // Only set bits produce a block; bit (7 - k) again maps to
                                        // pattern column k.
                                        if (((spritePatternValue >> (7 - k)) & 0b1) == 1)
                                        {
                                            int yCoordinateAdjusted = yCoordinate + (j * 2);
                                            int xCoordinateAdjusted = xCoordinate + earlyClockValue + k * 2;
                                            // Loop p walks the two lines of the block. On each
                                            // line the left and right columns are tested and drawn
                                            // separately, with the unscaled path's rules for OR
                                            // rows, priority and collisions.
                                            for (int p = 0; p < 2; p++)
                                            {
                                                // Clipping is per pixel, so a block cut by the left
                                                // edge or the bottom still shows its visible part.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted >= 0 && xCoordinateAdjusted < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]];
                                                    }
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] == 0 || renderColorIsTransparent)
                                                    {
                                                        // Doubled surface columns make each 2 by 2 block 4
                                                        // surface columns wide and 2 lines tall.
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                // Only opaque pixels mark the spot, so a mixed OR
                                                                // pixel leaves a later sprite free to draw over it.
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // The right column of the block, xCoordinateAdjusted
                                                // + 1, goes through the same steps as the left one.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted + 1 >= 0 && xCoordinateAdjusted + 1 < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]];
                                                    }
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] == 0 || renderColorIsTransparent)
                                                    {
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Moves to the second line of the block.
                                                yCoordinateAdjusted++;
                                            }
                                        }
                                    }
                                }
                            }
                            // Moves to the next pattern row. The line comes from j * 2, so
                            // yCoordinate itself never changes in the scaled paths.
                            spritePatternTableAddr++;
                        }
                    }
                }
                else
                {
                    // 16 by 16 patterns span four 8-byte blocks, so the low two bits of the
                    // pattern number are dropped. Pattern 7 and pattern 4 both start at (register
                    // & 0x3F) << 11 plus 32. Bytes 0 to 15 hold the left-half rows and bytes 16 to
                    // 31 the right-half rows.
                    ushort spritePatternTableAddr = (ushort)(((spriteGeneratorTable & 0x3F) << 11) + ((spritePattern & 0b1111_1100) * 8));

                    // The unscaled 16 by 16 path covers 16 lines. Each row counts once toward its
                    // line's limit, although it is 16 pixels wide.
                    if (!scaleSprites)
                    {
                        // All 16 colour bytes at overflowAreaAddr + j are used, exactly filling
                        // the 16-byte step taken per sprite.
                        for (int j = 0; j < 16; j++)
                        {
                            if (yCoordinate >= 0 && yCoordinate < display.height)
                            {
                                illegalSpriteBuffer[yCoordinate]++;
                                if (illegalSpriteBuffer[yCoordinate] <= 8 || ignoreSpriteLimit)
                                {
                                    byte spritePatternValue = videoMemory[spritePatternTableAddr];
                                    // The right-half row lies 16 bytes past the left-half row with
                                    // the same index.
                                    byte spritePatternValueEx = videoMemory[spritePatternTableAddr + 16];
                                    byte colorAndFlags = videoMemory[overflowAreaAddr + j];
                                    if (!transparencyEnabled || (colorAndFlags & 0x0F) > 0)
                                    {
                                        if (!ignoreSpritesFix || (colorAndFlags & 0x10) == 0)
                                        {
                                            var spriteColor = palette[colorAndFlags & 0x0F];
                                            int earlyClockValue = ((colorAndFlags & 0x80) == 0 ? 0 : -32);
                                            bool colorSpriteBelongsToNextRow = (colorAndFlags & 0x40) == 0x40;
                                            bool disableCollisionDetection = (colorAndFlags & 0x20) == 0x20;
                                            if (transparentRowPresent && !colorSpriteBelongsToNextRow)
                                            {
                                                Array.Clear(spriteColorBuffer, 0, spriteColorBuffer.Length);
                                            }
                                            transparentRowPresent = colorSpriteBelongsToNextRow;
                                            for (int k = 0; k < 8; k++)
                                            {
                                                // Left half: bit k of the first byte lands on column
                                                // X + early + k.
                                                if ((xCoordinate + earlyClockValue + k) >= 0 && (xCoordinate + earlyClockValue + k) < 256 && ((spritePatternValue >> (7 - k)) & 0b1) == 1)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]];
                                                    }
                                                    if (collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] == 0 || renderColorIsTransparent)
                                                    {
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2] = renderColor;
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k) * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Right half: the same bit position of the second
                                                // byte lands 8 columns further right, so its bit 7
                                                // is column X + 8 before the early shift. Both
                                                // halves share the row's colour, flags and collision
                                                // rules.
                                                if ((xCoordinate + earlyClockValue + k + 8) >= 0 && (xCoordinate + earlyClockValue + k + 8) < 256 && ((spritePatternValueEx >> (7 - k)) & 0b1) == 1)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8]];
                                                    }
                                                    if (collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8] == 0 || renderColorIsTransparent)
                                                    {
                                                        // As on the left, each sprite column fills two
                                                        // surface pixels.
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k + 8) * 2] = renderColor;
                                                        display.activeSurface[yCoordinate * display.width + (xCoordinate + earlyClockValue + k + 8) * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k + 8) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinate * display.width + (xCoordinate + earlyClockValue + k + 8) * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                // The right half marks its own spots, so overlap
                                                                // between the halves of one sprite never occurs and
                                                                // cannot report a collision.
                                                                collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinate * display.width + xCoordinate + earlyClockValue + k + 8]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // This is the line check after a drawn 16-pixel row, with the
                                    // same rule as in the 8-pixel path.
                                    if (illegalSpriteBuffer[yCoordinate] > 8)
                                    {
                                        illegalSpriteDetected = true;
                                        if (illegalSpriteIndex == 0)
                                        {
                                            illegalSpriteIndex = (byte)sprite;
                                        }
                                    }
                                }
                                else
                                {
                                    // A row refused by the line limit still moves the pattern
                                    // address and the line on below, so the next row stays
                                    // aligned.
                                    illegalSpriteDetected = true;
                                    if (illegalSpriteIndex == 0)
                                    {
                                        illegalSpriteIndex = (byte)sprite;
                                    }
                                }
                                spritePatternTableAddr++;
                                yCoordinate++;
                            }
                            else
                            {
                                spritePatternTableAddr++;
                                yCoordinate++;
                            }
                        }
                    }
                    else
                    {
                        // In the scaled 16 by 16 path, 16 rows of 16 bits become a 32 by 32
                        // sprite-pixel area of 2 by 2 blocks. No line limit is counted.
                        for (int j = 0; j < 16; j++)
                        {
                            byte spritePatternValue = videoMemory[spritePatternTableAddr];
                            // The right-half row lies 16 bytes on, as in the unscaled path.
                            byte spritePatternValueEx = videoMemory[spritePatternTableAddr + 16];
                            byte colorAndFlags = videoMemory[overflowAreaAddr + j];
                            if (!transparencyEnabled || (colorAndFlags & 0x0F) > 0)
                            {
                                if (!ignoreSpritesFix || (colorAndFlags & 0x10) == 0)
                                {
                                    var spriteColor = palette[colorAndFlags & 0x0F];
                                    int earlyClockValue = ((colorAndFlags & 0x80) == 0 ? 0 : -32);
                                    bool colorSpriteBelongsToNextRow = (colorAndFlags & 0x40) == 0x40;
                                    bool disableCollisionDetection = (colorAndFlags & 0x20) == 0x20;
                                    // Same colour-buffer reset rule, once per pattern row.
                                    if (transparentRowPresent && !colorSpriteBelongsToNextRow)
                                    {
                                        Array.Clear(spriteColorBuffer, 0, spriteColorBuffer.Length);
                                    }
                                    transparentRowPresent = colorSpriteBelongsToNextRow;
                                    for (int k = 0; k < 8; k++)
                                    {
                                        // Left-half bit k starts a 2 by 2 block at column X +
                                        // early + 2k.
                                        if (((spritePatternValue >> (7 - k)) & 0b1) == 1)
                                        {
                                            int yCoordinateAdjusted = yCoordinate + (j * 2);
                                            int xCoordinateAdjusted = xCoordinate + earlyClockValue + k * 2;
                                            for (int p = 0; p < 2; p++)
                                            {
                                                // First column of the left-half block; the OR,
                                                // priority and collision rules match the other
                                                // paths.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted >= 0 && xCoordinateAdjusted < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]];
                                                    }
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] == 0 || renderColorIsTransparent)
                                                    {
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            // Normal rows record their index at both columns and
                                                            // both lines of the block, so a later OR row can mix
                                                            // with any part of it.
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Second column of the left-half block.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted + 1 >= 0 && xCoordinateAdjusted + 1 < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]];
                                                    }
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] == 0 || renderColorIsTransparent)
                                                    {
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Second line of the left-half block.
                                                yCoordinateAdjusted++;
                                            }
                                        }
                                        // Right-half bit k starts its block at column X + early +
                                        // 2(k + 8), so bit 0 lands 16 columns right of the left
                                        // half's first block. Example: X 200 and bit 7 give
                                        // columns 230 and 231. A block past column 255 is clipped.
                                        if (((spritePatternValueEx >> (7 - k)) & 0b1) == 1)
                                        {
                                            int yCoordinateAdjusted = yCoordinate + (j * 2);
                                            // The line is recomputed from j because the left-half
                                            // loop above has already moved its own copy on by two.
                                            int xCoordinateAdjusted = xCoordinate + earlyClockValue + (k + 8) * 2;
                                            for (int p = 0; p < 2; p++)
                                            {
                                                // The same per-pixel rules as the left half apply:
                                                // OR rows mix, opaque pixels claim spots, and
                                                // overlaps report collisions unless the row has
                                                // 0x20.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted >= 0 && xCoordinateAdjusted < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]];
                                                    }
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] == 0 || renderColorIsTransparent)
                                                    {
                                                        // Surface columns are doubled here as in every other
                                                        // path.
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + xCoordinateAdjusted * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                // Marks the spot so later sprites cannot draw an
                                                                // opaque pixel over this part of the right half.
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                            }
                                                        }
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Second column of the right-half block.
                                                if (yCoordinateAdjusted >= 0 && yCoordinateAdjusted < display.height && xCoordinateAdjusted + 1 >= 0 && xCoordinateAdjusted + 1 < 256)
                                                {
                                                    Color renderColor = spriteColor;
                                                    bool renderColorIsTransparent = false;
                                                    if (colorSpriteBelongsToNextRow && spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] != 0)
                                                    {
                                                        renderColorIsTransparent = true;
                                                        renderColor = palette[(colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]];
                                                    }
                                                    // An earlier sprite's mark here stops this pixel
                                                    // unless it is a mixed OR pixel.
                                                    if (collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] == 0 || renderColorIsTransparent)
                                                    {
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                        display.activeSurface[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        if (flickering)
                                                        {
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2] = renderColor;
                                                            display.activeOffscreen[yCoordinateAdjusted * display.width + (xCoordinateAdjusted + 1) * 2 + 1] = renderColor;
                                                        }
                                                        if (!ignoreCollisionFix || !disableCollisionDetection)
                                                        {
                                                            if (!renderColorIsTransparent)
                                                            {
                                                                collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                            }
                                                        }
                                                        // Records the colour for later OR rows, as in the
                                                        // other paths.
                                                        if (!colorSpriteBelongsToNextRow)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)(colorAndFlags & 0x0F);
                                                        }
                                                        else if (colorCollisionFix)
                                                        {
                                                            spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1] = (byte)((colorAndFlags & 0x0F) | spriteColorBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]);
                                                        }
                                                    }
                                                    else if (!disableCollisionDetection && !renderColorIsTransparent)
                                                    {
                                                        // An overlap with an earlier sprite is counted and
                                                        // reported, except for rows flagged 0x20.
                                                        collisionBuffer[yCoordinateAdjusted * display.width + xCoordinateAdjusted + 1]++;
                                                        collisionDetected = true;
                                                    }
                                                }
                                                // Second line of the right-half block.
                                                yCoordinateAdjusted++;
                                            }
                                        }
                                    }
                                }
                            }
                            // Moves to the next pattern row. overflowAreaAddr stays fixed within a
                            // sprite and moves only when the next sprite starts.
                            spritePatternTableAddr++;
                        }
                    }
                }
            }
        }
    }
}
