/*
 * Places three small procedural relic meshes on named support objects under a geometry root. Build
 * makes a child object carrying this component, plus a palette texture and a material copied from
 * source. For each site, it raycasts straight down onto the named support's MeshCollider, once at
 * a fixed position and once 2.7 units along +x. It requires fairly flat hits at both points,
 * builds that site's shape with Sculpt, and adds a renderer. Any failure destroys the whole child
 * object and rethrows. Every texture, material and mesh it creates is listed in resources, so
 * OnDestroy can free them.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
internal sealed class OathfallSecrets : MonoBehaviour
{
    /// <summary>
    /// Titles, Supports and Sites are all indexed by the same site number, 0 to 2.
    /// </summary>
    internal static readonly string[] Titles={"The Forgotten Toast","The Unbroken Oath","The First Behemoth"};
    internal static readonly string[] Supports={"landmark-gallery-overhang","landmark-rib-stone-fin","landmark-geode-leaning-rib"};
    static readonly Vector3[] Sites=
    {
        new Vector3(182.3f,36.0f,-168.05f),new Vector3(-113.4f,62.0f,29.26f),new Vector3(-201.62f,108f,241.01f)
    };
    internal readonly List<GameObject> relics=new List<GameObject>();
    internal readonly List<UnityEngine.Object> resources=new List<UnityEngine.Object>();
    /// <summary>
    /// Surface hit points per site, in site order, next to the second hit points 2.7 units along +x
    /// in viewerFeet.
    /// </summary>
    internal readonly List<Vector3> supports=new List<Vector3>();
    internal readonly List<Vector3> viewerFeet=new List<Vector3>();
    /// <summary>
    /// Sum of triangle counts over the relic meshes.
    /// </summary>
    internal int triangles;
    internal static void Build(GameObject geometry,Material source)
    {
        // Returns early if any OathfallSecrets already sits at or below the geometry object.
        if(geometry.GetComponentInChildren<OathfallSecrets>())return;
        GameObject root=new GameObject("OathfallHiddenRelics");root.transform.SetParent(geometry.transform,false);
        OathfallSecrets owner=root.AddComponent<OathfallSecrets>();
        try
        {
            Color[] archive={new Color(.16f,.2f,.24f),new Color(.68f,.4f,.15f),new Color(.77f,.83f,.86f),new Color(.23f,.73f,.78f),new Color(1,.56f,.15f),new Color(.31f,.14f,.07f)};
            Texture2D palette=OathfallDetailPalette.Create("Oathfall-relic-enamel",archive,archive);owner.resources.Add(palette);
            // The relic uses a copy of the material, so source stays unchanged. Listing the copy
            // in resources lets OnDestroy free it.
            Material material=new Material(source){name="Oathfall-hidden-relic-metal"};owner.resources.Add(material);OathfallDetailPalette.Bind(material,palette);
            // Each property is set only when the shader exposes it.
            if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",Texture2D.blackTexture);
            if(material.HasProperty("_EmPower"))material.SetFloat("_EmPower",0f);
            if(material.HasProperty("_SpecularStrength"))material.SetFloat("_SpecularStrength",.28f);
            if(material.HasProperty("_SpecularExponent"))material.SetFloat("_SpecularExponent",10f);
            for(int site=0;site<3;site++)
            {
                // Finds the support by child path. It needs that support's collider, a hit with
                // normal.y ≥ 0.78 at the site and a hit with normal.y ≥ 0.70 2.7 units along +x;
                // otherwise it throws, and the catch removes every relic placed so far.
                Transform supportTransform=geometry.transform.Find(Supports[site]);MeshCollider collider=supportTransform?supportTransform.GetComponent<MeshCollider>():null;RaycastHit hit,viewerGround;if(!collider||!Support(collider,Sites[site],out hit)||hit.normal.y<.78f||!Support(collider,Sites[site]+Vector3.right*2.7f,out viewerGround)||viewerGround.normal.y<.70f)throw new InvalidOperationException("Hidden relic has no safe authored support: "+Titles[site]);
                GameObject relic=new GameObject(Titles[site]);relic.layer=LayerIndex.world.intVal;relic.transform.SetParent(root.transform,false);
                // Sinks the relic 0.025 into the surface, tilts its up axis onto the hit normal,
                // then turns it about that axis by a per-site angle.
                relic.transform.SetPositionAndRotation(hit.point-hit.normal*.025f,Quaternion.FromToRotation(Vector3.up,hit.normal)*Quaternion.Euler(0f,new[]{25f,-35f,110f}[site],0f));
                // Every relic starts from the same 12-sided plinth, 0.14 high, narrowing from
                // radius 0.78 to 0.65.
                Sculpt sculpt=new Sculpt();sculpt.Cylinder(Vector3.zero,new Vector3(0f,.14f,0f),.78f,.65f,0,12);
                if(site==0)Toast(sculpt);else if(site==1)Oath(sculpt);else Behemoth(sculpt);
                Mesh mesh=sculpt.Mesh(Titles[site]);owner.resources.Add(mesh);owner.triangles+=mesh.triangles.Length/3;
                relic.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer renderer=relic.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;renderer.receiveShadows=true;
                owner.relics.Add(relic);owner.supports.Add(hit.point);owner.viewerFeet.Add(viewerGround.point);
                Debug.Log("OATHFALL secret="+site+" support="+collider.name+" triangle="+hit.triangleIndex+" position="+hit.point.ToString("F4")+" viewerFeet="+viewerGround.point.ToString("F4")+" noCollider=True");
            }
        }catch{UnityEngine.Object.Destroy(root);throw;}
    }
    /// <summary>
    /// The ray starts 12 above the point and runs 24 down, so it hits only within 12 units above or
    /// below. It tests only this one collider.
    /// </summary>
    internal static bool Support(MeshCollider collider,Vector3 point,out RaycastHit hit)
    {return collider.Raycast(new Ray(point+Vector3.up*12f,Vector3.down),out hit,24f);}
    static void Toast(Sculpt s)
    {
        Vector3 c=new Vector3(-.17f,0,0);s.Cylinder(c+Vector3.up*.16f,c+Vector3.up,.29f,.34f,1);
        foreach(float y in new[]{.2f,.84f,1.01f})s.Cylinder(c+Vector3.up*y,c+Vector3.up*(y+.065f),.35f,.35f,2);
        s.Cylinder(c+Vector3.up*1.077f,c+Vector3.up*1.085f,.28f,.28f,0);s.Ring(c+new Vector3(.43f,.61f,0),.31f,.055f,1);
        Vector3 a=new Vector3(.45f,.16f,.2f),b=new Vector3(.18f,1.38f,.23f);s.Cylinder(a,b,.055f,.055f,5);s.Cylinder(Vector3.Lerp(a,b,.12f),Vector3.Lerp(a,b,.43f),.078f,.078f,0);s.Blade(b,new Vector3(.55f,.38f,.06f),2);s.Cylinder(b-Vector3.up*.11f,b+Vector3.up*.11f,.095f,.095f,1);
    }
    static void Oath(Sculpt s)
    {
        s.Cylinder(new Vector3(0,.15f,0),new Vector3(0,1.45f,0),.055f,.055f,2);s.Cylinder(new Vector3(-.6f,1.24f,0),new Vector3(.6f,1.24f,0),.04f,.04f,1);
        for(int side=-1;side<=1;side+=2)
        {
            Vector3 hand=new Vector3(side*.48f,1.24f,0),rein=new Vector3(side*.48f,.66f,0);s.Cylinder(hand,rein,.018f,.018f,1,6);s.Cylinder(rein-Vector3.up*.1f,rein,.09f,.24f,1);s.Ball(rein+Vector3.up*.075f,new Vector3(.075f,.12f,.075f),side<0?3:4);
        }
        s.Ball(new Vector3(0,1.54f,0),new Vector3(.11f,.18f,.1f),3);s.Cylinder(new Vector3(-.24f,.43f,0),new Vector3(.24f,.43f,0),.035f,.035f,1);
    }
    static void Behemoth(Sculpt s)
    {
        s.Ball(new Vector3(0,.46f,0),new Vector3(.54f,.29f,.36f),1);
        for(int side=-1;side<=1;side+=2)for(int leg=0;leg<3;leg++)
        {
            float z=(leg-1)*.27f;Vector3 toe=new Vector3(side*.6f,.42f,z*1.55f);s.Cylinder(new Vector3(side*.33f,.43f,z),toe,.055f,.075f,0,6);s.Cylinder(toe,new Vector3(side*.69f,.15f,z*1.8f),.075f,.025f,1,6);
        }
        for(int side=-1;side<=1;side+=2)
        {
            s.Ball(new Vector3(side*.27f,.42f,.42f),new Vector3(.18f,.12f,.23f),2);s.Ball(new Vector3(side*.15f,.54f,.31f),new Vector3(.045f,.05f,.05f),3);
        }
        // This loop includes side 0, giving three cones whose top radius is 0, so they get no top
        // cap; the middle one reaches higher.
        for(int side=-1;side<=1;side++)s.Cylinder(new Vector3(side*.2f,.64f,-.06f),new Vector3(side*.28f,side==0?1.24f:1.02f,-.12f),.13f,0,4,5);
    }
    sealed class Sculpt
    {
        readonly List<Vector3> vertices=new List<Vector3>();readonly List<int> indices=new List<int>();readonly List<Vector2> uv=new List<Vector2>();
        /// <summary>
        /// Each triangle gets three new vertices with nothing shared, so RecalculateNormals yields
        /// flat facets. Indices are pushed as start, start+2, start+1, which reverses the argument
        /// order. The color number picks one palette UV for all three corners.
        /// </summary>
        void Tri(Vector3 a,Vector3 b,Vector3 c,int color){int start=vertices.Count;vertices.Add(a);vertices.Add(b);vertices.Add(c);indices.Add(start);indices.Add(start+2);indices.Add(start+1);Vector2 uv0=OathfallDetailPalette.UV(color,6,.2f,.5f);uv.Add(uv0);uv.Add(uv0);uv.Add(uv0);}
        internal void Cylinder(Vector3 a,Vector3 b,float ra,float rb,int color,int count=10)
        {
            // The helper vector switches to forward when the axis is nearly vertical, so the cross
            // product never collapses.
            Vector3 axis=(b-a).normalized;Vector3 u=Vector3.Cross(axis,Mathf.Abs(axis.y)>.9f?Vector3.forward:Vector3.up).normalized;Vector3 v=Vector3.Cross(u,axis);
            for(int index=0;index<count;index++)
            {
                float start=index*Mathf.PI*2f/count,end=(index+1)*Mathf.PI*2f/count;Vector3 sa=u*Mathf.Cos(start)+v*Mathf.Sin(start),sb=u*Mathf.Cos(end)+v*Mathf.Sin(end);
                // Two side triangles for each of count slices, with a cap at either end only where
                // that radius is above zero.
                Tri(a+sa*ra,b+sb*rb,b+sa*rb,color);Tri(a+sa*ra,a+sb*ra,b+sb*rb,color);if(ra>0)Tri(a,a+sb*ra,a+sa*ra,color);if(rb>0)Tri(b,b+sa*rb,b+sb*rb,color);
            }
        }
        internal void Ring(Vector3 center,float radius,float thickness,int color)
        {
            // Fourteen six-sided cylinders joined around a circle in the local XY plane.
            for(int index=0;index<14;index++){float start=index*Mathf.PI*2/14,end=(index+1)*Mathf.PI*2/14;Cylinder(center+new Vector3(Mathf.Cos(start),Mathf.Sin(start),0)*radius,center+new Vector3(Mathf.Cos(end),Mathf.Sin(end),0)*radius,thickness,thickness,color,6);}
        }
        internal void Ball(Vector3 center,Vector3 scale,int color)
        {
            // Six latitude rows by ten longitudes. The first triangle is skipped on the last row
            // and the second on the first row, because there the quad collapses at a pole.
            for(int row=0;row<6;row++)for(int col=0;col<10;col++)
            {
                Vector3 a=Sphere(row,col,center,scale),b=Sphere(row+1,col,center,scale),c=Sphere(row+1,col+1,center,scale),d=Sphere(row,col+1,center,scale);
                if(row<5)Tri(a,b,c,color);if(row>0)Tri(a,c,d,color);
            }
        }
        Vector3 Sphere(int row,int col,Vector3 center,Vector3 scale)
        {float lat=row*Mathf.PI/6,lon=col*Mathf.PI*2/10;return center+Vector3.Scale(scale,new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon)));}
        internal void Blade(Vector3 center,Vector3 size,int color)
        {
            Vector2[] outline={new Vector2(-.1f,.12f),new Vector2(.75f,.52f),new Vector2(1f,-.48f),new Vector2(-.1f,-.16f)};
            // Fills the outline on both faces, at z = −size.z and +size.z. Edge walls are built
            // only from the back face, pushed forward by 2×size.z, so they reach the front face.
            for(int side=-1;side<=1;side+=2){Vector3[] p=Array.ConvertAll(outline,delegate(Vector2 v){return center+new Vector3(v.x*size.x,v.y*size.y,side*size.z);});if(side<0){Tri(p[0],p[2],p[1],color);Tri(p[0],p[3],p[2],color);}else{Tri(p[0],p[1],p[2],color);Tri(p[0],p[2],p[3],color);}if(side<0)for(int edge=0;edge<4;edge++){int next=(edge+1)%4;Vector3 depth=Vector3.forward*size.z*2f;Tri(p[edge],p[next],p[next]+depth,color);Tri(p[edge],p[next]+depth,p[edge]+depth,color);}}
        }
        /// <summary>
        /// Everything goes into submesh 0, and normals and bounds are recomputed from the flat
        /// triangles.
        /// </summary>
        internal Mesh Mesh(string name){Mesh m=new Mesh{name="Oathfall-secret-"+name};m.SetVertices(vertices);m.SetTriangles(indices,0);m.SetUVs(0,uv);m.RecalculateNormals();m.RecalculateBounds();return m;}
    }
    /// <summary>
    /// Frees every texture, material and mesh Build created. The relic objects go with their parent
    /// root.
    /// </summary>
    void OnDestroy(){foreach(UnityEngine.Object resource in resources)if(resource)UnityEngine.Object.Destroy(resource);resources.Clear();}
}
}
