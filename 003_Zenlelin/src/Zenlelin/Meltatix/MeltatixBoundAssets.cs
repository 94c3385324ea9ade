/*
 * Four components present a rigged character model and its props. MeltatixModelIdentity holds the
 * renderer and prop references the others read. It hides the legacy renderers, and the sword for
 * soldiers, whenever it wakes or is enabled. MeltatixProportions runs first in LateUpdate at order
 * 8500 and shifts the animated joint positions by a fixed offset. It undoes that shift in the next
 * Update. MeltatixPose then reads the body's entity state machines each frame to pick a retarget
 * clip and phase, plays it through the binding, bends the sword shoulder, aims the shield and
 * javelin and sways the cape. MeltatixSoldierDetail builds a reduced mesh from an embedded
 * resource and swaps meshes by config or camera distance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using Object=UnityEngine.Object;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Zenlelin.Meltatix{
 /// <summary>
 /// Suppress runs on both Awake and OnEnable so a re-enabled model hides its legacy renderers
 /// again; null entries are skipped, and the flags are only ever set true here.
 /// </summary>
 sealed class MeltatixModelIdentity:MonoBehaviour{
  public Renderer[] LegacyRenderers;
  public SkinnedMeshRenderer Renderer,SwordRenderer;
  public bool IsSoldier;
  public Transform ShieldPivot;
  public Vector3 ShieldNormal,ShieldUp;
  public GameObject HeldJavelin;
  public Vector3 BladeDirection,BladeNormal;
  public Transform SwordTip;
  void Awake(){Suppress();}
  void OnEnable(){Suppress();}
  void Suppress(){
   if(LegacyRenderers!=null)foreach(var r in LegacyRenderers)if(r)r.forceRenderingOff=true;
   if(IsSoldier&&SwordRenderer)SwordRenderer.forceRenderingOff=true;
  }
 }
 /// <summary>
 /// Execution order 9000 places this LateUpdate after MeltatixProportions (8500), so the sword aim
 /// and prop rotations apply to joints that have already been rescaled.
 /// </summary>
 [DefaultExecutionOrder(9000)]
 sealed class MeltatixPose:MonoBehaviour{
  /// <summary>
  /// Key used for every clip lookup in LegacyDonorLocomotion and RetargetLibrary.
  /// </summary>
  const string Hero="meltatix";
  const int SwordShoulder=5;
  public Transform[] Joints;
  public bool IsDisplay,IsSoldier;
  CharacterBody body;
  EntityStateMachine[] machines;
  MeltatixModelIdentity identity;
  Pantheon.LegacyRetargetBinding binding;
  ShieldController guardController;
  readonly Pantheon.LegacyDonorLocomotion locomotion=new Pantheon.LegacyDonorLocomotion();
  /// <summary>
  /// deathAt is -1 while alive; recoveryAt starts at -100 so IsRecovering is false until an action
  /// has ended.
  /// </summary>
  float deathAt=-1f,recoveryAt=-100f;
  bool hadAction;
  Quaternion capeBind;
  /// <summary>
  /// True for 0.12 s after action states stop, e.g. an action ending at t=10 reads true until
  /// t=10.12.
  /// </summary>
  internal bool IsRecovering=>Time.time-recoveryAt<0.12f;
  internal string ActiveRetargetClip{get;private set;}
  internal float RetargetPhase{get;private set;}
  internal bool RetargetActive{get;private set;}
  internal float RetargetBlend=>binding?binding.Blend:0;
  internal static void Attach(GameObject root){
   var pose=root.AddComponent<MeltatixPose>();var all=root.GetComponentsInChildren<Transform>(true);
   // The index order is fixed: 5 is the left upper arm (SwordShoulder) and 8 is the cape. First
   // throws if any joint name is missing.
   pose.Joints=new[]{"chest","head","upper_arm.r","lower_arm.r","hand.r","upper_arm.l","lower_arm.l","hand.l","MeltatixSuppliedcape"}.Select(n=>all.First(t=>t.name==n)).ToArray();
  }
  /// <summary>
  /// Display models get no body, so machines is empty and guardController is null; their animator
  /// is pinned grounded and still, with centred aim and the aim layers weighted to zero.
  /// </summary>
  void Start(){
   var cm=GetComponent<CharacterModel>();body=!IsDisplay&&cm?cm.body:null;
   machines=body?body.GetComponents<EntityStateMachine>():Array.Empty<EntityStateMachine>();
   identity=GetComponent<MeltatixModelIdentity>();binding=GetComponent<Pantheon.LegacyRetargetBinding>();
   guardController=body?body.GetComponent<ShieldController>():null;
   // The cape's rest rotation is captured once, so LateUpdate applies sway on top of it each frame
   // instead of stacking onto the previous frame's rotation.
   capeBind=Joints[8].localRotation;
   if(IsDisplay){
    var animator=GetComponent<Animator>();
    animator.SetBool("isGrounded",true);animator.SetBool("isMoving",false);
    animator.SetFloat("aimPitchCycle",.5f);animator.SetFloat("aimYawCycle",.5f);animator.SetFloat("aimWeight",0);
    foreach(var layer in new[]{"AimPitch","AimYaw"}){var index=animator.GetLayerIndex(layer);if(index>=0)animator.SetLayerWeight(index,0);}
   }
  }
  void LateUpdate(){
   if(!binding||!identity)return;
   bool dead=body&&body.healthComponent&&!body.healthComponent.alive;
   // deathAt keeps the first frame of death and is cleared on revival, so a later death restarts
   // the death clip from zero.
   if(dead&&deathAt<0)deathAt=Time.time;if(!dead)deathAt=-1;
   // The locomotion clip is the fallback; for soldiers the float argument comes from the network
   // id, e.g. netId 2000 gives 2000%1009=991, times .017 = 16.847, and 0 otherwise.
   string clip=locomotion.Sample(Hero,body,false,IsSoldier&&body?body.netId.Value%1009*.017f:0,out float phase);
   SwordSwing sword=null;JavelinThrow throwing=null;LegionCall legion=null;SoldierThrust thrust=null;IMeltatixActionPose alternate=null;ShieldCharge charge=null;
   // A dead body scans no machines, so every action state stays null.
   foreach(var machine in dead?Array.Empty<EntityStateMachine>():machines){if(!machine)continue;
    // The else-if order decides which state wins when several machines run action states at once.
    // IMeltatixActionPose is tested last.
    if(machine.state is SwordSwing swing)sword=swing;else if(machine.state is JavelinThrow javelin)throwing=javelin;else if(machine.state is LegionCall call)legion=call;else if(machine.state is SoldierThrust spear)thrust=spear;else if(machine.state is ShieldCharge shieldCharge)charge=shieldCharge;else if(machine.state is IMeltatixActionPose pose)alternate=pose;}
   bool guarded=!dead&&guardController&&guardController.Guarding;
   // Pilum is set either by a JavelinThrow state or by an alternate pose of kind Pilum.
   bool pilum=throwing!=null||alternate?.PoseKind==MeltatixPoseKind.Pilum,banner=alternate?.PoseKind==MeltatixPoseKind.Banner;
   bool action=sword!=null||pilum||legion!=null||thrust!=null||alternate!=null||charge!=null||guarded;
   if(identity.SwordRenderer)identity.SwordRenderer.forceRenderingOff=IsSoldier||pilum||banner||legion!=null;
   // The held javelin shows during pilum until the throw reports Fired; JavelinThrow's flag wins
   // over the alternate's, and a missing flag counts as not fired.
   if(identity.HeldJavelin)identity.HeldJavelin.SetActive(pilum&&!(throwing?.Fired??alternate?.Fired??false));
   // Priority runs death, sword, charge, javelin, legion, thrust, alternate, then guard, which
   // loops every 2.5 s; otherwise the locomotion clip stays.
   if(dead){clip="death";phase=Pantheon.LegacyDonorLocomotion.DeathPhase(Hero,Time.time-deathAt);}
   else if(sword!=null){clip=SwordClip(sword);phase=Phase(clip,sword.Progress,.18f);}
   else if(charge!=null){clip="charge";phase=charge.Progress;}
   else if(throwing!=null){clip="javelin";phase=Phase(clip,throwing.Progress,.4f);}
   else if(legion!=null){clip="legion";phase=legion.NormalizedAge;}
   else if(thrust!=null){clip="soldier-thrust";phase=Phase(clip,thrust.NormalizedAge,thrust.StrikeFraction);}
   else if(alternate!=null)AlternateClip(alternate,out clip,out phase);
   else if(guarded){clip="guard";phase=Mathf.Repeat(Time.time/2.5f,1);}
   if(hadAction&&!action)recoveryAt=Time.time;hadAction=action;
   // The third argument is .035 during actions and .12 otherwise; MotionScale reaches Play only
   // for idle.
   RetargetActive=binding.Play(clip,phase,action?.035f:.12f,false,clip=="idle"?PresentationConfig.MotionScale:1);
   // For AlternativeMelee the clip's Contact starts the aim and the ramp-out begins 45% of the way
   // from it to 1, e.g. contact .4 gives .67; a missing clip gives -1 and no aim.
   if(RetargetActive&&!dead){if(sword!=null)AimSword(sword.AimPitch,sword.Progress,.18f,.65f);else if(alternate is AlternativeMelee&&body&&body.inputBank){float contact=Pantheon.RetargetLibrary.Load(Hero,clip)?.Contact??-1;if(contact>0)AimSword(PitchOf(body.inputBank.aimDirection),phase,contact,Mathf.Lerp(contact,1,.45f));}}
   ActiveRetargetClip=clip;RetargetPhase=phase;
   // Charge, Breach and Interpose raise the shield and aim props along the model's forward rather
   // than the aim direction.
   bool drivesProps=charge!=null||alternate?.PoseKind==MeltatixPoseKind.Breach||alternate?.PoseKind==MeltatixPoseKind.Interpose;
   UpdateProps(guarded||drivesProps,drivesProps,pilum,throwing?.Progress??alternate?.Progress??0);
   // Moving above .28 sways at 4 rad/s with 3 degrees amplitude, otherwise 1.5 rad/s and 1.2
   // degrees, both scaled by MotionScale.
   float capeSway=Mathf.Sin(Time.time*(locomotion.Moving>.28f?4:1.5f))*(locomotion.Moving>.28f?3:1.2f)*PresentationConfig.MotionScale;
   Joints[8].localRotation=capeBind*Quaternion.AngleAxis(dead?0:capeSway,Vector3.right);
  }
  static string SwordClip(SwordSwing swing)=>swing.SwingIndex!=1?"sword-reverse":"sword";
  static float Phase(string clip,float progress,float contact)=>Pantheon.LegacyDonorLocomotion.ActionPhase(Hero,clip,progress,contact);
  /// <summary>
  /// Deflection, Dodge, Breach and Interpose keep contact -1. Combo splits progress into three
  /// ranges and rescales each to 0..1, e.g. .46 falls in combo-b as (.46-.32)/.28 = .5.
  /// </summary>
  static void AlternateClip(IMeltatixActionPose action,out string clip,out float phase){
   float progress=action.Progress,contact=-1;
   switch(action.PoseKind){case MeltatixPoseKind.Thrust:clip="thrust";contact=.36f;break;case MeltatixPoseKind.GuardedCut:clip="guarded-cut";contact=.36f;break;
    case MeltatixPoseKind.Combo:if(progress<.32f){clip="combo-a";progress/=.32f;contact=.625f;}else if(progress<.6f){clip="combo-b";progress=(progress-.32f)/.28f;contact=.5f;}else{clip="combo-c";progress=(progress-.6f)/.4f;contact=.35f;}break;
    case MeltatixPoseKind.Counter:clip="counter";contact=.6857143f;break;case MeltatixPoseKind.Deflection:clip="deflection";break;case MeltatixPoseKind.Dodge:clip="rally";break;
    case MeltatixPoseKind.Breach:clip="breach";break;case MeltatixPoseKind.Interpose:clip="interpose";break;case MeltatixPoseKind.Pilum:clip="pilum";contact=.4f;break;default:clip="standard";contact=.5f;break;}
   phase=Phase(clip,progress,contact);
  }
  /// <summary>
  /// The binding is fetched here if not yet set. Progress past .65 is pinned to the .18 contact
  /// frame, and Play runs with zero blend and its fourth argument true.
  /// </summary>
  internal void ApplySwordContactPose(SwordSwing swing){
   if(swing==null)return;if(!binding)binding=GetComponent<Pantheon.LegacyRetargetBinding>();
   string clip=SwordClip(swing);float progress=swing.Progress>.65f?.18f:swing.Progress;
   if(binding&&binding.Play(clip,Phase(clip,progress,.18f),0,true,1))AimSword(swing.AimPitch,progress,.18f,.65f);
  }
  /// <summary>
  /// Elevation of the direction in degrees, clamped to ±75; e.g. (0,1,1) normalizes to y=.707,
  /// giving 45.
  /// </summary>
  internal static float PitchOf(Vector3 direction)=>Mathf.Clamp(Mathf.Asin(Mathf.Clamp(direction.normalized.y,-1,1))*Mathf.Rad2Deg,-75,75);
  /// <summary>
  /// The weight ramps up to 1 by contact and back to 0 between lastContact and 1. With contact .18
  /// and progress .1, SmoothStep(.556) gives about .58 while the second factor stays 1. The left
  /// upper arm turns about the horizontal axis across the model's forward, after animation.
  /// Near-zero pitch returns early.
  /// </summary>
  void AimSword(float pitch,float progress,float contact,float lastContact){
   if(Mathf.Abs(pitch)<.001f)return;
   float amount=Mathf.SmoothStep(0,1,progress/contact)*(1-Mathf.SmoothStep(0,1,(progress-lastContact)/(1-lastContact)));
   var bone=Joints[SwordShoulder];var axis=Vector3.Cross(Vector3.up,transform.forward).normalized;
   bone.rotation=Quaternion.AngleAxis(-pitch*amount,axis)*bone.rotation;
  }
  /// <summary>
  /// The aim direction stands in for forward unless props are driven or there is no input bank; a
  /// near-zero vector falls back to forward. The shield parent turns at most 35 degrees toward it.
  /// The javelin slerps from its blade direction over the first 40% of progress.
  /// </summary>
  void UpdateProps(bool guarded,bool driving,bool pilum,float progress){
   Vector3 up=!driving&&body&&body.inputBank?body.inputBank.aimDirection:transform.forward;
   if(up.sqrMagnitude<.01f)up=transform.forward;
   if(guarded&&identity.ShieldPivot){var parent=identity.ShieldPivot.parent;var from=identity.ShieldPivot.TransformDirection(identity.ShieldNormal);var delta=Quaternion.FromToRotation(from,up);parent.rotation=Quaternion.RotateTowards(Quaternion.identity,delta,35)*parent.rotation;}
   if(pilum&&identity.HeldJavelin&&identity.HeldJavelin.activeSelf){var item=identity.HeldJavelin.transform;float amount=Mathf.SmoothStep(0,1,progress/.4f);var aim=Vector3.Slerp(item.parent.TransformDirection(identity.BladeDirection),up,amount);if(aim.sqrMagnitude>.01f)item.rotation=Util.QuaternionSafeLookRotation(aim);}
  }
  /// <summary>
  /// Restores the sword to the soldier default, hides the javelin and clears RetargetActive.
  /// </summary>
  void OnDisable(){RetargetActive=false;if(identity){if(identity.SwordRenderer)identity.SwordRenderer.forceRenderingOff=IsSoldier;if(identity.HeldJavelin)identity.HeldJavelin.SetActive(false);}}
 }
 [DefaultExecutionOrder(8500)]
 sealed class MeltatixProportions:MonoBehaviour{
  public Transform[] Joints;
  public Vector3[] OriginalLocal,DesiredLocal;
  Vector3[] animatedLocal;
  bool applied;
  /// <summary>
  /// OriginalLocal and DesiredLocal must match Joints in length; joints start at their original
  /// positions.
  /// </summary>
  void Start(){if(Joints==null)return;animatedLocal=new Vector3[Joints.Length];for(int i=0;i<Joints.Length;i++)Joints[i].localPosition=OriginalLocal[i];}
  /// <summary>
  /// Undoing the offset before the next animation pass keeps joints the animator doesn't write from
  /// gaining the offset twice.
  /// </summary>
  void Update(){Restore();}
  void LateUpdate(){
   if(Joints==null)return;
   if(animatedLocal==null)animatedLocal=new Vector3[Joints.Length];
   // Original (0,1,0), desired (0,1.2,0) and animated (0,1.05,0) give (0,1.25,0): animation motion
   // is kept relative to the new rest.
   for(int i=0;i<Joints.Length;i++){animatedLocal[i]=Joints[i].localPosition;Joints[i].localPosition=DesiredLocal[i]+animatedLocal[i]-OriginalLocal[i];}
   applied=true;
  }
  void Restore(){
   if(!applied)return;
   for(int i=0;i<Joints.Length;i++)Joints[i].localPosition=animatedLocal[i];
   applied=false;
  }
  void OnDisable(){Restore();}
 }
 sealed class MeltatixSoldierDetail:MonoBehaviour{
  public Mesh FullMesh,LowMesh;
  SkinnedMeshRenderer renderer;float nextCheck;
  static Transform cameraTransform;static float nextCameraCheck;
  /// <summary>
  /// The resource holds a 4-byte header, a vertex count from 100 to the full count, that many
  /// source indices, a triangle index count and the indices. Attributes are copied through the map
  /// with shared bindposes, and any out-of-range value throws InvalidDataException.
  /// </summary>
  internal static Mesh BuildMesh(Mesh full){
   using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Meltatix.SoldierLOD"))using(var r=new BinaryReader(stream)){
    if(Encoding.ASCII.GetString(r.ReadBytes(4))!="SL01")throw new InvalidDataException("Meltatix soldier LOD header");
    int count=r.ReadInt32();if(count<100||count>full.vertexCount)throw new InvalidDataException("Meltatix soldier LOD vertex count");
    var map=new int[count];for(int i=0;i<count;i++){map[i]=r.ReadInt32();if(map[i]<0||map[i]>=full.vertexCount)throw new InvalidDataException("Meltatix soldier LOD index");}
    var vertices=new Vector3[count];var normals=new Vector3[count];var uvs=new Vector2[count];var weights=new BoneWeight[count];
    var fullV=full.vertices;var fullN=full.normals;var fullUV=full.uv;var fullW=full.boneWeights;
    for(int i=0;i<count;i++){int j=map[i];vertices[i]=fullV[j];normals[i]=fullN[j];uvs[i]=fullUV[j];weights[i]=fullW[j];}
    int triangles=r.ReadInt32();var indices=new int[triangles];
    for(int i=0;i<triangles;i++){indices[i]=r.ReadInt32();if(indices[i]<0||indices[i]>=count)throw new InvalidDataException("Meltatix soldier LOD triangle");}
    var lod=new Mesh{name="MeltatixSoldierCompactLOD",indexFormat=IndexFormat.UInt32,vertices=vertices,normals=normals,uv=uvs,boneWeights=weights,bindposes=full.bindposes,triangles=indices};
    lod.RecalculateBounds();lod.RecalculateTangents();return lod;
   }
  }
  void Start(){renderer=GetComponent<MeltatixModelIdentity>().Renderer;nextCheck=-1;}
  void LateUpdate(){
   // Checks are throttled to every .5 unscaled seconds; nextCheck starts at -1 so the first frame
   // checks.
   if(!renderer||!LowMesh||Time.unscaledTime<nextCheck)return;nextCheck=Time.unscaledTime+.5f;
   // The camera lookup is static, shared by every soldier and refreshed at most every .5 s.
   if(Time.unscaledTime>=nextCameraCheck){nextCameraCheck=Time.unscaledTime+.5f;var camera=Camera.main;cameraTransform=camera?camera.transform:null;}
   var mode=(SoldierDetailMode)(PresentationConfig.SoldierDetail?.Value??SoldierDetailMode.Automatic);
   // Automatic uses LowMesh beyond 14 units (196 is 14 squared); with no camera the full mesh
   // stays.
   var wanted=mode==SoldierDetailMode.Low||(mode==SoldierDetailMode.Automatic&&cameraTransform&&(cameraTransform.position-transform.position).sqrMagnitude>196f)?LowMesh:FullMesh;
   if(renderer.sharedMesh!=wanted)renderer.sharedMesh=wanted;
   // A null config entry hides every item display on the model.
   bool displays=PresentationConfig.SoldierItemDisplays!=null&&PresentationConfig.SoldierItemDisplays.Value;
   var displaysOnModel=GetComponentsInChildren<RoR2.ItemDisplay>(true);
   for(int i=0;i<displaysOnModel.Length;i++)if(displaysOnModel[i].gameObject.activeSelf!=displays)displaysOnModel[i].gameObject.SetActive(displays);
  }
  /// <summary>
  /// The full mesh is put back on disable.
  /// </summary>
  void OnDisable(){if(renderer&&FullMesh)renderer.sharedMesh=FullMesh;}
 }
}
