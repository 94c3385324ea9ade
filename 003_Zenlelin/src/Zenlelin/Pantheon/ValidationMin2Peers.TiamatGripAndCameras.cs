/*
 * Runs a native-peer check of the Tiamat grab and storm skills. It spawns a Tiamat owner and a
 * Commando victim for each airborne and authority case, drives scripted command steps, and counts
 * the owner's damage hits. During the stable hold it compares the palm against a computed target,
 * and during the rush it traces the owner's motor collisions against the victim capsule. The
 * cameras here aim at a body without user control, and the serializable records carry per-frame
 * and hierarchy data. Everything reports through Write and Check, and the shared tiamat fields
 * build up totals across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Assets.RoR2.Scripts.Platform;
using BepInEx;
using EntityStates;
using EntityStates.VoidSurvivor.CorruptMode;
using HG;
using KinematicCharacterController;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UE = UnityEngine;
using UnityEngine.SceneManagement;
using CorruptEntities = EntityStates.VoidSurvivor.CorruptMode;

namespace Zenlelin.Pantheon;

internal sealed partial class ValidationMin2Peers : MonoBehaviour
{
    /// <summary>
    /// Builds an expected palm point for the current hold phase and records three errors against
    /// the victim core. It uses the raw palm, the caller's floor-adjusted palm error, and this
    /// curve's own floor-adjusted target, updating running sums and maxima and logging one line per
    /// call.
    /// </summary>
    void ObserveStablePeerGrip(TiamatFlameChokeState state, Vector3 palm, Vector3 adjustedPalm, float adjustedError)
    {
        var age = state.Elapsed;
        var localPalm = new Vector3(0.35f, 1.9f, 0.48f);
        var localSupport = new Vector3(0.27f, 2.15f, 0.42f);
        // SmoothStep eases the blend between the palm and support offsets. For example,
        // PhaseProgress 0.5 gives mix 0.5 and local (0.31, 2.025, 0.45), halfway between the two
        // vectors.
        var mix = Mathf.SmoothStep(0f, 1f, state.PhaseProgress);
        var local = Vector3.Lerp(localPalm, localSupport, mix);
        var direction = state.GrabDirection;
        // Builds a frame from the grab direction: x runs sideways, y runs world up and z runs
        // along the grab. If the direction is vertical, right becomes zero and the x offset drops
        // out.
        var right = Vector3.Cross(Vector3.up, direction);
        var palmTarget = target.footPosition + right * local.x + Vector3.up * local.y + direction * local.z;
        // Places the victim's foot where it would be if its core sat on the palm target, keeping
        // the victim's current core-to-foot offset.
        var victimFoot = palmTarget - (tiamatVictim.corePosition - tiamatVictim.footPosition);
        var floorProbeStart = victimFoot + Vector3.up;
        // Probes from one unit above that foot down to two units below it on world geometry only.
        // Only fairly flat ground with normal.y above 0.65 counts as floor.
        if (Physics.Raycast(floorProbeStart, Vector3.down, out RaycastHit floor, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && floor.normal.y > .65f)
        {
            // Raises the target so the victim's foot clears the floor by 0.08, and never lowers
            // it. With the floor at 10.0 and the foot at 9.95, it lifts by 0.13.
            palmTarget += Vector3.up * Mathf.Max(0f, floor.point.y + .08f - victimFoot.y);
        }
        var rawError = Vector3.Distance(palm, tiamatVictim.corePosition);
        var curveError = Vector3.Distance(palmTarget, tiamatVictim.corePosition);
        // The flag latches: once any error comes out NaN or infinite, it stays false for the rest
        // of the run.
        tiamatGripFinite = tiamatGripFinite && !float.IsNaN(rawError) && !float.IsInfinity(rawError) && !float.IsNaN(adjustedError) && !float.IsInfinity(adjustedError) && !float.IsNaN(curveError) && !float.IsInfinity(curveError);
        // A negative first age means no sample yet, so only the first call sets it, while the last
        // age follows every call.
        if (tiamatStableFirstAge < 0f)
        {
            tiamatStableFirstAge = age;
        }
        tiamatStableLastAge = age;
        tiamatStableSamples++;
        tiamatStableRawSum += rawError;
        tiamatStableRawMax = Mathf.Max(tiamatStableRawMax, rawError);
        tiamatStableClampedSum += adjustedError;
        tiamatStableClampedMax = Mathf.Max(tiamatStableClampedMax, adjustedError);
        tiamatStableCurveSum += curveError;
        tiamatStableCurveMax = Mathf.Max(tiamatStableCurveMax, curveError);
        var capsule = tiamatVictim.GetComponent<CapsuleCollider>();
        // Scales the capsule radius by the larger absolute horizontal lossy scale. With no capsule
        // the radius is 0, so the within-capsule count never grows.
        var capsuleRadius = capsule ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z)) : 0f;
        if (capsuleRadius > 0f && adjustedError <= capsuleRadius)
        {
            tiamatStableWithinCapsule++;
        }
        Write("TIAMAT-STABLE-HOLD frame=" + Time.frameCount + " stateAge=" + age.ToString("F4") + " holdPhase=" + state.PhaseProgress.ToString("F4") + " renderTime=" + Time.time.ToString("F4") + " fixedTime=" + Time.fixedTime.ToString("F4") + " renderDelta=" + Time.deltaTime.ToString("F4") + " fixedDelta=" + Time.fixedDeltaTime.ToString("F4") + " ownerAuthority=" + Util.HasEffectiveAuthority(target.gameObject) + " victimAuthority=" + Util.HasEffectiveAuthority(tiamatVictim.gameObject) + " ownerNativeInterpolationDelay=" + NativePeerInterpolationDelay(target).ToString("F4") + " victimNativeInterpolationDelay=" + NativePeerInterpolationDelay(tiamatVictim).ToString("F4") + " rawPalmError=" + rawError.ToString("F4") + " floorAdjustedPalmError=" + adjustedError.ToString("F4") + " floorAdjustedCurveError=" + curveError.ToString("F4") + " capsuleRadius=" + capsuleRadius.ToString("F4") + " nativeVictimCore=" + tiamatVictim.corePosition.ToString("F4") + " actualPalm=" + palm.ToString("F4") + " adjustedPalm=" + adjustedPalm.ToString("F4"));
    }
    /// <summary>
    /// Reads the network transform's interpolationDelay through reflection using the instance
    /// public and non-public flags. It returns -1 when the body is missing, has no
    /// CharacterNetworkTransform, or the property can't be found.
    /// </summary>
    static float NativePeerInterpolationDelay(CharacterBody body)
    {
        var transform = body ? body.GetComponent<CharacterNetworkTransform>() : null;
        var property = typeof(CharacterNetworkTransform).GetProperty("interpolationDelay", flags);
        return transform && property != null ? (float)property.GetValue(transform, null) : -1f;
    }
    void StartTiamatCollisionTrace()
    {
        // Detaches any earlier subscription first, so repeated starts never attach the handler
        // twice.
        StopTiamatCollisionTrace();
        if (!target || !target.characterMotor) { return; }
        // Keeps the motor it subscribed to, so Stop detaches from that same motor even if target
        // changes later.
        tiamatTraceMotor = target.characterMotor;
        tiamatTraceMotor.onMovementHit += TiamatOwnerMovementHit;
    }
    void StopTiamatCollisionTrace()
    {
        if (tiamatTraceMotor) { tiamatTraceMotor.onMovementHit -= TiamatOwnerMovementHit; }
        tiamatTraceMotor = null;
    }
    /// <summary>
    /// Counts a collision only when a Tiamat grab command is running and the owner's choke state is
    /// in the Rush phase. The hit must also be on the victim's own CapsuleCollider, and other
    /// colliders are ignored.
    /// </summary>
    void TiamatOwnerMovementHit(ref CharacterMotor.MovementHitInfo hit)
    {
        if (done || !target || !tiamatVictim || current == null || !IsTiamatGrabCommand(current[2])) { return; }
        // Takes the first state machine whose current state is a TiamatFlameChokeState.
        var states = target.GetComponents<EntityStateMachine>().Select(machine => machine.state).OfType<TiamatFlameChokeState>();
        var state = states.FirstOrDefault();
        var victimCollider = tiamatVictim.GetComponent<CapsuleCollider>();
        if (state == null || state.GrabPhase != TiamatGrabPhase.Rush || !victimCollider || hit.hitCollider != victimCollider) { return; }
        tiamatVictimRushHits++;
        CountPostAssociationCollision();
        Write("TIAMAT-EXACT-VICTIM-COLLISION owner=" + target.netId + " victim=" + tiamatVictim.netId + " stateAge=" + state.Elapsed.ToString("F4") + " ownerAuthority=" + Util.HasEffectiveAuthority(target.gameObject) + " victimTrigger=" + victimCollider.isTrigger + " ownerControllerAccepts=" + target.characterMotor.IsColliderValidForCollisions(victimCollider) + " PhysicsIgnorePair=" + (target.GetComponent<CapsuleCollider>() && Physics.GetIgnoreCollision(target.GetComponent<CapsuleCollider>(), victimCollider)) + " normal=" + hit.hitNormal.ToString("F4") + " point=" + hit.hitPoint.ToString("F4") + " velocity=" + hit.velocity.ToString("F4") + " ownerRoot=" + target.transform.position.ToString("F4") + " victimRoot=" + tiamatVictim.transform.position.ToString("F4"));
    }
    /// <summary>
    /// Coroutine that runs the Tiamat fixture for each case. Ground-only gives two runs (host and
    /// client owner), and when Tiamat076PeersRequested is set it gives four, adding airborne. The
    /// cleanup routine runs after all of them.
    /// </summary>
    IEnumerator TiamatPeersHost()
    {
        Write("TIAMAT optional genuine native peer skill27+33 matrix begins");
        foreach (var airborne in Tiamat076PeersRequested ? new[] {false, true} : new[] {false})
        foreach (var clientOwner in new[] {false, true})
        {
            // Airborne runs spawn 12 units higher, and the victim stands 2.5 units along z from
            // the owner.
            var ownerMaster = Spawn(Content.Bodies[HeroId.Tiamat], new Vector3(30f, airborne ? 1014f : 1002f, -30f));
            var owner = ownerMaster ? ownerMaster.GetBody() : null;
            var victimMaster = Spawn(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(30f, airborne ? 1014f : 1002f, -27.5f));
            var victim = victimMaster ? victimMaster.GetBody() : null;
            Check(owner && victim, "native Tiamat test pair spawn");
            // A failed spawn ends the whole coroutine, including the later cases and the final
            // cleanup pass.
            if (!owner) { yield break; }
            if (!victim) { yield break; }
            if (airborne) { Tiamat076FixtureGravity.Hold(owner); Tiamat076FixtureGravity.Hold(victim); }
            owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            // The victim joins the Monster team and gets a million base health with zero regen.
            // RecalculateStats runs before health is set, so Networkhealth fills the new
            // maxHealth.
            victim.teamComponent.teamIndex = TeamIndex.Monster;
            victim.baseMaxHealth = 1e6f;
            victim.baseRegen = victim.levelRegen = 0f;
            victim.RecalculateStats();
            victim.healthComponent.Networkhealth = victim.maxHealth;
            // Writes the victim's network id to a shared file in the output folder.
            WritePeerRecord(Path.Combine(folder, "tiamat-victim.txt"), victim.netId.Value.ToString());
            if (clientOwner)
            {
                // In client-owner runs, authority over the owner goes to the remote connection, so
                // the skill steps run under a client's authority.
                Check(owner.GetComponent<NetworkIdentity>().AssignClientAuthority(AuthenticatedRemote()), "Tiamat owner native client authority assignment");
            }
            yield return new WaitForSecondsRealtime(1f);
            // Counts only hits from this owner on this victim with id 27. A hit counts as airborne
            // when no choke state is found or it reports no ground contact, and the |= keeps that
            // true once set.
            void Count(CharacterBody caster, HealthComponent hurt, int id, float damage)
            {
                if (caster == owner && hurt == victim.healthComponent && id == 27)
                {
                    tiamatHits++;
                    var ownerState = owner.GetComponents<EntityStateMachine>()
                        .Select(machine => machine.state)
                        .OfType<TiamatFlameChokeState>()
                        .FirstOrDefault();
                    tiamatDamageAirborne |= ownerState == null || !ownerState.GroundContact(out _);
                }
            }
            CombatEvents.Hit += Count;
            // The finally removes the Hit handler when the steps end, throw, or the enumerator is
            // disposed, so later cases don't count into this one.
            try
            {
                // Airborne runs use only the air grab, while ground runs do a grab and then a
                // storm, each followed by stop.
                foreach (var step in airborne ? new[] { "idle", "tiamat-grab-air", "stop" } : new[] { "idle", "tiamat-grab", "stop", "tiamat-storm", "stop" })
                {
                    var command = ExtendedCommand(owner, step, clientOwner ? "client" : "host", "tiamat");
                    // Pumps the nested command enumerator by hand so every instruction it yields
                    // reaches Unity's scheduler.
                    while (command.MoveNext())
                    {
                        yield return command.Current;
                    }
                }
            }
            finally
            {
                CombatEvents.Hit -= Count;
            }
            // After the steps, the victim must no longer carry a TiamatGrabLease.
            Check(!victim.GetComponent<TiamatGrabLease>(), "native victim lease released at fixture end");
            var storm = owner.GetComponent<TiamatStorm>();
            // Cancels any active storm on the owner before the bodies and masters are destroyed.
            if (storm) { storm.Cancel(); }
            ownerMaster.DestroyBody();
            NetworkServer.Destroy(ownerMaster.gameObject);
            victimMaster.DestroyBody();
            NetworkServer.Destroy(victimMaster.gameObject);
            // Waits half a real second so the destruction settles before the next case spawns.
            yield return new WaitForSecondsRealtime(.5f);
        }
        var cleanup = TiamatCleanupHost();
        while (cleanup.MoveNext()) { yield return cleanup.Current; }
    }
    readonly HashSet<int> candidates0711 = [];
    readonly List<NativeParticle0711> nativeParticles0711 = [];
    readonly List<Edge075Hit> edge075Hits = [];
    readonly List<Hit076> hits076 = [];
    readonly List<int> phases076 = [];
    readonly HashSet<uint> projectiles076 = [];
    /// <summary>
    /// Fixed buffer of 128 colliders, allocated once.
    /// </summary>
    readonly Collider[] physical076Nearby = new Collider[128];
    readonly HashSet<uint> animationExpectedBodies = [];
    readonly HashSet<int> asteriaNativeHookParticleInstances = [];
    readonly HashSet<int> asteriaNativeAliveLogged = [];
    readonly HashSet<PantheonSkillState> asteriaObservedSwings = [];
    readonly HashSet<int> asteriaCompletedSkills = [];
    readonly List<bool> asteriaSwingVariants = [];
    readonly ObservedMotion asteriaObservedMotion = new();
    readonly List<UnityEngine.Object> asteriaOwnedResources = [];
    readonly List<AsteriaChainVisual> asteriaVisualOwners = [];
    readonly List<float> asteriaHookHitTimes = [];
    readonly List<float> asteriaHookDelivered = [];
    readonly List<float> asteriaHookRawDamage = [];
    readonly List<float> asteriaHookProcs = [];
    readonly HashSet<CombatVisual> asteriaHookImpacts = [];
    float asteriaRhythmFiveAt = -1f;
    bool cleanupNoDrag = true;
    float cleanupLastSnapshot = float.NaN;
    bool cleanupExactPair = true;
    readonly Dictionary<string, UE::Texture[]> peerSkinDefaults = [];
    static readonly Vector3 Edge075Origin = new(20f, 1000f, 20f);
    static readonly Vector3 Origin076 = new(20f, 1000f, 20f);
    readonly List<PendingPairFrame> pendingPairFrames = [];
    bool releaseFinite = true;
    bool releaseHistoryUntouched = true;
    readonly List<UE::Color[]> capturePixels = [];
    readonly Dictionary<string, GameObject> prefabs = [];
    readonly HashSet<uint> extendedObjectIds = [];
    string latejoinResult = "not-selected";
    string latejoinCoverage = "not-selected";
    readonly HashSet<int> tiamatVisualKinds = [];
    /// <summary>
    /// Private overrideCam field of CameraRigController, read through reflection. It is null if the
    /// field isn't found.
    /// </summary>
    static readonly FieldInfo nativeCameraOverrideField = typeof(CameraRigController).GetField("overrideCam", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Instance flags covering public and non-public members, used for the interpolationDelay
    /// lookup.
    /// </summary>
    static readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Formats an overlay's material name, stopwatch against duration, and whether it is assigned
    /// to peerSkinModel.
    /// </summary>
    string DescribeOverlay(RoR2.TemporaryOverlayInstance o)
    {
        return (o.originalMaterial ? o.originalMaterial.name : "no-material") + " age=" + o.stopwatch.ToString("F3") + "/" + o.duration.ToString("F3") + " assignedHere=" + (o.assignedCharacterModel == peerSkinModel);
    }
    /// <summary>
    /// Camera provider that keeps a body framed from one of eight preset directions. When world
    /// geometry blocks the view, it moves to the next clear direction and logs each change. User
    /// look, control and HUD are all turned off while it drives the rig.
    /// </summary>
    sealed class Animation072Camera : UE::ScriptableObject, ICameraStateProvider
    {
        internal CharacterBody body;
        internal Vector3 localCenter;
        internal Vector3 worldSize;
        internal float span;
        internal float distanceMargin = 1f;
        internal Action<string> log;
        internal bool clear;
        internal bool hadAllBlocked;
        internal string blocker = "none";
        internal int direction;
        internal int changes;
        internal Vector3 actualCamera, center, head, feet;
        bool loggedAllBlocked;
        float nextLog;
        /// <summary>
        /// Direction vectors are left unnormalized and normalized where they are used, so only
        /// their angles matter.
        /// </summary>
        static readonly Vector3[] Directions =
        {
            new(.35f, .12f, 1f),
            new(-.35f, .12f, 1f),
            new(.35f, .12f, -1f),
            new(-.35f, .12f, -1f),
            new(1f, .2f, .35f),
            new(-1f, .2f, .35f),
            new(.35f, .55f, 1f),
            new(-.35f, .55f, -1f)
        };
        /// <summary>
        /// A view counts as clear when a 0.15 sphere cast from the body center to the camera hits
        /// no world collider. Rays from the camera to the center, head and feet must also hit
        /// nothing, and each ray stops 0.05 short so touching the target point doesn't count. The
        /// first blocker found is reported.
        /// </summary>
        bool ClearView(Vector3 position, out string hit)
        {
            var worldMask = LayerIndex.world.mask;
            var toCamera = position - center;
            if (Physics.SphereCast(center, .15f, toCamera.normalized, out var hitOut, toCamera.magnitude, worldMask, QueryTriggerInteraction.Ignore))
            {
                hit = "sphere:" + hitOut.collider.name + "#" + hitOut.collider.GetInstanceID();
                return false;
            }
            foreach (var point in new[] { center, head, feet })
            {
                var direction = point - position;
                if (Physics.Raycast(position, direction.normalized, out hitOut, Mathf.Max(0f, direction.magnitude - .05f), worldMask, QueryTriggerInteraction.Ignore))
                {
                    hit = "ray:" + hitOut.collider.name + "#" + hitOut.collider.GetInstanceID();
                    return false;
                }
            }
            hit = "none";
            return true;
        }
        public void GetCameraState(CameraRigController rig, ref CameraState state)
        {
            if (!body) { return; }
            center = body.transform.TransformPoint(localCenter);
            // The head sits 0.4 of the body height above center, and the feet sit half the height
            // minus 0.15 below it, never above center.
            head = center + Vector3.up * worldSize.y * .4f;
            feet = center - Vector3.up * Mathf.Max(0f, worldSize.y * .5f - .15f);
            var oldDirection = direction;
            // Camera distance is span × 1.7 × margin, so a span of 2 with margin 1 places the
            // camera 3.4 units out.
            var position = center + Directions[direction].normalized * span * 1.7f * distanceMargin;
            clear = ClearView(position, out blocker);
            if (!clear)
            {
                // Tries the other seven directions in cyclic order, starting after the current
                // one. If none is clear, the direction and blocked position stay, and blocker
                // keeps the current direction's hit.
                for (var offset = 1; offset < Directions.Length; offset++)
                {
                    var candidate = (oldDirection + offset) % Directions.Length;
                    var candidatePosition = center + Directions[candidate].normalized * span * 1.7f * distanceMargin;
                    if (ClearView(candidatePosition, out _))
                    {
                        direction = candidate;
                        position = candidatePosition;
                        clear = true;
                        break;
                    }
                }
            }
            if (direction != oldDirection)
            {
                changes++;
                log?.Invoke("ANIMATION072 CAMERA direction-change nativeTime=" + Time.time.ToString("F6") + " realtime=" + Time.realtimeSinceStartup.ToString("F6") + " from=" + oldDirection + " to=" + direction + " previousBlocker=" + blocker + " clear=" + clear + " changes=" + changes);
            }
            // Reports the all-blocked case only once per camera instance, though hadAllBlocked
            // stays set for callers to read.
            if (!clear && !loggedAllBlocked)
            {
                loggedAllBlocked = true;
                hadAllBlocked = true;
                log?.Invoke("ANIMATION072 CAMERA all8world-probe-directions-blocked body=" + body.netId + " blocker=" + blocker + " rawProbeOnly=True completedVisibleDrawAcceptanceCheckedSeparately=True");
            }
            // Throttles the status line to at most once per real second.
            if (Time.realtimeSinceStartup >= nextLog)
            {
                nextLog = Time.realtimeSinceStartup + 1f;
                log?.Invoke("ANIMATION072 CAMERA nativeWorldProbeClear=" + clear + " body=" + body.netId + " direction=" + direction + " position=" + position.ToString("F6") + " center=" + center.ToString("F6") + " head=" + head.ToString("F6") + " feet=" + feet.ToString("F6") + " distance=" + (span * 1.7f * distanceMargin).ToString("F6") + " margin=" + distanceMargin + " worldMask=" + (int)LayerIndex.world.mask + " renderOnlyOccludersNotProvenAbsent=True");
            }
            actualCamera = position;
            state.position = position;
            state.rotation = Quaternion.LookRotation(center - position, Vector3.up);
            state.fov = 43f;
        }
        public bool IsUserLookAllowed(CameraRigController rig) => false;
        public bool IsUserControlAllowed(CameraRigController rig) => false;
        public bool IsHudAllowed(CameraRigController rig) => false;
    }
    [Serializable]
    sealed class AsteriaHookRecord
    {
        public uint actor;
        public uint victim;
        public Vector3 initialFoot;
        public float health;
        public float damage;
        public float armor;
        public bool ready;
    }
    /// <summary>
    /// Simpler provider that always looks from the same fixed offset as the first preset direction,
    /// without any occlusion check or switching.
    /// </summary>
    sealed class PeerSkinCamera : UE::ScriptableObject, ICameraStateProvider
    {
        internal CharacterBody body;
        internal Vector3 localCenter;
        internal float span;
        internal Vector3 worldSize;
        public void GetCameraState(CameraRigController rig, ref CameraState state)
        {
            if (!body) { return; }
            var center = body.transform.TransformPoint(localCenter);
            state.position = center + new Vector3(.35f, .12f, 1f).normalized * span * 1.7f;
            state.rotation = Quaternion.LookRotation(center - state.position, Vector3.up);
            state.fov = 43f;
        }
        public bool IsUserLookAllowed(CameraRigController rig) => false;
        public bool IsUserControlAllowed(CameraRigController rig) => false;
        public bool IsHudAllowed(CameraRigController rig) => false;
    }
    /// <summary>
    /// Holds a captured frame together with its label and JSON text.
    /// </summary>
    sealed class PendingPairFrame
    {
        internal Texture2D image;
        internal string label;
        internal string json;
    }
    [Serializable]
    sealed class PeerPairFrame
    {
        /// <summary>
        /// requestedStateAge and actualStateAge sit side by side, so a capture can be compared with
        /// the state age it aimed for.
        /// </summary>
        public string role, utc, phase, ownerNetId, victimNetId, renderedReferenceContract, stateAgeClock;
        public int frame;
        public float requestedStateAge, actualStateAge, renderTime, fixedTime;
        public bool ownerAuthority, victimAuthority;
        public Vector3 ownerRoot, victimRoot, nativeVictimCore, actualPalm, actualVictimMeshBoundsCenter;
    }
    [Serializable]
    sealed class NativeVictimHierarchy
    {
        public string victimNetId, modelBasePath, modelPath, corePath, aimOriginPath;
        public int rendererCount, skinnedRendererCount, clothCount;
        public bool coreUnderModel, coreUnderModelBase, aimUnderModel, aimUnderModelBase;
        public bool modelDetachedFromBody, modelDetachedFromModelBase;
        public string[] renderers, cloth, hurtBoxes, colliders;
    }
}
