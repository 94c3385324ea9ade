/*
 * Runs a two-process boss validation session, host or remote peer, driven by command-line flags,
 * and writes results into a shared coordination folder. Attach adds the component only when the
 * flags ask for it. Awake reads the role flags, opens the result log and optional observation TSV,
 * installs hooks and starts Guarded, which steps Scenario as a stack of nested coroutines. Check
 * and the exception log handler both add to the shared failures count, and Update enforces a
 * realtime deadline. The placement coroutines warp the owner's body to terrain spots picked by
 * raycasts, and the string builders read engine and boss fields, some through reflection.
 */
#pragma warning disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using LeTai.Asset.TranslucentImage;
using R2API;
using RoR2;
using RoR2.ConVar;
using RoR2.Audio;
using RoR2.CharacterAI;
using RoR2.EntityLogic;
using RoR2.Items;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RoR2.UI.MainMenu;
using RoR2.WwiseUtils;
using BepInEx;
using MonoMod.RuntimeDetour;

namespace Zenlelin.PrismantleBoss {
 sealed partial class BossPeerValidation : MonoBehaviour {
  /// <summary>
  /// Logs one line on whether the utility skill could fire against the AI's current enemy. It asks
  /// BaseAI's own driver filter through reflection and sets that beside stock, cooldown, geometry
  /// and line of sight. It returns after a log line when the AI, utility skill or enemy object is
  /// missing.
  /// </summary>
  void TraceNativeRushEligibility(CharacterBody boss){
   var ai = boss && boss.master ? boss.master.GetComponent<BaseAI>() : null;
   var loc = boss ? boss.GetComponent<SkillLocator>() : null;
   var utility = loc ? loc.utility : null;
   var gate = boss ? boss.GetComponent<PrismantleNavigationGate>() : null;
   if(!ai || !utility || !ai.currentEnemy.gameObject){ Write("REALTP native rush eligibility missing AI/utility/currentEnemy"); return; }
   var driver = ai.skillDrivers.FirstOrDefault(d=>d && d.skillSlot == SkillSlot.Utility);
   var filter = typeof(BaseAI).GetMethod("GameObjectPassesSkillDriverFilters", BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
   // The third slot receives the filter's distance output: reflection copies out arguments back
   // into this array. If the driver or method is missing, Invoke is skipped and the slot stays 0f.
   object[] pass = { ai.currentEnemy, driver, 0f };
   bool passes = driver && filter != null && (bool)filter.Invoke(ai, pass);
   float sqr = (float)pass[2];
   var nativeBody = ai.currentEnemy.characterBody;
   // Aim point preference is the enemy's best hurt box, then its body core, then its bare
   // transform.
   var nativeTarget = ai.currentEnemy.bestHurtBox ? ai.currentEnemy.bestHurtBox.transform.position : nativeBody ? nativeBody.corePosition : ai.currentEnemy.gameObject.transform.position;
   var selectedDriver = typeof(BaseAI).GetField("selectedSkilldriverName", BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
   var direction = nativeBody ? nativeBody.corePosition - boss.corePosition : nativeTarget - boss.corePosition;
   var weaponState = boss.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName=="Weapon");
   // The square root is taken of Max(0, sqr) because the radius subtraction can make the effective
   // square negative.
   Write("REALTP AUTHORITATIVE rush eligibility stock="+utility.stock+" required="+utility.skillDef.requiredStock+" cooldownRemaining="+utility.cooldownRemaining+" chosenDriver="+(selectedDriver!=null?selectedDriver.GetValue(ai):"unavailable")+" enemy="+ai.currentEnemy.gameObject.name+" nativeTargetNetId="+Net(nativeBody)+" ownerNetId="+Net(encounterPlayer)+" bossFoot="+boss.footPosition+" targetFoot="+(nativeBody?nativeBody.footPosition:Vector3.zero)+" aimOrigin="+boss.aimOrigin+" actualBestBullseye="+nativeTarget+" invCurrentScale="+boss.invCurrentScale+" bossRadius="+boss.radius+" targetRadius="+(nativeBody?nativeBody.radius:0f)+" nativeEffectiveSqr="+sqr+" nativeEffectiveDistance="+Mathf.Sqrt(Mathf.Max(0f,sqr))+" actualNativeDriverFilter="+passes+" targetLoS="+ai.currentEnemy.hasLoS+" gateReady="+(gate&&gate.Ready)+" actualTargetClearPath="+PrismantleNavigationGate.ClearPath(boss,direction)+" nativeUtilityIsReady="+utility.IsReady()+" weapon="+(weaponState&&weaponState.state!=null?weaponState.state.GetType().Name:"none")+" predictionIsNotMeasurement=True");
  }
	  /// <summary>
	  /// Searches up to 24 headings around the boss for a spot where the owner can stand to draw
	  /// attack id. Range is 7 for id 1, 45 for id 0 and 18 otherwise. A heading is rejected if any
	  /// of these fail: a clear rush path (id 2 only), level ground near the boss's foot height,
	  /// the rush distance window (id 2 only), world line of sight from the boss's aim, or a free
	  /// capsule. The first heading that passes is used.
	  /// </summary>
	  IEnumerator PlaceOwnerForAttack(CharacterBody owner, CharacterBody boss, int id, int attempt = 0) {
	   float desiredRange = id == 1 ? 7f : id == 0 ? 45f : 18f;
	   Vector3 placement = Vector3.zero;
	   bool found = false;
	   float rushEffectiveSqr = -1f;
	   int nPathRejected = 0, nSupportRejected = 0, nRangeRejected = 0, nWorldLOSRejected = 0, nCapsuleRejected = 0, nChecked = 0;
	   for(int i=0;i<24 && !found;i++){
	    nChecked++;
	    // Each retry turns the sweep by 45°, so retries start from new headings; for example
	    // attempt 1 with i=2 tests 2*15+45 = 75°.
	    var heading = Quaternion.AngleAxis(i*15f+attempt*45f, Vector3.up) * Vector3.forward;
	    if(id == 2 && !PrismantleNavigationGate.ClearPath(boss, heading)){ nPathRejected++; continue; }
	    var probeOrigin = boss.footPosition + heading * desiredRange + Vector3.up*12f;
	    RaycastHit hit;
	    // The ray starts 12 above the probe point and reaches 28 down. A hit needs a normal y of
	    // at least 0.75, which limits slope to about 41°, and must be within 3 units of the boss's
	    // foot height.
	    if(!Physics.Raycast(probeOrigin, Vector3.down, out hit, 28f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.75f || Mathf.Abs(hit.point.y - boss.footPosition.y) > 3f){ nSupportRejected++; continue; }
	    // Lifts the ground point by the owner's core-to-foot height, at least 1, so the sight test
	    // aims at the torso rather than the ground.
	    var candidate = hit.point + Vector3.up * Mathf.Max(1f, owner.corePosition.y - owner.footPosition.y);
	    if(id == 2){
	     // Estimates the distance the AI will measure: the owner's hurt box moved by the same
	     // offset as the feet, taken from the boss's aim, scaled by invCurrentScale and squared,
	     // minus both radii squared. Example: scaled offset 20, boss radius 3, owner radius 1
	     // gives 400-9-1 = 390.
	     float effectiveSqr = (((owner.mainHurtBox?owner.mainHurtBox.transform.position:owner.corePosition) + (hit.point-owner.footPosition) - boss.aimOrigin) * boss.invCurrentScale).sqrMagnitude - boss.radius*boss.radius - owner.radius*owner.radius;
	     // 225..961 keeps the effective distance between 15 and 31. Values that are not finite are
	     // rejected too.
	     if(!PrismantleBeastAssets.Finite(effectiveSqr) || effectiveSqr < 225f || effectiveSqr > 961f){ nRangeRejected++; continue; }
	     // Holds the latest candidate that passed the range test, and that candidate may still
	     // fail the sight or capsule checks after it.
	     rushEffectiveSqr = effectiveSqr;
	    }
	    if(Physics.Linecast(boss.aimOrigin, candidate, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)){ nWorldLOSRejected++; continue; }
	    if(Physics.CheckCapsule(hit.point + Vector3.up*0.5f, hit.point + Vector3.up*2f, 0.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)){ nCapsuleRejected++; continue; }
	    placement = hit.point;
	    found = true;
	   }
	   Write("REALTP owner placement rejection counts requested="+id+" checked="+nChecked+" path="+nPathRejected+" supportSlopeHeight="+nSupportRejected+" nativeEffectiveDistance="+nRangeRejected+" worldLOS="+nWorldLOSRejected+" playerCapsuleOverlap="+nCapsuleRejected+" found="+found+" actualBossFoot="+boss.footPosition+" actualAim="+boss.aimOrigin);
	   EncounterRequire(found,"terrain-supported clear owner placement for natural attack="+id+" desiredRange="+desiredRange+" rush production route gate applied="+(id==2)+" predictedNativeEffectiveDistance="+Mathf.Sqrt(Mathf.Max(0f,rushEffectiveSqr))+" bossAim="+boss.aimOrigin+" bossRadius="+boss.radius+" ownerRadius="+owner.radius+" invCurrentScale="+boss.invCurrentScale);
	   // Transform-to-foot offset, so the teleport puts the feet on the hit point with 0.1
	   // clearance.
	   var footOffset=owner.transform.position.y-owner.footPosition.y;
	   Write("REALTP FIXTURE owner-only target relocation to elicit attack="+id+" range="+desiredRange+" from="+owner.footPosition+" supportedFoot="+placement+" owner warp does not force state/cooldown; server setup-only AI lease; NOT traversal or unassisted encounter-balance proof");
	   // Clears movement input before the warp, so that no held input moves the body away from the
	   // chosen spot.
	   owner.inputBank.moveVector = Vector3.zero;
	   TeleportHelper.TeleportBody(owner, placement + Vector3.up * (footOffset + 0.1f));
	   // Pushes the new transform into physics so later queries see it at once. The 0.35s realtime
	   // wait lets the motor settle before the grounded check.
	   Physics.SyncTransforms();
	   yield return new WaitForSecondsRealtime(0.35f);
	   EncounterRequire(owner.characterMotor && owner.characterMotor.isGrounded,"native owner placement settled for natural attack="+id);
	  }
	  /// <summary>
	  /// Finds the local user's body that has effective authority and warps it to ground just
	  /// beside the teleporter, sampled by a ray from 10 up over a 30-unit reach.
	  /// </summary>
	  IEnumerator RemoteReturnToHoldout() {
	   var owner = RoR2.LocalUserManager.readOnlyLocalUsersList.Select(u=>u.cachedBody).FirstOrDefault(b=>b && Util.HasEffectiveAuthority(b.gameObject));
	   EncounterRequire(owner && owner.inputBank && encounterTp, "owner return after range fixtures");
	   RaycastHit hit;
	   // Vector3.back is world -Z, not relative to the teleporter's facing.
	   var ray = encounterTp.transform.position + Vector3.back*2.2f;
	   var support = Physics.Raycast(ray + Vector3.up*10f, Vector3.down, out hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
	   EncounterRequire(support, "native terrain support inside holdout after attack trials");
	   var footOffset = owner.transform.position.y - owner.footPosition.y;
	   Write("REALTP FIXTURE owner-only return to actual TP holdout support="+hit.point);
	   TeleportHelper.TeleportBody(owner, hit.point + Vector3.up*(footOffset+0.1f));
	   Physics.SyncTransforms();
	   yield return new WaitForSecondsRealtime(0.35f);
	  }
  /// <summary>
  /// Builds the tab-separated tail of an encounter observation row, role through
  /// pendingRootMotionZ, in header order. It also adds the active beast clip to
  /// encounterObservedClips as a side effect.
  /// </summary>
  string EncounterAttackFields(CharacterBody boss, PrismantleAttackState state){
   var assets = EncounterAssets(boss);
   if(assets && assets.Motion && !string.IsNullOrEmpty(assets.Motion.ActiveClip)) encounterObservedClips.Add(assets.Motion.ActiveClip);
   var presentation = boss.GetComponent<PrismantleCombatPresentation>();
   var pulses = typeof(PrismantleCombatPresentation).GetField("impactPulses", BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
   // Net ids of crystal projectiles owned by this boss, with zeros dropped and sorted ascending,
   // so host and client rows list them in the same order.
   var crystals = FindObjectsOfType<ProjectileController>().Where(p=>p && p.owner == boss.gameObject && p.name.Contains("ZenlelinPrismantleCrystal")).Select(p=>{ var identity = p.GetComponent<NetworkIdentity>(); return identity ? identity.netId.Value : 0u; }).Where(n=>n != 0u).OrderBy(n=>n).ToArray();
   var direction = state != null ? state.Direction : Vector3.zero;
   var rush = state as BasaltRush;
   var input = boss.inputBank ? boss.inputBank.moveVector : Vector3.zero;
   var motor = boss.characterMotor;
   var motorMove = motor ? motor.moveDirection : Vector3.zero;
   var motorVelocity = motor ? motor.velocity : Vector3.zero;
   var rootMotion = motor ? motor.rootMotion : Vector3.zero;
   // With no state the attack id is -1 and the identity 0. Otherwise the state object's hash code
   // stands as its local identity.
   return (host?"server":"remoteOwner")+"\t"+(state!=null?state.AttackId:-1)+"\t"+(state!=null?state.GetHashCode():0)+"\t"+Number(direction.x)+"\t"+Number(direction.y)+"\t"+Number(direction.z)+"\t"+(presentation&&pulses!=null?(int)pulses.GetValue(presentation):0)+"\t"+string.Join(",",crystals.Select(n=>n.ToString()).ToArray())+"\t"+(rush!=null?Number(rush.ActualTravel):"0")+"\t"+(assets&&assets.Motion?assets.Motion.ActiveClip:"none")+"\t"+(assets&&assets.Motion?Number(assets.Motion.NormalizedTime):"-1")+"\t"+Number(input.x)+"\t"+Number(input.y)+"\t"+Number(input.z)+"\t"+Number(motorMove.x)+"\t"+Number(motorMove.y)+"\t"+Number(motorMove.z)+"\t"+Number(motorVelocity.x)+"\t"+Number(motorVelocity.y)+"\t"+Number(motorVelocity.z)+"\t"+Number(rootMotion.x)+"\t"+Number(rootMotion.y)+"\t"+Number(rootMotion.z);
  }
  /// <summary>
  /// Counts timed HiddenInvincibility entries with time left, read through NativeTimedBuffs.
  /// Returns -1 when the body, the accessor or an enumerable value is missing.
  /// </summary>
  static int NativeHiddenTimedCount(CharacterBody body){
   if(!body || NativeTimedBuffs == null) return -1;
   var timed = NativeTimedBuffs.GetValue(body) as IEnumerable;
   if(timed == null) return -1;
   int count = 0;
   foreach(CharacterBody.TimedBuff buff in timed){
    if(buff.buffIndex == RoR2Content.Buffs.HiddenInvincibility.buffIndex && buff.timer > 0f) count++;
   }
   return count;
  }
  /// <summary>
  /// True only when the body exists, the NativeStatsDirty accessor is available and the flag reads
  /// false.
  /// </summary>
  static bool NativeHealthStatsSettled(CharacterBody body){
   return body && NativeStatsDirty != null && !(bool)NativeStatsDirty.GetValue(body);
  }
  /// <summary>
  /// One-line health snapshot. Item counts show -1 when the body has no inventory.
  /// </summary>
  static string NativeHealthReadback(CharacterBody body){
   if(!body || !body.healthComponent) return "missing native body/health";
   var health = body.healthComponent;
   return "bodyNetId="+Net(body)+" authority="+Util.HasEffectiveAuthority(body.gameObject)+" health="+health.health+" fullHealth="+health.fullHealth+" shield="+health.shield+" fullShield="+health.fullShield+" barrier="+health.barrier+" fullCombined="+health.fullCombinedHealth+" baseMaxHealth="+body.baseMaxHealth+" levelMaxHealth="+body.levelMaxHealth+" level="+body.level+" nativeStatsSettled="+NativeHealthStatsSettled(body)+" BoostHpPermanent="+(body.inventory?body.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp):-1)+" BoostHpEffective="+(body.inventory?body.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp):-1)+" HiddenInvincibility="+body.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility)+" HiddenTimedEntries="+NativeHiddenTimedCount(body)+" Immune="+body.GetBuffCount(RoR2Content.Buffs.Immune)+" currentVehicle="+(body.currentVehicle?body.currentVehicle.name:"none");
  }
  /// <summary>
  /// The component is added only in batch mode or with the private audio client flag, and then only
  /// if the host or client flag is also present.
  /// </summary>
  internal static void Attach(GameObject plugin){
   var args = Environment.GetCommandLineArgs();
   if(Application.isBatchMode || args.Contains("--prismantle-private-audio-client")){
    if(args.Contains("--prismantle-peer-host") || args.Contains("--prismantle-peer-client")) plugin.AddComponent<BossPeerValidation>();
   }
  }
  void Awake(){
   var args = Environment.GetCommandLineArgs();
   host = args.Contains("--prismantle-peer-host");
   anchor = args.Contains("--prismantle-peer-anchor");
   extended = args.Contains("--prismantle-peer-extended");
   encounter = args.Contains("--prismantle-peer-encounter");
   // Encounter mode refuses the anchor and extended flags and throws instead.
   if(encounter && (anchor || extended)) throw new ArgumentException("Real-scene encounter requires exactly one server and one authenticated remote; no anchor/reconnect mode");
   var coordination = args.FirstOrDefault(a=>a.StartsWith("--prismantle-peer-coordination=", StringComparison.Ordinal));
   if(coordination == null) throw new ArgumentException("Explicit peer coordination directory required");
   // The folder is everything after the first '=' in the flag, made absolute and created if
   // absent.
   folder = Path.GetFullPath(coordination.Substring(coordination.IndexOf('=')+1));
   Directory.CreateDirectory(folder);
   // The host flag wins over anchor for the log name. Any other role writes client-result.txt.
   log = Path.Combine(folder, host ? "host-result.txt" : anchor ? "anchor-result.txt" : "client-result.txt");
   File.WriteAllText(log, "Prismantle native peers "+(host?"dedicated server":"remote client")+" pid="+Process.GetCurrentProcess().Id+"\n");
   // Parsed as (!host && !anchor) || encounter: a plain client always records observations, and in
   // encounter mode both sides do.
   if(!host && !anchor || encounter){
    observations = new StreamWriter(Path.Combine(folder, host ? "host-observations.tsv" : "client-observations.tsv"));
    // The encounter header ends with the columns EncounterAttackFields fills. The ordinary header
    // has its own layout.
    observations.WriteLine(encounter ? "frame\trealtime\tscene\ttpNetId\tmasterNetId\tbodyNetId\tsquadMember\tweapon\tage\tphase\tposeWeightInformational\tfootX\tfootY\tfootZ\tgrounded\tanimatorStateHash\tanimatorNormalizedTime\trole\tattackId\tlocalStateIdentity\tdirectionX\tdirectionY\tdirectionZ\treconstructedLocalImpactCues\townedNativeCrystalIds\tserverRushTravelOnly\tactualBeastClip\tactualBeastClipTime\tinputMoveX\tinputMoveY\tinputMoveZ\tmotorMoveX\tmotorMoveY\tmotorMoveZ\tmotorVelocityX\tmotorVelocityY\tmotorVelocityZ\tpendingRootMotionX\tpendingRootMotionY\tpendingRootMotionZ" : "frame\trealtime\tnetId\tweapon\tage\tphase\tposeWeight\tbodyX\tbodyY\tbodyZ\tshellLocalY\tlegX\tlegY\tlegZ\tfractured\taimX\taimY\taimZ\tcrystalProjectiles\tvictimNetId\tvictimHealth");
   }
   commandPath = Path.Combine(folder, "command.txt");
   ackPath = Path.Combine(folder, "ack.txt");
   // In batch mode the soundbank doneLoading getter is hooked to report true. The blur hook turns
   // off each TranslucentImageSource as it enables.
   if(Application.isBatchMode) audio = new Hook(typeof(SoundbankLoader).GetProperty("doneLoading").GetGetMethod(), new Func<Func<bool>, bool>(orig => true));
   blur = new Hook(typeof(TranslucentImageSource).GetMethod("OnEnable", BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public), new Action<Action<TranslucentImageSource>, TranslucentImageSource>((orig, self) => { self.enabled = false; }));
   RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
   Application.runInBackground = true;
   Application.targetFrameRate = 60;
   Cursor.lockState = CursorLockMode.None;
   // Start time for the realtime deadline checked in Update.
   began = Time.realtimeSinceStartup;
   Application.logMessageReceived += Error;
   StartCoroutine(Guarded());
  }
  /// <summary>
  /// Only exceptions raised before finished are counted. The try/catch keeps a failing log write
  /// from throwing again inside the log callback.
  /// </summary>
  void Error(string message, string stack, LogType kind){
   if(finished || kind != LogType.Exception) return;
   failures++;
   try { Write("EXCEPTION "+message+" "+stack); } catch {}
  }
  /// <summary>
  /// Appends with a round-trip ("o") UTC timestamp, so host and client logs can be merged by time.
  /// </summary>
  void Write(string message){
   File.AppendAllText(log, DateTime.UtcNow.ToString("o")+" "+message+"\n");
  }
  void Check(bool pass, string message){
   if(!pass) failures++;
   Write((pass?"PASS ":"FAIL ")+message);
  }
  void Update(){
   // The deadline is 480s in encounter mode and 300s otherwise, measured in realtime, so time
   // scale does not stretch it.
   if(!finished && Time.realtimeSinceStartup - began > (encounter ? 480f : 300f)){
    Check(false, "global bounded peer deadline (encounter480s, ordinary300s)");
    Finish();
   }
   // Unlocks and hides the cursor again every frame in batch mode.
   if(Application.isBatchMode){
    Cursor.lockState = CursorLockMode.None;
    Cursor.visible = false;
   }
  }
  /// <summary>
  /// Runs Scenario() as a hand-driven stack of nested coroutines instead of handing them to Unity, so an
  /// exception at any depth is caught here, counted as a failure, and still ends in Finish(). A
  /// yielded IEnumerator is pushed and stepped here, while any other yield value, such as a
  /// realtime wait, goes to Unity.
  /// </summary>
  IEnumerator Guarded(){
   var stack = new Stack<IEnumerator>();
   stack.Push(Scenario());
   // Checking finished on every step lets a Finish called from Update stop the scenario at its
   // next resume.
   while(!finished && stack.Count > 0){
    var top = stack.Peek();
    bool moved;
    // An exception at any depth becomes a failure and ends the loop. Later steps of the stack are
    // not run.
    try { moved = top.MoveNext(); } catch(Exception ex){ Check(false, ex.ToString()); break; }
    // A finished child is disposed and popped, and its parent resumes on the next pass.
    if(!moved){ (top as IDisposable)?.Dispose(); stack.Pop(); }
    else {
     var nested = top.Current as IEnumerator;
     if(nested != null) stack.Push(nested);
     else yield return top.Current;
    }
   }
   // Disposes enumerators still on the stack after an early stop, so their finally blocks run
   // before Finish.
   foreach(var pending in stack) (pending as IDisposable)?.Dispose();
   Finish();
  }
 }
}
