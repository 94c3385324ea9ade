/*
 * Keeps the program's settings in one static XML document: Initialize loads Settings.xml from the
 * application folder or starts an empty "Pantheon" root, the getters and setters read and edit
 * that tree in memory through the DOM helpers, and Store writes it back. Initialize must run
 * before any other member, since each of them works from doc.DocumentElement. Every setter creates
 * missing parent elements on demand, while every getter falls back to a default or null when a
 * branch is absent. Key bindings fall back to built-in defaults for players 1 and 2 only.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

using static Pantheon.XNA.Input;
using Pantheon.Emulators;
using Pantheon.Utils;

namespace Pantheon
{
	class Settings
	{
		/// <summary>
		/// Four players are allowed here, but only players 1 and 2 have default keys in
		/// Controls_GetDefaultKey, so players 3 and 4 get Keys.None unless a key is saved for them.
		/// </summary>
		public const int MAX_PLAYERS = 4;
			

		/// <summary>
		/// All state lives in this single document, shared by every static method, and nothing
		/// changes on disk until Store is called.
		/// </summary>
		private static XmlDocument doc = new XmlDocument();

		// Sound stuff

		private const int SOUND_VOLUME = 50;

		// Key codes

		private const Keys KEY_LEFT_PLAYER1 = Keys.Left;
		private const Keys KEY_RIGHT_PLAYER1 = Keys.Right;
		private const Keys KEY_UP_PLAYER1 = Keys.Up;
		private const Keys KEY_DOWN_PLAYER1 = Keys.Down;
		private const Keys KEY_BUTTON1_PLAYER1 = Keys.RightControl;
		private const Keys KEY_BUTTON2_PLAYER1 = Keys.RightAlt;
		private const Keys KEY_BUTTON3_PLAYER1 = Keys.OemQuestion;
		private const Keys KEY_BUTTON4_PLAYER1 = Keys.OemPeriod;

		private const Keys KEY_LEFT_PLAYER2 = Keys.A;
		private const Keys KEY_RIGHT_PLAYER2 = Keys.D;
		private const Keys KEY_UP_PLAYER2 = Keys.W;
		private const Keys KEY_DOWN_PLAYER2 = Keys.S;
		private const Keys KEY_BUTTON1_PLAYER2 = Keys.F;
		private const Keys KEY_BUTTON2_PLAYER2 = Keys.G;
		private const Keys KEY_BUTTON3_PLAYER2 = Keys.R;
		private const Keys KEY_BUTTON4_PLAYER2 = Keys.T;

		// Pad codes

		private const GamePadKeys PAD_LEFT = GamePadKeys.DPAD_LEFT;
		private const GamePadKeys PAD_RIGHT = GamePadKeys.DPAD_RIGHT;
		private const GamePadKeys PAD_UP = GamePadKeys.DPAD_UP;
		private const GamePadKeys PAD_DOWN = GamePadKeys.DPAD_DOWN;
		private const GamePadKeys PAD_BUTTON1 = GamePadKeys.A;
		private const GamePadKeys PAD_BUTTON2 = GamePadKeys.B;
		private const GamePadKeys PAD_BUTTON3 = GamePadKeys.X;
		private const GamePadKeys PAD_BUTTON4 = GamePadKeys.Y;

		public static void Initialize()
		{
			// Any load failure, whether the file is missing or the XML is malformed, is caught,
			// and the program starts over with an empty root, so stored settings in a damaged file
			// are dropped on the next Store.
			try
			{
				doc.Load(Path.Combine(Application.FOLDER, "Settings.xml"));
			} 
			catch (Exception)
			{
				XmlElement docRoot = doc.CreateElement("Pantheon");
				doc.AppendChild(docRoot);
			}
		}

		public static void Store()
		{
			// Save errors are swallowed, so a failed write leaves the in-memory settings intact
			// and the caller is not told.
			try
			{
				doc.Save(Path.Combine(Application.FOLDER, "Settings.xml"));
			}
			catch (Exception)
			{

			}
		}

		public static void SetWindowState(string name, bool maximized, int left, int top, int width, int height)
		{
			// A zero width or height is ignored, so a window with no size never overwrites a good
			// saved layout.
			if (width == 0 || height == 0)
				return;

			XmlElement windows = DOM.GetChild(doc.DocumentElement, "Windows");
			if (windows == null)
				windows = DOM.AppendChild(doc.DocumentElement, "Windows");
			XmlElement window = DOM.GetChild(windows, name);
			if (window == null)
				window = DOM.AppendChild(windows, name);

			// Maximized is stored as the presence of an empty child element, not as a value, which
			// is why HasChild reads it back.
			if (maximized)
				DOM.SetChild(window, "Maximized");
			else
				DOM.RemoveChild(window, "Maximized");

			DOM.SetChild(window, "Left", left);
			DOM.SetChild(window, "Top", top);
			DOM.SetChild(window, "Width", width);
			DOM.SetChild(window, "Height", height);			
		}

		public static bool GetWindowState(string name, ref bool maximized, ref int left, ref int top, ref int width, ref int height)
		{
			XmlElement windows = DOM.GetChild(doc.DocumentElement, "Windows");
			if (windows == null)
				return false;

			XmlElement window = DOM.GetChild(windows, name);
			if (window == null)
				return false;

			maximized = DOM.HasChild(window, "Maximized");

			left = DOM.GetChildValueInt(window, "Left");
			top = DOM.GetChildValueInt(window, "Top");
			// A zero stored Width or Height leaves the caller's ref value unchanged, so callers
			// should pass their own defaults in width and height.
			if (DOM.GetChildValueInt(window, "Width") != 0)
				width = DOM.GetChildValueInt(window, "Width");
			if (DOM.GetChildValueInt(window, "Height") != 0)
				height = DOM.GetChildValueInt(window, "Height");
			return true;
		}

		public static List<string> GetFavorites()
		{
			List<string> list = new List<string>();

			// Each Favorite child holds one "platform,program" string, so this returns those
			// joined strings in document order.
			XmlElement favorites = DOM.GetChild(doc.DocumentElement, "Favorites");
			if (favorites != null)
			{
				for (XmlNode child = favorites.FirstChild; child != null; child = child.NextSibling)
				{
					if (child is XmlElement && child.Name.Equals("Favorite"))
					{
						list.Add(DOM.GetValue((XmlElement)child));
					}
				}

			}

			return list;
		}

		public static bool Program_IsFavorite(string platform, string program)
		{
			XmlElement favorites = DOM.GetChild(doc.DocumentElement, "Favorites");
			if (favorites == null)
				return false;

			return (DOM.GetChildWithValue(favorites, "Favorite", platform + "," + program) != null);
		}

		public static bool Program_IsTopFavorite(string platform, string program)
		{
			XmlElement favorites = DOM.GetChild(doc.DocumentElement, "Favorites");
			if (favorites == null)
				return false;

			// This holds only if the Favorite that GetChildValue returns matches the one most
			// recently added, since Program_AddToFavorites puts new entries at position 0.
			string top_favorite = DOM.GetChildValue(favorites, "Favorite");
			return (platform + "," + program).Equals(top_favorite);
		}

		public static void Program_AddToFavorites(string platform, string program)
		{
			XmlElement favorites = DOM.GetChild(doc.DocumentElement, "Favorites");
			if (favorites == null)
				favorites = DOM.AppendChild(doc.DocumentElement, "Favorites");

			// Removing any existing entry before inserting keeps each entry unique and moves a
			// re-added program to the front, so for [A,B], adding B gives [B,A].
			XmlElement favorite = DOM.GetChildWithValue(favorites, "Favorite", platform + "," + program);
			if (favorite != null)
				DOM.RemoveElement(favorite);

			DOM.InsertChild(favorites, "Favorite", platform + "," + program, 0);
		}

		public static XmlElement Platform_GetElement(string platform, bool create)
		{
			// A platform is an element named after the platform string itself, directly under the
			// root, so the string must be a valid XML element name.
			XmlElement platform_elem = DOM.GetChild(doc.DocumentElement, platform);
			if (platform_elem == null)
			{
				if (!create) return null;
				return DOM.AppendChild(doc.DocumentElement, platform);
			}
			return platform_elem;
		}

		public static XmlElement Program_GetElement(string platform, string program, bool create)
		{
			XmlElement platform_elem = Platform_GetElement(platform, create);
			if (platform_elem == null)
				return null;

			// Programs are Title elements told apart by their id attribute, and with create false
			// a missing platform or title returns null without changing the document.
			XmlElement program_elem = DOM.GetChildWithAttribute(platform_elem, "Title", "id", program);
			if (program_elem == null)
			{
				if (!create) return null;
				program_elem = DOM.AppendChild(platform_elem, "Title");
				DOM.SetAttribute(program_elem, "id", program);
			}

			return program_elem;
		}

		public static int Audio_GetVolume()
		{
			XmlElement audio = DOM.GetChild(doc.DocumentElement, "Audio");
			// Once an Audio element exists, the volume comes only from its attribute, and the
			// default of 50 applies only when the element is absent.
			if (audio != null) return DOM.GetAttributeInt(audio, "volume");

			return SOUND_VOLUME;
		}

		public static void Audio_SetVolume(int volume)
		{
			XmlElement audio = DOM.GetChild(doc.DocumentElement, "Audio");
			if (audio == null)
				audio = DOM.AppendChild(doc.DocumentElement, "Audio");
			DOM.SetAttribute(audio, "volume", "" + volume);
		}

		public static bool Video_GetLinearFiltering()
		{
			XmlElement video = DOM.GetChild(doc.DocumentElement, "Video");
			// The flag is the mere presence of the "lineraFiltering" attribute, and its value,
			// which is set empty, is never read.
			if (video != null)
				return DOM.HasAttribute(video, "lineraFiltering");
			return false;
		}

		public static void Video_SetLinearFiltering(bool on)
		{
			if (on)
			{
				XmlElement video = DOM.GetChild(doc.DocumentElement, "Video");
				if (video == null)
					video = DOM.AppendChild(doc.DocumentElement, "Video");
				DOM.SetAttribute(video, "lineraFiltering", "");
			}
			else
			{
				XmlElement video = DOM.GetChild(doc.DocumentElement, "Video");
				// Turning the flag off never creates a Video element, so a document without one
				// stays unchanged.
				if (video != null && DOM.HasAttribute(video, "lineraFiltering"))
					DOM.RemoveAttribute(video, "lineraFiltering");
			}
		}

		public static float Video_GetScreenSize()
		{
			XmlElement video = DOM.GetChild(doc.DocumentElement, "Video");
			// The default scale of 1.0 is used when the Video element or its size attribute is
			// missing.
			if (video != null && DOM.HasAttribute(video, "size"))
				return DOM.GetAttributeFloat(video, "size");

			return 1.0f;
		}

		public static void Video_SetScreenSize(float size)
		{
			XmlElement video = DOM.GetChild(doc.DocumentElement, "Video");
			if (video == null)
				video = DOM.AppendChild(doc.DocumentElement, "Video");
			DOM.SetAttribute(video, "size", "" + size);
		}

		public static void Controls_SetKey(Controller.Command command, int player, string key)
		{
			XmlElement controls = DOM.GetChild(doc.DocumentElement, "Controls");
			if (controls == null)
				controls = DOM.AppendChild(doc.DocumentElement, "Controls");
			// Bindings are stored under Controls/Controller_<player>/<command name>, with the key
			// name as the element text.
			XmlElement controller = DOM.GetChild(controls, "Controller_" + player);
			if (controller == null)
				controller = DOM.AppendChild(controls, "Controller_" + player);
			XmlElement ele = DOM.GetChild(controller, command.ToString());
			if (ele == null)
				DOM.AppendChild(controller, command.ToString(), key);
			else
				DOM.SetValue(ele, key);
		}

		public static Keys Controls_GetKey(Controller.Command command, int player)
		{
			XmlElement controls = DOM.GetChild(doc.DocumentElement, "Controls");
			if (controls != null)
			{
				XmlElement controller = DOM.GetChild(controls, "Controller_" + player);
				if (controller != null)
				{
					XmlElement ele = DOM.GetChild(controller, command.ToString());
					// The saved text is turned back into a Keys value by KeyFromName, and if no
					// value is saved for this player and command, the built-in default is used.
					if (ele != null && DOM.GetValue(ele) != null)
						return KeyFromName(DOM.GetValue(ele));
				}	
			}

			return Controls_GetDefaultKey(command, player);
		}

		public static Keys Controls_GetDefaultKey(Controller.Command command, int player)
		{
			// Each command has defaults only for players 1 and 2, and any other player number, or
			// an unlisted command, falls through to Keys.None.
			switch (command)
			{
				case Controller.Command.LEFT:
					if (player == 1) return KEY_LEFT_PLAYER1;
					if (player == 2) return KEY_LEFT_PLAYER2;
					break;
				case Controller.Command.RIGHT:
					if (player == 1) return KEY_RIGHT_PLAYER1;
					if (player == 2) return KEY_RIGHT_PLAYER2;
					break;
				case Controller.Command.UP:
					if (player == 1) return KEY_UP_PLAYER1;
					if (player == 2) return KEY_UP_PLAYER2;
					break;
				case Controller.Command.DOWN:
					if (player == 1) return KEY_DOWN_PLAYER1;
					if (player == 2) return KEY_DOWN_PLAYER2;
					break;
				case Controller.Command.BUTTON1:
					if (player == 1) return KEY_BUTTON1_PLAYER1;
					if (player == 2) return KEY_BUTTON1_PLAYER2;
					break;
				case Controller.Command.BUTTON2:
					if (player == 1) return KEY_BUTTON2_PLAYER1;
					if (player == 2) return KEY_BUTTON2_PLAYER2;
					break;
				case Controller.Command.BUTTON3:
					if (player == 1) return KEY_BUTTON3_PLAYER1;
					if (player == 2) return KEY_BUTTON3_PLAYER2;
					break;
				case Controller.Command.BUTTON4:
					if (player == 1) return KEY_BUTTON4_PLAYER1;
					if (player == 2) return KEY_BUTTON4_PLAYER2;
					break;
			}
			return Keys.None;
		}

		public static GamePadKeys Controls_GetPad(Controller.Command command, int player)
		{
			// The pad mapping ignores player, so every player gets the same buttons, and commands
			// not listed return GamePadKeys.None.
			switch (command)
			{
				case Controller.Command.LEFT:
					return PAD_LEFT;
				case Controller.Command.RIGHT:
					return PAD_RIGHT;
				case Controller.Command.UP:
					return PAD_UP;
				case Controller.Command.DOWN:
					return PAD_DOWN;
				case Controller.Command.BUTTON1:
					return PAD_BUTTON1;
				case Controller.Command.BUTTON2:
					return PAD_BUTTON2;
				case Controller.Command.BUTTON3:
					return PAD_BUTTON3;
				case Controller.Command.BUTTON4:
					return PAD_BUTTON4;
			}
			return GamePadKeys.None;
		}
	}
}
