/*
 * Hosts the emulator inside an XNA drawing surface. Each Draw call times the frame, runs Update
 * for fades, input and sound, then renders the active content (a legal notice screen or the
 * emulated screen) along with an optional status message and debug overlays. Other code sets the
 * content and message through SetContent and SetMessage, and both reset the shared elapsed-time
 * counter that drives every fade and pulse. While drawing, each clickable item is recorded with
 * its screen rectangle in two parallel lists that are cleared every frame; the mouse press and
 * release handlers hit-test against them and report clicks to the owning Program page. The
 * emulated screen is copied into alternating textures, and frame timestamps kept in a rolling
 * window feed both the per-frame delta and the FPS overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Pantheon.Pages;
using Pantheon.Utils;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Pantheon.XNA
{
    /// <summary>
    /// Links the owning Program page to the XNA control: the page supplies the emulator display,
    /// sound and status text, and receives clicks and DrawFinished calls.
    /// </summary>
    public class Device : XNADeviceControl
    {
        /// <summary>
        /// Selects which full-screen layer Draw renders; with NONE only the black clear and any
        /// message are drawn.
        /// </summary>
        public enum Content
        {
            NONE,
            LEGAL_ISSUES,
            DEVICE_SCREEN
        }

        /// <summary>
        /// Status banner drawn over the content; in DisplayMessage each value picks a 40-pixel row
        /// of the Messages image.
        /// </summary>
        public enum Message
        {
            NONE,
            CONFIRMATION,
            DOWNLOADING,
            DOWNLOAD_FAILED,
            INITIALIZING,
            INITIALIZATION_FAILED,
            INITIALIZED
        }

        /// <summary>
        /// NONE lasts until the first Draw switches it to ACTIVE; INACTIVE still draws but skips
        /// emulator input and sound; DESTROYED draws nothing.
        /// </summary>
        public enum State {
            NONE,
            ACTIVE,
            INACTIVE,
            DESTROYED
        }
        public Program page;
        public Sound sound;
        public Input input;
        private Display display = new Display();

        protected State state;

        protected Content activeContent;
        protected Message activeMessage;

        /// <summary>
        /// Toggled by Ctrl+Shift+F and Ctrl+Shift+D in Draw; the first shows the status and FPS
        /// overlay, the second the device status panel.
        /// </summary>
        public bool consoleEnabled;
        public bool onlineEnabled;
        /// <summary>
        /// Brightness multiplier for the whole frame, reset to 1 at the start of each Update; when
        /// it is below 1, the Fade effect is applied after the sprite batch ends.
        /// </summary>
        protected float fadeColor = 1;
        /// <summary>
        /// Milliseconds since the last change through SetContent or SetMessage; every fade-in and
        /// the message pulse are timed from it.
        /// </summary>
        protected float elapsedMilliseconds = 0;
        protected Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// Shortest and longest frame times seen in the current window of just over one second.
        /// They start inverted (100 and 1), so the first positive frame time replaces both;
        /// minMaxEllapsedTime accumulates the window length.
        /// </summary>
        protected double minTime = 100, maxTime = 1, minMaxEllapsedTime;
        /// <summary>
        /// Rolling window of at most 100 stopwatch readings in seconds, one per drawn frame, oldest
        /// first.
        /// </summary>
        protected List<double> prevDrawTime = new List<double>();
        protected ContentManager content;
        protected Effect fadeEffect;
        protected Effect postProcessEffect;

        /// <summary>
        /// Parallel lists: the item at index a in drawnObjects was drawn into the rectangle at
        /// index a in drawnObjectsRect, so entries must be added in pairs. Both are rebuilt every
        /// frame.
        /// </summary>
        protected ArrayList drawnObjects = new ArrayList();
        protected ArrayList drawnObjectsRect = new ArrayList();
        /// <summary>
        /// Object under the cursor when the left button went down; it is compared with the object
        /// under the cursor on release.
        /// </summary>
        private object pressed;
        /// <summary>
        /// Two pairs of textures used in alternation: screenImg1/2 receive the surface that is not
        /// activeSurface, and screenImg3/4 receive activeSurface itself in debugger run mode.
        /// </summary>
        private Texture2D screenImg1;
        private Texture2D screenImg2;
        private Texture2D screenImg3;
        private Texture2D screenImg4;
        private Texture2D activeScreenImg;
        private Texture2D inactiveScreenImg;

        protected Texture2D legalIssuesImg;
        protected Texture2D messagesImg;
        /// <summary>
        /// -1 means the legal notice is drawn at full brightness; any other value is the
        /// milliseconds left of a 5000 ms fade to black, counted down in Update.
        /// </summary>
        private float legalIssuesFadeout = -1;
        /// <summary>
        /// Stays -1 until the INITIALIZED message sets it to 0.
        /// </summary>
        protected float initializationFadeout = -1;

        /// <summary>
        /// The Input and Sound helpers get a reference back to this control.
        /// </summary>
        public Device(Program page)
        {
            this.page = page;
            this.input = new Input(this);
            this.sound = new Sound(this);
        }

        public bool IsActive()
        {
            return state == State.ACTIVE;
        }

        public void Activate()
        {
            state = State.ACTIVE;
        }


        public void Deactivate()
        {
            state = State.INACTIVE;
        }

        /// <summary>
        /// Content paths are relative to the Graphics folder. The font and both effects are loaded
        /// once here, while the legal and message images load on first use.
        /// </summary>
        protected override void Initialize()
        {
            content = new ContentManager(Services, "Graphics");
            display.keepAspect = true;
            display.spriteBatch = new SpriteBatch(GraphicsDevice);
            display.font = content.Load<SpriteFont>("Arial");
            fadeEffect = content.Load<Effect>("Effects/Fade");
            postProcessEffect = content.Load<Effect>("Effects/PostProcess");
        }

        /// <summary>
        /// State is set first so that any later Draw takes the DESTROYED branch and renders
        /// nothing; sound is stopped before Dispose unloads the content manager.
        /// </summary>
        public void Destroy()
        {
            state = State.DESTROYED;
            this.sound.Destroy();
            Dispose(true);
        }

        /// <summary>
        /// Switching to a different content restarts the shared timer, so its fade-in plays from
        /// the start; setting the same content again leaves the timer running.
        /// </summary>
        public void SetContent(Content content)
        {
            if (activeContent == content)
            {
                return;
            }

            activeContent = content;
            elapsedMilliseconds = 0;
        }

        /// <summary>
        /// As in SetContent, repeating the current message is ignored, so pulses and fades are not
        /// restarted.
        /// </summary>
        public void SetMessage(Message message)
        {
            if (activeMessage == message)
            {
                return;
            }

            activeMessage = message;
            // Confirmation forces the legal notice to show by writing the field directly; the
            // timer reset at the end still restarts its fade-in.
            if (message.Equals(Message.CONFIRMATION))
            {
                activeContent = Content.LEGAL_ISSUES;
            }
            if (message.Equals(Message.DOWNLOADING))
            {
                // Starts the 5000 ms fade-out of the legal notice; Update counts it down and
                // DisplayLegalIssues turns it into a darker tint.
                legalIssuesFadeout = 5000;
            }
            if (message.Equals(Message.INITIALIZED))
            {
                initializationFadeout = 0;
            }
            elapsedMilliseconds = 0;
        }

        /// <summary>
        /// Walks from the last-drawn item back to the first, so where rectangles overlap, the item
        /// drawn on top wins; returns null when no rectangle contains the point.
        /// </summary>
        public object GetObjectAt(Point pos)
        {
            for (int a = drawnObjects.Count - 1; a >= 0; a--)
            {
                if (((Rectangle)drawnObjectsRect[a]).Contains(pos))
                {
                    return drawnObjects[a];
                }
            }
            return null;
        }

        /// <summary>
        /// Matches by reference, so the argument must be an instance taken from drawnObjects, such
        /// as a value returned by GetObjectAt. An enum value boxed elsewhere would not match and
        /// yields Rectangle.Empty.
        /// </summary>
        public Rectangle GetObjectBounds(object obj)
        {
            for (int a = 0; a < drawnObjects.Count; a++)
            {
                if (obj == drawnObjects[a])
                {
                    return ((Rectangle)drawnObjectsRect[a]);
                }
            }
            return Rectangle.Empty;
        }

        public override void MouseLeftKeyPressed()
        {
            // The Display maps the mouse position into the same coordinate space the rectangles
            // were recorded in.
            Point pos = display.GetPoint(input.MousePosition());
            pressed = GetObjectAt(pos);
        }

        /// <summary>
        /// Any key release while the legal notice is shown counts as accepting it; the page
        /// receives the CONFIRMATION message with a zero offset.
        /// </summary>
        public override void KeyReleased(Keys key)
        {
            if (activeContent == Content.LEGAL_ISSUES)
            {
                page.Emulator_ObjectClicked(Message.CONFIRMATION, new System.Windows.Point(0, 0));
            }
        }

        public override void MouseLeftKeyReleased()
        {
            Point pos = display.GetPoint(input.MousePosition());
            // A click is reported only if the button goes up over an item equal to the one it went
            // down on.
            if (pressed != null && pressed.Equals(GetObjectAt(pos)))
            {
                // The point passed on is relative to the item's top-left corner: for an item whose
                // bounds start at (200, 600), a release at (260, 620) gives (60, 20).
                page.Emulator_ObjectClicked(pressed, new System.Windows.Point(pos.X - GetObjectBounds(GetObjectAt(pos)).X, pos.Y - GetObjectBounds(GetObjectAt(pos)).Y));
            }
        }

        /// <summary>
        /// Gamepad button releases confirm the legal notice the same way keyboard releases do.
        /// </summary>
        public override void GamePadButtonReleased(int index, Input.GamePadKeys key)
        {
            if (activeContent == Content.LEGAL_ISSUES)
            {
                page.Emulator_ObjectClicked(Message.CONFIRMATION, new System.Windows.Point(0, 0));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the font, effects and images loaded through the content manager.
                content.Unload();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The parameter is this frame's delta, while this.elapsedMilliseconds is the time since
        /// the last content or message change; both names appear below and refer to different
        /// values.
        /// </summary>
        protected bool Update(float elapsedMilliseconds)
        {
            this.elapsedMilliseconds += elapsedMilliseconds;
            // Each branch may lower fadeColor again; without this reset, a finished fade would
            // stay dark.
            fadeColor = 1;

            switch (activeContent)
            {
                // With no content, only the initializing fade-out applies.
                case Content.NONE:
                    {
                        if (activeMessage == Message.INITIALIZING)
                        {
                            if (this.elapsedMilliseconds > 500)
                            {
                                // Starts fading out half a second after initialization begins: at
                                // 1000 ms fadeColor is 0.5, and at 1500 ms it reaches 0.
                                fadeColor = 1 - (this.elapsedMilliseconds - 500) / (1000);
                            }
                        }
                    }
                    break;
                // Legal notice: polls input so that key and button releases can confirm it, and
                // runs its fade-in, fade-out and countdowns.
                case Content.LEGAL_ISSUES:
                    {
                        // Polls input with this frame's delta; the device-screen branch polls with
                        // no argument.
                        input.Update((int)elapsedMilliseconds);
                        if (activeMessage == Message.CONFIRMATION)
                        {
                            if (this.elapsedMilliseconds < 1500)
                            {
                                // Fade-in over 1.5 s: at 750 ms fadeColor is 0.5.
                                fadeColor = this.elapsedMilliseconds / 1500;
                            }
                        }
                        if (activeMessage == Message.INITIALIZING)
                        {
                            if (this.elapsedMilliseconds > 500)
                            {
                                fadeColor = 1 - (this.elapsedMilliseconds - 500) / (1000);
                            }
                        }
                        // Counted down only while the legal notice is the active content, and
                        // clamped at 0 so the value used for the tint stays non-negative.
                        if (legalIssuesFadeout > 0)
                        {
                            legalIssuesFadeout -= elapsedMilliseconds;
                            if (legalIssuesFadeout < 0)
                            {
                                legalIssuesFadeout = 0;
                            }
                        }
                        if (initializationFadeout > 0)
                        {
                            initializationFadeout -= elapsedMilliseconds;
                            if (initializationFadeout < 0)
                            {
                                initializationFadeout = 0;
                            }
                        }
                    }
                    break;
                case Content.DEVICE_SCREEN:
                    {
                        // Fade-in over one second each time the emulated screen becomes the active
                        // content.
                        if (this.elapsedMilliseconds < 1000)
                        {
                            fadeColor = this.elapsedMilliseconds / 1000;
                        }
                        input.Update();
                        // Only an active control feeds input to the emulator and plays its sounds;
                        // an inactive one keeps drawing.
                        if (state == State.ACTIVE)
                        {
                            page.Device_UpdateInputs();
                            Emulators.Sound emuSound = page.Device_GetSound();
                            // When sound.Update returns false for the emulator's stop flag, the
                            // flag is cleared and queued wave files are taken from the front. A
                            // file that fails to play is dropped and the next one is tried; the
                            // loop stops after the first that starts.
                            if (emuSound != null && sound.Update(emuSound.waveFileStop) == false)
                            {
                                emuSound.waveFileStop = false;
                                while (emuSound.waveFiles.Count > 0)
                                {
                                    String path = emuSound.waveFiles[0];
                                    emuSound.waveFiles.RemoveAt(0);
                                    if (sound.PlaySound(path))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
            return true;
        }

        protected override void Draw()
        {
            // The first Draw only starts timing: it marks the control active, starts the stopwatch
            // and seeds the timestamp window with 0.
            switch (state)
            {
                case State.NONE:
                    {
                        state = State.ACTIVE;
                        stopWatch.Start();
                        prevDrawTime.Add(0);
                        GraphicsDevice.Clear(Color.Black);
                    }
                    break;
                case State.DESTROYED:
                    break;
                default:
                    {
                        // This local holds the delta measured for this frame, separate from the
                        // field of the same name.
                        double elapsedMilliseconds = 0;
                        // Appends the current time in seconds, dropping the oldest entry once 100
                        // are held.
                        if (prevDrawTime.Count < 100)
                        {
                            prevDrawTime.Add(stopWatch.ElapsedTicks / (double)Stopwatch.Frequency);
                        }
                        else
                        {
                            prevDrawTime.RemoveAt(0);
                            prevDrawTime.Add(stopWatch.ElapsedTicks / (double)Stopwatch.Frequency);
                        }
                        // A delta needs two real readings besides the seed, so the first frame
                        // after the seed gets 0 and Update sees no elapsed time.
                        if (prevDrawTime.Count > 2)
                        {
                            elapsedMilliseconds = (prevDrawTime[prevDrawTime.Count - 1] - prevDrawTime[prevDrawTime.Count - 2]) * 1000;
                        }
                        // Once more than one second of frames has passed, min and max restart.
                        // Only positive deltas update them, so a steady stream of 16.7 ms frames
                        // leaves both near 16.7.
                        minMaxEllapsedTime += elapsedMilliseconds;
                        if (minMaxEllapsedTime > 1000)
                        {
                            minMaxEllapsedTime = 0;
                            minTime = 100;
                            maxTime = 1;
                        }
                        if (elapsedMilliseconds > 0)
                        {
                            if (elapsedMilliseconds < minTime)
                            {
                                minTime = elapsedMilliseconds;
                            }
                            if (elapsedMilliseconds > maxTime)
                            {
                                maxTime = elapsedMilliseconds;
                            }
                        }

                        // Update runs before drawing so that the fade and input state used below
                        // belong to this frame.
                        Update((float)elapsedMilliseconds);

                        GraphicsDevice.Clear(Color.Black);
                        // The draw calls that follow rebuild the hit-test lists from scratch.
                        drawnObjects.Clear();
                        drawnObjectsRect.Clear();
                        display.width = GraphicsDevice.Viewport.Width;
                        display.height = GraphicsDevice.Viewport.Height;
                        // Layout works in a 1024 by 768 content space that the Display maps onto
                        // the viewport.
                        display.contentWidth = 1024;
                        display.contentHeight = 768;
                        display.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                        switch (activeContent)
                        {
                            case Content.LEGAL_ISSUES:
                                {
                                    DisplayLegalIssues();
                                }
                                break;
                            case Content.DEVICE_SCREEN:
                                {
                                    // Restart the batch with the point-filter sampler state for
                                    // the emulator screen. With Deferred sorting, sprites are
                                    // sent at End, using the sampler state the batch was begun with.
                                    display.spriteBatch.End();
                                    display.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                                    DisplayDeviceScreen();
                                    display.spriteBatch.End();
                                    // The optional post-process pass runs after the emulator
                                    // sprites are flushed, so it works on the finished screen
                                    // image.
                                    if (Settings.Video_GetLinearFiltering())
                                    {
                                        postProcessEffect.CurrentTechnique = postProcessEffect.Techniques["PostProcess"];
                                        postProcessEffect.Parameters["screenHeight"].SetValue(GraphicsDevice.PresentationParameters.BackBufferHeight);
                                        ApplyEffect(postProcessEffect);
                                    }

                                    // DisplayDeviceScreen changed contentWidth to the emulated
                                    // aspect ratio, so the 1024 by 768 space is restored and the
                                    // batch restarted with linear filtering for messages and
                                    // overlays.
                                    display.contentWidth = 1024;
                                    display.contentHeight = 768;
                                    display.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
                                }
                                break;
                        }
                        if (activeMessage != Message.NONE)
                        {
                            DisplayMessage();
                        }

                        // Ctrl+Shift+F toggles the status and FPS overlay, and Ctrl+Shift+D
                        // toggles the device status panel.
                        if (input.KeyPressed(Keys.F) && input.IsKeyDown(Keys.LeftControl) && input.IsKeyDown(Keys.LeftShift))
                        {
                            consoleEnabled = !consoleEnabled;
                        }
                        if (input.KeyPressed(Keys.D) && input.IsKeyDown(Keys.LeftControl) && input.IsKeyDown(Keys.LeftShift))
                        {
                            onlineEnabled = !onlineEnabled;
                        }
                        // Ctrl+Shift+P saves a screenshot through ScreenShoot.
                        if (input.IsKeyDown(Keys.P) && input.IsKeyDown(Keys.LeftControl) && input.IsKeyDown(Keys.LeftShift))
                        {
                            ScreenShoot();
                        }
                        if (consoleEnabled)
                        {
                            Display_EmulatorStatus();
                            Display_FPS();
                        }
                        if (onlineEnabled) {
                            Display_DeviceStatus();
                        }
                        // The fade is applied only after the batch has ended, so it covers
                        // everything drawn this frame.
                        display.spriteBatch.End();

                        if (fadeColor < 1)
                        {
                            fadeEffect.CurrentTechnique = fadeEffect.Techniques["Fade"];
                            // The value is squared, so darkening follows a curve: a fadeColor of
                            // 0.5 gives a fadeVal of 0.25.
                            fadeEffect.Parameters["fadeVal"].SetValue(fadeColor * fadeColor);
                            ApplyEffect(fadeEffect);
                        }

                        // Tells the page the frame is complete.
                        page.DrawFinished();
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws the emulator's frame centred in a space sized to its aspect ratio; nothing is
        /// drawn when the page returns no display.
        /// </summary>
        protected void DisplayDeviceScreen()
        {
            Emulators.Display emuDisplay = page.Device_GetDisplay();
            if (emuDisplay != null)
            {
                // The border colour fills the whole target; while paused, each channel is halved,
                // so (200, 100, 50) becomes (100, 50, 25).
                if (page.emulator.state != Emulator.ProgramState.PAUSED)
                {
                    GraphicsDevice.Clear(emuDisplay.borderColor);
                }
                else
                {
                    Color fadedBorderColor = new Color((byte)(emuDisplay.borderColor.R / 2), (byte)(emuDisplay.borderColor.G / 2), (byte)(emuDisplay.borderColor.B / 2));
                    GraphicsDevice.Clear(fadedBorderColor);
                }
                // Width follows the emulated aspect ratio: with contentHeight 768 and a ratio of
                // 4/3, it becomes 1024.
                display.contentWidth = (int)(display.contentHeight * emuDisplay.aspectRatio);

                // A screen size setting of 0 is treated as scale 1, and for an unrotated screen
                // the aspect is not kept; keepAspect is set back to true at the end.
                float size = Settings.Video_GetScreenSize();
                if (size == 0)
                {
                    size = 1;
                    if (emuDisplay.rotation == 0)
                    {
                        display.keepAspect = false;
                    }
                }
                // All four textures are recreated when the emulated resolution changes or the
                // first one has been disposed. After that, each pair alternates every frame, so
                // the texture filled now is not the one drawn in the previous frame.
                if (screenImg1 == null || screenImg1.Width != emuDisplay.width || screenImg1.Height != emuDisplay.height || screenImg1.IsDisposed)
                {
                    screenImg1 = new Texture2D(GraphicsDevice, emuDisplay.width, emuDisplay.height, false, SurfaceFormat.Color);
                    screenImg2 = new Texture2D(GraphicsDevice, emuDisplay.width, emuDisplay.height, false, SurfaceFormat.Color);
                    screenImg3 = new Texture2D(GraphicsDevice, emuDisplay.width, emuDisplay.height, false, SurfaceFormat.Color);
                    screenImg4 = new Texture2D(GraphicsDevice, emuDisplay.width, emuDisplay.height, false, SurfaceFormat.Color);
                    activeScreenImg = screenImg2;
                    inactiveScreenImg = screenImg4;
                }
                activeScreenImg = (activeScreenImg == screenImg1 ? screenImg2 : screenImg1);
                // Copies whichever surface is not activeSurface into the texture.
                activeScreenImg.SetData(emuDisplay.activeSurface == emuDisplay.primarySurface ? emuDisplay.secondarySurface : emuDisplay.primarySurface);
                // In debugger run mode, the frame from the other surface is drawn grey,
                // MarkCurrentPosition is called, and the contents of activeSurface are then drawn
                // over it in white.
                if (page.emulator.debugger != null && page.emulator.debugger.state == Debugger.State.RUN_MODE)
                {
                    if (emuDisplay.rotation == 0)
                    {
                        display.DrawImage(activeScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * size, display.contentHeight * size), Color.Gray);
                    }
                    else
                    {
                        // Rotated by a quarter turn: rotation 1 turns by -π/2, any other value by
                        // +π/2. With contentWidth 1024 and contentHeight 768, the size before
                        // scaling is 768 by 720 (768·768/1024 = 576, then ·5/4).
                        display.DrawImage(activeScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * display.contentHeight / display.contentWidth * size, display.contentHeight * display.contentHeight / display.contentWidth * 5/4 * size), (emuDisplay.rotation == 1 ? (float)-Math.PI / 2 : (float)Math.PI / 2), Color.Gray);
                    }
                    emuDisplay.MarkCurrentPosition();
                    inactiveScreenImg = (inactiveScreenImg == screenImg3 ? screenImg4 : screenImg3);
                    inactiveScreenImg.SetData(emuDisplay.activeSurface);
                    if (emuDisplay.rotation == 0)
                    {
                        display.DrawImage(inactiveScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * size, display.contentHeight * size), Color.White);
                    }
                    else
                    {
                        display.DrawImage(inactiveScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * display.contentHeight / display.contentWidth * size, display.contentHeight * display.contentHeight / display.contentWidth * 5 / 4 * size), (emuDisplay.rotation == 1 ? (float)-Math.PI / 2 : (float)Math.PI / 2), Color.White);
                    }
                }
                else
                {
                    if (emuDisplay.rotation == 0)
                    {
                        display.DrawImage(activeScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * size, display.contentHeight * size), page.emulator.state != Emulator.ProgramState.PAUSED ? Color.White : Color.Gray);
                    }
                    else
                    {
                        display.DrawImage(activeScreenImg, new Centered(display.contentWidth / 2, display.contentHeight / 2),
                            new Vector2(display.contentWidth * display.contentHeight / display.contentWidth * size, display.contentHeight * display.contentHeight / display.contentWidth * 5 / 4 * size), 
                            (emuDisplay.rotation == 1 ? (float)-Math.PI / 2 : (float)Math.PI / 2), page.emulator.state != Emulator.ProgramState.PAUSED ? Color.White : Color.Gray);
                    }
                }
                // Restores the default that the size-0 case may have turned off.
                display.keepAspect = true;
            }
        }

        /// <summary>
        /// Copies the surface that is not activeSurface into a new texture and writes it as
        /// ScreenShot.png in the working directory; File.Create replaces an existing file of that
        /// name, so each shot overwrites the last.
        /// </summary>
        public void ScreenShoot()
        {
            Emulators.Display emuDisplay = page.Device_GetDisplay();
            if (emuDisplay != null) {
                Texture2D screenImg = new Texture2D(GraphicsDevice, emuDisplay.width, emuDisplay.height, false, SurfaceFormat.Color);
                screenImg.SetData(emuDisplay.activeSurface == emuDisplay.primarySurface ? emuDisplay.secondarySurface : emuDisplay.primarySurface);
                using (System.IO.Stream file = System.IO.File.Create("ScreenShot.png"))
                    screenImg.SaveAsPng(file, emuDisplay.width, emuDisplay.height);
            }
        }

        /// <summary>
        /// Registers the whole notice as one clickable item. While legalIssuesFadeout runs, each
        /// colour channel is fadeout/5000·255: 2500 ms left gives 127, and 0 gives black.
        /// </summary>
        protected void DisplayLegalIssues()
        {
            if (legalIssuesImg == null)
            {
                legalIssuesImg = content.Load<Texture2D>("Images/LegalIssues");
            }
            drawnObjects.Add(Content.LEGAL_ISSUES);
            drawnObjectsRect.Add(display.GetRectangle(display.DrawImage(legalIssuesImg, new Centered(display.contentWidth / 2, display.contentHeight / 2), 
            legalIssuesFadeout == -1 ? Color.White : new Color((byte)(legalIssuesFadeout / 5000 * 255), (byte)(legalIssuesFadeout / 5000 * 255), (byte)(legalIssuesFadeout / 5000 * 255)))));
        }

        /// <summary>
        /// Each message is a 40-pixel row of the Messages image, chosen by its y offset, drawn
        /// centred at y 660 in content space and registered as clickable.
        /// </summary>
        protected void DisplayMessage()
        {
            if (messagesImg == null)
            {
                messagesImg = content.Load<Texture2D>("Images/Messages");
            }
            Rectangle rect = Rectangle.Empty;
            // The default tint is green; the failure messages switch to red.
            Color color = new Color(0, 255, 64);
            switch (activeMessage)
            {
                case Message.CONFIRMATION:
                    {
                        drawnObjects.Add(Message.CONFIRMATION);
                        rect = new Rectangle(0, 0, messagesImg.Width, 40);
                        // Pulses the alpha on a two-second cycle timed from when the message was
                        // set: at 0 ms, 250 is subtracted, leaving 5; at 1000 ms nothing is
                        // subtracted, leaving 255.
                        color.A -= (byte)(Math.Abs(1000 - ((int)elapsedMilliseconds % 2000)) / 4);
                        break;
                    }
                case Message.DOWNLOADING:
                    {
                        drawnObjects.Add(Message.DOWNLOADING);
                        rect = new Rectangle(0, 40, messagesImg.Width, 40);
                    }
                    break;
                case Message.DOWNLOAD_FAILED:
                    {
                        drawnObjects.Add(Message.DOWNLOAD_FAILED);
                        rect = new Rectangle(0, 80, messagesImg.Width, 40);
                        color = new Color(255, 0, 0);
                        color.A -= (byte)(Math.Abs(1000 - ((int)elapsedMilliseconds % 2000)) / 4);
                    }
                    break;
                case Message.INITIALIZING:
                    {
                        drawnObjects.Add(Message.INITIALIZING);
                        rect = new Rectangle(0, 120, messagesImg.Width, 40);
                    }
                    break;
                case Message.INITIALIZATION_FAILED:
                    {
                        drawnObjects.Add(Message.INITIALIZATION_FAILED);
                        rect = new Rectangle(0, 160, messagesImg.Width, 40);
                        color = new Color(255, 0, 0);
                        color.A -= (byte)(Math.Abs(1000 - ((int)elapsedMilliseconds % 2000)) / 4);
                    }
                    break;
                case Message.INITIALIZED:
                    {
                        drawnObjects.Add(Message.INITIALIZED);
                        // Reuses the row of the INITIALIZING message.
                        rect = new Rectangle(0, 120, messagesImg.Width, 40);
                        if (initializationFadeout != -1)
                        {
                            color = new Color((byte)(initializationFadeout / (float)0 * color.R), (byte)(initializationFadeout / (float)0 * color.G), (byte)(initializationFadeout / (float)0 * color.B));
                        }
                    }
                    break;
            }
            // Every listed message sets a rectangle, so each object added above gets its matching
            // rectangle and the two lists stay the same length.
            if (rect != Rectangle.Empty)
            {
                this.drawnObjectsRect.Add(display.GetRectangle(display.DrawImage(messagesImg, new Centered(display.contentWidth / 2, 660f), rect, color)));
            }
        }


        /// <summary>
        /// Drawn twice: first in black one pixel right and down as a shadow, then in white on top.
        /// </summary>
        protected void Display_EmulatorStatus()
        {
            display.DrawString(page.Emulator_GetStatus(), new TopLeft(3, 4), .65f, Color.Black);
            display.DrawString(page.Emulator_GetStatus(), new TopLeft(2, 3), .65f, Color.White);
        }

        /// <summary>
        /// fps averages the last 10 frame intervals: 10 intervals in 0.1667 s give 59.99, and
        /// adding .4 before truncating makes 60.
        /// </summary>
        protected void Display_FPS()
        {
            int fps = 0;
            if (prevDrawTime.Count > 10)
            {
                fps = (int)(10 / (prevDrawTime[prevDrawTime.Count - 1] - prevDrawTime[prevDrawTime.Count - 11]) + .4);
            }
            int fpsMin = 0;
            // Once the window is full, the 99 intervals between the oldest and newest readings
            // give a longer-run average.
            if (prevDrawTime.Count == 100)
            {
                fpsMin = (int)(99 / (prevDrawTime[prevDrawTime.Count - 1] - prevDrawTime[0]) + .4);
            }
            // The format pads to three digits, so 60 becomes 060. The bracket shows the slowest
            // and fastest rates in the current window: a 20 ms max gives 050, and a 10 ms min
            // gives 100.
            String s = fps.ToString("###000") + " / " + fpsMin.ToString("###000") + " (" + (1000 / maxTime).ToString("###000") + "-" + (1000 / minTime).ToString("###000") + ")";
            display.DrawString(s, new TopLeft(3, 24), .65f, Color.Black);
            display.DrawString(s, new TopLeft(2, 23), .65f, Color.White);
        }
        

        /// <summary>
        /// Draws a panel of status lines from the page, returning early when there are none.
        /// keepAspect is turned off so the box spans the content area, then restored at the end.
        /// </summary>
        protected void Display_DeviceStatus()
        {
            String dStatus = page.Emulator_GetDeviceStatus();
            if (dStatus == null)
            {
                return;
            }
            bool bak = display.keepAspect;
            display.keepAspect = false;
            display.DrawBox(new TopLeft(50, 50), new Vector2(display.contentWidth - 100, display.contentHeight - 100), new Color(0, 0, 0, 150));
            int y = 80;
            // Each line takes 20 units of height starting at y 80; lines without a known prefix
            // still use up a row.
            foreach (String line in Utils.Text.SplitString(dStatus, "\n"))
            {
                String line2 = line;
                // TEXT: lines hold tab-separated columns spread evenly across the viewport width
                // less 100, starting at x 80; a column ending in [!!!] is drawn red with the
                // marker removed.
                if (line2.StartsWith("TEXT:"))
                {
                    line2 = line2.Substring(5);
                    String[] parts = Utils.Text.SplitString(line2, "\t");
                    int x = 80;
                    for (int a = 0; a < parts.Length; a++)
                    {
                        bool isRed = false;
                        if (parts[a].EndsWith("[!!!]"))
                        {
                            isRed = true;
                            parts[a] = parts[a].Substring(0, parts[a].IndexOf("[!!!]"));
                        }
                        display.DrawString(parts[a], new TopLeft(x + 1, y + 1), .65f, Color.Black);
                        display.DrawString(parts[a], new TopLeft(x, y), .65f, isRed ? Color.Red : Color.White);
                        x += (display.width - 100) / parts.Length;
                    }
                }
                // BAR: lines hold tab-separated numbers parsed with the invariant culture. Each is
                // drawn as 1 + value·20 bars, truncated, shading from red toward green: for 0.5
                // the count is 10, giving 11 bars in (155, 100, 0).
                if (line2.StartsWith("BAR:"))
                {
                    line2 = line2.Substring(4);
                    String[] parts = Utils.Text.SplitString(line2, "\t");
                    int x = 80;
                    for (int a = 0; a < parts.Length; a++)
                    {
                        int num = (int)(double.Parse(parts[a], System.Globalization.CultureInfo.InvariantCulture) * 20);
                        String s = "|";
                        for (int b = 0; b < num; b++)
                        {
                            s += "|";
                        }
                        display.DrawString(s, new TopLeft(x + 1, y + 1), .65f, Color.Black);
                        display.DrawString(s, new TopLeft(x, y), .65f, new Color(255 - 10 * num, num * 10, 0));
                        x += (display.width - 100) / parts.Length;
                    }
                }
                y += 20;
            }
            display.keepAspect = bak;
        }
    }
}
