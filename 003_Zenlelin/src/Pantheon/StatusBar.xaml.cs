/*
 * A status bar that shows the page title and a progress bar, and, for a running program, a control
 * bar with device options plus audio, video, controls and hide-UI buttons. DisplayControlBar
 * stores the Program page, and the reboot, volume, controls and hide-UI handlers act through it,
 * so it must run before any of them. Device option widgets are created on the first call and
 * rebound by index on later calls. Volume and video changes are written to Settings and the
 * matching icons refreshed. The gamepad methods drive Button's non-public IsPressed setter through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Pantheon.Pages;
using Pantheon.Emulators;

namespace Pantheon
{
	public partial class StatusBar : UserControl
	{
		/// <summary>
		/// Null until DisplayControlBar assigns it.
		/// </summary>
		Program programPage;

		public StatusBar()
		{
			InitializeComponent();

			// Audio
			ToolTipService.SetShowOnDisabled(Audio, true);

			// Video
			ToolTipService.SetShowOnDisabled(Video, true);

			// Controls
			ToolTipService.SetShowOnDisabled(Controls, true);

			// Hide UI
			ToolTipService.SetShowOnDisabled(HideUI, true);
		}

		public void Update()
		{
			if (Application.MainFrame == null)
				return;

			Text.Content = Application.MainFrame.GetPageTitle();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			Update();
			Progress.Visibility = Visibility.Hidden;
		}

		public void ShowProgress(float koef)
		{
			Progress.Visibility = Visibility.Visible;
			// koef is a fraction scaled by 100, so 0.25 sets the bar's value to 25.
			Progress.Value = koef * 100.0f;
		}

		public void HideProgress()
		{
			Progress.Visibility = Visibility.Hidden;
		}

		public void DisplayControlBar(Program programPage)
		{
			this.programPage = programPage;

			ControlBar.Visibility = Visibility.Visible;

			List<Option> options = programPage.emulator.GetDeviceOptions();

			// Reboot
			Reboot.IsEnabled = true;

			// Option
			if (DeviceOptions.Children.Count > 0)
			{
				// Rebinding assumes the children and the new option list line up by index, so
				// options must have at least as many entries as there are children.
				for (int i = 0; i < DeviceOptions.Children.Count; i++)
				{
					if (DeviceOptions.Children[i] is Device_Button)
						((Device_Button)DeviceOptions.Children[i]).option = options[i];
					if (DeviceOptions.Children[i] is Device_Switch)
						((Device_Switch)DeviceOptions.Children[i]).option = options[i];
				}
				// After rebinding, each widget refreshes itself from its newly assigned option.
				UpdateOptions();
			}
			else
			{
				int accelerator = 0;
				for (int i = 0; i < options.Count; i++)
				{
					// The first five options receive the running count, which AddOption increments
					// for each widget it adds, so BUTTON, SWITCH, BUTTON get 1, 2, 3. From the
					// sixth option on, -1 is passed, so each of those widgets gets ++(-1) = 0.
					accelerator = AddOption(options[i], i < 5 ? accelerator : -1); // Zero accelerator is not permitted
				}
			}

			// Audio
			SetAudioIcon();
			SetCRTModeIcon();
			Audio.IsEnabled = programPage.emulator.GetDeviceSound() != null;
		}

		private int AddOption(Option option, int accelerator)
		{
			Progress.Visibility = Visibility.Collapsed;
			DeviceOptions.Visibility = Visibility.Visible;
			// An option of any other type adds no widget and returns the accelerator unchanged, so
			// the next widget still gets the next number.
			switch (option.type)
			{
				case Option.Type.BUTTON:
					DeviceOptions.Children.Add(new Device_Button(option, ++accelerator));
					break;
				case Option.Type.SWITCH:
					DeviceOptions.Children.Add(new Device_Switch(option, ++accelerator));
					break;
			}
			return accelerator;
		}

		public void UpdateOptions()
		{
			// Only AddOption makes DeviceOptions visible in this class, so this does nothing until
			// at least one option widget has been created.
			if (DeviceOptions.Visibility == Visibility.Visible)
			{
				for (int i = 0; i < DeviceOptions.Children.Count; i++)
				{
					if (DeviceOptions.Children[i] is Device_Button)
						((Device_Button)DeviceOptions.Children[i]).Update();
					if (DeviceOptions.Children[i] is Device_Switch)
						((Device_Switch)DeviceOptions.Children[i]).Update();
				}
			}
		}

		public void SetAudioIcon()
		{
			BitmapImage image = new BitmapImage();
			image.BeginInit();
			// Shows the muted icon only when the stored volume is 0.
			image.UriSource = new Uri(Settings.Audio_GetVolume() > 0 ? "pack://application:,,,/Pantheon;component/Resources/Images/Options/Audio.png" : "pack://application:,,,/Pantheon;component/Resources/Images/Options/Audio_Off.png");
			image.EndInit();
			image.Freeze(); // Make it usable from a different thread.
			AudioIcon.Source = image;
		}

		public void SetCRTModeIcon()
		{
			BitmapImage image = new BitmapImage();
			image.BeginInit();
			image.UriSource = new Uri(Settings.Video_GetLinearFiltering() ? "pack://application:,,,/Pantheon;component/Resources/Images/Options/Video_FilteringOn.png" :  "pack://application:,,,/Pantheon;component/Resources/Images/Options/Video_FilteringOff.png");
			image.EndInit();
			image.Freeze(); // Make it usable from a different thread.
			CRTModeIcon.Source = image;
		}

		// Reboot

		public void Reboot_Click(object sender, RoutedEventArgs e)
		{
			// Stays disabled until the next DisplayControlBar call re-enables it, which blocks
			// repeated restarts in the meantime.
			Reboot.IsEnabled = false;
			programPage.Emulator_Restart();
		}

		// Audio

		public void Audio_Click(object sender, RoutedEventArgs e)
		{
			if (VolumeBar.Visibility == Visibility.Collapsed)
			{
				// Before showing the volume bar, this passes it this status bar and syncs its
				// slider and tooltip with the stored volume.
				VolumeBar.statusBar = this;
				VolumeBar.ToolTip = "Volume: " + Settings.Audio_GetVolume();
				VolumeBar.VolumeSlider.Value = Settings.Audio_GetVolume();
				VolumeBar.Visibility = Visibility.Visible;
			}
			else
				VolumeBar.Visibility = Visibility.Collapsed;
		}

		public void Volume_Down()
		{
			int volume = Settings.Audio_GetVolume();
			if (volume != 0)
			{
				// Steps down by 10 and clamps at 0, so 35 becomes 25 and 7 becomes 0; at 0 nothing
				// changes.
				if (volume >= 10)
					volume -= 10;
				else
					volume = 0;
				Settings.Audio_SetVolume(volume);
				// Update other widgets
				programPage.StatusBar.SetAudioIcon();
				// Update
				VolumeBar.statusBar = this;
				VolumeBar.ToolTip = "Volume: " + Settings.Audio_GetVolume();
				VolumeBar.VolumeSlider.Value = Settings.Audio_GetVolume();
			}
		}

		public void Volume_Up()
		{
			int volume = Settings.Audio_GetVolume();
			if (volume != 100)
			{
				// Steps up by 10 and clamps at 100, so 40 becomes 50 and 95 becomes 100; at 100
				// nothing changes.
				if (volume <= 90)
					volume += 10;
				else
					volume = 100;
				Settings.Audio_SetVolume(volume);
				// Update other widgets
				programPage.StatusBar.SetAudioIcon();
				// Update
				VolumeBar.statusBar = this;
				VolumeBar.ToolTip = "Volume: " + Settings.Audio_GetVolume();
				VolumeBar.VolumeSlider.Value = Settings.Audio_GetVolume();
			}
		}

		public void VolumeChanged()
		{
			// The comparison skips the write when the slider was just set to the stored value by
			// Audio_Click or the volume step methods; the cast truncates, so 42.7 is stored as 42.
			if (Settings.Audio_GetVolume() != VolumeBar.VolumeSlider.Value)
			{
				Settings.Audio_SetVolume((int)VolumeBar.VolumeSlider.Value);
				// Update other widgets
				programPage.StatusBar.SetAudioIcon();
				// Update
				VolumeBar.ToolTip = "Volume: " + Settings.Audio_GetVolume();
			}
		}

		// Video

		public void Video_Click(object sender, RoutedEventArgs e)
		{
			if (VideoSettings.Visibility == Visibility.Collapsed)
				VideoSettings.Visibility = Visibility.Visible;
			else
				VideoSettings.Visibility = Visibility.Collapsed;
		}

		public void CRTMode_Click(object sender, RoutedEventArgs e)
		{
			// Flips the linear-filtering setting, then redraws its icon from the new value.
			Settings.Video_SetLinearFiltering(!Settings.Video_GetLinearFiltering());
			SetCRTModeIcon();
		}

		public void VideoSize_Click(object sender, RoutedEventArgs e)
		{
			// Cycles through 0 → 0.5 → 0.75 → 1.0 → 0, and any other stored value resets to 0.
			float screen = Settings.Video_GetScreenSize();
			if (screen == 0.0f)
				screen = 0.5f;
			else if (screen == 0.5f)
				screen = 0.75f;
			else if (screen == 0.75f)
				screen = 1.0f;
			else
				screen = 0.0f;
			Settings.Video_SetScreenSize(screen);
		}

		// Controls

		public void Controls_Click(object sender, RoutedEventArgs e)
		{
			ControlsDialog dialog = new ControlsDialog(programPage);
			dialog.Owner = Application.MainFrame;
			// ShowDialog is modal and returns only after the dialog closes; the main frame is set
			// as its owner.
			dialog.ShowDialog();
		}

		// Hide UI

		public void HideUI_Click(object sender, RoutedEventArgs e)
		{
			programPage.Hide_UI();
		}

		// Gamepad

		public void PressButton(Button button)
		{
			// IsPressed has no public setter, so it is set through reflection, which gives the
			// visual pressed state without a mouse press.
			MethodInfo pressButton = typeof(Button).GetMethod("set_IsPressed", BindingFlags.Instance | BindingFlags.NonPublic);
			pressButton.Invoke(button, new object[] { true });
		}

		public void ReleaseButton(Button button)
		{
			MethodInfo releaseButton = typeof(Button).GetMethod("set_IsPressed", BindingFlags.Instance | BindingFlags.NonPublic);
			releaseButton.Invoke(button, new object[] { false });
		}

		public void PressOption(int index)
		{
			for (int i = 0; i < DeviceOptions.Children.Count; i++)
			{
				// index is 1-based, so index 1 targets the first child; switches and out-of-range
				// indices are ignored.
				if (i == (index - 1) && DeviceOptions.Children[i] is Device_Button)
				{
					MethodInfo pressButton = typeof(Button).GetMethod("set_IsPressed", BindingFlags.Instance | BindingFlags.NonPublic);
					pressButton.Invoke(((Device_Button)DeviceOptions.Children[i]).Control, new object[] { true });
				}
			}
		}

		public void ReleaseOption(int index)
		{
			for (int i = 0; i < DeviceOptions.Children.Count; i++)
			{
				// Mirrors PressOption, clearing the pressed state of the same 1-based
				// Device_Button.
				if (i == (index - 1) && DeviceOptions.Children[i] is Device_Button)
				{
					MethodInfo releaseButton = typeof(Button).GetMethod("set_IsPressed", BindingFlags.Instance | BindingFlags.NonPublic);
					releaseButton.Invoke(((Device_Button)DeviceOptions.Children[i]).Control, new object[] { false });
				}
			}
		}
	}
}
