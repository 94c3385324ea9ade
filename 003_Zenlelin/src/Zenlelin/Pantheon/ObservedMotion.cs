using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zenlelin.Pantheon;
// Estimates a body's velocity from its observed displacement between samples. Any change of body,
// ownership, life state or teleport revision, a stale sample or an implausible jump restarts the
// estimate. A body this process owns reports its motor velocity directly.

internal sealed class ObservedMotion
{
    CharacterBody body;
    Vector3 position, smoothed;
    float sampledAt;
    bool initialized;
    bool authority;
    bool alive;
    ObservedMotionTeleport teleport;
    int teleportRevision;
    internal bool ResetThisFrame { get; private set; }
    internal bool Authority { get; private set; }
    internal Vector3 DisplacementVelocity { get; private set; }
    internal Vector3 Sample(CharacterBody next)
    {
        var motor = next ? next.characterMotor : null;
        bool owned = motor && motor.hasEffectiveAuthority;
        // Native hasAuthority is true on a server for every body, including remote clients. Ownership
        // is the remote-follower transition; server authority remains a genuine continuous sample.
        bool living = next && (!next.healthComponent || next.healthComponent.alive);
        float now = Time.time;
        if (next != body)
        {
            body = next;
            teleport = body ? body.GetComponent<ObservedMotionTeleport>() : null;
            // A marker is attached once per body. Its OnEnable bumps the revision, but the
            // estimate already restarts for a new body.
            if (body && !teleport) teleport = body.gameObject.AddComponent<ObservedMotionTeleport>();
            initialized = false;
        }
        int revision = teleport ? teleport.Revision : 0;
        var sample = body ? body.transform.position : Vector3.zero;
        float age = now - sampledAt;
        var displacement = sample - position;
        // A displacement beyond what the body could plausibly cover since the last sample is a jump.
        float limit = Mathf.Max(4f, (body ? body.moveSpeed : 7f) * Mathf.Max(age, 0f) * 4f);
        // A gap over 0.35 s counts as stale, and a negative age as a clock discontinuity.
        ResetThisFrame = !initialized || owned != authority || living != alive || revision != teleportRevision || age < 0f || age > 0.35f || displacement.sqrMagnitude > limit * limit;
        Authority = owned;
        if (ResetThisFrame) smoothed = DisplacementVelocity = Vector3.zero;
        else if (age > 0.0001f)
        {
            DisplacementVelocity = displacement / age;
            // Frame-rate independent smoothing. At age 1/60 s the blend factor is 1 − e^(−0.367) ≈
            // 0.31.
            smoothed = Vector3.Lerp(smoothed, DisplacementVelocity, 1f - Mathf.Exp(-age * 22f));
        }
        position = sample;
        sampledAt = now;
        authority = owned;
        alive = living;
        teleportRevision = revision;
        initialized = true;
        // An owned body with a disabled motor falls back to the smoothed estimate.
        var result = !living || !body ? Vector3.zero
             : owned && motor && motor.enabled ? motor.velocity
             : smoothed;
        ValidationMin2NetworkMotion.Record(body, this, result);
        return result;
    }
    /// <summary>
    /// Forces the next sample to restart the estimate.
    /// </summary>
    internal void Reset() => initialized = false;
}

internal sealed class ObservedMotionTeleport : MonoBehaviour, ITeleportHandler
{
    internal int Revision { get; private set; }
    /// <summary>
    /// Teleports and re-enables both change the revision, and that restarts any follower's
    /// estimate.
    /// </summary>
    public void OnTeleport(Vector3 oldPosition, Vector3 newPosition) => Revision++;
    void OnEnable() => Revision++;
}
