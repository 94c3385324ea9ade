/*
 * Builds the Asterius survivor and defines two of its chain skills plus a local marker for the
 * Fury focus. Content.Build loads a MercBody template, turns it into a new body with three-variant
 * skill families, and registers the display, survivor and text. Each skill it registers names an
 * entity state, such as CrucibleTether or CrossedVerdict, as its activation state. In those states
 * the server does damage and chain visuals, while the authority moves between states.
 * CrucibleTether leaves its target and deadline on the chains component so that CrucibleRelease, a
 * separate state, can land the follow-up hit.
 */
using System;
using System.Linq;
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace Zenlelin.Asterius
{
/// <summary>
/// Fires one chain, then holds a struck enemy for up to 4s: it refreshes a short slow and keeps the
/// chain drawn to it, until the link breaks or one of several exits moves to CrucibleRelease or
/// back to main.
/// </summary>
public sealed class CrucibleTether : AsteriusActionState
{
/// <summary>
/// fired and finished gate the one-shot cast and the hold phase; released records that the
/// secondary button was let go at least once since entering.
/// </summary>
HealthComponent target;bool fired,released,finished;float attachedAt;Vector3 point;
public override AsteriusActionKind ActionKind=>AsteriusActionKind.Tether;
public override void OnEnter(){base.OnEnter();Begin(4.7f);}
public override void FixedUpdate()
 {
  base.FixedUpdate();
  // This flag never resets, so a later press of skill2 counts as a fresh press for the manual
  // release.
  if(inputBank&&!inputBank.skill2.down)released=true;
  // The windup shrinks with attack speed, floored at 0.1: at attack speed 1.2 the chain fires at
  // 0.2s, and at 0.05 it uses 0.1 and waits 2.4s.
  if(NetworkServer.active&&!fired&&fixedAge>=.24f/Mathf.Max(.1f,attackSpeedStat))
   {
    fired=true;
    // Casts a 25m ray, 0.5 thick, along the body's aim; point receives where it stopped, whether
    // or not an enemy was found.
    target=CombatUtility.FirstOnRay(characterBody,characterBody.aimOrigin,CombatUtility.Direction(characterBody),25f,.5f,out point);
    // An enemy the damage call rejects is dropped here, so nothing is slowed or tethered after a
    // refused hit.
    if(target&&!CombatUtility.Deal(characterBody,target,2.5f,1f,point,Vector3.zero))target=null;
    attachedAt=fixedAge;
    // Stores the target and a deadline 4.15s ahead on the chains component, because
    // CrucibleRelease runs as a new state and reads them from there.
    if(chains){chains.TetherTarget=target;chains.TetherUntil=Time.fixedTime+4.15f;}
   }
  if(NetworkServer.active&&fired&&!finished)
   {
    // The hold ends for good on a missing or dead target, a distance over 20m, or a blocked line
    // from the aim origin. The chain is then released through Complete below.
    if(!target||!target.alive||Vector3.Distance(characterBody.corePosition,target.body.corePosition)>20f||!CombatUtility.Clear(characterBody.aimOrigin,target.body.corePosition)){finished=true;target=null;}
    else
     {
      point=target.body.corePosition;
      // A 0.12s slow renewed every tick lapses almost at once when the hold ends; bodies that
      // CombatUtility.Movable rejects get no slow but stay tethered.
      if(CombatUtility.Movable(target.body))target.body.AddTimedBuff(RoR2Content.Buffs.Slow50,.12f);
      if(chains)chains.Set(true,point,chainToken);
      // After 4s attached, this server-side branch also requires authority before it moves to the
      // release hit.
      if(fixedAge-attachedAt>= 4f && isAuthority)outer.SetNextState(new CrucibleRelease());
     }
   }
  // Once the hold has ended, Complete is called with this state's token on every remaining tick.
  if(finished&&chains)chains.Complete(chainToken);
  // The release press only counts after the button was let go and 0.3s have passed. Claiming it
  // keeps the same press from also being read as a new secondary activation.
  if(isAuthority&&released&&inputBank&&inputBank.skill2.down&&fixedAge>.3f){inputBank.skill2.hasPressBeenClaimed=true;outer.SetNextState(new CrucibleRelease());return;}
  // Past 4.25s, an extended axe on the chains component also triggers the release hit.
  if(isAuthority&&fixedAge>=4.25f&&chains&&chains.AxeExtended){outer.SetNextState(new CrucibleRelease());return;}
  // Fallback exit to main without the release hit: the full duration ran out, or the chains
  // component reports its action complete after 0.3s.
  if(isAuthority&&(fixedAge>=Duration||(chains&&chains.ActionComplete&&fixedAge>.3f)))outer.SetNextStateToMain();
 }
/// <summary>
/// Marks the tether for cleanup on the server. CrucibleRelease clears this flag in its own OnEnter,
/// which runs after this, so it stays set only when the state leaves some other way.
/// </summary>
public override void OnExit(){if(NetworkServer.active&&chains)chains.TetherCleanupPending=true;base.OnExit();}
/// <summary>
/// Skills of lower priority cannot cut the hold short.
/// </summary>
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
}
/// <summary>
/// A brief follow-up state that lands the stored tether's second hit, if the link still holds, and
/// then clears the tether data.
/// </summary>
public sealed class CrucibleRelease : AsteriusActionState
{
public override AsteriusActionKind ActionKind=>AsteriusActionKind.Tether;
public override void OnEnter()
 {
  base.OnEnter();Begin(.18f);
  if(NetworkServer.active&&chains)
   {
    // Checks again the conditions the hold used, plus the deadline. For example, a target 18m away
    // with a clear line, still before TetherUntil, takes 350%; at 21m it takes nothing.
    var a=chains.TetherTarget;if(a&&a.alive&&Time.fixedTime<=chains.TetherUntil&&Vector3.Distance(characterBody.corePosition,a.body.corePosition)<=20f&&CombatUtility.Clear(characterBody.aimOrigin,a.body.corePosition))CombatUtility.Deal(characterBody,a,3.5f,.5f,a.body.corePosition,Vector3.zero);
    // The tether fields are cleared whether or not the hit landed, so a later release finds no
    // stale target.
    chains.TetherTarget=null;chains.TetherUntil=0;chains.TetherCleanupPending=false;
   }
 }
/// <summary>
/// The 0.18s from Begin is the only thing that holds this state before it returns to main.
/// </summary>
public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=Duration)outer.SetNextStateToMain();}
}
}

