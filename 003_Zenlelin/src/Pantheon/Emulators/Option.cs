/*
 * Represents one named device option whose state is a single Status value. Press and Release hand
 * the option back to its Device, while the boolean properties read or overwrite that one field.
 * Because all the properties share status, setting one pair (pressed/released or enabled/disabled)
 * erases whatever the other pair held.
 */
using System;

namespace Pantheon.Emulators
{
    public class Option
    {
        public enum Status
        {
            NONE,
            ENABLED,
            DISABLED,
            PRESSED,
            DOWN,
            RELEASED,
            UP
        }

        public enum Type
        {
            NONE,
            BUTTON,
            SWITCH
        }

        public Device device;
        public Type type;
        public Status status;

        public string name;
        public string desc;

        public Option(Device device, Type type, Status status, string name, string desc)
        {
            this.device = device;
            this.type = type;
            this.status = status;

            this.name = name;
            this.desc = desc;
        }

        /// <summary>
        /// Delegates to the device, passing this option; the method itself does not change status.
        /// </summary>
        public void Press()
        {
            device.OptionPressed(this);
        }

        public void Release()
        {
            device.OptionReleased(this);
        }

        public bool Pressed
        {
            get
            {
                return status == Status.PRESSED;
            }
            // Writing false gives RELEASED, so Pressed = false makes Released read true; the
            // Released setter mirrors this.
            set
            {
                status = value ? Status.PRESSED : Status.RELEASED;
            }
        }

        /// <summary>
        /// Has no setter: DOWN and UP are reachable only by assigning status directly.
        /// </summary>
        public bool IsDown
        {
            get
            {
                return status == Status.DOWN;
            }
        }

        public bool Released
        {
            get
            {
                return status == Status.RELEASED;
            }
            set
            {
                status = value ? Status.RELEASED : Status.PRESSED;
            }
        }

        public bool IsUp
        {
            get
            {
                return status == Status.UP;
            }
        }

        public bool Enabled
        {
            get
            {
                return status == Status.ENABLED;
            }
            set
            {
                status = value ? Status.ENABLED : Status.DISABLED;
            }
        }

        public bool Disabled
        {
            get
            {
                return status == Status.DISABLED;
            }
            // Disabled = false sets ENABLED, the same as Enabled = true.
            set
            {
                status = value ? Status.DISABLED : Status.ENABLED;
            }
        }
    }
}
