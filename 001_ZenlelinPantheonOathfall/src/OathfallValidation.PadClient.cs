/*
 * Runs diagnostic coroutines for a validation component. One coroutine watches the teleporter in
 * the level geometry's scene so regional audio can be checked during its idle and charging
 * windows. The others run a jump-pad test that needs both the host and a client. The host side
 * (PairedPad) builds a phase string, publishes it, waits for the client to report ready, sends
 * "pad-go" and watches the flight. The client side (PadClient, wrapped by RunPadClient) parses
 * that string, finds the body, exits the pod if it owns the body, waits for "pad-go" and reports
 * PASS or FAIL under "pad-client-result"; the two sides share state only through these signal
 * keys.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.AddressableAssets;
using RoR2.Audio;
using RoR2.ExpansionManagement;
using RoR2.Mecanim;
using RoR2.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Works in two polling stages, checking once per real-time second. The first stage waits
        /// until a teleporter appears in the geometry's scene and observes at most one idle window.
        /// The second stage waits for charging and observes at most one charging window.
        /// </summary>
        private IEnumerator ObserveRegionalAudioCoverage(bool noOutputDiagnostic)
        {
            GameObject geometry = OathfallPlugin.Geometry;
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            // Observation stops 5 seconds before the diagnostic deadline.
            float deadline = DiagnosticDeadline - 5f;

            // Unity's null check also ends the loop if the geometry object has been destroyed. If
            // no teleporter is ever found, control falls through to the second stage.
            while (geometry && Time.realtimeSinceStartup < deadline)
            {
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                if (teleporter && teleporter.gameObject.scene == geometry.scene)
                {
                    if (teleporter.isIdle)
                    {
                        // The nested routine is stepped by hand so it runs inside this coroutine's
                        // frames. The finally block disposes it if this coroutine is stopped
                        // partway through.
                        IEnumerator idle = ObserveRegionalAudioWindow(120f, noOutputDiagnostic, RegionalAudioPhase.Idle);
                        try
                        {
                            while (idle.MoveNext())
                            {
                                yield return idle.Current;
                            }
                        }
                        finally
                        {
                            (idle as IDisposable)?.Dispose();
                        }
                    }
                    else
                    {
                        Write("REGIONAL AUDIO idle window UNOBSERVED observer began after native idle; no idle coverage pass");
                    }
                    // Leaves the first stage after the first teleporter seen in the scene, whether
                    // or not the idle window was observed.
                    break;
                }
                yield return wait;
            }

            // This stage also stops if the geometry's scene has been unloaded.
            while (geometry && geometry.scene.isLoaded && Time.realtimeSinceStartup < deadline)
            {
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                if (teleporter && teleporter.gameObject.scene == geometry.scene)
                {
                    if (teleporter.isCharging)
                    {
                        IEnumerator charging = ObserveRegionalAudioWindow(120f, noOutputDiagnostic, RegionalAudioPhase.Charging);
                        try
                        {
                            while (charging.MoveNext())
                            {
                                yield return charging.Current;
                            }
                        }
                        finally
                        {
                            (charging as IDisposable)?.Dispose();
                        }
                        // Returns here so the trailing "unobserved" line is written only when no
                        // charging window was found.
                        yield break;
                    }
                    // A charged teleporter means charging finished between polls, so that window
                    // can no longer be observed.
                    if (teleporter.isCharged)
                    {
                        Write("REGIONAL AUDIO charging window UNOBSERVED native charging completed before observation; no charging pass");
                        yield break;
                    }
                }
                yield return wait;
            }

            // Reached only on timeout, or when the geometry or its scene is gone.
            Write("REGIONAL AUDIO native charging coverage UNOBSERVED before observer/scene deadline; audition=False");
        }

        /// <summary>
        /// Client half of the paired pad test. Every exit path sends a "pad-client-result" for this
        /// phase, so the host never waits on a missing result.
        /// </summary>
        private IEnumerator PadClient(string phase)
        {
            CharacterBody body = null;
            string[] parts = phase.Split('|');
            int sequence;
            uint bodyId;
            int padIndex;
            // Expects five '|' fields. For example, "full-pad-|3|1234|2|client" splits into
            // network id 1234, pad 2 and owner "client". The pad index must fall inside
            // OathfallJumpPads.Pads.
            if (parts.Length != 5 || !int.TryParse(parts[1], out sequence) || !uint.TryParse(parts[2], out bodyId) || !int.TryParse(parts[3], out padIndex) || padIndex < 0 || padIndex >= OathfallJumpPads.Pads.Length)
            {
                Check(false, string.Concat("PAD malformed phase ", phase));
                Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                yield break;
            }

            // Any value other than "client" is treated as a server-owned body.
            bool clientOwner = parts[4] == "client";
            // The wait is capped at 10 seconds and ends no later than 50 seconds before the
            // diagnostic deadline. For example, with the deadline at 300 and the time now 100, the
            // cap is min(250, 110) = 110.
            float deadline = Mathf.Min(DiagnosticDeadline - 50f, Time.realtimeSinceStartup + 10f);
            body = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Polled every frame because the body may not be spawned on this client yet.
                GameObject found = ClientScene.FindLocalObject(new NetworkInstanceId(bodyId));
                body = found ? found.GetComponent<CharacterBody>() : null;
                if (body && body.characterMotor && body.inputBank && body.healthComponent && body.healthComponent.alive)
                {
                    break;
                }
                yield return null;
            }

            // Local authority must match the expected owner. A client-owned body must be
            // controlled here, and a server-owned one must not be.
            bool exact = body && body.characterMotor && body.inputBank
                && Util.HasEffectiveAuthority(body.gameObject) == clientOwner
                && body.characterMotor.hasEffectiveAuthority == clientOwner;
            Check(exact, string.Concat("PAD client exact body/authority ", phase));
            if (!exact)
            {
                Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                yield break;
            }

            OathfallPadInfo pad = OathfallJumpPads.Pads[padIndex];
            if (clientOwner)
            {
                // The owning client gets up to 5 seconds to get its body out of the survivor pod.
                float podDeadline = Time.realtimeSinceStartup + 5f;
                float nextInteraction = 0f;
                while (body && body.currentVehicle && Time.realtimeSinceStartup < podDeadline)
                {
                    VehicleSeat seat = body.currentVehicle;
                    SurvivorPodController pod = seat.GetComponentInParent<SurvivorPodController>();
                    Interactor interactor = body.GetComponent<Interactor>();
                    // Stops trying if the seat is not part of a survivor pod or this body is no
                    // longer its passenger.
                    if (!pod || seat.currentPassengerBody != body)
                    {
                        break;
                    }
                    if (interactor && Time.realtimeSinceStartup >= nextInteraction && seat.GetInteractability(interactor) == Interactability.Available)
                    {
                        // Limits interaction attempts to one every 0.5 seconds while the pod stays
                        // available.
                        nextInteraction = Time.realtimeSinceStartup + 0.5f;
                        Write(string.Concat("PAD actual own-pod native interaction body=", bodyId.ToString()));
                        interactor.AttemptInteraction(seat.gameObject);
                    }
                    yield return null;
                }

                // Confirms the body belongs to a local user, is player controlled and is no longer
                // in a vehicle before it is moved.
                bool owned = LocalUserManager.readOnlyLocalUsersList.Any(user => user.cachedBody == body)
                    && body.isPlayerControlled
                    && !body.currentVehicle;
                Check(owned, string.Concat("PAD client actual authenticated owner outside vehicle ", bodyId.ToString()));
                if (!owned)
                {
                    Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                    yield break;
                }
                // The side that owns the body places it. PairedPad does the same on the host for
                // server-owned bodies.
                PrepositionPad(body, pad);
                yield return new WaitForSecondsRealtime(0.35f);
            }

            IEnumerator setup = WaitPadSetup(body, pad, phase);
            try
            {
                while (setup.MoveNext())
                {
                    yield return setup.Current;
                }
            }
            finally
            {
                (setup as IDisposable)?.Dispose();
            }
            // WaitPadSetup reports its outcome through the padSetupReady field, which is read only
            // after that routine has finished.
            if (!padSetupReady)
            {
                Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                yield break;
            }

            // Tells the host this side is set up; the host answers with "pad-go" for the same
            // phase.
            Signal("pad-client-ready", phase);
            deadline = Mathf.Min(DiagnosticDeadline - 50f, Time.realtimeSinceStartup + 10f);
            // The wait also ends early once the host signals "host-done".
            while (ReadSignal("pad-go") != phase && Time.realtimeSinceStartup < deadline && !Has("host-done"))
            {
                yield return null;
            }
            // Read again so that a timeout, or "host-done" without a matching go, is reported as a
            // failure.
            if (ReadSignal("pad-go") != phase)
            {
                Check(false, string.Concat("PAD start handshake timeout ", phase));
                Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                yield break;
            }

            // The host passes !clientOwner for the same phase. The ownership flag is therefore
            // true only on the side that controls the body.
            IEnumerator observe = ValidatePadFlight(pad, body, clientOwner, phase);
            try
            {
                while (observe.MoveNext())
                {
                    yield return observe.Current;
                }
            }
            finally
            {
                (observe as IDisposable)?.Dispose();
            }
            // padLastPass is set by ValidatePadFlight and decides the reported result.
            Signal("pad-client-result", string.Concat(phase, "|", padLastPass ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Calls MoveNext inside try/catch, because C# does not allow a yield return inside a try
        /// that has a catch. A thrown exception becomes a logged check failure and a FAIL result
        /// instead of ending silently.
        /// </summary>
        private IEnumerator RunPadClient(string phase)
        {
            IEnumerator routine = PadClient(phase);
            try
            {
                while (true)
                {
                    bool moved;
                    try
                    {
                        moved = routine.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        Check(false, string.Concat("PAD client exception ", phase, " ", exception?.ToString()));
                        Signal("pad-client-result", string.Concat(phase, "|FAIL"));
                        moved = false;
                    }
                    if (!moved)
                    {
                        break;
                    }
                    yield return routine.Current;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Host half of the paired pad test for one pad and body.
        /// </summary>
        private IEnumerator PairedPad(int index, CharacterBody body, bool clientOwner)
        {
            OathfallPadInfo pad = OathfallJumpPads.Pads[index];
            // The counter makes each run's phase string unique, so signals left over from an
            // earlier run with the same body and pad cannot match.
            padSequence = padSequence + 1;
            string phase = string.Concat(new string[]
            {
                "full-pad-|",
                padSequence.ToString(),
                "|",
                body.netId.Value.ToString(),
                "|",
                index.ToString(),
                "|",
                clientOwner ? "client" : "server"
            });
            // A server-owned body is placed by the host before the phase is announced.
            if (!clientOwner)
            {
                PrepositionPad(body, pad);
                yield return new WaitForSecondsRealtime(0.35f);
            }

            // Publishing the phase is what starts PadClient on the client.
            Signal("phase", phase);
            // Set before setup, so setup time counts against the 10-second readiness window.
            float deadline = Mathf.Min(DiagnosticDeadline - 50f, Time.realtimeSinceStartup + 10f);
            IEnumerator setup = WaitPadSetup(body, pad, phase);
            try
            {
                while (setup.MoveNext())
                {
                    yield return setup.Current;
                }
            }
            finally
            {
                (setup as IDisposable)?.Dispose();
            }
            if (!padSetupReady)
            {
                yield break;
            }

            // Stops waiting early if the client has already reported FAIL for this phase.
            while (ReadSignal("pad-client-ready") != phase && ReadSignal("pad-client-result") != string.Concat(phase, "|FAIL") && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (ReadSignal("pad-client-ready") != phase)
            {
                Check(false, string.Concat("PAD paired readiness ", phase));
                yield break;
            }

            // Caps the host's observation at a budget that depends on the body and pad, or at 50
            // seconds before the diagnostic deadline if that comes first.
            float observationEnd = Mathf.Min(DiagnosticDeadline - 50f, Time.realtimeSinceStartup + PadObservationBudget(body, pad));
            Write(string.Concat(new string[]
            {
                "PAD paired result budget ",
                phase,
                " plannedObservationSeconds=",
                (observationEnd - Time.realtimeSinceStartup).ToString(),
                " graceSeconds=3 localClockOnly=True"
            }));
            // Sent only after the host's own setup and the client's readiness both succeeded.
            Signal("pad-go", phase);

            IEnumerator observe = ValidatePadFlight(pad, body, !clientOwner, phase);
            try
            {
                while (observe.MoveNext())
                {
                    yield return observe.Current;
                }
            }
            finally
            {
                (observe as IDisposable)?.Dispose();
            }

            // Gives the client 3 seconds after the planned end of observation to report. For
            // example, if observation ends at 140, results are accepted until 143, still capped by
            // the diagnostic deadline.
            deadline = Mathf.Min(DiagnosticDeadline - 50f, observationEnd + 3f);
            while (ReadSignal("pad-client-result") != string.Concat(phase, "|PASS") && ReadSignal("pad-client-result") != string.Concat(phase, "|FAIL") && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            // A missing result at the deadline counts as a failure, the same as an explicit FAIL.
            Check(ReadSignal("pad-client-result") == string.Concat(phase, "|PASS"), string.Concat("PAD paired owner/observer result ", phase));
        }
    }
}
