using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall.FullscaleNavDraft{
/// <summary>
/// The R3 audit of a baked graph against its plan: the checks of OathfallNavigationAudit, with the
/// plan's entries, targets and teleporter in place of the older fixed layout. Every fault is
/// collected in errors instead of thrown, so one call reports them all.
/// </summary>
public static class FullscaleNavAudit{
 /// <summary>
 /// Non-null overrides replace the baked graphs. A missing navigation, geometry, plan or graph adds
 /// one error and returns early.
 /// </summary>
 public static FullscaleNavAuditResult Validate(OathfallNavigationResult nav,Transform root,FullscaleNavPlan plan,NodeGraph groundOverride=null,NodeGraph airOverride=null){
  var r=new FullscaleNavAuditResult();if(nav==null||!root||plan==null||plan.entries==null||plan.entries.Length==0){r.errors.Add("Missing navigation/owned geometry/plan");return r;}
  var ground=groundOverride?groundOverride:nav.groundGraph;var air=airOverride?airOverride:nav.airGraph;if(!ground||!air){r.errors.Add("Missing baked graph");return r;}
  int groundLinks=CountLinks(ground),airLinks=CountLinks(air);r.reports.Add("ground="+ground.GetNodeCount()+" air="+air.GetNodeCount()+" groundLinks="+groundLinks+" airLinks="+airLinks);
  // The same minimums as an import: 32 ground nodes, 8 air nodes and links on both graphs.
  if(ground.GetNodeCount()<32||air.GetNodeCount()<8||groundLinks==0||airLinks==0)r.errors.Add("Empty/underpopulated graph inventory");
  foreach(var hull in new[]{HullClassification.Human,HullClassification.Golem}){AuditHull(ground,hull,plan,r);AuditClearance(ground,hull,plan,root,false,r);AuditClearance(air,hull,plan,root,true,r);}
  AuditAir(air,r);
  // Entries need flat owned support (about 11.5 degrees at most) under both hulls.
  foreach(var entry in plan.entries)foreach(var hull in new[]{HullClassification.Human,HullClassification.Golem}){RaycastHit hit;
   if(!FullscaleNavAdapter.Support(plan,root,entry+Vector3.up*.75f,2f,out hit)||Vector3.Dot(hit.normal,Vector3.up)<.98f||!FullscaleNavAdapter.SupportedHull(plan,root,hit.point,hull))r.errors.Add("Entry unsupported/obstructed "+hull+" "+entry);}
  var sites=ground.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human,NodeFlags.TeleporterOK,0);r.reports.Add("teleporterSites="+sites.Count);
  if(sites.Count==0)r.errors.Add("No active TeleporterOK site");
  // Ground nodes sit 0.1 above their foot.
  foreach(var s in sites)if(!ground.GetNodePosition(s,out var p)||!FullscaleNavAdapter.TeleporterSite(plan,root,p-Vector3.up*.1f))r.errors.Add("Unsafe TeleporterOK footprint node="+s.nodeIndex);
  if(!FullscaleNavAdapter.TeleporterSite(plan,root,plan.teleporter))r.errors.Add("Intended teleporter court lacks flat8m support/clearance");
  return r;}
 /// <summary>
 /// A link seen from more than one node is counted once.
 /// </summary>
 static int CountLinks(NodeGraph graph){var set=new HashSet<int>();for(int i=0;i<graph.GetNodeCount();i++)foreach(var l in graph.GetActiveNodeLinks(new NodeGraph.NodeIndex{nodeIndex=i}))set.Add(l.linkIndex);return set.Count;}
 static HashSet<int> Reach(int start,Dictionary<int,List<int>> edges){var seen=new HashSet<int>();var q=new Queue<int>();if(!edges.ContainsKey(start))return seen;seen.Add(start);q.Enqueue(start);while(q.Count>0)foreach(var n in edges[q.Dequeue()])if(seen.Add(n))q.Enqueue(n);return seen;}
 /// <summary>
 /// Walking links only (jump links are skipped): the hull's nodes form one component, and every
 /// entry and every target that requires the hull has a node within 4 that the first entry reaches
 /// and that reaches it back.
 /// </summary>
 static void AuditHull(NodeGraph graph,HullClassification hull,FullscaleNavPlan plan,FullscaleNavAuditResult result){
  HullMask mask=(HullMask)(1<<(int)hull);var nodes=graph.GetActiveNodesForHullMask(mask);var forward=new Dictionary<int,List<int>>();var reverse=new Dictionary<int,List<int>>();var undirected=new Dictionary<int,List<int>>();
  foreach(var n in nodes){forward[n.nodeIndex]=new List<int>();reverse[n.nodeIndex]=new List<int>();undirected[n.nodeIndex]=new List<int>();}
  int links=0;
  foreach(var n in nodes)foreach(var l in graph.GetActiveNodeLinks(n)){if(!graph.IsLinkSuitableForHull(l,hull)||graph.GetLinkNeedsJump(l,mask))continue;
   int a=graph.GetLinkStartNode(l).nodeIndex,b=graph.GetLinkEndNode(l).nodeIndex;if(!forward.ContainsKey(a)||!forward.ContainsKey(b))continue;
   forward[a].Add(b);reverse[b].Add(a);undirected[a].Add(b);undirected[b].Add(a);links++;}
  var seen=new HashSet<int>();int components=0;foreach(var n in nodes)if(!seen.Contains(n.nodeIndex)){components++;seen.UnionWith(Reach(n.nodeIndex,undirected));}
  int start=graph.FindClosestNode(plan.entries[0],hull,4f).nodeIndex;var from=Reach(start,forward);var to=Reach(start,reverse);
  var points=new List<KeyValuePair<string,Vector3>>();for(int i=0;i<plan.entries.Length;i++)points.Add(new KeyValuePair<string,Vector3>("entry"+i,plan.entries[i]));
  foreach(var target in plan.targets)if((target.requiredHulls&mask)!=0)points.Add(new KeyValuePair<string,Vector3>(target.id,target.point));
  foreach(var point in points){var n=graph.FindClosestNode(point.Value,hull,4f);if(n.nodeIndex<0||!graph.GetNodePosition(n,out var p)||Vector3.Distance(p,point.Value)>4f||!from.Contains(n.nodeIndex)||!to.Contains(n.nodeIndex))result.errors.Add(hull+" lacks no-jump bidirectional route entry<->"+point.Key);}
  if(nodes.Count==0||links==0||components!=1)result.errors.Add(hull+" no-jump ground components="+components+" activeNodes="+nodes.Count+" links="+links);
  result.reports.Add(hull+":nodes="+nodes.Count+",walkLinks="+links+",weakComponents="+components+",fromEntry="+from.Count+",toEntry="+to.Count);}
 /// <summary>
 /// A ground node open to a hull needs that hull's support and clearance at its foot; an air node
 /// needs the clearance at its own position.
 /// </summary>
 static void AuditClearance(NodeGraph graph,HullClassification hull,FullscaleNavPlan plan,Transform root,bool airborne,FullscaleNavAuditResult result){
  foreach(var n in graph.GetActiveNodesForHullMask((HullMask)(1<<(int)hull))){if(!graph.GetNodePosition(n,out var p))continue;
   bool clear=airborne?FullscaleNavAdapter.CapsuleClearance(p,hull,root):FullscaleNavAdapter.SupportedHull(plan,root,p-Vector3.up*.1f,hull);
   if(!clear)result.errors.Add("Owned-solid capsule/support obstruction "+(airborne?"air":"ground")+" "+hull+" node="+n.nodeIndex+" nodePosition="+p.ToString("F5"));}}
 /// <summary>
 /// The air graph is checked for the Human hull only, with links in both directions and jump links
 /// kept: one component and no isolated node.
 /// </summary>
 static void AuditAir(NodeGraph graph,FullscaleNavAuditResult result){
  var nodes=graph.GetActiveNodesForHullMask(HullMask.Human);var edges=new Dictionary<int,List<int>>();foreach(var n in nodes)edges[n.nodeIndex]=new List<int>();
  foreach(var n in nodes)foreach(var l in graph.GetActiveNodeLinks(n))if(graph.IsLinkSuitableForHull(l,HullClassification.Human)){int a=graph.GetLinkStartNode(l).nodeIndex,b=graph.GetLinkEndNode(l).nodeIndex;if(edges.ContainsKey(a)&&edges.ContainsKey(b)){edges[a].Add(b);edges[b].Add(a);}}
  var seen=new HashSet<int>();int comps=0,isolated=0;foreach(var n in nodes){if(edges[n.nodeIndex].Count==0)isolated++;if(!seen.Contains(n.nodeIndex)){comps++;seen.UnionWith(Reach(n.nodeIndex,edges));}}
  result.reports.Add("AirHuman:nodes="+nodes.Count+",weakComponents="+comps+",isolated="+isolated);
  if(comps!=1||isolated>0)result.errors.Add("Air graph fragmented components="+comps+" isolated="+isolated);}
}
}
