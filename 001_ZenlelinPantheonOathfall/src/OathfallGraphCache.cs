/*
 * Saves and restores a pair of ground and air navigation graphs as one binary file. Capture
 * snapshots a baked graph and its authoring nodes into a Data record, and Validate checks every
 * bound and cross-reference. WriteData and ReadData serialize that record in one fixed field
 * order. Export first audits that capture, rebuild and recapture give identical bytes, then writes
 * the header, SHA-256 digest and payload through a temporary file. Import checks size, magic,
 * version, digest and identity before rebuilding empty target graphs through Apply, which
 * recaptures and compares again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall {
public static class OathfallGraphCache {
 static readonly byte[] Magic=Encoding.ASCII.GetBytes("OATHNAV1");
 /// <summary>
 /// MaxBytes is 128 × 1048576 = 134,217,728 bytes; the payload, not the 48-byte header, is held to
 /// it.
 /// </summary>
 const int Version=1,MaxBytes=128*1048576,MaxNodes=8192,MaxLinks=1000000;
 /// <summary>
 /// No byte-order mark is emitted, and the encoder throws on invalid bytes, so malformed gate names
 /// or identities fail instead of being replaced.
 /// </summary>
 static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
 static readonly BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic;
 /// <summary>
 /// Snapshot of one graph. mapForbidden holds the authoring nodes' hull masks, kept apart from the
 /// baked nodes' own forbiddenHulls.
 /// </summary>
 sealed class Data{
  internal Vector3 cell;internal NodeGraph.Node[] nodes;internal NodeGraph.Link[] links;
  internal string[] gates;internal bool[] open;internal float[] penalties;internal int[] mapForbidden;
 }
 /// <summary>
 /// Reads a private NodeGraph field by name and throws if it is missing or its type differs, so a
 /// changed game layout fails loudly.
 /// </summary>
 static T ReadField<T>(NodeGraph graph,string name){var field=typeof(NodeGraph).GetField(name,Flags);
  if(field==null||field.FieldType!=typeof(T))throw new InvalidDataException("Installed graph contract changed: "+name);
  return (T)field.GetValue(graph);}
 /// <summary>
 /// The gate-state and penalty arrays are cloned. The node and link arrays are the graph's own
 /// references, so the snapshot must not be mutated.
 /// </summary>
 static Data Capture(NodeGraph graph,MapNodeGroup group){if(!graph)throw new InvalidDataException("Missing native graph");
  var d=new Data{cell=graph.cellSize,nodes=ReadField<NodeGraph.Node[]>(graph,"nodes"),links=ReadField<NodeGraph.Link[]>(graph,"links"),
	   gates=ReadField<List<string>>(graph,"gateNames").ToArray(),open=(bool[])ReadField<bool[]>(graph,"openGates").Clone(),
   penalties=(float[])graph.traversalPenaltyArray.Clone()};
  var authored=group.GetComponentsInChildren<MapNode>(true);Require(authored.Length==d.nodes.Length,"authoring node count");
  d.mapForbidden=new int[authored.Length];
	    // Authored node i must sit at exactly the baked node i position, which ties each hull mask
	    // to the right baked node.
	    for(int i=0;i<authored.Length;i++){Require(authored[i].transform.position.Equals(d.nodes[i].position),"authoring node order");d.mapForbidden[i]=(int)authored[i].forbiddenHulls;}
  Validate(d);return d;}
 static void Require(bool ok,string message){if(!ok)throw new InvalidDataException("Oathfall graph cache: "+message);}
 static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);}
 static void VectorValid(Vector3 v){Require(Finite(v.x)&&Finite(v.y)&&Finite(v.z),"nonfinite vector");}
 static void Validate(Data d){Require(d.nodes!=null&&d.nodes.Length>0&&d.nodes.Length<=MaxNodes,"node bound");
  Require(d.links!=null&&d.links.Length<=MaxLinks,"link bound");VectorValid(d.cell);Require(d.cell.x>0&&d.cell.y>0&&d.cell.z>0,"cell size");
	  // Gate entry 0 must be the empty string. Names must be unique and at most 1024 UTF-8 bytes,
	  // with at most 256 entries, since node and link gate indices are bytes.
	  Require(d.gates!=null&&d.gates.Length>=1&&d.gates.Length<=256&&d.gates[0]=="","gate table");var names=new HashSet<string>();
	  foreach(var gate in d.gates){Require(gate!=null&&Utf8.GetByteCount(gate)<=1024&&names.Add(gate),"duplicate/oversized gate");}
   // The open-state array always has 256 slots. Slot 0 must be closed, and every slot past the
   // registered gates must also be closed.
   Require(d.open!=null&&d.open.Length==256&&!d.open[0],"gate zero state/array");
	  for(int i=d.gates.Length;i<256;i++)Require(!d.open[i],"unregistered open gate");
  // Penalties are either absent or exactly one per node.
  Require(d.penalties!=null&&(d.penalties.Length==0||d.penalties.Length==d.nodes.Length),"penalty array length");
	  foreach(var penalty in d.penalties)Require(Finite(penalty),"nonfinite penalty");
   Require(d.mapForbidden!=null&&d.mapForbidden.Length==d.nodes.Length,"authoring hull masks");
  // Links must be stored in contiguous per-node blocks in node order. For sizes 2, 0 and 3, the
  // start indices must be 0, 2 and 2, and the total must equal 5 links.
  int next=0;for(int n=0;n<d.nodes.Length;n++){var node=d.nodes[n];VectorValid(node.position);
	   Require(node.gateIndex<d.gates.Length&&node.linkListIndex.index==next&&node.linkListIndex.size<=1000000U,"node gate/link range");
	   Require(next+(long)node.linkListIndex.size<=d.links.Length,"link list overflow");Require(node.lineOfSightMask!=null&&node.lineOfSightMask.length==d.nodes.Length,"exact LOS row length");
   // Apply does not carry per-node traversalPenalty or link maxSlope into the rebuilt nodes, so
   // nonzero values are rejected rather than lost.
   Require(node.traversalPenalty==0,"unsupported nonzero per-node traversalPenalty");
   // Every link in node n's block must start at n and point to an existing node.
   for(long j=0;j<node.linkListIndex.size;j++){var link=d.links[next+j];Require(link.nodeIndexA.nodeIndex==n&&link.nodeIndexB.nodeIndex>=0&&link.nodeIndexB.nodeIndex<d.nodes.Length,"directed endpoint range/order");
	   Require(Finite(link.distanceScore)&&link.distanceScore>=0&&Finite(link.minJumpHeight)&&link.minJumpHeight>=0,"nonfinite/negative link cost");
	   Require(link.maxSlope==0,"unsupported nonzero maxSlope");Require(link.gateIndex<d.gates.Length,"link gate range");}
	  next+=(int)node.linkListIndex.size;}
	  Require(next==d.links.Length,"orphan links");}
 /// <summary>
 /// Strings are written as an Int32 byte count followed by UTF-8 bytes; null throws instead of
 /// being written as empty.
 /// </summary>
 static void WriteString(BinaryWriter w,string text,int max){var b=Utf8.GetBytes(text??throw new InvalidDataException("Null identity/string"));Require(b.Length<=max,"string bound");w.Write(b.Length);w.Write(b);}
 /// <summary>
 /// The length is bounded before any bytes are read, so a corrupt count cannot trigger a huge
 /// allocation.
 /// </summary>
 static string ReadString(BinaryReader r,int max){int n=r.ReadInt32();Require(n>=0&&n<=max,"string length");return Utf8.GetString(Exact(r,n));}
 static byte[] Exact(BinaryReader r,int n){var b=r.ReadBytes(n);Require(b.Length==n,"truncated record");return b;}
 static void Vec(BinaryWriter w,Vector3 v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
 static Vector3 Vec(BinaryReader r){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
 /// <summary>
 /// Validating before writing means only checked data is encoded. The field order here must match
 /// ReadData exactly.
 /// </summary>
 static void WriteData(BinaryWriter w,Data d){Validate(d);Vec(w,d.cell);w.Write(d.gates.Length);foreach(var gate in d.gates)WriteString(w,gate,1024);
  // Each gate state is written as one byte, and ReadData rejects any value other than 0 or 1.
  foreach(var open in d.open)w.Write(open);w.Write(d.penalties.Length);foreach(var x in d.penalties)w.Write(x);
	  w.Write(d.nodes.Length);w.Write(d.links.Length);
	  for(int i=0;i<d.nodes.Length;i++){var n=d.nodes[i];w.Write(d.mapForbidden[i]);Vec(w,n.position);w.Write(n.linkListIndex.index);w.Write(n.linkListIndex.size);w.Write((int)n.forbiddenHulls);w.Write((int)n.flags);w.Write(n.gateIndex);w.Write(n.traversalPenalty);
	   // Each line-of-sight row is packed low bit first into (nodes+7)/8 bytes. With 10 nodes that
	   // is 2 bytes, and bits 2 to 7 of the second byte stay zero.
	   int bytes=(d.nodes.Length+7)/8;
	   for(int b=0;b<bytes;b++){byte value=0;for(int bit=0;bit<8;bit++){int j=b*8+bit;if(j<d.nodes.Length&&n.lineOfSightMask[j])value|=(byte)(1<<bit);}w.Write(value);}}
	  foreach(var l in d.links){w.Write(l.nodeIndexA.nodeIndex);w.Write(l.nodeIndexB.nodeIndex);w.Write(l.distanceScore);w.Write(l.maxSlope);w.Write(l.minJumpHeight);
	   w.Write(l.hullMask);w.Write(l.jumpHullMask);w.Write(l.gateIndex);}}
 /// <summary>
 /// Reads in the same order as WriteData, checking every count before allocating, then runs the
 /// full Validate on the result.
 /// </summary>
 static Data ReadData(BinaryReader r){var d=new Data{cell=Vec(r)};int gates=r.ReadInt32();Require(gates>=1&&gates<=256,"gate count");d.gates=new string[gates];
	  for(int i=0;i<gates;i++)d.gates[i]=ReadString(r,1024);d.open=new bool[256];for(int i=0;i<256;i++){byte b=r.ReadByte();Require(b<=1,"invalid gate boolean");d.open[i]=b!=0;}
  int penalties=r.ReadInt32();Require(penalties>=0&&penalties<=MaxNodes,"penalty count");d.penalties=new float[penalties];
	  for(int i=0;i<penalties;i++)d.penalties[i]=r.ReadSingle();int nodes=r.ReadInt32(),links=r.ReadInt32();
	  Require(nodes>0&&nodes<=MaxNodes&&links>=0&&links<=MaxLinks,"inventory bounds");
	  // Each node takes 37 fixed bytes plus its sight row, and each link takes 29. For example, 10
	  // nodes and 20 links need at least 10×(37+2)+20×29 = 970 remaining bytes, or the read is
	  // refused as truncated.
	  Require((long)nodes*(37+(nodes+7L)/8)+(long)links*29<=r.BaseStream.Length-r.BaseStream.Position,"truncated graph arrays");d.nodes=new NodeGraph.Node[nodes];
	  d.links=new NodeGraph.Link[links];d.mapForbidden=new int[nodes];
  for(int i=0;i<nodes;i++){
	   d.mapForbidden[i]=r.ReadInt32();
	   var n=new NodeGraph.Node{position=Vec(r)};n.linkListIndex=new NodeGraph.LinkListIndex{index=r.ReadInt32(),size=r.ReadUInt32()};
	   n.forbiddenHulls=(HullMask)r.ReadInt32();n.flags=(NodeFlags)r.ReadInt32();n.gateIndex=r.ReadByte();n.traversalPenalty=r.ReadSingle();
	   n.lineOfSightMask=new SerializableBitArray(nodes);int bytes=(nodes+7)/8;
	   // Padding bits beyond the last node must be zero, so each graph has exactly one accepted
	   // encoding.
	   for(int b=0;b<bytes;b++){byte value=r.ReadByte();for(int bit=0;bit<8;bit++){int j=b*8+bit;bool set=(value&(1<<bit))!=0;if(j<nodes)n.lineOfSightMask[j]=set;else Require(!set,"noncanonical LOS padding");}}
	   d.nodes[i]=n;}
  for(int i=0;i<links;i++)d.links[i]=new NodeGraph.Link{nodeIndexA=new NodeGraph.NodeIndex(r.ReadInt32()),nodeIndexB=new NodeGraph.NodeIndex(r.ReadInt32()),
   distanceScore=r.ReadSingle(),maxSlope=r.ReadSingle(),minJumpHeight=r.ReadSingle(),hullMask=r.ReadInt32(),jumpHullMask=r.ReadInt32(),gateIndex=r.ReadByte()};
	  Validate(d);return d;}
 /// <summary>
 /// The payload is the identity string followed by the ground record and then the air record; an
 /// empty identity is refused.
 /// </summary>
 static byte[] Encode(string identity,Data ground,Data air){Require(!string.IsNullOrEmpty(identity),"empty identity");
  using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Utf8,true)){WriteString(w,identity,4096);WriteData(w,ground);WriteData(w,air);w.Flush();Require(m.Length<=MaxBytes,"payload bound");return m.ToArray();}}}
 static byte[] Hash(byte[] bytes){using(var h=SHA256.Create())return h.ComputeHash(bytes);}
 static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Compares lengths, then ORs together the XOR of every byte pair, so it scans the whole array
 /// rather than stopping at the first difference.
 /// </summary>
 static bool Equal(byte[] a,byte[] b){if(a.Length!=b.Length)return false;int diff=0;for(int i=0;i<a.Length;i++)diff|=a[i]^b[i];return diff==0;}
	 /// <summary>
	 /// Rebuilds a graph from a snapshot by creating authoring MapNodes, linking them, and handing
	 /// them to the native SetNodes. It then restores gate states and penalties and recaptures the
	 /// result, so any change made by SetNodes is caught.
	 /// </summary>
	 static void Apply(Data d,MapNodeGroup group,NodeGraph graph){
		  // Importing into a graph or group that already has nodes would mix two node sets, so
		  // both must be empty.
		  Require(group&&graph&&graph.GetNodeCount()==0&&group.GetComponentsInChildren<MapNode>(true).Length==0,"import requires empty owned graph/group");
			  var result=new List<MapNode>(d.nodes.Length);var sight=new List<SerializableBitArray>(d.nodes.Length);
		  for(int i=0;i<d.nodes.Length;i++){
			   var n=d.nodes[i];var node=group.AddNode(n.position).GetComponent<MapNode>();
			   node.flags=n.flags;node.forbiddenHulls=(HullMask)d.mapForbidden[i];node.gateName=d.gates[n.gateIndex];result.Add(node);sight.Add(n.lineOfSightMask);
		  }
		  // Links are added in a second pass because a link's nodeB is looked up among nodes that
		  // must all already exist.
		  for(int i=0;i<d.nodes.Length;i++){var n=d.nodes[i];for(long j=0;j<n.linkListIndex.size;j++){var l=d.links[n.linkListIndex.index+j];
		   result[i].links.Add(new MapNode.Link{nodeB=result[l.nodeIndexB.nodeIndex],distanceScore=l.distanceScore,minJumpHeight=l.minJumpHeight,hullMask=l.hullMask,jumpHullMask=l.jumpHullMask,gateName=d.gates[l.gateIndex]});}}
		  graph.cellSize=d.cell;graph.SetNodes(new System.Collections.ObjectModel.ReadOnlyCollection<MapNode>(result),new System.Collections.ObjectModel.ReadOnlyCollection<SerializableBitArray>(sight));
		  // Gate 0 is skipped because it is the unnamed slot that is always closed; penalties are
		  // cloned so the graph does not share the snapshot's array.
		  for(int i=1;i<d.gates.Length;i++)graph.SetGateState(d.gates[i],d.open[i]);graph.traversalPenaltyArray=(float[])d.penalties.Clone();
	   // The bytes of the input snapshot and of the recaptured graph must be identical, otherwise
	   // the import throws.
	   var imported=Capture(graph,group);Require(Equal(GraphBytes(d),GraphBytes(imported)),"native SetNodes exact roundtrip mismatch");}
 static byte[] GraphBytes(Data d){using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Utf8,true)){WriteData(w,d);w.Flush();return m.ToArray();}}}
 /// <summary>
 /// Returns true on success; every failed check throws instead of returning false.
 /// </summary>
 public static bool Import(string path,string identity,OathfallNavigationResult target){
  Require(target!=null&&target.root&&target.groundGroup&&target.airGroup&&target.groundGraph&&target.airGraph,"owned import target");
  byte[] payload,digest;Data ground,air;using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var r=new BinaryReader(f,Utf8,true)){
	   // The 48 header bytes are the 8-byte magic, the Int32 version, the Int32 payload length and
	   // the 32-byte digest.
	   Require(f.Length>=48&&f.Length<=MaxBytes+48L,"file size");Require(Equal(Exact(r,8),Magic),"magic");Require(r.ReadInt32()==Version,"version");
   // The declared length must match the actual file size, so extra or missing bytes are rejected
   // before anything is parsed.
   int n=r.ReadInt32();Require(n>0&&n<=MaxBytes&&n==f.Length-48,"payload size");digest=Exact(r,32);payload=Exact(r,n);}
  // The digest is checked before decoding, so the parser only sees bytes that match the stored
  // hash.
  Require(Equal(Hash(payload),digest),"SHA256 mismatch");
	  using(var m=new MemoryStream(payload,false)){
	   using(var r=new BinaryReader(m,Utf8,true)){
	    // The stored identity must equal the caller's, so a cache built for other inputs is
	    // rejected.
	    Require(ReadString(r,4096)==identity,"geometry/policy/game identity mismatch");
	    ground=ReadData(r);air=ReadData(r);Require(m.Position==m.Length,"trailing payload");
		  }
			  }
		  // Ground is applied before air; a failure in the air graph leaves the ground import
		  // already in place.
		  Apply(ground,target.groundGroup,target.groundGraph);Apply(air,target.airGroup,target.airGraph);
		  target.groundCount=ground.nodes.Length;target.airCount=air.nodes.Length;
		  Debug.Log("OATHFALL CACHE import exact=True sha256="+Hex(digest)+" ground="+target.groundCount+" air="+target.airCount);return true;}
 public static string Export(string path,string identity,OathfallNavigationResult nativeBaked){
  // The audit runs first, so a bake that would not reproduce exactly throws before any file is
  // touched.
  AuditRoundTrip(nativeBaked);
  var ground=Capture(nativeBaked.groundGraph,nativeBaked.groundGroup);
  var air=Capture(nativeBaked.airGraph,nativeBaked.airGroup);
  // The temporary name includes the process id. CreateNew makes the write fail if that file
  // already exists, instead of overwriting it.
  var payload=Encode(identity,ground,air);var digest=Hash(payload);var full=Path.GetFullPath(path);var temp=full+"."+System.Diagnostics.Process.GetCurrentProcess().Id+".tmp";
	  try{
	   using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
	    // Flush(true) asks for the bytes to be flushed to disk before the file is swapped in.
	    using(var w=new BinaryWriter(f,Utf8,true)){w.Write(Magic);w.Write(Version);w.Write(payload.Length);w.Write(digest);w.Write(payload);w.Flush();f.Flush(true);}
	   }
   // An existing cache is replaced without a backup; otherwise the temporary file is moved into
   // place. Either way, readers see the old file or the complete new one.
   if(File.Exists(full))File.Replace(temp,full,null);else File.Move(temp,full);
	  }finally{if(File.Exists(temp))File.Delete(temp);}
	  Debug.Log("OATHFALL CACHE export exactRoundTrip=True sha256="+Hex(digest)+" bytes="+payload.Length);return Hex(digest);}
 /// <summary>
 /// Rebuilds both captured graphs into fresh, throwaway groups and graphs, then recaptures them.
 /// Both sides are encoded under one fixed identity and must match byte for byte. Returns the hex
 /// SHA-256 of the encoding.
 /// </summary>
 public static string AuditRoundTrip(OathfallNavigationResult nativeBaked){
	  Require(nativeBaked!=null,"missing bake result");
	  var ground=Capture(nativeBaked.groundGraph,nativeBaked.groundGroup);var air=Capture(nativeBaked.airGraph,nativeBaked.airGroup);
	  var probe=new GameObject("OathfallCacheRoundTripAudit");probe.SetActive(false);
	  NodeGraph auditGround=null,auditAir=null;
	  try{
		   var groundGroup=new GameObject("Ground");groundGroup.transform.SetParent(probe.transform,false);var groundAuthoring=groundGroup.AddComponent<MapNodeGroup>();groundAuthoring.graphType=MapNodeGroup.GraphType.Ground;
		   var airGroup=new GameObject("Air");airGroup.transform.SetParent(probe.transform,false);var airAuthoring=airGroup.AddComponent<MapNodeGroup>();airAuthoring.graphType=MapNodeGroup.GraphType.Air;
		   auditGround=ScriptableObject.CreateInstance<NodeGraph>();auditAir=ScriptableObject.CreateInstance<NodeGraph>();
		   groundAuthoring.nodeGraph=auditGround;airAuthoring.nodeGraph=auditAir;
		   Apply(ground,groundAuthoring,auditGround);Apply(air,airAuthoring,auditAir);
		   var authoredBytes=Encode("roundtrip-audit-v1",ground,air);
		   var nativeBytes=Encode("roundtrip-audit-v1",Capture(auditGround,groundAuthoring),Capture(auditAir,airAuthoring));
	   Require(Equal(authoredBytes,nativeBytes),"two-graph audit mismatch");return Hex(Hash(authoredBytes));
		  }finally{UnityEngine.Object.DestroyImmediate(probe);if(auditGround)UnityEngine.Object.DestroyImmediate(auditGround);if(auditAir)UnityEngine.Object.DestroyImmediate(auditAir);}}
}}
