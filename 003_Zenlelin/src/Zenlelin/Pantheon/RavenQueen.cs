/*
 * On the server, Raven Queen's eligible hits on ordinary enemies stack per-attacker marks on the
 * victim, and a throttled roll may then kill the victim outright and spawn a networked effect.
 * RavenExecution sits on the attacker and holds the roll timer, counters and a flag against nested
 * execution. RavenExecutionMarks sits on the victim, holds stacks per attacker with a six-second
 * expiry, prunes them each fixed step and mirrors the highest stack as the Mark buff.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon;

internal sealed class RavenExecution : MonoBehaviour
{
    internal const int StackCap = 10;
    internal const float Lifetime = 6f;
    internal const float RollInterval = 0.15f;
    internal const string EffectAddress = "RoR2/DLC1/CritGlassesVoid/CritGlassesVoidExecuteEffect.prefab";
    internal static BuffDef Mark;
    float nextRoll;
    bool executing;
    internal int Rolls, Executions;
    internal static void Build()
    {
        Mark = ScriptableObject.CreateInstance<BuffDef>();
        Mark.name = "ZenlelinPantheonExecutionMark";
        Mark.canStack = true;
        Mark.isDebuff = true;
        Mark.buffColor = new Color(.65f, .25f, .95f);
        Mark.iconSprite = Icons.Load("raven-queen-passive");
        ContentAddition.AddBuffDef(Mark);
    }
    /// <summary>
    /// Percent chance for Util.CheckRoll: 1 plus 0.15 per level above 1 plus 0.5 per stack (stacks
    /// clamped to 0..10), capped at 10, then scaled by proc coefficient. Level 5, 3 stacks, proc 1
    /// gives 1 + 0.6 + 1.5 = 3.1; level 31 with 10 stacks reaches 10.5 and is capped to 10.
    /// </summary>
    internal static float Chance(float level, int stacks, float proc) => Mathf.Min(10f, 1f
         + RollInterval * Mathf.Max(0f, level - 1f)
         + .5f * Mathf.Clamp(stacks, 0, StackCap)) * Mathf.Clamp01(proc);

    /// <summary>
    /// Excludes bosses, champions, player-controlled or player-team bodies, execute-immune or
    /// invincible targets, damage-over-time ticks, and hits whose attacker or inflictor is not the
    /// owner itself.
    /// </summary>
    internal static bool Eligible(CharacterBody owner, HealthComponent victim, DamageInfo hit)
    {
        var controller = owner ? owner.GetComponent<PantheonCombatController>() : null;
        var target = victim ? victim.body : null;
        return NetworkServer.active && controller && controller.Hero == HeroId.RavenQueen
            && Combat.Enemy(owner, victim) && target && !target.isBoss && !target.isChampion
            && !target.isPlayerControlled && target.teamComponent.teamIndex != TeamIndex.Player
            && !victim.godMode && (target.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) == 0
            && !target.HasBuff(RoR2Content.Buffs.Immune) && !target.HasBuff(RoR2Content.Buffs.HiddenInvincibility)
            && hit != null && !hit.rejected && hit.damage > 0f && hit.procCoefficient > 0f
            && hit.dotIndex == DotController.DotIndex.None
            && hit.attacker == owner.gameObject && hit.inflictor == owner.gameObject;
    }
    // Every eligible hit adds a mark; an execution roll happens at most once per RollInterval.
    internal static bool TryExecute(CharacterBody owner, HealthComponent victim, DamageInfo hit)
    {
        if (!Eligible(owner, victim, hit)) return false;
        var tracker = owner.GetComponent<RavenExecution>();
        if (!tracker) tracker = owner.gameObject.AddComponent<RavenExecution>();
        // Refuses a nested call made while this owner's Suicide call below is still running.
        if (tracker.executing) return false;
        var marks = victim.GetComponent<RavenExecutionMarks>();
        if (!marks) marks = victim.gameObject.AddComponent<RavenExecutionMarks>();
        int stacks = marks.Add(owner, Time.fixedTime);
        // Zero stacks means the mark was not recorded (not server, or the victim already tracks 16
        // other attackers); the mark still lands even when the roll is on cooldown.
        if (stacks == 0 || Time.fixedTime < tracker.nextRoll) return false;
        tracker.nextRoll = Time.fixedTime + RollInterval;
        tracker.Rolls++;
        if (!Util.CheckRoll(Chance(owner.level, stacks, hit.procCoefficient))) return false;
        tracker.executing = true;
        try
        {
            // Position and radius are read before the kill so the effect uses the victim's
            // placement at the moment of death.
            var position = victim.body.corePosition;
            float radius = victim.body.radius;
            victim.Suicide(owner.gameObject, owner.gameObject, default);
            // Only a victim that actually died counts as an execution.
            if (victim.alive) return false;
            tracker.Executions++;
            // Spawn through EffectManager so the effect is transmitted to clients.
            try
            {
                var prefab = Content.Load<GameObject>(EffectAddress);
                // Effect scale follows the victim's radius, clamped to 1..3.
                if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = position, scale = Mathf.Clamp(radius, 1f, 3f) }, true);
            }
            catch (System.Exception exception) { Plugin.Log?.LogWarning("Raven execution effect unavailable: " + exception.Message); }
            return true;
        }
        finally { tracker.executing = false; }
    }
}

internal sealed class RavenExecutionMarks : MonoBehaviour
{
    struct Entry { internal int Count; internal float Until; }
    readonly Dictionary<CharacterBody, Entry> entries = new();
    readonly List<CharacterBody> expired = new();
    CharacterBody body;
    void Awake() => body = GetComponent<CharacterBody>();
    internal int Add(CharacterBody owner, float now)
    {
        if (!NetworkServer.active) return 0;
        Prune(now);
        // A new attacker is refused once 16 are tracked; a new entry starts from a default Count
        // of 0.
        if (!entries.TryGetValue(owner, out var entry) && entries.Count >= 16) return 0;
        entry.Count = Mathf.Min(10, entry.Count + 1);
        entry.Until = now + RavenExecution.Lifetime;
        entries[owner] = entry;
        Publish();
        return entry.Count;
    }
    internal int Count(CharacterBody owner, float now)
    {
        // An entry past its expiry reads as zero even before Prune removes it.
        if (!entries.TryGetValue(owner, out var entry) || entry.Until <= now) return 0;
        return entry.Count;
    }
    internal void Prune(float now)
    {
        expired.Clear();
        // Destroyed attackers are dropped along with expired ones.
        foreach (var pair in entries) if (!pair.Key || pair.Value.Until <= now) expired.Add(pair.Key);
        foreach (var key in expired) entries.Remove(key);
        Publish();
    }
    void FixedUpdate() { if (NetworkServer.active) Prune(Time.fixedTime); }
    void Publish()
    {
        if (!body || !RavenExecution.Mark) return;
        int count = 0;
        // The buff shows the largest single attacker's stack, not the sum across attackers.
        foreach (var pair in entries) count = Mathf.Max(count, pair.Value.Count);
        if (body.GetBuffCount(RavenExecution.Mark) != count) body.SetBuffCount(RavenExecution.Mark.buffIndex, count);
    }
}
