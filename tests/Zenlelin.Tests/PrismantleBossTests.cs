using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zenlelin.PrismantleBoss;

namespace Zenlelin.Tests
{
    /// <summary>The Prismantle boss plug-in (002), started through the Chainloader after 003 as the game runner starts it.</summary>
    [Collection("Game")]
    public sealed class PrismantleBossTests : IDisposable
    {
        const string Stage = "golemplains", Oathfall = "pantheon_oathfall";

        public PrismantleBossTests() => Game.Shared();

        /// <summary>
        /// A new hosted game with the boss's config switches set as asked (both enable switches on unless said
        /// otherwise). The test stage gets the tier asked for, and Oathfall's base name when it stands for Oathfall.
        /// </summary>
        static void Start(int stageOrder = 1, string baseName = null, bool prismantle = true, bool oathfall = true, bool thirdTier = true, bool force = false)
        {
            Configure(true, prismantle, oathfall, thirdTier, force);
            var stage = SceneCatalog.FindSceneDef(Stage);
            stage.stageOrder = stageOrder;
            stage.baseSceneNameOverride = baseName;
            Game.Host();
        }

        static void Configure(bool bosses, bool prismantle, bool oathfall, bool thirdTier, bool force)
        {
            PrismantlePlugin.EnableBossMonsters.Value = bosses;
            PrismantlePlugin.EnablePrismantle.Value = prismantle;
            PrismantlePlugin.OnOathfall.Value = oathfall;
            PrismantlePlugin.OnThirdTier.Value = thirdTier;
            PrismantlePlugin.ForceOnOathfall.Value = force;
        }

