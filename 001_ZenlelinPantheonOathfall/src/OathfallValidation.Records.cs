/*
 * Holds the helper types that OathfallValidation uses while it checks the jump pads.
 * PadReceivedSnapshotWitness detours CharacterNetworkTransform.PushSnapshot, lets the game's own
 * push run, and then, for one watched transform, tracks each snapshot the game accepts: the
 * grounded approach, the takeoff and the first landing near the pad's destination. It writes every
 * received snapshot as a row to a TSV file under the BepInEx root. PresentationStats and
 * PresentationCounter turn ProfilerRecorder readings into min, mean and max figures.
 * IntersectionFace gives triangles a standard vertex order so that they can be compared, and the
 * other types only hold state.
 */
namespace Zenlelin.Pantheon.Oathfall;

using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Profiling;
using RoR2;
using RoR2.Networking;
using HG;
using HG.Reflection;
using System.Reflection;
using System;

internal sealed partial class OathfallValidation : MonoBehaviour
{
    private sealed partial class PadReceivedSnapshotWitness : IDisposable
    {
        /// <summary>
        /// Reflection handles for the private snapshots and rejectUpdatesBeforeTime fields of
        /// CharacterNetworkTransform.
        /// </summary>
        private static readonly FieldInfo QueueField = typeof(CharacterNetworkTransform).GetField("snapshots", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RejectField = typeof(CharacterNetworkTransform).GetField("rejectUpdatesBeforeTime", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Until a landing is recorded, Error stays at positive infinity and the times stay NaN, so
        /// any threshold test or time comparison made on them is false.
        /// </summary>
        internal float Error { get; private set; } = float.PositiveInfinity;
        internal float ContactServerTime { get; private set; } = float.NaN;
        internal float GroundedApproachServerTime { get; private set; } = float.NaN;
        /// <summary>
        /// Starting at negative infinity lets the first accepted snapshot with any finite
        /// serverTime pass the strictly-greater check in Receive.
        /// </summary>
        private float previousTime = float.NegativeInfinity;

        internal PadReceivedSnapshotWitness(
            CharacterBody observed,
            CharacterNetworkTransform network,
            OathfallPadInfo info,
            string phase,
            Func<Vector3, bool> support)
        {
            body = observed;
            target = network;
            pad = info;
            supportedCourt = support;
            // The transform-to-foot offset is taken once here. Receive subtracts it from each
            // snapshot position to get the foot, and it reports an error if the body's live offset
            // moves more than 0.0001 from it.
            transformFootOffset = body.transform.position - body.footPosition;
            // Any '|' in phase becomes '_' in the file name, and the file is overwritten rather
            // than appended to.
            string safe = "oathfall-pad-native-snapshots-" + phase.Replace('|', '_') + ".tsv";
            trace = new StreamWriter(Path.Combine(BepInEx.Paths.BepInExRootPath, safe), false);
            trace.WriteLine("receiveFrame\treceiveRealtime\tserverTime\tbodyNetId\tnativeAccepted\tsourceGrounded\ttransformX\ttransformY\ttransformZ\tfootOffsetX\tfootOffsetY\tfootOffsetZ\tsourceFootX\tsourceFootY\tsourceFootZ\tflatError\theightError\tfirstSourceGroundedAfterAirborne\treceiveStopwatchTicks\tframeDelta\tunscaledDelta\tfixedTime\tlocalServerClock\tinterpolationDelay\tlocalTargetTime");
            // If the method lookup or the detour fails, the trace writer is closed before the
            // exception is rethrown, so a failed construction leaves no open file.
            try
            {
                MethodInfo method = typeof(CharacterNetworkTransform).GetMethod(
                    "PushSnapshot", BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(CharacterNetworkTransform.Snapshot) }, null);
                if (method == null) throw new MissingMethodException("Native CharacterNetworkTransform.PushSnapshot contract changed");
                hook = new MonoMod.RuntimeDetour.Hook(method,
                    new Action<Action<CharacterNetworkTransform, CharacterNetworkTransform.Snapshot>,
                        CharacterNetworkTransform, CharacterNetworkTransform.Snapshot>((orig, current, snapshot) =>
                    {
                        // The native push runs first, so newestNetSnapshot already shows the
                        // game's decision when Receive compares against it.
                        orig(current, snapshot);
                        // Other transforms are ignored, and once an error is set nothing more is
                        // checked or logged.
                        if (current != target || error != null) return;
                        // An exception inside Receive is stored and marks the witness failed
                        // instead of escaping into the network update.
                        try { Receive(snapshot); }
                        catch (Exception exception) { error = exception.ToString(); Pass = false; }
                    }));
            }
            catch { trace.Dispose(); throw; }
        }

        private void Receive(CharacterNetworkTransform.Snapshot snapshot)
        {
            packets++;
            CharacterNetworkTransform.Snapshot newest = target.newestNetSnapshot;
            // A snapshot counts as accepted only when the native newest snapshot matches its time
            // and position and its time is later than the last accepted one. For example, with
            // previousTime 10.0 a second snapshot at 10.0 is not counted even if it matches.
            bool nativeAccepted = newest.serverTime.Equals(snapshot.serverTime)
                && newest.position.Equals(snapshot.position) && snapshot.serverTime > previousTime;
            Vector3 sourceFoot = snapshot.position - transformFootOffset;
            // Horizontal and vertical distances from the source foot to the pad destination. For
            // example, foot (3,5,4) against destination (0,5,0) gives flatError 5 and heightError
            // 0.
            float flatError = Vector3.ProjectOnPlane(sourceFoot - pad.anchor.destination, Vector3.up).magnitude;
            float heightError = Mathf.Abs(sourceFoot.y - pad.anchor.destination.y);
            bool receivedContact = false;
            if (nativeAccepted)
            {
                accepted++;
                previousTime = snapshot.serverTime;
                // SetupGroundedAccepted counts consecutive accepted snapshots that are finite,
                // grounded and within 1 horizontally and 0.65 vertically of this pad's approach
                // anchor. Any other accepted snapshot resets it to 0.
                int padIndex = Array.IndexOf(OathfallJumpPads.Pads, pad);
                Vector3 anchor = OathfallStageTerrain.PadApproachAnchors[padIndex];
                if (FiniteSnapshot(snapshot) && snapshot.isGrounded
                    && Vector3.ProjectOnPlane(sourceFoot - anchor, Vector3.up).magnitude <= 1f
                    && Mathf.Abs(sourceFoot.y - anchor.y) <= 0.65f) SetupGroundedAccepted++;
                else SetupGroundedAccepted = 0;
                // The offset is measured again on each accepted snapshot so that a change in the
                // body's foot geometry shows up as an error.
                Vector3 currentOffset = body.transform.position - body.footPosition;
                if (!FiniteSnapshot(snapshot) || !FiniteVector(currentOffset)
                    || Vector3.Distance(currentOffset, transformFootOffset) > 0.0001f)
                {
                    error = "nonfinite source snapshot or changing measured transform-to-foot offset";
                    Pass = false;
                }
                else if (!snapshot.isGrounded && sourceFoot.y > pad.anchor.origin.y + 0.7f) airborne = true;
                else if (airborne && snapshot.isGrounded && !firstGrounded)
                {
                    // Airborne is set by an ungrounded snapshot whose foot is more than 0.7 above
                    // the pad origin. The first grounded snapshot after that is recorded once as
                    // the contact, and it passes only with flat error at most 4, height error at
                    // most 0.65 and a supported court point. For example, flat 3.2 and height 0.4
                    // pass on support, while flat 4.5 fails.
                    firstGrounded = receivedContact = true;
                    Contact = sourceFoot;
                    Error = flatError;
                    ContactServerTime = snapshot.serverTime;
                    Pass = flatError <= 4f && heightError <= 0.65f && supportedCourt(sourceFoot);
                }
                // The grounded approach is recorded only once and only before takeoff, when the
                // foot is within 3 horizontally of the pad origin and within DetourSpacing
                // vertically.
                if (error == null && !GroundedApproachObserved && !airborne && !firstGrounded && snapshot.isGrounded
                    && Vector3.ProjectOnPlane(sourceFoot - pad.anchor.origin, Vector3.up).magnitude <= 3f
                    && Mathf.Abs(sourceFoot.y - pad.anchor.origin.y) <= DetourSpacing)
                {
                    GroundedApproachObserved = true;
                    GroundedApproachFoot = sourceFoot;
                    GroundedApproachServerTime = snapshot.serverTime;
                }
            }
            // Without a NetworkManagerSystem singleton the clock is NaN, and so is the last
            // column, which subtracts interpolationDelay from it.
            float localServerClock = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.serverFixedTime : float.NaN;
            // Every received snapshot for the watched transform is logged, whether the game
            // accepted it or not, in the column order of the header.
            trace.WriteLine(Time.frameCount + "\t" + F(Time.realtimeSinceStartup) + "\t" + F(snapshot.serverTime) + "\t" +
                body.netId.Value + "\t" + nativeAccepted + "\t" + snapshot.isGrounded + "\t" +
                V(snapshot.position) + "\t" + V(transformFootOffset) + "\t" + V(sourceFoot) + "\t" +
                F(flatError) + "\t" + F(heightError) + "\t" + receivedContact + "\t" +
                Stopwatch.GetTimestamp() + "\t" + F(Time.deltaTime) + "\t" + F(Time.unscaledDeltaTime) + "\t" +
                F(Time.fixedTime) + "\t" + F(localServerClock) + "\t" + F(target.interpolationDelay) + "\t" +
                F(localServerClock - target.interpolationDelay));
        }
        private static bool FiniteVector(Vector3 value) => FiniteFloat(value.x) && FiniteFloat(value.y) && FiniteFloat(value.z);
        private static bool FiniteFloat(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// A snapshot is finite only when its time and every component of its position, move, aim,
        /// ground normal and rotation is neither NaN nor infinite.
        /// </summary>
        private static bool FiniteSnapshot(CharacterNetworkTransform.Snapshot s)
            => FiniteFloat(s.serverTime) && FiniteVector(s.position) && FiniteVector(s.moveVector)
               && FiniteVector(s.aimDirection) && FiniteVector(s.groundNormal) && FiniteFloat(s.rotation.x)
               && FiniteFloat(s.rotation.y) && FiniteFloat(s.rotation.z) && FiniteFloat(s.rotation.w);
        /// <summary>
        /// The "R" format with the invariant culture gives values that read back exactly and always
        /// use a '.' decimal point.
        /// </summary>
        private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => F(v.x) + "\t" + F(v.y) + "\t" + F(v.z);
        /// <summary>
        /// Dispose can be called more than once. The hook is removed before the trace is closed,
        /// and the finally block closes the trace even if removing the hook throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { hook?.Dispose(); }
            finally { hook = null; trace.Dispose(); }
        }
    }

