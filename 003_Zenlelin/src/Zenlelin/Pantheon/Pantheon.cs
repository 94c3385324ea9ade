/*
 * Loads sampled bone motions from embedded binary resources, caches them by hero and name, and
 * blends them onto a rig's transforms. It also runs the networked skill state that each numbered
 * skill class shares. RetargetLibrary.Load passes a manifest resource stream to the RetargetClip
 * constructor, which validates and normalizes the data. RetargetPosePlayer maps each clip's bones
 * to its own bone list once, then blends sampled poses into local transforms by weight.
 * PantheonSkillState fetches its spec by the subclass's SkillId on enter, sets up movement, buffs,
 * layers and visuals for its mode, drives that mode each fixed tick, and undoes the setup in
 * OnExit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    // One embedded sampled motion, normalized to count, duration, and bone names.

    internal sealed class RetargetClip
    {
        /// <summary>
        /// Rejects NaN and both infinities; it guards every float read from the stream and the
        /// phase passed to Sample.
        /// </summary>
        internal static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Consumes the whole stream, which the BinaryReader disposes. The layout is a 4-byte tag,
        /// an int version, float duration, float contact, int bone count and int frame count. Then
        /// come the bone names, each an int byte length plus UTF-8 bytes, then frame-major samples
        /// of three position floats and four rotation floats per bone. Any bad field throws, so a
        /// clip that finishes construction has passed every check.
        /// </summary>
        internal RetargetClip(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // A short read gives a shorter string that fails the compare, and short-circuiting
                // then skips the version read.
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PAM1" || reader.ReadInt32() != 1)
                    throw new InvalidDataException("Unsupported Pantheon animation format.");
                Duration = reader.ReadSingle();
                Contact = reader.ReadSingle();
                int bones = reader.ReadInt32();
                FrameCount = reader.ReadInt32();
                // Contact is either the sentinel -1 or a normalized time in [0,1]. At least two
                // frames are required because Sample always interpolates a frame with the next
                // one. These bounds cap a clip at 256 × 14401 samples.
                if (!Finite(Duration) || Duration <= 0f || Duration > 120f || !Finite(Contact) || (Contact != -1f && (Contact < 0f || Contact > 1f)) || bones < 1 || bones > 256 || FrameCount < 2 || FrameCount > 14401)
                    throw new InvalidDataException("Invalid Pantheon animation header.");
                BoneNames = new string[bones];
                indices = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < bones; i++)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 256)
                        throw new InvalidDataException("Invalid animation bone name.");
                    byte[] name = reader.ReadBytes(length);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so this
                    // check turns a truncated name into an error.
                    if (name.Length != length)
                        throw new EndOfStreamException();
                    BoneNames[i] = Encoding.UTF8.GetString(name);
                    // Names compare ordinally, so lookups are case-sensitive; a duplicate would
                    // make BoneIndex ambiguous.
                    if (indices.ContainsKey(BoneNames[i]))
                        throw new InvalidDataException("Duplicate animation bone.");
                    indices.Add(BoneNames[i], i);
                }
                // Samples are stored frame-major, so with 3 bones the sample for frame 2, bone 1
                // is at index 2 * 3 + 1 = 7.
                int totalSamples = checked(bones * FrameCount);
                positions = new Vector3[totalSamples];
                rotations = new Quaternion[totalSamples];
                for (int frame = 0; frame < FrameCount; frame++)
                    for (int b = 0; b < bones; b++)
                    {
                        int at = frame * bones + b;
                        Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        Quaternion rotation = new Quaternion(
                            reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        // The quaternion's dot with itself is its squared length. It must lie
                        // within about 2% of unit length, and the position must lie within 100
                        // units of the origin (squared length 10000).
                        float norm = Quaternion.Dot(rotation, rotation);
                        if (!Finite(position.x) || !Finite(position.y)
                            || !Finite(position.z) || position.sqrMagnitude > 10000f
                            || !Finite(norm) || norm < .98f || norm > 1.02f)
                            throw new InvalidDataException("Invalid animation pose sample.");
                        // Rescales to exact unit length; for example, norm 0.99 gives an inverse
                        // of about 1.005.
                        float inverse = 1f / Mathf.Sqrt(norm);
                        rotation = new Quaternion(
                            rotation.x * inverse, rotation.y * inverse,
                            rotation.z * inverse, rotation.w * inverse);
                        // at - bones is the same bone one frame earlier. Negating a quaternion
                        // leaves the rotation unchanged, so the flip gives consecutive samples of
                        // a bone a non-negative dot product, and Sample interpolates between
                        // nearby quaternions.
                        if (frame > 0 && Quaternion.Dot(rotations[at - bones], rotation) < 0f)
                            rotation = new Quaternion(
                                -rotation.x, -rotation.y, -rotation.z, -rotation.w);
                        positions[at] = position;
                        rotations[at] = rotation;
                    }
                // The stream must end exactly after the last sample; any extra byte fails the
                // load.
                if (reader.BaseStream.ReadByte() != -1)
                    throw new InvalidDataException("Trailing animation data.");
            }
        }

        /// <summary>
        /// Returns the bone's column in the sample arrays, or -1 when the clip has no bone of that
        /// name.
        /// </summary>
        internal int BoneIndex(string name)
        {
            int value;
            return indices.TryGetValue(name, out value) ? value : -1;
        }

        /// <summary>
        /// On an unknown bone it outputs the identity pose and returns false, so callers can skip
        /// that bone.
        /// </summary>
        internal bool TrySample(
            string bone, float normalized,
            out Vector3 position, out Quaternion rotation)
        {
            int index = BoneIndex(bone);
            if (index < 0)
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }
            Sample(index, normalized, out position, out rotation);
            return true;
        }

        /// <summary>
        /// Clamps the phase to [0,1], treating NaN or infinity as 0, and maps it onto frame space.
        /// It then interpolates between frame low and low + 1. With 5 frames, 0.6 gives scaled 2.4,
        /// low 2 and t 0.4. A phase of 1 gives scaled 4, with low capped at 3 and t 1, so the last
        /// frame is reached without reading past the arrays.
        /// </summary>
        internal void Sample(
            int bone, float normalized,
            out Vector3 position, out Quaternion rotation)
        {
            float scaled = Mathf.Clamp01(Finite(normalized) ? normalized : 0f)
                * (FrameCount - 1);
            int low = Mathf.Min((int)scaled, FrameCount - 2);
            // Flat index of this bone in frame low; adding the bone count reaches the same bone in
            // the next frame.
            int a = low * BoneNames.Length + bone;
            float t = scaled - low;
            position = Vector3.LerpUnclamped(
                positions[a], positions[a + BoneNames.Length], t);
            rotation = Quaternion.SlerpUnclamped(
                rotations[a], rotations[a + BoneNames.Length], t);
        }

        /// <summary>
        /// Remaps progress piecewise linearly so that the target's contact moment lands on the
        /// source's contact moment. With targetContact 0.5 and sourceContact 0.3, progress 0.25
        /// maps to 0.15, and 0.75 maps to 0.3 + 0.25 * 0.7 / 0.5 = 0.65. A contact at or beyond 0
        /// or 1, including the -1 sentinel, leaves progress unchanged, and that also rules out
        /// dividing by zero.
        /// </summary>
        internal static float PhaseAtContact(
            float progress, float targetContact, float sourceContact)
        {
            progress = Mathf.Clamp01(progress);
            if (sourceContact <= 0f || sourceContact >= 1f
                || targetContact <= 0f || targetContact >= 1f)
                return progress;
            if (progress <= targetContact)
                return progress * sourceContact / targetContact;
            return sourceContact + (progress - targetContact)
                * (1f - sourceContact) / (1f - targetContact);
        }

        /// <summary>
        /// Order defines each bone's column in the sample arrays and matches the indices map.
        /// </summary>
        internal readonly string[] BoneNames;
        internal readonly float Duration;
        /// <summary>
        /// Either -1 or a value in [0,1], as the header check enforces.
        /// </summary>
        internal readonly float Contact;
        internal readonly int FrameCount;
        /// <summary>
        /// Set by RetargetLibrary after construction to "hero.name"; the pose player records it in
        /// layer traces.
        /// </summary>
        internal string ResourceKey;
        /// <summary>
        /// positions and rotations each hold FrameCount × bone count samples, frame-major, with
        /// rotations unit length and sign-aligned per bone.
        /// </summary>
        readonly Vector3[] positions;
        readonly Quaternion[] rotations;
        readonly Dictionary<string, int> indices;
    }
    /// <summary>
    /// Loads clips once per hero and name and returns the same instance on later calls.
    /// </summary>
    internal static class RetargetLibrary
    {
        internal const string Prefix = "Zenlelin.Pantheon.Motion.";
        /// <summary>
        /// Also stores null for failed loads, so a missing or bad resource is logged once and not
        /// retried.
        /// </summary>
        static readonly Dictionary<string, RetargetClip> clips =
            new Dictionary<string, RetargetClip>(StringComparer.Ordinal);
        internal static RetargetClip Load(string hero, string name)
        {
            string key = hero + "." + name;
            RetargetClip clip;
            if (clips.TryGetValue(key, out clip))
                return clip;
            try
            {
                // The resource name is Prefix followed by the hero, a dot and the clip name.
                Stream stream = typeof(RetargetLibrary).Assembly.GetManifestResourceStream(Prefix + key);
                if (stream == null)
                    throw new FileNotFoundException("Missing embedded animation " + key);
                clip = new RetargetClip(stream);
                clip.ResourceKey = key;
            }
            catch (Exception e)
            {
                // Every failure, format errors included, is logged and becomes a null clip that
                // callers must handle; the null-conditional call skips logging when Log is unset.
                Plugin.Log?.LogError("Animation " + key + ": " + e.Message);
                clip = null;
            }
            // Runs for both outcomes; the key is known to be absent because TryGetValue just
            // failed.
            clips.Add(key, clip);
            return clip;
        }
    }
}
namespace Zenlelin.Pantheon
{
    /// <summary>
    /// Blends clip poses onto a fixed set of transforms, where bones[i] is the transform named
    /// names[i].
    /// </summary>
    internal sealed class RetargetPosePlayer
    {
        internal RetargetPosePlayer(Transform[] bones, string[] names)
        {
            // Both arrays must exist and pair up by index; the references are kept, not copied.
            if (bones == null || names == null || bones.Length != names.Length)
                throw new ArgumentException("Animation rig mismatch.");
            this.bones = bones;
            this.names = names;
        }

        /// <summary>
        /// Moves each mapped bone's local position and rotation toward the clip sample by weight.
        /// Repeated calls in one frame therefore layer in call order, and a later call with weight
        /// 1 overrides earlier ones. A weight of 0.5 moves a bone halfway; weights above 1 clamp to
        /// 1, and a null clip or non-positive weight does nothing.
        /// </summary>
        internal void Apply(
            RetargetClip clip, float normalized, float weight = 1f,
            bool upperBodyOnly = false)
        {
            if (clip == null || weight <= 0f) return;
            weight = Mathf.Clamp01(weight);
            // When validation is requested, each applied layer is recorded in FrameLayers;
            // BeginFrame clears the list.
            if (Validation.Requested)
                FrameLayers.Add(new RetargetLayerTrace {
                    resource = clip.ResourceKey, phase = normalized,
                    weight = weight, upperBodyOnly = upperBodyOnly
                });
            int[] map;
            // The clip-to-rig bone map is built on first use of a clip and cached by instance,
            // with -1 for rig bones the clip lacks. This works because RetargetLibrary hands out
            // one instance per key.
            if (!maps.TryGetValue(clip, out map))
            {
                map = new int[names.Length];
                for (int i = 0; i < map.Length; i++)
                    map[i] = clip.BoneIndex(names[i]);
                maps.Add(clip, map);
            }
            for (int i = 0; i < bones.Length; i++)
            {
                // Skips destroyed or unset transforms, unmapped bones and, only when upperBodyOnly
                // is set, lower-body bones, because && binds tighter than ||.
                if (!bones[i] || map[i] < 0 || upperBodyOnly && LowerBody(names[i]))
                    continue;
                Vector3 position;
                Quaternion rotation;
                clip.Sample(map[i], normalized, out position, out rotation);
                bones[i].localPosition = Vector3.LerpUnclamped(
                    bones[i].localPosition, position, weight);
                bones[i].localRotation = Quaternion.SlerpUnclamped(
                    bones[i].localRotation, rotation, weight);
            }
        }

        /// <summary>
        /// Call once per frame before the Apply calls, so FrameLayers holds only that frame's
        /// layers.
        /// </summary>
        internal void BeginFrame() { FrameLayers.Clear(); }

        /// <summary>
        /// Matches ROOT and pelvis exactly, plus the ordinal prefixes thigh, calf, foot and toe;
        /// the test is case-sensitive, so "Thigh_L" does not match.
        /// </summary>
        internal static bool LowerBody(string name)
        {
            return name == "ROOT" || name == "pelvis"
                || name.StartsWith("thigh", StringComparison.Ordinal)
                || name.StartsWith("calf", StringComparison.Ordinal)
                || name.StartsWith("foot", StringComparison.Ordinal)
                || name.StartsWith("toe", StringComparison.Ordinal);
        }

        readonly Dictionary<RetargetClip, int[]> maps =
            new Dictionary<RetargetClip, int[]>();
        internal readonly List<RetargetLayerTrace> FrameLayers =
            new List<RetargetLayerTrace>(12);
        readonly Transform[] bones;
        readonly string[] names;
    }

    /// <summary>
    /// Shared state for every numbered skill. The subclass picks the catalog entry, and Spec.Mode
    /// selects the per-tick behaviour and the setup that OnExit reverts.
    /// </summary>
    public abstract class PantheonSkillState : BaseSkillState, IPantheonPose
    {
        float power = 1f;
        PantheonCombatController controller;
        Element element;
        Vector3 direction;
        NativeVfxInstance stateVisual;
        float nextVisualRestart;
        readonly HashSet<HealthComponent> dashVictims =
            new HashSet<HealthComponent>();
        Vector3 previous;
        /// <summary>
        /// received marks a direction taken from the network; fired and landed make one-shot
        /// effects happen once; the remaining flags record changes that OnExit must undo.
        /// </summary>
        bool received, fired, flightGravityGranted, savedFall, airborne, landed, releasedUtility, guardAdded, dashLayerChanged;
        int originalLayer;
        float travel;
        protected abstract int SkillId { get; }
        public SkillSpec Spec { get; private set; }
        public float Duration { get; private set; }
        /// <summary>
        /// Fraction of Duration elapsed, clamped to [0,1]; durations of 0.001 or less report 0
        /// instead of dividing.
        /// </summary>
        public float Progress => Duration > 0.001f
            ? Mathf.Clamp01(fixedAge / Duration) : 0f;
        /// <summary>The cast direction as the authority chose it, for visuals.</summary>
        internal Vector3 PresentationDirection => direction;
        /// <summary>Asteria's primary swings alternate forehand and backhand.</summary>
        internal bool PresentationBackhand { get; private set; }

        /// <summary>
        /// Maps the action mode to a pose number: 0 for hitscan projectile and wave slash, 2 for
        /// dash and blink, 3 for flight, 4 for guard, 5 for leap, and 1 for other modes or before
        /// Spec is set.
        /// </summary>
        public int PoseKind
        {
            get
            {
                if (Spec == null) return 1;
                switch (Spec.Mode)
                {
                    case ActionMode.HitscanProjectile:
                    case ActionMode.WaveSlash: return 0;
                    case ActionMode.Dash:
                    case ActionMode.Blink: return 2;
                    case ActionMode.Flight: return 3;
                    case ActionMode.Guard: return 4;
                    case ActionMode.Leap: return 5;
                    default: return 1;
                }
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Spec = KitCatalog.Get(SkillId);
            controller = GetComponent<PantheonCombatController>();
            // Only Asteria's slot-0 skill uses the swing sequence. The component is added on first
            // use and stays on the object, so its sequence carries across casts.
            if (controller && controller.Hero == HeroId.Asteria && Spec.Slot == 0)
            {
                var swings = GetComponent<AsteriaSwingSequence>();
                if (!swings) swings = gameObject.AddComponent<AsteriaSwingSequence>();
                PresentationBackhand = swings.TakeNext();
            }
            // A state received over the network keeps the authority's direction. Otherwise slot 2
            // takes the movement input when its squared length exceeds 0.01 and falls back to the
            // aim.
            if (!received)
                direction = Spec.Slot == 2 && inputBank && inputBank.moveVector.sqrMagnitude > .01f
                    ? inputBank.moveVector.normalized : Combat.Aim(characterBody);
            // Only the server with a controller asks it for the element; other peers use the
            // spec's own element.
            element = NetworkServer.active && controller ? controller.ElementFor(Spec) : Spec.Element;
            power = controller ? controller.BeginCast(Spec, element) : 1f;
            // Zone, Meteor and Empower use a fixed 0.65 base. Slot 2 ignores attack speed, and
            // other slots divide by attack speed floored at 0.1. A spec duration of 0.8 at attack
            // speed 2 gives 0.4.
            Duration = (Spec.Mode == ActionMode.Zone || Spec.Mode == ActionMode.Meteor || Spec.Mode == ActionMode.Empower
                ? .65f : Spec.Duration) / (Spec.Slot == 2 ? 1f : Mathf.Max(.1f, attackSpeedStat));
            StartAimMode(Duration + .3f, false);
            // Seeds the dash sweep, so its first capsule covers the movement since the cast began.
            previous = characterBody.corePosition;
            if (Spec.Mode == ActionMode.Dash || Spec.Mode == ActionMode.Flight || Spec.Mode == ActionMode.Leap || Spec.Mode == ActionMode.Guard)
                stateVisual = CombatVisual.CreateStateEffect(
                    characterBody.transform, controller ? controller.Hero : HeroId.Howl,
                    element, Spec.Mode);
            if (Spec.Mode == ActionMode.Flight || Spec.Mode == ActionMode.Leap)
            {
                // Records whether fall immunity was already set, so OnExit clears only what this
                // state added.
                savedFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                if (isAuthority && characterMotor)
                {
                    // Ungrounding first lets the velocity set below lift the body instead of being
                    // absorbed by ground snapping.
                    characterMotor.Motor.ForceUnground(0.1f);
                    if (Spec.Mode == ActionMode.Flight)
                    {
                        CharacterGravityParameters gravity = characterMotor.gravityParameters;
                        // Counts one anti-gravity granter and flags it, so OnExit removes exactly
                        // that one.
                        gravity.channeledAntiGravityGranterCount++;
                        characterMotor.gravityParameters = gravity;
                        flightGravityGranted = true;
                        characterMotor.velocity = Vector3.up * 4f;
                    }
                    else
                        characterMotor.velocity = Vector3.ProjectOnPlane(direction, Vector3.up).normalized
                            * Spec.Range + Vector3.up * 11f;
                }
            }
            if (Spec.Mode == ActionMode.Guard && NetworkServer.active)
            { characterBody.AddBuff(Combat.Guard); guardAdded = true; }
            if (Spec.Mode == ActionMode.Dash)
            {
                if (isAuthority) direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                if (characterMotor && teamComponent)
                {
                    // Moves the body to its team's fake layer and remembers the original.
                    // RebuildCollidableLayers makes the motor pick up the change, and OnExit
                    // reverses both.
                    originalLayer = gameObject.layer;
                    gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(teamComponent.teamIndex).intVal;
                    characterMotor.Motor.RebuildCollidableLayers();
                    dashLayerChanged = true;
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (Spec == null) return;
            // Flight, Leap and Dash return here and end themselves; blink, guard and the remaining
            // modes share the duration check at the end.
            if (Spec.Mode == ActionMode.Flight) { Flight(); return; }
            if (Spec.Mode == ActionMode.Leap) { Leap(); return; }
            if (Spec.Mode == ActionMode.Dash) { Dash(); return; }
            if (Spec.Mode == ActionMode.Blink)
            {
                // The blink moves once after 0.05, horizontally, falling back to the facing
                // direction. It covers the measured clearance minus a 0.1 margin, never negative,
                // and stops velocity.
                if (!fired && fixedAge >= 0.05f)
                {
                    fired = true;
                    if (isAuthority && characterMotor)
                    {
                        direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                        if (direction.sqrMagnitude < .01f) direction = characterDirection.forward;
                        bool blocked;
                        float distance = Combat.Clearance(characterBody, direction, Spec.Radius, out blocked);
                        distance = Mathf.Max(0f, distance - 0.1f);
                        characterMotor.rootMotion += direction * distance;
                        characterMotor.velocity = Vector3.zero;
                    }
                    if (controller && NetworkServer.active)
                        controller.Emit(0, characterBody.corePosition,
                            characterBody.corePosition + direction * Spec.Radius,
                            .14f, element, .25f, false, Spec.Id, null, "impact");
                }
                // Landing damage happens once, at 80% of Duration, on the server only.
                if (fixedAge >= Duration * 0.8f && !landed)
                {
                    landed = true;
                    if (NetworkServer.active) Combat.Area(characterBody, Spec, characterBody.corePosition, 5f, Spec.Damage * power, element, null, -1f, 400f);
                }
            }
            else if (Spec.Mode == ActionMode.Guard)
            {
                // The guard's area hit and effect happen once, at 85% of Duration.
                if (!fired && fixedAge >= Duration * 0.85f)
                {
                    fired = true;
                    if (NetworkServer.active) Combat.Area(characterBody, Spec, characterBody.corePosition,
                        Spec.Radius, Spec.Damage * power, element, null, -1f, 1000f);
                    if (controller) controller.Emit(1, characterBody.corePosition,
                        characterBody.corePosition, Spec.Radius, element, .3f, false, Spec.Id, null, "impact");
                }
            }
            else if (!fired && Progress >= 0.34f)
            {
                // Every other mode fires once, when Progress reaches 0.34.
                fired = true;
                if (controller) controller.Fire(Spec, element, power, direction);
            }
            // Only the authority ends the state.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Each frame, the state effect is turned to face the motor's velocity, or the cast
        /// direction when the squared speed is under 0.1. A finished effect restarts at most once
        /// every 0.7.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!stateVisual) return;
            Vector3 facing = characterMotor ? characterMotor.velocity : direction;
            if (facing.sqrMagnitude < .1f) facing = direction;
            stateVisual.transform.rotation = Util.QuaternionSafeLookRotation(facing);
            if (Time.time >= nextVisualRestart && stateVisual.AliveParticleCount == 0)
            { nextVisualRestart = Time.time + .7f; stateVisual.Restart(); }
        }

        /// <summary>
        /// On the server, sweeps a capsule from last tick's core position to the current one,
        /// hitting each enemy at most once per cast. On the authority, it then advances the body
        /// through root motion.
        /// </summary>
        void Dash()
        {
            if (NetworkServer.active)
            {
                Vector3 start = previous, end = characterBody.corePosition;
                const float scanRadius = 1.5f;
                foreach (Collider collider in Physics.OverlapCapsule(
                    start, end, scanRadius,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox box = collider.GetComponent<HurtBox>();
                    HealthComponent victim = box ? box.healthComponent : null;
                    // Add is false for a victim already hit, so the enemy test must come first to
                    // keep non-enemies out of the set.
                    if (!Combat.Enemy(characterBody, victim) || !dashVictims.Add(victim)) continue;
                    Vector3 point = collider.ClosestPoint(characterBody.corePosition);
                    // Damage lands only when Combat.Clear accepts the segment to the collider's
                    // closest point; knockback applies only to bodies Combat.Movable accepts.
                    if (Combat.Clear(characterBody.corePosition, point))
                        Combat.Hit(characterBody, victim, Spec, Spec.Damage * power, element,
                            point, -1f, true, Combat.Movable(victim.body)
                                ? direction * 900f : Vector3.zero);
                }
            }
            // Updated on every peer after the sweep, so the next sweep starts where this one
            // ended.
            previous = characterBody.corePosition;
            if (!isAuthority) return;
            // Each tick takes Spec.Radius / Duration of the dash distance, capped by what remains.
            // Radius 12, Duration 0.4 and a 0.02 tick give 0.6 per tick over 20 ticks.
            float step = Mathf.Min(Spec.Radius - travel, Spec.Radius / Duration * Time.fixedDeltaTime);
            bool blocked;
            // Probes 0.08 past the step; when blocked, the step shrinks so the body stops 0.08
            // short of the obstacle.
            float distance = Combat.Clearance(characterBody, direction, step + 0.08f, out blocked);
            if (blocked) step = Mathf.Min(step, Mathf.Max(0f, distance - 0.08f));
            // A grounded dash stops at a ledge when no ground is found 0.6 beyond the step.
            if (characterMotor && characterMotor.isGrounded &&
                !Combat.GroundAhead(characterBody, direction * (step + 0.6f))) step = 0f;
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // Horizontal velocity is cleared and vertical kept, so horizontal motion comes
                // only from root motion.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                characterMotor.rootMotion += direction * step;
            }
            travel += step;
            // The dash ends on a blocked probe, a step of 0.001 or less, full distance, or
            // timeout.
            if (isAuthority && (blocked || step <= .001f || travel >= Spec.Radius || fixedAge >= Duration)) outer.SetNextStateToMain();
        }

        void Flight()
        {
            // The first tick does the one-shot area damage and effect; later ticks only steer.
            if (!fired)
            {
                fired = true;
                if (NetworkServer.active && Spec.Damage > 0f)
                    Combat.Area(characterBody, Spec, characterBody.corePosition,
                        Spec.Radius, Spec.Damage * power, element, null, -1f, 500f);
                if (controller && Spec.Id == 30)
                    controller.Emit(7, characterBody.footPosition,
                        characterBody.footPosition, Spec.Radius, element, .65f, false,
                        Spec.Id, null, "impact");
            }
            if (!isAuthority) return;
            // Releasing utility arms a second press that ends flight; marking that press claimed
            // keeps it from activating a skill as well.
            if (inputBank && !inputBank.skill3.down) releasedUtility = true;
            if (inputBank && releasedUtility && inputBank.skill3.down)
            { inputBank.skill3.hasPressBeenClaimed = true; outer.SetNextStateToMain(); return; }
            if (characterMotor)
            {
                Vector3 flat = inputBank ? inputBank.moveVector : Vector3.zero;
                // Jump climbs at full rate; otherwise the aim's vertical component, limited to
                // ±0.65, sets the climb.
                float vertical = inputBank && inputBank.jump.down ? 1f :
                    Mathf.Clamp(Combat.Aim(characterBody).y, -.65f, .65f);
                Vector3 input = flat + Vector3.up * vertical;
                // Normalizes only above unit length, so combined horizontal and vertical input
                // never exceeds Spec.Range in speed.
                if (input.sqrMagnitude > 1f) input.Normalize();
                Vector3 velocity = input * Spec.Range;
                // For the first 0.25 the body climbs at least 4 upward.
                if (fixedAge < .25f) velocity.y = Mathf.Max(4f, velocity.y);
                float attempted = velocity.magnitude * Time.fixedDeltaTime;
                bool blocked;
                float distance = Combat.Clearance(
                    characterBody, velocity.sqrMagnitude > .01f ?
                    velocity.normalized : Vector3.up,
                    attempted + 0.08f, out blocked);
                // Stops for the tick when the probe hits something closer than this tick's
                // movement plus the 0.08 margin.
                if (blocked && distance < attempted + 0.08f)
                    velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = velocity;
            }
            // Lets the other skill slots fire during flight.
            ProcessFlyingWeaponInput();
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }
        // Weapon skills stay usable while flying.
        void ProcessFlyingWeaponInput()
        {
            // Primary fires whenever held and ready. Secondary and special claim the press on
            // success, so one press fires them once.
            if (!inputBank || !skillLocator) return;
            if (inputBank.skill1.down && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
            if (inputBank.skill2.down && !inputBank.skill2.hasPressBeenClaimed &&
                skillLocator.secondary && skillLocator.secondary.ExecuteIfReady())
                inputBank.skill2.hasPressBeenClaimed = true;
            if (inputBank.skill4.down && !inputBank.skill4.hasPressBeenClaimed &&
                skillLocator.special && skillLocator.special.ExecuteIfReady())
                inputBank.skill4.hasPressBeenClaimed = true;
        }

        /// <summary>
        /// Marks the body airborne once it leaves the ground. The first grounding after that, past
        /// 0.15, deals the landing damage once. Until then the authority pushes horizontally.
        /// </summary>
        void Leap()
        {
            if (characterMotor && !characterMotor.isGrounded) airborne = true;
            // The 0.15 minimum keeps a grounded check at launch from counting as a landing.
            if (airborne && characterMotor && characterMotor.isGrounded && fixedAge > .15f && !landed)
            {
                landed = true;
                if (NetworkServer.active)
                    Combat.Area(characterBody, Spec, characterBody.corePosition,
                        Spec.Radius, Spec.Damage * power, element, null, -1f, 900f);
                if (controller) controller.Emit(1, characterBody.footPosition + Vector3.up * .1f,
                    characterBody.footPosition, Spec.Radius, element, .4f, false, Spec.Id, null, "impact");
            }
            if (isAuthority && characterMotor && !landed)
            {
                Vector3 horizontal = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                float attempted = Spec.Range * Time.fixedDeltaTime;
                bool blocked;
                Combat.Clearance(characterBody, horizontal, attempted + 0.08f, out blocked);
                // travel counts attempted rather than actual distance, adding Spec.Range × tick
                // each time, so the push stops after 1 / fixedDeltaTime ticks whatever Range is. A
                // 0.02 tick gives 50 ticks.
                travel += attempted;
                characterMotor.moveDirection = Vector3.zero;
                // Vertical velocity is left to the motor; the horizontal push drops to zero once
                // blocked or past the travel limit.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f) +
                    (blocked || travel >= Spec.Range ? Vector3.zero : horizontal * Spec.Range);
            }
            if (isAuthority && (landed || fixedAge >= Duration)) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Reverts what OnEnter set: the state effect, the dash layer, the flight anti-gravity,
        /// fall immunity and the guard buff.
        /// </summary>
        public override void OnExit()
        {
            if (stateVisual)
            {
                // Detaching with world position kept lets the effect fade in place over 0.25
                // instead of following the body.
                stateVisual.transform.SetParent(null, true);
                stateVisual.StopAndFade(.25f);
                stateVisual = null;
            }
            if (Spec != null)
            {
                if (dashLayerChanged)
                {
                    gameObject.layer = originalLayer;
                    if (characterMotor) characterMotor.Motor.RebuildCollidableLayers();
                    dashLayerChanged = false;
                }
                if (Spec.Mode == ActionMode.Flight)
                {
                    if (isAuthority && characterMotor)
                    {
                        if (flightGravityGranted)
                        {
                            CharacterGravityParameters gravity = characterMotor.gravityParameters;
                            gravity.channeledAntiGravityGranterCount = Mathf.Max(0,
                                gravity.channeledAntiGravityGranterCount - 1);
                            characterMotor.gravityParameters = gravity;
                            flightGravityGranted = false;
                        }
                        // Exit speed is capped at moveSpeedStat, so leaving flight does not keep
                        // flight speed.
                        characterMotor.velocity = Vector3.ClampMagnitude(
                            characterMotor.velocity, moveSpeedStat);
                    }
                    flightGravityGranted = false;
                }
                if (Spec.Mode == ActionMode.Flight || Spec.Mode == ActionMode.Leap)
                {
                    // Clears fall immunity only if it was not already set before the state began.
                    if (!savedFall) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                }
                if (guardAdded && NetworkServer.active)
                { characterBody.RemoveBuff(Combat.Guard); guardAdded = false; }
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Slot 2 states yield only to PrioritySkill or higher; all others yield to Skill.
            return Spec == null || Spec.Slot != 2 ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// The authority sends its cast direction; receivers set received, so OnEnter keeps this
        /// value instead of recomputing it.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); received = true; }
    }
    #region Generated skill entities
    /// <summary>
    /// Each subclass only binds a catalog index, 0 through 29, for the shared state.
    /// </summary>
    public sealed class Skill00 : PantheonSkillState { protected override int SkillId => 0; }
    public sealed class Skill01 : PantheonSkillState { protected override int SkillId => 1; }
    public sealed class Skill02 : PantheonSkillState { protected override int SkillId => 2; }
    public sealed class Skill03 : PantheonSkillState { protected override int SkillId => 3; }
    public sealed class Skill04 : PantheonSkillState { protected override int SkillId => 4; }
    public sealed class Skill05 : PantheonSkillState { protected override int SkillId => 5; }
    public sealed class Skill06 : PantheonSkillState { protected override int SkillId => 6; }
    public sealed class Skill07 : PantheonSkillState { protected override int SkillId => 7; }
    public sealed class Skill08 : PantheonSkillState { protected override int SkillId => 8; }
    public sealed class Skill09 : PantheonSkillState { protected override int SkillId => 9; }
    public sealed class Skill10 : PantheonSkillState { protected override int SkillId => 10; }
    public sealed class Skill11 : PantheonSkillState { protected override int SkillId => 11; }
    public sealed class Skill12 : PantheonSkillState { protected override int SkillId => 12; }
    public sealed class Skill13 : PantheonSkillState { protected override int SkillId => 13; }
    public sealed class Skill14 : PantheonSkillState { protected override int SkillId => 14; }
    public sealed class Skill15 : PantheonSkillState { protected override int SkillId => 15; }
    public sealed class Skill16 : PantheonSkillState { protected override int SkillId => 16; }
    public sealed class Skill17 : PantheonSkillState { protected override int SkillId => 17; }
    public sealed class Skill18 : PantheonSkillState { protected override int SkillId => 18; }
    public sealed class Skill19 : PantheonSkillState { protected override int SkillId => 19; }
    public sealed class Skill20 : PantheonSkillState { protected override int SkillId => 20; }
    public sealed class Skill21 : PantheonSkillState { protected override int SkillId => 21; }
    public sealed class Skill22 : PantheonSkillState { protected override int SkillId => 22; }
    public sealed class Skill23 : PantheonSkillState { protected override int SkillId => 23; }
    public sealed class Skill24 : PantheonSkillState { protected override int SkillId => 24; }
    public sealed class Skill25 : PantheonSkillState { protected override int SkillId => 25; }
    public sealed class Skill26 : PantheonSkillState { protected override int SkillId => 26; }
    public sealed class Skill27 : PantheonSkillState { protected override int SkillId => 27; }
    public sealed class Skill28 : PantheonSkillState { protected override int SkillId => 28; }
    public sealed class Skill29 : PantheonSkillState { protected override int SkillId => 29; }
    #endregion
}
