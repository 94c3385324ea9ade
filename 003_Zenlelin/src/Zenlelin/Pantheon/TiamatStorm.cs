/*
 * Runs a server-side area storm around a body. Begin checks the caster, seeds a random generator,
 * samples flat ground sites with headroom, and freezes and bleeds nearby enemies. FixedUpdate then
 * advances a clock, schedules a hazard every EventInterval seconds until three seconds before
 * Duration, and moves each hazard through warning, impact, optional ticking damage and removal.
 * Events rotate lightning, meteor and tornado, and alternate between a spot near a visible enemy
 * and the sampled site farthest from the owner and earlier picks. A static counter caps live
 * hazards across all storms, and Cancel returns this storm's share of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
namespace Zenlelin.Pantheon{public sealed class TiamatStorm:MonoBehaviour{internal const float Duration=12f,Cooldown=60f,InitialRadius=10f,Warning=1f,EventInterval=.37f;internal const int MaxGlobalHazards=12,MaxSites=48,MaxSampleAttempts=96,MaxEvents=24;const float MeteorFallTime=.35f;internal static int GlobalActiveHazards{get;private set;}
internal int Seed{get;private set;}internal int LightningEvents{get;private set;}internal int MeteorEvents{get;private set;}internal int TornadoEvents{get;private set;}internal int SiteCount=> sites.Count;internal int ActiveHazards=> hazards.Count;internal int EventsScheduled{get;private set;}internal int NearbyEvents{get;private set;}
internal readonly List<Vector3> SampledSites=new List<Vector3>();
readonly List<Site> sites=new List<Site>();
readonly List<Hazard> hazards=new List<Hazard>();
readonly List<Vector3> stageEventSites=new List<Vector3>();
internal IReadOnlyList<Vector3> StageEventSites=>stageEventSites;
/// <summary>
/// age counts seconds since Begin and is the clock that all hazard times use; nextEvent is the age
/// of the next scheduling slot; stageId lets FixedUpdate detect a stage change.
/// </summary>
CharacterBody owner;PantheonCombatController controller;System.Random random;float age,nextEvent;int stageId;bool active;
internal int InitialVictims{get;private set;}internal int FreezeApplications{get;private set;}internal int BleedApplications{get;private set;}
/// <summary>
/// A second call on an active storm does nothing; a failed check removes the component instead of
/// leaving it idle.
/// </summary>
internal void Begin(CharacterBody body){if(active)return;if(!NetworkServer.active||!TiamatAuthority.AllowsArmageddon(body)||!body.healthComponent||!body.healthComponent.alive){Destroy(this);return;}
owner=body;controller=body.GetComponent<PantheonCombatController>();stageId=Stage.instance?Stage.instance.GetInstanceID():0;Seed=(int)(Run.instance?Run.instance.seed:0L)^(int)body.netId.Value^(int)(Time.fixedTime*1000f);random=new System.Random(Seed);active=true;BuildSites();InitialPulse();nextEvent=MeteorFallTime;}
/// <summary>
/// Casts down from 4 units above the candidate and accepts only floor whose normal has an up
/// component of at least 0.65, a clear 0.45-radius sphere at body height, and at least 4 units to
/// any roof. Open sky counts as a 24-unit ceiling.
/// </summary>
bool TrySite(Vector3 candidate,out Site site){site=new Site();var g=candidate+Vector3.up*4f;RaycastHit gh;if(!Physics.Raycast(g,Vector3.down,out gh,32f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||gh.normal.y<.65f)return false;var p=gh.point+Vector3.up*.08f;
if(Physics.CheckSphere(p+Vector3.up*.6f,.45f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;RaycastHit roof;var ceil=Physics.Raycast(p+Vector3.up*.1f,Vector3.up,out roof,24f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?roof.distance:24f;if(ceil<4f)return false;site=new Site{Point=p,Ceiling=ceil};return true;}
/// <summary>
/// The owner's own spot goes in first; then up to 96 random ground-node draws fill at most 48
/// sites, and a repeated node index uses up an attempt without retrying.
/// </summary>
void BuildSites(){if(TrySite(owner.footPosition,out var own)){sites.Add(own);SampledSites.Add(own.Point);}var graph=SceneInfo.instance?SceneInfo.instance.groundNodes:null;if(!graph)return;var nodes=graph.GetActiveNodesForHullMask(HullMask.Human|HullMask.Golem);if(nodes==null||nodes.Count==0)return;var tried=new HashSet<int>();for(var i=0;i<MaxSampleAttempts&&sites.Count<MaxSites;i++){var slot=random.Next(nodes.Count);if(!tried.Add(slot)||!graph.GetNodePosition(nodes[slot],out var pos))continue;var c=pos+Vector3.up*2f;RaycastHit hit;if(!Physics.Raycast(c,Vector3.down,out hit,6f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||Vector3.Dot(hit.normal,Vector3.up)<.65f)continue;pos=hit.point+Vector3.up*.08f;
// A candidate within 6 units (36 squared) of an accepted site, the owner's included, is dropped.
if(Physics.CheckSphere(pos+Vector3.up*.6f,.45f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;bool duplicate=false;foreach(var accepted in sites)if((accepted.Point-pos).sqrMagnitude<36f){duplicate=true;break;}if(duplicate)continue;RaycastHit roof;var ceil=Physics.Raycast(pos+Vector3.up*.1f,Vector3.up,out roof,24f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?roof.distance:24f;if(ceil<4f)continue;sites.Add(new Site{Point=pos,Ceiling=ceil});SampledSites.Add(pos);}}
/// <summary>
/// Hits enemies within 10 units (100 squared, InitialRadius squared) that have a clear line from
/// the owner, freezing those that can be frozen for 1 second and bleeding every such victim for 3
/// seconds.
/// </summary>
void InitialPulse(){foreach(var body in CharacterBody.readOnlyInstancesList)if(Combat.Enemy(owner,body?body.healthComponent:null)&&(body.corePosition-owner.corePosition).sqrMagnitude<=100f&&Combat.Clear(owner.corePosition,body.corePosition)){InitialVictims++;var state=body.GetComponent<SetStateOnHurt>();
// The Kind -1 entry only holds a global hazard slot for the 0.35-second opening visual; it starts
// already Started, so Impact never runs for it, and TryUpcomingSite skips it.
if(state&&state.canBeFrozen){state.SetFrozen(1f);FreezeApplications++;}var bleed=new InflictDotInfo{victimObject=body.gameObject,attackerObject=owner.gameObject,hitHurtBox=body.mainHurtBox,dotIndex=DotController.DotIndex.Bleed,duration=3f,damageMultiplier=1f};DotController.InflictDot(ref bleed);BleedApplications++;}if(controller&&GlobalActiveHazards<MaxGlobalHazards){hazards.Add(new Hazard{Kind=-1,Started=true,Until=MeteorFallTime});GlobalActiveHazards++;controller.Emit(VisualKind.HazardReady,owner.footPosition,owner.footPosition,InitialRadius,Element.Cold,MeteorFallTime,false,PantheonSkills.TiamatArmageddon,null,"impact");}}
/// <summary>
/// Worked example for a tornado scheduled at age 2.0: At and Next are 3.0 and Until is 5.0. Impact
/// marks it Started in the same pass, so ticks land at about 3.0, 3.5, 4.0 and 4.5. The slot clock
/// advances even when the global cap or an empty site list skips Schedule, so that slot is lost.
/// The loop runs backwards so that RemoveAt keeps earlier indices valid.
/// </summary>
void FixedUpdate(){if(!active)return;if(!NetworkServer.active||!owner||!owner.healthComponent||!owner.healthComponent.alive||(Stage.instance?Stage.instance.GetInstanceID():0)!=stageId){Cancel();return;}age+=Time.fixedDeltaTime;if(age>=nextEvent&&EventsScheduled<MaxEvents&&age<Duration-3f){nextEvent+=EventInterval;if(GlobalActiveHazards<MaxGlobalHazards&&sites.Count>0)Schedule();}for(var i=hazards.Count-1;i>=0;i--){var h=hazards[i];var cue=h.At-MeteorFallTime;if(h.Kind==1&&!h.Falling&&age>=cue){h.Falling=true;if(controller)controller.Emit(VisualKind.MeteorImpact,h.Point+Vector3.up*h.Height,h.Point,4f,Element.Fire,MeteorFallTime,false,PantheonSkills.TiamatArmageddon,null,"impact");}if(!h.Started&&age>=h.At){h.Started=true;Impact(h);}if(h.Kind==2&&h.Started&&age>=h.Next&&age<h.Until){h.Next+=.5f;Damage(h,.45f,Element.Fire,3f);}if(age>=h.Until){hazards.RemoveAt(i);GlobalActiveHazards=Mathf.Max(0,GlobalActiveHazards-1);}}if(age>=Duration)Cancel();}
/// <summary>
/// Picks the nearest visible enemy within 32 units (1024 squared) and scans at most 128 bodies,
/// enemies or not. The site under that enemy is used only if the owner can see 0.5 units above it.
/// </summary>
Site CombatSite(Site fallback){int scanned=0;CharacterBody best=null;var bestRange=1024f;foreach(var body in CharacterBody.readOnlyInstancesList){if(scanned++>=128)break;if(!Combat.Enemy(owner,body?body.healthComponent:null))continue;var range=(body.corePosition-owner.corePosition).sqrMagnitude;if(range>=bestRange||!Combat.Clear(owner.corePosition,body.corePosition))continue;bestRange=range;best=body;}if(best&&TrySite(best.footPosition,out var target)&&Combat.Clear(owner.corePosition,target.Point+Vector3.up*.5f))return target;
var aim=Vector3.ProjectOnPlane(Combat.Aim(owner),Vector3.up).normalized;var corridor=owner.footPosition+aim*6f+Quaternion.AngleAxis(EventsScheduled*137.5f,Vector3.up)*Vector3.forward*2f;if(TrySite(corridor,out target)&&Combat.Clear(owner.corePosition,target.Point+Vector3.up*.5f))return target;if(TrySite(owner.footPosition,out target))return target;return fallback;}
/// <summary>
/// Farthest-point choice: each site is scored by its squared distance to the nearest of the owner
/// and earlier stage picks, and the highest score wins. A chosen site can repeat and is still
/// recorded.
/// </summary>
Site StageSite(Site fallback){var best=fallback;var bestScore=-1f;foreach(var site in sites){var score=(site.Point-owner.footPosition).sqrMagnitude;foreach(var accepted in stageEventSites)score=Mathf.Min(score,(site.Point-accepted).sqrMagnitude);if(score>bestScore){best=site;bestScore=score;}}stageEventSites.Add(best.Point);return best;}
/// <summary>
/// Event n uses CombatSite when n is even and StageSite when n is odd, with kind n mod 3 (0
/// lightning, 1 meteor, 2 tornado); a meteor under a ceiling below 8 becomes lightning. Example: a
/// meteor at age 2.0 has preview 1.35, so it impacts at 3.35 and is removed at 3.7, and its fall
/// visual starts at 3.0.
/// </summary>
void Schedule(){var fallback=sites[random.Next(sites.Count)];var site=EventsScheduled%2==0?CombatSite(fallback):StageSite(fallback);if((site.Point-owner.footPosition).sqrMagnitude<=36f*36f)NearbyEvents++;int kind=EventsScheduled%3;if(kind==1&&site.Ceiling<8f)kind=0;float preview=Warning+(kind==1?MeteorFallTime:0f),duration=kind==2?2f:MeteorFallTime;var h=new Hazard{Point=site.Point,Kind=kind,Height=Mathf.Min(kind==0?12f:16f,site.Ceiling-.5f),At=age+preview,Until=age+preview+duration,Next=age+preview};hazards.Add(h);GlobalActiveHazards++;EventsScheduled++;if(kind==0)LightningEvents++;else if(kind==1)MeteorEvents++;else TornadoEvents++;if(controller)controller.Emit(VisualKind.HazardReady,site.Point,site.Point,kind==2?3f:4f,kind==0?Element.Lightning:Element.Fire,preview,false,PantheonSkills.TiamatArmageddon,null,"impact");}
/// <summary>
/// Lightning deals 1.2 and meteor 1.5 times owner damage in radius 4. A tornado impact only plays
/// its pulse, because its damage comes from the FixedUpdate ticks. Without a controller, no impact
/// damage is dealt.
/// </summary>
void Impact(Hazard h){if(!owner||!controller)return;if(h.Kind==0){controller.Emit(VisualKind.LightningImpact,h.Point+Vector3.up*h.Height,h.Point,4f,Element.Lightning,MeteorFallTime,false,PantheonSkills.TiamatArmageddon,FeedbackAudio.ImpactEvent(HeroId.Tiamat,Element.Lightning,true),"impact");Damage(h,1.2f,Element.Lightning,4f);return;}if(h.Kind==1){controller.Emit(VisualKind.MeteorImpact,h.Point,h.Point,4f,Element.Fire,MeteorFallTime,false,PantheonSkills.TiamatArmageddon,FeedbackAudio.ImpactEvent(HeroId.Tiamat,Element.Fire,true),"impact");Damage(h,1.5f,Element.Fire,4f);return;}controller.Emit(VisualKind.TornadoPulse,h.Point,h.Point,3f,Element.Fire,2f,false,PantheonSkills.TiamatArmageddon,null,"impact");}
void Damage(Hazard h,float coefficient,Element element,float radius){
if(!NetworkServer.active||!owner||!owner.healthComponent.alive)return;
// Each health component is taken at most once per call, on its first enemy hurtbox found; if that
// hurtbox is blocked from the center, its others are not tried. Damage dealt is the drop in health
// plus shield plus barrier, so hits that are rejected or absorbed raise no counters or events.
var center=h.Point+Vector3.up*.5f;var bodies=new HashSet<HealthComponent>();foreach(var collider in Physics.OverlapSphere(center,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hb=collider.GetComponent<HurtBox>();var health=hb?hb.healthComponent:null;if(!Combat.Enemy(owner,health)||!bodies.Add(health))continue;var at=collider.ClosestPoint(center);if(!Combat.Clear(center,at))continue;var before=health.health+health.shield+health.barrier;var info=new DamageInfo{attacker=owner.gameObject,inflictor=owner.gameObject,damage=owner.damage*coefficient,crit=owner.RollCrit(),procCoefficient=.2f,position=at,damageType=DamageType.Generic,dotIndex=DotController.DotIndex.None};health.TakeDamage(info);var dealt=Mathf.Max(0f,before-health.health-health.shield-health.barrier);if(info.rejected||dealt<=0f)continue;if(controller){controller.Hits++;if(!health.alive)controller.DirectKills++;controller.SetDirtyBit(1u);}CombatEvents.OnHit(owner,health,PantheonSkills.TiamatArmageddon,dealt,!health.alive);if(GlobalEventManager.instance){GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);GlobalEventManager.instance.OnHitAll(info,health.gameObject);}}}
/// <summary>
/// Returns the earliest scheduled real hazard that has not struck yet, in scheduling order.
/// </summary>
internal bool TryUpcomingSite(out Vector3 point){foreach(var hazard in hazards)if(hazard.Kind>=0&&!hazard.Started){point=hazard.Point;return true;}point=Vector3.zero;return false;}
/// <summary>
/// The active flag makes this run once: the Destroy here triggers OnDestroy, which then returns
/// early. Subtracting the remaining count releases exactly the slots this storm still holds.
/// </summary>
internal void Cancel(){if(!active)return;active=false;GlobalActiveHazards=Mathf.Max(0,GlobalActiveHazards-hazards.Count);hazards.Clear();if(controller)controller.CancelSkillVisuals(PantheonSkills.TiamatArmageddon);Destroy(this);}void OnDisable(){Cancel();}void OnDestroy(){Cancel();}
/// <summary>
/// At is the impact age, Until the removal age, Next the next tornado tick, and Height the drop
/// height used by the visuals.
/// </summary>
sealed class Hazard{internal Vector3 Point;internal int Kind;internal float At,Until,Next,Height;internal bool Started,Falling;}
/// <summary>
/// Ceiling is the open height above Point, capped at 24, and is at least 4 for any accepted site.
/// </summary>
struct Site{internal Vector3 Point;internal float Ceiling;}}}
