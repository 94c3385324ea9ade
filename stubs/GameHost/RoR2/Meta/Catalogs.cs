// Stand-in for the game's content catalogs (bodies, masters, survivors, scenes, unlockables, music, game modes): each holds what was registered when the game loaded and looks it up by name or index.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public enum GameModeIndex
    {
    }

    public static partial class BodyCatalog
    {
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        internal static void Init(IEnumerable<GameObject> prefabs)
        {
            bodyPrefabs = prefabs.Where(p => p).Distinct().ToArray();
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                var body = bodyPrefabs[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodyPrefabs.Length; i++)
                if (bodyPrefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            BodyIndex index = FindBodyIndex(bodyName);
            return index == BodyIndex.None ? null : bodyPrefabs[(int)index];
        }

        internal static GameObject GetBodyPrefab(BodyIndex index)
        {
            return index >= 0 && (int)index < bodyPrefabs.Length ? bodyPrefabs[(int)index] : null;
        }
    }

    public static partial class MasterCatalog
    {
        static GameObject[] masterPrefabs = Array.Empty<GameObject>();

        internal static void Init(IEnumerable<GameObject> prefabs)
        {
            masterPrefabs = prefabs.Where(p => p).Distinct().ToArray();
        }

        public static GameObject FindMasterPrefab(string name)
        {
            return masterPrefabs.FirstOrDefault(p => p.name == name);
        }
    }

    public static partial class SurvivorCatalog
    {
        public static SurvivorDef[] allSurvivorDefs { get; private set; } = Array.Empty<SurvivorDef>();

        public static int survivorCount => allSurvivorDefs.Length;

        /// <summary>Survivors are listed by their desired sort position, then in registration order.</summary>
        internal static void Init(IEnumerable<SurvivorDef> defs)
        {
            allSurvivorDefs = defs.Where(d => d).Distinct().OrderBy(d => d.desiredSortPosition).ToArray();
        }
    }

    public static partial class SceneCatalog
    {
        static SceneDef[] sceneDefs = Array.Empty<SceneDef>();

        /// <summary>The SceneDef of the scene most recently made active, if it has one.</summary>
        public static SceneDef mostRecentSceneDef { get; private set; }

        internal static IReadOnlyList<SceneDef> allSceneDefs => sceneDefs;

        internal static void Init(IEnumerable<SceneDef> defs)
        {
            sceneDefs = defs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < sceneDefs.Length; i++) sceneDefs[i].sceneDefIndex = i;
            mostRecentSceneDef = null;
        }

        public static SceneDef GetSceneDefFromSceneName(string sceneName)
        {
            return sceneDefs.FirstOrDefault(d => d.cachedName == sceneName) ?? sceneDefs.FirstOrDefault(d => d.baseSceneName == sceneName);
        }

        public static SceneDef FindSceneDef(string sceneName) => GetSceneDefFromSceneName(sceneName);

        internal static void OnActiveSceneChanged(string sceneName)
        {
            SceneDef def = GetSceneDefFromSceneName(sceneName);
            if (def) mostRecentSceneDef = def;
        }
    }

    public static partial class UnlockableCatalog
    {
        static readonly Dictionary<string, UnlockableDef> byName = new Dictionary<string, UnlockableDef>();

        internal static void Init(IEnumerable<UnlockableDef> defs)
        {
            byName.Clear();
            foreach (UnlockableDef def in defs)
                if (def && !string.IsNullOrEmpty(def.cachedName)) byName[def.cachedName] = def;
        }

        public static UnlockableDef GetUnlockableDef(string name)
        {
            return name != null && byName.TryGetValue(name, out UnlockableDef def) ? def : null;
        }
    }

    internal static class MusicTrackCatalog
    {
        internal static void Init(IEnumerable<MusicTrackDef> defs)
        {
            int index = 0;
            foreach (MusicTrackDef def in defs.Where(d => d).Distinct()) def.catalogIndex = index++;
        }
    }

    /// <summary>The game modes are run prefabs; the stand-in has the one classic mode.</summary>
    public static partial class GameModeCatalog
    {
        static Run[] gameModes = Array.Empty<Run>();

        internal static void Init()
        {
            var classic = new GameObject("ClassicRun");
            classic.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(classic);
            var run = classic.AddComponent<Run>();
            // Its lobby background, a vanilla asset, given directly and by address.
            run.lobbyBackgroundPrefabRef = new UnityEngine.AddressableAssets.AssetReferenceGameObject { AssetGUID = ContentManagement.Vanilla.classicLobbyBackground };
            run.lobbyBackgroundPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(run.lobbyBackgroundPrefabRef.AssetGUID).WaitForCompletion();
            gameModes = new[] { run };
        }

        public static Run GetGameModePrefabComponent(GameModeIndex index)
        {
            return (int)index >= 0 && (int)index < gameModes.Length ? gameModes[(int)index] : null;
        }

        public static Run FindGameModePrefabComponent(string name)
        {
            return gameModes.FirstOrDefault(r => r.name == name);
        }
    }
}
