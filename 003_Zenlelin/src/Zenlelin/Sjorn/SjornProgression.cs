/*
 * Holds per-run counters for Sjorn's skill unlock challenges and the eight achievement pairs that
 * register them. Evaluate turns counters that pass their thresholds into bits of Completed. The
 * achievement numbers 01, 02, 04, 05, 07, 08, 10 and 11 are the skill indices that Content's
 * Family gives an unlock, because the first variant in each slot is free.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Sjorn;

internal sealed class SjornRunProgress {
    /// <summary>
    /// Completed is a bitmask that Evaluate fills, one bit per counter threshold.
    /// </summary>
    internal uint PrimaryHits, PrimaryKills, SecondaryCasts, BrewKills, UtilityCasts, AirKills, SpecialKills, Completed;
    /// <summary>
    /// PendingBody and PendingTeleporter are declared here and are not read within this class.
    /// </summary>
    internal CharacterBody PendingBody; internal TeleporterInteraction PendingTeleporter;
    /// <summary>
    /// Maps each tracked boss health component to the teleporter and body credited for it.
    /// </summary>
    internal readonly Dictionary<HealthComponent, BossCredit> Bosses = new();
    internal sealed class BossCredit { internal TeleporterInteraction Teleporter; internal CharacterBody Body; }
    /// <summary>
    /// Bits are only ever ORed in, never cleared. For example, PrimaryHits 100 and BrewKills 20
    /// give Completed = 1 | 8 = 9.
    /// </summary>
    internal void Evaluate() {
        if (PrimaryHits >= 100) Completed |= 1; if (PrimaryKills >= 20) Completed |= 2;
        if (SecondaryCasts >= 30) Completed |= 4; if (BrewKills >= 20) Completed |= 8;
        if (UtilityCasts >= 20) Completed |= 16; if (AirKills >= 10) Completed |= 32; if (SpecialKills >= 20) Completed |= 64;
    }
}
/// <summary>
/// Each achievement uses the same string for its identifier and unlockable and names its
/// server-side type, which is declared on the next line.
/// </summary>
[RegisterAchievement("Zenlelin.Sjorn.Skill01", "Zenlelin.Sjorn.Skill01", null, 0, typeof(SjornSkill01Server))] public sealed class SjornSkill01 : SjornSkillAchievement { }
public sealed class SjornSkill01Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill02", "Zenlelin.Sjorn.Skill02", null, 0, typeof(SjornSkill02Server))] public sealed class SjornSkill02 : SjornSkillAchievement { }
public sealed class SjornSkill02Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill04", "Zenlelin.Sjorn.Skill04", null, 0, typeof(SjornSkill04Server))] public sealed class SjornSkill04 : SjornSkillAchievement { }
public sealed class SjornSkill04Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill05", "Zenlelin.Sjorn.Skill05", null, 0, typeof(SjornSkill05Server))] public sealed class SjornSkill05 : SjornSkillAchievement { }
public sealed class SjornSkill05Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill07", "Zenlelin.Sjorn.Skill07", null, 0, typeof(SjornSkill07Server))] public sealed class SjornSkill07 : SjornSkillAchievement { }
public sealed class SjornSkill07Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill08", "Zenlelin.Sjorn.Skill08", null, 0, typeof(SjornSkill08Server))] public sealed class SjornSkill08 : SjornSkillAchievement { }
public sealed class SjornSkill08Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill10", "Zenlelin.Sjorn.Skill10", null, 0, typeof(SjornSkill10Server))] public sealed class SjornSkill10 : SjornSkillAchievement { }
public sealed class SjornSkill10Server : SjornSkillServerAchievement { }
[RegisterAchievement("Zenlelin.Sjorn.Skill11", "Zenlelin.Sjorn.Skill11", null, 0, typeof(SjornSkill11Server))] public sealed class SjornSkill11 : SjornSkillAchievement { }
public sealed class SjornSkill11Server : SjornSkillServerAchievement { }
