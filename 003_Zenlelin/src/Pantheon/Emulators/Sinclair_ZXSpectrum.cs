/*
 * Emulates a machine with a 16 KB ROM and 48 KB of RAM, with optional 128K paging, built from a
 * Z80 CPU, a ULA (video, border, keyboard timing and beeper) and an optional AY sound chip, all
 * driven from Run in frames of 69888 cycles. Initialize reads the program's XML element to map
 * memory and load the embedded BIOS images. It also chooses either a cassette image, parsed into
 * File items, or a snapshot, and sets loadPhase to match. After every instruction CheckLoadStart
 * watches the program counter: cassette blocks are copied straight into RAM when the CPU reaches a
 * loader address, and snapshots are unpacked into registers and memory on the first call.
 * Port_Read and Port_Write route I/O to the keyboard matrix, joystick, AY chip, ULA and paging
 * register, and GetSnapshot and SetSnapshot must handle the same fields in the same order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Pantheon.Emulators
{
    public class Sinclair_ZXSpectrum : Device
    {
        /// <summary>
        /// Written as the first two snapshot bytes together with RELEASE; CheckSnapshot accepts a
        /// snapshot only when both match, and SetSnapshot reads and discards them.
        /// </summary>
        private const byte DEVICE_ID = 22;
        private const byte RELEASE = 1;

        // Hardware

        private const int CPU_CLOCK = 3494400;
        /// <summary>
        /// Cycles per video frame: 69888 / 3494400 = 0.02 s, which matches the 20 ms FRAME_TIME_MS
        /// set in the constructor; Run executes instructions until this budget is used up.
        /// </summary>
        private const int CPU_CYCLES_PER_FRAME = 69888;

        /// <summary>
        /// The 64 KB address space: 0x0000-0x3FFF is ROM, kept read-only by Initialize, and
        /// 0x4000-0xFFFF is RAM (16384 + 49152 = 65536).
        /// </summary>
        private const uint MEMORY_START = 0x0000;
        private const uint MEMORY_AMOUNT = 65536;
        private const uint ROM_START = 0x0000;
        private const uint ROM_AMOUNT = 16384;
        private const uint RAM_START = 16384;
        private const uint RAM_AMOUNT = 49152;

        /// <summary>
        /// Four 16 KB windows; with 128K hardware the window at MEMORY_BANK_3 (0xC000) holds a
        /// working copy of the selected RAM page, which Port_Write swaps.
        /// </summary>
        private const uint MEMORY_BANK_0 = 0x0000;
        private const uint MEMORY_BANK_1 = 0x4000;
        private const uint MEMORY_BANK_2 = 0x8000;
        private const uint MEMORY_BANK_3 = 0xC000;
        private const uint MEMORY_BANK_SIZE = 16384;

        /// <summary>
        /// Port numbers are matched against the low byte of the I/O address only; the high byte
        /// selects keyboard rows, AY functions or the paging register. Port_Read treats ULA_PORT_
        /// and KEMPSTON_PORT_ like the main ports.
        /// </summary>
        private const byte ULA_PORT = 0xFE;
        private const byte ULA_PORT_ = 0xF6;
        private const byte PSG_PORT = 0xFD;
        private const byte KEMPSTON_PORT = 0x1F;
        private const byte KEMPSTON_PORT_ = 0xDF;

        /// <summary>
        /// loadPhase values in the order they are normally visited; the field's default of 0 means
        /// a tape waits for its trap address before anything is fed in. PICTURE stops the CPU while
        /// the screen is shown, and DONE ends all loading work.
        /// </summary>
        private const int LOAD_PHASE_WAIT = 0;
        private const int LOAD_PHASE_LOAD = 1;
        private const int LOAD_PHASE_PICTURE = 2;
        private const int LOAD_PHASE_DONE = 3;

        /// <summary>
        /// Stored in fileType; within this class only the two SNAPSHOT values are ever compared
        /// against it.
        /// </summary>
        public const int CASSETTE_TAP = 4;
        public const int CASSETTE_TZX = 1;

        public const int SNAPSHOT_Z80 = 2;
        public const int SNAPSHOT_SNA = 3;

        // Control

        public int loadPhase;
        public int fileType;
        public bool alternativeStart;
        public bool alternativeLoad;
        public bool safeLoad;
        public bool introPictureDelay;
        public bool introForced;
        /// <summary>
        /// Number of standard blocks to load before the intro picture when introForced is set; -1
        /// means no forced intro, and 0 after the countdown tells the PICTURE phase to resume
        /// loading instead of finishing.
        /// </summary>
        public int introPictureCounter = -1;
        /// <summary>
        /// When set, the CPU's interrupts are enabled once the last tape item has been copied into
        /// memory.
        /// </summary>
        public bool enableIRQ;

        public bool useCursors;

        public bool noJoystick;
        /// <summary>
        /// Low-byte port numbers that Port_Read (and, for extraPortULA, also Port_Write) redirect
        /// to the ULA or joystick port; 0 leaves the redirect off.
        /// </summary>
        public byte extraPortULA;
        public byte extraJoystickPort;
        /// <summary>
        /// Treats any read whose high address byte equals KEMPSTON_PORT as a joystick read,
        /// whatever the low byte.
        /// </summary>
        public bool highJoystickPort;

        /// <summary>
        /// portReadFix takes the keyboard row mask from register B instead of the address's high
        /// byte; portResetFix makes unhandled port reads return 0xFF instead of 0x00.
        /// </summary>
        public bool portReadFix;
        public bool portResetFix;

        public bool cassetteDataInput;

        /// <summary>
        /// Index (0-3) of the tape whose image is in use; it starts at 0, so ActivateTape(0, …)
        /// returns at once until another tape has been chosen.
        /// </summary>
        private int activeTape;
        private int tapesAvailable;
        /// <summary>
        /// When set, choosing a tape through an option restarts loading instead of only swapping
        /// the data source.
        /// </summary>
        private bool resetOnTapeChange;

        /// <summary>
        /// Starts as an empty File so GetSnapshot can write cursor fields even without a tape;
        /// Initialize replaces it for cassette media.
        /// </summary>
        public File file = new File();
        /// <summary>
        /// Custom loader trap from the Media "loader" attribute: when the program counter equals
        /// loaderStart (and, unless loaderCheck is -1, the byte at that address equals
        /// loaderCheck), a block is copied and execution resumes at loaderEnd; -1 disables it.
        /// </summary>
        private int loaderStart = -1;
        private int loaderEnd = -1;
        private int loaderCheck = -1;

        // Hardware

        public ZXSpectrum_ULA ula;
        private AY_3_8910 ay_3_8910;

        /// <summary>
        /// Set by the m128K attribute; maps the 128K ROM at start even when a program is given, and
        /// makes CheckLoadStart watch the 128K trap address.
        /// </summary>
        private bool startIn128KMode;
        /// <summary>
        /// RAM page (0-7) whose contents currently sit at 0xC000-0xFFFF; Initialize starts it at 5
        /// unless the defaultPage attribute gives another value.
        /// </summary>
        private int ramPage;
        private int[] ramPageList = new int[8] { 5, 2, 0, 1, 3, 4, 6, 7 };
        /// <summary>
        /// Backing store for eight 16 KB pages (8 × 16384 = 131072), created only with the v128K
        /// attribute; many methods test it for null to decide whether 128K behaviour applies. The
        /// slot of the page currently mapped is brought up to date only when Port_Write swaps that
        /// page out.
        /// </summary>
        private Memory memory2;
        private byte[] bios128KROM;
        /// <summary>
        /// True while bios128KROM occupies 0x0000-0x3FFF and false while biosROM does; Port_Write
        /// sets it from bit 4 of the paging value.
        /// </summary>
        private bool bios128K;
        /// <summary>
        /// Set from bit 3 of the paging value and kept in snapshots.
        /// </summary>
        public bool secondScreen;
        /// <summary>
        /// With 128K hardware, turns on the copying in Memory_Reading and Memory_Writing between
        /// page 5 at 0xC000 and its copy at 0x4000.
        /// </summary>
        public bool ramFix;

        /// <summary>
        /// Supplies the seventh bit of every keyboard port read.
        /// </summary>
        public bool keyboardFix;

        /// <summary>
        /// Lets reads of low port 0xFF return ula.GetCurrentVRAM() instead of the default value.
        /// </summary>
        public bool currentVRAM;

        /// <summary>
        /// Lets AY writes with high byte 0x00 alternate between selecting a register and writing
        /// its value, tracked by psgSelected.
        /// </summary>
        public bool psgSelectFix;

        // Options

        public Option tape1;
        /// <summary>
        /// One switch option per label in the Download element's fileLabels attribute; tape1 starts
        /// enabled, and ActivateTape keeps only the chosen tape enabled.
        /// </summary>
        public Option tape2;
        public Option tape3;
        public Option tape4;

        // Debug

        private bool wasInsideProgramCode;
        /// <summary>
        /// Values seen on the previous IsProgramCodeDirty call, which compares them with the
        /// current ones to detect a change.
        /// </summary>
        private bool wasBios128K;
        private int prevRamPage;

        // Check Snapshot

        private Sinclair_ZXSpectrum checkState;

        // Snapshot

        private bool psgSelected;

        /// <summary>
        /// Parsed cassette image: Create splits the raw bytes into FileItem entries, and a cursor
        /// (currItem, currPos) then hands out bytes item by item. Standard-speed items from either
        /// format share one layout: two pause bytes, two length bytes, then the payload.
        /// </summary>
        public class File
        {
            public const int TZX_FILE = 1;
            public const int TAP_FILE = 2;

            public int type;
            public List<FileItem> items = new List<FileItem>();
            public byte[] data;

            /// <summary>
            /// An item index at or past items.Count means no data is left; every accessor below
            /// checks this first.
            /// </summary>
            public int currItem;
            public int currPos;
            /// <summary>
            /// currTimer is lowered by executed cycles in CheckLoadStart, and the next item is
            /// handled only once it is 0 or less; currPhase and currCounter are only saved and
            /// restored with snapshots.
            /// </summary>
            public int currTimer;
            public int currPhase;
            public int currCounter;

            public bool IsDataAvailable()
            {
                if (currItem >= items.Count) return false;
                return true;
            }

            /// <summary>
            /// After the last byte of an item the cursor moves to the start of the next one, so a
            /// reader that consumes exactly data.Length bytes leaves the cursor on the following
            /// item. Past the last item it returns 0 and does not move.
            /// </summary>
            public byte GetData()
            {
                byte result;
                if (currItem >= items.Count) return 0;
                result = items[currItem].data[currPos];
                currPos++;
                if (currPos == items[currItem].data.Length)
                {
                    currPos = 0;
                    currItem++;
                }
                return result;
            }

            /// <summary>
            /// Reads byte n of the current item without moving the cursor; returns 0 when no item
            /// is left.
            /// </summary>
            public byte GetData(int n)
            {
                if (currItem >= items.Count) return 0;
                return items[currItem].data[n];
            }

            /// <summary>
            /// Drops the rest of the current item; false when nothing is left.
            /// </summary>
            public bool SkipItem()
            {
                if (currItem >= items.Count) return false;
                currPos = 0;
                currItem++;
                return true;
            }

            public int GetItemType()
            {
                if (currItem >= items.Count) return 0;
                return items[currItem].type;
            }

            public int GetItemDataLength()
            {
                if (currItem >= items.Count) return 0;
                return items[currItem].data.Length;
            }

            /// <summary>
            /// Picks TZX_FILE when at least 8 bytes exist and the signature bytes at offsets 0, 1
            /// and 7 match, TAP_FILE otherwise, then parses. A parse failure yields null, which
            /// Initialize treats as a failed start and ActivateTape answers by keeping the old
            /// File.
            /// </summary>
            public static File Create(byte[] data)
            {
                File file = new File();
                file.data = data;
                file.type = TAP_FILE;
                if (data.Length >= 8 && data[0] == 0x5A && data[1] == 0x58 && data[7] == 0x1A)
                    file.type = TZX_FILE;
                switch (file.type)
                {
                    case TZX_FILE:
                        if (file.TZX_Create())
                            return file;
                        break;
                    case TAP_FILE:
                        if (file.TAP_Create())
                            return file;
                        break;
                }
                return null;
            }

            /// <summary>
            /// Skips the 10 header bytes and parses blocks until TZX_ProcessBlock returns false.
            /// That method returns false both at the end of the data and on a bad or truncated
            /// block, so success is decided by position instead. The cursor is then reset so
            /// reading starts at the first item.
            /// </summary>
            private bool TZX_Create()
            {
                currPos = 0;
                if (data.Length < 10) return false;
                if (data[0] != 0x5A || data[1] != 0x58 || data[7] != 0x1A) return false;
                currPos = 8 + 2; // skip magic and version
                while (TZX_ProcessBlock()) { }
                // Stopping before the last byte means a block was rejected partway, so the whole
                // image is refused.
                if (currPos < data.Length - 1) return false;
                currItem = 0;
                currPos = 0;
                return true;
            }

            /// <summary>
            /// True when count bytes starting at currPos lie inside data; e.g. with currPos 100,
            /// count 4 and length 104, the check 104 &lt;= 104 passes.
            /// </summary>
            private bool HasBytes(int count)
            {
                return currPos + count <= data.Length;
            }

            /// <summary>
            /// Reads one block: a type byte, then a type-specific header. Blocks that carry data
            /// are copied whole, header included, into a new FileItem. Tone, pulse, group, loop,
            /// description and info blocks only move currPos and add no item.
            /// </summary>
            private bool TZX_ProcessBlock()
            {
                int n, t;
                if (currPos >= data.Length - 1) return false;
                byte type = data[currPos++];
                FileItem item = new FileItem();
                item.type = type;
                switch (type)
                {
                    case FileItem.STANDARD_SPEED_DATA_BLOCK:
                        if (!HasBytes(4)) return false;
                        // The item keeps its 4-byte header, whose bytes 2-3 are the little-endian
                        // payload length; e.g. length bytes 0x13, 0x00 give n = 4 + 19 = 23.
                        n = 4 + data[currPos + 2] + data[currPos + 3] * 256;
                        if (!HasBytes(n)) return false;
                        item.data = new byte[n];
                        for (int i = 0; i < item.data.Length; i++)
                            item.data[i] = data[currPos++];
                        items.Add(item);
                        break;
                    case FileItem.TURBO_SPEED_DATA_BLOCK:
                        if (!HasBytes(18)) return false;
                        // 18-byte header with a 24-bit length in header bytes 15-17; e.g. bytes
                        // 0x00, 0x01, 0x00 give n = 18 + 256 = 274.
                        n = 18 + data[currPos + 15] + data[currPos + 16] * 256 + data[currPos + 17] * 65536;
                        if (!HasBytes(n)) return false;
                        item.data = new byte[n];
                        for (int i = 0; i < item.data.Length; i++)
                            item.data[i] = data[currPos++];
                        items.Add(item);
                        break;
                    case FileItem.PURE_DATA_BLOCK:
                        if (!HasBytes(10)) return false;
                        // 10-byte header with a 24-bit length in header bytes 7-9.
                        n = 10 + data[currPos + 7] + data[currPos + 8] * 256 + data[currPos + 9] * 65536;
                        if (!HasBytes(n)) return false;
                        item.data = new byte[n];
                        for (int i = 0; i < item.data.Length; i++)
                            item.data[i] = data[currPos++];
                        items.Add(item);
                        break;
                    // Skipped without an item: 4 bytes for a tone, or a count byte followed by
                    // count 16-bit values for a pulse sequence.
                    case FileItem.PURE_TONE: currPos += 4; break;
                    case FileItem.PULSE_SEQUENCE: n = data[currPos++]; currPos += n * 2; break;
                    // Pause items hold only the 2-byte little-endian duration, which
                    // CheckLoadStart turns into a cycle delay.
                    case FileItem.PAUSE_OR_STOP:
                        if (!HasBytes(2)) return false;
                        item.data = new byte[2];
                        for (int i = 0; i < item.data.Length; i++)
                            item.data[i] = data[currPos++];
                        items.Add(item);
                        break;
                    // Skips a name whose length is given by its first byte.
                    case FileItem.GROUP_START: currPos += data[currPos] + 1; break;
                    // Accepted only when the first looped block is a tone: the byte after the
                    // 16-bit repeat count is the next block's type. The count is consumed and the
                    // looped blocks are parsed once, since LOOP_END does nothing.
                    case FileItem.LOOP_START:
                        if (!HasBytes(3)) return false;
                        if (data[currPos + 2] != FileItem.PURE_TONE)
                        {
                            System.Console.WriteLine("Block not implemented: " + type + " at " + (currPos - 1).ToString("X4"));
                            return false;
                        }
                        t = data[currPos++]; t += data[currPos++] * 256; break;
                    case FileItem.GROUP_END: break;
                    case FileItem.LOOP_END: break;
                    case FileItem.DESCRIPTION: currPos += data[currPos] + 1; break;
                    // ARCHIVE_INFO is a 16-bit length followed by that many bytes; HARDWARE_INFO
                    // is a count byte followed by 3 bytes per entry.
                    case FileItem.ARCHIVE_INFO: if (!HasBytes(2)) return false; n = data[currPos++]; n += data[currPos++] * 256; currPos += n; break;
                    case FileItem.HARDWARE_INFO: n = data[currPos++]; currPos += n * 3; break;
                    case FileItem.CUSTOM_INFO:
                        // Skips a 16-byte identifier, reads a 16-bit length from the next two
                        // bytes, then skips two more bytes and that many data bytes.
                        currPos += 16; if (!HasBytes(2)) return false; n = data[currPos++]; n += data[currPos++] * 256; currPos += 2 + n; break;
                    // Any other type stops parsing early, which makes TZX_Create's position check
                    // reject the image.
                    default: System.Console.WriteLine("Unknown block " + type + " at " + (currPos - 1).ToString("X4")); return false;
                }
                return true;
            }

            /// <summary>
            /// Parses consecutive length-prefixed records until TAP_ProcessBlock stops; as with
            /// TZX, success requires that parsing stopped at or beyond the last byte.
            /// </summary>
            private bool TAP_Create()
            {
                currPos = 0;
                while (TAP_ProcessBlock()) { }
                if (currPos < data.Length - 1) return false;
                currItem = 0;
                currPos = 0;
                return true;
            }

            /// <summary>
            /// Builds a standard-speed item in the same layout as a TZX block: two leading zero
            /// bytes act as a 0 ms pause, then come the record's own 2-byte length and its payload.
            /// E.g. length bytes 0x13, 0x00 give a 23-byte item, and the 21 bytes from the length
            /// field onward land at item offsets 2-22.
            /// </summary>
            private bool TAP_ProcessBlock()
            {
                if (currPos >= data.Length - 1) return false;
                FileItem item = new FileItem();
                item.type = FileItem.STANDARD_SPEED_DATA_BLOCK;
                item.data = new byte[4 + data[currPos] + data[currPos + 1] * 256];
                // The length field plus payload is item.data.Length - 2 bytes; a record cut short
                // by the end of the data stops parsing, and TAP_Create then refuses the image.
                if (!HasBytes(item.data.Length - 2)) return false;
                for (int i = 0; i < item.data.Length - 2; i++)
                    item.data[i + 2] = data[currPos++];
                items.Add(item);
                return true;
            }
        }

        /// <summary>
        /// type holds the block type byte read by the parser (TAP records use
        /// STANDARD_SPEED_DATA_BLOCK), and data holds the bytes copied for the block.
        /// </summary>
        public class FileItem
        {
            public const int STANDARD_SPEED_DATA_BLOCK = 0x10;
            public const int TURBO_SPEED_DATA_BLOCK = 0x11;
            public const int PURE_TONE = 0x12;
            public const int PULSE_SEQUENCE = 0x13;
            public const int PURE_DATA_BLOCK = 0x14;
            public const int PAUSE_OR_STOP = 0x20;
            public const int GROUP_START = 0x21;
            public const int GROUP_END = 0x22;
            public const int LOOP_START = 0x24;
            public const int LOOP_END = 0x25;
            public const int DESCRIPTION = 0x30;
            public const int ARCHIVE_INFO = 0x32;
            public const int HARDWARE_INFO = 0x33;
            public const int CUSTOM_INFO = 0x35;

            public const int TRACK = 1;
            public const int SECTOR = 2;

            public FileItem parent;
            public int type;
            public byte[] data;
        }

        /// <summary>
        /// Keys given to the Keyboard: digits, letters, Enter, the modifiers, Space, Backspace,
        /// punctuation and arrows, which covers every key that GetKey and IsKeyDown look up.
        /// </summary>
        public Microsoft.Xna.Framework.Input.Keys[] KeyList = new Keys[56] {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J,
            Keys.K, Keys.L, Keys.M, Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T,
            Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z, Keys.Enter, Keys.LeftControl, Keys.LeftShift, Keys.RightShift,
            Keys.Space, Keys.Back, Keys.OemComma, Keys.OemPeriod, Keys.OemSemicolon, Keys.OemQuotes, Keys.OemPlus, 
            Keys.OemMinus, Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.OemQuestion, Keys.OemPipe,
            Keys.Left, Keys.Right, Keys.Up, Keys.Down };

        /// <summary>
        /// Sets only frame timing and the tape options; Initialize builds the hardware later.
        /// tapesAvailable counts every label, while only the first four get options.
        /// </summary>
        public Sinclair_ZXSpectrum(XmlElement programElem) : base(programElem)
        {
            // 20 ms per frame, consistent with CPU_CYCLES_PER_FRAME at CPU_CLOCK.
            FRAME_TIME_MS = 20.0;

            if (DOM.HasChild(programElem, "Download") && DOM.HasAttribute(DOM.GetChild(programElem, "Download"), "fileLabels"))
            {
                string[] list = Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "fileLabels"), ",");
                if (list.Count() >= 1)
                    tape1 = new Option(this, Option.Type.SWITCH, Option.Status.ENABLED, list[0], "");
                if (list.Count() >= 2)
                    tape2 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, list[1], "");
                if (list.Count() >= 3)
                    tape3 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, list[2], "");
                if (list.Count() >= 4)
                    tape4 = new Option(this, Option.Type.SWITCH, Option.Status.DISABLED, list[3], "");
                tapesAvailable = list.Count();
            }
        }

        /// <summary>
        /// Builds the machine from programElem in a fixed order: memory and BIOS, optional 128K
        /// hardware, media parsing that sets loadPhase and fileType, then CPU, AY, ULA, controller
        /// and the compatibility flags. Returns false when the base fails, the BIOS resource is
        /// missing, or the media cannot be parsed. A null programROM, as used for checkState,
        /// leaves loadPhase at DONE.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
                return false;

            memory = new Memory(this, MEMORY_AMOUNT, true);
            // Marking the whole space read-only and then reopening the RAM range leaves
            // 0x0000-0x3FFF protected.
            memory.SetReadOnly(ROM_START, MEMORY_AMOUNT);
            memory.SetReadWrite(RAM_START, RAM_AMOUNT);
            memory.SetAt(MEMORY_BANK_2, MEMORY_BANK_2, 0xFF);
            if (DOM.HasChild(programElem, "Randomize"))
                memory.Randomize();
            // GetManifestResourceStream returns null for a missing resource; the resulting
            // exception is caught here and turned into a false result.
            try
            {
                System.IO.Stream s;
                s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS." + "Sinclair_ZXSpectrum.rom");
                biosROM = new byte[s.Length];
                s.Read(biosROM, 0, (int)s.Length);
                memory.WriteArray(ROM_START, biosROM);
            }
            catch
            {
                return false;
            }

            // With v128K, the 48K ROM resource replaces biosROM, so Port_Write switches between
            // bios128KROM and that image.
            if (DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "v128K"))
            {
                ramPage = 5;
                memory2 = new Memory(this, 131072, true);
                System.IO.Stream s;
                s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS." + "Sinclair_ZXSpectrum128K.rom");
                bios128KROM = new byte[s.Length];
                s.Read(bios128KROM, 0, (int)s.Length);
                s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS." + "Sinclair_ZXSpectrum48K.rom");
                biosROM = new byte[s.Length];
                s.Read(biosROM, 0, (int)s.Length);
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "m128K"))
                    startIn128KMode = true;
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "m48K"))
                    Array.Copy(biosROM, bios128KROM, biosROM.Length);
                if (DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "defaultPage"))
                    ramPage = DOM.GetAttributeInt(DOM.GetChild(programElem, "Hardware"), "defaultPage");
                // The 128K ROM is mapped first when there is no program ROM or m128K was given;
                // otherwise the machine starts on the 48K image with bios128K false.
                bios128K = programROM == null || startIn128KMode;
                if (programROM == null || startIn128KMode)
                    memory.WriteArray(ROM_START, bios128KROM);
                else
                    memory.WriteArray(ROM_START, biosROM);
            }

            if (programROM == null)
                loadPhase = LOAD_PHASE_DONE;
            else
            {
                // mediaType 1 is handled as a cassette image and 100 as a snapshot; other values
                // leave loadPhase at its default of WAIT.
                switch (mediaType)
                {
                    case 1:
                        file = File.Create(programROM);
                        if (file == null)
                            return false;
                        // tap and tzx only record fileType and keep the WAIT phase; File.Create
                        // has already detected the actual layout from the bytes.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "tap"))
                        {
                            fileType = CASSETTE_TAP;
                            loadPhase = LOAD_PHASE_WAIT;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "tzx"))
                        {
                            fileType = CASSETTE_TZX;
                            loadPhase = LOAD_PHASE_WAIT;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "alternativeStart"))
                            alternativeStart = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "alternativeLoad"))
                            alternativeLoad = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "safeLoad"))
                            safeLoad = true;
                        // intro shows the screen once all loading ends; introForced instead gives
                        // a block count after which loading pauses for the picture and then
                        // continues.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "intro"))
                            introPictureDelay = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "introForced"))
                        {
                            introForced = true;
                            introPictureCounter = DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "introForced");
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "irq"))
                            enableIRQ = true;
                        // Holds hexadecimal "start,end" or "start,end,check"; e.g. "A000,A0F0"
                        // sets loaderStart 0xA000 and loaderEnd 0xA0F0 with no check byte. At
                        // least two values are needed.
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "loader"))
                        {
                            string[] split = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "loader").Split(',');
                            loaderStart = Convert.ToInt32(split[0], 16);
                            loaderEnd = Convert.ToInt32(split[1], 16);
                            loaderCheck = split.Length > 2 ? Convert.ToInt32(split[2], 16) : -1;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "reset"))
                        {
                            resetOnTapeChange = true;
                            break;
                        }
                        break;

                    case 100:
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "z80"))
                        {
                            if (programROM.Length < 30)
                                return false;
                            // Header byte 12 tested with 0x20, or the compressed attribute, marks
                            // a run-length-encoded image; ExtractZ80 runs over the whole file and
                            // its output replaces this.programROM, which CheckLoadStart reads.
                            if (BitLogic.BitSet((UInt32)0x20, programROM[12]) || DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "compressed"))
                            {
                                this.programROM = ExtractZ80(programROM);
                                if (this.programROM == null)
                                    return false;
                            }
                            // Snapshots start in LOAD, so the first CheckLoadStart call installs
                            // them.
                            loadPhase = LOAD_PHASE_LOAD;
                            fileType = SNAPSHOT_Z80;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "sna"))
                        {
                            // The SNA header is 0x1B = 27 bytes; anything shorter is refused.
                            if (programROM.Length < 0x1B)
                                return false;
                            loadPhase = LOAD_PHASE_LOAD;
                            fileType = SNAPSHOT_SNA;
                        }
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "intro"))
                            introPictureDelay = true;
                        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "reset"))
                            resetOnTapeChange = true;
                        break;
                }
            }

            // The CPU and ULA must exist before the flags below are set on them.
            cpu = new ZilogZ80(this, 1);

            if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "psg"))
                ay_3_8910 = new AY_3_8910(this, CPU_CLOCK, 0, 1, 14);

            ula = new ZXSpectrum_ULA(this);
            if (memory2 != null)
                ula.memory2 = memory2;

            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "useCursors"))
                useCursors = true;
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "noJoystick"))
                noJoystick = true;
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "extraJoystickPort"))
                extraJoystickPort = (byte)DOM.GetAttributeInt(DOM.GetChild(programElem, "Controller"), "extraJoystickPort");
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "highJoystickPort"))
                highJoystickPort = true;
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Controller"), "extraPort"))
                extraPortULA = (byte)DOM.GetAttributeInt(DOM.GetChild(programElem, "Controller"), "extraPort");

            // Each compatibility flag is on only when its attribute is present, except the CPU's
            // randomFix just below, which is on by default and turned off by the randomFix
            // attribute.
            ramFix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "ramFix");
            keyboardFix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "keyboardFix");
            currentVRAM = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "currentVRAM");

            psgSelectFix = DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "selectFix");

            ((ZilogZ80)cpu).haltFix = true;
            ((ZilogZ80)cpu).randomFix = !DOM.HasChild(programElem, "Hardware") || !DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "randomFix");
            ((ZilogZ80)cpu).flagRegisterFix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "flagRegisterFix");
            ((ZilogZ80)cpu).sbc16OverflowFix = true;
            ((ZilogZ80)cpu).delayedInterrupts = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "delayedInterrupts");
            ((ZilogZ80)cpu).interruptMode2Fix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "interruptMode2Fix");
            ula.safeInterrupts = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "safeInterrupts");

            portReadFix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "portReadFix");
            portResetFix = DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "portResetFix");

            return true;
        }

        /// <summary>
        /// Emulated time from the cycle count: 69888 cycles give 69888 / 3494400 × 1000 = 20 ms,
        /// and the 10000 ms picture limit is reached after 34,944,000 cycles, i.e. 500 frames. The
        /// count covers all emulation since start, not the time spent in a phase.
        /// </summary>
        public override double GetCurrentTimeMS()
        {
            if (cpu == null) return 0.0;
            return ((double)cpu.totalCyclesSpent / (double)CPU_CLOCK) * 1000.0;
        }

        /// <summary>
        /// Reports the total cycle count as text, or an empty string before Initialize has created
        /// the CPU.
        /// </summary>
        public override string GetRuntimeStatus()
        {
            if (cpu == null) return "";
            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Control> GetControls(int index)
        {
            List<Control> controls;

            switch (index)
            {
                case 4:
                    controls = base.GetControls(index);
                    return controls;
                default:
                    return base.GetControls(index);
            }
        }

        /// <summary>
        /// KeyPressed stores status 1 and KeyReleased status 3 in the keyboard's keyStatus slot for
        /// the index; the Keyboard class interprets these codes.
        /// </summary>
        public override void KeyPressed(int index)
        {
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// Options are added in tape order and skipped only when null; since tape2 exists only when
        /// tape1 does, and so on, position + 1 in this list equals the tape number that
        /// OptionPressed expects.
        /// </summary>
        public override List<Option> GetOptions()
        {
            List<Option> options = new List<Option>();

            if (tape1 != null)
                options.Add(tape1);
            if (tape2 != null)
                options.Add(tape2);
            if (tape3 != null)
                options.Add(tape3);
            if (tape4 != null)
                options.Add(tape4);

            return options;
        }

        public override void OptionPressed(Option option)
        {
            // IndexOf gives -1 for an option not in the list, which becomes 0 and matches no case.
            OptionPressed(GetOptions().IndexOf(option)+1);
        }

        /// <summary>
        /// Each case activates tape index - 1 with init true, so a configuration with reset
        /// restarts loading.
        /// </summary>
        public override void OptionPressed(int index)
        {
            switch (index)
            {
                case 1:
                    if (tape1 != null)
                    {
                        ActivateTape(0, true);
                        break;
                    }
                    break;

                case 2:
                    if (tape2 != null)
                    {
                        ActivateTape(1, true);
                        break;
                    }
                    break;

                case 3:
                    if (tape3 != null)
                    {
                        ActivateTape(2, true);
                        break;
                    }
                    break;

                case 4:
                    if (tape4 != null)
                    {
                        ActivateTape(3, true);
                        break;
                    }
                    break;
            }
        }

        public override void OptionReleased(Option option)
        {
            OptionReleased(GetOptions().IndexOf(option)+1);
        }

        public override void OptionReleased(int index)
        {
        }

        /// <summary>
        /// Disassembles the ROM and RAM ranges through the CPU, then adds this machine's
        /// annotations.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, ROM_START, ROM_AMOUNT, RAM_START, RAM_AMOUNT);
            Disassemble(programCode);
            return true;
        }

        /// <summary>
        /// Walks the listing once: a marker line is inserted before the instruction at 0x4000, and
        /// IN/OUT instructions whose port low byte is the ULA port get a comment. Insert(i++, …)
        /// moves i onto the original line, which the rest of the iteration still handles through
        /// line, so the marker is never processed.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                uint address = (uint)Text.HexToDec(line.location, "$");
                if (address == 0x4000)
                {
                    ProgramLine newLine = new ProgramLine();
                    newLine.Location = "#####";
                    newLine.Instruction = "RAM START";
                    newLine.Comment = "";
                    newLine.Time = "";
                    programCode.Insert(i++, newLine);
                }

                if (line.Instruction.StartsWith("IN "))
                {
                    // The hex after "($" is masked to its low byte because ports are decoded on
                    // the low byte only; e.g. $7FFE and $FE both give 0xFE.
                    uint port = (uint)Text.FindHex(line.Instruction, "($");
                    port = port & 0xFF;
                    switch (port)
                    {
                        case ULA_PORT:
                            line.Comment += "; ULA_PORT";
                            break;
                    }
                }
                if (line.Instruction.StartsWith("OUT "))
                {
                    uint port = (uint)Text.FindHex(line.Instruction, "($");
                    port = port & 0xFF;
                    switch (port)
                    {
                        case ULA_PORT:
                            line.Comment += "; ULA_PORT";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// True when the CPU moved into or out of preassembled code, the ROM was switched, or the
        /// RAM page changed since the previous call. Each call stores the current values, so a
        /// second call with no change returns false.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;
            bool insideProgramCode = cpu.Program_InsidePreassembledCode();
            if (insideProgramCode != wasInsideProgramCode)
                dirty = true;
            wasInsideProgramCode = insideProgramCode;
            if (bios128K != wasBios128K)
                dirty = true;
            wasBios128K = bios128K;
            if (ramPage != prevRamPage)
                dirty = true;
            prevRamPage = ramPage;
            return dirty;
        }

        public override string GetDebugTitle()
        {
            if (cpu.ProgramCounter() >= RAM_START)
                return "ROM";
            else
                return "Program";
        }

        /// <summary>
        /// With a snapshot, restores it into checkState (created once and initialised without a
        /// program) so each field can be marked when it differs; without one, checkState is dropped
        /// and nothing is marked. Block 0 is the CPU, 1 the ULA and 2 the 128K paging state, which
        /// returns false on 48K hardware.
        /// </summary>
        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    checkState = new Sinclair_ZXSpectrum(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else
                checkState = null;
            switch (index)
            {
                case 0:
                    return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1:
                    return ula.GetStatus(dataBlock, checkState != null ? checkState.ula : null);
                case 2:
                    if (memory2 != null)
                    {
                        // The caller's list must already hold at least five entries, since they
                        // are filled by index. 0x4000 and 0x8000 always show pages 5 and 2; only
                        // the 0xC000 page and the BIOS choice can change, and their Status is true
                        // when they differ from the snapshot.
                        int j = -1;
                        dataBlock[++j].Data = "0x4000";
                        dataBlock[j].Value = "5";
                        dataBlock[j].Status = false;
                        dataBlock[++j].Data = "0x8000";
                        dataBlock[j].Value = "2";
                        dataBlock[j].Status = false;
                        dataBlock[++j].Data = "0xC000";
                        dataBlock[j].Value = ramPage.ToString();
                        dataBlock[j].Status = checkState != null && ramPage != checkState.ramPage ? true : false;
                        dataBlock[++j].Data = null;
                        dataBlock[++j].Data = "BIOS";
                        dataBlock[j].Value = bios128K ? "128K" : "48K";
                        dataBlock[j].Status = checkState != null && (bios128K != checkState.bios128K) ? true : false;
                        return true;
                    }
                    break;
            }
            return false;
        }

        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return "CPU - ZilogZ80";
                case 1:
                    return "ULA";
                case 2:
                    if (memory2 != null)
                        return "128K";
                    else
                        return "";
                case 3:
                    return "";
                default:
                    return "";
            }
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        /// <summary>
        /// Accepts only data whose first two bytes are this device's ID and RELEASE, as written by
        /// GetSnapshot.
        /// </summary>
        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            return deviceID == DEVICE_ID && release == RELEASE;
        }

        /// <summary>
        /// Writes the loader state and tape cursor, then fields present only in some configurations
        /// (forced intro counter, active tape, AY select state, 128K paging), then each component.
        /// Because those fields are conditional, the data reads back correctly only into an
        /// instance built from the same program element. The &amp;&amp; chain stops at the first
        /// failing component, and Close runs either way.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);

            snapshot.Write(loadPhase);
            snapshot.Write(file.currItem);
            snapshot.Write(file.currPos);
            snapshot.Write(file.currTimer);
            snapshot.Write(file.currPhase);
            snapshot.Write(file.currCounter);

            if (introForced)
                snapshot.Write(introPictureCounter);

            if (tapesAvailable > 0)
                snapshot.Write(activeTape);
            if (psgSelectFix)
                snapshot.Write(psgSelected);

            if (memory2 != null)
            {
                snapshot.Write(ramPage);
                snapshot.Write(bios128K);
                snapshot.Write(secondScreen);
            }

            if (cpu.GetSnapshot(snapshot) && ula.GetSnapshot(snapshot) && (ay_3_8910 == null || ay_3_8910.GetSnapshot(snapshot)))
            {
                if (memory.GetSnapshot(snapshot) && (memory2 == null || memory2.GetSnapshot(snapshot)))
                {
                    if (display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
                    {
                        result = true;
                    }
                }
            }

            snapshot.Close();

            return result;
        }

        /// <summary>
        /// Must read exactly what GetSnapshot wrote, in the same order. The tape cursor goes into
        /// the current File before ActivateTape runs, because ActivateTape with init false copies
        /// currItem and currPos from the old File into a newly parsed one when the saved tape
        /// differs.
        /// </summary>
        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool result = false;

            snapshot.ReadByte();
            snapshot.ReadByte();

            loadPhase = snapshot.ReadInt();
            file.currItem = snapshot.ReadInt();
            file.currPos = snapshot.ReadInt();
            file.currTimer = snapshot.ReadInt();
            file.currPhase = snapshot.ReadInt();
            file.currCounter = snapshot.ReadInt();

            if (introForced)
                introPictureCounter = snapshot.ReadInt();

            if (tapesAvailable > 0)
                ActivateTape(snapshot.ReadInt(), false);
            if (psgSelectFix)
                psgSelected = snapshot.ReadBoolean();

            if (memory2 != null)
            {
                ramPage = snapshot.ReadInt();
                bios128K = snapshot.ReadBoolean();
                secondScreen = snapshot.ReadBoolean();
            }

            if (cpu.SetSnapshot(snapshot) && ula.SetSnapshot(snapshot) && (ay_3_8910 == null || ay_3_8910.SetSnapshot(snapshot)))
            {
                if (memory.SetSnapshot(snapshot) && (memory2 == null || memory2.SetSnapshot(snapshot)))
                {
                    if (display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
                    {
                        result = true;
                    }
                }
            }

            snapshot.Close();

            return result;
        }

        /// <summary>
        /// With 128K hardware and ramFix, page 5 sits at 0x4000 and, when selected, also at 0xC000.
        /// A read at 0xC000 or above first copies the byte from 0x8000 lower; e.g. reading 0xC123
        /// copies 0x4123 into 0xC123.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            if (memory2 != null && ramFix)
            {
                if (location >= 0xC000 && ramPage == 5)
                    memory.WriteByte(location, memory.ReadByte(location - 0x8000));
            }
        }

        /// <summary>
        /// Copies the byte at a location in 0xC000-0xFFFF to 0x8000 lower, e.g. 0xC123 to 0x4123,
        /// so both copies of page 5 agree.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (memory2 != null && ramFix)
            {
                if (location >= 0xC000 && ramPage == 5)
                    memory.WriteByte(location - 0x8000, memory.ReadByte(location));
            }
        }

        /// <summary>
        /// Splits the 16-bit port into high byte h and low byte l, applies the configured
        /// redirections, then decodes on l: joystick, AY register read, keyboard matrix, two fixed
        /// ports and a default. Unhandled reads return 0x00, or 0xFF with portResetFix.
        /// </summary>
        public override byte Port_Read(uint index)
        {
            byte h = (byte)(index / 256);
            byte l = (byte)(index = index & 0xFF);
            byte result;

            if (extraPortULA != 0 && l == extraPortULA)
                l = ULA_PORT;
            // A redirected joystick port maps to KEMPSTON_PORT; when extraJoystickPort equals
            // KEMPSTON_PORT_, low port 0 counts as the joystick too.
            if (extraJoystickPort != 0 && l == extraJoystickPort)
                l = KEMPSTON_PORT;
            else if (extraJoystickPort == KEMPSTON_PORT_ && l == 0)
                l = KEMPSTON_PORT;
            if (highJoystickPort && h == KEMPSTON_PORT)
                l = KEMPSTON_PORT;
            if (portReadFix)
                h = ((ZilogZ80)cpu).registerB;

            switch (l)
            {
                case KEMPSTON_PORT:
                case KEMPSTON_PORT_:
                    if (noJoystick)
                        return 0xFF;
                    // The rotation value decides which directions fill the first four positions of
                    // the result; fire is always fifth and the last three are false.
                    switch (controller.rotation)
                    {
                        case 5:
                            result = BitLogic.GetByte(controller.player[0].left,
                                                      controller.player[0].right,
                                                      controller.player[0].up,
                                                      controller.player[0].down,
                                                      controller.player[0].button1,
                                                      false, false, false);
                            break;
                        case 1:
                            result = BitLogic.GetByte(controller.player[0].up,
                                                      controller.player[0].down,
                                                      controller.player[0].left,
                                                      controller.player[0].right,
                                                      controller.player[0].button1,
                                                      false, false, false);
                            break;
                        default:
                            result = BitLogic.GetByte(controller.player[0].right,
                                                      controller.player[0].left,
                                                      controller.player[0].down,
                                                      controller.player[0].up,
                                                      controller.player[0].button1,
                                                      false, false, false);
                            break;
                    }
                    return result;

                case PSG_PORT:
                    if (ay_3_8910 != null)
                    {
                        // Only a read with high byte 0xFF returns the AY register; other high
                        // bytes fall through to the default return.
                        if (h == 0xFF)
                            return ay_3_8910.Read();
                    }
                    else
                        Console.WriteLine("Port read: " + l.ToString("X2"));
                    break;

                // Keyboard rows are active low: each zero bit in h selects one of eight rows of
                // five keys, and a pressed key in a selected row clears its column bit. Single-row
                // masks use the table below, h == 0 ORs all rows, and any other mask loops over
                // its zero bits. The last three positions are always true, keyboardFix, true.
                case ULA_PORT:
                case ULA_PORT_:
                    int row = -1;
                    ula.VSync_Start();
                    switch (h)
                    {
                        case 0xFE: row = 0; break;
                        case 0xFD: row = 1; break;
                        case 0xFB: row = 2; break;
                        case 0xF7: row = 3; break;
                        case 0xEF: row = 4; break;
                        case 0xDF: row = 5; break;
                        case 0xBF: row = 6; break;
                        case 0x7F: row = 7; break;
                    }
                    if (h == 0)
                    {
                        return BitLogic.GetByte(
                            !(IsKeyDown(0, 0) || IsKeyDown(1, 0) || IsKeyDown(2, 0) || IsKeyDown(3, 0) || IsKeyDown(4, 0) || IsKeyDown(5, 0) || IsKeyDown(6, 0) || IsKeyDown(7, 0)),
                            !(IsKeyDown(0, 1) || IsKeyDown(1, 1) || IsKeyDown(2, 1) || IsKeyDown(3, 1) || IsKeyDown(4, 1) || IsKeyDown(5, 1) || IsKeyDown(6, 1) || IsKeyDown(7, 1)),
                            !(IsKeyDown(0, 2) || IsKeyDown(1, 2) || IsKeyDown(2, 2) || IsKeyDown(3, 2) || IsKeyDown(4, 2) || IsKeyDown(5, 2) || IsKeyDown(6, 2) || IsKeyDown(7, 2)),
                            !(IsKeyDown(0, 3) || IsKeyDown(1, 3) || IsKeyDown(2, 3) || IsKeyDown(3, 3) || IsKeyDown(4, 3) || IsKeyDown(5, 3) || IsKeyDown(6, 3) || IsKeyDown(7, 3)),
                            !(IsKeyDown(0, 4) || IsKeyDown(1, 4) || IsKeyDown(2, 4) || IsKeyDown(3, 4) || IsKeyDown(4, 4) || IsKeyDown(5, 4) || IsKeyDown(6, 4) || IsKeyDown(7, 4)),
                            true, keyboardFix, true);
                    }
                    else
                    if (row == -1)
                    {
                        bool keyDown0 = false;
                        bool keyDown1 = false;
                        bool keyDown2 = false;
                        bool keyDown3 = false;
                        bool keyDown4 = false;

                        // E.g. h = 0xFC has bits 0 and 1 clear, so rows 0 and 1 are combined and a
                        // key held in either clears its column bit.
                        for (int i = 0; i < 8; i++)
                        {
                            if ((h & (1 << i)) == 0)
                            {
                                keyDown0 |= IsKeyDown(i, 0);
                                keyDown1 |= IsKeyDown(i, 1);
                                keyDown2 |= IsKeyDown(i, 2);
                                keyDown3 |= IsKeyDown(i, 3);
                                keyDown4 |= IsKeyDown(i, 4);
                            }
                        }
                        return BitLogic.GetByte(!keyDown0, !keyDown1, !keyDown2, !keyDown3, !keyDown4, true, keyboardFix, true);
                    }
                    return BitLogic.GetByte(
                        !IsKeyDown(row, 0),
                        !IsKeyDown(row, 1),
                        !IsKeyDown(row, 2),
                        !IsKeyDown(row, 3),
                        !IsKeyDown(row, 4),
                        true, keyboardFix, true);

                case 0xFB:
                    return 0xFF;

                case 0xFF:
                    if (currentVRAM)
                        return ula.GetCurrentVRAM();
                    Console.WriteLine("Port read: " + l.ToString("X2"));
                    break;

                default:
                    Console.WriteLine("Port read: " + l.ToString("X2"));
                    break;
            }
            // Reached by unhandled reads, including AY reads with another high byte and port 0xFF
            // without currentVRAM.
            return (byte)(portResetFix ? 0xFF : 0x00);
        }

        /// <summary>
        /// Decodes on the low byte after the extraPortULA redirect. Low port 0xFD carries both the
        /// paging register (high byte 0x7F, only with memory2) and the AY select and data ports;
        /// the ULA port sets border and beeper. Every write, handled or not, ends with
        /// ula.VSync_End().
        /// </summary>
        public override void Port_Write(uint index, byte val)
        {
            byte h = (byte)(index / 256);
            byte l = (byte)(index = index & 0xFF);

            if (extraPortULA != 0 && l == extraPortULA)
                l = ULA_PORT;

            switch (l)
            {
                case PSG_PORT:
                    if (memory2 != null && h == 0x7F)
                    {
                        // Paging value: bits 0-2 give the page for 0xC000, bit 3 sets
                        // secondScreen, and bit 4 set selects biosROM while clear selects
                        // bios128KROM.
                        int newRamPage = val & 7;
                        if (ramPage != newRamPage)
                        {
                            // The old page's working copy is saved to its slot in memory2 before
                            // the new page is copied in, so writes made while it was mapped are
                            // kept. E.g. going from page 0 to page 3 saves 0xC000-0xFFFF at
                            // memory2 offset 0 and loads from offset 3 × 16384 = 0xC000.
                            memory.WriteToArray(MEMORY_BANK_3, memory2.cell, (uint)(ramPage * MEMORY_BANK_SIZE), MEMORY_BANK_SIZE);
                            memory.WriteArray(MEMORY_BANK_3, memory2.cell, (uint)(newRamPage * MEMORY_BANK_SIZE), MEMORY_BANK_SIZE);
                            ramPage = newRamPage;
                        }
                        secondScreen = BitLogic.IsSet(8, val);
                        // The ROM is rewritten only when the selection changes, i.e. when bios128K
                        // differs from the inverted bit 4.
                        if (bios128K != (!BitLogic.IsSet(16, val)))
                        {
                            if (BitLogic.IsSet(16, val))
                                memory.WriteArray(MEMORY_START, biosROM);
                            else
                                memory.WriteArray(MEMORY_START, bios128KROM);
                            bios128K = !BitLogic.IsSet(16, val);
                        }
                    }
                    else
                    {
                        if (ay_3_8910 != null)
                        {
                            // High byte 0xFF selects an AY register and 0xBF writes it. With
                            // psgSelectFix, high byte 0x00 alternates by psgSelected: a first
                            // write selects and the next writes data; without it, 0x00 always
                            // writes data.
                            if (h == 0xFF || h == 0xBF || h == 0x00)
                            {
                                if (h == 0xFF || (psgSelectFix && h == 0x00 && !psgSelected))
                                {
                                    ay_3_8910.Select(val);
                                    psgSelected = true;
                                }
                                else
                                if (h == 0xBF || h == 0x00)
                                {
                                    ay_3_8910.Write(val);
                                    psgSelected = false;
                                }
                            }
                            else
                                Console.WriteLine("Port write: " + index.ToString("X4") + "," + val.ToString("X2"));
                        }
                        else
                            Console.WriteLine("Port write: " + index.ToString("X4") + "," + val.ToString("X2"));
                    }
                    break;

                case ULA_PORT:
                    // Border colour comes from bits 0-2 and the beeper level from bit 4.
                    ula.SetBorderColor((byte)(val & 7));
                    ula.SetSound((val & 16) == 16);
                    break;

                default:
                    Console.WriteLine("Port write: " + l.ToString("X2") + "," + val.ToString("X2"));
                    break;
            }
            ula.VSync_End();
        }

        /// <summary>
        /// Maps a position in the 8 × 5 key matrix to a host key; row 0 column 0 is LeftShift and
        /// row 7 column 1 is LeftControl. Positions outside the matrix give Keys.None.
        /// </summary>
        public Microsoft.Xna.Framework.Input.Keys GetKey(int row, int column)
        {
            switch (row)
            {
                case 0:
                    switch (column)
                    {
                        case 0: return Keys.LeftShift;
                        case 1: return Keys.Z;
                        case 2: return Keys.X;
                        case 3: return Keys.C;
                        case 4: return Keys.V;
                    }
                    break;
                case 1:
                    switch (column)
                    {
                        case 0: return Keys.A;
                        case 1: return Keys.S;
                        case 2: return Keys.D;
                        case 3: return Keys.F;
                        case 4: return Keys.G;
                    }
                    break;
                case 2:
                    switch (column)
                    {
                        case 0: return Keys.Q;
                        case 1: return Keys.W;
                        case 2: return Keys.E;
                        case 3: return Keys.R;
                        case 4: return Keys.T;
                    }
                    break;
                case 3:
                    switch (column)
                    {
                        case 0: return Keys.D1;
                        case 1: return Keys.D2;
                        case 2: return Keys.D3;
                        case 3: return Keys.D4;
                        case 4: return Keys.D5;
                    }
                    break;
                case 4:
                    switch (column)
                    {
                        case 0: return Keys.D0;
                        case 1: return Keys.D9;
                        case 2: return Keys.D8;
                        case 3: return Keys.D7;
                        case 4: return Keys.D6;
                    }
                    break;
                case 5:
                    switch (column)
                    {
                        case 0: return Keys.P;
                        case 1: return Keys.O;
                        case 2: return Keys.I;
                        case 3: return Keys.U;
                        case 4: return Keys.Y;
                    }
                    break;
                case 6:
                    switch (column)
                    {
                        case 0: return Keys.Enter;
                        case 1: return Keys.L;
                        case 2: return Keys.K;
                        case 3: return Keys.J;
                        case 4: return Keys.H;
                    }
                    break;
                case 7:
                    switch (column)
                    {
                        case 0: return Keys.Space;
                        case 1: return Keys.LeftControl;
                        case 2: return Keys.M;
                        case 3: return Keys.N;
                        case 4: return Keys.B;
                    }
                    break;
            }
            return Keys.None;
        }

        /// <summary>
        /// A position reads as pressed when its own host key is down, or when a host key that
        /// stands for a two-key combination is down and this position is one of the pair, so one
        /// host key holds two positions at once. The pairs marked as shift use row 7 column 1,
        /// which GetKey maps to LeftControl. Back, RightShift and the arrows use row 0 column 0
        /// instead.
        /// </summary>
        public bool IsKeyDown(int row, int column)
        {
            Keys k = GetKey(row, column);
            if (k != Keys.None && keyboard.IsKeyPressed(k))
                return true;
            if (row == 0 && column == 0 && keyboard.IsKeyPressed(Keys.RightShift)) // right shift works like left shift
                return true;
            if ((row == 0 && column == 0) || (row == 4 && column == 0)) // backspace is a combination of the shift key and 0
            {
                if (keyboard.IsKeyPressed(Keys.Back))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 7 && column == 3)) // comma is a combination of the shift key and N
            {
                if (keyboard.IsKeyPressed(Keys.OemComma))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 7 && column == 2)) // period is a combination of the shift key and M
            {
                if (keyboard.IsKeyPressed(Keys.OemPeriod))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 5 && column == 1)) // semicolon is a combination of the shift key and O
            {
                if (keyboard.IsKeyPressed(Keys.OemSemicolon))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 5 && column == 0)) // quotes is a combination of the shift key and P
            {
                if (keyboard.IsKeyPressed(Keys.OemQuotes))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 4 && column == 2)) // open brackets is a combination of the shift key and 8
            {
                if (keyboard.IsKeyPressed(Keys.OemOpenBrackets))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 4 && column == 1)) // close brackets is a combination of the shift key and 9
            {
                if (keyboard.IsKeyPressed(Keys.OemCloseBrackets))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 6 && column == 2)) // plus is a combination of the shift key and K
            {
                if (keyboard.IsKeyPressed(Keys.OemPlus))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 6 && column == 3)) // minus is a combination of the shift key and J
            {
                if (keyboard.IsKeyPressed(Keys.OemMinus))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 0 && column == 3)) // question is a combination of the shift key and C
            {
                if (keyboard.IsKeyPressed(Keys.OemQuestion))
                    return true;
            }
            if ((row == 7 && column == 1) || (row == 0 && column == 1)) // pipe is a combination of the shift key and Z
            {
                if (keyboard.IsKeyPressed(Keys.OemPipe))
                    return true;
            }
            // Arrow keys count only when the Controller element has the useCursors attribute.
            if (useCursors)
            {
                if ((row == 0 && column == 0) || (row == 3 && column == 4)) // LEFT is a combination of the shift key and 5
                {
                    if (keyboard.IsKeyPressed(Keys.Left))
                        return true;
                }
                if ((row == 0 && column == 0) || (row == 4 && column == 2)) // RIGHT is a combination of the shift key and 8
                {
                    if (keyboard.IsKeyPressed(Keys.Right))
                        return true;
                }
                if ((row == 0 && column == 0) || (row == 4 && column == 3)) // UP is a combination of the shift key and 7
                {
                    if (keyboard.IsKeyPressed(Keys.Up))
                        return true;
                }
                if ((row == 0 && column == 0) || (row == 4 && column == 4)) // DOWN is a combination of the shift key and 6
                {
                    if (keyboard.IsKeyPressed(Keys.Down))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matrix row 7 column 0 (Space); lets the user end the intro picture before the 10-second
        /// limit.
        /// </summary>
        public bool IsSpacePressed()
        {
            if (IsKeyDown(7, 0))
                return true;
            return false;
        }

        /// <summary>
        /// Expands run-length encoding: ED ED n b writes n copies of b, the sequence 00 ED ED 00
        /// ends decoding, and every other byte is copied as it is. E.g. 01 ED ED 03 AA gives 01 AA
        /// AA AA, and n = 0 writes nothing. Patterns are only tested while four bytes remain, so
        /// the final one to three bytes are copied literally; a message is logged if data follows
        /// the end marker.
        /// </summary>
        private byte[] ExtractZ80(byte[] rom)
        {
            int index = 0;
            var memStream = new System.IO.MemoryStream();
            var binStream = new System.IO.BinaryWriter(memStream);

            while (index < rom.Length)
            {
                if (index <= rom.Length - 4 && rom[index] == 0xED && rom[index + 1] == 0xED)
                {
                    for (int i = 0; i < rom[index + 2]; i++)
                    {
                        binStream.Write(rom[index + 3]);
                    }
                    index += 4;
                }
                else
                if (index <= rom.Length - 4 && rom[index] == 0x00 && rom[index + 1] == 0xED && rom[index + 2] == 0xED && rom[index + 3] == 0x00)
                {
                    if (index != rom.Length - 4)
                        Console.WriteLine("ExtractZ80: there is more data available!");
                    index += 4;
                    break;
                }
                else
                    binStream.Write(rom[index++]);
            }
            return memStream.ToArray();
        }

        /// <summary>
        /// Inverts the cassette input level; SetPulse below sets it directly.
        /// </summary>
        private void ChangePulse()
        {
            cassetteDataInput = !cassetteDataInput;
        }

        private void SetPulse(bool val)
        {
            cassetteDataInput = val;
        }

        /// <summary>
        /// Patches memory after loading: the Fix element's text is read as hex byte pairs written
        /// from its address upward. E.g. text "3E01" writes 0x3E, then 0x01 at the next address.
        /// The text needs an even length, since each step takes two characters.
        /// </summary>
        private void ApplyFix()
        {
            if (DOM.HasChild(programElem, "Fix"))
            {
                XmlElement fix = DOM.GetChild(programElem, "Fix");
                if (DOM.HasAttribute(fix, "address"))
                {
                    uint address = (uint)(DOM.GetAttributeInt(fix, "address"));
                    string value = DOM.GetValue(fix);
                    for (int i = 0; i < value.Length; i += 2)
                    {
                        int val = Convert.ToInt32("0x" + value.Substring(i, 2), 16);
                        memory.WriteByte(address, (byte)val);
                        address++;
                    }
                }
            }
        }

        /// <summary>
        /// Called after each instruction with the cycles it took (0 during the picture phase), and
        /// drives loading as a state machine over loadPhase. For tapes it waits for the boot code
        /// to reach a trap address, then feeds each item when the CPU reaches a loader address,
        /// honours pauses, and ends with an optional picture. For snapshots the LOAD call installs
        /// the whole state at once. Returns true only for snapshots in DONE.
        /// </summary>
        private bool CheckLoadStart(int cycles)
        {
            switch (mediaType)
            {
                case 1:
                    switch (loadPhase)
                    {
                        case LOAD_PHASE_WAIT:
                            // When the program counter reaches the trap address for the mapped
                            // ROM, A is set to 0x0D and execution jumps past the trap, then
                            // feeding begins. In 48K mode it first puts five bytes at 0x5CCC and
                            // sets bit 3 of the byte at 0x5C3B.
                            if (startIn128KMode)
                            {
                                if (cpu.ProgramCounter() == 0x3683)
                                {
                                    ((ZilogZ80)cpu).registerA = 0x0D;
                                    cpu.ProgramCounter(0x36A2);
                                    loadPhase = LOAD_PHASE_LOAD;
                                }
                            }
                            else
                            {
                                if (cpu.ProgramCounter() == 0x0F38)
                                {
                                    memory.WriteByte(0x5CCC, 0xEF);
                                    memory.WriteByte(0x5CCD, 0x22);
                                    memory.WriteByte(0x5CCE, 0x22);
                                    memory.WriteByte(0x5CCF, 0x0D);
                                    memory.WriteByte(0x5CD0, 0x80);
                                    byte val = memory.ReadByte(0x5C3B);
                                    val |= 0x08;
                                    memory.WriteByte(0x5C3B, val);
                                    ((ZilogZ80)cpu).registerA = 0x0D;
                                    cpu.ProgramCounter(0x0F3B);
                                    loadPhase = LOAD_PHASE_LOAD;
                                }
                            }
                            break;

                        case LOAD_PHASE_LOAD:
                            // currTimer is only lowered here, and an item is handled only once it
                            // is 0 or less, so a pause holds back the next item.
                            file.currTimer -= cycles;
                            if (file.currTimer <= 0)
                            {
                                if (file.IsDataAvailable())
                                {
                                    int len, pause, block, i;
                                    switch (file.GetItemType())
                                    {
                                        case FileItem.STANDARD_SPEED_DATA_BLOCK:
                                            // Blocks are transferred only while the CPU is at a
                                            // trap address: 0x0556, 0x0562 with alternativeStart,
                                            // or 0x056C with alternativeLoad. Otherwise nothing is
                                            // read and the check repeats after the next
                                            // instruction.
                                            if (cpu.ProgramCounter() == (alternativeStart ? 0x0556 + 0x0C : 0x0556) || (alternativeLoad && cpu.ProgramCounter()== 0x056C))
                                            {
                                                len = file.GetItemDataLength();
                                                // The left GetData in each sum runs first, so it is
                                                // the low byte. After the two header words and the
                                                // flag, block - 1 bytes remain, so the item is
                                                // consumed exactly and the cursor moves on. E.g. a
                                                // 23-byte item has length 19, and 18 bytes follow
                                                // the flag.
                                                pause = file.GetData() + file.GetData() * 256;
                                                block = file.GetData() + file.GetData() * 256;
                                                file.GetData(); // flag
                                                block = block - 1;
                                                // IX is the destination and DE the byte count the
                                                // running code asked for; bytes past DE are read and
                                                // dropped. With safeLoad, bytes aimed below
                                                // RAM_START are dropped while IX still advances, and
                                                // DE is cleared afterwards.
                                                if (safeLoad)
                                                {
                                                    for (i = 0; i < block; i++)
                                                    {
                                                        if (i < ((ZilogZ80)cpu).registerDE)
                                                        {
                                                            if (((ZilogZ80)cpu).registerIX >= RAM_START)
                                                                memory.cell[((ZilogZ80)cpu).registerIX++] = file.GetData();
                                                            else
                                                            {
                                                                ((ZilogZ80)cpu).registerIX++;
                                                                file.GetData();
                                                            }
                                                        }
                                                        else
                                                            file.GetData();
                                                    }
                                                    ((ZilogZ80)cpu).registerDE = 0;
                                                }
                                                else
                                                {
                                                    for (i = 0; i < block; i++)
                                                    {
                                                        if (i < ((ZilogZ80)cpu).registerDE)
                                                            memory.cell[((ZilogZ80)cpu).registerIX++] = file.GetData();
                                                        else
                                                            file.GetData();
                                                    }
                                                }
                                                // Execution continues at 0x05E2 with the carry flag
                                                // set.
                                                cpu.ProgramCounter(0x05E2);
                                                ((ZilogZ80)cpu).SetFlag_Carry();
                                                // With irq, interrupts are enabled once the last
                                                // item has been consumed.
                                                if (enableIRQ && !file.IsDataAvailable())
                                                    ((ZilogZ80)cpu).interruptEnabled = true;
                                                // E.g. introForced="2": the counter drops to 1 on
                                                // the first block and to 0 on the second, which
                                                // switches to the picture phase.
                                                if (introPictureCounter > 0)
                                                {
                                                    introPictureCounter--;
                                                    if (introPictureCounter == 0)
                                                        loadPhase = LOAD_PHASE_PICTURE;
                                                }
                                            }
                                            // Runs after the trap check, so it sees the program
                                            // counter as that check may have just set it; after
                                            // copying, execution resumes at loaderEnd with A
                                            // cleared and carry set.
                                            if (loaderStart != -1 && cpu.ProgramCounter() == loaderStart &&
                                                (loaderCheck == -1 || memory.ReadByte(cpu.ProgramCounter()) == loaderCheck))
                                            {
                                                len = file.GetItemDataLength();
                                                pause = file.GetData() + file.GetData() * 256;
                                                block = file.GetData() + file.GetData() * 256;
                                                file.GetData(); // flag
                                                block = block - 1;
                                                for (i = 0; i < block; i++)
                                                {
                                                    if (i < ((ZilogZ80)cpu).registerDE)
                                                        memory.cell[((ZilogZ80)cpu).registerIX++] = file.GetData();
                                                    else
                                                        file.GetData();
                                                }
                                                cpu.ProgramCounter((UInt32)loaderEnd);
                                                ((ZilogZ80)cpu).registerA = 0;
                                                ((ZilogZ80)cpu).SetFlag_Carry();
                                            }
                                            break;
                                        case FileItem.TURBO_SPEED_DATA_BLOCK:
                                            Console.WriteLine("Turbo speed data block not implemented");
                                            loadPhase = LOAD_PHASE_DONE;
                                            break;
                                        case FileItem.PAUSE_OR_STOP:
                                            // 3494 cycles per millisecond, from CPU_CLOCK / 1000 =
                                            // 3494.4; e.g. a 1000 ms pause delays the next item by
                                            // 3,494,000 cycles. Reading both bytes also consumes
                                            // the item.
                                            file.currTimer += 3494 * (file.GetData() + file.GetData() * 256);
                                            break;
                                        default:
                                            Console.WriteLine("Unsupproted block " + file.GetItemType());
                                            loadPhase = LOAD_PHASE_DONE;
                                            break;
                                    }
                                }
                                else
                                {
                                    // Once every item is consumed, loading ends in the picture
                                    // phase or in DONE, and the Fix element's bytes are applied.
                                    if (introPictureDelay)
                                        loadPhase = LOAD_PHASE_PICTURE;
                                    else
                                        loadPhase = LOAD_PHASE_DONE;
                                    ApplyFix();
                                }
                            }
                            break;

                        case LOAD_PHASE_PICTURE:
                            // The 10-second limit is measured from the start of emulation. A
                            // counter of 0 means a forced intro reached its block count: it
                            // becomes -1 so it cannot trigger again, and tape loading resumes;
                            // otherwise loading is over.
                            if (GetCurrentTimeMS() >= 10000.0 || IsSpacePressed())
                                if (introPictureCounter == 0)
                                {
                                    introPictureCounter = -1;
                                    loadPhase = LOAD_PHASE_LOAD;
                                }
                                else
                                    loadPhase = LOAD_PHASE_DONE;
                            break;
                    }
                    break;

                case 100:
                    switch (fileType)
                    {
                        case SNAPSHOT_Z80:
                            switch (loadPhase)
                            {
                                // Header bytes 0-29 hold the registers, low byte first except AF
                                // and AF', which store the high byte first, hence their swapped
                                // indices. The border colour comes from bits 1-3 of byte 12.
                                case LOAD_PHASE_LOAD:
                                    ((ZilogZ80)cpu).registerAF = (UInt16)(programROM[1] + programROM[0] * 256);
                                    ((ZilogZ80)cpu).registerBC = (UInt16)(programROM[2] + programROM[3] * 256);
                                    ((ZilogZ80)cpu).registerHL = (UInt16)(programROM[4] + programROM[5] * 256);
                                    ((ZilogZ80)cpu).programCounter = (UInt16)(programROM[6] + programROM[7] * 256);
                                    ((ZilogZ80)cpu).stackPointer = (UInt16)(programROM[8] + programROM[9] * 256);
                                    ((ZilogZ80)cpu).registerI = programROM[10];
                                    ((ZilogZ80)cpu).registerR = programROM[11];
                                    ula.SetBorderColor((byte)((programROM[12] >> 1) & 0x07));
                                    ((ZilogZ80)cpu).registerDE = (UInt16)(programROM[13] + programROM[14] * 256);
                                    ((ZilogZ80)cpu).registerBC_ = (UInt16)(programROM[15] + programROM[16] * 256);
                                    ((ZilogZ80)cpu).registerDE_ = (UInt16)(programROM[17] + programROM[18] * 256);
                                    ((ZilogZ80)cpu).registerHL_ = (UInt16)(programROM[19] + programROM[20] * 256);
                                    ((ZilogZ80)cpu).registerAF_ = (UInt16)(programROM[22] + programROM[21] * 256);
                                    ((ZilogZ80)cpu).registerIY = (UInt16)(programROM[23] + programROM[24] * 256);
                                    ((ZilogZ80)cpu).registerIX = (UInt16)(programROM[25] + programROM[26] * 256);
                                    ((ZilogZ80)cpu).interruptEnabled = programROM[27] != 0 ? true : false;
                                    ((ZilogZ80)cpu).interruptMode = (byte)(programROM[29] & 3);
                                    // Interrupt mode 0 is replaced by 1.
                                    if (((ZilogZ80)cpu).interruptMode == 0)
                                        ((ZilogZ80)cpu).interruptMode = 1;

                                    // A nonzero program counter means a single 48 KB memory image
                                    // follows the 30-byte header. Zero means an extended header
                                    // whose length is byte 30 (23, 54 or 55 accepted), with the
                                    // real program counter in bytes 32-33 and page blocks after
                                    // it.
                                    if (((ZilogZ80)cpu).programCounter != 0)
                                    {
                                        int len = Math.Min(programROM.Length - 30, (int)RAM_AMOUNT);
                                        memory.WriteArray(RAM_START, programROM, 30, len);
                                    }
                                    else
                                    if (programROM.Length > 35 && (programROM[30] == 23 || programROM[30] == 54 || programROM[30] == 55))
                                    {
                                        ((ZilogZ80)cpu).programCounter = (UInt16)(programROM[32] + programROM[33] * 256);
                                        if (programROM[34] != 0)
                                        {
                                            if (programROM[34] != 4 || memory2 == null)
                                                Console.WriteLine("Z80: Hardware not supported!");
                                        }
                                        // Page blocks start at 32 + the extended header length.
                                        // Each has a 3-byte header whose last byte is the page
                                        // number, followed by 0x4000 bytes; a block that would run
                                        // past the end stops the loop.
                                        int i = 32 + programROM[30];
                                        while (i < programROM.Length)
                                        {
                                            i = i + 3;
                                            if (i + 0x4000 > programROM.Length)
                                                break;
                                            UInt32 location = 0;
                                            // The 128K path runs when the file exceeds 131072
                                            // bytes and memory2 exists: page numbers 3-10 are RAM
                                            // pages 0-7 stored in memory2, and pages 8 and 5 also
                                            // go to 0x4000 and 0x8000. E.g. page 8 is RAM page 5,
                                            // stored at memory2 offset 5 × 0x4000 = 0x14000 and at
                                            // 0x4000.
                                            if (programROM.Length > 131072 && memory2 != null)
                                            {
                                                switch (programROM[i - 1])
                                                {
                                                    case 5: location = 0x8000; break;
                                                    case 8: location = 0x4000; break;
                                                }
                                                if (programROM[i - 1] >= 3 && programROM[i - 1] <= 10)
                                                {
                                                    // The page chosen by the paging value in header byte
                                                    // 35 is copied to 0xC000. ramPage is set before
                                                    // Port_Write, so that call applies the ROM and
                                                    // screen bits without swapping bank 3 again.
                                                    if ((programROM[35] & 7) == programROM[i - 1] - 3)
                                                    {
                                                        memory.WriteArray(0xC000, programROM, i, 0x4000);
                                                        ramPage = programROM[i - 1] - 3;
                                                        Port_Write(0x7FFD, programROM[35]);
                                                    }
                                                    memory2.WriteArray((uint)(0x4000 * (programROM[i - 1] - 3)), programROM, i, 0x4000);
                                                }
                                            }
                                            else
                                            switch (programROM[i - 1])
                                                {
                                                    // 48K path: page numbers 4, 5 and 8 map to 0x8000,
                                                    // 0xC000 and 0x4000; others are logged and left at
                                                    // location 0, which skips them.
                                                    case 4: location = 0x8000; break;
                                                    case 5: location = 0xC000; break;
                                                    case 8: location = 0x4000; break;
                                                    default:
                                                        Console.WriteLine("Z80: Invalid block!");
                                                        break;
                                                }
                                            if (location != 0)
                                                memory.WriteArray(location, programROM, i, 0x4000);
                                            i = i + 0x4000;
                                        }
                                    }
                                    if (introPictureDelay)
                                        loadPhase = LOAD_PHASE_PICTURE;
                                    else
                                        loadPhase = LOAD_PHASE_DONE;
                                    ApplyFix();
                                    break;

                                case LOAD_PHASE_PICTURE:
                                    if (GetCurrentTimeMS() >= 10000.0 || IsSpacePressed())
                                        loadPhase = LOAD_PHASE_DONE;
                                    break;

                                case LOAD_PHASE_DONE:
                                    return true;
                            }
                            break;

                        case SNAPSHOT_SNA:
                            switch (loadPhase)
                            {
                                // Registers come from the 27-byte header and RAM from offset 0x1B,
                                // at most 48 KB. Execution starts at 0x72, and a frame is drawn at
                                // once.
                                case LOAD_PHASE_LOAD:
                                    ((ZilogZ80)cpu).registerI = programROM[0x00];
                                    ((ZilogZ80)cpu).registerHL_ = (ushort)(programROM[0x01] + programROM[0x02] * 256);
                                    ((ZilogZ80)cpu).registerDE_ = (ushort)(programROM[0x03] + programROM[0x04] * 256);
                                    ((ZilogZ80)cpu).registerBC_ = (ushort)(programROM[0x05] + programROM[0x06] * 256);
                                    ((ZilogZ80)cpu).registerAF_ = (ushort)(programROM[0x07] + programROM[0x08] * 256);
                                    ((ZilogZ80)cpu).registerHL = (ushort)(programROM[0x09] + programROM[0x0A] * 256);
                                    ((ZilogZ80)cpu).registerDE = (ushort)(programROM[0x0B] + programROM[0x0C] * 256);
                                    ((ZilogZ80)cpu).registerBC = (ushort)(programROM[0x0D] + programROM[0x0E] * 256);
                                    ((ZilogZ80)cpu).registerIY = (ushort)(programROM[0x0F] + programROM[0x10] * 256);
                                    ((ZilogZ80)cpu).registerIX = (ushort)(programROM[0x11] + programROM[0x12] * 256);
                                    ((ZilogZ80)cpu).registerR = programROM[0x14];
                                    ((ZilogZ80)cpu).registerAF = (ushort)(programROM[0x15] + programROM[0x16] * 256);
                                    ((ZilogZ80)cpu).stackPointer = (ushort)(programROM[0x17] + programROM[0x18] * 256);
                                    ula.SetBorderColor((byte)(programROM[0x1A] & 0x07));
                                    memory.WriteArray(RAM_START, programROM, 0x1B, Math.Min(programROM.Length - 0x1B, (int)RAM_AMOUNT));
                                    cpu.ProgramCounter(0x72);
                                    ula.Draw_Frame();
                                    display.Reset();
                                    if (introPictureDelay)
                                        loadPhase = LOAD_PHASE_PICTURE;
                                    else
                                        loadPhase = LOAD_PHASE_DONE;
                                    break;

                                case LOAD_PHASE_PICTURE:
                                    if (GetCurrentTimeMS() >= 10000.0 || IsSpacePressed())
                                        loadPhase = LOAD_PHASE_DONE;
                                    break;

                                case LOAD_PHASE_DONE:
                                    return true;
                            }
                            break;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// True in every phase except DONE.
        /// </summary>
        public bool IsLoading()
        {
            if (loadPhase != LOAD_PHASE_DONE)
                return true;
            return false;
        }

        /// <summary>
        /// Loads the file named by entry tape of the Download files list and makes it the current
        /// media; a failed download or a too-short snapshot leaves everything as it was. With init
        /// (option presses) and resetOnTapeChange, a tape restarts the CPU and waits for the trap
        /// again, while a snapshot is reinstalled on the next CheckLoadStart. Without init
        /// (snapshot restore), the old cursor carries over.
        /// </summary>
        public void ActivateTape(int tape, bool init)
        {
            if (activeTape == tape)
                return;
            byte[] f = Downloader.Load("Sinclair_ZXSpectrum/" + programTitle + "/" + Text.SplitString(DOM.GetAttributeValue(DOM.GetChild(programElem, "Download"), "files"), ",")[tape], 0);
            if (f == null)
                return;
            // Snapshot media needs at least its header: 0x1B bytes for SNA, 30 otherwise.
            if (mediaType != 1 && f.Length < (fileType == SNAPSHOT_SNA ? 0x1B : 30))
                return;
            if (tape1 != null)
                tape1.Enabled = tape == 0;
            if (tape2 != null)
                tape2.Enabled = tape == 1;
            if (tape3 != null)
                tape3.Enabled = tape == 2;
            if (tape4 != null)
                tape4.Enabled = tape == 3;
            programROM = f;
            File saveFile = file;
            if (mediaType == 1)
            {
                // A newly parsed File starts at its first item; if parsing fails, the previous
                // File stays in use.
                File newFile = File.Create(programROM);
                if (newFile != null)
                    file = newFile;
            }
            else
            {
                if (fileType == SNAPSHOT_Z80 && (BitLogic.BitSet((UInt32)0x20, programROM[12]) || DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "compressed")))
                    programROM = ExtractZ80(programROM);
            }
            activeTape = tape;
            if (init)
            {
                if (resetOnTapeChange)
                {
                    if (mediaType == 1)
                    {
                        cpu.ChangeState(1);
                        loadPhase = LOAD_PHASE_WAIT;
                    }
                    else
                        loadPhase = LOAD_PHASE_LOAD;
                }
            }
            else
            {
                if (saveFile != null)
                {
                    file.currPos = saveFile.currPos;
                    file.currItem = saveFile.currItem;
                }
            }
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Executes one frame: instructions run until CPU_CYCLES_PER_FRAME cycles are used, and
        /// after each one the loader, ULA and AY advance by the same cycle count. Overshoot leaves
        /// n negative and is not carried into the next frame.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
                return false;

            int n = CPU_CYCLES_PER_FRAME;
            while (n > 0)
            {
                // In the picture phase the CPU does not run; a full frame of time is added so
                // GetCurrentTimeMS still moves toward the 10-second limit, and the screen is
                // redrawn.
                if (loadPhase == LOAD_PHASE_PICTURE)
                {
                    cpu.totalCyclesSpent += CPU_CYCLES_PER_FRAME;
                    display.Reset();
                    ula.Draw_Frame();
                    CheckLoadStart(0);
                    break;
                }

                if (!cpu.Run())
                    return false;

                n -= cpu.cyclesSpent;

                CheckLoadStart(cpu.cyclesSpent);
                // While waiting for the tape trap, the spent cycles are added back, so the budget
                // never shrinks and this call keeps executing until the trap is reached, running
                // the boot code within one frame.
                if (loadPhase == LOAD_PHASE_WAIT)
                    n += cpu.cyclesSpent;

                ula.Run(cpu.cyclesSpent);
                if (ay_3_8910 != null)
                    ay_3_8910.Run(cpu.cyclesSpent);
            }
            return true;
        }

        /// <summary>
        /// Same frame loop as Run but without adding cycles back during WAIT; after instructions
        /// that meet the state conditions below it asks the debugger, and a true answer ends the
        /// frame early.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
                return false;

            int n = CPU_CYCLES_PER_FRAME;
            while (n > 0)
            {
                if (loadPhase == LOAD_PHASE_PICTURE)
                {
                    cpu.totalCyclesSpent += CPU_CYCLES_PER_FRAME;
                    display.Reset();
                    ula.Draw_Frame();
                    CheckLoadStart(0);
                    break;
                }

                if (!cpu.Run())
                    return false;

                n -= cpu.cyclesSpent;

                CheckLoadStart(cpu.cyclesSpent);
                ula.Run(cpu.cyclesSpent);
                if (ay_3_8910 != null)
                    ay_3_8910.Run(cpu.cyclesSpent);

                // state 32 with pendingState other than 16 checks for a break and skips the second
                // test; otherwise a pending move to state 32 also checks.
                if (cpu.state == 32 && cpu.pendingState != 16)
                {
                    if (debugger.CheckBreak())
                        break;
                    continue;
                }
                else
                if (cpu.state != 32 && cpu.pendingState == 32)
                {
                    if (debugger.CheckBreak())
                        break;
                }
            }
            return true;
        }

        public override bool Terminate()
        {
            if (!base.Terminate())
                return false;

            return true;
        }
    }
}
