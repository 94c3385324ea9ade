/*
 * Runs one program on a game thread. The steps are: optional user confirmation and download of the
 * ROM and a manual, creation of the platform Device, initialization with ROM bytes or a folder
 * path, then a frame loop paced to the device's FRAME_TIME_MS. Other threads steer it through
 * shared fields. Destroy and the page change state, warpSpeed turns pacing off, and SaveState or
 * LoadState post a snapshot request that the loop fulfils between frames while the caller
 * busy-waits. SetState restarts one Stopwatch that pads startup states to minimum times and drives
 * GetProgress. Ring buffers over the last 100 frames feed the CPU and sound figures in GetStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using Pantheon.Utils;

/* *
 * The emulator that hosts the device.
 */
namespace Pantheon.Emulators
{
    public class Emulator
    {
        /* *
         * The device as it is controlled by the game thread.
         */
        public Device device = null;
        public Debugger debugger = null;

        /* *
         * The state of the emulator.
         */
        public enum ProgramState
        {
            /// <summary>
            /// Run moves through these states roughly in order. It waits for CONFIRMED and reacts
            /// to TERMINATING, and it never sets either itself; Destroy sets TERMINATING.
            /// </summary>
            CONFIRMATION, CONFIRMED, DOWNLOADING, INITIALIZING, READY, INITIALIZED, ATTACH_DEBUGGER, RUNNING, PAUSED, TERMINATING, TERMINATED
        };

        /* *
         * Minimal and fixed time value for each state.
         */
        public const int DOWNLOADING_STATE_TIME = 5000;
        /// <summary>
        /// Minimum times in milliseconds. Run sleeps so that a startup with downloads stays in
        /// DOWNLOADING for at least 5000 ms, and so that initializing lasts at least 1500 ms unless
        /// rebooting.
        /// </summary>
        public const int INITIALIZING_STATE_TIME = 1500;
        public const int INITIALIZED_STATE_TIME = 0;

        /* *
         * The connection to the main page in WPF GUI.
         */
        public ProgramState state = ProgramState.DOWNLOADING;
        public Pantheon.Pages.Program page = null;
        /// <summary>
        /// When true, Run skips the confirmation and download checks and the initializing pad.
        /// </summary>
        private bool reboot = false;
        /// <summary>
        /// Set once any ROM or manual download has started. It enables the 5000 ms pad and changes
        /// how GetProgress splits the progress bar.
        /// </summary>
        private bool downloading = false;
        private bool warpSpeed = false;
        /// <summary>
        /// Pacing balance in milliseconds. Each frame adds the unused frame budget, and each sleep
        /// subtracts the time actually slept.
        /// </summary>
        private double sleepTime = 0d;

        /* *
         * CPU measurement data.
         */
        public const int MEASUREMENT_STATES = 100;
        /// <summary>
        /// Ring buffers indexed by measurementPos, which wraps at MEASUREMENT_STATES. They hold
        /// each frame's work time as a fraction of the frame budget and its count of sound events.
        /// </summary>
        private double[] cpuConsumption = new double[MEASUREMENT_STATES];
        private int[] soundEvents = new int[MEASUREMENT_STATES];
        private int measurementPos = 0;
        /// <summary>
        /// Started when RUNNING begins. GetStatus shows its whole seconds as wall-clock running
        /// time.
        /// </summary>
        private System.Diagnostics.Stopwatch controlTimer = new System.Diagnostics.Stopwatch();

        /* *
         * Timers for state measurements.
         */
        protected Stopwatch timer = null;
        /// <summary>
        /// Set by SetState to how long the state just left had been active.
        /// </summary>
        protected int prevStateTime = 0;

        /* *
         * Mutex for save/load status.
         */
        private int loadSaveMutex = 0;
        /// <summary>
        /// Each request and result pair hands a snapshot between the caller and the game thread.
        /// The caller sets saveState or loadState and waits for the loop to fill savedState or
        /// loadedState. loadSaveMutex is a frame countdown, set to 60 per request, that blocks new
        /// saves and loads until the loop has counted it down.
        /// </summary>
        private Snapshot saveState = null;
        private Snapshot savedState = null;
        private Snapshot loadState = null;
        private Snapshot loadedState = null;

