using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Emulators
{
    public partial class V9938
    {
        // Constants
        private const int CLOCK = 10752480; // On MSX2, the external clock runs at twice the frequency of the system clock
        /// <summary>
        /// These are the video memory sizes in bytes: 16K, 32K and 128K. Each is a power of two, so
        /// an address can be wrapped with a mask of size - 1.
        /// </summary>
        private const uint VIDEO_MEM_16K = 16384;
        private const uint VIDEO_MEM_32K = 32768;
        private const uint VIDEO_MEM_128K = 131072;

        // Screen
        public const int SCREEN_WIDTH = 512;
        /// <summary>
        /// Each height corresponds to one vertical window below. Changing a height without changing
        /// its start and end constants makes the window sizes disagree.
        /// </summary>
        public const int SCREEN_HEIGHT = 192;
        public const int SCREEN_HEIGHT_EXT = 212;
        public const int SCREEN_HEIGHT_OVERSCAN = 228;
        public const int COLORS = 16;

        // Display timming (NTSC)
        private const int HORIZONTAL_LINE = 342;
        /// <summary>
        /// The visible span is 319 - 63 = 256 positions of the 342 in a line. This is half of
        /// SCREEN_WIDTH.
        /// </summary>
        private const int HORIZONTAL_VISIBLE_START = 63;
        private const int HORIZONTAL_VISIBLE_END = 319;

        /// <summary>
        /// This is the NTSC frame height in lines. VERTICAL_LINES_PAL is the alternative count for
        /// PAL timing.
        /// </summary>
        private const int VERTICAL_LINES = 262;
        private const int VERTICAL_LINES_PAL = 313;
        /// <summary>
        /// The default window runs from 40 to 232, which is 192 lines and matches SCREEN_HEIGHT.
        /// Keep these pairs consistent with the SCREEN_HEIGHT constants.
        /// </summary>
        private const int VERTICAL_VISIBLE_START = 40;
        private const int VERTICAL_VISIBLE_END = 232;
        /// <summary>
        /// The extended window runs from 30 to 242, which is 212 lines and matches
        /// SCREEN_HEIGHT_EXT. It starts 10 lines earlier than the default window.
        /// </summary>
        private const int VERTICAL_VISIBLE_START_EXT = 30;
        private const int VERTICAL_VISIBLE_END_EXT = 242;
        /// <summary>
        /// The overscan end minus the extended start, 258 - 30, gives 228 lines, which matches
        /// SCREEN_HEIGHT_OVERSCAN.
        /// </summary>
        private const int VERTICAL_VISIBLE_END_OVERSCAN = 258;

        // Video modes
        private const int GRAPHICS_MODE_1 = 0;
        private const int TEXT_MODE_1 = 1;
        private const int GRAPHICS_MULTICOLOR_MODE = 2;
        private const int GRAPHICS_MODE_2 = 4;
        private const int GRAPHICS_MODE_3 = 8;
        private const int TEXT_MODE_2 = 9;
        private const int GRAPHICS_MODE_4 = 12;
        private const int GRAPHICS_MODE_5 = 16;
        private const int GRAPHICS_MODE_6 = 20;
        private const int GRAPHICS_MODE_7 = 28;
        public bool pal;

        // Display variables
        private bool fullScreenUpdate;
        private bool flickering;
        private bool generateIRQ;
        private bool enabledIRQ;
        private bool generateLineIRQ;
        private bool enabledLineIRQ;
        private bool irqStatusFix;
        private bool lineIRQStatusFix;
        private byte lineIRQPosition;
        private bool lineIRQOverscan;
        private bool lineIRQOverflow;
        private bool allowNonSafeIRQ;

        // Display Registers
        private bool displayActive;
        private byte videoMode;
        private bool colorBusInputMode;
        private uint videoMemoryAddress;
        private bool verticalSizeExtended; // If true the vertical size is 212 instead of the default 192
        private bool overscan; // It allows to use 228 vertical lines when in 212 mode

        // Position variables
        private uint displayStartLine;
        private bool updateCycle;
        private int verticalPos;
        private int horizontalPos;

        // Video modes variables
        private byte backgroundColor;
        private byte textColor;
        private byte inverseBackgroundColor;
        private byte inverseTextColor;
        private byte blinkingPeriods;
        private bool drawBlankBlack;

        // Sprites
        private bool spritesActive;
        private bool bigSprites;
        private bool scaleSprites;
        private bool collisionDetected;
        private byte[] collisionBuffer;
        private byte[] spriteColorBuffer;
        private byte illegalSpriteIndex;
        private bool illegalSpriteDetected;
        private bool ignoreSpriteLimit;
        private bool ignoreIllegalSprite;
        /// <summary>
        /// The fields tagged with a software title, here and in the command and transfer sections,
        /// are compatibility switches. They change chip behaviour only for that software.
        /// </summary>
        private bool ignoreSpritesFix; //V9938_MSX_PLAYER
        private bool ignoreCollisionFix; //V9938_MSX_PLAYER  
        private bool colorCollisionFix; //Graphx9M

        // Pseudo hroizontal fine scroll (available on V9958 as well as V9938)
        // * As this isn't a hardware supported command like V9958's scroll command,
        //   we have to take care of this here.
        private bool allowTilt;
        private int scrollX;
        private bool allowTiltY;
        private int scrollY;
        private bool scrollFix;

        // VRAM register adresses
        private uint colourTable;
        private uint patternNameTable;
        private uint patternGeneratorTable;
        private uint spriteAttributeTable;
        private uint spriteGeneratorTable;
        private bool memoryAddressFix; //V9938_MSX_PLAYER //space2
        private bool patternAddressFix; //Graphx9M
        private bool interleavingFix; //Yamaha programming false info

        // Registers
        private byte readAheadBuffer; // VRAM read ahead buffer
        private byte activeStatusRegister; // Active status register

        private byte activeControlRegister; // Active control register, set by R1
        private byte activePaletteRegister; // Active color palette register

        private bool increasePaletteRegister; // Alternate color palette method increase control

        private byte commandRegister;

        /// <summary>
        /// This holds DX during transfers to video memory, because the command reads it again after
        /// the registers may have changed.
        /// </summary>
        private byte argumentRegister; // Aux register use to store the value fo DX when transfer VRAM commands

        private byte colorRegister; // Some commands have a special handling of vram access
        private bool colorFound;
        private int colorPosition;

        // HMMx->VRAM, HMMM, LMCM(mod 2), LMMC(mod 2) only
        private byte sourceColor;

        private uint sourceX;
        private uint sourceY;
        private uint destinationX;
        private uint destinationY;
        private uint sizeX;
        private uint sizeY;
        private uint currentX;
        private uint currentY;

        // Command execution
        private bool commandExecution; // True if a command is beign executed
        /// <summary>
        /// This is a uint, not a bool, so it can hold more than an on/off state.
        /// </summary>
        private uint ignoreCommandB;    // Used to prevent the effect of B when internal commands are
        // being used
        private bool fastCommands; // Indicates that the current command
        // will be executed, don't depends on clock
        private int commandExecutionTime; // Fixed time indicator if commandExecution is active

        // Transfer ready
        private bool transferReady;
        private bool transferReadyFix; //Graphx9M
        private bool transferReadyPend; //Graphx9M
        private bool transferReadyFlag; //V9938_MSX_PLAYER

        // Command fix
        private bool sizeYFix; //V9938_MSX_PLAYER
        private bool sizeXFix;  //V9938_MSX_PLAYER
        private bool sizeXModeFix;
        private bool sizeXModeFix_; //Mediamake
        private bool sizeXFixCmdA; //V9938_MSX_PLAYER_NG
        private bool mode6HeightFix; //Obsonet cell skip and high resolution timing fix

        // V9958
        private bool supportV9958;
        private bool supportYJK;
        private byte registerV9958;

        // Maximum X scroll value when display mode is bitmap (ignoring YAE bit)
        private int scrollXV9958;

        /// <summary>
        /// This palette is separate from the 16-entry colour palette, for use by the YJK colour
        /// mode.
        /// </summary>
        public Color[] yjkPalette;

        public Device device;
        public Display display;

        private bool pendIRQ; //V9938_MSX_PLAYER
    }
}
