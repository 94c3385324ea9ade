/*
 * Toolbar for a running program page. Each button's enabled state comes from the main frame's
 * history or from the page's emulator and program queries, and each click calls the matching page
 * or frame method. Update re-runs every Loaded handler, so it reflects page only after page has
 * been set. Warp speed toggling keeps the page's emulator, the WarpIcon image and its tooltip in
 * step, and warpCounter drives the blinking icon through UpdateWarpSpeed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Pantheon.Pages;
using Pantheon.Emulators;

namespace Pantheon
{
	public partial class ProgramBar : UserControl
	{
		/// <summary>
		/// The Program page these buttons act on. The click handlers use it directly, while the
		/// Loaded handlers keep Save, Load, Info, Favorize and WarpSpeed disabled while it is null.
		/// </summary>
		public Program page;
        /// <summary>
        /// Counts UpdateWarpSpeed calls since warp was last set or cleared, and picks the current
        /// icon frame.
        /// </summary>
        int warpCounter;

        public ProgramBar()
        {
            InitializeComponent();

			Back.Focusable = false;
			Forward.Focusable = false;
			Load.Focusable = false;
			Save.Focusable = false;
			Info.Focusable = false;
			Favorize.Focusable = false;
            WarpSpeed.Focusable = false;
		}
		
		public void Update()
		{
			// The Loaded handlers serve as refresh routines. They ignore sender and args, so
			// passing null is fine.
			Back_Loaded(null, null);
			Forward_Loaded(null, null);
			Load_Loaded(null, null);
			Save_Loaded(null, null);
			Info_Loaded(null, null);
			Favorize_Loaded(null, null);
            WarpSpeed_Loaded(null, null);
        }

		private void Back_Loaded(object sender, RoutedEventArgs e)
		{
			// The main frame may not exist yet when the control first loads; in that case the
			// button's state is left unchanged.
			if (Application.MainFrame == null) return;
			Back.IsEnabled = (bool)Application.MainFrame.IsPreviousPageAvailable();
			ToolTipService.SetShowOnDisabled(Back, true);
		}

		private void Back_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.DisplayPreviousPage();
		}

		private void Forward_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null) return;
			Forward.IsEnabled = (bool)Application.MainFrame.IsNextPageAvailable();
			ToolTipService.SetShowOnDisabled(Forward, true);
		}

		private void Forward_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.DisplayNextPage();
		}

		private void Save_Loaded(object sender, RoutedEventArgs e)
		{
			Save.IsEnabled = (page != null && page.Emulator_IsRunning());
			ToolTipService.SetShowOnDisabled(Save, true);
		}

		public void Save_Click(object sender, RoutedEventArgs e)
		{
			page.Emulator_SaveState();
		}
		
		private void Load_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null) return;
			// Load needs a running emulator that also has a saved state to restore.
			Load.IsEnabled = (page != null && page.Emulator_IsRunning() && page.Emulator_HasSavedState());
			ToolTipService.SetShowOnDisabled(Load, true);
		}

		public void Load_Click(object sender, RoutedEventArgs e)
		{
            // Warp is cleared before the state is restored, so the loaded state resumes at normal
            // speed.
            ClearWarpSpeed();
            page.Emulator_LoadState();
		}
		
		private void Info_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null) return;
			// Info is enabled only when the manual path is set and the file exists on disk.
			Info.IsEnabled = (page != null && page.Emulator_IsRunning() && page.Program_GetManualPath() != null && System.IO.File.Exists(page.Program_GetManualPath()));
			ToolTipService.SetShowOnDisabled(Info, true);
		}

		private void Info_Click(object sender, RoutedEventArgs e)
		{
			Application.MainFrame.AddPage(new Browser(page.Program_GetManualPath(), page.Program_GetManualTitle()));
		}
		
		private void Favorize_Loaded(object sender, RoutedEventArgs e)
		{
			if (Application.MainFrame == null) return;
			Favorize.IsEnabled = (page != null && page.Emulator_IsRunning() && page.Program_IsFavorable());
			ToolTipService.SetShowOnDisabled(Favorize, true);
		}

		private void Favorize_Click(object sender, RoutedEventArgs e)
		{
			page.Program_AddToFavorites();
		}

        private void WarpSpeed_Loaded(object sender, RoutedEventArgs e)
        {
            if (Application.MainFrame == null) return;
            WarpSpeed.IsEnabled = (page != null && page.Emulator_IsRunning());
            ToolTipService.SetShowOnDisabled(WarpSpeed, true);
        }

        public void WarpSpeed_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: it clears warp if warp is active and sets it otherwise.
            if (page.Emulator_HasWarpSpeed())
            {
                ClearWarpSpeed();
                return;
            }
            SetWarpSpeed();
        }

        public void SetWarpSpeed()
        {
            // The guard makes repeated calls harmless. The counter restarts at 0, so blinking
            // begins with the Configure.png frame.
            if (page.Emulator_HasWarpSpeed())
                return;

            warpCounter = 0;
            page.Emulator_SetWarpSpeed();
            // The image itself is left for UpdateWarpSpeed to animate; only the tooltip changes
            // here.
            WarpIcon.ToolTip = "Run at normal speed";
        }

        public void ClearWarpSpeed()
        {
            if (!page.Emulator_HasWarpSpeed())
                return;

            warpCounter = 0;
            page.Emulator_ClearWarpSpeed();

            // Puts back the static Configure icon, because UpdateWarpSpeed may have left the
            // alternate frame showing.
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            source.UriSource = new Uri("pack://application:,,,/Resources/Images/Options/Configure.png");
            source.EndInit();
            // Freezing makes the bitmap read-only once it is fully initialized.
            source.Freeze();
            WarpIcon.Source = source;
            WarpIcon.ToolTip = "Run as fast as possible";
        }

        public void UpdateWarpSpeed()
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            // The frame alternates every 10 calls: counts 0 to 9 show Configure.png, 10 to 19 show
            // Configure_.png, and 20 starts the cycle again.
            if (warpCounter % 20 < 10)
                source.UriSource = new Uri("pack://application:,,,/Resources/Images/Options/Configure.png");
            else
                source.UriSource = new Uri("pack://application:,,,/Resources/Images/Options/Configure_.png");
            source.EndInit();
            source.Freeze();
            WarpIcon.Source = source;
            ++warpCounter;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height grows by one unit for every 7 pixels of control height above 640 and is
            // capped at 105. For example, 640 gives 90, 745 gives 105, and 500 gives 90 - 20 = 70,
            // because there is no lower bound.
            int height = 90 + (int)((e.NewSize.Height - 640) / 7);
            if (height > 105)
                height = 105;

            Back.Height = height;
            Forward.Height = height;
            Load.Height = height;
            Save.Height = height;
            Info.Height = height;
            Favorize.Height = height;
            WarpSpeed.Height = height;
            // The Empty cells take the same height as the buttons.
            Empty1.Height = height;
            Empty2.Height = height;
            Empty3.Height = height;
            Empty4.Height = height;
            Empty5.Height = height;
            Empty6.Height = height;
            Empty7.Height = height;
            Empty8.Height = height;
            Empty9.Height = height;
            Empty10.Height = height;
        }
    }
}
