/*
 * Emulates a machine built around the MOS6502 class. It has a 64 KB memory map with a system ROM
 * fixed at 0xC000 and a paged slot at 0x8000. That slot holds BASIC or a blank page, and its bytes
 * are rewritten with key states while keyboard scanning is on. Initialize builds memory, loads the
 * embedded ROMs, reads the Media attributes and parses any tape image, then creates the CPU, ULA,
 * controller and keyboard, so it must succeed before Run, Debug or any snapshot call. Run and
 * Debug step the CPU one instruction at a time against a per-frame budget, charge extra cycles by
 * address and ULA line, and let the ULA advance in step. When the program counter reaches 0xBC1D,
 * the auto-load and auto-run checks write a CHAIN, RUN or *RUN command into memory and jump on.
 * Snapshots store this class's flags and tape cursor ahead of the CPU, ULA, memory, display and
 * sound state.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Controls;
using DPoint = System.Drawing.Point;
using Pantheon.Utils;
using D = Pantheon.Utils.DOM;
using Text = Pantheon.Utils.Text;

namespace Pantheon.Emulators
{
    /// <summary>
    /// Device subclass whose fields are shared between Initialize, the per-instruction loop in Run
    /// and Debug, the memory hooks and the snapshot methods.
    /// </summary>
    public class Acorn_Electron : Device
    {
        /// <summary>
        /// Written as the first two snapshot bytes and tested by CheckSnapshot; SetSnapshot reads
        /// them back without checking them.
        /// </summary>
        private const byte DEVICE_ID = 0x0C;
        private const byte RELEASE = 1;

        #region Constants

        /// <summary>
        /// GetCurrentTimeMS divides by CPU_CLOCK / 1000, which is 2000 cycles per millisecond.
        /// </summary>
        const int CPU_CLOCK = 2000000;     // 2 Mhz
        const uint MEMORY_START = 0x0000;
        /// <summary>
        /// 0x10000 bytes covers the whole 16-bit address space, 0x0000 to 0xFFFF.
        /// </summary>
        const uint MEMORY_AMOUNT = 0x10000;
        /// <summary>
        /// The paged slot runs from 0x8000 to 0xBFFF. EnableROM swaps its contents, and
        /// Memory_Reading overwrites bytes here during keyboard scans. Run also uses this address
        /// as the boundary below which instruction cycles are doubled.
        /// </summary>
        public const uint ROM_PAGED_START = 0x8000;
        const uint ROM_PAGED_AMOUNT = 0x4000;
        /// <summary>
        /// The system ROM runs from 0xC000 to 0xFFFF; Initialize loads it once and marks it
        /// read-only.
        /// </summary>
        const uint ROM_SYSTEM_START = 0xC000;
        const uint ROM_SYSTEM_AMOUNT = 0x4000;
        /// <summary>
        /// 0xFC00 + 0x300 spans 0xFC00 to 0xFEFF, so the ULA page lies inside it; the memory hooks
        /// treat every address below this as the ROM/RAM side.
        /// </summary>
        const uint MAPPED_IO_START = 0xFC00;
        const uint MAPPED_IO_AMOUNT = 0x300;
        /// <summary>
        /// This range is inclusive; reads and writes inside it are forwarded to the ULA hooks.
        /// </summary>
        public const uint ULA_START = 0xFE00;
        public const uint ULA_END = 0xFEFF;

        /// <summary>
        /// Seven two-byte vectors occupy 0x0200 to 0x020D. Disassemble reads each one as a word to
        /// label its target, and Memory_Writing counts writes to any of their bytes.
        /// </summary>
        const uint VECTOR_USER = 0x0200;
        const uint VECTOR_BREAK = 0x0202;
        const uint VECTOR_IRQ1 = 0x0204;
        const uint VECTOR_IRQ2 = 0x0206;
        const uint VECTOR_CLI = 0x0208;
        const uint VECTOR_OSBYTE = 0x020A;
        const uint VECTOR_OSWORD = 0x020C;

        /// <summary>
        /// At 2 MHz, 39936 cycles take 19.968 ms, just under the 20 ms FRAME_TIME_MS set in the
        /// constructor. Run may spend this budget per instruction instead of per cycle (see Run).
        /// </summary>
        public const int CPU_CYCLES_PER_FRAME = 39936;

        #endregion

        /****************************************************************/

        #region Variables

        public Acorn_Electron(XmlElement programElem)
            : base(programElem)
        {
            // Each call to Run is treated as 20 ms of emulated time.
            FRAME_TIME_MS = 20.0;
        }

        /// <summary>
        /// Created in Initialize. Run, the memory hooks, the snapshot methods and IsLoading all use
        /// it, so they depend on Initialize having succeeded.
        /// </summary>
        public Electron_ULA ula;

        #endregion

        /****************************************************************/

        #region Virtual methods - Init/Term

        public bool basicEnabled;

        /// <summary>
        /// Holds one kept tape chunk: its 16-bit chunk id and the chunk's payload bytes.
        /// </summary>
        public class FileItem
        {
            /// <summary>
            /// These are the only chunk ids the UEF parser keeps; every other id is skipped.
            /// </summary>
            public const int START_STOP_BIT = 0x0100;
            public const int CARRIER_TONE = 0x0110;

            public int type;
            public byte[] data;
        }

        /// <summary>
        /// Holds a tape or disk image plus a read cursor. For UEF input, items holds the kept
        /// chunks in file order, and currItem and currPos walk through them byte by byte. The same
        /// two cursors double as the parse offset while the file is being built.
        /// </summary>
        public class File
        {
            public const int UEF_FILE = 1;
            public const int SSD_FILE = 2;

            public List<FileItem> items = new List<FileItem>();
            public int type;
            public byte[] data;

            /// <summary>
            /// Index of the item being read; it equals items.Count once all data has been consumed.
            /// Snapshots save and restore it together with currPos.
            /// </summary>
            public int currItem;
            /// <summary>
            /// While reading, this is the byte offset within the current item; during UEF_Create it
            /// is the offset into data instead.
            /// </summary>
            public int currPos;

            public bool IsDataAvailable() => currItem < items.Count;

            /// <summary>
            /// Returns the next payload byte and advances the cursor. Reaching the end of an item
            /// resets currPos and moves to the next item, so successive calls read items back to
            /// back. Past the last item it returns 0 without moving. Example: items of 2 and 3
            /// bytes give five bytes, then zeros.
            /// </summary>
            public byte GetData()
            {
                if (currItem >= items.Count)
                {
                    return 0;
                }
                byte data = items[currItem].data[currPos++];

                if (currPos == items[currItem].data.Length)
                {
                    currPos = 0;
                    currItem++;
                }
                return data;

            }

            /// <summary>
            /// Drops the rest of the current item and moves to the start of the next one; returns
            /// false only when already past the end.
            /// </summary>
            public bool SkipBlock()
            {
                if (currItem >= items.Count)
                {
                    return false;
                }

                currPos = 0;
                currItem++;
                return true;
            }

            /// <summary>
            /// Returns the chunk id of the current item, or 0 past the end, which matches neither
            /// kept id.
            /// </summary>
            public int GetItemType()
            {
                if (currItem >= items.Count)
                {
                    return 0;
                }
                return items[currItem].type;
            }

            /// <summary>
            /// Returns the full length of the current item, not the bytes left in it; returns 0
            /// past the end.
            /// </summary>
            public int GetItemLength()
            {
                if (currItem >= items.Count)
                {
                    return 0;
                }
                return items[currItem].data.Length;
            }

            /// <summary>
            /// Builds a File of the given type. UEF data is parsed into items, and a bad signature
            /// yields null. Any other type, SSD included, keeps the raw bytes with no items, so
            /// IsDataAvailable is false for it.
            /// </summary>
            public static File Create(byte[] data, int type)
            {
                File file = new File();
                file.type = type;
                file.data = data;

                switch (type)
                {
                    case UEF_FILE:
                        if (file.UEF_Create()) return file;
                        break;

                    default:
                        return file;
                }
                return null;
            }

            /// <summary>
            /// Checks the three-byte signature, skips a 12-byte header and parses chunks until the
            /// data runs out. It then rewinds both cursors so that reading starts at the first kept
            /// item.
            /// </summary>
            private bool UEF_Create()
            {
                currPos = 0;

                // Is it a valid Unified Emulator File?
                if (data[0] != 'U' || data[1] != 'E' || data[2] != 'F')
                {
                    return false;
                }
                // Skipping 10 bytes and then 2 more starts chunk parsing at offset 12.
                currPos += 10;

                currPos += 2;

                // All the work happens inside UEF_ProcessChunk; the loop ends when that method
                // reports the end of the data.
                while (UEF_ProcessChunk())
                {

                }

                currItem = 0;
                currPos = 0;

                return true;
            }

            /// <summary>
            /// Reads one chunk header at currPos: two id bytes, a 16-bit little-endian length, then
            /// two more bytes. Kept chunks copy their payload into a new FileItem; other chunks are
            /// stepped over. Returns false once 2 or fewer bytes remain, and true otherwise.
            /// </summary>
            bool UEF_ProcessChunk()
            {
                if (currPos >= data.Length - 2)
                {
                    return false;        // file end
                }

                byte blockNumber = data[currPos++];           // { Block Number: Low order byte first }
                byte blockFlag = data[currPos++];             // { Block Number: High order byte second }

                // Example: length bytes 0x10 and 0x01 give 0x10 + (0x01 << 8) = 272 payload bytes.
                int blockLength = data[currPos++] + (data[currPos++] << 8);
                // These two header bytes are read past without being used, so each chunk header
                // takes six bytes in all.
                currPos++;
                currPos++;

                // Example: id bytes 0x00 and 0x01 combine to (0x01 << 8) + 0x00 = 0x0100, which
                // matches START_STOP_BIT.
                switch ((blockFlag << 8) + blockNumber)
                {
                    // 0x0100 : Normal data using a defined format
                    // 0x0110 : Carrier tone
                    case FileItem.START_STOP_BIT:
                    case FileItem.CARRIER_TONE:
                        FileItem item = new FileItem();
                        item.type = (blockFlag << 8) + blockNumber;
                        item.data = new byte[blockLength];
                        for (int i = 0; i < blockLength; i++)
                        {
                            item.data[i] = data[currPos++];
                        }
                        items.Add(item);
                        break;

                    default:
                        // Skipping the payload by its length leaves currPos on the next chunk
                        // header.
                        currPos += blockLength;
                        break;
                }

                return true;
            }
        }


        /// <summary>
        /// True once the automatic load command has been issued, or from the start when no program
        /// was supplied. While it is false, Run charges the frame budget per instruction and calls
        /// CheckLoadStart after each step.
        /// </summary>
        public bool loadStarted;

        /// <summary>
        /// Set by the Media 'locked' attribute; it makes the typed command *RUN instead of CHAIN.
        /// </summary>
        public bool tapeLocked;
        /// <summary>
        /// Set by 'pressEnter'; it makes the first stop at 0xBC1D arm a delayed synthetic Enter
        /// instead of typing a command.
        /// </summary>
        private bool pressEnter;

        public bool autoRun;
        public bool justRun;
        public bool autoChain;
        /// <summary>
        /// Counts the 0xBC1D stops left before the auto command is typed. It comes from the
        /// attribute's integer value, and autoChain's value wins when both attributes are set.
        /// </summary>
        public int autoRunPhase;
        /// <summary>
        /// This name goes between the quotes of the CHAIN command; null leaves the quotes empty.
        /// </summary>
        public string loadName;
        /// <summary>
        /// Filled from an embedded resource only for diskette media.
        /// </summary>
        private byte[] dfsROM;
        /// <summary>
        /// Written after vectorsSetCountCurr in snapshots and read back at the same position.
        /// </summary>
        private int mhz1TransferCycle;

        /// <summary>
        /// 16 KB of zeros, written over the paged slot when EnableROM is called with 12 or above.
        /// </summary>
        private byte[] emptyROM = new byte[0x4000];
        /// <summary>
        /// The 16 KB BASIC image loaded in Initialize; EnableROM copies it to 0x8000 for rom 10 or
        /// 11.
        /// </summary>
        private byte[] basicROM = new byte[0x4000];
        /// <summary>
        /// Starts as an empty File, so the snapshot code can read its cursors even without media;
        /// Initialize replaces it for cassette or diskette media.
        /// </summary>
        public File file = new File();

        /// <summary>
        /// When true, Run charges tape loading per instruction rather than per cycle; a Media
        /// boostLoading="false" attribute clears it.
        /// </summary>
        public bool boostLoading = true;

        /// <summary>
        /// Builds the machine in a fixed order: memory first so the ROMs can be written, then media
        /// settings and tape parsing, then the CPU, ULA and input devices. Returns false if the
        /// base call, an embedded ROM read, decompression or tape parsing fails. A null programROM
        /// skips all media handling and marks loading as already started.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            // ROM/RAM layout
            memory = new Memory(this, MEMORY_AMOUNT, true);

            // GetManifestResourceStream returns null for a missing resource, and the read then
            // throws; the catch turns that into a false result.
            try
            {
                Stream s;
                s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_Electron.rom");
                // The array is sized to the resource, then copied to 0xC000 and marked read-only.
                biosROM = new byte[s.Length];
                s.Read(biosROM, 0, (int)s.Length);
                memory.WriteArray(ROM_SYSTEM_START, biosROM);
                memory.SetReadOnly(ROM_SYSTEM_START, ROM_SYSTEM_AMOUNT);

                s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_ElectronBASIC.rom");
                // BASIC is read only into basicROM here; the paged slot keeps whatever memory
                // holds until EnableROM copies BASIC in.
                s.Read(basicROM, 0, (int)s.Length);
                memory.SetReadOnly(ROM_PAGED_START, ROM_PAGED_AMOUNT);
            }
            catch
            {
                return false;
            }

            // Marks 0xFC00 to 0xFEFF as writable.
            memory.SetReadWrite(MAPPED_IO_START, MAPPED_IO_AMOUNT);

            if (programROM != null)
            {
                // Media attributes are read from the program element. Presence alone turns on most
                // flags, while autoRun and autoChain also carry an integer phase count.
                if (D.HasAttribute(D.GetChild(programElem, "Media"), "decompress"))
                {
                    // A failed decompression gives null and stops initialization.
                    programROM = Downloader.UnGZip(programROM);
                    if (programROM == null)
                    {
                        return false;
                    }
                }

                if (D.HasAttributeEqual(D.GetChild(programElem, "Media"), "boostLoading", "false"))
                {
                    boostLoading = false;
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "loadName"))
                {
                    loadName = D.GetAttributeValue(D.GetChild(programElem, "Media"), "loadName");
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "locked"))
                {
                    tapeLocked = true;
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "pressEnter"))
                {
                    pressEnter = true;
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "autoRun"))
                {
                    autoRun = true;
                    autoRunPhase = D.GetAttributeInt(D.GetChild(programElem, "Media"), "autoRun");
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "justRun"))
                {
                    justRun = true;
                }

                if (D.HasAttribute(D.GetChild(programElem, "Media"), "autoChain"))
                {
                    autoChain = true;
                    autoRunPhase = D.GetAttributeInt(D.GetChild(programElem, "Media"), "autoChain");
                }

                // mediaType is inherited from the base class; any other value loads no media and
                // leaves the empty File from the field initializer.
                switch (mediaType)
                {
                    case 1:     // Cassette
                        // A missing UEF signature makes Create return null, and initialization
                        // fails.
                        file = File.Create(programROM, File.UEF_FILE);
                        if (file == null)
                        {
                            return false;
                        }
                        break;

                    case 2:     // Diskette
                        // An 8 KB buffer; the read copies the resource's length into it.
                        dfsROM = new byte[8192];
                        try
                        {
                            Stream s;
                            s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_BBCDFS.rom");
                            s.Read(dfsROM, 0, (int)s.Length);
                        }
                        catch
                        {
                            return false;
                        }

                        // SSD data is stored unparsed, so Create does not return null for it.
                        file = File.Create(programROM, File.SSD_FILE);
                        if (file == null)
                        {
                            return false;
                        }
                        break;
                }
            }
            else
            {
                // With nothing to load, CheckLoadStart never runs.
                loadStarted = true;
            }

            // Device layout
            cpu = new MOS6502(this);
            ula = new Electron_ULA(this, ULA_START);
            controller = new Controller(D.GetChild(programElem, "Controller"));

            // KeyList fixes the key index order used by KeyPressed, KeyReleased and SetKeyStatus.
            keyboard = new Keyboard(D.GetChild(programElem, "Controller"), KeyList);

            return true;
        }

        #endregion

        /****************************************************************/

        #region Virtual methods - Update / Sound / Video / Debugging

        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
            {
                return 0.0;
            }
            // Divides totalCyclesSpent by 2000 cycles per millisecond; for example, 4,000,000
            // cycles give 2000.0 ms. Returns 0 before Initialize creates the CPU.
            return ((double)cpu.totalCyclesSpent / (CPU_CLOCK / 1000));
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
            {
                return "";
            }

            // Shows the raw total cycle count, or an empty string before initialization.
            return ("" + cpu.totalCyclesSpent);
        }

        /// <summary>
        /// The order here defines the key indices: D0 to D9 are 0 to 9, A to Z are 10 to 35, and
        /// the special keys follow. SetKeyStatus hard-codes the letter indices.
        /// </summary>
        public Microsoft.Xna.Framework.Input.Keys[] KeyList =
       {
            Microsoft.Xna.Framework.Input.Keys.D0,
            Microsoft.Xna.Framework.Input.Keys.D1,
            Microsoft.Xna.Framework.Input.Keys.D2,
            Microsoft.Xna.Framework.Input.Keys.D3,
            Microsoft.Xna.Framework.Input.Keys.D4,
            Microsoft.Xna.Framework.Input.Keys.D5,
            Microsoft.Xna.Framework.Input.Keys.D6,
            Microsoft.Xna.Framework.Input.Keys.D7,
            Microsoft.Xna.Framework.Input.Keys.D8,
            Microsoft.Xna.Framework.Input.Keys.D9,
            Microsoft.Xna.Framework.Input.Keys.A,
            Microsoft.Xna.Framework.Input.Keys.B,
            Microsoft.Xna.Framework.Input.Keys.C,
            Microsoft.Xna.Framework.Input.Keys.D,
            Microsoft.Xna.Framework.Input.Keys.E,
            Microsoft.Xna.Framework.Input.Keys.F,
            Microsoft.Xna.Framework.Input.Keys.G,
            Microsoft.Xna.Framework.Input.Keys.H,
            Microsoft.Xna.Framework.Input.Keys.I,
            Microsoft.Xna.Framework.Input.Keys.J,
            Microsoft.Xna.Framework.Input.Keys.K,
            Microsoft.Xna.Framework.Input.Keys.L,
            Microsoft.Xna.Framework.Input.Keys.M,
            Microsoft.Xna.Framework.Input.Keys.N,
            Microsoft.Xna.Framework.Input.Keys.O,
            Microsoft.Xna.Framework.Input.Keys.P,
            Microsoft.Xna.Framework.Input.Keys.Q,
            Microsoft.Xna.Framework.Input.Keys.R,
            Microsoft.Xna.Framework.Input.Keys.S,
            Microsoft.Xna.Framework.Input.Keys.T,
            Microsoft.Xna.Framework.Input.Keys.U,
            Microsoft.Xna.Framework.Input.Keys.V,
            Microsoft.Xna.Framework.Input.Keys.W,
            Microsoft.Xna.Framework.Input.Keys.X,
            Microsoft.Xna.Framework.Input.Keys.Y,
            Microsoft.Xna.Framework.Input.Keys.Z,
            Microsoft.Xna.Framework.Input.Keys.Escape,
            Microsoft.Xna.Framework.Input.Keys.LeftControl,
            Microsoft.Xna.Framework.Input.Keys.CapsLock,
            Microsoft.Xna.Framework.Input.Keys.LeftShift,
            Microsoft.Xna.Framework.Input.Keys.RightShift,
            Microsoft.Xna.Framework.Input.Keys.Enter,
            Microsoft.Xna.Framework.Input.Keys.Back,
            Microsoft.Xna.Framework.Input.Keys.Delete,
            Microsoft.Xna.Framework.Input.Keys.Insert,
            Microsoft.Xna.Framework.Input.Keys.OemComma,
            Microsoft.Xna.Framework.Input.Keys.OemPeriod,
            Microsoft.Xna.Framework.Input.Keys.OemQuestion,
            Microsoft.Xna.Framework.Input.Keys.OemSemicolon,
            Microsoft.Xna.Framework.Input.Keys.OemQuotes,
            Microsoft.Xna.Framework.Input.Keys.OemMinus,
            Microsoft.Xna.Framework.Input.Keys.Space,
            Microsoft.Xna.Framework.Input.Keys.Left,
            Microsoft.Xna.Framework.Input.Keys.Right,
            Microsoft.Xna.Framework.Input.Keys.Up,
            Microsoft.Xna.Framework.Input.Keys.Down
        };

        /// <summary>
        /// Every index goes to the base implementation; no device-specific controls are added.
        /// </summary>
        public override List<Control> GetControls(int index)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    return (base.GetControls(index));

                case 4:
                    List<Control> controls = base.GetControls(index);
                    return (controls);
            }
            return base.GetControls(index);
        }

        /// <summary>
        /// index is a position in KeyList; a press stores 1 and KeyReleased stores 3.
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
        /// Disassembles the whole 64 KB first, then adds vector labels, then lets the ULA annotate
        /// the listing, so both later passes work on the CPU's lines.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            ula.Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// Inserts a marker line before any listing line whose address equals the word currently
        /// stored in a vector. It also appends a vector name to instructions whose hex value after
        /// " $" is a vector address.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine pl = programCode[i];

                // location is taken from the line captured before any insert, so several vectors
                // that point at the same address each insert their own marker ahead of it.
                int location = Text.HexToDec(pl.location, "$");
                if (location == memory.ReadWord(VECTOR_USER))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "USER VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    // Inserting at i pushes the current line to i+1, and the post-increment keeps
                    // i on that line so the loop does not revisit the marker.
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_BREAK))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "BREAK VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_IRQ1))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "IRQ1 VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_IRQ2))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "IRQ2 VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_CLI))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "CLI VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_OSBYTE))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "OSBYTE VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }
                if (location == memory.ReadWord(VECTOR_OSWORD))
                {
                    ProgramLine plv = new ProgramLine();
                    plv.Location = "#####";
                    plv.Instruction = "OSWORD VECTOR";
                    plv.Comment = "";
                    plv.Time = "";
                    programCode.Insert(i++, plv);
                }

                // Example: a value of 0x0204 matches VECTOR_IRQ1 and adds "; VECTOR_IRQ1" to the
                // existing comment.
                switch ((uint)Text.FindHex(pl.Instruction, " $"))
                {
                    case VECTOR_USER: pl.Comment = pl.Comment + "; VECTOR_USER"; break;
                    case VECTOR_BREAK: pl.Comment = pl.Comment + "; VECTOR_BREAK"; break;
                    case VECTOR_IRQ1: pl.Comment = pl.Comment + "; VECTOR_IRQ1"; break;
                    case VECTOR_IRQ2: pl.Comment = pl.Comment + "; VECTOR_IRQ2"; break;
                    case VECTOR_CLI: pl.Comment = pl.Comment + "; VECTOR_CLI"; break;
                    case VECTOR_OSBYTE: pl.Comment = pl.Comment + "; VECTOR_OSBYTE"; break;
                    case VECTOR_OSWORD: pl.Comment = pl.Comment + "; VECTOR_OSWORD"; break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Holds the last value of cpu.Program_InsidePreassembledCode, used to detect when
        /// execution leaves that code.
        /// </summary>
        private bool insidePreassembledCode;

        /// <summary>
        /// Values remembered by IsProgramCodeDirty, so that each change is reported once.
        /// </summary>
        private bool basicEnabledPrev;
        private uint vectorsSetCountPrev;
        private uint vectorsSetCountCurr;

        /// <summary>
        /// Returns true when execution has just left preassembled code, when vector bytes were
        /// written since the last call, or when BASIC was paged in or out. Every previous value is
        /// updated on each call, so the next call returns false unless something changes again.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool result = false;

            bool insideCode = cpu.Program_InsidePreassembledCode();
            if (insideCode == false && insidePreassembledCode == true)
            {
                result = true;
            }
            insidePreassembledCode = insideCode;

            if (vectorsSetCountCurr != vectorsSetCountPrev)
            {
                result = true;
            }
            vectorsSetCountPrev = vectorsSetCountCurr;

            if (basicEnabled != basicEnabledPrev)
            {
                result = true;
            }
            basicEnabledPrev = basicEnabled;

            return result;
        }

        /// <summary>
        /// Adds the media type to the title; any other mediaType gives just "Kernel".
        /// </summary>
        public override string GetDebugTitle()
        {
            string title = "Kernel";
            switch (mediaType)
            {
                case 1:
                    title += ": Cassette";
                    break;

                case 2:
                    title += ": Diskette";
                    break;
            }

            return (title);
        }

        /// <summary>
        /// The indices match the three cases in GetDataBlock.
        /// </summary>
        public override string GetDataBlockTitle(int index)
        {
            switch (index)
            {
                case 0:
                    return ("CPU - MOS6502");

                case 1:
                    return ("ULA - Video");

                case 2:
                    return ("ULA - Misc");
            }

            return ("");
        }

        /// <summary>
        /// No index has extra info, so the result is always empty.
        /// </summary>
        public override string GetDataBlockInfo(int index)
        {
            switch (index)
            {
                default:
                    break;
            }

            return ("");
        }

        /// <summary>
        /// A second emulator instance holding a restored snapshot, passed to the components as the
        /// reference state. It is kept between calls and dropped when no snapshot is passed.
        /// </summary>
        Acorn_Electron checkState;

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            if (snapshot != null)
            {
                if (checkState == null)
                {
                    // Initializing with null media sets loadStarted and parses no tape.
                    checkState = new Acorn_Electron(programElem);
                    checkState.Initialize((byte[])null);

                    // SetSnapshot reads autoRunPhase only when one of these flags is set, so they
                    // must match the live device, or every later field would be read at the wrong
                    // offset.
                    checkState.autoRun = autoRun;
                    checkState.autoChain = autoChain;
                }
                // The snapshot is reloaded on every call that passes one, so the reference always
                // reflects the given snapshot.
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                checkState = null;
            }
            switch (index)
            {
                case 0:
                    // Each block passes the live component, plus the restored one or null when
                    // there is no snapshot.
                    return (cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null));

                case 1:
                    return (ula.GetStatus_Video(dataBlock, checkState != null ? checkState.ula : null));

                case 2:
                    return (ula.GetStatus_Misc(dataBlock, checkState != null ? checkState.ula : null));
            }

            return false;
        }

        public override string GetStatus()
        {
            // Returns null until sound exists. The code below also needs at least one channel,
            // because channel[0] seeds the minimum.
            if (sound == null) return null;

            string dataReady = "";

            // After the heading come three tab-separated rows: event counts, a BAR row of absolute
            // last volumes, and played times.
            dataReady += "TEXT:SOUND\t\t\t\t\t\t\t\t\t\t\n";
            dataReady += "TEXT:";

            for (var i = 0; i < (sound.channel.Count); i++)
            {
                dataReady += sound.channel[i].GetEventCount().ToString() + "\t";
            }

            dataReady += "\n";
            dataReady += "BAR:";

            for (var i = 0; i < (sound.channel.Count); i++)
            {
                // The invariant culture keeps the decimal separator a dot whatever the host
                // locale.
                dataReady += Math.Abs((sound.channel[i]).lastChangedVolume).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
            }

            dataReady += "\n";
            dataReady += "TEXT:";

            // Played times are printed relative to the earliest channel. Example: 1000.4 and
            // 1003.9 give 000 and 003 after truncation and D3 padding.
            double minTime = sound.channel[0].playedTime;


            for (var i = 1; i < (sound.channel.Count); i++)
            {
                if (sound.channel[i].playedTime < minTime)
                    minTime = sound.channel[i].playedTime;
            }
            for (var i = 0; i < (sound.channel.Count); i++)
            {
                dataReady += ((int)(sound.channel[i].playedTime - minTime)).ToString("D3") + "\t";
            }

            return dataReady;
        }

        #endregion

        /****************************************************************/

        #region Virtual methods - Runtime

        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            // Accepts only snapshots whose id and release bytes match those GetSnapshot writes.
            return (deviceID == Acorn_Electron.DEVICE_ID && release == Acorn_Electron.RELEASE);
        }

        /// <summary>
        /// The write order here is the read order in SetSnapshot, and both must stay identical.
        /// Returns true only if every component stores its state. The &amp;&amp; chain stops at the
        /// first failure, and Close runs either way.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(Acorn_Electron.DEVICE_ID);
            snapshot.Write(Acorn_Electron.RELEASE);

            snapshot.Write(loadStarted);

            // autoRunPhase is present only when autoRun or autoChain is set, so the layout depends
            // on the loading device's Media attributes.
            if (autoRun || autoChain)
            {
                snapshot.Write(autoRunPhase);
            }

            snapshot.Write(basicEnabled);

            snapshot.Write(vectorsSetCountCurr);
            snapshot.Write(mhz1TransferCycle);

            // The tape cursors keep the load position across snapshots.
            snapshot.Write(file.currItem);
            snapshot.Write(file.currPos);

            if (cpu.GetSnapshot(snapshot) && ula.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
            {
                success = true;
            }

            snapshot.Close();

            return (success);
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // Skips the id and release bytes without checking them.
            snapshot.ReadByte();
            snapshot.ReadByte();

            loadStarted = snapshot.ReadBoolean();
            if (autoRun || autoChain)
            {
                autoRunPhase = snapshot.ReadInt();
            }

            basicEnabled = snapshot.ReadBoolean();

            vectorsSetCountCurr = snapshot.ReadUInt();
            mhz1TransferCycle = snapshot.ReadInt();

            // Only the cursor is restored; it indexes into the items parsed from the current
            // media.
            file.currItem = snapshot.ReadInt();
            file.currPos = snapshot.ReadInt();

            if (cpu.SetSnapshot(snapshot) &&
                ula.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot)
                )
            {
                success = true;
            }

            snapshot.Close();

            return (success);
        }

        /// <summary>
        /// Called for a CPU read. In the paged area with keyboard scanning on, it computes a key
        /// byte for the address and stores it there so the read picks it up. Reads in the ULA page
        /// go to the ULA.
        /// </summary>
        public override void Memory_Reading(uint location)
        {
            // ROM
            if (location < MAPPED_IO_START)
            {
                if ((ula.keyboardScanEnabled) && (location >= ROM_PAGED_START && location < ROM_SYSTEM_START))
                {
                    // Each of bits 0 to 3 is set when the key for that bit is held in any group
                    // the address selects. Example: reading 0xBFFE with Space held yields 0x08.
                    byte data = 0x00;

                    // Strobed half-rows, normal logic
                    if (IsKeyDown((ushort)location, 0)) data |= 0x01;
                    if (IsKeyDown((ushort)location, 1)) data |= 0x02;
                    if (IsKeyDown((ushort)location, 2)) data |= 0x04;
                    if (IsKeyDown((ushort)location, 3)) data |= 0x08;

                    // The key byte replaces the memory contents at this address before the CPU
                    // reads it.
                    memory.WriteByte(location, data);
                }
            }
            else if (location >= ULA_START && location <= ULA_END)
            {
                ula.Memory_Reading(location);
            }
        }

        /// <summary>
        /// Called for a CPU write. Writes to any vector byte from 0x0200 to 0x020D bump the counter
        /// that IsProgramCodeDirty watches. Other writes below 0xFC00 return here, and ULA writes
        /// are forwarded.
        /// </summary>
        public override void Memory_Writing(uint location)
        {
            if (location >= VECTOR_USER && location <= VECTOR_OSWORD + 1)
                vectorsSetCountCurr++;

            // ROM
            if (location < MAPPED_IO_START)
            {
                return;
            }

            if (location >= ULA_START && location <= ULA_END)
            {
                ula.Memory_Writing(location);
            }
        }

        /// <summary>
        /// Reacts to a ROM number: 8 or 9 turns keyboard scanning on, 10 or 11 copies BASIC into
        /// the paged slot, and 12 or above blanks the slot and turns scanning off. A copy happens
        /// only when basicEnabled changes, and numbers below 8 change nothing.
        /// </summary>
        public void EnableROM(int rom)
        {
            if (rom == 8 || rom == 9)
            {
                if (!ula.keyboardScanEnabled)
                {
                    ula.keyboardScanEnabled = true;
                }
            }

            if (rom == 10 || rom == 11)
            {
                if (!basicEnabled)
                {
                    memory.WriteArray(ROM_PAGED_START, basicROM);
                    basicEnabled = true;
                }
            }

            if (rom >= 12)
            {
                if (basicEnabled)
                {
                    memory.WriteArray(ROM_PAGED_START, emptyROM);
                    basicEnabled = false;
                }
            }

            if (rom >= 12)
            {
                if (ula.keyboardScanEnabled)
                {
                    ula.keyboardScanEnabled = false;
                }
            }
        }

        /// <summary>
        /// Each clear bit among 0x0001 to 0x2000 in address selects one group of four keys, and bit
        /// picks which key of each selected group is tested; the results are ORed. Example: address
        /// 0x8000 has all 14 bits clear, so bit 0 is true if Right, Left, minus, any digit or
        /// Escape is held.
        /// </summary>
        public bool IsAnyKeyDown(ushort address, int bit)
        {
            bool result = false;

            if (BitLogic.IsClear(0x01, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.Right) || keyboard.IsKeyDown(Keys.Right)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.Insert) || keyboard.IsKeyDown(Keys.Insert)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.Space) || keyboard.IsKeyDown(Keys.Space)); break;
                }
            }
            if (BitLogic.IsClear(0x02, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.Left) || keyboard.IsKeyDown(Keys.Left)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.Down) || keyboard.IsKeyDown(Keys.Down)); break;
                    // enterPressed lets CheckLoadStart inject an Enter press without any host key.
                    case 2: result |= (enterPressed || keyboard.IsKeyPressed(Keys.Enter) || keyboard.IsKeyDown(Keys.Enter)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.Back) || keyboard.IsKeyDown(Keys.Back) || keyboard.IsKeyPressed(Keys.Delete) || keyboard.IsKeyDown(Keys.Delete)); break;
                }
            }
            if (BitLogic.IsClear(0x04, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.OemMinus) || keyboard.IsKeyDown(Keys.OemMinus)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.Up) || keyboard.IsKeyDown(Keys.Up)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.OemQuotes) || keyboard.IsKeyDown(Keys.OemQuotes)); break;
                    // This group has no key for bit 3.
                    case 3: break;
                }
            }
            if (BitLogic.IsClear(0x08, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D0) || keyboard.IsKeyDown(Keys.D0)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.P) || keyboard.IsKeyDown(Keys.P)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.OemSemicolon) || keyboard.IsKeyDown(Keys.OemSemicolon)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.OemQuestion) || keyboard.IsKeyDown(Keys.OemQuestion)); break;
                }
            }
            if (BitLogic.IsClear(0x10, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D9) || keyboard.IsKeyDown(Keys.D9)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.O) || keyboard.IsKeyDown(Keys.O)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.L) || keyboard.IsKeyDown(Keys.L)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.OemPeriod) || keyboard.IsKeyDown(Keys.OemPeriod)); break;
                }
            }
            if (BitLogic.IsClear(0x20, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D8) || keyboard.IsKeyDown(Keys.D8)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.I) || keyboard.IsKeyDown(Keys.I)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.K) || keyboard.IsKeyDown(Keys.K)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.OemComma) || keyboard.IsKeyDown(Keys.OemComma)); break;
                }
            }
            if (BitLogic.IsClear(0x40, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D7) || keyboard.IsKeyDown(Keys.D7)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.U) || keyboard.IsKeyDown(Keys.U)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.J) || keyboard.IsKeyDown(Keys.J)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.M) || keyboard.IsKeyDown(Keys.M)); break;
                }
            }
            if (BitLogic.IsClear(0x80, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D6) || keyboard.IsKeyDown(Keys.D6)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.Y) || keyboard.IsKeyDown(Keys.Y)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.H) || keyboard.IsKeyDown(Keys.H)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.N) || keyboard.IsKeyDown(Keys.N)); break;
                }
            }
            if (BitLogic.IsClear(0x0100, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D5) || keyboard.IsKeyDown(Keys.D5)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.T) || keyboard.IsKeyDown(Keys.T)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.G) || keyboard.IsKeyDown(Keys.G)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.B) || keyboard.IsKeyDown(Keys.B)); break;
                }
            }
            if (BitLogic.IsClear(0x0200, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D4) || keyboard.IsKeyDown(Keys.D4)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.R) || keyboard.IsKeyDown(Keys.R)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.F) || keyboard.IsKeyDown(Keys.F)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.V) || keyboard.IsKeyDown(Keys.V)); break;
                }
            }
            if (BitLogic.IsClear(0x0400, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D3) || keyboard.IsKeyDown(Keys.D3)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.E) || keyboard.IsKeyDown(Keys.E)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.D) || keyboard.IsKeyDown(Keys.D)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.C) || keyboard.IsKeyDown(Keys.C)); break;
                }
            }
            if (BitLogic.IsClear(0x0800, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D2) || keyboard.IsKeyDown(Keys.D2)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.W) || keyboard.IsKeyDown(Keys.W)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.S) || keyboard.IsKeyDown(Keys.S)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.X) || keyboard.IsKeyDown(Keys.X)); break;
                }
            }
            if (BitLogic.IsClear(0x1000, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.D1) || keyboard.IsKeyDown(Keys.D1)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.Q) || keyboard.IsKeyDown(Keys.Q)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.A) || keyboard.IsKeyDown(Keys.A)); break;
                    case 3: result |= (keyboard.IsKeyPressed(Keys.Z) || keyboard.IsKeyDown(Keys.Z)); break;
                }
            }
            if (BitLogic.IsClear(0x2000, address))
            {
                switch (bit)
                {
                    case 0: result |= (keyboard.IsKeyPressed(Keys.Escape) || keyboard.IsKeyDown(Keys.Escape)); break;
                    case 1: result |= (keyboard.IsKeyPressed(Keys.CapsLock) || keyboard.IsKeyDown(Keys.CapsLock)); break;
                    case 2: result |= (keyboard.IsKeyPressed(Keys.LeftControl) || keyboard.IsKeyDown(Keys.LeftControl)); break;
                    // Either shift key counts as shift.
                    case 3: result |= (keyboard.IsKeyPressed(Keys.LeftShift) || keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyPressed(Keys.RightShift) || keyboard.IsKeyDown(Keys.RightShift)); break;
                }
            }

            return result;
        }

        /// <summary>
        /// While the ULA reports tape loading, every key reads as released.
        /// </summary>
        public bool IsKeyDown(ushort address, int bit)
        {
            if (IsLoading())
            {
                return false;
            }

            return IsAnyKeyDown(address, bit);
        }

        /// <summary>
        /// Set when pressKeyDownTimer expires and cleared at the next load-start stop; it is
        /// reported as Enter in the key matrix.
        /// </summary>
        bool enterPressed;
        /// <summary>
        /// Counts down once per CheckLoadStart call, so 100000 calls pass before enterPressed is
        /// set.
        /// </summary>
        int pressKeyDownTimer;

        /// <summary>
        /// For cassette media at PC 0xBC1D, it either arms a delayed Enter (pressEnter is used
        /// once) or writes a load command ending in a carriage return at 0x0700, sets the PC to
        /// 0xE544 and marks loading as started. The timer at the end runs on every call, whatever
        /// the PC.
        /// </summary>
        private void CheckLoadStart()
        {
            if (mediaType == 1 && cpu.ProgramCounter() == 0xBC1D)
            {
                if (pressEnter)
                {
                    pressEnter = false;

                    pressKeyDownTimer = 100000;
                    return;
                }
                else
                {
                    // Releases the injected Enter before the command is written.
                    enterPressed = false;

                    if (tapeLocked)
                    {
                        memory.WriteByte(0x0700, (byte)'*');
                        memory.WriteByte(0x0701, (byte)'R');
                        memory.WriteByte(0x0702, (byte)'U');
                        memory.WriteByte(0x0703, (byte)'N');
                        memory.WriteByte(0x0704, (byte)'\r');
                    }
                    else
                    {
                        memory.WriteByte(0x0700, (byte)'C');
                        memory.WriteByte(0x0701, (byte)'H');
                        memory.WriteByte(0x0702, (byte)'A');
                        memory.WriteByte(0x0703, (byte)'I');
                        memory.WriteByte(0x0704, (byte)'N');
                        memory.WriteByte(0x0705, (byte)' ');
                        memory.WriteByte(0x0706, (byte)'"');

                        // Example: loadName "GAME" gives CHAIN "GAME" plus a carriage return in
                        // 0x0700 to 0x070C; each char is cast to a byte.
                        if (loadName != null)
                        {
                            uint index = 0x707;
                            for (int i = 0; i < loadName.Length; i++)
                            {
                                memory.WriteByte(index++, (byte)loadName[i]);
                            }

                            memory.WriteByte(index++, (byte)'"');
                            memory.WriteByte(index++, (byte)'\r');
                        }
                        else
                        {
                            memory.WriteByte(0x0707, (byte)'"');
                            memory.WriteByte(0x0708, (byte)'\r');
                        }
                    }

                    ((MOS6502)cpu).programCounter = 0xE544;

                    // Run then stops calling this method and calls CheckAutoRun while autoRun or
                    // autoChain is set and phases remain.
                    loadStarted = true;
                }
            }

            if (pressKeyDownTimer > 0)
            {
                pressKeyDownTimer--;
                if (pressKeyDownTimer == 0)
                {
                    enterPressed = true;
                }
            }
        }

        /// <summary>
        /// Each arrival at 0xBC1D uses up one phase. When the count reaches zero, it writes RUN,
        /// *RUN or CHAIN "" at 0x0700 and jumps to 0xE544. Example: autoRun="2" skips the first
        /// stop and types on the second; the phase is then 0, and Run stops calling this method.
        /// </summary>
        private void CheckAutoRun()
        {
            if (cpu.ProgramCounter() == 0xBC1D)
            {
                autoRunPhase--;
                if (autoRunPhase > 0)
                {
                    return;
                }

                // autoRun is checked first, so it takes precedence over autoChain.
                if (autoRun)
                {
                    // Locked tapes get *RUN unless justRun asks for plain RUN.
                    if (tapeLocked && !justRun)
                    {
                        memory.WriteByte(0x0700, (byte)'*');
                        memory.WriteByte(0x0701, (byte)'R');
                        memory.WriteByte(0x0702, (byte)'U');
                        memory.WriteByte(0x0703, (byte)'N');
                        memory.WriteByte(0x0704, (byte)'\r');
                    }
                    else
                    {
                        memory.WriteByte(0x0700, (byte)'R');
                        memory.WriteByte(0x0701, (byte)'U');
                        memory.WriteByte(0x0702, (byte)'N');
                        memory.WriteByte(0x0703, (byte)'\r');
                    }
                }
                else if (autoChain)
                {
                    memory.WriteByte(0x0700, (byte)'C');
                    memory.WriteByte(0x0701, (byte)'H');
                    memory.WriteByte(0x0702, (byte)'A');
                    memory.WriteByte(0x0703, (byte)'I');
                    memory.WriteByte(0x0704, (byte)'N');
                    memory.WriteByte(0x0705, (byte)' ');
                    memory.WriteByte(0x0706, (byte)'"');
                    memory.WriteByte(0x0707, (byte)'"');
                    memory.WriteByte(0x0708, (byte)'\r');
                }

                ((MOS6502)cpu).programCounter = 0xE544;
            }
        }

        /// <summary>
        /// Maps a letter name to its KeyList index (A=10 to Z=35) and writes 1 or 3 only when the
        /// state changed; other strings are ignored.
        /// </summary>
        private void SetKeyStatus(string key, bool pressed, bool wasPressed)
        {
            switch (key)
            {
                case "A": if (pressed != wasPressed) keyboard.keyStatus[10] = pressed ? 1 : 3; break;
                case "B": if (pressed != wasPressed) keyboard.keyStatus[11] = pressed ? 1 : 3; break;
                case "C": if (pressed != wasPressed) keyboard.keyStatus[12] = pressed ? 1 : 3; break;
                case "D": if (pressed != wasPressed) keyboard.keyStatus[13] = pressed ? 1 : 3; break;
                case "E": if (pressed != wasPressed) keyboard.keyStatus[14] = pressed ? 1 : 3; break;
                case "F": if (pressed != wasPressed) keyboard.keyStatus[15] = pressed ? 1 : 3; break;
                case "G": if (pressed != wasPressed) keyboard.keyStatus[16] = pressed ? 1 : 3; break;
                case "H": if (pressed != wasPressed) keyboard.keyStatus[17] = pressed ? 1 : 3; break;
                case "I": if (pressed != wasPressed) keyboard.keyStatus[18] = pressed ? 1 : 3; break;
                case "J": if (pressed != wasPressed) keyboard.keyStatus[19] = pressed ? 1 : 3; break;
                case "K": if (pressed != wasPressed) keyboard.keyStatus[20] = pressed ? 1 : 3; break;
                case "L": if (pressed != wasPressed) keyboard.keyStatus[21] = pressed ? 1 : 3; break;
                case "M": if (pressed != wasPressed) keyboard.keyStatus[22] = pressed ? 1 : 3; break;
                case "N": if (pressed != wasPressed) keyboard.keyStatus[23] = pressed ? 1 : 3; break;
                case "O": if (pressed != wasPressed) keyboard.keyStatus[24] = pressed ? 1 : 3; break;
                case "P": if (pressed != wasPressed) keyboard.keyStatus[25] = pressed ? 1 : 3; break;
                case "Q": if (pressed != wasPressed) keyboard.keyStatus[26] = pressed ? 1 : 3; break;
                case "R": if (pressed != wasPressed) keyboard.keyStatus[27] = pressed ? 1 : 3; break;
                case "S": if (pressed != wasPressed) keyboard.keyStatus[28] = pressed ? 1 : 3; break;
                case "T": if (pressed != wasPressed) keyboard.keyStatus[29] = pressed ? 1 : 3; break;
                case "U": if (pressed != wasPressed) keyboard.keyStatus[30] = pressed ? 1 : 3; break;
                case "V": if (pressed != wasPressed) keyboard.keyStatus[31] = pressed ? 1 : 3; break;
                case "W": if (pressed != wasPressed) keyboard.keyStatus[32] = pressed ? 1 : 3; break;
                case "X": if (pressed != wasPressed) keyboard.keyStatus[33] = pressed ? 1 : 3; break;
                case "Y": if (pressed != wasPressed) keyboard.keyStatus[34] = pressed ? 1 : 3; break;
                case "Z": if (pressed != wasPressed) keyboard.keyStatus[35] = pressed ? 1 : 3; break;
            }
        }

        /// <summary>
        /// Delegates to the ULA; the result gates key reads and the boosted loading path in Run.
        /// </summary>
        public bool IsLoading()
        {
            return ula.IsLoading();
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Runs one frame by repeating single CPU instructions until the budget is used up. Each
        /// step charges extra cycles by region, lets the ULA advance and then runs the auto-load or
        /// auto-run check. A CPU failure returns false at once.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            // The budget shrinks by the charged cycles in the normal path, but only by 1 per
            // instruction before loading starts or during boosted loading, so those frames run
            // 39936 instructions.
            int cyclesElapsed = CPU_CYCLES_PER_FRAME;
            while (cyclesElapsed > 0)
            {
                if (!cpu.Run())
                {
                    return (false);
                }
                // Below 0x8000, an instruction's cycles are doubled, so 3 become 6. Elsewhere,
                // while ula.verticalPos is under 256, half is added with integer division, so 3
                // become 4.
                if (((MOS6502)cpu).programCounter < ROM_PAGED_START)
                {
                    ((MOS6502)cpu).totalCyclesSpent += (long)cpu.cyclesSpent;
                    cpu.cyclesSpent += cpu.cyclesSpent;
                }
                else if (ula.verticalPos < 256)
                {
                    ((MOS6502)cpu).totalCyclesSpent += (long)cpu.cyclesSpent / 2;
                    cpu.cyclesSpent += cpu.cyclesSpent / 2;
                }

                if (loadStarted)
                {
                    if (boostLoading && IsLoading())
                    {
                        // A true result from the ULA adds 80 cycles to this instruction's cost and
                        // to the running total.
                        if (ula.Run(cpu.cyclesSpent, true))
                        {
                            ((MOS6502)cpu).totalCyclesSpent += 80;
                            cpu.cyclesSpent += 80;
                        }
                        cyclesElapsed--;
                    }
                    else
                    {
                        if (ula.Run(cpu.cyclesSpent, false))
                        {
                            ((MOS6502)cpu).totalCyclesSpent += 80;
                            cpu.cyclesSpent += 80;
                        }
                        // In normal pacing, the frame budget shrinks by the charged cycle count.
                        cyclesElapsed -= cpu.cyclesSpent;
                    }
                }
                else
                {
                    if (ula.Run(cpu.cyclesSpent, true))
                    {
                        ((MOS6502)cpu).totalCyclesSpent += 80;
                        cpu.cyclesSpent += 80;
                    }
                    cyclesElapsed--;
                }

                // Auto-typing happens in two stages: CheckLoadStart until loading begins, then
                // CheckAutoRun while phases remain.
                if (!loadStarted)
                {
                    CheckLoadStart();
                }
                else if (autoRun || autoChain)
                {
                    if (autoRunPhase > 0)
                    {
                        CheckAutoRun();
                    }
                }
            }

            return (true);
        }

        /// <summary>
        /// Steps like Run but always at cycle rate, ignores the ULA's return value so no extra 80
        /// cycles are charged, and checks for a break after each instruction. A break ends the
        /// frame early and still returns true.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
            {
                return false;
            }

            int cyclesElapsed = CPU_CYCLES_PER_FRAME;
            while (cyclesElapsed > 0)
            {
                if (!cpu.Run())
                {
                    return (false);
                }
                if (((MOS6502)cpu).programCounter < ROM_PAGED_START)
                {
                    ((MOS6502)cpu).totalCyclesSpent += (long)cpu.cyclesSpent;
                    cpu.cyclesSpent += cpu.cyclesSpent;
                }
                else if (ula.verticalPos < 256)
                {
                    ((MOS6502)cpu).totalCyclesSpent += (long)cpu.cyclesSpent / 2;
                    cpu.cyclesSpent += cpu.cyclesSpent / 2;
                }
                ula.Run(cpu.cyclesSpent, false);
                cyclesElapsed -= cpu.cyclesSpent;

                if (!loadStarted)
                {
                    CheckLoadStart();
                }
                else if (autoRun || autoChain)
                {
                    // This loop uses the same phase test as Run, which calls CheckAutoRun
                    // only while autoRunPhase > 0.
                    if (autoRunPhase > 0)
                    {
                        CheckAutoRun();
                    }
                }

                // Breaks are checked only when the CPU is in state 32 with nothing pending, or
                // when state 32 is pending from another state.
                if (cpu.state == 32u && cpu.pendingState == 0u)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else if (cpu.state != 32u && cpu.pendingState == 32u)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only the base termination runs; nothing device-specific is released.
        /// </summary>
        public override bool Terminate()
        {
            if (!base.Terminate())
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
