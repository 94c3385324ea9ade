/*
 * Replicates a grab from server to clients as two records on the grabbing body: a cast (serial,
 * phase timing, aim) and a pairing (generation, episode, victim network id). The server changes
 * them through ServerCastBegin/Phase/End and ServerBegin/End, and each call marks the object
 * dirty. OnSerialize sends both records in full, and clients check and order them by serial and
 * generation. A static map of the newest episode per victim lets a later pairing by any owner
 * replace older ones. While paired, client Update waits for the owner's matching
 * TiamatFlameChokeState, starts a TiamatReplicaAttachment and makes the owner's motor ignore the
 * victim's rigidbody.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;


namespace Zenlelin.Pantheon
{
    public sealed class TiamatGrabPair : NetworkBehaviour, ITeleportHandler
    {
        internal uint CastSerial => castSerial;
        /// <summary>
        /// A cast counts as live only while flagged and before its 4.5-second deadline, so a missed
        /// end message still expires it.
        /// </summary>
        internal bool CastLive
            => castLive && Time.time < castUntil;
        /// <summary>
        /// Reports the current phase, its progress from 0 to 1, and liveness. Returns true only
        /// when a cast exists and its request matches the caller's nonzero request. Example: a 0.3
        /// s Reach phase started 0.15 s ago gives progress 0.5, and a zero duration gives 1.
        /// </summary>
        internal bool TryCast(uint request,
            out TiamatGrabPhase phase, out float progress, out bool live)
        {
            phase = castPhase;
            progress = phaseDuration > 0f
                ? Mathf.Clamp01(
                    (Time.time - phaseAt) / phaseDuration)
                : 1f;
            live = CastLive;
            return castSerial != 0U && request != 0U
                && request == castRequest;
        }

        /// <summary>
        /// Server only: records the request, bumps the serial and opens a 0.3 s Reach phase with a
        /// 4.5 s deadline. The serial skips zero on wraparound because zero means no cast
        /// throughout this class.
        /// </summary>
        internal uint ServerCastBegin(Vector3 aim, uint request)
        {
            if (!NetworkServer.active || request == 0U)
                return 0U;
            castRequest = request;
            castSerial++;
            if (castSerial == 0U)
                castSerial++;
            // Resetting the revision lets the new cast's first phase be revision 1. Clients
            // compare revisions only within one serial.
            phaseSerial = 0U;
            castLive = true;
            castUntil = Time.time + 4.5f;
            castAim = aim;
            ServerCastPhase(castSerial,
                TiamatGrabPhase.Reach, 0.3f);
            return castSerial;
        }

		/// <summary>
		/// Ignores tokens from earlier casts, so a stale caller cannot change a newer cast's phase.
		/// Each accepted phase bumps the revision that clients use to drop older updates.
		/// </summary>
		internal void ServerCastPhase(uint token,
            TiamatGrabPhase phase, float duration)
        {
            if (!NetworkServer.active || token == 0U
                || token != castSerial)
                return;
            phaseSerial++;
            castPhase = phase;
            phaseAt = Time.time;
            phaseDuration = duration;
            SetDirtyBit(1U);
        }

        /// <summary>
        /// Ends only the cast named by the token. The revision bump makes clients accept the
        /// not-live state even though the phase itself is unchanged.
        /// </summary>
        internal void ServerCastEnd(uint token)
        {
            if (NetworkServer.active && token != 0U
                && token == castSerial)
            {
                castLive = false;
                phaseSerial++;
                SetDirtyBit(1U);
            }
        }

        /// <summary>
        /// Client-side apply of the cast record. It rejects a phase above 5, times that are not
        /// finite or are negative, durations or remaining time over 4.5 s, elapsed time beyond the
        /// duration, and an aim whose squared length is outside 0.5 to 1.5 before it is normalized.
        /// </summary>
        private void ReadCast(uint serial, uint revision,
            uint request, bool live, byte phase,
            float elapsed, float duration,
            float remaining, Vector3 aim)
        {
            if (NetworkServer.active || serial == 0U
                || revision == 0U || request == 0U || phase > 5
                || !Finite(elapsed) || !Finite(duration)
                || !Finite(remaining) || elapsed < 0f
                || elapsed > duration || duration < 0f
                || duration > 4.5f
                || remaining < 0f
                || remaining > 4.5f
                || !Finite(aim.x) || !Finite(aim.y)
                || !Finite(aim.z) || aim.sqrMagnitude < 0.5f
                || aim.sqrMagnitude > 1.5f)
                return;
            // Within the same serial, the request nonce may not change and an ended cast may not
            // return to live.
            if (serial == castSerial && (castRequest != request
                || (!castLive && live)))
                return;
            // Orders serials by signed difference so wraparound works: serial 1 arriving after
            // 4294967295 differs by +2 and is accepted. Within one serial, only a higher revision
            // is applied.
            if (castSerial != 0U && (serial == castSerial
                    ? revision <= phaseSerial
                    : unchecked((int)(serial - castSerial)) <= 0))
                return;
            castSerial = serial;
            phaseSerial = revision;
            castRequest = request;
            castLive = live;
            castPhase = (TiamatGrabPhase)phase;
            phaseDuration = duration;
            // Back-dates the phase start by the sender's elapsed time, so progress continues from
            // the server's point instead of restarting when the record arrives.
            phaseAt = Time.time - Mathf.Min(elapsed,
                duration);
            castUntil = Time.time + remaining;
            castAim = aim.normalized;
        }

        private static bool Finite(float x)
            => !float.IsNaN(x) && !float.IsInfinity(x);


        /// <summary>
        /// The run that SeenVictims belongs to. When Run.instance changes, the map is cleared on
        /// the next deserialize.
        /// </summary>
        private static RoR2.Run cacheRun;
        /// <summary>
        /// Shared by every pair on this client: maps a victim's network id to the newest episode
        /// any owner has paired with it.
        /// </summary>
        private static readonly Dictionary<uint, ulong> SeenVictims =
            new Dictionary<uint, ulong>();
        /// <summary>
        /// Incremented only in ServerBegin and shared by all owners, so episodes from different
        /// owners can be compared.
        /// </summary>
        private static ulong nextEpisode;
        private CharacterBody owner, victim;
        private NetworkInstanceId victimId;
        /// <summary>
        /// Per-owner pairing counter. Zero means none, and it is the token that ServerBegin returns
        /// and ServerEnd must match.
        /// </summary>
        private uint generation;
        private ulong episode;
        private bool active, terminal, seenState, locallyAborted;
        private TiamatPairEndKind endKind;
        private float until, beginTime;
        private TiamatReplicaAttachment attachment;
        private Rigidbody ignoredBody;
        private CharacterMotor ignoredMotor;
        private bool ownsIgnore;
        private TiamatPairDiagnostic last;
        /// <summary>
        /// castSerial numbers casts and phaseSerial numbers revisions within one cast.
        /// associationRequest is the cast request captured when the pairing began, and Pose matches
        /// against it.
        /// </summary>
        private uint castSerial, phaseSerial, castRequest, associationRequest;
        private bool castLive;
        private TiamatGrabPhase castPhase;
        private float castUntil, phaseAt, phaseDuration;
        private Vector3 castAim = Vector3.forward;

        internal static bool TryGetDiagnostic(
            CharacterBody owner,
            out TiamatPairDiagnostic value)
        {
            var c = owner
                ? owner.GetComponent<TiamatGrabPair>()
                : null;
            if (c)
            {
                value = c.Diagnostic();
                return true;
            }
            value = default(TiamatPairDiagnostic);
            return false;
        }
        internal static bool TryGetRenderedCore(
            CharacterBody victim, out Vector3 core)
            => TiamatReplicaAttachment.TryRenderedCore(
                victim, out core);
        /// <summary>
        /// A zero interval removes the delay between updates once the object is dirty.
        /// </summary>
        public override float GetNetworkSendInterval() => 0f;
        /// <summary>
        /// Ends every pair in the scene locally, then forgets all victim episodes and the cached
        /// run.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (var p in Object.FindObjectsOfType<TiamatGrabPair>())
                p.EndLocal("attachment uninstalled");
            SeenVictims.Clear();
            cacheRun = null;
        }

        internal static int CachedVictimCount
            => SeenVictims.Count;

        internal static bool HasCachedVictim(uint id)
            => SeenVictims.ContainsKey(id);

        /// <summary>
        /// Removes map entries whose victim object no longer exists on this client and returns how
        /// many were removed. Called when the map is full.
        /// </summary>
        internal static int PruneMissingVictims()
        {
            var stale = new List<uint>();
            foreach (var e in SeenVictims)
                if (!ClientScene.FindLocalObject(
                    new NetworkInstanceId(e.Key)))
                    stale.Add(e.Key);
            foreach (var id in stale)
                SeenVictims.Remove(id);
            return stale.Count;
        }

        private void Awake() => owner = GetComponent<CharacterBody>();

        // Server-only. Returns zero or a positive transaction id.
        internal uint ServerBegin(CharacterBody target, float remaining)
        {
            // Clears any previous pairing first, and the generation skips zero on wraparound. The
            // remaining time is clamped to 0 to 4.5 s, the same bound clients accept. The current
            // cast request is stored so clients can tie the pairing to that cast's state.
            if (!NetworkServer.active || !owner || !target)
                return 0U;
            ClearLocal("replaced");
            generation++;
            if (generation == 0U) generation++;
            episode = nextEpisode = nextEpisode + 1UL;
            victimId = target.netId; victim = target;
            associationRequest = castRequest;
            active = true; terminal = false; seenState = false;
            locallyAborted = false; endKind = TiamatPairEndKind.None;
            beginTime = Time.time;
            until = Time.time + Mathf.Clamp(remaining, 0f, 4.5f);
            SetDirtyBit(1U);
            return generation;
        }

        internal void ServerEnd(uint token, bool impact = false)
        {
            // Ignores stale tokens. An impact hands off if an attachment is running; otherwise the
            // pairing ends as an abort.
            if (!NetworkServer.active || token != generation)
                return;
            Complete(impact
                ? TiamatPairEndKind.Impact
                : TiamatPairEndKind.Abort, "server release");
            SetDirtyBit(1U);
        }

        /// <summary>
        /// Writes the full pairing and cast record on every sync, whatever initialState is, so any
        /// single message brings a client up to date. Times are sent as relative remaining or
        /// elapsed values, because Time.time differs between machines.
        /// </summary>
        public override bool OnSerialize(
            NetworkWriter writer, bool initialState)
        {
            writer.Write(generation); writer.Write(episode);
            writer.Write(active); writer.Write((byte)endKind);
            writer.Write(victimId);
            writer.Write(Mathf.Max(0f, until - Time.time));
            writer.Write(associationRequest);
            writer.Write(castSerial); writer.Write(phaseSerial);
            writer.Write(castRequest); writer.Write(castLive);
            writer.Write((byte)castPhase);
            // Elapsed time is clamped to the phase duration so it always passes the client's
            // elapsed <= duration check.
            writer.Write(Mathf.Clamp(
                Time.time - phaseAt, 0f, phaseDuration));
            writer.Write(phaseDuration);
            writer.Write(Mathf.Max(0f, castUntil - Time.time));
            writer.Write(castAim);
            return true;
        }
        public override void OnDeserialize(
            NetworkReader reader, bool initialState)
        {
            // Fields are read in exactly the order OnSerialize writes them, so any added field
            // must change both methods.
            uint d = reader.ReadUInt32(); ulong ep = reader.ReadUInt64();
            bool on = reader.ReadBoolean();
            var kind = (TiamatPairEndKind)reader.ReadByte();
            var id = reader.ReadNetworkId();
            float rem = reader.ReadSingle();
            uint req = reader.ReadUInt32();
            uint cs = reader.ReadUInt32();
            uint sq = reader.ReadUInt32();
            uint creq = reader.ReadUInt32();
            bool clive = reader.ReadBoolean();
            byte phase = reader.ReadByte();
            float el = reader.ReadSingle();
            float dur = reader.ReadSingle();
            float rm = reader.ReadSingle();
            Vector3 aim = reader.ReadVector3();
            // The cast is applied first because an active pairing requires its request to equal
            // the castRequest that was just updated.
            ReadCast(cs, sq, creq, clive, phase, el, dur, rm, aim);
            if (!ReferenceEquals(cacheRun, Run.instance))
            {
                SeenVictims.Clear();
                cacheRun = Run.instance;
            }
            // Rejects the record on the host, or when it has a zero generation or episode, a bad
            // remaining time, or an unknown end kind. It also rejects an active pairing without a
            // victim id or with a request different from the cast's. The active flag must agree
            // with the end kind: active requires None, inactive forbids it.
            if (NetworkServer.active || d == 0U || ep == 0UL
                    || float.IsNaN(rem) || float.IsInfinity(rem)
                    || rem < 0f || rem > 4.5f
                    || (on && (req == 0U || req != castRequest))
                    || (on && id == NetworkInstanceId.Invalid)
                    || (byte)kind > 2
                    || (on && kind
                        != TiamatPairEndKind.None)
                    || (!on && kind
                        == TiamatPairEndKind.None))
                return;
            // For the same generation, the record must be a follow-up of the same episode and
            // victim and may not reopen a finished pairing. A different generation passes only if
            // it is newer, compared with wraparound.
            if (d == generation)
            {
                if (ep != episode || (terminal && on) || id != victimId)
                    return;
            }
            else if (generation != 0U && unchecked((int)(d - generation)) <= 0) return;
            // A new generation drops the old attachment and collision ignore and resets the
            // per-pairing flags.
            if (d != generation) { ClearLocal("new generation");
                seenState = false; locallyAborted = false; }
            generation = d; episode = ep; victimId = id;
            associationRequest = req;
            terminal = !on;
            active = on; until = Time.time + rem; beginTime = Time.time;
            // A release stays an Abort if this client already ended the pairing itself; otherwise
            // it takes the server's kind. This keeps a local abort from turning into an impact
            // handoff.
            if (!on) { Complete(locallyAborted
                    ? TiamatPairEndKind.Abort : kind, "replicated release"); return; }
            endKind = TiamatPairEndKind.None;
            // If another owner has paired this victim with a newer episode, this older pairing is
            // dropped. Example: stored episode 12, incoming 9, so the pairing is cleared.
            if (SeenVictims.TryGetValue(id.Value, out ulong last)
                    && ep < last)
            {
                active = false; terminal = true;
                ClearLocal("older cross-owner episode");
                return;
            }
            // The map holds at most 512 victims. When it is full, missing victims are pruned
            // first, and if it is still full the new pairing is refused.
            if (!SeenVictims.ContainsKey(id.Value)
                    && SeenVictims.Count >= 512)
                PruneMissingVictims();
            if (!SeenVictims.ContainsKey(id.Value)
                && SeenVictims.Count >= 512)
            {
                active = false;
                ClearLocal("session association budget");
                return;
            }
            SeenVictims[id.Value] = ep;
            var victimObject = ClientScene.FindLocalObject(victimId);
            var replica = victimObject
                ? victimObject.GetComponent<CharacterBody>() : null;
            // The collision ignore is set up here only when the victim replica is already spawned
            // and supported; otherwise Update retries.
            if (replica && TiamatReplicaAttachment.Supported(replica))
            {
                victim = replica;
                BorrowIgnore();
            }
        }

        private void Update()
        {
            // Expires a pairing 0.2 s after its deadline, or when the owner is gone, dead or in a
            // vehicle. The server stops after these checks, and only clients go on to resolve the
            // victim and start the attachment.
            if (!active)
            {
                // When the attachment has stopped, a final diagnostic snapshot is kept and the
                // attachment is released.
                if (attachment != null && attachment.Stopped)
                {
                    last = Diagnostic(); attachment = null;
                }
                return;
            }
            if (!owner || !owner.healthComponent
                || !owner.healthComponent.alive || owner.currentVehicle
                || Time.time >= until + 0.2f)
            { EndLocal("owner/death/expiry"); return; }
            if (NetworkServer.active) return;
            var obj = ClientScene.FindLocalObject(victimId);
            var resolved = obj ? obj.GetComponent<CharacterBody>() : null;
            if (!resolved)
            {
                // Clears local effects but stays active, so a later frame can resolve the spawn.
                ClearLocal("waiting exact spawn");
                return;
            }
            victim = resolved;
            // A newer episode recorded for this victim by another owner ends this pairing.
            if (SeenVictims.TryGetValue(victimId.Value, out ulong current)
                    && current != episode)
            { EndLocal("superseded owner"); return; }
            if (!TiamatReplicaAttachment.Supported(victim))
            { EndLocal("unsupported replica/authority/vehicle/death"); return; }
            if (!ignoredMotor) BorrowIgnore();
            var pose = Pose();
            if (pose == null)
            {
                // Leaving the grab state ends the pairing only after it has been seen once; before
                // that, the state may not have started on this client yet.
                if (seenState) { EndLocal("grab state exited"); return; }
                return;
            }
            seenState = true;
            if (pose.GrabPhase == TiamatGrabPhase.Recover)
            {
                // In Recover, an existing attachment waits for the terminal release and no new
                // attachment starts.
                if (attachment != null) attachment.WaitForTerminal();
                return;
            }
            if (pose.GrabPhase == TiamatGrabPhase.None) return;
            // An attachment starts only in a phase other than Recover or None, at most once per
            // pairing.
            if (attachment == null)
                attachment = TiamatReplicaAttachment.Begin(
                    this, owner, victim, episode);
        }

        /// <summary>
        /// Scans every state machine on the owner for a TiamatFlameChokeState whose nonce equals
        /// the associated request, so a grab state from another cast is not taken for this pairing.
        /// </summary>
        internal ITiamatGrabPose Pose()
        {
            if (!owner) return null;
            var machines = owner.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
                if (machines[i].state is TiamatFlameChokeState p
                    && p.RequestNonce == associationRequest) return p;
            return null;
        }
        /// <summary>
        /// Uses the same 0.2 s grace past the deadline as Update.
        /// </summary>
        internal bool Valid => active && owner && victim
            && Time.time < until + 0.2f
            && TiamatReplicaAttachment.Supported(victim);
        /// <summary>
        /// Appends the victim's rigidbody to the owner motor's ignored list by building a new
        /// array. If the body is already listed, this pair does not claim that entry, and
        /// RestoreIgnore leaves it in place.
        /// </summary>
        private void BorrowIgnore()
        {
            var c = victim.GetComponent<CapsuleCollider>();
            var b = c ? c.attachedRigidbody : null;
            var m = owner.characterMotor;
            if (!b || !m) return;
            ignoredMotor = m; ignoredBody = b;
            var old = m.ignoredRigidbodies ?? new Rigidbody[0];
            if (Array.IndexOf(old, b) >= 0) return;
            var arr = new Rigidbody[old.Length + 1];
            Array.Copy(old, arr, old.Length); arr[old.Length] = b;
            m.ignoredRigidbodies = arr; ownsIgnore = true;
        }
        /// <summary>
        /// Removes only an entry this pair added, copying the array around that index. The
        /// remembered motor and body are forgotten in every case.
        /// </summary>
        private void RestoreIgnore()
        {
            if (ownsIgnore && ignoredMotor)
            {
                var old = ignoredMotor.ignoredRigidbodies
                    ?? new Rigidbody[0];
                int i = Array.IndexOf(old, ignoredBody);
                if (i >= 0)
                {
                    var arr = new Rigidbody[old.Length - 1];
                    if (i > 0) Array.Copy(old, 0, arr, 0, i);
                    if (i < old.Length - 1)
                        Array.Copy(old, i + 1, arr, i,
                            old.Length - i - 1);
                    ignoredMotor.ignoredRigidbodies = arr;
                }
            }
            ownsIgnore = false;
            ignoredMotor = null;
            ignoredBody = null;
        }

        /// <summary>
        /// Builds a snapshot from the last saved diagnostic, overlaid with the current state and,
        /// when an attachment exists, its handoff details.
        /// </summary>
        private TiamatPairDiagnostic Diagnostic()
        {
            var s = last;
            s.ownerId = owner
                ? (uint)owner.netId.Value : 0U;
            s.victimId = victimId.Value;
            s.generation = generation;
            s.episode = episode;
            s.active = active;
            s.endKind = (byte)endKind;
            s.predictionActive = attachment != null
                && attachment.PredictionActive;
            s.handoffActive = attachment != null
                && !attachment.Stopped
                && attachment.HandoffActive;
            s.pendingTerminal = attachment != null
                && !attachment.Stopped
                && attachment.PendingTerminal;
            s.ignoredBody = ignoredBody && ignoredMotor
                && Array.IndexOf(ignoredMotor.ignoredRigidbodies
                    ?? new Rigidbody[0], ignoredBody) >= 0;
            s.beginTime = beginTime;
            if (attachment != null)
            {
                s.NativePosition = attachment.NativePosition;
                s.PredictedPosition = attachment.PredictedPosition;
                s.handoffActive = attachment.HandoffActive;
                s.pendingTerminal = attachment.PendingTerminal;
                s.handoffStartTime = attachment.HandoffStartTime;
                s.handoffDuration = 0.2f;
                s.handoffAge = attachment.HandoffAge;
                s.handoffResidual = attachment.HandoffResidual;
                s.handoffFinalResidual = attachment.HandoffFinalResidual;
            }
            return s;
        }

        /// <summary>
        /// Saves a diagnostic with the reason before stopping the attachment and undoing the
        /// collision ignore, so the snapshot shows the state being cleared.
        /// </summary>
        private void ClearLocal(string reason)
        {
            last = Diagnostic(); last.reason = reason;
            if (attachment != null)
            { attachment.Stop(); attachment = null; }
            RestoreIgnore();
        }
        /// <summary>
        /// Marks the pairing terminal. An impact with a running attachment starts its handoff and
        /// keeps the attachment; any other end clears it.
        /// </summary>
        private void Complete(
            TiamatPairEndKind kind, string reason)
        {
            active = false; terminal = true;
            endKind = kind; last.reason = reason;
            RestoreIgnore();
            if (kind == TiamatPairEndKind.Impact
                && attachment != null && !attachment.Stopped)
            {
                attachment.BeginHandoff();
                return;
            }
            ClearLocal(reason);
        }
        /// <summary>
        /// Records the local abort so a later replicated release stays an abort. On the server, the
        /// change is also sent to clients.
        /// </summary>
        private void EndLocal(string reason)
        {
            locallyAborted = true;
            Complete(TiamatPairEndKind.Abort, reason);
            if (NetworkServer.active) SetDirtyBit(1U);
        }
        internal void ReplicaInvalidated(string reason)
            => EndLocal(reason);
        /// <summary>
        /// Any teleport of the owner ends the pairing.
        /// </summary>
        public void OnTeleport(Vector3 displacement,
            Vector3 destination)
        {
            EndLocal("native owner teleport");
        }
        /// <summary>
        /// Disabling ends the pairing as an abort, while destruction only clears local effects.
        /// </summary>
        private void OnDisable() => EndLocal("disabled");
        private void OnDestroy() => ClearLocal("destroyed");
    }

    /// <summary>
    /// Places a grabbed victim's core relative to the owner's feet, using offsets given as
    /// (sideways, up, forward).
    /// </summary>
    internal static class TiamatGrabTrajectory
    {
        /// <summary>
        /// Descend holds the raised point. Slam moves toward the low point by progress squared, and
        /// Hold rises from the rest point to the raised point along SmoothStep. Every other phase
        /// sits at the rest point. Example: Slam at progress 0.5 moves a quarter of the way, so y =
        /// 2.15 - 0.25 × 1.2 = 1.85.
        /// </summary>
        internal static Vector3 Local(TiamatGrabPhase phase, float progress)
        {
            if (phase == TiamatGrabPhase.Descend)
                return new Vector3(0.27f, 2.15f, 0.42f);
            if (phase == TiamatGrabPhase.Slam)
                return Vector3.Lerp(
                    new Vector3(0.27f, 2.15f, 0.42f),
                    new Vector3(0.25f, 0.95f, 0.68f),
                    progress * progress);
            if (phase == TiamatGrabPhase.Hold)
                return Vector3.Lerp(
                    new Vector3(0.35f, 1.9f, 0.48f),
                    new Vector3(0.27f, 2.15f, 0.42f),
                    Mathf.SmoothStep(0f, 1f, progress));
            return new Vector3(0.35f, 1.9f, 0.48f);
        }
        /// <summary>
        /// Gives the fraction x - sin(2πx)/2π of the distance covered. At progress 0.25 that is
        /// about 0.091, and at 0.5 it is exactly 0.5.
        /// </summary>
        internal static float RushDistance(float progress)
        {
            float x = Mathf.Clamp01(progress);
            // Zero-time, zero-speed endpoints; no overshoot or final yank.
            return x - Mathf.Sin(x * Mathf.PI * 2f) / (2f * Mathf.PI);
        }
        /// <summary>
        /// Turns the local offset into world space with up × forward as the sideways axis, so x
        /// moves sideways, y up and z along forward.
        /// </summary>
        internal static Vector3 Core(Vector3 ownerFoot, Vector3 forward,
            TiamatGrabPhase phase, float progress)
        {
            var d = Local(phase, progress);
            return ownerFoot + Vector3.Cross(Vector3.up, forward) * d.x
                + Vector3.up * d.y + forward * d.z;
        }
    }
}
