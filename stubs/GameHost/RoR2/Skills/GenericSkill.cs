// Stand-in for the game's GenericSkill and SkillLocator: a body's skill slots, with stock, cooldown and skill overrides.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    /// <summary>
    /// One skill slot of a body. It holds its family's default skill (or the loadout's pick), unless an override of higher
    /// priority is set; it counts its cooldown down each step and ExecuteIfReady starts the skill's state.
    /// </summary>
    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Contextual
        }

        struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        public int stock;
        public float rechargeStopwatch;

        [SerializeField]
        SkillFamily _skillFamily;

        [NonSerialized]
        List<SkillOverride> overrides = new List<SkillOverride>();
        [NonSerialized]
        int bonusStockFromBody;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        [field: NonSerialized]
        public SkillDef baseSkill { get; private set; }
        [field: NonSerialized]
        public SkillDef skillDef { get; private set; }
        [field: NonSerialized]
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>The machine the current skill runs its state on.</summary>
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        public int maxStock => skillDef ? Mathf.Max(0, skillDef.baseMaxStock + bonusStockFromBody) : 1;

        /// <summary>Seconds until the next stock comes back (0 when the slot is full).</summary>
        public float cooldownRemaining => !skillDef || stock >= maxStock ? 0f : Mathf.Max(0f, skillDef.baseRechargeInterval - rechargeStopwatch);

        void Awake()
        {
            overrides = new List<SkillOverride>();
            if (!baseSkill && _skillFamily)
                SetBaseSkill(defaultSkillDef);
        }

        void Start()
        {
            if (!baseSkill && _skillFamily)
                SetBaseSkill(defaultSkillDef);
        }

        void FixedUpdate()
        {
            RunRecharge(Time.fixedDeltaTime);
        }

        /// <summary>Picks a variant of the family as the slot's own skill (the loadout's choice).</summary>
        internal void SetBaseVariant(uint variantIndex)
        {
            if (_skillFamily && variantIndex < _skillFamily.variants.Length)
                SetBaseSkill(_skillFamily.variants[variantIndex].skillDef);
        }

        void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Exists(o => o.source == source && o.skillDef == skillDef && o.priority == priority))
                return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int index = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (index < 0)
                return;
            overrides.RemoveAt(index);
            Refresh();
        }

        /// <summary>The skill in force is the newest override of the highest priority, else the base skill.</summary>
        void Refresh()
        {
            SkillDef chosen = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            bool found = false;
            foreach (SkillOverride entry in overrides)
                if (!found || entry.priority >= best)
                {
                    chosen = entry.skillDef;
                    best = entry.priority;
                    found = true;
                }
            if (chosen == skillDef)
                return;
            skillDef = chosen;
            skillInstanceData = skillDef ? skillDef.OnAssigned(this) : null;
            rechargeStopwatch = 0f;
            if (skillDef && skillDef.fullRestockOnAssign)
                stock = maxStock;
            else
                stock = Mathf.Min(stock, maxStock);
        }

        public bool IsReady()
        {
            return skillDef && skillDef.IsReady(this);
        }

        public bool CanExecute()
        {
            return skillDef && skillDef.CanExecute(this);
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this))
                return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void ResetStock()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        /// <summary>Ends the cooldown: the slot is full again.</summary>
        public void Reset()
        {
            ResetStock();
        }

        /// <summary>
        /// Advances the cooldown; each full interval gives back rechargeStock up to the maximum. A skill that begins its
        /// cooldown on skill end does not recharge while its state is running.
        /// </summary>
        public void RunRecharge(float deltaTime)
        {
            if (!skillDef || stock >= maxStock)
                return;
            if (skillDef.beginSkillCooldownOnSkillEnd)
            {
                EntityStateMachine machine = stateMachine;
                Type running = machine && machine.state != null ? machine.state.GetType() : null;
                if (running != null && running == skillDef.activationState.stateType)
                    return;
            }
            rechargeStopwatch += deltaTime;
            float interval = skillDef.baseRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                rechargeStopwatch -= interval;
                stock = Mathf.Min(maxStock, stock + Mathf.Max(1, skillDef.rechargeStock));
                if (interval <= 0f)
                    rechargeStopwatch = 0f;
            }
        }

        /// <summary>Extra stock from the body's items; a new stock comes with each one gained.</summary>
        internal void SetBonusStockFromBody(int count)
        {
            int gained = count - bonusStockFromBody;
            bonusStockFromBody = count;
            stock = Mathf.Clamp(stock + Mathf.Max(0, gained), 0, maxStock);
        }
    }

    /// <summary>A body's four skill slots and its passive.</summary>
    public partial class SkillLocator : MonoBehaviour
    {
        /// <summary>The passive shown on the character screen.</summary>
        [Serializable]
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }
}