        /* *
         * Construction.
         */
        public Emulator(Pantheon.Pages.Program page, bool reboot)
        {
            // Only stores the page and the reboot flag. The work happens in Run on the game
            // thread.
            this.page = page;
            this.reboot = reboot;
        }

        /* *
         * The game thread event that runs the game data.
         * Simulated frame by frame. Then the host renders.
         */
        public void Run()
        {
            // Fixes culture-dependent parsing and formatting on this thread to en-US.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
            /* *
             * Confirmation.
             */
            XmlElement downloadElem = DOM.GetChild(page.programElem, "Download");
            // Either element may be absent. Without Download no ROM file is checked or loaded, and
            // without Manual no manual is fetched.
            XmlElement manualElem = DOM.GetChild(page.programElem, "Manual");
            if (!reboot)
            {
                if (downloadElem != null)
                {
                    // With dest="*", presence is checked on the first name in the comma-separated
                    // files list. For example, files="a.bin,b.bin" checks platform/program/a.bin.
                    // Otherwise the dest file itself is checked.
                    bool init = DOM.GetAttributeValue(downloadElem, "dest").Equals("*") ? Downloader.FileExist(page.platform + "/" + page.program + "/" + Pantheon.Utils.Text.SplitString(DOM.GetAttributeValue(downloadElem, "files"), ",")[0]) : Downloader.FileExist(page.platform + "/" + page.program + "/" + DOM.GetAttributeValue(downloadElem, "dest"));
                    if (!init)
                    {
                        downloading = true;
                        SetState(ProgramState.CONFIRMATION);
                        // Polls every 100 ms until another thread sets CONFIRMED. TERMINATING ends
                        // Run at once.
                        while (state != ProgramState.CONFIRMED)
                        {
                            Thread.Sleep(100);
                            if (state == ProgramState.TERMINATING)
                            {
                                SetState(ProgramState.TERMINATED);
                                return;
                            }
                        }
                        /* *
                         * Download.
                         */
                        SetState(ProgramState.DOWNLOADING);
                        // Downloads the Download element and then each following sibling, cast to
                        // XmlElement, for as long as the element just handled has a "next"
                        // attribute.
                        for (XmlElement downloadSubElem = downloadElem; ; downloadSubElem = (XmlElement)downloadSubElem.NextSibling)
                        {
                            if (!Downloader.Download_ROM(DOM.GetValue(downloadSubElem), page.platform + "/" + page.program, DOM.GetAttributeValue(downloadSubElem, "package"), DOM.GetAttributeValue(downloadSubElem, "src"), DOM.GetAttributeValue(downloadSubElem, "dest"), DOM.HasAttribute(downloadSubElem, "decompress"), DOM.HasAttribute(downloadSubElem, "fix")))
                            {
                                // A failed download reports the current state to the page and
                                // returns without setting TERMINATED.
                                page.Emulator_StateFailed(state);
                                return;
                            }
                            if (!DOM.HasAttribute(downloadSubElem, "next")) break;
                        }
                        if (state == ProgramState.TERMINATING)
                        {
                            SetState(ProgramState.TERMINATED);
                            return;
                        }
                    }
                }
                if (manualElem != null)
                {
                    // The manual is fetched only when its file is not already on disk.
                    if (!System.IO.File.Exists(page.Program_GetManualPath()))
                    {
                        downloading = true;
                        // If the ROM download already put the emulator in DOWNLOADING, the timer
                        // is left running, so the 5000 ms pad counts both downloads together.
                        if (state != ProgramState.DOWNLOADING || timer == null)
                        {
                            SetState(ProgramState.DOWNLOADING);
                        }
                        // With a src attribute the manual is downloaded like a ROM into
                        // Manual.txt, then trimmed between start and end if either is given, with
                        // maxLen -1 when absent. Without src, Download_Manual is given the
                        // element's value.
                        if (DOM.HasAttribute(manualElem, "src"))
                        {
                            if (Downloader.Download_ROM(DOM.GetValue(manualElem), page.platform + "/" + page.program, DOM.GetAttributeValue(manualElem, "package"), DOM.GetAttributeValue(manualElem, "src"), "Manual.txt", DOM.HasAttribute(manualElem, "decompress"), DOM.HasAttribute(manualElem, "fix")))
                            {
                                if (DOM.HasAttribute(manualElem, "start") || DOM.HasAttribute(manualElem, "end"))
                                {
                                    Downloader.Extract_Manual(page.platform + "/" + page.program + "/" + "Manual.txt", DOM.GetAttributeValue(manualElem, "start"), DOM.GetAttributeValue(manualElem, "end"), DOM.HasAttribute(manualElem, "maxLen") ? DOM.GetAttributeInt(manualElem, "maxLen") : -1);
                                }
                            }
                        }
                        else
                        {
                            Downloader.Download_Manual(DOM.GetValue(manualElem), page.platform + "/" + page.program, DOM.GetAttributeValue(manualElem, "start"), DOM.GetAttributeValue(manualElem, "end"), DOM.HasAttribute(manualElem, "maxLen") ? DOM.GetAttributeInt(manualElem, "maxLen") : -1);
                        }
                        if (state == ProgramState.TERMINATING)
                        {
                            SetState(ProgramState.TERMINATED);
                            return;
                        }
                    }
                }
                // Pads the downloading phase to its minimum. For example, downloads that took 1200
                // ms are followed by a 3800 ms sleep.
                if (downloading && ActiveStateTime() < DOWNLOADING_STATE_TIME) System.Threading.Thread.Sleep(DOWNLOADING_STATE_TIME - ActiveStateTime());
            }
            SetState(ProgramState.INITIALIZING);
            // The platform name chooses the Device subclass. See CreateDevice.
            device = CreateDevice(page.platform, page.programElem);
            /* *
             * ROM data.
             */
            byte[] programROM = null;
            // With a files attribute, the first listed file is loaded from offset 0. Otherwise the
            // dest file is loaded from the optional offset attribute, defaulting to 0. When dest
            // is "*" and there is no files attribute, nothing is loaded and programROM stays null.
            if (downloadElem != null)
            {
                if (!DOM.GetAttributeValue(downloadElem, "dest").Equals("*") || DOM.HasAttribute(downloadElem, "files"))
                {
                    if (DOM.HasAttribute(downloadElem, "files"))
                    {
                        programROM = Downloader.Load(page.platform + "/" + page.program + "/" + Pantheon.Utils.Text.SplitString(DOM.GetAttributeValue(downloadElem, "files"), ",")[0], 0);
                    }
                    else
                    {
                        programROM = Downloader.Load(page.platform + "/" + page.program + "/" + DOM.GetAttributeValue(downloadElem, "dest"), DOM.HasAttribute(downloadElem, "offset") ? DOM.GetAttributeInt(downloadElem, "offset") : 0);
                    }
                    // A null result from Downloader.Load counts as a failure of the INITIALIZING
                    // state.
                    if (programROM == null)
                    {
                        page.Emulator_StateFailed(state);
                        return;
                    }
                }
            }
            // A System child always selects the byte overload, even when programROM is null
            // because there is no Download element.
            if (DOM.HasChild(page.programElem, "System"))
            {
                if (!device.Initialize(programROM))
                {
                    page.Emulator_StateFailed(state);
                    return;
                }
            }
            else
            {
                if (downloadElem != null && (!DOM.GetAttributeValue(downloadElem, "dest").Equals("*") || DOM.HasAttribute(downloadElem, "files")))
                {
                    if (!device.Initialize(programROM))
                    {
                        page.Emulator_StateFailed(state);
                        return;
                    }
                }
                else
                {
                    // Without loadable ROM bytes, the device gets the program's folder under the
                    // application folder instead.
                    if (!device.Initialize(Pantheon.Application.FOLDER + "/" + Downloader.GetValidFilePath(page.platform + "/" + page.program)))
                    {
                        page.Emulator_StateFailed(state);
                        return;
                    }
                }
            }
            // SetState does not restart the timer for READY, so the pad below counts INITIALIZING
            // and READY together.
            if (state != ProgramState.TERMINATING) SetState(ProgramState.READY);
            // Pads initialization to 1500 ms. For example, after 400 ms of work it sleeps 1100 ms.
            // A reboot skips the pad.
            if (!reboot && ActiveStateTime() < INITIALIZING_STATE_TIME)
            {
                System.Threading.Thread.Sleep(INITIALIZING_STATE_TIME - ActiveStateTime());
            }
            if (state == ProgramState.TERMINATING)
            {
                SetState(ProgramState.TERMINATED);
                return;
            }
            // Another thread may switch the state to PAUSED after this point, and the loop below
            // holds the thread until that pause ends.
            SetState(ProgramState.INITIALIZED);
            /* *
             * Wait while paused.
             */
            while (state == ProgramState.PAUSED)
            {
                System.Threading.Thread.Sleep(10);
            }
            if (state == ProgramState.TERMINATING)
            {
                SetState(ProgramState.TERMINATED);
                return;
            }
            SetState(ProgramState.RUNNING);
            // From here on, the timer is reset each frame to measure the frame's work, so
            // ActiveStateTime reports time within the current frame.
            controlTimer.Start();
            /* *
            * The loop with the new frame coming in.
            */
            while (state == ProgramState.RUNNING || state == ProgramState.PAUSED)
            {
                /* *
                 * Save/Load update.
                 */
                if (loadSaveMutex > 0) loadSaveMutex--;
                /* *
                 * Paused state.
                 */
                if (state == ProgramState.PAUSED)
                {
                    // While paused, each 10 ms pass still counts loadSaveMutex down, but no frame
                    // runs and no measurement is recorded.
                    Thread.Sleep(10);
                    continue;
                }
                /* Timing is all in here */
                timer.Reset();
                timer.Start();
                // Update always comes before Run within a frame.
                device.Update();
                if (!device.Run())
                {
                    page.Emulator_StateFailed(state);
                    break;
                }
                // Stops when another thread changed the state during the frame, for example
                // Destroy setting TERMINATING.
                if (state != ProgramState.RUNNING && state != ProgramState.PAUSED) break;
                double ms = timer.Elapsed.TotalMilliseconds;
                if (!warpSpeed)
                {
                    // Adds the unused frame budget. For example, with FRAME_TIME_MS 20 and 12 ms
                    // of work, sleepTime grows by 8. With warp speed nothing is added, so sleeping
                    // stops once the balance is used up.
                    sleepTime += device.FRAME_TIME_MS - ms;
                }
                // Stores this frame's work as a fraction of its budget. The example above stores
                // 12 / 20 = 0.6.
                cpuConsumption[measurementPos] = ms / device.FRAME_TIME_MS;
                // The static sound event counter is read and cleared every frame, so each entry
                // holds one frame's events.
                soundEvents[measurementPos] = SoundChannel.soundEventCounter;
                SoundChannel.soundEventCounter = 0;
                if (++measurementPos == MEASUREMENT_STATES)
                {
                    measurementPos = 0;
                }
                // Sleeps only when more than 1 ms is owed, and only whole milliseconds, because of
                // the int cast.
                if (sleepTime > 1) System.Threading.Thread.Sleep((int)sleepTime);
                // Elapsed time minus the work time gives the time actually slept. Oversleeping
                // makes the balance negative, which shortens later sleeps. For example, owing 8.4
                // ms and sleeping 9.1 ms leaves -0.7.
                ms = timer.Elapsed.TotalMilliseconds - ms;
                sleepTime -= ms;
                // Snapshots are taken and applied only between frames on this thread. Setting
                // savedState or loadedState releases the caller waiting in SaveState or LoadState.
                if (saveState != null)
                {
                    device.GetSnapshot(saveState);
                    savedState = saveState;
                    saveState = null;
                }
                if (loadState != null)
                {
                    device.SetSnapshot(loadState);
                    loadedState = loadState;
                    loadState = null;
                }
            }            
            // Reached when the state leaves RUNNING and PAUSED or when Run fails.
            device.Terminate();
            SetState(ProgramState.TERMINATED);
        }

