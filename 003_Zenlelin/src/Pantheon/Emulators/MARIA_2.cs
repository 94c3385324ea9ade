/*
 * Emulates a display chip one beam cycle at a time. Run steps a position across 228 horizontal
 * cycles and 262 lines. On each visible line it reads display-list-list entries from emulated
 * memory and parses their display-list entries into reusable DisplayList slots. It then decodes
 * their graphics bytes into color slot numbers and writes two pixels per drawable cycle to the
 * Display surface. Register writes reported to Memory_Writing wait in registerLocation until Run's
 * batch ends, when RegisterUpdateCheck refreshes the color cache, list addresses and control flags
 * that drawing reads. Memory_Reading patches the status byte before it is read, and CPU state
 * changes are requested for header bit 0x80 and for line waits. The rest saves and restores this
 * state, fills debugger rows and labels disassembled register accesses.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /*
        Emulator of the Maria chipset, in current implementation version 2.
        Should be used by Atari 7800 class that is currently the only video game platform using it.

        Format of Maria display lists:

        normal (4B):

        - dl_ptr+0:    address low byte

        - dl_ptr+1:    bit 5-7:   palette
                       bit 0-4:   data length (stored as 32 minus the length)

        - dl_ptr+2:    address high byte

        - dl_ptr+3:    display start horizontally

        extended (5B):

        - dl_ptr+0:    address low byte

        - dl_ptr+1:    bit 7:   DL-specific write mode
                       bit 5:   indirect mode
                       bit 0-4: 00000 for extended DL indicator

        - dl_ptr+2:    address high byte

        - dl_ptr+3:    bit 5-7:   palette
                       bit 0-4:   data length (stored as 32 minus the length)

        - dl_ptr+4:    display start horizontally
     */

    public class MARIA_2
    {
        /// <summary>
        /// Register addresses 32 to 63. Memory_Writing records writes only inside BACKGRND..P7C3.
        /// RegisterUpdateCheck stores color register PpCc in slot p*3 + c of colorIndex and color,
        /// so P0C1 lands in slot 1, P3C2 in slot 11 and P7C3 in slot 24, with BACKGRND in slot 0.
        /// </summary>
        public const uint
          BACKGRND = 32,

          // palette-independent colors
          P0C1 = 33,
          P0C2 = 34,
          P0C3 = 35,
          WSYNC = 36,
          P1C1 = 37,
          P1C2 = 38,
          P1C3 = 39,
          MSTAT = 40,
          P2C1 = 41,
          P2C2 = 42,
          P2C3 = 43,
          DPPH = 44,
          P3C1 = 45,
          P3C2 = 46,
          P3C3 = 47,
          DPPL = 48,
          P4C1 = 49,
          P4C2 = 50,
          P4C3 = 51,
          CHARBASE = 52,
          P5C1 = 53,
          P5C2 = 54,
          P5C3 = 55,
          OFFSET = 56,
          P6C1 = 57,
          P6C2 = 58,
          P6C3 = 59,
          CTRL = 60,
          P7C1 = 61,
          P7C2 = 62,
          P7C3 = 63;

        /// <summary>
        /// Address of a register write that has not been applied yet; int.MaxValue means none is
        /// pending. Only one location is held, so a later register write replaces a pending one
        /// before Run's batch ends and RegisterUpdateCheck consumes it.
        /// </summary>
        public uint registerLocation = int.MaxValue;

        /// <summary>
        /// Numbers stored in DisplayList.graphicsMode. PrepareDraw picks one per entry from the
        /// entry's write mode, readMode and palette. Run's pixel switch and GetDisplayList's text
        /// labels both key on these exact values, so they must stay in step.
        /// </summary>
        public const int
          MODE_160A = 0,
          MODE_160B = 1,
          MODE_320A = 2,
          MODE_320B = 3,
          MODE_320C = 4,
          MODE_320D = 5;

        /// <summary>
        /// Output geometry handed to Display. The default width of 320 equals the 160 drawable
        /// cycles per line (228 minus 68) times two pixels per cycle. The constructor may replace
        /// width and height from the Graphics element.
        /// </summary>
        public int SCREEN_WIDTH  = 320;
        public int SCREEN_HEIGHT = 192;
        public int SCREEN_COLORS = 256;
        public float SCREEN_ASPECT_RATIO = 1.6f;

        /// <summary>
        /// A line spans positions 0..227. Position 0 is where line setup runs, and drawing covers
        /// 68..227. That span of 160 cycles sizes lineBuffer.
        /// </summary>
        private const int HORIZONTAL_LINE = 228;
        private const int HORIZONTAL_BLANK = 0;
        private const int HORIZONTAL_VISIBLE = 68;

        /// <summary>
        /// HORIZONTAL_DRAWABLE can be moved by the hsync attribute and is read only for light-gun
        /// coordinates and the Screen X status value. HORIZONTAL_END ends every line in Run and
        /// bounds the visibility tests on entry positions.
        /// </summary>
        private int HORIZONTAL_DRAWABLE = 68;
        private int HORIZONTAL_END = 228;

        /// <summary>
        /// verticalPos counts 0..261 and wraps to 0 when it reaches 262.
        /// </summary>
        private const int VERTICAL_LINES   = 262;
        private const int VERTICAL_BLANK   = 0;

        private const int VERTICAL_VISIBLE_START = 15;
        private const int VERTICAL_VISIBLE_END   = 258;

        /// <summary>
        /// Drawable band in line numbers. The vsync attribute shifts the start, and the end becomes
        /// start plus SCREEN_HEIGHT. Run marks lines from start - 1 up to end - 1 as drawable
        /// because each line outputs what the line before it composed.
        /// </summary>
        private int VERTICAL_DRAWABLE_START = 40;
        private int VERTICAL_DRAWABLE_END   = 232;

        private int verticalPos;
        private int horizontalPos;
        /// <summary>
        /// Both flags are recomputed when a line ends and apply to the line that follows. A CTRL
        /// write that turns DMA off therefore takes effect at the next line start, not mid-line.
        /// </summary>
        private bool visible;
        private bool drawable;
        /// <summary>
        /// Row range passed to display.ApplyArtifacting once per frame, multiplied by SCREEN_WIDTH
        /// to give surface offsets. artifactingMax of 0 is replaced by SCREEN_HEIGHT in the
        /// constructor.
        /// </summary>
        private bool artifacting;
        private int  artifactingMin;
        private int  artifactingMax;
        /// <summary>
        /// When set by the forceDLI attribute, CPU state 8 is requested each time verticalPos
        /// reaches 258.
        /// </summary>
        private bool forceDLI = false;

        private bool transparentMode = true;

        /// <summary>
        /// Set when a WSYNC write is honoured, which also requests CPU state 16. At the next line
        /// end Run clears it and requests CPU state 32.
        /// </summary>
        private bool wsync;

        /// <summary>
        /// 0 honours every WSYNC write. 2 honours one only when the word at the CPU program counter
        /// is not 0x2485. Any other value makes RegisterUpdateCheck ignore WSYNC entirely.
        /// </summary>
        private int wsyncFix = 0;

        /// <summary>
        /// Public switch set from outside. A line is processed only when both this and enabled_DMA
        /// are true; enabled_DMA is true while CTRL bit 0x20 is clear.
        /// </summary>
        public bool enabled;
        private bool enabled_DMA;

        private bool writeMode;
        /// <summary>
        /// Values 2 and 3 select the 320 modes in PrepareDraw; 0 and 1 leave entries in 160A or
        /// 160B.
        /// </summary>
        private int  readMode; // the lowest two bits of CTRL

        /// <summary>
        /// CTRL bit 0x10. For indirect entries, each character index then fetches two consecutive
        /// bytes, index and index + 1, doubling the cycles each index covers.
        /// </summary>
        private bool twoByteCharacters;

        /// <summary>
        /// CHARBASE times 256. PrepareDraw copies it into an indirect entry the first time the
        /// entry is prepared in a zone.
        /// </summary>
        private ushort characterSetAddress;

        /// <summary>
        /// One word per drawable cycle. The low byte is the first pixel's color slot and the high
        /// byte the second's; for example read 5 and write 7 are stored as 0x0705. Run reads the
        /// word left by the previous line before overwriting it, which makes output trail
        /// composition by exactly one line.
        /// </summary>
        private ushort[] lineBuffer = new ushort[HORIZONTAL_LINE - HORIZONTAL_VISIBLE];
        private int      lineBufferPos;

        private ushort displayListListAddress;
        private ushort displayListListPointer;
        private ushort displayListAddress;

        /// <summary>
        /// displayListHeight is the header's low nibble. displayListOffset counts down from it, one
        /// per line, and 0 marks the zone's last line. Offset also picks the data page: a zone of
        /// height 3 reads page +3 on its first line and page +0 on its last.
        /// </summary>
        private int  displayListHeight;
        private ushort displayListOffset;

        private int  displayListInterruptCycles;

        /// <summary>
        /// Holds 0x1000 when header bit 0x40 is set, 0x0800 when bit 0x20 is set, or both. Direct
        /// fetches at 0x8000 or above that share a bit with the mask yield 0; with 0x1000, address
        /// 0x9200 reads as 0 while 0xA200 reads memory.
        /// </summary>
        private int holyDMAMask;
        /// <summary>
        /// With the perScanLineUpdate attribute, DisplayLists_NewLine rereads each kept entry's
        /// palette and horizontal start on every line of a zone instead of keeping the first line's
        /// values.
        /// </summary>
        private bool perScanLineUpdate;

        /// <summary>
        /// With the default 0, entries whose data address is 0 are dropped as well.
        /// </summary>
        private ushort skipDisplayList = 0; // DLs with this data address are skipped

        /// <summary>
        /// One parsed entry plus the cursor used while it is drawn on the current line. Slots are
        /// reused from zone to zone, so any field not reassigned keeps the value from the slot's
        /// previous entry.
        /// </summary>
        private class DisplayList
        {
            public bool     extended;
            public ushort   address;

            public ushort   dataAddress;
            public int      dataLength;

            /// <summary>
            /// dataPointer is reset at each line start and then advanced as bytes are fetched.
            /// dataBit is the next bit position in dataValue: 160A and 320A fetch when it drops
            /// below 0, while 160B, 320B and 320C fetch when it is 0.
            /// </summary>
            public ushort   dataPointer;
            public int      dataBit;
            public byte     dataValue;

            /// <summary>
            /// start is the stored horizontal byte plus 68, so it can reach 323, beyond the
            /// 228-cycle line. DisplayLists_Create sets end equal to start, and PrepareDraw moves
            /// end to start plus 2 or 4 cycles per data byte.
            /// </summary>
            public int      start;
            public int      end;

            public int      graphicsMode;
            public int      palette;

            public bool     writeMode;
            public bool     indirectMode;
            public ushort   charSetAddress;

            /// <summary>
            /// Alternates between a character's first and second byte when two-byte characters are
            /// on; the pointer advances only after the second.
            /// </summary>
            public bool     firstChar; // two-byte character state
        }

        /// <summary>
        /// Cap on entries kept per zone; parsing stops once this many are kept. GetDisplayList
        /// sizes its row list from it.
        /// </summary>
        private const int DISPLAY_LISTS = 64;

        private DisplayList[] displayList = new DisplayList[DISPLAY_LISTS];
        /// <summary>
        /// Entries still drawing on the current line, in slot order. PrepareDraw rebuilds it, and
        /// Run drops each one when horizontalPos reaches its end. Where two overlap, the later one
        /// wins on any pixel it paints with a nonzero value.
        /// </summary>
        private List<DisplayList> scanLineDL = new List<DisplayList>();

        /// <summary>
        /// displayLists is the number of kept slots for the current zone. displayListEnd comes from
        /// the dlEnd attribute and adds a second stop: an entry whose first byte is 0 and second
        /// byte equals this value. Its default of 0 adds nothing beyond the stop on a zero second
        /// byte.
        /// </summary>
        private int displayLists;
        private int displayListEnd;

        public const int COLORS = 25;

        /// <summary>
        /// colorIndex holds the raw register bytes and color their resolved Display colors, indexed
        /// by slot (background 0, then palette*3 + color).
        /// </summary>
        public byte[]  colorIndex = new byte[COLORS];
        public Color[] color = new Color[COLORS];
        /// <summary>
        /// Cache for Run's output. color is looked up only when the slot number differs from the
        /// previous pixel's. Register updates set lastColorValue to -1 so a changed color is picked
        /// up even when the slot number repeats.
        /// </summary>
        private Color lastColor = Color.Black;
        private int   lastColorValue = -1;

        public Device device;
        public Memory memory;
        public Display display;

        /// <summary>
        /// Color table handed to the Display constructor. Register bytes later index
        /// display.palette with their full value.
        /// </summary>
        public byte[] ntscPallete = {
          // brightness 0
          0x00, 0x00, 0x00,
          0x25, 0x25, 0x25, // 1
          0x34, 0x34, 0x34, // 2
          0x4F, 0x4F, 0x4F, // 3
          0x5B, 0x5B, 0x5B, // 4
          0x69, 0x69, 0x69, // 5
          0x7B, 0x7B, 0x7B, // 6
          0x8A, 0x8A, 0x8A, // 7
          0xA7, 0xA7, 0xA7, // 8
          0xB9, 0xB9, 0xB9, // 9
          0xC5, 0xC5, 0xC5, // A
          0xD0, 0xD0, 0xD0, // B
          0xD7, 0xD7, 0xD7, // C
          0xE1, 0xE1, 0xE1, // D
          0xF4, 0xF4, 0xF4, // E
          0xFF, 0xFF, 0xFF, // F

          0x4C, 0x32, 0x00,
          0x62, 0x3A, 0x00, // 1
          0x7B, 0x4A, 0x00, // 2
          0x9A, 0x60, 0x00, // 3
          0xB5, 0x74, 0x00, // 4
          0xCC, 0x85, 0x00, // 5
          0xE7, 0x9E, 0x08, // 6
          0xF7, 0xAF, 0x10, // 7
          0xFF, 0xC3, 0x18, // 8
          0xFF, 0xD0, 0x20, // 9
          0xFF, 0xD8, 0x28, // A
          0xFF, 0xDF, 0x30, // B
          0xFF, 0xE6, 0x3B, // C
          0xFF, 0xF4, 0x40, // D
          0xFF, 0xFA, 0x4B, // E
          0xFF, 0xFF, 0x50, // F

          0x99, 0x25, 0x00,
          0xAA, 0x25, 0x00, // 1
          0xB4, 0x25, 0x00, // 2
          0xD3, 0x30, 0x00, // 3
          0xDD, 0x48, 0x02, // 4
          0xE2, 0x50, 0x09, // 5
          0xF4, 0x67, 0x00, // 6
          0xF4, 0x75, 0x10, // 7
          0xFF, 0x9E, 0x10, // 8
          0xFF, 0xAC, 0x20, // 9
          0xFF, 0xBA, 0x3A, // A
          0xFF, 0xBF, 0x50, // B
          0xFF, 0xC6, 0x6D, // C
          0xFF, 0xD5, 0x80, // D
          0xFF, 0xE4, 0x90, // E
          0xFF, 0xE6, 0x99, // F

          0x98, 0x0C, 0x0C,
          0x99, 0x0C, 0x0C, // 1
          0xC2, 0x13, 0x00, // 2
          0xD3, 0x13, 0x00, // 3
          0xE2, 0x35, 0x00, // 4
          0xE3, 0x40, 0x00, // 5
          0xE4, 0x40, 0x20, // 6
          0xE5, 0x52, 0x30, // 7
          0xFD, 0x78, 0x54, // 8
          0xFF, 0x8A, 0x6A, // 9
          0xFF, 0x98, 0x7C, // A
          0xFF, 0xA4, 0x8B, // B
          0xFF, 0xB3, 0x9E, // C
          0xFF, 0xC2, 0xB2, // D
          0xFF, 0xD0, 0xBA, // E
          0xFF, 0xD7, 0xC0, // F

          0x99, 0x00, 0x00,
          0xA9, 0x00, 0x00, // 1
          0xC2, 0x04, 0x00, // 2
          0xD3, 0x04, 0x00, // 3
          0xDA, 0x04, 0x00, // 4
          0xDB, 0x08, 0x00, // 5
          0xE4, 0x20, 0x20, // 6
          0xF6, 0x40, 0x40, // 7
          0xFB, 0x70, 0x70, // 8
          0xFB, 0x7E, 0x7E, // 9
          0xFB, 0x8F, 0x8F, // A
          0xFF, 0x9F, 0x9F, // B
          0xFF, 0xAB, 0xAB, // C
          0xFF, 0xB9, 0xB9, // D
          0xFF, 0xC9, 0xC9, // E
          0xFF, 0xCF, 0xCF, // F

          0x7E, 0x00, 0x50,
          0x80, 0x00, 0x50, // 1
          0x80, 0x00, 0x5F, // 2
          0x95, 0x0B, 0x74, // 3
          0xAA, 0x22, 0x88, // 4
          0xBB, 0x2F, 0x9A, // 5
          0xCE, 0x3F, 0xAD, // 6
          0xD7, 0x5A, 0xB6, // 7
          0xE4, 0x67, 0xC3, // 8
          0xEF, 0x72, 0xCE, // 9
          0xFB, 0x7E, 0xDA, // A
          0xFF, 0x8D, 0xE1, // B
          0xFF, 0x9D, 0xE5, // C
          0xFF, 0xA5, 0xE7, // D
          0xFF, 0xAF, 0xEA, // E
          0xFF, 0xB8, 0xEC, // F

          0x48, 0x00, 0x6C,
          0x5C, 0x04, 0x88, // 1
          0x65, 0x0D, 0x90, // 2
          0x7B, 0x23, 0xA7, // 3
          0x93, 0x3B, 0xBF, // 4
          0x9D, 0x45, 0xC9, // 5
          0xA7, 0x4F, 0xD3, // 6
          0xB2, 0x5A, 0xDE, // 7
          0xBD, 0x65, 0xE9, // 8
          0xC5, 0x6D, 0xF1, // 9
          0xCE, 0x76, 0xFA, // A
          0xD5, 0x83, 0xFF, // B
          0xDA, 0x90, 0xFF, // C
          0xDE, 0x9C, 0xFF, // D
          0xE2, 0xA9, 0xFF, // E
          0xE6, 0xB6, 0xFF, // F

          0x1B, 0x00, 0x70,
          0x22, 0x1B, 0x8D, // 1
          0x37, 0x30, 0xA2, // 2
          0x48, 0x41, 0xB3, // 3
          0x59, 0x52, 0xC4, // 4
          0x63, 0x5C, 0xCE, // 5
          0x6F, 0x68, 0xDA, // 6
          0x7D, 0x76, 0xE8, // 7
          0x87, 0x80, 0xF8, // 8
          0x93, 0x8C, 0xFF, // 9
          0x9D, 0x97, 0xFF, // A
          0xA8, 0xA3, 0xFF, // B
          0xB3, 0xAF, 0xFF, // C
          0xBC, 0xB8, 0xFF, // D
          0xC4, 0xC1, 0xFF, // E
          0xDA, 0xD1, 0xFF, // F

          0x00, 0x0D, 0x7F,
          0x00, 0x12, 0xA7, // 1
          0x00, 0x18, 0xC0, // 2
          0x0A, 0x2B, 0xD1, // 3
          0x1B, 0x4A, 0xE3, // 4
          0x2F, 0x58, 0xF0, // 5
          0x37, 0x68, 0xFF, // 6
          0x49, 0x79, 0xFF, // 7
          0x5B, 0x85, 0xFF, // 8
          0x6D, 0x96, 0xFF, // 9
          0x7F, 0xA3, 0xFF, // A
          0x8c, 0xad, 0xFF, // B
          0x96, 0xB4, 0xFF, // C
          0xA8, 0xC0, 0xFF, // D
          0xB7, 0xCb, 0xFF, // E
          0xC6, 0xD6, 0xFF, // F

          0x00, 0x29, 0x5a,
          0x00, 0x38, 0x76, // 1
          0x00, 0x48, 0x92, // 2
          0x00, 0x5C, 0xAC, // 3
          0x00, 0x71, 0xC6, // 4
          0x00, 0x86, 0xD0, // 5
          0x0A, 0x9B, 0xDF, // 6
          0x1A, 0xA8, 0xEC, // 7
          0x2b, 0xb6, 0xFF, // 8
          0x3F, 0xC2, 0xFF, // 9
          0x45, 0xCB, 0xFF, // A
          0x59, 0xD3, 0xFF, // B
          0x7F, 0xDA, 0xFF, // C
          0x8F, 0xDE, 0xFF, // D
          0xA0, 0xE2, 0xFF, // E
          0xB0, 0xEB, 0xFF, // F

          0x00, 0x4A, 0x00,
          0x00, 0x4C, 0x00, // 1
          0x00, 0x6A, 0x20, // 2
          0x50, 0x8E, 0x79, // 3
          0x40, 0x99, 0x99, // 4
          0x00, 0x9C, 0xAA, // 5
          0x00, 0xA1, 0xBB, // 6
          0x01, 0xA4, 0xCC, // 7
          0x03, 0xA5, 0xD7, // 8
          0x05, 0xDA, 0xE2, // 9
          0x18, 0xE5, 0xFF, // A
          0x34, 0xEA, 0xFF, // B
          0x49, 0xEF, 0xFF, // C
          0x66, 0xF2, 0xFF, // D
          0x84, 0xF4, 0xFF, // E
          0x9E, 0xF9, 0xFF, // F

          0x00, 0x4A, 0x00,
          0x00, 0x5D, 0x00, // 1
          0x00, 0x70, 0x00, // 2
          0x00, 0x83, 0x00, // 3
          0x00, 0x95, 0x00, // 4
          0x00, 0xaB, 0x00, // 5
          0x07, 0xBD, 0x07, // 6
          0x0a, 0xd0, 0x0A, // 7
          0x1A, 0xD5, 0x40, // 8
          0x5A, 0xF1, 0x77, // 9
          0x82, 0xEF, 0xA7, // A
          0x84, 0xED, 0xD1, // B
          0x89, 0xFF, 0xED, // C
          0x7D, 0xFF, 0xFF, // D
          0x93, 0xFF, 0xFF, // E
          0x9B, 0xFF, 0xFF, // F

          0x22, 0x4A, 0x03, // 0
          0x27, 0x53, 0x04, // 1
          0x30, 0x64, 0x05, // 2
          0x3C, 0x77, 0x0C, // 3
          0x45, 0x8C, 0x11, // 4
          0x5A, 0xA5, 0x13, // 5
          0x1B, 0xD2, 0x09, // 6
          0x1F, 0xDD, 0x00, // 7
          0x3D, 0xCD, 0x2D, // 8
          0x3D, 0xCD, 0x30, // 9
          0x58, 0xCC, 0x40, // A
          0x60, 0xD3, 0x50, // B
          0xA2, 0xEC, 0x55, // C
          0xB3, 0xF2, 0x4A, // D
          0xBB, 0xF6, 0x5D, // E
          0xC4, 0xF8, 0x70, // F

          0x2E, 0x3F, 0x0C,
          0x36, 0x4A, 0x0F, // 1
          0x40, 0x56, 0x15, // 2
          0x46, 0x5F, 0x17, // 3
          0x57, 0x77, 0x1A, // 4
          0x65, 0x85, 0x1C, // 5
          0x74, 0x93, 0x1D, // 6
          0x8F, 0xA5, 0x25, // 7
          0xAD, 0xB7, 0x2C, // 8
          0xBC, 0xC7, 0x30, // 9
          0xC9, 0xD5, 0x33, // A
          0xD4, 0xE0, 0x3B, // B
          0xE0, 0xEC, 0x42, // C
          0xEA, 0xF6, 0x45, // D
          0xF0, 0xFD, 0x47, // E
          0xF4, 0xFF, 0x6F, // F

          0x55, 0x24, 0x00,
          0x5A, 0x2C, 0x00, // 1
          0x6C, 0x3B, 0x00, // 2
          0x79, 0x4B, 0x00, // 3
          0xB9, 0x75, 0x00, // 4
          0xBB, 0x85, 0x00, // 5
          0xC1, 0xA1, 0x20, // 6
          0xD0, 0xB0, 0x2F, // 7
          0xDE, 0xBE, 0x3F, // 8
          0xE6, 0xC6, 0x45, // 9
          0xED, 0xCD, 0x57, // A
          0xF5, 0xDB, 0x62, // B
          0xFB, 0xE5, 0x69, // C
          0xFC, 0xEE, 0x6F, // D
          0xFD, 0xF3, 0x77, // E
          0xFD, 0xF3, 0x7F, // F

          0x5C, 0x27, 0x00,
          0x5C, 0x2F, 0x00, // 1
          0x71, 0x3B, 0x00, // 2
          0x7B, 0x48, 0x00, // 3
          0xB9, 0x68, 0x20, // 4
          0xBB, 0x72, 0x20, // 5
          0xC5, 0x86, 0x29, // 6
          0xD7, 0x96, 0x33, // 7
          0xE6, 0xA4, 0x40, // 8
          0xF4, 0xB1, 0x4B, // 9
          0xFD, 0xC1, 0x58, // A
          0xFF, 0xCC, 0x55, // B
          0xFF, 0xD4, 0x61, // C
          0xFF, 0xDD, 0x69, // D
          0xFF, 0xE6, 0x79, // E
          0xFF, 0xEA, 0x98, // F
        };
        /// <summary>
        /// Takes display settings from an optional Graphics element, then builds the Display and
        /// fills the DisplayList slots. For example, a value giving height 200 changes the aspect
        /// ratio to 1.6 * 192 / 200 = 1.536, and the drawable end becomes 40 + 200 = 240.
        /// </summary>
        public MARIA_2(Device device)
        {
            this.device = device;
            memory = device.memory;

            XmlElement graphics = DOM.GetChild(device.programElem,"Graphics");
            // Without a Graphics element every default stays, including a 320 by 192 surface and
            // the 40..232 drawable band.
            if (graphics != null)
            {
                float original_height = SCREEN_HEIGHT;

                if (DOM.GetValue(graphics) != null)
                {
                    SCREEN_WIDTH  = Text.GetWidth(DOM.GetValue(graphics));
                    SCREEN_HEIGHT = Text.GetHeight(DOM.GetValue(graphics));
                    // The ratio scales inversely with the new height, so a taller surface gets a
                    // smaller ratio. The original height is read as a float so the division keeps
                    // its fraction.
                    SCREEN_ASPECT_RATIO *= (original_height / SCREEN_HEIGHT);
                }

                // Applied after the scaling, so an explicit aspect attribute replaces the computed
                // ratio.
                if (DOM.HasAttribute(graphics,"aspect")) // override
                    SCREEN_ASPECT_RATIO = DOM.GetAttributeFloat(graphics,"aspect");

                if (DOM.HasAttribute(graphics,"vsync"))
                    VERTICAL_DRAWABLE_START += DOM.GetAttributeInt(graphics,"vsync");

                if (DOM.HasAttribute(graphics,"hsync"))
                    HORIZONTAL_DRAWABLE += DOM.GetAttributeInt(graphics,"hsync");

                // Recomputed from the possibly shifted start, which moves the whole band by the
                // vsync amount.
                VERTICAL_DRAWABLE_END = VERTICAL_DRAWABLE_START + SCREEN_HEIGHT;

                forceDLI = DOM.HasAttribute(graphics, "forceDLI");

                if (DOM.HasAttribute(graphics, "wsyncFix"))
                    wsyncFix = DOM.GetAttributeInt(graphics, "wsyncFix");

                if (DOM.HasAttribute(graphics, "dlEnd"))
                    displayListEnd = DOM.GetAttributeInt(graphics, "dlEnd");

                if (DOM.HasAttribute(graphics, "dliCycles"))
                    displayListInterruptCycles = DOM.GetAttributeInt(graphics, "dliCycles");

                if (DOM.HasAttribute(graphics, "skipDL"))
                    skipDisplayList = (ushort) DOM.GetAttributeInt(graphics, "skipDL");

                perScanLineUpdate = DOM.HasAttribute(graphics, "perScanLineUpdate");

                artifacting = DOM.HasAttribute(graphics,"artifacting");
                if (artifacting)
                {
                  artifactingMin = DOM.GetAttributeRangeMin(graphics,"artifacting");
                  artifactingMax = DOM.GetAttributeRangeMax(graphics,"artifacting");

                  // A maximum of 0 is replaced by SCREEN_HEIGHT, so artifacting then runs from
                  // artifactingMin to the last surface row.
                  if (artifactingMax == 0)
                    artifactingMax = SCREEN_HEIGHT;
                }
            }

            // Created only after the size and aspect are final, and published through
            // device.display so other parts of the device see the same surface.
            display = new Display(SCREEN_WIDTH,SCREEN_HEIGHT,ntscPallete,SCREEN_ASPECT_RATIO,false);
            device.display = display;

            // All slots exist before the first frame, so parsing lists only overwrites fields and
            // never allocates.
            for (int i = 0; i < DISPLAY_LISTS; i++)
              displayList[i] = new DisplayList();
        }

        /// <summary>
        /// Only MSTAT gets special handling. Its stored byte is rewritten before the read
        /// completes, with bit 0x80 passed to BitLogic.SetBit according to whether verticalPos is
        /// below 14 or at least 257.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            switch (location)
            {
                case MSTAT:
                    uint location_value = memory.ReadByte(location);
                      location_value = BitLogic.SetBit(0x80,verticalPos < VERTICAL_VISIBLE_START - 1 || verticalPos >= VERTICAL_VISIBLE_END - 1,location_value);
                    memory.WriteByte(location,(byte) location_value);
                    return;
            }
        }

        /// <summary>
        /// Only the address is recorded. The value is read from memory by RegisterUpdateCheck when
        /// Run's batch ends, so that call sees whatever the location holds at that time.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            if (location >= BACKGRND && location <= P7C3)
              registerLocation = location;
        }

        /// <summary>
        /// Applies the single pending register write and then clears registerLocation. Color writes
        /// refresh the color cache, WSYNC may stall the CPU, DPPH/DPPL and CHARBASE set base
        /// addresses, and CTRL sets the mode flags.
        /// </summary>
        public void RegisterUpdateCheck()
        {
            switch (registerLocation)
            {
                // Every color case stores the raw byte and its palette color in the register's
                // slot, and sets lastColorValue to -1 so Run's cache looks the slot up again.
                case MARIA_2.BACKGRND:
                    byte BACKGRND = memory.ReadByte(MARIA_2.BACKGRND);
                    colorIndex[0] = BACKGRND;
                    color[0] = display.palette[BACKGRND];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P0C1:
                    byte P0C1 = memory.ReadByte(MARIA_2.P0C1);
                    colorIndex[1] = P0C1;
                    color[1] = display.palette[P0C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P0C2:
                    byte P0C2 = memory.ReadByte(MARIA_2.P0C2);
                    colorIndex[2] = P0C2;
                    color[2] = display.palette[P0C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P0C3:
                    byte P0C3 = memory.ReadByte(MARIA_2.P0C3);
                    colorIndex[3] = P0C3;
                    color[3] = display.palette[P0C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P1C1:
                    byte P1C1 = memory.ReadByte(MARIA_2.P1C1);
                    colorIndex[4] = P1C1;
                    color[4] = display.palette[P1C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P1C2:
                    byte P1C2 = memory.ReadByte(MARIA_2.P1C2);
                    colorIndex[5] = P1C2;
                    color[5] = display.palette[P1C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P1C3:
                    byte P1C3 = memory.ReadByte(MARIA_2.P1C3);
                    colorIndex[6] = P1C3;
                    color[6] = display.palette[P1C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P2C1:
                    byte P2C1 = memory.ReadByte(MARIA_2.P2C1);
                    colorIndex[7] = P2C1;
                    color[7] = display.palette[P2C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P2C2:
                    byte P2C2 = memory.ReadByte(MARIA_2.P2C2);
                    colorIndex[8] = P2C2;
                    color[8] = display.palette[P2C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P2C3:
                    byte P2C3 = memory.ReadByte(MARIA_2.P2C3);
                    colorIndex[9] = P2C3;
                    color[9] = display.palette[P2C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P3C1:
                    byte P3C1 = memory.ReadByte(MARIA_2.P3C1);
                    colorIndex[10] = P3C1;
                    color[10] = display.palette[P3C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P3C2:
                    byte P3C2 = memory.ReadByte(MARIA_2.P3C2);
                    colorIndex[11] = P3C2;
                    color[11] = display.palette[P3C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P3C3:
                    byte P3C3 = memory.ReadByte(MARIA_2.P3C3);
                    colorIndex[12] = P3C3;
                    color[12] = display.palette[P3C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P4C1:
                    byte P4C1 = memory.ReadByte(MARIA_2.P4C1);
                    colorIndex[13] = P4C1;
                    color[13] = display.palette[P4C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P4C2:
                    byte P4C2 = memory.ReadByte(MARIA_2.P4C2);
                    colorIndex[14] = P4C2;
                    color[14] = display.palette[P4C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P4C3:
                    byte P4C3 = memory.ReadByte(MARIA_2.P4C3);
                    colorIndex[15] = P4C3;
                    color[15] = display.palette[P4C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P5C1:
                    byte P5C1 = memory.ReadByte(MARIA_2.P5C1);
                    colorIndex[16] = P5C1;
                    color[16] = display.palette[P5C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P5C2:
                    byte P5C2 = memory.ReadByte(MARIA_2.P5C2);
                    colorIndex[17] = P5C2;
                    color[17] = display.palette[P5C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P5C3:
                    byte P5C3 = memory.ReadByte(MARIA_2.P5C3);
                    colorIndex[18] = P5C3;
                    color[18] = display.palette[P5C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P6C1:
                    byte P6C1 = memory.ReadByte(MARIA_2.P6C1);
                    colorIndex[19] = P6C1;
                    color[19] = display.palette[P6C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P6C2:
                    byte P6C2 = memory.ReadByte(MARIA_2.P6C2);
                    colorIndex[20] = P6C2;
                    color[20] = display.palette[P6C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P6C3:
                    byte P6C3 = memory.ReadByte(MARIA_2.P6C3);
                    colorIndex[21] = P6C3;
                    color[21] = display.palette[P6C3];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P7C1:
                    byte P7C1 = memory.ReadByte(MARIA_2.P7C1);
                    colorIndex[22] = P7C1;
                    color[22] = display.palette[P7C1];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P7C2:
                    byte P7C2 = memory.ReadByte(MARIA_2.P7C2);
                    colorIndex[23] = P7C2;
                    color[23] = display.palette[P7C2];
                    lastColorValue = -1;
                    break;

                case MARIA_2.P7C3:
                    byte P7C3 = memory.ReadByte(MARIA_2.P7C3);
                    colorIndex[24] = P7C3;
                    color[24] = display.palette[P7C3];
                    lastColorValue = -1;
                    break;

                // With wsyncFix at 0 every write stalls the CPU. With 2, a write is honoured only
                // when the word at the program counter is not 0x2485, and the stall is released at
                // the next line end in Run.
                case MARIA_2.WSYNC:
                    if (wsyncFix == 0 ||
                        (wsyncFix == 2 && memory.ReadWord(device.cpu.ProgramCounter()) != 0x2485))
                      {
                          wsync = true;
                          device.cpu.ChangeState(16);
                      }
                    break;

                case MARIA_2.DPPH:
                case MARIA_2.DPPL:
                    byte DPPH = memory.ReadByte(MARIA_2.DPPH);
                    byte DPPL = memory.ReadByte(MARIA_2.DPPL);
                    displayListListAddress = (ushort) (DPPH * 256 + DPPL);
                    break;

                // A CHARBASE of 0xE0 gives 0xE000. Indirect entries already prepared in the
                // current zone keep the base they copied.
                case MARIA_2.CHARBASE:
                    byte CHARBASE = memory.ReadByte(MARIA_2.CHARBASE);
                    characterSetAddress = (ushort) (CHARBASE * 256);
                    break;

                // The constant BACKGRND is used here only for its value 32, so DMA is on while bit
                // 0x20 is clear. Bit 0x10 turns on two-byte characters, a set bit 0x04 clears
                // transparentMode, and the low two bits become readMode.
                case MARIA_2.CTRL:
                    byte CTRL = memory.ReadByte(registerLocation);
                    enabled_DMA = !BitLogic.IsSet(MARIA_2.BACKGRND,CTRL);
                    twoByteCharacters = BitLogic.IsSet(16,CTRL);
                    transparentMode =  !BitLogic.IsSet(4,CTRL);
                    readMode = CTRL & 3;
                    break;
            }

            registerLocation = int.MaxValue;
        }

        /// <summary>
        /// Frame-local light-gun state. lightGunCounter counts calls that saw no light, and
        /// lightGunDetectedColumn counts down a burst of calls that do see light. Both are reset
        /// when verticalPos wraps to 0.
        /// </summary>
        private int lightGunCounter = 0;
        private int lightGunDetectedColumn = -1;

        /// <summary>
        /// Scales the cursor into the drawable band and steps a counter through a grid of 15
        /// columns per line. It returns true for a short burst once the counter reaches the
        /// cursor's column on or below its line, then false for the rest of the frame.
        /// </summary>
        public bool LightGunSensorSeesLight()
        {
            int light_y = (int) ((VERTICAL_DRAWABLE_END - VERTICAL_DRAWABLE_START) * device.controller.cursor.y_pos) + 
              device.controller.verticalFix;

            int light_x = (int) ((HORIZONTAL_END - HORIZONTAL_DRAWABLE) * device.controller.cursor.x_pos) + 
              device.controller.horizontalFix;

            // During a burst each call returns true and decrements the count. At 0 the method
            // returns false, and because nothing resets the count until the frame wraps, no second
            // burst occurs in that frame.
            if (lightGunDetectedColumn != -1) // we're seeing light in this frame
            {
                if (lightGunDetectedColumn == 0) // end the light
                  return false;

                lightGunDetectedColumn--;
                return true;
            }

            int line   = lightGunCounter / VERTICAL_VISIBLE_START;
            int column = lightGunCounter % VERTICAL_VISIBLE_START;

            // add some variance
            if (column == (light_x + 12) / 11 && line >= light_y)
            {
                // Random.Next(11) yields 0..10, so a burst returns true on this call plus up to
                // ten more.
                lightGunDetectedColumn = new Random().Next(11);
                return true;
            }

            // The counter advances only on calls that report no light, so the grid position
            // freezes once light is seen.
            lightGunCounter++;
            return false;
        }

        public void Update()
        {
        }

        /// <summary>
        /// Starts a zone. It reads one three-byte header at displayListListPointer, sets the zone's
        /// height, offset and holey mask, may request CPU state 8, then parses the zone's entries
        /// into slots until a stop marker or the slot cap.
        /// </summary>
        private void DisplayLists_Create()
        {
            // A zero pointer means no list address has been set yet. The zone state and kept slots
            // then stay as they were, and the line reuses them.
            if (displayListListPointer == 0)
              return;

            // Post-increments move the pointer past the header and the two address bytes, three
            // bytes per entry, which GetDisplayList undoes when it shows pointer - 3.
            byte dl_header = memory.ReadByte(displayListListPointer++);

            if (BitLogic.IsSet(0x80,dl_header) && verticalPos == VERTICAL_VISIBLE_START - 1)
              device.cpu.ChangeState(8);

            // Rebuilt for each zone, so holes from an earlier zone never carry over.
            holyDMAMask = 0x0000;

            if (BitLogic.IsSet(0x40,dl_header))
              holyDMAMask |= 0x1000;

            if (BitLogic.IsSet(0x20,dl_header))
              holyDMAMask |= 0x0800;

            // The high byte comes first in the header, the reverse of the entries' data-address
            // layout.
            ushort dl_loc = (ushort) (memory.ReadByte(displayListListPointer++) * 256 + memory.ReadByte(displayListListPointer++));

            displayListAddress = dl_loc;
            // A header of 0x47 gives height 7 and offset 7, so the zone covers eight lines, and
            // bit 0x40 sets mask 0x1000.
            displayListHeight = dl_header & 0x0F;
            displayListOffset = (ushort) (dl_header & 0x0F);

            // A one-line zone never reaches DisplayLists_NewLine. The next header's bit 0x80 is
            // therefore checked here instead.
            if (displayListOffset == 0)
            {
                // also check next header
                
                byte next_dl_header = memory.ReadByte(displayListListPointer);

                if (BitLogic.IsSet(0x80,next_dl_header))
                  device.cpu.ChangeState(8);
            }

            // Slots from the previous zone are overwritten from index 0.
            displayLists = 0;

            // Stops on an entry whose second byte is 0. It also stops on one whose second byte
            // equals displayListEnd while its first byte is 0, and in either case the marker is
            // not parsed.
            while (memory.ReadByte(dl_loc + 1) != 0 &&
                   (
                   displayListEnd != memory.ReadByte(dl_loc + 1) ||
                   memory.ReadByte(dl_loc) != 0 ))
            {
                // Reaching 64 kept entries ends the zone even if more entries follow in memory.
                if (displayLists == DISPLAY_LISTS)
                  break;

                DisplayList dl = displayList[displayLists];

                // Low five bits of 0 mark a five-byte extended entry. Because the loop already
                // required a nonzero second byte, at least one of bits 5..7 is set here.
                if ((memory.ReadByte(dl_loc + 1) & 0x1F) == 0)
                {
                    dl.extended = true;
                    dl.address = dl_loc;
                    dl.dataAddress = (ushort) (memory.ReadByte(dl_loc + 2) * 256 + memory.ReadByte(dl_loc));
                    // Stored as 32 minus the length, so a field of 28 gives 4 bytes and a field of
                    // 0 gives 32.
                    dl.dataLength = 32 - (memory.ReadByte(dl_loc + 3) & 31);
                    // A position byte of 0x10 becomes cycle 84; 255 becomes 323, past the line
                    // end, and is handled by wrap-around in DisplayLists_PrepareDraw.
                    dl.start = (memory.ReadByte(dl_loc + 4) + HORIZONTAL_VISIBLE);
                    dl.end = dl.start;
                    dl.palette = memory.ReadByte(dl_loc + 3) >> 5;
                    dl.indirectMode = (memory.ReadByte(dl_loc + 1) & 32) == 32;
                    // The shared flag changes even when this entry is dropped below, so later
                    // normal entries still inherit it.
                    writeMode = (memory.ReadByte(dl_loc + 1) & 128) == 128;
                    dl.writeMode = writeMode;
                    dl.charSetAddress = 0;

                    // Kept if it starts before 228, or if start plus 4 cycles per byte passes 296
                    // and so wraps into the next visible span. Start 84 is kept; start 300 with 8
                    // bytes reaches 332 and is kept; start 250 with 4 bytes reaches 266 and is
                    // dropped.
                    if ( // potentially visible
                      dl.start < HORIZONTAL_END ||
                      dl.start + dl.dataLength * 4 > HORIZONTAL_END + HORIZONTAL_VISIBLE)
                    {
                        // A dropped entry leaves displayLists unchanged, so the next entry
                        // overwrites the same slot.
                        if (dl.dataAddress != skipDisplayList)
                          displayLists++;
                    }

                    // Steps over the five-byte extended format; normal entries below step four
                    // bytes.
                    dl_loc += 5;
                }
                else
                {
                    dl.extended = false;
                    dl.address = dl_loc;
                    dl.dataAddress = (ushort) (memory.ReadByte(dl_loc + 2) * 256 + memory.ReadByte(dl_loc));
                    dl.dataLength = 32 - (memory.ReadByte(dl_loc + 1) & 31);
                    dl.start = (memory.ReadByte(dl_loc + 3) + HORIZONTAL_VISIBLE);
                    dl.end = dl.start;
                    dl.palette = memory.ReadByte(dl_loc + 1) >> 5;
                    // Takes whatever the last extended entry set, or false after the line-14
                    // reload.
                    dl.writeMode = writeMode;
                    dl.indirectMode = false;

                    if ( // potentially visible
                      dl.start < HORIZONTAL_END ||
                      dl.start + dl.dataLength * 4 > HORIZONTAL_END + HORIZONTAL_VISIBLE)
                    {
                        if (dl.dataAddress != skipDisplayList)
                          displayLists++;
                    }

                    dl_loc += 4;
                }
            }
        }

        /// <summary>
        /// Moves the zone down one line. When the last line is reached it checks the next header's
        /// bit 0x80, and with perScanLineUpdate it refreshes palettes and start positions.
        /// </summary>
        private void DisplayLists_NewLine()
        {
            displayListOffset--;

            // Offset 0 is the zone's last line, so CPU state 8 is requested one line before the
            // flagged zone begins.
            if (displayListOffset == 0)
            {
                byte next_dl_header = memory.ReadByte(displayListListPointer);

                if (BitLogic.IsSet(0x80,next_dl_header))
                  device.cpu.ChangeState(8);
            }

            // Only palette and start are reread. Length, address and mode stay as parsed, and end
            // is recomputed from the new start in DisplayLists_PrepareDraw.
            if (perScanLineUpdate)
              for (int i = 0; i < displayLists; i++)
              {
                  DisplayList dl = displayList[i];

                  if (dl.extended)
                  {
                      dl.palette = memory.ReadByte(dl.address + 3) >> 5;
                      dl.start = (memory.ReadByte(dl.address + 4) + HORIZONTAL_VISIBLE);
                  }
                  else
                  {
                      dl.palette = memory.ReadByte(dl.address + 1) >> 5;
                      dl.start = (memory.ReadByte(dl.address + 3) + HORIZONTAL_VISIBLE);
                  }
              }
        }

        /// <summary>
        /// Runs once per line at cycle 68. For each kept entry it picks the decoding mode, sets the
        /// end cycle and the first bit position, and skips data for entries that begin left of
        /// cycle 68 or wrap past the line. Every entry then goes into scanLineDL.
        /// </summary>
        private void DisplayLists_PrepareDraw()
        {
            scanLineDL.Clear();

            for (int i = 0; i < displayLists; i++)
            {
                DisplayList dl = displayList[i];

                // Write-mode entries decode two cycles per byte, so end is start plus 2 *
                // dataLength.
                if (dl.writeMode)
                {
                    if (readMode == 2)
                    {
                        dl.graphicsMode = MODE_320B;
                        dl.end = dl.start + 2 * dl.dataLength;
                        dl.dataBit = 0;
                    }
                    else if (readMode == 3)
                    {
                        dl.graphicsMode = MODE_320C;
                        dl.end = dl.start + 2 * dl.dataLength;
                        dl.dataBit = 0;
                    }
                    else
                    {
                        // DisplayLists_Create leaves end equal to start, so this test holds only
                        // on the first preparation after parsing, and the length doubles once per
                        // zone rather than on every line.
                        if (dl.indirectMode && twoByteCharacters)
                        {
                            if (dl.start == dl.end) // wide sprite hack?
                              dl.dataLength = dl.dataLength * 2;

                            dl.firstChar = true;
                        }

                        // dataBit 0 makes Run fetch on the first drawn cycle.
                        dl.graphicsMode = MODE_160B; // sprite mode on
                        dl.end = dl.start + 2 * dl.dataLength;
                        dl.dataBit = 0; // can say on which pixel we are
                    }
                }
                else
                {
                    // Other entries decode four cycles per byte, so end is start plus 4 *
                    // dataLength.
                    if (readMode == 2)
                    {
                        // Under readMode 2 the palette number chooses the mode: palettes 0 and 4
                        // use 320A, and the rest take MODE_320D.
                        if (dl.palette == 0 || dl.palette == 4)
                        {
                            dl.graphicsMode = MODE_320A;
                            dl.end = dl.start + 4 * dl.dataLength;
                            // -1 makes the first fetch start at bit 7, the first of two bits per
                            // cycle.
                            dl.dataBit = -1;
                        }
                        else
                        {
                            dl.graphicsMode = MODE_320D;
                            dl.end = dl.start + 4 * dl.dataLength;
                        }
                    }
                    else if (readMode == 3)
                    {
                        dl.graphicsMode = MODE_320A;
                        dl.end = dl.start + 4 * dl.dataLength;
                        dl.dataBit = -1;
                    }
                    else
                    {
                        if (dl.indirectMode && twoByteCharacters)
                        {
                            if (dl.start == dl.end)
                              dl.dataLength = dl.dataLength * 2;

                            dl.firstChar = true;
                        }

                        dl.graphicsMode = 0;
                        dl.end = dl.start + 4 * dl.dataLength;
                        // -2 becomes 6 on the first fetch, pointing at the top two-bit pixel.
                        dl.dataBit = -2; // can say on which pixel we are
                    }
                }

                // A zero base is copied on every preparation, while a nonzero one stays fixed
                // until DisplayLists_Create resets extended entries.
                if (dl.indirectMode && dl.charSetAddress == 0)
                  dl.charSetAddress = characterSetAddress;

                // Entries starting right of the line end or left of cycle 68 need adjusting before
                // drawing.
                if ( // starts or completely ends outside
                  dl.start >= HORIZONTAL_END ||
                  dl.start < HORIZONTAL_VISIBLE)
                {
                    // cross beginning? add 256 waiting to the next line
                    if (dl.start < HORIZONTAL_VISIBLE && dl.end > HORIZONTAL_VISIBLE)
                    {
                        dl.start += 256;
                        dl.end += 256;
                    }

                    // cross end? set data pointer to an appropriate value and wait to the beginning of next line
                    if (dl.end - 256 - HORIZONTAL_VISIBLE >= 0)
                    {
                        dl.start -= 256;
                        dl.end -= 256;

                        // Only 160A and 320A positions are advanced here; the other modes keep
                        // their pointer as set at line start.
                        switch (dl.graphicsMode)
                        {
                            case MODE_160A:
                            case MODE_320A:
                                if (dl.indirectMode && twoByteCharacters)
                                {
                                    // With two-byte characters each index covers 8 cycles, so the
                                    // skip counts whole indices first.
                                    dl.dataPointer += (ushort) ((HORIZONTAL_VISIBLE - dl.start) / 8);

                                    // Remainders 1..3 skip pixels inside the first byte of a
                                    // character. 4 starts at its second byte, and 5..7 do both;
                                    // Run adds 8, so -4 begins at bit 4 and -8 at bit 0.
                                    switch ((HORIZONTAL_VISIBLE - dl.start) % 8)
                                    {
                                        case 1: dl.dataBit = -4; break;
                                        case 2: dl.dataBit = -6; break;
                                        case 3: dl.dataBit = -8; break;
                                        case 4: dl.firstChar = false; break;
                                        case 5: dl.firstChar = false;dl.dataBit = -4; break;
                                        case 6: dl.firstChar = false;dl.dataBit = -6; break;
                                        case 7: dl.firstChar = false;dl.dataBit = -8; break;
                                    }
                                }
                                else
                                {
                                    // Each byte covers 4 cycles. In the 300 to 332 case, start 44
                                    // skips (68 - 44) / 4 = 6 bytes with remainder 0, so the last
                                    // 2 of 8 bytes draw at 68..75.
                                    dl.dataPointer += (ushort) ((HORIZONTAL_VISIBLE - dl.start) / 4);

                                    switch ((HORIZONTAL_VISIBLE - dl.start) % 4)
                                    {
                                        // The target bit after Run adds 8 is 5, 3 or 1 for 320A
                                        // (two one-bit pixels per cycle) and 4, 2 or 0 for 160A
                                        // (one two-bit pixel per cycle).
                                        case 1: dl.dataBit = (dl.graphicsMode == MODE_320A) ? -3 : -4; break;
                                        case 2: dl.dataBit = (dl.graphicsMode == MODE_320A) ? -5 : -6; break;
                                        case 3: dl.dataBit = (dl.graphicsMode == MODE_320A) ? -7 : -8; break;
                                    }
                                }
                                break;
                        }
                    }
                }

                // Entries that stay entirely off the line are added too. Run's range check never
                // draws them, and they drop out once horizontalPos reaches their end.
                scanLineDL.Add(dl);
            }
        }

        /// <summary>
        /// Each iteration is one horizontal position. Line setup, drawing, output and end-of-line
        /// bookkeeping happen in that order. Any pending register write is applied only after the
        /// whole batch.
        /// </summary>
        public void Run(int cycles)
        {
          for (; cycles > 0; cycles--)
          {
            // On lines that are not visible, only the position counters advance, so lists are
            // neither parsed nor drawn.
            if (visible)
            {
                if (horizontalPos == HORIZONTAL_BLANK)
                {
                    // start of line

                    lineBufferPos = 0;

                    if (verticalPos == VERTICAL_VISIBLE_START - 1)
                    {
                        displayListListPointer = displayListListAddress;
                        displayListOffset = 0;
                        writeMode = false;
                    }

                    // Offset 0 means the previous zone has ended, or the frame just restarted, so
                    // a new header is read; otherwise the current zone moves down a line.
                    if (displayListOffset == 0)
                        DisplayLists_Create();       // start of display list
                    else
                        DisplayLists_NewLine(); // start of subsequent scanline
                    
                    // Direct data starts at dataAddress plus offset * 256, so address 0xA000 on
                    // offset 3 reads from 0xA300. Indirect entries start at their index list, and
                    // the offset is added to the character base instead.
                    for (int i = 0; i < displayLists; i++)
                    {
                        DisplayList dl = displayList[i];

                        if (dl.indirectMode)
                          dl.dataPointer = dl.dataAddress;
                        else
                          dl.dataPointer = (ushort) (dl.dataAddress + displayListOffset * 256);
                    }
                }
                else if (drawable && horizontalPos >= HORIZONTAL_VISIBLE)
                {
                  if (horizontalPos == HORIZONTAL_VISIBLE)
                    DisplayLists_PrepareDraw();

                  // 0 is the background slot, so a cycle no entry paints shows BACKGRND.
                  int read_color = 0;
                  int write_color = 0;

                  for (int i = 0; i < scanLineDL.Count; i++)
                  {
                    DisplayList dl = scanLineDL[i];

                    // Entries are active on cycles start..end-1. Reaching end removes the entry,
                    // and the index steps back so the next entry is not skipped.
                    if (horizontalPos < dl.start || horizontalPos > dl.end)
                        continue;

                    if (horizontalPos == dl.end)
                    {
                        scanLineDL.RemoveAt(i);
                        i--;
                        continue;
                    }

                    switch (dl.graphicsMode)
                    {
                        // Each byte yields four two-bit pixels from bits 7-6 down to 1-0, each
                        // filling both screen pixels of a cycle. Value 3 on palette 2 gives slot 3
                        // + 6 = 9, which is P2C3.
                        case MODE_160A:
                            if (dl.dataBit < 0) // load new data
                            {
                                if (dl.indirectMode)
                                {
                                    // -2 becomes 6 for a normal start, and -4, -6 or -8 become 4,
                                    // 2 or 0 after a left-edge skip.
                                    dl.dataBit = 8 + dl.dataBit;

                                    // For indirect entries the byte at dataPointer is a character
                                    // index into the page at charSetAddress plus offset * 256.
                                    byte pointer_lo = memory.cell[dl.dataPointer];

                                    if (twoByteCharacters)
                                    {
                                      // First use of an index reads character byte index, the
                                      // second reads index + 1 and only then moves to the next
                                      // index. Both reads honour the holey mask.
                                      if (dl.firstChar)
                                      {
                                        int address = dl.charSetAddress + pointer_lo +
                                                      displayListOffset * 256;

                                        // The mask is tested on the character address here, so
                                        // holes apply to character data in this path.
                                        if (address >= 0x8000 && (address & holyDMAMask) != 0)
                                          dl.dataValue = 0;
                                        else
                                          dl.dataValue = memory.cell[address];

                                        dl.firstChar = false;
                                      }
                                      else
                                      {
                                        int address = dl.charSetAddress + pointer_lo + 1 +
                                                      displayListOffset * 256;

                                        if (address >= 0x8000 && (address & holyDMAMask) != 0)
                                          dl.dataValue = 0;
                                        else
                                          dl.dataValue = memory.cell[address];

                                        dl.dataPointer++;
                                        dl.firstChar = true;
                                      }
                                    }
                                    else
                                    {
                                      // With single-byte characters every index yields one byte
                                      // and the pointer moves at once.
                                      dl.dataValue = memory.cell[dl.charSetAddress + pointer_lo +
                                                             displayListOffset * 256];
                                      dl.dataPointer++;
                                    }
                                }
                                else
                                {
                                    dl.dataBit = 8 + dl.dataBit;

                                    if (dl.dataPointer >= 0x8000 && (dl.dataPointer & holyDMAMask) != 0)
                                      dl.dataValue = 0;
                                    else
                                      dl.dataValue = memory.cell[dl.dataPointer];

                                    dl.dataPointer++;
                                }
                            }

                            int val = dl.dataValue >> dl.dataBit & 3;

                            if (val != 0)
                            {
                              read_color = val + dl.palette * 3;
                              write_color = read_color;
                            }

                            dl.dataBit -= 2;
                            break;

                        // Each byte covers two cycles. The top half is drawn first and the bottom
                        // half on the next cycle, with dataBit going 8, 4, then 0 to request the
                        // next fetch.
                        case MODE_160B:
                            if (dl.dataBit == 0) // load new data
                            {
                                if (dl.indirectMode)
                                {
                                    dl.dataBit = 8 + dl.dataBit;

                                    byte pointer_lo = memory.cell[dl.dataPointer];

                                    if (twoByteCharacters)
                                    {
                                      if (dl.firstChar)
                                      {
                                        dl.dataValue = memory.cell[dl.charSetAddress +
                                          pointer_lo + displayListOffset * 256];

                                        dl.firstChar = false;
                                      }
                                      else
                                      {
                                        dl.dataValue = memory.cell[dl.charSetAddress
                                          + pointer_lo + 1 + displayListOffset * 256];

                                        dl.dataPointer++;
                                        dl.firstChar = true;
                                      }
                                    }
                                    else
                                    {
                                      dl.dataValue = memory.cell[dl.charSetAddress +
                                        pointer_lo + displayListOffset * 256];
                                      dl.dataPointer++;
                                    }
                                }
                                else
                                {
                                    dl.dataBit = 8 + dl.dataBit;

                                    if (dl.dataPointer >= 0x8000 && (dl.dataPointer & holyDMAMask) != 0)
                                      dl.dataValue = 0;
                                    else
                                      dl.dataValue = memory.cell[dl.dataPointer];

                                    dl.dataPointer++;
                                }
                            }

                            // The chosen color comes from bits 7-6, and bits 3-2 pick one of four
                            // palettes in the half chosen by palette bit 0x04. Byte 0xC8 on
                            // palette 5 gives color 3 in palette 4 + 2 = 6, slot 21, which is
                            // P6C3.
                            if (dl.dataBit == 8)
                            {
                              int f = (dl.dataValue >> 6);

                              if (f != 0)
                              {
                                read_color = f + ((dl.palette & 0x04) + ((dl.dataValue >> 2) & 03)) * 3;
                                write_color = read_color;
                              }

                              dl.dataBit = 4;
                            }
                            else
                            {
                              // The second cycle uses color bits 5-4 and palette bits 1-0 of the
                              // same byte.
                              int f = (dl.dataValue >> 4) & 3;

                              if (f != 0)
                              {
                                  read_color = f + ((dl.palette & 0x04) + ((dl.dataValue) & 03)) * 3;
                                  write_color = read_color;
                              }

                              dl.dataBit = 0;
                            }
                            break;

                        // One bit per screen pixel, two per cycle and four cycles per byte. A set
                        // bit paints color 2 of the entry's palette, so palette 1 paints slot 5,
                        // P1C2, and a clear bit leaves the earlier value.
                        case MODE_320A:
                            if (dl.dataBit < 0) // load new data
                            {
                                if (dl.indirectMode)
                                {
                                    dl.dataBit = 8 + dl.dataBit;

                                    byte pointer_lo = memory.cell[dl.dataPointer];

                                    dl.dataValue = memory.cell[dl.charSetAddress +
                                      pointer_lo + displayListOffset * 256];

                                    dl.dataPointer++;
                                }
                                else
                                {
                                    dl.dataBit = 8 + dl.dataBit;

                                    if (dl.dataPointer >= 0x8000 && (dl.dataPointer & holyDMAMask) != 0)
                                      dl.dataValue = 0;
                                    else
                                      dl.dataValue = memory.cell[dl.dataPointer];

                                    dl.dataPointer++;
                                }
                            }

                            // The two pixels are tested separately, so read_color and write_color
                            // can differ within one cycle in this mode.
                            if ((dl.dataValue >> dl.dataBit & 1) != 0) // first pixel
                              read_color = dl.palette*3 + 2;

                            dl.dataBit--;

                            if ((dl.dataValue >> dl.dataBit & 1) != 0) // second pixel
                              write_color = dl.palette*3 + 2;

                            dl.dataBit--;

                            break;

                        // Both modes cover two cycles per byte, and dataBit 8 or 4 marks which
                        // half of the byte is being drawn.
                        case MODE_320B:
                        case MODE_320C:
                            if (dl.dataBit == 0) // load new data
                            {
                                dl.dataBit = 8 + dl.dataBit;

                                if (dl.dataPointer >= 0x8000 && (dl.dataPointer & holyDMAMask) != 0)
                                  dl.dataValue = 0;
                                else
                                  dl.dataValue = memory.cell[dl.dataPointer];

                                dl.dataPointer++;
                            }

                            if (dl.dataBit == 8)
                            {
                                if (dl.graphicsMode == MODE_320B)
                                {
                                  // Each pixel's color number joins two separated bits: the first
                                  // pixel uses bits 7 and 3, the second bits 6 and 2. Byte 0x88
                                  // gives 2 + 1 = 3 for the first pixel and 0 for the second,
                                  // which then keeps the earlier value.
                                  int f = (dl.dataValue >> 6 & 0x02) + (dl.dataValue >> 3 & 0x01);
                                  if (f != 0)
                                    read_color = f + dl.palette*3;

                                  f = (dl.dataValue >> 5 & 0x02) + (dl.dataValue >> 2 & 0x01);
                                  if (f != 0)
                                    write_color = f + dl.palette*3;
                                }
                                else
                                {
                                    // Bits 7 and 6 each switch on one pixel in color 2. The
                                    // palette is palette bit 0x04 plus bits 3-2, so byte 0xC4 on
                                    // palette 0 paints both pixels from palette 1, slot 5.
                                    if ((dl.dataValue & 0x80) != 0) // first pixel
                                      read_color = ((dl.palette & 0x04) + ((dl.dataValue >> 2) & 03))*3 + 2;

                                    if ((dl.dataValue & 0x40) != 0) // second pixel
                                      write_color = ((dl.palette & 0x04) + ((dl.dataValue >> 2) & 03))*3 + 2;
                                }

                                dl.dataBit = 4;
                            }
                            else
                            {
                                if (dl.graphicsMode == MODE_320B)
                                {
                                  // Second cycle of 320B: the first pixel uses bits 5 and 1, the
                                  // second bits 4 and 0.
                                  int f = (dl.dataValue >> 4 & 0x02) + (dl.dataValue >> 1 & 0x01);
                                  if (f != 0)
                                    read_color = f + dl.palette*3;
                                  f = (dl.dataValue >> 3 & 0x02) + (dl.dataValue & 0x01);
                                  if (f != 0)
                                    write_color = f + dl.palette*3;
                                }
                                else
                                {
                                    // Second cycle of 320C: bits 5 and 4 switch pixels on, and
                                    // bits 1-0 replace bits 3-2 in choosing the palette.
                                    if ((dl.dataValue & 0x20) != 0) // first pixel
                                      read_color = ((dl.palette & 0x04) + (dl.dataValue & 03))*3 + 2;

                                    if ((dl.dataValue & 0x10) != 0) // second pixel
                                      write_color = ((dl.palette & 0x04) + (dl.dataValue & 03))*3 + 2;
                                }

                                dl.dataBit = 0;
                            }
                            break;
                    }
                  }

                  // surfacePos is negative for the first drawable line of a frame. Its two pixels
                  // are skipped by advancing the position alone.
                  if (display.surfacePos >= 0)
                  {
                    // This word was written at the same cycle of the previous line, so the surface
                    // receives last line's composition while the current one is being built.
                    ushort c = lineBuffer[lineBufferPos];

                    int val1 = c & 0xFF;
                    int val2 = c >> 8;

                    // Consecutive pixels of the same slot reuse lastColor without indexing color
                    // again.
                    if (val1 != lastColorValue)
                    {
                      lastColor = color[val1];
                      lastColorValue = val1;
                    }

                    display.activeSurface[display.surfacePos] = lastColor;
                    display.surfacePos++;

                    if (val2 != lastColorValue)
                    {
                      lastColor = color[val2];
                      lastColorValue = val2;
                    }

                      display.activeSurface[display.surfacePos] = lastColor;
                      display.surfacePos++;
                  }
                  else
                    display.surfacePos += 2;

                  // Stored for output on the next line; the first pixel goes in the low byte and
                  // the second in the high byte.
                  lineBuffer[lineBufferPos++] = (ushort) (read_color + (write_color << 8));
                }
            }

            horizontalPos++;

            // The line wraps at cycle 228. Everything below is decided once per line, for the line
            // that is about to start.
            if (horizontalPos == HORIZONTAL_END)
            {
                horizontalPos = 0;
                verticalPos++;

                // Releases a stall that a honoured WSYNC write started, exactly at the line
                // boundary.
                if (wsync)
                {
                    wsync = false;
                    device.cpu.ChangeState(32);
                }

                // One line before drawing starts, artifacting runs over the surface as it stands,
                // the finished frame, and only then is display.Reset called.
                if (verticalPos == VERTICAL_DRAWABLE_START - 1)
                {
                    if (artifacting)
                      display.ApplyArtifacting(
                        artifactingMin * SCREEN_WIDTH,artifactingMax * SCREEN_WIDTH,2,false);

                    display.Reset();
                    // A start of -SCREEN_WIDTH makes the early drawable line spend all 160 cycles
                    // times 2 pixels off-surface. The next line's output of its composition then
                    // lands at surface offset 0.
                    display.surfacePos = -SCREEN_WIDTH;
                }

                if (verticalPos >= VERTICAL_VISIBLE_START - 1 && verticalPos < VERTICAL_VISIBLE_END - 2) // visible
                {
                    visible = enabled && enabled_DMA;
                    drawable = verticalPos >= VERTICAL_DRAWABLE_START - 1 && verticalPos < VERTICAL_DRAWABLE_END;
                }
                else
                    visible = false;

                if (verticalPos == VERTICAL_VISIBLE_END && forceDLI)
                    device.cpu.ChangeState(8);

                // Frame wrap. Light-gun scanning restarts here, so a new burst can happen in the
                // next frame.
                if (verticalPos == VERTICAL_LINES)
                {
                    verticalPos = 0;

                    lightGunCounter = 0;
                    lightGunDetectedColumn = -1;
                }
            }
          }

          // Register effects are delayed to the end of the batch, so a color write lands on the
          // line being drawn when the batch ends, not mid-batch.
          if (registerLocation != int.MaxValue)
            RegisterUpdateCheck();
        }

        // snapshot

        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(registerLocation);
            snapshot.Write(this.verticalPos);
            snapshot.Write(this.horizontalPos);
            snapshot.Write(this.visible);
            snapshot.Write(this.drawable);
            snapshot.Write(this.wsync);
            snapshot.Write(this.enabled);
            snapshot.Write(this.enabled_DMA);
            snapshot.Write(this.transparentMode);
            snapshot.Write(this.characterSetAddress);
            snapshot.Write(this.twoByteCharacters);
            snapshot.Write(this.writeMode);
            snapshot.Write(this.readMode);
            snapshot.Write(this.displayListListAddress);
            snapshot.Write(this.displayListListPointer);
            snapshot.Write(this.displayListAddress);
            snapshot.Write(this.displayListHeight);
            snapshot.Write(this.displayListOffset);
            snapshot.Write(this.holyDMAMask);
            snapshot.Write(this.displayLists);

            // Slots past displayLists are not saved because they are overwritten before use.
            for (int i = 0; i < this.displayLists; i++)
            {
                DisplayList dl = displayList[i];

                snapshot.Write(dl.extended);
                snapshot.Write(dl.dataAddress);
                snapshot.Write(dl.dataLength);
                snapshot.Write(dl.dataPointer);
                snapshot.Write(dl.dataBit);
                snapshot.Write(dl.dataValue);
                snapshot.Write(dl.start);
                snapshot.Write(dl.end);
                snapshot.Write(dl.graphicsMode);
                snapshot.Write(dl.palette);
                snapshot.Write(dl.writeMode);
                snapshot.Write(dl.indirectMode);
                snapshot.Write(dl.charSetAddress);
                snapshot.Write(dl.firstChar);

                // Each slot records whether it is still in scanLineDL. Because PrepareDraw adds by
                // slot order and removal keeps order, re-adding flagged slots by index rebuilds
                // the same list.
                bool listedInScanLine = false;

                for (int j = 0; j < this.scanLineDL.Count; j++)
                    if (this.scanLineDL[j] == dl)
                    {
                        listedInScanLine = true;
                        break;
                    }

                snapshot.Write(listedInScanLine);
            }

            // Colors are saved as register bytes; SetSnapshot resolves them through the palette
            // again.
            for (int i = 0; i < COLORS; i++)
                snapshot.Write(this.colorIndex[i]);

            // The line buffer is saved because the next line's output comes from it.
            snapshot.Write(this.lineBuffer);
            snapshot.Write(this.lineBufferPos);

            // Save and restore must see the same controller type, or every later read is
            // misaligned.
            if (device.controller.type == Controller.Type.LIGHTGUN)
            {
                snapshot.Write(this.lightGunCounter);
                snapshot.Write(this.lightGunDetectedColumn);
            }

            return true;
        }

        /// <summary>
        /// Reads fields in exactly the order GetSnapshot wrote them. It rebuilds scanLineDL and the
        /// color table from the saved flags and register bytes.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            this.registerLocation = snapshot.ReadUInt();
            this.verticalPos = snapshot.ReadInt();
            this.horizontalPos = snapshot.ReadInt();
            this.visible = snapshot.ReadBoolean();
            this.drawable = snapshot.ReadBoolean();
            this.wsync = snapshot.ReadBoolean();
            this.enabled = snapshot.ReadBoolean();
            this.enabled_DMA = snapshot.ReadBoolean();
            this.transparentMode = snapshot.ReadBoolean();
            this.characterSetAddress = snapshot.ReadUShort();
            this.twoByteCharacters = snapshot.ReadBoolean();
            this.writeMode = snapshot.ReadBoolean();
            this.readMode = snapshot.ReadInt();
            this.displayListListAddress = snapshot.ReadUShort();
            this.displayListListPointer = snapshot.ReadUShort();
            this.displayListAddress = snapshot.ReadUShort();
            this.displayListHeight = snapshot.ReadInt();
            this.displayListOffset = snapshot.ReadUShort();
            this.holyDMAMask = snapshot.ReadInt();
            this.displayLists = snapshot.ReadInt();
            // Cleared before slots are read so the flags below rebuild the active list from
            // scratch.
            this.scanLineDL.Clear();

            for (int i = 0; i < this.displayLists; i++)
            {
                DisplayList dl = this.displayList[i];

                dl.extended = snapshot.ReadBoolean();
                dl.dataAddress = snapshot.ReadUShort();
                dl.dataLength = snapshot.ReadInt();
                dl.dataPointer = snapshot.ReadUShort();
                dl.dataBit = snapshot.ReadInt();
                dl.dataValue = snapshot.ReadByte();
                dl.start = snapshot.ReadInt();
                dl.end = snapshot.ReadInt();
                dl.graphicsMode = snapshot.ReadInt();
                dl.palette = snapshot.ReadInt();
                dl.writeMode = snapshot.ReadBoolean();
                dl.indirectMode = snapshot.ReadBoolean();
                dl.charSetAddress = snapshot.ReadUShort();
                dl.firstChar = snapshot.ReadBoolean();

                if (snapshot.ReadBoolean())
                  this.scanLineDL.Add(dl);
            }

            for (int i = 0; i < COLORS; i++)
            {
                this.colorIndex[i] = snapshot.ReadByte();
                // Colors are resolved through the current display.palette rather than stored
                // directly.
                this.color[i] = this.display.palette[this.colorIndex[i]];
            }

            snapshot.ReadUShorts(this.lineBuffer);
            this.lineBufferPos = snapshot.ReadInt();


            if (device.controller.type == Controller.Type.LIGHTGUN)
            {
                this.lightGunCounter = snapshot.ReadInt();
                this.lightGunDetectedColumn = snapshot.ReadInt();
            }

            return true;
        }

        /// <summary>
        /// Fills status rows for a debugger, setting Status when a value differs from checkState.
        /// It then lists the frame's display-list-list headers. The first 16 rows are written by
        /// index, so the caller must supply at least that many.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, MARIA_2 checkState)
        {
            int index = 0;

            dataBlock[index].Data = "Enabled";
            dataBlock[index].Value = enabled ? "Yes" : "No";
            dataBlock[index].Status = (checkState != null && enabled != checkState.enabled);
            // Rows with null Data act as separators between groups.
            dataBlock[++index].Data = null;

            dataBlock[++index].Data = "Frame";
            dataBlock[index].Value = display.counter.ToString();
            dataBlock[index].Status = (checkState != null && display.counter != checkState.display.counter);

            dataBlock[++index].Data = "Scan Y";
            dataBlock[index].Value = verticalPos.ToString();
            dataBlock[index].Status = (checkState != null && verticalPos != checkState.verticalPos);

            dataBlock[++index].Data = "Scan X";
            dataBlock[index].Value = horizontalPos.ToString();
            dataBlock[index].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

            dataBlock[++index].Data = "Screen Y";
            // Screen coordinates are beam positions relative to the drawable origin, so they are
            // negative before the band starts.
            dataBlock[index].Value = (verticalPos - VERTICAL_DRAWABLE_START).ToString();
            dataBlock[index].Status = (checkState != null && verticalPos != checkState.verticalPos);

            dataBlock[++index].Data = "Screen X";
            dataBlock[index].Value = (horizontalPos - HORIZONTAL_DRAWABLE).ToString();
            dataBlock[index].Status = (checkState != null && horizontalPos != checkState.horizontalPos);

            dataBlock[++index].Data = null;
            dataBlock[++index].Data = "DMA";
            dataBlock[index].Value = enabled_DMA ? "On" : "Off";
            dataBlock[index].Status = (checkState != null && enabled_DMA != checkState.enabled_DMA);
            dataBlock[++index].Data = "Transparency";
            dataBlock[index].Value = transparentMode ? "On" : "Off";
            dataBlock[index].Status = (checkState != null && transparentMode != checkState.transparentMode);

            dataBlock[++index].Data = null;
            dataBlock[++index].Data = "CharSet Address";
            dataBlock[index].Value = "$" + characterSetAddress.ToString("X4");
            dataBlock[index].Status = (checkState != null && characterSetAddress != checkState.characterSetAddress);

            dataBlock[++index].Data = "Two-byte chars";
            dataBlock[index].Value = twoByteCharacters ? "On" : "Off";
            dataBlock[index].Status = (checkState != null && twoByteCharacters != checkState.twoByteCharacters);

            dataBlock[++index].Data = null;
            dataBlock[++index].Data = "DLL Address";
            dataBlock[index].Value = "$" + displayListListAddress.ToString("X4");
            dataBlock[index].Status = (checkState != null && displayListListAddress != checkState.displayListListAddress);

            dataBlock[++index].Data = null;

            // Walks headers from the list address without touching the live pointer. The first
            // label is 15 - 40 = -25 with default settings, and each row is prefixed with "> "
            // when it is the entry the live pointer has just read.
            if (enabled_DMA && displayListListAddress != 0)
            {
                // we will list instructions from this frame:
                int y = VERTICAL_VISIBLE_START;
                uint address = displayListListAddress;

                while (y < VERTICAL_LINES)
                {
                    byte header = memory.ReadByte(address++);
                    ushort dl_address = (ushort) (memory.ReadByte(address++) * 256 + memory.ReadByte(address++));

                    string data = (y - VERTICAL_DRAWABLE_START).ToString();
                    string value = dl_address.ToString("X4");

                    if (BitLogic.IsSet(0x40,header))
                      data += " (H16)";
                    if (BitLogic.IsSet(0x20,header))
                      data += " (H8)";

                    // Compares after reading all three bytes, which matches the live pointer just
                    // after DisplayLists_Create consumed this header.
                    data = (address == displayListListPointer ? "> " : "  ") + data;

                    // resize if needed:

                    if (dataBlock.Count == ++index)
                    {
                        DataValue dV = new DataValue();
                        dV.Status = false;
                        dataBlock.Add(dV);
                    }

                    dataBlock[index].Data = data;
                    dataBlock[index].Value = value;
                    // Status marks headers with bit 0x80 set, those that request CPU state 8.
                    dataBlock[index].Status = BitLogic.IsSet(0x80,header);

                    // Header 0x87 advances 8 lines. The walk ends once the 262-line frame is
                    // covered, however many headers that takes.
                    y += (header & 0x0F) + 1;
                }
            }

            // Rows left over from a longer earlier listing are removed.
            while (dataBlock.Count > index + 1)
                dataBlock.RemoveAt(index + 1);

            return true;
        }

        /// <summary>
        /// Appends 64 * 11 + 16 = 720 blank rows, enough for 6 zone rows plus 11 rows per slot. It
        /// overwrites from index 0 and trims the rest, so existing rows are reused and extras
        /// dropped.
        /// </summary>
        public bool GetDisplayList(List<DataValue> dataBlock, MARIA_2 checkState)
        {
            for (int i = 0; i < DISPLAY_LISTS * 11 + 16; i++)
            {
              DataValue value = new DataValue();
              value.Status = false;
              dataBlock.Add(value);
            }

            int index = 0;

            dataBlock[index].Data = "";
            dataBlock[index].Value = "";

            if (enabled_DMA && displayListListAddress != 0)
            {
                dataBlock[index].Data = "DLL Location";
                // Subtracting 3 steps back over the header just read, to where the current zone's
                // entry begins.
                dataBlock[index].Value = "$" + (displayListListPointer - 3).ToString("X4");
                dataBlock[index].Status =
                  (checkState != null && displayListListPointer != checkState.displayListListPointer);

                dataBlock[++index].Data = "DL Location";
                dataBlock[index].Value = "$" + displayListAddress.ToString("X4");
                dataBlock[index].Status = (checkState != null && displayListAddress != checkState.displayListAddress);

                dataBlock[++index].Data = "Current line";
                // The zero-based line within the zone over its line count; height 7 with offset 5
                // shows "2 / 8".
                dataBlock[index].Value = (displayListHeight - displayListOffset) + " / " + (displayListHeight + 1);
                dataBlock[index].Status = (checkState != null && displayListHeight != checkState.displayListHeight);
                dataBlock[++index].Data = null;

                dataBlock[++index].Data = "Holey DMA16";
                dataBlock[index].Value = ((holyDMAMask & 0x1000) == 0x1000) ? "On" : "Off";
                dataBlock[index].Status = (checkState != null && holyDMAMask != checkState.holyDMAMask);

                dataBlock[++index].Data = "Holey DMA8";
                dataBlock[index].Value = ((holyDMAMask & 0x0800) == 0x0800) ? "On" : "Off";
                dataBlock[index].Status = (checkState != null && holyDMAMask != checkState.holyDMAMask);

                // Per-entry rows appear only when checkState is given, because each compares with
                // the same slot in checkState.
                if (checkState != null)
                    for (int i = 0; i < displayLists; i++)
                    {
                        DisplayList dl = displayList[i];
                        DisplayList dl2 = checkState.displayList[i];

                        dataBlock[++index].Data = null;
                        dataBlock[++index].Data = dl.extended ? "Extended" : "Normal";
                        dataBlock[index].Value = dl.indirectMode ? "Indirect" : "";
                        dataBlock[index].Status = true;
                        dataBlock[++index].Data = "Data Address";
                        dataBlock[index].Value = "$" + dl.dataAddress.ToString("X4");
                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "Data Length";
                        dataBlock[index].Value = dl.dataLength.ToString();
                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "Data Pointer";
                        dataBlock[index].Value = "$" + dl.dataPointer.ToString("X4");
                        dataBlock[index].Status = (dl.dataPointer != dl2.dataPointer);
                        dataBlock[++index].Data = "Value";
                        dataBlock[index].Value = Text.ToBinary(dl.dataValue, "11111111");
                        dataBlock[index].Status = (dl.dataValue != dl2.dataValue);
                        dataBlock[++index].Data = "Start";
                        dataBlock[index].Value = dl.start.ToString();
                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "Width";
                        dataBlock[index].Value = (dl.end - dl.start).ToString();
                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "GFX mode";

                        switch (dl.graphicsMode)
                        {
                            case 0:
                                dataBlock[index].Value = "160A";
                                break;
                            case 1:
                                dataBlock[index].Value = "160B";
                                break;
                            case 2:
                                dataBlock[index].Value = "320A";
                                break;
                            case 3:
                                dataBlock[index].Value = "320B";
                                break;
                            case 4:
                                dataBlock[index].Value = "320C";
                                break;
                            case 5:
                                dataBlock[index].Value = "320D";
                                break;
                        }

                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "Palette";
                        dataBlock[index].Value = dl.palette.ToString();
                        dataBlock[index].Status = false;
                        dataBlock[++index].Data = "Colors";
                        // The three colors of the entry's palette, slots palette*3 + 1..3, shown
                        // as two-digit palette indices from display.GetColorIndex.
                        dataBlock[index].Value =
                            this.display.GetColorIndex(color[dl.palette * 3 + 1]).ToString("X2") + " " +
                            this.display.GetColorIndex(color[dl.palette * 3 + 2]).ToString("X2") + " " +
                            this.display.GetColorIndex(color[dl.palette * 3 + 3]).ToString("X2");
                        dataBlock[index].Status = (dl.palette != dl2.palette);
                    }
            }

            while (dataBlock.Count > index + 1)
                dataBlock.RemoveAt(index + 1);

            return true;
        }

        /// <summary>
        /// Adds the register name to each disassembled line whose first hex value after " $" equals
        /// one of the addresses 32..63; other values leave the comment unchanged.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int j = 0; j < programCode.Count; j++)
            {
                ProgramLine p = programCode[j];

                uint val = (uint) Text.FindHex(p.Instruction, " $");

                switch (val)
                {
                    case BACKGRND:
                        p.Comment += "; BACKGRND";
                        break;
                    case P0C1:
                        p.Comment += "; P0C1";
                        break;
                    case P0C2:
                        p.Comment += "; P0C2";
                        break;
                    case P0C3:
                        p.Comment += "; P0C3";
                        break;
                    case WSYNC:
                        p.Comment += "; WSYNC";
                        break;
                    case P1C1:
                        p.Comment += "; P1C1";
                        break;
                    case P1C2:
                        p.Comment += "; P1C2";
                        break;
                    case P1C3:
                        p.Comment += "; P1C3";
                        break;
                    case MSTAT:
                        p.Comment += "; MSTAT";
                        break;
                    case P2C1:
                        p.Comment += "; P2C1";
                        break;
                    case P2C2:
                        p.Comment += "; P2C2";
                        break;
                    case P2C3:
                        p.Comment += "; P2C3";
                        break;
                    case DPPH:
                        p.Comment += "; DPPH";
                        break;
                    case P3C1:
                        p.Comment += "; P3C1";
                        break;
                    case P3C2:
                        p.Comment += "; P3C2";
                        break;
                    case P3C3:
                        p.Comment += "; P3C3";
                        break;
                    case DPPL:
                        p.Comment += "; DPPL";
                        break;
                    case P4C1:
                        p.Comment += "; P4C1";
                        break;
                    case P4C2:
                        p.Comment += "; P4C2";
                        break;
                    case P4C3:
                        p.Comment += "; P4C3";
                        break;
                    case CHARBASE:
                        p.Comment += "; CHARBASE";
                        break;
                    case P5C1:
                        p.Comment += "; P5C1";
                        break;
                    case P5C2:
                        p.Comment += "; P5C2";
                        break;
                    case P5C3:
                        p.Comment += "; P5C3";
                        break;
                    case OFFSET:
                        p.Comment += "; OFFSET";
                        break;
                    case P6C1:
                        p.Comment += "; P6C1";
                        break;
                    case P6C2:
                        p.Comment += "; P6C2";
                        break;
                    case P6C3:
                        p.Comment += "; P6C3";
                        break;
                    case CTRL:
                        p.Comment += "; CTRL";
                        break;
                    case P7C1:
                        p.Comment += "; P7C1";
                        break;
                    case P7C2:
                        p.Comment += "; P7C2";
                        break;
                    case P7C3:
                        p.Comment += "; P7C3";
                        break;
                }
            }
        }
    }


}
