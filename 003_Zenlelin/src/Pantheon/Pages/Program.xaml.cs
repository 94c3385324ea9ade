/*
 * Runs an emulated program inside a WPF page: it builds an XNA drawing surface, starts the
 * emulator on its own thread, and reacts to the emulator's state callbacks by changing on-screen
 * messages, progress and sound. Each WPF rendering frame, and each DrawFinished post, runs
 * Update_UI, which refreshes the options and status bar, auto-hides the pointer and then repaints
 * the surface. Device_UpdateInputs copies keyboard, gamepad and mouse state into the emulated
 * controller and keyboard, and maps function keys to status-bar and option actions. The navigation
 * hooks pause or resume the emulator and attach or detach the frame handler. A restart destroys
 * the emulator with rebooting set, and the TERMINATED callback then starts a new one.
 */
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Pantheon.Utils;
using Pantheon.XNA;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Device = Pantheon.XNA.Device;
using Mouse = System.Windows.Input.Mouse;

namespace Pantheon.Pages
{
    /// <summary>
    /// Lógica de interacción para Program.xaml
    /// </summary>
    public partial class Program : Page
    {
        /// <summary>
        /// Number of Update_UI ticks the pointer must stay still over the surface before it is
        /// hidden. Update_UI runs once per rendering frame and once per DrawFinished post, so this
        /// is a count of ticks, not a time.
        /// </summary>
        private const int HIDE_CURSOR_TICKS = 600;
        /// <summary>
        /// Number of Update_UI ticks after Hide_UI during which Show_UI does nothing. Without it,
        /// the pointer-movement check in Update_UI could bring the bars straight back.
        /// </summary>
        private const int HIDE_UIBLOCK_TICKS = 60;

        public string platform;
        public string program;
        public System.Xml.XmlElement platformElem;
        public System.Xml.XmlElement programElem;
        /// <summary>
        /// Replaced by a new instance when a reboot finishes (see the TERMINATED case), so a
        /// reference to it taken earlier can go stale.
        /// </summary>
        public Emulator emulator;
        public Device xnaDevice;
        /// <summary>
        /// Created once by OpenDebugWindow and kept after its window closes. Only Emulator_Restart
        /// resets it to null.
        /// </summary>
        public DebugFrame debugFrame;

        /// <summary>
        /// Starts at Int32.MinValue so the first comparison in Update_UI always sees movement,
        /// which resets the hide counter and calls Show_UI.
        /// </summary>
        private Point lastCursorPos = new Point(Int32.MinValue, Int32.MinValue);
        private int cursorOffTick = 0;
        /// <summary>
        /// Margin saved by Hide_UI and restored by Show_UI.
        /// </summary>
        private Thickness contentGridPrevMargin = new Thickness(0, 0, 0, 0);
        private int hideUIBlockTick = 0;
        /// <summary>
        /// Set by operations that change what Options shows. Update_UI clears it and calls
        /// Options.Update on the next tick, so the refresh happens on the UI thread.
        /// </summary>
        private bool updateOptions = false;
        /// <summary>
        /// While true, Update_UI redraws the status-bar progress from emulator.GetProgress on every
        /// tick.
        /// </summary>
        private bool updateProgress = false;
        /// <summary>
        /// Stops Update_UI from running inside itself.
        /// </summary>
        private bool updateUILock = false;
        /// <summary>
        /// True after the page was left, or after the window was minimized. State callbacks read it
        /// to keep the program paused and to skip opening the debug window.
        /// </summary>
        private bool deactivated = false;
        /// <summary>
        /// Set by Emulator_Restart and cleared by the RUNNING callback. While it is set, progress
        /// and messages are not shown again, inputs are ignored, and TERMINATED starts a new
        /// emulator.
        /// </summary>
        private bool rebooting = false;
        /// <summary>
        /// Countdown of active Update_UI ticks. At zero, Update_UI nudges the device width up and
        /// back down once, then sets this to -1 so the nudge never repeats.
        /// </summary>
        private int vistaProblemFix = 10;

