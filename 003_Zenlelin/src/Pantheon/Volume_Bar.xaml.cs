/*
 * A volume slider control whose every value change calls `statusBar.VolumeChanged()`, so
 * `statusBar` must be set before the slider first changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pantheon
{
    public partial class Volume_Bar : UserControl
    {
        public StatusBar statusBar;

        public Volume_Bar()
        {
            InitializeComponent();
        }

        public void Update()
        {
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            statusBar.VolumeChanged();
        }
    }
}
