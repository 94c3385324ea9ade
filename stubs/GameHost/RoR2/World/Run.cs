// Stand-in for the game's run and stage: a Run gives each player a master of the chosen survivor, picks stages (PickNextStageScene) and changes scene through the network manager; each stage spawns the players' bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public GameObject lobbyBackgroundPrefab;
        public AssetReferenceGameObject lobbyBackgroundPrefabRef;

        public ulong seed;
        public int stageClearCount;
        public SceneDef nextStageScene;

        Xoroshiro128Plus nextStageRng;
        Xoroshiro128Plus stageRngGenerator;
        float runStopwatch;
        readonly Dictionary<NetworkUser, CharacterMaster> userMasters = new Dictionary<NetworkUser, CharacterMaster>();

        public int participatingPlayerCount => userMasters.Keys.Count(u => u);

        public float GetRunStopwatch() => runStopwatch;

        /// <summary>A fresh seed for a stage-scoped random generator, drawn from the run's seed.</summary>
        internal ulong NextStageSeed() => stageRngGenerator.nextUlong;

        internal static bool AnyUserHasUnlockable(UnlockableDef unlockable)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user && user.localUser != null && user.localUser.userProfile != null && user.localUser.userProfile.HasUnlockable(unlockable)) return true;
            return false;
        }

        void OnEnable()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Creates the players' masters, raises onRunStartGlobal and, on the server, picks and loads the first stage.</summary>
        void Start()
        {
            nextStageRng = new Xoroshiro128Plus(seed);
            stageRngGenerator = new Xoroshiro128Plus(seed ^ 0x5DEECE66DUL);
            if (NetworkServer.active)
                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) if (user) SetupUserMaster(user);
            onRunStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            var choices = new WeightedSelection<SceneDef>();
            foreach (SceneDef scene in SceneCatalog.allSceneDefs)
                if (scene.sceneType == SceneType.Stage && scene.stageOrder == 1 && scene.validForRandomSelection) choices.AddChoice(scene, 1f);
            PickNextStageScene(choices);
            if (nextStageScene) AdvanceStage(nextStageScene);
        }

        void FixedUpdate()
        {
            if (Stage.instance) runStopwatch += Time.fixedDeltaTime;
            if (NetworkServer.active && Stage.instance && userMasters.Count > 0 && userMasters.Values.All(m => !m || (!m.GetBody() && !m.preventGameOver)))
                BeginGameOver(StandardLoss);
        }

        /// <summary>The ending of a run lost because every player fell.</summary>
        static GameEndingDef standardLoss;
        static GameEndingDef StandardLoss
        {
            get
            {
                if (!standardLoss)
                {
                    standardLoss = ScriptableObject.CreateInstance<GameEndingDef>();
                    standardLoss.name = "StandardLoss";
                }
                return standardLoss;
            }
        }

        /// <summary>Ends the run: the ending achievements judge the run's report, then the run is gone.</summary>
        internal void BeginGameOver(GameEndingDef gameEndingDef)
        {
            AchievementManager.OnRunEnded(RunReport.Generate(this, gameEndingDef));
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            foreach (CharacterMaster master in userMasters.Values) if (master) Destroy(master.gameObject);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) if (user) user.master = null;
        }

        /// <summary>The user's master: the player team, with the body of the survivor the user prefers.</summary>
        void SetupUserMaster(NetworkUser user)
        {
            SurvivorDef survivor = user.survivorPreference ? user.survivorPreference : SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => !s.hidden && s.bodyPrefab);
            var masterObject = new GameObject("PlayerMaster");
            DontDestroyOnLoad(masterObject);
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.preventGameOver = false;
            master.bodyPrefab = survivor ? survivor.bodyPrefab : null;
            if (user.localUser != null && user.localUser.userProfile != null) master.SetLoadoutServer(user.localUser.userProfile.loadout);
            userMasters[user] = master;
            user.master = master;
        }

        /// <summary>Draws the next stage from the choices into nextStageScene; with no choice it is left as it was.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PickNextStageScene(WeightedSelection<SceneDef> choices)
        {
            if (choices.Count > 0) nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
        }

        /// <summary>Leaves the current stage (counting it as cleared) for the given scene.</summary>
        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage) stageClearCount++;
            NetworkManagerSystem.singleton.ServerChangeScene(nextScene.cachedName);
        }

        /// <summary>
        /// After a scene change: a stage scene gets its Stage (which places the players), and the
        /// stage after it is picked from the scene's destinations, else from the registered stages
        /// of the next stage order.
        /// </summary>
        internal void OnServerSceneChanged(string sceneName)
        {
            SceneDef scene = SceneInfo.instance ? SceneInfo.instance.sceneDef : SceneCatalog.GetSceneDefFromSceneName(sceneName);
            if (!scene || scene.sceneType != SceneType.Stage) return;
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = scene;
            var choices = new WeightedSelection<SceneDef>();
            if (scene.destinationsGroup) scene.destinationsGroup.AddToWeightedSelection(choices);
            if (choices.Count == 0)
                foreach (SceneDef candidate in SceneCatalog.allSceneDefs)
                    if (candidate.sceneType == SceneType.Stage && candidate.stageOrder == scene.stageOrder + 1 && candidate.validForRandomSelection) choices.AddChoice(candidate, 1f);
            PickNextStageScene(choices);
        }

        internal IEnumerable<KeyValuePair<NetworkUser, CharacterMaster>> playerMasters => userMasters;
    }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;

        void OnEnable()
        {
            instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// On the server each player's body appears at a free spawn point (else the origin); each
        /// local user gets a camera rig and a HUD; then onStageStartGlobal is raised.
        /// </summary>
        void Start()
        {
            if (NetworkServer.active && Run.instance && !sceneDef.suppressPlayerEntry)
                foreach (KeyValuePair<NetworkUser, CharacterMaster> player in Run.instance.playerMasters)
                    if (player.Value && player.Value.bodyPrefab) SpawnPlayer(player.Value);
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                CameraRigController.Create(user);
                UI.HUD.Create(user);
            }
            onStageStartGlobal?.Invoke(this);
        }

        static void SpawnPlayer(CharacterMaster master)
        {
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            SpawnPoint point = SpawnPoint.readOnlyInstancesList.FirstOrDefault(p => p && !p.consumed);
            if (point)
            {
                point.consumed = true;
                position = point.transform.position;
                rotation = point.transform.rotation;
            }
            master.Respawn(position, rotation);
        }
    }
}
