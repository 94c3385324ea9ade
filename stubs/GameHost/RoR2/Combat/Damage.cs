// Stand-in for the game's damage records: what a hit carries (DamageInfo, DamageType, ProcChainMask) and what it did (DamageReport).
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        BypassOneShotProtection = 1u << 2,
        BypassBlock = 1u << 3,
        Stun1s = 1u << 4,
        DoT = 1u << 5,
        AOE = 1u << 6,
        FallDamage = 1u << 7,
        VoidDeath = 1u << 8,
        SuperBleedOnCrit = 1u << 31
    }

    /// <summary>A hit's damage types; a DamageType converts to it.</summary>
    [Serializable]
    public partial struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;

        public DamageTypeCombo(DamageType damageType)
        {
            this.damageType = damageType;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType);

        public static explicit operator ulong(DamageTypeCombo combo) => (ulong)combo.damageType;

        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType;

        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => a.damageType != b.damageType;

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType;

        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);

        public override int GetHashCode() => damageType.GetHashCode();

        public override string ToString() => damageType.ToString();
    }

    public enum DamageColorIndex : byte
    {
        Default,
        WeakPoint,
        Poison,
        Sniper
    }

    /// <summary>Which on-hit effects a hit has already set off, so a chain of them does not loop.</summary>
    [Serializable]
    public partial struct ProcChainMask
    {
        public uint mask;
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public ProcChainMask procChainMask;
        /// <summary>The hurt box the hit landed on, when it landed on one.</summary>
        public HurtBox inflictedHurtbox;
        /// <summary>Set when the victim turns the hit away (for example while invincible); a rejected hit deals nothing.</summary>
        public bool rejected;
    }

    /// <summary>What a hit did: who hit whom, and how much health it took.</summary>
    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        readonly TeamIndex attackerTeamIndex;
        public readonly DotController.DotIndex dotType;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public float damageReducedByArmor;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo.dotIndex;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victim ? TeamComponent.GetObjectTeam(victim.gameObject) : TeamIndex.None;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }

        public bool isFriendlyFire => attacker && victimTeamIndex == attackerTeamIndex && victimTeamIndex != TeamIndex.None;
    }
}
