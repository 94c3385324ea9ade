namespace Zenlelin.Sjorn
{
    /// <summary>The pose a skill state shows on the model: its kind (1 strike ... 5 slam), variant, progress and contact.</summary>
    public interface ISjornPose
    {
        int ActionKind { get; }
        int Variant { get; }
        float Progress { get; }
        float ContactFraction { get; }
    }
}
