/*
 * Places a single native Newt Statue shop altar on one of three prepared floors. LoadAssets must
 * run first: it checks the prefab and derives NativeBaseOffset, and Build throws without it. Build
 * adds the component to the geometry, checks each candidate floor, apron and headroom, and records
 * the hit points in supportedFeet. On the server, Start waits for the run and scene, chooses one
 * candidate from the run seed and spawns the prefab raised by the offset. OnDestroy removes it,
 * and ReleaseAssets clears the static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall
{
 internal sealed class OathfallNewtAltars:MonoBehaviour
 {
  internal const string PrefabKey="RoR2/Base/NewtStatue/NewtStatue.prefab";
  static GameObject prefab;
  internal static float NativeBaseOffset{get;private set;}
  internal static readonly string[] CandidateNames={"central-crystal-shoulder","sheltered-underroot-grotto","upper-crown-ledge"};
  /// <summary>
  /// CandidateNames, CandidateFeet and SupportNames are parallel by index. Build uses one index
  /// across all three, and Start's modulo 3 assumes three entries.
  /// </summary>
  internal static readonly Vector3[] CandidateFeet={new Vector3(47,91,42),new Vector3(184,12,-159),new Vector3(77,92,239)};
  internal static readonly string[] SupportNames={"OathfallNewtCrystalShoulder","underroot-gallery","split-crown"};
  /// <summary>
  /// Stays -1 until the server's Start picks a candidate.
  /// </summary>
  internal int selectedCandidate=-1;
  internal readonly List<Vector3> supportedFeet=new List<Vector3>();
  internal static bool IsInteractionApron(Vector3 point)
  {
   var host=OathfallPlugin.Geometry; var altar=host?host.GetComponent<OathfallNewtAltars>():null;
   if(!altar)return false;
   foreach(var feet in altar.supportedFeet)
   {
    // The apron is 2.5 units up or down and a horizontal radius of 5 (25 is 5 squared). A point 4
    // east and 1 up gives 16<25 and 1<2.5, so it counts.
    var delta=point-feet; if(Mathf.Abs(delta.y)<2.5f&&delta.x*delta.x+delta.z*delta.z<25f)return true;
   }
   return false;
  }

  internal static void LoadAssets(Func<string,GameObject> load)
  {
   var candidate=load(PrefabKey);
   var purchase=candidate?candidate.GetComponent<PurchaseInteraction>():null;
   var portal=candidate?candidate.GetComponent<PortalStatueBehavior>():null;
   var identity=candidate?candidate.GetComponent<NetworkIdentity>():null;
   if(!candidate||!purchase||!portal||!identity||purchase.costType!=CostTypeIndex.LunarCoin||purchase.cost!=1||portal.portalType!=PortalStatueBehavior.PortalType.Shop)
    throw new InvalidOperationException("Native Newt Statue prefab contract changed");
   bool activatesPortal=false;
   // Looks through the persistent listeners for GrantPortalEntry aimed at this same portal
   // component, so buying actually opens the shop portal.
   for(int i=0;i<purchase.onPurchase.GetPersistentEventCount();i++)
    if(purchase.onPurchase.GetPersistentMethodName(i)=="GrantPortalEntry"&&purchase.onPurchase.GetPersistentTarget(i)==portal)activatesPortal=true;
   if(!activatesPortal)throw new InvalidOperationException("Native Newt purchase-to-portal listener missing");
   var bodyTransform=candidate.transform.Find("mdlNewtStatue");
   var bodyMesh=bodyTransform?bodyTransform.GetComponent<MeshFilter>():null;
   var bodyCollider=bodyTransform?bodyTransform.GetComponent<MeshCollider>():null;
   if(!bodyMesh||!bodyMesh.sharedMesh||!bodyCollider||!bodyCollider.sharedMesh||!bodyCollider.enabled||bodyCollider.isTrigger||(candidate.transform.localScale-Vector3.one).sqrMagnitude>1e-6f)
    throw new InvalidOperationException("Native Newt body mesh/collider or root scale contract changed");
   var renderBounds=BodyVerticalBounds(candidate.transform,bodyTransform,bodyMesh.sharedMesh.bounds);
   var colliderBounds=BodyVerticalBounds(candidate.transform,bodyTransform,bodyCollider.sharedMesh.bounds);
   // The offset is the negated lower of the two body minimums. Render min -1.2 and collider min
   // -1.1 give 1.2, so placing the root 1.2 above the floor puts the body's lowest point on it.
   float rootDistanceFromBodyMinimum=-Mathf.Min(renderBounds.x,colliderBounds.x);
   // The offset must be 0.25 to 3, the rendered height 1 to 5, and render and collider extents
   // must agree within 0.25.
   if(float.IsNaN(rootDistanceFromBodyMinimum)||float.IsInfinity(rootDistanceFromBodyMinimum)||rootDistanceFromBodyMinimum<0.25f||rootDistanceFromBodyMinimum>3f
       ||renderBounds.y-renderBounds.x<1f||renderBounds.y-renderBounds.x>5f||Mathf.Abs(renderBounds.x-colliderBounds.x)>0.25f||Mathf.Abs(renderBounds.y-colliderBounds.y)>0.25f)
    throw new InvalidOperationException("Native Newt root-space body bounds are outside verified sane limits");
   NativeBaseOffset=rootDistanceFromBodyMinimum;
   prefab=candidate; Debug.Log("OATHFALL nativeNewtBase body="+bodyTransform.name+" renderMesh="+bodyMesh.sharedMesh.name+" colliderMesh="+bodyCollider.sharedMesh.name+" rootRenderY="+renderBounds.ToString("F6")+" rootColliderY="+colliderBounds.ToString("F6")+" NativeBaseOffset="+NativeBaseOffset.ToString("F6")+" meshBoundsOnly=True prefabUnmodified=True");
  }
  /// <summary>
  /// Maps the eight corners of the body's local bounds into root space and returns the lowest and
  /// highest y, so body scale or rotation are included.
  /// </summary>
  static Vector2 BodyVerticalBounds(Transform root,Transform body,Bounds bounds)
  {
   if(bounds.size.x<=0||bounds.size.y<=0||bounds.size.z<=0)throw new InvalidOperationException("Native Newt body has empty mesh bounds");
   float min=float.PositiveInfinity,max=float.NegativeInfinity;var e=bounds.extents;
   for(int i=0;i<8;i++)
   {
    var local=bounds.center+new Vector3((i&1)==0?-e.x:e.x,(i&2)==0?-e.y:e.y,(i&4)==0?-e.z:e.z);
    Vector3 rootLocal=root.InverseTransformPoint(body.TransformPoint(local));
    if(float.IsNaN(rootLocal.y)||float.IsInfinity(rootLocal.y))throw new InvalidOperationException("Native Newt body bounds are nonfinite");
    min=Mathf.Min(min,rootLocal.y);max=Mathf.Max(max,rootLocal.y);
   }
   return new Vector2(min,max);
  }

  internal static OathfallNewtAltars Build(GameObject geometry)
  {
   // A second call returns the existing component without checking the floors again.
   var existing=geometry.GetComponent<OathfallNewtAltars>(); if(existing)return existing;
   if(!prefab)throw new InvalidOperationException("Load native Newt assets before scene construction");
   var host=geometry.AddComponent<OathfallNewtAltars>();
   for(int i=0;i<CandidateFeet.Length;i++)
   {
    var supportObject=geometry.transform.Find(SupportNames[i]); var support=supportObject?supportObject.GetComponent<MeshCollider>():null;
    // Only the named support collider is raycast, from 5 above the candidate and down 10; the
    // floor normal must have y of at least 0.85.
    if(!support||!support.Raycast(new Ray(CandidateFeet[i]+Vector3.up*5,Vector3.down),out var hit,10)||hit.normal.y<0.85f)throw new InvalidOperationException("Unsafe Newt support: "+CandidateNames[i]);
    // Each of four points 2.5 away must also hit the support within 0.65 of the centre height,
    // with normal y of at least 0.8.
    foreach(var probe in new[]{Vector3.left*2.5f,Vector3.right*2.5f,Vector3.forward*2.5f,Vector3.back*2.5f})
     if(!support.Raycast(new Ray(hit.point+probe+Vector3.up*3,Vector3.down),out var neighbor,6)||neighbor.normal.y<0.8f||Mathf.Abs(neighbor.point.y-hit.point.y)>0.65f)throw new InvalidOperationException("Newt interaction apron unsupported: "+CandidateNames[i]);
    Vector3 bottom=hit.point+Vector3.up*0.85f,top=hit.point+Vector3.up*2.2f;
    const float radius=0.6f;
    // The headroom capsule, 0.85 to 2.2 above the floor with radius 0.6, is tested against every
    // world-layer collider, not just owned ones.
    if(Physics.CheckCapsule(bottom,top,radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
     throw new InvalidOperationException("Newt interaction capsule obstructed: "+CandidateNames[i]);
    // The measured hit point is stored, not the CandidateFeet value, so spawn height follows the
    // real surface.
    host.supportedFeet.Add(hit.point);
    Debug.Log("OATHFALL newtCandidate="+CandidateNames[i]+" support="+support.name+" feet="+hit.point.ToString("F3"));
   }
   return host;
  }

  IEnumerator Start()
  {
   // Only the server spawns. The state is checked again after waiting because the server may stop
   // or the scene may change meanwhile.
   if(!NetworkServer.active)yield break;
   while(!TeleporterInteraction.instance||!Run.instance||!OathfallPlugin.SceneReady)yield return null;
   if(!NetworkServer.active||gameObject.scene!=OathfallPlugin.LoadedScene)
    yield break;
   // Mixes the run seed with fixed constants so one run seed always selects the same candidate.
   ulong seed=Run.instance.seed^5710938472010045268UL;seed^=seed>>30;seed*=0xbf58476d1ce4e5b9UL;seed^=seed>>27;
   selectedCandidate=(int)(seed%3UL);
   try{
    // Yaw is 90 for the first candidate and 180 for the others.
    spawned=UnityEngine.Object.Instantiate(prefab,supportedFeet[selectedCandidate]+Vector3.up*NativeBaseOffset,Quaternion.Euler(0f,selectedCandidate==0?90f:180f,0f));
    SceneManager.MoveGameObjectToScene(spawned,gameObject.scene);
    NetworkServer.Spawn(spawned);
    Debug.Log("OATHFALL nativeNewtSpawn candidate="+CandidateNames[selectedCandidate]+" floor="+supportedFeet[selectedCandidate].ToString("F6")+" root="+spawned.transform.position.ToString("F6")+" NativeBaseOffset="+NativeBaseOffset.ToString("F6")+" oneAltar=True nativePurchase=True nativeNetworkSpawn=True");
   }catch{
    if(spawned)
    {
     if(NetworkServer.active)NetworkServer.Destroy(spawned);
     else UnityEngine.Object.Destroy(spawned);
    }
    spawned=null;
    throw;
   }
  }
  /// <summary>
  /// The altar this component spawned; OnDestroy removes it through the network when the server is
  /// active.
  /// </summary>
  GameObject spawned;
  void OnDestroy()
  {
   if(spawned)
   {
    if(NetworkServer.active)NetworkServer.Destroy(spawned);
    else UnityEngine.Object.Destroy(spawned);
   }
   spawned=null;
  }
  /// <summary>
  /// After this, LoadAssets must run again before the next Build.
  /// </summary>
  internal static void ReleaseAssets(){prefab=null;NativeBaseOffset=0f;}
 }
}
