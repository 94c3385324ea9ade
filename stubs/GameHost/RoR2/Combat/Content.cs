// Stand-in for the game's own content packs: blank definitions, named after their members, for the buffs, items, endings and
// artifacts the plug-ins name. The catalogs index them ahead of the plug-ins' own; what a buff or item does lives in the
// rules that read it (CharacterBody.RecalculateStats, HealthComponent.TakeDamage, DotController). A definition is made
// again when it was destroyed (HostLoop.Reset drops every object), so the game's content outlives a reset.
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            static BuffDef hiddenInvincibility, immune, slow50, bleeding;

            public static BuffDef HiddenInvincibility => Buff(ref hiddenInvincibility, nameof(HiddenInvincibility), false, false);
            public static BuffDef Immune => Buff(ref immune, nameof(Immune), false, false);
            public static BuffDef Slow50 => Buff(ref slow50, nameof(Slow50), false, true);
            public static BuffDef Bleeding => Buff(ref bleeding, nameof(Bleeding), true, true);

            internal static BuffDef[] all => new[] { HiddenInvincibility, Immune, Slow50, Bleeding };

            internal static BuffDef Buff(ref BuffDef def, string name, bool canStack, bool isDebuff)
            {
                if (!def)
                {
                    def = Blank<BuffDef>(name);
                    def.canStack = canStack;
                    def.isDebuff = isDebuff;
                }
                return def;
            }
        }

        public static partial class Items
        {
            static ItemDef boostHp, boostDamage, syringe, hoof, critGlasses, healOnCrit, bleedOnHit, secondarySkillMagazine;

            public static ItemDef BoostHp => Item(ref boostHp, nameof(BoostHp));
            public static ItemDef BoostDamage => Item(ref boostDamage, nameof(BoostDamage));
            public static ItemDef Syringe => Item(ref syringe, nameof(Syringe));
            public static ItemDef Hoof => Item(ref hoof, nameof(Hoof));
            public static ItemDef CritGlasses => Item(ref critGlasses, nameof(CritGlasses));
            public static ItemDef HealOnCrit => Item(ref healOnCrit, nameof(HealOnCrit));
            public static ItemDef BleedOnHit => Item(ref bleedOnHit, nameof(BleedOnHit));
            public static ItemDef SecondarySkillMagazine => Item(ref secondarySkillMagazine, nameof(SecondarySkillMagazine));

            internal static ItemDef[] all => new[] { BoostHp, BoostDamage, Syringe, Hoof, CritGlasses, HealOnCrit, BleedOnHit, SecondarySkillMagazine };

            static ItemDef Item(ref ItemDef def, string name)
            {
                if (!def)
                    def = Blank<ItemDef>(name);
                return def;
            }
        }

        public static partial class GameEndings
        {
            static GameEndingDef mainEnding, obliterationEnding;

            public static GameEndingDef MainEnding => Ending(ref mainEnding, nameof(MainEnding), true);
            public static GameEndingDef ObliterationEnding => Ending(ref obliterationEnding, nameof(ObliterationEnding), true);

            internal static GameEndingDef Ending(ref GameEndingDef def, string name, bool isWin)
            {
                if (!def)
                {
                    def = Blank<GameEndingDef>(name);
                    def.isWin = isWin;
                }
                return def;
            }
        }

        public static partial class Artifacts
        {
            static ArtifactDef mixEnemy;

            public static ArtifactDef MixEnemy => mixEnemy ? mixEnemy : mixEnemy = Blank<ArtifactDef>(nameof(MixEnemy));
        }

        static DirectorCardCategorySelection mixEnemyCards;

        /// <summary>The monster cards of the mixed-enemies artifact: the game fills it from its assets, so it stays empty here.</summary>
        public static DirectorCardCategorySelection mixEnemyMonsterCards => mixEnemyCards ? mixEnemyCards : mixEnemyCards = Blank<DirectorCardCategorySelection>(nameof(mixEnemyMonsterCards));

        internal static T Blank<T>(string name) where T : ScriptableObject
        {
            // Each definition here is created at first use and gets only its name, plus the
            // stacking, debuff or win flags passed to Buff and Ending. In the game, these
            // definitions come loaded from its content assets, so every other field here, such as
            // an icon or a colour, stays at its default.
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Buffs
        {
            static BuffDef fracture;

            public static BuffDef Fracture => RoR2Content.Buffs.Buff(ref fracture, nameof(Fracture), true, true);

            internal static BuffDef[] all => new[] { Fracture };
        }

        public static partial class GameEndings
        {
            static GameEndingDef voidEnding;

            public static GameEndingDef VoidEnding => RoR2Content.GameEndings.Ending(ref voidEnding, nameof(VoidEnding), true);
        }
    }
}
