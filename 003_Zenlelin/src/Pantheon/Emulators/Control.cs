/*
 * Holds one configurable input entry: a Controller.Command with display text and a key name, plus
 * an initial key and a changed flag that only callers update.
 */
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class Control
    {
        public Controller.Command type;

        string title;
        string description;
        string key;

        /// <summary>
        /// Kept apart from Key; nothing in this class copies one into the other or compares them.
        /// </summary>
        public string initialKey;
        bool changed;

        public Control(Controller.Command type)
        {
            this.type = type;
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// Derived from Changed alone: "Bold" when the flag is set, "Normal" otherwise, so editing
        /// Key without setting Changed leaves it "Normal".
        /// </summary>
        public string FontWeight
        {
            get
            {
                if (!changed)
                    return "Normal";

                return "Bold";
            }
        }

        public bool Changed
        {
            get
            {
                return changed;
            }
            set
            {
                changed = value;
            }
        }
    }
}
