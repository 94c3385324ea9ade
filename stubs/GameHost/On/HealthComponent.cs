// Stand-in for the generated On.RoR2.HealthComponent hooks: subscribing to TakeDamage puts a MonoMod Hook on HealthComponent.TakeDamage.
using System.Collections.Generic;
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        static readonly List<(hook_TakeDamage detour, Hook hook)> takeDamage = new List<(hook_TakeDamage, Hook)>();

        public static event hook_TakeDamage TakeDamage
        {
            add => takeDamage.Add((value, new Hook(typeof(global::RoR2.HealthComponent).GetMethod("TakeDamage", new[] { typeof(global::RoR2.DamageInfo) }), value)));
            remove
            {
                int index = takeDamage.FindLastIndex(h => h.detour == value);
                if (index < 0) return;
                takeDamage[index].hook.Dispose();
                takeDamage.RemoveAt(index);
            }
        }
    }
}
