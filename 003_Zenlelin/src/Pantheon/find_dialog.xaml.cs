/*
 * Find dialog whose search history, option defaults and last screen position are static, so they
 * carry over to the next instance. The constructor loads these into the controls, listing the
 * newest history entry first and preselecting it. Previous and Next record a direction, save the
 * inputs and hide the window so the caller can read text, the match options and action. Cancel and
 * closing the window record CANCELED.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Pantheon
{
    public partial class FindDialog : Window
    {
        /// <summary>
        /// Oldest first; a reused entry is moved to the end, so the last item is the most recent
        /// search.
        /// </summary>
        public static List<string> textList = new List<string>();
        public static bool matchCaseDefault = false;
        public static bool matchWholeWordOnlyDefault = false;
        /// <summary>
        /// (-1, -1) marks that no position has been saved yet, leaving the XAML startup location in
        /// effect.
        /// </summary>
        private static Point position = new Point(-1, -1);

        public string text;
        public bool matchCase;
        public bool matchWholeWordOnly;
        /// <summary>
        /// Defaults to FIND_NEXT so Return searches forward until a direction is chosen.
        /// </summary>
        public Action action = Action.FIND_NEXT;

        public enum Action
        {
            FIND_PREVIOUS,
            FIND_NEXT,
            CANCELED
        }

        public FindDialog()
        {
            matchCase = matchCaseDefault;
            matchWholeWordOnly = matchWholeWordOnlyDefault;
            InitializeComponent();
            MatchCase.IsChecked = matchCase;
            MatchWholeWordOnly.IsChecked = matchWholeWordOnly;

            for (int i = 0; i < textList.Count; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                // Reversed so the combo box lists the newest search at the top.
                item.Content = textList[textList.Count - 1 - i];
                Text.Items.Add(item);
            }
            if (textList.Count > 0)
            {
                Text.Text = textList[textList.Count - 1];
            }

            if (!position.Equals(new Point(-1, -1)))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = position.X;
                Top = position.Y;
            }
        }

        // Event handling

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            action = Action.FIND_PREVIOUS;
            SetProperties();
            // An empty string leaves the dialog open; whitespace-only text is not empty and does
            // hide it, though SetProperties keeps it out of the history.
            if (text == "")
            {
                return;
            }
            // Hidden rather than closed, so the instance and its results remain for the caller.
            this.Hide();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            action = Action.FIND_NEXT;
            SetProperties();
            if (text == "")
            {
                return;
            }
            this.Hide();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            action = Action.CANCELED;
            SetProperties();
            Close();
        }

        private void SetProperties()
        {
            text = Text.Text;
            matchCase = MatchCase.IsChecked.Value;
            matchWholeWordOnly = MatchWholeWordOnly.IsChecked.Value;
            if (text.Trim().Length > 0)
            {
                // Matching uses exact, case-sensitive string equality, so entries differing only
                // in case are kept separately.
                if (textList.Contains(text))
                {
                    textList.RemoveAt(textList.IndexOf(text));
                    textList.Add(text);
                }
                else
                {
                    textList.Add(text);
                }
            }
            // Saved on every button, cancel included, so the next dialog opens with these settings
            // at this spot.
            matchCaseDefault = matchCase;
            matchWholeWordOnlyDefault = matchWholeWordOnly;
            position.X = Left;
            position.Y = Top;
        }

        private void Window_Activated(object sender, System.EventArgs e)
        {
            Text.Focus();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Sends a close from any source through the cancel path, so action ends as CANCELED
            // and the settings are saved.
            Cancel_Click(this, null);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Return repeats the last chosen direction, while F2 and F3 always go backward and
            // forward; SystemKey is also checked because function keys pressed with Alt are
            // reported there.
            if (e.Key == Key.Return)
            {
                if (action == Action.FIND_NEXT)
                {
                    Next_Click(this, null);
                }
                else
                {
                    Previous_Click(this, null);
                }
            }
            if (e.Key == Key.F2 || e.SystemKey == Key.F2)
            {
                Previous_Click(this, null);
            }
            if (e.Key == Key.F3 || e.SystemKey == Key.F3)
            {
                Next_Click(this, null);
            }
        }
    }
}
