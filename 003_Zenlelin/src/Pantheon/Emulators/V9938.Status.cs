/*
 * Fills caller-supplied lists of label/value rows that describe the video chip's current state,
 * for display in a debugger-style view. Each row gets a label in Data and text in Value. Its
 * Status is true only when a comparison snapshot is passed and the matching field in it differs. A
 * row whose Data is null acts as a separator. GetStatus writes over existing entries by index, so
 * the list must already be long enough. GetSpriteStatus adds entries as it walks the sprite
 * attribute table in video memory, then removes any that were not written.
 */
using System;
using System.Collections.Generic;

using Pantheon.Utils;

namespace Pantheon.Emulators
{
	/// <summary>
	/// V9938/V9958 emulation routines.
	/// </summary>
	public partial class V9938
	{
		// Gets VDP state as a string.
		public Boolean GetStatus(List<DataValue> dataBlock, V9938 checkState)
		{
			// Starting at -1 lets each ++i select the next row, beginning at index 0. The number
			// of rows written depends on the video mode, because the table rows further down are
			// conditional.
			Int32 i = -1;

			dataBlock[++i].Data = "VSync IRQ";
			dataBlock[i].Value = (generateIRQ ? "Yes" : "No");
			// Passing null for checkState turns off change marking for every row.
			dataBlock[i].Status = (checkState != null && generateIRQ != checkState.generateIRQ);

			dataBlock[++i].Data = "Line IRQ";
			// When the line interrupt is enabled the position is appended, so position 100 gives
			// "Yes-100".
			dataBlock[i].Value = (generateLineIRQ ? "Yes-" + lineIRQPosition.ToString() : "No");
			dataBlock[i].Status = (checkState != null && generateLineIRQ != checkState.generateLineIRQ);

			// Only Data is set here, so Value and Status keep whatever the entry held before.
			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "Video mode";
			// While the display is off this shows "Off", but Status still compares videoMode only.
			dataBlock[i].Value = (displayActive ? videoMode.ToString() : "Off");
			dataBlock[i].Status = (checkState != null && videoMode != checkState.videoMode);

			dataBlock[++i].Data = "Memory mode";
			dataBlock[i].Value = (videoMemoryMode == VIDEO_MEM_128K ? "128KB" : "32KB");
			dataBlock[i].Status = (checkState != null && videoMemoryMode != checkState.videoMemoryMode);

			dataBlock[++i].Data = "Memory address";
			// Five hex digits reach 1FFFF, which covers the 128KB address range.
			dataBlock[i].Value = videoMemoryAddress.ToString("X5");
			dataBlock[i].Status = (checkState != null && videoMemoryAddress != checkState.videoMemoryAddress);

			dataBlock[++i].Data = "Start line";
			dataBlock[i].Value = (displayStartLine.ToString());
			dataBlock[i].Status = (checkState != null && displayStartLine != checkState.displayStartLine);

			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "Status register";
			dataBlock[i].Value = (activeStatusRegister.ToString());
			dataBlock[i].Status = (checkState != null && activeStatusRegister != checkState.activeStatusRegister);

			dataBlock[++i].Data = "Control register";
			// The low six bits give the register number, and bit 7 chooses the NICR or INCR
			// suffix. For example, 0x85 gives "5-NICR".
			dataBlock[i].Value = ((activeControlRegister & 63) + "-" + (BitLogic.IsSet((UInt32)128, (UInt32)activeControlRegister) ? "NICR" : "INCR"));
			dataBlock[i].Status = (checkState != null && activeControlRegister != checkState.activeControlRegister);

			dataBlock[++i].Data = "Palette register";
			dataBlock[i].Value = (activePaletteRegister.ToString());
			dataBlock[i].Status = (checkState != null && activePaletteRegister != checkState.activePaletteRegister);

			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "Frame";
			dataBlock[i].Value = (display.counter.ToString());
			dataBlock[i].Status = (checkState != null && display.counter != checkState.display.counter);

			dataBlock[++i].Data = "Scan Y";
			dataBlock[i].Value = (verticalPos.ToString());
			dataBlock[i].Status = (checkState != null && verticalPos != checkState.verticalPos);

			dataBlock[++i].Data = "Scan X";
			dataBlock[i].Value = (horizontalPos.ToString());
			dataBlock[i].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

			dataBlock[++i].Data = "Screen Y";
			// This is measured from the visible area, so it goes negative in the top border.
			// Status repeats the Scan Y comparison.
			dataBlock[i].Value = ((verticalPos - VERTICAL_VISIBLE_START).ToString());
			dataBlock[i].Status = (checkState != null && verticalPos != checkState.verticalPos);

			dataBlock[++i].Data = "Screen X";
			dataBlock[i].Value = ((horizontalPos - HORIZONTAL_VISIBLE_START).ToString());
			dataBlock[i].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "Backgrnd color";
			dataBlock[i].Value = (backgroundColor.ToString() + "/" + inverseBackgroundColor.ToString());
			// The row is marked as changed if either the normal or the inverse colour differs.
			dataBlock[i].Status = (checkState != null && (backgroundColor != checkState.backgroundColor || inverseBackgroundColor != checkState.inverseBackgroundColor));

			dataBlock[++i].Data = "Text color";
			dataBlock[i].Value = (textColor.ToString() + "/" + inverseTextColor.ToString());
			dataBlock[i].Status = (checkState != null && (textColor != checkState.textColor || inverseTextColor != checkState.inverseTextColor));

			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "PatNam Table";
			// In modes below graphics 4 the register is shifted by 10 and kept within the 32KB
			// address range. From graphics 4 up, the low four bits give 1KB steps, so 0x0F gives
			// $03C00.
			dataBlock[i].Value = ("$" + (videoMode < GRAPHICS_MODE_4 ? (((patternNameTable << 10) & (VIDEO_MEM_32K - 1))).ToString("X5") : (((patternNameTable & 0xF) << 10)).ToString("X5")));
			// The raw register values are compared, not the computed addresses. A change in bits
			// that the mask drops still marks the row.
			dataBlock[i].Status = (checkState != null && patternNameTable != checkState.patternNameTable);

			// The generator and colour table rows appear only below graphics 4. In higher modes
			// every later row moves up two places.
			if (videoMode < GRAPHICS_MODE_4)
			{
				dataBlock[++i].Data = "PatGen Table";
				// In mode 2 only bit 13 survives, so a register value of 7 gives 0x3800 & 0x2000 =
				// $02000. In other modes it gives $03800.
				dataBlock[i].Value = ("$" + (videoMode == 2 ? ((((patternGeneratorTable & 7) << 11) & 8192)).ToString("X5") : (((patternGeneratorTable & 7) << 11)).ToString("X5")));
				dataBlock[i].Status = (checkState != null && patternGeneratorTable != checkState.patternGeneratorTable);

				dataBlock[++i].Data = "Colour Table";
				// In mode 2 the shifted value keeps only bit 13, so 0xFF gives 0x3FC0 and then
				// $02000.
				dataBlock[i].Value = ("$" + (videoMode == 2 ? (((colourTable << 6) & 8192)).ToString("X5") : ((colourTable << 6)).ToString("X5")));
				dataBlock[i].Status = (checkState != null && colourTable != checkState.colourTable);
			}

			// The sprite table rows are left out in modes 1 and 9.
			if (videoMode != 1 && videoMode != 9)
			{
				dataBlock[++i].Data = "SprAtr Table";
				// Below mode 8, 127 gives $03F80. From mode 8 the mask 1020 clears the low two
				// bits, so 0x3FF becomes 0x3FC and gives $1FE00.
				dataBlock[i].Value = ("$" + (videoMode < 8 ? (((spriteAttributeTable & 127) << 7)).ToString("X5") : (((spriteAttributeTable & 1020) << 7)).ToString("X5")));
				dataBlock[i].Status = (checkState != null && spriteAttributeTable != checkState.spriteAttributeTable);

				dataBlock[++i].Data = "SprGen Table";
				// Below mode 8 the low three bits are used, so 7 gives $03800. From mode 8 six
				// bits are used, so 63 gives $1F800.
				dataBlock[i].Value = ("$" + (videoMode < 8 ? (((spriteGeneratorTable & 7) << 11)).ToString("X5") : (((spriteGeneratorTable & 63) << 11)).ToString("X5")));
				dataBlock[i].Status = (checkState != null && spriteGeneratorTable != checkState.spriteGeneratorTable);
			}

			dataBlock[++i].Data = null;

			dataBlock[++i].Data = "Command register";
			dataBlock[i].Value = ("$" + commandRegister.ToString("X2"));
			dataBlock[i].Status = (checkState != null && commandRegister != checkState.commandRegister);

			dataBlock[++i].Data = "In progress";
			dataBlock[i].Value = (commandExecution ? "Yes" : "No");
			dataBlock[i].Status = (checkState != null && commandExecution != checkState.commandExecution);

			dataBlock[++i].Data = "Argument register";
			dataBlock[i].Value = ("$" + argumentRegister.ToString("X2"));
			dataBlock[i].Status = (checkState != null && argumentRegister != checkState.argumentRegister);

			dataBlock[++i].Data = "Color register";
			dataBlock[i].Value = ("$" + colorRegister.ToString("X2"));
			dataBlock[i].Status = (checkState != null && colorRegister != checkState.colorRegister);

			dataBlock[++i].Data = "Source      YX";
			// Y is printed before X, matching the "YX" labels.
			dataBlock[i].Value = (sourceY.ToString() + "," + sourceX.ToString());
			dataBlock[i].Status = (checkState != null && (sourceY != checkState.sourceY || sourceX != checkState.sourceX));

			dataBlock[++i].Data = "Destination YX";
			dataBlock[i].Value = (destinationY.ToString() + "," + destinationX.ToString());
			dataBlock[i].Status = (checkState != null && (destinationY != checkState.destinationY || destinationX != checkState.destinationX));

			dataBlock[++i].Data = "Size        YX";
			dataBlock[i].Value = (sizeY.ToString() + "," + sizeX.ToString());
			dataBlock[i].Status = (checkState != null && (sizeY != checkState.sizeY || sizeX != checkState.sizeX));

			dataBlock[++i].Data = "Current     YX";
			dataBlock[i].Value = (currentY.ToString() + "," + currentX.ToString());
			dataBlock[i].Status = (checkState != null && (currentY != checkState.currentY || currentX != checkState.currentX));

			return true;
		}

