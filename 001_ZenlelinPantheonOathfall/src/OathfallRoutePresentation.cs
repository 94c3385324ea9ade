/*
 * Tints the vertex colors of terrain meshes near route segments and swaps the tinted copies onto
 * their filters. Build adds at most one component per geometry object. Create first puts every
 * route segment into a 20-unit grid of buckets. It then sums face normals of upward-facing
 * submesh-0 triangles over all qualifying filters, keyed by world position. Finally it writes
 * blended colors into an instantiated copy of each mesh. The grid is emptied when Create ends, so
 * Nearest only finds segments during Create. BeforeWeathering returns the mesh a copy replaced,
 * and OnDestroy puts those meshes back and destroys the copies.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
internal sealed class OathfallRoutePresentation : MonoBehaviour
{
    /// <summary>
    /// Grid cell size in world units. Each segment goes into every cell that its bounds, padded by
    /// 12, touch, so Nearest only has to look in the point's own cell.
    /// </summary>
    const float Cell = 20f;
    /// <summary>
    /// One entry per filter whose mesh was swapped, holding the copy and the mesh it replaced. Both
    /// BeforeWeathering and OnDestroy read it.
    /// </summary>
    readonly List<Replacement> owned = new List<Replacement>();
    readonly Dictionary<long,List<Segment>> routes = new Dictionary<long,List<Segment>>();
    /// <summary>
    /// Counts color writes: one per distinct submesh-0 index of each filter that has a smoothed
    /// normal, so a mesh shared by two filters is counted twice.
    /// </summary>
    internal int changedVertices;

    /// <summary>
    /// GetComponentInParent also checks the filter's own object. If that component swapped this
    /// filter, the pre-copy mesh is returned; otherwise the current shared mesh is.
    /// </summary>
    internal static Mesh BeforeWeathering(MeshFilter filter)
    {
        OathfallRoutePresentation owner = filter.GetComponentInParent<OathfallRoutePresentation>();
        if (owner) foreach (Replacement replacement in owner.owned) if (replacement.filter == filter) return replacement.source;
        return filter.sharedMesh;
    }

    sealed class Replacement { internal MeshFilter filter; internal Mesh source, mesh; }
    /// <summary>
    /// Puts cell x in the high 32 bits and z in the low 32. The uint cast stops a negative z from
    /// sign-extending over x, so (1,-1) packs to 0x00000001FFFFFFFF.
    /// </summary>
    static long Key(int x,int z){return ((long)x << 32) | (uint)z;}

    /// <summary>
    /// Calling it again on the same object returns the first component. If Create throws, the new
    /// component is destroyed and the exception is rethrown.
    /// </summary>
    internal static OathfallRoutePresentation Build(GameObject geometry)
    {
        if(!geometry) throw new ArgumentNullException("geometry");
        OathfallRoutePresentation existing=geometry.GetComponent<OathfallRoutePresentation>();
        if(existing)return existing;
        OathfallRoutePresentation result=geometry.AddComponent<OathfallRoutePresentation>();
        try { result.Create(geometry); return result; }
        catch { UnityEngine.Object.Destroy(result); throw; }
    }
    void Create(GameObject geometry)
    {
        var routes=new List<FullscaleDraft.DraftRoute>(FullscaleDraft.OathfallDraftTerrain.GroundRoutes);
        // Shortcut routes are only added when ArtIsolation is false.
        if(!OathfallLivingRoutes.ArtIsolation)routes.AddRange(OathfallLivingRoutes.Shortcuts);
        foreach(FullscaleDraft.DraftRoute route in routes)for(int i=0;i<route.points.Length-1;i++)
        {
            Segment segment=new Segment{a=route.points[i],b=route.points[i+1],clearance=route.clearance};
            // Example: a segment spanning x 5 to 30 gives minX = floor(-7/20) = -1 and maxX =
            // floor(42/20) = 2, so cells -1 to 2 hold it.
            int minX=Mathf.FloorToInt((Mathf.Min(segment.a.x,segment.b.x)-12f)/Cell),maxX=Mathf.FloorToInt((Mathf.Max(segment.a.x,segment.b.x)+12f)/Cell);
            int minZ=Mathf.FloorToInt((Mathf.Min(segment.a.z,segment.b.z)-12f)/Cell),maxZ=Mathf.FloorToInt((Mathf.Max(segment.a.z,segment.b.z)+12f)/Cell);
            for(int x=minX;x<=maxX;x++)for(int z=minZ;z<=maxZ;z++){long key=Key(x,z);List<Segment>bucket;if(!this.routes.TryGetValue(key,out bucket)){bucket=new List<Segment>();this.routes.Add(key,bucket);}bucket.Add(segment);}
        }
        var owners=new List<MeshFilter>();
        var smooth=new Dictionary<Vector3,Vector3>();
        foreach(MeshFilter filter in geometry.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer=filter.GetComponent<MeshRenderer>();Mesh canonical=filter.sharedMesh;
            // Skips filters without a collider, renderer or mesh, meshes without exactly five
            // submeshes, and names that IsRoot accepts.
            if(!filter.GetComponent<MeshCollider>()||!renderer||!canonical||canonical.subMeshCount!=5||OathfallSurfaceMapping.IsRoot(filter.name))continue;
            Material[] shared=renderer.sharedMaterials;
            // Material slot 0 must expose _SplatmapOn with a value of at least 0.5.
            if(shared.Length!=5||!shared[0]||!shared[0].HasProperty("_SplatmapOn")||shared[0].GetFloat("_SplatmapOn")<.5f)continue;
            owners.Add(filter);
            Vector3[] vertices=canonical.vertices;int[] triangles=canonical.GetTriangles(0);
            for(int i=0;i<triangles.Length;i+=3)
            {
                Vector3 a=filter.transform.TransformPoint(vertices[triangles[i]]),b=filter.transform.TransformPoint(vertices[triangles[i+1]]),c=filter.transform.TransformPoint(vertices[triangles[i+2]]);
                // The cross product is left unnormalized, so larger faces weigh more in the sum.
                // Faces whose normal.y is zero or below, per winding, add nothing.
                Vector3 normal=Vector3.Cross(b-a,c-a);if(normal.y<=0f)continue;
                // The key is the exact transformed world position, so corners of different filters
                // share a normal only if their positions match bit for bit.
                foreach(Vector3 corner in new[]{a,b,c}){Vector3 sum;smooth.TryGetValue(corner,out sum);smooth[corner]=sum+normal;}
            }
        }
        foreach(MeshFilter filter in owners)
        {
            Mesh source=filter.sharedMesh;Vector3[] vertices=source.vertices;Color[] colors=source.colors;if(colors.Length!=vertices.Length)continue;
            // The set lets a vertex used by several triangles be tinted only once.
            HashSet<int> written=new HashSet<int>();
            foreach(int index in source.GetTriangles(0))written.Add(index);
            foreach(int index in written)
            {
                Vector3 world=filter.transform.TransformPoint(vertices[index]),normal;
                // Vertices that touch only skipped faces keep their original color.
                if(!smooth.TryGetValue(world,out normal))continue;
                normal.Normalize();
                float field=OathfallGroundPalette.WorldField(world.x/9.3f,world.z/9.3f,1459u);
                // Rises from 0 at normal.y 0.98 to 1 at 0.65. Example: normal.y 0.815 gives
                // InverseLerp 0.5, SmoothStep 0.5, and a 0.12 lerp weight.
                float buryCapacity=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.98f,.65f,normal.y));
                float highHoldout=(1f-buryCapacity)*Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.52f,.79f,field));
                Color result=Color.Lerp(colors[index],new Color(.16f,.65f,.19f,1f),buryCapacity*.24f);
                result=Color.Lerp(result,new Color(.7f,.12f,.18f,1f),highHoldout*.19f);
                float across,shelter;Vector3 direction;float distance=Nearest(world,out across,out shelter,out direction);
                float fieldWeight=.7f+field*.3f;
                // Full weight within 1.6 units of a route, falling to zero at 6.5. When the cell
                // has no segment, distance is infinity, so worn and targetable are both zero.
                float worn=(1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(1.6f,6.5f,distance)))*fieldWeight;
                result=Color.Lerp(result,new Color(.24f,.09f,.67f,1f),worn*.28f);
                // A Gaussian band peaking at |across| = 4.1 with width 1.6, faded linearly to zero
                // at distance 12. With across 4.1 and distance 3, it gives 1 × 0.75 = 0.75.
                float targetable=Mathf.Exp(-Mathf.Pow((Mathf.Abs(across)-4.1f)/1.6f,2f))*(1f-Mathf.Clamp01(distance/12f));
                result=Color.Lerp(result,new Color(.21f,.52f,.27f,1f),targetable*.17f*fieldWeight);
                float shelterUse=worn*shelter;result=Color.Lerp(result,new Color(.51f,.35f,.14f,1f),shelterUse*.14f);
                // Rescales so r+g+b equals 1, with alpha set to 1.
                float total=result.r+result.g+result.b;colors[index]=new Color(result.r/total,result.g/total,result.b/total,1f);changedVertices++;
            }
            if(written.Count==0)continue;
            // Tinting a copy leaves the source mesh unchanged, so it can be restored later.
            Mesh mesh=UnityEngine.Object.Instantiate(source);mesh.name=source.name+"-route-weathering";mesh.colors=colors;
            owned.Add(new Replacement{filter=filter,source=source,mesh=mesh});filter.sharedMesh=mesh;
        }
        this.routes.Clear();
    }
    struct Segment { internal Vector3 a,b;internal float clearance; }
    /// <summary>
    /// Checks only the bucket of p's cell. Vertical offset counts four times in the distance, so
    /// offset (0, 0.5, 3) measures √(2² + 3²) ≈ 3.61. across is the signed offset along the
    /// right-hand perpendicular of the closest segment. shelter is 1 when that segment's vertical
    /// offset is under 1.4 and its clearance is over 2.
    /// </summary>
    float Nearest(Vector3 p,out float across,out float shelter,out Vector3 direction)
    {
        across=1000f;shelter=0f;direction=Vector3.forward;float best=float.PositiveInfinity;List<Segment> candidates;
        if(!routes.TryGetValue(Key(Mathf.FloorToInt(p.x/Cell),Mathf.FloorToInt(p.z/Cell)),out candidates))return best;
        foreach(Segment segment in candidates)
        {
            // t is clamped so the closest point stays on the segment. The 0.0001 floor keeps a
            // zero-length segment from dividing by zero.
            Vector3 ab=segment.b-segment.a;float t=Mathf.Clamp01(Vector3.Dot(p-segment.a,ab)/Mathf.Max(.0001f,ab.sqrMagnitude));
            Vector3 offset=p-(segment.a+ab*t),metric=offset;metric.y*=4f;float distance=metric.magnitude;
            if(distance>=best)continue;
            best=distance;direction=ab.normalized;across=Vector3.Dot(offset,Vector3.Cross(Vector3.up,direction).normalized);
            shelter=Mathf.Abs(offset.y)<1.4f&&segment.clearance>2f?1f:0f;
        }
        return best;
    }
    void OnDestroy()
    {
        // The source goes back only while the filter still shows this copy, so a mesh assigned
        // since then is left in place.
        foreach(Replacement replacement in owned)
        { if(replacement.filter && replacement.filter.sharedMesh==replacement.mesh) replacement.filter.sharedMesh=replacement.source; if(replacement.mesh) UnityEngine.Object.Destroy(replacement.mesh);}
        owned.Clear();routes.Clear();
    }
}
}
