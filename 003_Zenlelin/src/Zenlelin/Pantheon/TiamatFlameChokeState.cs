/*
 * Runs a grab-and-slam fire skill as a sequence of phases: reach, rush along the aim, hold a
 * captured enemy, descend until grounded, slam for area damage, then recover. Only the server
 * changes the phase, and it reports each change to the pair component under a per-cast nonce.
 * Clients read that replicated phase to predict movement, and the authority moves the body itself.
 * A teleport guard component cancels the cast or a held lease when its object teleports or is
 * destroyed. A motor controller wrapper pins a held character in place by zeroing its velocity and
 * ignoring collisions, while passing the other callbacks through.
 */
namespace Zenlelin.Pantheon;

using EntityStates;
using RoR2;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;

public class TiamatFlameChokeState:BaseSkillState,IPantheonPose,ITiamatGrabPose{
    private Vector3 direction,aimDirection;
    /// <summary>
    /// received is set by OnDeserialize, which makes OnEnter keep the serialized nonce and aim
    /// rather than minting new ones.
    /// </summary>
    private bool received,impacted,captureEnded,rushStarted;
    private bool savedAirControl,changedAirControl;
    /// <summary>
    /// travel sums the root motion already applied during Rush, so each tick adds only the gap to
    /// the target distance.
    /// </summary>
    private float phaseAt,travel;
    private float power=1f;
    internal const float ReachEnd=.3f,RushEnd=.7f,HoldEnd=1f,ImpactTime=1.2f,EndTime=1.55f,MaxCastTime=4.5f,DescentLimit=2.5f,RushRange=18f;
    /// <summary>
    /// A single counter is shared by every instance; zero is skipped because a zero nonce means "no
    /// request" in ReplicatedPhase.
    /// </summary>
    private static uint nextRequest;
    private uint castToken,requestNonce;
    private bool hasServerPhase;
    private TiamatGrabPhase phase=TiamatGrabPhase.Reach;
    private TiamatGrabLease lease;
    private CharacterBody contact;
    private PantheonCombatController controller;
    private SkillSpec spec;
    private TiamatGrabPair pair;
    private Stage castStage;
    private TiamatGrabTeleportGuard castGuard;
    internal uint RequestNonce=>requestNonce;
    internal float Elapsed=>fixedAge;
    internal float RemainingLifetime=>Mathf.Max(0f,MaxCastTime-fixedAge);
    public int PoseKind=>6;
    public float Progress=>Mathf.Clamp01(fixedAge/EndTime);
    public Vector3 GrabDirection=>direction;
    /// <summary>
    /// Returns false on the server, without a pair or nonce, or when the pair has no record for
    /// this nonce. Once a client gets a record, hasServerPhase is set, which enables the
    /// end-of-cast check in FixedUpdate.
    /// </summary>
    private bool ReplicatedPhase(out TiamatGrabPhase value,out float progress,out bool live){
        value=phase;progress=0f;live=false;
        if(NetworkServer.active||!pair||requestNonce==0||!pair.TryCast(requestNonce,out value,out progress,out live))return false;
        hasServerPhase=true;
        return true;
    }
    public TiamatGrabPhase GrabPhase{get{return ReplicatedPhase(out var value,out _,out _)?value:phase;}}
    /// <summary>
    /// The local fallback measures time since phaseAt against the phase duration; for example, Rush
    /// at 0.2 s gives 0.2/0.4 = 0.5.
    /// </summary>
    public float PhaseProgress{get{return ReplicatedPhase(out _,out var progress,out _)?progress:Mathf.Clamp01((fixedAge-phaseAt)/PhaseDuration(phase));}}
    /// <summary>
    /// Maps each phase onto a 1.35-long timeline. For example, Hold at progress 0.5 gives
    /// lerp(.48,.78,.5) = .63, and .63/1.35 ≈ .47. Descend returns a fixed point because its length
    /// varies, and Reach falls through to the 0 to .2 range.
    /// </summary>
    internal float RetargetProgress{
        get{var a=0f;var b=.2f;
            switch(GrabPhase){
                case TiamatGrabPhase.Rush:a=.2f;b=.48f;break;
                case TiamatGrabPhase.Hold:a=.48f;b=.78f;break;
                case TiamatGrabPhase.Descend:return .78f/1.35f;
                case TiamatGrabPhase.Slam:a=.78f;b=.98f;break;
                case TiamatGrabPhase.Recover:a=.98f;b=1.35f;break;
            }return Mathf.Lerp(a,b,PhaseProgress)/1.35f;}
    }
    /// <summary>
    /// Hold reuses ReachEnd (0.3 s), and the default covers Recover (0.35 s); these must match the
    /// literals FixedUpdate compares against.
    /// </summary>
    private static float PhaseDuration(TiamatGrabPhase value){switch(value){
        case TiamatGrabPhase.Reach:return ReachEnd;
        case TiamatGrabPhase.Rush:return .4f;
        case TiamatGrabPhase.Hold:return ReachEnd;
        case TiamatGrabPhase.Descend:return DescentLimit;
        case TiamatGrabPhase.Slam:return .2f;
        default:return .35f;}}
    private static bool Finite(Vector3 v)=>!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);
    internal string EndReason{get;private set;}="active";
    /// <summary>
    /// The write order must match OnDeserialize. A near-zero aim is sent as the flat direction
    /// instead.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(direction);writer.Write(requestNonce);writer.Write(aimDirection.sqrMagnitude>.1f?aimDirection:direction);writer.Write(fixedAge);}
    /// <summary>
    /// The sender's age is taken only when TryPresentationAge accepts it, so the local timers stay
    /// unchanged otherwise.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);direction=reader.ReadVector3();requestNonce=reader.ReadUInt32();aimDirection=reader.ReadVector3();if(TiamatStateTransport.TryPresentationAge(reader.ReadSingle(),NetworkServer.active,MaxCastTime,out var presentationTime)){fixedAge=presentationTime;age=presentationTime;}received=true;}
    public override void OnEnter(){base.OnEnter();
        spec=KitCatalog.Get(27);controller=GetComponent<PantheonCombatController>();pair=GetComponent<TiamatGrabPair>();castStage=Stage.instance;
        if(!received&&isAuthority){nextRequest++;if(nextRequest==0)nextRequest++;requestNonce=nextRequest;}
        if(!received)aimDirection=Combat.Aim(characterBody);
        // The aim falls back first to the previous direction, then to world forward, before it is
        // normalized.
        if(!Finite(aimDirection)||aimDirection.sqrMagnitude<.1f)aimDirection=Finite(direction)&&direction.sqrMagnitude>.1f?direction:Vector3.forward;aimDirection.Normalize();
        // direction is the aim flattened onto the horizontal plane; an aim straight up or down
        // flattens to near zero, so the character's facing is used instead.
        direction=Vector3.ProjectOnPlane(aimDirection,Vector3.up).normalized;if(direction.sqrMagnitude<.1f)direction=characterDirection?characterDirection.forward:Vector3.forward;
        castGuard=GetComponent<TiamatGrabTeleportGuard>()??gameObject.AddComponent<TiamatGrabTeleportGuard>();castGuard.Cast=this;
        StartAimMode(4.7f);if(controller)power=controller.BeginCast(spec,Element.Fire);
        // A zero token means the server rejected the nonce, so the cast jumps to Recover and ends
        // after 0.35 s.
        if(NetworkServer.active&&pair){castToken=pair.ServerCastBegin(aimDirection,requestNonce);if(castToken==0){EndReason="invalid owner cast nonce";phase=TiamatGrabPhase.Recover;phaseAt=fixedAge;}}
    }
    /// <summary>
    /// Does nothing on clients. Resetting phaseAt restarts the per-phase timer that FixedUpdate
    /// reads as at.
    /// </summary>
    private void SetPhase(TiamatGrabPhase value){if(!NetworkServer.active)return;phase=value;phaseAt=fixedAge;if(pair)pair.ServerCastPhase(castToken,value,PhaseDuration(value));}
    /// <summary>
    /// Needs the motor to report grounded and a ray from 0.16 above the feet to hit world within
    /// 0.46 with normal.y ≥ 0.65 (slopes up to about 49°). On the authority, the ray starts from
    /// the motor's transient position so it follows the latest predicted move.
    /// </summary>
    internal bool GroundContact(out Vector3 point){
        point=characterBody?characterBody.footPosition:Vector3.zero;if(!characterBody||!characterMotor||!characterMotor.isGrounded)return false;
        var authorityMotor=characterMotor.Motor;
        var origin=(Util.HasEffectiveAuthority(gameObject)&&authorityMotor?authorityMotor.TransientPosition+(characterBody.footPosition-characterBody.transform.position):characterBody.footPosition)+Vector3.up*.16f;
        if(!Physics.Raycast(origin,Vector3.down,out var hit,.46f,(int)LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||hit.normal.y<.65f)return false;point=hit.point;return true;
    }
    public override void FixedUpdate(){
        base.FixedUpdate();
        if(!characterBody||!characterBody.healthComponent||!characterBody.healthComponent.alive||Stage.instance!=castStage){EndReason="death/stage";Release();if(NetworkServer.active&&pair)pair.ServerCastEnd(castToken);if(isAuthority)outer.SetNextStateToMain();return;}
        if(characterDirection)characterDirection.forward=direction;
        if(NetworkServer.active){
            var at=fixedAge-phaseAt;
            // Setting at to 0 lets the Recover timer start this same tick.
            if(phase!=TiamatGrabPhase.Recover&&contact&&!Combat.Enemy(characterBody,contact.healthComponent)){EndReason="target invalid/dead";Release();contact=null;captureEnded=true;SetPhase(TiamatGrabPhase.Recover);at=0f;}
            if(fixedAge>=MaxCastTime){EndReason="bounded timeout";Release();if(pair)pair.ServerCastEnd(castToken);if(isAuthority)outer.SetNextStateToMain();return;}
            if(phase==TiamatGrabPhase.Reach&&at>=ReachEnd)SetPhase(TiamatGrabPhase.Rush);
            else if(phase==TiamatGrabPhase.Rush){
                // Searches for a target each Rush tick until something is captured or capture has
                // ended. A failed Capture destroys the new lease and clears contact, so a later
                // tick can retry.
                if(!contact&&!captureEnded){var hurt=Combat.Target(characterBody,characterBody.corePosition,aimDirection,3.5f,null,.35f);if(hurt){contact=hurt.body;if(TiamatGrabLease.Eligible(contact)){lease=contact.gameObject.AddComponent<TiamatGrabLease>();if(!lease.Capture(characterBody,this)){Destroy(lease);lease=null;contact=null;}}}}
                // Rush lasts 0.4 s and then commits to Hold with a target, or to Recover without
                // one.
                if(at>=.4f){if(contact)SetPhase(TiamatGrabPhase.Hold);else{EndReason=captureEnded?"capture cancelled":"miss";SetPhase(TiamatGrabPhase.Recover);}}
            }else if(phase==TiamatGrabPhase.Hold&&at>=ReachEnd)SetPhase(GroundContact(out _)?TiamatGrabPhase.Slam:TiamatGrabPhase.Descend);
            else if(phase==TiamatGrabPhase.Descend){if(GroundContact(out _))SetPhase(TiamatGrabPhase.Slam);else if(at>=DescentLimit){EndReason="airborne descent timeout";Release();SetPhase(TiamatGrabPhase.Recover);}}
            else if(phase==TiamatGrabPhase.Slam&&at>=.2f){
                // Damage lands only if the ground is still under the caster; otherwise the target
                // is let go without an impact.
                if(GroundContact(out var impact))Impact(impact);else{EndReason="lost ground before slam";Release();}
                SetPhase(TiamatGrabPhase.Recover);
            }else if(phase==TiamatGrabPhase.Recover&&at>=.35f){if(pair)pair.ServerCastEnd(castToken);if(isAuthority)outer.SetNextStateToMain();}
        }
        // On a client with no replicated record, phase stays at Reach, so the body is simply held
        // still.
        var predicted=GrabPhase;
        // Ungrounding while aiming upward lets the upward part of the rush take effect instead of
        // being flattened by grounding.
        if(isAuthority&&characterMotor){if(predicted==TiamatGrabPhase.Rush){if(!rushStarted){rushStarted=true;if(aimDirection.y>.05f)characterMotor.Motor.ForceUnground(.1f);}
            // The target distance is RushRange × curve(progress), for example 18 × 0.5 = 9. The
            // tick moves target − travel, shortened to 0.08 before any obstacle found by the
            // clearance probe.
            var target=RushRange*TiamatGrabTrajectory.RushDistance(PhaseProgress);var allowed=Mathf.Max(0f,target-travel);var barrier=Combat.Clearance(characterBody,aimDirection,allowed+.08f,out var blocked);if(blocked)allowed=Mathf.Min(allowed,Mathf.Max(0f,barrier-.08f));
            // A level rush on the ground stops at a ledge instead of running off it.
            if(characterMotor.isGrounded&&Mathf.Abs(aimDirection.y)<.05f&&!Combat.GroundAhead(characterBody,direction*(allowed+.5f)))allowed=0f;
            characterMotor.velocity=Vector3.zero;characterMotor.moveDirection=Vector3.zero;characterMotor.rootMotion+=aimDirection*allowed;travel+=allowed;
        }else if(predicted==TiamatGrabPhase.Descend){if(!changedAirControl){savedAirControl=characterMotor.disableAirControlUntilCollision;changedAirControl=true;}characterMotor.disableAirControlUntilCollision=true;characterMotor.moveDirection=Vector3.zero;characterMotor.velocity=Vector3.down*Mathf.Lerp(0,50,Mathf.SmoothStep(0,1,PhaseProgress*DescentLimit/.18f));}else{characterMotor.moveDirection=Vector3.zero;characterMotor.velocity=Vector3.zero;}}
        // The authority client leaves when the server's record for this nonce stops being live.
        if(!NetworkServer.active&&pair&&hasServerPhase&&pair.TryCast(requestNonce,out _,out _,out var remoteLive)&&!remoteLive&&isAuthority)outer.SetNextStateToMain();
        // 5 s is past MaxCastTime, so this ends the cast only if the server never sent its end.
        if(isAuthority&&fixedAge>5f){EndReason="owner missing server terminal";outer.SetNextStateToMain();}
    }
    /// <summary>
    /// Runs at most once per cast, and only on the server.
    /// </summary>
    private void Impact(Vector3 ground){if(impacted||!NetworkServer.active)return;impacted=true;
        // The lease's impact point comes first. Without a lease, a live enemy within Range+Radius
        // and in clear line of sight is slammed at its feet; otherwise the slam lands at the
        // ground point.
        var point=lease?lease.ImpactPoint:(contact&&Combat.Enemy(characterBody,contact.healthComponent)&&Vector3.Distance(characterBody.corePosition,contact.corePosition)<=spec.Range+spec.Radius&&Combat.Clear(characterBody.corePosition,contact.corePosition)?contact.footPosition:ground);Release(true);
        // The blast is centered 0.3 above the point and happens only if the line to it is clear.
        if(Combat.Clear(characterBody.corePosition,point+Vector3.up*ReachEnd)){Combat.Area(characterBody,spec,point+Vector3.up*ReachEnd,spec.Radius,spec.Damage*power,Element.Fire,null,-1f,450f);
        if(controller)controller.Emit(1,point,point,spec.Radius,Element.Fire,.5f,false,27,null,"impact");}EndReason="grounded impact";
    }
    /// <summary>
    /// A lease other than the current one is ignored.
    /// </summary>
    internal void CaptureLost(TiamatGrabLease captured){if(lease==captured){lease=null;contact=null;captureEnded=true;if(NetworkServer.active&&phase!=TiamatGrabPhase.Recover){EndReason="capture lost";SetPhase(TiamatGrabPhase.Recover);}}}
    /// <summary>
    /// The server cancels by moving to Recover; an authority client exits at once.
    /// </summary>
    internal void CancelCast(string reason){EndReason=reason;Release();if(NetworkServer.active){SetPhase(TiamatGrabPhase.Recover);return;}if(isAuthority)outer.SetNextStateToMain();}
    /// <summary>
    /// The field is cleared before releasing, so any CaptureLost raised during the release finds no
    /// match.
    /// </summary>
    private void Release(bool impact=false){var toRelease=lease;lease=null;if(toRelease){toRelease.Release(impact);Destroy(toRelease);}}
    /// <summary>
    /// Unregisters from the guard only if no newer cast has taken it, and restores the saved
    /// air-control flag.
    /// </summary>
    public override void OnExit(){if(castGuard&&castGuard.Cast==this)castGuard.Cast=null;Release();if(NetworkServer.active&&pair)pair.ServerCastEnd(castToken);if(changedAirControl&&characterMotor)characterMotor.disableAirControlUntilCollision=savedAirControl;base.OnExit();}
    public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
}