    /// <summary>
    /// Add skips NaN, infinite and negative values. Report on samples 1, 2 and 3 gives "samples=3
    /// min=1.0000 mean=2.0000 max=3.0000", and on no samples gives "samples=0".
    /// </summary>
    private sealed class PresentationStats
    {
        internal int count;
        private double min = double.PositiveInfinity, max = double.NegativeInfinity, sum;

        internal void Add(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0) return;
            ++count;
            sum += value;
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        internal string Report()
        {
            if (count == 0) return "samples=0";
            return "samples=" + count + " min=" + min.ToString("F4") + " mean=" + (sum / count).ToString("F4") + " max=" + max.ToString("F4");
        }
    }

    private sealed class PresentationCounter
    {
        internal string name, category, unit, error;
        internal bool created;
        internal ProfilerRecorder recorder;
        internal readonly PresentationStats stats = new PresentationStats();

        /// <summary>
        /// A reading is taken only while the recorder was created, no error has been stored, it is
        /// valid and it holds at least one value. The first exception is stored, and after that
        /// polling does nothing.
        /// </summary>
        internal void Poll()
        {
            if (!created || error != null) return;
            try { if (recorder.Valid && recorder.Count > 0) stats.Add(recorder.LastValue); }
            catch (Exception exception) { error = exception.GetType().Name + ": " + exception.Message; }
        }