        /* *
         * The machine for a platform, as Run picks it; null for an unknown platform.
         */
        internal static Device CreateDevice(string platform, XmlElement programElem)
        {
            Device device = null;
            // Matches the platform name exactly. "Sega_Genesis" builds a Sega_MegaDrive, and a
            // name with no case returns null.
            switch (platform)
            {
                case "Acorn_Atom":
                    device = new Acorn_Atom(programElem);
                    break;
                case "Acorn_BBC":
                    device = new Acorn_BBC(programElem);
                    break;
                case "Acorn_Electron":
                    device = new Acorn_Electron(programElem);
                    break;
                case "Atari_2600":
                    device = new Atari_2600(programElem);
                    break;
                case "Atari_5200":
                    device = new Atari_5200(programElem);
                    break;
                case "Atari_7800":
                    device = new Atari_7800(programElem);
                    break;
                case "Atari_Lynx":
                    device = new Atari_Lynx(programElem);
                    break;
                case "Atari_8BIT":
                    device = new Atari_8BIT(programElem);
                    break;
                case "Coleco_Vision":
                    device = new Coleco_Vision(programElem);
                    break;
                case "Commodore_PET":
                    device = new Commodore_PET(programElem);
                    break;
                case "Commodore_VIC20":
                    device = new Commodore_VIC20(programElem);
                    break;
                case "Commodore_Plus4":
                    device = new Commodore_Plus4(programElem);
                    break;
                case "Jupiter_ACE":
                    device = new Jupiter_ACE(programElem);
                    break;
                case "Magnavox_Odyssey_2":
                    device = new Magnavox_Odyssey_2(programElem);
                    break;
                case "Mattel_Intellivision":
                    device = new Mattel_Intellivision(programElem);
                    break;
                case "MSX":
                    // An MSX program uses the MSX2 class only when its Hardware child is exactly
                    // "MSX2". Any other value or no Hardware child gives MSX.
                    switch (DOM.GetChildValue(programElem, "Hardware"))
                    {
                        case "MSX2": device = new MSX2(programElem); break;
                        default: device = new MSX(programElem); break;
                    }
                    break;
                case "Nintendo_GameBoy":
                    device = new Nintendo_GameBoy(programElem);
                    break;
                case "Nintendo_GameBoyColor":
                    device = new Nintendo_GameBoyColor(programElem);
                    break;
                case "Sega_SG1000":
                    device = new Sega_SG1000(programElem);
                    break;
                case "Sega_MasterSystem":
                    device = new Sega_MasterSystem(programElem);
                    break;
                case "Sega_Genesis":
                    device = new Sega_MegaDrive(programElem);
                    break;
                case "Sega_GameGear":
                    device = new Sega_GameGear(programElem);
                    break;
                case "Sinclair_ZX81":
                    device = new Sinclair_ZX81(programElem);
                    break;
                case "Sinclair_ZXSpectrum":
                    device = new Sinclair_ZXSpectrum(programElem);
                    break;
                case "Sinclair_QL":
                    device = new Sinclair_QL(programElem);
                    break;
                case "SNK_NeoGeoPocket":
                    device = new SNK_NeoGeoPocket(programElem);
                    break;
            }
            return device;
        }

