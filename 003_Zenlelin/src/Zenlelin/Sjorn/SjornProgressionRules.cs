/*
 * Tracks Sjorn's per-run skill milestones on the server and grants the matching achievements.
 * Combat events and game hooks raise counters in a SjornRunProgress record kept for each
 * CharacterMaster. Notify re-evaluates that record and raises Changed, which wakes
 * SjornSkillServerAchievement to test its bit through Complete. Seven milestones come from
 * counters, and the eighth is a teleporter chain: Damage credits boss hits, and Death turns a
 * credited boss kill into a pending qualification. Charged or the periodic Poll then sets bit 128
 * once the teleporter is charged, no bosses remain, and the same body is still alive. Install and
 * Dispose pair every subscription, and ValidateNative drives the whole path against a live body.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq;
using R2API; using RoR2; using RoR2.Achievements; using UnityEngine; using UnityEngine.Networking;
namespace Zenlelin.Sjorn
{
 internal static class SjornProgression
 {
  /// <summary>
  /// While validation is requested, Changed is not raised and achievements neither ask for server
  /// tracking nor grant.
  /// </summary>
  internal static bool SuppressGrants=>Zenlelin.Pantheon.Validation.Requested;
  internal static event Action<CharacterMaster> Changed;
  internal sealed class Rule
  {
   internal int Skill; internal int Bit; internal string Identity;
   internal string Description; internal UnlockableDef Unlock;
  }
  /// <summary>
  /// List order fixes each rule's bit: skills 1, 2, 4, 5, 7, 8, 10 and 11 map to bits 0 through 7,
  /// in the same order as the requirement texts.
  /// </summary>
  internal static readonly List<Rule> Rules=new List<Rule>();
  /// <summary>
  /// Records are keyed by master and belong to one run. Record and Reset clear them whenever
  /// Run.instance changes.
  /// </summary>
  private static readonly Dictionary<CharacterMaster,SjornRunProgress> records=new Dictionary<CharacterMaster,SjornRunProgress>();
  private static Run run; private static float nextPoll;
  internal static void Build()
  {
   // The guard makes repeated Build calls a no-op, so no unlockable is registered twice.
   if(Rules.Count>0)return;
   string[] requirements=
   {"land 100 direct primary hits in one run","defeat 20 enemies directly with primary attacks in one run",
    "drink 30 brews in one run","defeat 20 enemies while a brew is active in one run",
    "use roll skills 20 times in one run","defeat 10 enemies directly while airborne in one run",
    "defeat 20 enemies directly with special skills in one run",
    "damage a teleporter boss before its death, then remain alive until that teleporter finishes charging"};
   int milestone=0;
   foreach(var entry in new[]{1,2,4,5,7,8,10,11})
   {
    // The id is formatted with two digits, so skill 4 gives Zenlelin.Sjorn.Skill04. Complete
    // matches this identity against the achievement definition's identifier.
    var identity="Zenlelin.Sjorn.Skill"+entry.ToString("D2");
    var title="Sjorn: "+Content.Names[entry];
    var description="As Sjorn Halbrek, "+requirements[milestone]+".";
    var unlock=ScriptableObject.CreateInstance<UnlockableDef>(); unlock.cachedName=identity;
    unlock.nameToken="ACHIEVEMENT_"+identity.ToUpperInvariant()+"_NAME";
    unlock.achievementIcon=SkillIcons.Load("skill-"+entry);
    unlock.getHowToUnlockString=()=>description; unlock.getUnlockedString=()=>title;
    ContentAddition.AddUnlockableDef(unlock); LanguageAPI.Add(unlock.nameToken,title);
    LanguageAPI.Add("ACHIEVEMENT_"+identity.ToUpperInvariant()+"_DESCRIPTION",description);
    Rules.Add(new Rule{Skill=entry,Bit=milestone++,Identity=identity,Description=description,Unlock=unlock});
   }
  }
  /// <summary>
  /// When the config does not require achievements, this returns null, so no unlockable is attached
  /// to the skill.
  /// </summary>
  internal static UnlockableDef GetUnlock(int id)=>Zenlelin.Pantheon.Plugin.RequireAchievements.Value?Rules.First(r=>r.Skill==id).Unlock:null;
  internal static SjornRunProgress Record(CharacterMaster master)
  {
   // A run change discards all of the previous run's records; a missing record is then created
   // lazily.
   if(!master)return null; if(run!=Run.instance){records.Clear();run=Run.instance;}
   if(!records.TryGetValue(master,out var value))records.Add(master,value=new SjornRunProgress());
   return value;
  }
  internal static bool Complete(CharacterMaster master,string identity)
  {
   var rule=Rules.FirstOrDefault(r=>r.Identity==identity);
   // Returns true only for the current run, a master that already has a record, and a set bit. A
   // master without a record reports false and is not given one.
   return rule!=null&&master&&run==Run.instance&&records.TryGetValue(master,out var value)&&(value.Completed&(1u<<rule.Bit))!=0;
  }
  private static SjornRunProgress Owner(CharacterBody body)
  {
   // A client call, or a body without a SjornController, yields null, so every counter below is
   // server-side and Sjorn-only.
   return NetworkServer.active&&body&&body.master&&body.GetComponent<SjornController>()?Record(body.master):null;
  }
  private static void Notify(CharacterBody body,SjornRunProgress record){record.Evaluate();if(!SuppressGrants)Changed?.Invoke(body.master);}
  private static void Hit(CharacterBody body,HealthComponent target,int skill,float damage)
  {
   // Skill ids 0–2 are the primary slots. Negative ids and zero or negative damage are rejected,
   // which keeps passive hits from counting.
   var record=Owner(body); if(record==null||!target||damage<=0f||skill<0||skill>=3)return;
   record.PrimaryHits++;Notify(body,record);
  }
  private static void Kill(CharacterBody body,HealthComponent target,int skill,float damage)
  {
   // Skill -1 is accepted so that a kill with no skill can still count toward brew kills. Primary,
   // special and air kills need a real skill id, and ids 9–11 count as specials.
   var record=Owner(body); if(record==null||!target||damage<=0f||skill<-1||skill>=12)return;
   if(skill>=0&&skill<3)record.PrimaryKills++;
   if(skill>=9)record.SpecialKills++;
   if(body.GetComponent<SjornController>().BrewActive)record.BrewKills++;
   if(skill>=0&&body.characterMotor&&!body.characterMotor.isGrounded)record.AirKills++;
   Notify(body,record);
  }
  private static void Cast(CharacterBody body,int skill)
  {
   var record=Owner(body); if(record==null||skill<0||skill>=12)return;
   // Every cast notifies, but only ids 6–8, the roll skills, raise a counter. Drinks count only
   // through BrewApplied.
   if(skill>=6&&skill<9)record.UtilityCasts++;
   Notify(body,record);
  }
  private static void BrewApplied(CharacterBody body,int skill)
  {
   // Skill 3 maps to Brew, 4 to Stout and 5 to Frenzy. A drink counts only if that buff is
   // actually present, so an interrupted drink adds nothing.
   var record=Owner(body); if(record==null||skill<3||skill>5||!body.healthComponent.alive)return;
   var buff=skill==3?Combat.Brew:skill==4?Combat.Stout:Combat.Frenzy;
   if(!body.HasBuff(buff))return;
   record.SecondaryCasts++;Notify(body,record);
  }
  private static void Damage(DamageReport report)
  {
   if(report==null||report.isFriendlyFire||report.damageDealt<=0f||!report.victimBody||!report.victimMaster)return;
   var r=Owner(report.attackerBody); if(r==null)return;
   var t=TeleporterInteraction.instance;
   // Credit goes into the attacker's record, keyed by the boss's health component. It is recorded
   // only while the teleporter is not idle and the victim is in its boss squad. A later hit from
   // the same master overwrites the credited body.
   if(t&&!t.isIdle&&t.bossGroup&&t.bossGroup.combatSquad&&t.bossGroup.combatSquad.ContainsMember(report.victimMaster))
    r.Bosses[report.victimBody.healthComponent]=new SjornRunProgress.BossCredit{Teleporter=t,Body=report.attackerBody};
  }
  private static void Death(DamageReport report)
  {
   if(!NetworkServer.active||report==null||!report.victimBody)return;
   // Iterating a copy lets entries for destroyed masters be removed during the loop.
   foreach(var pair in records.ToArray())
   {
   if(!pair.Key){records.Remove(pair.Key);continue;}
   var r=pair.Value;var c=pair.Key.GetBody();
   if(r.Bosses.TryGetValue(report.victimBody.healthComponent,out var credit))
   {
    r.Bosses.Remove(report.victimBody.healthComponent);
    // The kill qualifies only if the credited body is still the master's current living body,
    // still has a SjornController, and is at the same active teleporter.
    if(credit.Teleporter&&credit.Teleporter==TeleporterInteraction.instance&&c&&c==credit.Body&&c.healthComponent.alive&&c.GetComponent<SjornController>())
    {r.PendingBody=c;r.PendingTeleporter=credit.Teleporter;}
   }
   // The owner's own death, or the pending body's death, clears the pending qualification and
   // every boss credit.
   if(c==report.victimBody||r.PendingBody==report.victimBody){r.PendingBody=null;r.PendingTeleporter=null;r.Bosses.Clear();}
   }
  }
  private static void Charged(TeleporterInteraction t)
  {
   // Completion needs a charged teleporter with an empty boss squad. If bosses are still alive at
   // full charge, Poll retries later.
   if(!NetworkServer.active||!t||!t.isCharged||(t.bossGroup&&t.bossGroup.combatSquad&&t.bossGroup.combatSquad.memberCount>0))return;
   foreach(var pair in records.ToArray())
   {
    if(!pair.Key)continue;var r=pair.Value;var c=pair.Key.GetBody();
    if(CompleteTeleporter(r,t,c,true,c&&c.healthComponent.alive))Notify(c,r);
   }
  }
  private static bool CompleteTeleporter(SjornRunProgress r,TeleporterInteraction t,CharacterBody b,bool charged,bool alive)
  {
   if(!charged||!alive||!t||!b||b!=r.PendingBody||r.PendingTeleporter!=t||!b.GetComponent<SjornController>())return false;
   // 128 is bit 7, the teleporter rule. Clearing the pending fields lets one qualification
   // complete only once.
   r.Completed|=128u;r.PendingBody=null;r.PendingTeleporter=null;return true;
  }
  private static void Reset(Run value){records.Clear();run=Run.instance;}
  private static void Poll()
  {
   // Polling is throttled to once every 0.25 s of unscaled time.
   if(!NetworkServer.active||!Run.instance||Time.unscaledTime<nextPoll)return;nextPoll=Time.unscaledTime+.25f;
   foreach(var pair in records.ToArray())
   {
    if(!pair.Key)continue;var r=pair.Value;var c=pair.Key.GetBody();
    // A pending qualification is dropped when the master's body has changed or died. Charged is
    // then retried for the current teleporter.
    if(r.PendingBody&&(!c||c!=r.PendingBody||!c.healthComponent.alive)){r.PendingBody=null;r.PendingTeleporter=null;}
   }
   Charged(TeleporterInteraction.instance);
  }
  internal static void Install()
  {
   SjornCombatEvents.Hit+=Hit;SjornCombatEvents.Kill+=Kill;SjornCombatEvents.Cast+=Cast;SjornCombatEvents.BrewApplied+=BrewApplied;
   GlobalEventManager.onServerDamageDealt+=Damage;GlobalEventManager.onCharacterDeathServer+=Death;
   TeleporterInteraction.onTeleporterChargedGlobal+=Charged;Run.onRunStartGlobal+=Reset;Run.onRunDestroyGlobal+=Reset;RoR2Application.onUpdate+=Poll;
  }
  internal static void Dispose()
  {
   SjornCombatEvents.Hit-=Hit;SjornCombatEvents.Kill-=Kill;SjornCombatEvents.Cast-=Cast;SjornCombatEvents.BrewApplied-=BrewApplied;
   GlobalEventManager.onServerDamageDealt-=Damage;GlobalEventManager.onCharacterDeathServer-=Death;
   TeleporterInteraction.onTeleporterChargedGlobal-=Charged;Run.onRunStartGlobal-=Reset;Run.onRunDestroyGlobal-=Reset;RoR2Application.onUpdate-=Poll;
   records.Clear();
  }
  internal static IEnumerator ValidateNative(CharacterBody owner,CharacterBody enemy,Action<bool,string> check)
  {
   // The real record and the foot position are saved so the finally block can restore them.
   var saved=Record(owner.master);var position=owner.footPosition;
   // Each counter sits one below the count named in its requirement text, so Completed must stay 0
   // until one more event arrives.
   var fixture=new SjornRunProgress{PrimaryHits=99,PrimaryKills=19,SecondaryCasts=29,BrewKills=19,UtilityCasts=19,AirKills=9,SpecialKills=19};
   fixture.Evaluate();check(fixture.Completed==0,"Sjorn progression: incomplete thresholds reject grants");
   try
   {
    records[owner.master]=fixture;
    SjornCombatEvents.OnHit(owner,enemy.healthComponent,0,1,false);
    check((fixture.Completed&1)!=0,"Sjorn progression: native hit event completes100primaryhits");
    SjornCombatEvents.OnHit(owner,enemy.healthComponent,1,1,true);
    check((fixture.Completed&2)!=0,"Sjorn progression: native primary kill event completes20kills");
    SjornCombatEvents.OnCast(owner,3);
    // A cast with id 3 touches no counter, so starting a drink animation cannot raise
    // SecondaryCasts.
    check(fixture.SecondaryCasts==29&&(fixture.Completed&4)==0,"Sjorn progression: starting/interrupted drink animation cannot farm completed brews");
    // The buff is added so that BrewApplied finds it and the following kill sees BrewActive. The
    // inner finally removes it even if an event throws.
    owner.AddBuff(Combat.Brew);
    try
    {
     SjornCombatEvents.OnBrewApplied(owner,3);
     SjornCombatEvents.OnHit(owner,enemy.healthComponent,0,1,true);
    }
    finally{owner.RemoveBuff(Combat.Brew);}
    check((fixture.Completed&4)!=0,"Sjorn progression: successfully applied brew event completes30drinks");
    check((fixture.Completed&8)!=0,"Sjorn progression: native brew status plus kill event completes20brewkills");
    SjornCombatEvents.OnCast(owner,6);
    check((fixture.Completed&16)!=0,"Sjorn progression: utility cast event completes20rolls");
    // Forcing the motor off the ground with upward velocity, then waiting two physics steps, lets
    // the motor report airborne before the kill event.
    owner.characterMotor.Motor.ForceUnground(0.1f);
    owner.characterMotor.velocity=Vector3.up*4f;
    yield return new WaitForFixedUpdate();
    yield return new WaitForFixedUpdate();
    SjornCombatEvents.OnHit(owner,enemy.healthComponent,0,1,true);
    check(!owner.characterMotor.isGrounded&&(fixture.Completed&32)!=0,"Sjorn progression: actual airborne motor plus kill event completes10airkills");
    SjornCombatEvents.OnHit(owner,enemy.healthComponent,9,1,true);
    // 0b01111111 is bits 0–6, meaning all seven counter milestones are set and the teleporter bit
    // is not.
    check((fixture.Completed&64)!=0&&fixture.Completed==0b01111111,"Sjorn progression: special event completes20specialkills; all7countmilestones live");
    var teleporter=TeleporterInteraction.instance;
    if(teleporter)
    {
     // Completed is cleared so the following checks isolate bit 7. The boss credit is planted
     // directly instead of going through Damage.
     fixture.Completed=0;fixture.Bosses[enemy.healthComponent]=new SjornRunProgress.BossCredit{Body=owner,Teleporter=teleporter};
     Death(new DamageReport(new DamageInfo{attacker=owner.gameObject,damage=1},enemy.healthComponent,1,1));
     check(fixture.PendingBody==owner&&fixture.PendingTeleporter==teleporter&&fixture.Completed==0,"Sjorn progression: contributed boss death qualifies without premature unlock");
     check(!CompleteTeleporter(fixture,teleporter,owner,false,true)&&!CompleteTeleporter(fixture,teleporter,owner,true,false)&&!CompleteTeleporter(fixture,teleporter,enemy,true,true),"Sjorn progression: unfinished/dead/wrong-owner teleporter fixtures reject reward");
     check(CompleteTeleporter(fixture,teleporter,owner,true,true)&&fixture.Completed==0b10000000,"Sjorn progression: same-owner completed living teleporter awards eighth milestone");
     fixture.PendingBody=owner;fixture.PendingTeleporter=teleporter;
     Death(new DamageReport(new DamageInfo{attacker=enemy.gameObject,damage=1},owner.healthComponent,1,1));
     check(!fixture.PendingBody&&!fixture.PendingTeleporter,"Sjorn progression: death clears pending boss qualification");
     fixture.Bosses[enemy.healthComponent]=new SjornRunProgress.BossCredit{Body=enemy,Teleporter=teleporter};
     Death(new DamageReport(new DamageInfo{attacker=owner.gameObject,damage=1},enemy.healthComponent,1,1));
     check(!fixture.PendingBody,"Sjorn progression: replaced contributing body cannot inherit qualification");
    }
    else check(false,"Sjorn progression: real stage teleporter available for boss fixtures");
    bool native=true;
    // Each bit on its own must satisfy its own identity and no other, which shows the
    // identity-to-bit mapping has no overlap.
    foreach(var rule in Rules){fixture.Completed=1u<<rule.Bit;native&=Complete(owner.master,rule.Identity)&&Rules.Where(r=>r!=rule).All(r=>!Complete(owner.master,r.Identity));}
    check(native,"Sjorn progression: all8 native unlock identities isolated");
    fixture.Completed=0;var primaryBefore=fixture.PrimaryHits;
    // Skill -1 and zero damage each fail Hit's guards, so PrimaryHits must not change.
    Hit(owner,enemy.healthComponent,-1,1);Hit(owner,enemy.healthComponent,0,0);
    check(fixture.PrimaryHits==primaryBefore,"Sjorn progression: passive/zero damage cannot count as primary hits");
    check(SuppressGrants,"Sjorn progression: validation grants suppressed");
   }
   finally
   {
    // The saved record replaces the fixture, then the body is moved back and stopped, whether or
    // not a check failed.
    records[owner.master]=saved;
    TeleportHelper.TeleportBody(owner,position);
    owner.characterMotor.velocity=Vector3.zero;
   }
  }
 }
 public abstract class SjornSkillAchievement : BaseAchievement
 {
  /// <summary>
  /// Unless grants are suppressed, installing the client achievement asks for server-side tracking.
  /// </summary>
  public override void OnInstall(){base.OnInstall();if(!SjornProgression.SuppressGrants)SetServerTracked(true);}
  public override void OnUninstall(){SetServerTracked(false);base.OnUninstall();}
 }
 public abstract class SjornSkillServerAchievement : BaseServerAchievement
 {
  private bool granted;private float next;
  public override void OnInstall(){base.OnInstall();RoR2Application.onUpdate+=Check;SjornProgression.Changed+=Changed;}
  public override void OnUninstall(){RoR2Application.onUpdate-=Check;SjornProgression.Changed-=Changed;base.OnUninstall();}
  /// <summary>
  /// A change for this user's own master clears the throttle and checks at once. Otherwise Check
  /// runs from the update hook at most every 0.2 s.
  /// </summary>
  private void Changed(CharacterMaster master){if(networkUser&&networkUser.master==master){next=0;Check();}}
  private void Check()
  {
   if(granted||SjornProgression.SuppressGrants||!NetworkServer.active||!Run.instance||!networkUser||Time.unscaledTime<next)return;
   next=Time.unscaledTime+.2f;
   // granted latches, so each installed instance calls Grant at most once.
   if(SjornProgression.Complete(networkUser.master,achievementDef.identifier)){granted=true;Grant();}
  }
 }
}
