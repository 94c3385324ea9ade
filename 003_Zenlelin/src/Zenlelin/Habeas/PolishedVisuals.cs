/*
 * Builds the prefabs and runtime geometry for these effects. PolishedEffects clones two Nullifier
 * death-bomb assets into a slowed ghost and a registered implosion effect, both with screen shake
 * turned off. It also makes small ghost and impact prefabs around a HabeasVisual and can hide an
 * object's own renderers, particles and lights. HabeasVisual builds its geometry in Start through
 * LegacyNativeVisual.Add, chosen by its Kind number, and keeps that geometry at unit world scale.
 */
using EntityStates;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Habeas
{
    static class PolishedEffects
    {
        internal static GameObject ReaverGhost, ReaverImplosion;
        internal static void BuildReaverVisuals()
        {
            ReaverGhost = PrefabAPI.InstantiateClone(Content.Load<GameObject>("RoR2/Base/Nullifier/NullifierDeathBombGhost.prefab"), "HabeasReaverVortexGhost", false);
            ReaverGhost.transform.localScale = Vector3.one * 0.8f;
            // Particle speed is multiplied by 0.6, and the curve lengths below by 5/3, its
            // reciprocal, so both parts of the ghost slow by the same factor.
            foreach (var system in ReaverGhost.GetComponentsInChildren<ParticleSystem>(true)) { var main = system.main; main.simulationSpeed *= 0.6f; }
            foreach (var behaviour in ReaverGhost.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is ShakeEmitter) { behaviour.enabled = false; continue; }
                // Components are matched by type name and their timeMax field is read through
                // reflection; a component with no public timeMax field is left as it is.
                if (behaviour.GetType().Name != "ObjectScaleCurve" && behaviour.GetType().Name != "LightIntensityCurve") continue;
                var field = behaviour.GetType().GetField("timeMax"); if (field != null) field.SetValue(behaviour, (float)field.GetValue(behaviour) * 5f / 3f);
            }
            ReaverImplosion = PrefabAPI.InstantiateClone(Content.Load<GameObject>("RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab"), "HabeasReaverImplosion", false);
            // EffectManagerHelper components are removed and DoNotPool is set on VFXAttributes, so
            // spawned copies are marked not to be pooled.
            foreach (var helper in ReaverImplosion.GetComponentsInChildren<EffectManagerHelper>(true)) UnityEngine.Object.DestroyImmediate(helper);
            ReaverImplosion.GetComponent<VFXAttributes>().DoNotPool = true;
            ReaverImplosion.AddComponent<ReaverImplosionVisualIdentity>();
            foreach (var shake in ReaverImplosion.GetComponentsInChildren<ShakeEmitter>(true)) shake.enabled = false;
            // Only the implosion is registered as an effect; the ghost is only stored in
            // ReaverGhost.
            ContentAddition.AddEffect(ReaverImplosion);
        }
        /// <summary>
        /// Builds a temporary object, clones it into a prefab with PrefabAPI, then destroys the
        /// temporary so only the clone remains. The clone is not registered as an effect.
        /// </summary>
        internal static GameObject Ghost(int kind, string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ProjectileGhostController>();
            prefab.AddComponent<HabeasVisual>().Kind = kind;
            var clone = PrefabAPI.InstantiateClone(prefab, name + "Prefab", false);
            UnityEngine.Object.DestroyImmediate(prefab);
            return clone;
        }
        /// <summary>
        /// Follows the same pattern as Ghost but registers an effect that removes itself after 0.25
        /// seconds for melee or 0.55 otherwise, using Kind 5 or 4.
        /// </summary>
        internal static GameObject Impact(bool melee = false)
        {
            string name = melee ? "HabeasSwordImpact" : "HabeasSentenceImpact";
            var prefab = new GameObject(name);
            prefab.AddComponent<EffectComponent>().applyScale = false;
            prefab.AddComponent<VFXAttributes>();
            var timer = prefab.AddComponent<DestroyOnTimer>();
            timer.duration = melee ? 0.25f : 0.55f;
            prefab.AddComponent<HabeasVisual>().Kind = melee ? 5 : 4;
            var clone = PrefabAPI.InstantiateClone(prefab, name + "Prefab", false);
            UnityEngine.Object.DestroyImmediate(prefab);
            ContentAddition.AddEffect(clone);
            return clone;
        }
        /// <summary>
        /// Hides the existing visuals before adding a HabeasVisual, so only the new geometry shows.
        /// </summary>
        internal static void Replace(GameObject root, int kind) { HideOriginal(root); root.AddComponent<HabeasVisual>().Kind = kind; }
        internal static void HideOriginal(GameObject root)
        {
            // forceRenderingOff stops drawing whatever the enabled flag says.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
            // Emission is turned off as well as stopped, and particles already emitted are
            // cleared.
            foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true)) { var emission = particle.emission; emission.enabled = false; particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            foreach (var light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
        }
    }

    /// <summary>
    /// Empty component; it only marks the implosion prefab.
    /// </summary>
    sealed class ReaverImplosionVisualIdentity : MonoBehaviour { }

    sealed class HabeasVisual : MonoBehaviour
    {
        /// <summary>
        /// Kind picks the shape: 1 slash, 2 zone, 4 void impact, 5 impact, any other value blink.
        /// It is read in Start, so it must be set before then.
        /// </summary>
        public int Kind; Transform visual; LineRenderer boundary; Material material;
        void Start()
        {
            visual = new GameObject("HabeasNativeVoidVisual").transform;
            visual.SetParent(transform, false);
            string kindName = Kind == 1 ? "void-slash" : Kind == 2 ? "void-zone" : Kind == 5 ? "impact" : Kind == 4 ? "void-impact" : "blink";
            LegacyNativeVisual.Add(visual, kindName, Kind == 2 ? 6f : Kind == 1 ? 4.4f : 1f, new Color(0.65f, 0.3f, 1f), false);
            if (Kind == 2)
            {
                material = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")); material.SetColor("_Color", new Color(.13f,.05f,.2f)); material.SetFloat("_Cull", 0f);
                var b = new GameObject("HabeasCorruptionBoundary"); b.transform.SetParent(visual, false);
                boundary = b.AddComponent<LineRenderer>(); boundary.useWorldSpace = false; boundary.positionCount = 65; boundary.sharedMaterial = material; boundary.startWidth = boundary.endWidth = .025f; boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // 65 points on a circle of radius 6, the same as CorruptGroundZone.Radius. Point
                // 64 sits at angle 2π and repeats point 0 to close the ring.
                for (int i = 0; i < 65; i++) { float a = i * Mathf.PI * 2f / 64f; boundary.SetPosition(i, new Vector3(Mathf.Cos(a)*6f, .025f, Mathf.Sin(a)*6f)); }
            }
            // Calling Update here applies the scale correction before the first frame is drawn.
            Update(); Validation.ObserveEffect(this);
        }
        /// <summary>
        /// Cancels the parent's world scale so the visual keeps its own size: a lossy scale of 2
        /// gives a local scale of 0.5. The 0.001 floor avoids dividing by zero.
        /// </summary>
        void Update() { if (!visual) return; var s = transform.lossyScale; visual.localScale = new Vector3(1f / Mathf.Max(.001f, Mathf.Abs(s.x)), 1f / Mathf.Max(.001f, Mathf.Abs(s.y)), 1f / Mathf.Max(.001f, Mathf.Abs(s.z))); }
        /// <summary>
        /// The material is created per instance in Start, so it is destroyed along with the
        /// component.
        /// </summary>
        void OnDestroy() { if (material) Destroy(material); }
    }
}
