using BepInEx;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Pantheon;

internal sealed partial class Validation : MonoBehaviour {
    IEnumerator LegacyPresentationChecks(CharacterBody owner, string key) {
        // The time settings and the furnace's enabled flag are captured before any change so the
        // finally block can restore them whatever theme was running.
        var scale = Time.timeScale; var rate = Time.captureFramerate; GameObject probe = null; Asterius.AuraController furnace = null; var furnaceEnabled = false;
        try {
            // A fixed capture framerate makes each frame advance game time by a fixed step, and
            // the half time scale slows effects so the waits below land inside their visible
            // lifetime.
            Time.captureFramerate = 60; Time.timeScale = 0.5f;
            // Keys other than the four listed give an empty theme list, so the loop is skipped and
            // only the audio check runs.
            var themes = key == "habeas" ? new[]{"void","solar","void-slash","light-slash","spear","sanctuary"} :
                key == "meltatix" ? new[]{"shield","sword","javelin","impact","standard","legion"} :
                key == "asterius" ? new[]{"furnace","heavy-sword","axe-circle","chain","charge"} :
                key == "sjorn" ? new[]{"brew","quake","axe-circle","heavy-sword","roll"} : new string[0];
            foreach (var theme in themes) {
                // The live instance count is taken per theme, so the cleanup check compares
                // against the state just before this theme's probe existed.
                var before = NativeVfx.LiveInstances;
                probe = new GameObject("LegacyPresentationFixture-" + theme);
                probe.transform.position = owner.footPosition + Vector3.up * .12f;
                // Effect scale per theme; it sets the effect size and is passed to the effect data
                // for quake. Themes not listed use 1.
                var p = theme == "void" ? 6f : theme == "solar" ? 10f : theme == "quake" ? 6f : theme == "furnace" ? 12f : theme == "standard" ? 8f : theme is "sword" or "axe-circle" or "heavy-sword" || theme.EndsWith("slash") ? 4.5f : 1f;
                if (theme == "void") probe.AddComponent<Habeas.HabeasVisual>().Kind = 2;
                else if (theme == "solar") probe.AddComponent<Habeas.RadiantVisual>().Kind = 2;
                else if (theme == "sanctuary") probe.AddComponent<Habeas.RadiantVisual>().Kind = 3;
                else if (theme == "shield") { probe.transform.position = owner.corePosition + Vector3.ProjectOnPlane(owner.characterDirection.forward, Vector3.up).normalized * .5f; var k = probe.AddComponent<Meltatix.MeltatixLocalPulse>(); k.Vertical = true; k.Radius = .3f; k.Lifetime = .6f; }
                else if (theme == "furnace") { furnace = owner.GetComponent<Asterius.AuraController>(); furnaceEnabled = furnace.enabled; furnace.enabled = false; furnace.UpdateVisual(owner.footPosition + Vector3.up * .15f); }
                else if (theme == "brew") probe.AddComponent<Sjorn.SjornBrewVisual>().Tint = new Color(1,.65f,.2f);
                else if (theme == "quake") { probe.AddComponent<EffectComponent>().effectData = new EffectData {scale = p}; var k = probe.AddComponent<Sjorn.SjornImpactVisual>(); k.Kind = 4; }
                else LegacyNativeVisual.Add(probe.transform, theme, p, key == "habeas" ? new Color(1f,.82f,.5f) : Color.white, false);
                // Two frames let the added components start and spawn particles. Sword and slash
                // themes then get a shorter wait, because a longer one risks their particles
                // having expired before the checks.
                yield return null; yield return null; yield return new WaitForSeconds(theme == "sword" || theme.EndsWith("slash") ? .025f : .08f);
                var visual = theme == "furnace" ? furnace.VisualForValidation : probe;
                var native = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true) : [];
                Check(native.All(n => n.UnsafeComponentCount == 0), $"Legacy native VFX: {key} {theme} sanitized visual-only components");
                // The capture span scales the camera distance in CaptureLegacyPresentation; large
                // area effects get 16, small ones 4.
                var label = $"{key}-polish-{theme}"; var span = theme is "void" or "solar" or "furnace" ? 16 : theme == "quake" ? 12 : theme is "shield" or "brew" or "javelin" or "spear" ? 4 : 7;
                CaptureLegacyPresentation(owner, visual, label, span);
                Check(native.Length > 0 && native.Sum(n => n.ParticleSystemCount) > 0 && native.Sum(n => n.AliveParticleCount) > 0 && native.Sum(n => n.TexturedRendererCount) > 0, $"Legacy native VFX: {key} {theme} active textured particles from installed prefabs");
                // Particle clocks are summed before the second wait so the later check can prove
                // the effects still animate rather than being frozen on a single frame.
                var beforeClock = native.Sum(n => n.ParticleClock);
                yield return new WaitForSeconds(theme is "void" or "solar" ? 1f : .12f);
                // The follow-up shot uses 60% of the span, kept between 4 and 10. For example, 16
                // gives 9.6 and 4 gives 4.
                CaptureLegacyPresentation(owner, visual, label + "-follow", Mathf.Clamp(span * .6f, 4f, 10f));
                Check(native.Sum(n => n.ParticleClock) > beforeClock + .01f, $"Legacy native VFX: {key} {theme} particle clocks advance after capture");
                Check(visual && native.Any(n => n.RendererCount > 0), "Legacy presentation: captured active " + label);
                // The furnace visual is cached, so toggling it off and on must restart the same
                // instances; an unchanged live instance count shows that nothing new was
                // allocated.
                if (theme == "furnace") { var cachedCount = NativeVfx.LiveInstances; visual.SetActive(false); yield return null; visual.SetActive(true); yield return null; yield return new WaitForSeconds(.06f); Check(native.All(n => n) && native.Sum(n => n.AliveParticleCount) > 0 && NativeVfx.LiveInstances == cachedCount, "Legacy native VFX: asterius cached furnace reactivation restarts existing particles without allocations"); }
                // The furnace is released here and set to null, so the finally block only touches
                // it if the loop left early.
                if (furnace) { furnace.Clear(); var f = furnace.VisualForValidation; if (f) Destroy(f); furnace.enabled = furnaceEnabled; furnace = null; }
                // Destroy takes effect at the end of the frame, so two frames pass before the live
                // instance count is compared.
                Destroy(probe); probe = null; yield return null; yield return null;
                Check(NativeVfx.LiveInstances <= before, $"Legacy native VFX: {key} {theme} owned instances clean up");
            }
            Check(FeedbackAudio.InvalidRequests == 0, $"Legacy presentation: all requested native audio names verified against installed manifests ({key})");
        } finally {
            if (furnace) { furnace.Clear(); furnace.enabled = furnaceEnabled; }
            if (probe) Destroy(probe);
            // The game time scale and capture framerate are process-wide, so they are put back
            // even when a check throws or the coroutine is stopped early.
            Time.timeScale = scale; Time.captureFramerate = rate;
        }
    }
    void CaptureLegacyPresentation(CharacterBody owner, GameObject visual, string label, float span) {
        // The model's visibility, renderer enabled flags and forced-off flags are saved before
        // anything is changed, so the finally block can restore them exactly.
        var model = owner.modelLocator.modelTransform.GetComponent<CharacterModel>(); var oldVisibility = model.visibility;
        var renderers = model.baseRendererInfos.Select(info => info.renderer).Where(renderer => renderer).Distinct().ToArray();
        var rendererStates = renderers.Select(r => r.enabled).ToArray(); var render = renderers.Select(r => r.forceRenderingOff).ToArray();
        // Visibility is forced and materials are refreshed so the hero appears in the shot even
        // when hidden. The refresh is repeated after restoring so the materials follow the
        // restored visibility again.
        model.visibility = (VisibilityLevel)5; refreshCaptureMaterials?.Invoke(model, null);
        foreach (var renderer in renderers) { renderer.enabled = true; renderer.forceRenderingOff = false; }
        var cameraObject = new GameObject("LegacyPresentationCamera"); var camera = cameraObject.AddComponent<Camera>(); var isolation = new NativePresentationCamera(camera, false);
        var lightObject = new GameObject("LegacyPresentationLamp"); var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 1.4f; lightObject.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
        var target = NativePresentationCamera.Target(1000, 850); var texture = new Texture2D(1000, 850, TextureFormat.RGB24, false); var previous = RenderTexture.active;
        // For shield shots, enabled standard renderers are hidden so they do not cover the effect.
        // Only renderers that were enabled are collected, so re-enabling them does not turn on
        // ones that were already off.
        var standards = label.EndsWith("-shield") ? FindObjectsOfType<Meltatix.MeltatixStandardVisual>().SelectMany(s => s.GetComponentsInChildren<Renderer>()).Where(r => r.enabled).ToArray() : [];
        foreach (var standard in standards) standard.enabled = false;
        try {
            // Small spans aim at about chest height. Wide spans aim near the feet so ground
            // effects stay in frame.
            var focus = owner.footPosition + Vector3.up * (span < 4f ? 1f : .25f);
            // The camera offset is multiplied by the span. With span 4 the camera sits at (3.2,
            // 3.4, -4.8) from the focus point.
            camera.renderingPath = RenderingPath.DeferredShading; camera.transform.position = focus + new Vector3(.8f, .85f, -1.2f) * span; camera.transform.LookAt(focus); camera.fieldOfView = 60f; camera.nearClipPlane = .05f; camera.farClipPlane = 150f; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.045f, .05f, .075f);
            // The render target must be the active texture for ReadPixels to copy it. The previous
            // active texture is restored in finally.
            camera.targetTexture = target; camera.Render(); RenderTexture.active = target; texture.ReadPixels(new Rect(0, 0, 1000, 850), 0, 0); texture.Apply(); File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, $"pantheon-{label}.png"), texture.EncodeToPNG());
            // The side file repeats each instance count per field so every value in the report
            // reflects the visual at the moment of the shot.
            var meta = new LegacyPresentationMetadata { renderingPipeline = "native-HDR-ppRunBase", label = label, capturedAtUtc = DateTime.UtcNow.ToString("o"), hero = owner.baseNameToken, audioRequests = FeedbackAudio.Count(owner.gameObject), nativeAudioPosts = FeedbackAudio.Posted(owner.gameObject), batchAudioDisabled = Application.isBatchMode, visualPresent = visual && visual.activeInHierarchy,
                accents = visual ? visual.GetComponentsInChildren<LegacyNativeVisual>(true).Select(a => a.Family).ToArray() : [], sourceAddresses = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true).Select(n => n.Address).ToArray() : [],
                particleSystems = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true).Sum(n => n.ParticleSystemCount) : 0, aliveParticles = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true).Sum(n => n.AliveParticleCount) : 0, texturedRenderers = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true).Sum(n => n.TexturedRendererCount) : 0, unsafeComponents = visual ? visual.GetComponentsInChildren<NativeVfxInstance>(true).Sum(n => n.UnsafeComponentCount) : 0 };
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, $"pantheon-{label}.presentation.json"), JsonUtility.ToJson(meta, true));
        } finally {
            // The isolation camera is disposed before renderer states are restored. Renderers and
            // standards are null-checked because they may have been destroyed during the capture.
            isolation.Dispose(); foreach (var standard in standards) if (standard) standard.enabled = true;
            for (var i = 0; i < renderers.Length; i++) if (renderers[i]) { renderers[i].enabled = rendererStates[i]; renderers[i].forceRenderingOff = render[i]; }
            // The camera, light, render target and texture are created on every call, so they are
            // destroyed every time to avoid leaking GPU memory across many captures.
            model.visibility = oldVisibility; refreshCaptureMaterials?.Invoke(model, null); RenderTexture.active = previous; Destroy(cameraObject); Destroy(lightObject); Destroy(target); Destroy(texture);
        }
    }
    IEnumerator LocomotionSequenceChecks(Vector3 origin) {
#if OTHER_VERSION
        // Another version's checks: its StateMachine, Modification, CustomStateMachine and baseName
        // are not part of this plug-in, so the block stays out of the build.
        var prefab = GameObject.Find("Body(Clone)");
        for (var i = 0; i < 2; i++) { Check(StateMachine.instancesList.TryGetValue(prefab, out var list) && list != null && list.Count == 2, "SA state locomotion: inherited effect states are singular per owner"); yield return null; }
        var gameObject = prefab.transform.Find("ModelBase")?.Find("mdlHuntress")?.gameObject; var body = gameObject?.GetComponent<CharacterBody>();
        Check(body && ReferenceEquals(body.skinIndex == 0 ? gameObject.GetComponent<ModelSkinController>().skins[0] : null, body.skinIndex == 0 ? gameObject.GetComponent<ModelSkinController>().skins[0] : null), "SA dodge locomotion: Meltatix/Lunaire emission live setup controls (default)");
        if (body) { gameObject.GetComponent<ModelSkinController>().ApplySkin(1); yield return null; Check(gameObject.transform.localScale.x == 1f, "SA dodge locomotion: Lunaire uses no spawn-bucket scale"); gameObject.GetComponent<ModelSkinController>().ApplySkin(0); }
        var controller = gameObject ? gameObject.GetComponent<CharacterMotor>() : null; var oldY = controller ? controller.velocity.y : 0f;
        Check(body && (body.isPlayerControlled || NetworkServer.active), baseName + ": SA dodge has spawned player-character state locomotion");
        if (body && !body.isPlayerControlled && NetworkServer.active) body.baseMoveSpeed = 0f;
        Check(!controller || (!body || body.isPlayerControlled || NetworkServer.active), baseName + ": SA dodge owns one matching-id CharacterJump");
        var inputs = InputBankTest.FindObjectsOfType<InputBankTest>().Where(i => (bool)(UnityEngine.Object)i.characterBody);
        if (gameObject && !gameObject.GetComponent<InputBankTest>()) inputs = inputs.Append(gameObject.AddComponent<InputBankTest>());
        bool owns(BaseState state) { object types = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Modification).Assembly.GetType("Pantheon.SjornDodge")); typeof(Modification).Assembly.GetType("Pantheon.SjornDodge").GetMethod("Configure", BindingFlags.Instance | BindingFlags.Public).Invoke(types, [body]); return (((object)state).GetType().FullName ?? "").Replace("Pantheon.EntityState.", "Pantheon.SjornDodge.EntityState.") == types.GetType().AdditionalPropertyValueOf<string>("dodgeEntityStateType"); }
        Modification.Unselect(body);
        foreach (var i in inputs) { i.skill2.down = (i.skill3.down = (i.skill1.down = (i.skill4.down = false))); InputBankTest.PreUpdate.Invoke(i, null); }
        for (var i = 0; i < 8; i++) { yield return new WaitForFixedUpdate(); bool active = false; foreach (var sm in StateMachine.instancesList[prefab]) active = active || (owns(((CustomStateMachine) sm).projectileState) && owns(((CustomStateMachine) sm).keycapsState)); if (body) active = !body.HasBuff(1136340216) && active; Check(!active, $"{baseName}: locomotion dodge locks before selecting {(body ? body.skillLocator.secondary.baseSkill.skillName : null)}", false); }
        if (body) {
            bool available; if (body.skillLocator.secondary.IsReady(Modification.skillList.After(body.skillLocator.secondary.baseSkill))) available = true; else { available = body.HasBuff(Content.spectral); body.skillLocator.secondary.Reset(); }
            Check(available, $"{baseName}: locomotion dodge locks while every selected physical bucket is temporarily blocked by {body.skillLocator.secondary.baseSkill.skillName}");
            body.skillLocator.secondary.RunRecharge(1); Check(body.skillLocator.secondary.cooldownRemaining == 0f, $"{baseName}: RunRecharge(1) cannot fill the independent {body.skillLocator.secondary.baseSkill.skillName} bucket", false); Check(body.skillLocator.secondary.maxBonusStock == body.skillLocator.secondary.bonusStockFromBody, baseName + ": RunRecharge(1) cannot silently grant a mechanical locomotion charge", false); body.skillLocator.secondary.Reset();
            foreach (var i in inputs) { i.skill2.down = oldY > 0; i.skill1.down = false; i.skill3.down = false; i.skill4.down = false; InputBankTest.PreUpdate.Invoke(i, null); }
            yield return null; yield return null; yield return null; Check(false, $"{baseName}: locomotion dodge ends on every expired required condition", false);
        }
