/*
 * Shows an emulator Option as a toggle whose check state mirrors whether the option's status is
 * ENABLED. Mouse-down and mouse-up call Press and Release on the option, and Update pulls the
 * current status and name back into the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Pantheon.Emulators;

namespace Pantheon
{
    public partial class Device_Switch : UserControl
    {
        public Option option;

        public Device_Switch(Option option, int accelerator)
        {
            this.option = option;

            InitializeComponent();

            Label.Text = option.name;
            // The tooltip stays unset when the description is null or empty, so a switch can have
            // no tooltip at all.
            if (option.desc != null && option.desc != "")
                ToolTip = option.desc + (accelerator > 0 ? " (F" + accelerator.ToString() + ")" : "");

            Control.IsChecked = (option.status == Option.Status.ENABLED);

            ToolTipService.SetShowOnDisabled(this, true);
        }

        public void Update()
        {
            // IsChecked and the label text are written only when they differ from the option, so
            // calling Update again on an unchanged option leaves the control as it is.
            if (Control.IsChecked != (option.status == Option.Status.ENABLED))
                Control.IsChecked = (option.status == Option.Status.ENABLED);
            if (!Label.Text.Equals(option.name))
                Label.Text = option.name;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            option.Press();
        }

        private void Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            option.Release();
        }
    }
}
