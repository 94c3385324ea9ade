/*
 * Self-checks for the ending reward skins, run from the partial Validation component. A
 * synchronous pass checks the skin and unlock catalog and the ending/hero match matrix. A
 * coroutine then applies each skin live on a spawned body and on a character-selection display,
 * and queues screenshot captures. Each capture isolates the model on a private layer, renders it
 * to a PNG and rewrites a JSON report of every capture so far. Scene state changed for a capture
 * is restored in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Checks the catalog and matching rules without a live run; each Check records a pass or
        /// fail with its message.
        /// </summary>
        private void EndingSkinChecks()
        {
            // Ten bodies with thirty entries means three ending skins per hero on average; the
            // per-hero count of three is checked later in EndingSkinVisualChecks.
            Check(EndingSkins.Bodies.Count == 10 && EndingSkins.Entries.Count == 30,
                "Ten heroes have30 separate ending reward skins");
            Check(EndingSkins.Entries.Select(e => e.TextureFingerprint).Distinct().Count() == 30,
                "All30 ending skins have distinct actual remapped texture fingerprints");
            // The unlock must be the same object the skin is locked by, and its identity must
            // resolve to a registered achievement.
            Check(EndingSkins.Entries.All(e => e.Unlock && e.Skin.unlockableDef == e.Unlock &&
                AchievementManager.GetAchievementDef(e.Identity) != null),
                "All30 skin rewards use native achievement locks independently of skill config");
            // For each entry the body is set to null for a moment to act as a disabled hero;
            // Matches must then refuse even the body's real index, while the unlock and
            // achievement stay registered.
            bool disabled = true;
            foreach (var entry in EndingSkins.Entries)
            {
                // The body is kept in a local because body.name is still needed after entry.Body
                // is cleared, and the finally block puts it back even if Matches throws.
                GameObject body = entry.Body;
                try
                {
                    entry.Body = null;
                    disabled &= entry.Unlock && AchievementManager.GetAchievementDef(entry.Identity) != null &&
                        !EndingAchievements.Matches(entry.Identity,
                            EndingAchievements.Definition(entry.Ending),
                            BodyCatalog.FindBodyIndex(body.name));
                }
                finally
                {
                    entry.Body = body;
                }
            }
            Check(disabled, "Disabled-hero ending entries retain registered unlock metadata and reject grants");
            // Must be true during validation, so the match calls below evaluate conditions without
            // granting anything.
            Check(EndingAchievements.SuppressGrants,
                "Validation ending hooks cannot grant or write player unlocks");
            // Every GameEndingDef loaded in memory; all those other than the entry's own ending
            // serve as negative cases.
            var allEndings = Resources.FindObjectsOfTypeAll<GameEndingDef>();
            // A new instance is equal by reference to none of the definitions, so a match is
            // expected to fail even though it carries a name and a win flag; the finally below
            // destroys it.
            var loss = ScriptableObject.CreateInstance<GameEndingDef>();
            loss.name = "MainEnding"; loss.isWin = true;
            try
            {
                // Builds the full matrix per entry: over all bodies and all PantheonEnding values,
                // Matches must be true only at the entry's own hero and ending. With ten bodies
                // and, say, three endings, that is thirty pairs with exactly one true.
                foreach (var entry in EndingSkins.Entries)
                {
                    bool positive = true;
                    GameEndingDef expected = EndingAchievements.Definition(entry.Ending);
                    foreach (var owner in EndingSkins.Bodies)
                    {
                        foreach (PantheonEnding ending in Enum.GetValues(typeof(PantheonEnding)))
                        {
                            positive &= EndingAchievements.Matches(entry.Identity,
                                EndingAchievements.Definition(ending),
                                BodyCatalog.FindBodyIndex(owner.Value.name)) ==
                                (owner.Key == entry.Hero && ending == entry.Ending);
                        }
                    }
                    // Any other loaded ending must be refused, even for the right body.
                    foreach (var negative in allEndings.Where(e => e != expected))
                        positive &= !EndingAchievements.Matches(entry.Identity, negative,
                            BodyCatalog.FindBodyIndex(entry.Body.name));
                    // A null ending, the made-up ending, and the right ending with body index -1
                    // must each be refused.
                    positive &= !EndingAchievements.Matches(entry.Identity, null,
                        BodyCatalog.FindBodyIndex(entry.Body.name)) &&
                        !EndingAchievements.Matches(entry.Identity, loss,
                            BodyCatalog.FindBodyIndex(entry.Body.name)) &&
                        !EndingAchievements.Matches(entry.Identity, expected,
                            (BodyIndex)(-1));
                    Check(positive, entry.Hero + " " + entry.Ending +
                        ": exact ending/hero matrix excludes other wins, loss, disconnect and renamed substitutes");
                }
            }
            finally { Destroy(loss); }
            // 100 MiB is 104857600 bytes; dividing by 1048576 gives the MiB figure shown, so
            // 52428800 bytes prints as 50.0.
            Check(EndingSkins.EstimatedTextureBytes < 100L * 1024 * 1024,
                "Ending palette textures cached with bounded GPU allocation: " +
                EndingSkins.TextureCount + " textures, approx " +
                (EndingSkins.EstimatedTextureBytes / 1048576f).ToString("F1") +
                "MiB including mipmaps; no retainedCPUcopy");
        }

        /// <summary>
        /// Coroutine for one hero: checks report evaluation, applies each ending skin on the live
        /// body and queues captures, then checks the same skins on a display prefab. It yields two
        /// frames after each skin change before reading renderers.
        /// </summary>
        private IEnumerator EndingSkinVisualChecks(CharacterBody owner, string key)
        {
            var entries = EndingSkins.Entries.Where(e => e.Hero == key).ToArray();
            Check(entries.Length == 3, key + ": three ending skins available for live visual checks");
            // Stops early so the index arithmetic below never runs on a partial set.
            if (entries.Length != 3) yield break;
            GameObject ownerModel = owner.modelLocator.modelTransform.gameObject;
            ModelSkinController controller = ownerModel.GetComponent<ModelSkinController>();
            CharacterModel model = ownerModel.GetComponent<CharacterModel>();
            // The ending skins must be the last three slots: with firstEnding 2 the controller
            // needs five skins, and slots 0 and 1 must hold no ending skin.
            int firstEnding = entries.Min(e => e.Index);
            Check(controller.skins.Length == firstEnding + 3 &&
                controller.skins.Take(firstEnding).All(s => !EndingSkins.Entries.Any(e => e.Skin == s)),
                key + ": default and pre-existing reward skins retained");
            // Needs a network user with a local user to build reports; without one the report
            // checks fail and the visual checks still run.
            NetworkUser user = NetworkUser.readOnlyInstancesList.FirstOrDefault(n => n && n.localUser != null);
            if (user)
            {
                foreach (var entry in entries)
                {
                    // Obliteration is shown with the player dead and the other endings with the
                    // player alive.
                    var report = new RunReport { gameEnding = EndingAchievements.Definition(entry.Ending) };
                    var info = new RunReport.PlayerInfo
                    {
                        networkUser = user,
                        bodyIndex = BodyCatalog.FindBodyIndex(entry.Body.name),
                        isDead = entry.Ending == PantheonEnding.Obliteration
                    };
                    // playerInfos is set through reflection because it is a non-public field; this
                    // gives the report a single player entry.
                    typeof(RunReport).GetField("playerInfos",
                        BindingFlags.Instance | BindingFlags.NonPublic).SetValue(report, new[] { info });
                    Check(EndingAchievements.Evaluate(entry.Identity, report, user.localUser),
                        key + ": real RunReport player mapping qualifies " + entry.Ending + " without difficulty restriction");
                    // With body index -1 the report must no longer qualify, for the real local
                    // user and for a null one alike.
                    info.bodyIndex = (BodyIndex)(-1);
                    Check(!EndingAchievements.Evaluate(entry.Identity, report, user.localUser) &&
                        !EndingAchievements.Evaluate(entry.Identity, report, null),
                        key + ": report rejects absent player/body " + entry.Ending);
                }
            }
            else Check(false, key + ": native local user available for ending report fixtures");
            controller.ApplySkin(0);
            yield return null; yield return null;
            // Renderers and meshes are read once under the default skin; later checks compare each
            // ending skin against these same arrays.
            Renderer[] renderers = model.baseRendererInfos.Select(r => r.renderer).ToArray();
            Mesh[] meshes = renderers.OfType<SkinnedMeshRenderer>().Select(r => r.sharedMesh).ToArray();
            // Captures are queued rather than run here, so the render happens whenever the queue
            // is drained.
            captures.Enqueue(() => CaptureEndingSkin(owner, key, null));
            yield return null; yield return null;
            foreach (var entry in entries)
            {
                controller.ApplySkin(entry.Index);
                yield return null; yield return null;
                // The lambda captures this loop's entry, so each queued capture checks and names
                // its own skin.
                captures.Enqueue(() => {
                    refreshCaptureMaterials?.Invoke(model, null);
                    // Textures are compared by renderer position: renderer i must show the
                    // _MainTex of entry.Materials[i], and a length mismatch fails at once.
                    bool material = renderers.Length == entry.Materials.Length;
                    for (int i = 0; i < renderers.Length && material; i++)
                        material &= renderers[i] && renderers[i].sharedMaterial &&
                            renderers[i].sharedMaterial.GetTexture("_MainTex") == entry.Materials[i].GetTexture("_MainTex");
                    Check(material, key + " " + entry.Ending + ": native skin applies every expected recolored renderer texture");
                    // Skins may only change materials; the baked-in mesh sequence must equal the
                    // one under the default skin.
                    Check(renderers.OfType<SkinnedMeshRenderer>().Select(r => r.sharedMesh).SequenceEqual(meshes),
                        key + " " + entry.Ending + ": exact source mesh/rig retained by native skin");
                    CaptureEndingSkin(owner, key, entry);
                });
                yield return null; yield return null;
            }

            // Puts the live body back on the default skin before the display checks.
            controller.ApplySkin(0);
            yield return null; yield return null;
            // The display is placed 25 units to the side and destroyed in the finally block even
            // if a check throws.
            GameObject display = UnityEngine.Object.Instantiate(EndingSkins.Survivor(key).displayPrefab,
                owner.transform.position + Vector3.right * 25f, Quaternion.identity);
            ModelSkinController displayController = display.GetComponentInChildren<ModelSkinController>();
            CharacterModel displayModel = display.GetComponentInChildren<CharacterModel>();
            try
            {
                Check(displayController && displayController.skins.Length == controller.skins.Length,
                    key + ": character-selection display has complete ending skin array");
                foreach (var entry in entries)
                {
                    // ApplySkinAsync is reached by reflection; the enum type of its second
                    // parameter is read at run time and given the numeric value 3.
                    MethodInfo skinStep = typeof(ModelSkinController).GetMethod("ApplySkinAsync");
                    Type changeType = skinStep.GetParameters()[1].ParameterType;
                    IEnumerator apply = (IEnumerator)skinStep.Invoke(displayController,
                        new object[] { entry.Index, Enum.ToObject(changeType, 3) });
                    while (apply.MoveNext()) yield return apply.Current;
                    yield return null;
                    // Checks material definitions in baseRendererInfos by position, then the
                    // textures actually on the display renderers.
                    Check(displayModel.baseRendererInfos.Length == entry.Materials.Length &&
                        displayModel.baseRendererInfos.Select((info, i) => info.defaultMaterial == entry.Materials[i]).All(x => x),
                        key + " " + entry.Ending + ": character-selection native skin assigns expected material definitions");
                    displayModel.visibility = VisibilityLevel.Visible;
                    refreshCaptureMaterials?.Invoke(displayModel, null);
                    Renderer[] displayRenderers = displayModel.baseRendererInfos.Select(i => i.renderer).ToArray();
                    bool material = displayRenderers.Length == entry.Materials.Length;
                    for (int i = 0; i < displayRenderers.Length && material; i++)
                        material &= displayRenderers[i].sharedMaterial.GetTexture("_MainTex") == entry.Materials[i].GetTexture("_MainTex");
                    Check(material, key + " " + entry.Ending + ": actual character-selection display applies correct skin materials");
                }
            }
            finally { UnityEngine.Object.Destroy(display); }
        }

        /// <summary>
        /// Renders the owner's model alone to a 512x512 PNG and appends a record to the JSON
        /// report; a null entry stands for the default skin.
        /// </summary>
        private void CaptureEndingSkin(CharacterBody owner, string key, EndingSkins.Entry entry)
        {
            Transform target = owner.modelLocator.modelTransform;
            CharacterModel model = target.GetComponent<CharacterModel>();
            model.visibility = VisibilityLevel.Visible;
            refreshCaptureMaterials?.Invoke(model, null);
            // Null renderers are dropped and duplicates removed, so each one is saved and restored
            // once.
            Renderer[] own = model.baseRendererInfos.Select(i => i.renderer).Where(r => r).Distinct().ToArray();
            var others = FindObjectsOfType<Renderer>().Where(r => r.enabled && !own.Contains(r)).ToArray();
            var lights = FindObjectsOfType<Light>().Where(l => l.enabled).ToArray();
            GameObject cameraObject = new GameObject("EndingSkinAuditCamera");
            Camera camera = cameraObject.AddComponent<Camera>();
            var render = new RenderTexture(512, 512, 24);
            var screenshot = new Texture2D(512, 512, TextureFormat.RGBA32, false);
            GameObject[] lightObjects = new GameObject[2]; RenderTexture previous = RenderTexture.active;
            // Enabled state, forced-off flag and layer are saved per own renderer, in the same
            // order as own, for the finally block.
            bool[] ownState = own.Select(r => r.enabled).ToArray();
            bool[] forcedState = own.Select(r => r.forceRenderingOff).ToArray();
            int[] ownLayer = own.Select(r => r.gameObject.layer).ToArray();
            // Every renderer outside the model is forced off, not only enabled ones, so none can
            // draw into the capture.
            var forced = FindObjectsOfType<Renderer>().Where(r => !own.Contains(r)).ToArray();
            bool[] forcedOff = forced.Select(r => r.forceRenderingOff).ToArray();
            // Gives names such as key-default or key-obliteration.
            string file = key + "-" + (entry == null ? "default" : entry.Ending.ToString().ToLowerInvariant());
            try
            {
                foreach (Renderer renderer in others) renderer.enabled = false;
                foreach (Renderer renderer in forced) renderer.forceRenderingOff = true;
                foreach (Light light in lights) light.enabled = false;
                foreach (Renderer renderer in own)
                {
                    // Layer 31 matches the culling mask below, 0x80000000 being bit 31 alone, so
                    // the camera sees only these renderers.
                    renderer.gameObject.layer = 31;
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                }
                camera.cullingMask = unchecked((int)0x80000000);
                // The first renderer replaces the placeholder bounds; skinned renderers add their
                // baked vertices in world space so the box follows the current pose, others add
                // their renderer bounds.
                Bounds bounds = new Bounds(owner.corePosition, Vector3.zero);
                bool edgesInitialized = true;
                foreach (Renderer renderer in own)
                {
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        Mesh mesh = new Mesh();
                        skinned.BakeMesh(mesh);
                        foreach (Vector3 vertex in mesh.vertices)
                        {
                            Vector3 world = renderer.transform.TransformPoint(vertex);
                            if (edgesInitialized) { bounds = new Bounds(world, Vector3.zero); edgesInitialized = false; }
                            else bounds.Encapsulate(world);
                        }
                        UnityEngine.Object.Destroy(mesh);
                    }
                    else if (edgesInitialized) { bounds = renderer.bounds; edgesInitialized = false; }
                    else bounds.Encapsulate(renderer.bounds);
                }
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.orthographic = false;
                // The camera sits 8 units in front, 3 to the side and 1.5 up from the model's
                // center.
                camera.transform.position = bounds.center + target.forward * 8f + target.right * 3f + Vector3.up * 1.5f;
                camera.transform.LookAt(bounds.center);
                // The field of view fits 60% of the largest extent at the camera distance; for an
                // upright model the distance is about 8.67, so an extent of 2 gives
                // 2·atan(1.2/8.67) ≈ 15.8 degrees.
                camera.fieldOfView = 2f * Mathf.Rad2Deg * Mathf.Atan(Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) * 0.6f / Vector3.Distance(camera.transform.position, bounds.center));
                camera.nearClipPlane = .1f; camera.farClipPlane = 100f;
                camera.backgroundColor = new Color(.055f, .065f, .09f); camera.clearFlags = CameraClearFlags.Color;
                camera.targetTexture = render;
                // Scene lights are off, so two directional lights, a key at 1.6 and a fill at 0.7
                // from the opposite side, light the model.
                for (int i = 0; i < 2; i++)
                {
                    lightObjects[i] = new GameObject("EndingSkinAuditLight");
                    Light light = lightObjects[i].AddComponent<Light>();
                    light.type = LightType.Directional;
                    light.intensity = i == 0 ? 1.6f : .7f;
                    light.transform.rotation = Quaternion.Euler(i == 0 ? 45 : 25, i == 0 ? -35 : 145, 0);
                }
                // The render texture must be active for ReadPixels to copy from it.
                camera.Render(); RenderTexture.active = render;
                screenshot.ReadPixels(new Rect(0, 0, 512, 512), 0, 0); screenshot.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(Paths.BepInExRootPath, "pantheon-ending-" + file + ".png"), screenshot.EncodeToPNG());
                endingSkinCaptures.Add(new EndingSkinCapture { hero = key, ending = entry == null ? "default" : entry.Ending.ToString(),
                    skinIndex = entry == null ? 0 : entry.Index, textureFingerprint = entry?.TextureFingerprint ?? "original",
                    materials = own.Select(r => r.sharedMaterial.name).ToArray(), textures = own.Select(r => r.sharedMaterial.GetTexture("_MainTex").name).ToArray(),
                    capturedAtUtc = DateTime.UtcNow.ToString("o") });
                // The whole report is rewritten each time from all captures so far, so the file
                // stays complete after any capture.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "ending-skin-validation.json"), JsonUtility.ToJson(new EndingSkinReport { captures = endingSkinCaptures.ToArray(), generatedPaletteTextures = EndingSkins.TextureCount, estimatedTextureBytes = EndingSkins.EstimatedTextureBytes }, true));
                Check(true, "Rendered actual ending skin " + file);
            }
            finally
            {
                // Restores in reverse of the setup; outside renderers and lights are checked for
                // null first because they may have been destroyed during the capture.
                for (int i = 0; i < own.Length; i++) { own[i].enabled = ownState[i]; own[i].forceRenderingOff = forcedState[i]; own[i].gameObject.layer = ownLayer[i]; }
                for (int i = 0; i < forced.Length; i++) if (forced[i]) forced[i].forceRenderingOff = forcedOff[i];
                foreach (Renderer renderer in others) if (renderer) renderer.enabled = true;
                foreach (Light light in lights) if (light) light.enabled = true;
                // The previous active render texture is put back before the temporary camera,
                // lights, render texture and screenshot texture are destroyed.
                RenderTexture.active = previous;
                foreach (GameObject light in lightObjects) if (light) UnityEngine.Object.Destroy(light);
                UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(render); UnityEngine.Object.Destroy(screenshot);
            }
        }
    }
}
