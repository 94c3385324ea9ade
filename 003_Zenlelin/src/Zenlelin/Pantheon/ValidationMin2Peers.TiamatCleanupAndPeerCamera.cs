/*
 * Runs two-peer checks of a grab skill's cleanup and prepares a native camera for ending-skin
 * captures. TickTiamatCleanup is polled for a "tiamat-cleanup-<mode>" command on host and client.
 * It resolves the owner and victim bodies, fires the owner's secondary skill, and watches the pair
 * diagnostic until the descriptor goes active and then clears. During the hold phase it disrupts
 * the grab according to the mode, and after 4.5 seconds it rules PASS or FAIL. TiamatCleanupHost
 * spawns each pair, writes the victim id to a shared file and drives the command. The ending-skin
 * helpers wait for a stable local camera, size a skin camera from baked mesh bounds and render
 * that camera at a bounded rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when the current command is not a tiamat-cleanup command. Every other
        /// path returns true, including ticks where the bodies are still unresolved, so the caller
        /// treats the command as handled and polls it again.
        /// </summary>
        private bool TickTiamatCleanup()
        {
            if (current == null || !current[2].StartsWith("tiamat-cleanup-", StringComparison.Ordinal))
            {
                return false;
            }
            // The mode is whatever follows the prefix, e.g. "tiamat-cleanup-owner-death" gives
            // "owner-death".
            var mode = current[2].Substring("tiamat-cleanup-".Length);
            // Age is in real time since commandAt, so the 0.15, 0.4–2.4 and 4.5 second thresholds
            // below are all relative to command arrival.
            var commandAge = Time.realtimeSinceStartup - commandAt;
            // Resolution repeats every tick until both bodies are found. Once the skill is cast it
            // stops, so a body destroyed later (owner or victim death) stays null instead of being
            // looked up again.
            if ((!cleanupOwner || !cleanupVictim) && !cleanupCast)
            {
                uint ownerNetId;
                // current[1] carries the owner's network id; a parse failure just retries on the
                // next tick.
                if (!uint.TryParse(current[1], out ownerNetId))
                {
                    return true;
                }
                // The host looks the id up in the server's object table and a client in its own
                // ClientScene table, because each peer resolves network ids locally.
                var ownerObject = host
                    ? NetworkServer.FindLocalObject(new NetworkInstanceId(ownerNetId))
                    : ClientScene.FindLocalObject(new NetworkInstanceId(ownerNetId));
                cleanupOwner = ownerObject ? ownerObject.GetComponent<CharacterBody>() : null;
                uint victimNetId;
                // The victim id comes from the file TiamatCleanupHost writes before issuing the
                // command, so both peers read the same victim.
                if (!uint.TryParse(ReadPeerRecord(Path.Combine(folder, "tiamat-victim.txt")), out victimNetId))
                {
                    return true;
                }
                var victimObject = host
                    ? NetworkServer.FindLocalObject(new NetworkInstanceId(victimNetId))
                    : ClientScene.FindLocalObject(new NetworkInstanceId(victimNetId));
                cleanupVictim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
                if (!cleanupOwner || !cleanupVictim)
                {
                    return true;
                }
                // Copies the owner's ignored-rigidbody array before the grab, with null treated as
                // empty, so the array can be compared element by element once the pair clears.
                cleanupIgnored = (cleanupOwner.characterMotor.ignoredRigidbodies ?? new Rigidbody[0]).ToArray();
                // Raw ids are cached so the diagnostic pair can still be matched after a body is
                // gone.
                cleanupOwnerId = cleanupOwner.netId.Value;
                cleanupVictimId = cleanupVictim.netId.Value;
                if (mode == "teleport")
                {
                    // The probe is attached before the cast and given the victim's root-to-foot
                    // offset, so its Received count and ExpectedFoot can be checked after the
                    // teleport.
                    cleanupTeleportProbe = cleanupVictim.gameObject.AddComponent<Min2NativeTeleportProbe>();
                    cleanupTeleportProbe.RootToFoot = cleanupVictim.transform.position - cleanupVictim.footPosition;
                }
            }
            // Waits 0.15 s after the command and casts at most once, because cleanupCast latches
            // even on the peer that lacks authority.
            if (cleanupOwner && cleanupVictim && !cleanupCast && commandAge >= 0.15f)
            {
                Check(
                    CheckNativePeerAuthority(cleanupOwner, "cleanup-owner-begin")
                    && CheckNativePeerAuthority(cleanupVictim, "cleanup-victim-begin"),
                    "cleanup actual native authority " + mode);
                cleanupCast = true;
                // Only the peer with effective authority dispatches the skill. Aim is fixed to
                // world forward, and the stock is reset so ExecuteIfReady is not refused for lack
                // of stock.
                if (Util.HasEffectiveAuthority(cleanupOwner.gameObject))
                {
                    cleanupOwner.inputBank.aimDirection = Vector3.forward;
                    cleanupOwner.skillLocator.secondary.ResetStock();
                    Check(cleanupOwner.skillLocator.secondary.ExecuteIfReady(),
                        "cleanup actual skill27 dispatch " + mode);
                }
            }
            // The diagnostic is read fresh every tick; with no owner there is none, and
            // descriptorActive is false.
            var diagnostic = cleanupOwner ? ReadPairDiagnostic(cleanupOwner) : null;
            var descriptorActive = diagnostic != null && PairValue<bool>(diagnostic, "active");
            if (descriptorActive)
            {
                var generation = PairValue<uint>(diagnostic, "generation");
                // The exact-pair flag is AND-accumulated across active ticks. It turns false for
                // good if either id mismatches, the generation is zero, or a nonzero generation
                // changes: for example 3 then 3 keeps it true, while 3 then 4 clears it.
                cleanupExactPair &= PairValue<uint>(diagnostic, "ownerId") == cleanupOwnerId
                    && PairValue<uint>(diagnostic, "victimId") == cleanupVictimId
                    && generation != 0 && (cleanupGeneration == 0 || cleanupGeneration == generation);
                cleanupGeneration = generation;
            }
            // Association latches true on the first active tick and never resets within the
            // command.
            cleanupAssociated |= descriptorActive;
            // Searches every state machine on the owner for the grab state; none found yields
            // null.
            var state = cleanupOwner
                ? cleanupOwner.GetComponents<EntityStateMachine>().Select(x => x.state)
                    .OfType<TiamatFlameChokeState>().FirstOrDefault()
                : null;
            // -1 marks that no grab state was found and is only used in log output.
            var phaseAge = state == null ? -1f : state.Elapsed;
            // Teleport traces run only between 0.4 and 2.4 s, at most every 0.05 s and capped at
            // 45 lines. That is about 40 lines over the nominal window.
            if (mode == "teleport" && cleanupVictim && commandAge >= 0.4f && commandAge <= 2.4f
                && commandAge >= cleanupNextTrace && cleanupTraceCount < 45)
            {
                cleanupNextTrace = commandAge + 0.05f;
                cleanupTraceCount++;
                Write("TIAMAT-TELEPORT-TRACE commandAge=" + commandAge.ToString("F4")
                    + " stateAge=" + phaseAge.ToString("F4")
                    + " descriptorActive=" + descriptorActive.ToString()
                    + " predictionActive=" + (diagnostic != null && PairValue<bool>(diagnostic, "predictionActive")).ToString()
                    + " foot=" + cleanupVictim.footPosition.ToString("F4")
                    + " ownerFoot=" + (cleanupOwner ? cleanupOwner.footPosition.ToString("F4") : "destroyed")
                    + " nativeLedger=" + (diagnostic != null
                        ? PairValue<Vector3>(diagnostic, "NativePosition").ToString("F4") : "none")
                    + " predictedLedger=" + (diagnostic != null
                        ? PairValue<Vector3>(diagnostic, "PredictedPosition").ToString("F4") : "none")
                    + " victim{" + NativePeerMotionDiagnostics(cleanupVictim) + "}");
            }
            // The disruptive action happens at most once, after the state reaches Hold and is at
            // least 20% of the way through that phase.
            if (!cleanupAction && descriptorActive && state != null && state.GrabPhase == TiamatGrabPhase.Hold
                && state.PhaseProgress >= 0.2f)
            {
                // Interrupt is done by whichever peer has authority over the owner, which may be
                // the client. It returns the grab's state machine to its main state.
                if (mode == "interrupt" && Util.HasEffectiveAuthority(cleanupOwner.gameObject))
                {
                    cleanupOwner.GetComponents<EntityStateMachine>()
                        .First(x => x.state == state).SetNextStateToMain();
                    cleanupAction = true;
                }
                else if (host && mode != "interrupt")
                {
                    // Every other mode acts only on the host. On a client cleanupAction stays
                    // false for these modes, and the verdict accounts for that.
                    if (mode == "teleport")
                    {
                        // Example: a victim foot at (0,0,0) is sent to (10,0,0), and the
                        // destination the check expects is (10,0.1,0). Both the probe's
                        // ExpectedFoot and the actual foot must be within 0.01 of that point.
                        var requested = cleanupVictim.footPosition + Vector3.right * 10f;
                        TeleportHelper.TeleportBody(cleanupVictim, requested);
                        var accepted = requested + Vector3.up * 0.1f;
                        Check(cleanupTeleportProbe && cleanupTeleportProbe.Received > 0
                            && Vector3.Distance(cleanupTeleportProbe.ExpectedFoot, accepted) <= 0.01f
                            && Vector3.Distance(cleanupVictim.footPosition, accepted) <= 0.01f,
                            "native teleport callback root-to-foot matches server accepted destination "
                            + accepted.ToString("F4") + " requested=" + requested.ToString("F4")
                            + " actual=" + cleanupVictim.footPosition.ToString("F4"));
                    }
                    else if (mode == "victim-death")
                    {
                        cleanupVictim.healthComponent.Suicide();
                    }
                    else if (mode == "owner-death")
                    {
                        // Removes the HiddenInvincibility buff that TiamatCleanupHost gave the
                        // owner before killing it.
                        cleanupOwner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                        cleanupOwner.healthComponent.Suicide();
                    }
                    else if (mode == "world")
                    {
                        // A world-layer cube, 2×4×2, is placed at the victim's core. It is kept in
                        // cleanupWall so TiamatCleanupHost can destroy it after the run.
                        cleanupWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        cleanupWall.name = "NativeTiamatCleanupWorldWall";
                        cleanupWall.layer = LayerIndex.world.intVal;
                        cleanupWall.transform.position = cleanupVictim.corePosition;
                        cleanupWall.transform.localScale = new Vector3(2f, 4f, 2f);
                    }
                    cleanupAction = true;
                }
                // Logged once, since this block is only entered while cleanupAction is still
                // false.
                if (cleanupAction)
                {
                    Write("TIAMAT-CLEANUP-ACTION mode=" + mode
                        + " actualStateAge=" + phaseAge.ToString("F4")
                        + " actualPhase=" + state.GrabPhase.ToString()
                        + " phaseProgress=" + state.PhaseProgress.ToString()
                        + " nativeServer=" + host.ToString());
                }
            }
            // The clear is counted only after an association was seen. The evidence below is
            // re-gathered on every later inactive tick.
            if (cleanupAssociated && !descriptorActive)
            {
                cleanupClear = true;
                if (cleanupOwner)
                {
                    // Restored means the current array equals the pre-grab copy in order; null is
                    // again treated as empty.
                    cleanupRestored = (cleanupOwner.characterMotor.ignoredRigidbodies
                        ?? new Rigidbody[0]).SequenceEqual(cleanupIgnored);
                }
                else if (mode == "owner-death")
                {
                    // With the owner destroyed in owner-death mode there is no array to compare,
                    // so the array counts as restored.
                    cleanupRestored = true;
                }
                if (cleanupVictim)
                {
                    var transform = cleanupVictim.GetComponent<CharacterNetworkTransform>();
                    // Reads the transform's newestNetSnapshot field by reflection, then that
                    // snapshot's serverTime. When either is unavailable the time becomes NaN.
                    var snapshotField = typeof(CharacterNetworkTransform).GetField("newestNetSnapshot",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var snapshot = transform && snapshotField != null ? snapshotField.GetValue(transform) : null;
                    var serverTime = snapshot == null ? float.NaN : PairValue<float>(snapshot, "serverTime");
                    // The advance flag latches when serverTime grows between two ticks. NaN on
                    // either side makes the comparison false, so a missing snapshot never counts.
                    if (!float.IsNaN(cleanupLastSnapshot) && serverTime > cleanupLastSnapshot)
                    {
                        cleanupSnapshotAdvanced = true;
                    }
                    cleanupLastSnapshot = serverTime;
                    if (mode == "teleport" && cleanupTeleportProbe && cleanupTeleportProbe.Received > 0)
                    {
                        // The accepted destination comes from the probe. Arrival is counted once
                        // the victim's foot is within 0.5 of it, and is logged only the first
                        // time.
                        cleanupTeleportPosition = cleanupTeleportProbe.ExpectedFoot;
                        if (!cleanupTeleported
                            && Vector3.Distance(cleanupVictim.footPosition, cleanupTeleportPosition) <= 0.5f)
                        {
                            cleanupTeleported = true;
                            Write("TIAMAT-TELEPORT-NATIVE-ARRIVAL callbacks="
                                + cleanupTeleportProbe.Received.ToString()
                                + " acceptedFoot=" + cleanupTeleportPosition.ToString("F4")
                                + " actualFoot=" + cleanupVictim.footPosition.ToString("F4")
                                + " victim{" + NativePeerMotionDiagnostics(cleanupVictim) + "}");
                        }
                    }
                    if (cleanupTeleported)
                    {
                        var error = Vector3.Distance(cleanupVictim.footPosition, cleanupTeleportPosition);
                        // After arrival, drift of 2 or more from the accepted foot fails
                        // retention. The failure is logged only while cleanupNoDrag is still true,
                        // so at most one such line appears.
                        if (cleanupNoDrag && error >= 2f)
                        {
                            Write("TIAMAT-TELEPORT-RETAIN-FAIL referenceFoot="
                                + cleanupTeleportPosition.ToString("F4")
                                + " actualFoot=" + cleanupVictim.footPosition.ToString("F4")
                                + " error=" + error.ToString("F4")
                                + " descriptorActive=" + descriptorActive.ToString()
                                + " predictionActive=" + (diagnostic != null && PairValue<bool>(diagnostic, "predictionActive")).ToString()
                                + " victim{" + NativePeerMotionDiagnostics(cleanupVictim) + "}");
                        }
                        cleanupNoDrag &= error < 2f;
                        if (cleanupOwner)
                        {
                            // Retention also requires the victim to stay at least 8 units from the
                            // owner, i.e. not pulled back into the grab.
                            cleanupNoDrag &= Vector3.Distance(cleanupVictim.footPosition,
                                cleanupOwner.footPosition) >= 8f;
                        }
                    }
                }
            }
            // The verdict is issued once, only after 4.5 s; until then every tick returns true and
            // keeps gathering evidence.
            if (acknowledged || commandAge < 4.5f)
            {
                return true;
            }
            acknowledged = true;
            // Death is only checked in the two death modes, where a destroyed body also counts as
            // dead; other modes pass this term.
            var nativeDeath = mode == "victim-death"
                ? !cleanupVictim || !cleanupVictim.healthComponent.alive
                : mode == "owner-death"
                    ? !cleanupOwner || !cleanupOwner.healthComponent.alive
                    : true;
            // The host must have acted unless the mode is interrupt, where a client may be the one
            // acting. A client must have seen its snapshot time advance, except in victim-death.
            // Teleport also needs a probe callback, an observed arrival and retention.
            var pass = cleanupCast && cleanupAssociated && cleanupExactPair && cleanupClear && cleanupRestored
                && nativeDeath
                && (host ? cleanupAction || mode == "interrupt"
                    : mode == "victim-death" || cleanupSnapshotAdvanced)
                && (mode != "teleport" || (cleanupTeleportProbe && cleanupTeleportProbe.Received > 0
                    && cleanupTeleported && cleanupNoDrag));
            Write("TIAMAT-CLEANUP-EVIDENCE mode=" + mode
                + " association=" + cleanupAssociated.ToString()
                + " exactPair=" + cleanupExactPair.ToString()
                + " generation=" + cleanupGeneration.ToString()
                + " cleared=" + cleanupClear.ToString()
                + " ignoredBodyArrayRestored=" + cleanupRestored.ToString()
                + " nativeSnapshotAdvanced=" + cleanupSnapshotAdvanced.ToString()
                + " nativeDeath=" + nativeDeath.ToString()
                + " nativeTeleportObserved=" + cleanupTeleported.ToString()
                + " teleportRetained=" + cleanupNoDrag.ToString());
            Check(pass, "actual native cleanup " + mode);
            if (!host)
            {
                // Only the client writes the acknowledgement, formatted as "<current[0]>|PASS or
                // FAIL|<command>".
                WritePeerRecord(ack, current[0] + "|" + (pass ? "PASS" : "FAIL") + "|" + current[2]);
            }
            return true;
        }
        /// <summary>
        /// Runs ten rounds: the five modes with a host-owned owner, then the same five with a
        /// client-owned owner.
        /// </summary>
        private IEnumerator TiamatCleanupHost()
        {
            if (!TiamatCleanupRequested)
            {
                yield break;
            }
            foreach (var clientOwner in new[] { false, true })
            foreach (var mode in new[] { "interrupt", "teleport", "victim-death", "owner-death", "world" })
            {
                // The owner and victim spawn 2.5 units apart along z at height 1002.
                var master = Spawn(Content.Bodies[HeroId.Tiamat], new Vector3(60, 1002, -30));
                var owner = master ? master.GetBody() : null;
                var victimMaster = Spawn(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(60, 1002, -27.5f));
                var victim = victimMaster ? victimMaster.GetBody() : null;
                Check(owner && victim, "cleanup native pair spawn " + mode);
                // A failed spawn ends the whole coroutine, not just this mode.
                if (!owner || !victim)
                {
                    yield break;
                }
                // The owner is made invincible and the victim is moved to the monster team. The
                // victim's base health is raised to 1000000, and RecalculateStats must run before
                // maxHealth is read to refill health.
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                victim.teamComponent.teamIndex = TeamIndex.Monster;
                victim.baseMaxHealth = 1000000;
                victim.RecalculateStats();
                victim.healthComponent.Networkhealth = victim.maxHealth;
                // Both peers read this file in TickTiamatCleanup to resolve the victim.
                WritePeerRecord(Path.Combine(folder, "tiamat-victim.txt"),
                    victim.netId.Value.ToString());
                if (clientOwner)
                {
                    // In client-owner rounds, authority over the owner is handed to the remote
                    // peer before the command, and the assignment result is checked.
                    Check(owner.GetComponent<NetworkIdentity>()
                        .AssignClientAuthority(AuthenticatedRemote()),
                        "cleanup authority assigned before Start");
                }
                yield return new WaitForSecondsRealtime(1f);
                // The command enumerator is stepped manually and its yields are forwarded, so
                // teardown waits until ExtendedCommand finishes.
                var step = ExtendedCommand(owner, "tiamat-cleanup-" + mode,
                    clientOwner ? "client" : "host", "tiamat");
                while (step.MoveNext())
                {
                    yield return step.Current;
                }
                // Masters and bodies are destroyed through the network server so clients drop them
                // too. The world-mode wall is removed, then a 0.5 s pause separates rounds.
                if (master)
                {
                    master.DestroyBody();
                    NetworkServer.Destroy(master.gameObject);
                }
                if (victimMaster)
                {
                    victimMaster.DestroyBody();
                    NetworkServer.Destroy(victimMaster.gameObject);
                }
                if (cleanupWall)
                {
                    UnityEngine.Object.Destroy(cleanupWall);
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        /// <summary>
        /// Re-reads the process command line on every access.
        /// </summary>
        private static bool PeerEndingSkinsOnly
        {
            get { return Environment.GetCommandLineArgs().Contains("--pantheon-net-ending-skins-only"); }
        }

        /// <summary>
        /// Returns null when there is no rig or the reflected override field could not be found.
        /// </summary>
        private static object ReadNativeCameraOverride(CameraRigController rig)
        {
            if (!rig || nativeCameraOverrideField == null)
            {
                return null;
            }
            return nativeCameraOverrideField.GetValue(rig);
        }

        /// <summary>
        /// Polls every frame for up to 60 s of real time and writes a PASS or FAIL record for the
        /// client's ending-skin camera.
        /// </summary>
        private IEnumerator PeerEndingCameraPreflight()
        {
            var deadline = Time.realtimeSinceStartup + 60f;
            var nextLog = 0f;
            var nextInteraction = 0f;
            var attempts = 0;
            var stableSince = -1f;
            CharacterBody stableBody = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Picks the first rig that has a local user viewer and a scene camera carrying a
                // SceneCamera component.
                var rig = UnityEngine.Object.FindObjectsOfType<CameraRigController>()
                    .FirstOrDefault(r => r.localUserViewer != null && r.sceneCam
                        && r.sceneCam.GetComponent<SceneCamera>());
                var provider = ReadNativeCameraOverride(rig);
                var body = rig ? rig.targetBody : null;
                var seat = body ? body.currentVehicle : null;
                var survivorPod = provider as SurvivorPodController;
                var interactor = body ? body.GetComponent<Interactor>() : null;
                // The body must be alive, the rig's viewer must be the rig's local user, and that
                // viewer's master must own this exact body.
                var exactLocal = body && body.healthComponent && body.healthComponent.alive
                    && rig && rig.viewer && ReferenceEquals(rig.viewer.localUser, rig.localUserViewer)
                    && rig.viewer.master && rig.viewer.master.GetBody() == body;
                // Holds only when the camera override is a SurvivorPodController whose seats
                // (inactive ones included) contain the body's vehicle, and that seat's passenger
                // is this body.
                var exactPod = survivorPod && seat
                    && survivorPod.GetComponentsInChildren<VehicleSeat>(true).Contains(seat)
                    && seat.currentPassengerBody == body;
                // Interaction further requires authority over the body and a seat that reports
                // Available to its interactor.
                var interactionAvailable = exactLocal && exactPod && interactor
                    && Util.HasEffectiveAuthority(body.gameObject)
                    && seat.GetInteractability(interactor) == Interactability.Available;
                // The state line is written at most once per second.
                if (Time.realtimeSinceStartup >= nextLog)
                {
                    nextLog = Time.realtimeSinceStartup + 1f;
                    Write("ENDING-SKIN-CAMERA-PREFLIGHT provider="
                        + (provider == null ? "none" : provider.GetType().AssemblyQualifiedName)
                        + " rig=" + (rig ? rig.GetInstanceID().ToString() : "none")
                        + " localBody=" + (body ? body.netId.ToString() : "none")
                        + " seat=" + (seat ? seat.GetInstanceID().ToString() : "none")
                        + " exactLocal=" + exactLocal.ToString()
                        + " exactOwnPod=" + exactPod.ToString()
                        + " nativeInteractionAvailable=" + interactionAvailable.ToString()
                        + " attempts=" + attempts.ToString()
                        + " entryStates=" + (body
                            ? string.Join(",", body.GetComponents<EntityStateMachine>()
                                .Select(m => m.customName + ":" + (m.state == null
                                    ? "null" : m.state.GetType().FullName)).ToArray())
                            : "no-body"));
                }
                // Ready means the exact local body is in no vehicle and the rig has no override;
                // exactLocal already guarantees a rig.
                var readyCandidate = exactLocal && !seat && !rig.hasOverride;
                if (readyCandidate)
                {
                    // The stability timer restarts whenever a different body becomes the ready
                    // candidate.
                    if (stableBody != body || stableSince < 0)
                    {
                        stableBody = body;
                        stableSince = Time.realtimeSinceStartup;
                    }
                    // Two continuous seconds of readiness pass the preflight, record it and stop
                    // the coroutine.
                    if (Time.realtimeSinceStartup - stableSince >= 2f)
                    {
                        Check(true, "ENDING-SKIN native local camera ready; same actual local body="
                            + body.netId + " no vehicle/foreign override stableSeconds="
                            + (Time.realtimeSinceStartup - stableSince).ToString("F3")
                            + "; actual pod interactions=" + attempts.ToString());
                        WritePeerRecord(Path.Combine(folder, "client-skin-camera-ready.txt"),
                            "PASS|native-rig=" + rig.GetInstanceID() + "|actual-local-body=" + body.netId
                            + "|stableSeconds=" + (Time.realtimeSinceStartup - stableSince).ToString("F3")
                            + "|podInteractions=" + attempts.ToString());
                        yield break;
                    }
                }
                else
                {
                    // Any non-ready frame resets the stability timer.
                    stableBody = null;
                    stableSince = -1f;
                }
                // At most three pod interactions are attempted, 2 s apart, and only while native
                // interaction is available.
                if (interactionAvailable && attempts < 3 && Time.realtimeSinceStartup >= nextInteraction)
                {
                    attempts++;
                    nextInteraction = Time.realtimeSinceStartup + 2f;
                    Write("ENDING-SKIN-NATIVE-POD-INTERACTION provider=" + survivorPod.GetType().FullName
                        + " seat=" + seat.GetInstanceID() + " localBody=" + body.netId
                        + " via=Interactor.AttemptInteraction attempt=" + attempts.ToString());
                    interactor.AttemptInteraction(seat.gameObject);
                }
                yield return null;
            }
            // Reaching the 60 s deadline without stable readiness writes the failure record.
            Check(false, "ENDING-SKIN bounded native camera preflight failed; foreign override never replaced; attempts=" + attempts.ToString());
            WritePeerRecord(Path.Combine(folder, "client-skin-camera-ready.txt"), "FAIL|foreign-override-or-native-rig-timeout");
        }

        /// <summary>
        /// Builds the skin camera from the world-space bounds of every vertex of the model's base
        /// renderers.
        /// </summary>
        private PeerSkinCamera CreatePeerSkinCamera()
        {
            var hasBounds = false;
            var bounds = default(Bounds);
            var truthProvider = peerSkinModel.GetComponent<ModelIdentity>();
            foreach (var info in peerSkinModel.baseRendererInfos)
            {
                var renderer = info.renderer;
                if (!renderer)
                {
                    continue;
                }
                var skinned = renderer as SkinnedMeshRenderer;
                Mesh baked = null;
                // The baked mesh is destroyed in finally, so it does not persist even if baking or
                // bounds work throws.
                try
                {
                    Vector3[] vertices;
                    if (skinned)
                    {
                        baked = new Mesh();
                        skinned.BakeMesh(baked);
                        // Coordinate correction applies only to the skinned renderer that
                        // ModelIdentity names.
                        if (truthProvider && truthProvider.Renderer == skinned)
                        {
                            VoidPresentation.CorrectBakedCoordinates(truthProvider, baked);
                        }
                        vertices = baked.vertices;
                    }
                    else
                    {
                        var filter = renderer.GetComponent<MeshFilter>();
                        // A non-skinned renderer uses its MeshFilter's shared mesh; a missing
                        // filter or mesh contributes no vertices.
                        vertices = filter && filter.sharedMesh ? filter.sharedMesh.vertices : new Vector3[0];
                    }
                    foreach (var vertex in vertices)
                    {
                        var world = renderer.transform.TransformPoint(vertex);
                        // The first vertex seeds a zero-size box. Starting from default(Bounds)
                        // would pull the origin into the bounds.
                        if (!hasBounds)
                        {
                            bounds = new Bounds(world, Vector3.zero);
                            hasBounds = true;
                        }
                        else
                        {
                            bounds.Encapsulate(world);
                        }
                    }
                }
                finally
                {
                    if (baked)
                    {
                        UnityEngine.Object.Destroy(baked);
                    }
                }
            }
            // A model with no usable vertices aborts the camera with an exception.
            if (!hasBounds)
            {
                throw new InvalidOperationException("Native skin camera has no actual baked mesh vertices");
            }
            Write("ENDING-SKIN-CAMERA-BAKED-BOUNDS hero=" + current[3]
                + " body=" + peerSkinBody.netId + " actualWorldBounds=" + bounds
                + " cachedOncePerBody=True");
            var camera = ScriptableObject.CreateInstance<PeerSkinCamera>();
            camera.body = peerSkinBody;
            // The center is stored in the body's local space, so it follows the body as it moves.
            camera.localCenter = peerSkinBody.transform.InverseTransformPoint(bounds.center);
            // The span is the largest bounds dimension, with a floor of 2.5. For example, a size
            // of (1,1.8,0.6) gives 2.5 and (1,3.2,2) gives 3.2.
            camera.span = Mathf.Max(2.5f, Mathf.Max(bounds.size.x,
                Mathf.Max(bounds.size.y, bounds.size.z)));
            camera.worldSize = bounds.size;
            return camera;
        }

        /// <summary>
        /// Stops the camera, then clears every per-command reference, counter and flag so the next
        /// skin command starts fresh.
        /// </summary>
        private void ResetPeerSkinCommand()
        {
            StopPeerSkinCamera();
            peerSkinMaster = null;
            peerSkinBody = null;
            peerSkinModel = null;
            peerSkinController = null;
            peerSkinExpected = null;
            peerSkinFrames = 0;
            peerSkinBodyResolvedFrame = -1;
            peerSkinImageSaved = false;
            peerSkinNextDiagnostic = 0f;
            skinPostRaw = skinPostRig = skinPostOwned = skinPostDefinitions = skinPostSettled = skinPostVisible = skinPostTextures = 0;
            skinPreCullRaw = skinPreCullRig = skinPreRenderRaw = skinPreRenderRig = 0;
            peerSkinExplicitDraws = 0;
            peerSkinNextDraw = 0f;
            peerSkinAcceptedFrame = false;
            peerSkinTargetGuardActivations = 0;
            peerSkinAppearanceFrames = 0;
        }

        /// <summary>
        /// Draws only on a batch-mode client in skins-only mode, outside an active draw, while the
        /// rig still uses this skin camera as its override. It is limited to one draw per 0.1 s,
        /// i.e. 10 Hz.
        /// </summary>
        private void DrawPeerEndingNativeCamera()
        {
            if (!PeerEndingSkinsOnly || !Application.isBatchMode || host || done || acknowledged
                || peerSkinDrawing || !peerSkinRig || !peerSkinCamera || !peerSkinOwnedTarget
                || !peerSkinRig.IsOverrideCam(peerSkinCamera)
                || Time.realtimeSinceStartup < peerSkinNextDraw)
            {
                return;
            }
            peerSkinNextDraw = Time.realtimeSinceStartup + 0.1f;
            var camera = peerSkinRig.sceneCam;
            if (!camera)
            {
                return;
            }
            // The rig's scene camera is pointed at the owned render target before rendering.
            camera.targetTexture = peerSkinOwnedTarget;
            Exception drawError = null;
            // peerSkinDrawing marks the draw in progress. peerSkinDrawClean is cleared before
            // Render and read after it, so only a render that sets it true counts.
            peerSkinDrawing = true;
            peerSkinDrawClean = false;
            try
            {
                peerSkinExplicitDraws++;
                peerSkinTotalExplicitDraws++;
                if (peerSkinExplicitDraws == 1)
                {
                    Write("ENDING-SKIN-EXPLICIT-NATIVE-DRAW camera=" + camera.GetInstanceID()
                        + " target=" + peerSkinOwnedTarget.GetInstanceID()
                        + " boundedRateHz=10 sameGenuineNativeSceneCamera=True automaticDisplayLoopTested=False");
                }
                camera.Render();
                // Two consecutive clean draws are needed to accept a frame; any unclean draw
                // resets the count to zero.
                peerSkinFrames = peerSkinDrawClean ? peerSkinFrames + 1 : 0;
                peerSkinAcceptedFrame = peerSkinFrames >= 2;
                // The completed output is captured once per command, on the first accepted frame.
                if (peerSkinAcceptedFrame && !peerSkinImageSaved)
                {
                    CapturePeerSkinCompletedOutput(camera);
                }
            }
            catch (Exception ex)
            {
                // The exception is held so the finally block clears the drawing flag before the
                // command is completed as failed.
                drawError = ex;
            }
            finally
            {
                peerSkinDrawing = false;
            }
            if (drawError != null)
            {
                CompletePeerSkinCommand(false, "explicit genuine native camera draw failed " + drawError);
            }
        }

        /// <summary>
        /// Disposes the guard and nulls the field, so a second call does nothing.
        /// </summary>
        private void DisposePeerSkinTargetGuard()
        {
            if (peerSkinTargetGuard != null)
            {
                peerSkinTargetGuard.Dispose();
                peerSkinTargetGuard = null;
            }
        }
    }
}
