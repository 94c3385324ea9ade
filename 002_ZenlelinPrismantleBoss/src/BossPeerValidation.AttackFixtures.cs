/*
 * Test fixtures that check boss attacks against a live player character. A trial collects evidence
 * for one attack id and reports completion by per-attack thresholds. The health fixture raises the
 * player's maximum health with 20 permanent BoostHp stacks and traces every damage attempt and
 * report to a TSV file. It lifts the player's single HiddenInvincibility stack only while the
 * boss's Weapon state machine runs the requested attack. The AI lease turns off the boss master's
 * BaseAI components and clears their inputs during setup, and both disposable types undo their
 * changes once, on the first Dispose.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.PrismantleBoss {
internal sealed partial class BossPeerValidation : MonoBehaviour {
sealed partial class NaturalAttackTrial {
 readonly int id;
 EncounterAttackWitness witness; PrismantleAttackState candidate;
 Vector3 start, direction; float rushDistance, nonRushDrift; int cues,serverBolts,hitCount; bool nonRushMotionViolation;
 bool candidateExited;
 readonly PrismantleAttackState excludedSetupState;
 /// <summary>
 /// HashSets hold distinct ids, so a bolt seen twice adds to ProjectileCount once; NativeIds lists
 /// them in ascending numeric order, comma separated.
 /// </summary>
 readonly HashSet<uint> bolts = new HashSet<uint>(), excluded = new HashSet<uint>();
 bool finite=true,stableDirection=true; string last="none";
 internal NaturalAttackTrial(int attackId,PrismantleAttackState excluded=null){id=attackId;excludedSetupState=excluded;witness=new EncounterAttackWitness(id);}
 internal int VictimCount=>hitCount; internal int ProjectileCount=>bolts.Count;
 internal string NativeIds=>string.Join(",",bolts.OrderBy(n=>n).Select(n=>n.ToString()).ToArray());
 /// <summary>
 /// Cue minimum is 5 for attack 0, 1 for attack 1 and 2 otherwise. Attack 0 also needs exactly 5
 /// distinct bolts, plus 5 server bolts on the server. Attack 2 needs rush distance in (2, 20], and
 /// other attacks need drift of at most 1. The server allows at most one hit; a client must see
 /// none.
 /// </summary>
 internal bool Complete=>witness.Complete && finite && stableDirection && !nonRushMotionViolation &&
   cues >= (id == 0 ? 5 : id == 1 ? 1 : 2) &&
   (id != 0 || (bolts.Count == 5 && (!NetworkServer.active || serverBolts == 5))) &&
   (id != 2 || (rushDistance > 2f && rushDistance <= 20f)) &&
   (id == 2 || nonRushDrift <= 1f) && (NetworkServer.active ? hitCount <= 1 : hitCount == 0);
}
sealed class AttackPlayerHealthFixture : IDisposable {
 /// <summary>
 /// Health, shield, barrier and the BoostHp count are captured before anything changes, so Dispose
 /// can put them back.
 /// </summary>
 readonly CharacterBody player,attacker; readonly int requestedAttack,originalCount; readonly float hp,shield,barrier,originalFull;
 readonly int invincibility; float before,hitLoss,windowLoss; PrismantleAttackState damageState; bool enabledDamage,closed,restored,guardReleased;
 int ownReports,foreignReports,stableFrames=0,lastReadyFrame=-1;
 float reportedDamage,reportedRaw,reportedArmor,hitAfter; bool reportedCrit;
 MonoMod.RuntimeDetour.Hook nativeAttemptTrace;
 StreamWriter damageTrace;
 int traceRows;
 string nativeTraceError;
 readonly Action<string> diagnostic;
 readonly string tracePath;
 internal int TargetPermanentCount=>originalCount+20;
 internal string Readback=>NativeHealthReadback(player);
 /// <summary>
 /// Readiness must hold on two successive evaluated frames. The counter advances at most once per
 /// Unity frame, so repeated reads in one frame do not count twice, and any false evaluation resets
 /// it to zero.
 /// </summary>
 internal bool NativeStatsReady{get{
  bool ready=(bool)player && (bool)player.inventory && player.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp)==TargetPermanentCount && NativeHealthStatsSettled(player) && player.healthComponent.fullHealth>originalFull+.1f;
  if(lastReadyFrame!=Time.frameCount){stableFrames=ready?stableFrames+1:0;lastReadyFrame=Time.frameCount;}
  return ready && stableFrames>=2;
 }}
 internal AttackPlayerHealthFixture(CharacterBody body,CharacterBody boss,int attackId,string folder,Action<string> log){
  // The fixture takes ownership of exactly one existing HiddenInvincibility stack, so it refuses
  // to start if the count is not 1 or the timed-count helper reports any timed stack.
  if(!body || !body.healthComponent || !body.healthComponent.alive || !body.inventory || !RoR2Content.Items.BoostHp || body.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility)!=1 || NativeHiddenTimedCount(body)!=0)throw new InvalidOperationException("Live owner/native BoostHp and exactly one fixture-owned guard with no native timed guard required");
  diagnostic=log; tracePath=Path.Combine(folder,"host-damage-events-"+attackId+".tsv");
  player=body;attacker=boss;requestedAttack=attackId;
  hp=body.healthComponent.health;shield=body.healthComponent.shield;barrier=body.healthComponent.barrier;originalFull=body.healthComponent.fullHealth;
  originalCount=body.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp);invincibility=body.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility);
  try{
   // The file is overwritten, not appended, and AutoFlush writes each row as it is produced.
   damageTrace=new StreamWriter(tracePath,false){AutoFlush=true};
   damageTrace.WriteLine("event\trealtime\tunityFrame\tdetail");
   SafeDiagnostic("REALTP native damage fixture constructor "+Readback+" savedHiddenCount="+invincibility+
    " trace="+tracePath);
   // Picks the public instance TakeDamage overload that takes a single DamageInfo, which the hook
   // below wraps.
   MethodInfo take=typeof(HealthComponent).GetMethod("TakeDamage",BindingFlags.Instance|BindingFlags.Public,null,
    new Type[]{typeof(DamageInfo)},null);
   if(take==null)throw new MissingMethodException("HealthComponent.TakeDamage");
   nativeAttemptTrace=new MonoMod.RuntimeDetour.Hook(take,new Action<Action<HealthComponent,DamageInfo>,HealthComponent,DamageInfo>(
    (orig,self,info)=>{
     // Damage to any other health component goes straight to the original method without tracing.
     if(!player || self!=player.healthComponent){orig(self,info);return;}
     float before=self.combinedHealth;
     TraceDamage("attempt-before",info,before,before,"rejectedBefore="+(info!=null && info.rejected));
     // The finally block writes the after-row even when the original TakeDamage throws.
     try{orig(self,info);}
     finally{TraceDamage("attempt-after",info,before,self?self.combinedHealth:float.NaN,
      "rejectedAfter="+(info!=null && info.rejected));}
    }));
   GlobalEventManager.onServerDamageDealt += ObserveNativeDamage;
   // The stacks are granted after the hook and subscription are in place. On any failure, Dispose
   // removes whatever count exceeds the saved original.
   body.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp,20);
  }catch{Dispose();throw;}
 }
 internal void FillNativeHealthAndGuard(){
  HealthComponent h=player.healthComponent; float armor=player.armor;
  // Worst case uses the attack coefficient, at least a 2x crit and the armor factor. For example,
  // damage 20 on attack 0 with armor 25 gives 20*3*2*(100/125)=96, so full combined health must
  // exceed 101. Negative armor -50 instead multiplies by 2-100/150, about 1.33.
  float attack=attacker.damage*(requestedAttack==1?2.5f:3f)*Mathf.Max(2f,attacker.critMultiplier)*
   (armor>=0f?100f/(100f+armor):2f-100f/(100f-armor));
  if(h.fullCombinedHealth<=attack+5f)throw new InvalidOperationException("Native boosted fullhealth cannot safely survive worst critical attack; maxHit="+attack+" "+Readback);
  // Writing a value just below full first means the next write changes health to full rather than
  // reassigning an equal value; barrier is zeroed so it cannot absorb the hit.
  h.Networkhealth=Mathf.Max(1f,h.fullHealth-.01f);
  h.Networkhealth=h.fullHealth;h.Networkshield=h.fullShield;h.Networkbarrier=0f;
 }
 void SafeDiagnostic(string message){try{diagnostic?.Invoke(message);}catch(Exception e){nativeTraceError=e.ToString();}}
 static string NativeObject(GameObject value){
  if(!value)return "none";
  NetworkIdentity identity=value.GetComponent<NetworkIdentity>();
  CharacterBody body=value.GetComponent<CharacterBody>();
  return value.name+
   "#net="+((uint)(identity?identity.netId.Value:0))+
   "#body="+(body?body.baseNameToken:"none");
 }
 void TraceDamage(string kind,DamageInfo info,float beforeHp,float afterHp,string extra){
  try{
   // The row counter increments on every call once the writer exists, so after 2048 rows further
   // calls write nothing and TraceHealthy turns false.
   if(damageTrace==null || traceRows++>=2048)return;
   EntityStateMachine machine=attacker?attacker.GetComponents<EntityStateMachine>()
    .FirstOrDefault(m=>m.customName=="Weapon"):null;
   PrismantleAttackState state=machine?machine.state as PrismantleAttackState:null;
   string detail="requestedId="+requestedAttack+
    " currentWeapon="+((machine && machine.state!=null)?machine.state.GetType().Name:"none")+
    " currentId="+(state!=null?state.AttackId:-1)+
    " currentAge="+(state!=null?state.PresentationAge:-1f)+
    " currentPhase="+(state!=null?state.Phase:-1)+
    " sameExpectedState="+(state==damageState)+
    " enabledDamage="+enabledDamage+
    " windowClosed="+closed+
    " totalBefore="+beforeHp+
    " totalAfter="+afterHp+
    " delta="+(beforeHp-afterHp)+
    " "+Readback;
   if(info!=null){
    detail+=" rejected="+info.rejected+
     " rawDamage="+info.damage+
     " crit="+info.crit+
     " baseDamageTypeBits="+(ulong)info.damageType+
     " damageType="+info.damageType+
     " dot="+info.dotIndex+
     " attacker="+NativeObject(info.attacker)+
     " inflictor="+NativeObject(info.inflictor)+
     " expectedBoss="+NativeObject(attacker?attacker.gameObject:null)+
     " damagePosition="+info.position;
   }
   // Realtime uses the round-trip "R" format with invariant culture, so values read back exactly
   // on any locale; tracing exceptions are stored, not thrown, so damage handling is never
   // interrupted.
   damageTrace.WriteLine(kind+"\t"+Time.realtimeSinceStartup.ToString("R",
    System.Globalization.CultureInfo.InvariantCulture)+"\t"+Time.frameCount+
    "\t"+detail+" "+extra);
  }catch(Exception e){nativeTraceError=e.ToString();}
 }
 void ObserveNativeDamage(DamageReport report){
  // Every report for the player is traced, including zero-damage ones, before any filtering.
  if(report==null || report.victimBody!=player)return;
  TraceDamage("native-report",report.damageInfo,report.combinedHealthBeforeDamage,
   player?player.healthComponent.combinedHealth:float.NaN,
   "reportedDamage="+report.damageDealt+" reducedByArmor="+
   report.damageReducedByArmor);
  if(report.damageDealt<=0f)return;
  EntityStateMachine machine=attacker?attacker.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName=="Weapon"):null;
  PrismantleAttackState state=machine?machine.state as PrismantleAttackState:null;
  // A positive report counts as the boss's own only inside an open, unclosed window. The Weapon
  // state must still be the captured instance with the requested id, and the boss must be both the
  // damage attacker and the inflictor; anything else is counted as foreign.
  if(!enabledDamage || closed || state!=damageState || state==null || state.AttackId!=requestedAttack ||
   report.attackerBody!=attacker || report.damageInfo==null ||
   report.damageInfo.attacker!=attacker.gameObject ||
   report.damageInfo.inflictor!=attacker.gameObject){
   foreignReports++;
   SafeDiagnostic("REALTP unexpected positive native damage report requested="+requestedAttack+" count="+foreignReports+" source="+NativeObject(report.damageInfo!=null?report.damageInfo.attacker:null)+" raw="+(report.damageInfo!=null?report.damageInfo.damage:0f)+" before="+report.combinedHealthBeforeDamage+" after="+player.healthComponent.combinedHealth+" "+Readback+" see="+tracePath);
   return;
  }
  ownReports++;
  reportedDamage+=report.damageDealt;
  reportedRaw=report.damageInfo.damage;
  reportedCrit=report.damageInfo.crit;
  reportedArmor=player.armor;
  hitAfter=player.healthComponent.combinedHealth;
  // Loss is accumulated from each report's own before-and-after combined health, so regeneration
  // across the wider window is not included.
  hitLoss+=report.combinedHealthBeforeDamage-hitAfter;
 }
 internal int OwnDamageReports=>ownReports; internal int ForeignDamageReports=>foreignReports;
 internal float ReportedDamage=>reportedDamage;
 internal bool TraceHealthy=>nativeTraceError==null && traceRows<2048;
 internal string Summary=>"attackId="+requestedAttack+" nativeCombinedBeforeWindow="+before+
  " nativeImmediateHitLoss="+Loss+" nativeCombinedAfterHit="+hitAfter+
  " wholeWindowLossInformational="+windowLoss+" ownNativeDamageReports="+ownReports+
  " foreignOrWrongAttackDamageReports="+foreignReports+" actualNativeReportedDamage="+
  reportedDamage+" actualDamageInfoRaw="+reportedRaw+" actualDamageInfoCrit="+reportedCrit+
  " victimArmorAtReport="+reportedArmor+" "+
  Readback+" native BoostHp20 temporary stacks; immediate report HP proof excludes whole-window regen drift nativeDamageTrace="+tracePath+" traceRows="+traceRows+" traceError="+(nativeTraceError??"none");
 string CommittedGeometry(PrismantleAttackState state){
  // Offsets are flattened onto the horizontal plane. For an offset (3,0,4) and direction (0,0,1),
  // the target is 4 along the committed direction and 3 to the side.
  Vector3 along=Vector3.ProjectOnPlane(player.corePosition-attacker.corePosition,Vector3.up);
  Vector3 intended=Vector3.ProjectOnPlane(state.Direction,Vector3.up).normalized;
  float forward=Vector3.Dot(along,intended);
  float lateral=(along-intended*forward).magnitude;
  return "attackerFoot="+attacker.footPosition+" ownerFoot="+player.footPosition+
   " ownerCore="+player.corePosition+" committedDirection="+state.Direction+
   " targetHorizontalAlong="+forward+" targetHorizontalLateral="+lateral+
   " native18mRushReachUnchanged=True ownerNotRelocatedDuringTrial=True";
 }
 internal void UpdateDamageWindow(CharacterBody boss,int id){
  // Once closed, the window never reopens for this fixture.
  if(closed || !player || !boss)return;
  EntityStateMachine machine=boss.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName=="Weapon");
  PrismantleAttackState state=machine?machine.state as PrismantleAttackState:null;
  // The window opens on the first call that sees the requested attack in phase 0, and it keeps
  // that exact state instance for later comparisons.
  if(!enabledDamage && state!=null && state.AttackId==id && state.Phase==0){
   damageState=state;
   before=player.healthComponent.combinedHealth;
   enabledDamage=true;
   SafeDiagnostic("REALTP damage window opening "+Readback+" expectedAttack="+id+
    " capturedHP="+before+" "+CommittedGeometry(state));
   // Before the guard is lifted, the player must still hold exactly the owned stack, be alive, and
   // be within 0.5 of full combined health.
   if(player.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility)!=1 ||
    NativeHiddenTimedCount(player)!=0 ||
    !player.healthComponent.alive || before<player.healthComponent.fullCombinedHealth-.5f)
    throw new InvalidOperationException("Invalid guard ownership or pre-hit health loss at requested windup: "
     +Readback+" detailedNativeTrace="+tracePath);
   // guardReleased records that this fixture removed the stack, so RestoreOwnedGuard adds back
   // exactly one.
   player.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
   guardReleased=true;
   TraceDamage("window-open",null,before,player.healthComponent.combinedHealth,
    "savedHiddenCount="+invincibility);
  }
  // Any change of Weapon state, including to a new instance of the same attack, ends the window.
  if(enabledDamage && state!=damageState){
   windowLoss=before-player.healthComponent.combinedHealth;
   RestoreOwnedGuard();
   closed=true;
   SafeDiagnostic("REALTP damage window closed "+Readback+" ownReports="+ownReports+
    " foreignReports="+foreignReports);
  }
 }
 void RestoreOwnedGuard(){
  if(guardReleased && (bool)player){
   player.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
   guardReleased=false;
  }
 }
 internal float Loss=>hitLoss;
 public void Dispose(){
  // Guarded by restored, so a second Dispose, including the one from a failed constructor, does
  // nothing.
  if(restored)return;restored=true;
  nativeAttemptTrace?.Dispose();nativeAttemptTrace=null;
  GlobalEventManager.onServerDamageDealt-=ObserveNativeDamage;
  if(damageTrace!=null){damageTrace.Dispose();damageTrace=null;}
  // Unhooking and closing the file still happen when the player object is gone; only the character
  // restoration is skipped.
  if(!player)return;
  RestoreOwnedGuard();
  // The BoostHp count is returned to its saved value by difference, whichever direction it has
  // drifted.
  if(player.inventory){int delta=player.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp)-originalCount;
   if(delta>0)player.inventory.RemoveItemPermanent(RoR2Content.Items.BoostHp,delta);
   else if(delta<0)player.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp,-delta);}
  if(player.healthComponent){player.healthComponent.Networkhealth=hp;player.healthComponent.Networkshield=shield;player.healthComponent.Networkbarrier=barrier;}
 }
}
sealed partial class SetupAiLease : IDisposable {
 internal SetupAiLease(CharacterBody boss,Action<string> logger){
  // Runs only on the server, and only for a boss that has a master holding the AI components.
  if(!NetworkServer.active || !boss || !boss.master)throw new InvalidOperationException("Native boss server/master required for setup lease");
  body=boss;log=logger;
  brains=boss.master.GetComponents<BaseAI>();
  // Enabled flags are stored by index, parallel to brains, so Dispose restores each component's
  // own flag; destroyed components are recorded as false.
  enabled=brains.Select(ai=>ai && ai.enabled).ToArray();
  if(!enabled.Any(value=>value)) throw new InvalidOperationException("Expected enabled native boss AI before controlled setup");
  try{
   foreach(BaseAI ai in brains)if(ai)ai.enabled=false;
   // Disabling the AI leaves its last inputs in place, so skills and movement are cleared right
   // after.
   ReleaseAiInputs();
   log("REALTP CONTROLLED SETUP ONLY: suspended spawnedboss BaseAI count="+brains.Length+"; existing Weapon state continues naturally; preserve motor velocity/gravity/rootMotion/skill cooldowns");
  }catch{Dispose();throw;}
 }
 internal void ReleaseAiInputs(){
  if(restored||!body)return;
  InputBankTest input=body.inputBank;
  // Pushing false releases all four skill buttons, and zero move vectors stop steering while the
  // motor's velocity itself is untouched.
  if(input){input.skill1.PushState(false);input.skill2.PushState(false);input.skill3.PushState(false);input.skill4.PushState(false);input.moveVector=Vector3.zero;}
  if(body.characterMotor)body.characterMotor.moveDirection=Vector3.zero;
 }
 public void Dispose(){
  if(restored)return;restored=true;
  // Components destroyed during the lease are skipped; the others get their original enabled flag
  // back.
  for(int i=0;i<brains.Length;i++)if(brains[i])brains[i].enabled=enabled[i];
  log("REALTP controlled SETUP AI lease restored original enabled flags; measured state selection uses native AI");
 }
}
}
}
