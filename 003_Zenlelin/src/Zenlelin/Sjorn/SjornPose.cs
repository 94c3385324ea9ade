/*
 * Poses a character's skeleton after animation every frame, along one of two paths chosen once in
 * Start. When all twenty retarget clips load with every bone, ApplyRetarget layers idle, gait,
 * air, landing and then death or the active SjornState clip through a RetargetPosePlayer,
 * crossfades on state changes, and finishes with bottle IK and head aim; display models get
 * ApplySelection's idle plus a fixed arm pose instead. Otherwise LateUpdate stacks small
 * procedural rotations from LegacyMotionClock and any ISjornPose state, easing out over 0.16 s
 * when an action ends. SjornProportions resets bones and copies limited native rotations each
 * frame, but stands down while SjornPose sets RetargetOwnsPose.
 */
using System;
using System.Linq;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;

namespace Zenlelin.Sjorn
{
    /// <summary>
    /// The higher execution order runs this LateUpdate after SjornProportions (8500) and after
    /// default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    internal sealed class SjornPose : MonoBehaviour
    {
        /// <summary>
        /// Must be set before Start runs; it sends the retarget path to the static selection pose
        /// and marks the identity as a display model.
        /// </summary>
        public bool IsDisplay;
        private SjornModelIdentity id;
        private CharacterBody body;
        private EntityStateMachine[] machines;
        /// <summary>
        /// Used only on the legacy path; Tick is fed the body each frame, and its Move, Sprint,
        /// Rise, Fall, Land and Stride values drive the additive sway.
        /// </summary>
        private readonly LegacyMotionClock locomotion = new LegacyMotionClock();
        private Vector3 bottleMouthFromHand;
        /// <summary>
        /// previous holds each bone's final local rotation from the last legacy frame; returnFrom
        /// freezes that pose when an action ends so the next 0.16 seconds can ease out of it.
        /// </summary>
        private Quaternion[] previous;
        private Quaternion[] returnFrom;
        /// <summary>
        /// -10 puts the return blend well in the past, so nothing blends at start; a deathAt below
        /// zero means not dead yet, and it is stamped on the first dead frame.
        /// </summary>
        private float returnAt = -10f, deathAt = -1f;
        private bool acting;
        /// <summary>
        /// Published every frame from the chosen action, or zeroed when there is none.
        /// </summary>
        internal int ActiveKind;
        internal float ActiveProgress;
        internal int ActiveVariant;

        /// <summary>
        /// True only when every clip loaded and contains every bone name; decided once in Start.
        /// </summary>
        internal bool RetargetActive { get; private set; }
        internal string ActiveRetargetClip { get; private set; }
        internal float RetargetPhase { get; private set; }

        /// <summary>
        /// Order matters: each name's index is its slot in clips, and the names double as the
        /// labels written to ActiveRetargetClip.
        /// </summary>
        private static readonly string[] MovementClips =
        {
            "idle", "walk", "run", "sprint", "rise", "fall", "land", "death"
        };
        /// <summary>
        /// Fixed root-space values for the display model's right arm: an extra axe grip offset, the
        /// wrist target point, and the fist rotation.
        /// </summary>
        private static readonly Vector3 SelectionGripShift =
            new Vector3(0.00551730f, 0.25482482f, -1.35625732f);
        private static readonly Vector3 SelectionWrist = new Vector3(0.77f, 1.1198655f, 0.19f);
        private static readonly Quaternion SelectionFist =
            new Quaternion(0.5268012f, 0.02960471f, 0.007705419f, 0.8494378f);

        /// <summary>
        /// Slots 0 to 7 follow MovementClips; slots 8 to 19 hold skill00 to skill11 and are indexed
        /// by MovementClips.Length plus SjornState.SkillId.
        /// </summary>
        private readonly RetargetClip[] clips = new RetargetClip[20];
        private RetargetPosePlayer player;
        /// <summary>
        /// Pose snapshots: prior is the final pose written last frame, and transition is the copy
        /// taken when a skill or death change starts a crossfade.
        /// </summary>
        private Vector3[] priorPositions, transitionPositions;
        private Quaternion[] priorRotations, transitionRotations;
        /// <summary>
        /// Timestamps start at -10 so no transition or landing blend runs before the first real
        /// event.
        /// </summary>
        private float transitionAt = -10f, transitionDuration, landAt = -10f, airAt;
        private bool wasGrounded = true;
        /// <summary>
        /// Smoothed locomotion state carried between frames: a phase in [0,1) shared by walk, run
        /// and sprint, plus eased air weight, speed and sprint weight.
        /// </summary>
        private float gaitPhase, airWeight, gaitSpeed;
        private float gaitSprint;
        /// <summary>
        /// havePose stays false until one full retarget frame has finished, so the first change
        /// cannot crossfade from unfilled snapshot arrays.
        /// </summary>
        private bool wasDead, havePose;
        /// <summary>
        /// Compared by reference, so a new state instance counts as a change even when it has the
        /// same type.
        /// </summary>
        private SjornState lastSkill;

        /// <summary>
        /// Caches components, stores the bottle mouth offset in bottle-hand space for the drinking
        /// IK, loads every clip, and decides once which pose path runs.
        /// </summary>
        private void Start()
        {
            id = GetComponent<SjornModelIdentity>();
            CharacterModel model = GetComponent<CharacterModel>();
            body = model ? model.body : null;
            machines = body ? body.GetComponents<EntityStateMachine>() : Array.Empty<EntityStateMachine>();
            // Kept in hand-local space so later frames can work out where the hand must go to put
            // the mouth on a target.
            bottleMouthFromHand = id.BottleHand.InverseTransformPoint(id.BottleMouth.position);
            previous = id.Bones.Select(b => b.localRotation).ToArray();
            returnFrom = new Quaternion[previous.Length];
            for (int i = 0; i < clips.Length; i++)
            {
                // For example, i = 8 gives "skill00" and i = 19 gives "skill11".
                string name = i < MovementClips.Length ? MovementClips[i] : $"skill{i - MovementClips.Length:D2}";
                clips[i] = RetargetLibrary.Load("sjorn", name);
            }
            // A single missing clip or bone disables the whole retarget path and falls back to the
            // legacy additive poses.
            RetargetActive = clips.All(clip => clip != null && id.BoneNames.All(name => clip.BoneIndex(name) >= 0));
            if (RetargetActive)
            {
                player = new RetargetPosePlayer(id.Bones, id.BoneNames);
                priorPositions = new Vector3[id.Bones.Length];
                transitionPositions = new Vector3[id.Bones.Length];
                priorRotations = new Quaternion[id.Bones.Length];
                transitionRotations = new Quaternion[id.Bones.Length];
                SjornProportions proportions = GetComponent<SjornProportions>();
                // Stops SjornProportions from resetting bones so its LateUpdate doesn't overwrite
                // the clip pose.
                if (proportions) proportions.RetargetOwnsPose = true;
            }
            // Display models get an animator that is grounded and not moving, with the aim layers
            // zeroed so the preview isn't turned by aim.
            if (IsDisplay)
            {
                id.IsDisplay = true;
                Animator animator = GetComponent<Animator>();
                if (animator)
                {
                    animator.SetBool("isGrounded", true);
                    animator.SetBool("isMoving", false);
                    foreach (string layer in new[] { "AimPitch", "AimYaw" })
                    {
                        int index = animator.GetLayerIndex(layer);
                        if (index >= 0) animator.SetLayerWeight(index, 0f);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            // With no identity or bone list there is nothing to pose.
            if (!id || id.Bones == null) return;
            if (RetargetActive) { ApplyRetarget(); return; }
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                // In the legacy death pose, ROOT tilts about X toward 70 degrees over 0.7 s with
                // SmoothStep (35 degrees at 0.35 s), replacing every other pose change.
                if (deathAt < 0f) deathAt = Time.time;
                float t = Mathf.SmoothStep(0f, 1f, (Time.time - deathAt) / 0.7f);
                id.Bone("ROOT").localRotation = Quaternion.Euler(70f * t, 0f, 0f);
                return;
            }
            // Reset so that a later death starts a fresh tilt.
            deathAt = -1f;
            ISjornPose action = null;
            // When several machines hold an ISjornPose state, the last one in component order
            // wins.
            if (machines != null)
            {
                foreach (EntityStateMachine machine in machines)
                    if (machine && machine.state is ISjornPose pose) action = pose;
            }
            locomotion.Tick(body);
            float move = locomotion.Move;
            // Slow chest sway of ±0.6 degrees; the forearm swing below scales with
            // locomotion.Move, so it fades out when the character stands still.
            id.Bone("chest").localRotation *= Quaternion.Euler(Mathf.Sin(Time.time * 1.5f) * 0.6f, 0f, 0f);
            id.Bone("lower_arm.r").localRotation *= Quaternion.Euler(Mathf.Sin(Time.time * 4f) * move * 3f, 0f, 0f);
            id.Bone("lower_arm.l").localRotation *= Quaternion.Euler(-Mathf.Sin(Time.time * 4f) * move * 2f, 0f, 0f);
            // Combined lean on X: sprint and landing add 2 per unit, falling adds 1.2, and rise
            // subtracts; Stride rolls the chest slightly about Z.
            id.Bone("chest").localRotation *=
                Quaternion.Euler(
                    2 * locomotion.Sprint - locomotion.Rise + 1.2f * locomotion.Fall + 2 * locomotion.Land,
                    0f,
                    locomotion.Stride * 0.4f);
            id.Bone("head").localRotation *= Quaternion.Euler(-locomotion.Rise + locomotion.Land, 0f, 0f);
            ActiveKind = action != null ? action.ActionKind : 0;
            ActiveProgress = action != null ? action.Progress : 0f;
            ActiveVariant = action != null ? action.Variant : 0;
            if (action != null) Apply(action);
            // On the first frame without an action, previous still holds last frame's final pose,
            // so it is frozen as the start of the return blend.
            if (acting && action == null)
            {
                returnAt = Time.time;
                Array.Copy(previous, returnFrom, previous.Length);
            }
            // Blends from the frozen pose toward this frame's pose over 0.16 s; at 0.08 s
            // SmoothStep gives weight 0.5.
            if (action == null && Time.time - returnAt < 0.16f)
            {
                float w = Mathf.SmoothStep(0f, 1f, (Time.time - returnAt) / 0.16f);
                for (int i = 0; i < id.Bones.Length; i++)
                    id.Bones[i].localRotation = Quaternion.Slerp(returnFrom[i], id.Bones[i].localRotation, w);
            }
            // Recorded after every change above so it matches the pose actually shown this frame.
            for (int i = 0; i < previous.Length; i++) previous[i] = id.Bones[i].localRotation;
            acting = action != null;
            // Props are reset to their grip offsets with no rotation after every legacy frame.
            id.AxeBone.localPosition = id.AxeGripOffset;
            id.BottleBone.localPosition = id.BottleGripOffset;
            id.AxeBone.localRotation = id.BottleBone.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Calls BeginFrame before any Apply, then layers clips by weight and crossfades on state
        /// changes. It then applies the bottle IK and head aim, and stores the finished pose for
        /// the next crossfade.
        /// </summary>
        private void ApplyRetarget()
        {
            player.BeginFrame();
            if (IsDisplay) { ApplySelection(); return; }
            SjornState skill = null;
            if (machines != null)
            {
                foreach (EntityStateMachine machine in machines)
                    if (machine && machine.state is SjornState state) skill = state;
            }
            CharacterMotor motor = body ? body.characterMotor : null;
            // Without a motor the body counts as grounded and still, so it rests in idle.
            bool grounded = !motor || motor.isGrounded;
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            // Only horizontal speed drives gait; vertical velocity chooses between rise and fall
            // below.
            float speed = Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude;
            // Edge detection stamps the take-off and touchdown times used by the air and landing
            // phases.
            if (!grounded && wasGrounded) airAt = Time.time;
            if (grounded && !wasGrounded) landAt = Time.time;
            wasGrounded = grounded;
            bool dead = body && body.healthComponent && !body.healthComponent.alive;
            if (dead && deathAt < 0f) deathAt = Time.time;
            if (!dead) deathAt = -1f;
            // A new skill instance, a skill ending, or a change between alive and dead starts a
            // crossfade from last frame's final pose.
            if (!ReferenceEquals(skill, lastSkill) || dead != wasDead)
            {
                if (havePose)
                {
                    Array.Copy(priorPositions, transitionPositions, priorPositions.Length);
                    Array.Copy(priorRotations, transitionRotations, priorRotations.Length);
                    transitionAt = Time.time;
                    // Crossfade length is 0.1 s on a death change, 0.15 s when a skill ends, and
                    // 0.055 s for kind 3; otherwise it is 70% of the time to contact, clamped to
                    // [0.01, 0.09]. For example, 0.5 × 0.2 × 0.7 = 0.07 s, while 0.5 × 0.4 × 0.7 =
                    // 0.14 is cut to 0.09.
                    transitionDuration = dead ? 0.1f : skill == null ? 0.15f :
                        skill.ActionKind == 3 ? 0.055f :
                        Mathf.Min(0.09f, Mathf.Max(0.01f, skill.PresentationDuration * skill.ContactFraction * 0.7f));
                }
                // Updated even without a snapshot so the first frame's skill isn't seen again as a
                // change.
                lastSkill = skill;
            }
            wasDead = dead;
            ActiveKind = skill?.ActionKind ?? 0;
            ActiveProgress = skill?.Progress ?? 0f;
            ActiveVariant = skill?.Variant ?? 0;
            // Eases toward horizontal speed, or zero while airborne, at 23 per second when
            // speeding up and 31 when slowing, so the gait winds down faster than it winds up.
            gaitSpeed = Mathf.MoveTowards(gaitSpeed, grounded ? speed : 0f, Time.deltaTime * (speed > gaitSpeed ? 23.0f : 31.0f));
            gaitSprint = Mathf.MoveTowards(gaitSprint, grounded && body && body.isSprinting ? 1f : 0f, Time.deltaTime * 5.0f);
            // walk fades in between 0.20 and 2.35, and run between 2.10 and 4.60; both pass
            // through SmoothStep, and the ranges overlap slightly.
            float walk = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.20f, 2.35f, gaitSpeed));
            float run = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(2.10f, 4.60f, gaitSpeed));
            float sprint = gaitSprint;
            // The speeds at which each gait clip plays at its own rate are 2.30 for walk, 4.60 for
            // run and 6.70 for sprint. At gaitSpeed 4.6 with run 1 and sprint 0, the ratio is 1,
            // so one cycle takes clips[2].Duration; the ratio is capped at 1.8.
            float referenceSpeed = Mathf.Lerp(Mathf.Lerp(2.30f, 4.60f, run), 6.70f, sprint);
            float duration = Mathf.Lerp(Mathf.Lerp(clips[1].Duration, clips[2].Duration, run), clips[3].Duration, sprint);
            // A single phase is shared by all gait clips so their steps stay in step as the
            // weights shift.
            gaitPhase = Mathf.Repeat(gaitPhase + Time.deltaTime * Mathf.Clamp(gaitSpeed / referenceSpeed, 0f, 1.8f) / duration, 1f);
            float idlePhase = Mathf.Repeat(Time.time / clips[0].Duration, 1f);
            // Idle is the full-weight base; the gait layers follow at walk, walk×run and
            // walk×sprint, so run and sprint only show while walk is also in.
            player.Apply(clips[0], idlePhase, 1f);
            player.Apply(clips[1], gaitPhase, walk);
            player.Apply(clips[2], gaitPhase, walk * run);
            player.Apply(clips[3], gaitPhase, walk * sprint);
            // This is a label for ActiveRetargetClip only; it does not change the pose.
            string activeClip = walk < 0.15f ? "idle" : sprint > 0.5f ? "sprint" : run > 0.5f ? "run" : "walk";
            float activePhase = activeClip == "idle" ? idlePhase : gaitPhase;
            // Reaches full air weight about 0.09 s after take-off and drops just as fast after
            // landing.
            airWeight = Mathf.MoveTowards(airWeight, grounded ? 0f : 1f, Time.deltaTime * 11f);
            if (airWeight > 0f)
            {
                // An upward speed above 0.5 picks rise (slot 4), played over 0.38 s; otherwise
                // fall (slot 5) plays over its clip length. Both hold their last frame.
                int airIndex = velocity.y > 0.5f ? 4 : 5;
                float airTime = Time.time - airAt;
                float airPhase = airIndex == 4 ? Mathf.Clamp01(airTime / 0.38f) : Mathf.Clamp01(airTime / clips[5].Duration);
                player.Apply(clips[airIndex], airPhase, airWeight);
                if (airWeight > 0.45f) { activeClip = MovementClips[airIndex]; activePhase = airPhase; }
            }
            float landTime = Time.time - landAt;
            // The landing layer lasts 0.31 s and fades with SmoothStep, scaled by 1 − 0.65×walk;
            // at full walk its peak is 0.35, so it is never the reported clip then.
            if (grounded && landTime >= 0f && landTime < 0.31f)
            {
                float strength = (1f - Mathf.SmoothStep(0f, 1f, landTime / 0.31f)) * (1f - 0.65f * walk);
                player.Apply(clips[6], Mathf.Clamp01(landTime / 0.31f), strength);
                if (strength > 0.45f) { activeClip = "land"; activePhase = landTime / 0.31f; }
            }
            // Death overrides any skill layer and plays once from deathAt, holding the final
            // frame.
            if (dead)
            {
                activeClip = "death";
                activePhase = Mathf.Clamp01((Time.time - deathAt) / clips[7].Duration);
                player.Apply(clips[7], activePhase, 1f);
            }
            else if (skill != null)
            {
                // SkillId 0 maps to clips[8]; the phase is mapped from progress using both the
                // skill's contact fraction and the clip's own Contact value.
                RetargetClip action = clips[MovementClips.Length + skill.SkillId];
                activePhase = RetargetClip.PhaseAtContact(skill.Progress, skill.ContactFraction, action.Contact);
                activeClip = $"skill{skill.SkillId:D2}";
                player.Apply(action, activePhase, 1f);
                // For kinds up to 2 the legs keep moving. On the ground they follow sprint or run
                // when that weight is above 0.55, else walk; in the air they follow rise or fall
                // on a 0.38 s timing.
                if (skill.ActionKind <= 2)
                {
                    if (grounded && walk > 0.01f)
                        BlendLowerBody(clips[sprint > 0.55f ? 3 : run > 0.55f ? 2 : 1], gaitPhase, walk);
                    else if (!grounded)
                        BlendLowerBody(clips[velocity.y > 0.5f ? 4 : 5], Mathf.Clamp01((Time.time - airAt) / 0.38f), airWeight);
                }
            }
            ActiveRetargetClip = activeClip; RetargetPhase = activePhase;
            // Crossfades from the snapshot into this frame's layered pose; in a 0.09 s fade,
            // weight 0.5 is reached at 0.045 s.
            if (havePose && Time.time - transitionAt < transitionDuration)
            {
                float t = Mathf.SmoothStep(0f, 1f, (Time.time - transitionAt) / transitionDuration);
                for (int i = 0; i < id.Bones.Length; i++)
                {
                    Transform bone = id.Bones[i];
                    bone.localPosition = Vector3.Lerp(transitionPositions[i], bone.localPosition, t);
                    bone.localRotation = Quaternion.Slerp(transitionRotations[i], bone.localRotation, t);
                }
            }
            // These run after the crossfade, so they act on the final blended pose.
            if (!dead && skill?.ActionKind == 2) AlignBottle(skill.Progress, skill.ContactFraction);
            if (!dead && (skill == null || skill.ActionKind == 1 || skill.ActionKind == 5)) TrackAim();
            // Snapshots the finished pose, including IK and aim, as the start of any crossfade
            // next frame.
            for (int i = 0; i < id.Bones.Length; i++)
            { priorPositions[i] = id.Bones[i].localPosition; priorRotations[i] = id.Bones[i].localRotation; }
            havePose = true;
        }

        /// <summary>
        /// Display-only pose: the idle clip plus a two-bone IK for the right arm, solved in this
        /// transform's local space so the result doesn't depend on where the preview sits. The
        /// upper arm must sit below this transform.
        /// </summary>
        private void ApplySelection()
        {
            RetargetClip idle = clips[0];
            float phase = Mathf.Repeat(Time.time / idle.Duration, 1f);
            player.Apply(idle, phase, 1f);
            Transform upper = id.Bone("upper_arm.r");
            Transform lower = id.Bone("lower_arm.r");
            Transform hand = id.AxeHand;
            Vector3 shoulder = transform.InverseTransformPoint(upper.position);
            Quaternion parentChain = Quaternion.identity;
            // Collects the rotation from this transform down to the upper arm's parent, so bone
            // offsets can be expressed in root space.
            for (Transform parent = upper.parent; parent != transform; parent = parent.parent)
                parentChain = parent.localRotation * parentChain;
            Quaternion upperRotation = parentChain * upper.localRotation;
            Quaternion lowerRotation = upperRotation * lower.localRotation;
            // Elbow and hand offsets in root space; their magnitudes are the two segment lengths.
            Vector3 elbow = upperRotation * lower.localPosition;
            Vector3 handFromElbow = lowerRotation * hand.localPosition;
            Vector3 targetVector = SelectionWrist - shoulder;
            Vector3 handDirection = targetVector.normalized;
            // The bend hint is projected onto the plane perpendicular to the reach, so it only
            // picks which way the elbow points.
            Vector3 pole = Vector3.ProjectOnPlane(new Vector3(0.54f, 0f, 0.72f), handDirection).normalized;
            float upperLength = elbow.magnitude, lowerLength = handFromElbow.magnitude;
            // Keeps the triangle solvable; for example, segments of 0.30 and 0.28 clamp the reach
            // to [0.021, 0.579].
            float distance = Mathf.Clamp(targetVector.magnitude,
                Mathf.Abs(upperLength - lowerLength) + 0.001f,
                upperLength + lowerLength - 0.001f);
            // By the law of cosines, this is how far along the reach line the elbow's foot lies;
            // the elbow then sits sideways from there toward the pole by the remaining upper
            // length.
            float alongReach = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * distance);
            Vector3 target = shoulder + handDirection * alongReach +
                pole * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - alongReach * alongReach));
            // The upper arm is swung so its elbow offset points at the solved elbow, then the
            // forearm is swung so the hand lands on the clamped reach point.
            Quaternion upperTranslation = Quaternion.FromToRotation(elbow, target - shoulder);
            upperRotation = upperTranslation * upperRotation;
            Quaternion lowerTranslation = Quaternion.FromToRotation(
                upperTranslation * handFromElbow, shoulder + handDirection * distance - target);
            lowerRotation = lowerTranslation * upperTranslation * lowerRotation;
            // Converted back to local rotations; the hand ends up with root-space rotation
            // SelectionFist.
            upper.localRotation = Quaternion.Inverse(parentChain) * upperRotation;
            lower.localRotation = Quaternion.Inverse(upperRotation) * lowerRotation;
            hand.localRotation = Quaternion.Inverse(lowerRotation) * SelectionFist;
            id.AxeBone.localPosition += SelectionGripShift;
            ActiveRetargetClip = "idle"; RetargetPhase = phase;
        }

        /// <summary>
        /// Gives bone control back to SjornProportions while this component is off; OnEnable takes
        /// it again only when the retarget path is active.
        /// </summary>
        private void OnDisable()
        {
            SjornProportions proportions = GetComponent<SjornProportions>();
            if (proportions) proportions.RetargetOwnsPose = false;
        }

        private void OnEnable()
        {
            if (!RetargetActive) return;
            SjornProportions proportions = GetComponent<SjornProportions>();
            if (proportions) proportions.RetargetOwnsPose = true;
        }

        /// <summary>
        /// Pulls only lower-body bones that the clip can sample toward the clip's pose by weight,
        /// so a skill's upper body stays while the legs follow gait or air. Bones the clip lacks
        /// are left alone.
        /// </summary>
        private void BlendLowerBody(RetargetClip clip, float phase, float weight)
        {
            for (int i = 0; i < id.Bones.Length; i++)
            {
                string name = id.BoneNames[i];
                if (!RetargetPosePlayer.LowerBody(name) ||
                    !clip.TrySample(name, phase, out Vector3 position, out Quaternion rotation)) continue;
                Transform bone = id.Bones[i];
                bone.localPosition = Vector3.Lerp(bone.localPosition, position, weight);
                bone.localRotation = Quaternion.Slerp(bone.localRotation, rotation, weight);
            }
        }

        /// <summary>
        /// Turns the head in world space so a fixed head-local direction points toward the aim,
        /// capped at 12 degrees; aim vectors shorter than 0.1 are ignored.
        /// </summary>
        private void TrackAim()
        {
            if (!body || !body.inputBank) return;
            Vector3 aim = body.inputBank.aimDirection;
            if (aim.sqrMagnitude < 0.01f) return;
            Transform head = id.Bone("head");
            Quaternion delta = Quaternion.FromToRotation(
                head.TransformDirection(new Vector3(0.28197910f, 0.17478740f, 0.94336480f)), aim);
            head.rotation = Quaternion.RotateTowards(Quaternion.identity, delta, 12f) * head.rotation;
        }

        /// <summary>
        /// The release window peaks around contact. With contact 0.5 it fades in from 0.34 to 0.5,
        /// stays full until 0.59 and is gone by 0.78; at 0.42 it is 0.5.
        /// </summary>
        private void AlignBottle(float progress, float contact)
        {
            float release = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - contact + 0.16f) / 0.16f)) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - contact - 0.09f) / 0.19f)));
            if (release <= 0f) return;
            Transform hand = id.BottleHand;
            Quaternion targetRotation = transform.rotation * Quaternion.Euler(-65f, 0f, -5f);
            // Hand target such that, with the hand at targetRotation, the stored bottle mouth
            // offset lands on the mouth.
            Vector3 target = id.Mouth.position - targetRotation * bottleMouthFromHand;
            Vector3 start = hand.position;
            Quaternion startRotation = hand.rotation;
            // Hand position and rotation both move away from the clip pose by release, so at
            // release 0 the clip pose is untouched.
            SolveArm(id.Bone("upper_arm.l"), id.Bone("lower_arm.l"), hand,
                Vector3.Lerp(start, target, release), -transform.right + transform.forward * 0.3f);
            hand.rotation = Quaternion.Slerp(startRotation, targetRotation, release);
        }

        /// <summary>
        /// Rises from 0 to 1 up to contact and falls back to 0 at p = 1, both with SmoothStep. With
        /// contact 0.4 it is 0.5 at both p 0.2 and p 0.7; the 0.01 floors keep the divisors above
        /// zero.
        /// </summary>
        private static float Peak(float p, float contact)
        {
            return p < contact
                ? Mathf.SmoothStep(0f, 1f, p / Mathf.Max(0.01f, contact))
                : 1f - Mathf.SmoothStep(0f, 1f, (p - contact) / Mathf.Max(0.01f, 1f - contact));
        }

        /// <summary>
        /// Legacy additive poses chosen by ActionKind: most multiply onto the current local
        /// rotation, while the spin and flip cases overwrite ROOT. Kinds outside 1 to 5 add
        /// nothing, and contact is floored at 0.12 for level.
        /// </summary>
        private void Apply(ISjornPose action)
        {
            float p = action.Progress, contact = action.ContactFraction, level = Peak(p, Mathf.Max(0.12f, contact));
            int v = action.Variant;
            switch (action.ActionKind)
            {
                case 1:
                {
                    if (v == 1)
                    {
                        // Swing keyframes go from −20 to 48 degrees over the first 42% of contact,
                        // from 48 to −16 by contact, then back to 0; with contact 0.5 the top is
                        // at p 0.21.
                        float cut = contact * 0.42f;
                        float swing = p < cut ? Mathf.Lerp(-20f, 48f, Mathf.SmoothStep(0f, 1f, p / cut))
                            : p < contact ? Mathf.Lerp(48f, -16f, Mathf.SmoothStep(0f, 1f, (p - cut) / (contact - cut)))
                            : Mathf.Lerp(-16f, 0f, Mathf.SmoothStep(0f, 1f, (p - contact) / (1f - contact)));
                        id.Bone("upper_arm.r").localRotation *= Quaternion.Euler(-swing, 0f, -8f * level);
                        id.Bone("lower_arm.r").localRotation *= Quaternion.Euler(-12f * level, 0f, 0f);
                        id.Bone("chest").localRotation *= Quaternion.Euler(6f * level, 0f, 0f);
                        break;
                    }
                    // The spin runs from p 0.05 to 0.83; variant 2 turns three times and other
                    // variants turn once.
                    float spin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.05f) / 0.78f));
                    float turns = v == 2 ? 3f : 1f;
                    id.Bone("ROOT").localRotation = Quaternion.Euler(0f, spin * 360f * turns, 0f);
                    id.Bone("upper_arm.r").localRotation *= Quaternion.Euler(-14f * level, 8f * level, -12f * level);
                    id.Bone("lower_arm.r").localRotation *= Quaternion.Euler(-8f * level, 0f, 0f);
                    id.Bone("upper_arm.l").localRotation *= Quaternion.Euler(0f, 0f, 10f * level);
                    id.Bone("chest").localRotation *= Quaternion.Euler(0f, -4f * level, 0f);
                    break;
                }
                case 2: Drink(p, contact, v); break;
                case 3:
                {
                    // One full flip about X over progress (two for variant 2); variant 1 adds a
                    // roll of up to 7 degrees at mid-action.
                    float angle = 360f * Mathf.SmoothStep(0f, 1f, p) * (v == 2 ? 2f : 1f);
                    Transform root = id.Bone("ROOT");
                    Quaternion turn = Quaternion.Euler(angle, 0f, v == 1 ? Mathf.Sin(p * Mathf.PI) * 7f : 0f);
                    Vector3 pivot = new Vector3(0f, 1.12f, 0f);
                    // Offsets the root so the turn happens about a point 1.12 up rather than about
                    // the root origin. At 180 degrees, turn × pivot is (0, −1.12, 0), so the root
                    // moves up by 2.24.
                    root.localPosition += pivot - turn * pivot;
                    root.localRotation = turn;
                    id.Bone("chest").localRotation *= Quaternion.Euler(10f * Mathf.Sin(p * Mathf.PI), 0f, 0f);
                    id.Bone("lower_arm.r").localRotation *= Quaternion.Euler(-12f * Mathf.Sin(p * Mathf.PI), 0f, 0f);
                    id.Bone("lower_arm.l").localRotation *= Quaternion.Euler(-10f * Mathf.Sin(p * Mathf.PI), 0f, 0f);
                    break;
                }
                case 4:
                {
                    // Eases in by contact and then holds full strength, with no release.
                    float travel = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / Mathf.Max(0.01f, contact)));
                    id.Bone("upper_arm.r").localRotation *= Quaternion.Euler(-26f * travel, 0f, -7f * travel);
                    id.Bone("upper_arm.l").localRotation *= Quaternion.Euler(-8f * travel, 0f, 0f);
                    id.Bone("chest").localRotation *= Quaternion.Euler((v == 1 ? -12f : -6f) * travel, 0f, 0f);
                    id.Bone("thigh.r").localRotation *= Quaternion.Euler(-8f * travel, 0f, 0f);
                    id.Bone("calf.l").localRotation *= Quaternion.Euler(14f * travel, 0f, 0f);
                    break;
                }
                case 5:
                {
                    // A windup over the first 0.09 of progress, followed by pulses: the positive
                    // half of a sine at 6.6 cycles per unit of progress, scaled to 0.6.
                    float windup = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / 0.09f));
                    float strike = p < 0.09f ? 0f
                        : Mathf.Max(0f, Mathf.Sin((p - 0.09f) * 6.6f * Mathf.PI * 2f)) * 0.6f;
                    id.Bone("upper_arm.r").localRotation *= Quaternion.Euler(12f * windup + 2f * strike, 0f, 0f);
                    id.Bone("chest").localRotation *= Quaternion.Euler(7f * windup + strike, 0f, 0f);
                    id.Bone("lower_arm.l").localRotation *= Quaternion.Euler(-7f * windup, 0f, 0f);
                    break;
                }
            }
        }

        /// <summary>
        /// Tips the head and drives the left arm with the same mouth-target IK as AlignBottle, but
        /// with its own weight curve.
        /// </summary>
        private void Drink(float p, float contact, int variant)
        {
            // Rises to full by contact, holds until contact + 0.10, then falls to zero exactly at
            // p = 1; with contact 0.4 it holds until 0.5 and is halfway down at 0.75.
            float a = p < contact ? Mathf.SmoothStep(0f, 1f, p / Mathf.Max(0.01f, contact))
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - contact - 0.10f) / Mathf.Max(0.01f, 0.90f - contact)));
            id.Bone("head").localRotation *= Quaternion.Euler(-7f * a, 0f, (variant == 1 ? 2f : 0f) * a);
            Transform upper = id.Bone("upper_arm.l"), lower = id.Bone("lower_arm.l"), hand = id.BottleHand;
            Quaternion targetRotation = transform.rotation * Quaternion.Euler(-65f, 0f, -5f);
            Vector3 target = id.Mouth.position - targetRotation * bottleMouthFromHand;
            Vector3 start = hand.position;
            Quaternion startRotation = hand.rotation;
            SolveArm(upper, lower, hand, Vector3.Lerp(start, target, a),
                -transform.right + transform.forward * 0.3f);
            hand.rotation = Quaternion.Slerp(startRotation, targetRotation, a);
            id.Bone("upper_arm.r").localRotation *= Quaternion.Euler(0f, 0f, -3f * a);
        }

        /// <summary>
        /// World-space two-bone IK: segment lengths come from the current joint positions, the
        /// reach is clamped to what the chain can span, and the pole picks the bend side.
        /// </summary>
        private static void SolveArm(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
        {
            Vector3 a = upper.position;
            float l1 = Vector3.Distance(a, lower.position), l2 = Vector3.Distance(lower.position, hand.position);
            Vector3 t = target - a;
            float dist = Mathf.Clamp(t.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f), alongReach;
            Vector3 dir = t.normalized, hingeOut = Vector3.ProjectOnPlane(pole, dir).normalized;
            // Here alongReach is the cosine of the shoulder angle from the law of cosines, clamped
            // against rounding before the square root.
            alongReach = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f);
            Vector3 near = a + dir * (l1 * alongReach) + hingeOut * (l1 * Mathf.Sqrt(1f - alongReach * alongReach));
            upper.rotation = Quaternion.FromToRotation(lower.position - a, near - a) * upper.rotation;
            // Uses lower.position after the upper rotation has moved it; the hand goes to the
            // clamped reach point, which equals target only when the target is within reach.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, a + dir * dist - lower.position) * lower.rotation;
        }
    }

    /// <summary>
    /// Runs before SjornPose, so when both write bones in one frame, SjornPose writes last.
    /// </summary>
    [DefaultExecutionOrder(8500)]
    internal sealed class SjornProportions : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays indexed like Bones: the native source transform, the name, the source's
        /// rest rotation, and the bone's rest local position.
        /// </summary>
        public Transform[] Native, Bones;
        public string[] Names;
        public Quaternion[] NativeRest;
        public Vector3[] LocalRest;
        internal bool RetargetOwnsPose;
        /// <summary>
        /// Unless retarget owns the pose, resets every bone each frame to its rest position with
        /// identity rotation, then copies a capped share of the native bone's rotation away from
        /// rest, relative to this transform.
        /// </summary>
        private void LateUpdate()
        {
            if (Bones == null || RetargetOwnsPose) return;
            for (int i = 0; i < Bones.Length; i++)
            {
                Transform bone = Bones[i];
                bone.localPosition = LocalRest[i];
                bone.localRotation = Quaternion.identity;
                if (Native[i])
                {
                    string name = Names[i];
                    // Any name containing arm, hand or clavicle, including upper_arm and
                    // lower_arm, keeps the identity rotation.
                    if (name.Contains("arm") || name.Contains("hand") ||
                        name.Contains("clavicle")) continue;
                    Quaternion local = Quaternion.Inverse(transform.rotation) *
                        Native[i].rotation * Quaternion.Inverse(NativeRest[i]);
                    // Limits in degrees are 18 for thighs and feet, 34 for calves, 9 for the head
                    // and 7 for other bones; ROOT gets 0, so it stays aligned with this transform.
                    float limit = name.StartsWith("thigh") ? 18f : name.StartsWith("calf") ? 34f :
                        name.StartsWith("foot") ? 18f : name == "head" ? 9f :
                        name == "ROOT" ? 0f : 7f;
                    bone.rotation = transform.rotation * Quaternion.RotateTowards(
                        Quaternion.identity, local, limit);
                }
            }
        }
    }

}
