/*
 * Lists the consoles. On the first load, a background worker walks the Platform children of the
 * Platforms section and keeps those whose type is Console. It loads each console's Image.jpg and
 * posts AddButton with a progress fraction to the UI thread. HideProgress is posted from finally
 * once the loop ends.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Pantheon.Utils;
using System.Windows.Input;

namespace Pantheon.Pages
{
	public partial class Consoles : Page
	{
		public delegate void AddButtonDelegate(string platformID, XmlElement platformElem, BitmapImage image, bool enabled, float percentage);
		public delegate void HideProgressDelegate();

		public Consoles()
		{
			InitializeComponent();
		}

		public void AddButton(string platformID, XmlElement platformElem, BitmapImage image, bool enabled, float percentage)
		{
			Platform_Button platform_Button = new Platform_Button(platformID, platformElem, image, enabled);
			ContentList.Children.Add(platform_Button);
			StatusBar.ShowProgress(percentage);
		}

		public void HideProgress()
		{
			StatusBar.HideProgress();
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
				XmlElement PlatformsElem = Navigation.GetSection("Platforms");
				if (PlatformsElem == null)
				{
					return;
				}
				// The console total is counted up front as the progress denominator, so 4 consoles
				// report 0.25, 0.5, 0.75 and 1.
				int totalCount = DOM.GetChildCount(PlatformsElem, "Platform", "type", "Console");
				int index = 0;
				try
				{
					for (int i = 0; DOM.GetChild(PlatformsElem, "Platform", i) != null; i++)
					{
						try
						{
						XmlElement PlatformElem = DOM.GetChild(PlatformsElem, "Platform", i);
						// Non-console platforms are skipped without advancing the progress count.
						if (DOM.HasAttributeEqual(PlatformElem, "type", "Console"))
						{
							string ID = DOM.GetAttributeValue(PlatformElem, "id");
							BitmapImage bitmapImage = new BitmapImage();
							bitmapImage.BeginInit();
							bitmapImage.UriSource = new Uri("pack://siteoforigin:,,,/Content/" + ID + "/Image.jpg");
							bitmapImage.EndInit();
							bitmapImage.Freeze();
							// The count is incremented before posting, so the first console
							// reports 1/total.
							index++;
							// The button is enabled only when the platform has a Software child.
							Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AddButtonDelegate(AddButton), ID, PlatformElem, bitmapImage, DOM.HasChild(PlatformElem, "Software"), (float)index / (float)totalCount);
						}
						}
						catch (Exception)
						{
							// An unreadable console entry or image is skipped; the rest are still listed.
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// A missing Platforms section returns before the try, so HideProgress is not
					// posted in that case.
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress));
				}
			};
			backgroundWorker.RunWorkerAsync();
		}

		void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Example: width 1680 gives padding 100 on each side.
			double padding = (ContentScrollViewer.ActualWidth - 880) / 8;
			ContentList.Margin = new Thickness(padding, 8, padding, 8);
		}

		public override string GetTitle()
		{
			return "Video game consoles";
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
	}
}
