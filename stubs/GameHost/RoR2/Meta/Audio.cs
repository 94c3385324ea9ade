// Stand-in for the game's music and sound helpers: the music controller follows the stage's tracks and the sound bank loader loads its banks, all through the silent Wwise stand-in.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class MusicTrackDef : ScriptableObject
    {
        public string cachedName;

        public int catalogIndex { get; internal set; } = -1;
    }

    /// <summary>Plays the stage's main track, or its boss track while the teleporter charges.</summary>
    public partial class MusicController : MonoBehaviour
    {
        public static MusicController Instance { get; private set; }

        private MusicTrackDef _currentTrack;

        void OnEnable()
        {
            if (!Instance) Instance = this;
        }

        void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            MusicTrackDef wanted = null;
            if (scene && Stage.instance) wanted = teleporter && teleporter.isCharging && scene.bossTrack ? scene.bossTrack : scene.mainTrack;
            if (wanted == _currentTrack) return;
            _currentTrack = wanted;
            if (wanted) AkSoundEngine.PostEvent(wanted.cachedName, gameObject);
        }
    }
}

namespace RoR2.Audio
{
    public partial class LoopSoundDef : ScriptableObject
    {
    }

    public static partial class PointSoundManager
    {
        /// <summary>Plays the event at a point in the world; returns its playing id.</summary>
        public static uint EmitSoundLocal(string soundEvent, Vector3 position)
        {
            var point = new GameObject("PointSound");
            point.transform.position = position;
            uint id = AkSoundEngine.PostEvent(soundEvent, point);
            Object.Destroy(point);
            return id;
        }
    }
}

namespace RoR2.WwiseUtils
{
    /// <summary>Loads the configured sound banks when it starts.</summary>
    public partial class SoundbankLoader : MonoBehaviour
    {
        public string[] soundbankStrings = new string[0];

        static int pending;
        bool loaded;

        /// <summary>True once every loader has loaded its banks.</summary>
        public static bool doneLoading
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => pending == 0;
        }

        void Awake()
        {
            pending++;
        }

        void Start()
        {
            foreach (string bank in soundbankStrings) AkBankManager.LoadBank(bank, false, false);
            loaded = true;
            pending--;
        }

        void OnDestroy()
        {
            if (!loaded) pending--;
        }
    }
}
