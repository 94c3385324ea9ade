/*
 * Drives per-frame combat feedback for a Meltatix character model, layered on top of the game's
 * own state. Each LateUpdate reads the body's entity state machines to tell whether a sword or
 * shield action is underway. It also compares timestamps on the ShieldController with the last
 * ones seen, so each new block, riposte use or melee hit gives exactly one cue. Cues spawn
 * short-lived MeltatixLocalPulse objects, camera shakes, a sword trail, a riposte-ready ring and a
 * frozen sword copy for hit-stop. NotifyBlock queues a guard pulse that the next LateUpdate plays,
 * and all line visuals share one cached material.
 */
using EntityStates;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Zenlelin.Meltatix
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after components with lower orders have run
    /// theirs for the frame.
    /// </summary>
    [DefaultExecutionOrder(9500)]
    internal sealed class PresentationFeedback : MonoBehaviour
    {
        /// <summary>
        /// Timestamps already turned into cues; only a strictly newer value triggers again, so one
        /// block pulses once rather than every frame.
        /// </summary>
        float seenBlock = float.NegativeInfinity;
        float seenHit = float.NegativeInfinity;
        float seenConsume = float.NegativeInfinity;
        /// <summary>
        /// Grounded state from the previous frame, used to detect the single landing frame.
        /// </summary>
        bool wasGrounded = true;
        CharacterBody body;
        CharacterModel model;
        ShieldController shield;
        MeltatixModelIdentity identity;
        EntityStateMachine[] machines;
        TrailRenderer swordTrail;
        LineRenderer readyRing;
        float nextDust;
        /// <summary>
        /// Unscaled time until which the hit-stop copy shows and the sword trail stays off.
        /// </summary>
        float holdUntil;
        /// <summary>
        /// Nonzero when NotifyBlock has queued a pulse; LateUpdate plays it once with remotePerfect
        /// and resets it to zero.
        /// </summary>
        float remotePulseUntil;
        bool remotePerfect;
        Mesh contactMesh;
        MeshRenderer contactRenderer;
        GameObject contactObject;
        MaterialPropertyBlock contactProperties;
        Vector3 contactPosition;
        Vector3 contactScale;
        Quaternion contactRotation;
        MaterialPropertyBlock bladeProperties;
        /// <summary>
        /// Whether the blade emission override is applied, so HighlightBlade touches the renderer
        /// only on ready frames and the one frame it turns off.
        /// </summary>
        bool bladeWasReady;

        internal static Material LineMaterial;

        /// <summary>
        /// Builds the material once and returns the cached instance afterwards. Textures and tints
        /// are all white, so the visible color comes from vertex colors, letting each LineRenderer
        /// and TrailRenderer color show through. Throws if the shader asset cannot be loaded.
        /// </summary>
        internal static Material GetLineMaterial()
        {
            if (LineMaterial) return LineMaterial;

            // Use an authored transparent material rather than building a custom shader.
            var shader = Content.Load<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader");
            if (!shader) throw new System.InvalidOperationException("Meltatix feedback shader could not be loaded");
            LineMaterial = new Material(shader) { name = "MeltatixRestrainedFeedback" };
            LineMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            LineMaterial.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            LineMaterial.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            LineMaterial.SetTexture("_RemapTex", Texture2D.whiteTexture);
            LineMaterial.SetColor("_TintColor", Color.white);
            LineMaterial.SetColor("_Color", Color.white);
            LineMaterial.SetFloat("_AlphaBoost", 1f);
            LineMaterial.SetFloat("_InvFade", 0f);
            // Standard alpha blending, no depth writes and no culling, so thin lines draw from
            // both sides without hiding each other.
            LineMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            LineMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            LineMaterial.SetFloat("_ZWrite", 0f);
            LineMaterial.SetFloat("_Cull", 0f);
            LineMaterial.SetFloat("_VertexColorOn", 1f);
            LineMaterial.SetFloat("_VertexAlphaOn", 1f);
            LineMaterial.EnableKeyword("VERTEXCOLOR");
            LineMaterial.EnableKeyword("VERTEXALPHA");
            return LineMaterial;
        }

        /// <summary>
        /// Creates a child LineRenderer in the owner's local space and on its layer, so it moves
        /// with the owner; width and color are uniform along it.
        /// </summary>
        internal static LineRenderer Line(GameObject owner, string name, int points, float width, Color color)
        {
            var go = new GameObject(name); go.transform.SetParent(owner.transform, false); go.layer = owner.layer;
            var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = GetLineMaterial(); line.positionCount = points;
            line.useWorldSpace = false; line.startWidth = line.endWidth = width; line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Places points evenly on a circle in the local XY plane when vertical, otherwise XZ.
        /// Dividing by positionCount - 1 puts the last point at 2π on top of the first, closing the
        /// loop: with 17 points the step is 22.5° and point 16 repeats point 0.
        /// </summary>
        internal static void Circle(LineRenderer line, float radius, bool vertical)
        {
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i / (float)(line.positionCount - 1) * Mathf.PI * 2f;
                line.SetPosition(i, vertical
                    ? new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f)
                    : new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Resolves components once; machines falls back to an empty array so LateUpdate can loop
        /// without a null check. The trail exists only for non-soldier models with a sword tip,
        /// while the ready ring is always built and starts hidden.
        /// </summary>
        void Start()
        {
            identity = GetComponent<MeltatixModelIdentity>();
            model = GetComponent<CharacterModel>(); body = model ? model.body : null;
            shield = body ? body.GetComponent<ShieldController>() : null;
            machines = body ? body.GetComponents<EntityStateMachine>() : new EntityStateMachine[0];
            if (identity && identity.SwordTip && !identity.IsSoldier)
            {
                var trailGo = new GameObject("MeltatixSwordEdgeTrail");
                trailGo.transform.SetParent(identity.SwordTip, false);
                // The trail tracks only the sword's edge.
                trailGo.transform.localPosition = new Vector3(0f, 0f, 0.42f);
                swordTrail = trailGo.AddComponent<TrailRenderer>();
                // A 75 ms trail fading from gold to transparent; it starts off and LateUpdate
                // enables it only during sword actions.
                swordTrail.sharedMaterial = GetLineMaterial(); swordTrail.time = 0.075f; swordTrail.minVertexDistance = 0.03f;
                swordTrail.startWidth = 0.035f; swordTrail.endWidth = 0f; swordTrail.startColor = new Color(1f, .84f, .47f, .55f);
                swordTrail.endColor = new Color(1f, .9f, .65f, 0f); swordTrail.emitting = false; swordTrail.shadowCastingMode = ShadowCastingMode.Off;
            }
            readyRing = Line(gameObject, "MeltatixRiposteReady", 17, .018f, new Color(1f,.79f,.3f,.55f));
            Circle(readyRing, .075f, true); readyRing.gameObject.SetActive(false);
        }

        /// <summary>
        /// Needs both identity and body; without them nothing runs, including a queued remote
        /// pulse.
        /// </summary>
        void LateUpdate()
        {
            if (!identity || !body) return;
            bool swordAction = false, shieldAction = false;
            // An action counts if any machine's state is of the concrete type or reports a
            // matching pose kind through IMeltatixActionPose.
            for (int i = 0; i < machines.Length; i++)
            {
                var state = machines[i].state;
                if (state is SwordSwing) swordAction = true;
                if (state is ShieldCharge) shieldAction = true;
                var action = state as IMeltatixActionPose;
                if (action != null)
                {
                    swordAction |= action.PoseKind == MeltatixPoseKind.Thrust || action.PoseKind == MeltatixPoseKind.GuardedCut || action.PoseKind == MeltatixPoseKind.Combo;
                    shieldAction |= action.PoseKind == MeltatixPoseKind.Breach || action.PoseKind == MeltatixPoseKind.Interpose;
                }
            }

            float effects = PresentationConfig.Effects;
            if (swordTrail)
            {
                // The trail pauses during a hit-stop hold so it doesn't streak away from the
                // frozen copy; width scales with Effects, so 0.5 gives 0.0175.
                swordTrail.emitting = swordAction && effects > 0f && Time.unscaledTime >= holdUntil;
                swordTrail.startWidth = 0.035f * effects;
            }

            if (shield)
            {
                if (shield.LastBlockedAt > seenBlock) { seenBlock = shield.LastBlockedAt; PulseShield(shield.LastBlockWasPerfect); }
                if (shield.LastRiposteConsumedAt > seenConsume) { seenConsume = shield.LastRiposteConsumedAt; RiposteConsumed(); }
                if (shield.LastMeleeHitAt > seenHit)
                {
                    seenHit = shield.LastMeleeHitAt;
                    // Reduced motion skips the frozen-sword hold but still requests the shake,
                    // which Shake gates by its own settings.
                    if (PresentationConfig.ReducedMotion == null || !PresentationConfig.ReducedMotion.Value) BeginSwordContactHold();
                    Shake();
                }
            }
            if (remotePulseUntil > 0f)
            {
                PulseShield(remotePerfect);
                remotePulseUntil = 0f;
            }

            // Ring and blade glow follow RiposteReady every frame and both drop when Effects is 0.
            bool ready = shield && shield.RiposteReady && effects > 0f;
            HighlightBlade(ready);
            if (readyRing)
            {
                readyRing.gameObject.SetActive(ready);
                if (ready && identity.ShieldPivot)
                {
                    // The ring sits 0.3 units above the shield pivot along the model's up and
                    // faces along its forward.
                    readyRing.transform.position = identity.ShieldPivot.position + transform.up * 0.3f;
                    readyRing.transform.rotation = Quaternion.LookRotation(transform.forward, transform.up);
                }
            }

            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            // Landing dust fires only on the frame grounded turns from false to true.
            if (grounded && !wasGrounded && !identity.IsSoldier) Dust(body.footPosition, .28f);
            wasGrounded = grounded;
            // Dust from a grounded shield action repeats at most every 0.18 s of game time.
            if (shieldAction && grounded && Time.time >= nextDust) { nextDust = Time.time + .18f; Dust(body.footPosition, .18f); }
            UpdateSwordContactHold();
        }

        /// <summary>
        /// When the window opens, a property block overrides the blade emission with a white
        /// texture, warm color and power 0.3 × Effects; when it closes, the material's own emission
        /// values are written back. Frames that were and stay not ready return early, leaving the
        /// renderer's block alone.
        /// </summary>
        void HighlightBlade(bool ready)
        {
            // Reflect the live riposte window onto the actual authored blade.
            var renderer = identity.SwordRenderer;
            if (!renderer || (!ready && !bladeWasReady)) return;
            var material = renderer.sharedMaterial; if (!material) return;
            if (bladeProperties == null) bladeProperties = new MaterialPropertyBlock();
            // Reading the current block first keeps other properties already set on the renderer.
            renderer.GetPropertyBlock(bladeProperties);
            bladeProperties.SetTexture("_EmTex", ready ? Texture2D.whiteTexture : material.GetTexture("_EmTex"));
            bladeProperties.SetColor("_EmColor", ready ? new Color(1f, .66f, .22f) : material.GetColor("_EmColor"));
            bladeProperties.SetFloat("_EmPower", ready ? .3f * PresentationConfig.Effects : material.GetFloat("_EmPower"));
            renderer.SetPropertyBlock(bladeProperties);
            bladeWasReady = ready;
        }

        /// <summary>
        /// Acts only for non-soldier models with a sword tip and effects on: an optional 0.12 s
        /// glint at the tip, then the sword-hit effect's sound with attack speed value 1.18.
        /// </summary>
        void RiposteConsumed()
        {
            if (identity.IsSoldier || !identity.SwordTip || PresentationConfig.Effects <= 0f) return;
            if (PresentationConfig.Flashes > 0f)
            {
                // Use a small transform glint, without a persistent light or trail.
                var go = new GameObject("MeltatixRiposteReleaseGlint"); go.transform.position = identity.SwordTip.position; go.transform.rotation = identity.SwordTip.rotation;
                var glint = go.AddComponent<MeltatixLocalPulse>(); glint.Vertical = true; glint.Radius = .1f; glint.Lifetime = .12f; glint.Color = new Color(1f, .76f, .32f, .65f * PresentationConfig.Flashes);
            }
            // Reuse an existing appropriate hit sound at a controlled pitch.
            var effect = CombatContent.SwordHit ? CombatContent.SwordHit.GetComponent<EffectComponent>() : null;
            // No sound plays when the sword-hit prefab or its sound name is missing.
            if (effect && !string.IsNullOrEmpty(effect.soundName)) Util.PlayAttackSpeedSound(effect.soundName, gameObject, 1.18f);
        }

        /// <summary>
        /// True when any local user's current body is this body; keeps hit-stop and shake to the
        /// controlling player.
        /// </summary>
        bool IsLocalPlayer()
        {
            var users = LocalUserManager.readOnlyLocalUsersList;
            for (int i = 0; i < users.Count; i++) if (users[i].cachedBody == body) return true;
            return false;
        }

        /// <summary>
        /// Bakes the skinned sword in its current pose into a static mesh shown in place for 0.04 ×
        /// HitStop seconds of unscaled time; HitStop 1.5 gives 60 ms. Skips when hit-stop is off,
        /// for soldiers, for non-local players, or when the sword or model is not visible.
        /// </summary>
        void BeginSwordContactHold()
        {
            float hitStop = PresentationConfig.HitStop == null ? 0f : PresentationConfig.HitStop.Value;
            var renderer = identity.SwordRenderer;
            if (hitStop <= 0f || identity.IsSoldier || !renderer || !renderer.enabled || renderer.forceRenderingOff ||
                !IsLocalPlayer() || !model || model.visibility != VisibilityLevel.Visible) return;

            // The copy object, mesh and property block are built on the first hit and reused;
            // OnDestroy releases them.
            if (!contactObject)
            {
                contactObject = new GameObject("MeltatixLocalSwordContactHold");
                contactObject.layer = gameObject.layer;
                contactMesh = new Mesh { name = "MeltatixContactSwordMesh" };
                contactObject.AddComponent<MeshFilter>().sharedMesh = contactMesh;
                contactRenderer = contactObject.AddComponent<MeshRenderer>();
                contactRenderer.shadowCastingMode = ShadowCastingMode.Off; contactRenderer.receiveShadows = false;
                contactProperties = new MaterialPropertyBlock();
            }
            // Sample the current pose. This clone is visual only.
            renderer.BakeMesh(contactMesh, false);
            // Copying materials and the property block makes the copy match the blade, including
            // any riposte glow.
            contactRenderer.sharedMaterials = renderer.sharedMaterials;
            renderer.GetPropertyBlock(contactProperties);
            contactRenderer.SetPropertyBlock(contactProperties);
            // Pose and lossy scale are captured now so the copy stays put while the real sword
            // keeps animating.
            contactPosition = renderer.transform.position; contactRotation = renderer.transform.rotation;
            contactScale = renderer.transform.lossyScale;
            holdUntil = Time.unscaledTime + .04f * hitStop;
        }

        /// <summary>
        /// Shows the copy only while hold time remains and model, body and sword are still visible
        /// and alive, otherwise hides it. While shown it is pinned to the captured pose and the
        /// live sword renderer is switched off so only the copy draws.
        /// </summary>
        void UpdateSwordContactHold()
        {
            if (!contactObject) return;
            bool active = Time.unscaledTime < holdUntil && model && model.visibility == VisibilityLevel.Visible &&
                body.healthComponent && body.healthComponent.alive && identity.SwordRenderer && identity.SwordRenderer.enabled && !identity.SwordRenderer.forceRenderingOff;
            contactObject.SetActive(active);
            if (!active) return;

            contactObject.transform.SetPositionAndRotation(contactPosition, contactRotation);
            contactObject.transform.localScale = contactScale;
            identity.SwordRenderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Plays the guard sound, then, if flashes are on and the pivot exists, spawns a spark in
        /// front of the shield: 0.3 radius for 0.19 s on a perfect guard, 0.19 for 0.12 s
        /// otherwise, and requests a shake.
        /// </summary>
        void PulseShield(bool perfect)
        {
            // Outcome feedback reuses cues the game already ships: a shield
            // swell on a perfect guard and the standard impact thud otherwise.
            FeedbackAudio.Play(body.gameObject,
                perfect ? "Play_loader_m1_shield" : "Play_loader_m1_impact", 0.16f, "guard");

            if (PresentationConfig.Flashes <= 0f || !identity.ShieldPivot) return;
            // Pivot-local normal and up become world directions, placing the spark 0.08 units out
            // from the face and oriented to it.
            var gen = identity.ShieldPivot.TransformDirection(identity.ShieldNormal);
            var up = identity.ShieldPivot.TransformDirection(identity.ShieldUp);
            var go = new GameObject(perfect ? "MeltatixPerfectGuardSpark" : "MeltatixGuardSpark"); go.transform.position = identity.ShieldPivot.position + gen * .08f; go.transform.rotation = Quaternion.LookRotation(gen, up);
            var pulse = go.AddComponent<MeltatixLocalPulse>(); pulse.Radius = perfect ? .3f : .19f; pulse.Color = perfect ? new Color(1f,.9f,.55f,PresentationConfig.Flashes) : new Color(.8f,.87f,.9f,PresentationConfig.Flashes);
            pulse.Vertical = true; pulse.Lifetime = perfect ? .19f : .12f; Shake();
        }

        /// <summary>
        /// A flat puff just above the point lasting 0.24 s; nothing when Effects is 0.
        /// </summary>
        static void Dust(Vector3 position, float size)
        {
            if (PresentationConfig.Effects <= 0f) return;
            var go = new GameObject("MeltatixFootDust"); go.transform.position = position + Vector3.up*.025f; var d=go.AddComponent<MeltatixLocalPulse>();
            d.Radius = size; d.Color = new Color(.65f,.55f,.38f,.28f*PresentationConfig.Effects); d.Lifetime = .24f;
        }

        /// <summary>
        /// Shakes only for the local player, with a positive setting and motion scale not below 1.
        /// Amplitude is 0.045 × setting, so 2 gives 0.09; the emitter is destroyed at 0.12 s, just
        /// past its 0.08 s duration.
        /// </summary>
        void Shake()
        {
            float amount = PresentationConfig.CameraShake == null ? 0f : PresentationConfig.CameraShake.Value;
            if (amount <= 0f || PresentationConfig.MotionScale < 1f) return;
            if (!IsLocalPlayer()) return;
            var go = new GameObject("MeltatixLocalContactShake");
            go.transform.position = body.corePosition;
            var shake = go.AddComponent<ShakeEmitter>();
            shake.shakeOnStart = true; shake.duration = .08f; shake.radius = 12f; shake.amplitudeTimeDecay = true;
            // The wave is a struct, so it is copied, edited and assigned back.
            var wave = shake.wave; wave.amplitude = .045f * amount; wave.frequency = 32f; wave.cycleOffset = 0f; shake.wave = wave;
            Object.Destroy(go, .12f);
        }

        /// <summary>
        /// Lets code holding only a CharacterBody queue a guard pulse on the component found on its
        /// model transform; does nothing if body, model or component is absent.
        /// </summary>
        internal static void NotifyBlock(CharacterBody body, bool perfect)
        {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var feedback = model ? model.GetComponent<PresentationFeedback>() : null;
            if (!feedback) return;
            feedback.remotePerfect = perfect;
            feedback.remotePulseUntil = Time.unscaledTime + .01f;
        }

        /// <summary>
        /// Hides the trail, ring and frozen copy and restores the blade's own emission if it was
        /// overridden.
        /// </summary>
        void OnDisable()
        {
            if (swordTrail) { swordTrail.emitting=false; swordTrail.Clear(); }
            if (readyRing) readyRing.gameObject.SetActive(false);
            if (contactObject) contactObject.SetActive(false);
            if (identity) HighlightBlade(false);
        }

        void OnDestroy()
        {
            if (contactObject) Object.Destroy(contactObject);
            if (contactMesh) Object.Destroy(contactMesh);
        }
    }

    /// <summary>
    /// Start attaches a native visual, shield-style when Vertical and charge-style otherwise,
    /// unless effects are off; Update destroys the object once its scaled-time age reaches
    /// Lifetime, so slowed time stretches it.
    /// </summary>
    internal sealed class MeltatixLocalPulse : MonoBehaviour
    {
        public float Radius = .2f; public float Lifetime = .2f; public Color Color = Color.white; public bool Vertical;
        float age;
        void Start()
        {
            if (PresentationConfig.Effects <= 0f) return;
            LegacyNativeVisual.Add(transform, Vertical ? "shield" : "charge", Radius,
                Vertical ? new Color(1f,.85f,.55f) : Color.white, PresentationConfig.MotionScale < 1f);
        }
        void Update() { age += Time.deltaTime; if (age >= Lifetime) Destroy(gameObject); }
    }

    /// <summary>
    /// Attaches a javelin visual once at start when effects are enabled.
    /// </summary>
    public sealed class MeltatixProjectileTrail : MonoBehaviour
    {
        void Start()
        {
            if (PresentationConfig.Effects > 0f)
                LegacyNativeVisual.Add(transform, "javelin", 1f, new Color(1f,.85f,.55f),
                    PresentationConfig.MotionScale < 1f);
        }
    }
}