/// <summary>
/// Victim decides which cancel path the held lease takes on teleport or destruction.
/// </summary>
public sealed class TiamatGrabTeleportGuard:MonoBehaviour,RoR2.ITeleportHandler{
    internal TiamatGrabLease Held;internal bool Victim;internal TiamatFlameChokeState Cast;
    public void OnTeleport(Vector3 displacement,Vector3 destination){if(Cast!=null)Cast.CancelCast("owner teleport");if(Held){if(Victim)Held.CancelForVictimTeleport();else Held.CancelForOwnerTeleport();}}
    private void OnDestroy(){if(Cast!=null)Cast.CancelCast("owner destroyed");if(Held){if(Victim)Held.CancelForVictimTeleport();else Held.CancelForOwnerTeleport();}}
}

/// <summary>
/// Wraps the motor's existing controller, which stays in Previous so rotation, grounding and hit
/// callbacks keep working.
/// </summary>
internal sealed class TiamatHeldMotorController:ICharacterController{
    internal readonly ICharacterController Previous;
    private readonly CharacterMotor source;
    internal TiamatHeldMotorController(CharacterMotor motor){source=motor;Previous=motor.Motor.CharacterController;}
    public void SetupCharacterMotor(KinematicCharacterMotor motor)=>Previous.SetupCharacterMotor(motor);
    /// <summary>
    /// Motion is zeroed before the wrapped update, and velocity again after it, so that update
    /// cannot bring movement back.
    /// </summary>
    public void BeforeCharacterUpdate(float dt){source.velocity=Vector3.zero;source.moveDirection=Vector3.zero;source.rootMotion=Vector3.zero;Previous.BeforeCharacterUpdate(dt);source.velocity=Vector3.zero;}
    public void UpdateVelocity(ref Vector3 velocity,float dt)=>velocity=Vector3.zero;
    public void UpdateRotation(ref Quaternion rotation,float dt)=>Previous.UpdateRotation(ref rotation,dt);
    public void PostGroundingUpdate(float dt)=>Previous.PostGroundingUpdate(dt);
    public void AfterCharacterUpdate(float dt)=>Previous.AfterCharacterUpdate(dt);
    /// <summary>
    /// Returning false makes the held body pass through all colliders.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider collider)=>false;
    public void OnGroundHit(Collider collider,Vector3 normal,Vector3 point,ref HitStabilityReport report)=>Previous.OnGroundHit(collider,normal,point,ref report);
    public void OnMovementHit(Collider collider,Vector3 normal,Vector3 point,ref HitStabilityReport report)=>Previous.OnMovementHit(collider,normal,point,ref report);
    public void ProcessHitStabilityReport(Collider collider,Vector3 normal,Vector3 point,Vector3 position,Quaternion rotation,ref HitStabilityReport report)=>Previous.ProcessHitStabilityReport(collider,normal,point,position,rotation,ref report);
    public void OnDiscreteCollisionDetected(Collider collider)=>Previous.OnDiscreteCollisionDetected(collider);
}
