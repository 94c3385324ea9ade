/*
 * Tracks the state of a configured set of keys. The constructor filters the given Keys list by the
 * element's disableKeys and records ignoreKeys. It then resolves cursor and modifier bindings to
 * list positions and builds a lookup from key code to position. State lives in keyStatus, one int
 * per position holding KEY_UP, KEY_PRESSED, KEY_DOWN or KEY_RELEASED, and the queries here only
 * read it. Keys-based queries go through the keyIndex lookup, so that lookup must be rebuilt
 * whenever keyList changes, as RemoveKey does.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    public class Keyboard
    {
        public const int KEY_UP = 0;
        public const int KEY_PRESSED = 1;
        public const int KEY_DOWN = 2;
        public const int KEY_RELEASED = 3;

        /// <summary>
        /// Offset for F1 to F4 bindings that are not in keyList: GetKeyIndex("F3") returns 1002
        /// when F3 is not listed. Such values are not positions in keyStatus.
        /// </summary>
        public const int KEY_BIND_FUNCTION_KEY = 1000;

        public Keys[] keyList;
        public Keys[] ignoreKeyList;
        /// <summary>
        /// Sized from the list as passed to the constructor, before disableKeys filtering, so it
        /// has at least as many entries as keyList. Every entry starts at 0, which is KEY_UP.
        /// </summary>
        public int[] keyStatus;

        /// <summary>
        /// Maps a key code, cast to int, to its position in keyList, or to -1 when the key is
        /// absent; key codes must be below 256.
        /// </summary>
        int[] keyIndex = new int[256];

        /// <summary>
        /// Positions in keyList found by name, or 1000 to 1003 for F1 to F4; -1 when the name
        /// matches nothing.
        /// </summary>
        public int keyBindCursorLeft = -1;
        public int keyBindCursorRight = -1;
        public int keyBindCursorUp = -1;
        public int keyBindCursorDown = -1;
        public int keyBindRightCtrl = -1;
        public int keyBindRightAlt = -1;

        public Keyboard(XmlElement elem, Keys[] keyList)
        {
            keyStatus = new int[keyList.Length];

            if (DOM.HasAttribute(elem, "disableKeys"))
            {
                // Names are compared with the Keys enum name by exact, case-sensitive match, so
                // "NumPad1" matches but "numpad1" does not.
                string[] disableKeys = Text.SplitString(DOM.GetAttributeValue(elem, "disableKeys"), ",");

                for (int i = 0; i < disableKeys.Length; i++)
                {
                    // Shrinks the list by the number of keys the name matches, so a name that is
                    // not in keyList leaves it whole.
                    Keys[] tempKeyList = new Keys[keyList.Length];
                    int index = 0;

                    for (int j = 0; j < keyList.Length; j++)
                    {
                        if (!keyList[j].ToString().Equals(disableKeys[i]))
                        {
                            tempKeyList[index] = keyList[j];
                            index++;
                        }
                    }

                    Array.Resize(ref tempKeyList, index);
                    keyList = tempKeyList;
                }
            }

            if (DOM.HasAttribute(elem, "ignoreKeys"))
            {
                string[] ignoreKeys = Text.SplitString(DOM.GetAttributeValue(elem, "ignoreKeys"), ",");

                // One slot per listed name, filled from the already filtered keyList, so a key
                // disabled above cannot be found here.
                ignoreKeyList = new Keys[ignoreKeys.Length];

                for (int i = 0; i < ignoreKeys.Length; i++)
                {
                    for (int j = 0; j < keyList.Length; j++)
                    {
                        if (keyList[j].ToString().Equals(ignoreKeys[i]))
                        {
                            ignoreKeyList[i] = keyList[j];
                        }
                    }
                }
            }

            // Stored after filtering and before the bindings below, because GetKeyIndex(string)
            // searches this field.
            this.keyList = keyList;

            keyBindCursorLeft = GetKeyIndex(DOM.GetAttributeValue(elem, "left"));
            keyBindCursorRight = GetKeyIndex(DOM.GetAttributeValue(elem, "right"));
            keyBindCursorUp = GetKeyIndex(DOM.GetAttributeValue(elem, "up"));
            keyBindCursorDown = GetKeyIndex(DOM.GetAttributeValue(elem, "down"));

            keyBindRightCtrl = GetKeyIndex(DOM.GetAttributeValue(elem, "rctrl"));
            keyBindRightAlt = GetKeyIndex(DOM.GetAttributeValue(elem, "ralt"));

            // Must run last so the Keys-based queries see the final list.
            CreateKeyIndexList();
        }

        /// <summary>
        /// Drops every occurrence of the key and rebuilds keyIndex, so later positions shift down.
        /// For example, removing the key at position 2 of 5 moves positions 3 and 4 to 2 and 3.
        /// </summary>
        void RemoveKey(Keys key)
        {
            Keys[] tempKeyList = new Keys[keyList.Length];
            int index = 0;

            for (int i = 0; i < keyList.Length; i++)
            {
                if (keyList[i] != key)
                {
                    tempKeyList[index] = keyList[i];
                    index++;
                }
            }

            Array.Resize(ref tempKeyList, index);
            keyList = tempKeyList;
            CreateKeyIndexList();
        }

        /// <summary>
        /// Resets all 256 slots to -1 first so keys removed since the last build read as absent. If
        /// keyList holds a key twice, its later position wins.
        /// </summary>
        void CreateKeyIndexList()
        {
            for (int i = 0; i < 256; i++)
                keyIndex[i] = -1;

            for (int i = 0; i < keyList.Length; i++)
                keyIndex[(int)keyList[i]] = i;
        }

        /// <summary>
        /// Searches linearly by enum name and returns the first listed match. Only a name absent
        /// from keyList falls back to F1 to F4, so "F2" gives 1001; anything else gives -1.
        /// </summary>
        public int GetKeyIndex(string key)
        {
            for (int i = 0; i < keyList.Length; i++)
                if (keyList[i].ToString().Equals(key))
                    return i;

            if (key == "F1")
                return KEY_BIND_FUNCTION_KEY + 0;
            if (key == "F2")
                return KEY_BIND_FUNCTION_KEY + 1;
            if (key == "F3")
                return KEY_BIND_FUNCTION_KEY + 2;
            if (key == "F4")
                return KEY_BIND_FUNCTION_KEY + 3;

            return -1;
        }

        /// <summary>
        /// Constant-time lookup through keyIndex; a key code of 256 or more makes the array access
        /// throw.
        /// </summary>
        public int GetKeyIndex(Keys key)
        {
            return keyIndex[(int)key];
        }

        /// <summary>
        /// Scans from position 0 and returns the first key in KEY_PRESSED, or -1, so only the
        /// lowest qualifying position is reported. KeyDown, KeyReleased and KeyUp scan the same
        /// way.
        /// </summary>
        public int KeyPressed()
        {
            for (int i = 0; i < keyStatus.Length; i++)
                if (keyStatus[i] == KEY_PRESSED)
                    return i;

            return -1;
        }

        /// <summary>
        /// The index must be a keyStatus position; a function-key value from GetKeyIndex(string)
        /// lies outside that range.
        /// </summary>
        public bool IsKeyPressed(int index)
        {
            return keyStatus[index] == KEY_PRESSED;
        }

        /// <summary>
        /// Returns false for a key not in keyList instead of indexing with -1, and the other
        /// Keys-based queries use the same guard.
        /// </summary>
        public bool IsKeyPressed(Keys key)
        {
            int index = GetKeyIndex(key);

            if (index == -1)
                return false;

            return keyStatus[index] == KEY_PRESSED;
        }

        public int KeyDown()
        {
            for (int i = 0; i < keyStatus.Length; i++)
                if (keyStatus[i] == KEY_DOWN)
                    return i;

            return -1;
        }

        public bool IsKeyDown(int index)
        {
            return keyStatus[index] == KEY_DOWN;
        }

        public bool IsKeyDown(Keys key)
        {
            int index = GetKeyIndex(key);
            if (index == -1) return false;

            return keyStatus[index] == KEY_DOWN;
        }

        public bool IsKeyDownOrPressed(Keys key)
        {
            int index = GetKeyIndex(key);

            if (index == -1)
                return false;

            return keyStatus[index] == KEY_DOWN || keyStatus[index] == KEY_PRESSED;
        }

        public int KeyReleased()
        {
            for (int i = 0; i < keyStatus.Length; i++)
                if (keyStatus[i] == KEY_RELEASED)
                    return i;

            return -1;
        }

        public bool IsKeyReleased(int index)
        {
            return keyStatus[index] == KEY_RELEASED;
        }

        public bool IsKeyReleased(Keys key)
        {
            int index = GetKeyIndex(key);
            if (index == -1) return false;

            return keyStatus[index] == KEY_RELEASED;
        }

        /// <summary>
        /// Returns 0 whenever position 0 is up, which includes the initial all-zero keyStatus.
        /// </summary>
        public int KeyUp()
        {
            for (int i = 0; i < keyStatus.Length; i++)
                if (keyStatus[i] == KEY_UP)
                    return i;

            return -1;
        }

        public bool IsKeyUp(int index)
        {
            return keyStatus[index] == KEY_UP;
        }

        public bool IsKeyUp(Keys key)
        {
            int index = GetKeyIndex(key);

            if (index == -1)
                return false;

            return keyStatus[index] == KEY_UP;
        }

        /// <summary>
        /// A key not in keyList gives false here too, even though it is not down.
        /// </summary>
        public bool IsKeyUpOrReleased(Keys key)
        {
            int index = GetKeyIndex(key);

            if (index == -1)
                return false;

            return keyStatus[index] == KEY_UP || keyStatus[index] == KEY_RELEASED;
        }

        /// <summary>
        /// Linear match against ignoreKeyList; the result is false when no ignoreKeys attribute was
        /// given, since the list is then null.
        /// </summary>
        public bool IsIgnored(Keys key)
        {
            if (ignoreKeyList != null)
            {
                for (int i = 0; i < ignoreKeyList.Length; i++)
                {
                    if (key == ignoreKeyList[i])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on commas and maps each supported name to its Keys value. The switch covers
        /// digits, letters, numpad digits, Enter, Back and Delete only, and any other name leaves
        /// its slot at default(Keys). Order and duplicates are kept, and the result fits the
        /// constructor's keyList parameter.
        /// </summary>
        public static Keys[] ListFromString(string str)
        {
            string[] keys = Text.SplitString(str, ",");
            Keys[] keyList = new Keys[keys.Length];

            for (int i = 0; i < keys.Length; i++)
            {
                switch (keys[i])
                {
                    case "D0": keyList[i] = Keys.D0; break;
                    case "D1": keyList[i] = Keys.D1; break;
                    case "D2": keyList[i] = Keys.D2; break;
                    case "D3": keyList[i] = Keys.D3; break;
                    case "D4": keyList[i] = Keys.D4; break;
                    case "D5": keyList[i] = Keys.D5; break;
                    case "D6": keyList[i] = Keys.D6; break;
                    case "D7": keyList[i] = Keys.D7; break;
                    case "D8": keyList[i] = Keys.D8; break;
                    case "D9": keyList[i] = Keys.D9; break;

                    case "A": keyList[i] = Keys.A; break;
                    case "B": keyList[i] = Keys.B; break;
                    case "C": keyList[i] = Keys.C; break;
                    case "D": keyList[i] = Keys.D; break;
                    case "E": keyList[i] = Keys.E; break;
                    case "F": keyList[i] = Keys.F; break;
                    case "G": keyList[i] = Keys.G; break;
                    case "H": keyList[i] = Keys.H; break;
                    case "I": keyList[i] = Keys.I; break;
                    case "J": keyList[i] = Keys.J; break;
                    case "K": keyList[i] = Keys.K; break;
                    case "L": keyList[i] = Keys.L; break;
                    case "M": keyList[i] = Keys.M; break;
                    case "N": keyList[i] = Keys.N; break;
                    case "O": keyList[i] = Keys.O; break;
                    case "P": keyList[i] = Keys.P; break;
                    case "Q": keyList[i] = Keys.Q; break;
                    case "R": keyList[i] = Keys.R; break;
                    case "S": keyList[i] = Keys.S; break;
                    case "T": keyList[i] = Keys.T; break;
                    case "U": keyList[i] = Keys.U; break;
                    case "V": keyList[i] = Keys.V; break;
                    case "W": keyList[i] = Keys.W; break;
                    case "X": keyList[i] = Keys.X; break;
                    case "Y": keyList[i] = Keys.Y; break;
                    case "Z": keyList[i] = Keys.Z; break;

                    case "NumPad0": keyList[i] = Keys.NumPad0; break;
                    case "NumPad1": keyList[i] = Keys.NumPad1; break;
                    case "NumPad2": keyList[i] = Keys.NumPad2; break;
                    case "NumPad3": keyList[i] = Keys.NumPad3; break;
                    case "NumPad4": keyList[i] = Keys.NumPad4; break;
                    case "NumPad5": keyList[i] = Keys.NumPad5; break;
                    case "NumPad6": keyList[i] = Keys.NumPad6; break;
                    case "NumPad7": keyList[i] = Keys.NumPad7; break;
                    case "NumPad8": keyList[i] = Keys.NumPad8; break;
                    case "NumPad9": keyList[i] = Keys.NumPad9; break;
                    case "Enter": keyList[i] = Keys.Enter; break;

                    case "Back": keyList[i] = Keys.Back; break;
                    case "Delete": keyList[i] = Keys.Delete; break;
                }
            }

            return keyList;
        }
    }
}
