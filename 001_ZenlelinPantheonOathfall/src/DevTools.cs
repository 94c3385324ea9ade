/*
 * Records a bounded, read-only trace of one character motor's PreMove calls during a validation
 * run and writes it to a tab-separated file. TryStartAtFirstStall checks command-line flags,
 * server and authority state, the body and route label, then finds PreMove by reflection, attaches
 * this component and detours PreMove through AroundPreMove. Each hooked call fills a row's
 * before-fields, runs the original method, then fills the after-fields and advances count. Update
 * takes a memory sample about once per real second and ends the capture. StopAndFlush removes the
 * hook and writes the file once; it runs from Update, OnDestroy or a failed start.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
    #region FILE: OathfallPassiveMotorWitness.cs
    namespace ValidationDraft
    {
        // Diagnostic-only observation surrounding machine execution of the Sjorn body's
        // exact native PreMove(float). This is not a postcollision hook, not route authority,
        // and not a pass predicate.
        public sealed class OathfallPassiveMotorWitness : MonoBehaviour
        {
            /// <summary>
            /// Set before the component is created and never cleared, so at most one start attempt
            /// gets past the gates, even if that attempt later throws.
            /// </summary>
            static bool claimed;
            CharacterBody body;
            CharacterMotor motor;
            EntityStateMachine main;
            Hook hook;
            /// <summary>
            /// Preallocated buffer, so the hooked path allocates no arrays; count is both the next
            /// free slot and the number of complete rows.
            /// </summary>
            readonly Row[] rows = new Row[1024];
            int count;
            /// <summary>
            /// The first sample is due at start, then one each second of the 12-second window
            /// (t≈0,1,…,12), giving 13 slots.
            /// </summary>
            readonly MemoryRow[] memory = new MemoryRow[13];
            int memoryCount;
            float deadline, nextMemory;
            /// <summary>
            /// finished stops recording for good; flushed makes the file write happen only once.
            /// </summary>
            bool finished, hasPrior, originalThrew, recorderFailed, flushed;
            /// <summary>
            /// After-values of the last completed row, copied into the next row as its prior
            /// observation.
            /// </summary>
            Vector3 priorFoot, priorVelocity;
            /// <summary>
            /// Caches the state type so FullName is computed only when the state changes.
            /// </summary>
            Type lastState;
            string lastStateName = "none", path;
            Action<string> report;
            /// <summary>
            /// Null when the field is absent; TryStartAtFirstStall refuses to start in that case,
            /// so later reads can use it directly.
            /// </summary>
            static readonly FieldInfo UseRootMotion = typeof(EntityStates.BaseCharacterMain)
                .GetField("useRootMotion", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            struct MemoryRow { internal float realTime; internal long managedBytes; internal int gc0, gc1, gc2; }
            struct Row
            {
                internal int frame;
                internal float fixedTime, realTime, dt;
                internal Vector3 foot, normal, inputBefore, directionBefore, velocityBefore, inputAfter, directionAfter, velocityAfter, priorObservedFoot, priorObservedVelocity;
                internal bool grounded, authority, bodyRootMotion, mainRootMotion, hasMainRootMotion, stableGround;
                internal string state;
            }
            /// <summary>
            /// Returns false when a gate fails, throws when the PreMove/useRootMotion shape does
            /// not match, and returns true only after the hook is installed.
            /// </summary>
            public static bool TryStartAtFirstStall(CharacterBody candidate, string routeLabel, string privateTsv, Action<string> log)
            {
                // Requires the validation, host and full-run command-line flags and the exact route/body.
                string[] args = Environment.GetCommandLineArgs();
                if (!(args.Contains("--pantheon-validate") && args.Contains("--oathfall-host") && args.Contains("--oathfall-full"))) return false;
                // claimed is checked first; the name prefix and route label must match exactly,
                // motor and input bank must exist, and both authority checks must hold.
                if (claimed || !(NetworkServer.active && (bool)candidate
                    && candidate.name.StartsWith("ZenlelinSjornBody", StringComparison.Ordinal)
                    && routeLabel == "ZenlelinSjornBody/route0"
                    && (bool)candidate.characterMotor && (bool)candidate.inputBank
                    && Util.HasEffectiveAuthority(candidate.gameObject) && candidate.characterMotor.hasEffectiveAuthority)) return false;
                // DeclaredOnly with an exact single-float signature matches only a PreMove
                // declared on CharacterMotor itself, not an inherited one.
                var m = typeof(CharacterMotor).GetMethod("PreMove", BindingFlags.Instance | BindingFlags.NonPublic
                    | BindingFlags.Public | BindingFlags.DeclaredOnly, null, new[] { typeof(float) }, null);
                // Throws before claimed is set, so this failure leaves a later call free to try
                // again.
                if (m == null || m.IsStatic || m.ReturnType != typeof(void) || UseRootMotion == null
                    || UseRootMotion.FieldType != typeof(bool))
                    throw new MissingMemberException("Exact native PreMove(float)/useRootMotion contract absent");
                claimed = true;
                var witness = candidate.gameObject.AddComponent<OathfallPassiveMotorWitness>();
                try
                {
                    witness.body = candidate; witness.motor = candidate.characterMotor;
                    // Takes the first state machine named "Body"; if none exists, main is null and
                    // every row records state "none".
                    witness.main = candidate.GetComponents<EntityStateMachine>().FirstOrDefault(s => s.customName == "Body");
                    witness.path = privateTsv; witness.report = log; witness.deadline = Time.realtimeSinceStartup + 12f; witness.nextMemory = Time.realtimeSinceStartup;
                    // From here every PreMove call on every motor goes through AroundPreMove,
                    // which records only calls on this motor.
                    witness.hook = new Hook(m, new Action<Action<CharacterMotor, float>, CharacterMotor, float>(witness.AroundPreMove));
                    if (log != null) log("PASSIVE MOTOR BEGIN one Sjorn/route0 max12realSeconds/1024rows; pre/post=PreMove only, NOT postcollision; no movement writes");
                    return true;
                }
                catch { witness.StopAndFlush(); UnityEngine.Object.Destroy(witness); throw; }
            }

            void AroundPreMove(Action<CharacterMotor, float> orig, CharacterMotor self, float dt)
            {
                // Calls that fail any condition (finished, another motor, buffer full, deadline
                // passed) pass straight to the original.
                bool recorded = !finished && self == motor && count < rows.Length && Time.realtimeSinceStartup < deadline;
                // The slot index is taken before the original runs so the before and after values
                // land in the same row; wrote marks a row that was started.
                int index = count; bool wrote = false;
                // A failure while capturing ends recording but does not stop the original PreMove
                // from running.
                if (recorded)
                {
                    try
                    {
                        var state = main ? main.state : null;
                        Type type = state == null ? null : state.GetType();
                        if (type != lastState) { lastState = type; lastStateName = type == null ? "none" : type.FullName; }
                        var bodyState = state as EntityStates.BaseCharacterMain;
                        // When this is missing, the ground normal is stored as zero and
                        // stableGround as false.
                        var k = self.Motor;
                        rows[index] = new Row
                        {
                            frame = Time.frameCount, fixedTime = Time.fixedTime, realTime = Time.realtimeSinceStartup, dt = dt,
                            foot = body.footPosition, normal = (bool)k ? k.GroundingStatus.GroundNormal : Vector3.zero,
                            stableGround = k && k.GroundingStatus.IsStableOnGround,
                            inputBefore = body.inputBank.moveVector, directionBefore = self.moveDirection, velocityBefore = self.velocity,
                            grounded = self.isGrounded, authority = self.hasEffectiveAuthority,
                            bodyRootMotion = body.rootMotionInMainState,
                            hasMainRootMotion = bodyState != null, mainRootMotion = bodyState != null && (bool)UseRootMotion.GetValue(bodyState),
                            state = lastStateName,
                            priorObservedFoot = hasPrior ? priorFoot : body.footPosition,
                            priorObservedVelocity = hasPrior ? priorVelocity : self.velocity
                        }; wrote = true;
                    }
                    catch { recorderFailed = true; finished = true; }
                }
                // The original always runs; its exceptions are rethrown unchanged, and
                // originalThrew is set only for recorded calls.
                try { orig(self, dt); }
                catch { if (recorded) originalThrew = true; throw; }
                finally
                {
                    // Runs even when the original threw, so a started row still gets its
                    // after-values.
                    if (wrote)
                    {
                        try
                        {
                            rows[index].inputAfter = body.inputBank.moveVector;
                            rows[index].directionAfter = self.moveDirection; rows[index].velocityAfter = self.velocity;
                            // count advances last, so a row whose after-capture throws stays
                            // uncounted and is not written.
                            priorFoot = body.footPosition; priorVelocity = self.velocity; hasPrior = true; count++;
                            // The 1024th completed row ends recording.
                            if (count == rows.Length) finished = true;
                        }
                        catch { recorderFailed = true; finished = true; }
                    }
                }
            }
            /// <summary>
            /// Ends capture when the motor is gone, the deadline has passed, or recording finished
            /// for any reason.
            /// </summary>
            void Update()
            {
                // Only flushes already collected data and samples memory; it issues no movement writes.
                if (!(bool)motor || Time.realtimeSinceStartup >= deadline || finished) { StopAndFlush(); Destroy(this); return; }
                // Samples only once the next due time is reached and while slots remain.
                if (Time.realtimeSinceStartup >= nextMemory && memoryCount < memory.Length)
                {
                    nextMemory = Time.realtimeSinceStartup + 1f;
                    memory[memoryCount++] = new MemoryRow { realTime = Time.realtimeSinceStartup, managedBytes = GC.GetTotalMemory(false), gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2) };
                }
            }
            /// <summary>
            /// Round-trip "R" formatting with invariant culture keeps full float precision and uses
            /// '.' decimals; the commas sit inside one field because columns are tab-separated.
            /// </summary>
            static string V(Vector3 v) { return v.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + v.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + v.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
            void StopAndFlush()
            {
                // The hook is disposed on any call that still holds it, before the flushed check;
                // the file is written only on the first call.
                finished = true; if (hook != null) { hook.Dispose(); hook = null; } if (flushed) return; flushed = true;
                // With no path, nothing is written, but the hook is still removed.
                if (string.IsNullOrEmpty(path)) return;
                // Write errors are reported through the log callback and not rethrown, because
                // this runs from Update and OnDestroy.
                try
                {
                    // Overwrites any existing file instead of appending.
                    using (var w = new StreamWriter(path, false))
                    {
                        w.WriteLine("# passive PreMove before/after ONLY; next sample before-state includes intervening native work but is not isolated postcollision; priorObserved is prior PreMove after observation; rows=" + count + " recorderFailed=" + recorderFailed + " originalThrew=" + originalThrew);
                        w.WriteLine("frame\tfixedTime\trealTime\tdt\tfoot\tgroundNormal\tgrounded\tstableGround\tauthority\tbodyRootMotion\thasMainRootMotion\tmainRootMotion\tstate\tinputBefore\tdirectionBefore\tvelocityBefore\tinputAfter\tdirectionAfter\tvelocityAfter\tpriorObservedFoot\tpriorObservedVelocity");
                        // Only the first count rows are written; a slot whose before-capture ran
                        // without completing is ignored.
                        for (int i = 0; i < count; i++)
                        {
                            var r = rows[i];
                            w.WriteLine(string.Join("\t", new[] { r.frame.ToString(), r.fixedTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture), r.realTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture), r.dt.ToString("R", System.Globalization.CultureInfo.InvariantCulture), V(r.foot), V(r.normal), r.grounded.ToString(), r.stableGround.ToString(), r.authority.ToString(), r.bodyRootMotion.ToString(), r.hasMainRootMotion.ToString(), r.mainRootMotion.ToString(), r.state, V(r.inputBefore), V(r.directionBefore), V(r.velocityBefore), V(r.inputAfter), V(r.directionAfter), V(r.velocityAfter), V(r.priorObservedFoot), V(r.priorObservedVelocity) }));
                        }
                        w.WriteLine("# memory realTime managedBytes GC0 GC1 GC2");
                        for (int i = 0; i < memoryCount; i++) { var row = memory[i]; w.WriteLine("# memory " + row.realTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + " " + row.managedBytes + " " + row.gc0 + " " + row.gc1 + " " + row.gc2); }
                    }
                    if (report != null) report("PASSIVE MOTOR END rows=" + count + " memoryRows=" + memoryCount + " recorderFailed=" + recorderFailed + " originalThrew=" + originalThrew + " file=" + path + " no behavior writes; NOT postcollision proof");
                }
                catch (Exception ex) { if (report != null) report("PASSIVE MOTOR flush failure " + ex); }
            }
            /// <summary>
            /// Removes the hook and saves the data if the component or its object is destroyed some
            /// other way.
            /// </summary>
            void OnDestroy() { StopAndFlush(); }
        }
    }
    #endregion
}

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Holds four 64-character uppercase hexadecimal strings as compile-time constants; three are
    /// named as SHA-256 values for assemblies.
    /// </summary>
    internal static class OathfallBuildInfo
    {
        internal const string NavigationIdentity = "53D412BD0F2F1CEF9AE3EF3F82D92D8BCB6EBC776A9498106E62E64413DF1087";
        internal const string RoR2AssemblySha256 = "48F2758CCCBE1A5EFBA88CFFE0A68631953F489A71A92726572C15A4C57FF90C";
        internal const string UnityCoreAssemblySha256 = "E468E19789D608B41E2C7FE4F367C7082FECE7D1883F568E75870F6C5384CC86";
        internal const string UnityPhysicsAssemblySha256 = "AE884FBC2FB451A08364E220434B70FEDCA9DD85484DE5BBCDA78A57F154A178";
    }
}
