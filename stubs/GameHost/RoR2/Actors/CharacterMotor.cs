// Stand-in for the game's CharacterMotor, RigidbodyMotor, CharacterDirection and InputBankTest: walking, gravity and landing of a body,
// its facing, and the input it is given (by a player, an AI or a plug-in).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    /// <summary>What is lifting a body against gravity; a body with any granter (its own channelled one, or one of its surroundings) does not fall.</summary>
    [Serializable]
    public partial struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int channeledAntiGravityGranterCount;
    }

    /// <summary>
    /// Drives the body's KinematicCharacterMotor: PreMove turns moveDirection (at the body's move speed, less walk penalties)
    /// and gravity into velocity; queued rootMotion is added on top; landing resets jumps and raises onHitGroundAuthority.
    /// </summary>
    public partial class CharacterMotor : BaseCharacterController
    {
        public partial struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
            public bool isValidForEffect;
        }

        public partial struct MovementHitInfo
        {
            public Vector3 velocity;
            public Collider hitCollider;
            public Vector3 hitNormal;
            public Vector3 hitPoint;
        }

        /// <summary>One slowdown of walking; removed by handing it back.</summary>
        public partial class WalkSpeedPenaltyModifier
        {
            public float penalty;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);

        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public bool isFlying;
        public bool doNotTriggerJumpVolumes;
        public float stepOffset = 0.3f;
        public bool useCustomGravity;
        public float CustomGravity;
        public float gravityMultiplier = 1f;
        public float gravityScale = 1f;
        public Rigidbody[] ignoredRigidbodies;
        public int jumpCount;

        [NonSerialized]
        readonly List<WalkSpeedPenaltyModifier> walkSpeedPenalties = new List<WalkSpeedPenaltyModifier>();
        [NonSerialized]
        Vector3 lastPosition;

        public event HitGroundDelegate onHitGroundAuthority;
        public event MovementHitDelegate onMovementHit;

        public CharacterGravityParameters gravityParameters { get; set; }
        public Vector3 estimatedVelocity { get; private set; }

        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
        public bool useGravity => gravityParameters.channeledAntiGravityGranterCount + gravityParameters.environmentalAntiGravityGranterCount <= 0;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        /// <summary>The product of (1 - penalty) over the walk speed penalties in force.</summary>
        public float walkSpeedPenaltyCoefficient
        {
            get
            {
                float coefficient = 1f;
                foreach (WalkSpeedPenaltyModifier modifier in walkSpeedPenalties)
                    coefficient *= 1f - modifier.penalty;
                return coefficient;
            }
        }

        void Awake()
        {
            SetupCharacterMotor(GetComponent<KinematicCharacterMotor>());
            lastPosition = transform.position;
        }

        void Start()
        {
            if (!Motor)
                SetupCharacterMotor(GetComponent<KinematicCharacterMotor>());
        }

        // The KinematicCharacterMotor runs only while this motor is enabled: a disabled motor neither moves nor falls.
        void OnEnable()
        {
            if (Motor)
                Motor.enabled = true;
        }

        void OnDisable()
        {
            if (Motor)
                Motor.enabled = false;
        }

        public WalkSpeedPenaltyModifier AddWalkSpeedPenalty(float penalty)
        {
            WalkSpeedPenaltyModifier modifier = new WalkSpeedPenaltyModifier { penalty = penalty };
            walkSpeedPenalties.Add(modifier);
            return modifier;
        }

        public void RemoveWalkSpeedPenalty(WalkSpeedPenaltyModifier modifier)
        {
            walkSpeedPenalties.Remove(modifier);
        }

        /// <summary>Changes the velocity by force / mass; off the ground unless alwaysApply says to push a grounded body too.</summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f || (!alwaysApply && isGrounded && force.y <= 0f))
                return;
            velocity += force / mass;
            if (force.y > 0f && Motor)
                Motor.ForceUnground();
            if (disableAirControlUntilCollision)
                this.disableAirControlUntilCollision = true;
        }

        /// <summary>One step of walking and falling, before the move and its collisions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreMove(float deltaTime)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            float walkSpeed = (body ? body.moveSpeed : 0f) * walkSpeedPenaltyCoefficient;
            float acceleration = body ? body.acceleration : 0f;
            Vector3 target = moveDirection * walkSpeed;
            if (isFlying)
            {
                velocity = MoveTowards(velocity, target, acceleration * deltaTime);
                return;
            }
            if (!isGrounded)
                acceleration *= disableAirControlUntilCollision ? 0f : airControl;
            Vector3 horizontal = MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), acceleration * deltaTime);
            float vertical = velocity.y;
            if (useGravity && !isGrounded)
                vertical += (useCustomGravity ? CustomGravity : Physics.gravity.y) * gravityMultiplier * gravityScale * deltaTime;
            velocity = new Vector3(horizontal.x, vertical, horizontal.z);
        }

        static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 offset = target - current;
            float distance = offset.magnitude;
            return distance <= maxDelta || distance == 0f ? target : current + offset / distance * maxDelta;
        }

        public override void BeforeCharacterUpdate(float deltaTime)
        {
            PreMove(deltaTime);
        }

        public override void PostGroundingUpdate(float deltaTime)
        {
            if (!Motor.GroundingStatus.IsStableOnGround || Motor.LastGroundingStatus.IsStableOnGround)
                return;
            HitGroundInfo info = new HitGroundInfo { velocity = velocity, position = Motor.GroundingStatus.GroundPoint, isValidForEffect = velocity.y < -1f };
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            if (velocity.y < 0f)
                velocity.y = 0f;
            onHitGroundAuthority?.Invoke(ref info);
        }

        public override void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            currentVelocity = velocity + (deltaTime > 0f ? rootMotion / deltaTime : Vector3.zero);
            rootMotion = Vector3.zero;
        }

        public override void AfterCharacterUpdate(float deltaTime)
        {
            if (deltaTime > 0f)
                estimatedVelocity = (transform.position - lastPosition) / deltaTime;
            lastPosition = transform.position;
        }

        public override bool IsColliderValidForCollisions(Collider coll)
        {
            Rigidbody attached = coll ? coll.attachedRigidbody : null;
            return !attached || ignoredRigidbodies == null || Array.IndexOf(ignoredRigidbodies, attached) < 0;
        }

        public override void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
            disableAirControlUntilCollision = false;
            MovementHitInfo info = new MovementHitInfo { velocity = velocity, hitCollider = hitCollider, hitNormal = hitNormal, hitPoint = hitPoint };
            onMovementHit?.Invoke(ref info);
        }
    }

    /// <summary>The motor of a body moved through its rigidbody (such as a flyer); nothing is simulated here, it keeps the body's mass.</summary>
    public partial class RigidbodyMotor : MonoBehaviour
    {
        public float mass = 100f;
    }

    /// <summary>Turns a body to face where it is told, about its up axis.</summary>
    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        public Vector3 forward
        {
            get => transform.forward;
            set
            {
                Vector3 flat = new Vector3(value.x, 0f, value.z);
                if (flat.sqrMagnitude > 0f)
                    transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }
        }

        void FixedUpdate()
        {
            if (moveVector.sqrMagnitude > 0f)
                forward = moveVector;
        }
    }

    /// <summary>The input a body is given this moment: movement, aim and its buttons.</summary>
    public partial class InputBankTest : MonoBehaviour
    {
        /// <summary>A button: held now, held before; a press can be claimed by what it set off, so it acts only once.</summary>
        public partial struct ButtonState
        {
            public bool down;
            internal bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
                if (justPressed)
                    hasPressBeenClaimed = false;
            }
        }

        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState sprint;

        Vector3 _aimDirection = Vector3.forward;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : _aimDirection;
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }
    }
}
