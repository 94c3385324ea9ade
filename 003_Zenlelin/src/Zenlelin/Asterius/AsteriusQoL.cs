/*
 * Provides aiming and placement helpers for Asterius, plus the skill readiness, collision
 * switching and local preview built on them. AnchorPoint is the single test for an Iron Anchor
 * target: IronAnchorSkillDef.IsReady and IronAnchorIndicator both call it, so readiness and the
 * on-screen marker agree. AssistedHookDirection bends the aim toward a hostile inside a narrow
 * cone. AsteriusMobilityCollision must be used as a pair, because Begin records and swaps the
 * body's layer and End restores it.
 */
using System.Linq;
using KinematicCharacterController;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius;

/// Aim and anchor helpers for Asterius.
internal static class AsteriusQoL {
    internal static Vector3 MotorPosition(CharacterBody body) {
        // This prefers the kinematic motor's transient position and falls back to the transform
        // when there is no motor.
        return body.characterMotor && body.characterMotor.Motor ? body.characterMotor.Motor.TransientPosition : body.transform.position;
    }
    internal static Vector3 AssistedHookDirection(CharacterBody body) {
        // Preserve intentional aim unless that ray is essentially already owned.
        Vector3 aim = CombatUtility.Direction(body);
        // When FirstOnRay already reports a hit along the unchanged aim, that aim is returned as
        // is.
        if (CombatUtility.FirstOnRay(body, body.aimOrigin, aim, 25f, 0.55f, out _)) return aim;
        // Candidates are hostile bodies with a main hurtbox, aimed at their collider's bounds
        // centre or else their corePosition. Each must be within 25 units, inside a 4° cone (dot
        // at least about 0.9976) and in clear line. The candidate closest to the aim axis wins,
        // and ties go to the lower netId.
        var target = RoR2.CharacterBody.readOnlyInstancesList.Where(b => b && b.mainHurtBox &&
                CombatUtility.Hostile(body, b.healthComponent)).Select(b => new {
                    body = b, point = b.mainHurtBox.GetComponent<Collider>() ?
                        b.mainHurtBox.GetComponent<Collider>().bounds.center : b.corePosition }).Where(x =>
                (x.point - body.aimOrigin).sqrMagnitude <= 25f * 25f &&
                Vector3.Dot(aim, (x.point - body.aimOrigin).normalized) >= Mathf.Cos(4f * Mathf.Deg2Rad) &&
                CombatUtility.Clear(body.aimOrigin, x.point)).OrderByDescending(x =>
                Vector3.Dot(aim, (x.point - body.aimOrigin).normalized)).ThenBy(x => x.body.netId.Value).FirstOrDefault();
        return target != null ? (target.point - body.aimOrigin).normalized : aim;
    }
    internal static bool AnchorPoint(CharacterBody body, out Vector3 point) {
        point = Vector3.zero;
        if (!body || !body.inputBank || !body.healthComponent || !body.healthComponent.alive) return false;
        Vector3 origin = body.aimOrigin, direction = CombatUtility.Direction(body);
        // A world hit within 20 units is required, and it must lie more than 1.5 units from
        // corePosition. Aiming at the ground underfoot therefore yields no anchor.
        if (!Physics.Raycast(origin, direction, out RaycastHit hit, 20f, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore) || Vector3.Distance(body.corePosition, hit.point) <= 1.5f) return false;
        point = hit.point;
        return true;
    }
}

/// Iron Anchor is ready only when an anchor point is within reach.
public sealed class IronAnchorSkillDef : SkillDef {
    public override bool IsReady(GenericSkill slot) {
        // A null slot passes a null body, which AnchorPoint rejects.
        return base.IsReady(slot) && AsteriusQoL.AnchorPoint(slot ? slot.characterBody : null, out _);
    }
}

/// Moves the body to its team's fake layer for the duration of a mobility move.
internal sealed class AsteriusMobilityCollision {
    private CharacterBody body;
    private int prior;
    /// <summary>
    /// changed limits End to undoing a Begin that actually swapped the layer, so a repeated End
    /// does nothing more.
    /// </summary>
    private bool changed;
    internal void Begin(CharacterBody actor, EntityStateMachine movement, bool authority) {
        body = actor;
        if (!body || !body.characterMotor || !body.teamComponent) return;
        prior = body.gameObject.layer;
        // The motor's collidable layers are rebuilt right after the switch so that the new layer
        // takes effect.
        body.gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(body.teamComponent.teamIndex).intVal;
        body.characterMotor.Motor.RebuildCollidableLayers();
        changed = true;
        if (!authority) return;
        // Cancel any running weapon state once.
        foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
            if (machine != movement && machine.customName == "Weapon") machine.SetNextStateToMain();
    }
    internal void End() {
        if (changed && body) {
            body.gameObject.layer = prior;
            // The rebuild is skipped if the motor has gone away, but the layer is still restored.
            if (body.characterMotor && body.characterMotor.Motor) body.characterMotor.Motor.RebuildCollidableLayers();
        }
        changed = false;
    }
}

/// Local-only anchor target preview.
internal sealed class IronAnchorIndicator : MonoBehaviour {
    private CharacterBody body;
    private GameObject marker;
    private LineRenderer line;
    private void Awake() { body = GetComponent<CharacterBody>(); }
    private void LateUpdate() {
        // The marker is hidden unless the body has an IronAnchorSkillDef slot, belongs to a local
        // user and currently has an anchor point.
        if (!body || !body.skillLocator || !GetComponents<GenericSkill>().Any(s => s.skillDef is IronAnchorSkillDef) ||
            !LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody == body) ||
            !AsteriusQoL.AnchorPoint(body, out Vector3 point)) { if (marker) marker.SetActive(false); return; }
        AsteriusQoL.AnchorPoint(body, out point);
        // The marker and its line are built once and then reused every frame.
        if (!marker) {
            marker = new GameObject("AsteriusLocalAnchorTarget"); line = marker.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.loop = true; line.positionCount = 4; line.startWidth = line.endWidth = 0.045f;
            line.sharedMaterial = CombatContent.EffectMaterial; line.startColor = line.endColor = new Color(1f, 0.65f, .15f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }
        // The marker faces along the line from the aim origin to the point.
        marker.SetActive(true); marker.transform.position = point; marker.transform.rotation = Quaternion.LookRotation((point - body.aimOrigin).normalized);
        // Four local-space points joined by loop form a diamond with a half-size of 0.25.
        line.SetPositions(new[] { new Vector3(0, .25f, 0), new Vector3(.25f, 0, 0), new Vector3(0, -.25f, 0), new Vector3(-.25f, 0, 0) });
    }
    private void OnDisable() { if (marker) marker.SetActive(false); }
    /// <summary>
    /// OnDisable only hides the marker, while destruction also removes it.
    /// </summary>
    private void OnDestroy() { if (marker) Destroy(marker); }
}
