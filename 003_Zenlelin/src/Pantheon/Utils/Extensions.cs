/*
 * Lets the XML element and string helpers be called as extension methods. Each method passes its
 * receiver and arguments straight to the matching static method of DOM or Text and returns that
 * result, with no checks of its own, so on null or missing input it acts exactly as that method
 * does.
 */
using System;
using System.Xml;

namespace Pantheon.Utils
{
    /// <summary>
    /// The DOM and Text helpers in call-on-the-value form, as some machines write them.
    /// </summary>
    static class Extensions
    {
        public static bool HasChild(this XmlElement elem, String name) { return DOM.HasChild(elem, name); }

        public static XmlElement GetChild(this XmlElement elem, String name) { return DOM.GetChild(elem, name); }

        public static XmlElement GetChild(this XmlElement elem, String name, int index) { return DOM.GetChild(elem, name, index); }

        public static String GetChildValue(this XmlElement elem, String name) { return DOM.GetChildValue(elem, name); }

        public static String GetValue(this XmlElement elem) { return DOM.GetValue(elem); }

        public static String GetAttributeValue(this XmlElement elem, String name) { return DOM.GetAttributeValue(elem, name); }

        public static int GetAttributeInt(this XmlElement elem, String name) { return DOM.GetAttributeInt(elem, name); }

        public static String[] SplitString(this String str, String delimiter) { return Text.SplitString(str, delimiter); }

        public static int FindHex(this String str, String hexSymbol) { return Text.FindHex(str, hexSymbol); }

        public static int HexToDec(this String str, String hexSymbol) { return Text.HexToDec(str, hexSymbol); }

        /// <summary>
        /// Extends byte rather than String; the format string is not read here and goes as it is to
        /// Text.ToBinary.
        /// </summary>
        public static String ToBinary(this byte val, String format) { return Text.ToBinary(val, format); }
    }
}
