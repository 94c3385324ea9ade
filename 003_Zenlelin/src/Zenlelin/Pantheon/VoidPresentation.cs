/*
 * Reshapes the Void hero's authored model to game scale and adapts native Nullifier effects for
 * its seed skill. ApplyModel inserts a scaled visual root under the model and moves the top-level
 * bones and the renderer into it. It lowers that root so the soles meet the ground, re-points
 * ChildLocator attachments at the moved bones and sets a head-level camera pivot. SoleHeight and
 * WorldSkinVertices read the skinned mesh directly. The seed effects attach native prefabs and
 * restore each particle's scaling mode from the source prefab by hierarchy path, cached per
 * address. The vortex is then slowed so it can be seeked across SeedDuration.
 */
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    /// <summary>Native adaptation shared by the client model, final pose, seed effects, and selector model.</summary>
    internal static class VoidPresentation
    {
        internal const float ModelScale = 1.75f;
        internal const float MenuVisualScale = 0.68f;
        /// <summary>
        /// The selector root scale: 0.68 / 1.75 ≈ 0.389, so the visual root's own 1.75 scale nets
        /// out to 0.68 on screen.
        /// </summary>
        internal const float MenuScale = MenuVisualScale / ModelScale;
        internal const int SeedSkillId = 39;
        internal const float SeedRadius = 9f;
        internal const float SeedDuration = 4f;
        internal const string VisualRootName = "PantheonVoidAuthoredVisual";
        internal const string VortexAddress = "RoR2/Base/Nullifier/NullifierDeathBombGhost.prefab";
        internal const string ImplosionAddress = "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab";
        /// <summary>
        /// Found by reflection, including non-public members; SeekSeedVortex throws if it is null.
        /// </summary>
        private static readonly MethodInfo CurveUpdate = typeof(ObjectScaleCurve).GetMethod("UpdateScale", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Maps a prefab address to each particle's hierarchy path and authored scaling mode,
        /// filled lazily by SourceParticleModes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, ParticleSystemScalingMode>> ParticleModes = new Dictionary<string, Dictionary<string, ParticleSystemScalingMode>>(StringComparer.Ordinal);
        internal static void ApplyModel(GameObject root, ModelIdentity id)
        {
            if (id.Hero != HeroId.Void) return;
            // A second call would nest another 1.75 root and compound the scale, so it throws
            // instead.
            if (root.transform.Find(VisualRootName)) throw new InvalidOperationException("VOID visual scale already applied");
            // Measured in mesh space before any reparenting or scaling takes effect.
            float soleHeight = SoleHeight(id);
            Transform visual = new GameObject(VisualRootName).transform;
            visual.SetParent(root.transform, false);
            // Only bones parented directly to the root move, and their children follow, so the
            // skeleton hierarchy stays intact.
            foreach (Transform bone in id.Bones)
                if (bone.parent == root.transform) bone.SetParent(visual, false);
            id.Renderer.transform.SetParent(visual, false);
            // Runs after the bones move so each new attachment hangs under a bone inside the
            // scaled visual.
            RebindAttachments(root.GetComponent<ChildLocator>(), id);
            // The visual is lowered by 0.75 × sole height; for example, a sole at y = 0.2 moves it
            // down by 0.15.
            visual.localPosition = Vector3.up * (soleHeight * -0.75f);
            visual.localScale = Vector3.one * ModelScale;

            // Uses the model's body reference when set and otherwise searches parent objects.
            CharacterBody body = root.GetComponent<CharacterModel>().body; if (!body) body = root.GetComponentInParent<CharacterBody>();
            if (body)
            {
                CameraTargetParams cameras = body.GetComponent<CameraTargetParams>();
                if (cameras)
                {
                    Transform pivot = new GameObject("PantheonVoidCameraFocus").transform;
                    pivot.SetParent(body.transform, false);
                    int headIndex = Array.IndexOf(id.Names, "head");
                    // Falls back to the world-space centre of the mesh bounds when no bone is
                    // named "head".
                    Vector3 headPoint = headIndex >= 0 ? id.Bones[headIndex].position : id.Renderer.transform.TransformPoint(id.Renderer.sharedMesh.bounds.center);
                    // The pivot sits 0.25 below the head point, expressed in body-local space so
                    // it follows the body.
                    pivot.localPosition = body.transform.InverseTransformPoint(headPoint) + Vector3.up * -0.25f;
                    cameras.cameraPivotTransform = pivot;
                }
            }
        }
        internal static float SoleHeight(ModelIdentity id)
        {
            // A missing foot bone yields -1, which FootWeight treats as zero weight.
            int right = Array.IndexOf(id.Names, "foot.r"), left = Array.IndexOf(id.Names, "foot.l");
            Mesh mesh = id.Renderer.sharedMesh; Vector3[] vertices = mesh.vertices; BoneWeight[] weights = mesh.boneWeights;
            float sole = float.PositiveInfinity;
            for (int i = 0; i < vertices.Length; i++)
            {
                // A vertex counts as sole support only when more than half its weight is on the
                // two feet; for example, 0.3 on foot.r plus 0.3 on foot.l gives 0.6, which
                // qualifies.
                BoneWeight w = weights[i]; if (FootWeight(w, right) + FootWeight(w, left) <= 0.5f) continue;
                // Keeps the lowest mesh-space y among the qualifying vertices.
                sole = Mathf.Min(sole, vertices[i].y);
            }
            // Nothing qualified, either because foot bones are absent or because their weights are
            // too small.
            if (float.IsInfinity(sole)) throw new InvalidOperationException("VOID authored feet have no weighted support vertices");
            return sole;
        }
        /// <summary>The live SkinnedMeshRenderer is authoritative for deformation and variant matrices.</summary>
        internal static Vector3[] WorldSkinVertices(ModelIdentity id)
        {
            // Pairs the renderer's current bones with the mesh bind poses index for index, so both
            // arrays must share one ordering.
            Mesh mesh = id.Renderer.sharedMesh; Vector3[] vertices = mesh.vertices; BoneWeight[] weights = mesh.boneWeights; Matrix4x4[] bind = mesh.bindposes; Transform[] bones = id.Renderer.bones;
            Matrix4x4[] matrices = new Matrix4x4[bones.Length];
            // Each matrix takes a mesh-space vertex through its bind pose and then the bone's
            // current world pose.
            for (int i = 0; i < matrices.Length; i++) matrices[i] = bones[i].localToWorldMatrix * bind[i];
            Vector3[] deformed = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                BoneWeight w = weights[i]; Vector3 v = vertices[i];
                // Linear blend skinning sums the four weighted positions, which gives a true
                // position only when the weights add up to 1.
                deformed[i] = matrices[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + matrices[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 + matrices[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + matrices[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
            }
            return deformed;
        }
        internal static void CorrectBakedCoordinates(ModelIdentity id, Mesh baked)
        {
            if (id.Hero != HeroId.Void) return;
            Vector3[] deformed = WorldSkinVertices(id);
            // Brings the world positions back into the renderer's local space, the space the baked
            // mesh is read in.
            for (int i = 0; i < deformed.Length; i++) deformed[i] = id.Renderer.transform.InverseTransformPoint(deformed[i]);
            // Bounds are recalculated because every vertex has changed.
            baked.vertices = deformed; baked.RecalculateBounds();
        }
        /// <summary>
        /// Sums whichever of the four weight slots reference the given bone; a negative bone index
        /// gives 0.
        /// </summary>
        private static float FootWeight(BoneWeight w, int bone)
        { return bone < 0 ? 0 : (w.boneIndex0 == bone ? w.weight0 : 0) + (w.boneIndex1 == bone ? w.weight1 : 0) + (w.boneIndex2 == bone ? w.weight2 : 0) + (w.boneIndex3 == bone ? w.weight3 : 0); }

        /// <summary>
        /// Reads ChildLocator's transformPairs field by reflection. Each pair whose name matches a
        /// body part gets a fresh child transform under the matching moved bone.
        /// </summary>
        private static void RebindAttachments(ChildLocator locator, ModelIdentity id)
        {
            if (!locator) return;
            FieldInfo pairsField = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Throws rather than continuing, since attachments would otherwise stay on transforms
            // outside the scaled visual.
            if (pairsField == null) throw new MissingFieldException(typeof(ChildLocator).FullName, "transformPairs");
            ChildLocator.NameTransformPair[] pairs = (ChildLocator.NameTransformPair[])pairsField.GetValue(locator);
            if (pairs == null) return;
            for (int i = 0; i < pairs.Length; i++)
            {
                ChildLocator.NameTransformPair pair = pairs[i];
                if (!pair.transform) continue;
                string name = pair.name.ToLowerInvariant(); string target = null;
                // Substring tests run in priority order head, chest, stomach, pelvis, hand or
                // muzzle, then foot. For example, "MuzzleLeft" maps to hand.l and "HandR" maps to
                // hand.r.
                if (name.Contains("head")) target = "head"; else if (name.Contains("chest")) target = "chest";
                else if (name.Contains("stomach")) target = "stomach"; else if (name.Contains("pelvis")) target = "pelvis";
                else if (name.Contains("hand") || name.Contains("muzzle")) target = name.EndsWith("l") || name.Contains("left") ? "hand.l" : "hand.r";
                else if (name.Contains("foot")) target = name.EndsWith("l") || name.Contains("left") ? "foot.l" : "foot.r";
                if (target == null) continue;
                int boneIndex = Array.IndexOf(id.Names, target); if (boneIndex < 0) continue;
                // The new attachment sits at the bone's origin, and the old transform is left in
                // place and simply unreferenced.
                Transform attachment = new GameObject("PantheonVoidAttachment_" + pair.name).transform;
                attachment.SetParent(id.Bones[boneIndex], false);
                // NameTransformPair is a struct, so the edited copy is written back into the
                // array, and the array is written back into the field.
                pair.transform = attachment; pairs[i] = pair;
            }
            pairsField.SetValue(locator, pairs);
        }

        /// <summary>
        /// Places the selector model so its visual shows at MenuVisualScale. The lift of 0.75 ×
        /// sole × MenuScale undoes the drop ApplyModel applied inside the scaled root. Without a
        /// ModelIdentity the lift is 0.
        /// </summary>
        internal static void FrameDisplay(Transform root)
        {
            root.localScale = Vector3.one * MenuScale;
            root.localRotation = Quaternion.identity;
            float soleHeight = 0f;
            ModelIdentity id = root.GetComponent<ModelIdentity>();
            if (id) soleHeight = SoleHeight(id);
            root.localPosition = new Vector3(0.53f, soleHeight * 0.75f * MenuScale, 0f);
        }

        /// <summary>
        /// Effect scale is radius / 15; for example, SeedRadius 9 gives 0.6.
        /// </summary>
        internal static NativeVfxInstance AttachSeedVortex(Transform parent, float radius, bool reduced)
        {
            NativeVfxInstance visual = NativeVfx.Attach(parent, VortexAddress, Vector3.up * 0.12f, Quaternion.identity, radius / 15f, Color.white, reduced);
            // Runs before any other change and throws if the instance hierarchy differs from the
            // source prefab.
            RestoreParticleScaling(visual);
            // Reduced mode hides four named decorative systems and throws if any is missing or
            // lacks a ParticleSystem.
            if (visual.Reduced)
            {
                Transform scale = visual.transform.Find("NativeVisual/Scale");
                if (!scale) throw new InvalidOperationException("Native vortex Scale subtree missing");
                foreach (string name in new[] { "Vacuum Stars", "Vacuum Stars, Trails", "Vacuum Stars, Distortion", "Dirt" })
                {
                    Transform decorative = scale.Find(name);
                    if (!decorative || !decorative.GetComponent<ParticleSystem>()) throw new InvalidOperationException("Native vortex decoration missing: " + name);
                    decorative.gameObject.SetActive(false);
                }
            }
            foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // Particles at 0.75 speed and curves stretched by 4/3 both lengthen by the same
                // factor, so they stay in step.
                main.simulationSpeed *= 0.75f;
            }
            foreach (ObjectScaleCurve curve in visual.GetComponentsInChildren<ObjectScaleCurve>(true))
            {
                curve.timeMax *= 4f / 3f;
                // Curves now run on scaled game time, start without waiting and fire no end
                // callback.
                curve.useUnscaledTime = false;
                curve.playOnlyWhenReady = false;
                curve.maxTimeReachedDelegate = null;
            }
            // Restarts so the changed speeds and curves apply from time zero.
            visual.Restart();
            return visual;
        }

        /// <summary>
        /// Jumps the vortex to a point in its SeedDuration-long run; for example, normalizedAge 0.5
        /// gives an age of 2 s. Inputs outside 0 to 1 are clamped.
        /// </summary>
        internal static void SeekSeedVortex(NativeVfxInstance visual, float normalizedAge)
        {
            // Does nothing for a missing instance or one built from a different prefab.
            if (!visual || visual.Address != VortexAddress) return;
            float age = Mathf.Clamp01(normalizedAge) * SeedDuration;
            foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clearing first lets Simulate rebuild the state from zero instead of adding to
                // what is already there.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = particle.main;
                // Speed is set to 1 and the time is pre-multiplied, so a 0.75-speed system at age
                // 2 advances 1.5 s; the finally restores the slowed speed even if Simulate throws.
                float speed = main.simulationSpeed; main.simulationSpeed = 1f;
                try { particle.Simulate(age * speed, false, true, true); }
                finally { main.simulationSpeed = speed; }
                // Resumes live playback from the simulated point.
                particle.Play(false);
            }
            // This check runs only after the particles have already been reseeked.
            if (CurveUpdate == null) throw new MissingMemberException("Native ObjectScaleCurve seek API changed");
            foreach (ObjectScaleCurve curve in visual.GetComponentsInChildren<ObjectScaleCurve>(true))
            {
                curve.time = age;
                // Sets the stored time and also forces an immediate scale update at that age.
                CurveUpdate.Invoke(curve, new object[] { age });
            }
        }

        internal static NativeVfxInstance AttachSeedImplosion(Transform parent, float radius, bool reduced)
        {
            // Unlike the vortex, the radius is passed directly as the scale.
            NativeVfxInstance visual = NativeVfx.Attach(parent, ImplosionAddress, Vector3.zero, Quaternion.identity, radius, Color.white, reduced);
            RestoreParticleScaling(visual);
            visual.Restart();
            return visual;
        }
        /// <summary>
        /// Builds a root-relative path of "siblingIndex:name" steps, such as "0:Scale/2:Dirt", so
        /// siblings with the same name stay distinct.
        /// </summary>
        private static string ParticlePath(Transform root, Transform child)
        {
            Stack<string> path = new Stack<string>();
            for (; child && child != root; child = child.parent) path.Push(child.GetSiblingIndex() + ":" + child.name);
            // The loop ended on null rather than on root, meaning the child is not under root.
            if (child != root) throw new InvalidOperationException("Native particle is outside its visual root");
            return String.Join("/", path.ToArray());
        }
        private static Dictionary<string, ParticleSystemScalingMode> SourceParticleModes(string address)
        {
            Dictionary<string, ParticleSystemScalingMode> modes;
            if (ParticleModes.TryGetValue(address, out modes)) return modes;
            // The source prefab is loaded once per address; later calls reuse the cached map.
            GameObject source = Content.Load<GameObject>(address);
            modes = new Dictionary<string, ParticleSystemScalingMode>(StringComparer.Ordinal);
            foreach (ParticleSystem particle in source.GetComponentsInChildren<ParticleSystem>(true))
                modes.Add(ParticlePath(source.transform, particle.transform), particle.main.scalingMode);
            ParticleModes.Add(address, modes);
            return modes;
        }
        /// <summary>
        /// The instance's NativeVisual subtree must mirror the source prefab. Every particle path
        /// must exist in the source and the counts must match, or the method throws.
        /// </summary>
        private static void RestoreParticleScaling(NativeVfxInstance visual)
        {
            Transform instance = visual.transform.Find("NativeVisual");
            if (!instance) throw new InvalidOperationException("Native visual subtree missing");
            var expected = SourceParticleModes(visual.Address);
            int matched = 0;
            foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                string path = ParticlePath(instance, particle.transform);
                ParticleSystemScalingMode mode;
                if (!expected.TryGetValue(path, out mode)) throw new InvalidOperationException("Unknown native particle path " + path);
                ParticleSystem.MainModule main = particle.main;
                main.scalingMode = mode;
                matched++;
            }
            if (matched != expected.Count) throw new InvalidOperationException("Native particle scaling inventory mismatch");
        }
        /// <summary>
        /// Non-throwing version of the same check; it returns false for a missing subtree, an
        /// unknown path, a different mode or a count mismatch.
        /// </summary>
        internal static bool ParticleScalingMatches(NativeVfxInstance visual)
        {
            Transform instance = visual.transform.Find("NativeVisual");
            if (!instance) return false;
            var expected = SourceParticleModes(visual.Address);
            int count = 0;
            foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemScalingMode mode;
                if (!expected.TryGetValue(ParticlePath(instance, particle.transform), out mode) || particle.main.scalingMode != mode) return false;
                count++;
            }
            return count == expected.Count;
        }
        /// <summary>
        /// Lists each particle as "path:expected/actual", joined by commas. It expects the subtree
        /// and every path to be present.
        /// </summary>
        internal static string ParticleScalingDescription(NativeVfxInstance visual)
        {
            Transform instance = visual.transform.Find("NativeVisual");
            var expected = SourceParticleModes(visual.Address);
            List<string> values = new List<string>();
            foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                string path = ParticlePath(instance, particle.transform);
                values.Add(path + ":" + expected[path] + "/" + particle.main.scalingMode);
            }
            return String.Join(",", values.ToArray());
        }
    }
}
