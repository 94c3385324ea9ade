/*
 * Defines the base emulated machine: fields for the chips a platform wires up, media and speed
 * settings read from the program's XML element, and virtual hooks that default to doing nothing.
 * The Emulator builds a platform subclass from this element, calls one Initialize overload with
 * ROM bytes or a folder path, then calls Update and Run once per frame and Terminate when its loop
 * ends. Between frames the Emulator's game thread calls GetSnapshot and SetSnapshot for save and
 * load. The base methods return empty, false, null or zero, so a subclass overrides only what its
 * machine supports. GetControls builds the key-binding list shown to the user, partly from
 * GetOptions.
 */
using System.Collections.Generic;
using System.Xml;
using Pantheon.Utils;

/* *
 * A device: an emulated machine that runs a program.
 */
namespace Pantheon.Emulators
{
    public class Device
    {
        /* *
         * Generic device data.
         */
        public double FRAME_TIME_MS = 0;
        /// <summary>
        /// cpu2 is a second processor slot. The CPU-taking overloads of GetProgramCode,
        /// IsProgramCodeDirty, GetDataBlock, GetDataBlockTitle and GetDataBlockInfo take a
        /// processor as a parameter, so the caller chooses which one they describe.
        /// </summary>
        public CPU cpu = null;
        public CPU cpu2 = null;
        public Memory memory = null;
        public Display display = null;
        public Sound sound = null;
        public Controller controller = null;
        public Keyboard keyboard = null;
        /// <summary>
        /// Holds the element passed to the constructor. programTitle comes from its Name child, and
        /// the Initialize overloads set programROM and programFolder. Nothing in this class assigns
        /// biosROM.
        /// </summary>
        public XmlElement programElem = null;
        public string programTitle = null;
        public byte[] biosROM = null;
        public byte[] programROM = null;
        public string programFolder = null;

        /* *
         * Media types.
         */
        public const int MEDIA_CARTRIDGE = 0;
        /// <summary>
        /// Values for mediaType. A Media child with text that none of these names match leaves
        /// mediaType at MEDIA_CARTRIDGE.
        /// </summary>
        public const int MEDIA_CASSETTE = 1;
        public const int MEDIA_DISKETTE = 2;
        public const int MEDIA_SNAPSHOT = 100;
        public const int MEDIA_BASIC = 101;
        public int mediaType = MEDIA_CARTRIDGE;

        /* *
         * Extra device control data.
         */
        public const int IO_START = 0;
        public const int IO_CONTINUE = 1;
        public const int IO_STOP = 2;
        public const int IO_READ = 3;
        public const int IO_WRITE = 4;
        /// <summary>
        /// Defaults to 1 and is replaced only when the program element has a SpeedBoost child.
        /// </summary>
        public int speedBoost = 1;

        /* *
         * The CPU states the chips request, by their names.
         */
        public class State
        {
            /// <summary>
            /// Maps the names chips use for CPU requests onto CPU constants: IRQ is the
            /// non-maskable interrupt value, WSYNC is halt and NONE is run.
            /// </summary>
            public const uint IRQ = CPU.IRQ_NONMASKABLE;
            public const uint WSYNC = CPU.HALT;
            public const uint NONE = CPU.RUN;
        }

        /// <summary>
        /// IRQPROCESSED is the same value as CPU.IRQ_MASKABLE.
        /// </summary>
        public class CpuState
        {
            public const uint IRQPROCESSED = CPU.IRQ_MASKABLE;
        }

        /* *
         * Constructor with the game data root.
         */
        public Device(XmlElement programElem)
        {
            // Reads only the Name, Media and SpeedBoost children. Chip fields stay null here for
            // the subclass to fill.
            this.programElem = programElem;
            this.programTitle = DOM.GetChildValue(programElem, "Name");
            if (DOM.HasChild(programElem, "Media"))
            {
                // The text is upper-cased before the switch, so "cassette" and "Cassette" both
                // select MEDIA_CASSETTE.
                switch (DOM.GetChildValue(programElem, "Media").ToUpper())
                {
                    case "CARTRIDGE": mediaType = MEDIA_CARTRIDGE; break;
                    case "CASSETTE": mediaType = MEDIA_CASSETTE; break;
                    case "DISKETTE": mediaType = MEDIA_DISKETTE; break;
                    case "SNAPSHOT": mediaType = MEDIA_SNAPSHOT; break;
                    case "BASIC": mediaType = MEDIA_BASIC; break;
                }
            }
            // The SpeedBoost child is read as an integer through DOM.GetChildValueInt.
            if (DOM.HasChild(programElem, "SpeedBoost")) speedBoost = DOM.GetChildValueInt(programElem, "SpeedBoost");
        }