        /* *
         * Stop the game thread.
         */
        public void Destroy()
        {
            // Only requests the stop. The game thread notices TERMINATING at its next check and
            // then sets TERMINATED itself.
            SetState(ProgramState.TERMINATING);
        }

        /* *
         * Return progress over entire startup process.
         */
        public float GetProgress()
        {
            // Splits the bar by the minimum times: downloading covers 5000 / 6500 ≈ 0.769 of it
            // and initializing the remaining 1500 / 6500 ≈ 0.231. For example, 750 ms into
            // initializing after a download gives 0.769 + 0.5 × 0.231 ≈ 0.885. The initializing
            // terms are not capped at their share.
            switch (state)
            {
                case ProgramState.DOWNLOADING:
                    return System.Math.Min(timer.ElapsedMilliseconds, DOWNLOADING_STATE_TIME) / (float)DOWNLOADING_STATE_TIME * 0.7692308f;
                case ProgramState.INITIALIZING:
                case ProgramState.READY:
                    if (downloading)
                    {
                        return (float)timer.ElapsedMilliseconds / (float)INITIALIZING_STATE_TIME * 0.23076923f + 0.7692308f;
                    }
                    else
                    {
                        return (float)timer.ElapsedMilliseconds / (float)INITIALIZING_STATE_TIME;
                    }
            }
            // Every other state reports 0.
            return 0f;
        }