		// Gets VDP sprite state.
		public Boolean GetSpriteStatus(List<DataValue> dataBlock, V9938 checkState)
		{
			Int32 i = -1, j, spriteX, spriteY, spritePattern, spriteData;
			UInt32 spriteAttributeAddress;

			dataBlock[++i].Data = "Support";
			// This shows "Off" only in mode 1.
			dataBlock[i].Value = (videoMode != 1 ? "On" : "Off");
			dataBlock[i].Status = (checkState != null && videoMode != checkState.videoMode);

			dataBlock[++i].Data = "Status";
			dataBlock[i].Value = (spritesActive ? "On" : "Off");
			dataBlock[i].Status = (checkState != null && spritesActive != checkState.spritesActive);

			dataBlock[++i].Data = "Size";
			dataBlock[i].Value = (bigSprites ? "16x16" : "8x8");
			dataBlock[i].Status = (checkState != null && bigSprites != checkState.bigSprites);

			dataBlock[++i].Data = "Scaling";
			dataBlock[i].Value = (scaleSprites ? "On" : "Off");
			dataBlock[i].Status = (checkState != null && scaleSprites != checkState.scaleSprites);

			dataBlock[++i].Data = "Collision";
			dataBlock[i].Value = (collisionDetected ? "Yes" : "No");
			dataBlock[i].Status = (checkState != null && collisionDetected != checkState.collisionDetected);

			// Sprite entries are read only when sprites are enabled and the mode supports them.
			// Otherwise only the five header rows are kept.
			if (spritesActive && videoMode != 1)
			{
				// This computes the same attribute table base as the "SprAtr Table" row in
				// GetStatus.
				spriteAttributeAddress = (videoMode < 8 ? ((spriteAttributeTable & 127) << 7) : ((spriteAttributeTable & 1020) << 7));

				// At most 32 sprites are listed, with each one taking four bytes of the attribute
				// table.
				for (j = 0; j < 32; j++)
				{
					// Before every ++i the list is grown if needed so the index stays in range.
					// New entries start with Status false.
					if (i >= dataBlock.Count - 1)
					{
						DataValue temp = new DataValue();
						temp.Status = false;
						dataBlock.Add(temp);
					}
					// A separator row is written before the end marker is checked, so the list can
					// end with a separator.
					dataBlock[++i].Data = null;

					// The bytes are read in the order Y, X, pattern and attribute, and the address
					// moves forward four bytes per sprite.
					spriteY = (Int32)videoMemory[(Int32)spriteAttributeAddress++];
					spriteX = (Int32)videoMemory[(Int32)spriteAttributeAddress++];
					spritePattern = (Int32)videoMemory[(Int32)spriteAttributeAddress++];
					spriteData = (Int32)videoMemory[(Int32)spriteAttributeAddress++];

					// A Y value of 208 below mode 8, or 216 from mode 8, ends the listing. Sprites
					// stored after it are not shown.
					if ((spriteY == 208 && videoMode < 8) || (spriteY == 216 && videoMode >= 8))
						break;

					// When bit 7 of the attribute byte is set, X moves 32 pixels left, so an X of
					// 10 is shown as -22.
					if ((spriteData & 128) == 128)
						spriteX -= 32;

					// Only the low four bits are kept, as the colour shown below mode 8.
					spriteData &= 15;

					if (i >= dataBlock.Count - 1)
					{
						DataValue temp = new DataValue();
						temp.Status = false;
						dataBlock.Add(temp);
					}
					dataBlock[++i].Data = "Position";
					dataBlock[i].Value = (spriteY.ToString() + "," + spriteX.ToString());
					// Per-sprite rows are never compared with checkState.
					dataBlock[i].Status = false;

					if (i >= dataBlock.Count - 1)
					{
						DataValue temp = new DataValue();
						temp.Status = false;
						dataBlock.Add(temp);
					}
					dataBlock[++i].Data = "Pat/Color";
					// From mode 8 the colour is given as "N/A" instead of the attribute value.
					dataBlock[i].Value = (spritePattern.ToString() + "/" + (videoMode < 8 ? spriteData.ToString() : "N/A"));
					dataBlock[i].Status = false;
				}
			}

			// ensure there are no unused entries
			while (dataBlock.Count > i + 1)
				dataBlock.RemoveAt(i + 1);

			// After trimming, Count equals the number of rows written, so callers can size their
			// display from the list.
			return true;
		}
	}
}
