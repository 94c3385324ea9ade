/*
 * Primary-skill flow. Primary is a short deciding state that locks the secondary skill. It moves
 * to SingleHit when the body leaves the ground or, on the authority, when the button is released,
 * and it moves to MultiHit once 0.5 s pass while grounded. SingleHit is one thrust with knockback,
 * drawn from three random animations, or a kick on a crit; it unlocks the secondary skill on
 * entry. MultiHit is a fixed 1.5 s shield stance that strikes repeatedly, holds the shield buff on
 * the server, and unlocks the secondary skill on exit.
 */
using System;
using EntityStates;
using EntityStates.Merc;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using R2API.Networking.Interfaces;
using R2API.Networking;
using BepInEx;
using HG;

namespace Pantheon
{
    class Primary : BasePanthState
    {
        float duration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            // LockSkills(2) also clears canExecute, so while this state runs PanthSkillDef reports
            // every Pantheon skill, this primary included, as not executable.
            LockSkills(2);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Leaving the ground triggers the switch on any instance, while a button release
            // counts only on the authority.
            if (!isGrounded || (!inputBank.skill1.down && isAuthority))
            {
                outer.SetNextState(new SingleHit());
            }

            if (fixedAge >= duration && isGrounded && isAuthority)
            {
                outer.SetNextState(new MultiHit());
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    class SingleHit : MeleeSkillState
    {
        float duration;
        float baseDuration = 0.5f;
        float swingDelay;
        float baseSwingDelay = 0.12f;
        float maxSwingTime = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            UnlockSkills(2);
            // Example: at attack speed 2, duration is 0.25 s and the swing delay is 0.06 s.
            duration = baseDuration / attackSpeedStat;
            swingDelay = baseSwingDelay / attackSpeedStat;

            base.StartAimMode(duration, false);

            damage = 1f;
            animParameter = "M1";
            hitPauseDuration = 0.1f / attackSpeedStat;
            hitEffectPrefab = Prefabs.autoHitEffect;

            // Picks the model's HitBoxGroup named Thrust; if there is none, the group is left
            // null.
            if (GetModelTransform())
                hitBoxGroup = Array.Find<HitBoxGroup>(GetModelTransform().GetComponents<HitBoxGroup>(), (HitBoxGroup element) => element.groupName == "Thrust");

            // The attack exists only on the authority, and FixedUpdate fires it only there.
            if (isAuthority)
            {
                attack = NewOverlapAttack();
                DamageAPI.AddModdedDamageType(attack, Prefabs.knockback);
            }

            // RangeInt's upper bound is exclusive, so the roll is 1, 2 or 3. It is rolled even on
            // a crit, but then it only decides nothing, because the kick animation and effect
            // replace it.
            int rand = RoR2Application.rng.RangeInt(1, 4);

            string animName = "Attack" + rand.ToString();

            if (crit)
            {
                AkSoundEngine.PostEvent(Sounds.Play_Pantheon_Kick_Cast, gameObject);

                animName = "CritAttack";
            }
            else
            {
                AkSoundEngine.PostEvent(Sounds.Play_Pantheon_Auto_Cast, gameObject);
            }

            PlayAnimation("FullBody, Override", animName);

            if (!crit)
            {
                // Rolls 1 and 3 both play the thrust effect; roll 2 plays the shield swipe.
                switch (rand)
                {
                    case 1:
                        EffectManager.SimpleMuzzleFlash(Prefabs.thrustVFXSimple, gameObject, "thrustMuzzle", false);
                        break;
                    case 2:
                        EffectManager.SimpleMuzzleFlash(Prefabs.shieldSwipeVFX, gameObject, "swipeMuzzle", false);
                        break;
                    case 3:
                        EffectManager.SimpleMuzzleFlash(Prefabs.thrustVFXSimple, gameObject, "thrustMuzzle", false);
                        break;
                }
            }

            else
            {
                EffectManager.SimpleMuzzleFlash(Prefabs.kickVFX, gameObject, "foot.l", false);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Sprinting is forced off on every frame of the swing.
            characterBody.isSprinting = false;

            // The attack fires on every frame inside the window, and hitCallback takes each
            // result. The window ends at 0.5 / attack speed of stopwatch time, while the exit uses
            // fixedAge, which keeps running during hit pauses, so a pause can end the state before
            // the window closes.
            if (isAuthority && stopwatch >= swingDelay && stopwatch <= maxSwingTime / attackSpeedStat)
            {
                hitCallback = attack.Fire();
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    class MultiHit : MeleeSkillState
    {
        /// <summary>
        /// The stance lasts a fixed 1.5 s whatever the attack speed, while the interval between
        /// swings shrinks with it: 0.125 s at attack speed 1, and 0.0625 s at attack speed 2.
        /// </summary>
        float duration = 1.5f;
        float swingDelay;
        float baseSwingDelay = 0.125f;
        GameObject shieldWall;
        uint ID;

        public override void OnEnter()
        {
            base.OnEnter();
            swingDelay = baseSwingDelay / attackSpeedStat;
            // A step distance of 0 turns off the base class's forward step.
            stepDistance = 0f;
            shieldWall = FindModelChild("shieldWall").gameObject;
            shieldWall.SetActive(true);

            base.StartAimMode(duration, false);

            damage = 0.5f;
            animParameter = "";
            hitPauseDuration = 0.1f / attackSpeedStat;
            // A crit changes only the hit effect here, to the kick impact.
            hitEffectPrefab = crit ? Prefabs.kickHitEffect : Prefabs.multiHitEffect;

            if (GetModelTransform())
                hitBoxGroup = Array.Find<HitBoxGroup>(GetModelTransform().GetComponents<HitBoxGroup>(), (HitBoxGroup element) => element.groupName == "Shield");

            // The playing ID is kept so OnExit can stop this sound.
            ID = AkSoundEngine.PostEvent(Sounds.Play_Pantheon_Shield_Cast, gameObject);

            if (isAuthority)
            {
                attack = NewOverlapAttack();
            }

            PlayAnimation("FullBody, Override", "Shield");

            // Passes the attack speed to the animator's M1 float.
            animator.SetFloat("M1", attackSpeedStat);

            if (isAuthority)
            {
                // Strikes once on entry; the FixedUpdate loop adds the later strikes. Fire's
                // result is not stored in hitCallback, so the base class starts no hit pause for
                // these strikes.
                attack.Fire();
            }

            if (NetworkServer.active)
            {
                characterBody.AddBuff(Prefabs.shield);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.isSprinting = false;

            if (stopwatch >= swingDelay)
            {

                // Resetting the stopwatch makes it the swing-interval timer. It also reopens the
                // base class's step window on each swing, and with no step distance that only
                // zeroes grounded velocity during the first 0.08 s of each interval.
                stopwatch = 0;

                Util.PlaySound(EntityStates.Assassin.Weapon.SlashCombo.attackString, gameObject);

                if (isAuthority)
                {
                    // A new OverlapAttack is built for each swing, so targets struck by earlier
                    // swings can be hit again.
                    attack = NewOverlapAttack();
                    attack.Fire();
                }
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // OnExit undoes everything OnEnter set up: it restores the skill flags, stops the cast
            // sound, hides the shield wall, removes the server buff and fires the animator's
            // ThrustOver trigger.
            UnlockSkills(2);
            AkSoundEngine.StopPlayingID(ID);

            if (shieldWall)
            {
                shieldWall.SetActive(false);
            }

            if (NetworkServer.active)
            {
                characterBody.RemoveBuff(Prefabs.shield);
            }

            GetModelAnimator().SetTrigger("ThrustOver");

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
