/*
 * Runs an in-game self-test of the Habeas survivor when the process is started with
 * --habeas-validate, writing PASS/FAIL lines and a final RESULT line to habeas-validation.txt
 * under the BepInEx root, then quitting the game. Awake starts three coroutines: the check
 * sequence, a 600-second real-time timeout and a 15-second heartbeat. The sequence starts a local
 * single-player run and builds a raised arena with a spawned Habeas and a frozen Mercenary enemy.
 * It then drives each skill and the model and wing animations and compares counters, buff stacks,
 * positions and bone rotations against expected values. Checks that depend on the final animated
 * pose, such as mesh dumps, skin stretch checks and image captures, are queued through
 * AfterAnimation and run later in LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Projectile;
using RoR2.WwiseUtils;

namespace Zenlelin.Habeas
{
    /// <summary>
    /// An execution order of 11000 puts this component's LateUpdate after components with lower
    /// order values. Queued pose observations therefore run after those scripts have set bone
    /// rotations for the frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class Validation : MonoBehaviour
    {
        /// <summary>
        /// Evaluated once, at type initialization, from the process arguments. It is true only when
        /// both --habeas-validate and --habeas-audit-baseline are present. It is internal, so other
        /// classes in the assembly can read it.
        /// </summary>
        internal static readonly bool LegacyPoseAudit = Environment.GetCommandLineArgs().Contains("--habeas-validate") && Environment.GetCommandLineArgs().Contains("--habeas-audit-baseline");
        /// <summary>
        /// Gates DumpMesh. Mesh, skin-matrix and pose-info files are written only when both flags
        /// are on the command line, so an ordinary validation run produces no mesh-audit directory.
        /// </summary>
        private static readonly bool MeshAudit =
            Environment.GetCommandLineArgs().Contains("--habeas-validate") &&
            Environment.GetCommandLineArgs().Contains("--habeas-mesh-audit");
        /// <summary>
        /// A static first-in, first-out queue of callbacks waiting for the next LateUpdate. It is
        /// static because the static helpers (ModelPreview, DumpMesh, AfterAnimation) enqueue work
        /// without an instance, and the single Validation instance drains it.
        /// </summary>
        private static readonly Queue<Action> finalPoseActions = new Queue<Action>();
        /// <summary>
        /// Full path of habeas-validation.txt. Awake sets it and Check and Finish append to it.
        /// </summary>
        private string output;
        /// <summary>
        /// Number of failed Check calls. Finish reports PASS only when it is still zero.
        /// </summary>
        private int failures;
        /// <summary>
        /// Set by Finish. It ends the heartbeat loop and stops the timeout from reporting once the
        /// sequence has already completed.
        /// </summary>
        private bool finished;
        /// <summary>
        /// HabeasVisual.Kind values that ObserveEffect has seen during the attacks. CheckEffects
        /// compares the set against the required kinds at the end.
        /// </summary>
        private readonly HashSet<int> seenVisualKinds = new HashSet<int>();
        /// <summary>
        /// Starts true and is AND-combined in ObserveEffect. One observed effect with a collider,
        /// or with a line outside the expected shape, leaves it false for the rest of the run.
        /// </summary>
        private bool cleanVisuals = true;
        /// <summary>
        /// The instance most recently created by Awake. The static ObserveEffect writes into it,
        /// and does nothing while it is null.
        /// </summary>
        private static Validation activeValidation;
        /// <summary>
        /// True only while LateUpdate is draining finalPoseActions. AfterAnimation and the
        /// self-deferring helpers read it to decide between running now and queuing.
        /// </summary>
        private static bool observingFinalPose;

        /// <summary>
        /// Entry point for the plugin. Without the --habeas-validate argument it returns
        /// immediately, so normal play gets neither the audio hook nor this component.
        /// </summary>
        internal static void Attach(GameObject plugin)
        {
            if (!Environment.GetCommandLineArgs().Contains("--habeas-validate")) return;
            // Installs the batch-mode audio bypass before the component is added. Awake runs as
            // soon as AddComponent attaches it, and the run it starts relies on the bypass.
            ConfigureBackgroundValidation();
            plugin.AddComponent<Validation>();
        }

        /// <summary>
        /// Prepares the output files and the window state, then starts the three coroutines that
        /// run side by side until Finish.
        /// </summary>
        private void Awake()
        {
            // Registers this instance so the static ObserveEffect can record effects into it.
            activeValidation = this;
            output = Path.Combine(Paths.BepInExRootPath, "habeas-validation.txt");
            // WriteAllText truncates the files. The validation log gets a header line, and the
            // heartbeat and skin logs start empty, so appended results never mix with a previous
            // launch.
            File.WriteAllText(output, "Habeas 0.2.5 runtime validation\n");
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "habeas-heartbeat.txt"), "");
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "habeas-skin-polish.txt"), "");
            // Keeps frames advancing while the window is unfocused or windowless. The cursor is
            // unlocked here because the first regular check asserts CursorLockMode.None.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            StartCoroutine(ValidateRoutine());
            StartCoroutine(Timeout());
            StartCoroutine(Heartbeat());
        }

        /// <summary>
        /// Every 15 real seconds, logs time, time scale, whether a run and a stage exist, batch
        /// mode, cursor state and survivor count, both to the plugin log and to
        /// habeas-heartbeat.txt. These lines show how far a stalled run got.
        /// </summary>
        private IEnumerator Heartbeat()
        {
            // finished is tested only before each wait, so after Finish one more heartbeat line
            // can still be written if the process has not exited yet.
            while (!finished)
            {
                yield return new WaitForSecondsRealtime(15);
                string line = "HARNESS time=" + Time.time + " scale=" + Time.timeScale + " run=" + (Run.instance != null) + " stage=" + (Stage.instance != null) + " batch=" + Application.isBatchMode + " cursor=" + Cursor.lockState + " survivors=" + SurvivorCatalog.survivorCount;
                Plugin.Log.LogInfo(line);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "habeas-heartbeat.txt"), line + "\n");
            }
        }

        /// <summary>
        /// Uses real time, so changes to Time.timeScale cannot stretch the 600-second limit.
        /// </summary>
        private IEnumerator Timeout()
        {
            // Give local-network/character/stage setup room. Keep the outer
            // kill after the setup bounds so a hung setup still exits.
            yield return new WaitForSecondsRealtime(600);
            // If the check sequence already called Finish, nothing happens. Otherwise a timeout
            // failure is counted and Finish quits, while the check coroutine may still be
            // mid-step.
            if (!finished)
            {
                Check(false, "Validation timeout");
                Finish();
            }
        }

        /// <summary>
        /// Waits until the survivor catalog has entries, then 5 more real seconds, before starting
        /// the checks.
        /// </summary>
        private IEnumerator ValidateRoutine()
        {
            while (SurvivorCatalog.survivorCount == 0) yield return null;
            yield return new WaitForSecondsRealtime(5);
            // Checks is stepped by hand instead of being yielded directly. An exception thrown
            // inside it, including from the nested iterators it steps, becomes a FAIL line with
            // the full exception text and ends the loop, instead of silently stopping the
            // coroutine without a RESULT line.
            var checks = Checks();
            while (true)
            {
                bool hasNext;
                try { hasNext = checks.MoveNext(); }
                catch (Exception exception) { Check(false, exception.ToString()); break; }
                if (!hasNext) break;
                // Passes each yielded wait instruction through to Unity, so the waits inside
                // Checks behave as if Checks itself were the coroutine.
                yield return checks.Current;
            }
            // Reached both after normal completion and after an exception. If the timeout already
            // called Finish, this second call appends a second RESULT line with the updated
            // failure count.
            Finish();
        }

        /// <summary>
        /// The full gameplay test sequence. Each Check records one result and does not stop the
        /// sequence, except at the early yield breaks where a run or stage never appeared.
        /// </summary>
        private IEnumerator Checks()
        {
            // Pose-only mode runs just the character-select display probe and skips every gameplay
            // check.
            if (Environment.GetCommandLineArgs().Contains("--habeas-pose-only"))
            {
                var probe = DisplayPoseProbe();
                while (probe.MoveNext()) yield return probe.Current;
                yield break;
            }

            // Static checks on registered content run before any run is started, so catalog or
            // prefab errors are reported even if the stage later fails to load.
            Check(Application.isBatchMode && Cursor.lockState == CursorLockMode.None, "Background validation uses batch mode with no mouse capture");
            Check(SurvivorCatalog.allSurvivorDefs.Contains(Content.Survivor) && !Content.Survivor.hidden && Content.Survivor.unlockableDef == null, "Habeas visible and unlocked in survivor catalog");
            Check(Language.GetString(Content.Survivor.displayNameToken) == "Habeas the Divine", "Character name registered");
            // Counts GenericSkill components on the body prefab. Later lines assume four slots
            // reached through SkillLocator primary, secondary, utility and special.
            Check(Content.Body.GetComponents<GenericSkill>().Length == 4, "Exactly four skill slots");
            // Takes the icon of the first variant of each skill family, which is the default
            // loadout.
            var skillIcons = Content.Body.GetComponents<GenericSkill>()
                .Select(s => s.skillFamily.variants[0].skillDef.icon).ToArray();
            // Every icon must have a texture 128 pixels wide whose name starts with HabeasIcon_.
            // Distinct().Count() == 4 also rejects the same sprite being reused across slots.
            Check(skillIcons.All(s => s && s.texture && s.texture.width == 128 && s.texture.name.StartsWith("HabeasIcon_")) && skillIcons.Distinct().Count() == 4,
                "Four original readable skill icons are assigned");
            foreach (var skill in Content.Body.GetComponents<GenericSkill>())
                Check(skill.skillFamily.variants[0].skillDef.activationState.stateType != null, "Skill state registered: " + skill.skillName);
            // The native MercBody prefab serves three purposes: comparing skills, and as the body
            // prefab for both the test enemy and the test ally.
            var native = BodyCatalog.FindBodyPrefab("MercBody");
            Check(Content.Body.GetComponent<SkillLocator>().utility.skillFamily.variants[0].skillDef.activationState.stateType == typeof(VoidBlink), "Shift uses damaging void blink");
            // Reference comparison of the default primary skill definitions. It fails if Habeas
            // and the native Mercenary point at the same definition object.
            Check(native.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef != Content.Body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef, "Original Mercenary skills unchanged");
            Check(Content.OrbProjectile.GetComponent<ProjectileDamage>().damageType.damageType == global::RoR2.DamageType.Generic, "Player orb excludes native void-death damage flags");
            Check(!Content.OrbProjectile.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "MegacrabProjectileController"), "Native cannon transformation controller removed");
            Check(Content.OrbProjectile.GetComponent<ProjectileSteerTowardTarget>() && Content.OrbProjectile.GetComponent<ProjectileSimple>().desiredForwardSpeed == Plugin.OrbSpeed.Value, "Orb steering and slow speed configured");
            Check(!Content.SingularityProjectile.GetComponent<ProjectileExplosion>() && !Content.SingularityProjectile.GetComponent<ProjectileFuse>(), "Singularity has no native explosion/fuse gameplay");
            Check(Content.SingularityProjectile.GetComponent<ProjectileSimple>().lifetime == 5, "Singularity lifetime configured to five seconds");

            // Turns off profile saving for every local user, so the test run does not persist
            // profile changes.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
            // A non-listening host with a single player slot keeps the test server local.
            RoR2.Networking.NetworkManagerSystem.singleton.desiredHost = new RoR2.Networking.HostDescription(new RoR2.Networking.HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            // Gives the pre-game controller 50 real seconds to appear. If it never does, the check
            // fails and the sequence stops, and ValidateRoutine then calls Finish.
            float deadline = Time.realtimeSinceStartup + 50;
            while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
            Check(PreGameController.instance && NetworkServer.active, "Local single-player test server starts");
            if (!PreGameController.instance) yield break;
            // StartRun is a non-public instance method called through reflection. If it cannot be
            // found, Invoke on null throws, and ValidateRoutine records that as a failure.
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            // Waits up to 90 real seconds for a run, a stage and a scene whose type is Stage. The
            // following 5 seconds are in game time.
            deadline = Time.realtimeSinceStartup + 90;
            while ((!Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(5);
            Check(Run.instance && Stage.instance && SceneInfo.instance.sceneDef.sceneType == SceneType.Stage, "Gameplay stage loaded");
            if (!Run.instance || !Stage.instance) yield break;

            // Validation positions only two local actors. Disabling AI directors
            // prevents the stage flow cards from summoning native enemies later.
            foreach (var director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            // ToArray snapshots the body list before bodies are destroyed. Every non-player body
            // that has a master, spawned with the stage, is removed.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player && body.master) body.master.DestroyBody();
            // Native stages have kill planes far below their floors. Remove
            // those zones from this temporary local sandbox only; otherwise an
            // idle (unfrozen) enemy can legitimately kill itself mid-test.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) UnityEngine.Object.DestroyImmediate(zone);
            // Finds the highest top among solid world-layer colliders, or 300 when there are none.
            // Example: if the tallest level geometry tops out at y=85, origin is y=285, above all
            // of it.
            float floorY = UnityEngine.Object.FindObjectsOfType<Collider>()
                .Where(c => !c.isTrigger && c.gameObject.layer == LayerIndex.world.intVal)
                .Select(c => c.bounds.max.y).DefaultIfEmpty(300f).Max();
            // The arena floor cube is 1 unit thick and centred 1.5 below origin, so its top
            // surface is 1 unit under origin. Bodies spawned at origin drop onto it.
            Vector3 origin = new Vector3(0, floorY + 200f, 0);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = origin - Vector3.up * 1.5f;
            floor.transform.localScale = new Vector3(300, 1, 300);
            floor.GetComponent<Renderer>().material.color = new Color(0.065f, 0.07f, 0.095f);
            // The first local user that has a live body is made invulnerable and moved 80 metres
            // to the left. All of its state machines are forced to Idle, so it neither takes
            // damage nor joins the test.
            var player = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody).FirstOrDefault(b => b);
            if (player)
            {
                player.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(player, origin + Vector3.left * 80);
                foreach (var machine in player.GetComponents<EntityStateMachine>())
                {
                    machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                    machine.SetNextState(new Idle());
                }
            }
            // Spawns Habeas on the player team at origin with hidden invincibility. The enemy
            // Mercenary stands 1.8 metres ahead, inside melee range for the first primary test.
            var ownerMaster = Spawn(Content.Body, origin, TeamIndex.Player);
            var owner = ownerMaster.GetBody();
            owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            var enemyMaster = Spawn(native, origin + Vector3.forward * 1.8f, TeamIndex.Monster);
            var enemy = enemyMaster.GetBody();
            // One million max health and zero regeneration let damage be measured and keep the
            // enemy alive through every test. Networkhealth is then set to the recalculated
            // maximum, so it starts full.
            enemy.baseMaxHealth = 1000000; enemy.baseRegen = enemy.levelRegen = 0; enemy.RecalculateStats();
            enemy.healthComponent.Networkhealth = enemy.maxHealth;
            // Freezes the enemy so hits and teleports leave it exactly where it was placed.
            Freeze(enemy);
            yield return new WaitForSeconds(5);
            Check(owner.modelLocator.modelTransform.GetComponent<Animator>().runtimeAnimatorController != null, "Native Mercenary animator loaded on spawned character");
            var modelChecks = ModelChecks(owner);
            while (modelChecks.MoveNext()) yield return modelChecks.Current;
            // Waits up to 10 real seconds for any hidden invincibility on the enemy to clear,
            // because hits taken while invulnerable would not count as damage.
            deadline = Time.realtimeSinceStartup + 10;
            while (enemy.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(!enemy.HasBuff(RoR2Content.Buffs.HiddenInvincibility), "Test enemy is vulnerable");
            Aim(owner, enemy);

            // Per-source hit counters filled by observe. Later tests reset the ones they use.
            int swordHits = 0, riftHits = 0, orbHits = 0, fieldHits = 0, dotHits = 0, dashHits = 0;
            // Starts at 2, above any normal proc coefficient, so the first counted hit always
            // lowers it.
            float smallestProc = 2;
            // Handles every server damage event. Habeas-owned damage that is not a direct
            // owner-to-enemy hit is only logged. Owner-to-enemy hits with positive damage are
            // counted: damage over time goes to dotHits, and everything else is sorted by the
            // inflictor's component. If there is no skill component, the hit counts as a sword hit
            // when the primary state is CosmicSlash, and as a dash hit otherwise.
            Action<DamageReport> observe = report =>
            {
                if (report.attackerBody && report.attackerBody.GetComponent<HabeasIdentity>() &&
                    (report.attackerBody != owner || report.victimBody != enemy) && report.damageInfo.dotIndex == DotController.DotIndex.None)
                    Plugin.Log.LogInfo("HARNESS other Habeas damage: attacker=" + report.attackerBody.name +
                        " victim=" + (report.victimBody ? report.victimBody.name : "none") +
                        " amount=" + report.damageDealt);
                if (report.attackerBody != owner || report.victimBody != enemy || report.damageDealt <= 0) return;
                if (report.damageInfo.dotIndex != DotController.DotIndex.None) { dotHits++; return; }
                var inflictor = report.damageInfo.inflictor;
                smallestProc = Mathf.Min(smallestProc, report.damageInfo.procCoefficient);
                if (inflictor && inflictor.GetComponent<RiftWave>()) riftHits++;
                else if (inflictor && inflictor.GetComponent<OrbSeeking>()) orbHits++;
                else if (inflictor && inflictor.GetComponent<SingularityField>()) fieldHits++;
                else if (owner.skillLocator.primary.stateMachine.state is CosmicSlash) swordHits++;
                else dashHits++;
            };
            // Stays subscribed until the pull test ends, near the end of the sequence.
            GlobalEventManager.onServerDamageDealt += observe;

            // Corruption.Applications is a static running count, so each test compares a delta
            // against a snapshot such as this one.
            int before = Corruption.Applications;
            Check(owner.skillLocator.primary.ExecuteIfReady(), "Primary activates");
            yield return new WaitForSeconds(0.25f);
            // Takes the first RiftWave found. ModelChecks destroyed earlier rifts, so this is the
            // one just fired.
            var rift = UnityEngine.Object.FindObjectsOfType<RiftWave>().FirstOrDefault();
            Check(rift && rift.GetComponent<ProjectileController>().owner == owner.gameObject, "Traveling rift has correct owner");
            if (rift) Preview(owner, rift.transform.position, "rift");
            yield return new WaitForSeconds(0.6f);
            // 0.85 seconds after the cast, the adjacent enemy must have taken exactly one sword
            // hit and one rift hit.
            Check(swordHits == 1 && riftHits == 1, "Melee target takes one physical hit and one independent rift hit");
            Check(smallestProc == 1, "Both primary hits have full independent proc coefficient");
            // Two separate applications and exactly two Fracture buff stacks on the enemy are
            // expected, one per primary hit.
            Check(Corruption.Applications == before + 2 && enemy.GetBuffCount(DLC1Content.Buffs.Fracture) == 2, "Both primary hits apply separate Collapse stacks");
            int applied = Corruption.Applications;
            yield return new WaitForSeconds(3.5f);
            // 3.5 seconds later, delayed damage must have ticked and the stacks must be gone. An
            // unchanged application count shows the delayed damage did not add new stacks.
            Check(dotHits > 0 && !enemy.HasBuff(DLC1Content.Buffs.Fracture), "Collapse deals delayed damage and expires");
            Check(Corruption.Applications == applied && enemy.healthComponent.alive, "Collapse does not recursively reapply or instantly kill");

            // At 20 metres the enemy is out of sword reach, so only the travelling rift can hit
            // it.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20);
            yield return new WaitForSeconds(0.3f);
            Aim(owner, enemy);
            riftHits = swordHits = 0;
            Check(owner.skillLocator.primary.ExecuteIfReady(), "Ranged primary activates");
            yield return new WaitForSeconds(1.1f);
            Check(swordHits == 0 && riftHits == 1, "Ranged target takes the traveling rift only");
            yield return new WaitForSeconds(3.2f);

            // Runs the held-input test at 1x and 2x attack speed by setting baseAttackSpeed, then
            // restores the saved value afterwards.
            float originalBaseAttackSpeed = owner.baseAttackSpeed;
            foreach (float speed in new[] { 1f, 2f })
            {
                owner.baseAttackSpeed = speed;
                owner.RecalculateStats();
                Aim(owner, enemy);
                Check(Mathf.Abs(owner.attackSpeed - speed) < 0.01f, "Held-M1 test attack speed is " + speed + "x");
                var impactTimes = new List<float>();
                // Records the fixed time of each rift hit on the enemy, for the interval
                // measurement.
                Action<DamageReport> watchPrimary = report =>
                {
                    if (report.attackerBody == owner && report.victimBody == enemy && report.damageDealt > 0 &&
                        report.damageInfo.inflictor && report.damageInfo.inflictor.GetComponent<RiftWave>())
                        impactTimes.Add(Time.fixedTime);
                };
                GlobalEventManager.onServerDamageDealt += watchPrimary;
                int initialSwings = owner.GetComponent<HabeasIdentity>().Swing;
                // Holds the button for 3.25/speed seconds: 3.25 s at 1x and 1.625 s at 2x. The
                // input is pushed every fixed step, because a single push would look like a tap.
                float holdUntil = Time.fixedTime + 3.25f / speed;
                while (Time.fixedTime < holdUntil)
                {
                    owner.inputBank.skill1.PushState(true);
                    yield return new WaitForFixedUpdate();
                }
                owner.inputBank.skill1.PushState(false);
                // A 2x swing is ~0.335s. Stop while inside the fourth swing:
                // it may ignore later input, while the three full-cadence
                // impacts prove the candidate held-M1 cadence. Do not test an
                // eight-input combo as though the combo/reset window were open.
                yield return new WaitForSeconds(0.67f / speed + 1.3f);
                // Swing is a counter on HabeasIdentity. Its delta is the number of swings started
                // while the button was held.
                int swingsDuringCombo = owner.GetComponent<HabeasIdentity>().Swing - initialSwings;
                // Needs at least four swings and exactly one rift impact per swing.
                Check(swingsDuringCombo >= 4 && impactTimes.Count == swingsDuringCombo, "Held M1 repeats complete swings with one damaging rift each at " + speed + "x");
                // At 1x the expected gap is 0.67 s, and at 2x it is 0.335 s.
                float expectedInterval = 0.67f / speed;
                // Pairs each impact with the one before it. Example at 2x: impacts at 10.00,
                // 10.34, 10.67 and 11.01 give gaps of 0.34, 0.33 and 0.34, each within 0.06 of
                // 0.335, so the check passes.
                var measuredIntervals = impactTimes.Skip(1).Select((time, index) => time - impactTimes[index]).ToArray();
                Check(measuredIntervals.Length >= 3 && measuredIntervals.All(interval => Mathf.Abs(interval - expectedInterval) <= 0.06f),
                    "Held M1 cadence at " + speed + "x: expected " + expectedInterval.ToString("0.00") +
                    "s; observed " + string.Join(", ", measuredIntervals.Select(interval => interval.ToString("0.000"))) + "s");
                // Snapshots the counts after release. One more second must add no swings or
                // impacts.
                int releasedSwings = owner.GetComponent<HabeasIdentity>().Swing;
                int releasedImpacts = impactTimes.Count;
                yield return new WaitForSeconds(1);
                Check(owner.GetComponent<HabeasIdentity>().Swing == releasedSwings && impactTimes.Count == releasedImpacts,
                    "Releasing M1 stops repeat attacks at " + speed + "x");
                // Removes this iteration's watcher, so the 2x pass does not also record into the
                // 1x list.
                GlobalEventManager.onServerDamageDealt -= watchPrimary;
            }

            owner.baseAttackSpeed = originalBaseAttackSpeed;
            owner.RecalculateStats();
            // Lets the enemy's Collapse stacks from the held-attack test run out before the wall
            // tests.
            yield return new WaitForSeconds(3.2f);

            // Solid wall test for no pierce.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal;
            wall.transform.position = origin + Vector3.forward * 10 + Vector3.up * 2; wall.transform.localScale = new Vector3(20, 8, 1);
            Physics.SyncTransforms();
            riftHits = 0; owner.skillLocator.primary.ExecuteIfReady(); yield return new WaitForSeconds(1.2f);
            Check(riftHits == 0, "Rift stops at terrain"); UnityEngine.Object.Destroy(wall); yield return new WaitForSeconds(0.2f);

            // Slow homing orb test.
            owner.skillLocator.secondary.ResetStock();
            Aim(owner, enemy);
            before = Corruption.Applications;
            Check(owner.skillLocator.secondary.ExecuteIfReady(), "Seeking orb activates");
            yield return new WaitForSeconds(0.35f);
            var orb = UnityEngine.Object.FindObjectsOfType<OrbSeeking>().FirstOrDefault();
            Check(orb && orb.GetComponent<ProjectileController>().owner == owner.gameObject, "Seeking orb is player-owned");
            // Records the orb's heading, then moves the enemy 6 metres to the side. A turn of more
            // than 3 degrees within 0.5 seconds shows the orb is homing.
            Vector3 oldDirection = orb ? orb.transform.forward : Vector3.zero;
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20 + Vector3.right * 6);
            yield return new WaitForSeconds(0.5f);
            Check(orb && Vector3.Angle(oldDirection, orb.transform.forward) > 3f, "Slow orb turns toward moving target");
            if (orb) Preview(owner, orb.transform.position, "orb");
            // Four seconds is enough for the slow orb to reach the moved enemy. The enemy must
            // still be alive afterwards.
            yield return new WaitForSeconds(4);
            Check(orbHits > 0, "Homing orb actually explodes on an enemy"); Check(Corruption.Applications > before, "Orb explosion applies corruption");
            Check(enemy.healthComponent.alive, "Orb damage is ordinary damage, not a void execution");

            // No-pierce test: the frozen enemy sits behind a wall in the orb's
            // direct path. Do not steer the orb toward that enemy here; if the
            // projectile pierced terrain it would find and explode on the body.
            yield return new WaitForSeconds(2);
            // Same wall placement as the rift test. After 2 seconds there must be no live orb, no
            // orb hit and no new corruption stack.
            var blockingWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blockingWall.layer = LayerIndex.world.intVal;
            blockingWall.transform.position = origin + Vector3.forward * 10 + Vector3.up * 2;
            blockingWall.transform.localScale = new Vector3(20, 8, 1);
            Physics.SyncTransforms();
            Aim(owner, enemy); orbHits = 0; before = Corruption.Applications;
            owner.skillLocator.secondary.ResetStock();
            owner.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(2);
            Check(UnityEngine.Object.FindObjectsOfType<OrbSeeking>().Length == 0 && orbHits == 0 && Corruption.Applications == before,
                "Orb explodes at terrain without damaging a distant enemy behind it (orbs=" +
                UnityEngine.Object.FindObjectsOfType<OrbSeeking>().Length + ", hits=" + orbHits + ", stacks=" + (Corruption.Applications - before) + ")");
            UnityEngine.Object.Destroy(blockingWall);
            yield return new WaitForSeconds(0.2f);

            // Blink movement and Corruption ground zone.
            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.right * 14);
            yield return new WaitForSeconds(0.3f);
            owner.inputBank.aimDirection = Vector3.forward;
            var allyMaster = Spawn(native, origin + Vector3.right * 12 + Vector3.forward * 2, TeamIndex.Player);
            var ally = allyMaster.GetBody(); Freeze(ally); yield return new WaitForSeconds(4);
            // Health snapshots taken after the 4-second settle. Exact equality later shows the
            // blink and the zone left them untouched.
            float zoneAllyHealth = ally.healthComponent.health, zoneEnemyHealth = enemy.healthComponent.health;
            Vector3 modelStart = owner.modelLocator.modelBaseTransform.localPosition;
            before = Corruption.Applications;
            Vector3 oldPosition = owner.footPosition;
            owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility); // prove the roll sets its own temporary invulnerability
            dashHits = 0;
            var wingMotion = owner.modelLocator.modelTransform.GetComponent<WingAnimation>();
            // Root wing joint rotation before the blink, for the fold check.
            Quaternion wingsBeforeBlink = wingMotion.Joints[0].localRotation;
            // Moving right while aiming forward tests that the blink follows movement input rather
            // than aim.
            owner.inputBank.moveVector = Vector3.right;
            owner.skillLocator.utility.ResetStock();
            Check(owner.skillLocator.utility.ExecuteIfReady(), "Void blink activates");
            yield return new WaitForSeconds(0.1f);
            owner.inputBank.moveVector = Vector3.zero;
            Preview(owner, owner.corePosition, "blink");
            // 0.1 seconds in, the model base must sit more than half a metre below its start.
            Check(owner.modelLocator.modelBaseTransform.localPosition.y < modelStart.y - 0.5f, "Blink model begins beneath the ground during emergence");
            Quaternion foldedWings = wingMotion.Joints[0].localRotation;
            // Both the Blinking flag and a wing-root turn of over 12 degrees from the pre-blink
            // pose are required.
            Check(wingMotion.Blinking && Quaternion.Angle(foldedWings, wingsBeforeBlink) > 12f,
                "Shift folds wings while the model is beneath the ground");
            ModelPreview(owner.modelLocator.modelTransform.gameObject, owner.footPosition + Vector3.up * 0.5f,
                "wing-blink-fold", new Vector3(2.8f, 1.7f, 6f));
            yield return new WaitForSeconds(0.4f);
            // 0.4 seconds later the wing root must have turned more than 30 degrees away from the
            // folded pose.
            Check(Quaternion.Angle(foldedWings, wingMotion.Joints[0].localRotation) > 30f,
                "Shift opens wings during ground emergence");
            ModelPreview(owner.modelLocator.modelTransform.gameObject, owner.footPosition + Vector3.up * 1.2f,
                "wing-blink-open", new Vector3(2.8f, 1.7f, 6f));
            // Foot travel must fall between 11 and 13 metres, and almost all of it along x, as 355
            // checks.
            Check(Vector3.Distance(owner.footPosition, oldPosition) > 11 && Vector3.Distance(owner.footPosition, oldPosition) < 13, "Void blink moves twelve meters");
            Check(owner.footPosition.x > oldPosition.x + 11 && Mathf.Abs(owner.footPosition.z - oldPosition.z) < 0.5f, "Blink follows movement to the right while aiming forward");
            // The owner's permanent invincibility was removed before the cast, so any
            // invincibility still present here would come from the blink.
            Check(Vector3.Distance(owner.modelLocator.modelBaseTransform.localPosition, modelStart) < 0.01f && !owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility), "Emergence restores model position and ends brief invulnerability");
            var groundZone = UnityEngine.Object.FindObjectsOfType<CorruptGroundZone>().FirstOrDefault();
            // The zone must exist and must not carry a ProjectileDotZone.
            Check(groundZone && !groundZone.GetComponent<ProjectileDotZone>(), "Blink creates corruption ground zone with native damage controller removed");
            // About 0.5 seconds after the cast, one stack per 0.1 seconds gives 5. A sixth is
            // allowed for frame timing.
            Check(groundZone && enemy.GetBuffCount(DLC1Content.Buffs.Fracture) >= 5 && enemy.GetBuffCount(DLC1Content.Buffs.Fracture) <= 6, "Ground zone applies one Collapse stack per 0.1 second");
            if (groundZone) Preview(owner, groundZone.transform.position, "ground-zone");
            // At about 1.85 seconds after the cast the zone must still exist. At about 2.25
            // seconds it must be gone. groundZone is a Unity object, so a destroyed zone tests as
            // false.
            yield return new WaitForSeconds(1.35f);
            Check(!wingMotion.Blinking && Quaternion.Angle(wingMotion.Joints[0].localRotation, wingMotion.Rest[0]) < 30f,
                "Shift wing pose blends back to the slow idle beat");
            Check(groundZone, "Corruption ground remains before two seconds");
            yield return new WaitForSeconds(0.4f);
            // LastTicks and LastLifetime are static values the zone records, so they can be read
            // after it is destroyed: exactly 20 pulses over 2 seconds, give or take 0.1.
            Check(!groundZone && CorruptGroundZone.LastTicks == 20 && Mathf.Abs(CorruptGroundZone.LastLifetime - 2f) < 0.1f, "Ground zone ends after two seconds and twenty pulses");
            // All 20 stacks must still be present, which means none expired before the zone ended.
            Check(enemy.GetBuffCount(DLC1Content.Buffs.Fracture) == 20 && Corruption.Applications == before + 20, "Enemy staying in ground zone receives twenty Collapse stacks (actual=" + enemy.GetBuffCount(DLC1Content.Buffs.Fracture) + ", applied=" + (Corruption.Applications - before) + ")");
            Check(dashHits == 0 && enemy.healthComponent.health == zoneEnemyHealth, "Blink uses Collapse stacks without an arrival damage explosion");
            Check(ally.healthComponent.health == zoneAllyHealth && !ally.HasBuff(DLC1Content.Buffs.Fracture), "Corrupt ground does not damage or apply Collapse to allies");
            yield return new WaitForSeconds(3.2f);
            // 3.2 seconds later the stacks must have expired and lowered the enemy's health below
            // the pre-blink snapshot.
            Check(!enemy.HasBuff(DLC1Content.Buffs.Fracture) && enemy.healthComponent.health < zoneEnemyHealth, "Ground-zone Collapse stacks deal delayed damage and expire");

            // Solid wall must stop the blink before the caster crosses it.
            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 14);
            yield return new WaitForSeconds(0.3f);
            Aim(owner, enemy);
            // The wall is centred 6 metres ahead and is 1 metre thick, so its near face is at 5.5.
            // The caster's feet must stop between 3 and 5.5 metres forward.
            var blinkWall = GameObject.CreatePrimitive(PrimitiveType.Cube); blinkWall.layer = LayerIndex.world.intVal;
            blinkWall.transform.position = origin + Vector3.forward * 6 + Vector3.up * 2; blinkWall.transform.localScale = new Vector3(20, 8, 1);
            Physics.SyncTransforms();
            owner.skillLocator.utility.ResetStock(); owner.skillLocator.utility.ExecuteIfReady(); yield return new WaitForSeconds(0.4f);
            Check(owner.footPosition.z > origin.z + 3f && owner.footPosition.z < origin.z + 5.5f, "Blink stops before a solid wall");
            UnityEngine.Object.Destroy(blinkWall);
            yield return new WaitForSeconds(3.5f);

            // Singularity effects, corruption pulses, and native pull.
            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20);
            yield return new WaitForSeconds(0.3f);
            Aim(owner, enemy);
            TeleportHelper.TeleportBody(ally, enemy.footPosition + Vector3.right * 4);
            yield return new WaitForSeconds(4);
            float allyHealth = ally.healthComponent.health;
            before = Corruption.Applications; fieldHits = 0;
            // SingularityField.Pulses is a static running count, compared here as a delta.
            int initialPulses = SingularityField.Pulses;
            owner.skillLocator.special.ResetStock(); Check(owner.skillLocator.special.ExecuteIfReady(), "Singularity activates");
            yield return new WaitForSeconds(0.3f);
            var field = UnityEngine.Object.FindObjectsOfType<SingularityField>().FirstOrDefault();
            Check(field && field.GetComponent<ProjectileController>().owner == owner.gameObject, "Singularity has correct owner");
            if (field) Preview(owner, field.transform.position, "singularity");
            yield return new WaitForSeconds(4.3f);
            // Checked at about 4.6 seconds after the cast (still present) and about 5.3 seconds
            // (gone, recorded lifetime within 0.15 of 5).
            Check(field, "Singularity remains present before five seconds");
            yield return new WaitForSeconds(0.7f);
            Check(!field && Mathf.Abs(SingularityField.LastLifetime - 5f) < 0.15f, "Singularity cleans up at five seconds");
            // Ten pulses at half-second spacing over five seconds. Each pulse must register
            // exactly one field hit on the enemy.
            Check(SingularityField.Pulses - initialPulses == 10 && fieldHits == 10, "Singularity delivers ten half-second damage pulses");
            Check(Corruption.Applications == before + 10, "Every singularity pulse applies corruption (actual=" + (Corruption.Applications - before) + ")");
            // The ally's health may rise but must not fall.
            Check(ally.healthComponent.health >= allyHealth && !ally.HasBuff(DLC1Content.Buffs.Fracture), "Singularity does not damage or corrupt allies");

            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20 + Vector3.right * 7);
            yield return new WaitForSeconds(0.3f);
            // Only the motor is re-enabled. The rigidbody settings from Freeze stay as they were.
            enemy.characterMotor.enabled = true; // terminate the earlier validation freeze
            Vector3 pullCenter = origin + Vector3.forward * 20 + Vector3.up;
            float pullStart = Vector3.Distance(enemy.corePosition, pullCenter);
            // Fires the singularity directly through ProjectileManager, centred 1 metre above the
            // point 20 metres ahead, with no force and no crit. The enemy, 7 metres to the side,
            // must end up more than half a metre closer after 1.3 seconds.
            ProjectileManager.instance.FireProjectile(Content.SingularityProjectile, pullCenter, Quaternion.identity, owner.gameObject, owner.damage, 0, false);
            yield return new WaitForSeconds(1.3f);
            Check(Vector3.Distance(enemy.corePosition, pullCenter) < pullStart - 0.5f, "Singularity physically pulls an unfrozen enemy inward");
            yield return new WaitForSeconds(4);
            // Unsubscribes observe, then removes every body and master this test spawned.
            GlobalEventManager.onServerDamageDealt -= observe;
            Preview(owner, owner.corePosition, "character");
            foreach (var master in new[] { ownerMaster, enemyMaster, allyMaster })
            {
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
            }
            yield return new WaitForSeconds(4);
            // After 4 seconds, no projectile carrying any of the four skill components may remain.
            var remainingProjectiles = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .Where(p => p.GetComponent<RiftWave>() || p.GetComponent<OrbSeeking>() || p.GetComponent<SingularityField>() || p.GetComponent<CorruptGroundZone>()).ToArray();
            Check(remainingProjectiles.Length == 0, "Transient skill objects clean up: " + string.Join(",", remainingProjectiles.Select(p => p.name + " owner=" + (p.owner ? p.owner.name : "null"))));
            CheckEffects();
        }

        /// <summary>
        /// Points the input aim from the body's aim origin to the target's core. Facing gets only
        /// the horizontal part, so the body turns without tilting.
        /// </summary>
        private static void Aim(CharacterBody owner, CharacterBody target)
        {
            owner.inputBank.aimDirection = (target.corePosition - owner.aimOrigin).normalized;
            if (owner.characterDirection) owner.characterDirection.forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        }

        /// <summary>
        /// Renders a 1280 by 720 PNG named habeas-&lt;label&gt;.png from a temporary perspective
        /// camera. The camera frames a point 60% of the way from the owner's core to the focus. For
        /// singularity it frames the focus itself, from further away.
        /// </summary>
        private static void Preview(CharacterBody owner, Vector3 focus, string label)
        {
            // Produces files only when the mesh-audit flag is set. Otherwise it returns
            // immediately.
            DumpMesh(owner.modelLocator.modelTransform.gameObject, label);
            var cameraObject = new GameObject("HabeasValidationCamera");
            var camera = cameraObject.AddComponent<Camera>();
            Vector3 framedFocus = Vector3.Lerp(owner.corePosition, focus, 0.6f);
            if (label == "singularity") framedFocus = focus;
            camera.transform.position = framedFocus + (label == "singularity" ? new Vector3(20, 12, -20) : new Vector3(12, 7, -12));
            camera.transform.LookAt(framedFocus);
            camera.farClipPlane = 150;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.03f, .04f, .07f);
            var target = new RenderTexture(1280, 720, 24);
            camera.targetTexture = target;
            // Forces every character model in the scene visible with its default materials before
            // rendering. These settings are not restored afterwards.
            foreach (var characterModel in UnityEngine.Object.FindObjectsOfType<CharacterModel>())
            {
                characterModel.visibility = VisibilityLevel.Visible;
                foreach (var r in characterModel.baseRendererInfos)
                    if (r.renderer) { r.renderer.enabled = true; r.renderer.sharedMaterial = r.defaultMaterial; }
            }
            camera.Render();
            // ReadPixels reads from the active render texture, so the camera's target is made
            // active for the read and the previous one is put back.
            var old = RenderTexture.active; RenderTexture.active = target;
            var image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); image.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "habeas-" + label + ".png"), image.EncodeToPNG());
            RenderTexture.active = old;
            UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(image);
        }

        /// <summary>
        /// Spawns a body through the Commando monster master, swapping in the given body prefab
        /// before spawn. Team limits and ambient level are ignored, and game over is prevented.
        /// </summary>
        private static CharacterMaster Spawn(GameObject prefab, Vector3 position, TeamIndex team)
        {
            return new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                preSpawnSetupCallback = master =>
                {
                    master.bodyPrefab = prefab;
                    master.preventGameOver = true;
                    // DestroyImmediate removes the AI and skill drivers before the master spawns
                    // its body, so no AI ever acts on the test actors.
                    foreach (var ai in master.GetComponents<BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                    // Empties the master's private AI list through reflection. If the field is not
                    // found, GetField returns null and SetValue throws, which ValidateRoutine
                    // reports as a failure.
                    typeof(CharacterMaster).GetField("aiComponents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(master, Array.Empty<BaseAI>());
                    foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                    foreach (var machine in master.GetComponents<EntityStateMachine>())
                    {
                        // Sets both the initial and main states to Idle. The body's state machines
                        // then start idle and fall back to idle.
                        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                        machine.SetNextState(new Idle());
                    }
                }
            }.Perform();
        }

        /// <summary>
        /// Stops motion by disabling the character motor and making any rigidbody kinematic with no
        /// gravity.
        /// </summary>
        private static void Freeze(CharacterBody body)
        {
            if (body.characterMotor) body.characterMotor.enabled = false;
            if (body.rigidbody) { body.rigidbody.useGravity = false; body.rigidbody.isKinematic = true; }
        }

        private void Check(bool pass, string message)
        {
            // Count every attempt, including ones made after the validation's
            // own timeout. A late second check must not overwrite an earlier
            // FAIL and let Finish() report success.
            if (!pass) failures++;
            // Each result is appended as it happens, so a crash or forced exit still leaves every
            // earlier line on disk.
            string line = (pass ? "PASS " : "FAIL ") + message;
            File.AppendAllText(output, line + "\n");
            Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Writes RESULT PASS only when no check failed, then asks the application to quit.
        /// </summary>
        private void Finish()
        {
            finished = true;
            File.AppendAllText(output, "RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures + "\n");
            Application.Quit();
        }

        /// <summary>
        /// Called with each HabeasVisual. Effects without a HabeasCleanVisual child, or calls when
        /// no validation is active, are ignored.
        /// </summary>
        internal static void ObserveEffect(HabeasVisual effect)
        {
            if (!activeValidation) return;
            var visual = effect.transform.Find("HabeasCleanVisual");
            if (!visual) return;
            activeValidation.seenVisualKinds.Add(effect.Kind);
            // Includes inactive children. Any collider anywhere under the visual makes
            // cleanVisuals false permanently.
            activeValidation.cleanVisuals &= visual.GetComponentsInChildren<Collider>(true).Length == 0;
            foreach (var line in visual.GetComponentsInChildren<LineRenderer>())
            {
                // Each line must have exactly 65 positions, a material and a start width of at
                // most 0.121.
                activeValidation.cleanVisuals &= line.positionCount == 65 && line.sharedMaterial &&
                    line.startWidth <= 0.121f;
            }
        }

        private void CheckEffects()
        {
            // Requires kinds 0, 1, 2, 4 and 5 to have been seen. Other kinds are neither required
            // nor rejected.
            Check(new[] { 0, 1, 2, 4, 5 }.All(k => seenVisualKinds.Contains(k)),
                "All five retained custom visual effects instantiate during attacks (seen=" +
                string.Join(",", seenVisualKinds.OrderBy(k => k)) + ")");
            // Reads static flags on PolishedEffects and the static ImplosionEffects count on
            // SingularityField, as set during the singularity casts.
            Check(PolishedEffects.ReaverGhost && PolishedEffects.ReaverImplosion && SingularityField.ImplosionEffects > 0,
                "Native Void Reaver visuals replace the old custom singularity arcs");
            Check(cleanVisuals, "Cosmetic effects have no colliders and use bounded thin arcs");
        }

        /// <summary>
        /// With the mesh-audit flag, writes model-space skin matrices, the baked mesh, a rest mesh
        /// per model kind and a text summary. Calls made outside the final-pose phase re-queue
        /// themselves through AfterAnimation.
        /// </summary>
        private static void DumpMesh(GameObject modelObject, string label)
        {
            if (!MeshAudit) return;
            if (!observingFinalPose) { AfterAnimation(() => DumpMesh(modelObject, label)); return; }

            HabeasModelIdentity identity = modelObject.GetComponent<HabeasModelIdentity>();
            if (!identity || !identity.Renderer) return;
            var dir = Path.Combine(Paths.BepInExRootPath, "mesh-audit-0.2.5");
            // All files go into one directory under the BepInEx root, which is created if absent.
            Directory.CreateDirectory(dir);
            var renderer = identity.Renderer;
            var baked = new Mesh();
            renderer.BakeMesh(baked);
            // The .skin file holds the bone count followed by 16 floats per bone, row by row. Each
            // matrix maps the bind pose into the model's frame.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(dir, label + ".skin"))))
            {
                writer.Write(renderer.bones.Length);
                // Translating by minus the position and then applying the inverse rotation
                // expresses world points relative to the model, without undoing scale.
                Matrix4x4 modelMatrix = Matrix4x4.Rotate(Quaternion.Inverse(modelObject.transform.rotation)) *
                                        Matrix4x4.Translate(-modelObject.transform.position);
                for (int i = 0; i < renderer.bones.Length; i++)
                {
                    Matrix4x4 m = modelMatrix * renderer.bones[i].localToWorldMatrix * renderer.sharedMesh.bindposes[i];
                    for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++) writer.Write(m[row, column]);
                }
            }
            var vertices = baked.vertices;
            var modelInverse = Quaternion.Inverse(modelObject.transform.rotation);
            // Only one rest mesh per kind is written, display or body. An existing file is kept,
            // including one from an earlier launch.
            string restPath = Path.Combine(dir, label.Contains("display") ? "display-rest.mesh" : "body-rest.mesh");
            if (!File.Exists(restPath)) WriteMesh(restPath, renderer.sharedMesh.vertices, renderer.sharedMesh.triangles, renderer, modelObject.transform);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(dir, label + ".mesh"))))
            {
            // Four header bytes, then the vertex count, model-relative xyz floats per vertex, the
            // index count and the triangle indices. WriteMesh uses the same layout.
            writer.Write(new[] { (byte)'H', (byte)'M', (byte)'0', (byte)'1' });
            writer.Write(vertices.Length);
            foreach (var v in vertices)
            {
                // Baked vertices are in renderer space. TransformPoint takes them to world space,
                // and they are then made relative to the model.
                Vector3 p = modelInverse * (renderer.transform.TransformPoint(v) - modelObject.transform.position);
                writer.Write(p.x); writer.Write(p.y); writer.Write(p.z);
            }
            var triangles = baked.triangles; writer.Write(triangles.Length);
            foreach (var i in triangles) writer.Write(i);
            }
            var animator = modelObject.GetComponent<Animator>();
            var authoredPose = modelObject.GetComponent<HabeasPose>();
            Vector3 modelScale = modelObject.transform.lossyScale;
            var info = "label=" + label + "\ntime=" + Time.time + "\nmodel_world_scale=" + modelScale.ToString("F6") +
                       "\nrenderer_world_scale=" + renderer.transform.lossyScale.ToString("F6") +
                       "\ncustom_cast=" + (authoredPose && authoredPose.Casting);
            info += "\nbone_scales=" + string.Join(";", renderer.bones.Select(t => t.name + ":" + t.localScale.ToString("F6")));
            // Skips an animator that is missing, has no controller or is not initialized.
            // Otherwise it lists, per layer, the clips whose weight exceeds 0.001.
            foreach (Animator a in new[] { animator })
            {
                if (!a || !a.runtimeAnimatorController || !a.isInitialized) continue;
                for (int i = 0; i < a.layerCount; i++)
                    info += "\n" + a.runtimeAnimatorController.name + "/" + a.GetLayerName(i) + ": " +
                            string.Join(", ", a.GetCurrentAnimatorClipInfo(i).Where(c => c.weight > .001f)
                                .Select(c => c.clip.name + "=" + c.weight.ToString("F3")));
            }
            File.WriteAllText(Path.Combine(dir, label + ".txt"), info);
            UnityEngine.Object.Destroy(baked);
        }

        /// <summary>
        /// Writes a rest mesh in the same layout as the posed .mesh files, so the two can be
        /// compared vertex by vertex.
        /// </summary>
        private static void WriteMesh(string path, Vector3[] vertices, int[] triangles, SkinnedMeshRenderer renderer, Transform model)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new[] { (byte)'H', (byte)'M', (byte)'0', (byte)'1' });
                writer.Write(vertices.Length);
                Quaternion modelInverse = Quaternion.Inverse(model.rotation);
                foreach (var v in vertices)
                {
                    Vector3 p = modelInverse * (renderer.transform.TransformPoint(v) - model.position);
                    writer.Write(p.x); writer.Write(p.y); writer.Write(p.z);
                }
                writer.Write(triangles.Length);
                foreach (var i in triangles) writer.Write(i);
            }
        }

        /// <summary>
        /// Checks the spawned model: its mesh and weights, authored idle and cast poses, sword
        /// deformation, wings, running, and the character-select display. Pose-dependent checks are
        /// queued for LateUpdate.
        /// </summary>
        private IEnumerator ModelChecks(CharacterBody owner)
        {
            var root = owner.modelLocator.modelTransform;
            var identity = root.GetComponent<HabeasModelIdentity>();
            // Requires more than 40000 vertices. Without the identity or its renderer the
            // remaining model checks are skipped.
            Check(identity && identity.Renderer && identity.Renderer.sharedMesh.vertexCount > 40000, "Supplied base-free mesh is active on spawned survivor");
            if (!identity || !identity.Renderer) yield break;
            Check(identity.LegacyRenderers.All(r => !r || r.forceRenderingOff), "Native Mercenary geometry remains hidden");
            var weights = identity.Renderer.sharedMesh.boneWeights;
            // Each vertex's four bone weights must add up to 1 within 0.001.
            Check(weights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1) < .001f), "Every supplied vertex has normalized skin weights");
            Animator animator = root.GetComponent<Animator>();
            // Appends the positions, relative to the model root, and the local rotations of a few
            // arm and sword bones. It also records each animator layer's weight, state hash and
            // normalized time under the given label in habeas-model-poses.txt.
            Action<string> dump = label =>
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "habeas-model-poses.txt"), label + "\n" +
                string.Join("\n", root.GetComponentsInChildren<Transform>(true).Where(t => new[] { "hand.r", "hand.l", "lower_arm.r", "upper_arm.r", "SwordBase" }.Contains(t.name)).Select(t =>
                    t.name + " pos=" + root.InverseTransformPoint(t.position) + " rot=" + t.localEulerAngles)) + "\n" +
                string.Join("\n", Enumerable.Range(0, animator.layerCount).Select(i => animator.GetLayerName(i) + " weight=" + animator.GetLayerWeight(i) + " state=" + animator.GetCurrentAnimatorStateInfo(i).shortNameHash + " time=" + animator.GetCurrentAnimatorStateInfo(i).normalizedTime)) + "\n");
            Check(animator.avatar && animator.runtimeAnimatorController, "Native Mercenary avatar and animations retained");
            var pose = root.GetComponent<HabeasPose>();
            Check(pose && pose.Joints.Length == 7, "Authored poses use the supported Mercenary rig");
            // Captured before the 0.8-second wait and compared after the queued LateUpdate, so the
            // comparison sees the animated pose.
            Quaternion idleRotation = pose.Joints[0].localRotation;
            yield return new WaitForSeconds(0.8f);
            AfterAnimation(() => Check(Quaternion.Angle(idleRotation, pose.Joints[0].localRotation) > .1f, "Authored idle has visible breathing motion"));
            AfterAnimation(() => ValidateSkin(root.gameObject, "idle"));
            foreach (bool special in new[] { false, true })
            {
                // Starts the secondary cast for 0.5 seconds, then the special cast for 0.7
                // seconds. The capture is taken at 0.18 seconds and the 1-second wait lets each
                // cast end before the next.
                pose.BeginCast(special, special ? 0.7f : 0.5f);
                yield return new WaitForSeconds(0.18f);
                // Declared inside the loop, so each queued callback keeps its own label.
                string label = special ? "model-cast-special" : "model-cast-secondary";
                ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, label,
                    new Vector3(2.8f, 1.7f, 6));
                AfterAnimation(() =>
                {
                    Check(pose.Casting, "Custom casting gesture is active: " + label);
                    ValidateSkin(root.gameObject, label);
                });
                yield return new WaitForSeconds(1);
            }

            // Baked at idle as the baseline for the sword-deformation comparison.
            Mesh mesh = new Mesh();
            identity.Renderer.BakeMesh(mesh);
            Vector3[] start = mesh.vertices;
            // Bounds must be 1.5 to 4 units tall with a diagonal under 9.
            Check(mesh.bounds.size.y > 1.5f && mesh.bounds.size.y < 4f && mesh.bounds.size.magnitude < 9f, "Skinned model has plausible bounds: " + mesh.bounds);
            var wingChecks = WingChecks(owner);
            while (wingChecks.MoveNext()) yield return wingChecks.Current;
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "model-front", new Vector3(2.8f, 1.7f, 6));
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "model-back", new Vector3(-2.8f, 1.7f, -6));
            dump("IDLE");
            // First throws if no SwordBase bone exists, which becomes a failure in
            // ValidateRoutine.
            Transform swordBone = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "SwordBase");
            Quaternion swordRotation = swordBone.rotation;
            // Forces CosmicSlash directly on the primary state machine. After 0.15 seconds and one
            // more frame the mesh is baked again.
            owner.skillLocator.primary.stateMachine.SetNextState(new CosmicSlash());
            yield return new WaitForSeconds(0.15f);
            yield return null;
            identity.Renderer.BakeMesh(mesh);
            AfterAnimation(() => ValidateSkin(root.gameObject, "sword"));
            Vector3[] posed = mesh.vertices;
            // More than 500 vertices must move more than 2 cm: the threshold 0.0004 is the square
            // of 0.02.
            Check(start.Where((v, i) => (v - posed[i]).sqrMagnitude > .0004f).Count() > 500, "Mercenary sword animation deforms supplied geometry");
            Check(Quaternion.Angle(swordRotation, swordBone.rotation) > 10f, "Sword swing rotates the native weapon bone: " + Quaternion.Angle(swordRotation, swordBone.rotation));
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "model-sword", new Vector3(2.8f, 1.7f, 6));
            dump("SWORD-015");
            yield return new WaitForSeconds(0.2f);
            yield return null;
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "model-sword-follow", new Vector3(2.8f, 1.7f, 6));
            dump("SWORD-035");
            yield return new WaitForSeconds(1.2f);
            // Removes rifts left by the forced slash, so the later primary test finds only its own
            // rift.
            foreach (var old in UnityEngine.Object.FindObjectsOfType<RiftWave>()) UnityEngine.Object.Destroy(old.gameObject);

            Vector3 startPosition = owner.transform.position;
            // Walks forward for 0.7 seconds before sampling the wings during motion.
            owner.inputBank.moveVector = Vector3.forward;
            yield return new WaitForSeconds(0.7f);
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "model-run", new Vector3(3, 1.2f, 5));
            AfterAnimation(() => ValidateSkin(root.gameObject, "moving"));
            {
                var moveWings = root.GetComponent<WingAnimation>();
                var rootSamples = new List<Quaternion>();
                var tipSamples = new List<Quaternion>();
                for (int frame = 0; frame < 20; frame++)
                {
                    yield return new WaitForSeconds(0.08f);
                    // The for-loop variable is shared by every closure, so each queued capture
                    // copies the current frame number.
                    int capturedFrame = frame;
                    AfterAnimation(() =>
                    {
                        rootSamples.Add(moveWings.Joints[0].localRotation);
                        tipSamples.Add(moveWings.Joints[1].localRotation);
                        ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f,
                            "wing-move-" + capturedFrame.ToString("00"), new Vector3(2.8f, 1.7f, 6));
                    });
                }
                // The last sampler ran in the LateUpdate of the frame its wait ended, so one more
                // frame guarantees every sample is collected.
                yield return null;
                // The largest angle between any two of the 20 samples. Example: a root swinging
                // between about +6 and -6 degrees gives about 12, inside the required 8 to 20.
                float largestMovingRoot = rootSamples.Max(a => rootSamples.Max(b => Quaternion.Angle(a, b)));
                float largestMovingTip = tipSamples.Max(a => tipSamples.Max(b => Quaternion.Angle(a, b)));
                Check(largestMovingRoot > 8 && largestMovingRoot < 20 && largestMovingTip > 4,
                    "Moving wings have a small visible beat at root and tip: " +
                    largestMovingRoot + " / " + largestMovingTip);
            }
            yield return null;
            owner.inputBank.moveVector = Vector3.zero; TeleportHelper.TeleportBody(owner, startPosition);
            Plugin.Log.LogInfo("HARNESS creating display, time=" + Time.time + " scale=" + Time.timeScale);
            // Instantiates the character-select display 15 metres to the side and waits 3 real
            // seconds for it to set up.
            var display = UnityEngine.Object.Instantiate(Content.Survivor.displayPrefab, owner.transform.position + Vector3.right * 15, Quaternion.identity);
            yield return new WaitForSecondsRealtime(3);
            Plugin.Log.LogInfo("HARNESS display created, time=" + Time.time + " scale=" + Time.timeScale);
            var displayIdentity = display.GetComponentInChildren<HabeasModelIdentity>();
            Check(displayIdentity && displayIdentity.Renderer && displayIdentity.GetComponent<Animator>().runtimeAnimatorController, "Character-select display uses supplied model and native animation");
            Check(displayIdentity && displayIdentity.GetComponent<WingAnimation>() && displayIdentity.GetComponent<WingAnimation>().enabled, "Character-select display has idle wing animation");
            // Reference equality: the display must use the very same mesh asset as gameplay.
            Check(displayIdentity.Renderer.sharedMesh == identity.Renderer.sharedMesh, "Character selection shares the exact gameplay mesh and bind poses");
            Check(!displayIdentity.GetComponent<CharacterModel>().body && displayIdentity.GetComponentsInChildren<Collider>(true).Length == 0, "Character-selection model has no gameplay body or colliders");
            Check(displayIdentity.GetComponentsInChildren<Rigidbody>(true).Length == 0 && displayIdentity.GetComponentsInChildren<Joint>(true).Length == 0, "Character-selection model has no ragdoll rigidbodies or joints");
            Check(displayIdentity && displayIdentity.GetComponent<Animator>().runtimeAnimatorController == root.GetComponent<Animator>().runtimeAnimatorController, "Character-select model uses the neutral Mercenary controller for custom idle");
            Animator displayAnimator = displayIdentity.GetComponent<Animator>();
            Check(displayAnimator.GetLayerWeight(displayAnimator.GetLayerIndex("AimPitch")) == 0 &&
                  displayAnimator.GetLayerWeight(displayAnimator.GetLayerIndex("AimYaw")) == 0,
                "Character-selection aiming layers do not twist the idle pose");
            // Every component whose type is named InverseKinematics must be disabled. The check
            // also passes if there are none.
            Check(displayIdentity.GetComponents<MonoBehaviour>().Where(c => c.GetType().Name == "InverseKinematics").All(c => !c.enabled),
                "Character-selection arm IK no longer forces the old sword-raised grip");
            if (displayIdentity) ModelPreview(displayIdentity.gameObject, display.transform.position + Vector3.up * 1.1f, "model-display", new Vector3(2.8f, 1.7f, 6));
            AfterAnimation(() =>
            {
                Check(displayIdentity && displayIdentity.GetComponent<HabeasPose>() && displayIdentity.GetComponent<HabeasPose>().IsDisplay, "Character selection uses authored Habeas idle");
                ValidateSkin(displayIdentity.gameObject, "selection");
            });
            // The queued display checks run in this frame's LateUpdate, before the display is
            // destroyed on the next line.
            yield return null;
            UnityEngine.Object.Destroy(display);
            UnityEngine.Object.Destroy(mesh);
            yield return new WaitForSeconds(3);
        }

        /// <summary>
        /// Renders an isolated orthographic square PNG of one model under two temporary directional
        /// lights. Every other enabled renderer and light is hidden for the render and re-enabled
        /// afterwards if it still exists.
        /// </summary>
        private static void ModelPreview(GameObject modelObject, Vector3 center, string label, Vector3 offset)
        {
            // Calls made outside the final-pose phase re-queue themselves, so the capture always
            // shows the animated pose.
            if (!observingFinalPose) { AfterAnimation(() => ModelPreview(modelObject, center, label, offset)); return; }

            DumpMesh(modelObject, label);
            var cameraObject = new GameObject("HabeasModelReviewCamera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.transform.position = center + offset; camera.transform.LookAt(center);
            camera.orthographic = true; camera.orthographicSize = 2.65f; camera.farClipPlane = 100;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.055f, .065f, .09f);
            var lights = new GameObject[2];
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i] = new GameObject("HabeasReviewLight");
                var light = lights[i].AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = i == 0 ? 1.6f : .7f;
                lights[i].transform.rotation = Quaternion.Euler(i == 0 ? 45 : 25, i == 0 ? -35 : 145, 0);
            }
            var characterModel = modelObject.GetComponent<CharacterModel>();
            characterModel.visibility = VisibilityLevel.Visible;

            // Capture the model in isolation. During competition/validation a
            // fraction-of-a-second frame can expose the temporary scene's
            // floor, lighting, gizmos, and arena background through this
            // preview camera even though those renderers are not on the model.
            var habeasIdentity = modelObject.GetComponent<HabeasModelIdentity>();
            // With a Habeas identity, only its supplied renderer is kept. Otherwise every base
            // renderer of the character model is kept.
            var ownRenderers = habeasIdentity ? new[] { habeasIdentity.Renderer } :
                characterModel.baseRendererInfos.Select(i => i.renderer).Where(r => r).ToArray();
            var hiddenRenderers = UnityEngine.Object.FindObjectsOfType<Renderer>()
                .Where(r => !ownRenderers.Contains(r) && r.enabled).ToArray();
            foreach (var renderer in hiddenRenderers) renderer.enabled = false;
            var hiddenLights = UnityEngine.Object.FindObjectsOfType<Light>()
                .Where(l => l.enabled && !lights.Contains(l.gameObject)).ToArray();
            foreach (var light in hiddenLights) light.enabled = false;

            foreach (var r in characterModel.baseRendererInfos)
                if (r.renderer) { r.renderer.enabled = true; r.renderer.sharedMaterial = r.defaultMaterial; }
            // Wing jump and move frames use 600-pixel images, and every other label uses 1200.
            int previewResolution = label.StartsWith("wing-jump-") ||
                                    label.StartsWith("wing-move-") ? 600 : 1200;
            var target = new RenderTexture(previewResolution, previewResolution, 24);
            camera.targetTexture = target; camera.Render();
            var old = RenderTexture.active; RenderTexture.active = target;
            var image = new Texture2D(previewResolution, previewResolution, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, previewResolution, previewResolution), 0, 0); image.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "habeas-" + label + ".png"), image.EncodeToPNG());
            RenderTexture.active = old;
            foreach (var renderer in hiddenRenderers) if (renderer) renderer.enabled = true;
            foreach (var light in hiddenLights) if (light) light.enabled = true;
            UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(image);
            foreach (var light in lights) UnityEngine.Object.Destroy(light);
        }

        /// <summary>
        /// Inside the LateUpdate drain the action runs at once, so nested calls such as
        /// ModelPreview calling DumpMesh finish in the same frame. Outside it, the action waits for
        /// the next drain.
        /// </summary>
        private static void AfterAnimation(Action action)
        {
            if (observingFinalPose) { action(); return; }
            finalPoseActions.Enqueue(action);
        }

        /// <summary>
        /// Drains the queue with observingFinalPose set. An exception is recorded as a failure and
        /// stops the drain, leaving later actions queued for the next frame. The finally block
        /// always clears the flag.
        /// </summary>
        private void LateUpdate()
        {
            observingFinalPose = true;
            try { while (finalPoseActions.Count > 0) finalPoseActions.Dequeue()(); }
            catch (Exception exception) { Check(false, "Final-pose observation: " + exception); }
            finally { observingFinalPose = false; }
        }

        /// <summary>
        /// Used only in pose-only mode. It spawns the display at the world origin, waits 3 real
        /// seconds, queues one skin check and one capture, then destroys the display after two
        /// frames.
        /// </summary>
        private IEnumerator DisplayPoseProbe()
        {
            var display = UnityEngine.Object.Instantiate(Content.Survivor.displayPrefab, Vector3.zero, Quaternion.identity);
            yield return new WaitForSecondsRealtime(3);
            var model = display.GetComponentInChildren<HabeasModelIdentity>();
            AfterAnimation(() =>
            {
                ValidateSkin(model.gameObject, "selection-probe");
                ModelPreview(model.gameObject, Vector3.up * 1.2f, "display-final-probe", new Vector3(2.8f, 1.7f, 6));
            });
            yield return null;
            yield return null;
            UnityEngine.Object.Destroy(display);
        }

        /// <summary>
        /// Compares every unique mesh edge's rest length with its length in the baked pose. It logs
        /// the count of severe edges and the largest stretch ratio, and fails if any edge is
        /// severe.
        /// </summary>
        private void ValidateSkin(GameObject root, string label)
        {
            var renderer = root.GetComponent<HabeasModelIdentity>().Renderer;
            var restVertices = renderer.sharedMesh.vertices;
            var baked = new Mesh();
            renderer.BakeMesh(baked);
            var posedVertices = baked.vertices;
            var seenEdges = new HashSet<long>();
            int severeEdges = 0;
            float worstRatio = 1;
            var triangles = renderer.sharedMesh.triangles;
            for (int t = 0; t < triangles.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = triangles[t + e], b = triangles[t + (e + 1) % 3];
                    // Packs the smaller index into the high 32 bits and the larger into the low 32
                    // bits, so both triangles sharing an edge produce the same key and the edge is
                    // measured once.
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    if (!seenEdges.Add(key)) continue;
                    float rest = Vector3.Distance(restVertices[a], restVertices[b]);
                    float posed = Vector3.Distance(posedVertices[a], posedVertices[b]);
                    // Edges shorter than 1 mm at rest are left out of the ratio, because they
                    // would produce huge ratios from tiny movements.
                    if (rest > .001f) worstRatio = Mathf.Max(worstRatio, posed / rest);
                    // Preserve very large original triangles; reject only the
                    // corrupted short-to-huge "spiderweb" style artefacts.
                    if (posed > .1f && posed > 2f * rest) severeEdges++;
                }
            // Example: rest 0.03 and posed 0.12 is severe, since 0.12 > 0.1 and > 0.06. Rest 0.06
            // and posed 0.11 is not, since 0.11 does not exceed 0.12.
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "habeas-skin-polish.txt"), label + ": severe_edges=" + severeEdges + ", max_ratio=" + worstRatio + "\n");
            Check(severeEdges == 0, "Final skin has no edges stretched over 2x and 10cm: " + label + " (actual=" + severeEdges + ")");
            UnityEngine.Object.Destroy(baked);
        }

        /// <summary>
        /// Acts only in batch mode. A windowed validation run keeps normal audio loading.
        /// </summary>
        private static void ConfigureBackgroundValidation()
        {
            if (!Application.isBatchMode) return;
            // Windowless validation can have no usable audio listener, and the
            // native loader then sleeps indefinitely waiting for one frame to
            // render. Observe Habeas state in background validation; do not
            // change the normal visible client's audio behavior.
            batchAudioWait = new Hook(typeof(SoundbankLoader).GetProperty("doneLoading").GetGetMethod(), (Func<Func<bool>, bool>)(orig => true));
            // Also clears the cached end-of-frame wait object.
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            Plugin.Log.LogInfo("HARNESS windowless validation: native audio-loading wait bypassed; sound is not tested.");
        }

        /// <summary>
        /// Keeps the audio hook referenced in a static field for the rest of the process.
        /// </summary>
        private static Hook batchAudioWait;

        /// <summary>
        /// Checks the four-joint wing rig: its hierarchy, idle motion, restore on disable, jump and
        /// double-jump bursts, finite mesh bounds while airborne, and settling after landing.
        /// </summary>
        private IEnumerator WingChecks(CharacterBody owner)
        {
            var root = owner.modelLocator.modelTransform;
            var wings = root.GetComponent<WingAnimation>();
            Check(wings && wings.Joints.Length == 4, "Wing controller is present on the spawned model");
            if (!wings) yield break;
            // Joint 1 must be a child of joint 0, and joint 3 a child of joint 2.
            Check(wings.Joints[1].parent == wings.Joints[0] && wings.Joints[3].parent == wings.Joints[2],
                "Outer wing joints follow their respective wing roots");
            var idle = wings.Joints.Select(t => t.localRotation).ToArray();
            yield return new WaitForSeconds(0.8f);
            // At least two joints must turn more than 0.2 degrees over 0.8 seconds of idle.
            Check(wings.Joints.Where((t, i) => Quaternion.Angle(t.localRotation, idle[i]) > .2f).Count() >= 2, "Resting wings have subtle motion");

            ((Behaviour)wings).enabled = false;
            Check(wings.Joints.Where((t, i) => Quaternion.Angle(t.localRotation, wings.Rest[i]) > .01f).Count() == 0,
                "Disabling wing animation restores bone rest rotations");
            ((Behaviour)wings).enabled = true;
            yield return new WaitForSeconds(0.3f);

            Vector3 start = owner.footPosition;
            int jumps = wings.JumpBursts;
            idle = wings.Joints.Select(t => t.localRotation).ToArray();
            // The first jump is pressed here and released on frame 0. The second is pressed on
            // frame 3 and released on frame 4, when jumpCount must have reached 2.
            owner.inputBank.jump.PushState(true);
            float largestRoot = 0, largestTip = 0, highest = 0;
            bool doubleJump = false;
            Mesh baked = new Mesh();
            bool validBounds = true;
            var renderer = root.GetComponent<HabeasModelIdentity>().Renderer;
            // Samples 20 frames about 0.08 seconds apart. Each frame records the largest root and
            // tip turn away from the pre-jump pose, the greatest height gained and whether the
            // baked mesh is finite and under 9 units.
            for (int frame = 0; frame < 20; frame++)
            {
                // Snapshot these aliased transform rotations as soon as this
                // frame's final pose exists. The observer callback would sample
                // the next update/late callback and could see the wrap-around.
                yield return new WaitForSeconds(0.08f);
                yield return null;
                if (frame == 0) owner.inputBank.jump.PushState(false);
                if (frame == 3) owner.inputBank.jump.PushState(true);
                if (frame == 4) { owner.inputBank.jump.PushState(false); doubleJump = owner.characterMotor.jumpCount >= 2; }
                largestRoot = Mathf.Max(largestRoot, Quaternion.Angle(idle[0], wings.Joints[0].localRotation));
                largestTip = Mathf.Max(largestTip, Quaternion.Angle(idle[1], wings.Joints[1].localRotation));
                highest = Mathf.Max(highest, owner.footPosition.y - start.y);
                renderer.BakeMesh(baked);
                validBounds &= baked.bounds.size.magnitude < 9 && baked.vertices.All(v =>
                    !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z));
                // Called from the coroutine, outside LateUpdate, so each capture is queued and
                // rendered in the final-pose phase.
                ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "wing-jump-" + frame.ToString("00"), new Vector3(2.8f, 1.7f, 6));
            }
            // Height must exceed 1 metre, a double jump must occur, and JumpBursts must rise by
            // exactly 2, one per jump.
            Check(highest > 1f && doubleJump && wings.JumpBursts == jumps + 2,
                "Native jump and double-jump each trigger a wing burst after reactivation (height=" + highest +
                ", double=" + doubleJump + ", bursts=" + (wings.JumpBursts - jumps) + ")");
            Check(largestRoot > 20f && largestTip > 8f, "Jump visibly moves both wing roots and outer joints: " + largestRoot + " / " + largestTip);
            Check(validBounds, "Animated wing mesh stays finite and within plausible bounds");

            // Waits up to 5 game seconds for landing, then 1.1 more. The wing root must be back
            // within 30 degrees of rest.
            float deadline = Time.time + 5;
            while (!owner.characterMotor.isGrounded && Time.time < deadline) yield return null;
            yield return new WaitForSeconds(1.1f);
            Check(owner.characterMotor.isGrounded && Quaternion.Angle(wings.Joints[0].localRotation, wings.Rest[0]) < 30f,
                "Wings settle back to their slow idle beat after landing");
            ModelPreview(root.gameObject, owner.footPosition + Vector3.up * 1.2f, "wing-landed", new Vector3(2.8f, 1.7f, 6));
            // Returns the owner to where the jump started, so the following model captures use the
            // same spot.
            TeleportHelper.TeleportBody(owner, start);
            UnityEngine.Object.Destroy(baked);
            yield return new WaitForSeconds(0.3f);
        }
    }
}
