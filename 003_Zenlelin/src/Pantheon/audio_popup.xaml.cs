/*
 * Popup content that shows the saved volume on a slider and writes slider moves back through
 * Settings. It refreshes the status bar's audio icon after each volume change, and also when the
 * state button is clicked, which then closes the active settings popup.
 */
using Pantheon.Pages;
using System.Windows;
using System.Windows.Controls;

namespace Pantheon
{

    public partial class Audio_Popup : UserControl
    {

        private Program programPage;

        public Audio_Popup(Program programPage)
        {
            this.programPage = programPage;
            InitializeComponent();
            Volume.Value = Settings.Audio_GetVolume();
            Volume.ToolTip = "Volume: " + Settings.Audio_GetVolume();
        }

        private void State_Click(object sender, RoutedEventArgs e)
        {
            programPage.StatusBar.SetAudioIcon();
            Settings_Popup.activePopup.Close();
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Settings.Audio_GetVolume() != Volume.Value)
            {
                // The cast drops the fraction, so a slider value of 57.8 is passed as 57.
                Settings.Audio_SetVolume((int)Volume.Value);
                programPage.StatusBar.SetAudioIcon();
                Volume.ToolTip = "Volume: " + Settings.Audio_GetVolume();
            }
        }

    }

}
