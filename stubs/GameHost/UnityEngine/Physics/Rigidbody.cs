// Stand-in for UnityEngine's Rigidbody and Joint: a body keeps its mass and velocities and takes forces; no simulation moves it (a set position moves the transform).
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public bool useGravity { get; set; } = true;

        public bool isKinematic { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        // Changes the velocity as one fixed step of the acceleration would (a kinematic body takes none).
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Acceleration) velocity += force * Time.fixedDeltaTime;
        }
    }

    // A joint between bodies; nothing is simulated, so it only marks the link.
    public partial class Joint : Component
    {
    }
}
