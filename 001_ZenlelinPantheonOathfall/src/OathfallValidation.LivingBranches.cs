/*
 * Drives server-side walking diagnostics and static checks for the stage's living content,
 * reporting every outcome through Check and Write. TraverseLivingBranches first checks Golem-sized
 * support at preserved tunnel pockets. It then spawns each of two walking bodies on each authored
 * branch, in both directions, and steers it with its input bank and motor until every dense point
 * is acknowledged. The lifecycle methods pair up across processes: a full, non-host instance runs
 * LivingClientLifecycle under an exception guard and signals its result, and the host waits a
 * bounded time for that signal. CheckNativeGroves checks the reconstructed foliage's counts,
 * borrowed meshes and materials, uniform scale and soil contact, then records which assets are
 * borrowed and which are scene-owned.
 */
using System;
using System.Collections;
using System.Linq;
using RoR2;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using UnityEngine.Networking;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        // maintenance cpd impossible-local complexity justification: finite native staged traversal remains locally atomic by design.
        private IEnumerator TraverseLivingBranches(bool tunnelOnly = false)
        {
            // Every later step spawns and destroys networked objects, so the coroutine runs only
            // where NetworkServer.active holds; elsewhere it records a failure and stops.
            Check(NetworkServer.active, "LIVING BRANCH requires native server");
            if (!NetworkServer.active) yield break;
            Write("SCOPE LIVING BRANCH: staged native FIRST spawn, server self-owned inputBank/CharacterMotor collision only; NOT whole-ascent or owner-remote network proof; no teleport/jump/velocity/collider edits");
            // Array.IndexOf compares with Vector3.Equals, which is exact, so the junction must
            // appear in the Newt path with exactly these components.
            var split = Array.IndexOf(OathfallNewtApproach.Path, new Vector3(66f, 80f, 80f));
            Check(split >= 0, "LIVING BRANCH authored shared junction exists before selecting actual ascent tail");
            if (split < 0) yield break;
            // The shelf branch is six authored approach points followed by the Newt path from the
            // junction onward, with the junction itself included because Skip starts at its index.
            var shelfOut = new[] {
                new Vector3(140f, 40f, -5f), new Vector3(100f, 50f, -5f), new Vector3(90f, 65f, 45f), new Vector3(110f, 80f, 90f), new Vector3(69.6f, 80f, 90f), new Vector3(66f, 80f, 90f)}
                .Concat(OathfallNewtApproach.Path.Skip(split)).ToArray();
            var ascent = OathfallNewtApproach.Path.ToArray();
            var crown = OathfallCrownDescent.Path.ToArray();
            var middle = OathfallLowerMiddleTunnel.Path.ToArray();
            // Do not invent Newt support where its lost terrain was removed.
            // Validate the actual affordance near every preserved Golem/browser
            // cavity instead: founded floor right beside the authored point and
            // the stage plan's native full-hull support, not merely arrival in a box.
            foreach (var pocket in OathfallLowerMiddleTunnel.PreservedGolemPocketFeet)
            {
                var ground = new RaycastHit();
                var stage = OathfallPlugin.Geometry;
                // The support query begins DetourSpacing above the pocket foot. The hit is
                // accepted only if it lies within 0.5 m of the pocket's height, and the stage plan
                // must also report full Golem hull support at that point.
                var found = stage && FullscaleNavAdapter.Support(OathfallStageTerrain.Plan, stage.transform, pocket + Vector3.up * DetourSpacing, 1.5f, out ground);
                var hull = found && Mathf.Abs(ground.point.y - pocket.y) < 0.5f && FullscaleNavAdapter.SupportedHull(OathfallStageTerrain.Plan, stage.transform, ground.point, HullClassification.Golem);
                Check(found && hull, "LIVING BRANCH tunnel preserved Golem pocket actual support and full native hull=" + pocket + " entryBidirectionalConnectivityRequiredByStageAudit=True");
            }
            // Paths and labels are matched by index, and each forward route is followed by its
            // reverse. tunnelOnly skips indices below 6, so the middle-tunnel pair must stay last.
            var paths = new[] {shelfOut, shelfOut.Reverse().ToArray(), ascent, ascent.Reverse().ToArray(), crown, crown.Reverse().ToArray(), middle, middle.Reverse().ToArray()};
            var labels = new[] {"east-to-shelf", "shelf-to-east", "stem-to-shelf", "shelf-to-stem", "crown-to-middle", "middle-to-crown", "gallery-to-middle-tunnel", "middle-to-gallery-tunnel"};
            // Each body walks every branch, giving 16 runs, or 4 when tunnelOnly is set. Each run
            // spawns and destroys its own master.
            foreach (var bodyName in new[] {"ZenlelinSjornBody", "ZenlelinMeltatixBody"})
                for (var branch = 0; branch < paths.Length; branch++)
                {
                if (tunnelOnly && branch < 6) continue;
                CharacterMaster master = null;
                CharacterBody body = null;
                var path = paths[branch];
                var route = LivingBranchDense(path);
                var expected = 0f;
                // expected is the authored polyline length, summed from the sparse path rather
                // than the dense route. It later sets the time budget and the minimum distance
                // travelled.
                for (var i = 1; i < path.Length; i++) expected += Vector3.Distance(path[i - 1], path[i]);
                var begin = Time.realtimeSinceStartup;
                // Each run gets a third of a second per authored metre plus 25 s, and at least 60
                // s. For example, 300 m gives 125 s. The budget is capped 30 s before the overall
                // diagnostic deadline.
                var deadline = Mathf.Min(DiagnosticDeadline - 30f, begin + Mathf.Max(60f, expected / 3f + 25f));
                var label = bodyName + "/" + labels[branch];
                // A pre-contract wall-clock window can expire while the entire
                // ascent remains a valid player path under whole-machine lag.
                // Keep the remaining exit/lifecycle reserve.
                Check(deadline > begin + 8f, "LIVING BRANCH remaining diagnostic budget " + label);
                // Once too little budget is left, yield break abandons every remaining branch for
                // both bodies, not just this one.
                if (deadline <= begin + 8f) yield break;
                var point = 0;
                var travelled = 0f;
                var first = Vector3.zero;
                var previous = Vector3.zero;
                var valid = false;
                try
                {
                    var prefab = FullBodyPrefab(bodyName);
                    Check(prefab, "LIVING BRANCH registered " + label);
                    // A continue inside the try still runs the finally block. It also skips the
                    // 0.2 s pause at the end of the loop body.
                    if (!prefab) continue;
                    // The fixture starts 1 m above the first dense point and must then fall and
                    // settle onto the terrain.
                    master = SpawnWalkingFixture(prefab, route[0] + Vector3.up);
                    // A player's spawn point is naturally near the stage terrain;
                    // do not mistake the fixture's authored floating placeholder
                    // for a proven native falling/air-stepping condition.
                    var readyUntil = Mathf.Min(deadline, Time.realtimeSinceStartup + 5f);
                    while (Time.realtimeSinceStartup < readyUntil)
                    {
                        body = master ? master.GetBody() : null;
                        // The body is usable only once it has a motor and an input bank and the
                        // server holds effective authority over both the object and the motor.
                        // Otherwise the input writes below would not drive the simulation.
                        if (body && body.characterMotor && body.inputBank && Util.HasEffectiveAuthority(body.gameObject) && body.characterMotor.hasEffectiveAuthority) break;
                        yield return null;
                    }
                    valid = body && body.characterMotor && body.inputBank && Util.HasEffectiveAuthority(body.gameObject) && body.characterMotor.hasEffectiveAuthority;
                    Check(valid, "LIVING BRANCH native server fixture " + label);
                    if (!valid) continue;
                    // Native invincibility only prevents the lethal-hazard debug
                    // HealthComponent from killing the validator-owned body while
                    // this timed-window-only diagnostic necessarily enters pits.
                    body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    // Input is cleared before settling so the fixture lands where it was placed
                    // instead of drifting.
                    body.inputBank.moveVector = Vector3.zero; body.characterMotor.moveDirection = Vector3.zero;
                    while (body && !body.characterMotor.isGrounded && Time.realtimeSinceStartup < readyUntil) yield return null;
                    if (!body) { Check(false, "LIVING BRANCH body lost during settle " + label); continue; }
                    previous = first = body.footPosition;
                    // The settled foot must be grounded within 1.2 m horizontally and 1 m
                    // vertically of the first dense point.
                    valid = body.characterMotor.isGrounded && Vector3.ProjectOnPlane(first - route[0], Vector3.up).magnitude < 1.2f && Mathf.Abs(first.y - route[0].y) < 1f;
                    Check(valid, "LIVING BRANCH native FIRST spawn/settle " + label + " actualFoot=" + first + " authored=" + route[0] + " notWholeAscent=True");
                    if (!valid) continue;
                    var progress = Time.realtimeSinceStartup;
                    var nextTrace = progress + 3f;
                    while (point < route.Length && Time.realtimeSinceStartup < deadline)
                    {
                        // Death, a destroyed body or lost authority ends the walk with valid set
                        // false. Cleanup still happens in the finally block.
                        if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(body.gameObject) || !body.characterMotor.hasEffectiveAuthority) { valid = false; break; }
                        var actual = body.footPosition;
                        // travelled adds up the per-frame foot displacement, so falls and climbs
                        // count as well as horizontal walking.
                        travelled += Vector3.Distance(previous, actual);
                        previous = actual;
                        // Several dense points can be acknowledged in one frame. A point counts as
                        // reached when the foot is under DetourSpacing away horizontally and under
                        // 0.85 m away vertically. Each acknowledgement restarts the stall timer.
                        while (point < route.Length) {
                            var remaining = Vector3.ProjectOnPlane(route[point] - actual, Vector3.up);
                            if (remaining.magnitude >= DetourSpacing || Mathf.Abs(route[point].y - actual.y) >= 0.85f) break;
                            Write("LIVING BRANCH ACK " + label + " point=" + point + "/" + route.Length + " actualFoot=" + actual + " goal=" + route[point] + " grounded=" + body.characterMotor.isGrounded + " travelled=" + travelled);
                            point++; progress = Time.realtimeSinceStartup;
                        }
                        if (point == route.Length) break;
                        // Jump/fall is locomotion, not failure when the native
                        // ledge reaches/passes the exact dense acknowledgement.
                        // Only active movement that makes neither distance nor
                        // height progress for 10 seconds is a stalled branch.
                        if (Time.realtimeSinceStartup - progress > 10f) { valid = false; Write("LIVING BRANCH STALL " + label + " point=" + point + " actualFoot=" + actual + " goal=" + route[point] + " velocity=" + body.characterMotor.velocity); break; }
                        // A sample is logged at most every 3 s, so long walks leave a trace
                        // without writing every frame.
                        if (Time.realtimeSinceStartup >= nextTrace) {
                            nextTrace = Time.realtimeSinceStartup + 3f;
                            Write("LIVING BRANCH SAMPLE " + label + " point=" + point + " actualFoot=" + actual + " velocity=" + body.characterMotor.velocity + " grounded=" + body.characterMotor.isGrounded);
                        }
                        // Steering is horizontal only. If the goal is straight above or below, the
                        // normalized vector is zero, and the guard on the facing direction skips
                        // turning.
                        var input = Vector3.ProjectOnPlane(route[point] - actual, Vector3.up).normalized;
                        body.inputBank.moveVector = input;
                        body.characterMotor.moveDirection = input;
                        // Sprint is cleared every frame so the body walks at its plain movement
                        // speed.
                        body.isSprinting = false;
                        if (body.characterDirection && input.sqrMagnitude > .001f) body.characterDirection.forward = input;
                        yield return null;
                    }

                    if (!body) { Check(false, "LIVING BRANCH body lost " + label); continue; }
                    // Input is cleared before the settle check so the body is judged at rest
                    // rather than while still being steered.
                    body.inputBank.moveVector = Vector3.zero; body.characterMotor.moveDirection = Vector3.zero;
                    var stable = 0f;
                    // Require genuine synchronized settling rather than calling
                    // the last foothold after one transient zero-velocity frame.
                    var settleUntil = Mathf.Min(deadline, Time.realtimeSinceStartup + 3f);
                    // stable grows by unscaled frame time only while the body is grounded near the
                    // final point, and resets to zero on any other frame. It must reach 0.3 s of
                    // continuous rest within 3 s.
                    while (body && stable < 0.3f && Time.realtimeSinceStartup < settleUntil)
                    {
                        var near = body.footPosition - route[route.Length - 1];
                        var rested = body.characterMotor.isGrounded && Vector3.ProjectOnPlane(near, Vector3.up).magnitude < 1.2f && Mathf.Abs(near.y) < 1f;
                        stable = rested ? stable + Time.unscaledDeltaTime : 0f;
                        yield return null;
                    }
                    // If the body is gone, the last sampled foot position is used as the end.
                    var end = body ? body.footPosition : previous;
                    var nearEnd = Vector3.ProjectOnPlane(end - route[route.Length - 1], Vector3.up).magnitude < 1.2f && Mathf.Abs(end.y - route[route.Length - 1].y) < 1f;
                    // Also prove the expected topology: a live body merely
                    // remaining in the shared shelf bench or falling back to
                    // spawn is not native reachability.
                    var progressLine = Vector3.ProjectOnPlane(end - first, Vector3.up).magnitude;
                    // The straight-line horizontal gain must exceed 90% of the route's
                    // start-to-end horizontal distance: 100 m authored needs more than 90 m. The
                    // height change must be within 2 m of the authored change, so 30 m needs more
                    // than 28 m. Both compare magnitudes only.
                    var progressed = progressLine > Vector3.ProjectOnPlane(route[route.Length - 1] - route[0], Vector3.up).magnitude * .9f && Mathf.Abs(end.y - first.y) > Mathf.Abs(route[route.Length - 1].y - route[0].y) - 2f;
                    // For example, a 200 m authored path passes only if more than 170 m of foot
                    // movement was summed, on top of every point being reached, the straight-line
                    // gains, ending near the final point and 0.3 s of rest.
                    var complete = valid && point == route.Length && travelled > expected * .85f && progressed && nearEnd && stable >= .3f;
                    Check(complete, "LIVING BRANCH native complete " + label + " points=" + point + "/" + route.Length + " actualEnd=" + end + " metres=" + travelled + " authoredMetres=" + expected + " stableSeconds=" + stable + " elapsed=" + (Time.realtimeSinceStartup - begin) + " scope=serverOwnedCollisionOnly");
                }
                finally
                {
                    // The finally block runs on success, on continue and on failure. It stops
                    // steering and destroys the body and its networked master, so no fixture
                    // outlives its run.
                    if (body && body.inputBank && body.characterMotor) { body.inputBank.moveVector = Vector3.zero; body.characterMotor.moveDirection = Vector3.zero; }
                    if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
                }
                // The short real-time pause between runs is reached only when a run finishes its
                // try block without continue.
                yield return new WaitForSecondsRealtime(.2f);
                }
        }

        private void BeginLivingLifecycleObservation()
        {
            // The observer starts only on a full, non-host instance, and at most once per
            // component because of the flag.
            if (host || !full || livingLifecycleStarted) return;
            livingLifecycleStarted = true;
            // Do not start a verifier-owned spontaneous Teleport/charge. That
            // would claim ownership of natural destination diagnostics. Only
            // observe a Teleport which some real native owner actually starts.
            StartCoroutine(GuardLivingLifecycleObservation());
        }

        /// <summary>
        /// The enumerator is stepped by hand because a yield cannot sit inside a try block that has
        /// a catch. Any exception from LivingClientLifecycle becomes a failed check and a FAIL
        /// signal instead of silently stopping the coroutine.
        /// </summary>
        private IEnumerator GuardLivingLifecycleObservation()
        {
            var routine = LivingClientLifecycle();
            while (true)
            {
                bool canContinue;
                Exception exception = null;
                try { canContinue = routine.MoveNext(); } catch (Exception e) { canContinue = false; exception = e; }
                if (exception != null) { Check(false, "LIVING lifecycle observer exception " + exception); Signal("client-living-lifecycle", "FAIL"); yield break; }
                if (!canContinue) break;
                // The inner routine's yielded value is passed on unchanged, so Unity still applies
                // its waits and nested routines.
                yield return routine.Current;
            }
        }

        private IEnumerator WaitForLivingLifecycleObservation()
        {
            // Only the full host waits for the client's result, which arrives through the shared
            // client-living-lifecycle signal.
            if (!host || !full) yield break;
            // Master may have arrived in stage and entered minutes of ordinary
            // native Grove traversal before this step begins. The 45 s native
            // owner-chain cap is measured from the Teleport START broadcast and
            // included here; polling is read-only and never waits on a floor.
            var until = Mathf.Min(DiagnosticDeadline - 45f, Time.realtimeSinceStartup + 29f);
            while (!Has("client-living-lifecycle") && Time.realtimeSinceStartup < until) yield return null;
            // A missing signal fails the check and is reported as missing rather than as null.
            Check(ReadSignal("client-living-lifecycle") == "PASS", "LIVING client actual natural charge/post-charge presentation observation completed: " + (ReadSignal("client-living-lifecycle") ?? "missing"));
        }

        /// <summary>
        /// The soil reference is a point in the mesh's own space, moved to world space with the
        /// plant's transform. A missing filter or an unknown mesh throws instead of returning a
        /// guessed position, and the throw leaves CheckNativeGroves.
        /// </summary>
        private static Vector3 NativePlantBase(MeshFilter filter) {
            if (!filter || !OathfallNativeGroves.TryGetGroundReference(filter.sharedMesh, out var groundReference)) throw new InvalidOperationException("Native plant actual-mesh soil reference unavailable");
            return filter.transform.TransformPoint(groundReference);
        }

        private void CheckNativeGroves(OathfallLivingRegions regions) {
            var geometry = OathfallPlugin.Geometry;
            var groves = geometry ? geometry.GetComponentInChildren<OathfallNativeGroves>() : null;
            // The grove's plant count must equal the region plan's count and lie between 1 and
            // 112. The check tolerates a missing grove, and the method returns right after it in
            // that case.
            Check(groves && regions && groves.nativePlants == regions.nativePlants && groves.nativePlants > 0 && groves.nativePlants <= 112, "LIVING native textured plants match supported regional placements count=" + (groves ? groves.nativePlants : 0));
            if (!groves) return;
            var filters = groves.GetComponentsInChildren<MeshFilter>();
            // Each plant must have exactly one filter and one renderer, and all plants must share
            // exactly two borrowed meshes and two borrowed materials.
            Check(filters.Length == groves.nativePlants && groves.renderers.Count == filters.Length && groves.borrowedMeshes.Count == 2 && groves.borrowedMaterials.Count == 2, "LIVING native foliage uses exactly two borrowed LOD0 sources across three ecological labels, one renderer per supported plant");
            var fits = groves.FootprintValidatedPlants == filters.Length && groves.FootprintRejectedPlants == 0;
            Check(fits, "LIVING all native fern canopy bounds pass core/tread/pad/apron policy with bounded3.5degree motion margin, scaleReduced=" + groves.FootprintScaleReducedPlants);
            var meshesAndMaterialsValid = true;
            var grounded = 0;
            long referencedVertices = 0, referencedTriangles = 0;
            foreach (var filter in filters)
            {
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();
                // &= evaluates each new condition for every plant, so one bad plant fails the
                // overall check while the loop still counts every plant's vertices and grounding.
                meshesAndMaterialsValid &= mesh && renderer && renderer.enabled && groves.borrowedMeshes.Contains(mesh) && mesh.subMeshCount == 1 && mesh.vertexCount <= 1000;
                if (mesh && renderer)
                {
                    var mats = renderer.sharedMaterials;
                    var known = OathfallNativeGroves.TryGetNativeMaterialState(mesh, out var expected);
                    // The single shared material must be the exact borrowed instance recorded for
                    // this mesh, with the expected shader, main texture, instancing flag, cutoff
                    // and cull. Float values may differ by at most 0.00001.
                    meshesAndMaterialsValid &= known && mats.Length == 1 && mats.All(m => m && m == expected.material && groves.borrowedMaterials.Contains(m) && m.shader && m.shader == expected.shader && m.shader.isSupported && m.shader.name == "SpeedtreeOverride/SpeedtreeCustom" && m.GetTexture("_MainTex") && m.GetTexture("_MainTex") == expected.mainTexture && m.enableInstancing == expected.instancing && Mathf.Abs(m.GetFloat("_Cutoff") - expected.cutoff) < 0.00001f && Mathf.Abs(m.GetFloat("_Cull") - expected.cull) < 0.00001f);
                    var localScale = filter.transform.localScale;
                    // Native SourceGeometry width can be less than height/depth
                    // even though its pre-billboard IsCross plane thickness is
                    // uniform. Uniformity belongs to the reconstructed local scale.
                    meshesAndMaterialsValid &= LivingFinite(localScale) && localScale.x > 0f && Mathf.Abs(localScale.x - localScale.y) < .00001f && Mathf.Abs(localScale.x - localScale.z) < .00001f && LivingFinite(mesh.bounds.center) && LivingFinite(mesh.bounds.size) && LivingFinite(filter.transform.position);
                    // The vertex and index totals are only reported. Triangles are later shown as
                    // the index count divided by 3.
                    referencedVertices += mesh.vertexCount;
                    referencedTriangles += mesh.GetIndexCount(0);
                    var foot = NativePlantBase(filter);
                    // Grounding must be provable from the native asset even if
                    // a calibration change narrows the chamber floor. Detect only
                    // real plant/stage collision; never mistake a floater for soil.
                    const float soilUpward=.1f;
                    const float soilDownward=.2f;
                    // The ray starts 0.1 m above the plant base and runs 0.2 m down, covering 0.1
                    // m on either side. A hit counts only if its collider belongs to the stage
                    // geometry and lies within 0.04 m of the base height.
                    var soilOrigin=foot+Vector3.up*soilUpward;
                    var soilDirection=Vector3.down;
                    var soilDistance=soilDownward;
                    var soilMask=LayerIndex.world.mask;
                    if (Physics.RaycastAll(soilOrigin, soilDirection, soilDistance, soilMask, QueryTriggerInteraction.Ignore).Any(h => h.collider.transform.IsChildOf(geometry.transform) && Mathf.Abs(h.point.y - foot.y) < 0.04f)) grounded++;
                    // Plant objects are registered as scene-owned polish assets, without
                    // duplicates.
                    if (!polishAssets.Contains(filter.gameObject)) polishAssets.Add(filter.gameObject);
                }
            }
            Check(meshesAndMaterialsValid && grounded == filters.Length, "LIVING actual borrowed fern meshes/materials and grounded bases preserved grounded=" + grounded + " plants=" + filters.Length + " referencedInstanceVertices=" + referencedVertices + " referencedInstanceTriangles=" + referencedTriangles/3 + " cpuMeshRead=False batchingNotProven=True");
            // GetComponentsInChildren includes the grove root, so exactly one MonoBehaviour means
            // the grove owner is the only script allowed. Any collider, network identity, LOD
            // group or component whose type is named Tree fails the check.
            Check(groves.GetComponentsInChildren<Collider>().Length == 0 && groves.GetComponentsInChildren<NetworkIdentity>().Length == 0 && groves.GetComponentsInChildren<LODGroup>().Length == 0 && groves.GetComponentsInChildren<MonoBehaviour>().Length==1 && !groves.GetComponentsInChildren<Component>().Any(c => c && c.GetType().Name == "Tree"), "LIVING native plant reconstruction has only its cosmetic owner, no prefab gameplay/physics/Tree/LOD components");
            if (!polishAssets.Contains(groves.gameObject)) polishAssets.Add(groves.gameObject);
            // Borrowed meshes, materials and their main textures are collected separately from
            // polishAssets so they can be told apart from scene-owned objects.
            foreach (var mesh in groves.borrowedMeshes) if (!nativeGroveBorrowed.Contains(mesh)) nativeGroveBorrowed.Add(mesh);
            foreach (var mesh in groves.borrowedMeshes) if (OathfallNativeGroves.TryGetNativeMaterialState(mesh, out var state)) Write("LIVING native fern material source mesh=" + mesh.name + " material=" + state.material.name + " cutoff=" + state.cutoff + " cull=" + state.cull + " instancing=" + state.instancing + " actualLoadedMetadataSnapshot=True materialWrites=0");
            foreach (var material in groves.borrowedMaterials) {
                if (!nativeGroveBorrowed.Contains(material)) nativeGroveBorrowed.Add(material);
                var texture=material.GetTexture("_MainTex");
                if(texture && !nativeGroveBorrowed.Contains(texture))nativeGroveBorrowed.Add(texture);
            }
            // Every borrowed asset must be non-null and absent from polishAssets, so none of them
            // is listed among the scene-owned objects.
            Check(nativeGroveBorrowed.All(o => o && !polishAssets.Contains(o)), "LIVING native plant assets are borrowed, never registered for scene destruction");
        }
    }
}
