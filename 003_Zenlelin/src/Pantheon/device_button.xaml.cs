/*
 * Wraps an emulator Option as a push button. The constructor copies the option's name into the
 * label and its description into the tooltip. Mouse-down calls Press on the option and mouse-up
 * calls Release, and Update brings the label back in line with the option's current name.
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
    public partial class Device_Button : UserControl
    {
        public Option option;

        public Device_Button(Option option, int accelerator)
        {
            this.option = option;

            InitializeComponent();

            Label.Text = option.name;
            // The accelerator suffix is added only when accelerator is above zero; for example, 3
            // gives " (F3)".
            ToolTip = option.desc + (accelerator > 0 ? " (F" + accelerator.ToString() + ")" : "");
            // Labels of one character, or two characters starting with F such as "F1", get a
            // button half as wide. A "*" label is also moved down 4 units.
            if (Label.Text.Length == 1 || (Label.Text.Length == 2 && Label.Text.StartsWith("F")))
            {
                if (Label.Text.Equals("*"))
                    Label.Margin = new Thickness(0, 4, 0, 0);
                Label.Width = Label.Width / 2;
                Width /= 2;
            }
            ToolTipService.SetShowOnDisabled(this, true);
        }

        public void Update()
        {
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
