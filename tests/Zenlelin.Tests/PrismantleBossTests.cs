using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Xunit;
using Zenlelin.PrismantleBoss;

namespace Zenlelin.Tests
{
    /// <summary>The Prismantle boss plug-in (002), started through the Chainloader after 003 as the game runner starts it.</summary>
    [Collection("Game")]
    public sealed class PrismantleBossTests : IDisposable
    {
        const string Stage = "teststage", Oathfall = "pantheon_oathfall";
        const string Enabled = "[Boss Monsters]\nEnabled = true\n[Prismantle Behemoth]\nEnabled = true\n";

        /// <summary>
        /// The game start with the boss's config file and a host. The vanilla prefabs the boss is cloned
        /// from are blank in the stand-in, so the test gives them the parts PrismantleContent reads. The
        /// test stage gets the tier asked for, and Oathfall's base name when it stands for Oathfall.
        /// </summary>
        static void Start(string config, int stageOrder = 1, string baseName = null)
        {
            Game.Start(() =>
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(Game.ConfigPath(PrismantlePlugin.Guid), config);
                ProvideVanillaPrefabs();
            }, Game.Plugin, typeof(PrismantlePlugin).Assembly);
            var stage = SceneCatalog.FindSceneDef(Stage);
            stage.stageOrder = stageOrder;
            stage.baseSceneNameOverride = baseName;
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            Game.Step();
        }

        static void ProvideVanillaPrefabs()
        {
            var body = GameObject.NewPrefab("NullifierBody");
            var model = GameObject.NewPrefab("mdlNullifier");
            model.transform.SetParent(body.transform, false);
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            foreach (var name in new[] { "Body", "Weapon" }) body.AddComponent<EntityStateMachine>().customName = name;
            body.AddComponent<NetworkStateMachine>();
            body.AddComponent<CharacterDeathBehavior>();
            body.AddComponent<SetStateOnHurt>();
            body.AddComponent<SkillLocator>().special = body.AddComponent<GenericSkill>();
            body.AddComponent<DeathRewards>();
            Addressables.Provide("RoR2/Base/Nullifier/NullifierBody.prefab", body);
            var titan = GameObject.NewPrefab("TitanBody").AddComponent<CharacterBody>();
            titan.baseMaxHealth = 2100;
            titan.levelMaxHealth = 630;
            titan.gameObject.AddComponent<DeathRewards>().bossDropTable = ScriptableObject.CreateInstance<ScriptableObject>();
            Addressables.Provide("RoR2/Base/Titan/TitanBody.prefab", titan.gameObject);
            var master = GameObject.NewPrefab("NullifierMaster");
            master.AddComponent<CharacterMaster>();
            master.AddComponent<AISkillDriver>();
            Addressables.Provide("RoR2/Base/Nullifier/NullifierMaster.prefab", master);
            var bolt = GameObject.NewPrefab("MageFireboltBasic");
            bolt.AddComponent<ProjectileController>();
            bolt.AddComponent<ProjectileSimple>();
            bolt.AddComponent<ProjectileDamage>();
            Addressables.Provide("RoR2/Base/Mage/MageFireboltBasic.prefab", bolt);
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
            HostLoop.Step();
            return classic;
        }

        static bool HoldsPrismantle(DirectorCardCategorySelection selection) => selection && selection.categories
            .Any(c => c.name == "Champions" && c.cards.Any(card => card.spawnCard == PrismantleContent.SpawnCard));

        public void Dispose()
        {
            HostLoop.Reset();
            Directory.Delete(Game.Root, true);
        }

        [Fact]
        public void LoadsAfterPantheonOnlyWhenPantheonIsThere()
        {
            Start(Enabled);
            var order = Chainloader.PluginInfos.Keys.ToList();
            Assert.True(order.IndexOf("com.Zenlelin.Pantheon") < order.IndexOf(PrismantlePlugin.Guid));
            Assert.True(Chainloader.PluginInfos[PrismantlePlugin.Guid].Instance);
            HostLoop.Reset();
            Chainloader.LoadPlugins(new[] { typeof(PrismantlePlugin).Assembly });
            Assert.False(Chainloader.PluginInfos.ContainsKey(PrismantlePlugin.Guid));
        }

        [Fact]
        public void BuildsAndRegistersTheBoss()
        {
            Start("");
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
        [InlineData(Oathfall, 1, Enabled, true)]
        [InlineData(null, 3, Enabled, true)]
        [InlineData(null, 2, Enabled, false)]
        [InlineData(Oathfall, 1, Enabled + "Oathfall = false\n", false)]
        [InlineData(null, 3, Enabled + "Third tier stages = false\n", false)]
        [InlineData(Oathfall, 1, "[Boss Monsters]\nEnabled = true\n", false)]
        public void AddsTheBossCardToEligibleStagePools(string baseName, int stageOrder, string config, bool added)
        {
            Start(config, stageOrder, baseName);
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
            Start(Enabled, 1, Oathfall);
            var classic = EnterStage(ScriptableObject.CreateInstance<DirectorCardCategorySelection>());
            typeof(ClassicStageInfo).GetMethod("RebuildCards", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(classic, new object[2]);
            Assert.Equal(1, PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null));
            // The plug-in's teardown puts the stage's own pool back and rebuilds its cards without the boss.
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[PrismantlePlugin.Guid].Instance.gameObject);
            var pool = PrismantlePoolLifetime.Current(classic);
            Assert.True(pool && PrismantleDirector.CountCards(pool, null) == 0 && classic.monsterSelection.Count == 0);
        }

        [Theory]
        [InlineData(true, Oathfall, true)]
        [InlineData(false, Oathfall, false)]
        [InlineData(true, null, false)]
        public void ForcesPrismantleAsOathfallTeleporterBoss(bool force, string baseName, bool forced)
        {
            Start(Enabled + "Force teleporter boss on Oathfall = " + force + "\n", 1, baseName);
            // A stage without a monster pool: no boss is drawn unless one is forced.
            EnterStage(null);
            var teleporter = new GameObject("Teleporter");
            teleporter.AddComponent<CombatDirector>();
            var interaction = teleporter.AddComponent<TeleporterInteraction>();
            HostLoop.Step();
            int before = PrismantleDirector.ForcedSelections;
            interaction.OnInteractionBegin(null);
            var bosses = interaction.bossGroup.combatSquad.readOnlyMembersList;
            Assert.Equal(forced, bosses.Count == 1 && bosses[0].bodyPrefab == PrismantleContent.Body);
            Assert.Equal(forced ? 1 : 0, PrismantleDirector.ForcedSelections - before);
        }
    }
}
