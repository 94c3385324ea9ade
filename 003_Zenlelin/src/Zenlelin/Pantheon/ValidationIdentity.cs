/*
 * Runs in-game diagnostics on a hero's presentation: it compares portrait textures with supplied
 * images, drives one native primary action through its visual phases and audio requests, and
 * renders PNG and JSON captures of the visuals that result. PresentationFeedbackChecks is a
 * coroutine that temporarily changes time scale, capture framerate, attack speed and the
 * ReducedEffects setting, and restores all of them in its finally block. Captures are not rendered
 * inline. Instead, lambdas are enqueued on the shared captures queue, and each one runs
 * CapturePresentationScene, which renders a wide shot and then calls CapturePresentationDetail for
 * an isolated close-up. Every result goes through Check, and files are written under the BepInEx
 * root.
 */
using BepInEx;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.Pantheon;

internal sealed partial class Validation : MonoBehaviour
{
    /// <summary>
    /// Looks up the catalog body by the prefab's name and passes only if its portrait is 128x128
    /// and matches the expected texture pixel for pixel. On success the icon is added to textures
    /// and written out as a PNG named after key.
    /// </summary>
    private void CheckPortrait(string key, GameObject prefab, Texture2D expected, HashSet<Texture> textures)
    {
        var icon = BodyCatalog.FindBodyPrefab(prefab.name).GetComponent<CharacterBody>().portraitIcon as Texture2D;
        // The && chain short-circuits, so a missing or non-Texture2D icon skips the size and pixel
        // reads. SequenceEqual compares the Color32 arrays element by element, so expected must
        // also hold exactly 128*128 pixels to match.
        var ok = icon && icon.width == 128 && icon.height == 128 && icon.GetPixels32().SequenceEqual(expected.GetPixels32());
        Check(ok, key + ": native catalog uses the supplied face portrait");
        if (ok) { textures.Add(icon); File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-portrait-" + key + ".png"), icon.EncodeToPNG()); }
    }

    /// <summary>
    /// Forces one native slot-0, variant-0 action, then waits for its anticipation, release and
    /// impact visuals and queues a capture of each. After that it checks the cast and impact audio
    /// request deltas, compares a full and a reduced zone visual, and writes an audio report. The
    /// finally block restores every global and body value saved below, even if a LINQ First call
    /// throws.
    /// </summary>
    private IEnumerator PresentationFeedbackChecks(CharacterBody owner, CharacterBody enemy, HeroSpec hero)
    {
        var controller = owner.GetComponent<PantheonCombatController>();
        var machine = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
        var spec = hero.Skills.First(s => s.Slot == 0 && s.Variant == 0);
        // These four values and the ReducedEffects value are snapshots that the finally block
        // writes back.
        var oldScale = Time.timeScale;
        var oldSpeed = owner.baseAttackSpeed;
        var oldRate = Time.captureFramerate;
        var reduced = Plugin.ReducedEffects.Value;
        var origin = owner.footPosition;
        GameObject fullObject = null, reducedObject = null;
        try
        {
            // With captureFramerate 60, each frame advances game time by 1/60 s times timeScale,
            // so 1/120 s here. The 0.3 s wait below therefore lasts 36 frames, whatever the real
            // frame rate.
            Time.captureFramerate = 60; Time.timeScale = 0.5f; Plugin.ReducedEffects.Value = false;
            // Begin from a fresh decision window so no earlier native slot-1
            // action can be mistaken for the visible report below.
            controller.Clear(); machine.SetNextStateToMain(); owner.baseAttackSpeed = 1f; owner.RecalculateStats();
            // Releases skill1 and zeroes movement so that player input cannot start another action
            // or move the owner during the test.
            owner.inputBank.skill1.PushState(false); owner.inputBank.moveVector = Vector3.zero;
            // Places the enemy 2.6 units along world forward from the owner's feet. The later
            // impact-position check expects the sound within 3 units of this enemy.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2.6f); yield return new WaitForSeconds(0.3f);
            owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized; owner.characterDirection.forward = Vector3.forward;
            // These are baselines. The audio checks after the phases compare deltas against them
            // rather than absolute counts.
            var cast = FeedbackAudio.Count(owner.gameObject, "cast"); var impact = FeedbackAudio.Count(owner.gameObject, "impact"); var invalid = FeedbackAudio.InvalidRequests;
            // Enters the skill's state directly through its parameterless constructor, bypassing
            // skill input.
            machine.SetNextState((EntityStates.EntityState)Activator.CreateInstance(spec.StateType));
            // Phases are searched in this order: Kind 6, then any Kind other than 6 or 7 (marked
            // by -1), then Kind 7. The labels below call them anticipation, release and impact.
            foreach (var phase in new[] { 6, -1, 7 })
            {
                // Each phase polls OwnedVisuals once per frame for at most 2 s of game time. If
                // nothing matches, visual stays null and the checks below fail for that phase
                // only.
                CombatVisual visual = null; var until = Time.time + 2f;
                for (; !visual && Time.time < until; )
                {
                    visual = controller.OwnedVisuals.FirstOrDefault(v => v.SkillId == spec.Id && (phase < 0 ? v.Kind != 6 && v.Kind != 7 : v.Kind == phase));
                    if (!visual) yield return null;
                }
                // At these time settings, 0.05 s is 6 frames and 0.025 s is 3 frames of extra
                // delay before the capture is queued.
                if (visual && phase == 6) yield return new WaitForSeconds(0.05f);
                if (visual && phase == 7) yield return new WaitForSeconds(0.025f);
                var label = hero.Key + "-feedback-" + (phase == 6 ? "anticipation" : phase == 7 ? "impact" : "release");
                // The lambda captures this local, so the queued capture checks the exact instance
                // validated here.
                var expected = visual;
                Check(visual && visual.Hero == hero.Id && visual.RendererCount > 0, label + ": actual owned authored visual and hero motif");
                if (visual)
                {
                    Check(visual.GetComponentsInChildren<Collider>().Length == 0 && visual.GetComponentsInChildren<Light>().Length == 0 && visual.GetComponentsInChildren<RoR2.Projectile.ProjectileController>().Length == 0, label + ": cosmetic-only visual without collider, light flash or damage projectile");
                    captures.Enqueue(() => CapturePresentationScene(owner, label, expected));
                    // Capture each phase immediately so a longer controlled
                    // animation cannot replace this already checked instance.
                    yield return null;
                }
            }
            // Waits 0.5 s of game time (60 frames) before the audio counters are read.
            yield return new WaitForSeconds(0.5f);
            // Each delta must be exactly one. Zero requests and duplicate requests both fail.
            Check(FeedbackAudio.Count(owner.gameObject, "cast") - cast == 1, hero.Key + ": exactly one verified cast request per native action");
            Check(FeedbackAudio.Count(owner.gameObject, "impact") - impact == 1, hero.Key + ": exactly one spatial impact sound request despite multi-hit effects");
            Check(FeedbackAudio.InvalidRequests == invalid, hero.Key + ": no unknown or looping sound event requested");
            var audio = owner.GetComponent<FeedbackAudioState>();
            // Requires a FeedbackAudioState on the owner whose last request was spatial and lies
            // within 3 units of the enemy's core.
            Check(audio && audio.LastWasSpatial && Vector3.Distance(audio.LastPosition, enemy.corePosition) < 3f, hero.Key + ": impact sound routed at actual hit position");
            // This assertion is made only in batch mode. Interactive runs skip it.
            if (Application.isBatchMode) Check(FeedbackAudio.Posted(owner.gameObject) == 0, hero.Key + ": batch checks requests only; Wwise playback intentionally disabled");
            var events = new[] { FeedbackAudio.CastEvent(hero.Id, spec.Element, 0), FeedbackAudio.ImpactEvent(hero.Id, spec.Element, false) };
            // ContainsKey is tested before the indexer, so an unknown event fails the check
            // instead of throwing.
            Check(events.All(e => FeedbackAudio.NativeEvents.ContainsKey(e) && FeedbackAudio.NativeEvents[e].OneShot && FeedbackAudio.NativeEvents[e].DurationMax > 0f), hero.Key + ": shipped XML confirms bounded OneShot event duration");
            controller.Clear(); yield return null;
            // First throws if the hero has no Zone-mode skill. The finally block still restores
            // state in that case.
            var fullSpec = hero.Skills.First(s => s.Mode == ActionMode.Zone);
            fullObject = new GameObject("PantheonFullRangeProof");
            // This visual is configured while ReducedEffects is still false. The sparse one is
            // configured after the flag is set to true.
            var full = fullObject.AddComponent<CombatVisual>(); full.Configure(1, fullSpec.Radius, fullSpec.Element, hero.Id, fullSpec.Id); full.SetPose(origin + Vector3.up * 0.2f, origin, 0.5f);
            Plugin.ReducedEffects.Value = true;
            reducedObject = new GameObject("PantheonReducedRangeProof");
            var sparse = reducedObject.AddComponent<CombatVisual>(); sparse.Configure(1, fullSpec.Radius, fullSpec.Element, hero.Id, fullSpec.Id); sparse.SetPose(origin + Vector3.up * 0.2f, origin, 0.5f);
            // Re-poses both visuals every frame for 0.3 s of game time (36 frames), so the two are
            // compared in identical poses.
            for (var until = Time.time + 0.3f; Time.time < until;) { full.SetPose(origin + Vector3.up * 0.2f, origin, 0.5f); sparse.SetPose(origin + Vector3.up * 0.2f, origin, 0.5f); yield return null; }
            // The reduced visual must report Reduced and use fewer renderers than the full one,
            // while its EssentialRadius stays within 0.001 of the full value.
            Check(sparse.Reduced && sparse.RendererCount < full.RendererCount && Mathf.Abs(sparse.EssentialRadius - full.EssentialRadius) < 0.001f, hero.Key + ": reduced effects lower renderer budget while preserving exact range boundary");
            // Hides the full visual so that only the sparse one appears in the queued reduced
            // capture.
            fullObject.SetActive(false);
            captures.Enqueue(() => CapturePresentationScene(owner, hero.Key + "-feedback-reduced", sparse));
            // Present the already captured owned phases first, then finish the
            // independent reduced-detail QA comparison in its own frame.
            yield return null;
            // Reads bank names by reflection. A missing type or field produces an empty list
            // instead of an exception.
            var loaderType = typeof(CharacterBody).Assembly.GetType("RoR2.WwiseUtils.SoundbankLoader");
            var field = loaderType?.GetField("soundbankStrings", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // Collects the bank strings of every loaded loader instance, removes duplicates and
            // sorts them ordinally, so the report is stable across runs.
            var banks = loaderType == null ? new string[0] : Resources.FindObjectsOfTypeAll(loaderType).SelectMany(o => field?.GetValue(o) as string[] ?? new string[0]).Distinct().OrderBy(b => b).ToArray();
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "pantheon-" + hero.Key + "-feedback-audio.txt"), "Batch playback disabled=" + Application.isBatchMode + "\nConfigured native SoundbankLoader banks=" + string.Join(",", banks) + "\n" + string.Join("\n", events.Select(e => e + " bank=" + FeedbackAudio.NativeEvents[e].Bank + " type=OneShot max=" + FeedbackAudio.NativeEvents[e].DurationMax)));
        }
        finally
        {
            // Restores the weapon state, visuals, attack speed, effects setting and time values in
            // one place, because any yield or throw can leave the coroutine early.
            machine.SetNextStateToMain(); controller.Clear(); owner.baseAttackSpeed = oldSpeed; owner.RecalculateStats(); Plugin.ReducedEffects.Value = reduced; Time.timeScale = oldScale; Time.captureFramerate = oldRate;
            if (fullObject) UnityEngine.Object.Destroy(fullObject); if (reducedObject) UnityEngine.Object.Destroy(reducedObject);
        }
    }
    /// <summary>
    /// Renders a 1000x800 wide shot of the owner and the expected visual, restores the hero model's
    /// visibility and renderer flags, and then takes the detail capture.
    /// </summary>
    private void CapturePresentationScene(CharacterBody owner, string label, CombatVisual expected)
    {
        // Runs when the queued lambda executes, which can be frames after the phase check. It
        // confirms that the visual still exists and has at least one enabled, unforced renderer.
        Check(expected && expected.gameObject.activeInHierarchy && expected.GetComponentsInChildren<Renderer>().Any(r => r.enabled && !r.forceRenderingOff), label + ": expected visual active at render time");
        var model = owner.modelLocator && owner.modelLocator.modelTransform ? owner.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
        // Visibility and per-renderer flags are saved in arrays that parallel heroRenderers, so
        // the finally block can restore each renderer by index.
        var previousVisibility = model ? model.visibility : default(VisibilityLevel);
        var heroRenderers = model ? model.GetComponentsInChildren<Renderer>() : new Renderer[0];
        var heroEnabled = heroRenderers.Select(r => r.enabled).ToArray();
        var heroForced = heroRenderers.Select(r => r.forceRenderingOff).ToArray();
        if (model)
        {
            // The visibility level is set before refreshCaptureMaterials runs, so the refresh sees
            // the new level. The loop below then overrides the enabled and forceRenderingOff flags
            // per renderer.
            model.visibility = (VisibilityLevel)5;
            refreshCaptureMaterials?.Invoke(model, null);
            // RoR2 keeps shadow-only renderers enabled and forces ordinary
            // renderers hidden in CharacterModel.UpdateMaterials. This diagnostic
            // deliberately bypasses that first-person/view-state rule.
            foreach (var renderer in heroRenderers) { renderer.enabled = true; renderer.forceRenderingOff = false; }
        }
        var imageRoot = new GameObject("PantheonFeedbackCamera");
        var camera = imageRoot.AddComponent<Camera>();
        var lightRoot = new GameObject("PantheonFeedbackLamp");
        var lamp = lightRoot.AddComponent<Light>(); lamp.type = LightType.Directional; lamp.intensity = 1.4f; lightRoot.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
        var native = new NativePresentationCamera(camera, false);
        var target = NativePresentationCamera.Target(1000, 800);
        var texture = new Texture2D(1000, 800, TextureFormat.RGB24, false);
        // ReadPixels reads from RenderTexture.active, so the previous active target is saved here
        // and restored in finally.
        var priorTarget = RenderTexture.active;
        try
        {
            // The focus is 1.5 units forward of and 1 unit above the feet. The camera offset
            // (13,10,-16) puts it about 22.9 units away, inside the 100-unit far clip.
            var focus = owner.footPosition + Vector3.forward * 1.5f + Vector3.up;
            camera.renderingPath = RenderingPath.DeferredShading;
            camera.transform.position = focus + new Vector3(13f, 10f, -16f); camera.transform.LookAt(focus); camera.fieldOfView = 45f; camera.nearClipPlane = 0.1f; camera.farClipPlane = 100f; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(0.055f, 0.065f, 0.09f);
            camera.targetTexture = target;
            camera.Render();
            // Apply uploads the read pixels before EncodeToPNG encodes the texture.
            RenderTexture.active = target; texture.ReadPixels(new Rect(0, 0, 1000, 800), 0, 0); texture.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + ".png"), texture.EncodeToPNG());
        }
        finally { if (model) { model.visibility = previousVisibility; refreshCaptureMaterials?.Invoke(model, null); } for (var i = 0; i < heroRenderers.Length; i++) if (heroRenderers[i]) { heroRenderers[i].enabled = heroEnabled[i]; heroRenderers[i].forceRenderingOff = heroForced[i]; } native.Dispose(); RenderTexture.active = priorTarget; lightRoot.SetActive(false); UnityEngine.Object.Destroy(imageRoot); UnityEngine.Object.Destroy(lightRoot); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(texture); }
        // Called after the finally block, so the detail shot sees the hero's restored visibility
        // rather than the forced one.
        CapturePresentationDetail(label, expected);
    }

    /// <summary>
    /// Frames an orthographic camera on the combined live bounds of the visual's enabled renderers.
    /// It hides every other renderer and moves the visual to layer 31, then writes a PNG and a JSON
    /// summary. Everything it changes is reverted in finally.
    /// </summary>
    private void CapturePresentationDetail(string label, CombatVisual expected)
    {
        if (!expected) return;
        // Only actual runtime renderers are captured. No mesh, primitive,
        // material color or fixed framing is invented on their behalf.
        var renderers = expected.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy).ToArray();
        // If no renderer is visible, it returns without a check or any files.
        if (renderers.Length == 0) return;
        Bounds bounds = new();
        // The first bounds replace the default zero-size bounds at the world origin. Without this
        // flag, Encapsulate would stretch the box out to the origin.
        var initialized = false;
        foreach (var renderer in renderers)
        {
            var particles = renderer is ParticleSystemRenderer ? renderer.GetComponent<ParticleSystem>() : null;
            if (particles)
            {
                // Particle bounds are often far larger than the current live
                // quads. Camera framing therefore uses only currently alive,
                // renderable particles; no mesh or reference image is invented.
                var visibleParticles = (ParticleSystemRenderer)renderer;
                // The buffer is sized to the current particle count. GetParticles returns how many
                // entries it filled, and only that many are read.
                var active = new ParticleSystem.Particle[particles.particleCount];
                var count = particles.GetParticles(active);
                var main = particles.main;
                // Local particle positions are transformed by the custom simulation space when it
                // is set, and otherwise by the system's own transform.
                var simulationSpace = main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace ? main.customSimulationSpace : particles.transform;
                var worldSpace = main.simulationSpace == ParticleSystemSimulationSpace.World;
                // Uses the largest absolute axis scale. For example, a lossyScale of (2,-3,1)
                // gives 3. World-space particles are not rescaled.
                var uniformScale = worldSpace ? 1f : Mathf.Max(Mathf.Abs(simulationSpace.lossyScale.x), Mathf.Abs(simulationSpace.lossyScale.y), Mathf.Abs(simulationSpace.lossyScale.z));
                for (var i = 0; i < count; i++)
                {
                    var position = worldSpace ? active[i].position : simulationSpace.TransformPoint(active[i].position);
                    var size3 = active[i].GetCurrentSize3D(particles); var radius = Mathf.Max(size3.x, Mathf.Max(size3.y, size3.z)) * uniformScale;
                    // Include Unity's default billboard stretch by particle
                    // speed. This captures only the live alive-particle volume.
                    if (visibleParticles.renderMode == ParticleSystemRenderMode.Stretch) radius = Mathf.Max(radius, radius * Mathf.Abs(visibleParticles.lengthScale) + active[i].velocity.magnitude * Mathf.Abs(visibleParticles.velocityScale) * uniformScale);
                    // The radius is used as the full box size, with a floor of 0.01 so that
                    // zero-size particles still contribute a point.
                    var particleBounds = new Bounds(position, Vector3.one * Mathf.Max(0.01f, radius));
                    if (!initialized) { bounds = particleBounds; initialized = true; } else bounds.Encapsulate(particleBounds);
                }
            }
            else if (renderer is TrailRenderer trail)
            {
                // Pads each trail point by the larger end width times the absolute width
                // multiplier, with a floor of 0.005.
                var markers = new Vector3[trail.positionCount]; trail.GetPositions(markers); var extra = Mathf.Max(trail.startWidth, trail.endWidth) * Mathf.Abs(trail.widthMultiplier);
                for (var i = 0; i < markers.Length; i++) { var trailBounds = new Bounds(markers[i], Vector3.one * Mathf.Max(0.005f, extra)); if (!initialized) { bounds = trailBounds; initialized = true; } else bounds.Encapsulate(trailBounds); }
            }
            else if (renderer is LineRenderer line && line.positionCount > 0)
            {
                // Lightning bounds describe the generator's whole allocated cap,
                // not the compact actual live forks. Frame only real line points.
                var extra = Mathf.Max(line.startWidth, line.endWidth) * Mathf.Abs(line.widthMultiplier);
                // Local-space line points are moved into world space before they are encapsulated.
                for (var i = 0; i < line.positionCount; i++) { var point = line.GetPosition(i); if (!line.useWorldSpace) point = line.transform.TransformPoint(point); var lineBounds = new Bounds(point, Vector3.one * Mathf.Max(0.005f, extra)); if (!initialized) { bounds = lineBounds; initialized = true; } else bounds.Encapsulate(lineBounds); }
            }
            else if (!initialized) { bounds = renderer.bounds; initialized = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        // A NaN or infinite component makes sqrMagnitude NaN or infinite, so these tests catch bad
        // center or extents values.
        var finite = !float.IsNaN(bounds.center.sqrMagnitude) && !float.IsInfinity(bounds.center.sqrMagnitude) && !float.IsNaN(bounds.extents.sqrMagnitude) && !float.IsInfinity(bounds.extents.sqrMagnitude);
        Check(finite && bounds.extents.magnitude > 0.025f, label + ": detail capture has finite nonzero actual visual bounds");
        // Non-finite bounds stop here after the failed check. Finite but tiny bounds fail the
        // check and still get captured.
        if (!finite) return;
        // Every other enabled, visible renderer in the scene is collected so it can be forced off
        // during the render.
        var keep = new HashSet<Renderer>(renderers); var hidden = UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && !r.forceRenderingOff && !keep.Contains(r)).ToArray();
        // Includes inactive children, and their layers are saved in parallel for restoration.
        var transforms = expected.GetComponentsInChildren<Transform>(true); var layers = transforms.Select(t => t.gameObject.layer).ToArray();
        var imageRoot = new GameObject("PantheonFeedbackDetailCamera"); var camera = imageRoot.AddComponent<Camera>();
        var lightRoot = new GameObject("PantheonFeedbackDetailLamp"); var lamp = lightRoot.AddComponent<Light>(); lamp.type = LightType.Directional; lamp.intensity = 1.4f; lightRoot.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
        var native = new NativePresentationCamera(camera, false);
        var target = NativePresentationCamera.Target(1000, 800);
        var texture = new Texture2D(1000, 800, TextureFormat.RGB24, false);
        var priorTarget = RenderTexture.active;
        try
        {
            foreach (var renderer in hidden) renderer.forceRenderingOff = true;
            foreach (var transform in transforms) transform.gameObject.layer = 31;
            // int.MinValue has only bit 31 set, so the camera culls everything except the layer-31
            // visual.
            camera.cullingMask = int.MinValue;
            // For example, extents of magnitude 0.1 give aim 0.18, an orthographic size of 0.216,
            // a camera 0.72 units from the center and a far clip of 11.44.
            var aim = Mathf.Max(0.18f, bounds.extents.magnitude);
            camera.renderingPath = RenderingPath.DeferredShading;
            camera.orthographic = true;
            camera.orthographicSize = aim * 1.2f;
            camera.transform.position = bounds.center + new Vector3(1f, 1.1f, -1.3f).normalized * aim * 4f;
            camera.transform.LookAt(bounds.center);
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = aim * 8f + 10f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.055f, 0.065f, 0.09f);
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            texture.ReadPixels(new Rect(0, 0, 1000, 800), 0, 0); texture.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + "-detail.png"), texture.EncodeToPNG());
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // The "R" format with the invariant culture round-trips the floats and always uses '.'
            // as the decimal separator in the JSON.
            Func<Vector3, string> v = vector => "[" + vector.x.ToString("R", culture) + "," + vector.y.ToString("R", culture) + "," + vector.z.ToString("R", culture) + "]";
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + "-detail.json"), "{\"label\":\"" + label + "\",\"capture_kind\":\"isolated-live-effect-QA\",\"renderingPipeline\":\"native-HDR-ppRunBase\",\"motif\":\"" + expected.Motif + "\",\"renderer_count\":" + renderers.Length + ",\"temporarily_hidden_renderers\":" + hidden.Length + ",\"bounds_center\":" + v(bounds.center) + ",\"bounds_size\":" + v(bounds.size) + ",\"orthographic_size\":" + camera.orthographicSize.ToString("R", culture) + ",\"frame\":" + Time.frameCount + "}");
        }
        finally { for (var i = 0; i < transforms.Length; i++) if (transforms[i]) transforms[i].gameObject.layer = layers[i]; foreach (var renderer in hidden) if (renderer) renderer.forceRenderingOff = false; native.Dispose(); RenderTexture.active = priorTarget; UnityEngine.Object.Destroy(imageRoot); UnityEngine.Object.Destroy(lightRoot); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(texture); }
    }

}
