// Stand-in for R2API's RecalculateStatsAPI: collects the plug-ins' stat changes for a body; CharacterBody.RecalculateStats applies them.
using RoR2;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public partial class StatHookEventArgs
        {
            public float armorAdd;
            public float attackSpeedMultAdd;
            public float baseRegenAdd;
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        // Asks every subscriber about the body; the returned args hold the summed changes.
        internal static StatHookEventArgs GetStatCoefficientsFor(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