        /* *
         * Application methods.
         */
        public virtual bool Initialize(byte[] programROM)
        {
            // The base version only stores the bytes, which may be null, and reports success. The
            // Emulator reports a failed state when an override returns false.
            this.programROM = programROM;
            return true;
        }

        /// <summary>
        /// Used by the Emulator when there are no ROM bytes to load. The path it passes points into
        /// the application's folder for this platform and program.
        /// </summary>
        public virtual bool Initialize(string programFolder)
        {
            this.programFolder = programFolder;
            return true;
        }

        /// <summary>
        /// The Emulator's status text divides this by 1000 to show seconds of emulated time, so the
        /// base value of 0 shows as 0.0.
        /// </summary>
        public virtual double GetCurrentTimeMS() { return 0; }

        public virtual Display GetDisplay() { return display; }

        public virtual Sound GetSound() { return sound; }

        /// <summary>
        /// The Emulator's GetDeviceStatus returns this value as it is, so the base null passes
        /// straight through.
        /// </summary>
        public virtual string GetStatus() { return null; }

        /// <summary>
        /// An index from 0 to 3 lists the joystick and gamepad bindings for player index+1, because
        /// Settings numbers players from 1. Index 4 lists function-key actions. Any other index
        /// returns an empty list.
        /// </summary>
        public virtual List<Control> GetControls(int index)
        {
            List<Control> controls = new List<Control>();
            if (index >= 0 && index < 4)
            {
                Control control = new Control(Controller.Command.LEFT);
                control.Title = "Left";
                control.Description = "Joystick / Gamepad - left";
                // Each entry looks up the key bound to its command for this player and stores that
                // key's display name.
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.LEFT, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.RIGHT);
                control.Title = "Right";
                control.Description = "Joystick / Gamepad - right";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.RIGHT, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.UP);
                control.Title = "Up";
                control.Description = "Joystick / Gamepad - up";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.UP, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.DOWN);
                control.Title = "Down";
                control.Description = "Joystick / Gamepad - down";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.DOWN, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.BUTTON1);
                control.Title = "Button 1";
                control.Description = "Joystick Fire 1 / Gamepad A";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.BUTTON1, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.BUTTON2);
                control.Title = "Button 2";
                control.Description = "Joystick Fire 2 / Gamepad B";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.BUTTON2, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.BUTTON3);
                control.Title = "Button 3";
                control.Description = "Gamepad X";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.BUTTON3, index + 1));
                controls.Add(control);
                control = new Control(Controller.Command.BUTTON4);
                control.Title = "Button 4";
                control.Description = "Gamepad Y";
                control.Key = XNA.Input.KeyName(Settings.Controls_GetKey(Controller.Command.BUTTON4, index + 1));
                controls.Add(control);
            }
            else if (index == 4)
            {
                // At most the first five options are considered. Each option with a non-empty
                // description is bound to F1 to F5 by its position, so a skipped option still uses
                // up its key. For example, if option 0 has no description, option 1 is listed as
                // F2.
                List<Option> options = GetOptions();
                for (int iCtrl = 0; iCtrl < options.Count && iCtrl < 5; iCtrl++)
                {
                    Option option = options[iCtrl];
                    if (option.desc != null && option.desc != "")
                    {
                        Control control = new Control(Controller.Command.CUSTOM);
                        control.Title = option.name;
                        control.Description = option.desc;
                        control.Key = "F" + (iCtrl + 1);
                        controls.Add(control);
                    }
                }
                // These seven entries from F6 to F12, including Ctrl+F9, are always appended after
                // the option keys, whatever the number of options.
                Control control1 = new Control(Controller.Command.CUSTOM);
                control1.Title = "Volume -";
                control1.Description = "Sound volume down";
                control1.Key = "F6";
                controls.Add(control1);
                Control control2 = new Control(Controller.Command.CUSTOM);
                control2.Title = "Volume +";
                control2.Description = "Sound volume up";
                control2.Key = "F7";
                controls.Add(control2);
                Control control3 = new Control(Controller.Command.CUSTOM);
                control3.Title = "Restart";
                control3.Description = "Restart device";
                control3.Key = "F8";
                controls.Add(control3);
                Control control4 = new Control(Controller.Command.CUSTOM);
                control4.Title = "CRT";
                control4.Description = "CRT mode on/off";
                control4.Key = "F9";
                controls.Add(control4);
                Control control5 = new Control(Controller.Command.CUSTOM);
                control5.Title = "Screen";
                control5.Description = "Change screen size";
                control5.Key = "Ctrl+F9";
                controls.Add(control5);
                Control control6 = new Control(Controller.Command.CUSTOM);
                control6.Title = "Options";
                control6.Description = "Show/hide options";
                control6.Key = "F10";
                controls.Add(control6);
                Control control7 = new Control(Controller.Command.CUSTOM);
                control7.Title = "Load";
                control7.Description = "Load saved game";
                control7.Key = "F11";
                controls.Add(control7);
                Control control8 = new Control(Controller.Command.CUSTOM);
                control8.Title = "Save";
                control8.Description = "Save current game";
                control8.Key = "F12";
                controls.Add(control8);
            }
            return controls;
        }

        public virtual void KeyPressed(int index) { }

        public virtual void KeyReleased(int index) { }

        /// <summary>
        /// With this empty default, index 4 of GetControls lists only the fixed F6 to F12 entries.
        /// </summary>
        public virtual List<Option> GetOptions() { return new List<Option>(); }

        public virtual void OptionPressed(Option option) { }

        public virtual void OptionPressed(int index) { }

        public virtual void OptionReleased(Option option) { }

        public virtual void OptionReleased(int index) { }

        /// <summary>
        /// These debugger queries default to "nothing available": false for the code and dirty
        /// checks, null for vectors and titles.
        /// </summary>
        public virtual bool GetProgramCode(List<ProgramLine> programCode) { return false; }

        public virtual bool GetProgramCode(List<ProgramLine> programCode, CPU cpu) { return false; }

        public virtual bool IsProgramCodeDirty() { return false; }

        public virtual bool IsProgramCodeDirty(CPU cpu) { return false; }

        public virtual uint[] GetVectors() { return null; }

        public virtual string GetVectorDescription(uint location) { return null; }

        public virtual string GetDebugTitle() { return null; }

        /// <summary>
        /// Data-block queries default to false and empty strings, so a device without overrides
        /// shows no memory views.
        /// </summary>
        public virtual bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot) { return false; }

        public virtual bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot, CPU cpu) { return false; }

        public virtual string GetDataBlockTitle(int index) { return ""; }

        public virtual string GetDataBlockTitle(int index, CPU cpu) { return ""; }

        public virtual string GetDataBlockInfo(int index) { return ""; }

        public virtual string GetDataBlockInfo(int index, CPU cpu) { return ""; }

        public virtual string GetRuntimeStatus() { return ""; }

        /// <summary>
        /// The Emulator passes bytes 4 and 5 of the saved-state file here. With the base false,
        /// HasSavedState reports no usable save.
        /// </summary>
        public virtual bool CheckSnapshot(byte deviceID, byte release) { return false; }

        /// <summary>
        /// Called on the game thread between frames, for save and load requests. The Emulator
        /// ignores the return value.
        /// </summary>
        public virtual bool GetSnapshot(Snapshot snapshot) { return false; }

        public virtual bool SetSnapshot(Snapshot snapshot) { return false; }

        /// <summary>
        /// Memory and port hooks do nothing by default. Reads return 0.
        /// </summary>
        public virtual void Memory_Reading(uint location) { }

        public virtual void Memory_Writing(uint location) { }

        public virtual byte Memory_Read(uint location) { return 0; }

        public virtual void Memory_Write(uint location, byte val) { }

        public virtual void Port_Reading(uint index) { }

        public virtual void Port_Writing(uint index) { }

        public virtual byte Port_Read(uint index) { return 0; }

        public virtual void Port_Write(uint index, byte val) { }

        public virtual void ResetExternalDevices() { }

        /// <summary>
        /// Call, return and trap checks return 0 by default.
        /// </summary>
        public virtual int Check_SubroutineCall(uint address) { return 0; }

        public virtual int Check_SubroutineReturn(uint address) { return 0; }

        public virtual int Check_InterruptReturn(uint address) { return 0; }

        public virtual int Check_Trap(uint index) { return 0; }

        /// <summary>
        /// Called once per frame just before Run.
        /// </summary>
        public virtual void Update() { }

        /// <summary>
        /// The Emulator calls this once per frame. Returning false ends its loop and reports a
        /// failed state.
        /// </summary>
        public virtual bool Run() { return true; }

        public virtual bool Debug(Debugger debugger) { return true; }

        /// <summary>
        /// Called once after the Emulator's frame loop ends, just before it sets TERMINATED.
        /// </summary>
        public virtual bool Terminate() { return true; }
    }
}