namespace Zenlelin.Asterius
{
/// <summary>
/// Sends two chains from either side of the aim origin, converging on a point 20m ahead. They
/// advance a little each tick until each hits an enemy, hits terrain or reaches 25m. If both strike
/// the same enemy, a bonus hit follows.
/// </summary>
public sealed class CrossedVerdict : AsteriusActionState
{
/// <summary>
/// done flags end each chain's travel; accepted flags record whether its damage call succeeded;
/// combined makes the bonus check run once.
/// </summary>
bool fired,doneA,doneB,combined,acceptedA,acceptedB;
/// <summary>
/// a and b are the chains' current tips, dirA and dirB their fixed directions, and flown is the
/// distance both have covered so far.
/// </summary>
HealthComponent first,second;Vector3 a,b,dirA,dirB;float flown;
public override AsteriusActionKind ActionKind=>AsteriusActionKind.Crossed;
public override void OnEnter(){base.OnEnter();Begin(1.35f);}
public override void FixedUpdate()
 {
  base.FixedUpdate();
  // Same attack-speed-scaled windup as the tether, here 0.28s at attack speed 1.
  if(NetworkServer.active&&!fired&&fixedAge>=.28f/Mathf.Max(.1f,attackSpeedStat))
   {
    // right lies flat and sideways to the aim. With a 20m aim point and origins 0.55m either side,
    // each chain angles about 1.6 degrees inward.
    fired=true;var r=GetAimRay();var right=Vector3.Cross(Vector3.up,r.direction).normalized;var target=r.origin+r.direction*20f;
    a=r.origin-right*.55f;b=r.origin+right*.55f;dirA=(target-a).normalized;dirB=(target-b).normalized;
    // A chain whose start point is blocked from the aim origin never flies: it is marked done at
    // the origin and so cannot count as accepted.
    if(!CombatUtility.Clear(r.origin,a)){doneA=true;a=r.origin;}if(!CombatUtility.Clear(r.origin,b)){doneB=true;b=r.origin;}
   }
  if(NetworkServer.active&&fired&&(!doneA||!doneB))
   {
    // Both chains share one travel budget. At a 0.02s fixed step a step is 1m, so 25m takes 25
    // ticks, and the last step is cut to what is left of 25m.
    var step=Mathf.Min(25f-flown,50f*Time.fixedDeltaTime);flown+=step;
    // A stop point more than 0.005m short of the full step, with no enemy found, is taken as
    // terrain. first keeps being overwritten until the chain finishes, so it ends as the enemy it
    // struck, if any.
    if(!doneA){first=CombatUtility.FirstOnRay(characterBody,a,dirA,step,.6f,out var p);bool h=Vector3.Distance(a,p)<step-.005f;a=p;if(first||h||flown>=25f){doneA=true;acceptedA=first&&CombatUtility.Deal(characterBody,first,2.5f,1f,a,Vector3.zero);}}
    if(!doneB){second=CombatUtility.FirstOnRay(characterBody,b,dirB,step,.6f,out var p);bool h=Vector3.Distance(b,p)<step-.005f;b=p;if(second||h||flown>=25f){doneB=true;acceptedB=second&&CombatUtility.Deal(characterBody,second,2.5f,1f,b,Vector3.zero);}}
   }
  // The bonus 200% hit needs both damage calls accepted and the same HealthComponent. Two chains
  // on different enemies, or one refused hit, give no bonus.
  if(NetworkServer.active&&doneA&&doneB&&!combined){combined=true;if(acceptedA&&acceptedB&&first==second)CombatUtility.Deal(characterBody,first,2f,.5f,first.body.corePosition,Vector3.zero);}
  // Both chain tips are pushed to the visuals each tick until 80% of the state's progress, after
  // which they stop updating.
  if(NetworkServer.active&&chains&&fired&&Progress<.8f){chains.Set(false,a,chainToken);chains.Set(true,b,chainToken);}
  if(isAuthority&&fixedAge>=Duration)outer.SetNextStateToMain();
 }
}
}

