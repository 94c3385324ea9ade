// Stand-in for the game's scene descriptions: SceneDef and scene groups as data, SceneInfo as the loaded scene's singleton that knows its SceneDef and navigation graphs.
using System;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public enum SceneType
    {
        Invalid = -1,
        Stage
    }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneNameOverride;
        public SceneType sceneType = SceneType.Invalid;
        public int stageOrder;
        public string nameToken;
        public string subtitleToken;
        public bool validForRandomSelection = true;
        public bool shouldIncludeInLogbook = true;
        public bool filterOutOfBazaar;
        public bool allowItemsToSpawnObjects;
        public bool suppressPlayerEntry;
        public bool suppressNpcEntry;
        public Color environmentColor;
        public SceneCollection destinationsGroup;
        public SceneCollection loopedDestinationsGroup;
        public MusicTrackDef mainTrack;
        public MusicTrackDef bossTrack;

        public int sceneDefIndex { get; internal set; } = -1;

        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride;
    }

    /// <summary>A weighted group of scenes a stage can lead to.</summary>
    public partial class SceneCollection : ScriptableObject
    {
        [Serializable]
        public partial struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        public SceneEntry[] sceneEntries = Array.Empty<SceneEntry>();

        /// <summary>Adds every usable entry to the selection.</summary>
        internal void AddToWeightedSelection(WeightedSelection<SceneDef> selection)
        {
            foreach (SceneEntry entry in sceneEntries)
                if (entry.sceneDef && entry.weight > 0f) selection.AddChoice(entry.sceneDef, entry.weight);
        }
    }

    /// <summary>The loaded scene's description: its SceneDef (found by the scene's name) and its ground and air graphs.</summary>
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        private NodeGraph groundNodesAsset;
        private NodeGraph airNodesAsset;
        public MapNodeGroup groundNodeGroup;
        public MapNodeGroup airNodeGroup;

        public SceneDef sceneDef { get; private set; }

        public NodeGraph groundNodes => groundNodesAsset ? groundNodesAsset : groundNodeGroup ? groundNodeGroup.nodeGraph : null;
        public NodeGraph airNodes => airNodesAsset ? airNodesAsset : airNodeGroup ? airNodeGroup.nodeGraph : null;

        void Awake()
        {
            sceneDef = SceneCatalog.GetSceneDefFromSceneName(gameObject.scene.name);
        }

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        internal NodeGraph GetNodeGraph(MapNodeGroup.GraphType type)
        {
            return type == MapNodeGroup.GraphType.Air ? airNodes : groundNodes;
        }
    }

    /// <summary>Scenes where entering is allowed despite a missing expansion; the stand-in has no expansions and so waives none.</summary>
    internal static class ExpansionWaiver
    {
        static SceneDef[] permittedStages;

        static void Init()
        {
            permittedStages = Array.Empty<SceneDef>();
        }
    }
}
