/*
 * Drives an AsteriaChainVisual for the lifetime of one Pantheon skill state on a character. Attach
 * adds the host, records the body's state machines, and allows 0.25 unscaled seconds to find a
 * machine running a PantheonSkillState whose spec mode matches; it returns null in every case.
 * Once bound, LateUpdate creates the visual as a child and poses it at the feet from the state's
 * progress and direction. It retires the visual and destroys itself when the body is gone or that
 * exact state instance has left every machine.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

[DefaultExecutionOrder(9400)]
internal sealed class AsteriaStateVisual : MonoBehaviour
{
    private CharacterBody body;
    private ActionMode mode;
    private EntityStateMachine[] machines;
    private PantheonSkillState active;
    private float waitUntil;
    private bool bound;
    internal AsteriaChainVisual Visual { get; private set; }

    internal static NativeVfxInstance Attach(Transform owner, ActionMode action)
    {
        CharacterBody character = owner ? owner.GetComponent<CharacterBody>() : null;
        if (!character) return null;
        AsteriaStateVisual host = owner.gameObject.AddComponent<AsteriaStateVisual>();
        host.body = character;
        host.mode = action;
        host.machines = character.GetComponents<EntityStateMachine>();
        host.waitUntil = Time.unscaledTime + 0.25f;
        return null;
    }

    private void LateUpdate()
    {
        if (!body) { if (Visual) { Visual.Retire(); } Destroy(this); return; }

        if (!bound)
        {
            foreach (EntityStateMachine machine in machines)
            {
                if (!machine || machine.state is not PantheonSkillState skill || skill.Spec == null || skill.Spec.Mode != mode) continue;
                active = skill; bound = true; break;
            }
            if (!bound)
            {
                // An unbound host gives up once the grace window has passed.
                if (Time.unscaledTime >= waitUntil) Destroy(this);
                return;
            }
            GameObject visualNode = new("Asteria-state-metal-and-gust");
            visualNode.transform.SetParent(transform, false);
            Visual = visualNode.AddComponent<AsteriaChainVisual>();
            Visual.Initialize(body, 8, active.Spec.Id, active.Spec.Radius, Plugin.ReducedEffects.Value, active.Duration);
        }

        bool current = false;
        foreach (EntityStateMachine machine in machines)
            if (machine && ReferenceEquals(machine.state, active)) { current = true; break; }
        if (!current) { if (Visual) { Visual.Retire(); } Destroy(this); return; }

        Visual.SetPose(body.footPosition, body.footPosition, active.Progress, active.PresentationDirection);
    }
    private void OnDisable() { if (Visual) { Visual.Retire(); } }
    private void OnDestroy()
    {
        if (Visual) { Destroy(Visual.gameObject); } Visual = null; body = null; active = null; machines = null;
    }
}
