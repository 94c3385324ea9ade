// Stand-in for the game's scene population: MasterSummon makes a master and its body; the scene director places the teleporter and spends the stage's starting credits; a loaded stage scene gets the objects a stage scene holds (a vanilla stage also its ground and monster pool).
using System;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    /// <summary>Creates a master from a prefab, on a team, with optional copied items and owner, and spawns its body.</summary>
    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool? useAmbientLevel;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public GameObject summonerBodyObject;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;

        /// <summary>
        /// The master's team is the override, else the summoner's, else its own. The callback runs
        /// before the body appears. Null when the prefab has no master.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            GameObject go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            if (!go.activeSelf) go.SetActive(true);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            if (!master)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summoner && summoner.teamComponent) master.teamIndex = summoner.teamComponent.teamIndex;
            if (summoner && summoner.master && master.minionOwnership) master.minionOwnership.SetOwner(summoner.master);
            if (inventoryToCopy && master.inventory) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter ?? (_ => true));
            preSpawnSetupCallback?.Invoke(master);
            if (NetworkServer.active && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            master.Respawn(position, rotation);
            return master;
        }
    }

    /// <summary>At the start of a stage (server): places the teleporter and spends the stage's interactable and monster credits.</summary>
    public partial class SceneDirector : MonoBehaviour
    {
        public SpawnCard teleporterSpawnCard;
        public bool usePlacedSpawnPoints;
        public DirectorCard lumerianEgg;
        public float expRewardCoefficient = 1f;
        public float eliteBias = 1f;
        public float spawnDistanceMultiplier = 1f;

        Xoroshiro128Plus rng;

        void Start()
        {
            if (!NetworkServer.active) return;
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.NextStageSeed() : (ulong)DateTime.UtcNow.Ticks);
            PlaceTeleporter();
            ClassicStageInfo stage = ClassicStageInfo.instance;
            if (!stage) return;
            Spend(stage.interactableSelection, stage.sceneDirectorInteractibleCredits, TeamIndex.None);
            if (!SceneInfo.instance || !SceneInfo.instance.sceneDef || !SceneInfo.instance.sceneDef.suppressNpcEntry)
                Spend(stage.monsterSelection, stage.sceneDirectorMonsterCredits, TeamIndex.Monster);
        }

        /// <summary>On a ground node flagged for teleporters if there is one, else at the scene's origin.</summary>
        void PlaceTeleporter()
        {
            if (!teleporterSpawnCard || TeleporterInteraction.instance) return;
            Vector3 position = Vector3.zero;
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (graph)
            {
                var sites = graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, Navigation.NodeFlags.TeleporterOK, Navigation.NodeFlags.None);
                if (sites.Count > 0) graph.GetNodePosition(sites[rng.RangeInt(0, sites.Count)], out position);
            }
            teleporterSpawnCard.Spawn(position, Quaternion.identity, TeamIndex.None);
        }

        /// <summary>Draws cards and places them anywhere on the stage until the credit no longer pays for any.</summary>
        void Spend(WeightedSelection<DirectorCard> cards, int credits, TeamIndex team)
        {
            DirectorCore core = DirectorCore.instance;
            for (int guard = 0; guard < 1000 && cards.Count > 0; guard++)
            {
                var affordable = new WeightedSelection<DirectorCard>();
                for (int i = 0; i < cards.Count; i++)
                {
                    var choice = cards.GetChoice(i);
                    if (choice.value != null && choice.value.cost <= credits && choice.value.CardIsValid()) affordable.AddChoice(choice.value, choice.weight);
                }
                if (affordable.Count == 0) return;
                DirectorCard card = affordable.Evaluate(rng.nextNormalizedFloat);
                Vector3 position = core ? core.FindSpawnPosition(card.spawnCard, Vector3.zero, 0f, float.PositiveInfinity, rng) : Vector3.zero;
                card.spawnCard.Spawn(position, Quaternion.identity, team);
                credits -= Math.Max(1, card.cost);
            }
        }
    }

    /// <summary>What the stand-in puts into a scene it loads for a catalogued stage: the scene info, the stage's director settings and the directors, and a vanilla stage's ground.</summary>
    internal static class StageScene
    {
        internal static void Populate(Scene scene)
        {
            SceneDef def = SceneCatalog.GetSceneDefFromSceneName(scene.name);
            if (!def || def.sceneType != SceneType.Stage || SceneInfo.instance) return;
            var info = new GameObject("SceneInfo");
            SceneManager.MoveGameObjectToScene(info, scene);
            info.AddComponent<SceneInfo>();
            var classic = info.AddComponent<ClassicStageInfo>();
            if (Vanilla.monsterPools.TryGetValue(def, out DccsPool pool)) classic.SetMonsterDCCSP(pool);
            if (Vanilla.stageTerrain.TryGetValue(def, out GameObject terrain)) SceneManager.MoveGameObjectToScene(UnityEngine.Object.Instantiate(terrain), scene);
            var director = new GameObject("Director");
            SceneManager.MoveGameObjectToScene(director, scene);
            director.AddComponent<DirectorCore>();
            var sceneDirector = director.AddComponent<SceneDirector>();
            if (Vanilla.sceneDefs.Contains(def)) sceneDirector.teleporterSpawnCard = Vanilla.teleporterSpawnCard;
            director.AddComponent<CombatDirector>();
        }
    }
}
