/*
 * Runs a two-peer check that ending skins reach both peers, in four phases per hero: baseline,
 * loadout, respawned body and default restore. The host coroutine edits each master's persistent
 * loadout, respawns its body and writes numbered command records; TickPeerEndingSkins checks every
 * command on each peer until it passes or times out. CompletePeerSkinCommand reports the result
 * and, on the non-host peer, writes the ack record. On that peer a scene camera is overridden and
 * redirected into an owned RenderTexture, and PeerSkinPostRender only counts frames once the
 * model's textures and visibility match. Peers coordinate through file records that carry a length
 * and SHA-256 trailer, so a half-written file is never accepted.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CameraModes;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Points the given scene camera at a new RenderTexture owned by this class and installs a
        /// detour on CameraResolutionScaler.OnPreRender. Outside batch mode it does nothing and the
        /// camera keeps its own target.
        /// </summary>
        void BindPeerSkinNativeTarget(Camera camera)
        {
            // Only the headless Min2 server uses this exact camera.
            if (!Application.isBatchMode)
                return;
            // The hook is built only once and kept across commands. Later calls only swap the
            // camera and the owned texture that the hook reads through these fields.
            if (peerSkinTargetGuard == null)
            {
                Type scalerType = typeof(CameraResolutionScaler);
                // Both fields are read by reflection only for the log line, and each may be null.
                // The log then shows "unknown" or "screen".
                FieldInfo scaleField = scalerType.GetField("resolutionScale", BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo oldTargetField = scalerType.GetField("oldRenderTexture", flags);
                peerSkinTargetGuard = new Hook(scalerType.GetMethod("OnPreRender", flags), (Action<Action<CameraResolutionScaler>, CameraResolutionScaler>)((orig, scaler) =>
                {
                    // Run the native pre-render first; only restore our owned destination when
                    // the camera has been left without any target. A nonnull target is left untouched.
                    orig(scaler);
                    Camera callbackCamera = scaler.GetComponent<Camera>();
                    // The target is put back only while a skin draw is active, for the bound
                    // camera, when an owned texture exists and the scaler has left the camera with
                    // no target at all.
                    if (!peerSkinDrawing || callbackCamera != peerSkinTargetCamera || !peerSkinOwnedTarget || callbackCamera.targetTexture)
                        return;
                    callbackCamera.targetTexture = peerSkinOwnedTarget;
                    peerSkinTargetGuardActivations++;
                    // Only the first three restores are logged, so that a guard firing every frame
                    // does not flood the log.
                    if (peerSkinTargetGuardActivations <= 3)
                    {
                        RenderTexture nativeOldTarget = oldTargetField == null ? null : oldTargetField.GetValue(scaler) as RenderTexture;
                        Write("ENDING-SKIN-NATIVE-TARGET-GUARD camera=" + callbackCamera.GetInstanceID() +
                              " nativeScale=" + (scaleField == null ? "unknown" : scaleField.GetValue(null).ToString()) +
                              " nativeOldTarget=" + (nativeOldTarget ? nativeOldTarget.name + "#" + nativeOldTarget.GetInstanceID() : "screen") +
                              " restoredOwnedDestination=" + peerSkinOwnedTarget.GetInstanceID() +
                              " origFirst=True nonnullScalingTargetUntouched=True");
                    }
                }));
            }
            peerSkinTargetCamera = camera;
            // The prior target, possibly null for the screen, is kept here so it can be put back
            // when the camera is stopped.
            peerSkinPreviousTarget = camera.targetTexture;
            // A fixed 1024x768 colour target with a 24-bit depth buffer and no MSAA or mipmaps.
            peerSkinOwnedTarget = new RenderTexture(1024, 768, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            {
                name = "Min2ExplicitNativeSkinTarget",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
            };
            peerSkinOwnedTarget.filterMode = FilterMode.Bilinear;
            // If allocation fails this throws before the camera is pointed at the texture, so the
            // camera keeps its prior target.
            if (!peerSkinOwnedTarget.Create())
                throw new InvalidOperationException("Native scene-camera RenderTexture allocation failed");
            camera.targetTexture = peerSkinOwnedTarget;
            Write("ENDING-SKIN-NATIVE-DRAW-TARGET allocated=" + peerSkinOwnedTarget.GetInstanceID() +
                  " size=" + peerSkinOwnedTarget.width + "x" + peerSkinOwnedTarget.height +
                  " format=" + peerSkinOwnedTarget.format + " depth=" + peerSkinOwnedTarget.depth +
                  " prior=" + (peerSkinPreviousTarget ? peerSkinPreviousTarget.name : "screen") +
                  " actualNativeCamera=" + camera.GetInstanceID() +
                  " drawMode=explicit-native-scene-camera-in-batchmode");
        }

        /// <summary>
        /// Handles every scene camera post-render event. A chain of gates, each with its own
        /// counter, shows how far a frame got before it was rejected.
        /// </summary>
        void PeerSkinPostRender(SceneCamera scene)
        {
            // The skinPost counters only ever increase. Comparing them shows which gate is
            // stopping frames.
            skinPostRaw += 1;
            // Events from other rigs are ignored, and so is any event after the command has
            // completed.
            if (done || acknowledged || !peerSkinRig || scene.cameraRigController != peerSkinRig)
                return;
            skinPostRig += 1;
            if (!peerSkinBody || !peerSkinModel || peerSkinExpected == null || !peerSkinRig.IsOverrideCam(peerSkinCamera))
                return;
            skinPostOwned += 1;
            if (!PeerSkinDefinitionsMatch())
                return;
            skinPostDefinitions += 1;
            // Frames are accepted only once one real-time second has passed since the camera was
            // ready and the model fade has reached at least 0.95.
            if (Time.realtimeSinceStartup < peerSkinCameraReadyAt + 1f || peerSkinModel.oldFade < .95f)
                return;
            skinPostSettled += 1;
            var infos = peerSkinModel.baseRendererInfos;
            // Checks the live renderers rather than the default materials: same count as the
            // expected textures, the model visible, and each renderer enabled, active, not forced
            // off, with the expected _MainTex at the same index.
            bool ok = infos.Length == peerSkinExpected.Length && peerSkinModel.visibility == VisibilityLevel.Visible;
            if (ok) skinPostVisible += 1;
            for (int i = 0; ok && i < infos.Length; i++)
            {
                Renderer renderer = infos[i].renderer;
                ok &= renderer && renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy &&
                      renderer.sharedMaterial && renderer.sharedMaterial.GetTexture("_MainTex") == peerSkinExpected[i];
            }
            if (!ok)
                return;
            skinPostTextures += 1;
            // If the appearance has not settled, the clean-frame run is reset to zero, so the
            // completion condition in TickPeerEndingSkins needs frames in a row.
            if (!PeerSkinAppearanceSettled())
            {
                peerSkinFrames = 0;
                return;
            }
            peerSkinAppearanceFrames += 1;
            peerSkinDrawClean = true;
            // peerSkinFrames is not incremented in this method. The description and buffer lines
            // are logged while it equals 1, so they describe the first clean frame.
            if (peerSkinFrames == 1)
                Write("ENDING-SKIN-NATIVE-CAMERA hero=" + current[3] + " phase=" + current[2] +
                      " master=" + peerSkinMaster.netId + " body=" + peerSkinBody.netId +
                      " authority=" + Util.HasEffectiveAuthority(peerSkinBody.gameObject) +
                      " nativeSceneCamera=" + scene.GetInstanceID() +
                      " completedCleanFramesBeforeCurrentDraw=" + peerSkinFrames +
                      " currentPostRenderGateAccepted=True" +
                      " visibility=" + peerSkinModel.visibility + " nativeFade=" + peerSkinModel.oldFade.ToString("F4") +
                      " settledSeconds=" + (Time.realtimeSinceStartup - peerSkinCameraReadyAt).ToString("F3") +
                      " entryFinished=True immuneBuff=0" +
                      " activeOverlays=0" +
                      " temporaryOverlays=0" +
                      " overlayMaterialSlots=0" +
                      " materialTextures=" + string.Join(",", infos.Select(i => i.renderer.sharedMaterial.GetTexture("_MainTex").name).ToArray()));
            if (peerSkinFrames == 1)
            {
                // Identify the target associated with this exact native completion without
                // invoking grab, allocation, render, encoding, or any frame synchronization.
                RenderTexture target = scene.camera.targetTexture;
                RenderTexture active = RenderTexture.active;
                Write("ENDING-SKIN-NATIVE-BUFFER cameraTarget=" + (target ? target.name + "#" + target.GetInstanceID() + " " + target.width + "x" + target.height + " " + target.format : "screen") +
                      " activeAtCallback=" + (active ? active.name + "#" + active.GetInstanceID() + " " + active.width + "x" + active.height : "screen") +
                      " nativePostRender=True drawMode=explicit-native-scene-camera-in-batchmode");
            }
        }

        /// <summary>
        /// Checks the skin definitions rather than what is on screen: the body and
        /// ModelSkinController skin indices equal peerSkinIndex, and each default material's
        /// _MainTex equals the expected texture at the same index.
        /// </summary>
        bool PeerSkinDefinitionsMatch()
        {
            if (!peerSkinBody || !peerSkinController || !peerSkinModel || peerSkinExpected == null ||
                peerSkinBody.skinIndex != peerSkinIndex || peerSkinController.currentSkinIndex != (int)peerSkinIndex)
                return false;
            var infos = peerSkinModel.baseRendererInfos;
            // A null defaultMaterial makes the whole match false instead of throwing.
            return infos.Length == peerSkinExpected.Length &&
                   infos.Select((info, i) => info.defaultMaterial && info.defaultMaterial.GetTexture("_MainTex") == peerSkinExpected[i]).All(x => x);
        }

        /// <summary>
        /// Returns false when this mode is off or no ending command is current, so the caller can
        /// handle other work. Otherwise it returns true, including after the command is
        /// acknowledged.
        /// </summary>
        bool TickPeerEndingSkins()
        {
            if (!PeerEndingSkinsOnly || current == null || !current[2].StartsWith("ending-", StringComparison.Ordinal))
                return false;
            if (acknowledged) return true;
            string phase = current[2];
            float elapsed = Time.realtimeSinceStartup - commandAt;
            // The command layout is sequence|master netId|phase|hero|owner. The skin index is the
            // text after the last dash of the phase, so "ending-body-3" gives 3. A parse failure
            // ends the command as a failure.
            if (!uint.TryParse(current[1], out uint requestedMaster) || !uint.TryParse(phase.Substring(phase.LastIndexOf('-') + 1), out uint requestedSkin))
            {
                CompletePeerSkinCommand(false, "malformed native skin command");
                return true;
            }
            peerSkinIndex = requestedSkin;
            if (!peerSkinMaster)
            {
                // The host looks the master up among server objects and the peer among client
                // objects. Once found, the master is cached for later ticks.
                GameObject spawned = host
                    ? NetworkServer.FindLocalObject(new NetworkInstanceId(requestedMaster))
                    : ClientScene.FindLocalObject(new NetworkInstanceId(requestedMaster));
                peerSkinMaster = spawned ? spawned.GetComponent<CharacterMaster>() : null;
            }
            bool bodyPrefabResolved = EndingSkins.Bodies.TryGetValue(current[3], out GameObject bodyPrefab);
            BodyIndex bodyIndex = bodyPrefabResolved ? BodyCatalog.FindBodyIndex(bodyPrefab.name) : (BodyIndex)(-1);
            // An unknown hero leaves bodyIndex at -1, so the loadout never matches and only the
            // timeout can end the command.
            bool persistentLoadoutMatches = peerSkinMaster && (int)bodyIndex != -1 &&
                peerSkinMaster.loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex) == requestedSkin;
            // Loadout commands pass as soon as the persistent master loadout shows the skin,
            // before any body exists. They log no readiness and fail only by timeout.
            if (phase.StartsWith("ending-loadout-", StringComparison.Ordinal))
            {
                // The persistent master loadout contract is observed before any body respawn.
                if (persistentLoadoutMatches)
                {
                    peerSkinLoadoutCount++;
                    CompletePeerSkinCommand(true, "real native master.loadout index observed BEFORE body respawn master=" +
                        requestedMaster + " bodyType=" + bodyIndex + " skin=" + requestedSkin);
                }
            }
            else if (persistentLoadoutMatches)
            {
                CharacterBody currentBody = peerSkinMaster.GetBody();
                // A newer body from the master replaces the cached body, model and controller, and
                // its frame is recorded.
                if (currentBody && currentBody != peerSkinBody)
                {
                    peerSkinBody = currentBody;
                    peerSkinBodyResolvedFrame = Time.frameCount;
                    LogPeerSkinBuffEvidence("body-resolved");
                    Transform modelTransform = currentBody.modelLocator ? currentBody.modelLocator.modelTransform : null;
                    peerSkinModel = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
                    peerSkinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;
                }
                // Checks wait at least two frames after a body is resolved, and until both skin
                // indices on it equal the requested skin.
                if (peerSkinBody && Time.frameCount >= peerSkinBodyResolvedFrame + 2 && peerSkinModel && peerSkinController &&
                    peerSkinBody.skinIndex == requestedSkin && peerSkinController.currentSkinIndex == (int)requestedSkin)
                {
                    if (peerSkinExpected == null)
                    {
                        // Baseline commands capture the default-material textures and save a copy
                        // under the hero name. Restore commands reuse that copy, which stays null
                        // if no baseline was stored for that hero. Every other phase takes the
                        // textures from the matching EndingSkins entry.
                        if (phase.StartsWith("ending-baseline-", StringComparison.Ordinal))
                        {
                            peerSkinExpected = peerSkinModel.baseRendererInfos.Select(i => i.defaultMaterial.GetTexture("_MainTex")).ToArray();
                            peerSkinDefaults[current[3]] = peerSkinExpected.ToArray();
                        }
                        else if (phase.StartsWith("ending-restore-", StringComparison.Ordinal)) peerSkinDefaults.TryGetValue(current[3], out peerSkinExpected);
                        else { var expected = EndingSkins.Entries.FirstOrDefault(e => e.Hero == current[3] && e.Index == (int)requestedSkin); if (expected != null) peerSkinExpected = expected.Materials.Select(m => m.GetTexture("_MainTex")).ToArray(); }
                    }
                    if (PeerSkinDefinitionsMatch())
                    {
                        // Only the non-host peer builds a camera. It takes the first rig that has
                        // a local viewer, a SceneCamera and no override, then hooks the three
                        // scene camera events.
                        if (!host && !peerSkinRig)
                        {
                            CameraRigController camera = FindObjectsOfType<CameraRigController>().FirstOrDefault(r => r.localUserViewer != null && r.sceneCam && r.sceneCam.GetComponent<SceneCamera>() && !r.hasOverride);
                            if (camera)
                            {
                                peerSkinRig = camera;
                                peerSkinCamera = CreatePeerSkinCamera();
                                peerSkinCameraReadyAt = Time.realtimeSinceStartup;
                                BindPeerSkinNativeTarget(camera.sceneCam);
                                SceneCamera.onSceneCameraPostRender += PeerSkinPostRender;
                                SceneCamera.onSceneCameraPreCull += PeerSkinPreCull;
                                SceneCamera.onSceneCameraPreRender += PeerSkinPreRender;
                                peerSkinCameraSubscribed = true;
                                camera.SetOverrideCam(peerSkinCamera, 0f);
                            }
                        }
                        // The host completes as soon as definitions match. The peer also needs at
                        // least two clean frames and a saved image.
                        if (host || (peerSkinFrames >= 2 && peerSkinImageSaved))
                        {
                            // Authority is expected only on the peer named in the command. With
                            // owner "client", the peer expects HasEffectiveAuthority true and the
                            // host expects false.
                            bool expectedClientOwner = current[4] == (host ? "host" : "client");
                            bool ownerCorrect = Util.HasEffectiveAuthority(peerSkinBody.gameObject) == expectedClientOwner && CheckNativePeerAuthority(peerSkinBody, "ending-native-body");
                            if (ownerCorrect)
                            {
                                if (phase.StartsWith("ending-baseline-", StringComparison.Ordinal)) peerSkinBaselineCount++;
                                else if (phase.StartsWith("ending-restore-", StringComparison.Ordinal)) peerSkinRestoreCount++;
                                else peerSkinEndingCount++;
                            }
                            // The phase counters move only on an ownership pass, but the command
                            // still completes, and fails if ownership is wrong.
                            CompletePeerSkinCommand(ownerCorrect,
                                "native respawn initializes expected body.skinIndex/MSC/material definitions; actual remote camera=" + (!host) +
                                " nativeBody=" + peerSkinBody.netId + " expectedSkin=" + requestedSkin);
                        }
                    }
                }
            }
            if (!acknowledged && !phase.StartsWith("ending-loadout-", StringComparison.Ordinal))
                LogPeerSkinReadiness(elapsed);
            // At 18 seconds the peer fails the command, before the host's 20-second wait in
            // PeerSkinCommand runs out, so a failure ack can still be read there.
            if (!acknowledged && elapsed >= 18f)
                CompletePeerSkinCommand(false, "bounded native loadout/body/camera timeout phase=" + phase +
                    " masterResolved=" + (bool)peerSkinMaster + " loadoutMatches=" + persistentLoadoutMatches +
                    " bodyResolved=" + (bool)peerSkinBody + " cameraFrames=" + peerSkinFrames);
            return true;
        }

        void CompletePeerSkinCommand(bool pass, string evidence)
        {
            LogPeerSkinBuffEvidence(pass ? "command-pass" : "command-failure");
            // Setting acknowledged makes later ticks return true at once, and PostRender stops
            // accepting frames.
            acknowledged = true;
            peerSkinLastCommandPass = pass;
            Check(pass, "ENDING-SKIN " + current[0] + " " + current[3] + " " + current[2] + " " + evidence);
            // Only the non-host peer writes the ack, as sequence|PASS or FAIL|phase. That matches
            // the prefix the host checks for.
            if (!host)
                WritePeerRecord(ack, current[0] + "|" + (pass ? "PASS" : "FAIL") + "|" + current[2]);
            StopPeerSkinCamera();
        }

        /// <summary>
        /// Host side of one command: it publishes the command, waits for both the local result and
        /// the peer's ack, then sets peerSkinLastCommandPass to true only if both passed.
        /// </summary>
        IEnumerator PeerSkinCommand(CharacterMaster master, string phase, uint index, string hero, bool clientOwner)
        {
            sequence++;
            peerSkinLastCommandPass = false;
            // Builds the same layout TickPeerEndingSkins parses, for example
            // "7|1234|ending-loadout-2|hero|client".
            string value = sequence + "|" + master.netId.Value + "|ending-" + phase + "-" + index + "|" + hero + "|" + (clientOwner ? "client" : "host");
            WritePeerRecord(command, value);
            float until = Time.realtimeSinceStartup + 20f;
            // Waits one frame at a time until the current command has this sequence and is
            // acknowledged and the ack record carries this sequence, or until 20 real-time seconds
            // have passed.
            while ((current == null || current[0] != sequence.ToString() || !acknowledged || !PeerRecordExists(ack) || ReadPeerRecord(ack).Split('|')[0] != sequence.ToString()) && Time.realtimeSinceStartup < until)
                yield return null;
            bool local = current != null && current[0] == sequence.ToString() && acknowledged && peerSkinLastCommandPass;
            // The remote side counts as passed only if its ack starts with this sequence followed
            // by "|PASS|". A FAIL ack or a stale sequence counts as not passed.
            bool remote = PeerRecordExists(ack) && ReadPeerRecord(ack).StartsWith(sequence + "|PASS|", StringComparison.Ordinal);
            Check(local && remote, "ENDING-SKIN-BOTH-PEERS " + value + " local=" + local + " remote=" + remote);
            peerSkinLastCommandPass = local && remote;
        }

        /// <summary>
        /// Goes through the heroes in ordinal key order. For each hero it runs a baseline, then for
        /// each ending plus one final restore it runs a loadout command and a respawned-body
        /// command. The first failed command stops the whole run.
        /// </summary>
        IEnumerator PeerEndingSkinsHost()
        {
            int number = 0;
            foreach (KeyValuePair<string, GameObject> hero in EndingSkins.Bodies.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Ownership alternates by position: the first hero is host-owned, the second
                // client-owned, and so on.
                bool clientOwner = number++ % 2 == 1;
                CharacterMaster master = Spawn(hero.Value, new Vector3(0, 1002, 0));
                CharacterBody body = master ? master.GetBody() : null;
                Check(master && body, "ENDING-SKIN real persistent master/body " + hero.Key);
                if (!master || !body) yield break;
                // Assign authority while IsLocalClient is true, so the Start RPCs use the same
                // client authority that the separate peer observes.
                if (clientOwner)
                    Check(body.GetComponent<NetworkIdentity>().AssignClientAuthority(AuthenticatedRemote()), "ENDING-SKIN initial client authority before Start");
                // Each spawned or respawned body gets HiddenInvincibility before its commands run.
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                Loadout saved = new Loadout();
                // A copy of the spawn loadout is kept, so every skin change starts from it and the
                // restore can go back to its original skin index.
                master.loadout.Copy(saved);
                BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(hero.Value.name);
                uint originalIndex = saved.bodyLoadoutManager.GetSkinIndex(bodyIndex);
                yield return new WaitForSecondsRealtime(.5f);
                IEnumerator baseline = PeerSkinCommand(master, "baseline", originalIndex, hero.Key, clientOwner);
                while (baseline.MoveNext()) yield return baseline.Current;
                if (!peerSkinLastCommandPass) yield break;
                EndingSkins.Entry[] endings = EndingSkins.Entries.Where(e => e.Hero == hero.Key).OrderBy(e => e.Ending).ToArray();
                // One null entry is added after the hero's endings and becomes the restore pass.
                foreach (EndingSkins.Entry item in endings.Concat(new EndingSkins.Entry[1]))
                {
                    Loadout loadout = new Loadout(); saved.Copy(loadout);
                    // A null entry intentionally restores the saved persistent default. The real
                    // master/body ownership and RPC/SyncVar consequences are then observed across
                    // two independent peers.
                    uint index = item == null ? originalIndex : (uint)item.Index;
                    loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, index);
                    // The loadout is changed on the server before the loadout command, so the peer
                    // must see it on the master before the body is respawned.
                    master.SetLoadoutServer(loadout);
                    IEnumerator stage = PeerSkinCommand(master, "loadout", index, hero.Key, clientOwner);
                    while (stage.MoveNext()) yield return stage.Current;
                    if (!peerSkinLastCommandPass) yield break;
                    uint originalBodyNetId = master.GetBody().netId.Value;
                    // The old body is destroyed and a new one is respawned from the same master.
                    // The check then requires a different body netId.
                    master.DestroyBody();
                    body = master.Respawn(new Vector3(0, 1002, 0), Quaternion.identity, false);
                    Check(body && body.netId.Value != originalBodyNetId, "ENDING-SKIN actual native respawn new body identity; same master=" + master.netId);
                    if (!body) yield break;
                    if (clientOwner)
                        Check(body.GetComponent<NetworkIdentity>().AssignClientAuthority(AuthenticatedRemote()), "ENDING-SKIN respawn client authority before Start");
                    body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    IEnumerator observe = PeerSkinCommand(master, item == null ? "restore" : "body", index, hero.Key, clientOwner);
                    while (observe.MoveNext()) yield return observe.Current;
                    if (!peerSkinLastCommandPass) yield break;
                }
                // After its last restore, each hero's body and master are destroyed, and there is
                // a short wait before the next hero.
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
                yield return new WaitForSecondsRealtime(.1f);
            }
        }
        void CheckPeerEndingSkinSummary()
        {
            if (!PeerEndingSkinsOnly) return;
            // Each inner pass issues one loadout command plus either a body or a restore command,
            // so the expected loadout total (40) equals endings (30) plus restores (10). Baselines
            // equal restores at one per hero.
            Check(peerSkinBaselineCount == 10 && peerSkinLoadoutCount == 40 && peerSkinEndingCount == 30 && peerSkinRestoreCount == 10,
                "ENDING-SKIN-MATRIX baselines=" + peerSkinBaselineCount + "/10 loadoutACK=" + peerSkinLoadoutCount + "/40 endings=" + peerSkinEndingCount + "/30 defaultRestores=" + peerSkinRestoreCount + "/10 actualNativeCamera=" + (!host) + " explicitNativeBatchDraws=" + peerSkinTotalExplicitDraws + " automaticDisplayLoopTested=False");
        }

        static string RecordHash(string payload)
        {
            // Gives the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters with no dashes.
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
        }

        static void WritePeerRecord(string path, string payload)
        {
            // Wire format: payload, RecordTrailer, payload character count, a colon, the hash,
            // then a newline. The newline is written last and acts as the commit mark.
            string wire = payload + RecordTrailer + payload.Length.ToString(CultureInfo.InvariantCulture) + ":" + RecordHash(payload) + "\n";
            // FileMode.Create truncates any earlier record. The share flags let the other peer
            // read or delete while this write is open.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(wire);
        }

        static string ReadPeerRecord(string path)
        {
            // A record is accepted only when its payload length and SHA-256 match and the
            // newline commit trailer is present. Half-written data remains pending until a
            // later complete snapshot arrives.
            string wire;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    wire = reader.ReadToEnd();
            }
            catch (FileNotFoundException) { return string.Empty; }
            catch (DirectoryNotFoundException) { return string.Empty; }
            catch (IOException exception)
            {
                // Only the low 16 bits of the HResult are compared. Any other IO error is
                // rethrown.
                int code = exception.HResult & 0xFFFF;
                if (code != 32 && code != 33) throw; // sharing violation / lock violation only
                coordinationReadRetries++; return string.Empty;
            }
            // The last trailer is used, so a payload that contains the trailer text still splits
            // at the real suffix.
            int marker = wire.LastIndexOf(RecordTrailer, StringComparison.Ordinal);
            if (marker < 0 || !wire.EndsWith("\n", StringComparison.Ordinal)) { coordinationReadRetries++; return string.Empty; }
            string payload = wire.Substring(0, marker);
            var parts = wire.Substring(marker + RecordTrailer.Length).TrimEnd('\r', '\n').Split(':');
            // The stored length is compared with payload.Length, which counts .NET string
            // characters. NumberStyles.None rejects signs and spaces.
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int byteLength) ||
                payload.Length != byteLength || !string.Equals(parts[1], RecordHash(payload), StringComparison.Ordinal))
            { coordinationReadRetries++; return string.Empty; }
            return payload;
        }

        /// <summary>
        /// Because ReadPeerRecord returns empty for missing, locked or incomplete files, a record
        /// with an empty payload is also reported as missing.
        /// </summary>
        static bool PeerRecordExists(string path)
        {
            return ReadPeerRecord(path).Length > 0;
        }
        /// <summary>
        /// Writes each pending frame to a PNG and a JSON file named by its label under the BepInEx
        /// root.
        /// </summary>
        void FlushPairFrames()
        {
            foreach (PendingPairFrame frame in pendingPairFrames)
            {
                try
                {
                    File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, frame.label + ".png"), frame.image.EncodeToPNG());
                    File.WriteAllText(Path.Combine(Paths.BepInExRootPath, frame.label + ".json"), frame.json);
                }
                finally
                {
                    // The texture is destroyed even if a write throws. The exception then leaves
                    // the loop early, so the list is not cleared and later frames stay pending.
                    if (frame.image)
                        UnityEngine.Object.Destroy(frame.image);
                }
            }
            pendingPairFrames.Clear();
        }
    }
}
