// Stand-in for the kinematic character controller library: a capsule moved each fixed step by the velocity its controller
// asks for, grounded and stopped by the colliders the physics stand-in knows (simple ray probes, no physics engine).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    /// <summary>The callbacks a KinematicCharacterMotor makes into whatever drives it, in the order of a step.</summary>
    public interface ICharacterController
    {
        void SetupCharacterMotor(KinematicCharacterMotor motor);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        /// <summary>
        /// The motor in this stub never calls this, while the library calls it for colliders that
        /// its discrete collision check finds overlapping the capsule.
        /// </summary>
        void OnDiscreteCollisionDetected(Collider hitCollider);
    }

    /// <summary>Whether a surface a step touched can be stood on.</summary>
    public partial struct HitStabilityReport
    {
        public bool IsStable;
    }

    /// <summary>What the last ground probe found under the capsule.</summary>
    public partial struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Vector3 GroundPoint;
    }

    /// <summary>
    /// Each FixedUpdate: BeforeCharacterUpdate, a ground probe straight down from the capsule, PostGroundingUpdate,
    /// UpdateRotation, UpdateVelocity, a move along that velocity that stops at the first valid collider, AfterCharacterUpdate.
    /// </summary>
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        const float GroundProbeDistance = 0.1f;
        const float SkinWidth = 0.01f;

        public CapsuleCollider Capsule;
        public float MaxStableSlopeAngle = 60f;
        public LayerMask CollidableLayers;

        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;

        [NonSerialized]
        Vector3 baseVelocity;
        [NonSerialized]
        float mustUngroundTimer;

        public ICharacterController CharacterController { get; set; }
        public Vector3 TransientPosition { get; private set; }
        public Quaternion TransientRotation => transform.rotation;
        public Vector3 InitialTickPosition { get; set; }
        public Vector3 InitialSimulationPosition { get; private set; }

        void Awake()
        {
            if (!Capsule)
                Capsule = GetComponent<CapsuleCollider>();
            RebuildCollidableLayers();
            TransientPosition = transform.position;
        }

        /// <summary>A character collides with the world geometry.</summary>
        public void RebuildCollidableLayers()
        {
            // Here the mask is only the world layer, while the library fills it with every layer
            // that the physics settings let the character's own layer collide with.
            CollidableLayers = LayerIndex.world.mask;
        }

        /// <summary>Keeps the capsule off the ground for the given time, so a jump or launch is not snapped back down.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundTimer = time;
            GroundingStatus = default;
        }

        /// <summary>
        /// Here bypassInterpolation is ignored and the tick start is always reset, while the
        /// library resets InitialTickPosition only when asked to bypass interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            TransientPosition = position;
            InitialTickPosition = position;
        }

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            if (!Capsule)
                return;
            Capsule.radius = radius;
            Capsule.height = Mathf.Max(height, radius * 2f);
            Capsule.center = new Vector3(0f, yOffset, 0f);
        }

        /// <summary>
        /// Here each motor steps itself, while in the library a KinematicCharacterSystem steps all
        /// registered motors and interpolates their transforms between fixed steps.
        /// </summary>
        void FixedUpdate()
        {
            if (CharacterController != null)
                Simulate(Time.fixedDeltaTime);
        }

        void Simulate(float deltaTime)
        {
            InitialSimulationPosition = InitialTickPosition = TransientPosition = transform.position;
            CharacterController.BeforeCharacterUpdate(deltaTime);
            LastGroundingStatus = GroundingStatus;
            ProbeGround(deltaTime);
            CharacterController.PostGroundingUpdate(deltaTime);

            Quaternion rotation = transform.rotation;
            CharacterController.UpdateRotation(ref rotation, deltaTime);
            transform.rotation = rotation;

            Vector3 velocity = baseVelocity;
            CharacterController.UpdateVelocity(ref velocity, deltaTime);
            if (GroundingStatus.IsStableOnGround && velocity.y < 0f)
                velocity.y = 0f;
            velocity = Move(velocity, deltaTime);
            // A grounded capsule steps up onto a stable ledge lower than its radius that the move carried its foot into.
            Vector3 foot = TransientPosition - Vector3.up * FootOffset;
            if (GroundingStatus.IsStableOnGround && FirstHit(foot + Vector3.up * Radius, Vector3.down, Radius, out RaycastHit ledge) && Vector3.Angle(ledge.normal, Vector3.up) <= MaxStableSlopeAngle)
                TransientPosition += Vector3.up * (ledge.point.y - foot.y);
            baseVelocity = velocity;
            transform.position = TransientPosition;
            CharacterController.AfterCharacterUpdate(deltaTime);
        }

        float Radius => Capsule ? Capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) : 0.5f;

        /// <summary>Distance from the transform down to the bottom of the capsule.</summary>
        float FootOffset => Capsule ? (Capsule.height * 0.5f - Capsule.center.y) * transform.lossyScale.y : 0f;

        void ProbeGround(float deltaTime)
        {
            GroundingStatus = default;
            if (mustUngroundTimer > 0f)
            {
                mustUngroundTimer -= deltaTime;
                return;
            }
            float lift = Radius;
            Vector3 foot = TransientPosition - Vector3.up * FootOffset;
            if (!FirstHit(foot + Vector3.up * lift, Vector3.down, lift + GroundProbeDistance, out RaycastHit hit))
                return;
            GroundingStatus.GroundNormal = hit.normal;
            GroundingStatus.GroundPoint = hit.point;
            HitStabilityReport report = new HitStabilityReport { IsStable = Vector3.Angle(hit.normal, Vector3.up) <= MaxStableSlopeAngle };
            CharacterController.ProcessHitStabilityReport(hit.collider, hit.normal, hit.point, TransientPosition, transform.rotation, ref report);
            GroundingStatus.IsStableOnGround = report.IsStable;
            if (report.IsStable)
            {
                TransientPosition += Vector3.up * (hit.point.y - foot.y);
                CharacterController.OnGroundHit(hit.collider, hit.normal, hit.point, ref report);
            }
        }

        Vector3 Move(Vector3 velocity, float deltaTime)
        {
            Vector3 step = velocity * deltaTime;
            float distance = step.magnitude;
            if (distance <= 0f)
                return velocity;
            Vector3 direction = step / distance;
            Vector3 center = TransientPosition + (Capsule ? transform.TransformVector(Capsule.center) : Vector3.zero);
            float reach = direction.y < 0f ? FootOffset : Radius;
            if (FirstHit(center, direction, distance + reach, out RaycastHit hit))
            {
                HitStabilityReport report = new HitStabilityReport { IsStable = Vector3.Angle(hit.normal, Vector3.up) <= MaxStableSlopeAngle };
                CharacterController.OnMovementHit(hit.collider, hit.normal, hit.point, ref report);
                float allowed = Mathf.Max(0f, hit.distance - reach - SkinWidth);
                TransientPosition += direction * allowed;
                float into = Vector3.Dot(velocity, hit.normal);
                return into < 0f ? velocity - hit.normal * into : velocity;
            }
            TransientPosition += step;
            return velocity;
        }

        /// <summary>
        /// Sweeps the capsule, placed at the given pose, along a direction: fills hits with the valid colliders it meets
        /// (nearest first), returns how many, and gives the nearest.
        /// </summary>
        public int CharacterCollisionsSweep(Vector3 position, Quaternion rotation, Vector3 direction, float distance, out RaycastHit closestHit, RaycastHit[] hits, float inflate = 0f, bool acceptOnlyStableGroundLayer = false)
        {
            // Here acceptOnlyStableGroundLayer is ignored, while the library then narrows the
            // sweep to the layers in its stable-ground mask.
            closestHit = default;
            float radius = Radius + inflate;
            float half = Capsule ? Mathf.Max(0f, Capsule.height * 0.5f * transform.lossyScale.y - Radius) : 0f;
            Vector3 center = position + rotation * (Capsule ? Vector3.Scale(Capsule.center, transform.lossyScale) : Vector3.zero);
            Vector3 axis = rotation * Vector3.up;
            int count = 0;
            var found = new System.Collections.Generic.List<RaycastHit>();
            foreach (RaycastHit hit in Physics.CapsuleCastAll(center + axis * half, center - axis * half, radius, direction, distance, CollidableLayers.value, QueryTriggerInteraction.Ignore))
                if (hit.collider && !hit.collider.transform.IsChildOf(transform) && (CharacterController == null || CharacterController.IsColliderValidForCollisions(hit.collider)))
                    found.Add(hit);
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in found)
            {
                if (count >= hits.Length)
                    break;
                hits[count++] = hit;
            }
            if (found.Count > 0)
                closestHit = found[0];
            return count;
        }

        bool FirstHit(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance, CollidableLayers.value, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || hit.collider.transform.IsChildOf(transform) || !CharacterController.IsColliderValidForCollisions(hit.collider))
                    continue;
                if (!found || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    found = true;
                }
            }
            return found;
        }
    }

    /// <summary>Something that drives a KinematicCharacterMotor; it hands itself to the motor on the same object.</summary>
    public abstract partial class BaseCharacterController : NetworkBehaviour, ICharacterController
    {
        public KinematicCharacterMotor Motor { get; private set; }

        public virtual void SetupCharacterMotor(KinematicCharacterMotor motor)
        {
            Motor = motor;
            if (motor)
                motor.CharacterController = this;
        }

        public virtual void BeforeCharacterUpdate(float deltaTime)
        {
        }

        public virtual void PostGroundingUpdate(float deltaTime)
        {
        }

        public virtual void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
        {
        }

        public virtual void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
        }

        public virtual void AfterCharacterUpdate(float deltaTime)
        {
        }

        public virtual bool IsColliderValidForCollisions(Collider coll)
        {
            return true;
        }

        public virtual void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
        }

        public virtual void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
        }

        public virtual void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport)
        {
        }

        public virtual void OnDiscreteCollisionDetected(Collider hitCollider)
        {
        }
    }
}
