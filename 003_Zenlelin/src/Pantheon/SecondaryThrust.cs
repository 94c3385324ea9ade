/*
 * Performs a melee thrust with the hitbox group named "Shield", set up through MeleeSkillState
 * fields. Duration, swing delay, hit pause and the end of the hit window are all divided by attack
 * speed. Inside the hit window the authority fires the overlap attack on every tick, and after
 * duration it returns to the main state. OnExit unlocks skills and advances the secondary skill's
 * recharge by 2 seconds.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using System;
using UnityEngine.UI;
using UnityEngine.Networking;
using static Pantheon.Sounds;


namespace Pantheon
{
    internal class SecondaryThrust : MeleeSkillState
    {
        private float duration;
        private float swingDelay;

        float baseDuration = 0.65f;
        float baseSwingDelay = 0.12f;
        float maxSwingTime = 0.5f;
        private bool playFX;

        public override void OnEnter()
        {
            base.OnEnter();

            // Attack speed shortens everything: at 1.3, duration is 0.65 / 1.3 = 0.5 s and the
            // swing delay is 0.12 / 1.3 ≈ 0.092 s.
            duration = baseDuration / attackSpeedStat;
            swingDelay = baseSwingDelay / attackSpeedStat;
            StartAimMode(duration, false);

            // These fields configure MeleeSkillState's attack. Crit is set to true here instead of
            // being rolled.
            damage = 2.5f;
            animParameter = "M2";
            hitPauseDuration = 0.1f / attackSpeedStat;
            hitEffectPrefab = Prefabs.spearHitEffect;
            crit = true;
            if ((bool)GetModelTransform())
            {
                // Array.Find returns null when no HitBoxGroup on the model has this name.
                hitBoxGroup = Array.Find(GetModelTransform().GetComponents<HitBoxGroup>(), (HitBoxGroup element) => element.groupName == "Shield");
            }

            if (base.isAuthority)
            {
                // Only the authority builds the attack, which matches FixedUpdate firing it only
                // on the authority.
                attack = NewOverlapAttack();
                // Adds R2API's modded damage type to this attack.
                DamageAPI.AddModdedDamageType(attack, Prefabs.midKnockback);
            }

            PlayAnimation("FullBody, Override", "Thrust", "M2", duration);
            AkSoundEngine.PostEvent(Play_Pantheon_Thrust_Cast, gameObject);
            EffectManager.SimpleMuzzleFlash(Prefabs.thrustVFX, gameObject, "thrustMuzzle", false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.isSprinting = false;
            // At attack speed 1 the window runs from 0.12 s to 0.5 s. Calling Fire again on the
            // same OverlapAttack does not hit a target it has already hit.
            if (stopwatch >= swingDelay && stopwatch <= maxSwingTime / attackSpeedStat)
            {
                if (!playFX)
                {
                    playFX = true;
                }
                if (isAuthority)
                {
                    hitCallback = attack.Fire();
                }
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            UnlockSkills(1);
            // RunRecharge adds 2 seconds of progress to the secondary skill's cooldown.
            this.skillLocator.secondary.RunRecharge(2f);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // PrioritySkill makes the thrust harder to interrupt than an ordinary skill.
            return InterruptPriority.PrioritySkill;
        }
    }
}
