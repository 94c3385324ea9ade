/*
 * Each boss attack is an entity state that runs through three timed stages: windup, impact and
 * recovery. The base state fixes an attack direction on entry, either toward the AI's current
 * enemy or along the aim ray. It serializes that direction together with the elapsed age, so
 * clients start their presentation at the server's point in the attack. Each frame it pulses the
 * presentation once per newly reached impact, and only the server advances to the next state. The
 * three subclasses do their own server-side work: PrismVolley fires a fan of projectiles,
 * Shatterclaw sweeps an arc of melee hits, and BasaltRush pushes the motor forward through root
 * motion.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss;

public abstract class PrismantleAttackState : EntityStates.BaseState
{
    protected PrismantleCombatPresentation presentation;
    private bool receivedSnapshot;
    private float snapshotAge;
    public abstract int AttackId { get; }
    public abstract float Windup { get; }
    public abstract float ImpactDuration { get; }
    public abstract float Recovery { get; }
    public float Duration => Windup + ImpactDuration + Recovery;
    /// <summary>
    /// On a client that received a snapshot, the server's age at serialization is added to the
    /// local fixedAge, so the visible phase matches the server's; on the server this is just
    /// fixedAge.
    /// </summary>
    public float PresentationAge => fixedAge + (!NetworkServer.active && receivedSnapshot ? snapshotAge : 0f);
    /// <summary>
    /// With Shatterclaw's timings (1.0, 0.3), an age of 1.1 gives phase 1 and an age of 1.5 gives
    /// phase 2.
    /// </summary>
    public int Phase => PresentationAge < Windup ? 0 : PresentationAge < Windup + ImpactDuration ? 1 : 2;
    protected Vector3 committedDirection = Vector3.forward;
    public Vector3 Direction => committedDirection;
    protected bool AttackerAlive => characterBody && characterBody.healthComponent && characterBody.healthComponent.alive;
    public override void OnEnter()
    {
        base.OnEnter();
        // OnDeserialize sets receivedSnapshot, and when it is set the server's direction is kept
        // instead of being recomputed here.
        if (!receivedSnapshot)
        {
            var raw = GetAimRay().direction;
            // The AI is only looked up on the server; clients use the aim ray.
            var ai = NetworkServer.active && characterBody.master ? characterBody.master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
            if (ai && ai.enabled && ai.currentEnemy.gameObject)
            {
                var targetBody = ai.currentEnemy.gameObject.GetComponent<CharacterBody>();
                var toTarget = (targetBody ? targetBody.corePosition : ai.currentEnemy.gameObject.transform.position) - GetAimRay().origin;
                // An offset that is non-finite or nearly zero leaves the aim-ray direction in
                // place.
                if (CombatGeometry.Finite(toTarget) && toTarget.sqrMagnitude > 0.001f) raw = toTarget.normalized;
            }
            // A zero aim direction falls back to the body's facing.
            committedDirection = raw.sqrMagnitude > 0.001f ? raw.normalized : characterBody.transform.forward;
        }
        presentation = GetComponent<PrismantleCombatPresentation>();
        if (presentation) { presentation.SetMovementLock(true); presentation.BeginAttack(AttackId, Duration, committedDirection, PresentationAge); }
        // Starting the count at the current age keeps a client that enters mid-attack from
        // replaying pulses that already happened.
        presentedImpacts = ImpactCountAt(PresentationAge);
        StartAimMode(Duration);
    }
    private bool ended;
    private int presentedImpacts;

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // When the attacker is dead, the server switches to Idle and clients simply stop updating.
        if (!AttackerAlive) { if (NetworkServer.active) outer.SetNextState(new EntityStates.Idle()); return; }
        int impacts = ImpactCountAt(PresentationAge);
        // A loop rather than a single check, so several impacts crossed in one tick each get their
        // own pulse.
        while (presentedImpacts < impacts)
        {
            presentedImpacts++;
            if (presentation) presentation.PulseImpact(AttackId, characterBody.corePosition, committedDirection);
        }
        // Ending is timed by fixedAge on the server only; clients leave when the server's state
        // change reaches them.
        if (NetworkServer.active && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    /// <summary>
    /// By default there is one impact, counted from the end of windup onward.
    /// </summary>
    protected virtual int ImpactCountAt(float age) => age >= Windup ? 1 : 0;
    public override void OnExit()
    {
        // The ended flag makes EndAttack and the movement unlock run at most once.
        if (!ended && presentation) { ended = true; presentation.EndAttack(); presentation.SetMovementLock(false); }
        base.OnExit();
    }
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(committedDirection);
        writer.Write(PresentationAge);
    }
    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        var d = reader.ReadVector3();
        // A direction that is non-finite or zero becomes world forward.
        committedDirection = CombatGeometry.Finite(d) && d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
        float age = reader.ReadSingle();
        // A NaN or infinite age becomes 0, and any other age is clamped to 0..Duration.
        snapshotAge = float.IsNaN(age) || float.IsInfinity(age) ? 0f : Mathf.Clamp(age, 0f, Duration);
        receivedSnapshot = true;
    }
}

public sealed class PrismVolley : PrismantleAttackState
{
    public override int AttackId => 0;
    public override float Windup => 0.90f;
    public override float ImpactDuration => 0.48f;
    public override float Recovery => 0.65f;
    /// <summary>
    /// There is one impact per bolt, 0.12 s apart, capped at 5: age 0.90 gives 1, 1.02 gives 2, and
    /// 1.38 gives floor(4)+1 = 5.
    /// </summary>
    protected override int ImpactCountAt(float age) => age < Windup ? 0 : Mathf.Clamp(Mathf.FloorToInt((age - Windup) / 0.12f) + 1, 0, 5);
    public int ReleasedBolts => fired;
    private int fired;
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!NetworkServer.active || !AttackerAlive) return;
        // Bolt n is due at Windup + n*0.12, and a single tick may fire several overdue bolts.
        while (AttackerAlive && fired < 5 && fixedAge >= Windup + fired * 0.12f)
        {
            // The values 0..4 for fired give yaw offsets of -24, -12, 0, 12 and 24 degrees around
            // the world up axis.
            var dir = Quaternion.AngleAxis((fired - 2) * 12f, Vector3.up) * committedDirection;
            // The counter advances even when no projectile can be spawned, so a missed bolt is
            // never retried.
            fired++;
            if (PrismantleContent.CrystalProjectile && ProjectileManager.instance)
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                    projectilePrefab = PrismantleContent.CrystalProjectile,
                    owner = gameObject, position = GetAimRay().origin,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    damage = damageStat * 1.20f, force = 120f, crit = RollCrit(),
                    speedOverride = 45f
                });
        }
    }
}

public sealed class Shatterclaw : PrismantleAttackState
{
    /// <summary>
    /// Shared by every sample across the whole attack, so each health component is damaged at most
    /// once per claw.
    /// </summary>
    private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
    public override int AttackId => 1;
    public override float Windup => 1.00f;
    public override float ImpactDuration => 0.30f;
    public override float Recovery => 0.80f;
    public int DamageHitCount => victims.Count;
    private float previousContactAge;
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Nothing further happens once the contact window has been fully sampled.
        if (!NetworkServer.active || !AttackerAlive || fixedAge < Windup || previousContactAge >= ImpactDuration) return;
        float contactAge = Mathf.Clamp(fixedAge - Windup, 0f, ImpactDuration);
        // The span since the last tick is split into steps of about 0.025 s; a 0.02 s span gives 1
        // step, and because the loop includes both ends it makes 2 HitArea calls.
        int samples = Mathf.Max(1, Mathf.CeilToInt((contactAge - previousContactAge) / 0.025f));
        var flat = Vector3.ProjectOnPlane(committedDirection, Vector3.up).normalized;
        if (flat.sqrMagnitude < 0.001f) flat = characterBody.transform.forward;
        for (int s = 0; s <= samples; s++)
        {
            // t runs 0..1 over the impact window, so the swing yaws from -50 to +50 degrees around
            // the flattened direction.
            float t = Mathf.Lerp(previousContactAge, contactAge, s / (float)samples) / ImpactDuration;
            var dir = Quaternion.AngleAxis(Mathf.Lerp(-50f, 50f, t), Vector3.up) * flat;
            // Because from equals to, the query is a 10-unit sphere; hits must lie within 10
            // degrees of the current swing direction and 60 degrees of the flat forward, and take
            // 2.5x damage.
            CombatGeometry.HitArea(characterBody, characterBody.corePosition, characterBody.corePosition,
                10f, dir, Mathf.Cos(10f * Mathf.Deg2Rad), flat,
                0.5f, victims, 2.5f);
        }
        previousContactAge = contactAge;
    }
}

public sealed class BasaltRush : PrismantleAttackState
{
    private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
    public override int AttackId => 2;
    public override float Windup => 1.10f;
    /// <summary>
    /// Equal to 18/22: the maximum rush distance divided by the per-second step speed used below.
    /// </summary>
    public override float ImpactDuration => 0.8181818f;
    public override float Recovery => 1.00f;
    /// <summary>
    /// One pulse when the rush starts and a second when the window ends.
    /// </summary>
    protected override int ImpactCountAt(float age) => age < Windup ? 0 : age < Windup + ImpactDuration ? 1 : 2;
    public int DamageHitCount => victims.Count;
    public float ActualTravel => travelled;
    public bool StoppedByTerrain => stopped;
    private float travelled;
    private bool stopped;
    private bool ownsMotion;
    /// <summary>
    /// ownedPending is the root motion this state added that has not yet been consumed;
    /// expectedRootMotion is the motor's root motion right after that addition, and is used to tell
    /// whether the motor has consumed it since.
    /// </summary>
    private Vector3 previousPosition, previousCore, ownedPending, expectedRootMotion;
    public override void OnEnter()
    {
        base.OnEnter();
        // The rush is horizontal only; a vertical or zero direction falls back to the flattened
        // facing.
        committedDirection = Vector3.ProjectOnPlane(committedDirection, Vector3.up).normalized;
        if (committedDirection.sqrMagnitude < 0.001f) committedDirection = Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;
        previousPosition = CombatGeometry.MotorPosition(characterBody);
        previousCore = characterBody.corePosition;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!NetworkServer.active || !AttackerAlive || !characterMotor) return;
        if (fixedAge < Windup) return;
        var current = CombatGeometry.MotorPosition(characterBody);
        if (ownsMotion)
        {
            // Only forward progress along the rush direction counts toward the 18-unit cap.
            travelled += Mathf.Max(0f, Vector3.Dot(current - previousPosition, committedDirection));
            // The capsule spans the core's movement over the last tick; the -1 dot limits disable
            // both angle filters, so anything swept is hit for 3x damage.
            CombatGeometry.HitArea(characterBody, previousCore, characterBody.corePosition, Mathf.Max(2f, characterBody.radius + 1.2f),
                committedDirection, -1f, committedDirection, -1f, victims, 3f);
        }
        previousPosition = current;
        previousCore = characterBody.corePosition;
        // If root motion no longer matches what was left last tick, the motor consumed it (or
        // something else changed it), so nothing is counted as still pending.
        if ((characterMotor.rootMotion - expectedRootMotion).sqrMagnitude > 0.000001f) ownedPending = Vector3.zero;
        if (stopped || fixedAge >= Windup + ImpactDuration || travelled >= 18f) { StopRush(); return; }
        float alreadyQueued = Mathf.Max(0f, Vector3.Dot(characterMotor.rootMotion, committedDirection));
        // The step is 22 units per second capped by the remaining distance: with dt = 0.02 it is
        // 0.44, unless 18 minus the travelled and queued distance is smaller.
        float step = Mathf.Min(22f * Time.fixedDeltaTime, Mathf.Max(0f, 18f - travelled - alreadyQueued));
        // The rush stops for good if a wall is closer than the step, or if there is no stable
        // ground one step plus the body radius ahead.
        if (CombatGeometry.Clearance(characterBody, committedDirection, step) < step ||
            !CombatGeometry.GroundAhead(characterBody, committedDirection * (step + characterBody.radius))) { stopped = true; StopRush(); return; }
        // Horizontal velocity is cleared so that only root motion moves the body, while gravity
        // still applies.
        characterMotor.velocity = Vector3.up * characterMotor.velocity.y;
        ownedPending += committedDirection * step;
        characterMotor.rootMotion += committedDirection * step;
        expectedRootMotion = characterMotor.rootMotion;
        ownsMotion = true;
    }
    private void StopRush()
    {
        if (!ownsMotion || !characterMotor) return;
        // Unconsumed motion is withdrawn only while root motion is still exactly what this state
        // left, so other contributions are not subtracted.
        if (ownedPending.sqrMagnitude > 0f && (characterMotor.rootMotion - expectedRootMotion).sqrMagnitude < 0.000001f) characterMotor.rootMotion -= ownedPending;
        ownedPending = Vector3.zero;
        characterMotor.velocity = Vector3.up * characterMotor.velocity.y;
        ownsMotion = false;
    }
    public override void OnExit()
    {
        if (NetworkServer.active)
        {
            // Accounts for and hits along the last segment moved since the final FixedUpdate.
            if (ownsMotion && AttackerAlive)
            {
                var final = CombatGeometry.MotorPosition(characterBody);
                travelled += Mathf.Max(0f, Vector3.Dot(final - previousPosition, committedDirection));
                CombatGeometry.HitArea(characterBody, previousCore, characterBody.corePosition, Mathf.Max(2f, characterBody.radius + 1.2f),
                    committedDirection, -1f, committedDirection, -1f, victims, 3f);
            }
            StopRush();
        }
        base.OnExit();
    }
}