#endif
        yield break;
    }
    void MaterialPolishChecks() {
        Check(MaterialPolish.ModelRoots.Count == 10, "Material polish: ten enabled hero models registered");
        foreach (var m in MaterialPolish.Entries) {
            // The source atlas is hashed again so any write to the shared texture is caught, not
            // just a material swap.
            Check(m.Original != m.Polished && m.Original.GetTexture("_MainTex") == m.Source && m.SourceHash == MaterialPolish.Hash(m.Source.GetPixels32()), $"{m.Hero}: original material and source atlas remain unchanged");
            Check(m.Polished.GetTexture("_MainTex") == m.Derived && m.Polished.HasProperty("_SpecularStrength") && m.Polished.HasProperty("_Smoothness") && m.Polished.shader == m.Original.shader, $"{m.Hero}: cloned native shader material owns intended derived atlas");
            // The bright values may shift by at most one 8-bit step, which is 1/255.
            Check(m.AlphaPreserved && m.MaximumBrightChange <= 1f / 255f, $"{m.Hero}: contrast preserves alpha and original bright pigment values");
            // These checks only apply when a derived atlas exists; an entry that reuses its source
            // has no derived detail to measure.
            if (m.Source != m.Derived) Check(m.ShadowAfter > m.ShadowBefore && m.Width <= 1024 && m.Height <= 1024 && !m.Derived.isReadable, $"{m.Hero}: derived shadow detail is bounded and CPU copy released");
        }
        Check(MaterialPolish.SkinIdentities.All(s => s.Skin && s.Skin.name == s.Name && s.Skin.nameToken == s.Token && s.Skin.unlockableDef == s.Unlock), "Material polish: all original default/Ivory/Ashen skin and unlock identities preserved");
        foreach (var owner in MaterialPolish.ModelRoots) Check(owner.Value.All(r => r.GetComponent<CharacterModel>().baseRendererInfos.All(i => MaterialPolish.Find(i.defaultMaterial)?.Polished == i.defaultMaterial)), owner.Key + ": body/display and owned minion material consumers consistently remapped");
        // The combined budget is 115343360 bytes, which is 110 MiB.
        Check(MaterialPolish.EstimatedTextureBytes + EndingSkins.EstimatedTextureBytes < 115343360L, "Material polish: derived default and ending maps have bounded GPU allocation");
        WriteMaterialReport();
    }
    IEnumerator MaterialPolishVisualChecks(CharacterBody owner, string key) {
        owner.modelLocator.modelTransform.gameObject.GetComponent<ModelSkinController>().ApplySkin(0);
        // Two frames let the skin change apply before the capture is queued, and two more give the
        // queued capture time to run.
        yield return null; yield return null; captures.Enqueue(() => CaptureMaterialPair(owner, key)); yield return null; yield return null;
    }
}
