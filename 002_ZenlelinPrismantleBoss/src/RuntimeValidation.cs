/*
 * Drives a live server-side boss through one real PrismVolley attack and checks the crystal
 * projectiles it fires against fixed timing, direction, speed and lifetime expectations, writing
 * raw samples and a per-shot summary as TSV files. Run is a coroutine that freezes the boss's AI
 * and movement, waits for the Weapon state machine to go idle with no crystals still owned, and
 * picks an upward aim with open space ahead. It then attaches a BossVolleyPrecisionValidation
 * observer and starts the volley. The observer's FixedUpdate records when the state enters and
 * leaves, registers each new owned projectile and tracks its speed, heading and drift, while a
 * BossVolleyPrecisionDeathProbe on each projectile reports when and where it was destroyed. Run
 * finally grades each shot and restores the saved AI, input and sprint state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// Order 31000 makes this FixedUpdate run later in each physics step than components at the
    /// default order of zero, so samples see the state's work for that step.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    internal sealed class BossVolleyPrecisionValidation : MonoBehaviour
    {
        private RoR2.CharacterBody boss;
        private EntityStateMachine weapon;
        private PrismVolley volley;
        private Vector3 aim;
        private StreamWriter trace;
        private bool observing;
        /// <summary>
        /// Kept in discovery order; Run sorts a copy before grading.
        /// </summary>
        private readonly List<Shot> shots = new List<Shot>();
        /// <summary>
        /// Instance IDs of projectiles already wrapped in a Shot, so each is recorded once even
        /// though Owned returns it on every step.
        /// </summary>
        private readonly HashSet<int> discovered = new HashSet<int>();
        /// <summary>
        /// sawState turns on at the first fixed step where the Weapon state is this volley, and
        /// exited at the first later step where it is not.
        /// </summary>
        private bool sawState;
        private bool exited;
        private float enteredFixed;
        private float enteredAttackAge;
        private float exitFixed;
        private float exitAttackAge;
        /// <summary>
        /// First exception thrown in FixedUpdate; once set, sampling stops and Run's wait loop
        /// ends.
        /// </summary>
        private Exception error;

        /// <summary>
        /// Each call to check passes a pass flag and a description, and every early yield break
        /// follows a failed check.
        /// </summary>
        internal static IEnumerator Run(Action<bool,string> check, string output, RoR2.CharacterBody body)
        {
            check(NetworkServer.active && body && body.healthComponent && body.healthComponent.alive,
                "volley precision fixture uses actual authoritative live boss");
            if (!NetworkServer.active || !body || !body.healthComponent) yield break;
            if (!body.healthComponent.alive) yield break;
            EntityStateMachine weapon = body.GetComponents<EntityStateMachine>()
                .FirstOrDefault(s => s.customName == "Weapon");
            var registeredProjectile = PrismantleContent.CrystalProjectile
                ? PrismantleContent.CrystalProjectile.GetComponent<ProjectileSimple>()
                : null;
            check(weapon && registeredProjectile
                && Mathf.Abs(registeredProjectile.desiredForwardSpeed - 45f) < 0.001f
                && Mathf.Abs(registeredProjectile.lifetime - 2f) < 0.001f,
                "volley precision actual registered prefab has45m/s forward speed and2s lifetime");
            if (!weapon || !registeredProjectile) yield break;
            // Remembers each BaseAI's enabled flag so the finally block can put back exactly what
            // was there.
            Dictionary<BaseAI,bool> aiFlags = new Dictionary<BaseAI,bool>();
            if (body.master) foreach (var ai in body.master.GetComponents<BaseAI>()) aiFlags[ai] = ai.enabled;
            InputBankTest bank = body.inputBank;
            Vector3 savedMove = bank ? bank.moveVector : Vector3.zero;
            Vector3 savedAim = bank ? bank.aimDirection : Vector3.forward;
            bool savedSprint = body.isSprinting;
            GameObject observerObject = null;
            BossVolleyPrecisionValidation observer = null;
            string folder = Path.Combine(output, "volley-precision");
            Directory.CreateDirectory(folder);
            try
            {
                // With AI disabled, nothing else overwrites the input bank's aim and move vectors
                // during the test.
                foreach (var ai in aiFlags) if (ai.Key) ai.Key.enabled = false;
                body.isSprinting = false;
                if (bank) bank.moveVector = Vector3.zero;
                // Forces Idle, then waits up to 3.5 real seconds for a running attack state to end
                // and earlier crystals to disappear; real time keeps the deadline moving even if
                // game time stalls.
                weapon.SetNextState(new EntityStates.Idle());
                float deadline = Time.realtimeSinceStartup + 3.5f;
                while ((weapon.state is PrismantleAttackState || Owned(body).Any())
                    && Time.realtimeSinceStartup < deadline) yield return null;
                check(!Owned(body).Any(), "volley precision starts with no previously owned crystal projectiles");
                // A leftover crystal would be discovered as one of the volley's shots and spoil
                // the count.
                if (Owned(body).Any()) yield break;
                // The aim is flattened onto the horizontal plane, falling back to the body's
                // forward and then world forward when the squared length is below 0.01.
                Vector3 plane = Vector3.ProjectOnPlane(savedAim, Vector3.up).normalized;
                if (plane.sqrMagnitude < 0.01f)
                    plane = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
                if (plane.sqrMagnitude < 0.01f) plane = Vector3.forward;
                // With plane (1,0,0) this gives (0.6,0.8,0), already of unit length and about 53
                // degrees above the horizon.
                Vector3 highAim = (plane * 0.6f + Vector3.up * 0.8f).normalized;
                bool clear = true;
                // Casts at yaws of -24, -12, 0, 12 and 24 degrees, the same fan the shot checks
                // expect; 95 m covers the expected travel of 45 m/s for 2 s, about 90 m.
                for (int ordinal = -2; ordinal <= 2; ordinal++)
                {
                    Vector3 dir = Quaternion.AngleAxis(ordinal * 12f, Vector3.up) * highAim;
                    if (Physics.SphereCast(body.aimOrigin, 0.5f, dir, out _, 95f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore)) { clear = false; break; }
                }
                check(clear, "volley precision five high-pitched trajectories have actual95m native world clearance");
                if (!clear) yield break;
                if (bank)
                {
                    bank.aimDirection = highAim;
                    bank.moveVector = Vector3.zero;
                }
                // The observer lives on its own GameObject so destroying that object in the
                // finally block removes it.
                observerObject = new GameObject("PrismantleNativeVolleyPrecisionObserver");
                observer = observerObject.AddComponent<BossVolleyPrecisionValidation>();
                observer.boss = body;
                observer.weapon = weapon;
                observer.aim = highAim;
                observer.volley = new PrismVolley();
                observer.trace = new StreamWriter(Path.Combine(folder, "samples.tsv"));
                observer.trace.WriteLine("event\tnetId\tfixedTime\tgameTime\tattackAge\tx\ty\tz\tforwardX\tforwardY\tforwardZ\trigidbodySpeed\tmeasuredStepSpeed\theadingError\tlateralDrift");
                File.WriteAllText(Path.Combine(folder, "scope.txt"), "Actual native server-owned PrismVolley; five real spawned projectile objects observed after state FixedUpdate.\nBirth clock is first late-physics observation (within native fixed step), death clock/position from an attached cosmetic-only OnDestroy observer.\nNo manual projectile spawns, target assignment, teleportation, projectile lifetime changes, damage changes, or injected expected telemetry.\nHigh-pitched open trajectories avoid native world collisions; actual samples independently validate fan yaw, headings, velocity, release schedule and finite lifetime.\nfixedDeltaTime=" + Number(Time.fixedDeltaTime) + "\naim=" + highAim.ToString("F5") + "\naimOrigin=" + body.aimOrigin.ToString("F5") + "\n");
                // Set before the volley starts so the volley's first fixed step is already
                // watched.
                observer.observing = true;
                weapon.SetNextState(observer.volley);
                float beganGame = Time.time;
                float beganReal = Time.realtimeSinceStartup;
                // Waits at most 6 game seconds and 18 real seconds, leaving early once the state
                // has exited and five shots all have death times.
                while (body && observer.error == null && Time.time - beganGame < 6f
                    && Time.realtimeSinceStartup - beganReal < 18f)
                {
                    if (observer.exited && observer.shots.Count >= 5
                        && observer.shots.All(s => s.diedFixed >= 0f)) break;
                    yield return null;
                }
                observer.observing = false;
                check(observer.error == null, "volley precision native observer error=" + (observer.error == null ? "none" : observer.error.ToString()));
                // Sorting by birth time, then netId, makes ordinals follow the release order.
                Shot[] shots = observer.shots.OrderBy(s => s.bornFixed).ThenBy(s => s.netId).ToArray();
                float fixedDelta = Time.fixedDeltaTime;
                // netId 0 means the projectile had no NetworkIdentity.
                check(shots.Length == 5 && shots.All(s => s.netId != 0),
                    "volley precision observed exactly5 real native owned projectile network identities count=" + shots.Length);
                // The tolerance is one fixed step plus 0.006 s; with a 0.02 s step the exit age
                // must lie between 2.004 and 2.056.
                check(observer.sawState && observer.exited
                    && Mathf.Abs(observer.exitAttackAge - 2.03f) <= fixedDelta + 0.006f
                    && Mathf.Abs(observer.exitFixed - observer.enteredFixed - 2.03f) <= fixedDelta + 0.006f,
                    "volley precision actual Weapon recovery completes at2.03s within nativefixedstep; age=" + Number(observer.exitAttackAge)
                    + " elapsed=" + Number(observer.exitFixed - observer.enteredFixed));
                File.AppendAllText(Path.Combine(folder, "scope.txt"), "firstObservedWeaponFixed=" + Number(observer.enteredFixed) + "\nfirstObservedAttackAge=" + Number(observer.enteredAttackAge) + "\nweaponExitObservedFixed=" + Number(observer.exitFixed) + "\nweaponExitAttackAge=" + Number(observer.exitAttackAge) + "\n");
                using (var writer = new StreamWriter(Path.Combine(folder, "shots.tsv")))
                {
                    writer.WriteLine("ordinal\tnetId\tbirthFixed\tbirthAttackAge\tbirthElapsedFromFirstObservedState\tyaw\tlifetimeFixed\tlifetimeGame\tsamples\tmeanStepSpeed\tmaxHeadingError\tmaxLateralDrift\ttravelDistance");
                    for (int ordinal = 0; ordinal < shots.Length; ordinal++)
                    {
                        Shot s = shots[ordinal];
                        // Expected releases are 0.9, 1.02, 1.14, 1.26 and 1.38 s into the attack.
                        float expectedBirth = 0.9f + ordinal * 0.12f;
                        // Yaw is the signed angle about world up between the flattened aim and the
                        // shot's first observed forward.
                        float yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(highAim, Vector3.up), Vector3.ProjectOnPlane(s.firstForward, Vector3.up), Vector3.up);
                        // Life stays -1 and travel uses the last sampled position when no death
                        // was recorded.
                        float life = s.diedFixed < 0 ? -1 : s.diedFixed - s.bornFixed;
                        float meanSpeed = s.speedSamples == 0 ? 0 : s.speedSum / s.speedSamples;
                        float travel = s.diedFixed < 0 ? Vector3.Distance(s.bornPosition, s.lastPosition) : Vector3.Distance(s.bornPosition, s.deathPosition);
                        writer.WriteLine(ordinal + "\t" + s.netId + "\t" + Number(s.bornFixed) + "\t" + Number(s.birthAttackAge) + "\t" + Number(s.bornFixed - observer.enteredFixed) + "\t" + Number(yaw) + "\t" + Number(life) + "\t" + Number(s.diedGame - s.bornGame) + "\t" + s.samples + "\t" + Number(meanSpeed) + "\t" + Number(s.maxHeadingError) + "\t" + Number(s.maxLateralDrift) + "\t" + Number(travel));
                        check(Mathf.Abs(s.birthAttackAge - expectedBirth) <= fixedDelta + 0.006f
                            && Mathf.Abs(s.bornFixed - observer.enteredFixed - expectedBirth) <= fixedDelta + 0.006f,
                            "native bolt release ordinal=" + ordinal + " age=" + Number(s.birthAttackAge) + " expected=" + Number(expectedBirth));
                        // Ordinal 0 expects -24 degrees and ordinal 4 expects +24; DeltaAngle
                        // wraps the difference into -180..180.
                        check(Mathf.Abs(Mathf.DeltaAngle(yaw, (ordinal - 2) * 12f)) < 0.2f,
                            "native bolt yaw ordinal=" + ordinal + " degrees=" + Number(yaw));
                        if (ordinal > 0)
                        {
                            float previousYaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(highAim, Vector3.up), Vector3.ProjectOnPlane(shots[ordinal - 1].firstForward, Vector3.up), Vector3.up);
                            check(Mathf.Abs(Mathf.DeltaAngle(previousYaw, yaw) - 12f) < 0.2f,
                                "native fan has visible12degree yaw gap ordinal=" + ordinal);
                        }
                        // Needs at least five samples and three speed samples, since the first two
                        // samples are left out of the speed sum.
                        check(s.samples >= 5 && s.speedSamples >= 3 && s.maxHeadingError < 0.2f && s.maxLateralDrift < 0.30f,
                            "native bolt remains non-homing/straight across actual physics samples ordinal=" + ordinal + " samples=" + s.samples + " headingError=" + Number(s.maxHeadingError) + " lateral=" + Number(s.maxLateralDrift));
                        check(Mathf.Abs(meanSpeed - 45f) < 1f, "native bolt measured motion is45m/s ordinal=" + ordinal + " mean=" + Number(meanSpeed));
                        // Two fixed steps plus the frame delta (at least 0.02) plus 0.012; with
                        // 0.02 and 0.016 that is 0.04+0.02+0.012 = 0.072 s.
                        float tolerance = fixedDelta * 2f + Mathf.Max(Time.deltaTime, 0.02f) + 0.012f;
                        check(s.diedFixed >= 0 && Mathf.Abs(life - 2f) <= tolerance,
                            "native bolt finite2s lifetime ordinal=" + ordinal + " observed=" + Number(life) + " tolerance=" + Number(tolerance));
                        // Accepts 85 to 95 m around the nominal 45 × 2 = 90 m.
                        check(travel >= 85f && travel <= 95f,
                            "native bolt finite near90m unobstructed travel ordinal=" + ordinal + " distance=" + Number(travel));
                    }
                }
                // By now the last release, at about 1.38 s, plus its 2 s lifetime has passed.
                check(!Owned(body).Any(), "native final bolt expired; no owned crystals remain after last release plus2s");
            }
            finally
            {
                // Runs on the normal end and on each yield break inside the try, closing the trace
                // and restoring what was changed.
                if (observer)
                {
                    observer.observing = false;
                    observer.trace?.Dispose(); observer.trace = null;
                }
                if (body)
                {
                    // Returns the Weapon machine to its main state so the boss can attack again.
                    if (weapon) weapon.SetNextStateToMain();
                    if (bank) { bank.moveVector = savedMove; bank.aimDirection = savedAim; }
                    body.isSprinting = savedSprint;
                }
                foreach (var ai in aiFlags) if (ai.Key) ai.Key.enabled = ai.Value;
                if (observerObject) Destroy(observerObject);
            }
        }

        /// <summary>
        /// Each physics step first tracks the state transitions, then registers new projectiles,
        /// then samples every living one; any exception is stored and stops observation.
        /// </summary>
        private void FixedUpdate()
        {
            if (!observing || error != null || !boss) return;
            try
            {
                if (weapon.state == volley)
                {
                    // PresentationAge at the first observed step ties the attack's own clock to
                    // fixed time.
                    if (!sawState) { sawState = true; enteredFixed = Time.fixedTime; enteredAttackAge = volley.PresentationAge; }
                }
                else if (sawState && !exited)
                {
                    exited = true; exitFixed = Time.fixedTime; exitAttackAge = volley.PresentationAge;
                }
                // Owned scans every ProjectileController in the scene on each step.
                foreach (ProjectileController projectile in Owned(boss))
                {
                    if (!discovered.Add(projectile.GetInstanceID())) continue;
                    NetworkIdentity identity = projectile.GetComponent<NetworkIdentity>();
                    // Birth time and position are those of the first late-step observation, not
                    // the spawn call itself.
                    var shot = new Shot {
                        projectile=projectile,
                        netId=identity ? (uint)identity.netId.Value : 0,
                        bornFixed=Time.fixedTime,
                        bornGame=Time.time,
                        birthAttackAge=volley.PresentationAge,
                        bornPosition=projectile.transform.position,
                        lastPosition=projectile.transform.position,
                        firstForward=projectile.transform.forward,
                        lastFixed=Time.fixedTime
                    };
                    shots.Add(shot);
                    // Shot is a class, so the closure updates the same object held in the list;
                    // the destroy row is written only while this observer and its trace still
                    // exist.
                    projectile.gameObject.AddComponent<BossVolleyPrecisionDeathProbe>().Destroyed = (time, game, position) => {
                        shot.diedFixed = time; shot.diedGame = game; shot.deathPosition = position;
                        if (this && trace != null) Write("destroy", shot, position, shot.firstForward, -1, -1);
                    };
                    Write("birth", shot, shot.bornPosition, shot.firstForward, -1, -1);
                }
                foreach (Shot s in shots)
                {
                    // Skips projectiles that are already gone or have a recorded death.
                    if (!s.projectile || s.diedFixed >= 0) continue;
                    Vector3 position = s.projectile.transform.position;
                    Vector3 heading = s.projectile.transform.forward;
                    float delta = Time.fixedTime - s.lastFixed;
                    // Speed is the distance since the last sample over the fixed-time delta; 0.9 m
                    // over 0.02 s gives 45 m/s.
                    float measuredSpeed = delta > 0.0001f ? Vector3.Distance(position, s.lastPosition) / delta : 0;
                    s.samples++;
                    // The birth sample has a zero delta and the next one may cover only part of a
                    // step, so averaging starts at the third sample.
                    if (s.samples > 2 && delta > 0.0001f) { s.speedSum += measuredSpeed; s.speedSamples++; }
                    s.maxHeadingError = Mathf.Max(s.maxHeadingError, Vector3.Angle(s.firstForward, heading));
                    // With a unit forward, the cross product's length is the perpendicular
                    // distance from the line through the birth position along the first forward.
                    s.maxLateralDrift = Mathf.Max(s.maxLateralDrift, Vector3.Cross(position - s.bornPosition, s.firstForward).magnitude);
                    Rigidbody rb = s.projectile.GetComponent<Rigidbody>();
                    // Rigidbody speed is written as -1 when the projectile has no Rigidbody.
                    Write("sample", s, position, heading, rb ? rb.velocity.magnitude : -1, measuredSpeed);
                    s.lastPosition=position; s.lastFixed=Time.fixedTime;
                }
            }
            catch (Exception e) { error=e; observing=false; }
        }
        /// <summary>
        /// Times and attack age are read when the row is written, so destroy rows carry the
        /// callback's times.
        /// </summary>
        private void Write(string kind, Shot shot, Vector3 position, Vector3 heading, float rigidbodySpeed, float measuredSpeed)
        {
            if (trace == null) return;
            trace.WriteLine(kind + "\t" + shot.netId + "\t" + Number(Time.fixedTime) + "\t" + Number(Time.time) + "\t" + Number(volley.PresentationAge) + "\t" + Vector(position) + "\t" + Vector(heading) + "\t" + Number(rigidbodySpeed) + "\t" + Number(measuredSpeed) + "\t" + Number(shot.maxHeadingError) + "\t" + Number(shot.maxLateralDrift));
        }
        /// <summary>
        /// Closes the trace if Run's finally block has not done so already.
        /// </summary>
        private void OnDestroy() { observing=false; trace?.Dispose(); trace=null; }
        /// <summary>
        /// Matches on owner GameObject and an ordinal name prefix; a destroyed body yields an empty
        /// array.
        /// </summary>
        private static ProjectileController[] Owned(RoR2.CharacterBody body)
        {
            return body
                ? FindObjectsOfType<ProjectileController>().Where(p => p && p.owner == body.gameObject && p.name.StartsWith("ZenlelinPrismantleCrystal", StringComparison.Ordinal)).ToArray()
                : Array.Empty<ProjectileController>();
        }
        /// <summary>
        /// Five decimals in the invariant culture keep '.' as the separator whatever the system
        /// locale.
        /// </summary>
        private static string Number(float value) { return value.ToString("F5", CultureInfo.InvariantCulture); }
        private static string Vector(Vector3 value) { return Number(value.x) + "\t" + Number(value.y) + "\t" + Number(value.z); }
        /// <summary>
        /// Mutable record for one projectile; the died fields stay -1 until the death probe fires.
        /// </summary>
        private sealed class Shot { internal ProjectileController projectile; internal uint netId; internal float bornFixed, bornGame, birthAttackAge, lastFixed; internal float diedFixed=-1, diedGame=-1; internal Vector3 bornPosition,firstForward,lastPosition,deathPosition; internal float maxHeadingError,maxLateralDrift,speedSum; internal int samples,speedSamples; }
    }
    internal sealed class BossVolleyPrecisionDeathProbe : MonoBehaviour
    {
        internal Action<float,float,Vector3> Destroyed;
        /// <summary>
        /// The handler is cleared before it is invoked, so it fires at most once, passing fixed
        /// time, game time and final position.
        /// </summary>
        private void OnDestroy() { var handler = Destroyed; Destroyed = null; handler?.Invoke(Time.fixedTime, Time.time, transform.position); }
    }
}
