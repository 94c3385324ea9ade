/*
 * Replaces the surface of up to three named landmark child meshes with copied meshes and generated
 * materials, and records counts of what was applied or skipped. Build walks the fixed name list in
 * order and, for each child, copies its mesh, remaps UVs on cliff faces, and builds a textured
 * material through Texture. Texture calls Noise and Hash to paint a 64×64 pattern. For index 0 it
 * first asks the lower-stone helper for a texture, which fills lowerStoneTrial before Build logs
 * it. Every created mesh, material and texture goes into owned, and OnDestroy destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall {
internal sealed class OathfallLandmarkPresentation:MonoBehaviour {
 /// <summary>
 /// Position in this array is the mode passed to Texture and picks the submesh: index 0 uses slot
 /// 1, the others use slot 3.
 /// </summary>
 static readonly string[] Names={"landmark-rift-split-monolith","landmark-rib-stone-fin","landmark-crown-offset-scarp"};
 readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 /// <summary>
 /// lowerStoneTrial is filled only through Texture(0); the counters are summed per landmark and
 /// logged once at the end of Build.
 /// </summary>
 internal OathfallLowerLandmarkStoneAlbedo.Report lowerStoneTrial; internal int landmarkRenderers,missingCliffSubmeshes,mineralLandmarks,cliffLandmarks;
 /// <summary>
 /// Returns any existing component instead of building twice. Children that are absent or lack a
 /// mesh filter, mesh or renderer are silently skipped, but a present landmark must have exactly 5
 /// submeshes and 5 materials.
 /// </summary>
 internal static OathfallLandmarkPresentation Build(GameObject geometry){if(!geometry)throw new ArgumentNullException("geometry");var existing=geometry.GetComponent<OathfallLandmarkPresentation>();if(existing)return existing;var result=geometry.AddComponent<OathfallLandmarkPresentation>();try{for(int i=0;i<Names.Length;i++){var t=geometry.transform.Find(Names[i]);if(!t)continue;var f=t.GetComponent<MeshFilter>();var r=t.GetComponent<MeshRenderer>();if(!f||!f.sharedMesh||!r)continue;var source=f.sharedMesh; var originalMaterials=r.sharedMaterials;if(source.subMeshCount!=5||originalMaterials.Length!=5)throw new InvalidOperationException("Landmark presentation requires built Oathfall SurfaceArt");int slot=i==0?1:3;var cliffFaces=source.GetTriangles(slot);
// Split mineral is integer-slot 1. Middle/Upper cliff is 3; a landmark with no faces in its slot is skipped.
if(i==0){if(source.GetTriangles(3).Length!=0||cliffFaces.Length!=source.triangles.Length)throw new InvalidOperationException("Lower split monolith canonical all-mineral slot1 contract changed");}
if(cliffFaces.Length==0)
{result.missingCliffSubmeshes++;UnityEngine.Debug.Log("[Oathfall] Landmark presentation skipped "+Names[i]+": no authorized faces in slot"+slot+"; existing material unchanged.");continue;}
// The mesh is copied so the shared source asset is never edited; the copy is registered in owned
// before any further step can throw.
if(!originalMaterials[slot]||!originalMaterials[slot].HasProperty("_MainTex"))throw new InvalidOperationException("Landmark cliff MainTex contract missing");var mesh=UnityEngine.Object.Instantiate(source);result.owned.Add(mesh);mesh.name=source.name+"-landmark-presentation";
var vertices=mesh.vertices;var uv=mesh.uv;if(uv.Length!=vertices.Length)throw new InvalidOperationException("Landmark source UV count");
// The i!=0 condition means the lower monolith keeps its UVs. u maps how far the face turns toward
// a fixed direction: a normal equal to it gives u=1, opposite gives 0, and perpendicular gives
// 0.5. v is the vertex height as a fraction of the source bounds. A vertex shared by several
// triangles keeps the last value written.
for(int tri=0;i!=0&&tri<cliffFaces.Length;tri+=3){var a=vertices[cliffFaces[tri]];var b=vertices[cliffFaces[tri+1]];var c=vertices[cliffFaces[tri+2]];var normal=UnityEngine.Vector3.Cross(b-a,c-a).normalized;var facing=UnityEngine.Vector3.Dot(normal,new UnityEngine.Vector3(0.65f,0.13f,-0.75f).normalized);var plane=UnityEngine.Mathf.Clamp01(0.5f+facing*0.5f);for(int v=0;v<3;v++){int vi=cliffFaces[tri+v];uv[vi]=new UnityEngine.Vector2(plane,UnityEngine.Mathf.InverseLerp(source.bounds.min.y,source.bounds.max.y,vertices[vi].y));}}
// Texture is called here, so for i==0 lowerStoneTrial is already set by the time the report block
// below reads it.
mesh.uv=uv;f.sharedMesh=mesh;var material=new Material(originalMaterials[slot]);material.name="OathfallArt-Landmark-"+Names[i];result.owned.Add(material);var t2d=result.Texture(i);material.SetTexture("_MainTex",t2d);material.SetTextureScale("_MainTex",UnityEngine.Vector2.one);material.SetTextureOffset("_MainTex",UnityEngine.Vector2.zero);
if(i!=0){var cyan=UnityEngine.Color.black;
 // Keep middle/upper cool by clearing any emission and keeping emissive source black.
 if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",UnityEngine.Texture2D.blackTexture);if(material.HasProperty("_EmColor"))material.SetColor("_EmColor",cyan);if(material.HasProperty("_EmPower"))material.SetFloat("_EmPower",0.0f);
}
// sharedMaterials hands back a copy of the array, so the edited array must be assigned back.
originalMaterials[slot]=material;r.sharedMaterials=originalMaterials;
// Applied is true only if the trial texture is the one this material actually ended up with.
if(i==0 && result.lowerStoneTrial!=null){var stoneReport=result.lowerStoneTrial;stoneReport.Applied=stoneReport.Prepared&&stoneReport.Texture&&material.GetTexture("_MainTex")==stoneReport.Texture;if(stoneReport.Applied)stoneReport.Status="APPLIED native trial; visual approval pending";UnityEngine.Debug.Log("OATHFALL lower native stone status="+stoneReport.Status+" applied="+stoneReport.Applied+" GPUStateRestored="+stoneReport.GPUStateRestored+" scratchReleaseScheduled="+stoneReport.ScratchReleaseScheduled+" activeBefore="+stoneReport.GPUActiveBeforeId+" activeAfter="+stoneReport.GPUActiveAfterId+" writeBefore="+stoneReport.GPUWriteBefore+" writeAfter="+stoneReport.GPUWriteAfter+" factorMin="+stoneReport.FactorMinimum+" factorMax="+stoneReport.FactorMaximum+" factorMean="+stoneReport.FactorMean+" buildMilliseconds="+stoneReport.BuildMilliseconds);}
result.landmarkRenderers++;if(i==0)result.mineralLandmarks++;else result.cliffLandmarks++;
}
UnityEngine.Debug.Log("[Oathfall] Landmark presentation renderers="+result.landmarkRenderers+" skippedMissingFaces="+result.missingCliffSubmeshes+"; named lower slot1 and middle/upper slot3 only.");
// On any failure the half-built component is destroyed, and its OnDestroy releases everything
// already in owned.
return result;}catch{UnityEngine.Object.Destroy(result);throw;}}
Texture2D Texture(int mode){var pixels=new Color[64*64];
var bases=new[]{new Color(0.40f,0.48f,0.49f),new Color(0.33f,0.42f,0.46f),new Color(0.53f,0.54f,0.50f)};
var lights=new[]{new Color(0.69f,0.70f,0.63f),new Color(0.48f,0.57f,0.59f),new Color(0.82f,0.81f,0.73f)};
for(int y=0;y<64;y++) for(int x=0;x<64;x++){float u=x/63f,v=y/63f;
// Mode 0 is pure noise. Modes 1 and 2 mix in the vertical coordinate v, which gives the texture a
// vertical gradient.
float broad=Noise(u,v,3,2401+mode*47),fine=Noise(u,v,9,2411+mode*47);float mineralHeight=mode==0?broad*0.80f+fine*0.20f:mode==2?v*0.63f+broad*0.37f:broad*0.67f+v*0.33f;var height=mineralHeight;
// Example for mode 2 at v=1 with broad=0.5: the height is 0.815, and InverseLerp(0.28, 0.84) gives
// about 0.955, so the colour lands near the light tone.
float ledge=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0.28f,0.84f,height));var color=Color.Lerp(bases[mode],lights[mode],ledge);
// Fine noise adds a slight luminance variation.
color*=0.98f+(fine-0.5f)*0.025f;color.a=1;pixels[y*64+x]=color;}
// The lower split monolith first tries the verified native RootStoneA-derived stone; the procedural texture below is the fallback.
if(mode==0) {
 var nativeStone = OathfallLowerLandmarkStoneAlbedo.TryCreate(GetComponent<OathfallRootStoneAlbedo>(), pixels, out lowerStoneTrial);
 if (nativeStone) { owned.Add(nativeStone); return nativeStone; }
}
// Reached for modes 1 and 2 always, and for mode 0 only when no native stone was produced.
// Apply(true, true) builds the mipmaps and drops the CPU-side copy of the pixels.
var result=new Texture2D(64,64,TextureFormat.RGBA32,true);result.name="OathfallLandmark-"+Names[mode];result.wrapMode=mode==0?TextureWrapMode.Repeat:TextureWrapMode.Clamp;result.filterMode=FilterMode.Bilinear;owned.Add(result);result.SetPixels(pixels);result.Apply(true,true);return result;}
/// <summary>
/// Value noise on a grid of cells with a quintic fade. Cell indices wrap modulo cells, so the
/// pattern tiles. For example, u=1 with cells=3 gives x0=3, which wraps to cell 0 with sx=0, the
/// same value as at u=0.
/// </summary>
static float Noise(float u,float v,int cells,int seed){float x=u*cells,y=v*cells;int x0=Mathf.FloorToInt(x),y0=Mathf.FloorToInt(y);float sx=x-x0,sy=y-y0;sx=sx*sx*sx*(sx*(sx*6-15)+10);sy=sy*sy*sy*(sy*(sy*6-15)+10);int xi=((x0%cells)+cells)%cells,yi=((y0%cells)+cells)%cells;float a=Hash(xi,yi,seed),b=Hash((xi+1)%cells,yi,seed),c=Hash(xi,(yi+1)%cells,seed),d=Hash((xi+1)%cells,(yi+1)%cells,seed);return Mathf.Lerp(Mathf.Lerp(a,b,sx),Mathf.Lerp(c,d,sx),sy);}
/// <summary>
/// Integer mixing that wraps on overflow. The low 16 bits are divided by 65535, which yields a
/// value in [0,1].
/// </summary>
static float Hash(int x,int y,int seed){int n=x*374761393+y*668265263+(seed*144269);n=(n^(int)((uint)n>>13))*1274126177;return((n^(int)((uint)n>>16))&65535)/65535f;}
void OnDestroy(){foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();}

}
}
