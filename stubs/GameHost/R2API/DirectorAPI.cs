// Stand-in for R2API's DirectorAPI: lets plug-ins change a stage's monster pools and the mixed pool of the
// mixed-enemies artifact when the stage's cards are built.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static partial class DirectorAPI
    {
        public enum MonsterCategory
        {
            Champions
        }

        public partial class DirectorCardHolder
        {
            public DirectorCard Card { get; set; }
            public MonsterCategory MonsterCategory { get; set; }
        }

        public partial struct StageInfo
        {
            public string CustomStageName;
        }

        // Called for each stage with its monster pool, the monsters to add to the mixed pool, and the stage.
        public static event Action<DccsPool, List<DirectorCardHolder>, StageInfo> MonsterActions;

        // The mixed-enemies pool of the current stage: the game's mixed pool plus what the plug-ins added.
        static DirectorCardCategorySelection _dccsMixEnemyArtifact;

        static readonly FieldInfo monsterPool = typeof(ClassicStageInfo).GetField("monsterDccsPool", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Runs the plug-ins' monster actions on the stage; ClassicStageInfo calls it while it builds its cards.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ApplyChanges(ClassicStageInfo stage)
        {
            var mix = new List<DirectorCardHolder>();
            var info = new StageInfo { CustomStageName = stage ? stage.gameObject.scene.name : null };
            MonsterActions?.Invoke(stage ? (DccsPool)monsterPool.GetValue(stage) : null, mix, info);
            var source = RoR2Content.mixEnemyMonsterCards;
            var mixed = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            mixed.name = (source ? source.name : "MixEnemy") + " (R2API)";
            mixed.categories = source && source.categories != null
                ? source.categories.Select(c => new DirectorCardCategorySelection.Category { name = c.name, selectionWeight = c.selectionWeight, cards = c.cards?.ToArray() }).ToArray()
                : new DirectorCardCategorySelection.Category[0];
            foreach (var holder in mix) AddCard(mixed, holder);
            _dccsMixEnemyArtifact = mixed;
        }

        // Adds the holder's card to the category of its kind, which is created when the selection lacks it.
        static void AddCard(DirectorCardCategorySelection selection, DirectorCardHolder holder)
        {
            string category = holder.MonsterCategory.ToString();
            var categories = selection.categories ?? new DirectorCardCategorySelection.Category[0];
            int index = Array.FindIndex(categories, c => c.name == category);
            if (index < 0)
            {
                categories = categories.Append(new DirectorCardCategorySelection.Category { name = category, selectionWeight = 1, cards = new DirectorCard[0] }).ToArray();
                index = categories.Length - 1;
            }
            categories[index].cards = (categories[index].cards ?? new DirectorCard[0]).Append(holder.Card).ToArray();
            selection.categories = categories;
        }

        public static partial class Helpers
        {
            // Adds the monster to every selection of the pool that canAdd accepts (family selections only when asked),
            // and to the mixed pool's list when one is given.
            public static void AddNewMonster(DccsPool dccsPool, List<DirectorCardHolder> mixEnemyArtifactMonsters, DirectorCardHolder cardHolder,
                bool addToFamilies, Predicate<DirectorCardCategorySelection> canAdd)
            {
                if (dccsPool && dccsPool.poolCategories != null)
                    foreach (var category in dccsPool.poolCategories)
                    {
                        if (category == null || !addToFamilies && category.name == "Family") continue;
                        var entries = (category.alwaysIncluded ?? new DccsPool.PoolEntry[0])
                            .Concat(category.includedIfConditionsMet ?? new DccsPool.ConditionalPoolEntry[0])
                            .Concat(category.includedIfNoConditionsMet ?? new DccsPool.PoolEntry[0]);
                        foreach (var entry in entries)
                            if (entry != null && entry.dccs && (canAdd == null || canAdd(entry.dccs))) AddCard(entry.dccs, cardHolder);
                    }
                mixEnemyArtifactMonsters?.Add(cardHolder);
            }
        }
    }
}
