/*
 * Registers eleven achievements with the game. Each is an empty sealed subclass of
 * MeltatixAchievement that carries only the registration attribute, so all tracking and unlock
 * logic is inherited. Adding another achievement takes one more attribute-and-class pair with a
 * new string.
 */
namespace Zenlelin.Meltatix;

/// <summary>
/// One string serves as both the achievement identifier and the unlockable it rewards, so an
/// unlockable must exist under exactly that name. The null and zero arguments leave the other
/// attribute options unset.
/// </summary>
[RoR2.RegisterAchievement("Zenlelin.Meltatix.MeasuredThrust", "Zenlelin.Meltatix.MeasuredThrust", null, 0, null)]
public sealed class MeasuredThrustAchievement : MeltatixAchievement;

/// <summary>
/// Identifier and unlockable name stay equal here too; all behaviour comes from the shared
/// MeltatixAchievement base.
/// </summary>
[RoR2.RegisterAchievement("Zenlelin.Meltatix.ShieldsideCut", "Zenlelin.Meltatix.ShieldsideCut", null, 0, null)]
public sealed class ShieldsideCutAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.LegionCombination", "Zenlelin.Meltatix.LegionCombination", null, 0, null)]
public sealed class LegionCombinationAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.ShieldCounter", "Zenlelin.Meltatix.ShieldCounter", null, 0, null)]
public sealed class ShieldCounterAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.Deflection", "Zenlelin.Meltatix.Deflection", null, 0, null)]
public sealed class DeflectionAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.RallyStep", "Zenlelin.Meltatix.RallyStep", null, 0, null)]
public sealed class RallyStepAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.Breach", "Zenlelin.Meltatix.Breach", null, 0, null)]
public sealed class BreachAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.Interpose", "Zenlelin.Meltatix.Interpose", null, 0, null)]
public sealed class InterposeAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.PinningPilum", "Zenlelin.Meltatix.PinningPilum", null, 0, null)]
public sealed class PinningPilumAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.StandardOfResolve", "Zenlelin.Meltatix.StandardOfResolve", null, 0, null)]
public sealed class StandardOfResolveAchievement : MeltatixAchievement;

[RoR2.RegisterAchievement("Zenlelin.Meltatix.Ivory", "Zenlelin.Meltatix.Ivory", null, 0, null)]
public sealed class IvoryAchievement : MeltatixAchievement;
