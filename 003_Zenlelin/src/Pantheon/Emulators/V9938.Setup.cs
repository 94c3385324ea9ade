/*
 * Sets up the MSX video processor emulator: its video and palette memory, sprite scratch buffers,
 * fixed colour tables, and a constructor that configures the emulator from the program's XML
 * description. The constructor finds the Graphics child of device.programElem and turns most
 * attributes into boolean flags just by whether they are present. Three attributes, ignoreCommand,
 * ignoreCommandB and lineIRQFix, are read as integers instead. Only after every flag is set does
 * it call SetUpDisplay and, when YJK support is on, CreateYJKPalette, so both see the final
 * configuration.
 */
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Pantheon.Utils;

namespace Pantheon.Emulators {
    // Class to emulate the MSX video processor.
    public partial class V9938 {
        /// <summary>
        /// Stays -1 unless the Graphics element has an ignoreCommand attribute, in which case the
        /// constructor replaces it with that attribute's integer value.
        /// </summary>
        private int ignoreCommand  = -1;
        public float SCREEN_ASPECT_RATIO = 1.5f;

        private bool transparencyEnabled          = true;

        /// <summary>
        /// The true default only survives when the program has no Graphics element at all; if the
        /// element exists, the constructor sets this from whether the attribute is present, so an
        /// element without transparentColorFix turns it off.
        /// </summary>
        private bool transparentColorFix  = true;
        /// <summary>
        /// Defaults to 1 and changes only when an explicit lineIRQFix integer is given; unlike the
        /// presence flags, it keeps its default when the attribute is missing.
        /// </summary>
        private int lineIRQFix = 1;
        private uint videoMemoryMode              = 0x8000;
        /// <summary>
        /// 131072 bytes (128 KiB) of video RAM; it is public, so code outside the class can read or
        /// load it directly.
        /// </summary>
        public byte[] videoMemory = new byte[131072];
        /// <summary>
        /// Holds 32 bytes, twice the number of entries in the 16-colour palette array below.
        /// </summary>
        private byte[] paletteMemory = new byte[32];
        private uint portFirstByteReceived        = 0xffffffff;

        private byte[] collisionBuffer2 = new byte[256];
        private byte[] spriteColorBuffer2 = new byte[256];
        /// <summary>
        /// Unlike the two 256-byte buffers above, this one has 212 entries.
        /// </summary>
        private byte[] illegalSpriteBuffer = new byte[212];

        /// <summary>
        /// Allocated with 16 default (all-zero) colours; the constructor body never writes to it
        /// directly.
        /// </summary>
        public  Color[] palette      = new Color[16];
        /// <summary>
        /// A fixed 16-colour table in which entry 0 is the only one built with alpha 0, so it is
        /// fully transparent; the three-argument Color constructor makes entries 1 to 15 opaque.
        /// </summary>
        public Color[] ntscPalette = {new Color(0,0,0,0), new Color(0,0,0), new Color(32,192,32), new Color(96,224,96),
                              new Color(32,32,224), new Color(64,96,224), new Color(160,32,32), new Color(64,192,224),
                              new Color(224,32,32), new Color(224,96,96), new Color(192,192,32), new Color(192,192,128),
                              new Color(32,128,32), new Color(192,64,160), new Color(160,160,160), new Color(224,224,224)};

