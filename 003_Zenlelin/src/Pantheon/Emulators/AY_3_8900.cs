/*
 * Emulates a video chip. It counts CPU cycles into scanlines, and when the vertical blank line is
 * reached it raises an interrupt request and draws a whole frame of 8x8 background cards and eight
 * sprites. Registers live in device memory as words, with register n at byte address n * 2. Select
 * picks a register, Read returns its word with unimplemented bits forced high, and Write copies a
 * few control bytes into fields that Draw_Frame reads. Run must be called with elapsed cycles for
 * frames and interrupts to happen, and Draw_Frame writes per-sprite collision results back into
 * memory. The snapshot and status methods save, restore and report the timing and mode fields.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class AY_3_8900
    {
        /// <summary>
        /// Full visible size in pixels. Draw_Frame removes 8 columns or 16 rows when border
        /// extension is on, and collisionBuffer always keeps this full size, so smaller displays
        /// index inside it.
        /// </summary>
        public const int SCREEN_WIDTH = 160;
        public const int SCREEN_HEIGHT = 192;
        public const int SCREEN_COLORS = 16;

        /// <summary>
        /// One bit per sprite, as stored in the collision registers (memory words 24-31) and in
        /// collisionBuffer pixels; SPRITE_n equals 1 &lt;&lt; n, which is how the sprite loop
        /// builds these masks.
        /// </summary>
        public const UInt16 SPRITE_0 = 0x1;
        public const UInt16 SPRITE_1 = 0x2;
        public const UInt16 SPRITE_2 = 0x4;
        public const UInt16 SPRITE_3 = 0x8;
        public const UInt16 SPRITE_4 = 0x10;
        public const UInt16 SPRITE_5 = 0x20;
        public const UInt16 SPRITE_6 = 0x40;
        public const UInt16 SPRITE_7 = 0x80;
        /// <summary>
        /// Set on a pixel covered by a set background dot or a colored square of a real color, and
        /// in a sprite's collision register when that sprite touches such a pixel.
        /// </summary>
        public const UInt16 BACKGROUND = 0x100;
        /// <summary>
        /// Set in a sprite's collision register when one of its pixels falls outside the display.
        /// </summary>
        public const UInt16 BORDER = 0x200;

        /// <summary>
        /// Cycles per scanline; Run advances horizontalPos once per cycle and wraps at this value.
        /// </summary>
        private const int HORIZONTAL_LINE = 228;
        /// <summary>
        /// Scanlines per frame; verticalPos returns to 0 here, so one frame takes 228 * 262 = 59736
        /// cycles.
        /// </summary>
        private const int VERTICAL_LINES = 262;
        /// <summary>
        /// Line at which the frame is drawn and the interrupt request is raised; also the full
        /// display height in pixels.
        /// </summary>
        private const int VERTICAL_BLANK = 192;

        /// <summary>
        /// Passed to each Display built here. Because it is a public field, a change only takes
        /// effect when Draw_Frame or SetSnapshot next creates a Display.
        /// </summary>
        public float SCREEN_ASPECT_RATIO = 1.5f;

        /// <summary>
        /// Beam position: verticalPos is the scanline (0-261) and horizontalPos is the cycle within
        /// the line (0-227). Both are saved in snapshots.
        /// </summary>
        private Int32 verticalPos;
        private Int32 horizontalPos;
        private bool pendInterrupt;
        /// <summary>
        /// Word addresses in device memory: the 240-word background table, then the two card
        /// graphics areas, chosen per card by bit 11. Each is doubled before ReadWord, like every
        /// register access.
        /// </summary>
        private UInt32 backgroundBuffer;
        private UInt32 graphicsROM;
        private UInt32 graphicsRAM;

        // AY_3_8900 registers
        private byte selectedRegister;
        /// <summary>
        /// True after register 0x21 is read and false after it is written; picks how Draw_Frame
        /// decodes each background word.
        /// </summary>
        private bool colorStackMode;
        /// <summary>
        /// Palette index 0-15 taken from register 0x2c writes and shown as the display border.
        /// </summary>
        private int borderColor;
        /// <summary>
        /// Shifts of 0-7 added to every background and sprite position.
        /// </summary>
        private int horizontalDelay;
        private int verticalDelay;
        /// <summary>
        /// When set, the left 8 columns or top 16 rows are hidden: the display shrinks and all
        /// positions move left or up by 8 units.
        /// </summary>
        private bool horizontalBorderExt;
        private bool verticalBorderExt;

        /// <summary>
        /// Host device. Its memory holds the registers and card graphics, its cpu receives the
        /// interrupt request, and its display field is kept pointing at the current Display.
        /// </summary>
        public Device device;
        public Display display;
        /// <summary>
        /// Sixteen colors; every color value decoded in Draw_Frame is a 0-15 index into this array.
        /// </summary>
        public Color[] ntscPallete =
        {
            new Color(0x00, 0x00, 0x00), // Black
	        new Color(0x00, 0x2D, 0xFF), // Bright Blue
	        new Color(0xFF, 0x3D, 0x10), // Bright Red
	        new Color(0xC9, 0xCF, 0xAB), // Light Gray
	        new Color(0x38, 0x6B, 0x3D), // Green
	        new Color(0x00, 0xA7, 0x56), // Bright Green
	        new Color(0xFA, 0xEA, 0x50), // Bright Yellow
	        new Color(0xFF, 0xFC, 0xFF), // White
	        new Color(0xBD, 0xAC, 0xC8), // Dark Gray
	        new Color(0x24, 0xB8, 0xFF), // Medium Blue
	        new Color(0xFF, 0xB4, 0x1F), // Dark Yellow
	        new Color(0x54, 0x6E, 0x00), // Dark Green
	        new Color(0xFF, 0x4E, 0x57), // Medium Red
	        new Color(0xA4, 0x96, 0xFF), // Medium Purple
	        new Color(0x75, 0xCC, 0x80), // Medium Green
	        new Color(0xB5, 0x1A, 0x58) // Dark Red
        };
        /// <summary>
        /// Per-pixel bitmask rebuilt every frame. BACKGROUND marks set background pixels, and there
        /// is one sprite bit for each sprite with interactions on that drew there. It is indexed as
        /// row * display.width + column.
        /// </summary>
        private UInt16[] collisionBuffer = new UInt16[SCREEN_WIDTH * SCREEN_HEIGHT];

        /// <summary>
        /// Stores the memory layout and creates the first full-size 160x192 Display, installing it
        /// on the device so the device and Draw_Frame refer to the same surface.
        /// </summary>
        public AY_3_8900(Device device, UInt32 backgroundBuffer, UInt32 graphicsROM, UInt32 graphicsRAM)
        {
            this.device = device;
            this.backgroundBuffer = backgroundBuffer;
            this.graphicsROM = graphicsROM;
            this.graphicsRAM = graphicsRAM;
            display = new Display(SCREEN_WIDTH, VERTICAL_BLANK, ntscPallete, SCREEN_ASPECT_RATIO, false);
            device.display = display;
        }

        /// <summary>
        /// Keeps the low 6 bits, so register numbers run 0x00-0x3f and 0x45 selects 0x05. The
        /// choice stays in effect for all following Read and Write calls.
        /// </summary>
        public void Select(byte val)
        {
            selectedRegister = (byte)(val & 0x3f);
            return;
        }

        /// <summary>
        /// Returns the selected register's memory word with the bits that register does not
        /// implement forced to 1. For example, a sprite X word of 0x0123 reads as 0x3923.
        /// </summary>
        public UInt16 Read()
        {
            UInt16 val = 0;
            switch (selectedRegister)
            {
                case 0x00:
                case 0x01:
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x05:
                case 0x06:
                case 0x07:  // Sprite X coordinate
                    // Register n is the word at byte address n * 2, so register 0x05 is read from
                    // address 0x0a.
                    val = (UInt16)(0x3800 | device.memory.ReadWord(selectedRegister * 2));
                    break;

                case 0x08:
                case 0x09:
                case 0x0a:
                case 0x0b:
                case 0x0c:
                case 0x0d:
                case 0x0e:
                case 0x0f:  // Sprite Y coordinate
                    val = (UInt16)(0x3000 | device.memory.ReadWord(selectedRegister * 2));
                    break;

                case 0x18:
                case 0x19:
                case 0x1a:
                case 0x1b:
                case 0x1c:
                case 0x1d:
                case 0x1e:
                case 0x1f:  // Sprite attributes
                    val = (UInt16)(0x3c00 | device.memory.ReadWord(selectedRegister * 2));
                    break;
                            
                // Returns 0 and reads no memory.
                case 0x20:  // Turn display on
                    break;

                // Reading this register is what switches background decoding to color stack mode;
                // the word itself is returned unmasked.
                case 0x21:  // Color stack mode
                    colorStackMode = true;
                    val = device.memory.ReadWord(selectedRegister * 2);
                    break;

                case 0x28:
                case 0x29:
                case 0x2a:
                case 0x2b:
                case 0x2c:  // Color stack
                    // 0x2c is read here as a color stack entry, while Write treats a write to it
                    // as the border color.
                    val = (UInt16)(0x3ff0 | device.memory.ReadWord(selectedRegister * 2));
                    break;

                case 0x30:
                case 0x31:  // Mode control
                    val = (UInt16)(0x3ff8 | device.memory.ReadWord(selectedRegister * 2));
                    break;

                case 0x32: // Border register, mode control
                    val = (UInt16)(0x3ffc | device.memory.ReadWord(selectedRegister * 2));
                    break;

                // Unimplemented register numbers read with all 14 bits set.
                case 0x22:
                case 0x23:
                case 0x24:
                case 0x25:
                case 0x26:
                case 0x27:
                case 0x2d:
                case 0x2e:
                case 0x2f:
                case 0x33:
                case 0x34:
                case 0x35:
                case 0x36:
                case 0x37:
                case 0x38:
                case 0x39:
                case 0x3a:
                case 0x3b:
                case 0x3c:
                case 0x3d:
                case 0x3e:
                case 0x3f:
                    val = 0x3fff;
                    break;

                // The only numbers left are 0x10-0x17, which return their memory word unmasked.
                default:
                    val = device.memory.ReadWord(selectedRegister * 2);
                    break;
            }
            return val;
        }

        /// <summary>
        /// Copies only the control fields Draw_Frame uses out of the written byte; it stores
        /// nothing in device memory.
        /// </summary>
        public void Write(byte val)
        {
            switch (selectedRegister)
            {
                // Any write, whatever the value, returns background decoding to
                // foreground/background mode.
                case 0x21:  // Foreground/background mode
                    colorStackMode = false;
                    return;

                case 0x2c:  // Border color
                    // The low 4 bits pick the palette entry, 0-15.
                    borderColor = val & 0x0f;
                    break;

                case 0x30:  // Horizontal delay
                    // A 3-bit shift of 0-7 pixels, applied in Draw_Frame to card and sprite
                    // columns.
                    horizontalDelay = val & 0x07;
                    break;

                case 0x31:  // Vertical delay
                    verticalDelay = val & 0x07;
                    break;

                case 0x32:  // Extended BG control
                    // Bit 0 hides the left card column and bit 1 the top card row; Draw_Frame
                    // resizes the display from these two flags.
                    horizontalBorderExt = (val & 0x01) == 0x01;
                    verticalBorderExt = (val & 0x02) == 0x02;
                    break;

                case 0x2d:
                case 0x2e:
                case 0x2f:
                    break;

                default:
                    break;
            }
        }

        public void Update()
        {
        }

        public void Run(Int32 cycles)
        {
            for (int i = 0; i < cycles; i++)
            {
                horizontalPos++;
                if (horizontalPos == HORIZONTAL_LINE)
                {
                    horizontalPos = 0;
                    verticalPos++;
                    if (verticalPos == VERTICAL_BLANK)
                    {
                        pendInterrupt = true;

                        Draw_Frame();
                    }
                    else if (verticalPos == VERTICAL_LINES)
                    {
                        if (pendInterrupt == true)
                        {
                            pendInterrupt = false;
                        }
                        verticalPos = 0;
                    }
                }
            }
            // The request is offered to the CPU once per Run call, after the cycle loop. It stays
            // pending, and is offered again on later calls, until ChangeState(4) returns true.
            if (pendInterrupt && device.cpu.ChangeState(4))
            {
                pendInterrupt = false;
            }
        }

        /// <summary>
        /// Renders the frame in two passes. The 20x12 background cards come first, marking set
        /// pixels in collisionBuffer. Sprites follow, from 7 down to 0, so lower-numbered sprites
        /// end up on top and can see the higher ones already marked.
        /// </summary>
        private void Draw_Frame()
        {
            // Size is 160x192 minus 8 columns or 16 rows for border extension. A new Display is
            // made only when the size changes; otherwise the existing surface is reset and reused.
            int width = SCREEN_WIDTH - (horizontalBorderExt ? 8 : 0);
            int height = VERTICAL_BLANK - (verticalBorderExt ? 16 : 0);
            if (width != display.width || height != display.height)
            {
                display = new Display(width, height, ntscPallete, SCREEN_ASPECT_RATIO, false);
                // The device must refer to the new object, or it would keep the old surface that
                // is no longer painted.
                device.display = display;
            }
            else
            {
                display.Reset();
            }
            display.borderColor = ntscPallete[borderColor];

            // Collision bits must start empty each frame, since both passes only OR bits in.
            Array.Clear(collisionBuffer, 0, collisionBuffer.Length);

            // paint background
            UInt32 back = backgroundBuffer;

            // Index 0-3 into the color stack words 0x28-0x2b. It starts at 0 each frame and
            // advances only on normal cards in color stack mode.
            Int32 colorStackIndex = 0;

            // Each card row is 8 card lines and each line fills two pixel rows, so 12 rows cover
            // 192 pixels. tx and ty are in columns and card lines, and ty * 2 is the pixel row.
            for (Int32 y = 0; y < 12; y++)
            {
                for (Int32 x = 0; x < 20; x++)
                {
                    Int32 ty = (y * 8) - (verticalBorderExt ? 8 : 0) + verticalDelay;
                    Int32 tx = (x * 8) - (horizontalBorderExt ? 8 : 0) + horizontalDelay;
                    // back walks the 240-word background table in row order, one word per card.
                    UInt16 cardID = device.memory.ReadWord(back * 2);

                    // In color stack mode, bits 12-11 equal to 2 (bit 12 set, bit 11 clear) select
                    // colored squares; any other word is a card drawn over a stack color.
                    if (colorStackMode == true)
                    {
                        // color stack mode
                        if (((cardID >> 11) & 3) == 2)
                        {
                            // colored squares
                            Int32 color0 = (Int32)(cardID & 0x07);
                            // Colored squares use four 3-bit colors for the top-left, top-right,
                            // bottom-left and bottom-right 4x4 quarters. The fourth takes bits
                            // 9-10 plus bit 13 as its high bit.
                            Int32 color1 = (Int32)((cardID >> 3) & 0x07);
                            Int32 color2 = (Int32)((cardID >> 6) & 0x07);
                            Int32 color3 = (Int32)(((cardID >> 9) & 3) | ((cardID >> 11) & 4));
                            // Color 7 in a quarter means the current stack color is shown instead,
                            // and only quarters with another color mark BACKGROUND. A
                            // colored-squares word never advances the stack index.
                            Int32 alpha = device.memory.ReadWord((40 + colorStackIndex) * 2) & 0x0f;

                            for (Int32 b = 0; b < 4; b++)
                            {
                                for (Int32 a = 0; a < 4; a++)
                                {
                                    // These checks clip quarters pushed off the top or left by
                                    // border extension, or off the right or bottom by a delay.
                                    if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                    {
                                        if ((tx + a) >= 0 && (tx + a) < display.width)
                                        {
                                            // Each card line is written to pixel rows 2*(ty+b) and
                                            // the row below, matching the doubled vertical
                                            // resolution.
                                            display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color0 == 7 ? alpha : color0];
                                            display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color0 == 7 ? alpha : color0];
                                            if (color0 != 7)
                                            {
                                                collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                                collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                            }
                                        }
                                    }
                                }

                                for (Int32 a = 4; a < 8; a++)
                                {
                                    if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                    {
                                        if ((tx + a) >= 0 && (tx + a) < display.width)
                                        {
                                            display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color1 == 7 ? alpha : color1];
                                            display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color1 == 7 ? alpha : color1];
                                            if (color1 != 7)
                                            {
                                                collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                                collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                            }
                                        }
                                    }
                                }
                            }

                            for (Int32 b = 4; b < 8; b++)
                            {
                                for (Int32 a = 0; a < 4; a++)
                                {
                                    if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                    {
                                        if ((tx + a) >= 0 && (tx + a) < display.width)
                                        {
                                            display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color2 == 7 ? alpha : color2];
                                            display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color2 == 7 ? alpha : color2];
                                            if (color2 != 7)
                                            {
                                                collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                                collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                            }
                                        }
                                    }
                                }

                                for (Int32 a = 4; a < 8; a++)
                                {
                                    if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                    {
                                        if ((tx + a) >= 0 && (tx + a) < display.width)
                                        {
                                            display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color3 == 7 ? alpha : color3];
                                            display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color3 == 7 ? alpha : color3];
                                            if (color3 != 7)
                                            {
                                                collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                                collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // normal rendering
                            Boolean gram = ((cardID & 0x0800) == 0x0800);
                            // Cards from the graphicsRAM area use a 6-bit number (0-63), others an
                            // 8-bit one (0-255). Each card is 8 consecutive words, one per line,
                            // starting at base + card * 8.
                            Int32 card = gram ? ((cardID >> 3) & 0x3f) : ((cardID >> 3) & 0xff);
                            Int32 fgColor = cardID & 0x07;
                            // Bit 13 advances the stack before this card reads its background,
                            // wrapping after entry 3, so the new color applies from this card
                            // onward.
                            if ((cardID & 0x2000) == 0x2000)
                            {
                                colorStackIndex++;
                                if (colorStackIndex == 4)
                                {
                                    colorStackIndex = 0;
                                }
                            }
                            if (gram)
                            {
                                // graphicsRAM cards gain bit 12 as the fourth foreground bit; for
                                // example, 0x1809 gives card 1 with foreground 9.
                                fgColor |= ((cardID >> 9) & 0x08);
                            }
                            Int32 bgColor = device.memory.ReadWord((40 + colorStackIndex) * 2) & 0x0f;
                            UInt32 cardPos = (UInt32)(((gram == true) ? graphicsRAM : graphicsROM) + (card * 8));
                            for (Int32 b = 0; b < 8; b++)
                            {
                                // Only the low byte of each graphics word is used, and bit 7 is
                                // the leftmost pixel.
                                byte line = (byte)device.memory.ReadWord(cardPos * 2);
                                for (Int32 a = 0; a < 8; a++)
                                {
                                    if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                    {
                                        if ((tx + a) >= 0 && (tx + a) < display.width)
                                        {
                                            Boolean dot = (((line >> (7 - a)) & 0x01) == 0x01);
                                            Int32 color = dot ? fgColor : bgColor;
                                            display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color];
                                            display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color];
                                            // Only foreground dots count as background for sprite
                                            // collisions and priority.
                                            if (dot == true)
                                            {
                                                collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                                collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                            }
                                        }
                                    }
                                }
                                cardPos++;
                            }
                        }
                    }
                    else
                    {
                        // normal mode
                        Boolean gram = ((cardID & 0x0800) == 0x0800);
                        // Foreground/background mode always uses a 6-bit card number. The
                        // background color takes bit 12 as bit 3, bit 13 as bit 2, and bits 9-10
                        // as bits 0-1.
                        Int32 card = (cardID >> 3) & 0x3f;
                        Int32 fgColor = cardID & 0x07;
                        // Example: 0x2600 has bits 13, 10 and 9 set, giving 4 + 3 = background 7.
                        Int32 bgColor = ((cardID >> 9) & 0x08) | ((cardID >> 11) & 0x04) | ((cardID >> 9) & 0x03);
                        UInt32 cardPos = (UInt32)(((gram == true) ? graphicsRAM : graphicsROM) + (card * 8));
                        for (Int32 b = 0; b < 8; b++)
                        {
                            byte line = (byte)device.memory.ReadWord(cardPos * 2);
                            for (Int32 a = 0; a < 8; a++)
                            {
                                if ((ty + b) * 2 >= 0 && (ty + b) * 2 < display.height)
                                {
                                    if ((tx + a) >= 0 && (tx + a) < display.width)
                                    {
                                        Boolean dot = (((line >> (7 - a)) & 0x01) == 0x01);
                                        Int32 color = dot ? fgColor : bgColor;
                                        display.activeSurface[((ty + b) * 2) * display.width + tx + a] = ntscPallete[color];
                                        display.activeSurface[(((ty + b) * 2) + 1) * display.width + tx + a] = ntscPallete[color];
                                        if (dot == true)
                                        {
                                            collisionBuffer[((ty + b) * 2) * display.width + tx + a] |= BACKGROUND;
                                            collisionBuffer[(((ty + b) * 2) + 1) * display.width + tx + a] |= BACKGROUND;
                                        }
                                    }
                                }
                            }
                            cardPos++;
                        }
                    }
                    // Advances once per card whatever its mode, so the table stays aligned with
                    // screen position.
                    back++;
                }
            }

            // paint sprites
            for (int l = 0; l < 8; l++)
            {
                // Clears the eight collision registers (words 24-31) so they hold only this
                // frame's results.
                device.memory.WriteWord((UInt32)((24 + l) * 2), 0);
            }

            // Order matters: because higher-numbered sprites are drawn first, a lower-numbered
            // sprite overwrites them and finds their bits already in collisionBuffer.
            for (int index = 7; index >= 0; index--)
            {
                // Each sprite has three words: X at its index, Y at index + 8 and attributes at
                // index + 16.
                UInt16 posX = device.memory.ReadWord(index * 2);
                UInt16 posY = device.memory.ReadWord((index + 8) * 2);
                UInt16 attr = device.memory.ReadWord((index + 16) * 2);
                // Bit 9 of X controls visibility only; a hidden sprite with bit 8 set still
                // records collisions.
                Boolean on = ((posX & 0x200) == 0x200);
                // An X of 0 or above 240 skips the sprite entirely, for both drawing and
                // collisions.
                if ((posX & 0xff) != 0 && (posX & 0xff) <= 240)
                {
                    Boolean collision = (posX & 0x100) == 0x100;
                    Int32 lx = (posX & 0xff) - 8 - (horizontalBorderExt ? 8 : 0) + horizontalDelay;
                    // Bit 10 of X doubles the width, so each source bit covers two columns.
                    Int32 step = (posX & 0x400) == 0x400 ? 2 : 1;
                    Boolean my = (posY & 0x400) == 0x400;
                    Int32 ly = (posY & 0x7f) - 8 - (verticalBorderExt ? 8 : 0) + verticalDelay;
                    Int32 h = ((posY & 0x80) == 0x80) ? 16 : 8;
                    Int32 scale = 1 << ((posY & 0x300) >> 8);
                    Boolean my2 = (posY & 0x800) == 0x800;
                    // Color takes attribute bit 12 as bit 3 plus bits 0-2. Bit 13 puts the sprite
                    // behind background dots.
                    Int32 color = ((attr & 0x1000) >> 9) | (attr & 0x07);
                    Boolean source = (attr & 0x0800) == 0x0800;
                    Int32 card = source ? ((attr >> 3) & 0x3f) : ((attr >> 3) & 0xff);
                    Boolean priority = (attr & 0x2000) == 0x2000;

                    // Card base and number width follow the same rule as background cards: 6 bits
                    // for graphicsRAM, 8 bits otherwise.
                    UInt32 spritePos = (UInt32)(((source == true) ? graphicsRAM : graphicsROM) + (card * 8));
                    for (int line = 0; line < h; line++)
                    {
                        byte ptr = (byte)device.memory.ReadWord(spritePos * 2);
                        for (int wide = 0; wide < scale; wide++)
                        {
                            for (int bit = 0; bit < 8; bit++)
                            {
                                if (((ptr >> (7 - bit)) & 0x01) == 0x01)
                                {
                                    int py = (ly * 2) + (my2 ? (h - 1 - line) : line) * scale + wide;
                                    // Mirroring reverses the bit order; with double width, the
                                    // first pixel of each pair is at lx + 2 * bit.
                                    int px = lx + ((my ? (7 - bit) : bit) * step);
                                    if (py >= 0 && py < display.height && px >= 0 && px < display.width)
                                    {
                                        if (on)
                                        {
                                            // A sprite placed behind the background is hidden only
                                            // where BACKGROUND is marked, not over pixels drawn in
                                            // a background color.
                                            if (!priority || (collisionBuffer[py * display.width + px] & BACKGROUND) == 0)
                                                display.activeSurface[py * display.width + px] = ntscPallete[color];
                                        }
                                        // Collision recording is independent of visibility and
                                        // priority; it needs only bit 8 of X.
                                        if (collision)
                                        {
                                            if ((collisionBuffer[py * display.width + px] & BACKGROUND) == BACKGROUND)
                                            {
                                                device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | BACKGROUND));
                                            }
                                            // Any higher-numbered interacting sprite already at
                                            // this pixel is recorded in both sprites' registers.
                                            for (int i = 7; i > index; i--)
                                            {
                                                if ((collisionBuffer[py * display.width + px] & (UInt16)(1 << i)) == (1 << i))
                                                {
                                                    device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | (1 << i)));
                                                    device.memory.WriteWord((UInt32)((24 + i) * 2), (UInt16)((device.memory.ReadWord((24 + i) * 2)) | (UInt16)(1 << index)));
                                                }
                                            }
                                            // Marks this sprite's bit so lower-numbered sprites
                                            // drawn later find it.
                                            collisionBuffer[py * display.width + px] |= (UInt16)(1 << index);
                                        }
                                    }
                                    else
                                    {
                                        // An interacting sprite pixel outside the display sets
                                        // BORDER in its register.
                                        if (collision)
                                        {
                                            device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | BORDER));
                                        }
                                    }
                                    // For double width, the same drawing and collision steps are
                                    // repeated for the right-hand column of the pair.
                                    if (step == 2)
                                    {
                                        px++;
                                        if (py >= 0 && py < display.height && px >= 0 && px < display.width)
                                        {
                                            if (on)
                                            {
                                                if (!priority || (collisionBuffer[py * display.width + px] & BACKGROUND) == 0)
                                                    display.activeSurface[py * display.width + px] = ntscPallete[color];
                                            }
                                            if (collision)
                                            {
                                                if ((collisionBuffer[py * display.width + px] & BACKGROUND) == BACKGROUND)
                                                {
                                                    device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | BACKGROUND));
                                                }
                                                for (int i = 7; i > index; i--)
                                                {
                                                    if ((collisionBuffer[py * display.width + px] & (UInt16)(1 << i)) == (1 << i))
                                                    {
                                                        device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | (1 << i)));
                                                        device.memory.WriteWord((UInt32)((24 + i) * 2), (UInt16)((device.memory.ReadWord((24 + i) * 2)) | (UInt16)(1 << index)));
                                                    }
                                                }
                                                collisionBuffer[py * display.width + px] |= (UInt16)(1 << index);
                                            }
                                        }
                                        else
                                        {
                                            if (collision)
                                            {
                                                device.memory.WriteWord((UInt32)((24 + index) * 2), (UInt16)((device.memory.ReadWord((24 + index) * 2)) | BORDER));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Moves to the next card line; with h 16 this runs on into the following
                        // card's 8 words.
                        spritePos++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the timing and register fields in a fixed order that SetSnapshot reads back. The
        /// collision buffer, palette and memory addresses are not included.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            snapshot.Write(pendInterrupt);
            snapshot.Write(selectedRegister);
            snapshot.Write(colorStackMode);
            snapshot.Write(borderColor);
            snapshot.Write(horizontalDelay);
            snapshot.Write(verticalDelay);
            snapshot.Write(horizontalBorderExt);
            snapshot.Write(verticalBorderExt);
            return true;
        }

        /// <summary>
        /// Reads the fields back in the same order GetSnapshot wrote them. It then rebuilds the
        /// Display if the restored border flags imply a different size, and the pixels appear at
        /// the next Draw_Frame.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            pendInterrupt = snapshot.ReadBoolean();
            selectedRegister = snapshot.ReadByte();
            colorStackMode = snapshot.ReadBoolean();
            borderColor = snapshot.ReadInt();
            horizontalDelay = snapshot.ReadInt();
            verticalDelay = snapshot.ReadInt();
            horizontalBorderExt = snapshot.ReadBoolean();
            verticalBorderExt = snapshot.ReadBoolean();

            int width = SCREEN_WIDTH - (horizontalBorderExt ? 8 : 0);
            int height = VERTICAL_BLANK - (verticalBorderExt ? 16 : 0);
            if (width != display.width || height != display.height)
            {
                display = new Display(width, height, ntscPallete, SCREEN_ASPECT_RATIO, false);
                device.display = display;
            }

            return true;
        }

        /// <summary>
        /// Overwrites entries 0-8 of dataBlock, so the list must already hold at least 9. Status
        /// marks values that differ from checkState and is false everywhere when checkState is
        /// null.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, AY_3_8900 checkState)
        {
            int index = 0;
            dataBlock[index].Data = "Frame";
            dataBlock[index].Value = display.counter.ToString();
            dataBlock[index].Status = checkState == null ? false : display.counter != checkState.display.counter;
            dataBlock[++index].Data = "Vertical";
            dataBlock[index].Value = verticalPos.ToString();
            dataBlock[index].Status = checkState == null ? false : verticalPos != checkState.verticalPos;
            dataBlock[++index].Data = "Horizontal";
            dataBlock[index].Value = horizontalPos.ToString();
            dataBlock[index].Status = checkState == null ? false : horizontalPos != checkState.horizontalPos;
            // Entries 3 and 5 get only a null Data; their Value and Status are left as they were.
            dataBlock[++index].Data = null;
            dataBlock[++index].Data = "Video mode";
            dataBlock[index].Value = colorStackMode == true ? "C-STACK" : "FG-BG";
            dataBlock[index].Status = checkState == null ? false : colorStackMode != checkState.colorStackMode;
            dataBlock[++index].Data = null;
            dataBlock[++index].Data = "Hor. delay";
            dataBlock[index].Value = horizontalDelay.ToString();
            dataBlock[index].Status = checkState == null ? false : horizontalDelay != checkState.horizontalDelay;
            dataBlock[++index].Data = "Ver. delay";
            dataBlock[index].Value = verticalDelay.ToString();
            dataBlock[index].Status = checkState == null ? false : verticalDelay != checkState.verticalDelay;
            dataBlock[++index].Data = "Border ext. H/V";
            dataBlock[index].Value = (horizontalBorderExt == true ? "On" : "Off") + "/" +  (verticalBorderExt == true ? "On" : "Off");
            dataBlock[index].Status = checkState == null ? false : ((horizontalBorderExt != checkState.horizontalBorderExt) || (verticalBorderExt != checkState.verticalBorderExt));
            return true;
        }

        /// <summary>
        /// Appends 24 fresh entries, then writes 7 rows per sprite with a null-Data row between
        /// sprites, indices 0-62. Writing starts at index 0, so the list must hold at least 39
        /// entries on entry, and earlier entries are overwritten. checkState is not read.
        /// </summary>
        public bool GetSpriteStatus(List<DataValue> dataBlock, AY_3_8900 checkState)
        {
            int index;

            for (int j = 0; j < 24; j++)
            {
                DataValue dv = new DataValue();
                dv.Status = false;
                dataBlock.Add(dv);
            }

            index = -1;
            for (int i = 0; i < 8; i++)
            {
                UInt16 posX = device.memory.ReadWord(i * 2);
                UInt16 posY = device.memory.ReadWord((i + 8) * 2);
                UInt16 attr = device.memory.ReadWord((i + 16) * 2);
                Boolean on = ((posX & 0x200) == 0x200);
                Boolean collision = ((posX & 0x100) == 0x100);
                // Positions are shown raw, without the offsets Draw_Frame applies, and the card
                // number uses bits 3-8 for either source.
                Int32 lx = (posX & 0xff);
                Int32 step = ((posX & 0x400) == 0x400 ? 2 : 1);
                Boolean my = ((posY & 0x400) == 0x400);
                Int32 ly = (posY & 0x7f);
                Int32 h = ((posY & 0x80) == 0x80) ? 16 : 8;
                Int32 scale = 1 << ((posY & 0x300) >> 8);
                Boolean my2 = (posY & 0x800) == 0x800;
                Int32 color = ((attr & 0x1000) >> 9) | (attr & 0x07);
                Boolean source = (attr & 0x0800) == 0x0800;
                Int32 card = (attr >> 3) & 0x3f;
                Boolean priority = (attr & 0x2000) == 0x2000;

                dataBlock[++index].Data = (i + 1).ToString() + ". Sprite";
                dataBlock[index].Value = on == true ? "On" : "Off";
                // Only the header row of each sprite is flagged with Status true.
                dataBlock[index].Status = true;
                dataBlock[++index].Data = "Position Y/X";
                dataBlock[index].Value = ly.ToString() + "," + lx.ToString();
                dataBlock[index].Status = false;
                dataBlock[++index].Data = "Size Y/X";
                dataBlock[index].Value = h.ToString() + "*" + scale.ToString() + "," + 8 + "*" + step.ToString();
                dataBlock[index].Status = false;
                dataBlock[++index].Data = "Flip Y/X";
                dataBlock[index].Value = (my2 == true ? "Y" : "N") + "," + (my == true ? "Y" : "N");
                dataBlock[index].Status = false;
                dataBlock[++index].Data = "Card/Source";
                dataBlock[index].Value = card.ToString() + "/" + (source == true ? "GRAM" : "GROM");
                dataBlock[index].Status = false;
                dataBlock[++index].Data = "Color/Prior";
                dataBlock[index].Value = color.ToString() + "/" + (priority == true ? "BACK" : "FRONT");
                dataBlock[index].Status = false;
                dataBlock[++index].Data = "Interacts";
                dataBlock[index].Value = (collision == true ? "YES" : "NO");
                dataBlock[index].Status = false;
                if (i < 7)
                    dataBlock[++index].Data = null;
            }
            // Trims everything after the last written row, leaving exactly 63 entries.
            while (dataBlock.Count > index + 1)
                dataBlock.RemoveAt(index + 1);

            return true;
        }

        /// <summary>
        /// For each program line whose ' $' hex operand, as found by FindHex, lies within 16
        /// addresses of memoryLocation, appends a register label for its offset. Offset 0xff stands
        /// for no match and falls to the default case, as does 0x0d, which has no label.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, UInt32 memoryLocation)
        {
            for (int index = 0; index < programCode.Count; index++)
            {
                ProgramLine pl = programCode[index];
                UInt32 offset = 0xff;
                UInt32 val = (UInt32)pl.Instruction.FindHex(" $");
                if (val >= memoryLocation && val < (memoryLocation + 0x10))
                {
                    // Example: with memoryLocation 0x01F0, operand 0x01F7 gives offset 7 and the
                    // mixer label.
                    offset = (val - memoryLocation) & 0x0f;
                }
                switch (offset)
                {
                    case 0x00: pl.Comment += "; AY_3_8900-CHN_A-FRQ-LO"; break;
                    case 0x01: pl.Comment += "; AY_3_8900-CHN_A-FRQ-HI"; break;
                    case 0x02: pl.Comment += "; AY_3_8900-CHN_B-FRQ-LO"; break;
                    case 0x03: pl.Comment += "; AY_3_8900-CHN_B-FRQ-HI"; break;
                    case 0x04: pl.Comment += "; AY_3_8900-CHN_C-FRQ-LO"; break;
                    case 0x05: pl.Comment += "; AY_3_8900-CHN_C-FRQ-HI"; break;
                    case 0x06: pl.Comment += "; AY_3_8900-NOISE_FRQ"; break;
                    case 0x07: pl.Comment += "; AY_3_8900-MIXER"; break;
                    case 0x08: pl.Comment += "; AY_3_8900-CHN_A-VOL"; break;
                    case 0x09: pl.Comment += "; AY_3_8900-CHN_B-VOL"; break;
                    case 0x0a: pl.Comment += "; AY_3_8900-CHN_C-VOL"; break;
                    case 0x0b: pl.Comment += "; AY_3_8900-ENVELOPE-FRQ-LO"; break;
                    case 0x0c: pl.Comment += "; AY_3_8900-ENVELOPE-FRQ-HI"; break;
                    case 0x0e: pl.Comment += "; AY_3_8900-IO_PORT_A"; break;
                    case 0x0f: pl.Comment += "; AY_3_8900-IO_PORT_B"; break;
                    default: break;
                }
            }
        }
    }
}
