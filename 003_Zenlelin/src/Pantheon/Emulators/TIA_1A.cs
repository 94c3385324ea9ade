using System;
using System.Collections.Generic;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// The Atari 2600's Television Interface Adaptor: it draws each scan line colour clock by
    /// colour clock from the playfield, two players, two missiles and the ball, latches their
    /// collisions, halts the CPU on WSYNC, reads the controller ports and plays two sound channels.
    /// Register writes of an instruction take effect on its last CPU cycle, the store's write
    /// cycle, so the pixels before it are drawn with the old values.
    /// </summary>
    public class TIA_1A
    {
        // Write registers
        public const uint VSYNC = 0x00, VBLANK = 0x01, WSYNC = 0x02, RSYNC = 0x03;
        public const uint NUSIZ0 = 0x04, NUSIZ1 = 0x05, COLUP0 = 0x06, COLUP1 = 0x07, COLUPF = 0x08, COLUBK = 0x09;
        public const uint CTRLPF = 0x0A, REFP0 = 0x0B, REFP1 = 0x0C, PF0 = 0x0D, PF1 = 0x0E, PF2 = 0x0F;
        public const uint RESP0 = 0x10, RESP1 = 0x11, RESM0 = 0x12, RESM1 = 0x13, RESBL = 0x14;
        public const uint AUDC0 = 0x15, AUDC1 = 0x16, AUDF0 = 0x17, AUDF1 = 0x18, AUDV0 = 0x19, AUDV1 = 0x1A;
        public const uint GRP0 = 0x1B, GRP1 = 0x1C, ENAM0 = 0x1D, ENAM1 = 0x1E, ENABL = 0x1F;
        public const uint HMP0 = 0x20, HMP1 = 0x21, HMM0 = 0x22, HMM1 = 0x23, HMBL = 0x24;
        public const uint VDELP0 = 0x25, VDELP1 = 0x26, VDELBL = 0x27, RESMP0 = 0x28, RESMP1 = 0x29;
        public const uint HMOVE = 0x2A, HMCLR = 0x2B, CXCLR = 0x2C;
        private const int WRITE_REGISTERS = 0x2D;

        // Read registers: the low four address bits select them, so they repeat every 16 bytes.
        public const uint CXM0P = 0x00, CXM1P = 0x01, CXP0FB = 0x02, CXP1FB = 0x03, CXM0FB = 0x04, CXM1FB = 0x05, CXBLPF = 0x06, CXPPMM = 0x07;
        public const uint INPT0 = 0x08, INPT1 = 0x09, INPT2 = 0x0A, INPT3 = 0x0B, INPT4 = 0x0C, INPT5 = 0x0D;

        private static readonly string[] WRITE_NAMES = {
            "VSYNC", "VBLANK", "WSYNC", "RSYNC", "NUSIZ0", "NUSIZ1", "COLUP0", "COLUP1", "COLUPF", "COLUBK", "CTRLPF", "REFP0", "REFP1", "PF0", "PF1", "PF2",
            "RESP0", "RESP1", "RESM0", "RESM1", "RESBL", "AUDC0", "AUDC1", "AUDF0", "AUDF1", "AUDV0", "AUDV1", "GRP0", "GRP1", "ENAM0", "ENAM1", "ENABL",
            "HMP0", "HMP1", "HMM0", "HMM1", "HMBL", "VDELP0", "VDELP1", "VDELBL", "RESMP0", "RESMP1", "HMOVE", "HMCLR", "CXCLR" };
        private static readonly string[] READ_NAMES = {
            "CXM0P", "CXM1P", "CXP0FB", "CXP1FB", "CXM0FB", "CXM1FB", "CXBLPF", "CXPPMM", "INPT0", "INPT1", "INPT2", "INPT3", "INPT4", "INPT5" };

        // The beam: 228 colour clocks a line, the first 68 of them horizontal blank. The frame is
        // as long as the program makes it with VSYNC; one that never ends is closed after
        // MAX_LINES lines. Lines count from the end of VSYNC, and the display shows the window
        // that holds a standard frame's picture (NTSC: 37 blank lines, then 192; PAL: 45, then 228).
        private const int CLOCKS_PER_LINE = 228;
        private const int HORIZONTAL_BLANK = 68;
        private const int SCREEN_WIDTH = 160;
        private const int MAX_LINES = 400;
        private const int NTSC_TOP = 28, NTSC_HEIGHT = 210;
        private const int PAL_TOP = 34, PAL_HEIGHT = 250;
        private const float SCREEN_ASPECT_RATIO = 4.0f / 3.0f;
        private const int HMOVE_BLANK = 8;
        private const int CLOCKS_PER_CPU_CYCLE = 3;

        // Objects, in the order of the position array.
        private const int P0 = 0, P1 = 1, M0 = 2, M1 = 3, BL = 4;

        /// <summary>
        /// The copies NUSIZ draws of a player and its missile, as offsets from the object's
        /// position (one copy, two close, two medium, three close, two wide, double size, three
        /// medium, quad size).
        /// </summary>
        private static readonly int[][] COPIES = {
            new[] { 0 }, new[] { 0, 16 }, new[] { 0, 32 }, new[] { 0, 16, 32 }, new[] { 0, 64 }, new[] { 0 }, new[] { 0, 32, 64 }, new[] { 0 } };

        // Sound: two audio clocks a line, 262 lines a frame and 60 frames a second; AUDF divides
        // this by 1 to 32 and each step plays one entry of the AUDC pattern.
        private const int AUDIO_CLOCK = 2 * 262 * 60;
        private static readonly bool[][] SOUND_PATTERNS = CreateSoundPatterns();

        // Controller ports: a paddle's capacitor charges in (range + position) / 2 lines after
        // VBLANK stops grounding it; a light gun sees the beam on a few lines under its cursor.
        private const int LIGHTGUN_LINES = 4;
        private const int LIGHTGUN_LEVEL = 382;

        public Device device;
        public Memory memory;
        public Display display;
        public Sound sound;

        private int top;
        private int height;

        private byte[] register = new byte[WRITE_REGISTERS];
        private byte[] oldGraphics = new byte[2];
        private bool oldBallEnabled;
        private int[] position = new int[5];
        private byte[] collision = new byte[8];
        private int clock;
        private int line;
        private bool wsync;
        private bool halted;
        private bool hmoveBlank;
        private bool[] inputLatch = { true, true };
        private int chargedLines;
        private int[] paddle = new int[4];

        private uint[] pendingRegister = new uint[8];
        private byte[] pendingValue = new byte[8];
        private int pendingWrites;

        public TIA_1A(Device device)
        {
            this.device = device;
            memory = device.memory;

            // <Graphics pal/> picks the PAL colours and the taller PAL picture.
            bool pal = DOM.HasChild(device.programElem, "Graphics") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Graphics"), "pal");
            top = pal ? PAL_TOP : NTSC_TOP;
            height = pal ? PAL_HEIGHT : NTSC_HEIGHT;
            display = new Display(SCREEN_WIDTH, height, CreatePalette(pal), SCREEN_ASPECT_RATIO, false);
            device.display = display;

            float volume = 1;
            if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
            sound = new Sound(2, AUDIO_CLOCK, 0.5f * volume);
            device.sound = sound;
        }

        /// <summary>
        /// 128 colours, indexed by bits 7-1 of a colour register: hue in the high four bits and
        /// luminance in the low three. Hue 0 is grey (PAL: hues 0, 1, 14 and 15). NTSC steps the
        /// other hues round the colour wheel from gold through orange, pink, purple, blue,
        /// turquoise and green back to light orange; PAL runs its even hues from gold towards
        /// purple-blue and its odd hues from yellow-green towards light blue.
        /// </summary>
        private static byte[] CreatePalette(bool pal)
        {
            byte[] palette = new byte[128 * 3];
            for (int hue = 0; hue < 16; hue++)
            {
                bool grey = hue == 0 || (pal && (hue == 1 || hue >= 14));
                double degrees = !pal ? 150 - (hue - 1) * 24 : (hue % 2 == 0 ? 150 - (hue - 2) * 15 : 150 + (hue - 1) * 15);
                double u = grey ? 0 : 0.2 * Math.Cos(degrees * Math.PI / 180);
                double v = grey ? 0 : 0.2 * Math.Sin(degrees * Math.PI / 180);
                for (int luminance = 0; luminance < 8; luminance++)
                {
                    double y = grey ? luminance * 0.13 : 0.08 + luminance * 0.12;
                    int i = (hue * 8 + luminance) * 3;
                    palette[i] = ToColourByte(y + 1.140 * v);
                    palette[i + 1] = ToColourByte(y - 0.395 * u - 0.581 * v);
                    palette[i + 2] = ToColourByte(y + 2.032 * u);
                }
            }
            return palette;
        }

        private static byte ToColourByte(double value)
        {
            return (byte)Math.Round(255 * Math.Clamp(value, 0, 1));
        }

        /// <summary>
        /// One period of a channel's output for each AUDC value, one entry per step of the AUDF
        /// divider: 0 and B hold the output at 1; 1 is the 4-bit polynomial; 2 the same clocked
        /// once every 31 steps; 3 the 4-bit polynomial clocked by the 5-bit one; 4 and 5 divide by
        /// 2; 6 and A by 31; 7 is the 5-bit polynomial divided by 2; 8 the 9-bit polynomial
        /// (white noise); 9 the 5-bit polynomial; C and D divide by 6; E by 93; F is the 5-bit
        /// polynomial divided by 6.
        /// </summary>
        private static bool[][] CreateSoundPatterns()
        {
            int[] lengths = { 1, 15, 465, 465, 2, 2, 31, 31, 511, 31, 31, 1, 6, 6, 93, 93 };
            bool[][] patterns = new bool[16][];
            for (int audc = 0; audc < 16; audc++)
            {
                patterns[audc] = new bool[lengths[audc]];
                int poly4 = 0x0F, poly5 = 0x1F, poly9 = 0x1FF, divider = 0;
                bool output = true;
                for (int step = 0; step < lengths[audc]; step++)
                {
                    bool poly5Bit = (poly5 & 1) != 0;
                    poly5 = Shift(poly5, 5, 2);
                    switch (audc)
                    {
                        case 0x1:
                        case 0x2:
                        case 0x3:
                            output = (poly4 & 1) != 0;
                            if (audc == 0x1 || (audc == 0x2 && step % 31 == 30) || (audc == 0x3 && poly5Bit))
                                poly4 = Shift(poly4, 4, 1);
                            break;
                        case 0x4: case 0x5: output = step % 2 == 0; break;
                        case 0x6: case 0xA: output = step < 16; break;
                        case 0x7: if (poly5Bit) output = !output; break;
                        case 0x8: output = (poly9 & 1) != 0; poly9 = Shift(poly9, 9, 4); break;
                        case 0x9: output = poly5Bit; break;
                        case 0xC: case 0xD: output = step % 6 < 3; break;
                        case 0xE: output = step < 47; break;
                        case 0xF: if (poly5Bit && divider++ % 3 == 0) output = !output; break;
                    }
                    patterns[audc][step] = output;
                }
            }
            return patterns;
        }

        /// <summary>
        /// One step of a maximal-length shift register: bit 0 XOR bit `tap` is fed in at the top.
        /// </summary>
        private static int Shift(int value, int bits, int tap)
        {
            return (value >> 1) | (((value ^ (value >> tap)) & 1) << (bits - 1));
        }

        public void Memory_Reading(uint location)
        {
            uint address = location & 0x0F;
            if (address <= INPT5)
                memory.WriteByte(location, ReadRegister(address));
        }

        private byte ReadRegister(uint address)
        {
            if (address <= CXPPMM)
                return collision[address];

            bool high;
            switch (address)
            {
                case INPT0:
                case INPT1:
                case INPT2:
                case INPT3:
                    int port = (int)(address - INPT0);
                    // Bit 7 reads 0 while VBLANK bit 7 grounds the paddle capacitors.
                    if ((register[VBLANK] & 0x80) != 0)
                        high = false;
                    else if (device.controller.type == Controller.Type.PADDLE)
                        high = chargedLines >= (device.controller.range + paddle[port]) / 2;
                    else if (device.keyboard != null)
                        high = !KeypadPressed(port / 2, port % 2);
                    else
                        high = false;
                    break;
                case INPT4:
                case INPT5:
                    UpdateInputLatches();
                    int player = (int)(address - INPT4);
                    high = (register[VBLANK] & 0x40) != 0 ? inputLatch[player] : !ButtonPressed(player);
                    break;
                default:
                    return 0;
            }
            return (byte)(high ? 0x80 : 0x00);
        }

        private bool ButtonPressed(int player)
        {
            switch (device.controller.type)
            {
                case Controller.Type.PADDLE:
                    return false;
                case Controller.Type.LIGHTGUN:
                    return player == 0 && LightGunSeesLight();
                default:
                    return device.keyboard != null ? KeypadPressed(player, 2) : device.controller.player[player].button1;
            }
        }

        /// <summary>
        /// A keypad has four rows of three keys (1 2 3, 4 5 6, 7 8 9, * 0 #), twelve keys of the
        /// keyboard list for each port. The program drives a row low through SWCHA (left port bits
        /// 4-7, right port bits 0-3), and a pressed key in that row pulls its column's input low:
        /// INPT0, INPT1 and INPT4 on the left port, INPT2, INPT3 and INPT5 on the right.
        /// </summary>
        private bool KeypadPressed(int port, int column)
        {
            byte rows = memory.ReadByte(PIA_6532.SWCHA);
            for (int row = 0; row < 4; row++)
            {
                int key = port * 12 + row * 3 + column;
                bool selected = (rows & (1 << (row + (port == 0 ? 4 : 0)))) == 0;
                if (selected && key < device.keyboard.keyStatus.Length && (device.keyboard.keyStatus[key] == Keyboard.KEY_PRESSED || device.keyboard.keyStatus[key] == Keyboard.KEY_DOWN))
                    return true;
            }
            return false;
        }

        private bool LightGunSeesLight()
        {
            Controller.Cursor cursor = device.controller.cursor;
            int gunLine = top + (int)(cursor.y_pos * height) + device.controller.verticalFix;
            int gunClock = HORIZONTAL_BLANK + (int)(cursor.x_pos * SCREEN_WIDTH) + device.controller.horizontalFix;
            return line >= gunLine && line < gunLine + LIGHTGUN_LINES && (line > gunLine || clock > gunClock)
                && display.IsLight(cursor.y_pos, cursor.x_pos, LIGHTGUN_LEVEL);
        }

        /// <summary>
        /// With VBLANK bit 6 set, a press of the fire button is held at 0; the latches start again
        /// at 1 when the bit is next switched on.
        /// </summary>
        private void UpdateInputLatches()
        {
            if ((register[VBLANK] & 0x40) == 0)
                return;
            for (int player = 0; player < 2; player++)
                if (ButtonPressed(player))
                    inputLatch[player] = false;
        }

        public void Memory_Writing(uint location)
        {
            uint address = location & 0x3F;
            if (address < WRITE_REGISTERS && pendingWrites < pendingRegister.Length)
            {
                pendingRegister[pendingWrites] = address;
                pendingValue[pendingWrites] = memory.ReadByte(location);
                pendingWrites++;
            }
        }

        private void Write(uint address, byte value)
        {
            byte previous = register[address];
            register[address] = value;
            switch (address)
            {
                case VSYNC:
                    // The frame ends when VSYNC is switched off.
                    if ((previous & 0x02) != 0 && (value & 0x02) == 0)
                        NewFrame();
                    break;
                case VBLANK:
                    if ((value & 0x80) != 0)
                        chargedLines = 0;
                    if ((value & 0x40) != 0 && (previous & 0x40) == 0)
                        inputLatch[0] = inputLatch[1] = true;
                    break;
                case WSYNC:
                    wsync = true;
                    break;
                case RSYNC:
                    clock = 0;
                    break;
                case RESP0:
                case RESP1:
                case RESM0:
                case RESM1:
                case RESBL:
                    // An object reset during horizontal blank starts at the left edge; otherwise
                    // it starts where the beam is, players 5 clocks later and the others 4.
                    int delay = address <= RESP1 ? 5 : 4;
                    position[address - RESP0] = clock < HORIZONTAL_BLANK ? delay - 2 : (clock - HORIZONTAL_BLANK + delay) % SCREEN_WIDTH;
                    break;
                case AUDC0:
                case AUDC1:
                    sound.AddEvent((int)(address - AUDC0), device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, SOUND_PATTERNS[value & 0x0F]);
                    break;
                case AUDF0:
                case AUDF1:
                    sound.AddEvent((int)(address - AUDF0), device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, (float)AUDIO_CLOCK / ((value & 0x1F) + 1));
                    break;
                case AUDV0:
                case AUDV1:
                    sound.AddEvent((int)(address - AUDV0), device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (float)(value & 0x0F) / 15);
                    break;
                case GRP0:
                    // Each player has a new and an old graphics register (the old one is shown
                    // under vertical delay): writing one player's graphics copies the other's
                    // new into its old, and GRP1 does the same for the ball's enable.
                    oldGraphics[1] = register[GRP1];
                    break;
                case GRP1:
                    oldGraphics[0] = register[GRP0];
                    oldBallEnabled = (register[ENABL] & 0x02) != 0;
                    break;
                case RESMP0:
                case RESMP1:
                    // Releasing a missile locked to its player leaves it at the player's centre.
                    int player = (int)(address - RESMP0);
                    if ((previous & 0x02) != 0 && (value & 0x02) == 0)
                        position[M0 + player] = (position[player] + 4 * PlayerScale(player) - 1) % SCREEN_WIDTH;
                    break;
                case HMOVE:
                    // Motion values are signed nibbles; a positive one moves the object left.
                    for (int i = 0; i < position.Length; i++)
                        position[i] = (position[i] - ((sbyte)register[HMP0 + i] >> 4) + SCREEN_WIDTH) % SCREEN_WIDTH;
                    if (clock < HORIZONTAL_BLANK)
                        hmoveBlank = true;
                    break;
                case HMCLR:
                    for (uint i = HMP0; i <= HMBL; i++)
                        register[i] = 0;
                    break;
                case CXCLR:
                    Array.Clear(collision, 0, collision.Length);
                    break;
            }
        }

        /// <summary>
        /// Advances the beam by the colour clocks of the instruction just run, applying its
        /// register writes on its last CPU cycle. A WSYNC written then and not met by the end of
        /// the line halts the CPU until the line ends.
        /// </summary>
        public void Run(int cycles)
        {
            if (pendingWrites > 0)
            {
                int beforeWrite = Math.Max(0, cycles - CLOCKS_PER_CPU_CYCLE);
                Clock(beforeWrite);
                cycles -= beforeWrite;
                for (int i = 0; i < pendingWrites; i++)
                    Write(pendingRegister[i], pendingValue[i]);
                pendingWrites = 0;
            }
            Clock(cycles);

            if (wsync && !halted)
            {
                halted = true;
                device.cpu.ChangeState(Device.State.WSYNC);
            }
        }

        private void Clock(int clocks)
        {
            for (int i = 0; i < clocks; i++)
            {
                if (clock >= HORIZONTAL_BLANK)
                    DrawPixel(clock - HORIZONTAL_BLANK);

                if (++clock == CLOCKS_PER_LINE)
                    EndLine();
            }
        }

        private void EndLine()
        {
            clock = 0;
            hmoveBlank = false;
            line++;
            if ((register[VBLANK] & 0x80) == 0)
                chargedLines++;
            UpdateInputLatches();

            if (wsync)
            {
                wsync = false;
                if (halted)
                {
                    halted = false;
                    device.cpu.ChangeState(Device.State.NONE);
                }
            }

            if (line >= MAX_LINES)
                NewFrame();
        }

        private void NewFrame()
        {
            display.Reset();
            line = 0;
        }

        private void DrawPixel(int x)
        {
            int colour = 0;
            if (!hmoveBlank || x >= HMOVE_BLANK)
            {
                bool pf = Playfield(x);
                bool bl = Ball(x);
                bool p0 = Player(P0, x);
                bool p1 = Player(P1, x);
                bool m0 = Missile(M0, x);
                bool m1 = Missile(M1, x);

                if (m0 && p1) collision[CXM0P] |= 0x80;
                if (m0 && p0) collision[CXM0P] |= 0x40;
                if (m1 && p0) collision[CXM1P] |= 0x80;
                if (m1 && p1) collision[CXM1P] |= 0x40;
                if (p0 && pf) collision[CXP0FB] |= 0x80;
                if (p0 && bl) collision[CXP0FB] |= 0x40;
                if (p1 && pf) collision[CXP1FB] |= 0x80;
                if (p1 && bl) collision[CXP1FB] |= 0x40;
                if (m0 && pf) collision[CXM0FB] |= 0x80;
                if (m0 && bl) collision[CXM0FB] |= 0x40;
                if (m1 && pf) collision[CXM1FB] |= 0x80;
                if (m1 && bl) collision[CXM1FB] |= 0x40;
                if (bl && pf) collision[CXBLPF] |= 0x80;
                if (p0 && p1) collision[CXPPMM] |= 0x80;
                if (m0 && m1) collision[CXPPMM] |= 0x40;

                // Score mode colours the playfield's halves as the players; the ball keeps
                // COLUPF. Normally players and missiles are in front of the playfield and ball;
                // CTRLPF bit 2 puts the playfield and ball in front.
                byte field = (register[CTRLPF] & 0x02) != 0 ? register[x < SCREEN_WIDTH / 2 ? COLUP0 : COLUP1] : register[COLUPF];
                byte front = pf ? field : register[COLUPF];
                byte objects = p0 || m0 ? register[COLUP0] : register[COLUP1];
                if ((register[VBLANK] & 0x02) != 0)
                    colour = 0;
                else if ((pf || bl) && (register[CTRLPF] & 0x04) != 0)
                    colour = front >> 1;
                else if (p0 || m0 || p1 || m1)
                    colour = objects >> 1;
                else if (pf || bl)
                    colour = front >> 1;
                else
                    colour = register[COLUBK] >> 1;
            }

            if (line >= top && line < top + height)
                display.activeSurface[(line - top) * SCREEN_WIDTH + x] = display.palette[colour];
        }

        /// <summary>
        /// 20 playfield bits, 4 clocks each, across each half of the line: PF0 bits 4-7, PF1 bits
        /// 7-0, PF2 bits 0-7. The right half repeats them, or mirrors them with CTRLPF bit 0.
        /// </summary>
        private bool Playfield(int x)
        {
            int bit = x / 4;
            if (bit >= 20)
                bit = (register[CTRLPF] & 0x01) != 0 ? 39 - bit : bit - 20;

            if (bit < 4)
                return (register[PF0] & (0x10 << bit)) != 0;
            if (bit < 12)
                return (register[PF1] & (0x80 >> (bit - 4))) != 0;
            return (register[PF2] & (0x01 << (bit - 12))) != 0;
        }

        private int PlayerScale(int player)
        {
            int nusiz = register[NUSIZ0 + player] & 0x07;
            return nusiz == 5 ? 2 : nusiz == 7 ? 4 : 1;
        }

        /// <summary>
        /// Distance of pixel x from the object's position within one of its NUSIZ copies, or -1.
        /// </summary>
        private int CopyOffset(int player, int x, int objectPosition, int width)
        {
            int distance = (x - objectPosition + SCREEN_WIDTH) % SCREEN_WIDTH;
            foreach (int copy in COPIES[register[NUSIZ0 + player] & 0x07])
                if (distance >= copy && distance < copy + width)
                    return distance - copy;
            return -1;
        }

        /// <summary>
        /// Eight graphics bits, bit 7 first (bit 0 first with REFPx bit 3), each 1, 2 or 4 clocks
        /// wide by NUSIZ.
        /// </summary>
        private bool Player(int player, int x)
        {
            byte graphics = (register[VDELP0 + player] & 0x01) != 0 ? oldGraphics[player] : register[GRP0 + player];
            if (graphics == 0)
                return false;
            int scale = PlayerScale(player);
            int offset = CopyOffset(player, x, position[player], 8 * scale);
            if (offset < 0)
                return false;
            int bit = offset / scale;
            return (graphics & ((register[REFP0 + player] & 0x08) != 0 ? 0x01 << bit : 0x80 >> bit)) != 0;
        }

        /// <summary>
        /// A missile is 1, 2, 4 or 8 clocks wide (NUSIZ bits 4-5) and repeats with its player's
        /// copies; it is hidden while ENAMx bit 1 is clear or RESMPx locks it to its player.
        /// </summary>
        private bool Missile(int missile, int x)
        {
            int player = missile - M0;
            if ((register[ENAM0 + player] & 0x02) == 0 || (register[RESMP0 + player] & 0x02) != 0)
                return false;
            int width = 1 << ((register[NUSIZ0 + player] >> 4) & 0x03);
            return CopyOffset(player, x, position[missile], width) >= 0;
        }

        /// <summary>
        /// The ball is 1, 2, 4 or 8 clocks wide (CTRLPF bits 4-5), enabled by ENABL bit 1 or,
        /// under vertical delay, by the old enable.
        /// </summary>
        private bool Ball(int x)
        {
            bool enabled = (register[VDELBL] & 0x01) != 0 ? oldBallEnabled : (register[ENABL] & 0x02) != 0;
            int width = 1 << ((register[CTRLPF] >> 4) & 0x03);
            return enabled && (x - position[BL] + SCREEN_WIDTH) % SCREEN_WIDTH < width;
        }

        /// <summary>
        /// Turns the held paddle directions into positions, one step of the controller's speed a
        /// frame within its range.
        /// </summary>
        public void Update()
        {
            if (device.controller.type != Controller.Type.PADDLE)
                return;
            for (int i = 0; i < paddle.Length; i++)
            {
                if (device.controller.player[i].left && paddle[i] < device.controller.range)
                    paddle[i] += device.controller.speed;
                if (device.controller.player[i].right && paddle[i] > -device.controller.range)
                    paddle[i] -= device.controller.speed;
            }
        }

        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(register);
            snapshot.Write(oldGraphics);
            snapshot.Write(oldBallEnabled);
            for (int i = 0; i < position.Length; i++)
                snapshot.Write(position[i]);
            snapshot.Write(collision);
            snapshot.Write(clock);
            snapshot.Write(line);
            snapshot.Write(wsync);
            snapshot.Write(halted);
            snapshot.Write(hmoveBlank);
            snapshot.Write(inputLatch);
            snapshot.Write(chargedLines);
            for (int i = 0; i < paddle.Length; i++)
                snapshot.Write(paddle[i]);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            snapshot.ReadBytes(register);
            snapshot.ReadBytes(oldGraphics);
            oldBallEnabled = snapshot.ReadBoolean();
            for (int i = 0; i < position.Length; i++)
                position[i] = snapshot.ReadInt();
            snapshot.ReadBytes(collision);
            clock = snapshot.ReadInt();
            line = snapshot.ReadInt();
            wsync = snapshot.ReadBoolean();
            halted = snapshot.ReadBoolean();
            hmoveBlank = snapshot.ReadBoolean();
            snapshot.ReadBools(inputLatch);
            chargedLines = snapshot.ReadInt();
            for (int i = 0; i < paddle.Length; i++)
                paddle[i] = snapshot.ReadInt();
            pendingWrites = 0;
            return true;
        }

        /// <summary>
        /// Page 1 shows the beam, the video registers and the object positions; page 2 the
        /// motion registers, collision latches, input ports and sound registers. A row is marked
        /// changed when it differs from the previous state's TIA.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, Memory checkState, bool firstPage, TIA_1A checkStateTIA)
        {
            TIA_1A old = checkStateTIA;
            int i = 0;
            if (firstPage)
            {
                i = Row(dataBlock, i, "Frame", display.counter.ToString(), old?.display.counter.ToString());
                i = Row(dataBlock, i, "Line", line.ToString(), old?.line.ToString());
                i = Row(dataBlock, i, "Clock", clock.ToString(), old?.clock.ToString());
                i = Row(dataBlock, i, "WSYNC", halted ? "Halted" : "No", old == null ? null : old.halted ? "Halted" : "No");
                dataBlock[i++].Data = null;
                foreach (uint r in new[] { VSYNC, VBLANK, NUSIZ0, NUSIZ1, COLUP0, COLUP1, COLUPF, COLUBK, CTRLPF, REFP0, REFP1, PF0, PF1, PF2 })
                    i = Row(dataBlock, i, WRITE_NAMES[r], RegisterText(r), old?.RegisterText(r));
                dataBlock[i++].Data = null;
                string[] objects = { "P0", "P1", "M0", "M1", "BL" };
                for (int o = 0; o < position.Length; o++)
                    i = Row(dataBlock, i, objects[o] + " position", position[o].ToString(), old?.position[o].ToString());
                dataBlock[i++].Data = null;
                foreach (uint r in new[] { GRP0, GRP1, ENAM0, ENAM1, ENABL, VDELP0, VDELP1, VDELBL, RESMP0, RESMP1 })
                    i = Row(dataBlock, i, WRITE_NAMES[r], RegisterText(r), old?.RegisterText(r));
            }
            else
            {
                foreach (uint r in new[] { HMP0, HMP1, HMM0, HMM1, HMBL })
                    i = Row(dataBlock, i, WRITE_NAMES[r], RegisterText(r), old?.RegisterText(r));
                dataBlock[i++].Data = null;
                for (uint r = CXM0P; r <= INPT5; r++)
                {
                    if (r == INPT0)
                        dataBlock[i++].Data = null;
                    i = Row(dataBlock, i, READ_NAMES[r], ReadRegister(r).ToBinary("11......"), old?.ReadRegister(r).ToBinary("11......"));
                }
                dataBlock[i++].Data = null;
                foreach (uint r in new[] { AUDC0, AUDF0, AUDV0, AUDC1, AUDF1, AUDV1 })
                    i = Row(dataBlock, i, WRITE_NAMES[r], RegisterText(r), old?.RegisterText(r));
            }
            return true;
        }

        private string RegisterText(uint address)
        {
            return "$" + register[address].ToString("X2");
        }

        private static int Row(List<DataValue> dataBlock, int i, string name, string value, string oldValue)
        {
            dataBlock[i].Data = name;
            dataBlock[i].Value = value;
            dataBlock[i].Status = oldValue != null && oldValue != value;
            return i + 1;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
                Disassemble(programCode[i]);
        }

        /// <summary>
        /// Names the TIA register an instruction's operand addresses ($00-$7F): stores name the
        /// write register, other instructions the read register.
        /// </summary>
        private void Disassemble(ProgramLine programLine)
        {
            int address = programLine.Instruction.FindHex(" $");
            if (address < 0 || address >= 0x80)
                return;

            if (programLine.Instruction.StartsWith("ST"))
            {
                if ((address & 0x3F) < WRITE_REGISTERS)
                    programLine.Comment += "; " + WRITE_NAMES[address & 0x3F];
            }
            else if ((address & 0x0F) <= INPT5)
                programLine.Comment += "; " + READ_NAMES[address & 0x0F];
        }
    }
}
