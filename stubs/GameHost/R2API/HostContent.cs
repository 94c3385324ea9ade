// Stand-in for the game's content packs: what the plug-ins registered through R2API, read by the catalogs when the game loads.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    internal static partial class HostContent
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        public static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        public static readonly List<GameObject> effectPrefabs = new List<GameObject>();
        public static readonly List<GameObject> networkedObjectPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static readonly List<Type> entityStateTypes = new List<Type>();
        public static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static readonly List<MusicTrackDef> musicTrackDefs = new List<MusicTrackDef>();
        public static readonly List<GameEndingDef> gameEndingDefs = new List<GameEndingDef>();
        public static readonly Dictionary<string, string> languageTokens = new Dictionary<string, string>();

        // A game start begins with nothing registered.
        internal static void Clear()
        {
            foreach (var list in new System.Collections.IList[] { bodyPrefabs, masterPrefabs, projectilePrefabs, effectPrefabs, networkedObjectPrefabs, survivorDefs,
                skillDefs, skillFamilies, entityStateTypes, sceneDefs, buffDefs, itemDefs, unlockableDefs, musicTrackDefs, gameEndingDefs })
                list.Clear();
            languageTokens.Clear();
        }
    }
}
