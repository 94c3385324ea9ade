// Stand-in for the game's teleporter event: interacting starts the charge and the boss; players in the zone charge it; once charged and the boss is down, interacting again leaves the stage. A killed body's rewards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>The zone players stand in to charge the teleporter.</summary>
    public partial class HoldoutZoneController : MonoBehaviour
    {
        public float baseRadius = 60f;
        public float baseChargeDuration = 90f;
        public float charge;

        public float currentRadius => baseRadius;

        public bool IsBodyInChargingRadius(CharacterBody body)
        {
            return body && (body.corePosition - transform.position).sqrMagnitude <= currentRadius * currentRadius;
        }

        /// <summary>Charges while a living player body is in the zone.</summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || charge >= 1f) return;
            bool occupied = CharacterBody.readOnlyInstancesList.Any(b => b && b.isPlayerControlled && b.healthComponent && b.healthComponent.alive && IsBodyInChargingRadius(b));
            if (occupied) charge = Mathf.Min(1f, charge + Time.fixedDeltaTime / Mathf.Max(0.01f, baseChargeDuration));
        }
    }

    public partial class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState
        {
            Idle,
            Charging,
            Charged,
            Finished
        }

        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public CombatDirector bossDirector;
        public CombatDirector bonusDirector;
        public BossGroup bossGroup;
        public HoldoutZoneController holdoutZoneController;
        public ChildLocator modelChildLocator;
        public bool shouldAttemptToSpawnShopPortal;
        private bool monstersCleared;

        public ActivationState activationState { get; private set; }

        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState >= ActivationState.Charged;
        public float chargeFraction => holdoutZoneController ? holdoutZoneController.charge : 0f;

        /// <summary>A stage whose scene forbids monsters has no teleporter fight.</summary>
        public bool skipCombat => SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.suppressNpcEntry;

        void Awake()
        {
            if (!holdoutZoneController) holdoutZoneController = GetOrAdd<HoldoutZoneController>(gameObject);
            if (!bossGroup) bossGroup = GetOrAdd<BossGroup>(gameObject);
            if (!bossDirector) bossDirector = GetComponents<CombatDirector>().FirstOrDefault();
            if (!modelChildLocator) modelChildLocator = GetComponentInChildren<ChildLocator>();
            if (bossDirector)
            {
                bossDirector.bossGroup = bossGroup;
                bossDirector.enabled = false;
            }
            if (bonusDirector) bonusDirector.enabled = false;
            holdoutZoneController.enabled = false;
        }

        internal static T GetOrAdd<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component ? component : gameObject.AddComponent<T>();
        }

        void OnEnable()
        {
            if (!instance) instance = this;
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public bool IsInChargingRange(CharacterBody body) => holdoutZoneController && holdoutZoneController.IsBodyInChargingRadius(body);

        public Interactability GetInteractability(Interactor activator)
        {
            if (isIdle) return Interactability.Available;
            if (activationState == ActivationState.Charged) return monstersCleared ? Interactability.Available : Interactability.ConditionsNotMet;
            return Interactability.Disabled;
        }

        /// <summary>Idle: the charge and the boss fight begin. Charged with the boss down: the run moves on to its next stage.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            if (isIdle)
            {
                activationState = ActivationState.Charging;
                holdoutZoneController.enabled = true;
                onTeleporterBeginChargingGlobal?.Invoke(this);
                if (!skipCombat && bossDirector)
                {
                    bossDirector.enabled = true;
                    bossDirector.SetNextSpawnAsBoss();
                }
                if (!skipCombat && bonusDirector) bonusDirector.enabled = true;
            }
            else if (Run.instance)
            {
                activationState = ActivationState.Finished;
                Run.instance.AdvanceStage(Run.instance.nextStageScene);
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (bossGroup) monstersCleared = bossGroup.combatSquad.memberCount == 0;
            if (activationState == ActivationState.Charging && holdoutZoneController.charge >= 1f)
            {
                activationState = ActivationState.Charged;
                if (bossDirector) bossDirector.enabled = false;
                if (bonusDirector) bonusDirector.enabled = false;
                onTeleporterChargedGlobal?.Invoke(this);
            }
        }
    }

    /// <summary>The members of a fight, tracked until each is dead.</summary>
    public partial class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();

        public IReadOnlyList<CharacterMaster> readOnlyMembersList => members;
        public int memberCount => members.Count;

        public bool ContainsMember(CharacterMaster master) => members.Contains(master);

        internal event Action onDefeatedServer;

        internal void AddMember(CharacterMaster master)
        {
            if (master && !members.Contains(master)) members.Add(master);
        }

        /// <summary>A member whose master is gone or whose body has died leaves; the last one leaving is a defeat.</summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || members.Count == 0) return;
            members.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
            if (members.Count == 0) onDefeatedServer?.Invoke();
        }
    }

    /// <summary>The teleporter's boss fight: when its squad is defeated, rewards drop for every player.</summary>
    public partial class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        public Transform dropPosition;
        public CombatSquad combatSquad;

        /// <summary>How far apart the reward droplets fly, in metres per second of launch speed.</summary>
        const float DropletSpread = 15f;

        void Awake()
        {
            if (!combatSquad) combatSquad = TeleporterInteraction.GetOrAdd<CombatSquad>(gameObject);
            combatSquad.onDefeatedServer += OnDefeated;
        }

        internal void AddBossMemberServer(CharacterMaster master)
        {
            combatSquad.AddMember(master);
            master.isBoss = true;
        }

        void OnDefeated()
        {
            DropRewards();
            onBossGroupDefeatedServer?.Invoke(this);
        }

        /// <summary>One item droplet per player of the run, launched in a ring from the drop position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DropRewards()
        {
            int players = Math.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1);
            Vector3 origin = dropPosition ? dropPosition.position : transform.position;
            var rng = new Xoroshiro128Plus(Run.instance ? Run.instance.NextStageSeed() : (ulong)DateTime.UtcNow.Ticks);
            for (int i = 0; i < players; i++)
            {
                PickupIndex pickup = PickupCatalog.RandomItemPickup(rng);
                if (pickup == PickupIndex.none) return;
                float angle = i * Mathf.PI * 2f / players;
                Vector3 velocity = Vector3.up * 20f + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * DropletSpread;
                PickupDropletController.CreatePickupDroplet(pickup, origin + Vector3.up * 2f, velocity);
            }
        }
    }

    /// <summary>What a body's death grants its killer: gold and experience (the director that spawned it sets them); a boss body carries the table its boss reward is drawn from.</summary>
    public partial class DeathRewards : MonoBehaviour
    {
        public ScriptableObject bossDropTable;
        public uint goldReward;
        public uint expReward;

        /// <summary>The killer's master gets the gold and the killer's team the experience.</summary>
        internal void OnKilledServer(DamageReport damageReport)
        {
            if (!damageReport.attackerBody) return;
            if (damageReport.attackerMaster) damageReport.attackerMaster.GiveMoney(goldReward);
            TeamManager.instance.GiveTeamExperience(TeamComponent.GetObjectTeam(damageReport.attacker), expReward);
        }
    }
}
