/*
 * Runs a scripted batch-mode acceptance test of the boss. It starts a local single-player run,
 * builds a floating arena, spawns the boss facing a stationary dummy, and forces each attack and
 * status effect in turn while writing PASS/FAIL lines. Run holds the script, and Safe steps it as
 * a manual stack of nested enumerators so that any exception becomes a failure and a final RESULT
 * line is still written before the process quits. Check counts failures and Log appends them to
 * result.txt, while Timeout quits after 360 real seconds if Safe has not finished. While capturing
 * is set, LateUpdate renders an off-screen camera into numbered frames and a TSV trace, and
 * ReleaseCapture frees those resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using UnityEngine;
using Zenlelin.Pantheon;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal sealed class BossValidation : MonoBehaviour
    {
        /// <summary>
        /// Directory taken from PRISMANTLE_OUTPUT in Start; result.txt, frames, frames.tsv and
        /// surface PNGs are all written under it.
        /// </summary>
        private string output;
        /// <summary>
        /// finished is set only at the end of Safe, so Timeout can tell a completed run from a hung
        /// one; capturing gates per-frame rendering in LateUpdate.
        /// </summary>
        private bool finished, capturing;
        /// <summary>
        /// Counts failed checks plus uncaught exceptions; the final RESULT line reads PASS only
        /// when this is still zero.
        /// </summary>
        private int failed;
        /// <summary>
        /// Index of the next captured frame, used in the JPEG file name and trace row and reported
        /// in the RESULT line.
        /// </summary>
        private int frame;
        private Hook audio, blur;
        private CharacterBody boss;
        private Camera camera;
        private RenderTexture target;
        private Texture2D pixels;
        /// <summary>
        /// Wrapper created around the inspection camera by SetupCamera and disposed in
        /// ReleaseCapture.
        /// </summary>
        private NativePresentationCamera native;
        /// <summary>
        /// TSV writer opened by SetupCamera; LateUpdate writes one row per captured frame.
        /// </summary>
        private StreamWriter trace;

        /// <summary>
        /// Label copied into each trace row so captured frames can be matched to the scenario Run
        /// was driving at that moment.
        /// </summary>
        private string phase = "idle";

        /// <summary>
        /// The component is added only when the flag is present and the game runs in batch mode;
        /// otherwise normal play is untouched.
        /// </summary>
        internal static void Attach(GameObject plugin)
        {
            if (Environment.GetCommandLineArgs().Contains("--prismantle-boss-test") && Application.isBatchMode)
                plugin.AddComponent<BossValidation>();
        }

        private void Start()
        {
            // Both directories are created before any Log call, because Log appends to a file
            // inside the output directory.
            output = Environment.GetEnvironmentVariable("PRISMANTLE_OUTPUT");
            Directory.CreateDirectory(output);
            Directory.CreateDirectory(Path.Combine(output, "frames"));
            // Replaces the soundbank loader's doneLoading getter with one that always returns
            // true, without calling the original, so nothing waits on audio banks.
            audio = new Hook((MethodBase)typeof(RoR2.WwiseUtils.SoundbankLoader).GetProperty("doneLoading").GetGetMethod(),
                (Func<Func<bool>, bool>)((_) => true));
            // Replaces TranslucentImageSource.OnEnable with a body that disables the component and
            // never calls the original method.
            blur = new Hook(typeof(LeTai.Asset.TranslucentImage.TranslucentImageSource).GetMethod("OnEnable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                (Action<Action<LeTai.Asset.TranslucentImage.TranslucentImageSource>, LeTai.Asset.TranslucentImage.TranslucentImageSource>)((orig, self) => self.enabled = false));
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            // Keeps the game updating without focus and caps it at 60 frames per second while the
            // test runs.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Cursor.lockState = CursorLockMode.None;
            // Safe and Timeout run side by side; whichever ends first calls Application.Quit.
            StartCoroutine(Safe());
            StartCoroutine(Timeout());
        }
        /// <summary>
        /// Each entry is stamped with a UTC round-trip ISO 8601 time, appended by opening and
        /// closing the file on every call, and mirrored to the plugin logger.
        /// </summary>
        private void Log(string s) { File.AppendAllText(Path.Combine(output, "result.txt"), DateTime.UtcNow.ToString("o") + " " + s + "\n"); PrismantlePlugin.Log.LogInfo(s); }
        /// <summary>
        /// For example, Check(false, "x") writes "FAIL x" and raises failed by one, while a true
        /// result only logs "PASS x".
        /// </summary>
        private void Check(bool ok, string s) { Log((ok ? "PASS " : "FAIL ") + s); if (!ok) failed++; }
        /// <summary>
        /// Uses real time, so the 360-second limit holds even when captureFramerate or the time
        /// scale changes how game time advances.
        /// </summary>
        private IEnumerator Timeout() { yield return new WaitForSecondsRealtime(360); if (!finished) { Log("FAIL timeout"); Application.Quit(); } }
        /// <summary>
        /// C# does not allow yield return inside a try that has a catch, so MoveNext is called
        /// inside the try and the yield happens outside it.
        /// </summary>
        private IEnumerator Safe()
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            // Run sits at the bottom of the stack, and nested test coroutines are pushed on top of
            // it as they are yielded.
            stack.Push(Run());
            while (stack.Count > 0)
            {
                IEnumerator current = stack.Peek();
                bool moved;
                // An exception from any level counts as one failure and stops the whole script,
                // leaving the remaining iterators on the stack.
                try { moved = current.MoveNext(); }
                catch (Exception e) { failed++; Log("FAIL " + e); break; }
                // A finished iterator is disposed and popped, and the loop goes on at once with
                // its parent in the same frame.
                if (!moved)
                {
                    (current as IDisposable)?.Dispose();
                    stack.Pop();
                    continue;
                }
                // A yielded IEnumerator is pushed and stepped in the same frame; any other yielded
                // value, such as WaitForSeconds or null, is handed to Unity. For example, Run
                // yielding ValidateBeastTextures pushes it, and that coroutine's own waits then
                // reach Unity.
                IEnumerator child = current.Current as IEnumerator;
                if (child != null) stack.Push(child);
                else yield return current.Current;
            }
            // Disposing the iterators left after an exception runs their pending finally blocks,
            // such as the one in ValidateBeastTextures that destroys its second boss.
            foreach (IEnumerator pending in stack) (pending as IDisposable)?.Dispose();
            capturing = false;
            ReleaseCapture();
            // Resets captureFramerate to 0 so game time follows real time again, then sets
            // finished so Timeout will not log a timeout.
            Time.captureFramerate = 0;
            finished = true;
            // Example line: "RESULT FAIL failures=2 frames=240 ...", with PASS only when failed is
            // zero.
            Log("RESULT " + (failed == 0 ? "PASS" : "FAIL") + " failures=" + failed + " frames=" + frame + " native local server only; remote and audio not verified");
            yield return null;
            yield return null;
            Application.Quit();
        }
        private IEnumerator Run()
        {
            while (SurvivorCatalog.survivorCount == 0) yield return null;
            yield return new WaitForSecondsRealtime(3);
            CharacterBody b = PrismantleContent.Body.GetComponent<CharacterBody>();
            // These checks read the body prefab itself, before any run exists, so they cover the
            // configured defaults rather than a live instance.
            Check(b.baseMaxHealth == 2100 && b.levelMaxHealth == 630, "Titan health 2100+630");
            Check(!PrismantlePlugin.SpawnEnabled, "boss config default off");
            Check(PrismantleContent.Body.GetComponent<CharacterDeathBehavior>().deathState.stateType == typeof(PrismantleDeath), "custom safe death");
            // Turns off profile saving for every local user so the test run does not save profile
            // changes.
            foreach (RoR2.LocalUser u in LocalUserManager.readOnlyLocalUsersList) u.userProfile.canSave = false;
            // Each ShutdownProbe milestone ends Run early with yield break, and Safe still writes
            // the RESULT line and quits.
            if (ShutdownProbe("catalog")) yield break;
            if (Environment.GetCommandLineArgs().Contains("--prismantle-snapshot"))
                yield return BossSnapshotValidation.Run(Check);
            // listen=false with maxPlayers=1 asks for a local single-player host with no remote
            // clients.
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters{ listen=false, maxPlayers=1 });
            // Allows up to 60 real seconds for the pregame controller; the exception that follows
            // becomes a FAIL through Safe.
            float deadline = Time.realtimeSinceStartup + 60;
            while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
            if (!PreGameController.instance) throw new Exception("No server");
            // StartRun is private, so it is called through reflection with no arguments.
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance,null);
            // Allows up to 90 real seconds for a gameplay stage; on timeout no exception is
            // raised, and the script goes on and fails through later checks.
            deadline = Time.realtimeSinceStartup + 90;
            while ((!RoR2.Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(3);
            // Expected to be zero because the spawn config was just checked to default to off.
            Check(PrismantleDirector.Additions == 0, "disabled director unchanged");
            BossContentValidation.Run(Check);
            // Disables every combat director so no new monsters spawn during the scenarios.
            foreach (CombatDirector c in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) c.enabled = false;
            if (ShutdownProbe("stage")) yield break;
            // Removes every existing body that has a master and is not on the player team, leaving
            // only players before the test bodies spawn.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray()) if (body && body.master && body.teamComponent.teamIndex != TeamIndex.Player) body.master.DestroyBody();
            // Removes all map zones before bodies are moved to the arena at height 1500.
            foreach (MapZone z in UnityEngine.Object.FindObjectsOfType<MapZone>()) UnityEngine.Object.Destroy(z);
            // The floor is 200 by 1 by 200 and centred half a unit below origin, so its top face
            // lies at y 1500 and spans x and z from -100 to 100.
            Vector3 origin = new Vector3(0,1500,0); Surface("CombatFloor", origin-Vector3.up*.5f, new Vector3(200,1,200));
            // Each local player's body is made invincible and moved 70 units to the left, away
            // from the fight.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody) { user.cachedBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility); TeleportHelper.TeleportBody(user.cachedBody, origin + Vector3.left*70); }
            CharacterMaster master = Spawn(PrismantleContent.Body, origin + Vector3.up*3, TeamIndex.Monster);
            CharacterMaster dummyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward*7 + Vector3.up, TeamIndex.Player);
            // Waits 5 game seconds so both summoned bodies exist before they are fetched from
            // their masters.
            yield return new WaitForSeconds(5); boss = master.GetBody(); CharacterBody dummy = dummyMaster.GetBody();
            // The boss cannot die during the scenarios, and zero crit keeps its hit damage fixed,
            // which the exact claw damage check relies on.
            boss.AddBuff(RoR2Content.Buffs.HiddenInvincibility); boss.baseCrit=0; boss.RecalculateStats();
            // 100000 health with no regeneration or armour means each drop in health equals the
            // raw damage dealt; health is then filled to the new maximum.
            dummy.baseMaxHealth = 100000; dummy.levelMaxHealth=0; dummy.baseRegen=0; dummy.baseArmor=0; dummy.RecalculateStats(); dummy.healthComponent.health=dummy.maxHealth;
            // With the motor off and every state machine idle, the dummy stays exactly where Place
            // puts it.
            dummy.characterMotor.enabled=false; foreach (EntityStateMachine ess in dummy.GetComponents<EntityStateMachine>()) ess.SetNextState(new EntityStates.Idle());
            boss.inputBank.aimDirection=Vector3.forward; Check(boss.GetComponent<PrismantleModel>().Ready, "runtime model ready");
            // When the Beast asset is present, a failed inspection throws, so Safe logs it and
            // stops; otherwise the fallback model must have exactly 16 leg armour meshes.
            if (PrismantleBeastAssets.Available(null))
            {
                if (!BossBeastValidation.Inspect(Check, boss))
                    throw new InvalidOperationException("Embedded Beast failed to attach; no visual/combat acceptance can be inferred from the fallback body");
            }
            else Check(boss.modelLocator.modelTransform.GetComponentsInChildren<MeshFilter>().Count(m=>m.name.StartsWith("PrismantleLegArmor ")) == 16, "16 articulated armor parts");
            if (ShutdownProbe("boss")) yield break;
            if (Environment.GetCommandLineArgs().Contains("--prismantle-beast"))
            {
                Check(PrismantleBeastAssets.Available(null), "Beast fixture requires actual embedded asset candidate");
                string golden = Environment.GetEnvironmentVariable("PRISMANTLE_BEAST_GOLDEN");
                if (!string.IsNullOrEmpty(golden))
                    BossBeastGoldenValidation.Run(Check, boss, golden);
                yield return ValidateBeastTextures(origin + Vector3.right * 25f);
                yield return BossBeastHurtValidation.Run(Check, boss, dummy);
                yield return BossBeastValidation.Run(Check, boss, null);
                // After the Beast fixtures the boss is returned to origin with zero velocity and
                // forward aim, so the later scenarios begin from a known pose.
                TeleportHelper.TeleportBody(boss, origin);
                boss.characterMotor.velocity = Vector3.zero;
                boss.inputBank.aimDirection = Vector3.forward;
                yield return new WaitForSeconds(0.8f);
            }
            yield return BossTerrainValidation.Run(Check, boss, origin);
            if (Environment.GetCommandLineArgs().Contains("--prismantle-warning-flash"))
                yield return PrismantleWarningFlash.Validate(Check, boss);
            if (Environment.GetCommandLineArgs().Contains("--prismantle-volley-precision"))
                yield return BossVolleyPrecisionValidation.Run(Check, output, boss);
            // The camera and trace must exist before capturing is set, because LateUpdate and
            // CaptureSurfaceFrame use them.
            SetupCamera();
            if (Environment.GetCommandLineArgs().Contains("--prismantle-surface-preview"))
            {
                // Looks up a private SurfacePreview method by reflection and throws if the class
                // has none; when it runs, Run ends after it without the combat scenarios.
                MethodInfo preview = typeof(BossValidation).GetMethod("SurfacePreview", BindingFlags.Instance | BindingFlags.NonPublic);
                if (preview == null) throw new InvalidOperationException("Surface draft was not compiled");
                yield return (IEnumerator)preview.Invoke(this, null);
                yield break;
            }
            // captureFramerate 30 advances game time by 1/30 second per rendered frame whatever
            // the real speed, so WaitForSeconds below counts captured frames; for example, 0.8 s
            // is 24 frames.
            Time.captureFramerate = 30; capturing=true; yield return new WaitForSeconds(1);
            // First throws if the boss has no state machine named Weapon, which Safe records as a
            // failure.
            EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().First(s => s.customName=="Weapon");
            if (Environment.GetCommandLineArgs().Contains("--prismantle-beast-surface"))
            {
                // Per-frame capture pauses here because the surface fixture renders through the
                // same camera by calling CaptureSurfaceFrame.
                capturing=false; Time.captureFramerate=0;
                yield return BossBeastSurfaceValidation.Run(Check, boss, CaptureSurfaceFrame);
                Time.captureFramerate=30; capturing=true; yield return null;
            }
            if (ShutdownProbe("capture")) yield break;
            // Claw scenario: the dummy stands 7 units in front of the boss's feet, and its health
            // is sampled just before the attack.
            Place(dummy, boss.footPosition + Vector3.forward*7);
            float hp = dummy.healthComponent.health;
            Shatterclaw claw = new Shatterclaw(); phase="claw"; weapon.SetNextState(claw);
            yield return new WaitForSeconds(.8f); Check(dummy.healthComponent.health == hp, "claw no damage in windup");
            yield return new WaitForSeconds(1.7f);
            // After 2.5 s in total the claw must have hit exactly one target. For example, with
            // boss.damage 40 the dummy must lose 100 health, within 1.
            Check(claw.DamageHitCount == 1, "claw exactly one victim count=" + claw.DamageHitCount);
            Check(Mathf.Abs(hp - dummy.healthComponent.health - boss.damage*2.5f) < 1, "claw damage=" + (hp-dummy.healthComponent.health));
            Check(!boss.GetComponent<PrismantleCombatPresentation>().MovementLocked, "claw recovery unlock");
            CheckLegacyRestPose("claw");
            // Same attack with the dummy 7 units behind the boss, where it must take no damage.
            phase="claw-behind"; Place(dummy, boss.footPosition - Vector3.forward*7); hp=dummy.healthComponent.health; weapon.SetNextState(new Shatterclaw()); yield return new WaitForSeconds(2.5f);
            Check(dummy.healthComponent.health == hp, "claw excludes behind");
            phase="claw-wall"; Place(dummy, boss.footPosition + Vector3.forward*7);
            // A 12 by 8 by 0.5 wall centred 4 units ahead stands between the boss and the dummy at
            // 7, and the claw must not reach through it.
            GameObject wall = Surface("Cover", boss.footPosition + new Vector3(0,4,4), new Vector3(12,8,.5f)); hp=dummy.healthComponent.health; weapon.SetNextState(new Shatterclaw());
            yield return new WaitForSeconds(2.5f); Check(dummy.healthComponent.health == hp, "claw respects cover"); UnityEngine.Object.Destroy(wall); yield return null;
            // The dummy is placed 25 units ahead, and two frames pass before aiming from aimOrigin
            // at its core.
            phase="volley"; Place(dummy, boss.footPosition + Vector3.forward*25); yield return null; yield return null; boss.inputBank.aimDirection = (dummy.corePosition-boss.aimOrigin).normalized;
            Log("VOLLEY aimOrigin="+boss.aimOrigin+" targetCore="+dummy.corePosition+" direction="+boss.inputBank.aimDirection);
            hp = dummy.healthComponent.health; PrismVolley volley = new PrismVolley(); weapon.SetNextState(volley); yield return new WaitForSeconds(.7f);
            // During the first 0.7 s no bolt may be released and no damage dealt.
            Check(volley.ReleasedBolts == 0 && dummy.healthComponent.health == hp, "volley windup");
            // By 3.1 s in total, exactly five bolts must have been released and at least one must
            // have reduced the dummy's health.
            yield return new WaitForSeconds(2.4f); Check(volley.ReleasedBolts == 5, "five bolts released"); Check(dummy.healthComponent.health < hp, "projectile hits target damage=" + (hp-dummy.healthComponent.health));
            phase="rush"; boss.inputBank.aimDirection = Vector3.forward;
            Check(PrismantleNavigationGate.ClearPath(boss, Vector3.forward), "AI rush path accepts clear ground");
            Place(dummy, boss.footPosition + Vector3.forward * 11); hp = dummy.healthComponent.health;
            BasaltRush rush = new BasaltRush(); Vector3 start = boss.transform.position; weapon.SetNextState(rush);
            // During the first 0.8 s of the rush the boss may move less than 0.2 units and the
            // dummy, 11 units ahead, must be unharmed.
            yield return new WaitForSeconds(.8f); Check(Vector3.Distance(start, boss.transform.position) < .2f && dummy.healthComponent.health == hp, "rush committed windup");
            yield return new WaitForSeconds(2.6f);
            // Travel must fall between 3 and 18.2 units, and the dummy must be hit exactly once.
            Check(rush.ActualTravel > 3 && rush.ActualTravel <= 18.2f, "rush actual travel=" + rush.ActualTravel);
            Check(rush.DamageHitCount == 1 && dummy.healthComponent.health < hp, "rush hit once count=" + rush.DamageHitCount);
            // The 20 by 10 by 1 wall's near face lies 6.5 units ahead, between the boss and the
            // dummy at 20.
            phase="rush-wall"; Place(dummy, boss.footPosition + Vector3.forward*20);
            wall = Surface("RushWall", boss.footPosition + new Vector3(0,5,7), new Vector3(20,10,1));
            hp = dummy.healthComponent.health;
            // Pushes the new wall's transform into the physics scene so the path query below can
            // detect it before the next physics step.
            Physics.SyncTransforms();
            Check(!PrismantleNavigationGate.ClearPath(boss, Vector3.forward), "AI rejects blocked rush corridor");
            BasaltRush wallRush = new BasaltRush(); weapon.SetNextState(wallRush); yield return new WaitForSeconds(3.4f);
            // Because the wall face is 6.5 units ahead, travel under 7 shows the rush stopped at
            // the wall, and the dummy behind it must take no damage.
            Check(wallRush.StoppedByTerrain && wallRush.ActualTravel < 7, "rush stops at wall travel=" + wallRush.ActualTravel);
            Check(dummy.healthComponent.health == hp, "rush no phantom hit through wall"); UnityEngine.Object.Destroy(wall);
            yield return null;
            // At x 96 and facing +x, the floor edge at x 100 is 4 units ahead, so the rush path
            // has no support beyond it.
            phase="rush-ledge"; TeleportHelper.TeleportBody(boss, origin + new Vector3(96,0,0)); boss.inputBank.aimDirection=Vector3.right;
            yield return new WaitForSeconds(.8f);
            Check(!PrismantleNavigationGate.ClearPath(boss, Vector3.right), "AI rejects unsupported rush corridor");
            BasaltRush edgeRush = new BasaltRush(); weapon.SetNextState(edgeRush); yield return new WaitForSeconds(3.4f);
            // The rush must stop on its own, with the feet still short of x 100 and the boss
            // grounded on the floor.
            Check(edgeRush.StoppedByTerrain && boss.footPosition.x < 100 && boss.characterMotor.isGrounded, "rush stops before unsupported ledge x=" + boss.footPosition.x);
            TeleportHelper.TeleportBody(boss, origin); boss.inputBank.aimDirection=Vector3.forward; yield return new WaitForSeconds(.8f);
            phase="interrupt"; PrismVolley interrupted = new PrismVolley(); weapon.SetNextState(interrupted);
            // A stun 0.3 s into the volley windup must end the attack before any bolt is released
            // and must release the movement lock.
            yield return new WaitForSeconds(.3f); boss.GetComponent<SetStateOnHurt>().SetStun(1);
            yield return new WaitForSeconds(1.2f); Check(interrupted.ReleasedBolts == 0 && !(weapon.state is PrismantleAttackState) && !boss.GetComponent<PrismantleCombatPresentation>().MovementLocked, "native stun cancels pending volley and unlocks");
            CheckLegacyRestPose("stun");
            phase="freeze"; PrismVolley frozenVolley = new PrismVolley(); weapon.SetNextState(frozenVolley);
            // Same test with a freeze applied 0.3 s into a fresh volley.
            yield return new WaitForSeconds(.3f); boss.GetComponent<SetStateOnHurt>().SetFrozen(1);
            yield return new WaitForSeconds(1.3f); Check(frozenVolley.ReleasedBolts == 0 && !boss.GetComponent<PrismantleCombatPresentation>().MovementLocked, "native freeze cancels volley and unlocks combat");
            // Health is set to 45 percent to trigger the fracture, then restored to full to check
            // that the fracture stays.
            phase="fracture"; boss.healthComponent.health = boss.healthComponent.fullHealth*.45f; yield return new WaitForSeconds(1);
            Check(boss.GetComponent<PrismantleFracture>().Fractured, "half-health fracture persists");
            boss.healthComponent.health = boss.healthComponent.fullHealth; yield return new WaitForSeconds(.3f);
            Check(boss.GetComponent<PrismantleFracture>().Fractured, "fracture remains after healing");
            // The volley starts first, and invincibility is removed 0.25 s later, so the kill
            // lands during the windup.
            phase="death"; PrismVolley dyingVolley = new PrismVolley(); weapon.SetNextState(dyingVolley); yield return new WaitForSeconds(.25f); boss.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            // After 3.6 s the body must be gone, no bolt released, and no projectile named
            // NullifierDeath present.
            boss.healthComponent.Suicide(null,null,default); yield return new WaitForSeconds(3.6f); Check(!master || !master.GetBody(),"death removes body");
            Check(dyingVolley.ReleasedBolts == 0, "death cancels pending volley");
            Check(!FindObjectsOfType<RoR2.Projectile.ProjectileController>().Any(p=>p.name.Contains("NullifierDeath")), "no reaver death bomb");
            // Capture stops before the AI fixture, and the first boss's master is destroyed on the
            // server if it still exists.
            capturing=false;
            if(master)NetworkServer.Destroy(master.gameObject);
            // The AI coroutine is stepped in place, so its exceptions still pass through Run's
            // MoveNext into Safe's catch, and any nested enumerator it yields is pushed by Safe.
            IEnumerator ai = BossAiValidation.Run(Check, origin + Vector3.right * 35, dummy);
            while (ai.MoveNext()) yield return ai.Current;
            if(dummyMaster)NetworkServer.Destroy(dummyMaster.gameObject);
            if (Environment.GetCommandLineArgs().Contains("--prismantle-beast"))
                yield return ValidateBeastDeath(origin + Vector3.right * 45);
            if (Environment.GetCommandLineArgs().Contains("--prismantle-quality"))
            {
                // The quality fixture runs with captureFramerate back at 0, so its waits follow
                // real time.
                Time.captureFramerate=0; IEnumerator quality = BossQualityValidation.Run(Check, origin + Vector3.right*40);
                while (quality.MoveNext()) yield return quality.Current;
            }
        }
        /// <summary>
        /// Runs the texture cache checks, including one with a second boss spawned on demand 3
        /// units above the given point.
        /// </summary>
        private IEnumerator ValidateBeastTextures(Vector3 origin)
        {
            yield return BossBeastTextureCacheValidation.Run(Check);
            CharacterMaster second = null;
            try
            {
                // The fixture receives a factory that spawns the second body and a callback that
                // destroys it.
                yield return BossBeastTextureCacheValidation.RunActualTwoBodies(Check, boss, () =>
                {
                    second = Spawn(PrismantleContent.Body, origin + Vector3.up * 3, TeamIndex.Monster);
                    return second ? second.GetBody() : null;
                }, body =>
                {
                    if (second)
                    {
                        second.DestroyBody();
                        NetworkServer.Destroy(second.gameObject);
                    }
                });
            }
            finally
            {
                // Destroys the second boss if it still exists when the coroutine ends or is
                // disposed early by Safe.
                if (second)
                {
                    second.DestroyBody();
                    NetworkServer.Destroy(second.gameObject);
                }
            }
        }
        /// <summary>
        /// Needs SetupCamera to have run first. It renders one still from offset (10, 7, 14) aimed
        /// 3.5 units above the feet, saves it as label.png, then restores the camera pose and
        /// active render texture even when a step throws.
        /// </summary>
        private void CaptureSurfaceFrame(string label)
        {
            Vector3 oldPosition = camera.transform.position;
            Quaternion oldRotation = camera.transform.rotation;
            RenderTexture oldTarget = RenderTexture.active;
            try
            {
                camera.transform.position = boss.footPosition + new Vector3(10f, 7f, 14f);
                camera.transform.LookAt(boss.footPosition + Vector3.up * 3.5f);
                camera.Render();
                RenderTexture.active = target;
                // The 960 by 720 rectangle matches the render target and texture sizes created in
                // SetupCamera.
                pixels.ReadPixels(new Rect(0, 0, 960, 720), 0, 0);
                pixels.Apply();
                File.WriteAllBytes(Path.Combine(output, label + ".png"), pixels.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active = oldTarget;
                camera.transform.position = oldPosition;
                camera.transform.rotation = oldRotation;
            }
        }
        private bool ShutdownProbe(string milestone)
        {
            // Matches only the exact argument, for example "--prismantle-shutdown-probe=stage" for
            // the "stage" milestone.
            if (!Environment.GetCommandLineArgs().Contains("--prismantle-shutdown-probe=" + milestone)) return false;
            Log("INFO shutdown discriminator reached " + milestone + "; this does not validate gameplay or clean process exit");
            return true;
        }
        /// <summary>
        /// With the Beast asset present this only logs an INFO line; otherwise the restored shell
        /// pose error must be below 0.001.
        /// </summary>
        private void CheckLegacyRestPose(string context)
        {
            if (PrismantleBeastAssets.Available(null))
                Log("INFO " + context + " legacy crab rest-pose metric inapplicable; authored deformation is checked by the explicit Beast fixture");
            else
                Check(boss.GetComponent<PrismantleCombatPresentation>().RestoredPoseError < .001f, context + " restores legacy shell pose");
        }
        /// <summary>
        /// Spawns a separate boss 3 units above the given point, waits 4 s, then runs the death and
        /// cleanup fixture on it and destroys its master afterwards.
        /// </summary>
        private IEnumerator ValidateBeastDeath(Vector3 origin)
        {
            CharacterMaster disposable = Spawn(PrismantleContent.Body, origin + Vector3.up * 3, TeamIndex.Monster);
            yield return new WaitForSeconds(4);
            if (disposable && disposable.GetBody())
                yield return BossBeastValidation.DeathAndCleanup(Check, disposable.GetBody());
            else Check(false, "Beast terminal fixture body missing");
            if (disposable) NetworkServer.Destroy(disposable.gameObject);
        }
        /// <summary>
        /// Can be called more than once: each resource is released and its field cleared, so the
        /// calls from Safe and OnDestroy do not repeat work.
        /// </summary>
        private void ReleaseCapture()
        {
            capturing = false;
            if (trace != null) { trace.Dispose(); trace = null; }
            if (camera)
            {
                // The camera is disabled and detached from its target before the render texture is
                // released and destroyed.
                camera.enabled = false;
                camera.targetTexture = null;
                camera.gameObject.SetActive(false);
            }
            if (target && RenderTexture.active == target) RenderTexture.active = null;
            if (native != null) { native.Dispose(); native = null; }
            if (target) { if (target.IsCreated()) target.Release(); UnityEngine.Object.Destroy(target); target = null; }
            if (pixels) { UnityEngine.Object.Destroy(pixels); pixels = null; }
            if (camera) { UnityEngine.Object.Destroy(camera.gameObject); camera = null; }
        }
        private void OnDestroy()
        {
            ReleaseCapture();
        }
        /// <summary>
        /// Lifts the body 1 unit above the given foot point, zeroes its velocity and syncs
        /// transforms so physics queries made right away see the new position.
        /// </summary>
        private static void Place(CharacterBody b, Vector3 foot) { TeleportHelper.TeleportBody(b, foot + Vector3.up); b.characterMotor.velocity=Vector3.zero; Physics.SyncTransforms(); }
        /// <summary>
        /// Summons a CommandoMonsterMaster that carries the given body prefab, ignores team limits
        /// and uses no ambient level, and cannot cause game over. Before spawning, its AI
        /// components and skill drivers are destroyed, the private aiComponents array is emptied
        /// and every state machine is set to Idle, so the body acts only when the test drives it.
        /// </summary>
        private CharacterMaster Spawn(GameObject prefab, Vector3 pos, TeamIndex team)
        {
            return new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"), position = pos, rotation = Quaternion.identity,
                teamIndexOverride=team, ignoreTeamMemberLimit=true, useAmbientLevel=false, preSpawnSetupCallback=m => { m.bodyPrefab=prefab; m.preventGameOver=true;
                    foreach(BaseAI ai in m.GetComponents<BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                    typeof(CharacterMaster).GetField("aiComponents", BindingFlags.Instance|BindingFlags.NonPublic).SetValue(m,System.Array.Empty<BaseAI>());
                    foreach(AISkillDriver d in m.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
                    foreach(EntityStateMachine ess in m.GetComponents<EntityStateMachine>()){ ess.initialStateType=ess.mainStateType=new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); ess.SetNextState(new EntityStates.Idle()); } }}.Perform();
        }
        /// <summary>
        /// A cube primitive on the world layer, so it blocks movement and physics queries as
        /// terrain does; its grey-blue colour only affects the captured frames.
        /// </summary>
        private GameObject Surface(string name, Vector3 pos, Vector3 scale)
        { GameObject g=GameObject.CreatePrimitive(PrimitiveType.Cube); g.name=name; g.layer=RoR2.LayerIndex.world.intVal; g.transform.position=pos; g.transform.localScale=scale; g.GetComponent<Renderer>().material.color=new Color(.22f,.25f,.3f); return g; }
        private void SetupCamera()
        {
            camera = new GameObject("CombatInspectionCamera").AddComponent<Camera>();
            // The camera stays disabled, so it renders only when Render is called explicitly.
            camera.enabled = false;
            camera.renderingPath = RenderingPath.DeferredShading;
            camera.fieldOfView = 38; camera.nearClipPlane = .1f; camera.farClipPlane = 120; camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.075f,.09f,.13f);
            target = NativePresentationCamera.Target(960, 720);
            camera.targetTexture = target; pixels = new Texture2D(960,720,TextureFormat.RGB24,false);
            // Turns off fog and sets flat ambient lighting for the whole scene while the test
            // captures.
            RenderSettings.fog=false; RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat; RenderSettings.ambientLight=new Color(.28f,.3f,.34f);
            native = new NativePresentationCamera(camera, true);
            // If a light named PantheonInspectionKeyLight exists, it is turned to a fixed angle.
            GameObject key=GameObject.Find("PantheonInspectionKeyLight"); if(key)key.transform.rotation=Quaternion.Euler(40,210,0);
            // The header lists five tab-separated columns, matching the row written in LateUpdate.
            trace=new StreamWriter(Path.Combine(output,"frames.tsv")); trace.WriteLine("frame\tphase\tposition\tstate\tlocked");
        }
        /// <summary>
        /// LateUpdate comes after Update, so each captured frame shows that frame's final positions
        /// and states.
        /// </summary>
        private void LateUpdate()
        {
            if(!capturing||!boss||!camera)return;
            // Every body's model is forced visible, its materials are updated through reflection,
            // and each renderer is enabled, with the default material restored wherever a renderer
            // has none.
            foreach(CharacterBody body in CharacterBody.readOnlyInstancesList) if(body && body.modelLocator && body.modelLocator.modelTransform){ CharacterModel model=body.modelLocator.modelTransform.GetComponent<CharacterModel>(); if(model){model.visibility=VisibilityLevel.Visible;typeof(CharacterModel).GetMethod("UpdateMaterials", BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Invoke(model,null);foreach(CharacterModel.RendererInfo pair in model.baseRendererInfos)if(pair.renderer){pair.renderer.enabled=true;if(pair.renderer.sharedMaterials.Length==0)pair.renderer.sharedMaterial=pair.defaultMaterial;}}}
            camera.transform.position=boss.footPosition+new Vector3(16,12,22); camera.transform.LookAt(boss.footPosition+Vector3.up*3.7f);
            RenderTexture old=RenderTexture.active;
            try
            {
                camera.Render(); RenderTexture.active=target; pixels.ReadPixels(new Rect(0,0,960,720),0,0); pixels.Apply();
                // Frames are saved as JPEG at quality 88 with four-digit names, so frame 7 becomes
                // frames/frame0007.jpg.
                File.WriteAllBytes(Path.Combine(output,"frames/frame"+frame.ToString("D4")+".jpg"),pixels.EncodeToJPG(88));
            }
            finally { RenderTexture.active=old; }
            // Each row records the frame, the current phase label, the boss position, its Weapon
            // state type and its movement lock.
            trace.WriteLine(frame+"\t"+phase+"\t"+boss.transform.position+"\t"+boss.GetComponents<EntityStateMachine>().First(s=>s.customName=="Weapon").state.GetType().Name+"\t"+boss.GetComponent<PrismantleCombatPresentation>().MovementLocked);
            frame++;
        }
    }
}
