/*
 * Tracks each character body's server-started melee casts and runs a cast's two hit windows only
 * when a receipt arrives in time. Server code calls NextToken and Begin to open a cast with a
 * strike callback, and End to close it. Owning clients call Window, which accepts directly on a
 * host or sends a Receipt that Receive checks for connection ownership before Accept. TryAccept
 * enforces window order, one hit per window, elapsed-time bounds and stage/run identity, while
 * Prune drops stale casts. ValidateProtocol runs these rules against real damage events.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix {
    // Server-side melee cast ledger. Owning clients send small receipts that
    // authenticate a reached melee window before the server performs its damage.
    public sealed class MeltatixMeleeWindows : MonoBehaviour {
        /// <summary>
        /// Message id shared by the client send in Window and the server handler registration, so
        /// both sides must agree on it.
        /// </summary>
        private const short MessageId = 27875; // Pantheon MeltatixMeleeWindow
        /// <summary>
        /// Most casts held per body; Begin evicts the oldest when a new one would exceed this.
        /// </summary>
        private const int Capacity = 32;
        /// <summary>
        /// Extra seconds a cast stays in the ledger after its duration, or after End, so receipts
        /// arriving slightly late still find it.
        /// </summary>
        private const float Retention = .5f;
        /// <summary>
        /// Logging through Log is enabled only when this switch appears on the process command
        /// line.
        /// </summary>
        private static readonly bool Trace = Array.IndexOf(Environment.GetCommandLineArgs(),
            "--pantheon-net-release075-edges") >= 0;
        private static bool installed, registered;
        /// <summary>
        /// Counts receipts whose sender did not own the named body; ValidateProtocol reads it to
        /// confirm a foreign connection was refused.
        /// </summary>
        internal static uint UnauthorizedReceipts;

        /// <summary>
        /// Wire form of a client's claim that a given cast token reached window Index after Elapsed
        /// seconds; field order must match between Serialize and Deserialize.
        /// </summary>
        private sealed class Receipt : MessageBase {
            internal NetworkInstanceId Body;
            internal uint Token;
            internal byte Index;
            internal float Elapsed;

            public override void Serialize(NetworkWriter writer) {
                writer.Write(Body); writer.Write(Token); writer.Write(Index); writer.Write(Elapsed);
            }
            public override void Deserialize(NetworkReader reader) {
                Body = reader.ReadNetworkId(); Token = reader.ReadUInt32(); Index = reader.ReadByte(); Elapsed = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Server-side record of one cast: Mask holds bit 1 for window 0 and bit 2 for window 1,
        /// and Strike deals the actual damage for a window.
        /// </summary>
        private sealed class Cast {
            internal uint Token;
            internal float Duration, Expires;
            internal int Mask;
            internal bool Closed;
            internal Stage Stage;
            internal Run Run;
            internal Action<int> Strike;
        }

        private readonly List<Cast> casts = new List<Cast>(Capacity);
        private CharacterBody body;
        /// <summary>
        /// sequence feeds NextToken; lastToken is the newest token Begin accepted, with zero
        /// meaning none yet.
        /// </summary>
        private uint sequence, lastToken;
        public uint AcceptedWindows { get; private set; }
        public uint RejectedWindows { get; private set; }
        public uint EndedCasts { get; private set; }
        private void Awake() { body = GetComponent<CharacterBody>(); }
        internal static void Install() {
            if (installed) return;
            installed = true;
            NetworkManagerSystem.onStartServerGlobal += Register;
            NetworkManagerSystem.onStopServerGlobal += Unregister;
            if (NetworkServer.active) Register();
        }
        internal static void Dispose() {
            if (!installed) return;
            installed = false;
            NetworkManagerSystem.onStartServerGlobal -= Register;
            NetworkManagerSystem.onStopServerGlobal -= Unregister;
            if (registered) Unregister();
            // Clearing every instance drops pending strike callbacks so no cast can be redeemed
            // after disposal.
            foreach (MeltatixMeleeWindows unit in UnityEngine.Object.FindObjectsOfType<MeltatixMeleeWindows>()) unit.casts.Clear();
        }
        /// <summary>
        /// One stored delegate is used for registering, for the collision check and for
        /// unregistering.
        /// </summary>
        private static readonly NetworkMessageDelegate Handler = Receive;

        private static void Register() {
            NetworkMessageDelegate existing;
            // Throws if some other handler already holds this id rather than silently replacing
            // it.
            if (NetworkServer.handlers.TryGetValue(MessageId, out existing) && existing != Handler)
                throw new InvalidOperationException("Pantheon Meltatix melee receipt network message collision: " + MessageId);
            NetworkServer.RegisterHandler(MessageId, Handler); registered = true;
        }
        private static void Unregister() {
            NetworkMessageDelegate existing;
            // Only removes the handler when it is this one, leaving another owner's registration
            // alone.
            if (NetworkServer.handlers.TryGetValue(MessageId, out existing) && existing == Handler) NetworkServer.UnregisterHandler(MessageId);
            registered = false;
        }
        private static MeltatixMeleeWindows Get(CharacterBody owner) {
            // Creates the component on first use, so Begin and NextToken work on bodies that never
            // had it.
            return owner.GetComponent<MeltatixMeleeWindows>() ?? owner.gameObject.AddComponent<MeltatixMeleeWindows>();
        }
        internal static uint NextToken(CharacterBody owner) {
            MeltatixMeleeWindows unit = Get(owner);
            // Skips zero on wraparound because Begin rejects a zero token and lastToken uses zero
            // as "none".
            if (++unit.sequence == 0) ++unit.sequence;
            return unit.sequence;
        }
        internal static void Begin(CharacterBody owner, uint token, float duration, Action<int> strike) {
            if (!NetworkServer.active || !Alive(owner) || token == 0 || !Finite(duration) || duration <= 0f || strike == null) return;
            MeltatixMeleeWindows unit = Get(owner); unit.Prune();
            // Wrap-safe freshness test: the difference cast to int must be positive. With
            // lastToken 5, tokens 5 and 4 give 0 and -1 and are dropped; with lastToken
            // uint.MaxValue, token 1 gives 2 and is accepted.
            if (unit.lastToken != 0 && unchecked((int)(token - unit.lastToken)) <= 0) return;
            unit.lastToken = token;
            // List order is insertion order, so index 0 is the oldest cast.
            if (unit.casts.Count == Capacity) unit.casts.RemoveAt(0);
            // Capturing the current Stage and Run lets TryAccept and Prune reject a cast once the
            // stage or run changes.
            unit.casts.Add(new Cast { Token = token, Duration = duration, Expires = Time.time + duration + Retention, Stage = Stage.instance, Run = Run.instance, Strike = strike });
            unit.Log("begin token=" + token + " duration=" + duration);
        }
        // Only authority-capable client bodies call this. The receipt never
        // aims damage and cannot ask the unauthorized body to do work.
        internal static void Window(CharacterBody owner, uint token, int index, float elapsed) {
            // Only windows 0 and 1 exist; bodies without effective authority never report.
            if (!Alive(owner) || !Util.HasEffectiveAuthority(owner.gameObject) || index < 0 || index > 1) return;
            // On a host the server is local, so the window is checked in place instead of sent.
            if (NetworkServer.active) { Get(owner).Accept(token, index, elapsed); return; }
            NetworkIdentity identity = owner.GetComponent<NetworkIdentity>();
            NetworkConnection connection = ClientScene.readyConnection;
            if (!identity || connection == null) return;
            NetworkStateMachine machine = owner.GetComponent<NetworkStateMachine>();
            // Throws instead of sending if the body's state machine is not on the default reliable
            // channel the receipt uses.
            if (!machine || machine.GetNetworkChannel() != QosChannelIndex.defaultReliable.intVal) throw new InvalidOperationException("Meltatix native state/receipt channel contract changed");
            connection.SendByChannel(MessageId, new Receipt { Body = identity.netId, Token = token,
                Index = (byte)index, Elapsed = elapsed }, QosChannelIndex.defaultReliable.intVal);
        }
        internal static void End(CharacterBody owner, uint token) {
            if (!NetworkServer.active || !owner) return;
            MeltatixMeleeWindows unit = owner.GetComponent<MeltatixMeleeWindows>(); if (!unit) return;
            // Marks only the first cast with this token; an unknown token does nothing.
            foreach (Cast cast in unit.casts) if (cast.Token == token) {
                // Closed casts are timed on unscaled time from here, matching the clock Prune uses
                // for them.
                cast.Closed = true; cast.Expires = Time.unscaledTime + Retention;
                ++unit.EndedCasts;
                unit.Log("exit token=" + token + " acceptedMask=" + cast.Mask);
                return;
            }
        }
        // Untrusted client entry point. Identity, connection, token freshness,
        // window, cast index, finiteness, ownership, and duplicate state all gate.
        private static void Receive(NetworkMessage message) {
            if (!NetworkServer.active || message == null || message.conn == null) return;
            Receipt packet;
            // A malformed payload is dropped without counting as unauthorized.
            try { packet = message.ReadMessage<Receipt>(); } catch (Exception) { return; }
            GameObject local = NetworkServer.FindLocalObject(packet.Body);
            NetworkIdentity owning = local ? local.GetComponent<NetworkIdentity>() : null;
            // The sender must both be the object's authority owner and list the netId among its
            // owned objects; otherwise only the counter moves.
            if (!owning || owning.clientAuthorityOwner != message.conn || !message.conn.clientOwnedObjects.Contains(packet.Body)) {
                ++UnauthorizedReceipts;
                return;
            }
            CharacterBody characterBody = local.GetComponent<CharacterBody>();
            MeltatixMeleeWindows unit = characterBody ? characterBody.GetComponent<MeltatixMeleeWindows>() : null;
            // Unlike Get, this never adds the component, so a body that never began a cast ignores
            // receipts.
            if (unit) unit.Accept(packet.Token, packet.Index, packet.Elapsed);
        }
        private bool Accept(uint token, int index, float elapsed) {
            bool accepted = TryAccept(token, index, elapsed);
            // Every receipt that reaches here counts exactly once, as accepted or rejected.
            if (accepted) ++AcceptedWindows; else ++RejectedWindows;
            Log((accepted ? "accepted" : "rejected") + " token=" + token + " index=" + index + " elapsed=" + elapsed);
            return accepted;
        }
        private bool TryAccept(uint token, int index, float elapsed) {
            Prune();
            if (!NetworkServer.active || !Alive(body) || index < 0 || index > 1 || !Finite(elapsed)) return false;
            Cast cast = casts.Find(c => c.Token == token);
            if (cast == null || cast.Closed || cast.Stage != Stage.instance || cast.Run != Run.instance) return false;
            int bit = 1 << index;
            // Each window pays at most once, and window 1 needs window 0 already paid.
            if ((cast.Mask & bit) != 0 || (index == 1 && (cast.Mask & 1) == 0)) return false;
            float guaranteed = index == 0 ? .20f : .46f;
            // With Duration 1, window 0 needs elapsed of at least .1999 and window 1 at least
            // .4599; both must be at most 1 plus one fixed step plus .005, so 10 fails.
            if (elapsed + .0001f < cast.Duration * guaranteed || elapsed > cast.Duration + Time.fixedDeltaTime + .005f) return false;
            // The bit is set before Strike runs, so a repeat receipt during the strike is seen as
            // a duplicate.
            cast.Mask |= bit;
            cast.Strike(index);
            return true;
        }
        private void Prune() {
            // Walks backwards so RemoveAt does not shift unvisited entries.
            for (int i = casts.Count - 1; i >= 0; --i) {
                // A dead body empties the ledger; open casts expire on scaled time, closed ones on
                // the unscaled time End set.
                if (!Alive(body) || casts[i].Stage != Stage.instance || casts[i].Run != Run.instance ||
                    (casts[i].Closed ? Time.unscaledTime : Time.time) > casts[i].Expires) casts.RemoveAt(i);
            }
        }
        private void Log(string text) { if (Trace && Plugin.Log != null) Plugin.Log.LogInfo("[Meltatix melee] frame=" + Time.frameCount + " " + text); }

        internal static void ValidateProtocol(CharacterBody owner, CharacterBody enemy, Action<bool, string> check) {
            if (!NetworkServer.active || !Alive(owner) || !Alive(enemy)) { check(false, "075 melee protocol fixtures require native living bodies"); return; }
            MeltatixMeleeWindows unit = Get(owner); int damageEvents = 0;
            // Counts only positive damage from owner to enemy, so each check can compare how many
            // strikes really landed.
            Action<DamageReport> count = report => { if (report.attackerBody == owner && report.victimBody == enemy && report.damageDealt > 0) ++damageEvents; };
            GlobalEventManager.onServerDamageDealt += count;
            Action<int> fixtureDamage = _ => AlternativeCombat.Hit(owner, enemy, owner.gameObject, 1f, .70f, enemy.corePosition, Vector3.zero, false);
            try {
                uint first = NextToken(owner); Begin(owner, first, 1f, fixtureDamage);
                NetworkIdentity identity = owner.GetComponent<NetworkIdentity>();
                NetworkWriter writer = new NetworkWriter(); new Receipt { Body = identity.netId, Token = first, Index = 0, Elapsed = .20f }.Serialize(writer);
                uint before = UnauthorizedReceipts;
                // A fresh connection owns nothing, so this receipt must be refused and bump
                // UnauthorizedReceipts.
                Receive(new NetworkMessage { conn = new NetworkConnection(), reader = new NetworkReader(writer.ToArray()) });
                check(UnauthorizedReceipts == before + 1u && damageEvents == 0, "075 unauthorized connection cannot redeem a real owner's melee window");
                check(!unit.Accept(first, 0, .10f) && damageEvents == 0, "075 early owner melee window cannot deal damage");
                check(unit.Accept(first, 0, .20f) && damageEvents == 1, "075 reached melee window produces one actual native damage report");
                check(!unit.Accept(first, 0, .20f) && damageEvents == 1, "075 duplicate melee receipt cannot repeat native damage");
                End(owner, first);
                // After End the cast is closed, so even a correctly timed window 1 is refused.
                check(!unit.Accept(first, 1, .46f) && damageEvents == 1, "075 interruption after first window rejects a fresh future-window receipt");
                uint second = NextToken(owner); Begin(owner, second, 1f, fixtureDamage);
                // Once Begin accepts a newer token, the old cast remains closed and cannot be
                // reused.
                check(!unit.Accept(first, 1, .46f) && damageEvents == 1, "075 later cast cannot redeem an old interrupted window");
                check(!unit.Accept(second, 1, .46f) && damageEvents == 1, "075 out-of-order second window is rejected");
                check(unit.Accept(second, 0, .20f) && unit.Accept(second, 1, .46f) && damageEvents == 3,
                    "075 zero-FixedUpdate batched first/second receipts produce exactly two native hits");
                End(owner, second); Cast retained = unit.casts.Find(cast => cast.Token == second);
                // Backdating the expiry makes the next Prune inside TryAccept remove the cast.
                if (retained != null) retained.Expires = Time.unscaledTime - 1f;
                check(!unit.Accept(second, 0, .20f) && damageEvents == 3, "075 expired melee ledger rejects stale receipts");
                uint third = NextToken(owner); Begin(owner, third, 1f, fixtureDamage);
                // NaN, infinity, index 2 and an elapsed far past the duration must all fail
                // without damage.
                check(!unit.Accept(third, 0, float.NaN) && !unit.Accept(third, 0, float.PositiveInfinity) &&
                    !unit.Accept(third, 2, 1f) && !unit.Accept(third, 0, 10f) && damageEvents == 3,
                    "075 malformed/out-of-range melee receipts cannot create damage");
                End(owner, third);
            } finally { GlobalEventManager.onServerDamageDealt -= count; }
        }
        /// <summary>
        /// Pruning runs only where the server holds the ledger.
        /// </summary>
        private void FixedUpdate() { if (NetworkServer.active) Prune(); }
        /// <summary>
        /// Releases the strike callbacks when the body's object is destroyed.
        /// </summary>
        private void OnDestroy() { casts.Clear(); }
        private static bool Alive(CharacterBody owner) { return owner && owner.healthComponent && owner.healthComponent.alive; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
