/*
 * Lists one button per computer platform taken from the "Platforms" navigation section. Each
 * entry's image is loaded on a background worker, and the button is handed to the UI thread
 * through the dispatcher. AddButton adds a button and advances the status bar progress;
 * HideProgress clears that progress once the worker ends. The list is built only on the first
 * load, so returning to the page keeps the existing buttons.
 */
using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Xml;
    using Pantheon;
    using Pantheon.Utils;
using System.Windows.Input;

namespace Pantheon.Pages
{
    /// <summary>
    /// Interaction logic for Computers.xaml
    /// </summary>
    public partial class Computers : Page
    {
        /// <summary>
        /// These delegates match HideProgress and AddButton, so the worker thread can queue those
        /// methods through Dispatcher.BeginInvoke.
        /// </summary>
        public delegate void HideProgressDelegate();
        public delegate void AddButtonDelegate(string platform, XmlElement platformElem, BitmapImage image, bool enabled, float percentage);

        public Computers()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the UI thread. Percentage is loaded/total, so the third of twelve computers
        /// gives 0.25.
        /// </summary>
        public void AddButton(string platform, XmlElement platformElem, BitmapImage image, bool enabled, float percentage)
        {
            Platform_Button button = new Platform_Button(platform, platformElem, image, enabled);
            this.ContentList.Children.Add(button);
            StatusBar.ShowProgress(percentage);
        }

        public void HideProgress()
        {
            StatusBar.HideProgress();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.ContentScrollViewer.Focus();

            // If we are going back to this page, don't reload it
            if (this.ContentList.Children.Count > 0)
                return;

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(
                delegate(object s, System.ComponentModel.DoWorkEventArgs args)
                {
                    XmlElement platforms = Navigation.GetSection("Platforms");
                    if (platforms == null)
                        return;

                    // Only Computer entries are counted, so the last computer added brings the
                    // fraction to exactly 1. With zero computers no button is queued, so the zero
                    // divisor is never used.
                    int total = DOM.GetChildCount(platforms, "Platform", "type", "Computer");
                    int loaded = 0;

                    try
                    {
                        // Every Platform child is visited until GetChild returns null.
                        // Non-computer entries are skipped without counting toward loaded.
                        for (int i = 0; DOM.GetChild(platforms, "Platform", i) != null; i++)
                        {
                            try
                            {
                            XmlElement platform = DOM.GetChild(platforms, "Platform", i);
                            if (!DOM.HasAttributeEqual(platform, "type", "Computer"))
                                continue;

                            string platformId = DOM.GetAttributeValue(platform, "id");
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.UriSource = new Uri("pack://siteoforigin:,,,/Content/" + platformId + "/Image.jpg");
                            bi.EndInit();
                            // Freezing makes the image usable on the UI thread even though it was
                            // created on the worker thread.
                            bi.Freeze();

                            loaded += 1;
                            Dispatcher.BeginInvoke(
                                DispatcherPriority.Normal,
                                new AddButtonDelegate(AddButton),
                                platformId,
                                platform,
                                bi,
                                DOM.HasChild(platform, "Software"),
                                (float)loaded / (float)total);
                            }
                            catch (Exception)
                            {
                                // An unreadable computer entry or image is skipped; the rest are still listed.
                            }
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        // This sits in finally so the progress bar is hidden even if reading the
                        // section throws.
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress));
                    }
                });
            bw.RunWorkerAsync();
        }

        private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The spare width beyond 880 is split by eight into equal side margins; at a width of
            // 1040, each margin is (1040 - 880) / 8 = 20.
            double margin = (this.ContentScrollViewer.ActualWidth - 880) / 8;
            this.ContentList.Margin = new Thickness(margin, 8, margin, 8);
        }

        public override string GetTitle()
        {
            return "Home/personal computers";
        }

        private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (this.ContentList.Children.Count == 0)
                return;
            int height = ((int)this.ContentList.Children[0].RenderSize.Height) / 2;
            // Delta is divided by 120 with integer division, so one 120-unit notch moves half the
            // first button's height. Positive deltas scroll up, and deltas below 120 do not
            // scroll.
            this.ContentScrollViewer.ScrollToVerticalOffset(this.ContentScrollViewer.VerticalOffset - ((e.Delta / 120) * height));
        }
    }
}
