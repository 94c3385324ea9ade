/*
 * Runs in-game checks and captures for supplied hero models. ModelChecks is a coroutine that
 * checks the loaded mesh against its gzip resource, then drives the body through idle, selection
 * display, moving and jump states. It queues CaptureModel or CaptureIdentity calls onto captures
 * at each state. Those calls render the posed mesh alone into a PNG and check its baked pose.
 * CaptureMaterialPair renders a body's polish-registered renderers twice, once with original and
 * once with polished materials, then WriteMaterialReport rewrites a JSON report from
 * MaterialPolish entries and the accumulated materialCaptures. Both capture methods hide every
 * other renderer and scene light, and restore them in finally.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenlelin.Pantheon {
    internal sealed partial class Validation : MonoBehaviour {
        /// <summary>
        /// Renders the owner's renderers whose default material is registered in MaterialPolish,
        /// first with the original and then with the polished material. It writes one PNG per
        /// variant under the BepInEx root and appends one MaterialCapture per variant.
        /// </summary>
        void CaptureMaterialPair(CharacterBody owner, string key) {
            var model = owner.modelLocator.modelTransform;
            var characterModel = model.GetComponent<CharacterModel>();
            var originalInfos = characterModel.baseRendererInfos;
            var originalVisibility = characterModel.visibility;
            // Where(r => r) drops null or destroyed renderers, and Distinct stops a renderer
            // listed by several infos from being counted twice.
            var own = originalInfos.Where(i => MaterialPolish.Find(i.defaultMaterial) != null).Select(i => i.renderer).Where(r => r).Distinct().ToArray();
            Check(own.Length > 0, key + ": material comparison has actual owned body renderers");
            if (own.Length == 0) return;
            // others holds only renderers that are enabled now, so re-enabling all of them in
            // finally returns each to its earlier state.
            var others = FindObjectsOfType<Renderer>().Where(r => r.enabled && !own.Contains(r)).ToArray();
            var scene = FindObjectsOfType<Light>().Where(l => l.enabled).ToArray();
            var enabled = own.Select(r => r.enabled).ToArray();
            var forced = own.Select(r => r.forceRenderingOff).ToArray();
            var layers = own.Select(r => r.gameObject.layer).ToArray();
            // blocked covers every non-owned renderer, including disabled ones, and its saved
            // forceRenderingOff values are written back individually in finally.
            var blocked = FindObjectsOfType<Renderer>().Where(r => !own.Contains(r)).ToArray();
            var blockedForced = blocked.Select(r => r.forceRenderingOff).ToArray();
            var cameraObject = new GameObject("PantheonMaterialComparisonCamera");
            var camera = cameraObject.AddComponent<Camera>();
            var colour = new RenderTexture(512, 512, 24);
            var image = new Texture2D(512, 512, TextureFormat.RGBA32, false);
            var oldTarget = RenderTexture.active;
            var lights = new GameObject[2];
            try {
                foreach (var r in others) r.enabled = false;
                foreach (var r in blocked) r.forceRenderingOff = true;
                foreach (var l in scene) l.enabled = false;
                // Cull the supplied visual mesh while preserving original Model/Bloom hierarchy.
                foreach (var r in own) r.gameObject.layer = 31;
                // int.MinValue has only bit 31 set, so this camera draws only layer 31, which
                // holds just the owned renderers.
                camera.cullingMask = int.MinValue;
                // The corePosition seed is replaced by the first renderer's bounds while first is
                // true, so the core position never widens the box.
                Bounds bounds = new Bounds(owner.corePosition, Vector3.zero);
                bool first = true;
                foreach (var renderer in own) {
                    // Skinned meshes are baked so the box follows the current pose rather than the
                    // bind pose. Baked vertices are local to the renderer, so TransformPoint moves
                    // each one into world space before it is encapsulated.
                    if (renderer is SkinnedMeshRenderer skinned) {
                        Mesh posed = new Mesh();
                        skinned.BakeMesh(posed);
                        foreach (Vector3 vertex in posed.vertices) {
                            Vector3 world = renderer.transform.TransformPoint(vertex);
                            if (first) { bounds = new Bounds(world, Vector3.zero); first = false; }
                            else bounds.Encapsulate(world);
                        }
                        UnityEngine.Object.Destroy(posed);
                    } else if (first) { bounds = renderer.bounds; first = false; }
                    else bounds.Encapsulate(renderer.bounds);
                }
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.orthographic = false;
                // The camera sits 8 units along the model's forward, 3 to its right and 1.5 up
                // from the box centre. With unit axes that is about 8.68 units away.
                camera.transform.position = bounds.center + model.forward * 8 + model.right * 3 + Vector3.up * 1.5f;
                camera.transform.LookAt(bounds.center);
                // 114.59156 is 360/π, so this is 2·atan(half-extent/distance) in degrees. Example:
                // a largest side of 2 gives a half-extent of 1.2, and atan(1.2/8.68) ≈ 0.1375 rad,
                // giving a field of view of about 15.8°.
                camera.fieldOfView = 114.59156f * Mathf.Atan(Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) * .6f / Vector3.Distance(camera.transform.position, bounds.center));
                camera.nearClipPlane = .1f; camera.farClipPlane = 100; camera.backgroundColor = new Color(.055f, .065f, .09f); camera.clearFlags = CameraClearFlags.SolidColor;
                camera.targetTexture = colour;
                for (int k = 0; k < 2; k++) {
                    lights[k] = new GameObject("PantheonMaterialComparisonLight");
                    // Two directional lights replace the disabled scene lights: a 1.6 key and a
                    // 0.7 fill from the opposite side, the same rig CaptureIdentity uses.
                    var light = lights[k].AddComponent<Light>(); light.type = LightType.Directional; light.intensity = k == 0 ? 1.6f : .7f;
                    light.transform.rotation = Quaternion.Euler(k == 0 ? 45 : 25, k == 0 ? -35 : 145, 0);
                }
                // Original is rendered first and polished second. Each pass builds a new info
                // array in which only polish-registered materials are swapped, so other entries
                // keep their defaults.
                foreach (var polished in new[] { false, true }) {
                    var modified = originalInfos.ToArray();
                    for (int k = 0; k < modified.Length; k++) {
                        var entry = MaterialPolish.Find(modified[k].defaultMaterial);
                        if (entry != null) modified[k].defaultMaterial = polished ? entry.Polished : entry.Original;
                    }
                    characterModel.baseRendererInfos = modified;
                    // Visibility is forced to Visible before the refresh invoke, and renderers are
                    // then forced on again in case the refresh changed enabled or
                    // forceRenderingOff.
                    characterModel.visibility = VisibilityLevel.Visible;
                    refreshCaptureMaterials?.Invoke(characterModel, null);
                    foreach (var r in own) { r.enabled = true; r.forceRenderingOff = false; }
                    // Passes only if each owned renderer's shared _MainTex is the same texture as
                    // its info's swapped defaultMaterial, which shows the swap reached the
                    // renderer.
                    bool nativeArray = modified.Where(i => own.Contains(i.renderer)).All(i => i.renderer.sharedMaterial.GetTexture("_MainTex") == i.defaultMaterial.GetTexture("_MainTex"));
                    Check(nativeArray, key + ": native " + (polished ? "polished" : "original") + " comparison uses expected renderer atlases");
                    // ReadPixels reads from RenderTexture.active, so colour must be made active
                    // first. Apply uploads the pixels before EncodeToPNG.
                    camera.Render(); RenderTexture.active = colour; image.ReadPixels(new Rect(0, 0, 512, 512), 0, 0); image.Apply();
                    string variant = polished ? "polished" : "original";
                    File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-material-" + key + "-" + variant + ".png"), image.EncodeToPNG());
                    materialCaptures.Add(new MaterialCapture { hero = key, variant = variant, capturedAtUtc = DateTime.UtcNow.ToString("o"), textures = own.Select(r => r.sharedMaterial.GetTexture("_MainTex").name).ToArray(), cameraPosition = camera.transform.position, boundsCenter = bounds.center, boundsSize = bounds.size });
                }
                // The report is rewritten after every pair, so the file always holds all captures
                // taken so far.
                WriteMaterialReport();
            } finally {
                // Infos are restored and refreshed under Visible, and only then is the saved
                // visibility put back, matching the order used during capture.
                characterModel.baseRendererInfos = originalInfos; characterModel.visibility = VisibilityLevel.Visible; refreshCaptureMaterials?.Invoke(characterModel, null); characterModel.visibility = originalVisibility;
                for (int k = 0; k < own.Length; k++) { own[k].enabled = enabled[k]; own[k].forceRenderingOff = forced[k]; own[k].gameObject.layer = layers[k]; }
                // The if (blocked[k]) and if (r) tests skip objects destroyed during the capture.
                for (int k = 0; k < blocked.Length; k++) if (blocked[k]) blocked[k].forceRenderingOff = blockedForced[k];
                foreach (var r in others) if (r) r.enabled = true;
                foreach (var l in scene) if (l) l.enabled = true;
                RenderTexture.active = oldTarget; foreach (var light in lights) if (light) UnityEngine.Object.Destroy(light); UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(colour); UnityEngine.Object.Destroy(image);
            }
        }

        /// <summary>
        /// Builds one provenance record per MaterialPolish entry. derived is true when the source
        /// and derived textures differ. estimatedTextureBytes is taken from MaterialPolish.
        /// </summary>
        void WriteMaterialReport() {
            var provenance = MaterialPolish.Entries.Select(e => new MaterialProvenance {
                hero = e.Hero, material = e.Original.name, sourceTexture = e.Source.name, derivedTexture = e.Derived.name,
                sourceHash = e.SourceHash, derivedHash = e.DerivedHash, shadowBefore = e.ShadowBefore, shadowAfter = e.ShadowAfter,
                maximumBrightChange = e.MaximumBrightChange, alphaPreserved = e.AlphaPreserved, derived = e.Source != e.Derived,
                width = e.Width, height = e.Height
            }).ToArray();
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "material-polish-validation.json"), JsonUtility.ToJson(new MaterialReport { entries = provenance, captures = materialCaptures.ToArray(), estimatedTextureBytes = MaterialPolish.EstimatedTextureBytes }, true));
        }

        /// <summary>
        /// Coroutine that stops early only when the identity or its renderer is missing. A key
        /// mismatch fails its Check but the steps still run. The steps are bone and mesh checks, a
        /// grounded idle capture, a selection display capture, moving and jump captures, and then a
        /// teleport back to the start.
        /// </summary>
        IEnumerator ModelChecks(CharacterBody owner, HeroSpec hero) {
            var actor = owner.modelLocator.modelTransform.gameObject;
            var id = actor.GetComponent<ModelIdentity>();
            Check(id && id.Renderer && id.Key == hero.Key, hero.Name + ": supplied authored model attached");
            if (!id || !id.Renderer) yield break;
            int boneCount;
            // Skips the first 8 bytes of the decompressed resource and reads the next Int32 as the
            // bone count that the loaded bones must equal.
            using (var stream = Models.Resource(hero.Key, "model.mesh.gz")) using (var gz = new GZipStream(stream, CompressionMode.Decompress)) using (var reader = new BinaryReader(gz)) { reader.ReadBytes(8); boneCount = reader.ReadInt32(); }
            // Besides matching the resource, the model needs at least 20 bones and more than 1000
            // vertices.
            Check(id.Bones.Length == boneCount && id.Bones.Length >= 20 && id.Renderer.sharedMesh.vertexCount > 1000, hero.Name + ": authored source bone and mesh counts loaded");
            // Each vertex's four weights must sum to 1 within 0.001. For example, 0.6+0.3+0.1+0
            // passes, while 0.6+0.3 alone does not.
            Check(id.Renderer.sharedMesh.boneWeights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1) < .001f), hero.Name + ": all skin weights normalized");
            Check(id.Names.Contains("hand.r") && id.Names.Contains("hand.l") && id.Names.Contains("wing.r") && id.Names.Contains("wing.l"), hero.Name + ": hands and independent wing bones available");
            // Any component whose type name is InverseKinematics must be disabled, including ones
            // on inactive children.
            Check(actor.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Name == "InverseKinematics").All(c => !c.enabled), hero.Name + ": native two-hand IK cannot distort source grip");
            // Passes only with exactly four skins and a non-null first skin.
            var native = actor.GetComponent<ModelSkinController>(); Check(native && native.skins.Length == 4 && native.skins[0], hero.Name + ": native default skin and three ending rewards registered");
            // Waits at most 3 seconds for grounding. If the body never lands, the ground check in
            // the queued idle capture fails.
            float deadline = Time.time + 3;
            while (owner.characterMotor && !owner.characterMotor.isGrounded && Time.time < deadline) yield return null;
            // Captures are queued rather than run inline, and the two single-frame yields after
            // each enqueue come before the next state change.
            captures.Enqueue(() => { CheckModelGround(owner, id); CaptureModel(owner, hero.Key + "-idle"); });
            yield return null; yield return null;
            // The display clone is placed 25 units to the right, presumably to keep it apart from
            // the body, and is given half a second to settle before it is inspected.
            var display = UnityEngine.Object.Instantiate(Content.Survivors[hero.Id].displayPrefab, owner.transform.position + Vector3.right * 25, Quaternion.identity);
            yield return new WaitForSeconds(.5f);
            var displayId = display.GetComponentInChildren<ModelIdentity>();
            Check(displayId && displayId.Renderer.sharedMesh == id.Renderer.sharedMesh && displayId.GetComponent<ModelMotion>().Display, hero.Name + ": selection uses exact source mesh and authored presentation");
            Check(display.GetComponentsInChildren<Collider>(true).Length == 0, hero.Name + ": selection clone has no gameplay colliders");
            captures.Enqueue(() => CaptureIdentity(displayId, hero.Key + "-selection"));
            yield return null; yield return null; UnityEngine.Object.Destroy(display);
            // footPosition is saved before moving so the teleport at the end returns the body
            // there. Forward input is held for 0.35 s before the moving capture and cleared
            // afterwards.
            var position = owner.footPosition; owner.inputBank.moveVector = Vector3.forward; yield return new WaitForSeconds(.35f); captures.Enqueue(() => CaptureModel(owner, hero.Key + "-moving")); yield return null; yield return null; owner.inputBank.moveVector = Vector3.zero;
            // The jump is held 0.2 s and airborne state is checked inside the queued action at
            // capture time. The body then gets 0.7 s to land before being teleported back.
            owner.inputBank.jump.PushState(true); yield return new WaitForSeconds(.2f); captures.Enqueue(() => { Check(owner.characterMotor && !owner.characterMotor.isGrounded, hero.Name + ": actual airborne pose sampled"); CaptureModel(owner, hero.Key + "-jump"); }); yield return null; yield return null; owner.inputBank.jump.PushState(false); yield return new WaitForSeconds(.7f); TeleportHelper.TeleportBody(owner, position); yield return new WaitForSeconds(.2f);
        }

        // Lowest weighted support for each discovered foot joint. The native body must
        // use the lower supporting point.
        void CheckModelGround(CharacterBody owner, ModelIdentity id) {
            // Bone weights are indexed by vertex, so the baked vertex i pairs with the shared
            // mesh's weight i.
            Mesh posed = new Mesh(); id.Renderer.BakeMesh(posed); Vector3[] vertices = posed.vertices; BoneWeight[] weights = id.Renderer.sharedMesh.boneWeights;
            int right = Array.IndexOf(id.Names, "foot.r"), left = Array.IndexOf(id.Names, "foot.l"); float rightY = Mathf.Infinity, leftY = Mathf.Infinity;
            Vector3 rightSupport = Vector3.zero, leftSupport = Vector3.zero;
            // A vertex counts for a foot only when that foot bone carries more than half its
            // weight, and the lowest such world-space vertex becomes that foot's support. If none
            // qualifies, Y stays Infinity and the check fails.
            for (int i = 0; i < vertices.Length; i++) { BoneWeight w = weights[i]; float Weight(int b) => (w.boneIndex0 == b ? w.weight0 : 0) + (w.boneIndex1 == b ? w.weight1 : 0) + (w.boneIndex2 == b ? w.weight2 : 0) + (w.boneIndex3 == b ? w.weight3 : 0); Vector3 v = id.Renderer.transform.TransformPoint(vertices[i]); if (Weight(right) > .5f && v.y < rightY) { rightY = v.y; rightSupport = v; } if (Weight(left) > .5f && v.y < leftY) { leftY = v.y; leftSupport = v; } }
            // The ray starts 3 units above the support point and runs 8 units, so it finds world
            // ground up to 5 units below the foot and ignores triggers.
            UnityEngine.Object.Destroy(posed); Vector3 rightTop = rightSupport + Vector3.up * 3; Vector3 rightDown = Vector3.down; float rightDistance = 8; LayerIndex world = LayerIndex.world; bool hitRight = Physics.Raycast(rightTop, rightDown, out RaycastHit right_hit, rightDistance, world.mask, QueryTriggerInteraction.Ignore);
            Vector3 leftTop = leftSupport + Vector3.up * 3; Vector3 leftDown = Vector3.down; float leftDistance = 8; world = LayerIndex.world; bool hitLeft = Physics.Raycast(leftTop, leftDown, out RaycastHit left_hit, leftDistance, world.mask, QueryTriggerInteraction.Ignore);
            // A missed ray leaves the hit point at its default, but hitRight and hitLeft already
            // fail the check in that case.
            float rightClearance = rightY - right_hit.point.y, leftClearance = leftY - left_hit.point.y;
            // The lower foot must sit between 0.1 below and 0.15 above the ground. Example:
            // support at y=10.05 over ground at y=10.00 gives 0.05, which passes, and the other
            // foot may be raised.
            Check(owner.characterMotor && owner.characterMotor.isGrounded && hitRight && hitLeft && Mathf.Min(rightClearance, leftClearance) >= -.1f && Mathf.Min(rightClearance, leftClearance) <= .15f, id.Key + ": actual support-ground foot clearance R=" + rightClearance.ToString("F3") + "m L=" + leftClearance.ToString("F3") + "m");
            // A separate ray from 2 units above the body must find ground within 0.1 of the native
            // footPosition.
            Vector3 actorTop = owner.transform.position + Vector3.up * 2; Vector3 actorDown = Vector3.down; float actorDistance = 8; world = LayerIndex.world; Check(Physics.Raycast(actorTop, actorDown, out RaycastHit actorHit, actorDistance, world.mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(owner.footPosition.y - actorHit.point.y) < .1f, id.Key + ": native foot matches physical support ground");
        }

        /// <summary>
        /// Records a failed Check instead of throwing when the body, locator or model transform is
        /// gone, which can happen by the time a queued capture runs.
        /// </summary>
        void CaptureModel(CharacterBody owner, string label) {
            if (!owner || !owner.modelLocator || !owner.modelLocator.modelTransform) { Check(false, "Missing capture actor " + label); return; }
            CaptureIdentity(owner.modelLocator.modelTransform.GetComponent<ModelIdentity>(), label);
        }

        /// <summary>
        /// Retargets and saves the baked skin before rendering, then isolates the renderer, renders
        /// 1000×1000 to pantheon-&lt;label&gt;.png, and checks that the pose is finite and of
        /// plausible height.
        /// </summary>
        void CaptureIdentity(ModelIdentity id, string label) {
            if (!id || !id.Renderer) { Check(false, "Missing supplied renderer " + label); return; }
            CaptureRetarget(id.gameObject, id.Key, label);
            // Visibility is forced to Visible and not restored in finally.
            var characterModel = id.GetComponent<CharacterModel>(); if (characterModel) { characterModel.visibility = VisibilityLevel.Visible; refreshCaptureMaterials?.Invoke(characterModel, null); }
            var actual = id.Renderer; Mesh posed = new Mesh(); actual.BakeMesh(posed); SaveModelSkin(id, label, posed);
            var own = actual;
            // Only renderers enabled now are collected, so setting them back to true in finally
            // restores them exactly.
            var others = FindObjectsOfType<Renderer>().Where(r => r.enabled && r != own).ToArray();
            var scene = FindObjectsOfType<Light>().Where(l => l.enabled).ToArray();
            bool enabled = own.enabled, forced = own.forceRenderingOff;
            var cameraObject = new GameObject("PantheonAuditCamera");
            var camera = cameraObject.AddComponent<Camera>();
            var lights = new GameObject[2];
            var colour = new RenderTexture(1000, 1000, 24);
            var image = new Texture2D(1000, 1000, TextureFormat.RGB24, false);
            var oldTarget = RenderTexture.active;
            try {
                foreach (var r in others) r.enabled = false;
                foreach (var l in scene) l.enabled = false;
                own.enabled = true; own.forceRenderingOff = false;
                // The pose centre is taken from the baked bounds and moved into world space, and
                // size is scaled by lossyScale to give world units.
                Vector3 index = actual.transform.TransformPoint(posed.bounds.center);
                Vector3 size = Vector3.Scale(posed.bounds.size, actual.transform.lossyScale);
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.orthographic = false;
                // The camera stays perspective. orthographicSize holds the half-extent that feeds
                // the field of view below, with a 1.6 floor so small poses are not over-zoomed.
                camera.orthographicSize = Mathf.Max(1.6f, Mathf.Max(size.y, Mathf.Max(size.x, size.z)) * .6f);
                camera.transform.position = index + id.transform.forward * 8 + id.transform.right * 3 + Vector3.up * 1.5f;
                camera.transform.LookAt(index);
                // The same 360/π form as the material capture. A half-extent of 1.6 at about 8.68
                // units gives roughly 20.9°.
                camera.fieldOfView = 114.59156f * Mathf.Atan(camera.orthographicSize / Vector3.Distance(camera.transform.position, index));
                camera.nearClipPlane = .1f; camera.farClipPlane = 100;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(.055f, .065f, .09f);
                camera.targetTexture = colour;
                // A neutral front/side key keeps detail without hiding races behind varying stage light.
                for (int k = 0; k < 2; k++) {
                    lights[k] = new GameObject("PantheonAuditLight");
                    var light = lights[k].AddComponent<Light>();
                    light.type = LightType.Directional;
                    light.intensity = k == 0 ? 1.6f : .7f;
                    light.transform.rotation = Quaternion.Euler(k == 0 ? 45 : 25, k == 0 ? -35 : 145, 0);
                }
                camera.Render();
                RenderTexture.active = colour; image.ReadPixels(new Rect(0, 0, 1000, 1000), 0, 0); image.Apply();
                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + ".png"), image.EncodeToPNG());
                // Every baked vertex must be free of NaN and infinity, and the pose must be taller
                // than 1.2 and shorter than 8 in local mesh units.
                Check(posed.vertices.All(v => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z)) && posed.bounds.size.y > 1.2f && posed.bounds.size.y < 8, "Finite actual supplied-model pose: " + label);
            } finally {
                foreach (var r in others) if (r) r.enabled = true;
                foreach (var l in scene) if (l) l.enabled = true;
                own.enabled = enabled; own.forceRenderingOff = forced;
                // Restores the earlier render target and destroys the temporary lights, camera,
                // textures and baked mesh, even when rendering threw.
                RenderTexture.active = oldTarget; foreach (var l in lights) if (l) UnityEngine.Object.Destroy(l); UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(colour); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(posed);
            }
        }
    }
}