        /// <summary>
        /// Looks up the platform and program XML elements, builds the XNA surface, hooks the
        /// per-frame handler and starts the emulator thread. xnaDevice is assigned before the
        /// emulator thread starts, so state callbacks that call xnaDevice find it set.
        /// </summary>
        public Program(string platform, string program)
        {
            this.platform = platform;
            this.program = program;
            platformElem = Navigation.GetPlatform(platform);
            programElem = Navigation.GetTitle(platform, program);

            InitializeComponent();

            // Options exists only after InitializeComponent, so this line must follow it.
            this.Options.page = this;

            xnaDevice = new Device(this);
            GraphicsHostControl.Child = xnaDevice;
            // Paired with the unsubscribe in Exited and Closed; Entered subscribes again.
            CompositionTarget.Rendering += CompositionTarget_Rendering;

            emulator = new Emulator(this, false);
            // Emulator.Run works on its own thread. Its state callbacks below reach page controls
            // through Dispatcher.BeginInvoke.
            Thread emuThread = new Thread(emulator.Run);
            emuThread.Start();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Collapses the options panel and status bar, and drops the content margin so the surface
        /// fills the page. The window border is removed only when the window is maximized. Also
        /// starts the countdown that holds off Show_UI.
        /// </summary>
        public void Hide_UI()
        {
            if (Application.MainFrame.WindowState == WindowState.Maximized)
                Application.MainFrame.WindowStyle = WindowStyle.None;

            this.Options.Visibility = Visibility.Collapsed;
            this.StatusBar.Visibility = Visibility.Collapsed;
            // Saved before zeroing so Show_UI can restore it.
            this.contentGridPrevMargin = this.ContentGrid.Margin;
            this.ContentGrid.Margin = new Thickness(0, 0, 0, 0);
            this.hideUIBlockTick = HIDE_UIBLOCK_TICKS;
        }

        /// <summary>
        /// Does nothing if the options panel is already visible, or if the countdown from Hide_UI
        /// has not reached zero. Otherwise it restores the window border, the margin and both bars.
        /// </summary>
        public void Show_UI()
        {
            if (this.Options.Visibility != Visibility.Collapsed || this.hideUIBlockTick > 0)
                return;

            if (Application.MainFrame.WindowStyle == WindowStyle.None)
                Application.MainFrame.WindowStyle = WindowStyle.SingleBorderWindow;

            this.ContentGrid.Margin = this.contentGridPrevMargin;
            this.Options.Visibility = Visibility.Visible;
            this.StatusBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// WPF reports Alt and F10 as Key.System. Marking them handled stops the window's default
        /// handling of those keys; this page uses F10 and right Alt itself in Device_UpdateInputs.
        /// </summary>
        public override void HandleKey(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.System)
                e.Handled = true;
        }

        public void Switch_UI()
        {
            // Toggles on the options panel's visibility. Show_UI may still refuse during the
            // Hide_UI countdown.
            if (this.Options.Visibility == Visibility.Collapsed)
                Show_UI();
            else
                Hide_UI();
        }

        /// <summary>
        /// These delegate types let the methods be posted with Dispatcher.BeginInvoke from the
        /// emulator callbacks.
        /// </summary>
        public delegate void ShowProgressDelegate();
        /// <summary>
        /// Shows the current progress and turns on the per-tick progress refresh in Update_UI.
        /// </summary>
        public void ShowProgress()
        {
            this.StatusBar.ShowProgress(this.emulator.GetProgress());
            this.updateProgress = true;
        }

        public delegate void HideProgressDelegate(bool failure);
        /// <summary>
        /// Stops the per-tick refresh. On failure the bar is left showing the last progress instead
        /// of being hidden.
        /// </summary>
        public void HideProgress(bool failure)
        {
            this.updateProgress = false;
            if (!failure)
                this.StatusBar.HideProgress();
        }

        public delegate void CreateDeviceOptionsDelegate();
        /// <summary>
        /// Posted on INITIALIZED, including after a reboot, so the status bar shows its control bar
        /// for the current emulator.
        /// </summary>
        public void CreateDeviceOptions()
        {
            this.StatusBar.DisplayControlBar(this);
        }

        /// <summary>
        /// Per-tick UI upkeep, called from CompositionTarget_Rendering. It runs in this order: the
        /// one-time width nudge, options and warp-speed refresh, progress and status bar, pointer
        /// handling, then the Hide_UI countdown.
        /// </summary>
        private void Update_UI()
        {
            if (this.updateUILock) return;
            this.updateUILock = true;

            if (this.IsActive())
            {
                // Counts down only while the page is active: 10 ticks, then one width change at
                // zero.
                if (this.vistaProblemFix > 0)
                {
                    this.vistaProblemFix--;
                }
                else if (this.vistaProblemFix == 0)
                {
                    // The width goes up by one and back, so the final size is unchanged.
                    xnaDevice.Width++;
                    xnaDevice.Width--;
                    this.vistaProblemFix = -1;
                }
            }

            if (updateOptions)
            {
                // Cleared before Options.Update, so a request raised after this point is kept for
                // the next tick.
                updateOptions = false;
                this.Options.Update();
            }

            if (this.Emulator_HasWarpSpeed())
                this.Options.UpdateWarpSpeed();

            if (this.updateProgress)
                this.StatusBar.ShowProgress(this.emulator.GetProgress());

            this.StatusBar.UpdateOptions();

            // Pointer handling runs only while the emulator is RUNNING.
            if (Emulator_IsRunning())
            {
                // Light-gun programs show a crosshair over the surface and skip the auto-hide.
                if (Device_UsesMouse())
                {
                    GraphicsHostControl.Cursor = Cursors.Cross;
                }
                else
                {
                    Point point = new Point(xnaDevice.input.MousePosition().X, xnaDevice.input.MousePosition().Y);
                    // The pointer counts as inside only within the surface bounds and while the
                    // main window is active.
                    bool cursorArea = point.X >= 0 && point.Y >= 0 &&
                        point.X < xnaDevice.Width && point.Y < xnaDevice.Height &&
                        Application.MainFrame.IsActive;

                    // Outside that area the arrow pointer is forced back and the stillness count
                    // restarts.
                    if (!cursorArea)
                    {
                        if (Mouse.OverrideCursor != Cursors.Arrow)
                            Mouse.OverrideCursor = Cursors.Arrow;

                        this.cursorOffTick = 0;
                    }
                    else
                    {
                        // Counts up to HIDE_CURSOR_TICKS and stays there, setting the hidden
                        // pointer on each tick at the limit. For example, after 600 still ticks
                        // inside the surface the pointer disappears.
                        if (cursorOffTick == HIDE_CURSOR_TICKS)
                            Mouse.OverrideCursor = Cursors.None;
                        else
                            cursorOffTick++;

                        // Compared with the previous tick's position. Any movement resets the
                        // count and brings back a hidden pointer.
                        if (Math.Abs(this.lastCursorPos.X - point.X) != 0 || Math.Abs(this.lastCursorPos.Y - point.Y) != 0)
                        {
                            this.cursorOffTick = 0;
                            if (Mouse.OverrideCursor == Cursors.None)
                                Mouse.OverrideCursor = Cursors.Arrow;
                        }
                    }

                    // Movement anywhere, inside or outside the area, asks Show_UI to bring back
                    // hidden bars.
                    if (Math.Abs(this.lastCursorPos.X - point.X) != 0 || Math.Abs(this.lastCursorPos.Y - point.Y) != 0)
                        this.Show_UI();

                    // Stored for the next tick's movement check.
                    this.lastCursorPos = point;
                }
            }

            // Counts the Hide_UI block down by one per tick, so Show_UI works again 60 ticks after
            // hiding.
            if (this.hideUIBlockTick > 0)
                this.hideUIBlockTick--;

            this.updateUILock = false;
        }

        delegate void XnaInvalidate_Delegate();
        /// <summary>
        /// Runs the same work as a rendering frame, outside the WPF frame event.
        /// </summary>
        private void XnaInvalidate()
        {
            CompositionTarget_Rendering(null, null);
        }

        /// <summary>
        /// Posts a frame update to the page dispatcher. BeginInvoke returns without waiting, so the
        /// calling thread does not block on the UI.
        /// </summary>
        public void DrawFinished()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new XnaInvalidate_Delegate(XnaInvalidate));
        }

