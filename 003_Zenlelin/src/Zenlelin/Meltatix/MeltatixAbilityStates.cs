/*
 * Defines three character states for the Meltatix body: a held shield guard, a locked-direction
 * shield charge, and a timed javelin throw, each of which looks up the body's ShieldController and
 * is skipped over where that controller is absent. The guard state opens a guard when it enters
 * and closes that same guard when it exits, while the charge and the throw end any guard as they
 * begin. The charge moves only on the authority, sweeps for damage only on the server, and
 * serializes its direction so that every peer slides the same way. Both attacks bump counters on
 * the shield controller as they act.
 */
using Zenlelin.Pantheon;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    // Simple aim/shield hold state.
    public sealed class ShieldGuard : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Stays unset when the body has no ShieldController, and every use is guarded by a check.
        /// </summary>
        ShieldController shield;
        /// <summary>
        /// Recorded right after BeginGuard and passed back to EndGuard on exit, so the exit refers
        /// to the guard this state opened.
        /// </summary>
        int guardGeneration;
        public override void OnEnter()
        {
            base.OnEnter();
            shield = GetComponent<ShieldController>();
            if (shield)
            {
                shield.BeginGuard(true);
                guardGeneration = shield.GuardGeneration;
            }
            StartAimMode(1f, false);
            characterBody.isSprinting = false;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(0.2f, false);
            characterBody.isSprinting = false;
            // Only the authority decides to leave. It returns to main as soon as any one of these
            // fails: an input bank exists, the secondary button is held, the shield exists, and
            // the shield still reports Guarding.
            if (isAuthority && (!inputBank || !inputBank.skill2.down || !shield || !shield.Guarding))
                outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (shield) shield.EndGuard(guardGeneration);
            base.OnExit();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }

    /// <summary>
    /// Primary skill: Shield Charge.
    /// Aim direction is sampled once on enter and locked.
    /// Traverses straight-line forward, damaging every enemy once each, stopping on wall contact.
    /// </summary>
    public sealed class ShieldCharge : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Read once from the process command line. While false, TerrainClearance never writes
        /// ValidationLastTerrain, so that field keeps its initial value.
        /// </summary>
        static readonly bool TrackValidationTerrain = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--meltatix-validate");
        internal static string ValidationLastTerrain = "none";
        public float Duration { get; private set; }
        /// <summary>
        /// Fraction of the charge elapsed, clamped to 0..1. For example, a Duration of 0.5 and a
        /// fixedAge of 0.25 give 0.5.
        /// </summary>
        public float Progress => Duration > 0f ? Mathf.Clamp01(fixedAge / Duration) : 0f;
        public Vector3 Direction { get; private set; }
        public bool StoppedByWall { get; private set; }
        public int EnemiesHit => hitTargets.Count;

        ShieldController shield;
        /// <summary>
        /// Each health component is added once before damage is applied, so no target is struck
        /// twice in one charge, even across several hurtboxes.
        /// </summary>
        readonly System.Collections.Generic.HashSet<RoR2.HealthComponent> hitTargets = new System.Collections.Generic.HashSet<RoR2.HealthComponent>();
        Vector3 previousPosition;
        float speed;
        bool crit;

        public override void OnEnter()
        {
            base.OnEnter();
            Duration = CombatTuning.ChargeDuration.Value;
            shield = GetComponent<ShieldController>();
            if (shield)
            {
                shield.EndGuard();
                shield.ChargeAttackCount++;
            }
            if (isAuthority)
            {
                foreach (var machine in gameObject.GetComponents<RoR2.EntityStateMachine>())
                    if (machine != outer && machine.customName == "Weapon")
                        machine.SetNextStateToMain();
            }

            // Direction is captured once on enter and locked.
            if (Direction.sqrMagnitude < 0.001f)
                Direction = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
            // Keeps any Direction already assigned, such as one read in OnDeserialize. A flat aim,
            // such as looking straight up, falls back to the body's facing.
            if (Direction.sqrMagnitude < 0.001f)
                Direction = characterDirection.forward;

            // Scales with move speed relative to 7, with a floor of half speed. A move speed of 14
            // doubles ChargeSpeed, while a move speed of 2 gives 0.29, which clamps to 0.5.
            speed = CombatTuning.ChargeSpeed.Value * Mathf.Max(0.5f, moveSpeedStat / 7f);
            previousPosition = characterBody.corePosition;
            crit = RollCrit();
            characterBody.isSprinting = false;
            if (characterDirection) characterDirection.forward = Direction;
            StartAimMode(Duration + 0.25f, false);
            FeedbackAudio.Play(gameObject, "Play_merc_shift_start", 0.12f, "impact");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Server-side: continuous damage along the path travelled since the last tick.
            var currentPosition = characterBody.corePosition;
            // Damage covers the segment travelled since the previous tick, so fast movement cannot
            // skip over a target. previousPosition advances on every peer, whether or not it is
            // the server.
            if (NetworkServer.active) HitEnemies(previousPosition, currentPosition);
            previousPosition = currentPosition;

            if (!isAuthority) return;
            if (characterDirection) characterDirection.forward = Direction;
            characterBody.isSprinting = false;

            if (characterMotor)
            {
                // Sweep the body capsule against world geometry so the slide stops at the wall
                // instead of clipping or inching.
                float stepDistance = speed * Time.fixedDeltaTime;
                bool blocked;
                // Probes 0.1 beyond the step. For example, at speed 30 with a fixedDeltaTime of
                // 0.02, the step is 0.6 and the probe is 0.7. A wall found at 0.4 cuts the step to
                // 0.3, and a wall at 0.05 gives 0.
                float clearance = TerrainClearance(characterBody, Direction, stepDistance + 0.1f, out blocked);
                if (blocked)
                {
                    stepDistance = Mathf.Max(0f, clearance - 0.1f);
                    StoppedByWall = true;
                }
                characterMotor.moveDirection = Vector3.zero;
                // Horizontal velocity is cleared while the vertical part is kept, so gravity still
                // acts. All horizontal travel comes from the rootMotion added next.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                characterMotor.rootMotion += Direction * stepDistance;
            }
            if (StoppedByWall || fixedAge >= Duration) outer.SetNextStateToMain();
        }

        void HitEnemies(Vector3 from, Vector3 to)
        {
            var hits = Physics.OverlapCapsule(from, to, 1.6f, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                var hurtBox = hits[i] ? hits[i].GetComponent<RoR2.HurtBox>() : null;
                var health = hurtBox ? hurtBox.healthComponent : null;
                var body = health ? health.body : null;
                // Skips anything that is not a living body, the caster itself, bodies without a
                // team, allies, neutral bodies and targets already struck.
                if (!body || !health.alive || body == characterBody || !body.teamComponent || body.teamComponent.teamIndex == GetTeam() || body.teamComponent.teamIndex == RoR2.TeamIndex.Neutral || hitTargets.Contains(health)) continue;
                // Takes the path point nearest the collider's bounds centre, then the collider
                // point nearest to that. charge is the path point level with the hit.
                var point = hits[i].ClosestPoint(ClosestPoint(from, to, hits[i].bounds.center));
                var charge = ClosestPoint(from, to, point);
                // Only hit entities the shield has reached, never entities the swing has already passed through.
                if (Vector3.Dot(point - charge, Direction) < -0.6f) continue;
                // No damage through world geometry.
                if (Physics.Linecast(charge, point, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                hitTargets.Add(health);
                var info = new RoR2.DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * CombatTuning.ChargeDamage.Value,
                    crit = crit,
                    procCoefficient = 1f,
                    position = point,
                    force = Direction * 1500f + Vector3.up * 250f,
                    damageType = RoR2.DamageType.Generic,
                    dotIndex = RoR2.DotController.DotIndex.None,
                };
                health.TakeDamage(info);
                // A rejected hit still stays in hitTargets but adds no count, fires no hit events
                // and plays no feedback.
                if (info.rejected) continue;
                if (shield) shield.ChargeHitCount++;
                RoR2.GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                RoR2.GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                MeltatixImpactFeedback.Emit(point, Direction, hits[i], false);
            }
        }

        internal static Vector3 ClosestPoint(Vector3 from, Vector3 to, Vector3 position)
        {
            var delta = to - from;
            // Projects the position onto the segment and clamps to its ends. For example, from
            // (0,0,0) to (10,0,0) with the position (4,3,0) gives t 0.4 and the point (4,0,0),
            // while (-2,0,0) clamps to from. A zero-length segment returns from.
            return from + delta * (delta.sqrMagnitude > 0.00001f ? Mathf.Clamp01(Vector3.Dot(position - from, delta) / delta.sqrMagnitude) : 0f);
        }
        internal static float TerrainClearance(RoR2.CharacterBody body, Vector3 direction, float distance, out bool blocked)
        {
            blocked = false;
            var capsule = body.GetComponent<CapsuleCollider>();
            // Fall back to a default hull when the body has no capsule collider.
            var searchBounds = capsule ? capsule.bounds : new Bounds(body.corePosition, new Vector3(1f, 2f, 1f));
            // The cast radius is 90% of the wider horizontal extent, never below 0.2. An extent of
            // 0.5 gives 0.45.
            float radius = Mathf.Max(0.2f, Mathf.Max(searchBounds.extents.x, searchBounds.extents.z) * 0.9f);
            // The capsule runs from 0.08 above the hull's bottom sphere to its top. When the hull
            // is shorter than 2 radii, end is clamped up to start, which leaves a sphere.
            var start = new Vector3(searchBounds.center.x, searchBounds.min.y + radius + 0.08f, searchBounds.center.z);
            var end = new Vector3(searchBounds.center.x, Mathf.Max(start.y, searchBounds.max.y - radius), searchBounds.center.z);
            // With no world hit, the full requested distance is clear.
            if (!Physics.CapsuleCast(start, end, radius, direction, out var hit, distance, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return distance;

            var motor = body.characterMotor;
            // A surface counts as walkable when its normal's vertical part reaches the cosine of
            // the maximum stable slope. The 70 degree fallback gives about 0.34.
            float minWalkableY = Mathf.Cos((motor && motor.Motor ? motor.Motor.MaxStableSlopeAngle : 70f) * Mathf.Deg2Rad);
            bool walkable = Vector3.Dot(hit.normal, Vector3.up) >= minWalkableY;
            bool steppable = false;
            // Allow climbing a step when the space above it is clear and its top is walkable.
            if (!walkable && motor && motor.isGrounded && motor.stepOffset > 0f)
            {
                float stepHeight = motor.stepOffset + 0.025f;
                var upOffset = Vector3.up * stepHeight;
                bool canClimb = !Physics.CheckCapsule(start + upOffset, end + upOffset, radius, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && !Physics.CapsuleCast(start + upOffset, end + upOffset, radius, direction, out _, distance, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Starts a downward ray just past the obstacle and above step height. The step
                // counts only if that ray lands on walkable ground no higher than the feet plus
                // stepHeight.
                var top = body.footPosition + direction * (hit.distance + radius + 0.1f) + Vector3.up * (stepHeight + 0.08f);
                steppable = canClimb && Physics.Raycast(top, Vector3.down, out var topHit, stepHeight + 0.12f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Vector3.Dot(topHit.normal, Vector3.up) >= minWalkableY && topHit.point.y <= body.footPosition.y + stepHeight;
            }
            if (TrackValidationTerrain)
                ValidationLastTerrain = (hit.collider ? hit.collider.name : "null") + " normal=" + hit.normal + " distance=" + hit.distance.ToString("0.000")
                    + " point=" + hit.point + " foot=" + body.footPosition + " walkable=" + walkable + " step=" + steppable;
            blocked = !walkable && !steppable;
            // When blocked, returns the distance to the hit. Otherwise, walkable slopes and
            // climbable steps report the full distance.
            return blocked ? hit.distance : distance;
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            }
            // Sweeps the last stretch moved since the final FixedUpdate, so targets reached on the
            // exit tick still take damage.
            if (NetworkServer.active) HitEnemies(previousPosition, characterBody.corePosition);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sends the locked direction so that remote copies of this state face and slide the
            // same way as the authority.
            writer.Write(Direction);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Direction = reader.ReadVector3();
        }
        /// <summary>
        /// Runs at a higher minimum priority than the guard and the throw, which both use Skill.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }

    public sealed class JavelinThrow : EntityStates.BaseSkillState
    {
        public float Duration { get; private set; }
        public float Progress => Duration > 0f ? Mathf.Clamp01(fixedAge / Duration) : 0f;
        public bool Fired { get; private set; }

        public override void OnEnter()
        {
            base.OnEnter();
            // Scales inversely with attack speed, with the divisor floored at 0.01 so it never
            // reaches zero. An attack speed of 1.5 gives 0.5 seconds, and the release then comes
            // at 0.2 seconds.
            Duration = 0.75f / Mathf.Max(0.01f, attackSpeedStat);
            var shield = GetComponent<ShieldController>();
            if (shield) shield.EndGuard();
            StartAimMode(Duration + 0.3f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fired makes the release happen once. The sound plays on every peer, while the
            // projectile and the thrown count come from the authority only.
            if (!Fired && fixedAge >= Duration * 0.4f)
            {
                Fired = true;
                FeedbackAudio.Play(gameObject, "Play_huntress_m2_throw", 0.12f, "impact");
                if (isAuthority)
                {
                    var ray = GetAimRay();
                    RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                    {
                        projectilePrefab = CombatContent.JavelinProjectile,
                        owner = gameObject,
                        position = ray.origin,
                        rotation = RoR2.Util.QuaternionSafeLookRotation(ray.direction),
                        damage = damageStat * CombatTuning.JavelinDamage.Value,
                        force = 800f,
                        crit = RollCrit(),
                    });
                    var shield = GetComponent<ShieldController>();
                    if (shield) shield.JavelinThrownCount++;
                }
            }
            // Ending the state is left to the authority, once the full Duration has passed.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
