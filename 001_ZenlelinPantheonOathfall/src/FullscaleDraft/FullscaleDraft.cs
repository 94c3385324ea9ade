/*
 * Turns a binary draft mesh stream into a hierarchy of rendered, collidable parts inside a given
 * loaded scene. Build checks its inputs, then Read parses and bounds-checks the whole stream into
 * chunks before any GameObject exists. Each chunk then becomes a child of one root with a mesh,
 * renderer and collider. Every mesh and material the builder creates is registered on an
 * OathfallDraftLifetime on that root, so destroying the root frees them, and a failure partway
 * through destroys the root and rethrows. DraftZone, DraftRoute and DraftPad are plain data
 * holders that the builder does not use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall.FullscaleDraft {
public static class OathfallDraftGeometry {
 public static GameObject Build(Scene scene, Material sourceMaterial, Stream payload){
  if(!scene.IsValid()||!scene.isLoaded) throw new ArgumentException("Loaded owned scene required");
  if(payload==null||!payload.CanRead) throw new ArgumentException("Readable packaged draft mesh stream required");
  if(sourceMaterial==null) throw new ArgumentNullException("sourceMaterial");
  // Parsing fully before creating the root means a malformed stream throws without leaving any
  // object behind.
  List<Chunk> chunks=Read(payload);
  GameObject root=new GameObject("OathfallFullscaleDraft-r3");
  // The lifetime component is attached first so every later mesh and material is tracked,
  // including those made before an exception reaches the catch.
  SceneManager.MoveGameObjectToScene(root,scene); var life=root.AddComponent<OathfallDraftLifetime>();
  try{
   // Palettes 0 to 2 index these clones of the source material; emission is forced to black.
   Material[] materials=new Material[3]; Color[] colors={new Color(.66f,.67f,.61f,1),new Color(.12f,.36f,.43f,1),new Color(.88f,.47f,.13f,1)};
   for(int i=0;i<materials.Length;i++){var m=new Material(sourceMaterial); m.name="Oathfall-r3-original-"+i; life.materials.Add(m); materials[i]=m;
    if(m.HasProperty("_Color"))m.SetColor("_Color",colors[i]); if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",Color.black);}
   foreach(Chunk item in chunks){var mesh=new Mesh(); mesh.name=item.name; life.meshes.Add(mesh); mesh.vertices=item.vertices; mesh.triangles=item.indices;
    // Palette 3 splits triangles into two submeshes by each vertex index modulo 8. A triangle goes
    // to the hull only if all three remainders are 0 to 3 or 7, so (8,9,15) gives 0,1,7 and is
    // hull, while (4,5,6) is accent.
    if(item.palette==3){
     var hull=new List<int>(); var accent=new List<int>();
     for(int t=0;t<item.indices.Length;t+=3){int a=item.indices[t],b=item.indices[t+1],c=item.indices[t+2]; int la=a%8,lb=b%8,lc=c%8;
      bool local=(la<=3||la==7)&&(lb<=3||lb==7)&&(lc<=3||lc==7); var target=local?hull:accent; target.Add(a); target.Add(b); target.Add(c);}
     mesh.subMeshCount=2; mesh.SetTriangles(hull,0); mesh.SetTriangles(accent,1);}
    // Normals and bounds are recalculated only after the triangles and submeshes are final.
    mesh.RecalculateNormals(); mesh.RecalculateBounds();
    var part=new GameObject(item.name); part.layer=LayerIndex.world.intVal; part.transform.SetParent(root.transform,false);
    part.AddComponent<MeshFilter>().sharedMesh=mesh; var renderer=part.AddComponent<MeshRenderer>();
	// For palette 3, the material order matches the submesh order: hull uses material 0 and accent
	// uses material 1. Read caps palette at 3, so the direct index here stays within 0 to 2.
	if(item.palette==3){renderer.sharedMaterials=new Material[]{materials[0],materials[1]};} else {renderer.sharedMaterial=materials[item.palette];} part.AddComponent<MeshCollider>().sharedMesh=mesh;
	if(item.walkable){part.AddComponent<OathfallDraftWalkableSurface>();}}
   // Syncing transforms makes the new colliders visible to physics queries right away.
   Physics.SyncTransforms(); return root;}
  catch{UnityEngine.Object.Destroy(root); throw;}
 }
 sealed class Chunk { internal string name; internal int palette; internal bool walkable; internal Vector3[] vertices; internal int[] indices; }
 static List<Chunk> Read(Stream stream){
  // The final true leaves the stream open, so the caller still owns and disposes it.
  var reader=new BinaryReader(stream,Encoding.UTF8,true); byte[] magic=reader.ReadBytes(8);
  if(Encoding.ASCII.GetString(magic)!="OATHR3\0\0")throw new InvalidDataException("Wrong Oathfall draft mesh magic");
  uint count=reader.ReadUInt32(); if(count==0||count>128)throw new InvalidDataException("Draft chunk budget");
  var chunks=new List<Chunk>(); long totalVertices=0,totalIndices=0;
  for(uint c=0;c<count;c++){
   uint nameLength=reader.ReadUInt32(); if(nameLength==0||nameLength>128)throw new InvalidDataException("Draft name length"); byte[] nameBytes=reader.ReadBytes((int)nameLength); if(nameBytes.Length!=nameLength)throw new EndOfStreamException(); string name=Encoding.UTF8.GetString(nameBytes);
   // The running totals are longs, so adding uint counts cannot overflow before the budget check
   // on the next line.
   uint palette=reader.ReadUInt32(), walkable=reader.ReadUInt32(), vertexCount=reader.ReadUInt32(), indexCount=reader.ReadUInt32(); totalVertices+=vertexCount; totalIndices+=indexCount;
   // The index count must be a multiple of 3, so the palette 3 loop can always step by whole
   // triangles.
   if(palette>3||walkable>1||vertexCount<3||vertexCount>60000||indexCount<3||indexCount>360000||indexCount%3!=0||totalVertices>1000000||totalIndices>3000000)throw new InvalidDataException("Draft mesh allocation budget");
   Vector3[] vertices=new Vector3[(int)vertexCount]; for(int v=0;v<vertices.Length;v++){float x=reader.ReadSingle(),y=reader.ReadSingle(),z=reader.ReadSingle(); if(!Finite(x)||!Finite(y)||!Finite(z)||Mathf.Abs(x)>300||y<-100||y>160||Mathf.Abs(z)>320)throw new InvalidDataException("Draft finite vertex/world bounds"); vertices[v]=new Vector3(x,y,z);}
   // Each index is checked against its own chunk's vertex count, not the running total.
   int[] indices=new int[(int)indexCount]; for(int i=0;i<indices.Length;i++){int index=reader.ReadInt32(); if(index<0||index>=vertices.Length)throw new InvalidDataException("Draft mesh index"); indices[i]=index;}
   chunks.Add(new Chunk{name=name,palette=(int)palette,walkable=walkable!=0,vertices=vertices,indices=indices});}
  // The stream must end exactly after the last chunk; ReadByte returns -1 only at end of stream.
  if(reader.BaseStream.ReadByte()!=-1)throw new InvalidDataException("Unexpected trailing draft bytes"); return chunks;
 }
 static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
}
/// <summary>
/// OnDestroy frees only the meshes and materials registered by Build, skipping any that were
/// already destroyed.
/// </summary>
sealed class OathfallDraftLifetime : MonoBehaviour { internal readonly List<Mesh> meshes=new List<Mesh>(); internal readonly List<Material> materials=new List<Material>(); void OnDestroy(){foreach(var mesh in meshes)if(mesh)Destroy(mesh); foreach(var material in materials)if(material)Destroy(material); meshes.Clear(); materials.Clear();}}
/// <summary>
/// This empty marker is added only to chunks flagged walkable.
/// </summary>
public sealed class OathfallDraftWalkableSurface : MonoBehaviour { }
public sealed class DraftZone { public string id; public Vector3 center; public Vector3 navigationAnchor; public Vector2 radius; public float depth; public DraftZone(string i,Vector3 c,Vector3 a,Vector2 r,float d){id=i;center=c;navigationAnchor=a;radius=r;depth=d;}}
public sealed class DraftRoute { public string id; public Vector3[] points; public float width,clearance,maxGrade; public DraftRoute(string i,Vector3[] p,float w,float c,float g){id=i;points=p;width=w;clearance=c;maxGrade=g;}}
public sealed class DraftPad { public string id; public Vector3 origin,destination,approach; public float flightTime; public DraftPad(string i,Vector3 o,Vector3 d,Vector3 a,float t){id=i;origin=o;destination=d;approach=a;flightTime=t;}}
}
