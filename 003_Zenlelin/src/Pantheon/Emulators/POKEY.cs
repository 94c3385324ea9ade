using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// POKEY of the Atari 8-bit computers and the 5200: four audio channels whose dividers are also
    /// the timers (with their IRQs), the polynomial counters behind the noises and RANDOM, the
    /// keyboard (computer keys or the 5200 keypad) with its IRQ, the eight pots, the serial output
    /// and the IRQ status. Reads are answered by writing the register's value into memory at the
    /// address read, writes are taken from memory, as the other chips of the tree do.
    /// </summary>
    public class POKEY
    {
        // Write registers (the low four address bits select them, so they repeat through the range)
        public const uint AUDF1 = 0x00, AUDC1 = 0x01, AUDF2 = 0x02, AUDC2 = 0x03;
        public const uint AUDF3 = 0x04, AUDC3 = 0x05, AUDF4 = 0x06, AUDC4 = 0x07;
        public const uint AUDCTL = 0x08, STIMER = 0x09, SKRES = 0x0A, POTGO = 0x0B;
        public const uint SEROUT = 0x0D, IRQEN = 0x0E, SKCTL = 0x0F;

        // Read registers
        public const uint POT0 = 0x00, ALLPOT = 0x08, KBCODE = 0x09, RANDOM = 0x0A;
        public const uint SERIN = 0x0D, IRQST = 0x0E, SKSTAT = 0x0F;

        private static readonly string[] NAMES = {
            "AUDF1/POT0", "AUDC1/POT1", "AUDF2/POT2", "AUDC2/POT3", "AUDF3/POT4", "AUDC3/POT5", "AUDF4/POT6", "AUDC4/POT7",
            "AUDCTL/ALLPOT", "STIMER/KBCODE", "SKRES/RANDOM", "POTGO", "", "SEROUT/SERIN", "IRQEN/IRQST", "SKCTL/SKSTAT" };

        // IRQEN/IRQST bits. Serial output complete is a plain status, not a latch.
        private const byte IRQ_TIMER1 = 0x01, IRQ_TIMER2 = 0x02, IRQ_TIMER4 = 0x04, IRQ_SEROUT_DONE = 0x08;
        private const byte IRQ_SEROUT_NEEDED = 0x10, IRQ_KEY = 0x40;

        // AUDCTL bits
        private const byte AUDCTL_POLY9 = 0x80, AUDCTL_CH1_FAST = 0x40, AUDCTL_CH3_FAST = 0x20;
        private const byte AUDCTL_JOIN12 = 0x10, AUDCTL_JOIN34 = 0x08, AUDCTL_15KHZ = 0x01;

        /// <summary>
        /// The dividers count the 1.79 MHz machine clock, or the 64 kHz or 15 kHz clocks made from
        /// it by dividing by 28 and 114. A divider of N underflows every N+1 base clocks; on the
        /// machine clock every N+4 cycles, or N+7 for a joined pair.
        /// </summary>
        private const float CPU_CLOCK = 1789790;
        private const int CYCLES_64KHZ = 28;
        private const int CYCLES_15KHZ = 114;
        private const int SAMPLE_RATE = 22050;

        // The pots count one step a line (or a cycle in fast scan) up to 228.
        private const int POT_MAX = 228;
        private const int POT_CENTRE = 114;

        // Keyboard: the Atari key codes, with bit 6 for Shift and bit 7 for Control; the 5200
        // keypad puts its key in bits 1-4.
        private const byte KEY_HELP = 0x11, KEY_INVERSE = 0x27;
        private const byte KEY_SHIFT = 0x40, KEY_CONTROL = 0x80;
        private const int NO_KEY = -1, MODIFIER = -2;

        // One period of a channel's output per distortion (AUDC bits 7-5), one entry per divider
        // underflow; the 5-bit counter gates the others where it takes part.
        private static readonly bool[] CONSTANT = { true };
        private static readonly bool[] PURE = { true, false };
        private static readonly bool[] POLY4 = CreatePoly(4, 1, 15);
        private static readonly bool[] POLY5 = CreatePoly(5, 2, 31);
        private static readonly bool[] POLY9 = CreatePoly(9, 4, 511);
        private static readonly bool[] POLY17 = CreatePoly(17, 5, 131071);
        private static readonly bool[] POLY5_PURE = CreateGated(null, 62);
        private static readonly bool[] POLY5_POLY4 = CreateGated(POLY4, 31 * 15);
        private static readonly bool[] POLY5_POLY9 = CreateGated(POLY9, 31 * 511);
        private static readonly bool[] POLY5_POLY17 = CreateGated(POLY17, 131071);

        public Device device;
        public Memory memory;
        public Sound sound;
        public uint memoryLocation;
        public uint memoryAmount;

        private byte[] audf = new byte[4];
        private byte[] audc = new byte[4];
        private byte audctl;
        private int[] counter = new int[4];
        private byte irqEnable;
        private byte irqStatus;
        private byte skctl;
        private byte skstat = 0xFF;
        private byte kbcode = 0xFF;
        private bool keyDown;
        private bool shiftDown;
        private bool helpWasPressed, inverseWasPressed;
        private bool[] optionWasPressed = new bool[5];

        private uint poly17 = 0x1FFFF;
        private uint poly9 = 0x1FF;
        private long cycleCount;
        private long polyCycle;

        private byte[] pot = new byte[8];
        private int[] potTarget = new int[8];
        private int[] paddle = new int[8];
        private byte allpot;
        private int potCounter;
        private int potCycles;

        private bool serialShifting;
        private bool serialPending;
        private int serialCycles;

        public POKEY(Device device, uint memoryLocation, uint memoryAmount)
        {
            this.device = device;
            memory = device.memory;
            this.memoryLocation = memoryLocation;
            this.memoryAmount = memoryAmount;

            // Four channels and, as channel 4, the console speaker that GTIA's CONSOL drives.
            float volume = 1;
            if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))
                volume = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume");
            sound = new Sound(5, SAMPLE_RATE, 0.5f * volume);
            device.sound = sound;

            for (int i = 0; i < 8; i++)
            {
                pot[i] = POT_MAX;
                potTarget[i] = POT_MAX;
            }
        }

        /// <summary>
        /// A shift register of the given length, seeded with ones, shifting right with the XOR of
        /// bit 0 and bit tap fed in at the top; its output is bit 0. Each tap gives the longest
        /// sequence for its length.
        /// </summary>
        private static bool[] CreatePoly(int bits, int tap, int length)
        {
            bool[] pattern = new bool[length];
            uint s = (1u << bits) - 1;
            for (int i = 0; i < length; i++)
            {
                pattern[i] = (s & 1) == 1;
                s = (s >> 1) | ((((s >> tap) ^ s) & 1) << (bits - 1));
            }
            return pattern;
        }

        /// <summary>
        /// The output takes a new value only on the steps where the 5-bit counter's output is 1:
        /// the other counter's bit, or (with none) its own inverse for a gated square wave.
        /// </summary>
        private static bool[] CreateGated(bool[] source, int length)
        {
            bool[] pattern = new bool[length];
            bool output = false;
            for (int i = 0; i < length; i++)
            {
                if (POLY5[i % POLY5.Length])
                    output = source == null ? !output : source[i % source.Length];
                pattern[i] = output;
            }
            return pattern;
        }

        public void Memory_Reading(uint location)
        {
            if (location < memoryLocation || location >= memoryLocation + memoryAmount)
                return;

            uint register = (location - memoryLocation) & 0x0F;
            switch (register)
            {
                case ALLPOT:
                    memory.WriteByte(location, allpot);
                    break;
                case KBCODE:
                    memory.WriteByte(location, kbcode);
                    break;
                case RANDOM:
                    memory.WriteByte(location, Random());
                    break;
                case 0x0B:
                case 0x0C:
                    memory.WriteByte(location, 0xFF);
                    break;
                case SERIN:
                    // Nothing sends to the serial port: the machine answers SIO calls itself.
                    memory.WriteByte(location, 0xFF);
                    break;
                case IRQST:
                    // Active low: a pending interrupt reads 0.
                    memory.WriteByte(location, (byte)~(irqStatus | (serialShifting ? 0 : IRQ_SEROUT_DONE)));
                    break;
                case SKSTAT:
                    byte status = skstat;
                    if (keyDown)
                        status &= 0xFB;
                    if (shiftDown || (device is Atari_5200 && device.controller.player[0].button2))
                        status &= 0xF7;
                    memory.WriteByte(location, status);
                    break;
                default:
                    // POT0-7 read the count the scan reached, and the counter while it still runs.
                    memory.WriteByte(location, (allpot & (1 << (int)register)) != 0 ? (byte)potCounter : pot[register]);
                    break;
            }
        }

        public void Memory_Writing(uint location)
        {
            if (location < memoryLocation || location >= memoryLocation + memoryAmount)
                return;

            byte value = memory.ReadByte(location);
            uint register = (location - memoryLocation) & 0x0F;
            switch (register)
            {
                case AUDF1:
                case AUDF2:
                case AUDF3:
                case AUDF4:
                    audf[register / 2] = value;
                    UpdateSound();
                    break;
                case AUDC1:
                case AUDC2:
                case AUDC3:
                case AUDC4:
                    audc[register / 2] = value;
                    UpdateSound();
                    break;
                case AUDCTL:
                    audctl = value;
                    UpdateSound();
                    break;
                case STIMER:
                    // All dividers restart from their full count.
                    for (int ch = 0; ch < 4; ch++)
                        counter[ch] = Period(ch);
                    break;
                case SKRES:
                    // Clears the latched serial and keyboard errors (bits 7-5 of SKSTAT).
                    skstat |= 0xE0;
                    break;
                case POTGO:
                    potCounter = 0;
                    potCycles = 0;
                    allpot = 0xFF;
                    break;
                case SEROUT:
                    // The byte goes to the shift register at once if it is idle, or waits there;
                    // either way the buffer is free again when the shift register takes it.
                    if (serialShifting)
                        serialPending = true;
                    else
                    {
                        serialShifting = true;
                        serialCycles = SerialByteCycles();
                        Latch(IRQ_SEROUT_NEEDED);
                    }
                    break;
                case IRQEN:
                    // Disabling an interrupt also clears its status.
                    irqEnable = value;
                    irqStatus &= value;
                    break;
                case SKCTL:
                    Random();
                    skctl = value;
                    // Bits 0-1 clear hold the polynomial counters at their start (init mode).
                    if ((skctl & 0x03) == 0)
                    {
                        poly17 = 0x1FFFF;
                        poly9 = 0x1FF;
                    }
                    polyCycle = cycleCount;
                    break;
            }
        }

        /// <summary>
        /// The divider period of a channel in machine cycles. The upper channel of a joined pair
        /// counts the pair's 16-bit value at the lower channel's clock.
        /// </summary>
        private int Period(int ch)
        {
            bool joined = ch == 1 && (audctl & AUDCTL_JOIN12) != 0 || ch == 3 && (audctl & AUDCTL_JOIN34) != 0;
            int clockChannel = joined ? ch - 1 : ch;
            bool fast = clockChannel == 0 && (audctl & AUDCTL_CH1_FAST) != 0 || clockChannel == 2 && (audctl & AUDCTL_CH3_FAST) != 0;
            int divider = joined ? audf[ch] * 256 + audf[ch - 1] : audf[ch];
            if (fast)
                return divider + (joined ? 7 : 4);
            return (divider + 1) * ((audctl & AUDCTL_15KHZ) != 0 ? CYCLES_15KHZ : CYCLES_64KHZ);
        }

        /// <summary>
        /// Ten bits (start, eight data, stop), each two periods of channel 4, the usual transmit
        /// clock.
        /// </summary>
        private int SerialByteCycles()
        {
            return 20 * Period(3);
        }

        /// <summary>
        /// Sends each channel's underflow rate, volume and output pattern to the sound events.
        /// </summary>
        private void UpdateSound()
        {
            double time = device.GetCurrentTimeMS();
            for (int ch = 0; ch < 4; ch++)
            {
                bool[] pattern;
                if ((audc[ch] & 0x10) != 0)
                    pattern = CONSTANT;
                else
                    switch (audc[ch] >> 5)
                    {
                        case 0: pattern = (audctl & AUDCTL_POLY9) != 0 ? POLY5_POLY9 : POLY5_POLY17; break;
                        case 2: pattern = POLY5_POLY4; break;
                        case 4: pattern = (audctl & AUDCTL_POLY9) != 0 ? POLY9 : POLY17; break;
                        case 6: pattern = POLY4; break;
                        case 1:
                        case 3: pattern = POLY5_PURE; break;
                        default: pattern = PURE; break;
                    }
                sound.AddEvent(ch, time, SoundEvent.Target.PATTERN, pattern);
                sound.AddEvent(ch, time, SoundEvent.Target.FREQUENCY, CPU_CLOCK / Period(ch));
                sound.AddEvent(ch, time, SoundEvent.Target.VOLUME, (audc[ch] & 0x0F) / 15f);
            }
        }

        /// <summary>
        /// RANDOM is the top eight bits of the 17-bit counter (or of the 9-bit one when AUDCTL
        /// bit 7 is set), which steps once a machine cycle unless SKCTL holds it in init mode.
        /// </summary>
        private byte Random()
        {
            if ((skctl & 0x03) == 0)
                return 0xFF;
            long steps = cycleCount - polyCycle;
            polyCycle = cycleCount;
            for (long i = steps % 131071; i > 0; i--)
                poly17 = (poly17 >> 1) | ((((poly17 >> 5) ^ poly17) & 1) << 16);
            for (long i = steps % 511; i > 0; i--)
                poly9 = (poly9 >> 1) | ((((poly9 >> 4) ^ poly9) & 1) << 8);
            return (audctl & AUDCTL_POLY9) != 0 ? (byte)(poly9 >> 1) : (byte)(poly17 >> 9);
        }

        /// <summary>
        /// An interrupt's status latches only while IRQEN enables it.
        /// </summary>
        private void Latch(byte irq)
        {
            irqStatus |= (byte)(irq & irqEnable);
        }

        /// <summary>
        /// Once a frame: the keyboard (the computer's keys, or the 5200 keypad and its buttons)
        /// and the positions the pots will measure.
        /// </summary>
        public void Update()
        {
            int code = NO_KEY;
            bool held = false;
            bool control = false;
            shiftDown = false;
            Keyboard keyboard = device.keyboard;
            for (int i = 0; i < keyboard.keyList.Length; i++)
            {
                int status = keyboard.keyStatus[i];
                int key = KeyCode(keyboard.keyList[i]);
                bool down = status == Keyboard.KEY_PRESSED || status == Keyboard.KEY_DOWN;
                if (key == MODIFIER)
                {
                    if (down && (keyboard.keyList[i] == Keys.LeftShift || keyboard.keyList[i] == Keys.RightShift))
                        shiftDown = true;
                    else if (down)
                        control = true;
                }
                else if (key != NO_KEY && status == Keyboard.KEY_PRESSED)
                    code = key;
                else if (key != NO_KEY && status == Keyboard.KEY_DOWN)
                    held = true;
                if (status == Keyboard.KEY_PRESSED)
                    keyboard.keyStatus[i] = Keyboard.KEY_DOWN;
                else if (status == Keyboard.KEY_RELEASED)
                    keyboard.keyStatus[i] = Keyboard.KEY_UP;
            }

            if (device is Atari_8BIT a8)
            {
                code = OptionKey(a8.help, ref helpWasPressed, KEY_HELP, code, ref held);
                code = OptionKey(a8.inverse, ref inverseWasPressed, KEY_INVERSE, code, ref held);
            }
            else if (device is Atari_5200 a5200)
            {
                // The keypad: Start, Pause, Reset, * and # beside the digits.
                Option[] options = { a5200.start, a5200.pause, a5200.reset, a5200.padAstx, a5200.padHash };
                byte[] keys = { 0x0C, 0x08, 0x04, 0x03, 0x01 };
                for (int i = 0; i < options.Length; i++)
                    code = OptionKey(options[i], ref optionWasPressed[i], (byte)(keys[i] << 1), code, ref held);
            }

            keyDown = held || code != NO_KEY;
            if (code != NO_KEY && (skctl & 0x02) != 0)
            {
                kbcode = (byte)(code | (shiftDown && device is Atari_8BIT ? KEY_SHIFT : 0) | (control ? KEY_CONTROL : 0));
                // A key arriving while the last one's interrupt is still pending is an overrun.
                if ((irqStatus & IRQ_KEY) != 0)
                    skstat &= 0xBF;
                Latch(IRQ_KEY);
            }

            UpdatePots();
        }

        private static int OptionKey(Option option, ref bool wasPressed, byte key, int code, ref bool held)
        {
            if (option == null)
                return code;
            bool pressed = option.Pressed;
            if (pressed && !wasPressed)
                code = key;
            else if (pressed)
                held = true;
            wasPressed = pressed;
            return code;
        }

        /// <summary>
        /// The key code of a host key: on the 5200 the keypad digits, on the computers the Atari
        /// keyboard (symbols by their unshifted keys).
        /// </summary>
        private int KeyCode(Keys key)
        {
            if (device is Atari_5200)
            {
                // Keypad rows from the bottom: #, 0, *, Reset, then 9-7, Pause, 6-4, Start, 3-1.
                switch (key)
                {
                    case Keys.D0: return 0x02 << 1;
                    case Keys.D1: return 0x0F << 1;
                    case Keys.D2: return 0x0E << 1;
                    case Keys.D3: return 0x0D << 1;
                    case Keys.D4: return 0x0B << 1;
                    case Keys.D5: return 0x0A << 1;
                    case Keys.D6: return 0x09 << 1;
                    case Keys.D7: return 0x07 << 1;
                    case Keys.D8: return 0x06 << 1;
                    case Keys.D9: return 0x05 << 1;
                }
                return NO_KEY;
            }
            switch (key)
            {
                case Keys.D0: return 0x32;
                case Keys.D1: return 0x1F;
                case Keys.D2: return 0x1E;
                case Keys.D3: return 0x1A;
                case Keys.D4: return 0x18;
                case Keys.D5: return 0x1D;
                case Keys.D6: return 0x1B;
                case Keys.D7: return 0x33;
                case Keys.D8: return 0x35;
                case Keys.D9: return 0x30;
                case Keys.A: return 0x3F;
                case Keys.B: return 0x15;
                case Keys.C: return 0x12;
                case Keys.D: return 0x3A;
                case Keys.E: return 0x2A;
                case Keys.F: return 0x38;
                case Keys.G: return 0x3D;
                case Keys.H: return 0x39;
                case Keys.I: return 0x0D;
                case Keys.J: return 0x01;
                case Keys.K: return 0x05;
                case Keys.L: return 0x00;
                case Keys.M: return 0x25;
                case Keys.N: return 0x23;
                case Keys.O: return 0x08;
                case Keys.P: return 0x0A;
                case Keys.Q: return 0x2F;
                case Keys.R: return 0x28;
                case Keys.S: return 0x3E;
                case Keys.T: return 0x2D;
                case Keys.U: return 0x0B;
                case Keys.V: return 0x10;
                case Keys.W: return 0x2E;
                case Keys.X: return 0x16;
                case Keys.Y: return 0x2B;
                case Keys.Z: return 0x17;
                case Keys.OemMinus: return 0x0E;
                case Keys.OemPlus: return 0x0F;
                case Keys.OemOpenBrackets: return 0x36;  // <
                case Keys.OemCloseBrackets: return 0x37; // >
                case Keys.OemSemicolon: return 0x02;
                case Keys.OemQuotes: return 0x06;        // +
                case Keys.OemPipe: return 0x07;          // *
                case Keys.OemComma: return 0x20;
                case Keys.OemPeriod: return 0x22;
                case Keys.OemQuestion: return 0x26;      // /
                case Keys.CapsLock: return 0x3C;
                case Keys.Enter: return 0x0C;
                case Keys.Escape: return 0x1C;
                case Keys.Tab: return 0x2C;
                case Keys.Space: return 0x21;
                case Keys.Back: return 0x34;
                case Keys.LeftControl:
                case Keys.RightControl:
                case Keys.LeftShift:
                case Keys.RightShift: return MODIFIER;
            }
            return NO_KEY;
        }

        /// <summary>
        /// The computers' paddles turn by speed each frame within their range (left raises the
        /// count); the 5200 sticks put each controller's x and y on a pair of pots, centred at 114
        /// and pushed by their range (or fully), and a trackball's deflection grows by its speed
        /// while rolled and springs back when let go.
        /// </summary>
        private void UpdatePots()
        {
            Controller controller = device.controller;
            for (int i = 0; i < 4; i++)
            {
                Controller.Commands player = controller.player[i];
                if (device is Atari_5200 && controller.type != Controller.Type.PADDLE)
                {
                    int reach = controller.range > 0 ? controller.range : POT_CENTRE - 1;
                    int x = (player.right ? 1 : 0) - (player.left ? 1 : 0);
                    int y = (player.down ? 1 : 0) - (player.up ? 1 : 0);
                    if (controller.type == Controller.Type.TRACKBALL)
                    {
                        paddle[2 * i] = x == 0 ? 0 : Math.Clamp(paddle[2 * i] + x * controller.speed, -reach, reach);
                        paddle[2 * i + 1] = y == 0 ? 0 : Math.Clamp(paddle[2 * i + 1] + y * controller.speed, -reach, reach);
                    }
                    else
                    {
                        paddle[2 * i] = x * reach;
                        paddle[2 * i + 1] = y * reach;
                    }
                    potTarget[2 * i] = POT_CENTRE + paddle[2 * i];
                    potTarget[2 * i + 1] = POT_CENTRE + paddle[2 * i + 1];
                }
                else if (controller.type == Controller.Type.PADDLE)
                {
                    if (player.left && paddle[i] < controller.range)
                        paddle[i] += controller.speed;
                    if (player.right && paddle[i] > -controller.range)
                        paddle[i] -= controller.speed;
                    potTarget[i] = Math.Clamp(POT_CENTRE + paddle[i], 1, POT_MAX);
                }
            }
        }

        /// <summary>
        /// Advances the dividers (timer IRQs on channels 1, 2 and 4), the pot scan and the serial
        /// output by the machine cycles just spent, then holds the IRQ line while an enabled
        /// interrupt is pending.
        /// </summary>
        public void Run(int cycles)
        {
            cycleCount += cycles;
            bool init = (skctl & 0x03) == 0;
            for (int ch = 0; ch < 4; ch++)
            {
                // The lower channel of a joined pair is part of the upper one's count, and in init
                // mode only the machine-clock dividers run.
                if (ch == 0 && (audctl & AUDCTL_JOIN12) != 0 || ch == 2 && (audctl & AUDCTL_JOIN34) != 0)
                    continue;
                int clockChannel = ch == 1 && (audctl & AUDCTL_JOIN12) != 0 || ch == 3 && (audctl & AUDCTL_JOIN34) != 0 ? ch - 1 : ch;
                bool fast = clockChannel == 0 && (audctl & AUDCTL_CH1_FAST) != 0 || clockChannel == 2 && (audctl & AUDCTL_CH3_FAST) != 0;
                if (init && !fast)
                    continue;
                counter[ch] -= cycles;
                if (counter[ch] <= 0)
                {
                    int period = Period(ch);
                    counter[ch] += period * (1 + -counter[ch] / period);
                    if (ch != 2)
                        Latch(ch == 3 ? IRQ_TIMER4 : (ch == 0 ? IRQ_TIMER1 : IRQ_TIMER2));
                }
            }

            if (allpot != 0)
            {
                potCycles += cycles;
                int step = (skctl & 0x04) != 0 ? 1 : CYCLES_15KHZ;
                while (potCycles >= step && allpot != 0)
                {
                    potCycles -= step;
                    potCounter++;
                    for (int i = 0; i < 8; i++)
                        if ((allpot & (1 << i)) != 0 && (potCounter >= potTarget[i] || potCounter >= POT_MAX))
                        {
                            pot[i] = (byte)potCounter;
                            allpot &= (byte)~(1 << i);
                        }
                }
            }

            if (serialShifting)
            {
                serialCycles -= cycles;
                if (serialCycles <= 0)
                {
                    if (serialPending)
                    {
                        serialPending = false;
                        serialCycles += SerialByteCycles();
                        Latch(IRQ_SEROUT_NEEDED);
                    }
                    else
                        serialShifting = false;
                }
            }

            if ((irqStatus & irqEnable) != 0 || !serialShifting && (irqEnable & IRQ_SEROUT_DONE) != 0)
                device.cpu.ChangeState(CPU.IRQ_MASKABLE);
        }

        /// <summary>
        /// The write order here is the read order of SetSnapshot.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(audf);
            snapshot.Write(audc);
            snapshot.Write(audctl);
            for (int ch = 0; ch < 4; ch++)
                snapshot.Write(counter[ch]);
            snapshot.Write(irqEnable);
            snapshot.Write(irqStatus);
            snapshot.Write(skctl);
            snapshot.Write(skstat);
            snapshot.Write(kbcode);
            snapshot.Write(keyDown);
            snapshot.Write(poly17);
            snapshot.Write(poly9);
            snapshot.Write(cycleCount);
            snapshot.Write(polyCycle);
            snapshot.Write(pot);
            snapshot.Write(allpot);
            snapshot.Write(potCounter);
            snapshot.Write(potCycles);
            snapshot.Write(serialShifting);
            snapshot.Write(serialPending);
            snapshot.Write(serialCycles);
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            snapshot.ReadBytes(audf);
            snapshot.ReadBytes(audc);
            audctl = snapshot.ReadByte();
            for (int ch = 0; ch < 4; ch++)
                counter[ch] = snapshot.ReadInt();
            irqEnable = snapshot.ReadByte();
            irqStatus = snapshot.ReadByte();
            skctl = snapshot.ReadByte();
            skstat = snapshot.ReadByte();
            kbcode = snapshot.ReadByte();
            keyDown = snapshot.ReadBoolean();
            poly17 = snapshot.ReadUInt();
            poly9 = snapshot.ReadUInt();
            cycleCount = snapshot.ReadLong();
            polyCycle = snapshot.ReadLong();
            snapshot.ReadBytes(pot);
            allpot = snapshot.ReadByte();
            potCounter = snapshot.ReadInt();
            potCycles = snapshot.ReadInt();
            serialShifting = snapshot.ReadBoolean();
            serialPending = snapshot.ReadBoolean();
            serialCycles = snapshot.ReadInt();
            return true;
        }

        /// <summary>
        /// Rows 0 to 15; on the computers the PIA's rows follow from row 24.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, POKEY checkState)
        {
            int i = 0;
            dataBlock[i].Data = "IRQ enabled";
            dataBlock[i].Value = Text.ToBinary(irqEnable);
            dataBlock[i].Status = checkState != null && irqEnable != checkState.irqEnable;

            dataBlock[++i].Data = "IRQ status";
            dataBlock[i].Value = Text.ToBinary(irqStatus);
            dataBlock[i].Status = checkState != null && irqStatus != checkState.irqStatus;

            dataBlock[++i].Data = null;
            dataBlock[++i].Data = "Sound";
            dataBlock[i].Status = true;
            for (int ch = 0; ch < 4; ch++)
            {
                dataBlock[++i].Data = "Channel " + (ch + 1);
                dataBlock[i].Value = "$" + audf[ch].ToString("X2") + " $" + audc[ch].ToString("X2");
                dataBlock[i].Status = checkState != null && (audf[ch] != checkState.audf[ch] || audc[ch] != checkState.audc[ch]);
            }
            dataBlock[++i].Data = "AUDCTL";
            dataBlock[i].Value = Text.ToBinary(audctl);
            dataBlock[i].Status = checkState != null && audctl != checkState.audctl;

            dataBlock[++i].Data = null;
            dataBlock[++i].Data = "SKCTL";
            dataBlock[i].Value = Text.ToBinary(skctl);
            dataBlock[i].Status = checkState != null && skctl != checkState.skctl;

            dataBlock[++i].Data = "KBCODE";
            dataBlock[i].Value = "$" + kbcode.ToString("X2") + (keyDown ? " (down)" : "");
            dataBlock[i].Status = checkState != null && (kbcode != checkState.kbcode || keyDown != checkState.keyDown);

            dataBlock[++i].Data = "ALLPOT";
            dataBlock[i].Value = Text.ToBinary(allpot);
            dataBlock[i].Status = checkState != null && allpot != checkState.allpot;

            dataBlock[++i].Data = "Serial out";
            dataBlock[i].Value = serialShifting ? "Busy" : "Idle";
            dataBlock[i].Status = checkState != null && serialShifting != checkState.serialShifting;
            return true;
        }

        public void Disassemble(List<ProgramLine> programCode)
        {
            for (int i = 0; i < programCode.Count; i++)
            {
                ProgramLine line = programCode[i];
                uint location = (uint)Text.FindHex(line.Instruction, " $");
                if (location >= memoryLocation && location < memoryLocation + memoryAmount && NAMES[(location - memoryLocation) & 0x0F] != "")
                    line.Comment += "; POKEY-" + NAMES[(location - memoryLocation) & 0x0F];
            }
        }
    }
}
