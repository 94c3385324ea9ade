/*
 * Emulates the display and frame timing. Run turns CPU cycles into scanline positions, draws each
 * visible line from screen memory as the beam reaches it, and raises interrupt 8 once per frame.
 * Control sets the blanking and the 256 or 512 pixel mode that the drawing code reads. Draw_Frame
 * and Draw_ScanLine decode the same 128-byte rows at 128K into palette colours on the shared
 * display surface; Draw_Frame is used when the program's Graphics settings ask for whole-frame
 * updates. The constructor builds the sound and display objects and hands them to the device, and
 * SetSound writes the beeper level as volume events.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class SinclairQL_ULA
    {
		/// <summary>
		/// CPU cycles per scanline; VERTICAL_LINES full lines plus a half line make one frame.
		/// </summary>
		const int HORIZONTAL_LINE = 480;
		const int VERTICAL_LINES = 312;
		const int VERTICAL_TOP_BLANK = 0;
		const int VERTICAL_DRAW_START = 16;
		const int VERTICAL_DRAW_END = 272;
		/// <summary>
		/// Sample rate passed to the Sound object.
		/// </summary>
		const int SAMPLE_RATE = 37500;

		/// <summary>
		/// Current scanline, and the cycles into it, kept across Run calls and in snapshots.
		/// </summary>
		int verticalPos;
		int horizontalPos;

		bool blankDisplay;
		bool lowResMode;

		/// <summary>
		/// When set, low-res flash bits are ignored.
		/// </summary>
		public bool noFlashing;
		/// <summary>
		/// True draws each line as it is reached; false draws the whole frame at the frame
		/// interrupt.
		/// </summary>
		bool perScanlineUpdate = true;

		public Device device;
		public Memory memory;
		public Display display;
		public Sound sound;

		public int SCREEN_WIDTH = 512;
		public int SCREEN_HEIGHT = 256;
		public float SCREEN_ASPECT_RATIO = 1.5f;

		/// <summary>
		/// Palette index is a 3-bit value: bit 2 green, bit 1 red, bit 0 blue.
		/// </summary>
		Color[] palette = new Color[] //Made from testing, actual palette doesn't match the theoretical one
		{
			new Color(0, 0, 0),         //000
            new Color(0, 0, 255),       //001
            new Color(215, 0, 0),       //010
            new Color(215, 0, 215),     //011
            new Color(0, 215, 0),       //100
            new Color(0, 215, 215),     //101
            new Color(215, 215, 0),     //110
            new Color(215, 215, 215)    //111
        };

		public SinclairQL_ULA(Device device)
		{
			this.device = device;
			memory = device.memory;

			// A Graphics element with a fullScreenUpdate attribute switches to whole-frame
			// drawing; otherwise drawing stays per line.
			System.Xml.XmlElement gfx = DOM.GetChild(device.programElem, "Graphics");

			if (DOM.HasChild(device.programElem, "Graphics"))
				perScanlineUpdate = !DOM.HasAttribute(gfx, "fullScreenUpdate");

			float volume = 1;
			// An optional Sound volume attribute scales the 0.35 base gain; for example, volume 2
			// gives a gain of 0.7.
			if ((DOM.HasChild(device.programElem, "Sound")) && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
				volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");

			sound = new Sound(1, SAMPLE_RATE, 0.35f * volume);
			device.sound = sound;

			display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);
			device.display = display;
		}

		public void Control(byte val)
		{
			// The bit worth 2 blanks the screen and the bit worth 8 selects low-res mode; both
			// take effect at the next line drawn.
			blankDisplay = BitLogic.IsSet(2, val);
			lowResMode = BitLogic.IsSet(8, val);
		}

		public void SetSound(bool val)
		{
			sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, val ? 1.0f : 0.0f);
		}

		/// <summary>
		/// Adds cycles, then consumes whole lines and the closing half line, so one call may cross
		/// several lines or a frame boundary; any remainder stays in horizontalPos.
		/// </summary>
		public void Run(int cycles)
		{
			horizontalPos += cycles;

			while (true)
			{
				// After the 312 full lines a half line of 240 cycles runs before the frame interrupt
				// and wrap. That gives 312 x 480 + 240 = 150000 cycles per frame.
				if (horizontalPos >= 240 && verticalPos == VERTICAL_LINES)
				{
					horizontalPos -= 240;
					verticalPos = 0;

					((Sinclair_QL)device).Interrupt(8);

					display.Reset();

					if (!perScanlineUpdate) //Old style, update once
						Draw_Frame();
				}
				else if (horizontalPos >= HORIZONTAL_LINE)
				{
					horizontalPos -= HORIZONTAL_LINE;
					verticalPos++;
					
					if (verticalPos >= VERTICAL_DRAW_START && verticalPos < VERTICAL_DRAW_END)
					{
						if(perScanlineUpdate) //Update next scanline
							Draw_ScanLine(verticalPos - VERTICAL_DRAW_START);
					}
				}
				else
					break;

			}
		}

		void Draw_EmptyFrame()
		{
			for (int i = 0; i < display.activeSurface.Length; i++)
            {
				display.activeSurface[i] = palette[0] /*black*/;
            }	
		}

		/// <summary>
		/// Redraws all 256 rows from screen memory with the current mode and blanking.
		/// </summary>
		public void Draw_Frame()
		{
			if (blankDisplay)
			{
				Draw_EmptyFrame();
				return;
			}

			for (int y = 0; y < SCREEN_HEIGHT; y++)
			{
				// Screen memory starts at 128K, with 128 bytes per row as 64 pairs: the first byte
				// of a pair holds the green (and flash) bits, the second the red (and blue) bits,
				// though the names r and g below are the other way round.
				int memIndex = 128 * 1024 + y * (128);
				int sIndex = y * display.width;

				// Flash state restarts at the beginning of each row.
				bool flashPixel = false;
				int flashVal = -1;
				
				for (int i = 0; i < 64; i++)
				{
					byte byte0 = memory.cell[memIndex++];
					byte byte1 = memory.cell[memIndex++];
					
					// Low-res mode makes four pixels per pair, each two screen pixels wide. The
					// second byte's pair of bits gives red and blue and the first byte's gives
					// green and flash. For example, g0=1, r0=1, g1=0 gives index 6.
					if (lowResMode) //256 mode
					{
						// Each bit pair makes one pixel drawn twice, so 64 byte pairs fill 512
						// screen pixels in both modes.
						for (int bit2 = 6; bit2 >= 0; bit2 -= 2)
						{
							bool g0 = ((byte1 >> (bit2 + 1)) & 0x1) == 1;
							bool r0 = ((byte0 >> (bit2 + 1)) & 0x1) == 1;
							
							bool g1 = ((byte1 >> (bit2 + 0)) & 0x1) == 1;
							bool r1 = ((byte0 >> (bit2 + 0)) & 0x1) == 1;

							byte val = 0;

							if (g0) val += 2;
							if (r0) val += 4;

							if (g1) val++;
							
							// Each set flash bit toggles flashing. From the pixel that turns
							// flashing on through the one that turns it off, pixels show the
							// colour captured at turn-on while display.counter % 64 is below 32,
							// and their own colour otherwise.
							if (r1 && !noFlashing)
							{
								flashPixel = !flashPixel;
									
								if (flashPixel)
									flashVal = val;
							}
							
							Color pixel = ((flashVal != -1) && (display.counter % 64 < 32)) ? palette[flashVal] : palette[val];

							if (!flashPixel)
								flashVal = -1;

							display.activeSurface[sIndex++] = pixel;
							display.activeSurface[sIndex++] = pixel;
						}
					}
					else //512 mode
					{
						for (int bit = 7; bit >= 0; bit--)
						{
							bool g = ((byte1 >> bit) & 0x1) == 1;
							bool r = ((byte0 >> bit) & 0x1) == 1;

							byte val = 0;

							// High-res mode has only black, red, green and white. A pair maps to
							// index 0, 2, 4 or 7.
							if(g && r)
								val = 7;
							else if(g)
								val = 2;
							else if (r)
								val = 4;

							display.activeSurface[sIndex++] = palette[val];
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws screen row i, from 0 to 255, using its 128 bytes at 128K + i * 128, or fills it
		/// with black when blanked; decoding matches Draw_Frame, and flash state resets on each
		/// call.
		/// </summary>
		public void Draw_ScanLine(int i)
		{
			if (blankDisplay)
			{
				int sIndex = i * display.width;

				for (int x = 0; x < display.width; x++)
				{
					display.activeSurface[sIndex++] = palette[0] /*black*/;
				}

				return;
			}

			int memIndex = 128 * 1024 + i * (128);
			int su = i * display.width;

			bool flashPixel = false;
			int flashVal = -1;

			for (int j = 0; j < 64; j++)
			{
				byte byte0 = memory.cell[memIndex++];
				byte byte1 = memory.cell[memIndex++];

				if (lowResMode) //256 mode
				{
					for (int bit2 = 6; bit2 >= 0; bit2 -= 2)
					{
						bool g0 = ((byte1 >> (bit2 + 1)) & 0x1) == 1;
						bool r0 = ((byte0 >> (bit2 + 1)) & 0x1) == 1;

						bool g1 = ((byte1 >> (bit2 + 0)) & 0x1) == 1;
						bool r1 = ((byte0 >> (bit2 + 0)) & 0x1) == 1;

						byte val = 0;

						if (g0) val += 2;
						if (r0) val += 4;

						if (g1) val++;

						if (r1 && !noFlashing)
						{
							flashPixel = !flashPixel;

							if (flashPixel)
								flashVal = val;
						}

						Color pixel = ((flashVal != -1) && (display.counter % 64 < 32)) ? palette[flashVal] : palette[val];
						if (!flashPixel)
							flashVal = -1;

						display.activeSurface[su++] = pixel;
						display.activeSurface[su++] = pixel;
					}
				}
				else //512 mode
				{
					for (int b = 7; b >= 0; b--)
					{
						bool g = ((byte1 >> b) & 0x1) == 1;
						bool r = ((byte0 >> b) & 0x1) == 1;

						byte val = 0;

						if (g && r)
							val = 7;
						else if (g)
							val = 2;
						else if (r)
							val = 4;

						display.activeSurface[su++] = palette[val];
					}
				}
			}
		}

		/// <summary>
		/// Saves beam position and control bits in the order SetSnapshot reads them; noFlashing and
		/// the surface are not saved.
		/// </summary>
		public bool GetSnapshot(Snapshot snapshot)
		{
			snapshot.Write(verticalPos);
			snapshot.Write(horizontalPos);

			snapshot.Write(blankDisplay);
			snapshot.Write(lowResMode);

			return true;
		}

		public bool SetSnapshot(Snapshot snapshot)
		{
			verticalPos = snapshot.ReadInt();
			horizontalPos = snapshot.ReadInt();

			blankDisplay = snapshot.ReadBoolean();
			lowResMode = snapshot.ReadBoolean();

			return true;
		}

		public bool GetStatus(List<DataValue> dataBlock, SinclairQL_ULA checkState)
		{
			// Fills six dataBlock entries, where the fourth is a separator with null Data; Status
			// marks a difference from checkState when one is given.
			int index = -1;
			dataBlock[++index].Data = "Frame";
			dataBlock[index].Value = display.counter.ToString();

			dataBlock[index].Status = (checkState != null) && (display.counter != checkState.display.counter);

			dataBlock[++index].Data = "Scan Y";
			dataBlock[index].Value = verticalPos.ToString();

			dataBlock[index].Status = (checkState != null) && (verticalPos != checkState.verticalPos);

			dataBlock[++index].Data = "Scan X";
			dataBlock[index].Value = horizontalPos.ToString();

			dataBlock[index].Status = (checkState != null) && (horizontalPos != checkState.horizontalPos);

			dataBlock[++index].Data = null;

			dataBlock[++index].Data = "Mode";
			dataBlock[index].Value = lowResMode ? "256x256" : "512x256";

			dataBlock[index].Status = (checkState != null) && (lowResMode != checkState.lowResMode);
			
			dataBlock[++index].Data = "Blank";
			dataBlock[index].Value = blankDisplay ? "On" : "Off";
			
			dataBlock[index].Status = (checkState != null) && (blankDisplay != checkState.blankDisplay);

			return true;
		}
    }
}