namespace Zenlelin.Asterius
{
/// <summary>
/// Holds the built body and survivor, and the helpers that make skills and skill families; Build
/// must run once before the content is used.
/// </summary>
internal static class Content
{
internal static GameObject Body;internal static SurvivorDef Survivor;
/// <summary>
/// Blocks until the Addressables load completes and throws on a missing asset, so a bad address
/// stops Build instead of leaving null references.
/// </summary>
internal static T Load<T>(string address)where T:UnityEngine.Object{var v=Addressables.LoadAssetAsync<T>(address).WaitForCompletion();if(!v)throw new InvalidOperationException("Missing Asterius asset: "+address);return v;}
internal static void Build()
 {
  var template=Load<GameObject>("RoR2/Base/Merc/MercBody.prefab");
  Body=PrefabAPI.InstantiateClone(template,"ZenlelinAsteriusBody",true);
  // Removing the expansion requirement and every inherited GenericSkill leaves only the skill
  // slots that Assign adds below.
  var requirement=Body.GetComponent<ExpansionRequirementComponent>();if(requirement)UnityEngine.Object.DestroyImmediate(requirement);
  var skills=Body.GetComponents<GenericSkill>();foreach(var skill in skills)UnityEngine.Object.DestroyImmediate(skill);
  var body=Body.GetComponent<CharacterBody>();body.baseNameToken="ZENLELIN_ASTERIUS_NAME";body.subtitleNameToken="ZENLELIN_ASTERIUS_SUBTITLE";body.bodyColor=new Color(.9f,.22f,.06f);body.dontCull=true;body.skinIndex=0;
  body.baseMaxHealth=180;body.levelMaxHealth=54;body.baseRegen=1.5f;body.levelRegen=.3f;body.baseDamage=12;body.levelDamage=2.4f;body.baseArmor=20;body.levelArmor=0;body.baseMoveSpeed=7f;body.baseJumpCount=1;
  // The kinematic motor keeps its own capsule data, so it is given the resized collider and its
  // dimensions again.
  var capsule=Body.GetComponent<CapsuleCollider>();if(capsule){capsule.radius=.65f;capsule.height=2.5f;capsule.center=new Vector3(capsule.center.x,0,capsule.center.z);var m=Body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();if(m){m.Capsule=capsule;m.SetCapsuleDimensions(capsule.radius,capsule.height,capsule.center.y);}}
  // Only the machine named "Body" keeps a real main state; all other machines start and rest in
  // Idle.
  foreach(var machine in Body.GetComponents<EntityStateMachine>()){if(machine.customName=="Body")machine.mainStateType=new SerializableEntityStateType(typeof(GenericCharacterMain));else machine.initialStateType=machine.mainStateType=new SerializableEntityStateType(typeof(Idle));}
  // Progression.Build has to come before Assign and the skin setup, which call Progression.For;
  // FocusIndicator later uses CombatContent's effect material.
  Body.AddComponent<AsteriusProgress>();CombatContent.Build();Body.AddComponent<FocusIndicator>();Progression.Build();
  var locator=Body.GetComponent<SkillLocator>();
  var bladeA=Skill<BoundBlades>("Bound Blades","Hold to alternate a sword cut and axe cut for <style=cIsDamage>220% / 260% damage</style> every <style=cIsUtility>0.7s</style>, accelerated by attack speed. Repeated hits on one enemy build Fury.",0,false,"primary");
  var bladeB=Skill<RendingRhythm>("Rending Rhythm","Hold for narrow <style=cIsDamage>150% damage</style> cuts every <style=cIsUtility>0.45s</style>, accelerated by attack speed. At ten Fury, every third strike deals <style=cIsDamage>250%</style> instead.",0,false,"rhythm");
  // The three primaries get the lowest interrupt priority, so any other skill may cut them off.
  var bladeC=Skill<Chainwheel>("Chainwheel","Swing a chained weapon through an <style=cIsUtility>9.6m forward arc</style> for <style=cIsDamage>300% damage</style>. Hold to repeat every 1s, accelerated by attack speed. Move slower during the windup. One Fury gain per strike.",0,false,"chainwheel");foreach(var skill in new[]{bladeA,bladeB,bladeC})skill.interruptPriority=InterruptPriority.Any;
  locator.primary=Assign("Primary",bladeA,bladeB,bladeC);
  var sentence=Skill<SentenceOfIron>("Sentence of Iron","Cast a chained axe up to <style=cIsUtility>25m</style> for <style=cIsDamage>200% damage</style>, reel in a movable enemy and slam for <style=cIsDamage>400% damage</style> in 4m. Bosses take both impacts without being moved. Terrain blocks the pull.",9,true,"secondary");
  // The tether's cooldown starts when the skill's state ends, not when it is cast.
  var tether=Skill<CrucibleTether>("Crucible Tether","Embed a chain for <style=cIsDamage>250% damage</style>, slowing a susceptible enemy by 50% for up to 4s while within 20m and visible. Press again for a <style=cIsDamage>350% impact</style>. Bosses ignore the slow.",12,true,"tether");tether.beginSkillCooldownOnSkillEnd=true;
  var verdict=Skill<CrossedVerdict>("Crossed Verdict","Cast both weapons on converging chains for <style=cIsDamage>250% damage each</style>. If both strike the same enemy, follow with a <style=cIsDamage>200% impact</style>.",10,true,"verdict");
  locator.secondary=Assign("Secondary",sentence,tether,verdict);
  var bull=Skill<BullRush>("Bull Rush","Rush up to <style=cIsUtility>16m</style>, dealing <style=cIsDamage>350% damage</style> once per enemy, pushing ordinary enemies and gaining <style=cIsUtility>60 armor</style> during the rush. Stops at walls and ledges.",7,true,"utility");
  var earth=Skill<Earthbreaker>("Earthbreaker","Leap up to <style=cIsUtility>12m</style> in your movement direction, landing with a <style=cIsDamage>500% damage</style> shockwave in 6m. Terrain blocks travel. Deals damage on a real landing.",9,true,"earthbreaker");
  // The movement skills run on the Body machine at PrioritySkill instead of the Weapon default
  // from Skill, so they replace the body's main state.
  var anchor=Skill<IronAnchor>("Iron Anchor","Grapple terrain and pull yourself up to <style=cIsUtility>20m</style>. Stops before walls. No enemy damage. Holds <style=cIsUtility>2 charges</style>.",8,true,"anchor");anchor.baseMaxStock=2;foreach(var skill in new[]{bull,earth,anchor}){skill.activationStateMachineName="Body";skill.interruptPriority=InterruptPriority.PrioritySkill;}
  locator.utility=Assign("Utility",bull,earth,anchor);
  var heart=Skill<HeartOfFurnace>("Heart of the Furnace","For <style=cIsUtility>6s</style>, burn visible enemies within <style=cIsUtility>10m</style> for <style=cIsDamage>50% damage every 0.25s</style>. You can keep attacking and moving. Fire does not build Fury.",20,true,"special");
  var pyre=Skill<PyreOfLabyrinth>("Pyre of the Labyrinth","Create a stationary <style=cIsUtility>12m fire zone for 8s</style>, dealing <style=cIsDamage>75% damage every 0.5s</style>. One zone per caster. Terrain blocks damage; fire does not build Fury.",24,true,"pyre");
  var chains=Skill<BreakChains>("Break the Chains","Gain five Fury, up to ten. For <style=cIsUtility>7s</style>, Fury survives timeouts and target changes. Primary strikes cause a <style=cIsDamage>100% fire burst</style> in 3m, once per strike. Bursts cannot trigger themselves.",24,true,"breakchains");
  locator.special=Assign("Special",heart,pyre,chains);locator.passiveSkill=new SkillLocator.PassiveSkill{enabled=true,skillNameToken="ZENLELIN_ASTERIUS_PASSIVE",skillDescriptionToken="ZENLELIN_ASTERIUS_PASSIVE_DESC",icon=SkillIcons.Load("passive")};
  LanguageAPI.Add("ZENLELIN_ASTERIUS_PASSIVE","Blood Feud");LanguageAPI.Add("ZENLELIN_ASTERIUS_PASSIVE_DESC","Repeated primary hits on the same enemy grant <style=cIsDamage>6% attack speed</style> per Fury, up to ten. Fury expires after 4s without a focused hit; changing targets resets it. Killing the focus gives 3s to carry Fury to the next enemy. One gain per strike; fire and item effects do not build Fury.");
  body.portraitIcon=SkillIcons.Load("portrait").texture;
  // The Ashen skin is added to the gameplay model, and BuildDisplay adds it again to the display
  // clone; both are locked behind the same unlockable.
  var model=((Component)Body.GetComponent<ModelLocator>().modelTransform).gameObject;AsteriusModel.Apply(model);AsteriusPose.Attach(model);AsteriusModel.AddAshenSkin(model).unlockableDef=Progression.For("AshenSovereign");
  ContentAddition.AddBody(Body);
  // displayPrefab must be set before BuildDisplay, which reads it through Survivor.
  Survivor=ScriptableObject.CreateInstance<SurvivorDef>();Survivor.name="ZenlelinAsterius";Survivor.bodyPrefab=Body;Survivor.displayPrefab=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercDisplay.prefab"),"ZenlelinAsteriusDisplay",false);BuildDisplay();
  Survivor.primaryColor=body.bodyColor;Survivor.displayNameToken=body.baseNameToken;Survivor.descriptionToken="ZENLELIN_ASTERIUS_DESCRIPTION";Survivor.outroFlavorToken="ZENLELIN_ASTERIUS_OUTRO";Survivor.mainEndingEscapeFailureFlavorToken="ZENLELIN_ASTERIUS_FAILURE";Survivor.desiredSortPosition=22;Survivor.hidden=false;
  ContentAddition.AddSurvivorDef(Survivor);
  LanguageAPI.Add(body.baseNameToken,"Asterius");LanguageAPI.Add(body.subtitleNameToken,"The Furnace-Bound");LanguageAPI.Add(Survivor.descriptionToken,"<style=cIsUtility>Asterius</style> binds one enemy to a losing contest. Keep striking to build Fury, drag prey into reach, and charge through the rest. When the hunt closes around him, the furnace opens.\n\nBy Zenlelin.");
  LanguageAPI.Add(Survivor.outroFlavorToken,"...and so he left, with no one holding the other end.");LanguageAPI.Add(Survivor.mainEndingEscapeFailureFlavorToken,"...and so he vanished, leaving the chains still warm.");
  LanguageAPI.Add("ZENLELIN_ASTERIUS_NAME_LORE","The arena master counted links, not prisoners. Each chain ended in a weapon, and each weapon bought another day.\n\nWhen the furnace under the arena went dark, they sent Asterius below to light it. He returned carrying the fire.\n\nThe gates fell first. Then the stands. He left the chains intact.\n\nSomeone asked why he still carried them. He turned the handles in his palms and answered, very quietly: \"They remember the way back.\"");
 }
/// <summary>
/// Replaces the cloned MercDisplay model with a copy of this body's model. The copy is stripped to
/// visuals and pose, then given a skin list of a base skin plus the Ashen skin.
/// </summary>
static void BuildDisplay()
 {
  Survivor.displayPrefab.transform.localScale=Vector3.one;
  // Destroys the template's own model child first, so the selection screen shows only the copy.
  UnityEngine.Object.DestroyImmediate(Survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject);
  var model=PrefabAPI.InstantiateClone(Body.GetComponent<ModelLocator>().modelTransform.gameObject,"AsteriusSelectionModel",false);
  model.transform.SetParent(Survivor.displayPrefab.transform,false);model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;model.transform.localScale=Vector3.one*1.2f;
  var character=model.GetComponent<CharacterModel>();character.body=null;
  // Keeps only model, skin, locator, pose, identity, retarget and animation-event behaviours;
  // every other script, such as gameplay or physics logic, is destroyed on the display copy.
  foreach(var component in model.GetComponentsInChildren<MonoBehaviour>(true)) if(!(component is CharacterModel||component is ModelSkinController||component is ChildLocator||component is AsteriusModelIdentity||component is AsteriusPose||component is Zenlelin.Pantheon.LegacyRetargetBinding||component.GetType().Name=="AnimationEvents"))UnityEngine.Object.DestroyImmediate(component);
  foreach(var collider in model.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(collider);
  foreach(var joint in model.GetComponentsInChildren<Joint>(true))UnityEngine.Object.DestroyImmediate(joint);
  foreach(var body in model.GetComponentsInChildren<Rigidbody>(true))UnityEngine.Object.DestroyImmediate(body);
  foreach(var light in model.GetComponentsInChildren<Light>(true))light.enabled=false;
  // Flags the pose component as belonging to the display copy, not to a live body.
  model.GetComponent<AsteriusPose>().IsDisplay=true;
  // The base display skin uses the model's current renderers and each skinned renderer's current
  // mesh, so choosing it restores the default look.
  var skin=R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo{Name="ZenlelinAsteriusDisplaySkin",NameToken="ZENLELIN_ASTERIUS_SKIN",RootObject=model,Icon=SkillIcons.Load("primary"),BaseSkins=Array.Empty<SkinDef>(),RendererInfos=character.baseRendererInfos,MeshReplacements=character.baseRendererInfos.Where(r=>r.renderer is SkinnedMeshRenderer).Select(r=>new SkinDefParams.MeshReplacement{renderer=r.renderer,mesh=((SkinnedMeshRenderer)r.renderer).sharedMesh}).ToArray(),GameObjectActivations=Array.Empty<SkinDefParams.GameObjectActivation>(),ProjectileGhostReplacements=Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),MinionSkinReplacements=Array.Empty<SkinDefParams.MinionSkinReplacement>()});
  model.GetComponent<ModelSkinController>().skins=new[]{skin};AsteriusModel.AddAshenSkin(model).unlockableDef=Progression.For("AshenSovereign");
 }
/// <summary>
/// Makes and registers a SkillDef named after the state type. For CrucibleTether the tokens are
/// ZENLELIN_ASTERIUS_CRUCIBLETETHER and the same with _DESC. The defaults are one stock, the Weapon
/// machine and Skill priority, which callers may change afterwards; press maps to mustKeyPress.
/// </summary>
static SkillDef Skill<T>(string title,string description,float cooldown,bool press,string icon)where T:EntityState
 {
  var name=typeof(T).Name;var definition=ScriptableObject.CreateInstance<SkillDef>();definition.name=definition.skillName="ZenlelinAsterius"+name;definition.skillNameToken="ZENLELIN_ASTERIUS_"+name.ToUpperInvariant();definition.skillDescriptionToken=definition.skillNameToken+"_DESC";LanguageAPI.Add(definition.skillNameToken,title);LanguageAPI.Add(definition.skillDescriptionToken,description);definition.activationState=new SerializableEntityStateType(typeof(T));definition.activationStateMachineName="Weapon";definition.interruptPriority=InterruptPriority.Skill;definition.baseRechargeInterval=cooldown;definition.baseMaxStock=definition.rechargeStock=definition.requiredStock=definition.stockToConsume=1;definition.fullRestockOnAssign=true;definition.resetCooldownTimerOnUse=true;definition.cancelSprintingOnActivation=true;definition.isCombatSkill=true;definition.mustKeyPress=press;definition.icon=SkillIcons.Load(icon);ContentAddition.AddSkillDef(definition);return definition;
 }
/// <summary>
/// Points at GenericSkill's private _skillFamily field, which Assign writes by reflection.
/// </summary>
static readonly System.Reflection.FieldInfo FamilyField=typeof(GenericSkill).GetField("_skillFamily",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
static GenericSkill Assign(string slot,params SkillDef[] definitions)
 {
  // The first variant is never locked. Later ones need the unlockable named after their state
  // type, but only while RequireAchievements is on. The new GenericSkill takes the slot name as
  // its skillName.
  var family=ScriptableObject.CreateInstance<SkillFamily>();family.name="ZenlelinAsterius"+slot+"Family";family.variants=definitions.Select((d,i)=>new SkillFamily.Variant{skillDef=d,unlockableDef=i>0&&Plugin.RequireAchievements.Value?Progression.For(d.activationState.stateType.Name):null,viewableNode=new ViewablesCatalog.Node(d.skillNameToken,false)}).ToArray();ContentAddition.AddSkillFamily(family);var skill=Body.AddComponent<GenericSkill>();skill.skillName=slot;FamilyField.SetValue(skill,family);return skill;
 }
}

/// <summary>
/// Draws a small orange ring above the current Fury focus, only for the local player who owns this
/// body, and only while that focus is alive and in line of sight.
/// </summary>
internal sealed class FocusIndicator : MonoBehaviour
{
CharacterBody body;FuryController fury;LineRenderer ring;GameObject visual;
/// <summary>
/// The material is static and shared by every indicator; the local-owner result is rechecked at
/// most every 0.5s.
/// </summary>
static Material material;float nextOwnerCheck;bool localOwner;
void Awake(){body=GetComponent<CharacterBody>();fury=GetComponent<FuryController>();}
void LateUpdate()
 {
  // Uses unscaled time so the ownership check keeps its 0.5s pace under time scaling.
  if(Time.unscaledTime>=nextOwnerCheck){nextOwnerCheck=Time.unscaledTime+.5f;localOwner=RoR2.LocalUserManager.readOnlyLocalUsersList.Any(u=>u.cachedBody==body);}
  // The marker hides when any condition fails, including terrain on the world layer between aim
  // origin and target; trigger colliders are ignored.
  var target=fury?fury.Focus:null;var targetBody=target?target.body:null;bool visible=localOwner&&body&&body.healthComponent&&body.healthComponent.alive&&fury.Active&&target&&target.alive&&targetBody&&!Physics.Linecast(body.aimOrigin,targetBody.corePosition,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);if(!visible){if(visual)visual.SetActive(false);return;}
  // The ring object is made the first time it is needed and is not parented, so it is positioned
  // by hand each frame.
  if(!visual){if(!material)material=CombatContent.EffectMaterial;visual=new GameObject("AsteriusLocalFeudMark");ring=visual.AddComponent<LineRenderer>();ring.useWorldSpace=false;ring.positionCount=25;ring.startWidth=ring.endWidth=.035f;ring.sharedMaterial=material;ring.generateLightingData=true;ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;ring.receiveShadows=false;ring.startColor=ring.endColor=new Color(1,.36f,.08f);}
  visual.SetActive(true);visual.transform.position=targetBody.corePosition+Vector3.up*.45f;
  // Spacing 25 points over 24 segments makes the last point equal the first, closing the 0.28m
  // circle.
  for(int i=0;i<25;i++){float angle=i*Mathf.PI*2f/24f;ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*.28f,0,Mathf.Sin(angle)*.28f));}
 }
/// <summary>
/// The ring is not a child, so it is hidden here when the indicator turns off.
/// </summary>
void OnDisable(){if(visual)visual.SetActive(false);}
/// <summary>
/// The ring is a separate root object and would outlive the body without this destroy.
/// </summary>
void OnDestroy(){if(visual)Destroy(visual);}
}
}
