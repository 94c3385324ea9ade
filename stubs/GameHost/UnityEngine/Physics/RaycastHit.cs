// Stand-in for UnityEngine's RaycastHit: what a physics query found (point, normal, distance, collider).
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; internal set; }

        // The mesh triangle hit, or -1 for other colliders.
        public int triangleIndex { get; internal set; }

        public Transform transform => collider ? collider.transform : null;
    }
}
