/*
 * Fixtures for in-game validation of a Tiamat ability. They include private hit-record structs, a
 * component that suspends a character's gravity, an armor check pinned to a test level, and a
 * coroutine that drives a real storm beside an enemy. The coroutine reports every outcome through
 * the supplied check callback as a pass flag plus a label.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.Text; using System.IO; using UnityEngine; using UnityEngine.Networking; using RoR2; using RoR2.Skills; using RoR2.Audio; using EntityStates; using TMPro;
namespace Zenlelin.Pantheon {
 internal sealed partial class ValidationMin2Peers : MonoBehaviour {
  private struct Edge075Hit { internal float Damage; internal float Proc; internal bool Projectile; internal uint Attacker; internal uint Victim; }
  private struct Hit076 { internal bool Projectile; internal float Damage; internal float Proc; }
  private struct NativeParticle0711 { internal UnityEngine.Renderer Renderer; internal UnityEngine.ParticleSystem Particles; internal int EventIndex; }
 }
 /// <summary>
 /// Hold adds one anti-gravity granter at most once per body, because the held flag blocks repeats.
 /// Release removes it, clamped at zero, on Resume or destruction. The parameters are copied,
 /// edited and reassigned because they are a struct value.
 /// </summary>
 internal sealed class Tiamat076FixtureGravity : MonoBehaviour { CharacterBody body; bool held; internal static void Hold(CharacterBody actor){ Tiamat076FixtureGravity g=((UnityEngine.Component)actor).GetComponent<Tiamat076FixtureGravity>()??((UnityEngine.Component)actor).gameObject.AddComponent<Tiamat076FixtureGravity>(); if(g.held)return; g.body=actor; RoR2.CharacterGravityParameters p=actor.characterMotor.gravityParameters; p.channeledAntiGravityGranterCount++; actor.characterMotor.gravityParameters=p; g.held=true;} internal static void Resume(CharacterBody actor){ Tiamat076FixtureGravity g=((UnityEngine.Component)actor).GetComponent<Tiamat076FixtureGravity>(); if((bool)(UnityEngine.Object)g)g.Release();} void Release(){ if(!held)return; held=false; if((bool)(UnityEngine.Object)body&&(bool)(UnityEngine.Object)body.characterMotor){ RoR2.CharacterGravityParameters p=body.characterMotor.gravityParameters; p.channeledAntiGravityGranterCount=Mathf.Max(0,p.channeledAntiGravityGranterCount-1); body.characterMotor.gravityParameters=p;} } void OnDestroy() { Release(); } }
 internal static class Tiamat0714Evidence {
  internal const uint TestLevel=5u;
  /// <summary>
  /// At level 5, armor should exceed base by (levelArmor+perLevel)*4. For example, levelArmor 0 and
  /// perLevel 2 expect base plus 8, within 0.01.
  /// </summary>
  internal static bool ArmorMatches(RoR2.CharacterBody body,float perLevel){ return body.level==TestLevel && Mathf.Abs(body.armor-body.baseArmor-(body.levelArmor+perLevel)*(TestLevel-1u))<0.01f; }
 }
 internal static class Validation0711Tiamat {
  internal static IEnumerator Run(RoR2.CharacterBody owner,RoR2.CharacterBody enemy,Action<bool,string> check){
   // Off the server, the failed check is still reported before the coroutine stops.
   check(NetworkServer.active,"0711 Tiamat storm requires native server"); if(!NetworkServer.active || !(bool)(UnityEngine.Object)owner)yield break;
   if(!(bool)(UnityEngine.Object)enemy)yield break;
   // The eased rush must start at 0 and end at exactly 1 of the travel.
   check(Mathf.Abs(TiamatGrabTrajectory.RushDistance(0f))<0.0001f && Mathf.Abs(TiamatGrabTrajectory.RushDistance(1f)-1f)<0.0001f,"0711 grasp eased approach preserves complete travel");
   // A hundred samples are taken, and each must be no smaller than the one before.
   float prior=0f; bool monotonic=true;for(int i=1;i<=100;i++){float current=TiamatGrabTrajectory.RushDistance(i/100f);monotonic &= current>=prior;prior=current;}check(monotonic,"0711 grasp approach never reverses");
   // Each phase's end pose must equal the next phase's start pose so the gripped target doesn't
   // jump.
   check(Vector3.Distance(TiamatGrabTrajectory.Local(TiamatGrabPhase.Hold,1),TiamatGrabTrajectory.Local(TiamatGrabPhase.Descend,0))<0.0001f && Vector3.Distance(TiamatGrabTrajectory.Local(TiamatGrabPhase.Descend,1),TiamatGrabTrajectory.Local(TiamatGrabPhase.Slam,0))<0.0001f,"0711 grasp hold/descent/slam grip continuity");
   // Only hits from owner onto this enemy with id 33 and positive damage are counted.
   int hits=0;Action<CharacterBody,RoR2.HealthComponent,int,float> observer=delegate(CharacterBody caster,RoR2.HealthComponent victim,int id,float damage){ if((UnityEngine.Object)caster==(UnityEngine.Object)owner && (UnityEngine.Object)victim==(UnityEngine.Object)enemy.healthComponent && id==33 && damage>0f)hits++; };
   // Any existing storm is cancelled so that only the new one produces hits. The observer is
   // attached before Begin so that no early hit is missed.
   TiamatStorm stale=((UnityEngine.Component)owner).GetComponent<TiamatStorm>(); if((bool)(UnityEngine.Object)stale)stale.Cancel(); TiamatStorm storm=((UnityEngine.Component)owner).gameObject.AddComponent<TiamatStorm>(); CombatEvents.Hit+=observer;
   // Sites are polled every physics step for 2.2 seconds. Any upcoming site within 4 units of the
   // enemy's feet counts as near.
   try{ storm.Begin(owner); float until=Time.time+2.2f; bool near=false; while((bool)(UnityEngine.Object)storm && Time.time<until){ Vector3 site; if(storm.TryUpcomingSite(out site))near |= Vector3.Distance(site,enemy.footPosition)<4f; yield return new WaitForFixedUpdate(); } check(near,"0711 storm warns at nearby enemy without teleport-to-hazard fixture"); check((bool)(UnityEngine.Object)storm && storm.NearbyEvents>=2,"0711 storm retains visible nearby coverage"); check(hits>0,"0711 nearby actual storm collision damages native enemy"); check(TiamatStorm.GlobalActiveHazards<=12,"0711 storm preserves global hazard cap");
   }finally{ CombatEvents.Hit-=observer; if((bool)(UnityEngine.Object)storm)storm.Cancel(); }
  }
 }
}
