using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.Pantheon {
    /// <summary>
    /// Turns the head toward the aim direction, with the neck taking a smaller share when the head
    /// hangs below it. Gaze pauses while one of the mod's own states runs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class AimLook : MonoBehaviour {
        /// <summary>
        /// Set in Start; when the model has no head bone these stay null and LateUpdate returns
        /// early.
        /// </summary>
        private CharacterBody body;
        private Transform head, neck, modelRoot;
        /// <summary>
        /// Every state machine on the body is checked each frame for one of the add-on's own
        /// states.
        /// </summary>
        private RoR2.EntityStateMachine[] machines;
        /// <summary>
        /// Head-local direction the face points along; a legacy binding swaps in its bind-pose
        /// forward.
        /// </summary>
        private Vector3 faceLocal = Vector3.forward;
        private float gazeWeight = 1f;

        internal float Yaw { get; private set; }
        internal float Pitch { get; private set; }
        internal bool Bound => head;

        /// <summary>
        /// Which way the bound head is facing. Starts as bone-local forward; a legacy retarget binding
        /// overrides it in Start.
        /// </summary>
        internal Vector3 LookDirection => head ? head.TransformDirection(faceLocal) : Vector3.forward;

        /// <summary>
        /// Adds the component once per body prefab; a prefab that already has one is left alone.
        /// </summary>
        internal static void Build(Dictionary<string, GameObject> bodies) {
            foreach (var b in bodies)
                if (!b.Value.GetComponent<AimLook>())
                    b.Value.AddComponent<AimLook>();
        }

        private void Start() {
            body = GetComponent<CharacterBody>();
            machines = GetComponents<RoR2.EntityStateMachine>();
            modelRoot = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!modelRoot) return;
            var ids = modelRoot.GetComponent<ModelIdentity>();
            var legacy = modelRoot.GetComponent<LegacyRetargetBinding>();
            var shaped = modelRoot.GetComponent<Zenlelin.Sjorn.SjornModelIdentity>();
            // Sources are tried in order: model identity first, then legacy binding, then the
            // shaped identity.
            Transform[] bones = ids ? ids.Bones : legacy ? legacy.Bones : shaped ? shaped.Bones : null;
            string[] names = ids ? ids.Names : legacy ? legacy.Names : shaped ? shaped.BoneNames : null;
            if (bones == null || names == null) return;
            int h = System.Array.IndexOf(names, "head"), n = System.Array.IndexOf(names, "neck");
            if (h >= 0) {
                head = bones[h];
                // Undoing the bind rotation yields the bone-local axis that was forward in bind
                // pose.
                if (legacy) faceLocal = Quaternion.Inverse(legacy.BindModelRotations[h]) * Vector3.forward;
            }
            if (n >= 0) neck = bones[n];
        }

        private void LateUpdate() {
            if (!head || !body || !body.inputBank || !body.healthComponent || !body.healthComponent.alive) return;
            var forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            // Skips frames when the body faces straight up or down, since the flattened forward
            // then collapses to zero.
            if (forward.sqrMagnitude < 0.5f) return;
            Vector3 aim = body.inputBank.aimDirection.normalized;
            if (aim.sqrMagnitude < 0.5f) return;
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            // With the aim vertical there is no horizontal heading, so the last yaw is kept.
            float wantYaw = flat.sqrMagnitude > 0.0001f ? Mathf.Clamp(Vector3.SignedAngle(forward, flat, Vector3.up), -85f, 85f) : Yaw;
            // atan2 keeps it finite as the aim goes vertical.
            float wantPitch = Mathf.Clamp(-Mathf.Atan2(aim.y, Mathf.Max(1e-4f, flat.magnitude)) * Mathf.Rad2Deg, -35f, 30f);
            // Frame-rate independent smoothing; at 60 fps k is about 0.18, so roughly 18% of the
            // gap closes each frame.
            float k = 1f - Mathf.Exp(-12f * Time.deltaTime);
            Yaw = Mathf.Lerp(Yaw, wantYaw, k);
            Pitch = Mathf.Lerp(Pitch, wantPitch, k);

            // Gaze is switched off for as long as one of the mod's own states runs and eases back in afterwards.
            foreach (var m in machines)
                if (m && m.state != null && m.state.GetType().Namespace != null && m.state.GetType().Namespace.StartsWith("Zenlelin.", System.StringComparison.Ordinal)) {
                    // Dropping to zero at once, instead of easing out, keeps the gaze from
                    // fighting the move's own animation.
                    gazeWeight = 0f;
                    return;
                }
            // Eases back in at 8 per second, reaching full weight about 0.125 s after the move
            // ends.
            gazeWeight = Mathf.MoveTowards(gazeWeight, 1f, Time.deltaTime * 8f);

            // The neck takes 35% only when the head hangs under it, otherwise the head turns
            // alone.
            float torso = neck && head.IsChildOf(neck) ? 0.35f : 0f;
            // Neck first, because turning it also moves the head, which is measured afresh next.
            if (torso > 0f) ApplyTurn(neck, forward, torso * gazeWeight);
            ApplyTurn(head, forward, gazeWeight);
        }

        private void ApplyTurn(Transform joint, Vector3 forward, float share) {
            // Current face direction -> wanted, both projected: yaw about world up, then pitch on top.
            Vector3 faceNow = head.TransformDirection(faceLocal).normalized;
            Vector3 flatNow = Vector3.ProjectOnPlane(faceNow, Vector3.up);
            float yawNow = flatNow.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(forward, flatNow, Vector3.up) : Yaw;
            float pitchNow = -Mathf.Atan2(faceNow.y, Mathf.Max(1e-4f, flatNow.magnitude)) * Mathf.Rad2Deg;

            Quaternion spin = Quaternion.AngleAxis(Mathf.DeltaAngle(yawNow, Yaw) * share, Vector3.up);
            // Pitch axis is horizontal and at right angles to the already yawed face, so pitch
            // does not bring back any yaw.
            Vector3 axis = Vector3.Cross(Vector3.up, spin * faceNow).normalized;
            joint.rotation = Quaternion.AngleAxis((Pitch - pitchNow) * share, axis) * spin * joint.rotation;
        }
    }
}
