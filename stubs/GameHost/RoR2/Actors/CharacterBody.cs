// Stand-in for the game's CharacterBody: a character's stats, buffs and parts, and the live list of bodies.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Keeps base and per-level stats; RecalculateStats turns them, the team level, buffs, items and the R2API stat hooks
    /// into the current stats. Buffs are counted per index; timed buffs run out in FixedUpdate.
    /// </summary>
    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1u << 0,
            HasBackstabPassive = 1u << 1,
            IgnoreItemUpdates = 1u << 2,
            ImmuneToExecutes = 1u << 3
        }

        /// <summary>A buff that runs out: its index, the seconds left and the seconds it was given for.</summary>
        public partial class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        const float SprintSpeedMultiplier = 1.45f;
        const float Slow50Multiplier = 0.5f;

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();

        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;

        public event Action onInventoryChanged;
        /// <summary>Raised when the body jumps.</summary>
        public event Action onJump;

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject preferredPodPrefab;
        public HullClassification hullClassification;
        public BodyIndex bodyIndex = (BodyIndex)(-1);
        public uint skinIndex;
        public bool isChampion;
        public bool dontCull;
        public bool rootMotionInMainState;
        public Transform aimOriginTransform;

        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseRegen = 1f;
        public float levelRegen = 0.2f;
        public float baseMoveSpeed = 7f;
        public int baseJumpCount = 1;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseAttackSpeed = 1f;
        public float levelAttackSpeed;
        public float baseCrit = 1f;
        public float baseArmor;
        public float levelArmor;
        [SerializeField]
        float baseAcceleration = 80f;
        [SerializeField]
        float baseJumpPower = 15f;

        [SerializeField]
        HurtBox _mainHurtBox;
        [NonSerialized]
        bool statsDirty = true;
        [NonSerialized]
        List<TimedBuff> timedBuffs = new List<TimedBuff>();
        [NonSerialized]
        int[] buffs = Array.Empty<int>();
        [NonSerialized]
        bool sprinting;
        [NonSerialized]
        GameObject masterObject;
        [NonSerialized]
        Inventory watchedInventory;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        internal int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float level { get; private set; } = 1f;

        public VehicleSeat currentVehicle { get; set; }
        public Transform coreTransform { get; set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                ModelLocator locator = modelLocator;
                return locator && locator.modelTransform ? locator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            }
        }

        /// <summary>The hurt box aimed at by default: the one set on the body, else its group's.</summary>
        public HurtBox mainHurtBox
        {
            get
            {
                if (_mainHurtBox)
                    return _mainHurtBox;
                HurtBoxGroup group = hurtBoxGroup;
                return group ? group.mainHurtBox : null;
            }
            private set { _mainHurtBox = value; }
        }

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory
        {
            get
            {
                CharacterMaster owner = master;
                return owner ? owner.inventory : null;
            }
        }

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting == value)
                    return;
                sprinting = value;
                statsDirty = true;
            }
        }

        /// <summary>A body is a player's when a local user's cached body is this one.</summary>
        public bool isPlayerControlled
        {
            get
            {
                foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                    if (user != null && user.cachedBody == this)
                        return true;
                return false;
            }
        }

        public bool isBoss
        {
            get
            {
                CharacterMaster owner = master;
                return owner && owner.isBoss;
            }
        }

        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        /// <summary>The bottom of the body's capsule, or its position when it has none.</summary>
        public Vector3 footPosition
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                if (!capsule)
                    return transform.position;
                return transform.TransformPoint(capsule.center - Vector3.up * (capsule.height * 0.5f));
            }
        }

        /// <summary>The horizontal radius of the body's collider (1 when it has none).</summary>
        public float radius
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                if (capsule)
                    return capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
                SphereCollider sphere = GetComponent<SphereCollider>();
                if (sphere)
                    return sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
                return 1f;
            }
        }

        /// <summary>One over the body's scale.</summary>
        public float invCurrentScale
        {
            get
            {
                float scale = transform.lossyScale.x;
                return scale != 0f ? 1f / scale : 1f;
            }
        }

        void Awake()
        {
            timedBuffs = new List<TimedBuff>();
            buffs = Array.Empty<int>();
            statsDirty = true;
            if (!coreTransform)
                coreTransform = transform;
        }

        void OnEnable()
        {
            if (!instancesList.Contains(this))
                instancesList.Add(this);
        }

        void OnDisable()
        {
            instancesList.Remove(this);
        }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void OnDestroy()
        {
            WatchInventory(null);
        }

        void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (i >= timedBuffs.Count)
                    continue;
                TimedBuff timed = timedBuffs[i];
                timed.timer -= deltaTime;
                if (timed.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                }
            }
            if (statsDirty)
                RecalculateStats();
        }

        /// <summary>Ties the body to the master that spawned it.</summary>
        internal void OnJump() => onJump?.Invoke();

        internal void SetMaster(CharacterMaster newMaster)
        {
            masterObject = newMaster ? newMaster.gameObject : null;
            WatchInventory(newMaster ? newMaster.inventory : null);
            if (newMaster)
            {
                TeamComponent team = teamComponent;
                if (team)
                    team.teamIndex = newMaster.teamIndex;
            }
            statsDirty = true;
        }

        void WatchInventory(Inventory newInventory)
        {
            if (watchedInventory)
                watchedInventory.changed -= OnInventoryChanged;
            watchedInventory = newInventory;
            if (watchedInventory)
                watchedInventory.changed += OnInventoryChanged;
        }

        void OnInventoryChanged()
        {
            statsDirty = true;
            onInventoryChanged?.Invoke();
        }

        internal void OnDeathServer()
        {
            CharacterMaster owner = master;
            if (owner)
                owner.OnBodyDeath(this);
        }

        void EnsureBuffArray()
        {
            int count = BuffCatalog.buffCount;
            if (buffs.Length < count)
                Array.Resize(ref buffs, count);
        }

        bool IsBuff(BuffIndex buffType)
        {
            return buffType >= 0 && (int)buffType < BuffCatalog.buffCount;
        }

        /// <summary>
        /// Buffs change here on any instance with no network check, while in the game adding and
        /// removing buffs is done only on the server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBuff(BuffIndex buffType)
        {
            if (!IsBuff(buffType))
                return;
            SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef)
                AddBuff(buffDef.buffIndex);
        }

        public void RemoveBuff(BuffIndex buffType)
        {
            if (IsBuff(buffType))
                SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef)
                RemoveBuff(buffDef.buffIndex);
        }

        /// <summary>Sets a buff's stack count; a buff that can't stack counts at most 1.</summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (!IsBuff(buffType))
                return;
            EnsureBuffArray();
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            newCount = Mathf.Max(0, newCount);
            if (def && !def.canStack)
                newCount = Mathf.Min(newCount, 1);
            if (buffs[(int)buffType] == newCount)
                return;
            buffs[(int)buffType] = newCount;
            statsDirty = true;
        }

        public int GetBuffCount(BuffIndex buffType)
        {
            return buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        public bool HasBuff(BuffIndex buffType)
        {
            return GetBuffCount(buffType) > 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return GetBuffCount(buffDef) > 0;
        }

        /// <summary>Gives a buff for a while: a stacking buff gets one more stack with its own timer; otherwise the running timer is extended.</summary>
        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            if (!IsBuff(buffType))
                return;
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack)
            {
                foreach (TimedBuff timed in timedBuffs)
                    if (timed.buffIndex == buffType)
                    {
                        timed.timer = Mathf.Max(timed.timer, duration);
                        timed.totalDuration = Mathf.Max(timed.totalDuration, duration);
                        return;
                    }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffType, timer = duration, totalDuration = duration });
            AddBuff(buffType);
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef)
                AddTimedBuff(buffDef.buffIndex, duration);
        }

        /// <summary>Takes away every timed stack of a buff.</summary>
        public void ClearTimedBuffs(BuffIndex buffType)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == buffType)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buffType);
                }
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (buffDef)
                ClearTimedBuffs(buffDef.buffIndex);
        }

        public bool RollCrit()
        {
            return Util.CheckRoll(crit, master);
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        /// <summary>
        /// Level stats grow by the per-level amounts for each team level past the first; items and buffs add their share,
        /// and the R2API stat hooks add theirs (armor flat, damage/attack speed/move speed as multipliers).
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            TeamComponent team = teamComponent;
            level = team ? TeamManager.instance.GetTeamLevel(team.teamIndex) : 1f;
            float levels = level - 1f;
            Inventory items = inventory;
            // Only these five items and the Slow50 buff change the stats here, while the game's
            // RecalculateStats also applies many other items and buffs.
            int boostHp = Count(items, RoR2Content.Items.BoostHp);
            int boostDamage = Count(items, RoR2Content.Items.BoostDamage);
            int syringe = Count(items, RoR2Content.Items.Syringe);
            int hoof = Count(items, RoR2Content.Items.Hoof);
            int critGlasses = Count(items, RoR2Content.Items.CritGlasses);
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.GetStatCoefficientsFor(this);

            float previousMaxHealth = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels) * (1f + 0.1f * boostHp);
            regen = baseRegen + levelRegen * levels + args.baseRegenAdd;
            float speed = baseMoveSpeed * (1f + args.moveSpeedMultAdd + 0.14f * hoof) / (1f + args.moveSpeedReductionMultAdd);
            if (HasBuff(RoR2Content.Buffs.Slow50))
                speed *= Slow50Multiplier;
            if (sprinting)
                speed *= SprintSpeedMultiplier;
            moveSpeed = speed;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower;
            // Jump count stays at the body's base here, while the game adds one jump for each
            // Feather carried.
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd + 0.1f * boostDamage);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * levels) * (1f + args.attackSpeedMultAdd + 0.15f * syringe);
            // Crit does not grow with level here, while the game adds its per-level crit for each
            // level past the first.
            crit = baseCrit + 10f * critGlasses;
            critMultiplier = 2f;
            armor = baseArmor + levelArmor * levels + args.armorAdd;

            SkillLocator skills = skillLocator;
            if (skills && skills.secondary)
                skills.secondary.SetBonusStockFromBody(Count(items, RoR2Content.Items.SecondarySkillMagazine));
            HealthComponent health = healthComponent;
            if (health)
                health.OnStatsChanged(previousMaxHealth);
        }

        static int Count(Inventory items, ItemDef item)
        {
            return items ? items.GetItemCount(item) : 0;
        }
    }
}
