// Stand-in for the game's users: profiles (unlockables, achievements, viewed items, loadout; XML form), the signed-in local users and their network users; no platform account or save system is behind them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class UserProfile
    {
        public static UserProfile defaultProfile { get; private set; }

        public bool canSave;
        public Loadout loadout = new Loadout();
        /// <summary>Lunar coins held, and all ever collected.</summary>
        public uint coins, totalCollectedCoins;

        readonly List<string> unlocks = new List<string>();
        readonly List<string> achievements = new List<string>();
        readonly List<string> viewedViewables = new List<string>();
        bool needsSave;

        public UserProfile()
        {
        }

        /// <summary>A copy of the other profile, saving or not as it does.</summary>
        public UserProfile(UserProfile other)
        {
            if (other == null) return;
            canSave = other.canSave;
            other.loadout.Copy(loadout);
            unlocks.AddRange(other.unlocks);
            achievements.AddRange(other.achievements);
            viewedViewables.AddRange(other.viewedViewables);
        }

        /// <summary>The blank template new profiles start from.</summary>
        public static void LoadDefaultProfile()
        {
            defaultProfile = new UserProfile();
        }

        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef && unlocks.Contains(unlockableDef.cachedName);

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (!unlockableDef || HasUnlockable(unlockableDef)) return;
            unlocks.Add(unlockableDef.cachedName);
            RecordNeedsSave();
        }

        internal bool HasAchievement(string identifier) => achievements.Contains(identifier);

        internal void AddAchievement(string identifier)
        {
            if (!achievements.Contains(identifier)) achievements.Add(identifier);
            RecordNeedsSave();
        }

        public bool HasViewedViewable(string viewableName) => viewedViewables.Contains(viewableName);

        public void MarkViewableAsViewed(string viewableName)
        {
            if (HasViewedViewable(viewableName)) return;
            viewedViewables.Add(viewableName);
            RecordNeedsSave();
        }

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);

        public void RecordNeedsSave() => needsSave = true;

        /// <summary>A save is wanted; there is no save system here, so a savable profile only clears its flag.</summary>
        public void RequestEventualSave()
        {
            if (canSave) needsSave = false;
        }

        /// <summary>The profile as XML: space-separated lists of viewed items, unlockables and achievements, and the loadout.</summary>
        public static XDocument ToXml(UserProfile userProfile)
        {
            return new XDocument(new XElement("UserProfile",
                new XElement("viewedViewables", string.Join(" ", userProfile.viewedViewables)),
                new XElement("unlock", string.Join(" ", userProfile.unlocks)),
                new XElement("achievementsList", string.Join(" ", userProfile.achievements)),
                userProfile.loadout.ToXml("loadout")));
        }

        /// <summary>Reads what ToXml writes; other elements are ignored. Null for a document without a UserProfile root.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UserProfile FromXml(XDocument doc)
        {
            XElement root = doc?.Root;
            if (root == null || root.Name != "UserProfile") return null;
            var profile = new UserProfile();
            profile.viewedViewables.AddRange(Split(root.Element("viewedViewables")));
            profile.unlocks.AddRange(Split(root.Element("unlock")));
            profile.achievements.AddRange(Split(root.Element("achievementsList")));
            XElement loadout = root.Element("loadout");
            if (loadout != null) profile.loadout.FromXml(loadout);
            return profile;
        }

        static IEnumerable<string> Split(XElement element)
        {
            return element == null ? Enumerable.Empty<string>() : element.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Distinct();
        }
    }

    /// <summary>A signed-in player of this process.</summary>
    public partial class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser { get; internal set; }

        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }

    public static partial class LocalUserManager
    {
        public partial struct LocalUserInitializationInfo
        {
            public UserProfile profile;
        }

        static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsers.AsReadOnly();

        public static bool isAnyUserSignedIn => localUsers.Count > 0;

        /// <summary>Users may change only outside a network session.</summary>
        public static bool IsUserChangeSafe() => !NetworkServer.active && !NetworkClient.active;

        /// <summary>Signs out the current users and signs in one user per profile; their achievements are installed.</summary>
        public static void SetLocalUsers(LocalUserInitializationInfo[] initializationInfo)
        {
            foreach (LocalUser user in localUsers) AchievementManager.OnUserSignedOut(user);
            localUsers.Clear();
            foreach (LocalUserInitializationInfo info in initializationInfo)
            {
                var user = new LocalUser { userProfile = info.profile };
                localUsers.Add(user);
                AchievementManager.OnUserSignedIn(user);
            }
        }
    }

    /// <summary>A player in the network session, tied to a local user; owns the player's master during a run.</summary>
    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();

        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();

        public LocalUser localUser { get; private set; }
        public CharacterMaster master { get; internal set; }
        public uint lunarCoins { get; private set; }

        internal SurvivorDef survivorPreference;

        internal static NetworkUser CreateForLocalUser(LocalUser localUser)
        {
            var go = new GameObject("NetworkUser");
            DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>();
            user.localUser = localUser;
            localUser.currentNetworkUser = user;
            localPlayers.Add(user);
            AchievementManager.UpdateServerTrackers();
            return user;
        }

        void OnEnable() => instances.Add(this);

        void OnDisable() => instances.Remove(this);

        void OnDestroy()
        {
            localPlayers.Remove(this);
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
            AchievementManager.UpdateServerTrackers();
        }

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        /// <summary>The survivor this user plays when the run starts (the lobby's choice).</summary>
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef) => survivorPreference = survivorDef;

        public void CallCmdSetNetLunarCoins(uint newNetLunarCoins) => lunarCoins = newNetLunarCoins;

        internal bool TrySpendLunarCoins(uint amount)
        {
            if (lunarCoins < amount) return false;
            lunarCoins -= amount;
            return true;
        }
    }

    /// <summary>The platform's services: the network manager and a save system that only makes guest profiles.</summary>
    public static partial class PlatformSystems
    {
        public partial class SaveSystem
        {
            public UserProfile CreateGuestProfile()
            {
                if (UserProfile.defaultProfile == null) UserProfile.LoadDefaultProfile();
                return new UserProfile(UserProfile.defaultProfile);
            }
        }

        public static readonly SaveSystem saveSystem = new SaveSystem();

        public static Networking.NetworkManagerSystem networkManager => Networking.NetworkManagerSystem.singleton;
    }
}