        /// <summary>
        /// 256 colours indexed as green in bits 5-7, red in bits 2-4 and blue in bits 0-1, with red
        /// and green in eight steps from 0 to 255 and blue in four steps (0, 85, 170, 255).
        /// Example: index 77 is binary 01001101, so green 2 gives 73, red 3 gives 109 and blue 1
        /// gives 85, which is entry (109,73,85) in the table.
        /// </summary>
        public Color[] rgbPalette = {
            new Color(0,0,0),        new Color(0,0,85),       new Color(0,0,170),      new Color(0,0,255),    
            new Color(36,0,0),       new Color(36,0,85),      new Color(36,0,170),     new Color(36,0,255),   
            new Color(73,0,0),       new Color(73,0,85),      new Color(73,0,170),     new Color(73,0,255),   
            new Color(109,0,0),      new Color(109,0,85),     new Color(109,0,170),    new Color(109,0,255),  
            new Color(146,0,0),      new Color(146,0,85),     new Color(146,0,170),    new Color(146,0,255),  
            new Color(182,0,0),      new Color(182,0,85),     new Color(182,0,170),    new Color(182,0,255),  
            new Color(219,0,0),      new Color(219,0,85),     new Color(219,0,170),    new Color(219,0,255),  
            new Color(255,0,0),      new Color(255,0,85),     new Color(255,0,170),    new Color(255,0,255),  
            new Color(0,36,0),       new Color(0,36,85),      new Color(0,36,170),     new Color(0,36,255),   
            new Color(36,36,0),      new Color(36,36,85),     new Color(36,36,170),    new Color(36,36,255),  
            new Color(73,36,0),      new Color(73,36,85),     new Color(73,36,170),    new Color(73,36,255),  
            new Color(109,36,0),     new Color(109,36,85),    new Color(109,36,170),   new Color(109,36,255), 
            new Color(146,36,0),     new Color(146,36,85),    new Color(146,36,170),   new Color(146,36,255), 
            new Color(182,36,0),     new Color(182,36,85),    new Color(182,36,170),   new Color(182,36,255), 
            new Color(219,36,0),     new Color(219,36,85),    new Color(219,36,170),   new Color(219,36,255), 
            new Color(255,36,0),     new Color(255,36,85),    new Color(255,36,170),   new Color(255,36,255), 
            new Color(0,73,0),       new Color(0,73,85),      new Color(0,73,170),     new Color(0,73,255),   
            new Color(36,73,0),      new Color(36,73,85),     new Color(36,73,170),    new Color(36,73,255),  
            new Color(73,73,0),      new Color(73,73,85),     new Color(73,73,170),    new Color(73,73,255),  
            new Color(109,73,0),     new Color(109,73,85),    new Color(109,73,170),   new Color(109,73,255), 
            new Color(146,73,0),     new Color(146,73,85),    new Color(146,73,170),   new Color(146,73,255), 
            new Color(182,73,0),     new Color(182,73,85),    new Color(182,73,170),   new Color(182,73,255), 
            new Color(219,73,0),     new Color(219,73,85),    new Color(219,73,170),   new Color(219,73,255), 
            new Color(255,73,0),     new Color(255,73,85),    new Color(255,73,170),   new Color(255,73,255), 
            new Color(0,109,0),      new Color(0,109,85),     new Color(0,109,170),    new Color(0,109,255),  
            new Color(36,109,0),     new Color(36,109,85),    new Color(36,109,170),   new Color(36,109,255), 
            new Color(73,109,0),     new Color(73,109,85),    new Color(73,109,170),   new Color(73,109,255), 
            new Color(109,109,0),    new Color(109,109,85),   new Color(109,109,170),  new Color(109,109,255),
            new Color(146,109,0),    new Color(146,109,85),   new Color(146,109,170),  new Color(146,109,255),
            new Color(182,109,0),    new Color(182,109,85),   new Color(182,109,170),  new Color(182,109,255),
            new Color(219,109,0),    new Color(219,109,85),   new Color(219,109,170),  new Color(219,109,255),
            new Color(255,109,0),    new Color(255,109,85),   new Color(255,109,170),  new Color(255,109,255),
            new Color(0,146,0),      new Color(0,146,85),     new Color(0,146,170),    new Color(0,146,255),  
            new Color(36,146,0),     new Color(36,146,85),    new Color(36,146,170),   new Color(36,146,255), 
            new Color(73,146,0),     new Color(73,146,85),    new Color(73,146,170),   new Color(73,146,255), 
            new Color(109,146,0),    new Color(109,146,85),   new Color(109,146,170),  new Color(109,146,255),
            new Color(146,146,0),    new Color(146,146,85),   new Color(146,146,170),  new Color(146,146,255),
            new Color(182,146,0),    new Color(182,146,85),   new Color(182,146,170),  new Color(182,146,255),
            new Color(219,146,0),    new Color(219,146,85),   new Color(219,146,170),  new Color(219,146,255),
            new Color(255,146,0),    new Color(255,146,85),   new Color(255,146,170),  new Color(255,146,255),
            new Color(0,182,0),      new Color(0,182,85),     new Color(0,182,170),    new Color(0,182,255),  
            new Color(36,182,0),     new Color(36,182,85),    new Color(36,182,170),   new Color(36,182,255), 
            new Color(73,182,0),     new Color(73,182,85),    new Color(73,182,170),   new Color(73,182,255), 
            new Color(109,182,0),    new Color(109,182,85),   new Color(109,182,170),  new Color(109,182,255),
            new Color(146,182,0),    new Color(146,182,85),   new Color(146,182,170),  new Color(146,182,255),
            new Color(182,182,0),    new Color(182,182,85),   new Color(182,182,170),  new Color(182,182,255),
            new Color(219,182,0),    new Color(219,182,85),   new Color(219,182,170),  new Color(219,182,255),
            new Color(255,182,0),    new Color(255,182,85),   new Color(255,182,170),  new Color(255,182,255),
            new Color(0,219,0),      new Color(0,219,85),     new Color(0,219,170),    new Color(0,219,255),  
            new Color(36,219,0),     new Color(36,219,85),    new Color(36,219,170),   new Color(36,219,255), 
            new Color(73,219,0),     new Color(73,219,85),    new Color(73,219,170),   new Color(73,219,255), 
            new Color(109,219,0),    new Color(109,219,85),   new Color(109,219,170),  new Color(109,219,255),
            new Color(146,219,0),    new Color(146,219,85),   new Color(146,219,170),  new Color(146,219,255),
            new Color(182,219,0),    new Color(182,219,85),   new Color(182,219,170),  new Color(182,219,255),
            new Color(219,219,0),    new Color(219,219,85),   new Color(219,219,170),  new Color(219,219,255),
            new Color(255,219,0),    new Color(255,219,85),   new Color(255,219,170),  new Color(255,219,255),
            new Color(0,255,0),      new Color(0,255,85),     new Color(0,255,170),    new Color(0,255,255),  
            new Color(36,255,0),     new Color(36,255,85),    new Color(36,255,170),   new Color(36,255,255), 
            new Color(73,255,0),     new Color(73,255,85),    new Color(73,255,170),   new Color(73,255,255), 
            new Color(109,255,0),    new Color(109,255,85),   new Color(109,255,170),  new Color(109,255,255),
            new Color(146,255,0),    new Color(146,255,85),   new Color(146,255,170),  new Color(146,255,255),
            new Color(182,255,0),    new Color(182,255,85),   new Color(182,255,170),  new Color(182,255,255),
            new Color(219,255,0),    new Color(219,255,85),   new Color(219,255,170),  new Color(219,255,255),
            new Color(255,255,0),    new Color(255,255,85),   new Color(255,255,170),  new Color(255,255,255) };

