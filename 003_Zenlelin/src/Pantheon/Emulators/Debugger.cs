/*
 * Drives interactive debugging of an emulated device: it holds the active CPU's program listing,
 * up to five blocks of displayed data values, a list of breakpoint locations and a history of
 * device snapshots, and it moves between the modes of the State enum. Single-step actions call
 * device.Debug(this) once, record a snapshot and refresh the views. Run actions only switch to
 * RUN_MODE, and Run then advances one device.Debug call per invocation. CheckBreak reports whether
 * execution should stop and moves back to STEP_MODE at a breakpoint, a run-to-cursor target or a
 * call-depth condition. Load and Save keep breakpoints and snapshots in Debug.dat inside the
 * program folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Threading;
using Pantheon;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
	public class Debugger
	{
	    public const int DATA_BLOCKS = 5;
	    public const int STATUS_LINES = 45;
	    public const int MAX_WATCHES = 4;
	    public const bool UNCHANGED = false;
	    public const bool CHANGED = true;
	    public const string COMMENT = "#####";
	    public const string ACTIVE = "»";
	    public const string BREAKPOINT = "□";
	    public const string ACTIVE_BREAKPOINT = "■";
	    /// <summary>
	    /// Upper bound for actionLog; AddSnapshot drops the oldest entries beyond it.
	    /// </summary>
	    public const int ACTION_LOG_SIZE = 30;
	
	    public Device device;
	    public CPU activeCPU;
	    public List<ProgramLine> programCode = new List<ProgramLine>();
	    public List<DataValue>[] dataBlock = new List<DataValue>[DATA_BLOCKS];
	    public string programFolder;
	    public Snapshot initialState;
	    /// <summary>
	    /// Newest snapshot is at index 0; index 1 is the state before the last recorded step, which
	    /// StepBack restores and GetDataBlock hands to the device alongside the rows.
	    /// </summary>
	    public List<Snapshot> actionLog = new List<Snapshot>();
	    public State state;
	    public List<string> breakpoints = new List<string>();
	
	    /// <summary>
	    /// Run-to-cursor target location set by SetRunToCursor; CheckBreak and Pause clear it.
	    /// </summary>
	    private string breakpoint = null;
	    /// <summary>
	    /// Set while UpdateStatus is refreshing; a second caller that finds it set waits until it
	    /// clears and then returns without refreshing again itself.
	    /// </summary>
	    private bool updateMutex = false;
	    /// <summary>
	    /// Stops recursion: GetProgramCode calls UpdateProgramCodeStatus, which could otherwise
	    /// reload the listing again while it is still dirty.
	    /// </summary>
	    private bool updatingProgramCode = false;
	    /// <summary>
	    /// Call-stack size recorded by StepOver, 0 when inactive; with 3 recorded, CheckBreak stops
	    /// once the size is back to 3 or less, so the called subroutine runs to completion.
	    /// </summary>
	    private int stepOver = 0;
	    /// <summary>
	    /// Call-stack size recorded by StepOut, 0 when inactive; with 3 recorded, CheckBreak stops
	    /// only when the size drops to 2, i.e. the current subroutine has returned.
	    /// </summary>
	    private int stepOut = 0;
	
	    public enum State
	    {
	        STEP_MODE,
	        ITERATION_MODE,
	        RUN_MODE,
	        FINISHED,
	        INTERRUPTED,
	        TERMINATED
	    };
	
	    public enum Action
	    {
	        RESTART,
	        STEP_BACK,
	        STEP_INTO,
	        STEP_OVER,
	        STEP_OUT,
	        DEBUG,
	        RUN,
	        PAUSE,
	        SET_BREAKPOINTS,
	        REMOVE_BREAKPOINTS,
	        LOAD,
	        SAVE
	    };
	
	    /// <summary>
	    /// Takes the first snapshot as both initialState and the first log entry; if the device
	    /// cannot produce one, initialState stays null, which disables RESTART and SAVE and makes
	    /// Save do nothing.
	    /// </summary>
	    public Debugger(Device device, string programFolder)
	    {
	        this.device = device;
	        this.programFolder = programFolder;
	        activeCPU = device.cpu;
	
	        initialState = new Snapshot();
	        if (!device.GetSnapshot(initialState)) {
	            initialState = null;
	            return;
	        }
	        actionLog.Add(initialState);
	    }
	
	    public string GetTitle() {
	        return device.GetDebugTitle();
	    }
	
	    /// <summary>
	    /// Refills programCode from the device, asking for the active CPU's listing when a second
	    /// CPU exists, then sets the line markers.
	    /// </summary>
	    public bool GetProgramCode() {
	        programCode.Clear();
	        if (device.cpu2 != null ? !device.GetProgramCode(programCode, activeCPU) : !device.GetProgramCode(programCode)) {
	            return false;
	        }
	        UpdateProgramCodeStatus(false);
	        return true;
	    }
	
	    public string GetProgramCodeTooltip(int line) {
	        if (line >= programCode.Count) {
	            return null;
	        }
	        return programCode[line].Instruction;
	    }
	
	    /// <summary>
	    /// The first call for an index creates STATUS_LINES (45) empty rows; later calls blank only
	    /// Data and Value, so each row keeps its Status flag until the device fills the rows again.
	    /// </summary>
	    public bool GetDataBlock(int index) {
	        if (index >= DATA_BLOCKS) {
	            return false;
	        }
	        if (dataBlock[index] == null) {
	            dataBlock[index] = new List<DataValue>();
	            for (int i = 0; i < STATUS_LINES; i++) {
	                DataValue v = new DataValue();
	                v.Status = UNCHANGED;
	                dataBlock[index].Add(v);
	            }
	        } else {
	            for (int i = 0; i < dataBlock[index].Count; i++) {
	                dataBlock[index][i].Data = null;
	                dataBlock[index][i].Value = null;
	            }
	        }
	        if (device.cpu2 != null ? !device.GetDataBlock(index, dataBlock[index], actionLog.Count > 1 ? actionLog[1] : null, activeCPU) : !device.GetDataBlock(index, dataBlock[index], actionLog.Count > 1 ? actionLog[1] : null)) {
	            return false;
	        }
	        return true;
	    }
	
	    public string GetDataBlockTitle(int index) {
	        if (index >= DATA_BLOCKS) {
	            return "";
	        }
	        return device.cpu2 != null ? device.GetDataBlockTitle(index, activeCPU) : device.GetDataBlockTitle(index);
	    }
	
	    public string GetDataBlockInfo(int index) {
	        if (index >= DATA_BLOCKS) {
	            return "";
	        }
	        return device.cpu2 != null ? device.GetDataBlockInfo(index, activeCPU) : device.GetDataBlockInfo(index);
	    }
	
	    /// <summary>
	    /// Returns null on single-CPU devices; otherwise index 0 names device.cpu and any other
	    /// index device.cpu2, using each CPU's title for data block 0.
	    /// </summary>
	    public string GetCPUTitle(int index) {
	        if (device.cpu2 == null) {
	            return null;
	        }
	        if (index == 0) {
	            return device.GetDataBlockTitle(0, device.cpu);
	        }
	        return device.GetDataBlockTitle(0, device.cpu2);
	    }
	
	    public int GetActiveCPUIndex() {
	        if (activeCPU == device.cpu) {
	            return 0;
	        }
	        return 1;
	    }
	
	    /// <summary>
	    /// The refresh is forced because the listing must be reloaded for the newly selected CPU
	    /// even when the device reports nothing as changed.
	    /// </summary>
	    public void SetActiveCPUIndex(int index) {
	        if (index == 0) {
	            activeCPU = device.cpu;
	        } else {
	            activeCPU = device.cpu2;
	        }
	        UpdateStatus(true);
	    }
	
	    /// <summary>
	    /// Refreshes the views and records the current device state as the newest snapshot.
	    /// </summary>
	    public void StoreStatus() {
	        UpdateStatus(false);
	        Snapshot snapshot = new Snapshot();
	        if (device.GetSnapshot(snapshot)) {
	            AddSnapshot(snapshot);
	        }
	    }
	
	    /// <summary>
	    /// Reloads the listing and appends a fresh initial snapshot to actionLog without clearing
	    /// it; on failure initialState becomes null.
	    /// </summary>
	    private void Reset() {
	        GetProgramCode();
	        initialState = new Snapshot();
	        if (!device.GetSnapshot(initialState)) {
	            initialState = null;
	            return;
	        }
	        actionLog.Add(initialState);
	    }
	
	    /// <summary>
	    /// Refreshes the listing markers and then every data block, creating any block that does
	    /// not exist yet.
	    /// </summary>
	    private void UpdateStatus(bool forced) {
	        if (updateMutex) {
	            while (updateMutex) {
	                Thread.Sleep(10);
	            }
	            return;
	        } else {
	            updateMutex = true;
	        }
	        UpdateProgramCodeStatus(forced);
	        for (int i = 0; i < DATA_BLOCKS; i++) {
	            GetDataBlock(i);
	        }
	        updateMutex = false;
	    }
	
	    /// <summary>
	    /// When the listing is dirty or forced, it is reloaded through GetProgramCode, whose nested
	    /// call runs with updatingProgramCode set and so only sets markers. Otherwise each line
	    /// gets ■ when it is both the active line and a breakpoint, » when it is only active, □
	    /// when it is only a breakpoint, or an empty string.
	    /// </summary>
	    private void UpdateProgramCodeStatus(bool forced) {
	        if (!updatingProgramCode) {
	            if ((device.cpu2 != null ? device.IsProgramCodeDirty(activeCPU) : device.IsProgramCodeDirty()) || forced) {
	                updatingProgramCode = true;
	                GetProgramCode();
	                updatingProgramCode = false;
	                return;
	            }
	        }
	        string active = activeCPU.GetActiveProgramLine();
	        for (int i = 0; i < programCode.Count; i++) {
	            bool sameLine = false;
	            bool inBreak = false;
	            if (active.Equals(programCode[i].location)) {
	                sameLine = true;
	            }
	            if (breakpoints.IndexOf(programCode[i].location) != -1) {
	                inBreak = true;
	            }
	            string statusText = sameLine && inBreak ? ACTIVE_BREAKPOINT : sameLine ? ACTIVE : inBreak ? BREAKPOINT : ""; 
	            if (!statusText.Equals(programCode[i].Status)) {
	                programCode[i].Status = statusText;
	            }
	        }
	    }
	
	    /// <summary>
	    /// Same marker rule as UpdateProgramCodeStatus for a single line, except that an unmarked
	    /// line gets null rather than an empty string.
	    /// </summary>
	    private void UpdateProgramLineStatus(int line) {
	        string active = activeCPU.GetActiveProgramLine();
	        bool sameLine = false;
	        bool inBreak = false;
	        if (active.Equals(programCode[line].location)) {
	            sameLine = true;
	        }
	        if (breakpoints.IndexOf(programCode[line].location) != -1) {
	            inBreak = true;
	        }
	        programCode[line].Status = sameLine && inBreak ? ACTIVE_BREAKPOINT : sameLine ? ACTIVE : inBreak ? BREAKPOINT : null;
	    }
	
	    /// <summary>
	    /// Editing actions (restart, step back, breakpoints, load) need a stopped debugger
	    /// (STEP_MODE or FINISHED), stepping needs STEP_MODE, and PAUSE needs a running mode.
	    /// RESTART also requires that the active CPU has left the program start, while SAVE checks
	    /// the first CPU instead.
	    /// </summary>
	    public bool IsAvailable(Action action) {
	        switch (action) {
	            case Action.RESTART :
	                if (state == State.STEP_MODE || state == State.FINISHED) {
	                    if (!activeCPU.Program_AtBeginning()) {
	                        return initialState != null;
	                    }
	                }
	                return false;
	            case Action.STEP_BACK :
	                return (state == State.STEP_MODE || state == State.FINISHED) && actionLog.Count > 1;
	            case Action.STEP_INTO :
	                return state == State.STEP_MODE;
	            case Action.STEP_OVER :
	                return state == State.STEP_MODE && activeCPU.Program_OnSubroutine();
	            case Action.STEP_OUT :
	                return state == State.STEP_MODE && activeCPU.Program_InsideSubroutine();
	            case Action.DEBUG :
	                return state == State.STEP_MODE;
	            case Action.RUN :
	                return state == State.STEP_MODE;
	            case Action.PAUSE :
	                return state == State.ITERATION_MODE || state == State.RUN_MODE || state == State.INTERRUPTED;
	            case Action.SET_BREAKPOINTS :
	                return state == State.STEP_MODE || state == State.FINISHED;
	            case Action.REMOVE_BREAKPOINTS :
	                return (state == State.STEP_MODE || state == State.FINISHED) && breakpoints.Count > 0;
	            case Action.LOAD :
	                return (state == State.STEP_MODE || state == State.FINISHED) && SaveExist();
	            case Action.SAVE :
	                return state == State.STEP_MODE && !device.cpu.Program_AtBeginning() && initialState != null;
	            default :
	                return false;
	        }
	    }
	    
	    /// <summary>
	    /// Checks are made in this order: step and iteration modes always stop, then the breakpoint
	    /// list, then the run-to-cursor target, then step-over, and step-out only when no step-over
	    /// is pending. Each stop switches to STEP_MODE and records a snapshot.
	    /// </summary>
	    public bool CheckBreak() {
	        if (state == State.STEP_MODE || state == State.ITERATION_MODE) {
	            return true;
	        }
	        if (breakpoints.Count > 0) {
	            string location = activeCPU.GetActiveProgramLine();
	            if (breakpoints.IndexOf(location) != -1) {
	                state = State.STEP_MODE;
	                breakpoint = null;
	                Snapshot snapshot = new Snapshot();
	                if (device.GetSnapshot(snapshot)) {
	                    AddSnapshot(snapshot);
	                }
	                return true;
	            }
	        }
	        if (breakpoint != null) {
	            string location = activeCPU.GetActiveProgramLine();
	            if (location != null && location.Equals(breakpoint)) {
	                state = State.STEP_MODE;
	                breakpoint = null;
	                Snapshot snapshot = new Snapshot();
	                if (device.GetSnapshot(snapshot)) {
	                    AddSnapshot(snapshot);
	                }               
	                return true;
	            }
	        }
	        
	        if (stepOver != 0) {
	            int size = activeCPU.GetCallStackSize();
	            if (size <= stepOver) {
	                stepOver = 0;
	                state = State.STEP_MODE;
	                Snapshot snapshot = new Snapshot();
	                if (device.GetSnapshot(snapshot)) {
	                    AddSnapshot(snapshot);
	                }
	                return true;
	            }
	        } else if (stepOut != 0) {
	            int size = activeCPU.GetCallStackSize();
	            if (size < stepOut) {
	                stepOut = 0;
	                state = State.STEP_MODE;
	                Snapshot snapshot = new Snapshot();
	                if (device.GetSnapshot(snapshot)) {
	                    AddSnapshot(snapshot);
	                }
	                return true;
	            }
	        }
	        return false;
	    }
	    
	    /// <summary>
	    /// Clears actionLog completely, so STEP_BACK stays unavailable until new snapshots are
	    /// recorded, and reloads only the data blocks that have already been created.
	    /// </summary>
	    public bool Restart() {
	        if (device.SetSnapshot(initialState)) {
	            state = State.STEP_MODE;
	            actionLog.Clear();
	            UpdateProgramCodeStatus(false);
	            for (int i = 0; i < DATA_BLOCKS; i++) {
	                if (dataBlock[i] != null) {
	                    GetDataBlock(i);
	                }
	            }
	            return true;            
	        }
	        return false;
	    }
	
	    /// <summary>
	    /// Example: with 30 entries, inserting a 31st at the front removes index 30, the oldest
	    /// one.
	    /// </summary>
	    private void AddSnapshot(Snapshot snapshot) {
	        actionLog.Insert(0, snapshot);
	        while (actionLog.Count > ACTION_LOG_SIZE) {
	           actionLog.RemoveAt(ACTION_LOG_SIZE);       
	        }
	    }
	    
	    /// <summary>
	    /// Requires at least two log entries, as IsAvailable checks; removing index 0 makes the
	    /// restored snapshot the newest entry again.
	    /// </summary>
	    public bool StepBack() {
	        if (device.SetSnapshot(actionLog[1])) {
	            actionLog.RemoveAt(0);
	            UpdateStatus(false);
	            state = State.STEP_MODE;
	            return true;
	        }
	        return false;
	    }
	
	    /// <summary>
	    /// A false result from device.Debug is treated as the program having ended, so the state
	    /// becomes FINISHED and no snapshot is taken.
	    /// </summary>
	    public bool StepInto() {
	        if (device.Debug(this)) {
	            Snapshot snapshot = new Snapshot();
	            if (device.GetSnapshot(snapshot)) {
	                AddSnapshot(snapshot);
	            }
	            UpdateStatus(false);
	            state = State.STEP_MODE;
	            return true;
	        }
	        state = State.FINISHED;
	        return false;
	    }
	
	    /// <summary>
	    /// Only records the depth and starts running; CheckBreak ends the step.
	    /// </summary>
	    public void StepOver() {
	        stepOver = activeCPU.GetCallStackSize();
	        state = State.RUN_MODE;
	    }
	
	    public void StepOut() {
	        stepOut = activeCPU.GetCallStackSize();
	        state = State.RUN_MODE;
	    }
	
	    public bool Pause() {
	        state = State.STEP_MODE;
	        breakpoint = null;
	        Snapshot snapshot = new Snapshot();
	        if (device.GetSnapshot(snapshot)) {
	            AddSnapshot(snapshot);
	        }
	        UpdateStatus(false);
	        return true;
	    }
	
	    /// <summary>
	    /// ITERATION_MODE is set before stepping, the mode in which CheckBreak always stops. The
	    /// method returns false both when the program ends and when the new line holds a
	    /// breakpoint, in which case the state returns to STEP_MODE so a caller looping on true
	    /// stops there.
	    /// </summary>
	    public bool Iterate() {
	        state = State.ITERATION_MODE;
	        if (device.Debug(this)) {
	            Snapshot snapshot = new Snapshot();
	            if (device.GetSnapshot(snapshot)) {
	                AddSnapshot(snapshot);
	            }
	            UpdateStatus(false);
              if (breakpoints.Count > 0) {
                string location = activeCPU.GetActiveProgramLine();
                if (breakpoints.IndexOf(location) != -1) {
                    state = State.STEP_MODE;
                    return false;
                }
             } 
	
	            return true;
	        } 
	        state = State.FINISHED;
	        return false;
	    }
	
	    /// <summary>
	    /// Execution then advances through repeated Run calls until CheckBreak stops it or the
	    /// program ends.
	    /// </summary>
	    public void StartRunning() {
	        state = State.RUN_MODE;
	    }
	
	    /// <summary>
	    /// Toggles: a location already in the list is removed, otherwise added; only that line's
	    /// marker is refreshed.
	    /// </summary>
	    public void SetBreakpoint(int line) {
	        if (line >= programCode.Count) {
	            return;
	        }
	        string location = programCode[line].location;
	        if (breakpoints.IndexOf(location) == -1) {
	            breakpoints.Add(location);
	        } else {
	            breakpoints.RemoveAt(breakpoints.IndexOf(location));
	        }
	        UpdateProgramLineStatus(line);
	    }
	
	    /// <summary>
	    /// Moves the active CPU to the chosen line's location and records the result as a new
	    /// snapshot, so StepBack can undo the jump.
	    /// </summary>
	    public bool SetProgramCounter(int line) {
	        if (line >= programCode.Count) {
	            return false;
	        }
	        activeCPU.ProgramCounter(programCode[line].location);
	        Snapshot snapshot = new Snapshot();
	        if (device.GetSnapshot(snapshot)) {
	            AddSnapshot(snapshot);
	        }
	        UpdateStatus(false);
	        return true;
	    }
	
	    /// <summary>
	    /// Only records the target; it takes effect when CheckBreak sees the active line reach it
	    /// during a run.
	    /// </summary>
	    public bool SetRunToCursor(int line) {
	        if (line >= programCode.Count) {
	            return false;
	        }
	        breakpoint = programCode[line].location;
	        return true;
	    }
	
	    public bool HasBreakpoint(int line) {
	        if (line >= programCode.Count) {
	            return false;
	        }
	        string location = programCode[line].location;
	        return breakpoints.IndexOf(location) != -1;
	    }
	
	    /// <summary>
	    /// Each location leaves the list before its line is refreshed, so the marker no longer
	    /// shows a breakpoint; only the first listing line with that location is refreshed.
	    /// </summary>
	    public void RemoveBreakpoints() {
	        while (breakpoints.Count > 0) {
	            string location = breakpoints[0];
	            breakpoints.RemoveAt(0);
	            for (int i = 0; i < programCode.Count; i++) {
	                if (programCode[i].location.Equals(location)) {
	                    UpdateProgramLineStatus(i);
	                    break;
	                }
	            }
	        }
	    }
	
	    /// <summary>
	    /// The CPU returns -1 when the line's instruction text has no memory location to watch.
	    /// </summary>
	    public bool CanWatch(int line) {
	        return activeCPU.GetMemoryLocation(programCode[line].Instruction) != -1;
	    }
	
	    /// <summary>
	    /// Stores the memory location taken from the line's instruction in the active CPU's watch
	    /// slot, then refreshes the data blocks that display it.
	    /// </summary>
	    public void SetWatch(int index, int line) {
	        activeCPU.watches[index] = activeCPU.GetMemoryLocation(programCode[line].Instruction);
	        UpdateStatus(false);
	    }
	
		/// <summary>
		/// Reads the whole Debug.dat into memory, then decodes in the order Save writes: breakpoint
		/// count and strings, the current snapshot, which is applied to the device, then the action
		/// log count and its snapshots. The state becomes STEP_MODE before decoding.
		/// </summary>
		public void Load()
		{
			FileStream f = new FileStream(Path.Combine(Path.Combine(Application.FOLDER, programFolder), "Debug.dat"), FileMode.Open);
			if (f == null)
			{
				return;
			}
	        state = State.STEP_MODE;
			
			int c = 0;
			byte[] buffer = new byte[4096];
			MemoryStream s = new MemoryStream();
			while ((c = f.Read(buffer, 0, buffer.Length)) > 0)
			{
				s.Write(buffer, 0, c);
			}
			f.Close();
			
			buffer = s.ToArray();
			s = new MemoryStream(buffer);
			BinaryReader r = new BinaryReader(s);
            int breakpoinrCount = r.ReadInt32();
            breakpoints.Clear();
            for (int i = 0; i < breakpoinrCount; i++) {
                string location = r.ReadString();
                breakpoints.Add(location);   
            }
            Snapshot snapshot = new Snapshot(r);
            device.SetSnapshot(snapshot);
            actionLog.Clear();
            int actionLogCount = r.ReadInt32();
            for (int i = 0; i < actionLogCount; i++) {
                actionLog.Add(new Snapshot(r));
            }
            GetProgramCode();
            UpdateStatus(false);
	    }
	
	
		/// <summary>
		/// Writes the breakpoint count and strings, then the current snapshot as a length followed
		/// by its bytes, then the action log count and each entry the same way, newest first.
		/// Nothing is written when initialState is null or the program folder cannot be created.
		/// </summary>
		public void Save()
		{
            if (initialState == null) {
	            return;
	        }
	        
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(breakpoints.Count());
            for (int i = 0; i < breakpoints.Count(); i++) {
                w.Write(breakpoints[i]);
            }
	        Snapshot snapshot = new Snapshot();
	        device.GetSnapshot(snapshot);
	        w.Write(snapshot.data.Length);
	        w.Write(snapshot.data);
            w.Write(actionLog.Count);
            for (int i = 0; i < actionLog.Count(); i++) {
                w.Write(actionLog[i].data.Length);
                w.Write(actionLog[i].data);
            }
            
            byte[] buffer = m.ToArray();
            w.Close();
            
            if (!Downloader.CreateProgramFolder(programFolder)) {
            	return;
            }
            FileStream f = new FileStream(Path.Combine(Path.Combine(Application.FOLDER, programFolder), "Debug.dat"), FileMode.Create);
            f.Write(buffer, 0, buffer.Length);
            f.Close();
	    }
	
	
	    /// <summary>
	    /// This check is what makes LOAD available in IsAvailable.
	    /// </summary>
	    public bool SaveExist() {
	        return File.Exists(Path.Combine(Path.Combine(Application.FOLDER, programFolder), "Debug.dat"));
	    }
	
	    
	    /// <summary>
	    /// Called repeatedly while running: in RUN_MODE it advances one device.Debug call, records
	    /// a final snapshot and sets FINISHED when that call returns false, and refreshes the views
	    /// when the call left the debugger in STEP_MODE. TERMINATED hands execution to device.Run,
	    /// and every other state just returns true.
	    /// </summary>
	    public bool Run() {
	
	        switch (state) {
	            case State.RUN_MODE:
	                if (!device.Debug(this)) {
	                    state = State.FINISHED;
	                    Snapshot snapshot = new Snapshot();
	                    if (device.GetSnapshot(snapshot)) {
	                        AddSnapshot(snapshot);
	                    }
	                    UpdateStatus(false);
	                } else if (state == State.STEP_MODE) {
	                    UpdateStatus(false);
	                }
	                break;
	            case State.TERMINATED :
	                return device.Run();
	        }
	
	        return true;
	    }
	
	    /// <summary>
	    /// INTERRUPTED makes Run do nothing while still allowing PAUSE; Continue switches back to
	    /// RUN_MODE.
	    /// </summary>
	    public bool Interrupt() {
	        if (state == State.RUN_MODE) {
	            state = State.INTERRUPTED;
	            return true;
	        }
	        return false;
	    }
	
	    public bool Continue() {
	        if (state == State.INTERRUPTED) {
	            state = State.RUN_MODE;
	            return true;
	        }
	        return false;
	    }
	
	    /// <summary>
	    /// After this, Run passes each call to device.Run instead of stepping through the debugger.
	    /// </summary>
	    public bool Terminate() {
	        state = State.TERMINATED;
	        return true;
	    }    
	}

	/// <summary>
	/// One listing row. The raw location field is what breakpoints and the active line are compared
	/// with, while Location returns an empty string instead of null. ToString joins location,
	/// instruction, comment and time through Text.Create with widths 10, 25, 50 and 5.
	/// </summary>
	public class ProgramLine
	{
		public string location;
		public string Location
		{
			get {
				return location != null ? location : "";
			}
			set {
				location = value;
			} 
		}

		public string Status {get;set;}
		public string Instruction {get;set;}
		public string Comment {get;set;}
		public string Time {get;set;}
		
	    public override string ToString()
	    {
	        return Text.Create(Location, 10, true) + Text.Create(Instruction, 25, true) + Text.Create(Comment, 50, true) + Text.Create(Time, 5, true);
	    }
	}
	
	/// <summary>
	/// One row of a data block: Status marks the value as changed, FontWeight turns that into Bold,
	/// and Value is passed through Text.Create with width 8.
	/// </summary>
	public class DataValue
	{
	    private string data;
	    private string value;
	    private bool changed;
	
	    public string Data {
	        get {
	            return data;
	        }
	        set {
	            data = value;
	        }
	    }
	
	    public string Value {
	        get {
	            return Text.Create(value, 8, false);
	        }
	        set {
	            this.value = value;
	        }
	    }
	
	    public string FontWeight {
	        get {
	            return changed == Debugger.CHANGED ? "Bold" : "Normal";
	        }
	    }
	
	    public bool Status {
	        get {
	            return changed;
	        }
	        set {
	            changed = value;
	        }
	    }
	
	    public override string ToString()
	    {
	        return Text.Create(Data, 25, true) + Text.Create(Value, 10, false);
	    }
	}
}
