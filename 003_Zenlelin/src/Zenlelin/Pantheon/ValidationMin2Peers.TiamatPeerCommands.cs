/*
 * Runs networked peer test scenarios and turns what one process observes into pass/fail records.
 * ExtendedJoinClient is a coroutine for a late-joining client: it waits for an invitation record,
 * connects to a loopback host, follows a server clock file, and writes a completion record that
 * says whether the expected body and projectiles behaved as required. The Tiamat methods work as a
 * cycle over the shared tiamat* fields. ResetTiamatPeerEvidence clears those fields,
 * ExecuteTiamatPeerCommand fires a skill, ObserveTiamatPeerEvidence adds evidence each frame, and
 * CheckTiamatPeerEvidence reduces the fields to one verdict. The reset has to run before a new
 * command, or samples from an earlier command would count toward the next verdict.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using EntityStates;
using R2API;
using Zenlelin.Habeas;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.Networking;
using RoR2.UI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Waits up to 50 realtime seconds for the invitation, whose fields are separated by '|':
        /// body id, comma-separated projectile ids, creation time. For example "42|101,102|3.5"
        /// gives bodyId 42, expected {101,102} and createdFixed 3.5. A completion record is written
        /// on the timeout path as well as the normal path.
        /// </summary>
        private IEnumerator ExtendedJoinClient()
        {
            var manager=NetworkManagerSystem.singleton;
            var until=Time.realtimeSinceStartup+50f;
            while(!PeerRecordExists(Path.Combine(folder,"latejoin-connect.txt")) && Time.realtimeSinceStartup<until) yield return null;
            // The wait loop also ends on timeout, so the record is checked again here before it is
            // parsed.
            if(!PeerRecordExists(Path.Combine(folder,"latejoin-connect.txt")))
            {
                Check(false,"latejoin invitation missing");
                WritePeerRecord(Path.Combine(folder,"latejoin-client-complete.txt"),"FAIL|invitation-timeout");
                yield break;
            }
            var values=ReadPeerRecord(Path.Combine(folder,"latejoin-connect.txt")).Split('|');
            var bodyId=new NetworkInstanceId(uint.Parse(values[0]));
            // Empty entries are dropped, so a trailing comma adds no id. The final verdict still
            // requires exactly two ids.
            var expected=values[1].Split(',').Where(s=>s.Length>0).Select(uint.Parse).ToArray();
            // Invariant culture makes the decimal separator a '.', whatever the machine's locale.
            var createdFixed=float.Parse(values[2],CultureInfo.InvariantCulture);
            // A firstStageAge of -1 means no frame with both a Run and a Stage has been seen yet.
            float firstStageAge=-1f,serverAge=0f;
            var seen=new HashSet<uint>();
            var orbState=false;var zoneState=false;
            // Points the client at the host on loopback port 7777.
            manager.desiredHost=new HostDescription(new AddressPortPair{address="127.0.0.1",port=7777});
            // Starts a fresh 80-second window for the observation loop, counted from this point.
            until=Time.realtimeSinceStartup+80f;
            GameObject lateBody=null;
            while(Time.realtimeSinceStartup<until)
            {
                // The clock file is opened with FileShare.ReadWrite so it can be read while
                // another process still has it open for writing.
                var clockPath=Path.Combine(folder,"latejoin-clock.txt");
                if(File.Exists(clockPath))
                {
                    string text;
                    using(var stream=new FileStream(clockPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                    using(var reader=new StreamReader(stream)) text=reader.ReadToEnd();
                    // Takes the last newline-terminated line and ignores any partial line after
                    // it. For "1.0\n2.5\n", end is 7 and start is 3, so the text read is "2.5".
                    // For "2.5\n", start is -1 and reading begins at index 0.
                    var end=text.LastIndexOf('\n');
                    if(end>=0)
                    {
                        var start=text.LastIndexOf('\n',Math.Max(0,end-1));
                        float now;
                        // Mathf.Max keeps serverAge from ever going down, so an unparsable or
                        // older value never lowers it. For example, createdFixed 3.5 and a clock
                        // value of 9.0 give a serverAge of 5.5.
                        if(float.TryParse(text.Substring(start<0?0:start+1,end-(start<0?0:start+1)).Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out now))
                            serverAge=Mathf.Max(serverAge,now-createdFixed);
                    }
                }
                // Captures the server age at the first frame that has both a Run and a Stage. If
                // no such frame occurs, the value stays at -1.
                if(firstStageAge<0f && Run.instance && Stage.instance) firstStageAge=serverAge;
                if(NetworkClient.active)
                {
                    // The body is looked up again every frame and stays null until its object
                    // exists on this client.
                    lateBody=ClientScene.FindLocalObject(bodyId);
                    foreach(var id in expected)
                    {
                        var projectile=ClientScene.FindLocalObject(new NetworkInstanceId(id));
                        // seen.Add returns false for an id already logged, so each projectile is
                        // reported only once.
                        if(projectile && seen.Add(id)) Write("LATEJOIN-NATIVE-SPAWN projectile="+id+" position="+projectile.transform.position.ToString("F3")+" orb="+(projectile.GetComponent<OrbSeeking>()!=null)+" zone="+(projectile.GetComponent<CorruptGroundZone>()!=null));
                        var controller=projectile?projectile.GetComponent<RoR2.Projectile.ProjectileController>():null;
                        // Only projectiles whose ProjectileController owner is the late-joined
                        // body count toward the orb and zone coverage.
                        if(controller&&lateBody&&controller.owner==lateBody)
                        {
                            if(projectile.GetComponent<OrbSeeking>())
                            {
                                var targetRecord=Path.Combine(folder,"habeas-target.txt");
                                // The orb counts once it has been within 1.5 units of the target's
                                // core position on any frame. Because of |= it stays true after
                                // that.
                                if(PeerRecordExists(targetRecord) && uint.TryParse(ReadPeerRecord(targetRecord),out var targetId))
                                {
                                    var targetObject=ClientScene.FindLocalObject(new NetworkInstanceId(targetId));
                                    var target=targetObject?targetObject.GetComponent<CharacterBody>():null;
                                    orbState|=target!=null&&Vector3.Distance(projectile.transform.position,target.corePosition)<1.5f;
                                }
                            }
                            zoneState|=projectile.GetComponent<CorruptGroundZone>()!=null;
                        }
                    }
                }
                // && binds tighter than ||, so the loop ends when body, Run, Stage and serverAge
                // above 5.75 all hold together, or as soon as host-done.txt exists on its own.
                if(lateBody&&Run.instance&&Stage.instance&&serverAge>5.75f||PeerRecordExists(Path.Combine(folder,"host-done.txt"))) break;
                yield return null;
            }
            // Checked after the loop: none of the expected ids may still resolve to an object.
            var expiredAbsent=expected.All(id=>!ClientScene.FindLocalObject(new NetworkInstanceId(id)));
            // These values decide which coverage is required. For example, a firstStageAge of 3.0
            // makes preexisting true and early false, so orbState is needed but zoneState is not.
            // A value of -1 requires neither.
            var preexisting=firstStageAge>=0f && firstStageAge<4.65f;
            var early=firstStageAge>=0f && firstStageAge<1.65f;
            // !NetworkServer.active makes this fail in a process that is also acting as the
            // server.
            var exercised=lateBody&&Run.instance&&Stage.instance&&expected.Length==2&&!NetworkServer.active&&serverAge>5.75f&&expiredAbsent&&(!preexisting||orbState)&&(!early||zoneState);
            Write("LATEJOIN-LIVE-COVERAGE stageAge="+firstStageAge.ToString("F3")+" orb="+(orbState?"EXERCISED":"NOT-EXERCISED")+" zone="+(zoneState?"EXERCISED":"NOT-EXERCISED")+"; lifetime-expired absence is correct, not a live-visual pass");
            latejoinCoverage="orb="+(orbState?"EXERCISED":"NOT-EXERCISED")+",zone="+(zoneState?"EXERCISED":"NOT-EXERCISED");
            latejoinResult=exercised?"native body/ownership/expiry assertions passed":"native body/ownership/expiry assertions failed";
            Check(exercised,"latejoin existing body="+(lateBody!=null)+" projectilesSeen="+seen.Count+"/"+expected.Length+" orbOwner+settledPosition="+orbState+" zoneOwner="+zoneState+" expiredObjectsAbsent="+expiredAbsent);
            // The completion record has the form PASS or FAIL, then the process id, body id,
            // projectile ids actually seen and the coverage string, all separated by '|'.
            WritePeerRecord(Path.Combine(folder,"latejoin-client-complete.txt"),
                (exercised?"PASS":"FAIL")+"|pid="+Process.GetCurrentProcess().Id+"|body="+bodyId+"|projectiles="+string.Join(",",seen.Select(v=>v.ToString()).ToArray())+"|coverage="+latejoinCoverage);
        }
        /// <summary>
        /// Each of these flags is read by scanning the command-line arguments on every access.
        /// </summary>
        private static bool TiamatPeersRequested { get { return Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat"); } }
        private static bool Tiamat076PeersRequested { get { return Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat076"); } }
        /// <summary>
        /// Both the ground and the airborne grab variants count as grab commands.
        /// </summary>
        private static bool IsTiamatGrabCommand(string phase) { return phase=="tiamat-grab"||phase=="tiamat-grab-air"; }
        private static bool TiamatTelemetryOnly{ get { return Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat-telemetry-only"); } }
        private void ResetTiamatPeerEvidence()
        {
            // Pending pair frames are flushed first, before any of the state that goes with them
            // is cleared.
            if(pendingPairFrames.Count>0) FlushPairFrames();
            ResetAttachmentEvidence();StopTiamatCollisionTrace();tiamatVictim=null;tiamatHits=tiamatSamples=tiamatPhaseFrames=0;tiamatDescend=tiamatDamageAirborne=tiamatFixtureGravityResumed=tiamatVictimBaseline=false;tiamatVictimController=null;tiamatPose=tiamatHold=tiamatReleased=tiamatStormPresent=tiamatStormScheduled=false;
            // tiamatMinHandError starts at positive infinity so the first measured error becomes
            // the minimum.
            tiamatFirstPhase=-1f;tiamatLastPhase=0f;tiamatMinHandError=float.PositiveInfinity;tiamatVictimTravel=0f;tiamatVisualKinds.Clear();
            tiamatStableSamples=tiamatStableWithinCapsule=0;
            tiamatStableRawSum=tiamatStableRawMax=tiamatStableClampedSum=tiamatStableClampedMax=tiamatStableCurveSum=tiamatStableCurveMax=0f;
            // tiamatStableFirstAge uses -1 to mean no stable sample yet. tiamatGripFinite starts
            // as true.
            tiamatStableFirstAge=-1f;tiamatStableLastAge=0f;tiamatGripFinite=true;tiamatNextTrajectory=0f;
            tiamatStateBeganAt=-1f;tiamatVictimRushHits=tiamatPairCaptured=0;
            if(TiamatTelemetryOnly) Write("TIAMAT telemetry-only replay: native measurements and thresholds unchanged; synchronous diagnostic image capture disabled. Use separate recorded run for visual evidence.");
        }
        private void ExecuteTiamatPeerCommand(CharacterBody body,string phase)
        {
            // Does nothing unless the Tiamat flag is present and the phase starts with "tiamat-".
            if(!TiamatPeersRequested || !phase.StartsWith("tiamat-",StringComparison.Ordinal)) return;
            body.inputBank.aimDirection=Vector3.forward;
            // Body gravity disablement is a test-fixture lifetime choice, not the grab pair's authority.
            if(phase=="tiamat-grab-air" && body.characterMotor)
            {
                // The airborne variant teleports to a fixed elevated point, restores gravity,
                // forces the body off the ground and zeroes its velocity, so the skill starts from
                // a still airborne pose.
                TeleportHelper.TeleportBody(body,new Vector3(30f,1012f,-30f));
                Tiamat076FixtureGravity.Resume(body);
                Check(body.characterMotor.useGravity,"076 actual owner gravity restored before airborne M2");
                body.characterMotor.Motor.ForceUnground();
                body.characterMotor.velocity=Vector3.zero;
            }
            // Grab phases use the secondary skill and every other tiamat phase uses the special
            // skill.
            var skill=IsTiamatGrabCommand(phase)?body.skillLocator.secondary:body.skillLocator.special;
            // Resetting the stock first keeps a charge spent or cooldown from an earlier command
            // from blocking ExecuteIfReady.
            skill.ResetStock();
            Check(skill.ExecuteIfReady(),"native Tiamat GenericSkill dispatch "+phase+" authority="+Util.HasEffectiveAuthority(body.gameObject));
        }
        private void ObserveTiamatPeerEvidence()
        {
            // current[2] holds the phase name. Without a live target or current entry, nothing is
            // sampled.
            if(!TiamatPeersRequested || current==null || !(bool)target || !current[2].StartsWith("tiamat-",StringComparison.Ordinal)) return;
            var victimRecord=Path.Combine(folder,"tiamat-victim.txt");
            // The victim is resolved only once. The host uses NetworkServer for the lookup and a
            // client uses ClientScene.
            if(!tiamatVictim && PeerRecordExists(victimRecord) && uint.TryParse(ReadPeerRecord(victimRecord),out var victimId))
            {
                var object_=host?NetworkServer.FindLocalObject(new NetworkInstanceId(victimId)):ClientScene.FindLocalObject(new NetworkInstanceId(victimId));
                tiamatVictim=object_?object_.GetComponent<CharacterBody>():null;
                if(tiamatVictim)
                {
                    // This baseline of motor enabled state, CharacterController reference and
                    // capsule trigger flag is what the release check compares against later.
                    tiamatVictimController=tiamatVictim.characterMotor.Motor.CharacterController;
                    tiamatVictimMotorEnabled=tiamatVictim.characterMotor.enabled;
                    var capsule=tiamatVictim.GetComponent<CapsuleCollider>();
                    tiamatVictimTrigger=capsule&&capsule.isTrigger;
                    tiamatVictimBaseline=true;tiamatPreviousVictim=tiamatVictim.corePosition;
                    nativeAuthorityValid&=CheckNativePeerAuthority(tiamatVictim,"tiamat-victim-begin");
                    StartTiamatCollisionTrace();
                }
            }
            // On the host, victim gravity is restored only once a TiamatGrabLease is present. The
            // flag makes this happen a single time.
            if(host&&current[2]=="tiamat-grab-air"&&!tiamatFixtureGravityResumed&&tiamatVictim&&tiamatVictim.GetComponent<TiamatGrabLease>())
            {
                Tiamat076FixtureGravity.Resume(tiamatVictim);
                tiamatFixtureGravityResumed=true;
                Check(tiamatVictim.characterMotor.useGravity,"076 native airborne victim gravity restored after actual capture");
            }
            var anchor=target.modelLocator?target.modelLocator.modelTransform:null;
            var motion=anchor?anchor.GetComponent<ModelMotion>():null;
            var grabPhase=IsTiamatGrabCommand(current[2]);
            // Skill 27 with clip "skill-03" is matched for grabs and skill 33 with "skill-09"
            // otherwise, both only while RetargetBlend is above .15. The first and highest
            // progress are recorded, and the check later requires a span greater than .15.
            if(motion&&motion.ActiveSkill==(grabPhase?27:33)&&motion.ActiveRetargetClip==(grabPhase?"skill-03":"skill-09")&&motion.RetargetBlend>.15f)
            {
                tiamatPose=true;
                if(tiamatFirstPhase<0f) tiamatFirstPhase=motion.ActiveProgress;
                tiamatLastPhase=Mathf.Max(tiamatLastPhase,motion.ActiveProgress);
            }
            if(grabPhase&&tiamatVictim)
            {
                // Sums the distance moved each frame, so this is path length, not net
                // displacement.
                tiamatVictimTravel+=Vector3.Distance(tiamatPreviousVictim,tiamatVictim.corePosition);
                tiamatPreviousVictim=tiamatVictim.corePosition;
                var state=target.GetComponents<EntityStateMachine>().Select(m=>m.state).OfType<TiamatFlameChokeState>().FirstOrDefault();
                if(state!=null) tiamatDescend|=state.GrabPhase==TiamatGrabPhase.Descend;
                // The start time is worked out from Elapsed once. That way replayAge can keep
                // advancing after the state has ended.
                if(state!=null&&tiamatStateBeganAt<0f) tiamatStateBeganAt=Time.realtimeSinceStartup-state.Elapsed;
                ObserveAttachmentEvidence(state);
                // Trajectory lines are written at most once every .05 unscaled seconds.
                if(state!=null&&Time.unscaledTime>=tiamatNextTrajectory)
                {
                    tiamatNextTrajectory=Time.unscaledTime+.05f;
                    var victimCapsule=tiamatVictim.GetComponent<CapsuleCollider>();
                    Write("TIAMAT-NATIVE-TRAJECTORY state="+state.GrabPhase+" stateAge="+state.Elapsed.ToString("F4")+" direction="+state.GrabDirection.ToString("F4")+" server="+NetworkServer.active+" victimCapsuleTrigger="+(victimCapsule&&victimCapsule.isTrigger)+" ownerColliderAcceptsVictim="+(victimCapsule&&target.characterMotor&&target.characterMotor.IsColliderValidForCollisions(victimCapsule))+" owner{"+NativePeerMotionDiagnostics(target)+"} victim{"+NativePeerMotionDiagnostics(tiamatVictim)+"}");
                }
                // Hand error is measured only during the Hold, Descend and Slam phases.
                if(state!=null&&(state.GrabPhase==TiamatGrabPhase.Hold||state.GrabPhase==TiamatGrabPhase.Descend||state.GrabPhase==TiamatGrabPhase.Slam))
                {
                    var identity=anchor?anchor.GetComponent<ModelIdentity>():null;
                    var hand=identity?Array.IndexOf(identity.Names,"hand.r"):-1;
                    if(hand>=0)
                    {
                        // The palm point is a fixed offset in the local space of the "hand.r"
                        // bone.
                        var palm=identity.Bones[hand].TransformPoint(new Vector3(.025f,-.12f,.065f));
                        var representative=palm;
                        // The lead point is where the victim's feet would be if its core sat at
                        // the palm. The raycast starts 1 unit above that point and reaches 3 units
                        // down on world geometry, ignoring triggers.
                        var representativeLead=representative-(tiamatVictim.corePosition-tiamatVictim.footPosition);
                        // On floors with normal.y above .65, the point is lifted so the lead sits
                        // .08 above the floor. For example, a lead y of 0 and a floor y of .1 give
                        // a lift of .18.
                        if(Physics.Raycast(representativeLead+Vector3.up,Vector3.down,out var grabFloor,3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&grabFloor.normal.y>.65f)
                            representative+=Vector3.up*Mathf.Max(0f,grabFloor.point.y+.08f-representativeLead.y);
                        var error=Vector3.Distance(representative,tiamatVictim.corePosition);
                        tiamatMinHandError=Mathf.Min(tiamatMinHandError,error);tiamatSamples++;
                        // Client-owned victims have no server lease/pair dictionary yet; their visible hold
                        // is the actual distance/duration contract. Server authority remains stricter.
                        tiamatHold|=error<1f&&(!host||tiamatVictim.GetComponent<TiamatGrabLease>()!=null);
                        // Stable-grip samples are taken only in the middle of Hold, between .2 and
                        // .8 of phase progress.
                        if(state.GrabPhase==TiamatGrabPhase.Hold&&state.PhaseProgress>=.2f&&state.PhaseProgress<=.8f)
                            ObserveStablePeerGrip(state,palm,representative,error);
                        // Logs samples 1, 6, 11 and so on, which means the first sample and every
                        // fifth after it.
                        if(tiamatSamples%5==1) Write("TIAMAT-PAIR nativeOwner="+current[1]+" victim="+tiamatVictim.netId.ToString()+" state="+state.GrabPhase+" phase="+state.Progress.ToString("F3")+" rawHandError="+Vector3.Distance(palm,tiamatVictim.corePosition).ToString("F3")+" floorAdjustedError="+error.ToString("F3")+" observer="+( !Util.HasEffectiveAuthority(target.gameObject)).ToString());
                    }
                }
                var capturePoints=new[]{.75f,.82f,.9f,1.05f,1.15f,1.25f,1.4f,1.65f,1.9f};
                // Falls back to the time since the recorded start. A value of -1 never reaches the
                // first capture point.
                var replayAge=state!=null?state.Elapsed:tiamatStateBeganAt>=0f?Time.realtimeSinceStartup-tiamatStateBeganAt:-1f;
                // At most one capture runs per frame. The index advances even when a capture
                // throws, so a failing point is not retried every frame.
                if(!TiamatTelemetryOnly&&tiamatPairCaptured<capturePoints.Length&&replayAge>=capturePoints[tiamatPairCaptured])
                {
                    try{CaptureTiamatPeerPair(target,tiamatVictim,state,tiamatPairCaptured,capturePoints[tiamatPairCaptured]);}
                    catch(Exception e){Check(false,"actual native pair capture "+e);}
                    tiamatPairCaptured++;
                }
                // Flushes when the state has gone or reached Recover. The Count guard means this
                // happens only once per batch.
                if(state==null||state.GrabPhase==TiamatGrabPhase.Recover)
                    if(pendingPairFrames.Count>0){FlushPairFrames();CaptureNativeVictimHierarchy(tiamatVictim);}
                // Release is judged only after the state is gone and 1.7 seconds have passed since
                // the command. It is assigned rather than OR-ed, so the last frame's result is
                // what the check sees.
                if(state==null&&Time.realtimeSinceStartup-commandAt>1.7f)
                {
                    var victimCapsule=tiamatVictim.GetComponent<CapsuleCollider>();
                    var baselineIntact=tiamatVictimBaseline&&tiamatVictim.characterMotor&&tiamatVictim.characterMotor.enabled==tiamatVictimMotorEnabled&&ReferenceEquals(tiamatVictim.characterMotor.Motor.CharacterController,tiamatVictimController)&&victimCapsule&&victimCapsule.isTrigger==tiamatVictimTrigger;
                    tiamatReleased=baselineIntact&&TiamatGrabPair.TryGetDiagnostic(target,out var pair)&&!pair.active&&!pair.ignoredBody&&!pair.pendingTerminal&&!pair.handoffActive&&(!host||tiamatVictim.GetComponent<TiamatGrabLease>()==null);
                }
            }
            // The storm branch samples the storm component on the host only, and records each
            // hazard visual kind from 10 to 13 once.
            if(!grabPhase)
            {
                var storm=target.GetComponent<TiamatStorm>();
                if(host&&storm)
                {
                    tiamatStormPresent=true;
                    tiamatStormScheduled|=storm.EventsScheduled>0&&storm.SiteCount>0;
                }
                foreach(var visual in Object.FindObjectsOfType<CombatVisual>())
                    if(visual.Hero==HeroId.Tiamat&&visual.SkillId==33&&visual.Kind>=10&&visual.Kind<=13&&visual.RendererCount>0&&tiamatVisualKinds.Add(visual.Kind))
                        Write("TIAMAT-NATIVE-HAZARD kind="+visual.Kind+" position="+visual.transform.position.ToString("F3")+" renderers="+visual.RendererCount+" observer="+( !Util.HasEffectiveAuthority(target.gameObject)).ToString());
            }
            var elapsed=Time.realtimeSinceStartup-commandAt;
            // Grab frames are scheduled at 1.4, 1.65 and 1.9 seconds after the command, and other
            // frames at 1, 3 and 5 seconds, with three at most.
            var frameAt=grabPhase?1.4f+tiamatPhaseFrames*.25f:1f+tiamatPhaseFrames*2;
            if(!TiamatTelemetryOnly&&tiamatPhaseFrames<3&&elapsed>=frameAt)
            {
                try{CaptureAnimatedFrame();}catch(Exception e){Check(false,"Tiamat actual peer frame "+e);}
                tiamatPhaseFrames++;capturedFrames++;
            }
        }
        private bool CheckTiamatPeerEvidence(string phase)
        {
            // Phases that are not Tiamat phases pass, so they never fail this check.
            if(!TiamatPeersRequested || !phase.StartsWith("tiamat-",StringComparison.Ordinal)) return true;
            var pose=tiamatPose && tiamatLastPhase-tiamatFirstPhase>.15f;
            if(IsTiamatGrabCommand(phase))
            {
                // The host needs exactly one damage event. There must be at least three stable
                // samples spanning at least two fixed steps, less .001 of tolerance. For example,
                // a fixedDeltaTime of .02 needs a span of .039.
                pose=pose&&tiamatHold&&tiamatReleased&&tiamatVictimTravel>.25f&&(!host||tiamatHits==1)&&tiamatGripFinite&&tiamatStableSamples>=3&&tiamatStableLastAge-tiamatStableFirstAge>=2f*Time.fixedDeltaTime-.001f;
                // The airborne grab also needs the Descend phase to have been seen, and on the
                // host, no damage while airborne.
                if(phase=="tiamat-grab-air") pose=pose&&tiamatDescend&&(!host||!tiamatDamageAirborne);
                pose=pose && CheckAttachmentEvidence();
                Write("TIAMAT-GRAB-EVIDENCE pose="+tiamatPose+" phaseRange="+tiamatFirstPhase+".."+tiamatLastPhase+" handSamples="+tiamatSamples+" minAdjustedHandError="+tiamatMinHandError+" actualVictimTravel="+tiamatVictimTravel+" released="+tiamatReleased+" authoritativeDamageEvents="+(host?tiamatHits.ToString():"server-only")+" exactVictimCapsuleRushHits="+tiamatVictimRushHits+" actualPairCaptures="+tiamatPairCaptured);
                // Mathf.Max(1, samples) keeps the means from dividing by zero when no stable
                // samples were taken.
                Write("TIAMAT-STABLE-HOLD-SUMMARY scope=mechanical-association-and-diagnostics-not-observer-contact-approval samples="+tiamatStableSamples+" stateAgeRange="+tiamatStableFirstAge.ToString("F3")+".."+tiamatStableLastAge.ToString("F3")+" rawPalmMean="+(tiamatStableRawSum/Mathf.Max(1,tiamatStableSamples)).ToString("F4")+" rawPalmMax="+tiamatStableRawMax.ToString("F4")+" floorAdjustedPalmMean="+(tiamatStableClampedSum/Mathf.Max(1,tiamatStableSamples)).ToString("F4")+" floorAdjustedPalmMax="+tiamatStableClampedMax.ToString("F4")+" floorAdjustedCurveMean="+(tiamatStableCurveSum/Mathf.Max(1,tiamatStableSamples)).ToString("F4")+" floorAdjustedCurveMax="+tiamatStableCurveMax.ToString("F4")+" withinActualVictimCapsuleRadius="+tiamatStableWithinCapsule+"/"+tiamatStableSamples+" ownerAuthority="+Util.HasEffectiveAuthority(target.gameObject)+" victimAuthority="+(tiamatVictim&&Util.HasEffectiveAuthority(tiamatVictim.gameObject)));
            }
            else
            {
                // The storm passes only if all four kinds from 10 to 13 were seen and none of
                // them, and no TiamatStorm on the target, remain at check time.
                var visualsCleaned=!target.GetComponent<TiamatStorm>()&&!Object.FindObjectsOfType<CombatVisual>().Any(v=>v.Hero==HeroId.Tiamat&&v.SkillId==33&&v.Kind>=10&&v.Kind<=13);
                pose=pose && tiamatVisualKinds.Contains(10)&&tiamatVisualKinds.Contains(11)&&tiamatVisualKinds.Contains(12)&&tiamatVisualKinds.Contains(13)&&visualsCleaned;
                // The host additionally requires that a storm was seen with scheduled events and
                // sites, and that there are no global active hazards left.
                if(host) pose=pose && tiamatStormPresent&&tiamatStormScheduled&&TiamatStorm.GlobalActiveHazards==0;
                Write("TIAMAT-STORM-EVIDENCE pose="+tiamatPose+" phaseRange="+tiamatFirstPhase+".."+tiamatLastPhase+" nativeVisualKinds="+string.Join(",",tiamatVisualKinds.Select(k=>k.ToString()).ToArray())+" cleanup="+visualsCleaned+" serverStorm="+tiamatStormPresent+" serverScheduled="+tiamatStormScheduled);
            }
            return pose;
        }
    }
}
