/*
 * Runs the Asterius character's server-side Fury state and its achievement progress.
 * Plugin.Initialize binds two config entries and builds content, then installs Progression's
 * global event handlers and attaches validation. FuryController counts Fury stacks against one
 * focused target, mirrors them as buff stacks and serializes them to clients. Progression keeps
 * one AsteriusRunProgress per CharacterMaster for the current run and clears that table whenever
 * the run instance changes. Server damage, death and teleporter events feed those records, and the
 * milestone flags set on them are what IsCompleted reports.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using MonoMod.RuntimeDetour;
using EntityStates;


namespace Zenlelin.Asterius
{
public sealed class Plugin:MonoBehaviour
{ internal static ManualLogSource Log;
    public const string Guid="com.Zenlelin.Asterius",Version="0.1.0"; private ConfigFile Config; private ManualLogSource Logger;
    internal static ConfigEntry<bool> RequireAchievements,ReducedEffects;
    internal void Initialize(ManualLogSource logger)
    {
        // The config file is created with save-on-init enabled, and the logger is copied into the
        // static Log so static classes can write through it.
        Logger=logger; Config=new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath,Guid+".cfg"),true); Log=Logger;
        RequireAchievements=Config.Bind("Progression","Require alternate skill achievements",true,"Unlock eight additional skills through native achievements. Disable and restart for immediate skill access during playtesting; earned progress is preserved.");
        ReducedEffects=Config.Bind("Presentation","Reduced effects",false,"Reduce decorative fire and chain visual intensity without changing damage, ranges, timing or hit cues.");
        try
        {
            Content.Build();
        }
        catch(Exception e)
        {
            // On a build failure under the validate flag, a FAIL report is written to the BepInEx
            // root and the application quits.
            if(Environment.GetCommandLineArgs().Contains("--asterius-validate"))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.BepInExRootPath,"asterius-validation.txt"),"FAIL Content registration: "+e+"\nRESULT FAIL failures=1\n");
                Application.Quit();
            }
            // Rethrown in every case, so progression install and validation never run when content
            // registration fails.
            throw;
        }
        // Content.Build runs first, so by this point any content it registers exists before the
        // global handlers start firing.
        Progression.Install(); Validation.Attach(gameObject); Logger.LogInfo("Asterius 0.1.0 by Zenlelin: twelve skills, Blood Feud, native achievements and the supplied minotaur model.");
    }
     private static void RegisterNetworkRequirement()
{
// Appends "com.Zenlelin.Asterius;0.1.0" to the game's network mod list.
RoR2.NetworkModCompatibilityHelper.networkModList =
    RoR2.NetworkModCompatibilityHelper.networkModList.Append(Plugin.Guid + ";" + Plugin.Version);
}
     /// <summary>
     /// Detaches the combat and progression hooks and removes the load callback when the plugin
     /// object is destroyed.
     /// </summary>
     private void OnDestroy(){ CombatContent.Dispose();Progression.Dispose();RoR2.RoR2Application.onLoad-=RegisterNetworkRequirement; }
}
/// <summary>
/// Server-authoritative Fury for one body, kept as a stack count, a focus target and deadlines
/// measured in Time.fixedTime.
/// </summary>
public sealed class FuryController:NetworkBehaviour
{
 /// <summary>
 /// OnEnable and OnDisable keep this set current, so OnDeath can find every controller focused on a
 /// victim that just died.
 /// </summary>
 static readonly System.Collections.Generic.HashSet<FuryController> instances=new();
 /// <summary>
 /// expires is 4 seconds after the last strike, carryUntil is a 3 second grace period after the
 /// focus dies, and breakUntil marks the end of Break.
 /// </summary>
 RoR2.CharacterBody body; float expires,carryUntil,breakUntil;
 public int Stacks{get;private set;}
 public RoR2.HealthComponent Focus{get;private set;}
 public int ConsecutiveHits{get;private set;}
 public bool Active=>Stacks>0;public bool BreakActive=>Time.fixedTime<breakUntil;
 public bool ChainwheelWinding; public int SwingSequence,RhythmSequence,PrimaryCasts,PrimaryHits;
 void Awake()=>body=GetComponent<RoR2.CharacterBody>();
 void OnEnable()=>instances.Add(this);
 void OnDisable()=>instances.Remove(this);
 void FixedUpdate()
 {
  // State only changes on the server; clients receive it through OnDeserialize.
  if(!NetworkServer.active)return;
  if(!body||!body.healthComponent||!body.healthComponent.alive){Clear();return;}
  // Fury lapses only outside Break and only once both deadlines have passed. For example, a strike
  // at t=10 sets expires to 14; if the focus dies at 12, OnDeath moves both deadlines to 15, so
  // Fury clears at 15.
  if(!BreakActive&&Stacks>0&&Time.fixedTime>=expires&&Time.fixedTime>=carryUntil)Clear();
  // Removes the Break buff once breakUntil has passed, whether Break ended naturally or not.
  if(!BreakActive&&body.HasBuff(CombatContent.BreakBuff))body.RemoveBuff(CombatContent.BreakBuff);
 }
 internal void RegisterStrike(List<RoR2.HealthComponent> victims,bool defaultPrimary)
 {
  if(!NetworkServer.active||victims.Count==0)return;
  // Keeps the current focus if it was hit. Otherwise it picks the victim closest to the aim
  // direction, scored as 1 minus the dot product: dot 0.9 scores 0.1 and beats dot 0.5, which
  // scores 0.5. Ties go to the lowest netId, so the choice is deterministic.
  var next=Focus&&victims.Contains(Focus)?Focus:victims.OrderBy(h=>1-Vector3.Dot((h.body.corePosition-body.aimOrigin).normalized,CombatUtility.Direction(body))).ThenBy(h=>h.body.netId.Value).First();
  // A strike counts as the same target only while Fury on that focus is still live, that is before
  // expiry or during Break.
  bool same=Focus==next&&(BreakActive||Time.fixedTime<expires);var carry=Time.fixedTime<carryUntil;
  if(!same)
  {
   ConsecutiveHits=0;
   // Switching target always resets the consecutive count. Stacks survive the switch only inside
   // the carry window or during Break.
   if(!carry&&!BreakActive) Stacks=0;
  }
  // Stacks are capped at 10, so 9 becomes 10 and 10 stays 10. If this strike left the target dead,
  // a 3 second carry starts so Fury can move to a new target.
  Focus=next;ConsecutiveHits++;Stacks=Mathf.Min(10,Stacks+1);PrimaryHits++;expires=Time.fixedTime+4f;carryUntil=next.alive?0:Time.fixedTime+3f;SyncBuffs();
  var record=GetComponent<AsteriusProgress>();
  if(record)record.PrimaryStrike(next,victims.Count,defaultPrimary);
  // During Break, every strike also calls CombatUtility.Area at the focus's core position.
  if(BreakActive)CombatUtility.Area(body,next.body.corePosition,3,1f,.2f);
 }
 internal void BeginBreak()
 {
  if(!NetworkServer.active)return;
  // Break adds 5 stacks with the same cap (7 becomes 10) and lasts 7 seconds. Expiry is set 4
  // seconds past its end, so stacks last 11 seconds without further hits.
  Stacks=Mathf.Min(10,Stacks+5);breakUntil=Time.fixedTime+7f;expires=breakUntil+4f;
  if(!body.HasBuff(CombatContent.BreakBuff))body.AddBuff(CombatContent.BreakBuff);
  SyncBuffs();
 }
 /// <summary>
 /// Resets every counter and deadline, then brings the buffs and network state into line.
 /// </summary>
 public void Clear(){if(!NetworkServer.active)return;Stacks=ConsecutiveHits=0;Focus=null;expires=carryUntil=breakUntil=0;SyncBuffs();if(body&&body.HasBuff(CombatContent.BreakBuff))body.RemoveBuff(CombatContent.BreakBuff);}
 void SyncBuffs()
 {
  // Adds or removes FuryBuff stacks one at a time until the count equals Stacks, then recalculates
  // stats. Dirty bit 1 queues serialization.
  if(body)
  {
   while(body.GetBuffCount(CombatContent.FuryBuff)>Stacks)body.RemoveBuff(CombatContent.FuryBuff);
   while(body.GetBuffCount(CombatContent.FuryBuff)<Stacks)body.AddBuff(CombatContent.FuryBuff);
   body.RecalculateStats();
  }
  SetDirtyBit(1);
 }
 internal static void OnDeath(DamageReport report)
 {
  if(!NetworkServer.active)return;
  // Each controller focused on the dead victim gets a 3 second carry. Expiry is pulled to the same
  // time, so the stacks last exactly until then unless a new strike lands.
  foreach(var c in instances)if(c&&c.Focus==report.victim){c.carryUntil=Time.fixedTime+3f;c.expires=c.carryUntil;c.SetDirtyBit(1);}
 }
 /// <summary>
 /// Stacks fit in a byte because of the 10 cap. Break is sent as seconds remaining, because the two
 /// machines' fixedTime clocks differ. Returning true means every call sends data.
 /// </summary>
 public override bool OnSerialize(NetworkWriter writer,bool initialState)
 {writer.Write((byte)Stacks);writer.Write(Focus&&Focus.body?Focus.body.netId:NetworkInstanceId.Invalid);writer.Write(ConsecutiveHits);writer.Write(Mathf.Max(0,breakUntil-Time.fixedTime));return true;}
 /// <summary>
 /// Rebuilds breakUntil against this machine's clock. expires and carryUntil are not sent, and
 /// FixedUpdate's expiry logic runs only on the server.
 /// </summary>
 public override void OnDeserialize(NetworkReader reader,bool initialState)
 {Stacks=reader.ReadByte();var target=ClientScene.FindLocalObject(reader.ReadNetworkId());Focus=target?target.GetComponent<RoR2.HealthComponent>():null;ConsecutiveHits=reader.ReadInt32();breakUntil=Time.fixedTime+reader.ReadSingle();}
}
/// <summary>
/// Per-master progress toward milestones. Its fields are either per life (cleared by ResetLife) or
/// kept for the whole run.
/// </summary>
internal sealed class AsteriusRunProgress
{
 /// <summary>
 /// Milestone flags earned this run. They are only ever OR-ed in and never cleared here.
 /// </summary>
 internal AsteriusMilestone Completed;
 internal uint ConsecutiveHits,BestConsecutiveHits,SuccessfulPulls,SuccessfulRushes,LargestSwing,LargestSlam,LargestRush,FurnaceKills,BestFurnaceKills;
 /// <summary>
 /// Starting at -100 means a first primary strike can never fall inside the 4 second same-target
 /// window.
 /// </summary>
 internal float LastPrimaryAt=-100;internal RoR2.HealthComponent PrimaryTarget;
 internal RoR2.CharacterBody LifeBody,FurnaceBody;internal readonly HashSet<RoR2.HealthComponent> FurnaceVictims=new();
 internal uint FurnaceCast;internal float FurnaceStartedAt;
 /// <summary>
 /// Maps each boss's health component to the teleporter that was active when this record's owner
 /// damaged it.
 /// </summary>
 internal readonly Dictionary<RoR2.HealthComponent,RoR2.TeleporterInteraction> BossContributions=new();
 internal RoR2.TeleporterInteraction PendingTeleporter;internal RoR2.CharacterBody PendingBossBody;
 /// <summary>
 /// Binding the same body is a no-op; a new body resets all per-life state first.
 /// </summary>
 internal void BindLife(RoR2.CharacterBody body){if(LifeBody==body)return;ResetLife();LifeBody=body;}
 /// <summary>
 /// Clears per-life state only. Completed, the Best and Largest records, and the run-wide pull and
 /// rush counters survive death.
 /// </summary>
 internal void ResetLife()
 {PrimaryTarget=null;ConsecutiveHits=0;LastPrimaryAt=-100;LifeBody=null;FurnaceBody=null;FurnaceVictims.Clear();FurnaceKills=0;PendingTeleporter=null;PendingBossBody=null;BossContributions.Clear();}
 internal void Primary(RoR2.HealthComponent target,int uniqueVictims,bool defaultPrimary,float now,int canonicalConsecutive=0)
 {
  if(!target||uniqueVictims<=0)return;
  // A positive canonical count overrides the tally. Otherwise the count is +1 for the same target
  // within 4 seconds and 1 on anything else: a hit at 10 then 13.5 continues, a hit at 14.1
  // restarts.
  ConsecutiveHits=(uint)(canonicalConsecutive>0?(uint)canonicalConsecutive:PrimaryTarget==target&&now-LastPrimaryAt<=4f?ConsecutiveHits+1:1);
  PrimaryTarget=target;LastPrimaryAt=now;BestConsecutiveHits=Math.Max(BestConsecutiveHits,ConsecutiveHits);
  if(ConsecutiveHits>=20)Completed|=AsteriusMilestone.RendingRhythm;
  // Only the default primary feeds the swing record and the three-victim Chainwheel milestone.
  if(defaultPrimary){LargestSwing=Math.Max(LargestSwing,(uint)uniqueVictims);if(uniqueVictims>=3)Completed|=AsteriusMilestone.Chainwheel;}
 }
 internal void Slam(int uniqueVictims,bool successfulPull)
 {if(uniqueVictims<=0)return;LargestSlam=Math.Max(LargestSlam,(uint)uniqueVictims);if(uniqueVictims>=4)Completed|=AsteriusMilestone.CrossedVerdict;if(successfulPull&&++SuccessfulPulls>=10)Completed|=AsteriusMilestone.CrucibleTether;}
 internal void Rush(int uniqueVictims)
 {if(uniqueVictims<=0)return;LargestRush=Math.Max(LargestRush,(uint)uniqueVictims);if(uniqueVictims>=5)Completed|=AsteriusMilestone.Earthbreaker;if(++SuccessfulRushes>=10)Completed|=AsteriusMilestone.IronAnchor;}
 /// <summary>
 /// Starts a new aura window and discards the kills counted in the previous one.
 /// </summary>
 internal void BeginAura(RoR2.CharacterBody body,uint cast,float now){FurnaceBody=body;FurnaceCast=cast;FurnaceStartedAt=now;FurnaceVictims.Clear();FurnaceKills=0;}
 /// <summary>
 /// A kill counts only for the current body and cast, within 6.25 seconds of the start, and only
 /// once per victim because HashSet.Add rejects repeats.
 /// </summary>
 internal void AuraKill(RoR2.CharacterBody body,uint cast,RoR2.HealthComponent victim,float now)
 {if(!victim||body!=FurnaceBody||cast!=FurnaceCast||now-FurnaceStartedAt>6.25f||!FurnaceVictims.Add(victim))return;FurnaceKills=(uint)FurnaceVictims.Count;BestFurnaceKills=Math.Max(BestFurnaceKills,FurnaceKills);if(FurnaceKills>=8)Completed|=AsteriusMilestone.PyreOfLabyrinth;}
 /// <summary>
 /// Only bosses this record damaged count, and each is removed so it is handled once. The result
 /// stays pending only if that teleporter is still the current one and the owner is alive at 10 or
 /// more Fury.
 /// </summary>
 internal void BossDied(RoR2.HealthComponent victim,RoR2.CharacterBody owner,int fury)
 {if(!victim||!BossContributions.TryGetValue(victim,out var teleporter))return;BossContributions.Remove(victim);if(teleporter&&teleporter==RoR2.TeleporterInteraction.instance&&owner&&owner.healthComponent&&owner.healthComponent.alive&&fury>=10){PendingTeleporter=teleporter;PendingBossBody=owner;}}
   internal void CompleteTeleporter(
    RoR2.TeleporterInteraction teleporter,
    RoR2.CharacterBody body,
    bool completed,
    bool alive)
 {
  // BreakChains needs the same teleporter and body as the pending boss kill, a completed event and
  // a living body. The pending state is cleared once granted.
  if(teleporter
     && teleporter == PendingTeleporter
     && body
     && body == PendingBossBody
     && completed
     && alive)
  {
   Completed |= AsteriusMilestone.BreakChains;
   PendingTeleporter = null;
   PendingBossBody = null;
  }
 }
}
internal static class Progression
{
 /// <summary>
 /// Achievement ids are "Zenlelin.Asterius." plus the rule key, matching the unlockable's
 /// cachedName.
 /// </summary>
 internal static readonly List<Rule> Rules=new(); internal sealed class Rule{internal string Key,Title,Description;internal string Achievement=>"Zenlelin.Asterius."+Key;internal RoR2.UnlockableDef Unlockable; internal AsteriusMilestone Milestone;}
 /// <summary>
 /// Under either validate flag, Notify raises no progress events.
 /// </summary>
 internal static readonly bool SuppressGrants=Environment.GetCommandLineArgs().Contains("--asterius-validate")||Environment.GetCommandLineArgs().Contains("--pantheon-validate");
 /// <summary>
 /// Records are keyed by master and tied to trackedRun; a run change empties them.
 /// </summary>
 static readonly Dictionary<RoR2.CharacterMaster,AsteriusRunProgress> Records=new(); static RoR2.Run trackedRun;static bool installed;internal static event Action<RoR2.CharacterMaster> OnProgressChanged;
 internal static void Build()
 {
  // Returns early once rules exist, so repeated builds do not register duplicate unlockables or
  // tokens.
  if(Rules.Count>0)return;
  Add("RendingRhythm","One Grudge","As Asterius, land 20 primary strikes on the same living enemy without switching focus or letting Fury expire, in one life.","rhythm",AsteriusMilestone.RendingRhythm);
  Add("Chainwheel","Room to Swing","As Asterius, damage three distinct enemies with one Bound Blades strike.","chainwheel",AsteriusMilestone.Chainwheel);
  Add("CrucibleTether","Come Closer","As Asterius, complete ten successful Sentence of Iron pulls and slams in one run.","tether",AsteriusMilestone.CrucibleTether);
  Add("CrossedVerdict","Shared Sentence","As Asterius, damage four distinct enemies with one Sentence of Iron slam.","verdict",AsteriusMilestone.CrossedVerdict);
  Add("Earthbreaker","Through the Herd","As Asterius, damage five distinct enemies with one Bull Rush.","earthbreaker",AsteriusMilestone.Earthbreaker);
  Add("IronAnchor","Unstoppable","As Asterius, complete ten Bull Rush casts that each damage an enemy during one run.","anchor",AsteriusMilestone.IronAnchor);
  Add("PyreOfLabyrinth","Feed the Furnace","As Asterius, kill eight distinct enemies with one Heart of the Furnace activation.","pyre",AsteriusMilestone.PyreOfLabyrinth);
  Add("BreakChains","No Equal","As Asterius, help defeat a teleporter boss while at ten Fury, then stay alive until that teleporter event completes.","breakchains",AsteriusMilestone.BreakChains);
  // With no milestone, IsCompleted always returns false for this rule; IsMainEscape is the
  // separate check for this ending.
  Add("AshenSovereign","Ashen Sovereign","Complete the main escape ending as Asterius.","ashen",AsteriusMilestone.None);
 }
 private static void Add(string key,string title,string description,string icon,AsteriusMilestone flag)
 {
  // For example, key "Chainwheel" gives ZENLELIN_ASTERIUS_CHALLENGE_CHAINWHEEL, plus a _DESC
  // variant for the description.
  string token="ZENLELIN_ASTERIUS_CHALLENGE_"+key.ToUpperInvariant();
  LanguageAPI.Add(token,title);LanguageAPI.Add(token+"_DESC",description);
  var u=ScriptableObject.CreateInstance<UnlockableDef>();u.cachedName="Zenlelin.Asterius."+key;u.nameToken=token;u.achievementIcon=SkillIcons.Load(icon);u.getHowToUnlockString=()=>description;u.getUnlockedString=()=>title;ContentAddition.AddUnlockableDef(u);
  Rules.Add(new Rule{Key=key,Title=title,Description=description,Unlockable=u,Milestone=flag});
  // Achievement name and description tokens are derived from the upper-cased cachedName.
  LanguageAPI.Add("ACHIEVEMENT_"+u.cachedName.ToUpperInvariant()+"_NAME",title);LanguageAPI.Add("ACHIEVEMENT_"+u.cachedName.ToUpperInvariant()+"_DESCRIPTION",description);
 }
 /// <summary>
 /// First throws for an unknown key, so only keys added in Build may be passed.
 /// </summary>
 internal static UnlockableDef For(string key)=>Rules.First(r=>r.Key==key).Unlockable;
 internal static AsteriusRunProgress Record(RoR2.CharacterMaster master)
 {
  if(!master)return null;
  // Records from a previous run are dropped lazily the first time the new run is seen here.
  if(trackedRun!=RoR2.Run.instance){Records.Clear();trackedRun=RoR2.Run.instance;}
  if(!Records.TryGetValue(master,out var record))Records.Add(master,record=new AsteriusRunProgress());
  return record;
 }
 internal static bool IsCompleted(RoR2.CharacterMaster master,string achievement)
 {
  // Reports false whenever the run has changed since the records were last bound to it.
  if(!master || trackedRun!=RoR2.Run.instance)return false;
  var rule=Rules.FirstOrDefault(r=>r.Achievement==achievement);
  return rule!=null && rule.Milestone!=AsteriusMilestone.None && Records.TryGetValue(master,out var record) && (record.Completed&rule.Milestone)!=0;
 }
 /// <summary>
 /// True only for the winning main ending, with the given body equal to the registered Asterius
 /// body index.
 /// </summary>
 internal static bool IsMainEscape(RoR2.GameEndingDef ending,RoR2.BodyIndex body)=>ending&&ending==RoR2.RoR2Content.GameEndings.MainEnding&&ending.isWin&&RoR2.BodyCatalog.FindBodyIndex("ZenlelinAsteriusBody")is{} index&&index!=RoR2.BodyIndex.None&&body==index;
 internal static void Notify(RoR2.CharacterMaster master){if(master&&!SuppressGrants)OnProgressChanged?.Invoke(master);}
 internal static void Install()
 {
  // Guarded so the handlers are subscribed once even if Install is called again.
  if(installed)return;installed=true;RoR2.GlobalEventManager.onServerDamageDealt+=Damage;RoR2.GlobalEventManager.onCharacterDeathServer+=Death;RoR2.TeleporterInteraction.onTeleporterChargedGlobal+=TeleporterCharged;RoR2.Run.onRunStartGlobal+=Reset;RoR2.Run.onRunDestroyGlobal+=Reset;
 }
 internal static void Dispose()
 {
  // Mirrors Install and also discards all records.
  if(!installed)return;installed=false;RoR2.GlobalEventManager.onServerDamageDealt-=Damage;RoR2.GlobalEventManager.onCharacterDeathServer-=Death;RoR2.TeleporterInteraction.onTeleporterChargedGlobal-=TeleporterCharged;RoR2.Run.onRunStartGlobal-=Reset;RoR2.Run.onRunDestroyGlobal-=Reset;Records.Clear();trackedRun=null;
 }
 static void Reset(RoR2.Run run)
 {
  // Runs at both run start and run destroy, so no record outlives its run.
  Records.Clear();trackedRun=RoR2.Run.instance;
 }

 static void Damage(RoR2.DamageReport report)
 {
  // Ignores non-positive, friendly and incomplete reports, and any attacker without
  // AsteriusProgress.
  if(!NetworkServer.active || report==null || report.damageDealt<=0 || report.isFriendlyFire || !report.attackerBody || !report.victimBody || !report.victimMaster)return;
  var owner=report.attackerBody.GetComponent<AsteriusProgress>();if(!owner)return;
  var teleporter=RoR2.TeleporterInteraction.instance;
  // Records a contribution only when the victim belongs to the active teleporter's boss squad;
  // later hits overwrite the same entry.
  if(teleporter && !teleporter.isIdle && teleporter.bossGroup && teleporter.bossGroup.combatSquad && teleporter.bossGroup.combatSquad.ContainsMember(report.victimMaster))
  {
   var record=owner.ServerRecord;if(record!=null)record.BossContributions[report.victimBody.healthComponent]=teleporter;
  }
 }
 static void Death(RoR2.DamageReport report)
 {
  if(!NetworkServer.active || report==null || !report.victimBody)return;
  var dead=report.victimBody.healthComponent;
  // Iterates over a copy so destroyed masters can be removed mid-loop. Every remaining record is
  // offered the death with its body's current Fury.
  foreach(var pair in Records.ToArray()){if(!pair.Key){Records.Remove(pair.Key);continue;}var body=pair.Key.GetBody();var fury=body?body.GetComponent<FuryController>():null;pair.Value.BossDied(dead,body,fury?fury.Stacks:0);}
  var victim=report.victimBody.GetComponent<AsteriusProgress>();
  // When an Asterius dies, its per-life progress is reset and its snapshot refreshed.
  if(victim){var record=victim.ServerRecord;if(record!=null)record.ResetLife();victim.RefreshSnapshot();}
 }
 static void TeleporterCharged(RoR2.TeleporterInteraction teleporter)
 {
  if(!NetworkServer.active)return;
  foreach(var pair in Records.ToArray())
  {
   if(!pair.Key)continue;
   var body=pair.Key.GetBody();
   TryCompleteTeleporter(pair.Value,body,teleporter);
   var owner=body?body.GetComponent<AsteriusProgress>():null;
   if(owner)owner.RefreshSnapshot();
  }
 }
 internal static void TryCompleteTeleporter(AsteriusRunProgress record,RoR2.CharacterBody body,RoR2.TeleporterInteraction teleporter)
 {
  if(record==null)return;
  // The event counts as complete when the teleporter is charged and has no boss squad or a squad
  // with no members left.
  var completed=teleporter&&teleporter.isCharged&&(!teleporter.bossGroup||!teleporter.bossGroup.combatSquad||teleporter.bossGroup.combatSquad.memberCount==0);
  record.CompleteTeleporter(teleporter,body,completed,body&&body.healthComponent&&body.healthComponent.alive);
 }
}
}
