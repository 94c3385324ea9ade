/*
 * Entity states for several abilities: a charge that slides the body forward and hits hostiles
 * along its path, a short recovery after it, a leap that hits an area on landing, a pull toward a
 * raycast anchor, and two timed casts that start controller effects partway through. Movement is
 * driven on the authority, and damage, buffs and controller calls run on the server. The charge
 * and its recovery share state through the chains component: the charge's OnExit stores its hit
 * count and a 0.5 second deadline, and the recovery reads and clears them.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Asterius
{
    /// <summary>
    /// Charge that runs for up to 0.65 seconds or 16 units. It moves the body each tick through
    /// root motion, sweeps a capsule along each tick's path to hit hostiles, and always hands over
    /// to BullRushRecovery when it ends.
    /// </summary>
    public sealed class BullRush : AsteriusActionState
    {
        /// <summary>
        /// Each health component is damaged at most once per rush. An entry is removed again when
        /// Deal fails, so a later sweep can retry it.
        /// </summary>
        readonly System.Collections.Generic.HashSet<HealthComponent> hit = new System.Collections.Generic.HashSet<HealthComponent>();
        /// <summary>
        /// Core position at the previous tick; each sweep runs from here to the current position.
        /// </summary>
        Vector3 previous;
        float traveled;
        /// <summary>
        /// Set only when this instance added the armor buff, so OnExit removes only a buff it added
        /// itself.
        /// </summary>
        bool armor;
        public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Rush; } }
        public Vector3 Direction { get; private set; }
        public bool StoppedByWall { get; private set; }
        public bool StoppedAtLedge { get; private set; }
        public int EnemiesHit { get { return hit.Count; } }
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.65f);
            // Flattened aim. If the aim is near vertical, the projection is near zero and
            // normalizes to zero, so the current facing is used instead.
            Direction = Vector3.ProjectOnPlane(CombatUtility.Direction(characterBody), Vector3.up).normalized;
            if (Direction.sqrMagnitude < 0.1f)
                Direction = characterDirection.forward;
            previous = characterBody.corePosition;
            if (UnityEngine.Networking.NetworkServer.active)
            {
                characterBody.AddBuff(CombatContent.RushArmor);
                armor = true;
                // Clears any count left by an earlier rush before this one runs.
                if (chains)
                    chains.LastRushHits = 0;
            }
            if (isAuthority)
            {
                // Sends every other machine named "Weapon" to its main state, which cuts off a
                // weapon action that was running when the rush began.
                foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                {
                    if (machine != outer && machine.customName == "Weapon")
                        machine.SetNextStateToMain();
                }
            }
            Pantheon.FeedbackAudio.Play(gameObject, "Play_loader_R_variant_activate", 0.12f, "impact");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (UnityEngine.Networking.NetworkServer.active)
                Hit(previous, characterBody.corePosition);
            previous = characterBody.corePosition;
            Vector3 aim = Vector3.ProjectOnPlane(CombatUtility.Direction(characterBody), Vector3.up).normalized;
            if (aim.sqrMagnitude > 0.1f)
                Direction = Vector3.RotateTowards(Direction, aim, 1.25f * Time.fixedDeltaTime, 0f);
            if (!isAuthority)
                return;
            characterBody.isSprinting = false;
            if (characterDirection)
                characterDirection.forward = Direction;
            // Speed 24.615385 units per second, capped at what is left of the 16 unit budget. The
            // full 16 units take 0.65 seconds, the same as the state's duration.
            float distance = Mathf.Min(16f - traveled, 24.615385f * Time.fixedDeltaTime);
            bool wall;
            float clear = CombatUtility.Clearance(characterBody, Direction, distance + 0.1f, out wall);
            if (wall)
            {
                // The probe reaches 0.1 past the step, so the step is cut to keep a 0.1 gap from
                // the wall. Max stops it from going negative.
                distance = Mathf.Max(0f, clear - 0.1f);
                StoppedByWall = true;
            }
            // If no ground is found 0.8 units past the step, the body does not move this tick and
            // the rush ends at the ledge.
            if (characterMotor && characterMotor.isGrounded
                && !CombatUtility.GroundAhead(characterBody, Direction * (distance + 0.8f)))
            {
                distance = 0f;
                StoppedAtLedge = true;
            }
            if (characterMotor)
            {
                // Horizontal velocity is cleared and vertical velocity kept, so gravity still acts
                // while position changes only through rootMotion.
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                characterMotor.rootMotion += Direction * distance;
            }
            traveled += distance;
            if (StoppedByWall || StoppedAtLedge || fixedAge >= Duration || traveled >= 16f)
                outer.SetNextState(new BullRushRecovery());
        }
        /// <summary>
        /// Capsule sweep of radius 1.7 along one tick's path. Each hostile not yet in the set is
        /// checked for being ahead and in line of sight, then damaged once. Targets that
        /// CombatUtility.Movable accepts also get knockback of 1800 along the rush plus 100 up.
        /// </summary>
        void Hit(Vector3 from, Vector3 to)
        {
            Vector3 start = from;
            Vector3 end = to;
            float radius = 1.7f;
            foreach (Collider collider in Physics.OverlapCapsule(
                start, end, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox part = collider.GetComponent<HurtBox>();
                HealthComponent enemy = part ? part.healthComponent : null;
                if (!CombatUtility.Hostile(characterBody, enemy) || hit.Contains(enemy))
                    continue;
                // Contact point: the point on the collider nearest the spot on the segment closest
                // to the collider's bounds center.
                Vector3 point = collider.ClosestPoint(CombatUtility.Closest(
                    from, to, collider.bounds.center));
                Vector3 segment = CombatUtility.Closest(from, to, point);
                // Direction is unit length, so the dot is the signed distance along the rush.
                // Targets more than 0.6 units behind the segment are skipped.
                if (Vector3.Dot(point - segment, Direction) < -0.6f)
                    continue;
                if (!CombatUtility.Clear(segment, point))
                    continue;
                hit.Add(enemy);
                bool movable = CombatUtility.Movable(enemy.body);
                if (CombatUtility.Deal(characterBody, enemy, 3.5f, 1f,
                    point,
                    movable ? Direction * 1800f + Vector3.up * 100f
                        : Vector3.zero))
                    CombatUtility.Stagger(enemy.body, 0.25f);
                else
                    hit.Remove(enemy);
            }
        }
        public override void OnExit()
        {
            // A final sweep covers the movement since the last FixedUpdate. The stored count and
            // the 0.5 second deadline let the recovery report this rush.
            if (UnityEngine.Networking.NetworkServer.active)
            {
                Hit(previous, characterBody.corePosition);
                if (armor)
                    characterBody.RemoveBuff(CombatContent.RushArmor);
                if (chains)
                {
                    chains.LastRushHits = hit.Count;
                    chains.RushClosedUntil = Time.fixedTime + 0.5f;
                }
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            }
            base.OnExit();
        }
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sent with the state so remote copies start from the authority's heading.
            writer.Write(Direction);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Direction = reader.ReadVector3();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
    }

    /// <summary>
    /// Recovery of 0.06 seconds after a rush. On the server it reports the finished rush's hit
    /// count to AsteriusProgress.
    /// </summary>
    public sealed class BullRushRecovery : AsteriusActionState
    {
        public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Rush; } }
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.06f);
            if (UnityEngine.Networking.NetworkServer.active && chains)
            {
                // Reports only if entered within 0.5 seconds of the rush's exit. Both values are
                // then cleared, so the same rush can be reported only once.
                if (Time.fixedTime <= chains.RushClosedUntil)
                {
                    AsteriusProgress progress = GetComponent<AsteriusProgress>();
                    if (progress)
                        progress.BullRushCompleted(chains.LastRushHits);
                }
                chains.LastRushHits = 0;
                chains.RushClosedUntil = 0f;
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Leap that launches the body forward and up, keeps horizontal speed for up to 12 units, and
    /// ends on the first landing or after 2.5 seconds. On the server, landing runs an area hit.
    /// </summary>
    public sealed class Earthbreaker : AsteriusActionState
    {
        Vector3 direction;
        /// <summary>
        /// Landing counts only after the body has left the ground at least once during this state.
        /// </summary>
        bool airborne;
        /// <summary>
        /// Records whether IgnoreFallDamage was already set, so OnExit clears it only if this state
        /// set it.
        /// </summary>
        bool savedFall;
        /// <summary>
        /// Horizontal distance credited so far. It grows by one step each airborne tick, even when
        /// a wall stops the actual movement.
        /// </summary>
        float distance;
        public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Leap; } }
        public bool Landed { get; private set; }
        public int EnemiesHit { get; private set; }
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(2.5f);
            // Uses movement input when there is any, otherwise the aim, flattened to horizontal.
            direction = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f ? inputBank.moveVector : CombatUtility.Direction(characterBody);
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            savedFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                // Launch of 12 units per second forward and 11 up; ForceUnground lets the motor
                // leave the ground on this tick.
                characterMotor.velocity = direction * 12f + Vector3.up * 11f;
            }
            Pantheon.FeedbackAudio.Play(gameObject, "Play_loader_shift_activate", 0.12f, "impact");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && !characterMotor.isGrounded)
                airborne = true;
            // Fires once, on the first grounded tick after being airborne and after 0.12 seconds,
            // which keeps the launch tick from counting as a landing.
            if (airborne && characterMotor && characterMotor.isGrounded && fixedAge > 0.12f && !Landed)
            {
                Landed = true;
                if (UnityEngine.Networking.NetworkServer.active)
                    EnemiesHit = CombatUtility.Area(characterBody, characterBody.corePosition, 6f, 5f, 0.5f).Count;
                Pantheon.FeedbackAudio.Play(gameObject, "Play_loader_m2_impact", 0.12f, "impact");
            }
            if (isAuthority && characterMotor && !Landed)
            {
                float step = 12f * Time.fixedDeltaTime;
                bool wall;
                CombatUtility.Clearance(characterBody, direction, step + 0.1f, out wall);
                distance += step;
                // Holds 12 units per second horizontally while gravity sets the vertical part.
                // Horizontal speed drops to zero once 12 units are credited (about one second) or
                // a wall lies within the next step.
                characterMotor.velocity = wall || distance >= 12f
                    ? new Vector3(0f, characterMotor.velocity.y, 0f)
                    : direction * 12f + Vector3.up * characterMotor.velocity.y;
                characterMotor.moveDirection = Vector3.zero;
            }
            if (isAuthority && (Landed || fixedAge >= Duration))
                outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (!savedFall)
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            base.OnExit();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
    }

    /// <summary>
    /// Pull toward a world point hit by a 20 unit aim raycast. After a 0.15 second windup it moves
    /// the body by root motion at up to 32 units per second, stopping 1.2 units short of the
    /// anchor, after 20 units, at a wall, or at 0.9 seconds.
    /// </summary>
    public sealed class IronAnchor : AsteriusActionState
    {
        float traveled;
        Vector3 lastDirection;
        public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.Anchor; } }
        public bool Anchored { get; private set; }
        public Vector3 Anchor { get; private set; }
        public bool StoppedByWall { get; private set; }
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.9f);
            RaycastHit hit;
            // Only the world layer is tested and triggers are ignored. On a miss the state lingers
            // and then exits.
            Anchored = Physics.Raycast(GetAimRay(), out hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (Anchored)
                Anchor = hit.point;
            Pantheon.FeedbackAudio.Play(gameObject, "Play_loader_m2_launch", 0.12f, "impact");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every copy that has Anchored set, not only the authority.
            if (Anchored && chains)
                chains.Set(true, Anchor, chainToken);
            if (!isAuthority)
                return;
            if (!Anchored)
            {
                // A miss keeps the state for 0.28 seconds before returning to main.
                if (fixedAge > 0.28f)
                    outer.SetNextStateToMain();
                return;
            }
            if (fixedAge < 0.15f)
                return;

            Vector3 toward = Anchor - characterBody.corePosition;
            lastDirection = toward.normalized;
            // Step is the smallest of: the distance to the anchor minus 1.2, the remaining 20 unit
            // budget, and 32 units per second of tick time. Example: anchor 1.5 units away gives a
            // step of 0.3, and at 1.2 units or closer the step is zero or less, which ends the
            // state.
            float distance = Mathf.Min(Mathf.Min(toward.magnitude - 1.2f, 20f - traveled), 32f * Time.fixedDeltaTime);
            bool wall;
            float clear = CombatUtility.Clearance(characterBody, lastDirection, Mathf.Max(0f, distance) + 0.15f, out wall);
            if (wall)
            {
                // Keeps a 0.15 gap from the wall, and Min never lengthens the step computed above.
                distance = Mathf.Min(distance, Mathf.Max(0f, clear - 0.15f));
                StoppedByWall = true;
            }
            if (characterMotor && distance > 0f)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion += lastDirection * distance;
                traveled += distance;
            }
            // A step of 0.01 or less means the pull has arrived or is blocked.
            if (distance <= 0.01f || StoppedByWall || traveled >= 20f || fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (isAuthority && characterMotor && Anchored)
                characterMotor.velocity = StoppedByWall ? Vector3.zero : lastDirection * 4f;
            base.OnExit();
        }
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sent so remote copies replace their own raycast result with the authority's.
            writer.Write(Anchored);
            writer.Write(Anchor);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Anchored = reader.ReadBoolean();
            Anchor = reader.ReadVector3();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
    }

    /// <summary>
    /// Timed cast lasting 0.5 divided by attack speed, with attack speed floored at 0.1. Once
    /// Progress reaches 0.35 it starts the AuraController effect exactly once, on the server;
    /// subclasses choose stationary or not.
    /// </summary>
    public abstract class FurnaceCast : AsteriusActionState
    {
        bool fired;
        protected abstract bool Stationary { get; }

        public override AsteriusActionKind ActionKind
        {
            get
            {
                return Stationary ? AsteriusActionKind.Pyre : AsteriusActionKind.Furnace;
            }
        }
        public override void OnEnter()
        {
            base.OnEnter();
            // Example: attack speed 2 gives 0.25 seconds; any attack speed of 0.1 or less gives 5
            // seconds.
            Begin(0.5f / Mathf.Max(0.1f, attackSpeedStat));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && Progress >= 0.35f)
            {
                fired = true;
                if (UnityEngine.Networking.NetworkServer.active)
                    GetComponent<AuraController>().Begin(Stationary);
                Pantheon.FeedbackAudio.Play(gameObject, "Play_mage_m2_impact", 0.12f, "impact");
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }

    public sealed class HeartOfFurnace : FurnaceCast
    {
        protected override bool Stationary { get { return false; } }
    }

    public sealed class PyreOfLabyrinth : FurnaceCast
    {
        protected override bool Stationary { get { return true; } }
    }

    /// <summary>
    /// Timed cast of 0.45 divided by attack speed that starts the fury break once on the server
    /// when Progress reaches 0.35.
    /// </summary>
    public sealed class BreakChains : AsteriusActionState
    {
        bool fired;
        public override AsteriusActionKind ActionKind { get { return AsteriusActionKind.BreakChains; } }
        public override void OnEnter()
        {
            base.OnEnter();
            Begin(0.45f / Mathf.Max(0.1f, attackSpeedStat));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && Progress >= 0.35f)
            {
                fired = true;
                if (UnityEngine.Networking.NetworkServer.active)
                    GetComponent<FuryController>().BeginBreak();
                Pantheon.FeedbackAudio.Play(gameObject, "Play_merc_R_dash", 0.12f, "impact");
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }
    }
}
