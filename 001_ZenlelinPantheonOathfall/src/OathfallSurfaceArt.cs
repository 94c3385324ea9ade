/*
 * Rebuilds each collidable terrain chunk's render mesh into five surface submeshes, each with a
 * generated material: limestone ground, blue mineral, amber crystal, cliff strata and petrified
 * root. Every triangle gets its own three vertices and is sorted by material suffix, slope, root
 * chunk or bank ownership. Vertex colours carry ground blend weights or cliff masks. UVs are
 * world-planar, except on root chunks, which use mouth, cap or authored root UVs. Collider meshes
 * are only checked, not changed. The same materials then feed the decorative builders, and the
 * component destroys everything it generated when it is destroyed.
 */
using System;using System.Collections.Generic; using System.Reflection;
using System.Linq;using R2API.ContentManagement;
using BepInEx;using BepInEx.Bootstrap;using BepInEx.Configuration;
using UnityEngine;using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall {
internal sealed class OathfallSurfaceArt:MonoBehaviour{
 readonly List<UnityEngine.Object>owned=new List<UnityEngine.Object>();
 /// <summary>
 /// AddComponent runs on every call, so a second call adds a second component and a second set of
 /// assets.
 /// </summary>
 internal static void Build(GameObject geometry,Material sourceMaterial){
  var art=geometry.AddComponent<OathfallSurfaceArt>();
  Material[] surfaces=new Material[5];
  for(int i=0;i<surfaces.Length;i++)surfaces[i]=art.Surface(sourceMaterial,i);
  art.ConfigureGroundBlend(surfaces[0]);
  var cliff=OathfallCliffTransition.Build(geometry,surfaces[3]);
  // The cache is keyed by world position and shared by all chunks, so coincident vertices on
  // neighbouring chunks get identical weights and the blend stays continuous across seams.
  Dictionary<Vector3,Color> weightCache=new Dictionary<Vector3,Color>();int chunks=0,vertices=0;
  foreach(var filter in geometry.GetComponentsInChildren<MeshFilter>()){
   var collider=filter.GetComponent<MeshCollider>();var renderer=filter.GetComponent<MeshRenderer>();
   if(!collider||!renderer||!filter.sharedMesh)continue;
   var source=filter.sharedMesh;var collision=collider.sharedMesh;
   if(!collision)throw new InvalidOperationException("Oathfall terrain collider missing mesh: "+filter.name);
   var westOwner=filter.GetComponent<OathfallWestRootBanksOwner>();
   bool isWestBank=westOwner && westOwner.OriginalMesh && westOwner.ReplacementMesh==source;
   var shoulderOwner=filter.GetComponent<OathfallUpperRootShouldersOwner>();bool isUpperBank=shoulderOwner && shoulderOwner.OriginalMesh && shoulderOwner.ReplacementMesh==source;
   // Vertices at or past the original count are ones the replacement added. int.MaxValue makes the
   // upper-bank test fail on other chunks.
   int bankOriginalVertices=isUpperBank?shoulderOwner.OriginalMesh.vertexCount:int.MaxValue;
   var bankRenderNormals=isUpperBank?OathfallUpperBankRenderNormals.Build(shoulderOwner,source):null;
   bool rootChunk=OathfallSurfaceMapping.IsRoot(filter.name);var ringNormals=rootChunk?OathfallRootNormals.Build(source,70):null;var positions=source.vertices;var oldNormals=source.normals;var caps=rootChunk?OathfallSurfaceMapping.RootCaps(filter.name,positions,source.triangles,filter.transform):null;
   var mouth=rootChunk ? filter.GetComponent<OathfallRootMouthMetadata>() : null;
   var sourceMaterials=renderer.sharedMaterials;
   var outVertices=new List<Vector3>();var outNormals=new List<Vector3>();var uvs=new List<Vector2>();var colors=new List<Color>();
   var buckets=new List<int>[surfaces.Length];for(int i=0;i<buckets.Length;i++)buckets[i]=new List<int>();
   var rootUVByCombined=new Dictionary<int,Vector2>();
   for(int submesh=0;submesh<source.subMeshCount;submesh++){
    // When there are more submeshes than materials, the last material is reused. A name ending
    // "-1" maps to kind 1, "-2" maps to kind 2, and anything else maps to kind 0.
    string materialName=sourceMaterials[Mathf.Min(submesh,sourceMaterials.Length-1)].name;
    int kind=materialName.EndsWith("-1")?1:materialName.EndsWith("-2")?2:0;
    int[] triangles=source.GetTriangles(submesh);
    for(int t=0;t<triangles.Length;t+=3){float rootSeam=0;
     bool isCap=false;bool capStone=caps!=null && caps.IsCap(triangles[t],triangles[t+1],triangles[t+2],out isCap);
     Vector3 triangleNormal=Vector3.Cross(positions[triangles[t+1]]-positions[triangles[t]],positions[triangles[t+2]]-positions[triangles[t]]).normalized;
     // Root chunks always use surface 4. Kind 0 with a normal y below 0.62 (steeper than about
     // 52°) becomes cliff 3; otherwise the surface is the kind. Bank roofs are forced to 0 just
     // below.
     int surface=rootChunk?4:kind==0&&triangleNormal.y<.62f?3:kind;
     bool upperBank=isUpperBank && submesh==0 && triangleNormal.y>0 &&
      triangles[t]>=bankOriginalVertices && triangles[t+1]>=bankOriginalVertices && triangles[t+2]>=bankOriginalVertices;
     bool bank=isWestBank && westOwner.IsRoofTriangle(submesh,t);
     if(upperBank || bank)surface=0;
     Vector3 absolute=new Vector3(Mathf.Abs(triangleNormal.x),Mathf.Abs(triangleNormal.y),Mathf.Abs(triangleNormal.z));
     // The dominant normal component picks the projection plane, with banks forced to top-down.
     // For example, normal (0.8, 0.5, 0.3) gives axis 0 and projects (z, y).
     int axis=(bank||upperBank)?1:absolute.y>=absolute.x && absolute.y>=absolute.z?1:absolute.x>=absolute.z?0:2;
     // World units per texture repeat: 54 for amber, 19 for ground and 23 otherwise.
     float scale=surface==2?54:surface==0?19:23;
     for(int corner=0;corner<3;corner++){
      int oldVertex=triangles[t+corner];Vector3 vertex=positions[oldVertex];
      // Each corner becomes a new vertex, so vertex count is three times triangle count, which is
      // why the art mesh uses 32-bit indices.
      buckets[surface].Add(outVertices.Count);outVertices.Add(vertex);
      // West bank roofs keep their source normals. Upper banks use the rebuilt normals offset by
      // the original vertex count. Root chunks use ring normals by submesh and index slot, and
      // everything else keeps its source normals.
      outNormals.Add(bank?oldNormals[oldVertex]:upperBank?bankRenderNormals[oldVertex-bankOriginalVertices]:ringNormals!=null?ringNormals[submesh][t+corner]:oldNormals[oldVertex]);
      Vector3 world=filter.transform.TransformPoint(vertex);
      Color weighted;if(!weightCache.TryGetValue(world,out weighted)){weighted=OathfallSurfaceMapping.GroundWeights(world);weightCache.Add(world,weighted);}
      // The cliff mask applies only to cliff-surface triangles and falls back to the ground
      // weights.
      Color cliffWeights;colors.Add(surface==3 && cliff.TryMask(filter.name,world,out cliffWeights)?cliffWeights:weighted);
      if(rootChunk){
       Vector2 progress;
       // Mouth closure UVs take precedence, then cap UVs, then authored root UVs. Each path adds
       // exactly one UV, keeping the UVs aligned with the vertices.
       if(mouth && mouth.TryClosureUV(triangles[t],triangles[t+1],triangles[t+2],vertex,out progress)){uvs.Add(progress);continue;}
       if(capStone){uvs.Add(caps.UV(isCap,world));continue;}
       Vector2 authored;if(!rootUVByCombined.TryGetValue(oldVertex,out authored)){authored=OathfallSurfaceMapping.RootUV(filter.name,vertex,source.bounds);rootUVByCombined.Add(oldVertex,authored);}
       // Corner 0's U is the reference, and the other corners shift by the nearest multiple of 4
       // toward it so triangles don't stretch across the wrap. With reference 0.2 and U 3.9:
       // round(-0.925) = -1, giving -0.1. If corner 0 took a mouth or cap UV, the reference stays
       // 0.
       if(corner==0)rootSeam=authored.x;else authored.x+=Mathf.Round((rootSeam-authored.x)/4f)*4f;
       uvs.Add(authored);
      }else uvs.Add(axis==1?new Vector2(world.x,world.z)/scale:axis==0?new Vector2(world.z,world.y)/scale:new Vector2(world.x,world.y)/scale);
     }
    }
   }
   var artMesh=new Mesh();artMesh.name=source.name+"-surface-art";artMesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;art.owned.Add(artMesh);
   artMesh.SetVertices(outVertices);artMesh.SetNormals(outNormals);artMesh.SetUVs(0,uvs);artMesh.SetColors(colors);artMesh.subMeshCount=surfaces.Length;
   // Submesh i holds surface i, matching the order of the materials array.
   for(int i=0;i<buckets.Length;i++)artMesh.SetTriangles(buckets[i],i);
   artMesh.RecalculateBounds();
   filter.sharedMesh=artMesh;
   Material cliffMaterial=cliff.IslandCliff(filter.name,surfaces[3]);
   // The array is cloned so the shared surfaces array keeps the default cliff material for other
   // chunks.
   if(cliffMaterial!=surfaces[3]){var fourSurfaces=(Material[])surfaces.Clone();fourSurfaces[3]=cliffMaterial;renderer.sharedMaterials=fourSurfaces;}
   else renderer.sharedMaterials=surfaces;
   // Guards the guarantee that only the render mesh was swapped.
   if(collider.sharedMesh!=collision)throw new InvalidOperationException("Oathfall art replaced collision mesh: "+filter.name);
   vertices+=outVertices.Count;chunks++;
  }
  // Root stone albedo applies only to carved root shells that also have a collider.
  OathfallRootStoneAlbedo.TryBuild(geometry,surfaces[4],geometry.GetComponentsInChildren<MeshRenderer>().Where(r=>r.name.EndsWith("-carved-root-shell",StringComparison.Ordinal) && r.GetComponent<MeshCollider>()).ToArray(),OathfallPlugin.RootStoneNativeMaterial);
  OathfallSproutPresentation.Build(geometry);
  OathfallLandmarkPresentation.Build(geometry);
  var details=OathfallEnvironmentDetails.Build(geometry,surfaces[0],surfaces[1],surfaces[2]);
  OathfallRootTransitions.Build(geometry,surfaces[4],surfaces[1],surfaces[2]);
  OathfallAmbientLife.Build(details,surfaces[4],ReducedDecorativeEffects());
  OathfallGroundScatter.Build(geometry,surfaces[3]);
  OathfallDistantGeology.Build(geometry,surfaces[3]);
  OathfallSecrets.Build(geometry,surfaces[3]);
  UnityEngine.Debug.Log("OATHFALL surface-art chunks="+chunks+" renderVertices="+vertices+" regionalGroundTextures=3 worldContinuousBlend=True collisionMeshesUnchanged=True");
 }
 void ConfigureGroundBlend(Material material){
  string[] slots={"_MainTex","_GreenChannelTex","_BlueChannelTex"};
  for(int i=0;i<slots.Length;i++){
   if(!material.HasProperty(slots[i]))throw new InvalidOperationException("Native ground blend slot missing: "+slots[i]);
   var regional=OathfallGroundPalette.Create(i);owned.Add(regional);material.SetTexture(slots[i],regional);
  }material.name="OathfallArt-RegionalGroundBlend";
  // The splatmap texture is cleared and the vertex-colour keyword enabled, so the per-vertex
  // weights written in Build act as the blend source for the three regional textures.
  material.SetTexture("_SplatmapTex",null);Set(material,"_SplatmapOn",1);Set(material,"_ColorsOn",1);Set(material,"_SplatmapTileScale",1);
  Set(material,"_Depth",.2f);Set(material,"_GreenChannelBias",0);Set(material,"_BlueChannelBias",0);Set(material,"_GreenChannelSmoothness",.12f);Set(material,"_BlueChannelSmoothness",.12f);
  material.EnableKeyword("SPLATMAP");material.EnableKeyword("USE_VERTEX_COLORS");
 }
 /// <summary>
 /// Returns false when the plugin is not loaded, has no instance, or lacks the config entry.
 /// </summary>
 internal static bool ReducedDecorativeEffects(){
  PluginInfo plugin;ConfigEntry<bool> entry;
  return Chainloader.PluginInfos.TryGetValue("com.Zenlelin.Pantheon",out plugin)&&plugin.Instance&&
   plugin.Instance.Config.TryGetEntry("Presentation","Reduced effects",out entry)&&entry.Value;
 }
 Material Surface(Material source,int kind){var material=new Material(source);material.name="OathfallArt-"+new[]{"WeatheredLimestone","BlueMineral","AmberCrystal","CliffStrata","PetrifiedRoot"}[kind];owned.Add(material);
  var albedo=new Color[256*256];var emission=new Color[256*256];
  for(int v=0;v<256;v++)for(int u=0;u<256;u++){Color em;albedo[v*256+u]=OathfallMaterialPalette.Sample(kind,u/256f,v/256f,u,v,out em);emission[v*256+u]=em;}
  material.SetTexture("_MainTex",Texture(material.name+"-albedo",albedo,256));material.SetColor("_Color",Color.white);
  // Amber is the glossiest, then blue mineral, and the rest share the lowest values. _Cull is set
  // only if the shader has it.
  Set(material,"_NormalStrength",0f);Set(material,"_Smoothness",kind==2?.55f:kind==1?.28f:.12f);Set(material,"_SpecularStrength",kind==2?.4f:kind==1?.2f:.08f);Set(material,"_Cull",2);
  if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",Texture(material.name+"-emission",emission,256));
  if(material.HasProperty("_EmColor"))material.SetColor("_EmColor",Color.white);
  Set(material,"_EmPower",kind==2?.8f:kind==1?.35f:0f);return material;}
 /// <summary>
 /// Repeat wrapping is needed because the world-planar UVs run far outside 0–1.
 /// </summary>
 Texture2D Texture(string name,Color[] pixels,int size){var texture=new Texture2D(size,size,TextureFormat.RGBA32,true);texture.name=name;texture.wrapMode=TextureWrapMode.Repeat;texture.filterMode=FilterMode.Trilinear;texture.anisoLevel=4;texture.SetPixels(pixels);texture.Apply(true,true);owned.Add(texture);return texture;}
 static void Set(Material material,string property,float value){if(material.HasProperty(property))material.SetFloat(property,value);}
 void OnDestroy(){foreach(var value in owned)if(value)UnityEngine.Object.Destroy(value);owned.Clear();}
}
}