        /// <summary>The stage's own director objects in a scene of that name, as a stage builds them: its info and its monster pool.</summary>
        static ClassicStageInfo EnterStage(DirectorCardCategorySelection monsters)
        {
            SceneManager.SetActiveScene(SceneManager.CreateScene(Stage));
            var stage = new GameObject("SceneInfo");
            stage.AddComponent<SceneInfo>();
            var classic = stage.AddComponent<ClassicStageInfo>();
            if (monsters)
            {
                var pool = ScriptableObject.CreateInstance<DccsPool>();
                pool.poolCategories = new[] { new DccsPool.Category { name = "Standard", categoryWeight = 1, alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = monsters, weight = 1 } } } };
                classic.SetMonsterDCCSP(pool);
            }
            Game.Step();
            return classic;
        }

        static bool HoldsPrismantle(DirectorCardCategorySelection selection) => selection && selection.categories
            .Any(c => c.name == "Champions" && c.cards.Any(card => card.spawnCard == PrismantleContent.SpawnCard));

        // Back to the shared start's configuration (the defaults) and the test stage as registered.
        public void Dispose()
        {
            Configure(false, false, true, true, false);
            var stage = SceneCatalog.FindSceneDef(Stage);
            stage.stageOrder = 1;
            stage.baseSceneNameOverride = null;
        }

        [Fact]
        public void LoadsAfterPantheonOnlyWhenPantheonIsThere()
        {
            var order = Chainloader.PluginInfos.Keys.ToList();
            Assert.True(order.IndexOf("com.Zenlelin.Pantheon") < order.IndexOf(PrismantlePlugin.Guid));
            Assert.True(Chainloader.PluginInfos[PrismantlePlugin.Guid].Instance);
            // Beside a stand-alone Meltatix, Pantheon is skipped and the boss with it.
            Assert.Contains("Could not load [Pantheon Boss Monsters - Zenlelin Mods 0.1.3] because its dependency com.Zenlelin.Pantheon is missing", Game.IncompatibleStartLog);
        }

        [Fact]
        public void BuildsAndRegistersTheBoss()
        {
            var body = BodyCatalog.FindBodyPrefab("ZenlelinPrismantleBody").GetComponent<CharacterBody>();
            Assert.Equal((2100f, 630f, true), (body.baseMaxHealth, body.levelMaxHealth, body.isChampion));
            Assert.Equal(typeof(PrismantleDeath), body.GetComponent<CharacterDeathBehavior>().deathState.stateType);
            var skills = body.GetComponent<SkillLocator>();
            Assert.Equal(new[] { "PrismantlePrismVolley", "PrismantleShatterclaw", "PrismantleBasaltRush" },
                new[] { skills.primary, skills.secondary, skills.utility }.Select(s => s.skillFamily.variants[0].skillDef.skillName));
            Assert.Equal(3, body.GetComponents<GenericSkill>().Length);
            var master = MasterCatalog.FindMasterPrefab("ZenlelinPrismantleMaster");
            Assert.Equal(body.gameObject, master.GetComponent<CharacterMaster>().bodyPrefab);
            Assert.Equal(new[] { SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Primary, SkillSlot.None, SkillSlot.None },
                master.GetComponents<AISkillDriver>().Select(d => d.skillSlot));
            var card = PrismantleContent.SpawnCard;
            Assert.Equal((master, 600, HullClassification.Golem), (card.prefab, card.directorCreditCost, card.hullSize));
            Assert.False(PrismantlePlugin.SpawnEnabled);
        }

        [Theory]
        [InlineData(Oathfall, 1, true, true, true, true)]
        [InlineData(null, 3, true, true, true, true)]
        [InlineData(null, 2, true, true, true, false)]
        [InlineData(Oathfall, 1, true, false, true, false)]
        [InlineData(null, 3, true, true, false, false)]
        [InlineData(Oathfall, 1, false, true, true, false)]
        public void AddsTheBossCardToEligibleStagePools(string baseName, int stageOrder, bool prismantle, bool oathfall, bool thirdTier, bool added)
        {
            Start(stageOrder, baseName, prismantle, oathfall, thirdTier);
            var shared = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            shared.categories = new[] { new DirectorCardCategorySelection.Category { name = "Champions", selectionWeight = 1, cards = new DirectorCard[0] } };
            var classic = EnterStage(shared);
            var owned = PrismantlePoolLifetime.Current(classic).poolCategories[0].alwaysIncluded[0].dccs;
            Assert.Equal(added, HoldsPrismantle(owned));
            Assert.Equal(added, classic.monsterSelection.Count == 1);
            // The shared pool asset is never edited: the stage gets its own copy.
            Assert.False(HoldsPrismantle(shared));
        }

        [Fact]
        public void AddsTheCardOnceAcrossRebuildsAndGivesThePoolBackOnTeardown()
        {
            Start(1, Oathfall);
            var classic = EnterStage(ScriptableObject.CreateInstance<DirectorCardCategorySelection>());
            typeof(ClassicStageInfo).GetMethod("RebuildCards", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(classic, new object[2]);
            Assert.Equal(1, PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null));
            // The director's part of the plug-in's teardown (the plug-in itself stays for the other tests) puts the
            // stage's own pool back and rebuilds its cards without the boss.
            PrismantleDirector.Dispose();
            var pool = PrismantlePoolLifetime.Current(classic);
            PrismantleDirector.Install();
            Assert.True(pool && PrismantleDirector.CountCards(pool, null) == 0 && classic.monsterSelection.Count == 0);
        }

        [Theory]
        [InlineData(true, Oathfall, true)]
        [InlineData(false, Oathfall, false)]
        [InlineData(true, null, false)]
        public void ForcesPrismantleAsOathfallTeleporterBoss(bool force, string baseName, bool forced)
        {
            Start(1, baseName, force: force);
            // A stage without a monster pool: no boss is drawn unless one is forced.
            EnterStage(null);
            var teleporter = new GameObject("Teleporter");
            teleporter.AddComponent<CombatDirector>();
            var interaction = teleporter.AddComponent<TeleporterInteraction>();
            Game.Step();
            int before = PrismantleDirector.ForcedSelections;
            interaction.OnInteractionBegin(null);
            var bosses = interaction.bossGroup.combatSquad.readOnlyMembersList;
            Assert.Equal(forced, bosses.Count == 1 && bosses[0].bodyPrefab == PrismantleContent.Body);
            Assert.Equal(forced ? 1 : 0, PrismantleDirector.ForcedSelections - before);
        }

        // The encounter harness's tier-3 route under the runner: the vanilla frozenwall stage, its teleporter and the
        // boss card in its director's deck, through to the RESULT line.
        [Fact]
        public void EncounterHarnessRunsItsTierThreeRouteToItsResult()
        {
            var (output, folder) = Game.Runner("-batchmode", "--prismantle-encounter-test", "--prismantle-encounter-tier3-only", "--frames", "3000");
            string[] result = File.ReadAllLines(Path.Combine(folder, "prismantle", "result.txt"));
            Assert.Contains(result, line => line.EndsWith("PASS Prismantle card is valid/available in actual native director deck tier3-frozenwall"));
            Assert.Contains("RESULT PASS failures=0", result.Last());
            Assert.Contains("(the game quit)", output);
        }
    }
}
