// Stand-in for the game's application object: LoadGame builds the catalogs from the game's content and what the plug-ins registered, signs in the local user and raises onLoad; the object then raises onUpdate every frame.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.WwiseUtils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public partial class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;
        public static event Action onUpdate;

        public static bool loadFinished { get; private set; }
        public static bool isLoading { get; private set; }
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
        public static WaitForEndOfFrame CachedCoroutineWaitForEndOfFrame = new WaitForEndOfFrame();

        static RoR2Application instance;

        /// <summary>
        /// Starts the game once the plug-ins are loaded (called by the runner): builds every catalog
        /// from the registered content, finds the achievements, creates the application, network
        /// manager and sound bank loader, signs in one local user, opens the title scene and
        /// raises onLoad. A second call does nothing while the application object lives (after
        /// HostLoop.Reset the game can be loaded again).
        /// </summary>
        public static void LoadGame()
        {
            if (isLoading || instance) return;
            loadFinished = false;
            isLoading = true;
            var root = new GameObject("Application");
            DontDestroyOnLoad(root);
            instance = root.AddComponent<RoR2Application>();
            root.AddComponent<NetworkManagerSystem>();
            root.AddComponent<GlobalEventManager>();
            root.AddComponent<MusicController>();
            root.AddComponent<SoundbankLoader>();

            BodyCatalog.Init(Vanilla.bodyPrefabs.Concat(HostContent.bodyPrefabs));
            MasterCatalog.Init(Vanilla.masterPrefabs.Concat(HostContent.masterPrefabs));
            SurvivorCatalog.Init(HostContent.survivorDefs);
            SceneCatalog.Init(Vanilla.sceneDefs.Concat(HostContent.sceneDefs));
            UnlockableCatalog.Init(HostContent.unlockableDefs);
            MusicTrackCatalog.Init(HostContent.musicTrackDefs);
            GameModeCatalog.Init();
            AchievementManager.Init();

            if (LocalUserManager.readOnlyLocalUsersList.Count == 0)
            {
                UserProfile.LoadDefaultProfile();
                LocalUserManager.SetLocalUsers(new[] { new LocalUserManager.LocalUserInitializationInfo { profile = new UserProfile(UserProfile.defaultProfile) } });
            }
            SceneManager.SetActiveScene(SceneManager.CreateScene("title"));

            isLoading = false;
            loadFinished = true;
            onLoad?.Invoke();
        }

        void Update()
        {
            onUpdate?.Invoke();
        }
    }

    /// <summary>A seeded pseudo-random generator (xoroshiro128+).</summary>
    public partial class Xoroshiro128Plus
    {
        ulong state0;
        ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            // splitmix64 spreads one seed over both state words.
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        internal ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = ((s0 << 55) | (s0 >> 9)) ^ s1 ^ (s1 << 14);
                state1 = (s1 << 36) | (s1 >> 28);
                return result;
            }
        }

        /// <summary>Uniform in [0, 1).</summary>
        internal float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1UL << 24));

        /// <summary>Uniform integer in [minInclusive, maxExclusive).</summary>
        public int RangeInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        }
    }
}
