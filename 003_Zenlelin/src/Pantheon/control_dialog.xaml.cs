/*
 * Modal window that captures one key for a control binding. Given instructions, it polls the XNA
 * input device every 200 ms and on each window key press, keeps the first key that is not Escape
 * or F1 to F12 in the public key field, and closes. With null instructions it only shows a notice
 * and never polls, so key stays Keys.None. The caller reads key after ShowDialog returns.
 */
using Microsoft.Xna.Framework.Input;
using Pantheon.Pages;
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pantheon
{

    public partial class ControlDialog : Window
    {

        public Program programPage;
        private DispatcherTimer timer = new DispatcherTimer();
        public Keys key = Keys.None;

        public ControlDialog(Program programPage, string instructions)
        {

            this.programPage = programPage;
            
            InitializeComponent();

            if (instructions == null)
            {
                Instructions.Content = "Key for selected control cannot be changed!";
            }
            else
            {
                Instructions.Content = instructions;

                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Tick += Timer_Tick;
                timer.Start();
            }

        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            programPage.xnaDevice.input.Update();
            Keys a_key = programPage.xnaDevice.input.KeyDown();
            if (a_key != Keys.None)
            {
                KeyPressed(a_key);
            }
        }

        private void KeyPressed(Keys key)
        {
            // Escape is ignored here; it cancels through Window_KeyUp instead, leaving key as
            // Keys.None.
            if (key == Keys.Escape)
            {
                return;
            }
            else if (
                key == Keys.F1 ||
                key == Keys.F2 ||
                key == Keys.F3 ||
                key == Keys.F4 ||
                key == Keys.F5 ||
                key == Keys.F6 ||
                key == Keys.F7 ||
                key == Keys.F8 ||
                key == Keys.F9 ||
                key == Keys.F10 ||
                key == Keys.F11 ||
                key == Keys.F12
            )
            {
                // Function keys are refused with a beep, and the dialog stays open for another
                // key.
                SystemSounds.Exclamation.Play();
            }
            else
            {
                this.key = key;
                Close();
            }
            
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, null);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                // Polls at once instead of waiting for the next tick; the WPF event arguments are
                // not used by Timer_Tick.
                Timer_Tick(sender, e);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops polling so that no tick reads input or calls Close once the window is closing.
            timer.Stop();
        }

    }

}
