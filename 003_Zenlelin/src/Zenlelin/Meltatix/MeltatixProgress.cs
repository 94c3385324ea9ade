/*
 * Copies combat progress to every client. On the server, FixedUpdate samples counters from the
 * sibling ShieldController and LegionStatus every quarter second. It also reads the riposte time
 * left from CharacterBody's private timed-buff list. Hand-written serialization replicates the
 * whole set. Timers travel as seconds remaining and are re-based on the receiver's clock in
 * receivedAt, so RiposteRemaining and ShowBypass keep counting down between updates. DirectHits,
 * ProjectileHits and Kills are serialized here but are written from outside this class.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Toolbot;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Achievements;
using RoR2.Audio;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Zenlelin.Meltatix;

public sealed class MeltatixProgress : NetworkBehaviour
{
    /// <summary>
    /// The private timedBuffs list is read through reflection. If the field is not found, the
    /// lookup yields null and the riposte time stays at 0.
    /// </summary>
    static readonly FieldInfo TimedBuffs = typeof(CharacterBody).GetField("timedBuffs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    public uint DirectHits;
    public uint ProjectileHits;
    public uint Kills;

    float riposteSeconds;
    float receivedAt;
    float bypassSeconds;
    ShieldController shield;
    LegionStatus legion;
    float timer;
    float fullFormation;
    uint formationGeneration;
    uint previousBlocks;

    public uint Blocks { get; private set; }
    public uint PerfectBlocks { get; private set; }
    public uint ChargeHits { get; private set; }
    public uint FocusOrders { get; private set; }
    public uint LegionBlocks { get; private set; }
    public float FullFormationSeconds { get; private set; }
    /// <summary>
    /// Example: a snapshot of 4 s received 1.5 s ago gives 2.5 s. Once the snapshot runs out, the
    /// result is clamped at 0.
    /// </summary>
    public float RiposteRemaining => Mathf.Max(0, riposteSeconds - (Time.time - receivedAt));
    public ShieldBypassReason BypassReason { get; private set; }
    public bool ShowBypass => bypassSeconds - (Time.time - receivedAt) > 0;

    void Awake()
    {
        shield = GetComponent<ShieldController>();
        legion = GetComponent<LegionStatus>();
    }

    void FixedUpdate()
    {
        if (!NetworkServer.active || !shield || !legion) return;

        timer += Time.fixedDeltaTime;
        // Fixed steps accumulate until a quarter second has passed. The full accumulated span is
        // kept in elapsed, so the formation timer does not lose the overshoot.
        if (timer < .25f) return;
        float elapsed = timer;
        timer = 0;

        Blocks = (uint)shield.BlockedHitCount;
        PerfectBlocks = (uint)shield.PerfectGuardCount;
        ChargeHits = (uint)shield.ChargeHitCount;

        float remaining = 0;
        CharacterBody body = GetComponent<CharacterBody>();
        // When more than one riposte entry is present, the longest remaining timer wins.
        if (body && TimedBuffs != null)
            foreach (CharacterBody.TimedBuff buff in (System.Collections.Generic.List<CharacterBody.TimedBuff>)TimedBuffs.GetValue(body))
                if (buff.buffIndex == CombatContent.RiposteBuff.buffIndex)
                    remaining = Mathf.Max(remaining, buff.timer);
        riposteSeconds = remaining;
        receivedAt = Time.time;
        // Gives a 1.5 s display window after the last bypass, measured on fixedTime because
        // ShieldController stamps LastBypassAt with Time.fixedTime. The initial negative-infinity
        // stamp clamps to 0.
        bypassSeconds = Mathf.Max(0, 1.5f - (Time.fixedTime - shield.LastBypassAt));
        BypassReason = shield.LastBypassReason;

        // Blocks are added only while at least one soldier is active. previousBlocks always
        // advances, so blocks made without a legion are never counted later.
        if (legion.ActiveCount > 0 && Blocks > previousBlocks)
            LegionBlocks += Blocks - previousBlocks;
        previousBlocks = Blocks;

        FocusOrders = legion.FocusCommands;
        // A new legion generation starts the current full-formation streak from zero.
        if (formationGeneration != legion.Generation)
        {
            fullFormation = 0;
            formationGeneration = legion.Generation;
        }
        // The streak grows only while all ten soldiers are up. Example: full for two ticks gives
        // 0.5 s, and FullFormationSeconds keeps the best streak ever reached.
        fullFormation = legion.ActiveCount == 10
            ? fullFormation + elapsed : 0;
        FullFormationSeconds = Mathf.Max(FullFormationSeconds, fullFormation);

        // Marking the object dirty every tick makes OnSerialize report a change on each send.
        SetDirtyBit(1);
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // Every pass writes the full payload because OnDeserialize always reads it; the return
        // value reports whether FixedUpdate marked the object dirty or a full initial state is
        // requested.
        bool changed = initialState || syncVarDirtyBits != 0;
        writer.Write(DirectHits);
        writer.Write(ProjectileHits);
        writer.Write(Kills);
        writer.Write(Blocks);
        writer.Write(PerfectBlocks);
        writer.Write(ChargeHits);
        writer.Write(FocusOrders);
        writer.Write(LegionBlocks);
        writer.Write(FullFormationSeconds);
        writer.Write(RiposteRemaining);
        writer.Write((byte)BypassReason);
        // Sends the bypass time remaining rather than an absolute timestamp, because server and
        // client clocks differ.
        writer.Write(Mathf.Max(0, bypassSeconds - (Time.time - receivedAt)));
        return changed;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        DirectHits = reader.ReadUInt32();
        ProjectileHits = reader.ReadUInt32();
        Kills = reader.ReadUInt32();
        Blocks = reader.ReadUInt32();
        PerfectBlocks = reader.ReadUInt32();
        ChargeHits = reader.ReadUInt32();
        FocusOrders = reader.ReadUInt32();
        LegionBlocks = reader.ReadUInt32();
        FullFormationSeconds = reader.ReadSingle();
        // The server wrote the riposte time already reduced to what remains. Pairing it with the
        // local receivedAt below restarts the countdown on this machine.
        riposteSeconds = reader.ReadSingle();
        BypassReason = (ShieldBypassReason)reader.ReadByte();
        bypassSeconds = reader.ReadSingle();
        receivedAt = Time.time;
    }

    /// <summary>
    /// Matches the quarter-second sampling in FixedUpdate.
    /// </summary>
    public override float GetNetworkSendInterval() => .25f;
}
