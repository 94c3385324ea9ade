/*
 * One spear thrust by a soldier, run as an entity state. Its length and strike moment come from a
 * hash of the network id and thrust count, unless received over the network. At the strike moment
 * the first hitbox is moved in front of the soldier. The server fires a single-target overlap
 * attack, and hits are counted on the soldier and its roster. The authority returns to the main
 * state when the thrust's time is up.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Meltatix { public sealed class SoldierThrust:BaseSkillState { private OverlapAttack attack;private bool struck,receivedTiming;
private MeltatixSoldier soldier;
public float Duration{get;private set;}
public float StrikeFraction{get;private set;}
public float NormalizedAge=>Duration>0?Mathf.Clamp01(fixedAge/Duration):0;
/// <summary>
/// offset = hash mod 1024 / 1023, which lies in 0..1. With interval 1 and variance 0.2, Duration
/// ranges from 0.8 to 1.2 s, divided by attack speed (at least 0.1). The strike lands between 31%
/// and 40% of the way through.
/// </summary>
public override void OnEnter(){base.OnEnter();soldier=GetComponent<MeltatixSoldier>();if(soldier)soldier.ThrustsStarted++;if(!receivedTiming){var offset=(float)((characterBody.netId.Value*1103515245u+(uint)(soldier?soldier.ThrustsStarted:1)*12345)%1024)/1023;Duration=LegionTuning.AttackInterval.Value*(1+(offset*2-1)*LegionTuning.TimingVariance.Value)/Mathf.Max(.1f,attackSpeedStat);StrikeFraction=.31f+offset*.09f;}StartAimMode(Duration,false);var group=soldier?soldier.Spear:null;if(!group)group=gameObject.GetComponents<HitBoxGroup>().FirstOrDefault(g=>g.groupName=="MeltatixSpear");attack=new OverlapAttack{attacker=gameObject,inflictor=gameObject,teamIndex=GetTeam(),hitBoxGroup=group,damage=damageStat,isCrit=RollCrit(),procCoefficient=LegionTuning.ProcCoefficient.Value,damageType=DamageType.Generic,maximumOverlapTargets=1,pushAwayForce=15,hitEffectPrefab=CombatContent.SwordHit,filterCallback=hit=>hit.healthComponent&&SoldierOrders.IsEnemy(characterBody,hit.healthComponent.body)&&SoldierOrders.ClearLine(characterBody,hit.healthComponent.body)};}
public override void FixedUpdate(){base.FixedUpdate();
if(!struck&&fixedAge>=Duration*StrikeFraction){struck=true;LegionAudio.Attack(gameObject);if(attack.hitBoxGroup&&attack.hitBoxGroup.hitBoxes.Length>0){var lunge=Vector3.ProjectOnPlane(inputBank.aimDirection,Vector3.up).normalized;if(lunge.sqrMagnitude<.01f)lunge=transform.forward;var hitbox=attack.hitBoxGroup.hitBoxes[0].transform;hitbox.position=characterBody.footPosition+Vector3.up*.55f+lunge*1.4f;hitbox.rotation=Util.QuaternionSafeLookRotation(lunge);}if(NetworkServer.active&&attack.hitBoxGroup&&attack.Fire()&&soldier){soldier.ThrustsHit++;if(soldier.Roster)soldier.Roster.RecordSpearHit();}}
if(isAuthority&&fixedAge>=Duration)outer.SetNextStateToMain();}
public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Duration);writer.Write(StrikeFraction);}
/// <summary>
/// When this runs before OnEnter, receivedTiming makes OnEnter keep the sender's timing.
/// </summary>
public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Duration=reader.ReadSingle();StrikeFraction=reader.ReadSingle();receivedTiming=true;}
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
} }
