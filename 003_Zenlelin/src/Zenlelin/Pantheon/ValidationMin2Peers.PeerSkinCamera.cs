/*
 * Supports a peer-skin camera used to check and capture a remote player's skin at the ending. It
 * saves the owned render target to a PNG, keeps the authenticated remote player's body
 * invulnerable on the host, and counts camera callbacks. It also writes diagnostic lines and
 * decides whether the body's appearance has settled by reading private game fields through
 * reflection. All methods share the peerSkin* fields set elsewhere in this partial class.
 * StopPeerSkinCamera undoes the callback subscriptions, the rig override and the camera target
 * swap, then destroys the owned objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon {
    internal sealed partial class ValidationMin2Peers : MonoBehaviour {
        private void CapturePeerSkinCompletedOutput(Camera camera)
        {
            // The active render texture is stored before anything changes, so the finally block
            // can restore it even when reading or writing fails.
            RenderTexture rendered = peerSkinOwnedTarget; RenderTexture previous = RenderTexture.active;
            // Without the owned target there is no completed frame to read, so this throws instead
            // of reading whatever is currently active.
            if (!rendered) throw new InvalidOperationException("Accepted native frame has no owned completed output target");
            Write("ENDING-SKIN-COMPLETED-OUTPUT afterRenderReturned=True source=" + rendered.name + "#" + rendered.GetInstanceID() + " size=" + rendered.width + "x" + rendered.height + " format=" + rendered.format + " cameraFinalTarget=" + (camera.targetTexture ? camera.targetTexture.name + "#" + camera.targetTexture.GetInstanceID() : "screen") + " activeAfterRender=" + (previous ? previous.name + "#" + previous.GetInstanceID() : "screen") + " completedCleanFrames=" + peerSkinFrames + " targetGuardActivations=" + peerSkinTargetGuardActivations);
            // The scratch texture is the same size as the target, so ReadPixels below copies the
            // whole frame starting at the origin.
            var image = new Texture2D(rendered.width, rendered.height, TextureFormat.RGB24, false);
            try {
                // ReadPixels reads from RenderTexture.active, which is why the owned target is
                // made active first.
                RenderTexture.active = rendered;
                image.ReadPixels(new Rect(0f, 0f, rendered.width, rendered.height), 0, 0); image.Apply();
                var name = "pantheon-peer-ending-explicit-native-" + current[0] + "-" + current[3] + "-" + current[2] + ".png";
                // The PNG goes into the BepInEx root folder. The saved flag is set only after
                // WriteAllBytes returns, so a failed write leaves it unchanged.
                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, name), image.EncodeToPNG()); peerSkinImageSaved = true;
                Write("ENDING-SKIN-ACTUAL-FRAME " + name + " size=" + rendered.width + "x" + rendered.height + " explicitNativeCameraDrawInBatch=True completedAfterRender=True automaticDisplayLoopTested=False");
            } finally { RenderTexture.active = previous; Destroy(image); }
        }
        private void ProtectEndingNativePlayer()
        {
            // Runs only on an active server acting as host, and only when ending-skins-only mode
            // is on.
            if (!PeerEndingSkinsOnly || !host || !NetworkServer.active) return;
            var connection = AuthenticatedRemote();
            // Matches the NetworkUser whose client connection is the authenticated remote
            // connection. The body is then reached through that user's master.
            var user = connection == null ? null : NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.connectionToClient == connection);
            var player = user && user.master ? user.master.GetBody() : null;
            if (!player) return;
            // Checking HasBuff first means repeated calls add the buff at most once instead of
            // stacking it.
            if (!player.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) player.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            // Storing the body's netId logs protection once per body rather than on every call.
            if (protectedEndingNativePlayer != player.netId.Value)
            {
                protectedEndingNativePlayer = player.netId.Value;
                Write("ENDING-SKIN native authenticated remote player protected by normal server HiddenInvincibility body=" + player.netId + " networkUser=" + user.netId + "; identity and native camera unchanged");
            }
        }
        private void PeerSkinPreCull(SceneCamera scene)
        {
            // The raw counter counts every scene camera, while the rig counter counts only cameras
            // owned by the bound rig. Comparing the two shows whether the bound rig is actually
            // rendering.
            skinPreCullRaw++;
            if (peerSkinRig && scene.cameraRigController == peerSkinRig) skinPreCullRig++;
        }
        private void PeerSkinPreRender(SceneCamera scene)
        {
            skinPreRenderRaw++;
            if (peerSkinRig && scene.cameraRigController == peerSkinRig) skinPreRenderRig++;
        }
        private void LogPeerSkinReadiness(float age)
        {
            // Skipped on the host and limited to one report per second of age. For example, at age
            // 3.20 with the next diagnostic due at 3.00 it logs and moves the next one to 4.20.
            if (host || age < peerSkinNextDiagnostic) return; peerSkinNextDiagnostic = age + 1f;
            LogPeerSkinBuffEvidence("readiness");
            // Lists the _MainTex of each base renderer's default material as name#id, or
            // "missing", so it can be compared with the expected textures on the next line.
            var actual = peerSkinModel ? string.Join(",", peerSkinModel.baseRendererInfos.Select(i => i.defaultMaterial && i.defaultMaterial.GetTexture("_MainTex") ? i.defaultMaterial.GetTexture("_MainTex").name + "#" + i.defaultMaterial.GetTexture("_MainTex").GetInstanceID() : "missing").ToArray()) : "no-model";
            var expected = peerSkinExpected == null ? "not-resolved" : string.Join(",", peerSkinExpected.Select(t => t ? t.name + "#" + t.GetInstanceID() : "null").ToArray());
            // FindObjectsOfTypeAll also returns inactive objects and assets. Keeping only rigs
            // whose scene is valid limits the list to instances placed in loaded scenes.
            var rigs = Resources.FindObjectsOfTypeAll<CameraRigController>().Where(r => r && r.gameObject.scene.IsValid()).ToArray();
            Write("ENDING-SKIN-READINESS age=" + age.ToString("F2") + " master=" + (peerSkinMaster ? peerSkinMaster.netId.ToString() : "none") + " body=" + (peerSkinBody ? peerSkinBody.netId.ToString() : "none") + " backlinkMaster=" + (peerSkinBody && peerSkinBody.master ? peerSkinBody.master.netId.ToString() : "none") + " bodySkin=" + (peerSkinBody ? peerSkinBody.skinIndex.ToString() : "none") + " MSC=" + (peerSkinController ? peerSkinController.currentSkinIndex.ToString() : "none") + " expectedIndex=" + peerSkinIndex + " definitionsMatch=" + PeerSkinDefinitionsMatch() + " actualDefinitions=" + actual + " expected=" + expected + " boundRig=" + (peerSkinRig ? peerSkinRig.GetInstanceID().ToString() : "none") + " nativeLocalUsers=" + LocalUserManager.readOnlyLocalUsersList.Count + " nativeLocalNetworkUsers=" + NetworkUser.readOnlyLocalPlayersList.Count + " nativeSceneRigs=" + rigs.Length);
            foreach (var rig in rigs)
            {
                var cameras = rig.GetComponentsInChildren<SceneCamera>(true);
                Write("ENDING-SKIN-RIG id=" + rig.GetInstanceID() + " name=" + rig.name + " active=" + rig.gameObject.activeInHierarchy + " enabled=" + rig.enabled + " localViewer=" + (rig.localUserViewer != null) + " viewerNetId=" + (rig.viewer ? rig.viewer.netId.ToString() : "none") + " targetBody=" + (rig.targetBody ? rig.targetBody.netId.ToString() : "none") + " override=" + rig.hasOverride + " provider=" + (ReadNativeCameraOverride(rig) == null ? "none" : ReadNativeCameraOverride(rig).GetType().AssemblyQualifiedName) + " sceneCam=" + (rig.sceneCam ? rig.sceneCam.name + "#" + rig.sceneCam.GetInstanceID() + " enabled=" + rig.sceneCam.enabled + " active=" + rig.sceneCam.gameObject.activeInHierarchy + " directSceneCamera=" + (rig.sceneCam.GetComponent<SceneCamera>() != null) : "none") + " childSceneCameras=" + string.Join(",", cameras.Select(s => s.name + "#" + s.GetInstanceID() + " rigMatches=" + (s.cameraRigController == rig) + " cameraMatches=" + (s.camera == rig.sceneCam)).ToArray()));
            }
            if (peerSkinRig && peerSkinRig.sceneCam)
            {
                var c = peerSkinRig.sceneCam;
                // Without a body the viewport point falls back to zero instead of projecting a
                // position.
                var viewportCore = peerSkinBody ? c.WorldToViewportPoint(peerSkinBody.corePosition) : Vector3.zero;
                var frustum = GeometryUtility.CalculateFrustumPlanes(c);
                // The baked bounds are placed by moving the camera's local center into world space
                // through the body's transform. With no peer camera, the default zero-size bounds
                // at the origin are tested instead.
                var actualBounds = peerSkinCamera ? new Bounds(peerSkinBody.transform.TransformPoint(peerSkinCamera.localCenter), peerSkinCamera.worldSize) : default;
                Write("ENDING-SKIN-CAMERA-GATES preCullRaw=" + skinPreCullRaw + " preCullRig=" + skinPreCullRig + " preRenderRaw=" + skinPreRenderRaw + " preRenderRig=" + skinPreRenderRig + " postRaw=" + skinPostRaw + " postRig=" + skinPostRig + " owned=" + skinPostOwned + " definitions=" + skinPostDefinitions + " settled=" + skinPostSettled + " visible=" + skinPostVisible + " textures=" + skinPostTextures + " unoccludedAppearance=" + peerSkinAppearanceFrames + " explicitNativeDraws=" + peerSkinExplicitDraws + " nativeFade=" + (peerSkinModel ? peerSkinModel.oldFade.ToString("F4") : "none") + " visibility=" + (peerSkinModel ? peerSkinModel.visibility.ToString() : "none") + " pixels=" + c.pixelWidth + "x" + c.pixelHeight + " screen=" + Screen.width + "x" + Screen.height + " viewportRect=" + c.rect + " targetTexture=" + (c.targetTexture ? c.targetTexture.name + " " + c.targetTexture.width + "x" + c.targetTexture.height : "screen") + " targetDisplay=" + c.targetDisplay + " cameraType=" + c.cameraType + " cullingMask=" + c.cullingMask + " cameraPosition=" + c.transform.position.ToString("F3") + " coreViewport=" + viewportCore.ToString("F4") + " actualBakedBoundsInFrustum=" + GeometryUtility.TestPlanesAABB(frustum, actualBounds));
                if (peerSkinModel) foreach (var visual in peerSkinModel.baseRendererInfos)
                    {
                        var renderer = visual.renderer; if (!renderer) continue;
                        var tex = renderer.sharedMaterial ? renderer.sharedMaterial.GetTexture("_MainTex") : null;
                        // The culling-mask check tests the bit for the renderer's layer. For
                        // example, layer 8 gives 1 << 8 = 256, so it is included only if bit 256
                        // is set in the mask.
                        Write("ENDING-SKIN-ACTUAL-RENDERER name=" + renderer.name + " active=" + renderer.gameObject.activeInHierarchy + " enabled=" + renderer.enabled + " forceOff=" + renderer.forceRenderingOff + " layer=" + renderer.gameObject.layer + " includedInCullingMask=" + ((c.cullingMask & (1 << renderer.gameObject.layer)) != 0) + " visibleAnyCamera=" + renderer.isVisible + " mainTex=" + (tex ? tex.name + "#" + tex.GetInstanceID() : "none") + " allMaterials=" + string.Join(",", renderer.sharedMaterials.Select(m => m ? m.name + "[" + m.shader.name + "]" : "null").ToArray()));
                    }
                if (peerSkinModel && peerSkinBody)
                {
                    // Shows the buffs and the Body state machine state that
                    // PeerSkinAppearanceSettled relies on, together with each live temporary
                    // overlay's elapsed time, duration and whether it belongs to this model.
                    Write("ENDING-SKIN-NATIVE-ENTRY-OVERLAYS immuneBuff=" + peerSkinBody.GetBuffCount(RoR2Content.Buffs.Immune) + " hiddenInvincibility=" + peerSkinBody.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) + " entryFinished=" + PeerSkinBodyEntryFinished() + " bodyStates=" + string.Join(",", peerSkinBody.GetComponents<EntityStateMachine>().Where(m => m.customName == "Body").Select(m => m.state == null ? "null" : m.state.GetType().FullName).ToArray()) + " nativeActiveOverlayCount=" + NativePeerSkinOverlayCount() + " temporary=" + string.Join(",", peerSkinModel.temporaryOverlays.Where(o => o != null).Select(o => (o.originalMaterial ? o.originalMaterial.name : "no-material") + " age=" + o.stopwatch.ToString("F3") + "/" + o.duration.ToString("F3") + " assignedHere=" + (o.assignedCharacterModel == peerSkinModel)).ToArray()));
                }
            }
        }
        private int NativePeerSkinOverlayCount()
        {
            // Reads the private overlay counter through reflection using the shared binding flags.
            var field = typeof(CharacterModel).GetField("activeOverlayCount", flags);
            // Returns -1 when there is no model or the field is not found. Because
            // PeerSkinAppearanceSettled requires exactly 0, an unreadable count never counts as
            // settled.
            return peerSkinModel && field != null ? (int)field.GetValue(peerSkinModel) : -1;
        }
        private void LogPeerSkinBuffEvidence(string phase)
        {
            if (!peerSkinBody) return;
            // The private timed-buff list is read through reflection. If the field is missing, the
            // log shows an empty list "[]" instead of failing.
            var field = typeof(CharacterBody).GetField("timedBuffs", flags);
            var timed = field == null ? null : field.GetValue(peerSkinBody) as System.Collections.IEnumerable;
            var records = new List<string>();
            if (timed != null) foreach (var item in timed)
                {
                    var type = item.GetType();
                    // Each entry's buffIndex, timer and totalDuration are also private, so they
                    // are looked up by name on the element's runtime type.
                    records.Add("index=" + type.GetField("buffIndex", flags).GetValue(item) + " remaining=" + type.GetField("timer", flags).GetValue(item) + " totalDuration=" + type.GetField("totalDuration", flags).GetValue(item));
                }
            Write("ENDING-SKIN-NATIVE-BUFFS role=" + (host ? "server" : "client") + " phase=" + phase + " body=" + peerSkinBody.netId + " immuneIndex=" + RoR2Content.Buffs.Immune.buffIndex + " immuneCount=" + peerSkinBody.GetBuffCount(RoR2Content.Buffs.Immune) + " hiddenInvincibilityIndex=" + RoR2Content.Buffs.HiddenInvincibility.buffIndex + " hiddenInvincibilityCount=" + peerSkinBody.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) + " nativeTimedBuffs=[" + string.Join(";", records.ToArray()) + "] timedBuffLedgerIsLocal=True producerUnproven=True");
        }
        private bool PeerSkinAppearanceSettled()
        {
            // Settled means the body is present and has finished entering, the Immune buff is
            // gone, and there are no native overlays and no temporary overlays assigned to this
            // model. It also requires every base renderer to exist with exactly one shared
            // material, so any extra material on a renderer, such as an overlay, returns false.
            if (peerSkinBody && peerSkinModel && PeerSkinBodyEntryFinished() && !peerSkinBody.HasBuff(RoR2Content.Buffs.Immune) && NativePeerSkinOverlayCount() == 0 && !peerSkinModel.temporaryOverlays.Any(o => o != null && o.assignedCharacterModel == peerSkinModel)) return peerSkinModel.baseRendererInfos.All(i => i.renderer && i.renderer.sharedMaterials.Length == 1); return false;
        }
        private bool PeerSkinBodyEntryFinished()
        {
            // A body riding a vehicle is treated as still entering.
            if (!peerSkinBody || peerSkinBody.currentVehicle) return false;
            var bodyState = peerSkinBody.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Body");
            if (!bodyState || bodyState.state == null) return false;
            // Walks the Body state's type and all of its base types. A name containing "Spawn" or
            // "Pod" in any case, or exactly "Uninitialized", means entry is not finished, so a
            // state derived from a spawn-named base class also returns false.
            for (var type = bodyState.state.GetType(); type != null; type = type.BaseType)
                if (type.Name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0 || type.Name.IndexOf("Pod", StringComparison.OrdinalIgnoreCase) >= 0 || type.Name == "Uninitialized") return false;
            return true;
        }
        private void StopPeerSkinCamera()
        {
            // Unsubscribes only when the subscription flag is set, so a second Stop call does not
            // remove handlers it never added.
            if (peerSkinCameraSubscribed)
            {
                SceneCamera.onSceneCameraPostRender -= PeerSkinPostRender; SceneCamera.onSceneCameraPreCull -= PeerSkinPreCull; SceneCamera.onSceneCameraPreRender -= PeerSkinPreRender;
            }
            peerSkinCameraSubscribed = false;
            // Clears the override only while the rig still uses this camera, leaving any other
            // override in place.
            if (peerSkinRig && peerSkinCamera != null && peerSkinRig.IsOverrideCam(peerSkinCamera)) peerSkinRig.SetOverrideCam(null, 0f);
            // Restores the earlier target only if the camera still points at the owned texture, so
            // a target changed by other code is not overwritten.
            if (peerSkinTargetCamera && peerSkinOwnedTarget && peerSkinTargetCamera.targetTexture == peerSkinOwnedTarget)
            {
                peerSkinTargetCamera.targetTexture = peerSkinPreviousTarget;
                Write("ENDING-SKIN-NATIVE-DRAW-TARGET restored exact prior target=" + (peerSkinPreviousTarget ? peerSkinPreviousTarget.name : "screen"));
            }
            // The owned render texture is released before the object is destroyed.
            if (peerSkinOwnedTarget) { peerSkinOwnedTarget.Release(); Destroy(peerSkinOwnedTarget); }
            // Clearing these references makes later calls skip the restore and release steps
            // above.
            peerSkinOwnedTarget = peerSkinPreviousTarget = null; peerSkinTargetCamera = null;
            if (peerSkinCamera) Destroy(peerSkinCamera);
            peerSkinRig = null; peerSkinCamera = null;
        }
    }
}
