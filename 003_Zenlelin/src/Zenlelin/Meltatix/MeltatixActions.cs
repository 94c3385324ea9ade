/*
 * Entity states for one character's shield-and-sword kit: timed melee strikes, a bracing counter,
 * projectile deflection, guarded dashes, a javelin throw and a planted banner, plus the banner's
 * healing behaviour. Every action derives from one base state that fixes a duration, clears any
 * standing guard and can raise its own guard through the body's ShieldController, whose counters
 * the actions also bump as they land. Damage and deflection resolve only on the server, while
 * sounds and timing run on every side. Movement states push root motion on the authority and
 * serialize their direction and distance so other sides replay the same displacement.
 */
using System.Collections.Generic;
using EntityStates;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    /// <summary>
    /// Shared base: Begin must run first in OnEnter because it sets Duration and caches shield,
    /// which Guard, LowerGuard and Progress depend on.
    /// </summary>
    public abstract class MeltatixActionState : BaseSkillState, IMeltatixActionPose
    {
        public abstract MeltatixPoseKind PoseKind { get; }
        public float Duration { get; protected set; }
        /// <summary>
        /// Normalized time; for example Duration 0.5 and fixedAge 0.2 give 0.4, and a zero Duration
        /// yields 0 rather than dividing by zero.
        /// </summary>
        public float Progress => Duration > 0f ? Mathf.Clamp01(fixedAge / Duration) : 0f;
        /// <summary>
        /// Latched once the action's effect has happened, so per-tick checks fire at most once.
        /// </summary>
        public bool Fired { get; protected set; }
        public int ComboIndex { get; protected set; }

        protected ShieldController shield;
        /// <summary>
        /// True only while a guard raised by this state is standing.
        /// </summary>
        protected bool ownsGuard;
        /// <summary>
        /// Captured when this state raises its guard and handed back to EndGuard, so LowerGuard
        /// names the guard this state started.
        /// </summary>
        private int guardGeneration;

        /// <summary>
        /// Clears whatever guard is standing before a subclass may raise its own, which is why
        /// Guard must be called after Begin; aim mode is held 0.2 s past the action's end.
        /// </summary>
        protected void Begin(float duration)
        {
            Duration = duration;
            shield = GetComponent<ShieldController>();
            if (shield)
                shield.EndGuard();
            StartAimMode(duration + 0.2f, false);
        }

        /// <summary>
        /// Without a ShieldController ownsGuard stays false and LowerGuard does nothing; sprinting
        /// is cancelled either way.
        /// </summary>
        protected void Guard(bool perfect)
        {
            if (shield)
            {
                shield.BeginGuard(perfect);
                guardGeneration = shield.GuardGeneration;
                ownsGuard = true;
            }
            characterBody.isSprinting = false;
        }

        /// <summary>
        /// Safe to call every tick: ownsGuard is cleared after the first call, so EndGuard runs
        /// only once per raised guard.
        /// </summary>
        protected void LowerGuard()
        {
            if (ownsGuard && shield)
                shield.EndGuard(guardGeneration);
            ownsGuard = false;
        }

        /// <summary>
        /// Drops this state's guard so it cannot outlive an interrupted or finished action.
        /// </summary>
        public override void OnExit()
        {
            LowerGuard();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    /// <summary>Base melee action with vanilla-timed authored damage.</summary>
    public abstract class AlternativeMelee : MeltatixActionState
    {
        /// <summary>
        /// Whether this swing carries the riposte bonus; decided locally in OnEnter unless
        /// OnDeserialize already supplied it.
        /// </summary>
        public bool Empowered { get; private set; }
        /// <summary>
        /// Set by OnDeserialize so OnEnter keeps the networked Empowered value instead of the local
        /// riposte result.
        /// </summary>
        private bool received;

        /// <summary>
        /// Divided by attack speed in OnEnter to get the real duration.
        /// </summary>
        protected abstract float BaseDuration { get; }
        protected abstract float Coefficient { get; }

        /// <summary>Distance at the resolved active moment.</summary>
        protected virtual float Reach => 2.4f;
        /// <summary>Width at the resolved active moment.</summary>
        protected virtual float Width => 0.85f;
        /// <summary>Normalized moment to resolve; override per attack.</summary>
        protected virtual float DamageMoment => 0.36f;
        /// <summary>
        /// Passed to AlternativeCombat.Melee; unlimited unless a subclass narrows it.
        /// </summary>
        protected virtual int MaxTargets => int.MaxValue;

        /// <summary>
        /// Duration example: BaseDuration 0.6 at attack speed 1.5 gives 0.4 s; the 0.01 floor keeps
        /// a zero or negative attack speed from dividing by zero.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(BaseDuration / Mathf.Max(0.01f, attackSpeedStat));

            // The riposte is consumed on every entry; its result decides Empowered only when no
            // networked value arrived.
            bool readyRiposte = shield && shield.ConsumeRiposte();
            if (!received)
                Empowered = readyRiposte;

            // Counts each swing started, hit or miss.
            if (shield)
                shield.SwordAttackCount++;
            if (GetModelAnimator())
                GetModelAnimator().SetBool("Sword.active", true);
        }

        /// <summary>
        /// Sound plays on every side but damage only on the server, so clients always get 0; with
        /// useRiposte and Empowered the coefficient is scaled, e.g. 2 times a RiposteMultiplier of
        /// 1.5 gives 3.
        /// </summary>
        protected int Strike(float coefficient, float proc, float reach, float width,
            float stagger = 0f, bool useRiposte = true)
        {
            FeedbackAudio.Play(gameObject, "Play_merc_sword_swing");

            if (!NetworkServer.active)
                return 0;
            int hits = AlternativeCombat.Melee(characterBody,
                coefficient * (useRiposte && Empowered ? CombatTuning.RiposteMultiplier.Value : 1f),
                proc, reach, width, stagger, push: 250f, maxTargets: MaxTargets);
            // AlternativeMeleeHitCount grows by every target struck, SwordHitCount by one per
            // strike that hit anything.
            if (hits > 0 && shield)
            {
                shield.AlternativeMeleeHitCount += hits;
                shield.SwordHitCount++;
                shield.NoteMeleeHit();
            }
            return hits;
        }

        /// <summary>
        /// FireWindow runs on all sides to keep sounds and Fired in step, but only the authority
        /// ends the state.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            FireWindow();
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// The one-window default. Combos override this.
        /// </summary>
        protected virtual void FireWindow()
        {
            // Example: Duration 0.5 with the default DamageMoment 0.36 fires once fixedAge reaches
            // 0.18; Fired keeps it to one strike.
            if (!Fired && Progress >= DamageMoment)
            {
                Fired = true;
                Strike(Coefficient, 1f, Reach, Width);
            }
        }

        public override void OnExit()
        {
            // Cleared before base.OnExit lowers the guard.
            if (GetModelAnimator())
                GetModelAnimator().SetBool("Sword.active", false);
            base.OnExit();
        }

        /// <summary>
        /// Write and read order must match: base fields first, then Empowered.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Empowered);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Marks the value as supplied so OnEnter does not overwrite it.
            Empowered = reader.ReadBoolean();
            received = true;
        }
    }

    /// <summary>
    /// A long, narrow reach that stops at the first target.
    /// </summary>
    public sealed class MeasuredThrust : AlternativeMelee
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Thrust;
        protected override float BaseDuration => AlternativeTuning.ThrustInterval.Value;
        protected override float Coefficient => AlternativeTuning.ThrustDamage.Value;
        protected override float Reach => 3.4f;
        protected override float Width => 0.35f;
        protected override int MaxTargets => 1;
    }

    /// <summary>
    /// A short guarded cut using the default strike moment.
    /// </summary>
    public sealed class ShieldsideCut : AlternativeMelee
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.GuardedCut;
        protected override float BaseDuration => AlternativeTuning.CutInterval.Value;
        protected override float Coefficient => AlternativeTuning.CutDamage.Value;
        protected override float Reach => 2.1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Raised after base.OnEnter because Begin there ends any standing guard, which would
            // drop this one if the order were reversed.
            Guard(false);
        }

        public override void FixedUpdate()
        {
            // With the inherited DamageMoment of 0.36 the strike lands while guarded and the guard
            // drops at 0.45.
            base.FixedUpdate();
            // The cut is brief and an attack, not an infinite guard.
            if (Progress >= 0.45f)
                LowerGuard();
        }
    }

    /// <summary>
    /// Three strikes in one state; the last is a heavier finisher with more reach and stagger.
    /// </summary>
    public sealed class LegionCombination : AlternativeMelee
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Combo;
        protected override float BaseDuration => AlternativeTuning.ComboDuration.Value;
        protected override float Coefficient => AlternativeTuning.ComboDamage.Value;
        // Out of reach: FireWindow below owns all three hits.
        protected override float DamageMoment => 2f;

        /// <summary>
        /// Normalized times of the three strikes, in rising order, which the while loop relies on.
        /// </summary>
        private static readonly float[] Moments = { 0.2f, 0.46f, 0.74f };
        /// <summary>
        /// Index of the next strike still due; it also feeds ComboIndex.
        /// </summary>
        private int nextStrike;

        /// <summary>
        /// A long tick that moves Progress from 0.1 to 0.5 fires strikes 0 and 1 in the same call;
        /// the first two use proc 0.7 and reach 2.4 with no stagger, and only the first can take
        /// the riposte bonus.
        /// </summary>
        protected override void FireWindow()
        {
            // Every strike whose moment has passed, in order.
            while (nextStrike < Moments.Length && Progress >= Moments[nextStrike])
            {
                ComboIndex = nextStrike;
                bool finisher = nextStrike == 2;
                Strike(finisher ? AlternativeTuning.ComboFinisher.Value : Coefficient,
                    finisher ? 1f : 0.7f, finisher ? 2.7f : 2.4f, 0.85f,
                    finisher ? 0.35f : 0f, useRiposte: nextStrike == 0);
                nextStrike++;
                // Marks that at least one strike has happened.
                Fired = true;
            }
        }
    }

    /// <summary>
    /// A brace then a swing on a fixed 0.7 s that ignores attack speed: the perfect guard stands
    /// until 0.38 s and the swing lands at 0.48 s.
    /// </summary>
    public sealed class ShieldCounter : MeltatixActionState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Counter;
        public bool SuccessfulBrace { get; private set; }
        /// <summary>
        /// Block count at entry; any rise by swing time means something was blocked during the
        /// brace.
        /// </summary>
        private int initialBlocks;

        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.7f);
            // Read before Guard so only blocks after the brace begins count.
            initialBlocks = shield ? shield.BlockedHitCount : 0;
            Guard(true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.38f)
                LowerGuard();

            if (!Fired && fixedAge >= 0.48f)
            {
                Fired = true;
                // Judged from each side's local shield counter; only the server applies the
                // damage.
                SuccessfulBrace = shield && shield.BlockedHitCount > initialBlocks;
                FeedbackAudio.Play(gameObject, "Play_merc_sword_swing");
                if (NetworkServer.active)
                {
                    // A successful brace doubles the coefficient, e.g. CounterDamage 3 becomes 6,
                    // and raises stagger from 0.2 to 0.5; push is 650.
                    int hits = AlternativeCombat.Melee(characterBody,
                        AlternativeTuning.CounterDamage.Value * (SuccessfulBrace ? 2f : 1f), 1f,
                        2.8f, 1f, SuccessfulBrace ? 0.5f : 0.2f, 650f);
                    if (hits > 0 && shield)
                    {
                        shield.CountersLanded += hits;
                        shield.NoteMeleeHit();
                    }
                }
            }

            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// For 0.75 s under guard, the server turns hostile projectiles within 4 m around to fly along
    /// the owner's aim.
    /// </summary>
    public sealed class Deflection : MeltatixActionState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Deflection;
        /// <summary>
        /// Damage-type bits that disqualify a projectile; any overlap with its damage type rejects
        /// it.
        /// </summary>
        private const uint ExcludedDamageTypes = 0x84210040u;
        /// <summary>
        /// Reused overlap buffer; colliders beyond its 128 slots are not seen in that tick.
        /// </summary>
        private readonly Collider[] nearby = new Collider[128];

        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.75f);
            Guard(false);
            if (shield)
                shield.Deflecting = true;
        }

        /// <summary>
        /// Rescanned every tick on the server. A projectile with several colliders is redirected
        /// once, because redirecting clears CanBeParried and moves it to the owner's team, so its
        /// later colliders fail the checks and the deflect counter rises once.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active)
            {
                int mask = LayerIndex.projectile.mask | LayerIndex.projectileWorldOnly.mask | LayerIndex.projectilePierce.mask;
                // Triggers are included so trigger-only projectile colliders are found.
                int count = Physics.OverlapSphereNonAlloc(characterBody.corePosition, 4f, nearby, mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < count; i++)
                {
                    var controller = nearby[i] ? nearby[i].GetComponentInParent<ProjectileController>() : null;
                    if (TryRedirect(characterBody, controller))
                    {
                        Fired = true;
                        if (shield)
                            shield.ProjectilesDeflected++;
                    }
                    // Clears the slot so the buffer keeps no collider references between ticks.
                    nearby[i] = null;
                }
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Admits only parryable, deletable, server-side projectiles driven by ProjectileSimple
        /// with a ProjectileDamage, which TryRedirect then uses without null checks; zones,
        /// steering projectiles, this kit's own pilum and banner, and excluded damage types are
        /// refused.
        /// </summary>
        internal static bool Eligible(ProjectileController projectile)
        {
            if (!projectile || !projectile.CanBeParried ||
                projectile.cannotBeDeleted || projectile.isPrediction ||
                projectile.clientAuthorityOwner != null ||
                !projectile.GetComponent<ProjectileSimple>() ||
                projectile.GetComponent<ProjectileDotZone>() ||
                projectile.GetComponent<ProjectileSteerTowardTarget>() ||
                projectile.GetComponent<PinningPilumFlight>() ||
                projectile.GetComponent<ResolveBanner>())
                return false;
            var damage = projectile.GetComponent<ProjectileDamage>();
            return damage && ((uint)damage.damageType.damageType & ExcludedDamageTypes) == 0;
        }

        /// <summary>
        /// Server only; rejects projectiles launched by the owner's team or the neutral team. The
        /// optional angle replaces the guard cone with a cone of that width.
        /// </summary>
        internal static bool TryRedirect(CharacterBody owner, ProjectileController projectile, float radius = 4f, float? angle = null)
        {
            if (!NetworkServer.active || !owner || !Eligible(projectile) ||
                !projectile.owner ||
                TeamComponent.GetObjectTeam(projectile.owner) == owner.teamComponent.teamIndex ||
                TeamComponent.GetObjectTeam(projectile.owner) == TeamIndex.Neutral)
                return false;
            Vector3 origin = projectile.transform.position - owner.corePosition;
            // The radius is the caller's overlap sphere (4 m for Deflection). The projectile must
            // also be inside the guard cone (or the given cone width), flying toward the owner
            // (positive dot product with -origin), and visible with no world geometry between.
            if (origin.sqrMagnitude > radius * radius ||
                !(angle.HasValue ? MeltatixDashGuard.WithinCone(owner.inputBank.aimDirection, origin, angle.Value) : ShieldController.WithinGuardCone(owner.inputBank.aimDirection, origin)) ||
                Vector3.Dot(projectile.transform.forward, -origin) <= 0f ||
                Physics.Linecast(owner.corePosition, projectile.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return false;

            // Collisions with the launcher's team are switched off before the team changes, and
            // switched on for the owner's team afterwards.
            TeamIndex launcher = TeamComponent.GetObjectTeam(projectile.owner);
            MeltatixJavelinTeamFilter.SetTeamCollisions(projectile, launcher, false);
            projectile.Networkowner = owner.gameObject;
            projectile.teamFilter.teamIndex = owner.teamComponent.teamIndex;
            // Cleared so the same projectile cannot be deflected again.
            projectile.CanBeParried = false;
            Vector3 direction = owner.inputBank.aimDirection.normalized;
            projectile.transform.rotation = Util.QuaternionSafeLookRotation(direction);
            var simple = projectile.GetComponent<ProjectileSimple>();
            simple.updateAfterFiring = true;
            var body = projectile.GetComponent<Rigidbody>();
            if (body)
                body.velocity = direction * Mathf.Max(20f, simple.desiredForwardSpeed);
            var projectileDamage = projectile.GetComponent<ProjectileDamage>();
            // Damage is rebuilt from the owner's stats rather than kept from the launcher, and
            // crit is rolled anew.
            projectileDamage.damage = owner.damage * AlternativeTuning.DeflectionDamage.Value;
            projectileDamage.crit = Util.CheckRoll(owner.crit, owner.master);
            projectile.procCoefficient = Mathf.Clamp(
                projectile.procCoefficient, 0f, 1f);
            MeltatixJavelinTeamFilter.SetTeamCollisions(projectile, owner.teamComponent.teamIndex, true);
            if (CombatContent.SwordHit)
                EffectManager.SpawnEffect(CombatContent.SwordHit, new EffectData { origin = projectile.transform.position, scale = 0.8f }, true);
            return true;
        }
    }

    /// <summary>
    /// Moves the body a set distance along a flat Direction over Duration. The authority feeds root
    /// motion in per-tick slices, the server sweeps between successive positions, and the Weapon
    /// machine is reset on entry.
    /// </summary>
    public abstract class MeltatixMovementState : MeltatixActionState
    {
        public Vector3 Direction { get; private set; }
        public bool StoppedByWall { get; private set; }
        /// <summary>
        /// Planned travel, sanitized in OnEnter; it may come from BaseDistance, a subclass or the
        /// network.
        /// </summary>
        protected float distance;
        /// <summary>
        /// Core position from the previous tick, the start of the next sweep segment.
        /// </summary>
        protected Vector3 previous;
        /// <summary>
        /// Travel already issued to the motor by this side.
        /// </summary>
        private float issuedTravel;
        public float TravelDistance => distance;
        /// <summary>Travel the state has actually issued.</summary>
        public float IssuedTravel => issuedTravel;
        /// <summary>
        /// True once OnDeserialize has supplied Direction and distance.
        /// </summary>
        protected bool ReceivedMovement { get; private set; }
        protected abstract float BaseDuration { get; }
        protected abstract float BaseDistance { get; }
        /// <summary>Largest admitted displacement.</summary>
        protected virtual float MaximumDistance => BaseDistance;

        public override void OnEnter()
        {
            base.OnEnter();
            // Duration is not scaled by attack speed.
            Begin(BaseDuration);
            if (!ReceivedMovement)
                distance = BaseDistance;
            // Called before the clamp because a subclass may set distance here.
            Vector3 direction = ChooseDirection();
            // Non-finite distances fall back to BaseDistance, then are clamped; a received 20 for
            // Interpose becomes 14.
            distance = Mathf.Clamp(
                float.IsNaN(distance) || float.IsInfinity(distance) ?
                    BaseDistance : distance,
                0f, MaximumDistance);
            // Zero and non-finite aim have no direction; character
            // forward is the finite deterministic fallback.
            if (Direction.sqrMagnitude < 0.001f)
                Direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (Direction.sqrMagnitude < 0.001f)
                Direction = characterDirection.forward;
            previous = characterBody.corePosition;

            // Movement cancels whatever the weapon machine is doing.
            if (isAuthority)
                foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                    if (machine != outer && machine.customName == "Weapon")
                        machine.SetNextStateToMain();
            characterBody.isSprinting = false;
        }

        protected virtual Vector3 ChooseDirection()
        {
            return inputBank.aimDirection;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every side so previous stays current even where no sweep happens.
            Vector3 now = characterBody.corePosition;
            // A jump far beyond one frame's travel is a position correction,
            // not movement, and sweeps nothing.
            if (NetworkServer.active &&
                Vector3.Distance(previous, now) <= 4f + distance * Time.fixedDeltaTime / Duration * 3f)
                Sweep(previous, now);
            // Updated even when the sweep is skipped, so the next segment starts after the
            // correction.
            previous = now;
            if (!isAuthority)
                return;
            if (characterMotor)
            {
                // Per-tick slice scaled by move speed over 7 with a 0.5 floor and capped by what
                // remains; 7 m over 0.3 s at move speed 7 and a 1/60 s step is about 0.39 m, and
                // about 0.78 m at speed 14.
                float requested = Mathf.Min(Mathf.Max(0f, distance - issuedTravel),
                    distance / Duration * Mathf.Max(0.5f, moveSpeedStat / 7f) * Time.fixedDeltaTime);

                float available = requested;
                // Probes 0.1 m beyond the request; when the capsule is blocked, travel stops 0.1 m
                // short of the obstacle and the state ends this tick.
                float clearance = ShieldCharge.TerrainClearance(characterBody, Direction, requested + 0.1f, out bool capsuleBlocked);
                if (capsuleBlocked)
                {
                    available = Mathf.Max(0f, clearance - 0.1f);
                    StoppedByWall = true;
                }
                // Clear the motor's own intent before adding ours.
                characterMotor.moveDirection = Vector3.zero;
                // Vertical velocity is kept so gravity and jumps still apply.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                characterMotor.rootMotion += Direction * available;
                issuedTravel += available;
            }

            // Ends on timeout, a wall, or once all planned travel is issued; only the authority
            // reaches this check.
            if (fixedAge >= Duration || StoppedByWall || issuedTravel >= distance)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The motor outlives the state and copies moveDirection into velocity
            // while grounded; the last active frame's direction would keep walking
            // a character whose displacement had already completed.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            }
            // Completed runs on the server for a living body only, and only if the state lasted
            // 0.05 s or had at most 0.1 m to travel, so a near-instant interruption does not
            // count.
            if (NetworkServer.active && characterBody.healthComponent && characterBody.healthComponent.alive)
            {
                if (fixedAge >= 0.05f || distance <= 0.1f)
                    Completed();
            }
            base.OnExit();
        }

        /// <summary>
        /// Server-side hook for each segment travelled in a tick; empty by default.
        /// </summary>
        protected virtual void Sweep(Vector3 from, Vector3 to)
        {
        }

        /// <summary>
        /// Server-side hook for a finished or long-enough move; empty by default.
        /// </summary>
        protected virtual void Completed()
        {
        }

        /// <summary>
        /// Subclasses append after these two fields and must read in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Direction);
            writer.Write(distance);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Vector3 direction = reader.ReadVector3();
            // A non-finite direction becomes zero so OnEnter falls back to ChooseDirection;
            // distance is taken raw and sanitized in OnEnter.
            Direction = float.IsNaN(direction.sqrMagnitude) ||
                float.IsInfinity(direction.sqrMagnitude) ? Vector3.zero :
                Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            distance = reader.ReadSingle();
            ReceivedMovement = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// A guarded 7 m step over 0.3 s that ends by regrouping the roster.
    /// </summary>
    public sealed class RallyStep : MeltatixMovementState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Dodge;
        protected override float BaseDuration => 0.3f;
        protected override float BaseDistance => 7f;

        public override void OnEnter()
        {
            base.OnEnter();
            Guard(false);
        }

        protected override Vector3 ChooseDirection()
        {
            // Follows movement input when its squared length exceeds 0.01, otherwise aim.
            return inputBank.moveVector.sqrMagnitude > 0.01f ? inputBank.moveVector : inputBank.aimDirection;
        }

        protected override void Completed()
        {
            var roster = GetComponent<LegionRoster>();
            if (roster)
                roster.Regroup();
            if (shield)
                shield.RalliesCompleted++;
        }
    }

    /// <summary>
    /// An 8 m charge over 0.35 s that damages what it passes.
    /// </summary>
    public sealed class Breach : MeltatixMovementState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Breach;
        protected override float BaseDuration => 0.35f;
        protected override float BaseDistance => 8f;
        /// <summary>
        /// Passed to every Sweep call of this state, so it spans the whole charge.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();

        protected override void Sweep(Vector3 from, Vector3 to)
        {
            int hits = AlternativeCombat.Sweep(characterBody, from, to, Direction, 1.25f,
                AlternativeTuning.BreachDamage.Value, 1f, hit, stagger: 0.5f);
            if (hits > 0)
            {
                Fired = true;
                if (shield)
                    shield.BreachHits += hits;
            }
        }
    }

    /// <summary>
    /// A guarded dash toward an ally found along the aim ray, shielding both on arrival.
    /// </summary>
    public sealed class Interpose : MeltatixMovementState
    {
        public CharacterBody Target { get; private set; }
        /// <summary>
        /// Set by OnDeserialize so ChooseDirection keeps the networked target instead of searching
        /// again.
        /// </summary>
        private bool received;

        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Interpose;
        protected override float BaseDuration => 0.45f;
        protected override float BaseDistance => 7f;
        /// <summary>
        /// Raised above BaseDistance so a dash can reach an ally up to 14 m away.
        /// </summary>
        protected override float MaximumDistance => 14f;

        public override void OnEnter()
        {
            base.OnEnter();
            Guard(false);
        }

        protected override Vector3 ChooseDirection()
        {
            // Without a target the dash uses aim direction and the base 7 m.
            if (!received)
                Target = AlternativeCombat.FindAlly(characterBody, GetAimRay(), 14f);
            if (!Target)
                return inputBank.aimDirection;
            Vector3 toward = Target.corePosition - characterBody.corePosition;
            if (!ReceivedMovement)
                distance = Mathf.Clamp(Vector3.ProjectOnPlane(toward, Vector3.up).magnitude - 1.4f, 0f, 14f);
            return toward;
        }

        protected override void Completed()
        {
            // The dasher always gets the buff; the target gets it only if still a living teammate
            // within 6 m with no world geometry between.
            characterBody.AddTimedBuff(AlternativeContent.InterposeBuff, 3f);
            if (Target && Target.teamComponent && Target.teamComponent.teamIndex == characterBody.teamComponent.teamIndex &&
                Target.healthComponent && Target.healthComponent.alive &&
                Vector3.Distance(characterBody.corePosition, Target.corePosition) <= 6f &&
                !Physics.Linecast(characterBody.corePosition, Target.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Target.AddTimedBuff(AlternativeContent.InterposeBuff, 3f);
                if (shield)
                    shield.InterposeProtects++;
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            var identity = Target ? Target.GetComponent<NetworkIdentity>() : null;
            // An absent target is sent as an invalid id, which reads back as a null Target.
            writer.Write(identity ? identity.netId : NetworkInstanceId.Invalid);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            var target = reader.ReadNetworkId();
            // Looked up in the server's or the client's object table depending on which side is
            // reading.
            var output = NetworkServer.active ? NetworkServer.FindLocalObject(target) : ClientScene.FindLocalObject(target);
            Target = output ? output.GetComponent<CharacterBody>() : null;
            received = true;
        }
    }

    /// <summary>
    /// Throws one javelin at 40% of a 0.8 s duration scaled by attack speed; at attack speed 2 that
    /// is 0.16 s into 0.4 s.
    /// </summary>
    public sealed class PinningPilum : MeltatixActionState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Pilum;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.8f / Mathf.Max(0.01f, attackSpeedStat));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!Fired && Progress >= 0.4f)
            {
                Fired = true;
                FeedbackAudio.Play(gameObject, "Play_huntress_m2_throw");
                // Only the authority spawns the projectile; the sound plays on every side.
                if (isAuthority)
                {
                    Ray aim = GetAimRay();
                    ProjectileManager.instance.FireProjectile(AlternativeContent.PinningProjectile, aim.origin,
                        Util.QuaternionSafeLookRotation(aim.direction), gameObject, damageStat * AlternativeTuning.PinningDamage.Value,
                        300f, RollCrit());
                }
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Plants the banner projectile halfway through a 0.8 s duration scaled by attack speed.
    /// </summary>
    public sealed class StandardOfResolve : MeltatixActionState
    {
        public override MeltatixPoseKind PoseKind => MeltatixPoseKind.Banner;
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.8f / Mathf.Max(0.01f, attackSpeedStat));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!Fired && Progress >= 0.5f)
            {
                Fired = true;
                if (isAuthority)
                {
                    Vector3 point = characterBody.footPosition;
                    // Looks for ground from 1 m above the feet to 7 m below them; with none found
                    // the banner stands at the feet.
                    if (Physics.Raycast(point + Vector3.up, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        point = hit.point;
                    // The banner deals no damage and has no force.
                    ProjectileManager.instance.FireProjectile(AlternativeContent.BannerProjectile, point + Vector3.up * 0.05f, Quaternion.identity, gameObject, 0f, 0f, false);
                }
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }

    /// <summary>Authoritative healing field with a bounded lifetime.</summary>
    public sealed class ResolveBanner : MonoBehaviour
    {
        /// <summary>
        /// Allies already counted for the owner's support statistic, so each counts once per
        /// banner.
        /// </summary>
        private readonly HashSet<CharacterBody> supported = new HashSet<CharacterBody>();
        private ProjectileController projectile;
        private float started;
        /// <summary>
        /// Next fixed time a support pulse may run.
        /// </summary>
        private float nextPulse;

        public CharacterBody Owner =>
            projectile && projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;

        /// <summary>Seconds the banner still stands.</summary>
        public float Remaining => Mathf.Max(0f, 8f - (Time.fixedTime - started));

        private void Start()
        {
            projectile = GetComponent<ProjectileController>();
            // Recorded on every side so Remaining works there too; the rest is server only.
            started = Time.fixedTime;
            if (!NetworkServer.active)
                return;
            // One standard at a time per owner; a second cast destroys the first.
            foreach (var old in Object.FindObjectsOfType<ResolveBanner>())
            {
                // Older banners of the same owner are destroyed, leaving only the newest standing.
                if (old != this && old.GetComponent<ProjectileController>().owner == projectile.owner)
                    NetworkServer.Destroy(old.gameObject);
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;
            CharacterBody caster = Owner;
            // Removed as soon as the owner is gone or dead or its time has run out.
            if (!caster || !caster.healthComponent || !caster.healthComponent.alive || Remaining <= 0f)
            {
                NetworkServer.Destroy(gameObject);
                return;
            }
            if (Time.fixedTime < nextPulse)
                return;
            // Pulses every 0.25 s; the 0.4 s buff outlasts that gap, so an ally staying in range
            // keeps it without a break.
            nextPulse = Time.fixedTime + 0.25f;

            // The caster is on its own team, so it is supported too.
            foreach (TeamComponent team in TeamComponent.GetTeamMembers(caster.teamComponent.teamIndex))
            {
                CharacterBody ally = team ? team.GetComponent<CharacterBody>() : null;
                // Range is measured from the banner to the ally's feet, 8 m at most.
                if (!ally || !ally.healthComponent || !ally.healthComponent.alive ||
                    Vector3.Distance(transform.position, ally.footPosition) > 8f)
                    continue;
                // Sight is checked from 1 m above the banner to the ally's core.
                Vector3 high = transform.position + Vector3.up, core = ally.corePosition;
                if (Physics.Linecast(high, core, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;
                ally.AddTimedBuff(AlternativeContent.ResolveBuff, 0.4f);
                if (supported.Add(ally))
                {
                    var shield = caster.GetComponent<ShieldController>();
                    if (shield)
                        shield.BannerAlliesSupported++;
                }
            }
        }
    }
}
