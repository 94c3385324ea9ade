/*
 * Modal editor for key bindings across four controllers plus a miscellaneous tab. Each tab's
 * control list is fetched lazily from the emulator device. Pressing Enter on a row or
 * double-clicking it opens ControlDialog to capture a new key, and a key already held by another
 * control in controllers 1 to 4 is swapped onto that control. Update recomputes each control's
 * Changed flag against its initialKey snapshot and enables Apply when any differ. Apply writes
 * only changed keys to Settings, while Restore loads the Settings defaults into the lists without
 * saving them. Miscellaneous controls are shown but cannot be rebound.
 */
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Pantheon.Pages;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Control = Pantheon.Emulators.Control;

namespace Pantheon
{

    public partial class ControlsDialog : Window
    {

        /// <summary>
        /// Shown when the dialog opens and again after each accepted key change, before any swap
        /// message overwrites it.
        /// </summary>
        public const string defaultInstruction = "Press ENTER or double click on the control to begin key selection procedure.";
        public Program programPage;

        public ControlsDialog(Program programPage)
        {
            this.programPage = programPage;
            InitializeComponent();
            Instructions.Content = defaultInstruction;
        }

        /// <summary>
        /// Cached list for controller 1, loaded on the first read of ControlList_1. Restore, Apply,
        /// Update and the swap loop use this field directly, so the property must have been read
        /// first.
        /// </summary>
        private List<Control> controlList_1;
        public List<Control> ControlList_1
        {
            get
            {
                if (controlList_1 == null)
                {
                    // Fetched once, and later reads reuse the same list object, so key edits made
                    // in this dialog stay in it.
                    controlList_1 = programPage.emulator.device.GetControls(0);
                }

                // Every read, not just the first, copies the current Key into initialKey, so
                // Changed in Update is measured against the keys as of the latest read of this
                // property.
                for (int i = 0; i < controlList_1.Count; i++)
                {
                    controlList_1[i].initialKey = controlList_1[i].Key;
                }

                return controlList_1;
            }
        }

        private List<Control> controlList_2;
        /// <summary>
        /// Same lazy load and snapshot as ControlList_1; GetControls takes a zero-based index, so 1
        /// here is controller 2.
        /// </summary>
        public List<Control> ControlList_2
        {
            get
            {
                if (controlList_2 == null)
                {
                    controlList_2 = programPage.emulator.device.GetControls(1);
                }

                for (int i = 0; i < controlList_2.Count; i++)
                {
                    controlList_2[i].initialKey = controlList_2[i].Key;
                }

                return controlList_2;
            }
        }

        private List<Control> controlList_3;
        public List<Control> ControlList_3
        {
            get
            {
                if (controlList_3 == null)
                {
                    controlList_3 = programPage.emulator.device.GetControls(2);
                }

                for (int i = 0; i < controlList_3.Count; i++)
                {
                    controlList_3[i].initialKey = controlList_3[i].Key;
                }

                return controlList_3;
            }
        }

        private List<Control> controlList_4;
        public List<Control> ControlList_4
        {
            get
            {
                if (controlList_4 == null)
                {
                    controlList_4 = programPage.emulator.device.GetControls(3);
                }

                for (int i = 0; i < controlList_4.Count; i++)
                {
                    controlList_4[i].initialKey = controlList_4[i].Key;
                }

                return controlList_4;
            }
        }

        private List<Control> controlList_Miscellaneous;
        /// <summary>
        /// Index 4 fills the Miscellaneous tab; these controls are left out of Restore, Apply,
        /// Update and the swap loop.
        /// </summary>
        public List<Control> ControlList_Miscellaneous
        {
            get
            {
                if (controlList_Miscellaneous == null)
                {
                    controlList_Miscellaneous = programPage.emulator.device.GetControls(4);
                }

                for (int i = 0; i < controlList_Miscellaneous.Count; i++)
                {
                    controlList_Miscellaneous[i].initialKey = controlList_Miscellaneous[i].Key;
                }

                // With nothing to show, the Miscellaneous tab is removed from the tab control when
                // this property is read.
                if (controlList_Miscellaneous.Count == 0)
                {
                    Tabs.Items.Remove(Miscellaneous);
                }

                return controlList_Miscellaneous;
            }
        }

        /// <summary>
        /// Puts the stored default key for each control, looked up by type and one-based controller
        /// number, into the lists. Nothing reaches Settings until Apply, and Update then marks
        /// every control whose default differs from its snapshot.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < controlList_1.Count; i++)
            {
                controlList_1[i].Key = XNA.Input.KeyName(Settings.Controls_GetDefaultKey(controlList_1[i].type, 1));
            }