        /// <summary>
        /// Created is cleared even if Dispose throws, so later Poll and Close calls do nothing.
        /// </summary>
        internal void Close()
        {
            if (!created) return;
            try { recorder.Dispose(); }
            catch (Exception exception) { error = exception.GetType().Name + ": " + exception.Message; }
            created = false;
        }
    }

    /// <summary>
    /// Holds reflected field handles on source together with observation flags. observedIds keeps
    /// each distinct id only once.
    /// </summary>
    private sealed class RegionalVoiceObservation
    {
        internal object source;
        internal System.Reflection.FieldInfo emitterField, idField, startField, radiusField, capField;
        internal System.Reflection.FieldInfo finiteField, nextField, endField;
        internal GameObject emitter;
        internal uint expectedEvent;
        internal string eventName;
        internal bool nativeActive, near, far, idle, charging, overflow;
        internal readonly HashSet<uint> observedIds = new HashSet<uint>();
    }

    private struct ShoulderXZ
    {
        internal double x;
        internal double z;
        internal ShoulderXZ(double x, double z) { this.x = x; this.z = z; }
    }

    private struct IntersectionFace : IEquatable<IntersectionFace>
    {
        private readonly Vector3 a, b, c;

        private static int Order(Vector3 left, Vector3 right)
        {
            int compare = left.x.CompareTo(right.x);
            if (compare == 0) compare = left.y.CompareTo(right.y);
            if (compare != 0) return compare;
            return left.z.CompareTo(right.z);
        }

