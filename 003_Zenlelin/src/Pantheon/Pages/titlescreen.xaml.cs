/*
 * Shows the newest titles listed in the NewTitles section, where each entry names a platform and a
 * title separated by the first comma. On load, a background worker resolves each entry to its
 * platform and title elements, builds a frozen image and posts it to the UI thread. There
 * AddButton adds a button and advances the status-bar progress. Up to 150 entries load at once;
 * above that, the list is paged 50 at a time and the bottom navigation bar is shown. The worker
 * sets allTitles, which feeds GetTitleName and GetTitle, and Download gathers every entry into one
 * dialog.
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
	/// Interaction logic for TitleScreen.xaml
	/// </summary>
	public partial class TitleScreen : Page
	{
		public TitleScreen(int page)
		{
			this.page = page;

			InitializeComponent();

			// The banner is shown on this page, and the options and the bottom bar get a reference
			// back to the page.
			Banner.Visibility = Visibility.Visible;
			Options.page = this;
			NavigationBarBottom.page = this;
		}

		public delegate void AddButtonDelegate(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage);
		/// <summary>
		/// Runs on the UI thread, where WPF elements must be created. index is the entry's 1-based
		/// position in NewTitles.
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
			StatusBar.Update();
			StatusBar.HideProgress();
			if (showNavigationBarBottom)
			{
				NavigationBarBottom.Visibility = Visibility.Visible;

				// The resize step is skipped while the bar is hidden, so the layout pass is rerun
				// now that the bar is visible.
				ScrollViewer_SizeChanged(null,null);
			}
		}

		public override string GetTitleName(int index)
		{
			// index is 1-based and clamped to allTitles. The text after the first comma is the
			// title, so "Platform_One,Some Game" gives "Some Game". With no comma, IndexOf gives
			// -1 and the whole value is returned.
			if (index > allTitles)
			{
				index = allTitles;
			}

			var sectionElem = Navigation.GetSection("NewTitles");
			var titleElem = DOM.GetChild(sectionElem, "NewTitle", index - 1);
			string value = DOM.GetValue(titleElem);

			return value.Substring(value.IndexOf(",") + 1);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			ContentScrollViewer.Focus();

			// Loaded fires again whenever the page is shown, and existing buttons mean loading has
			// already run.
			if (ContentList.Children.Count > 0)
			{
				return;
			}

			var worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler((object s, DoWorkEventArgs args) => 
			{
				// Load content dynamically to prevent UI lock-ups
				var sectionElem = Navigation.GetSection("NewTitles");
				if (sectionElem == null)
				{
					return;
				}
			
				allTitles = DOM.GetChildCount(sectionElem, "NewTitle");

				int fromTitle = 0, toTitle = allTitles;
				// Up to 150 entries load together. Beyond that, page 1 loads positions 50 to 99,
				// cut to the count on the last page; for example, 220 entries on page 4 gives 200
				// to 219.
				if (allTitles > 150) 
				{
					fromTitle = page * 50;
					toTitle = (page + 1) * 50;
					if(toTitle>allTitles) // Ensure dont load after the last title
					{
						toTitle = allTitles;
					}
					loadTitles = toTitle - fromTitle;
					loadedTitles = 0;
				}
				else
				{
					loadTitles = allTitles;
					loadedTitles = 0;
				}

				try
				{
					for (int index = fromTitle; index < toTitle; index++)
					{
						try
						{
						var titleElem = DOM.GetChild(sectionElem, "NewTitle", index);
						string value = DOM.GetValue(titleElem);

						// Entries without a comma, and entries whose title isn't found, get no
						// button. index + 1 still gives the section position, so the numbering can
						// skip values.
						int pos = value.IndexOf(",");
						if (pos != -1)
						{
							string platform = value.Substring(0, pos);
							string title = value.Substring(pos + 1);

							var platformElem = Navigation.GetPlatform(platform);
							var titleElem2 = Navigation.GetTitle(platform, title);
							if (titleElem2 != null)
							{
								var bitmap = new BitmapImage();
								bitmap.BeginInit();
								bitmap.UriSource = new System.Uri(@"pack://siteoforigin:,,,/Content/" + DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem2, "Image"));
								bitmap.EndInit();
								// Frozen so the bitmap built on the worker thread can be handed to
								// the UI thread.
								bitmap.Freeze();

								this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AddButtonDelegate(AddButton), platformElem, titleElem2, bitmap, DOM.HasChild(titleElem2, "Download") || DOM.HasChild(titleElem2, "System"), index + 1, (float)(loadedTitles + 1) / (float)loadTitles);
							}
						}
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
					// The same over-150 test that turned paging on decides whether the bottom
					// navigation bar appears.
					this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ContentLoadFinishedDelegate(ContentLoadFinished), allTitles > 150);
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

		private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e) // Pattern - Adaptive Layout
		{
			// Centres an 880-wide list, so at 1040 wide each margin is 20. The banner is inset 4
			// further than the list on both sides.
			double margin = (ContentScrollViewer.ActualWidth - 880) / 8;
			Banner.Margin = new Thickness(margin + 4, 8, margin + 4, 0);
			ContentList.Margin = new Thickness(margin, 4, margin, 8);
			if (NavigationBarBottom.Visibility == Visibility.Visible)
			{
				NavigationBarBottom.Resize((int)margin, (int)(ContentScrollViewer.ActualWidth - 30 - 2 * margin)); // 30 should be grid.Children[0].ActualWidth for the scroll bar's width
			}
		}

		public override string GetTitle()
		{
			// Counts every entry in the section, not only those on this page or those that
			// resolved.
			return allTitles.ToString() + " new games";
		}

		private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (ContentList.Children.Count == 0)
			{
				return;
			}

			// Scrolls half a button height per 120-unit notch. Deltas under 120 round down to no
			// movement.
			int step = (int)ContentList.Children[0].RenderSize.Height / 2;
			ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset - e.Delta / 120 * step);
		}

		public override void HandleKey(KeyEventArgs e)
		{
			if (e.Key == Key.D && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
			{
				Download();
			}
		}

		public override void Download()
		{
			var single_platform = new List<XmlElement>();
			var single_title = new List<XmlElement>();

			var sectionElem = Navigation.GetSection("NewTitles");
			if (sectionElem == null)
			{
				return;
			}

			// Collects every entry regardless of paging. The first entry without a comma ends the
			// method with no dialog shown.
			int titles = DOM.GetChildCount(sectionElem, "NewTitle");
			for (int i = 0; i < titles; i++)
			{
				var titleElem = DOM.GetChild(sectionElem, "NewTitle", i);
				string value = DOM.GetValue(titleElem);
				int pos = value.IndexOf(",");
				if (pos == -1)
				{
					return;
				}
				string platform = value.Substring(0, pos);
				string title = value.Substring(pos + 1);

				single_platform.Add(Navigation.GetPlatform(platform));
				single_title.Add(Navigation.GetTitle(platform, title));
			}

			// The dialog is modal and owned by the main frame, so this call blocks until it
			// closes.
			var downloadDialog = new DownloadDialog(single_platform, single_title, "Download " + single_platform.Count.ToString() + " new games");
			downloadDialog.Owner = Application.MainFrame;
			downloadDialog.ShowDialog();
		}
	}
}
