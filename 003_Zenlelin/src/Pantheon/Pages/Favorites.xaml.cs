/*
 * Lists the user's favorite titles as buttons. On the first load, a background worker reads the
 * favorite entries from settings and resolves each one to platform and title XML elements. It
 * loads a frozen cover image for each title and posts AddButton to the UI thread with a progress
 * fraction, then posts HideProgress. Later loads keep the existing buttons, and Entered refreshes
 * each button.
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
	public partial class Favorites : Page
	{
		/// <summary>
		/// These delegates let the worker marshal calls onto the UI thread through
		/// Dispatcher.BeginInvoke.
		/// </summary>
		public delegate void AddButtonDelegate(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage);
		public delegate void HideProgressDelegate();

		public Favorites()
		{
			InitializeComponent();
		}

		public void AddButton(XmlElement platformElem, XmlElement titleElem, BitmapImage bitmap, bool enabled, int index, float percentage)
		{
			Title_Button title_Button = new Title_Button(platformElem, titleElem, bitmap, enabled, index);
			ContentList.Children.Add(title_Button);
			StatusBar.ShowProgress(percentage);
		}

		public void HideProgress()
		{
			StatusBar.HideProgress();
		}

		void Page_Loaded(object sender, RoutedEventArgs e)
		{
			ContentScrollViewer.Focus();
			// The list was filled by an earlier load; loading again would add duplicate buttons.
			if (ContentList.Children.Count > 0)
			{
				return;
			}
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs args)
			{
				List<string> favorites = Settings.GetFavorites();
				try
				{
					for (int i = 0; i < favorites.Count; i++)
					{
						string favorite = favorites[i];
						// Each entry is "platformID,titleName", split at the first comma, so a
						// title name may itself contain commas; entries without a comma are
						// skipped.
						if (favorite.IndexOf(",") != -1)
						{
							string platformID = favorite.Substring(0, favorite.IndexOf(","));
							string titleName = favorite.Substring(favorite.IndexOf(",") + 1);
							XmlElement platformElem = Navigation.GetPlatform(platformID);
							XmlElement titleElem = Navigation.GetTitle(platformID, titleName);
							if (titleElem != null)
							{
								BitmapImage bitmapImage = new BitmapImage();
								bitmapImage.BeginInit();
								bitmapImage.UriSource = new Uri("pack://siteoforigin:,,,/Content/" + DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Image"));
								bitmapImage.EndInit();
								// Freezing lets the UI thread use the bitmap, which was created on
								// the worker thread.
								bitmapImage.Freeze();
								// The button is enabled when the title has a Download or System
								// child, and its index is 1-based. Progress counts every entry, so
								// the third of four favorites reports 0.75 even if earlier entries
								// were skipped.
								Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AddButtonDelegate(AddButton), platformElem, titleElem, bitmapImage, DOM.HasChild(titleElem, "Download") || DOM.HasChild(titleElem, "System"), i + 1, (float)(i + 1) / (float)favorites.Count);
							}
						}
					}
					// This is queued at the same priority after all AddButton calls, so it runs
					// after the last button is added.
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress));
				}
				catch (Exception) 
				{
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
		}

		public override string GetTitle()
		{
			return "Favorites";
		}

		void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (ContentList.Children.Count == 0)
			{
				return;
			}
			// Each wheel notch scrolls half the height of the first button.
			int scrollingValue = (int)ContentList.Children[0].RenderSize.Height / 2;
			ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset - (e.Delta / 120) * scrollingValue);
		}
	}
}
