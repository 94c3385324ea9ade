/*
 * Defines three Asterius action states (a travelling fire slash, a fire burst that ignites nearby
 * enemies and a self-applied rage buff), together with a static helper for burning and flame
 * visuals and one achievement pair per skill. Each state calls Begin with its duration on entry,
 * and on the authority it returns to the main state once fixedAge passes its end time. Damage,
 * burning and buffs are applied only where NetworkServer is active, while visuals and sounds play
 * on every instance. FlameSlash serializes its launch origin and direction so that remote copies
 * sweep the same path as the authority.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.Habeas;
using Zenlelin.Pantheon;

namespace Zenlelin.Asterius;

/// Burn application and flame visuals shared by the fire abilities.
internal static class FurnaceFire {
    internal static void Ignite(CharacterBody owner, HealthComponent target, float duration) {
        // Clients and non-hostile targets return early, so burning is only ever inflicted by the
        // server.
        if (!NetworkServer.active || !CombatUtility.Hostile(owner, target)) return;
        InflictDotInfo info = new InflictDotInfo {
            attackerObject = owner.gameObject, victimObject = target.gameObject, dotIndex = DotController.DotIndex.Burn,
            duration = duration, damageMultiplier = 1f, maxStacksFromAttacker = 1u };
        DotController.InflictDot(ref info);
    }
    internal static GameObject Visual(Vector3 position, Vector3 direction, string family, float radius) {
        // Each call creates a new GameObject that the caller owns: FlameSlash destroys it in
        // OnExit, and the other states schedule a timed Destroy.
        GameObject effect = new GameObject("AsteriusFlameEffect");
        effect.transform.position = position; effect.transform.rotation = Util.QuaternionSafeLookRotation(direction);
        // The colour is a fixed orange-red, and the last argument passes the plugin's
        // reduced-effects setting through.
        LegacyNativeVisual.Add(effect.transform, family, radius, new Color(1f, 0.2f, 0.025f), Plugin.ReducedEffects.Value);
        return effect;
    }
}

/// Flame Slash: a travelling blade of fire that strikes each enemy once and stops at world geometry.
public sealed class FlameSlash : AsteriusActionState {
    private Vector3 origin, direction;
    /// <summary>
    /// received means OnDeserialize already supplied origin and direction, so OnEnter must not
    /// overwrite them. fired means the blade has launched.
    /// </summary>
    private bool received, fired;
    /// <summary>
    /// This is the distance swept so far along direction, and it never exceeds 14.
    /// </summary>
    private float traveled;
    private GameObject visual;
    /// <summary>
    /// Targets damaged so far, so that each enemy is struck at most once per slash.
    /// </summary>
    private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
    public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Sword; } }
    public int EnemiesHit { get { return hit.Count; } }
    public Vector3 LaunchOrigin { get { return origin; } }
    public Vector3 LaunchDirection { get { return direction; } }
    public override void OnEnter() {
        // Duration shrinks with attack speed, which is floored at 0.1. At speed 1 it is 0.7 s, at
        // speed 2 it is 0.35 s, and any speed below 0.1 gives 7 s.
        base.OnEnter(); Begin(0.7f / Mathf.Max(.1f, attackSpeedStat));
        if (!received) { origin = characterBody.aimOrigin; direction = CombatUtility.Direction(characterBody); }
        if (GetModelAnimator()) PlayAnimation("Gesture, Override", "GroundLight1", "GroundLight.playbackRate", Duration, 0f);
    }
    public override void FixedUpdate() {
        base.FixedUpdate();
        // The blade launches once a quarter of the duration has passed.
        if (!fired && Progress >= .25f) {
            fired = true; visual = FurnaceFire.Visual(origin, direction, "light-slash", 4f);
            FeedbackAudio.Play(gameObject, "Play_merc_sword_swing", .12f, "impact");
        }
        if (fired && traveled < 14f) {
            // Each tick covers 32 units per second of fixed time, clipped to whatever remains of
            // the 14-unit range. For example, with 13.5 already travelled the step is at most 0.5.
            float step = Mathf.Min(14f - traveled, 32f * Time.fixedDeltaTime);
            Vector3 start = origin + direction * traveled; bool blocked = Physics.Raycast(start, direction, out RaycastHit block,
                step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // A world hit shortens this slice to the hit distance, so the capsule below never
            // reaches past the wall.
            if (blocked) step = block.distance; Vector3 end = start + direction * step;
            if (NetworkServer.active) {
                var newly = new List<HealthComponent>();
                // On the server only, a capsule of radius 1.5 between the slice ends gathers
                // colliders on the precise entity layer.
                foreach (Collider collider in Physics.OverlapCapsule(start, end, 1.5f,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                    HurtBox box = collider.GetComponent<HurtBox>(); HealthComponent target = box ? box.healthComponent : null;
                    // A target is recorded only if it is hostile, not already hit, has a clear
                    // line from the slice start, and Deal reports success. A failed Deal leaves it
                    // eligible on later ticks.
                    if (CombatUtility.Hostile(characterBody, target) && !hit.Contains(target) &&
                        CombatUtility.Clear(start, collider.ClosestPoint(start)) &&
                        CombatUtility.Deal(characterBody, target, 2.4f, 0.8f,
                            collider.ClosestPoint(start), Vector3.zero, null, true)) { hit.Add(target); newly.Add(target); }
                }
                // hit.Count equals newly.Count only on the tick that produced the first hits, so
                // fury registers just that first batch of each slash.
                if (newly.Count > 0) { FuryController fury = GetComponent<FuryController>(); if (fury && hit.Count == newly.Count) fury.RegisterStrike(newly, false); }
            }
            // A blocked slice sets traveled to the full 14, which stops further sweeps.
            traveled = blocked ? 14f : traveled + step;
            if (visual) visual.transform.position = end;
        }
        // The state ends at the later of Duration and launch time plus 14/32 = 0.4375 s of travel.
        // At Duration 0.35 that is max(0.35, 0.525) = 0.525, so fast attacks still let the blade
        // finish.
        if (isAuthority && fixedAge >= Mathf.Max(Duration, .25f * Duration + .4375f)) outer.SetNextStateToMain();
    }
    public override void OnExit() { if (visual) Destroy(visual); base.OnExit(); }
    public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(origin); w.Write(direction); }
    /// <summary>
    /// The read order must match OnSerialize. Setting received stops OnEnter from replacing the
    /// synced values.
    /// </summary>
    public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); origin = r.ReadVector3(); direction = r.ReadVector3(); received = true; }
}

/// Burst of fire around the body that ignites nearby enemies.
public sealed class RageBurst : AsteriusActionState {
    private bool fired;
    public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Furnace; } }
    public int EnemiesHit { get; private set; }
    /// <summary>
    /// The duration is 0.5 s at attack speed 1 and scales the same way as FlameSlash.
    /// </summary>
    public override void OnEnter() { base.OnEnter(); Begin(.5f / Mathf.Max(.1f, attackSpeedStat)); }
    public override void FixedUpdate() {
        base.FixedUpdate();
        // The burst happens once, at 35% of the duration. The visual's radius of 15 matches the
        // area query and it is removed after one second.
        if (!fired && Progress >= .35f) {
            fired = true; Destroy(FurnaceFire.Visual(characterBody.corePosition, Vector3.forward, "furnace", 15f), 1f);
            FeedbackAudio.Play(gameObject, "Play_mage_m2_impact", .12f, "impact");
            if (NetworkServer.active) {
                // EnemiesHit is assigned only on the server, so it stays zero on clients.
                var targets = CombatUtility.Area(characterBody, characterBody.corePosition,
                    15f, 4f, 1f, null, -1f, 0f, null, true);
                EnemiesHit = targets.Count;
                foreach (HealthComponent t in targets) FurnaceFire.Ignite(characterBody, t, 2f);
            }
        }
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }
}

/// Self-cast rage buff.
public sealed class FurnaceRage : AsteriusActionState {
    public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.BreakChains; } }
    public override void OnEnter() {
        // This duration is a fixed 0.35 s and does not scale with attack speed.
        base.OnEnter(); Begin(.35f);
        if (NetworkServer.active) {
            // Clearing before adding leaves a single rage buff with a fresh 10-second timer
            // instead of stacking another one.
            characterBody.ClearTimedBuffs(CombatContent.RageBuff);
            characterBody.AddTimedBuff(CombatContent.RageBuff, 10f);
        }
        Destroy(FurnaceFire.Visual(characterBody.corePosition, Vector3.forward, "furnace", 2f), 0.8f);
        FeedbackAudio.Play(gameObject, "Play_mage_m2_impact", .12f, "impact");
    }
    public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain(); }
}

/// <summary>
/// Each skill pairs a client achievement with the server achievement type named in the attribute.
/// Both bodies are empty, so all behaviour comes from the Asterius base classes.
/// </summary>
[RegisterAchievement("Zenlelin.Asterius.FurnaceRage", "Zenlelin.Asterius.FurnaceRage", null, 0u,
    typeof(FurnaceRageServerAchievement))]
public sealed class FurnaceRageAchievement : AsteriusAchievement { }
public sealed class FurnaceRageServerAchievement : AsteriusServerAchievement { }
#region Asterius progression achievements
[RegisterAchievement("Zenlelin.Asterius.RageBurst", "Zenlelin.Asterius.RageBurst", null, 0u,
    typeof(RageBurstServerAchievement))]
public sealed class RageBurstAchievement : AsteriusAchievement { }
public sealed class RageBurstServerAchievement : AsteriusServerAchievement { }
[RegisterAchievement("Zenlelin.Asterius.FlameSlash", "Zenlelin.Asterius.FlameSlash", null, 0u,
    typeof(FlameSlashServerAchievement))]
public sealed class FlameSlashAchievement : AsteriusAchievement { }
public sealed class FlameSlashServerAchievement : AsteriusServerAchievement { }
#endregion
