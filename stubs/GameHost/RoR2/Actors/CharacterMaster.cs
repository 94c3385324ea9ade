// Stand-in for the game's CharacterMaster and MinionOwnership: the lasting side of a character (team, items, money, loadout) that spawns its body.
using System;
using System.Collections.Generic;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2
{
    /// <summary>Spawns its body from bodyPrefab on its team with its loadout; the body's death ends the master unless told otherwise.</summary>
    public partial class CharacterMaster : NetworkBehaviour
    {
        /// <summary>Seconds a master outlives its body when destroyOnBodyDeath is set.</summary>
        const float DestroyDelay = 1f;

        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true;
        public bool preventGameOver = true;
        public uint money;
        /// <summary>Set by whatever makes this master a boss (a boss group).</summary>
        [NonSerialized]
        internal bool isBoss;

        [SerializeField]
        TeamIndex _teamIndex = TeamIndex.Monster;
        [SerializeField]
        BaseAI[] aiComponents = Array.Empty<BaseAI>();
        [NonSerialized]
        GameObject bodyInstanceObject;

        [field: NonSerialized]
        public Loadout loadout { get; private set; } = new Loadout();

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                CharacterBody body = GetBody();
                if (body && body.teamComponent)
                    body.teamComponent.teamIndex = value;
            }
        }

        public Inventory inventory => GetComponent<Inventory>();

        public void GiveMoney(uint amount) => money += amount;
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        void Awake()
        {
            loadout = new Loadout();
            aiComponents = GetComponents<BaseAI>();
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        public GameObject GetBodyObject()
        {
            return bodyInstanceObject ? bodyInstanceObject : null;
        }

        /// <summary>Makes a body from bodyPrefab at the given place, on this master's team, with its loadout's skills and skin.</summary>
        internal CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyInstanceObject)
                DestroyBody();
            if (!bodyPrefab)
                return null;
            GameObject instance = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = instance.GetComponent<CharacterBody>();
            if (!body)
            {
                UnityEngine.Object.Destroy(instance);
                return null;
            }
            bodyInstanceObject = instance;
            ApplyLoadout(body);
            body.SetMaster(this);
            // A body comes in with its stats and full health.
            body.RecalculateStats();
            if (NetworkServer.active && instance.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(instance);
            return body;
        }

        void ApplyLoadout(CharacterBody body)
        {
            var chosen = loadout != null ? loadout.bodyLoadoutManager : null;
            if (chosen == null)
                return;
            body.skinIndex = chosen.GetSkinIndex(body.bodyIndex);
            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            for (int slot = 0; slot < skills.Length; slot++)
                skills[slot].SetBaseVariant(chosen.GetSkillVariant(body.bodyIndex, slot));
        }

        /// <summary>Replaces the body with a new one standing at the given foot position.</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            CharacterBody body = SpawnBody(footPosition, rotation);
            if (body)
                body.transform.position += body.transform.position - body.footPosition;
            return body;
        }

        public void DestroyBody()
        {
            if (bodyInstanceObject)
                UnityEngine.Object.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        public void SetLoadoutServer(Loadout newLoadout)
        {
            if (newLoadout != null)
                newLoadout.Copy(loadout);
        }

        /// <summary>Asset loading is not done here: the body prefab is already in memory, so nothing is left to preload.</summary>
        public IEnumerable<AsyncOperationHandle> PreloadAssets()
        {
            return Array.Empty<AsyncOperationHandle>();
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            if (destroyOnBodyDeath)
                UnityEngine.Object.Destroy(gameObject, DestroyDelay);
        }
    }

    /// <summary>Ties a minion's master to the master that owns it.</summary>
    public partial class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
        }
    }
}
