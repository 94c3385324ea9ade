/*
 * Mirrors a player's server-side run progress record into nine networked counters that clients can
 * read. The skill hooks forward each event to the record and then call RefreshSnapshot, which
 * copies the record into the properties, marks the component dirty when anything differs and calls
 * Progression.Notify when the completion mask changes. On the server, FixedUpdate also polls every
 * 0.2 seconds of fixed time to reset the life on death, drop a stale primary target and try
 * teleporter completion. Clients only ever receive the values through OnDeserialize.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius
{
    public sealed class AsteriusProgress : NetworkBehaviour
    {
        /// <summary>
        /// Cached in Awake and fetched again by ServerRecord if the reference has been lost.
        /// </summary>
        CharacterBody body;
        /// <summary>
        /// Fixed-time stamp before which FixedUpdate skips its server poll.
        /// </summary>
        float nextSync;

        /// <summary>
        /// Bitmask copied from record.Completed on the server; clients keep only its low eight
        /// bits.
        /// </summary>
        public uint CompletedMask { get; private set; }

        public uint ConsecutiveHits { get; private set; }

        public uint BestConsecutiveHits { get; private set; }

        public uint SuccessfulPulls { get; private set; }

        public uint SuccessfulRushes { get; private set; }

        public uint LargestSwing { get; private set; }

        public uint LargestSlam { get; private set; }

        public uint LargestRush { get; private set; }

        public uint BestFurnaceKills { get; private set; }

        /// <summary>
        /// Null on clients, or when there is no body or no record for its master; each successful
        /// read calls BindLife so the record is tied to the current body.
        /// </summary>
        internal AsteriusRunProgress ServerRecord
        {
            get
            {
                if (!NetworkServer.active)
                    return null;
                if (!body)
                    body = GetComponent<CharacterBody>();
                AsteriusRunProgress record = body ? Progression.Record(body.master) : null;
                if (record != null)
                    record.BindLife(body);
                return record;
            }
        }

        void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Uses the FuryController's consecutive hit count when one is attached and 0 otherwise.
        /// </summary>
        public void PrimaryStrike(HealthComponent focus, int uniqueVictims, bool defaultPrimary)
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            FuryController fury = GetComponent<FuryController>();
            record.Primary(focus, uniqueVictims, defaultPrimary, Time.fixedTime, fury ? fury.ConsecutiveHits : 0);
            RefreshSnapshot();
        }

        public void SentenceSlam(int uniqueVictims, bool successfulPull)
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            record.Slam(uniqueVictims, successfulPull);
            RefreshSnapshot();
        }

        public void BullRushCompleted(int uniqueVictims)
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            record.Rush(uniqueVictims);
            RefreshSnapshot();
        }

        public void BeginFurnace(uint castId)
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            record.BeginAura(body, castId, Time.fixedTime);
            RefreshSnapshot();
        }

        public void FurnaceKill(uint castId, HealthComponent victim)
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            record.AuraKill(body, castId, victim, Time.fixedTime);
            RefreshSnapshot();
        }

        /// <summary>
        /// Throttled to one pass per 0.2 s: a pass at fixed time 10.0 sets nextSync to 10.2, so
        /// frames before then return early.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || Time.fixedTime < nextSync)
                return;
            nextSync = Time.fixedTime + 0.2f;
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            // A missing or dead health component resets the life-scoped part of the record.
            if (!body.healthComponent || !body.healthComponent.alive)
                record.ResetLife();
            FuryController fury = GetComponent<FuryController>();
            // The chain lapses after 4 s without a primary hit unless fury is active: a last hit
            // at 3.0 and a time of 7.1 gives 4.1 > 4, so the target and hit count are cleared.
            if (record.PrimaryTarget && Time.fixedTime - record.LastPrimaryAt > 4f && (!fury || !fury.Active))
            {
                record.PrimaryTarget = null;
                record.ConsecutiveHits = 0;
            }
            Progression.TryCompleteTeleporter(record, body, TeleporterInteraction.instance);
            RefreshSnapshot();
        }

        /// <summary>
        /// Snapshots every old value first so one comparison can tell whether any synced field
        /// moved; only then is dirty bit 1 set, which queues OnSerialize.
        /// </summary>
        internal void RefreshSnapshot()
        {
            AsteriusRunProgress record = ServerRecord;
            if (record == null)
                return;
            uint oldMask = CompletedMask;
            uint oldHits = ConsecutiveHits;
            uint oldBest = BestConsecutiveHits;
            uint oldPulls = SuccessfulPulls;
            uint oldRushes = SuccessfulRushes;
            uint oldSwing = LargestSwing;
            uint oldSlam = LargestSlam;
            uint oldRush = LargestRush;
            uint oldAura = BestFurnaceKills;
            CompletedMask = (uint)record.Completed;
            ConsecutiveHits = record.ConsecutiveHits;
            BestConsecutiveHits = record.BestConsecutiveHits;
            SuccessfulPulls = record.SuccessfulPulls;
            SuccessfulRushes = record.SuccessfulRushes;
            LargestSwing = record.LargestSwing;
            LargestSlam = record.LargestSlam;
            LargestRush = record.LargestRush;
            BestFurnaceKills = record.BestFurnaceKills;
            if (oldMask != CompletedMask || oldHits != ConsecutiveHits || oldBest != BestConsecutiveHits ||
                oldPulls != SuccessfulPulls || oldRushes != SuccessfulRushes || oldSwing != LargestSwing ||
                oldSlam != LargestSlam || oldRush != LargestRush || oldAura != BestFurnaceKills)
                SetDirtyBit(1);
            // Counter changes alone do not notify; only a new completion bit reaches
            // Progression.Notify.
            if (oldMask != CompletedMask)
                Progression.Notify(body.master);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Every pass writes the full payload because OnDeserialize always reads it; the return
            // value reports whether anything changed. The write order below must match
            // OnDeserialize exactly.
            bool changed = initialState || syncVarDirtyBits != 0;
            writer.Write(CompletedMask);
            writer.Write(ConsecutiveHits);
            writer.Write(BestConsecutiveHits);
            writer.Write(SuccessfulPulls);
            writer.Write(SuccessfulRushes);
            writer.Write(LargestSwing);
            writer.Write(LargestSlam);
            writer.Write(LargestRush);
            writer.Write(BestFurnaceKills);
            return changed;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // The mask is cut to its low eight bits on arrival, whatever the server wrote.
            CompletedMask = reader.ReadUInt32() & 0xFF;
            ConsecutiveHits = reader.ReadUInt32();
            BestConsecutiveHits = reader.ReadUInt32();
            SuccessfulPulls = reader.ReadUInt32();
            SuccessfulRushes = reader.ReadUInt32();
            LargestSwing = reader.ReadUInt32();
            LargestSlam = reader.ReadUInt32();
            LargestRush = reader.ReadUInt32();
            BestFurnaceKills = reader.ReadUInt32();
        }

        /// <summary>
        /// Lets the networking layer send changes up to every 0.1 s, twice as often as the 0.2 s
        /// server poll.
        /// </summary>
        public override float GetNetworkSendInterval() => 0.1f;
    }
}
