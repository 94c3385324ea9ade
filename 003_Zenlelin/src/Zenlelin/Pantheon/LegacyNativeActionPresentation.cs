/*
 * Spawns short-lived one-shot visual effects that follow a character's skill states, using the
 * game's own effect prefabs. Each frame, LateUpdate looks at every state machine on the object and
 * tracks each current state instance by reference, together with how many effects it has already
 * fired. The state's type name picks an effect family, a size and a point in the state's progress.
 * The effect fires once that point is reached. Emit builds a temporary object at the feet or in
 * front of the body, with LegacyNativeVisual and LegacyNativeConsumerIdentity attached, and
 * destroys it after a fixed lifetime.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.UI;
using System;
using System.Collections.Generic;
using Zenlelin.Asterius;
using Zenlelin.Meltatix;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon {
    /// <summary>
    /// Must sit on the same object as the CharacterBody and its EntityStateMachines, since Awake
    /// only looks there.
    /// </summary>
    public sealed class LegacyNativeActionPresentation : MonoBehaviour {
        /// <summary>
        /// One record per state instance: Fired counts effects already emitted for it, which keeps
        /// each threshold from firing again on later frames.
        /// </summary>
        sealed class Action { internal EntityState State; internal int Fired; }
        /// <summary>
        /// Keyed by machine; the entry is replaced whenever that machine enters a new state
        /// instance.
        /// </summary>
        readonly Dictionary<EntityStateMachine, Action> actions = new Dictionary<EntityStateMachine, Action>();
        CharacterBody body; EntityStateMachine[] machines;
        /// <summary>
        /// The machine list is taken once here, so machines added to the object later are never
        /// watched.
        /// </summary>
        void Awake() { body = GetComponent<CharacterBody>(); machines = GetComponents<EntityStateMachine>(); }
        void LateUpdate() {
            // Nothing is tracked while the body is dead or missing, so state changes during that
            // time are never seen.
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            foreach (var machine in machines) {
                Action effect;
                // Comparing by reference means re-entering the same state type still counts as a
                // new action and resets Fired to zero.
                if (!actions.TryGetValue(machine, out effect) || !ReferenceEquals(effect.State, machine.state)) {
                    // Earthbreaker's quake is emitted when the machine leaves the state, and only
                    // if it reports Landed. On a machine's first frame there is no previous
                    // record, so nothing is emitted.
                    if (effect != null && effect.State is Earthbreaker earthquake && earthquake.Landed)
                        Emit("quake", 6f, true, effect.State);
                    effect = new Action { State = machine.state };
                    actions[machine] = effect;
                }
                EntityState state = effect.State;
                // A machine with no state still gets a record, so a later state is seen as a
                // change.
                if (state == null) continue;
                string type = state.GetType().Name;
                float progress = Progress(state);
                string family = null;
                // Defaults used by families that don't override them: fire at 18% progress with
                // radius 3, placed in front of the body.
                float beginAt = 0.18f, radius = 3f;
                bool ground = false;
                if (type == "SwordSwing") { family = "sword"; }
                else if (type == "MeasuredThrust") { family = "impact"; beginAt = 0.36f; }
                else if (type == "ShieldsideCut") { family = "sword"; beginAt = 0.36f; radius = 2f; }
                else if (type == "LegionCombination") {
                    // Three hits per combination. The third is a heavy slash with radius 3, the
                    // first two are normal slashes with radius 2.4.
                    var thresholds = new[] { 0.2f, 0.46f, 0.74f };
                    // A loop rather than an if: when progress jumps past several thresholds
                    // between frames, each missed hit still fires. For example, a first reading of
                    // 0.5 emits the 0.2 and 0.46 hits together and leaves Fired at 2.
                    while (effect.Fired < thresholds.Length && progress >= thresholds[effect.Fired]) {
                        Emit(effect.Fired == 2 ? "heavy-sword" : "sword", effect.Fired == 2 ? 3f : 2.4f, false, state);
                        effect.Fired++;
                    }
                    continue;
                }
                else if (type == "Deflection" || type == "ShieldGuard") { family = "shield"; beginAt = 0f; radius = 1f; }
                else if (type == "ShieldCounter") { family = "shield"; beginAt = 0.6857143f; radius = 1f; }
                else if (type == "ShieldCharge" || type == "RallyStep" || type == "Interpose" || type == "Breach") { family = "charge"; beginAt = 0f; ground = true; }
                else if (type == "LegionCall") { family = "legion"; beginAt = 0f; ground = true; }
                else if (type == "RendingRhythm" || type == "BoundBlades") { family = state is IAsteriusActionPose pose && pose.SwingIndex == 1 ? "heavy-sword" : "sword"; beginAt = 0.34f; radius = 4.8f; }
                else if (type == "Chainwheel") { family = "axe-circle"; beginAt = 0.34f; radius = 6f; }
                else if (type == "BreakChains") { family = "axe-circle"; beginAt = 0.35f; radius = 5f; }
                else if (type == "SentenceOfIron") { family = "chain"; beginAt = 0.18f / (1.7f * Mathf.Max(0.1f, body.attackSpeed)); }
                else if (type == "CrucibleTether") { family = "chain"; beginAt = 0.24f / (4.7f * Mathf.Max(0.1f, body.attackSpeed)); }
                else if (type == "CrucibleRelease") { family = "quake"; beginAt = 0.1f; radius = 4f; ground = true; }
                else if (type == "CrossedVerdict") { family = "heavy-sword"; beginAt = 0.28f / (1.35f * Mathf.Max(0.1f, body.attackSpeed)); radius = 4f; }
                else if (type == "IronAnchor" || type == "Earthbreaker" || type == "BullRush") { family = "charge"; beginAt = 0f; ground = true; }
                // Single-shot families fire on the first frame where progress reaches beginAt. A
                // state with no known progress reads as 1 and so fires at once. For SentenceOfIron
                // at attack speed 1, beginAt is 0.18/1.7 ≈ 0.106, and at speed 2 it is ≈ 0.053.
                // The 0.1 floor keeps the divisor above zero.
                if (family != null && effect.Fired == 0 && progress >= beginAt) {
                    effect.Fired = 1;
                    Emit(family, radius, ground, state);
                }
            }
        }
        void Emit(string family, float radius, bool ground, EntityState state) {
            bool meltatix = state.GetType().Namespace == "Zenlelin.Meltatix";
            // Meltatix states are dropped entirely when its effects setting is zero or below; other
            // states have no such gate.
            if (meltatix && PresentationConfig.Effects <= 0f) return;
            // Reduced if the shared setting asks for it, or else by the Meltatix or Asterius
            // setting, chosen by the state's namespace.
            bool reduced = Plugin.ReducedEffects.Value || (meltatix ? PresentationConfig.ReducedMotion.Value : Asterius.Plugin.ReducedEffects.Value);
            var go = new GameObject("LegacyNativeAction-" + state.GetType().Name);
            // Ground effects sit 0.08 above the feet. Others sit 0.8 along the aim direction from
            // the core, falling back to the object's forward when there is no input bank.
            go.transform.position = ground ? body.footPosition + Vector3.up * .08f : body.corePosition + (body.inputBank ? body.inputBank.aimDirection : transform.forward) * .8f;
            go.transform.rotation = ground ? Quaternion.identity : Util.QuaternionSafeLookRotation(body.inputBank ? body.inputBank.aimDirection : transform.forward);
            LegacyNativeVisual.Add(go.transform, family, radius, meltatix ? new Color(1, .85f, .6f) : new Color(1, .55f, .2f), reduced);
            var identity = go.AddComponent<LegacyNativeConsumerIdentity>(); identity.Actor = body; identity.SkillState = state.GetType().FullName; identity.Family = family;
            // Ground effects live 1.2 s, aimed ones 0.65 s, and the visual children are destroyed
            // with them.
            Destroy(go, ground ? 1.2f : .65f);
        }
        /// <summary>
        /// Tests run in order and the first match wins. States that expose none of these report 1,
        /// meaning fully progressed.
        /// </summary>
        static float Progress(EntityState state) {
            if (state is IMeltatixActionPose meltatix) return meltatix.Progress;
            if (state is SwordSwing swing) return swing.Progress;
            if (state is ShieldCharge shield) return shield.Progress;
            if (state is LegionCall legion) return legion.NormalizedAge;
            if (state is IAsteriusActionPose asterius) return asterius.Progress;
            return 1f;
        }
    }

}