        /* *
         * GET STATE.
         */
        public ProgramState GetState()
        {
            return state;
        }

        /* *
         * SET STATE.
         */
        public void SetState(ProgramState state)
        {
            // The first call creates and starts the timer without recording prevStateTime. Later
            // calls record the previous state's time and restart the timer, except for READY,
            // which keeps the count going.
            if (timer == null)
            {
                timer = new Stopwatch();
                timer.Start();
            }
            else if (state != ProgramState.READY)
            {
                timer.Stop();
                prevStateTime = (int)timer.ElapsedMilliseconds;
                timer.Reset();
                timer.Start();
            }
            // The page hears of the old state ending before the new one starts, on whichever
            // thread called SetState.
            page.Emulator_StateEnded(this.state);
            this.state = state;
            page.Emulator_StateStarted(this.state);
        }

        /* *
         * Return time that state was active.
         */
        public int ActiveStateTime()
        {
            return (int)timer.ElapsedMilliseconds;
        }

        /* *
         * Return time that previous state was active.
         */
        public int PreviousStateTime()
        {
            return prevStateTime;
        }

        /* *
         * CPU CONSUMPTION.
         */
        public double CPUConsumption()
        {
            // Averages the stored work fractions over all 100 slots. Slots not yet filled count as
            // 0, so the value starts low for the first 100 frames.
            double result = 0;
            for (int count = 0; count < MEASUREMENT_STATES; count++)
            {
                result += cpuConsumption[count];
            }
            return result / MEASUREMENT_STATES;
        }

