/*
 * Emulates a PET-family computer built around a 6502 CPU. Initialize creates 64 KB of memory,
 * copies model-specific ROM images from embedded resources into write-protected ranges, and then
 * creates the CPU, two PIA chips, a VIA, the display, the keyboard and sound. Run and Debug step
 * the CPU until one frame's worth of cycles has passed, and after each step they pass its cycle
 * count to the I/O chips and to UpdateDisplay. UpdateDisplay redraws the text screen from memory
 * at 0x8000 once per frame and raises a PIA1 interrupt. CPU accesses inside the I/O register
 * windows go to the matching chip through Memory_Reading and Memory_Writing, and VIA writes also
 * become sound events. A supplied program image is copied into memory once by CheckLoadStart, and
 * the snapshot methods save and restore state in an order they both share.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Pantheon.Emulators {
    // Commodore PET 3032/4032/8032 emulation, based on the MOS 6502 as the main CPU.
    public class Commodore_PET : Device {
        /// <summary>
        /// GetSnapshot writes these two bytes first in every snapshot. CheckSnapshot accepts a
        /// snapshot only when both bytes match DEVICE_ID and RELEASE.
        /// </summary>
        private const byte DEVICE_ID = 0x10;
        private const byte RELEASE = 0x01;

        /// <summary>
        /// Every glyph is an 8x8 cell. The character image therefore holds 8 bytes per character,
        /// one byte per pixel row with the leftmost pixel in bit 7, and screen positions scale by 8
        /// in both directions.
        /// </summary>
        public const int CHARACTER_WIDTH = 8;
        public const int CHARACTER_HEIGHT = 8;
        /// <summary>
        /// Passed to the Display constructor in Initialize along with the pixel size. The same
        /// value is used for both the 320-pixel and the 640-pixel layouts.
        /// </summary>
        public const float SCREEN_ASPECT_RATIO = 1.55f;

        /// <summary>
        /// Values held in the model field. Initialize maps the Hardware element text to one of
        /// these. MODEL_UNKNOWN (0) remains when the text matches none of the five cases; in that
        /// case no ROM images are loaded and GetDebugTitle returns an empty string.
        /// </summary>
        private const uint MODEL_UNKNOWN = 0;
        private const uint MODEL_3032_GRAPHICS = 1;
        private const uint MODEL_3032_BUSINESS = 2;
        private const uint MODEL_4032_GRAPHICS = 3;
        private const uint MODEL_4032_BUSINESS = 4;
        private const uint MODEL_8032_BUSINESS = 5;

        /// <summary>
        /// CPU_CLOCK is the cycle rate used to turn VIA timer values into tone frequencies.
        /// CPU_CYCLES_PER_FRAME is that clock divided by 60 (999960 / 60 = 16666), so one Run call
        /// and one rendered screen match a frame time of 1000/60 ms, as set in FRAME_TIME_MS.
        /// </summary>
        private const int CPU_CLOCK = 999960;
        private const int CPU_CYCLES_PER_FRAME = 16666;

        /// <summary>
        /// These span the whole 64 KB address space. MEMORY_START and MEMORY_AMOUNT size the Memory
        /// object and bound the CPU disassembly range. SCREEN_MEMORY_START is where UpdateDisplay
        /// reads one byte per character cell, row by row.
        /// </summary>
        private const uint MEMORY_START = 0x0000;
        private const uint MEMORY_AMOUNT = 0x10000;
        private const uint SCREEN_MEMORY_START = 0x8000;

        /// <summary>
        /// Set by Initialize from the Hardware element. GetKey reads it to choose the graphics or
        /// business keyboard layout, CheckLoadStart reads it to pick which ROM address to watch,
        /// and GetDebugTitle reads it to pick the title.
        /// </summary>
        public uint model = 0;

        /// <summary>
        /// ROM regions are copied from embedded resources and then marked read-only. BASIC 2 covers
        /// 0xC000-0xDFFF. BASIC 4 starts lower and covers 0xB000-0xDFFF, which is the 12 KB range
        /// the 4032 and 8032 models use.
        /// </summary>
        private const uint ROM_BASIC2_START = 0xC000;
        private const uint ROM_BASIC2_AMOUNT = 0x2000;
        private const uint ROM_BASIC4_START = 0xB000;
        private const uint ROM_BASIC4_AMOUNT = 0x3000;

        /// <summary>
        /// The editor ROM occupies 0xE000-0xE7FF. That range ends below the I/O register windows
        /// starting at 0xE810, so those register addresses are not inside any read-only range.
        /// </summary>
        private const uint ROM_EDITOR_START = 0xE000;
        private const uint ROM_EDITOR_AMOUNT = 0x0800;

        /// <summary>
        /// The system ROM fills the top 4 KB, 0xF000-0xFFFF.
        /// </summary>
        private const uint ROM_SYSTEM_START = 0xF000;
        private const uint ROM_SYSTEM_AMOUNT = 0x1000;

        /// <summary>
        /// Output sample rate of the single-channel Sound object created in Initialize.
        /// </summary>
        private const int SAMPLE_RATE = 22050;

        //
        // HARDWARE
        //

        public Color[] palette = { new Color(0, 0, 0),    // Black
                                    new Color(0, 0xE0, 0),  // Green
                                    new Color(0xE0, 0xE0, 0xE0)    // White

                                  };

        /// <summary>
        /// Defaults to the 80-column layout: 80 x 25 characters of 8x8 pixels gives 640 x 200.
        /// Initialize overwrites these per model before it creates the Display, which keeps the
        /// surface size and the render loop bounds in UpdateDisplay in step. With an unrecognised
        /// model these defaults stay in place.
        /// </summary>
        public int SCREEN_WIDTH = 640;
        public int SCREEN_HEIGHT = 200;
        public int SCREEN_CHAR_WIDTH = 80;
        public int SCREEN_CHAR_HEIGHT = 25;

        //
        // I/O Devices
        //

        public int frameCycle;

        /// <summary>
        /// Base addresses of the memory-mapped I/O chips. Memory_Reading and Memory_Writing forward
        /// an access to PIA1 or PIA2 when it falls within 4 bytes of their base. They forward it to
        /// the VIA when it falls within 16 bytes of the VIA base.
        /// </summary>
        public const uint REGISTERS_PIA1 = 0xE810;
        public const uint REGISTERS_PIA2 = 0xE820;
        public const uint REGISTERS_VIA = 0xE840;
        public const uint REGISTERS_CRTC = 0xE880;

        /// <summary>
        /// Part of the snapshot state; it is saved and restored right after frameCycle.
        /// </summary>
        public byte keyboardRowSelected = 0;
        /// <summary>
        /// Set when the Controller element has a useDigitKeys attribute. In the graphics layout,
        /// GetKey then reports no key for the top-row digit positions. IsKeyDown also lets the
        /// main-row keys D0-D9 press the matrix positions mapped to NumPad0-NumPad9.
        /// </summary>
        public bool useDigitKeys = false;

        /// <summary>
        /// loadStarted true means no program injection is pending. Initialize sets it when no
        /// program image is given, and CheckLoadStart sets it after copying the image. fixPointers
        /// comes from a Hardware attribute; it makes CheckLoadStart compute the end address from
        /// the first stored word plus the image length instead of walking the chain of words.
        /// </summary>
        public bool loadStarted = false;
        public bool fixPointers = false;
        public bool joystickFix = false;

        /// <summary>
        /// I/O chips created in Initialize with their register base addresses. After every CPU step
        /// in Run and Debug, each one is advanced by that step's cycle count. Each also appears in
        /// snapshots and in the debugger data blocks.
        /// </summary>
        public PIA_6520_2 pia1;
        public PIA_6520_2 pia2;
        public PIA_6522 via;

        /// <summary>
        /// Host keys handed to the Keyboard constructor in Initialize. Every key GetKey can return
        /// comes from this set; GetKey returns 0 for matrix positions with no key.
        /// </summary>
        public Keys[] KeyList =
        {
                Keys.D0,                 // 0
                Keys.D1,                 // 1
                Keys.D2,                 // 2
                Keys.D3,                 // 3
                Keys.D4,                 // 4
                Keys.D5,                 // 5
                Keys.D6,                 // 6
                Keys.D7,                 // 7
                Keys.D8,                 // 8
                Keys.D9,                 // 9
                Keys.NumPad0,            // 10
                Keys.NumPad1,            // 11
                Keys.NumPad2,            // 12
                Keys.NumPad3,            // 13
                Keys.NumPad4,            // 14
                Keys.NumPad5,            // 15
                Keys.NumPad6,            // 16
                Keys.NumPad7,            // 17
                Keys.NumPad8,            // 18
                Keys.NumPad9,            // 19
                Keys.Divide,             // 20
                Keys.Multiply,           // 21
                Keys.Add,                // 22
                Keys.Subtract,           // 23
                Keys.Decimal,            // 24
                Keys.A,                  // 25
                Keys.B,                  // 26
                Keys.C,                  // 27
                Keys.D,                  // 28
                Keys.E,                  // 29
                Keys.F,                  // 30
                Keys.G,                  // 31
                Keys.H,                  // 32
                Keys.I,                  // 33
                Keys.J,                  // 34
                Keys.K,                  // 35
                Keys.L,                  // 36
                Keys.M,                  // 37
                Keys.N,                  // 38
                Keys.O,                  // 39
                Keys.P,                  // 40
                Keys.Q,                  // 41
                Keys.R,                  // 42
                Keys.S,                  // 43
                Keys.T,                  // 44
                Keys.U,                  // 45
                Keys.V,                  // 46
                Keys.W,                  // 47
                Keys.X,                  // 48
                Keys.Y,                  // 49
                Keys.Z,                  // 50
                Keys.Escape,             // 51
                Keys.Tab,                // 52
                Keys.LeftControl,        // 53
                Keys.LeftShift,          // 54
                Keys.RightShift,         // 55
                Keys.Back,               // 56
                Keys.Enter,              // 57
                Keys.Space,              // 58
                Keys.Insert,             // 59
                Keys.Delete,             // 60
                Keys.Home,               // 61
                Keys.OemMinus,           // 62
                Keys.OemPlus,            // 63
                Keys.OemOpenBrackets,    // 64
                Keys.OemCloseBrackets,   // 65
                Keys.OemSemicolon,       // 66
                Keys.OemQuotes,          // 67
                Keys.OemTilde,           // 68
                Keys.OemComma,           // 69
                Keys.OemPeriod,          // 70
                Keys.OemQuestion,        // 71
                Keys.OemBackslash,       // 72
                Keys.Left,               // 73
                Keys.Right,              // 74
                Keys.Up,                 // 75
                Keys.Down,               // 76
                Keys.End,                // 77
                Keys.PageDown,           // 78
        };

        /// <summary>
        /// Character generator image, 8 bytes per glyph. UpdateDisplay reads 128 glyphs from the
        /// start of the image, or from byte 1024 onward when the VIA selects the second set. The
        /// highest byte used is therefore 127 * 8 + 7 + 1024 = 2047.
        /// </summary>
        private byte[] charSetROM;

        //
        // Emulation / Disassembly Stuff
        //

        public bool charSetFix = false;
        /// <summary>
        /// Holds the previous answer of cpu.Program_InsidePreassembledCode. IsProgramCodeDirty uses
        /// it to detect the step at which execution leaves that code.
        /// </summary>
        private bool insidePreassembledCode = false;
        /// <summary>
        /// A second Commodore_PET that GetDataBlock builds on demand and loads from a snapshot, so
        /// live chip state can be compared with the snapshot's. It is reset to null whenever
        /// GetDataBlock is called without a snapshot.
        /// </summary>
        private Commodore_PET checkState = null;
        /// <summary>
        /// Switch option toggled through OptionPressed. When it is enabled, UpdateDisplay draws the
        /// foreground in white instead of green.
        /// </summary>
        public Option color;

        /// <summary>
        /// Sets only the frame time and the option. The memory, CPU, pia1, pia2, via, display and
        /// sound objects are built later by Initialize.
        /// </summary>
        public Commodore_PET(XmlElement programElem) : base(programElem) {
            FRAME_TIME_MS = 1000.0 / 60.0;
            color = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, "B/W", "Color mode");
        }

        /// <summary>
        /// Builds the machine in a fixed order: base initialization, memory, model selection, ROM
        /// loading, then the CPU, I/O chips, display, input and sound. ROM loading must come before
        /// the Display is created because it sets the screen size. Returns false if the base fails
        /// or a ROM resource cannot be read. A null programROM is accepted and marks loading as
        /// already done.
        /// </summary>
        public override bool Initialize(byte[] programROM) {
            if (!base.Initialize(programROM)) {
                return false;
            }

            //
            // Hardware init
            //

            memory = new Memory(this, MEMORY_AMOUNT, true);

            // randomize ram values at startup
            if (!DOM.HasChild(programElem, "NoRandomFix")) {
                // Fills RAM with random values unless the program element has a NoRandomFix child.
                memory.Randomize();
            }

            // model can be 3032/3032B/4032/4032B/8032 - with no memory options for now
            string stringVal = DOM.GetChildValue(programElem, "Hardware");

            // The Hardware text must match one of these five strings exactly. Any other string
            // leaves model at its previous value, which is 0 on a new object.
            switch (stringVal) {
                case "3032":
                    this.model = MODEL_3032_GRAPHICS;
                    break;
                case "3032B":
                    this.model = MODEL_3032_BUSINESS;
                    break;
                case "4032":
                    this.model = MODEL_4032_GRAPHICS;
                    break;
                case "4032B":
                    this.model = MODEL_4032_BUSINESS;
                    break;
                case "8032":
                    this.model = MODEL_8032_BUSINESS;
                    break;
            }

            // Each case reads embedded kernel, BASIC, editor and character images.
            // GetManifestResourceStream returns null for a missing resource, so the Length access
            // that follows throws, and the catch makes Initialize return false. In every case each
            // image is written at its start address before its range is marked read-only.
            try {
                switch (this.model) {
                    case MODEL_3032_GRAPHICS:

                        // Kernel
                        Stream kernelStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Kernel2.rom");
                        biosROM = new byte[kernelStream.Length];
                        kernelStream.Read(biosROM, 0, (int)kernelStream.Length);
                        memory.WriteArray(ROM_SYSTEM_START, biosROM);
                        memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                        // Basic 2
                        Stream basicStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_BASIC2.rom");
                        byte[] basic2ROM = new byte[basicStream.Length];
                        basicStream.Read(basic2ROM, 0, (int)basicStream.Length);
                        memory.WriteArray(ROM_BASIC2_START, basic2ROM);
                        memory.SetReadOnly(ROM_BASIC2_START, ROM_BASIC2_AMOUNT);

                        // Editor 2 Graphics ROM
                        Stream editorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Edit2G.rom");
                        byte[] editorROM = new byte[editorStream.Length];
                        editorStream.Read(editorROM, 0, (int)editorStream.Length);
                        memory.WriteArray(ROM_EDITOR_START, editorROM);
                        memory.SetReadOnly(ROM_EDITOR_START, ROM_EDITOR_AMOUNT);

                        // CharSet ROM
                        Stream charSetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_CharSet2.rom");
                        charSetROM = new byte[charSetStream.Length];
                        charSetStream.Read(charSetROM, 0, (int)charSetStream.Length);
                        // The 40-column models use a 320 x 200 surface: 40 columns x 8 pixels by
                        // 25 rows x 8 pixels.
                        SCREEN_WIDTH = 320;
                        SCREEN_HEIGHT = 200;
                        SCREEN_CHAR_WIDTH = 40;
                        SCREEN_CHAR_HEIGHT = 25;

                        break;
                    // Same as the graphics 3032 except that it loads the business editor image.
                    // The keyboard layout difference comes from GetKey, not from this step.
                    case MODEL_3032_BUSINESS:

                        // Kernel
                        kernelStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Kernel2.rom");
                        biosROM = new byte[kernelStream.Length];
                        kernelStream.Read(biosROM, 0, (int)kernelStream.Length);
                        memory.WriteArray(ROM_SYSTEM_START, biosROM);
                        memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                        // Basic 2
                        basicStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_BASIC2.rom");
                        byte[] b_basic2ROM = new byte[basicStream.Length];
                        basicStream.Read(b_basic2ROM, 0, (int)basicStream.Length);
                        memory.WriteArray(ROM_BASIC2_START, b_basic2ROM);
                        memory.SetReadOnly(ROM_BASIC2_START, ROM_BASIC2_AMOUNT);

                        // Editor 2 Business ROM
                        editorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Edit2B.rom");
                        byte[] businessEditorROM = new byte[editorStream.Length];
                        editorStream.Read(businessEditorROM, 0, (int)editorStream.Length);
                        memory.WriteArray(ROM_EDITOR_START, businessEditorROM);
                        memory.SetReadOnly(ROM_EDITOR_START, ROM_EDITOR_AMOUNT);

                        // CharSet ROM
                        charSetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_CharSet2.rom");
                        charSetROM = new byte[charSetStream.Length];
                        charSetStream.Read(charSetROM, 0, (int)charSetStream.Length);
                        SCREEN_WIDTH = 320;
                        SCREEN_HEIGHT = 200;
                        SCREEN_CHAR_WIDTH = 40;
                        SCREEN_CHAR_HEIGHT = 25;

                        break;
                    // The 4032 models switch to the kernel 4 and BASIC 4 images, loading BASIC at
                    // 0xB000 over 12 KB. They use the same character set image as the 3032.
                    case MODEL_4032_GRAPHICS:

                        // Kernel
                        Stream s_kernelStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Kernel4.rom");
                        biosROM = new byte[s_kernelStream.Length];
                        s_kernelStream.Read(biosROM, 0, (int)s_kernelStream.Length);
                        memory.WriteArray(ROM_SYSTEM_START, biosROM);
                        memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                        // Basic 4
                        Stream s_basicStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_BASIC4.rom");
                        byte[] basic4ROM = new byte[s_basicStream.Length];
                        s_basicStream.Read(basic4ROM, 0, (int)s_basicStream.Length);
                        memory.WriteArray(ROM_BASIC4_START, basic4ROM);
                        memory.SetReadOnly(ROM_BASIC4_START, ROM_BASIC4_AMOUNT);

                        // Editor 4 Graphics ROM
                        Stream s_editorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Edit40G.rom");
                        byte[] s_editorROM = new byte[s_editorStream.Length];
                        s_editorStream.Read(s_editorROM, 0, (int)s_editorStream.Length);
                        memory.WriteArray(ROM_EDITOR_START, s_editorROM);
                        memory.SetReadOnly(ROM_EDITOR_START, ROM_EDITOR_AMOUNT);

                        // CharSet ROM
                        Stream s_charSetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_CharSet2.rom");
                        charSetROM = new byte[s_charSetStream.Length];
                        s_charSetStream.Read(charSetROM, 0, (int)s_charSetStream.Length);
                        SCREEN_WIDTH = 320;
                        SCREEN_HEIGHT = 200;
                        SCREEN_CHAR_WIDTH = 40;
                        SCREEN_CHAR_HEIGHT = 25;

                        break;
                    case MODEL_4032_BUSINESS:

                        // Kernel
                        s_kernelStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Kernel4.rom");
                        biosROM = new byte[s_kernelStream.Length];
                        s_kernelStream.Read(biosROM, 0, (int)s_kernelStream.Length);
                        memory.WriteArray(ROM_SYSTEM_START, biosROM);
                        memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                        // Basic 4
                        s_basicStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_BASIC4.rom");
                        byte[] b_basic4ROM = new byte[s_basicStream.Length];
                        s_basicStream.Read(b_basic4ROM, 0, (int)s_basicStream.Length);
                        memory.WriteArray(ROM_BASIC4_START, b_basic4ROM);
                        memory.SetReadOnly(ROM_BASIC4_START, ROM_BASIC4_AMOUNT);

                        // Editor 4 Business ROM
                        s_editorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Edit40B.rom");
                        byte[] businessX1EditorROM = new byte[s_editorStream.Length];
                        s_editorStream.Read(businessX1EditorROM, 0, (int)s_editorStream.Length);
                        memory.WriteArray(ROM_EDITOR_START, businessX1EditorROM);
                        memory.SetReadOnly(ROM_EDITOR_START, ROM_EDITOR_AMOUNT);

                        // CharSet ROM
                        s_charSetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_CharSet2.rom");
                        charSetROM = new byte[s_charSetStream.Length];
                        s_charSetStream.Read(charSetROM, 0, (int)s_charSetStream.Length);
                        SCREEN_WIDTH = 320;
                        SCREEN_HEIGHT = 200;
                        SCREEN_CHAR_WIDTH = 40;
                        SCREEN_CHAR_HEIGHT = 25;

                        break;
                    // The 8032 uses the same kernel and BASIC images as the 4032, with an
                    // 80-column editor image, and keeps the 640 x 200, 80 x 25 layout.
                    case MODEL_8032_BUSINESS:

                        // Kernel
                        s_kernelStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Kernel4.rom");
                        biosROM = new byte[s_kernelStream.Length];
                        s_kernelStream.Read(biosROM, 0, (int)s_kernelStream.Length);
                        memory.WriteArray(ROM_SYSTEM_START, biosROM);
                        memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                        // Basic 4
                        s_basicStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_BASIC4.rom");
                        byte[] b_basic8ROM = new byte[s_basicStream.Length];
                        s_basicStream.Read(b_basic8ROM, 0, (int)s_basicStream.Length);
                        memory.WriteArray(ROM_BASIC4_START, b_basic8ROM);
                        memory.SetReadOnly(ROM_BASIC4_START, ROM_BASIC4_AMOUNT);

                        // Editor 80 Business ROM
                        s_editorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_Edit80B.rom");
                        byte[] businessX2EditorROM = new byte[s_editorStream.Length];
                        s_editorStream.Read(businessX2EditorROM, 0, (int)s_editorStream.Length);
                        memory.WriteArray(ROM_EDITOR_START, businessX2EditorROM);
                        memory.SetReadOnly(ROM_EDITOR_START, ROM_EDITOR_AMOUNT);

                        // CharSet ROM
                        s_charSetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Commodore_PET_CharSet2.rom");
                        charSetROM = new byte[s_charSetStream.Length];
                        s_charSetStream.Read(charSetROM, 0, (int)s_charSetStream.Length);
                        SCREEN_WIDTH = 640;
                        SCREEN_HEIGHT = 200;
                        SCREEN_CHAR_WIDTH = 80;
                        SCREEN_CHAR_HEIGHT = 25;

                        break;
                    }
            }
            catch {
                // Any exception while reading resources stops initialization before the CPU or
                // chips are created.
                return false;
            }

            // With no program image there is nothing to inject, and CheckLoadStart indexes
            // programROM. Marking the load as done keeps Run and Debug from calling it.
            if (programROM == null) {
                loadStarted = true;
            }

            // Created after the memory and ROMs exist. pia1 and pia2 share the PIA_6520_2 type and
            // differ only in their base address.
            cpu = new MOS6502(this);

            pia1 = new PIA_6520_2(this, REGISTERS_PIA1);
            pia2 = new PIA_6520_2(this, REGISTERS_PIA2);
            via = new PIA_6522(this, REGISTERS_VIA);

            // Uses the per-model SCREEN_WIDTH and SCREEN_HEIGHT set above, along with the
            // three-colour palette.
            display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);
            // Controller, Keyboard and the joystickFix and useDigitKeys flags all read the same
            // Controller child. charSetFix and fixPointers come from attributes on the Hardware
            // child.
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "joystickFix")) {
                joystickFix = true;
            }

            // Volume defaults to 0.5 and can be replaced by the Sound element's volume attribute.
            // The Sound object receives 0.35 times this value, which is 0.175 by default.
            float volume = 0.5F;

            if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "volume")) {
                volume = DOM.GetAttributeFloat(DOM.GetChild(programElem, "Sound"), "volume");
            }

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "useDigitKeys")) {
                this.useDigitKeys = true;
            }

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "charSetFix")) {
                this.charSetFix = true;
            }

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "fixPointers")) {
                this.fixPointers = true;
            }

            sound = new Sound(1, SAMPLE_RATE, 0.35f * volume);

            // A two-step true/false pattern is registered on channel 0 at time 0. Later VIA writes
            // in Memory_Writing change only that channel's volume and frequency.
            bool[] pattern = new bool[2];
            pattern[0] = true;
            pattern[1] = false;
            sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, pattern);

            return true;
        }

        /// <summary>
        /// Converts elapsed CPU cycles to milliseconds at 999 cycles per ms, so one 16666-cycle
        /// frame is about 16.68 ms. Memory_Writing uses this value to time-stamp sound events.
        /// Returns 0 before the CPU exists.
        /// </summary>
        public override double GetCurrentTimeMS() {
            if (cpu == null) {
                return 0;
            }
            return cpu.totalCyclesSpent / 999.0;
        }

        /// <summary>
        /// Reports the raw total cycle count as text, or an empty string before Initialize has
        /// created the CPU.
        /// </summary>
        public override string GetRuntimeStatus() {
            if (cpu == null) {
                return "";
            }
            return cpu.totalCyclesSpent.ToString();
        }

        /// <summary>
        /// Builds a new one-element list on every call. Its order defines the 1-based indices that
        /// OptionPressed(int) switches on.
        /// </summary>
        public override List<Option> GetOptions() {
            return new List<Option> {
                color
            };
        }

        /// <summary>
        /// Maps an Option to its 1-based position in GetOptions. An option that is not in the list
        /// gives IndexOf -1, hence index 0, which matches no case and does nothing.
        /// </summary>
        public override void OptionPressed(Option option) {
            OptionPressed(GetOptions().IndexOf(option) + 1);
        }
        /// <summary>
        /// Index 1 toggles the color option, and UpdateDisplay reads the new value on the next
        /// rendered frame.
        /// </summary>
        public override void OptionPressed(int index) {
            switch (index) {
                case 1:
                    color.Enabled = !color.Enabled;
                    break;
            }
        }

        /// <summary>
        /// Both branches return the base implementation's result for the same index.
        /// </summary>
        public override List<Control> GetControls(int index) {
            switch (index) {
                case 4:
                    return base.GetControls(index);
                default:
                    return base.GetControls(index);
            }
        }

        /// <summary>
        /// Stores status code 1 for a press and 3 for a release at the given keyboard index.
        /// </summary>
        public override void KeyPressed(int index) {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index) {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// Fills one list in a fixed order: the CPU across the whole 64 KB, then this device's own
        /// Disassemble, then the PIA1, PIA2 and VIA listings.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode) {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            pia1.Disassemble(programCode);
            pia2.Disassemble(programCode);
            via.Disassemble(programCode);
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode) { }

        /// <summary>
        /// Returns true only on the call where the CPU was inside preassembled code last time and
        /// is outside it now, so the listing is regenerated once per exit. The stored flag is
        /// updated on every call, so two calls in a row cannot both return true.
        /// </summary>
        public override bool IsProgramCodeDirty() {
            bool regenerate = false;

            bool inside = cpu.Program_InsidePreassembledCode();
            if (!inside && insidePreassembledCode) {
                regenerate = true;
            }
            insidePreassembledCode = inside;

            return regenerate;
        }
        /// <summary>
        /// Returns the same string Initialize matched for the current model, or an empty string for
        /// an unknown model.
        /// </summary>
        public override string GetDebugTitle() {
            switch (model) {
                case MODEL_3032_GRAPHICS:
                    return "3032";
                case MODEL_3032_BUSINESS:
                    return "3032B";
                case MODEL_4032_GRAPHICS:
                    return "4032";
                case MODEL_4032_BUSINESS:
                    return "4032B";
                case MODEL_8032_BUSINESS:
                    return "8032";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Titles for the three debugger data blocks. Index 2 covers both PIAs in one block.
        /// </summary>
        public override string GetDataBlockTitle(int index) {
            switch (index) {
                case 0:
                    return "CPU - MOS6502";
                case 1:
                    return "VIA";
                case 2:
                    return "PIA1/2";
                default:
                    return "";
            }
        }

        /// <summary>
        /// With a snapshot, this builds checkState once as a separate machine from the same XML
        /// element. That machine is initialized without a program, so it never injects one. The
        /// snapshot is loaded into it, and its matching chip is passed to GetStatus for comparison.
        /// Without a snapshot, checkState is dropped and null is passed. Indices outside 0-2 return
        /// false.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot) {
            if (snapshot != null) {
                if (checkState == null) {
                    checkState = new Commodore_PET(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else {
                checkState = null;
            }

            switch (index) {
                case 0:
                    return cpu.GetStatus(dataBlock, checkState?.cpu);
                case 1:
                    return via.GetStatus(dataBlock, checkState?.via);
                case 2:
                    // Both PIAs write into the same list; PIA1 gets 0 as its third argument and
                    // PIA2 gets 16. The block succeeds only if both succeed, and PIA2 is not
                    // queried when PIA1 fails.
                    if (pia1.GetStatus(dataBlock, checkState?.pia1, 0)) {
                        if (pia2.GetStatus(dataBlock, checkState?.pia2, 16)) {
                            return true;
                        }
                    }
                    return false;
            }

            return false;
        }

        public override string GetDataBlockInfo(int index) {
            return "";
        }

        /// <summary>
        /// Accepts a snapshot only when both header bytes equal this device's ID 0x10 and release
        /// 0x01.
        /// </summary>
        public override bool CheckSnapshot(byte deviceID, byte release) {
            return (deviceID == DEVICE_ID && release == RELEASE);
        }

        /// <summary>
        /// Writes the header, then the device fields, then each component, in a fixed order.
        /// SetSnapshot reads back in exactly this order after skipping the header, so adding a
        /// field means changing both methods the same way. The &amp;&amp; chain stops at the first
        /// component that fails, leaving later ones unwritten, and the snapshot is closed either
        /// way.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot) {
            bool result = false;

            snapshot.Write(Commodore_PET.DEVICE_ID);
            snapshot.Write(Commodore_PET.RELEASE);
            snapshot.Write(frameCycle);
            snapshot.Write(keyboardRowSelected);
            snapshot.Write(loadStarted);

            if (cpu.GetSnapshot(snapshot) &&
                pia1.GetSnapshot(snapshot) &&
                pia2.GetSnapshot(snapshot) &&
                via.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot)) {
                result = true;
            }

            snapshot.Close();
            return result;
        }

        public override bool SetSnapshot(Snapshot snapshot) {
            bool result = false;

            // Skips the two header bytes written by GetSnapshot without comparing them;
            // CheckSnapshot is the method that compares them.
            snapshot.ReadByte();
            snapshot.ReadByte();
            frameCycle = snapshot.ReadInt();
            keyboardRowSelected = snapshot.ReadByte();
            loadStarted = snapshot.ReadBoolean();

            // Restores the components in the order GetSnapshot saved them. A failure stops the
            // chain, leaves the remaining components in their current state and returns false.
            if (cpu.SetSnapshot(snapshot) &&
                pia1.SetSnapshot(snapshot) &&
                pia2.SetSnapshot(snapshot) &&
                via.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) &&
                sound.SetSnapshot(snapshot)) {
                result = true;
            }

            snapshot.Close();
            return result;
        }


        //
        // Keyboard mapping
        //

        public Keys GetKey(int row, int column) {
            // Maps a keyboard matrix position (rows 0-9, columns 0-7) to the host key that drives
            // it. The graphics models use one layout and the business models another. A result of
            // 0 means no host key. Positions outside these ranges, and unknown models, fall
            // through to the 0 at the end.
            switch (model) {
                case MODEL_3032_GRAPHICS:
                case MODEL_4032_GRAPHICS:
                    // Row0
                    switch (row) {
                        case 0:
                            switch (column) {
                                case 0:
                                    // With useDigitKeys set, the ten digit positions in rows 0 and
                                    // 1 report no key. Host digit keys then reach the matrix only
                                    // through the NumPad positions, via the fallback in IsKeyDown.
                                    return useDigitKeys ? 0 : Keys.D1;
                                case 1:
                                    return useDigitKeys ? 0 : Keys.D3;
                                case 2:
                                    return useDigitKeys ? 0 : Keys.D5;
                                case 3:
                                    return useDigitKeys ? 0 : Keys.D7;
                                case 4:
                                    return useDigitKeys ? 0 : Keys.D9;
                                case 5:
                                    return Keys.Back;
                                case 6:
                                    return Keys.Home;
                                case 7:
                                    return 0;
                            }
                            break;
                        // Row1
                        case 1:
                            switch (column) {
                                case 0:
                                    return useDigitKeys ? 0 : Keys.D2;
                                case 1:
                                    return useDigitKeys ? 0 : Keys.D4;
                                case 2:
                                    return useDigitKeys ? 0 : Keys.D6;
                                case 3:
                                    return useDigitKeys ? 0 : Keys.D8;
                                case 4:
                                    return useDigitKeys ? 0 : Keys.D0;
                                case 5:
                                    return 0;
                                case 6:
                                    return 0;
                                case 7:
                                    return Keys.Delete;
                            }
                            break;
                        // Row2
                        case 2:
                            switch (column) {
                                case 0:
                                    return Keys.Q;
                                case 1:
                                    return Keys.E;
                                case 2:
                                    return Keys.T;
                                case 3:
                                    return Keys.U;
                                case 4:
                                    return Keys.O;
                                case 5:
                                    return Keys.Insert;
                                case 6:
                                    return Keys.NumPad7;
                                case 7:
                                    return Keys.NumPad9;
                            }
                            break;
                        // Row3
                        case 3:
                            switch (column) {
                                case 0:
                                    return Keys.W;
                                case 1:
                                    return Keys.R;
                                case 2:
                                    return Keys.Y;
                                case 3:
                                    return Keys.I;
                                case 4:
                                    return Keys.P;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.NumPad8;
                                case 7:
                                    return Keys.OemBackslash;
                            }
                            break;
                        // Row 4
                        case 4:
                            switch (column) {
                                case 0:
                                    return Keys.A;
                                case 1:
                                    return Keys.D;
                                case 2:
                                    return Keys.G;
                                case 3:
                                    return Keys.J;
                                case 4:
                                    return Keys.L;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.NumPad4;
                                case 7:
                                    return Keys.NumPad6;
                            }
                            break;
                        // Row 5
                        case 5:
                            switch (column) {
                                case 0:
                                    return Keys.S;
                                case 1:
                                    return Keys.F;
                                case 2:
                                    return Keys.H;
                                case 3:
                                    return Keys.K;
                                case 4:
                                    return Keys.OemTilde;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.NumPad5;
                                case 7:
                                    return Keys.Multiply;
                            }
                            break;
                        // Row 6
                        case 6:
                            switch (column) {
                                case 0:
                                    return Keys.Z;
                                case 1:
                                    return Keys.C;
                                case 2:
                                    return Keys.B;
                                case 3:
                                    return Keys.M;
                                case 4:
                                    return Keys.OemSemicolon;
                                case 5:
                                    return Keys.Enter;
                                case 6:
                                    return Keys.NumPad1;
                                case 7:
                                    return Keys.NumPad3;
                            }
                            break;
                        // Row 7
                        case 7:
                            switch (column) {
                                case 0:
                                    return Keys.X;
                                case 1:
                                    return Keys.V;
                                case 2:
                                    return Keys.N;
                                case 3:
                                    return Keys.OemComma;
                                case 4:
                                    return Keys.OemQuestion;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.NumPad2;
                                case 7:
                                    return Keys.Add;
                            }
                            break;
                        // Row 8
                        case 8:
                            switch (column) {
                                case 0:
                                    return Keys.LeftShift;
                                case 1:
                                    return Keys.OemQuotes;
                                case 2:
                                    return Keys.OemCloseBrackets;
                                case 3:
                                    return 0;
                                case 4:
                                    return Keys.PageDown;
                                case 5:
                                    return Keys.RightShift;
                                case 6:
                                    return Keys.NumPad0;
                                case 7:
                                    return Keys.Subtract;
                            }
                            break;
                        // Row 9
                        case 9:
                            switch (column) {
                                case 0:
                                    return Keys.LeftControl;
                                case 1:
                                    return Keys.OemOpenBrackets;
                                case 2:
                                    return Keys.Space;
                                case 3:
                                    return Keys.End;
                                case 4:
                                    return 0;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.OemPeriod;
                                case 7:
                                    return Keys.OemPlus;
                            }
                            break;
                    }
                    break;
                // The business layout maps D0-D9 directly in rows 0, 1 and 9 whatever useDigitKeys
                // is. With that flag set, a digit key also presses the NumPad position IsKeyDown
                // pairs it with; for example, D1 presses both row 1 column 0 and row 8 column 7.
                case MODEL_3032_BUSINESS:
                case MODEL_4032_BUSINESS:
                case MODEL_8032_BUSINESS:
                    // Row0
                    switch (row) {
                        case 0:
                            switch (column) {
                                case 0:
                                    return Keys.D2;
                                case 1:
                                    return Keys.D5;
                                case 2:
                                    return Keys.D8;
                                case 3:
                                    return Keys.OemMinus;
                                case 4:
                                    return Keys.NumPad8;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.Right;
                                case 7:
                                    return 0;
                            }
                            break;
                        // Row1
                        case 1:
                            switch (column) {
                                case 0:
                                    return Keys.D1;
                                case 1:
                                    return Keys.D4;
                                case 2:
                                    return Keys.D7;
                                case 3:
                                    return Keys.D0;
                                case 4:
                                    return Keys.NumPad7;
                                case 5:
                                    return 0;
                                case 6:
                                    return Keys.Up;
                                case 7:
                                    return Keys.NumPad9;
                            }
                            break;
                        // Row2
                        case 2:
                            switch (column) {
                                case 0:
                                    return Keys.Escape;
                                case 1:
                                    return Keys.S;
                                case 2:
                                    return Keys.F;
                                case 3:
                                    return Keys.H;
                                case 4:
                                    return Keys.OemSemicolon;
                                case 5:
                                    return Keys.K;
                                case 6:
                                    return Keys.OemBackslash;
                                case 7:
                                    return Keys.NumPad5;
                            }
                            break;
                        // Row3
                        case 3:
                            switch (column) {
                                case 0:
                                    return Keys.A;
                                case 1:
                                    return Keys.D;
                                case 2:
                                    return Keys.G;
                                case 3:
                                    return Keys.J;
                                case 4:
                                    return Keys.Enter;
                                case 5:
                                    return Keys.L;
                                case 6:
                                    return Keys.OemOpenBrackets;
                                case 7:
                                    return Keys.NumPad6;
                            }
                            break;
                        // Row 4
                        case 4:
                            switch (column) {
                                case 0:
                                    return Keys.Tab;
                                case 1:
                                    return Keys.W;
                                case 2:
                                    return Keys.R;
                                case 3:
                                    return Keys.Y;
                                case 4:
                                    return Keys.OemTilde;
                                case 5:
                                    return Keys.I;
                                case 6:
                                    return Keys.P;
                                case 7:
                                    return Keys.Back;
                            }
                            break;
                        // Row 5
                        case 5:
                            switch (column) {
                                case 0:
                                    return Keys.Q;
                                case 1:
                                    return Keys.E;
                                case 2:
                                    return Keys.T;
                                case 3:
                                    return Keys.U;
                                case 4:
                                    return Keys.Down;
                                case 5:
                                    return Keys.O;
                                case 6:
                                    return Keys.OemCloseBrackets;
                                case 7:
                                    return Keys.NumPad4;
                            }
                            break;
                        // Row 6
                        case 6:
                            switch (column) {
                                case 0:
                                    return Keys.LeftShift;
                                case 1:
                                    return Keys.C;
                                case 2:
                                    return Keys.B;
                                case 3:
                                    return Keys.OemPeriod;
                                case 4:
                                    return 0;
                                case 5:
                                    return Keys.Down;
                                case 6:
                                    return Keys.RightShift;
                                case 7:
                                    return Keys.NumPad3;
                            }
                            break;
                        // Row 7
                        case 7:
                            switch (column) {
                                case 0:
                                    return Keys.Z;
                                case 1:
                                    return Keys.V;
                                case 2:
                                    return Keys.N;
                                case 3:
                                    return Keys.OemComma;
                                case 4:
                                    return Keys.NumPad0;
                                case 5:
                                    return 0;
                                case 6:
                                    return 0;
                                case 7:
                                    return Keys.NumPad2;
                            }
                            break;
                        // Row 8
                        case 8:
                            switch (column) {
                                case 0:
                                    return 0;
                                case 1:
                                    return Keys.X;
                                case 2:
                                    return Keys.Space;
                                case 3:
                                    return Keys.M;
                                case 4:
                                    return Keys.Home;
                                case 5:
                                    return 0;
                                case 6:
                                    return 0;
                                case 7:
                                    return Keys.NumPad1;
                            }
                            break;
                        // Row 9
                        case 9:
                            switch (column) {
                                case 0:
                                    return 0;
                                case 1:
                                    return Keys.D3;
                                case 2:
                                    return Keys.D6;
                                case 3:
                                    return Keys.D9;
                                case 4:
                                    return 0;
                                case 5:
                                    return 0;
                                case 6:
                                    return 0;
                                case 7:
                                    return 0;
                            }
                            break;
                    }
                    break;
            }
            // Reached for unknown models and for row or column values outside the handled ranges.
            return 0;
        }

        /// <summary>
        /// Returns whether the host key mapped at this matrix position is held. When useDigitKeys
        /// is set and the position maps to NumPad0-NumPad9, the matching main-row digit key also
        /// counts. For example, in the graphics layout row 6 column 6 maps to NumPad1, so it reads
        /// as down when either NumPad1 or D1 is held.
        /// </summary>
        public bool IsKeyDown(int row, int column) {
            Keys key = GetKey(row, column);
            if (key != 0 &&
                keyboard.IsKeyPressed(key)) {
                return true;
            }

            // Also reached when key is 0. A key of 0 matches none of the cases below, so the
            // method ends in false.
            if (useDigitKeys) {
                switch (key) {
                    case Keys.NumPad0:
                        if (keyboard.IsKeyPressed(Keys.D0)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad1:
                        if (keyboard.IsKeyPressed(Keys.D1)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad2:
                        if (keyboard.IsKeyPressed(Keys.D2)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad3:
                        if (keyboard.IsKeyPressed(Keys.D3)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad4:
                        if (keyboard.IsKeyPressed(Keys.D4)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad5:
                        if (keyboard.IsKeyPressed(Keys.D5)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad6:
                        if (keyboard.IsKeyPressed(Keys.D6)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad7:
                        if (keyboard.IsKeyPressed(Keys.D7)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad8:
                        if (keyboard.IsKeyPressed(Keys.D8)) {
                            return true;
                        }
                        break;
                    case Keys.NumPad9:
                        if (keyboard.IsKeyPressed(Keys.D9)) {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Forwards a CPU read to the chip whose register window contains the address:
        /// 0xE810-0xE813 go to PIA1, 0xE820-0xE823 to PIA2 and 0xE840-0xE84F to the VIA. Reads at
        /// any other address trigger nothing here.
        /// </summary>
        public override void Memory_Reading(uint location) {
            if (location >= REGISTERS_PIA1 &&
                location < REGISTERS_PIA1 + 4) {
                pia1.Memory_Reading(location);
            }
            else if (location >= REGISTERS_PIA2 &&
                location < REGISTERS_PIA2 + 4) {
                pia2.Memory_Reading(location);
            }
            else if (location >= REGISTERS_VIA &&
                location < REGISTERS_VIA + 16) {
                via.Memory_Reading(location);
            }
        }

        /// <summary>
        /// Uses the same address windows as Memory_Reading. After the VIA handles a write anywhere
        /// in its window, two sound events are also queued at the current emulated time: one for
        /// volume and one for frequency.
        /// </summary>
        public override void Memory_Writing(uint location) {
            if (location >= REGISTERS_PIA1 &&
                location < REGISTERS_PIA1 + 4) {
                pia1.Memory_Writing(location);
            }
            else if (location >= REGISTERS_PIA2 &&
                location < REGISTERS_PIA2 + 4) {
                pia2.Memory_Writing(location);
            }
            else if (location >= REGISTERS_VIA &&
                location < REGISTERS_VIA + 16) {
                via.Memory_Writing(location);
                // Volume is 1 when BitLogic reports mask 0x10 set in the VIA auxiliary control
                // register, and 0 otherwise.
                sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (BitLogic.IsSet(0x10, via.auxiliaryControlReg)) ? 1.0F : 0.0F);
                
                // The frequency is the CPU clock divided by a factor chosen by the shift register
                // pattern, then by the timer 2 low latch. Example: pattern 0x0F with latch 100
                // gives 999960 / 8 = 124995 (integer division first), then 124995 / 100 = 1249.95
                // Hz. Pattern 0x33 uses 249990 and 0x55 uses 499980. A latch of 0 leaves the
                // frequency at 0, and the frequency event is still sent.
                float new_frequency = 0;
                if (via.timer2_LowLatches != 0) {
                    switch (via.shiftRegister) {
                        case 0x00:
                            new_frequency = 0.0f;
                            break;
                        case 0x0F:
                            new_frequency = CPU_CLOCK / 8 / (float)via.timer2_LowLatches;
                            break;
                        case 0x33:
                            new_frequency = CPU_CLOCK / 4 / (float)via.timer2_LowLatches;
                            break;
                        case 0x55:
                            new_frequency = CPU_CLOCK / 2 / (float)via.timer2_LowLatches;
                            break;
                        default:
                            new_frequency = CPU_CLOCK / 8 / (float)via.timer2_LowLatches;
                            // Any other pattern falls back to the divide-by-8 rate and prints the
                            // register value to the console.
                            System.Console.WriteLine("Shift register set to " + via.shiftRegister);
                            break;
                    }
                }
                sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, new_frequency);
            }
        }

        /// <summary>
        /// Advances the frame position by the cycles of one CPU step. Once a full frame of cycles
        /// has passed, it redraws the whole text screen from video memory in one pass, so screen
        /// memory appears as it stood at that frame boundary.
        /// </summary>
        private void UpdateDisplay(int cycles) {
            frameCycle += cycles;
            // VIA port B bit 0x20 is set while frameCycle is more than 4866 cycles into the frame
            // and cleared before that. It is recomputed after every CPU step.
            via.value_PortB = (byte)BitLogic.SetBit(0x20, frameCycle > 4866, via.value_PortB);
            if (frameCycle >= CPU_CYCLES_PER_FRAME) {
                // Subtracting instead of zeroing keeps the overshoot. If frameCycle reaches 16670,
                // the next frame starts at 4, so frames average 16666 cycles.
                frameCycle -= CPU_CYCLES_PER_FRAME;

                display.Reset();

                // Pends PIA1 interrupt flag 0x04 once per frame, before the screen is drawn.
                pia1.PendInterrupt(0x04);

                // VIA peripheral control bit 0x02 selects the second half of the character image,
                // an offset of 256 * 4 = 1024 bytes, which is 128 glyphs of 8 bytes each.
                int charSetOffset = BitLogic.IsSet(0x02, via.peripheralControlReg) ? 256 * 4 : 0;
                // palette[1] (green) is the normal foreground, and palette[2] (white) is used when
                // the color option is enabled. The background is always palette[0].
                Color colorFG = color.Enabled ? palette[2] : palette[1];
                Color colorBG = palette[0];

                for (int row = 0; row < SCREEN_CHAR_HEIGHT; row++) {
                    for (int column = 0; column < SCREEN_CHAR_WIDTH; column++) {
                        // Screen memory holds one byte per cell, row by row. Example: row 2,
                        // column 5 on a 40-column model is 0x8000 + 2 * 40 + 5 = 0x8055. The last
                        // cell of an 80 x 25 screen is 0x8000 + 1999 = 0x87CF.
                        ushort charAddress = (ushort)(SCREEN_MEMORY_START + row * SCREEN_CHAR_WIDTH + column);
                        int cf = (int)memory.cell[charAddress];

                        int charY = row * CHARACTER_HEIGHT;
                        int charX = column * CHARACTER_WIDTH;
                        // Bit 7 of a screen byte selects reverse video, and the low 7 bits pick
                        // the glyph. For example, 0xC1 becomes glyph 0x41 (65) drawn inverted.
                        bool isInverted = cf >= 128;
                        byte index = (byte)(cf & 0x7F);

                        // Applies only when charSetFix is on and the second glyph set is selected.
                        // Indices 1-31 move up by 64 and 65-95 move down by 64, which swaps those
                        // two ranges; 0, 32-64 and 96-127 are unchanged. Example: 65 becomes 1,
                        // and 5 becomes 69.
                        if (charSetFix && charSetOffset == 256 * 4) {
                            // This translates characters so they display like a 4032 instead of 8032
                            if (index > 0 && index < 32) {
                                index += 64;
                            }
                            else if (index > 64 && index < 96) {
                                index -= 64;
                            }
                        }

                        for (int y = 0; y < CHARACTER_HEIGHT; y++) {
                            // Start of this glyph row in the surface. Example on the
                            // 320-pixel-wide screen: text row 1, glyph row 3, column 2 gives (8 +
                            // 3) * 320 + 16 = 3536.
                            int pixelIndex = (charY + y) * SCREEN_WIDTH + column * CHARACTER_WIDTH;

                            // The glyph byte is at index * 8 + y plus the set offset. For example,
                            // glyph 65, row 3, in the second set reads byte 65 * 8 + 3 + 1024 =
                            // 1547.
                            byte charByte = charSetROM[index * CHARACTER_HEIGHT + y + charSetOffset];
                            for (uint bit = 0; bit < CHARACTER_WIDTH; bit++) {
                                // Bit 7 is the leftmost pixel. A 0 bit draws background and a 1
                                // bit draws foreground, and the two are swapped for inverted
                                // characters.
                                if (((charByte >> (7 - (int)bit)) & 1) == 0) {
                                    display.activeSurface[pixelIndex] = isInverted ? colorFG : colorBG;
                                }
                                else {
                                    display.activeSurface[pixelIndex] = isInverted ? colorBG : colorFG;
                                }

                                // Move to next pixel
                                pixelIndex++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Injects the program image when the CPU reaches a model-specific ROM address, then moves
        /// the program counter past that address and sets loadStarted so this never runs again. The
        /// first two image bytes are the little-endian load address and the rest is data; for
        /// example, bytes 0x01 0x04 load at 0x0401. Run and Debug call this after every CPU step
        /// until loadStarted is set.
        /// </summary>
        private void CheckLoadStart() {
            if (loadStarted) {
                return;
            }

            // The 3032 models watch 0xE29D. Every other model value takes the else branch below,
            // which watches 0xE0BF and otherwise repeats the same steps.
            if (model == MODEL_3032_GRAPHICS || model == MODEL_3032_BUSINESS) {
                if (cpu.ProgramCounter() == 0xE29D) {   // This inside loop of LOAD
                    // Copies programROM.Length - 2 data bytes, skipping the two address bytes, to
                    // the load address.
                    memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, programROM.Length - 2);
                    // Check for Basic data
                    if (programROM[0] + (programROM[1] << 8) == 0x401) {
                        ushort firstLine = 0x401;
                        // If the high byte of the word read at 0x401 is 0x08, the data is copied a
                        // second time 1024 bytes higher, so an image loaded at 0x0401 also appears
                        // at 0x0801.
                        if ((memory.ReadWord(firstLine) >> 8) == 0x08) {
                            memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8) + 1024), programROM, 2, programROM.Length - 2);
                        }
                        // With fixPointers, the end address is the word at 0x401 plus the data
                        // length. Without it, the loop follows a chain in which each word points
                        // to the next link.
                        if (fixPointers) {
                            firstLine = (ushort)(memory.ReadWord(firstLine) + programROM.Length - 2);
                        }
                        else {
                            while (true) {
                                ushort lineFromPointer = memory.ReadWord(firstLine);
                                // The walk stops at a zero word, at a pointer of 0x8000 or above,
                                // or at a pointer that does not move forward, which also keeps a
                                // cyclic chain from looping forever. Example: 0x401 holds 0x0410,
                                // 0x0410 holds 0x0420 and 0x0420 holds 0, so the result is 0x0420.
                                if (lineFromPointer == 0 ||
                                    lineFromPointer >= SCREEN_MEMORY_START ||
                                    lineFromPointer <= firstLine) {
                                    break;
                                }
                                firstLine = lineFromPointer;
                            }
                        }
                        // Stores the same end address in the words at 0x2A, 0x2C and 0x2E.
                        memory.WriteWord(0x2A, firstLine);
                        memory.WriteWord(0x2C, firstLine);
                        memory.WriteWord(0x2E, firstLine);
                    }
                    else {
                        // For any other load address, only the word at 0x2A is set, to the load
                        // address plus the data length. For example, a 0x802-byte image loading at
                        // 0x1000 gives 0x1800.
                        memory.WriteWord(0x2A, (ushort)((programROM[0] + (programROM[1] << 8)) + (programROM.Length - 2)));
                    }
                    // Writes fixed values into screen memory at 0x80C8-0x80CA and into 0x26F and
                    // 0x9E. The program counter is then set six bytes past the watched address:
                    // 0xE2A3 here and 0xE0C5 in the other branch.
                    memory.WriteByte(0x80C8, 0x12);
                    memory.WriteByte(0x80C9, 0x15);
                    memory.WriteByte(0x80CA, 0x0E);
                    memory.WriteByte(0x26F, 0x0D);
                    memory.WriteByte(0x9E, 0x01);
                    ((MOS6502)cpu).programCounter = 0xE2A3;
                    loadStarted = true;
                }
            }
            else {
                // Same steps as the branch above, except for the watched address 0xE0BF and the
                // resume address 0xE0C5.
                if (cpu.ProgramCounter() == 0xE0BF) {
                    memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8)), programROM, 2, programROM.Length - 2);
                    // Check for Basic data
                    if (programROM[0] + (programROM[1] << 8) == 0x401) {
                        ushort firstLine = 0x401;
                        if ((memory.ReadWord(firstLine) >> 8) == 0x08) {
                            memory.WriteArray((uint)(programROM[0] + (programROM[1] << 8) + 1024), programROM, 2, programROM.Length - 2);
                        }
                        if (fixPointers) {
                            firstLine = (ushort)(memory.ReadWord(firstLine) + programROM.Length - 2);
                        }
                        else {
                            while (true) {
                                ushort lineFromPointer = memory.ReadWord(firstLine);
                                if (lineFromPointer == 0 ||
                                    lineFromPointer >= SCREEN_MEMORY_START ||
                                    lineFromPointer <= firstLine) {
                                    break;
                                }
                                firstLine = lineFromPointer;
                            }
                        }
                        memory.WriteWord(0x2A, firstLine);
                        memory.WriteWord(0x2C, firstLine);
                        memory.WriteWord(0x2E, firstLine);
                    }
                    else {
                        memory.WriteWord(0x2A, (ushort)((programROM[0] + (programROM[1] << 8)) + (programROM.Length - 2)));
                    }
                    memory.WriteByte(0x80C8, 0x12);
                    memory.WriteByte(0x80C9, 0x15);
                    memory.WriteByte(0x80CA, 0x0E);
                    memory.WriteByte(0x26F, 0x0D);
                    memory.WriteByte(0x9E, 0x01);
                    ((MOS6502)cpu).programCounter = 0xE0C5;
                    loadStarted = true;
                }
            }
        }

        /// <summary>
        /// Calls Update on PIA1, PIA2 and the VIA, in that order. Unlike Run, it advances no
        /// cycles.
        /// </summary>
        public override void Update() {
            pia1.Update();
            pia2.Update();
            via.Update();
        }

        //
        // LOOP
        //

        public override bool Run() {
            // Runs CPU steps until at least one frame's worth of cycles (16666) has passed. The
            // local count restarts on each call while frameCycle persists, so a step that
            // overshoots makes this call slightly longer without shifting the display frame. Any
            // CPU failure returns false at once.
            if (!base.Run()) {
                return false;
            }

            int cyclesSpentThisUpdate = 0;
            while (cyclesSpentThisUpdate < CPU_CYCLES_PER_FRAME) {

                if (!cpu.Run()) {
                    return false;
                }

                cyclesSpentThisUpdate += cpu.cyclesSpent;

                // After each step, PIA1, PIA2, the VIA and then the display advance by the same
                // cycle count before the next instruction runs. The port B bit set in
                // UpdateDisplay is therefore written after the VIA's own Run for that step.
                pia1.Run(cpu.cyclesSpent);
                pia2.Run(cpu.cyclesSpent);
                via.Run(cpu.cyclesSpent);
                UpdateDisplay(cpu.cyclesSpent);

                // Checked once per CPU step, after the chips and display have advanced, until
                // CheckLoadStart sets loadStarted.
                if (!loadStarted) {
                    CheckLoadStart();
                }
            }
            return true;
        }

        //
        // DEBUGGER LOOP
        //

        public override bool Debug(Debugger debugger) {
            // Uses the same stepping loop as Run, with a break check after each step. The debugger
            // is consulted only when the CPU state is 0x20 with no pending state, or when the
            // state is something else and 0x20 is pending. A break leaves the loop early and still
            // returns true, so the frame can end short of 16666 cycles.
            if (!base.Debug(debugger)) {
                return false;
            }

            int cyclesSpentThisUpdate = 0;
            while (cyclesSpentThisUpdate < CPU_CYCLES_PER_FRAME) {
                if (!cpu.Run()) {
                    return false;
                }

                cyclesSpentThisUpdate += cpu.cyclesSpent;

                pia1.Run(cpu.cyclesSpent);
                pia2.Run(cpu.cyclesSpent);
                via.Run(cpu.cyclesSpent);
                UpdateDisplay(cpu.cyclesSpent);

                if (!loadStarted) {
                    CheckLoadStart();
                }

                if (cpu.state == 0x20 &&
                    cpu.pendingState == 0) {
                    if (debugger.CheckBreak()) {
                        break;
                    }
                }
                else if (cpu.state != 0x20 &&
                    cpu.pendingState == 0x20) {
                    if (debugger.CheckBreak()) {
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds nothing to the base Terminate; it returns false exactly when the base returns
        /// false.
        /// </summary>
        public override bool Terminate() {
            if (!base.Terminate()) {
                return false;
            }

            return true;
        }
    }
}
