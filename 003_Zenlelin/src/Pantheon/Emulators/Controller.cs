/*
 * Describes one emulated input device read from an XML element. The constructor turns attribute
 * flags and numbers into public fields and maps the element's text to a Type. Player-slot arrays
 * are sized by MISCELLANEOUS_CONTROLS and indexed with the CONTROLLER_n constants. Keybinds are
 * filled from attributes only for the keyboard type, while player and cursor start zeroed. The
 * nested Command, Commands, KeyBind and Cursor types give per-direction, per-button shapes for
 * bindings and live state.
 */
using System;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class Controller
    {
        /// <summary>
        /// Values stored in rotation; the single field holds either a rotation or a flip, never
        /// both.
        /// </summary>
        public const int ROTATION_NONE = 0;
        public const int ROTATION_LEFT = 1;
        public const int ROTATION_RIGHT = 2;
        public const int FLIP_HORIZONTAL = 3;
        public const int FLIP_VERTICAL = 4;
        public const int FLIP_BOTH = 5;

        /// <summary>
        /// Indices into keybinds and player. MISCELLANEOUS_CONTROLS is also their length, so only
        /// CONTROLLER_1 through CONTROLLER_4 are valid indices.
        /// </summary>
        public const int CONTROLLER_1 = 0;
        public const int CONTROLLER_2 = 1;
        public const int CONTROLLER_3 = 2;
        public const int CONTROLLER_4 = 3;
        public const int MISCELLANEOUS_CONTROLS = 4;

        public enum Command
        {
            CUSTOM,
            LEFT,
            RIGHT,
            UP,
            DOWN,
            BUTTON1,
            BUTTON2,
            BUTTON3,
            BUTTON4
        }

        public enum Type
        {
            NONE,
            JOYSTICK,
            GAMEPAD,
            PADDLE,
            BUTTONS,
            STEERING,
            TRACKBALL,
            KEYBOARD,
            KEYBOARD_CONFIGURABLE,
            LIGHTGUN
        }

        /// <summary>
        /// Position as two floats plus one button flag; the class holds a single cursor, not one
        /// per player.
        /// </summary>
        public struct Cursor
        {
            public float x_pos;
            public float y_pos;
            public bool button;
        }

        public struct Commands
        {
            public bool up;
            public bool down;
            public bool left;
            public bool right;
            public bool button1;
            public bool button2;
            public bool button3;
            public bool button4;
        }

        public struct KeyBind
        {
            public string left;
            public string right;
            public string up;
            public string down;
            public string button1;
            public string button2;
            public string button3;
            public string button4;

            /// <summary>
            /// The constructor never sets these, so they start false along with the rest of the
            /// struct.
            /// </summary>
            public bool up_wasPressed;
            public bool down_wasPressed;
            public bool left_wasPressed;
            public bool right_wasPressed;
            public bool button1_wasPressed;
            public bool button2_wasPressed;
            public bool button3_wasPressed;
            public bool button4_wasPressed;
        }

        public Type type;
        public bool analog;
        public bool swappedButtons;
        public bool merged;
        /// <summary>
        /// This is 1 when neither swap attribute is present, 2 for "swapped" and 4 for "swapped4".
        /// If both appear, "swapped" wins because the second test sits in an else.
        /// </summary>
        public int swapped = 1;

        public int rotation;
        public bool fix;
        public bool force;

        public int speed;
        public int range;
        public int verticalFix;
        public int horizontalFix;

        public KeyBind[] keybinds = new KeyBind[MISCELLANEOUS_CONTROLS];
        public Cursor cursor;

        /// <summary>
        /// Per-player live command state; the constructor leaves every flag false.
        /// </summary>
        public Commands[] player = new Commands[MISCELLANEOUS_CONTROLS];

        /// <summary>
        /// A field whose attribute is missing keeps its default: false, 0 or null, or 1 for
        /// swapped.
        /// </summary>
        public Controller(XmlElement elem)
        {
            analog = DOM.HasAttribute(elem, "analog");
            merged = DOM.HasAttribute(elem, "merged");

            // Determins if controller 1 should be swapped with controller 2
            if (DOM.HasAttribute(elem, "swapped"))
                swapped = 2;
            else if (DOM.HasAttribute(elem, "swapped4"))
                swapped = 4;

            // Determines if buttons should be swapped
            swappedButtons = DOM.HasAttribute(elem, "swappedButtons");

            // Determines if the joystick is rotated/flipped
            if (DOM.HasAttributeEqual(elem, "rotation", "left"))
                rotation = ROTATION_LEFT;
            // The five tests run independently, so the last match wins. For example,
            // rotation="left" with flip="both" ends at FLIP_BOTH (5), and any flip overrides a
            // rotation. With neither attribute, rotation stays ROTATION_NONE (0).
            if (DOM.HasAttributeEqual(elem, "rotation", "right"))
                rotation = ROTATION_RIGHT;
            if (DOM.HasAttributeEqual(elem, "flip", "horizontal"))
                rotation = FLIP_HORIZONTAL;
            if (DOM.HasAttributeEqual(elem, "flip", "vertical"))
                rotation = FLIP_VERTICAL;
            if (DOM.HasAttributeEqual(elem, "flip", "both"))
                rotation = FLIP_BOTH;

            // These flags follow DOM.HasAttribute alone, so the attribute's value is never read.
            fix = DOM.HasAttribute(elem, "fix");
            force = DOM.HasAttribute(elem, "force");

            // Controller specific attributes
            if (DOM.HasAttribute(elem, "range"))
                range = DOM.GetAttributeInt(elem, "range");
            // Like range, each number is read only when its attribute exists, so a missing one
            // leaves the field at 0.
            if (DOM.HasAttribute(elem, "speed"))
                speed = DOM.GetAttributeInt(elem, "speed");
            if (DOM.HasAttribute(elem, "vFix"))
                verticalFix = DOM.GetAttributeInt(elem, "vFix");
            if (DOM.HasAttribute(elem, "hFix"))
                horizontalFix = DOM.GetAttributeInt(elem, "hFix");

            // Matches the element's text case-insensitively through ToLower. Text matching no case
            // leaves type at NONE, and no text maps to KEYBOARD_CONFIGURABLE.
            switch (DOM.GetValue(elem).ToLower())
            {
                case "joystick":
                    type = Type.JOYSTICK;
                    break;

                case "gamepad":
                    type = Type.GAMEPAD;
                    break;

                case "paddle":
                    type = Type.PADDLE;
                    break;

                case "buttons":
                    type = Type.BUTTONS;
                    break;

                case "steering":
                    type = Type.STEERING;
                    break;

                case "trackball":
                    type = Type.TRACKBALL;
                    break;

                // Only this type reads key names, and each attribute's suffix picks the slot. For
                // example, "button2_1" goes to keybinds[CONTROLLER_1].button2 and "left2" to
                // keybinds[CONTROLLER_2].left. Controllers 3 and 4, button3 and button4 are never
                // filled here, and absent attributes leave their strings null.
                case "keyboard":
                    {
                        type = Type.KEYBOARD;

                        // Extract keybindings
                        if (DOM.HasAttribute(elem, "left1"))
                            keybinds[CONTROLLER_1].left = DOM.GetAttributeValue(elem, "left1");
                        if (DOM.HasAttribute(elem, "left2"))
                            keybinds[CONTROLLER_2].left = DOM.GetAttributeValue(elem, "left2");

                        if (DOM.HasAttribute(elem, "right1"))
                            keybinds[CONTROLLER_1].right = DOM.GetAttributeValue(elem, "right1");
                        if (DOM.HasAttribute(elem, "right2"))
                            keybinds[CONTROLLER_2].right = DOM.GetAttributeValue(elem, "right2");

                        if (DOM.HasAttribute(elem, "up1"))
                            keybinds[CONTROLLER_1].up = DOM.GetAttributeValue(elem, "up1");
                        if (DOM.HasAttribute(elem, "up2"))
                            keybinds[CONTROLLER_2].up = DOM.GetAttributeValue(elem, "up2");

                        if (DOM.HasAttribute(elem, "down1"))
                            keybinds[CONTROLLER_1].down = DOM.GetAttributeValue(elem, "down1");
                        if (DOM.HasAttribute(elem, "down2"))
                            keybinds[CONTROLLER_2].down = DOM.GetAttributeValue(elem, "down2");

                        if (DOM.HasAttribute(elem, "button1_1"))
                            keybinds[CONTROLLER_1].button1 = DOM.GetAttributeValue(elem, "button1_1");
                        if (DOM.HasAttribute(elem, "button1_2"))
                            keybinds[CONTROLLER_2].button1 = DOM.GetAttributeValue(elem, "button1_2");

                        if (DOM.HasAttribute(elem, "button2_1"))
                            keybinds[CONTROLLER_1].button2 = DOM.GetAttributeValue(elem, "button2_1");
                        if (DOM.HasAttribute(elem, "button2_2"))
                            keybinds[CONTROLLER_2].button2 = DOM.GetAttributeValue(elem, "button2_2");
                    }
                    break;

                case "lightgun":
                    type = Type.LIGHTGUN;
                    break;
            }
        }
    }
}
