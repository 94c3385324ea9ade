/*
 * Renders each V9938 display mode into display.activeSurface, reading tile, colour and bitmap data
 * from videoMemory. Most modes have two forms: a full-frame method that draws the whole picture
 * with a running offset, and a per-scanline method that draws one output line at scanLine *
 * display.width. Table locations come from the patternNameTable, patternGeneratorTable and
 * colourTable register values, which are shifted and masked into videoMemory base addresses.
 * Colours come from palette, ntscPalette, rgbPalette or yjkPalette depending on the mode, with
 * backgroundColor, textColor, displayStartLine and the scroll fields shared across all of them. In
 * the per-scanline bitmap modes the YJK variants take over when the V9958 register enables them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
  public partial class V9938
  {
    /// <summary>
    /// Draws the full 256x192 tile screen as 24 rows of 32 tiles, each tile eight lines of 8
    /// pixels, with every pixel written to two adjacent surface cells.
    /// </summary>
    private void Draw_Graphics2()
    {
      for (int row = 0; row < 24; row++)
      {
        for (int column = 0; column < 32; column++)
        {
          int y = row * 8;
          int x = column * 8;
          // The name table holds one pattern number per tile, and its base is the low 4 bits of
          // patternNameTable times 1024.
          int pattern = (int)videoMemory[((patternNameTable & 15) << 10) + row * 32 + column];
          // The shift pairs test bit 1 and bit 0 of patternGeneratorTable. Rows 8 to 15 use the
          // second 256 patterns when bit 0 is set, and rows 16 to 23 use the third bank (plus 512)
          // when bit 1 is set. For example, name byte 5 in row 10 with bit 0 set gives pattern
          // 261.
          if (row >= 16)
          {
            if (((patternGeneratorTable << 11 >> 12) & 1) == 1)
            {
              pattern += 512;
            }
          }
          else if (row >= 8 && ((patternGeneratorTable << 11 >> 11) & 1) == 1)
          {
            pattern += 256;
          }
          // Each pattern is 8 bytes, one per pixel line. Bit 2 of patternGeneratorTable (shifted
          // to 8192) picks the lower or upper 8 KiB half, and the ushort cast wraps the sum within
          // 64 KiB.
          ushort patternAddress = (ushort)((ushort)((patternGeneratorTable << 11) & 8192) + pattern * 8);
          // Bit 7 of colourTable, moved to 8192, picks the colour table half. The colour table
          // holds one byte per pattern line, parallel to the pattern bytes.
          ushort colourAddress = (ushort)((ushort)((colourTable & 255) << 6 & 8192) + pattern * 8);
          for (int line = 0; line < 8; line++)
          {
            byte patternByte = videoMemory[patternAddress];
            byte colourByte = videoMemory[colourAddress];
            // Output x is doubled because every source pixel fills two surface cells.
            int offset = (y + line) * display.width + x * 2;
            for (int bit = 0; bit < 8; bit++)
            {
              // Bit 7 of the pattern byte is the leftmost pixel. A set bit takes the high nibble
              // of the colour byte and a clear bit takes the low nibble.
              int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? (colourByte & 15) : (colourByte >> 4);
              // Colour 0 is shown as the backdrop colour unless transparentColorFix forces palette
              // entry 0 itself.
              if (colourIndex == 0)
              {
                colourIndex = (transparentColorFix ? 0 : backgroundColor);
              }
              Color color = palette[colourIndex];
              display.activeSurface[offset++] = color;
              display.activeSurface[offset++] = color;
            }
            patternAddress++;
            colourAddress++;
          }
        }
      }
    }

    /// <summary>
    /// Draws one output line of the tile mode with vertical scroll from displayStartLine and
    /// scrollY, and horizontal scroll from scrollX.
    /// </summary>
    private void Draw_Graphics2(int scanLine)
    {
      // The surface offset is taken from the physical line before scanLine is reused as the
      // scrolled source line.
      int offset = scanLine * display.width;
      scanLine += (int)displayStartLine - scrollY;
      scanLine &= 255;
      int nameAddress = (((int)patternNameTable & 127) << 10) + scanLine / 8 * 32;
      for (int column = 0; column < 32; column++)
      {
        int pattern = (int)videoMemory[nameAddress++];
        if (scanLine >= 192)
        {
          if (((patternGeneratorTable << 11 >> 12) & 1) == 1)
          {
            pattern += 768;
          }
        }
        else if (scanLine >= 128)
        {
          if (((patternGeneratorTable << 11 >> 12) & 1) == 1)
          {
            pattern += 512;
          }
        }
        else if (scanLine >= 64 && ((patternGeneratorTable << 11 >> 11) & 1) == 1)
        {
          pattern += 256;
        }
        // Here the bases use wider register fields. Bits 2 to 5 of patternGeneratorTable and bits
        // 7 to 10 of colourTable each select an 8 KiB block, and the result is not wrapped to 16
        // bits.
        uint patternAddress = (uint)(((patternGeneratorTable & 60) << 11) + pattern * 8);
        uint colourAddress = (uint)(((colourTable & 1920) << 6) + pattern * 8);
        byte patternByte = videoMemory[patternAddress + scanLine % 8];
        byte colourByte = videoMemory[colourAddress + scanLine % 8];
        for (int bit = 0; bit < 8; bit++)
        {
          int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? (colourByte & 15) : (colourByte >> 4);
          if (colourIndex == 0)
          {
            colourIndex = (transparentColorFix ? 0 : backgroundColor);
          }
          Color color = palette[colourIndex];
          // With no horizontal scroll, pixels go out in order and offset advances by two cells per
          // pixel.
          if (scrollX == 0)
          {
            display.activeSurface[offset++] = color;
            display.activeSurface[offset++] = color;
            continue;
          }
          // A scrolled pixel lands at its shifted position, and any pixel pushed outside 0 to 255
          // is dropped. For example, with scrollX 3, column 31 bit 6 gives x 257 and is not drawn.
          int x = column * 8 + bit + scrollX;
          if (x >= 0 && x < 256)
          {
            display.activeSurface[offset + x * 2] = color;
            display.activeSurface[offset + x * 2 + 1] = color;
          }
        }
      }
      // A zero scroll needs no fill. A positive scroll leaves the leftmost scrollX pixels
      // unwritten, and a negative scroll leaves the rightmost -scrollX pixels unwritten, so they
      // are painted with the background colour. For example, a scrollX of -3 fills pixels 253 to 255.
      if (scrollX == 0)
      {
        return;
      }
      for (int i = 0; i < scrollX; i++)
      {
        display.activeSurface[offset + i * 2] = palette[backgroundColor];
        display.activeSurface[offset + i * 2 + 1] = palette[backgroundColor];
      }
      for (int i = 0; i < -scrollX; i++)
      {
        display.activeSurface[offset + (255 - i) * 2] = palette[backgroundColor];
        display.activeSurface[offset + (255 - i) * 2 + 1] = palette[backgroundColor];
      }
    }

    /// <summary>
    /// Draws the full text screen as 24 rows of 40 characters, each 6 pixels wide and doubled. The
    /// left and right background borders are drawn first on every line of the row.
    /// </summary>
    private void Draw_Text()
    {
      for (int row = 0; row < 24; row++)
      {
        int y = row * 8;
        for (int line = 0; line < 8; line++)
        {
          for (int i = 0; i < 16; i++)
          {
            // The borders are written at the first and last 16 surface cells of each line.
            display.activeSurface[(y + line) * display.width + i] = ntscPalette[backgroundColor];
            display.activeSurface[(y + line) * display.width + (496 + i)] = ntscPalette[backgroundColor];
          }
        }
        for (int column = 0; column < 40; column++)
        {
          // Characters begin at logical pixel 8, so text covers surface cells 16 to 495, between
          // the two borders.
          int x = column * 6 + 8;
          int character = (int)videoMemory[((patternNameTable & 15) << 10) + row * 40 + column];
          // The pattern base is patternGeneratorTable times 2048, truncated to 16 bits by the
          // ushort casts, with 8 bytes per character.
          ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + character * 8);
          for (int line = 0; line < 8; line++)
          {
            byte patternByte = videoMemory[patternAddress];
            int offset = (y + line) * display.width + x * 2;
            for (int bit = 0; bit < 6; bit++)
            {
              // Only the top six bits of each pattern byte are shown. Colours come straight from
              // backgroundColor and textColor through ntscPalette, with no substitution for colour
              // 0.
              int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? backgroundColor : textColor;
              Color color = ntscPalette[colourIndex];
              display.activeSurface[offset++] = color;
              display.activeSurface[offset++] = color;
            }
            patternAddress++;
          }
        }
      }
    }

    /// <summary>
    /// Draws one text line as 8 background cells, 40 characters of 6 doubled pixels (480 cells),
    /// then 8 more background cells: 496 cells in total from the line start. It applies no
    /// scrolling.
    /// </summary>
    private void Draw_Text(int scanLine)
    {
      int offset = scanLine * display.width;
      int nameAddress = (((int)patternNameTable & 15) << 10) + scanLine / 8 * 40;
      for (int i = 0; i < 8; i++)
      {
        display.activeSurface[offset++] = ntscPalette[backgroundColor];
      }
      for (int column = 0; column < 40; column++)
      {
        int character = (int)videoMemory[nameAddress++];
        ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + character * 8);
        byte patternByte = videoMemory[patternAddress + scanLine % 8];
        for (int bit = 0; bit < 6; bit++)
        {
          int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? backgroundColor : textColor;
          Color color = ntscPalette[colourIndex];
          display.activeSurface[offset++] = color;
          display.activeSurface[offset++] = color;
        }
      }
      for (int i = 0; i < 8; i++)
      {
        display.activeSurface[offset++] = ntscPalette[backgroundColor];
      }
    }

    /// <summary>
    /// Draws the full 80-column text screen. Pixels are not doubled, so 80 characters of 6 cells
    /// fill cells 8 to 487, between 8-cell borders on each side.
    /// </summary>
    private void Draw_Text2()
    {
      for (int row = 0; row < 24; row++)
      {
        int y = row * 8;
        for (int line = 0; line < 8; line++)
        {
          for (int i = 0; i < 8; i++)
          {
            display.activeSurface[(y + line) * display.width + i] = ntscPalette[backgroundColor];
            display.activeSurface[(y + line) * display.width + (488 + i)] = ntscPalette[backgroundColor];
          }
        }
        for (int column = 0; column < 80; column++)
        {
          int x = column * 6 + 8;
          // Bits 2 to 5 of patternNameTable set the name table base, and each row takes 80 bytes.
          int character = (int)videoMemory[((patternNameTable & 60) << 10) + row * 80 + column];
          ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + character * 8);
          for (int line = 0; line < 8; line++)
          {
            byte patternByte = videoMemory[patternAddress];
            // The offset is not doubled here, unlike the 40-column mode, because each pixel is one
            // cell.
            int offset = (y + line) * display.width + x;
            for (int bit = 0; bit < 6; bit++)
            {
              int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? backgroundColor : textColor;
              display.activeSurface[offset++] = ntscPalette[colourIndex];
            }
            patternAddress++;
          }
        }
      }
    }

    /// <summary>
    /// Draws one 80-column text line as 8 border cells, 480 text cells and 8 border cells, with no
    /// scrolling.
    /// </summary>
    private void Draw_Text2(int scanLine)
    {
      int offset = scanLine * display.width;
      int nameAddress = (((int)patternNameTable & 60) << 10) + scanLine / 8 * 80;
      for (int i = 0; i < 8; i++)
      {
        display.activeSurface[offset++] = ntscPalette[backgroundColor];
      }
      for (int column = 0; column < 80; column++)
      {
        int character = (int)videoMemory[nameAddress++];
        ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + character * 8);
        byte patternByte = videoMemory[patternAddress + scanLine % 8];
        for (int bit = 0; bit < 6; bit++)
        {
          int colourIndex = (((patternByte >> 7 - bit) & 1) == 0) ? backgroundColor : textColor;
          display.activeSurface[offset++] = ntscPalette[colourIndex];
        }
      }
      for (int i = 0; i < 8; i++)
      {
        display.activeSurface[offset++] = ntscPalette[backgroundColor];
      }
    }

    /// <summary>
    /// Draws the full block mode. Each tile shows four 4x4 blocks of solid colour taken from two
    /// bytes of its pattern, and each block cell is written once, not doubled.
    /// </summary>
    private void Draw_MultiColor()
    {
      for (int row = 0; row < 24; row++)
      {
        for (int column = 0; column < 32; column++)
        {
          int y = row * 8;
          int x = column * 8;
          int pattern = (int)videoMemory[((patternNameTable & 15) << 10) + row * 32 + column];
          // The two bytes used depend on the tile row: row & 3 picks byte pair 0, 2, 4 or 6 of the
          // 8-byte pattern. For example, row 5 reads the bytes at pattern * 8 + 2 and + 3.
          ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + pattern * 8 + (row & 3) * 2);
          // The first byte's high and low nibbles colour the top-left and top-right blocks, and
          // the second byte's nibbles colour the bottom two. Colour 0 falls back to
          // backgroundColor.
          byte colour = (byte)(videoMemory[patternAddress] >> 4);
          if (colour == 0)
          {
            colour = backgroundColor;
          }
          for (int dy = 0; dy < 4; dy++)
          {
            for (int dx = 0; dx < 4; dx++)
            {
              display.activeSurface[(y + dy) * display.width + (x + dx)] = ntscPalette[colour];
            }
          }
          colour = (byte)(videoMemory[patternAddress] & 15);
          if (colour == 0)
          {
            colour = backgroundColor;
          }
          for (int dy = 0; dy < 4; dy++)
          {
            for (int dx = 4; dx < 8; dx++)
            {
              display.activeSurface[(y + dy) * display.width + (x + dx)] = ntscPalette[colour];
            }
          }
          colour = (byte)(videoMemory[patternAddress + 1] >> 4);
          if (colour == 0)
          {
            colour = backgroundColor;
          }
          for (int dy = 4; dy < 8; dy++)
          {
            for (int dx = 0; dx < 4; dx++)
            {
              display.activeSurface[(y + dy) * display.width + (x + dx)] = ntscPalette[colour];
            }
          }
          colour = (byte)(videoMemory[patternAddress + 1] & 15);
          if (colour == 0)
          {
            colour = backgroundColor;
          }
          for (int dy = 4; dy < 8; dy++)
          {
            for (int dx = 4; dx < 8; dx++)
            {
              display.activeSurface[(y + dy) * display.width + (x + dx)] = ntscPalette[colour];
            }
          }
        }
      }
    }

    /// <summary>
    /// Draws one line of the block mode, writing 8 cells per tile, or 256 cells per line.
    /// </summary>
    private void Draw_MultiColor(int scanLine)
    {
      int offset = scanLine * display.width;
      int nameAddress = (((int)patternNameTable & 15) << 10) + scanLine / 8 * 32;
      int row = scanLine / 8;
      for (int column = 0; column < 32; column++)
      {
        int pattern = videoMemory[nameAddress++];
        ushort patternAddress = (ushort)((ushort)(patternGeneratorTable << 11) + pattern * 8 + (row & 3) * 2);
        byte colourByte = videoMemory[patternAddress + ((scanLine % 8 < 4) ? 0 : 1)];
        int colourIndex = colourByte >> 4;
        if (colourIndex == 0)
        {
          colourIndex = backgroundColor;
        }
        for (int i = 0; i < 4; i++)
        {
          display.activeSurface[offset++] = ntscPalette[colourIndex];
        }
        colourIndex = (colourByte & 15);
        if (colourIndex == 0)
        {
          colourIndex = backgroundColor;
        }
        for (int i = 0; i < 4; i++)
        {
          display.activeSurface[offset++] = ntscPalette[colourIndex];
        }
      }
    }

    /// <summary>
    /// Draws the full 4-bit bitmap frame. Each line is 128 bytes of two pixels, each pixel doubled,
    /// so each row writes 512 consecutive cells. Offset is never reset between rows.
    /// </summary>
    private void Draw_Graphics4()
    {
      int offset = 0;
      // Reading starts at line displayStartLine, and the address wraps within a 32 KiB page (256
      // lines of 128 bytes).
      uint address = displayStartLine * 128 & 32767u;
      for (int row = 0; row < display.height; row++)
      {
        for (int column = 0; column < 128; column++)
        {
          // Bits 5 and 6 of patternNameTable choose one of four 32 KiB pages, at 0, 32768, 65536
          // or 98304.
          byte pixelPair = videoMemory[(((int)patternNameTable & 96) << 10) + (int)address];
          int left = pixelPair >> 4;
          int right = pixelPair & 15;
          if (transparencyEnabled && left == 0)
          {
            left = backgroundColor;
          }
          Color leftColor = palette[left];
          display.activeSurface[offset++] = leftColor;
          display.activeSurface[offset++] = leftColor;
          if (transparencyEnabled && right == 0)
          {
            right = backgroundColor;
          }
          Color rightColor = palette[right];
          display.activeSurface[offset++] = rightColor;
          display.activeSurface[offset++] = rightColor;
          address = (address + 1) & 32767u;
        }
      }
    }

    /// <summary>
    /// Draws one 4-bit bitmap line, with an optional horizontal shift from scrollX or a wrapping
    /// rotation from scrollXV9958.
    /// </summary>
    private void Draw_Graphics4(int scanLine)
    {
      int offset = scanLine * display.width;
      uint address = displayStartLine * 128 + (uint)(scanLine * 128) & 32767u;
      // With scrollFix set and the top page (98304) selected, the address wraps at 16 KiB instead,
      // which limits reading to the first 128 lines of that page.
      if (scrollFix && ((patternNameTable & 96) << 10) >= 65536 + 32768)
      {
        address = (displayStartLine * 128 + (uint)(scanLine * 128) & 16383u);
      }
      for (int column = 0; column < 128; column++)
      {
        byte pixelPair = videoMemory[(((int)patternNameTable & 96) << 10) + (int)address];
        int left = pixelPair >> 4;
        int right = pixelPair & 15;
        if (transparencyEnabled && left == 0)
        {
          left = backgroundColor;
        }
        Color leftColor = palette[left];
        // When scrollXV9958 is nonzero, it takes precedence over scrollX.
        if (scrollX == 0 && scrollXV9958 == 0)
        {
          display.activeSurface[offset++] = leftColor;
          display.activeSurface[offset++] = leftColor;
        }
        else if (scrollXV9958 != 0)
        {
          // The V9958 scroll rotates the line instead of dropping pixels: pixels moved below 0
          // reappear at the right. For example, with scrollXV9958 10, pixel 3 moves to -7 and then
          // to 249.
          int x = column * 2 - (scrollXV9958 & 255);
          if (x < 0)
          {
            x += 256;
          }
          display.activeSurface[offset + x * 2] = leftColor;
          display.activeSurface[offset + x * 2 + 1] = leftColor;
        }
        else
        {
          // The scrollX shift drops pixels that fall outside 0 to 255, and this method does not
          // repaint the cells they leave behind.
          int x = column * 2 + scrollX;
          if (x >= 0 && x < 256)
          {
            display.activeSurface[offset + x * 2] = leftColor;
            display.activeSurface[offset + x * 2 + 1] = leftColor;
          }
        }
        if (transparencyEnabled && right == 0)
        {
          right = backgroundColor;
        }
        Color rightColor = palette[right];
        if (scrollX == 0 && scrollXV9958 == 0)
        {
          display.activeSurface[offset++] = rightColor;
          display.activeSurface[offset++] = rightColor;
        }
        else if (scrollXV9958 != 0)
        {
          int x = column * 2 + 1 - (scrollXV9958 & 255);
          if (x < 0)
          {
            x += 256;
          }
          display.activeSurface[offset + x * 2] = rightColor;
          display.activeSurface[offset + x * 2 + 1] = rightColor;
        }
        else
        {
          int x = column * 2 + 1 + scrollX;
          if (x >= 0 && x < 256)
          {
            display.activeSurface[offset + x * 2] = rightColor;
            display.activeSurface[offset + x * 2 + 1] = rightColor;
          }
        }
        address = (address + 1) & 32767u;
      }
    }

    /// <summary>
    /// Draws the full 2-bit bitmap frame. Each byte holds four pixels, most significant pair first,
    /// written one cell each, giving 512 cells per row.
    /// </summary>
    private void Draw_Graphics5()
    {
      int offset = 0;
      uint address = displayStartLine * 128 & 32767u;
      for (int row = 0; row < display.height; row++)
      {
        for (int column = 0; column < 128; column++)
        {
          // Bit 5 of patternNameTable, shifted to 32768, picks the upper or lower 32 KiB page.
          byte pixels = videoMemory[(((int)patternNameTable << 10) & 32768) + (int)address];
          // Only palette entries 0 to 3 can be selected. Entry 0 becomes backgroundColor when
          // transparencyEnabled is set.
          for (int shift = 6; shift >= 0; shift -= 2)
          {
            int colourIndex = pixels >> shift & 3;
            if (transparencyEnabled && colourIndex == 0)
            {
              colourIndex = backgroundColor;
            }
            Color color = palette[colourIndex];
            display.activeSurface[offset++] = color;
          }
          address = (address + 1) & 32767u;
        }
      }
    }

    /// <summary>
    /// Draws one line of the 2-bit bitmap mode with vertical start from displayStartLine and no
    /// horizontal scroll.
    /// </summary>
    private void Draw_Graphics5(int scanLine)
    {
      int offset = scanLine * display.width;
      uint address = displayStartLine * 128 + (uint)(scanLine * 128) & 32767u;
      for (int column = 0; column < 128; column++)
      {
        byte pixels = videoMemory[(((int)patternNameTable << 10) & 32768) + (int)address];
        for (int shift = 6; shift >= 0; shift -= 2)
        {
          int colourIndex = pixels >> shift & 3;
          if (transparencyEnabled && colourIndex == 0)
          {
            colourIndex = backgroundColor;
          }
          Color color = palette[colourIndex];
          display.activeSurface[offset++] = color;
        }
        address = (address + 1) & 32767u;
      }
    }

    /// <summary>
    /// Draws the full 4-bit bitmap frame at 512 pixels per line: 256 bytes per line, two pixels per
    /// byte, one cell per pixel. The address wraps within 64 KiB.
    /// </summary>
    private void Draw_Graphics6()
    {
      int offset = 0;
      uint address = displayStartLine * 256 & 65535u;
      for (int row = 0; row < display.height; row++)
      {
        for (int column = 0; column < 256; column++)
        {
          // The page bit comes from patternNameTable bit 6 normally, or bit 5 when
          // patternAddressFix is set, placed at 65536.
          byte pixelPair = videoMemory[(((int)patternNameTable << ((!patternAddressFix) ? 10 : 11)) & 65536) + (int)address];
          int left = pixelPair >> 4;
          int right = pixelPair & 15;
          if (transparencyEnabled && left == 0)
          {
            left = backgroundColor;
          }
          Color leftColor = palette[left];
          display.activeSurface[offset++] = leftColor;
          if (transparencyEnabled && right == 0)
          {
            right = backgroundColor;
          }
          Color rightColor = palette[right];
          display.activeSurface[offset++] = rightColor;
          address = (address + 1) & 65535u;
        }
      }
    }

    /// <summary>
    /// Draws one line of the 512-pixel 4-bit mode, or hands the line to the YJK renderer when YJK
    /// is supported and enabled in registerV9958.
    /// </summary>
    private void Draw_Graphics6(int scanLine)
    {
      if (supportYJK && BitLogic.IsSet(8u, registerV9958))
      {
        Draw_Graphics6_YJK(scanLine);
        return;
      }
      int offset = scanLine * display.width;
      uint address = displayStartLine * 256 + (uint)(scanLine * 256) & 65535u;
      for (int column = 0; column < 256; column++)
      {
        byte pixelPair = videoMemory[(((int)patternNameTable << ((!patternAddressFix) ? 10 : 11)) & 65536) + (int)address];
        int left = pixelPair >> 4;
        int right = pixelPair & 15;
        if (transparencyEnabled && left == 0)
        {
          left = backgroundColor;
        }
        Color leftColor = palette[left];
        display.activeSurface[offset++] = leftColor;
        if (transparencyEnabled && right == 0)
        {
          right = backgroundColor;
        }
        Color rightColor = palette[right];
        display.activeSurface[offset++] = rightColor;
        address = (address + 1) & 65535u;
      }
    }

    /// <summary>
    /// Draws one YJK line. Each group of four bytes gives four pixels that share one pair of
    /// colour-difference values, and every pixel is doubled to 8 cells per group.
    /// </summary>
    private void Draw_Graphics6_YJK(int scanLine)
    {
      int offset = scanLine * display.width;
      uint address = displayStartLine * 256 + (uint)(scanLine * 256) & 65535u;
      // The address starts at a multiple of 256 and advances 4 per group, so wrapping it only
      // after each group still wraps exactly at 65536.
      for (int column = 0; column < 256; column += 4)
      {
        byte first = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte second = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte third = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte fourth = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        // The low 3 bits of the first two bytes form K (second byte high, first byte low), and the
        // low 3 bits of the last two bytes form J. For example, first 0x2B and second 0x11 give K
        // = 8 + 3 = 11.
        int kValue = ((second & 7) << 3) + (first & 7);
        int jValue = ((fourth & 7) << 3) + (third & 7);
        // Each byte's top 5 bits are that pixel's own Y. The palette index puts K in the low 6
        // bits, J in the next 6, and Y shifted by GRAPHICS_MODE_4. With the same bytes, the first
        // pixel's Y is 0x2B >> 3 = 5.
        Color firstColor = yjkPalette[(first >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color secondColor = yjkPalette[(second >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color thirdColor = yjkPalette[(third >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color fourthColor = yjkPalette[(fourth >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        display.activeSurface[offset++] = firstColor;
        display.activeSurface[offset++] = firstColor;
        display.activeSurface[offset++] = secondColor;
        display.activeSurface[offset++] = secondColor;
        display.activeSurface[offset++] = thirdColor;
        display.activeSurface[offset++] = thirdColor;
        display.activeSurface[offset++] = fourthColor;
        display.activeSurface[offset++] = fourthColor;
        // The page base here always uses patternNameTable shifted by 11, whatever
        // patternAddressFix says.
        address &= 65535;
      }
    }

    /// <summary>
    /// Draws the full 8-bit bitmap frame, one byte per pixel looked up in rgbPalette and doubled.
    /// When YJK is supported and enabled, it switches to the YJK full-frame renderer.
    /// </summary>
    private void Draw_Graphics7()
    {
      if (supportYJK && BitLogic.IsSet(8u, registerV9958))
      {
        Draw_Graphics7_YJK();
        return;
      }
      int offset = 0;
      uint address = displayStartLine * 256 & 65535u;
      for (int row = 0; row < display.height; row++)
      {
        for (int column = 0; column < 256; column++)
        {
          // The full byte value indexes rgbPalette directly, with no transparency handling.
          Color color = rgbPalette[videoMemory[(((int)patternNameTable << 11) & 65536) + (int)address]];
          display.activeSurface[offset++] = color;
          display.activeSurface[offset++] = color;
          address = (address + 1) & 65535u;
        }
      }
    }

    /// <summary>
    /// Draws one 8-bit bitmap line, with optional rotation by scrollXV9958. It does not use
    /// scrollX.
    /// </summary>
    private void Draw_Graphics7(int scanLine)
    {
      if (supportYJK && BitLogic.IsSet(8u, registerV9958))
      {
        Draw_Graphics7_YJK(scanLine);
        return;
      }
      int offset = scanLine * display.width;
      uint address = displayStartLine * 256 + (uint)(scanLine * 256) & 65535u;
      for (int column = 0; column < 256; column++)
      {
        Color color = rgbPalette[videoMemory[(((int)patternNameTable << 11) & 65536) + (int)address]];
        if (scrollXV9958 != 0)
        {
          // Pixels shifted below 0 wrap to the right end, as in the 4-bit mode. For example, with
          // scrollXV9958 8, column 3 goes to -5 and then to 251.
          int x = column - (scrollXV9958 & 255);
          if (x < 0)
          {
            x += 256;
          }
          // Only positions 1 to 248 show image data. Position 0 and positions 249 to 255 are
          // painted with the backdrop colour from palette instead.
          if (x >= 1 && x <= 248)
          {
            display.activeSurface[offset + x * 2] = color;
            display.activeSurface[offset + x * 2 + 1] = color;
          }
          else
          {
            display.activeSurface[offset + x * 2] = palette[backgroundColor];
            display.activeSurface[offset + x * 2 + 1] = palette[backgroundColor];
          }
        }
        else
        {
          display.activeSurface[offset++] = color;
          display.activeSurface[offset++] = color;
        }
        address = (address + 1) & 65535u;
      }
    }

    /// <summary>
    /// Draws a full YJK frame with the same four-byte grouping and palette indexing as the per-line
    /// version. The address carries on from row to row.
    /// </summary>
    private void Draw_Graphics7_YJK()
    {
      int offset = 0;
      uint address = displayStartLine * 256 & 65535u;
      for (int row = 0; row < display.height; row++)
      {
        for (int column = 0; column < 256; column += 4)
        {
          byte first = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
          byte second = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
          byte third = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
          byte fourth = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
          int kValue = ((second & 7) << 3) + (first & 7);
          int jValue = ((fourth & 7) << 3) + (third & 7);
          Color firstColor = yjkPalette[(first >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
          Color secondColor = yjkPalette[(second >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
          Color thirdColor = yjkPalette[(third >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
          Color fourthColor = yjkPalette[(fourth >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
          display.activeSurface[offset++] = firstColor;
          display.activeSurface[offset++] = firstColor;
          display.activeSurface[offset++] = secondColor;
          display.activeSurface[offset++] = secondColor;
          display.activeSurface[offset++] = thirdColor;
          display.activeSurface[offset++] = thirdColor;
          display.activeSurface[offset++] = fourthColor;
          display.activeSurface[offset++] = fourthColor;
          address &= 65535;
        }
      }
    }

    /// <summary>
    /// Draws one YJK line for the 8-bit mode. Its decoding matches the 4-bit mode's YJK renderer,
    /// with rows starting at displayStartLine plus scanLine and wrapping at 64 KiB.
    /// </summary>
    private void Draw_Graphics7_YJK(int scanLine)
    {
      int offset = scanLine * display.width;
      uint address = displayStartLine * 256 + (uint)(scanLine * 256) & 65535u;
      for (int column = 0; column < 256; column += 4)
      {
        byte first = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte second = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte third = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        byte fourth = videoMemory[(uint)(((patternNameTable << 11) & 65536) + (int)(address++))];
        int kValue = ((second & 7) << 3) + (first & 7);
        int jValue = ((fourth & 7) << 3) + (third & 7);
        Color firstColor = yjkPalette[(first >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color secondColor = yjkPalette[(second >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color thirdColor = yjkPalette[(third >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        Color fourthColor = yjkPalette[(fourth >> 3 << GRAPHICS_MODE_4) + (jValue << 6) + kValue];
        display.activeSurface[offset++] = firstColor;
        display.activeSurface[offset++] = firstColor;
        display.activeSurface[offset++] = secondColor;
        display.activeSurface[offset++] = secondColor;
        display.activeSurface[offset++] = thirdColor;
        display.activeSurface[offset++] = thirdColor;
        display.activeSurface[offset++] = fourthColor;
        display.activeSurface[offset++] = fourthColor;
        address &= 65535;
      }
    }
  }
}
