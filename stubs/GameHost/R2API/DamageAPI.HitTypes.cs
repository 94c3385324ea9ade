// Stand-in (R2API's DamageAPI, the attack side): an attack hands the modded damage types it carries on to the DamageInfo of each hit.
namespace R2API
{
    public static partial class DamageAPI
    {
        internal static void CopyModdedDamageTypes(object from, object to)
        {
            if (carried.TryGetValue(from, out var types))
                carried.GetOrCreateValue(to).UnionWith(types);
        }
    }
}
