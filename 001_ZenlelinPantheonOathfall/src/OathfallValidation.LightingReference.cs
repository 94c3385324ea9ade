/*
 * Runs three client-side validation coroutines of the OathfallValidation behaviour, each returning
 * early or throwing when its preconditions fail. The lighting reference waits up to twelve seconds
 * for the active scene's teleporter and a rig camera, logs camera, quality and device settings,
 * and takes lighting snapshots before and after. Between them it raycasts the sight line from
 * three fixed offsets around the teleporter, captures a view from each and snapshots global
 * textures. The audio close-out disposes the regional observer and drives the unload check to its
 * end. The Newt fixture saves the profile's coins, sets them to two and exchanges named signals
 * with the host around a native purchase. DisposeNewtFlowFixture then runs in a finally block.
 */
using System;
using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Client-only diagnostic: waits a bounded time for the native teleporter
        /// and a local scene camera, then logs the rendering setup and captures
        /// three fixed world-space views of the teleporter.
        /// </summary>
        private IEnumerator CaptureLightingReference(string referenceLabel)
        {
            // Runs only on a non-host instance launched with the comparison switch; otherwise the
            // coroutine ends at once without logging.
            if (host || !Environment.GetCommandLineArgs().Contains("--oathfall-lighting-comparison"))
                yield break;
            // The label is joined into log lines and capture names, so only letters, digits,
            // hyphens and underscores are accepted; a null or empty label throws instead of
            // yielding.
            if (string.IsNullOrEmpty(referenceLabel) ||
                referenceLabel.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
                throw new ArgumentException("Simple diagnostic reference label required");

            CameraRigController rig = null;
            TeleporterInteraction teleporter = null;
            // Real time bounds the wait at twelve seconds regardless of time scale; each failed
            // attempt yields one frame.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Takes the first rig that has a scene camera; rigs without one are skipped on
                // every poll.
                rig = FindObjectsOfType<CameraRigController>().FirstOrDefault(candidate => candidate && candidate.sceneCam);
                teleporter = TeleporterInteraction.instance;
                // The teleporter must belong to the active scene, so an instance from another
                // loaded scene does not count.
                if (rig && teleporter && teleporter.gameObject.scene == SceneManager.GetActiveScene())
                    break;
                yield return null;
            }
            // Checked again because the deadline can expire without a break; the failure is logged
            // as unsupported rather than thrown.
            if (!rig || !teleporter || teleporter.gameObject.scene != SceneManager.GetActiveScene())
            {
                Write("LIGHTING REFERENCE status=UNSUPPORTED label=" + referenceLabel + " scene=" + SceneManager.GetActiveScene().name +
                    " reason=existing-native-teleporter-or-local-scene-camera-unavailable boundedWaitSeconds=12 noSpawn=True noVisualPass=True");
                yield break;
            }

            Camera sceneCamera = rig.sceneCam;
            Scene activeScene = SceneManager.GetActiveScene();
            Vector3 center = teleporter.transform.position;
            // The actor is chosen once and reused for both snapshots, matching
            // actorReselection=False in the closing line.
            CharacterBody actor = OathfallValidationNativeLighting.SelectActor(center);
            // Offsets ignore the teleporter's rotation. With the teleporter at (100,0,50), the
            // first camera sits at (118,4,32).
            Vector3[] offsets =
            {
                new Vector3(18f, 4f, -18f),
                new Vector3(-18f, 4f, -18f),
                new Vector3(0f, 4f, 24f)
            };
            // Names pair with offsets by index, so both arrays must keep the same length and
            // order.
            string[] directions = { "southeast", "southwest", "north" };
            // Kept so the closing line shows how many frames the captures spanned.
            int frameBefore = Time.frameCount;

            // Logs camera, quality and device state once before any capture, with 0 as the actor
            // id when no actor was selected.
            Write("LIGHTING REFERENCE BEGIN label=" + referenceLabel +
                " scene=" + activeScene.name +
                " sceneHandle=" + activeScene.handle +
                " teleporterInstanceId=" + teleporter.GetInstanceID() +
                " teleporterPosition=" + center +
                " cameraInstanceId=" + sceneCamera.GetInstanceID() +
                " camera=" + sceneCamera.name +
                " requestedPath=" + sceneCamera.renderingPath +
                " actualPath=" + sceneCamera.actualRenderingPath +
                " cameraMask=" + sceneCamera.cullingMask +
                " cameraHDR=" + sceneCamera.allowHDR +
                " cameraEnabled=" + sceneCamera.enabled +
                " qualityIndex=" + QualitySettings.GetQualityLevel() +
                " qualityNames=" + string.Join(",", QualitySettings.names) +
                " targetFrameRate=" + Application.targetFrameRate +
                " vsync=" + QualitySettings.vSyncCount +
                " gpu=" + SystemInfo.graphicsDeviceName +
                " api=" + SystemInfo.graphicsDeviceType +
                " colorSpace=" + QualitySettings.activeColorSpace +
                " offsetsWorldSpace=True sameOffsetsAndFovForBothStages=True noObjectOrMaterialChanges=True existingGolemInstanceId=" +
                (actor ? actor.GetInstanceID() : 0));
            OathfallValidationNativeLighting.Snapshot(referenceLabel + "-reference-before", new Action<string>(Write), actor);
            AuditFogPipeline(referenceLabel + "-reference-before", sceneCamera);

            for (int index = 0; index < offsets.Length; index++)
            {
                Vector3 from = center + offsets[index];
                // Every view aims 1.5 units above the teleporter's origin.
                Vector3 target = center + Vector3.up * 1.5f;
                Vector3 line = target - from;
                RaycastHit hit;
                // Casts against all layers (mask -1), ignoring triggers and limited to the
                // camera-target distance. For the first offset the line is (-18,-2.5,18), about
                // 25.6 units long.
                bool blocked = Physics.Raycast(from, line.normalized, out hit, line.magnitude, -1, QueryTriggerInteraction.Ignore);
                // hitBelongsToTeleporter is true when the first blocking collider sits under the
                // teleporter's transform, telling obstruction by scenery apart from hitting the
                // teleporter.
                Write("LIGHTING REFERENCE VIEW label=" + referenceLabel +
                    " direction=" + directions[index] +
                    " cameraPosition=" + from +
                    " target=" + target +
                    " fov=60 firstLineHit=" + (blocked ? hit.collider.name : "none") +
                    " hitDistance=" + (blocked ? hit.distance : 0f) +
                    " hitBelongsToTeleporter=" + (blocked && hit.collider.transform.IsChildOf(teleporter.transform)) +
                    " sceneUnchanged=" + (SceneManager.GetActiveScene() == activeScene) +
                    " teleporterStillSame=" + (TeleporterInteraction.instance == teleporter));
                // Each capture uses the same 60-degree field of view that the view line reports.
                CaptureNativeVista(referenceLabel + "-native-tp-" + directions[index], sceneCamera, from, target, 60f);
                OathfallValidationNativeLighting.SnapshotGlobalTextures(referenceLabel + "-" + directions[index] + "-after", new Action<string>(Write));
            }

            // Repeats the snapshot and fog audit after all three captures so before and after can
            // be compared.
            OathfallValidationNativeLighting.Snapshot(referenceLabel + "-reference-after", new Action<string>(Write), actor);
            AuditFogPipeline(referenceLabel + "-reference-after", sceneCamera);
            Write("LIGHTING REFERENCE END label=" + referenceLabel +
                " frameBefore=" + frameBefore +
                " frameAfter=" + Time.frameCount +
                " captures=3 fixedRelativeWorldOffsets=True actorReselection=False nativeCameraRestoredByCaptureHelper=True noProductionLightingDecision=True compareActualImagesAndObstructionsBeforeConcludingStageDefect=True");
        }

        /// <summary>Client-only: stops the regional audio observer and waits until its audio is unloaded.</summary>
        private IEnumerator CloseRegionalAudioLifecycle()
        {
            // Nothing to close on the host or when the lifecycle was never started.
            if (host || !regionalAudioLifecycleStarted)
                yield break;
            // The observer is disposed before the unload check begins.
            DisposeRegionalAudioLifecycleObserver();
            IEnumerator unloaded = CheckRegionalAudioUnloaded();
            // Forwards the inner check's yields inline; the finally disposes it when it finishes
            // or throws.
            try
            {
                while (unloaded.MoveNext())
                    yield return unloaded.Current;
            }
            finally
            {
                (unloaded as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Client side of the Newt altar fixture: on a non-savable profile it sets
        /// the lunar coins to two, performs the native purchase, and verifies the
        /// altar, coin, shop-portal and blue-indicator state. The profile is
        /// always restored afterwards.
        /// </summary>
        private IEnumerator RunNewtClientFixture(string phase)
        {
            // The phase must split on '|' into exactly two parts, the second an unsigned altar net
            // id, so "a|42" gives altarNetId 42.
            string[] parts = phase.Split('|');
            uint altarNetId;
            if (parts.Length != 2 || !uint.TryParse(parts[1], out altarNetId))
                throw new InvalidOperationException("Malformed Newt phase");
            // Requires the validation switch before anything is changed.
            if (!Environment.GetCommandLineArgs().Contains("--pantheon-validate"))
                throw new InvalidOperationException("Newt fixture requires validation NoSave policy");

            // Takes the first local user bound to a network user, then that user's NetworkUser.
            // The body-name and canSave checks let coins change only on a profile that cannot be
            // saved.
            LocalUser local = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(user => user != null && user.currentNetworkUser);
            NetworkUser networkUser = NetworkUser.readOnlyInstancesList.FirstOrDefault(user => user.localUser == local);
            if (local == null || !networkUser ||
                !local.cachedBody.name.StartsWith("ZenlelinSjornBody", StringComparison.Ordinal) ||
                local.userProfile.canSave)
                throw new InvalidOperationException("Newt fixture requires authenticated local owner and canSave=false BEFORE mutation");

            // Original coins, collected total and references are stored in fields before any
            // change, and the flag marks the fixture active.
            newtFixtureProfile = local.userProfile;
            newtFixtureUser = networkUser;
            newtOriginalCoins = newtFixtureProfile.coins;
            newtOriginalCollected = newtFixtureProfile.totalCollectedCoins;
            newtFixtureActive = true;
            try
            {
                // Coins are set on the profile and through the network command, then the host
                // receives the original coin count and the user's net id.
                newtFixtureProfile.coins = 2u;
                networkUser.CallCmdSetNetLunarCoins(2u);
                Signal("newt-client-ready", phase + "|" + newtOriginalCoins + "|" + networkUser.netId.Value);

                // Each wait is capped by its own window and a margin before DiagnosticDeadline,
                // whichever ends first: here 30 seconds or 20 before the deadline.
                float deadline = Mathf.Min(DiagnosticDeadline - 20f, Time.realtimeSinceStartup + 30f);
                while (ReadSignal("newt-go") != phase && Time.realtimeSinceStartup < deadline)
                    yield return null;
                // The signal is read again so a timeout throws, which still runs the finally
                // block.
                if (ReadSignal("newt-go") != phase)
                    throw new InvalidOperationException("Newt host did not acknowledge fixture currency synchronization");

                // The purchase is driven inline, and its acknowledgement must equal the action
                // string followed by |PASS.
                string action = "full-newt-purchase|" + altarNetId;
                IEnumerator purchase = FullClientAction(action);
                while (purchase.MoveNext())
                    yield return purchase.Current;
                if (ReadSignal("full-client-ack") != action + "|PASS")
                    throw new InvalidOperationException("Native owner Interactor attempt failed");

                GameObject altarObject = ClientScene.FindLocalObject(new NetworkInstanceId(altarNetId));
                PurchaseInteraction altar = altarObject ? altarObject.GetComponent<PurchaseInteraction>() : null;

                // Settled means the altar is unavailable, the network user's coins fell from two
                // to one, and the teleporter both plans a shop portal and shows the blue
                // indicator.
                bool NewtPurchaseSettled()
                {
                    return altar && !altar.available && networkUser.lunarCoins == 1u &&
                        TeleporterInteraction.instance &&
                        TeleporterInteraction.instance.shouldAttemptToSpawnShopPortal &&
                        NativeNewtBlueIndicator(TeleporterInteraction.instance);
                }

                // Unlike the host wait, an unsettled purchase does not throw; it is recorded as a
                // failed check and a FAIL signal.
                deadline = Mathf.Min(DiagnosticDeadline - 15f, Time.realtimeSinceStartup + 15f);
                while (Time.realtimeSinceStartup < deadline && !NewtPurchaseSettled())
                    yield return null;

                bool settled = NewtPurchaseSettled();
                Check(settled, "NEWT client native purchase coins2->1 unavailable altar replicated shop flag and native blue indicator active");
                Signal("newt-client-result", phase + (settled ? "|PASS" : "|FAIL"));

                // Waits for the host's release, up to 25 seconds or 10 before the deadline; a
                // timeout falls through to the restore.
                deadline = Mathf.Min(DiagnosticDeadline - 10f, Time.realtimeSinceStartup + 25f);
                while (ReadSignal("newt-release") != phase && Time.realtimeSinceStartup < deadline)
                    yield return null;
            }
            finally
            {
                // Runs after success, a throw or a timeout, and the restored signal is sent only
                // after cleanup.
                DisposeNewtFlowFixture();
                Signal("newt-client-restored", phase);
            }
        }
    }
}
