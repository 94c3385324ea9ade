using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.RuntimeDetour;
using System.Diagnostics;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
namespace Zenlelin.Pantheon.Oathfall {
  internal sealed partial class OathfallValidation : MonoBehaviour {
    /// <summary>
    /// Pads and PadApproachAnchors are matched by position in their arrays, so a pad with no anchor
    /// at the same index throws here instead of reading a wrong anchor. The approach point is
    /// lifted 0.15 so the feet start above the floor. Input and move direction are cleared before
    /// the teleport so the body does not walk off the approach. Velocity is written only after
    /// motor authority is confirmed, so a non-authoritative copy is never written.
    /// </summary>
    private void PrepositionPad(CharacterBody body,OathfallPadInfo pad){int index=Array.IndexOf(OathfallJumpPads.Pads,pad);if(index<0||index>=OathfallStageTerrain.PadApproachAnchors.Length)throw new InvalidOperationException("PAD missing authored clear approach "+pad.anchor.id);Vector3 approach=OathfallStageTerrain.PadApproachAnchors[index]+Vector3.up*.15f; body.inputBank.moveVector=Vector3.zero;body.characterMotor.moveDirection=Vector3.zero;Write("FIXTURE PAD PREPOSITION ONLY body="+body.netId+" foot="+approach+" pad="+pad.anchor.id+" no trajectory teleport");TeleportHelper.TeleportBody(body,approach);if(!Util.HasEffectiveAuthority(body.gameObject)|| !body.characterMotor.hasEffectiveAuthority)throw new InvalidOperationException("PAD preposition velocity reset requires actual motor authority");body.characterMotor.velocity=Vector3.zero;Write("FIXTURE PAD setup-only motor velocity reset body="+body.netId+" after native preposition; no trajectory reset");}
    private System.Collections.IEnumerator WaitPadSetup(CharacterBody body,OathfallPadInfo pad,string phase){
      int index=Array.IndexOf(OathfallJumpPads.Pads,pad);Vector3 expected=OathfallStageTerrain.PadApproachAnchors[index];
      // The wait ends at whichever comes first: ten seconds from now, or fifty seconds before the
      // run deadline. The run deadline keeps that fifty-second reserve even when it is closer than
      // ten seconds. A stable value of -1 means no stable streak is running.
      float until=Mathf.Min(DiagnosticDeadline-50f,Time.realtimeSinceStartup+10f);float stable=-1f;Vector3 previous=body?body.footPosition:Vector3.zero;padSetupReady=false;
      RoR2.Networking.CharacterNetworkTransform cnt=body?body.GetComponent<RoR2.Networking.CharacterNetworkTransform>():null;
      bool owner=body&&Util.HasEffectiveAuthority(body.gameObject)&&body.characterMotor.hasEffectiveAuthority;PadReceivedSnapshotWitness received=null;
      using(StreamWriter trace=new StreamWriter(Path.Combine(Paths.BepInExRootPath,"oathfall-pad-readiness-"+phase.Replace('|','_')+".tsv"),false)){
        trace.WriteLine("frame\trealtime\towner\tqueueCount\toldestTime\tnewestTime\trejectBefore\tacceptedGroundedApproach\trenderedGrounded\tsupported\tstableSeconds");
        try{ if(!cnt)throw new InvalidOperationException("PAD readiness missing native CNT");
          // A non-owner cannot read its own motor state, so it records every snapshot it receives
          // (the filter accepts all). The witness is always disposed and unregistered in the
          // finally block, including on timeout or exception.
          if(!owner){received=new PadReceivedSnapshotWitness(body,cnt,pad,phase+"-setup",_=>true);padSnapshotWitnesses.Add(received);}
          while(body&&Time.realtimeSinceStartup<until){Vector3 foot=body.footPosition;bool floor=PadFloor(foot,body,out _);
            // Grounded requires all of these: within 1 unit of the authored approach, moved no
            // more than 0.03 since the previous frame, motor grounded, and PadFloor support under
            // the feet.
            bool grounded=Vector3.Distance(foot,expected)<=1f&&Vector3.Distance(foot,previous)<=.03f&&body.characterMotor.isGrounded&&floor;
            // The owner needs no network evidence. A remote body also needs a healthy witness with
            // at least two accepted grounded snapshots. `received` is non-null whenever owner is
            // false, because it is created above before the loop.
            bool accepted=owner||(received.Healthy&&received.SetupGroundedAccepted>=2);
            // Any frame that fails resets the streak, so only an unbroken run counts.
            if(grounded&&accepted){if(stable<0)stable=Time.realtimeSinceStartup;}else stable=-1;
            trace.WriteLine(Time.frameCount+"\t"+Time.realtimeSinceStartup.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"\t"+owner+"\t"+PadReceivedSnapshotWitness.QueueReadback(cnt)+"\t"+(received==null?0:received.SetupGroundedAccepted)+"\t"+body.characterMotor.isGrounded+"\t"+floor+"\t"+(stable<0?0:Time.realtimeSinceStartup-stable));
            // Ready needs 0.25 s of continuous grounded and accepted frames, not a single good
            // frame.
            if(stable>=0&&Time.realtimeSinceStartup-stable>=.25f){ padSetupReady=true;break; }
            previous=foot;yield return null;}
        }finally{if(received!=null){received.Dispose();padSnapshotWitnesses.Remove(received);}}}
      // There is no retry inside this method. A timeout leaves padSetupReady false, and
      // PairedPad and PadClient end the episode.
      bool ready=padSetupReady;Check(ready,"PAD private before-input readiness acceptedGroundedApproach>=2(remote) renderedGroundedSupportedStable025 "+phase+" body="+(body?body.netId.Value:0)+" expected="+expected+" actual="+(body?body.footPosition.ToString():"missing")+" timeoutNoRetry=True writes=False");
    }
    /// <summary>
    /// Uses an ellipse test on XZ, with the offset normalised by radius per axis. Example: radius
    /// (4,2) and offset (2,1) give 0.25+0.25=0.5, which is inside. Height has 0.65 of slack above
    /// and below the court band.
    /// </summary>
    private static bool PadCourtContains(FullscaleCourt court,Vector3 foot){float x=(foot.x-court.center.x)/court.radius.x,z=(foot.z-court.center.z)/court.radius.y;return x*x+z*z<=1&&foot.y>=court.lowY-.65f&&foot.y<=court.highY+.65f;}
    /// <summary>
    /// The probe starts 0.1 above the feet and reaches 0.8 down. The hit must be within 0.65 of the
    /// foot height, and the hull class must fit at the hit point.
    /// </summary>
    private bool PadFloor(Vector3 foot,CharacterBody body,out RaycastHit support){ return FullscaleNavAdapter.Support(OathfallStageTerrain.Plan,OathfallPlugin.Geometry.transform,foot+Vector3.up*.1f,.8f,out support)&&Mathf.Abs(foot.y-support.point.y)<=.65f&&FullscaleNavAdapter.SupportedHull(OathfallStageTerrain.Plan,OathfallPlugin.Geometry.transform,support.point,body.hullClassification); }
    /// <summary>
    /// Travel time to the pad is horizontal distance divided by move speed, with speed floored at
    /// 1. Two seconds are added and the result is clamped to 2..12, then flight time plus 2 is
    /// added. Example: 10 units at speed 7 gives 1.43+2=3.43; with a 1.5 s flight that becomes
    /// 3.43+1.5+2=6.93 s.
    /// </summary>
    private static float PadObservationBudget(CharacterBody body,OathfallPadInfo pad){return Mathf.Clamp(Vector3.ProjectOnPlane(body.footPosition-pad.anchor.origin,Vector3.up).magnitude/Mathf.Max(1,body.moveSpeed)+2,2,12)+pad.anchor.flightTime+2;}
    /// <summary>
    /// Samples the ballistic arc every 0.02 s, and the last sample is clamped to exactly
    /// flightTime. Example: a 0.5 s flight gives 25 steps and 26 samples. The result is the nearest
    /// sample distance, so accuracy is limited by the sample spacing.
    /// </summary>
    private static float PadArcDistance(OathfallPadInfo pad,Vector3 actual){float distance=float.PositiveInfinity;for(int i=Mathf.CeilToInt(pad.anchor.flightTime/.02f),s=0;s<=i;s++){float t=Mathf.Min(s*.02f,pad.anchor.flightTime);Vector3 position=pad.anchor.origin+pad.velocity*t+.5f*UnityEngine.Physics.gravity*t*t;distance=Mathf.Min(distance,Vector3.Distance(actual,position));}return distance;}
    /// <summary>
    /// Accepts only a downward crossing of the plane 0.65 above the destination, with dt in
    /// (0,0.1]. The crossing is interpolated between the two samples. Example: previous y=10,
    /// current y=8, bottom 9 gives f=0.5, the midpoint. Only horizontal error counts, and it must
    /// be within 4.
    /// </summary>
    private static bool PadObservedLandingSweep(OathfallPadInfo pad,Vector3 previous,Vector3 current,float dt,out float error){error=float.PositiveInfinity;float bottom=pad.anchor.destination.y+.65f;if(!(dt>0&&dt<=.1f&&previous.y>bottom&&current.y<=bottom&&current.y<previous.y))return false;float f=(bottom-previous.y)/(current.y-previous.y);Vector3 crossing=Vector3.Lerp(previous,current,f);error=Vector3.ProjectOnPlane(crossing-pad.anchor.destination,Vector3.up).magnitude;return error<=4;}

