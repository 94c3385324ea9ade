using RoR2;
using RoR2.Skills;

namespace Zenlelin.Pantheon {
    /// <summary>
    /// Outbound combat signals.
    /// </summary>
    public static class CombatEvents {
        /// <summary>Owner, what they hit, which own skill (0..3, else -1), damage dealt.</summary>
        public static event System.Action<CharacterBody, HealthComponent, int, float> Hit;
        /// <summary>
        /// Same arguments as Hit; raised only after Hit, for the blow that killed.
        /// </summary>
        public static event System.Action<CharacterBody, HealthComponent, int, float> Kill;
        /// <summary>An own skill came off cooldown: owner, slot index 0..3.</summary>
        public static event System.Action<CharacterBody, int> Cast;

        /// <summary>
        /// Hit always fires first, and Kill follows only when killed is true.
        /// </summary>
        internal static void OnHit(CharacterBody owner, HealthComponent victim, int skill, float amount, bool killed) {
            Hit?.Invoke(owner, victim, skill, amount);
            if (killed) Kill?.Invoke(owner, victim, skill, amount);
        }
        internal static void OnCast(CharacterBody owner, int skill) => Cast?.Invoke(owner, skill);
    }

}
