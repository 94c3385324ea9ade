using System.Linq;
using EntityStates;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LogLevel = BepInEx.Logging.LogLevel;

namespace Zenlelin.Meltatix
{
    /// <summary>Real RoR2 combo melee attack; the shield is not used as a physical blocker in this state.</summary>
    public sealed class SwordSwing : BaseSkillState
    {
        /// <summary>
        /// The fraction of Duration at which the hitbox opens; LastContact is the fraction after
        /// which it stops being pulsed.
        /// </summary>
        internal const float Contact = 0.18f;
        internal const float LastContact = 0.65f;
        public float Duration { get; private set; }
        /// <summary>Normalized active-swing progress; body pose layers may need state before Unity updates the animator.</summary>
        public float Progress => Duration <= 0f ? 0f : Mathf.Clamp01(fixedAge / Duration);
        /// <summary>Chosen locally, then reconciled on the server and every client by the networked entity state.</summary>
        public int SwingIndex { get; private set; }
        /// <summary>Aim pitch replicated with the synchronized state so authority doesn't change the animation.</summary>
        internal float AimPitch { get; private set; }
        /// <summary>Set when a perfect guard made this the empowered counterattack.</summary>
        public bool Empowered { get; private set; }
        private OverlapAttack attack;
        private ShieldController shield;
        private bool sounded, hit, receivedState, sampledDamageWindow;

        /// <summary>Plays one of two lunging blade strokes and opens its hitbox late in the stroke.</summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // At 2x attack speed, a 0.65 s interval gives a 0.325 s swing; the 0.01 floor prevents
            // division by zero.
            Duration = CombatTuning.SwordInterval.Value / Mathf.Max(0.01f, attackSpeedStat);
            shield = GetComponent<ShieldController>();
            // Alternates between strokes 1 and 2 from the shared counter. A value received from
            // the network (non-zero) is kept.
            if (SwingIndex == 0) SwingIndex = shield ? (++shield.SwingSequence % 2) + 1 : 1;
            if (!receivedState) AimPitch = MeltatixPose.PitchOf(GetAimRay().direction);
            if (shield)
            {
                shield.EndGuard();
                // The riposte is consumed on every machine so the buff clears, but only the
                // authority's result decides Empowered; remote machines use the replicated flag.
                bool consumed = shield.ConsumeRiposte();
                if (!receivedState) Empowered = consumed;
                shield.SwordAttackCount++;
            }
            // Aim mode lasts 0.2 s past the swing so the character keeps facing the aim while
            // leaving it.
            StartAimMode(Duration + 0.2f, false);
            var animator = GetModelAnimator();
            // Standing swings override the full body; moving/aerial swings play on the gesture layers so
            // locomotion keeps running underneath the weapon animation.
            if (animator && animator.GetBool("isGrounded") && !animator.GetBool("isMoving"))
                PlayAnimation("FullBody, Override", "GroundLight1", "GroundLight.playbackRate", Duration);
            else
            {
                PlayAnimation("Gesture, Additive", "GroundLight1", "GroundLight.playbackRate", Duration);
                PlayAnimation("Gesture, Override", "GroundLight1", "GroundLight.playbackRate", Duration);
            }
            if (animator) animator.SetBool("Sword.active", true);
            var model = GetModelTransform();
            var group = model ? model.GetComponents<HitBoxGroup>().FirstOrDefault(group => group.groupName == "Sword") : null;
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                hitBoxGroup = group,
                damage = damageStat * CombatTuning.SwordDamage.Value * (Empowered ? CombatTuning.RiposteMultiplier.Value : 1f),
                isCrit = RollCrit(),
                procCoefficient = 1f,
                damageType = DamageType.Generic,
                hitEffectPrefab = CombatContent.SwordHit,
                pushAwayForce = Empowered ? 250f : 120f
            };
        }

        /// <summary>Pulses the hitbox during the contact window and returns control at the end of the state.</summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!sounded && fixedAge >= Duration * Contact) { sounded = true; FeedbackAudio.Play(gameObject, "Play_merc_sword_swing", 0.12f, "impact"); }
            // The hitbox is fired every tick of the contact window. The sampled flag guarantees at
            // least one fire even when a long tick jumps past LastContact.
            if (isAuthority && attack.hitBoxGroup && fixedAge >= Duration * Contact &&
                (fixedAge <= Duration * LastContact || !sampledDamageWindow))
            {
                sampledDamageWindow = true;
                var model = GetModelTransform();
                var pose = model ? model.GetComponent<MeltatixPose>() : null;
                // Transforms are synced after posing so the hitbox is tested against the contact
                // pose rather than the animator's last pose.
                if (pose) { pose.ApplySwordContactPose(this); Physics.SyncTransforms(); }
                // OverlapAttack strikes each target at most once per swing; the shield counters
                // rise only on the first successful fire.
                if (attack.Fire() && !hit)
                {
                    hit = true;
                    if (shield) { shield.SwordHitCount++; shield.NoteMeleeHit(); }
                }
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>Releases the combo-animation flag.</summary>
        public override void OnExit()
        {
            if (GetModelAnimator()) GetModelAnimator().SetBool("Sword.active", false);
            base.OnExit();
        }

        /// <summary>Replicates chain/empowerment and the local aim used to pose the sword.</summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            // Fields must be read in OnDeserialize in exactly this order and type.
            base.OnSerialize(writer);
            writer.Write(SwingIndex);
            writer.Write(Empowered);
            writer.Write(AimPitch);
        }

        /// <summary>Receives the identical stroke shape on non-authoritative machines.</summary>
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            SwingIndex = reader.ReadInt32();
            Empowered = reader.ReadBoolean();
            AimPitch = reader.ReadSingle();
            // Stops OnEnter from overwriting the replicated aim pitch and empowerment with local
            // values.
            receivedState = true;
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
