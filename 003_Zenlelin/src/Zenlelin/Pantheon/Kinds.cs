using System;

namespace Zenlelin.Pantheon
{
    /// <summary>
    /// The six heroes of KitCatalog, in catalog order; the values index per-hero arrays.
    /// Ares, Infernal and Invoker are the names older versions gave Zariel (sword heal, fire when
    /// empowered, sword swing sounds); Howl is only the fallback hero of a state without a
    /// combat controller, whose state effect does not depend on the hero.
    /// </summary>
    public enum HeroId
    {
        Zariel, RavenQueen, Tiamat, Void, Asteria, Zues,
        Ares = Zariel, Infernal = Zariel, Invoker = Zariel, Howl = Zariel
    }

    /// <summary>
    /// How a skill acts. The last six are names of other versions that no skill of this catalog
    /// uses.
    /// </summary>
    public enum ActionMode
    {
        Slash, WaveSlash, Bolt, Volley, Cone, Dash, Leap, Flight, Meteor, Zone, Empower, Pierce, Pull, Blink, Guard, Chain,
        Strike, Projectile, Melee, Lash, Hold, HitscanProjectile
    }

    /// <summary>The damage element; Physical is the default. Sent over the network as an int.</summary>
    public enum Element { Physical, Fire, Lightning, Poison, Acid, Cold, Void, Soul }

    /// <summary>The three endings that unlock a skin each, in skin order.</summary>
    public enum PantheonEnding { Mithrix, Voidling, Obliteration }

    /// <summary>A skill state's pose for the model: 0 swing, 1 cast, 2 dash, 3 flight, 4 guard, 5 leap.</summary>
    public interface IPantheonPose
    {
        int PoseKind { get; }
        float Progress { get; }
    }

    /// <summary>One retarget layer applied to a model this frame, as written into validation traces.</summary>
    [Serializable]
    public sealed class RetargetLayerTrace
    {
        public string resource;
        public float phase, weight;
        public bool upperBodyOnly;
    }

    /// <summary>CombatVisual kinds of the Tiamat storm hazards (hazard kind k is 11 + k).</summary>
    internal static class VisualKind
    {
        internal const int HazardReady = 10, LightningImpact = 11, MeteorImpact = 12, TornadoPulse = 13;
    }

    /// <summary>CombatVisual kind of a lightning trace: the beam.</summary>
    internal static class PantheonFxKind
    {
        internal const int Lightning = 0;
    }

    /// <summary>CombatVisual kinds as the Raven Queen and Zues checks name them.</summary>
    internal static class VisualTier
    {
        internal const int Volley = 5, Strike = 0, Impact = 7;
    }

    internal static class PatientParticleState
    {
        /// <summary>CombatVisual kinds as the Asteria chain visual names them.</summary>
        internal enum EffectKind { Tracked = 0, Zone = 1, Sustained = 3, Native = 4, Weather = 7, StateMotif = 8 }
    }

    internal static class PantheonSkills
    {
        /// <summary>Tiamat's Fivefold Cataclysm, whose cast starts the storm.</summary>
        internal const int TiamatArmageddon = 33;
    }

    /// <summary>A skill's index within its hero's twelve.</summary>
    internal enum KitSkill
    {
        /// <summary>Asteria's Crowd Pleaser: the chain spins a full circle.</summary>
        OrbitGrasp = 2
    }
}
