/*
 * Loads skill icons from embedded resources and defines two skill states. CosmicSlash alternates
 * two sword swings, fires a rift projectile once at 18% of its duration and runs an overlap attack
 * each step until 62%. SeekingOrb fires one orb at 18% at a target chosen when it fires. Both
 * shorten their duration with attack speed and drive HabeasPose on the model, and only the
 * authority fires projectiles or ends the state.
 */
using EntityStates;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenlelin.Habeas
{
    static class SkillIcons
    {
        /// <summary>
        /// Reads the embedded resource named with the Zenlelin.Habeas.Icon. prefix. LoadImage
        /// resizes the 2×2 placeholder texture to the image's size, and the sprite covers the whole
        /// texture with a centred pivot at 128 pixels per unit.
        /// </summary>
        internal static Sprite Load(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Habeas.Icon." + name))
            using (var stored = new MemoryStream())
            {
                stream.CopyTo(stored);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(texture, stored.ToArray());
                texture.name = "HabeasIcon_" + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 128f);
            }
        }
    }

    public abstract class HabeasSkillState : BaseSkillState
    {
        protected void PlayMercenarySwing(string animation, float duration)
        {
            var animator = GetModelAnimator();
            // A grounded, stationary character plays the swing on the full-body layer; otherwise
            // it plays on both gesture layers.
            if (animator && animator.GetBool("isGrounded") && !animator.GetBool("isMoving")) { PlayAnimation("FullBody, Override", animation, "GroundLight.playbackRate", duration, 0f); return; }
            PlayAnimation("Gesture, Additive", animation, "GroundLight.playbackRate", duration, 0f);
            PlayAnimation("Gesture, Override", animation, "GroundLight.playbackRate", duration, 0f);
        }
    }


    public sealed class CosmicSlash : HabeasSkillState
    {
        float duration;
        bool launched;
        OverlapAttack melee;
        public override void OnEnter()
        {
            // Attack speed shortens the swing: 0.67 seconds at speed 1 and 0.335 at speed 2. The
            // 0.01 floor prevents division by zero.
            base.OnEnter(); duration = .67f / Mathf.Max(.01f, attackSpeedStat);
            var identity = GetComponent<HabeasIdentity>();
            // Pre-increments the stored counter and maps it to 1 or 2, so swings alternate: Swing
            // 0 becomes 1 and picks 2, then 2 picks 1.
            int swing = ++identity.Swing % 2 + 1;
            GetModelTransform().GetComponent<HabeasPose>()?.BeginSword(duration, swing);
            StartAimMode(1f, false);
            PlayMercenarySwing("GroundLight" + swing, duration);
            if (GetModelAnimator()) GetModelAnimator().SetBool("Sword.active", true);
            var group = GetModelTransform().GetComponents<HitBoxGroup>().FirstOrDefault(g => g.groupName == "Sword");
            // The attack is built once per swing and reused each time it fires within the window.
            melee = new OverlapAttack { attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), hitBoxGroup = group, damage = damageStat * Plugin.SwordDamage.Value, isCrit = RollCrit(), procCoefficient = 1f, damageType = DamageType.Generic, hitEffectPrefab = Content.SwordHit, pushAwayForce = 120f };
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!launched && fixedAge >= duration * .18f)
            {
                // The sound plays wherever the state runs, but only the authority spawns the
                // projectile.
                launched = true; FeedbackAudio.Play(gameObject, "Play_merc_sword_swing", .12f, "cast");
                if (isAuthority) { var ray = GetAimRay(); ProjectileManager.instance.FireProjectile(Content.RiftProjectile, ray.origin, Util.QuaternionSafeLookRotation(ray.direction), gameObject, damageStat * Plugin.RiftDamage.Value, 0f, RollCrit()); }
            }
            if (isAuthority && melee.hitBoxGroup && fixedAge >= duration * .18f && fixedAge <= duration * .62f)
            {
                GetModelTransform().GetComponent<HabeasPose>()?.SampleSwordContact(fixedAge / duration);
                // SyncTransforms pushes the pose just sampled into physics before the overlap test
                // runs against the hitboxes.
                Physics.SyncTransforms(); melee.Fire();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Resets the pose and clears Sword.active on every exit, including an interrupted one.
            GetModelTransform().GetComponent<HabeasPose>()?.EndAction(0);
            if (GetModelAnimator()) GetModelAnimator().SetBool("Sword.active", false);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    public sealed class SeekingOrb : HabeasSkillState
    {
        float duration;
        bool fired;
        public override void OnEnter()
        { base.OnEnter(); StartAimMode(1f, false); duration = .5f / Mathf.Max(.01f, attackSpeedStat); GetModelTransform().GetComponent<HabeasPose>()?.BeginCast(false, duration); }
        void Fire()
        {
            // Spawns 1.5 units ahead along the aim ray and passes a target found over the same 80
            // units that OrbSeeking uses.
            if (isAuthority) { var ray = GetAimRay(); var target = Combat.Target(characterBody, ray, 80f); ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = Content.OrbProjectile, owner = gameObject, position = ray.origin + ray.direction * 1.5f, rotation = Util.QuaternionSafeLookRotation(ray.direction), damage = damageStat * Plugin.OrbDamage.Value, crit = RollCrit(), force = 150f, target = target && target.mainHurtBox ? target.mainHurtBox.gameObject : null }); }
            FeedbackAudio.Play(gameObject, "Play_voidJailer_m1_shoot", .12f, "cast");
        }
        public override void FixedUpdate()
        {
            // fired keeps it to a single shot while FixedUpdate keeps running past the 18% mark.
            base.FixedUpdate(); if (!fired && fixedAge >= duration * .18f) { fired = true; Fire(); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit() { GetModelTransform().GetComponent<HabeasPose>()?.EndAction(1); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
