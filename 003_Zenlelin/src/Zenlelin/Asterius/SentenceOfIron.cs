/*
 * Hook action run in phases on the server. After an attack-speed-scaled windup, the chain tip
 * advances each physics step until it meets a hostile or world geometry, or reaches 25 m. A landed
 * hit on a movable target drags it toward a point 2 m in front of the caster in clearance-checked
 * steps, then slams. A target that cannot be moved is slammed after a short hold. The chain visual
 * follows the tip until the action resolves, and the authority leaves after 1.7 s.
 */
namespace Zenlelin.Asterius;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Chain fires, pulls a movable target close and slams it.</summary>
public sealed class SentenceOfIron : AsteriusActionState
{
    const float speed = 40f, range = 25f;
    Vector3 direction, endpoint, previousVictim;
    float flight, hitAt;
    HealthComponent target;
    public override AsteriusActionKind ActionKind => AsteriusActionKind.Hook;
    public bool SuccessfulPull { get; private set; }
    public int SlamVictims { get; private set; }
    bool contacted, resolved, pulling;
    public bool VisualContacted => contacted;
    public bool VisualResolved => resolved;
    public override void OnEnter()
    {
        // Aim is captured once at entry and serialized, so every copy flies the chain along the
        // same line. The tip starts at the aim origin.
        base.OnEnter(); Begin(1.7f); direction = CombatUtility.Direction(characterBody); endpoint = characterBody.aimOrigin;
        Zenlelin.Pantheon.FeedbackAudio.Play(gameObject, "Play_merc_shift_start", .12f, "impact");
    }
    public override void FixedUpdate()
    {
        // The windup is 0.18 s at attack speed 1 and 0.09 s at attack speed 2. Attack speed is
        // floored at 0.1.
        base.FixedUpdate(); float anticipation = .18f / Mathf.Max(.1f, attackSpeedStat);
        if (NetworkServer.active && fixedAge >= anticipation && !resolved)
        {
            if (!contacted)
            {
                // Advance in physics-sized steps.
                float step = Mathf.Min(speed * Time.fixedDeltaTime, range - flight);
                var hit = CombatUtility.FirstOnRay(characterBody, endpoint, direction, step, .55f, out Vector3 reached);
                // The reached point falls short of the full step when a wall or target stopped the
                // ray. There is a 5 mm tolerance.
                bool blocked = Vector3.Distance(endpoint, reached) < step - .005f;
                flight += step; endpoint = reached;
                if (hit || blocked || flight >= range)
                {
                    contacted = true; hitAt = fixedAge; target = hit;
                    // If nothing was hit or the damage did not land, the action resolves without a
                    // pull. Only movable targets are pulled, and they are staggered for 0.6 s.
                    if (target && CombatUtility.Deal(characterBody, target, 2f, 1f, endpoint, Vector3.zero)) { pulling = CombatUtility.Movable(target.body); previousVictim = target.body.footPosition; if (pulling) CombatUtility.Stagger(target.body, .6f); } else { target = null; resolved = true; }
                }
            }
            else if (target)
            {
                // The hook releases the target if it died, became invincible or immune, or moved
                // more than 6 m since the last step.
                if (!target.alive || target.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || target.body.HasBuff(RoR2Content.Buffs.Immune) || Vector3.Distance(previousVictim, target.body.footPosition) > 6f)
                {
                    resolved = true;
                    target = null;
                }
                else if (pulling)
                {
                    // The destination is 2 m ahead of the caster's feet along the flattened aim.
                    // It is snapped to ground found within 5 m below a point 2 m above it.
                    Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized, destination = characterBody.footPosition + flat * 2f;
                    if (Physics.Raycast(destination + Vector3.up * 2f, Vector3.down, out var ground, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) destination = ground.point;
                    Vector3 delta = destination - target.body.footPosition;
                    // Pull speed is capped at 45 m/s, about 0.9 m per 0.02 s step. On a block the
                    // move is shortened to keep a 0.08 m gap from the wall.
                    float requested = Mathf.Min(delta.magnitude, 45f * Time.fixedDeltaTime), distance = CombatUtility.Clearance(target.body, delta.normalized, requested + .08f, out bool blocked);
                    if (blocked) requested = Mathf.Max(0f, distance - .08f);
                    if (requested > .001f)
                    {
                        TeleportHelper.TeleportBody(target.body, target.body.footPosition + delta.normalized * requested);
                        // Velocity is zeroed so the victim's motor does not carry leftover
                        // momentum past the teleported position.
                        target.body.characterMotor.velocity = Vector3.zero;
                        SuccessfulPull = true;
                    }
                    previousVictim = target.body.footPosition; endpoint = target.body.corePosition;
                    // The slam fires when the path is blocked, the target is within 0.3 m, or 0.45
                    // s has passed since contact.
                    if (blocked || delta.magnitude < .3f || fixedAge - hitAt >= .45f) Slam();
                }
                else { endpoint = target.body.corePosition; previousVictim = target.body.footPosition; if (fixedAge - hitAt >= .28f) Slam(); }
            }
        }
        // Once resolved, the chain token is released right away rather than waiting for OnExit.
        if (NetworkServer.active && chains && fixedAge >= anticipation && !resolved) chains.Set(true, endpoint, chainToken); if (NetworkServer.active && chains && resolved) chains.End(chainToken);
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }
    void Slam()
    {
        // Resolved is set first, so the slam runs at most once even when the target is already
        // gone.
        resolved = true; if (!target || !target.alive) return;
        Vector3 site = target.body.corePosition;
        // The slam hits a 4 m sphere around the target with coefficient 4 and proc 0.5. It has no
        // arc limit and pushes victims outward with force 500.
        var hits = CombatUtility.Area(characterBody, site, 4f, 4f, .5f, null, -1f, 500f);
        SlamVictims = hits.Count; foreach (var health in hits) CombatUtility.Stagger(health.body, .35f);
        var progress = GetComponent<AsteriusProgress>(); if (progress) progress.SentenceSlam(SlamVictims, SuccessfulPull);
        Zenlelin.Pantheon.FeedbackAudio.Play(gameObject, "Play_loader_m2_impact", .12f, "impact");
    }
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); }
}
