/*
 * Shows one platform's titles as a page of buttons, 50 per page, and offers a bulk download of
 * every title on the platform. When the page loads, a background worker reads the platform's
 * Software element and builds a frozen image for each title in the page's range. Each image is
 * posted to the UI thread, where AddButton creates the button and advances the status-bar
 * progress. ContentLoadFinished is posted last to hide the progress and, for more than eight
 * titles, show the bottom navigation bar. The worker also sets allTitles, which GetTitleName and
 * GetTitle read afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Windows.Threading;
using Pantheon.Utils;

namespace Pantheon.Pages
{
	/// <summary>
	/// Interaction logic for Platform.xaml
	/// </summary>
	public partial class Platform : Page
	{
		public string platform;

		/// <summary>
		/// Hands this page to the options and both navigation bars so they can call back into it.
		/// </summary>
		public Platform(string platform, int page)
		{
			this.platform = platform;
			this.page = page;

			InitializeComponent();

			Options.page = this;
			NavigationBarTop.page = this;
			NavigationBarBottom.page = this;
		}

		public delegate void AddButtonDelegate(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage);
		/// <summary>
		/// Runs on the UI thread through the dispatcher, because WPF elements can only be created
		/// there. index is the title's 1-based position within the platform.
		/// </summary>
		public void AddButton(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage)
		{
			var button = new Title_Button(platformElem, titleElem, bitmap, enabled, index);
			ContentList.Children.Add(button);

			loadedTitles++;
			StatusBar.Update();
			StatusBar.ShowProgress(percentage);
		}

		public delegate void ContentLoadFinishedDelegate(bool showNavigationBarBottom);
		public void ContentLoadFinished(bool showNavigationBarBottom)
		{
			StatusBar.HideProgress();
			if (showNavigationBarBottom)
			{
				NavigationBarBottom.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// index is 1-based, so it is clamped to allTitles and shifted down by one. For example,
		/// 130 with 120 titles reads the 120th entry at position 119.
		/// </summary>
		public override string GetTitleName(int index)
		{
			if (index > allTitles)
			{
				index = allTitles;
			}

			var platformElem = Navigation.GetPlatform(platform);
			var softwareElem = DOM.GetChild(platformElem, "Software");
			var titleElem = DOM.GetChild(softwareElem, "Title", index - 1);

			return DOM.GetChildValue(titleElem, "Name");
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			ContentScrollViewer.Focus();

			var platformElem = Navigation.GetPlatform(platform);
			// Loaded can fire again each time the page is shown. Returning when buttons already
			// exist keeps them from being added twice.
			if (ContentList.Children.Count > 0)
			{
				return;
			}

			var worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler((object s, DoWorkEventArgs args) =>
			{
				// Load titles dynamically to prevent UI lock-ups
				var softwareElem = DOM.GetChild(platformElem, "Software");
				if (softwareElem == null)
				{
					return;
				}

				allTitles = DOM.GetChildCount(softwareElem, "Title");

				// Page 2 covers positions 100 to 149. With 120 titles, toTitle is cut to 120 and
				// loadTitles is 20. A page past the end gives a count of zero or less, and the
				// loop does not run.
				int fromTitle = page * 50;
				int toTitle = (page + 1) * 50;
				if (toTitle > allTitles) // Ensure dont load after NavigationBarTop
				{
					toTitle = allTitles;
				}
				loadTitles = toTitle - fromTitle;
				loadedTitles = 0;

				try
				{
					for (int index = fromTitle; index < toTitle; index++)
					{
						try
						{
						var titleElem = DOM.GetChild(softwareElem, "Title", index);

						var bitmap = new BitmapImage();
						bitmap.BeginInit();
						bitmap.UriSource = new System.Uri(@"pack://siteoforigin:,,,/Content/" + DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Image"));
						bitmap.EndInit();
						// Freezing lets the bitmap built on this worker thread be used by the UI
						// thread.
						bitmap.Freeze();

						// Progress is the number of buttons added so far plus one, divided by
						// loadTitles; for example, 10 added of 20 gives 11/20 = 0.55. The button
						// is enabled when the title has a Download or System child.
						this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AddButtonDelegate(AddButton), platformElem, titleElem, bitmap, DOM.HasChild(titleElem, "Download") || DOM.HasChild(titleElem, "System"), index + 1, (float)(loadedTitles + 1) / (float)loadTitles);
						}
						catch (Exception)
						{
							// An unreadable title entry or image is skipped; the rest are still listed.
						}
					}
				}
				catch (Exception)
				{
					// An error occured while loading titles, do not affect UI
				}
				finally
				{
					// Posted even when the loop throws, so the progress bar is hidden once loading
					// has started. More than eight titles also shows the bottom bar.
					this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ContentLoadFinishedDelegate(ContentLoadFinished), loadTitles > 8);
				}
			});
			worker.RunWorkerAsync();
		}

		public override void Entered()
		{
			for (int i = 0; i < ContentList.Children.Count; i++)
			{
				((Title_Button)ContentList.Children[i]).Update();	
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var button = (Button)sender;
		}

		public bool CanBeAddedToFavorites()
		{
			return false;
		}

		public string GetPath()
		{
			return platform.Replace('_',' ');
		}

		public override string GetTitle()
		{
			var platformElem = Navigation.GetPlatform(platform);

			// The heading is the platform's Title text plus the count from the last load; for
			// example, 120 titles appends " - 120 games".
			string count = DOM.GetChildValue(platformElem, "Title");
			if (DOM.HasChild(platformElem, "Software"))
			{
				count += " - " + allTitles.ToString() + " games";
			}
			
			return count;
		}

		private void UpdateGrid()
		{
			// Centres a fixed 880-unit list. At 1200 wide, each side gets 40 and the bars get 1200
			// - 30 - 80 = 1090.
			double margin = (ContentScrollViewer.ActualWidth - 880) / 8;

			ContentList.Margin = new Thickness(margin, 8, margin, 8);
			NavigationBarTop.Resize((int)margin, (int)(ContentScrollViewer.ActualWidth - 30 - 2 * margin)); // 30 should be grid.Children[0].ActualWidth for the scroll bar's width
			NavigationBarBottom.Resize((int)margin, (int)(ContentScrollViewer.ActualWidth - 30 - 2 * margin)); // 30 should be grid.Children[0].ActualWidth for the scroll bar's width
		}

		private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e) // Pattern - Adaptive Layout
		{
			UpdateGrid();
		}

		private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (ContentList.Children.Count == 0)
			{
				return;
			}

			// Scrolls half a button height per 120-unit wheel notch, so one notch up with 200-high
			// buttons moves 100 up. Integer division means deltas under 120 scroll nothing here.
			int step = (int)ContentList.Children[0].RenderSize.Height / 2;
			ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset - e.Delta / 120 * step);
		}

		public override void HandleKey(KeyEventArgs e)
		{
			// Only plain Ctrl+D matches; extra modifiers such as Shift fail the equality test.
			if (e.Key == Key.D && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
			{
				Download();
			}
		}

		public override void Download()
		{
			var single_platform = new List<XmlElement>();
			var single_title = new List<XmlElement>();

			var platformElem = Navigation.GetPlatform(platform);
			var softwareElem = DOM.GetChild(platformElem, "Software");
			if (softwareElem == null)
			{
				return;
			}

			// Covers every title on the platform, not just the current page. The platform element
			// is repeated so the two lists pair up by index.
			int titles = DOM.GetChildCount(softwareElem, "Title");
			for (int i = 0; i < titles; i++)
			{
				single_platform.Add(platformElem);
				single_title.Add(DOM.GetChild(softwareElem, "Title", i));
			}

			var downloadDialog = new DownloadDialog(single_platform, single_title, "Download " + single_platform.Count.ToString() + " games for " + platform.Replace("_"," "));
			downloadDialog.Owner = Application.MainFrame;
			downloadDialog.ShowDialog();
		}
	}
}
