// Stand-in for the game's teams: which side an object is on, the members of each team, and a team's experience and level.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Teams here are Neutral, Player, Monster and Enemy, unlike the game, which has Lunar and Void
    /// where this has Enemy. Each TeamComponent is kept in its team's member list while it is
    /// enabled, and TeamManager works out a team's level from its experience.
    /// </summary>
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Enemy
    }

    /// <summary>Puts its object on a team and keeps the live members of every team.</summary>
    public partial class TeamComponent : NetworkBehaviour
    {
        internal const int TeamCount = (int)TeamIndex.Enemy + 1;
        static readonly List<TeamComponent>[] members = NewMemberLists();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = Array.ConvertAll(members, list => list.AsReadOnly());
        static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

        [SerializeField]
        TeamIndex _teamIndex = TeamIndex.None;
        [NonSerialized]
        bool listed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value)
                    return;
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled)
                    List();
            }
        }

        static List<TeamComponent>[] NewMemberLists()
        {
            var lists = new List<TeamComponent>[TeamCount];
            for (int i = 0; i < lists.Length; i++)
                lists[i] = new List<TeamComponent>();
            return lists;
        }

        void OnEnable()
        {
            List();
        }

        void OnDisable()
        {
            Unlist();
        }

        void List()
        {
            if (!listed && _teamIndex > TeamIndex.None && (int)_teamIndex < TeamCount)
            {
                members[(int)_teamIndex].Add(this);
                listed = true;
            }
        }

        void Unlist()
        {
            if (listed)
            {
                members[(int)_teamIndex].Remove(this);
                listed = false;
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return teamIndex > TeamIndex.None && (int)teamIndex < TeamCount ? readOnlyMembers[(int)teamIndex] : noMembers;
        }

        /// <summary>The team of an object: its TeamComponent's, else its TeamFilter's, else None.</summary>
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject)
                return TeamIndex.None;
            TeamComponent component = gameObject.GetComponent<TeamComponent>();
            if (component)
                return component.teamIndex;
            TeamFilter filter = gameObject.GetComponent<TeamFilter>();
            return filter ? filter.teamIndex : TeamIndex.None;
        }
    }

    /// <summary>The team of a thing that is not a body, such as a projectile.</summary>
    public partial class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    /// <summary>Experience per team; a team's level grows with it (the first level takes 20 points, each next one 1.5 times more).</summary>
    public partial class TeamManager : NetworkBehaviour
    {
        const float FirstLevelExperience = 20f;
        const float LevelGrowth = 1.5f;
        const int MaxLevel = 99;

        static TeamManager current;
        [NonSerialized]
        readonly ulong[] experience = new ulong[TeamComponent.TeamCount];

        /// <summary>The one team manager; made on first use when nothing has made it yet.</summary>
        public static TeamManager instance
        {
            // This creates a TeamManager when none exists, unlike the game, where instance stays
            // null until a TeamManager object has been spawned and enabled.
            get
            {
                if (!current)
                    current = new GameObject("TeamManager").AddComponent<TeamManager>();
                return current;
            }
        }

        void Awake()
        {
            if (!current)
                current = this;
        }

        void OnDestroy()
        {
            if (current == this)
                current = null;
        }

        public ulong GetTeamExperience(TeamIndex teamIndex)
        {
            return IsTeam(teamIndex) ? experience[(int)teamIndex] : 0UL;
        }

        internal void GiveTeamExperience(TeamIndex teamIndex, ulong amount)
        {
            if (!IsTeam(teamIndex))
                return;
            uint before = GetTeamLevel(teamIndex);
            experience[(int)teamIndex] += amount;
            if (GetTeamLevel(teamIndex) != before)
                foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
                {
                    CharacterBody body = member.GetComponent<CharacterBody>();
                    if (body)
                        body.MarkAllStatsDirty();
                }
        }

        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            if (!IsTeam(teamIndex))
                return 1;
            double left = experience[(int)teamIndex];
            double need = FirstLevelExperience;
            uint level = 1;
            while (level < MaxLevel && left >= need)
            {
                left -= need;
                need *= LevelGrowth;
                level++;
            }
            return level;
        }

        /// <summary>Sets a team's experience to the least that gives the level.</summary>
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            if (!IsTeam(teamIndex))
                return;
            double total = 0;
            double need = FirstLevelExperience;
            for (uint level = 1; level < newLevel && level < MaxLevel; level++)
            {
                total += need;
                need *= LevelGrowth;
            }
            experience[(int)teamIndex] = 0;
            GiveTeamExperience(teamIndex, (ulong)System.Math.Ceiling(total));
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
            {
                CharacterBody body = member.GetComponent<CharacterBody>();
                if (body)
                    body.MarkAllStatsDirty();
            }
        }

        static bool IsTeam(TeamIndex teamIndex)
        {
            return teamIndex > TeamIndex.None && (int)teamIndex < TeamComponent.TeamCount;
        }
    }
}