            for (int i = 0; i < controlList_2.Count; i++)
            {
                controlList_2[i].Key = XNA.Input.KeyName(Settings.Controls_GetDefaultKey(controlList_2[i].type, 2));
            }

            for (int i = 0; i < controlList_3.Count; i++)
            {
                controlList_3[i].Key = XNA.Input.KeyName(Settings.Controls_GetDefaultKey(controlList_3[i].type, 3));
            }

            for (int i = 0; i < controlList_4.Count; i++)
            {
                controlList_4[i].Key = XNA.Input.KeyName(Settings.Controls_GetDefaultKey(controlList_4[i].type, 4));
            }

            Update();
        }

        /// <summary>
        /// Saves only controls flagged Changed, with controller numbers 1 to 4 matching the
        /// zero-based GetControls indexes 0 to 3, then closes.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < controlList_1.Count; i++)
            {
                if (controlList_1[i].Changed)
                {
                    Settings.Controls_SetKey(controlList_1[i].type, 1, controlList_1[i].Key);
                }
            }

            for (int i = 0; i < controlList_2.Count; i++)
            {
                if (controlList_2[i].Changed)
                {
                    Settings.Controls_SetKey(controlList_2[i].type, 2, controlList_2[i].Key);
                }
            }

            for (int i = 0; i < controlList_3.Count; i++)
            {
                if (controlList_3[i].Changed)
                {
                    Settings.Controls_SetKey(controlList_3[i].type, 3, controlList_3[i].Key);
                }
            }

