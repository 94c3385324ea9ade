/*
 * A component that builds a purple crystal shard at runtime and attaches it under its object,
 * along with a fading trail. Its mesh and both materials are created here and destroyed in
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.PrismantleBoss;

public sealed class CrystalVisual : MonoBehaviour
{
    private Mesh mesh;
    private Material crystal, trailMaterial;
    private GameObject shard, trailObject;

    private void Awake()
    {
        var shader = Shader.Find("Hopoo Games/Deferred/Standard");
        // Without the shader the method returns early, so no shard or trail is built.
        if (!shader) { Debug.LogWarning("Prismantle crystal shader missing"); return; }
        crystal = new Material(shader) { name = "Prismantle projectile crystal" };
        Set(crystal, "_Color", new Color(.62f,.29f,.92f));
        Set(crystal, "_EmColor", new Color(.46f,.17f,.78f));
        if (crystal.HasProperty("_MainTex")) crystal.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (crystal.HasProperty("_EmTex")) crystal.SetTexture("_EmTex", Texture2D.whiteTexture);
        if (crystal.HasProperty("_EmPower")) crystal.SetFloat("_EmPower", 1f);
        if (crystal.HasProperty("_Smoothness")) crystal.SetFloat("_Smoothness", .30f);
        var v = new List<Vector3>();
        var top = new Vector3(0,0,1.5f); var bottom = new Vector3(0,0,-1f);
        // A hexagonal ring of radius 0.42 in the XY plane is joined to a tip at z 1.5 and a tip at
        // z -1, giving 12 triangles.
        for (int i=0;i<6;i++)
        {
            float a = i*Mathf.PI*2/6, b=(i+1)*Mathf.PI*2/6;
            var p0=new Vector3(Mathf.Cos(a)*.42f,Mathf.Sin(a)*.42f,0); var p1=new Vector3(Mathf.Cos(b)*.42f,Mathf.Sin(b)*.42f,0);
            Face(v,p0,p1,top); Face(v,p1,p0,bottom);
        }
        mesh = new Mesh { name = "Prismantle shard" };
        // Every triangle has its own three vertices, so RecalculateNormals produces flat, faceted
        // shading instead of smoothed shading.
        mesh.SetVertices(v); var tri=new int[v.Count]; for(int i=0;i<tri.Length;i++)tri[i]=i; mesh.SetTriangles(tri,0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        shard = new GameObject("PrismantleShard"); shard.transform.SetParent(transform,false);
        shard.AddComponent<MeshFilter>().sharedMesh=mesh; shard.AddComponent<MeshRenderer>().sharedMaterial=crystal;
        trailMaterial = PrismantleMaterials.Line(); trailMaterial.color = Color.white;
        trailObject = new GameObject("PrismantleShardTrail"); trailObject.transform.SetParent(transform,false);
        var trail = trailObject.AddComponent<TrailRenderer>(); trail.sharedMaterial=trailMaterial;
        // The ReducedEffects setting halves the trail's lifetime.
        trail.time = PrismantlePlugin.ReducedEffects.Value?.16f:.32f; trail.startWidth=.32f; trail.endWidth=0;
        trail.minVertexDistance=.12f; trail.startColor=new Color(1,.42f,.08f,.85f); trail.endColor=new Color(.42f,.72f,1f,0);
        trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows=false;
    }
    private static void Face(List<Vector3> list, Vector3 a, Vector3 b, Vector3 c)
    {
        var center=(a+b+c)/3f; var outward=new Vector3(center.x,center.y,0);
        // Swaps two corners when needed so each face's winding, and therefore its normal, points
        // away from the z axis.
        if (Vector3.Dot(Vector3.Cross(b-a,c-a),outward)<0){var t=b;b=c;c=t;}
        list.Add(a);list.Add(b);list.Add(c);
    }
    private static void Set(Material m,string p,Color c){if(m.HasProperty(p))m.SetColor(p,c);}
    /// <summary>
    /// The child objects go away with this object, but meshes and materials created with new must
    /// be destroyed explicitly.
    /// </summary>
    private void OnDestroy(){ if(mesh)Destroy(mesh); if(crystal)Destroy(crystal); if(trailMaterial)Destroy(trailMaterial); }
}
