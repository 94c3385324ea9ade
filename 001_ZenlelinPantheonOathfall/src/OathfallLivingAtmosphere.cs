/*
 * Adds a client-side ambient layer to the active scene's Oathfall geometry: slot 2 of each
 * matching amber sprout renderer is swapped for a private material copy, and up to six small
 * pollen meshes are placed at anchors taken from the scene's OathfallDetailLifetime. Update runs
 * at most every 0.125 seconds. It eases an awakening level toward the teleporter's charge
 * progress, then sets each crystal copy's emission from its captured base value. It also rewrites
 * the visible pollen meshes. OnDisable puts the base emission back, and OnDestroy returns the
 * shared materials and frees everything this component created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall {
    // One-scene mote field that borrows the art factory's existing local drift
    // anchors instead of creating a second authored layout. Reduced decorative
    // effects hide the motes and hold the crystals at a steady glow.
    internal sealed class OathfallLivingAtmosphere : MonoBehaviour {
        /// <summary>
        /// Property id resolved once and shared by the crystal copies and the pollen material.
        /// </summary>
        private static readonly int EmissionPower = Shader.PropertyToID("_EmPower");

        private readonly List<Crystal> crystals = new List<Crystal>(8);
        private readonly List<Drift> drifts = new List<Drift>(6);
        private Material dustMaterial;
        private float nextTick;
        private float awakening;
        private bool charged;
        private bool reduced;

        /// <summary>
        /// Returns an existing component even when the client and scene checks would fail, and
        /// returns null only when creating a new one is refused. If Create throws, the half-built
        /// component is destroyed before the exception is rethrown.
        /// </summary>
        internal static OathfallLivingAtmosphere Build(GameObject geometry) {
            if (!geometry) throw new ArgumentNullException(nameof(geometry));
            OathfallLivingAtmosphere existing = geometry.GetComponent<OathfallLivingAtmosphere>();
            if (existing) return existing;
            if (!UnityEngine.Networking.NetworkClient.active || SceneManager.GetActiveScene() != geometry.scene) return null;
            OathfallLivingAtmosphere atmosphere = geometry.AddComponent<OathfallLivingAtmosphere>();
            try {
                atmosphere.Create(geometry);
                return atmosphere;
            } catch {
                Destroy(atmosphere);
                throw;
            }
        }

        private void Create(GameObject geometry) {
            reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            // One crystal per amber sprout, numbered 0 to 7 by its name.
            foreach (MeshRenderer renderer in geometry.GetComponentsInChildren<MeshRenderer>(true)) {
                int sproutIndex;
                // The prefix is 13 characters, so Substring(13) is the index suffix;
                // "amber-sprout-5" gives index 5 and phase 3.65.
                if (!renderer.name.StartsWith("amber-sprout-", StringComparison.Ordinal)
                    || !int.TryParse(renderer.name.Substring(13), out sproutIndex)
                    || sproutIndex < 0 || sproutIndex > 7) continue;
                Material[] materials = renderer.sharedMaterials;
                // Renderers with a slot count other than five, or without an emissive slot 2, are
                // skipped.
                if (materials.Length != 5 || !materials[2] || !materials[2].HasProperty(EmissionPower)) continue;
                Crystal crystal = new Crystal {
                    renderer = renderer,
                    original = materials[2],
                    owned = new Material(materials[2]) { name = "OathfallArt-LivingAmber-" + sproutIndex },
                    power = materials[2].GetFloat(EmissionPower),
                    phase = sproutIndex * .73f
                };
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back for the swap to take effect.
                crystals.Add(crystal);
                materials[2] = crystal.owned;
                renderer.sharedMaterials = materials;
            }
            OathfallDetailLifetime lifetime = geometry.GetComponentInChildren<OathfallDetailLifetime>();
            // Pollen is only built when effects are full at creation time, so turning reduced
            // effects off later leaves drifts empty.
            if (reduced || !lifetime || lifetime.ambientAnchors.Count <= 0) return;
            MeshRenderer particleTemplate = lifetime.GetComponentInChildren<MeshRenderer>();
            if (!particleTemplate || !particleTemplate.sharedMaterial) return;
            dustMaterial = new Material(particleTemplate.sharedMaterial) { name = "Oathfall-local-muted-pollen" };
            // The pollen copy has its emission zeroed so it doesn't glow like its template.
            if (dustMaterial.HasProperty(EmissionPower)) dustMaterial.SetFloat(EmissionPower, 0f);
            // One drift per four anchors, capped at six. With 10 anchors, two drifts are placed at
            // anchors 0 and 5. Below four anchors count is 0, and the loop with its division never
            // runs.
            int count = Math.Min(6, lifetime.ambientAnchors.Count / 4);
            for (int i = 0; i < count; i++) CreateDrift(lifetime.ambientAnchors[i * lifetime.ambientAnchors.Count / count], i);
        }

        private void CreateDrift(Vector3 point, int index) {
            GameObject holder = new GameObject("Oathfall-margin-wind-pollen-" + index) {
                layer = LayerIndex.world.intVal
            };
            holder.transform.SetParent(transform, false);
            holder.transform.position = point;
            Mesh mesh = new Mesh { name = "Oathfall-eight-local-pollen-flecks" };
            mesh.MarkDynamic();
            // Eight unshared triangles, three vertices each; positions stay zero until Update
            // fills them.
            const int vertexCount = 24;
            Vector3[] vertices = new Vector3[vertexCount];
            int[] indices = new int[vertexCount];
            Color[] colours = new Color[vertexCount];
            for (int i = 0; i < vertexCount; i++) {
                indices[i] = i;
                colours[i] = new Color(.47f, .48f, .33f, 1f);
            }
            mesh.vertices = vertices;
            mesh.triangles = indices;
            mesh.colors = colours;
            mesh.normals = RepeatNormal(vertexCount);
            // The bounds are fixed because vertices change every tick. They span y -0.15 to 1.65
            // and x/z ±0.8, which holds every position Update writes. They also decide the
            // isVisible check.
            mesh.bounds = new Bounds(new Vector3(0f, .75f, 0f), new Vector3(1.6f, 1.8f, 1.6f));
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = dustMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            drifts.Add(new Drift { mesh = mesh, renderer = renderer, vertices = vertices, phase = index * 2.39996f });
        }

        private static Vector3[] RepeatNormal(int count) {
            var normals = new Vector3[count];
            for (int i = 0; i < count; i++) normals[i] = Vector3.up;
            return normals;
        }

        private void Update() {
            // Throttled to eight updates a second and paused while another scene is active.
            if (SceneManager.GetActiveScene() != gameObject.scene || Time.time < nextTick) return;
            nextTick = Time.time + .125f;
            reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            bool scopedCharging = teleporter && teleporter.gameObject.scene == gameObject.scene && teleporter.isCharging;
            // Charged latches and is never cleared for the life of the component.
            if (teleporter && teleporter.gameObject.scene == gameObject.scene && teleporter.isCharged) charged = true;
            float target = charged ? .45f : (scopedCharging ? Mathf.Clamp01(teleporter.chargeFraction) : 0f);
            // The step is 0.0125 per tick, about 0.1 a second, so rising from 0 to a 0.5 charge
            // fraction takes about five seconds.
            awakening = Mathf.MoveTowards(awakening, target, .0125f);
            float runTime = Run.instance ? Run.instance.GetRunStopwatch() : Time.time;
            foreach (Crystal crystal in crystals) {
                if (!crystal.renderer || !crystal.owned) continue;
                // The wobble is slower and smaller once charged: amplitude 0.018 instead of 0.035.
                float wake = reduced ? 0f : Mathf.Sin(runTime * (charged ? .28f : .48f) + crystal.phase) * (charged ? .018f : .035f);
                // Unreduced base is 0.88 + awakening·0.075. At awakening 0 the result swings
                // 0.845–0.915, and at the charged 0.45 it swings about 0.896–0.932. Reduced
                // effects hold a steady 0.94.
                float intensity = (reduced ? .94f : .88f + awakening * .075f) + wake;
                crystal.owned.SetFloat(EmissionPower, crystal.power * Mathf.Clamp(intensity, .8f, 1f));
            }
            foreach (Drift drift in drifts) {
                if (!drift.renderer || !drift.mesh) continue;
                // The renderer is re-enabled here when effects return, so the toggle happens every
                // tick.
                drift.renderer.enabled = !reduced;
                // Hidden drifts keep their last positions instead of rebuilding the mesh.
                if (reduced || !drift.renderer.isVisible) continue;
                for (int i = 0; i < 8; i++) {
                    float phase = drift.phase + i * 2.39996f;
                    // Each fleck climbs from y 0.22 to 1.32 over about 22 seconds and then wraps
                    // to the bottom.
                    float upward = Mathf.Repeat(runTime * .045f + i * .1237f, 1f);
                    Vector3 core = new Vector3(
                        Mathf.Sin(phase + runTime * .11f) * .49f,
                        .22f + upward * 1.1f,
                        Mathf.Cos(phase + runTime * .09f) * .49f);
                    // Fleck half-size cycles 0.012, 0.016, 0.020 with i.
                    float wing = .012f + (i % 3) * .004f;
                    // Three points form a small upright triangle around the fleck's centre.
                    drift.vertices[i * 3] = core + Vector3.up * wing;
                    drift.vertices[i * 3 + 1] = core + new Vector3(wing, -wing, 0f);
                    drift.vertices[i * 3 + 2] = core + new Vector3(-wing, -wing, 0f);
                }
                drift.mesh.vertices = drift.vertices;
            }
        }

        /// <summary>
        /// Put back the base emission captured in Create, so a disabled component leaves no dimmed
        /// or boosted glow.
        /// </summary>
        private void OnDisable() {
            foreach (Drift drift in drifts) if (drift.renderer) drift.renderer.enabled = false;
            foreach (Crystal crystal in crystals) if (crystal.owned) crystal.owned.SetFloat(EmissionPower, crystal.power);
        }

        private void OnDestroy() {
            foreach (Crystal crystal in crystals) {
                if (crystal.renderer) {
                    Material[] materials = crystal.renderer.sharedMaterials;
                    // Restore only when slot 2 still holds this copy, so a material placed there
                    // by other code isn't overwritten.
                    if (materials.Length > 2 && materials[2] == crystal.owned) {
                        materials[2] = crystal.original;
                        crystal.renderer.sharedMaterials = materials;
                    }
                }
                if (crystal.owned) Destroy(crystal.owned);
            }
            crystals.Clear();
            foreach (Drift drift in drifts) {
                // Destroying the holder also removes its filter and renderer.
                if (drift.renderer) Destroy(drift.renderer.gameObject);
                if (drift.mesh) Destroy(drift.mesh);
            }
            drifts.Clear();
            if (dustMaterial) Destroy(dustMaterial);
        }

        /// <summary>
        /// A sprout renderer, its shared slot-2 material, the private copy that replaces it, the
        /// base emission and a per-sprout sine offset.
        /// </summary>
        private sealed class Crystal {
            internal MeshRenderer renderer;
            internal Material original;
            internal Material owned;
            internal float power;
            internal float phase;
        }

        /// <summary>
        /// A pollen mesh with its renderer, the reused vertex buffer written each tick, and a time
        /// offset.
        /// </summary>
        private sealed class Drift {
            internal Mesh mesh;
            internal MeshRenderer renderer;
            internal Vector3[] vertices;
            internal float phase;
        }
    }
}
