/*
 * Runs a bounded, log-only movement probe over the lower-middle tunnel when the process is started
 * with the probe flag as a batch validation host, and throws in every outcome once requested.
 * Edges builds the short segments to test: resampled spans straddling each authored path joint,
 * four-unit spans inside four ramp segments, and escapes from the preserved Golem pocket feet to
 * fixed outside points. RunAndAbortIfRequested feeds each edge, in both directions and for Human
 * and Golem hulls, to Observe. Observe snaps both endpoints to authored support, runs RoR2's
 * MoveProbe ground and capsule tests, and writes one line per test through the caller's writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall {
// Dedicated host/no-Artifact diagnostic only.  This deliberately does not use
// owned RoR2 ground queries, no-clip recovery, graph transplant/export, player
// pursuit, Golem stimulus, encounter, no-client success, opt-in, or acceptance.
internal static class OathfallTunnelEdgeProbe {
    internal static bool Requested => Environment.GetCommandLineArgs().Contains("--oathfall-tunnel-edge-probe");

    internal static void RunAndAbortIfRequested(GameObject geometry, Action<string> write) {
        if(!Requested) return;
        var args=Environment.GetCommandLineArgs();
        // Host and client flags must differ, which rejects both-set and neither-set; a client peer
        // then aborts before any geometry is checked, so only the host goes on to probe.
        if(!args.Contains("--pantheon-validate") || !Application.isBatchMode ||
            args.Contains("--oathfall-host")==args.Contains("--oathfall-client"))
            throw new InvalidOperationException("TUNNEL EDGE PROBE requires an isolated validation batch peer");
        if(args.Contains("--oathfall-client"))
            throw new InvalidOperationException("OATHFALL PRIVATE TUNNEL EDGE PROBE PEER: intentional pre-navigation abort; host diagnostic only; NOT a stage pass");
        if(!geometry || geometry.scene.name!="pantheon_oathfall" || OathfallStageTerrain.Plan==null)
            throw new InvalidOperationException("TUNNEL EDGE PROBE requires built owned stage geometry and plan");
        if(write==null) throw new ArgumentNullException(nameof(write));
        var clock=Stopwatch.StartNew();
        int calls=0;
        write("TUNNEL EDGE PROBE BEGIN scope=native-endpoint-and-controller-only graphNotBaked=True noStagePass=True maxCalls=80 maxWallSeconds=20");
        try {
            // Pushes pending transform changes into the physics scene so the following queries see
            // the built geometry where it now sits.
            Physics.SyncTransforms();
            // Each edge costs four calls (two hulls times two directions), so the 80-call cap
            // covers at most 20 edges; the budget is checked before each call and throws rather
            // than stopping silently.
            foreach(var edge in Edges()) foreach(var hull in new[] { HullClassification.Human, HullClassification.Golem })
                for(int reverse=0; reverse<2; reverse++) {
                    if(calls>=80 || clock.Elapsed.TotalSeconds>20)
                        throw new InvalidOperationException("TUNNEL EDGE PROBE reached explicit bounded diagnostic budget");
                    Observe(geometry.transform, edge, reverse!=0, hull, write); calls++;
                }
            write("TUNNEL EDGE PROBE COMPLETE calls="+calls+" elapsedMs="+clock.ElapsedMilliseconds+" result=DIAGNOSTIC_ONLY_NOT_STAGE_PASS");
        }
        finally { write("TUNNEL EDGE PROBE END noGraphExport=True noAcceptance=True elapsedMs="+clock.ElapsedMilliseconds); }
        // Reached only after a full run, once the END line has been written; if the budget check
        // or Observe throws, END is still written and that exception propagates instead.
        throw new InvalidOperationException("OATHFALL PRIVATE TUNNEL EDGE PROBE COMPLETE: intentional pre-navigation abort; NOT a stage pass");
    }

    private sealed class Edge {
        internal string label;
        internal Vector3 a;
        internal Vector3 b;
    }

    private static List<Edge> Edges() {
        var targets=new List<Edge>();
        var path=OathfallLowerMiddleTunnel.Path;
        var samples=FullscaleNavAdapter.Resample(path,4f).ToArray();
        float d=0f;
        // Interior joints only: d is the path distance to the joint. With samples at distances 0,
        // 4, 8, 12 and a joint at 10, FindIndex returns 3, so the edge spans the samples at 8 and
        // 12 and straddles the joint.
        for(int joint=1; joint<path.Length-1; joint++) {
            d+=Vector3.Distance(path[joint-1],path[joint]);
            int i=Array.FindIndex(samples,s=>s.distance>=d);
            // An index of -1 (no sample reaches d) or 0 (no earlier sample) gives no straddling
            // pair, so that joint is skipped.
            if(i>0) targets.Add(new Edge {
                label="authored-joint-"+joint,
                a=samples[i-1].point,
                b=samples[i].point
            });
        }
        // Segment 9 reads path[10], so the path needs at least 11 points; each edge is 4 units
        // long, 2 on each side of the segment midpoint.
        foreach(int segment in new[] { 0,3,6,9 }) {
            var direction=(path[segment+1]-path[segment]).normalized;
            var midpoint=(path[segment+1]+path[segment])*0.5f;
            targets.Add(new Edge {
                label="ramp-interior-"+segment,
                a=midpoint-direction*2f,
                b=midpoint+direction*2f
            });
        }
        // Classified old-gallery pocket escapes.  High/low is direction, not
        // confidence: old contract point is the preserve/outside source endpoint.
        var preservePocketFeet=OathfallLowerMiddleTunnel.PreservedGolemPocketFeet;
        var outsideTargets=new[] {
            new Vector3(144f,11.998f,-160f),
            new Vector3(160f,12.14266f,-152f),
            new Vector3(176f,12.5827f,-152f),
            new Vector3(160f,12.14266f,-152f),
            new Vector3(160f,12.14266f,-152f)
        };
        // Pocket foot i is paired with outsideTargets[i].
        for(int escape=0; escape<preservePocketFeet.Length; escape++)
            targets.Add(new Edge {
                label="old-gallery-pocket-escape-"+escape,
                a=preservePocketFeet[escape],
                b=outsideTargets[escape]
            });
        return targets;
    }

    private static void Observe(Transform owned, Edge edge, bool reverse, HullClassification hull, Action<string> write) {
        // Declared outside the try so the finally can destroy a probe whose setup or tests threw.
        MapNode.MoveProbe probe=null;
        try {
            probe=new MapNode.MoveProbe();
            probe.Init();
            probe.SetHull(hull);
            var controller=probe.testCharacterController;
            // Reverse swaps source and destination, so each edge is tested both ways.
            var a=Support(owned,reverse?edge.b:edge.a);
            var b=Support(owned,reverse?edge.a:edge.b);
            var aPoint=a+Vector3.up*0.1f;
            var bPoint=b+Vector3.up*0.1f;
            // Do not pre-clear endpoints with owned helpers: GroundTest is
            // invoked regardless of the endpoint overlap results.
            var aGround=probe.GetGroundPosition(aPoint);
            var bGround=probe.GetGroundPosition(bPoint);
            // Places the capsule center half the controller height plus 0.01 above the ground,
            // e.g. height 2 on ground y 12 gives center y 13.01.
            var aCenter=aGround+Vector3.up*(0.01f+controller.height*0.5f);
            var bCenter=bGround+Vector3.up*(0.01f+controller.height*0.5f);
            bool pointA=probe.CapsuleOverlapTest(aCenter);
            bool pointB=probe.CapsuleOverlapTest(bCenter);
            string aHits=Overlaps(owned,controller,aCenter);
            string bHits=Overlaps(owned,controller,bCenter);
            bool ground=probe.GroundTest(aCenter,bCenter,6f);
            // Read after GroundTest, so it logs where the probe's controller ended up;
            // terminalDistance measures that against the destination center.
            var terminalCenter=controller.transform.position;
            write("TUNNEL EDGE PROBE edge="+edge.label+" reverse="+reverse+" hull="+hull+" sourceFoot="+a.ToString("F6")+" destinationFoot="+b.ToString("F6")+" adjustedGroundA="+aGround.ToString("F6")+" adjustedGroundB="+bGround.ToString("F6")+" centerA="+aCenter.ToString("F6")+" centerB="+bCenter.ToString("F6")+" radius="+controller.radius+" height="+controller.height+" step="+controller.stepOffset+" slope="+controller.slopeLimit+" endpointClearA="+pointA+" endpointClearB="+pointB+" nativeGroundTest="+ground+" groundTestInvokedDespiteEndpointReject="+(!pointA||!pointB)+" terminalControllerCenter="+terminalCenter.ToString("F6")+" terminalDistance="+Vector3.Distance(terminalCenter,bCenter)+" terminalGrounded="+controller.isGrounded+" ownedAndOtherEndpointHitsA=["+aHits+"] ownedAndOtherEndpointHitsB=["+bHits+"]");
        }
        finally { if(probe!=null && probe.testCharacterController) probe.Destroy(); }
    }

    private static Vector3 Support(Transform owned, Vector3 expected) {
        // Casts from 0.75 above the expected point and rejects any hit more than 0.5 off
        // vertically, e.g. expected y 12 with a hit at 12.6 throws.
        if(!FullscaleNavAdapter.Support(OathfallStageTerrain.Plan,owned,expected+Vector3.up*0.75f,1.5f,out var hit) || Mathf.Abs(hit.point.y-expected.y)>0.5f)
            throw new InvalidOperationException("TUNNEL EDGE PROBE missing exact authored support at "+expected.ToString("F6"));
        return hit.point;
    }

    private static string Overlaps(Transform owned, CharacterController controller, Vector3 center) {
        // Sphere centers sit half the height minus the radius from the center, so the capsule
        // spans the controller's full height: height 2, radius 0.5 gives offset 0.5 and a span of
        // center ±1.
        var offset=Vector3.up*(controller.height*0.5f-controller.radius);
        var mask=(int)LayerIndex.world.mask | (int)LayerIndex.CommonMasks.characterBodiesOrDefault;
        var colliders=Physics.OverlapCapsule(center+offset,center-offset,controller.radius,mask,QueryTriggerInteraction.Ignore);
        // Tags each hit as the probe's own controller, a child of the stage geometry, or anything
        // else, and lists at most 24 of them with the total when more are found.
        return string.Join(";",colliders.Take(24).Select(c=>(c==controller?"probeSelf:":c.transform.IsChildOf(owned)?"owned:":"other:")+c.name+" layer="+c.gameObject.layer+" bounds="+c.bounds).ToArray())+(colliders.Length>24?";TRUNCATED total="+colliders.Length:"");
    }
}
}
