/*
 * Builds sparse ground and air navigation graphs for an owned scene hierarchy, either by passing a
 * fresh result to a cache import callback or by sampling floor points from an explicit plan and
 * baking them. Downward raycasts in Support find walkable owned floor, and SupportedHull and
 * CapsuleClearance decide which hulls each point forbids. Positions spatial hashes keep points at
 * least one unit apart. Build sets up node groups and graphs, then samples courts, corridors,
 * walking routes, entries and targets, fills sparse court areas and bakes, logging timed progress
 * throughout. A small audit result type collects error and report strings.
 */
using System; using System.Collections.Generic; using RoR2; using RoR2.Navigation; using UnityEngine; using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall.FullscaleNavDraft{
public static class FullscaleNavAdapter{
 /// <summary>
 /// Passes only when the shared owned-capsule check succeeds and the capsule midpoint lies outside
 /// every solid volume. The capsule spans r+0.07 to max(r+0.07, height-r+0.07) above the foot. With
 /// radius 0.5 and height 2 that is 0.57 to 1.57, so the tested point is 1.07 up.
 /// </summary>
 public static bool CapsuleClearance(Vector3 foot,HullClassification hull,Transform owned){
  if(!OathfallNavigation.HasOwnedCapsuleClearance(foot,hull,owned,null))return false;var def=HullDef.Find(hull);float r=def.radius;var bottom=foot+Vector3.up*(r+.07f);var top=foot+Vector3.up*Mathf.Max(r+.07f,def.height-r+.07f);string name;return !FullscaleSolidVolumes.Contains(owned,(bottom+top)*.5f,out name);
 }
 /// <summary>
 /// Uses the same midpoint as CapsuleClearance but returns the containing solid volume's name, or
 /// "NONE", for Build's diagnostic logs.
 /// </summary>
 public static string SolidAtCapsuleCenter(Vector3 foot,HullClassification hull,Transform owned){var def=HullDef.Find(hull);float r=def.radius;var bottom=foot+Vector3.up*(r+.07f);var top=foot+Vector3.up*Mathf.Max(r+.07f,def.height-r+.07f);string name;return FullscaleSolidVolumes.Contains(owned,(bottom+top)*.5f,out name)?name:"NONE";}
 /// <summary>
 /// Takes the union of every collider bound under owned, widened 24 units on each horizontal side,
 /// 40 below and 100 above. Throws when owned is missing or has no colliders.
 /// </summary>
 public static Bounds RecoveryBounds(Transform owned){if(!owned)throw new ArgumentNullException("owned");var cols=owned.GetComponentsInChildren<Collider>();if(cols.Length==0)throw new ArgumentException("Built owned collision required");
  var b=cols[0].bounds;for(int i=1;i<cols.Length;i++)b.Encapsulate(cols[i].bounds);b.SetMinMax(b.min-new Vector3(24,40,24),b.max+new Vector3(24,100,24));return b;}
 /// <summary>
 /// distance is arc length from the first point, and tangent is the unit direction of the segment
 /// the sample lies on.
 /// </summary>
 public struct PathSample{public Vector3 point,tangent;public float distance;}
 /// <summary>
 /// Runs lazily, so the argument check throws on first enumeration, not at the call.
 /// </summary>
 public static IEnumerable<PathSample> Resample(Vector3[] points,float spacing){if(points==null||points.Length<2||spacing<=0)throw new ArgumentException("Actual floor path and positive spacing required");float next=0,total=0;
  // next is the arc length of the next sample and total is the length before this segment.
  // Segments under 0.0001 are skipped. For (0,0,0),(10,0,0) and spacing 4 this yields distances 0,
  // 4 and 8.
  for(int i=1;i<points.Length;i++){Vector3 d=points[i]-points[i-1];float len=d.magnitude;if(len<.0001f)continue;while(next<=total+len){yield return new PathSample{point=points[i-1]+d*((next-total)/len),tangent=d/len,distance=next};next+=spacing;}total+=len;}
  // The end point is always emitted, at 10 in that example. When the length is an exact multiple
  // of spacing it repeats the last sample, which the one-unit Positions spacing then drops.
  yield return new PathSample{point=points[points.Length-1],tangent=(points[points.Length-1]-points[points.Length-2]).normalized,distance=total};}
 /// <summary>
 /// Checks every world-layer hit nearest first. Hits outside owned, on colliders the plan marks
 /// unwalkable, or steeper than a normal dot of 0.9 (about 26 degrees) are passed over, so the ray
 /// sees through them to floor below.
 /// </summary>
 public static bool Support(FullscaleNavPlan plan,Transform owned,Vector3 origin,float distance,out RaycastHit support){support=default(RaycastHit);var hits=Physics.RaycastAll(origin,Vector3.down,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
  foreach(var h in hits)if(h.collider&&h.transform.IsChildOf(owned)&&plan.isWalkable(h.collider)&&Vector3.Dot(h.normal,Vector3.up)>=.9f){support=h;return true;}return false;}
 /// <summary>
 /// Callers' origins are 0.75 above the foot with 1.5 reach, so floor counts only within 0.75 of
 /// the foot height.
 /// </summary>
 public static bool SupportedHull(FullscaleNavPlan plan,Transform owned,Vector3 foot,HullClassification hull){
  // A non-Human hull is refused when the center floor is a player path and the foot is at or above
  // its survivorOnlyAbove height.
  RaycastHit center;if(hull!=HullClassification.Human&&Support(plan,owned,foot+Vector3.up*.75f,1.5f,out center)){var path=center.collider.GetComponent<OathfallPlayerPath>();if(path&&foot.y>=path.survivorOnlyAbove)return false;}
  // Probe 0 is the foot and probes 1 to 8 sit at 45-degree steps on a ring radius+0.1 out. Each
  // must land within 0.2+radius/4 of the foot height, so radius 1 gives a 1.1 ring and 0.45
  // tolerance. The capsule is checked last.
  float radius=HullDef.Find(hull).radius;for(int i=0;i<9;i++){float a=(i-1)*Mathf.PI*.25f;Vector3 ring=i==0?Vector3.zero:new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*(radius+.1f);RaycastHit h;if(!Support(plan,owned,foot+ring+Vector3.up*.75f,1.5f,out h)||Mathf.Abs(h.point.y-foot.y)>.2f+radius*.25f||Vector3.Dot(h.normal,Vector3.up)<.9f)return false;}return CapsuleClearance(foot,hull,owned);
 }
 /// <summary>
 /// Uses the same nine-probe pattern on an 8-unit ring with tighter limits: 0.25 height difference
 /// and a normal dot of 0.98 (about 11 degrees).
 /// </summary>
 public static bool TeleporterSite(FullscaleNavPlan plan,Transform owned,Vector3 foot){
  for(int i=0;i<9;i++){float a=(i-1)*Mathf.PI*.25f;Vector3 p=i==0?Vector3.zero:new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*8;RaycastHit h;if(!Support(plan,owned,foot+p+Vector3.up*.75f,1.5f,out h)||Mathf.Abs(h.point.y-foot.y)>.25f||Vector3.Dot(h.normal,Vector3.up)<.98f)return false;}
  // The box spans 0.5 to 2.5 above the foot and 8 units each way, and any owned collider inside it
  // rejects the site.
  Vector3 c=foot+Vector3.up*1.5f;foreach(var col in Physics.OverlapBox(c,new Vector3(8,1,8),Quaternion.identity,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))if(col.transform.IsChildOf(owned))return false;return true;
 }
 /// <summary>
 /// Spatial hash of points in one-unit cells, keyed by floored coordinates.
 /// </summary>
 sealed class Positions{readonly Dictionary<Vector3Int,List<Vector3>> cells=new Dictionary<Vector3Int,List<Vector3>>();
  /// <summary>
  /// Scans ceil(distance) cells each way on every axis, so distance 6 checks 13×13×13 cells. A
  /// match needs a strictly smaller distance.
  /// </summary>
  public bool Near(Vector3 p,float distance){var c=new Vector3Int(Mathf.FloorToInt(p.x),Mathf.FloorToInt(p.y),Mathf.FloorToInt(p.z));int n=Mathf.CeilToInt(distance);for(int x=-n;x<=n;x++)for(int y=-n;y<=n;y++)for(int z=-n;z<=n;z++){List<Vector3> list;if(cells.TryGetValue(c+new Vector3Int(x,y,z),out list))foreach(var q in list)if((q-p).sqrMagnitude<distance*distance)return true;}return false;}
  /// <summary>
  /// Refuses points within one unit of a stored point and reports whether the point was stored.
  /// </summary>
  public bool Add(Vector3 p){if(Near(p,1))return false;Vector3Int c=new Vector3Int(Mathf.FloorToInt(p.x),Mathf.FloorToInt(p.y),Mathf.FloorToInt(p.z));List<Vector3> list;if(!cells.TryGetValue(c,out list)){list=new List<Vector3>();cells.Add(c,list);}list.Add(p);return true;}}
 /// <summary>
 /// Exactly one of import and authoringBake must be chosen. courts, corridors and targets are
 /// iterated without a null check, so they must be set, even if empty.
 /// </summary>
 public static OathfallNavigationResult Build(Scene scene,Transform owned,FullscaleNavPlan plan,Func<OathfallNavigationResult,bool> import=null,Action<OathfallNavigationResult> export=null,bool authoringBake=false){
  if(!scene.IsValid()||!scene.isLoaded||!owned||owned.gameObject.scene!=scene||plan==null||plan.isWalkable==null||plan.entries==null||plan.entries.Length==0||plan.walkingRoutes==null||plan.walkingRoutes.Length==0)throw new ArgumentException("Owned scene and complete explicit R3 plan required");
  if(import==null&&!authoringBake)throw new InvalidOperationException("R3 requires packaged cache or explicit isolated authoringBake");
  if(import!=null&&authoringBake)throw new InvalidOperationException("Choose exact cache import OR explicit authoring Bake");
  var clock=System.Diagnostics.Stopwatch.StartNew();Action<string> rebuildReport=message=>UnityEngine.Debug.Log("OATHFALL R3 NAV "+message+" elapsedMs="+clock.ElapsedMilliseconds);
  var r=new OathfallNavigationResult{root=new GameObject("OathfallR3SparseNavigation-DRAFT")};SceneManager.MoveGameObjectToScene(r.root,scene);var gObj=new GameObject("Ground");gObj.transform.SetParent(r.root.transform,false);var aObj=new GameObject("Air");aObj.transform.SetParent(r.root.transform,false);
  r.groundGroup=gObj.AddComponent<MapNodeGroup>();r.groundGroup.graphType=MapNodeGroup.GraphType.Ground;r.airGroup=aObj.AddComponent<MapNodeGroup>();r.airGroup.graphType=MapNodeGroup.GraphType.Air;
  r.groundGraph=ScriptableObject.CreateInstance<NodeGraph>();r.groundGraph.name="OathfallR3Ground";r.airGraph=ScriptableObject.CreateInstance<NodeGraph>();r.airGraph.name="OathfallR3Air";r.groundGroup.nodeGraph=r.groundGraph;r.airGroup.nodeGraph=r.airGraph;
  // SyncTransforms makes pending transform changes visible to the raycasts and overlaps that
  // follow.
  var lifetime=r.root.AddComponent<OathfallGraphLifetime>();lifetime.ground=r.groundGraph;lifetime.air=r.airGraph;Physics.SyncTransforms();
  // An import must report at least 32 ground and 8 air nodes, with counts matching its graphs, or
  // Build throws instead of sampling. A passing import returns before any sampling or bake.
  if(import!=null){rebuildReport("import begin");if(!import(r)||r.groundCount<32||r.airCount<8||r.groundCount!=r.groundGraph.GetNodeCount()||r.airCount!=r.airGraph.GetNodeCount())throw new InvalidOperationException("R3 cache import failed; no silent Bake fallback");rebuildReport("import end ground="+r.groundCount+" air="+r.airCount);return r;}
  // These solid-occupancy lines are logs only and add no nodes.
  rebuildReport("sampling begin");rebuildReport("solidOccupancy priorHuman338="+SolidAtCapsuleCenter(new Vector3(96,9.41721f,-184),HullClassification.Human,owned)+" priorGolem852="+SolidAtCapsuleCenter(new Vector3(224,11.90067f,-104),HullClassification.Golem,owned));
  for(int i=0;i<plan.entries.Length;i++)rebuildReport("solidOccupancy entry="+i+" Human="+SolidAtCapsuleCenter(plan.entries[i],HullClassification.Human,owned)+" Golem="+SolidAtCapsuleCenter(plan.entries[i],HullClassification.Golem,owned));
  // groundPositions keeps a separate spacing set per forbidden-hull mask, so points under a unit
  // apart can coexist when they allow different hulls. walk holds points open to Human and Golem,
  // human those open to Human.
  var groundPositions=new Dictionary<int,Positions>();Positions walk=new Positions(),human=new Positions(),air=new Positions();
  // Each hull that fails SupportedHull sets the bit at its classification index.
  Action<Vector3> addGround=foot=>{HullMask forbidden=0;foreach(var h in new[]{HullClassification.Human,HullClassification.Golem,HullClassification.BeetleQueen})if(!SupportedHull(plan,owned,foot,h))forbidden|=(HullMask)(1<<(int)h);
   Positions p;if(!groundPositions.TryGetValue((int)forbidden,out p)){p=new Positions();groundPositions.Add((int)forbidden,p);}if(!p.Add(foot))return;
   // Nodes sit 0.1 above the floor. Player-path floor bars character spawns, and interaction
   // aprons and Human-forbidden points bar character, chest and shrine spawns. TeleporterOK needs
   // the point within 12 of plan.teleporter and a passing TeleporterSite.
   if((forbidden&HullMask.Human)==0)human.Add(foot+Vector3.up*.1f);if((forbidden&(HullMask.Human|HullMask.Golem))==0)walk.Add(foot);var n=r.groundGroup.AddNode(foot+Vector3.up*.1f).GetComponent<MapNode>();n.flags=n.TestNoCeiling()?NodeFlags.NoCeiling:NodeFlags.None;n.forbiddenHulls=forbidden;RaycastHit support;if(Support(plan,owned,foot+Vector3.up*.75f,1.5f,out support)&&support.collider.GetComponent<OathfallPlayerPath>())n.flags|=NodeFlags.NoCharacterSpawn;if(OathfallNewtAltars.IsInteractionApron(foot))n.flags|=NodeFlags.NoCharacterSpawn|NodeFlags.NoChestSpawn|NodeFlags.NoShrineSpawn;if((n.forbiddenHulls&HullMask.Human)!=0)n.flags|=NodeFlags.NoCharacterSpawn|NodeFlags.NoChestSpawn|NodeFlags.NoShrineSpawn;if(Vector3.Distance(foot,plan.teleporter)<12&&TeleporterSite(plan,owned,foot))n.flags|=NodeFlags.TeleporterOK;r.groundCount++;};
  // Air points must clear a Human capsule and lie a unit from other air points. Golem and
  // BeetleQueen are forbidden where their own capsules don't fit.
  Action<Vector3> addAir=position=>{if(!CapsuleClearance(position,HullClassification.Human,owned)||!air.Add(position))return;var node=r.airGroup.AddNode(position).GetComponent<MapNode>();node.flags=node.TestNoCeiling()?NodeFlags.NoCeiling:NodeFlags.None;foreach(var h in new[]{HullClassification.Golem,HullClassification.BeetleQueen})if(!CapsuleClearance(position,h,owned))node.forbiddenHulls|=(HullMask)(1<<(int)h);r.airCount++;};
  foreach(var court in plan.courts){var before=r.groundCount;
   // Both passes cover the court ellipse enlarged 4%, since 1.0816 is 1.04 squared. With center.x
   // 100, radius.x 50 and spacing 8, columns run 48 to 152. Each column is probed down from
   // highY+0.05 in 2-unit steps with 2.05 reach, so windows overlap and stacked floors are each
   // found. The 8 pass adds ground, and the 12 pass adds air 8 and 16 above each floor.
   foreach(var spacing in new[]{8f,12f}){for(float x=Mathf.Floor((court.center.x-court.radius.x*1.04f)/spacing)*spacing;x<=court.center.x+court.radius.x*1.04f;x+=spacing)for(float z=Mathf.Floor((court.center.z-court.radius.y*1.04f)/spacing)*spacing;z<=court.center.z+court.radius.y*1.04f;z+=spacing){var q=new Vector2((x-court.center.x)/court.radius.x,(z-court.center.z)/court.radius.y);if(q.sqrMagnitude>1.0816f)continue;for(float start=court.highY+.05f;start>court.lowY;start-=2){RaycastHit h;if(!Support(plan,owned,new Vector3(x,start,z),Mathf.Min(2.05f,start-court.lowY),out h))continue;if(spacing==8)addGround(h.point);else{addAir(h.point+Vector3.up*8);addAir(h.point+Vector3.up*16);}}}}
   UnityEngine.Debug.Log("OATHFALL R3 NAV court="+court.id+" addedGround="+(r.groundCount-before));}
  foreach(var cor in plan.corridors){var before=r.groundCount;
   // Centerline samples every 4 units keep a floor only within 0.5 of the path height.
   foreach(var s in Resample(cor.points,4)){RaycastHit h;if(Support(plan,owned,s.point+Vector3.up*.75f,1.5f,out h)&&Mathf.Abs(h.point.y-s.point.y)<=.5f)addGround(h.point);}
   // Side probes every 8 units fill beyond a 2-unit margin. edge is width/2-2 and count is
   // ceil(edge/8), so width 30 gives offsets 6.5 and 13 per side and width 4 or less gives none.
   // Air goes above the path sample, not the floor hit.
   foreach(var s in Resample(cor.points,8)){var left=Vector3.Cross(Vector3.up,s.tangent).normalized;float edge=Mathf.Max(0,cor.width*.5f-2);int count=Mathf.CeilToInt(edge/8);for(int n=1;n<=count;n++)foreach(var side in new[]{-1f,1f}){float d=edge*n/count;RaycastHit h;if(Support(plan,owned,s.point+left*(d*side)+Vector3.up*.75f,1.5f,out h)&&Mathf.Abs(h.point.y-s.point.y)<=.5f)addGround(h.point);}addAir(s.point+Vector3.up*8);addAir(s.point+Vector3.up*16);}
   UnityEngine.Debug.Log("OATHFALL R3 NAV corridor="+cor.id+" addedGround="+(r.groundCount-before));}
  // Route samples add ground only where no Human-and-Golem point lies within 3 units, filling gaps
  // left by courts and corridors.
  foreach(var route in plan.walkingRoutes)foreach(var s in Resample(route,4)){RaycastHit h;if(Support(plan,owned,s.point+Vector3.up*.75f,1.5f,out h)&&Mathf.Abs(h.point.y-s.point.y)<=.5f&&!walk.Near(h.point,3))addGround(h.point);}
  // Entries, and targets below, snap to floor within 0.5 of their given height.
  foreach(var point in plan.entries){RaycastHit h;if(Support(plan,owned,point+Vector3.up*.75f,1.5f,out h)&&Mathf.Abs(h.point.y-point.y)<=.5f)addGround(h.point);}
  foreach(var target in plan.targets){RaycastHit h;if(Support(plan,owned,target.point+Vector3.up*.75f,1.5f,out h)&&Mathf.Abs(h.point.y-target.point.y)<=.5f)addGround(h.point);}
  // This grid starts at the ellipse edge, not at a spacing multiple, and takes the first floor in
  // one ray from highY+0.05 to lowY-0.05. A point is added only when Human is supported and no
  // Human point lies within 6 units.
  int fillStart=r.groundCount;foreach(var court in plan.courts)for(float x=court.center.x-court.radius.x;x<=court.center.x+court.radius.x;x+=8)for(float z=court.center.z-court.radius.y;z<=court.center.z+court.radius.y;z+=8){var q=new Vector2((x-court.center.x)/court.radius.x,(z-court.center.z)/court.radius.y);RaycastHit h;if(q.sqrMagnitude<=1&&Support(plan,owned,new Vector3(x,court.highY+.05f,z),court.highY-court.lowY+.1f,out h)&&!human.Near(h.point,6)&&SupportedHull(plan,owned,h.point,HullClassification.Human))addGround(h.point);}rebuildReport("sparseCoverageFill addedGround="+(r.groundCount-fillStart));
  // The pair count is computed in long so large node counts don't overflow int.
  UnityEngine.Debug.Log("OATHFALL R3 NAV inventory ground="+r.groundCount+" air="+r.airCount+" budgetDiscussion="+2400+" noTruncation=True nativeLOSPairs="+((long)r.groundCount*r.groundCount+(long)r.airCount*r.airCount));rebuildReport("sampling end ground="+r.groundCount+" air="+r.airCount);
  // Loot routes are applied to the ground group before its nodes are baked into the ground graph.
  OathfallLootRoutes.Apply(r.groundGroup);rebuildReport("groundBake begin");r.groundGroup.Bake(r.groundGraph);rebuildReport("groundBake end");rebuildReport("airBake begin");r.airGroup.Bake(r.airGraph);rebuildReport("airBake end");
  // export runs only after both graphs are baked.
  if(export!=null){rebuildReport("export begin");export(r);rebuildReport("export end");}return r;}}
/// <summary>
/// Passed is true exactly when no errors were recorded, and ToString joins reports and errors with
/// semicolons.
/// </summary>
public sealed class FullscaleNavAuditResult{public readonly List<string> errors=new List<string>(),reports=new List<string>();public bool Passed{get{return errors.Count==0;}}public override string ToString(){return "passed="+Passed+" reports=["+string.Join(";",reports.ToArray())+"] errors=["+string.Join(";",errors.ToArray())+"]";}}
}
