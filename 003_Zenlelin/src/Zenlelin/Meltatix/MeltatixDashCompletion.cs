/*
 * Carries a finished dash's token, start point, travel, height, elapsed time and reason code from
 * the authority to the server, where the marker state hands itself to the tracker. The tracker
 * keeps a ring of recent server core positions. BeginCast opens a scope per token, and EndCast
 * arms a 0.4 second window. A marker is accepted only if it is finite, in range, matches the token
 * and stage, and starts near a recorded position. A marker that arrives before EndCast is parked
 * and replayed. After acceptance the endpoint is rechecked each fixed step until the body is where
 * the marker says, and then the callback fires once.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

public sealed class MeltatixDashComplete : GenericCharacterMain
{
    internal uint Token;
    internal Vector3 Origin;
    internal float Travel;
    internal float Elapsed;
    internal float Height;
    internal byte Reason;

    public override void OnEnter()
    {
        base.OnEnter();
        // Only the authority samples height; the server gets it through serialization.
        if (isAuthority) Height = characterBody.corePosition.y;
        if (NetworkServer.active)
        {
            var tracker = GetComponent<MeltatixDashTracker>();
            if (tracker) tracker.AcceptCompletion(this);
        }
        // The marker lasts a single step before the authority returns to the main state.
        if (isAuthority) outer.SetNextStateToMain();
    }
    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        // The write order (Height before Elapsed) must match OnDeserialize exactly, or every later
        // field is misread.
        writer.Write(Token); writer.Write(Origin); writer.Write(Travel); writer.Write(Height); writer.Write(Elapsed); writer.Write(Reason);
    }
    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        Token = reader.ReadUInt32(); Origin = reader.ReadVector3(); Travel = reader.ReadSingle(); Height = reader.ReadSingle(); Elapsed = reader.ReadSingle(); Reason = reader.ReadByte();
    }
}

public sealed class MeltatixDashTracker : MonoBehaviour
{
    /// <summary>
    /// Read once from the command line; it only gates Log output.
    /// </summary>
    private static readonly bool Trace = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--pantheon-net-release075-edges") >= 0;
    private struct Sample { internal Vector3 Position; internal float At; }
    /// <summary>
    /// Ring buffer of the last 64 recorded positions with their fixed times.
    /// </summary>
    private readonly Sample[] history = new Sample[64];
    private int next;
    private int count;
    private uint sequence;
    private uint activeToken;
    private CharacterBody body;
    private Stage castStage;
    private MeltatixMovementState cast;
    private float enteredAt;
    private float exitedAt;
    private float deadline;
    private System.Action completed;
    private Vector3 origin;
    private Vector3 endpoint;
    private byte reason;
    private bool awaiting;
    private bool signalled;
    private MeltatixDashComplete pending;

    private void Awake() => body = GetComponent<CharacterBody>();
    /// <summary>
    /// Tokens start at 1 and rise by one per call.
    /// </summary>
    internal uint NextToken() => ++sequence;
    internal void BeginCast(uint token, MeltatixMovementState state)
    {
        // Resets every piece of per-scope state and records a sample so the start position is in
        // history.
        activeToken = token; cast = state; castStage = Stage.instance; enteredAt = Time.fixedTime; awaiting = signalled = false; completed = null; origin = endpoint = Vector3.zero; reason = 0; pending = null;
        Record();
    }
    internal void EndCast(uint token, MeltatixMovementState state, System.Action callback)
    {
        // An end from a stale state or an older token is ignored.
        if (!ReferenceEquals(cast, state) || token != activeToken) return;
        // The accepted marker must validate within 0.4 seconds of exit, or FixedUpdate drops the
        // scope.
        exitedAt = Time.fixedTime; deadline = exitedAt + .4f; completed = callback; awaiting = true; signalled = false;
        Record();
        var early = pending;
        pending = null;
        if (early != null && early.Token == activeToken) AcceptCompletion(early);
    }
    internal void AcceptCompletion(MeltatixDashComplete signal)
    {
        // A valid marker can arrive before the synchronized state exit.  Its
        // external displacement is accepted only after this exact native state
        // exits; markers from declines/aborts/restarts participate in no scope.
        if (NetworkServer.active && !awaiting && cast != null && signal.Token == activeToken && castStage == Stage.instance) { pending = signal; return; }
        // Bounds enforced: Travel in [0, TravelDistance + 0.01], Elapsed in [0, Duration + 0.1],
        // and Reason 1 to 3. Every check must pass before any state changes.
        if (!NetworkServer.active || !awaiting || cast is null || signal.Token != activeToken || castStage != Stage.instance || !Finite(signal.Origin) || float.IsNaN(signal.Travel) || float.IsInfinity(signal.Travel) || signal.Travel < 0f || signal.Travel > cast.TravelDistance + .01f || float.IsNaN(signal.Height) || float.IsInfinity(signal.Height) || float.IsNaN(signal.Elapsed) || float.IsInfinity(signal.Elapsed) || signal.Elapsed < 0f || signal.Elapsed > cast.Duration + .1f || signal.Reason < 1 || signal.Reason > 3) return;
        bool observed = false;
        for (int i = 0; i < count; i++)
        {
            var sample = history[i];
            // Only samples from 0.4 seconds before entry to 0.05 seconds after exit count, and the
            // claimed origin must lie within 0.75 of one of them.
            if (sample.At < enteredAt - .4f || sample.At > exitedAt + .05f) continue;
            if ((sample.Position - signal.Origin).sqrMagnitude <= .75f * .75f) { observed = true; break; }
        }
        if (!observed) { Log("rejected-unobserved-origin"); return; }
        // && binds tighter than ||. Reason 1 needs elapsed of at least Duration minus one fixed
        // step, and reason 3 needs full travel within 0.01. Failures return without logging.
        if (signal.Reason == 1 && signal.Elapsed < cast.Duration - Time.fixedDeltaTime || signal.Reason == 3 && signal.Travel < cast.TravelDistance - .01f) return;
        origin = signal.Origin;
        // Example: origin (0,0,0), direction (1,0,0), travel 5 and height 2 give the endpoint
        // (5,2,0); the reported height replaces any vertical part.
        endpoint = origin + cast.Direction * signal.Travel;
        endpoint.y = signal.Height;
        reason = signal.Reason;
        signalled = true;
        Log("accepted-marker");
        ValidateEndpoint();
    }
    private void FixedUpdate()
    {
        if (!NetworkServer.active || !body) return;
        Record();
        if (!awaiting) return;
        // An expired or invalid scope is cleared without invoking the callback.
        if (!body.healthComponent || !body.healthComponent.alive || castStage != Stage.instance || Time.fixedTime > deadline) { Log("expired-or-invalid"); awaiting = signalled = false; completed = null; return; }
        // Retried each step because the server body may not have reached the endpoint yet.
        if (signalled) ValidateEndpoint();
    }
    private void Record()
    {
        if (!body) return;
        history[next] = new Sample { Position = body.corePosition, At = Time.fixedTime };
        next = (next + 1) % history.Length;
        // Once 64 entries are filled, every slot holds a real sample, so scanning the first count
        // entries is enough.
        count = Mathf.Min(count + 1, history.Length);
    }
    private void ValidateEndpoint()
    {
        if (!awaiting || !signalled || !body || !body.healthComponent || !body.healthComponent.alive || castStage != Stage.instance) return;
        Vector3 actual = body.corePosition;
        // Reasons 1 and 3 need the body within 0.35 horizontally and 1 vertically of the endpoint;
        // reason 2 skips this check.
        if (reason != 2 && (Vector3.ProjectOnPlane(actual - endpoint, Vector3.up).sqrMagnitude > .35f * .35f || Mathf.Abs(actual.y - endpoint.y) > 1f)) return;
        Vector3 displacement = Vector3.ProjectOnPlane(actual - origin, Vector3.up);
        float along = Vector3.Dot(displacement, cast.Direction);
        float lateral = (displacement - cast.Direction * along).magnitude;
        // Horizontal displacement must run from -0.1 to TravelDistance + 0.5 along the dash and
        // stay within 0.6 sideways.
        if (along < -.1f || along > cast.TravelDistance + .5f || lateral > .6f) return;
        bool reasonValid = reason == 1;
        // With a TravelDistance of 8, reason 3 needs at least 7.8 along the dash.
        if (reason == 3) reasonValid = along >= Mathf.Max(0f, cast.TravelDistance - .2f);
        if (reason == 2)
        {
            bool hit;
            float clearance = ShieldCharge.TerrainClearance(body, cast.Direction, .2f, out hit);
            // Reason 2 holds only if terrain is hit with 0.2 or less clearance ahead.
            reasonValid = hit && clearance <= .2f;
        }
        if (!reasonValid) return;
        Log("validated-native-endpoint");
        var callback = completed;
        // Cleared before invoking, so a callback that re-enters the tracker cannot fire twice.
        awaiting = signalled = false;
        completed = null;
        callback?.Invoke();
    }
    private void Log(string result)
    {
        if (Trace) Plugin.Log.LogInfo($"075 dash completion {result} token={activeToken} elapsedServer={exitedAt - enteredAt} reason={reason} actual={(body ? body.corePosition.ToString() : "none")} origin={origin} endpoint={endpoint}");
    }
    private static bool Finite(Vector3 value) => !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude);
}
