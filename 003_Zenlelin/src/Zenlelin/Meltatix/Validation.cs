/*
 * Runs an in-game validation suite for the Meltatix survivor when the game is started with a
 * command-line flag. It writes a text report under the BepInEx root and saves PNG and OBJ captures
 * of the model. Attach adds the component, and Awake starts RunValidation alongside a realtime
 * Timeout. RunValidation waits for the survivor catalog, then steps through Checks, turning any
 * thrown exception into a failed check before calling Finish. Checks asserts catalog and loadout
 * facts, then either captures only the selection model or hosts a single-player run. In that run
 * it spawns a Meltatix body against a frozen Mercenary on a floor above the stage and drains each
 * nested check coroutine in turn; captures are queued and run in LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Zenlelin.Meltatix {
	[DefaultExecutionOrder(11000)]
	internal sealed partial class Validation : MonoBehaviour {
		/// <summary>
		/// Report path, set in Awake; the file is overwritten there, so every validation run starts
		/// a new report.
		/// </summary>
		string output;
		/// <summary>
		/// Read by the last check in Checks, which passes only when this is still zero.
		/// </summary>
		int failures;
		/// <summary>
		/// Read by Timeout: if it is still false when the timeout expires, the run is failed and
		/// finished from there.
		/// </summary>
		bool finished;
		float sampleMeanMs;
		static Hook batchAudioWait;
		/// <summary>
		/// Returns without doing anything for a null or destroyed model, because Unity objects
		/// convert to false in that case.
		/// </summary>
		internal static void MakeModelVisibleForCapture(CharacterModel model) {
			if (!model) return;
			// Preview renderers are outside RoR2's hidden item/laser child tree.
			model.visibility = (VisibilityLevel)5;
			refreshCaptureMaterials.Invoke(model, null);
		}
		internal static void Attach(GameObject plugin) {
			// Nothing happens unless the exact argument "--meltatix-validate" is present.
			// ConfigureBackgroundValidation runs before the component is added, and so before its
			// Awake.
			if (!Array.Exists(Environment.GetCommandLineArgs(), v => v == "--meltatix-validate")) return;
			ConfigureBackgroundValidation();
			plugin.AddComponent<Validation>();
		}
		void Awake() {
			output = Path.Combine(Paths.BepInExRootPath, "meltatix-validation.txt");
			File.WriteAllText(output, "Meltatix 0.2.2 runtime validation\n");
			// From here on, every Unity log message is passed to RecordRuntimeError.
			Application.logMessageReceived += RecordRuntimeError;
			Application.runInBackground = true;
			Application.targetFrameRate = 60;
			// The first check in Checks requires batch mode with an unlocked cursor, so the cursor
			// is released here.
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			// Both coroutines run side by side; Timeout does nothing if the suite has finished by
			// then.
			StartCoroutine(RunValidation());
			StartCoroutine(Timeout());
		}
		IEnumerator Timeout() {
			// Realtime seconds are used, so a changed Time.timeScale can't stretch or shorten the
			// limit.
			yield return new WaitForSecondsRealtime(1000);
			if (!finished) {
				Check(false, "Validation timeout");
				Finish();
			}
		}
		IEnumerator RunValidation() {
			while (SurvivorCatalog.survivorCount == 0) yield return null;
			// After the survivor catalog has entries, there is a further 4 realtime seconds before
			// any check runs.
			yield return new WaitForSecondsRealtime(4);
			var checks = Checks();
			while (true) {
				bool next;
				// MoveNext is called by hand inside try because C# forbids yield return inside a
				// try that has a catch. A throw becomes one failed check and skips the remaining
				// checks, but Finish is still reached.
				try { next = checks.MoveNext(); } catch (Exception e) { Check(false, e.ToString()); break; }
				if (!next) break;
				// Passing Current through lets every nested wait (null, WaitForSeconds) take
				// effect on Unity's scheduler.
				yield return checks.Current;
			}
			Finish();
		}
		IEnumerator Checks() {
			Check(Application.isBatchMode && Cursor.lockState == CursorLockMode.None,
				"Background validation has no mouse capture");
			Check(Array.Exists(SurvivorCatalog.allSurvivorDefs, v => v == Content.Survivor) &&
				!Content.Survivor.hidden &&
				!Content.Survivor.unlockableDef,
				"Meltatix visible and unlocked in survivor catalog");
			Check(RoR2.Language.GetString(Content.Survivor.displayNameToken) == "Meltatix", "Character name registered");
			Check(Content.Body.GetComponents<GenericSkill>().Length == 4,
				"Exactly four player skill slots");
			// Flattens every variant of every skill slot into one array; with 4, 3, 4 and 4
			// variants that gives the 15 the next check expects.
			var definitions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(
				Content.Body.GetComponents<GenericSkill>(),
				s => System.Linq.Enumerable.Select(s.skillFamily.variants, v => v.skillDef)));
			Check(definitions.Length == 15 && System.Linq.Enumerable.All(definitions, d => d.activationState.stateType != null),
				"All fifteen player skill states registered in four loadout families");
			// Each icon must be 128 pixels wide, and all 15 must differ; one reused icon drops the
			// Distinct count to 14.
			Check(System.Linq.Enumerable.All(definitions, d => d.icon && d.icon.texture.width == 128) &&
				System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(definitions, d => d.icon)).Count() == 15,
				"Fifteen distinct original skill icons assigned");
			// SequenceEqual also compares in component order, so the slots must appear as primary,
			// secondary, utility, special.
			Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(Content.Body.GetComponents<GenericSkill>(), s => s.skillFamily.variants.Length),
				new[] { 4, 3, 4, 4 }),
				"Loadout offers 4 primary, 3 secondary, 4 utility and 4 special choices");
			// Nested enumerators are drained with yield return so their waits run inside this
			// coroutine and their exceptions reach the try in RunValidation.
			var settings = SettingsChecks();
			while (settings.MoveNext()) yield return settings.Current;
			var native = BodyCatalog.FindBodyPrefab("MercBody");
			// Comparing skill families confirms that Meltatix got its own families and didn't change
			// the Mercenary prefab it is built on.
			Check(native.GetComponent<SkillLocator>().primary.skillFamily != Content.Body.GetComponent<SkillLocator>().primary.skillFamily, "Native Mercenary skills unchanged");
			if (Array.Exists(Environment.GetCommandLineArgs(), v => v == "--meltatix-model-only")) {
				GameObject display = Instantiate(Content.Survivor.displayPrefab, Vector3.zero, Quaternion.identity);
				yield return new WaitForSecondsRealtime(3);
				var root = display.GetComponentInChildren<MeltatixModelIdentity>().gameObject;
				// The capture is queued for LateUpdate; the two null yields that follow let it run
				// before the display is destroyed.
				poseActions.Enqueue(() => ModelPreview(root, Vector3.up * 1.2f, "selection",
					new Vector3(3f, 1.5f, 6f)));
				yield return null;
				yield return null;
				Destroy(display);
				yield break;
			}
			// Profiles are prevented from saving so the test run leaves no progress behind.
			foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
			// A non-listening host with one player slot gives a local single-player server.
			RoR2.Networking.NetworkManagerSystem.singleton.desiredHost =
				new RoR2.Networking.HostDescription(new RoR2.Networking.HostDescription.HostingParameters {
					listen = false,
					maxPlayers = 1
				});
			// Waits up to 50 realtime seconds for the pre-game controller to exist.
			float deadline = Time.realtimeSinceStartup + 50;
			while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
			Check(PreGameController.instance && UnityEngine.Networking.NetworkServer.active, "Local single-player test server starts");
			if (!PreGameController.instance) yield break;
			// StartRun is non-public, so it is invoked through reflection on the live controller.
			typeof(PreGameController).GetMethod("StartRun", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
			// Waits up to 90 seconds for a scene whose sceneDef type is Stage, then 5 more game
			// seconds before checking.
			deadline = Time.realtimeSinceStartup + 90;
			while ((!Run.instance || !Stage.instance || !SceneInfo.instance ||
				SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) &&
				Time.realtimeSinceStartup < deadline) {
				yield return null;
			}
			yield return new WaitForSeconds(5);
			Check(Run.instance && Stage.instance, "Gameplay stage loaded");
			if (!Run.instance || !Stage.instance) yield break;
			// Directors are disabled and every non-player body with a master is removed, so only
			// the two spawned bodies take part.
			foreach (var dir in FindObjectsOfType<CombatDirector>()) dir.enabled = false;
			foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) {
				if (body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player && body.master) {
					body.master.DestroyBody();
				}
			}
			// Map zones are removed before bodies are moved to the floor built far above the level
			// geometry.
			foreach (var zone in FindObjectsOfType<MapZone>()) DestroyImmediate(zone);
			// topY is the highest top of any solid world collider. DefaultIfEmpty supplies 300
			// when there is none, which puts origin at y = 500.
			float topY = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(
				System.Linq.Enumerable.Where(FindObjectsOfType<Collider>(), c => !c.isTrigger &&
					c.gameObject.layer == LayerIndex.world.intVal), c => c.bounds.max.y), 300f));
			Vector3 origin = new Vector3(0, topY + 200, 0);
			// A 300 × 300 cube, 1 unit thick, centred 0.5 below origin, so its top face lies
			// exactly at origin.
			var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
			floor.layer = LayerIndex.world.intVal;
			floor.transform.position = origin - Vector3.up * 0.5f;
			floor.transform.localScale = new Vector3(300, 1, 300);
			floor.GetComponent<Renderer>().material.color = new Color(.07f, .075f, .09f);
			// The first local user with a live cached body; if there is none, the player steps are
			// skipped.
			var player = System.Linq.Enumerable.Select(LocalUserManager.readOnlyLocalUsersList, u => u.cachedBody).FirstOrDefault(b => b);
			if (player) {
				player.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
				TeleportHelper.TeleportBody(player, origin + Vector3.left * 80);
				Freeze(player);
			}
			var ownerMaster = Spawn(Content.Body, origin, TeamIndex.Player);
			var owner = ownerMaster.GetBody();
			// Turned 80 units left of the arena centre and frozen, so the local player neither
			// gets in the way of the Meltatix body nor gets hit by its skills. Hidden invincibility
			// keeps the run from ending on a stray hit.
			owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
			// The enemy is the native Mercenary prefab on the Monster team, 1.8 units in front of
			// the owner.
			var enemyMaster = Spawn(native, origin + Vector3.forward * 1.8f, TeamIndex.Monster);
			var enemy = enemyMaster.GetBody();
			// One million health and zero regeneration let damage accumulate across checks.
			// RecalculateStats applies the new base values, and health is then set to the new
			// maximum.
			enemy.baseMaxHealth = 1000000; enemy.baseRegen = enemy.levelRegen = 0; enemy.RecalculateStats();
			enemy.healthComponent.Networkhealth = enemy.maxHealth;
			Freeze(enemy);
			yield return new WaitForSeconds(5);
			Aim(owner, enemy);
			var models = ModelChecks(owner);
			while (models.MoveNext()) yield return models.Current;
			var presentation = PresentationChecks(owner);
			while (presentation.MoveNext()) yield return presentation.Current;
			// The owner is returned to origin before each later group, because earlier skills may
			// have moved it.
			TeleportHelper.TeleportBody(owner, origin);
			var combat = CombatChecks(owner, enemy, origin);
			while (combat.MoveNext()) yield return combat.Current;
			TeleportHelper.TeleportBody(owner, origin);
			var edgeCases = CombatEdgeChecks(owner, enemy, origin);
			while (edgeCases.MoveNext()) yield return edgeCases.Current;
			TeleportHelper.TeleportBody(owner, origin);
			var alternatives = AlternativeChecks(owner, enemy, origin);
			while (alternatives.MoveNext()) yield return alternatives.Current;
			TeleportHelper.TeleportBody(owner, origin);
			var legion = LegionChecks(owner, enemy, origin);
			while (legion.MoveNext()) yield return legion.Current;
			var polish = PolishChecks(owner, enemy, origin);
			while (polish.MoveNext()) yield return polish.Current;
			var preview = PreviewClipChecks(owner, enemy, origin);
			while (preview.MoveNext()) yield return preview.Current;
			// Each master's body is destroyed, then the master object across the network; 2
			// seconds pass before the check for orphan soldiers.
			foreach (var body in new[] { ownerMaster, enemyMaster }) {
				body.DestroyBody();
				UnityEngine.Networking.NetworkServer.Destroy(body.gameObject);
			}
			yield return new WaitForSeconds(2);
			Check(!FindObjectsOfType<MeltatixSoldier>().Any(), "No orphan Meltatix soldiers remain after validation cleanup");
			var transition = StageTransitionChecks(origin);
			while (transition.MoveNext()) yield return transition.Current;
			// Passes only if no earlier check in the run failed.
			Check(failures == 0, "Full Meltatix gameplay suite completed");
		}
		IEnumerator ModelChecks(CharacterBody owner) {
			var root = owner.modelLocator.modelTransform.gameObject;
			var id = root.GetComponent<MeltatixModelIdentity>();
			var animator = root.GetComponent<Animator>();
			Check(id && id.Renderer && id.Renderer.sharedMesh.vertexCount == 38760, "Base-free supplied Meltatix model active");
			Check(System.Linq.Enumerable.All(id.LegacyRenderers, r => !r || r.forceRenderingOff),
				"Native Mercenary geometry hidden");
			// Each vertex's four bone weights must sum to 1 within 0.001.
			Check(System.Linq.Enumerable.All(id.Renderer.sharedMesh.boneWeights, w => Mathf.Abs(
					w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) < 0.001f),
				"All model vertices have normalized skin weights");
			Check(animator.avatar && animator.runtimeAnimatorController,
				"Supported native animation controller and avatar active");
			Check(System.Linq.Enumerable.All(System.Linq.Enumerable.Where(root.GetComponentsInChildren<MonoBehaviour>(true),
					c => c.GetType().Name == "InverseKinematics"), c => !c.enabled),
				"Native two-hand sword IK disabled for shield stance");
			// Each capture is queued and followed by at least one frame so LateUpdate can take it
			// at the pose being tested.
			poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.2f, "idle", new Vector3(3f, 1.5f, 6f)));
			yield return null;
			poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.2f, "back", new Vector3(-3f, 1.5f, -6f)));
			yield return null;
			// The display copy sits 15 units to the right and gets 2 seconds to set up before it
			// is inspected.
			var display = Instantiate(Content.Survivor.displayPrefab, owner.transform.position + Vector3.right * 15, Quaternion.identity);
			yield return new WaitForSeconds(2);
			var displayModel = display.GetComponentInChildren<MeltatixModelIdentity>();
			Check(displayModel.Renderer.sharedMesh == id.Renderer.sharedMesh,
				"Selection shares exact gameplay mesh and bind poses");
			Check(displayModel.GetComponent<MeltatixPose>().IsDisplay &&
				!displayModel.GetComponent<CharacterModel>().body,
				"Selection uses authored idle without gameplay body");
			Check(displayModel.GetComponentsInChildren<Collider>(true).Length == 0 &&
				displayModel.GetComponentsInChildren<Rigidbody>(true).Length == 0,
				"Selection has no gameplay collisions or ragdoll");
			poseActions.Enqueue(() => ModelPreview(displayModel.gameObject, display.transform.position + Vector3.up * 1.2f, "selection",
				new Vector3(3f, 1.5f, 6f)));
			yield return null;
			yield return null;
			Destroy(display);
			// Skills are fired with timed delays so each capture lands mid-animation: sword 0.24 s
			// after primary, shield 0.25 s into a held secondary.
			owner.skillLocator.primary.ExecuteIfReady();
			yield return new WaitForSeconds(.24f);
			poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.2f, "sword", new Vector3(3f, 1.5f, 6f)));
			yield return new WaitForSeconds(.8f);
			owner.inputBank.skill2.PushState(true);
			owner.skillLocator.secondary.ExecuteIfReady();
			yield return new WaitForSeconds(.25f);
			poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.2f, "shield", new Vector3(3f, 1.5f, 6f)));
			yield return null;
			// The secondary input is released only after the shield capture's frame.
			owner.inputBank.skill2.PushState(false);
			yield return new WaitForSeconds(.5f);
			// Moving forward for 0.6 s gives the "moving" capture a running pose; movement is
			// cleared afterwards.
			owner.inputBank.moveVector = Vector3.forward;
			yield return new WaitForSeconds(.6f);
			poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.2f, "moving", new Vector3(3f, 1.5f, 6f)));
			yield return null;
			owner.inputBank.moveVector = Vector3.zero;
			// ResetStock makes the special ready whatever its cooldown, so ExecuteIfReady fires.
			owner.skillLocator.special.ResetStock();
			owner.skillLocator.special.ExecuteIfReady();
			yield return new WaitForSeconds(.2f);
			// The check runs inside the queued action, so the spear and sword state are sampled at
			// the same late-frame moment as the capture.
			poseActions.Enqueue(() => {
				Check(id.HeldJavelin && id.HeldJavelin.activeInHierarchy &&
					id.SwordRenderer.forceRenderingOff,
					"Javelin windup visibly holds a spear");
				ModelPreview(root, owner.footPosition + Vector3.up * 1.2f,
					"javelin-windup",
					new Vector3(3f, 1.5f, 6f));
			});
			yield return new WaitForSeconds(1);
			// One second after the cast, the spear must be gone and the sword visible again.
			Check(!id.HeldJavelin.activeInHierarchy && !id.SwordRenderer.forceRenderingOff,
				"Sword returns after the javelin cast");
		}
		/// <summary>
		/// If an action throws, it has already been dequeued; any actions after it stay queued and
		/// run on the next LateUpdate.
		/// </summary>
		void LateUpdate() {
			try {
				while (poseActions.Count > 0) poseActions.Dequeue()();
			} catch (Exception e) {
				Check(false, "Final pose capture: " + e);
			}
		}
		/// <summary>
		/// Renders root alone from center + offset into a 1000 × 1000 PNG, restores the scene, then
		/// bakes the skinned mesh for a bounds check, a skin audit and an OBJ dump.
		/// </summary>
		void ModelPreview(GameObject root, Vector3 center, string label, Vector3 offset,
			float framing = 0f) {
			var identity = root.GetComponent<MeltatixModelIdentity>();
			var own = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
				root.GetComponentsInChildren<Renderer>(true), r => !r.forceRenderingOff));
			MakeModelVisibleForCapture(root.GetComponent<CharacterModel>());
			// Only renderers that were enabled are collected, so the restore below re-enables
			// exactly those. The null test there skips any destroyed in between.
			var others = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
				FindObjectsOfType<Renderer>(), r => r.enabled && !System.Linq.Enumerable.Contains(own, r)));
			foreach (var renderer in others) renderer.enabled = false;
			foreach (var renderer in own) renderer.enabled = true;
			var cameraObject = new GameObject("MeltatixReviewCamera");
			var camera = cameraObject.AddComponent<Camera>();
			camera.transform.position = center + offset;
			camera.transform.LookAt(center);
			camera.orthographic = true;
			// Soldier models are scaled to 0.45 of Meltatix's height, so the frame and the expected
			// bounds are scaled by the same factor. For a soldier, orthographicSize is 2.1 × 0.45
			// = 0.945, and the bounds must be between 0.54 and 1.8 tall.
			camera.orthographicSize = framing > 0f ? framing :
				2.1f * (identity.IsSoldier ? .45f : 1f);
			camera.farClipPlane = 100;
			camera.clearFlags = CameraClearFlags.SolidColor;
			camera.backgroundColor = new Color(.055f, .065f, .09f);
			var lightObjects = new GameObject[2];
			for (int i = 0; i < 2; ++i) {
				lightObjects[i] = new GameObject("MeltatixReviewLight");
				var light = lightObjects[i].AddComponent<Light>();
				light.type = LightType.Directional;
				// A 1.6 key light and a 0.7 fill light, with yaws of −35 and 145, lighting the
				// model from opposite sides.
				light.intensity = i == 0 ? 1.6f : 0.7f;
				lightObjects[i].transform.rotation = Quaternion.Euler(i == 0 ? 45 : 25, i == 0 ? -35 : 145, 0);
			}
			// Every other enabled scene light is switched off for the capture and switched back on
			// afterwards.
			var lights = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(FindObjectsOfType<Light>(),
				l => l.enabled && !System.Linq.Enumerable.Contains(lightObjects, l.gameObject)));
			foreach (var light in lights) light.enabled = false;
			var target = new RenderTexture(1000, 1000, 24);
			camera.targetTexture = target;
			camera.Render();
			// ReadPixels reads from RenderTexture.active, so the target is made active and the
			// previous one put back afterwards.
			var prev = RenderTexture.active;
			RenderTexture.active = target;
			var tex = new Texture2D(1000, 1000, TextureFormat.RGB24, false);
			tex.ReadPixels(new Rect(0, 0, 1000, 1000), 0, 0);
			tex.Apply();
			File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "meltatix-" + label + ".png"), tex.EncodeToPNG());
			RenderTexture.active = prev;
			foreach (var renderer in others) if (renderer) renderer.enabled = true;
			foreach (var light in lights) if (light) light.enabled = true;
			foreach (var light in lightObjects) UnityEngine.Object.Destroy(light);
			UnityEngine.Object.Destroy(cameraObject);
			UnityEngine.Object.Destroy(target);
			UnityEngine.Object.Destroy(tex);
			var mesh = new Mesh();
			identity.Renderer.BakeMesh(mesh);
			// For Meltatix the baked height must lie between 1.2 and 4 with a diagonal under 7.
			// For a soldier all three limits scale by 0.45.
			float expectedHeight = identity.IsSoldier ? .45f : 1f;
			Check(System.Linq.Enumerable.All(mesh.vertices, v => !float.IsNaN(v.x) && !float.IsInfinity(v.x)) &&
				mesh.bounds.size.y > 1.2f * expectedHeight && mesh.bounds.size.y < 4f * expectedHeight &&
				mesh.bounds.size.magnitude < 7f * expectedHeight,
				"Plausible finite skinned bounds: " + label + " " + mesh.bounds);
			SaveSkinAudit(identity, label, mesh);
			using (var obj = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "meltatix-" + label + ".obj"))) {
				// Invariant formatting keeps a decimal point in any culture; OBJ face indices are
				// 1-based, hence the +1.
				foreach (var v in mesh.vertices) obj.WriteLine(FormattableString.Invariant($"v {v.x} {v.y} {v.z}"));
				var tris = mesh.triangles;
				for (int i = 0; i < tris.Length; i += 3) obj.WriteLine("f " + (tris[i] + 1) + " " + (tris[i + 1] + 1) + " " + (tris[i + 2] + 1));
			}
			UnityEngine.Object.Destroy(mesh);
		}
		/// <summary>
		/// Aims from aimOrigin at the target's core, and turns the body to face the same way
		/// flattened onto the horizontal plane, so it doesn't tilt.
		/// </summary>
		static void Aim(CharacterBody owner, CharacterBody target) {
			owner.inputBank.aimDirection = (target.corePosition - owner.aimOrigin).normalized;
			if (owner.characterDirection) owner.characterDirection.forward =
				Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
		}
	}
}
