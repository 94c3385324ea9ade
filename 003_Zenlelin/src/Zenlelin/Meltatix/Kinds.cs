namespace Zenlelin.Meltatix
{
    /// <summary>Which authored pose an alternative action plays.</summary>
    public enum MeltatixPoseKind { Thrust, GuardedCut, Combo, Counter, Deflection, Dodge, Breach, Interpose, Pilum, Banner }

    /// <summary>The pose an alternative action state shows on the model.</summary>
    public interface IMeltatixActionPose
    {
        MeltatixPoseKind PoseKind { get; }
        float Duration { get; }
        float Progress { get; }
        bool Fired { get; }
    }

    /// <summary>The legion's last order; sent as a byte.</summary>
    public enum LegionCommand : byte { Focus, Regroup, Summoned, Expired, OwnerLost }

    /// <summary>How much detail the soldiers' models keep.</summary>
    public enum SoldierDetailMode { Automatic, Full, Low }

    /// <summary>Why a hit got past the shield; sent as a byte. Status is damage over time.</summary>
    public enum ShieldBypassReason : byte { None, Direct, Status, Unblockable, Rear, DamageOverTime = Status }
}
