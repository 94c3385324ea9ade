/*
 * Holds the per-instance state of the Validation component, a static table of legacy skill specs,
 * and one coroutine that tests the glide component on a live character. The serializable record
 * classes after it are plain public-field containers for capture and report data.
 * WingedGlideChecks saves the body's motor, gravity, sprint, health and skill stocks, then steps
 * through scripted input and motor changes. It waits between steps and reports each expectation
 * through Check. A finally block restores everything it touched and destroys the extra body it
 * spawns, so the owner is left as it was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace Zenlelin.Pantheon {
internal sealed partial class Validation : MonoBehaviour {
/// <summary>
/// Resolved once by reflection because UpdateMaterials is non-public; GetMethod returns null if no
/// method with that name and binding exists.
/// </summary>
static readonly MethodInfo refreshCaptureMaterials=typeof(CharacterModel).GetMethod("UpdateMaterials",BindingFlags.Instance|BindingFlags.NonPublic);
public Validation() { }
/// <summary>
/// A HashSet, so an error message recorded twice is kept only once.
/// </summary>
readonly HashSet<string>errors=new HashSet<string>();
/// <summary>
/// Capture actions are queued, so they are dequeued in the order they were added.
/// </summary>
readonly Queue<Action>captures=new Queue<Action>();
readonly List<EndingSkinCapture>endingSkinCaptures=new List<EndingSkinCapture>();
/// <summary>
/// Rows are looked up by string key, and a second row with the same key replaces the first when set
/// by indexer.
/// </summary>
readonly Dictionary<string,LegacyConsumerRow>legacyConsumerRows=new Dictionary<string,LegacyConsumerRow>();
readonly HashSet<string>legacyConsumerArmed=new HashSet<string>();
readonly List<MaterialCapture>materialCaptures=new List<MaterialCapture>();
/// <summary>
/// Starts at -1 rather than 0, so the unset state differs from any non-negative time or fraction.
/// </summary>
float motionLanding=-1f;
readonly NativeRootReport nativeRootReport=new NativeRootReport();
/// <summary>
/// Each entry is hero, slot, variant, state short name, then one or two family tags. Every
/// hero-slot-variant triple appears once, so the derived Ids are unique. For example
/// ("sjorn",1,0,"Hearthbrew","drink","brew") gives Id "sjorn-1-0", State
/// "Zenlelin.Sjorn.Hearthbrew" and Families {"drink","brew"}.
/// </summary>
static readonly LegacyConsumerSpec[]legacyConsumerSpecs=new[]{
 new LegacyConsumerSpec("habeas",0,0,"CosmicSlash","void-slash","impact"),
 new LegacyConsumerSpec("habeas",0,1,"RadiantSeverance","light-slash","impact"),
 new LegacyConsumerSpec("habeas",1,0,"SeekingOrb","jailer-original"),
 new LegacyConsumerSpec("habeas",1,1,"LanceOfDawn","spear"),
 new LegacyConsumerSpec("habeas",2,0,"VoidBlink","void-zone","blink"),
 new LegacyConsumerSpec("habeas",2,1,"Sanctuary","sanctuary"),
 new LegacyConsumerSpec("habeas",3,0,"SingularityCast","reaver-original"),
 new LegacyConsumerSpec("habeas",3,1,"ConsecratedVerdict","holy-zone"),
 new LegacyConsumerSpec("meltatix",0,0,"SwordSwing","sword"),
 new LegacyConsumerSpec("meltatix",0,1,"MeasuredThrust","impact"),
 new LegacyConsumerSpec("meltatix",0,2,"ShieldsideCut","sword"),
 new LegacyConsumerSpec("meltatix",0,3,"LegionCombination","sword","heavy-sword"),
 new LegacyConsumerSpec("meltatix",1,0,"ShieldGuard","shield"),
 new LegacyConsumerSpec("meltatix",1,1,"ShieldCounter","shield"),
 new LegacyConsumerSpec("meltatix",1,2,"Deflection","shield"),
 new LegacyConsumerSpec("meltatix",2,0,"ShieldCharge","charge"),
 new LegacyConsumerSpec("meltatix",2,1,"RallyStep","charge"),
 new LegacyConsumerSpec("meltatix",2,2,"Breach","charge"),
 new LegacyConsumerSpec("meltatix",2,3,"Interpose","charge"),
 new LegacyConsumerSpec("meltatix",3,0,"JavelinThrow","javelin"),
 new LegacyConsumerSpec("meltatix",3,1,"LegionCall","legion"),
 new LegacyConsumerSpec("meltatix",3,2,"PinningPilum","javelin"),
 new LegacyConsumerSpec("meltatix",3,3,"StandardOfResolve","standard"),
 new LegacyConsumerSpec("asterius",0,0,"BoundBlades","sword","heavy-sword"),
 new LegacyConsumerSpec("asterius",0,1,"RendingRhythm","sword","heavy-sword"),
 new LegacyConsumerSpec("asterius",0,2,"Chainwheel","axe-circle"),
 new LegacyConsumerSpec("asterius",1,0,"SentenceOfIron","chain"),
 new LegacyConsumerSpec("asterius",1,1,"CrucibleTether","chain"),
 new LegacyConsumerSpec("asterius",1,2,"CrossedVerdict","heavy-sword"),
 new LegacyConsumerSpec("asterius",2,0,"BullRush","charge"),
 new LegacyConsumerSpec("asterius",2,1,"Earthbreaker","charge","quake"),
 new LegacyConsumerSpec("asterius",2,2,"IronAnchor","charge"),
 new LegacyConsumerSpec("asterius",3,0,"HeartOfFurnace","furnace"),
 new LegacyConsumerSpec("asterius",3,1,"PyreOfLabyrinth","furnace"),
 new LegacyConsumerSpec("asterius",3,2,"BreakChains","axe-circle"),
 new LegacyConsumerSpec("sjorn",0,0,"IronCircle","axe-circle"),
 new LegacyConsumerSpec("sjorn",0,1,"GrudgeSplitter","heavy-sword"),
 new LegacyConsumerSpec("sjorn",0,2,"TempestHew","axe-circle"),
 new LegacyConsumerSpec("sjorn",1,0,"Hearthbrew","drink","brew"),
 new LegacyConsumerSpec("sjorn",1,1,"GraniteStout","drink","brew"),
 new LegacyConsumerSpec("sjorn",1,2,"BerserkerDraught","drink","brew"),
 new LegacyConsumerSpec("sjorn",2,0,"CaskRoll","roll"),
 new LegacyConsumerSpec("sjorn",2,1,"IronboundRoll","roll"),
 new LegacyConsumerSpec("sjorn",2,2,"AvalancheRoll","roll"),
 new LegacyConsumerSpec("sjorn",3,0,"Skybreaker","quake"),
 new LegacyConsumerSpec("sjorn",3,1,"CometBound","quake"),
 new LegacyConsumerSpec("sjorn",3,2,"Faultline","quake")};
/// <summary>
/// Runs as a coroutine across many frames and ends early with no checks when the body has no
/// WingedGlide. Each scenario sets input and velocity, waits briefly so the glide component can
/// react, then asserts grant ownership and velocity through Check.
/// </summary>
IEnumerator WingedGlideChecks(CharacterBody owner) {
  WingedGlide glide=owner.GetComponent<WingedGlide>();
  if(!glide) yield break;
  var name=Language.GetString(owner.baseNameToken);
  var motor=owner.characterMotor;
  // First throws if no state machine has this customName, so the body must carry both "Body" and
  // "PantheonGlide" machines.
  var movement=owner.GetComponents<EntityStateMachine>().First(m=>m.customName=="Body");
  var machine=owner.GetComponents<EntityStateMachine>().First(m=>m.customName=="PantheonGlide");
  var originalMain=movement.mainStateType;
  var origin=owner.footPosition;
  // The gravity parameters are captured before any step, and every later grant count is compared
  // against this baseline.
  var gravity=motor.gravityParameters;
  var sprint=owner.isSprinting;
  var enabled=motor.enabled;
  var health=owner.healthComponent.health;
  // Declared outside the try so the finally block can destroy the spawned fixture even if a later
  // step throws.
  CharacterMaster doomed=null;
  // Stocks are snapshotted in component order and later compared with SequenceEqual, so both the
  // order and the values must match.
  var stocks=owner.GetComponents<GenericSkill>().Select(s=>s.stock).ToArray();
  try {
    var network=owner.GetComponent<NetworkStateMachine>();
    // Reads the replicated state-machine array by reflection and checks that the glide machine is
    // in it.
    var roster=(EntityStateMachine[])typeof(NetworkStateMachine).GetField("stateMachines",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance).GetValue(network);
    Check(roster.Contains(machine),name+": glide uses native replicated state-machine roster");
    motor.enabled=true;
    // Setting the main state to Idle and switching to it keeps the body's own movement state from
    // driving the character while velocity is set by hand.
    movement.mainStateType=new SerializableEntityStateType(typeof(Idle));
    movement.SetNextStateToMain();
    owner.inputBank.jump.PushState(false);
    owner.inputBank.moveVector=Vector3.zero;
    // Starts 16 units above the start point so the ascent and glide steps have room to fall before
    // landing.
    TeleportHelper.TeleportBody(owner,origin+Vector3.up*16);
    yield return new WaitForSeconds(.2f);
    motor.Motor.ForceUnground(.1f);
    motor.velocity=Vector3.up*8;
    // Jump is held and its press marked claimed, so the test checks held input rather than a fresh
    // press.
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.15f);
    // While rising at 8 upward, held Jump must not start a glide or add upward speed, so vertical
    // speed must stay above 0 and at most 8.
    Check(!glide.IsGliding&&!glide.OwnsGravityGrant&&motor.velocity.y>0&&motor.velocity.y<=8,name+": held Jump preserves ordinary upward ascent without extra thrust");
    // Forcing a fast downward speed of 20 with Jump still held is the condition expected to start
    // a glide.
    motor.velocity=new Vector3(0,-20,0);
    owner.isSprinting=true;
    yield return new WaitForSeconds(.12f);
    // Entering a glide must raise the channeled anti-gravity count by exactly one over the saved
    // baseline.
    Check(glide.IsGliding&&glide.OwnsGravityGrant&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount+1,name+": held Jump during descent enters glide with exactly one owned gravity grant");
    // The glide is expected to cap the fall near 3 per second: a speed of -20 must come out
    // between -3.01 and 0.
    Check(motor.velocity.y>=-3.01f&&motor.velocity.y<0,name+": glide bounds native fall velocity without ascent (vy="+motor.velocity.y.ToString("F3")+")");
    var height=owner.footPosition.y;
    yield return new WaitForSeconds(.3f);
    var drop=height-owner.footPosition.y;
    // At about 3 units per second, 0.3 s of glide drops about 0.9 units, inside the allowed 1.01.
    // The -0.02 lower bound allows small rises.
    Check(drop>=-.02f&&drop<=1.01f,name+": actual held glide descends at bounded speed (drop="+drop.ToString("F3")+")");
    Check(owner.isSprinting&&stocks.SequenceEqual(owner.GetComponents<GenericSkill>().Select(s=>s.stock)),name+": glide preserves sprint and skill stocks");
    owner.inputBank.jump.PushState(false);
    yield return new WaitForSeconds(.2f);
    // After release the count must return to baseline and the fall must exceed the 3.01 cap,
    // showing native gravity is back.
    Check(!glide.IsGliding&&!glide.OwnsGravityGrant&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount&&motor.velocity.y<-3.1f,name+": releasing Jump restores normal falling and native gravity (vy="+motor.velocity.y.ToString("F3")+")");
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    var externalGravity=motor.gravityParameters;
    // Adds an environmental anti-gravity grant as if from another source; the glide must stand
    // down and leave that grant and the channeled count as they were.
    externalGravity.environmentalAntiGravityGranterCount++;
    motor.gravityParameters=externalGravity;
    yield return new WaitForSeconds(.1f);
    Check(!glide.IsGliding&&!glide.OwnsGravityGrant&&motor.gravityParameters.environmentalAntiGravityGranterCount==gravity.environmentalAntiGravityGranterCount+1&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount,name+": external anti-gravity takes priority and its grant is preserved");
    // Restores the saved gravity struct before the landing test so the environmental grant from
    // the previous step does not carry over.
    owner.inputBank.jump.PushState(false);motor.gravityParameters=gravity;
    TeleportHelper.TeleportBody(owner,origin+Vector3.up*3);
    yield return new WaitForSeconds(.2f);
    motor.velocity=Vector3.down*8;
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    // Waits in physics steps for at most 2 seconds of fixed time, so a body that never lands still
    // lets the test continue.
    var landingDeadline=Time.fixedTime+2;
    while(!motor.isGrounded&&Time.fixedTime<landingDeadline) yield return new WaitForFixedUpdate();
    // One more fixed step lets the glide react to the landing before the check.
    yield return new WaitForFixedUpdate();
    Check(motor.isGrounded&&!glide.IsGliding&&!glide.OwnsGravityGrant&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount,name+": real slow-fall landing restores gravity while Jump remains held");
    owner.inputBank.jump.PushState(false);
    var identity=owner.GetComponent<PantheonIdentity>();
    // With no identity the lookup is skipped and flight stays null; with one, First throws if the
    // catalog has no hero of that id.
    var flight=identity?KitCatalog.Heroes.First(h=>h.Id==identity.Hero).Skills.FirstOrDefault(s=>s.Mode==ActionMode.Flight):null;
    if(flight!=null) {
      TeleportHelper.TeleportBody(owner,origin+Vector3.up*14);
      yield return new WaitForSeconds(.2f);
      motor.velocity=Vector3.down*8;
      owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
      yield return new WaitForSeconds(.1f);
      // Forces the hero's flight skill state while a glide would otherwise begin. The flight, not
      // the glide, must then hold the single extra grant.
      movement.SetNextState((EntityState)Activator.CreateInstance(flight.StateType));
      yield return new WaitForSeconds(.2f);
      Check(movement.state is PantheonSkillState&&!glide.IsGliding&&!glide.OwnsGravityGrant&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount+1&&motor.velocity.y>0,name+": existing flight owns gravity and retains Jump ascent");
      owner.inputBank.jump.PushState(false);movement.SetNextStateToMain();
      yield return new WaitForSeconds(.1f);
      // After leaving flight the count must be back at baseline, so neither flight nor glide left
      // a grant behind.
      Check(motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount,name+": flight exit plus glide cleanup leaves no leaked grant");
    }
    // Placed at the start point with zero speed, so the body is grounded when Jump is held.
    TeleportHelper.TeleportBody(owner,origin);motor.velocity=Vector3.zero;
    yield return new WaitForSeconds(.3f);
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    Check(motor.isGrounded&&!glide.IsGliding&&!glide.OwnsGravityGrant,name+": grounded held Jump cannot activate glide");
    owner.inputBank.jump.PushState(false);
    TeleportHelper.TeleportBody(owner,origin+Vector3.up*10);
    yield return new WaitForSeconds(.2f);
    motor.velocity=Vector3.down*8;
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    glide.enabled=false;
    // The check runs with no wait after disabling, so the grant must be released during the
    // disable call itself.
    Check(!glide.OwnsGravityGrant&&motor.gravityParameters.channeledAntiGravityGranterCount==gravity.channeledAntiGravityGranterCount,name+": disabling glide immediately releases its owned gravity grant");
    owner.inputBank.jump.PushState(false);glide.enabled=true;
    yield return new WaitForSeconds(.1f);
    TeleportHelper.TeleportBody(owner,origin+Vector3.up*10);
    yield return new WaitForSeconds(.2f);
    motor.velocity=Vector3.down*8;
    owner.inputBank.jump.PushState(true);owner.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    TeleportHelper.TeleportBody(owner,origin);
    // Checked right after the teleport with no wait, so the reset must happen inside the teleport
    // call.
    Check(!glide.OwnsGravityGrant,name+": native teleport resets active glide immediately");
    owner.inputBank.jump.PushState(false);
    yield return new WaitForSeconds(.2f);
    // Spawns a second body of the same prefab 35 units to the side and 14 up, so its death cannot
    // affect the owner.
    doomed=Spawn(owner.master.bodyPrefab,origin+Vector3.right*35+Vector3.up*14,TeamIndex.Player);
    var victim=doomed.GetBody();
    var deathGlide=victim.GetComponent<WingedGlide>();
    var deathMotor=victim.characterMotor;
    // The spawned body's own Body machines are set to Idle, so only the scripted velocity and
    // input move it.
    foreach(var startupState in victim.GetComponents<EntityStateMachine>().Where(m=>m.customName=="Body")) {
      startupState.mainStateType=new SerializableEntityStateType(typeof(Idle));
      startupState.SetNextStateToMain();
    }
    yield return new WaitForSeconds(.2f);
    deathMotor.Motor.ForceUnground(.1f);
    deathMotor.velocity=Vector3.down*8;
    victim.inputBank.jump.PushState(true);victim.inputBank.jump.hasPressBeenClaimed=true;
    yield return new WaitForSeconds(.1f);
    Check(deathGlide.IsGliding&&deathGlide.OwnsGravityGrant,name+": disposable death fixture first enters real glide");
    // Damage of 100 times max health, with armor, block and one-shot protection bypassed, is meant
    // to kill outright. A proc coefficient of 0 keeps item effects from triggering.
    victim.healthComponent.TakeDamage(new DamageInfo{damage=victim.maxHealth*100,procCoefficient=0,position=victim.corePosition,damageType=DamageType.BypassArmor|DamageType.BypassBlock|DamageType.BypassOneShotProtection});
    yield return new WaitForSeconds(.1f);
    // !victim also passes when the body object has already been destroyed.
    Check(!victim||!victim.healthComponent.alive,name+": disposable glide fixture actually dies");
    Check(!deathGlide||!deathGlide.OwnsGravityGrant,name+": actual death releases glide gravity ownership");
  } finally {
    // Jump is released before the glide is re-enabled and ended, so it cannot start a new glide
    // while cleanup runs.
    owner.inputBank.jump.PushState(false);
    glide.enabled=true;
    glide.EndGlide();
    machine.SetNextStateToMain();
    // The original main state is restored before switching to main, so the body returns to its
    // real movement state and not to Idle.
    movement.mainStateType=originalMain;
    movement.SetNextStateToMain();
    motor.gravityParameters=gravity;motor.velocity=Vector3.zero;
    motor.enabled=enabled;owner.isSprinting=sprint;
    // Health is clamped to the current max so restoring it cannot exceed max health.
    owner.healthComponent.Networkhealth=Mathf.Min(health,owner.maxHealth);
    TeleportHelper.TeleportBody(owner,origin);
    // The spawned fixture is only torn down when it exists, since an early failure may leave it
    // null.
    if(doomed) {doomed.DestroyBody();NetworkServer.Destroy(doomed.gameObject);}
  }
}
/// <summary>
/// Four phase names in the order of a swing, from windup to recovery.
/// </summary>
static readonly string[]motionPhases={"windup","contact","follow","recovery"};
/// <summary>
/// Like the other [Serializable] classes here, this keeps data in public fields, which Unity's
/// serializer writes out.
/// </summary>
[Serializable]sealed class EndingSkinCapture {public string hero,ending,textureFingerprint,capturedAtUtc;public int skinIndex;public string[]materials,textures;}
[Serializable]sealed class EndingSkinReport {public EndingSkinCapture[]captures;public int generatedPaletteTextures;public long estimatedTextureBytes;}
[Serializable]sealed class RiftFlightSample {public string variant,file;public float age,distance,ghostDistance;public int aliveParticles,visiblePixels;}
[Serializable]sealed class RiftFlightReport {public string capturedAtUtc;public RiftFlightSample[]samples;}
[Serializable]sealed class LegacyLocomotionMetadata {public string hero,phase,capturedAtUtc;public bool grounded,sprinting,gliding,actualStateVerified;public Vector3 velocity;}
/// <summary>
/// When no phase list is given, the case samples at 0.15, 0.34 and 0.7 of progress. Body defaults
/// to false.
/// </summary>
sealed class LegacyMotionCase {internal string Label;internal Func<EntityState>Create;internal bool Body;internal float[]Phases;internal LegacyMotionCase(string label,Func<EntityState>create,bool body=false,float[]phases=null){Label=label;Create=create;Body=body;Phases=phases??new[]{.15f,.34f,.7f};}}
[Serializable]sealed class LegacySkinMetadata {public string label,hero,capturedAtUtc,pluginVersion,motionState;public string[]bones;public Vector3 rendererWorldScale;public Vector3[]bindModelPositions;public bool stateActive,swordReleased,axeReleased,swordVisible,isSoldier;public float expectedProgress,actualProgress,swordForwardDot;}
/// <summary>
/// Describes one legacy skill variant by hero, slot and variant, the full state type name, and its
/// family tags.
/// </summary>
sealed class LegacyConsumerSpec {
  internal string Hero,State;internal int Slot,Variant;internal string[]Families;
  /// <summary>
  /// The id has the form hero-slot-variant. For example "meltatix", 2, 3 gives "meltatix-2-3". Ids must
  /// stay unique across the spec table because they key the legacyConsumerRows dictionary.
  /// </summary>
  internal string Id{get{return Hero+"-"+Slot+"-"+Variant;}}
  /// <summary>
  /// Families comes from params, so a call with no tags gives an empty array rather than null.
  /// </summary>
  internal LegacyConsumerSpec(string hero,int slot,int variant,string state,params string[] families) {
    Hero=hero;Slot=slot;Variant=variant;
    // The state name is built from the hero with its first letter capitalised. For example "sjorn"
    // with "CaskRoll" gives "Zenlelin.Sjorn.CaskRoll". A hero string must not be empty, or hero[0]
    // throws.
    State="Zenlelin."+char.ToUpperInvariant(hero[0])+hero.Substring(1)+"."+state;Families=families;
  }
}
[Serializable]sealed class LegacyConsumerCapture {public string kind,file,capturedAtUtc;public float ageSeconds;public int particleCount;}
/// <summary>
/// One result row per legacy skill variant, holding counts, checks and captures for reporting.
/// </summary>
[Serializable]sealed class LegacyConsumerRow {
  public string id,hero,skillState,productionFamily,capturedAtUtc,consumerTrigger,ownerAssociation,sanitizationMode;
  public int slot,variant,particleSystems,aliveParticles,texturedRenderers,unsafeComponents;
  public int allowedNativePostProcessColliders,allowedNativeKinematicBodies;
  public bool actualConsumerObserved,cleanupPassed;
  public string[]sourceAddresses;
  public LegacyConsumerCapture[]captures;
  /// <summary>
  /// Visual and ObservedAt are marked NonSerialized, so they hold runtime-only data and stay out of
  /// the written report.
  /// </summary>
  [NonSerialized]public GameObject Visual;
  [NonSerialized]public float ObservedAt;
}
[Serializable]sealed class LegacyConsumerReport {public string hero;public LegacyConsumerRow[]variants;}
[Serializable]sealed class LegacyPresentationMetadata {
  public string label,capturedAtUtc,hero,renderingPipeline;
  public int audioRequests,nativeAudioPosts;
  public bool batchAudioDisabled,visualPresent;
  public string[]accents,sourceAddresses;
  public int particleSystems,aliveParticles,texturedRenderers,unsafeComponents;
}
[Serializable]sealed class SequenceFrame {public string file,phase;public float age,speed;public Vector3[]joints;}
[Serializable]sealed class SequenceReport {public string hero,capturedAtUtc;public string[]jointNames;public SequenceFrame[]frames;}
[Serializable]sealed class MaterialReport {public MaterialProvenance[]entries;public MaterialCapture[]captures;public long estimatedTextureBytes;}
[Serializable]sealed class MaterialProvenance {
  public string hero,material,sourceTexture,derivedTexture,sourceHash,derivedHash;
  public float shadowBefore,shadowAfter,maximumBrightChange;
  public bool alphaPreserved,derived;public int width,height;
}
[Serializable]sealed class MaterialCapture {public string hero,variant,capturedAtUtc;public string[]textures;public Vector3 cameraPosition,boundsCenter,boundsSize;}
[Serializable]sealed class ModelSkinMetadata {public string label,hero,capturedAtUtc,pluginVersion;public string[]bones;public Vector3 rendererWorldScale;public string material,diffuseTexture;}
[Serializable]sealed class LocomotionCaptureMetadata {public string label,state,capturedAtUtc;public float moveBlend,airBlend,glideBlend,landingBlend,stridePhase;public bool grounded,gliding,heldJump,sprinting;public Vector3 velocity;}
[Serializable]sealed class MotionCaptureMetadata {
  public string label,phase,mode,state,capturedAtUtc;
  public int skillId,activeSkill;public float progress,target;
  public bool grounded,landingTransition;
  public Vector3 velocity;
}
[Serializable]sealed class NativeCaptureRow {public string kind,file,capturedAtUtc;public float ageSeconds;public int particleCount;}
[Serializable]sealed class NativeSkillRow {
  public string id,hero,skillState,productionFamily,consumerTrigger,capturedAtUtc;
  public int slot,variant,particleSystems,aliveParticles,texturedRenderers,unsafeComponents,authoredBirds,authoredBirdRenderers;
  public string[]sourceAddresses;
  public bool actualConsumerObserved,cleanupPassed,wingAnimationObserved;
  public NativeCaptureRow[]captures;
}
/// <summary>
/// Scope has a fixed default text, and rows starts as an empty list, so rows can be added without a
/// null check.
/// </summary>
[Serializable]sealed class NativeRootReport {
  public string scope="Real skill descriptors through the production cosmetic controller; actual gameplay casts separately recorded.";
  public int[]observedGameplaySkillIds;
  public List<NativeSkillRow>rows=new List<NativeSkillRow>();
}
[Serializable]sealed class RetargetCapture {public string hero,label,clip,consumer,capturedAtUtc;public float phase,blend;public bool active,upperBodyOnly;public RetargetLayerTrace[]layers;}
/// <summary>
/// Carries one capture's bone and motion data, including how far the current progress lies from the
/// contact fraction.
/// </summary>
[Serializable]sealed class SjornMotionMetadata {
  public string label,capturedAtUtc,pluginVersion,motionState;public string[]bones;public Vector3 rendererWorldScale;
  public int skillId,actionKind,variant;public float progress,contactFraction,bottleMouthDistance;public bool phaseMatches,isDisplay;
}
/// <summary>
/// Records one skill icon's identity, its texture name and its pixel size.
/// </summary>
[Serializable]sealed class SkillIconRecord {public string id,hero,name,textureName;public int slot,variant,width,height;}
[Serializable]sealed class SkillIconReport {public SkillIconRecord[]skills;public string capturedAtUtc;}
}
}
