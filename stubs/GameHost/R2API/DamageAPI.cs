// Stand-in for R2API's DamageAPI: reserves modded damage types and keeps the set of them carried by each attack or damage info.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;

namespace R2API
{
    public static partial class DamageAPI
    {
        public enum ModdedDamageType { }

        static int reserved;
        static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> carried = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        public static void AddModdedDamageType(OverlapAttack overlapAttack, ModdedDamageType moddedDamageType) => carried.GetOrCreateValue(overlapAttack).Add(moddedDamageType);

        public static bool HasModdedDamageType(DamageInfo damageInfo, ModdedDamageType moddedDamageType)
            => carried.TryGetValue(damageInfo, out var types) && types.Contains(moddedDamageType);
    }
}
