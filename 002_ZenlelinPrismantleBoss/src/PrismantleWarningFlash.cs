/*
 * A per-body component that shows one short warning overlay pulse on a character model in the last
 * part of an attack windup, using one material loaded from Addressables and shared by every
 * instance. Preload fetches that material once; Begin attaches or reuses the component and calls
 * Schedule, which resets per-attack state, works out when the pulse must start and ticks at once.
 * Update keeps calling Tick while scheduled, and Tick cancels on death, freeze, stun, shock or the
 * end of the windup, or adds the overlay once the pulse window opens. EndOwned is the one teardown
 * path, reached from Schedule, End, OnDisable, OnDestroy and ReleaseAssets. Validate is a
 * coroutine fixture that drives these paths and reports each result through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Zenlelin.PrismantleBoss {
    public sealed class PrismantleWarningFlash : MonoBehaviour {
        public const string MaterialAddress = "RoR2/Base/Imp/matImpBossDissolve.mat";
        /// <summary>
        /// Upper bound on the pulse length; Schedule uses the whole windup instead when the windup
        /// is shorter than this.
        /// </summary>
        public const float MaximumPulseDuration = 0.35f;
        public const float PeakAlpha = 0.55f;

        private static readonly int AlphaId = Shader.PropertyToID("_ExternalAlpha");
        /// <summary>
        /// Runs over normalized pulse time 0..1 with flat tangents, rising from 0 to PeakAlpha at
        /// 0.25 and falling back to 0 at 1; with a 0.35 s pulse the peak lands about 0.0875 s after
        /// it starts.
        /// </summary>
        private static readonly AnimationCurve PulseCurve = new AnimationCurve(new Keyframe[] {
            new Keyframe(0f, 0f, 0f, 0f),
            new Keyframe(0.25f, PeakAlpha, 0f, 0f),
            new Keyframe(1f, 0f, 0f, 0f)
        });

        /// <summary>
        /// Static state shared by all instances: one handle and one loaded material per load cycle,
        /// cleared again by ReleaseAssets.
        /// </summary>
        private static AsyncOperationHandle<Material> materialHandle;
        private static Material sourceMaterial;
        /// <summary>
        /// Stops Preload from retrying, even after a failed load, until ReleaseAssets resets it.
        /// </summary>
        private static bool preloadAttempted;
        /// <summary>
        /// Keeps the "warning skipped" log to one message per load cycle, however many attacks are
        /// scheduled without a material.
        /// </summary>
        private static bool missingLogged;

        private CharacterBody body;
        private CharacterModel model;
        private TemporaryOverlayInstance overlay;
        /// <summary>
        /// True from a successful Schedule until EndOwned; Update only ticks while it is set.
        /// </summary>
        private bool scheduled;
        /// <summary>
        /// Set once the overlay is added, so each attack gets at most one pulse even after that
        /// overlay has finished.
        /// </summary>
        private bool pulseStarted;
        /// <summary>
        /// Time.time at the start of the windup, moved back by the elapsed time passed to Schedule.
        /// </summary>
        private float began;
        private float windup;
        private float pulseDuration;
        /// <summary>
        /// Presentation age at which the pulse must start, so that it ends exactly at the windup
        /// end.
        /// </summary>
        private float pulseBegins;

        public static bool IsPreloaded {
            get {
                // Relies on Unity's object-to-bool conversion, so a destroyed material also reads
                // as not preloaded.
                return sourceMaterial;
            }
        }

        public static Material SourceMaterial {
            get {
                return sourceMaterial;
            }
        }

        public static string SourceMaterialName {
            get {
                if (!sourceMaterial) {
                    return "unavailable";
                }
                return sourceMaterial.name;
            }
        }

        public static float SourceExternalAlpha {
            get {
                if (!sourceMaterial || !sourceMaterial.HasProperty(AlphaId)) {
                    // -1 tells callers that the material is missing or has no such property.
                    return -1f;
                }
                return sourceMaterial.GetFloat(AlphaId);
            }
        }

        public static int ActiveOwnedOverlayCount {
            get {
                // Scene-wide total; each component adds 0 or 1.
                return FindObjectsOfType<PrismantleWarningFlash>().Sum(flash => flash ? flash.OwnedOverlayCount : 0);
            }
        }

        public bool Scheduled {
            get {
                return scheduled;
            }
        }

        public float PresentationAge {
            get {
                return Mathf.Max(0f, Time.time - began);
            }
        }

        public int PulseCountThisAttack { get; private set; }

        public int TotalPulsesStarted { get; private set; }

        public float LastPulseStartedAtAge { get; private set; }

        public float LastEndedAtAge { get; private set; }

        public string LastEndReason { get; private set; }

        public int OwnedOverlayCount {
            get {
                // An overlay no longer listed on the model, or whose material instance is gone,
                // reads as 0 even while the field still holds it.
                if (overlay == null || !overlay.materialInstance || !model || !model.temporaryOverlays.Contains(overlay)) {
                    return 0;
                }
                return 1;
            }
        }

        public float ActualAlpha {
            get {
                if (OwnedOverlayCount != 1 || !overlay.materialInstance.HasProperty(AlphaId)) {
                    return 0f;
                }
                return overlay.materialInstance.GetFloat(AlphaId);
            }
        }

        public float NativeOverlayAge {
            get {
                if (overlay != null) {
                    return overlay.stopwatch;
                }
                return -1f;
            }
        }

        public float NativeOverlayDuration {
            get {
                if (overlay != null) {
                    return overlay.duration;
                }
                return 0f;
            }
        }

        public bool UsesUnchangedNativeSource {
            get {
                // True only when the overlay was built from the shared source and renders through
                // a different material object, so the animated alpha is not written onto the
                // source asset.
                return OwnedOverlayCount == 1 && overlay.originalMaterial == sourceMaterial && overlay.materialInstance != sourceMaterial;
            }
        }

        public int SupportedRendererCount {
            get {
                if (!model || model.baseRendererInfos == null) {
                    return 0;
                }
                // Uses the same renderer filter that Tick needs before it will add an overlay.
                return model.baseRendererInfos.Count(info => info.renderer && !info.ignoreOverlays);
            }
        }

        /// <summary>
        /// Blocks on WaitForCompletion, so it belongs in startup code; on any failure
        /// sourceMaterial stays null and Schedule then refuses to show warnings.
        /// </summary>
        public static void Preload() {
            if (preloadAttempted) {
                return;
            }
            preloadAttempted = true;
            try {
                materialHandle = Addressables.LoadAssetAsync<Material>(MaterialAddress);
                Material loaded = materialHandle.WaitForCompletion();
                // A returned object is kept only when the operation reports success.
                if (materialHandle.Status == AsyncOperationStatus.Succeeded) {
                    sourceMaterial = loaded;
                }
                if (!sourceMaterial) {
                    Debug.LogWarning("Prismantle native warning material preload unavailable: " + MaterialAddress);
                }
            } catch (Exception exception) {
                Debug.LogWarning("Prismantle native warning material preload failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Ends every live flash first, so no overlay still refers to the material when the handle
        /// is released, then resets both flags so Preload can load again.
        /// </summary>
        public static void ReleaseAssets() {
            foreach (PrismantleWarningFlash flash in FindObjectsOfType<PrismantleWarningFlash>()) {
                if (flash) {
                    flash.End();
                }
            }
            sourceMaterial = null;
            if (materialHandle.IsValid()) {
                Addressables.Release(materialHandle);
            }
            materialHandle = default(AsyncOperationHandle<Material>);
            preloadAttempted = missingLogged = false;
        }

        /// <summary>
        /// Keeps one component per body and reuses it for each attack; elapsed says how far into
        /// the windup the caller already is. Returns null only when owner is missing.
        /// </summary>
        public static PrismantleWarningFlash Begin(CharacterBody owner, float windupSeconds, float elapsed = 0f) {
            if (!owner) {
                return null;
            }
            PrismantleWarningFlash flash = owner.GetComponent<PrismantleWarningFlash>();
            if (!flash) {
                flash = owner.gameObject.AddComponent<PrismantleWarningFlash>();
            }
            // Re-enables a component that was disabled, since Update and the ticking depend on it.
            flash.enabled = true;
            flash.Schedule(owner, windupSeconds, elapsed);
            return flash;
        }

        private void Schedule(CharacterBody owner, float seconds, float elapsed) {
            // Tears down any previous attack's overlay before the fields are overwritten,
            // recording "replaced" as the reason.
            EndOwned("replaced");
            body = owner;
            PulseCountThisAttack = 0;
            pulseStarted = false;
            // NaN, infinite or near-zero windups leave the component unscheduled, with the reason
            // recorded.
            if (!Finite(seconds) || seconds <= 0.001f) {
                LastEndReason = "invalid duration";
                return;
            }
            windup = seconds;
            elapsed = Finite(elapsed) ? Mathf.Max(0f, elapsed) : 0f;
            // Example: windup 0.9 and elapsed 0.7 give began = now - 0.7, pulseDuration 0.35 and
            // pulseBegins 0.55, so the immediate Tick below already finds age 0.7 inside the pulse
            // window.
            began = Time.time - elapsed;
            pulseDuration = Mathf.Min(MaximumPulseDuration, windup);
            pulseBegins = windup - pulseDuration;
            // A start at or after the release point (elapsed 0.9 or 1.3 with a 0.9 windup)
            // schedules nothing, so no past pulse is replayed.
            if (elapsed >= windup) {
                LastEndReason = "past warning window";
                return;
            }
            if (!sourceMaterial) {
                if (!missingLogged) {
                    missingLogged = true;
                    Debug.LogWarning("Prismantle warning skipped: call PrismantleWarningFlash.Preload during startup.");
                }
                LastEndReason = "material unavailable";
                return;
            }
            scheduled = true;
            LastEndReason = "scheduled";
            // Ticks at once so a late-window start shows its overlay this frame instead of waiting
            // for the next Update.
            Tick();
        }

        private void Update() {
            if (scheduled) {
                Tick();
            }
        }

        private void Tick() {
            // Death is checked before disabling states and the windup boundary, so it always ends
            // the warning first.
            if (!body || !body.healthComponent || !body.healthComponent.alive) {
                EndOwned("death or missing body");
                return;
            }
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) {
                // Any state machine on the body in one of these states cancels the warning, not
                // only the main one.
                if (machine.state is FrozenState || machine.state is StunState || machine.state is ShockState) {
                    EndOwned("native freeze/stun/shock");
                    return;
                }
            }
            float age = PresentationAge;
            // Teardown at the release point happens whether or not the pulse ever started.
            if (age >= windup) {
                EndOwned("release boundary");
                return;
            }
            if (age < pulseBegins || pulseStarted) {
                return;
            }
            ModelLocator locator = body.modelLocator;
            model = locator && locator.modelTransform ? locator.modelTransform.GetComponent<CharacterModel>() : null;
            // Returns without setting pulseStarted, so the overlay is tried again on the next
            // Update once a model with eligible renderers exists.
            if (!model || model.baseRendererInfos == null || !model.baseRendererInfos.Any(info => info.renderer && !info.ignoreOverlays)) {
                return;
            }
            // All overlay settings are assigned before AddToCharacterModel attaches it to the
            // model.
            overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
            overlay.originalMaterial = sourceMaterial;
            overlay.duration = pulseDuration;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = PulseCurve;
            overlay.destroyComponentOnEnd = true;
            overlay.destroyObjectOnEnd = false;
            overlay.AddToCharacterModel(model);
            // Seeds the overlay with the time already spent in the pulse so a late start resumes
            // mid-curve; age 0.7 minus pulseBegins 0.55 gives 0.15, that is 0.15/0.35 ≈ 0.4286 of
            // the curve.
            overlay.stopwatch = Mathf.Clamp(age - pulseBegins, 0f, pulseDuration);
            if (overlay.materialInstance) {
                // Writes the seeded alpha straight away, so the first rendered frame already
                // matches the resumed point on the curve.
                overlay.materialInstance.SetFloat(AlphaId, PulseCurve.Evaluate(overlay.stopwatch / pulseDuration));
            }
            pulseStarted = true;
            PulseCountThisAttack++;
            TotalPulsesStarted++;
            LastPulseStartedAtAge = age;
        }

        public void End() {
            EndOwned("explicit cancellation");
        }

        private void EndOwned(string reason) {
            // The end age is recorded only when something was active, so idle calls keep the last
            // real end time; the reason is always overwritten.
            if (scheduled || overlay != null) {
                LastEndedAtAge = PresentationAge;
            }
            scheduled = false;
            if (overlay != null) {
                overlay.Destroy();
                overlay = null;
            }
            LastEndReason = reason;
        }

        /// <summary>
        /// Since EndOwned clears scheduled, enabling the component again does not restart the ended
        /// pulse.
        /// </summary>
        private void OnDisable() {
            EndOwned("disabled");
        }

        private void OnDestroy() {
            EndOwned("destroyed");
        }

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Builds a text fingerprint of a material: shader id, render queue, flags, sorted keywords
        /// and every shader property value. Round-trip invariant formatting and sorted keywords
        /// make two snapshots equal exactly when these values match.
        /// </summary>
        private static string MaterialSnapshot(Material material) {
            StringBuilder builder = new StringBuilder();
            CultureInfo invariant = CultureInfo.InvariantCulture;
            builder.Append(material.shader.GetInstanceID())
                .Append('|').Append(material.renderQueue)
                .Append('|').Append(material.enableInstancing)
                .Append('|').Append(material.doubleSidedGI)
                .Append('|').Append(material.globalIlluminationFlags)
                .Append('|').Append(string.Join(",", material.shaderKeywords.OrderBy(keyword => keyword)));
            for (int index = 0; index < material.shader.GetPropertyCount(); index++) {
                string propertyName = material.shader.GetPropertyName(index);
                ShaderPropertyType propertyType = material.shader.GetPropertyType(index);
                builder.Append('|').Append(propertyName).Append(':').Append(propertyType).Append('=');
                if (propertyType == ShaderPropertyType.Texture) {
                    Texture texture = material.GetTexture(propertyName);
                    Vector2 scale = material.GetTextureScale(propertyName);
                    Vector2 offset = material.GetTextureOffset(propertyName);
                    builder.Append(texture ? texture.GetInstanceID() : 0)
                        .Append(',').Append(scale.x.ToString("R", invariant))
                        .Append(',').Append(scale.y.ToString("R", invariant))
                        .Append(',').Append(offset.x.ToString("R", invariant))
                        .Append(',').Append(offset.y.ToString("R", invariant));
                } else if (propertyType == ShaderPropertyType.Color || propertyType == ShaderPropertyType.Vector) {
                    // Colors are widened to Vector4 so both property kinds print four components.
                    Vector4 vector = propertyType == ShaderPropertyType.Color ? (Vector4)material.GetColor(propertyName) : material.GetVector(propertyName);
                    for (int component = 0; component < 4; component++) {
                        builder.Append(vector[component].ToString("R", invariant)).Append(',');
                    }
                } else {
                    builder.Append(material.GetFloat(propertyName).ToString("R", invariant));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Test coroutine: each check call passes a result and a description. It stops after the
        /// first check when the owner is dead or the material was not preloaded.
        /// </summary>
        internal static IEnumerator Validate(Action<bool, string> check, CharacterBody owner) {
            bool ownerAlive = owner && owner.healthComponent && owner.healthComponent.alive;
            check(ownerAlive && IsPreloaded, "native warning fixture has live body and startup-cached stock material=" + SourceMaterialName);
            if (!ownerAlive || !IsPreloaded) {
                yield break;
            }

            // Records each AI's enabled flag so the finally block can restore it after the AIs are
            // switched off for the fixture.
            Dictionary<BaseAI, bool> aiFlags = new Dictionary<BaseAI, bool>();
            if (owner.master) {
                foreach (BaseAI ai in owner.master.GetComponents<BaseAI>()) {
                    aiFlags[ai] = ai.enabled;
                }
            }
            EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().FirstOrDefault(machine => machine.customName == "Weapon");
            PrismantleWarningFlash flash = null;
            PrismantleWarningFlash existing = owner.GetComponent<PrismantleWarningFlash>();
            // With no existing component, the one that Begin adds is left enabled afterwards.
            bool previousEnabled = !existing || existing.enabled;
            // Captured before any fixture runs so the last check can confirm that the shared
            // material was not altered.
            string sourceSnapshot = MaterialSnapshot(sourceMaterial);
            float sourceAlpha = SourceExternalAlpha;
            Shader sourceShader = sourceMaterial.shader;
            Texture sourceRemap = sourceMaterial.HasProperty("_RemapTex") ? sourceMaterial.GetTexture("_RemapTex") : null;
            try {
                foreach (KeyValuePair<BaseAI, bool> entry in aiFlags) {
                    if (entry.Key) {
                        entry.Key.enabled = false;
                    }
                }
                // On the server the weapon machine is returned to its main state, then the loop
                // waits up to one real second for PrismantleAttackState to leave.
                if (NetworkServer.active && weapon) {
                    weapon.SetNextStateToMain();
                }
                float deadline = Time.realtimeSinceStartup + 1f;
                while (weapon && weapon.state is PrismantleAttackState && Time.realtimeSinceStartup < deadline) {
                    yield return null;
                }

                // Starting at elapsed 0 with a 0.9 windup puts pulseBegins at 0.55, so no overlay
                // may exist yet.
                flash = Begin(owner, 0.9f, 0f);
                check(flash && flash.OwnedOverlayCount == 0, "native warning has no full-windup opaque overlay");
                // Samples for 1.05 s of game time, past the 0.9 release, with a 5 s real-time cap
                // in case game time runs slowly.
                float until = Time.time + 1.05f;
                float realDeadline = Time.realtimeSinceStartup + 5f;
                float maxAlpha = 0f;
                float firstAge = -1f;
                int maxOwned = 0;
                bool nativeSource = true;
                while (owner && Time.time < until && Time.realtimeSinceStartup < realDeadline) {
                    int owned = flash.OwnedOverlayCount;
                    maxOwned = Mathf.Max(maxOwned, owned);
                    if (owned > 0) {
                        if (firstAge < 0f) {
                            firstAge = flash.PresentationAge;
                        }
                        maxAlpha = Mathf.Max(maxAlpha, flash.ActualAlpha);
                        // A 0.9 windup is longer than the cap, so the overlay duration must equal
                        // MaximumPulseDuration.
                        nativeSource &= flash.UsesUnchangedNativeSource && flash.SupportedRendererCount > 0 && Mathf.Abs(flash.NativeOverlayDuration - MaximumPulseDuration) < 0.001f;
                    }
                    yield return null;
                }
                check(maxOwned == 1 && flash.PulseCountThisAttack == 1 && nativeSource,
                    "one owned native CharacterModel overlay, native clone/source and renderer coverage; peakOwned=" + maxOwned + " rendererCount=" + flash.SupportedRendererCount);
                // The first overlay must appear near age 0.55, allowing about two frames of
                // lateness, with a peak alpha that stays at or just under PeakAlpha.
                check(firstAge >= 0.54f && firstAge <= 0.55f + Mathf.Max(Time.deltaTime * 2f, 0.08f) && maxAlpha > 0.05f && maxAlpha <= 0.552f,
                    "native warning late .35s restrained pulse; firstAge=" + firstAge.ToString("F3") + " measuredPeakAlpha=" + maxAlpha.ToString("F3"));
                // The last end age must fall near 0.9, the windup length.
                check(flash.OwnedOverlayCount == 0 && !flash.Scheduled && Mathf.Abs(flash.LastEndedAtAge - 0.9f) <= Mathf.Max(0.08f, Time.deltaTime * 2f),
                    "native warning cleaned at release boundary; actualEndAge=" + flash.LastEndedAtAge.ToString("F3"));
                if (!owner || !owner.healthComponent || !owner.healthComponent.alive) {
                    check(false, "native warning fixture owner died before reconstruction tests");
                    yield break;
                }

                flash = Begin(owner, 0.9f, 0.7f);
                // 0.42857137 is 0.15/0.35, the curve point seeded for elapsed 0.7.
                float expectedAlpha = PulseCurve.Evaluate(0.42857137f);
                check(flash.OwnedOverlayCount == 1 && Mathf.Abs(flash.NativeOverlayAge - 0.15f) < 0.01f && Mathf.Abs(flash.ActualAlpha - expectedAlpha) < 0.01f,
                    "late-window reconstruction seeds native elapsed alpha without replay; nativeAge=" + flash.NativeOverlayAge.ToString("F3") + " actualAlpha=" + flash.ActualAlpha.ToString("F3"));
                flash.End();
                check(flash.OwnedOverlayCount == 0 && !flash.Scheduled, "explicit warning cancellation removes its owned native overlay immediately");

                // Elapsed equal to the windup is rejected as past the warning window, so no pulse
                // is counted.
                flash = Begin(owner, 0.9f, 0.9f);
                yield return null;
                check(flash.OwnedOverlayCount == 0 && flash.PulseCountThisAttack == 0 && !flash.Scheduled, "snapshot at release skips historical red flash");

                flash = Begin(owner, 0.9f, 1.3f);
                yield return null;
                check(flash.OwnedOverlayCount == 0 && flash.PulseCountThisAttack == 0 && !flash.Scheduled, "recovery snapshot skips historical red flash");

                flash = Begin(owner, 0.9f, 0.7f);
                // Disabling the component must clear its overlay straight away through OnDisable.
                flash.enabled = false;
                check(flash.OwnedOverlayCount == 0 && !flash.Scheduled, "warning component OnDisable clears owned native overlay");
                flash.enabled = true;
                yield return null;
                check(flash.OwnedOverlayCount == 0, "re-enabling warning component does not replay ended pulse");

                SetStateOnHurt setStateOnHurt = owner.GetComponent<SetStateOnHurt>();
                // Runs only on the server and only when the body can be frozen; it waits up to one
                // real second for the overlay to vanish, then lets the freeze play out for 0.4 s.
                if (NetworkServer.active && setStateOnHurt && setStateOnHurt.canBeFrozen) {
                    flash = Begin(owner, 0.9f, 0.7f);
                    setStateOnHurt.SetFrozen(0.25f);
                    deadline = Time.realtimeSinceStartup + 1f;
                    while (flash.OwnedOverlayCount > 0 && Time.realtimeSinceStartup < deadline) {
                        yield return null;
                    }
                    check(flash.OwnedOverlayCount == 0 && !flash.Scheduled, "actual native SetFrozen interruption clears warning overlay");
                    float settle = Time.time + 0.4f;
                    while (owner && Time.time < settle && Time.realtimeSinceStartup < deadline) {
                        yield return null;
                    }
                }

                // Compares the fingerprint, external alpha, shader and remap texture with the
                // values captured before the fixtures.
                check(MaterialSnapshot(sourceMaterial) == sourceSnapshot
                    && Mathf.Abs(SourceExternalAlpha - sourceAlpha) < 1e-05f
                    && sourceMaterial.shader == sourceShader
                    && (!sourceMaterial.HasProperty("_RemapTex") || sourceMaterial.GetTexture("_RemapTex") == sourceRemap),
                    "native Imp material asset remains unchanged throughout all warning lifecycle fixtures");
            } finally {
                // Ends the last flash and puts back its enabled flag and each AI's enabled flag,
                // whether the fixture ended normally or broke off early.
                if (flash) {
                    flash.End();
                    flash.enabled = previousEnabled;
                }
                foreach (KeyValuePair<BaseAI, bool> entry in aiFlags) {
                    if (entry.Key) {
                        entry.Key.enabled = entry.Value;
                    }
                }
            }
        }
    }
}