        /* *
         * SOUND CONSUMPTION.
         */
        public double SoundConsumption()
        {
            // Total sound events over the last 100 frames, not an average.
            int result = 0;
            for (int count = 0; count < MEASUREMENT_STATES; count++)
            {
                result += soundEvents[count];
            }
            return result;
        }

        /* *
         * Emulator status.
         */
        public string GetStatus()
        {
            // Returns empty text until both the device and its display exist.
            if (device == null || device.display == null) return "";
            // Gives, for example, "<runtime> (12 - 11.8) Frame: 590 CPU: 0.60% Sound: 3000". The
            // values are wall-clock seconds, emulated seconds, the display's counter, the average
            // work fraction and summed sound events.
            return device.GetRuntimeStatus() + " (" + (controlTimer.ElapsedMilliseconds / 1000) + " - " + (device.GetCurrentTimeMS() / 1000.0).ToString("F1") + ") Frame: " + device.display.counter + " CPU: " + CPUConsumption().ToString("F2") + "% Sound: " + SoundConsumption();
        }

        /* *
         * Deliver display to host.
         */
        public Display GetDeviceDisplay()
        {
            if (device == null) return null;
            return device.GetDisplay();
        }

        /* *
         * Deliver sound to host.
         */
        public Sound GetDeviceSound()
        {
            if (device == null) return null;
            return device.GetSound();
        }

        /* *
         * Get device options.
         */
        public List<Option> GetDeviceOptions()
        {
            return device.GetOptions();
        }

        /* *
         * Get device status.
         */
        public string GetDeviceStatus()
        {
            if (device == null || device.display == null) return null;
            return device.GetStatus();
        }

