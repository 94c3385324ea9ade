/*
 * Provides the debugger window for an emulator: toolbar buttons, function keys and the
 * program-listing context menu each call a method on the shared Debugger and then redraw the
 * program listing, up to five data views and the toolbar from that debugger's state. The public
 * properties read their lists and headings straight from the debugger, and the DataBlock getters
 * also show or hide their view. While the emulator runs, one-shot DispatcherTimers poll
 * debugger.state and refresh the window once running stops. A find cursor (findListView,
 * findListViewRow) is shared by the selection handlers, the Find dialog and F2/F3, and it lets a
 * search wrap across all visible views. The window position and size are restored on load and
 * saved on close.
 */
using Pantheon.Emulators;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pantheon
{
    public partial class DebugFrame : Window
    {
        /// <summary>
        /// Used by GetListItemAt to turn a pixel y coordinate into a row number, on the assumption
        /// that every row has this fixed height.
        /// </summary>
        const int ROW_HEIGHT = 19;          // font size (18) + 1

        /// <summary>
        /// Every action in this window goes to this object; the window also reads its state,
        /// programCode and dataBlock fields directly.
        /// </summary>
        protected Debugger debugger;

        /// <summary>
        /// Base window title, captured once after InitializeComponent, so that each update builds
        /// "base - info" fresh instead of appending a second " - info" to a title that already has
        /// one.
        /// </summary>
        string title;

        /// <summary>
        /// Set only at the end of Window_Closing, after the debugger has been terminated and the
        /// geometry saved; IsClosed exposes it.
        /// </summary>
        bool closed = false;

        /// <summary>
        /// Find cursor: the view and row where the next search starts. The selection handlers and
        /// FindText move it, -1 means no row is selected, and FindText searches from the row after
        /// (or before) this one.
        /// </summary>
        int findListViewRow = -1;
        ListView findListView = null;

        /// <summary>
        /// InitializeComponent must run first, because the title capture and every control
        /// reference below need the XAML-created elements.
        /// </summary>
        public DebugFrame(Debugger debugger)
        {
            this.debugger = debugger;

            InitializeComponent();

            title = Title;

            // -------------- copy
            var ccb = new CommandBinding(ApplicationCommands.Copy, CopyCmdExecuted, CopyCmdCanExecute);

            // -------------- find
            var fcb = new CommandBinding(ApplicationCommands.Find, FindCmdExecuted, FindCmdCanExecute);

            // attach handlers
            ProgramView.CommandBindings.Add(ccb);
            // The same two CommandBinding objects are attached to all six lists, so Copy and Find
            // in any list go to the same handlers, which work on whichever ListView raised the
            // command.
            DataView1.CommandBindings.Add(ccb);
            DataView2.CommandBindings.Add(ccb);
            DataView3.CommandBindings.Add(ccb);
            DataView4.CommandBindings.Add(ccb);
            DataView5.CommandBindings.Add(ccb);

            ProgramView.CommandBindings.Add(fcb);
            DataView1.CommandBindings.Add(fcb);
            DataView2.CommandBindings.Add(fcb);
            DataView3.CommandBindings.Add(fcb);
            DataView4.CommandBindings.Add(fcb);
            DataView5.CommandBindings.Add(fcb);

            // A null title from the debugger leaves the XAML title unchanged.
            string info = debugger.GetTitle();

            if (info != null)
            {
                Title = title + " - " + info;
            }

            // Selects the current-instruction line before focusing, so the listing opens scrolled
            // to where execution stands.
            Highlight_ActiveProgramLine();
            ProgramView.Focus();

            Update_Toolbar();
        }

        /// <summary>
        /// Lets code that holds the window tell whether the user has already closed it.
        /// </summary>
        public bool IsClosed()
        {
            return closed;
        }

        /// <summary>
        /// Runs once the window is loaded. If Settings returns no saved geometry, the XAML start
        /// location and size stay in effect.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool maximized = false;
            int left = 0;
            int top = 0;
            int width = 0;
            int height = 0;

            if (Settings.GetWindowState(this.GetType().Name, ref maximized, ref left, ref top, ref width, ref height))
            {
                // The saved window is used only when its centre lies left of and above the virtual
                // screen's width and height. Example: left 1800 and width 400 give 2000, which is
                // not below a width of 1920, so the default placement is kept.
                if (left + width / 2 < SystemParameters.VirtualScreenWidth && top + height / 2 < SystemParameters.VirtualScreenHeight)     // make sure that there's room to drag the window to a new screen position
                {
                    // Manual start location is required, otherwise WPF ignores Left and Top.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                    Width = width;
                    Height = height;

                    // Maximizing after the normal bounds are set means un-maximizing returns to
                    // the saved size.
                    if (maximized)
                    {
                        WindowState = WindowState.Maximized;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the debugger first, then saves geometry under the class name so that Window_Loaded
        /// can find it again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            debugger.Terminate();

            // In the normal state the live bounds are stored. When maximized or minimized,
            // RestoreBounds holds the un-maximized rectangle; only the maximized state sets the
            // flag, so a minimized window is saved as normal at its restore size.
            if (WindowState == WindowState.Normal)
            {
                Settings.SetWindowState(this.GetType().Name, false, (int)Left, (int)Top, (int)ActualWidth, (int)ActualHeight);
            }
            else
            {
                Settings.SetWindowState(this.GetType().Name, WindowState == WindowState.Maximized, (int)RestoreBounds.Left, (int)RestoreBounds.Top, (int)RestoreBounds.Width, (int)RestoreBounds.Height);
            }

            closed = true;
        }


        /// <summary>
        /// Each read first asks the debugger to rebuild programCode and then returns that list, so
        /// the listing is regenerated whenever the property is read.
        /// </summary>
        public List<ProgramLine> ProgramCode
        {
            get
            {
                debugger.GetProgramCode();
                return debugger.programCode;
            }
        }

        /// <summary>
        /// Besides returning block 0, this getter decides whether DataView1 is shown. The view is
        /// visible only if GetDataBlock(0) succeeds and the list is non-null and non-empty,
        /// otherwise it collapses. The list is returned even when the view is collapsed.
        /// Update_Status and FindText rely on the Visibility value set here.
        /// </summary>
        public List<DataValue> DataBlock_1
        {
            get
            {
                DataView1.Visibility = debugger.GetDataBlock(0) && debugger.dataBlock[0] != null && debugger.dataBlock[0].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return debugger.dataBlock[0];
            }
        }

        /// <summary>
        /// Same rule as DataBlock_1, for block 1 and DataView2.
        /// </summary>
        public List<DataValue> DataBlock_2
        {
            get
            {
                DataView2.Visibility = debugger.GetDataBlock(1) && debugger.dataBlock[1] != null && debugger.dataBlock[1].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return debugger.dataBlock[1];
            }
        }

        /// <summary>
        /// Same rule as DataBlock_1, for block 2 and DataView3.
        /// </summary>
        public List<DataValue> DataBlock_3
        {
            get
            {
                DataView3.Visibility = debugger.GetDataBlock(2) && debugger.dataBlock[2] != null && debugger.dataBlock[2].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return debugger.dataBlock[2];
            }
        }

        /// <summary>
        /// Same rule as DataBlock_1, for block 3 and DataView4.
        /// </summary>
        public List<DataValue> DataBlock_4
        {
            get
            {
                DataView4.Visibility = debugger.GetDataBlock(3) && debugger.dataBlock[3] != null && debugger.dataBlock[3].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return debugger.dataBlock[3];
            }
        }

        /// <summary>
        /// Same rule as DataBlock_1, for block 4 and DataView5.
        /// </summary>
        public List<DataValue> DataBlock_5
        {
            get
            {
                DataView5.Visibility = debugger.GetDataBlock(4) && debugger.dataBlock[4] != null && debugger.dataBlock[4].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return debugger.dataBlock[4];
            }
        }

        /// <summary>
        /// Heading and info strings are passed through from the debugger unchanged. Blocks 1 to 5
        /// map to debugger indexes 0 to 4.
        /// </summary>
        public string DataBlock_Title_1
        {
            get
            {
                return debugger.GetDataBlockTitle(0);
            }
        }

        public string DataBlock_Info_1
        {
            get
            {
                return debugger.GetDataBlockInfo(0);
            }
        }

        public string DataBlock_Title_2
        {
            get
            {
                return debugger.GetDataBlockTitle(1);
            }
        }

        public string DataBlock_Info_2
        {
            get
            {
                return debugger.GetDataBlockInfo(1);
            }
        }

        public string DataBlock_Title_3
        {
            get
            {
                return debugger.GetDataBlockTitle(2);
            }
        }

        public string DataBlock_Info_3
        {
            get
            {
                return debugger.GetDataBlockInfo(2);
            }
        }

        public string DataBlock_Title_4
        {
            get
            {
                return debugger.GetDataBlockTitle(3);
            }
        }

        public string DataBlock_Info_4
        {
            get
            {
                return debugger.GetDataBlockInfo(3);
            }
        }

        public string DataBlock_Title_5
        {
            get
            {
                return debugger.GetDataBlockTitle(4);
            }
        }

        public string DataBlock_Info_5
        {
            get
            {
                return debugger.GetDataBlockInfo(4);
            }
        }

        /// <summary>
        /// Redraws everything after the emulator state has changed. Only views that are currently
        /// visible are refreshed, and nothing here changes a view's Visibility; only the DataBlock
        /// getters do that.
        /// </summary>
        private void Update_Status()
        {
            string info = debugger.GetTitle();

            if (info != null)
            {
                Title = title + " - " + info;
            }

            // Items.Refresh re-reads the items so their Status and other text show the new state.
            ProgramView.Items.Refresh();

            if (DataView1.Visibility == Visibility.Visible)
            {
                DataView1.Items.Refresh();
                ((GridView)DataView1.View).Columns[0].Header = debugger.GetDataBlockTitle(0);
            }

            if (DataView2.Visibility == Visibility.Visible)
            {
                DataView2.Items.Refresh();
                ((GridView)DataView2.View).Columns[0].Header = debugger.GetDataBlockTitle(1);
            }

            if (DataView3.Visibility == Visibility.Visible)
            {
                DataView3.Items.Refresh();
                ((GridView)DataView3.View).Columns[0].Header = debugger.GetDataBlockTitle(2);
            }

            if (DataView4.Visibility == Visibility.Visible)
            {
                DataView4.Items.Refresh();
                ((GridView)DataView4.View).Columns[0].Header = debugger.GetDataBlockTitle(3);
            }

            if (DataView5.Visibility == Visibility.Visible)
            {
                DataView5.Items.Refresh();
                ((GridView)DataView5.View).Columns[0].Header = debugger.GetDataBlockTitle(4);
            }

            // Runs last so the selection matches the statuses just refreshed.
            Highlight_ActiveProgramLine();
        }

        /// <summary>
        /// Enables each toolbar button from debugger.IsAvailable, so the same flags also gate the
        /// keyboard shortcuts and the context menu, which both read IsEnabled.
        /// </summary>
        private void Update_Toolbar()
        {
            Restart.IsEnabled = debugger.IsAvailable(Debugger.Action.RESTART);
            Step_Back.IsEnabled = debugger.IsAvailable(Debugger.Action.STEP_BACK);
            Step_Into.IsEnabled = debugger.IsAvailable(Debugger.Action.STEP_INTO);
            Step_Over.IsEnabled = debugger.IsAvailable(Debugger.Action.STEP_OVER);
            Step_Out.IsEnabled = debugger.IsAvailable(Debugger.Action.STEP_OUT);
            Pause.IsEnabled = debugger.IsAvailable(Debugger.Action.PAUSE);
            Debug.IsEnabled = debugger.IsAvailable(Debugger.Action.DEBUG);
            Run.IsEnabled = debugger.IsAvailable(Debugger.Action.RUN);
            // Setting a breakpoint also needs at least one selected line.
            Breakpoints_Set.IsEnabled = debugger.IsAvailable(Debugger.Action.SET_BREAKPOINTS) && ProgramView.SelectedIndex != -1;
            Breakpoints_Remove.IsEnabled = debugger.IsAvailable(Debugger.Action.REMOVE_BREAKPOINTS);
            Load.IsEnabled = debugger.IsAvailable(Debugger.Action.LOAD);
            Save.IsEnabled = debugger.IsAvailable(Debugger.Action.SAVE);

            // Setting breakpoints is refused if any selected line has an empty Instruction or the
            // location "#####", even when the other selected lines are valid.
            if (Breakpoints_Set.IsEnabled)
            {
                for (int i = 0; i < ProgramView.SelectedItems.Count; i++)
                {
                    ProgramLine item = (ProgramLine)ProgramView.SelectedItems[i];
                    if (item.Instruction.Length == 0 || item.location.Equals("#####"))
                    {
                        Breakpoints_Set.IsEnabled = false;
                        break;
                    }
                }
            }

            // ContextMenu_Loaded disables the whole menu when the selection is not exactly one
            // line; this puts it back on after every toolbar update.
            ProgramViewContentMenu.IsEnabled = true;
        }

        /// <summary>
        /// Selects the first line whose Status is "»" or "■" and scrolls it into view. If no line
        /// carries either marker, the selection is left as it was.
        /// </summary>
        private void Highlight_ActiveProgramLine()
        {
            for (int i = 0; i < ProgramView.Items.Count; i++)
            {
                var x = ((ProgramLine)ProgramView.Items[i]).Status;

                if (x != null)
                {
                    if (x.Equals("»") || x.Equals("■"))
                    {
                        ProgramView.SelectedIndex = i;

                        if (i >= ProgramView.Items.Count)
                        {
                            break;
                        }

                        EnsureVisible(ProgramView, ProgramView.Items[i]);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Keyboard shortcuts call the same handlers as the toolbar, but only when the matching
        /// button is enabled, so keys follow the same availability rules. The handlers are given
        /// null event args, which they do not read.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                if (Step_Back.IsEnabled)
                {
                    StepBack_Click(this, null);
                }
            }

            // SystemKey is checked as well because WPF reports F10, and keys pressed with Alt, as
            // Key.System with the real key in SystemKey.
            if (e.Key == Key.F9 || e.SystemKey == Key.F9)
            {
                if (Step_Into.IsEnabled)
                {
                    StepInto_Click(this, null);
                }
            }

            // F10 falls back to Step Into when Step Over is unavailable.
            if (e.Key == Key.F10 || e.SystemKey == Key.F10)
            {
                if (Step_Over.IsEnabled)
                {
                    StepOver_Click(this, null);
                }
                else if (Step_Into.IsEnabled)
                {
                    StepInto_Click(this, null);
                }
            }

            if (e.Key == Key.F11 || e.SystemKey == Key.F11)
            {
                if (Step_Out.IsEnabled)
                {
                    StepOut_Click(this, null);
                }
            }

            if (e.Key == Key.Space)
            {
                if (Pause.IsEnabled)
                {
                    Pause_Click(this, null);
                }
            }

            if (e.Key == Key.F5 || e.SystemKey == Key.F5)
            {
                if (Debug.IsEnabled)
                {
                    Debug_Click(this, null);
                }
            }

            if (e.Key == Key.F6 || e.SystemKey == Key.F6)
            {
                if (Run.IsEnabled)
                {
                    Run_Click(this, null);
                }
            }

            // F2 searches backwards and F3 forwards, repeating the last text entered in the Find
            // dialog with its default case and whole-word options. Nothing happens if nothing has
            // been searched yet.
            if (e.Key == Key.F2 || e.SystemKey == Key.F2)
            {
                if (FindDialog.textList.Count > 0)
                {
                    FindText(FindDialog.textList.Last<string>(), FindDialog.matchCaseDefault, FindDialog.matchWholeWordOnlyDefault, false);
                }
            }

            if (e.Key == Key.F3 || e.SystemKey == Key.F3)
            {
                if (FindDialog.textList.Count > 0)
                {
                    FindText(FindDialog.textList.Last<string>(), FindDialog.matchCaseDefault, FindDialog.matchWholeWordOnlyDefault, true);
                }
            }
        }

        /// <summary>
        /// Each step or control action follows the same order: the debugger acts, Update_Status
        /// redraws the views, Update_Toolbar re-reads availability, and focus returns to the
        /// listing so the next shortcut key reaches this window.
        /// </summary>
        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            debugger.Restart();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        private void StepBack_Click(object sender, RoutedEventArgs e)
        {
            debugger.StepBack();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        private void StepInto_Click(object sender, RoutedEventArgs e)
        {
            debugger.StepInto();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Step Over can leave the debugger in RUN_MODE. The 200 ms RunTimer_Tick poll keeps
        /// checking and does a final refresh once the state changes.
        /// </summary>
        private void StepOver_Click(object sender, RoutedEventArgs e)
        {
            debugger.StepOver();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();

            var timer = new DispatcherTimer();
            timer.Tick += RunTimer_Tick;
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Start();
        }

        /// <summary>
        /// Polls the same way as StepOver_Click, since Step Out may also keep running until the
        /// debugger stops.
        /// </summary>
        private void StepOut_Click(object sender, RoutedEventArgs e)
        {
            debugger.StepOut();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();

            var timer = new DispatcherTimer();
            timer.Tick += RunTimer_Tick;
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Start();
        }

        /// <summary>
        /// After Pause the debugger's state is no longer RUN_MODE, so any pending timer tick does
        /// its final refresh and stops rescheduling.
        /// </summary>
        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            debugger.Pause();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Debug mode polls every 1000 ms with DebugTimer_Tick, which refreshes the views while the
        /// program runs. Run mode polls faster but only redraws at the end.
        /// </summary>
        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            debugger.StartRunning();
            Update_Status();
            Update_Toolbar();

            var timer = new DispatcherTimer();
            timer.Tick += DebugTimer_Tick;
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Start();
        }

        /// <summary>
        /// Each timer is one-shot: it stops itself on the first tick, and a new timer is created if
        /// polling must go on.
        /// </summary>
        private void DebugTimer_Tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();

            // Once running has ended, the window gets one final refresh and polling stops.
            if (debugger.state != Debugger.State.RUN_MODE)
            {
                Update_Status();
                Update_Toolbar();
                ProgramView.Focus();
            }
            else
            {
                // While still running, execution is interrupted, its status captured and
                // displayed, and then resumed. The sequence repeats once per second until the
                // state leaves RUN_MODE.
                debugger.Interrupt();
                debugger.StoreStatus();
                Update_Status();
                debugger.Continue();

                var timer = new DispatcherTimer();
                timer.Tick += DebugTimer_Tick;
                timer.Interval = TimeSpan.FromMilliseconds(1000);
                timer.Start();
            }
        }

        /// <summary>
        /// Starts free running; RunTimer_Tick only checks the state every 200 ms and redraws once
        /// the emulator stops.
        /// </summary>
        private void Run_Click(object sender, RoutedEventArgs e)
        {
            debugger.StartRunning();
            Update_Status();
            Update_Toolbar();

            var timer = new DispatcherTimer();
            timer.Tick += RunTimer_Tick;
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Start();
        }

        /// <summary>
        /// Reschedules itself while the debugger is in RUN_MODE; on any other state it refreshes
        /// the views, the toolbar and the focus once.
        /// </summary>
        private void RunTimer_Tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();

            if (debugger.state == Debugger.State.RUN_MODE)
            {
                var timer = new DispatcherTimer();
                timer.Tick += RunTimer_Tick;
                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Start();
            }
            else
            {
                Update_Status();
                Update_Toolbar();
                ProgramView.Focus();
            }
        }

        /// <summary>
        /// Each selected item is turned back into its row index with IndexOf, and that index is
        /// what the debugger uses to identify the line. Only the program listing is refreshed, to
        /// show the new markers.
        /// </summary>
        private void Breakpoints_Set_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < ProgramView.SelectedItems.Count; i++)
            {
                debugger.SetBreakpoint(ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[i]));
            }

            ProgramView.Items.Refresh();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Clears breakpoints through the debugger and then redraws only the listing, where the
        /// markers appear.
        /// </summary>
        private void Breakpoints_Remove_Click(object sender, RoutedEventArgs e)
        {
            debugger.RemoveBreakpoints();
            ProgramView.Items.Refresh();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Loading replaces the debugger state, so the whole display is refreshed, not just the
        /// toolbar.
        /// </summary>
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            debugger.Load();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Saving does not change what is shown, so only the toolbar is updated.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            debugger.Save();
            Update_Toolbar();
            ProgramView.Focus();
        }

        // Implementation of the Copy command
        private void CopyCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            // Builds the clipboard text from each selected item's ToString, one per line in the
            // order SelectedItems returns them, with a trailing newline after the last item.
            var item = e.OriginalSource as ListView;
            string text = string.Empty;

            foreach (object line in item.SelectedItems)
            {
                text += line.ToString();
                text += Environment.NewLine;
            }

            Clipboard.SetText(text);
        }

        // If content is selected, we tell WPF that we are allowed to handle the copy command.
        private void CopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The binding is attached only to ListViews, so OriginalSource is expected to be one
            // of them.
            var item = e.OriginalSource as ListView;

            if (item.SelectedItems.Count > 0)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// The search starts at the selected row of the list that raised Find, or at row 0 if
        /// nothing is selected. The dialog is modal and is reopened after every search until the
        /// user cancels, so repeated Find Next clicks walk through the matches.
        /// </summary>
        private void FindCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            findListView = e.OriginalSource as ListView;
            findListViewRow = (findListView.SelectedIndex < 0) ? 0 : findListView.SelectedIndex;

            FindDialog dialog = new FindDialog();

            while (true)
            {
                dialog.Owner = this;
                dialog.ShowDialog();

                if (dialog.action == FindDialog.Action.CANCELED)
                {
                    break;
                }

                // The view is remembered before searching because FindText may move the cursor to
                // a different view.
                ListView current = findListView;

                if (FindText(dialog.text, dialog.matchCase, dialog.matchWholeWordOnly, (dialog.action == FindDialog.Action.FIND_NEXT)))
                {
                    // When the match is in another view, the old view's selection is cleared.
                    // Clearing it can run that view's SelectionChanged handler, which points the
                    // find cursor back at the old view with row -1, so the match position is saved
                    // first and written back afterwards.
                    if (current != findListView)
                    {
                        ListView matchView = findListView;
                        int matchRow = findListViewRow;
                        current.SelectedIndex = -1;
                        findListView = matchView;
                        findListViewRow = matchRow;
                    }
                }
                else
                {
                    // No match anywhere in the visible views plays the system exclamation sound.
                    SystemSounds.Exclamation.Play();
                }
            }

            dialog.Close();
        }

        /// <summary>
        /// Find is always available, even with no selection; FindCmdExecuted then starts at row 0.
        /// </summary>
        private void FindCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Searches row by row from the find cursor, forward or backward, across visible views.
        /// When a match is found it selects and scrolls to the row, moves the cursor there and
        /// returns true. It returns false after coming back to the starting row without a match.
        /// Case-insensitive search lowercases both the text and each row.
        /// </summary>
        private bool FindText(string text, bool matchCase, bool matchWholeWordOnly, bool next)
        {
            if (!matchCase)
            {
                text = text.ToLower();
            }

            ListView currentView = findListView;
            // The search begins one row past the cursor. The cursor row itself is tested last,
            // when the wrap comes back round to it.
            int row = next ? findListViewRow + 1 : findListViewRow - 1;
            bool first = true;

            while (true)
            {
                if (next)
                {
                    // Past the last row, the search moves to row 0 of the next view in the order
                    // ProgramView, DataView1 to DataView5. A hidden next view sends it back to
                    // ProgramView. Example: ProgramView has 10 rows and the cursor is on row 9, so
                    // the search tests row 0 of DataView1 if that view is visible, or row 0 of
                    // ProgramView if not.
                    if (row >= currentView.Items.Count)
                    {
                        row = 0;

                        // cycle through the visible views
                        if (currentView == ProgramView)
                        {
                            currentView = (DataView1.Visibility == Visibility.Visible) ? DataView1 : ProgramView;
                        }
                        else if (currentView == DataView1)
                        {
                            currentView = (DataView2.Visibility == Visibility.Visible) ? DataView2 : ProgramView;
                        }
                        else if (currentView == DataView2)
                        {
                            currentView = (DataView3.Visibility == Visibility.Visible) ? DataView3 : ProgramView;
                        }
                        else if (currentView == DataView3)
                        {
                            currentView = (DataView4.Visibility == Visibility.Visible) ? DataView4 : ProgramView;
                        }
                        else if (currentView == DataView4)
                        {
                            currentView = (DataView5.Visibility == Visibility.Visible) ? DataView5 : ProgramView;
                        }
                        else if (currentView == DataView5)
                        {
                            currentView = ProgramView;
                        }
                    }
                }
                else
                {
                    // Before row 0, the search moves to the nearest visible earlier view in the
                    // same order, skipping hidden ones. ProgramView wraps to the highest visible
                    // data view, and the search continues from that view's last row.
                    if (row < 0)
                    {
                        if (currentView == ProgramView)
                        {
                            if (DataView5.Visibility == Visibility.Visible)
                            {
                                currentView = DataView5;
                            }
                            else if (DataView4.Visibility == Visibility.Visible)
                            {
                                currentView = DataView4;
                            }
                            else if (DataView3.Visibility == Visibility.Visible)
                            {
                                currentView = DataView3;
                            }
                            else if (DataView2.Visibility == Visibility.Visible)
                            {
                                currentView = DataView2;
                            }
                            else if (DataView1.Visibility == Visibility.Visible)
                            {
                                currentView = DataView1;
                            }
                            else
                            {
                                currentView = ProgramView;
                            }
                        }
                        else if (currentView == DataView1)
                        {
                            currentView = ProgramView;
                        }
                        else if (currentView == DataView2)
                        {
                            currentView = (DataView1.Visibility == Visibility.Visible) ? DataView1 : ProgramView;
                        }
                        else if (currentView == DataView3)
                        {
                            if (DataView2.Visibility == Visibility.Visible)
                            {
                                currentView = DataView2;
                            }
                            else if (DataView1.Visibility == Visibility.Visible)
                            {
                                currentView = DataView1;
                            }
                            else
                            {
                                currentView = ProgramView;
                            }
                        }
                        else if (currentView == DataView4)
                        {
                            if (DataView3.Visibility == Visibility.Visible)
                            {
                                currentView = DataView3;
                            }
                            else if (DataView2.Visibility == Visibility.Visible)
                            {
                                currentView = DataView2;
                            }
                            else if (DataView1.Visibility == Visibility.Visible)
                            {
                                currentView = DataView1;
                            }
                            else
                            {
                                currentView = ProgramView;
                            }
                        }
                        else if (currentView == DataView5)
                        {
                            if (DataView4.Visibility == Visibility.Visible)
                            {
                                currentView = DataView4;
                            }
                            else if (DataView3.Visibility == Visibility.Visible)
                            {
                                currentView = DataView3;
                            }
                            else if (DataView2.Visibility == Visibility.Visible)
                            {
                                currentView = DataView2;
                            }
                            else if (DataView1.Visibility == Visibility.Visible)
                            {
                                currentView = DataView1;
                            }
                            else
                            {
                                currentView = ProgramView;
                            }
                        }

                        row = currentView.Items.Count - 1;
                    }
                }

                // Rows are matched against their ToString text, the same text that Copy puts on
                // the clipboard.
                String line = currentView.Items[row].ToString();

                if (!matchCase)
                {
                    line = line.ToLower();
                }

                bool found = false;
                int index = -1;

                // Each pass looks for the next occurrence after the previous one, so a hit that
                // fails the whole-word test does not stop later hits on the same row from being
                // tried.
                while (true)
                {
                    index = line.IndexOf(text, index + 1);

                    if (index == -1)
                    {
                        break;
                    }
                    else if (matchWholeWordOnly == false)
                    {
                        found = true;
                        break;
                    }
                    else
                    {
                        // A word boundary is the start or end of the row or any character that is
                        // not a letter or digit, so "_" counts as a boundary. Example: "ld" in
                        // "ldir ld a" fails at index 0 because 'i' follows it, then passes at
                        // index 5, which has spaces on both sides.
                        if (index == 0 || !Char.IsLetterOrDigit(line[index - 1]))
                        {
                            if (index + text.Length == line.Length)
                            {
                                found = true;
                                break;
                            }
                            else if (!Char.IsLetterOrDigit(line[index + text.Length]))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }

                if (found)
                {
                    currentView.SelectedIndex = row;
                    EnsureVisible(currentView, currentView.Items[row]);

                    findListView = currentView;
                    findListViewRow = row;

                    break;
                }
                else if (!first && currentView == findListView && row == findListViewRow)
                {
                    return false;
                }

                if (next)
                {
                    row++;
                }
                else
                {
                    row--;
                }

                first = false;
            }

            return true;
        }

        /// <summary>
        /// ScrollIntoView first creates the item's container, which ScrollToCenterOfView needs. Any
        /// exception from either call is swallowed, so a failed scroll never interrupts stepping or
        /// searching.
        /// </summary>
        private static void EnsureVisible(ListView view, Object item)
        {
            try
            {
                view.ScrollIntoView(item);
                ScrollToCenterOfView(view, item);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves the scroll position so the item sits comfortably inside the viewport. It returns
        /// false when the item has no generated container or no ScrollContentPresenter lies between
        /// the container and the view.
        /// </summary>
        private static bool ScrollToCenterOfView(ListView view, object item)
        {
            // Scroll immediately if possible
            if (view.ItemContainerGenerator.ContainerFromItem(item) is UIElement container)
            {
                // Find the scroll host
                ScrollContentPresenter scrollHost = null;

                // Walks up the visual tree from the row container, stopping at the ListView
                // itself, to find the presenter that hosts the scrolling content.
                for (Visual visual = container; visual != null && !ReferenceEquals(visual, view); visual = VisualTreeHelper.GetParent(visual) as Visual)
                {
                    if ((scrollHost = visual as ScrollContentPresenter) != null)
                    {
                        break;
                    }
                }

                if (scrollHost == null)
                {
                    return false;
                }

                // Compute the center point of the container relative to the scroll host
                Size size = container.RenderSize;

                System.Windows.Controls.Primitives.IScrollInfo scrollInfo;

                // With logical scrolling, the IScrollInfo is the presenter's content or the first
                // child of its ItemsPresenter (the items panel). Otherwise the presenter scrolls
                // by pixels itself.
                if (scrollHost.CanContentScroll)
                {
                    scrollInfo = scrollHost.Content as System.Windows.Controls.Primitives.IScrollInfo ?? FirstVisualChild(scrollHost.Content as ItemsPresenter) as System.Windows.Controls.Primitives.IScrollInfo ?? scrollHost;
                }
                else
                {
                    scrollInfo = scrollHost;
                }

                // The container's midpoint is converted into the scroll owner's coordinates, and
                // the current offsets are added so the point is measured from the start of the
                // whole extent.
                Point center = container.TransformToAncestor((Visual)scrollInfo).Transform(new Point(size.Width / 2, size.Height / 2));
                center.Y += scrollInfo.VerticalOffset;
                center.X += scrollInfo.HorizontalOffset;

                // Adjust for logical scrolling
                if (scrollInfo is StackPanel || scrollInfo is VirtualizingStackPanel)
                {
                    double logicalCenter = view.ItemContainerGenerator.IndexFromContainer(container) + 0.5;
                    Orientation orientation = scrollInfo is StackPanel ? ((StackPanel)scrollInfo).Orientation : ((VirtualizingStackPanel)scrollInfo).Orientation;

                    if (orientation == Orientation.Horizontal)
                    {
                        center.X = logicalCenter;
                    }
                    else
                    {
                        center.Y = logicalCenter;
                    }
                }

                // If the center is within the viewport, only nudge it away from the edges; otherwise center it.
                if (Math.Abs(center.Y - (scrollInfo.VerticalOffset + (scrollInfo.ViewportHeight / 2))) < scrollInfo.ViewportHeight / 2)
                {
                    if (center.Y < scrollInfo.VerticalOffset + 5)
                    {
                        scrollInfo.SetVerticalOffset((center.Y - 5) < 0 ? 0 : (center.Y - 5));
                    }
                    else if (center.Y > scrollInfo.VerticalOffset + scrollInfo.ViewportHeight - 5)
                    {
                        scrollInfo.SetVerticalOffset(scrollInfo.VerticalOffset + (center.Y - (scrollInfo.VerticalOffset + scrollInfo.ViewportHeight - 5)));
                    }
                }
                else if (scrollInfo.CanVerticallyScroll)
                {
                    // A centre outside the viewport is scrolled to the middle, if vertical
                    // scrolling is allowed.
                    scrollInfo.SetVerticalOffset(CenteringOffset(center.Y, scrollInfo.ViewportHeight, scrollInfo.ExtentHeight));
                }

                return true;
            }

            return false;
        }

        // Compute the offset required to center the given position given the viewport and the extent
        private static double CenteringOffset(double center, double viewport, double extent)
        {
            // Puts the centre in the middle of the viewport, clamped to the valid offset range.
            // Example: centre 50.5, viewport 20, extent 100 gives 40.5; a centre of 95.5 gives
            // 85.5, which is clamped to 80.
            return Math.Min(extent - viewport, Math.Max(0, center - (viewport / 2)));
        }

        /// <summary>
        /// Returns null for a null visual or one with no children, so the ?? chain in
        /// ScrollToCenterOfView can fall through to the next candidate.
        /// </summary>
        private static DependencyObject FirstVisualChild(Visual visual)
        {
            if (visual == null)
            {
                return null;
            }

            if (VisualTreeHelper.GetChildrenCount(visual) == 0)
            {
                return null;
            }

            return VisualTreeHelper.GetChild(visual, 0);
        }

        /// <summary>
        /// Selecting in the listing moves the find cursor there and re-checks the toolbar, because
        /// Set Breakpoint depends on the current selection.
        /// </summary>
        private void ProgramView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = ProgramView;
            findListViewRow = ProgramView.SelectedIndex;

            Update_Toolbar();
        }

        private void ProgramView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Converts a y position into a row index: the pixels are divided by ROW_HEIGHT, the
        /// ScrollViewer's vertical offset is added, and the result is truncated. Example: y 45 and
        /// offset 12 give 2.37 + 12, which becomes row 14. The ScrollViewer is taken as the first
        /// child of the view's first child.
        /// </summary>
        private int GetListItemAt(ListView view, Point pos)
        {
            ScrollViewer myScrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(view, 0), 0);

            pos.Y /= ROW_HEIGHT;

            if (myScrollViewer != null)
            {
                pos.Y += myScrollViewer.VerticalOffset;
            }

            return (int)pos.Y;
        }

        private void ProgramView_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Selecting in a data view moves the find cursor there; a cleared selection leaves the row
        /// at -1.
        /// </summary>
        private void DataView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = DataView1;
            findListViewRow = DataView1.SelectedIndex;
        }

        private void DataView2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = DataView2;
            findListViewRow = DataView2.SelectedIndex;
        }

        private void DataView3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = DataView3;
            findListViewRow = DataView3.SelectedIndex;
        }

        private void DataView4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = DataView4;
            findListViewRow = DataView4.SelectedIndex;
        }

        private void DataView5_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            findListView = DataView5;
            findListViewRow = DataView5.SelectedIndex;
        }

        /// <summary>
        /// Sets up the listing's context menu each time it loads. With no selected line or several,
        /// the whole menu is disabled and stays so until Update_Toolbar enables it again.
        /// </summary>
        private void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            if (ProgramView.SelectedItems.Count != 1)
            {
                ProgramViewContentMenu.IsEnabled = false;
                return;
            }

            // The breakpoint item's label depends on whether the selected line already has a
            // breakpoint, but either way it runs Breakpoints_Set_Click and follows that button's
            // enabled state.
            Option_Breakpoint.Header = debugger.HasBreakpoint(ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0])) ? "Remove breakpoint" : "Set breakpoint";
            Option_Breakpoint.IsEnabled = Breakpoints_Set.IsEnabled;

            Option_RunToCursor.Header = "Run to cursor";
            // Run to cursor and Jump to cursor are both available only when Run is.
            Option_RunToCursor.IsEnabled = Run.IsEnabled;

            Option_JumpToCursor.Header = "Jump to cursor";
            Option_JumpToCursor.IsEnabled = Run.IsEnabled;

            // One CanWatch answer for the selected line enables or disables all four watch slots
            // together.
            bool canWatch = debugger.CanWatch(ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));

            Option_Watch1.Header = "Watch 1";
            Option_Watch1.IsEnabled = canWatch;

            Option_Watch2.Header = "Watch 2";
            Option_Watch2.IsEnabled = canWatch;

            Option_Watch3.Header = "Watch 3";
            Option_Watch3.IsEnabled = canWatch;

            Option_Watch4.Header = "Watch 4";
            Option_Watch4.IsEnabled = canWatch;

            // CPU switching is offered only when the debugger names CPU 0, and the entry for the
            // active CPU is disabled. Once collapsed, these items are never made visible again
            // here.
            if (debugger.GetCPUTitle(0) != null)
            {
                Option_CPU1.Header = debugger.GetCPUTitle(0);
                Option_CPU1.IsEnabled = debugger.GetActiveCPUIndex() != 0;

                Option_CPU2.Header = debugger.GetCPUTitle(1);
                Option_CPU2.IsEnabled = debugger.GetActiveCPUIndex() != 1;
            }
            else
            {
                Option_CPU1.Visibility = Visibility.Collapsed;
                Option_CPU2.Visibility = Visibility.Collapsed;
                CPU_Separator.Visibility = Visibility.Collapsed;
            }

            Option_RefreshCode.Header = "Refresh code";
        }

        private void Option_Breakpoint_Click(object sender, RoutedEventArgs e)
        {
            Breakpoints_Set_Click(sender, e);
        }

        /// <summary>
        /// Runs only if the debugger accepts the selected line as a run-to-cursor target; otherwise
        /// nothing happens.
        /// </summary>
        private void Option_RunToCursor_Click(object sender, RoutedEventArgs e)
        {
            if (debugger.SetRunToCursor(ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0])))
            {
                Run_Click(sender, e);
            }
        }

        /// <summary>
        /// Moves execution to the selected line without running it, then redraws so the
        /// current-line marker moves there.
        /// </summary>
        private void Option_JumpToCursor_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetProgramCounter(ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));
            Update_Status();
            Update_Toolbar();
        }

        /// <summary>
        /// Watch slots 1 to 4 map to debugger indexes 0 to 3, each given the selected line's row
        /// index. Update_Status then redraws the data views that display the watch.
        /// </summary>
        private void Option_Watch1_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetWatch(0, ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));
            Update_Status();
        }

        private void Option_Watch2_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetWatch(1, ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));
            Update_Status();
        }

        private void Option_Watch3_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetWatch(2, ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));
            Update_Status();
        }

        private void Option_Watch4_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetWatch(3, ProgramView.Items.IndexOf((ProgramLine)ProgramView.SelectedItems[0]));
            Update_Status();
        }

        /// <summary>
        /// Switching the CPU changes which code and state the debugger reports, so everything is
        /// refreshed and the listing regains focus.
        /// </summary>
        private void Option_CPU1_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetActiveCPUIndex(0);
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        private void Option_CPU2_Click(object sender, RoutedEventArgs e)
        {
            debugger.SetActiveCPUIndex(1);
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }

        /// <summary>
        /// Forces the debugger to rebuild the program listing and then redraws the window with it.
        /// </summary>
        private void Option_RefreshCode_Click(object sender, RoutedEventArgs e)
        {
            debugger.GetProgramCode();
            Update_Status();
            Update_Toolbar();
            ProgramView.Focus();
        }
    }
}
