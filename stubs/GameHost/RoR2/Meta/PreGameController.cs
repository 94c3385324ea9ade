// Stand-in for the game's lobby controller: exists in the lobby while hosting; StartRun creates the run of the selected game mode with the lobby's seed.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ConVar;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class PreGameController : NetworkBehaviour
    {
        /// <summary>The selected game mode, by the name of its run prefab.</summary>
        public partial class GameModeConVar : BaseConVar
        {
            public static readonly GameModeConVar instance = new GameModeConVar();

            string value = "ClassicRun";

            public override string GetString() => value;
        }

        public static PreGameController instance { get; private set; }

        public ulong runSeed = (ulong)DateTime.UtcNow.Ticks;

        /// <summary>The lobby: the controller and a survivor mannequin per player, each showing the player's choice (the first listed survivor until one is chosen).</summary>
        internal static PreGameController Create()
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                if (!user.survivorPreference) user.survivorPreference = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => !s.hidden);
                new GameObject("SurvivorMannequinSlot").AddComponent<SurvivorMannequinSlotController>().networkUser = user;
            }
            return new GameObject("PreGameController").AddComponent<PreGameController>();
        }

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Starts the run (server only): a copy of the game mode's run prefab, seeded with runSeed; the lobby controller then goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartRun()
        {
            if (!NetworkServer.active) return;
            Run prefab = GameModeCatalog.FindGameModePrefabComponent(GameModeConVar.instance.GetString());
            if (!prefab) throw new InvalidOperationException("No game mode named " + GameModeConVar.instance.GetString());
            Run run = Instantiate(prefab);
            run.name = prefab.name;
            run.seed = runSeed;
            run.gameObject.AddComponent<RunArtifactManager>();
            run.gameObject.SetActive(true);
            Destroy(gameObject);
        }
    }
}
