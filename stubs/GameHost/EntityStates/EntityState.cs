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

    /// <summary>A state type kept as a value, so a machine or a skill can make a fresh state of it.</summary>
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string typeName;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = stateType == null ? null : stateType.AssemblyQualifiedName;
        }

        public SerializableEntityStateType(string typeName)
        {
            this.typeName = typeName;
        }

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(typeName))
                    return null;
                Type type = Type.GetType(typeName);
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set { typeName = value == null ? null : value.AssemblyQualifiedName; }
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