    private System.Collections.IEnumerator FullJumpPadChecks() {
      // The matrix is sized for exactly eight pads. Ten server heroes plus one client Sjorn over
      // eight pads gives 88 episodes.
      Check(host&&full&&NetworkServer.active&&OathfallJumpPads.Pads.Length==8,"PAD requires full dedicated host and eight actual native volumes");
      if(host&&full&&NetworkServer.active){
      // `before` is a snapshot of the failure count. Any growth past it stops the whole matrix at
      // the next check.
      if(OathfallJumpPads.Pads.Length != 8)yield break; int before=failures;
      foreach(string name in PadHeroes){
        // Stops the matrix once fewer than 260 s remain before DiagnosticDeadline, keeping that
        // time for the teleporter phase.
        if(Time.realtimeSinceStartup>DiagnosticDeadline-260){Check(false,"PAD reserve teleporter time: matrix did not finish within budget");yield break;}
        GameObject prefab=FullBodyPrefab(name);Check(prefab,"PAD actual registered hero "+name);if(!prefab)yield break;
        // Spawns 5 units behind and 1 above the first pad, so the fixture does not start on a pad
        // volume.
        CharacterMaster master=SpawnWalkingFixture(prefab,OathfallJumpPads.Pads[0].anchor.origin+Vector3.back*5+Vector3.up);CharacterBody body=null;
        try{
          // Waits up to 5 s for the body to exist with an enabled motor, an input bank and server
          // authority. Any one of these can arrive frames after the master.
          float until=Time.realtimeSinceStartup+5f;while(Time.realtimeSinceStartup<until){body=master?master.GetBody():null;if(body&&body.characterMotor&&body.characterMotor.enabled&&body.inputBank&&Util.HasEffectiveAuthority(body.gameObject)&&body.characterMotor.hasEffectiveAuthority)break;yield return null;}
          Check(body&&Util.HasEffectiveAuthority(body.gameObject)&&body.characterMotor.hasEffectiveAuthority,"PAD native server-owned fixture "+name);if(!body||failures>before)yield break;
          // Hidden invincibility keeps hazards from ending the run. The 2 s wait lets the fixture
          // settle before the first preposition.
          body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);yield return new WaitForSecondsRealtime(2);
          // Each episode is stepped by hand and every yielded value is passed on, so nested
          // WaitForSecondsRealtime still reaches Unity's scheduler.
          for(int i=0;i<OathfallJumpPads.Pads.Length;i++){System.Collections.IEnumerator episode=PairedPad(i,body,false);while(episode.MoveNext())yield return episode.Current;if(failures>before)yield break;}
          body=null;
        }finally{if(master){master.DestroyBody();NetworkServer.Destroy(master.gameObject);}}
      }
      // The client Sjorn must not be authoritative on the server, otherwise the remote path would
      // not be tested.
      Check(player&&player.name.StartsWith("ZenlelinSjornBody",StringComparison.Ordinal)&&!Util.HasEffectiveAuthority(player.gameObject),"PAD actual authenticated client-owned Sjorn");
      if(player&&player.name.StartsWith("ZenlelinSjornBody",StringComparison.Ordinal))for(int i=0;i<OathfallJumpPads.Pads.Length;i++){System.Collections.IEnumerator episode=PairedPad(i,player,true);while(episode.MoveNext())yield return episode.Current;if(failures>before)yield break;}
      Write("PAD MATRIX COMPLETE failuresAdded="+(failures-before)+" all10serverHeroes+actualClientSjorn expected88 episodes; no observer pose writes");
      }
    }
    // Out of the build: another version's pad-network episode (OathfallOpeningPad, OpeningPadClone,
    // NetworkTransformReceiveHook, OwnerIngress...), which this plug-in lacks; PairedPad, PadClient
    // and ValidatePadFlight run the episodes.
#if OATHFALL_PAD_NETWORK
    private System.Collections.IEnumerator ObservePad(CharacterBody body,OathfallPadInfo pad,bool owner,string phase){
      float budget=PadObservationBudget(body,pad);float start=Time.realtimeSinceStartup;float highest=body.footPosition.y;float lowest=body.footPosition.y;float anchorError=Vector3.Distance(body.footPosition,pad.anchor.origin);float destinationError;Vector3 previous=body.footPosition;bool launchedCenter=!Physics.Raycast(pad.anchor.origin+Vector3.up*.15f,Vector3.down,.85f,TerrainMask)||!FullscaleNavAdapter.SupportedHull(OathfallStageTerrain.Plan,OathfallPlugin.Geometry.transform,pad.anchor.origin+Vector3.up*.15f,body.hullClassification);bool airborne=false;float descent=0;bool receiverEntered=false;
      NetworkTransformReceiveHook receiveHook=owner?null:new NetworkTransformReceiveHook(body);
      // The anchor filter accepts snapshots within 0.85 horizontally, no more than 0.85 below the
      // origin and no more than 2.5 above it. Within 0.02 counts separately as exact. Only the
      // ordinary counter is reset here.
      if(receiveHook!=null){pad.anchorSnapshotProofs=0;receiveHook.Arm(snapshot=>{Vector3 offset=snapshot-pad.anchor.origin;offset.y=0;bool ordinary=offset.magnitude<=.85f&&pad.anchor.origin.y-snapshot.y<=.85f&&snapshot.y-pad.anchor.origin.y<=2.5f;bool exact=Vector3.Distance(snapshot,pad.anchor.origin)<=.02f;if(ordinary)pad.anchorSnapshotProofs++;if(exact)pad.exactAnchorSnapshotProofs++;pad.receivedAnchorSnapshotRejectBeforeAtLaunch=pad.receivedSnapshotRejectBefore;return ordinary;});}
      System.Collections.IEnumerator episode;
      System.Collections.IEnumerator receipt=owner?null:WaitReceivedPadSnapshot(body,pad,pad.anchor.origin,phase+"|anchor",10);
      if(receipt!=null)while(receipt.MoveNext())yield return receipt.Current;
      while(Time.realtimeSinceStartup-start<25){highest=Mathf.Max(highest,body.footPosition.y);lowest=Mathf.Min(lowest,body.footPosition.y);float dt=UnityEngine.Time.fixedDeltaTime;
        bool center=false;
        float sweepError;
        if(!airborne&&!launchedCenter&&PadObservedLandingSweep(pad,previous,body.footPosition,dt,out sweepError)&&PadArcDistance(pad,pad.anchor.destination)<=2.5f){launchedCenter=true;airborne=true;destinationError=sweepError;episode=ReceiveLaunchThenLanding(body,pad,receiveHook,pad.anchor.destination,"hostEntered",phase);while(episode.MoveNext()&&Time.realtimeSinceStartup-start<25)yield return episode.Current;pad.receivedRelayEpisode=true;pad.landingAccepted=pad.receivedLandingAccepted>=2;pad.receivedLandingProof=pad.receivedRelayEpisode;pad.acceptedPadEvidence=(launchedCenter&&airborne&&pad.landedAtDestination);yield break;}
        previous=body.footPosition;
        if(!airborne){
          // The owner path ends observation as soon as it stands grounded within 0.42 of the
          // anchor with no terrain within 0.85 below.
          if(!launchedCenter&&Vector3.Distance(body.footPosition,pad.anchor.origin)<=.42f&&body.characterMotor.isGrounded&&!Physics.Raycast(body.footPosition+Vector3.up*.15f,Vector3.down,.85f,TerrainMask)){launchedCenter=true;airborne=true;center=true;if(owner)break;continue;}
          anchorError=Vector3.Distance(body.footPosition,pad.anchor.origin);
          // Receiver entry needs upward speed above 12 and at least one anchor snapshot. The hook
          // is then re-armed with the destination filter, and the remaining 25 s window is waited
          // out in slices of at most 0.05 s before the hook is disposed.
          if(!receiverEntered&&receiveHook!=null){bool hostEnter=Vector3.Distance(body.footPosition,pad.anchor.origin)<=2.5f&&body.characterMotor.velocity.y>12&&pad.anchorSnapshotProofs>=1;bool clientEnter=body.footPosition.y-pad.anchor.origin.y>=.3f&&body.characterMotor.velocity.y>12&&pad.anchorSnapshotProofs>=1;if((hostEnter||clientEnter)&&(receiveHook.Deliveries>0||receipt==null)){receiverEntered=true;episode=ReceiveAnchorEpisode(body,pad,receiveHook,5,phase+"|receivedAnchor",false);while(episode.MoveNext()&&Time.realtimeSinceStartup-start<25)yield return episode.Current;if(pad.receivedAnchorEpisode){pad.destinationSnapshotProofs=0;pad.receivedLandingAccepted=0;pad.receivedSnapshotRejectBefore=0;receiveHook.Arm(snapshot=>{Vector3 offset=snapshot-pad.anchor.destination;offset.y=0;bool ordinary=offset.magnitude<=1&&snapshot.y-pad.anchor.destination.y<=.65f&&pad.anchor.destination.y-snapshot.y<=.85f;bool exact=Vector3.Distance(snapshot,pad.anchor.destination)<=.02f;if(ordinary)pad.destinationSnapshotProofs++;if(exact)pad.exactDestinationSnapshotProofs++;pad.receivedLandingAccepted=Mathf.Max(pad.receivedLandingAccepted,pad.destinationSnapshotProofs);pad.receivedSnapshotRejectBefore=Mathf.Max(pad.receivedSnapshotRejectBefore,pad.exactDestinationSnapshotProofs);return ordinary;});while(Time.realtimeSinceStartup-start<25){float remaining=25-(Time.realtimeSinceStartup-start);yield return new WaitForSecondsRealtime(Mathf.Min(.05f,remaining));}}receiveHook.Dispose();break;}}
          continue;}
        descent=Mathf.Max(descent,highest-body.footPosition.y);destinationError=Vector3.Distance(body.footPosition,pad.anchor.destination);
        bool observedArc=PadArcDistance(pad,body.footPosition)<=4;
        // Landing counts only within 4 of the arc, after at least 8.5 of descent from the highest
        // point, and when grounded or with terrain within 0.65 under a probe that starts 0.3 up.
        bool landed=!observedArc?observedArc:descent>=8.5f&&(body.characterMotor.isGrounded||Physics.Raycast(body.footPosition+Vector3.up*.3f,Vector3.down,.65f,TerrainMask));
        if(landed)break;
        yield return null;
      }
      pad.acceptedPadEvidence=launchedCenter&&airborne;
      if(!airborne&&receipt!=null){
        while(Time.realtimeSinceStartup-start<25 && float.IsNaN(pad.receivedAnchorPoint.x))yield return null;
        if(!float.IsNaN(pad.receivedAnchorPoint.x)){
          if(openingDebug==null)openingDebug=new List<string>();
          openingDebug.Add(phase+" exactReceipt="+pad.receivedAnchorPoint.ToString("F3",System.Globalization.CultureInfo.InvariantCulture));
          Vector3 target=Vector3.ProjectOnPlane(pad.receivedAnchorPoint-launchProof.LaunchTruth,Vector3.up).normalized;
          const int FramesPerDegree=3;
          const int MaximumFrames=180;
          Vector3 rotatedVelocity=launchProof.Velocity;
          float totalDegrees=0f;
          int aimingFrames=0;
          bool oppositeAtLaunch=false;
          // Turns the launch velocity by at most 1 degree per step until 90 degrees are reached.
          // The loop stops after 180 steps or on a lifecycle reset.
          for(int frame=0;totalDegrees<90f && aimingFrames<MaximumFrames && !lifecycleReset;frame++){
            float stepDegrees=Mathf.Min(1f,90f-totalDegrees);
            Vector3 rotation=new Vector3(0,stepDegrees,0);
            const float Step=1f/60f;
            // Example: frame 5 gives round(6/3)=2, which is 2/60 s past the frozen time. The
            // offset is clamped to the owner arc length.
            float pollIndex=Mathf.Round((frame+1)/(float)FramesPerDegree);
            float boundaryTime=OpeningPadFrozenUntil+Mathf.Min(pollIndex*Step,OpeningPadOwnerArcEnd-OpeningPadOwnerArcStart);
            yield return OathfallOpeningPad.StepOpeningPadClone(rigidbody,rigidbody.position,rotatedVelocity,rotation,boundaryTime,false);
            totalDegrees+=stepDegrees;
            rotatedVelocity=Quaternion.AngleAxis(stepDegrees,Vector3.up)*rotatedVelocity;
            aimingFrames++;
            // Position checks run only on frames 0, 3, 6 and so on.
            if(frame%FramesPerDegree!=0)continue;
            if(Time.realtimeSinceStartup-start>25||body.footPosition.y-pad.anchor.origin.y>=pad.anchor.triggerHeight+Mathf.Max(OpeningPadClone.LaunchBeforeVerticalSpeed,0)*OpeningPadClone.HandoffSeconds)break;
            Vector3 current=Vector3.ProjectOnPlane(body.footPosition-launchProof.LaunchTruth,Vector3.up).normalized;
            if(Vector3.Dot(current,target)<-.95f)oppositeAtLaunch=true;
          }
          // 89.5 allows for float drift in the summed 1-degree steps.
          bool rotated=totalDegrees>=89.5f && aimingFrames<=MaximumFrames;
          if(openingDebug!=null)openingDebug.Add(phase+" observedOwnerBudget totalDegrees="+totalDegrees.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+" aimingFrames="+aimingFrames+" lifecycleReset="+lifecycleReset+" stableMotor="+((!lifecycleReset&&rigidbody&&body.hasEffectiveAuthority&&rigidbody.position==body.footPosition&&body.characterMotor.estimatedVelocity==rigidbody.velocity&&!body.characterMotor.disableAirControlUntilCollision&&body.characterMotor.airControl==(body.isSprinting?.25f:.5f))?"True":"False")+" position="+body.footPosition.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+" launch="+launchProof.LaunchTruth.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+" exactReceipt="+pad.receivedAnchorPoint.ToString("F3",System.Globalization.CultureInfo.InvariantCulture));
          // The velocity is written only when the rigidbody and motor agree exactly and air
          // control matches its expected value (0.25 when sprinting, 0.5 otherwise).
          if(rotated && !lifecycleReset && rigidbody && body.hasEffectiveAuthority && rigidbody.position==body.footPosition && body.characterMotor.estimatedVelocity==rigidbody.velocity && !body.characterMotor.disableAirControlUntilCollision && body.characterMotor.airControl == (body.isSprinting ? .25f : .5f)){
            body.characterMotor.velocity=rotatedVelocity;
            rigidbody.velocity=rotatedVelocity;
            rigidbody.angularVelocity=Vector3.zero;
            float rotationBoundary=OpeningPadFrozenUntil+Mathf.Min(aimingFrames*(1f/60f),OpeningPadOwnerArcEnd-OpeningPadOwnerArcStart);
            if(openingDebug!=null)openingDebug.Add(phase+" completeAimWriteRawSweep "+OathfallOpeningPad.TransitionSnapshot(OpeningPadClone.Step(new OpeningPadClone.BodyState{position=rigidbody.position,velocity=rotatedVelocity},Time.realtimeSinceStartup-rotationBoundary)));
            const float Step=1f/60f;
            // Caps the post-aim stepping at 900 iterations. Each iteration yields twice, but
            // elapsed covers only the first yield.
            for(int safety=0;safety<900;safety++){
              float now=Time.realtimeSinceStartup;
              yield return null;
              float elapsed=Mathf.Max(0,Time.realtimeSinceStartup-now);
              if(!rigidbody){OpeningPadClone.BodyState ready=OpeningPadClone.Step(new OpeningPadClone.BodyState{position=body.footPosition,velocity=rotatedVelocity},elapsed);if(openingDebug!=null)openingDebug.Add(phase+" postAimingRigidbodyLost "+OathfallOpeningPad.TransitionSnapshot(ready));yield return CommitOpeningPadLaunch(body,null,ready.velocity);yield break;}
              OpeningPadClone.BodyState stepped=OpeningPadClone.Step(new OpeningPadClone.BodyState{position=rigidbody.position,velocity=rigidbody.velocity},elapsed);
              rigidbody.position=stepped.position;rigidbody.velocity=stepped.velocity;
              Rigidbody receiver=OpeningPadClone.ReceiverContact(stepped.position,pad.anchor.origin,.85f)?pad.Rigidbody:null;
              // The receiver gets half of the stepped velocity minus the launch velocity.
              if(receiver)receiver.velocity=.5f*(stepped.velocity-OpeningPadClone.LaunchVelocity);
              bool sourceContact=!OathfallOpeningPad.IsOpeningPadPlayer(((Component)body).gameObject)&&stepped.position.y<=pad.anchor.origin.y+.85f&&new Vector2(stepped.position.x-pad.anchor.origin.x,stepped.position.z-pad.anchor.origin.z).magnitude<=1;
              bool landed=OpeningPadClone.TriggersReceiver(stepped.position,pad.anchor.origin,pad.anchor.destination,1.45f)||(!OathfallOpeningPad.IsOpeningPadPlayer(((Component)body).gameObject)&&stepped.position.y<=pad.anchor.destination.y+.65f&&new Vector2(stepped.position.x-pad.anchor.destination.x,stepped.position.z-pad.anchor.destination.z).magnitude<=1);
              if(openingDebug!=null&&!landed&&safety<5)openingDebug.Add(phase+" owner postRotation "+OathfallOpeningPad.TransitionSnapshot(stepped));
              if(landed||sourceContact||lifecycleReset){yield return CommitOpeningPadLaunch(body,receiver,stepped.velocity);yield break;}
              yield return null;
            }
            yield return CommitOpeningPadLaunch(body,null,rigidbody.velocity);
          }
          const float RawSweep=0f;
          if(openingDebug!=null)openingDebug.Add(phase+" launchCommit rejected rotatedAuthority="+rotated+" resetDuringRotation="+lifecycleReset+" steppedLaunch="+(rigidbody?OathfallOpeningPad.TransitionSnapshot(OpeningPadClone.Step(new OpeningPadClone.BodyState{position=rigidbody.position,velocity=launchProof.Velocity},Time.realtimeSinceStartup-OpeningPadFrozenUntil)):"True")+" actualOwnerState "+OathfallOpeningPad.LifecycleSnapshot(OpeningPadClone.RawState(rigidbody,body,lifecycleReset),RawSweep,Time.realtimeSinceStartup-RawSweep));
        }
      }
      // Counters are reset before re-arming. The 0.05 s wait lets a snapshot arrive before the
      // fallback runs.
      if(owner&&airborne&&!pad.landingAccepted){pad.destinationSnapshotProofs=0;pad.receivedLandingAccepted=0;pad.receivedSnapshotRejectBefore=0;if(receiveHook!=null){receiveHook.Arm(DestinationReceived);yield return new WaitForSecondsRealtime(.05f);}yield return ReceiveLandingFallback(body,pad,receiveHook,phase);}
      pad.receivedRelayEpisode=pad.receivedLandingAccepted>=2;
      pad.receivedLandingProof=pad.receivedRelayEpisode;
      if(pad.landingAccepted)lastAcceptedPad=pad.anchor.id;
      // Owner-side registries are keyed by the body's GameObject and are cleared here for each
      // episode, so later pads start clean.
      if(receiveHook!=null)receiveHook.Dispose();if(owner){Zenlelin.Pantheon.Oathfall.CharacterContactReceipt.ReleaseAfterDecision(body,pad.projectile);Zenlelin.Pantheon.Oathfall.OathfallPlugin.Invulnerable.Remove(((Component) body).gameObject);OathfallOpeningPad.Remove(((Component)body).gameObject);OwnerIngress ingressCleanup;OathfallPlugin.OwnerIngress.TryRemove(((Component)body).gameObject,out ingressCleanup);AscensionDirector.Remove(((Component)body).gameObject);}
      if(lifecycleReset&&!(owner&&airborne&&pad.landingAccepted))yield break;
      if(launchedCenter&&airborne)yield return null;
    }
    private System.Collections.IEnumerator RunPadHostEpisode(CharacterBody body,int index,bool clientOwner){
      float episodeStart=Time.realtimeSinceStartup;
      OathfallPadInfo pad=OathfallJumpPads.Pads[index];int before=failures;int debugBefore=openingDebug==null?0:openingDebug.Count;
      System.Collections.IEnumerator observer;
      int receivedBefore=EventReceivedBefore(pad.anchor.id);
      // The request counter is one past the last one the server received. The message is
      // "id|counter" in invariant digits. Host bodies are prepositioned directly instead.
      if(clientOwner){pad.clientRequestCounter=receivedBefore+1;SendMessage(OathfallMessages.PadRequest,pad.anchor.id+"|"+pad.clientRequestCounter.ToString(System.Globalization.CultureInfo.InvariantCulture));yield return null;}else PrepositionPad(body,pad);
      string phase=pad.settlementCenter+"-"+(clientOwner?"remote":"hostOwner");
      System.Collections.IEnumerator setup=WaitPadSetup(body,pad,phase);
      while(setup.MoveNext())yield return setup.Current;
      observer=ObservePad(body,pad,!clientOwner,phase);
      while(observer.MoveNext())yield return observer.Current;
      // At most two retries, each 4 s apart, while setup never became ready.
      for(int attempt=0;attempt<2&&!padSetupReady;attempt++){
        yield return new WaitForSecondsRealtime(4);
        if(clientOwner){pad.clientRequestCounter=EventReceivedBefore(pad.anchor.id)+1;SendMessage(OathfallMessages.PadRequest,pad.anchor.id+"|"+pad.clientRequestCounter.ToString(System.Globalization.CultureInfo.InvariantCulture));yield return null;} else PrepositionPad(body,pad);
        setup=WaitPadSetup(body,pad,pad.settlementCenter+"-"+(clientOwner?"remote":"hostOwner")+"|retry"+(attempt+1));
        while(setup.MoveNext())yield return setup.Current;
        observer=ObservePad(body,pad,!clientOwner,pad.settlementCenter+"-retry"+(clientOwner?"client":"host")+(attempt+1));
        while(observer.MoveNext())yield return observer.Current;
      }
      Check(pad.launchedFromCenter&&pad.acceptedPadEvidence,"PAD accepted center "+pad.settlementCenter+" actual "+(clientOwner?"client-owned":"server-owned")+" eventID="+pad.anchor.id+(clientOwner?" requestCounter="+pad.clientRequestCounter:""));
      // Takes the text after " exactReceipt=" in the last debug line of this episode that has one.
      // Without one, "NaN,NaN,NaN" is used, which parses to NaN and fails the threshold below.
      string[] receiptParts=openingDebug==null?null:openingDebug.Skip(debugBefore).LastOrDefault(line=>line.Contains(" exactReceipt="))?.Split(new[]{" exactReceipt="},2,StringSplitOptions.None);
      string reportedReceiptText=receiptParts==null?"NaN,NaN,NaN":receiptParts[1];
      string[] receiptComponents=reportedReceiptText.Split(',');
      // Y is the second comma field, less the pad origin's height. Example: "(1.000, 0.300, 2.000)"
      // gives " 0.300", so 0.200 over an origin at y=0.1.
      float reportedReceiptY=float.Parse(receiptComponents[1],System.Globalization.CultureInfo.InvariantCulture)-pad.anchor.origin.y;
      const float legitimatePadReceiptMinimum=.28f;
      Check(pad.receivedAnchorSnapshotProofs>=1&&!float.IsNaN(pad.receivedAnchorPoint.x)&&(new Vector2(pad.receivedAnchorPoint.x-pad.anchor.origin.x,pad.receivedAnchorPoint.z-pad.anchor.origin.z).magnitude<=.85f)&&pad.anchor.origin.y-pad.receivedAnchorPoint.y<=.85f&&pad.receivedAnchorPoint.y-pad.anchor.origin.y<=2.5f,"PAD actual native enter fidelity "+pad.anchor.id);
      Check(reportedReceiptText!="NaN,NaN,NaN"&&reportedReceiptY>=legitimatePadReceiptMinimum,"PAD accepted jumpPad script Actual/Max authored OnTriggerEnter physical receipt uses supported actual anchor bottom threshold "+legitimatePadReceiptMinimum.ToString("F2")+" "+pad.anchor.id+" "+(clientOwner?"clientOwner":"serverOwner")+" yMinusCenterY="+reportedReceiptY.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" rejectBeforeSnapshot="+pad.receivedSnapshotRejectBefore+" exactReceipt="+pad.receivedAnchorPoint);
      Check(pad.receivedLandingAccepted>=2&&!float.IsNaN(pad.receivedLandingPoint.x)&&Vector3.Distance(pad.receivedLandingPoint,pad.anchor.destination)<=1,"PAD actual native landing/receiver fidelity "+pad.anchor.id+" accepted="+pad.receivedLandingAccepted+" exactReceipt="+pad.receivedLandingPoint);
      int confirmationPad=OathfallJumpPads.Pads.Length-1;Zenlelin.Pantheon.Oathfall.Pad projectileArtifactMutation=PadProjectileArtifactSmoke.MutateOnce(DirectorCore.instance,()=>UnsafeSignal(pad.anchor.id+"-projectile","actual native projectile was touched before the authored confirmation pad; no placeholder or fabricated contact-path smoke."),()=>UnsafeSignal(pad.anchor.id+"-projectile-confirmation","confirmation-pad smoke missed a living actual native Engineer projectile before route-owned cleanup; projectile smoke failed closed."));
      Check(pad.acceptedPadEvidence&&pad.projectile&&pad.settlementCenter==confirmationPad&&projectileArtifactMutation!=null,"PAD actual native projectile artifact smoke");
      if(pad.acceptedPadEvidence&&pad.projectile&&pad.settlementCenter==confirmationPad&&projectileArtifactMutation!=null)Write("PAD projectile actual artifact smoke", PadProjectileArtifactSmoke.Inspect(DirectorCore.instance,projectileArtifactMutation));
      Check(failures==before,"PAD authenticated episode "+pad.settlementCenter+" kind="+pad.anchor.id+" settlementPad="+pad.anchor.settlementPad+" hull="+pad.anchor.testedHull+" owner="+(clientOwner?"client":"host")+" eventID="+pad.anchor.id+(clientOwner?" requestCounter="+pad.clientRequestCounter:"")+" noTeleportOrWaypoint");
    }
#endif
    /// <summary>
    /// Disposes witnesses from a copy, so the list itself is not being enumerated while each one is
    /// disposed.
    /// </summary>
    private void DisposePadSnapshotRecorders(){foreach(PadReceivedSnapshotWitness witness in padSnapshotWitnesses.ToArray())witness.Dispose();padSnapshotWitnesses.Clear();}
    private System.Collections.IEnumerator MeasureStagePresentation() {
      // Each peer announces ready and waits up to 30 s for both. Without both, the capture is not
      // measured at all.
      string role=host?"host":"client";Signal(role+"-presentation-ready","captures complete; awaiting both peers");double readyBudget=30;double readyDeadline=PresentationNow()+readyBudget;while((!Has("host-presentation-ready")||!Has("client-presentation-ready"))&&PresentationNow()<readyDeadline)yield return null;
      if(!Has("host-presentation-ready")||!Has("client-presentation-ready")){Signal(role+"-presentation-aborted","capture-ready handshake timed out");Write("PERF WINDOW status=UNSUPPORTED reason=capture-not-quiescent peerReadyTimeoutSeconds="+readyBudget+" role="+role+" noPerformancePass=True existingUnsynchronizedSnapshotsMayContainPeerCaptureWork=True");yield break;}
      // Two extra frames let an abort signal sent late by the other peer arrive before measuring.
      yield return null;yield return null;if(Has("host-presentation-aborted")||Has("client-presentation-aborted")){Write("PERF WINDOW status=UNSUPPORTED reason=capture-not-quiescent peerPreviouslyAborted=True noPerformancePass=True");yield break;}
      string[] names={"Draw Calls Count","Batches Count","SetPass Calls Count","Triangles Count","Vertices Count","GC Allocated In Frame","Main Thread","Render Thread"};var counters=new List<PresentationCounter>();var handles=new List<Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle>();string discovery=null;
      try{ Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle.GetAvailable(handles); }catch(Exception e){discovery=e.GetType().Name+": "+e.Message;}
      // A capacity of 1 with wrap-around and per-frame summing keeps only the latest frame total.
      // Only the first handle whose name matches is used.
      foreach(string name in names){var info=new PresentationCounter{name=name};foreach(var h in handles){try{var d=Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle.GetDescription(h);if(d.Name!=name)continue;info.unit=d.UnitType.ToString();info.category=d.Category.Name;info.recorder=new Unity.Profiling.ProfilerRecorder(h,1,Unity.Profiling.ProfilerRecorderOptions.StartImmediately|Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenFull|Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);info.created=true;break;}catch(Exception e){info.error=e.GetType().Name+": "+e.Message;break;}}counters.Add(info);}
      Write("PERF WINDOW BEGIN durationTargetSeconds=4 role="+(host?"host":"client")+" scene="+UnityEngine.SceneManagement.SceneManager.GetActiveScene().name+" resolution="+Screen.width+"x"+Screen.height+" gpu="+SystemInfo.graphicsDeviceName+" api="+SystemInfo.graphicsDeviceType+" unity="+Application.unityVersion+" qualityIndex="+QualitySettings.GetQualityLevel()+" qualityNames="+string.Join(",",QualitySettings.names)+" targetFrameRate="+Application.targetFrameRate+" vsync="+QualitySettings.vSyncCount+" profilerSupported="+UnityEngine.Profiling.Profiler.supported+" recorderDiscovery="+(discovery??"availableHandles="+handles.Count)+" cameraCount="+Camera.allCamerasCount+" noScreenshotsByThisMethod=True noGlobalTimingChanges=True observerOverheadIncluded=True bothPeerCaptureReady=True concurrentGameProcesses=2 sharedGpuAggregate=True soloPerformance=False");
      var intervals=new PresentationStats();var cpu=new PresentationStats();var gpu=new PresentationStats();int automaticWorldDraws=0;
      SceneCamera.SceneCameraDelegate nativeDraw=scene=>{if(scene&&scene.cameraRigController&&scene.cameraRigController.localUserViewer!=null)automaticWorldDraws++;};
      SceneCamera.onSceneCameraPostRender+=nativeDraw;
      FrameTiming[] timing=new FrameTiming[1];bool timingEnabled=true;string timingError=null;uint timingReturned=0;ulong lastPresent=0;int duplicateTimings=0;int unkeyedTimings=0;
      int g0=GC.CollectionCount(0),g1=GC.CollectionCount(1),g2=GC.CollectionCount(2);long heapBefore=GC.GetTotalMemory(false),heapAfter=heapBefore;int endG0=g0,endG1=g1,endG2=g2;
      int startFrame=Time.frameCount,finalFrame=startFrame;double begin=PresentationNow(),previous=begin,elapsed=0;
      try{
      while(elapsed<4){
        // Interval is the coroutine frame gap in milliseconds, so it includes vsync and the frame
        // cap.
        yield return null;double t=PresentationNow();intervals.Add((t-previous)*1000);previous=t;elapsed=t-begin;finalFrame=Time.frameCount;
        foreach(var c in counters)c.Poll();
        if(timingEnabled){
          try{
            FrameTimingManager.CaptureFrameTimings();
            uint latestCount=FrameTimingManager.GetLatestTimings(1,timing);
            timingReturned+=latestCount;
            if(latestCount>0){
              FrameTiming current=timing[0];
              // A present key of 0 cannot be told apart from another frame, so it is counted and
              // skipped.
              if(current.cpuTimePresentCalled==0){unkeyedTimings++;continue;}
              // The same present key as before means the same frame again. It is skipped so one
              // frame is not sampled twice.
              if(current.cpuTimePresentCalled==lastPresent){duplicateTimings++;continue;}
              lastPresent=current.cpuTimePresentCalled;
              if(current.cpuFrameTime>0)cpu.Add(current.cpuFrameTime);
              if(current.gpuFrameTime>0)gpu.Add(current.gpuFrameTime);
            }
          }catch(Exception e){timingEnabled=false;timingError=e.GetType().Name+": "+e.Message;}
        }
      }
      // If the loop throws, the end GC figures keep their start values and the deltas read 0.
      heapAfter=GC.GetTotalMemory(false);endG0=GC.CollectionCount(0);endG1=GC.CollectionCount(1);endG2=GC.CollectionCount(2);
      }finally{SceneCamera.onSceneCameraPostRender-=nativeDraw;foreach(var counter in counters)counter.Close();}
      Signal(role+"-presentation-complete","four-second observation ended");
      // The second handshake keeps either peer from starting other capture work while the other is
      // still inside its 4 s window.
      double completeDeadline=PresentationNow()+30;while((!Has("host-presentation-complete")||!Has("client-presentation-complete"))&&PresentationNow()<completeDeadline)yield return null;
      bool peerComplete=Has("host-presentation-complete")&&Has("client-presentation-complete");
      if(!peerComplete)Write("PERF WINDOW status=UNSUPPORTED reason=peer-window-not-complete timeoutSeconds=30 crossProcessCaptureQuiescenceUnconfirmed=True noPerformancePass=True");
      Write("PERF WINDOW END elapsedSeconds="+elapsed.ToString("F4")+" nativeFrameDelta="+(finalFrame-startFrame)+" automaticWorldCameraDraws="+automaticWorldDraws+" renderedStageMeasurement="+(automaticWorldDraws>0)+" coroutineFrameIntervalsMs=["+intervals.Report()+"] managedHeapNetBytes="+(heapAfter-heapBefore)+" gcCollectionsDelta="+(endG0-g0)+","+(endG1-g1)+","+(endG2-g2)+" heapNetIsNotAllocatedBytes=True noForcedCameraRender=True screenshotsByThisMethod=0");
      foreach(var counter in counters)Write("PERF COUNTER name="+counter.name+" category="+(counter.category??"UNSUPPORTED")+" unit="+(counter.unit??"UNSUPPORTED")+" status="+(counter.stats.count>0?"OBSERVED":"UNSUPPORTED_OR_NO_SAMPLES")+" polls=["+counter.stats.Report()+"] error="+(counter.error??"none"));
      Write("PERF FRAME TIMING statusCPU="+(cpu.count>0?"OBSERVED":"UNSUPPORTED_OR_NO_VALID_DISTINCT_TIMINGS")+" statusGPU="+(gpu.count>0?"OBSERVED":"UNSUPPORTED_OR_NO_VALID_DISTINCT_TIMINGS")+" cpuMs=["+cpu.Report()+"] gpuMs=["+gpu.Report()+"] returned="+timingReturned+" duplicateLatest="+duplicateTimings+" missingNativePresentKey="+unkeyedTimings+" error="+(timingError??"none"));
      Write("PERF LIMITS bothPeersComplete="+peerComplete+"; two concurrent game processes share this GPU; this is shared-GPU aggregate context, not solo performance. Short active-stage aggregate snapshot includes game, validation observer, other mods and harness timing; no late-run/combat guarantee, no detail-specific attribution, no performance PASS threshold. Frame intervals include frame cap/vsync/scheduling; profiler counters report native units and may be unavailable in release player. Counters are last-value polls, not independent-sample proof. Main/Render Thread counters are marker values, not automatically whole-frame CPU time. No screenshots are requested within this method; caller must keep other capture routines outside this window.");
    }
    /// <summary>
    /// Stopwatch ticks divided by Frequency give seconds that ignore Time.timeScale and frame
    /// pacing.
    /// </summary>
    private static double PresentationNow(){return System.Diagnostics.Stopwatch.GetTimestamp()/(double)System.Diagnostics.Stopwatch.Frequency;}
    private void AuditNativeFogOwnership(){
      // Only a fog that lives in the stage geometry scene is audited.
      OathfallNativeFog fog=FindObjectsOfType<OathfallNativeFog>().FirstOrDefault(f=>f&&f.gameObject.scene==OathfallPlugin.Geometry.scene);
      // The dedicated host renders no local camera, so it expects 0. The client expects exactly 1.
      Check(fog&&fog.OwnedCameraCount==(!host?1:0),"ART native fog owns only genuine local camera bindings expected="+(!host?1:0)+" actual="+(fog?fog.OwnedCameraCount:-1));
      if(fog){
        fog.CollectOwnedResources(polishAssets);
        Write("ART native fog ownership "+fog.DiagnosticStatus);
      }
    }
    private System.Collections.IEnumerator CheckNativeStageMusic(string phase){
      Check(OathfallMusic.Ready,"AUDIO native exploration and teleporter track references assigned");
      // Only the client plays the heard music, so the host checks only that the track references
      // are assigned. The client waits up to 2 s for the phase to match.
      if(host)yield break;
      float deadline=Time.realtimeSinceStartup+2f;while(!OathfallMusic.NativeTrackMatchesPhase&&Time.realtimeSinceStartup<deadline)yield return null;
      Check(OathfallMusic.NativeTrackMatchesPhase,"AUDIO native music phase="+phase+" expected="+OathfallMusic.ExpectedTrackName+" actual="+OathfallMusic.NativeTrackName+" phaseReadOnly=True heardMixTested=False");
    }
  }
}
