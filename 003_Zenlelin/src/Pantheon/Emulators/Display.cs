/*
 * Keeps two equally sized frame buffers of Color pixels: an active one that receives the current
 * frame and an inactive one holding the previous frame, plus an optional offscreen pair that swaps
 * in step with them. Pixels are written either at explicit coordinates through SetPixel or one
 * after another through AddPixel, which advances surfacePos; both map a byte index through the
 * palette. Reset flips active and inactive at the start of a frame, clears the new active
 * offscreen buffer and rewinds surfacePos, while Skip only counts the frame. Only counter and
 * surfacePos go into a Snapshot, so SetSnapshot restores no pixel contents.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Emulators
{
    public class Display
    {
        /// <summary>
        /// Values for the rotation field, which starts at ROTATION_NONE.
        /// </summary>
        public const int ROTATION_NONE = 0;
        public const int ROTATION_LEFT = 1;
        public const int ROTATION_RIGHT = 2;
        /// <summary>
        /// Incremented by both Reset and Skip, so it counts frames whether or not they were drawn;
        /// saved and restored through snapshots.
        /// </summary>
        public int counter = 0;
        public int width;
        public int height;
        public int colors;
        public int rotation = 0;
        public Color borderColor = Color.Black;
        /// <summary>
        /// Maps a byte colour index to a Color; SetPixel and AddPixel index it directly, so an
        /// index at or beyond its length throws.
        /// </summary>
        public Color[] palette;
        /// <summary>
        /// The two backing buffers of width*height pixels; activeSurface and inactiveSurface always
        /// refer to one of these two arrays, and Reset swaps which is which.
        /// </summary>
        public Color[] primarySurface;
        public Color[] secondarySurface;
        public Color[] activeSurface;
        public Color[] inactiveSurface;
        /// <summary>
        /// Stay null unless a constructor or Change is called with offscreen set to true.
        /// </summary>
        public Color[] primaryOffscreen;
        public Color[] secondaryOffscreen;
        public Color[] activeOffscreen;
        public Color[] inactiveOffscreen;
        /// <summary>
        /// Next write index for AddPixel, counting pixels row by row from the top-left; Reset sets
        /// it back to 0.
        /// </summary>
        public int surfacePos = 0;
        public float aspectRatio = 4.0f / 3.0f;

        /// <summary>
        /// Uses the given Color array itself as the palette; drawing starts in primarySurface.
        /// </summary>
        public Display(int width, int height, Color[] palette, float aspectRatio, bool offscreen)
        {
            this.width = width;
            this.height = height;
            this.aspectRatio = aspectRatio;
            this.palette = palette;
            // With a null palette colors stays 0, so GetColorIndex returns -1 for every colour.
            colors = palette != null ? palette.Length : 0;
            primarySurface = new Color[width * height];
            secondarySurface = new Color[width * height];
            activeSurface = primarySurface;
            inactiveSurface = secondarySurface;

            if (offscreen)
            {
                primaryOffscreen = new Color[width * height];
                secondaryOffscreen = new Color[width * height];
                activeOffscreen = primaryOffscreen;
                inactiveOffscreen = secondaryOffscreen;
            }
        }

        /// <summary>
        /// Takes the palette as packed R, G, B byte triples; any trailing one or two bytes are
        /// dropped by the integer division.
        /// </summary>
        public Display(int width, int height, byte[] palette, float aspectRatio, bool offscreen)
        {
            this.width = width;
            this.height = height;
            this.aspectRatio = aspectRatio;
            if (palette != null)
            {
                // colors holds the number of palette entries that GetColorIndex searches.
                colors = palette.Length / 3;
                // Each triple becomes one opaque Color; for example bytes 255,0,0, 0,0,255 give
                // red at index 0 and blue at index 1.
                this.palette = new Color[colors];
                for (int i = 0; i < colors; i++)
                    this.palette[i] = new Color(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2]);
            }
            primarySurface = new Color[width * height];
            secondarySurface = new Color[width * height];
            activeSurface = primarySurface;
            inactiveSurface = secondarySurface;

            if (offscreen)
            {
                primaryOffscreen = new Color[width * height];
                secondaryOffscreen = new Color[width * height];
                activeOffscreen = primaryOffscreen;
                inactiveOffscreen = secondaryOffscreen;
            }
        }

        /// <summary>
        /// A zero width, height or aspect ratio, or a null palette, keeps the current value; the
        /// two surfaces are always reallocated, so their old pixels are lost and primarySurface
        /// becomes active again.
        /// </summary>
        public void Change(int width, int height, byte[] palette, float aspectRatio, bool offscreen)
        {
            if (width != 0)
                this.width = width;
            if (height != 0)
                this.height = height;
            if (palette != null)
            {
                colors = palette.Length / 3;
                this.palette = new Color[colors];
                for (int i = 0; i < colors; i++)
                    this.palette[i] = new Color(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2]);
            }
            if (aspectRatio != 0)
                this.aspectRatio = aspectRatio;
            // Sized from the fields rather than the parameters, so a zero width or height keeps
            // the old dimension.
            primarySurface = new Color[this.width * this.height];
            secondarySurface = new Color[this.width * this.height];
            activeSurface = primarySurface;
            inactiveSurface = secondarySurface;

            // Offscreen buffers are reallocated only when offscreen is true; otherwise whatever is
            // already in those fields stays.
            if (offscreen)
            {
                primaryOffscreen = new Color[this.width * this.height];
                secondaryOffscreen = new Color[this.width * this.height];
                activeOffscreen = primaryOffscreen;
                inactiveOffscreen = secondaryOffscreen;
            }
        }

        /// <summary>
        /// Linear search that returns the first palette index whose Color equals the given one,
        /// alpha included, or -1 when none does.
        /// </summary>
        public int GetColorIndex(Color color)
        {
            for (int i = 0; i < colors; i++)
                if (color.Equals(palette[i]))
                    return i;
            return -1;
        }

        /// <summary>
        /// Row-major addressing: with width 256, pixel (10, 2) lands at index 2*256+10 = 522;
        /// coordinates are not checked.
        /// </summary>
        public void SetPixel(int x, int y, byte color)
        {
            activeSurface[y * width + x] = palette[color];
        }

        /// <summary>
        /// The newly active surface is not cleared here, so it still holds the frame from two
        /// Resets ago until it is overwritten or Clear is called.
        /// </summary>
        public void Reset()
        {
            counter++;
            // Offscreen references follow the surface swap so both pairs stay in step; without
            // offscreen buffers they are swapped as nulls.
            if (activeSurface == primarySurface)
            {
                activeSurface = secondarySurface;
                inactiveSurface = primarySurface;
                activeOffscreen = secondaryOffscreen;
                inactiveOffscreen = primaryOffscreen;
            }
            else
            {
                activeSurface = primarySurface;
                inactiveSurface = secondarySurface;
                activeOffscreen = primaryOffscreen;
                inactiveOffscreen = secondaryOffscreen;
            }
            if (activeOffscreen != null)
                Array.Clear(activeOffscreen, 0, activeOffscreen.Length);
            surfacePos = 0;
        }

        /// <summary>
        /// Counts a frame without swapping buffers or rewinding surfacePos, so the next frame keeps
        /// drawing into the same surface.
        /// </summary>
        public void Skip()
        {
            counter++;
        }

        /// <summary>
        /// Clears only the active buffers; the previous frame in inactiveSurface remains available
        /// to MarkCurrentPosition and Clone.
        /// </summary>
        public void Clear()
        {
            Array.Clear(activeSurface, 0, activeSurface.Length);
            if (activeOffscreen != null)
                Array.Clear(activeOffscreen, 0, activeOffscreen.Length);
        }

        /// <summary>
        /// Sequential write with no wraparound; Reset must rewind surfacePos before it reaches
        /// width*height.
        /// </summary>
        public void AddPixel(byte color)
        {
            activeSurface[surfacePos] = palette[color];
            surfacePos++;
        }

        /// <summary>
        /// Draws a marker at the current write position by inverting the previous frame's pixel
        /// into the active surface; a position outside the buffer is clamped to the first or last
        /// pixel.
        /// </summary>
        public void MarkCurrentPosition()
        {
            int pos = surfacePos;
            if (pos >= activeSurface.Length)
                pos = activeSurface.Length - 1;
            else if (pos < 0)
                pos = 0;
            var color = inactiveSurface[pos];
            // Each channel is inverted, so (200, 10, 0) becomes (55, 245, 255).
            activeSurface[pos] = new Color((byte)(255 - color.R), (byte)(255 - color.G), (byte)(255 - color.B));
        }

        /// <summary>
        /// Copies the whole previous frame into the active surface, so a frame can be repeated
        /// before drawing over it.
        /// </summary>
        public void Clone()
        {
            Array.Copy(inactiveSurface, 0, activeSurface, 0, activeSurface.Length);
        }

        /// <summary>
        /// Scans pixels start to end-1 and compares each with p, the colour found at start,
        /// counting in s how many differing pixels precede the next pixel equal to p. A run of one
        /// differing pixel recolours it and the following p pixel; a run of two recolours both run
        /// pixels only when level is 2; longer runs, and a run still open at end, are left alone.
        /// </summary>
        public void ApplyArtifacting(int start, int end, int level, bool blueOrange)
        {
            int s = 0;
            Color p = activeSurface[start];
            for (int i = start; i < end; i++)
            {
                if (activeSurface[i] != p)
                {
                    s++;
                    continue;
                }
                if (s > 0)
                {
                    if (s == 1)
                    {
                        // An odd or even index picks between two tints; for example bv 200 with
                        // blueOrange and odd i gives (100, 100, 200), and with even i gives (200,
                        // 100, 100).
                        if ((i & 1) == 1)
                        {
                            // The brightness comes from the red channel of the lone pixel, or from
                            // the matching pixel at i when that red is 0.
                            byte bv = activeSurface[i - 1].R;
                            if (bv == 0)
                                bv = activeSurface[i].R;
                            Color Color1 = blueOrange ?
                                new Color((byte)(bv >> 1), (byte)(bv >> 1), bv) :
                                new Color((byte)(bv >> 1), bv, (byte)(bv >> 1));
                            activeSurface[i - 1] = Color1;
                            activeSurface[i] = Color1;
                        }
                        else
                        {
                            byte bv = activeSurface[i - 1].R;
                            if (bv == 0)
                                bv = activeSurface[i].R;
                            Color Color1 = blueOrange ?
                                new Color(bv, (byte)(bv >> 1), (byte)(bv >> 1)) :
                                new Color((byte)(bv >> 1), (byte)(bv >> 1), bv);
                            activeSurface[i - 1] = Color1;
                            activeSurface[i] = Color1;
                        }
                    }
                    else if (s == 2 && level == 2)
                    {
                        // For a two-pixel run, bv 200 gives (100, 200, 200) at an odd index and
                        // (200, 200, 100) at an even one.
                        if ((i & 1) == 1)
                        {
                            byte bv = activeSurface[i - 1].R;
                            if (bv == 0)
                                bv = activeSurface[i].R;
                            Color Color1 = new Color((byte)(bv >> 1), bv, bv);
                            activeSurface[i - 2] = Color1;
                            activeSurface[i - 1] = Color1;
                        }
                        else
                        {
                            byte bv = activeSurface[i - 1].R;
                            if (bv == 0)
                                bv = activeSurface[i].R;
                            Color Color1 = new Color(bv, bv, (byte)(bv >> 1));
                            activeSurface[i - 2] = Color1;
                            activeSurface[i - 1] = Color1;
                        }
                    }
                    // Resets the run length so the next run is measured from this matching pixel.
                    s = 0;
                }
            }
        }

        /// <summary>
        /// y and x are fractions of the height and width in the range 0 to 1, excluding 1; returns
        /// true when the pixel's R+G+B exceeds val, so val is meaningful from 0 to 765.
        /// </summary>
        public bool IsLight(float y, float x, int val)
        {
            if (y < 0 || y >= 1 || x < 0 || x >= 1)
                return false;
            // x2 holds the row from y and y2 the column from x; with height 192, width 256, y 0.5
            // and x 0.25 this reads index 96*256+64 = 24640.
            var x2 = (int)(height * y);
            var y2 = (int)(width * x);
            var color = activeSurface[x2 * width + y2];
            return (color.R + color.G + color.B) > val;
        }

        /// <summary>
        /// Writes counter then surfacePos; SetSnapshot reads them back in the same order.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(counter);
            snapshot.Write(surfacePos);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            counter = snapshot.ReadInt();
            surfacePos = snapshot.ReadInt();
            return true;
        }
    }
}