        /// <summary>
        /// The vertices are rotated so that the lexicographically smallest one (by x, then y, then
        /// z) comes first, keeping their cyclic order. The same triangle with the same winding is
        /// then equal from any starting vertex, but the reversed winding is not. For example,
        /// (1,0,0),(0,0,0),(2,0,0) becomes a=(0,0,0), b=(2,0,0), c=(1,0,0).
        /// </summary>
        internal IntersectionFace(Vector3 first, Vector3 second, Vector3 third)
        {
            if (Order(second, first) < 0 && Order(second, third) <= 0)
            {
                a = second;
                b = third;
                c = first;
            }
            else if (Order(third, first) < 0 && Order(third, second) < 0)
            {
                a = third;
                b = first;
                c = second;
            }
            else
            {
                a = first;
                b = second;
                c = third;
            }
        }

        public bool Equals(IntersectionFace other)
            => a.Equals(other.a) && b.Equals(other.b) && c.Equals(other.c);

        public override bool Equals(object obj)
            => obj is IntersectionFace other && Equals(other);

        /// <summary>
        /// The hash mixes all three ordered vertices, so faces that are equal also give the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
            => ((a.GetHashCode() * 397) ^ b.GetHashCode()) * 397 ^ c.GetHashCode();
    }


    /// <summary>
    /// Mutable state for one approach run toward a chest: goal points, checkpoint progress,
    /// deadlines and the outcome flags.
    /// </summary>
    private sealed class UnderrootApproachProbe
    {
        internal TraversalFixture fixture;
        internal ChestBehavior chest;
        internal Vector3 chestPosition;
        internal Vector3 checkpoint;
        internal Vector3 previous;
        internal Vector3[] goals;
        internal int goal, outboundLast, checkpointIndex, endpointCorrections;
        internal bool finalFootNoted;
        internal float existingDeadline, deadline, distance, lastProgress, nextLog, ungroundedSince, checkpointGroundDeadline;
        internal bool started, finished, passed;
    }

    private sealed class UpperBankMappingExpectation
    {
        internal int a, b, c;
        internal int kind, axis;
        internal bool appended, upward;
    }

    private struct UpperShoulderXZ
    {
        internal double x, z;
        internal UpperShoulderXZ(double x, double z) { this.x = x; this.z = z; }
    }

    /// <summary>
    /// Holds a camera's world and local pose, its parent's pose, its field of view and its render
    /// target so that they can be restored later.
    /// </summary>
    private sealed class SavedNativeCameraPose
    {
        internal Vector3 worldPosition, localPosition, forward, up, parentPosition;
        internal Quaternion worldRotation, localRotation, parentRotation;
        internal Transform parent;
        internal float fov;
        internal RenderTexture target;
    }

    private sealed class WestBankExpectedFace
    {
        internal int a, b, c;
        internal int kind, axis;
        internal bool bank, roof;
    }

    private struct WestBankXZ
    {
        internal double x, z;
        internal WestBankXZ(double x, double z) { this.x = x; this.z = z; }
    }
}
