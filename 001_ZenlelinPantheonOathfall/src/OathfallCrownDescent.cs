using System.Collections.Generic;
using System.Linq;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using RoR2;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall;
/// <summary>
/// The walking descent from the crown to the middle layer: a closed ramp swept along Path, built like
/// the Newt ascent, with the stone materials of the crown floor.
/// </summary>
internal sealed class OathfallCrownDescent : MonoBehaviour
{
    internal const string RouteId = "crown-descent";
    /// <summary>
    /// The centreline, stored by reference in the corridor and the walking routes. Path[1] and
    /// Path[Length - 2] are the upper and lower seams with the terrain, and the end points lie 6
    /// beyond them on the floors. The authored centreline goes with the R3 mesh and is not in the
    /// tree: this one runs straight from the teleporter court's flat rim down to the start of the
    /// Newt approach.
    /// </summary>
    internal static readonly Vector3[] Path = Straight(OathfallDraftTerrain.TeleporterCenter, OathfallNewtApproach.Path[0]);
    private readonly List<Mesh> meshes = new List<Mesh>();
    private static Vector3[] Straight(Vector3 court, Vector3 foot)
    {
        Vector3 direction = foot - court; direction.y = 0f; direction.Normalize();
        Vector3 rim = court + direction * OathfallDraftTerrain.TeleporterFlatRadius;
        return new[] { rim - direction * 6f, rim, Vector3.Lerp(rim, foot, .5f), foot, foot + direction * 6f };
    }
    /// <summary>
    /// Runs at most once per geometry object; the component is the marker. Every check that can throw
    /// runs before anything is added.
    /// </summary>
    internal static void Build(GameObject geometry)
    {
        if (geometry.GetComponent<OathfallCrownDescent>()) return;
        Transform crown = geometry.transform.Find("split-crown");
        MeshRenderer source = crown ? crown.GetComponent<MeshRenderer>() : null;
        if (!source || source.sharedMaterials.Length == 0 || !source.sharedMaterials[0]) throw new System.InvalidOperationException("Crown descent requires the authored split-crown floor material");
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        // Each ring is an 8-wide level tread over a 6-deep keel; the side vector stays horizontal.
        for (int i = 0; i < Path.Length; i++)
        {
            Vector3 tangent = Path[Mathf.Min(i + 1, Path.Length - 1)] - Path[Mathf.Max(i - 1, 0)]; tangent.y = 0f; tangent.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, tangent);
            vertices.Add(Path[i] - side * 4f); vertices.Add(Path[i] + side * 4f); vertices.Add(Path[i] + side * 5f - Vector3.up * 2f);
            vertices.Add(Path[i] + side * 2f - Vector3.up * 6f); vertices.Add(Path[i] - side * 2f - Vector3.up * 6f); vertices.Add(Path[i] - side * 5f - Vector3.up * 2f);
        }
        for (int ring = 0; ring < Path.Length - 1; ring++) for (int node = 0; node < 6; node++)
        {
            int a = ring * 6 + node, b = ring * 6 + (node + 1) % 6;
            triangles.AddRange(new[] { a, b, a + 6, b, b + 6, a + 6 });
        }
        // Fans close the first and last rings, so the ramp is a closed solid.
        int last = (Path.Length - 1) * 6;
        for (int n = 1; n < 5; n++) triangles.AddRange(new[] { 0, n + 1, n, last, last + n, last + n + 1 });
        // A negative signed volume means inward faces, so every triangle is flipped.
        double volume = 0;
        for (int i = 0; i < triangles.Count; i += 3) volume += Vector3.Dot(vertices[triangles[i]], Vector3.Cross(vertices[triangles[i + 1]], vertices[triangles[i + 2]])) / 6d;
        if (volume < 0) for (int i = 0; i < triangles.Count; i += 3) { int swap = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = swap; }
        OathfallCrownDescent owner = geometry.AddComponent<OathfallCrownDescent>();
        var mesh = new Mesh { name = "OathfallCrownDescent" }; owner.meshes.Add(mesh);
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var child = new GameObject(mesh.name) { layer = LayerIndex.world.intVal };
        child.transform.SetParent(geometry.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh; child.AddComponent<MeshRenderer>().sharedMaterial = source.sharedMaterials[0];
        child.AddComponent<MeshCollider>().sharedMesh = mesh; child.AddComponent<OathfallDraftWalkableSurface>(); child.AddComponent<OathfallPlayerPath>();
        Physics.SyncTransforms();
        Debug.Log("OATHFALL crown descent vertices=" + vertices.Count + " triangles=" + triangles.Count / 3 + " requiresNativeBakeAndTraversal=True");
    }
    /// <summary>
    /// Keyed on the corridor id, so a second call adds nothing.
    /// </summary>
    internal static void ExtendPlan(FullscaleNavPlan plan)
    {
        if (plan.corridors.Any(c => c.id == RouteId)) return;
        plan.corridors.Add(new FullscaleCorridor { id = RouteId, points = Path, width = 8f });
        plan.walkingRoutes = (plan.walkingRoutes ?? new Vector3[0][]).Concat(new[] { Path }).ToArray();
        foreach (FullscaleNavAdapter.PathSample sample in FullscaleNavAdapter.Resample(Path, 16f))
            plan.targets.Add(new FullscaleTarget(RouteId + "/" + sample.distance, sample.point, HullMask.Human | HullMask.Golem));
    }
    private void OnDestroy() { foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh); }
}
