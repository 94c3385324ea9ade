/*
 * Static helpers over System.Xml that read, search and edit an element tree. Lookups walk an
 * element's direct children in document order and count only XmlElement nodes, so text, comments
 * and whitespace never shift an index; most name-based lookups stop at the first match. Typed
 * readers take the first child node's value or an attribute string and parse it as decimal or
 * 0x-prefixed hexadecimal integers, doubles narrowed to float, "min,max" ranges, "r,g,b" colours
 * or time spans. The InRow methods resolve an attribute by climbing from an element toward the
 * document root, and the writers find or create a child before setting its text.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using System.Xml;


namespace Pantheon.Utils
{
    class DOM
    {
        public static void RemoveComments(XmlDocument doc)
        {
            // The XPath //comment() selects comment nodes at any depth, and each one is detached
            // from its own parent.
            XmlNodeList nodes = doc.SelectNodes("//comment()");
            foreach (XmlNode node in nodes)
            {
                node.ParentNode.RemoveChild(node);
            }
        }

        public static void RemoveElement(XmlElement elem)
        {
            // Precondition: elem has a parent; the element leaves the document together with its
            // subtree.
            elem.ParentNode.RemoveChild(elem);
        }

        /// <summary>
        /// Removes only the first direct child with the given name and reports whether one existed.
        /// </summary>
        public static bool RemoveChild(XmlElement elem, string name)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
                return false;
            RemoveElement(child);
            return true;
        }

        /// <summary>
        /// Builds a slash path of element names from the root down, prefixed with the document's
        /// file name, taken from BaseURI after the last forward slash or backslash. Example: an
        /// item element under list in a document loaded from .../data/list.xml gives
        /// "list.xml/list/item". Sibling positions are not encoded, so same-named siblings share
        /// one path.
        /// </summary>
        public static string GetXmlPath(XmlElement elem)
        {
            string xmlPath = "/" + elem.Name;
            // The climb stops at the first parent that is not an element, normally the XmlDocument
            // itself.
            while (elem.ParentNode != null && elem.ParentNode is XmlElement)
            {
                elem = (XmlElement)elem.ParentNode;
                xmlPath = "/" + elem.Name + xmlPath;
            }
            string docName = elem.OwnerDocument.BaseURI;
            if (docName.LastIndexOf("/") != -1)
                docName = docName.Substring(docName.LastIndexOf("/") + 1);
            if (docName.LastIndexOf("\\") != -1)
                docName = docName.Substring(docName.LastIndexOf("\\") + 1);
            return docName + xmlPath;
        }

        /// <summary>
        /// Zero-based position of elem among its parent's element children; non-element nodes
        /// before it are skipped.
        /// </summary>
        public static int GetIndex(XmlElement elem)
        {
            int count = 0;
            for (XmlNode node = elem.ParentNode.FirstChild; node != null && node != elem; node = node.NextSibling)
            {
                if (node is XmlElement)
                    ++count;
            }
            return count;
        }

        /// <summary>
        /// Counts earlier siblings with the same name, so in
        /// &lt;a/&gt;&lt;b/&gt;&lt;a/&gt;&lt;a/&gt; the last a gets 2; GetNamedIndex below computes
        /// the same value.
        /// </summary>
        public static int GetSiblingIndex(XmlElement elem)
        {
            int count = 0;
            for (XmlNode node = elem.ParentNode.FirstChild; node != null && node != elem; node = node.NextSibling)
            {
                if (node is XmlElement && node.Name.Equals(elem.Name))
                    ++count;
            }
            return count;
        }

        public static int GetNamedIndex(XmlElement elem)
        {
            int count = 0;
            String name = elem.Name;
            for (XmlNode node = elem.ParentNode.FirstChild; node != null && node != elem; node = node.NextSibling)
            {
                if (node is XmlElement && node.Name.Equals(name))
                    ++count;
            }
            return count;
        }

        /// <summary>
        /// Evaluates the XPath relative to elem and returns the first match or null; a match that
        /// is not an element, such as an attribute, fails the cast.
        /// </summary>
        public static XmlElement GetElement(XmlElement elem, String path)
        {
            XmlNode singleNode = elem.SelectSingleNode(path);
            if (singleNode == null)
                return null;
            return (XmlElement)singleNode;
        }

        public static bool HasChild(XmlElement elem, String name)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares val with GetValue of each same-named child, which reads only that child's first
        /// child node.
        /// </summary>
        public static bool HasChildWithValue(XmlElement elem, String name, String val)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name) && val.Equals(GetValue((XmlElement)node)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A same-named child without an idx attribute matches any index; one with idx matches only
        /// when its parsed value equals index.
        /// </summary>
        public static bool HasChildWithIndex(XmlElement elem, String name, int index)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                {
                    if (HasAttribute((XmlElement)node, "idx"))
                    {
                        if (GetAttributeInt((XmlElement)node, "idx") == index)
                            return true;
                    }
                    else
                        return true;
                }
            }
            return false;
        }

        public static int GetChildCount(XmlElement elem)
        {
            XmlNode node = elem.FirstChild;
            int count = 0;
            while (node != null)
            {
                if (node is XmlElement)
                    ++count;
                node = node.NextSibling;
            }
            return count;
        }

        public static int GetChildCount(XmlElement elem, String name)
        {
            XmlNode node = elem.FirstChild;
            int count = 0;
            while (node != null)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                    ++count;
                node = node.NextSibling;
            }
            return count;
        }

        /// <summary>
        /// HasAttributeEqual treats a missing attribute as an empty string, so an empty value also
        /// counts children that lack the attribute.
        /// </summary>
        public static int GetChildCount(XmlElement elem, String name, String attribute, String value)
        {
            XmlNode node = elem.FirstChild;
            int count = 0;
            while (node != null)
            {
                if ((node is XmlElement) && node.Name.Equals(name) && HasAttributeEqual((XmlElement)node, attribute, value))
                    ++count;
                node = node.NextSibling;
            }
            return count;
        }

        /// <summary>
        /// index counts element children only, from 0; an index at or past their count returns
        /// null.
        /// </summary>
        public static XmlElement GetChild(XmlElement elem, int index)
        {
            XmlNode node = elem.FirstChild;
            int count = 0;
            while (node != null)
            {
                if (node is XmlElement)
                {
                    if (count == index)
                        return (XmlElement)node;
                    else
                        ++count;
                }
                node = node.NextSibling;
            }
            return null;
        }

        public static XmlElement GetChild(XmlElement elem, String name)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                    return (XmlElement)node;
            }
            return null;
        }

        /// <summary>
        /// index counts only children with this name; the counter reaches 0 only from a
        /// non-negative start, so a negative index returns null.
        /// </summary>
        public static XmlElement GetChild(XmlElement elem, String name, int index)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                {
                    if (index == 0)
                        return (XmlElement)node;
                    --index;
                }
            }
            return null;
        }

        public static XmlElement GetChildWithValue(XmlElement elem, String name, String val)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name) && val.Equals(GetValue((XmlElement)node)))
                    return (XmlElement)node;
            }
            return null;
        }

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for a missing attribute, so the null
        /// test never fails and an empty attrVal matches children without that attribute.
        /// </summary>
        public static XmlElement GetChildWithAttribute(XmlElement elem, String name, String attrName, String attrVal)
        {
            for (XmlNode node = elem.FirstChild; node != null; node = node.NextSibling)
            {
                if ((node is XmlElement) && node.Name.Equals(name))
                {
                    String val = ((XmlElement)node).GetAttribute(attrName);
                    if (val != null && val.Equals(attrVal))
                        return (XmlElement)node;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the first child node only: &lt;x&gt;5&lt;/x&gt; gives "5", an empty element gives
        /// null, and so does an element whose first child is itself an element.
        /// </summary>
        public static String GetValue(XmlElement elem)
        {
            if (elem.FirstChild == null)
                return null;

            return elem.FirstChild.Value;
        }

        /// <summary>
        /// Precondition: the element has a child node holding the number. A 0x prefix in either
        /// case selects base 16, which Convert.ToInt32 accepts with the prefix, so "0x1F" gives 31;
        /// other text goes through int.Parse.
        /// </summary>
        public static int GetValueInt(XmlElement elem)
        {
            if (elem.FirstChild.Value.ToLower().StartsWith("0x"))
                return Convert.ToInt32(elem.FirstChild.Value, 16);
            else
                return int.Parse(elem.FirstChild.Value);
        }

        /// <summary>
        /// Parses as double with the current culture, then narrows to float.
        /// </summary>
        public static float GetValueFloat(XmlElement elem)
        {
            return (float)double.Parse(elem.FirstChild.Value);
        }

        /// <summary>
        /// Null when the child is missing or has no child nodes, otherwise the value of its first
        /// child node.
        /// </summary>
        public static String GetChildValue(XmlElement elem, String name)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
                return null;
            if (child.FirstChild == null)
                return null;

            return child.FirstChild.Value;
        }

        /// <summary>
        /// Same as the name-only overload, but picks the index-th child with that name.
        /// </summary>
        public static String GetChildValue(XmlElement elem, String name, int index)
        {
            XmlElement child = GetChild(elem, name, index);
            if (child == null)
                return null;
            if (child.FirstChild == null)
                return null;

            return child.FirstChild.Value;
        }

        /// <summary>
        /// A missing or empty child reads as 0 instead of throwing; other text is parsed as in
        /// GetValueInt.
        /// </summary>
        public static int GetChildValueInt(XmlElement elem, String name)
        {
            String value = GetChildValue(elem, name);
            if (value == null)
                return 0;

            if (value.ToLower().StartsWith("0x"))
                return Convert.ToInt32(value, 16);
            else
                return int.Parse(value);
        }

        /// <summary>
        /// Reads "min,max" text and returns the part before the first comma, so "10,0x20" gives 10
        /// and "5" gives 5; a missing or empty value gives 0.
        /// </summary>
        public static int GetChildValueRangeMin(XmlElement elem, string name)
        {
            string value = GetChildValue(elem, name);
            if (value == null || value.Length == 0)
                return 0;

            string[] values = value.Split(',');
            if (values[0].ToLower().StartsWith("0x"))
                return Convert.ToInt32(values[0], 16);
            else
                return int.Parse(values[0]);
        }

        /// <summary>
        /// Returns the part after the first comma, so "10,0x20" gives 32; text without a comma
        /// gives 0, and anything after a second comma is ignored.
        /// </summary>
        public static int GetChildValueRangeMax(XmlElement elem, string name)
        {
            string value = GetChildValue(elem, name);
            if (value == null || value.Length == 0)
                return 0;

            string[] values = value.Split(',');
            if (values.Length < 2)
                return 0;

            if (values[1].ToLower().StartsWith("0x"))
                return Convert.ToInt32(values[1], 16);
            else
                return int.Parse(values[1]);
        }

        /// <summary>
        /// A missing or empty child gives 0.0f.
        /// </summary>
        public static float GetChildValueFloat(XmlElement elem, String name)
        {
            String value = GetChildValue(elem, name);
            if (value == null)
                return 0.0f;

            return (float)double.Parse(value);
        }

        public static bool HasAttribute(XmlElement elem, String name)
        {
            // Checks the attribute node, so an attribute present with an empty value still counts,
            // which GetAttribute alone cannot tell apart from a missing one.
            return elem.GetAttributeNode(name) != null;
        }

        public static bool HasAttributeEqual(XmlElement elem, String name, String value)
        {
            // A missing attribute reads as an empty string, so it equals "" and nothing else.
            return elem.GetAttribute(name).Equals(value);
        }

        public static String GetAttributeValue(XmlElement elem, String name)
        {
            return elem.GetAttribute(name);
        }

        public static bool GetAttributeBool(XmlElement elem, String name)
        {
            // Only the exact lowercase text "true" gives true; "True", "1" or a missing attribute
            // give false.
            return elem.GetAttribute(name).Equals("true");
        }

        /// <summary>
        /// Hex may carry a minus sign: "-0x10" drops the sign, parses "0x10" as 16 and negates it
        /// to -16. If parsing throws, the text is read again as a double and truncated toward zero,
        /// so "2.7" gives 2 and "-2.7" gives -2; a missing attribute reads as empty, fails both
        /// parses, and that exception reaches the caller.
        /// </summary>
        public static int GetAttributeInt(XmlElement elem, String name)
        {
            try
            {
                if (elem.GetAttribute(name).ToLower().StartsWith("-0x"))
                    return -Convert.ToInt32(elem.GetAttribute(name).Substring(1), 16);
                if (elem.GetAttribute(name).ToLower().StartsWith("0x"))
                    return Convert.ToInt32(elem.GetAttribute(name), 16);
                else
                    return int.Parse(elem.GetAttribute(name));
            }
            catch (Exception)
            {
                return (int)double.Parse(elem.GetAttribute(name));
            }
        }

        /// <summary>
        /// Same "min,max" parsing as GetChildValueRangeMin, applied to an attribute; since
        /// GetAttribute returns empty for a missing attribute, that case gives 0.
        /// </summary>
        public static int GetAttributeRangeMin(XmlElement elem, string name)
        {
            string value = elem.GetAttribute(name);
            if (value == null || value.Length == 0)
                return 0;

            string[] values = value.Split(',');
            if (values[0].ToLower().StartsWith("0x"))
                return Convert.ToInt32(values[0], 16);
            else
                return int.Parse(values[0]);
        }

        public static int GetAttributeRangeMax(XmlElement elem, string name)
        {
            string value = elem.GetAttribute(name);
            if (value == null || value.Length == 0)
                return 0;

            string[] values = value.Split(',');
            if (values.Length < 2)
                return 0;

            if (values[1].ToLower().StartsWith("0x"))
                return Convert.ToInt32(values[1], 16);
            else
                return int.Parse(values[1]);
        }

        public static float GetAttributeFloat(XmlElement elem, String name)
        {
            return (float)double.Parse(elem.GetAttribute(name));
        }

        /// <summary>
        /// TimeSpan.Parse expects text such as "00:01:30" for ninety seconds.
        /// </summary>
        public static TimeSpan GetAttributeTime(XmlElement elem, String name)
        {
            return TimeSpan.Parse(elem.GetAttribute(name));
        }

        /// <summary>
        /// Expects exactly three comma-separated integers such as "255,128,0"; any other count or a
        /// parse failure yields Color.Black.
        /// </summary>
        public static Microsoft.Xna.Framework.Color GetAttributeColor(XmlElement elem, String name)
        {
            String[] bits = elem.GetAttribute(name).Split(new Char[] { ',' });
            if (bits.Length == 3)
            {
                try
                {
                    return new Microsoft.Xna.Framework.Color(int.Parse(bits[0]), int.Parse(bits[1]), int.Parse(bits[2]));
                }
                catch (Exception) { }
            }
            return Microsoft.Xna.Framework.Color.Black;
        }

        /// <summary>
        /// Checks elem, then each ancestor, stopping at the document element, which is the last one
        /// checked; true if any of them carries the attribute.
        /// </summary>
        public static bool HasAttributeInRow(XmlElement elem, String name)
        {
            while (elem != null && elem.OwnerDocument.DocumentElement != elem && elem.GetAttributeNode(name) == null)
                elem = (XmlElement)elem.ParentNode;
            return elem != null && elem.GetAttributeNode(name) != null;
        }

        /// <summary>
        /// Returns the value from the nearest element, self first, that carries the attribute; when
        /// none does, the loop ends at the document element and its empty reading is returned.
        /// </summary>
        public static String GetAttributeValueInRow(XmlElement elem, String name)
        {
            while (elem != null && elem.OwnerDocument.DocumentElement != elem && elem.GetAttributeNode(name) == null)
                elem = (XmlElement)elem.ParentNode;
            return elem.GetAttribute(name);
        }

        /// <summary>
        /// When no element in the chain has the attribute, the root's empty reading is compared, so
        /// an empty value yields true.
        /// </summary>
        public static bool HasAttributeInRowEqual(XmlElement elem, String name, String value)
        {
            while (elem != null && elem.OwnerDocument.DocumentElement != elem && elem.GetAttributeNode(name) == null)
                elem = (XmlElement)elem.ParentNode;
            return elem != null && elem.GetAttribute(name).Equals(value);
        }

        public static XmlElement AppendChild(XmlElement elem, String name)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            return (XmlElement)elem.AppendChild(childElem);
        }

        /// <summary>
        /// index counts element children; the new element goes before the child now at that index,
        /// or is appended when the index is past the end. Non-element nodes ahead of that child
        /// stay ahead of the new one.
        /// </summary>
        public static XmlElement InsertChild(XmlElement elem, String name, int index)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            XmlElement child = GetChild(elem, index);
            if (child == null)
                return (XmlElement)elem.AppendChild(childElem);
            return (XmlElement)elem.InsertBefore(childElem, child);
        }

        public static XmlElement AppendChild(XmlElement elem, String name, String value)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            childElem.InnerText = value;
            return (XmlElement)elem.AppendChild(childElem);
        }

        public static XmlElement InsertChild(XmlElement elem, String name, String value, int index)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            childElem.InnerText = value;
            XmlElement child = GetChild(elem, index);
            if (child == null)
                return (XmlElement)elem.AppendChild(childElem);
            return (XmlElement)elem.InsertBefore(childElem, child);
        }

        /// <summary>
        /// value.ToString() formats with the current culture, the same culture the integer and
        /// float readers parse with.
        /// </summary>
        public static XmlElement AppendChild(XmlElement elem, String name, int value)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            childElem.InnerText = value.ToString();
            return (XmlElement)elem.AppendChild(childElem);
        }

        public static XmlElement AppendChild(XmlElement elem, String name, float value)
        {
            XmlElement childElem = elem.OwnerDocument.CreateElement(name);
            childElem.InnerText = value.ToString();
            return (XmlElement)elem.AppendChild(childElem);
        }

        /// <summary>
        /// Updates the first child with this name or appends a new one; assigning InnerText
        /// replaces all of that child's content, nested elements included, with one text node.
        /// </summary>
        public static void SetChild(XmlElement elem, String name, String value)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
            {
                child = elem.OwnerDocument.CreateElement(name);
                child.InnerText = value;
                elem.AppendChild(child);
            }
            else
                child.InnerText = value;
        }

        /// <summary>
        /// Only makes sure the child exists; an existing child's content is left as it is.
        /// </summary>
        public static void SetChild(XmlElement elem, String name)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
            {
                child = elem.OwnerDocument.CreateElement(name);
                elem.AppendChild(child);
            }
        }

        public static void SetChild(XmlElement elem, String name, int value)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
            {
                child = elem.OwnerDocument.CreateElement(name);
                child.InnerText = value.ToString();
                elem.AppendChild(child);
            }
            else
                child.InnerText = value.ToString();
        }

        public static void SetChild(XmlElement elem, String name, float value)
        {
            XmlElement child = GetChild(elem, name);
            if (child == null)
            {
                child = elem.OwnerDocument.CreateElement(name);
                child.InnerText = value.ToString();
                elem.AppendChild(child);
            }
            else
                child.InnerText = value.ToString();
        }

        public static void SetAttribute(XmlElement elem, String name, String value)
        {
            elem.SetAttribute(name, value);
        }

        public static void RemoveAttribute(XmlElement elem, String name)
        {
            elem.RemoveAttribute(name);
        }

        /// <summary>
        /// Removes only XmlText children, keeping child elements, comments and other nodes, then
        /// appends one new text node at the end. next is read before removal because a detached
        /// node no longer links to its former sibling.
        /// </summary>
        public static void SetValue(XmlElement elem, String value)
        {
            XmlNode node = elem.FirstChild;
            while (node != null)
            {
                XmlNode next = node.NextSibling;
                if (node is XmlText)
                    node.ParentNode.RemoveChild(node);
                node = next;
            }
            XmlText textElem = elem.OwnerDocument.CreateTextNode(value);
            elem.AppendChild(textElem);
        }

        /// <summary>
        /// Merges srcElem into destElem: attributes already on destElem keep their values, each
        /// element child is appended as a new element and filled recursively, and each text child
        /// replaces destElem's text through SetValue, so with several text nodes only the last
        /// survives. Comments and other node types are not copied.
        /// </summary>
        public static void AppendCopy(XmlElement destElem, XmlElement srcElem)
        {
            foreach (XmlAttribute attr in srcElem.Attributes)
            {
                if (!HasAttribute(destElem, attr.Name))
                    SetAttribute(destElem, attr.Name, attr.Value);
            }
            for (XmlNode node = srcElem.FirstChild; node != null; node = node.NextSibling)
            {
                if (node is XmlElement)
                {
                    XmlElement newElem = AppendChild(destElem, node.Name);
                    AppendCopy(newElem, (XmlElement)node);
                }
                else if (node is XmlText)
                    SetValue(destElem, ((XmlText)node).Value);
            }
        }
    }
}
