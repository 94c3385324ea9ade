// Stand-in for UnityEngine's colliders: boxes, spheres, capsules and mesh triangles that the physics queries test for real; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        // Every collider not destroyed, in creation order.
        internal static readonly List<Collider> All = new List<Collider>();

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public PhysicMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => ComponentSearch.InParent<Rigidbody>(gameObject, true).FirstOrDefault();

        public Bounds bounds => WorldShape()?.WorldBounds ?? new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position)
        {
            var shape = WorldShape();
            return shape == null ? position : shape.ClosestPoint(position);
        }

        // A ray against this collider alone.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var shape = enabled && gameObject.activeInHierarchy ? WorldShape() : null;
            if (shape == null || !shape.Raycast(ray.origin, ray.direction, maxDistance, out float t, out var normal, out int triangle)) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = normal, distance = t, collider = this, triangleIndex = triangle };
            return true;
        }

        internal override void OnAttached() => All.Add(this);

        internal override void OnDetached() => All.Remove(this);

        // The shape in world space as the transform places it now; null for a collider with nothing to test.
        internal virtual PhysicsShape WorldShape() => null;

        // Taking part in queries: enabled, on an active GameObject in a scene.
        internal bool Queryable => enabled && !destroyed && gameObject.activeInHierarchy && !gameObject.transform.root.gameObject.isPrefabAsset;

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override PhysicsShape WorldShape()
        {
            var t = transform;
            var scale = t.lossyScale;
            var half = Vector3.Scale(size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z))) * 0.5f;
            return new BoxShape(t.TransformPoint(center), t.rotation, half);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override PhysicsShape WorldShape()
        {
            var t = transform;
            var scale = t.lossyScale;
            return new SphereShape(t.TransformPoint(center), radius * MaxAbs(scale.x, MaxAbs(scale.y, scale.z)));
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override PhysicsShape WorldShape() => CapsuleWorldShape(transform, center, radius, height, direction);

        // Radius scales with the larger of the two cross-axis scales, height with the axis scale, as in Unity.
        internal static PhysicsShape CapsuleWorldShape(Transform t, Vector3 center, float radius, float height, int direction)
        {
            var scale = t.lossyScale;
            float axisScale = direction == 0 ? Math.Abs(scale.x) : direction == 2 ? Math.Abs(scale.z) : Math.Abs(scale.y);
            float crossScale = direction == 0 ? MaxAbs(scale.y, scale.z) : direction == 2 ? MaxAbs(scale.x, scale.y) : MaxAbs(scale.x, scale.z);
            float r = radius * crossScale;
            float halfSegment = Math.Max(height * 0.5f * axisScale - r, 0f);
            var axis = t.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            var c = t.TransformPoint(center);
            return new CapsuleShape(c - axis * halfSegment, c + axis * halfSegment, r);
        }
    }

    // Stand-in for UnityEngine's CharacterController: an upright capsule that queries see; nothing moves it here.
    public partial class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public float stepOffset { get; set; } = 0.3f;

        public float slopeLimit { get; set; } = 45f;

        // Whether the last move ended on ground; nothing moves the controller in the stand-in, so it never has.
        public bool isGrounded => false;

        internal override PhysicsShape WorldShape() => CapsuleCollider.CapsuleWorldShape(transform, Vector3.zero, radius, height, 1);
    }

    public partial class MeshCollider : Collider
    {
        Mesh mesh;
        // The triangles read from the mesh when it was assigned (the engine cooks them then), and the last world copy.
        [NonSerialized] Vector3[] cookedVertices;
        [NonSerialized] int[] cookedTriangles;
        [NonSerialized] Mesh cookedFrom;
        [NonSerialized] MeshShape cachedShape;
        [NonSerialized] Vector3[] cachedFrame;

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                Cook();
            }
        }

        public bool convex { get; set; }

        public MeshColliderCookingOptions cookingOptions { get; set; }

        void Cook()
        {
            cookedFrom = mesh;
            cachedShape = null;
            cookedVertices = mesh ? mesh.vertices ?? new Vector3[0] : new Vector3[0];
            cookedTriangles = mesh ? mesh.triangles ?? new int[0] : new int[0];
        }

        internal override PhysicsShape WorldShape()
        {
            if (!ReferenceEquals(cookedFrom, mesh) || cookedVertices == null) Cook();
            if (cookedTriangles.Length == 0) return null;
            var t = transform;
            // The world placement is the affine map fixed by where the origin and the three unit points land.
            var frame = new[] { t.TransformPoint(Vector3.zero), t.TransformPoint(Vector3.right), t.TransformPoint(Vector3.up), t.TransformPoint(Vector3.forward) };
            if (cachedShape != null && SameFrame(frame, cachedFrame)) return cachedShape;
            Vector3 origin = frame[0], ex = frame[1] - origin, ey = frame[2] - origin, ez = frame[3] - origin;
            var world = new Vector3[cookedVertices.Length];
            for (int i = 0; i < world.Length; i++)
            {
                var v = cookedVertices[i];
                world[i] = origin + ex * v.x + ey * v.y + ez * v.z;
            }
            cachedFrame = frame;
            cachedShape = new MeshShape(world, cookedTriangles);
            return cachedShape;
        }

        static bool SameFrame(Vector3[] a, Vector3[] b)
        {
            if (b == null) return false;
            for (int i = 0; i < 4; i++)
                if (a[i].x != b[i].x || a[i].y != b[i].y || a[i].z != b[i].z) return false;
            return true;
        }
    }

    // How a mesh is prepared for a MeshCollider; the stand-in copies the triangles whatever the options.
    public enum MeshColliderCookingOptions
    {
    }

    // Stand-in for UnityEngine's PhysicMaterial: friction and bounce values that nothing simulates.
    public partial class PhysicMaterial : Object
    {
    }
}