        /// <summary>
        /// Sixteen fixed colours; in entries 0 to 7, bit 0 adds blue 72, bit 1 adds red 120 and bit
        /// 2 adds green 120, while entries 8 to 15 are listed without that pattern.
        /// </summary>
        public  Color[] spritePalette = {
            new Color(0, 0, 0),        new Color(0, 0, 72), 
            new Color(120, 0, 0),      new Color(120, 0, 72),
            new Color(0, 120, 0),      new Color(0, 120, 72),
            new Color(120, 120, 0),    new Color(120, 120, 72),
            new Color(255, 144, 72),   new Color(0, 0, 255), 
            new Color(255, 0, 0),      new Color(255, 0, 255),
            new Color(0, 255, 0),      new Color(0, 255, 255),
            new Color(255, 255, 0),    new Color(255, 255, 255) };

        /// <summary>
        /// Stores the device first, because the configuration is read from device.programElem, then
        /// applies the Graphics options and only afterwards builds the display.
        /// </summary>
        public V9938(Device device) {
            this.device = device;

            // If the lookup yields null, the whole block is skipped and every field keeps its
            // declared default.
            XmlElement graphicsElem = DOM.GetChild(device.programElem, "Graphics");
            if (graphicsElem != null) {
                // This can only switch pal on; when the attribute is absent the field keeps
                // whatever value it already had.
                if (DOM.HasAttribute(graphicsElem, "pal")) pal = true;
                // Each of these assignments overwrites the field's previous value, so a flag is
                // true exactly when its attribute name appears on the element, whatever its text.
                fullScreenUpdate = DOM.HasAttribute(graphicsElem, "fullScreenUpdate");
                flickering = DOM.HasAttribute(graphicsElem, "flickering");
                drawBlankBlack = DOM.HasAttribute(graphicsElem, "drawBlankBlack");
                transparentColorFix = DOM.HasAttribute(graphicsElem, "transparentColorFix");
                ignoreSpriteLimit = DOM.HasAttribute(graphicsElem, "ignoreSpriteLimit");
                ignoreIllegalSprite = DOM.HasAttribute(graphicsElem, "ignoreIllegalSprite");
                ignoreSpritesFix = DOM.HasAttribute(graphicsElem, "ignoreSpritesFix");
                ignoreCollisionFix = DOM.HasAttribute(graphicsElem, "ignoreCollisionFix");
                colorCollisionFix = DOM.HasAttribute(graphicsElem, "colorCollisionFix");
                // Only the integer attributes are guarded by a presence check, so a missing value
                // leaves the field's default in place.
                if (DOM.HasAttribute(graphicsElem, "ignoreCommand")) {
                    ignoreCommand = DOM.GetAttributeInt(graphicsElem, "ignoreCommand");
                }
                if (DOM.HasAttribute(graphicsElem, "ignoreCommandB")) {
                    // The signed result is cast to uint, so a negative value wraps around; for
                    // example -1 becomes 0xFFFFFFFF.
                    ignoreCommandB = (uint)DOM.GetAttributeInt(graphicsElem, "ignoreCommandB");
                }
                fastCommands = DOM.HasAttribute(graphicsElem, "fastCommands");
                transferReadyFix = DOM.HasAttribute(graphicsElem, "transferReadyFix");
                transferReadyPend = DOM.HasAttribute(graphicsElem, "transferReadyPend");
                sizeYFix = DOM.HasAttribute(graphicsElem, "sizeYFix");
                sizeXFix = DOM.HasAttribute(graphicsElem, "sizeXFix");
                sizeXModeFix = DOM.HasAttribute(graphicsElem, "sizeXModeFix");
                sizeXModeFix_ = DOM.HasAttribute(graphicsElem, "sizeXModeFix_");
                // This has to come after the sizeXModeFix assignment above: the underscored
                // attribute also implies sizeXModeFix, and moving this line earlier would let that
                // assignment clear it again.
                if (sizeXModeFix_) sizeXModeFix = true;
                mode6HeightFix = DOM.HasAttribute(graphicsElem, "mode6HeightFix");
                allowTilt = DOM.HasAttribute(graphicsElem, "allowTilt");
                allowTiltY = DOM.HasAttribute(graphicsElem, "allowTiltY");
                scrollFix = DOM.HasAttribute(graphicsElem, "scrollFix");
                overscan = DOM.HasAttribute(graphicsElem, "overscan");
                memoryAddressFix = DOM.HasAttribute(graphicsElem, "memoryAddressFix");
                patternAddressFix = DOM.HasAttribute(graphicsElem, "patternAddressFix");
                interleavingFix = DOM.HasAttribute(graphicsElem, "interleavingFix");
                sizeXFixCmdA = DOM.HasAttribute(graphicsElem, "sizeXFixCmdA");
                irqStatusFix = DOM.HasAttribute(graphicsElem, "irqStatusFix");
                lineIRQStatusFix = DOM.HasAttribute(graphicsElem, "lineIRQStatusFix");
                lineIRQOverscan = DOM.HasAttribute(graphicsElem, "lineIRQOverscan");
                lineIRQOverflow = DOM.HasAttribute(graphicsElem, "lineIRQOverflow");
                allowNonSafeIRQ = DOM.HasAttribute(graphicsElem, "allowNonSafeIRQ");

                // Read the same way as ignoreCommand: replaced only when the attribute exists,
                // otherwise left at its default of 1.
                if (DOM.HasAttribute(graphicsElem, "lineIRQFix")) {
                    lineIRQFix = DOM.GetAttributeInt(graphicsElem, "lineIRQFix");
                }

                supportV9958 = DOM.HasAttribute(graphicsElem, "supportV9958");
                supportYJK   = DOM.HasAttribute(graphicsElem, "supportYJK");
            }
            // Runs after every flag is final and whether or not a Graphics element was found, so
            // display setup always happens once per instance.
            SetUpDisplay();
            // The YJK palette is built only when supportYJK was set from the Graphics element;
            // without that element it keeps its default value.
            if (supportYJK) CreateYJKPalette();
        }
    }
}
