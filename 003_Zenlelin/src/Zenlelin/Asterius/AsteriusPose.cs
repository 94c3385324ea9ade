/*
 * Poses the Asterius model each frame. LateUpdate takes a clip and phase from the donor locomotion
 * sampler, replaces them with a death clip or with the pose of the active entity state, and plays
 * the result through LegacyRetargetBinding. It then sways the tail and places the sword and axe
 * bones, either gripped or thrown out to the endpoints ChainController publishes, and draws a
 * brass chain from each hand. Between frames it keeps the death start time, a pending leap
 * landing, the hook being watched and each weapon's release history.
 */
using System;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;

namespace Zenlelin.Asterius {
/// <summary>
/// The high execution order runs this LateUpdate after components with lower orders, so its bone
/// writes come last.
/// </summary>
[DefaultExecutionOrder(9000)]
internal sealed class AsteriusPose:MonoBehaviour{
 /// <summary>
 /// Weapon arrays use index 0 for the sword and 1 for the axe. A value of -10 in returnStarted
 /// means no return blend is running, and -1 in deathAt and slamAt means the time has not been
 /// recorded yet.
 /// </summary>
 public bool IsDisplay;AsteriusModelIdentity id;CharacterBody body;EntityStateMachine[] machines=Array.Empty<EntityStateMachine>();ChainController chains;LineRenderer swordChain,axeChain;float deathAt=-1f;const string Hero="asterius";readonly LegacyDonorLocomotion locomotion=new LegacyDonorLocomotion();LegacyRetargetBinding binding;float slamAt=-1f;bool leapPending;SentenceOfIron observedHook;readonly bool[] previousReleased=new bool[2];readonly float[] returnStarted={-10f,-10f};readonly Vector3[] previousWeaponPosition=new Vector3[2],returnPosition=new Vector3[2];readonly Quaternion[] previousWeaponRotation={Quaternion.identity,Quaternion.identity},returnRotation={Quaternion.identity,Quaternion.identity};
 internal string ActiveRetargetClip{get;private set;}
 internal float RetargetPhase{get;private set;}
 internal bool RetargetActive{get;private set;}
 internal float RetargetBlend=>binding?binding.Blend:0f;
 internal static void Attach(GameObject root)=>root.AddComponent<AsteriusPose>();
 void Start(){
  id=GetComponent<AsteriusModelIdentity>();var model=GetComponent<CharacterModel>();body=model?model.body:null;
  machines=body?body.GetComponents<EntityStateMachine>():Array.Empty<EntityStateMachine>();chains=body?body.GetComponent<ChainController>():null;
  binding=GetComponent<LegacyRetargetBinding>();
  swordChain=CreateChain("SwordChain");axeChain=CreateChain("AxeChain");
  // Display models get a grounded, idle animator with the aim layers weighted to zero.
  if(IsDisplay){id.IsDisplay=true;var animator=GetComponent<Animator>();animator.SetBool("isGrounded",true);animator.SetBool("isMoving",false);foreach(var layer in new[]{"AimPitch","AimYaw"}){int i=animator.GetLayerIndex(layer);if(i>=0)animator.SetLayerWeight(i,0f);}}
 }
 LineRenderer CreateChain(string name){
  var go=new GameObject("Asterius"+name){layer=gameObject.layer};go.transform.SetParent(transform,false);
  var line=go.AddComponent<LineRenderer>();line.positionCount=17;line.useWorldSpace=true;line.widthMultiplier=.035f;line.numCapVertices=2;line.numCornerVertices=2;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.generateLightingData=true;line.sharedMaterial=new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"))
 {name="AsteriusChainBrass"};line.sharedMaterial.SetTexture("_MainTex",Texture2D.whiteTexture);line.sharedMaterial.SetColor("_Color",new Color(.65f,.4f,.16f,1f));line.sharedMaterial.SetFloat("_Smoothness",.35f);line.sharedMaterial.SetFloat("_SpecularStrength",.25f);line.startColor=line.endColor=Color.white;return line;
 }
 void LateUpdate(){
  if(!id||id.Bones==null||!binding)return;
  string clip;float phase;clip=locomotion.Sample(Hero,IsDisplay?null:body,false,0f,out phase);
  bool dead=body&&body.healthComponent&&!body.healthComponent.alive;
  // deathAt is set only on the first dead frame, so the death phase counts from that moment.
  if(dead){if(deathAt<0f)deathAt=Time.time;clip="death";phase=LegacyDonorLocomotion.DeathPhase(Hero,Time.time-deathAt);}
  else{
   // If several state machines hold an action pose, the last one wins.
   deathAt=-1f;IAsteriusActionPose action=null;foreach(var machine in machines)if(machine)if(machine.state is IAsteriusActionPose current)action=current;
   // Unless the body is falling, in the air or landing, the leap clip reaches full phase at 12%
   // progress; for example, progress .06 gives .5. leapPending makes a later landing play
   // leap-land.
   if(!(action is SentenceOfIron))observedHook=null;if(action is Earthbreaker){leapPending=true;if(clip=="land")clip="leap-land";else if(clip!="fall"&&clip!="air"){clip="leap";phase=Mathf.Clamp01(action.Progress/.12f);}}
   else if(action!=null){leapPending=false;SelectAction(action,out clip,out phase);}
   else if(leapPending&&clip=="land")clip="leap-land";else if(clip=="idle"||clip=="run"||clip=="walk")leapPending=false;}
  RetargetActive=binding.Play(clip,phase,(clip=="rush-recover"?0.035f:0.075f),false,1f);
  ActiveRetargetClip=clip;RetargetPhase=phase;
  // The amplitude is 2 degrees plus .55 per unit of movement, with movement capped at 8; for
  // example, Moving 4 gives 4.2 degrees. Dead bodies hold the tail straight.
  var tail=id.Bone("tail");float tailAngle=2f+Mathf.Clamp(locomotion.Moving,0f,8f)*.55f;tail.localRotation=Quaternion.AngleAxis(dead?0f:Mathf.Sin(Time.time*(1.3f+locomotion.Moving*.25f))*tailAngle,Vector3.up);
  ApplyWeapon(false,!dead&&chains&&chains.SwordExtended,chains?chains.SwordEndpoint:Vector3.zero);
  ApplyWeapon(true,!dead&&chains&&chains.AxeExtended,chains?chains.AxeEndpoint:Vector3.zero);
  if(dead)swordChain.enabled=axeChain.enabled=false;
 }
 void SelectAction(IAsteriusActionPose action,out string clip,out float phase){
  float progress=action.Progress,fallback=.34f;float speed=Mathf.Max(.1f,body?body.attackSpeed:1f);
  switch(action.ActionKind){
   case AsteriusActionKind.Sword:clip=action is RendingRhythm?"rhythm-sword":"sword";break;
   case AsteriusActionKind.Axe:clip=action is RendingRhythm?"rhythm-axe":"axe";break;
   case AsteriusActionKind.Chainwheel:clip=action.SwingIndex%2==1?"wheel-axe":"wheel-sword";break;
   // A new SentenceOfIron instance resets slamAt, so each slam is timed from its own resolve and
   // recovers over .36 seconds. Pull loops at 1.1 cycles per second regardless of progress.
   case AsteriusActionKind.Hook:var hook=(SentenceOfIron)action;if(!ReferenceEquals(hook,observedHook)){observedHook=hook;slamAt=-1f;}if(hook.VisualResolved){if(slamAt<0f)slamAt=Time.time;clip="slam";phase=ReleaseRecovery(clip,(Time.time-slamAt)/.36f);return;}else if(hook.VisualContacted){clip="pull";progress=Mathf.Repeat(Time.time*1.1f,1f);}else{clip="hook";fallback=.18f/(speed*1.7f);}break;
   case AsteriusActionKind.Tether:if(action is CrucibleRelease){clip="tether-release";phase=ReleaseRecovery(clip,progress);return;}else if(chains&&chains.AxeExtended&&progress>.12f){clip="pull";progress=Mathf.Repeat(Time.time*.85f,1f);}else{clip="tether";fallback=.24f/(speed*4.7f);}break;
   case AsteriusActionKind.Crossed:clip="crossed";fallback=.28f/(speed*1.35f);break;
   case AsteriusActionKind.Rush:if(action is BullRushRecovery){clip="rush-recover";phase=progress;return;}
    // Rush phase runs from 0 to .26 over the first 20% of progress, then on to .48; for example,
    // progress .6 gives .37.
    clip="rush";phase=progress<.2f?.26f*progress/.2f:.26f+.22f*(progress-.2f)/.8f;return;
   case AsteriusActionKind.Anchor:clip="anchor";fallback=-1f;break;
   case AsteriusActionKind.Furnace:clip="furnace";fallback=.35f;break;
   case AsteriusActionKind.Pyre:clip="pyre";fallback=.35f;break;
   default:clip="break-chains";fallback=.35f;break;}
  phase=LegacyDonorLocomotion.ActionPhase(Hero,clip,progress,fallback);
 }
 /// <summary>
 /// Maps progress onto the span from the clip's contact point to its end; for example, contact .4
 /// and progress .5 give .7.
 /// </summary>
 static float ReleaseRecovery(string clip,float progress){
  float contact=RetargetLibrary.Load(Hero,clip)?.Contact??0f;
  return Mathf.Lerp(Mathf.Max(0f,contact),1f,Mathf.Clamp01(progress));
 }
 void ApplyWeapon(bool axe,bool released,Vector3 endpoint){
  var hand=axe?id.AxeHand:id.SwordHand;var bone=axe?id.AxeBone:id.SwordBone;var chain=axe?axeChain:swordChain;var grip=axe?id.AxeGripOffset:id.SwordGripOffset;
  // Resetting the bone to its grip offset each frame makes the held pose the baseline for the
  // release and return blends.
  bone.localPosition=grip;bone.localRotation=UnityEngine.Quaternion.identity;
  int slot=axe?1:0;var handPosition=hand.position;
  // Losing the release is a return cue.
  bool visualReleased=released;
  if(!released&&previousReleased[slot]){returnStarted[slot]=Time.time;returnPosition[slot]=previousWeaponPosition[slot];returnRotation[slot]=previousWeaponRotation[slot];}
  if(released){
   // Bind the authored blade point to the resolved endpoint.
   if((endpoint-handPosition).sqrMagnitude>.01f){var direction=(endpoint-handPosition).normalized;var authored=axe?id.AxeDirection:id.SwordDirection;var up=Mathf.Abs(Vector3.Dot(direction,transform.up))>.95f?transform.forward:transform.up;bone.position=endpoint;bone.rotation=UnityEngine.Quaternion.LookRotation(direction,up)*UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(authored,Mathf.Abs(authored.y)>.9f?Vector3.forward:Vector3.up));returnStarted[slot]=-10f;}}
  const float HomeReturnDuration=.12f;
  // For .12 seconds after release ends, the bone eases back from the stored thrown pose to the
  // hand, and the chain keeps its released look meanwhile.
  if(Time.time-returnStarted[slot]<HomeReturnDuration){float amount=Mathf.SmoothStep(0f,1f,(Time.time-returnStarted[slot])/HomeReturnDuration);bone.position=Vector3.Lerp(returnPosition[slot],bone.position,amount);bone.rotation=UnityEngine.Quaternion.Slerp(returnRotation[slot],bone.rotation,amount);visualReleased=true;}
  previousReleased[slot]=released;previousWeaponPosition[slot]=bone.position;previousWeaponRotation[slot]=bone.rotation;
  if(axe)id.AxeVisualReleased=visualReleased;else id.SwordVisualReleased=visualReleased;
  chain.enabled=true;var bladePoint=bone.position;
  // Released sag is 4% of the hand-to-blade distance, capped at .6; for example, 10 units gives
  // .4.
  float sag=visualReleased?Mathf.Min(.6f,Vector3.Distance(handPosition,bladePoint)*.04f):.1f;
  for(int i=0;i<chain.positionCount;i++){float t=i/(float)(chain.positionCount-1);chain.SetPosition(i,Vector3.Lerp(handPosition,bladePoint,t)-transform.up*(Mathf.Sin(t*Mathf.PI)*sag)+transform.right*(Mathf.Sin(t*Mathf.PI*16f)*.009f));}
 }
 void OnDisable(){RetargetActive=false;if(swordChain)swordChain.enabled=false;if(axeChain)axeChain.enabled=false;}
}
}
