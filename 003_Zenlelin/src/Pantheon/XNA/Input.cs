/*
 * Polls the keyboard, the mouse and up to four gamepads, and answers held, was-held, pressed and
 * released queries by comparing a saved previous snapshot with the current one. Each Update
 * overload first moves the new snapshots into the old fields and then reads fresh ones.
 * Update(int) also compares the two snapshots, calls event methods on the owning XNADeviceControl
 * and runs timed gamepad vibration. A second keyboard path reads the raw Win32 key-state table
 * through GetKeyboardState and looks keys up in it, partly through MapVirtualKey. The static
 * KeyName and KeyFromName convert keys to short display labels and back. Edge queries return false
 * until an update sets controlsStateSet.
 */
using Microsoft.Xna.Framework;using Microsoft.Xna.Framework.Input;using System;using System.Runtime.InteropServices;

namespace Pantheon.XNA
{
    /// <summary>
    /// Holds two snapshots of every device, the previous one and the latest one. Callers run one
    /// Update overload per frame before querying. Every query made between two updates sees the
    /// same pair, so a press or release is reported for exactly one frame, however many times it is
    /// asked.
    /// </summary>
    public class Input
    {
        /// <summary>
        /// Win32 call that fills a 256-byte array, one byte per virtual-key code. Bit 0x80 of a
        /// byte is set while that key is down, and bit 0x01 holds its toggle state. The array must
        /// have at least 256 elements, which newScanKeyboardState has.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern int GetKeyboardState(byte[] keystate);

        /// <summary>
        /// Win32 key-code translation. GetScanKeyState always passes map type 1, which turns a
        /// hardware scan code into the virtual-key code that the active layout assigns to that
        /// physical key; 0 comes back when there is no translation. With CharSet.Auto and no
        /// ExactSpelling, the runtime binds the wide-character export on Unicode systems.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern int MapVirtualKey(int uCode, int uMapType);

        /// <summary>
        /// Numbers for the gamepad inputs that this class treats as buttons. Update(int) walks the
        /// values 1 through 14 and relies on A to DPAD_DOWN filling exactly that range, with the
        /// two triggers (7 and 8) falling through its switch. Values 15 to 22 turn the sign of each
        /// stick axis into a virtual button. The switches below read TH1 from the left stick and
        /// TH2 from the right stick.
        /// </summary>
        public enum GamePadKeys
        {
            None = 0x0,
            A = 0x1,
            B = 0x2,
            X = 0x3,
            Y = 0x4,
            START = 0x5,
            BACK = 0x6,
            LEFT_TRIGGER = 0x7,
            RIGTH_TRIGGER = 0x8,
            LEFT_SHOULDER = 0x9,
            RIGHT_SHOULDER = 0xA,
            DPAD_LEFT = 0xB,
            DPAD_RIGHT = 0xC,
            DPAD_UP = 0xD,
            DPAD_DOWN = 0xE,
            TH1_LEFT = 0xF,
            TH1_RIGHT = 0x10,
            TH1_UP = 0x11,
            TH1_DOWN = 0x12,
            TH2_LEFT = 0x13,
            TH2_RIGHT = 0x14,
            TH2_UP = 0x15,
            TH2_DOWN = 0x16
        }

        /// <summary>
        /// Used as a switch key by the mouse queries. A value outside 0 to 2, which a cast can
        /// produce, reads as not pressed.
        /// </summary>
        public enum MouseButton
        {
            LEFT = 0,
            MIDDLE = 1,
            RIGHT = 2
        }

        /// <summary>
        /// False until an Update overload has taken a reading, and false again after Reset. While
        /// it is false, every Pressed and Released query returns false. Update(int) treats false as
        /// a first frame: it only fills the new snapshots and sets the flag, so its next call has a
        /// real previous state to compare against.
        /// </summary>
        protected bool controlsStateSet;

        /// <summary>
        /// Receives every event that Update(int) raises and supplies the viewport size used to
        /// decide whether the cursor is inside the drawing area. Only Update(int) dereferences it;
        /// Update() and the queries never touch it.
        /// </summary>
        public XNADeviceControl owner;

        /// <summary>
        /// Keyboard snapshot from the previous update. KeyboardState is a struct, so assigning
        /// newKeyboardState to it copies the value rather than sharing it.
        /// </summary>
        protected KeyboardState oldKeyboardState;

        /// <summary>
        /// Keyboard snapshot from the latest update, read by IsKeyDown, IsKeyUp, KeyDown and the
        /// edge queries.
        /// </summary>
        protected KeyboardState newKeyboardState;

        /// <summary>
        /// Previous raw key-state table. It stays a separate array from newScanKeyboardState and
        /// receives an element copy at the start of each Update(), because GetKeyboardState
        /// overwrites newScanKeyboardState in place.
        /// </summary>
        protected byte[] oldScanKeyboardState = new byte[256];

        /// <summary>
        /// Raw key-state table that GetKeyboardState writes, and only Update() calls it. It holds
        /// 256 entries, one per virtual-key code, and bit 0x80 means down.
        /// </summary>
        protected byte[] newScanKeyboardState = new byte[256];

        /// <summary>
        /// Mouse snapshot from the previous frame. Its position and wheel value are the base for
        /// the deltas in MouseWheelMoved and Update(int).
        /// </summary>
        protected MouseState oldMouseState;

        /// <summary>
        /// Latest mouse snapshot. Its X and Y are not clamped, which is why Update(int) checks them
        /// against the viewport before reporting presses.
        /// </summary>
        protected MouseState newMouseState;

        /// <summary>
        /// Previous gamepad snapshots, one per slot 0 to 3. The update loops copy every slot from
        /// newGamePadState before any pad is read again, so old and new of one slot refer to the
        /// same compacted position.
        /// </summary>
        protected GamePadState[] oldGamePadState = new GamePadState[4];

        /// <summary>
        /// Latest gamepad snapshots. The update loops write connected pads into the lowest free
        /// slot, so a slot number counts connected pads found so far rather than naming the player
        /// index. Any index outside 0 to 3 passed to a query throws IndexOutOfRangeException.
        /// </summary>
        protected GamePadState[] newGamePadState = new GamePadState[4];

        /// <summary>
        /// Remaining timed-vibration time per slot, in the same unit as the elapsedMilliseconds
        /// passed to Update(int). SetVibration only ever raises it; the countdown in Update(int)
        /// lowers it and sets it back to 0 when it runs out.
        /// </summary>
        protected float[] vibrationDuration = new float[4];

        /// <summary>
        /// Strongest left-motor level requested for a slot since its vibration last ran out. While
        /// this level or the right one is above 0, Update(int) reapplies both every frame.
        /// </summary>
        protected float[] vibrationLeftMotor = new float[4];

        /// <summary>
        /// Strongest right-motor level requested for a slot. It is kept and cleared together with
        /// vibrationLeftMotor.
        /// </summary>
        protected float[] vibrationRightMotor = new float[4];

