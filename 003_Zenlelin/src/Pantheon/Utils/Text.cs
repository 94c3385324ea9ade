/*
 * Static string helpers for fixed-width padding, reversing, binary formatting, removing or
 * replacing substrings and HTML-like tags, and decoding numeric character references. Others split
 * strings, read numbers out of comma, 'x' or colon separated fields and hex notations, and test
 * values against comma-separated filters with ranges. RemoveInside and ReplaceInside build on
 * Remove and Replace, and GetMemoryStart and GetMemoryAmount build on HexToDec. Parse failures
 * mostly yield 0 or int.MinValue instead of an exception.
 */
using System;
using System.Windows.Media.TextFormatting;
using System.Collections;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Utils {
	class Text {


		[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint="MessageBox")]
		private static extern uint User32_MessageBox(int hWnd, String text, String caption, uint type);

		/// <summary>
		/// The Windows message box; where user32 is absent the message goes to the error output.
		/// </summary>
		public static uint MessageBox(int hWnd, String text, String caption, uint type) {
			if (!OperatingSystem.IsWindows()) {
				Console.Error.WriteLine(caption + ": " + text);
				return 0;
			}
			return User32_MessageBox(hWnd, text, caption, type);
		}

		/// <summary>
		/// Pads or cuts str to exactly length characters, treating null as empty; for example
		/// ("ab", 4, false) gives "  ab", and ("abcdef", 3, any) gives "abc".
		/// </summary>
		public static String Create(String str, int length, bool trailingSpaces) {
			if (str == null) {
				str = "";
			}
			if (str.Length == length) {
				return str;
			} else if (str.Length > length) {
				return str.Substring(0, length);
			} else {
				String suffix = new String(' ', length - str.Length);
				if (trailingSpaces) {
					return str + suffix;
				} else {
					return suffix + str;
				}
			}
		}

		/// <summary>
		/// Reverses the string by putting each character in front of those already collected; "abc"
		/// gives "cba".
		/// </summary>
		public static String Fliped(String str) {
			String str2 = "";
			for (int i = 0; i < str.Length; i++) {
				str2 = str[i] + str2;
			}
			return str2;
		}

		/// <summary>
		/// Writes the color as "R,G,B", without alpha.
		/// </summary>
		public static String ToString(Color col) {
			return col.R + "," + col.G + "," + col.B;
		}

		/// <summary>
		/// The format is read from the right: the character at position i from the right stands for
		/// bit 2^i, where '1' prints that bit and any other character is copied and still uses up
		/// its bit. For example, val 5 with "1111" gives "0101", and with "11-11" it gives "00-01".
		/// </summary>
		public static String ToBinary(byte val, String format = "11111111") {
			String str = "";
			for (int i = 0; i < format.Length; i++) {
				if (format[format.Length - 1 - i] == '1') {
					str = ((val & (byte) Math.Pow(2, i)) > 0 ? '1' : '0') + str;
				} else {
					str = format[format.Length - 1 - i] + str;
				}
			}
			return str;
		}

		public static String Remove(String str, String obsoleteStr) {
			// Searching resumes at the removal point, so "a-b-c" without "-" becomes "abc"; an
			// occurrence formed to the left of i by the removal is not rescanned.
			for (int i = 0; (i = str.IndexOf(obsoleteStr, i)) != -1; ) {
				str = str.Substring(0, i) + str.Substring(i + obsoleteStr.Length);
			}
			return str;
		}

		public static String RemoveTags(String str, String obsoleteTag) {
			return RemoveTags(str, obsoleteTag, false);
		}
		
		/// <summary>
		/// Runs separate passes over exact all-lower and all-upper spellings only, so a mixed-case
		/// tag such as "&lt;Br&gt;" stays. The passes handle plain opening tags, closing tags, and
		/// opening tags followed by a space or a line break, which are cut through the next '&gt;'.
		/// For example, ("a&lt;b&gt;x&lt;/b&gt;\nc", "b", true) gives "axc".
		/// </summary>
		public static String RemoveTags(String str, String obsoleteTag, bool removeNewLine ) {
			int i = 0;
			
			String tag = "<" + obsoleteTag.ToLower() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				// With removeNewLine, a '\n' right after the removed tag goes as one character,
				// and a '\r' goes with the following character as a \r\n pair. i is not advanced,
				// so the next search starts where the tag was.
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "</" + obsoleteTag.ToLower() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "</" + obsoleteTag.ToUpper() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			// For a tag with attributes there must be a '>' after it. Otherwise the pass stops
			// and the text from the tag on is left as it is.
			tag = "<" + obsoleteTag.ToLower() + " ";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + str.Substring( str.IndexOf( ">", i ) + 1 );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + " ";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + str.Substring( str.IndexOf( ">", i ) + 1 );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			// Covers a tag name followed directly by a line break, with its attributes on the
			// following lines.
			tag = "<" + obsoleteTag.ToLower() + "\r\n";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + str.Substring( str.IndexOf( ">", i ) + 1 );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + "\r\n";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + str.Substring( str.IndexOf( ">", i ) + 1 );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			return str;
		}
		
		public static String RemoveTags(String str, String obsoleteTag, String with) {
			return RemoveTags(str, obsoleteTag, with, false);
		}
		
		/// <summary>
		/// Like the overload without with, except that opening tags are replaced by with while
		/// closing tags are only removed; ("&lt;p&gt;a&lt;/p&gt;", "p", "\n") gives "\na".
		/// </summary>
		public static String RemoveTags(String str, String obsoleteTag, String with, bool removeNewLine) {
			int i = 0;

			String tag = "<" + obsoleteTag.ToLower() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + with + str.Substring( i + tag.Length );
				// Moving i past the inserted text keeps a replacement that contains the tag from
				// being matched again, and it puts the newline check right after that text.
				i += with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + with + str.Substring( i + tag.Length );
				i += with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "</" + obsoleteTag.ToLower() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "</" + obsoleteTag.ToUpper() + ">";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				str = str.Substring( 0, i ) + str.Substring( i + tag.Length );
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}

			i = 0;
			tag = "<" + obsoleteTag.ToLower() + " ";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + with + str.Substring( str.IndexOf( ">", i ) + 1 );
				i += with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + " ";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + with + str.Substring( str.IndexOf( ">", i ) + 1 );
				i += with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			tag = "<" + obsoleteTag.ToLower() + "\r\n";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + with + str.Substring( str.IndexOf( ">", i ) + 1 );
				i += with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			i = 0;
			tag = "<" + obsoleteTag.ToUpper() + "\r\n";
			while ( str.IndexOf( tag, i ) != -1 ) {
				i = str.IndexOf( tag, i );
				if ( str.IndexOf( ">", i ) == -1 ) break;
				str = str.Substring( 0, i ) + with + str.Substring( str.IndexOf( ">", i ) + 1 );
				i +=  with.Length;
				if ( removeNewLine && i < str.Length && (str[i] == '\n' || str[i] == '\r') ) str = str.Substring( 0, i ) + str.Substring( i + ((str[i] == '\n') ? 1 : 2) );
			}
			
			return str;
		}
		
		/// <summary>
		/// Cuts str at the first occurrence of obsoleteStr at or after pos, dropping or keeping
		/// that occurrence; ("k=v;rest", ";", false, 0) gives "k=v;", and str comes back unchanged
		/// if there is no occurrence.
		/// </summary>
		public static String RemoveFrom(String str, String obsoleteStr, bool removeObsolete, int pos) {
			if (str.IndexOf(obsoleteStr, pos) != -1) {
				pos = str.IndexOf(obsoleteStr, pos);
				str = str.Substring(0, pos + (removeObsolete ? 0 : obsoleteStr.Length));
			}
			return str;
		}

		/// <summary>
		/// A span is emptied only when no further startTag opens before its endTag, so nested spans
		/// are cleared from the innermost. For example, with "(" and ")", "a(b)c(d)e" becomes
		/// "a()c()e", or "ace" when removeTags is set, and "(a(b)c)" becomes "(a()c)". The loop
		/// ends once either tag is no longer found.
		/// </summary>
		public static String RemoveBetween(String str, String startTag, String endTag, bool removeTags) {
			int idx = 0;
			int idxEnd = 0;
			while (idx != -1 && idxEnd != -1) {
				idx = str.IndexOf(startTag, idx);
				idxEnd = str.IndexOf(endTag, idx + startTag.Length);
				if (idx != -1 && idxEnd != -1) {
					idx += startTag.Length;
					if (str.IndexOf(startTag, idx + 1) == -1 || idxEnd < str.IndexOf(startTag, idx + 1)) {
						if (removeTags) {
							idx -= startTag.Length;
							idxEnd += endTag.Length;
						}
						str = str.Substring(0, idx) + str.Substring(idxEnd);
					}
				}
			}

			return str;
		}
		
		/// <summary>
		/// Uses the same innermost-span rule as RemoveBetween, but only the text inside changes:
		/// ("x[a b]y", "[", "]", " ", false) gives "x[ab]y", and with insertSpace set each
		/// occurrence becomes a single space.
		/// </summary>
		public static String RemoveInside(String str, String startTag, String endTag, String obsoleteStr, bool insertSpace) {
			int idx = 0;
			int idxEnd = 0;
			while (idx != -1 && idxEnd != -1) {
				idx = str.IndexOf(startTag, idx);
				idxEnd = str.IndexOf(endTag, idx + startTag.Length);
				if (idx != -1 && idxEnd != -1) {
					idx += startTag.Length;
					if (str.IndexOf(startTag, idx) == -1 || idxEnd < str.IndexOf(startTag, idx)) {
						String inside = (insertSpace ? Replace(str.Substring(idx, idxEnd - idx), obsoleteStr, " ") : Remove(str.Substring(idx, idxEnd - idx), obsoleteStr));
						str = str.Substring(0, idx) + inside + str.Substring(idxEnd);
					}
				}
			}

			return str;
		}
		
		/// <summary>
		/// Skipping past newStr keeps a replacement that contains oldStr from being replaced again;
		/// ("a.b.c", ".", "::") gives "a::b::c".
		/// </summary>
		public static String Replace(String str, String oldStr, String newStr) {
			for (int i = 0; (i = str.IndexOf(oldStr, i)) != -1; ) {
				str = str.Substring(0, i) + newStr + str.Substring(i + oldStr.Length);
				i += newStr.Length;
			}
			return str;
		}
		
		/// <summary>
		/// Like RemoveInside, but each occurrence inside an innermost span becomes newStr.
		/// </summary>
		public static String ReplaceInside(String str, String startTag, String endTag, String obsoleteStr, String newStr) {
			int idx = 0;
			int idxEnd = 0;
			while (idx != -1 && idxEnd != -1) {
				idx = str.IndexOf(startTag, idx);
				idxEnd = str.IndexOf(endTag, idx + startTag.Length);
				if (idx != -1 && idxEnd != -1) {
					idx += startTag.Length;
					if (str.IndexOf(startTag, idx) == -1 || idxEnd < str.IndexOf(startTag, idx)) {
						String inside = Replace(str.Substring(idx, idxEnd - idx), obsoleteStr, newStr);
						str = str.Substring(0, idx) + inside + str.Substring(idxEnd);
					}
				}
			}

			return str;
		}
		
		/// <summary>
		/// Turns decimal references such as "&amp;#66;" (with prefix "&amp;#") into their
		/// character, so "A&amp;#66;C" gives "ABC". A reference to code 26 is deleted instead. The
		/// first reference with no digits or no closing ';' stops all work, and the rest of the
		/// string is returned as it is.
		/// </summary>
		public static String CreateChar(String str, String prefix) {
			int i = 0;
			while ( str.IndexOf( prefix, i ) != -1 ) {
				i = str.IndexOf( prefix, i );
				int iStart = i + prefix.Length;
				int iEnd = i + prefix.Length;
				while ( char.IsDigit( str[iEnd] ) ) iEnd++;
				
				if ( iEnd == iStart ) return str;
				if ( str[iEnd] != ';' ) return str;
	
				char c = (char) int.Parse( str.Substring(iStart, iEnd - iStart) );
				iEnd++;
				
				if ( c == 26 ) {
					str = str.Substring( 0, i ) + str.Substring( iEnd );
				} else {
					str = str.Substring( 0, i ) + c + str.Substring( iEnd );
				}
			}
			
			return str;
		}
		
		/// <summary>
		/// Unlike String.Split, a trailing delimiter adds no empty last element, while empty pieces
		/// between delimiters are kept; "a,,b," with "," gives "a", "", "b", and an empty string
		/// gives an empty array.
		/// </summary>
		public static String[] SplitString(String str, String delimiter) {
			ArrayList list = new ArrayList();
			int i = 0;
			while (i != -1) {
				int next = i;
				i = str.IndexOf(delimiter, next);
				if (i != -1) {
					list.Add(str.Substring(next, i - next));
					i += delimiter.Length;
				} else if (next < str.Length) {
					list.Add(str.Substring(next, str.Length - next));
				}
			}
			return (String[]) list.ToArray(typeof(String));
		}
		
		public static bool IsInteger(String str) {
			try {
				int.Parse( str );
				return true;
			} catch (Exception) {
				return false;
			}
		}
	
		/// <summary>
		/// Returns 0 both for "0" and for text that does not parse, so callers cannot tell the two
		/// apart.
		/// </summary>
		public static int GetInt(String str) {
			try {
				return int.Parse( str );
			} catch (Exception) {
			}
			return 0;
		}
		
		/// <summary>
		/// Needs at least one comma, so "12" gives 0 here while GetLeft("12") gives 12; "10,20"
		/// gives X 10 and Y 20.
		/// </summary>
		public static int GetX(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length > 1 ) {
				try {
					return int.Parse( split[0] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetY(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length > 1 ) {
				try {
					return int.Parse( split[1] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Reads "left,top,right,bottom" by position; "1,2,3,4" gives 1, 2, 3 and 4, and a missing
		/// field gives 0.
		/// </summary>
		public static int GetLeft(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length >= 1 ) {
				try {
					return int.Parse( split[0] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetRight(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length >= 3 ) {
				try {
					return int.Parse( split[2] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetTop(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length >= 2 ) {
				try {
					return int.Parse( split[1] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetBottom(String str) {
			String[] split = str.Split( new char[]{','} );
			if ( split.Length >= 4 ) {
				try {
					return int.Parse( split[3] );
				} catch (Exception) {
				}
			}
			return 0;
		}

		/// <summary>
		/// Splits on lowercase 'x' only: "640x480" gives 640 and 480, while "640X480" gives 0.
		/// </summary>
		public static int GetWidth(String str) {
			String[] split = str.Split( new char[]{'x'} );
			if ( split.Length > 1 ) {
				try {
					return int.Parse( split[0] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetHeight(String str) {
			String[] split = str.Split( new char[]{'x'} );
			if ( split.Length > 1 ) {
				try {
					return int.Parse( split[1] );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Expects "$start:$amount", so "$C000:$1000" gives 49152 and 4096. Without a colon the
		/// result is 0, while a part without '$' gives int.MinValue from HexToDec.
		/// </summary>
		public static int GetMemoryStart(String str) {
			String[] split = str.Split( new char[]{':'} );
			if ( split.Length > 1 ) {
				try {
					return HexToDec( split[0], "$" );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		public static int GetMemoryAmount(String str) {
			String[] split = str.Split( new char[]{':'} );
			if ( split.Length > 1 ) {
				try {
					return HexToDec( split[1], "$" );
				} catch (Exception) {
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Convert.ToInt32 with base 16 accepts the "0x" prefix added here, so "$FF" gives 255;
		/// eight-digit values from 80000000 come back negative as two's complement.
		/// </summary>
		public static int HexToDec(String str, String hexSymbol) {
			if ( !str.StartsWith( hexSymbol ) ) {
				return int.MinValue;
			}
			try {
				return Convert.ToInt32("0x" + str.Substring( hexSymbol.Length ), 16);
			} catch (Exception) {
				return int.MinValue;
			}
		}
		
		/// <summary>
		/// Reads the run of letters and digits after the first hexSymbol, skipping one '(' so "LDA
		/// ($20),Y" gives 32. A run with letters beyond F makes Convert throw, which gives
		/// int.MinValue.
		/// </summary>
		public static int FindHex(String str, String hexSymbol) {
			int idx = str.IndexOf( hexSymbol );
			if ( idx == -1 ) {
				return int.MinValue;
			}
			idx += hexSymbol.Length;
			if ( str[idx] == '(' ) idx++;
			int idxEnd = idx;
			while ( idxEnd < str.Length && char.IsLetterOrDigit( str[idxEnd] ) ) {
				idxEnd++;
			}
			if ( idx == idxEnd ) {
				return int.MinValue;
			}
			try {
				return Convert.ToInt32("0x" + str.Substring( idx, idxEnd - idx ), 16);
			} catch (Exception) {
				return int.MinValue;
			}
		}
		
		/// <summary>
		/// Accepts only digits and uppercase A-F, and returns the first value in [startAddress,
		/// startAddress + amount). For example, "$10 $2000" with start 0x2000 and amount 0x100
		/// skips 0x10, recurses on the text after it and returns 8192. When no symbol is left, the
		/// result is int.MinValue.
		/// </summary>
		public static int FindHex(String str, String hexSymbol, uint startAddress, uint amount) {
			int idx = str.IndexOf( hexSymbol );
			if ( idx == -1 ) {
				return int.MinValue;
			}
			idx += hexSymbol.Length;
			if ( str[idx] == '(' ) idx++;
			int idxEnd = idx;
			while ( idxEnd < str.Length && (( str[idxEnd] >= '0' && str[idxEnd] <= '9' ) || ( str[idxEnd] >= 'A' && str[idxEnd] <= 'F' )) ) {
				idxEnd++;
			}
			if ( idx == idxEnd ) {
				return int.MinValue;
			}
			try {
				int hex = Convert.ToInt32("0x" + str.Substring( idx, idxEnd - idx ), 16);
				if ( hex >= startAddress && hex < startAddress + amount ) {
					return hex;
				}
				return FindHex(  str.Substring( idxEnd ), hexSymbol, startAddress, amount );
			} catch (Exception) {
				return int.MinValue;
			}
		}
		
		/// <summary>
		/// Each comma-separated item is either an exact value or a range such as "R1-5", whose
		/// prefix "R" must start val and whose remainder must parse within 1..5 inclusive. "R1-5,X"
		/// therefore matches "R3" and "X", but not "R9". Items are not trimmed, so a space after a
		/// comma becomes part of the item.
		/// </summary>
		public static bool MatchesFilter(String filter, String val) {
			int i = 0;
			while (i != -1) {
				int iStart = i;
				i = filter.IndexOf( ",", iStart );
				String singleFilter = "";
				if ( i != -1 ) singleFilter = filter.Substring( iStart, i - iStart );
				else singleFilter = filter.Substring( iStart );
				if ( singleFilter.IndexOf( "-" ) != -1 ) {
					int lastPrefixChar = -1;
					String prefix = "";
					for ( int j = 0; j < singleFilter.Length; j++ ) {
						// Every character up to '9' in code order, including digits, '-', space
						// and most punctuation, ends the prefix.
						if ( singleFilter[j] <= '9' ) {
							break;
						}
						lastPrefixChar = j;
					}
					if ( lastPrefixChar != -1 ) {
						prefix = singleFilter.Substring( 0, lastPrefixChar + 1 );
						singleFilter = singleFilter.Substring( lastPrefixChar + 1 );
					}
					if ( val.StartsWith( prefix ) ) {
						String valPost = val.Substring( prefix.Length );
						String start = singleFilter.Substring( 0, singleFilter.IndexOf( "-" ) );
						String end = singleFilter.Substring( singleFilter.IndexOf( "-" ) + 1 );
						try {
							int iVal = int.Parse( valPost );
							int iRangeStart = int.Parse( start );
							int iEnd = int.Parse( end );
							if ( iVal >= iRangeStart && iVal <= iEnd ) {
								return true;
							} 
						} catch {
						}
					}
				} else {
					if ( val.Equals( singleFilter ) ) {
						return true;
					} 
				}
				if ( i != -1 ) {
					i++;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Compares the decimal text of val, so filter "10-20" matches 15.
		/// </summary>
		public static bool MatchesFilter(String filter, int val) {
			return MatchesFilter( filter, val.ToString() );
		}
		
	}
}
