using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    /// <summary>
    /// Plays the embedded motion clips of a legacy hero ("Zenlelin.Pantheon.Motion.&lt;hero&gt;.*")
    /// on its supplied rig. Each full-body play starts again from the bind pose, so a weight below 1
    /// eases the clip toward rest; a change of clip cross-fades from the last shown pose over the
    /// given fade time. An upper-body play is layered on the current pose at once.
    /// </summary>
    internal sealed class LegacyRetargetBinding : MonoBehaviour
    {
        public string Hero;
        public Transform[] Bones;
        public string[] Names;
        public Vector3[] BindLocalPositions;
        public Quaternion[] BindLocalRotations;
        /// <summary>Bind pose of each bone relative to the model root.</summary>
        public Vector3[] BindModelPositions;
        public Quaternion[] BindModelRotations;

        RetargetPosePlayer player;
        string current;
        float fadeAt, fadeFor;
        Vector3[] fromPositions, shownPositions;
        Quaternion[] fromRotations, shownRotations;
        bool shown;

        /// <summary>Weight of the clip last played on the full body, scaled by its fade-in.</summary>
        internal float Blend { get; private set; }

        /// <summary>
        /// Binds the rig as it stands now. Bones, names and parent indices are matched by index.
        /// </summary>
        internal static void Configure(GameObject model, string hero, Transform[] bones, string[] names, int[] parents)
        {
            if (bones == null || names == null || parents == null || bones.Length != names.Length || parents.Length != names.Length)
                throw new ArgumentException("Animation rig mismatch.");
            var binding = model.AddComponent<LegacyRetargetBinding>();
            var root = model.transform;
            binding.Hero = hero;
            binding.Bones = bones;
            binding.Names = names;
            binding.BindLocalPositions = bones.Select(b => b.localPosition).ToArray();
            binding.BindLocalRotations = bones.Select(b => b.localRotation).ToArray();
            binding.BindModelPositions = bones.Select(b => root.InverseTransformPoint(b.position)).ToArray();
            binding.BindModelRotations = bones.Select(b => Quaternion.Inverse(root.rotation) * b.rotation).ToArray();
        }

        /// <summary>
        /// Poses the rig with the clip at the phase. Returns false, leaving the bones alone, when the
        /// hero has no such clip.
        /// </summary>
        internal bool Play(string clip, float phase, float fade, bool upperBodyOnly, float weight = 1f)
        {
            var motion = RetargetLibrary.Load(Hero, clip);
            if (motion == null || Bones == null) return false;
            if (player == null)
            {
                player = new RetargetPosePlayer(Bones, Names);
                fromPositions = new Vector3[Bones.Length]; shownPositions = new Vector3[Bones.Length];
                fromRotations = new Quaternion[Bones.Length]; shownRotations = new Quaternion[Bones.Length];
            }
            if (upperBodyOnly) { player.Apply(motion, phase, weight, true); return true; }
            if (clip != current)
            {
                // The first clip snaps; later changes fade from what was last shown.
                if (shown)
                {
                    Array.Copy(shownPositions, fromPositions, Bones.Length);
                    Array.Copy(shownRotations, fromRotations, Bones.Length);
                    fadeAt = Time.time; fadeFor = fade;
                }
                current = clip;
            }
            for (int i = 0; i < Bones.Length; i++)
            {
                if (!Bones[i]) continue;
                Bones[i].localPosition = BindLocalPositions[i];
                Bones[i].localRotation = BindLocalRotations[i];
            }
            player.BeginFrame();
            player.Apply(motion, phase, weight);
            float t = fadeFor > 0f ? Mathf.Clamp01((Time.time - fadeAt) / fadeFor) : 1f;
            float eased = Mathf.SmoothStep(0f, 1f, t);
            for (int i = 0; i < Bones.Length; i++)
            {
                if (!Bones[i]) continue;
                if (t < 1f)
                {
                    Bones[i].localPosition = Vector3.Lerp(fromPositions[i], Bones[i].localPosition, eased);
                    Bones[i].localRotation = Quaternion.Slerp(fromRotations[i], Bones[i].localRotation, eased);
                }
                shownPositions[i] = Bones[i].localPosition;
                shownRotations[i] = Bones[i].localRotation;
            }
            shown = true;
            Blend = Mathf.Clamp01(weight) * t;
            return true;
        }
    }

    /// <summary>
    /// Chooses a legacy hero's locomotion clip and its phase from the body's motion: idle, walk,
    /// run, air (rising), fall, land, and hover while gliding.
    /// </summary>
    internal sealed class LegacyDonorLocomotion
    {
        const float LandTime = .3f;
        float stride, airAt, landAt = -100f;
        bool wasGrounded = true;

        /// <summary>Ground speed in m/s; 0 in the air or without a body.</summary>
        internal float Moving { get; private set; }

        /// <summary>
        /// Looping clips (idle, walk, run, hover) are shifted by the offset, so several bodies
        /// don't move in step.
        /// </summary>
        internal string Sample(string hero, CharacterBody body, bool gliding, float offset, out float phase)
        {
            var motor = body ? body.characterMotor : null;
            float now = Time.time;
            if (!motor) { Moving = 0f; phase = Loop(hero, "idle", now, offset); return "idle"; }
            bool grounded = motor.isGrounded;
            Vector3 velocity = motor.velocity;
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            if (grounded && !wasGrounded) landAt = now;
            if (!grounded && wasGrounded) airAt = now;
            wasGrounded = grounded;
            Moving = grounded ? speed : 0f;
            if (gliding) { phase = Loop(hero, "hover", now, offset); return "hover"; }
            if (!grounded)
            {
                string air = velocity.y > .2f ? "air" : "fall";
                phase = Mathf.Clamp01((now - airAt) / Duration(hero, air));
                return air;
            }
            if (now - landAt < LandTime) { phase = (now - landAt) / LandTime; return "land"; }
            bool sprinting = body.isSprinting;
            if (speed <= .5f && !(body.inputBank && body.inputBank.moveVector.sqrMagnitude > .1f))
            { phase = Loop(hero, "idle", now, offset); return "idle"; }
            string clip = sprinting ? "run" : "walk";
            // One stride per clip length at 7 m/s walking or 9 m/s running, kept between 0.35 and
            // 1.8 times that rate.
            stride = Mathf.Repeat(stride + Time.deltaTime * Mathf.Clamp(speed / (sprinting ? 9f : 7f), .35f, 1.8f) / Duration(hero, clip), 1f);
            phase = Mathf.Repeat(stride + offset, 1f);
            return clip;
        }

        /// <summary>Plays the death clip once over its length; t is the time since death.</summary>
        internal static float DeathPhase(string hero, float t) => Mathf.Clamp01(t / Duration(hero, "death"));

        /// <summary>
        /// Maps an action's progress onto its clip so the action's contact moment meets the clip's
        /// contact frame; a contact of -1 (or a clip without one) plays the clip linearly.
        /// </summary>
        internal static float ActionPhase(string hero, string clip, float progress, float contact)
            => RetargetClip.PhaseAtContact(progress, contact, RetargetLibrary.Load(hero, clip)?.Contact ?? -1f);

        static float Duration(string hero, string clip) => Mathf.Max(.1f, RetargetLibrary.Load(hero, clip)?.Duration ?? 1f);

        static float Loop(string hero, string clip, float time, float offset) => Mathf.Repeat(time / Duration(hero, clip) + offset, 1f);
    }
}
