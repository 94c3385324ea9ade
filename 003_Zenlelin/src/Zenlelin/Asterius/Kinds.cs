using System;

namespace Zenlelin.Asterius
{
    /// <summary>
    /// Challenges completed in a run. The eight low bits are the skill unlocks (synced as a byte);
    /// the others are release checks.
    /// </summary>
    [Flags]
    internal enum AsteriusMilestone : uint
    {
        None = 0,
        RendingRhythm = 1, Chainwheel = 1 << 1, CrossedVerdict = 1 << 2, CrucibleTether = 1 << 3,
        Earthbreaker = 1 << 4, IronAnchor = 1 << 5, PyreOfLabyrinth = 1 << 6, BreakChains = 1 << 7,
        FlameSlash = 1 << 8, RageBurst = 1 << 9, FurnaceRage = 1 << 10
    }

    /// <summary>Which pose an action plays.</summary>
    public enum AsteriusActionKind { Sword, Axe, Chainwheel, Hook, Tether, Crossed, Rush, Leap, Anchor, Furnace, Pyre, BreakChains }

    /// <summary>The pose an action state shows on the model.</summary>
    public interface IAsteriusActionPose
    {
        float Duration { get; }
        float Progress { get; }
        AsteriusActionKind ActionKind { get; }
        int SwingIndex { get; }
    }
}
