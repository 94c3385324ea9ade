// Stand-in for the game's achievements: classes marked RegisterAchievement are found when the game loads, installed for each signed-in user who lacks them, and on Grant give the user's profile the achievement and its unlockable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine.Networking;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public partial class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public Type type;
        public Type serverTrackerType;
    }

    public static partial class AchievementManager
    {
        static readonly Dictionary<string, AchievementDef> defs = new Dictionary<string, AchievementDef>();
        static readonly Dictionary<LocalUser, List<BaseAchievement>> installed = new Dictionary<LocalUser, List<BaseAchievement>>();

        public static AchievementDef GetAchievementDef(string identifier)
        {
            return identifier != null && defs.TryGetValue(identifier, out AchievementDef def) ? def : null;
        }

        /// <summary>Collects every BaseAchievement class marked RegisterAchievement in the loaded assemblies.</summary>
        internal static void Init()
        {
            defs.Clear();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                    var attribute = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                    if (attribute == null || defs.ContainsKey(attribute.identifier)) continue;
                    defs[attribute.identifier] = new AchievementDef
                    {
                        identifier = attribute.identifier,
                        unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier,
                        type = type,
                        serverTrackerType = attribute.serverTrackerType
                    };
                }
            }
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) OnUserSignedIn(user);
        }

        /// <summary>Installs, for the user, every achievement the profile lacks whose prerequisite it has.</summary>
        internal static void OnUserSignedIn(LocalUser user)
        {
            OnUserSignedOut(user);
            var list = new List<BaseAchievement>();
            installed[user] = list;
            foreach (AchievementDef def in defs.Values)
            {
                if (user.userProfile == null || user.userProfile.HasAchievement(def.identifier)) continue;
                if (def.prerequisiteAchievementIdentifier != null && !user.userProfile.HasAchievement(def.prerequisiteAchievementIdentifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                achievement.localUser = user;
                achievement.achievementDef = def;
                list.Add(achievement);
                achievement.OnInstall();
            }
        }

        internal static void OnUserSignedOut(LocalUser user)
        {
            if (!installed.TryGetValue(user, out List<BaseAchievement> list)) return;
            installed.Remove(user);
            foreach (BaseAchievement achievement in list.ToArray()) achievement.Uninstall();
        }

        /// <summary>The profile gains the achievement and its unlockable; the achievement is removed, and any achievement waiting on it is installed.</summary>
        internal static void Grant(BaseAchievement achievement)
        {
            LocalUser user = achievement.localUser;
            AchievementDef def = achievement.achievementDef;
            if (user == null || user.userProfile == null || user.userProfile.HasAchievement(def.identifier)) return;
            user.userProfile.AddAchievement(def.identifier);
            UnlockableDef unlockable = UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier);
            if (unlockable) user.userProfile.GrantUnlockable(unlockable);
            if (installed.TryGetValue(user, out List<BaseAchievement> list)) list.Remove(achievement);
            achievement.Uninstall();
            if (defs.Values.Any(d => d.prerequisiteAchievementIdentifier == def.identifier)) OnUserSignedIn(user);
        }

        /// <summary>At the run's end, each installed ending achievement judges the report.</summary>
        internal static void OnRunEnded(RunReport report)
        {
            foreach (BaseEndingAchievement achievement in installed.Values.SelectMany(l => l).OfType<BaseEndingAchievement>().ToArray())
                achievement.OnRunEnded(report);
        }

        /// <summary>Server trackers wait for the user's network user on a server; this installs or removes them as that changes.</summary>
        internal static void UpdateServerTrackers()
        {
            foreach (BaseAchievement achievement in installed.Values.SelectMany(l => l).ToArray()) achievement.UpdateServerTracker();
        }
    }
}

namespace RoR2.Achievements
{
    /// <summary>A challenge watched on the user's own machine; Grant completes it.</summary>
    public abstract partial class BaseAchievement
    {
        public LocalUser localUser;
        public AchievementDef achievementDef;
        bool installedNow;
        bool serverTracked;
        BaseServerAchievement serverTracker;

        public UserProfile userProfile => localUser?.userProfile;

        public virtual void OnInstall()
        {
            installedNow = true;
        }

        public virtual void OnUninstall()
        {
            installedNow = false;
        }

        internal void Uninstall()
        {
            SetServerTracked(false);
            if (installedNow) OnUninstall();
        }

        public void Grant() => AchievementManager.Grant(this);

        /// <summary>Asks for (or drops) the server half named by the registration; it runs while this user has a network user on a server.</summary>
        protected void SetServerTracked(bool shouldTrack)
        {
            serverTracked = shouldTrack;
            UpdateServerTracker();
        }

        internal void UpdateServerTracker()
        {
            NetworkUser user = localUser?.currentNetworkUser;
            bool want = serverTracked && achievementDef?.serverTrackerType != null && NetworkServer.active && user;
            if (want && serverTracker == null)
            {
                serverTracker = (BaseServerAchievement)Activator.CreateInstance(achievementDef.serverTrackerType);
                serverTracker.owner = this;
                serverTracker.networkUser = user;
                serverTracker.achievementDef = achievementDef;
                serverTracker.OnInstall();
            }
            else if (!want && serverTracker != null)
            {
                BaseServerAchievement tracker = serverTracker;
                serverTracker = null;
                tracker.OnUninstall();
            }
        }
    }

    /// <summary>The server half of an achievement, watching one network user; Grant completes the owning achievement.</summary>
    public abstract partial class BaseServerAchievement
    {
        public NetworkUser networkUser;
        public AchievementDef achievementDef;
        internal BaseAchievement owner;

        public virtual void OnInstall()
        {
        }

        public virtual void OnUninstall()
        {
        }

        protected void Grant()
        {
            if (owner != null) owner.Grant();
        }
    }

    /// <summary>An achievement judged once at the end of a run from the run report.</summary>
    public abstract partial class BaseEndingAchievement : BaseAchievement
    {
        protected abstract bool ShouldGrant(RunReport runReport);

        internal void OnRunEnded(RunReport runReport)
        {
            if (ShouldGrant(runReport)) Grant();
        }
    }
}
