/*
 * Checks a baked ground graph and air graph against the owned geometry transform and gathers
 * errors, counts and report strings into one OathfallNavigationAuditResult instead of throwing.
 * Validate stops early only when inputs or graphs are missing. Otherwise it runs every check, so
 * one result can list many faults. It counts inventory, tests no-jump connectivity for Human and
 * Golem hulls and connectivity of the air graph, then probes each node for ceilings and capsule
 * clearance. Last it checks the placed entry points and the teleporter sites. The override graphs
 * let a caller audit graphs other than the ones held by navigation.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall
{
 public static class OathfallNavigationAudit
 {
  public static OathfallNavigationAuditResult Validate(OathfallNavigationResult navigation,Transform ownedGeometry,NodeGraph groundOverride=null,NodeGraph airOverride=null)
  { var r=new OathfallNavigationAuditResult(); if(navigation==null||!ownedGeometry){r.Errors.Add("Missing navigation/owned geometry");return r;}
   // An override is used whenever it is a live object; otherwise the graph stored on navigation is
   // audited.
   var ground=groundOverride?groundOverride:navigation.groundGraph; var air=airOverride?airOverride:navigation.airGraph; if(!ground||!air){r.Errors.Add("Missing baked graph");return r;}
   r.GroundNodes=ground.GetNodeCount(); r.AirNodes=air.GetNodeCount(); r.GroundLinks=CountLinks(ground); r.AirLinks=CountLinks(air);
   // All four minimums are checked together, so a graph with 40 ground nodes but no ground links
   // still fails here.
   if(r.GroundNodes<32||r.AirNodes<8||r.GroundLinks==0||r.AirLinks==0)r.Errors.Add("Empty/underpopulated graph inventory");
   foreach(var h in new[]{HullClassification.Human,HullClassification.Golem})AuditHull(ground,h,r);
   AuditAir(air,r); AuditGeometry(ground,ownedGeometry,false,r); AuditGeometry(air,ownedGeometry,true,r);
   foreach(var e in OathfallLayout.EntryPoints)foreach(var h in new[]{HullClassification.Human,HullClassification.Golem})if(!SupportedAndClear(e,h,ownedGeometry,r))r.Errors.Add("Entry unsupported/obstructed "+h+" "+e);
   var sites=ground.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human,NodeFlags.TeleporterOK,0); r.TeleporterSites=sites.Count;
   if(sites.Count==0)r.Errors.Add("No active TeleporterOK site");
   // A TeleporterOK node whose position cannot be read counts as unsafe, the same as one that
   // fails the footprint test.
   foreach(var s in sites)if(!ground.GetNodePosition(s,out var sp)||!OathfallNavigation.IsSafeTeleporterSite(sp,ownedGeometry,r.RecordForeign))r.Errors.Add("Unsafe TeleporterOK footprint node="+s.nodeIndex);
   if(!OathfallNavigation.IsSafeTeleporterSite(OathfallLayout.TeleporterCenter,ownedGeometry,r.RecordForeign))r.Errors.Add("Intended teleporter court lacks flat8m support/clearance");
   return r;
  }

  /// <summary>
  /// Runs two passes over the graph. The first casts a ray straight up from every node; any hit
  /// under ownedGeometry marks a ceiling, and a NoCeiling flag on such a node is an error. Only
  /// ground nodes add to CeilingNodes. The second pass checks clearance per hull, and ground nodes
  /// are first moved down onto owned support.
  /// </summary>
  static void AuditGeometry(NodeGraph graph,Transform ownedGeometry,bool airborne,OathfallNavigationAuditResult result)
  {
   for(int i=0;i<graph.GetNodeCount();i++)
   {
    var n=new NodeGraph.NodeIndex{nodeIndex=i}; if(!graph.GetNodePosition(n,out var p)||!graph.GetNodeFlags(n,out var flags))continue;
    bool ceiling=false;
    foreach(var ray in Physics.RaycastAll(p,Vector3.up,Mathf.Infinity,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
     if(ray.collider&&ray.transform.IsChildOf(ownedGeometry)){ceiling=true;break;}
    if(ceiling){ if(!airborne)result.CeilingNodes++; if((flags&NodeFlags.NoCeiling)!=0)result.Errors.Add("False NoCeiling "+(airborne?"air":"ground")+" node="+i);}
   }
   foreach(var hull in new[]{HullClassification.Human,HullClassification.Golem})
    foreach(var n in graph.GetActiveNodesForHullMask((HullMask)(1<<(int)hull)))
    {
     if(!graph.GetNodePosition(n,out var p))continue;
     var capsuleReasons=new List<string>();
     // Clearance at the raw node position only feeds the diagnostics and never raises an error by
     // itself.
     bool clear=OathfallNavigation.HasOwnedCapsuleClearance(p,hull,ownedGeometry,capsuleReasons.Add);
     var capsuleFoot=p; bool generatorSupport=true; RaycastHit generatorHit=default;
     if(!airborne)
     {
      // If no owned support is found, the foot stays at the node and liftedClear and
      // actualFootprintClear both become false, which reports an obstruction.
      generatorSupport=OathfallNavigation.TryOwnedSupport(p+Vector3.up*0.75f,1.5f,ownedGeometry,out generatorHit,result.RecordForeign);
      if(generatorSupport)capsuleFoot=generatorHit.point;
     }
     var liftedReasons=new List<string>();
     bool liftedClear=generatorSupport&&OathfallNavigation.HasOwnedCapsuleClearance(capsuleFoot,hull,ownedGeometry,liftedReasons.Add);
     bool actualFootprintClear=airborne||(generatorSupport&&OathfallNavigation.HasHullSupport(capsuleFoot,hull,ownedGeometry,result.RecordForeign));
     if(!liftedClear||!actualFootprintClear)result.Errors.Add("Owned-solid capsule/support obstruction "+(airborne?"air":"ground")+" "+hull+" node="+n.nodeIndex+" nodePosition="+p.ToString("F5")+" actualFoot="+capsuleFoot.ToString("F5"));
     // Severity classification is exported below; non-obstruction floating nodes are not structural errors.
     if(!clear||!liftedClear||!actualFootprintClear||(!airborne&&(n.nodeIndex==936||n.nodeIndex==141||n.nodeIndex==1555)))
      if(result.ClearanceDiagnostics.Count<32)result.ClearanceDiagnostics.Add((airborne?"air":"ground")+" "+hull+" node="+n.nodeIndex+" nodePosition="+p.ToString("F5")+" support="+(generatorSupport&&!airborne?generatorHit.collider.name:"none/air")+" actualFoot="+capsuleFoot.ToString("F5")+" nodeMinusFootY="+(p.y-capsuleFoot.y).ToString("F5")+" beforeNodeClear="+clear+" afterFootClear="+liftedClear+" actualFootprint="+actualFootprintClear+" before=["+string.Join(",",capsuleReasons.ToArray())+"] after=["+string.Join(",",liftedReasons.ToArray())+"]");
    }
  }
  /// <summary>
  /// Collects distinct link indices in a set, so a link listed by more than one node is counted
  /// once.
  /// </summary>
  static int CountLinks(NodeGraph graph)
  { var set=new HashSet<int>(); for(int i=0;i<graph.GetNodeCount();i++) foreach(var l in graph.GetActiveNodeLinks(new NodeGraph.NodeIndex{nodeIndex=i}))set.Add(l.linkIndex); return set.Count; }
  /// <summary>
  /// Breadth-first search that includes the root and returns an empty set when the root has no
  /// entry. Every neighbour must itself be a key in edges. The callers keep this true by only
  /// adding edges between keyed nodes.
  /// </summary>
  static HashSet<int> Reach(int root,Dictionary<int,List<int>> edges)
  { var seen=new HashSet<int>(); var q=new Queue<int>(); if(!edges.ContainsKey(root))return seen;seen.Add(root);q.Enqueue(root);while(q.Count>0)foreach(var n in edges[q.Dequeue()])if(seen.Add(n))q.Enqueue(n);return seen; }
  /// <summary>
  /// Builds forward, reverse and undirected adjacency from links that suit the hull and need no
  /// jump. From the node nearest (0,0,-8), "from" holds what can be walked to and "to" holds what
  /// can walk back. A ledge reachable only by dropping off lands in from but not in to, and is
  /// reported.
  /// </summary>
  static void AuditHull(NodeGraph graph,HullClassification hull,OathfallNavigationAuditResult result)
  {
   HullMask mask=(HullMask)(1<<(int)hull); var nodes=graph.GetActiveNodesForHullMask(mask); var forward=new Dictionary<int,List<int>>(); var reverse=new Dictionary<int,List<int>>(); var undirected=new Dictionary<int,List<int>>();
   foreach(var n in nodes){forward[n.nodeIndex]=new List<int>();reverse[n.nodeIndex]=new List<int>();undirected[n.nodeIndex]=new List<int>();}
   int links=0;
   foreach(var n in nodes)foreach(var l in graph.GetActiveNodeLinks(n))
   {
    if(!graph.IsLinkSuitableForHull(l,hull)||graph.GetLinkNeedsJump(l,mask))continue;
    int a=graph.GetLinkStartNode(l).nodeIndex,b=graph.GetLinkEndNode(l).nodeIndex;if(!forward.ContainsKey(a)||!forward.ContainsKey(b))continue;
    forward[a].Add(b);reverse[b].Add(a);undirected[a].Add(b);undirected[b].Add(a);links++;
   }
   var seen=new HashSet<int>(); int components=0;
   foreach(var n in nodes)if(!seen.Contains(n.nodeIndex)){components++;seen.UnionWith(Reach(n.nodeIndex,undirected));}
   // When no node lies within 4 units the index is negative, Reach returns an empty set, and every
   // descriptor below then fails.
   int startNode=graph.FindClosestNode(new Vector3(0f,0f,-8f),hull,4f).nodeIndex; var from=Reach(startNode,forward); var to=Reach(startNode,reverse);
   var descriptors=new List<Vector3>();var names=new List<string>();
   for(int i=0;i<OathfallTerrain.LayerAnchors.Length;i++){descriptors.Add(OathfallTerrain.LayerAnchors[i]);names.Add("layer"+i);}
   foreach(var tunnel in OathfallTerrain.TunnelPaths)for(int i=0;i<tunnel.points.Length;i++){descriptors.Add(tunnel.points[i]);names.Add(tunnel.id+"/"+i);}
   descriptors.Add(OathfallLayout.TeleporterCenter);names.Add("teleporter");
   // A descriptor passes only when its nearest node is within 4 units and lies in both sets.
   for(int i=0;i<descriptors.Count;i++){var n=graph.FindClosestNode(descriptors[i],hull,4f);if(n.nodeIndex<0||!graph.GetNodePosition(n,out var p)||Vector3.Distance(p,descriptors[i])>4f||!from.Contains(n.nodeIndex)||!to.Contains(n.nodeIndex))result.Errors.Add(hull+" lacks no-jump bidirectional route entry<->"+names[i]);}
   foreach(var entry in OathfallLayout.EntryPoints){var n=graph.FindClosestNode(entry,hull,4f).nodeIndex;if(!from.Contains(n)||!to.Contains(n))result.Errors.Add(hull+" disconnected placed entry "+entry);}
   // Exactly one weakly connected component is required. An empty hull gives zero components and
   // fails as well.
   if(nodes.Count==0||links==0||components!=1)result.Errors.Add(hull+" no-jump ground components="+components+" activeNodes="+nodes.Count+" links="+links);
   result.HullReports.Add(hull+":nodes="+nodes.Count+",walkLinks="+links+",weakComponents="+components+",fromEntry="+from.Count+",toEntry="+to.Count);
  }
  /// <summary>
  /// Air links are treated as undirected and are not filtered for jumps. A node with no suitable
  /// link counts as isolated and makes the graph fail even if the rest is connected.
  /// </summary>
  static void AuditAir(NodeGraph graph,OathfallNavigationAuditResult result)
  {
   var nodes=graph.GetActiveNodesForHullMask(HullMask.Human); var edges=new Dictionary<int,List<int>>();foreach(var n in nodes)edges[n.nodeIndex]=new List<int>();
   foreach(var n in nodes)foreach(var l in graph.GetActiveNodeLinks(n))if(graph.IsLinkSuitableForHull(l,HullClassification.Human)){int a=graph.GetLinkStartNode(l).nodeIndex,b=graph.GetLinkEndNode(l).nodeIndex;if(edges.ContainsKey(a)&&edges.ContainsKey(b)){edges[a].Add(b);edges[b].Add(a);}}
   var seen=new HashSet<int>();int comps=0,isolated=0;foreach(var n in nodes){if(edges[n.nodeIndex].Count==0)isolated++;if(!seen.Contains(n.nodeIndex)){comps++;seen.UnionWith(Reach(n.nodeIndex,edges));}}
   result.HullReports.Add("AirHuman:nodes="+nodes.Count+",weakComponents="+comps+",isolated="+isolated);
   if(comps!=1||isolated>0)result.Errors.Add("Air graph fragmented components="+comps+" isolated="+isolated);
  }
  static bool SupportedAndClear(Vector3 point,HullClassification hull,Transform ownedGeometry,OathfallNavigationAuditResult result)
  {
   // The 0.98 dot threshold accepts surfaces tilted up to about 11.5 degrees from horizontal.
   if(!OathfallNavigation.TryOwnedSupport(point+Vector3.up*0.75f,2f,ownedGeometry,out var hit,result.RecordForeign)||!hit.transform.IsChildOf(ownedGeometry)||Vector3.Dot(hit.normal,Vector3.up)<0.98f)return false;
   return OathfallNavigation.HasHullSupport(hit.point,hull,ownedGeometry,result.RecordForeign);
  }
 }
}
