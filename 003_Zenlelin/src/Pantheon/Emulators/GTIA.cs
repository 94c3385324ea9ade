/*
 * Emulates a graphics chip for Atari devices. It decodes 32 registers repeated across a 256-byte
 * memory window, tracks player and missile state, collisions and triggers, and turns playfield
 * color indices plus players and missiles into screen pixels. Writes take two steps:
 * Memory_Writing records the address, then RegisterUpdateCheck reads the stored byte and updates
 * positions, sizes, graphics, colors and mode flags. Reads go through Memory_Reading, which stores
 * collision, trigger, PAL or console values into memory at the address being read. Run is called
 * once per horizontal clock; it advances the beam counters, fires ANTIC's per-frame hooks and,
 * inside the drawable window, writes two pixels per clock after applying the priority rules.
 * GameStarted reads the program's Graphics settings to size the Display and set flags on this
 * object and on ANTIC, and the snapshot pair saves and restores register state in a fixed order.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    /// <summary>
    /// All video state lives in public fields so ANTIC and the device can read and set it directly.
    /// One instance serves one device, and the constructor hands this instance's Display to that
    /// device.
    /// </summary>
    public class GTIA
    {
        #region GTIA Register List

        //Write-only registers
        public const uint HPOSP0 = 0;      //Horizontal position of player 0
        public const uint HPOSP1 = 1;      //Horizontal position of player 1
        public const uint HPOSP2 = 2;      //Horizontal position of player 2
        public const uint HPOSP3 = 3;      //Horizontal position of player 3
        public const uint HPOSM0 = 4;      //Horizontal position of missile 0                                             
        public const uint HPOSM1 = 5;      //Horizontal position of missile 1
        public const uint HPOSM2 = 6;      //Horizontal position of missile 2
        public const uint HPOSM3 = 7;      //Horizontal position of missile 3
        public const uint SIZEP0 = 8;      //Size of player 0
        public const uint SIZEP1 = 9;      //Size of player 1
        public const uint SIZEP2 = 10;     //Size of player 2
        public const uint SIZEP3 = 11;     //Size of player 3
        public const uint SIZEM = 12;      //Size of all missiles
        public const uint GRAFP0 = 13;     //Graphics data for player 0
        public const uint GRAFP1 = 14;     //Graphics data for player 1
        public const uint GRAFP2 = 15;     //Graphics data for player 2
        public const uint GRAFP3 = 16;     //Graphics data for player 3
        public const uint GRAFM = 17;      //Graphics data for missiles 0-3
        public const uint COLPM0 = 18;     //Color of player 0
        public const uint COLPM1 = 19;     //Color of player 1
        public const uint COLPM2 = 20;     //Color of player 2
        public const uint COLPM3 = 21;     //Color of player 3
        public const uint COLPF0 = 22;     //Color of playfield 0
        public const uint COLPF1 = 23;     //Color of playfield 1
        public const uint COLPF2 = 24;     //Color of playfield 2
        public const uint COLPF3 = 25;     //Color of playfield 3
        public const uint COLBK = 26;      //Color of playfield background
        public const uint PRIOR = 27;      //Priority selection
        /// <summary>
        /// Only Disassemble uses VDELAY; RegisterUpdateCheck has no case for it, so writes to this
        /// offset change no state here.
        /// </summary>
        public const uint VDELAY = 28;     //Delays vertical drawing of player/missiles by one scan line if set
        public const uint GRACTL = 29;     //Graphics mode control: 1-missile DMA, 2-player DMA, 4-latch triggers
        public const uint HITCLR = 30;     //Clears all missile/player collisions
        /// <summary>
        /// Its value, 31, also serves as the offset mask in Memory_Reading, RegisterUpdateCheck and
        /// Disassemble, which is why every register offset lies in 0–31.
        /// </summary>
        public const uint CONSOL = 31;     //Console Switch and speaker control

        //Read-only registers
        public const uint M0PF = 0;        //Missile 0 to playfield collisions
        /// <summary>
        /// Read offsets 0–20 share their values with the write offsets above. The two sets are told
        /// apart only by access direction: Memory_Reading serves reads and RegisterUpdateCheck
        /// serves writes.
        /// </summary>
        public const uint M1PF = 1;        //Missile 1 to playfield collisions
        public const uint M2PF = 2;       //Missile 2 to playfield collisions
        public const uint M3PF = 3;       //Missile 3 to playfield collisions
        public const uint P0PF = 4;       //Player 0 to playfield collisions
        public const uint P1PF = 5;       //Player 1 to playfield collisions
        public const uint P2PF = 6;       //Player 2 to playfield collisions
        public const uint P3PF = 7;       //Player 3 to playfield collisions
        public const uint M0PL = 8;       //Missile 0 to player collisions
        public const uint M1PL = 9;       //Missile 1 to player collisions
        public const uint M2PL = 10;      //Missile 2 to player collisions
        public const uint M3PL = 11;      //Missile 3 to player collisions
        public const uint P0PL = 12;      //Player 0 to player collisions
        public const uint P1PL = 13;      //Player 1 to player collisions
        public const uint P2PL = 14;      //Player 2 to player collisions
        public const uint P3PL = 15;      //Player 3 to player collisions
        /// <summary>
        /// Trigger reads return 0 while a button is pressed, or latched when latching is on, and 1
        /// otherwise.
        /// </summary>
        public const uint TRIG0 = 16;      //State of the fire button trigger for joystick 0
        public const uint TRIG1 = 17;      //State of the fire button trigger for joystick 1
        public const uint TRIG2 = 18;      //State of the fire button trigger for joystick 2
        public const uint TRIG3 = 19;      //State of the fire button trigger for joystick 3
        public const uint PAL = 20;        //Reports PAL or NTSC information

        #endregion

        /// <summary>
        /// Horizontal clocks per scan line; Run wraps horizontalPos to 0 when it reaches this
        /// count. Among the horizontal constants, only this one drives timing in this class, and
        /// HORIZONTAL_SYNC_END is used as the PAL read value on non-PAL setups.
        /// </summary>
        public const int HORIZONTAL_LINE = 228;
        public const int HORIZONTAL_SYNC_START = 0;
        public const int HORIZONTAL_SYNC_END = 14;
        public const int HORIZONTAL_BLANK_END = 32;
        public const int HORIZONTAL_VISIBLE_START = 34;
        public const int HORIZONTAL_WSYNC_END = 208;
        public const int HORIZONTAL_VISIBLE_END = 222;
        public const int HORIZONTAL_BLANK_START = 222;

        /// <summary>
        /// Frame line counts. GameStarted copies the PAL count into VERTICAL_LINES when the
        /// Graphics element has a pal attribute, and Run wraps verticalPos when it reaches
        /// VERTICAL_LINES.
        /// </summary>
        public const int VERTICAL_LINES_NTSC = 262;
        public const int VERTICAL_LINES_PAL = 312;
        /// <summary>
        /// Line at which Run calls antic.VerticalOverscan; antic.playfieldDraw can only be true
        /// from this line on.
        /// </summary>
        public const int VERTICAL_OVERSCAN_TOP = 8;
        public const int VERTICAL_DISPLAY_START = 32;
        public const int VERTICAL_DISPLAY_END = 226;
        /// <summary>
        /// Line at which Run calls antic.VerticalBlank. From here until the frame wraps and reaches
        /// VERTICAL_OVERSCAN_TOP again, playfieldDraw stays false.
        /// </summary>
        public const int VERTICAL_BLANK = 248;

        /// <summary>
        /// Beam counters, advanced only by Run. horizontalPos runs 0 to 227 within a line and
        /// verticalPos runs 0 to VERTICAL_LINES − 1. HPOS register values are compared directly
        /// against horizontalPos, so the same units place players and missiles.
        /// </summary>
        public int verticalPos = 0;
        public int horizontalPos = 0;
        /// <summary>
        /// When set, lineCounter is included in snapshots. GetSnapshot and SetSnapshot both test
        /// this flag, so a snapshot must be read back with the same setting it was written with, or
        /// every later field is read misaligned.
        /// </summary>
        public bool lineCountFix = false;
        /// <summary>
        /// Incremented once per line by Run with byte wrap-around (255 + 1 gives 0); nothing here
        /// resets it.
        /// </summary>
        public byte lineCounter = 0;
        /// <summary>
        /// Top two bits of PRIOR (0–3). The value is stored and included in snapshots, but Run does
        /// not consult it.
        /// </summary>
        public byte gtiaMode = 0;
        /// <summary>
        /// Low nibble of PRIOR. It selects how Run layers players and missiles over the playfield;
        /// PRIOR writes leave values of 200 or more untouched.
        /// </summary>
        public byte priorityMode = 0;
        /// <summary>
        /// Flags set from Graphics attributes in GameStarted. They swap which DrawPlayersMissiles
        /// routine Run uses for priority modes 0, 1 and 3, and whether overlapped pixels become
        /// COLOR_BLANK.
        /// </summary>
        public bool priority0Fix = false;
        public bool priority0FixNotOred = false;
        public bool priority0FixNotOredBlank = false;
        public bool priority1Fix = false;
        /// <summary>
        /// When set, Run skips all player and missile priority handling while antic.displayMode is
        /// 0. Collisions are still recorded.
        /// </summary>
        public bool drawBlankFix = false;

        /// <summary>
        /// The COLOR_* values index color and colorVal. Entries 0–11 are register colors and their
        /// combinations, 16–31 hold the background hue at each luminance, 32–47 hold the background
        /// luminance with each hue, and 48 is COLOR_BLANK.
        /// </summary>
        public const int COLORS = 32;
        public const int COLOR_BACKGROUND = 0;
        public const int COLOR_PLAYFIELD0 = 1;
        public const int COLOR_PLAYFIELD1 = 2;
        public const int COLOR_PLAYFIELD2 = 3;
        public const int COLOR_PLAYFIELD3 = 4;
        /// <summary>
        /// Built by RegisterUpdateCheck from COLPF2's hue nibble and COLPF1's luminance nibble. In
        /// hi-res modes, DrawPlayersMissiles_Prior0001 and the fifth-player missile path leave
        /// pixels holding this index untouched, and player collisions count it as playfield 2.
        /// </summary>
        public const int COLOR_PLAYFIELD12 = 5;
        public const int COLOR_PLAYERMISSILE0 = 6;
        public const int COLOR_PLAYERMISSILE1 = 7;
        public const int COLOR_PLAYERMISSILE2 = 8;
        public const int COLOR_PLAYERMISSILE3 = 9;
        /// <summary>
        /// The two pair entries hold the OR of their two player colors and are used where paired
        /// objects overlap with multicolor on. For COLPM0 0x34 and COLPM1 0x82, the combined value
        /// is 0xB6.
        /// </summary>
        public const int COLOR_PLAYERMISSILE01 = 10;
        public const int COLOR_PLAYERMISSILE23 = 11;
        /// <summary>
        /// The background-derived entries are rebuilt on every COLBK write. Priority mode 2 and
        /// mode 4 handling treat any index from 16 up like plain background when deciding whether
        /// objects may cover it.
        /// </summary>
        public const int COLOR_BACKGROUND_LUM0 = 16;
        public const int COLOR_BACKGROUND_LUM1 = 17;
        public const int COLOR_BACKGROUND_LUM2 = 18;
        public const int COLOR_BACKGROUND_LUM3 = 19;
        public const int COLOR_BACKGROUND_LUM4 = 20;
        public const int COLOR_BACKGROUND_LUM5 = 21;
        public const int COLOR_BACKGROUND_LUM6 = 22;
        public const int COLOR_BACKGROUND_LUM7 = 23;
        public const int COLOR_BACKGROUND_LUM8 = 24;
        public const int COLOR_BACKGROUND_LUM9 = 25;
        public const int COLOR_BACKGROUND_LUM10 = 26;
        public const int COLOR_BACKGROUND_LUM11 = 27;
        public const int COLOR_BACKGROUND_LUM12 = 28;
        public const int COLOR_BACKGROUND_LUM13 = 29;
        public const int COLOR_BACKGROUND_LUM14 = 30;
        public const int COLOR_BACKGROUND_LUM15 = 31;
        public const int COLOR_BACKGROUND_COL0 = 32;
        public const int COLOR_BACKGROUND_COL1 = 33;
        public const int COLOR_BACKGROUND_COL2 = 34;
        public const int COLOR_BACKGROUND_COL3 = 35;
        public const int COLOR_BACKGROUND_COL4 = 36;
        public const int COLOR_BACKGROUND_COL5 = 37;
        public const int COLOR_BACKGROUND_COL6 = 38;
        public const int COLOR_BACKGROUND_COL7 = 39;
        public const int COLOR_BACKGROUND_COL8 = 40;
        public const int COLOR_BACKGROUND_COL9 = 41;
        public const int COLOR_BACKGROUND_COL10 = 42;
        public const int COLOR_BACKGROUND_COL11 = 43;
        public const int COLOR_BACKGROUND_COL12 = 44;
        public const int COLOR_BACKGROUND_COL13 = 45;
        public const int COLOR_BACKGROUND_COL14 = 46;
        public const int COLOR_BACKGROUND_COL15 = 47;
        /// <summary>
        /// Chosen by DrawPlayersMissiles_Prior0000_2 when priority0FixNotOredBlank is set. No
        /// method in this class writes entry 48 of color or colorVal.
        /// </summary>
        public const int COLOR_BLANK = 48;

        /// <summary>
        /// Filled from the Graphics element. artifactingMin and artifactingMax are row numbers,
        /// which Run multiplies by SCREEN_WIDTH before passing them to display.ApplyArtifacting.
        /// </summary>
        public bool artifacting = false;
        public int artifactingMin = 0;
        public int artifactingMax = 0;
        public bool artifactingBlueOrange = false;
        /// <summary>
        /// When set, every GRACTL write turns both players and missiles on, whatever bits 1 and 2
        /// of the written value are.
        /// </summary>
        public bool autoHandlePlayersMissiles = false;
        public bool enabledMissiles = false;
        /// <summary>
        /// PRIOR bit 16. Missiles then paint index 4 (COLOR_PLAYFIELD3) into the pixels instead of
        /// joining playerMissiles, so they show COLPF3's color and take no part in priority
        /// selection.
        /// </summary>
        public bool enabled5thPlayer = false;
        /// <summary>
        /// Each object keeps a start copied from its HPOS register and an exclusive end of start +
        /// width; Run draws it while start ≤ horizontalPos &lt; end. Both the HPOS and SIZE cases
        /// recompute the end, so start and end stay consistent whichever register is written last.
        /// </summary>
        public int positionMissile0 = 0;
        public int positionMissileEnd0 = 0;
        public int positionMissile1 = 0;
        public int positionMissileEnd1 = 0;
        public int positionMissile2 = 0;
        public int positionMissileEnd2 = 0;
        public int positionMissile3 = 0;
        public int positionMissileEnd3 = 0;
        /// <summary>
        /// GRAFM byte shared by all four missiles, two bits each: missile 0 uses bits 1–0, up to
        /// missile 3 in bits 7–6.
        /// </summary>
        public byte graphicsMissiles = 0;
        public bool enabledPlayers = false;
        /// <summary>
        /// PRIOR bit 32. Where pairs 0 and 1, or pairs 2 and 3, overlap, the priority routines pick
        /// the combined COLOR_PLAYERMISSILE01 or COLOR_PLAYERMISSILE23 index.
        /// </summary>
        public bool enabledMulticolorPlayers = false;
        public int positionPlayer0 = 0;
        public int positionPlayerEnd0 = 0;
        /// <summary>
        /// GRAFPn byte, with the leftmost pixel taken from bit 7. Run skips a player whose byte is
        /// 0 before doing any position or bit test.
        /// </summary>
        public byte graphicsPlayer0 = 0;
        public int positionPlayer1 = 0;
        public int positionPlayerEnd1 = 0;
        public byte graphicsPlayer1 = 0;
        public int positionPlayer2 = 0;
        public int positionPlayerEnd2 = 0;
        public byte graphicsPlayer2 = 0;
        public int positionPlayer3 = 0;
        public int positionPlayerEnd3 = 0;
        public byte graphicsPlayer3 = 0;
        /// <summary>
        /// Packed collision flags. Bits 4n to 4n+3 belong to object n, and within that nibble, bit
        /// k flags contact with playfield k or player k. Run only ORs bits in, a HITCLR write is
        /// the only thing that clears them, and Memory_Reading hands out one nibble per register.
        /// </summary>
        private uint collisionMissilePlayfield = 0;
        private uint collisionPlayerPlayfield = 0;
        private uint collisionMissilePlayer = 0;
        private uint collisionPlayerPlayer = 0;
        /// <summary>
        /// GRACTL bit 4. While set, TRIG reads report trigger0–3, which Update sets on a press;
        /// only a GRACTL write that keeps bit 4 set resets them to false.
        /// </summary>
        public bool latchedTriggers = false;
        public bool trigger0 = false;
        public bool trigger1 = false;
        public bool trigger2 = false;
        public bool trigger3 = false;

        /// <summary>
        /// Geometry defaults of 320 by 210 pixels at 3:2. These are instance fields despite their
        /// constant-style names: GameStarted can override them from the Graphics element, and
        /// GameRestarted restores them.
        /// </summary>
        public int SCREEN_WIDTH = 320;
        public int SCREEN_HEIGHT = 210;
        public int SCREEN_COLORS = 256;
        public float SCREEN_ASPECT_RATIO = 3.0f / 2.0f;
        public int HORIZONTAL_DRAWABLE_START = 48;
        public int HORIZONTAL_DRAWABLE_END = 208;
        /// <summary>
        /// Lines per frame in use: the NTSC 262 by default, or the PAL 312 when GameStarted selects
        /// PAL.
        /// </summary>
        public int VERTICAL_LINES = 262;
        public int VERTICAL_DRAWABLE_START = 22;
        public int VERTICAL_DRAWABLE_END = 232;
        /// <summary>
        /// 49 entries, so every COLOR_* index up to COLOR_BLANK (48) fits. colorVal keeps raw
        /// register bytes so combinations can be formed with bit operations, and color caches their
        /// display.palette lookups for drawing.
        /// </summary>
        public Color[] color = new Color[49];
        public byte[] colorVal = new byte[49];
        /// <summary>
        /// Passed unchanged to display.ApplyArtifacting; nothing in this class changes it.
        /// </summary>
        public int artifactingLevel = 2;
        /// <summary>
        /// Object widths in horizontal clocks: missiles are 2, 4 or 8 wide from SIZEM, players 8,
        /// 16 or 32 wide from SIZEPn. The defaults match a register value of 0.
        /// </summary>
        public int sizeMissile0 = 2;
        public int sizeMissile1 = 2;
        public int sizeMissile2 = 2;
        public int sizeMissile3 = 2;
        public int sizePlayer0 = 8;
        public int sizePlayer1 = 8;
        public int sizePlayer2 = 8;
        public int sizePlayer3 = 8;
        /// <summary>
        /// −1 means unused. Otherwise this value, taken from the sizeP3 attribute, replaces every
        /// byte written to SIZEP3 before decoding.
        /// </summary>
        private int forceSizeP3 = -1;

        /// <summary>
        /// Set once in the constructor from the ANTIC instance. memory is the device's memory:
        /// RegisterUpdateCheck reads written values from it and Memory_Reading stores read values
        /// into it.
        /// </summary>
        public Device device;
        public Memory memory;
        /// <summary>
        /// Base address of the 256-byte window that Memory_Reading, Memory_Writing and Disassemble
        /// respond to.
        /// </summary>
        public uint memoryLocation;
        public ANTIC antic;
        public Display display;
        /// <summary>
        /// pal selects the PAL line count and the PAL register read value. palFix is only set and
        /// only read while pal is set, and decides whether that read gives 1 or 0.
        /// </summary>
        public bool pal = false;
        bool palFix = false;
        /// <summary>
        /// When set, Run stores pixels whose color index is at or above flickeringMinColor in the
        /// offscreen buffers. The default threshold of 6 is the first player/missile index.
        /// </summary>
        bool flickering = false;
        private int flickeringMinColor = 6;

        /// <summary>
        /// pixel_1 and pixel_2 are color indices for the two screen pixels of the current Run call.
        /// They are public and Run resets both to COLOR_BACKGROUND at its end, so they must be
        /// filled before each call. pixel_3 is a player color index to blend with the playfield
        /// luminance; only DrawPlayersMissiles_Prior0000 sets it, and Run clears it after use.
        /// </summary>
        public int pixel_1 = 0;
        public int pixel_2 = 0;
        public int pixel_3 = 0;

        /// <summary>
        /// Byte table handed to each Display created here; the Display.Change calls in this class
        /// pass null for the palette argument instead.
        /// </summary>
        public byte[] ntscPallete = new byte[] { 0x00, 0x00, 0x00, 0x11, 0x11, 0x11, 0x22, 0x22, 0x22, 0x33, 0x33, 0x33, 0x44, 0x44, 0x44, 0x55, 0x55, 0x55, 0x66, 0x66, 0x66, 0x77, 0x77, 0x77, 0x88, 0x88, 0x88, 0x99, 0x99, 0x99, 0xaa, 0xaa, 0xaa, 0xbb, 0xbb, 0xbb, 0xcc, 0xcc, 0xcc, 0xdd, 0xdd, 0xdd, 0xee, 0xee, 0xee, 0xff, 0xff, 0xff, 0x39, 0x00, 0x00, 0x4a, 0x0a, 0x00, 0x5b, 0x1b, 0x00, 0x6c, 0x2c, 0x00, 0x7d, 0x3d, 0x00, 0x8e, 0x4e, 0x00, 0x9f, 0x5f, 0x00, 0xb0, 0x70, 0x06, 0xc1, 0x81, 0x17, 0xd2, 0x92, 0x28, 0xe3, 0xa3, 0x39, 0xf4, 0xb4, 0x4a, 0xff, 0xc5, 0x5b, 0xff, 0xd6, 0x6c, 0xff, 0xe7, 0x7d, 0xff, 0xf8, 0x8e, 0x4f, 0x00, 0x00, 0x60, 0x00, 0x00, 0x71, 0x05, 0x00, 0x82, 0x16, 0x00, 0x93, 0x27, 0x08, 0xa4, 0x38, 0x19, 0xb5, 0x49, 0x2a, 0xc6, 0x5a, 0x3b, 0xd7, 0x6b, 0x4c, 0xe8, 0x7c, 0x5d, 0xf9, 0x8d, 0x6e, 0xff, 0x9e, 0x7f, 0xff, 0xaf, 0x90, 0xff, 0xc0, 0xa1, 0xff, 0xd1, 0xb2, 0xff, 0xe2, 0xc3, 0x55, 0x00, 0x05, 0x66, 0x00, 0x16, 0x77, 0x00, 0x27, 0x88, 0x06, 0x38, 0x99, 0x17, 0x49, 0xaa, 0x28, 0x5a, 0xbb, 0x39, 0x6b, 0xcc, 0x4a, 0x7c, 0xd3, 0x5b, 0x8d, 0xee, 0x6c, 0x9e, 0xff, 0x7d, 0xaf, 0xff, 0x8e, 0xc0, 0xff, 0x9f, 0xd1, 0xff, 0xb0, 0xe2, 0xff, 0xc1, 0xf3, 0xff, 0xd2, 0xff, 0x4c, 0x00, 0x45, 0x5d, 0x00, 0x56, 0x6e, 0x00, 0x67, 0x7f, 0x00, 0x78, 0x90, 0x10, 0x89, 0xa1, 0x21, 0x9a, 0xb2, 0x32, 0xab, 0xc3, 0x43, 0xbc, 0xd4, 0x54, 0xcd, 0xe5, 0x65, 0xde, 0xf6, 0x76, 0xef, 0xff, 0x87, 0xff, 0xff, 0x98, 0xff, 0xff, 0xa9, 0xff, 0xff, 0xba, 0xff, 0xff, 0xcb, 0xff, 0x35, 0x00, 0x78, 0x46, 0x00, 0x89, 0x57, 0x00, 0x9a, 0x68, 0x01, 0xab, 0x79, 0x12, 0xbc, 0x8a, 0x23, 0xcd, 0x9b, 0x34, 0xde, 0xac, 0x45, 0xef, 0xbd, 0x56, 0xff, 0xce, 0x67, 0xff, 0xdf, 0x78, 0xff, 0xf0, 0x89, 0xff, 0xff, 0x9a, 0xff, 0xff, 0xab, 0xff, 0xff, 0xbc, 0xff, 0xff, 0xcd, 0xff, 0x13, 0x00, 0x94, 0x24, 0x00, 0xa5, 0x35, 0x00, 0xb6, 0x46, 0x0c, 0xc7, 0x57, 0x1d, 0xd8, 0x68, 0x2e, 0xe9, 0x79, 0x3f, 0xfa, 0x8a, 0x50, 0xff, 0x9b, 0x61, 0xff, 0xac, 0x72, 0xff, 0xbd, 0x83, 0xff, 0xce, 0x94, 0xff, 0xdf, 0xa5, 0xff, 0xf0, 0xb6, 0xff, 0xff, 0xc7, 0xff, 0xff, 0xd8, 0xff, 0x00, 0x00, 0x95, 0x00, 0x00, 0xa6, 0x10, 0x0e, 0xb7, 0x21, 0x1f, 0xc8, 0x32, 0x30, 0xd9, 0x43, 0x40, 0xea, 0x54, 0x52, 0xfb, 0x65, 0x63, 0xff, 0x76, 0x74, 0xff, 0x87, 0x85, 0xff, 0x98, 0x96, 0xff, 0xa9, 0xa7, 0xff, 0xba, 0xb8, 0xff, 0xcb, 0xc9, 0xff, 0xdc, 0xda, 0xff, 0xed, 0xeb, 0xff, 0x00, 0x03, 0x7a, 0x00, 0x14, 0x8b, 0x00, 0x25, 0x9c, 0x00, 0x36, 0xad, 0x11, 0x47, 0xbe, 0x22, 0x58, 0xcf, 0x33, 0x69, 0xe0, 0x44, 0x7a, 0xf1, 0x55, 0x8b, 0xff, 0x66, 0x9c, 0xff, 0x77, 0xad, 0xff, 0x88, 0xbe, 0xff, 0x99, 0xcf, 0xff, 0xaa, 0xe0, 0xff, 0xbb, 0xf1, 0xff, 0xcc, 0xff, 0xff, 0x00, 0x19, 0x48, 0x00, 0x2a, 0x59, 0x00, 0x3b, 0x6a, 0x00, 0x4c, 0x7b, 0x00, 0x5a, 0x8c, 0x0a, 0x6e, 0x9d, 0x1b, 0x7f, 0xae, 0x2c, 0x90, 0xbf, 0x3d, 0xa1, 0xd0, 0x4e, 0xb2, 0xe1, 0x5f, 0xc3, 0xf2, 0x70, 0xd4, 0xff, 0x81, 0xe5, 0xff, 0x92, 0xf6, 0xff, 0xa3, 0xff, 0xff, 0xb4, 0xff, 0xff, 0x00, 0x2a, 0x08, 0x00, 0x3b, 0x19, 0x00, 0x4c, 0x2a, 0x00, 0x5d, 0x3b, 0x00, 0x6e, 0x4c, 0x00, 0x7f, 0x5d, 0x11, 0x90, 0x6e, 0x22, 0xa1, 0x7f, 0x33, 0xb2, 0x90, 0x44, 0xc3, 0xa1, 0x55, 0xd4, 0xb2, 0x66, 0xe5, 0xc3, 0x77, 0xf6, 0xd4, 0x88, 0xff, 0xe5, 0x99, 0xff, 0xf6, 0xaa, 0xff, 0xff, 0x00, 0x33, 0x00, 0x00, 0x44, 0x00, 0x00, 0x55, 0x00, 0x00, 0x66, 0x00, 0x00, 0x77, 0x0b, 0x06, 0x88, 0x1c, 0x17, 0x99, 0x2d, 0x28, 0xaa, 0x3e, 0x39, 0xbb, 0x4f, 0x4a, 0xcc, 0x60, 0x5b, 0xdd, 0x71, 0x6c, 0xee, 0x82, 0x7d, 0xff, 0x93, 0x8e, 0xff, 0xa4, 0x9f, 0xff, 0xb5, 0xb0, 0xff, 0xc6, 0x00, 0x33, 0x00, 0x00, 0x44, 0x00, 0x00, 0x55, 0x00, 0x00, 0x66, 0x00, 0x0a, 0x77, 0x00, 0x1b, 0x88, 0x00, 0x2c, 0x99, 0x00, 0x3d, 0xaa, 0x08, 0x4e, 0xbb, 0x19, 0x5f, 0xcc, 0x2a, 0x70, 0xdd, 0x3b, 0x81, 0xee, 0x4c, 0x92, 0xff, 0x5d, 0xa3, 0xff, 0x6e, 0xb4, 0xff, 0x7f, 0xc5, 0xff, 0x90, 0x00, 0x2a, 0x00, 0x00, 0x3b, 0x00, 0x08, 0x4c, 0x00, 0x19, 0x5d, 0x00, 0x2a, 0x6e, 0x00, 0x3b, 0x7f, 0x00, 0x4c, 0x90, 0x00, 0x5d, 0xa1, 0x00, 0x6e, 0xb2, 0x00, 0x7f, 0xc3, 0x08, 0x90, 0xd4, 0x19, 0xa1, 0xe5, 0x2a, 0xb2, 0xf6, 0x3b, 0xc3, 0xff, 0x4c, 0xd4, 0xff, 0x5d, 0xe5, 0xff, 0x6e, 0x00, 0x18, 0x00, 0x1b, 0x29, 0x00, 0x2c, 0x3a, 0x00, 0x3d, 0x4b, 0x00, 0x4e, 0x5c, 0x00, 0x5f, 0x6d, 0x00, 0x70, 0x7e, 0x00, 0x81, 0x8f, 0x00, 0x92, 0xa0, 0x00, 0xa3, 0xb1, 0x02, 0xb4, 0xc2, 0x13, 0xc5, 0xd3, 0x24, 0xd6, 0xe4, 0x35, 0xe7, 0xf5, 0x46, 0xf8, 0xff, 0x57, 0xff, 0xff, 0x68, 0x2d, 0x02, 0x00, 0x3e, 0x13, 0x00, 0x4f, 0x24, 0x00, 0x60, 0x35, 0x00, 0x71, 0x46, 0x00, 0x82, 0x57, 0x00, 0x93, 0x68, 0x00, 0xa4, 0x79, 0x00, 0xb5, 0x8a, 0x07, 0xc6, 0x9b, 0x18, 0xd7, 0xac, 0x29, 0xe8, 0xbd, 0x3a, 0xf9, 0xce, 0x4b, 0xff, 0xdf, 0x5c, 0xff, 0xf0, 0x6d, 0xff, 0xff, 0x7e };

        /// <summary>
        /// Requires antic.device and that device's memory to be set already. Only an Atari_8BIT
        /// device reads its Graphics settings here; other devices get a default 320 by 210 display
        /// with flickering off. Both paths leave display non-null before it is handed to the
        /// device.
        /// </summary>
        public GTIA(ANTIC antic, uint memoryLocation)
        {
            this.antic = antic;
            this.device = antic.device;
            this.memory = this.device.memory;
            this.memoryLocation = memoryLocation;

            if (this.antic.device is Atari_8BIT)
            {
                this.GameStarted();
            }
            else
            {
                this.display = new Display(this.SCREEN_WIDTH, this.SCREEN_HEIGHT, this.ntscPallete, this.SCREEN_ASPECT_RATIO, false);
            }
            // The device and this class share the same Display object, so pixels written by Run
            // land in the device's display.
            this.device.display = this.display;
        }

        /// <summary>
        /// Restores the default 320 by 210 geometry, 3:2 aspect and vertical window, turns
        /// flickering off, and pushes the new size to the existing Display, which must therefore
        /// exist. Horizontal drawable bounds, PAL mode, artifacting settings and the priority and
        /// ANTIC flags keep their current values.
        /// </summary>
        public void GameRestarted()
        {
            SCREEN_WIDTH = 320;
            SCREEN_HEIGHT = 210;
            SCREEN_ASPECT_RATIO = 3.0f / 2.0f;
            // COLOR_BACKGROUND_LUM6 equals 22, the field's initial value, so this restores the
            // default first drawable line; the end then becomes 22 + 210 = 232.
            VERTICAL_DRAWABLE_START = COLOR_BACKGROUND_LUM6;
            VERTICAL_DRAWABLE_END = VERTICAL_DRAWABLE_START + SCREEN_HEIGHT;

            this.flickering = false;

            this.display.Change(this.SCREEN_WIDTH, this.SCREEN_HEIGHT, null, this.SCREEN_ASPECT_RATIO, this.flickering);
        }

        /// <summary>
        /// Applies the Graphics child of the device's program element, attribute by attribute.
        /// Without that element, it only creates a default Display if none exists yet. Flags
        /// assigned straight from HasAttribute are turned off when their attribute is absent, but
        /// pal, palFix, the four priority flags and forceSizeP3 are only ever turned on here, never
        /// reset.
        /// </summary>
        public void GameStarted()
        {
            System.Xml.XmlElement elem = DOM.GetChild(this.device.programElem, "Graphics");
            if (elem != null)
            {
                if (DOM.HasAttribute(elem, "pal"))
                {
                    // PAL switches the frame to 312 lines, which moves where Run wraps
                    // verticalPos.
                    this.pal = true;
                    this.VERTICAL_LINES = VERTICAL_LINES_PAL;
                    if (DOM.HasAttribute(elem, "palFix"))
                    {
                        this.palFix = true;
                    }
                }

                // Captured as a float before the size changes so the aspect correction divides in
                // floating point; integer 210 / 240 would give 0.
                float oldScreenHeight = SCREEN_HEIGHT;
                if (DOM.HasAttribute(elem, "aspect"))
                {
                    this.SCREEN_ASPECT_RATIO = DOM.GetAttributeFloat(elem, "aspect");
                }
                if (DOM.GetValue(elem) != null)
                {
                    // Width and height come from the element's text through Text.GetWidth and
                    // Text.GetHeight. The aspect ratio is then scaled by old height over new
                    // height: for aspect 1.5, 210 old rows and 240 new ones, it becomes 1.5 × 210
                    // / 240 = 1.3125.
                    SCREEN_WIDTH = Text.GetWidth(DOM.GetValue(elem));
                    SCREEN_HEIGHT = Text.GetHeight(DOM.GetValue(elem));
                    SCREEN_ASPECT_RATIO *= oldScreenHeight / SCREEN_HEIGHT;
                }
                if (DOM.HasAttribute(elem, "vsync"))
                {
                    // Adds to the current start line, shifting the whole vertical window, since
                    // the end is recomputed from the start below.
                    VERTICAL_DRAWABLE_START += DOM.GetAttributeInt(elem, "vsync");
                }
                if (DOM.HasAttribute(elem, "hsync"))
                {
                    // hsync is halved because each horizontal clock produces two pixels: hsync 8
                    // moves the start from 48 to 52 clocks.
                    HORIZONTAL_DRAWABLE_START += DOM.GetAttributeInt(elem, "hsync") / 2;
                }
                // Both window ends follow from start plus size. For a 336-pixel width, the
                // horizontal end becomes 48 + 168 = 216, keeping two pixels per clock.
                VERTICAL_DRAWABLE_END = VERTICAL_DRAWABLE_START + SCREEN_HEIGHT;
                HORIZONTAL_DRAWABLE_END = HORIZONTAL_DRAWABLE_START + SCREEN_WIDTH / 2;

                // A bare flickering attribute keeps the default threshold of 6; a non-empty value
                // replaces the threshold with its integer.
                this.flickering = DOM.HasAttribute(elem, "flickering");
                if (this.flickering && DOM.GetAttributeValue(elem, "flickering").Length > 0)
                {
                    this.flickeringMinColor = DOM.GetAttributeInt(elem, "flickering");
                }

                this.artifacting = DOM.HasAttribute(elem, "artifacting");
                if (this.artifacting)
                {
                    // A maximum of 0 is taken as the full screen height, and in that case a
                    // minimum of 1 is lowered to 0, so the range covers rows 0 to SCREEN_HEIGHT.
                    this.artifactingMin = DOM.GetAttributeRangeMin(elem, "artifactingRange");
                    this.artifactingMax = DOM.GetAttributeRangeMax(elem, "artifactingRange");
                    if (this.artifactingMax == 0)
                    {
                        this.artifactingMax = SCREEN_HEIGHT;
                        if (this.artifactingMin == 1)
                        {
                            this.artifactingMin = 0;
                        }
                    }
                    this.artifactingBlueOrange = DOM.HasAttribute(elem, "blueOrange");
                }

                if (DOM.HasAttribute(elem, "priority0Fix"))
                {
                    this.priority0Fix = true;
                }
                if (DOM.HasAttribute(elem, "priority0FixNotOred"))
                {
                    this.priority0FixNotOred = true;
                }
                if (DOM.HasAttribute(elem, "priority0FixNotOredBlank"))
                {
                    this.priority0FixNotOredBlank = true;
                }
                if (DOM.HasAttribute(elem, "priority1Fix"))
                {
                    this.priority1Fix = true;
                }
                // Stored as given. Only its low two bits matter, and only when a SIZEP3 write is
                // next handled by RegisterUpdateCheck.
                if (DOM.HasAttribute(elem, "sizeP3"))
                {
                    this.forceSizeP3 = DOM.GetAttributeInt(elem, "sizeP3");
                }
                // These are assigned on every call, so an absent attribute turns the flag off.
                // Most of them are written straight into ANTIC's fields, so ANTIC must exist
                // before GameStarted runs.
                this.lineCountFix = DOM.HasAttribute(elem, "lineCountFix");
                this.autoHandlePlayersMissiles = DOM.HasAttribute(elem, "autoPM");
                this.antic.readPMOffscreen = DOM.HasAttribute(elem, "readPMOffscreen");
                this.antic.fixMissileDMA = DOM.HasAttribute(elem, "fixMissileDMA");
                this.drawBlankFix = DOM.HasAttribute(elem, "drawBlankFix");
                this.antic.blankPlayfieldFix = DOM.HasAttribute(elem, "blankPlayfieldFix");
                this.antic.narrowPlayfieldFix = DOM.HasAttribute(elem, "narrowPlayfieldFix");
                this.antic.scrollOverflowFix = DOM.HasAttribute(elem, "scrollOverflowFix");
                this.antic.playfieldOverflowFix = DOM.HasAttribute(elem, "playfieldOverflowFix");
                this.antic.charSetFix = DOM.HasAttribute(elem, "charSetFix");
                this.antic.verticalScrollFix = DOM.HasAttribute(elem, "verticalScrollFix");
                this.antic.verticalScrollBlankFix = DOM.HasAttribute(elem, "verticalScrollBlankFix");
                this.antic.verticalScrollOverflowFix = DOM.HasAttribute(elem, "verticalScrollOverflowFix");
                this.antic.wsyncFix = DOM.HasAttribute(elem, "wsyncFix");
                this.antic.vbiFix = DOM.HasAttribute(elem, "vbiFix");
                // Cast to byte, so values wrap modulo 256: 300 becomes 44.
                if (DOM.HasAttribute(elem, "cycleSteal"))
                {
                    this.antic.STEAL_CYCLES = (byte)DOM.GetAttributeInt(elem, "cycleSteal");
                }
                if (DOM.HasAttribute(elem, "longWsync"))
                {
                    this.antic.longWsyncAt = (byte)DOM.GetAttributeInt(elem, "longWsync");
                }
                // The attribute's presence alone sets ANTIC's DHEIGHT_REFRESH_LINE to 0; its value
                // is not read.
                if (DOM.HasAttribute(elem, "evenRefreshLine"))
                {
                    this.antic.DHEIGHT_REFRESH_LINE = 0;
                }

                // Creates the Display on first use. Otherwise it reshapes the existing one,
                // passing null for its palette argument.
                if (this.display == null)
                {
                    this.display = new Display(this.SCREEN_WIDTH, this.SCREEN_HEIGHT, this.ntscPallete, this.SCREEN_ASPECT_RATIO, this.flickering);
                }
                else
                {
                    this.display.Change(this.SCREEN_WIDTH, this.SCREEN_HEIGHT, null, this.SCREEN_ASPECT_RATIO, this.flickering);
                }
            }
            else
            {
                if (this.display == null)
                {
                    this.display = new Display(this.SCREEN_WIDTH, this.SCREEN_HEIGHT, this.ntscPallete, this.SCREEN_ASPECT_RATIO, false);
                }
            }
        }

        /// <summary>
        /// Serves reads of the read-only registers by storing the current value into memory at the
        /// address being read, overwriting whatever byte the last write left there. Addresses
        /// outside memoryLocation to memoryLocation + 255 are ignored. Offsets 21 to 30 have no
        /// case and leave memory unchanged, and CONSOL is only produced for Atari_8BIT devices.
        /// </summary>
        public void Memory_Reading(uint location)
        {
            if (location < this.memoryLocation || location >= memoryLocation + 256)
            {
                return;
            }

            // Masking with 31 mirrors the 32 registers across the window: offset 0x45 gives 0x45 &
            // 31 = 5, which is read as P1PF.
            switch ((location - this.memoryLocation) & CONSOL)
            {
                case M0PF:
                    // Object n's four flags are its nibble, found by shifting by 4 × n and masking
                    // with 0x0f. With collisionMissilePlayfield at 0x0120, M1PF reads 2 and M2PF
                    // reads 1.
                    this.memory.WriteByte(location, (byte)(this.collisionMissilePlayfield & 0x0f));
                    break;
                case M1PF:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayfield >> 4) & 0x0f));
                    break;
                case M2PF:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayfield >> 8) & 0x0f));
                    break;
                case M3PF:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayfield >> 12) & 0x0f));
                    break;
                case P0PF:
                    this.memory.WriteByte(location, (byte)(this.collisionPlayerPlayfield & 0x0f));
                    break;
                case P1PF:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayfield >> 4) & 0x0f));
                    break;
                case P2PF:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayfield >> 8) & 0x0f));
                    break;
                case P3PF:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayfield >> 12) & 0x0f));
                    break;
                case M0PL:
                    this.memory.WriteByte(location, (byte)(this.collisionMissilePlayer & 0x0f));
                    break;
                case M1PL:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayer >> 4) & 0x0f));
                    break;
                case M2PL:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayer >> 8) & 0x0f));
                    break;
                case M3PL:
                    this.memory.WriteByte(location, (byte)((this.collisionMissilePlayer >> 12) & 0x0f));
                    break;
                case P0PL:
                    this.memory.WriteByte(location, (byte)(this.collisionPlayerPlayer & 0x0f));
                    break;
                case P1PL:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayer >> 4) & 0x0f));
                    break;
                case P2PL:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayer >> 8) & 0x0f));
                    break;
                case P3PL:
                    this.memory.WriteByte(location, (byte)((this.collisionPlayerPlayer >> 12) & 0x0f));
                    break;
                case TRIG0:
                    // Latched mode reports the sticky flag set by Update; otherwise the live
                    // button state is reported. Both encode pressed as 0 and released as 1.
                    if (this.latchedTriggers)
                    {
                        this.memory.WriteByte(location, (byte)(this.trigger0 ? 0 : 1));
                    }
                    else
                    {
                        this.memory.WriteByte(location, (byte)(this.device.controller.player[0].button1 ? 0 : 1));
                    }
                    break;
                case TRIG1:
                    if (this.latchedTriggers)
                    {
                        this.memory.WriteByte(location, (byte)(this.trigger1 ? 0 : 1));
                    }
                    else
                    {
                        this.memory.WriteByte(location, (byte)(this.device.controller.player[1].button1 ? 0 : 1));
                    }
                    break;
                case TRIG2:
                    if (this.latchedTriggers)
                    {
                        this.memory.WriteByte(location, (byte)(this.trigger2 ? 0 : 1));
                    }
                    else
                    {
                        this.memory.WriteByte(location, (byte)(this.device.controller.player[2].button1 ? 0 : 1));
                    }
                    break;
                case TRIG3:
                    // On an Atari_8BIT with osRevision 3, TRIG3 reports device.mediaType instead
                    // of a button: 0 when mediaType is non-zero, 1 when it is zero.
                    if (this.device is Atari_8BIT && ((Atari_8BIT)this.device).osRevision == 3)
                    {
                        this.memory.WriteByte(location, (byte)(device.mediaType != 0 ? 0 : 1));
                    }
                    else if (this.latchedTriggers)
                    {
                        this.memory.WriteByte(location, (byte)(this.trigger3 ? 0 : 1));
                    }
                    else
                    {
                        this.memory.WriteByte(location, (byte)(this.device.controller.player[3].button1 ? 0 : 1));
                    }
                    break;
                case PAL:
                    // An Atari_5200 device always reads 0x0f. A PAL setup reads 1 with palFix and
                    // 0 without, and anything else reads HORIZONTAL_SYNC_END, which is 14.
                    if (this.device is Atari_5200)
                    {
                        this.memory.WriteByte(location, 0x0f);
                    }
                    else if (this.pal)
                    {
                        this.memory.WriteByte(location, (byte)(this.palFix ? 1 : 0));
                    }
                    else
                    {
                        this.memory.WriteByte(location, HORIZONTAL_SYNC_END);
                    }
                    break;
                case CONSOL:
                    if (this.device is Atari_8BIT)
                    {
                        Atari_8BIT a8 = (Atari_8BIT)this.device;
                        uint switches = 0;
                        // Masks 1, 2 and 4 carry start, select and option, each passed to
                        // BitLogic.SetBit with the not-pressed state as its condition. While
                        // booting is above zero, start and option are passed as pressed whatever
                        // the keys do. Each CONSOL read counts booting down by one, so a booting
                        // value of 3 covers the next three reads.
                        switches = BitLogic.SetBit(1, !a8.start.Pressed && a8.booting <= 0, switches);
                        switches = BitLogic.SetBit(2, !a8.select.Pressed, switches);
                        switches = BitLogic.SetBit(4, !a8.option.Pressed && a8.booting <= 0, switches);
                        if (a8.booting > 0)
                        {
                            a8.booting--;
                        }
                        this.memory.WriteByte(location, (byte)switches);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only records which register was written; RegisterUpdateCheck later takes the value from
        /// memory. A second write before that call replaces the recorded address, so only the
        /// latest pending write is applied.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            if (location < this.memoryLocation || location >= memoryLocation + 256)
            {
                return;
            }
            this.registerLocation = location;
        }

        /// <summary>
        /// Address of the pending write. RegisterUpdateCheck resets it to int.MaxValue once
        /// handled, and it is saved in snapshots so a pending write survives a save and load.
        /// </summary>
        public uint registerLocation = int.MaxValue;

        /// <summary>
        /// Applies the write recorded by Memory_Writing by reading the byte now stored at that
        /// address, so the memory write must have landed before this runs, and a pending address
        /// must exist. Color cases update both the raw byte in colorVal and its palette color, and
        /// rebuild any combined entries that depend on the changed register.
        /// </summary>
        public void RegisterUpdateCheck()
        {
            switch ((this.registerLocation - this.memoryLocation) & CONSOL)
            {
                case HPOSP0:
                    byte hposp0 = this.memory.ReadByte(this.registerLocation);
                    this.positionPlayer0 = hposp0;
                    // The end is recomputed from the current width: with width 16 and HPOSP0 =
                    // 100, the player covers clocks 100 to 115.
                    this.positionPlayerEnd0 = this.positionPlayer0 + this.sizePlayer0;
                    break;
                case HPOSP1:
                    byte hposp1 = this.memory.ReadByte(this.registerLocation);
                    this.positionPlayer1 = hposp1;
                    this.positionPlayerEnd1 = this.positionPlayer1 + this.sizePlayer1;
                    break;
                case HPOSP2:
                    byte hposp2 = this.memory.ReadByte(this.registerLocation);
                    this.positionPlayer2 = hposp2;
                    this.positionPlayerEnd2 = this.positionPlayer2 + this.sizePlayer2;
                    break;
                case HPOSP3:
                    byte hposp3 = this.memory.ReadByte(this.registerLocation);
                    this.positionPlayer3 = hposp3;
                    this.positionPlayerEnd3 = this.positionPlayer3 + this.sizePlayer3;
                    break;
                case HPOSM0:
                    byte hposm0 = this.memory.ReadByte(this.registerLocation);
                    this.positionMissile0 = hposm0;
                    this.positionMissileEnd0 = this.positionMissile0 + this.sizeMissile0;
                    break;
                case HPOSM1:
                    byte hposm1 = this.memory.ReadByte(this.registerLocation);
                    this.positionMissile1 = hposm1;
                    this.positionMissileEnd1 = this.positionMissile1 + this.sizeMissile1;
                    break;
                case HPOSM2:
                    byte hposm2 = this.memory.ReadByte(this.registerLocation);
                    this.positionMissile2 = hposm2;
                    this.positionMissileEnd2 = this.positionMissile2 + this.sizeMissile2;
                    break;
                case HPOSM3:
                    byte hposm3 = this.memory.ReadByte(this.registerLocation);
                    this.positionMissile3 = hposm3;
                    this.positionMissileEnd3 = this.positionMissile3 + this.sizeMissile3;
                    break;
                case SIZEP0:
                    byte sizep0 = this.memory.ReadByte(this.registerLocation);
                    // Only bits 0–1 count: 1 gives 16, 3 gives 32, and 0 or 2 give 8. Writing 0x05
                    // gives 16, because 0x05 & 3 = 1.
                    this.sizePlayer0 = (sizep0 & 0x03) == 3 ? 32 : ((sizep0 & 0x03) == 1 ? 16 : 8);
                    this.positionPlayerEnd0 = this.positionPlayer0 + this.sizePlayer0;
                    break;
                case SIZEP1:
                    byte sizep1 = this.memory.ReadByte(this.registerLocation);
                    this.sizePlayer1 = (sizep1 & 0x03) == 3 ? 32 : ((sizep1 & 0x03) == 1 ? 16 : 8);
                    this.positionPlayerEnd1 = this.positionPlayer1 + this.sizePlayer1;
                    break;
                case SIZEP2:
                    byte sizep2 = this.memory.ReadByte(this.registerLocation);
                    this.sizePlayer2 = (sizep2 & 0x03) == 3 ? 32 : ((sizep2 & 0x03) == 1 ? 16 : 8);
                    this.positionPlayerEnd2 = this.positionPlayer2 + this.sizePlayer2;
                    break;
                case SIZEP3:
                    byte sizep3 = this.memory.ReadByte(this.registerLocation);
                    // A configured sizeP3 replaces whatever the program wrote, so player 3's width
                    // no longer follows the program's writes.
                    if (this.forceSizeP3 != -1)
                    {
                        sizep3 = (byte)this.forceSizeP3;
                    }
                    this.sizePlayer3 = (sizep3 & 0x03) == 3 ? 32 : ((sizep3 & 0x03) == 1 ? 16 : 8);
                    this.positionPlayerEnd3 = this.positionPlayer3 + this.sizePlayer3;
                    break;
                case SIZEM:
                    byte sizem = this.memory.ReadByte(this.registerLocation);
                    // Two bits per missile, missile 0 lowest. SIZEM 0x34 gives missile 0 width 2
                    // (bits 00), missile 1 width 4 (01), missile 2 width 8 (11) and missile 3
                    // width 2 (00).
                    this.sizeMissile0 = (sizem & 0x03) == 3 ? 8 : ((sizem & 0x03) == 1 ? 4 : 2);
                    this.sizeMissile1 = (sizem & 0x0c) == 12 ? 8 : ((sizem & 0x0c) == 4 ? 4 : 2);
                    this.sizeMissile2 = (sizem & 0x30) == 48 ? 8 : ((sizem & 0x30) == 16 ? 4 : 2);
                    this.sizeMissile3 = (sizem & 0xc0) == 192 ? 8 : ((sizem & 0xc0) == 64 ? 4 : 2);
                    // Each missile's end is refreshed from its stored start and new width, so
                    // missiles already placed resize in place.
                    this.positionMissileEnd0 = this.positionMissile0 + this.sizeMissile0;
                    this.positionMissileEnd1 = this.positionMissile1 + this.sizeMissile1;
                    this.positionMissileEnd2 = this.positionMissile2 + this.sizeMissile2;
                    this.positionMissileEnd3 = this.positionMissile3 + this.sizeMissile3;
                    break;
                case GRAFP0:
                    byte grafp0 = this.memory.ReadByte(this.registerLocation);
                    this.graphicsPlayer0 = grafp0;
                    break;
                case GRAFP1:
                    byte grafp1 = this.memory.ReadByte(this.registerLocation);
                    this.graphicsPlayer1 = grafp1;
                    break;
                case GRAFP2:
                    byte grafp2 = this.memory.ReadByte(this.registerLocation);
                    this.graphicsPlayer2 = grafp2;
                    break;
                case GRAFP3:
                    byte grafp3 = this.memory.ReadByte(this.registerLocation);
                    this.graphicsPlayer3 = grafp3;
                    break;
                case GRAFM:
                    byte grafm = this.memory.ReadByte(this.registerLocation);
                    this.graphicsMissiles = grafm;
                    break;
                case COLPM0:
                    byte colpm0 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYERMISSILE0] = colpm0;
                    // The pair color is rebuilt whenever either partner changes, so it always
                    // equals the OR of the two current raw values.
                    this.colorVal[COLOR_PLAYERMISSILE01] = (byte)((uint)this.colorVal[COLOR_PLAYERMISSILE0] | (uint)this.colorVal[COLOR_PLAYERMISSILE1]);
                    this.color[COLOR_PLAYERMISSILE0] = this.display.palette[colpm0];
                    this.color[COLOR_PLAYERMISSILE01] = this.display.palette[this.colorVal[COLOR_PLAYERMISSILE01]];
                    break;
                case COLPM1:
                    byte colpm1 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYERMISSILE1] = colpm1;
                    this.colorVal[COLOR_PLAYERMISSILE01] = (byte)((uint)this.colorVal[COLOR_PLAYERMISSILE0] | (uint)this.colorVal[COLOR_PLAYERMISSILE1]);
                    this.color[COLOR_PLAYERMISSILE1] = this.display.palette[colpm1];
                    this.color[COLOR_PLAYERMISSILE01] = this.display.palette[this.colorVal[COLOR_PLAYERMISSILE01]];
                    break;
                case COLPM2:
                    byte colpm2 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYERMISSILE2] = colpm2;
                    this.colorVal[COLOR_PLAYERMISSILE23] = (byte)((uint)this.colorVal[COLOR_PLAYERMISSILE2] | (uint)this.colorVal[COLOR_PLAYERMISSILE3]);
                    this.color[COLOR_PLAYERMISSILE2] = this.display.palette[colpm2];
                    this.color[COLOR_PLAYERMISSILE23] = this.display.palette[this.colorVal[COLOR_PLAYERMISSILE23]];
                    break;
                case COLPM3:
                    byte colpm3 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYERMISSILE3] = colpm3;
                    this.colorVal[COLOR_PLAYERMISSILE23] = (byte)((uint)this.colorVal[COLOR_PLAYERMISSILE2] | (uint)this.colorVal[COLOR_PLAYERMISSILE3]);
                    this.color[COLOR_PLAYERMISSILE3] = this.display.palette[colpm3];
                    this.color[COLOR_PLAYERMISSILE23] = this.display.palette[this.colorVal[COLOR_PLAYERMISSILE23]];
                    break;
                case COLPF0:
                    byte colpf0 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYFIELD0] = colpf0;
                    this.color[COLOR_PLAYFIELD0] = this.display.palette[colpf0];
                    break;
                case COLPF1:
                    byte colpf1 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYFIELD1] = colpf1;
                    // COLOR_PLAYFIELD12 joins COLPF2's hue nibble with COLPF1's luminance nibble
                    // and is rebuilt by writes to either register: COLPF2 0x94 with COLPF1 0x0A
                    // gives 0x9A.
                    this.colorVal[COLOR_PLAYFIELD12] = (byte)((uint)this.colorVal[COLOR_PLAYFIELD2] & 0xf0 | (uint)colpf1 & 0x0f);
                    this.color[COLOR_PLAYFIELD1] = this.display.palette[colpf1];
                    this.color[COLOR_PLAYFIELD12] = this.display.palette[this.colorVal[COLOR_PLAYFIELD12]];
                    break;
                case COLPF2:
                    byte colpf2 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYFIELD2] = colpf2;
                    this.colorVal[COLOR_PLAYFIELD12] = (byte)((uint)colpf2 & 0xf0 | (uint)this.colorVal[COLOR_PLAYFIELD1] & 0x0f);
                    this.color[COLOR_PLAYFIELD2] = this.display.palette[colpf2];
                    this.color[COLOR_PLAYFIELD12] = this.display.palette[this.colorVal[COLOR_PLAYFIELD12]];
                    break;
                case COLPF3:
                    byte colpf3 = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_PLAYFIELD3] = colpf3;
                    this.color[COLOR_PLAYFIELD3] = this.display.palette[colpf3];
                    break;
                case COLBK:
                    byte colbak = this.memory.ReadByte(this.registerLocation);
                    this.colorVal[COLOR_BACKGROUND] = colbak;
                    this.color[COLOR_BACKGROUND] = this.display.palette[colbak];
                    // The LUM entries keep the written hue and step the luminance from 0 to 15:
                    // COLBK 0x46 yields 0x40 through 0x4F.
                    this.colorVal[COLOR_BACKGROUND_LUM0] = (byte)(colbak & 0xf0);
                    this.color[COLOR_BACKGROUND_LUM0] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM0]];
                    this.colorVal[COLOR_BACKGROUND_LUM1] = (byte)((uint)(colbak & 0xf0) + 1);
                    this.color[COLOR_BACKGROUND_LUM1] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM1]];
                    this.colorVal[COLOR_BACKGROUND_LUM2] = (byte)((uint)(colbak & 0xf0) + 2);
                    this.color[COLOR_BACKGROUND_LUM2] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM2]];
                    this.colorVal[COLOR_BACKGROUND_LUM3] = (byte)((uint)(colbak & 0xf0) + 3);
                    this.color[COLOR_BACKGROUND_LUM3] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM3]];
                    this.colorVal[COLOR_BACKGROUND_LUM4] = (byte)((uint)(colbak & 0xf0) + 4);
                    this.color[COLOR_BACKGROUND_LUM4] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM4]];
                    this.colorVal[COLOR_BACKGROUND_LUM5] = (byte)((uint)(colbak & 0xf0) + 5);
                    this.color[COLOR_BACKGROUND_LUM5] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM5]];
                    this.colorVal[COLOR_BACKGROUND_LUM6] = (byte)((uint)(colbak & 0xf0) + 6);
                    this.color[COLOR_BACKGROUND_LUM6] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM6]];
                    this.colorVal[COLOR_BACKGROUND_LUM7] = (byte)((uint)(colbak & 0xf0) + 7);
                    this.color[COLOR_BACKGROUND_LUM7] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM7]];
                    this.colorVal[COLOR_BACKGROUND_LUM8] = (byte)((uint)(colbak & 0xf0) + 8);
                    this.color[COLOR_BACKGROUND_LUM8] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM8]];
                    this.colorVal[COLOR_BACKGROUND_LUM9] = (byte)((uint)(colbak & 0xf0) + 9);
                    this.color[COLOR_BACKGROUND_LUM9] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM9]];
                    this.colorVal[COLOR_BACKGROUND_LUM10] = (byte)((uint)(colbak & 0xf0) + 10);
                    this.color[COLOR_BACKGROUND_LUM10] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM10]];
                    this.colorVal[COLOR_BACKGROUND_LUM11] = (byte)((uint)(colbak & 0xf0) + 11);
                    this.color[COLOR_BACKGROUND_LUM11] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM11]];
                    this.colorVal[COLOR_BACKGROUND_LUM12] = (byte)((uint)(colbak & 0xf0) + 12);
                    this.color[COLOR_BACKGROUND_LUM12] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM12]];
                    this.colorVal[COLOR_BACKGROUND_LUM13] = (byte)((uint)(colbak & 0xf0) + 13);
                    this.color[COLOR_BACKGROUND_LUM13] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM13]];
                    this.colorVal[COLOR_BACKGROUND_LUM14] = (byte)((uint)(colbak & 0xf0) + 14);
                    this.color[COLOR_BACKGROUND_LUM14] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM14]];
                    this.colorVal[COLOR_BACKGROUND_LUM15] = (byte)((uint)(colbak & 0xf0) + 15);
                    this.color[COLOR_BACKGROUND_LUM15] = this.display.palette[this.colorVal[COLOR_BACKGROUND_LUM15]];
                    // COL0 is fixed at 0, while COL1 to COL15 pair the written luminance with hues
                    // 1 to 15: COLBK 0x46 yields 0x16, 0x26 and so on up to 0xF6.
                    this.colorVal[COLOR_BACKGROUND_COL0] = 0;
                    this.color[COLOR_BACKGROUND_COL0] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL0]];
                    this.colorVal[COLOR_BACKGROUND_COL1] = (byte)((uint)(colbak & 0x0f) + 16);
                    this.color[COLOR_BACKGROUND_COL1] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL1]];
                    this.colorVal[COLOR_BACKGROUND_COL2] = (byte)((uint)(colbak & 0x0f) + 32);
                    this.color[COLOR_BACKGROUND_COL2] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL2]];
                    this.colorVal[COLOR_BACKGROUND_COL3] = (byte)((uint)(colbak & 0x0f) + 48);
                    this.color[COLOR_BACKGROUND_COL3] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL3]];
                    this.colorVal[COLOR_BACKGROUND_COL4] = (byte)((uint)(colbak & 0x0f) + 64);
                    this.color[COLOR_BACKGROUND_COL4] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL4]];
                    this.colorVal[COLOR_BACKGROUND_COL5] = (byte)((uint)(colbak & 0x0f) + 80);
                    this.color[COLOR_BACKGROUND_COL5] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL5]];
                    this.colorVal[COLOR_BACKGROUND_COL6] = (byte)((uint)(colbak & 0x0f) + 96);
                    this.color[COLOR_BACKGROUND_COL6] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL6]];
                    this.colorVal[COLOR_BACKGROUND_COL7] = (byte)((uint)(colbak & 0x0f) + 112);
                    this.color[COLOR_BACKGROUND_COL7] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL7]];
                    this.colorVal[COLOR_BACKGROUND_COL8] = (byte)((uint)(colbak & 0x0f) + 128);
                    this.color[COLOR_BACKGROUND_COL8] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL8]];
                    this.colorVal[COLOR_BACKGROUND_COL9] = (byte)((uint)(colbak & 0x0f) + 144);
                    this.color[COLOR_BACKGROUND_COL9] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL9]];
                    this.colorVal[COLOR_BACKGROUND_COL10] = (byte)((uint)(colbak & 0x0f) + 160);
                    this.color[COLOR_BACKGROUND_COL10] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL10]];
                    this.colorVal[COLOR_BACKGROUND_COL11] = (byte)((uint)(colbak & 0x0f) + 176);
                    this.color[COLOR_BACKGROUND_COL11] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL11]];
                    this.colorVal[COLOR_BACKGROUND_COL12] = (byte)((uint)(colbak & 0x0f) + 192);
                    this.color[COLOR_BACKGROUND_COL12] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL12]];
                    this.colorVal[COLOR_BACKGROUND_COL13] = (byte)((uint)(colbak & 0x0f) + 208);
                    this.color[COLOR_BACKGROUND_COL13] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL13]];
                    this.colorVal[COLOR_BACKGROUND_COL14] = (byte)((uint)(colbak & 0x0f) + 224);
                    this.color[COLOR_BACKGROUND_COL14] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL14]];
                    this.colorVal[COLOR_BACKGROUND_COL15] = (byte)((uint)(colbak & 0x0f) + 240);
                    this.color[COLOR_BACKGROUND_COL15] = this.display.palette[this.colorVal[COLOR_BACKGROUND_COL15]];
                    break;
                case PRIOR:
                    byte prior = this.memory.ReadByte(this.registerLocation);
                    // gtiaMode takes bits 6–7 and priorityMode bits 0–3: PRIOR 0xC1 gives gtiaMode
                    // 3 and priorityMode 1.
                    this.gtiaMode = (byte)((prior & 0xc0) >> 6);
                    // priorityMode is only updated while it is below 200, so a value of 200 or
                    // more placed in the public field elsewhere holds the mode fixed against PRIOR
                    // writes.
                    if (this.priorityMode < 200)
                    {
                        this.priorityMode = (byte)(prior & 0x0f);
                    }
                    // Bit 16 turns missiles into a fifth player coloured by COLPF3, and bit 32
                    // enables the combined colors for overlapping pairs.
                    this.enabled5thPlayer = BitLogic.IsSet(16, prior);
                    this.enabledMulticolorPlayers = BitLogic.IsSet(32, prior);
                    break;
                case GRACTL:
                    byte gractl = this.memory.ReadByte(this.registerLocation);
                    // autoHandlePlayersMissiles forces both enables on whatever bits the program
                    // wrote.
                    this.enabledMissiles = (this.autoHandlePlayersMissiles || BitLogic.IsSet(1, gractl));
                    this.enabledPlayers = (this.autoHandlePlayersMissiles || BitLogic.IsSet(2, gractl));
                    this.latchedTriggers = BitLogic.IsSet(4, gractl);
                    // Setting the latch bit clears all four sticky triggers, so each write with
                    // bit 4 set starts a fresh latch period.
                    if (this.latchedTriggers)
                    {
                        this.trigger0 = false;
                        this.trigger1 = false;
                        this.trigger2 = false;
                        this.trigger3 = false;
                    }
                    break;
                case HITCLR:
                    // Any write clears every collision flag; the written value is not read.
                    this.collisionMissilePlayfield = 0;
                    this.collisionPlayerPlayfield = 0;
                    this.collisionMissilePlayer = 0;
                    this.collisionPlayerPlayer = 0;
                    break;
                case CONSOL:
                    byte consol = this.memory.ReadByte(this.registerLocation);
                    // Bit 8 drives the volume of sound channel 4, and only when the device has
                    // exactly five channels. An Atari_5200 device turns the volume on when the bit
                    // is set, other devices when it is clear. The event is stamped with the
                    // device's current time.
                    if (device.sound.channel.Count == 5)
                    {
                        if (device is Atari_5200)
                        {
                            device.sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(8, consol) ? 1.0f : 0);
                        }
                        else
                        {
                            device.sound.AddEvent(4, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, BitLogic.IsSet(8, consol) ? 0 : 1.0f);
                        }
                    }
                    break;
            }
            // Marks the pending write as handled.
            this.registerLocation = int.MaxValue;
        }

        /// <summary>
        /// While latching is on, copies button presses into the sticky triggers. A flag set here
        /// stays true until a GRACTL write with bit 4 clears it, so a press shorter than the gap
        /// between TRIG reads is still seen. Player 0 also latches from the cursor button when the
        /// controller type is LIGHTGUN.
        /// </summary>
        public void Update()
        {
            if (this.latchedTriggers)
            {
                if (this.device.controller.player[0].button1 || (this.device.controller.type == Controller.Type.LIGHTGUN && this.device.controller.cursor.button))
                {
                    this.trigger0 = true;
                }
                if (this.device.controller.player[1].button1)
                {
                    this.trigger1 = true;
                }
                if (this.device.controller.player[2].button1)
                {
                    this.trigger2 = true;
                }
                if (this.device.controller.player[3].button1)
                {
                    this.trigger3 = true;
                }
            }
        }

        /// <summary>
        /// True while Run is inside the drawable part of a line. It is set when horizontalPos
        /// reaches HORIZONTAL_DRAWABLE_START on a drawable line and cleared at
        /// HORIZONTAL_DRAWABLE_END.
        /// </summary>
        bool drawable = false;
        /// <summary>
        /// Objects covering the current clock, two bits per pair: player n at bit 2n and missile n
        /// at bit 2n+1. So 0x01 is player 0, 0x02 missile 0, 0x04 player 1 and 0x80 missile 3.
        /// </summary>
        byte playerMissiles = 0;

        /// <summary>
        /// Masks over playerMissiles, named by pair and read right to left: 0001 is pair 0 (0x03),
        /// 0010 is pair 1 (0x0c), 0011 is pairs 0 and 1 (0x0f), and 1011 is pairs 0, 1 and 3
        /// (0xcf).
        /// </summary>
        const byte MULTICOLOR_PLAYERS_0001 = 0x03;
        const byte MULTICOLOR_PLAYERS_0010 = 0x0c;
        const byte MULTICOLOR_PLAYERS_0011 = 0x0f;
        const byte MULTICOLOR_PLAYERS_0100 = 0x30;
        const byte MULTICOLOR_PLAYERS_0111 = 0x3f;
        const byte MULTICOLOR_PLAYERS_1000 = 0xc0;
        const byte MULTICOLOR_PLAYERS_1011 = 0xcf;

        /// <summary>
        /// Objects win over the playfield. The lowest-numbered pair present replaces the pixels
        /// with its color, or with the combined pair color when multicolor is on and the partner
        /// pair is also present. For example, playerMissiles 0x14 (players 1 and 2) selects
        /// COLOR_PLAYERMISSILE1, because pair 1 is tested before pair 2.
        /// </summary>
        private void DrawPlayersMissiles_Prior0001(byte playerMissiles)
        {
            if ((playerMissiles & MULTICOLOR_PLAYERS_0001) > 0)
            {
                if (antic.hiResDisplayMode)
                {
                    // In hi-res modes, each pixel is checked on its own, so half of a clock can
                    // keep a COLOR_PLAYFIELD12 foreground while the other half takes the object
                    // color.
                    if (this.pixel_1 != COLOR_PLAYFIELD12)
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                    }
                    if (this.pixel_2 != COLOR_PLAYFIELD12)
                    {
                        pixel_2 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                    }

                }
                else
                {
                    // Outside hi-res, both pixels of the clock always take the same color.
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0010) > 0)
            {
                if (antic.hiResDisplayMode)
                {
                    if (this.pixel_1 != COLOR_PLAYFIELD12)
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                    }
                    if (this.pixel_2 != COLOR_PLAYFIELD12)
                    {
                        pixel_2 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                    }
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0100) > 0)
            {
                if (antic.hiResDisplayMode)
                {
                    if (this.pixel_1 != COLOR_PLAYFIELD12)
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    }
                    if (this.pixel_2 != COLOR_PLAYFIELD12)
                    {
                        pixel_2 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    }
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_1000) > 0)
            {
                if (antic.hiResDisplayMode)
                {
                    if (this.pixel_1 != COLOR_PLAYFIELD12)
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    }
                    if (this.pixel_2 != COLOR_PLAYFIELD12)
                    {
                        pixel_2 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    }
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    pixel_2 = pixel_1;
                }
            }
        }

        /// <summary>
        /// Pairs 0 and 1 always cover the playfield. Pairs 2 and 3 appear only where pixel_1 is
        /// background or a background-derived index (16 and up). Only pixel_1 is tested and both
        /// pixels get the same color, so player 2 over COLOR_PLAYFIELD0 (index 1) leaves the
        /// playfield showing.
        /// </summary>
        private void DrawPlayersMissiles_Prior0010(byte playerMissiles)
        {
            if ((playerMissiles & MULTICOLOR_PLAYERS_0001) > 0)
            {
                pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                pixel_2 = pixel_1;
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0010) > 0)
            {
                pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                pixel_2 = pixel_1;
            }
            else if (pixel_1 == COLOR_BACKGROUND || pixel_1 >= COLOR_BACKGROUND_LUM0)
            {
                if ((playerMissiles & MULTICOLOR_PLAYERS_0100) > 0)
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    pixel_2 = pixel_1;
                }
                else if ((playerMissiles & MULTICOLOR_PLAYERS_1000) > 0)
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    pixel_2 = pixel_1;
                }
            }

        }

        /// <summary>
        /// Draws an object only where exactly one pair is present and pixel_1 is exactly
        /// COLOR_BACKGROUND; an overlap of two pairs, or any object over another index, turns both
        /// pixels to background. The negated masks skip pairs already ruled out by earlier
        /// branches: with pairs 0 and 2 set (0x11), 0x11 &amp; ~0x03 = 0x10 is non-zero, giving
        /// background.
        /// </summary>
        private void DrawPlayersMissiles_Prior1111(byte playerMissiles)
        {
            if ((playerMissiles & MULTICOLOR_PLAYERS_0001) > 0)
            {
                if ((playerMissiles & ~MULTICOLOR_PLAYERS_0001) > 0 || pixel_1 != COLOR_BACKGROUND)
                {
                    pixel_1 = COLOR_BACKGROUND;
                    pixel_2 = COLOR_BACKGROUND;
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0010) > 0)
            {
                if ((playerMissiles & ~MULTICOLOR_PLAYERS_0011) > 0 || pixel_1 != COLOR_BACKGROUND)
                {
                    pixel_1 = COLOR_BACKGROUND;
                    pixel_2 = COLOR_BACKGROUND;
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0100) > 0)
            {
                if ((playerMissiles & ~MULTICOLOR_PLAYERS_0111) > 0 || pixel_1 != COLOR_BACKGROUND)
                {
                    pixel_1 = COLOR_BACKGROUND;
                    pixel_2 = COLOR_BACKGROUND;
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    pixel_2 = pixel_1;
                }
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_1000) > 0)
            {
                if ((playerMissiles & ~MULTICOLOR_PLAYERS_1011) > 0 || pixel_1 != COLOR_BACKGROUND)
                {
                    pixel_1 = COLOR_BACKGROUND;
                    pixel_2 = COLOR_BACKGROUND;
                }
                else
                {
                    pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    pixel_2 = pixel_1;
                }
            }
        }

        /// <summary>
        /// Leaves pixel_1 and pixel_2 alone and only records the winning pair's color index in
        /// pixel_3, pair 0 first. Run then blends that color with each pixel's playfield luminance
        /// instead of replacing the playfield.
        /// </summary>
        private void DrawPlayersMissiles_Prior0000(byte playerMissiles)
        {
            if ((playerMissiles & MULTICOLOR_PLAYERS_0001) > 0)
            {
                pixel_3 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0010) > 0)
            {
                pixel_3 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_0100) > 0)
            {
                pixel_3 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
            }
            else if ((playerMissiles & MULTICOLOR_PLAYERS_1000) > 0)
            {
                pixel_3 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
            }
        }

        /// <summary>
        /// Objects replace the pixels only where pixel_1 is background or index 3 and up, so
        /// COLOR_PLAYFIELD0 and COLOR_PLAYFIELD1 stay on top. Both pixels always end up equal,
        /// taken from the pair chosen in order 0 to 3.
        /// </summary>
        private void DrawPlayersMissiles_Prior0000_2(byte playerMissiles)
        {
            if (pixel_1 == COLOR_BACKGROUND || pixel_1 >= 3)
            {
                if ((playerMissiles & MULTICOLOR_PLAYERS_0001) > 0)
                {
                    // priority0FixNotOredBlank turns an object over any non-background pixel of
                    // that group into COLOR_BLANK instead of its own color.
                    if (pixel_1 != COLOR_BACKGROUND && priority0FixNotOredBlank == true)
                    {
                        pixel_1 = COLOR_BLANK;
                    }
                    else
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0010) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE0;
                    }
                    pixel_2 = pixel_1;
                }
                else if ((playerMissiles & MULTICOLOR_PLAYERS_0010) > 0)
                {
                    if (pixel_1 != COLOR_BACKGROUND && priority0FixNotOredBlank == true)
                    {
                        pixel_1 = COLOR_BLANK;
                    }
                    else
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0001) > 0 ? COLOR_PLAYERMISSILE01 : COLOR_PLAYERMISSILE1;
                    }
                    pixel_2 = pixel_1;
                }
                else if ((playerMissiles & MULTICOLOR_PLAYERS_0100) > 0)
                {
                    if (pixel_1 != COLOR_BACKGROUND && priority0FixNotOredBlank == true)
                    {
                        pixel_1 = COLOR_BLANK;
                    }
                    else
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_1000) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE2;
                    }
                    pixel_2 = pixel_1;
                }
                else if ((playerMissiles & MULTICOLOR_PLAYERS_1000) > 0)
                {
                    if (pixel_1 != COLOR_BACKGROUND && priority0FixNotOredBlank == true)
                    {
                        pixel_1 = COLOR_BLANK;
                    }
                    else
                    {
                        pixel_1 = enabledMulticolorPlayers && (playerMissiles & MULTICOLOR_PLAYERS_0100) > 0 ? COLOR_PLAYERMISSILE23 : COLOR_PLAYERMISSILE3;
                    }
                    pixel_2 = pixel_1;
                }
            }
        }

        /// <summary>
        /// Advances the beam by one horizontal clock. Inside the drawable window, it finds which
        /// players and missiles cover horizontalPos, ORs in collision flags against the playfield
        /// index already in pixel_1, resolves priority, writes two pixels at display.surfacePos and
        /// advances it by two. Outside the window, it moves the counters and, on each new line,
        /// checks the frame events in a fixed order. Players are evaluated before missiles so
        /// missile-to-player collisions see every player bit for this clock.
        /// </summary>
        public void Run()
        {
            if (this.drawable)
            {
                // Rebuilt from scratch on every clock; no object coverage carries over between
                // clocks.
                playerMissiles = 0;
                
                if (enabledPlayers)
                {
                    //Player 0
                    if (graphicsPlayer0 != 0 && horizontalPos >= positionPlayer0 && horizontalPos < positionPlayerEnd0)
                    {
                        // Picks this clock's graphics bit, counting from bit 7: a 16-wide player
                        // shows each bit for 2 clocks and a 32-wide one for 4. At HPOSP0 100 and
                        // width 16, clock 105 gives offset 5, then 5 / 2 = 2, and tests bit 7 − 2
                        // = 5 (mask 0x20).
                        if (sizePlayer0 == 8 && (graphicsPlayer0 & 1 << 7 - (horizontalPos - positionPlayer0)) > 0
                            || (sizePlayer0 == 16 && (graphicsPlayer0 & 1 << 7 - (horizontalPos - positionPlayer0) / 2) > 0)
                            || (sizePlayer0 == 32 && (graphicsPlayer0 & 1 << 7 - (horizontalPos - positionPlayer0) / 4) > 0))
                        {
                            playerMissiles |= 0b0000_0001;
                            // Collision is judged against pixel_1 only, the left pixel of the
                            // clock. In hi-res modes a COLOR_PLAYFIELD2 pixel registers nothing,
                            // while COLOR_PLAYFIELD12 registers as playfield 2.
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionPlayerPlayfield |= 0b0000_0001;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionPlayerPlayfield |= 0b0000_0010;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    if (!antic.hiResDisplayMode || pixel_1 == COLOR_PLAYFIELD12)
                                    {
                                        collisionPlayerPlayfield |= 0b0000_0100;
                                    }
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionPlayerPlayfield |= 0b0000_1000;
                                    break;
                            }
                        }
                    }

                    //Player 1
                    if (graphicsPlayer1 != 0 && horizontalPos >= positionPlayer1 && horizontalPos < positionPlayerEnd1)
                    {
                        if (sizePlayer1 == 8 && (graphicsPlayer1 & 1 << 7 - (horizontalPos - positionPlayer1)) > 0
                            || (sizePlayer1 == 16 && (graphicsPlayer1 & 1 << 7 - (horizontalPos - positionPlayer1) / 2) > 0)
                            || (sizePlayer1 == 32 && (graphicsPlayer1 & 1 << 7 - (horizontalPos - positionPlayer1) / 4) > 0))
                        {
                            playerMissiles |= 0b0000_0100;
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionPlayerPlayfield |= 0b0001_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionPlayerPlayfield |= 0b0010_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    if (!antic.hiResDisplayMode || pixel_1 == COLOR_PLAYFIELD12)
                                    {
                                        collisionPlayerPlayfield |= 0b0100_0000;
                                    }
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionPlayerPlayfield |= 0b1000_0000;
                                    break;
                            }
                            // Each player-to-player hit is recorded on both sides: player 1 over
                            // player 0 sets bit 1 in player 0's nibble and bit 0 in player 1's
                            // nibble. Only earlier players are tested, because later ones are
                            // evaluated afterwards and test this one themselves.
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001)
                            {
                                collisionPlayerPlayer |= 0b0000_0010;
                                collisionPlayerPlayer |= 0b0001_0000;
                            }
                        }
                    }

                    //Player 2
                    if (graphicsPlayer2 != 0 && horizontalPos >= positionPlayer2 && horizontalPos < positionPlayerEnd2)
                    {
                        if (sizePlayer2 == 8 && (graphicsPlayer2 & 1 << 7 - (horizontalPos - positionPlayer2)) > 0
                            || (sizePlayer2 == 16 && (graphicsPlayer2 & 1 << 7 - (horizontalPos - positionPlayer2) / 2) > 0)
                            || (sizePlayer2 == 32 && (graphicsPlayer2 & 1 << 7 - (horizontalPos - positionPlayer2) / 4) > 0))
                        {
                            playerMissiles |= 0b0001_0000;
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionPlayerPlayfield |= 0b0000_0001_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionPlayerPlayfield |= 0b0000_0010_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    if (!antic.hiResDisplayMode || pixel_1 == COLOR_PLAYFIELD12)
                                    {
                                        collisionPlayerPlayfield |= 0b0000_0100_0000_0000;
                                    }
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionPlayerPlayfield |= 0b0000_1000_0000_0000;
                                    break;
                            }
                            // Player 2 checks players 0 and 1, again setting the matching bit in
                            // both players' nibbles.
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001)
                            {
                                collisionPlayerPlayer |= 0b0000_0100;
                                collisionPlayerPlayer |= 0b0001_0000_0000;
                            }
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100)
                            {
                                collisionPlayerPlayer |= 0b0100_0000;
                                collisionPlayerPlayer |= 0b0010_0000_0000;
                            }
                        }
                    }

                    //Player 3
                    if (graphicsPlayer3 != 0 && horizontalPos >= positionPlayer3 && horizontalPos < positionPlayerEnd3)
                    {
                        if (sizePlayer3 == 8 && (graphicsPlayer3 & 1 << 7 - (horizontalPos - positionPlayer3)) > 0
                            || (sizePlayer3 == 16 && (graphicsPlayer3 & 1 << 7 - (horizontalPos - positionPlayer3) / 2) > 0)
                            || (sizePlayer3 == 32 && (graphicsPlayer3 & 1 << 7 - (horizontalPos - positionPlayer3) / 4) > 0))
                        {
                            playerMissiles |= 0b0100_0000;
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionPlayerPlayfield |= 0b0001_0000_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionPlayerPlayfield |= 0b0010_0000_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    if (!antic.hiResDisplayMode || pixel_1 == COLOR_PLAYFIELD12)
                                    {
                                        collisionPlayerPlayfield |= 0b0100_0000_0000_0000;
                                    }
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionPlayerPlayfield |= 0b1000_0000_0000_0000;
                                    break;
                            }
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001)
                            {
                                collisionPlayerPlayer |= 0b0000_1000;
                                collisionPlayerPlayer |= 0b0001_0000_0000_0000;
                            }
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100)
                            {
                                collisionPlayerPlayer |= 0b1000_0000;
                                collisionPlayerPlayer |= 0b0010_0000_0000_0000;
                            }
                            if ((playerMissiles & 0b0001_0000) == 0b0001_0000)
                            {
                                collisionPlayerPlayer |= 0b0000_1000_0000_0000;
                                collisionPlayerPlayer |= 0b0100_0000_0000_0000;
                            }
                        }
                    }
                }

                //Missiles
                if (enabledMissiles && graphicsMissiles != 0)
                {
                    //Missile 0
                    if (horizontalPos >= positionMissile0 && horizontalPos < positionMissileEnd0)
                    {
                        // Missile n reads bits 2n+1 and 2n of GRAFM, with the left pixel from the
                        // higher bit. For missile 0 at width 4, offset 3 gives 3 / 2 = 1 and tests
                        // bit 1 − 1 = 0.
                        if (sizeMissile0 == 2 && (graphicsMissiles & 1 << 1 - (horizontalPos - positionMissile0)) > 0
                            || (sizeMissile0 == 4 && (graphicsMissiles & 1 << 1 - (horizontalPos - positionMissile0) / 2) > 0)
                            || (sizeMissile0 == 8 && (graphicsMissiles & 1 << 1 - (horizontalPos - positionMissile0) / 4) > 0))
                        {
                            // Unlike players, missiles count COLOR_PLAYFIELD2 and
                            // COLOR_PLAYFIELD12 as playfield 2 in every mode.
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionMissilePlayfield |= 0b0000_0001;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionMissilePlayfield |= 0b0000_0010;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    collisionMissilePlayfield |= 0b0000_0100;
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionMissilePlayfield |= 0b0000_1000;
                                    break;
                            }
                            // In fifth-player mode, the missile writes index 4 (COLOR_PLAYFIELD3)
                            // directly into the pixels, sparing hi-res COLOR_PLAYFIELD12 pixels.
                            // It stays out of playerMissiles, so priority routines ignore it. Its
                            // own playfield collision was already checked against the index that
                            // was there before.
                            if (this.enabled5thPlayer)
                            {
                                if (!antic.hiResDisplayMode || pixel_1 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_1 = 4;
                                }
                                if (!antic.hiResDisplayMode || pixel_2 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_2 = 4;
                                }
                            }
                            else
                            {
                                playerMissiles |= 0b0000_0010;
                            }
                            // Missile-to-player flags use the player bits gathered above. Missile
                            // 0 owns bits 0–3, one per player.
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001) { collisionMissilePlayer |= 0b0000_0001;}
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100) { collisionMissilePlayer |= 0b0000_0010;}
                            if ((playerMissiles & 0b0001_0000) == 0b0001_0000) { collisionMissilePlayer |= 0b0000_0100;}
                            if ((playerMissiles & 0b0100_0000) == 0b0100_0000) { collisionMissilePlayer |= 0b0000_1000;}
                        }
                    }

                    //Missile 1
                    if (horizontalPos >= positionMissile1 && horizontalPos < positionMissileEnd1)
                    {
                        // Missile 1 uses GRAFM bits 3 and 2 and flags into bits 4–7 of each
                        // collision word.
                        if (sizeMissile1 == 2 && (graphicsMissiles & 1 << 3 - (horizontalPos - positionMissile1)) > 0
                            || (sizeMissile1 == 4 && (graphicsMissiles & 1 << 3 - (horizontalPos - positionMissile1) / 2) > 0)
                            || (sizeMissile1 == 8 && (graphicsMissiles & 1 << 3 - (horizontalPos - positionMissile1) / 4) > 0))
                        {
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionMissilePlayfield |= 0b0001_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionMissilePlayfield |= 0b0010_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    collisionMissilePlayfield |= 0b0100_0000;
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionMissilePlayfield |= 0b1000_0000;
                                    break;
                            }
                            if (this.enabled5thPlayer)
                            {
                                if (!antic.hiResDisplayMode || pixel_1 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_1 = 4;
                                }
                                if (!antic.hiResDisplayMode || pixel_2 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_2 = 4;
                                }
                            }
                            else
                            {
                                playerMissiles |= 0b0000_1000;
                            }
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001) { collisionMissilePlayer |= 0b0001_0000; }
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100) { collisionMissilePlayer |= 0b0010_0000; }
                            if ((playerMissiles & 0b0001_0000) == 0b0001_0000) { collisionMissilePlayer |= 0b0100_0000; }
                            if ((playerMissiles & 0b0100_0000) == 0b0100_0000) { collisionMissilePlayer |= 0b1000_0000; }
                        }
                    }

                    //Missile 2
                    if (horizontalPos >= positionMissile2 && horizontalPos < positionMissileEnd2)
                    {
                        if (sizeMissile2 == 2 && (graphicsMissiles & 1 << 5 - (horizontalPos - positionMissile2)) > 0
                            || (sizeMissile2 == 4 && (graphicsMissiles & 1 << 5 - (horizontalPos - positionMissile2) / 2) > 0)
                            || (sizeMissile2 == 8 && (graphicsMissiles & 1 << 5 - (horizontalPos - positionMissile2) / 4) > 0))
                        {
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionMissilePlayfield |= 0b0001_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionMissilePlayfield |= 0b0010_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    collisionMissilePlayfield |= 0b0100_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionMissilePlayfield |= 0b1000_0000_0000;
                                    break;
                            }
                            if (this.enabled5thPlayer)
                            {
                                if (!antic.hiResDisplayMode || pixel_1 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_1 = 4;
                                }
                                if (!antic.hiResDisplayMode || pixel_2 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_2 = 4;
                                }
                            }
                            else
                            {
                                playerMissiles |= 0b0010_0000;
                            }
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001) { collisionMissilePlayer |= 0b0001_0000_0000;}
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100) { collisionMissilePlayer |= 0b0010_0000_0000;}
                            if ((playerMissiles & 0b0001_0000) == 0b0001_0000) { collisionMissilePlayer |= 0b0100_0000_0000;}
                            if ((playerMissiles & 0b0100_0000) == 0b0100_0000) { collisionMissilePlayer |= 0b1000_0000_0000;}
                        }
                    }

                    //Missile 3
                    if (horizontalPos >= positionMissile3 && horizontalPos < positionMissileEnd3)
                    {
                        if (sizeMissile3 == 2 && (graphicsMissiles & 1 << 7 - (horizontalPos - positionMissile3)) > 0
                            || (sizeMissile3 == 4 && (graphicsMissiles & 1 << 7 - (horizontalPos - positionMissile3) / 2) > 0)
                            || (sizeMissile3 == 8 && (graphicsMissiles & 1 << 7 - (horizontalPos - positionMissile3) / 4) > 0))
                        {
                            switch (pixel_1)
                            {
                                case COLOR_PLAYFIELD0:
                                    collisionMissilePlayfield |= 0b0001_0000_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD1:
                                    collisionMissilePlayfield |= 0b0010_0000_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD2:
                                case COLOR_PLAYFIELD12:
                                    collisionMissilePlayfield |= 0b0100_0000_0000_0000;
                                    break;
                                case COLOR_PLAYFIELD3:
                                    collisionMissilePlayfield |= 0b1000_0000_0000_0000;
                                    break;
                            }
                            if (this.enabled5thPlayer)
                            {
                                if (!antic.hiResDisplayMode || pixel_1 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_1 = 4;
                                }
                                if (!antic.hiResDisplayMode || pixel_2 != COLOR_PLAYFIELD12)
                                {
                                    this.pixel_2 = 4;
                                }
                            }
                            else
                            {
                                playerMissiles |= 0b1000_0000;
                            }
                            if ((playerMissiles & 0b0000_0001) == 0b0000_0001) { collisionMissilePlayer |= 0b0001_0000_0000_0000; }
                            if ((playerMissiles & 0b0000_0100) == 0b0000_0100) { collisionMissilePlayer |= 0b0010_0000_0000_0000; }
                            if ((playerMissiles & 0b0001_0000) == 0b0001_0000) { collisionMissilePlayer |= 0b0100_0000_0000_0000; }
                            if ((playerMissiles & 0b0100_0000) == 0b0100_0000) { collisionMissilePlayer |= 0b1000_0000_0000_0000; }
                        }
                    }
                }
             
                // Priority runs only when some object covers this clock. With drawBlankFix set, it
                // is also skipped while antic.displayMode is 0.
                if (playerMissiles > 0)
                {
                    if (this.drawBlankFix == false || this.antic.displayMode > 0)
                    {
                        // Modes 1, 2, 4, 8 and 15 have their own handling; 3 and every other
                        // value, including 0, use the default branch. The flags choose between the
                        // plain routine and the priority-0 routines, which either blend through
                        // pixel_3 or restrict which playfield indices objects may cover.
                        switch (priorityMode)
                        {
                            case 0x01: //00
                                if (priority1Fix)
                                {
                                    DrawPlayersMissiles_Prior0000(playerMissiles);
                                }
                                else
                                {
                                    DrawPlayersMissiles_Prior0001(playerMissiles);
                                }
                                break;
                            case 0x02: //01
                                DrawPlayersMissiles_Prior0010(playerMissiles);
                                break;
                            case 0x03: //00,01
                            default:
                                if (priority0FixNotOred)
                                {
                                    DrawPlayersMissiles_Prior0000_2(playerMissiles);
                                }
                                else if (priority0Fix)
                                {
                                    DrawPlayersMissiles_Prior0000(playerMissiles);
                                }
                                else
                                {
                                    DrawPlayersMissiles_Prior0001(playerMissiles);
                                }
                                break;
                            case 0x04: //10
                                // Objects show only over background or background-derived pixels
                                // (index 0, or 16 and up).
                                if (pixel_1 == COLOR_BACKGROUND || pixel_1 >= COLOR_BACKGROUND_LUM0)
                                {
                                    DrawPlayersMissiles_Prior0001(playerMissiles);
                                }
                                break;
                            case 0x08: //11
                                // Objects show over everything except COLOR_PLAYFIELD0 and
                                // COLOR_PLAYFIELD1 (indices 1 and 2).
                                if (pixel_1 == COLOR_BACKGROUND || pixel_1 > 2)
                                {
                                    DrawPlayersMissiles_Prior0001(playerMissiles);
                                }
                                break;
                            case 0x0f:
                                DrawPlayersMissiles_Prior1111(playerMissiles);
                                break;
                        }
                    }
                    
                }

                // A pending pixel_3 ORs the object's raw color with each playfield pixel's
                // luminance nibble; over background, the object color is used unchanged. With
                // COLPM0 0x46 over a playfield byte of 0x0A, palette entry 0x46 | 0x0A = 0x4E is
                // drawn.
                if (pixel_3 != COLOR_BACKGROUND)
                {
                    byte pf0 = this.colorVal[pixel_1];
                    byte pf2 = this.colorVal[pixel_2];
                    byte pm = this.colorVal[pixel_3];

                    if (pixel_1 != COLOR_BACKGROUND)
                    {
                        this.display.activeSurface[this.display.surfacePos] = this.display.palette[pm | (pf0 & 0x0f)];
                        this.display.surfacePos++;
                    }
                    else
                    {
                        this.display.activeSurface[this.display.surfacePos] = this.color[pixel_3];
                        this.display.surfacePos++;
                    }
                    if (pixel_2 != COLOR_BACKGROUND)
                    {
                        this.display.activeSurface[this.display.surfacePos] = this.display.palette[pm | (pf2 & 0x0f)];
                        this.display.surfacePos++;
                    }
                    else
                    {
                        this.display.activeSurface[this.display.surfacePos] = this.color[pixel_3];
                        this.display.surfacePos++;
                    }
                    // Cleared so the blend applies to this clock only.
                    pixel_3 = 0;
                }
                else
                {
                    // Plain path: the two resolved indices are looked up in color and written in
                    // order.
                    this.display.activeSurface[this.display.surfacePos] = this.color[this.pixel_1];
                    this.display.surfacePos++;
                    this.display.activeSurface[this.display.surfacePos] = this.color[this.pixel_2];
                    this.display.surfacePos++;
                }

                // A pixel whose index reaches flickeringMinColor is also stored in activeOffscreen
                // at the same position. A lower one is replaced by the inactiveOffscreen pixel
                // there when that pixel has non-zero alpha, so an object stored on the other frame
                // still shows. The −2 and −1 offsets point back at the two pixels just written.
                if (this.flickering)
                {
                    if (this.pixel_1 >= flickeringMinColor)
                    {
                        this.display.activeOffscreen[this.display.surfacePos - 2] = this.color[this.pixel_1];
                    }
                    else if (this.display.inactiveOffscreen[this.display.surfacePos - 2].A != 0)
                    {
                        this.display.activeSurface[this.display.surfacePos - 2] = this.display.inactiveOffscreen[this.display.surfacePos - 2];
                    }
                    if (this.pixel_2 >= flickeringMinColor)
                    {
                        this.display.activeOffscreen[this.display.surfacePos - 1] = this.color[this.pixel_2];
                    }
                    else if (this.display.inactiveOffscreen[this.display.surfacePos - 1].A != 0)
                    {
                        this.display.activeSurface[this.display.surfacePos - 1] = this.display.inactiveOffscreen[this.display.surfacePos - 1];
                    }
                }
                this.horizontalPos++;

                // Reaching HORIZONTAL_DRAWABLE_END ends drawing for this line; with the defaults,
                // that is after 160 drawn clocks, or 320 pixels.
                if (this.horizontalPos == HORIZONTAL_DRAWABLE_END)
                {
                    this.drawable = false;
                }
            }
            else
            {
                // Outside the window, horizontalPos runs up to HORIZONTAL_LINE (228) and wraps,
                // moving the beam to the next line.
                this.horizontalPos++;
                if (this.horizontalPos == HORIZONTAL_LINE)
                {
                    this.horizontalPos = 0;
                    this.verticalPos++;
                    this.lineCounter++;

                    // At the first drawable line, the pixels written since the last reset get
                    // artifacting over rows artifactingMin to artifactingMax, turned into pixel
                    // offsets by multiplying by SCREEN_WIDTH. display.Reset then starts the new
                    // frame.
                    if (this.verticalPos == VERTICAL_DRAWABLE_START)
                    {
                        if (artifacting)
                        {
                            this.display.ApplyArtifacting(artifactingMin * SCREEN_WIDTH, artifactingMax * SCREEN_WIDTH, artifactingLevel, artifactingBlueOrange);
                        }
                        this.display.Reset();
                    }
                    if (this.verticalPos == VERTICAL_OVERSCAN_TOP)
                    {
                        this.antic.VerticalOverscan();
                    }
                    if (this.verticalPos == VERTICAL_BLANK)
                    {
                        this.antic.VerticalBlank();
                    }
                    if (this.verticalPos == VERTICAL_LINES)
                    {
                        this.verticalPos = 0;
                    }

                    this.antic.playfieldDraw = (this.verticalPos >= VERTICAL_OVERSCAN_TOP && this.verticalPos < VERTICAL_BLANK && this.antic.enabled_DMA);
                }
                else if (this.horizontalPos == HORIZONTAL_DRAWABLE_START && this.verticalPos >= VERTICAL_DRAWABLE_START && this.verticalPos < VERTICAL_DRAWABLE_END)
                {
                    // Entering the window here means the first drawn clock is the next call, at
                    // horizontalPos 48 by default.
                    this.drawable = true;
                }
            }
            // Reset so stale playfield indices never carry into the next clock; the next pair must
            // be supplied before the following call.
            this.pixel_1 = COLOR_BACKGROUND;
            this.pixel_2 = COLOR_BACKGROUND;
        }
        #region Snapshots
        /// <summary>
        /// Writes state in a fixed order that SetSnapshot reads back field for field, so any change
        /// to one must be mirrored in the other. lineCounter is written only when lineCountFix is
        /// set. Of colorVal, entries 0–31 are written; palette colors are not stored.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(registerLocation);
            snapshot.Write(verticalPos);
            snapshot.Write(horizontalPos);
            snapshot.Write(drawable);
            if (this.lineCountFix)
            {
                snapshot.Write(this.lineCounter);
            }
            snapshot.Write(gtiaMode);
            snapshot.Write(priorityMode);
            for (int i = 0; i < 32; i++)
            {
                snapshot.Write(colorVal[i]);
            }
            snapshot.Write(enabledMissiles);
            snapshot.Write(enabled5thPlayer);
            snapshot.Write(positionMissile0);
            snapshot.Write(positionMissileEnd0);
            snapshot.Write(sizeMissile0);
            snapshot.Write(positionMissile1);
            snapshot.Write(positionMissileEnd1);
            snapshot.Write(sizeMissile1);
            snapshot.Write(positionMissile2);
            snapshot.Write(positionMissileEnd2);
            snapshot.Write(sizeMissile2);
            snapshot.Write(positionMissile3);
            snapshot.Write(positionMissileEnd3);
            snapshot.Write(sizeMissile3);
            snapshot.Write(graphicsMissiles);
            snapshot.Write(enabledPlayers);
            snapshot.Write(enabledMulticolorPlayers);
            snapshot.Write(positionPlayer0);
            snapshot.Write(positionPlayerEnd0);
            snapshot.Write(sizePlayer0);
            snapshot.Write(graphicsPlayer0);
            snapshot.Write(positionPlayer1);
            snapshot.Write(positionPlayerEnd1);
            snapshot.Write(sizePlayer1);
            snapshot.Write(graphicsPlayer1);
            snapshot.Write(positionPlayer2);
            snapshot.Write(positionPlayerEnd2);
            snapshot.Write(sizePlayer2);
            snapshot.Write(graphicsPlayer2);
            snapshot.Write(positionPlayer3);
            snapshot.Write(positionPlayerEnd3);
            snapshot.Write(sizePlayer3);
            snapshot.Write(graphicsPlayer3);
            snapshot.Write(collisionMissilePlayfield);
            snapshot.Write(collisionPlayerPlayfield);
            snapshot.Write(collisionMissilePlayer);
            snapshot.Write(collisionPlayerPlayer);
            snapshot.Write(latchedTriggers);
            snapshot.Write(trigger0);
            snapshot.Write(trigger1);
            snapshot.Write(trigger2);
            snapshot.Write(trigger3);
            return true;
        }

        /// <summary>
        /// Reads in exactly GetSnapshot's order and types. Palette colors are rebuilt from the
        /// restored raw bytes, so display must exist, and the method always returns true.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            registerLocation = snapshot.ReadUInt();
            verticalPos = snapshot.ReadInt();
            horizontalPos = snapshot.ReadInt();
            drawable = snapshot.ReadBoolean();
            if (this.lineCountFix)
            {
                lineCounter = snapshot.ReadByte();
            }
            gtiaMode = snapshot.ReadByte();
            priorityMode = snapshot.ReadByte();
            for (int i = 0; i < 32; i++)
            {
                colorVal[i] = snapshot.ReadByte();
                // Only color entries 0–31 are recomputed here, from the bytes just read.
                color[i] = display.palette[colorVal[i]];
            }
            enabledMissiles = snapshot.ReadBoolean();
            enabled5thPlayer = snapshot.ReadBoolean();
            positionMissile0 = snapshot.ReadInt();
            positionMissileEnd0 = snapshot.ReadInt();
            sizeMissile0 = snapshot.ReadInt();
            positionMissile1 = snapshot.ReadInt();
            positionMissileEnd1 = snapshot.ReadInt();
            sizeMissile1 = snapshot.ReadInt();
            positionMissile2 = snapshot.ReadInt();
            positionMissileEnd2 = snapshot.ReadInt();
            sizeMissile2 = snapshot.ReadInt();
            positionMissile3 = snapshot.ReadInt();
            positionMissileEnd3 = snapshot.ReadInt();
            sizeMissile3 = snapshot.ReadInt();
            graphicsMissiles = snapshot.ReadByte();
            enabledPlayers = snapshot.ReadBoolean();
            enabledMulticolorPlayers = snapshot.ReadBoolean();
            positionPlayer0 = snapshot.ReadInt();
            positionPlayerEnd0 = snapshot.ReadInt();
            sizePlayer0 = snapshot.ReadInt();
            graphicsPlayer0 = snapshot.ReadByte();
            positionPlayer1 = snapshot.ReadInt();
            positionPlayerEnd1 = snapshot.ReadInt();
            sizePlayer1 = snapshot.ReadInt();
            graphicsPlayer1 = snapshot.ReadByte();
            positionPlayer2 = snapshot.ReadInt();
            positionPlayerEnd2 = snapshot.ReadInt();
            sizePlayer2 = snapshot.ReadInt();
            graphicsPlayer2 = snapshot.ReadByte();
            positionPlayer3 = snapshot.ReadInt();
            positionPlayerEnd3 = snapshot.ReadInt();
            sizePlayer3 = snapshot.ReadInt();
            graphicsPlayer3 = snapshot.ReadByte();
            collisionMissilePlayfield = snapshot.ReadUInt();
            collisionPlayerPlayfield = snapshot.ReadUInt();
            collisionMissilePlayer = snapshot.ReadUInt();
            collisionPlayerPlayer = snapshot.ReadUInt();
            latchedTriggers = snapshot.ReadBoolean();
            trigger0 = snapshot.ReadBoolean();
            trigger1 = snapshot.ReadBoolean();
            trigger2 = snapshot.ReadBoolean();
            trigger3 = snapshot.ReadBoolean();
            return true;
        }
        #endregion
        /// <summary>
        /// Adds nothing to dataBlock and always returns true.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, GTIA checkState, int pos)
        {
            return true;
        }

        /// <summary>
        /// Appends a register-name comment to each program line whose instruction mentions an
        /// address in the GTIA window. Offsets shared by a write register and a read register get
        /// both names, as in HPOSP0/M0PF.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int progPos = 0; progPos < programCode.Count; progPos++)
            {
                ProgramLine code = programCode[progPos];
                // 0xff matches no case, so lines outside the window get no comment.
                uint test = 0xff;
                // The value Text.FindHex returns for the text after " $" is treated as an address.
                // A negative result cast to uint becomes a very large number and falls outside the
                // window.
                uint hexPos = (uint)Text.FindHex(code.Instruction, " $");
                if (hexPos >= this.memoryLocation && hexPos < this.memoryLocation + 256)
                {
                    // Uses the same 31 mask as the register handlers, so mirrored addresses get
                    // the same label.
                    test = (hexPos - this.memoryLocation) & CONSOL;
                }

                switch (test)
                {
                    case HPOSP0:
                        // Each label pairs the write name with the read name at that offset.
                        // Offsets 21 and up carry only a write name, since the read registers end
                        // at 20.
                        code.Comment += "; GTIA-HPOSP0/M0PF";
                        break;
                    case HPOSP1:
                        code.Comment += "; GTIA-HPOSP1/M1PF";
                        break;
                    case HPOSP2:
                        code.Comment += "; GTIA-HPOSP2/M2PF";
                        break;
                    case HPOSP3:
                        code.Comment += "; GTIA-HPOSP3/M3PF";
                        break;
                    case HPOSM0:
                        code.Comment += "; GTIA-HPOSM0/P0PF";
                        break;
                    case HPOSM1:
                        code.Comment += "; GTIA-HPOSM1/P1PF";
                        break;
                    case HPOSM2:
                        code.Comment += "; GTIA-HPOSM2/P2PF";
                        break;
                    case HPOSM3:
                        code.Comment += "; GTIA-HPOSM3/P3PF";
                        break;
                    case SIZEP0:
                        code.Comment += "; GTIA-SIZEP0/M0PL";
                        break;
                    case SIZEP1:
                        code.Comment += "; GTIA-SIZEP1/M1PL";
                        break;
                    case SIZEP2:
                        code.Comment += "; GTIA-SIZEP2/M2PL";
                        break;
                    case SIZEP3:
                        code.Comment += "; GTIA-SIZEP3/M3PL";
                        break;
                    case SIZEM:
                        code.Comment += "; GTIA-SIZEM/P0PL";
                        break;
                    case GRAFP0:
                        code.Comment += "; GTIA-GRAFP0/P1PL";
                        break;
                    case GRAFP1:
                        code.Comment += "; GTIA-GRAFP1/P2PL";
                        break;
                    case GRAFP2:
                        code.Comment += "; GTIA-GRAFP2/P3PL";
                        break;
                    case GRAFP3:
                        code.Comment += "; GTIA-GRAFP3/TRIG0";
                        break;
                    case GRAFM:
                        code.Comment += "; GTIA-GRAFM/TRIG1";
                        break;
                    case COLPM0:
                        code.Comment += "; GTIA-COLPM0/TRIG2";
                        break;
                    case COLPM1:
                        code.Comment += "; GTIA-COLPM1/TRIG3";
                        break;
                    case COLPM2:
                        code.Comment += "; GTIA-COLPM2/PAL";
                        break;
                    case COLPM3:
                        code.Comment += "; GTIA-COLPM3";
                        break;
                    case COLPF0:
                        code.Comment += "; GTIA-COLPF0";
                        break;
                    case COLPF1:
                        code.Comment += "; GTIA-COLPF1";
                        break;
                    case COLPF2:
                        code.Comment += "; GTIA-COLPF2";
                        break;
                    case COLPF3:
                        code.Comment += "; GTIA-COLPF3";
                        break;
                    case COLBK:
                        code.Comment += "; GTIA-COLBK";
                        break;
                    case PRIOR:
                        code.Comment += "; GTIA-PRIOR";
                        break;
                    case VDELAY:
                        code.Comment += "; GTIA-VDELAY";
                        break;
                    case GRACTL:
                        code.Comment += "; GTIA-GRACTL";
                        break;
                    case HITCLR:
                        code.Comment += "; GTIA-HITCLR";
                        break;
                    case CONSOL:
                        code.Comment += "; GTIA-CONSOL";
                        break;
                }
            }
        }
    }
}
