/*
 * Runs in-game checks for the Sjorn hero, for skill icons and for VFX previews, and records each
 * result through Check. It writes PNG captures, mesh, skin-matrix, bone-weight and JSON files
 * under the BepInEx root. The coroutines spawn bodies, wait on timers, and step nested check
 * enumerators by hand so that their waits pass through to Unity. SjornModelChecks queues the
 * display capture as a closure on captures and destroys the display two frames later.
 * CaptureSjornRoot derives its skin matrices and exported geometry from a single baked posed mesh
 * plus the rest mesh.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// With brew set, the target is the controller's private aura object, which counts only
        /// while BrewActive. Otherwise the target is the given expected visual or, unless
        /// requireExpected forbids it, the first live impact visual that has a visible renderer.
        /// The method checks that visibility, renders the target through a temporary camera and
        /// light, and writes pantheon-&lt;label&gt;.png.
        /// </summary>
        private void CaptureSjornEffect(CharacterBody owner, string label, bool brew, Sjorn.SjornImpactVisual expected = null, bool requireExpected = false)
        {
            GameObject effect = null;
            if (brew)
            {
                var controller = owner.GetComponent<Sjorn.SjornController>();
                // The lookup depends on the private field name "aura"; renaming that field in
                // SjornController breaks this reflection.
                effect = typeof(Sjorn.SjornController).GetField("aura", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .GetValue(controller) as GameObject;
                if (!controller.BrewActive) effect = null;
            }
            else
            {
                // expected is tested through Unity's object bool, so a destroyed visual counts as
                // absent and the search runs, unless requireExpected yields null.
                Sjorn.SjornImpactVisual selected = expected
                    ? expected
                    : (requireExpected ? null : Sjorn.SjornImpactVisual.Active.FirstOrDefault(v => v
                        && v.gameObject.activeInHierarchy
                        && v.GetComponentsInChildren<Renderer>().Any(r => r.enabled && !r.forceRenderingOff)));
                if (selected) effect = selected.gameObject;
            }
            // Only renderers that are enabled and not forced off count; with no effect the count
            // is 0 and the check fails.
            var renderers = effect && effect ? effect.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !r.forceRenderingOff) : 0;
            Check(effect && effect.activeInHierarchy && renderers > 0,
                "Sjorn: actual active rendered visual for " + label + " (instance=" + (effect ? effect.name : "none") + ", renderers=" + renderers + ")");
            var cameraObject = new GameObject("SjornEffectCamera");
            var effectCamera = cameraObject.AddComponent<Camera>();
            var lightObject = new GameObject("SjornEffectLamp");
            var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 1.5f;
            lightObject.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
            // The render target and the readback texture share the 1200x900 size, so ReadPixels
            // copies the whole frame.
            var target = new RenderTexture(1200, 900, 24);
            var image = new Texture2D(1200, 900, TextureFormat.RGB24, false);
            // ReadPixels reads from RenderTexture.active, so the caller's active target is saved
            // here and restored in finally.
            var previous = RenderTexture.active;
            try
            {
                var focus = owner.footPosition + Vector3.up * 1f;
                effectCamera.renderingPath = RenderingPath.DeferredShading; effectCamera.transform.position = focus + new Vector3(16f, 13f, -19f);
                // Vertical FOV is set so that 13 units above and below the focus fill the frame:
                // offset (16,13,-19) gives distance √786≈28.04, atan(13/28.04)≈24.9°, so
                // FOV≈49.7°.
                effectCamera.transform.LookAt(focus); effectCamera.fieldOfView = 2f * Mathf.Rad2Deg * Mathf.Atan(13f / Vector3.Distance(effectCamera.transform.position, focus));
                effectCamera.nearClipPlane = .1f; effectCamera.farClipPlane = 150f; effectCamera.clearFlags = CameraClearFlags.SolidColor;
                effectCamera.backgroundColor = new Color(.055f, .065f, .09f); effectCamera.targetTexture = target; effectCamera.Render();
                RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 1200, 900), 0, 0); image.Apply();
                // The file is named only by label, so a repeated label overwrites the earlier
                // capture.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "pantheon-" + label + ".png"), image.EncodeToPNG());
            }
            finally { RenderTexture.active = previous; Destroy(cameraObject); Destroy(lightObject); Destroy(target); Destroy(image); }
        }
        /// <summary>
        /// Checks the rig and renderer setup, suppression of the legacy renderers and foot
        /// grounding on the live body. It then spawns the selection display prefab and queues its
        /// capture.
        /// </summary>
        private IEnumerator SjornModelChecks(CharacterBody owner)
        {
            var root = owner.modelLocator.modelTransform.gameObject;
            var id = root.GetComponent<Sjorn.SjornModelIdentity>();
            Check(id && id.Bones.Length == 22 && id.BodyRenderer && id.AxeRenderer && id.BottleRenderer, "Sjorn: independent22-bone source rig and all three original renderers");
            Check(id && id.LegacyRenderers.All(r => !r || r.forceRenderingOff), "Sjorn: native Mercenary mesh fully suppressed");
            Check(root.GetComponent<CharacterModel>().baseRendererInfos.Length == 3, "Sjorn: all source renderer slots registered for native skins");
            // Baking yields the skinned pose; indices are drawn from triangles, so vertices that
            // no triangle uses cannot set the lowest point.
            var posed = new Mesh(); id.BodyRenderer.BakeMesh(posed);
            float lowestVisible = id.BodyRenderer.sharedMesh.triangles.Distinct().Min(i => id.BodyRenderer.transform.TransformPoint(posed.vertices[i]).y);
            Destroy(posed);
            // The ray starts 1.5 units above the feet and travels 4, so it finds only floor
            // between 1.5 above and 2.5 below the feet. It hits world geometry only and ignores
            // triggers.
            bool grounded = Physics.Raycast(owner.footPosition + Vector3.up * 1.5f, Vector3.down, out var ground, 4f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            Check(grounded && Mathf.Abs(owner.footPosition.y - ground.point.y) < 0.18f, "Sjorn: actual body feet rest on native terrain");
            // The boot gap must lie in (-0.1, 0.15): a boot 0.05 above the floor passes, 0.2 above
            // fails. When nothing is hit, ground stays default and the logged gap is measured from
            // y=0.
            Check(grounded && lowestVisible - ground.point.y > -0.1f && lowestVisible - ground.point.y < 0.15f, "Sjorn: lowest original support boot meets native floor, gap=" + (lowestVisible - ground.point.y).ToString("F3"));
            // The display spawns 25 units to the side so it does not overlap the live body.
            var display = UnityEngine.Object.Instantiate(Sjorn.Content.Survivor.displayPrefab, owner.transform.position + Vector3.right * 25f, Quaternion.identity);
            try
            {
                yield return new WaitForSeconds(.3f);
                var displayRoot = display.GetComponentInChildren<Sjorn.SjornModelIdentity>().gameObject;
                // Owner is passed as null, so the capture records no action state and its phase
                // check passes.
                captures.Enqueue(() => CaptureSjornRoot(displayRoot, null, "sjorn-selection"));
                // Two frames pass before finally destroys the display that the queued closure
                // references.
                yield return null; yield return null;
            }
            finally { UnityEngine.Object.Destroy(display); }
        }
        private void CaptureSjornPose(CharacterBody owner, string label)
        {
            CaptureSjornRoot(owner.modelLocator.modelTransform.gameObject, owner, label);
        }
        /// <summary>
        /// Exports one model pose: rest and posed meshes, per-bone skin matrices, bone weights, axe
        /// and bottle meshes, JSON metadata and an image. When the label contains "-skill-", it
        /// also checks that the live action state matches the phase the label names.
        /// </summary>
        private void CaptureSjornRoot(GameObject root, CharacterBody owner, string label)
        {
            var id = root.GetComponent<Sjorn.SjornModelIdentity>();
            if (!id) { Check(false, "Sjorn: missing native model " + label); return; }
            CaptureRetarget(root, "sjorn", label);
            // The cast uses Unity's null check; a null owner leaves machines and state null.
            var machines = (bool)owner ? owner.GetComponents<EntityStateMachine>() : null;
            // When several state machines run SjornState, the last one in component order is used.
            var state = machines == null ? null : machines.Select(m => m.state).OfType<Sjorn.SjornState>().LastOrDefault();
            bool phaseOk = true;
            if (label.Contains("-skill-"))
            {
                // The third dash-separated token is the skill id: "sjorn-skill-2-contact" gives 2.
                // A non-numeric token there makes int.Parse throw.
                int expected = int.Parse(label.Split('-')[2]);
                phaseOk = state != null && state.SkillId == expected;
                // Windup needs progress below max(0.2, contact fraction). Contact needs progress
                // within 0.16 of the contact fraction, or of 0.2 when ActionKind is 3: with
                // fraction 0.45, progress 0.55 passes. Recovery needs [0.78, 1). Any other suffix
                // passes once the skill id matches.
                if (phaseOk)
                    phaseOk = label.EndsWith("windup") ? state.Progress < Mathf.Max(0.2f, state.ContactFraction) : label.EndsWith("contact") ? Mathf.Abs(state.Progress - (state.ActionKind == 3 ? 0.2f : state.ContactFraction)) < 0.16f : label.EndsWith("recovery") ? state.Progress >= 0.78f && state.Progress < 1f : true;
                Check(phaseOk, "Sjorn: actual action state/phase " + label);
            }
            var model = root.GetComponent<CharacterModel>();
            model.visibility = (VisibilityLevel)5;
            refreshCaptureMaterials?.Invoke(model, null);
            var body = id.BodyRenderer;
            var rest = body.sharedMesh;
            var posed = new Mesh();
            body.BakeMesh(posed);
            var basePath = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "pantheon-" + label);
            WriteModelMesh(basePath + ".rest.mesh", rest);
            WriteModelMesh(basePath + ".posed.mesh", posed);
            using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(basePath + ".skin")))
            {
                writer.Write(body.bones.Length);
                for (int i = 0; i < body.bones.Length; i++)
                {
                    // Bindpose, then bone to world, then world to renderer-local puts each matrix
                    // in the same space as the baked vertices. Bones and bindposes are indexed
                    // together, so their order must match.
                    var matrix = body.transform.worldToLocalMatrix * body.bones[i].localToWorldMatrix * rest.bindposes[i];
                    // Each matrix is written as 16 floats, row by row, after the leading bone
                    // count.
                    for (int row = 0; row < 4; row++)
                        for (int column = 0; column < 4; column++)
                            writer.Write(matrix[row, column]);
                }
            }
            using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(basePath + ".used.weights")))
            {
                // Layout: a four-byte header, the vertex count, then four int bone indices and
                // four float weights per vertex.
                writer.Write(new byte[] { (byte)'H', (byte)'W', (byte)'0', (byte)'1' });
                writer.Write(rest.vertexCount);
                foreach (BoneWeight weight in rest.boneWeights)
                {
                    writer.Write(weight.boneIndex0); writer.Write(weight.boneIndex1); writer.Write(weight.boneIndex2); writer.Write(weight.boneIndex3);
                    writer.Write(weight.weight0); writer.Write(weight.weight1); writer.Write(weight.weight2); writer.Write(weight.weight3);
                }
            }
            // Axe and bottle are baked separately, written beside the body files and destroyed at
            // once.
            foreach (var asset in new[] { new { Key = "axe", Renderer = id.AxeRenderer }, new { Key = "bottle", Renderer = id.BottleRenderer } })
            {
                var mesh = new Mesh();
                asset.Renderer.BakeMesh(mesh);
                WriteModelMesh(basePath + "." + asset.Key + ".mesh", mesh);
                UnityEngine.Object.Destroy(mesh);
            }
            // With no action state, skillId is -1, the numeric fields are 0 and motionState is
            // "LocomotionOrSelection".
            var metadata = new Validation.SjornMotionMetadata { label = label, capturedAtUtc = DateTime.UtcNow.ToString("o"), pluginVersion = "0.6.1", bones = id.BoneNames, rendererWorldScale = body.transform.lossyScale, skillId = state != null ? state.SkillId : -1, actionKind = state?.ActionKind ?? 0, variant = state?.Variant ?? 0, progress = state?.Progress ?? 0f, contactFraction = state?.ContactFraction ?? 0f, motionState = state?.GetType().FullName ?? "LocomotionOrSelection", phaseMatches = phaseOk, isDisplay = id.IsDisplay, bottleMouthDistance = Vector3.Distance(id.Mouth.position, id.BottleMouth.position) };
            System.IO.File.WriteAllText(basePath + ".skin.json", JsonUtility.ToJson(metadata, true));
            Check(posed.vertices.All(v => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z)), "Sjorn: finite native mesh " + label);
            // The mouth-distance check applies only to ActionKind 2 at contact, and needs a world
            // distance under 0.12.
            if (state?.ActionKind == 2 && label.EndsWith("contact")) Check(metadata.bottleMouthDistance < 0.12f, "Sjorn: original bottle reaches mouth " + label + " distance=" + metadata.bottleMouthDistance.ToString("F3"));
            // The image uses the posed mesh, so posed must be destroyed only after this call.
            CaptureLegacyImage(root, body, posed, basePath + ".png");
            UnityEngine.Object.Destroy(posed);
        }
        /// <summary>
        /// Gathers hero bodies and legacy bodies, then, for every variant in the four skill slots,
        /// requires a 128x128 Texture2D icon and exports it. Add throws if a legacy key repeats a
        /// hero key.
        /// </summary>
        private void CheckSkillIcons()
        {
            var all = KitCatalog.Heroes.ToDictionary(h => h.Key, h => Content.Bodies[h.Id]);
            foreach (var kvp in LegacyModules.Bodies) all.Add(kvp.Key, kvp.Value);
            var records = new List<SkillIconRecord>();
            var unique = new HashSet<Texture>();
            foreach (var kvp in all)
            {
                var skills = BodyCatalog.FindBodyPrefab(kvp.Value.name).GetComponent<SkillLocator>();
                var slots = new[] { skills.primary, skills.secondary, skills.utility, skills.special };
                for (int slot = 0; slot < slots.Length; slot++)
                    for (int variant = 0; variant < slots[slot].skillFamily.variants.Length; variant++)
                    {
                        var p = slots[slot].skillFamily.variants[variant].skillDef;
                        // An icon backed by a texture that is not a Texture2D gives null here and
                        // fails the check.
                        var texture = p.icon ? p.icon.texture as Texture2D : null;
                        string id = kvp.Key + "-" + slot + "-" + variant;
                        bool ok = texture && texture.width == 128 && texture.height == 128;
                        Check(ok, id + ": native loadout has a128px illustrated skill icon");
                        if (ok)
                        {
                            var path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "pantheon-skill-icon-" + id + ".png");
                            System.IO.File.WriteAllBytes(path, texture.EncodeToPNG()); unique.Add(texture);
                            records.Add(new SkillIconRecord { id = id, hero = kvp.Key, slot = slot, variant = variant, name = Language.GetString(p.skillNameToken), textureName = texture.name, width = texture.width, height = texture.height });
                        }
                    }
            }
            // unique holds texture references, so two variants sharing one texture make 119
            // records but 118 unique, and the check fails.
            Check(records.Count == 119 && unique.Count == 119 && records.Select(r => r.id).Distinct().Count() == 119, "All119 skill variants have separate native icon assignments");
            System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "skill-icon-validation.json"), JsonUtility.ToJson(new SkillIconReport { skills = records.ToArray(), capturedAtUtc = DateTime.UtcNow.ToString("o") }, true));
        }
        /// <summary>
        /// In batch mode only, hooks the sound-bank doneLoading getter to return true without
        /// calling the original, and clears the cached end-of-frame wait. The hook stays referenced
        /// by batchAudioWait.
        /// </summary>
        private static void ConfigureBackgroundValidation()
        {
            if (!Application.isBatchMode) return;
            batchAudioWait = new MonoMod.RuntimeDetour.Hook(typeof(RoR2.WwiseUtils.SoundbankLoader).GetProperty("doneLoading").GetGetMethod(), (Func<Func<bool>, bool>)((orig) => true));
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            Plugin.Log.LogInfo("HARNESS windowless validation: native audio-loading wait bypassed; sound is not tested.");
        }
        /// <summary>
        /// For each hero, spawns an invincible player and a frozen Mercenary target 5 units ahead,
        /// waits 2 s and runs the feedback and VFX family checks, then removes both and waits 0.5
        /// s. Legacy bodies get only presentation checks. The last check reads the failures count,
        /// which includes failures from earlier checks.
        /// </summary>
        private IEnumerator VfxPreviewChecks(Vector3 origin)
        {
            foreach (var hero in KitCatalog.Heroes)
            {
                var master = Spawn(Content.Bodies[hero.Id], origin, TeamIndex.Player);
                var owner = master.GetBody();
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                var enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 5f, TeamIndex.Monster);
                // Stats are recalculated before health is set, so Networkhealth takes the new
                // maximum of 1,000,000 with no regen.
                var enemy = enemyMaster.GetBody(); enemy.baseMaxHealth = 1000000f; enemy.baseRegen = enemy.levelRegen = 0f; enemy.RecalculateStats(); enemy.healthComponent.Networkhealth = enemy.maxHealth;
                Freeze(enemy);
                yield return new WaitForSeconds(2f);
                var feedback = PresentationFeedbackChecks(owner, enemy, hero);
                while (feedback.MoveNext()) yield return feedback.Current;
                var families = NativeVfxFamilyChecks(owner, enemy, hero);
                while (families.MoveNext()) yield return families.Current;
                // Bodies are destroyed before their masters are removed from the network.
                master.DestroyBody(); enemyMaster.DestroyBody(); NetworkServer.Destroy(master.gameObject); NetworkServer.Destroy(enemyMaster.gameObject);
                yield return new WaitForSeconds(.5f);
            }
            foreach (var entry in LegacyModules.Bodies)
            {
                var enemyMaster = Spawn(entry.Value, origin, TeamIndex.Player);
                var enemy = enemyMaster.GetBody();
                enemy.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                yield return new WaitForSeconds(2f);
                var families = LegacyPresentationChecks(enemy, entry.Key);
                while (families.MoveNext()) yield return families.Current;
                enemyMaster.DestroyBody();
                NetworkServer.Destroy(enemyMaster.gameObject);
                yield return new WaitForSeconds(.5f);
            }
            Check(failures == 0, "Native VFX preview suite completed (not full release validation)");
        }
    }
}
