/*
 * Builds the stage terrain from a packaged resource, then applies the shaping passes in a fixed
 * order on that one object. Next it creates a navigation plan from R3, sets its entries, and
 * extends it with routes from the same passes. When ArtIsolation is set, crown descent and the
 * lower middle tunnel are skipped both as geometry and as plan extensions. Plan is static state
 * read by BuildNavigation and Audit, so Build must succeed first. On failure, Plan is reset to
 * null and the terrain is destroyed.
 */
using System;
using System.IO;
using System.Linq; using System.Reflection; using RoR2.ContentManagement;
using UnityEngine;using UnityEngine.SceneManagement;
using RoR2.Navigation;
using BepInEx; using BepInEx.Configuration; using BepInEx.Bootstrap;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
namespace Zenlelin.Pantheon.Oathfall {
internal static class OathfallStageTerrain {
 internal static FullscaleNavPlan Plan{get;private set;}
 /// <summary>
 /// The route source switches on ArtIsolation, matching which passes Build ran.
 /// </summary>
 internal static Vector3[][] WalkingRoutes => OathfallLivingRoutes.ArtIsolation ? OathfallDraftTerrain.WalkingRoutes : OathfallLivingRoutes.WalkingRoutes;
 /// <summary>
 /// A new array is allocated on each access, and PadApproachAnchors and PadAnchors each rebuild it
 /// again.
 /// </summary>
 internal static DraftPad[] AllPads=>OathfallDraftTerrain.PadAnchors.Concat(OathfallLivingRoutes.NewPads).ToArray();
 internal static Vector3[] PadApproachAnchors=>AllPads.Select(p=>p.approach).ToArray();
 internal static OathfallPadAnchor[] PadAnchors=>AllPads.Select(p=>new OathfallPadAnchor(p.id,p.origin,p.destination,p.flightTime)).ToArray();
 internal static GameObject Build(Scene scene,Material material){
  using(Stream r=typeof(OathfallPlugin).Assembly.GetManifestResourceStream("Oathfall.Terrain.R3")) {
   if(r==null)throw new InvalidOperationException("Packaged Oathfall terrain resource missing");
   GameObject terrain=OathfallDraftGeometry.Build(scene,material,r);
   try{
    OathfallRootMouthGeometry.Apply(terrain);
    OathfallRootShoulders.Apply(terrain);
    OathfallUpperRootShoulders.Apply(terrain);
    OathfallWestRootForm.Apply(terrain);
    OathfallWestRootBanks.Apply(terrain);
    OathfallArchFootings.Build(terrain);
    OathfallLivingRoutes.Build(terrain);
    OathfallNewtApproach.Build(terrain);
    if(!OathfallLivingRoutes.ArtIsolation)OathfallCrownDescent.Build(terrain);
    if(!OathfallLivingRoutes.ArtIsolation)OathfallLowerMiddleTunnel.Build(terrain);
    Plan=FullscaleNavPlan.FromR3();
    // Entries are replaced before the extensions run, so the extensions see the layout's entry
    // points.
    Plan.entries=OathfallLayout.EntryFeet;
    OathfallLivingRoutes.ExtendPlan(Plan);
    OathfallNewtApproach.ExtendPlan(Plan);
    if(!OathfallLivingRoutes.ArtIsolation)OathfallCrownDescent.ExtendPlan(Plan);
    if(!OathfallLivingRoutes.ArtIsolation)OathfallLowerMiddleTunnel.ExtendPlan(Plan);
    return terrain;
   }catch{Plan=null;UnityEngine.Object.Destroy(terrain);throw;}
  }
 }
 /// <summary>
 /// Passes the current Plan, which is null if Build has not run or has failed.
 /// </summary>
 internal static OathfallNavigationResult BuildNavigation(Scene scene,Transform root,Func<OathfallNavigationResult,bool> import,Action<OathfallNavigationResult> export,bool authoring)=>FullscaleNavAdapter.Build(scene,root,Plan,import,export,authoring);
 internal static FullscaleNavAuditResult Audit(OathfallNavigationResult nav,Transform root,NodeGraph ground=null,NodeGraph air=null)=>FullscaleNavAudit.Validate(nav,root,Plan,ground,air);
}
}
