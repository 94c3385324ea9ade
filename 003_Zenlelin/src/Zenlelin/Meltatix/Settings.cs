/*
 * Keeps gameplay tuning floats consistent between host and clients. Each SyncedFloat registers its
 * config entry in a sorted registry, and reads go through GameplaySettings. That class returns the
 * host's value when one was received and the local config value otherwise. MeltatixSettingsSync
 * sends the host's full snapshot once, as initial state, and a client accepts it only if it
 * matches its own registry exactly. Stopping or disconnecting the client drops the host values.
 * Every switch reapplies tuning to content and to live soldier bodies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

/// <summary>
/// Created implicitly from a bound ConfigEntry&lt;float&gt;, so assigning one registers it. The
/// getter may return a host value while the setter always writes the local config, so a client
/// reading right after a write can still see the host's number.
/// </summary>
public sealed class SyncedFloat
{
    internal readonly ConfigEntry<float> Entry;

    /// <summary>
    /// Entries with the same section and key share one registry slot, and the later registration
    /// replaces the earlier one.
    /// </summary>
    internal string Key => Entry.Definition.Section + "/" + Entry.Definition.Key;
    public float Value { get => GameplaySettings.Value(this); set => Entry.Value = value; }

    SyncedFloat(ConfigEntry<float> entry)
    {
        Entry = entry;
        GameplaySettings.Register(this);
    }
    public static implicit operator SyncedFloat(ConfigEntry<float> entry) => new SyncedFloat(entry);
}

/// <summary>
/// Per-player options only. None of them is wrapped in SyncedFloat, so they are never overridden by
/// the host.
/// </summary>
static class PlayerSettings
{
    internal static ConfigEntry<bool> HUD;
    internal static ConfigEntry<bool> SkillChallenges;
    internal static ConfigEntry<bool> UnlockChallenges;
    internal static ConfigEntry<bool> Diagnostics;
    internal static ConfigEntry<float> HUDScale;
    internal static ConfigFile File;

    internal static void Bind(ConfigFile config)
    {
        File = config;
        HUD = config.Bind("Interface", "Show legion and riposte panel", true,
            "Show count, remaining lifetime, focus orders and riposte status. Text and symbols do not rely on color.");
        HUDScale = config.Bind("Interface", "Status panel scale", 1f,
            new ConfigDescription("Scale the Meltatix status panel.", new AcceptableValueRange<float>(.7f, 1.6f)));
        SkillChallenges = config.Bind("Progression", "Require alternate skill achievements", true,
            "Unlock the ten additional skills through native achievements. Base skills and Tenfold Legion remain available. Requires restart.");
        UnlockChallenges = config.Bind("Progression", "Require challenge unlocks", false,
            "Optional survivor and Ivory skin challenges. Alternate skills use their own achievement setting. OFF keeps the survivor and skin available; requires restart. Achievements can be earned either way.");
        Diagnostics = config.Bind("Diagnostics", "Detailed logging", false,
            "Write a compact session summary and significant Meltatix events. Never logs every hit/frame.");
    }
}

static class GameplaySettings
{
    /// <summary>
    /// Ordinal sorting makes snapshot order, and therefore the signature, the same on every machine
    /// regardless of registration order.
    /// </summary>
    internal static readonly SortedDictionary<string, SyncedFloat> Entries = new SortedDictionary<string, SyncedFloat>(StringComparer.Ordinal);
    /// <summary>
    /// Null means local values are in effect. A non-null map holds the host's values.
    /// </summary>
    static Dictionary<string, float> hostValues;
    internal static bool UsingHostValues => hostValues != null;
    internal static string Source => UsingHostValues ? "Host settings" : "Local settings";

    internal static void Register(SyncedFloat entry) => Entries[entry.Key] = entry;

    /// <summary>
    /// Both client-stop and disconnect revert to local values. Dispose removes the same two
    /// handlers.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        NetworkManagerSystem.onStopClientGlobal += RestoreLocal;
        NetworkManagerSystem.onClientDisconnectGlobal += Disconnected;
    }

    static void Disconnected(NetworkConnection connection) => RestoreLocal();

    internal static void Dispose()
    {
        NetworkManagerSystem.onStopClientGlobal -= RestoreLocal;
        NetworkManagerSystem.onClientDisconnectGlobal -= Disconnected;
        RestoreLocal();
    }

    /// <summary>
    /// Falls back per key: if the host map lacks this key, the local config value is used.
    /// </summary>
    internal static float Value(SyncedFloat entry)
        => hostValues != null && hostValues.TryGetValue(entry.Key, out float value) ? value : entry.Entry.Value;

    internal static KeyValuePair<string, float>[] Snapshot()
        => Entries.Select(p => new KeyValuePair<string, float>(p.Key, p.Value.Value)).ToArray();

    internal static string Signature()
    {
        // Round-trip "R" formatting with the invariant culture gives equal values the same text on
        // every locale. The hash input is lines like "Section/Key=1.5" joined by newlines.
        string text = string.Join("\n", Snapshot().Select(p => p.Key + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture)));
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 12);
    }

    /// <summary>
    /// All or nothing: a wrong count, an unknown or duplicate key, NaN, infinity or a value outside
    /// a declared range rejects the whole snapshot and leaves current values untouched. Equal count
    /// plus no duplicates means every registered key is covered exactly once.
    /// </summary>
    internal static bool Receive(KeyValuePair<string, float>[] snapshot)
    {
        if (snapshot == null || snapshot.Length != Entries.Count) return false;
        Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, float> item in snapshot)
        {
            if (!Entries.TryGetValue(item.Key, out SyncedFloat entry) || values.ContainsKey(item.Key) || float.IsNaN(item.Value) || float.IsInfinity(item.Value)) return false;
            AcceptableValueBase range = entry.Entry.Description.AcceptableValues;
            if (range != null && !range.IsValid(item.Value)) return false;
            values.Add(item.Key, item.Value);
        }
        hostValues = values;
        ApplyContent();
        Plugin.Log.LogInfo("Applied authoritative Meltatix gameplay settings " + Signature() + ". Local configuration file preserved.");
        return true;
    }

    internal static void RestoreLocal()
    {
        // Returning early when already local also makes repeated disconnect events and Dispose
        // harmless.
        if (hostValues == null) return;
        hostValues = null;
        ApplyContent();
        Plugin.Log.LogInfo("Restored local Meltatix gameplay settings.");
    }

    internal static void ApplyContent()
    {
        // Nothing is applied until Content.Body exists.
        if (!Content.Body) return;
        Content.RefreshTuning();
        // Updates the soldier prefab template first, then every live soldier. Only live bodies
        // need RecalculateStats to pick up the new base values.
        if (LegionContent.SoldierBody) ApplySoldier(LegionContent.SoldierBody.GetComponent<CharacterBody>());
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            if (body && body.GetComponent<MeltatixSoldier>())
            {
                ApplySoldier(body);
                body.RecalculateStats();
            }
    }

    /// <summary>
    /// Writes the six legion tuning values into base and per-level stats. Callers must recalculate
    /// stats afterwards for the change to take effect.
    /// </summary>
    static void ApplySoldier(CharacterBody body)
    {
        body.baseMaxHealth = LegionTuning.Health.Value;
        body.levelMaxHealth = LegionTuning.HealthPerLevel.Value;
        body.baseDamage = LegionTuning.Damage.Value;
        body.levelDamage = LegionTuning.DamagePerLevel.Value;
        body.baseMoveSpeed = LegionTuning.MoveSpeed.Value;
        body.baseArmor = LegionTuning.Armor.Value;
    }
}

/// <summary>
/// Carries the host's snapshot to joining clients. Only the initial state carries data; later
/// passes write nothing and report no change.
/// </summary>
public sealed class MeltatixSettingsSync : NetworkBehaviour
{
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (!initialState) return false;
        KeyValuePair<string, float>[] values = GameplaySettings.Snapshot();
        // The count is written as a ushort. The reader refuses anything above 256 before
        // allocating the array.
        writer.Write((ushort)values.Length);
        foreach (KeyValuePair<string, float> item in values) { writer.Write(item.Key); writer.Write(item.Value); }
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (!initialState) return;
        int count = reader.ReadUInt16();
        if (count > 256) throw new InvalidOperationException("Invalid Meltatix gameplay settings count.");
        KeyValuePair<string, float>[] values = new KeyValuePair<string, float>[count];
        for (int i = 0; i < count; i++) values[i] = new KeyValuePair<string, float>(reader.ReadString(), reader.ReadSingle());
        // The host already uses its own values, so only clients call Receive. A rejected snapshot
        // throws out of deserialization.
        if (!NetworkServer.active && !GameplaySettings.Receive(values))
            throw new InvalidOperationException("Meltatix host settings do not match this mod version.");
    }
}