        /* *
         * SAVE STATE.
         */
        public bool SaveState()
        {
            // Refused while an earlier save or load is within its 60-frame countdown. Otherwise it
            // blocks until the game thread's loop fills saveState, so it returns only while that
            // loop is running or paused-then-resumed.
            if (loadSaveMutex > 0) return false;
            loadSaveMutex = 60;
            saveState = new Snapshot();
            savedState = null;
            while (savedState == null)
            {
                System.Threading.Thread.Sleep(1);
            }
            MemoryStream mem = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(mem);
            // The file holds the snapshot length as a 4-byte little-endian Int32, followed by the
            // snapshot bytes. CheckState therefore sees the first two snapshot bytes at offsets 4
            // and 5.
            bw.Write(savedState.data.Length);
            bw.Write(savedState.data);
            byte[] data = mem.ToArray();
            bw.Close();
            try
            {
                // Fails without writing if the program folder cannot be created.
                if (!Downloader.CreateProgramFolder(Downloader.GetValidFilePath(page.platform + "/" + page.program))) return false;
                // FileMode.Create replaces any existing Status.dat.
                FileStream file = new FileStream(Application.FOLDER + "/" + Downloader.GetValidFilePath(page.platform + "/" + page.program) + "/Status.dat", FileMode.Create);
                file.Write(data, 0, data.Length);
                file.Close();
                mem.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /* *
         * HAS SAVED STATE.
         */
        public bool HasSavedState()
        {
            // Both the file must exist and CheckState must accept its header.
            return System.IO.File.Exists(Application.FOLDER + "/" + Downloader.GetValidFilePath(page.platform + "/" + page.program) + "/Status.dat") && CheckState();
        }

        private bool CheckState()
        {
            try
            {
                // During the countdown after a save or load, the file is assumed valid without
                // reading it.
                if (loadSaveMutex > 0) return true;
                FileStream file = new FileStream(Application.FOLDER + "/" + Downloader.GetValidFilePath(page.platform + "/" + page.program) + "/Status.dat", FileMode.Open, FileAccess.Read);
                if (file == null) return false;
                // Reads the 4-byte length prefix plus two bytes. A shorter file is rejected, and
                // the two bytes go to the device's CheckSnapshot.
                byte[] data = new byte[6];
                int length = file.Read(data, 0, data.Length);
                file.Close();
                if (length != data.Length) return false;
                return device.CheckSnapshot(data[4], data[5]);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /* *
         * LOAD STATE.
         */
        public bool LoadState()
        {
            // Shares the 60-frame countdown with SaveState, so a save and a load cannot follow
            // each other within 60 frames.
            if (loadSaveMutex > 0) return false;
            loadSaveMutex = 60;
            try
            {
                FileStream file = new FileStream(Application.FOLDER + "/" + Downloader.GetValidFilePath(page.platform + "/" + page.program) + "/Status.dat", FileMode.Open, FileAccess.Read);
                if (file == null) return false;
                int length = 0;
                byte[] data = new byte[4096];
                MemoryStream mem = new MemoryStream();
                // Copies the whole file in 4096-byte chunks into memory.
                while ((length = file.Read(data, 0, data.Length)) > 0)
                {
                    mem.Write(data, 0, length);
                }
                file.Close();
                data = mem.ToArray();
                mem = new MemoryStream(data);
                BinaryReader br = new BinaryReader(mem);
                // Parsing happens on this thread. The game thread only applies the result between
                // frames.
                Snapshot snapshot = new Snapshot(br);
                loadState = snapshot;
                loadedState = null;
                // Blocks until the loop has called SetSnapshot with this snapshot.
                while (loadedState == null)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /* *
         * WARP SPEED ON.
         */
        public bool SetWarpSpeed()
        {
            // While set, the frame loop stops adding to its sleep balance, so frames run back to
            // back once the balance is spent.
            warpSpeed = true;
            return true;
        }

        /* *
         * WARP SPEED OFF.
         */
        public bool ClearWarpSpeed()
        {
            warpSpeed = false;
            return true;
        }

        /* *
         * HAS WARP SPEED.
         */
        public bool HasWarpSpeed()
        {
            return warpSpeed;
        }
    }
}
