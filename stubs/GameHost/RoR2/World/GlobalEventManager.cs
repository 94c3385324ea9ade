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

        /// <summary>On-hit effects of the attacker's items against an enemy victim.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        /// <summary>On-hit effects that apply to anything hit.</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }
}
