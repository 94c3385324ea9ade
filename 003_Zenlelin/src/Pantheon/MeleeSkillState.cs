/*
 * Shared base for melee states. OnEnter scales a small forward step by move speed, sets the hit
 * pause from Merc's GroundLight value divided by attack speed, and rolls crit once, so every
 * OverlapAttack built by NewOverlapAttack in that state shares the roll. Derived states set
 * damage, hit box group, hit effect and animParameter, build and fire attacks, and write Fire's
 * result into hitCallback. FixedUpdate turns that flag into a hitstop that freezes the animator
 * and both stopwatches, and in the first 0.08 s of the stopwatch it nudges a grounded body
 * forward.
 */
using BepInEx;
using EntityStates;
using RoR2;
using UnityEngine;
using EntityStates.Merc;
using UnityEngine.Networking;
using RoR2.Skills;

namespace Pantheon
{
    class MeleeSkillState : BasePanthState
    {
        //--Hitstop--//
        internal float hitPauseDuration; //how long to freeze the animator for
        internal float hitPauseTimer; //counts down to 0, when it's 0 the animator goes brrr
        internal bool isInHitPause;
        internal BaseState.HitStopCachedState hitStopCachedState;
        //--Hitstop--//

        internal Animator animator;
        /// <summary>
        /// Advances only outside hit pauses; derived states read it for their swing windows and may
        /// reset it.
        /// </summary>
        internal float stopwatch;

        //--OverlapAttack--//
        internal RoR2.OverlapAttack attack;
        /// <summary>
        /// FixedUpdate never clears this, so it keeps the value the derived state last wrote; while
        /// it stays true, a new pause starts as soon as the previous one ends.
        /// </summary>
        internal bool hitCallback;
        //--OverlapAttack--//

        internal float hopVelocity = EntityStates.Merc.Assaulter.smallHopVelocity;
        internal float damage; //% of damage to deal
        internal string animParameter = "";
        internal GameObject hitEffectPrefab; //hit effect
        internal Vector3 forceVector = Vector3.back * 100f; //direction the hit should force enemies
        internal DamageType damageType = DamageType.Generic;  //damage type
        internal DamageColorIndex damageColor = DamageColorIndex.Default; //damage number color
        internal HitBoxGroup hitBoxGroup;

        internal float attackStopwatch; //time since attack began
        internal bool crit = false;
        internal float stepDistance;
        internal float stepDistanceCoefficient = 0.05f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: a move speed of 7 gives 0.05 × 7 = 0.35 units of root motion for each frame
            // inside the step window.
            stepDistance = stepDistanceCoefficient * moveSpeedStat;
            animator = GetModelAnimator();
            isInHitPause = false;
            // Derived states overwrite this after calling base.OnEnter.
            hitPauseDuration = EntityStates.Merc.GroundLight.hitPauseDuration / attackSpeedStat;

            crit = RollCrit();
        }

        internal OverlapAttack NewOverlapAttack()
        {
            OverlapAttack attack = new OverlapAttack();
            attack.procChainMask = new RoR2.ProcChainMask();
            attack.procCoefficient = 1f;
            attack.attacker = gameObject;
            attack.inflictor = gameObject;
            attack.teamIndex = characterBody.teamComponent.teamIndex;
            // Damage is the body's damage times the state's coefficient, so with body damage 12
            // and damage 0.5 each hit deals 6 before crits.
            attack.damage = characterBody.damage * damage;
            attack.forceVector = forceVector;
            attack.hitEffectPrefab = hitEffectPrefab;
            attack.isCrit = crit;
            attack.damageColorIndex = damageColor;
            attack.damageType = damageType;
            attack.maximumOverlapTargets = 100;
            attack.hitBoxGroup = hitBoxGroup;
            return attack;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The stopwatch > 0 check skips the very first frame, so the step covers only the few
            // frames after it, up to 0.08 s of stopwatch time.
            if (stopwatch > 0 && stopwatch <= 0.08f && !isInHitPause)
            {
                if (characterDirection && characterMotor && characterMotor.isGrounded)
                {
                    // Velocity is zeroed before the root motion is added, so the step replaces
                    // running speed instead of adding to it.
                    characterMotor.velocity = Vector3.zero;
                    Vector3 forwardDir = Vector3.zero;

                    // With no move input, the step follows the aim ray cached at entry.
                    if (characterMotor.moveDirection == Vector3.zero)
                    {
                        forwardDir = aimRay.direction;
                    }
                    else
                    {
                        forwardDir = characterMotor.moveDirection;
                    }

                    characterMotor.rootMotion += forwardDir * stepDistance;
                }
            }

            // The timer goes down on every frame, so it goes below zero between pauses; a new
            // pause always sets it again.
            hitPauseTimer -= Time.fixedDeltaTime;

            if (hitCallback)
            {
                if (!isInHitPause)
                {
                    if (!isGrounded)
                    {
                        // A hit in the air gives Merc's small hop so the body does not fall during
                        // the freeze.
                        SmallHop(characterMotor, hopVelocity);
                    }

                    // Without an animator parameter, no hitstop state is cached (or consumed when
                    // the pause below is released).
                    if (!string.IsNullOrWhiteSpace(animParameter))
                    {
                        hitStopCachedState = CreateHitStopCachedState(characterMotor, animator, animParameter);
                    }

                    // hitPauseDuration is usually already divided by attack speed, and it is
                    // divided again here: at attack speed 2, a base of 0.1 gives 0.05 and then a
                    // 0.025 s timer.
                    hitPauseTimer = hitPauseDuration / attackSpeedStat;
                    isInHitPause = true;
                }
            }

            if (hitPauseTimer <= 0f && isInHitPause)
            {
                if (!string.IsNullOrWhiteSpace(animParameter))
                {
                    ConsumeHitStopCachedState(hitStopCachedState, characterMotor, animator);
                }
                isInHitPause = false;
            }

            // Freezing both stopwatches during a pause pushes back any swing window measured
            // against them, while fixedAge keeps running.
            if (!isInHitPause)
            {
                attackStopwatch += Time.fixedDeltaTime;
                stopwatch += Time.fixedDeltaTime;
                if (animator)
                {
                    animator.speed = 1f;
                }
            }

            else
            {
                if (animator)
                {
                    animator.speed = 0f;
                }
            }
        }
    }
}
