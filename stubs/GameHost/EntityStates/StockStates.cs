// Stand-in for the game's own monster and survivor states that the plug-ins borrow settings from. The game fills these
// settings from its assets, which can't be had here, so they keep their defaults (no prefab, no sound, no waves).
// The namespaces the plug-ins import without naming a type in them get an internal shell type so they exist.
using UnityEngine;

namespace EntityStates.BrotherMonster
{
    public partial class ExitSkyLeap : BaseState
    {
        public static string soundString;
        public static int waveProjectileCount;
        public static float waveProjectileForce;
    }
}

namespace EntityStates.Loader
{
    public partial class FireHook : BaseSkillState
    {
        public static string fireSoundString;
    }
}

namespace EntityStates.ImpBossMonster
{
    public partial class GroundPound : BaseState
    {
        public static GameObject hitEffectPrefab;
    }
}

namespace EntityStates.BeetleGuardMonster
{
    public partial class GroundSlam : BaseState
    {
        public static GameObject slamEffectPrefab;
    }
}

namespace EntityStates.Assassin.Weapon
{
    public partial class SlashCombo : BaseState
    {
        public static string attackString;
    }
}

namespace EntityStates.Merc
{
    public partial class Assaulter : BaseState
    {
        public static float smallHopVelocity;
    }

    public partial class GroundLight : BaseSkillState
    {
        public static float hitPauseDuration;
    }
}

namespace EntityStates.Toolbot
{
    internal static class NamespaceShell { }
}

namespace EntityStates.FalseSon
{
    internal static class NamespaceShell { }
}

namespace EntityStates.VoidSurvivor.CorruptMode
{
    internal static class NamespaceShell { }
}

namespace EntityStates.VoidSurvivor.Weapon
{
    internal static class NamespaceShell { }
}

namespace EntityStates.VoidJailer.Weapon
{
    internal static class NamespaceShell { }
}

namespace EntityStates.Engi.EngiMissilePainter
{
    internal static class NamespaceShell { }
}

namespace EntityStates.TeleporterHealNovaController
{
    internal static class NamespaceShell { }
}
