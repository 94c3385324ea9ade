/*
 * Runs one batch of a serial walking test, chosen by the single batch index (0 to 4) given on the
 * command line. It requires the host, full and active-server conditions before doing anything.
 * Each batch has four episodes: two heroes from SerialWalkHeroes, each walking both routes from
 * ClearTeleporterApproachRoutes. Each episode spawns one body at the layout entry, waits until
 * that body is ready with its AI off, then steers it waypoint by waypoint through its input bank
 * and motor until the route ends, the time allowance runs out or ownership is lost. The body is
 * destroyed in a finally block, and the batch result is checked against the shared failures count
 * as it stood at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HG;
using KinematicCharacterController;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.CharacterAI;
using RoR2.EntityLogic;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        private IEnumerator RunSerialWalkIsolation()
        {
            // Every argument with the prefix is collected, so passing the flag twice leaves more
            // than one entry and makes the batch index invalid.
            string[] batches = Environment.GetCommandLineArgs()
                .Where(argument => argument.StartsWith(
                    "--oathfall-walk-batch=", StringComparison.Ordinal)).ToArray();
            int batchIndex = -1;
            // For example "--oathfall-walk-batch=3" yields batchIndex 3, while "=5", "=x" or a
            // missing flag leaves validBatchIndex false.
            bool validBatchIndex = batches.Length == 1 &&
                batches[0].StartsWith("--oathfall-walk-batch=", StringComparison.Ordinal) &&
                int.TryParse(
                    batches[0].Substring("--oathfall-walk-batch=".Length),
                    out batchIndex) &&
                batchIndex >= 0 && batchIndex <= 4;
            Check(validBatchIndex,
                "SERIAL WALK exactly one private --oathfall-walk-batch=0..4 required");
            if (!validBatchIndex)
            {
                // Ending here means no episode runs and nothing is spawned.
                yield break;
            }
            Check(host && full && NetworkServer.active,
                "SERIAL WALK requires explicit full dedicated host/server budget");
            if (!host || !full || !NetworkServer.active)
            {
                yield break;
            }

            // Snapshot of the shared failures count, so the final check can tell whether any check
            // failed during this batch.
            int walkFailureBase = failures;
            int spawned = 0;
            int index = 0;
            int completed = 0;
            // Once set, every later iteration records a failed "NOT EXECUTED" check instead of
            // spawning.
            bool aborted = false;

            UnityEngine.Vector3[][] routes =
                ClearTeleporterApproachRoutes();
            // Exactly two routes are required because routeIndex alternates between 0 and 1 (index
            // % 2).
            Check(routes.Length == 2,
                "SERIAL WALK both original walking routes required");
            if (routes.Length != 2)
            {
                yield break;
            }
            // The budget is the longest route length divided by 6, times 1.35, plus 45 seconds,
            // with a floor of 260. A 1200-unit route gives 200 × 1.35 + 45 = 315 seconds, while a
            // 900-unit route gives 247.5, which is raised to 260.
            float perBodyBudget = Mathf.Max(
                260f, routes.Max(route => new Lambdas().BatchRouteLength(route)) /
                    6f * 1.35f + 45f);

            CaptureTraversalInteractables();
            // Batch b covers hero entries 2b and 2b+1, matching the indexing in the episode loop
            // below.
            Write("SCOPE SERIAL WALK batch=" + batchIndex + " heroes=" +
                string.Join(",", SerialWalkHeroes.Skip(batchIndex * 2).Take(2).ToArray()) +
                " originalRoutes=2 episodes=4 maximumActiveOwnFixtures=1 perBodyBudget=" +
                perBodyBudget + " nativeCollision/inputBank/CharacterMotor serverOwnedOnly=True; " +
                "NO pad/TP/lifecycle/art/music/ownerRemote/fullStage claim; " +
                "aggregate requires all5 batches on identical candidate");
            Signal("phase", "serial-walk-batch-" + batchIndex);
            // Episodes 0 and 1 use the first hero on route 0 and then route 1, and episodes 2 and
            // 3 use the second hero. In batch 2, for example, index 3 selects SerialWalkHeroes[5]
            // on route 1.
            for (index = 0; index < 4; index++)
            {
                string hero = SerialWalkHeroes[batchIndex * 2 + (index / 2)];
                int routeIndex = index % 2;
                string label = hero + "/route" + routeIndex + "/batch" + batchIndex;
                if (aborted)
                {
                    // Each skipped episode still records its own failed check, so the batch cannot
                    // look complete.
                    Check(false, "SERIAL WALK NOT EXECUTED after earlier episode failure " + label);
                    continue;
                }
                // At least the full allowance plus 12 seconds must remain; with a 260-second
                // budget, 272 seconds must be left before DiagnosticDeadline.
                if (DiagnosticDeadline - Time.realtimeSinceStartup <
                    perBodyBudget + 12f)
                {
                    Check(false,
                        "SERIAL WALK insufficient remaining diagnostic budget for " +
                        "unchanged per-body allowance " + label);
                    aborted = true;
                    continue;
                }
                bool foreign = false;
                // Any existing input owner counts as foreign, for example one left over from an
                // earlier episode that was not cleaned up. The loop stops at the first one found.
                foreach (OathfallFixtureInputOwner candidate in
                    FindObjectsOfType<OathfallFixtureInputOwner>())
                {
                    foreign = true;
                    break;
                }
                Check(!foreign, "SERIAL WALK no other private fixture exists before spawn " + label);
                if (foreign)
                {
                    aborted = true;
                    continue;
                }

                GameObject prefab = FullBodyPrefab(hero);
                Check(prefab, "SERIAL WALK registered native body " + label);
                // The prefab is tested with Unity's implicit bool, so a destroyed object also
                // counts as missing.
                if (!prefab)
                {
                    aborted = true;
                    continue;
                }
                CharacterMaster master = null;
                CharacterBody body = null;
                TraversalFixture fixture = null;
                // The child spawns one native actor only, then walks it to the
                // original threshold/destination.  No post-spawn SetPosition is
                // performed here.
                try
                {
                    // The body spawns one unit above the layout entry. A continue inside this try
                    // still passes through the finally block, so an aborted episode is cleaned up
                    // too.
                    master = SpawnWalkingFixture(prefab, OathfallLayout.Entry + Vector3.up);
                    // This counts every SpawnWalkingFixture call that returns, even one that
                    // returns no master. Readiness is checked separately below.
                    spawned++;
                    Write("SERIAL WALK FIRST SPAWN " + label + " originalEntry=" +
                        OathfallLayout.Entry + " nativeMaster=" +
                        (master ? master.netId.ToString() : "none") +
                        " singleOwnFixture=True noPostSpawnTeleport=True");

                    // Readiness polling lasts at most five seconds and never reaches past five
                    // seconds before DiagnosticDeadline.
                    float startWait = Mathf.Min(
                        DiagnosticDeadline - 5f, Time.realtimeSinceStartup + 5f);
                    OathfallFixtureInputOwner owner = null;
                    bool nativeReady = false;
                    while (Time.realtimeSinceStartup < startWait)
                    {
                        body = master ? master.GetBody() : null;
                        owner = master ?
                            master.GetComponent<OathfallFixtureInputOwner>() : null;
                        // The body must be alive, have an enabled motor, an input bank and health,
                        // hold effective authority on both the object and the motor, report that
                        // its native body has started, and have every BaseAI on the master
                        // disabled.
                        nativeReady = body &&
                            body.characterMotor && body.characterMotor.enabled &&
                            body.inputBank && body.healthComponent && body.healthComponent.alive &&
                            Util.HasEffectiveAuthority(body.gameObject) &&
                            body.characterMotor.hasEffectiveAuthority &&
                            owner && owner.NativeBodyStarted &&
                            master.GetComponents<BaseAI>().All(ai => !ai.enabled);
                        if (nativeReady)
                        {
                            break;
                        }
                        // Poll once per frame until ready or until the wait ends.
                        yield return null;
                    }
                    Check(nativeReady, "SERIAL WALK actual native body-start/input ownership ready " + label);
                    if (!nativeReady)
                    {
                        aborted = true;
                        continue;
                    }
                    // This BaseAI list is captured once, so the loop below can detect an AI that
                    // becomes enabled again during the walk.
                    BaseAI[] baseAIs = master.GetComponents<BaseAI>();
                    // The hidden invincibility buff keeps damage from ending the walk, so the
                    // episode measures traversal only.
                    body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    // Never declare success merely because the native motor is
                    // forced in an arbitrary direction.  Steer along each
                    // verified route only from current authoritative progress.
                    float started = Time.realtimeSinceStartup;
                    float simulationStarted = Time.time;
                    // The wall-clock deadline uses real time. Simulation time is logged separately
                    // to show any time-scale drift.
                    float wallDeadline = started + perBodyBudget;
                    // A successful episode must finish inside its unchanged
                    // allowance.  Retain five final seconds for the next
                    // disposable spawn/route; do not add budget or sleep.
                    if (wallDeadline > DiagnosticDeadline - 5f)
                    {
                        Check(false,
                            "SERIAL WALK native setup exhausted unchanged per-body budget reserve " +
                            label);
                        aborted = true;
                        continue;
                    }
                    UnityEngine.Vector3[] route = routes[routeIndex];
                    // This fixture holds the progress state that TryTraversalDetour and
                    // TraceTraversalSteering read and change, including failed, point and the
                    // detour fields.
                    fixture = new TraversalFixture {
                        master = master,
                        body = body,
                        route = route,
                        point = 0,
                        begins = started,
                        previous = body.footPosition,
                        lastProgress = started,
                        label = label
                    };
                    float nextClockLog = started + 10f;
                    int steeringFrames = 0;
                    int stallReports = 0;
                    Write("SERIAL WALK BEGIN " + label + " points=" + route.Length +
                        " actualFoot=" + body.footPosition +
                        " allowedSeconds=" + perBodyBudget +
                        " nativeBodyStarted=True AIoff=True");
                    // The walk ends at the deadline, when the body is destroyed, when the fixture
                    // fails, or when every waypoint has been reached.
                    while (Time.realtimeSinceStartup < wallDeadline &&
                        body && !fixture.failed && fixture.point < route.Length)
                    {
                        // Retain ownership for the complete walk.  If native
                        // authority is lost, stop and report failure.
                        if (!body.healthComponent.alive || !Util.HasEffectiveAuthority(body.gameObject) ||
                            !body.characterMotor.hasEffectiveAuthority)
                        {
                            fixture.failed = true;
                            Check(false, "SERIAL WALK lost life/native authority " + label);
                            break;
                        }
                        bool aiStillEnabled = false;
                        foreach (BaseAI candidate in baseAIs)
                        {
                            if (candidate && candidate.enabled)
                            {
                                aiStillEnabled = true;
                                break;
                            }
                        }
                        if (aiStillEnabled)
                        {
                            fixture.failed = true;
                            Check(false, "SERIAL WALK lost fixture input ownership " + label);
                            break;
                        }
                        steeringFrames++;
                        UnityEngine.Vector3 feet = body.footPosition;
                        // Distance adds up the actual foot movement each frame, including detours
                        // and falls. It feeds the 900-unit success threshold.
                        fixture.distance += Vector3.Distance(feet, fixture.previous);
                        fixture.previous = feet;
                        UnityEngine.Vector3 goal = route[fixture.point];
                        // The offset is projected onto the horizontal plane; height is judged
                        // separately in the acknowledgement test.
                        UnityEngine.Vector3 delta = Vector3.ProjectOnPlane(goal - feet, Vector3.up);
                        // A waypoint counts as reached within 1.8 units horizontally and 1.4
                        // vertically. The loop can pass several closely spaced waypoints in one
                        // frame, and each pass clears the local detour state and refreshes
                        // lastProgress.
                        while (delta.magnitude < 1.8f && Mathf.Abs(goal.y - feet.y) < 1.4f)
                        {
                            Write("SERIAL WALK ACK " + label + " waypoint=" + fixture.point +
                                " actualFoot=" + feet + " grounded=" +
                                body.characterMotor.isGrounded + " travelled=" + fixture.distance);
                            fixture.localDetour = null;
                            fixture.localDetourGoal = -1;
                            fixture.localDetourAttempts = 0;
                            fixture.point++;
                            fixture.lastProgress = Time.realtimeSinceStartup;
                            if (fixture.point == route.Length)
                            {
                                fixture.complete = true;
                                break;
                            }
                            goal = route[fixture.point];
                            delta = Vector3.ProjectOnPlane(goal - feet, Vector3.up);
                        }
                        if (fixture.complete)
                        {
                            break;
                        }
                        // A stall is reported after more than five seconds without a new waypoint,
                        // and then again at most every five seconds while the stall lasts.
                        if (Time.realtimeSinceStartup - fixture.lastProgress > 5f &&
                            Time.realtimeSinceStartup >= fixture.nextStallReport)
                        {
                            fixture.nextStallReport = Time.realtimeSinceStartup + 5f;
                            stallReports++;
                            TraceTraversalSteering(fixture, goal);
                            Write("SERIAL WALK STALL " + label + " waypoint=" + fixture.point +
                                " actualFoot=" + feet + " goal=" + goal + " velocity=" +
                                body.characterMotor.velocity + " grounded=" +
                                body.characterMotor.isGrounded + " moveSpeed=" +
                                body.moveSpeed + " nativeActorContactsSeeSteeringDiagnostic=True" +
                                "; fixture cannot fight; no enemy/collider changes");
                        }
                        // A clock line is logged every ten seconds of real time, comparing real
                        // and simulated elapsed time and the time scale.
                        if (Time.realtimeSinceStartup >= nextClockLog)
                        {
                            nextClockLog = Time.realtimeSinceStartup + 10f;
                            Write("SERIAL WALK CLOCK " + label + " realElapsed=" +
                                (Time.realtimeSinceStartup - started) +
                                " simulationElapsed=" + (Time.time - simulationStarted) +
                                " steeringFrames=" + steeringFrames + " point=" + fixture.point +
                                " travelled=" + fixture.distance + " nativeSpeed=" +
                                body.moveSpeed + " actualVelocity=" +
                                body.characterMotor.velocity + " timeScale=" + Time.timeScale);
                        }
                        UnityEngine.Vector3 steering;
                        // The detour logic gets first chance to choose a direction. Otherwise the
                        // body heads straight at the goal, and a zero offset normalizes to a zero
                        // vector, which means no movement.
                        if (!TryTraversalDetour(fixture, goal, out steering, 1.8f))
                        {
                            steering = delta.normalized;
                        }
                        // A failed or completed detour must never drive again.
                        if (fixture.failed)
                        {
                            break;
                        }
                        // Steering goes to both the input bank and the motor every frame, with
                        // sprinting forced off. Facing is only changed for a non-zero direction.
                        body.inputBank.moveVector = steering;
                        body.characterMotor.moveDirection = steering;
                        body.isSprinting = false;
                        if (body.characterDirection && steering.sqrMagnitude > .001f)
                        {
                            body.characterDirection.forward = steering;
                        }
                        // One steering update per frame.
                        yield return null;
                    }
                    // Reaching every waypoint is not enough on its own: a run that ends with only
                    // 850 units travelled still fails.
                    bool success = fixture.complete && !fixture.failed &&
                        fixture.point == route.Length && fixture.distance > 900f;
                    Check(success, "SERIAL WALK native original whole-ascent " + label +
                        " waypoint=" + fixture.point + "/" + route.Length +
                        " travelled=" + fixture.distance + " realSeconds=" +
                        (Time.realtimeSinceStartup - started) +
                        " simulationSeconds=" + (Time.time - simulationStarted) +
                        " perBodyAllowance=" + perBodyBudget +
                        " stallReports=" + stallReports +
                        " actualFoot=" + (body ? body.footPosition.ToString() : "destroyed") +
                        " serverOwnedCollisionOnly=True");
                    if (success)
                    {
                        completed++;
                    }
                    else
                    {
                        // The final steering state is traced only while the body still exists and
                        // waypoints remain.
                        if (body && fixture.point < route.Length)
                        {
                            TraceTraversalSteering(fixture, route[fixture.point]);
                        }
                        Write("SERIAL WALK ABORT remaining episodes will FAIL NOT EXECUTED; " +
                            "native enemy/prop/terrain obstruction or deadline is retained, " +
                            "no fighting/teleport/collider bypass " + label);
                        // Setting aborted turns every later episode in this batch into a recorded
                        // failure without spawning.
                        aborted = true;
                    }
                }
                finally
                {
                    // Inputs are zeroed before the body and master are destroyed. This runs on
                    // success, on abort and on any continue from inside the try.
                    if (body && body.inputBank && body.characterMotor)
                    {
                        body.inputBank.moveVector = Vector3.zero;
                        body.characterMotor.moveDirection = Vector3.zero;
                    }
                    if (master)
                    {
                        master.DestroyBody();
                        NetworkServer.Destroy(master.gameObject);
                    }
                }
                // Let destruction/effect cleanup retire before the next
                // disposable single-body spawn.
                yield return null;
            }
            // The batch passes only when all four spawns happened, all four completed, and no
            // check in this batch added a failure.
            Check(spawned == 4 && completed == 4 && failures == walkFailureBase,
                "SERIAL WALK all4 episodes completed batch=" + batchIndex +
                " attempted=" + spawned + " completed=" + completed);
            Write("SERIAL WALK BATCH COMPLETE batch=" + batchIndex + " episodes=" +
                completed + "/4 failuresAdded=" + (failures - walkFailureBase) +
                " scope=walkOnly; all20 aggregate requires batch0..4 samecandidate; " +
                "no PAD/TP/full-stage claim");
            yield break;
        }
    }
}
