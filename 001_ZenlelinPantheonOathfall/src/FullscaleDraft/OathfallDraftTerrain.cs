/*
 * Exposes two compile-time constants shared across this static partial class.
 */
namespace Zenlelin.Pantheon.Oathfall.FullscaleDraft
{
    public static partial class OathfallDraftTerrain
    {
        public const int Revision = 3;
        public const float TeleporterFlatRadius = 30f;
    }
}
