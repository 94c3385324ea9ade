// Stand-in for the game's entity state machines: runs one EntityState at a time with interrupt priorities; the network, death and hurt helpers around it.
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Runs one state at a time. A state queued with SetNextState takes over at the next FixedUpdate; the machine
    /// starts in its initial state and SetNextStateToMain goes back to a fresh main state.
    /// </summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        [NonSerialized]
        EntityState nextState;

        [field: NonSerialized]
        public EntityState state { get; private set; }

        void Start()
        {
            if (state == null && nextState == null)
                SetState(EntityStateCatalog.InstantiateState(initialStateType));
        }

        void FixedUpdate()
        {
            if (nextState != null)
                SetState(nextState);
            if (state != null)
                state.FixedUpdate();
        }

        void Update()
        {
            if (state != null)
                state.Update();
        }

        void OnDestroy()
        {
            if (state != null)
            {
                EntityState last = state;
                state = null;
                last.OnExit();
            }
        }

        /// <summary>Ends the running state and starts the given one now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityState newState)
        {
            if (newState == null)
                return;
            nextState = null;
            newState.outer = this;
            EntityState previous = state;
            state = null;
            if (previous != null)
                previous.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null)
                return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(EntityStateCatalog.InstantiateState(mainStateType));
        }

        public bool HasPendingState()
        {
            return nextState != null;
        }

        /// <summary>True when a state of the given priority may take over from the pending state, or else the running one.</summary>
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState holder = nextState ?? state;
            return holder == null || holder.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority))
                return false;
            SetNextState(newNextState);
            return true;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject)
                return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (string.Equals(machine.customName, customName, StringComparison.Ordinal))
                    return machine;
            return null;
        }
    }

    /// <summary>Makes states from their types; the plug-ins' own state types are registered through the content registry.</summary>
    public static partial class EntityStateCatalog
    {
        public static EntityState InstantiateState(SerializableEntityStateType serializableStateType)
        {
            Type type = serializableStateType.stateType;
            if (type == null || type.IsAbstract)
                return null;
            return (EntityState)Activator.CreateInstance(type);
        }
    }

    /// <summary>The machines of a networked object. With one host that is server and client, nothing is sent.</summary>
    public partial class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField]
        EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    /// <summary>On death, puts the death state on its machine and idles the others.</summary>
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        internal void OnDeath()
        {
            if (deathStateMachine)
            {
                EntityState death = EntityStateCatalog.InstantiateState(deathState);
                if (death != null)
                    deathStateMachine.SetNextState(death);
            }
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine)
                    machine.SetNextState(new Idle());
        }
    }

    /// <summary>Stuns or freezes a body when asked (or when a stunning hit lands) by putting the matching state on its target machine.</summary>
    public partial class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true;
        public bool canBeFrozen = true;

        bool CanTakeOver(InterruptPriority priority)
        {
            HealthComponent health = GetComponent<HealthComponent>();
            return enabled && targetStateMachine && (!health || health.alive) && targetStateMachine.CanInterruptState(priority);
        }

        void Interrupt(EntityState hold, InterruptPriority priority)
        {
            targetStateMachine.SetInterruptState(hold, priority);
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine)
                    machine.SetNextState(new Idle());
        }

        public void SetStun(float duration)
        {
            if (canBeStunned && CanTakeOver(InterruptPriority.Stun))
                Interrupt(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }

        public void SetFrozen(float duration)
        {
            if (canBeFrozen && CanTakeOver(InterruptPriority.Frozen))
                Interrupt(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen);
        }

        internal void OnTakeDamageServer(DamageReport report)
        {
            if ((report.damageInfo.damageType.damageType & DamageType.Stun1s) != 0)
                SetStun(1f);
        }
    }
}
