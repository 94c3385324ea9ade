// Stand-in for the game's player interface: a HUD per local user that tracks the user's master and body, the lobby's survivor mannequins and the pinger; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();

        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();

        public GameObject mainContainer;
        public CharacterMaster targetMaster;
        internal LocalUser localUser;

        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;

        internal static HUD Create(LocalUser user)
        {
            var root = new GameObject("HUD");
            var hud = root.AddComponent<HUD>();
            hud.localUser = user;
            hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            hud.mainContainer.transform.SetParent(root.transform, false);
            return hud;
        }

        void OnEnable() => instances.Add(this);

        void OnDisable() => instances.Remove(this);

        void Update()
        {
            if (localUser != null && localUser.currentNetworkUser && !targetMaster) targetMaster = localUser.currentNetworkUser.master;
        }
    }
}

namespace RoR2
{
    /// <summary>The lobby's survivor selection screen; its widgets are not built here.</summary>
    public partial class CharacterSelectController : MonoBehaviour
    {
        public GameObject loadoutHeaderButton;
    }

    /// <summary>The intro cutscene; the stand-in has no intro, so nothing waits on it.</summary>
    public partial class IntroCutsceneController : MonoBehaviour
    {
        public static bool shouldSkip;
    }

    /// <summary>A player's ping: the point or object they marked.</summary>
    public partial class PingerController : MonoBehaviour
    {
        public partial struct PingInfo
        {
            public bool active;
            public Vector3 origin;
            public NetworkIdentity targetNetworkIdentity;

            public GameObject targetGameObject => targetNetworkIdentity ? targetNetworkIdentity.gameObject : null;
        }

        public PingInfo currentPing;

        public void CallCmdPing(PingInfo incomingPing) => currentPing = incomingPing;
    }
}

namespace RoR2.SurvivorMannequins
{
    /// <summary>A lobby stand showing the display model of the survivor its user prefers.</summary>
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        internal NetworkUser networkUser;
        GameObject display;

        public SurvivorDef currentSurvivorDef { get; private set; }

        void Update()
        {
            SurvivorDef wanted = networkUser ? networkUser.survivorPreference : null;
            if (wanted == currentSurvivorDef) return;
            currentSurvivorDef = wanted;
            if (display) Destroy(display);
            display = wanted && wanted.displayPrefab ? Instantiate(wanted.displayPrefab, transform.position, transform.rotation, transform) : null;
        }
    }
}
