/*
 * Predicts, on a client without authority, where a grabbed non-player victim should appear, and
 * hands it back to the replicated position afterwards. Hooks on ModelLocator.LateUpdate and
 * CharacterNetworkTransform.FixedUpdate share the Live table. Before the model updates, the victim
 * root is moved along the grab trajectory. After each network step, the replicated root is
 * recorded as the native position. When the grab reaches Recover or a handoff begins, the root
 * eases back to that native position within 0.2 seconds. Any failure goes through the pair's
 * ReplicaInvalidated. The file also holds a cast state whose server side starts a TiamatStorm at
 * 0.25 seconds.
 */
using System;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Orbs;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.RuntimeDetour;

namespace Zenlelin.Pantheon
{
    internal sealed class TiamatReplicaAttachment
    {
        /// <summary>
        /// Holds at most one attachment per victim. Begin replaces an entry only for a strictly
        /// newer episode. Stop removes an entry only if it is still this instance, so a stale
        /// attachment cannot evict its successor.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<CharacterBody,TiamatReplicaAttachment> Live=new System.Collections.Generic.Dictionary<CharacterBody,TiamatReplicaAttachment>();
        /// <summary>
        /// If the private field is not found, this stays null, the parent check in Supported sees
        /// null, and every body is rejected.
        /// </summary>
        private static readonly FieldInfo ModelParent=typeof(ModelLocator).GetField("modelParentTransform",BindingFlags.Instance|BindingFlags.NonPublic);
        private static Hook modelHook,networkHook; private static bool installed;
        private readonly TiamatGrabPair pair; private readonly CharacterBody owner,victim; private readonly ModelLocator locator;
        /// <summary>
        /// captureLocal is the victim core relative to the owner's feet, in the grab-direction
        /// frame, and is where the blend starts. nativePosition is the last replicated root.
        /// </summary>
        private Vector3 coreRootOffset,nativePosition,captureLocal; private readonly float capturedAt; private readonly ulong episode;
        private bool coherent,stopped,hasRendered; private float handoffStarted;
        private TiamatReplicaTeleportGuard teleportGuard;
        internal bool Stopped{get{return stopped;}}
        internal bool PendingTerminal{get;private set;}
        internal bool HandoffActive{get;private set;}
        private float releaseStarted=-1f;
        internal float HandoffStartTime{get{return releaseStarted;}}
        internal float HandoffAge{get{return handoffAge;}}
        private float handoffAge;
        internal float HandoffResidual{get;private set;}
        internal float HandoffFinalResidual{get;private set;}
        internal bool PredictionActive{get;private set;}
        internal Vector3 NativePosition{get{return nativePosition;}}
        private Vector3 handoffCorrection;
        internal Vector3 PredictedPosition{get;private set;}
        private TiamatReplicaAttachment(TiamatGrabPair grab,CharacterBody characterOwner,CharacterBody characterVictim,ulong value)
        { pair=grab;owner=characterOwner;victim=characterVictim;episode=value;locator=victim.modelLocator;capturedAt=Time.time;
            ITiamatGrabPose pose=grab.Pose();
            // Example: with GrabDirection along +X and the victim core at (1,h,0) from the owner's
            // feet, the inverse LookRotation maps it to (0,h,1), meaning one unit straight ahead.
            captureLocal=Quaternion.Inverse(Quaternion.LookRotation(pose!=null?pose.GrabDirection:Vector3.forward))*(victim.corePosition-owner.footPosition);
            nativePosition=victim.transform.position;
            // Reuses a guard already on the victim, and repoints it at the newest attachment.
            teleportGuard=victim.GetComponent<TiamatReplicaTeleportGuard>()??victim.gameObject.AddComponent<TiamatReplicaTeleportGuard>();
            teleportGuard.Attachment=this;
        }
        internal static void Install()
        {
            // Install can be called repeatedly; installed becomes true only after both hooks
            // exist.
            if(installed)return;
            MethodInfo targetModel=typeof(ModelLocator).GetMethod("LateUpdate",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
            MethodInfo targetNetwork=typeof(CharacterNetworkTransform).GetMethod("FixedUpdate",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
            if(targetModel==null||targetNetwork==null)throw new MissingMethodException("Tiamat native attachment hook contract");
            modelHook=new Hook(targetModel,(System.Action<Action<ModelLocator>,ModelLocator>)ModelLate);
            try{networkHook=new Hook(targetNetwork,(System.Action<Action<CharacterNetworkTransform>,CharacterNetworkTransform>)NetworkFixed);installed=true;}
            catch{modelHook.Dispose();modelHook=null;throw;}
        }
        internal static void Dispose()
        {
            // Iterates a snapshot, so the loop still works if invalidation removes entries from
            // Live.
            foreach(TiamatReplicaAttachment attachment in new System.Collections.Generic.List<TiamatReplicaAttachment>(Live.Values))
                attachment.pair.ReplicaInvalidated("attachment uninstalled");
            Live.Clear();TiamatGrabPair.ResetAll();
            if(networkHook!=null){networkHook.Dispose();networkHook=null;}
            if(modelHook!=null){modelHook.Dispose();modelHook=null;} installed=false;
        }
        internal static bool Supported(CharacterBody body)
        {
            // Rejects bodies on the server, player bodies, dead bodies, bodies in a vehicle,
            // bodies without an active model, and bodies this client has authority over.
            if(NetworkServer.active||!body||body.isPlayerControlled||!body.healthComponent||!body.healthComponent.alive||body.currentVehicle||!body.modelLocator||!body.modelLocator.enabled||!body.modelLocator.modelTransform||Util.HasEffectiveAuthority(body.gameObject))return false;
            // Vanilla LateUpdate reads modelParentTransform, while the viability contract
            // names modelTransform; require both to describe the same body descendant before
            // any native model write or post-native correction.
            Transform parent=ModelParent!=null?ModelParent.GetValue(body.modelLocator) as Transform:null;
            if(!body.modelLocator.autoUpdateModelTransform||!parent||(parent!=body.transform&&!parent.IsChildOf(body.transform)))return false;
            CharacterMotor motor=body.characterMotor;CharacterNetworkTransform network=body.GetComponent<CharacterNetworkTransform>();
            // Requires a motor that is enabled but whose inner Motor is disabled, plus an enabled
            // network transform without authority. Under these conditions the root position comes
            // only from replication.
            return motor&&motor.enabled&&!motor.hasEffectiveAuthority&&motor.Motor&&!motor.Motor.enabled&&network&&network.enabled&&!network.hasEffectiveAuthority;
        }
        internal static TiamatReplicaAttachment Begin(TiamatGrabPair grab,CharacterBody characterOwner,CharacterBody characterVictim,ulong value)
        {
            // Returns null when the hooks are not installed or the victim is unsupported, so
            // callers must handle null.
            if(!installed||!Supported(characterVictim))return null;
            TiamatReplicaAttachment old;
            // An equal or older episode is refused. A newer one invalidates the old pair before
            // replacing it.
            if(Live.TryGetValue(characterVictim,out old)){if(old.episode>=value)return null;old.pair.ReplicaInvalidated("newer exact owner episode");}
            TiamatReplicaAttachment attachment=new TiamatReplicaAttachment(grab,characterOwner,characterVictim,value);
            Live[characterVictim]=attachment;return attachment;
        }
        internal static bool TryRenderedCore(CharacterBody victim,out Vector3 core)
        {TiamatReplicaAttachment attachment;if(victim&&Live.TryGetValue(victim,out attachment)&&attachment.PredictionActive){core=victim.corePosition;return true;}core=Vector3.zero;return false;}
        private static void NetworkFixed(Action<CharacterNetworkTransform> orig,CharacterNetworkTransform network)
        {
            // The original runs first, so transform.position then holds the replicated root.
            // Prediction is marked inactive because that write replaced it.
            orig(network);
            if(Live.Count==0)return;
            CharacterBody body=network.GetComponent<CharacterBody>();TiamatReplicaAttachment attachment;
            if(body&&Live.TryGetValue(body,out attachment)){
                if(!Supported(body)){attachment.pair.ReplicaInvalidated("native authority changed");return;}
                attachment.nativePosition=body.transform.position;attachment.PredictionActive=false;
            }
        }
        private static void ModelLate(Action<ModelLocator> orig,ModelLocator locator)
        {
            if(Live.Count==0){orig(locator);return;}TiamatReplicaAttachment attachment=null;
            CharacterBody body=locator.GetComponent<CharacterBody>();if(body)Live.TryGetValue(body,out attachment);
            // The root is moved before the original LateUpdate, so the model follows it in the
            // same frame. An exception invalidates the pair and skips the post-step.
            if(attachment!=null)try{attachment.BeforeModel();}catch(System.Exception e){attachment.pair.ReplicaInvalidated("prediction exception "+e.GetType().Name);attachment=null;}
            orig(locator);
            if(attachment!=null&&!attachment.stopped&&body&&locator.modelTransform){
                // coherent is set only here, after a native model update. Until then BeforeModel
                // renders nothing, and handoff falls back to Stop.
                attachment.coreRootOffset=body.corePosition-body.transform.position;attachment.coherent=true;
            }
        }
        /// <summary>
        /// Does nothing until at least one frame has been rendered. releaseStarted is set once, and
        /// the 0.2 second window counts from it.
        /// </summary>
        internal void WaitForTerminal(){
            if(stopped||!coherent||!hasRendered)return;
            if(releaseStarted<0f)releaseStarted=Time.time;
            PendingTerminal=true;PredictionActive=false;
        }
        internal void BeginHandoff(){
            if(stopped||HandoffActive)return;
            // If nothing was ever rendered, there is nothing to ease back, so the attachment stops
            // at once.
            if(!coherent||!hasRendered){Stop();return;}
            if(releaseStarted<0f)releaseStarted=Time.time;
            PendingTerminal=false;HandoffActive=true;PredictionActive=false;
            handoffStarted=Time.time;
            // The predicted-minus-native offset decays to zero in RenderHandoff.
            handoffCorrection=PredictedPosition-nativePosition;
            HandoffResidual=handoffCorrection.magnitude;
        }
        private void BeforeModel()
        {
            if(stopped)return;
            if(PendingTerminal||HandoffActive){RenderHandoff();return;}
            if(!pair.Valid||!owner||!owner.healthComponent||!owner.healthComponent.alive||owner.currentVehicle){pair.ReplicaInvalidated("invalid exact pair");return;}
            ITiamatGrabPose pose=pair.Pose();if(pose==null){pair.ReplicaInvalidated("native phase ended");return;}
            // In Recover the victim holds its last predicted spot until a handoff or the timeout.
            if(pose.GrabPhase==TiamatGrabPhase.Recover){WaitForTerminal();if(PendingTerminal)RenderHandoff();return;}
            if(!coherent)return;
            // Blends from the captured offset into the trajectory over 0.12 seconds. At 0.06
            // seconds the input is 0.5, SmoothStep gives 0.5, so the offset sits halfway.
            Vector3 local=Vector3.Lerp(captureLocal,TiamatGrabTrajectory.Local(pose.GrabPhase,pose.PhaseProgress),Mathf.SmoothStep(0,1,(Time.time-capturedAt)/.12f));
            // Subtracting coreRootOffset turns the desired core point into the root position that
            // produces it.
            Vector3 targetCore=owner.footPosition+Quaternion.LookRotation(pose.GrabDirection)*local-coreRootOffset;
            Vector3 root=targetCore+(victim.footPosition-victim.transform.position);
            RaycastHit hit;Vector3 above=root+Vector3.up;
            // Casts from one unit above the feet down to three units. It only counts surfaces
            // whose normal.y exceeds 0.65, and lifts the root so the feet sit at least 0.08 above
            // the hit.
            if(Physics.Raycast(above,Vector3.down,out hit,3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.65f)targetCore.y+=Mathf.Max(0,hit.point.y+.08f-root.y);
            // Without clear line from the owner's core to the predicted core, prediction is
            // abandoned rather than drawn through geometry.
            if(!Combat.Clear(owner.corePosition,targetCore+coreRootOffset)){pair.ReplicaInvalidated("replica world LOS guard");return;}
            victim.transform.position=targetCore;PredictedPosition=targetCore;PredictionActive=true;hasRendered=true;
        }
        private void RenderHandoff()
        {
            if(stopped)return;
            if(!Supported(victim)||!owner||!owner.healthComponent||!owner.healthComponent.alive||owner.currentVehicle){pair.ReplicaInvalidated("handoff invalidated");return;}
            handoffAge=Mathf.Max(0,Time.time-releaseStarted);
            // Once 0.2 seconds pass, the root snaps to native. A still-pending terminal then
            // counts as a timeout failure; otherwise the attachment stops normally.
            if(Time.time-releaseStarted>=.2f){
                HandoffFinalResidual=HandoffResidual;
                victim.transform.position=nativePosition;PredictedPosition=nativePosition;HandoffResidual=0;
                if(PendingTerminal){pair.ReplicaInvalidated("terminal descriptor timeout");return;}Stop();return;
            }
            // During PendingTerminal alone the target stays at the last predicted position.
            Vector3 target=PredictedPosition;
            if(HandoffActive){
                // The duration is what remains of the window. Example: release at 1.0 and handoff
                // at 1.05 give 0.15. At 1.125, k is 0.5, so half the correction remains. The 0.001
                // floor avoids dividing by zero when handoff starts at the window's end.
                float duration=Mathf.Max(.001f,releaseStarted+.2f-handoffStarted);
                float k=Mathf.Clamp01((Time.time-handoffStarted)/duration);
                target=nativePosition+handoffCorrection*(1f-Mathf.SmoothStep(0,1,k));
            }
            // A gap over two units from native invalidates instead of easing.
            if(Vector3.Distance(target,nativePosition)>2f){pair.ReplicaInvalidated("handoff discontinuity");return;}
            Vector3 root=target+(victim.footPosition-victim.transform.position);
            RaycastHit hit;Vector3 above=root+Vector3.up;
            // The ground margin shrinks linearly from 0.08 to zero over the window, so the final
            // snap to native has no lift.
            if(Physics.Raycast(above,Vector3.down,out hit,3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.65f)target.y+=Mathf.Max(0,hit.point.y+.08f*(1f-handoffAge/.2f)-root.y);
            if(!Combat.Clear(owner.corePosition,target+coreRootOffset)){pair.ReplicaInvalidated("handoff world LOS");return;}
            victim.transform.position=target;PredictedPosition=target;HandoffResidual=Vector3.Distance(target,nativePosition);
        }
        internal void Stop()
        {
            // Stop can be called repeatedly. It clears the guard link only if the guard still
            // points here.
            if(stopped)return;stopped=true;PredictionActive=false;PendingTerminal=false;HandoffActive=false;TiamatReplicaAttachment old;if(victim!=null&&Live.TryGetValue(victim,out old)&&ReferenceEquals(old,this))Live.Remove(victim);
            if(teleportGuard&&ReferenceEquals(teleportGuard.Attachment,this))teleportGuard.Attachment=null;
        }
        internal void Teleported(){pair.ReplicaInvalidated("native victim teleport");}
    }
    /// <summary>
    /// Routes teleports of the victim into invalidation of the current attachment.
    /// </summary>
    public sealed class TiamatReplicaTeleportGuard:MonoBehaviour,ITeleportHandler
    {
        internal TiamatReplicaAttachment Attachment;
        public void OnTeleport(Vector3 displacement,Vector3 destination){if(Attachment!=null)Attachment.Teleported();}
        /// <summary>
        /// Disabling or destroying the guard is treated like a teleport, ending the attachment.
        /// </summary>
        private void OnDisable(){if(Attachment!=null)Attachment.Teleported();}
        private void OnDestroy(){if(Attachment!=null)Attachment.Teleported();}
    }
    public class TiamatArmageddonCast:BaseSkillState,IPantheonPose
    {
        private bool fired;
        public int PoseKind{get{return 1;}}
        public float Progress{get{return Mathf.Clamp01(fixedAge/.8f);}}
        public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(fixedAge);}
        /// <summary>
        /// The received age is applied only when TryPresentationAge accepts it, keeping Progress in
        /// step with the sender.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);float presentation;if(TiamatStateTransport.TryPresentationAge(reader.ReadSingle(),NetworkServer.active,.8f,out presentation)){fixedAge=presentation;age=presentation;}}
        /// <summary>
        /// When the cast is not allowed, only the authority leaves the state; other copies return
        /// without starting the cast.
        /// </summary>
        public override void OnEnter(){base.OnEnter();if(!TiamatAuthority.AllowsArmageddon(characterBody)){if(isAuthority)outer.SetNextStateToMain();return;}StartAimMode(1f,false);PantheonCombatController c=GetComponent<PantheonCombatController>();if(c)c.BeginCast(KitCatalog.Get(33),Element.Fire);}
        public override void FixedUpdate(){base.FixedUpdate();
            // Fires once at 0.25 seconds. Only the server cancels any existing storm and starts a
            // new one, so at most one runs per body.
            if(!fired&&fixedAge>=.25f){fired=true;
                if(NetworkServer.active&&TiamatAuthority.AllowsArmageddon(characterBody)){
                    TiamatStorm previous=GetComponent<TiamatStorm>();if(previous)previous.Cancel();
                    gameObject.AddComponent<TiamatStorm>().Begin(characterBody);
                }}
            // Only the authority ends the state, at 0.8 seconds, the point where Progress reaches
            // 1.
            if(isAuthority&&fixedAge>=.8f)outer.SetNextStateToMain();}
        public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.PrioritySkill;}
    }
}
