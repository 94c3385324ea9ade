namespace Zenlelin.Habeas
{
    /// <summary>RadiantVisual kinds beyond slash (0), spear (1) and field (2).</summary>
    internal static class RadiantVisualKind
    {
        /// <summary>The sanctuary glow around the owner.</summary>
        internal const int Atmosphere = 3;
    }
}
