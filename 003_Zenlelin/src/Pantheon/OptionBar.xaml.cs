/*
 * A toolbar of navigation buttons that reads its state from Application.MainFrame. Each Loaded
 * handler sets its button's enabled state from the frame's history or from the type of the active
 * page. Update re-runs those handlers with null arguments, so the bar can be refreshed after the
 * frame changes pages. Click handlers step through the frame's history or push a new page onto it.
 * Download instead calls the externally assigned page field, and a size handler scales every
 * button's height with the control's height.
 */
using System.Windows;
using System.Windows.Controls;
using Pantheon.Pages;

namespace Pantheon
{
	public partial class OptionBar : UserControl
	{
		/// <summary>
		/// Used only by Download_Click, so it must be assigned before Download can be clicked.
		/// </summary>
		public Pages.Page page;

		public OptionBar()
		{
			InitializeComponent();

			// Non-focusable buttons do not take keyboard focus when clicked.
			Back.Focusable = false;
			Forward.Focusable = false;
			Consoles.Focusable = false;
			Computers.Focusable = false;
			Favorites.Focusable = false;
			Games.Focusable = false;
			About.Focusable = false;
			Download.Focusable = false;
		}

		public void Update()
		{
			// Download_Loaded is not among these calls, so Download's enabled state is set only
			// when its own Loaded event fires.
			Back_Loaded(null, null);
			Forward_Loaded(null, null);
			Consoles_Loaded(null, null);
			Computers_Loaded(null, null);
			Favorites_Loaded(null, null);
			Games_Loaded(null, null);
			About_Loaded(null, null);
		}

		// Back

		private void Back_Loaded(object sender, RoutedEventArgs e)
		{
			// Loaded can fire, and Update can be called, before the main frame exists; in that
			// case the button keeps its current enabled state.
			if (Application.MainFrame == null)
				return;

			Back.IsEnabled = Application.MainFrame.IsPreviousPageAvailable();
			// Keeps the tooltip visible while the button is disabled.
			ToolTipService.SetShowOnDisabled(Back, true);
		}

		private void Back_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.DisplayPreviousPage();
		}

		// Forward

		private void Forward_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null)
				return;

			Forward.IsEnabled = Application.MainFrame.IsNextPageAvailable();
			ToolTipService.SetShowOnDisabled(Forward, true);
		}

		private void Forward_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.DisplayNextPage();
		}

		// Consoles

		private void Consoles_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null)
				return;

			// Disabled while a Consoles page is already active, so a click cannot push a second
			// copy of the current page.
			Consoles.IsEnabled = !(Application.MainFrame.GetActivePage() is Consoles);
			ToolTipService.SetShowOnDisabled(Consoles, true);
		}

		private void Consoles_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Consoles());
		}

		// Computers

		private void Computers_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null)
				return;

			Computers.IsEnabled = !(Application.MainFrame.GetActivePage() is Computers);
			ToolTipService.SetShowOnDisabled(Computers, true);
		}

		private void Computers_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Computers());
		}

		// Games

		private void Games_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null)
				return;

			Games.IsEnabled = !(Application.MainFrame.GetActivePage() is Games);
			ToolTipService.SetShowOnDisabled(Games, true);
		}

		private void Games_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Games(0));
		}

		// Favorites

		private void Favorites_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null)
				return;

			// Also disabled when there are no stored favorites, because the page would have
			// nothing to list.
			Favorites.IsEnabled = !(Application.MainFrame.GetActivePage() is Favorites) && Settings.GetFavorites().Count > 0;
			ToolTipService.SetShowOnDisabled(Favorites, true);
		}

		private void Favorites_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Favorites());
		}

		// About

		private void About_Loaded(object sender, RoutedEventArgs e)
		{
			// Has no MainFrame check and sets no enabled state, so About keeps whatever state its
			// markup gives it.
			ToolTipService.SetShowOnDisabled(About, true);
		}

		private void About_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Pages.About());
		}

		// Download

		private void Download_Loaded(object sender, RoutedEventArgs e)
		{
			// Unlike the other handlers, this one does not check for a null MainFrame; Download is
			// enabled only on TitleScreen, Platform or Games pages.
			Download.IsEnabled = Application.MainFrame.GetActivePage() is TitleScreen || Application.MainFrame.GetActivePage() is Platform || Application.MainFrame.GetActivePage() is Games;
			ToolTipService.SetShowOnDisabled(Download, true);
		}

		private void Download_Click(object sender, RoutedEventArgs e)
		{
			page.Download();
		}

		// Resize

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Height grows by one unit for every 7 pixels above 640 and is capped at 105, with no
			// lower bound; for example, 640 gives 90, 745 gives 105, 850 is capped to 105, and 600
			// gives 90 + (int)(-5.71) = 85.
			int size = 90 + (int)((e.NewSize.Height - 640.0) / 7.0);
			if (size > 105)
				size = 105;
			Back.Height = size;
			Forward.Height = size;
			Consoles.Height = size;
			Computers.Height = size;
			Games.Height = size;
			Favorites.Height = size;
			About.Height = size;
			Download.Height = size;
			// The nine Empty elements get the same height as the buttons.
			Empty1.Height = size;
			Empty2.Height = size;
			Empty3.Height = size;
			Empty4.Height = size;
			Empty5.Height = size;
			Empty6.Height = size;
			Empty7.Height = size;
			Empty8.Height = size;
			Empty9.Height = size;
		}
	}
}
