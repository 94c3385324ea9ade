/*
 * Melee primaries share one timed swing. OnEnter picks the alternating swing index, scales the
 * interval by attack speed and starts the clock. At 34% of that clock one area hit lands on the
 * server and is reported to the fury controller, and the authority then returns to the main state.
 * Subclasses only tune interval, damage, reach, proc and arc, while Chainwheel also slows movement
 * and steers its chain along a sweeping arc.
 */
namespace Zenlelin.Asterius;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Alternating twin blade cut.</summary>
public abstract class PrimaryStrike : AsteriusActionState
{
    internal const float ReachMultiplier = 1.2f;
    protected FuryController fury;
    bool fired, received;
    protected abstract float Interval { get; }
    protected abstract float Damage { get; }
    protected virtual float Reach => 4f;
    protected virtual float Proc => 1f;
    protected virtual float ArcDot => .05f;
    public override AsteriusActionKind ActionKind => SwingIndex == 0 ? AsteriusActionKind.Sword : AsteriusActionKind.Axe;
    public override void OnEnter()
    {
        // An index received from the network is kept. Otherwise the fury controller's shared
        // counter alternates 0, 1, 0, and without a controller every swing is 0.
        base.OnEnter(); fury = GetComponent<FuryController>(); if (!received) SwingIndex = fury ? fury.SwingSequence++ % 2 : 0;
        // BoundBlades' 0.7 s interval at attack speed 1.4 gives 0.5 s. The 0.01 floor keeps the
        // division finite at zero attack speed.
        Begin(Interval / Mathf.Max(.01f, attackSpeedStat));
        if (fury) ++fury.PrimaryCasts;
        if (GetModelAnimator()) PlayAnimation("Gesture, Override", "GroundLight1", "GroundLight.playbackRate", Duration, .0f);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The fired latch makes the sound and hit happen once per swing. With a 0.5 s duration the
        // hit lands at 0.17 s.
        if (!fired && fixedAge >= Duration * .34f)
        {
            fired = true; Zenlelin.Pantheon.FeedbackAudio.Play(gameObject, SwingIndex == 1 ? "Play_merc_m1_hard_swing" : "Play_merc_sword_swing", .12f, "impact");
            if (NetworkServer.active)
            {
                // Reach is scaled by ReachMultiplier, so 4 becomes 4.8 m. ArcDot is the lowest
                // allowed dot product with aim, and 0.05 keeps a little under the front
                // half-sphere. The last argument is push force.
                var hits = CombatUtility.Area(characterBody, characterBody.corePosition, Reach * ReachMultiplier, Damage, Proc, CombatUtility.Direction(characterBody), ArcDot, 180f);
                if (fury) fury.RegisterStrike(hits, this is BoundBlades);
            }
        }
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(SwingIndex); }
    /// <summary>
    /// Receiving the index sets received, so the later OnEnter on this copy keeps the sender's
    /// swing instead of advancing the counter again.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); SwingIndex = reader.ReadInt32(); received = true; }
}
public sealed class BoundBlades : PrimaryStrike { protected override float Interval => .70f; protected override float Damage => SwingIndex == 0 ? 2.2f : 2.6f; }
public sealed class RendingRhythm : PrimaryStrike
{
    bool heavy;
    protected override float Interval => .45f; protected override float Damage => heavy ? 2.5f : 1.5f; protected override float Reach => 3f; protected override float Proc => .8f; protected override float ArcDot => .65f;
    /// <summary>
    /// Because of the short-circuit, RhythmSequence only advances while stacks are at least 10.
    /// Every third such cast is heavy, dealing 2.5 instead of 1.5.
    /// </summary>
    public override void OnEnter() { base.OnEnter(); if (fury) heavy = fury.Stacks >= 10 && ++fury.RhythmSequence % 3 == 0; }
}

public sealed class Chainwheel : PrimaryStrike
{
    protected override float Interval => 1f; protected override float Damage => 3f; protected override float Reach => 8f; protected override float Proc => .7f; protected override float ArcDot => -.12f; public override AsteriusActionKind ActionKind => AsteriusActionKind.Chainwheel;
    /// <summary>
    /// The stat hook in CombatContent reads ChainwheelWinding to apply a 35% move speed reduction.
    /// Stats are recalculated here and again on exit so the slow starts and ends with the state.
    /// </summary>
    public override void OnEnter() { base.OnEnter(); if (fury) { fury.ChainwheelWinding = true; characterBody.RecalculateStats(); } }
    // Chainwheel sweeps a 170-degree arc, alternating rotation.
    public override void FixedUpdate() { base.FixedUpdate(); float angle = Mathf.Lerp(-85f, 85f, Mathf.Clamp01((Progress - .1f) / .65f)) * (SwingIndex == 0 ? 1 : -1); Vector3 forward = Vector3.ProjectOnPlane(CombatUtility.Direction(characterBody), Vector3.up).normalized; if (chains && Progress > .1f && Progress < .82f) chains.Set(SwingIndex == 1, characterBody.corePosition + Quaternion.AngleAxis(angle, Vector3.up) * forward * (Mathf.Sin(Mathf.Clamp01((Progress - .1f) / .72f) * Mathf.PI) * 6.8f + 1f) * ReachMultiplier, chainToken); }
    public override void OnExit() { if (fury) { fury.ChainwheelWinding = false; characterBody.RecalculateStats(); } base.OnExit(); }
}
