// Stand-in for the game's global event hub: raises the damage and death events that the health component reports, and applies the attacker's on-hit item effects.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Called by HealthComponent on the server after damage was dealt.</summary>
        internal static void RaiseServerDamageDealt(DamageReport damageReport)
        {
            onServerDamageDealt?.Invoke(damageReport);
        }

        /// <summary>Called by HealthComponent on the server when a body dies; the host is also the client, so both events fire.</summary>
        internal static void RaiseCharacterDeath(DamageReport damageReport)
        {
            onCharacterDeathServer?.Invoke(damageReport);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        /// <summary>Each BleedOnHit stack gives this chance (in percent) to bleed, so ten stacks always do.</summary>
        const float BleedChancePerStack = 10f;
        const float BleedDuration = 3f;
        /// <summary>Health a critical hit restores per HealOnCrit stack.</summary>
        const float HealPerCritStack = 8f;

        /// <summary>
        /// On-hit effects of the attacker's items against an enemy victim, scaled by the hit's proc
        /// coefficient: BleedOnHit may make the victim bleed; HealOnCrit heals the attacker on a
        /// critical hit.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.procCoefficient <= 0f || !damageInfo.attacker || !victim) return;
            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            Inventory inventory = attacker ? attacker.inventory : null;
            if (!inventory) return;
            int bleed = inventory.GetItemCount(RoR2Content.Items.BleedOnHit);
            if (bleed > 0 && Util.CheckRoll(BleedChancePerStack * bleed * damageInfo.procCoefficient, attacker.master))
            {
                var dot = new InflictDotInfo
                {
                    victimObject = victim,
                    attackerObject = damageInfo.attacker,
                    dotIndex = DotController.DotIndex.Bleed,
                    duration = BleedDuration * damageInfo.procCoefficient,
                    damageMultiplier = 1f
                };
                DotController.InflictDot(ref dot);
            }
            int healOnCrit = inventory.GetItemCount(RoR2Content.Items.HealOnCrit);
            if (healOnCrit > 0 && damageInfo.crit && attacker.healthComponent)
                attacker.healthComponent.Heal(HealPerCritStack * healOnCrit * damageInfo.procCoefficient, damageInfo.procChainMask);
        }

        /// <summary>On-hit effects that apply to anything hit; none of the catalogued items has one.</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }
}
