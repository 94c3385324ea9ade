// Render-only terrain transitions at the carved roots.
// Reuses an existing child; the generated mesh is destroyed with its owner.
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Holds the counts that Build fills in and reports in its log line, and owns the generated
    /// mesh so that destroying the child also destroys that mesh.
    /// </summary>
    public sealed class OathfallRootTransitionLifetime : MonoBehaviour
    { public int shoulderPlates,hangingRoots,vertices,triangles; internal Mesh mesh; void OnDestroy(){ if(mesh) Destroy(mesh); } }
    public static class OathfallRootTransitions
    {
        /// <summary>
        /// Returns the existing "OathfallRootTransitions" child if there is one. Otherwise it
        /// samples triangles of each collider mesh under geometry, including inactive ones, and
        /// keeps only colliders that are "root-branch-" pieces or match a tunnel path. From the
        /// chosen triangles it builds hanging rootlets or ribbed plates into one render-only mesh.
        /// </summary>
        public static GameObject Build(GameObject geometry,Material stone,Material mineral,Material crystal)
        {
            if(!geometry) throw new ArgumentNullException("geometry");
            // A second call returns the first child unchanged and does not rebuild it or reset its
            // counters.
            var old=geometry.transform.Find("OathfallRootTransitions"); if(old)return old.gameObject;
            var anchors=geometry.GetComponentsInChildren<MeshCollider>(true);
            // With worldPositionStays false the child keeps an identity local transform, so
            // vertices stored in geometry's local space render in place.
            var root=new GameObject("OathfallRootTransitions"); root.layer=LayerIndex.world.intVal; root.transform.SetParent(geometry.transform,false);
            var lifetime=root.AddComponent<OathfallRootTransitionLifetime>();
            // centers gathers the centroid of every accepted triangle across all colliders, so
            // spacing is enforced globally and not per collider.
            var batch=new SurfaceBatch(geometry.transform); var centers=new List<Vector3>();
            // Any exception, including the vertex budget throw in SurfaceBatch.Tri, destroys the
            // half-built child and is rethrown.
            try
            {
                foreach(var col in anchors)
                {
                    if(!col.sharedMesh)continue; bool branch=col.name.StartsWith("root-branch-",StringComparison.Ordinal);
                    // The match works on a renamed id: a collider "x-carved-root-shell" pairs with
                    // the route whose id is "x-covered".
                    DraftRoute route=null; foreach(var r in OathfallDraftTerrain.TunnelPaths)
                       if(r.id==col.name.Replace("-carved-root-shell","-covered")){route=r;break;}
                    if(!branch && route==null)continue;
                    var v=col.sharedMesh.vertices;var t=col.sharedMesh.triangles;int emitted=0;int[] sideCount=new int[2];
                    // Each branch collider yields at most 2 features and every other collider at
                    // most 12.
                    for(int i=0;i+2<t.Length&&emitted<(branch?2:12);i+=3)
                    {
                        // The seed depends only on the triangle index, so the same indices pass
                        // this one-in-five hash filter on every collider and on every run.
                        uint seed=Mix((uint)(i+701));if(seed%5u!=0)continue;
                        var a=col.transform.TransformPoint(v[t[i]]);var b=col.transform.TransformPoint(v[t[i+1]]);var c=col.transform.TransformPoint(v[t[i+2]]);
                        // The cross product's length is twice the triangle's area, so triangles
                        // smaller than 0.4 square units are skipped.
                        var cross=Vector3.Cross(b-a,c-a);if(cross.magnitude<0.8f)continue;
                        var n=cross.normalized;
                        var p=(a+b+c)/3f;
                        // Branch colliders keep only faces whose normals point clearly downward,
                        // and these become rootlets. Route colliders never set down, so they only
                        // produce plates.
                        bool down=branch&&n.y<-0.35f;
                        if(branch&&!down)continue;
                        int side=0; bool near;
                        if(route!=null)
                        {
                            var startD=Vector3.Distance(p,route.points[0]);
                            var endD=Vector3.Distance(p,route.points[route.points.Length-1]);
                            // The triangle is assigned to the nearer route end, and a tie goes to
                            // the start.
                            side=startD<=endD?0:1;
                            float dToSelected=Mathf.Min(startD,endD);
                            // Rejects triangles more than 35 units from both ends, and caps each
                            // end at 6 features per collider.
                            if(dToSelected>35f||sideCount[side]>=(branch?6:6))continue;
                            var near0=Nearest(p,route.points);
                            var flat=p-near0;flat.y=0;
                            // Rejects triangles whose centroid lies horizontally inside the
                            // tunnel's half width plus 0.8, that face mostly upward, or whose
                            // normal does not point horizontally away from the path.
                            if(flat.magnitude<route.width*0.5f+0.8f||n.y>0.72f||
                                Vector3.Dot(n,flat.normalized)<0.22f) continue;
                        }
                        if(!Clear(a,2)||!Clear(b,2)||!Clear(c,2))continue;
                        // A squared distance of 25 keeps accepted centroids at least 5 units
                        // apart.
                        near=false; foreach(var q in centers) if((q-p).sqrMagnitude<25f){near=true;break;}
                        if(near)continue;
                        if(down)
                        {
                            // cross.magnitude divided by the perimeter equals the inradius. An
                            // equilateral triangle with side 3 gives about 0.866, so the radius is
                            // 0.346, with a cap of 0.65.
                            float radius=Mathf.Min(0.65f,cross.magnitude/((b-a).magnitude+(c-b).magnitude+(a-c).magnitude)*0.4f);
                            // seed%29 ranges from 0 to 28, so the length runs from 2.1 to 4.34.
                            float length=2.1f+(seed%29u)*0.08f;
                            // Weighting each vertex by the length of the side opposite it gives
                            // the incenter, which lies inside the triangle.
                            var origin=(a*(b-c).magnitude+b*(a-c).magnitude+c*(a-b).magnitude)/
                                ((b-c).magnitude+(a-c).magnitude+(a-b).magnitude);
                            // Both the root's base and its lowest tip must lie outside every
                            // exclusion zone.
                            if(!Clear(origin,2)||!Clear(origin+Vector3.down*length,2))continue;
                            batch.Rootlet(origin,n,radius,length,seed);lifetime.hangingRoots++;
                        }
                        else
                        {
                            batch.Scale(a,b,c,n,seed);lifetime.shoulderPlates++;
                        }
                        // Without a route, side stays 0. sideCount is still incremented but is
                        // only checked when a route exists.
                        centers.Add(p);emitted++;sideCount[side]++;
                    }
                }
                // If nothing was emitted or stone is missing, the child stays empty and its vertex
                // and triangle counts stay 0.
                if(batch.vertices.Count>0&&stone)
                {
                    // The mesh is assigned before it is filled, so the catch's Destroy of root
                    // also releases it through OnDestroy.
                    var mesh=new Mesh{name="Oathfall-anchored-root-transitions"};lifetime.mesh=mesh;
                    mesh.SetVertices(batch.vertices);mesh.SetTriangles(batch.indices,0);
                    mesh.SetUVs(0,batch.uv);mesh.SetColors(batch.colors);
                    // Every triangle has its own three vertices, so the recalculated normals shade
                    // flat.
                    mesh.RecalculateNormals();mesh.RecalculateBounds();
                    root.AddComponent<MeshFilter>().sharedMesh=mesh;
                    var r=root.AddComponent<MeshRenderer>();r.sharedMaterial=stone;
                    r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=true;
                    lifetime.vertices=batch.vertices.Count;lifetime.triangles=batch.indices.Count/3;
                }
                Debug.Log("[Oathfall] Root transitions: shoulderPlates="+lifetime.shoulderPlates+
                    ", hangingRoots="+lifetime.hangingRoots+", triangles="+lifetime.triangles+
                    "; render only."); return root;
            }catch{UnityEngine.Object.Destroy(root);throw;}
        }
        /// <summary>
        /// Returns the closest point on the polyline. For p=(5,3,0) on the path (0,0,0)-(10,0,0)
        /// the projection is 50/100=0.5, giving (5,0,0). A path with one point returns path[0].
        /// </summary>
        private static Vector3 Nearest(Vector3 p,Vector3[] path)
        {
            float best=float.MaxValue;Vector3 bestP=path[0];
            for(int i=1;i<path.Length;i++)
            {
                var seg=path[i]-path[i-1];
                // The 0.001 floor avoids dividing by zero on repeated points.
                var P=path[i-1]+seg*Mathf.Clamp01(Vector3.Dot(p-path[i-1],seg)/Mathf.Max(0.001f,seg.sqrMagnitude));
                if((P-p).sqrMagnitude<best){best=(P-p).sqrMagnitude;bestP=P;}
            }
            return bestP;
        }
        /// <summary>
        /// Returns false inside any reserved zone: near the entry, the teleporter, ground and
        /// walking routes, or pad points and their corridors. padding widens each zone.
        /// </summary>
        private static bool Clear(Vector3 p,float padding)
        {
            if(Vector3.Distance(p,OathfallDraftTerrain.Entry)<28f+padding||
               Vector3.Distance(p,OathfallDraftTerrain.TeleporterCenter)<40f+padding)return false;
            foreach(var r in OathfallDraftTerrain.GroundRoutes) if(Vector3.Distance(p,Nearest(p,r.points))<r.width*0.5f+padding) return false;
            foreach(var r in OathfallDraftTerrain.WalkingRoutes) if(Vector3.Distance(p,Nearest(p,r))<9f+padding) return false;
            foreach(var pad in OathfallDraftTerrain.PadAnchors)
            {
                if(Vector3.Distance(p,pad.origin)<22f+padding||Vector3.Distance(p,pad.destination)<22f+padding||
                   Vector3.Distance(p,pad.approach)<22f+padding) return false;
                var flatP=p;flatP.y=0;var o=pad.origin;var de=pad.destination;o.y=0;de.y=0;
                // The pad's origin-to-destination line is tested in the XZ plane only, as a
                // corridor 15 units plus padding wide on each side, at any height.
                if(Vector3.Distance(flatP,Nearest(flatP,new[]{o,de}))<30f*0.5f+padding) return false;
            }
            return true;
        }
        /// <summary>
        /// An integer hash with xor-shifts and multiplies. It is deterministic, so the same
        /// geometry always gives the same layout.
        /// </summary>
        private static uint Mix(uint x){x^=x>>16;x*=0x7feb352du;x^=x>>15;x*=0x846ca68bu;return x^(x>>16);}
        /// <summary>
        /// Builds an unindexed triangle soup whose four lists stay parallel, one entry per vertex.
        /// </summary>
        private sealed class SurfaceBatch
        {
            private readonly Transform owner;
            internal readonly List<Vector3> vertices=new List<Vector3>();
            internal readonly List<int> indices=new List<int>();
            internal readonly List<Vector2> uv=new List<Vector2>();
            internal readonly List<Color> colors=new List<Color>();
            internal SurfaceBatch(Transform transform){owner=transform;}
            private void Tri(Vector3 a,Vector3 b,Vector3 c)
            {
                // 18000 vertices is 6000 triangles. Exceeding it aborts the whole build through
                // Build's catch.
                if(vertices.Count+3>18000)throw new InvalidOperationException("Root transition vertex budget");
                var n=Vector3.Cross(b-a,c-a);
                // Steep faces take UVs from (x+z, y) and flatter ones from (x, z). Both are
                // computed in world space and scaled by 0.11.
                bool useXZ=Mathf.Abs(n.y)<Mathf.Max(Mathf.Abs(n.x),Mathf.Abs(n.z));
                foreach(var p in new[]{a,b,c})
                {
                    indices.Add(vertices.Count);vertices.Add(owner.InverseTransformPoint(p));
                    uv.Add(useXZ?new Vector2(p.x+p.z,p.y)*0.11f:new Vector2(p.x,p.z)*0.11f);
                    // Vertex colours come from the palette weights at the world position.
                    colors.Add(OathfallGroundPalette.Weights(p));
                }
            }
            internal void Scale(Vector3 a,Vector3 b,Vector3 c,Vector3 n,uint seed)
            {
                // Make a-b the longest edge; c is the vertex opposite it.
                if((c-a).sqrMagnitude>(b-a).sqrMagnitude){var t=b;b=c;c=t;}
                if((c-b).sqrMagnitude>(b-a).sqrMagnitude){var t=a;a=c;c=t;}
                // This is 0.28 times the inradius, capped at 0.32.
                float height=Mathf.Min(0.32f,Vector3.Cross(b-a,c-a).magnitude/((b-a).magnitude+(c-b).magnitude+(a-c).magnitude)*0.28f);
                Rib(a*0.67f+b*0.16f+c*0.17f,a*0.16f+b*0.65f+c*0.19f,c,n,height,0.055f);
                // seed%7 ranges from 0 to 6, so t2 runs from 0.22 to 0.328 and shifts where the
                // second, smaller rib ends.
                float t2=0.22f+(seed%7u)*0.018f;
                Rib(a*0.4f+b*0.36f+c*0.24f,a*0.25f+b*(0.75f-t2)+c*t2,c,n,height*0.66f,0.036f);
            }
            /// <summary>
            /// Five rings at t = 0, 0.25, …, 1. Since arc = sin(πt), the ridge is highest and
            /// widest at the middle and tapers to 15% width at the ends. o leans toward toward, f
            /// leans away and u rises along n. Everything is sunk 0.018 into the surface.
            /// </summary>
            private void Rib(Vector3 start,Vector3 end,Vector3 toward,Vector3 n,float height,float width)
            {
                int rings=5;var o=new Vector3[rings];var f=new Vector3[rings];var u=new Vector3[rings];
                for(int i=0;i<rings;i++)
                {
                    float t=i*0.25f;var arc=Mathf.Sin(t*Mathf.PI);var c=Vector3.Lerp(start,end,t);
                    c=Vector3.Lerp(c,toward,arc*0.035f);
                    float scale=width*(0.15f+0.85f*arc);
                    o[i]=Vector3.Lerp(c,toward,scale)-n*0.018f;f[i]=c+(c-toward)*scale-n*0.018f;u[i]=c+n*(height*arc-0.018f);
                }
                for(int i=0;i<rings-1;i++)
                {
                    Face(o[i],u[i],o[i+1],n);Face(u[i],u[i+1],o[i+1],n);
                    // Two strips per segment give 16 triangles per rib.
                    Face(u[i],f[i],u[i+1],n);Face(f[i],f[i+1],u[i+1],n);
                }
            }
            private void Face(Vector3 a,Vector3 b,Vector3 c,Vector3 outward)
            {
                // Skips faces that are near-degenerate, where the rib tapers.
                if(Vector3.Cross(b-a,c-a).sqrMagnitude<1e-8f)return;
                // Flips the winding so every face's normal agrees with outward.
                if(Vector3.Dot(Vector3.Cross(b-a,c-a),outward)<0)Tri(a,c,b);else Tri(a,b,c);
            }
            /// <summary>
            /// Builds four tapering rings of five points that curve downward and sideways, closed
            /// to a point at the tip. This gives 35 triangles, or 105 vertices. The top ring is not
            /// capped.
            /// </summary>
            internal void Rootlet(Vector3 start,Vector3 normal,float radius,float length,uint seed)
            {
                // If the normal is nearly parallel to forward, the cross product becomes small, so
                // right is used instead.
                var side=Vector3.Cross(normal,Vector3.forward);if(side.sqrMagnitude<.1f)side=Vector3.Cross(normal,Vector3.right);side.Normalize();
                var bitangent=Vector3.Cross(normal,side).normalized;if(bitangent.sqrMagnitude<.1f)bitangent=Vector3.forward;
                // The first ring sits 0.06 behind the face, and the following ones drop by 24%,
                // 67% and 100% of length while drifting along side.
                var centers=new[]{start-normal*.06f,start+Vector3.down*length*.24f+normal*.12f,
                    start+Vector3.down*length*.67f+side*.24f,start+Vector3.down*length+side*.48f};
                var radii=new[]{radius,radius*.87f,radius*.48f,radius*.12f};var r=new Vector3[20];
                for(int ring=0;ring<4;ring++)for(int i=0;i<5;i++)
                {
                    // Each ring twists 0.19 rad further, and the seed adds up to 0.84 rad.
                    float angle=i*Mathf.PI*2f/5f+ring*.19f+(seed%13u)*.07f;
                    r[ring*5+i]=centers[ring]+(side*Mathf.Cos(angle)+bitangent*Mathf.Sin(angle))*radii[ring];
                }
                for(int ring=0;ring<3;ring++)for(int i=0;i<5;i++)
                {
                    int a=ring*5+i;int b=ring*5+(i+1)%5;
                    Tri(r[a],r[b],r[a+5]);Tri(r[b],r[b+5],r[a+5]);
                }
                for(int i=0;i<5;i++)Tri(r[15+i],r[15+(i+1)%5],centers[3]);
            }
        }
    }
}