        /// <summary>
        /// Stores only the owner. Until an Update overload runs, all snapshots are default structs,
        /// which report every key and button as released and every gamepad as not connected.
        /// </summary>
        public Input(XNADeviceControl owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Maps a key to a short upper-case label: the letter, digit or symbol, or an abbreviation.
        /// Keys.None gives the empty string. A key with no case falls to default, which writes the
        /// numeric enum value in decimal, so such a key appears as a number that KeyFromName parses
        /// back.
        /// </summary>
        public static string KeyName(Keys key)
        {
            switch (key)
            {
                // The empty label belongs to None, and KeyFromName turns an empty string back into
                // None.
                case Keys.None:
                    return "";
                case Keys.A:
                    return "A";
                case Keys.Add:
                    return "+";
                case Keys.Apps:
                    return "APPS";
                case Keys.Attn:
                    return "ATTN";
                case Keys.B:
                    return "B";
                case Keys.Back:
                    return "BCKSPC";
                case Keys.BrowserBack:
                    return "BR-BCK";
                case Keys.BrowserFavorites:
                    return "BR-FVR";
                case Keys.BrowserForward:
                    return "BR-FWR";
                case Keys.BrowserHome:
                    return "BR-HOME";
                case Keys.BrowserRefresh:
                    return "BR-RFR";
                case Keys.BrowserSearch:
                    return "BR-SRC";
                case Keys.BrowserStop:
                    return "BR-STOP";
                case Keys.C:
                    return "C";
                case Keys.CapsLock:
                    return "CPSLCK";
                case Keys.D:
                    return "D";
                // Top-row digits are labelled with the bare digit, while numeric keypad digits
                // carry the NUM prefix. A label such as "0" therefore always means the top-row
                // key.
                case Keys.D0:
                    return "0";
                case Keys.D1:
                    return "1";
                case Keys.D2:
                    return "2";
                case Keys.D3:
                    return "3";
                case Keys.D4:
                    return "4";
                case Keys.D5:
                    return "5";
                case Keys.D6:
                    return "6";
                case Keys.D7:
                    return "7";
                case Keys.D8:
                    return "8";
                case Keys.D9:
                    return "9";
                // Some labels are shared: "." for Decimal and OemPeriod, "/" for Divide and
                // OemBackslash, "+" for Add and OemPlus, and "-" for OemMinus and Subtract. For
                // each of these, KeyFromName returns the key whose test comes first.
                case Keys.Decimal:
                    return ".";
                case Keys.Delete:
                    return "DELETE";
                case Keys.Divide:
                    return "/";
                case Keys.Down:
                    return "DOWN";
                case Keys.E:
                    return "E";
                case Keys.End:
                    return "END";
                case Keys.Enter:
                    return "ENTER";
                case Keys.EraseEof:
                    return "ERASE";
                case Keys.Escape:
                    return "ESCAPE";
                case Keys.Execute:
                    return "EXEC";
                case Keys.Exsel:
                    return "EXSEL";
                case Keys.F:
                    return "F";
                case Keys.F1:
                    return "F1";
                case Keys.F2:
                    return "F2";
                case Keys.F3:
                    return "F3";
                case Keys.F4:
                    return "F4";
                case Keys.F5:
                    return "F5";
                case Keys.F6:
                    return "F6";
                case Keys.F7:
                    return "F7";
                case Keys.F8:
                    return "F8";
                case Keys.F9:
                    return "F9";
                case Keys.F10:
                    return "F10";
                case Keys.F11:
                    return "F11";
                case Keys.F12:
                    return "F12";
                case Keys.F13:
                    return "F13";
                case Keys.F14:
                    return "F14";
                case Keys.F15:
                    return "F15";
                case Keys.F16:
                    return "F16";
                case Keys.F17:
                    return "F17";
                case Keys.F18:
                    return "F18";
                case Keys.F19:
                    return "F19";
                case Keys.F20:
                    return "F20";
                case Keys.F21:
                    return "F21";
                case Keys.F22:
                    return "F22";
                case Keys.F23:
                    return "F23";
                case Keys.F24:
                    return "F24";
                case Keys.G:
                    return "G";
                case Keys.H:
                    return "H";
                case Keys.Help:
                    return "HELP";
                case Keys.Home:
                    return "HOME";
                case Keys.I:
                    return "I";
                case Keys.Insert:
                    return "INSERT";
                case Keys.J:
                    return "J";
                case Keys.K:
                    return "K";
                case Keys.L:
                    return "L";
                case Keys.LaunchApplication1:
                    return "APP1";
                case Keys.LaunchApplication2:
                    return "APP2";
                case Keys.LaunchMail:
                    return "MAIL";
                case Keys.Left:
                    return "LEFT";
                case Keys.LeftAlt:
                    return "L-ALT";
                case Keys.LeftControl:
                    return "L-CTRL";
                case Keys.LeftShift:
                    return "L-SHIFT";
                case Keys.LeftWindows:
                    return "L-WIN";
                case Keys.M:
                    return "M";
                case Keys.MediaNextTrack:
                    return "MD-NEXT";
                case Keys.MediaPlayPause:
                    return "MD-PLAY";
                case Keys.MediaPreviousTrack:
                    return "MD-PREV";
                case Keys.MediaStop:
                    return "MD-STOP";
                case Keys.Multiply:
                    return "*";
                case Keys.N:
                    return "N";
                case Keys.NumLock:
                    return "NUMLCK";
                case Keys.NumPad0:
                    return "NUM0";
                case Keys.NumPad1:
                    return "NUM1";
                case Keys.NumPad2:
                    return "NUM2";
                case Keys.NumPad3:
                    return "NUM3";
                case Keys.NumPad4:
                    return "NUM4";
                case Keys.NumPad5:
                    return "NUM5";
                case Keys.NumPad6:
                    return "NUM6";
                case Keys.NumPad7:
                    return "NUM7";
                case Keys.NumPad8:
                    return "NUM8";
                case Keys.NumPad9:
                    return "NUM9";
                case Keys.O:
                    return "O";
                case Keys.Oem8:
                    return "`";
                case Keys.OemBackslash:
                    return "/";
                case Keys.OemClear:
                    return "CLEAR";
                case Keys.OemCloseBrackets:
                    return "]";
                case Keys.OemComma:
                    return ",";
                case Keys.OemMinus:
                    return "-";
                case Keys.OemOpenBrackets:
                    return "[";
                case Keys.OemPeriod:
                    return ".";
                case Keys.OemPipe:
                    return "\\";
                case Keys.OemPlus:
                    return "+";
                case Keys.OemQuestion:
                    return "?";
                case Keys.OemQuotes:
                    return "\"";
                case Keys.OemSemicolon:
                    return ";";
                case Keys.OemTilde:
                    return "'";
                case Keys.P:
                    return "P";
                case Keys.Pa1:
                    return "PA1";
                case Keys.PageDown:
                    return "PG-DOWN";
                case Keys.PageUp:
                    return "PG-UP";
                case Keys.Play:
                    return "PLAY";
                case Keys.Print:
                    return "PRINT";
                case Keys.PrintScreen:
                    return "PRTSC";
                case Keys.ProcessKey:
                    return "PROCESS";
                case Keys.Q:
                    return "Q";
                case Keys.R:
                    return "R";
                case Keys.Right:
                    return "RIGHT";
                case Keys.RightAlt:
                    return "R-ALT";
                case Keys.RightControl:
                    return "R-CTRL";
                case Keys.RightShift:
                    return "R-SHIFT";
                case Keys.RightWindows:
                    return "R-WIN";
                case Keys.S:
                    return "S";
                case Keys.Scroll:
                    return "SCROLL";
                case Keys.Select:
                    return "SELECT";
                case Keys.SelectMedia:
                    return "SELECT-M";
                case Keys.Separator:
                    return "SEP";
                case Keys.Sleep:
                    return "SLEEP";
                case Keys.Space:
                    return "SPACE";
                case Keys.Subtract:
                    return "-";
                case Keys.T:
                    return "T";
                case Keys.Tab:
                    return "TAB";
                case Keys.U:
                    return "U";
                case Keys.Up:
                    return "UP";
                case Keys.V:
                    return "V";
                case Keys.VolumeDown:
                    return "VLM-DWN";
                case Keys.VolumeMute:
                    return "MUTE";
                case Keys.VolumeUp:
                    return "VLM-UP";
                case Keys.W:
                    return "W";
                case Keys.X:
                    return "X";
                case Keys.Y:
                    return "Y";
                case Keys.Z:
                    return "Z";
                default:
                    // Format "d" gives the underlying integer in decimal. For example, an unlisted
                    // value of 12 gives "12", which KeyFromName's int.Parse turns back into the
                    // same value. A single digit would instead meet the D0 to D9 tests first.
                    return key.ToString("d");
                // The default label sits above this case, but a C# switch matches by value and not
                // by position, so Zoom still returns "ZOOM".
                case Keys.Zoom:
                    return "ZOOM";
            }
        }

        /// <summary>
        /// Reverses KeyName by testing the string against each label with ordinal equality, so
        /// matching is case-sensitive: "a" does not match A and falls through to the numeric parse.
        /// The tests run top to bottom and the first match wins. A string that matches no label
        /// goes to int.Parse, which accepts decimal numbers such as those KeyName's default
        /// produces. It throws FormatException for other text, and ArgumentNullException for null,
        /// because no test matches null.
        /// </summary>
        public static Keys KeyFromName(string str)
        {
            if (str == "")
            {
                return Keys.None;
            }
            if (str == "A")
            {
                return Keys.A;
            }
            // Add is tested here, long before OemPlus further down, so "+" always yields Add.
            if (str == "+")
            {
                return Keys.Add;
            }
            if (str == "APPS")
            {
                return Keys.Apps;
            }
            if (str == "ATTN")
            {
                return Keys.Attn;
            }
            if (str == "B")
            {
                return Keys.B;
            }
            if (str == "BCKSPC")
            {
                return Keys.Back;
            }
            if (str == "BR-BCK")
            {
                return Keys.BrowserBack;
            }
            if (str == "BR-FVR")
            {
                return Keys.BrowserFavorites;
            }
            if (str == "BR-FWR")
            {
                return Keys.BrowserForward;
            }
            if (str == "BR-HOME")
            {
                return Keys.BrowserHome;
            }
            if (str == "BR-RFR")
            {
                return Keys.BrowserRefresh;
            }
            if (str == "BR-SRC")
            {
                return Keys.BrowserSearch;
            }
            if (str == "BR-STOP")
            {
                return Keys.BrowserStop;
            }
            if (str == "C")
            {
                return Keys.C;
            }
            if (str == "CPSLCK")
            {
                return Keys.CapsLock;
            }
            if (str == "D")
            {
                return Keys.D;
            }
            if (str == "0")
            {
                return Keys.D0;
            }
            if (str == "1")
            {
                return Keys.D1;
            }
            if (str == "2")
            {
                return Keys.D2;
            }
            if (str == "3")
            {
                return Keys.D3;
            }
            if (str == "4")
            {
                return Keys.D4;
            }
            if (str == "5")
            {
                return Keys.D5;
            }
            if (str == "6")
            {
                return Keys.D6;
            }
            if (str == "7")
            {
                return Keys.D7;
            }
            if (str == "8")
            {
                return Keys.D8;
            }
            if (str == "9")
            {
                return Keys.D9;
            }
            // "." meets this test before the OemPeriod one, so it always yields Decimal.
            if (str == ".")
            {
                return Keys.Decimal;
            }
            if (str == "DELETE")
            {
                return Keys.Delete;
            }
            // "/" meets this test before the OemBackslash one, so it always yields Divide.
            if (str == "/")
            {
                return Keys.Divide;
            }
            if (str == "DOWN")
            {
                return Keys.Down;
            }
            if (str == "E")
            {
                return Keys.E;
            }
            if (str == "END")
            {
                return Keys.End;
            }
            if (str == "ENTER")
            {
                return Keys.Enter;
            }
            if (str == "ERASE")
            {
                return Keys.EraseEof;
            }
            if (str == "ESCAPE")
            {
                return Keys.Escape;
            }
            if (str == "EXECUTE")
            {
                return Keys.Execute;
            }
            if (str == "EXSEL")
            {
                return Keys.Exsel;
            }
            if (str == "F")
            {
                return Keys.F;
            }
            if (str == "F1")
            {
                return Keys.F1;
            }
            if (str == "F2")
            {
                return Keys.F2;
            }
            if (str == "F3")
            {
                return Keys.F3;
            }
            if (str == "F4")
            {
                return Keys.F4;
            }
            if (str == "F5")
            {
                return Keys.F5;
            }
            if (str == "F6")
            {
                return Keys.F6;
            }
            if (str == "F7")
            {
                return Keys.F7;
            }
            if (str == "F8")
            {
                return Keys.F8;
            }
            if (str == "F9")
            {
                return Keys.F9;
            }
            if (str == "F10")
            {
                return Keys.F10;
            }
            if (str == "F11")
            {
                return Keys.F11;
            }
            if (str == "F12")
            {
                return Keys.F12;
            }
            if (str == "F13")
            {
                return Keys.F13;
            }
            if (str == "F14")
            {
                return Keys.F14;
            }
            if (str == "F15")
            {
                return Keys.F15;
            }
            if (str == "F16")
            {
                return Keys.F16;
            }
            if (str == "F17")
            {
                return Keys.F17;
            }
            if (str == "F18")
            {
                return Keys.F18;
            }
            if (str == "F19")
            {
                return Keys.F19;
            }
            if (str == "F20")
            {
                return Keys.F20;
            }
            if (str == "F21")
            {
                return Keys.F21;
            }
            if (str == "F22")
            {
                return Keys.F22;
            }
            if (str == "F23")
            {
                return Keys.F23;
            }
            if (str == "F24")
            {
                return Keys.F24;
            }
            if (str == "G")
            {
                return Keys.G;
            }
            if (str == "H")
            {
                return Keys.H;
            }
            if (str == "HELP")
            {
                return Keys.Help;
            }
            if (str == "HOME")
            {
                return Keys.Home;
            }
            if (str == "I")
            {
                return Keys.I;
            }
            if (str == "INSERT")
            {
                return Keys.Insert;
            }
            if (str == "J")
            {
                return Keys.J;
            }
            if (str == "K")
            {
                return Keys.K;
            }
            if (str == "L")
            {
                return Keys.L;
            }
            if (str == "APP1")
            {
                return Keys.LaunchApplication1;
            }
            if (str == "APP2")
            {
                return Keys.LaunchApplication2;
            }
            if (str == "MAIL")
            {
                return Keys.LaunchMail;
            }
            if (str == "LEFT")
            {
                return Keys.Left;
            }
            if (str == "L-ALT")
            {
                return Keys.LeftAlt;
            }
            if (str == "L-CTRL")
            {
                return Keys.LeftControl;
            }
            if (str == "L-SHIFT")
            {
                return Keys.LeftShift;
            }
            if (str == "L-WIN")
            {
                return Keys.LeftWindows;
            }
            if (str == "M")
            {
                return Keys.M;
            }
            if (str == "MD-NEXT")
            {
                return Keys.MediaNextTrack;
            }
            if (str == "MD-PLAY")
            {
                return Keys.MediaPlayPause;
            }
            if (str == "MD-PREV")
            {
                return Keys.MediaPreviousTrack;
            }
            if (str == "MD-STOP")
            {
                return Keys.MediaStop;
            }
            if (str == "*")
            {
                return Keys.Multiply;
            }
            if (str == "N")
            {
                return Keys.N;
            }
            if (str == "NUMLCK")
            {
                return Keys.NumLock;
            }
            if (str == "NUM0")
            {
                return Keys.NumPad0;
            }
            if (str == "NUM1")
            {
                return Keys.NumPad1;
            }
            if (str == "NUM2")
            {
                return Keys.NumPad2;
            }
            if (str == "NUM3")
            {
                return Keys.NumPad3;
            }
            if (str == "NUM4")
            {
                return Keys.NumPad4;
            }
            if (str == "NUM5")
            {
                return Keys.NumPad5;
            }
            if (str == "NUM6")
            {
                return Keys.NumPad6;
            }
            if (str == "NUM7")
            {
                return Keys.NumPad7;
            }
            if (str == "NUM8")
            {
                return Keys.NumPad8;
            }
            if (str == "NUM9")
            {
                return Keys.NumPad9;
            }
            if (str == "O")
            {
                return Keys.O;
            }
            if (str == "`")
            {
                return Keys.Oem8;
            }
            if (str == "/")
            {
                return Keys.OemBackslash;
            }
            if (str == "CLEAR")
            {
                return Keys.OemClear;
            }
            if (str == "]")
            {
                return Keys.OemCloseBrackets;
            }
            if (str == ",")
            {
                return Keys.OemComma;
            }
            // "-" meets this test before the Subtract one, so it always yields OemMinus.
            if (str == "-")
            {
                return Keys.OemMinus;
            }
            if (str == "[")
            {
                return Keys.OemOpenBrackets;
            }
            if (str == ".")
            {
                return Keys.OemPeriod;
            }
            if (str == "\\")
            {
                return Keys.OemPipe;
            }
            if (str == "+")
            {
                return Keys.OemPlus;
            }
            if (str == "?")
            {
                return Keys.OemQuestion;
            }
            if (str == "\"")
            {
                return Keys.OemQuotes;
            }
            if (str == ";")
            {
                return Keys.OemSemicolon;
            }
            if (str == "'")
            {
                return Keys.OemTilde;
            }
            if (str == "P")
            {
                return Keys.P;
            }
            if (str == "PA1")
            {
                return Keys.Pa1;
            }
            if (str == "PG-DOWN")
            {
                return Keys.PageDown;
            }
            if (str == "PG-UP")
            {
                return Keys.PageUp;
            }
            if (str == "PLAY")
            {
                return Keys.Play;
            }
            if (str == "PRINT")
            {
                return Keys.Print;
            }
            if (str == "PRTSC")
            {
                return Keys.PrintScreen;
            }
            if (str == "PROCESS")
            {
                return Keys.ProcessKey;
            }
            if (str == "Q")
            {
                return Keys.Q;
            }
            if (str == "R")
            {
                return Keys.R;
            }
            if (str == "RIGHT")
            {
                return Keys.Right;
            }
            if (str == "R-ALT")
            {
                return Keys.RightAlt;
            }
            if (str == "R-CTRL")
            {
                return Keys.RightControl;
            }
            if (str == "R-SHIFT")
            {
                return Keys.RightShift;
            }
            if (str == "R-WIN")
            {
                return Keys.RightWindows;
            }
            if (str == "S")
            {
                return Keys.S;
            }
            if (str == "SCROLL")
            {
                return Keys.Scroll;
            }
            if (str == "SELECT")
            {
                return Keys.Select;
            }
            if (str == "SELECT-M")
            {
                return Keys.SelectMedia;
            }
            if (str == "SEP")
            {
                return Keys.Separator;
            }
            if (str == "SLEEP")
            {
                return Keys.Sleep;
            }
            if (str == "SPACE")
            {
                return Keys.Space;
            }
            if (str == "-")
            {
                return Keys.Subtract;
            }
            if (str == "T")
            {
                return Keys.T;
            }
            if (str == "TAB")
            {
                return Keys.Tab;
            }
            if (str == "U")
            {
                return Keys.U;
            }
            if (str == "UP")
            {
                return Keys.Up;
            }
            if (str == "V")
            {
                return Keys.V;
            }
            if (str == "VLM-DWN")
            {
                return Keys.VolumeDown;
            }
            if (str == "MUTE")
            {
                return Keys.VolumeMute;
            }
            if (str == "VLM-UP")
            {
                return Keys.VolumeUp;
            }
            if (str == "W")
            {
                return Keys.W;
            }
            if (str == "X")
            {
                return Keys.X;
            }
            if (str == "Y")
            {
                return Keys.Y;
            }
            if (str == "Z")
            {
                return Keys.Z;
            }
            if (str == "ZOOM")
            {
                return Keys.Zoom;
            }
            // Example: "250" matches no label and parses to (Keys)250, while " 12 " also parses
            // because int.Parse allows surrounding white space.
            return (Keys)int.Parse(str);
        }

        /// <summary>
        /// Matches the three MouseButton names case-sensitively. Any other string, including
        /// "left", yields LEFT, so an unknown name returns the same value as "LEFT". Passing null
        /// throws NullReferenceException, because Equals is called on the argument.
        /// </summary>
        public MouseButton MouseButtonFromString(string str)
        {
            if (str.Equals("LEFT"))
            {
                return MouseButton.LEFT;
            }
            if (str.Equals("MIDDLE"))
            {
                return MouseButton.MIDDLE;
            }
            if (str.Equals("RIGHT"))
            {
                return MouseButton.RIGHT;
            }
            return MouseButton.LEFT;
        }

        /// <summary>
        /// Scans every Keys value from 0 through 255 in ascending order and returns the first one
        /// held in the latest snapshot, or Keys.None when none is. Only one key is reported even
        /// when several are held: the lowest-valued one.
        /// </summary>
        public Keys KeyDown()
        {
            for (int i = 0; i <= 255; i++)
            {
                if (newKeyboardState.IsKeyDown((Keys)i))
                {
                    // LeftControl (162) comes before RightAlt (165) in the scan, so when both are
                    // held RightAlt is returned instead. Windows reports the AltGr key as this
                    // pair, so AltGr reads as RightAlt. Any other held key below 162 still wins,
                    // because the loop returns on it first.
                    return (Keys)((i != 162 || !newKeyboardState.IsKeyDown((Keys)165)) ? i : 165);
                }
            }
            return Keys.None;
        }

        /// <summary>
        /// Reads only the latest snapshot. Keys.None counts as never held, so a binding stored as
        /// None, which KeyFromName returns for an empty string, never reads as held.
        /// </summary>
        public bool IsKeyDown(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return newKeyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Same test against the previous snapshot. Before the second update, that snapshot is
        /// still the default one, with no keys down.
        /// </summary>
        public bool WasKeyDown(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return oldKeyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Returns false for Keys.None, just as IsKeyDown does, so neither is true for None. For
        /// every other key, exactly one of the two is true.
        /// </summary>
        public bool IsKeyUp(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return newKeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// Previous-snapshot form of IsKeyUp, with the same false result for Keys.None.
        /// </summary>
        public bool WasKeyUp(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return oldKeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// True only on the frame where the key went from up in the previous snapshot to down in
        /// the latest one; it stays false while the key is held. Example: up, down, down across
        /// three updates gives false, true, false.
        /// </summary>
        public bool KeyPressed(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            // Before the first update, or after Reset, the snapshots are not a valid pair, so no
            // edge is reported.
            if (!controlsStateSet)
            {
                return false;
            }
            return IsKeyDown(key) && !WasKeyDown(key);
        }

        /// <summary>
        /// Mirror of KeyPressed: down in the previous snapshot and up in the latest one. Example:
        /// down, down, up across three updates gives false, false, true.
        /// </summary>
        public bool KeyReleased(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            if (!controlsStateSet)
            {
                return false;
            }
            return !IsKeyDown(key) && WasKeyDown(key);
        }

        /// <summary>
        /// Same ascending search as KeyDown, but against the raw Win32 table through IsScanKeyDown,
        /// so values that GetScanKeyState has no case for never match. The lowest-valued held key
        /// is returned, without the LeftControl and RightAlt adjustment that KeyDown makes.
        /// </summary>
        public Keys ScanKeyDown()
        {
            for (int i = 0; i <= 255; i++)
            {
                if (IsScanKeyDown((Keys)i))
                {
                    return (Keys)i;
                }
            }
            return Keys.None;
        }

        /// <summary>
        /// Returns a key's raw byte from the new table or the old one. Letters, digits, F1 to F12,
        /// main-block punctuation, Back, CapsLock, Enter and Down use the index
        /// MapVirtualKey(scanCode, 1), so the byte read belongs to whatever virtual key the active
        /// layout puts on that physical position. All other listed keys use a fixed index into the
        /// table.
        /// </summary>
        private byte GetScanKeyState(Keys key, bool newstate)
        {
            switch (key)
            {
                // Only one side of the conditional is evaluated, so each query makes one
                // MapVirtualKey call. Its result, a virtual-key code below 256, indexes the
                // 256-byte table.
                case Keys.A:
                    return newstate ? newScanKeyboardState[MapVirtualKey(30, 1)] : oldScanKeyboardState[MapVirtualKey(30, 1)];
                case Keys.Add:
                    return newstate ? newScanKeyboardState[107] : oldScanKeyboardState[107];
                case Keys.Apps:
                    return newstate ? newScanKeyboardState[93] : oldScanKeyboardState[93];
                case Keys.Attn:
                    return newstate ? newScanKeyboardState[246] : oldScanKeyboardState[246];
                case Keys.B:
                    return newstate ? newScanKeyboardState[MapVirtualKey(48, 1)] : oldScanKeyboardState[MapVirtualKey(48, 1)];
                case Keys.Back:
                    return newstate ? newScanKeyboardState[MapVirtualKey(14, 1)] : oldScanKeyboardState[MapVirtualKey(14, 1)];
                case Keys.BrowserBack:
                    return newstate ? newScanKeyboardState[166] : oldScanKeyboardState[166];
                case Keys.BrowserFavorites:
                    return newstate ? newScanKeyboardState[171] : oldScanKeyboardState[171];
                case Keys.BrowserForward:
                    return newstate ? newScanKeyboardState[167] : oldScanKeyboardState[167];
                case Keys.BrowserHome:
                    return newstate ? newScanKeyboardState[172] : oldScanKeyboardState[172];
                case Keys.BrowserRefresh:
                    return newstate ? newScanKeyboardState[168] : oldScanKeyboardState[168];
                case Keys.BrowserSearch:
                    return newstate ? newScanKeyboardState[170] : oldScanKeyboardState[170];
                case Keys.BrowserStop:
                    return newstate ? newScanKeyboardState[169] : oldScanKeyboardState[169];
                case Keys.C:
                    return newstate ? newScanKeyboardState[MapVirtualKey(46, 1)] : oldScanKeyboardState[MapVirtualKey(46, 1)];
                case Keys.CapsLock:
                    return newstate ? newScanKeyboardState[MapVirtualKey(58, 1)] : oldScanKeyboardState[MapVirtualKey(58, 1)];
                case Keys.D:
                    return newstate ? newScanKeyboardState[MapVirtualKey(32, 1)] : oldScanKeyboardState[MapVirtualKey(32, 1)];
                case Keys.D0:
                    return newstate ? newScanKeyboardState[MapVirtualKey(11, 1)] : oldScanKeyboardState[MapVirtualKey(11, 1)];
                case Keys.D1:
                    return newstate ? newScanKeyboardState[MapVirtualKey(2, 1)] : oldScanKeyboardState[MapVirtualKey(2, 1)];
                case Keys.D2:
                    return newstate ? newScanKeyboardState[MapVirtualKey(3, 1)] : oldScanKeyboardState[MapVirtualKey(3, 1)];
                case Keys.D3:
                    return newstate ? newScanKeyboardState[MapVirtualKey(4, 1)] : oldScanKeyboardState[MapVirtualKey(4, 1)];
                case Keys.D4:
                    return newstate ? newScanKeyboardState[MapVirtualKey(5, 1)] : oldScanKeyboardState[MapVirtualKey(5, 1)];
                case Keys.D5:
                    return newstate ? newScanKeyboardState[MapVirtualKey(6, 1)] : oldScanKeyboardState[MapVirtualKey(6, 1)];
                case Keys.D6:
                    return newstate ? newScanKeyboardState[MapVirtualKey(7, 1)] : oldScanKeyboardState[MapVirtualKey(7, 1)];
                case Keys.D7:
                    return newstate ? newScanKeyboardState[MapVirtualKey(8, 1)] : oldScanKeyboardState[MapVirtualKey(8, 1)];
                case Keys.D8:
                    return newstate ? newScanKeyboardState[MapVirtualKey(9, 1)] : oldScanKeyboardState[MapVirtualKey(9, 1)];
                case Keys.D9:
                    return newstate ? newScanKeyboardState[MapVirtualKey(10, 1)] : oldScanKeyboardState[MapVirtualKey(10, 1)];
                case Keys.Decimal:
                    return newstate ? newScanKeyboardState[110] : oldScanKeyboardState[110];
                case Keys.Delete:
                    return newstate ? newScanKeyboardState[46] : oldScanKeyboardState[46];
                case Keys.Divide:
                    return newstate ? newScanKeyboardState[111] : oldScanKeyboardState[111];
                case Keys.Down:
                    return newstate ? newScanKeyboardState[MapVirtualKey(80, 1)] : oldScanKeyboardState[MapVirtualKey(80, 1)];
                case Keys.E:
                    return newstate ? newScanKeyboardState[MapVirtualKey(18, 1)] : oldScanKeyboardState[MapVirtualKey(18, 1)];
                case Keys.End:
                    return newstate ? newScanKeyboardState[35] : oldScanKeyboardState[35];
                case Keys.Enter:
                    return newstate ? newScanKeyboardState[MapVirtualKey(28, 1)] : oldScanKeyboardState[MapVirtualKey(28, 1)];
                case Keys.EraseEof:
                    return newstate ? newScanKeyboardState[249] : oldScanKeyboardState[249];
                case Keys.Escape:
                    return newstate ? newScanKeyboardState[27] : oldScanKeyboardState[27];
                case Keys.Execute:
                    return newstate ? newScanKeyboardState[43] : oldScanKeyboardState[43];
                case Keys.Exsel:
                    return newstate ? newScanKeyboardState[248] : oldScanKeyboardState[248];
                case Keys.F:
                    return newstate ? newScanKeyboardState[MapVirtualKey(33, 1)] : oldScanKeyboardState[MapVirtualKey(33, 1)];
                case Keys.F1:
                    return newstate ? newScanKeyboardState[MapVirtualKey(59, 1)] : oldScanKeyboardState[MapVirtualKey(59, 1)];
                case Keys.F2:
                    return newstate ? newScanKeyboardState[MapVirtualKey(60, 1)] : oldScanKeyboardState[MapVirtualKey(60, 1)];
                case Keys.F3:
                    return newstate ? newScanKeyboardState[MapVirtualKey(61, 1)] : oldScanKeyboardState[MapVirtualKey(61, 1)];
                case Keys.F4:
                    return newstate ? newScanKeyboardState[MapVirtualKey(62, 1)] : oldScanKeyboardState[MapVirtualKey(62, 1)];
                case Keys.F5:
                    return newstate ? newScanKeyboardState[MapVirtualKey(63, 1)] : oldScanKeyboardState[MapVirtualKey(63, 1)];
                case Keys.F6:
                    return newstate ? newScanKeyboardState[MapVirtualKey(64, 1)] : oldScanKeyboardState[MapVirtualKey(64, 1)];
                case Keys.F7:
                    return newstate ? newScanKeyboardState[MapVirtualKey(65, 1)] : oldScanKeyboardState[MapVirtualKey(65, 1)];
                case Keys.F8:
                    return newstate ? newScanKeyboardState[MapVirtualKey(66, 1)] : oldScanKeyboardState[MapVirtualKey(66, 1)];
                case Keys.F9:
                    return newstate ? newScanKeyboardState[MapVirtualKey(67, 1)] : oldScanKeyboardState[MapVirtualKey(67, 1)];
                case Keys.F10:
                    return newstate ? newScanKeyboardState[MapVirtualKey(68, 1)] : oldScanKeyboardState[MapVirtualKey(68, 1)];
                case Keys.F11:
                    return newstate ? newScanKeyboardState[MapVirtualKey(87, 1)] : oldScanKeyboardState[MapVirtualKey(87, 1)];
                case Keys.F12:
                    return newstate ? newScanKeyboardState[MapVirtualKey(88, 1)] : oldScanKeyboardState[MapVirtualKey(88, 1)];
                case Keys.F13:
                    return newstate ? newScanKeyboardState[124] : oldScanKeyboardState[124];
                case Keys.F14:
                    return newstate ? newScanKeyboardState[125] : oldScanKeyboardState[125];
                case Keys.F15:
                    return newstate ? newScanKeyboardState[126] : oldScanKeyboardState[126];
                case Keys.F16:
                    return newstate ? newScanKeyboardState[127] : oldScanKeyboardState[127];
                case Keys.F17:
                    return newstate ? newScanKeyboardState[128] : oldScanKeyboardState[128];
                case Keys.F18:
                    return newstate ? newScanKeyboardState[129] : oldScanKeyboardState[129];
                case Keys.F19:
                    return newstate ? newScanKeyboardState[130] : oldScanKeyboardState[130];
                case Keys.F20:
                    return newstate ? newScanKeyboardState[131] : oldScanKeyboardState[131];
                case Keys.F21:
                    return newstate ? newScanKeyboardState[132] : oldScanKeyboardState[132];
                case Keys.F22:
                    return newstate ? newScanKeyboardState[133] : oldScanKeyboardState[133];
                case Keys.F23:
                    return newstate ? newScanKeyboardState[134] : oldScanKeyboardState[134];
                case Keys.F24:
                    return newstate ? newScanKeyboardState[135] : oldScanKeyboardState[135];
                case Keys.G:
                    return newstate ? newScanKeyboardState[MapVirtualKey(34, 1)] : oldScanKeyboardState[MapVirtualKey(34, 1)];
                case Keys.H:
                    return newstate ? newScanKeyboardState[MapVirtualKey(35, 1)] : oldScanKeyboardState[MapVirtualKey(35, 1)];
                case Keys.Help:
                    return newstate ? newScanKeyboardState[47] : oldScanKeyboardState[47];
                case Keys.Home:
                    return newstate ? newScanKeyboardState[36] : oldScanKeyboardState[36];
                case Keys.I:
                    return newstate ? newScanKeyboardState[MapVirtualKey(23, 1)] : oldScanKeyboardState[MapVirtualKey(23, 1)];
                case Keys.Insert:
                    return newstate ? newScanKeyboardState[45] : oldScanKeyboardState[45];
                case Keys.J:
                    return newstate ? newScanKeyboardState[MapVirtualKey(36, 1)] : oldScanKeyboardState[MapVirtualKey(36, 1)];
                case Keys.K:
                    return newstate ? newScanKeyboardState[MapVirtualKey(37, 1)] : oldScanKeyboardState[MapVirtualKey(37, 1)];
                case Keys.L:
                    return newstate ? newScanKeyboardState[MapVirtualKey(38, 1)] : oldScanKeyboardState[MapVirtualKey(38, 1)];
                case Keys.LaunchApplication1:
                    return newstate ? newScanKeyboardState[182] : oldScanKeyboardState[182];
                case Keys.LaunchApplication2:
                    return newstate ? newScanKeyboardState[183] : oldScanKeyboardState[183];
                case Keys.LaunchMail:
                    return newstate ? newScanKeyboardState[180] : oldScanKeyboardState[180];
                case Keys.Left:
                    return newstate ? newScanKeyboardState[37] : oldScanKeyboardState[37];
                case Keys.LeftAlt:
                    return newstate ? newScanKeyboardState[164] : oldScanKeyboardState[164];
                case Keys.LeftControl:
                    return newstate ? newScanKeyboardState[162] : oldScanKeyboardState[162];
                case Keys.LeftShift:
                    return newstate ? newScanKeyboardState[160] : oldScanKeyboardState[160];
                case Keys.LeftWindows:
                    return newstate ? newScanKeyboardState[91] : oldScanKeyboardState[91];
                case Keys.M:
                    return newstate ? newScanKeyboardState[MapVirtualKey(50, 1)] : oldScanKeyboardState[MapVirtualKey(50, 1)];
                case Keys.MediaNextTrack:
                    return newstate ? newScanKeyboardState[176] : oldScanKeyboardState[176];
                case Keys.MediaPlayPause:
                    return newstate ? newScanKeyboardState[179] : oldScanKeyboardState[179];
                case Keys.MediaPreviousTrack:
                    return newstate ? newScanKeyboardState[177] : oldScanKeyboardState[177];
                case Keys.MediaStop:
                    return newstate ? newScanKeyboardState[178] : oldScanKeyboardState[178];
                case Keys.Multiply:
                    return newstate ? newScanKeyboardState[106] : oldScanKeyboardState[106];
                case Keys.N:
                    return newstate ? newScanKeyboardState[MapVirtualKey(49, 1)] : oldScanKeyboardState[MapVirtualKey(49, 1)];
                case Keys.NumLock:
                    return newstate ? newScanKeyboardState[144] : oldScanKeyboardState[144];
                case Keys.NumPad0:
                    return newstate ? newScanKeyboardState[96] : oldScanKeyboardState[96];
                case Keys.NumPad1:
                    return newstate ? newScanKeyboardState[97] : oldScanKeyboardState[97];
                case Keys.NumPad2:
                    return newstate ? newScanKeyboardState[98] : oldScanKeyboardState[98];
                case Keys.NumPad3:
                    return newstate ? newScanKeyboardState[99] : oldScanKeyboardState[99];
                case Keys.NumPad4:
                    return newstate ? newScanKeyboardState[100] : oldScanKeyboardState[100];
                case Keys.NumPad5:
                    return newstate ? newScanKeyboardState[101] : oldScanKeyboardState[101];
                case Keys.NumPad6:
                    return newstate ? newScanKeyboardState[102] : oldScanKeyboardState[102];
                case Keys.NumPad7:
                    return newstate ? newScanKeyboardState[103] : oldScanKeyboardState[103];
                case Keys.NumPad8:
                    return newstate ? newScanKeyboardState[104] : oldScanKeyboardState[104];
                case Keys.NumPad9:
                    return newstate ? newScanKeyboardState[105] : oldScanKeyboardState[105];
                case Keys.O:
                    return newstate ? newScanKeyboardState[MapVirtualKey(24, 1)] : oldScanKeyboardState[MapVirtualKey(24, 1)];
                case Keys.Oem8:
                    return newstate ? newScanKeyboardState[223] : oldScanKeyboardState[223];
                case Keys.OemBackslash:
                    return newstate ? newScanKeyboardState[MapVirtualKey(86, 1)] : oldScanKeyboardState[MapVirtualKey(86, 1)];
                case Keys.OemClear:
                    return newstate ? newScanKeyboardState[254] : oldScanKeyboardState[254];
                case Keys.OemCloseBrackets:
                    return newstate ? newScanKeyboardState[MapVirtualKey(27, 1)] : oldScanKeyboardState[MapVirtualKey(27, 1)];
                case Keys.OemComma:
                    return newstate ? newScanKeyboardState[MapVirtualKey(51, 1)] : oldScanKeyboardState[MapVirtualKey(51, 1)];
                case Keys.OemMinus:
                    return newstate ? newScanKeyboardState[MapVirtualKey(12, 1)] : oldScanKeyboardState[MapVirtualKey(12, 1)];
                case Keys.OemOpenBrackets:
                    return newstate ? newScanKeyboardState[MapVirtualKey(26, 1)] : oldScanKeyboardState[MapVirtualKey(26, 1)];
                case Keys.OemPeriod:
                    return newstate ? newScanKeyboardState[MapVirtualKey(52, 1)] : oldScanKeyboardState[MapVirtualKey(52, 1)];
                case Keys.OemPipe:
                    return newstate ? newScanKeyboardState[MapVirtualKey(43, 1)] : oldScanKeyboardState[MapVirtualKey(43, 1)];
                case Keys.OemPlus:
                    return newstate ? newScanKeyboardState[MapVirtualKey(13, 1)] : oldScanKeyboardState[MapVirtualKey(13, 1)];
                case Keys.OemQuestion:
                    return newstate ? newScanKeyboardState[MapVirtualKey(53, 1)] : oldScanKeyboardState[MapVirtualKey(53, 1)];
                case Keys.OemQuotes:
                    return newstate ? newScanKeyboardState[MapVirtualKey(40, 1)] : oldScanKeyboardState[MapVirtualKey(40, 1)];
                case Keys.OemSemicolon:
                    return newstate ? newScanKeyboardState[MapVirtualKey(39, 1)] : oldScanKeyboardState[MapVirtualKey(39, 1)];
                case Keys.OemTilde:
                    return newstate ? newScanKeyboardState[MapVirtualKey(41, 1)] : oldScanKeyboardState[MapVirtualKey(41, 1)];
                case Keys.P:
                    return newstate ? newScanKeyboardState[MapVirtualKey(25, 1)] : oldScanKeyboardState[MapVirtualKey(25, 1)];
                case Keys.Pa1:
                    return newstate ? newScanKeyboardState[253] : oldScanKeyboardState[253];
                case Keys.PageDown:
                    return newstate ? newScanKeyboardState[34] : oldScanKeyboardState[34];
                case Keys.PageUp:
                    return newstate ? newScanKeyboardState[33] : oldScanKeyboardState[33];
                case Keys.Play:
                    return newstate ? newScanKeyboardState[250] : oldScanKeyboardState[250];
                case Keys.Print:
                    return newstate ? newScanKeyboardState[42] : oldScanKeyboardState[42];
                case Keys.PrintScreen:
                    return newstate ? newScanKeyboardState[44] : oldScanKeyboardState[44];
                case Keys.ProcessKey:
                    return newstate ? newScanKeyboardState[229] : oldScanKeyboardState[229];
                case Keys.Q:
                    return newstate ? newScanKeyboardState[MapVirtualKey(16, 1)] : oldScanKeyboardState[MapVirtualKey(16, 1)];
                case Keys.R:
                    return newstate ? newScanKeyboardState[MapVirtualKey(19, 1)] : oldScanKeyboardState[MapVirtualKey(19, 1)];
                case Keys.Right:
                    return newstate ? newScanKeyboardState[39] : oldScanKeyboardState[39];
                case Keys.RightAlt:
                    return newstate ? newScanKeyboardState[165] : oldScanKeyboardState[165];
                case Keys.RightControl:
                    return newstate ? newScanKeyboardState[163] : oldScanKeyboardState[163];
                case Keys.RightShift:
                    return newstate ? newScanKeyboardState[161] : oldScanKeyboardState[161];
                case Keys.RightWindows:
                    return newstate ? newScanKeyboardState[92] : oldScanKeyboardState[92];
                case Keys.S:
                    return newstate ? newScanKeyboardState[MapVirtualKey(31, 1)] : oldScanKeyboardState[MapVirtualKey(31, 1)];
                case Keys.Scroll:
                    return newstate ? newScanKeyboardState[145] : oldScanKeyboardState[145];
                case Keys.Select:
                    return newstate ? newScanKeyboardState[41] : oldScanKeyboardState[41];
                case Keys.SelectMedia:
                    return newstate ? newScanKeyboardState[181] : oldScanKeyboardState[181];
                case Keys.Separator:
                    return newstate ? newScanKeyboardState[108] : oldScanKeyboardState[108];
                case Keys.Sleep:
                    return newstate ? newScanKeyboardState[95] : oldScanKeyboardState[95];
                case Keys.Space:
                    return newstate ? newScanKeyboardState[32] : oldScanKeyboardState[32];
                case Keys.Subtract:
                    return newstate ? newScanKeyboardState[109] : oldScanKeyboardState[109];
                case Keys.T:
                    return newstate ? newScanKeyboardState[MapVirtualKey(20, 1)] : oldScanKeyboardState[MapVirtualKey(20, 1)];
                case Keys.Tab:
                    return newstate ? newScanKeyboardState[9] : oldScanKeyboardState[9];
                case Keys.U:
                    return newstate ? newScanKeyboardState[MapVirtualKey(22, 1)] : oldScanKeyboardState[MapVirtualKey(22, 1)];
                case Keys.Up:
                    return newstate ? newScanKeyboardState[38] : oldScanKeyboardState[38];
                case Keys.V:
                    return newstate ? newScanKeyboardState[MapVirtualKey(47, 1)] : oldScanKeyboardState[MapVirtualKey(47, 1)];
                case Keys.VolumeDown:
                    return newstate ? newScanKeyboardState[174] : oldScanKeyboardState[174];
                case Keys.VolumeMute:
                    return newstate ? newScanKeyboardState[173] : oldScanKeyboardState[173];
                case Keys.VolumeUp:
                    return newstate ? newScanKeyboardState[175] : oldScanKeyboardState[175];
                case Keys.W:
                    return newstate ? newScanKeyboardState[MapVirtualKey(17, 1)] : oldScanKeyboardState[MapVirtualKey(17, 1)];
                case Keys.X:
                    return newstate ? newScanKeyboardState[MapVirtualKey(45, 1)] : oldScanKeyboardState[MapVirtualKey(45, 1)];
                case Keys.Y:
                    return newstate ? newScanKeyboardState[MapVirtualKey(21, 1)] : oldScanKeyboardState[MapVirtualKey(21, 1)];
                case Keys.Z:
                    return newstate ? newScanKeyboardState[MapVirtualKey(44, 1)] : oldScanKeyboardState[MapVirtualKey(44, 1)];
                case Keys.Zoom:
                    return newstate ? newScanKeyboardState[251] : oldScanKeyboardState[251];
                default:
                    // Keys.None and keys with no case read as 0. The 0x80 bit is then clear, so
                    // they count as released in both tables.
                    return 0;
            }
        }

        /// <summary>
        /// Tests bit 0x80 of the raw byte, which GetKeyboardState sets while a key is down; the low
        /// toggle bit is ignored. Example: 0x81 reads as down, 0x80 as down, and 0x01, toggled on
        /// but released as Caps Lock can be, as up.
        /// </summary>
        public bool IsScanKeyDown(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return (GetScanKeyState(key, true) & 0x80) == 128;
        }

        /// <summary>
        /// Same bit test against the table that the last Update() saved before reading again.
        /// </summary>
        public bool WasScanKeyDown(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return (GetScanKeyState(key, false) & 0x80) == 128;
        }

        /// <summary>
        /// A clear 0x80 bit means up. Unlike IsScanKeyDown, this is also true for keys that
        /// GetScanKeyState has no case for, because their byte is 0; only Keys.None returns false.
        /// </summary>
        public bool IsScanKeyUp(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return (GetScanKeyState(key, true) & 0x80) == 0;
        }

        /// <summary>
        /// Previous-table form of IsScanKeyUp, with the same results for None and for unlisted
        /// keys.
        /// </summary>
        public bool WasScanKeyUp(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            return (GetScanKeyState(key, false) & 0x80) == 0;
        }

        /// <summary>
        /// Edge test on the raw tables: down in the latest table and up in the saved one. Both
        /// tables change only in Update(), so the result follows the last two Update() calls and
        /// not Update(int).
        /// </summary>
        public bool ScanKeyPressed(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            if (!controlsStateSet)
            {
                return false;
            }
            return IsScanKeyDown(key) && !WasScanKeyDown(key);
        }

        /// <summary>
        /// Mirror of ScanKeyPressed: down in the saved table and up in the latest one. It also
        /// depends on Update() alone.
        /// </summary>
        public bool ScanKeyReleased(Keys key)
        {
            if (key == Keys.None)
            {
                return false;
            }
            if (!controlsStateSet)
            {
                return false;
            }
            return !IsScanKeyDown(key) && WasScanKeyDown(key);
        }

        /// <summary>
        /// Reads one button from the latest mouse snapshot. Values other than the three named
        /// buttons return false.
        /// </summary>
        public bool IsMouseKeyDown(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.LEFT:
                    return newMouseState.LeftButton == ButtonState.Pressed;
                case MouseButton.MIDDLE:
                    return newMouseState.MiddleButton == ButtonState.Pressed;
                case MouseButton.RIGHT:
                    return newMouseState.RightButton == ButtonState.Pressed;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same button test against the previous mouse snapshot.
        /// </summary>
        public bool WasMouseKeyDown(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.LEFT:
                    return oldMouseState.LeftButton == ButtonState.Pressed;
                case MouseButton.MIDDLE:
                    return oldMouseState.MiddleButton == ButtonState.Pressed;
                case MouseButton.RIGHT:
                    return oldMouseState.RightButton == ButtonState.Pressed;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Press edge for a mouse button, with the same one-frame rule as KeyPressed. Unlike the
        /// event path in Update(int), it does not check whether the cursor is inside the viewport.
        /// </summary>
        public bool MouseKeyPressed(MouseButton button)
        {
            if (!controlsStateSet)
            {
                return false;
            }
            return IsMouseKeyDown(button) && !WasMouseKeyDown(button);
        }

        /// <summary>
        /// Release edge for a mouse button: pressed in the previous snapshot and released in the
        /// latest one.
        /// </summary>
        public bool MouseKeyReleased(MouseButton button)
        {
            if (!controlsStateSet)
            {
                return false;
            }
            return !IsMouseKeyDown(button) && WasMouseKeyDown(button);
        }

        /// <summary>
        /// Cursor position from the previous snapshot. Update(int) subtracts it from MousePosition
        /// to get the movement for the frame.
        /// </summary>
        private Point MousePosition_Old()
        {
            return new Point(oldMouseState.X, oldMouseState.Y);
        }

        /// <summary>
        /// Cursor position from the latest snapshot, unclamped. The viewport test in Update(int)
        /// treats it as possibly outside the drawing area.
        /// </summary>
        public Point MousePosition()
        {
            return new Point(newMouseState.X, newMouseState.Y);
        }

        /// <summary>
        /// Wheel change between the two snapshots, in notches of 120 units. Integer division
        /// truncates toward zero, so +240 gives 2, -360 gives -3 and +60 gives 0. The next frame
        /// compares against the new raw value, so that 60 is not carried forward.
        /// </summary>
        public int MouseWheelMoved()
        {
            return (newMouseState.ScrollWheelValue - oldMouseState.ScrollWheelValue) / 120;
        }


        /// <summary>
        /// Reads the slot's latest snapshot. A slot is a compacted position filled by the update
        /// loops, and the index must be 0 to 3.
        /// </summary>
        public bool GamePadConnected(int index)
        {
            return newGamePadState[index].IsConnected;
        }

        /// <summary>
        /// Turns each GamePadKeys value into a held test on the latest snapshot. Buttons and the
        /// D-pad use ButtonState, triggers count as held for any value above 0, and each stick
        /// direction counts as held when its axis has the matching strict sign. Example: left X at
        /// -0.2 reads TH1_LEFT as held and TH1_RIGHT as not held, while exactly 0 reads as neither.
        /// A disconnected slot reports nothing held.
        /// </summary>
        public bool IsGamePadButtonDown(int index, GamePadKeys key)
        {
            if (key == GamePadKeys.None)
            {
                return false;
            }
            if (!newGamePadState[index].IsConnected)
            {
                return false;
            }
            switch (key)
            {
                case GamePadKeys.A:
                    return newGamePadState[index].Buttons.A == ButtonState.Pressed;
                case GamePadKeys.B:
                    return newGamePadState[index].Buttons.B == ButtonState.Pressed;
                case GamePadKeys.X:
                    return newGamePadState[index].Buttons.X == ButtonState.Pressed;
                case GamePadKeys.Y:
                    return newGamePadState[index].Buttons.Y == ButtonState.Pressed;
                case GamePadKeys.START:
                    return newGamePadState[index].Buttons.Start == ButtonState.Pressed;
                case GamePadKeys.BACK:
                    return newGamePadState[index].Buttons.Back == ButtonState.Pressed;
                case GamePadKeys.LEFT_TRIGGER:
                    // No threshold is applied, so a trigger reading of 0.01 already counts as
                    // held.
                    return newGamePadState[index].Triggers.Left > 0f;
                case GamePadKeys.RIGTH_TRIGGER:
                    return newGamePadState[index].Triggers.Right > 0f;
                case GamePadKeys.LEFT_SHOULDER:
                    return newGamePadState[index].Buttons.LeftShoulder == ButtonState.Pressed;
                case GamePadKeys.RIGHT_SHOULDER:
                    return newGamePadState[index].Buttons.RightShoulder == ButtonState.Pressed;
                case GamePadKeys.DPAD_LEFT:
                    return newGamePadState[index].DPad.Left == ButtonState.Pressed;
                case GamePadKeys.DPAD_RIGHT:
                    return newGamePadState[index].DPad.Right == ButtonState.Pressed;
                case GamePadKeys.DPAD_UP:
                    return newGamePadState[index].DPad.Up == ButtonState.Pressed;
                case GamePadKeys.DPAD_DOWN:
                    return newGamePadState[index].DPad.Down == ButtonState.Pressed;
                case GamePadKeys.TH1_LEFT:
                    return newGamePadState[index].ThumbSticks.Left.X < 0f;
                case GamePadKeys.TH1_RIGHT:
                    return newGamePadState[index].ThumbSticks.Left.X > 0f;
                case GamePadKeys.TH1_UP:
                    return newGamePadState[index].ThumbSticks.Left.Y > 0f;
                case GamePadKeys.TH1_DOWN:
                    return newGamePadState[index].ThumbSticks.Left.Y < 0f;
                case GamePadKeys.TH2_LEFT:
                    return newGamePadState[index].ThumbSticks.Right.X < 0f;
                case GamePadKeys.TH2_RIGHT:
                    return newGamePadState[index].ThumbSticks.Right.X > 0f;
                case GamePadKeys.TH2_UP:
                    return newGamePadState[index].ThumbSticks.Right.Y > 0f;
                case GamePadKeys.TH2_DOWN:
                    return newGamePadState[index].ThumbSticks.Right.Y < 0f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same mapping against the previous snapshot. The connection check uses the latest
        /// snapshot, so a slot that is disconnected now reports nothing as previously held.
        /// </summary>
        public bool WasGamePadButtonDown(int index, GamePadKeys key)
        {
            if (key == GamePadKeys.None)
            {
                return false;
            }
            if (!newGamePadState[index].IsConnected)
            {
                return false;
            }
            switch (key)
            {
                case GamePadKeys.A:
                    return oldGamePadState[index].Buttons.A == ButtonState.Pressed;
                case GamePadKeys.B:
                    return oldGamePadState[index].Buttons.B == ButtonState.Pressed;
                case GamePadKeys.X:
                    return oldGamePadState[index].Buttons.X == ButtonState.Pressed;
                case GamePadKeys.Y:
                    return oldGamePadState[index].Buttons.Y == ButtonState.Pressed;
                case GamePadKeys.START:
                    return oldGamePadState[index].Buttons.Start == ButtonState.Pressed;
                case GamePadKeys.BACK:
                    return oldGamePadState[index].Buttons.Back == ButtonState.Pressed;
                case GamePadKeys.LEFT_TRIGGER:
                    return oldGamePadState[index].Triggers.Left > 0f;
                case GamePadKeys.RIGTH_TRIGGER:
                    return oldGamePadState[index].Triggers.Right > 0f;
                case GamePadKeys.LEFT_SHOULDER:
                    return oldGamePadState[index].Buttons.LeftShoulder == ButtonState.Pressed;
                case GamePadKeys.RIGHT_SHOULDER:
                    return oldGamePadState[index].Buttons.RightShoulder == ButtonState.Pressed;
                case GamePadKeys.DPAD_LEFT:
                    return oldGamePadState[index].DPad.Left == ButtonState.Pressed;
                case GamePadKeys.DPAD_RIGHT:
                    return oldGamePadState[index].DPad.Right == ButtonState.Pressed;
                case GamePadKeys.DPAD_UP:
                    return oldGamePadState[index].DPad.Up == ButtonState.Pressed;
                case GamePadKeys.DPAD_DOWN:
                    return oldGamePadState[index].DPad.Down == ButtonState.Pressed;
                case GamePadKeys.TH1_LEFT:
                    return oldGamePadState[index].ThumbSticks.Left.X < 0f;
                case GamePadKeys.TH1_RIGHT:
                    return oldGamePadState[index].ThumbSticks.Left.X > 0f;
                case GamePadKeys.TH1_UP:
                    return oldGamePadState[index].ThumbSticks.Left.Y > 0f;
                case GamePadKeys.TH1_DOWN:
                    return oldGamePadState[index].ThumbSticks.Left.Y < 0f;
                case GamePadKeys.TH2_LEFT:
                    return oldGamePadState[index].ThumbSticks.Right.X < 0f;
                case GamePadKeys.TH2_RIGHT:
                    return oldGamePadState[index].ThumbSticks.Right.X > 0f;
                case GamePadKeys.TH2_UP:
                    return oldGamePadState[index].ThumbSticks.Right.Y > 0f;
                case GamePadKeys.TH2_DOWN:
                    return oldGamePadState[index].ThumbSticks.Right.Y < 0f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Press edge for a gamepad input: held now and not held in the previous snapshot. For a
        /// stick direction, that means the axis sign changed into the direction; for example, left
        /// X going from 0 to 0.3 makes TH1_RIGHT pressed for that one frame.
        /// </summary>
        public bool GamePadButtonPressed(int index, GamePadKeys key)
        {
            if (!controlsStateSet)
            {
                return false;
            }
            return IsGamePadButtonDown(index, key) && !WasGamePadButtonDown(index, key);
        }

        /// <summary>
        /// Release edge for a gamepad input. For example, the left trigger going from 0.4 to 0
        /// makes LEFT_TRIGGER released for one frame.
        /// </summary>
        public bool GamePadButtonReleased(int index, GamePadKeys key)
        {
            if (!controlsStateSet)
            {
                return false;
            }
            return !IsGamePadButtonDown(index, key) && WasGamePadButtonDown(index, key);
        }

        /// <summary>
        /// Returns the chosen stick's raw X and Y from the latest snapshot, or Vector2.Zero for a
        /// disconnected slot. The UP tests above read positive Y as up.
        /// </summary>
        public Vector2 GamePadThumbStickPosition(int index, bool left)
        {
            if (!newGamePadState[index].IsConnected)
            {
                return Vector2.Zero;
            }
            if (left)
            {
                return new Vector2(newGamePadState[index].ThumbSticks.Left.X, newGamePadState[index].ThumbSticks.Left.Y);
            }
            return new Vector2(newGamePadState[index].ThumbSticks.Right.X, newGamePadState[index].ThumbSticks.Right.Y);
        }

        /// <summary>
        /// Returns how far one stick is pushed in a single direction, always 0 or more. A negative
        /// axis reading is negated for LEFT and DOWN, and the opposite direction on the same axis
        /// gives 0. Example: left X = -0.6 gives 0.6 for TH1_LEFT and 0 for TH1_RIGHT. Non-stick
        /// keys and disconnected slots give 0.
        /// </summary>
        public float GamePadThumbStickPosition(int index, GamePadKeys thumbKey)
        {
            if (!newGamePadState[index].IsConnected)
            {
                return 0f;
            }
            switch (thumbKey)
            {
                case GamePadKeys.TH1_LEFT:
                    // Because the test is written as a negation, a NaN axis value also returns 0.
                    if (!(newGamePadState[index].ThumbSticks.Left.X < 0f))
                    {
                        return 0f;
                    }
                    return 0f - newGamePadState[index].ThumbSticks.Left.X;
                case GamePadKeys.TH1_RIGHT:
                    if (!(newGamePadState[index].ThumbSticks.Left.X > 0f))
                    {
                        return 0f;
                    }
                    return newGamePadState[index].ThumbSticks.Left.X;
                case GamePadKeys.TH1_UP:
                    if (!(newGamePadState[index].ThumbSticks.Left.Y > 0f))
                    {
                        return 0f;
                    }
                    return newGamePadState[index].ThumbSticks.Left.Y;
                case GamePadKeys.TH1_DOWN:
                    if (!(newGamePadState[index].ThumbSticks.Left.Y < 0f))
                    {
                        return 0f;
                    }
                    return 0f - newGamePadState[index].ThumbSticks.Left.Y;
                case GamePadKeys.TH2_LEFT:
                    if (!(newGamePadState[index].ThumbSticks.Right.X < 0f))
                    {
                        return 0f;
                    }
                    return 0f - newGamePadState[index].ThumbSticks.Right.X;
                case GamePadKeys.TH2_RIGHT:
                    if (!(newGamePadState[index].ThumbSticks.Right.X > 0f))
                    {
                        return 0f;
                    }
                    return newGamePadState[index].ThumbSticks.Right.X;
                case GamePadKeys.TH2_UP:
                    if (!(newGamePadState[index].ThumbSticks.Right.Y > 0f))
                    {
                        return 0f;
                    }
                    return newGamePadState[index].ThumbSticks.Right.Y;
                case GamePadKeys.TH2_DOWN:
                    if (!(newGamePadState[index].ThumbSticks.Right.Y < 0f))
                    {
                        return 0f;
                    }
                    return 0f - newGamePadState[index].ThumbSticks.Right.Y;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// True when either axis of the chosen stick is non-zero in the latest snapshot. Only
        /// exactly 0 on both axes counts as rest, so the result rests entirely on the values
        /// GamePad.GetState delivers.
        /// </summary>
        public bool IsGamePadThumbStickMoved(int index, bool left)
        {
            if (!newGamePadState[index].IsConnected)
            {
                return false;
            }
            if (left)
            {
                if (newGamePadState[index].ThumbSticks.Left.X == 0f)
                {
                    return newGamePadState[index].ThumbSticks.Left.Y != 0f;
                }
                return true;
            }
            if (newGamePadState[index].ThumbSticks.Right.X == 0f)
            {
                return newGamePadState[index].ThumbSticks.Right.Y != 0f;
            }
            return true;
        }

        /// <summary>
        /// Starts vibration at once with the given levels and merges them into the stored timed
        /// request for the slot. Each stored value, the duration and both levels, only rises to the
        /// larger of the stored and new values. Example: with 300 ms at 0.5/0.5 stored, a call
        /// (100, 0.8, 0.2) sets the motors to 0.8/0.2 now, stores 300 ms at 0.8/0.5, and the next
        /// Update(int) switches to 0.8/0.5. A call with both levels at 0 does not stop a running
        /// request.
        /// </summary>
        public void SetVibration(int index, float ms, float leftMotor, float rightMotor)
        {
            if (ms > vibrationDuration[index])
            {
                vibrationDuration[index] = ms;
            }
            if (leftMotor > vibrationLeftMotor[index])
            {
                vibrationLeftMotor[index] = leftMotor;
            }
            if (rightMotor > vibrationRightMotor[index])
            {
                vibrationRightMotor[index] = rightMotor;
            }
            // index serves both as the array slot and as the PlayerIndex. The array accesses above
            // throw first for values outside 0 to 3.
            GamePad.SetVibration((PlayerIndex)index, leftMotor, rightMotor);
        }

        /// <summary>
        /// Marks the snapshots as not a valid pair, so edge queries return false until the next
        /// update. Update() then shifts and reads as usual, while Update(int) takes a fresh reading
        /// without raising events, as on its first call. The stored vibration is left untouched.
        /// </summary>
        public void Reset()
        {
            controlsStateSet = false;
        }

        /// <summary>
        /// Polling-only frame update. It moves every latest snapshot into the old fields, reads the
        /// keyboard, the raw key table, the mouse and the gamepads, and then sets controlsStateSet.
        /// It raises no owner events and does not run the vibration countdown. It sets the flag
        /// even on its first call, so a key already held then counts as pressed against the
        /// default, all-released old snapshot.
        /// </summary>
        public void Update()
        {
            // Copies the elements rather than assigning the reference. GetKeyboardState below
            // writes into newScanKeyboardState in place, and with a shared array the saved table
            // would change along with it and no raw edge could be seen.
            Array.Copy(newScanKeyboardState, oldScanKeyboardState, oldScanKeyboardState.Length);
            oldKeyboardState = newKeyboardState;
            oldMouseState = newMouseState;
            newKeyboardState = Keyboard.GetState();
            GetKeyboardState(newScanKeyboardState);
            newMouseState = Mouse.GetState();
            // All four slots are copied before any of them is read again, because the compaction
            // below can write one player's state into a lower slot.
            for (int i = 0; i < 4; i++)
            {
                oldGamePadState[i] = newGamePadState[i];
            }
            // pad is the next slot to fill, and it advances only after a connected reading, so a
            // disconnected reading is overwritten by the next player's state. Example: players 1
            // and 3 connected, 0 and 2 not: player 1 lands in slot 0, player 3 in slot 1, and
            // slots 2 and 3 are not written, keeping their earlier contents.
            int pad = 0;
            for (int j = 0; j < 4; j++)
            {
                newGamePadState[pad] = GamePad.GetState((PlayerIndex)j);
                if (!newGamePadState[pad].IsConnected)
                {
                    continue;
                }
                pad++;
            }
            // Set after all the reads, so queries made after this call see a complete pair.
            controlsStateSet = true;
        }

        /// <summary>
        /// Frame update that also raises events on owner for every change between the two snapshots
        /// and advances the timed vibration by elapsedMilliseconds. Events come in this order:
        /// keyboard, mouse buttons, wheel, movement, then each connected pad. It does not refresh
        /// the raw key tables, so the Scan queries keep the values from the last Update() call.
        /// </summary>
        public void Update(int elapsedMilliseconds)
        {
            // First call, or first call after Reset: only the latest snapshots are filled, all
            // four pads by player index without compaction, and no event fires, so keys held at
            // start-up do not arrive as presses. The next call shifts these readings into the old
            // fields.
            if (!controlsStateSet)
            {
                newKeyboardState = Keyboard.GetState();
                newMouseState = Mouse.GetState();
                for (int i = 0; i < 4; i++)
                {
                    newGamePadState[i] = GamePad.GetState((PlayerIndex)i);
                }
                controlsStateSet = true;
                return;
            }
            // Shift before reading, as in Update(). Otherwise old and new would hold the same
            // reading and no transition would be found.
            oldKeyboardState = newKeyboardState;
            oldMouseState = newMouseState;
            for (int j = 0; j < 4; j++)
            {
                oldGamePadState[j] = newGamePadState[j];
            }
            newKeyboardState = Keyboard.GetState();
            newMouseState = Mouse.GetState();
            // Each of the 256 Keys values is checked for both edges. Owner's KeyPressed or
            // KeyReleased fires once per transition and never for a key that stays held or stays
            // up. Indexes with no named Keys member are passed as cast values.
            for (int k = 0; k <= 255; k++)
            {
                if (oldKeyboardState.IsKeyUp((Keys)k) && newKeyboardState.IsKeyDown((Keys)k))
                {
                    owner.KeyPressed((Keys)k);
                }
                else if (oldKeyboardState.IsKeyDown((Keys)k) && newKeyboardState.IsKeyUp((Keys)k))
                {
                    owner.KeyReleased((Keys)k);
                }
            }
            // flag is true only when the cursor is inside the viewport: 0 <= X < Width and 0 <= Y
            // < Height. With an 800x600 viewport, X = 800 or Y = -1 leaves it false. It gates
            // presses and wheel events but not releases or movement, so a button pressed outside
            // and released inside produces a release with no matching press.
            bool flag = false;
            if (newMouseState.X >= 0 && newMouseState.X < owner.GraphicsDevice.Viewport.Width && newMouseState.Y >= 0)
            {
                flag = newMouseState.Y < owner.GraphicsDevice.Viewport.Height;
            }
            // Each of the three buttons fires its own method and then the generic MouseKeyPressed
            // or MouseKeyReleased with its MouseButton value, in that order.
            if (oldMouseState.LeftButton == ButtonState.Released && newMouseState.LeftButton == ButtonState.Pressed)
            {
                if (flag)
                {
                    owner.MouseLeftKeyPressed();
                    owner.MouseKeyPressed(MouseButton.LEFT);
                }
            }
            else if (oldMouseState.LeftButton == ButtonState.Pressed && newMouseState.LeftButton == ButtonState.Released)
            {
                owner.MouseLeftKeyReleased();
                owner.MouseKeyReleased(MouseButton.LEFT);
            }
            if (oldMouseState.MiddleButton == ButtonState.Released && newMouseState.MiddleButton == ButtonState.Pressed)
            {
                if (flag)
                {
                    owner.MouseMiddleKeyPressed();
                    owner.MouseKeyPressed(MouseButton.MIDDLE);
                }
            }
            else if (oldMouseState.MiddleButton == ButtonState.Pressed && newMouseState.MiddleButton == ButtonState.Released)
            {
                owner.MouseMiddleKeyReleased();
                owner.MouseKeyReleased(MouseButton.MIDDLE);
            }
            if (oldMouseState.RightButton == ButtonState.Released && newMouseState.RightButton == ButtonState.Pressed)
            {
                if (flag)
                {
                    owner.MouseRightKeyPressed();
                    owner.MouseKeyPressed(MouseButton.RIGHT);
                }
            }
            else if (oldMouseState.RightButton == ButtonState.Pressed && newMouseState.RightButton == ButtonState.Released)
            {
                owner.MouseRightKeyReleased();
                owner.MouseKeyReleased(MouseButton.RIGHT);
            }
            // The test compares raw wheel values, so a change smaller than one notch, such as 60,
            // is still reported, as MouseWheelMoved(0) after truncation. Like presses, it needs
            // the cursor inside the viewport.
            if (oldMouseState.ScrollWheelValue != newMouseState.ScrollWheelValue && flag)
            {
                owner.MouseWheelMoved((newMouseState.ScrollWheelValue - oldMouseState.ScrollWheelValue) / 120);
            }
            // Movement fires whenever either coordinate changes, inside the viewport or not.
            // Example: old (100, 50) and new (103, 47) give MouseMovedBy(3, -3) and then
            // MouseMoved(103, 47).
            if (oldMouseState.X != newMouseState.X || oldMouseState.Y != newMouseState.Y)
            {
                Point oldPosition = MousePosition_Old();
                Point newPosition = MousePosition();
                owner.MouseMovedBy(new Point(newPosition.X - oldPosition.X, newPosition.Y - oldPosition.Y));
                owner.MouseMoved(newPosition);
            }
            // Same slot compaction as in Update(): pad advances only after a connected pad, and
            // only connected pads raise events or run vibration. A disconnected reading in slot
            // pad is overwritten by the next player, if there is one.
            int pad = 0;
            for (int l = 0; l < 4; l++)
            {
                newGamePadState[pad] = GamePad.GetState((PlayerIndex)l);
                if (!newGamePadState[pad].IsConnected)
                {
                    continue;
                }
                // Walks GamePadKeys 1 to 14. The triggers, 7 and 8, have no case here and are
                // handled by value below.
                for (int m = 1; m <= 14; m++)
                {
                    // Both states start as Pressed, so a value with no case compares Pressed with
                    // Pressed and matches neither edge.
                    ButtonState buttonState = ButtonState.Pressed;
                    ButtonState buttonState2 = ButtonState.Pressed;
                    switch ((GamePadKeys)m)
                    {
                        case GamePadKeys.A:
                            buttonState = oldGamePadState[pad].Buttons.A;
                            buttonState2 = newGamePadState[pad].Buttons.A;
                            break;
                        case GamePadKeys.B:
                            buttonState = oldGamePadState[pad].Buttons.B;
                            buttonState2 = newGamePadState[pad].Buttons.B;
                            break;
                        case GamePadKeys.X:
                            buttonState = oldGamePadState[pad].Buttons.X;
                            buttonState2 = newGamePadState[pad].Buttons.X;
                            break;
                        case GamePadKeys.Y:
                            buttonState = oldGamePadState[pad].Buttons.Y;
                            buttonState2 = newGamePadState[pad].Buttons.Y;
                            break;
                        case GamePadKeys.START:
                            buttonState = oldGamePadState[pad].Buttons.Start;
                            buttonState2 = newGamePadState[pad].Buttons.Start;
                            break;
                        case GamePadKeys.BACK:
                            buttonState = oldGamePadState[pad].Buttons.Back;
                            buttonState2 = newGamePadState[pad].Buttons.Back;
                            break;
                        case GamePadKeys.LEFT_SHOULDER:
                            buttonState = oldGamePadState[pad].Buttons.LeftShoulder;
                            buttonState2 = newGamePadState[pad].Buttons.LeftShoulder;
                            break;
                        case GamePadKeys.RIGHT_SHOULDER:
                            buttonState = oldGamePadState[pad].Buttons.RightShoulder;
                            buttonState2 = newGamePadState[pad].Buttons.RightShoulder;
                            break;
                        case GamePadKeys.DPAD_LEFT:
                            buttonState = oldGamePadState[pad].DPad.Left;
                            buttonState2 = newGamePadState[pad].DPad.Left;
                            break;
                        case GamePadKeys.DPAD_RIGHT:
                            buttonState = oldGamePadState[pad].DPad.Right;
                            buttonState2 = newGamePadState[pad].DPad.Right;
                            break;
                        case GamePadKeys.DPAD_UP:
                            buttonState = oldGamePadState[pad].DPad.Up;
                            buttonState2 = newGamePadState[pad].DPad.Up;
                            break;
                        case GamePadKeys.DPAD_DOWN:
                            buttonState = oldGamePadState[pad].DPad.Down;
                            buttonState2 = newGamePadState[pad].DPad.Down;
                            break;
                    }
                    // Only transitions raise events, each with the slot number: Released to
                    // Pressed calls GamePadButtonPressed, and Pressed to Released calls
                    // GamePadButtonReleased.
                    if (buttonState == ButtonState.Released && buttonState2 == ButtonState.Pressed)
                    {
                        owner.GamePadButtonPressed(pad, (GamePadKeys)m);
                    }
                    else if (buttonState == ButtonState.Pressed && buttonState2 == ButtonState.Released)
                    {
                        owner.GamePadButtonReleased(pad, (GamePadKeys)m);
                    }
                }
                // A trigger counts as held for any value above 0. Example: 0 to 0.1 raises
                // LEFT_TRIGGER pressed, 0.5 to 0.3 raises nothing, and 0.3 to 0 raises it
                // released.
                if (oldGamePadState[pad].Triggers.Left == 0f && newGamePadState[pad].Triggers.Left > 0f)
                {
                    owner.GamePadButtonPressed(pad, GamePadKeys.LEFT_TRIGGER);
                }
                else if (oldGamePadState[pad].Triggers.Left > 0f && newGamePadState[pad].Triggers.Left == 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.LEFT_TRIGGER);
                }
                if (oldGamePadState[pad].Triggers.Right == 0f && newGamePadState[pad].Triggers.Right > 0f)
                {
                    owner.GamePadButtonPressed(pad, GamePadKeys.RIGTH_TRIGGER);
                }
                else if (oldGamePadState[pad].Triggers.Right > 0f && newGamePadState[pad].Triggers.Right == 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.RIGTH_TRIGGER);
                }
                // Any change on either axis of the left stick raises the difference for the frame.
                // Example: (0.2, 0.0) to (0.5, -0.1) gives (0.3, -0.1).
                if (oldGamePadState[pad].ThumbSticks.Left.X != newGamePadState[pad].ThumbSticks.Left.X || oldGamePadState[pad].ThumbSticks.Left.Y != newGamePadState[pad].ThumbSticks.Left.Y)
                {
                    owner.GamePadLeftThumbStickMovedBy(pad, new Vector2(newGamePadState[pad].ThumbSticks.Left.X - oldGamePadState[pad].ThumbSticks.Left.X, newGamePadState[pad].ThumbSticks.Left.Y - oldGamePadState[pad].ThumbSticks.Left.Y));
                }
                // Each stick direction is a virtual button, held while its axis has the matching
                // strict sign; 0 counts as neither. Crossing from -0.3 straight to 0.4 in one
                // frame releases TH1_LEFT here and presses TH1_RIGHT in the next test. A negative
                // Y is DOWN and is tested before UP.
                if (oldGamePadState[pad].ThumbSticks.Left.X >= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Left.X < 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH1_LEFT);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Left.X >= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH1_LEFT);
                }
                if (oldGamePadState[pad].ThumbSticks.Left.X <= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Left.X > 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH1_RIGHT);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Left.X <= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH1_RIGHT);
                }
                if (oldGamePadState[pad].ThumbSticks.Left.Y >= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Left.Y < 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH1_DOWN);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Left.Y >= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH1_DOWN);
                }
                if (oldGamePadState[pad].ThumbSticks.Left.Y <= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Left.Y > 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH1_UP);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Left.Y <= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH1_UP);
                }
                // The right stick follows the same delta and sign-crossing rules as the left stick
                // and maps to the TH2 values.
                if (oldGamePadState[pad].ThumbSticks.Right.X != newGamePadState[pad].ThumbSticks.Right.X || oldGamePadState[pad].ThumbSticks.Right.Y != newGamePadState[pad].ThumbSticks.Right.Y)
                {
                    owner.GamePadRightThumbStickMovedBy(pad, new Vector2(newGamePadState[pad].ThumbSticks.Right.X - oldGamePadState[pad].ThumbSticks.Right.X, newGamePadState[pad].ThumbSticks.Right.Y - oldGamePadState[pad].ThumbSticks.Right.Y));
                }
                if (oldGamePadState[pad].ThumbSticks.Right.X >= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Right.X < 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH2_LEFT);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Right.X >= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH2_LEFT);
                }
                if (oldGamePadState[pad].ThumbSticks.Right.X <= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Right.X > 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH2_RIGHT);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Right.X <= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH2_RIGHT);
                }
                if (oldGamePadState[pad].ThumbSticks.Right.Y >= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Right.Y < 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH2_DOWN);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Right.Y >= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH2_DOWN);
                }
                if (oldGamePadState[pad].ThumbSticks.Right.Y <= 0f)
                {
                    if (newGamePadState[pad].ThumbSticks.Right.Y > 0f)
                    {
                        owner.GamePadButtonPressed(pad, GamePadKeys.TH2_UP);
                    }
                }
                else if (newGamePadState[pad].ThumbSticks.Right.Y <= 0f)
                {
                    owner.GamePadButtonReleased(pad, GamePadKeys.TH2_UP);
                }
                // The timed vibration is driven while either stored motor level is above 0. The
                // duration drops
                // by elapsedMilliseconds each frame. At 500 ms with 16 ms frames, the motors are
                // re-applied for 32 frames, and on the frame where the duration reaches 0 or less,
                // they are switched off.
                if (vibrationLeftMotor[pad] > 0f || vibrationRightMotor[pad] > 0f)
                {
                    if (vibrationDuration[pad] > 0f)
                    {
                        // The slot number pad indexes the stored arrays and is also cast to the
                        // PlayerIndex that is addressed.
                        GamePad.SetVibration((PlayerIndex)pad, vibrationLeftMotor[pad], vibrationRightMotor[pad]);
                        // The remainder can go below 0, for example 10 - 16 = -6. The next frame's
                        // else branch then treats it like 0 and resets it.
                        vibrationDuration[pad] -= (float)elapsedMilliseconds;
                    }
                    else
                    {
                        // Switching off clears both stored levels, so a later SetVibration starts
                        // its larger-value comparison from 0 again.
                        GamePad.SetVibration((PlayerIndex)pad, 0f, 0f);
                        vibrationDuration[pad] = 0f;
                        vibrationLeftMotor[pad] = 0f;
                        vibrationRightMotor[pad] = 0f;
                    }
                }
                // The slot advances only after a connected pad has been handled, matching the
                // continue above.
                pad++;
            }
        }
    }
}
