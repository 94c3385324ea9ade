/*
 * On a remote client, Begin checks the boss rig and the player's scene camera, then builds a
 * disabled copy of that camera that renders into a 960x540 texture, a copy of its post-process
 * layer and, when needed, a skybox camera, and writes a frames folder with a tab-separated trace.
 * LateUpdate samples at most every 0.1 real seconds, or at once when the Weapon state or attack
 * phase changes, and ends at 450 frames, a scene change, or six seconds after the boss body is
 * gone. Capture points the SceneCamera's camera and the matching volumes at the copies only around
 * one synchronous render and restores them in nested finally blocks. Stop reports a pass or fail
 * result to an optional callback, and Cleanup releases everything exactly once.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.PrismantleBoss {
// Explicit remote-client inspection. Renders the actual native RemoteCamera/SceneCamera,
// PostProcess, lighting, skybox, fog, and RenderSettings into an owned 960x540 RT without
// assigning AudioListener. It never changes input/state/AI/buffs/VFX/time and never loads
// another scene or creates a second lighting environment. These metrics prove only RT bytes.
[DefaultExecutionOrder(30000)] internal sealed class BossRemoteVisualCapture:MonoBehaviour {
 /// <summary>
 /// The same flags serve the reflected property, the three callbacks and the m_Resources lookup, so
 /// non-public members are found.
 /// </summary>
 const BindingFlags Fields=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
 /// <summary>
 /// These handles are resolved once, and Begin refuses to start if any is null, so Capture invokes
 /// them without further checks.
 /// </summary>
 static readonly PropertyInfo NativeCamera=typeof(SceneCamera).GetProperty("camera",Fields);
 static readonly MethodInfo PreCull=typeof(SceneCamera).GetMethod("OnPreCull",Fields);
 static readonly MethodInfo PreRender=typeof(SceneCamera).GetMethod("OnPreRender",Fields);
 static readonly MethodInfo PostRender=typeof(SceneCamera).GetMethod("OnPostRender",Fields);
 readonly List<PostProcessVolume> volumes=new List<PostProcessVolume>();
 /// <summary>
 /// callbacksRestored starts true and is only ever ANDed afterwards, so a single failed restore
 /// stays visible in Summary and in the check.
 /// </summary>
 CharacterBody boss;PrismantleBeastAssets assets;Camera camera;Camera skyboxCamera;CameraRigController sourceRig;bool callbacksRestored=true;
 SceneCamera nativeScene;PostProcessLayer sourceLayer,inspectionLayer;
 RenderTexture target;Texture2D pixels;StreamWriter trace;string folder,scene;
 /// <summary>
 /// requestedAttack -1 accepts any attack, -2 selects death tracking, and any other value is an
 /// attack id to match. lastCapturePhase starts at -2 so the first sample never equals the -1 phase
 /// of a non-attack state and counts as a transition.
 /// </summary>
 Vector3 bearing;float distance,nextSample,began;int frames,finiteFrames,frustumFrames,nonblankFrames,requestedAttack=-1,lastCapturePhase=-2;bool stopped;Exception error;
 int completePhaseSequenceCount;EntityState lastCaptureState;bool returnedIdleFrame;Bounds lastDeathBounds;int postDeathFrames;float postDeathSeconds,postDeathStarted=-1f;
 int deathFrames;float deathFirstPhase=-1f,deathMaxPhase=-1f,deathMatrixDelta,deathPelvisFirstY,deathPelvisDrop;bool deathBodyRemoved;CharacterBody deathTrackedBody;Matrix4x4[] deathFirstMatrices;
 /// <summary>
 /// Each attack state instance maps to a bitmask of the phases seen in captured frames, so phases
 /// 0, 1 and 2 together give 7.
 /// </summary>
 readonly Dictionary<PrismantleAttackState,int> attackFramePhases=new Dictionary<PrismantleAttackState,int>();
 /// <summary>
 /// The 4.9-second post-death requirement sits just under LateUpdate's 6-second cutoff, so a
 /// passing death run captures roughly five to six seconds after the body is removed.
 /// </summary>
 internal bool DeathComplete=>deathFrames>=3&&deathMaxPhase-deathFirstPhase>.1f&&deathMatrixDelta>.001f&&deathPelvisDrop>.05f&&deathBodyRemoved&&deathMaxPhase>=.999f&&postDeathFrames>=3&&postDeathSeconds>=4.9f;
 internal bool HasCompletePhaseAndIdleSample=>completePhaseSequenceCount>0&&returnedIdleFrame;
 internal string Summary=>"explicitRemoteInspection=True automaticPlayerFrame=False frames="+frames+" max450 targetHz10 requestedAttack="+requestedAttack+" completeSampledPhaseSequences="+completePhaseSequenceCount+" returnedNativeIdleFrame="+returnedIdleFrame+" deathFrames="+deathFrames+" deathSourcePhaseFirst="+deathFirstPhase+" deathSourcePhaseMax="+deathMaxPhase+" deathNonrootSkinDelta="+deathMatrixDelta+" deathPelvisDropSourceMetres="+deathPelvisDrop+" deathBodyRemoved="+deathBodyRemoved+" fullDeathClipRequired=True postDeathFrames="+postDeathFrames+" postDeathSeconds="+postDeathSeconds+" finiteFrames="+finiteFrames+" anyRendererFrustumFrames="+frustumFrames+" nonblankFrames="+nonblankFrames+" nativeCallbacksAndVolumeRefsRestored="+callbacksRestored+" wallSeconds="+N(Time.realtimeSinceStartup-began)+" error="+(error==null?"none":error.ToString())+" output="+folder+
  " frustum/nonblank do not prove unoccluded boss pixels or visual approval; no audio";
 /// <summary>
 /// Every precondition failure throws before anything is created, and later failures clean up
 /// whatever was built before rethrowing.
 /// </summary>
 internal static BossRemoteVisualCapture Begin(string output,CharacterBody body,CharacterBody player,int attackId=-1){
  // Server inactive with client active means a pure remote client. A Null graphics device cannot
  // render, so it is refused.
  if(NetworkServer.active||!NetworkClient.active||!body||SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)
   throw new InvalidOperationException("Remote inspection requires actual remote client/body and real graphics device");
  PrismantleModel model=body.GetComponent<PrismantleModel>();
  PrismantleBeastAssets rig=model&&model.Ready&&model.Shell?model.Shell.GetComponent<PrismantleBeastAssets>():null;
  if(!rig||!rig.Motion||!rig.Motion.Ready||rig.Bones.Length!=71)
   throw new InvalidOperationException("Remote inspection requires actual ready Beast71 rig");
  // The rig that follows the given player is preferred, and any rig with a scene camera is the
  // fallback.
  CameraRigController rig2=CameraRigController.readOnlyInstancesList.FirstOrDefault(r=>r&&r.sceneCam&&r.targetBody==player)??
   CameraRigController.readOnlyInstancesList.FirstOrDefault(r=>r&&r.sceneCam);
  Camera source=rig2?rig2.sceneCam:null;PostProcessLayer layer=source?source.GetComponent<PostProcessLayer>():null;SceneCamera native=source?source.GetComponent<SceneCamera>():null;
  // The source layer's resources are read by reflection so the copied layer can be initialised
  // with the same ones.
  FieldInfo resField=typeof(PostProcessLayer).GetField("m_Resources",Fields);
  PostProcessResources resources=layer&&resField!=null?resField.GetValue(layer) as PostProcessResources:null;
  if(!source||!layer||!native||!resources||NativeCamera==null||PreCull==null||PreRender==null||PostRender==null)
   throw new InvalidOperationException("Remote inspection actual scene camera/postprocess resources/callbacks unavailable");
  string folder=Path.Combine(Path.GetFullPath(output),"remote-inspection");
  // An existing folder aborts the run so frames from an earlier run are never mixed with new ones.
  if(Directory.Exists(folder)) throw new IOException("Refusing stale remote-inspection output "+folder);
  if(new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace<200L*1024*1024)
   throw new IOException("Remote inspection requires200MiB free reserve");
  GameObject go=null;BossRemoteVisualCapture c=null;
  try{
   Directory.CreateDirectory(Path.Combine(folder,"frames"));
   // The object stays inactive while components are added, so LateUpdate cannot run on a
   // half-built capture until SetActive(true) below.
   go=new GameObject("PrismantleRemoteNativeSceneInspection");go.SetActive(false);c=go.AddComponent<BossRemoteVisualCapture>();
   // Only death mode keeps this reference, so Stop can later tell from it that the body has been
   // destroyed.
   c.requestedAttack=attackId;if(attackId==-2)c.deathTrackedBody=body;
   c.boss=body;c.assets=rig;c.sourceRig=rig2;c.nativeScene=native;c.sourceLayer=layer;c.folder=folder;
   c.scene=SceneInfo.instance&&SceneInfo.instance.sceneDef?SceneInfo.instance.sceneDef.baseSceneName:"unknown";
   c.began=Time.realtimeSinceStartup;
   // The copy is disabled so Unity never renders it on its own; only Capture's explicit Render
   // calls use it. The 16:9 aspect matches the 960x540 target.
   c.camera=go.AddComponent<Camera>();c.camera.CopyFrom(source);c.camera.enabled=false;c.camera.forceIntoRenderTexture=true;c.camera.stereoTargetEye=StereoTargetEyeMask.None;c.camera.aspect=16f/9f;
   c.target=new RenderTexture(960,540,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB){name="PrismantleRemoteInspectionTarget"};c.target.Create();c.camera.targetTexture=c.target;
   c.pixels=new Texture2D(960,540,TextureFormat.RGB24,false,false){name="PrismantleRemoteInspectionReadback"};
   // A JSON round trip copies the source layer's serialized settings. Init then binds the
   // resources, and the volume trigger moves to the inspection camera so volume blending follows
   // the inspection viewpoint.
   c.inspectionLayer=go.AddComponent<PostProcessLayer>();JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(layer),c.inspectionLayer);c.inspectionLayer.Init(resources);c.inspectionLayer.volumeTrigger=c.camera.transform;c.inspectionLayer.volumeLayer=layer.volumeLayer;c.inspectionLayer.antialiasingMode=layer.antialiasingMode;c.inspectionLayer.stopNaNPropagation=layer.stopNaNPropagation;c.inspectionLayer.enabled=layer.enabled;
   // Only volumes that target the source layer are collected, and Capture retargets them for each
   // frame.
   c.volumes.AddRange(FindObjectsOfType<PostProcessVolume>().Where(v=>v&&v.targetLayer==layer));
   // A skybox camera is added only when the scene camera clears depth alone and the rig has an
   // enabled skybox camera. It shares the target and renders first, so the main camera draws over
   // it.
   CopySkybox(source,c.camera);if(rig2.skyboxCam&&rig2.skyboxCam.enabled&&source.clearFlags==CameraClearFlags.Depth){
    GameObject sgo=new GameObject("PrismantleRemoteNativeSkyboxInspection");sgo.SetActive(false);c.skyboxCamera=sgo.AddComponent<Camera>();c.skyboxCamera.CopyFrom(rig2.skyboxCam);c.skyboxCamera.enabled=false;c.skyboxCamera.targetTexture=c.target;c.skyboxCamera.stereoTargetEye=StereoTargetEyeMask.None;CopySkybox(rig2.skyboxCam,c.skyboxCamera);sgo.SetActive(true);
   }
   // Distance is 2.5 times the bounds' extents magnitude, clamped to 18..34. For example, a
   // magnitude of 10 gives 25, and 4 gives 10, which is raised to 18.
   var bounds=c.Bounds();c.distance=Mathf.Clamp(bounds.extents.magnitude*2.5f,18f,34f);
   // Forward is flattened onto the ground plane. A boss facing straight up or down falls back to
   // world forward.
   Vector3 forward=Vector3.ProjectOnPlane(body.transform.forward,Vector3.up).normalized;if(forward.sqrMagnitude<.01f)forward=Vector3.forward;
   c.bearing=ChooseBearing(bounds.center,forward,c.distance);
   c.trace=new StreamWriter(Path.Combine(folder,"frames.tsv"));
   // The column order here must match the WriteLine at the end of Capture.
   c.trace.WriteLine("frame\tunityFrame\trealtime\tscene\tbodyNetId\tweapon\tage\tphase\tlocalStateIdentity\tclip\tclipTime\trenderers\tenabledRenderers\tfrustumRenderers\tactualBonesAndMatricesFinite\tcameraClipped\tnonblank\trenderSeconds");
   File.WriteAllText(Path.Combine(folder,"capture-info.txt"),"Explicit remote inspection Camera.Render into owned960x540RT, not automatically rendered player output; no audio.\n"+
    "Actual sourceSceneCamera="+source.name+" sourceRig="+rig2.name+" scene="+c.scene+" actualPostResources="+resources.name+" sourcePostEnabled="+layer.enabled+" sourceRenderingPath="+source.actualRenderingPath+" sourceClearFlags="+source.clearFlags+" sourceFov="+source.fieldOfView+"\n"+
    "Native lighting/RenderSettings/profile assets retained. Native SceneCamera.camera and existing volume targetLayer refs temporarily borrowed only around synchronous render and restored in finally. No AI/state/input/buff/timescale/captureFramerate changes. Real-time10Hz plus actual state/phase transition samples, max450frames. Requested attack must include windup/impact/recovery from one state instance and a later actual native Weapon Idle frame. Renderer frustum and nonblank metrics do not prove visible boss pixels.\n");
   go.SetActive(true);
   return c;
  }catch{if(c)c.Cleanup();else if(go)Destroy(go);throw;}
 }
 void LateUpdate(){
  if(stopped||error!=null||frames>=450)return;
  EntityStateMachine machine=boss?boss.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName=="Weapon"):null;
  EntityState state=machine?machine.state:null;var attack=state as PrismantleAttackState;int phase=attack!=null?attack.Phase:-1;
  // Outside a transition, samples are throttled to 10 Hz. The object casts compare state instances
  // by reference.
  bool transition=(object)state!=(object)lastCaptureState||phase!=lastCapturePhase;if(Time.realtimeSinceStartup<nextSample&&!transition)return;
  // A lost SceneCamera or a scene change stops with no callback, so no result is reported.
  if(!nativeScene||!SceneInfo.instance||!SceneInfo.instance.sceneDef||SceneInfo.instance.sceneDef.baseSceneName!=scene){Stop(null);return;}
  // On valid client/original native scene: boss remains null only after real CharacterBody destruction.
  if(!boss||!assets){
   // A missing boss ends the run unless death mode is active and the body is truly destroyed. In
   // that case capture continues for up to six seconds, aiming at the cached bounds.
   if(requestedAttack!=-2||boss){Stop(null);return;}
   deathBodyRemoved=true;if(postDeathStarted<0f)postDeathStarted=Time.realtimeSinceStartup;postDeathSeconds=Time.realtimeSinceStartup-postDeathStarted;
   if(postDeathSeconds>6f){Stop(null);return;}
  }
  // An exception is kept in error and ends the capture at once. State, phase and the next 0.1 s
  // deadline are recorded only after a successful capture.
  try{Capture();lastCaptureState=state;lastCapturePhase=phase;nextSample=Time.realtimeSinceStartup+.1f;}catch(Exception e){error=e;Cleanup();}
 }
 void Capture(){
  float start=Time.realtimeSinceStartup;var bounds=Bounds();
  // The camera offset is bearing times distance plus 0.42 times distance upward. With a distance
  // of 25, that is 25 out and 10.5 up.
  Vector3 focus=bounds.center,age=focus,air=bearing*distance+Vector3.up*(distance*.42f);
  // On a world hit, the camera sits 0.4 before the hit point but never closer than 0.5 to the
  // focus.
  bool clipped=Physics.SphereCast(age,.25f,air.normalized,out var hit,air.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
  if(clipped)
   camera.transform.position=focus+air.normalized*Mathf.Max(.5f,hit.distance-.4f);
  else camera.transform.position=focus+air;
  camera.transform.LookAt(focus);
  Camera oldNativeCamera=nativeScene.camera;RenderTexture oldTarget=RenderTexture.active;
  bool precull=false,postrender=false;List<PostProcessVolume> swapped=new List<PostProcessVolume>();
  try{
   // Borrow callback target exactly as native RemoteCamera/camera does.  Audio is not assigned.
   NativeCamera.SetValue(nativeScene,camera,null);
   foreach(var v in volumes)if(v&&v.targetLayer==sourceLayer){v.targetLayer=inspectionLayer;swapped.Add(v);}
   // precull is set before the invoke, so a throw inside PreCull or PreRender still triggers
   // PostRender in the finally block.
   precull=true;PreCull.Invoke(nativeScene,null);PreRender.Invoke(nativeScene,null);
   // The skybox camera keeps the source skybox camera's position but takes the inspection camera's
   // rotation and projection.
   if(skyboxCamera&&sourceRig&&sourceRig.skyboxCam){
    skyboxCamera.transform.position=sourceRig.skyboxCam.transform.position;
    skyboxCamera.transform.rotation=camera.transform.rotation;skyboxCamera.fieldOfView=camera.fieldOfView;skyboxCamera.aspect=camera.aspect;
    skyboxCamera.Render();
   }
   camera.Render();PostRender.Invoke(nativeScene,null);postrender=true;
   // ReadPixels reads from the active render texture, so the target is made active first. The
   // saved texture is restored in the innermost finally.
   RenderTexture.active=target;pixels.ReadPixels(new Rect(0,0,960,540),0,0);pixels.Apply(false,false);
  }finally{
   // If the render threw after PreCull, PostRender is still invoked so the native callbacks stay
   // paired.
   try{if(precull&&!postrender)PostRender.Invoke(nativeScene,null);}
   finally{
    try{foreach(var v in swapped)if(v)v.targetLayer=sourceLayer;
     if(nativeScene)NativeCamera.SetValue(nativeScene,oldNativeCamera,null);
     // The restore is verified after the fact, and any mismatch clears callbacksRestored for the
     // rest of the run.
     callbacksRestored&=nativeScene&&nativeScene.camera==oldNativeCamera&&swapped.All(v=>!v||v.targetLayer==sourceLayer);
    }finally{RenderTexture.active=oldTarget;}
   }
  }
  // The frustum planes come from the final camera pose. A renderer counts only when it is enabled,
  // active in the hierarchy, and its bounds intersect the planes.
  var planes=GeometryUtility.CalculateFrustumPlanes(camera);int renderers=0,inside=0;bool finite=true;
  foreach(var r in assets?assets.Renderers:Array.Empty<SkinnedMeshRenderer>())if(r){
   finite&=PrismantleBeastAssets.Finite(r.bounds.center)&&PrismantleBeastAssets.Finite(r.bounds.extents);
   if(r.enabled&&r.gameObject.activeInHierarchy){renderers++;if(GeometryUtility.TestPlanesAABB(planes,r.bounds))inside++;}
  }
  foreach(var t in assets?assets.Bones:Array.Empty<Transform>()){
   // A destroyed bone marks the whole frame as non-finite.
   if(!t){finite=false;continue;}var q=t.localRotation;
   finite&=PrismantleBeastAssets.Finite(t.localPosition)&&PrismantleBeastAssets.Finite(t.localScale)&&
    PrismantleBeastAssets.Finite(q.x)&&PrismantleBeastAssets.Finite(q.y)&&PrismantleBeastAssets.Finite(q.z)&&PrismantleBeastAssets.Finite(q.w);
   var m=t.localToWorldMatrix;for(int i=0;i<16;i++)finite&=PrismantleBeastAssets.Finite(m[i]);
  }
  if(requestedAttack==-2)ObserveRenderedDeath();
  var values=pixels.GetPixels32();int min=255,max=0;
  // Buffer reads every pixel; sparse decisions are only for the artifact counter, not the model.
  for(int i=0;i<values.Length;i+=31){var c=values[i];min=Math.Min(min,Math.Min(c.r,Math.Min(c.g,c.b)));max=Math.Max(max,Math.Max(c.r,Math.Max(c.g,c.b)));}
  // Every 31st pixel is sampled, and a frame is nonblank when the spread between the lowest and
  // highest channel exceeds 4 of 255. Samples all within 0..4 count as blank.
  bool nonblank=max-min>4;
  // Four-digit names cover the 450-frame cap.
  File.WriteAllBytes(Path.Combine(folder,"frames/frame"+frames.ToString("D4")+".jpg"),pixels.EncodeToJPG(85));
  EntityStateMachine weapon=boss?boss.GetComponents<EntityStateMachine>().FirstOrDefault(s=>s.customName=="Weapon"):null;
  PrismantleAttackState attack=weapon?weapon.state as PrismantleAttackState:null;
  NetworkIdentity identity=boss?boss.GetComponent<NetworkIdentity>():null;
  // The current phase bit is ORed into that instance's mask: phases 0, 1 and 2 set bits 1, 2 and
  // 4. With a negative request, any attack is counted.
  if(attack!=null&&(requestedAttack<0||attack.AttackId==requestedAttack)){attackFramePhases.TryGetValue(attack,out int seenPhases);attackFramePhases[attack]=seenPhases|(1<<attack.Phase);}
  // The running instance is excluded, so a sequence counts only once its state has been replaced.
  completePhaseSequenceCount=attackFramePhases.Count(pair=>pair.Value==7&&!ReferenceEquals(pair.Key,attack));
  // Once set, returnedIdleFrame stays true. It needs an Idle frame seen after at least one
  // complete sequence.
  if(completePhaseSequenceCount>0&&weapon&&weapon.state is Idle)returnedIdleFrame=true;
  trace.WriteLine(frames+"\t"+Time.frameCount+"\t"+N(start)+"\t"+scene+"\t"+(identity?identity.netId.Value:0)+"\t"+
   (weapon&&weapon.state!=null?weapon.state.GetType().Name:"none")+"\t"+N(attack!=null?attack.PresentationAge:-1f)+"\t"+(attack!=null?attack.Phase:-1)+"\t"+(attack!=null?attack.GetHashCode():0)+"\t"+(assets&&assets.Motion?assets.Motion.ActiveClip:"removed")+"\t"+N(assets&&assets.Motion?assets.Motion.NormalizedTime:-1f)+"\t"+
   (assets?assets.Renderers.Length:0)+"\t"+renderers+"\t"+inside+"\t"+finite+"\t"+clipped+"\t"+nonblank+"\t"+N(Time.realtimeSinceStartup-start));
  frames++;if(!boss&&requestedAttack==-2)postDeathFrames++;
  if(finite)finiteFrames++;if(inside>0)frustumFrames++;if(nonblank)nonblankFrames++;
  // The trace is flushed every ten frames, and Cleanup's Dispose writes the remainder.
  if(frames%10==0)trace.Flush();
 }
 void ObserveRenderedDeath(){
  // Recording starts only when the boss is dead, the named death clip is active, and clip time has
  // passed the crossfade plus 0.04 seconds.
  if(!boss||!boss.healthComponent||boss.healthComponent.alive||!assets||!assets.Motion||assets.Definition.motion.death!="Anim_SciFi_Beast06_Death1"||
   assets.Motion.ActiveClip!=assets.Definition.motion.death||assets.Motion.NormalizedTime*assets.Clips[assets.Motion.ActiveClip].Duration<assets.Definition.motion.crossfade+.04f)return;
  var skin=assets.Renderers.FirstOrDefault(r=>r&&r.sharedMesh&&r.bones.Length==71);if(!skin)return;
  var bind=skin.sharedMesh.bindposes;var st=skin.transform.worldToLocalMatrix;var mats=new Matrix4x4[71];
  // Each bone's world matrix times its bindpose is expressed in the renderer's local space.
  for(int i=0;i<71;i++)mats[i]=st*skin.bones[i].localToWorldMatrix*bind[i];
  // Multiplying by the inverse of bone 0's matrix removes root motion, so the delta measures
  // non-root deformation only.
  var invRoot=mats[0].inverse;for(int i=0;i<71;i++)mats[i]=invRoot*mats[i];
  int pelvis=Array.IndexOf(assets.BoneNames,"pelvis");if(pelvis<0)return;
  float y=assets.transform.InverseTransformPoint(assets.Bones[pelvis].position).y;
  // The first qualifying frame becomes the baseline. Later frames take the largest element-wise
  // difference over bones that have a parent.
  if(deathFirstMatrices==null){deathFirstMatrices=mats;deathFirstPhase=assets.Motion.NormalizedTime;deathPelvisFirstY=y;}
  else for(int b=0;b<71;b++)if(assets.Parents[b]>=0)for(int j=0;j<16;j++)deathMatrixDelta=Mathf.Max(deathMatrixDelta,Mathf.Abs(mats[b][j]-deathFirstMatrices[b][j]));
  // The pelvis drop is the baseline height minus the current height in the rig's local space, kept
  // as a running maximum.
  deathPelvisDrop=Mathf.Max(deathPelvisDrop,deathPelvisFirstY-y);deathMaxPhase=Mathf.Max(deathMaxPhase,assets.Motion.NormalizedTime);deathFrames++;
 }
 internal void Stop(Action<bool,string> check){
  // A destroyed tracked body compares as null through Unity's object check, which marks it as
  // removed.
  if(requestedAttack==-2&&!deathTrackedBody)deathBodyRemoved=true;
  if(boss){
   EntityStateMachine weapon=boss.GetComponents<EntityStateMachine>().FirstOrDefault(s=>s.customName=="Weapon");
   PrismantleAttackState active=weapon?weapon.state as PrismantleAttackState:null;
   // The count is refreshed so a sequence whose state was replaced since the last frame is
   // included.
   completePhaseSequenceCount=attackFramePhases.Count(pair=>pair.Value==7&&!ReferenceEquals(pair.Key,active));
  }
  // A pass needs no error, 1..450 frames, every frame finite, and at least one frustum hit and one
  // nonblank frame. It also needs restored callbacks plus either the death criteria or, for a
  // specific attack, a complete sequence followed by Idle.
  if(check!=null)check(error==null&&frames>0&&frames<=450&&finiteFrames==frames&&frustumFrames>0&&nonblankFrames>0&&callbacksRestored&&
    (requestedAttack==-2?DeathComplete:requestedAttack<0||HasCompletePhaseAndIdleSample),"REMOTEINSPECTION "+Summary);
  Cleanup();
 }
 void Cleanup(){
  // The stopped guard makes Cleanup run once, even though Destroy later triggers OnDestroy.
  if(stopped)return;stopped=true;enabled=false;
  try{if(!string.IsNullOrEmpty(folder))File.WriteAllText(Path.Combine(folder,"capture-summary.txt"),Summary);}catch{}
  try{trace?.Dispose();}catch(Exception e){if(error==null)error=e;}
  trace=null;if(camera)camera.targetTexture=null;
  if(skyboxCamera){skyboxCamera.targetTexture=null;skyboxCamera.gameObject.SetActive(false);Destroy(skyboxCamera.gameObject);skyboxCamera=null;}
  // The target is released only after it is detached from both cameras and from
  // RenderTexture.active.
  if(target){ if(RenderTexture.active==target)RenderTexture.active=null;target.Release();Destroy(target);target=null;}
  if(pixels){Destroy(pixels);pixels=null;}
  volumes.Clear();nativeScene=null;sourceRig=null;sourceLayer=null;inspectionLayer=null;boss=null;assets=null;
  gameObject.SetActive(false);Destroy(gameObject);
 }
 void OnDestroy()=>Cleanup();
 Bounds Bounds(){
  // Once the boss is gone, the last computed bounds are reused so post-death frames keep aiming at
  // the same spot.
  if(!boss||!assets)return lastDeathBounds;
  // The bounds start as a 4 m cube around the core position and grow to include every enabled
  // renderer.
  var b=new Bounds(boss.corePosition,Vector3.one*4f);foreach(var r in assets.Renderers)if(r&&r.enabled)b.Encapsulate(r.bounds);lastDeathBounds=b;return b;
 }
 static Vector3 ChooseBearing(Vector3 focus,Vector3 forward,float range){
  Vector3 right=Vector3.Cross(Vector3.up,forward),best=forward;float visible=-1f;
  // The four candidates are diagonals about 35 degrees either side of front and back. The one with
  // the longest clear sphere cast wins, and on a tie the earlier candidate stays.
  foreach(var dir in new[]{forward*.82f+right*.57f,forward*.82f-right*.57f,-forward*.82f+right*.57f,-forward*.82f-right*.57f}){
   Vector3 candidate=dir.normalized*range+Vector3.up*(range*.42f),age=focus,air=candidate.normalized;
   // An unobstructed candidate scores its full length, which is range times about 1.09 with the
   // 0.42 upward part.
   float distance=Physics.SphereCast(age,.25f,air,out RaycastHit hit,candidate.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?hit.distance:candidate.magnitude;
   if(distance>visible){visible=distance;best=dir.normalized;}
  }
  return best;
 }
 static void CopySkybox(Camera source,Camera destination){
  var skybox=source.GetComponent<Skybox>();
  // A Skybox is added only when the source has an enabled one with a material, and the material is
  // shared, not copied.
  if(skybox&&skybox.enabled&&skybox.material)destination.gameObject.AddComponent<Skybox>().material=skybox.material;
 }
 /// <summary>
 /// Using invariant culture with G9 keeps decimal points and full float precision stable in the
 /// trace.
 /// </summary>
 static string N(float value)=>value.ToString("G9",CultureInfo.InvariantCulture);
}
}
