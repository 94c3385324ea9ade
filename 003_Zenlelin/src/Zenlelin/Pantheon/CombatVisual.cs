/*
 * Builds and animates the visible effect of one combat action by attaching prefab effects loaded
 * from Addressable addresses, chosen from hero, element, action mode and a numeric kind. A caller
 * first calls Configure, then calls SetPose repeatedly; the first SetPose builds the effects, so
 * the beam path length is known before anything is placed. The instances are kept in one list that
 * is counted, restarted, faded and cleared. Retire hands live instances off to fade on their own,
 * and OnDestroy frees the one material this class creates.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine; using Object = UnityEngine.Object;
using RoR2;
using RoR2.Projectile;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Path=System.IO.Path;using R2API;
namespace Zenlelin.Pantheon;
sealed class CombatVisual:MonoBehaviour{
 /// <summary>
 /// native holds every attached effect in creation order; Build and SetPose rely on that order,
 /// reading native[0] as the beam and the last entry as the instance just added.
 /// </summary>
 readonly List<NativeVfxInstance>native=new();Vector3 facing=Vector3.forward;RavenSwarm ravenSwarm;
 /// <summary>
 /// built makes Build run once, on the first SetPose; pathLength is refreshed on every SetPose and
 /// read by Build for beam decorations.
 /// </summary>
 LineRenderer boundary;Material boundaryMaterial;ActionMode mode;float radius,nextRestart,pathLength;bool built;
 const string Fire="RoR2/Base/Mage/MageFireboltGhost.prefab",Ice="RoR2/Base/Mage/MageIceBombGhost.prefab",Storm="RoR2/Base/Mage/MageLightningBombGhost.prefab",VoidGhost="RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigGhostCorrupted.prefab",
  SoulGhost="RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab",ChargeVoid="RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt.prefab",Acid="RoR2/Base/Croco/CrocoSpitGhost.prefab";
 internal HeroId Hero{get;private set;}internal int SkillId{get;private set;}internal int Kind{get;private set;}
 internal Element VisualElement{get;private set;}internal bool Reduced{get;private set;}
 internal float EssentialRadius=>radius;
 /// <summary>
 /// Counts only instances that still exist, plus one for the boundary ring and any renderers the
 /// raven swarm reports.
 /// </summary>
 internal int RendererCount=>native.Where(v=>v).Sum(v=>v.RendererCount)+(boundary?1:0)+(ravenSwarm?ravenSwarm.RendererCount:0);
 internal NativeVfxInstance[]NativeInstances=>native.Where(v=>v).ToArray();
 /// <summary>
 /// Skill 15 is checked before any hero, so it gets the swarm motif whatever the hero.
 /// </summary>
 internal string Motif=>SkillId==15?"spectral-raven-swarm":Hero==HeroId.RavenQueen?"native-spectral-wisps":
  Hero==HeroId.Tiamat?"native-fivefold-elements":Hero==HeroId.Void?"native-corrupted-vortex":Hero==HeroId.Asteria?"native-bronze-slash-dust":Hero==HeroId.Infernal?"native-infernal-slash-embers":"native-storm-trails";
 /// <summary>
 /// Any element not listed, including the default value, falls through to a warm orange.
 /// </summary>
 internal static Color ColorFor(Element e)=>e==Element.Fire?new Color(1f,.32f,.08f):e==Element.Lightning?new Color(.3f,.75f,1f):e==Element.Poison?new Color(.35f,1f,.25f):
  e==Element.Acid?new Color(.65f,.9f,.16f):e==Element.Cold?new Color(.7f,.95f,1f):e==Element.Void?new Color(.65f,.2f,1f):e==Element.Soul?new Color(.65f,.4f,.95f):new Color(1f,.7f,.3f);
 /// <summary>
 /// Reduced is read from the plugin setting here, so changing that setting later does not affect a
 /// visual that is already configured. Without a skill id, the mode defaults to Bolt.
 /// </summary>
 internal void Configure(int kind,float size,Element element,HeroId hero,int skillId=-1){Kind=kind;radius=size;VisualElement=element;Hero=hero;SkillId=skillId;Reduced=Plugin.ReducedEffects.Value;mode=skillId>=0?KitCatalog.Get(skillId).Mode:ActionMode.Bolt;}
 /// <summary>
 /// Ignores near-zero vectors, so the last good facing is kept rather than normalizing a zero
 /// vector.
 /// </summary>
 internal void SetFacing(Vector3 direction){if(direction.sqrMagnitude>.001f)facing=direction.normalized;}
 /// <summary>
 /// Guard wins over any element. The default element gets the Merc effect, and any element not
 /// matched here gets the firebolt.
 /// </summary>
 internal static string StateEffectAddress(HeroId hero,Element element,ActionMode action)=>action==ActionMode.Guard?"RoR2/Base/Engi/EngiBubbleShield.prefab":
  element==Element.Void||element==Element.Soul?"RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab":
  element==Element.Cold?"RoR2/Base/Mage/MageIceBombGhost.prefab":element==Element.Lightning?"RoR2/Base/Mage/MageLightningboltGhost.prefab":element==Element.Poison||element==Element.Acid?"RoR2/Base/Croco/CrocoSpitGhost.prefab":
  element==default(Element)?"RoR2/Base/Merc/MercAssaulterEffect.prefab":"RoR2/Base/Mage/MageFireboltGhost.prefab";
 internal static NativeVfxInstance CreateStateEffect(Transform owner,HeroId hero,Element element,ActionMode action)=>NativeVfx.Attach(owner,StateEffectAddress(hero,element,action),Vector3.up*.8f,Quaternion.identity,action==ActionMode.Guard?2f:.55f,ColorFor(element),Plugin.ReducedEffects.Value);
 /// <summary>
 /// Maps a skill's mode to the kind used by Build and SetPose: movement and Guard give 8, line
 /// attacks give 0, travelling shots give 2, Pull gives 4, Meteor gives 3, and every other mode
 /// gives 1, which is a ground field.
 /// </summary>
 internal static int ReleaseKind(SkillSpec skill)=>skill.Mode==ActionMode.Dash||skill.Mode==ActionMode.Flight||skill.Mode==ActionMode.Leap||skill.Mode==ActionMode.Guard?8:
  skill.Mode is ActionMode.Blink or ActionMode.Pierce or ActionMode.Chain or ActionMode.Cone?0:skill.Mode is ActionMode.Bolt or ActionMode.Volley or ActionMode.WaveSlash?2:skill.Mode==ActionMode.Pull?4:skill.Mode==ActionMode.Meteor?3:1;
 /// <summary>
 /// Hero is checked before element, so a RavenQueen visual always uses the needle ghost even when
 /// its element is Void.
 /// </summary>
 string Ghost=>Hero==HeroId.RavenQueen?"RoR2/Base/LunarSkillReplacements/LunarNeedleGhost.prefab":
  Hero==HeroId.Void||VisualElement==Element.Void?"RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigGhostCorrupted.prefab":
  VisualElement==Element.Soul?"RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab":VisualElement==Element.Cold?"RoR2/Base/Mage/MageIceBombGhost.prefab":
  VisualElement==Element.Lightning?"RoR2/Base/Mage/MageLightningBombGhost.prefab":VisualElement==Element.Poison||VisualElement==Element.Acid?"RoR2/Base/Croco/CrocoSpitGhost.prefab":"RoR2/Base/Mage/MageFireboltGhost.prefab";
 string Impact=>Hero==HeroId.RavenQueen?"RoR2/Base/LunarSkillReplacements/LunarNeedleExplosionEffect.prefab":Hero==HeroId.Infernal?"RoR2/Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact.prefab":
  Hero==HeroId.Asteria?"RoR2/Base/Loader/LoaderGroundSlam.prefab":Hero==HeroId.Void||VisualElement==Element.Void||VisualElement==Element.Soul?"RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionCorrupted.prefab":
  VisualElement==Element.Lightning?"RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab":VisualElement==Element.Cold?"RoR2/Base/Mage/MageIceExplosion.prefab":VisualElement==Element.Fire?"RoR2/Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact.prefab":"RoR2/Base/Mage/MageEarthExplosion.prefab";
 /// <summary>
 /// Each effect is parented to this transform and tinted with the element colour.
 /// </summary>
 void Add(string address,float scale,Vector3 offset,Quaternion rotation)=>native.Add(NativeVfx.Attach(transform,address,offset,rotation,scale,ColorFor(VisualElement),Reduced));
 /// <summary>
 /// The order of the branches matters. State, charge, swarm and impact kinds return early before
 /// the mode-based cases run, and Kind 1 with Hold or WaveSlash is treated as a melee slash.
 /// </summary>
 void Build(){built=true;bool punch=Kind==1&&(mode==ActionMode.Hold||mode==ActionMode.WaveSlash);
  if(Kind==8){Add(StateEffectAddress(Hero,VisualElement,mode),mode==ActionMode.Guard?2f:.55f,Vector3.up*.8f,Quaternion.identity);return;}
  // Kind 6 is a charge-up held above the caster; SetPose lifts it 1.25 units above from.
  if(Kind==6){Add(Hero==HeroId.RavenQueen?Ghost:(VisualElement==Element.Void||VisualElement==Element.Soul?"RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt.prefab":VisualElement==Element.Lightning?Storm:VisualElement==Element.Cold?"RoR2/Base/Mage/ChargeMageIceBomb.prefab":Ghost),.4f,Vector3.zero,Quaternion.identity);return;}
  // For the swarm skill, the swarm component replaces the ghost for kinds 2, 5 and 7. Only kind 7
  // also gets a small impact.
  if(SkillId==15&&(Kind==2||Kind==5||Kind==7)){ravenSwarm=gameObject.AddComponent<RavenSwarm>();ravenSwarm.Initialize(Reduced);if(Kind==7)Add(Impact,.22f,Vector3.zero,Quaternion.identity);return;}
  if(Kind==7){Add(Impact,SkillId==30?1f:SkillId==63?.19f:VisualElement==Element.Lightning?.09f:(VisualElement==Element.Void||VisualElement==Element.Soul?.2f:.55f),Vector3.zero,Quaternion.identity);return;}
  // Slash scale is radius/4 clamped to 0.6–2.2, so radius 6 gives 1.5 and radius 12 is capped at
  // 2.2.
  if(punch){Add(Hero==HeroId.Asteria?"RoR2/Base/Merc/MercSwordFinisherSlash.prefab":"RoR2/Base/Merc/MercSwordSlash.prefab",Mathf.Clamp(radius/4f,.6f,2.2f),Vector3.zero,Quaternion.identity);if(!Reduced)Add(Ghost,.25f,Vector3.forward*.8f,Quaternion.identity);return;}
  if(Kind==1&&(mode==ActionMode.Leap||mode==ActionMode.Guard)){Add(Impact,Mathf.Clamp(radius/7f,.3f,1.3f),Vector3.zero,Quaternion.identity);return;}
  // Cone lightning is a single burst placed 2 units ahead. It adds no line, so SetPose skips the
  // line update for it.
  if(Kind==0||Kind==4){if(mode==ActionMode.Cone&&VisualElement==Element.Lightning){Add("RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab",.18f,Vector3.forward*2f,Quaternion.identity);return;}
   string laser=mode==ActionMode.Cone?"RoR2/Base/Mage/MageFlamethrowerEffect.prefab":Hero==HeroId.Asteria?"RoR2/Base/Loader/LoaderHookGhost.prefab":VisualElement==Element.Lightning?"RoR2/Base/ChainLightning/ChainLightningOrbEffect.prefab":VisualElement==Element.Fire?"RoR2/Junk/Mage/TracerMageFireLaser.prefab":VisualElement==Element.Cold?"RoR2/Junk/Mage/TracerMageIceLaser.prefab":"RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamCorrupt.prefab";
   Add(laser,mode==ActionMode.Cone?.75f:1f,Vector3.zero,Quaternion.identity);
   // Bursts are spaced evenly between the ends. For example, with 2 bursts and pathLength 9 they
   // sit at 3 and 6. Their positions use the path length from the first pose only.
   if(VisualElement==Element.Lightning){int bursts=Reduced?1:(SkillId==63?4:2);for(int i=0;i<bursts;i++)Add("RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab",SkillId==63?.085f:.025f,Vector3.forward*(pathLength*(i+1)/(bursts+1)),Quaternion.identity);
    if(SkillId==63)Add(Storm,Reduced?.33f:.53f,Vector3.forward*pathLength,Quaternion.identity);}
   if(Hero==HeroId.Asteria){Add("RoR2/Base/Merc/MercSwordFinisherSlash.prefab",.35f,Vector3.forward*pathLength,Quaternion.identity);if(!Reduced)Add("RoR2/Base/Loader/LoaderGroundSlam.prefab",.12f,Vector3.forward*pathLength,Quaternion.identity);}
   return;}
  // A non-slash Kind 1 is a ground field around the caster, with its own effect, optional lobes
  // and a range ring.
  if(Kind==1){string effect=VisualElement==Element.Cold?"RoR2/Base/Mage/MageIceExplosion.prefab":
    Hero==HeroId.RavenQueen?"RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab":
    VisualElement==Element.Fire?"RoR2/Base/ElementalRings/FireTornadoGhost.prefab":VisualElement==Element.Void||VisualElement==Element.Soul?"RoR2/Base/Common/VoidDeathBombGhost.prefab":
    VisualElement==Element.Poison||VisualElement==Element.Acid?"RoR2/Base/Croco/CrocoLeapAcidGhost.prefab":Impact;
   // The scale follows radius/7 clamped to 0.3–2.2, so radius 14 gives 2; lightning then scales
   // that down to 0.36.
   float scale=Mathf.Clamp(radius/7f,.3f,2.2f);if(VisualElement==Element.Lightning)scale*=.18f;
   Add(effect,scale,Vector3.up*.12f,Quaternion.identity);
   if(effect=="RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab")native[native.Count-1].ConfigureFieldWisps(radius*.12f);
   // Fire flattens the tornado to a quarter of its height, or a fifth when effects are reduced, so
   // it reads as a ground patch.
   if(VisualElement==Element.Fire)native[native.Count-1].transform.localScale=Vector3.Scale(native[native.Count-1].transform.localScale,new Vector3(1f,Reduced?.2f:.25f,1f));
   if(!Reduced)Add(Ghost,Mathf.Clamp(radius/10f,.2f,.8f),Vector3.up*.6f,Quaternion.identity);
   if((Hero==HeroId.RavenQueen&&VisualElement==Element.Soul)||Hero==HeroId.Void||Hero==HeroId.Asteria||VisualElement==Element.Poison||VisualElement==Element.Acid){
    int lobes=Reduced?2:4;string lobe=Hero==HeroId.Void||Hero==HeroId.Asteria?"RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab":effect;
    // The lobes are offset by a quarter step. With 4 lobes they sit at 22.5°, 112.5°, 202.5° and
    // 292.5°, at 0.45 of the radius.
    for(int i=0;i<lobes;i++){float angle=(i+.25f)*Mathf.PI*2f/lobes;
     Add(lobe,Hero==HeroId.Void||Hero==HeroId.Asteria||Hero==HeroId.RavenQueen?1.2f:.5f,new Vector3(Mathf.Cos(angle)*radius*.45f,.15f,Mathf.Sin(angle)*radius*.45f),Quaternion.identity);
     if(lobe=="RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab")native[native.Count-1].ConfigureFieldWisps(radius*.18f);
    }}
   boundary=new GameObject("EssentialRangeBoundary").AddComponent<LineRenderer>();boundary.transform.SetParent(transform,false);
   // The line points are in local space, so the ring follows and turns with this transform without
   // being redrawn.
   boundary.useWorldSpace=false;boundary.positionCount=65;boundary.startWidth=boundary.endWidth=.018f;boundary.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;boundary.receiveShadows=false;
   // Multiplying the colour by 0.55 also scales its alpha from 1 to 0.55. This material belongs to
   // this component and is destroyed in OnDestroy.
   boundaryMaterial=new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));boundaryMaterial.SetTexture("_MainTex",Texture2D.whiteTexture);boundaryMaterial.SetColor("_Color",ColorFor(VisualElement)*.55f);boundary.sharedMaterial=boundaryMaterial;
   // Uses 65 points over 64 segments, so the last point matches the first and the circle closes.
   for(int i=0;i<65;i++){float angle=i*Mathf.PI*2f/64f;boundary.SetPosition(i,new Vector3(Mathf.Cos(angle)*radius,.025f,Mathf.Sin(angle)*radius));}
  }else{
  // The remaining kinds, such as 2, 3 and 5, are a travelling ghost; kind 3 scales with radius, so
  // radius 2 gives 1.3.
  Add(Ghost,Kind==3?Mathf.Clamp(radius*.65f,.6f,1.8f):.65f,Vector3.zero,Quaternion.identity);
  if(Kind==3&&!Reduced)Add("RoR2/Base/ElementalRings/FireTornadoGhost.prefab",.25f,Vector3.zero,Quaternion.identity);
  }
 }
 /// <summary>
 /// A zero-length path falls back to the stored facing, so the look rotation never gets a zero
 /// vector.
 /// </summary>
 internal void SetPose(Vector3 from,Vector3 to,float phase){Vector3 direction=to-from;if(direction.sqrMagnitude<.001f)direction=facing;pathLength=Vector3.Distance(from,to);
  // Zones and Empower ignore the path and lie flat along the horizontal facing, so the field does
  // not tilt toward a target.
  if(Kind==1&&(mode==ActionMode.Zone||mode==ActionMode.Empower)){direction=Vector3.ProjectOnPlane(facing,Vector3.up);if(direction.sqrMagnitude<.001f)direction=Vector3.forward;}
  transform.rotation=RoR2.Util.QuaternionSafeLookRotation(direction);
  // Kind 3 eases in with phase², so at phase 0.3 it is 9% along. Kinds 2 and 5 arrive at half the
  // phase, so phase 0.3 puts them 60% along, except for skill 15, which moves with phase itself.
  transform.position=Kind==6?from+Vector3.up*1.25f:Kind==3?Vector3.Lerp(from,to,phase*phase):(Kind==2||Kind==5?Vector3.Lerp(from,to,Mathf.Clamp01(SkillId==15?phase:phase*2)):from);
  if(!built)Build();if(ravenSwarm)ravenSwarm.SetPose(Time.time,phase,Kind==7);
  // The beam's line renderers are rewritten in world space on every pose, with 10 to 32 points, so
  // the line stays pinned to from and to however the transform moves.
  if(Kind==0||Kind==4){if(!(mode==ActionMode.Cone&&VisualElement==Element.Lightning))foreach(var line in native[0].GetComponentsInChildren<LineRenderer>()){line.enabled=true;line.useWorldSpace=true;int count=Mathf.Clamp(line.positionCount,10,32);line.positionCount=count;
    // across falls back to world right when the path is nearly vertical, where its cross product
    // with up vanishes.
    Vector3 across=Vector3.Cross(direction.normalized,Vector3.up);if(across.sqrMagnitude<.01f)across=Vector3.right;across.Normalize();Vector3 upward=Vector3.Cross(across,direction.normalized).normalized;
    // Lightning zigzags by alternating sides, with a sine lift seeded by the skill id, while both
    // endpoints stay exact. For example, a path of 5 gives a side offset of min(0.65, 0.4) = 0.4.
    for(int i=0;i<count;i++){Vector3 point=Vector3.Lerp(from,to,i/(float)(count-1));if(VisualElement==Element.Lightning&&i>0&&i<count-1){float width=SkillId==63?Mathf.Min(1.25f,pathLength*.14f):Mathf.Min(.65f,pathLength*.08f);point+=across*((i%2==0?1:-1)*width)+upward*(Mathf.Sin(i*2.7f+SkillId)*width*.6f);}line.SetPosition(i,point);}}}
  // Every 0.7 seconds, field effects whose particles have all died are restarted, which keeps a
  // lasting field visible.
  if(Kind==1&&Time.time>=nextRestart){nextRestart=Time.time+.7f;foreach(var item in native)if(item&&item.AliveParticleCount==0)item.Restart();}}
 /// <summary>
 /// A non-immediate retire detaches the effects in place and lets them fade, longer for impacts.
 /// The list is cleared either way, so later poses and counts no longer see them.
 /// </summary>
 internal void Retire(bool immediate){if(!immediate)foreach(var item in native)if(item){item.transform.SetParent(null,true);item.StopAndFade(Kind==7?.5f:.3f);}native.Clear();}
 /// <summary>
 /// The material was created with new Material and is not an asset, so it has to be destroyed here.
 /// </summary>
 void OnDestroy(){if(boundaryMaterial)Object.Destroy(boundaryMaterial);}
}
