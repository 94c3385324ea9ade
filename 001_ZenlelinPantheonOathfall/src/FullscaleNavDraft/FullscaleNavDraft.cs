/*
 * Tests whether a world point lies inside any enabled, non-trigger mesh collider under a
 * transform, and builds a navigation plan of courts, corridors and named probe targets from the
 * draft terrain data. Contains adds a FullscaleSolidVolumes component to the transform on first
 * use. That component copies each collider's mesh and world bounds once, and Contains then sums
 * per-triangle solid angles for every collider whose cached bounds hold the point. FromR3 reads
 * zones, ground routes, pad anchors, walking routes and the teleporter from OathfallDraftTerrain,
 * resampling routes with a 24-unit spacing.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;

namespace Zenlelin.Pantheon.Oathfall.FullscaleNavDraft
{
    /// <summary>
    /// Keeps one copy of each qualifying collider's mesh data, so repeated Contains calls do not
    /// read sharedMesh again.
    /// </summary>
    sealed class FullscaleSolidVolumes : MonoBehaviour
    {
        sealed class Solid
        {
            public MeshCollider collider; public Bounds worldBounds; public Vector3[] vertices; public int[] indices;
        }
        readonly List<Solid> solids = new List<Solid>();
        /// <summary>
        /// Set only after at least one solid was found, so a failed Initialize throws again on the
        /// next call.
        /// </summary>
        bool initialized;
        void Initialize()
        {
            if (initialized) return;
            foreach (var c in GetComponentsInChildren<MeshCollider>())
            {
                // Disabled, trigger and mesh-less colliders are skipped here and never
                // reconsidered, even if they change later.
                if (!c.enabled || c.isTrigger || !c.sharedMesh) continue;
                // worldBounds is taken once at this point, so moving a collider afterwards leaves
                // its bounds test using the old position.
                solids.Add(new Solid { collider = c, worldBounds = c.bounds, vertices = c.sharedMesh.vertices, indices = c.sharedMesh.triangles });
            }
            if (solids.Count == 0) throw new InvalidOperationException("Owned immutable closed mesh volumes required");
            initialized = true;
        }
        public static bool Contains(Transform owned, Vector3 worldPoint, out string solidName)
        {
            var component = owned.GetComponent<FullscaleSolidVolumes>();
            if (!component) component = owned.gameObject.AddComponent<FullscaleSolidVolumes>();
            component.Initialize(); solidName = null;
            foreach (var solid in component.solids)
            {
                if (!solid.collider || !solid.collider.enabled || !solid.worldBounds.Contains(worldPoint)) continue;
                // Mesh vertices are in the collider's local space, so the point is moved into that
                // space, including scale, before the triangle sums.
                var local = solid.collider.transform.InverseTransformPoint(worldPoint);
                double solid_angle = 0; var degenerate = false;
                for (var i = 0; i < solid.indices.Length; i += 3)
                {
                    var a = solid.vertices[solid.indices[i]]; var b = solid.vertices[solid.indices[i + 1]]; var c = solid.vertices[solid.indices[i + 2]];
                    var ax = (double)a.x - local.x; var ay = (double)a.y - local.y; var az = (double)a.z - local.z;
                    var bx = (double)b.x - local.x; var by = (double)b.y - local.y; var bz = (double)b.z - local.z;
                    var cx = (double)c.x - local.x; var cy = (double)c.y - local.y; var cz = (double)c.z - local.z;
                    var al = Math.Sqrt(ax*ax+ay*ay+az*az); var bl=Math.Sqrt(bx*bx+by*by+bz*bz); var cl=Math.Sqrt(cx*cx+cy*cy+cz*cz);
                    // A point within 1e-6 of a vertex makes the angle undefined, and it is counted
                    // as inside.
                    if (al < 1e-6 || bl < 1e-6 || cl < 1e-6) { degenerate=true; break; }
                    // det is the scalar triple product a·(b×c), and den is the matching
                    // denominator, so 2*atan2(det, den) is the signed solid angle the triangle
                    // subtends at the point.
                    var det=ax*(by*cz-bz*cy)+ay*(bz*cx-bx*cz)+az*(bx*cy-by*cx);
                    var den=al*bl*cl+(ax*bx+ay*by+az*bz)*cl+(bx*cx+by*cy+bz*cz)*al+(cx*ax+cy*ay+cz*az)*bl;
                    solid_angle += 2*Math.Atan2(det,den);
                }
                // For a closed mesh the sum is about ±4π inside and about 0 outside, and a point
                // on a face gives about 2π. A cube's centre sums to 4π, which is above 2π, so it
                // counts as inside. A point on a face is also counted as inside.
                if (degenerate || Math.Abs(solid_angle) > Math.PI*2 || Math.Abs(Math.Abs(solid_angle)-(Math.PI*2))<1e-5) { solidName=solid.collider.name; return true; }
            }
            return false;
        }
        /// <summary>
        /// Dropping the cached solids while initialized stays true leaves a destroyed component
        /// with nothing to test.
        /// </summary>
        void OnDestroy() { solids.Clear(); }
    }
    public sealed class FullscaleCourt { public string id; public Vector3 center; public Vector2 radius; public float lowY; public float highY; }
    public sealed class FullscaleCorridor { public string id; public Vector3[] points; public float width; }
    public sealed class FullscaleTarget { public string id; public Vector3 point; public HullMask requiredHulls; public FullscaleTarget(string id, Vector3 point, HullMask requiredHulls = HullMask.Human | HullMask.Golem){this.id=id;this.point=point;this.requiredHulls=requiredHulls;} }
    public sealed class FullscaleNavPlan
    {
        public readonly List<FullscaleCourt> courts = new List<FullscaleCourt>();
        public readonly List<FullscaleCorridor> corridors = new List<FullscaleCorridor>();
        public readonly List<FullscaleTarget> targets = new List<FullscaleTarget>();
        /// <summary>
        /// entries must hold at least one point, because SafeReturn reads entries[0].
        /// </summary>
        public Vector3[][] walkingRoutes; public Vector3[] entries; public Vector3 teleporter; public Func<Collider,bool> isWalkable;
        /// <summary>
        /// Each entry is raised by one unit, returned in a new array on every read.
        /// </summary>
        public Vector3[] NativeSpawnPoints { get { var result=new Vector3[entries.Length]; for(var i=0;i<result.Length;i++) result[i]=entries[i]+Vector3.up; return result; } }
        /// <summary>
        /// With FromR3 this is the entry point shifted 12 units along -x and raised 3.
        /// </summary>
        public Vector3 SafeReturn => entries[0] + Vector3.up * 3f;
        public const float CourtSpacing = 8f, CorridorSpacing = 4f, SideLaneSpacing = 8f, AirCourtSpacing = 12f;
        public const int GroundBudgetDiscussion = 2400;
        public static FullscaleNavPlan FromR3()
        {
            var entry = OathfallDraftTerrain.Entry;
            // The four entries sit at -12, -4, +4 and +12 along x from the terrain entry. Only
            // colliders that carry OathfallDraftWalkableSurface count as walkable.
            var plan = new FullscaleNavPlan { entries = new[] { entry + Vector3.left * AirCourtSpacing, entry + Vector3.left * 4f, entry + Vector3.right * 4f, entry + Vector3.right * AirCourtSpacing }, teleporter = OathfallDraftTerrain.TeleporterCenter, walkingRoutes = OathfallDraftTerrain.WalkingRoutes, isWalkable = collider => collider.GetComponent<OathfallDraftWalkableSurface>() != null };
            foreach (var zone in OathfallDraftTerrain.Zones)
            {
                // Each court spans 3 units below and 3 units above its zone centre's height.
                plan.courts.Add(new FullscaleCourt { id = zone.id, center = zone.center, radius = zone.radius, lowY = zone.center.y - 3f, highY = zone.center.y + 3f });
                plan.targets.Add(new FullscaleTarget("court/" + zone.id, zone.navigationAnchor));
            }
            foreach (var route in OathfallDraftTerrain.GroundRoutes)
            {
                plan.corridors.Add(new FullscaleCorridor { id = route.id, points = route.points, width = route.width });
                // Target ids include the distance along the route to one decimal, e.g.
                // "route/x/24.0", which keeps samples on one route apart.
                foreach (var sample in FullscaleNavAdapter.Resample(route.points, 24f)) plan.targets.Add(new FullscaleTarget("route/" + route.id + "/" + sample.distance.ToString("F1"), sample.point));
            }
            foreach (var pad in OathfallDraftTerrain.PadAnchors)
            {
                plan.targets.Add(new FullscaleTarget("padApproach/" + pad.id, pad.approach));
                plan.targets.Add(new FullscaleTarget("padOrigin/" + pad.id, pad.origin));
                plan.targets.Add(new FullscaleTarget("padLanding/" + pad.id, pad.destination));
            }
            for (var r = 0; r < plan.walkingRoutes.Length; r++)
                foreach (var sample in FullscaleNavAdapter.Resample(plan.walkingRoutes[r], 24f)) plan.targets.Add(new FullscaleTarget("walking/" + r + "/" + sample.distance.ToString("F1"), sample.point));
            // The teleporter target is added last, after every court, route, pad and walking
            // target.
            plan.targets.Add(new FullscaleTarget("teleporter", plan.teleporter));
            return plan;
        }
    }
}
