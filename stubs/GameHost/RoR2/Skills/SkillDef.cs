// Stand-in for the game's skill definitions and skill families: what a skill does when used (its entity state, on which
// machine, at which priority) and its stock and cooldown rules.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>
    /// A skill: when executed it puts a new activationState on the machine named activationStateMachineName at interruptPriority
    /// and spends stockToConsume; a slot recharges rechargeStock every baseRechargeInterval seconds up to baseMaxStock.
    /// </summary>
    public partial class SkillDef : ScriptableObject
    {
        /// <summary>Per-slot data a skill keeps while it is assigned to a slot.</summary>
        public partial class BaseSkillInstanceData
        {
        }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return null;
        }

        /// <summary>Ready when the slot holds the stock the skill needs.</summary>
        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock;
        }

        /// <summary>Ready, and the machine has nothing pending and would let a state of this priority in.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = InstantiateNextState(skillSlot);
            if (state == null)
                return;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body)
                body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse)
                skillSlot.rechargeStopwatch = 0f;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState);
            if (state is ISkillState skillState)
                skillState.activatorSkillSlot = skillSlot;
            return state;
        }
    }

    /// <summary>The skills one slot may hold; the first (default) variant is what a slot gets unless a loadout picks another.</summary>
    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();

        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    /// <summary>Names things a player can view (such as skill variants) in the game's menus; here a node only keeps its name.</summary>
    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            internal readonly string name;
            internal readonly bool isFolder;
            internal readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}
