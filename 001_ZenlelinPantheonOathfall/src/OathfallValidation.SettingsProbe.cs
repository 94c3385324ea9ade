/*
 * Two command-line-triggered validation coroutines run only when `host` is false. Each records
 * outcomes through `Check` and `Write`. The settings probe verifies the native camera, geometry
 * and teleporter. It then pins one requested graphics row on that camera for two counted frames
 * per view, captures two views and restores the controls. It then watches two more native frames
 * to confirm the restored values stay. The flat-lighting comparison renders three
 * ambient/ground-colour variants from two viewpoints each, then restores ambient settings and the
 * ground `_Color` and re-verifies them after two frames.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using RoR2;

namespace Zenlelin.Pantheon.Oathfall;
sealed partial class OathfallValidation : MonoBehaviour {
    /// <summary>
    /// The effective deadline is the earlier of the shared deadline and eight seconds from start:
    /// with shared 30 and now 20 it is 28; with shared 25 it stays 25.
    /// </summary>
    IEnumerator SettingsProbeRoutine(float sharedDeadline) {
        string[] args=System.Environment.GetCommandLineArgs();
        // Every argument with the prefix is collected, so repeating the flag yields several rows
        // and fails the next check.
        var rows=args.Where(x=>x.StartsWith("--oathfall-settings-probe=")).ToArray();
        // SETTINGS smoke requests exactly one explicit row; no automatic fallback/sweep exists.
        if(host||rows.Length==0)yield break;Check(rows.Length==1,"SETTINGS exactly one explicit row requested");if(rows.Length!=1)yield break;
        // The row is the text after the prefix, so `--oathfall-settings-probe=graphics-stress`
        // sets `stress`; any value other than the two named rows fails and stops.
        string requestedRow=rows[0].Substring("--oathfall-settings-probe=".Length);bool stress=requestedRow=="graphics-stress";Check(stress||requestedRow=="baseline","SETTINGS only baseline or graphics-stress supported");if(!stress&&requestedRow!="baseline")yield break;
        float ownDeadline=Mathf.Min(sharedDeadline,Time.realtimeSinceStartup+8f);
        var cameraRigController=UnityEngine.Object.FindObjectsOfType<CameraRigController>().FirstOrDefault(x=>x&&x.sceneCam&&x.sceneCam.enabled);
        Camera native=cameraRigController?cameraRigController.sceneCam:null;var geometry=OathfallPlugin.Geometry;var existingTp=TeleporterInteraction.instance;
        Check(native&&native.enabled&&native.GetComponent<SceneCamera>()&&geometry&&existingTp&&OathfallPlugin.SceneReady,
            "SETTINGS genuine existing enabled native camera scene geometry and teleporter");
        // `Check` only records, so the same conditions are tested again to stop the probe when
        // they fail.
        if(!native||!native.enabled||!native.GetComponent<SceneCamera>()||!geometry||!existingTp||!OathfallPlugin.SceneReady)yield break;
        // The loop below reads `eyes` and `aims` at indexes 0 and 1.
        if(!ResolveGraphicsProbeViews(out var eyes,out var aims)){Check(false,"SETTINGS two supported views unavailable; no floating fallback");yield break;}
        // Every original value is snapshotted before anything changes, because the finally block
        // restores and compares against these.
        Scene scene=SceneManager.GetActiveScene();var original=GraphicsProbeSettings.Read();var nativePose=RememberNativeCameraPose(native);
        int originalWidth=Screen.width,originalHeight=Screen.height;var originalFullScreenMode=Screen.fullScreenMode;var originalViewportRect=native.pixelRect;float originalAspect=native.aspect;
        Light sun=RenderSettings.sun;var originalSunRotation=sun ? sun.transform.rotation : Quaternion.identity;
        var originalFog=RenderSettings.fog;float originalFogDensity=RenderSettings.fogDensity;
        var originalAmbientMode=RenderSettings.ambientMode;var originalSkyColor=RenderSettings.ambientSkyColor;var originalEquatorColor=RenderSettings.ambientEquatorColor;
        var originalGroundColor=RenderSettings.ambientGroundColor;float originalAmbientIntensity=RenderSettings.ambientIntensity;
        int viewIndex=0,frames=0,lastFrame=-1;bool pin=false,allFrameSettings=true,capturesComplete=false;
        // Pre-cull reapplies the requested row before each cull of the native camera only, but
        // `lastFrame` makes it count and inspect once per frame; the `&=` means one failed
        // inspection fails the whole view.
        void preCull(Camera camera){if(!pin||!ReferenceEquals(camera,native))return;original.Apply(stress);if(lastFrame!=Time.frameCount){frames++;allFrameSettings&=InspectEffectiveGraphicsProbeSettings(native,native.transform,eyes[viewIndex],aims[viewIndex],stress);lastFrame=Time.frameCount;}}
        // The post-render of the second counted native frame ends the pin for the current view.
        void postRender(Camera camera){if(!pin||!ReferenceEquals(camera,native))return;if(frames>=2)pin=false;}
        try{
            // The stress quality values are written once, before the camera hooks attach.
            if(stress){QualitySettings.shadows=ShadowQuality.Disable;QualitySettings.shadowDistance=20f;QualitySettings.lodBias=.6f;QualitySettings.masterTextureLimit=1;QualitySettings.pixelLightCount=1;}
            Camera.onPreCull+=preCull;Camera.onPostRender+=postRender;
            // `viewIndex` is captured by `preCull`, so each frame's inspection uses the eye and
            // aim of the current view.
            for(viewIndex=0;viewIndex<2;viewIndex++){
                // Counters are reset before `pin` is raised so the handler starts counting from
                // zero for this view.
                frames=0;lastFrame=-1;allFrameSettings=true;pin=true;
                while(frames<2&&Time.realtimeSinceStartup<ownDeadline&&SceneManager.GetActiveScene()==scene)yield return null;
                // `pin` is dropped before capturing so the capture's renders are not counted; a
                // timeout or scene change leaves `frames` below 2 and fails `captured`.
                pin=false;bool captured=frames>=2&&allFrameSettings&&original.Matches(stress)&&SceneManager.GetActiveScene()==scene&&
                    existingTp&&TeleporterInteraction.instance==existingTp;
                Check(captured,$"SETTINGS {requestedRow} two actual native frames and effective controls view={viewIndex} frames={frames}");
                if(!captured)yield break;
                // A resolution or viewport mismatch is recorded, but the loop continues.
                Check(Screen.width==originalWidth&&Screen.height==originalHeight&&Screen.fullScreenMode==originalFullScreenMode&&
                    native.pixelRect.Equals(originalViewportRect)&&native.aspect.Equals(originalAspect),
                    "SETTINGS screen viewport aspect unchanged (no resolution probe)");
                LogGraphicsProbeContext(requestedRow,viewIndex,native);
                // View 0 is labelled upper-root-left and view 1 crown-tp, both captured with a
                // 58-degree field of view.
                CaptureNativeVista($"oathfall-entry-settings-{requestedRow}-{(viewIndex==0?"upper-root-left":"crown-tp")}",
                    native,eyes[viewIndex],aims[viewIndex],58f);
                // Capture output can happen after frames; re-read actual fields before restoration.
                Check(original.Matches(stress),"SETTINGS requested controls retained after actual native capture");
            }
            // Reached only when both views pass, since any early `yield break` still runs the
            // finally block with this left false.
            capturesComplete=true;
        }finally{
            // Stop pinning and restore controls before two post-restore frames are observed.
            pin=false;Camera.onPreCull-=preCull;Camera.onPostRender-=postRender;original.Restore();
            // The native camera pose is restored only while the original scene is still active.
            if(native&&SceneManager.GetActiveScene()==scene){RestoreNativeCameraLocal(native,nativePose);
                // The restore is logged before the world-pose check so a failure can be compared
                // with what was applied.
                LogNativeCameraPoseRestore("settings-probe-finally",native,nativePose);
                Check(NativeCameraWorldPoseExact(native,nativePose),"SETTINGS strict native camera world pose FOV parent and target restored");}
            // `Matches(false)` compares against the original non-stress values, proving the stress
            // settings were undone.
            Check(original.Matches(false),"SETTINGS exact original five graphics fields preset names/index and untouched shadowResolution restored");
            // The probe never writes these render settings, so this confirms that pinning and
            // capture left them alone.
            Check(RenderSettings.sun==sun&&(!sun||sun.transform.rotation.Equals(originalSunRotation))&&RenderSettings.fog==originalFog&&
                RenderSettings.fogDensity.Equals(originalFogDensity)&&RenderSettings.ambientMode==originalAmbientMode&&
                RenderSettings.ambientSkyColor.Equals(originalSkyColor)&&RenderSettings.ambientEquatorColor.Equals(originalEquatorColor)&&
                RenderSettings.ambientGroundColor.Equals(originalGroundColor)&&RenderSettings.ambientIntensity.Equals(originalAmbientIntensity),
                "SETTINGS core sun direction ambient and global fog unchanged; native slow color/intensity cycle remains live");
            // `restoredActualFramesPending` notes that the frame-based confirmation still follows.
            Write($"SETTINGS cleanup row={requestedRow} observersRemoved=True controlsRestored={original.Matches(false)} capturesComplete={capturesComplete} restoredActualFramesPending=True noUIPresetOrPerformanceClaim=True");
        }
        // Read actual controls after two post-restore native frames; callback-only restoration is not proof.
        int refreshed=0,refreshFrame=-1;bool retained=true;
        // Each distinct frame is counted once through `refreshFrame`, and `retained` fails if any
        // post-render sees the original values changed.
        void restoredFireframe(Camera camera){if(!ReferenceEquals(camera,native)||Time.frameCount==refreshFrame)return;refreshFrame=Time.frameCount;refreshed++;retained&=original.Matches(false);}
        // The handler is attached after the first finally has already restored the controls, so
        // only post-restore frames are observed.
        Camera.onPostRender+=restoredFireframe;
        // The finally detaches the handler even when the coroutine is stopped during the wait.
        try{
            while(refreshed<2&&Time.realtimeSinceStartup<ownDeadline&&SceneManager.GetActiveScene()==scene)yield return null;
        }finally{Camera.onPostRender-=restoredFireframe;}
        // A timeout or scene change leaves `refreshed` below 2 and fails this check.
        Check(refreshed>=2&&retained&&original.Matches(false),$"SETTINGS restored fields retained for two actual native frames frames={refreshed}");
        // A wait that ended on the deadline can still pass here, because the comparison is
        // inclusive.
        Check(Time.realtimeSinceStartup<=ownDeadline,"SETTINGS completed within own8s/shared22s deadline");
    }

    /// <summary>
    /// Each variant is held for two frames and then captured from a teleporter-relative view and a
    /// fixed detail view, giving six captures.
    /// </summary>
    IEnumerator LightingSettledFlatComparison(){
        // Nothing runs unless the flag is present and `host` is false.
        var args=System.Environment.GetCommandLineArgs();if(!args.Contains("--oathfall-flat-comparison")||host)yield break;
        var cameraRigController=UnityEngine.Object.FindObjectsOfType<CameraRigController>().FirstOrDefault(x=>x&&x.sceneCam&&x.sceneCam.enabled);
        var existingTp=TeleporterInteraction.instance;
        Check(cameraRigController&&cameraRigController.sceneCam.GetComponent<SceneCamera>()&&existingTp&&OathfallPlugin.SceneReady,
            "LIGHTING settled Flat comparison has genuine native camera and existing Oathfall teleporter");
        if(!cameraRigController||!cameraRigController.sceneCam.GetComponent<SceneCamera>()||!existingTp||!OathfallPlugin.SceneReady)yield break;
        var camera=cameraRigController.sceneCam;
        var originalMode=RenderSettings.ambientMode;var originalSky=RenderSettings.ambientSkyColor;
        var originalEq=RenderSettings.ambientEquatorColor;var originalGround=RenderSettings.ambientGroundColor;
        var originalIntensity=RenderSettings.ambientIntensity;var scene=SceneManager.GetActiveScene();
        // Materials from every renderer, inactive ones included, are gathered with nulls and
        // duplicates removed; exactly one with `_Color` must remain.
        var material=OathfallPlugin.Geometry.GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.materials).Where(m=>m).Distinct().ToArray();
        Check(material.Length==1&&material[0].HasProperty("_Color"),$"LIGHTING grade comparison resolves exactly one owned regional-ground material count={material.Length}");
        if(material.Length!=1||!material[0].HasProperty("_Color"))yield break;
        var groundMaterial=material[0];var originalColor=groundMaterial.GetColor("_Color");
        var teleporterPosition=existingTp.transform.position;
        // The camera sits 18 units along +x, 4 up and 18 along -z from the teleporter, aimed 1.5
        // units above it.
        var variantCameraPosition=teleporterPosition+new Vector3(18f,4f,-18f);
        var variantTarget=teleporterPosition+Vector3.up*1.5f;
        // The actor is chosen once and reused for every snapshot; its id logs as 0 when none is
        // found.
        var actor=OathfallValidationNativeLighting.SelectActor(teleporterPosition);
        int actorId=actor?actor.GetInstanceID():0;
        var variants=new[]{"baseline-trilight","flat-cool-1.5","flat-cool-1.5-ground-0.82"};
        Write($"LIGHTING SETTLED FLAT BEGIN captures=6 existingTeleporter={existingTp.GetInstanceID()} actorInstanceId={actorId} cameraPosition={variantCameraPosition} target={variantTarget} fov=60 sameVanillaTpRelativeSoutheastView=True nativeMaterialsSunExposureFogUnchanged=True actorsNotFrozen=True ownedGroundMaterial={groundMaterial.name}#{groundMaterial.GetInstanceID()} original_Color={LightingColorExact(originalColor)} variant3ChangesOnlyOwnedGround_Color=True");
        try{
            for(int variantIndex=0;variantIndex<variants.Length;variantIndex++){
                // Variant 0 keeps the scene's own ambient; variants 1 and 2 both switch to the
                // same flat sky colour at intensity 1.5.
                if(variantIndex>0){
                    RenderSettings.ambientMode=AmbientMode.Flat;
                    RenderSettings.ambientSkyColor=new Color(.58f,.63f,DetourSpacing,originalSky.a);
                    RenderSettings.ambientIntensity=1.5f;
                }
                // Only variant 2 sets the ground to 0.82 grey; the other variants reset it to the
                // original colour.
                groundMaterial.SetColor("_Color",variantIndex==2?new Color(.82f,.82f,.82f,1f):originalColor);
                // Render native lighting after this variant has settled for two frames.
                yield return null;
                yield return null;
            // The check runs after the wait because the scene, camera or teleporter may change
            // during it.
            if(SceneManager.GetActiveScene()!=scene||!camera||!existingTp||TeleporterInteraction.instance!=existingTp){
                Check(false,"LIGHTING settled Flat comparison retained original native scene/camera/teleporter");
                yield break;
            }
            LogLightingVariant(variants[variantIndex],"settled-two-frames-before-native-render");
            Write($"LIGHTING GRADE {variants[variantIndex]} beforeNativeRender ownedMaterialId={groundMaterial.GetInstanceID()} _Color={LightingColorExact(groundMaterial.GetColor("_Color"))} nativeMaterialsUnmodified=True");
            // Snapshots before and after both captures let the log show whether rendering changed
            // the actor's lighting state.
            OathfallValidationNativeLighting.Snapshot(variants[variantIndex]+"-before",Write,actor);
            CaptureNativeVista($"oathfall-entry-lighting-settled-{variants[variantIndex]}-tp-southeast",camera,variantCameraPosition,variantTarget,60f);
            // The detail view uses fixed world coordinates and a 58-degree field of view, not
            // teleporter-relative ones.
            CaptureNativeVista($"oathfall-entry-lighting-settled-{variants[variantIndex]}-detail-root",camera,
                new Vector3(-208.32f,43.34f,-128.12f),new Vector3(-238.51f,41.34f,-97.56f),58f);
            LogLightingVariant(variants[variantIndex],"after-native-render");
            Write($"LIGHTING GRADE {variants[variantIndex]} afterNativeRender _Color={LightingColorExact(groundMaterial.GetColor("_Color"))}");
            OathfallValidationNativeLighting.Snapshot(variants[variantIndex]+"-after",Write,actor);
            }
            Write($"LIGHTING SETTLED FLAT END actorInstanceId={actorId} actorStillExists={actor!=null} actorNotReselected=True realActorPoseMayChange=True noIdenticalPoseClaim=True captures=6 noProductionDecision=True");
        }finally{
            // The ground colour is restored whenever the material still exists, even after a scene
            // change.
            if(groundMaterial)groundMaterial.SetColor("_Color",originalColor);
            // Restore ambient settings only during the still-alive native scene; do not publish stale settings.
            if(SceneManager.GetActiveScene()==scene){
                RenderSettings.ambientMode=originalMode;RenderSettings.ambientSkyColor=originalSky;
                RenderSettings.ambientEquatorColor=originalEq;RenderSettings.ambientGroundColor=originalGround;
                RenderSettings.ambientIntensity=originalIntensity;
                // An immediate render shows the restored ambient on the native camera.
                if(camera)camera.Render();
            }else{Write("LIGHTING restoration skipped after scene transition; no stale settings applied to new scene");}
        }
        // Read actual ambient/material/camera state after two controlled native frames.
        yield return null;yield return null;
        // Verification runs only if the original scene is still active; otherwise no restore
        // checks are recorded.
        if(SceneManager.GetActiveScene()==scene){
            if(camera)camera.Render();
            LogLightingVariant("settled-flat-restored","after-two-frame-native-refresh");
            OathfallValidationNativeLighting.Snapshot("settled-flat-restored",Write,actor);
            Check(RenderSettings.ambientMode==originalMode&&RenderSettings.ambientSkyColor.Equals(originalSky)&&
                RenderSettings.ambientEquatorColor.Equals(originalEq)&&RenderSettings.ambientGroundColor.Equals(originalGround)&&
                RenderSettings.ambientIntensity.Equals(originalIntensity),"LIGHTING all original ambient mode/colors/intensity restored after two-frame refresh");
            // A destroyed material fails this check and is logged as `material-destroyed` below.
            Check(groundMaterial&&groundMaterial.GetColor("_Color").Equals(originalColor),"LIGHTING exact original owned ground _Color restored after comparison");
            Write($"LIGHTING GRADE restored _Color={(groundMaterial?LightingColorExact(groundMaterial.GetColor("_Color")):"material-destroyed")}");
        }
    }
}
