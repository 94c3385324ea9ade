/*
 * Runs in-game validation checks for a custom stage. It confirms that a derived root-stone albedo
 * reaches exactly the intended renderers through an owned material clone, and that the clone
 * leaves other material properties unchanged. It captures views from two eye points standing on
 * the east ridge, and audits three hidden relic placements for support and clearance. It can also
 * render one sprout mesh under three normal sets from two pinned camera poses. Every result goes
 * to Check with a message, and Write logs extra detail. Found assets are added to polishAssets.
 * The sprout coroutine hooks global camera callbacks and puts the normals and camera pose back in
 * a finally block.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Threading; using System.Linq;
using BepInEx; using RoR2; using RoR2.Networking; using UnityEngine; using UnityEngine.SceneManagement; using UnityEngine.Networking;
namespace Zenlelin.Pantheon.Oathfall;
internal sealed partial class OathfallValidation : MonoBehaviour
{
    /// <summary>
    /// If the plugin has no geometry, z is null, so the first Check fails without throwing. The
    /// early return below then stops the checks that dereference the component's textures.
    /// </summary>
    void CheckRootStoneAlbedo(){var g=OathfallPlugin.Geometry;var z=g?g.GetComponent<OathfallRootStoneAlbedo>():null;
      Check(z&&z.Assigned&&z.OwnedTexture,"ART root stone A genuinely applied; fallback is not acceptance");
      if(!z||!z.Assigned)return;
      var src=z.SourceMaterial;
      // The readback mean must fall within 0.015 of the expected value. For example, 0.17 passes
      // and 0.18 fails.
      Check(z.SourceIsSRGB&&z.BorrowedSource&&z.BorrowedSource.name=="texSMRockSide"&&Mathf.Abs(z.ReadbackMean-.16138424f)<=.015f,"ART root stone A verified sourceSRGB and displayRGB mean="+z.ReadbackMean);
      // GPU state counts as restored only when the active target id and the write flag match their
      // values from before the readback.
      Check(z.GPUStateRestored&&z.ScratchReleaseScheduled&&z.GPUActiveBeforeId==z.GPUActiveAfterId&&z.GPUWriteBefore==z.GPUWriteAfter,"ART root stone A actual success GPU state restored and scratch release scheduled");
      // Everything below reads both the source and the clone, so it returns right after reporting
      // the failure.
      if(!src||!z.OwnedMaterial){Check(false,"ART root stone A standalone owned clone available");return;}
      var own=z.OwnedMaterial;
      var renderers=g.GetComponentsInChildren<MeshRenderer>(true);
      // Shells match on an ordinal name suffix and footings on a substring. Both must carry a
      // MeshCollider, so a purely visual mesh with a matching name is not counted.
      var shells=renderers.Where(r=>r.name.EndsWith("-carved-root-shell",StringComparison.Ordinal)&&r.GetComponent<MeshCollider>()).ToArray();
      var footings=renderers.Where(r=>r.name.Contains("-arch-footing-")&&r.GetComponent<MeshCollider>()).ToArray();
      var stoneTargets=shells.Concat(footings).ToArray();
      // The check needs 5 shells and 10 footings, each holding the clone in material slot 4; the
      // Length>4 test guards that index. On footings, submesh 4 must hold every triangle, so the
      // whole footing draws with the clone. No other renderer under the geometry may reference the
      // clone.
      bool exact=shells.Length==5&&footings.Length==10&&
        stoneTargets.All(r=>r.sharedMaterials.Length>4&&r.sharedMaterials[4]==own)&&
        footings.All(r=>{var m=r.GetComponent<MeshFilter>().sharedMesh;return m.GetTriangles(4).Length==m.triangles.Length;})&&
        renderers.Where(r=>!stoneTargets.Contains(r)).All(r=>!r.sharedMaterials.Contains(own));
      Check(exact,"ART root stone A exactly five canonical shells and ten closed foundations share standalone owned clone");
      // The clone's albedo must be the derived texture, not the borrowed source or the prior
      // albedo. Its tiling must be exactly 2.5 on both axes with zero offset.
      Check(own.GetTexture("_MainTex")==z.OwnedTexture&&z.OwnedTexture!=z.BorrowedSource&&z.OwnedTexture!=z.PriorAlbedo&&
        own.GetTextureScale("_MainTex")==Vector2.one*2.5f&&own.GetTextureOffset("_MainTex")==Vector2.zero,"ART root stone A own derived albedo and exact study UVscale2.5 offset0");
      // The normal map and its strength, scale and offset must equal the recorded baseline. The
      // strength must be zero on both the clone and the source.
      Check(own.GetTexture("_NormalTex")==z.BaselineNormal&&own.GetFloat("_NormalStrength")==z.BaselineNormalStrength&&z.BaselineNormalStrength==0f&&src.GetFloat("_NormalStrength")==0f&&
        own.GetTextureScale("_NormalTex")==z.BaselineNormalScale&&own.GetTextureOffset("_NormalTex")==z.BaselineNormalOffset,"ART root stone A original zero-normal pointer strength and UV transform unchanged");
      // The clone must be a separate object while keeping the source's tint, ramp and smoothness
      // values.
      Check(own!=src&&own.GetColor("_Color")==src.GetColor("_Color")&&own.GetFloat("_RampInfo")==src.GetFloat("_RampInfo")&&own.GetFloat("_Smoothness")==src.GetFloat("_Smoothness"),"ART root stone A original tint ramp and smoothness retained without tangent dependency");
      // Owned resources are gathered into polishAssets. The checks that follow confirm the
      // borrowed texture stayed out of that list.
      z.CollectOwnedResources(polishAssets);
      Write("ART ROOT STONE A derived="+z.OwnedTexture.GetInstanceID()+" sourceBorrowed="+z.BorrowedSource.GetInstanceID()+
        " sourceNotInOwnedInventory="+!polishAssets.Contains(z.BorrowedSource)+
        " buildMilliseconds="+z.BuildMilliseconds+" nativeVisualApprovalPending=True");
      Check(!polishAssets.Contains(z.BorrowedSource),"ART root stone A borrowed native source not owned for destruction");
      // The failure probe runs only when its command-line flag is present. It gets Write as its
      // logger. The clone's textures are captured first so the next Check can show the probe left
      // them unchanged.
      if(Environment.GetCommandLineArgs().Contains("--oathfall-root-stone-failure-check")){
        var before=own.GetTexture("_MainTex");var normal=own.GetTexture("_NormalTex");
        Check(OathfallRootStoneAlbedo.ProbeReadbackFailure(z.BorrowedSource,Write),"ART root stone A genuine injected failure restores GPU state and releases scratch");
        Check(own.GetTexture("_MainTex")==before&&own.GetTexture("_NormalTex")==normal,"ART root stone A failure cleanup probe makes no stage material changes");
      } else Write("ART root stone A exception cleanup UNTESTED without explicit --oathfall-root-stone-failure-check");
    }
    void CaptureRootShoulderViews(Camera native,string name){
      // Without a SceneCamera-backed camera or the geometry, the method reports zero of two
      // captures and returns.
      if(!native||!native.GetComponent<SceneCamera>()||!OathfallPlugin.Geometry){Write("ART ROOT SHOULDER VIEW UNSUPPORTED reason=no-genuine-native-camera-or-owned-geometry");Check(false,"ART root shoulder view coverage requires2supported native captures actual=0");return;}
      var ridge=OathfallPlugin.Geometry.transform.Find("east-lower-middle-mineral-ridge");var collider=ridge?ridge.GetComponent<MeshCollider>():null;
      if(!collider){Write("ART ROOT SHOULDER VIEW UNSUPPORTED reason=no-east-ridge-collider");Check(false,"ART root shoulder view coverage requires2supported native captures actual=0");return;}
      // Only X and Z matter here. Each ray starts 70 units up and travels 110 down, so it searches
      // heights from +70 to -40 around the request.
      var supportRequests=new[]{new Vector3(223.348f,0,-97.84222f),new Vector3(235.3974f,0,-81.33551f)};
      // The second view aims at the ridge's first bank vertex, converted to world space.
      var bankPoint=ridge.TransformPoint(OathfallRootShoulders.BankVertices[0]);
      var aims=new[]{new Vector3(234.5383f,24.35f,-83.49604f),bankPoint};
      var labels=new[]{"approach-ground-eye","inside-left-bank-ground-eye"};
      int secured=0;
      for(int i=0;i<supportRequests.Length;i++){
        Vector3 from=supportRequests[i]+Vector3.up*70,dir=Vector3.down;float dist=110;
        // The method keeps only hits on the ridge collider whose normal.y exceeds 0.85, taking the
        // nearest. With no match, FirstOrDefault returns a default hit with a null collider, and
        // the next line tests for that.
        var hit=Physics.RaycastAll(from,dir,dist,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)
          .Where(h=>h.collider==collider&&h.normal.y>.85f).OrderBy(h=>h.distance).FirstOrDefault();
        if(!hit.collider){Write("ART ROOT SHOULDER VIEW UNSUPPORTED label="+labels[i]+" reason=no-upward-east-ridge-support requestedXZ="+supportRequests[i]+" noFloatingFallback=True");continue;}
        // The eye sits 1.7 units above the support. A 0.2-radius sphere test rejects eyes buried
        // in geometry, and a rejected view does not raise secured.
        Vector3 eye=hit.point+Vector3.up*1.7f;
        if(Physics.CheckSphere(eye,.2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){
          Write("ART ROOT SHOULDER VIEW UNSUPPORTED label="+labels[i]+" reason=eye-overlaps-world actualSupport="+hit.point+" eye="+eye+" noFloatingFallback=True");continue;}
        Vector3 aimDelta=aims[i]-eye;
        // The ray runs 0.5 past the aim point. The first world hit is only logged; a blocking hit
        // does not prevent the capture.
        bool firstWorldHit=Physics.Raycast(eye,aimDelta.normalized,out RaycastHit firstHit,aimDelta.magnitude+.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        Write("ART ROOT SHOULDER VIEW label="+labels[i]+" actualSupport="+hit.point+" supportCollider="+hit.collider.name+
          " supportTriangle="+hit.triangleIndex+" supportNormal="+hit.normal+" eye="+eye+" aim="+aims[i]+
          " fov=58 distance="+aimDelta.magnitude+" firstWorldHit="+(firstWorldHit?firstHit.collider.name:"none")+
          " firstHitPoint="+(firstWorldHit?firstHit.point:Vector3.zero)+" firstHitDistance="+(firstWorldHit?firstHit.distance:0)+
          " firstHitTriangle="+(firstWorldHit?firstHit.triangleIndex:-1)+" firstHitIsRidge="+(firstWorldHit&&firstHit.collider==collider)+
          " noVisibilityForcing=True nativeVisualAcceptancePending=True");
        CaptureNativeVista(name+"-root-shoulder-"+labels[i],native,eye,aims[i],58);
        secured++;
      }
      Write("ART ROOT SHOULDER VIEW SUMMARY captures="+secured+" max=2 eyeHeight=1.7 supportOnly=actual-east-ridge noAlternatePose=True originalOcclusionRetained=True");
      // Both views must succeed; the message makes clear that skipped views are not counted.
      Check(secured==2,"ART root shoulder view coverage requires2supported native captures actual="+secured+" skippedViewsDoNotCount=True");
    }
    void AuditSecrets(GameObject geometry){
      // The loop below indexes relics 0 to 2, so any count other than three returns after the
      // failed Check.
      var s=geometry.GetComponentInChildren<OathfallSecrets>();Check(s&&s.relics.Count==3,"SECRETS exactly three authored hidden relics");if(!s||s.relics.Count!=3)return;
      Check(s.GetComponentsInChildren<Collider>(true).Length==0&&s.GetComponentsInChildren<Light>(true).Length==0&&s.GetComponentsInChildren<NetworkIdentity>(true).Length==0,"SECRETS no collision/light/network/gameplay additions");
      // This renderer count leaves out inactive children, unlike the collider, light and network
      // scans above, which pass true.
      Check(s.triangles<4000&&s.GetComponentsInChildren<MeshRenderer>().Length==3,"SECRETS bounded three renderers triangles="+s.triangles);
      // Non-null resources are added once each, so repeated audits do not duplicate entries.
      foreach(var a in s.resources)if(a&&!polishAssets.Contains(a))polishAssets.Add(a);
      for(int i=0;i<3;i++){
        var support=geometry.transform.Find(OathfallSecrets.Supports[i]);var c=support?support.GetComponent<MeshCollider>():null;
        var point=s.supports[i];RaycastHit verify;
        // Each stored support point must be reproduced on its named collider within 0.02 units, on
        // a face whose normal.y exceeds 0.78.
        Check(c&&OathfallSecrets.Support(c,point,out verify)&&Vector3.Distance(verify.point,point)<.02f&&verify.normal.y>.78f,"SECRETS actual native support id="+i+" position="+point.ToString("F4"));
        var feet=s.viewerFeet[i];
        bool viewerSupported=c&&OathfallSecrets.Support(c,feet,out verify)&&verify.normal.y>.7f;
        // The capsule's sphere centres sit 0.85 and 2.1 above the feet with radius 0.45, so it
        // spans from 0.40 to 2.55 above them. That clears the floor being stood on while still
        // catching walls and overhangs.
        bool viewerClear=!Physics.CheckCapsule(feet+Vector3.up*.85f,feet+Vector3.up*2.1f,.45f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        Check(viewerSupported&&viewerClear,"SECRETS existing perch has supported player capsule id="+i+" feet="+feet.ToString("F4"));
        // Rise is measured from the support collider's lowest bound, and it must exceed 15 units.
        Check((point.y-c.bounds.min.y)>15,"SECRETS elevated off-route discovery id="+i+" rise="+(point.y-c.bounds.min.y));
        var r=s.relics[i].GetComponent<MeshRenderer>();
        Check(r&&r.sharedMaterial&&r.sharedMaterial.HasProperty("_MainTex")&&r.sharedMaterial.GetTexture("_MainTex"),"SECRETS native textured renderer id="+i);
      }
      Write("SECRETS fixed authored placements shared by peers; capsule support is landing proof, not a claim every unmodified survivor can reach each perch. Mobility items/skills intended.");
    }
    /// <summary>
    /// True when any argument starts with the walk-batch prefix, not only on an exact match.
    /// </summary>
    static bool SerialWalkRequested=>Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--oathfall-walk-batch",StringComparison.Ordinal));
    /// <summary>
    /// The field is cleared before the old value is disposed. A null or non-disposable value is
    /// simply dropped.
    /// </summary>
    void DisposeSproutFacetComparison(){var old=activeSproutFacetComparison;activeSproutFacetComparison=null;(old as IDisposable)?.Dispose();}
    IEnumerator CaptureSproutFacetComparison(float sharedDeadline){
      // Runs only on non-host instances, and only when the comparison flag is given.
      if(host||!Environment.GetCommandLineArgs().Contains("--oathfall-sprout-facet-comparison"))yield break;
      // The coroutine gets at most 8 seconds from now, and less if the shared deadline comes
      // sooner.
      float deadline=Mathf.Min(sharedDeadline,Time.realtimeSinceStartup+8f);
      var rig=FindObjectsOfType<CameraRigController>().FirstOrDefault(r=>r&&r.localUserViewer!=null&&r.sceneCam);
      var child=OathfallPlugin.Geometry?OathfallPlugin.Geometry.transform.Find("amber-sprout-00"):null;
      var filter=child?child.GetComponent<MeshFilter>():null;var mesh=filter?filter.sharedMesh:null;
      Check(rig&&mesh&&OathfallPlugin.SceneReady,"ART sprout facet comparison existing native camera and owned sprout00");
      if(!rig||!mesh)yield break;
      if(!OathfallPlugin.SceneReady)yield break;
      var native=rig.sceneCam;var scene=SceneManager.GetActiveScene();var originalNormals=mesh.normals;
      var polish=OathfallPlugin.Geometry.GetComponent<OathfallSproutPresentation>();var smoothMesh=polish?polish.BaselineRenderMesh(0):null;
      // The smooth reference must be a separate 126-vertex mesh. Its normals are later written
      // into the live mesh for state 0.
      Check(smoothMesh&&smoothMesh!=mesh&&smoothMesh.vertexCount==126,"ART sprout facet preserved borrowed smooth reference available");
      if(!smoothMesh||smoothMesh==mesh||smoothMesh.vertexCount!=126)yield break;
      var smoothNormals=smoothMesh.normals;
      // Entry normals equal to the smooth ones would make the comparison show nothing, so that
      // case stops here.
      Check(smoothNormals.Length==126&&!smoothNormals.SequenceEqual(originalNormals),"ART sprout facet integrated entry normals distinct from genuine smooth reference");
      if(smoothNormals.Length!=126||smoothNormals.SequenceEqual(originalNormals))yield break;
      // The camera pose is saved before any callback moves the camera, so the finally block can
      // restore it.
      var originalPose=RememberNativeCameraPose(native);
      var positions=new[]{new Vector3(145,46,-15),new Vector3(20,98,215)};
      var targets=new[]{new Vector3(0,105,45),new Vector3(0,110,45)};
      var viewNames=new[]{"east","crown"};var stateNames=new[]{"smooth-reference","flat-candidate","entry-restored"};
      Vector3 pinPosition=positions[0],pinTarget=targets[0];bool pin=false;int observed=0,lastFrame=-1;
      // Each pre-cull pins the camera's pose and FOV while pin is set, overriding any rig movement
      // that frame. The post-render callback counts each frame number only once.
      Camera.CameraCallback before=c=>{if(c==native&&pin){native.transform.SetPositionAndRotation(pinPosition,Quaternion.LookRotation(pinTarget-pinPosition));native.fieldOfView=58;}};
      Camera.CameraCallback after=c=>{if(c==native&&pin&&native.enabled&&Time.frameCount!=lastFrame){lastFrame=Time.frameCount;observed++;}};
      Camera.onPreCull+=before;Camera.onPostRender+=after;
      bool restoredFrames=false;
      try{
        // State 0 shows the smooth normals. State 1 applies the flat facets, which must reproduce
        // the entry normals exactly. State 2 restores the entry normals.
        for(int state=0;state<3;state++){
          if(state==0)mesh.normals=smoothNormals;
          if(state==1){ApplyAndCheckDominantSproutFacets();Check(mesh.normals.SequenceEqual(originalNormals),"ART sprout flat candidate matches integrated entry normal components");}
          if(state==2)mesh.normals=originalNormals;
          for(int view=0;view<2;view++){
            // Counters are reset for each view. The wait ends after two rendered frames, at the
            // deadline, or on a scene change. Three states times two views gives six captures.
            pinPosition=positions[view];pinTarget=targets[view];observed=0;lastFrame=-1;pin=true;
            while(observed<2&&Time.realtimeSinceStartup<deadline&&SceneManager.GetActiveScene()==scene)yield return null;
            pin=false;
            Check(observed>=2&&SceneManager.GetActiveScene()==scene&&mesh&&filter&&filter.sharedMesh==mesh,"ART sprout facet "+stateNames[state]+" "+viewNames[view]+" two actual native frames observed="+observed);
            // On any failure the coroutine exits, and the finally block still undoes the hooks,
            // normals and pose.
            if(observed<2||SceneManager.GetActiveScene()!=scene||!mesh||!filter||filter.sharedMesh!=mesh)yield break;
            Write("ART SPROUT FACET "+stateNames[state]+" view="+viewNames[view]+" frame="+Time.frameCount+" actualSettledFrames="+observed+
              " meshId="+mesh.GetInstanceID()+" cameraId="+native.GetInstanceID()+" position="+pinPosition+" target="+pinTarget+" fov=58 actorsAndSunCycleNotFrozen=True");
            CaptureNativeVista("oathfall-entry-sprout-facet-"+stateNames[state]+"-"+viewNames[view],native,pinPosition,pinTarget,58);
          }
        }
        restoredFrames=true;Check(mesh.normals.SequenceEqual(originalNormals),"ART sprout facet original normal components restored after two native frames per view");
      }finally{
        // Runs when the loops finish and on every yield break inside the try, removing both
        // callbacks first.
        pin=false;Camera.onPreCull-=before;Camera.onPostRender-=after;
        if(mesh)mesh.normals=originalNormals;
        // The camera is restored only if the same scene is still active, because after a scene
        // change the saved pose no longer applies.
        if(native&&SceneManager.GetActiveScene()==scene){RestoreNativeCameraLocal(native,originalPose);LogNativeCameraPoseRestore("sprout-facet-outer-finally",native,originalPose);Check(NativeCameraWorldPoseExact(native,originalPose),"ART sprout facet outer exact world pose/FOV/target/parent restored");}
        Check(mesh&&mesh.normals.SequenceEqual(originalNormals),"ART sprout facet exact original normal components restored in finally");
        Check(!native||SceneManager.GetActiveScene()!=scene||native.targetTexture==originalPose.target,"ART sprout facet native render target untouched");
        Write("ART SPROUT FACET cleanup observersRemoved=True normalRestoreSucceeded="+(mesh&&mesh.normals.SequenceEqual(originalNormals))+" restoredNativeFramesCompleted="+restoredFrames+" noGeometryMaterialOrLightingChange=True noNativeAcceptanceClaim=True");
      }
      // Waits two more frames after cleanup before the coroutine ends.
      yield return null;yield return null;
    }
}
