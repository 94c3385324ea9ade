/*
 * Defines a client and server achievement pair for each Asterius challenge, plus one run-ending
 * achievement. The client half registers itself as server-tracked. The server half checks
 * Progression.IsCompleted for its user's master at most every 0.1 s of unscaled time, and again at
 * once when Progression reports a change for that master, and grants a single time. Eight pairs
 * are registered; AshenSovereign has no server tracker and is decided from the run report.
 */
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius
{
    public abstract class AsteriusAchievement : BaseAchievement
    {
        /// <summary>
        /// SuppressGrants is read only at install time, so changing it later does not start
        /// tracking.
        /// </summary>
        public override void OnInstall()
        {
            base.OnInstall();
            if (!Progression.SuppressGrants)
                SetServerTracked(true);
        }

        /// <summary>
        /// Tracking is turned off on every uninstall, even if install skipped turning it on.
        /// </summary>
        public override void OnUninstall()
        {
            SetServerTracked(false);
            base.OnUninstall();
        }
    }

    public abstract class AsteriusServerAchievement : BaseServerAchievement
    {
        /// <summary>
        /// Unscaled time before which Check returns early; granted stops all further checks once
        /// the grant is sent.
        /// </summary>
        float nextCheck;
        bool granted;

        public override void OnInstall()
        {
            base.OnInstall();
            RoR2Application.onUpdate += Check;
            Progression.OnProgressChanged += Changed;
        }

        public override void OnUninstall()
        {
            RoR2Application.onUpdate -= Check;
            Progression.OnProgressChanged -= Changed;
            base.OnUninstall();
        }

        /// <summary>
        /// Progress events for other players' masters are ignored; a matching one zeroes nextCheck
        /// so the throttle cannot skip the immediate check.
        /// </summary>
        void Changed(CharacterMaster master)
        {
            if (networkUser && networkUser.master == master)
            {
                nextCheck = 0;
                Check();
            }
        }

        void Check()
        {
            // Skips the check when already granted, when grants are suppressed, on clients,
            // outside a run, during the throttle window or without a network user.
            if (granted || Progression.SuppressGrants || !NetworkServer.active || !Run.instance || Time.unscaledTime < nextCheck || !networkUser)
                return;
            nextCheck = Time.unscaledTime + 0.1f;
            // The achievement identifier doubles as the key Progression checks for completion.
            if (Progression.IsCompleted(networkUser.master, achievementDef.identifier))
            {
                // Set before Grant so a later update or progress event cannot grant it a second
                // time.
                granted = true;
                Grant();
            }
        }
    }

    /// <summary>
    /// Each attribute uses the same string for both identifiers, has no prerequisite and names the
    /// server type that tracks it.
    /// </summary>
    [RegisterAchievement("Zenlelin.Asterius.RendingRhythm", "Zenlelin.Asterius.RendingRhythm", null, 0, typeof(RendingRhythmServerAchievement))]
    public sealed class RendingRhythmAchievement : AsteriusAchievement { }
    public sealed class RendingRhythmServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.Chainwheel", "Zenlelin.Asterius.Chainwheel", null, 0, typeof(ChainwheelServerAchievement))]
    public sealed class ChainwheelAchievement : AsteriusAchievement { }
    public sealed class ChainwheelServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.CrucibleTether", "Zenlelin.Asterius.CrucibleTether", null, 0, typeof(CrucibleTetherServerAchievement))]
    public sealed class CrucibleTetherAchievement : AsteriusAchievement { }
    public sealed class CrucibleTetherServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.CrossedVerdict", "Zenlelin.Asterius.CrossedVerdict", null, 0, typeof(CrossedVerdictServerAchievement))]
    public sealed class CrossedVerdictAchievement : AsteriusAchievement { }
    public sealed class CrossedVerdictServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.Earthbreaker", "Zenlelin.Asterius.Earthbreaker", null, 0, typeof(EarthbreakerServerAchievement))]
    public sealed class EarthbreakerAchievement : AsteriusAchievement { }
    public sealed class EarthbreakerServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.IronAnchor", "Zenlelin.Asterius.IronAnchor", null, 0, typeof(IronAnchorServerAchievement))]
    public sealed class IronAnchorAchievement : AsteriusAchievement { }
    public sealed class IronAnchorServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.PyreOfLabyrinth", "Zenlelin.Asterius.PyreOfLabyrinth", null, 0, typeof(PyreOfLabyrinthServerAchievement))]
    public sealed class PyreOfLabyrinthAchievement : AsteriusAchievement { }
    public sealed class PyreOfLabyrinthServerAchievement : AsteriusServerAchievement { }

    [RegisterAchievement("Zenlelin.Asterius.BreakChains", "Zenlelin.Asterius.BreakChains", null, 0, typeof(BreakChainsServerAchievement))]
    public sealed class BreakChainsAchievement : AsteriusAchievement { }
    public sealed class BreakChainsServerAchievement : AsteriusServerAchievement { }

    /// <summary>
    /// Passes null for the server tracker, so this one is granted on the client from the run's
    /// ending.
    /// </summary>
    [RegisterAchievement("Zenlelin.Asterius.AshenSovereign", "Zenlelin.Asterius.AshenSovereign", null, 0, null)]
    public sealed class AshenSovereignAchievement : BaseEndingAchievement
    {
        protected override bool ShouldGrant(RunReport report)
        {
            if (Progression.SuppressGrants || report == null || localUser == null)
                return false;
            // Grants only if the local user appears in the report and the ending and body index
            // pass Progression.IsMainEscape.
            RunReport.PlayerInfo player = report.FindPlayerInfo(localUser);
            return player != null && Progression.IsMainEscape(report.gameEnding, player.bodyIndex);
        }
    }
}
