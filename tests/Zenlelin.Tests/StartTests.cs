/*
 * Checks the plug-in's start against a shared game instance, reading the survivor and body
 * catalogs, the language table, the config file written under the plug-in's name, the network mod
 * list and the captured start logs. The constructor calls Game.Shared before each test, and the
 * Game collection groups these tests with others that share it. The last test instead launches a
 * runner with arguments and checks its printed output for a live run.
 */
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace Zenlelin.Tests
{
    /// <summary>The plug-in's start: its survivors, its configuration and the Chainloader's rules about it.</summary>
    [Collection("Game")]
    public class StartTests
    {
        public StartTests() => Game.Shared();

        [Fact]
        public void PantheonSurvivorIsRegisteredWithFourSkillFamiliesAndItsTokens()
        {
            var zariel = SurvivorCatalog.allSurvivorDefs.Single(s => s.name == "ZenlelinPantheonZariel");
            var skills = zariel.bodyPrefab.GetComponent<SkillLocator>();
            // The array order is primary, secondary, utility and special, so families[1] below is
            // the secondary slot and families[3] the special.
            var families = new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillFamily).ToArray();
            Assert.All(families, family => Assert.Equal(3, family.variants.Length));
            Assert.Equal("Zariel", Language.GetString(zariel.displayNameToken));
            Assert.Equal("Ashen Edge", Language.GetString(families[0].variants[0].skillDef.skillNameToken));
            Assert.Equal("Judgment of Avernus", Language.GetString(families[3].variants[0].skillDef.skillNameToken));
            // The first variant is free; the others wait on their achievements' unlockables.
            Assert.Null(families[1].variants[0].unlockableDef);
            // Index 2 is the third secondary variant, which waits on this unlockable.
            Assert.Equal("Zenlelin.Pantheon.Skill05", families[1].variants[2].unlockableDef.cachedName);
            Assert.Same(zariel.bodyPrefab, BodyCatalog.FindBodyPrefab("ZenlelinPantheonZarielBody"));
        }

        [Fact]
        public void SurvivorSwitchedOffInTheConfigIsLeftOutAndTheRosterSaysSo()
        {
            Assert.DoesNotContain(SurvivorCatalog.allSurvivorDefs, s => s.name == "ZenlelinPantheonVoid");
            // Only survivors whose names start with Zenlelin are counted, and VOID is already gone
            // from that set.
            Assert.Equal(9, SurvivorCatalog.allSurvivorDefs.Count(s => s.name.StartsWith("Zenlelin")));
            // Reads the file on disk, so the enable lines are checked as written rather than as
            // held in memory.
            string config = File.ReadAllText(Game.ConfigPath("com.Zenlelin.Pantheon"));
            Assert.Contains("Enable VOID = false", config);
            Assert.Contains("Enable Zariel = true", config);
            Assert.Contains("Enable Sjorn = true", config);
            // One digit per catalog hero, then the four legacy modules, so peers with another selection don't match.
            Assert.Contains("com.Zenlelin.Pantheon.roster.1110111111;0.7.14", NetworkModCompatibilityHelper.networkModList);
        }

        [Fact]
        public void StandaloneLegacyModuleKeepsPantheonOut()
        {
            // Both lines come from a start with the standalone module present, where Pantheon is
            // refused but Meltatix still loads.
            Assert.Contains("Could not load [Pantheon - Zenlelin Mods 0.7.14] because it is incompatible with com.Zenlelin.Meltatix", Game.IncompatibleStartLog);
            Assert.Contains("Loading [Meltatix 0.2.2]", Game.IncompatibleStartLog);
        }

        [Fact]
        public void RunnerStartsARunWithTheChosenSurvivorAliveOnTheFirstStage()
        {
            // Asks for Zariel and 60 frames; only the first item of the returned pair, the printed
            // output, is checked.
            var (output, _) = Game.Runner("--survivor", "ZenlelinPantheonZariel", "--frames", "60");
            Assert.Contains("Survivors: 10 (", output);
            Assert.Contains("Run with ZenlelinPantheonZariel: running, stage golemplains", output);
            Assert.Contains("Bodies alive: 1 (ZenlelinPantheonZarielBody(Clone))", output);
            // Any exception text fails the test, even when the run itself started.
            Assert.DoesNotContain("Exception", output);
        }
    }
}
