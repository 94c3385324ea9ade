/*
 * Trims the undersides of route ridge render meshes where they sit inside the walkable top of
 * terrain islands, and builds player-only jump pads in a loaded scene. Each upward-facing island
 * collider triangle becomes a five-plane prism, indexed in a 12-unit XZ grid. Ridge render
 * triangles whose corners all come from the ridge collider are clipped against the prisms they
 * overlap, and only the outside pieces are kept. Trimmed meshes replace the filters' meshes, while
 * colliders stay as they were and the originals stay reachable through BeforeTrim. Jump pads
 * validate their anchors, spawn a hidden collider, a light and a trigger volume for each, and
 * publish callback records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using UnityEngine;
using UnityEngine.Rendering;
namespace Zenlelin.Pantheon.Oathfall {
internal sealed class OathfallGroundSeams : MonoBehaviour {
 /// <summary>
 /// owned holds the meshes this component created, so OnDestroy can destroy them; sources maps each
 /// modified filter to its mesh from before trimming.
 /// </summary>
 private readonly List<Mesh> owned=new List<Mesh>(); private readonly Dictionary<MeshFilter,Mesh> sources=new Dictionary<MeshFilter,Mesh>();
 /// <summary>
 /// The check flags start true and are only ever ANDed, so a single failing piece clears one for
 /// good.
 /// </summary>
 internal bool areaConserved=true, removedInsideIsland=true, lowerLayersPreserved=true, collisionUntouched=true; internal double removedArea=0; internal int modifiedRidges=0, trimmedTriangles=0; const float Cell=12f;
 /// <summary>
 /// Returns the stored pre-trim mesh when a parent seam component modified this filter; otherwise
 /// it defers to BeforeWeathering.
 /// </summary>
 internal static Mesh BeforeTrim(MeshFilter filter){OathfallGroundSeams owner=filter.GetComponentInParent<OathfallGroundSeams>(); Mesh source; return owner&&owner.sources.TryGetValue(filter,out source)?source:OathfallRoutePresentation.BeforeWeathering(filter);}
 /// <summary>
 /// Throws if any zone has no child of the same name; routes with no ridge child are skipped.
 /// </summary>
 internal static void Build(GameObject geometry){
  OathfallGroundSeams owner=geometry.AddComponent<OathfallGroundSeams>();
  var cells=new Dictionary<long,List<Cut>>();
  foreach(DraftZone z in OathfallDraftTerrain.Zones){
   Transform top=geometry.transform.Find(z.id); if(!top) throw new InvalidOperationException("Missing seam island"); Mesh mesh=top.GetComponent<MeshCollider>().sharedMesh;
   Vector3[] v=mesh.vertices;int[] t=mesh.triangles;
   for(int i=0;i<t.Length;i+=3){
    // Only faces with normal.y of at least 0.6, within about 53 degrees of up, become cuts.
    Vector3 a=v[t[i]],b=v[t[i+1]],c=v[t[i+2]]; Vector3 normal=Vector3.Cross(b-a,c-a).normalized; if(normal.y<0.6f)continue;
    var cut=new Cut{minx=Mathf.Min(a.x,Mathf.Min(b.x,c.x)),maxx=Mathf.Max(a.x,Mathf.Max(b.x,c.x)),minz=Mathf.Min(a.z,Mathf.Min(b.z,c.z)),maxz=Mathf.Max(a.z,Mathf.Max(b.z,c.z)),planes=new Vector4[5]};
    // dir is the sign of the triangle's XZ winding, so the three edge normals point inward
    // whichever way it winds; for a=(0,0), b=(1,0), c=(0,1), edge ab gets +z, toward c.
    Vector3[] p={a,b,c}; float dir=Mathf.Sign((b.x-a.x)*(c.z-a.z)-(b.z-a.z)*(c.x-a.x));
    for(int e=0;e<3;e++){Vector3 s=p[e];Vector3 d=p[(e+1)%3]-s;Vector3 n=new Vector3(-d.z,0,d.x).normalized*dir;cut.planes[e]=new Vector4(n.x,0,n.z,-Vector3.Dot(n,s));}
    // Inside this plane means at most 0.025 vertically above the face; plane 4 allows at most 0.05
    // below it, so the prism is a thin slab around the surface.
    cut.planes[3]=new Vector4(-normal.x,-normal.y,-normal.z,Vector3.Dot(normal,a)+0.025f*normal.y);
    cut.planes[4]=new Vector4(normal.x,normal.y,normal.z,-Vector3.Dot(normal,a)+0.05f*normal.y);
    cut.origin=a;cut.normal=normal;
    // The cut is registered in every cell its bounding box touches; x from -3 to 14 covers cells
    // -1, 0 and 1.
    for(int cx=Mathf.FloorToInt(cut.minx/Cell);cx<=Mathf.FloorToInt(cut.maxx/Cell);cx++)for(int cz=Mathf.FloorToInt(cut.minz/Cell);cz<=Mathf.FloorToInt(cut.maxz/Cell);cz++){long key=Key(cx,cz);List<Cut> list;if(!cells.TryGetValue(key,out list)){list=new List<Cut>();cells.Add(key,list);}list.Add(cut);}
   }
  }
  foreach(DraftRoute route in OathfallDraftTerrain.GroundRoutes.Concat(OathfallLivingRoutes.Shortcuts)){
   Transform item=geometry.transform.Find(route.id+"-mineral-ridge");if(!item)continue;
   MeshFilter dstFilter=item.GetComponent<MeshFilter>();MeshCollider dst=item.GetComponent<MeshCollider>();Mesh dstMesh=dst.sharedMesh;Mesh src=dstFilter.sharedMesh;
   // The first points.Length*8 collider vertices mark the ridge; render vertices must match them
   // exactly, because the set compares positions with Equals.
   var mineralVertices=new HashSet<Vector3>(); Vector3[] collisionVertices=dstMesh.vertices; for(int v=0;v<route.points.Length*8;v++)mineralVertices.Add(collisionVertices[v]);
   // Normals, first UV set and colors are read per vertex index, so the source mesh needs every
   // one of them.
   Vector3[] oldV=src.vertices;Vector3[] oldN=src.normals;Vector2[] oldUV=src.uv;Color[] oldC=src.colors;
   var newV=new List<V>();var subs=new List<int>[src.subMeshCount];int removedHere=0;
   for(int sm=0;sm<subs.Length;sm++){
    subs[sm]=new List<int>();int[] triangles=src.GetTriangles(sm);
    for(int i=0;i<triangles.Length;i+=3){
     List<V> tri=new List<V>();for(int li=0;li<3;li++){int vi=triangles[i+li];tri.Add(new V{p=oldV[vi],n=oldN[vi],uv=oldUV[vi],color=oldC[vi]});}
     List<List<V>> outputs=new List<List<V>>{tri};
     // Triangles with any corner outside that set pass through whole.
     if(mineralVertices.Contains(tri[0].p)&&mineralVertices.Contains(tri[1].p)&&mineralVertices.Contains(tri[2].p)){
      float minx=Mathf.Min(tri[0].p.x,Mathf.Min(tri[1].p.x,tri[2].p.x)),maxx=Mathf.Max(tri[0].p.x,Mathf.Max(tri[1].p.x,tri[2].p.x));
      float minz=Mathf.Min(tri[0].p.z,Mathf.Min(tri[1].p.z,tri[2].p.z)),maxz=Mathf.Max(tri[0].p.z,Mathf.Max(tri[1].p.z,tri[2].p.z));
      var applicable=new HashSet<Cut>();
      // A cut seen in several cells is added once, and only if its bounds overlap the triangle's
      // bounds.
      for(int cx=Mathf.FloorToInt(minx/Cell);cx<=Mathf.FloorToInt(maxx/Cell);cx++)for(int cz=Mathf.FloorToInt(minz/Cell);cz<=Mathf.FloorToInt(maxz/Cell);cz++){List<Cut> list;if(!cells.TryGetValue(Key(cx,cz),out list))continue;foreach(Cut cut in list)if(cut.minx<=maxx&&cut.maxx>=minx&&cut.minz<=maxz&&cut.maxz>=minz)applicable.Add(cut);}
      if(applicable.Count>0)foreach(Cut cut in applicable){
       // Each cut is applied to every piece left by earlier cuts; once nothing is left, the
       // remaining cuts are skipped.
       var next=new List<List<V>>();foreach(List<V> poly in outputs)owner.Subtract(poly,cut,next);outputs=next;if(outputs.Count==0)break;
      }
     }
     // The triangle counts as untouched only if exactly one piece remains with the same corner
     // positions in the same order.
     bool unchanged=outputs.Count==1&&outputs[0].Count==3&&outputs[0][0].p.Equals(tri[0].p)&&outputs[0][1].p.Equals(tri[1].p)&&outputs[0][2].p.Equals(tri[2].p);if(!unchanged)removedHere++;
     // Pieces are fan-triangulated and near-zero-area fans dropped; every output triangle gets
     // three unshared vertices.
     foreach(List<V> poly in outputs)for(int k=1;k<poly.Count-1;k++){if(Vector3.Cross(poly[k].p-poly[0].p,poly[k+1].p-poly[0].p).sqrMagnitude<1e-10f)continue;V[] vs={poly[0],poly[k],poly[k+1]};foreach(V vert in vs){subs[sm].Add(newV.Count);newV.Add(vert);}}
    }
   }
   if(removedHere>0){
    // Throws once the rebuilt vertex list exceeds 500000.
    if(newV.Count>500000)throw new InvalidOperationException("Ground seam output budget");
    var verts=new List<Vector3>();var normals=new List<Vector3>();var uvs=new List<Vector2>();var cols=new List<Color>();foreach(V v in newV){verts.Add(v.p);normals.Add(v.n);uvs.Add(v.uv);cols.Add(v.color);}
    // 32-bit indices allow more than 65535 vertices; only the render filter gets the new mesh.
    Mesh clean=new Mesh{name=src.name+"-ground-seams",indexFormat=IndexFormat.UInt32};owner.owned.Add(clean);owner.sources.Add(dstFilter,src);clean.SetVertices(verts);clean.SetNormals(normals);clean.SetUVs(0,uvs);clean.SetColors(cols);clean.subMeshCount=subs.Length;for(int sm=0;sm<subs.Length;sm++)clean.SetTriangles(subs[sm],sm);clean.RecalculateBounds();dstFilter.sharedMesh=clean;owner.modifiedRidges++;owner.trimmedTriangles+=removedHere;
   }
   // Confirms the collider still holds the mesh read before trimming.
   owner.collisionUntouched&=dst.sharedMesh==dstMesh;
  }
  Debug.Log("OATHFALL ground seam trimming ridges="+owner.modifiedRidges+" triangles="+owner.trimmedTriangles+" collisionUntouched="+owner.collisionUntouched);
 }
 /// <summary>
 /// Adds to output the parts of source outside the prism and drops the part inside all five planes.
 /// </summary>
 void Subtract(List<V> source,Cut cut,List<List<V>> output){
  // If every vertex lies strictly below some plane, the polygon misses the prism and is kept
  // whole.
  foreach(Vector4 plane in cut.planes){bool outside=false;foreach(V v in source)outside |= Distance(plane,v.p)>=-0.000001f;if(!outside){output.Add(source);return;}}
  var rem=source;double sourceArea=Area(source);double keptArea=0;
  foreach(Vector4 plane in cut.planes){
   var inside=new List<V>();var retained=new List<V>();
   // Edges crossing the plane get a split vertex at t=da/(da-db); da=0.3 and db=-0.1 give t=0.75.
   for(int i=0;i<rem.Count;i++){V a=rem[i],b=rem[(i+1)%rem.Count];float da=Distance(plane,a.p),db=Distance(plane,b.p);bool ia=da>=0,ib=db>=0;if(ia)inside.Add(a);else retained.Add(a);if(ia!=ib){V x=V.Lerp(a,b,da/(da-db));inside.Add(x);retained.Add(x);}}
   if(retained.Count>=3){output.Add(retained);keptArea+=Area(retained);}
   // Nothing lies inside every plane, so nothing is removed; the kept pieces must still add up to
   // the source area.
   rem=inside;if(rem.Count<3){areaConserved&=Math.Abs(keptArea-sourceArea)<Math.Max(0.002,sourceArea*0.001);return;}
  }
  // Tolerance is the larger of 0.002 and 0.1% of the source area; an area of 10 allows 0.01.
  double area=Area(rem);removedArea+=area;areaConserved&=Math.Abs(keptArea+area-sourceArea)<Math.Max(0.002,sourceArea*0.001);
  foreach(V v in rem)foreach(Vector4 p in cut.planes)removedInsideIsland&=Distance(p,v.p)>-0.002f;
  // Dividing by normal.y turns distance along the normal into height above the face; the range is
  // the slab widened by 0.002.
  foreach(V v in rem){float y=Vector3.Dot(cut.normal,v.p-cut.origin)/cut.normal.y;lowerLayersPreserved&=y>=-0.052f&&y<=0.027f;}
 }
 /// <summary>
 /// Interpolates every attribute unclamped and renormalizes the normal.
 /// </summary>
 struct V {internal Vector3 p,n;internal Vector2 uv;internal Color color;internal static V Lerp(V a,V b,float t){return new V{p=Vector3.LerpUnclamped(a.p,b.p,t),n=Vector3.LerpUnclamped(a.n,b.n,t).normalized,uv=Vector2.LerpUnclamped(a.uv,b.uv,t),color=Color.LerpUnclamped(a.color,b.color,t)};}}
 sealed class Cut {internal Vector4[] planes;internal float minx,maxx,minz,maxz;internal Vector3 origin,normal;}
 /// <summary>
 /// x fills the high 32 bits and z, cast to uint, the low bits, so a negative z does not overwrite
 /// x; (1,-1) gives 0x00000001FFFFFFFF.
 /// </summary>
 static long Key(int x,int z){return ((long)x<<32)|(uint)z;}
 /// <summary>
 /// Sums fan triangle areas from vertex 0, which is exact for convex polygons such as clip results.
 /// </summary>
 static double Area(List<V> polygon){double area=0;for(int i=1;i<polygon.Count-1;i++)area+=Vector3.Cross(polygon[i].p-polygon[0].p,polygon[i+1].p-polygon[0].p).magnitude*0.5;return area;}
 static float Distance(Vector4 plane,Vector3 p){return plane.x*p.x+plane.y*p.y+plane.z*p.z+plane.w;}
 /// <summary>
 /// Destroys only the meshes this component created.
 /// </summary>
 void OnDestroy(){foreach(Mesh mesh in owned)if(mesh)Destroy(mesh);owned.Clear();}
}
public sealed class OathfallPadAnchor{public string id;public Vector3 origin,destination;public float flightTime;public OathfallPadAnchor(string id,Vector3 origin,Vector3 destination,float flightTime){this.id=id;this.origin=origin;this.destination=destination;this.flightTime=flightTime;}}
/// <summary>
/// Telemetry for one pad, filled in by its onJump listener.
/// </summary>
public sealed class OathfallPadInfo{public OathfallPadAnchor anchor;public RoR2.JumpVolume volume;public BoxCollider trigger;public Vector3 velocity;public int triggerCallbacks;public uint lastBodyId;public float lastTriggerTime;public bool lastMotorAuthority;}
public static class OathfallJumpPads {
 /// <summary>
 /// Throws unless the scene is valid and loaded; a copy of the material, if one is given, is owned
 /// by the root.
 /// </summary>
 public static GameObject Build(UnityEngine.SceneManagement.Scene scene,Material material,IEnumerable<OathfallPadAnchor> anchors){if(!scene.IsValid()||!scene.isLoaded)throw new ArgumentException("Owned loaded scene required");var root=new GameObject("OathfallNativeJumpPads");UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root,scene);
  Material padMaterial=material?new Material(material){name="OathfallCyanShortcutVents",color=new Color(.12f,.70f,.82f)}:null; if(padMaterial){if(padMaterial.HasProperty("_EmissionColor"))padMaterial.SetColor("_EmissionColor",new Color(.02f,.22f,.28f));root.AddComponent<OathfallOwnedMaterial>().material=padMaterial;}
  var made=new List<OathfallPadInfo>();var keys=new HashSet<string>();
  foreach(OathfallPadAnchor anchor in anchors){
   // Throws on a ninth anchor, a null, empty or repeated id, non-finite positions, or a flight
   // time outside 0.5 to 4 seconds; NaN fails because the range test is negated.
   if(made.Count>=8||anchor==null||string.IsNullOrEmpty(anchor.id)||!keys.Add(anchor.id)||!Finite(anchor.origin)||!Finite(anchor.destination)||!(anchor.flightTime>=0.5f&&anchor.flightTime<=4))throw new ArgumentException("Invalid/duplicate native jump-pad anchor");
   // The primitive's collider is removed at once so the mesh collider replaces it in the same
   // frame. The pad renderer stays hidden while OathfallNativePadVisuals draws the pad.
   GameObject pad=GameObject.CreatePrimitive(PrimitiveType.Cylinder);pad.SetActive(false);pad.name=anchor.id+"-Pad";pad.transform.SetParent(root.transform,false);pad.transform.position=anchor.origin+Vector3.down*.02f;pad.transform.localScale=new Vector3(2.8f,.08f,2.8f);pad.layer=RoR2.LayerIndex.world.intVal;UnityEngine.Object.DestroyImmediate(pad.GetComponent<Collider>());pad.AddComponent<MeshCollider>().sharedMesh=pad.GetComponent<MeshFilter>().sharedMesh;if(padMaterial)pad.GetComponent<Renderer>().sharedMaterial=padMaterial;pad.GetComponent<Renderer>().enabled=false;OathfallNativePadVisuals.Build(root.transform,anchor.origin,anchor.id);var vent=new GameObject(anchor.id+"-CyanVentLight");vent.transform.SetParent(root.transform,false);vent.transform.position=anchor.origin+Vector3.up*1.2f;Light light=vent.AddComponent<Light>();light.type=UnityEngine.LightType.Point;light.color=new Color(.12f,.8f,1f);light.intensity=.7f;light.range=6;light.shadows=LightShadows.None;pad.SetActive(true);
   // The object stays inactive until the volume is configured, so the components only enable with
   // final values. Velocity comes from solving the arc from origin to destination in flightTime,
   // and the listener records the body's net id, or 0 when none.
   var go=new GameObject(anchor.id+"-NativeJumpVolume");go.SetActive(false);go.transform.SetParent(root.transform,false);go.transform.position=anchor.origin+Vector3.up*.4f;go.layer=RoR2.LayerIndex.pickups.intVal;var col=go.AddComponent<BoxCollider>();col.isTrigger=true;col.size=new Vector3(2.6f,.9f,2.6f);var volume=go.AddComponent<RoR2.JumpVolume>();volume.acceptTeam=RoR2.TeamIndex.Player;volume.alignJumpVelocityToTransform=false;volume.jumpVelocity=RoR2.Trajectory.CalculateInitialVelocityFromTime(anchor.origin,anchor.destination,anchor.flightTime);if(!Finite(volume.jumpVelocity))throw new ArgumentException("Nonfinite native jump-pad velocity: "+anchor.id);volume.time=anchor.flightTime;volume.AllowAirControl=false;volume.disableFallDamage=true;volume.jumpSoundString="";volume.onJump=new UnityEngine.Events.UnityEvent<RoR2.CharacterBody>();OathfallPadInfo record=new OathfallPadInfo{anchor=anchor,volume=volume,trigger=col,velocity=volume.jumpVelocity};volume.onJump.AddListener(body=>{record.triggerCallbacks++;record.lastTriggerTime=Time.fixedTime;record.lastBodyId=(uint)(body?body.netId.Value:0);record.lastMotorAuthority=body&&body.characterMotor&&body.characterMotor.hasEffectiveAuthority;});made.Add(record);go.SetActive(true);
  }
  // Pads is replaced only after every anchor has been built.
  Pads=made.ToArray();return root;
 }
 public static OathfallPadInfo[] Pads{get;private set;}=Array.Empty<OathfallPadInfo>();
 /// <summary>
 /// True only when no component is NaN or infinite.
 /// </summary>
 static bool Finite(Vector3 value){return !float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&!float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.z);}
}
}
