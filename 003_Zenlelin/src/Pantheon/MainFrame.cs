using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Pantheon
{
	/// <summary>
	/// The main window: shows one page at a time in a Frame and keeps the pages visited, so Back
	/// and Forward return to the same page objects. The active page hears of the window's
	/// activation, its key presses and its closing.
	/// </summary>
	public class MainFrame : Window
	{
		private Frame frame = new Frame();
		private List<Pages.Page> pages = new List<Pages.Page>();
		private int activePage = -1;

		public MainFrame()
		{
			Title = "Pantheon";
			Width = 1100;
			Height = 800;
			frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
			// The history is kept here; the frame's own journal would only hold pages alive.
			frame.Navigated += (sender, e) => { while (frame.CanGoBack) frame.RemoveBackEntry(); };
			Content = frame;

			Loaded += Window_Loaded;
			Closing += Window_Closing;
			Activated += (sender, e) => { if (GetActivePage() != null) GetActivePage().Activated(); };
			Deactivated += (sender, e) => { if (GetActivePage() != null) GetActivePage().Deactivated(); };
			PreviewKeyDown += (sender, e) => { if (GetActivePage() != null) GetActivePage().HandleKey(e); };
		}

		/// <summary>
		/// Shows a new page after the active one; pages that were ahead of it are closed.
		/// </summary>
		public void AddPage(Pages.Page page)
		{
			if (GetActivePage() != null)
				GetActivePage().Exited();
			while (pages.Count > activePage + 1)
			{
				pages[pages.Count - 1].Closed();
				pages.RemoveAt(pages.Count - 1);
			}
			pages.Add(page);
			activePage = pages.Count - 1;
			frame.Navigate(page);
		}

		public Pages.Page GetActivePage()
		{
			return activePage >= 0 ? pages[activePage] : null;
		}

		public string GetPageTitle()
		{
			return GetActivePage() != null ? GetActivePage().GetTitle() : "";
		}

		public bool IsPreviousPageAvailable()
		{
			return activePage > 0;
		}

		public bool IsNextPageAvailable()
		{
			return activePage < pages.Count - 1;
		}

		public void DisplayPreviousPage()
		{
			if (IsPreviousPageAvailable())
				DisplayPage(activePage - 1);
		}

		public void DisplayNextPage()
		{
			if (IsNextPageAvailable())
				DisplayPage(activePage + 1);
		}

		private void DisplayPage(int index)
		{
			GetActivePage().Exited();
			activePage = index;
			frame.Navigate(pages[index]);
			pages[index].Entered();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			bool maximized = false;
			int left = 0, top = 0, width = 0, height = 0;
			// As in DebugFrame: a stored position is used while its center is still on the screen.
			if (Settings.GetWindowState(GetType().Name, ref maximized, ref left, ref top, ref width, ref height) &&
				left + width / 2 < SystemParameters.VirtualScreenWidth && top + height / 2 < SystemParameters.VirtualScreenHeight)
			{
				Left = left;
				Top = top;
				Width = width;
				Height = height;
				if (maximized)
					WindowState = WindowState.Maximized;
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (WindowState == WindowState.Normal)
				Settings.SetWindowState(GetType().Name, false, (int)Left, (int)Top, (int)ActualWidth, (int)ActualHeight);
			else
				Settings.SetWindowState(GetType().Name, WindowState == WindowState.Maximized, (int)RestoreBounds.Left, (int)RestoreBounds.Top, (int)RestoreBounds.Width, (int)RestoreBounds.Height);
			foreach (Pages.Page page in pages)
				page.Closed();
		}
	}
}
