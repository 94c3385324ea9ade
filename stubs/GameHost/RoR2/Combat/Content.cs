// Stand-in for the game's own content packs: blank definitions, named after their members, for the buffs, items, endings and
// artifacts the plug-ins name. The catalogs index them ahead of the plug-ins' own; what a buff or item does lives in the
// rules that read it (CharacterBody.RecalculateStats, HealthComponent.TakeDamage, DotController).
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Buff(nameof(HiddenInvincibility), false, false);
            public static readonly BuffDef Immune = Buff(nameof(Immune), false, false);
            public static readonly BuffDef Slow50 = Buff(nameof(Slow50), false, true);
            public static readonly BuffDef Bleeding = Buff(nameof(Bleeding), true, true);

            internal static readonly BuffDef[] all = { HiddenInvincibility, Immune, Slow50, Bleeding };

            internal static BuffDef Buff(string name, bool canStack, bool isDebuff)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = canStack;
                def.isDebuff = isDebuff;
                return def;
            }
        }

        public static partial class Items
        {
            public static readonly ItemDef BoostHp = Item(nameof(BoostHp));
            public static readonly ItemDef BoostDamage = Item(nameof(BoostDamage));
            public static readonly ItemDef Syringe = Item(nameof(Syringe));
            public static readonly ItemDef Hoof = Item(nameof(Hoof));
            public static readonly ItemDef CritGlasses = Item(nameof(CritGlasses));
            public static readonly ItemDef HealOnCrit = Item(nameof(HealOnCrit));
            public static readonly ItemDef BleedOnHit = Item(nameof(BleedOnHit));
            public static readonly ItemDef SecondarySkillMagazine = Item(nameof(SecondarySkillMagazine));

            internal static readonly ItemDef[] all = { BoostHp, BoostDamage, Syringe, Hoof, CritGlasses, HealOnCrit, BleedOnHit, SecondarySkillMagazine };

            static ItemDef Item(string name)
            {
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                return def;
            }
        }

        public static partial class GameEndings
        {
            public static readonly GameEndingDef MainEnding = Ending(nameof(MainEnding), true);
            public static readonly GameEndingDef ObliterationEnding = Ending(nameof(ObliterationEnding), false);

            internal static GameEndingDef Ending(string name, bool isWin)
            {
                GameEndingDef def = ScriptableObject.CreateInstance<GameEndingDef>();
                def.name = name;
                def.isWin = isWin;
                return def;
            }
        }

        public static partial class Artifacts
        {
            public static readonly ArtifactDef MixEnemy = Artifact(nameof(MixEnemy));

            static ArtifactDef Artifact(string name)
            {
                ArtifactDef def = ScriptableObject.CreateInstance<ArtifactDef>();
                def.name = name;
                return def;
            }
        }

        /// <summary>The monster cards of the mixed-enemies artifact: the game fills it from its assets, so it stays empty here.</summary>
        public static readonly DirectorCardCategorySelection mixEnemyMonsterCards = Blank();

        static DirectorCardCategorySelection Blank()
        {
            DirectorCardCategorySelection cards = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            cards.name = nameof(mixEnemyMonsterCards);
            return cards;
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef Fracture = RoR2Content.Buffs.Buff(nameof(Fracture), true, true);

            internal static readonly BuffDef[] all = { Fracture };
        }

        public static partial class GameEndings
        {
            public static readonly GameEndingDef VoidEnding = RoR2Content.GameEndings.Ending(nameof(VoidEnding), true);
        }
    }
}
