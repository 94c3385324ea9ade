/*
 * Steers a soldier minion's AI on the server. It binds to the owner's LegionRoster and moves a
 * formation anchor, parented to the owner, that the AI follows as its leader. Every 0.2 s it picks
 * an enemy from the roster command, drops targets that are invalid or out of range, and measures
 * progress toward the goal. A stalled target is blocked for six seconds and replaced by an
 * alternative, or the soldier is teleported back to its formation point. The separation nudge is
 * applied on every physics step.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Meltatix { [DefaultExecutionOrder(500)] public sealed class SoldierOrders:MonoBehaviour { private CharacterMaster master;private BaseAI ai;private LegionRoster roster;private Transform formation;private CharacterBody lastBody,blockedTarget;
private float checkTimer,blockedUntil,recoveringUntil,stuckTime,lastCue,nextAnchorRefresh,noProgressSince,bestDistance;private Vector3 lastPosition,separation,lastOwnerPosition,lastOwnerForward,progressAnchor;private GameObject progressGoal;
private AISkillDriver approach;
public int RecoveryCount{get;private set;}
public int BlockedTargetCount{get;private set;}
public float StalledSeconds=>stuckTime;
public bool IsRecovering=>Time.fixedTime<recoveringUntil;
public int FormationSlot{get;private set;}
public Vector3 FormationPosition=>formation?formation.position:Vector3.zero;
/// <summary>
/// If several drivers share the custom name, the last one found is used.
/// </summary>
private void Awake(){master=GetComponent<CharacterMaster>();ai=GetComponent<BaseAI>();foreach(var driver in GetComponents<AISkillDriver>())if(driver.customName=="Close to spear range")approach=driver; }
/// <summary>
/// A null roster is ignored. The anchor transform is created only once. Offsetting the first check
/// by slot × 0.017 s staggers soldiers, so slot 9 first checks after 0.153 s.
/// </summary>
internal void Bind(LegionRoster ownerRoster,int formationSlot){if(!ownerRoster)return;roster=ownerRoster;FormationSlot=formationSlot;if(!formation){formation=new GameObject("MeltatixFormationSlot"+FormationSlot).transform;formation.SetParent(roster.Owner.transform,false);}UpdateAnchor();checkTimer=FormationSlot*.017f;}
private void UpdateAnchor(){
// The formation point is recomputed only when the owner's feet move more than 0.2 m (squared
// 0.04), the owner turns more than about 8° (dot below 0.99), or a second has passed. A failed
// TryFormationPoint leaves the anchor where it was.
if(!formation||!roster||!roster.Owner)return;var foot=roster.Owner.footPosition;var face=roster.Owner.characterDirection?roster.Owner.characterDirection.forward:roster.Owner.transform.forward;if((foot-lastOwnerPosition).sqrMagnitude>.04f||Vector3.Dot(face,lastOwnerForward)<.99f||Time.fixedTime>=nextAnchorRefresh){Vector3 point;if(roster.TryFormationPoint(FormationSlot,out point))formation.position=point;lastOwnerPosition=foot;lastOwnerForward=face;nextAnchorRefresh=Time.fixedTime+1;}if(approach)approach.maxDistance=LegionTuning.FocusRange.Value;ai.leader.gameObject=formation.gameObject;ai.leader.Update();if(ai.localNavigator!=null)ai.localNavigator.allowWalkOffCliff=false;
}
private void FixedUpdate(){
if(!NetworkServer.active||!master||!ai)return;
var body=master.GetBody();if(!body||!body.healthComponent.alive)return;
// Binding waits until the owner's body exists. The slot is the network id modulo 10, so id 23 gets
// slot 3.
if(!roster){var ownerMaster=master.minionOwnership?master.minionOwnership.ownerMaster:null;var ownerBody=ownerMaster?ownerMaster.GetBody():null;if(ownerBody)Bind(ownerBody.GetComponent<LegionRoster>(),(int)(master.netId.Value%10));if(!roster)return;}
if(!roster.Owner||!roster.Owner.healthComponent.alive)return;
// On a new body, stall tracking restarts and the soldier component receives the roster, so its
// thrusts can report hits.
if(body!=lastBody){lastBody=body;lastPosition=body.footPosition;stuckTime=0;var soldier=body.GetComponent<MeltatixSoldier>();if(soldier)soldier.Roster=roster;}
// The nudge is added only while the AI is already moving and is clamped to unit length.
if(separation.sqrMagnitude>.001f&&body.inputBank.moveVector.sqrMagnitude>.01f)body.inputBank.moveVector=Vector3.ClampMagnitude(body.inputBank.moveVector+separation,1);
checkTimer-=Time.fixedDeltaTime;if(checkTimer>0)return;checkTimer=.2f;
var owner=roster.Owner;UpdateAnchor();
// The separation push is dropped when a step that way would hit a wall or leave solid ground.
separation=roster.Separation(body);if(separation.sqrMagnitude>.001f&&!SafeStep(body,separation.normalized))separation=Vector3.zero;
var leash=LegionTuning.LeashDistance.Value;if((owner.footPosition-body.footPosition).sqrMagnitude>leash*leash){RecoverToFormation(false);return;}
// While recovering or regrouping, the enemy is cleared and progress is reset, so this time never
// counts as a stall.
if(IsRecovering||roster.IsRegrouping){ai.currentEnemy.Reset();stuckTime=0;progressGoal=null;lastPosition=body.footPosition;return;}
var candidate=roster.CommandTarget;if(candidate==blockedTarget&&Time.fixedTime<blockedUntil)candidate=null;if(IsEnemy(body,candidate))SetEnemy(candidate);
// Targets further than FocusRange from the owner's core are dropped, as are targets that are no
// longer enemies or are still blocked.
var target=ai.currentEnemy.characterBody;var focus=LegionTuning.FocusRange.Value;if(target&&(!IsEnemy(body,target)||(target.corePosition-owner.corePosition).sqrMagnitude>focus*focus||(target==blockedTarget&&Time.fixedTime<blockedUntil))){ai.currentEnemy.Reset();target=null;}
var distance=target?Vector3.Distance(body.footPosition,target.footPosition):Vector3.Distance(body.footPosition,formation.position);
var engaged=target?distance<=2.8f+target.radius&&ClearLine(body,target):distance<=3f;
// Progress means a new goal, closing more than 0.35 m on the best distance, or moving 3 m
// horizontally (squared 9) from the anchor point.
var goal=target?target.gameObject:formation.gameObject;var goalChanged=goal!=progressGoal;var gainedGround=distance<bestDistance-.35f;var left=Vector3.ProjectOnPlane(body.footPosition-progressAnchor,Vector3.up).sqrMagnitude>=9f;
if(engaged||goalChanged||gainedGround||left){noProgressSince=Time.fixedTime;bestDistance=distance;progressAnchor=body.footPosition;progressGoal=goal;stuckTime=0;}else stuckTime=Time.fixedTime-noProgressSince;
lastPosition=body.footPosition;
// The target is passed as the exclusion even when none is held this time, in which case the
// previously blocked one is excluded.
if(stuckTime>=LegionTuning.StuckSeconds.Value){
if(target){blockedTarget=target;blockedUntil=Time.fixedTime+6;BlockedTargetCount++;}
var alternative=roster.FindAlternativeTarget(body,blockedTarget);ai.currentEnemy.Reset();stuckTime=0;progressGoal=null;
if(alternative){SetEnemy(alternative);return;}RecoverToFormation(false);}
}
/// <summary>
/// Setting attention to its full duration makes the AI commit to this enemy.
/// </summary>
private void SetEnemy(CharacterBody target){ai.currentEnemy.gameObject=target.gameObject;ai.currentEnemy.Update();ai.enemyAttention=ai.enemyAttentionDuration;}
/// <summary>
/// Returns false off the server, when unbound, when the body is dead, or when no formation point is
/// available. A 1.5 s recovery window follows an explicit order, 2 s otherwise, and targeting
/// pauses during that window.
/// </summary>
public bool RecoverToFormation(bool explicitOrder){
if(!NetworkServer.active||!roster||!master)return false;var body=master.GetBody();Vector3 point;if(!body||!body.healthComponent.alive||!roster.TryFormationPoint(FormationSlot,out point))return false;
// The formation point is at foot level, so the body's transform-to-feet offset is added to land
// the feet on it.
TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs{body=body,targetPosition=point+(body.transform.position-body.footPosition),teleportMinions=false,forceOutOfVehicle=true,resetStateMachines=false});
if(body.characterMotor)body.characterMotor.velocity=Vector3.zero;RecoveryCount++;recoveringUntil=Time.fixedTime+(explicitOrder?1.5f:2);stuckTime=0;progressGoal=null;lastPosition=point;separation=Vector3.zero;ai.currentEnemy.Reset();UpdateAnchor();
// The effect is limited to once per half second.
if(Time.fixedTime>=lastCue+.5f){lastCue=Time.fixedTime;if(CombatContent.SwordHit)EffectManager.SpawnEffect(CombatContent.SwordHit,new EffectData{origin=body.corePosition,scale=.3f},true);}
return true;
}
/// <summary>
/// A 0.2 m sphere cast from 0.5 m above the feet must meet no world geometry within 0.7 m. A ray
/// from 0.7 m ahead and 0.6 m up must find world ground within 1.4 m, which means no more than 0.8
/// m below the feet.
/// </summary>
private static bool SafeStep(CharacterBody body,Vector3 direction)=>!Physics.SphereCast(body.footPosition+Vector3.up*.5f,.2f,direction,out _,.7f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&Physics.Raycast(body.footPosition+direction*.7f+Vector3.up*.6f,Vector3.down,1.4f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
private void OnDestroy(){if(formation)Destroy(formation.gameObject);}
/// <summary>
/// Neutral-team bodies never count as enemies.
/// </summary>
internal static bool IsEnemy(CharacterBody source,CharacterBody target){return source&&target&&target.healthComponent&&target.healthComponent.alive&&source.teamComponent&&target.teamComponent&&source.teamComponent.teamIndex!=target.teamComponent.teamIndex&&target.teamComponent.teamIndex!=TeamIndex.Neutral;}
internal static bool ClearLine(CharacterBody source,CharacterBody target){var from=source.corePosition;var offset=target.corePosition-from;return !Physics.Raycast(from,offset.normalized,offset.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);}
} }
