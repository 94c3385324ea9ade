/*
 * Lays out and drives a row of eight toggle buttons, each standing for one page index of a paged
 * listing, plus a left and a right area that jump further. The owner must assign `page` before
 * calling Resize or Update or letting the Loaded events run, since every method reads it. Each
 * button's index is `page.FirstPageInNavigationBar()` plus the button's slot offset 0–7, and its
 * label shows the 50-wide numbered range that index covers. A click builds a new page of the same
 * kind (Games, TitleScreen, or Platform with the same platform) at the chosen index and passes it
 * to `Application.MainFrame.AddPage`; the bar itself never reassigns `page`.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using Pantheon.Pages;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace Pantheon
{
    using integer = Int32;

    //**********************************************************************************
    //***** NAVIGATION BAR *************************************************************
    //**********************************************************************************
    public partial class NavigationBar : UserControl
    {
        /// <summary>
        /// Number of page buttons (Page1..Page8); Resize splits the width by it and Right_Loaded
        /// uses it to find the first index past the visible row.
        /// </summary>
        public const int PAGES = 8;
        //*-------------------------------------------
        public Pages.Page page;

        //*-------------------------------------------
        public NavigationBar()
        {
            InitializeComponent();
        }

        //*-------------------------------------------
        public void Resize(int margin, int width)
        {
            // The side areas get the outer margin plus 8 each, and the 16 removed from the width
            // below matches those two extra 8s.
            EmptyLeft.Width = margin + 8;
            EmptyRight.Width = margin + 8;
            width -= 16;

            // Each button gets an equal integer share; for example margin 10 and width 816 leave
            // 800, so size is 100, sizeY 50, font size 20 and rest 0.
            int size = width / PAGES;
            int sizeY = size / 2;
            // Height is half the button width but capped at 60, so with size 150 sizeY becomes 60
            // rather than 75 and the font size is 24.
            if (sizeY > 60) sizeY = 60;
            int fs = sizeY * 4 / 10;
            // Pixels lost by the integer division are split between the first and last buttons;
            // with 805 usable width, size is 100 and rest 5, so Page1 gets 102 and Page8 gets 103.
            int rest = width % PAGES;

            EmptyLeft.Height = sizeY;

            Page1.Width = size + rest / 2;
            Page1.Height = sizeY;
            // Labels are 10 narrower than their button to leave room inside it.
            Label1.Width = size - 10;
            Label1.FontSize = fs;

            Page2.Width = size;
            Page2.Height = sizeY;
            Label2.Width = size - 10;
            Label2.FontSize = fs;

            Page3.Width = size;
            Page3.Height = sizeY;
            Label3.Width = size - 10;
            Label3.FontSize = fs;

            Page4.Width = size;
            Page4.Height = sizeY;
            Label4.Width = size - 10;
            Label4.FontSize = fs;

            Page5.Width = size;
            Page5.Height = sizeY;
            Label5.Width = size - 10;
            Label5.FontSize = fs;

            Page6.Width = size;
            Page6.Height = sizeY;
            Label6.Width = size - 10;
            Label6.FontSize = fs;

            Page7.Width = size;
            Page7.Height = sizeY;
            Label7.Width = size - 10;
            Label7.FontSize = fs;

            // Page8 takes the larger half of an odd remainder, so Page1 and Page8 together always
            // add exactly rest.
            Page8.Width = size + (rest - rest / 2);
            Page8.Height = sizeY;
            // Based on Page8's own width, so unlike the other labels this one also grows by its
            // share of the remainder.
            Label8.Width = Page8.Width - 10;
            Label8.FontSize = fs;

            EmptyRight.Height = sizeY;

            // The "..." markers are only written when there are more pages than fit in the row;
            // otherwise the side labels keep whatever text they already had.
            if (page.HasManyPages())
            {
                LabelLeft.Text = "...";
                LabelRight.Text = "...";
            }
        }
        //*-------------------------------------------
        public void Update()
        {
            // Calls the Loaded handlers directly with null arguments to refresh all buttons after
            // the page changes; none of them use sender or e except to pass them on when retrying.
            Page1_Loaded(null, null);
            Page2_Loaded(null, null);
            Page3_Loaded(null, null);
            Page4_Loaded(null, null);
            Page5_Loaded(null, null);
            Page6_Loaded(null, null);
            Page7_Loaded(null, null);
            Page8_Loaded(null, null);
            // The side areas are refreshed only when there are more pages than fit in the row,
            // matching the guard inside both handlers.
            if (page.HasManyPages())
            {
                Left_Loaded(null, null);
                Right_Loaded(null, null);
            }
        }
        
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page1_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing is filled before the main frame exists, since clicks need it to add pages.
            if (Application.MainFrame == null) return;
            // While the title count is still 0, the handler reposts itself at Background priority
            // and so keeps retrying on the dispatcher until titles are counted.
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page1_Loaded(sender, e))); return; }

            var p = page.FirstPageInNavigationBar() + 0;
            // Index p covers items p*50+1 to (p+1)*50; for example p = 2 gives the label
            // "101-150".
            Label1.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            // Only ever sets the check, never clears it; the click handler does the clearing.
            if (page.page == p) Page1.IsChecked = true;
            // A page index past the end disables the button and leaves it without a tooltip.
            if(!page.HasPage(p)) Page1.IsEnabled = false;
            else
            {
                // Tooltip shows the names of the first and last titles in the button's range.
                Page1.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page1_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 0;
            // Unchecks the toggle that the click just checked; the new page's own bar marks the
            // current page again when it loads.
            Page1.IsChecked = false;
            // Opens a new page of the same type at index p; any page that is neither Games nor
            // TitleScreen is treated as a Platform and keeps its platform value.
            if(page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 0;
            // Swallows the press on the button for the current page, so it stays checked and no
            // click or reload of the same page happens.
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page2_Loaded(object sender, RoutedEventArgs e)
        {
            // Same as Page1_Loaded with slot offset 1; here p is computed before the main frame
            // check.
            var p = page.FirstPageInNavigationBar() + 1;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page2_Loaded(sender, e))); return; }

            Label2.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page2.IsChecked = true;
            if (!page.HasPage(p)) Page2.IsEnabled = false;
            else
            {
                Page2.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page2_Click(object sender, RoutedEventArgs e)
        {
            // Same as Page1_Click with slot offset 1; the remaining slots differ only in their
            // offset.
            var p = page.FirstPageInNavigationBar() + 1;
            Page2.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page2_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 1;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page3_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 2;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page3_Loaded(sender, e))); return; }

            Label3.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page3.IsChecked = true;
            if (!page.HasPage(p)) Page3.IsEnabled = false;
            else
            {
                Page3.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page3_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 2;
            Page3.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page3_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 2;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page4_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 3;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page4_Loaded(sender, e))); return; }

            Label4.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page4.IsChecked = true;
            if (!page.HasPage(p)) Page4.IsEnabled = false;
            else
            {
                Page4.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page4_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 3;
            Page4.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page4_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 3;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page5_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 4;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page5_Loaded(sender, e))); return; }

            Label5.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page5.IsChecked = true;
            if (!page.HasPage(p)) Page5.IsEnabled = false;
            else
            {
                Page5.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page5_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 4;
            Page5.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page5_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 4;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page6_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 5;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page6_Loaded(sender, e))); return; }

            Label6.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page6.IsChecked = true;
            if (!page.HasPage(p)) Page6.IsEnabled = false;
            else
            {
                Page6.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page6_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 5;
            Page6.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page6_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 5;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page7_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 6;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page7_Loaded(sender, e))); return; }

            Label7.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page7.IsChecked = true;
            if (!page.HasPage(p)) Page7.IsEnabled = false;
            else
            {
                Page7.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page7_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 6;
            Page7.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page7_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 6;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Page8_Loaded(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 7;
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Page8_Loaded(sender, e))); return; }

            Label8.Text = (p * 50 + 1).ToString() + "-" + ((p + 1) * 50).ToString();
            if (page.page == p) Page8.IsChecked = true;
            if (!page.HasPage(p)) Page8.IsEnabled = false;
            else
            {
                Page8.ToolTip = page.GetTitleName(p * 50 + 1) + " - " + page.GetTitleName((p + 1) * 50);
            }
        }
        //*-------------------------------------------
        private void Page8_Click(object sender, RoutedEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 7;
            Page8.IsChecked = false;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Page8_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = page.FirstPageInNavigationBar() + 7;
            if (page.page == p) e.Handled = true;
        }
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        //*-------------------------------------------
        private void Left_Loaded(object sender, RoutedEventArgs e)
        {
            if (Application.MainFrame == null) return;
            if (page.allTitles == 0) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Left_Loaded(sender, e))); return; }

            // Left and right areas matter only when the pages don't all fit in the row.
            if (!page.HasManyPages()) return;
            var p = page.FirstPageInNavigationBar();
            LabelLeft.Text = "...";
            // Going left is possible only when the row doesn't already start at index 0.
            EmptyLeft.IsEnabled = (p > 0);
        }
        //*-------------------------------------------
        private void Left_Click(object sender, RoutedEventArgs e)
        {
            // Steps back 20 indices from the current page on Games pages and 10 on the others, not
            // from the first index in the row.
            var p = page.page - (page is Pages.Games ? 20 : 10);
            // Clamped so a step from near the start lands on index 0, e.g. current page 4 on a
            // Games page gives 0 instead of -16.
            if (p < 0) p = 0;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }
        //*-------------------------------------------
        private void Right_Loaded(object sender, RoutedEventArgs e)
        {
            if (Application.MainFrame == null) return;
            if (!page.HasManyPages()) return;
            // First index just past the eight visible buttons; for example a row starting at 8
            // gives 16.
            var p = page.FirstPageInNavigationBar() + NavigationBar.PAGES;
            LabelRight.Text = "...";
            // Right area is enabled only if a page exists past the visible row; unlike the other
            // Loaded handlers this one does not wait for a nonzero title count.
            EmptyRight.IsEnabled = page.HasPage(p);
        }
        //*-------------------------------------------
        private void Right_Click(object sender, RoutedEventArgs e)
        {
            // Steps forward 20 indices on Games pages and 10 on the others, counted from the
            // current page.
            var p = page.page + (page is Pages.Games ? 20 : 10);
            // Clamped to the last index, e.g. current page 95 of 100 on a Games page gives 99
            // instead of 115.
            if (p >= page.AllPages()) p = page.AllPages() - 1;
            if (page is Pages.Games) Application.MainFrame.AddPage(new Pages.Games(p));
            else if (page is Pages.TitleScreen) Application.MainFrame.AddPage(new Pages.TitleScreen(p));
            else Application.MainFrame.AddPage(new Pages.Platform((page as Pages.Platform).platform, p));
        }

    }
    //**********************************************************************************
}
