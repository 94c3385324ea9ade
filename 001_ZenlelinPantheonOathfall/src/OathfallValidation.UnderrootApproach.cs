/*
 * Walks an existing, authoritative test body from a recorded checkpoint out to a measured standoff
 * near a chest and back again, checking every frame that it stays alive, grounded, continuous and
 * making progress. On first reaching the checkpoint, TickUnderrootApproach waits for the body to
 * ground, then builds ground-snapped outbound and return goals and uses SelectUnderrootEndpoint to
 * choose the final outbound goal. After that it steers toward the current goal and moves that
 * endpoint closer at most twice when the real core is still beyond 3 m. All state lives in the
 * shared underrootApproach probe, and every failure path goes through FailUnderrootApproach, which
 * ends the probe and stops the body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using BepInEx;
using BepInEx.Bootstrap;
using On.RoR2.Artifacts;
using On.RoR2.UI;
using R2API;
using R2API.ContentManagement;
using R2API.Networking;
using RoR2;
using RoR2.Artifacts;
using RoR2.Audio;
using RoR2.CameraModes;
using RoR2.ConVar;
using RoR2.ContentManagement;
using RoR2.Items;
using RoR2.ExpansionManagement;
using RoR2.Networking;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.UI;
using RoR2.UI.MainMenu;
using RoR2.Stats;
using RoR2.EntityLogic;
using RoR2BepInExPack.GameAssetPaths;
using RoR2BepInExPack.GameAssetPaths.Version_1_39_0;
using Assets.RoR2.Scripts.Platform;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.ResourceManagement.ResourceProviders;
using Unity.Profiling;
using Path = System.IO.Path;
using ColorUtility = UnityEngine.ColorUtility;
using MPEventSystemLocator = RoR2.MPEventSystemLocator;
using RoR2NetworkingNetworkManager = RoR2.Networking.NetworkManager;
using RoR2NetworkingNetworkSystem = RoR2.Networking.NetworkSystem;
using NetworkProtocolType = RoR2.Networking.NetworkProtocolType;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Returns false when there is no unfinished probe bound to this fixture, or the body has
        /// not yet reached the checkpoint. Returns true once this method has steered, held,
        /// advanced or failed the body in the current frame.
        /// </summary>
        private bool TickUnderrootApproach(TraversalFixture fixture)
        {
            var p = underrootApproach;
            // The probe belongs to one specific fixture instance, so a different fixture with the
            // same body is ignored.
            if (p == null || !ReferenceEquals(p.fixture, fixture) || p.finished) return false;
            var body = fixture.body;
            var now = Time.realtimeSinceStartup;
            if (!body || fixture.failed || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(body.gameObject)) { FailUnderrootApproach("lost-existing-body-or-native-authority"); return true; }

            if (!p.started) {
                // A point index beyond the checkpoint means it was passed without being measured,
                // which fails the probe. An index below it means the body is still on its way.
                if (fixture.point > p.checkpointIndex) { FailUnderrootApproach("original-checkpoint-skipped-before-measurement"); return true; }
                if (fixture.point < p.checkpointIndex) return false;
                var touchingOriginal = (body.footPosition - p.checkpoint);
                // The body counts as at the checkpoint when its foot is within 1.8 m horizontally
                // and 1.4 m vertically of it.
                bool original = Vector3.ProjectOnPlane(touchingOriginal, Vector3.up).magnitude < 1.8f && Mathf.Abs(touchingOriginal.y) < 1.4f;
                // The shared natural body may arrive at an original prop in the air.
                // Bounded gravity is part of natural movement; never snap or relax it.
                if (p.checkpointGroundDeadline == 0f && !original) return false;
                // Fixture travel keeps accumulating while the body waits at the checkpoint, before
                // the probe's own distance counter takes over.
                fixture.distance += Vector3.Distance(body.footPosition, fixture.previous); fixture.previous = body.footPosition;
                if (p.checkpointGroundDeadline > 0f) {
                    // Once a grounding deadline is set, the body is held still until it is
                    // grounded at the checkpoint, and the probe fails when that deadline passes.
                    if (now >= p.checkpointGroundDeadline) { FailUnderrootApproach("checkpoint-did-not-ground-within2s-at-original-goal"); return true; }
                    if (!original || !body.characterMotor.isGrounded) { body.inputBank.moveVector=Vector3.zero; body.characterMotor.moveDirection=Vector3.zero; return true; }
                } else if (!body.characterMotor.isGrounded) {
                    // The wait is the smallest of 2 s, the existing deadline, and 300 s before the
                    // diagnostic deadline. For example, with now=100, an existing deadline of 150
                    // and a diagnostic deadline of 1000, the result is 102.
                    p.checkpointGroundDeadline = Mathf.Min(now + 2f, Mathf.Min(p.existingDeadline, DiagnosticDeadline - 300f));
                    body.inputBank.moveVector=Vector3.zero; body.characterMotor.moveDirection=Vector3.zero;
                    Write("FULL UNDERROOT APPROACH CHECKPOINT WAIT actualFoot=" + body.footPosition + " originalPointHeld=" + p.checkpointIndex + " maxSeconds=" + (p.checkpointGroundDeadline-now) + " gravityUnchanged=True noWaypointAdvance=True");
                    return true;
                }
                // The run gets at most 45 s and never reaches past the existing deadline. If fewer
                // than 20 s remain, the probe fails rather than extending.
                p.deadline = Mathf.Min(p.existingDeadline, Mathf.Min(DiagnosticDeadline - 300f, now + 45f));
                if (p.deadline - now < 20f) { FailUnderrootApproach("insufficient-existing-deadline-no-extension"); return true; }
                // A staged owner approach: an outbound path from the original
                // checkpoint to a measured standoff near the chest, then the same
                // path back to the checkpoint. Only ground points are chosen here;
                // the actual body, foot, chest, core and distance are measured below.
                var toward = Vector3.ProjectOnPlane(p.checkpoint - p.chestPosition, Vector3.up).normalized;
                // The entrance lies 2.2 m from the chest on the checkpoint side. DetourGround
                // resolves it against the checkpoint height to give the outbound end point, exit.
                var entrance = p.chestPosition + toward * 2.2f;
                var hull = TraversalHull(body);
                if (!DetourGround(entrance, p.checkpoint.y, hull, out var exit)) { FailUnderrootApproach("no-native-authored-ground-for-close-approach"); return true; }
                // Goals are spaced about 3 m apart. A 10 m detour gives ceil(3.33)=4 samples,
                // while a zero length or more than 16 samples fails.
                var samples = Mathf.CeilToInt(Vector3.Distance(p.checkpoint, exit) / 3f);
                if (samples < 1 || samples > 16) { FailUnderrootApproach("bounded-detour-length-changed"); return true; }
                var goals = new List<Vector3>(samples * 2);
                // Outbound fractions run 1/samples through 1, so the last outbound goal sits at
                // exit.
                for (int i = 1; i <= samples; i++) {
                    float f = i / (float)samples;
                    if (!DetourGround(Vector3.Lerp(p.checkpoint, exit, f), p.checkpoint.y, hull, out var sample)) { FailUnderrootApproach("missing-authored-ground-on-measured-detour"); return true; }
                    goals.Add(sample);
                }
                // The final outbound goal is at index samples-1. Later code replaces and corrects
                // only this entry.
                p.outboundLast = goals.Count - 1;
                // Return fractions run from (samples-1)/samples down to 0, so the final goal is
                // the checkpoint itself and the total is 2*samples goals.
                for (int i = samples - 1; i >= 0; i--) {
                    float f = i / (float)samples;
                    if (!DetourGround(Vector3.Lerp(p.checkpoint, exit, f), p.checkpoint.y, hull, out var sample)) { FailUnderrootApproach("missing-authored-ground-on-return"); return true; }
                    goals.Add(sample);
                }
                p.goals = goals.ToArray();
                // goals must already be assigned here, because SelectUnderrootEndpoint logs the
                // first return goal at outboundLast+1.
                if (!SelectUnderrootEndpoint(p, 2.2f, out var endpoint, out var endpointStandoff)) { FailUnderrootApproach("UNAVAILABLE-no-supported-clear-measured-core-standoff"); return true; }
                p.goals[p.outboundLast] = endpoint;
                p.previous = body.footPosition; p.started = true; p.lastProgress = now;
                ResetUnderrootLocalDetour(fixture);
                Write("FULL UNDERROOT APPROACH BEGIN actualFoot=" + p.previous + " actualChest=" + p.chestPosition + " goals=" + p.goals.Length + " finalSelectedStandoff=" + endpointStandoff + " deadlineSeconds=" + (p.deadline-now) + " originalPointHeld=" + p.checkpointIndex + " originalRouteUnchanged=True nativeGroundOnly=True");
            }
            // The chest must still exist, be unopened, and be within 0.1 m of where it was
            // recorded (a squared distance of .01).
            if (!p.chest || p.chest.isChestOpened || (p.chest.transform.position-p.chestPosition).sqrMagnitude > .01f) { FailUnderrootApproach("natural-chest-disappeared-opened-or-moved"); return true; }
            var footPosition = body.footPosition; var moved = Vector3.Distance(footPosition, p.previous);
            // The largest allowed step per frame is max(3, 2*speed*dt+1). At speed 7 and dt .02
            // that gives max(3, 1.28) = 3 m.
            if (moved > Mathf.Max(3f, body.moveSpeed * Time.deltaTime * 2f + 1f)) { FailUnderrootApproach("discontinuous-position-not-measured-walking"); return true; }
            p.distance += moved; fixture.distance += moved; p.previous = footPosition; fixture.previous = footPosition;
            // A zero in ungroundedSince means grounded; otherwise it holds the time the body first
            // left the ground.
            if (body.characterMotor.isGrounded) p.ungroundedSince = 0f; else if (p.ungroundedSince == 0f) p.ungroundedSince = now;
            // The probe fails on the deadline, on more than 10 s without advancing a goal, or on
            // more than 1 s airborne.
            if (now >= p.deadline || now - p.lastProgress > 10f || (p.ungroundedSince > 0f && now - p.ungroundedSince > 1f)) { FailUnderrootApproach("bounded-deadline-progress-or-grounding-failed"); return true; }
            var goal = p.goals[p.goal];
            var direct = Vector3.ProjectOnPlane(goal - footPosition, Vector3.up);
            bool outbound = p.goal == p.outboundLast;
            // Only the final outbound goal needs tight 0.35 m foot accuracy. Intermediate and
            // return goals accept 1.8 m.
            float horizontalTolerance = outbound ? .35f : 1.8f;
            bool here = direct.magnitude < horizontalTolerance && Mathf.Abs(goal.y-footPosition.y) < 1.4f && body.characterMotor.isGrounded;
            float currentCore = Vector3.Distance(body.corePosition,p.chest.transform.position);
            // The negated test also treats a NaN core distance as out of range.
            if (outbound && here && !(currentCore <= 3f)) {
                // The final outbound foot goal is reached but the real core is still
                // outside the 3m range: keep walking toward the same endpoint.
                if (!p.finalFootNoted) { p.finalFootNoted=true; Write("FULL UNDERROOT APPROACH FINAL FOOT REACHED coreCondition=False continueSameEndpoint=True" + UnderrootMeasurements(body,p.chest.transform.position,goal) + " deadlineRemaining=" + (p.deadline-now)); }
                // A correction happens only when the foot is essentially on the endpoint (within
                // .05 m) while the core is still beyond 3 m.
                if (direct.magnitude < .05f) {
                    if (p.endpointCorrections >= 2) { FailUnderrootApproach("UNAVAILABLE-two-measured-endpoint-corrections-exhausted"); return true; }
                    // The new maximum standoff is 0.1 m less than the current goal's horizontal
                    // distance from the chest, so a goal 2.2 m out gives 2.1.
                    float standoff=Vector3.ProjectOnPlane(goal-p.chestPosition,Vector3.up).magnitude-.1f;
                    Vector3 adjusted; float adjustedStandoff;
                    if (!SelectUnderrootEndpoint(p,standoff,out adjusted,out adjustedStandoff)) { FailUnderrootApproach("UNAVAILABLE-no-closer-supported-clear-measured-endpoint"); return true; }
                    p.endpointCorrections++;
                    p.goals[p.outboundLast]=adjusted; p.finalFootNoted=false; ResetUnderrootLocalDetour(fixture);
                    goal=adjusted; direct=Vector3.ProjectOnPlane(goal-footPosition,Vector3.up);
                    Write("FULL UNDERROOT APPROACH FINAL CORRECTION count=" + p.endpointCorrections + " selectedStandoff=" + adjustedStandoff + " finalOutboundOnly=True returnGoalsRetained=True originalProgressClockNotReset=True" + UnderrootMeasurements(body,p.chest.transform.position,goal));
                }
            } else if (here) {
                if (outbound) Write("FULL UNDERROOT APPROACH OUTBOUND actualCoreCondition=True" + UnderrootMeasurements(body,p.chest.transform.position,goal) + " nativeInteractionEligibility=UNTESTED noInventoryWrites=True actualTravel=" + p.distance);
                // Advancing a goal resets the progress clock and the local detour, and stops
                // movement for this frame.
                p.goal++; p.lastProgress=now; ResetUnderrootLocalDetour(fixture);
                body.inputBank.moveVector=Vector3.zero; body.characterMotor.moveDirection=Vector3.zero;
                // Reaching the end of the goals passes only when the measured travel exceeds 60 m.
                // Anything less also marks the fixture failed.
                if (p.goal == p.goals.Length) { p.finished=true; p.passed=p.distance>60f; fixture.lastProgress=now; fixture.previous=footPosition; if(!p.passed) fixture.failed=true; Check(p.passed, "FULL UNDERROOT APPROACH grounded existing-Human out-and-back actualTravel=" + p.distance + " returnedFoot=" + footPosition + " unchangedOriginalGoal=" + p.checkpoint + " checkpointIndex=" + p.checkpointIndex + " approachOnly=True ownerPickup=UNTESTED"); }
                return true;
            }
            Vector3 step;
            // The detour tolerance matches the arrival tolerance for the same goal.
            bool stepOk = outbound ? TryTraversalDetour(fixture, goal, out step, horizontalTolerance) : TryTraversalDetour(fixture, goal, out step, 1.8f);
            // When no detour step is available, the body heads straight toward the goal on the
            // horizontal plane.
            if (!stepOk) step = direct.normalized;
            // The detour attempt can mark the fixture failed, and this check turns that into a
            // probe failure.
            if (fixture.failed) { FailUnderrootApproach("existing-bounded-prop-detour-failed-no-blocker-suppression"); return true; }
            body.inputBank.moveVector=step; body.characterMotor.moveDirection=step; body.isSprinting=false;
            if (body.characterDirection && step.sqrMagnitude>.001f) body.characterDirection.forward=step;
            // Progress is logged at most once every 2 s.
            if (now >= p.nextLog) { p.nextLog = now + 2f; Write("FULL UNDERROOT APPROACH TICK body=" + fixture.label + " goal=" + p.goal + UnderrootMeasurements(body,p.chest.transform.position,goal) + " grounded=" + body.characterMotor.isGrounded + " actualTravel=" + p.distance + " originalPoint=" + fixture.point); }
            return true;
        }
        /// <summary>
        /// Tries up to 16 standoffs along the horizontal chest-to-checkpoint direction, starting at
        /// min(2.2, maximumStandoff) and stepping down 0.1 m, never below DetourSpacing. It returns
        /// the first supported, clear candidate whose predicted core, the candidate plus the
        /// current core-foot offset, lies within 2.9 m of the chest. For example, a maximum of 2.1
        /// tries 2.1, 2.0, 1.9 and so on.
        /// </summary>
        private bool SelectUnderrootEndpoint(UnderrootApproachProbe p,float maximumStandoff,out Vector3 selected,out float selectedStandoff)
        {
            selected=Vector3.zero; selectedStandoff=0f;
            var body=p.fixture.body; var offset=(body.corePosition-body.footPosition);
            // A non-finite core offset, or a maximum standoff below DetourSpacing, cannot produce
            // a usable prediction.
            if (float.IsNaN(offset.sqrMagnitude) || float.IsInfinity(offset.sqrMagnitude) || maximumStandoff < DetourSpacing) return false;
            // Acceptance is an exact 3m real core-to-chest measurement. A bounded
            // .1 planning margin selects a supported/clear foot standoff; it is
            // standoff selection only, not a relaxation of the 3m condition.
            var direction=Vector3.ProjectOnPlane(p.checkpoint-p.chestPosition,Vector3.up).normalized;
            var hull=TraversalHull(body);
            int supported=0,clear=0; const float cap=2.2f;
            for (int i=0;i<16;i++) {
                float standoff=Mathf.Max(DetourSpacing,Mathf.Min(cap,maximumStandoff)-i*.1f);
                Vector3 candidate;
                if(DetourGround(p.chestPosition+direction*standoff,p.checkpoint.y,hull,out candidate)) {
                    supported++;
                    if(DetourClear(candidate,hull)) {
                        clear++;
                        var predicted=Vector3.Distance(candidate+offset,p.chestPosition);
                        if(predicted<=2.9f) { selected=candidate; selectedStandoff=standoff; Write("FULL UNDERROOT APPROACH ENDPOINT selectedStandoff=" + standoff + " predictedCoreRange=" + predicted + " planningMargin=.1 actualAcceptanceStill3=True supported=" + supported + " clear=" + clear + " samples=" + (i+1) + " originalIntermediateAndReturnGoalsRetained=True firstReturn=" + (p.goals!=null?UnderrootVector(p.goals[p.outboundLast+1]):"not-created") + UnderrootMeasurements(body,p.chestPosition,candidate)); return true; }
                    }
                }
                // Once the standoff is clamped at DetourSpacing, further samples would repeat the
                // same point, so the loop stops.
                if (standoff<=DetourSpacing) break;
            }
            Write("FULL UNDERROOT APPROACH ENDPOINT UNAVAILABLE maximumStandoff=" + maximumStandoff + " supported=" + supported + " clear=" + clear + " samplesAtMost16=True predictedMargin=.1" + UnderrootMeasurements(body,p.chestPosition,Vector3.zero));
            return false;
        }
        /// <summary>
        /// The "R" format with the invariant culture writes floats so that they round-trip
        /// independent of locale.
        /// </summary>
        private static string UnderrootVector(Vector3 v){return string.Format(CultureInfo.InvariantCulture,"({0:R},{1:R},{2:R})",v.x,v.y,v.z);}
        private static string UnderrootMeasurements(CharacterBody body,Vector3 chest,Vector3 goal){return " actualCore=" + UnderrootVector(body.corePosition) + " actualFoot=" + UnderrootVector(body.footPosition) + " actualChest=" + UnderrootVector(chest) + " actualCoreFootOffset=" + UnderrootVector(body.corePosition-body.footPosition) + " actualCoreRange=" + Vector3.Distance(body.corePosition,chest).ToString("R",CultureInfo.InvariantCulture) + " actualFootChestHorizontal=" + Vector3.ProjectOnPlane(body.footPosition-chest,Vector3.up).magnitude.ToString("R",CultureInfo.InvariantCulture) + " finalFootGoal=" + UnderrootVector(goal) + " actualFootGoalHorizontal=" + Vector3.ProjectOnPlane(body.footPosition-goal,Vector3.up).magnitude.ToString("R",CultureInfo.InvariantCulture);}
        /// <summary>
        /// A localDetourGoal of -1 together with zeroed counters makes the next detour attempt
        /// start fresh.
        /// </summary>
        private static void ResetUnderrootLocalDetour(TraversalFixture f){f.localDetour=null;f.localDetourGoal=-1;f.localDetourPoint=0;f.localDetourAttempts=0;}
        /// <summary>
        /// Ends the probe, fails its fixture, zeroes the body's movement if the body exists, and
        /// records a failing check with the checkpoint and measurement context.
        /// </summary>
        private void FailUnderrootApproach(string reason)
        {
            var p=underrootApproach;
            if(p!=null){p.finished=true;p.fixture.failed=true;if(p.fixture.body){p.fixture.body.inputBank.moveVector=Vector3.zero;p.fixture.body.characterMotor.moveDirection=Vector3.zero;}}
            // The goal index is clamped because p.goal equals goals.Length after the last goal is
            // reached.
            Check(false, "FULL UNDERROOT APPROACH coverage=False reason=" + reason + (p==null?"":" checkpointIndex=" + p.checkpointIndex + " actualOriginalPoint=" + p.fixture.point + " checkpoint=" + p.checkpoint + (p.fixture.body?UnderrootMeasurements(p.fixture.body,p.chestPosition,p.goals!=null?p.goals[Mathf.Min(p.goal,p.goals.Length-1)]:p.checkpoint):" actualBody=missing") + " expectedChest=" + p.chestPosition) + " noGoalRelaxationOrTeleport=True notProofOfPhysicalImpossibility=True");
        }
        private void FinishUnderrootApproachCoverage()
        {
            // Passes only if a probe exists and finished with a passing out-and-back run.
            Check(underrootApproach!=null && underrootApproach.finished && underrootApproach.passed, "FULL UNDERROOT APPROACH requested same-seed coverage completed; owner collection remains UNTESTED");
        }

        /// <summary>
        /// The field is cleared before Dispose runs, so it is already null if Dispose throws.
        /// Dispose is called only when the object implements IDisposable.
        /// </summary>
        private void DisposeUpperBankContactProbe() { var e=activeUpperBankContactProbe; activeUpperBankContactProbe=null; (e as IDisposable)?.Dispose(); }
    }
}
