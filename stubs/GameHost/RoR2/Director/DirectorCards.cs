// Stand-in for the game's spawn cards and card pools: cards name what to spawn and its price; selections and pools group them by weight.
using System;
using System.Linq;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    /// <summary>A value range, read as [min, max].</summary>
    [Serializable]
    public partial struct RangeFloat
    {
        public float min;
        public float max;

        internal float RandomValue(Xoroshiro128Plus rng) => min + (max - min) * rng.nextNormalizedFloat;
    }

    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public int directorCreditCost;
        public bool occupyPosition;

        /// <summary>Places a copy of the prefab; returns the object that now stands for the spawn, or null.</summary>
        internal virtual GameObject Spawn(Vector3 position, Quaternion rotation, TeamIndex team)
        {
            if (!prefab) return null;
            GameObject spawned = Instantiate(prefab, position, rotation);
            if (!spawned.activeSelf) spawned.SetActive(true);
            return spawned;
        }
    }

    public partial class CharacterSpawnCard : SpawnCard
    {
        public bool forbiddenAsBoss;
        public bool noElites;

        /// <summary>Creates the master and its body standing at the position; returns the master's object.</summary>
        internal override GameObject Spawn(Vector3 position, Quaternion rotation, TeamIndex team)
        {
            if (!prefab) return null;
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = prefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true
            }.Perform();
            return master ? master.gameObject : null;
        }
    }

    public partial class InteractableSpawnCard : SpawnCard
    {
    }

    /// <summary>One card of a director's deck: a spawn card, its weight and when it may be drawn.</summary>
    [Serializable]
    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;
        public UnlockableDef requiredUnlockableDef;
        public UnlockableDef forbiddenUnlockableDef;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool CardIsValid() => spawnCard && spawnCard.prefab;

        /// <summary>
        /// Drawable now: enough stages cleared, and the required unlockable (if any) owned and the
        /// forbidden one (if any) not owned by a player of the run.
        /// </summary>
        public bool IsAvailable()
        {
            int cleared = Run.instance ? Run.instance.stageClearCount : 0;
            if (cleared < minimumStageCompletions) return false;
            if (requiredUnlockableDef && !Run.AnyUserHasUnlockable(requiredUnlockableDef)) return false;
            if (forbiddenUnlockableDef && Run.AnyUserHasUnlockable(forbiddenUnlockableDef)) return false;
            return true;
        }
    }

    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public partial struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = Array.Empty<Category>();

        /// <summary>Every valid, available card, weighted by its category's share times its own weight.</summary>
        internal WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (Category category in categories)
            {
                if (category.cards == null || category.selectionWeight <= 0f) continue;
                DirectorCard[] usable = category.cards.Where(c => c != null && c.CardIsValid() && c.IsAvailable()).ToArray();
                float total = usable.Sum(c => (float)c.selectionWeight);
                if (total <= 0f) continue;
                foreach (DirectorCard card in usable)
                    if (card.selectionWeight > 0) selection.AddChoice(card, category.selectionWeight * card.selectionWeight / total);
            }
            return selection;
        }
    }

    /// <summary>A stage's pool of card selections in weighted categories; entries can hinge on expansions.</summary>
    public partial class DccsPool : ScriptableObject
    {
        [Serializable]
        public partial class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight;
        }

        [Serializable]
        public partial class ConditionalPoolEntry : PoolEntry
        {
            public ExpansionDef[] requiredExpansions = Array.Empty<ExpansionDef>();
        }

        [Serializable]
        public partial class Category
        {
            public string name;
            public float categoryWeight;
            public PoolEntry[] alwaysIncluded = Array.Empty<PoolEntry>();
            public ConditionalPoolEntry[] includedIfConditionsMet = Array.Empty<ConditionalPoolEntry>();
            public PoolEntry[] includedIfNoConditionsMet = Array.Empty<PoolEntry>();
        }

        public Category[] poolCategories = Array.Empty<Category>();

        /// <summary>
        /// The entries a draw can land on, with their weights: each category's always-included
        /// entries and those whose required expansions are all enabled (the stand-in enables
        /// none), or, when none of those qualifies, its fallback entries; each category's share is
        /// its weight spread over its entries.
        /// </summary>
        internal WeightedSelection<DirectorCardCategorySelection> GenerateWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCardCategorySelection>();
            foreach (Category category in poolCategories)
            {
                if (category == null || category.categoryWeight <= 0f) continue;
                var entries = (category.alwaysIncluded ?? Array.Empty<PoolEntry>()).ToList();
                var met = (category.includedIfConditionsMet ?? Array.Empty<ConditionalPoolEntry>())
                    .Where(e => e != null && (e.requiredExpansions == null || e.requiredExpansions.All(x => !x))).ToList();
                entries.AddRange(met);
                if (met.Count == 0) entries.AddRange(category.includedIfNoConditionsMet ?? Array.Empty<PoolEntry>());
                entries.RemoveAll(e => e == null || !e.dccs || e.weight <= 0f);
                float total = entries.Sum(e => e.weight);
                foreach (PoolEntry entry in entries) selection.AddChoice(entry.dccs, category.categoryWeight * entry.weight / total);
            }
            return selection;
        }
    }

    /// <summary>The scene's spawn service: places spawn cards on the ground graph near a target.</summary>
    public partial class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance
        {
            Standard,
            Close
        }

        public static DirectorCore instance { get; private set; }

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// A point for the card between minDistance and maxDistance from the centre: a random open
        /// node of the card's graph in that ring (nodes that forbid character spawns are skipped
        /// for characters), or, without a graph or node, a random point on the ring itself.
        /// </summary>
        internal Vector3 FindSpawnPosition(SpawnCard card, Vector3 center, float minDistance, float maxDistance, Xoroshiro128Plus rng)
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(card.nodeGraphType) : null;
            if (graph)
            {
                NodeFlags forbidden = card is CharacterSpawnCard ? NodeFlags.NoCharacterSpawn : NodeFlags.None;
                var nodes = graph.GetActiveNodesForHullMaskWithFlagConditions((HullMask)(1 << (int)card.hullSize), NodeFlags.None, forbidden)
                    .Where(n => graph.GetNodePosition(n, out Vector3 p) && InRing(p, center, minDistance, maxDistance)).ToList();
                if (nodes.Count > 0 && graph.GetNodePosition(nodes[rng.RangeInt(0, nodes.Count)], out Vector3 position)) return position;
            }
            if (float.IsInfinity(maxDistance)) return center;
            float angle = rng.nextNormalizedFloat * Mathf.PI * 2f;
            float distance = Mathf.Lerp(minDistance, maxDistance, rng.nextNormalizedFloat);
            return center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
        }

        static bool InRing(Vector3 position, Vector3 center, float min, float max)
        {
            float distance = Vector3.Distance(position, center);
            return distance >= min && distance <= max;
        }
    }
}
