/*
 * Builds a stone-and-crystal ridge mesh along each shortcut polyline and attaches it as walkable,
 * collidable world geometry. It then drops the jump pad points onto named surfaces by raycast and
 * adds corridors and navigation targets to a nav plan. Build rewrites the NewPads entries in
 * place, so ExtendPlan only sees surface-snapped pad points if Build ran first. When both
 * validation flags are on the command line, the shortcuts are skipped but the pads are still
 * resolved. A second class sorts human ground map nodes into zones and, in each zone, closes the
 * nodes farthest from every route and corridor to chest and shrine spawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Navigation;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    // Runtime-built shortcut ridges, jump pads and navigation targets for the stage.
    internal static class OathfallLivingRoutes
    {
        internal static readonly FullscaleDraft.DraftRoute[] Shortcuts = MakeShortcuts();
        /// <summary>
        /// This holds the same array as OathfallDraftTerrain.WalkingRoutes, so Build logs its
        /// baseline and candidate lengths from the same polylines.
        /// </summary>
        internal static readonly Vector3[][] WalkingRoutes = MakeWalkingRoutes();
        /// <summary>
        /// ResolvePadSupports replaces these points in place with raycast hits. Entry i is paired
        /// with the i-th surface names there, so the order of this array matters.
        /// </summary>
        internal static readonly FullscaleDraft.DraftPad[] NewPads =
        {
            new FullscaleDraft.DraftPad("gallery-rise", new Vector3(160,12,-85), new Vector3(155,40,-40), new Vector3(150,12,-95),4),
            new FullscaleDraft.DraftPad("gallery-return", new Vector3(175,40,-35), new Vector3(135,12,-115), new Vector3(185,40,-25),2.3f),
            new FullscaleDraft.DraftPad("geode-rise", new Vector3(-70,58,83), new Vector3(-145,84,175), new Vector3(-85,58,73),2.6f),
            new FullscaleDraft.DraftPad("geode-return", new Vector3(-125,84,195), new Vector3(-60,58,80), new Vector3(-115,84,205),3.3f)
        };
        /// <summary>
        /// Isolation is on only when both flags are present. The arguments are read again on every
        /// access.
        /// </summary>
        internal static bool ArtIsolation { get { return Environment.GetCommandLineArgs().Contains("--pantheon-validate") && Environment.GetCommandLineArgs().Contains("--oathfall-life-art-isolation"); } }
        /// <summary>
        /// Adds up the segment lengths. For (0,0,0),(3,4,0),(3,4,5) it gives 5+5=10, and an array
        /// with fewer than two points gives 0.
        /// </summary>
        internal static float Length(Vector3[] p) { float a = 0f; for (int i = 1; i < p.Length; i++) a += Vector3.Distance(p[i - 1], p[i]); return a; }
        private static DraftRoute[] MakeShortcuts()
        {
            return new[] { new DraftRoute("living-east-crystal-hub",
                new[] { new Vector3(140,40,-5),new Vector3(100,50,-5),new Vector3(90,65,45),new Vector3(110,80,90),new Vector3(69.6f,80,90) }, 12, 14, 0.451f) };
        }
        private static Vector3[][] MakeWalkingRoutes() { return OathfallDraftTerrain.WalkingRoutes; }
        internal static void Build(GameObject geometry)
        {
            OathfallDraftLifetime life = geometry.GetComponent<OathfallDraftLifetime>();
            foreach (var route in ArtIsolation ? Array.Empty<DraftRoute>() : Shortcuts)
            {
                // If the named ridge is missing, Find returns null and the GetComponent call
                // throws.
                Material[] mats = geometry.transform.Find("east-lower-middle-mineral-ridge").GetComponent<MeshRenderer>().sharedMaterials;
                var vertices = new List<Vector3>(); var stone = new List<int>(); var crystal = new List<int>();
                // Angular mineral cross-section; the top band is flattened at both route ends.
                var section = new[] { new Vector2(-6,-.6f),new Vector2(0,0),new Vector2(6,-.6f),new Vector2(6.6f,-1.3f),new Vector2(5,-2.3f),new Vector2(0,-3),new Vector2(-5,-2.3f),new Vector2(-6.6f,-1.3f) };
                for (int i = 0; i < route.points.Length; i++)
                {
                    // The tangent is a central difference, clamped at the two ends. Its height is
                    // dropped so that `side` stays horizontal and the section is never tilted by
                    // slopes.
                    Vector3 tangent = route.points[Math.Min(i + 1, route.points.Length - 1)] - route.points[Math.Max(0, i - 1)];
                    tangent.y = 0; Vector3 side = Vector3.Cross(Vector3.up, tangent).normalized;
                    for (int j = 0; j < section.Length; j++)
                    {
                        Vector2 p = section[j];
                        // Sections 0–2 are the top band. At i=0, for example, vertex j=0 sits at
                        // point−6·side at height 0 rather than 0.6 lower.
                        float rise = j < 3 && (i == 0 || i == route.points.Length - 1) ? 0 : p.y;
                        vertices.Add(route.points[i] + side * p.x + Vector3.up * rise);
                    }
                }
                // Vertex i*8+j is section point j on ring i. The hardcoded 8 must match
                // section.Length. For i=1, j=7: a=15, b=8 (the wrap back to the ring start), c=23,
                // d=16. Only the two top-band quads (j<2) go to the stone submesh.
                for (int i = 0; i < route.points.Length - 1; i++) for (int j = 0; j < 8; j++)
                {
                    int a = i*8+j, b = i*8+(j+1)%8, c = a+8, d = b+8;
                    (j < 2 ? stone : crystal).AddRange(new[]{a,c,b,b,c,d}); // outward winding; verified below
                }
                // End caps fan out from the first vertex of the first ring and the first vertex of
                // the last ring, with opposite windings, which closes the solid.
                for (int j = 1; j < 7; j++) { crystal.AddRange(new[] { 0, j, j + 1 }); int s = vertices.Count - 8; crystal.AddRange(new[] { s, s + j + 1, s + j }); }
                int[] all = stone.Concat(crystal).ToArray(); double volume = 0;
                // Because the mesh is closed, summing dot(v0, v1×v2)/6 over its triangles gives
                // its signed volume. A negative total means the faces point inward, so both
                // submeshes are flipped.
                for (int i = 0; i < all.Length; i += 3) volume += Vector3.Dot(vertices[all[i]], Vector3.Cross(vertices[all[i + 1]], vertices[all[i + 2]])) / 6;
                if (volume < 0) { Flip(stone); Flip(crystal); }
                var ridge = new Mesh { name = route.id + "-mineral-ridge" }; life.meshes.Add(ridge);
                ridge.SetVertices(vertices); ridge.subMeshCount = 2; ridge.SetTriangles(stone, 0); ridge.SetTriangles(crystal, 1); ridge.RecalculateNormals(); ridge.RecalculateBounds();
                // The world layer makes the ridge collide and take raycasts like terrain.
                var obj = new GameObject(ridge.name) { layer = LayerIndex.world.intVal };
                obj.transform.SetParent(geometry.transform, false);
                obj.AddComponent<MeshFilter>().sharedMesh = ridge; obj.AddComponent<MeshRenderer>().sharedMaterials = mats;
                obj.AddComponent<MeshCollider>().sharedMesh = ridge; obj.AddComponent<OathfallDraftWalkableSurface>();
                OathfallPlayerPath pathWhitelist = obj.AddComponent<OathfallPlayerPath>(); pathWhitelist.survivorOnlyAbove = float.NegativeInfinity;
            }
            // SyncTransforms registers the new colliders before ResolvePadSupports raycasts
            // against the scene geometry.
            Physics.SyncTransforms(); ResolvePadSupports(geometry); for (int i = 0; i < WalkingRoutes.Length; i++)
                Debug.Log("OATHFALL living route=" + i + " baselineMetres=" + Length(OathfallDraftTerrain.WalkingRoutes[i]) + " candidateMetres=" + Length(WalkingRoutes[i]) + " targetTravelReduction=0.15 optionalHubLinks=" + (!ArtIsolation) + " requiresNativeTiming=True");
        }
        /// <summary>
        /// Swaps the second and third index of each triangle, which reverses its winding.
        /// </summary>
        private static void Flip(List<int> indices) { for (int i = 0; i < indices.Count; i += 3) { int v = indices[i + 1]; indices[i + 1] = indices[i + 2]; indices[i + 2] = v; } }
        private static void ResolvePadSupports(GameObject geometry)
        {
            // These arrays run parallel to NewPads by index. A fifth pad would go past their four
            // entries.
            string[] origin = { "underroot-gallery", "east-shard-flats", "stem-fork", "outer-geode" };
            string[] destination = { "east-shard-flats", "underroot-gallery", "outer-geode", "stem-fork" };
            for (int i = 0; i < NewPads.Length; i++)
            {
                NewPads[i].origin = Surface(geometry, origin[i], NewPads[i].origin);
                NewPads[i].approach = Surface(geometry, origin[i], NewPads[i].approach);
                NewPads[i].destination = Surface(geometry, destination[i], NewPads[i].destination);
            }
        }
        private static Vector3 Surface(GameObject geometry, string name, Vector3 point)
        {
            RaycastHit hit;
            // The ray starts 6 above the point and runs 12, so the surface must lie within ±6 of
            // the point's height. It must also have normal.y ≥ 0.85 (about 32° of slope or less).
            // A missing object name throws from the null Find result.
            if (!geometry.transform.Find(name).GetComponent<MeshCollider>().Raycast(new Ray(point + Vector3.up * 6, Vector3.down), out hit, 12) ||
                hit.normal.y < .85f) throw new InvalidOperationException("New pad requires stable authored surface: " + name + " " + point);
            return hit.point;
        }
        internal static void ExtendPlan(FullscaleNavPlan plan)
        {
            // In isolation the plan keeps its existing walking routes.
            if (!ArtIsolation) plan.walkingRoutes = WalkingRoutes;
            foreach (var route in ArtIsolation ? Array.Empty<DraftRoute>() : Shortcuts)
            {
                plan.corridors.Add(new FullscaleCorridor { id = route.id, points = route.points, width = route.width });
                // Each target id ends with its sample distance, which keeps the ids unique along
                // one route.
                foreach (var sample in FullscaleNavAdapter.Resample(route.points, 20)) plan.targets.Add(new FullscaleTarget("living/" + route.id + "/" + sample.distance, sample.point, HullMask.Human));
            }
            // Adds three human targets per pad. They use whatever points ResolvePadSupports last
            // wrote.
            foreach (var pad in NewPads) { plan.targets.Add(new FullscaleTarget("padApproach/" + pad.id, pad.approach, HullMask.Human)); plan.targets.Add(new FullscaleTarget("padOrigin/" + pad.id, pad.origin, HullMask.Human)); plan.targets.Add(new FullscaleTarget("padLanding/" + pad.id, pad.destination, HullMask.Human)); }
        }
    }

    // Per zone, marks human ground nodes far from the walking routes and corridors as closed to
    // chest and shrine spawns, keeping at least eight (or 60%) of each zone's nodes open.
    internal static class OathfallLootRoutes
    {
        /// <summary>
        /// `distance` is the distance to the nearest route, or 0 when the node is protected.
        /// `order` is the node's index, which breaks ties so the result is deterministic.
        /// </summary>
        private struct Candidate { internal MapNode node; internal float distance; internal int order; }
        internal static void Apply(MapNodeGroup ground) {
            if (!ground) throw new ArgumentNullException("ground");
            // With no plan or no walking routes, no node flags are changed.
            FullscaleNavDraft.FullscaleNavPlan plan = OathfallStageTerrain.Plan; if (plan == null || plan.walkingRoutes == null || plan.walkingRoutes.Length == 0) return;
            MapNode[] nodes = ground.GetComponentsInChildren<MapNode>(true); DraftZone[] zones = OathfallDraftTerrain.Zones; if (zones.Length == 0) return;
            List<Candidate>[] byZone = new List<Candidate>[zones.Length]; for (int i = 0; i < byZone.Length; i++) byZone[i] = new List<Candidate>();
            OathfallSecrets secrets = OathfallPlugin.Geometry ? OathfallPlugin.Geometry.GetComponentInChildren<OathfallSecrets>() : null;
            for (int n = 0; n < nodes.Length; n++)
            {
                MapNode node = nodes[n]; if ((node.forbiddenHulls & HullMask.Human) != 0) continue; Vector3 p = node.transform.position;
                // Each node joins the zone with the nearest anchor, with height weighted
                // threefold. A 10 m rise therefore counts like 30 m of horizontal distance.
                int zone = 0; float best = float.PositiveInfinity; for (int z = 0; z < zones.Length; z++) { Vector3 d = p - zones[z].navigationAnchor; d.y *= 3; float s = d.sqrMagnitude; if (s < best) { best = s; zone = z; } }
                float route = float.PositiveInfinity;
                foreach (Vector3[] polyline in plan.walkingRoutes) route = RouteDistanceSquared(p, polyline, route);
                foreach (FullscaleNavDraft.FullscaleCorridor corridor in plan.corridors) route = RouteDistanceSquared(p, corridor.points, route);
                // When no segment was measured, `route` stays infinite and the node is treated as
                // distance 0, which is protected.
                float d2 = float.IsInfinity(route) ? 0 : Mathf.Sqrt(route);
                // Nodes within 6.5 m of a route get both flags at once and are left out of the
                // zone lists, so they never count toward `retain`.
                if (d2 < 6.5f) { node.flags |= (NodeFlags.NoChestSpawn | NodeFlags.NoShrineSpawn); continue; }
                Vector3 dt = p - plan.teleporter; dt.y *= 3;
                // The 60 m radius uses height tripled, like the route distance.
                if (dt.sqrMagnitude < 60 * 60 || ((node.flags & NodeFlags.TeleporterOK) != 0)) d2 = 0; // teleporter surroundings and teleporter-capable nodes protected
                // Nodes within 18 m of any viewer foot position, with height weighted fourfold,
                // are also protected.
                if (secrets) foreach (Vector3 feet in secrets.viewerFeet) { Vector3 ds = p - feet; ds.y *= 4; if (ds.sqrMagnitude < 18 * 18) d2 = 0; }
                byZone[zone].Add(new Candidate { node = node, distance = d2, order = n });
            }
            foreach (List<Candidate> group in byZone)
            {
                // For example, 20 nodes give ceil(12)=12 to keep and 5 nodes give 8. This number
                // is then compared with the count of nodes that still lack the flag.
                int retain = Math.Max(8, Mathf.CeilToInt(group.Count * .6f));
                // Sorts from farthest to nearest, with ties kept in the original node order.
                group.Sort((a, b2) => { int c = b2.distance.CompareTo(a.distance); return c == 0 ? a.order.CompareTo(b2.order) : c; });
                Restrict(group, NodeFlags.NoChestSpawn, retain); Restrict(group, NodeFlags.NoShrineSpawn, retain);
            }
        }
        private static void Restrict(List<Candidate> byZone, NodeFlags flag, int retain)
        {
            // Nodes that already carry the flag are not counted. Example: 20 eligible with retain
            // 12 gives need=8, closing the eight farthest. MapNode is a class, so setting flags
            // through the struct copy still changes the node itself.
            int eligible = 0; foreach (Candidate c in byZone) if ((c.node.flags & flag) == 0) eligible++;
            int need = Math.Max(0, eligible - retain);
            // Candidates at 35 or less, including every protected zero, are never closed. The loop
            // can therefore leave more than `retain` nodes open.
            foreach (Candidate c in byZone) { if (need == 0) break; if (c.distance <= 35) continue; if ((c.node.flags & flag) == 0) { c.node.flags |= flag; need--; } }
        }
        private static float RouteDistanceSquared(Vector3 p, Vector3[] route, float nearest)
        {
            if (route == null) return nearest;
            for (int i = 0; i < route.Length - 1; i++)
            {
                Vector3 a = route[i], dir = route[i + 1] - a;
                // `t` is the projection onto the segment, clamped to its ends. The Max keeps a
                // zero-length segment from dividing by zero. The height is tripled only after the
                // projection, and the result is a squared distance.
                float t = Mathf.Clamp01(Vector3.Dot(p - a, dir) / Mathf.Max(.0001f, dir.sqrMagnitude));
                Vector3 d = p - (a + dir * t); d.y *= 3;
                nearest = Mathf.Min(nearest, d.sqrMagnitude);
            }
            return nearest;
        }
    }
}
