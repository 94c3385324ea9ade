/*
 * Gives the last twelve triangles of the petrified-root cathedral a planar-mapped stone material
 * borrowed from the RootStoneA albedo owner, leaving the collider on the untouched original mesh.
 * Create checks that the source mesh has the expected shape and takes a snapshot of the renderer,
 * mesh and borrowed-material state. It then assigns a copied render mesh split into two submeshes
 * and a cloned stone material. AuditCurrent compares the live state against those snapshots and
 * sets Verified only if every check passes. Release restores the original mesh and materials and
 * destroys the owned copies; it runs when Build fails and in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Zenlelin.Pantheon.Oathfall { internal sealed class OathfallLandmarkStoneSurface:MonoBehaviour {
 /// <summary>
 /// 36 vertices are 12 triangles, which is two per face of a box slab. MetresPerRepeat is how many
 /// world metres one texture repeat spans.
 /// </summary>
 internal bool Verified{get;private set;}const int SlabVertices=36;const float MetresPerRepeat=1.5f;
 /// <summary>
 /// These fields are set once by Create and then serve as the reference for AuditCurrent and the
 /// restore target for Release.
 /// </summary>
 MeshFilter filter;MeshCollider collider;MeshRenderer renderer;Mesh original,collision,renderMesh;Material[] originalMaterials;Material stone;Material borrowedMaterial;Texture borrowedTexture;Vector2 borrowedScale,borrowedOffset;Color borrowedColor;bool sourceEnabled,sourceReceive;ShadowCastingMode sourceShadow;Matrix4x4 world;Vector3[] sourcePositions,sourceNormals;Vector2[] sourceUV;int[] sourceIndices;int firstSlab;
 internal Mesh SourceRender=>original;internal Mesh OwnedRender=>renderMesh;internal Material OwnedMaterial=>stone;internal Texture BorrowedTexture=>borrowedTexture;
 /// <summary>
 /// Returns null and logs instead of throwing. By then Build has already restored the renderer and
 /// removed the component.
 /// </summary>
 internal static OathfallLandmarkStoneSurface TryBuild(GameObject geometry){try{return Build(geometry);}catch(Exception ex){Debug.LogWarning("OATHFALL cathedral stone UNAPPLIED; original slab retained, strict visual validation remains pending/fails: "+ex.ToString());return null;}}
 /// <summary>
 /// Idempotent, so an existing component is returned unaudited. Create's partial changes are undone
 /// by Release before the component is destroyed.
 /// </summary>
 internal static OathfallLandmarkStoneSurface Build(GameObject geometry){if(!geometry)throw new ArgumentNullException("geometry");var existing=geometry.GetComponent<OathfallLandmarkStoneSurface>();if(existing)return existing;var result=geometry.AddComponent<OathfallLandmarkStoneSurface>();try{result.Create(geometry);result.AuditCurrent();return result;}catch{result.Release();UnityEngine.Object.Destroy(result);throw;}}
 void Create(GameObject geometry){var cathedral=geometry.transform.Find("OathfallLivingLandmarks/Petrified-root-cathedral");var albedo=geometry.GetComponent<OathfallRootStoneAlbedo>();if(!cathedral||!albedo||!albedo.Assigned||!albedo.OwnedTexture||!albedo.OwnedMaterial)throw new InvalidOperationException("Cathedral stone requires existing landmark and verified RootStoneA owner");
  // The render mesh and collider must share one mesh with one submesh and one material, so giving
  // the filter a new mesh never affects physics.
  filter=cathedral.GetComponent<MeshFilter>();collider=cathedral.GetComponent<MeshCollider>();renderer=cathedral.GetComponent<MeshRenderer>();if(!filter||!collider||!renderer||!filter.sharedMesh||filter.sharedMesh!=collider.sharedMesh||filter.sharedMesh.subMeshCount!=1||renderer.sharedMaterials.Length!=1)throw new InvalidOperationException("Cathedral original render/collision alias or single atlas contract changed");
  // Every index must equal its position, so each triangle owns its three vertices. Rewriting slab
  // UVs therefore cannot move a vertex shared with any other face.
  original=filter.sharedMesh;collision=collider.sharedMesh;originalMaterials=renderer.sharedMaterials;world=filter.transform.localToWorldMatrix;sourceEnabled=renderer.enabled;sourceReceive=renderer.receiveShadows;sourceShadow=renderer.shadowCastingMode;sourcePositions=original.vertices;sourceNormals=original.normals;sourceUV=original.uv;sourceIndices=original.triangles;if(sourcePositions.Length<SlabVertices||sourceNormals.Length!=sourcePositions.Length||sourceUV.Length!=sourcePositions.Length||sourceIndices.Length!=sourcePositions.Length)throw new InvalidOperationException("Cathedral expanded original streams changed");for(int i=0;i<sourceIndices.Length;i++)if(sourceIndices[i]!=i)throw new InvalidOperationException("Cathedral original winding/index expansion changed");
  // The slab is the final 36 vertices. Each must lie, after undoing a 14° yaw around the slab's
  // bounds centre, at ±0.70, ±0.225 and ±1.1 within 1.5e-4, which describes a 1.4×0.45×2.2 box.
  // Each slab vertex must also carry one fixed u value in the source atlas.
  firstSlab=sourcePositions.Length-SlabVertices;var b=new Bounds(sourcePositions[firstSlab],Vector3.zero);for(int i=firstSlab+1;i<sourcePositions.Length;i++)b.Encapsulate(sourcePositions[i]);var basis=Quaternion.Inverse(Quaternion.Euler(0,14,0));for(int i=firstSlab;i<sourcePositions.Length;i++){var local=basis*(sourcePositions[i]-b.center);if(Mathf.Abs(Mathf.Abs(local.x)-0.70f)>1.5e-4f||Mathf.Abs(Mathf.Abs(local.y)-0.225f)>1.5e-4f||Mathf.Abs(Mathf.Abs(local.z)-1.1f)>1.5e-4f||Mathf.Abs(sourceUV[i].x-0.9270833f)>1e-5f)throw new InvalidOperationException("Cathedral last twelve faces no longer match the exact approved slab");}
  // The borrowed texture, scale, offset and colour are snapshotted so AuditCurrent can prove the
  // borrowed material was not altered.
  borrowedMaterial=albedo.OwnedMaterial;borrowedTexture=albedo.OwnedTexture;borrowedColor=borrowedMaterial.HasProperty("_Color")?borrowedMaterial.GetColor("_Color"):Color.white;borrowedScale=borrowedMaterial.GetTextureScale("_MainTex");borrowedOffset=borrowedMaterial.GetTextureOffset("_MainTex");if(borrowedMaterial.GetTexture("_MainTex")!=borrowedTexture||borrowedTexture.width!=512||borrowedTexture.height!=512||!borrowedMaterial.shader||!borrowedMaterial.shader.isSupported)throw new InvalidOperationException("Verified native-derived512px stone source unavailable");
  // Tiling is reset to identity because the new UVs are already expressed in repeats.
  stone=new Material(borrowedMaterial){name="Oathfall-cathedral-slab-native-stone"};stone.SetTextureScale("_MainTex",Vector2.one);stone.SetTextureOffset("_MainTex",Vector2.zero);if(stone.HasProperty("_EmPower"))stone.SetFloat("_EmPower",0);
  // The slab's three axes are taken into world space using the same 14° yaw, and each face normal
  // is computed from its world positions.
  renderMesh=UnityEngine.Object.Instantiate(original);renderMesh.name=original.name+"-slab-stone-surface";var uvs=(Vector2[])sourceUV.Clone();var rotation=Quaternion.Euler(0,14,0);var worldX=filter.transform.TransformVector(rotation*Vector3.right).normalized;var worldUp=filter.transform.TransformVector(Vector3.up).normalized;var worldZ=filter.transform.TransformVector(rotation*Vector3.forward).normalized;for(int i=firstSlab;i<sourcePositions.Length;i+=3){var p=filter.transform.TransformPoint(sourcePositions[i]);var p2=filter.transform.TransformPoint(sourcePositions[i+1]);var p3=filter.transform.TransformPoint(sourcePositions[i+2]);var normal=Vector3.Cross(p2-p,p3-p).normalized;Vector3 tangent,bitangent;
// A face counts as aligned with an axis when |dot| exceeds 0.90, which means within about 25.8°.
// Top and bottom faces project onto X/Z, faces along X onto Z/up, and faces along Z onto X/up. Any
// other orientation aborts the build.
if(Mathf.Abs(Vector3.Dot(normal,worldUp))>0.90f){tangent=worldX;bitangent=worldZ;}else if(Mathf.Abs(Vector3.Dot(normal,worldX))>0.90f){tangent=worldZ;bitangent=worldUp;}else if(Mathf.Abs(Vector3.Dot(normal,worldZ))>0.90f){tangent=worldX;bitangent=worldUp;}else throw new InvalidOperationException("Cathedral slab face basis changed");
 // UVs are world positions projected on the chosen plane, divided by 1.5: a point 3 m along the
 // tangent gets u=2, which is two repeats. Because indices are the identity, Take and Skip split
 // the mesh exactly into the atlas part (submesh 0) and the slab (submesh 1).
 for(int j=0;j<3;j++){var point=filter.transform.TransformPoint(sourcePositions[i+j]);uvs[i+j]=new Vector2(Vector3.Dot(point,tangent),Vector3.Dot(point,bitangent))/MetresPerRepeat;}}renderMesh.uv=uvs;renderMesh.subMeshCount=2;renderMesh.SetTriangles(sourceIndices.Take(firstSlab).ToArray(),0);renderMesh.SetTriangles(sourceIndices.Skip(firstSlab).ToArray(),1);filter.sharedMesh=renderMesh;renderer.sharedMaterials=new[]{originalMaterials[0],stone};}
 internal void AuditCurrent(){
 // The world matrix must match the snapshot exactly, so any move, rotation or scale after building
 // fails the audit.
 if(!filter||!renderer||!collider||filter.sharedMesh!=renderMesh||collider.sharedMesh!=collision||collision!=original||filter.transform.localToWorldMatrix!=world)throw new InvalidOperationException("Cathedral stone ownership/collider/TRS drift");
 if(renderer.enabled!=sourceEnabled||renderer.receiveShadows!=sourceReceive||renderer.shadowCastingMode!=sourceShadow||!stone||!borrowedMaterial||!borrowedTexture||stone.shader!=borrowedMaterial.shader)throw new InvalidOperationException("Cathedral stone material/visibility/shadow state drift");
 var p=renderMesh.vertices;var n=renderMesh.normals;var uv=renderMesh.uv;var materials=renderer.sharedMaterials;
 bool equal(Vector3[] a,Vector3[] b){return a.Length==b.Length&&a.SequenceEqual(b);}
 // Both copies are checked: the render copy must keep the original's positions, normals, triangles
 // and bounds, and the original must still equal its own snapshot.
 if(!renderMesh.bounds.Equals(original.bounds)||!equal(p,sourcePositions)||!equal(n,sourceNormals)||!renderMesh.triangles.SequenceEqual(sourceIndices)||!equal(original.vertices,sourcePositions)||!equal(original.normals,sourceNormals)||!original.uv.SequenceEqual(sourceUV)||!original.triangles.SequenceEqual(sourceIndices))throw new InvalidOperationException("Cathedral stone changed original render geometry or physical source");
 // Submesh 0 must still use the original atlas material. The borrowed source must be unchanged,
 // and the stone clone must keep identity tiling and zero emission power.
 if(materials.Length!=2||materials[0]!=originalMaterials[0]||materials[1]!=stone||stone.GetTexture("_MainTex")!=borrowedTexture||borrowedMaterial.GetTexture("_MainTex")!=borrowedTexture||borrowedMaterial.GetTextureScale("_MainTex")!=borrowedScale||borrowedMaterial.GetTextureOffset("_MainTex")!=borrowedOffset||(borrowedMaterial.HasProperty("_Color")&&borrowedMaterial.GetColor("_Color")!=borrowedColor)||stone.GetTextureScale("_MainTex")!=Vector2.one||stone.GetTextureOffset("_MainTex")!=Vector2.zero||(stone.HasProperty("_EmPower")&&stone.GetFloat("_EmPower")!=0))throw new InvalidOperationException("Cathedral stone changed other material faces or borrowed source mapping");
 // Non-slab UVs must be untouched and the submesh split must hold. Every slab UV triangle must
 // enclose a nonzero area, at least 1e-5 by its cross product, so the texture is not smeared along
 // a line.
 for(int i=0;i<firstSlab;i++)if(!uv[i].Equals(sourceUV[i]))throw new InvalidOperationException("Cathedral stone remapped a non-slab face");if(renderMesh.GetTriangles(1).Length!=SlabVertices||renderMesh.GetTriangles(0).Length!=firstSlab)throw new InvalidOperationException("Cathedral slab coverage partition changed");for(int i=firstSlab;i<p.Length;i+=3){var edgeU=uv[i+1]-uv[i];var edgeV=uv[i+2]-uv[i];if(Mathf.Abs(edgeU.x*edgeV.y-edgeU.y*edgeV.x)<1e-5f)throw new InvalidOperationException("Cathedral stone UV triangle collapsed");}Verified=true;}
 // For the rewritten cathedral slab these return the mesh and materials it had before the stone surface was applied.
 internal static Mesh BeforeSurface(MeshFilter target){var stone=target?target.GetComponentInParent<OathfallLandmarkStoneSurface>():null;return stone&&stone.filter==target?stone.original:target?target.sharedMesh:null;}internal static Material[] BeforeSurfaceMaterials(MeshRenderer target){var stone=target?target.GetComponentInParent<OathfallLandmarkStoneSurface>():null;return stone&&stone.renderer==target?(Material[])stone.originalMaterials.Clone():target?target.sharedMaterials:null;}
 /// <summary>
 /// Adds only objects not already in the list, so several owners can share one collection list
 /// without duplicates.
 /// </summary>
 internal void CollectOwnedResources(List<UnityEngine.Object> output){if(renderMesh&&!output.Contains(renderMesh))output.Add(renderMesh);if(stone&&!output.Contains(stone))output.Add(stone);}
 /// <summary>
 /// The mesh and materials are restored only while they still point at this component's objects, so
 /// later replacements by other code stay in place. Clearing the fields makes a second call do
 /// nothing.
 /// </summary>
 void Release(){if(filter&&filter.sharedMesh==renderMesh&&original)filter.sharedMesh=original;if(renderer){var current=renderer.sharedMaterials;if(current.Length==2&&current[1]==stone)renderer.sharedMaterials=originalMaterials;}if(renderMesh)UnityEngine.Object.Destroy(renderMesh);if(stone)UnityEngine.Object.Destroy(stone);renderMesh=null;stone=null;}
 void OnDestroy(){Release();}
}}
