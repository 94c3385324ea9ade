// Stand-in for the game's EntityState: a plain state object that an EntityStateMachine runs (OnEnter, FixedUpdate, Update, OnExit).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>How hard a running state holds on; a new state gets in only at or above the running state's minimum.</summary>
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    /// <summary>A state type kept as a value (its type and the type's name), so a machine or a skill can make a fresh state of it.</summary>
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string typeName;

        [NonSerialized]
        Type type;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = null;
            type = null;
            this.stateType = stateType;
        }

        public SerializableEntityStateType(string typeName)
        {
            this.typeName = typeName;
            type = null;
        }

        /// <summary>The state type: the one given, else the one the name finds among the loaded assemblies (null for none, or for a type that is no EntityState).</summary>
        public Type stateType
        {
            get
            {
                Type found = type ?? Resolve(typeName);
                return found != null && typeof(EntityState).IsAssignableFrom(found) ? found : null;
            }
            set
            {
                type = value;
                typeName = value == null ? null : value.AssemblyQualifiedName;
            }
        }

        static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            Type found = Type.GetType(name, false);
            if (found != null)
                return found;
            string fullName = name.Split(',')[0].Trim();
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = assembly.GetType(fullName, false);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    /// <summary>A state that knows the skill slot it was started from.</summary>
    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        /// <summary>Seconds of fixed time since OnEnter; counted by FixedUpdate (an auto-property: the plug-ins reach its backing field).</summary>
        public float fixedAge { get; protected set; }
        /// <summary>Seconds of frame time since OnEnter; counted by Update.</summary>
        public float age { get; protected set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public CharacterBody characterBody => Get<CharacterBody>();
        public CharacterMotor characterMotor => Get<CharacterMotor>();
        public CharacterDirection characterDirection => Get<CharacterDirection>();
        public HealthComponent healthComponent => Get<HealthComponent>();
        public InputBankTest inputBank => Get<InputBankTest>();
        public SkillLocator skillLocator => Get<SkillLocator>();
        public TeamComponent teamComponent => Get<TeamComponent>();
        public ModelLocator modelLocator => Get<ModelLocator>();
        public CameraTargetParams cameraTargetParams => Get<CameraTargetParams>();
        public Rigidbody rigidbody => Get<Rigidbody>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        public T GetComponent<T>()
        {
            return outer ? outer.GetComponent<T>() : default;
        }

        protected static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }

        protected static void Destroy(UnityEngine.Object obj, float t)
        {
            UnityEngine.Object.Destroy(obj, t);
        }

        T Get<T>()
        {
            return outer ? outer.GetComponent<T>() : default;
        }

        public Transform GetModelTransform()
        {
            ModelLocator locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        public Transform GetModelBaseTransform()
        {
            ModelLocator locator = modelLocator;
            return locator ? locator.modelBaseTransform : null;
        }

        public Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        public Transform FindModelChild(string childName)
        {
            ChildLocator locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        /// <summary>Animation is not played here (nothing is drawn); the calls are accepted.</summary>
        public void PlayAnimation(string layerName, string animationStateName)
        {
        }

        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transitionDuration = 0f)
        {
        }
    }
}
