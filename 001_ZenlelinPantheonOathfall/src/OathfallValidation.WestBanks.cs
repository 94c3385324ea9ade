/*
 * Validates the west root bank geometry and reports each result through Check and Write. The
 * render audit recomputes the expected bank normals from the BankTriangles tables. It then matches
 * every triangle of the read-back render mesh to a replacement-mesh face by position key and
 * compares submesh, UV, normal and ground colour with values derived from world positions. The
 * buried-floor audit clips each bank triangle in XZ against the overlapping original floor
 * triangles and requires the bank plane to stay below the floor plane. The capture routine
 * raycasts onto the original floor collider to place three eye-height cameras and records a native
 * capture for each supported view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;

namespace Zenlelin.Pantheon.Oathfall
{
internal sealed partial class OathfallValidation : MonoBehaviour
{
// Checks the rendered west bank mesh against independently derived normals,
// UVs and ground colours, face by face.
private void WestBankAuditRender(OathfallWestRootBanksOwner owner,MeshFilter filter)
{
// The replacement mesh supplies the expected positions and normals. The mesh returned by
// OathfallGroundSeams.BeforeTrim for this filter is the actual data being audited.
Mesh mesh=owner.ReplacementMesh;
Mesh sharedReadBackBase=OathfallGroundSeams.BeforeTrim(filter);
if(!sharedReadBackBase){Check(false,"ART west bank render missing");return;}
// The arrays hold one slot per index used by BankTriangles. Roof facets and the other facets are
// summed separately, so a vertex touched by any roof triangle takes its normal only from roof
// facets.
var vertices=mesh.vertices;var normals=mesh.normals;var expected=new Vector3[1194];var facetSum=new Vector3[1194];var surfaceSum=new Vector3[1194];var surfaceSeam=new bool[1194];
var bankTriangles=OathfallWestRootBanks.BankTriangles;var bankVertices=OathfallWestRootBanks.BankVertices;var roof=OathfallWestRootBanks.RoofFlags;var bindings=OathfallWestRootBanks.FloorBindings;
for(int triangle=0;triangle<bankTriangles.Length;triangle+=3)
{
// The cross product is not normalized, so each face counts in proportion to its area. For example,
// edges (1,0,0) and (0,0,1) give (0,-1,0).
int a=bankTriangles[triangle];int b=bankTriangles[triangle+1];int c=bankTriangles[triangle+2];var facet=Vector3.Cross(bankVertices[b]-bankVertices[a],bankVertices[c]-bankVertices[a]);
// RoofFlags holds one entry per triangle, hence triangle/3. A vertex stays marked as a seam once
// any roof triangle touches it, whatever non-roof triangles it also belongs to.
var target=roof[triangle/3]?surfaceSum:facetSum;target[a]+=facet;target[b]+=facet;target[c]+=facet;if(roof[triangle/3])surfaceSeam[a]=surfaceSeam[b]=surfaceSeam[c]=true;
}
// Expected normals: seam vertices follow their original-floor binding,
// blended toward the summed facet normal.
var originalNormals=owner.OriginalMesh.normals;var seamCount=0;var exact=true;
// Bank vertex i is compared with replacement normal 1560+i, using a squared tolerance of 1e-10.
// For a seam vertex, two original normals are interpolated by binding.t. With blend 0 that normal
// is kept as it is and counted. Otherwise it is mixed toward the roof sum, so blend 0.5 lands
// halfway and is then renormalized.
for(int i=0;i<1194;i++){var sum=surfaceSeam[i]?surfaceSum[i]:facetSum[i];var fallback=sum.normalized;if(surfaceSeam[i]){var binding=bindings[i];var sourceNormal=Vector3.LerpUnclamped(originalNormals[binding.a],originalNormals[binding.b],binding.t).normalized;var combined=binding.blend==0f?sourceNormal:Vector3.LerpUnclamped(sourceNormal,fallback,binding.blend).normalized;if(binding.blend==0f)seamCount++;fallback=combined;}expected[i]=fallback;exact&=(normals[1560+i]-fallback).sqrMagnitude<1e-10f;}
// The check passes only if every vertex matched and exactly 82 seam vertices used blend 0.
Check(exact&&seamCount==82,"ART west bank independent roof-only source normals and exact original-floor-edge interpolation seamVertices="+seamCount);
// Recognize each actual rendered triangle without assuming the writer's
// retained submesh order.
var expectedFaces=new Dictionary<string,OathfallValidation.WestBankExpectedFace>();
// Faces are keyed by WestBankTriangleKey of their three positions. Dictionary.Add throws if two
// replacement faces produce the same key.
for(int submesh=0;submesh<mesh.subMeshCount;submesh++){var tris=mesh.GetTriangles(submesh);for(int faceIndex=0;faceIndex<tris.Length;faceIndex+=3){int a=tris[faceIndex];int b=tris[faceIndex+1];int c=tris[faceIndex+2];var normal=(Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a])).normalized;var abs=new Vector3(Mathf.Abs(normal.x),Mathf.Abs(normal.y),Mathf.Abs(normal.z));var isRoof=owner.IsRoofTriangle(submesh,faceIndex);
 // Faces in submesh 0 with normal y below 0.62 get kind 3; all other faces use their submesh index
 // as kind. The axis is the largest absolute normal component, with ties going to y and then x.
 // For example, normal (0.8,0.6,0) in submesh 0 gives kind 3 and axis 0. Roof faces are forced to
 // kind 0 and axis 1.
 int kind=submesh==0&&normal.y<0.62f?3:submesh;int axis=abs.y>=abs.x&&abs.y>=abs.z?1:(abs.x>=abs.z?0:2);if(isRoof){kind=0;axis=1;}
 // A face counts as bank only when all three of its indices are at least 1560.
 expectedFaces.Add(WestBankTriangleKey(vertices[a],vertices[b],vertices[c]),new OathfallValidation.WestBankExpectedFace{a=a,b=b,c=c,kind=kind,axis=axis,bank=a>=1560&&b>=1560&&c>=1560,roof=isRoof});
}}
var actual=sharedReadBackBase.vertices;var actualNormals=sharedReadBackBase.normals;var actualUV=sharedReadBackBase.uv;var actualRGB=sharedReadBackBase.colors;
// Compare normals/UV/RGB against values derived from the world-space position
// of each matched source vertex.
var nativeAppearanceAvailable=actualNormals.Length==actual.Length&&actualUV.Length==actual.Length&&actualRGB.Length==actual.Length;
// Appearance checks need normals, UVs and colours for every read-back vertex.
Check(nativeAppearanceAvailable,"ART west bank actual expanded render normals/UV/RGB available");
if(!nativeAppearanceAvailable)return;
bool exactNativeFaces=true,exactNativeSideNormalsAndRGB=true;int matchedOriginal=0,matchedAppended=0,matchedAppendedRoof=0;var minimumBankUV=float.PositiveInfinity;
// Each matched face is removed from the dictionary. As a result, the leftover count shows expected
// faces that never appeared, and a repeated actual face fails its second lookup.
for(int submesh=0;submesh<sharedReadBackBase.subMeshCount;submesh++){var tris=sharedReadBackBase.GetTriangles(submesh);for(int faceIndex=0;faceIndex<tris.Length;faceIndex+=3){int a=tris[faceIndex];int b=tris[faceIndex+1];int c=tris[faceIndex+2];OathfallValidation.WestBankExpectedFace face;if(!expectedFaces.TryGetValue(WestBankTriangleKey(actual[a],actual[b],actual[c]),out face)){exactNativeFaces=false;continue;}expectedFaces.Remove(WestBankTriangleKey(actual[a],actual[b],actual[c]));if(face.bank)matchedAppended++;else matchedOriginal++;if(face.roof)matchedAppendedRoof++;
// The actual submesh must equal the expected kind. UV is the world position projected onto the
// face's axis plane and divided by 19 for kind 0 or 23 otherwise. For example, world x=38, z=-19
// on a roof face gives (2,-1). Colour must match GroundWeights within a summed absolute channel
// difference of 1e-6.
bool exactFaceNativeState=submesh==face.kind;int[] nativeTriangle={a,b,c};int[] source={face.a,face.b,face.c};for(int vertex=0;vertex<3;vertex++){int nativeVertex=nativeTriangle[vertex];int match=-1;foreach(var sourceVertex in source)if(vertices[sourceVertex].Equals(actual[nativeVertex])){match=sourceVertex;break;}if(match<0){exactFaceNativeState=false;continue;}var world=filter.transform.TransformPoint(vertices[match]);float sideMetres=face.kind==0?19f:23f;Vector2 uv=face.axis==1?new Vector2(world.x,world.z)/sideMetres:(face.axis==0?new Vector2(world.z,world.y):new Vector2(world.x,world.y))/sideMetres;var sourceNormal=match<1560?normals[match]:expected[match-1560];var sourceRGB=OathfallSurfaceMapping.GroundWeights(world);var nativeRGB=actualRGB[nativeVertex];exactFaceNativeState&=OathfallWestRootBanks.Finite(actualUV[nativeVertex].x)&&OathfallWestRootBanks.Finite(actualUV[nativeVertex].y)&&(actualUV[nativeVertex]-uv).sqrMagnitude<1e-11f&&(actualNormals[nativeVertex]-sourceNormal).sqrMagnitude<1e-9f&&Mathf.Abs(nativeRGB.r-sourceRGB.r)+Mathf.Abs(nativeRGB.g-sourceRGB.g)+Mathf.Abs(nativeRGB.b-sourceRGB.b)+Mathf.Abs(nativeRGB.a-sourceRGB.a)<1e-6f;}
// Bank faces must also have a UV area above 1e-12, and the smallest such area is kept for the log.
// Only non-bank faces feed the flag for unchanged side normals and colour.
if(face.bank){var uv1=actualUV[b]-actualUV[a];var uv2=actualUV[c]-actualUV[a];float uvArea=Mathf.Abs(uv1.x*uv2.y-uv1.y*uv2.x)*.5f;minimumBankUV=Mathf.Min(minimumBankUV,uvArea);exactFaceNativeState&=uvArea>1e-12f;}exactNativeFaces&=exactFaceNativeState;if(!face.bank)exactNativeSideNormalsAndRGB&=exactFaceNativeState;}}
// The contract requires every expected face to be matched, with exact original, bank and roof face
// counts.
var exactContract=expectedFaces.Count==0&&matchedOriginal==3116&&matchedAppended==2380&&matchedAppendedRoof==1090&&exactNativeFaces&&exactNativeSideNormalsAndRGB;
Check(exactContract,"ART west bank actual original3116 mapping/normals/RGB unchanged appended2380 finiteUV roof1090 groundslot/worldXZ19/topOnlyNormals old="+matchedOriginal+" bank="+matchedAppended+" roof="+matchedAppendedRoof+" missing="+expectedFaces.Count+" minimumBankUVArea="+minimumBankUV);
}
// This geometric clipping only checks that bank triangles lie strictly below
// the original floor. It does not modify either mesh.
private static double WestBankCross(WestBankXZ a,WestBankXZ b,WestBankXZ p)=>(b.x-a.x)*(p.z-a.z)-(b.z-a.z)*(p.x-a.x);
private static List<WestBankXZ> WestBankClip(Vector3[] triangle,Vector3[] floor)
{var result=new List<WestBankXZ>();foreach(var v in triangle)result.Add(new WestBankXZ(v.x,v.z));
// The sign normalizes the floor triangle's winding, so points inside every edge score
// non-negative. A zero-area floor triangle is treated as positive.
double sign=WestBankCross(new WestBankXZ(floor[0].x,floor[0].z),new WestBankXZ(floor[1].x,floor[1].z),new WestBankXZ(floor[2].x,floor[2].z))>=0?1:-1;
// Each floor edge trims the polygon in turn, and the loop stops early once fewer than three points
// remain.
for(int edgeIndex=0;edgeIndex<3&&result.Count>=3;edgeIndex++){
var a=new WestBankXZ(floor[edgeIndex].x,floor[edgeIndex].z);var b=new WestBankXZ(floor[(edgeIndex+1)%3].x,floor[(edgeIndex+1)%3].z);var next=new List<WestBankXZ>();
for(int i=0;i<result.Count;i++){var previous=result[(i+result.Count-1)%result.Count];var current=result[i];double pd=sign*WestBankCross(a,b,previous),cd=sign*WestBankCross(a,b,current);
 // When previous and current straddle the edge, k=pd/(pd-cd) is where the signed distance reaches
 // zero; for example, pd=2 and cd=-1 give k=2/3. Points lying exactly on the edge count as inside.
 if((pd>=0)!=(cd>=0)){double k=pd/(pd-cd);next.Add(new WestBankXZ(previous.x+(current.x-previous.x)*k,previous.z+(current.z-previous.z)*k));}if(cd>=0)next.Add(current);}result=next;}
return result;}
private static double WestBankPlaneHeight(Vector3[] t,WestBankXZ p)
{
 double e1x=(double)t[1].x-t[0].x,e1z=(double)t[1].z-t[0].z,e2x=(double)t[2].x-t[0].x,e2z=(double)t[2].z-t[0].z,px=p.x-t[0].x,pz=p.z-t[0].z;
 // Solves p for u and v along the two XZ edges, then interpolates y in double precision. For
 // example, corners (0,0,0), (1,2,0) and (0,4,1) at p=(0.5,0.5) give u=v=0.5 and a height of 3.
 double det=e1x*e2z-e1z*e2x,u=(px*e2z-pz*e2x)/det,v=(e1x*pz-e1z*px)/det;return t[0].y+u*((double)t[1].y-t[0].y)+v*((double)t[2].y-t[0].y);}
/// <summary>
/// Reads triangleCount triangles from triangles, starting at index start.
/// </summary>
private void WestBankAuditBuriedFloor(Vector3[] original,int[] originalTriangles,Vector3[] vertices,int[] triangles,int start,int triangleCount=2380,string label="all")
{
// Floor support triangles are those whose three indices each leave a remainder of at most 2 modulo
// 8, and the check expects exactly 776 of them.
var originalFloorDomain=new List<Vector3[]>();for(int t=0;t<originalTriangles.Length;t+=3){int a=originalTriangles[t],b=originalTriangles[t+1],c=originalTriangles[t+2];if(a%8<=2&&b%8<=2&&c%8<=2)originalFloorDomain.Add(new[]{original[a],original[b],original[c]});}
double maxDelta=double.NegativeInfinity;int clippedPairs=0;int inspected=0;
for(int triangle=start;triangle<start+triangleCount*3;triangle+=3)
{
// Triangles that are nearly degenerate in XZ, such as vertical faces, are skipped but still
// counted as inspected.
inspected++;var t=new[]{vertices[triangles[triangle]],vertices[triangles[triangle+1]],vertices[triangles[triangle+2]]};WestBankXZ tu=new WestBankXZ(t[0].x,t[0].z),tv=new WestBankXZ(t[1].x,t[1].z),tw=new WestBankXZ(t[2].x,t[2].z);if(Math.Abs(WestBankCross(tu,tv,tw))<2e-10)continue;
// Clip against every original floor triangle that overlaps its bounds.
float bMinX=t.Min(p=>p.x),bMaxX=t.Max(p=>p.x),bMinZ=t.Min(p=>p.z),bMaxZ=t.Max(p=>p.z);
// A bounding-box test rejects distant supports. The shoelace sum, which is twice the area, drops
// slivers below 2e-10.
foreach(var support in originalFloorDomain){if(support.Max(p=>p.x)<bMinX||support.Min(p=>p.x)>bMaxX||support.Max(p=>p.z)<bMinZ||support.Min(p=>p.z)>bMaxZ)continue;var clip=WestBankClip(t,support);if(clip.Count<3)continue;double area=0;for(int i=0;i<clip.Count;i++){var a=clip[i];var b=clip[(i+1)%clip.Count];area+=a.x*b.z-a.z*b.x;}if(Math.Abs(area)<2e-10)continue;clippedPairs++;
 // The linear plane is affine, so clipped-region extrema occur at polygon
 // vertices. No fixed-resolution sample/search pass is used.
 foreach(var p in clip)maxDelta=Math.Max(maxDelta,WestBankPlaneHeight(t,p)-WestBankPlaneHeight(support,p));}}
// maxDelta is the largest bank-minus-floor height over all clipped vertices and must be at most
// -0.0015. If no pair overlaps, it stays at negative infinity, which fails the IsInfinity test.
Check(originalFloorDomain.Count==776&&inspected==triangleCount&&clippedPairs>0&&!double.IsNaN(maxDelta)&&!double.IsInfinity(maxDelta)&&maxDelta<=-.0015,"ART west bank "+triangleCount+" triangle floor overlaps buried below original surface floorTriangles="+originalFloorDomain.Count+" overlapPairs="+clippedPairs+" maximumHeightDelta="+maxDelta+" region="+label+" minimumBuriedMargin=.0015m");
}
private void CaptureWestRootBankViews(Camera native,string name)
{
var root=OathfallPlugin.Geometry;
// Only a camera carrying SceneCamera counts as a native view.
if(!native||!native.GetComponent<RoR2.SceneCamera>()||!root){Check(false,"ART west bank native coverage requires3 genuine captures actual=0");return;}
var owner=root.GetComponentInChildren<OathfallWestRootBanksOwner>(true);var metadata=root.GetComponentInChildren<OathfallWestRootFormMetadata>(true);var sourceCollider=owner?owner.GetComponent<MeshCollider>():null;
// The paired floor contract must hold before any view is attempted.
if(!owner||!sourceCollider||!WestBanksOriginalFloorContract(metadata,owner,sourceCollider)){Check(false,"ART west bank native views require exact paired original floor contract actual=0");return;}
// Original-floor support points and their aims: wide context, left and right
// floor edges.
var supports=new Vector3[]{new Vector3(-184.1954f,0f,-114.5977f),new Vector3(-241.79684f,0f,-112.84864f),new Vector3(-223.37997f,0f,-100.81457f)};
var aims=new Vector3[]{new Vector3(-234.7402f,44.34408f,-103.4597f),new Vector3(-247.23682f,31.406075f,-108.04185f),new Vector3(-225.47142f,31.406075f,-93.819756f)};
var labels=new[]{"wide-grounded-context","left-grounded-floor-edge","right-grounded-floor-edge"};
// Places a player-height eye on the original floor collider, then aims at the
// matching target. No visibility correction is applied.
int captures=0;
for(int sample=0;sample<supports.Length;sample++)
{
var above=supports[sample]+Vector3.up*70f;
// The ray starts 70 m above the support and travels 110 m down. Only upward-facing hits on the
// source collider within the first OriginalSubmesh0IndexCount/3 triangles are kept. The nearest
// hit is used, and a default hit has no collider.
var cast=Physics.RaycastAll(above,Vector3.down,110f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore).Where(h=>h.collider==sourceCollider && h.normal.y>.85f && h.triangleIndex>=0 && h.triangleIndex<owner.OriginalSubmesh0IndexCount/3).OrderBy(h=>h.distance).FirstOrDefault();
if(!cast.collider){Write("ART WEST BANK VIEW UNSUPPORTED label="+labels[sample]+" requestedXZ="+(supports[sample])+" reason=no-original-floor-prefix-support noFloatingFallback=True");continue;}
// The eye sits 1.7 m above the hit, and a view is skipped if a 0.2 m sphere there overlaps world
// geometry.
var eye=cast.point+Vector3.up*1.7f;if(Physics.CheckSphere(eye,.2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){Write("ART WEST BANK VIEW UNSUPPORTED label="+labels[sample]+" reason=head-overlap eye="+eye);continue;}
// The sight ray reaches 0.5 m past the aim and is only logged, so an obstructed view is still
// captured.
var delta=aims[sample]-eye;var blocked=Physics.Raycast(eye,delta.normalized,out var sight,delta.magnitude+.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
Write("ART WEST BANK VIEW label="+labels[sample]+" sourceOriginalTriangle="+cast.triangleIndex+" actualSupport="+cast.point+" supportNormal="+cast.normal+" eye="+eye+" aim="+aims[sample]+" eyeHeight=1.7 fov=58 firstWorld="+(blocked?sight.collider.name:"none")+" firstDistance="+(blocked?sight.distance:0f)+" firstTriangle="+(blocked?sight.triangleIndex:-1)+" noVisibilityForcing=True nativeArtAcceptancePending=True");
CaptureNativeVista(name+"-west-root-bank-"+labels[sample],native,eye,aims[sample],58f);captures++;}
// Skipped views are not replaced, so any skip fails this check.
Check(captures==3,"ART west bank grounded native coverage requires3 captures actual="+captures+" skippedViewsDoNotCount=True noAlternateFloatingPose=True");
}
}
}
