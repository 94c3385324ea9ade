/*
 * Gathers diagnostic evidence for a two-peer network check of a Tiamat grab and release. It
 * renders an off-screen snapshot of the owner and victim models and queues it with JSON metadata.
 * It dumps the victim's transform hierarchy to a JSON file, and on the client it builds up
 * per-frame release measurements that CheckReleaseEvidence judges against fixed limits. Attach
 * adds the component only when a peer flag is on the command line; Awake then resolves the
 * coordination folder and role log and runs RunPeer through Guarded, which turns exceptions into
 * failures before calling Finish. Write appends timestamped lines to the role log, and Check and
 * Error count failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon {
	internal sealed partial class ValidationMin2Peers : MonoBehaviour {
		/// <summary>
		/// Forces both models visible and their mesh renderers on, renders one frame from a
		/// throwaway camera into an 800x600 target, and copies the pixels into a texture. It queues
		/// that texture with a JSON PeerPairFrame in pendingPairFrames, and the finally block puts
		/// every visibility and renderer setting back as it was.
		/// </summary>
		private void CaptureTiamatPeerPair(CharacterBody owner, CharacterBody victim, TiamatFlameChokeState state, int index, float requestedAge) {
			Transform ownerModel = owner.modelLocator ? owner.modelLocator.modelTransform : null;
			Transform victimModel = victim.modelLocator ? victim.modelLocator.modelTransform : null;
			if (!ownerModel || !victimModel) throw new InvalidOperationException("Actual native pair models unavailable");
			// Unity's bool conversion drops missing CharacterModel components here, so
			// savedVisibility lines up index by index with models for the restore loop.
			var models = new[] { ownerModel.GetComponent<CharacterModel>(), victimModel.GetComponent<CharacterModel>() }
				.Where(model => model).ToArray();
			var savedVisibility = models.Select(model => model.visibility).ToArray();
			// Distinct keeps a renderer shared by both hierarchies from being saved twice, so
			// savedEnabled and savedForced match renderers by index.
			var renderers = ownerModel.GetComponentsInChildren<Renderer>(true)
				.Concat(victimModel.GetComponentsInChildren<Renderer>(true))
				.Where(renderer => renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
				.Distinct().ToArray();
			// At least one renderer is needed because renderers[0] seeds the combined bounds.
			if (renderers.Length == 0) throw new InvalidOperationException("Actual pair has no native mesh renderers");
			var savedEnabled = renderers.Select(renderer => renderer.enabled).ToArray();
			var savedForced = renderers.Select(renderer => renderer.forceRenderingOff).ToArray();
			var cameraObject = new GameObject("Min2ActualNativePairObserverCamera");
			var camera = cameraObject.AddComponent<Camera>(); NativePresentationCamera native = null;
			var target = NativePresentationCamera.Target(800, 600); var screenshot = new Texture2D(800, 600, TextureFormat.RGB24, false);
			// ownsScreenshot becomes true once the texture is handed to pendingPairFrames, which
			// stops the finally block from destroying a queued image.
			var previousTarget = RenderTexture.active; bool ownsScreenshot = false;
			// When the lookup finds no UpdateMaterials method, the ?.Invoke calls are skipped and
			// only the visibility field changes.
			var updateMaterials = typeof(CharacterModel).GetMethod("UpdateMaterials", flags);
			// Indices below 3 are labelled as hold frames and the rest as release frames, so index
			// 1 on the host ends in "-hold1" and index 3 ends in "-release3".
			string label = "pantheon-native-pair-" + (host ? "host" : "client") + "-" + current[0] + "-" + current[4] + "-" + (index < 3 ? "hold" : "release") + index;
			try {
				foreach (var model in models) { model.visibility = VisibilityLevel.Visible; updateMaterials?.Invoke(model, null); }
				foreach (var renderer in renderers) { renderer.enabled = true; renderer.forceRenderingOff = false; }
				Bounds bounds = renderers[0].bounds;
				foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
				// The extent is the largest bounds dimension, but never less than 3. For a
				// 1.8-unit-tall pair it is 3, which puts the camera 5.25 units from the centre and
				// the far plane at 48.
				float extent = Mathf.Max(3f, Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)));
				cameraObject.transform.position = bounds.center + new Vector3(.75f, .25f, .85f).normalized * extent * 1.75f;
				cameraObject.transform.LookAt(bounds.center); camera.fieldOfView = 43f; camera.nearClipPlane = .05f;
				camera.farClipPlane = extent * 6f + 30f; camera.renderingPath = RenderingPath.DeferredShading;
				camera.clearFlags = CameraClearFlags.SolidColor;
				camera.backgroundColor = new Color(.045f, .050f, .075f);
				camera.targetTexture = target; native = new NativePresentationCamera(camera, true);
				// Making the target active is what lets ReadPixels read the rendered frame; the
				// previous active texture is restored in finally.
				camera.Render(); RenderTexture.active = target;
				screenshot.ReadPixels(new Rect(0, 0, 800, 600), 0, 0); screenshot.Apply();
				var identity = ownerModel.GetComponent<ModelIdentity>();
				// When there is no ModelIdentity or no "hand.r" name, handIndex stays -1, and
				// actualPalm falls back to the owner's core position.
				int handIndex = identity ? Array.IndexOf(identity.Names, "hand.r") : -1;
				var victimRenderers = victimModel.GetComponentsInChildren<Renderer>(true)
					.Where(renderer => renderer is SkinnedMeshRenderer || renderer is MeshRenderer).ToArray();
				// Victim-only bounds are kept apart from the combined pair bounds. With no victim
				// renderers they become a zero-size box at the victim's core.
				Bounds victimBounds = victimRenderers.Length == 0
					? new Bounds(victim.corePosition, Vector3.zero) : victimRenderers[0].bounds;
				foreach (var renderer in victimRenderers.Skip(1)) victimBounds.Encapsulate(renderer.bounds);
				// Without a TiamatFlameChokeState the phase is fixed to "NativeMainAfterGrab", and
				// the age is wall-clock time since tiamatStateBeganAt instead of the state's own
				// Elapsed.
				var captured = new PeerPairFrame { role = host ? "dedicated-server" : "client",
					utc = DateTime.UtcNow.ToString("o"), phase = state == null ? "NativeMainAfterGrab" : state.GrabPhase.ToString(),
					ownerNetId = owner.netId.ToString(), victimNetId = victim.netId.ToString(),
					frame = Time.frameCount, requestedStateAge = requestedAge, actualStateAge = state == null ? Time.realtimeSinceStartup - tiamatStateBeganAt : state.Elapsed,
					stateAgeClock = state == null ? "elapsed-since-first-observed-native-state-start" : "native-state-progress",
					renderTime = Time.time, fixedTime = Time.fixedTime, ownerAuthority = Util.HasEffectiveAuthority(owner.gameObject),
					victimAuthority = Util.HasEffectiveAuthority(victim.gameObject), ownerRoot = owner.transform.position,
					victimRoot = victim.transform.position, nativeVictimCore = victim.corePosition,
					actualPalm = handIndex >= 0 ? identity.Bones[handIndex].TransformPoint(new Vector3(.025f, -.12f, .065f)) : owner.corePosition,
					actualVictimMeshBoundsCenter = victimBounds.center,
					renderedReferenceContract = "native core and actual renderer bounds recorded separately; mesh bounds center is not an anatomical grip anchor or proof of visual contact" };
				pendingPairFrames.Add(new PendingPairFrame { image = screenshot, label = label, json = JsonUtility.ToJson(captured, true) });
				ownsScreenshot = true;
				Write("TIAMAT-ACTUAL-PAIR-CAPTURE " + label + " actualStateAge=" + captured.actualStateAge.ToString("F4") + " owner=" + captured.ownerNetId + " victim=" + captured.victimNetId + " nativeCore=" + captured.nativeVictimCore.ToString("F4") + " actualMeshBoundsCenter=" + captured.actualVictimMeshBoundsCenter.ToString("F4"));
			} finally {
				// Restoring in finally means a failed render still leaves models, renderers and
				// the active render texture as they were before the capture.
				native?.Dispose(); RenderTexture.active = previousTarget;
				for (int i = 0; i < models.Length; i++) if (models[i]) { models[i].visibility = savedVisibility[i]; updateMaterials?.Invoke(models[i], null); }
				for (int i = 0; i < renderers.Length; i++) if (renderers[i]) { renderers[i].enabled = savedEnabled[i]; renderers[i].forceRenderingOff = savedForced[i]; }
				// The render target and camera are always destroyed, but the screenshot is
				// destroyed only when it was never queued.
				Destroy(cameraObject); Destroy(target); if (!ownsScreenshot) Destroy(screenshot);
			}
		}
		/// <summary>
		/// Walks from item up through its parents and stops after adding root, then reverses the
		/// names. For item Core under Model under Body, with Body as root, it gives
		/// "Body/Model/Core". An item outside root runs up to the scene root, and a missing item
		/// gives "none".
		/// </summary>
		private static string HierarchyPath(Transform root, Transform item) {
			if (!item) return "none"; var parts = new List<string>();
			for (var c = item; c; c = c.parent) { parts.Add(c.name); if (c == root) break; }
			parts.Reverse(); return string.Join("/", parts.ToArray());
		}
		/// <summary>
		/// Records where the victim's model, model base, core and aim origin sit relative to the
		/// body, plus every renderer, cloth, hurt box and collider. It writes this as JSON to the
		/// BepInEx root under a name built from the role and netId, so a second call for the same
		/// victim overwrites the file.
		/// </summary>
		private void CaptureNativeVictimHierarchy(CharacterBody victim) {
			Transform root = victim.transform; ModelLocator locator = victim.modelLocator;
			Transform model = locator ? locator.modelTransform : null;
			Transform modelBase = locator ? locator.modelBaseTransform : null;
			// coreTransform and aimOriginTransform are read by reflection; a member that isn't
			// found leaves that transform null, and its path becomes "none".
			PropertyInfo coreProperty = typeof(CharacterBody).GetProperty("coreTransform", flags);
			FieldInfo aimField = typeof(CharacterBody).GetField("aimOriginTransform", flags);
			Transform aim = aimField != null ? aimField.GetValue(victim) as Transform : null;
			Transform core = coreProperty != null ? coreProperty.GetValue(victim, null) as Transform : null;
			// Children of the body and of the model are merged because the model may not sit under
			// the body (see modelDetachedFromBody). Distinct removes the overlap when it does.
			var renderers = victim.GetComponentsInChildren<Renderer>(true).Concat(model ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0]).Distinct().ToArray();
			var cloths = victim.GetComponentsInChildren<Cloth>(true).Concat(model ? model.GetComponentsInChildren<Cloth>(true) : new Cloth[0]).Distinct().ToArray();
			var hurtBoxes = victim.GetComponentsInChildren<RoR2.HurtBox>(true).Concat(model ? model.GetComponentsInChildren<RoR2.HurtBox>(true) : new RoR2.HurtBox[0]).Distinct().ToArray();
			var colliders = victim.GetComponentsInChildren<Collider>(true).Concat(model ? model.GetComponentsInChildren<Collider>(true) : new Collider[0]).Distinct().ToArray();
			var data = new NativeVictimHierarchy { victimNetId = victim.netId.ToString(), modelBasePath = HierarchyPath(root, modelBase), modelPath = HierarchyPath(root, model), corePath = HierarchyPath(root, core), aimOriginPath = HierarchyPath(root, aim), rendererCount = renderers.Length, skinnedRendererCount = renderers.Count(renderer => renderer is SkinnedMeshRenderer), clothCount = cloths.Length, coreUnderModel = (bool)core && (bool)model && core.IsChildOf(model), coreUnderModelBase = (bool)core && (bool)modelBase && core.IsChildOf(modelBase), aimUnderModel = (bool)aim && (bool)model && aim.IsChildOf(model), aimUnderModelBase = (bool)aim && (bool)modelBase && aim.IsChildOf(modelBase), modelDetachedFromBody = model && !model.IsChildOf(root), modelDetachedFromModelBase = model && modelBase && !model.IsChildOf(modelBase), renderers = renderers.Select(renderer => renderer.GetType().FullName + " " + HierarchyPath(root, renderer.transform)).ToArray(), cloth = cloths.Select(component => HierarchyPath(root, component.transform)).ToArray(), hurtBoxes = hurtBoxes.Select(box => HierarchyPath(root, box.transform) + " underModel=" + (model ? box.transform.IsChildOf(model).ToString() : "False") + " underModelBase=" + (modelBase ? box.transform.IsChildOf(modelBase).ToString() : "False") + " healthBody=" + (box.healthComponent && box.healthComponent.body ? box.healthComponent.body.netId.ToString() : "none")).ToArray(), colliders = colliders.Select(collider => collider.GetType().Name + " " + HierarchyPath(root, collider.transform) + " trigger=" + collider.isTrigger + " underModel=" + (model && collider.transform.IsChildOf(model)) + " underModelBase=" + (modelBase && collider.transform.IsChildOf(modelBase))).ToArray() };
			string name = "pantheon-native-victim-hierarchy-" + (host ? "host" : "client") + "-" + victim.netId + ".json";
			File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, name), JsonUtility.ToJson(data, true));
			Write("TIAMAT-NATIVE-HIERARCHY file=" + name + " modelBase=" + data.modelBasePath + " model=" + data.modelPath + " core=" + data.corePath + " aim=" + data.aimOriginPath + " renderers=" + data.rendererCount + " cloth=" + data.clothCount);
		}
		/// <summary>
		/// A NaN releaseRejectBefore marks that no rejectUpdatesBeforeTime baseline has been taken
		/// yet for this release.
		/// </summary>
		private void ResetReleaseEvidence() {
			releasePrevious = releaseSeen = releaseCompleted = false;
			releaseFinite = releaseHistoryUntouched = true;
			releaseFirstExtra = releaseMaxStep = releaseMaxCorrectionStep = releasePeakResidual =
				releaseFinalCorrection = releaseMaxAge = releaseNextLog = 0f; releaseFrames = 0;
			releaseRejectBefore = float.NaN;
		}
		/// <summary>
		/// Runs only on a client with a victim and reads the pair object's members by name through
		/// PairValue. Every call, active or not, stores root, core and native positions as the
		/// previous sample for the next call.
		/// </summary>
		private void ObserveReleaseEvidence(object pair) {
			if (pair == null || !tiamatVictim || NetworkServer.active) return;
			bool handoff = PairValue<bool>(pair, "handoffActive"); bool pending = PairValue<bool>(pair, "pendingTerminal");
			var active = handoff || pending;
			var native = PairValue<Vector3>(pair, "NativePosition"); var root = tiamatVictim.transform.position;
			var core = tiamatVictim.corePosition;
			var nt = tiamatVictim.GetComponent<CharacterNetworkTransform>();
			var rejectField = typeof(CharacterNetworkTransform).GetField("rejectUpdatesBeforeTime",
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// NaN stands for a missing CharacterNetworkTransform or field. The first call records
			// a baseline, and any later non-NaN value that differs from it clears
			// releaseHistoryUntouched for good.
			float rejectBefore = nt && rejectField != null ? (float)rejectField.GetValue(nt) : float.NaN;
			if (float.IsNaN(releaseRejectBefore)) releaseRejectBefore = rejectBefore;
			else if (!float.IsNaN(rejectBefore)) releaseHistoryUntouched &= rejectBefore == releaseRejectBefore;
			if (active) {
				float age = PairValue<float>(pair, "handoffAge"), residual = PairValue<float>(pair, "handoffResidual");
				float rootStep = releasePrevious ? Vector3.Distance(root, releaseLastRoot) : 0f;
				float nativeStep = releasePrevious ? Vector3.Distance(native, releaseLastNative) : 0f;
				// The correction step is how far the root moved beyond the native ledger's own
				// motion. If the root moved (0.10,0,0) and native moved (0.07,0,0), it is 0.03.
				float correctionStep = releasePrevious ? (root - releaseLastRoot - (native - releaseLastNative)).magnitude : 0f;
				// Only the first active frame sets releaseFirstExtra. Because releasePrevious is
				// also set on inactive calls, that frame is compared against the last frame before
				// the handoff began.
				if (!releaseSeen) releaseFirstExtra = Mathf.Max(0f, rootStep - nativeStep);
				releaseSeen = true; releaseFrames++;
				releaseFinite &= !float.IsNaN(age) && !float.IsInfinity(age) && !float.IsNaN(residual) && !float.IsInfinity(residual);
				releaseMaxAge = Mathf.Max(releaseMaxAge, age); releasePeakResidual = Mathf.Max(releasePeakResidual, residual);
				releaseMaxStep = Mathf.Max(releaseMaxStep, rootStep);
				releaseMaxCorrectionStep = Mathf.Max(releaseMaxCorrectionStep, correctionStep);
				// Trace lines are throttled to one per 0.015 unscaled seconds and stop after the
				// first 100 active frames.
				if (Time.unscaledTime >= releaseNextLog && releaseFrames <= 100) {
					releaseNextLog = Time.unscaledTime + .015f;
					var modelRoot = tiamatVictim.modelLocator ? tiamatVictim.modelLocator.modelTransform : null;
					Write("TIAMAT-RELEASE-TRACE frame=" + Time.frameCount + " pending=" + pending + " handoff=" + handoff +
						" age=" + age.ToString("F4") + " duration=" + PairValue<float>(pair, "handoffDuration").ToString("F4") +
						" deltaTime=" + Time.deltaTime.ToString("F4") +
						" rootStep=" + rootStep.ToString("F4") + " nativeStep=" + nativeStep.ToString("F4") +
						" correctionStep=" + correctionStep.ToString("F4") +
						" coreStep=" + (releasePrevious ? Vector3.Distance(core, releaseLastCore) : 0f).ToString("F4") +
						" residual=" + residual.ToString("F4") + " root=" + root.ToString("F4") +
						" core=" + core.ToString("F4") + " modelRoot=" + (modelRoot ? modelRoot.position.ToString("F4") : "missing") +
						" nativeLedger=" + native.ToString("F4") +
						" victim{" + NativePeerMotionDiagnostics(tiamatVictim) + "}"); }
			} else if (releaseSeen) {
				// The release counts as complete on the first inactive call after any active one.
				// The final residual keeps the largest value reported across such calls.
				releaseCompleted = true;
				releaseFinalCorrection = Mathf.Max(releaseFinalCorrection, PairValue<float>(pair, "handoffFinalResidual"));
			}
			releasePrevious = true; releaseLastRoot = root; releaseLastCore = core; releaseLastNative = native;
		}
		/// <summary>
		/// Hosts pass without measuring. A client passes only if a release was seen and completed,
		/// its values stayed finite, and the rejection time never changed. The first extra step and
		/// final correction must each be at most 0.08, and the maximum age at most 0.20 plus the
		/// larger frame step plus 0.001; with deltaTime 0.0167 and fixedDeltaTime 0.02 that limit
		/// is 0.221.
		/// </summary>
		private bool CheckReleaseEvidence() {
			if (NetworkServer.active) return true;
			bool accepted = releaseSeen && releaseCompleted && releaseFinite && releaseHistoryUntouched &&
				releaseFirstExtra <= .08f && releaseFinalCorrection <= .08f &&
				releaseMaxAge <= .20f + Mathf.Max(Time.deltaTime, Time.fixedDeltaTime) + .001f;
			Write("TIAMAT-RELEASE-SUMMARY observed=" + releaseSeen + " completed=" + releaseCompleted + " frames=" + releaseFrames +
				" firstStepBeyondNativeTravel=" + releaseFirstExtra.ToString("F4") +
				" maxRawRootStep=" + releaseMaxStep.ToString("F4") +
				" maxCorrectionStep=" + releaseMaxCorrectionStep.ToString("F4") +
				" peakNativeRenderResidual=" + releasePeakResidual.ToString("F4") +
				" preFinalCorrection=" + releaseFinalCorrection.ToString("F4") + " maxHandoffAge=" + releaseMaxAge.ToString("F4") +
				" nativeSnapshotRejectionUnchanged=" + releaseHistoryUntouched +
				" scope=normal-impact-only historyArrayNonmutation=source-audit-required");
			return accepted;
		}
		/// <summary>
		/// Without --pantheon-net-host or --pantheon-net-client this does nothing; otherwise it
		/// calls Validation's ConfigureBackgroundValidation before adding the component.
		/// </summary>
		internal static void Attach(GameObject plugin) {
			var arguments = Environment.GetCommandLineArgs();
			if (!arguments.Contains("--pantheon-net-host") && !arguments.Contains("--pantheon-net-client")) return;
			typeof(Validation).GetMethod("ConfigureBackgroundValidation", BindingFlags.Static | BindingFlags.NonPublic)
				.Invoke(null, null);
			plugin.AddComponent<ValidationMin2Peers>();
		}
		private void Awake() {
			var arguments = Environment.GetCommandLineArgs(); host = arguments.Contains("--pantheon-net-host");
			string value = arguments.FirstOrDefault(a => a.StartsWith("--pantheon-net-coordination=", StringComparison.Ordinal));
			// The coordination argument must carry a non-blank value after '=';
			// "--pantheon-net-coordination=coord" resolves coord to a full path and creates it.
			if (value == null || string.IsNullOrWhiteSpace(value.Substring(value.IndexOf('=') + 1)))
				throw new ArgumentException("Peer validation requires an explicit coordination directory.");
			folder = Path.GetFullPath(value.Substring(value.IndexOf('=') + 1));
			Directory.CreateDirectory(folder); log = Path.Combine(BepInEx.Paths.BepInExRootPath,
				host ? "pantheon-net-host.txt" : "pantheon-net-client.txt");
			command = Path.Combine(folder, "command.txt"); ack = Path.Combine(folder, "client-ack.txt");
			// The log is overwritten at start, so each run's file begins with this process id and
			// role line.
			File.WriteAllText(log, "Native peer diagnostic pid=" + Process.GetCurrentProcess().Id + " role=" +
				(host ? "host" : "client") + " UTC=" + DateTime.UtcNow.ToString("o") + "\n");
			// runInBackground keeps both peer processes updating while their windows lack focus.
			began = Time.realtimeSinceStartup; Application.runInBackground = true; Application.targetFrameRate = 60;
			Cursor.lockState = CursorLockMode.None;
			if (SkillsOnlyRequested) latejoinResult = "not-selected: SkillsOnly keeps native peer connected";
			// Hooking logMessageReceived makes exceptions logged anywhere in the process count as
			// failures.
			Application.logMessageReceived += Error; StartCoroutine(Guarded());
		}
		private void Write(string value) { File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + value + "\n"); }
		private void Check(bool pass, string value) { if (!pass) failures++; Write((pass ? "PASS " : "FAIL ") + value); }
		private void Error(string value, string stack, LogType type) {
			// Write errors are swallowed so that a failing log write cannot throw out of the log
			// callback.
			if (type == LogType.Exception) { failures++; try { Write("EXCEPTION " + value + " " + stack); } catch { } }
		}
		/// <summary>
		/// Steps RunPeer by hand so that an exception becomes a FAIL entry and ends the loop,
		/// because next stays false. The loop also stops once done is set, and Finish runs after
		/// either exit.
		/// </summary>
		private IEnumerator Guarded() {
			var routine = RunPeer(); while (!done) { bool next = false; try { next = routine.MoveNext(); }
				catch (Exception exception) { Check(false, exception.ToString()); } if (!next) break; yield return routine.Current; }
			Finish();
		}

	}
}
