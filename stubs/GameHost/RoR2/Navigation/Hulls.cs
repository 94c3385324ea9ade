// Stand-in for the game's hull sizes and node flags: plain enums and a table of capsule sizes per hull.
using System;

namespace RoR2
{
    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen
    }

    /// <summary>One bit per hull classification: bit (1 &lt;&lt; (int)hull).</summary>
    [Flags]
    public enum HullMask
    {
        Human = 1 << (int)HullClassification.Human,
        Golem = 1 << (int)HullClassification.Golem,
        BeetleQueen = 1 << (int)HullClassification.BeetleQueen
    }

    /// <summary>The capsule a hull needs to stand and move.</summary>
    public partial struct HullDef
    {
        public float radius;
        public float height;

        static readonly HullDef[] hulls =
        {
            new HullDef { radius = 0.5f, height = 2f },
            new HullDef { radius = 1.5f, height = 6f },
            new HullDef { radius = 5f, height = 10f }
        };

        public static HullDef Find(HullClassification hull) => hulls[(int)hull];
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
        NoChestSpawn = 8,
        NoShrineSpawn = 16
    }
}
