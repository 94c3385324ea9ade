/*
 * Tilts an "asteria" model's stomach and chest bones so the upper body pitches toward an aim
 * direction. ApplyAim adds and initializes the component on first use, then records a direction
 * and weight for the current frame. LateUpdate turns that request into a clamped pitch, eases
 * toward it, and layers the result onto both bones after the animator has posed them. A request
 * lasts one frame, so when calls stop the pitch eases back to zero.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

[DefaultExecutionOrder(9200)]
internal sealed class AsteriaMotionPresentation : MonoBehaviour
{
    private ModelIdentity identity;
    private Transform stomach;
    private Transform chest;
    private int requestedFrame = -1;
    private int lastAppliedFrame = -1;
    private Vector3 requestedDirection;
    private float requestedWeight;
    private float pitch;
    internal float AimPitch => pitch;
    internal Vector3 CommittedWorldDirection => requestedDirection;
    internal bool HasFreshRequest => requestedFrame == Time.frameCount;

    internal static void ApplyAim(ModelIdentity id, Vector3 committedDirection, float actionWeight)
    {
        if (!id || id.Key != "asteria" || id.Bones == null || id.Names == null) return;
        // Rejects non-finite directions and any shorter than 0.01, so the normalization below
        // always yields a usable unit vector.
        if (!Finite(committedDirection) || committedDirection.sqrMagnitude < 0.0001f) return;
        AsteriaMotionPresentation behavior = id.GetComponent<AsteriaMotionPresentation>();
        if (!behavior)
        {
            behavior = id.gameObject.AddComponent<AsteriaMotionPresentation>();
            behavior.Initialize(id);
        }
        behavior.requestedDirection = committedDirection.normalized;
        behavior.requestedWeight = Mathf.Clamp01(actionWeight);
        behavior.requestedFrame = Time.frameCount;
    }

    private void Initialize(ModelIdentity id)
    {
        identity = id;
        for (int index = 0; index < id.Names.Length; index++)
        {
            if (id.Names[index] == "stomach") stomach = id.Bones[index];
            else if (id.Names[index] == "chest") chest = id.Bones[index];
        }
    }

    private void LateUpdate()
    {
        // Apply multiplies onto the current localRotation, so this frame guard keeps the bend from
        // being added twice in one frame.
        if (!identity || !(stomach && chest) || lastAppliedFrame == Time.frameCount) return;
        float target = 0f;
        if (HasFreshRequest)
        {
            Vector3 local = identity.transform.InverseTransformDirection(requestedDirection);
            // The pitch is the elevation of the direction in model space. Example: local (0, 1, 1)
            // gives atan2(1, 1) = 45°, which is inside ±55°, and a weight of 0.5 makes the target
            // 22.5°.
            target = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -55f, 55f) * requestedWeight;
        }
        // Eases at 360° per second with the frame time capped at 0.05 s, so a single step never
        // exceeds 18°.
        pitch = Mathf.MoveTowards(pitch, target, Mathf.Min(Time.deltaTime, 0.05f) * 360f);
        lastAppliedFrame = Time.frameCount;
        if (Mathf.Abs(pitch) < 0.0001f)
        {
            pitch = 0;
            return;
        }
        // The two shares add to 1, so together the bones bend by the full pitch.
        Apply(stomach, 0.35f);
        Apply(chest, 0.65f);
    }

    private void Apply(Transform bone, float weight)
    {
        Vector3 localAxis = bone.parent
            ? bone.parent.InverseTransformDirection(identity.transform.right)
            : identity.transform.right;
        bone.localRotation = Quaternion.AngleAxis(-pitch * weight, localAxis.normalized) * bone.localRotation;
    }

    private static bool Finite(Vector3 value) => !(float.IsNaN(value.x) || float.IsInfinity(value.x) || float.IsNaN(value.y) || float.IsInfinity(value.y) || float.IsNaN(value.z) || float.IsInfinity(value.z));
    private void OnDisable() { pitch = 0; requestedFrame = -1; requestedWeight = 0; lastAppliedFrame = -1; }
}
