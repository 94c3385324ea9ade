/*
 * Emulates a 6502-based machine with 48K RAM and a 16K read-only area at 0xC000–0xFFFF holding up
 * to four 4K ROM images. Each Run is one frame of 20,000 CPU cycles, and after every CPU step it
 * advances the MC6847 video, the 6522 PIA and the 8271 disk controller by the cycles that step
 * spent. The memory hooks send accesses in 0xA00–0xA0F and 0xB800–0xB80F to those chips and handle
 * the ports at 0xB000–0xB003 here: reads report the keyboard matrix and flyback, and writes set
 * the display mode and a one-channel square-wave speaker. Initialize must run first, since it
 * builds memory, the ROMs, the tape or disk entry and the devices. While loadPhase is not -1,
 * CheckLoadStart watches the program counter, writes command text at 0x100 and jumps to 0xC2B5
 * until the program has been loaded and started.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Globalization;
using Ionic.Zip;
using Microsoft.Xna.Framework.Input;
using Num = Microsoft.Xna.Framework;
using Pantheon.Utils;

// Time Clock - 1MHz
// 
// Memory
// 0x0000-0xBFFF  RAM              48K
// 0xC000-0xFFFF  ROM              16K
//
// Video System
// MC6847
// Refresh 50Hz
//
// Audio System
// Square wave output


namespace Pantheon.Emulators
{

    public class Acorn_Atom : Device
    {

        /// <summary>
        /// DEVICE_ID and RELEASE are written first in every snapshot and compared by CheckSnapshot,
        /// which refuses a snapshot with other values.
        /// </summary>
        private const byte DEVICE_ID = 0x08;
        private const byte RELEASE = 0x01;
        private const int CPU_CLOCK = 1000000;
        /// <summary>
        /// 1,000,000 cycles per second divided by 50 frames per second gives 20,000 cycles per
        /// frame, matching the 20 ms FRAME_TIME_MS set in the constructor.
        /// </summary>
        private const int CPU_CYCLES_PER_FRAME = 20000;

        private const UInt32 MEMORY_START = 0x00000;
        /// <summary>
        /// Size of the whole 16-bit address space, 64K; GetProgramCode also has the CPU disassemble
        /// all of it.
        /// </summary>
        private const UInt32 MEMORY_AMOUNT = 0x10000;

        private const UInt32 ROM_START = 0xC000;
        /// <summary>
        /// 0xC000 + 0x4000 reaches 0x10000, so the read-only range covers all four 4K ROM slots
        /// below.
        /// </summary>
        private const UInt32 ROM_AMOUNT = 0x4000;

        private const UInt32 ROM_BASIC_START = 0xC000;
        private const UInt32 ROM_BASIC_AMOUNT = 0x1000;
        private const UInt32 ROM_FLOAT_START = 0xD000;
        private const UInt32 ROM_FLOAT_AMOUNT = 0x1000;
        private const UInt32 ROM_DOS_START = 0xE000;
        private const UInt32 ROM_DOS_AMOUNT = 0x1000;
        private const UInt32 ROM_SYSTEM_START = 0xF000;
        private const UInt32 ROM_SYSTEM_AMOUNT = 0x1000;

        /// <summary>
        /// Base of the 16-byte register window routed to the disk controller (0xA00–0xA0F).
        /// </summary>
        public const UInt32 REGISTERS_FDC_8271 = 0xA00;
        /// <summary>
        /// These ports have no device object; Memory_Reading and Memory_Writing handle them, and
        /// their values live in ordinary memory cells.
        /// </summary>
        private const UInt32 REGISTER_PORT_A = 0xB000;
        private const UInt32 REGISTER_PORT_B = 0xB001;
        private const UInt32 REGISTER_PORT_C = 0xB002;
        private const UInt32 REGISTER_PORT_D = 0xB003;
        /// <summary>
        /// Base of the 16-byte window (0xB800–0xB80F) routed to the PIA.
        /// </summary>
        public const UInt32 REGISTERS_PIA = 0xB800;

        /// <summary>
        /// A write anywhere from VECTOR_NMI to VECTOR_BASIC + 1 (0x200–0x211) increments
        /// vectorsSetCountCurr, and Disassemble marks the code found at the addresses these words
        /// hold.
        /// </summary>
        private const UInt32 VECTOR_NMI = 0x200;
        private const UInt32 VECTOR_BREAK = 0x202;
        private const UInt32 VECTOR_IRQ1 = 0x204;
        private const UInt32 VECTOR_IRQ2 = 0x206;
        private const UInt32 VECTOR_CLI = 0x208;
        private const UInt32 VECTOR_OSBYTE = 0x20A;
        private const UInt32 VECTOR_OSWORD = 0x20C;
        private const UInt32 VECTOR_BASIC = 0x210;


        /// <summary>
        /// Load state machine: 0 waits for the first stop at 0xCD18, 1 to 3 are disk-loading steps,
        /// and -1 means loading is finished or not needed. Run does not count frame cycles while it
        /// is not -1.
        /// </summary>
        public int loadPhase = 0;
        /// <summary>
        /// Tape or disk entries found in the loaded image; file2 is set only for a cassette name
        /// that contains a comma.
        /// </summary>
        public File file;
        public File file2;
        /// <summary>
        /// Media name from the program XML. During a disk load it is shortened as each
        /// comma-separated name is used, and it is set to null at the end.
        /// </summary>
        public string fileName;
        public MC6847 mc6847;
        public PIA_6522 pia;
        public FDC_8271 fdc8271;
        /// <summary>
        /// Previous result of Program_InsidePreassembledCode, kept so IsProgramCodeDirty can see
        /// the change from inside to outside.
        /// </summary>
        private bool insidePreassembledCode = false;
        /// <summary>
        /// Curr counts vector writes and Prev holds the count IsProgramCodeDirty saw last; only
        /// Curr is saved in snapshots.
        /// </summary>
        private UInt32 vectorsSetCountCurr = 0;
        private UInt32 vectorsSetCountPrev = 0;
        /// <summary>
        /// Second machine that GetDataBlock builds when first needed, to hold a snapshot's state
        /// for comparison with the live devices.
        /// </summary>
        private Acorn_Atom checkState = null;

        private const int SAMPLE_RATE = 22050;
        /// <summary>
        /// Countdown used in load phase 3. It is reset to 200 while the disk controller reports
        /// activity and decremented once per CheckLoadStart call.
        /// </summary>
        private int loadCounter = 0;

        /// <summary>
        /// Locates one program inside a tape or disk image and reads its load address, execution
        /// address, length and data offset from little-endian fields.
        /// </summary>
        public class File
        {
            /// <summary>
            /// Type codes chosen by Initialize from the media type; with any other value every
            /// getter returns 0.
            /// </summary>
            public const int TAP_FILE = 1;
            public const int SSD_FILE = 2;

            public string fileName;
            public int type;
            /// <summary>
            /// For TAP, tapHeader is the index just past the 16-byte name and tapData is 6 bytes
            /// later; both stay 0 for disk images.
            /// </summary>
            public int tapHeader;
            public int tapData;
            public byte[] data;

            /// <summary>
            /// Both formats store the load address as a little-endian word at the start of the
            /// entry: bytes 0x00 and 0x20 give 0x2000.
            /// </summary>
            public UInt32 GetLoadAddress()
            {
                switch (type)
                {
                    case TAP_FILE:
                        return (UInt32)(data[tapHeader + 0] + data[tapHeader + 1] * 256);
                    case SSD_FILE:
                        // The name is searched for as text in the first 256 bytes, and the entry's
                        // fields are read 256 bytes further on: a name at byte 8 has its fields
                        // from byte 264.
                        int offset = System.Text.Encoding.UTF8.GetString(data, 0, 256).IndexOf(fileName) + 256;
                        return (UInt32)(data[offset + 0] + data[offset + 1] * 256);
                }
                return 0;
            }

            /// <summary>
            /// The execution address is the little-endian word at bytes 2–3 of the entry.
            /// </summary>
            public UInt32 GetExecutionAddress()
            {
                switch (type)
                {
                    case TAP_FILE:
                        return (UInt32)(data[tapHeader + 2] + data[tapHeader + 3] * 256);
                    case SSD_FILE:
                        int offset = System.Text.Encoding.UTF8.GetString(data, 0, 256).IndexOf(fileName) + 256;
                        return (UInt32)(data[offset + 2] + data[offset + 3] * 256);
                }
                return 0;
            }

            /// <summary>
            /// The length is the little-endian word at bytes 4–5 of the entry; together with
            /// GetStart it gives the slice copied into memory.
            /// </summary>
            public UInt32 GetLength()
            {
                switch (type)
                {
                    case TAP_FILE:
                        return (UInt32)(data[tapHeader + 4] + data[tapHeader + 5] * 256);
                    case SSD_FILE:
                        int offset = System.Text.Encoding.UTF8.GetString(data, 0, 256).IndexOf(fileName) + 256;
                        return (UInt32)(data[offset + 4] + data[offset + 5] * 256);
                }
                return 0;
            }

            /// <summary>
            /// For TAP the data follows the 6-byte header directly. For SSD, byte 6 is the high
            /// part and byte 7 the low part of a sector number, multiplied by 256 to give a byte
            /// offset: 0x00 and 0x02 give sector 2, offset 512.
            /// </summary>
            public UInt32 GetStart()
            {
                switch (type)
                {
                    case TAP_FILE:
                        return (UInt32)(tapData);
                    case SSD_FILE:
                        int offset = System.Text.Encoding.UTF8.GetString(data, 0, 256).IndexOf(fileName) + 256;
                        return (UInt32)((data[offset + 7] + data[offset + 6] * 256) * 256);
                }
                return 0;
            }

            /// <summary>
            /// Returns null only for a TAP image where no 16-byte name window matches. A disk image
            /// is always accepted, and its name is looked up later by the getters.
            /// </summary>
            public static File Create(byte[] data, int type, string fileName)
            {
                File file = new File();
                file.type = type;
                file.data = data;

				if (type == TAP_FILE) {
					// The name is padded with zero bytes to 16, so the image must hold the name
					// followed by zeros up to 16 bytes.
					byte[] nameBytes = new byte[16];

					// Copy ascii string into byte array
					for (int i = 0; i < fileName.Length; i++) {
						nameBytes[i] = (byte) fileName[i];
					}

					// Find file catalog entry from data
					for (int i = 0; i + 16 <= data.Length; i++) {
						// found is set when a byte differs, so a window matches only when found
						// stays false.
						bool found = false;

						for (int c = 0; c < 16; c++) {
							if (data[i + c] != nameBytes[c]) {
								found = true;
								break;
							}
						}

						// The scan does not stop on a match, so the last matching window in the
						// image wins.
						if (!found) {
							file.tapHeader = i + 16;
							file.tapData = file.tapHeader + 6;
						}
					}

					// TAP file not detected
					// If the end is still zero, the tape catalog wasn't found
					if (file.tapHeader == 0) {
						return null;
					}
				}

                return file;
            }
        }

        /// <summary>
        /// Host keys handed to Keyboard; IsKeyDown and the port reads query it by key.
        /// </summary>
        public Keys[] KeyList = {
 				Keys.D0,
				Keys.D1,
				Keys.D2,
				Keys.D3,
				Keys.D4,
				Keys.D5,
				Keys.D6,
				Keys.D7,
				Keys.D8,
				Keys.D9,
				Keys.A,
				Keys.B,
				Keys.C,
				Keys.D,
				Keys.E,
				Keys.F,
				Keys.G,
				Keys.H,
				Keys.I,
				Keys.J,
				Keys.K,
				Keys.L,
				Keys.M,
				Keys.N,
				Keys.O,
				Keys.P,
				Keys.Q,
				Keys.R,
				Keys.S,
				Keys.T,
				Keys.U,
				Keys.V,
				Keys.W,
				Keys.X,
				Keys.Y,
				Keys.Z,
				Keys.Escape,
				Keys.Tab,
				Keys.LeftControl,
				Keys.CapsLock,
				Keys.LeftShift,
				Keys.RightShift,
				Keys.OemMinus,
				Keys.OemPlus,
				Keys.Back,
				Keys.OemOpenBrackets,
				Keys.OemCloseBrackets,
				Keys.OemBackslash,
				Keys.OemSemicolon,
				Keys.OemQuotes,
				Keys.OemPipe,
				Keys.Enter,
				Keys.OemComma,
				Keys.OemPeriod,
				Keys.OemQuestion,
				Keys.Left,
				Keys.Right,
				Keys.Up,
				Keys.Down,
				Keys.Space,
				Keys.RightAlt
			};

        /// <summary>
        /// Rows are selected by the low nibble of port A (0–15), and columns 0–5 map to bits 0–5 of
        /// port B. Rows 10–15 and Keys.None cells never report a press; Shift and Control are read
        /// separately into bits 7 and 6.
        /// </summary>
        private Keys[,] keyMatrix = new Keys[,] {
		    { Keys.None,		Keys.D3,		Keys.OemMinus,		Keys.G,		Keys.Q,		Keys.Escape },
		    { Keys.Left,		Keys.D2,		Keys.OemComma,		Keys.F,		Keys.P,		Keys.Z },
		    { Keys.Up,		Keys.D1,		Keys.OemSemicolon,	Keys.E,		Keys.O,		Keys.Y },
		    { Keys.Right,		Keys.D0,		Keys.OemQuotes,		Keys.D,		Keys.N,		Keys.X },
		    { Keys.CapsLock,	Keys.Back,		Keys.D9,		Keys.C,		Keys.M,		Keys.W },
		    { Keys.Tab,		Keys.OemBackslash,	Keys.D8,		Keys.B,		Keys.L,		Keys.V },
		    { Keys.OemCloseBrackets,Keys.Enter,	Keys.D7,		Keys.A,		Keys.K,		Keys.U },
		    { Keys.OemPipe,	Keys.None,		Keys.D6,		Keys.OemPlus,	Keys.J,		Keys.T },
		    { Keys.OemOpenBrackets,Keys.None,	Keys.D5,		Keys.OemQuestion,Keys.I,	Keys.S },
		    { Keys.Space,		Keys.Down,		Keys.D4,		Keys.OemPeriod,	Keys.H,		Keys.R },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None },
		    { Keys.None,		Keys.None,		Keys.None,		Keys.None,	Keys.None,	Keys.None }
		};


        /// <summary>
        /// Fixes the frame time at 20 ms, one 50 Hz frame.
        /// </summary>
        public Acorn_Atom(XmlElement programElem) : base(programElem)
        {
            FRAME_TIME_MS = 1000.0 / 50.0;
        }

        /// <summary>
        /// Returns false if the base setup, a ROM resource or the requested tape entry cannot be
        /// loaded. programROM may be null; then no media is set up, and the first CheckLoadStart
        /// ends loading at once. GetDataBlock relies on this for its comparison machine.
        /// </summary>
        public override bool Initialize(byte[] programROM)
        {
            if (!base.Initialize(programROM))
            {
                return false;
            }

            // Initialize memory map

            memory = new Memory(this, MEMORY_AMOUNT, true);
            // Marks 0xC000–0xFFFF read-only; the ROM images are then written with WriteArray.
            memory.SetReadOnly(ROM_START, ROM_AMOUNT);

            Random rng = new Random();
            // Cells 8–11 start with random values from 0 to 254, because the upper bound of Next
            // is exclusive.
            memory.cell[8] = (byte)rng.Next(0, 255);
            memory.cell[9] = (byte)rng.Next(0, 255);
            memory.cell[10] = (byte)rng.Next(0, 255);
            memory.cell[11] = (byte)rng.Next(0, 255);

            try
            {
                // Get BIOS ROM
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_Atom.rom");
                // A missing resource gives a null stream; the exception that follows is caught
                // below and makes Initialize fail.
                biosROM = new byte[stream.Length];
                stream.Read(biosROM, 0, (int)stream.Length);
                // The system ROM goes at 0xF000, BASIC at 0xC000 and the floating-point ROM at
                // 0xD000; the DOS slot at 0xE000 is filled only for diskette media.
                memory.WriteArray(ROM_SYSTEM_START, biosROM);

                // Get BASIC Editor/Interpreter
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_AtomBASIC.rom");
                byte[] basic = new byte[stream.Length];
                stream.Read(basic, 0, (int)stream.Length);
                memory.WriteArray(ROM_BASIC_START, basic);

                // Get BASIC Floating Point
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_AtomFLOAT.rom");
                byte[] floating = new byte[stream.Length];
                stream.Read(floating, 0, (int)stream.Length);
                memory.WriteArray(ROM_FLOAT_START, floating);

            }
            catch
            {
                return false;
            }

            if (programROM != null)
            {
                // Name of the program inside the image; a comma separates two names, as in "A,B".
                fileName = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "fileName");

                switch (mediaType)
                {
                    case MEDIA_CASSETTE:
                        {
                            // Both names are searched for in the same tape image. Only a failure
                            // on the first name stops initialization; file2 is just left null.
                            if (fileName.IndexOf(",") != -1)
                            {
                                file = File.Create(programROM, File.TAP_FILE, fileName.Substring(0, fileName.IndexOf(",")));
                                file2 = File.Create(programROM, File.TAP_FILE, fileName.Substring(fileName.IndexOf(",") + 1));
                            }
                            else
                            {
                                file = File.Create(programROM, File.TAP_FILE, fileName);
                            }

                            if (file == null)
                            {
                                return false;
                            }

                        }
                        break;

                    case MEDIA_DISKETTE:
                        {
                            // Get DOS ROM I/O Functions
                            byte[] dos = new byte[4096];
                            try
                            {
                                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Acorn_AtomDOS.rom");
                                // The DOS ROM fills the 4K slot at 0xE000.
                                stream.Read(dos, 0, (int)stream.Length);
                                memory.WriteArray(ROM_DOS_START, dos);
                            }
                            catch
                            {
                                return false;
                            }

                            // Create returns a file for any SSD image, so the null check below
                            // does not fail for disks.
                            file = File.Create(programROM, File.SSD_FILE, fileName);
                            if (file == null)
                            {
                                return false;
                            }

                        }
                        break;

                }

            }

            // Initialize devices
            cpu = new MOS6502(this);
            // The video chip receives the frame length in cycles; the PIA and disk controller
            // receive the base addresses of the register windows the memory hooks use.
            mc6847 = new MC6847(this, CPU_CYCLES_PER_FRAME);
            pia = new PIA_6522(this, REGISTERS_PIA);
            fdc8271 = new FDC_8271(this, REGISTERS_FDC_8271);

            // Initialize controller
            controller = new Controller(DOM.GetChild(programElem, "Controller"));
            // Controller and keyboard both read the same Controller element of the program XML.
            keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);

            // Initialize sound
            float volume = 0.5f;
            // Volume defaults to 0.5 unless the Sound element has a volume attribute.
            if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "volume"))
            {
                volume = DOM.GetAttributeFloat(DOM.GetChild(programElem, "Sound"), "volume");
            }
            sound = new Sound(1, SAMPLE_RATE, 1.0f * volume);
            // The single channel plays an alternating on/off pattern; port writes only switch its
            // volume between 0 and 1.
            bool[] pattern = { true, false };
            sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, pattern);

            return true;
        }

        public override double GetCurrentTimeMS()
        {
            if (cpu == null)
            {
                return 0.0;
            }
            // Converts cycles at 1 MHz to milliseconds: 20,000 cycles is 20 ms, one frame. The
            // result also timestamps sound events.
            return (double)cpu.totalCyclesSpent / (double)CPU_CLOCK * 1000.0;
        }

        public override string GetRuntimeStatus()
        {
            if (cpu == null)
            {
                return "";
            }

            return cpu.totalCyclesSpent.ToString();
        }

        public override List<Control> GetControls(int index)
        {
            return base.GetControls(index);
        }

        public override void KeyPressed(int index)
        {
            // Status 1 for a press and 3 for a release are written straight into the keyboard's
            // table by index.
            keyboard.keyStatus[index] = 1;
        }

        public override void KeyReleased(int index)
        {
            keyboard.keyStatus[index] = 3;
        }

        /// <summary>
        /// The CPU disassembles all 64K first; this class then adds vector markers and port labels,
        /// and the PIA and disk controller add their own.
        /// </summary>
        public override bool GetProgramCode(List<ProgramLine> programCode)
        {
            cpu.Disassemble(programCode, MEMORY_START, MEMORY_AMOUNT);
            Disassemble(programCode);
            pia.Disassemble(programCode);
            fdc8271.Disassemble(programCode);

            return true;
        }

        /// <summary>
        /// Edits the CPU listing in place. Before any line whose address equals a word stored at
        /// one of the seven vectors, it inserts a marker line. It also appends a label to any
        /// instruction whose operand is a vector or port address.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                // The line is held before any insert, so the comment added below still goes to
                // this line.
                ProgramLine programLine = programCode[i];

                // The location text is parsed as hex after "$".
                int address = Text.HexToDec(programLine.location, "$");

                // Vectors are read from live RAM on each call, so the markers follow whatever the
                // running program stored there.
                if (address == memory.ReadWord(VECTOR_NMI))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "NMI VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    // Inserting at i and then incrementing puts i back on the original line, so
                    // the marker is not visited again. Several vectors pointing at one address
                    // give several markers.
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_BREAK))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "BREAK VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_IRQ1))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "IRQ1 VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_IRQ2))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "IRQ2 VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_CLI))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "CLI VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_OSBYTE))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "OSBYTE VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                if (address == memory.ReadWord(VECTOR_OSWORD))
                {
                    ProgramLine line = new ProgramLine();
                    line.Location = "#####";
                    line.Instruction = "OSWORD VECTOR";
                    line.Comment = "";
                    line.Time = "";
                    programCode.Insert(i++, line);
                }

                // Only the address after " $" in the instruction is checked; VECTOR_BASIC gets a
                // label but no marker.
                switch ((UInt32)Text.FindHex(programLine.Instruction, " $"))
                {
                    case VECTOR_NMI: programLine.Comment += "; VECTOR_NMI"; break;
                    case VECTOR_BREAK: programLine.Comment += "; VECTOR_BREAK"; break;
                    case VECTOR_IRQ1: programLine.Comment += "; VECTOR_IRQ1"; break;
                    case VECTOR_IRQ2: programLine.Comment += "; VECTOR_IRQ2"; break;
                    case VECTOR_CLI: programLine.Comment += "; VECTOR_CLI"; break;
                    case VECTOR_OSBYTE: programLine.Comment += "; VECTOR_OSBYTE"; break;
                    case VECTOR_OSWORD: programLine.Comment += "; VECTOR_OSWORD"; break;
                    case VECTOR_BASIC: programLine.Comment += "; VECTOR_BASIC"; break;
                    case REGISTER_PORT_A: programLine.Comment += "; PORT_A"; break;
                    case REGISTER_PORT_B: programLine.Comment += "; PORT_B"; break;
                    case REGISTER_PORT_C: programLine.Comment += "; PORT_C"; break;
                    case REGISTER_PORT_D: programLine.Comment += "; PORT_D"; break;
                }

            }
        }

        /// <summary>
        /// Returns true once for each change: when the CPU has left preassembled code since the
        /// previous call, or when vector bytes were written since then. Both trackers are updated
        /// on every call, so a second call with no new change returns false.
        /// </summary>
        public override bool IsProgramCodeDirty()
        {
            bool dirty = false;

            bool insideNow = cpu.Program_InsidePreassembledCode();
            if (!insideNow && insidePreassembledCode)
            {
                dirty = true;
            }
            insidePreassembledCode = insideNow;

            if (vectorsSetCountCurr != vectorsSetCountPrev)
            {
                dirty = true;
            }
            vectorsSetCountPrev = vectorsSetCountCurr;

            return dirty;
        }

        public override string GetDebugTitle()
        {
            // Addresses from 0xF000 up are the system ROM. Otherwise the title names the media,
            // and it is empty for diskette or no media.
            if (cpu.ProgramCounter() >= ROM_SYSTEM_START)
            {
                return "BIOS";
            }

            string state = "";

            switch (mediaType)
            {
                case MEDIA_CASSETTE: state += "Cassette"; break;
            }

            return state;
        }

        public override string GetDataBlockTitle(int index)
        {
            // Indices match those handled by GetDataBlock: 0 CPU, 1 video, 2 PIA, 3 disk
            // controller.
            switch (index)
            {
                case 0: return "CPU - MOS6502";
                case 1: return "MC6847";
                case 2: return "PIA 6522";
                case 3: return "FDC 8271";
            }

            return "";
        }

        public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
        {
            // Create a device to verify state between frames
            if (snapshot != null)
            {
                // The comparison machine is built once with no media and reused; SetSnapshot loads
                // the given state into it on every call.
                if (checkState == null)
                {
                    checkState = new Acorn_Atom(programElem);
                    checkState.Initialize((byte[])null);
                }
                checkState.SetSnapshot(snapshot);
            }
            else
            {
                // Without a snapshot the comparison machine is dropped, and each GetStatus
                // receives null for the comparison.
                checkState = null;
            }

            switch (index)
            {
                case 0: return cpu.GetStatus(dataBlock, checkState != null ? checkState.cpu : null);
                case 1: return mc6847.GetStatus(dataBlock, checkState != null ? checkState.mc6847 : null);
                case 2: return pia.GetStatus(dataBlock, checkState != null ? checkState.pia : null);
                case 3: return fdc8271.GetStatus(dataBlock, checkState != null ? checkState.fdc8271 : null, 0);
            }

            return false;
        }

        public override string GetDataBlockInfo(int index)
        {
            return "";
        }

        /// <summary>
        /// Builds tab-separated TEXT and BAR rows for the sound channels: event counts, absolute
        /// last volume, and played time relative to the channel that has played least. With the one
        /// channel created here, that last row is always 000.
        /// </summary>
        public override string GetStatus()
        {
            if (sound == null)
            {
                // Null until Initialize has created the sound.
                return null;
            }

            string status = "";

            status += "TEXT:SOUND" + "\t\t\t\t\t\t\t\t\t\t" + "\n";

			status += "TEXT:";
			for (int i = 0; i < sound.channel.Count; i++) {
				status += sound.channel[i].GetEventCount().ToString() + "\t";
			}

			status += "\nBAR:";
            for (int i = 0; i < sound.channel.Count; i++)
            {
                // The invariant culture keeps the decimal point as '.' whatever the host locale.
                status += Math.Abs(sound.channel[i].lastChangedVolume).ToString(CultureInfo.InvariantCulture) + "\t";
            }

			status += "\nTEXT:";

            double minTime = sound.channel[0].playedTime;
            for (int i = 1; i < sound.channel.Count; i++)
            {
                if (sound.channel[i].playedTime < minTime)
                {
                    minTime = sound.channel[i].playedTime;
                }
            }
            for (int i = 0; i < sound.channel.Count; i++)
            {
                // Each time is shown minus the smallest one, as a three-digit integer: 1234.5 and
                // 1200.0 give 034 and 000.
                status += ((int)(sound.channel[i].playedTime - minTime)).ToString("D3") + "\t";
            }

            return status;
        }

        /// <summary>
        /// Accepts a snapshot only if both its device ID and its release match this machine's.
        /// </summary>
        public override bool CheckSnapshot(byte deviceID, byte release)
        {
            if (deviceID != DEVICE_ID || release != RELEASE)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The field order here must match SetSnapshot exactly: ID, release, loadPhase, vector
        /// count, then CPU, video, PIA, disk, memory, display and sound. The &amp;&amp; chain stops
        /// at the first part that fails, but the snapshot is still closed.
        /// </summary>
        public override bool GetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            snapshot.Write(DEVICE_ID);
            snapshot.Write(RELEASE);
            snapshot.Write(loadPhase);
            snapshot.Write(vectorsSetCountCurr);

            if (cpu.GetSnapshot(snapshot) &&
                mc6847.GetSnapshot(snapshot) &&
                pia.GetSnapshot(snapshot) &&
                fdc8271.GetSnapshot(snapshot) &&
                memory.GetSnapshot(snapshot) &&
                display.GetSnapshot(snapshot) &&
                sound.GetSnapshot(snapshot)
            )
            {
                success = true;
            }

            snapshot.Close();

            return success;
        }

        public override bool SetSnapshot(Snapshot snapshot)
        {
            bool success = false;

            // Device ID and release are skipped here; CheckSnapshot is the method that compares
            // them.
            snapshot.ReadByte();
            snapshot.ReadByte();
            loadPhase = snapshot.ReadInt();
            // loadPhase is restored, so a snapshot taken during a load continues the same load
            // steps.
            vectorsSetCountCurr = snapshot.ReadUInt();

            if (cpu.SetSnapshot(snapshot) &&
                mc6847.SetSnapshot(snapshot) &&
                pia.SetSnapshot(snapshot) &&
                fdc8271.SetSnapshot(snapshot) &&
                memory.SetSnapshot(snapshot) &&
                display.SetSnapshot(snapshot) &&
                sound.SetSnapshot(snapshot)
            )
            {
                success = true;
            }

            snapshot.Close();

            return success;
        }



        /// <summary>
        /// row is the port A nibble and column a port B bit from 0 to 5; cells holding Keys.None
        /// always read as not pressed.
        /// </summary>
        public bool IsKeyDown(int row, int column)
        {
            Keys k = keyMatrix[row, column];

            if (k != Keys.None)
            {
                if (keyboard.IsKeyPressed(k))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Read hook. Register windows go to the disk controller or PIA. For ports B, C and D the
        /// current input state is stored at the port address so the read sees it, and the keyboard
        /// and status bits are active low.
        /// </summary>
        public override void Memory_Reading(UInt32 location)
        {
            if ((location >= REGISTERS_FDC_8271) && (location < (REGISTERS_FDC_8271 + 16)))
            {
                fdc8271.Memory_Reading(location);
                return;
            }
            if ((location >= REGISTERS_PIA) && (location < (REGISTERS_PIA + 16)))
            {
                pia.Memory_Reading(location);
                return;
            }

            switch (location)
            {
                case REGISTER_PORT_B:
                    {
                        byte temp = 0xFF;
                        // The low nibble of the value last written to port A selects the keyboard
                        // row.
                        int column = memory.ReadByte(REGISTER_PORT_A) & 0x0F;

                        // Bit 7 is 0 while either Shift is held and bit 6 while Left Control is
                        // held. Bits 5–0 are 0 for pressed matrix keys in the selected row: with
                        // port A = 0 and Q held, bit 4 is cleared.
                        temp = BitLogic.SetBit(1 << 7, (!(keyboard.IsKeyPressed(Keys.LeftShift) || keyboard.IsKeyPressed(Keys.RightShift))));	// Column 7
                        temp = (byte)BitLogic.SetBit(1 << 6, (!keyboard.IsKeyPressed(Keys.LeftControl)), temp);											// Column 6
                        temp = (byte)BitLogic.SetBit(1 << 5, (!IsKeyDown(column, 5)), temp);
                        temp = (byte)BitLogic.SetBit(1 << 4, (!IsKeyDown(column, 4)), temp);
                        temp = (byte)BitLogic.SetBit(1 << 3, (!IsKeyDown(column, 3)), temp);
                        temp = (byte)BitLogic.SetBit(1 << 2, (!IsKeyDown(column, 2)), temp);
                        temp = (byte)BitLogic.SetBit(1 << 1, (!IsKeyDown(column, 1)), temp);
                        temp = (byte)BitLogic.SetBit(1 << 0, (!IsKeyDown(column, 0)), temp);

                        memory.WriteByte(location, temp);
                    }
                    break;
                case REGISTER_PORT_C:
                    {
                        byte temp = memory.ReadByte(location);
                        // Only bits 7 and 6 are replaced, and the other bits keep what was last
                        // stored. Bit 7 is 0 during video flyback and bit 6 is 0 while Right Alt
                        // is held.
                        temp = (byte)BitLogic.SetBit(1 << 7, (!mc6847.OnFlyBack()), temp);				// VSync
                        temp = (byte)BitLogic.SetBit(1 << 6, !keyboard.IsKeyPressed(Keys.RightAlt), temp);	// Break

                        memory.WriteByte(location, temp);
                    }
                    break;
                case REGISTER_PORT_D:
                    {
                        byte temp = memory.ReadByte(location);
                        // Bits 7 and 6 of port D always read as 1.
                        temp = (byte)BitLogic.SetBit(1 << 7, true, temp);
                        temp = (byte)BitLogic.SetBit(1 << 6, true, temp);

                        memory.WriteByte(location, temp);
                    }
                    break;
            }
        }

        public override void Memory_Writing(uint location)
        {
            // Counts every write to 0x200–0x211 so that IsProgramCodeDirty reports a changed
            // listing.
            if ((location >= VECTOR_NMI) && (location <= (VECTOR_BASIC + 1)))
            {
                vectorsSetCountCurr++;
            }

            if ((location >= REGISTERS_FDC_8271) && (location < (REGISTERS_FDC_8271 + 16)))
            {
                fdc8271.Memory_Writing(location);
                return;
            }
            if ((location >= REGISTERS_PIA) && (location < (REGISTERS_PIA + 16)))
            {
                pia.Memory_Writing(location);
                return;
            }

            switch (location)
            {
                case REGISTER_PORT_A:
                    {
                        // The written value is taken from memory at the port address.
                        byte temp = memory.ReadByte(REGISTER_PORT_A);
                        // The high nibble of port A goes to SetUpDisplay; the low nibble is the
                        // keyboard row that Memory_Reading reads back.
                        mc6847.SetUpDisplay((byte)(temp >> 4));
                    }
                    break;
                case REGISTER_PORT_C:
                    {
                        byte temp = memory.ReadByte(REGISTER_PORT_C);
                        // Bit 2 sets the speaker volume at the current emulated time, 0.0 when set
                        // and 1.0 when clear; bit 3 is passed to SetCSSMode.
                        sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (temp & 0x04) == 0x04 ? 0.0f : 1.0f);
                        mc6847.SetCSSMode((temp & 0x08) == 0x08);
                    }
                    break;
                case REGISTER_PORT_D:
                    {
                        byte temp = memory.ReadByte(REGISTER_PORT_D);
                        // Port D changes a single bit: bits 3–1 pick which one and bit 0 gives its
                        // new value. Writing 0x05 gives (0x05 & 0x0F) >> 1 = 2, the speaker, with
                        // bit 0 set, so the volume becomes 0.0. Writing 0x07 picks 3 and turns CSS
                        // mode on; other selections do nothing.
                        switch ((temp & 0x0F) >> 1)
                        {
                            case 0x02: sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (float)((temp & 0x01) == 0x01 ? 0.0f : 1.0f)); break;
                            case 0x03: mc6847.SetCSSMode((temp & 0x01) == 0x01); break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Drives automatic loading on each CPU step while loadPhase is not -1. Each command is
        /// written as text from 0x100, with 0x05 and 0x06 set to 0x00 and 0x01 (0x0100 read
        /// little-endian), and execution goes on at 0xC2B5. Most steps wait until the program
        /// counter equals 0xCD18.
        /// </summary>
        private void CheckLoadStart()
        {
            // Without a media name loading ends at once, which is the case for a machine
            // initialized with no media.
            if (fileName == null || fileName.Equals(""))
            {
                loadPhase = -1;
                return;
            }

            if (mediaType == MEDIA_CASSETTE && cpu.ProgramCounter() == 0xCD18)
            {
                // A tape load copies the data straight into RAM at its load address, then writes
                // RUN followed by a carriage return.
                memory.WriteArray(file.GetLoadAddress(), file.data, file.GetStart(), file.GetLength());
                if (file2 != null)
                {
                    memory.WriteArray(file2.GetLoadAddress(), file2.data, file2.GetStart(), file2.GetLength());
                }

                memory.WriteByte(0x5, 0);
                memory.WriteByte(0x6, 1);
                memory.WriteByte(0x100, (byte)'R');
                memory.WriteByte(0x101, (byte)'U');
                memory.WriteByte(0x102, (byte)'N');
                memory.WriteByte(0x103, (byte)'\r');
				
				// With an execute attribute the program counter goes straight to the file's
				// execution address instead of 0xC2B5.
				if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "execute"))
				{
				    ((MOS6502)cpu).programCounter = (UInt16)file.GetExecutionAddress();
				}
				else
				{
					((MOS6502)cpu).programCounter = 0xC2B5;
				}
					
                loadPhase = -1;
            }

            // A disk load goes through DOS. Phase 0 writes *DOS and phase 1 writes LOAD for the
            // current name. Phase 2 then waits for the disk when dosLoad is set, moves to the next
            // comma-separated name, or writes RUN.
            if (mediaType == MEDIA_DISKETTE)
            {
                if (cpu.ProgramCounter() == 0xCD18)
                {
                    switch (loadPhase)
                    {
                        case 0:
                            memory.WriteByte(0x5, 0);
                            memory.WriteByte(0x6, 1);
                            memory.WriteByte(0x100, (byte)'*');
                            memory.WriteByte(0x101, (byte)'D');
                            memory.WriteByte(0x102, (byte)'O');
                            memory.WriteByte(0x103, (byte)'S');
                            memory.WriteByte(0x104, (byte)'\r');
                            cpu.ProgramCounter(0xC2B5);
                            loadPhase++;
                            break;

                        case 1:
                            memory.WriteByte(0x5, 0);
                            memory.WriteByte(0x6, 1);
                            // With dosLoad the command is written as *LOAD. Only the part of
                            // fileName before a comma is used: "A,B" gives LOAD "A".
                            UInt32 index = 0x100;
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "dosLoad"))
                            {
                                memory.WriteByte(index++, (byte)'*');
                            }
                            memory.WriteByte(index++, (byte)'L');
                            memory.WriteByte(index++, (byte)'O');
                            memory.WriteByte(index++, (byte)'A');
                            memory.WriteByte(index++, (byte)'D');
                            memory.WriteByte(index++, (byte)' ');
                            memory.WriteByte(index++, (byte)'\"');
                            string sampleName = fileName;
                            if (sampleName.IndexOf(",") != -1)
                            {
                                sampleName = sampleName.Substring(0, sampleName.IndexOf(","));
                            }
                            for (int i = 0; i < sampleName.Length; i++)
                            {
                                memory.WriteByte(index++, (byte)sampleName[i]);
                            }
                            memory.WriteByte(index++, (byte)'\"');
                            memory.WriteByte(index++, (byte)'\r');
                            cpu.ProgramCounter(0xC2B5);
                            loadPhase++;
                            break;

                        // With dosLoad, control passes to phase 3, which waits for the disk
                        // controller to go quiet rather than for 0xCD18.
                        case 2:
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "dosLoad"))
                            {
                                loadPhase = 3;
                                loadCounter = 200;
                                break;
                            }
                            // Without dosLoad the next name is written at once. The recursive call
                            // sees loadPhase 1 at the same program counter, writes LOAD for that
                            // name and leaves loadPhase at 2, so "A,B" gives LOAD "A", then LOAD
                            // "B", then RUN.
                            if (fileName.IndexOf(",") != -1)
                            {
                                fileName = fileName.Substring(fileName.IndexOf(",") + 1);
                                loadPhase = 1;
                                CheckLoadStart();
                                break;
                            }
                            fileName = null;
                            memory.WriteByte(0x5, 0);
                            memory.WriteByte(0x6, 1);
                            memory.WriteByte(0x100, (byte)'R');
                            memory.WriteByte(0x101, (byte)'U');
                            memory.WriteByte(0x102, (byte)'N');
                            memory.WriteByte(0x103, (byte)'\r');
                            cpu.ProgramCounter(0xC2B5);
                            loadPhase = -1;
                            break;
                    }
                }

                // This check runs in the same call that entered phase 3 and on every later call,
                // at any program counter.
                if (loadPhase == 3)
                {
                    if (fdc8271.timeCounter > 0)
                    {
                        // Any disk activity restarts the wait, so the next step fires about 200
                        // CheckLoadStart calls (CPU steps) after timeCounter was last nonzero.
                        loadCounter = 200;
                    }

                    loadCounter--;
                    if (loadCounter < 0)
                    {
                        // Another name remains: LOAD or *LOAD is written for it and loadPhase goes
                        // back to 2, which at the next 0xCD18 returns to phase 3.
                        if (fileName.IndexOf(",") != -1)
                        {
                            fileName = fileName.Substring(fileName.IndexOf(",") + 1);
                            memory.WriteByte(0x5, 0);
                            memory.WriteByte(0x6, 1);
                            UInt32 index = 0x100;
                            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "dosLoad"))
                            {
                                memory.WriteByte(index++, (byte)'*');
                            }
                            memory.WriteByte(index++, (byte)'L');
                            memory.WriteByte(index++, (byte)'O');
                            memory.WriteByte(index++, (byte)'A');
                            memory.WriteByte(index++, (byte)'D');
                            memory.WriteByte(index++, (byte)' ');
                            memory.WriteByte(index++, (byte)'\"');
                            string sampleName = fileName;
                            if (sampleName.IndexOf(",") != -1)
                            {
                                sampleName = sampleName.Substring(0, sampleName.IndexOf(","));
                            }
                            for (int i = 0; i < sampleName.Length; i++)
                            {
                                memory.WriteByte(index++, (byte)sampleName[i]);
                            }
                            memory.WriteByte(index++, (byte)'\"');
                            memory.WriteByte(index++, (byte)'\r');
                            cpu.ProgramCounter(0xC2B5);
                            loadPhase = 2;
                            return;
                        }
                        // No names remain: RUN is written and loading finishes.
                        fileName = null;
                        memory.WriteByte(0x5, 0);
                        memory.WriteByte(0x6, 1);
                        memory.WriteByte(0x100, (byte)'R');
                        memory.WriteByte(0x101, (byte)'U');
                        memory.WriteByte(0x102, (byte)'N');
                        memory.WriteByte(0x103, (byte)'\r');
                        cpu.ProgramCounter(0xC2B5);
                        loadPhase = -1;
                    }
                }
            }
        }

        public override void Update()
        {
            // Update only forwards to the PIA.
            pia.Update();
        }

        /// <summary>
        /// Runs one frame of CPU_CYCLES_PER_FRAME times speedBoost cycles. After each CPU step,
        /// video, PIA and disk controller advance by that step's cycles, which keeps them in step
        /// with the CPU.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }

            int currCyclesLeft = CPU_CYCLES_PER_FRAME * speedBoost;

            while (currCyclesLeft > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }

                // Cycles spent while loading are not subtracted, so the frame does not end until
                // loading is done; the devices still advance by those cycles.
                if (loadPhase != -1)
                {
                    CheckLoadStart();
                }
                else
                {
                    currCyclesLeft -= cpu.cyclesSpent;
                }

                mc6847.Run(cpu.cyclesSpent);
                pia.Run(cpu.cyclesSpent);
                fdc8271.Run(cpu.cyclesSpent);
            }

            return true;
        }

        /// <summary>
        /// One debug frame: the same stepping as Run, but without speedBoost and with load cycles
        /// counted, and the debugger is asked about a break after each step.
        /// </summary>
        public override bool Debug(Debugger debugger)
        {
            if (!base.Debug(debugger))
            {
                return false;
            }

            int cyclesLeft = CPU_CYCLES_PER_FRAME;

            while (cyclesLeft > 0)
            {
                if (!cpu.Run())
                {
                    return false;
                }

                cyclesLeft -= cpu.cyclesSpent;

                if (loadPhase != -1)
                {
                    CheckLoadStart();
                }

                mc6847.Run(cpu.cyclesSpent);
                pia.Run(cpu.cyclesSpent);
                fdc8271.Run(cpu.cyclesSpent);

                // A break is checked when state is 32 with no pending state, or when a state other
                // than 32 has 32 pending.
                if (cpu.state == 32 && cpu.pendingState == 0)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
                else if (cpu.state != 32 && cpu.pendingState == 32)
                {
                    if (debugger.CheckBreak())
                    {
                        break;
                    }
                }
            }

            return true;
        }

        public override bool Terminate()
        {
            // Nothing is added to the base cleanup.
            if (!base.Terminate())
            {
                return false;
            }

            return true;
        }

    }
}
