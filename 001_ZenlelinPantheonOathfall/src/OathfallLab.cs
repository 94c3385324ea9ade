/*
 * Builds ground and air navigation for a stage from geometry under a caller-owned transform, and
 * clones a geyser model's meshes as a prop with no collider. Grid columns and tunnel paths become
 * ground nodes, and points above grid floors become air nodes; both groups are then baked into
 * fresh node graphs, or a caller-supplied import fills them instead. All probes filter raycast and
 * overlap hits to colliders under the owned transform, so other scene geometry neither supports
 * nor blocks anything. Floors must also carry OathfallWalkableSurface and face nearly straight up.
 * An audit class gathers counts and capped diagnostic text.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    // Native geyser visual only.  It contains no collider and never participates
    // in player movement.
    internal static class OathfallNativePadVisuals
    {
        internal const string Key = "RoR2/Base/Common/Props/Geyser_opt.prefab";
        /// <summary>
        /// Shared by every Build call until Release; Build throws while it is null or a destroyed
        /// object, since Unity's bool conversion treats both as false.
        /// </summary>
        static GameObject source;

        internal static void Load(GameObject prefab)
        {
            source = prefab;
        }

        internal static void Release()
        {
            source = null;
        }

        /// <summary>
        /// Creates a holder under parent at the world foot position, turned so local +Z faces world
        /// up and scaled to 0.55. It then copies each direct child named mdlGeyser that has a mesh
        /// and renderer as a bare mesh-and-renderer object with the same local transform. Only the
        /// mesh and materials are shared, so none of the prefab's colliders, scripts or effects
        /// come along. It throws unless exactly two parts were copied, and the holder already
        /// created is left under parent.
        /// </summary>
        internal static void Build(Transform parent, Vector3 foot, string id)
        {
            if (!source) throw new InvalidOperationException("Native geyser model not loaded");
            GameObject active = new GameObject(id + "-NativeGeyserModel");
            active.transform.SetParent(parent, false);
            active.transform.position = foot;
            active.transform.rotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            active.transform.localScale = Vector3.one * 0.55f;

            int copied = 0;
            foreach (Transform child in source.transform)
            {
                if (child.name != "mdlGeyser") continue;
                MeshFilter sourceFilter = child.GetComponent<MeshFilter>();
                MeshRenderer sourceRenderer = child.GetComponent<MeshRenderer>();
                if (!sourceFilter || !sourceFilter.sharedMesh || !sourceRenderer) continue;
                GameObject part = new GameObject("mdlGeyser");
                part.transform.SetParent(active.transform, false);
                part.transform.localPosition = child.localPosition;
                part.transform.localRotation = child.localRotation;
                part.transform.localScale = child.localScale;
                part.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                // Shadow receiving is forced on rather than copied; shadow casting follows the
                // source renderer.
                renderer.receiveShadows = true;
                copied++;
            }
            if (copied != 2) throw new InvalidOperationException("Native geyser visual contract changed: " + copied);
        }
    }

    /// <summary>
    /// Filled by Build, or by the import callback, which must set groundCount and airCount to the
    /// graphs' actual node counts or Build throws.
    /// </summary>
    public sealed class OathfallNavigationResult
    {
        public GameObject root;
        public MapNodeGroup groundGroup;
        public MapNodeGroup airGroup;
        public NodeGraph groundGraph;
        public NodeGraph airGraph;
        public int groundCount;
        public int airCount;
    }

    /// <summary>
    /// NodeGraph is a ScriptableObject and is not destroyed along with scene objects, so this
    /// component on the navigation root destroys both graphs when the root goes.
    /// </summary>
    internal sealed class OathfallGraphLifetime : MonoBehaviour
    {
        internal NodeGraph ground;
        internal NodeGraph air;

        void OnDestroy()
        {
            if (ground) Destroy(ground);
            if (air) Destroy(air);
        }
    }

    public static class OathfallNavigation
    {
        /// <summary>
        /// Returns every distinct owned walkable floor in the vertical column at (x, z), lowest
        /// first, so stacked floors each get nodes.
        /// </summary>
        public static List<RaycastHit> FindOwnedFloors(float x, float z, Transform ownedGeometry)
        {
            // Bridge and tower floors intentionally overlap.  Every downward hit
            // is, therefore, part of the same authored column.  Returning only the
            // first one strands the upper floor and its traversal links.
            List<RaycastHit> floors = new List<RaycastHit>();
            // Casts start at 48, 46, and so on down to -4. Each is 2.05 long, so neighbouring
            // casts overlap by 0.05 and no height band falls between them; the last covers -4 to
            // -6.05.
            for (float start = 48f; start >= -4f; start -= 2f)
            {
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(x, start, z), Vector3.down, 2.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits)
                {
                    if (!hit.collider || !hit.transform.IsChildOf(ownedGeometry)) continue;
                    if (!hit.collider.GetComponent<OathfallWalkableSurface>()) continue;
                    // A dot of 0.90 allows surfaces up to about 25.8 degrees from horizontal.
                    if (Vector3.Dot(hit.normal, Vector3.up) < 0.90f) continue;
                    bool same = false;
                    foreach (RaycastHit existing in floors)
                    {
                        // A surface hit by two overlapping casts, or two hits within 0.15 in
                        // height, count as one floor; the first one found is kept.
                        if (Mathf.Abs(existing.point.y - hit.point.y) < 0.15f) { same = true; break; }
                    }
                    if (!same) floors.Add(hit);
                }
            }
            floors.Sort((a, b) => a.point.y.CompareTo(b.point.y));
            return floors;
        }

        /// <summary>
        /// Tests an upright capsule of the hull's radius standing on point. Only colliders under
        /// ownedGeometry count as blockers. Without a callback it returns false at the first
        /// blocker; with one it reports every owned blocker and then returns false.
        /// </summary>
        public static bool HasOwnedCapsuleClearance(Vector3 point, HullClassification hull, Transform ownedGeometry, Action<string> blocked = null)
        {
            HullDef def = HullDef.Find(hull);
            float r = def.radius;
            // The lower sphere centre sits r+0.07 up, so the capsule bottom clears the floor by
            // 0.07. For a hull of radius 0.5 and height 2, the capsule spans 0.07 to 2.07 above
            // point.
            Vector3 bottom = point + Vector3.up * (r + 0.07f);
            // The Max keeps the top centre from dropping below the bottom one when the height is
            // less than twice the radius.
            Vector3 top = point + Vector3.up * Mathf.Max(r + 0.07f, def.height - r + 0.07f);
            bool clear = true;
            Collider[] blockers = Physics.OverlapCapsule(bottom, top, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            foreach (Collider blocker in blockers)
            {
                if (!blocker.transform.IsChildOf(ownedGeometry)) continue;
                clear = false;
                if (blocked == null) return false;
                blocked.Invoke("blocker=" + blocker.name + " bounds=" + blocker.bounds + " foot=" + point.ToString("F5") +
                    " bottom=" + bottom.ToString("F5") + " top=" + top.ToString("F5") + " radius=" + r.ToString("F5"));
            }
            return clear;
        }

        // Optional excluded reports the first foreign hit that lay above the
        // selected owned support, or above nothing owned at all.
        public static bool TryOwnedSupport(Vector3 origin, float distance, Transform ownedGeometry, out RaycastHit support, Action<string> excluded = null)
        {
            support = default;
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // RaycastAll gives no ordering, so hits are sorted nearest first; the nearest owned,
            // walkable, upward-facing hit becomes the support.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            RaycastHit firstForeign = default;
            bool haveForeign = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider && hit.collider.transform.IsChildOf(ownedGeometry))
                {
                    // Owned hits that are unwalkable or too steep are skipped without counting as
                    // foreign, so the ray can still reach a lower owned floor.
                    if (!hit.collider.GetComponent<OathfallWalkableSurface>()) continue;
                    if (Vector3.Dot(hit.normal, Vector3.up) < 0.90f) continue;
                    support = hit;
                    if (haveForeign && excluded != null)
                        excluded.Invoke("foreign=" + firstForeign.collider.name + " root=" + firstForeign.collider.transform.root.name +
                            " point=" + firstForeign.point.ToString("F3") + " distance=" + firstForeign.distance.ToString("F3") +
                            " owned=" + hit.collider.name + " point=" + hit.point.ToString("F3"));
                    return true;
                }
                // Only the nearest foreign hit is kept for the report, whether it lies above the
                // chosen support or no support is found.
                if (!haveForeign && hit.collider) { firstForeign = hit; haveForeign = true; }
            }
            if (haveForeign && excluded != null)
                excluded.Invoke("foreign=" + firstForeign.collider.name + " point=" + firstForeign.point.ToString("F3") + " no-owned-support");
            return false;
        }

        /// <summary>
        /// Requires owned support under nine probes: point itself and eight around it, plus
        /// clearance for the whole capsule. A hull therefore only stands where the floor reaches
        /// past its footprint. Each probe casts 1.5 down from 0.75 above and must land within 0.20
        /// + r/4 of point's height. For r = 1 the ring radius is 1.10 and the tolerance is 0.45.
        /// </summary>
        public static bool HasHullSupport(Vector3 point, HullClassification hull, Transform ownedGeometry, Action<string> excluded = null)
        {
            float r = HullDef.Find(hull).radius;
            for (int offset = 0; offset < 9; offset++)
            {
                // Offsets 1 to 8 step round the circle at 45 degrees: offset 1 lies on +X and
                // offset 3 on +Z.
                Vector3 delta = offset == 0 ? Vector3.zero :
                    new Vector3(Mathf.Cos((offset - 1) * Mathf.PI * 0.25f), 0f, Mathf.Sin((offset - 1) * Mathf.PI * 0.25f)) * (r + 0.10f);
                RaycastHit floor;
                if (!TryOwnedSupport(point + delta + Vector3.up * 0.75f, 1.5f, ownedGeometry, out floor, excluded) ||
                    !floor.transform.IsChildOf(ownedGeometry) || Mathf.Abs(floor.point.y - point.y) > 0.20f + r * 0.25f ||
                    Vector3.Dot(floor.normal, Vector3.up) < 0.90f) return false;
            }
            return HasOwnedCapsuleClearance(point, hull, ownedGeometry);
        }

        // Availability requires a flat owned floor, not merely a nearby base node,
        // and a headroom space large enough for the teleporter prefab.
        public static bool IsSafeTeleporterSite(Vector3 point, Transform ownedGeometry, Action<string> excluded = null)
        {
            // Uses the same nine-probe pattern as HasHullSupport, but on an 8-unit ring with a
            // 0.25 height tolerance. The flatter normal limit of 0.98 allows about 11.5 degrees of
            // slope.
            for (int offset = 0; offset < 9; offset++)
            {
                Vector3 delta = offset == 0 ? Vector3.zero :
                    new Vector3(Mathf.Cos((offset - 1) * Mathf.PI * 0.25f), 0f, Mathf.Sin((offset - 1) * Mathf.PI * 0.25f)) * 8f;
                RaycastHit floor;
                if (!TryOwnedSupport(point + delta + Vector3.up * 0.75f, 1.5f, ownedGeometry, out floor, excluded) ||
                    !floor.transform.IsChildOf(ownedGeometry) || Mathf.Abs(floor.point.y - point.y) > 0.25f ||
                    Vector3.Dot(floor.normal, Vector3.up) < 0.98f) return false;
            }
            // The box has half-extents (8, 1, 8) and is centred 1.5 up, so it covers heights 0.5
            // to 2.5 over a 16 by 16 area; any owned collider inside rejects the site.
            foreach (Collider blocker in Physics.OverlapBox(point + Vector3.up * 1.5f, new Vector3(8f, 1f, 8f),
                Quaternion.identity, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if (blocker.transform.IsChildOf(ownedGeometry)) return false;
            return true;
        }

        /// <summary>
        /// Places the node 0.10 above the floor hit and forbids each of the three hulls wherever
        /// HasHullSupport fails. Teleporter placement is tested only within 12 units of
        /// OathfallLayout.TeleporterCenter, so the nine-probe site check runs only near it.
        /// </summary>
        static void AddGroundNode(OathfallNavigationResult result, Vector3 point, Transform ownedGeometry)
        {
            MapNode node = result.groundGroup.AddNode(point + Vector3.up * 0.10f).GetComponent<MapNode>();
            node.flags = node.TestNoCeiling() ? NodeFlags.NoCeiling : NodeFlags.None;
            foreach (HullClassification hull in new[] { HullClassification.Human, HullClassification.Golem, HullClassification.BeetleQueen })
            {
                // The mask bit is made by shifting 1 by the classification's numeric value; the
                // HullMask.Human test below reads the bit made this way for Human.
                if (!HasHullSupport(point, hull, ownedGeometry)) node.forbiddenHulls |= (HullMask)(1 << (int)hull);
            }
            // A node too cramped or unsupported for the smallest hull tested also bars character,
            // shrine and chest spawns.
            if ((node.forbiddenHulls & HullMask.Human) != 0)
                node.flags |= NodeFlags.NoCharacterSpawn | NodeFlags.NoShrineSpawn | NodeFlags.NoChestSpawn;
            if (Vector3.Distance(point, OathfallLayout.TeleporterCenter) < 12f && IsSafeTeleporterSite(point, ownedGeometry))
                node.flags |= NodeFlags.TeleporterOK;
            result.groundCount++;
        }

        /// <summary>
        /// Throws unless ownedGeometry lies in the given loaded scene. It creates the root in that
        /// scene, with ground and air groups and two new graphs owned by the lifetime component. If
        /// tryImport is given, the callback must fill the graphs and counts. Build then returns
        /// without sampling or baking, and throws if the import returns false, gives fewer than 32
        /// ground or 8 air nodes, or reports counts that differ from the graphs. Otherwise it
        /// samples, bakes, and passes the result to export.
        /// </summary>
        public static OathfallNavigationResult Build(Scene scene, Transform ownedGeometry,
            Func<OathfallNavigationResult, bool> tryImport = null, Action<OathfallNavigationResult> export = null)
        {
            if (!scene.IsValid() || !scene.isLoaded || !ownedGeometry || ownedGeometry.gameObject.scene != scene)
                throw new ArgumentException("Owned geometry in loaded target scene required");
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            Action<string> lifecycle = message => Debug.Log("OATHFALL NAV " + message + " elapsedMs=" + clock.ElapsedMilliseconds);
            lifecycle("begin ownedColliders=" + ownedGeometry.GetComponentsInChildren<Collider>().Length);
            OathfallNavigationResult result = new OathfallNavigationResult();
            result.root = new GameObject("OathfallNavigation-r3");
            SceneManager.MoveGameObjectToScene(result.root, scene);

            GameObject groundObject = new GameObject("GroundNodes");
            groundObject.transform.SetParent(result.root.transform, false);
            GameObject airObject = new GameObject("AirNodes");
            airObject.transform.SetParent(result.root.transform, false);
            result.groundGroup = groundObject.AddComponent<MapNodeGroup>();
            result.groundGroup.graphType = MapNodeGroup.GraphType.Ground;
            result.airGroup = airObject.AddComponent<MapNodeGroup>();
            result.airGroup.graphType = MapNodeGroup.GraphType.Air;
            result.groundGraph = ScriptableObject.CreateInstance<NodeGraph>();
            result.groundGraph.name = "OathfallGround";
            result.airGraph = ScriptableObject.CreateInstance<NodeGraph>();
            result.airGraph.name = "OathfallAir";
            OathfallGraphLifetime graphLifetime = result.root.AddComponent<OathfallGraphLifetime>();
            graphLifetime.ground = result.groundGraph;
            graphLifetime.air = result.airGraph;
            result.groundGroup.nodeGraph = result.groundGraph;
            result.airGroup.nodeGraph = result.airGraph;
            // Pushes pending Transform changes into physics, so the raycasts and overlaps below
            // see owned geometry moved or created this frame.
            Physics.SyncTransforms();

            if (tryImport != null)
            {
                lifecycle("graphImport begin");
                if (!tryImport(result)) throw new InvalidOperationException("Requested Oathfall graph import did not complete; refusing silent native bake fallback");
                if (result.groundCount < 32 || result.airCount < 8 ||
                    result.groundGraph.GetNodeCount() != result.groundCount ||
                    result.airGraph.GetNodeCount() != result.airCount)
                    throw new InvalidOperationException("Imported Oathfall graph inventory mismatch");
                lifecycle("graphImport end ground=" + result.groundCount + " air=" + result.airCount);
                return result;
            }

            // Air points are keyed by grid column and height rounded to 0.1, so samples from
            // different floors that land at the same height make one air node.
            HashSet<Vector3> airKeys = new HashSet<Vector3>();
            List<Vector3> groundPoints = new List<Vector3>();
            // The grid has 36 x values (-56 to 84) by 45 z values (-20 to 156), giving 1620
            // columns at 4-unit spacing.
            for (int x = -56; x <= 84; x += 4)
            {
                for (int z = -20; z <= 156; z += 4)
                {
                    foreach (RaycastHit floor in FindOwnedFloors(x, z, ownedGeometry))
                    {
                        if (!floor.transform.IsChildOf(ownedGeometry)) continue;
                        // Surfaces named Oathstone get no ground node even when they pass the
                        // floor tests.
                        if (floor.transform.name == "Oathstone" || Vector3.Dot(floor.normal, Vector3.up) < 0.90f) continue;
                        AddGroundNode(result, floor.point, ownedGeometry);
                        groundPoints.Add(floor.point);
                        // Air is sampled only where both x and z fall on an 8-unit lattice. C# %
                        // keeps the sign, so -56 % 8 is 0 and passes, while -20 % 8 is -4 and is
                        // skipped.
                        if ((x % 8) != 0 || (z % 8) != 0) continue;
                        foreach (float height in new[] { 4f, 8f, 16f })
                        {
                            Vector3 point = floor.point + Vector3.up * height;
                            Vector3 key = new Vector3(x, Mathf.Round(point.y * 10f) * 0.1f, z);
                            // The key is added before the clearance test, so a blocked key is not
                            // tried again from another floor.
                            if (!airKeys.Add(key) || !HasOwnedCapsuleClearance(point, HullClassification.Human, ownedGeometry))
                                continue;
                            MapNode air = result.airGroup.AddNode(point).GetComponent<MapNode>();
                            air.flags = air.TestNoCeiling() ? NodeFlags.NoCeiling : NodeFlags.None;
                            // Human clearance has already passed here, so only the two larger
                            // hulls are tested for exclusion.
                            foreach (HullClassification hull in new[] { HullClassification.Golem, HullClassification.BeetleQueen })
                            {
                                if (!HasOwnedCapsuleClearance(point, hull, ownedGeometry)) air.forbiddenHulls |= (HullMask)(1 << (int)hull);
                            }
                            result.airCount++;
                        }
                    }
                    // Logs progress once per 16 units of x, after the last z of that column.
                    if (z == 156 && ((x + 56) % 16) == 0)
                        lifecycle("sampleColumn x=" + x + " ground=" + result.groundCount + " air=" + result.airCount);
                }
            }
            lifecycle("gridComplete ground=" + result.groundCount + " air=" + result.airCount);

            // Tunnel paths get extra ground samples so tunnel floors are covered beyond the grid's
            // 4-unit columns. A 10-unit segment gives 3 samples, at steps 0 to 3, at 0, 3.33, 6.67
            // and 10 units. A sample needs owned support within 0.5 of the path height, and is
            // skipped within 1 unit of any existing ground point; this also drops the doubled
            // endpoint shared by neighbouring segments.
            foreach (OathfallTunnelPath tunnel in OathfallTerrain.TunnelPaths)
            {
                for (int segment = 1; segment < tunnel.points.Length; segment++)
                {
                    Vector3 a = tunnel.points[segment - 1], b = tunnel.points[segment];
                    int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 4f));
                    for (int step = 0; step <= samples; step++)
                    {
                        Vector3 guess = Vector3.Lerp(a, b, step / (float)samples);
                        RaycastHit floor;
                        if (!TryOwnedSupport(guess + Vector3.up * 0.75f, 1.5f, ownedGeometry, out floor) ||
                            Mathf.Abs(floor.point.y - guess.y) > 0.5f) continue;
                        bool near = false;
                        foreach (Vector3 point in groundPoints)
                            if (Vector3.Distance(point, floor.point) < 1f) { near = true; break; }
                        if (!near) { AddGroundNode(result, floor.point, ownedGeometry); groundPoints.Add(floor.point); }
                    }
                }
            }

            // A layout whose probes found almost nothing fails here, before any bake.
            if (result.groundCount < 32 || result.airCount < 8)
                throw new InvalidOperationException("Oathfall navigation inventory unexpectedly empty");
            // The logged pair figure is the sum of squared node counts per group: 500 ground and
            // 100 air give 260000. The long cast keeps large counts from overflowing int.
            lifecycle("inventory ground=" + result.groundCount + " air=" + result.airCount +
                " nativeLosPairs=" + ((long)result.groundCount * result.groundCount + (long)result.airCount * result.airCount));
            lifecycle("groundBake begin");
            // The ground group is baked before the air group, and the export callback runs only
            // after both bakes.
            result.groundGroup.Bake(result.groundGraph);
            lifecycle("groundBake end");
            lifecycle("airBake begin");
            result.airGroup.Bake(result.airGraph);
            lifecycle("airBake end");
            if (export != null)
            {
                lifecycle("graphExport begin");
                export(result);
                lifecycle("graphExport end");
            }
            return result;
        }
    }

    /// <summary>
    /// RecordForeign has the Action&lt;string&gt; shape, so it can be passed as the excluded
    /// callback of the support probes. Passed depends only on Errors; the other lists are
    /// diagnostics.
    /// </summary>
    public sealed class OathfallNavigationAuditResult
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> SupportOccluders = new List<string>();
        public readonly List<string> HullReports = new List<string>();
        public readonly List<string> ClearanceDiagnostics = new List<string>();
        public int GroundNodes;
        public int AirNodes;
        public int GroundLinks;
        public int AirLinks;
        public int TeleporterSites;
        public int ExcludedForeignFirstHits;
        public int CeilingNodes;

        internal void RecordForeign(string text)
        {
            // Every report is counted, but only the first eight distinct texts are kept, which
            // bounds ToString's length.
            ExcludedForeignFirstHits++;
            if (SupportOccluders.Count < 8 && !SupportOccluders.Contains(text)) SupportOccluders.Add(text);
        }
        public bool Passed { get { return Errors.Count == 0; } }
        /// <summary>
        /// Formats a single-line summary in which the ground and air fields read as nodes/links,
        /// followed by the hull, occluder, clearance and error lists joined with semicolons.
        /// </summary>
        public override string ToString()
        {
            return "passed=" + Passed + " ground=" + GroundNodes + "/" + GroundLinks +
                " air=" + AirNodes + "/" + AirLinks + " tpSites=" + TeleporterSites +
                 " ceilingNodes=" + CeilingNodes +
                " hulls=[" + string.Join(";", HullReports.ToArray()) + "]" +
                 " excludedForeign=" + ExcludedForeignFirstHits +
                 " occluders=[" + string.Join(";", SupportOccluders.ToArray()) + "]" +
                " clearance=[" + string.Join(";", ClearanceDiagnostics.ToArray()) + "]" +
                " errors=[" + string.Join(";", Errors.ToArray()) + "]";
        }
    }
}
