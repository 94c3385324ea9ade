/*
 * Shows one page of up to TITLES_PER_PAGE titles from all platforms, in name order. The first load
 * builds three static parallel lists (platform elements, title elements, names), which all Games
 * instances share. It inserts each title from every platform's Software section at its sorted
 * position, and later instances reuse the lists. A background worker then loads the page's slice,
 * posting AddButton for each title and ContentLoadFinished at the end to the UI thread. The
 * inherited page counters drive the title, the status bar and the navigation bars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Pantheon.Utils;
using System.Windows.Input;

namespace Pantheon.Pages
{
	public partial class Games : Page
	{
		/// <summary>
		/// The three lists stay index-aligned, so position i in each describes the same title; they
		/// are filled only while empty.
		/// </summary>
		static List<XmlElement> platformElems = new List<XmlElement>();
		static List<XmlElement> titleElems = new List<XmlElement>();
		static List<string> titleNames = new List<string>();

		public delegate void AddButtonDelegate(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage);
		public delegate  void ContentLoadFinishedDelegate(bool showNavigationBarBottom);

		public Games(int page)
		{
			// Zero-based page number; page 0 covers titles 1 to 50.
			this.page = page;
			InitializeComponent();
			Options.page = this;
			NavigationBarTop.page = this;
			NavigationBarBottom.page = this;
		}

		public void AddButton(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage)
		{
			Title_Button title_Button = new Title_Button(platformElem, titleElem, bitmap, enabled, index);
			ContentList.Children.Add(title_Button);
			loadedTitles++;
			StatusBar.Update();
			StatusBar.ShowProgress(percentage);
		}

		public void ContentLoadFinished(bool showNavigationBarBottom)
		{
			StatusBar.HideProgress();
			if (showNavigationBarBottom == true)
			{
				NavigationBarBottom.Visibility = Visibility.Visible;
			}
		}

		public override string GetTitleName(int index)
		{
			// The index is 1-based and clamped to the last title, so index 1 returns
			// titleNames[0].
			if (index > allTitles)
			{
				index = allTitles;
			}
			return titleNames[index - 1];
		}

		void Page_Loaded(object sender, RoutedEventArgs e)
		{
			ContentScrollViewer.Focus();
			if (ContentList.Children.Count > 0)
			{
				return;
			}
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs args)
			{
				// The shared lists are built only once, by whichever instance loads first.
				if (platformElems.Count == 0)
				{
					XmlElement PlatformsElem = Navigation.GetSection("Platforms");
					if (PlatformsElem == null)
					{
						return;
					}
					for (int i = 0; DOM.GetChild(PlatformsElem, "Platform", i) != null; i++)
					{
						XmlElement platformElem = DOM.GetChild(PlatformsElem, "Platform", i);
						XmlElement SoftwareElem = DOM.GetChild(Navigation.GetPlatform(DOM.GetAttributeValue(platformElem, "id")), "Software");
						if (SoftwareElem != null)
						{
							int findFrom = 0;
							string lastTitleName = null;
							for (int j = 0; DOM.GetChild(SoftwareElem, "Title", j) != null; j++)
							{
								XmlElement titleElem = DOM.GetChild(SoftwareElem, "Title", j);
								string titleName = DOM.GetChildValue(titleElem, "Name");
								int indexOfInsert = titleElems.Count;
								// Titles within a platform usually arrive in ascending order, so
								// the search resumes from the last insert position. It restarts
								// from 0 for a platform's first title, or when a name sorts before
								// the previous one. Example: if the previous title went in at 10
								// and the next name is larger, the scan starts at 10.
								if (lastTitleName == null || titleName.CompareTo(lastTitleName) < 0)
								{
									findFrom = 0;
								}
								for (int k = findFrom; k < titleElems.Count; k++)
								{
									// A new title goes before the first strictly greater name, so
									// equal names keep their arrival order; CompareTo here is a
									// culture-sensitive string comparison.
									if (titleName.CompareTo(titleNames[k]) < 0)
									{
										indexOfInsert = k;
										break;
									}
								}
								platformElems.Insert(indexOfInsert, platformElem);
								titleElems.Insert(indexOfInsert, titleElem);
								titleNames.Insert(indexOfInsert, titleName);
								findFrom = indexOfInsert;
								lastTitleName = titleName;
							}
						}
					}
				}
				allTitles = titleElems.Count;
				// Example: page 2 with 120 titles gives from 100 and to 150, clamped to 120, so
				// loadTitles is 20.
				int from = page * TITLES_PER_PAGE;
				int to = (page + 1) * TITLES_PER_PAGE;
				if (to > allTitles)
				{
					to = allTitles;
				}
				loadTitles = to - from;
				loadedTitles = 0;
				try
				{
					for (int i = from; i < to; i++)
					{
						try
						{
						XmlElement platformElem = platformElems[i];
						XmlElement titleElem = titleElems[i];
						BitmapImage bitmapImage = new BitmapImage();
						bitmapImage.BeginInit();
						bitmapImage.UriSource = new Uri("pack://siteoforigin:,,,/Content/" + DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Image"));
						bitmapImage.EndInit();
						bitmapImage.Freeze();
						// Only a Download child enables the button here. The index i+1 is the
						// title's 1-based position across all pages. Progress reads loadedTitles,
						// which only the UI-thread AddButton increments.
						Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AddButtonDelegate(AddButton), platformElem, titleElem, bitmapImage, DOM.HasChild(titleElem, "Download"), i + 1, (float)(loadedTitles + 1) / (float)loadTitles);
						}
						catch (Exception)
						{
							// An unreadable title entry or image is skipped; the rest are still listed.
						}
					}
				}
				catch (Exception) 
				{
				}
				finally
				{
					// Being in finally, this is posted even after an exception; the bottom
					// navigation bar appears only when more than 8 titles are on the page.
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ContentLoadFinishedDelegate(ContentLoadFinished), loadTitles > 8);
				}
			};
			backgroundWorker.RunWorkerAsync();
		}

		public override void Entered()
		{
			for (int i = 0; i < ContentList.Children.Count; i++)
			{
				(ContentList.Children[i] as Title_Button).Update();
			}
		}

		void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			double padding = (ContentScrollViewer.ActualWidth - 880) / 8;
			ContentList.Margin = new Thickness(padding, 8, padding, 8);
			// The navigation bars get the same left padding and the width left after 30 units and
			// both paddings.
			NavigationBarTop.Resize((int)padding, (int)(ContentScrollViewer.ActualWidth - 30 - 2 * padding));
			NavigationBarBottom.Resize((int)padding, (int)(ContentScrollViewer.ActualWidth - 30 - 2 * padding));
		}

		public override string GetTitle()
		{
			// Example: page 1 with 120 titles reads "51-100 out of 120 games"; on the last page
			// the end is clamped to allTitles.
			return ((page * TITLES_PER_PAGE) + 1).ToString() + "-" + ((page + 1) * TITLES_PER_PAGE < allTitles ? (page + 1) * TITLES_PER_PAGE : allTitles).ToString() + " out of " + allTitles.ToString() + " games";
		}

		void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (ContentList.Children.Count == 0)
			{
				return;
			}
			int scrollingValue = (int)ContentList.Children[0].RenderSize.Height / 2;
			ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset - (e.Delta / 120) * scrollingValue);
		}

		public override void HandleKey(KeyEventArgs e)
		{
			// Only Ctrl with no other modifier triggers a download.
			if (e.Key == Key.D && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
			{
				Download();
			}
		}

		public override void Download()
		{
			// The dialog receives the full shared lists, not just this page's slice.
			DownloadDialog dlg = new DownloadDialog(platformElems, titleElems, "Download all " + platformElems.Count.ToString() + " games");
			dlg.Owner = Application.MainFrame;
			dlg.ShowDialog();
		}
	}
}
