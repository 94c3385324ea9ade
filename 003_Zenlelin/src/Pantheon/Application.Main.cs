using System;
using System.IO;
using System.Windows;

namespace Pantheon
{
	static partial class Application
	{
		/// <summary>
		/// The program's start: reads the settings and the navigation data (quitting when that
		/// fails), shows the main window with the title screen on a WPF application and stores
		/// the settings when the window closes.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			Directory.CreateDirectory(FOLDER);
			Settings.Initialize();
			if (!Navigation.Initialize())
				return;

			var application = new System.Windows.Application();
			application.ShutdownMode = ShutdownMode.OnMainWindowClose;
			MainFrame = new MainFrame();
			MainFrame.AddPage(new Pages.TitleScreen(0));
			application.Run(MainFrame);
			Settings.Store();
		}
	}
}