            for (int i = 0; i < controlList_4.Count; i++)
            {
                if (controlList_4[i].Changed)
                {
                    Settings.Controls_SetKey(controlList_4[i].type, 4, controlList_4[i].Key);
                }
            }

            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            Cancel_Click(this, null);
        }

        /// <summary>
        /// Maps the selected tab to its list view; returns null when no known tab is selected.
        /// </summary>
        private ListView GetActiveView()
        {
            if (Tabs.SelectedItem == Controller_1)
            {
                return Controls_1;
            }
            else if (Tabs.SelectedItem == Controller_2)
            {
                return Controls_2;
            }
            else if (Tabs.SelectedItem == Controller_3)
            {
                return Controls_3;
            }
            else if (Tabs.SelectedItem == Controller_4)
            {
                return Controls_4;
            }
            else if (Tabs.SelectedItem == Miscellaneous)
            {
                return Miscellaneous_Controls;
            }
            return null;
        }

        private Control GetSelectedControl()
        {
            ListView listView = GetActiveView();
            if (listView != null && listView.SelectedIndex != -1)
            {
                // Indexes the backing list with the row number, which relies on the view showing
                // the list in the same order.
                return GetControlList(listView)[listView.SelectedIndex];
            }
            return null;
        }

        /// <summary>
        /// Inverse of the tab mapping: returns the cached field for a view, or null for any other
        /// view.
        /// </summary>
        private List<Control> GetControlList(ListView view)
        {
            if (view == Controls_1)
            {
                return controlList_1;
            }
            if (view == Controls_2)
            {
                return controlList_2;
            }
            if (view == Controls_3)
            {
                return controlList_3;
            }
            if (view == Controls_4)
            {
                return controlList_4;
            }
            if (view == Miscellaneous_Controls)
            {
                return controlList_Miscellaneous;
            }
            return null;
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DisplayControlDialog();
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DisplayControlDialog();
            }
        }

        /// <summary>
        /// Runs the key capture for the selected row and applies the result as a swap, in which
        /// whichever control held the new key receives the selected control's old key.
        /// </summary>
        private void DisplayControlDialog()
        {

            ListView listView = GetActiveView();
            if (listView == null || listView.SelectedIndex == -1)
            {
                return;
            }

            string title = null;

            // Miscellaneous rows get a null title, so ControlDialog shows its cannot-be-changed
            // notice, never polls, and returns Keys.None, which the check below rejects.
            if (listView != Miscellaneous_Controls)
            {
                // A null tab header yields an empty name here, since concatenating a null string
                // adds nothing.
                title = "Select a key for " + ((TabItem)Tabs.SelectedItem).Header?.ToString() + " - " + GetSelectedControl().Title;
            }

            ControlDialog controlDialog = new ControlDialog(programPage, title);
            controlDialog.Owner = this;
            // Blocks until the dialog closes; controlDialog.key is read only after that.
            controlDialog.ShowDialog();

            string controlDialog_Key = XNA.Input.KeyName(controlDialog.key);
            string controlKey = GetControlList(listView)[listView.SelectedIndex].Key;

            // Nothing changes when the dialog was cancelled or the same key was picked again.
            if (controlDialog.key != Keys.None && !controlDialog_Key.Equals(controlKey))
            {
                Instructions.Content = defaultInstruction;
                // Example: the selected control holds W and the user picks S, which controller 2's
                // Down holds. Down gets W, and the selected control gets S below. If the old key
                // was empty, Down loses its key instead.
                for (int i = 0; i < controlList_1.Count; i++)
                {
                    if (controlDialog_Key.Equals(controlList_1[i].Key))
                    {
                        controlList_1[i].Key = controlKey;
                        // An empty old key leaves the other control unbound, which the message
                        // reports.
                        if (controlKey.Equals(""))
                        {
                            Instructions.Content = "Controller 1 - " + controlList_1[i].Title + ": previously assigned key has been removed!";
                        }
                        else
                        {
                            Instructions.Content = "Controller 1 - " + controlList_1[i].Title + ": key '" + controlKey + "' has been assigned to control!";
                        }
                    }
                }
                for (int i = 0; i < controlList_2.Count; i++)
                {
                    if (controlDialog_Key.Equals(controlList_2[i].Key))
                    {
                        controlList_2[i].Key = controlKey;
                        if (controlKey.Equals(""))
                        {
                            Instructions.Content = "Controller 2 - " + controlList_2[i].Title + ": previously assigned key has been removed!";
                        }
                        else
                        {
                            Instructions.Content = "Controller 2 - " + controlList_2[i].Title + ": key '" + controlKey + "' has been assigned to control!";
                        }
                    }
                }
                for (int i = 0; i < controlList_3.Count; i++)
                {
                    if (controlDialog_Key.Equals(controlList_3[i].Key))
                    {
                        controlList_3[i].Key = controlKey;
                        if (controlKey.Equals(""))
                        {
                            Instructions.Content = "Controller 3 - " + controlList_3[i].Title + ": previously assigned key has been removed!";
                        }
                        else
                        {
                            Instructions.Content = "Controller 3 - " + controlList_3[i].Title + ": key '" + controlKey + "' has been assigned to control!";
                        }
                    }
                }
                for (int i = 0; i < controlList_4.Count; i++)
                {
                    if (controlDialog_Key.Equals(controlList_4[i].Key))
                    {
                        controlList_4[i].Key = controlKey;
                        if (controlKey.Equals(""))
                        {
                            Instructions.Content = "Controller 4 - " + controlList_4[i].Title + ": previously assigned key has been removed";
                        }
                        else
                        {
                            Instructions.Content = "Controller 4 - " + controlList_4[i].Title + ": key '" + controlKey + "' has been assigned to control";
                        }
                    }
                }

                GetControlList(listView)[listView.SelectedIndex].Key = controlDialog_Key;
                // Update recomputes this flag, so choosing the original key again clears it.
                GetControlList(listView)[listView.SelectedIndex].Changed = true;
                Update();
            }
        }

        /// <summary>
        /// Recomputes the Changed flag of every control in controllers 1 to 4 from its Key and
        /// initialKey, then refreshes those views so bound rows show the new keys.
        /// </summary>
        private void Update()
        {
            bool apply = false;
            for (int i = 0; i < controlList_1.Count; i++)
            {
                controlList_1[i].Changed = !controlList_1[i].Key.Equals(controlList_1[i].initialKey);
                if (controlList_1[i].Changed) apply = true;
            }
            for (int i = 0; i < controlList_2.Count; i++)
            {
                controlList_2[i].Changed = !controlList_2[i].Key.Equals(controlList_2[i].initialKey);
                if (controlList_2[i].Changed) apply = true;
            }
            for (int i = 0; i < controlList_3.Count; i++)
            {
                controlList_3[i].Changed = !controlList_3[i].Key.Equals(controlList_3[i].initialKey);
                if (controlList_3[i].Changed) apply = true;
            }
            for (int i = 0; i < controlList_4.Count; i++)
            {
                controlList_4[i].Changed = !controlList_4[i].Key.Equals(controlList_4[i].initialKey);
                if (controlList_4[i].Changed) apply = true;
            }

            // Miscellaneous_Controls is not refreshed, matching its absence from the loops above.
            Controls_1.Items.Refresh();
            Controls_2.Items.Refresh();
            Controls_3.Items.Refresh();
            Controls_4.Items.Refresh();

            // Apply stays disabled while no control differs from its snapshot, for example after a
            // swap has been swapped back.
            Apply.IsEnabled = apply;
        }

    }

}
