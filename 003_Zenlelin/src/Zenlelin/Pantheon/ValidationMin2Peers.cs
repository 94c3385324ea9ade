/*
 * Runs one side of a two-peer validation session as a MonoBehaviour, keeping per-phase measurement
 * state in fields. The helpers here cover the "0711" phase family. Install0711Trace hooks effect
 * spawning, effect transmission and the VFX budget check so that spawns of one execute effect are
 * logged. The host side sets up a high-health Beetle victim for "0711-marks" and counts that
 * victim's deaths during "0711-execute". Cleanup0711 and Dispose0711Trace undo the spawned
 * objects, event subscription and hooks. In the Raven phase list "0711-marks" comes before
 * "0711-execute", so the victim exists by the time deaths are counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Artifacts;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2.Skills;
using EntityStates.VoidSurvivor.CorruptMode;
using Facepunch.Steamworks;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon {
[DefaultExecutionOrder(12000)]
internal sealed partial class ValidationMin2Peers : MonoBehaviour {
    private const string RecordTrailer = "\n#MIN2-COMPLETE:";
    private static int coordinationReadRetries;
    private bool releasePrevious;
    private bool releaseSeen;
    private bool releaseCompleted;
    private Vector3 releaseLastRoot;
    private Vector3 releaseLastCore;
    private Vector3 releaseLastNative;
    private float releaseFirstExtra;
    private float releaseMaxStep;
    private float releaseMaxCorrectionStep;
    private float releasePeakResidual;
    private float releaseFinalCorrection;
    private float releaseMaxAge;
    private float releaseRejectBefore;
    private float releaseNextLog;
    private int releaseFrames;

    /// <summary>
    /// host picks the "server"/"client" label in the spawn log, and particle renderers are
    /// collected only when it is false.
    /// </summary>
    private bool host, done, floorMade;
    private NativeValidationLobbyBootstrap nativeLobbyBootstrap;
    /// <summary>
    /// folder is the directory where WritePeerRecord writes "0711-victim.txt" for the other peer.
    /// </summary>
    private string folder, log, command, ack;
    private int sequence, failures;
    private float began, commandAt;
    private string[] current;
    private RoR2.CharacterBody target;
    private Vector3 origin, lastPosition;
    private float distance, maxBlend;
    private bool sawZeusLightning, sawAir, sawGlide, sawGlidePose, sawPose, sawRemote, actionIssued, acknowledged,
        nativeAuthorityChecked, nativeAuthorityValid;
    private int targetResolvedFrame;
    private string latestClip;
    private int capturedFrames;
    private bool extendedSkillObject, extendedSkillPose, blinkPrepared, blinkEarlyArrival, blinkZoneAtDestination;
    private Vector3 blinkBeforeFoot, blinkExpectedFoot, blinkAimOrigin, blinkAimDirection;
    private float blinkRetainedError;
    private int blinkRetainedSamples;
    private float latejoinCreatedFixed;
    private uint[] latejoinClockIds;
    private float nextLatejoinClock;
    private RoR2.CharacterBody tiamatVictim;
    private int tiamatHits, tiamatSamples, tiamatPhaseFrames;
    private bool tiamatDescend, tiamatDamageAirborne, tiamatFixtureGravityResumed, tiamatVictimBaseline;
    private object tiamatVictimController;
    private bool tiamatVictimMotorEnabled, tiamatVictimTrigger, tiamatPose, tiamatHold, tiamatReleased,
        tiamatStormPresent, tiamatStormScheduled;
    private float tiamatFirstPhase, tiamatLastPhase, tiamatMinHandError, tiamatVictimTravel;
    private Vector3 tiamatPreviousVictim;
    private int tiamatStableSamples, tiamatStableWithinCapsule;
    private float tiamatStableRawSum, tiamatStableRawMax, tiamatStableClampedSum, tiamatStableClampedMax,
        tiamatStableCurveSum, tiamatStableCurveMax, tiamatStableFirstAge, tiamatStableLastAge;
    private bool tiamatGripFinite;
    private float tiamatNextTrajectory, tiamatStateBeganAt;
    private RoR2.CharacterMotor tiamatTraceMotor;
    private int tiamatVictimRushHits, tiamatPairCaptured;

    /// <summary>
    /// True only when Animation072SkillsRequested holds and the process was started with
    /// "--pantheon-peer-release0711". The command line is read again on every access.
    /// </summary>
    private static bool Release0711PeersRequested { get { return Animation072SkillsRequested && Environment.GetCommandLineArgs().Contains("--pantheon-peer-release0711"); } }
    /// <summary>
    /// A substring test, so "anim-0711-Skill12", "0711-marks" and "0711-execute" all pass, while
    /// "idle" or "stop" do not.
    /// </summary>
    private static bool Phase0711(string phase) { return Release0711PeersRequested && phase.Contains("0711-"); }
    /// <summary>
    /// Created by the "0711-marks" preparation and destroyed only by Cleanup0711, so it outlives
    /// Reset0711.
    /// </summary>
    private RoR2.CharacterMaster victim0711Master;
    private RoR2.CharacterBody victim0711;
    private bool effect0711, mark0711, dead0711, negative0711, pose0711, rage0711;
    private float next0711;
    private int attempts0711, acceptedHits0711;
    private float initialHealth0711;
    /// <summary>
    /// executionBase0711 is the RavenExecution.Executions count taken when "0711-execute" starts,
    /// or 0 when the actor has no such component. deathCount0711 restarts at 0 at that point.
    /// </summary>
    private int executionBase0711, deathCount0711;
    /// <summary>
    /// Describes only the latest death of the victim master, because each matching death overwrites
    /// it.
    /// </summary>
    private bool credit0711;
    /// <summary>
    /// Kept so that exactly this delegate can later be removed from onCharacterDeathServer.
    /// </summary>
    private Action<DamageReport> death0711;
    private bool catalog0711, deathDiagnostic0711;
    /// <summary>
    /// A non-null spawnTrace0711 is the marker Install0711Trace checks to avoid hooking twice.
    /// </summary>
    private Hook spawnTrace0711, transmitTrace0711, budgetTrace0711;
    private RoR2.EffectIndex executeIndex0711;
    /// <summary>
    /// Nesting depth of execute-effect spawns that are in progress. The budget hook logs only while
    /// it is above zero, which ties budget results to those spawns.
    /// </summary>
    private int tracingSpawn0711;

    private Hook edge075StateHook, edge075ProjectileHook, edge075WindowHook;
    private RoR2.CharacterMaster edge075EnemyMaster;
    private GameObject edge075Wall;
    private RoR2.CharacterBody edge075StatBody;
    private float edge075AttackBase, edge075MoveBase, edge075Travel, edge075LastActive, edge075ExpectedTravel;
    private Vector3 edge075Start;
    private bool edge075Prepared, edge075Interrupted, edge075BuffSeen, edge075NativeProjectile, edge075ComboCompletionSeen;
    private int edge075RalliesBefore;
    private Action<DamageReport> edge075DamageObserver;
    private bool release075Persistent, release075Expired, release075Windup, release075Release, release075Projectile,
        release075Soldiers, release075Rally;
    private Vector3 release075Start;
    private float release075Travel;
    private RoR2.CharacterMaster enemy076;
    private GameObject inflictor076, incoming076;
    private Action<DamageReport> damage076;
    private Hook state076Hook, projectile076Hook, guard076Hook;
    private RoR2.CharacterBody stats076Body;
    private float attack076Before, crit076Before;
    private RoR2.GenericSkill slot076;
    private SkillDef definition076, original076;
    private bool override076, prepared076, windup076, release076, enteredGuard076, cleanedGuard076, blocked076,
        rear076, bypass076, independent076, realCredit076;
    private int issued076, accepted076, exited076;
    private float next076;
    private bool stats076;
    private bool physical076Spawned, physical076Eligible, physical076Redirected;
    private int physical076Diagnostics;

    private RoR2.CameraRigController animationRig;
    private Animation072Camera animationCamera;
    private RoR2.CharacterBody animationBody;
    private Transform animationLeftFoot, animationRightFoot;
    private RenderTexture animationTarget, animationPriorTarget;
    private Texture2D animationPixels;
    private Hook animationTargetGuard;
    private StreamWriter animationTrace, animationManifest;
    private string animationDirectory;
    private float animationStarted, animationNextDraw, animationLastTime;
    private bool animationDrawing, animationCallback, animationExhausted;
    private int animationCallbacks, animationBlockedVisibleFrames, animationFrames, animationVisibleFrames,
        animationSegments, animationTotalFrames, animationSkillExecutions;
    private long animationBytes;
    private float animationNextSkill, animationPrimaryStartedAt;
    private string animationPhase;
    private bool animationSawPrimaryState, animationSawInterruptionExit;
    /// <summary>
    /// Caps on animation capture: 1080 frames and 230686720 bytes (220 × 1048576).
    /// </summary>
    private const int AnimationFrameCap = 1080;
    private const long AnimationByteCap = 230686720L;
    private RoR2.CharacterBody animationSpeedBody;
    private float animationOriginalBaseAttackSpeed, animationOriginalAttackSpeed;
    private bool animationFastSpeedVerified;
    private RoR2.GenericSkill animationOverrideSlot;
    private SkillDef animationOverrideDefinition, animationOverrideOriginal, animationExecutedDefinition;
    private Type animationExpectedState;
    private bool animationCastIssued, animationCastAccepted, animationCastStockConsumed, animationCastSeen,
        animationCastExited, animationBlinkPrepared, animationBlinkEarlyArrival;
    private float animationCastLastActiveAge, animationBlinkRetainedError;
    private int animationCastGravityBefore, animationBlinkRetainedSamples;
    private Vector3 animationBlinkBefore, animationBlinkExpected, animationBlinkAim;
    private bool animationCastPoseSeen;
    private int tiamatFlightSamples;
    private bool tiamatFlightShell, tiamatFlightHaste;

    private bool asteriaPrepared, asteriaTyped, asteriaExited, asteriaPose, asteriaVisual, asteriaInvalid,
        asteriaAirPrimaryIssued, asteriaAirPrimarySeen, asteriaAirPose, asteriaAir, asteriaRising, asteriaFalling,
        asteriaLanded, asteriaRun;
    private float asteriaNextSample;
    private int asteriaSamples, asteriaGravityBefore;
    private bool asteriaForehand, asteriaBackhand, asteriaForehandPose, asteriaBackhandPose, asteriaInvalidLogged,
        asteriaVisiblePose, asteriaVisibleForehand, asteriaVisibleBackhand, asteriaVisibleAirPrimary;
    private int asteriaObservedCaptureFrames;
    private bool asteriaNativeStarfallParticles, asteriaNativeInvalidLogged;
    private AsteriaChainVisual asteriaLastVisual;
    private RoR2.CharacterMaster asteriaHookMaster;
    private RoR2.CharacterBody asteriaHookVictim, asteriaHookActor;
    private AsteriaHookRecord asteriaHookRecord;
    private Action<DamageReport> asteriaHookDamageObserver;
    private Action<RoR2.CharacterBody, RoR2.HealthComponent, int, float> asteriaHookHitObserver;
    private float asteriaHookMinDistance, asteriaHookTravel, asteriaHookMaxEndpointError, asteriaHookNextLog;
    private int asteriaHookEndpointSamples, asteriaHookLastCaptureFrame;
    private bool asteriaHookLocalReady, asteriaHookInvalid;
    private float asteriaHookPreRefreshMax, asteriaHookPostRenderDriftMax;
    private RoR2.CharacterMaster asteriaRhythmMaster;
    private RoR2.CharacterBody asteriaRhythmVictim;
    private AsteriaHookRecord asteriaRhythmRecord;
    private Action<RoR2.CharacterBody, RoR2.HealthComponent, int, float> asteriaRhythmHitObserver;
    private int asteriaRhythmHits, asteriaRhythmCasts;
    private float asteriaRhythmLastHit, asteriaRhythmNextLog;
    private bool asteriaRhythmReady, asteriaRhythmFive, asteriaRhythmExpired, asteriaRhythmInvalid;
    private int asteriusQoLInitialLayer;
    private bool asteriusQoLIssued, asteriusQoLSeen;
    private Vector3 asteriusQoLStart;
    private GameObject asteriusQoLWall;

    private Rigidbody[] pairOriginalIgnored;
    private bool pairBaselineCaptured, pairSeen, pairIdentityValid, pairFilterValid, pairReleased, pairSnapshotResumed;
    private int pairPredictionSamples, pairPostAssociationHits;
    private float pairPredictionMax, pairReleaseSnapshotTime;
    private uint pairGeneration, previousActualCachedVictim;
    private RoR2.CharacterBody cleanupOwner, cleanupVictim;
    private Rigidbody[] cleanupIgnored;
    private bool cleanupCast, cleanupAction, cleanupAssociated, cleanupClear, cleanupRestored, cleanupTeleported;
    private Vector3 cleanupTeleportPosition;
    private bool cleanupSnapshotAdvanced;
    private uint cleanupOwnerId, cleanupVictimId, cleanupGeneration;
    private GameObject cleanupWall;
    private float cleanupNextTrace;
    private int cleanupTraceCount;
    private Min2NativeTeleportProbe cleanupTeleportProbe;

    private RoR2.CharacterMaster peerSkinMaster;
    private RoR2.CharacterBody peerSkinBody;
    private RoR2.CharacterModel peerSkinModel;
    private RoR2.ModelSkinController peerSkinController;
    private Texture[] peerSkinExpected;
    private RoR2.CameraRigController peerSkinRig;
    private PeerSkinCamera peerSkinCamera;
    private int peerSkinFrames, peerSkinBodyResolvedFrame, peerSkinEndingCount, peerSkinRestoreCount,
        peerSkinBaselineCount, peerSkinLoadoutCount;
    private bool peerSkinCameraSubscribed, peerSkinImageSaved, peerSkinLastCommandPass;
    private uint peerSkinIndex;
    private float peerSkinCameraReadyAt, peerSkinNextDiagnostic;
    private int skinPostRaw, skinPostRig, skinPostOwned, skinPostDefinitions, skinPostSettled, skinPostVisible,
        skinPostTextures, skinPreCullRaw, skinPreCullRig, skinPreRenderRaw, skinPreRenderRig;
    private uint protectedEndingNativePlayer;
    private RenderTexture peerSkinOwnedTarget, peerSkinPreviousTarget;
    private Camera peerSkinTargetCamera;
    private bool peerSkinDrawing;
    private float peerSkinNextDraw;
    private int peerSkinExplicitDraws, peerSkinTotalExplicitDraws, peerSkinTargetGuardActivations, peerSkinAppearanceFrames;
    private bool peerSkinAcceptedFrame, peerSkinDrawClean;
    private Hook peerSkinTargetGuard;

    /// <summary>
    /// Each Hook swaps the target method for a delegate that receives the original as its first
    /// argument. Only the spawn hook is checked for installation, so the three hooks are expected
    /// to be installed and disposed together.
    /// </summary>
    private void Install0711Trace() {
        if (spawnTrace0711 != null) return;
        // The execute effect's index is resolved once from its prefab path. Both the spawn hook
        // and the transmit hook filter on this value.
        executeIndex0711 = RoR2.EffectCatalog.FindEffectIndexFromPrefab(
            Content.Load<GameObject>("RoR2/DLC1/CritGlassesVoid/CritGlassesVoidExecuteEffect.prefab"));
        // The parameter-type array picks the (EffectIndex, EffectData, bool) overload of
        // SpawnEffect.
        MethodInfo spawn = typeof(RoR2.EffectManager).GetMethod("SpawnEffect",
            flags | BindingFlags.Static, null, new[] { typeof(RoR2.EffectIndex),
            typeof(RoR2.EffectData), typeof(bool) }, null);
        spawnTrace0711 = new Hook(spawn, (Action<Action<RoR2.EffectIndex, EffectData, bool>,
            RoR2.EffectIndex, EffectData, bool>)delegate(Action<RoR2.EffectIndex, EffectData, bool> original,
            RoR2.EffectIndex index, EffectData data, bool transmit) {
            // Any other effect index goes straight to the original with the same arguments and
            // produces no log.
            if (index != executeIndex0711) { original(index, data, transmit); return; }
            var def = RoR2.EffectCatalog.GetEffectDef(index);
            // The log entry captures the global DisableAllEffectSpawning flag read by reflection,
            // async scene loading, the effect's budget priority and intensity, and its cull
            // delegate. StackTrace(1) skips the hook's own frame.
            Write("0711 NATIVE SPAWN ENTER role=" + (host ? "server" : "client") +
                " index=" + index + " transmit=" + transmit + " origin=" + data.origin.ToString("F3") +
                " scale=" + data.scale + " disabled=" + typeof(RoR2.EffectManager)
                    .GetField("DisableAllEffectSpawning", flags | BindingFlags.Static).GetValue(null) +
                " sceneLoading=" + UnityEngine.Networking.NetworkManager
                    .IsSceneLoadingAsynchronously + " budgetPriority=" + def.vfxPriority +
                " budgetIntensity=" + def.vfxIntensity + " cullDelegate=" + (def.cullMethod == null
                    ? "none" : def.cullMethod.Method.ToString()) + " stack=" + new System.Diagnostics
                    .StackTrace(1)?.ToString());
            // The depth rises before the original runs, and the finally block lowers it even if
            // the original throws, so the budget hook does not keep logging after an exception.
            tracingSpawn0711++;
            try { original(index, data, transmit); } finally {
                tracingSpawn0711--;
                // FindObjectsOfTypeAll also returns inactive objects and prefab assets. Matches
                // are by index or by a "CritGlasses" name, and at most 12 are kept and logged.
                var instances = UnityEngine.Resources.FindObjectsOfTypeAll<RoR2.EffectComponent>()
                    .Where(e => e && (e.effectIndex == index || e.name.Contains("CritGlasses")))
                    .Take(12).ToArray();
                Write("0711 NATIVE SPAWN EXIT matchingActiveOrInactive=" + instances.Length);
                foreach (var instance in instances) {
                    Write("0711 NATIVE POSTSPAWN name=" + instance.name + " index=" + instance.effectIndex + " sceneValid=" +
                        instance.gameObject.scene.IsValid() + " active=" + instance.gameObject.activeInHierarchy +
                        " enabled=" + instance.enabled + " position=" + instance.transform.position.ToString("F3") +
                        " renderers=" + instance.GetComponentsInChildren<UnityEngine.Renderer>(true).Length);
                    // Only on the client, and only for matching instances that are active in a
                    // valid scene. Prefab assets have no valid scene, so they are excluded here.
                    if (!host && instance.effectIndex == index && instance.gameObject.scene.IsValid() &&
                        instance.gameObject.activeInHierarchy)
                        foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true)) {
                            var renderer = particles.GetComponent<UnityEngine.Renderer>();
                            // The collected list stops growing at 64 entries in total across all
                            // spawns. Each entry records the effect index as an int.
                            if (renderer && nativeParticles0711.Count < 64) nativeParticles0711.Add(new NativeParticle0711 {
                                Renderer = renderer, Particles = particles, EventIndex = (int)index });
                        }
                }
            }
        });
        // TransmitEffect is looked up by name alone, with no parameter types.
        MethodInfo transmitMethod = typeof(RoR2.EffectManager).GetMethod("TransmitEffect",
            flags | BindingFlags.Static);
        transmitTrace0711 = new Hook(transmitMethod, (Action<Action<RoR2.EffectIndex, EffectData,
            UnityEngine.Networking.NetworkConnection>, RoR2.EffectIndex, EffectData,
            UnityEngine.Networking.NetworkConnection>)delegate(
            Action<RoR2.EffectIndex, EffectData, UnityEngine.Networking.NetworkConnection> original,
            RoR2.EffectIndex index, EffectData data, UnityEngine.Networking.NetworkConnection ignore) {
            // Logs only for the execute effect. The ready-connection count skips null entries in
            // NetworkServer.connections.
            if (index == executeIndex0711) Write("0711 NATIVE TRANSMIT index=" + index +
                " origin=" + data.origin.ToString("F3") + " server=" +
                UnityEngine.Networking.NetworkServer.active + " readyConnections=" +
                UnityEngine.Networking.NetworkServer.connections.Count(c => c != null && c.isReady));
            // The original is always called with unchanged arguments, so tracing does not alter
            // what is sent.
            original(index, data, ignore);
        });
        // The original runs first, so the logged value is the real affordability result, and that
        // value is returned unchanged.
        MethodInfo budget = typeof(RoR2.VFXBudget).GetMethod("CanAffordSpawn", flags | BindingFlags.Static,
            null, new[] { typeof(RoR2.VFXAttributes.VFXIntensity),
            typeof(RoR2.VFXAttributes.VFXPriority) }, null);
        budgetTrace0711 = new Hook(budget, (Func<Func<RoR2.VFXAttributes.VFXIntensity,
            RoR2.VFXAttributes.VFXPriority, bool>, RoR2.VFXAttributes.VFXIntensity,
            RoR2.VFXAttributes.VFXPriority, bool>)delegate(
            Func<RoR2.VFXAttributes.VFXIntensity, RoR2.VFXAttributes.VFXPriority, bool> original,
            RoR2.VFXAttributes.VFXIntensity intensity, RoR2.VFXAttributes.VFXPriority priority) {
            bool result = original(intensity, priority);
            if (tracingSpawn0711 > 0) Write("0711 NATIVE BUDGET actualResult=" + result +
                " intensity=" + intensity + " priority=" + priority);
            return result;
        });
    }

    /// <summary>
    /// Each hook is disposed if present, and its field is nulled even when it was already null.
    /// Repeated calls do nothing further, and a later Install0711Trace can hook again.
    /// </summary>
    private void Dispose0711Trace() {
        if (spawnTrace0711 != null) spawnTrace0711.Dispose(); spawnTrace0711 = null;
        if (transmitTrace0711 != null) transmitTrace0711.Dispose(); transmitTrace0711 = null;
        if (budgetTrace0711 != null) budgetTrace0711.Dispose(); budgetTrace0711 = null;
    }

    /// <summary>
    /// Raven gets nine phases and Asterius seven. Any other hero records a failed Check and gets a
    /// single "stop" phase, so the run still ends cleanly.
    /// </summary>
    private List<string> Phases0711(string hero) {
        if (hero == "raven-queen") return new List<string>{ "idle", "run", "stop",
            "anim-0711-Skill12", "anim-0711-Skill15", "0711-marks", "0711-expiry",
            "0711-execute", "stop" };
        if (hero == "asterius") return new List<string>{ "idle", "run", "stop",
            "anim-0711-FlameSlash", "anim-0711-RageBurst", "anim-0711-FurnaceRage", "stop" };
        Check(false, "0711 peer matrix supports Raven/Asterius only");
        return new List<string>{ "stop" };
    }

    /// <summary>
    /// Phase lengths: 29 for "0711-execute", 7.5 for "0711-expiry", 11.5 for
    /// "anim-0711-FurnaceRage", and 4 for every other phase, including the non-0711 ones.
    /// </summary>
    private static float Duration0711(string phase) { return phase == "0711-execute"
        ? 29f : phase == "0711-expiry" ? 7.5f : phase == "anim-0711-FurnaceRage"
        ? 11.5f : 4f; }

    /// <summary>
    /// Clears the observation flags, the candidate and particle lists, the counters and the cached
    /// victim body. The victim master, the death subscription and the hooks are left in place for
    /// Cleanup0711 and Dispose0711Trace.
    /// </summary>
    private void Reset0711() {
        effect0711 = mark0711 = dead0711 = negative0711 = pose0711 = rage0711 = catalog0711 = deathDiagnostic0711 = false;
        candidates0711.Clear();
        nativeParticles0711.Clear();
        next0711 = 0f; attempts0711 = acceptedHits0711 = 0; initialHealth0711 = 0f; victim0711 = null;
    }

    /// <summary>
    /// Host-side coroutine. It ends at once unless 0711 peers are enabled and the phase name
    /// contains "0711-", and only "0711-execute" and "0711-marks" get setup.
    /// </summary>
    private IEnumerator Prepare0711Host(RoR2.CharacterBody actor, string phase) {
        if (!Phase0711(phase)) yield break;
        if (phase == "0711-execute") {
            var execution = actor.GetComponent<RavenExecution>();
            executionBase0711 = execution ? execution.Executions : 0;
            deathCount0711 = 0; credit0711 = false;
            // Any earlier listener is removed first, so only one death counter is subscribed at a
            // time.
            if (death0711 != null) RoR2.GlobalEventManager.onCharacterDeathServer -= death0711;
            // The master is copied into a local, so the delegate keeps comparing against the
            // victim that existed at subscription time even after the field is cleared.
            var master = victim0711Master;
            death0711 = delegate(DamageReport report) {
                if (report.victimMaster == master) {
                    deathCount0711++;
                    // Credit needs both the attacker object and the attacker master to be the
                    // actor's.
                    credit0711 = report.attacker == actor.gameObject && report.attackerMaster == actor.master;
                }
            };
            RoR2.GlobalEventManager.onCharacterDeathServer += death0711;
        }
        if (phase == "0711-marks") {
            // Removes any earlier victim and death listener before a new fixture is spawned.
            Cleanup0711();
            // The Beetle spawns 4 units along world +Z from the actor's feet, regardless of which
            // way the actor faces.
            victim0711Master = Spawn(RoR2.BodyCatalog.FindBodyPrefab("BeetleBody"), actor.footPosition + Vector3.forward * 4f);
            var enemy = victim0711Master.GetBody();
            // Both the master and the body's team component are set to Monster.
            victim0711Master.teamIndex = TeamIndex.Monster;
            enemy.teamComponent.teamIndex = TeamIndex.Monster;
            // Max health is set to 1000000 with no regeneration, and stats are recalculated before
            // health is filled, so the readback should be about 1000000. The 999999 threshold
            // leaves room for float error.
            enemy.baseMaxHealth = 1000000f; enemy.baseRegen = enemy.levelRegen = 0f;
            enemy.RecalculateStats(); enemy.healthComponent.Networkhealth = enemy.maxHealth;
            Check(enemy.healthComponent.health >= 999999f,
                "0711 native passive fixture high-health readback=" + enemy.healthComponent.health);
            // Every state machine is forced to Idle and the motor is turned off, which keeps the
            // victim passive and in place.
            foreach (var machine in enemy.GetComponents<EntityStateMachine>()) machine.SetNextState(new EntityStates.Idle());
            if (enemy.characterMotor) enemy.characterMotor.enabled = false;
            // The victim's network id is written to disk so the other peer can resolve the same
            // object.
            WritePeerRecord(Path.Combine(folder, "0711-victim.txt"), enemy.netId.Value.ToString());
            // The loop tries for at most 10 real seconds and deals 1 damage with proc coefficient
            // 0 on each attempt. With 1000000 health, a reading of 999999 after the first hit sets
            // ready and ends the loop.
            float until = Time.realtimeSinceStartup + 10f;
            bool ready = false;
            // The loop also stops if the enemy object is destroyed, and in that case ready stays
            // false.
            while (enemy && Time.realtimeSinceStartup < until && !ready) {
                float before = enemy.healthComponent.health;
                enemy.healthComponent.TakeDamage(new DamageInfo { attacker = actor.gameObject,
                    inflictor = actor.gameObject, damage = 1f, procCoefficient = 0f,
                    dotIndex = DotController.DotIndex.None });
                // Ready means health actually went down. Damage that is applied but leaves health
                // unchanged counts as not ready.
                ready = enemy.healthComponent.health < before;
                // Waits are in real time, so the 0.1 second retries are not affected by the game's
                // time scale.
                if (!ready) yield return new WaitForSecondsRealtime(0.1f);
            }
            // Records a failure if no attempt lowered health before the 10-second limit.
            Check(ready, "0711 native passive fixture accepts actual entry-readiness damage");
        }
    }

    private void Cleanup0711() {
        // The listener is removed first, so destroying the victim below cannot raise the death
        // count.
        if (death0711 != null) RoR2.GlobalEventManager.onCharacterDeathServer -= death0711;
        death0711 = null;
        // The body is destroyed before the master's networked object. The field is cleared
        // afterward whether or not a master existed.
        if (victim0711Master) { victim0711Master.DestroyBody(); NetworkServer.Destroy(victim0711Master.gameObject); }
            victim0711Master = null;
    }

}
}
