/*
 * Adds render-only pebble meshes in a band beside the walking routes of each terrain island in a
 * geometry hierarchy. Build returns an existing root if one is already present. Otherwise, for
 * each draft zone it finds the collider named by the zone id and hash-picks about one triangle in
 * 29. It keeps near-flat triangles whose anchor passes Margin and emits 2–4 eight-triangle pebbles
 * each into one mesh per island. An OathfallScatterLifetime on the root owns the cloned material,
 * albedo and meshes, and frees them when the root is destroyed.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;

#pragma warning disable CS0618
namespace Zenlelin.Pantheon.Oathfall
{
    // Render-only scree along the walking-route margins, built from an already-loaded
    // scene material. No terrain mutation.
    public static class OathfallGroundScatter
    {
        private const string RootName = "OathfallGroundScatter";
        private const int MaxPebblesPerIsland = 96;

        public static GameObject Build(GameObject geometry, Material matteStoneMaterial)
        {
            if (!geometry) throw new System.ArgumentNullException(nameof(geometry));
            // A missing material returns null instead of throwing, so callers must allow for no
            // scatter.
            if (!matteStoneMaterial) return null;
            var existing = geometry.transform.Find(RootName);
            // Reusing the existing root stops repeated calls from stacking duplicate scree.
            if (existing) return existing.gameObject;
            var root = new GameObject(RootName);
            root.transform.SetParent(geometry.transform, false);
            // The lifetime component is added before any asset is created. That way, destroying
            // the root on failure also releases whatever was already made.
            var lifetime = root.AddComponent<OathfallScatterLifetime>();
            // If anything below throws, the catch destroys the partial root and rethrows.
            try
            {
                // The material is cloned, so the emission and smoothness edits below leave the
                // scene's shared material untouched.
                lifetime.material = new Material(matteStoneMaterial) { name = "Oathfall-matte-ground-scree" };
                lifetime.albedo = OathfallDetailPalette.Create("Oathfall-matte-scree-albedo",
                    new[] { new Color(.38f, .39f, .35f) }, new[] { new Color(.59f, .56f, .46f) });
                OathfallDetailPalette.Bind(lifetime.material, lifetime.albedo);
                if (lifetime.material.HasProperty("_EmColor")) lifetime.material.SetColor("_EmColor", Color.black);
                // Set skips properties the shader lacks. Zeroing emission, smoothness and specular
                // keeps the scree matte.
                Set(lifetime.material, "_EmPower", 0f); Set(lifetime.material, "_Smoothness", 0f); Set(lifetime.material, "_SpecularStrength", 0f);
                // Margin scree is one mesh per island, not individual GameObjects. Only flat
                // ground in a narrow band beside the routes receives pebbles, capped per island.
                var colliders = geometry.GetComponentsInChildren<MeshCollider>(true);
                for (int zone = 0; zone < OathfallDraftTerrain.Zones.Length; zone++)
                {
                    var draft = OathfallDraftTerrain.Zones[zone];
                    MeshCollider island = null;
                    // Only an exact GameObject name match counts, and the first one found wins.
                    // Zones with no collider or mesh are skipped.
                    foreach (var candidate in colliders) if (candidate.gameObject.name == draft.id) { island = candidate; break; }
                    if (!island || !island.sharedMesh) continue;
                    var vertices = island.sharedMesh.vertices; var triangles = island.sharedMesh.triangles;
                    var adds = new List<Vector3>(); var tapes = new List<int>(); var tints = new List<Color>();
                    int kept = 0;
                    // The 96-pebble cap is checked in both loops, so an island stops partway
                    // through a triangle once it is full.
                    for (int t = 0; t < triangles.Length && kept < MaxPebblesPerIsland; t += 3)
                    {
                        // Offsetting by zone gives each island a different but repeatable triangle
                        // subset. The %29 test keeps roughly one triangle in 29.
                        uint buildHash = Hash((uint)(t / 3 + zone * 104729 + 19457));
                        if (buildHash % 29 != 0) continue;
                        // Vertices are moved to world space because the route, pad and teleporter
                        // data in Margin are world positions.
                        Vector3 a = island.transform.TransformPoint(vertices[triangles[t]]), b = island.transform.TransformPoint(vertices[triangles[t + 1]]), c0 = island.transform.TransformPoint(vertices[triangles[t + 2]]);
                        // Degenerate triangles are skipped. normal.y ≥ .92 keeps only faces within
                        // about 23° of horizontal that face upward.
                        Vector3 normal = Vector3.Cross(b - a, c0 - a); if (normal.sqrMagnitude < .0001f) continue; normal.Normalize(); if (normal.y < .92f) continue;
                        float fa = .22f + Unit(Hash(buildHash + 7)) * .24f, fb = .22f + Unit(Hash(buildHash + 17)) * .12f;
                        // fa lies in .22–.46 and fb in .22–.34, leaving at least .20 for the third
                        // weight, so the anchor is always strictly inside the triangle.
                        Vector3 anchor = a * fa + b * fb + c0 * (1f - fa - fb);
                        if (!Margin(anchor)) continue;
                        int count = 2 + (int)(buildHash % 3);
                        for (int c = 0; c < count && kept < MaxPebblesPerIsland; c++)
                        {
                            uint h = Hash(buildHash + (uint)(c * 101));
                            Vector3 corner = c % 3 == 0 ? a : c % 3 == 1 ? b : c0;
                            // Each pebble sits on the segment from the anchor toward one corner
                            // (cycling a, b, c0), at 22–77% of an offset clamped to .95, so it
                            // stays inside the triangle.
                            Vector3 position = anchor + Vector3.ClampMagnitude(corner - anchor, .95f) * (.22f + Unit(h) * .55f);
                            if (!Margin(position)) continue;
                            float edge = Mathf.Min(EdgeDistance(position, a, b), Mathf.Min(EdgeDistance(position, b, c0), EdgeDistance(position, c0, a)));
                            // scale ranges .075–.30 but is capped at 65% of the distance to the
                            // nearest edge line. Anything under .045 is dropped, including every
                            // point on a degenerate edge, which measures 0.
                            float scale = Mathf.Min(.075f + Unit(Hash(h + 5)) * .225f, edge * .65f); if (scale < .045f) continue;
                            // Height is .025 plus scale×(.16–.37), capped at .117. For example,
                            // scale .2 at the low end gives .057.
                            float vertical = Mathf.Min(.117f, .025f + scale * (.16f + Unit(Hash(h + 11)) * .21f));
                            // Because normal.y ≥ .92, the normal is never parallel to forward, so
                            // side never normalises a zero vector.
                            Vector3 side = Vector3.Cross(normal, Vector3.forward).normalized, front = Vector3.Cross(normal, side);
                            float yaw = Unit(Hash(h + 23)) * Mathf.PI * 2f;
                            Vector3 across = side * Mathf.Cos(yaw) + front * Mathf.Sin(yaw), run = Vector3.Cross(normal, across);
                            // The base is lifted slightly along the normal so it doesn't coincide
                            // with the ground surface.
                            Vector3 seat = position + normal * .003f;
                            Vector3 sharp = seat + normal * vertical + across * scale * .12f;
                            // Four unequal radii (1, .58, .76, .83) around a peak offset along
                            // across give each pebble an irregular base.
                            Vector3[] belt = { seat + across * scale, seat + run * scale * .58f, seat - across * scale * .76f, seat - run * scale * .83f };
                            // Albedo-only contrast between two rock tones; no extra geometry,
                            // lighting, material, collider or object.
                            Color rockA = new Color(.38f, .39f, .35f, 1f), rockB = new Color(.59f, .56f, .46f, 1f);
                            Color chip = Color.Lerp(rockA, rockB, Unit(Hash(h + 37)));
                            for (int i = 0; i < 4; i++)
                            {
                                int next = (i + 1) % 4;
                                Add(root.transform, adds, tapes, tints, belt[i], belt[next], sharp, chip);
                                // Each belt edge gets a facet up to the peak and a facet down to
                                // the seat. The base facet is tinted 6% darker.
                                Add(root.transform, adds, tapes, tints, seat, belt[next], belt[i], chip * .94f);
                            }
                            kept++;
                        }
                    }
                    // Islands that keep no pebbles get no mesh and no GameObject.
                    if (kept != 0)
                    {
                        var mesh = new Mesh { name = "Oathfall-margin-scree-" + draft.id }; lifetime.meshes.Add(mesh);
                        // Tints are not written as vertex colours. Red is remapped between rockA.r
                        // .38 and rockB.r .59 into a UV on the generated albedo. A darkened base
                        // facet on rockA, at .38×.94≈.357, clamps to 0.
                        var uvs = new List<Vector2>(tints.Count); foreach (var color in tints) uvs.Add(OathfallDetailPalette.UV(0, 1, Mathf.InverseLerp(.38f, .59f, color.r), .5f));
                        mesh.SetVertices(adds); mesh.SetTriangles(tapes, 0); mesh.SetUVs(0, uvs);
                        mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        var child = new GameObject("Scree-" + draft.id) { layer = LayerIndex.world.intVal };
                        child.transform.SetParent(root.transform, false);
                        child.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = lifetime.material;
                        // Shadow casting is off, but the pebbles still receive shadows.
                        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = true;
                        lifetime.pebbles += kept; lifetime.vertices += adds.Count; lifetime.triangles += tapes.Count / 3; lifetime.batches++;
                    }
                }
                Debug.Log("[Oathfall] Ground margin scree: batches=" + lifetime.batches + " pebbles=" + lifetime.pebbles + " vertices=" + lifetime.vertices + " triangles=" + lifetime.triangles + "; render-only, no updates");
                return root;
            }
            catch { Object.Destroy(root); throw; }
        }
        private static void Set(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
        private static void Add(Transform root, List<Vector3> vertices, List<int> triangles, List<Color> colors, Vector3 a, Vector3 b, Vector3 c, Color color)
        {
            // Every triangle gets three unshared vertices in root-local space, so
            // RecalculateNormals yields flat facets. At most 96×24=2304 vertices fit within the
            // default 16-bit index range.
            foreach (var source in new[] { a, b, c }) { triangles.Add(vertices.Count); vertices.Add(root.InverseTransformPoint(source)); colors.Add(color); }
        }
        private static bool Margin(Vector3 p)
        {
            // The teleporter centre, the entry and every pad origin/destination/approach stay
            // clear; only points in a band beside the ground and walking routes are accepted.
            if (Flat(p, OathfallDraftTerrain.TeleporterCenter) < 40f || Flat(p, OathfallDraftTerrain.Entry) < 16f) return false;
            foreach (var pad in OathfallDraftTerrain.PadAnchors) if (Flat(p, pad.origin) < 20f || Flat(p, pad.destination) < 20f || Flat(p, pad.approach) < 20f) return false;
            float nearest = float.PositiveInfinity;
            foreach (var route in OathfallDraftTerrain.GroundRoutes) Measure(p, route.points, ref nearest);
            foreach (var route in OathfallDraftTerrain.WalkingRoutes) Measure(p, route, ref nearest);
            // A point passes only if the nearest route segment lies between 3.2 and 8.5 units away
            // horizontally.
            return nearest >= 3.2f && nearest <= 8.5f;
        }
        private static void Measure(Vector3 p, Vector3[] route, ref float nearest)
        {
            for (int i = 1; i < route.Length; i++)
            {
                var a = route[i - 1]; var ab = route[i] - a; var ab2 = new Vector2(ab.x, ab.z);
                // This projects onto the segment in the XZ plane with t clamped to 0..1. A
                // zero-length segment measures from its start.
                float t = ab2.sqrMagnitude < .0001f ? 0f : Mathf.Clamp01(Vector2.Dot(new Vector2(p.x - a.x, p.z - a.z), ab2) / ab2.sqrMagnitude);
                // Segments whose projected point is more than 2 units above or below are ignored,
                // so routes on other levels don't count.
                var on = a + ab * t; if (Mathf.Abs(p.y - on.y) > 2f) continue; nearest = Mathf.Min(nearest, Flat(p, on));
            }
        }
        /// <summary>
        /// This is the perpendicular distance to the infinite line through a and b, computed as
        /// |cross|/|ab|.
        /// </summary>
        private static float EdgeDistance(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; return ab.sqrMagnitude < .0001f ? 0f : Vector3.Cross(p - a, ab).magnitude / ab.magnitude; }
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        private static uint Hash(uint v) { unchecked { v ^= v >> 16; v *= 0x7feb352d; v ^= v >> 15; v *= 0x846ca68b; return v ^ (v >> 16); } }
        /// <summary>
        /// This keeps 16 bits, unlike the palette's 24-bit Unit.
        /// </summary>
        private static float Unit(uint v) { return (v & 0xffff) / 65535f; }
    }
    /// <summary>
    /// Owns the generated meshes, cloned material and albedo so they are destroyed with the scatter
    /// root. The public counters only accumulate statistics for the build log.
    /// </summary>
    public sealed class OathfallScatterLifetime : MonoBehaviour
    {
        internal readonly List<Mesh> meshes = new List<Mesh>();
        internal Material material; internal Texture2D albedo;
        public int pebbles, vertices, triangles, batches;
        private void OnDestroy()
        {
            foreach (var mesh in meshes) if (mesh) Object.Destroy(mesh); meshes.Clear();
            if (material) Object.Destroy(material); material = null; if (albedo) Object.Destroy(albedo); albedo = null;
        }
    }
}
#pragma warning restore CS0618