        /// <summary>
        /// Updates UI state first, then asks the XNA surface to repaint.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            Update_UI();
            xnaDevice.Invalidate();
        }

        delegate void OpenDebugWindow_Delegate();
        /// <summary>
        /// Creates the debug window once, and only when the emulator exposes a debugger. A later
        /// call while debugFrame is set, even if its window is closed, does nothing.
        /// </summary>
        private void OpenDebugWindow()
        {
            if (debugFrame == null)
            {
                if (emulator.debugger != null)
                {
                    debugFrame = new DebugFrame(emulator.debugger);
                    debugFrame.Show();
                }
            }
        }

        /// <summary>
        /// Resizes the host and the surface to the content grid, but only once the surface has a
        /// parent. Sizes are truncated to whole pixels, so 640.7 becomes 640.
        /// </summary>
        private void ContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (xnaDevice.Parent != null)
            {
                GraphicsHostControl.Width = e.NewSize.Width;
                GraphicsHostControl.Height = e.NewSize.Height;
                xnaDevice.Width = (int)e.NewSize.Width;
                xnaDevice.Height = (int)e.NewSize.Height;
            }
            return;
        }

        #region Overrides

        public override bool IsFavorable()
        {
            // Always true for this page.
            return true;
        }

        /// <summary>
        /// Formats "Title - Name (Released)" from the platform's Title child and the program's Name
        /// and Released children.
        /// </summary>
        public override string GetTitle()
        {
            return DOM.GetChildValue(platformElem, "Title") + " - "
                + DOM.GetChildValue(programElem, "Name") + " ("
                + DOM.GetChildValue(programElem, "Released") + ")";
        }

        #endregion

        #region Navigations

        /// <summary>
        /// Builds FOLDER/platform/program/Manual.txt. The program name goes through
        /// Downloader.GetValidFilePath; the platform name is used as it is.
        /// </summary>
        public string Program_GetManualPath()
        {
            return Application.FOLDER + "/" + platform + "/" + Downloader.GetValidFilePath(program) + "/Manual.txt";
        }

        /// <summary>
        /// Appends the Manual element's value to the page title when that element exists; otherwise
        /// returns the title alone.
        /// </summary>
        public string Program_GetManualTitle()
        {
            System.Xml.XmlElement xmlManual = DOM.GetChild(programElem, "Manual");
            if (xmlManual != null)
                return GetTitle() + " - " + DOM.GetValue(xmlManual);
            return GetTitle();
        }

        #endregion

        #region Favorites

        /// <summary>
        /// False only when the program is already a top favourite.
        /// </summary>
        public bool Program_IsFavorable()
        {
            return !Settings.Program_IsTopFavorite(platform, program);
        }

        /// <summary>
        /// Also sets updateOptions so the Options panel refreshes on the next Update_UI tick.
        /// </summary>
        public void Program_AddToFavorites()
        {
            Settings.Program_AddToFavorites(platform, program);
            this.updateOptions = true;
        }

        #endregion

        #region Status management

        /// <summary>
        /// Called when the window or page regains activation. OpenDebugWindow runs both before the
        /// check and at the end.
        /// </summary>
        public override void Activated()
        {
            this.deactivated = false;

            this.OpenDebugWindow();

            // With the debug window open and the surface inactive, only the surface is activated.
            // The method returns before the resume step, so a paused program stays paused.
            if (debugFrame != null && !debugFrame.IsClosed() && !xnaDevice.IsActive())
            {
                xnaDevice.Activate();
                return;
            }

            if (this.emulator.GetState() == Emulator.ProgramState.PAUSED)
            {
                this.emulator.SetState(Emulator.ProgramState.RUNNING);
            }

            xnaDevice.Activate();
            this.OpenDebugWindow();
        }

        /// <summary>
        /// Returns at once while the debug window is open, so switching to it keeps the program
        /// running. Otherwise it pauses a running program and deactivates the surface; deactivated
        /// is set only when the window is minimized.
        /// </summary>
        public override void Deactivated()
        {
            if (debugFrame != null && !debugFrame.IsClosed())
                return;

            if (Application.MainFrame.WindowState == WindowState.Minimized)
                this.deactivated = true;

            if (this.emulator.GetState() == Emulator.ProgramState.RUNNING)
            {
                this.emulator.SetState(Emulator.ProgramState.PAUSED);
            }

            xnaDevice.Deactivate();
        }

        /// <summary>
        /// Called when the page is navigated to. A paused program resumes, and the debug window is
        /// shown again if Exited hid it. The per-frame handler is hooked again.
        /// </summary>
        public override void Entered()
        {
            this.deactivated = false;

            this.OpenDebugWindow();

            if (this.emulator.GetState() == Emulator.ProgramState.PAUSED)
            {
                if (debugFrame != null && !debugFrame.IsClosed())
                    debugFrame.Show();

                this.emulator.SetState(Emulator.ProgramState.RUNNING);
            }

            CompositionTarget.Rendering += CompositionTarget_Rendering;
            xnaDevice.Activate();
        }

        /// <summary>
        /// Called when the page is navigated away from. It pauses a running program, hides the
        /// debug window, unhooks the frame handler and restores the arrow pointer that Update_UI
        /// may have hidden.
        /// </summary>
        public override void Exited()
        {
            // Marked deactivated only when no debug frame exists. The INITIALIZED callback reads
            // this flag to pause at once.
            if (this.debugFrame == null)
                this.deactivated = true;

            if (this.emulator.GetState() == Emulator.ProgramState.RUNNING)
            {
                if (this.debugFrame != null)
                    this.debugFrame.Hide();

                this.emulator.SetState(Emulator.ProgramState.PAUSED);
            }

            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            xnaDevice.Deactivate();

            if (Mouse.OverrideCursor != Cursors.Arrow)
                Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Final teardown: closes the debug window, unhooks the frame handler, and destroys the
        /// surface and the emulator.
        /// </summary>
        public override void Closed()
        {
            if (this.debugFrame != null)
                this.debugFrame.Close();

            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            xnaDevice.Destroy();
            this.emulator.Destroy();
        }

        #endregion Status management

        #region Emulator events

        /// <summary>
        /// Called for each emulator state entry. Calls on xnaDevice run directly; page controls are
        /// reached only through Dispatcher.BeginInvoke.
        /// </summary>
        public void Emulator_StateStarted(Emulator.ProgramState state)
        {
            switch (state)
            {
                case Emulator.ProgramState.CONFIRMATION:
                    // Shows the message only; the confirmation itself is answered by
                    // Emulator_ObjectClicked.
                    xnaDevice.SetMessage(Device.Message.CONFIRMATION);
                    break;
                case Emulator.ProgramState.DOWNLOADING:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowProgressDelegate(ShowProgress));
                    xnaDevice.SetMessage(Device.Message.DOWNLOADING);
                    break;
                case Emulator.ProgramState.INITIALIZING:
                    // Skipped while rebooting, so a restart shows no progress bar and no message.
                    if (!this.rebooting)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowProgressDelegate(ShowProgress));
                        xnaDevice.SetMessage(Device.Message.INITIALIZING);
                    }
                    break;
                case Emulator.ProgramState.ATTACH_DEBUGGER:
                    // No debug window opens while the page is left or the window is minimized.
                    if (this.deactivated)
                        break;
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OpenDebugWindow_Delegate(OpenDebugWindow));
                    break;
                case Emulator.ProgramState.READY:
                    // Sound is set up from the emulator's device once it reaches READY.
                    xnaDevice.sound.Initialize(emulator.device);
                    break;
                case Emulator.ProgramState.INITIALIZED:
                    if (!this.rebooting)
                    {
                        // On success the progress bar is hidden, the control bar is built, the
                        // message is cleared and the device screen is shown. Options refreshes on
                        // the next tick.
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress), false);
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new CreateDeviceOptionsDelegate(CreateDeviceOptions));

                        xnaDevice.SetMessage(Device.Message.NONE);
                        xnaDevice.SetContent(Device.Content.DEVICE_SCREEN);
                        this.updateOptions = true;

                        // A program that finishes starting while the page is left goes straight to
                        // PAUSED.
                        if (this.deactivated) this.emulator.SetState(Emulator.ProgramState.PAUSED);
                    }
                    else
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new CreateDeviceOptionsDelegate(CreateDeviceOptions));
                    break;
                case Emulator.ProgramState.RUNNING:
                    // Sound plays on each entry into RUNNING, paired with Pause on PAUSED. The
                    // first RUNNING after a restart also ends the reboot.
                    xnaDevice.sound.Play();
                    this.rebooting = false;
                    if (this.deactivated)
                        break;
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OpenDebugWindow_Delegate(OpenDebugWindow));
                    break;
                case Emulator.ProgramState.PAUSED:
                    xnaDevice.sound.Pause();
                    break;
                case Emulator.ProgramState.TERMINATED:
                    // Second half of Emulator_Restart. After Destroy, the old emulator reported
                    // TERMINATED, so a new one is built with true as its second argument and
                    // started on a new thread; the emulator field now points to it.
                    if (this.rebooting)
                    {
                        this.emulator = new Emulator(this, true);
                        Thread emuThread = new Thread(emulator.Run);
                        emuThread.Start();
                    }
                    break;
            }
        }

        /// <summary>
        /// A failure of DOWNLOADING or INITIALIZING leaves the progress bar showing (failure is
        /// true) and puts a failure message on the surface. Other states are ignored.
        /// </summary>
        public void Emulator_StateFailed(Emulator.ProgramState state)
        {
            switch (state)
            {
                case Emulator.ProgramState.DOWNLOADING:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress), true);
                    xnaDevice.SetMessage(Device.Message.DOWNLOAD_FAILED);
                    break;
                case Emulator.ProgramState.INITIALIZING:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideProgressDelegate(HideProgress), true);
                    xnaDevice.SetMessage(Device.Message.INITIALIZATION_FAILED);
                    break;
            }
        }

        public void Emulator_StateEnded(Emulator.ProgramState state)
        {
        }

        /// <summary>
        /// A click on the confirmation message confirms. Any other object is ignored, and obj must
        /// not be null because Equals is called on it.
        /// </summary>
        public void Emulator_ObjectClicked(object obj, System.Windows.Point pointOnObject)
        {
            if (obj.Equals(Device.Message.CONFIRMATION))
                emulator.SetState(Emulator.ProgramState.CONFIRMED);
        }

        #endregion

        #region Emulator methods

        public bool Emulator_IsRunning()
        {
            return emulator.state == Emulator.ProgramState.RUNNING;
        }

        public string Emulator_GetStatus()
        {
            return emulator.GetStatus();
        }

        public string Emulator_GetDeviceStatus()
        {
            return emulator.GetDeviceStatus();
        }

        public Emulators.Display Device_GetDisplay()
        {
            return emulator.GetDeviceDisplay();
        }

        public Emulators.Sound Device_GetSound()
        {
            return emulator.GetDeviceSound();
        }

        public bool Device_UsesMouse()
        {
            // True only for light-gun controllers; Update_UI then shows a crosshair.
            return emulator.device.controller.type == Controller.Type.LIGHTGUN;
        }

        public void Emulator_SaveState()
        {
            // An Options refresh is requested only when the save succeeds.
            if (!emulator.SaveState()) return;
            this.updateOptions = true;
        }

        public bool Emulator_HasSavedState()
        {
            return emulator.HasSavedState();
        }

        public void Emulator_LoadState()
        {
            // On success, sound is re-initialised from the loaded device.
            if (!emulator.LoadState()) return;
            xnaDevice.sound.Initialize(emulator.device);
        }

        /// <summary>
        /// Clears warp speed and pauses sound. It then closes and drops the debug window, so a new
        /// one can be made for the next emulator. Finally it destroys the emulator with rebooting
        /// set, and the TERMINATED callback starts the replacement.
        /// </summary>
        public void Emulator_Restart()
        {
            this.Options.ClearWarpSpeed();
            this.xnaDevice.sound.Pause();
            if (this.debugFrame != null)
            {
                this.debugFrame.Close();
                this.debugFrame = null;
            }
            this.rebooting = true;
            this.emulator.Destroy();
        }

        public void Emulator_SetWarpSpeed()
        {
            emulator.SetWarpSpeed();
        }

        public void Emulator_ClearWarpSpeed()
        {
            emulator.ClearWarpSpeed();
        }

        public bool Emulator_HasWarpSpeed()
        {
            return emulator.HasWarpSpeed();
        }

        /// <summary>
        /// Copies host input into the emulated device: four players' directions and buttons, a
        /// normalised mouse cursor, function-key shortcuts and the emulated keyboard. Returns early
        /// while rebooting or before the emulator has a device.
        /// </summary>
        public void Device_UpdateInputs()
        {
            if (this.rebooting)
                return;

            Emulators.Device device = emulator.device;
            if (device == null) return;

            int height, ypos;
            float zoom;
            bool cursorArea;

            for (int p = 0; p < 4; p++)
            {
                // Emulated player p reads host player i (1-based) for its key bindings and gamepad
                // i - 1.
                int i = p + 1;

                // A swapped value of 2 exchanges neighbours: p 0, 1, 2, 3 read i 2, 1, 4, 3. A
                // value of 4 reverses them to i 4, 3, 2, 1. Any other value keeps i = p + 1.
                if (device.controller.swapped == 2)
                    i = (p + 2) - ((p % 2) * 2);
                else if (device.controller.swapped == 4)
                    i = (3 - p) + 1;

                // Each direction or button counts as pressed when either its bound key or its
                // bound pad button for host player i is down.
                device.controller.player[p].left = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.LEFT, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.LEFT, i));
                device.controller.player[p].right = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.RIGHT, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.RIGHT, i));
                device.controller.player[p].up = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.UP, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.UP, i));
                device.controller.player[p].down = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.DOWN, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.DOWN, i));

                device.controller.player[p].button1 = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.BUTTON1, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.BUTTON1, i));
                device.controller.player[p].button2 = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.BUTTON2, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.BUTTON2, i));
                device.controller.player[p].button3 = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.BUTTON3, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.BUTTON3, i));
                device.controller.player[p].button4 = xnaDevice.input.IsKeyDown(Settings.Controls_GetKey(Controller.Command.BUTTON4, i)) ||
                    xnaDevice.input.IsGamePadButtonDown(i - 1, Settings.Controls_GetPad(Controller.Command.BUTTON4, i));
            }

            // Here height holds the horizontal extent of the image (the surface height times
            // aspectRatio), and ypos holds the left offset that centres it. For example, a
            // 1000×600 surface with aspectRatio 4/3 gives height 800 and ypos 100.
            height = (int)((float)xnaDevice.Height * device.display.aspectRatio);
            ypos = (xnaDevice.Width - height) / 2;
            zoom = Settings.Video_GetScreenSize();
            // A screen size of 0 maps the full surface width, with zoom 1.
            if (zoom == 0)
            {
                zoom = 1;
                height = xnaDevice.Width;
                ypos = 0;
            }

            cursorArea = true;

            // Maps mouse X to 0..1 across the image, then scales it about the centre by 1/zoom.
            // With height 800, ypos 100, zoom 1 and X = 500: (400/800 - 0.5)/1 + 0.5 = 0.5. With
            // zoom 2 and X = 700: (600/800 - 0.5)/2 + 0.5 = 0.625.
            device.controller.cursor.x_pos =
                (((float)(xnaDevice.input.MousePosition().X - ypos) / height) - 0.5f) / zoom + 0.5f;
            // An out-of-range value is clamped to the edge and marks the pointer as outside.
            if (device.controller.cursor.x_pos < 0)
            {
                device.controller.cursor.x_pos = 0;
                cursorArea = false;
            }
            else if (device.controller.cursor.x_pos > 1)
            {
                device.controller.cursor.x_pos = 1;
                cursorArea = false;
            }

            // Y uses the full surface height with the same centre scaling. For example, Y = 150 of
            // 600 at zoom 1 gives 0.25.
            device.controller.cursor.y_pos =
                (((float)xnaDevice.input.MousePosition().Y / xnaDevice.Height) - 0.5f) / zoom + 0.5f;
            if (device.controller.cursor.y_pos < 0)
            {
                device.controller.cursor.y_pos = 0;
                cursorArea = false;
            }
            else if (device.controller.cursor.y_pos > 1)
            {
                device.controller.cursor.y_pos = 1;
                cursorArea = false;
            }

            // The left mouse button counts only while both coordinates were in range.
            if (cursorArea)
                device.controller.cursor.button = xnaDevice.input.IsMouseKeyDown(XNA.Input.MouseButton.LEFT);
            else
                device.controller.cursor.button = false;

            // F1 or START on pad 0 drives option 1; F2 or BACK drives option 2. Each press and
            // release is mirrored on the status bar.
            if (xnaDevice.input.KeyPressed(Keys.F1) || xnaDevice.input.GamePadButtonPressed(0, XNA.Input.GamePadKeys.START))
            {
                device.OptionPressed(1);
                StatusBar.PressOption(1);
            }
            if (xnaDevice.input.KeyReleased(Keys.F1) || xnaDevice.input.GamePadButtonReleased(0, XNA.Input.GamePadKeys.START))
            {
                device.OptionReleased(1);
                StatusBar.ReleaseOption(1);
            }

            if (xnaDevice.input.KeyPressed(Keys.F2) || xnaDevice.input.GamePadButtonPressed(0, XNA.Input.GamePadKeys.BACK))
            {
                device.OptionPressed(2);
                StatusBar.PressOption(2);
            }
            if (xnaDevice.input.KeyReleased(Keys.F2) || xnaDevice.input.GamePadButtonReleased(0, XNA.Input.GamePadKeys.BACK))
            {
                device.OptionReleased(2);
                StatusBar.ReleaseOption(2);
            }

            // F3 to F5 work from the keyboard only.
            if (xnaDevice.input.KeyPressed(Keys.F3))
            {
                device.OptionPressed(3);
                StatusBar.PressOption(3);
            }
            if (xnaDevice.input.KeyReleased(Keys.F3))
            {
                device.OptionReleased(3);
                StatusBar.ReleaseOption(3);
            }
            if (xnaDevice.input.KeyPressed(Keys.F4))
            {
                device.OptionPressed(4);
                StatusBar.PressOption(4);
            }
            if (xnaDevice.input.KeyReleased(Keys.F4))
            {
                device.OptionReleased(4);
                StatusBar.ReleaseOption(4);
            }
            if (xnaDevice.input.KeyPressed(Keys.F5))
            {
                device.OptionPressed(5);
                StatusBar.PressOption(5);
            }
            if (xnaDevice.input.KeyReleased(Keys.F5))
            {
                device.OptionReleased(5);
                StatusBar.ReleaseOption(5);
            }

            // Volume changes when the key is released.
            if (xnaDevice.input.KeyReleased(Keys.F6)) StatusBar.Volume_Down();
            if (xnaDevice.input.KeyReleased(Keys.F7)) StatusBar.Volume_Up();

            // Reboot shows a pressed button on key press and runs its click on release, only while
            // the button is enabled.
            if (xnaDevice.input.KeyPressed(Keys.F8) && StatusBar.Reboot.IsEnabled)
                StatusBar.PressButton(StatusBar.Reboot);
            if (xnaDevice.input.KeyReleased(Keys.F8) && StatusBar.Reboot.IsEnabled)
            {
                StatusBar.ReleaseButton(StatusBar.Reboot);
                StatusBar.Reboot_Click(null, null);
            }

            // Ctrl is checked again on release, so the action taken follows the Ctrl state when F9
            // comes up: with Ctrl it is VideoSize, without it CRTMode.
            if (xnaDevice.input.KeyPressed(Keys.F9))
            {
                if ((xnaDevice.input.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl)) ||
                    (xnaDevice.input.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl)))
                {
                    StatusBar.PressButton(StatusBar.VideoSize);
                }
                else
                {
                    StatusBar.PressButton(StatusBar.CRTMode);
                }
            }
            if (xnaDevice.input.KeyReleased(Keys.F9))
            {
                if ((xnaDevice.input.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl)) ||
                    (xnaDevice.input.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl)))
                {
                    StatusBar.ReleaseButton(StatusBar.VideoSize);
                    StatusBar.VideoSize_Click(null, null);
                }
                else
                {
                    StatusBar.ReleaseButton(StatusBar.CRTMode);
                    StatusBar.CRTMode_Click(null, null);
                }
            }

            // F10 toggles the bars through Switch_UI on release.
            if (xnaDevice.input.KeyPressed(Keys.F10))
                StatusBar.PressButton(StatusBar.HideUI);
            if (xnaDevice.input.KeyReleased(Keys.F10))
            {
                StatusBar.ReleaseButton(StatusBar.HideUI);
                Switch_UI();
            }

            // F11 loads and F12 saves state on key press, only when the matching Options button is
            // enabled.
            if (xnaDevice.input.KeyPressed(Keys.F11) && Options.Load.IsEnabled)
                Options.Load_Click(null, null);
            if (xnaDevice.input.KeyPressed(Keys.F12) && Options.Save.IsEnabled)
                Options.Save_Click(null, null);

            // In keyList, index i is the emulated key passed to device.KeyPressed and
            // device.KeyReleased, and its value is the host scan code. Entries of zero are
            // skipped.
            if (device.keyboard != null)
            {
                for (int i = 0; i < device.keyboard.keyList.Length; i++)
                {
                    if (device.keyboard.keyList[i] != 0)
                    {
                        // Ignored scan codes are not read directly, but the bindings below can
                        // still drive them.
                        if (!device.keyboard.IsIgnored(device.keyboard.keyList[i]))
                        {
                            if (xnaDevice.input.ScanKeyPressed(device.keyboard.keyList[i]))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.ScanKeyReleased(device.keyboard.keyList[i]))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        // The emulated key bound to cursor left is also driven by the host Left
                        // arrow, or by player 1's LEFT pad binding on pad 0. The same pattern
                        // follows for right, up, down, right Ctrl (BUTTON1) and right Alt
                        // (BUTTON2).
                        if (device.keyboard.keyBindCursorLeft == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Left) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.LEFT, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Left) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.LEFT, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        if (device.keyboard.keyBindCursorRight == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Right) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.RIGHT, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Right) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.RIGHT, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        if (device.keyboard.keyBindCursorUp == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.UP, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Up) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.UP, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        if (device.keyboard.keyBindCursorDown == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.DOWN, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Down) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.DOWN, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        if (device.keyboard.keyBindRightCtrl == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.RightControl) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.BUTTON1, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.RightControl) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.BUTTON1, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }

                        if (device.keyboard.keyBindRightAlt == i)
                        {
                            if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.RightAlt) ||
                                xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.BUTTON2, 1)))
                            {
                                device.KeyPressed(i);
                            }
                            else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.RightAlt) ||
                                xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.BUTTON2, 1)))
                            {
                                device.KeyReleased(i);
                            }
                        }
                    }
                }

                // A binding value of 1000 or more selects a device option instead of a key,
                // computed as value - 1000 + 1. So 1000 is option 1 and 1002 is option 3.
                if (device.keyboard.keyBindCursorLeft >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Left) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.LEFT, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindCursorLeft - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Left) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.LEFT, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindCursorLeft - 1000 + 1);
                    }
                }

                if (device.keyboard.keyBindCursorRight >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Right) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.RIGHT, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindCursorRight - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Right) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.RIGHT, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindCursorRight - 1000 + 1);
                    }
                }

                if (device.keyboard.keyBindCursorUp >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.UP, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindCursorUp - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Up) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.UP, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindCursorUp - 1000 + 1);
                    }
                }

                if (device.keyboard.keyBindCursorDown >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.DOWN, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindCursorDown - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.Down) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.DOWN, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindCursorDown - 1000 + 1);
                    }
                }

                if (device.keyboard.keyBindRightCtrl >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.RightControl) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.BUTTON1, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindRightCtrl - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.RightControl) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.BUTTON1, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindRightCtrl - 1000 + 1);
                    }
                }

                if (device.keyboard.keyBindRightAlt >= 1000)
                {
                    if (xnaDevice.input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.RightAlt) ||
                        xnaDevice.input.GamePadButtonPressed(0, Settings.Controls_GetPad(Controller.Command.BUTTON2, 1)))
                    {
                        device.OptionPressed(device.keyboard.keyBindRightAlt - 1000 + 1);
                    }
                    else if (xnaDevice.input.KeyReleased(Microsoft.Xna.Framework.Input.Keys.RightAlt) ||
                        xnaDevice.input.GamePadButtonReleased(0, Settings.Controls_GetPad(Controller.Command.BUTTON2, 1)))
                    {
                        device.OptionReleased(device.keyboard.keyBindRightAlt - 1000 + 1);
                    }
                }
            }
        }

        #endregion
    }
}
