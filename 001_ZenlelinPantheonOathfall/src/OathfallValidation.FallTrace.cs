/*
 * OathfallValidationFallTrace runs only when a command-line flag is given. It attaches to an owner
 * object and logs one TSV of a body's foot position, velocity, grounding, authority and
 * network-transform queue readback, sampled every 0.05 s of real time. It adds event rows for a
 * MapZone teleport and for the first authoritative descent below y = -5. It stops on deadline, row
 * cap, teleport follow-up or body loss, writes its file once and removes itself. The
 * OathfallValidation coroutine spawns each listed body on each walking route, steers them toward
 * the waypoints every frame, and checks completion, distance travelled and ambient monster
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed class OathfallValidationFallTrace : MonoBehaviour
    {
        internal const string Flag = "--oathfall-fall-trace";
        /// <summary>
        /// Read once when the class is first used, so Begin returns null and adds no component
        /// unless the flag was passed at launch.
        /// </summary>
        private static readonly bool Requested = Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;
        private RoR2.CharacterBody body;
        private RoR2.Networking.CharacterNetworkTransform cnt;
        private RoR2.MapZone zone;
        private readonly List<string> samples = new List<string>(256);
        private string path;
        /// <summary>
        /// afterEvent starts at infinity so Update's post-event cutoff applies only after
        /// MapZoneReturned sets it. next starts at zero, so the first Update takes a sample at
        /// once.
        /// </summary>
        private float deadline, next, afterEvent = float.PositiveInfinity;
        private bool closed, ownerDescentObserved;
        internal static OathfallValidationFallTrace Begin(GameObject owner, RoR2.CharacterBody body, string role)
        {
            // Callers get null both when tracing is off and when setup fails, so they must handle
            // a null trace.
            if (!Requested) return null;
            OathfallValidationFallTrace trace = owner.AddComponent<OathfallValidationFallTrace>();
            try
            {
                trace.body = body;
                trace.cnt = body.GetComponent<RoR2.Networking.CharacterNetworkTransform>();
                // Every loaded MapZone is scanned; if several match the scene and name, the last
                // one found is kept.
                foreach (RoR2.MapZone found in UnityEngine.Object.FindObjectsOfType<RoR2.MapZone>())
                    if (found.gameObject.scene.name == "pantheon_oathfall" && found.name == "OathfallPlayableBounds")
                        trace.zone = found;
                // Role, network id and a random 32-hex-digit GUID go into the name, so traces of
                // different bodies or runs do not overwrite each other.
                string file = "oathfall-fall-trace-" + role + "-" + body.netId.Value + "-" + Guid.NewGuid().ToString("N") + ".tsv";
                trace.path = System.IO.Path.Combine(Paths.BepInExRootPath, file);
                // The header is stored as the first entry of samples, so it counts toward the
                // 805-row cap in Record and Update.
                trace.samples.Add("kind\tframe\trealtime\tbody\tbodyAuthority\tmotorAuthority\tfootX\tfootY\tfootZ\tvelocityX\tvelocityY\tvelocityZ\tgrounded\tqueueCount\toldestTime\tnewestTime\trejectBefore\tfixedTime\tstopwatchTicks");
                trace.deadline = Time.realtimeSinceStartup + 40f;
                // Close unsubscribes this handler, so the zone keeps no reference to a closed
                // trace.
                if (trace.zone) trace.zone.onBodyTeleport += trace.MapZoneReturned;
                trace.Record(trace.zone ? "begin-owned-zone-listener" : "begin-zone-unobserved");
                return trace;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("OATHFALL private fall trace UNOBSERVED " + ex);
                trace.Close();
                return null;
            }
        }
        private void MapZoneReturned(RoR2.CharacterBody value)
        {
            // Teleports of other bodies are ignored. After this body's teleport the trace runs one
            // more second of real time and then Update closes it.
            if (value != body) return;
            try { Record("native-owned-MapZone-postTeleport-event"); afterEvent = Time.realtimeSinceStartup + 1f; }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("OATHFALL private fall trace event UNOBSERVED " + ex); Close(); }
        }
        private void FixedUpdate()
        {
            // The descent row is written at most once, and only while both the motor and the
            // body's game object have effective authority and the foot is below y = -5.
            if (closed || ownerDescentObserved || !body || !body.characterMotor || !body.characterMotor.hasEffectiveAuthority || !RoR2.Util.HasEffectiveAuthority(body.gameObject) || body.footPosition.y >= -5f) return;
            // The flag is set before Record, so a Record that throws cannot make later fixed steps
            // retry the row.
            ownerDescentObserved = true;
            try { Record("effective-owner-fixed-descent-below-minus5"); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("OATHFALL private fall trace descent UNOBSERVED " + ex); Close(); }
        }
        private void Update()
        {
            if (closed) return;
            try
            {
                // Close triggers: body destroyed, 40 s since Begin, 1 s after the teleport event,
                // or the 805-row cap.
                if (!body || Time.realtimeSinceStartup >= deadline || Time.realtimeSinceStartup >= afterEvent || samples.Count >= 805)
                { Close(); return; }
                // At 0.05 s spacing, 40 s gives at most about 800 sample rows. With the header and
                // the two event rows this comes to 803, just under the cap. A low frame rate
                // yields at most one sample per frame.
                if (Time.realtimeSinceStartup >= next) { next = Time.realtimeSinceStartup + 0.05f; Record("sample"); }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("OATHFALL private fall trace sample UNOBSERVED " + ex); Close(); }
        }
        private void Record(string kind)
        {
            // Rows are dropped silently once the trace is closed, the path is unset, the body is
            // gone or the cap is reached.
            if (closed || string.IsNullOrEmpty(path) || !body || samples.Count >= 805) return;
            Vector3 foot = body.footPosition;
            RoR2.CharacterMotor motor = body.characterMotor;
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            samples.Add(kind + "\t" + Time.frameCount + "\t" + F(Time.realtimeSinceStartup) + "\t" + body.netId.Value + "\t" + RoR2.Util.HasEffectiveAuthority(body.gameObject) + "\t" + (motor && motor.hasEffectiveAuthority) + "\t" + V(foot) + "\t" + V(velocity) + "\t" + (motor && motor.isGrounded) + "\t" + OathfallValidation.FallQueueReadback(cnt) + "\t" + F(Time.fixedTime) + "\t" + System.Diagnostics.Stopwatch.GetTimestamp());
        }
        /// <summary>
        /// Invariant culture keeps "." as the decimal separator on every locale, so the
        /// tab-separated numbers stay parseable.
        /// </summary>
        private static string F(float v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return F(v.x) + "\t" + F(v.y) + "\t" + F(v.z); }
        /// <summary>
        /// Close is idempotent through closed. A failed write is only logged, and Destroy removes
        /// just this component, not the owner.
        /// </summary>
        internal void Close()
        {
            if (closed) return;
            closed = true;
            if (zone) zone.onBodyTeleport -= MapZoneReturned;
            try { if (!string.IsNullOrEmpty(path)) System.IO.File.WriteAllLines(path, samples); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("OATHFALL private fall trace output UNOBSERVED " + ex); }
            UnityEngine.Object.Destroy(this);
        }
        /// <summary>
        /// Destroying the owner object still writes the partial trace.
        /// </summary>
        private void OnDestroy() { Close(); }
    }

    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        private struct PadNetworkReadback
        {
            internal long wallTicks;
            internal int frame;
            internal float realtime, delta, unscaledDelta, fixedTime, fixedDelta, maximumDelta;
            internal bool cntPresent, kccPresent, cntAuthority, motorAuthority;
            internal float serverFixed, interval, factor, delay, lastTransmit, newestTime;
            internal Vector3 transform, core, foot, transient, initialSimulation, newestPosition;
        }
        private enum RegionalAudioPhase { Any, Idle, Charging }
        private struct UpperLoftDoublePoint { internal double x, y, z; }
        private struct DetourHull
        {
            internal float radius, height, slope, step;
        }
        /// <summary>
        /// Spawns one fixture per body name per route, starting them at staggered times. Each frame
        /// it writes a horizontal move direction toward the current waypoint, or a detour, into the
        /// input bank and the motor. At the end it checks that every fixture finished each route
        /// with more than 900 m travelled, and that ambient monsters appeared and moved.
        /// </summary>
        private System.Collections.IEnumerator TraversalValidation()
        {
            bool underrootApproachAttempt = System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--oathfall-underroot-approach");
            string[] bodyNames = new[] { "ZenlelinPantheonZarielBody", "ZenlelinPantheonRavenQueenBody",
                "ZenlelinPantheonTiamatBody", "ZenlelinPantheonVoidBody", "ZenlelinPantheonAsteriaBody",
                "ZenlelinPantheonZuesBody", "ZenlelinHabeasBody", "ZenlelinMeltatixBody",
                "ZenlelinAsteriusBody", "ZenlelinSjornBody" };
            Vector3[][] routes = ClearTeleporterApproachRoutes();
            CaptureTraversalInteractables();
            List<TraversalFixture> fixtures = new List<TraversalFixture>();
            Dictionary<int, Vector3> ambientBefore = new Dictionary<int, Vector3>();
            bool ambientSeen = false, ambientMoved = false;
            // The longest authored route sets the time budget for every fixture.
            float longestRoute = routes.Max(route => new Lambdas().RouteLength(route));
            float traversalBegin = Time.realtimeSinceStartup;
            // The budget is the larger of 260 s and length / 6 * 1.35 + 45, capped 300 s before
            // DiagnosticDeadline. Example: 1200 m gives 200 * 1.35 + 45 = 315 s, while 600 m gives
            // 180 s, which is raised to 260 s.
            float traversalDeadline = Mathf.Min(DiagnosticDeadline - 300f, traversalBegin + Mathf.Max(260f, longestRoute / 6f * 1.35f + 45f));
            float traversalSimulationStart = Time.time;
            float nextTraversalDiagnostic = traversalBegin + 10f;
            int traversalFrames = 0;
            Write("FULL traversal budget longestAuthoredMeters=" + longestRoute + " allowedSeconds=" + (traversalDeadline - traversalBegin) + " bothRoutes=True");
            try
            {
                // routeIndex is recomputed in the increment step as i / bodyNames.Length, so the
                // first ten iterations use route 0 and the next ten route 1, while the role cycles
                // with i % 10.
                for (int i = 0, routeIndex = 0; i < bodyNames.Length * routes.Length; i++, routeIndex = i / bodyNames.Length)
                {
                    string role = bodyNames[i % bodyNames.Length];
                    GameObject prefab = FullBodyPrefab(role);
                    Check(prefab, "FULL registered traversal body " + role);
                    if (!prefab) continue;
                    // The spawn grid is five wide at 3 m spacing, stepping back 3 m for each group
                    // of five. Example: i = 7 gives x offset (2 - 2) * 3 = 0, z offset -3 and 1 m
                    // of lift.
                    Vector3 entry = OathfallLayout.Entry + new Vector3((i % 5 - 2) * 3f, 1f, -(i / 5) * 3f);
                    CharacterMaster master = SpawnWalkingFixture(prefab, entry);
                    RoR2.CharacterBody body = master ? master.GetBody() : null;
                    Check(body && body.characterMotor && body.inputBank && Util.HasEffectiveAuthority(body.gameObject), "FULL native server-owned motor fixture " + role);
                    if (!body)
                    {
                        if (master) NetworkServer.Destroy(master.gameObject);
                        continue;
                    }
                    // The patrol uses the native hidden-invincibility mechanism so an incidental
                    // monster cannot end the whole all-boon completion dive.
                    body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    // Start times are staggered 2 s plus 1.1 s per index, so i = 19 begins 22.9 s
                    // after traversalBegin.
                    fixtures.Add(new TraversalFixture { master = master, body = body, route = routes[routeIndex], begins = traversalBegin + 2f + i * 1.1f, previous = body.footPosition, label = role + "/route" + routeIndex });
                    Write("FIXTURE FULL native body=" + body.name + " master=" + master.netId + " invulnerable=true AIoff movement=inputbank/nativeCharacterMotor; no flight/jump/teleport/collider edits");
                }
                float authorityDeadline = Time.realtimeSinceStartup + 5f;
                while (fixtures.Any(f => f.body && f.body.GetComponent<EntityStateMachine>()?.state is RoR2.SpawnState) && Time.realtimeSinceStartup < authorityDeadline) yield return null;
                bool allSteerable = fixtures.All(f => f.body && f.body.GetComponent<EntityStateMachine>()?.state is not RoR2.SpawnState && f.body.healthComponent.alive && f.body.healthComponent.godMode && f.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && Util.HasEffectiveAuthority(f.body.gameObject) && f.body.characterMotor && f.body.inputBank);
                Check(allSteerable, "FULL all walking fixtures own input after actual native body-start event, AI cannot overwrite steering");
                // Ending early still runs the finally block, which destroys every spawned fixture.
                if (!allSteerable) yield break;
                if (underrootApproachAttempt) PrepareUnderrootApproach(fixtures, traversalDeadline);
                while (fixtures.Any(f => !f.complete) && Time.realtimeSinceStartup < traversalDeadline)
                {
                    ++traversalFrames;
                    if (Time.realtimeSinceStartup >= nextTraversalDiagnostic)
                    {
                        nextTraversalDiagnostic = Time.realtimeSinceStartup + 10f;
                        Write("FULL TRAVERSE CLOCK realElapsed=" + (Time.realtimeSinceStartup - traversalBegin) + " simulationElapsed=" + (Time.time - traversalSimulationStart) + " steeringFrames=" + traversalFrames + " timeScale=" + Time.timeScale + " active=[" + string.Join(";", fixtures.Where(f => !f.complete && !f.failed).Select(f => f.label + ":w" + f.point + ":foot" + f.body.footPosition + ":goal" + f.route[f.point] + ":cd" + f.body.characterMotor.velocity + ":g" + f.body.characterMotor.isGrounded).ToArray()) + "]");
                    }
                    // Ambient monsters are keyed by instance ID and their first-seen position is
                    // never updated. Movement is therefore measured from first sighting, with
                    // sqrMagnitude > 1 meaning more than 1 m.
                    foreach (CharacterBody t in CharacterBody.readOnlyInstancesList)
                        if (t && t.teamComponent && t.teamComponent.teamIndex == TeamIndex.Monster && t.healthComponent && t.healthComponent.alive)
                        { ambientSeen = true; if (!ambientBefore.TryGetValue(t.GetInstanceID(), out Vector3 at)) ambientBefore[t.GetInstanceID()] = t.transform.position; else if ((t.transform.position - at).sqrMagnitude > 1f) ambientMoved = true; }
                    foreach (TraversalFixture f in fixtures)
                    {
                        Vector3[] route = f.route;
                        // Fixtures that are not yet due, have failed or have finished are skipped.
                        if (!f.body || f.failed || f.point >= route.Length || Time.realtimeSinceStartup < f.begins) continue;
                        if (!f.body.healthComponent.alive || !Util.HasEffectiveAuthority(f.body.gameObject)) { f.failed = true; Check(false, "FULL fixture lost life/native authority " + f.body.name); continue; }
                        // When the underroot hook handles a fixture, normal steering and distance
                        // tracking are skipped for it that frame.
                        if (underrootApproachAttempt && TickUnderrootApproach(f)) continue;
                        Vector3 foot = f.body.footPosition;
                        // Distance adds the actual foot displacement each frame, including falls
                        // and sideways drift, not just route length.
                        f.distance += Vector3.Distance(foot, f.previous); f.previous = foot;
                        Vector3 goal = route[f.point];
                        Vector3 toGoal = Vector3.ProjectOnPlane(goal - foot, Vector3.up);
                        // A waypoint counts as reached within 1.8 m horizontally and 1.4 m
                        // vertically. The loop can advance past several close waypoints in one
                        // frame and clears any local detour each time.
                        while (toGoal.magnitude < 1.8f && Mathf.Abs(goal.y - foot.y) < 1.4f)
                        {
                            Write("FULL TRAVERSE " + f.body.name + " waypoint=" + f.point + " actualFoot=" + foot + " grounded=" + f.body.characterMotor.isGrounded + " travelled=" + f.distance);
                            f.localDetour = null; f.localDetourGoal = -1; f.localDetourAttempts = 0;
                            ++f.point; f.lastProgress = Time.realtimeSinceStartup;
                            // On the last waypoint, input is zeroed, the first fixture alone takes
                            // a snapshot, and the body and master are destroyed. The finally block
                            // then finds f.master gone and skips it.
                            if (f.point == route.Length) { f.complete = true; f.body.inputBank.moveVector = Vector3.zero; f.body.characterMotor.moveDirection = Vector3.zero; if (f == fixtures[0]) Snapshot("oathfall-full-traversal"); f.master.DestroyBody(); NetworkServer.Destroy(f.master.gameObject); break; }
                            goal = route[f.point]; toGoal = Vector3.ProjectOnPlane(goal - foot, Vector3.up);
                        }
                        if (f.complete) continue;
                        // Stall reports start 5 s after the last waypoint progress and repeat
                        // every 5 s. They are skipped while lastProgress is still 0 or less, which
                        // is its value before the first waypoint unless TraversalFixture sets it
                        // otherwise.
                        if (f.lastProgress > 0f && Time.realtimeSinceStartup - f.lastProgress > 5f && Time.realtimeSinceStartup >= f.nextStallReport) { f.nextStallReport = Time.realtimeSinceStartup + 5f; TraceTraversalSteering(f, goal); ValidationDraft.OathfallPassiveMotorWitness.TryStartAtFirstStall(f.body, f.label, System.IO.Path.Combine(Paths.BepInExRootPath, "oathfall-passive-motor-sjorn-route0.tsv"), Write); Collider[] nearby = UnityEngine.Physics.OverlapSphere(foot + Vector3.up, 3f, ~0, QueryTriggerInteraction.Ignore).Where(c => c.attachedRigidbody != f.body.GetComponent<Rigidbody>()).ToArray(); Write("FULL TRAVERSE STALL body=" + f.label + " waypoint=" + f.point + " actualFoot=" + foot + " goal=" + goal + " velocity=" + f.body.characterMotor.velocity + " grounded=" + f.body.characterMotor.isGrounded + " moveSpeed=" + f.body.moveSpeed + " nearby=[" + string.Join(";", nearby.Select(c => c.name + ":" + c.transform.position).ToArray()) + "]");
                        }
                        // Without a detour the fixture walks straight at the goal on the
                        // horizontal plane. A zero toGoal normalizes to zero, so the body stops.
                        if (!TryTraversalDetour(f, goal, out Vector3 direction, 1.8f)) direction = toGoal.normalized;
                        f.body.inputBank.moveVector = direction; f.body.characterMotor.moveDirection = direction; f.body.isSprinting = false;
                        // Facing is updated only for a nonzero direction, so a stopped fixture
                        // keeps its last heading.
                        if (direction.sqrMagnitude > .001f && f.body.characterDirection) f.body.characterDirection.forward = direction;
                    }
                    // Yielding null gives one steering pass per rendered frame.
                    yield return null;
                }
                if (underrootApproachAttempt) FinishUnderrootApproachCoverage();
                foreach (TraversalFixture f in fixtures) Check(f.complete && !f.failed && f.point == f.route.Length && f.distance > 900f, "FULL low-mobility native whole-ascent traversal to clear TP approach " + f.label + " waypoint=" + f.point + " travelled=" + f.distance);
                // The count check also catches fixtures skipped because a prefab or body was
                // missing.
                Check(fixtures.Count == bodyNames.Length * routes.Length, "FULL all" + bodyNames.Length + " physical body fixtures on BOTH walking routes covered");
                Check(ambientSeen, "FULL natural ambient monster spawned from native director");
                Check(ambientMoved, "FULL naturally spawned ambient AI moved >1m without fixture steering");
            }
            finally
            {
                // This cleanup also runs after an exception or an early yield break, so no fixture
                // outlives the coroutine.
                foreach (TraversalFixture f in fixtures) if (f.master) { f.master.DestroyBody(); NetworkServer.Destroy(f.master.gameObject); }
            }
        }
    }
}
