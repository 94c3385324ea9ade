// Stand-in for UnityEngine's Plane and GeometryUtility: a camera's view frustum as six inward-facing planes, and the box test against them.
using System;

namespace UnityEngine
{
    public partial struct Plane
    {
        // Points p with Dot(normal, p) + distance > 0 are on the side the normal faces.
        internal Vector3 normal;
        internal float distance;

        internal Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }
    }

    public static partial class GeometryUtility
    {
        // Left, right, bottom, top, near and far planes of the camera's view, normals facing into the view.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform view = camera.transform;
            Vector3 p = view.position, f = view.forward, u = view.up, r = view.right;
            var planes = new Plane[6];
            if (camera.orthographic)
            {
                float halfHeight = camera.orthographicSize, halfWidth = halfHeight * camera.aspect;
                planes[0] = new Plane(r, p - r * halfWidth);
                planes[1] = new Plane(-r, p + r * halfWidth);
                planes[2] = new Plane(u, p - u * halfHeight);
                planes[3] = new Plane(-u, p + u * halfHeight);
            }
            else
            {
                float tanV = (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * camera.aspect;
                planes[0] = new Plane(r + f * tanH, p);
                planes[1] = new Plane(-r + f * tanH, p);
                planes[2] = new Plane(u + f * tanV, p);
                planes[3] = new Plane(-u + f * tanV, p);
            }
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
            return planes;
        }

        // True unless the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + plane.distance + reach < 0f) return false;
            }
            return true;
        }
    }
}
