/*
 * Logs a read-only snapshot of the fog rendering state and runs both halves of a networked
 * interaction fixture. The fog audit runs only when the process was started with a
 * lighting-comparison switch. It reads RenderSettings, the local camera's PostProcessLayer
 * components, their internal bundle dictionaries, the scene's volumes and the camera's command
 * buffers, reaching private members through FogRead and formatting values through FogDescribe. On
 * the host, FullStageChecks runs its stages in a fixed order and stops once the failures counter
 * rises, and AskClient publishes an "action|netId" phase and then polls the "full-client-ack"
 * signal. On the client, HandleFullClientPhase picks up such phases and runs FullClientAction
 * under a guard that turns an exception into a FAIL acknowledgement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// The label is copied into every snapshot line so runs can be told apart. When no camera
        /// is passed, the scene camera of a local user's rig is used instead.
        /// </summary>
        private void AuditFogPipeline(string label, Camera native = null)
        {
            // The argument must match exactly, because Contains on the string array compares whole
            // elements. Without it nothing is logged at all.
            if (
                !Environment
                    .GetCommandLineArgs()
                    .Contains("--oathfall-lighting-comparison")
            )
            {
                return;
            }
            if (!native)
            {
                // Takes the first rig that exists, has a local viewer and a scene camera. If
                // several rigs qualify, only the first one returned is audited.
                var body = UnityEngine.Object
                    .FindObjectsOfType<CameraRigController>()
                    .FirstOrDefault(r =>
                        r &&
                        r.localUserViewer != null &&
                        r.sceneCam
                    );
                if (body)
                {
                    native = body.sceneCam;
                }
            }

            // Global fog state is written before the camera test, so it is recorded even when no
            // camera is found. A null current pipeline means the built-in pipeline, logged as
            // none-builtin.
            Write($"FOG SNAPSHOT label={label} scene={SceneManager.GetActiveScene().name} frame={Time.frameCount} renderSettingsEnabled={RenderSettings.fog} mode={RenderSettings.fogMode} color={RenderSettings.fogColor} start={RenderSettings.fogStartDistance} end={RenderSettings.fogEndDistance} density={RenderSettings.fogDensity} renderPipelineAsset={(GraphicsSettings.currentRenderPipeline ? GraphicsSettings.currentRenderPipeline.name : "none-builtin")}");
            // With no camera, the per-layer, volume, shader and defaults lines are all skipped.
            if (!native)
            {
                Write("FOG CAMERA status=UNSUPPORTED reason=no-native-local-camera");
                return;
            }
            // A camera can carry several PostProcessLayer components, and each gets its own block
            // below. With none, the loop is skipped but the shader scan and the fixed lines after
            // it still run.
            var postLayers = native.GetComponents<PostProcessLayer>();
            Write($"FOG CAMERA name={native.name} instanceId={native.GetInstanceID()} active={native.gameObject.activeInHierarchy} enabled={native.enabled} HDR={native.allowHDR} requestedPath={native.renderingPath} actualPath={native.actualRenderingPath} depthTextureMode={native.depthTextureMode} near={native.nearClipPlane} far={native.farClipPlane} cameraMask={native.cullingMask} postProcessLayers={postLayers.Length}");
            foreach (var layer in postLayers)
            {
                // FogRead returns null when its owner is null, so a missing link anywhere in this
                // chain yields a null shader instead of an exception. The "as Shader" cast also
                // gives null for any other type.
                var resources = FogRead(layer, "m_Resources");
                var shaders = FogRead(resources, "shaders");
                var shader = FogRead(shaders, "deferredFog") as Shader;
                object context = FogRead(layer, "m_CurrentContext");
                // This default stays unless the layer has a fog object and a current context
                // exists.
                string staticSupport = "UNSUPPORTED-no-current-context";
                if (
                    layer.fog != null &&
                    context != null
                )
                {
                    try
                    {
                        // The support check is found by reflection and invoked with the layer's
                        // current context. Its result is stringified, for example "True". An
                        // exception thrown by the call, which Invoke wraps in
                        // TargetInvocationException, is recorded as that exception's type name.
                        var method = layer.fog.GetType().GetMethod(
                            "IsEnabledAndSupported",
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic
                        );
                        if (method != null)
                        {
                            staticSupport = Convert.ToString(method.Invoke(
                                layer.fog,
                                new[] { context }
                            ));
                        }
                    }
                    catch (Exception exception)
                    {
                        staticSupport =
                            "UNSUPPORTED-" + exception.GetType().Name;
                    }
                }
                // The context camera goes through FogRead on a possibly null context, so with no
                // context it reads absent-or-unsupported.
                Write($"FOG LAYER id={layer.GetInstanceID()} enabled={layer.enabled} active={layer.isActiveAndEnabled} volumeMask={layer.volumeLayer.value} trigger={(layer.volumeTrigger ? layer.volumeTrigger.name : "none")} fogEnabled={(layer.fog != null ? layer.fog.enabled.ToString() : "null")} excludeSkybox={(layer.fog != null ? layer.fog.excludeSkybox.ToString() : "null")} bundlesInitialized={layer.haveBundlesBeenInited} nativeBuiltinSupportedCheck={staticSupport} deferredFogShaderAlive={(shader != null)} deferredFogShader={(shader ? shader.name : "none")} deferredFogShaderSupported={(shader != null && shader.isSupported)} contextCamera={FogDescribe(FogRead(context, "camera"))} invocationNotProvenBySupportCheck=True");
                // The bundle map is read as a non-generic IDictionary, so the generic type of its
                // values does not need to be known. Its keys are expected to be Type objects.
                var bundles = FogRead(layer, "m_Bundles") as
                    System.Collections.IDictionary;
                bool observedExisting = false;
                if (bundles != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in bundles)
                    {
                        var key = entry.Key as Type;
                        // Matching uses the simple type name only, so a RampFog type from any
                        // namespace qualifies. Keys that are not Types are skipped.
                        if (key == null || key.Name != "RampFog")
                        {
                            continue;
                        }
                        // The flag is reset for each layer, so a layer with no RampFog entry gets
                        // its own absent line. Entries are only read from the existing dictionary
                        // and nothing is created.
                        observedExisting = true;
                        FogSettings(
                            label,
                            "existing-blended-layer-bundle",
                            FogRead(entry.Value, "settings")
                        );
                        Write("FOG RAMP BUNDLE renderer=" + FogDescribe(FogRead(entry.Value, "m_Renderer")) + " source=existing-reflected-dictionary noGetSettingsOrCreation=True");
                    }
                }
                if (!observedExisting)
                {
                    Write("FOG RAMP BUNDLE status=UNSUPPORTED_OR_ABSENT existingBundlesOnly=True");
                }
                // The type pattern fails on null, so no line is written when the field is absent.
                // At most 24 renderer type names are listed, and null entries print as "null".
                if (FogRead(layer, "m_ActiveEffects") is System.Collections.IEnumerable active)
                {
                    Write("FOG ACTIVE EFFECT RENDERERS " + string.Join(",", active.Cast<object>().Select(value => value == null ? "null" : value.GetType().FullName).Take(24).ToArray()) + " selectionIsNotGpuInvocationProof=True");
                }
                // These four events are probed for the same camera inside each layer's block.
                foreach (var probeEvent in new[] {
                    CameraEvent.BeforeReflections, CameraEvent.BeforeLighting,
                    CameraEvent.BeforeImageEffectsOpaque, CameraEvent.BeforeImageEffects })
                {
                    var buffers = native.GetCommandBuffers(probeEvent);
                    // Only the first 8 buffers per event are named, each with its size in bytes.
                    // The count still reflects all of them.
                    Write("FOG CAMERA BUFFERS event=" + probeEvent + " count=" + buffers.Length + " names=" + string.Join(",", buffers.Take(8).Select(buffer => buffer.name + "/" + buffer.sizeInBytes + "bytes").ToArray()) + " contentsNotDecoded=True");
                }
                // The no-argument FindObjectsOfType skips inactive objects. The volumes are sorted
                // by ascending priority, and OrderBy keeps equal priorities in their found order,
                // before the list is cut to 24.
                var volumes = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().OrderBy(volume => volume.priority).Take(24).ToArray();
                foreach (var volume in volumes)
                {
                    var internalProfile = FogRead(volume, "m_InternalProfile") as PostProcessProfile;
                    // The instanced profile is preferred when one exists. Unity's null test means
                    // a destroyed instance falls back to the shared profile.
                    var profile = internalProfile ? internalProfile : volume.sharedProfile;
                    // A volume on layer 5 tests bit 1<<5 = 32, so it is included only when the
                    // camera's volume mask has bit 32 set.
                    bool cameraMaskIncludes = (layer.volumeLayer.value & (1 << volume.gameObject.layer)) != 0;
                    // targetMatches is true when the volume has no target layer or targets this
                    // very layer.
                    Write($"FOG VOLUME name={volume.name} id={volume.GetInstanceID()} scene={volume.gameObject.scene.name} active={volume.isActiveAndEnabled} layer={volume.gameObject.layer} cameraVolumeMaskIncludes={cameraMaskIncludes} targetLayer={(volume.targetLayer ? volume.targetLayer.GetInstanceID() : 0)} targetMatches={!volume.targetLayer || volume.targetLayer == layer} global={volume.isGlobal} priority={volume.priority} weight={volume.weight} blendDistance={volume.blendDistance} profile={(profile ? profile.name : "none")} existingInstancedProfile={(internalProfile != null)} localBlendWeightNotInferred=True");
                    if (profile)
                    {
                        // Null setting entries are skipped. Matching again uses only the type's
                        // simple name.
                        foreach (var setting in profile.settings.Where(setting =>
                            setting && setting.GetType().Name == "RampFog"))
                        {
                            FogSettings(label, "volume:" + volume.name, setting);
                        }
                    }
                }
                Write("FOG VOLUMES listed=" + volumes.Length + " cap=24 ordering=priority activeObjectInventoryNotFinalBlend=True");
            }
            // This scan includes loaded assets that are not in the scene, and it finds only
            // shaders already loaded. It runs once after all layers, takes at most 4 matches, and
            // needs an exact name match.
            foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>().Where(shader => shader && shader.name == "Hidden/PostProcess/RampFog").Take(4))
            {
                Write("FOG RAMP SHADER existingLoaded=True name=" + shader.name + " instanceId=" + shader.GetInstanceID() + " supported=" + shader.isSupported + " noShaderFindOrLoad=True");
            }
            // These values are fixed text written on every run, not read from any runtime object.
            Write("FOG INSTALLED DEFAULTS source=RampFog-constructor-IL notRuntimeBlend=True fogIntensity=0.5 fogPower=1 fogZero=0 fogOne=1 fogHeightStart=0 fogHeightEnd=100 fogHeightIntensity=0 fogColors=white skyboxStrength=0 registrationEvent=BeforeTransparent");
            Write("FOG PATH EVIDENCE installedRoR2AssemblyRampFogRendererUses=LegacyShaderAPI.Find(Hidden/PostProcess/RampFog),propertySheets,BlitFullscreenTriangle builtinFogInstalledSupportConditions=layerFogEnabled,RenderSettingsFog,noSRP,deferredFogShaderSupported,DeferredShading observedSupportOrBundlesDoNotProveGpuInvocation=True noMutation=True");
        }

        /// <summary>
        /// Writes one line per RampFog-like object, reading each named parameter and then that
        /// parameter's value and overrideState. A null setting produces a single missing line
        /// instead.
        /// </summary>
        private void FogSettings(string label, string source, object setting)
        {
            if (setting == null)
            {
                Write("FOG RAMP SETTING label=" + label + " source=" + source + " missing=True");
                return;
            }
            string result = "FOG RAMP SETTING label=" + label + " source=" + source + " type=" + setting.GetType().FullName + " object=" + FogDescribe(setting);
            foreach (var name in new[] { "enabled", "fogIntensity", "fogPower", "fogZero", "fogOne", "fogHeightStart", "fogHeightEnd", "fogHeightIntensity", "fogColorStart", "fogColorMid", "fogColorEnd", "skyboxStrength" })
            {
                var parameter = FogRead(setting, name);
                // A parameter with value 0.5 and override on appends "
                // fogIntensity=0.5/override=True". An absent parameter prints
                // absent-or-unsupported on both sides.
                result += " " + name + "=" + FogDescribe(FogRead(parameter, "value")) + "/override=" + FogDescribe(FogRead(parameter, "overrideState"));
            }
            Write(result);
        }

        /// <summary>
        /// Walks from the runtime type toward object, checking declared fields first and then
        /// properties at each level. This reaches private members of base classes, and a
        /// derived-level member shadows a base one. Indexed properties are skipped. Any exception
        /// yields null, as does a null owner, so callers cannot tell an absent member from one
        /// whose getter threw.
        /// </summary>
        private static object FogRead(object owner, string name)
        {
            if (owner == null) return null;
            try
            {
                for (Type type = owner.GetType(); type != null; type = type.BaseType)
                {
                    var field = type.GetField(name, BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                    if (field != null) return field.GetValue(owner);
                    var property = type.GetProperty(name, BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                    if (property != null && property.GetIndexParameters().Length == 0)
                        return property.GetValue(owner, null);
                }
            }
            catch { return null; }
            return null;
        }

        /// <summary>
        /// A live Unity object prints as name#instanceId(Type). A destroyed Unity object fails the
        /// truthiness test and falls through to Convert.ToString. Other values use the invariant
        /// culture, so 0.5 never prints as "0,5".
        /// </summary>
        private static string FogDescribe(object value)
        {
            if (value == null) return "absent-or-unsupported";
            var unity = value as UnityEngine.Object;
            if (unity) return unity.name + "#" + unity.GetInstanceID() +
                "(" + unity.GetType().Name + ")";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static string FallQueueReadback(
            CharacterNetworkTransform cnt
        )
        {
            return OathfallValidation.PadReceivedSnapshotWitness.QueueReadback(
                cnt
            );
        }

        /// <summary>
        /// Only a non-host instance in full mode reacts, and only to phases starting with "full-"
        /// under an ordinal comparison. HandlePadPhase gets first refusal. Every call that passes
        /// both tests starts its own coroutine.
        /// </summary>
        public void HandleFullClientPhase(string phase)
        {
            if (host || !full || string.IsNullOrEmpty(phase) ||
                !phase.StartsWith("full-", StringComparison.Ordinal))
            {
                return;
            }
            if (HandlePadPhase(phase))
            {
                return;
            }
            StartCoroutine(FullClientActionGuarded(phase));
        }

        /// <summary>
        /// The inner routine is stepped by hand because C# forbids yield return inside a try that
        /// has a catch. An exception from any step, including steps of routines nested by manual
        /// MoveNext, records a failed check, acknowledges FAIL and ends the wrapper.
        /// </summary>
        private IEnumerator FullClientActionGuarded(string phase)
        {
            var routine = FullClientAction(phase);
            while (true)
            {
                bool next;
                try { next = routine.MoveNext(); }
                catch (Exception exception)
                {
                    Check(
                        false,
                        "FULL client action " + phase + " " + exception
                    );
                    Signal("full-client-ack", phase + "|FAIL");
                    break;
                }
                if (!next) break;
                yield return routine.Current;
            }
        }

        private IEnumerator FullClientAction(string phase)
        {
            // "full-pickup|1234" splits into the action "full-pickup" and id 1234. A malformed
            // phase ends with no acknowledgement, so the asking side waits until its own deadline.
            var fields = phase.Split('|');
            uint id;
            if (fields.Length != 2 || !uint.TryParse(fields[1], out id))
            {
                yield break;
            }
            PrepareRegionalAudioClientExit(fields[0]);
            // Polls once per frame for up to 15 real seconds, unaffected by timeScale. It waits
            // for a living local body, the object with that netId in the client scene, and local
            // authority over the body.
            float bootstrapUntil = Time.realtimeSinceStartup + 15.0f;
            CharacterBody owner = null;
            GameObject target = null;
            while (Time.realtimeSinceStartup < bootstrapUntil)
            {
                // Takes the first local user whose cached body exists and has a living health
                // component.
                owner = LocalUserManager.readOnlyLocalUsersList
                    .Select(u => u.cachedBody)
                    .FirstOrDefault(b => b && b.healthComponent && b.healthComponent.alive);
                target = ClientScene.FindLocalObject(new NetworkInstanceId(id));
                if (owner && target && Util.HasEffectiveAuthority(owner.gameObject)) break;
                yield return null;
            }
            // Checked again because the loop may have ended by timeout instead of break.
            if (!owner || !target || !Util.HasEffectiveAuthority(owner.gameObject))
            {
                Check(false, "FULL actual owner/target unavailable " + phase);
                Signal("full-client-ack", phase + "|FAIL");
                yield break;
            }
            // The own-pod exit is bounded to 10 real seconds. Any vehicle that is not a survivor
            // pod, or whose passenger is someone else, fails at once rather than forcing an
            // ejection.
            float podDeadline = Time.realtimeSinceStartup + 10.0f;
            // Starting at zero makes the first interaction attempt immediate. Later attempts are
            // spaced at least 0.5 s apart.
            float nextPodAttempt = 0.0f;
            while (owner && owner.currentVehicle &&
                Time.realtimeSinceStartup < podDeadline)
            {
                var vehicle = owner.currentVehicle;
                var pod = vehicle.GetComponentInParent<SurvivorPodController>();
                var interactor = owner.GetComponent<Interactor>();
                if (!pod || vehicle.currentPassengerBody != owner)
                {
                    Check(false, "FULL unsupported vehicle, no forced ejection");
                    Signal("full-client-ack", phase + "|FAIL");
                    yield break;
                }
                if (Time.realtimeSinceStartup >= nextPodAttempt && interactor &&
                    vehicle.GetInteractability(interactor) ==
                        Interactability.Available)
                {
                    nextPodAttempt = Time.realtimeSinceStartup + 0.5f;
                    Write("FULL native own-pod Interactor exit before fixture relocation owner=" + owner.netId);
                    interactor.AttemptInteraction(vehicle.gameObject);
                }
                yield return null;
            }
            // Fails when the deadline passed with the body still seated or the body is gone.
            if (!owner || owner.currentVehicle)
            {
                Check(false, "FULL bounded native pod exit failed");
                Signal("full-client-ack", phase + "|FAIL");
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.3f);
            // This action hands control entirely to GroveReactionClient. No acknowledgement is
            // sent from this method for it.
            if (fields[0] == "full-grove-reaction")
            {
                var reaction = GroveReactionClient(owner, phase);
                while (reaction.MoveNext())
                {
                    yield return reaction.Current;
                }
                yield break;
            }
            Vector3 old = target.transform.position;
            // The default start is 2.2 m toward negative z and 1.4 m up from the target: a target
            // at (10,0,10) gives (10,1.4,7.8). A pickup starts 0.8 m straight above instead, and a
            // fall uses a fixed layout point that ignores the target.
            Vector3 start = old + Vector3.back * 2.2f + Vector3.up * 1.4f;
            if (fields[0] == "full-pickup")
            {
                start = old + Vector3.up * 0.8f;
            }
            if (fields[0] == "full-fall")
            {
                start = OathfallLayout.FallProbe;
            }
            Write("FIXTURE FULL owner-only native TeleportHelper for interaction " + phase + " owner=" + owner.netId + " from=" + owner.footPosition + " target=" + start + " (not traversal evidence)");
            if (fields[0] == "full-fall")
            {
                // The trace begins before the teleport, so its first sample is the owner's
                // pre-teleport state.
                OathfallValidationFallTrace.Begin(
                    gameObject,
                    owner,
                    "actual-owner-before-teleport"
                );
            }
            // Clearing movement input keeps the body from walking off the placed point.
            owner.inputBank.moveVector = Vector3.zero;
            TeleportHelper.TeleportBody(owner, start);
            if (fields[0] == "full-fall")
            {
                // A fall acknowledges PASS after 0.2 s without any interaction, so PASS only means
                // the teleport was issued.
                yield return new WaitForSecondsRealtime(0.2f);
                Signal("full-client-ack", phase + "|PASS");
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.8f);
            // For a pickup, a target that is gone while the owner is still present is accepted, as
            // the log line states, leaving consumption to be proven by the host's inventory.
            if (fields[0] == "full-pickup" && owner && !target)
            {
                Write("FULL native pickup target vanished after owner arrival; host inventory must prove consumption");
                Signal("full-client-ack", phase + "|PASS");
                yield break;
            }
            if (!owner || !target)
            {
                Signal("full-client-ack", phase + "|FAIL");
                yield break;
            }
            var interactorAfter = owner.GetComponent<Interactor>();
            if (!interactorAfter)
            {
                Check(false, "FULL owner lacks native Interactor");
                Signal("full-client-ack", phase + "|FAIL");
                yield break;
            }
            // Aims from the input bank's aim origin toward the target before the native
            // interaction is attempted directly on it.
            owner.inputBank.aimDirection =
                (target.transform.position - owner.inputBank.aimOrigin).normalized;
            Write("FULL native owner Interactor.AttemptInteraction " + phase + " actualDistance=" + Vector3.Distance(owner.corePosition, target.transform.position));
            interactorAfter.AttemptInteraction(target);
            yield return new WaitForSecondsRealtime(0.3f);
            Signal("full-client-ack", phase + "|PASS");
        }

        /// <summary>
        /// The host-side request. The netId comes from the nearest NetworkIdentity on the target or
        /// its parents, and a target without one records a failure and sends nothing.
        /// </summary>
        private IEnumerator AskClient(string action, GameObject target)
        {
            var identity = target
                ? target.GetComponentInParent<NetworkIdentity>()
                : null;
            if (!identity)
            {
                Check(false, "FULL target lacks actual native network identity " + action);
                yield break;
            }
            string phase = action + "|" + identity.netId.Value;
            Signal("phase", phase);
            // Waits at most 32 real seconds and ends 50 s before the diagnostic deadline. With now
            // = 100 and a deadline of 400 it stops at min(350, 132) = 132.
            float until = Mathf.Min(
                DiagnosticDeadline - 50.0f,
                Time.realtimeSinceStartup + 32.0f
            );
            // Only an acknowledgement naming this exact phase ends the wait early, so a leftover
            // ack for another phase is ignored. A timeout fails the check below.
            while (ReadSignal("full-client-ack") != phase + "|PASS" &&
                ReadSignal("full-client-ack") != phase + "|FAIL" &&
                Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            Check(ReadSignal("full-client-ack") == phase + "|PASS",
                "FULL authenticated owner attempted actual native interaction " +
                phase);
        }

        /// <summary>
        /// Host-only stage runner. The failure count is snapshotted first, and the run stops after
        /// any stage during which it grew. The tunnel and detour probes, when requested, run alone
        /// and return.
        /// </summary>
        private IEnumerator FullStageChecks()
        {
            if (!host || !full || !NetworkServer.active)
            {
                Check(false, "FULL requires explicit full host/server");
                yield break;
            }
            int before = failures;
            Write("FULL BEGIN natural gameplay lifecycle; fixture invulnerability/money and logged accelerated boss DamageInfo allowed; NOT balance/difficulty proof");
            if (requestedSeed.HasValue)
            {
                CaptureTraversalInteractables();
                TraversalReplayGoalPreflight();
            }
            // The tunnel probe requires the lifecycle-only mode with neither interaction-only nor
            // the detour probe set. Otherwise the check records a failure and the method returns.
            if (Environment.GetCommandLineArgs().Contains(
                    "--oathfall-tunnel-traversal-probe"))
            {
                Check(
                    lifecycleOnly &&
                    !interactionsOnly && !DetourProbeRequested,
                    "TUNNEL TRAVERSAL explicit isolated lifecycle fixture required"
                );
                if (!lifecycleOnly ||
                    interactionsOnly || DetourProbeRequested)
                {
                    yield break;
                }
                Write("SCOPE PRIVATE tunnel-only traversal: Sjorn/Meltatix both directions, four real native motor cases; original20 walks, other12 branches, pads and teleporter lifecycle OMITTED, no complete-stage claim");
                var tunnelTraversal = TraverseLivingBranches(true);
                while (tunnelTraversal.MoveNext())
                {
                    yield return tunnelTraversal.Current;
                }
                yield break;
            }
            if (DetourProbeRequested)
            {
                var probe = LocalTraversalDetourProbe();
                while (probe.MoveNext()) yield return probe.Current;
                yield break;
            }
            if (lifecycleOnly)
            {
                Write("SCOPE lifecycle-only: pad matrix OMITTED; requires separate unchanged-source paired pad evidence; not a single full-stage clearance");
            }
            else
            {
                var pads = FullJumpPadChecks();
                while (pads.MoveNext()) yield return pads.Current;
            }
            // Any failed check during the pad stage stops everything after it.
            if (failures > before) yield break;
            if (Environment.GetCommandLineArgs().Contains("--oathfall-pads-only"))
            {
                // This runs after the pad stage, so combining pads-only with lifecycle-only, where
                // pads were skipped, fails this check. The method returns either way.
                Check(!lifecycleOnly && !interactionsOnly && !DetourProbeRequested, "PAD MATRIX ONLY requires full unchanged88-episode fixture");
                Write("SCOPE PRIVATE pad-matrix-only: original full88 owner/observer episodes; walking/branches/teleporter/loot/plant response OMITTED, no complete-stage claim");
                yield break;
            }
            if (interactionsOnly)
            {
                Write("SCOPE interaction-only: original walking routes, crystal branches and pad matrix OMITTED. Independent recovery/loot/plant/teleporter/Bazaar evidence only; NOT traversal or complete-stage acceptance.");
            }
            else
            {
                // Walking routes run before branch traversal, and each is gated on the failure
                // count.
                var five = TraversalValidation();
                while (five.MoveNext()) yield return five.Current;
                if (failures > before) yield break;
                var branches = TraverseLivingBranches(false);
                while (branches.MoveNext()) yield return branches.Current;
                if (failures > before) yield break;
            }
            var recovery = FallRecoveryCheck();
            while (recovery.MoveNext()) yield return recovery.Current;
            if (failures > before) yield break;
            var loot = ChestAndPickupCheck();
            while (loot.MoveNext()) yield return loot.Current;
            if (failures > before) yield break;
            // The grove step sends the player's own object as the target, so the phase carries the
            // player's netId.
            var grove = AskClient("full-grove-reaction", player.gameObject);
            while (grove.MoveNext()) yield return grove.Current;
            if (failures > before) yield break;
            var lifecycle = TeleporterLifecycleCheck();
            while (lifecycle.MoveNext()) yield return lifecycle.Current;
            Write("FULL LIMIT accelerated lifecycle proves native traversal/interaction/AI/boss/charge/progression contracts only; not encounter balance, all seeds, latejoin or subjective art approval");
        }

        /// <summary>
        /// Looks the prefab up by name in BodyCatalog and returns the result unchanged.
        /// </summary>
        private static GameObject FullBodyPrefab(string name)
        {
            return BodyCatalog.FindBodyPrefab(name);
        }
    }
}
