/*
 * Runs one jump-pad flight check as a coroutine, in one of two roles. As owner it steers the body
 * toward the pad origin. It takes the launch from the jump-volume callback plus rising motor
 * velocity, and takes touchdown from the authority hit-ground event. As observer it infers the
 * launch from rising rendered foot samples inside a 4 m tube around the pad arc, and takes contact
 * from floor probes, a landing sweep or the received-snapshot witness. Both roles then wait for
 * the body to hold still on a destination court, and store the verdict in the shared padLastPass
 * before reporting it through Check.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Events;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// The caller advances this once per frame, and every yield returns null. Timing uses
        /// Time.realtimeSinceStartup rather than scaled time, so a stall between advances shows up
        /// as a sample gap. owner selects which evidence path applies, and phase only labels log
        /// and Check lines.
        /// </summary>
        private IEnumerator<object> ValidatePadFlight(OathfallPadInfo pad,
            CharacterBody body, bool owner, string phase)
        {
            // Set by the onJump listener when the pad volume fires for this exact body. In the
            // owner role it also turns the steering input off.
            var callback = false;
            // Owner only: becomes true on the first frame after the callback where the motor is
            // airborne and rising faster than 1 m/s. launchVelocity and launchAt are captured at
            // that same moment.
            var launch = false;
            // Set once the foot rises more than 0.7 m above the pad origin after launchAt is
            // known. Both the owner ground event and the touchdown search wait for it.
            var air = false;
            var stopped = false;
            // Observer counterpart of launch. It needs an armed approach, a still-valid arc and at
            // least two consecutive qualifying rising samples.
            var observerOnset = false;
            // Observer only: true once the rendered foot was near the pad origin, or the snapshot
            // witness reported a grounded approach. Rising samples count toward the arc only after
            // this.
            var approachArmed = false;
            // Written only by the owner hit-ground delegate. The main loop reads it as the owner's
            // contact evidence.
            var nativeTouchdown = false;
            var touchdown = false;
            // Counts the 0.05 s telemetry samples. The final verdict needs at least three.
            var samples = 0;
            // Consecutive rising samples that stayed within the 4 m arc tube and did not move
            // backward along the launch direction. A falling or backward sample resets the count
            // to zero.
            var risingArcSamples = 0;
            // Starts true and drops to false for good the first time any rising sample leaves the
            // tube. Nothing ever restores it.
            var risingArcValid = true;
            var nativeGroundPoint = Vector3.zero;
            // Observer only: true once native playback time reaches the witness's source contact
            // time. From then on, rising-arc checks stop and post-landing depth tracking starts.
            var sourceTerminalSeen = false;
            var renderedContactObserved = false;
            var postLandingUnderfloorObserved = false;
            // Starts at zero, so only foot positions below the destination height raise it.
            var postLandingMaxDestinationBelow = 0f;
            var launchVelocity = Vector3.zero;
            var touchdownPoint = Vector3.zero;
            // Stays infinite until a contact is recorded. An arrival line written without contact
            // evidence would show that.
            var touchdownError = float.PositiveInfinity;
            // A negative value means no launch or onset has been seen yet, and it keeps the whole
            // flight block below from running.
            var launchAt = -1f;
            var maximumHeight = float.NegativeInfinity;
            var footprint = body.footPosition;
            var sampledFoot = footprint;
            var acceptedDestinationError = false;
            var lastTime = Time.realtimeSinceStartup;
            // The largest single rendered step and the clock readings at that step. They are
            // observer diagnostics that only feed the closing summary line.
            var maximumAcceptedStep = 0f;
            var maximumAcceptedStepDt = 0f;
            var maximumAcceptedStepStopwatchDt = 0f;
            var maximumAcceptedStepFixedFrameDelta = 0f;
            var maximumAcceptedStepFixedTimeAdvance = 0f;
            var maximumAcceptedStepServerClockAdvance = 0f;
            var maximumAcceptedStepNewestTimeAdvance = 0f;
            var maximumAcceptedStepHorizontalDistance = 0f;
            var acceptedStepHorizontalEnvelopeAtMaximum = 0f;
            var anomalies = 0;
            // Floored at 1 so that a zero or tiny move speed cannot blow up the division below.
            var moveSpeed = Mathf.Max(1f, body.moveSpeed);
            // Walking time to the pad origin plus 2 s, clamped to 2 to 12 s. For example, 14 m at
            // a speed of 7 gives 14 / 7 + 2 = 4 s. It is only logged as approachSeconds.
            var runway = Mathf.Clamp(Vector3.ProjectOnPlane(
                footprint - pad.anchor.origin, Vector3.up).magnitude / moveSpeed + 2f,
                2f, 12f);
            // Horizontal part of the pad's launch velocity. It feeds the braking distance, the
            // step envelope and the end-distance bound.
            var initialHorizontal = Vector3.ProjectOnPlane(
                pad.velocity, Vector3.up).magnitude;
            var nativeAcceleration = body.acceleration;
            // The braking distance below only makes sense for a finite positive acceleration. A
            // NaN, infinite or non-positive value zeroes it and also fails the contract.
            var acceleratedRange = nativeAcceleration > 0f &&
                !float.IsNaN(nativeAcceleration) &&
                !float.IsInfinity(nativeAcceleration);
            // Stopping distance v² / 2a from the launch's horizontal speed. For example, 20 m/s
            // with an acceleration of 80 gives 400 / 160 = 2.5 m.
            var nativeBrakingDistance = acceleratedRange
                ? initialHorizontal * initialHorizontal /
                    (2f * nativeAcceleration)
                : 0f;
            // How far from the destination the body may come to rest: a 4 m footprint, plus
            // braking, plus one fixed step of travel. With the numbers above and a 0.02 s fixed
            // step, that is 4 + 2.5 + 0.4 = 6.9 m.
            var flightEndDistanceBound = 4f + nativeBrakingDistance +
                initialHorizontal * Time.fixedDeltaTime;
            // Courts that contain the destination within 0.95 m of their centre height. An empty
            // result fails the contract.
            var destinationCourts = Enumerable.ToArray(OathfallStageTerrain.Plan.courts
                .Where(court => PadCourtContains(court, pad.anchor.destination) &&
                    Mathf.Abs(court.center.y - pad.anchor.destination.y) <= 0.95f));
            // May be null. The observer witness is only created when it exists, and ReadPadNetwork
            // receives it as is.
            var nativeTransform = body.GetComponent<CharacterNetworkTransform>();
            // Only observers get a clock trace. A using statement over a null resource is legal
            // and simply disposes nothing.
            using (var clockTrace = owner
                ? null
                : OathfallValidationPadClockTrace.Begin(nativeTransform, phase))
            {
                // Stays null for owners and for observers without a network transform. Every later
                // use checks for null first.
                PadReceivedSnapshotWitness snapshotWitness = null;
                // Despite its name, this is overwritten with the current reading at the end of
                // each loop pass. After the first frame it holds the previous frame's network
                // state, so every advance computed from it is a per-frame delta.
                var initialNative = ReadPadNetwork(body, nativeTransform);
                // Non-zero when an anomaly was logged this frame. The next frame then writes a
                // matching next-frame network line and clears it.
                var networkPendingIndex = 0;
                var startClock = Time.realtimeSinceStartup;
                var nextSample = startClock;
                var stoppedAt = -1f;
                // Ends at the per-pad budget, but never later than 50 s before the global
                // diagnostic deadline.
                var observationDeadline = Mathf.Min(
                    DiagnosticDeadline - 50f,
                    startClock + PadObservationBudget(body, pad));
                var maximumRisingArcError = 0f;
                Write("PAD BUDGET approachSeconds=" + runway +
                    " nativeFlightSeconds=" + pad.anchor.flightTime +
                    " settleSeconds=2 total=" + (observationDeadline - startClock) +
                    " nativeAcceleration=" + nativeAcceleration +
                    " brakingMeters=" + nativeBrakingDistance +
                    " endDistanceBound=" + flightEndDistanceBound +
                    " destinationCourts=" + string.Join(",",
                        destinationCourts.Select(court => court.ToString()).ToArray()));
                // The body must be a grounded, gravity-driven mover that jump volumes can trigger,
                // with usable acceleration and at least one court at the destination. A failed
                // contract is reported, but the loop still runs so that telemetry is gathered, and
                // padLastPass will be false.
                var contract = !body.characterMotor.isFlying && body.characterMotor.useGravity &&
                    !body.characterMotor.doNotTriggerJumpVolumes &&
                    acceleratedRange && destinationCourts.Length > 0;
                Check(contract,
                    "PAD nonflight native gravity/trigger/braking/court contract " + phase);
                // The listener matches the body by reference, so other bodies that use the same
                // volume are ignored. It is removed in the finally block.
                UnityAction<CharacterBody> observeJump = volumeBody =>
                {
                    if (volumeBody == body)
                        callback = true;
                };
                pad.volume.onJump.AddListener(observeJump);
                // Counts a ground hit as touchdown only when all of these hold. The body is
                // airborne after launch and no longer rising faster than 0.1 m/s. The foot is at
                // most 1 cm above the destination height. A pad-owned collider probed from 0.15 m
                // above the foot lies under it (at most 3 cm above the foot), within 5 cm of the
                // destination height, and no more than 12 cm below the foot.
                CharacterMotor.HitGroundDelegate observeOwnerGround = (ref CharacterMotor.HitGroundInfo info) =>
                {
                    if (owner && air && info.velocity.y <= 0.1f &&
                        body.footPosition.y <= pad.anchor.destination.y + 0.01f &&
                        TryPadOwnedCollider(body.footPosition + Vector3.up * 0.15f, body,
                            out var support) && support.point.y <= body.footPosition.y + 0.03f &&
                        Mathf.Abs(support.point.y - pad.anchor.destination.y) <= 0.05f &&
                        body.footPosition.y - support.point.y <= 0.12f)
                    {
                        nativeTouchdown = true;
                        nativeGroundPoint = body.footPosition;
                    }
                };
                // Only the owner subscribes, because only the body with authority raises this
                // event. The finally block unsubscribes under the same condition.
                if (owner)
                    body.characterMotor.onHitGroundAuthority += observeOwnerGround;
                Write("PAD BEGIN " + phase + " localRole=" +
                    (owner ? "effective-owner" : "native-observer") +
                    " body=" + body.netId + " foot=" + footprint +
                    " velocity=" + pad.velocity +
                    " gravity=" + Physics.gravity +
                    " useGravity=" + body.characterMotor.useGravity +
                    " gravityScale=" + body.characterMotor.gravityScale +
                    " gravityMultiplier=" + body.characterMotor.gravityMultiplier +
                    " flying=" + body.characterMotor.isFlying +
                    " triggerBlocked=" + body.characterMotor.doNotTriggerJumpVolumes +
                    " lipOffset=.06");
                try
                {
                    // The witness records received snapshots independently of this loop. It goes
                    // into the shared padSnapshotWitnesses list, so other members can see it after
                    // this coroutine ends.
                    if (!owner && nativeTransform != null)
                    {
                        snapshotWitness = new PadReceivedSnapshotWitness(body,
                            nativeTransform, pad, phase,
                            foot => IsOnPadOwnedCollider(foot, body));
                        padSnapshotWitnesses.Add(snapshotWitness);
                    }

                    // The loop ends on deadline, body destruction, death, lost owner authority, or
                    // a confirmed arrival. Only the arrival exit sets stopped.
                    while (body && body.healthComponent && body.healthComponent.alive &&
                        Time.realtimeSinceStartup < observationDeadline)
                    {
                        var motor = body.characterMotor;
                        var foot = body.footPosition;
                        var now = Time.realtimeSinceStartup;
                        var delta = now - lastTime;
                        var network = ReadPadNetwork(body, nativeTransform);
                        if (clockTrace != null)
                            clockTrace.Record(foot);
                        // The server time that the native interpolation is currently playing back.
                        // The source-terminal check compares it with the witness's recorded
                        // contact time.
                        var nativePlaybackTime = network.serverFixed - network.delay;
                        // Fires once, after the observer has seen its own onset and the healthy,
                        // passing witness's contact time has been reached in playback. After that,
                        // the rendered arc is treated as finished for classification.
                        if (!owner && !sourceTerminalSeen && observerOnset &&
                            snapshotWitness != null &&
                            snapshotWitness.Healthy &&
                            snapshotWitness.Pass &&
                            !float.IsNaN(nativePlaybackTime) &&
                            !float.IsInfinity(nativePlaybackTime) &&
                            nativePlaybackTime >= snapshotWitness.ContactServerTime)
                        {
                            sourceTerminalSeen = true;
                            Write("PAD OBSERVER SOURCE FLIGHT TERMINAL " + phase +
                                " sourceContactServerTime=" +
                                snapshotWitness.ContactServerTime.ToString("R",
                                    CultureInfo.InvariantCulture) + " nativePlaybackTargetTime=" +
                                nativePlaybackTime.ToString("R", CultureInfo.InvariantCulture) +
                                " previousArcValid=" + risingArcValid +
                                " renderedContactObserved=" +
                                touchdown +
                                " flightClassificationOnly=True" +
                                " renderContinuityApproval=False");
                        }
                        // From source contact on, tracks the deepest point the rendered foot
                        // reaches below the destination height.
                        if (!owner && sourceTerminalSeen)
                        {
                            postLandingMaxDestinationBelow = Mathf.Max(
                                postLandingMaxDestinationBelow,
                                pad.anchor.destination.y - foot.y);
                            // Probes the stage geometry starting 4 m above the rendered foot. A
                            // support point above the foot means the rendered foot is under the
                            // floor. This is logged only once and changes no verdict.
                            if (!postLandingUnderfloorObserved &&
                                foot.y < pad.anchor.destination.y &&
                                FullscaleNavAdapter.Support(
                                    OathfallStageTerrain.Plan,
                                    OathfallPlugin.Geometry.transform,
                                    foot + Vector3.up * 4f, 8f, out var renderedSupport) &&
                                renderedSupport.point.y > foot.y)
                            {
                                postLandingUnderfloorObserved = true;
                                Write("PAD OBSERVER POSTLANDING RENDER UNDERFLOOR " + phase +
                                    " renderFoot=" + foot.ToString("F5") +
                                    " ownedSupport=" + renderedSupport.collider.name +
                                    " ownedSupportPoint=" + renderedSupport.point.ToString("F5") +
                                    " depth=" + (renderedSupport.point.y - foot.y) +
                                    " sourceContactServerTime=" +
                                    snapshotWitness
                                        .ContactServerTime.ToString(
                                            "R", CultureInfo.InvariantCulture) +
                                    " nativePlaybackTargetTime=" +
                                    nativePlaybackTime.ToString("R", CultureInfo.InvariantCulture) +
                                    " diagnosticOnly=True visualArtifactUnapproved=True" +
                                    " noPoseOrNetworkWrites=True");
                            }
                        }

                        // Completes the three-line record of an anomaly by logging the frame that
                        // follows it.
                        if (networkPendingIndex != 0)
                        {
                            WritePadNetwork(phase, owner, networkPendingIndex,
                                "next-frame", network, initialNative);
                            networkPendingIndex = 0;
                        }

                        // More than 0.1 s of real time between two advances is classified as a
                        // sample gap. A rising arc breach below can override the class.
                        var gap = delta > 0.1f;
                        var invalidClass = gap ? "sample-gap-over.1s" : null;
                        if (owner)
                        {
                            // Stops steering as soon as authority is lost. stopped is still false
                            // then, so the phase fails.
                            if (!Util.HasEffectiveAuthority(body.gameObject) || !motor.hasEffectiveAuthority)
                                break;
                            // Walks horizontally toward the pad origin until the jump callback
                            // fires, then gives no input so the pad flight plays out untouched. A
                            // foot exactly over the origin normalizes to a zero vector.
                            var authored = callback
                                ? Vector3.zero
                                : Vector3.ProjectOnPlane(pad.anchor.origin - foot,
                                    Vector3.up).normalized;
                            body.inputBank.moveVector = authored;
                            motor.moveDirection = authored;
                            body.isSprinting = false;
                            // Pushed false every frame so that the body never jumps on its own and
                            // only the pad can launch it.
                            body.inputBank.jump.PushState(false);
                            if (body.characterDirection && authored.sqrMagnitude > 0.01f)
                                body.characterDirection.forward = authored;
                            // Requires the callback first, so a rise caused by anything else
                            // before the volume fires is not taken as the launch.
                            if (callback && !launch && motor.velocity.y > 1f && !motor.isGrounded)
                            {
                                launch = true;
                                launchVelocity = motor.velocity;
                                launchAt = now;
                                Write("PAD OWNER LAUNCH " + phase + " actual=" +
                                    launchVelocity + " expected=" + pad.velocity +
                                    " foot=" + foot);
                            }
                        }
                        else if (delta > 0f)
                        {
                            // Keeps the clock readings for the single largest rendered step.
                            // consumedClock takes the largest of the frame delta, the stopwatch
                            // wall time, the native frame delta, the unscaled delta, and the
                            // fixed-time and server-clock advances.
                            var step = Vector3.Distance(foot, sampledFoot);
                            if (step > maximumAcceptedStep)
                            {
                                maximumAcceptedStep = step;
                                maximumAcceptedStepDt = delta;
                                maximumAcceptedStepStopwatchDt =
                                    (float)((network.wallTicks - initialNative.wallTicks) /
                                        (double)System.Diagnostics.Stopwatch.Frequency);
                                maximumAcceptedStepFixedFrameDelta =
                                    network.delta;
                                maximumAcceptedStepFixedTimeAdvance =
                                    network.fixedTime - initialNative.fixedTime;
                                maximumAcceptedStepServerClockAdvance =
                                    network.serverFixed - initialNative.serverFixed;
                                maximumAcceptedStepNewestTimeAdvance =
                                    network.newestTime - initialNative.newestTime;
                                var consumedClock = Mathf.Max(0f, delta,
                                    maximumAcceptedStepStopwatchDt,
                                    maximumAcceptedStepFixedFrameDelta,
                                    network.unscaledDelta,
                                    maximumAcceptedStepFixedTimeAdvance,
                                    maximumAcceptedStepServerClockAdvance);
                                maximumAcceptedStepHorizontalDistance =
                                    Vector3.ProjectOnPlane(foot - sampledFoot,
                                        Vector3.up).magnitude;
                                // Distance reachable at the faster of move speed and launch speed
                                // over that clock, plus 0.25 m. For example, 20 m/s over 0.05 s
                                // gives 1.25 m. It is compared only in the summary line.
                                acceptedStepHorizontalEnvelopeAtMaximum =
                                    Mathf.Max(body.moveSpeed, initialHorizontal) *
                                        consumedClock + 0.25f;
                            }

                            // Only a telemetry threshold: travel at the larger speed plus free
                            // fall over the frame, plus 0.25 m. For example, 30 m/s and gravity 30
                            // over 0.05 s give 1.5 + 0.0375 + 0.25 ≈ 1.79 m. Exceeding it is
                            // logged, but acceptance relies on the arc tube.
                            var sampleBound = Mathf.Max(delta,
                                2f * Time.fixedDeltaTime);
                            var horizontalSpeed = Mathf.Max(body.moveSpeed,
                                pad.velocity.magnitude);
                            var gravity = Physics.gravity.magnitude;
                            var resampleBound = horizontalSpeed * sampleBound +
                                0.5f * gravity * sampleBound * sampleBound +
                                0.25f;
                            if (step > resampleBound)
                                Write("PAD observer resampling telemetry " + phase +
                                    " from=" + sampledFoot +
                                    " to=" + foot + " dt=" + delta +
                                    " distance=" + step + " oldPhysicalBound=" +
                                    resampleBound +
                                    " acceptanceUsesSpatialArc=True");
                            var source = pad.anchor.origin;
                            var horizontalFromSource =
                                Vector3.ProjectOnPlane(foot - source, Vector3.up).magnitude;
                            // Arms the approach once the rendered foot is within 3 m of the origin
                            // horizontally and within DetourSpacing vertically.
                            if (horizontalFromSource <= 3f &&
                                Mathf.Abs(foot.y - source.y) <= DetourSpacing)
                                approachArmed = true;
                            // Fallback arming from the witness's received grounded approach. It
                            // only unlocks rising-sample counting; rendered onset is still
                            // required.
                            if (!approachArmed &&
                                snapshotWitness != null &&
                                snapshotWitness.Healthy &&
                                snapshotWitness.GroundedApproachObserved)
                            {
                                approachArmed = true;
                                Write("PAD observer armed by received grounded approach " +
                                    phase + " sourceFoot=" +
                                    snapshotWitness.GroundedApproachFoot
                                        .ToString("F5") +
                                    " receiverAdjustedSnapshotTime=" +
                                    snapshotWitness
                                        .GroundedApproachServerTime.ToString("R",
                                            CultureInfo.InvariantCulture) +
                                    " sameApproachBounds=True" +
                                    " renderedOnsetStillRequired=True" +
                                    " renderedArcContactThresholdsUnchanged=True" +
                                    " physicalContactClaim=False");
                            }
                            // advanced is the displacement along the horizontal launch direction.
                            // If the pad velocity were purely vertical, that direction is zero,
                            // advanced is zero, and every sample still counts as forward.
                            var movement = foot - sampledFoot;
                            var horizontalV0 = Vector3.ProjectOnPlane(
                                pad.velocity, Vector3.up).normalized;
                            var advanced = Vector3.Dot(movement,
                                horizontalV0);
                            // Only frames that rise more than 5 mm are tested against the tube.
                            // Once touchdown or source contact is seen, the arc is no longer
                            // checked.
                            if (approachArmed && !touchdown && !sourceTerminalSeen &&
                                foot.y > sampledFoot.y + 0.005f)
                            {
                                var arcError = PadArcDistance(pad, foot);
                                maximumRisingArcError = Mathf.Max(
                                    maximumRisingArcError, arcError);
                                if (arcError > 4f)
                                {
                                    invalidClass = "strict-rising-arc-over4m";
                                    risingArcValid = false;
                                    risingArcSamples = 0;
                                    Write("PAD observer rising outside ballistic tube " +
                                        phase + " foot=" + foot + " error=" + arcError +
                                        " tube=4");
                                }
                                else if (advanced >= 0f)
                                    risingArcSamples++;
                                else
                                    risingArcSamples = 0;
                            }
                            else if (foot.y < sampledFoot.y - 0.005f)
                                risingArcSamples = 0;
                            // Onset needs two consecutive in-tube, forward rising samples with the
                            // foot over 0.5 m above the origin. It then starts the flight timer
                            // that the owner gets from launch.
                            if (!observerOnset && approachArmed && risingArcValid &&
                                risingArcSamples >= 2 &&
                                foot.y > pad.anchor.origin.y + 0.5f)
                            {
                                observerOnset = true;
                                launchAt = now;
                                Write("PAD OBSERVER native approach-armed rising samples " +
                                    phase + " from=" + sampledFoot + " to=" +
                                    foot + " dt=" + delta + " samples=" +
                                    risingArcSamples + " arcError=" +
                                    PadArcDistance(pad, foot) +
                                    " tube=4 noCallbackRequired=True");
                            }
                        }
                        // Anomaly logging is capped at 3 per call and at 16 across all calls
                        // through the shared padNetworkTelemetryEvents counter. The classification
                        // itself never changes the verdict.
                        if (invalidClass != null && anomalies < 3 &&
                            padNetworkTelemetryEvents < 16)
                        {
                            anomalies++;
                            var identity = ++padNetworkTelemetryEvents;
                            Write("PAD NETWORK ANOMALY phase=" + phase + " event=" +
                                identity + " reason=" + invalidClass +
                                " sampleDt=" + delta + " localCap=3 peerCap=16" +
                                " diagnosticOnly=True");
                            // At this point initialNative still holds the previous frame's
                            // reading, so it serves as both the logged frame and the baseline.
                            WritePadNetwork(phase, owner, identity, "previous-frame",
                                initialNative, initialNative);
                            WritePadNetwork(phase, owner, identity, "anomalous-frame",
                                network, initialNative);
                            networkPendingIndex = identity;
                        }

                        // Runs only after a launch (owner) or an onset (observer).
                        if (launchAt >= 0f)
                        {
                            maximumHeight = Mathf.Max(maximumHeight, foot.y);
                            if (foot.y > pad.anchor.origin.y + .7f)
                                air = true;
                            var destinationDistance = Vector3.ProjectOnPlane(
                                foot - pad.anchor.destination, Vector3.up).magnitude;
                            var age = now - launchAt;
                            // The 0.4 s minimum age keeps the take-off frames, where the body is
                            // still near the pad, from counting as a landing.
                            if (air && age > .4f && !touchdown)
                            {
                                // The owner uses the native ground event. The observer needs a
                                // rendered foot that is not rising by more than 1 cm and that
                                // PadFloor accepts.
                                var contact = owner
                                    ? nativeTouchdown
                                    : foot.y <= sampledFoot.y + 0.01f &&
                                        PadFloor(foot, body, out _);
                                if (contact)
                                {
                                    touchdown = true;
                                    touchdownPoint = owner ? nativeGroundPoint : foot;
                                    touchdownError = Vector3.ProjectOnPlane(touchdownPoint -
                                        pad.anchor.destination, Vector3.up).magnitude;
                                    // Accepted when the contact is within 4 m horizontally and
                                    // 0.65 m vertically of the destination. For example, a 3 m,
                                    // 0.5 m miss passes; a 4.2 m miss fails.
                                    acceptedDestinationError = touchdownError <= 4f &&
                                        Mathf.Abs(touchdownPoint.y -
                                            pad.anchor.destination.y) <= .65f;
                                    // Only observers run the landing sweep. For owners the sweep
                                    // distance stays infinite and sweepAccepted is false.
                                    float observerSweepDistance = float.PositiveInfinity;
                                    var sweepAccepted = !owner &&
                                        PadObservedLandingSweep(pad, sampledFoot, foot,
                                            delta, out observerSweepDistance);
                                    if (!owner)
                                    {
                                        // An observer contact counts only if it passes either the
                                        // footprint test or the sweep, and also lies inside a
                                        // destination court.
                                        renderedContactObserved =
                                            (acceptedDestinationError || sweepAccepted) &&
                                            destinationCourts.Any(court => PadCourtContains(court, foot));
                                        acceptedDestinationError = renderedContactObserved;
                                    }
                                    Write((owner
                                            ? "PAD FIRST TOUCHDOWN "
                                            : "PAD FIRST OBSERVED FLOOR SAMPLE ") + phase +
                                        " ownerNativeGroundEvent=" + owner +
                                        " observerOwnedFloorProximity=" + !owner +
                                        " evidenceFoot=" + touchdownPoint +
                                        " renderFoot=" + foot +
                                        " flatError=" + touchdownError +
                                        " footprintAccepted=" + acceptedDestinationError +
                                        " velocity=" + motor.velocity);
                                    if (!owner)
                                        Write("PAD OBSERVER LANDING COVERAGE " + phase +
                                            " rawPrevious=" + sampledFoot.ToString("F5") +
                                            " rawCurrent=" + foot.ToString("F5") +
                                            " rawDt=" + delta +
                                            " sweptPlane=" +
                                            (pad.anchor.destination.y + 0.65f) +
                                            " inferredSweepError=" + observerSweepDistance +
                                            " sweepWithin4=" + sweepAccepted +
                                            " physicalTouchdownClaim=False" +
                                            " ownerPhysicalGateRequired=True");
                                }
                            }
                            // Re-evaluated every frame. The observer's evidence is its rendered
                            // contact, or else a healthy passing witness, whose contact point and
                            // error then replace the reported touchdown values.
                            if (!owner)
                            {
                                var receivedContact = snapshotWitness != null &&
                                    snapshotWitness.Healthy && snapshotWitness.Pass;
                                acceptedDestinationError =
                                    renderedContactObserved || receivedContact;
                                if (receivedContact && !renderedContactObserved)
                                {
                                    touchdownPoint = snapshotWitness.Contact;
                                    touchdownError = snapshotWitness.Error;
                                }
                            }
                            // A zero delta yields infinity, so a repeated frame time never counts
                            // as a stopped sample.
                            var instantaneousSpeed = delta > 0f
                                ? Vector3.Distance(foot, sampledFoot) / delta
                                : float.PositiveInfinity;

                            // Observers judge stillness from the rendered foot speed. Owners use
                            // the grounded motor's horizontal velocity, both below 0.1 m/s.
                            var stoppedSample = !owner
                                ? instantaneousSpeed <= .1f
                                : motor.isGrounded && Vector3.ProjectOnPlane(
                                    motor.velocity, Vector3.up).magnitude <= .1f;
                            // Every arrival condition must hold on each frame. Any failing frame
                            // resets the stillness timer.
                            if (acceptedDestinationError && stoppedSample &&
                                destinationDistance <= flightEndDistanceBound &&
                                destinationCourts.Any(court => PadCourtContains(court, foot)) &&
                                PadFloor(foot, body, out _))
                            {
                                if (stoppedAt < 0f)
                                    stoppedAt = now;
                            }
                            else
                                stoppedAt = -1f;
                            // Arrival needs 0.25 s of unbroken stillness. For example, still from
                            // 1.00 s, it is confirmed on the first frame at or after 1.25 s.
                            if (stoppedAt >= 0f && now - stoppedAt >= .25f)
                            {
                                stopped = true;
                                Write("PAD ARRIVAL " + phase + " foot=" + foot +
                                    " contactEvidenceError=" + touchdownError +
                                    " finalError=" + destinationDistance +
                                    " runoutFromEvidence=" +
                                    Vector3.ProjectOnPlane(foot - touchdownPoint,
                                        Vector3.up).magnitude +
                                    " endBound=" + flightEndDistanceBound +
                                    " supportedHull=True sameCourt=True stoppedSeconds=" +
                                    (now - stoppedAt) + " maxY=" + maximumHeight +
                                    " age=" + (now - launchAt));
                                break;
                            }
                        }

                        // Throttles the sample line to one per 0.05 s. These lines are what the
                        // samples count measures.
                        if (now >= nextSample)
                        {
                            nextSample = now + .05f;
                            samples++;
                            Write("PAD SAMPLE " + phase + " t=" +
                                (now - startClock).ToString("F4", CultureInfo.InvariantCulture) +
                                " foot=" +
                                foot.ToString("F4") + " velocity=" +
                                motor.velocity.ToString("F4") + " grounded=" +
                                motor.isGrounded + " callback=" + callback +
                                " launch=" + launch + " observerOnset=" +
                                observerOnset + " approachArmed=" + approachArmed +
                                " touchdown=" + touchdown);
                        }
                        // Updated last, so that every check above compares against the previous
                        // frame.
                        initialNative = network;
                        sampledFoot = foot;
                        lastTime = now;
                        yield return null;
                    }

                    // Observers skip the check. Owners need a launch whose velocity is within
                    // max(3, 0.15·g) of the pad velocity; with a gravity magnitude of 30, that is
                    // 4.5.
                    var velocityMatch = !owner ||
                        (launch && Vector3.Distance(launchVelocity, pad.velocity) <
                            Mathf.Max(3f, Physics.gravity.magnitude * 0.15f));
                    // Witness health is reported separately and does not enter padLastPass.
                    if (snapshotWitness != null)
                        Check(snapshotWitness.Healthy,
                            "PAD native receive-only snapshot recorder healthy " +
                            phase + " " + snapshotWitness.Summary);
                    // The shared result: every gate that applies to the role must hold, and an
                    // owner also needs the callback and the launch.
                    padLastPass = contract && risingArcValid && body && air &&
                        acceptedDestinationError && stopped && samples >= 3 &&
                        (!owner || (callback && launch)) && velocityMatch;
                    // Observer-only closing diagnostics for the largest step and the post-landing
                    // depth. None of it affects the verdict.
                    if (!owner)
                        Write("PAD OBSERVER SOURCE/RENDER SEPARATION " + phase +
                            " renderedFirstContactWithin4=" + renderedContactObserved +
                            " renderedFirstContactCoverage=" +
                            (renderedContactObserved
                                ? "OBSERVED"
                                : "UNOBSERVED_OR_OUTSIDE_STRICT_BOUND") +
                            " source=" +
                            (snapshotWitness == null
                                ? "no native snapshot recorder"
                                : snapshotWitness.Summary) +
                            " maxRenderedSingleStep=" + maximumAcceptedStep +
                            " stepDt=" + maximumAcceptedStepDt +
                            " stepStopwatchWallDt=" + maximumAcceptedStepStopwatchDt +
                            " stepNativeFrameDelta=" + maximumAcceptedStepFixedFrameDelta +
                            " stepNativeFixedAdvance=" + maximumAcceptedStepFixedTimeAdvance +
                            " stepServerClockAdvance=" + maximumAcceptedStepServerClockAdvance +
                            " stepNewestPacketTimeAdvance=" +
                            maximumAcceptedStepNewestTimeAdvance +
                            " stepHorizontalDistance=" + maximumAcceptedStepHorizontalDistance +
                            " stepHorizontalVelocityEnvelope=" +
                            acceptedStepHorizontalEnvelopeAtMaximum +
                            " exceedsConsumedClockHorizontalEnvelope=" +
                            (maximumAcceptedStepHorizontalDistance >
                                acceptedStepHorizontalEnvelopeAtMaximum) +
                            " sourceFlightTerminal=" + sourceTerminalSeen +
                            " postLandingRenderUnderfloorObserved=" +
                            postLandingUnderfloorObserved +
                            " postLandingMaxBelowDestinationY=" +
                            postLandingMaxDestinationBelow +
                            " consumedClockEnvelopeDiagnosticOnly=True" +
                            " notStandalonePhysicsBugProof=True" +
                            " renderContinuityApproval=False" +
                            " ownerPhysicalContactGateStillRequired=True");
                    // Reports the verdict together with the gates and the kind of contact evidence
                    // used.
                    Check(padLastPass, "PAD " + phase + " role=" +
                        (owner ? "owner" : "observer") +
                        " callback=" + callback +
                        " launch=" + launch +
                        " velocityMatch=" + velocityMatch +
                        " ascent=" + air +
                        " contactEvidenceWithin4=" + acceptedDestinationError +
                        " contactEvidenceSource=" +
                        (acceptedDestinationError
                            ? (owner
                                ? "native-owner-ground-event"
                                : renderedContactObserved
                                    ? "interpolated-foot-or-strict-plane-crossing"
                                    : "native-received-first-grounded-packet")
                            : "none") +
                        " contactEvidenceError=" + touchdownError +
                        " stableSupportedLanding=" + stopped +
                        " risingArcValid=" + risingArcValid +
                        " maxRisingArcError=" + maximumRisingArcError +
                        " samples=" + samples +
                        " maxY=" + maximumHeight +
                        " observerPhysicalTouchdownClaim=False");
                }
                finally
                {
                    // Runs when the loop ends or the enumerator is disposed, so neither listener
                    // outlives this call.
                    pad.volume.onJump.RemoveListener(observeJump);
                    if (owner)
                        body.characterMotor.onHitGroundAuthority -= observeOwnerGround;
                }
            }
        }

    }

}
