/*
 * Builds cosmetic-only copies of the game's built-in effect prefabs and places them in the world.
 * Template loads an address once, clones it under a hidden, inactive root that survives scene
 * loads, and strips every component outside a small visual allow-list. It then quiets particles
 * and shadows and caches the result. Attach and Spawn clone a cached template into a scaled
 * wrapper driven by NativeVfxInstance. Dispose destroys the cache and its root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    public static class NativeVfx
    {
        /// <summary>
        /// Inactive parent for every template, so cached clones never run or render; created on
        /// first Template call and cleared by Dispose.
        /// </summary>
        static GameObject cacheRoot;
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        static Texture2D warmRamp;
        /// <summary>
        /// Loaded lazily; Unity's null check also triggers a reload if the cached texture has been
        /// destroyed.
        /// </summary>
        internal static Texture2D WarmRamp => warmRamp ? warmRamp : warmRamp = Content.Load<Texture2D>("RoR2/Base/Common/ColorRamps/texRampGenericFire.png");
        /// <summary>
        /// Counts Template failures; incremented before the exception is rethrown.
        /// </summary>
        public static int MissingAssets { get; private set; }
        public static int LiveInstances { get; internal set; }

        public static readonly HashSet<int> GameplaySkillIds = new HashSet<int>();
        public static readonly string[] RootAssets = new[]{
            "RoR2/Base/Merc/MercSwordSlash.prefab", "RoR2/Base/Merc/MercSwordFinisherSlash.prefab", "RoR2/Base/Loader/LoaderGroundSlam.prefab", "RoR2/Base/LunarSkillReplacements/LunarNeedleGhost.prefab", "RoR2/Base/LunarSkillReplacements/LunarNeedleExplosionEffect.prefab", "RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab", "RoR2/Base/Common/VoidDeathBombGhost.prefab", "RoR2/Base/Engi/EngiBubbleShield.prefab", "RoR2/Base/Mage/ChargeMageLightningBomb.prefab", "RoR2/Base/Mage/ChargeMageIceBomb.prefab", "RoR2/Base/Mage/MageFireboltGhost.prefab", "RoR2/Base/Mage/MageLightningBombGhost.prefab", "RoR2/Base/Mage/MageIceBombGhost.prefab", "RoR2/Base/Mage/MageIceExplosion.prefab", "RoR2/Base/Mage/MageEarthExplosion.prefab", "RoR2/Base/Mage/MageFlamethrowerEffect.prefab", "RoR2/Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact.prefab", "RoR2/Base/ElementalRings/FireTornadoGhost.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigGhostCorrupted.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionCorrupted.prefab", "RoR2/DLC1/VoidSurvivor/VoidBlinkVfx.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamCorrupt.prefab", "RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab", "RoR2/Base/Croco/CrocoLeapAcidGhost.prefab", "RoR2/Base/Croco/CrocoSpitGhost.prefab", "RoR2/Base/Loader/LoaderHookGhost.prefab", "RoR2/Base/ChainLightning/ChainLightningOrbEffect.prefab", "RoR2/Junk/Mage/TracerMageFireLaser.prefab", "RoR2/Junk/Mage/TracerMageIceLaser.prefab", "RoR2/Base/Engi/EngiBubbleShieldGhost.prefab", "RoR2/Base/Mage/MageLightningboltGhost.prefab", "RoR2/Base/Merc/MercAssaulterEffect.prefab"
        };

        public static void Preload()
        {
            // Forces the fire ramp texture to load alongside the prefabs.
            _ = WarmRamp;
            Preload(RootAssets);
        }
        public static void Preload(IEnumerable<string> addresses)
        {
            // Template rethrows on failure, so one bad address stops the rest of the list from
            // being preloaded.
            foreach (var address in addresses) Template(address);
        }

        static bool Allowed(Component component)
        {
            // Tested before the Renderer check because SkinnedMeshRenderer is itself a Renderer
            // and would otherwise pass.
            if (component is SkinnedMeshRenderer) return false;
            if (component is Transform || component is Renderer || component is MeshFilter || component is ParticleSystem || component is LODGroup) return true;
            // These extra types are matched by full name string, so this file needs no
            // compile-time reference to them.
            string type = component.GetType().FullName;
            return type == "RoR2.ObjectScaleCurve" || type == "RoR2.ScaleParticleSystemDuration" || type == "Rewired.ComponentControls.Effects.RotateAroundAxis" || type == "RoR2.OmniEffect";
        }

        /// <summary>
        /// Same allow-list as template sanitizing, plus the wrapper's own NativeVfxInstance;
        /// destroyed or null components fail.
        /// </summary>
        internal static bool IsSafe(Component component) => component && (component is NativeVfxInstance || Allowed(component));

        static GameObject Template(string address)
        {
            // A hit counts only while the cached clone is still alive; a destroyed entry falls
            // through and is rebuilt.
            if (cache.TryGetValue(address, out var cached) && cached) return cached;
            if (!cacheRoot)
            {
                cacheRoot = new GameObject("PantheonNativeVfxCache"); cacheRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(cacheRoot);
            }
            try
            {
                var source = Content.Load<GameObject>(address);
                // For the bubble shield, only its visual subtree is kept, and a missing subtree is
                // treated as a load failure.
                if (address == "RoR2/Base/Engi/EngiBubbleShield.prefab")
                {
                    var visual = source.transform.Find("Collision/ActiveVisual");
                    if (!visual) throw new InvalidOperationException("Native barrier visual subtree missing");
                    source = visual.gameObject;
                }
                var prefab = UnityEngine.Object.Instantiate(source, cacheRoot.transform, false);
                prefab.name = "PantheonNativeTemplate-" + source.name;
                // Cloned under the inactive root and left inactive itself, so each copy made from
                // it starts inactive too.
                prefab.SetActive(false);
                prefab.transform.localPosition = Vector3.zero;
                prefab.transform.localRotation = Quaternion.identity;
                if (address == "RoR2/Base/Engi/EngiBubbleShield.prefab")
                {
                    // Largest absolute local coordinate among all mesh-bound corners; for example,
                    // a sphere reaching 4 units gives scale 1/4, so the template has unit radius
                    // and the caller's scale becomes its radius.
                    float measured = 0f;
                    foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (!filter.sharedMesh) continue;
                        var b = filter.sharedMesh.bounds;
                        for (int i = 0; i < 8; i++)
                        {
                            // Bits 0, 1 and 2 of i choose the minus or plus extent on x, y and z,
                            // covering all 8 corners.
                            var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                            var local = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                            measured = Mathf.Max(measured, Mathf.Max(Mathf.Abs(local.x), Mathf.Max(Mathf.Abs(local.y), Mathf.Abs(local.z))));
                        }
                    }
                    if (measured <= .001f) throw new InvalidOperationException("Native barrier has no measurable mesh");
                    prefab.transform.localScale = Vector3.one / measured;
                }
                var removed = new HashSet<string>();
                // Collects every component outside the allow-list, including those on inactive
                // children.
                var pending = prefab.GetComponentsInChildren<Component>(true).Where(c => c && !Allowed(c)).ToList();
                while (pending.Count > 0)
                {
                    // Removes first a component that no other pending component requires, so Unity
                    // is never asked to destroy a component another one depends on.
                    var candidate = pending.FirstOrDefault(c => !pending.Any(other => other && other != c && Requires(other.GetType(), c.GetType())));
                    // No such component means the remaining ones require each other in a cycle, so
                    // the template is abandoned.
                    if (!candidate) throw new InvalidOperationException("Unsafe component dependency cycle in " + address);
                    removed.Add(candidate.GetType().FullName);
                    UnityEngine.Object.DestroyImmediate(candidate);
                    pending.Remove(candidate);
                }
                // Checks again after removal, in case destroying components left any disallowed
                // component behind.
                if (prefab.GetComponentsInChildren<Component>(true).Any(c => c && !Allowed(c))) throw new InvalidOperationException("Native cosmetic sanitization left an unsafe component: " + address);
                foreach (var particle in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    // Templates never auto-play or despawn themselves, and each system is capped
                    // at 256 particles.
                    var main = particle.main; main.playOnAwake = false; main.stopAction = ParticleSystemStopAction.None; main.maxParticles = Mathf.Min(main.maxParticles, 256);
                    // Collision and trigger modules are turned off so particles cannot interact
                    // with the scene.
                    var collision = particle.collision; collision.enabled = false;
                    var trigger = particle.trigger; trigger.enabled = false;
                }
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
                // Only reached on success, so a failed address is never cached and is retried on
                // the next call.
                cache.Add(address, prefab);
                Plugin.Log?.LogInfo("Native cosmetic template " + address + " particles=" + prefab.GetComponentsInChildren<ParticleSystem>(true).Length + " stripped=" + string.Join(",", removed.OrderBy(x => x)));
                return prefab;
            }
            catch (Exception ex) { MissingAssets++; Plugin.Log?.LogError("Native cosmetic asset failed " + address + ": " + ex); throw; }
        }

        /// <summary>
        /// Reads every Type-valued field of each RequireComponent attribute on the dependent type,
        /// inherited ones included, and tests whether the required type matches or derives from it.
        /// </summary>
        static bool Requires(Type dependent, Type required)
        {
            foreach (var attribute in dependent.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var field in typeof(RequireComponent).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (field.FieldType == typeof(Type) && field.GetValue(attribute) is Type value && value.IsAssignableFrom(required)) return true;
            return false;
        }

        public static NativeVfxInstance Attach(Transform parent, string address, Vector3 localPosition, Quaternion localRotation, float scale, Color tint, bool reduced = false)
        {
            // The global reduced-effects setting can switch reduced mode on but never off.
            reduced |= Plugin.ReducedEffects != null && Plugin.ReducedEffects.Value;
            var template = Template(address);
            var wrapper = new GameObject("PantheonNativeVfx-" + template.name);
            // The wrapper stays inactive while it is built, so the visual and instance first
            // become active only after Initialize has set address, tint and reduced mode.
            wrapper.SetActive(false);
            wrapper.transform.SetParent(parent, false);
            wrapper.transform.localPosition = localPosition;
            wrapper.transform.localRotation = localRotation;
            // Uniform scale with a floor of 0.01, so zero or negative input still gives a tiny
            // visible effect.
            wrapper.transform.localScale = Vector3.one * Mathf.Max(.01f, scale);
            var visual = UnityEngine.Object.Instantiate(template, wrapper.transform, false);
            visual.name = "NativeVisual"; visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity;
            // Activates the clone inside the still-inactive wrapper; it shows once the wrapper is
            // activated.
            visual.SetActive(true);
            var instance = wrapper.AddComponent<NativeVfxInstance>();
            instance.Initialize(address, tint, reduced);
            wrapper.SetActive(true);
            instance.Restart();
            return instance;
        }

        public static NativeVfxInstance Spawn(string address, Vector3 position, Quaternion rotation, float scale, Color tint, float lifetime, bool reduced = false)
        {
            // A null parent makes position and rotation world-space.
            var instance = Attach(null, address, position, rotation, scale, tint, reduced);
            // Lifetime is clamped to 0.05–30 seconds; for example, 60 becomes 30.
            instance.OwnLifetime(Mathf.Clamp(lifetime, 0.05f, 30f));
            return instance;
        }

        public static void Dispose()
        {
            // Templates and root go through Destroy, which only takes effect at the end of the
            // frame; Template checks the root and cache entries for life, so either is rebuilt on
            // the next call.
            foreach (var template in cache.Values) if (template) UnityEngine.Object.Destroy(template);
            cache.Clear();
            if (cacheRoot) UnityEngine.Object.Destroy(cacheRoot); cacheRoot = null;
        }
    }
}
