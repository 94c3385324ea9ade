using System;
using System.IO;

namespace Pantheon
{
	/// <summary>
	/// The program's folders and its main window. It holds no WPF type itself, so the data
	/// classes that use FOLDER also load where WPF is absent; Main is in Application.Main.cs.
	/// </summary>
	static partial class Application
	{
		/// <summary>
		/// The data folder: Settings.xml and FOLDER/platform/title/ for downloads and saves.
		/// </summary>
		public static string FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pantheon");
		/// <summary>
		/// A reference copy of the same tree that downloads are checked against, when it exists.
		/// </summary>
		public static string FOLDER_ = FOLDER + "_";
		public static MainFrame MainFrame;
	}
}
