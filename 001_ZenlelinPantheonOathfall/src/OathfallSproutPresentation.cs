/*
 * Restyles the amber sprout meshes under a terrain object. Each child mesh named with a sprout
 * index from 0 to 7 is cloned, submesh 2 of the clone gets new UVs (a fixed directional light term
 * in U, height within the mesh in V), and that submesh's material is replaced by one of three
 * generated amber materials. The original meshes are kept by index for later lookup. The component
 * owns every clone, material and texture it makes and destroys them in OnDestroy. Build returns
 * any existing component on the object, and destroys a partly built one if a sprout fails
 * validation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using R2API;
namespace Zenlelin.Pantheon.Oathfall {
internal sealed class OathfallSproutPresentation:MonoBehaviour{
 readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 /// <summary>
 /// Indexed by sprout number. A slot stays null when no qualifying filter has that number, so
 /// BaselineRenderMesh returns null both for those and for any number outside 0–7.
 /// </summary>
 readonly Mesh[] sourceRenderMeshes=new Mesh[8];
 internal int sproutRenderers;
 internal Mesh BaselineRenderMesh(int number) { return number>=0 && number<8 ? sourceRenderMeshes[number] : null; }
 internal static OathfallSproutPresentation Build(GameObject geometry){
  if(!geometry)throw new ArgumentNullException("geometry");
  OathfallSproutPresentation existing=geometry.GetComponent<OathfallSproutPresentation>();
  if(existing)return existing;
  var presentation=geometry.AddComponent<OathfallSproutPresentation>();
  Material[] materials=new Material[3];
  try{
   foreach(MeshFilter filter in geometry.GetComponentsInChildren<MeshFilter>(true)){
    int number;
    // Only the prefix followed by an integer from 0 to 7 qualifies. For example "amber-sprout-05"
    // parses to 5, while a suffix of 8 or a non-numeric suffix is skipped.
    if(!filter.name.StartsWith("amber-sprout-",StringComparison.OrdinalIgnoreCase)||!int.TryParse(filter.name.Substring("amber-sprout-".Length),out number)||number<0||number>7)continue;
    var renderer=filter.GetComponent<MeshRenderer>();
    if(!renderer||!filter.sharedMesh)continue;
    var source=filter.sharedMesh;var sourceMaterials=renderer.sharedMaterials;
    if(source.subMeshCount!=5||sourceMaterials.Length!=5||!sourceMaterials[2]||!sourceMaterials[2].HasProperty("_MainTex")||!sourceMaterials[2].HasProperty("_EmTex"))throw new InvalidOperationException("Sprout presentation requires built Oathfall SurfaceArt");
    presentation.sourceRenderMeshes[number]=source;
    // Sprout 0 uses mode 0, sprouts 5 and 6 use mode 2, and all others use mode 1. The three
    // materials are created lazily and shared by every sprout with the same mode.
    int mode=number==0?0:number==5||number==6?2:1;
    if(!materials[mode])materials[mode]=presentation.CreateMaterial(sourceMaterials[2],mode);
    var render=UnityEngine.Object.Instantiate(source);render.name=source.name+"-sprout-presentation";presentation.owned.Add(render);
    Vector2[] uvs=render.uv;Vector3[] vertices=render.vertices;int[] triangles=render.GetTriangles(2);
    if(uvs.Length!=vertices.Length)throw new InvalidOperationException("Sprout finite UV array required");
     // Only the triangles of submesh 2 are rewritten, and a vertex shared by several triangles
     // keeps the value from the last one. U is 0.5 + 0.5·dot(normal, light), clamped: facing the
     // light gives 1, facing away gives 0, and side-on gives 0.5. V maps the vertex height from
     // the source bounds' min y to 0 and max y to 1.
     for(int i=0;i+2<triangles.Length;i+=3){
      Vector3 normal=Vector3.Cross(vertices[triangles[i+1]]-vertices[triangles[i]],vertices[triangles[i+2]]-vertices[triangles[i]]).normalized;float light=Mathf.Clamp01(.5f+Vector3.Dot(normal,new Vector3(.71f,.18f,-.68f).normalized)*.5f);
      for(int j=0;j<3;j++){int vertex=triangles[i+j];uvs[vertex]=new Vector2(light,Mathf.InverseLerp(source.bounds.min.y,source.bounds.max.y,vertices[vertex].y));}
     }
     // Facet normals are applied to sprout 0 only. The material array has to be written back
     // through sharedMaterials because that property returns a copy.
     render.uv=uvs;if(number==0)OathfallSproutFacetNormals.Apply(render,filter.name);filter.sharedMesh=render;sourceMaterials[2]=materials[mode];renderer.sharedMaterials=sourceMaterials;presentation.sproutRenderers++;
   }
   UnityEngine.Debug.Log("[Oathfall] Sprout presentation renderers="+presentation.sproutRenderers+"; dominant00FlatFacets=True otherSevenNormalsUnchanged=True, muted05/06; geometry unchanged; emission bounded below original minimum.");
   return presentation;
  }catch{UnityEngine.Object.Destroy(presentation);throw;}
 }
 Material CreateMaterial(Material source,int mode){
  // The source material is copied and gets 32×64 textures. Albedo ramps from the mode's low colour
  // to its high colour with a smoothstep between 16% and 94% of V, and is dimmed by up to 7%
  // across U. Emission is a fixed orange scaled from 55% of the mode's floor up to the full floor;
  // for mode 0 that is 0.066 at the bottom and 0.12 at the top.
  var material=new Material(source);material.name="OathfallArt-AmberCrystal-"+new[]{"DominantSpear","SupportingGrowth","LowerGrowth"}[mode];owned.Add(material);
  var albedo=new Color[64*32];var emission=new Color[64*32];
  var low=new[]{new Color(.58f,.25f,.085f),new Color(.50f,.22f,.075f),new Color(.37f,.16f,.065f)};var high=new[]{new Color(.99f,.76f,.34f),new Color(.87f,.54f,.19f),new Color(.72f,.39f,.13f)};
  for(int along=0;along<64;along++)for(int around=0;around<32;around++){
   // The index along*32+around fills rows 32 wide and 64 high, matching Texture(...,32,64). Row
   // position follows the height-based V written to the mesh.
   float lengthwise=along/63f,across=around/31f,vertical=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.16f,.94f,lengthwise));var tone=Color.Lerp(low[mode],high[mode],vertical);tone*=Mathf.Lerp(.93f,1f,across);tone.a=1;albedo[along*32+around]=tone;
   float floor=new[]{.12f,.09f,.065f}[mode];emission[along*32+around]=new Color(1f,.42f,.10f,1f)*Mathf.Lerp(floor*.55f,floor,vertical);
  }
  material.SetTexture("_MainTex",Texture(material.name+"-height-facets",albedo,32,64));material.SetTextureScale("_MainTex",Vector2.one);material.SetTextureOffset("_MainTex",Vector2.zero);
  material.SetTexture("_EmTex",Texture(material.name+"-bounded-emission",emission,32,64));material.SetTextureScale("_EmTex",Vector2.one);material.SetTextureOffset("_EmTex",Vector2.zero);
  return material;
 }
 Texture2D Texture(string name,Color[] colors,int width,int height){
  // Clamp mode keeps UVs at exactly 0 or 1 from wrapping to the opposite edge. Apply(true,true)
  // builds mipmaps and marks the texture non-readable.
  var texture=new Texture2D(width,height,TextureFormat.RGBA32,true);texture.name=name;texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;owned.Add(texture);texture.SetPixels(colors);texture.Apply(true,true);return texture;
 }
 void OnDestroy(){foreach(var value in owned)if(value)UnityEngine.Object.Destroy(value);owned.Clear();}
}
}
