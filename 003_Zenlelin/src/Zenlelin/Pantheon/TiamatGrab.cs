/*
 * Declares the data shapes for a grab: the phase sequence a pose reports through ITiamatGrabPose,
 * a per-pair diagnostic snapshot of owner, victim, prediction and hand-off timing, and the
 * byte-backed end kinds that the snapshot keeps in its endKind field.
 */
using R2API; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using UnityEngine; using UnityEngine.Networking;
namespace Zenlelin.Pantheon
{
    /// <summary>
    /// None sits at -1 so the active phases number 0 through 5 in declaration order.
    /// </summary>
    public enum TiamatGrabPhase : int { None=-1, Reach=0, Rush=1, Hold=2, Slam=3, Recover=4, Descend=5 }
    public interface ITiamatGrabPose { TiamatGrabPhase GrabPhase { get; } float PhaseProgress { get; } Vector3 GrabDirection { get; } }

    internal struct TiamatPairDiagnostic
    {
        internal uint ownerId;
        internal uint victimId;
        internal uint generation;
        internal ulong episode;
        internal bool active;
        internal bool predictionActive;
        internal bool ignoredBody;
        internal bool handoffActive;
        internal bool pendingTerminal;
        internal byte endKind;
        internal float handoffStartTime;
        internal float handoffDuration;
        internal float handoffAge;
        internal float handoffResidual;
        internal float handoffFinalResidual;
        internal float beginTime;
        internal Vector3 NativePosition;
        internal Vector3 PredictedPosition;
        internal string reason;
    }

    /// <summary>
    /// Byte-backed, matching the byte endKind field of TiamatPairDiagnostic.
    /// </summary>
    internal enum TiamatPairEndKind : byte { None=0, Impact=1, Abort=2 }
}
