// Stand-in for the game's definition assets (survivors, unlockables, endings, artifacts, expansions) and the run's artifact switches and end report.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;
    }

    public partial class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public Func<string> getHowToUnlockString;
        public Func<string> getUnlockedString;
    }

    public partial class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    public partial class ArtifactDef : ScriptableObject
    {
    }

    /// <summary>Which artifacts are on for the run; changes are announced so the stage can rebuild its cards.</summary>
    public partial class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        internal static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal;
        internal static event Action<RunArtifactManager, ArtifactDef> onArtifactDisabledGlobal;

        readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts.Contains(artifactDef);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (!NetworkServer.active || !artifactDef || IsArtifactEnabled(artifactDef) == newEnabled) return;
            if (newEnabled)
            {
                enabledArtifacts.Add(artifactDef);
                onArtifactEnabledGlobal?.Invoke(this, artifactDef);
            }
            else
            {
                enabledArtifacts.Remove(artifactDef);
                onArtifactDisabledGlobal?.Invoke(this, artifactDef);
            }
        }
    }

    /// <summary>How a run ended and who played what.</summary>
    public partial class RunReport
    {
        public partial class PlayerInfo
        {
            public NetworkUser networkUser;
            public BodyIndex bodyIndex = BodyIndex.None;
            public bool isDead;
        }

        public GameEndingDef gameEnding;
        private PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();

        /// <summary>The info of the player that the local user played.</summary>
        public PlayerInfo FindPlayerInfo(LocalUser localUser)
        {
            if (localUser == null) return null;
            return playerInfos.FirstOrDefault(p => p != null && p.networkUser && p.networkUser.localUser == localUser);
        }

        internal static RunReport Generate(Run run, GameEndingDef ending)
        {
            var report = new RunReport { gameEnding = ending };
            report.playerInfos = run.playerMasters.Where(p => p.Key).Select(p => new PlayerInfo
            {
                networkUser = p.Key,
                bodyIndex = p.Value && p.Value.bodyPrefab && p.Value.bodyPrefab.GetComponent<CharacterBody>()
                    ? p.Value.bodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None,
                isDead = !p.Value || !p.Value.GetBody()
            }).ToArray();
            return report;
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public partial class ExpansionDef : ScriptableObject
    {
    }

    /// <summary>Marks an object as needing an expansion; the stand-in has no expansions, so it gates nothing.</summary>
    public partial class ExpansionRequirementComponent : MonoBehaviour
    {
    }
}

namespace RoR2.ConVar
{
    /// <summary>A console variable read as a string.</summary>
    public abstract partial class BaseConVar
    {
        public abstract string GetString();
    }
}
