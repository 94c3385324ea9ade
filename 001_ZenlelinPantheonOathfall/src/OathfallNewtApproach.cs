/*
 * Builds two solid meshes at runtime under a level geometry object and can add the matching route
 * to a navigation plan. One is a ramp swept along the fixed waypoint path with a six-vertex
 * cross-section. The other is an eight-sided block, wide at the top and narrow below, whose top
 * sits at the ramp's final height. Create turns each into a child with renderer, collider and
 * walkability components. Build then swaps only the shoulder's rendered mesh for one from
 * OathfallNewtJoinSurface, with the ramp's last tread cut out of its top face, and leaves both
 * colliders as built. OnDestroy releases every tracked mesh and the copied material.
 */
using System; using System.Collections.Generic; using System.Linq; using RoR2; using Zenlelin.Pantheon.Oathfall.FullscaleDraft; using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft; using UnityEngine; namespace Zenlelin.Pantheon.Oathfall{internal sealed class OathfallNewtApproach:MonoBehaviour{internal static readonly Vector3[] Path=new[]{new Vector3(-15,58,140),new Vector3(45,75,120),new Vector3(66,80,100),new Vector3(66,80,80),new Vector3(60,85.6f,62),new Vector3(52,91,51.6f),new Vector3(50,91,49)};readonly List<Mesh> meshes=new List<Mesh>();Material material;internal float JoinRemovedArea{get;private set;}internal Mesh JoinOriginalCollision{get;private set;}
/// <summary>
/// Build returns early if the component is already present. The material is a new copy of the named
/// child's shared material, which is why OnDestroy may destroy it.
/// </summary>
internal static void Build(GameObject geometry){if(geometry.GetComponent<OathfallNewtApproach>())return;var behaviour=geometry.AddComponent<OathfallNewtApproach>();var proposal=geometry.transform.Find("amber-sprout-05");if(!proposal)throw new InvalidOperationException("Newt shoulder requires authored amber sprout 05");behaviour.material=new Material(proposal.GetComponent<MeshRenderer>().sharedMaterial){name="Oathfall-newt-amber-shoulder-2"};
var vertices=new List<Vector3>();var triangles=new List<int>();
// The tangent is a central difference clamped at both ends and flattened to the horizontal. At i=0
// it is Path[1]-Path[0]=(60,17,-20), which becomes (60,0,-20) before normalizing.
// Cross(up,tangent) then gives the horizontal sideways axis.
for(int i=0;i<Path.Length;i++){var tangent=(Path[Mathf.Min(i+1,Path.Length-1)]-Path[Mathf.Max(i-1,0)]);tangent.y=0;tangent.Normalize();var side=Vector3.Cross(Vector3.up,tangent);
 // Ring i uses vertices i*6 to i*6+5: an 8-wide top edge, then shoulders and a 4-wide base below
 // it. Seven rings give 42 vertices, a count the join step requires.
 vertices.Add(Path[i]-side*4);vertices.Add(Path[i]+side*4);vertices.Add(Path[i]+side*5-Vector3.up*2);vertices.Add(Path[i]+side*2-Vector3.up*8);vertices.Add(Path[i]-side*2-Vector3.up*8);vertices.Add(Path[i]-side*5-Vector3.up*2);}
// Adjacent rings are stitched with two triangles per face, and %6 wraps node 5 back to node 0 to
// close the tube.
for(int ring=0;ring<Path.Length-1;ring++)for(int node=0;node<6;node++){int a=ring*6+node,b=ring*6+(node+1)%6;Tri(triangles,a,b,a+6);Tri(triangles,b,b+6,a+6);} 
// Both end rings are closed with four-triangle fans from their first vertex.
for(int n=1;n<5;n++){Tri(triangles,0,n+1,n);int last=(Path.Length-1)*6;Tri(triangles,last,last+n,last+n+1);} 
behaviour.Create(geometry,"OathfallNewtCrystalAscent",vertices,triangles);
// Ring 0 is the top, radius 10 at y=91. Ring 1 is the base, radius 5 at y=82. Nodes are 45 degrees
// apart, so the mesh has 16 vertices.
vertices.Clear();triangles.Clear();var centre=new Vector3(46,91,42);for(int ring=0;ring<2;ring++)for(int node=0;node<8;node++){float a=node*Mathf.PI/4;vertices.Add(centre+new Vector3(Mathf.Cos(a)*(ring==0?10:5),ring==0?0:-9,Mathf.Sin(a)*(ring==0?10:5)));}
// Six-triangle fans from vertices 0 and 8 close the top and the bottom.
for(int node=1;node<7;node++){Tri(triangles,0,node,node+1);Tri(triangles,8,8+node+1,8+node);} 
for(int node=0;node<8;node++){int next=(node+1)%8;Tri(triangles,node,8+node,next);Tri(triangles,next,8+node,8+next);} 
behaviour.Create(geometry,"OathfallNewtCrystalShoulder",vertices,triangles);
var shoulderFilter=geometry.transform.Find("OathfallNewtCrystalShoulder").GetComponent<MeshFilter>();var ascentFilter=geometry.transform.Find("OathfallNewtCrystalAscent").GetComponent<MeshFilter>();
// The collider's mesh is recorded before the swap so the check below can compare against it.
behaviour.JoinOriginalCollision=shoulderFilter.GetComponent<MeshCollider>().sharedMesh;var joined=OathfallNewtJoinSurface.Create(shoulderFilter.sharedMesh,ascentFilter.sharedMesh,out float removed);
// The MeshFilter and the MeshCollider each hold their own reference, so replacing the filter's
// mesh leaves collision as Create built it. The throw confirms this.
behaviour.meshes.Add(joined);shoulderFilter.sharedMesh=joined;behaviour.JoinRemovedArea=removed;if(shoulderFilter.GetComponent<MeshCollider>().sharedMesh!=behaviour.JoinOriginalCollision)throw new InvalidOperationException("Newt visual join changed collision");Debug.Log("OATHFALL Newt visible join removed duplicated coplanar area="+removed+"; original closed shoulder/ascent colliders and walking anchors unchanged.");Physics.SyncTransforms();}
/// <summary>
/// The sum is the signed volume over all triangles. A negative total means the faces wind inward,
/// so swapping two indices of each triangle flips every face outward before the normals are
/// computed.
/// </summary>
void Create(GameObject root,string name,List<Vector3> vertices,List<int> indices){double volume=0;for(int i=0;i<indices.Count;i+=3)volume+=Vector3.Dot(vertices[indices[i]],Vector3.Cross(vertices[indices[i+1]],vertices[indices[i+2]]))/6d;if(volume<0)for(int i=0;i<indices.Count;i+=3){int tmp=indices[i+1];indices[i+1]=indices[i+2];indices[i+2]=tmp;}var mesh=new Mesh{name=name};mesh.SetVertices(vertices);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();meshes.Add(mesh);var child=new GameObject(name){layer=LayerIndex.world.intVal};child.transform.SetParent(root.transform,false);child.AddComponent<MeshFilter>().sharedMesh=mesh;child.AddComponent<MeshRenderer>().sharedMaterial=material;child.AddComponent<MeshCollider>().sharedMesh=mesh;child.AddComponent<OathfallDraftWalkableSurface>();child.AddComponent<OathfallPlayerPath>().survivorOnlyAbove=80f;}
/// <summary>
/// The corridor id check keeps repeated calls from adding the route twice. The path is appended as
/// a new routes array.
/// </summary>
internal static void ExtendPlan(FullscaleNavPlan plan){if(plan.corridors.Any(c=>c.id=="newt-crystal-ascent"))return;plan.corridors.Add(new FullscaleCorridor{id="newt-crystal-ascent",points=Path,width=8});plan.walkingRoutes=plan.walkingRoutes.Concat(new[]{Path}).ToArray();plan.targets.Add(new FullscaleTarget("newt-crystal-shoulder",new Vector3(50,91,45),HullMask.Human));plan.courts.Add(new FullscaleCourt{id="newt-crystal-shoulder",center=new Vector3(50,91,45),radius=new Vector2(4,4),lowY=89,highY=94});}
static void Tri(List<int> t,int a,int b,int c){t.Add(a);t.Add(b);t.Add(c);}void OnDestroy(){foreach(var m in meshes)if(m)Destroy(m);if(material)Destroy(material);}}
/// <summary>
/// The fixed vertex counts tie this code to the meshes Build produces: 16 for the shoulder and 42
/// for the ramp.
/// </summary>
static class OathfallNewtJoinSurface{internal static Mesh Create(Mesh shoulder,Mesh ascent,out float removedArea){if(!shoulder||!ascent||shoulder.vertexCount!=16||ascent.vertexCount!=42)throw new InvalidOperationException("Canonical Newt join required");var sp=shoulder.vertices;var sn=shoulder.normals;var si=shoulder.triangles;var ap=ascent.vertices;
 // Indices 30/31 and 36/37 are the top edges of the last two ramp rings, both at y=91. Reversing
 // the quad when it winds clockwise in the xz plane makes Clip's inside test keep its interior.
 var clip=new[]{ap[30],ap[31],ap[37],ap[36]};if(clip.Any(p=>Mathf.Abs(p.y-91)>0.00001f))throw new InvalidOperationException("Newt final tread is not coplanar");if(Cross(clip[1]-clip[0],clip[2]-clip[0])<0)Array.Reverse(clip);
 var points=new List<Vector3>();var normals=new List<Vector3>();var triangles=new List<int>();removedArea=0;
 for(int t=0;t<si.Length;t+=3){var poly=new List<Corner>();for(int k=0;k<3;k++){int i=si[t+k];poly.Add(new Corner{p=sp[i],n=sn[i]});}
   // For each triangle lying in the y=91 plane, the part outside each quad edge is peeled off in
   // turn, kept and emitted. The rest continues to the next edge, so after four edges only the
   // overlap with the tread remains.
   if(poly.All(v=>Mathf.Abs(v.p.y-91)<0.00001f)){float original=Area(poly),kept=0;for(int k=0;k<clip.Length&&poly.Count>=3;k++){var outside=Clip(poly,clip[k],clip[(k+1)%clip.Length],false);kept+=Area(outside);Emit(outside,points,normals,triangles);poly=Clip(poly,clip[k],clip[(k+1)%clip.Length],true);}
    // The kept and removed pieces must add back up to the triangle within 0.0005.
    float clipped=Area(poly);removedArea+=clipped;if(Mathf.Abs(original-kept-clipped)>0.0005f)throw new InvalidOperationException("Newt join area conservation failed");}
   else Emit(poly,points,normals,triangles);}
 // The removed area must fall in a narrow window. Emit gives each triangle three vertices of its
 // own, so the 512 cap limits the mesh to 170 triangles.
 if(removedArea<9.18f||removedArea>9.20f||points.Count>512)throw new InvalidOperationException("Newt bounded overlap contract failed area="+removedArea);var mesh=new Mesh{name=shoulder.name+"-single-visible-join"};try{mesh.SetVertices(points);mesh.SetNormals(normals);mesh.SetTriangles(triangles,0);mesh.RecalculateBounds();return mesh;}catch{UnityEngine.Object.Destroy(mesh);throw;}}
/// <summary>
/// Clip keeps the corners on the chosen side of the line a→b in the xz plane and adds a crossing
/// point wherever an edge changes side. With vp=2 and vq=-1, t=2/3. Area fans from the first
/// corner, which fits convex polygons.
/// </summary>
static float Cross(Vector3 a,Vector3 b)=>a.x*b.z-a.z*b.x;struct Corner{internal Vector3 p,n;internal static Corner Lerp(Corner a,Corner b,float t)=>new Corner{p=Vector3.LerpUnclamped(a.p,b.p,t),n=Vector3.LerpUnclamped(a.n,b.n,t)};}static List<Corner> Clip(List<Corner> input,Vector3 a,Vector3 b,bool inside){var o=new List<Corner>();float sign=inside?1:-1;for(int i=0;i<input.Count;i++){var p=input[i];var q=input[(i+1)%input.Count];float vp=Cross(b-a,p.p-a)*sign,vq=Cross(b-a,q.p-a)*sign;bool pin=vp>=0,qin=vq>=0;if(pin)o.Add(p);if(pin!=qin)o.Add(Corner.Lerp(p,q,vp/(vp-vq)));}return o;}static float Area(List<Corner> p){float a=0;for(int i=1;i+1<p.Count;i++)a+=Vector3.Cross(p[i].p-p[0].p,p[i+1].p-p[0].p).magnitude*.5f;return a;}
/// <summary>
/// Near-zero triangles are skipped. Normals are renormalized because linear interpolation shortens
/// them.
/// </summary>
static void Emit(List<Corner> polygon,List<Vector3> points,List<Vector3> normals,List<int> indices){for(int i=1;i+1<polygon.Count;i++){var a=polygon[0];var b=polygon[i];var c=polygon[i+1];if(Vector3.Cross(b.p-a.p,c.p-a.p).sqrMagnitude<1e-12f)continue;foreach(var v in new[]{a,b,c}){indices.Add(points.Count);points.Add(v.p);normals.Add(v.n.normalized);}}}
/// <summary>
/// Sums the area of triangles whose three vertices all lie at y=91.
/// </summary>
internal static float FlatArea(Mesh mesh){var points=mesh.vertices;var indices=mesh.triangles;float area=0;for(int i=0;i<indices.Length;i+=3)if(Mathf.Abs(points[indices[i]].y-91)<.00001f&&Mathf.Abs(points[indices[i+1]].y-91)<.00001f&&Mathf.Abs(points[indices[i+2]].y-91)<.00001f)area+=Vector3.Cross(points[indices[i+1]]-points[indices[i]],points[indices[i+2]]-points[indices[i]]).magnitude*.5f;return area;}
/// <summary>
/// Clips each flat shoulder triangle against each flat ramp triangle and sums the intersections.
/// This measures how much coplanar overlap is left.
/// </summary>
internal static float RemainingOverlap(Mesh shoulder,Mesh ascent){var sp=shoulder.vertices;var si=shoulder.triangles;var ap=ascent.vertices;var ai=ascent.triangles;float area=0;for(int t=0;t<si.Length;t+=3){var poly=new List<Corner>();for(int k=0;k<3;k++)poly.Add(new Corner{p=sp[si[t+k]]});if(poly.Any(v=>Mathf.Abs(v.p.y-91)>.00001f))continue;for(int a=0;a<ai.Length;a+=3){var clip=new[]{ap[ai[a]],ap[ai[a+1]],ap[ai[a+2]]};if(clip.Any(p=>Mathf.Abs(p.y-91)>.00001f))continue;if(Cross(clip[1]-clip[0],clip[2]-clip[0])<0)Array.Reverse(clip);var current=poly;for(int k=0;k<3&&current.Count>=3;k++)current=Clip(current,clip[k],clip[(k+1)%3],true);area+=Area(current);}}return area;}}
}
