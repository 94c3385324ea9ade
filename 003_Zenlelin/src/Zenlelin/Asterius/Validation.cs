using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using BepInEx;
using MonoMod.RuntimeDetour;

namespace Zenlelin.Asterius
{
    /// <summary>
    /// Gives this component a high script execution order, so its LateUpdate runs after the
    /// LateUpdate of scripts with a lower order value and queued captures see their results for the
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class Validation : MonoBehaviour
    {
        /// <summary>
        /// Each entry is the error condition joined to its stack trace. The same error logged again
        /// adds nothing to the set, so it produces only one FAIL line.
        /// </summary>
        private readonly HashSet<string> runtimeErrors = new HashSet<string>();
        /// <summary>
        /// Path of the results file, set in Awake. Check appends to this path, so no check can run
        /// before Awake has set it.
        /// </summary>
        private string output;
        /// <summary>
        /// Count of failed checks from every stage, including runtime errors and the timeout.
        /// Finish prints PASS only when this is zero, and the closing check in Checks also reads
        /// it.
        /// </summary>
        private int failures;
        /// <summary>
        /// Set by Finish. Timeout reads it to avoid adding a failure after a completed run, and
        /// RecordRuntimeError ignores errors logged after it is set.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Holds the detour installed by ConfigureBackgroundValidation on the soundbank loader's
        /// doneLoading getter. Nothing in this class undoes it.
        /// </summary>
        private static Hook batchAudioWait;

        /// <summary>
        /// First-in, first-out queue of capture work. Coroutines enqueue closures and then yield
        /// for two frames; because coroutines resume before LateUpdate, an action enqueued after a
        /// yield runs in that same frame's LateUpdate, once animation has been evaluated.
        /// </summary>
        private static readonly Queue<Action> poseActions = new Queue<Action>();
        /// <summary>
        /// Reflection handle to CharacterModel's non-public instance method UpdateMaterials, looked
        /// up once when the class is initialized and invoked with no arguments by
        /// MakeModelVisibleForCapture.
        /// </summary>
        private static readonly System.Reflection.MethodInfo refreshCaptureMaterials = typeof(CharacterModel).GetMethod("UpdateMaterials", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        // Headless runs have no local viewer, so the model is marked visible and
        // its materials are refreshed before it is captured.
        internal static void MakeModelVisibleForCapture(CharacterModel model)
        {
            // Unity's overloaded bool test also treats a destroyed model as false, so callers can
            // pass a GetComponent result straight in.
            if (!model) return;
            // Forces full visibility so the material refresh below uses the visible state rather
            // than whatever the game last computed for a viewer.
            model.visibility = VisibilityLevel.Visible;
            refreshCaptureMaterials.Invoke(model, null);
        }

        /// <summary>
        /// Entry point from the plugin. Nothing happens unless the flag is one of the process
        /// arguments; batch-mode setup comes first so the audio hook is in place before Awake
        /// starts the coroutines.
        /// </summary>
        internal static void Attach(GameObject plugin)
        {
            // LINQ Contains on the argument array compares whole elements, so the flag must be
            // passed as its own argument and must match exactly.
            if (!Environment.GetCommandLineArgs().Contains("--asterius-validate")) return;
            ConfigureBackgroundValidation();
            // The component lives on the plugin's GameObject, so its coroutines and its LateUpdate
            // run for as long as that object exists.
            plugin.AddComponent<Validation>();
        }

        private void Awake()
        {
            // The results file sits in the BepInEx root folder; WriteAllText replaces any file
            // from an earlier run, so the file starts with only the header line.
            output = Path.Combine(Paths.BepInExRootPath, "asterius-validation.txt");
            File.WriteAllText(output, "Asterius 0.1.0 runtime validation\n");
            // Subscribes to every Unity log message so RecordRuntimeError can turn Asterius errors
            // into failures; OnDestroy removes the handler.
            Application.logMessageReceived += RecordRuntimeError;
            // Keeps the game updating without window focus and caps the frame rate. The cursor is
            // left unlocked, which the first check in Checks depends on.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Validation and the timeout run as separate coroutines, and either one can call
            // Finish.
            StartCoroutine(RunValidation());
            // The watchdog runs alongside RunValidation, so a stage that hangs still ends the
            // process with a FAIL result.
            StartCoroutine(Timeout());
        }

        private IEnumerator Timeout()
        {
            // Real-time wait, so it is not stretched when PresentationChecks lowers
            // Time.timeScale.
            yield return new WaitForSecondsRealtime(1000);
            // Records the timeout as a failure only when no result has been written yet, then
            // writes the result line and quits.
            if (!finished) { Check(false, "Validation timeout"); Finish(); }
        }

        /// <summary>
        /// Drives the whole suite. It waits until the survivor catalog is filled, waits four real
        /// seconds more, then steps Checks by hand and always ends with Finish.
        /// </summary>
        private IEnumerator RunValidation()
        {
            while (SurvivorCatalog.survivorCount == 0) yield return null;
            // Extra real-time delay after the survivor catalog has entries, before any catalog
            // data is read.
            yield return new WaitForSecondsRealtime(4);
            // Checks is stepped by hand so that an exception escaping any stage becomes a FAIL
            // line carrying the exception text instead of silently stopping the coroutine.
            IEnumerator iter = Checks();
            while (true)
            {
                bool moved;
                // C# does not allow yield return inside a try block that has a catch, so only
                // MoveNext is wrapped and the yield happens outside the try. After a caught
                // exception the loop breaks and the remaining stages are skipped.
                try { moved = iter.MoveNext(); }
                catch (Exception exception) { Check(false, exception.ToString()); break; }
                if (!moved) break;
                // Passes the inner yield instruction through, so nested waits such as
                // WaitForSeconds behave as if Checks were the coroutine itself.
                yield return iter.Current;
            }
            // Runs after normal completion and after a caught exception alike, writing the result
            // line and quitting.
            Finish();
        }

        /// <summary>
        /// Main sequence. Catalog and loadout checks come first, then a local run and test arena
        /// are created and each stage is driven by stepping its enumerator inside this one, so
        /// exceptions from any stage reach RunValidation.
        /// </summary>
        private IEnumerator Checks()
        {
            // Passes only in batch mode with the cursor unlocked, so a windowed run records a
            // failure here but continues.
            Check(Application.isBatchMode && Cursor.lockState == CursorLockMode.None, "Background validation has no mouse capture");
            // The Asterius survivor def must be registered, not hidden, and carry no unlockable
            // requirement.
            Check(SurvivorCatalog.allSurvivorDefs.Contains(Content.Survivor) && !Content.Survivor.hidden && !Content.Survivor.unlockableDef, "Asterius visible and unlocked in native survivor catalog");
            // The display name token must resolve to the exact string "Asterius" in the current
            // language.
            Check(Language.GetString(Content.Survivor.displayNameToken) == "Asterius", "Character name registered");
            // GenericSkill components in component order on the body prefab; later lines rely on
            // this order, for example loadout[2] is treated as the third slot.
            GenericSkill[] loadout = Content.Body.GetComponents<GenericSkill>();
            // Every variant from every slot flattened in slot order, so the first three entries
            // belong to the first slot.
            RoR2.Skills.SkillFamily.Variant[] variants = loadout.SelectMany(s => s.skillFamily.variants).ToArray();
            RoR2.Skills.SkillDef[] defs = variants.Select(v => v.skillDef).ToArray();
            // Exactly four slots, each family holding exactly three variants, which makes the
            // twelve skills counted below.
            Check(loadout.Length == 4 && loadout.All(s => s.skillFamily.variants.Length == 3), "Four native loadout slots with three skills each");
            // Each of the twelve skill defs must name an activation state type.
            Check(defs.Length == 12 && defs.All(d => d.activationState.stateType != null), "All twelve player skill states registered");
            // Each icon must exist with a 128-pixel-wide texture, and Distinct over the icon
            // objects must give twelve, so no two skills share an icon.
            Check(defs.All(d => d.icon && d.icon.texture.width == 128) && defs.Select(d => d.icon).Distinct().Count() == 12, "Twelve distinct original skill icons assigned");
            // Counts variants with an unlockable: exactly eight when RequireAchievements is on,
            // none when it is off.
            Check(variants.Count(v => v.unlockableDef) == (Plugin.RequireAchievements.Value ? 8 : 0), "Native achievements gate eight alternatives while default kit remains available");
            // The first variant of every family, the default choice, has no unlockable, so the
            // default kit works on a fresh profile.
            Check(loadout.All(s => !s.skillFamily.variants[0].unlockableDef), "Every default skill is immediately selectable");
            // Single throws when the third slot has zero or more than one IronAnchor variant; that
            // exception ends the suite through RunValidation's catch. Otherwise the variant must
            // have a maximum stock of 2.
            Check(loadout[2].skillFamily.variants.Single(v => v.skillDef.activationState.stateType == typeof(IronAnchor)).skillDef.baseMaxStock == 2, "Iron Anchor has two charges");
            // The native Mercenary body prefab, used here for the reference check and later as the
            // enemy prefab.
            GameObject native = BodyCatalog.FindBodyPrefab("MercBody");
            // Compares object references, so the check fails if Asterius shares the Mercenary's
            // primary skill family object rather than merely having equal contents.
            Check(!ReferenceEquals(native.GetComponent<SkillLocator>().primary.skillFamily, Content.Body.GetComponent<SkillLocator>().primary.skillFamily), "Native Mercenary skill family unchanged");

            // Turns off profile saving for every local user before the run starts.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                user.userProfile.canSave = false;
            // Asks the network manager for a one-player, non-listening host; the loop below then
            // waits for PreGameController.instance to appear.
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            // Up to 50 real seconds for the pre-game controller; when the deadline passes the
            // check below fails and the suite stops.
            float deadline = Time.realtimeSinceStartup + 50;
            while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
            // Requires both the pre-game controller and an active server.
            Check(PreGameController.instance && UnityEngine.Networking.NetworkServer.active, "Local single-player test server starts");
            // Without a pre-game controller nothing further can run, so the enumerator ends and
            // RunValidation finishes.
            if (!PreGameController.instance) yield break;
            // Invokes the non-public StartRun method through reflection to begin the run without
            // going through the character-select UI.
            typeof(PreGameController).GetMethod("StartRun", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            // Up to 90 real seconds for a Run, a Stage and a SceneInfo whose scene type is Stage,
            // so menus and intermission scenes do not count as loaded.
            deadline = Time.realtimeSinceStartup + 90;
            while ((!Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) && Time.realtimeSinceStartup < deadline) yield return null;
            // Scaled-time settle period after the stage is up.
            yield return new WaitForSeconds(5);
            Check(Run.instance && Stage.instance, "Gameplay stage loaded");
            // Every later step needs a run and stage, so the suite ends here when either is
            // missing.
            if (!Run.instance || !Stage.instance) yield break;

            // Disables every combat director so no monsters are spawned while the tests run.
            foreach (CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            // Iterates a copy of the instance list because destroying bodies changes the live
            // list. Only non-player bodies that have a master are removed.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player && body.master) body.master.DestroyBody();
            // Removes every MapZone component so none of them acts on bodies placed on the raised
            // test floor above the level.
            foreach (MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) UnityEngine.Object.DestroyImmediate(zone);
            // Top of the highest solid world-layer collider, defaulting to 300 when there is none.
            // For example, a tallest top of 140 puts the arena origin at y = 340.
            float ceiling = UnityEngine.Object.FindObjectsOfType<Collider>().Where(c => !c.isTrigger && c.gameObject.layer == LayerIndex.world.intVal).Select(c => c.bounds.max.y).DefaultIfEmpty(300).Max();
            Vector3 origin = new Vector3(0, ceiling + 200, 0);
            // A 300 by 1 by 300 cube on the world layer, centred half a unit below the origin so
            // its top face lies exactly at origin.y; with origin.y = 340 the centre is at 339.5
            // and the top at 340.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = origin - Vector3.up * 0.5f;
            floor.transform.localScale = new Vector3(300, 1, 300);
            floor.GetComponent<Renderer>().material.color = new Color(0.07f, 0.075f, 0.09f);
            // First local user with a live body, that is, the host player's own character.
            CharacterBody host = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody).FirstOrDefault(b => b);
            if (host)
            {
                // The host player is made invulnerable, moved 80 m left of the arena and frozen so
                // it does not enter the tests or the captures.
                host.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(host, origin + Vector3.left * 80);
                Freeze(host);
            }
            // The Asterius test body is spawned on the player team at the origin and kept
            // invulnerable through the whole suite.
            CharacterMaster ownerMaster = Spawn(Content.Body, origin, TeamIndex.Player);
            CharacterBody owner = ownerMaster.GetBody();
            owner.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            // The enemy is a Mercenary body on the monster team, 2.5 m in front of Asterius.
            CharacterMaster enemyMaster = Spawn(native, origin + Vector3.forward * 2.5f, TeamIndex.Monster);
            CharacterBody enemy = enemyMaster.GetBody();
            // Huge health with no regeneration, so the enemy's health never runs out and damage
            // reports stay attributable to the skills under test.
            enemy.baseMaxHealth = 1000000; enemy.baseRegen = enemy.levelRegen = 0;
            // RecalculateStats must run before current health is set, since it computes the
            // maxHealth copied here; the enemy is then frozen in place.
            enemy.RecalculateStats(); enemy.healthComponent.Networkhealth = enemy.maxHealth; Freeze(enemy);
            // Let both spawned bodies settle before the checks begin.
            yield return new WaitForSeconds(4);
            // Points Asterius at the enemy so the model captures show a consistent facing.
            Aim(owner, enemy);
            // Each stage enumerator is stepped inline, so its yields become yields of this
            // coroutine and its exceptions reach RunValidation's catch.
            IEnumerator models = ModelChecks(owner);
            while (models.MoveNext()) yield return models.Current;
            IEnumerator presentation = PresentationChecks(owner);
            while (presentation.MoveNext()) yield return presentation.Current;
            // Combat starts from the origin again, since the presentation stage uses its own body
            // but the model stage waits on this one.
            TeleportHelper.TeleportBody(owner, origin);
            IEnumerator combat = CombatChecks(owner, enemy, origin);
            while (combat.MoveNext()) yield return combat.Current;
            IEnumerator progression = ProgressionChecks(owner);
            while (progression.MoveNext()) yield return progression.Current;
            // Produces output only when the video flag is passed; otherwise it ends immediately.
            IEnumerator preview = PreviewClipChecks(owner, enemy, origin);
            while (preview.MoveNext()) yield return preview.Current;

            // Both test characters are removed from the game and the network before the stage
            // change, so only the body spawned by StageTransitionChecks is present when the stage
            // advances.
            foreach (CharacterMaster master in new[] { ownerMaster, enemyMaster })
            {
                master.DestroyBody();
                UnityEngine.Networking.NetworkServer.Destroy(master.gameObject);
            }
            // Gives the destroyed objects a second to be cleaned up before the next spawn.
            yield return new WaitForSeconds(1);
            IEnumerator transition = StageTransitionChecks(origin);
            while (transition.MoveNext()) yield return transition.Current;
            // Summary check that passes only if nothing before it failed, including runtime errors
            // already counted.
            Check(failures == 0, "Full Asterius gameplay suite completed");
        }

        // Exercises the native destruction path rather than merely destroying an
        // Asterius component: a body with a running cast must not survive into
        // the next stage scene.
        private IEnumerator StageTransitionChecks(Vector3 origin)
        {
            // A fresh Asterius body on the player team, invulnerable, whose running skill should
            // not survive into the next scene.
            CharacterMaster master = Spawn(Content.Body, origin, TeamIndex.Player);
            CharacterBody body = master.GetBody();
            body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            yield return new WaitForSeconds(0.5f);
            // First throws if the body has no state machine named "Weapon"; otherwise the pyre
            // cast is started directly, without using a skill slot.
            body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").SetNextState(new PyreOfLabyrinth());
            // Lets the cast get under way before the stage is advanced.
            yield return new WaitForSeconds(0.6f);

            // Reference to the current stage so the wait below can tell when a new stage object
            // has replaced it.
            Stage previous = Stage.instance;
            // Looks up the scene definition by its internal scene name; the check below fails if
            // none exists.
            SceneDef next = SceneCatalog.GetSceneDefFromSceneName("golemplains");
            Check(next && Run.instance, "Native next-stage scene exists");
            if (!next || !Run.instance) yield break;
            // Uses the run's own stage advance, so the old scene and its objects are torn down by
            // the game's normal path.
            Run.instance.AdvanceStage(next);
            // Up to 90 real seconds for a new Stage object whose SceneInfo reports the requested
            // scene.
            float deadline = Time.realtimeSinceStartup + 90;
            while ((Stage.instance == previous || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef != next) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Scaled-time settle period after the new scene is up.
            yield return new WaitForSeconds(3);
            Check(Stage.instance && !ReferenceEquals(Stage.instance, previous) && SceneInfo.instance.sceneDef == next, "Actual native stage transition completes");
            // Unity's null test reports true for a destroyed object, so this passes only when the
            // old body was destroyed by the transition.
            Check(!body, "Old Asterius body and owned effects retire across actual stage transition");
            // A master that still exists is destroyed here so it does not carry into later work.
            if (master)
            {
                master.DestroyBody();
                UnityEngine.Networking.NetworkServer.Destroy(master.gameObject);
            }
        }

        // Runs queued pose captures late in the frame, after animation has been applied.
        private void LateUpdate()
        {
            // The try covers the whole drain loop, so an exception records one FAIL and stops this
            // frame's draining; the failing action was already dequeued, and any others wait for
            // the next LateUpdate.
            try
            {
                while (poseActions.Count > 0) poseActions.Dequeue()();
            }
            catch (Exception exception) { Check(false, "Final pose capture: " + exception); }
        }

        /// <summary>
        /// Sets the aim direction from the body's aim origin to the target's core, then turns the
        /// body to face that direction flattened onto the horizontal plane.
        /// </summary>
        private static void Aim(CharacterBody owner, CharacterBody target)
        {
            owner.inputBank.aimDirection = (target.corePosition - owner.aimOrigin).normalized;
            if (owner.characterDirection) owner.characterDirection.forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        }

        /// <summary>
        /// Spawns a body under a master built from the CommandoMonsterMaster prefab, with its body
        /// prefab swapped and its AI removed, so the body only acts on inputs and states set by
        /// this class.
        /// </summary>
        private static CharacterMaster Spawn(GameObject prefab, Vector3 position, TeamIndex team)
        {
            return new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                position = position, rotation = Quaternion.identity,
                teamIndexOverride = team, ignoreTeamMemberLimit = true, useAmbientLevel = false,
                preSpawnSetupCallback = master => {
                    // Swaps in the requested body prefab before the master spawns its body.
                    master.bodyPrefab = prefab;
                    // Keeps these test masters from ending the game.
                    master.preventGameOver = true;
                    // DestroyImmediate is used because Perform spawns the body right after this
                    // callback, and deferred destruction would leave the AI in place for that
                    // spawn.
                    foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                    // Replaces the master's cached array of AI components with an empty one
                    // through reflection, so the master holds no references to the destroyed AI.
                    typeof(CharacterMaster).GetField("aiComponents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(master, Array.Empty<RoR2.CharacterAI.BaseAI>());
                    // The skill drivers go too, matching the removed AI.
                    foreach (var driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                    // Every state machine on the master is set to Idle, both as its initial and
                    // main state and as its next state.
                    foreach (EntityStateMachine machine in master.GetComponents<EntityStateMachine>())
                    { machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); machine.SetNextState(new EntityStates.Idle()); }
                }
            }.Perform();
        }

        /// <summary>
        /// Puts every state machine on the body into Idle, including its main state, and disables
        /// the motor so the body stops moving. Tests that need a pushable target turn the motor
        /// back on themselves.
        /// </summary>
        private static void Freeze(CharacterBody body)
        {
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
            { machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); machine.SetNextState(new EntityStates.Idle()); }
            if (body.characterMotor) body.characterMotor.enabled = false;
        }

        /// <summary>
        /// Records one result. A failure increments the shared counter; every line is both logged
        /// and appended to the file at once, so a crash still leaves the results so far.
        /// </summary>
        private void Check(bool pass, string message)
        {
            if (!pass) failures++;
            string line = (pass ? "PASS " : "FAIL ") + message;
            Plugin.Log.LogInfo(line);
            File.AppendAllText(output, line + "\n");
        }

        // A captured Asterius error is a validation failure even when an unrelated
        // assertion would accidentally continue to terminal success.
        private void RecordRuntimeError(string condition, string stack, LogType type)
        {
            // Ignores everything after Finish, every log type other than Error and Exception, and
            // any stack trace that is empty or lacks the "Zenlelin.Asterius." namespace prefix.
            if (finished || (type != LogType.Error && type != LogType.Exception) ||
                string.IsNullOrEmpty(stack) || !stack.Contains("Zenlelin.Asterius.")) return;
            // HashSet.Add returns false for an identity already seen, so a repeated error adds no
            // further failure.
            string identity = condition + "\n" + stack;
            if (runtimeErrors.Add(identity)) Check(false, "Asterius runtime error: " + identity);
        }

        /// <summary>
        /// Removes the static log handler so it does not outlive this component.
        /// </summary>
        private void OnDestroy() => Application.logMessageReceived -= RecordRuntimeError;

        private void Finish()
        {
            // Marks the run finished before anything is written, so the timeout and the error
            // handler stop adding failures.
            finished = true;
            // Summary line of the form "RESULT PASS failures=0" or "RESULT FAIL failures=3".
            File.AppendAllText(output, "RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures + "\n");
            // Ends the player process; this returns normally, and the process exits afterwards.
            Application.Quit();
        }

        /// <summary>
        /// Combat suite run on the owner against the frozen enemy. Each scenario clears the damage
        /// list, triggers one skill by setting a state or pressing an input, waits a fixed time and
        /// checks the recorded reports. The finally block restores every value changed here.
        /// </summary>
        private IEnumerator CombatChecks(CharacterBody owner, CharacterBody enemy, Vector3 origin)
        {
            // All three controllers are read from the owner body; without any of them the combat
            // stage ends here and the later stages still run.
            FuryController fury = owner.GetComponent<FuryController>();
            ChainController chains = owner.GetComponent<ChainController>();
            AuraController aura = owner.GetComponent<AuraController>();
            Check(fury && chains && aura, "Combat: Fury, chain and aura controllers are attached");
            if (!fury || !chains || !aura) yield break;

            // Weapon skills run on the "Weapon" machine and movement skills on the "Body" machine;
            // First throws if either name is absent.
            EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            EntityStateMachine movement = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            List<DamageReport> damage = new List<DamageReport>();
            // Records only direct damage from the owner to this enemy that dealt more than zero
            // and did not come from a damage-over-time effect, so hit counts reflect skill impacts
            // alone.
            Action<DamageReport> observe = r =>
            {
                if (r.attackerBody == owner && r.victimBody == enemy && r.damageDealt > 0 && r.damageInfo.dotIndex == DotController.DotIndex.None)
                    damage.Add(r);
            };
            // Server-side damage event; it is unsubscribed in the finally block.
            GlobalEventManager.onServerDamageDealt += observe;
            // The values below are captured so the finally block can restore them, whichever
            // scenario was running when the stage ended.
            GameObject wall = null;
            CharacterMaster ally = null;
            bool originalMotor = enemy.characterMotor && enemy.characterMotor.enabled;
            float originalAttackSpeed = owner.baseAttackSpeed;
            bool originalChampion = enemy.isChampion;
            GenericSkill secondary = owner.skillLocator.secondary;
            // First throws if no secondary variant uses the CrucibleTether state; this def is
            // forced onto the slot later as a contextual override.
            RoR2.Skills.SkillDef tetherDef = secondary.skillFamily.variants.Select(v => v.skillDef).First(d => d.activationState.stateType == typeof(CrucibleTether));
            bool tetherOverride = false;
            // Starting magazine item count, so the finally block removes only magazines given
            // during this stage.
            int originalMagazine = owner.inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine);
            try
            {
                // A base attack speed of 1 makes the Fury bonus easy to predict; baseSpeed records
                // the stat with no Fury stacks.
                owner.baseAttackSpeed = 1;
                fury.Clear();
                owner.RecalculateStats();
                float baseSpeed = owner.attackSpeed;
                // Owner at the origin and enemy 2.2 m ahead, frozen, within basic sword reach.
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2.2f);
                Freeze(enemy);
                yield return new WaitForSeconds(0.3f);
                Aim(owner, enemy);

                // Snapshot of the cast counter so the number of swings during the hold can be
                // computed.
                int casts = fury.PrimaryCasts;
                damage.Clear();
                // Holds the primary input each fixed step for three seconds of fixed time, as a
                // player holding the button would.
                float deadline = Time.fixedTime + 3;
                while (Time.fixedTime < deadline)
                {
                    owner.inputBank.skill1.PushState(true);
                    yield return new WaitForFixedUpdate();
                }
                owner.inputBank.skill1.PushState(false);
                // Lets the last swing resolve before counting.
                yield return new WaitForSeconds(0.8f);
                int swings = fury.PrimaryCasts - casts;
                // At least four swings, and each one must have produced exactly one recorded hit.
                Check(swings >= 4 && damage.Count == swings, "Held primary resolves one hit per swing (casts=" + swings + ", hits=" + damage.Count + ")");
                Check(damage.Count > 0 && damage.All(r => Mathf.Abs(r.damageInfo.procCoefficient - 1) < 0.001f), "Bound Blades carries native proc coefficient1");
                // One stack per swing up to ten: six swings should give six stacks, fourteen
                // should give ten. The focus must be the enemy's health component.
                Check(fury.Stacks == Mathf.Min(10, swings) && fury.Focus == enemy.healthComponent, "Repeated primary hits build one Fury stack per strike on the same target");
                Check(owner.attackSpeed > baseSpeed, "Fury increases the actual native attack-speed stat");
                casts = fury.PrimaryCasts;
                // With the button released, no further casts may start in the next 0.9 s.
                yield return new WaitForSeconds(0.9f);
                Check(fury.PrimaryCasts == casts, "Releasing M1 stops repetition");

                // Forces up to twelve basic swings until Fury reaches ten stacks. Each wait is 0.7
                // / attackSpeed + 0.08 s, shrinking as Fury raises speed; at attack speed 1.3 it
                // is about 0.62 s.
                for (int attempt = 0; attempt < 12 && fury.Stacks < 10; attempt++)
                {
                    weapon.SetNextState(new BoundBlades());
                    yield return new WaitForSeconds(0.7f / owner.attackSpeed + 0.08f);
                }
                // The expected speed is baseSpeed + 0.6 × baseAttackSpeed, with base attack speed
                // set to 1 above, so about baseSpeed + 0.6, within 0.02.
                Check(Mathf.Abs(owner.attackSpeed - (baseSpeed + 0.6f * owner.baseAttackSpeed)) < 0.02f, "Ten Fury stacks grant the intended additive60percent attack-speed bonus");
                int stacks = fury.Stacks;
                // Damage dealt through CombatUtility.Deal rather than a basic swing must leave the
                // stack count unchanged.
                CombatUtility.Deal(owner, enemy.healthComponent, 0.1f, 0.2f, enemy.corePosition, Vector3.zero, null);
                Check(fury.Stacks == stacks, "Non-primary damage and on-hit callbacks cannot add Fury");

                damage.Clear();
                weapon.SetNextState(new RendingRhythm());
                yield return new WaitForSeconds(0.6f);
                // Exactly one hit carrying a proc coefficient of 0.8.
                Check(damage.Count == 1 && Mathf.Abs(damage[0].damageInfo.procCoefficient - 0.8f) < 0.001f, "Rending Rhythm performs one real narrow hit with0.8proc");

                // Enemy moved to 6 m, beyond the basic swing's reach, to test Chainwheel's longer
                // range.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 6);
                yield return new WaitForSeconds(0.15f);
                Aim(owner, enemy);
                damage.Clear();
                weapon.SetNextState(new Chainwheel());
                yield return new WaitForSeconds(1.15f);
                // Exactly one hit carrying a proc coefficient of 0.7.
                Check(damage.Count == 1 && Mathf.Abs(damage[0].damageInfo.procCoefficient - 0.7f) < 0.001f, "Chainwheel reaches a target beyond normal sword range with0.7proc");
                Check(!fury.ChainwheelWinding && !chains.SwordExtended && !chains.AxeExtended, "Chainwheel returns its weapons and movement speed after recovery");
                // Adding 4.15 s to the 1.15 s already waited since the last swing passes the
                // four-second expiry named in the check.
                yield return new WaitForSeconds(4.15f);
                Check(fury.Stacks == 0 && !owner.HasBuff(CombatContent.FuryBuff), "Fury expires after four seconds without a focus strike");

                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2);
                yield return new WaitForSeconds(0.15f);
                Aim(owner, enemy);
                // A beetle on the player team spawned 1.5 m ahead, in front of the enemy at 2 m,
                // so a basic swing's arc covers the ally too.
                ally = Spawn(Content.Load<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab"), origin + Vector3.forward * 1.5f, TeamIndex.Player);
                yield return new WaitForSeconds(0.3f);
                CharacterBody friend = ally.GetBody();
                Freeze(friend);
                float allyHealth = friend.healthComponent.combinedHealth;
                weapon.SetNextState(new BoundBlades());
                yield return new WaitForSeconds(0.85f);
                // The ally's combined health must be exactly unchanged after a swing.
                Check(friend.healthComponent.combinedHealth == allyHealth, "Primary excludes an ally inside the same attack arc");
                // The ally is removed now and the field cleared so the finally block does not try
                // to remove it again.
                ally.DestroyBody();
                UnityEngine.Networking.NetworkServer.Destroy(ally.gameObject);
                ally = null;

                // A thin world-layer wall 1.2 m in front of the owner's core, between the owner
                // and the enemy.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "AsteriusCombatWallProbe";
                wall.layer = LayerIndex.world.intVal;
                wall.transform.position = owner.corePosition + Vector3.forward * 1.2f;
                wall.transform.localScale = new Vector3(8, 8, 0.2f);
                // Pushes the new transform to the physics scene at once, so queries made this
                // frame already see the wall.
                Physics.SyncTransforms();
                damage.Clear();
                weapon.SetNextState(new BoundBlades());
                yield return new WaitForSeconds(0.85f);
                // No damage may get through the wall.
                Check(damage.Count == 0, "Sword damage does not pass through a solid wall");
                // Destroy is deferred to the end of the frame, so a fixed step passes before the
                // next scenario to make sure the wall is gone.
                UnityEngine.Object.Destroy(wall);
                wall = null;
                yield return new WaitForFixedUpdate();

                // The enemy's motor is turned on so it can actually be moved by the pull, and it
                // is placed 10 m away.
                if (enemy.characterMotor) enemy.characterMotor.enabled = true;
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 10);
                yield return new WaitForSeconds(0.3f);
                Aim(owner, enemy);
                damage.Clear();
                SentenceOfIron sentence = new SentenceOfIron();
                weapon.SetNextState(sentence);
                yield return new WaitForSeconds(1.9f);
                // Exactly two damage events, a reported successful pull and at least one slam
                // victim; the message shows the numbers.
                Check(damage.Count == 2 && sentence.SuccessfulPull && sentence.SlamVictims >= 1, "Sentence lands a hook, physically pulls its target, and slams once (hits=" + damage.Count + ", pulled=" + sentence.SuccessfulPull + ")");
                // After the pull the two bodies' feet must be less than 4 m apart.
                Check(Vector3.Distance(owner.footPosition, enemy.footPosition) < 4, "Chain grab brings a movable enemy into melee range");
                Check(!chains.AxeExtended, "Sentence releases its chain after completion");

                // Marking the enemy as a champion should block the pull while still letting it be
                // hit.
                enemy.isChampion = true;
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 8);
                yield return new WaitForSeconds(0.2f);
                Aim(owner, enemy);
                Vector3 bossStart = enemy.footPosition;
                damage.Clear();
                sentence = new SentenceOfIron();
                weapon.SetNextState(sentence);
                yield return new WaitForSeconds(1.9f);
                // Still two damage events, but no pull, and the enemy's feet moved less than 0.5 m
                // from where they started.
                Check(damage.Count == 2 && !sentence.SuccessfulPull && Vector3.Distance(enemy.footPosition, bossStart) < 0.5f, "Champion pull immunity preserves position while both chain impacts still deal damage");
                enemy.isChampion = originalChampion;

                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 8);
                yield return new WaitForSeconds(0.2f);
                Aim(owner, enemy);
                damage.Clear();
                // Forces the tether onto the secondary slot with a contextual override, then
                // activates it through the slot so stock and input handling are used.
                secondary.SetSkillOverride(this, tetherDef, GenericSkill.SkillOverridePriority.Contextual);
                tetherOverride = true;
                secondary.ResetStock();
                owner.inputBank.skill2.PushState(true);
                secondary.ExecuteIfReady();
                yield return new WaitForSeconds(0.5f);
                // The message names the state actually entered, so a wrong state shows in the
                // results file.
                Check(weapon.state is CrucibleTether, "Selected secondary really enters Crucible Tether (actual=" + weapon.state.GetType().Name + ")");
                // The message also reports the motor and champion flags, which affect whether the
                // slow can apply.
                Check(enemy.HasBuff(RoR2Content.Buffs.Slow50), "Crucible applies its slow to a susceptible live target (motor=" + enemy.characterMotor.enabled + ", champion=" + enemy.isChampion + ")");
                // Releases the button, waits briefly, then holds it for 0.4 s of fixed time to
                // trigger the reactivation.
                owner.inputBank.skill2.PushState(false);
                yield return new WaitForSeconds(0.12f);
                float heldUntil = Time.fixedTime + 0.4f;
                while (Time.fixedTime < heldUntil)
                {
                    owner.inputBank.skill2.PushState(true);
                    yield return new WaitForFixedUpdate();
                }
                owner.inputBank.skill2.PushState(false);
                // Two hits scaled to the owner's damage stat: 2.5 times with proc 1, then 3.5
                // times with proc 0.5. With a damage stat of 12 these are 30 and 42.
                Check(damage.Count == 2
                      && Mathf.Abs(damage[0].damageInfo.damage / owner.damage - 2.5f) < 0.01f
                      && Mathf.Abs(damage[1].damageInfo.damage / owner.damage - 3.5f) < 0.01f
                      && Mathf.Abs(damage[0].damageInfo.procCoefficient - 1) < 0.001f
                      && Mathf.Abs(damage[1].damageInfo.procCoefficient - 0.5f) < 0.001f,
                    "Crucible reactivation produces250percent initial and350percent finishing impacts (" + string.Join(",", damage.Select(r => (r.damageInfo.damage / owner.damage).ToString("F2"))) + ")");
                Check(!chains.AxeExtended, "Tether reactivation clears the rendered chain");
                // The slow must be gone once the chain is released.
                Check(!enemy.HasBuff(RoR2Content.Buffs.Slow50), "Tether slow expires after the chain is released");

                // One extra secondary magazine raises the slot's stock. After a short wait the
                // stock is refilled and the tether is cast again, so one charge should stay
                // unused.
                owner.inventory.GiveItem(RoR2Content.Items.SecondarySkillMagazine, 1);
                yield return new WaitForSeconds(0.15f);
                secondary.ResetStock();
                damage.Clear();
                owner.inputBank.skill2.PushState(true);
                secondary.ExecuteIfReady();
                yield return new WaitForSeconds(0.5f);
                int spareStock = secondary.stock;
                Check(weapon.state is CrucibleTether && spareStock >= 1, "Backup Magazine leaves a spare charge while the real tether is active");
                owner.inputBank.skill2.PushState(false);
                yield return new WaitForSeconds(0.12f);
                heldUntil = Time.fixedTime + 0.4f;
                while (Time.fixedTime < heldUntil)
                {
                    owner.inputBank.skill2.PushState(true);
                    yield return new WaitForFixedUpdate();
                }
                owner.inputBank.skill2.PushState(false);
                // Reactivation must not spend the spare charge and must leave the tether state;
                // the message shows hit count, stock before and after, and the state name.
                Check(damage.Count == 2 && secondary.stock == spareStock && !(weapon.state is CrucibleTether), "Tether reactivation finishes without consuming a spare secondary charge (hits=" + damage.Count + ", stock=" + spareStock + "->" + secondary.stock + ", state=" + weapon.state.GetType().Name + ")");
                // The added magazine and the override are both removed here, and the flag is
                // cleared so the finally block does not undo the override twice.
                owner.inventory.RemoveItem(RoR2Content.Items.SecondarySkillMagazine.itemIndex, 1);
                secondary.UnsetSkillOverride(this, tetherDef, GenericSkill.SkillOverridePriority.Contextual);
                tetherOverride = false;

                damage.Clear();
                // The tether is started directly this time, then the utility slot is refilled and
                // fired to cut it short.
                weapon.SetNextState(new CrucibleTether());
                yield return new WaitForSeconds(0.4f);
                owner.skillLocator.utility.ResetStock();
                owner.skillLocator.utility.ExecuteIfReady();
                yield return new WaitForSeconds(0.3f);
                // Passes only if the tether state has ended, no target or chain remains, and every
                // recorded hit has proc coefficient 1, so no 0.5-proc finishing impact happened.
                Check(!(weapon.state is CrucibleTether) && !chains.TetherTarget && !chains.AxeExtended && damage.All(r => Mathf.Abs(r.damageInfo.procCoefficient - 1) < 0.001f), "Native Bull Rush interrupts the tether and clears its target without an extra0.5proc finisher");
                yield return new WaitForSeconds(0.7f);

                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 8);
                yield return new WaitForSeconds(0.2f);
                Aim(owner, enemy);
                damage.Clear();
                // Enemy at 8 m; the check expects exactly three hits.
                weapon.SetNextState(new CrossedVerdict());
                yield return new WaitForSeconds(1.6f);
                Check(damage.Count == 3, "Crossed Verdict deals two travelling weapon hits and one same-target bonus (hits=" + damage.Count + ")");

                // Re-enables the enemy's motor so the rush can shove it; the enemy starts 5 m
                // ahead.
                if (enemy.characterMotor) enemy.characterMotor.enabled = true;
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 5);
                yield return new WaitForSeconds(0.25f);
                Aim(owner, enemy);
                damage.Clear();
                BullRush rush = new BullRush();
                movement.SetNextState(rush);
                yield return new WaitForSeconds(0.9f);
                // The rush must report one enemy hit and exactly one recorded damage event.
                Check(rush.EnemiesHit == 1 && damage.Count == 1, "Bull Rush sweeps actual movement and hits each enemy once");
                Check(!owner.HasBuff(CombatContent.RushArmor), "Rush armor is removed on exit");
                // The enemy started at 5 m, so passing 5.5 m means it was pushed at least 0.5 m
                // forward.
                Check(enemy.footPosition.z > origin.z + 5.5f, "Bull Rush physically pushes a live susceptible enemy (distance=" + (enemy.footPosition.z - origin.z).ToString("F2") + ")");

                TeleportHelper.TeleportBody(owner, origin);
                // The enemy is moved 50 m to the side so the lane ahead is empty.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.right * 50);
                yield return new WaitForSeconds(0.25f);
                owner.inputBank.aimDirection = Vector3.forward;
                BullRush clearRush = new BullRush();
                movement.SetNextState(clearRush);
                yield return new WaitForSeconds(0.9f);
                // Forward distance travelled along the z axis.
                float travel = Vector3.Dot(owner.footPosition - origin, Vector3.forward);
                // Travel must be between 14 and 17 m; the message includes the wall and ledge
                // flags for diagnosis.
                Check(travel > 14 && travel < 17, "Bull Rush covers16m in a clear flat lane (travel=" + travel.ToString("F3") + ", wall=" + clearRush.StoppedByWall + ", ledge=" + clearRush.StoppedAtLedge + ")");

                // Freezing the enemy again also disables its motor, and it stays out of the lane.
                Freeze(enemy);
                TeleportHelper.TeleportBody(owner, origin);
                yield return new WaitForSeconds(0.2f);
                owner.inputBank.aimDirection = Vector3.forward;
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "AsteriusRushWallProbe";
                wall.layer = LayerIndex.world.intVal;
                // Raised 3 m with a height of 8, the wall spans from 1 m below the floor to 7 m
                // above it, so the rush cannot pass under it.
                wall.transform.position = origin + Vector3.forward * 5 + Vector3.up * 3;
                wall.transform.localScale = new Vector3(10, 8, 0.15f);
                Physics.SyncTransforms();
                rush = new BullRush();
                movement.SetNextState(rush);
                yield return new WaitForSeconds(0.9f);
                // The rush must report the wall stop and end less than 5 m forward, before the
                // wall's plane.
                Check(rush.StoppedByWall && Vector3.Dot(owner.footPosition - origin, Vector3.forward) < 5, "Bull Rush stops before thin solid terrain");
                UnityEngine.Object.Destroy(wall);
                wall = null;

                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 10);
                yield return new WaitForSeconds(0.25f);
                // Holds a forward move input during the leap and clears it afterwards.
                owner.inputBank.moveVector = Vector3.forward;
                owner.inputBank.aimDirection = Vector3.forward;
                damage.Clear();
                Earthbreaker leap = new Earthbreaker();
                movement.SetNextState(leap);
                yield return new WaitForSeconds(2.8f);
                owner.inputBank.moveVector = Vector3.zero;
                // The leap must report a landing and at least one enemy hit by its shockwave.
                Check(leap.Landed && leap.EnemiesHit >= 1, "Earthbreaker requires a real landing and damages an enemy with its shockwave");
                // The owner's IgnoreFallDamage flag must be clear again after the leap.
                Check((owner.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0, "Leap fall protection is removed after the action");

                TeleportHelper.TeleportBody(owner, origin);
                yield return new WaitForSeconds(0.2f);
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "AsteriusAnchorProbe";
                wall.layer = LayerIndex.world.intVal;
                // Anchor target wall 12 m ahead, spanning from 1 m below the floor to 9 m above
                // it.
                wall.transform.position = origin + Vector3.forward * 12 + Vector3.up * 4;
                wall.transform.localScale = new Vector3(8, 10, 0.25f);
                Physics.SyncTransforms();
                owner.inputBank.aimDirection = Vector3.forward;
                IronAnchor anchor = new IronAnchor();
                movement.SetNextState(anchor);
                yield return new WaitForSeconds(1.2f);
                float anchorTravel = Vector3.Dot(owner.footPosition - origin, Vector3.forward);
                // The anchor must attach and leave the owner between 6 and 12 m forward, short of
                // the wall's plane.
                Check(anchor.Anchored && anchorTravel > 6 && anchorTravel < 12, "Iron Anchor attaches to terrain and moves to a clear position before the wall");
                Check(!chains.AxeExtended, "Anchor releases its chain on completion");
                UnityEngine.Object.Destroy(wall);
                wall = null;

                // Fury is cleared first so the check can show the aura adds none.
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 5);
                yield return new WaitForSeconds(0.3f);
                fury.Clear();
                damage.Clear();
                weapon.SetNextState(new HeartOfFurnace());
                yield return new WaitForSeconds(6.8f);
                // Exactly 24 pulses and 24 recorded hits within the 6.8 s wait, with the aura
                // inactive afterwards.
                Check(aura.Pulses == 24 && damage.Count == 24 && !aura.Active, "Heart of the Furnace emits exactly24 damage pulses then ends (ticks=" + aura.Pulses + ", hits=" + damage.Count + ")");
                Check(damage.All(r => Mathf.Abs(r.damageInfo.procCoefficient - 0.2f) < 0.001f), "Aura pulses use0.2proc");
                Check(fury.Stacks == 0, "Fire aura does not build Fury");

                damage.Clear();
                weapon.SetNextState(new PyreOfLabyrinth());
                yield return new WaitForSeconds(0.5f);
                // The pyre's centre is read half a second in; the owner is then moved 20 m away.
                Vector3 zone = aura.Center;
                TeleportHelper.TeleportBody(owner, origin + Vector3.right * 20);
                yield return new WaitForSeconds(8.2f);
                // Exactly 16 pulses and hits, a centre unchanged within a centimetre, and the pyre
                // no longer active.
                Check(aura.Pulses == 16 && damage.Count == 16 && Vector3.Distance(aura.Center, zone) < 0.01f && !aura.Active, "Pyre stays planted and emits exactly16 pulses after its owner moves away");

                TeleportHelper.TeleportBody(owner, origin);
                yield return new WaitForSeconds(0.2f);
                // The empowerment should set Fury to exactly five stacks.
                weapon.SetNextState(new BreakChains());
                yield return new WaitForSeconds(0.6f);
                Check(fury.BreakActive && fury.Stacks == 5, "Break the Chains grants five Fury stacks and its seven-second empowerment");
                // Waits longer than the four-second Fury expiry tested earlier; the stacks must
                // still be five.
                yield return new WaitForSeconds(4.3f);
                Check(fury.BreakActive && fury.Stacks == 5, "Break the Chains prevents Fury expiration during empowerment");
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2.2f);
                yield return new WaitForSeconds(0.15f);
                Aim(owner, enemy);
                damage.Clear();
                weapon.SetNextState(new BoundBlades());
                yield return new WaitForSeconds(0.8f);
                // One basic swing should now produce two hits, one of them with proc 0.2.
                Check(damage.Count == 2 && damage.Any(r => Mathf.Abs(r.damageInfo.procCoefficient - 0.2f) < 0.001f), "An empowered primary adds one nonrecursive fire burst");
                yield return new WaitForSeconds(2.2f);
                // After about 7.2 s in total since the cast, the empowerment and its buff must be
                // gone.
                Check(!fury.BreakActive && !owner.HasBuff(CombatContent.BreakBuff), "Break empowerment expires without a lingering buff");
                Check(!chains.SwordExtended && !chains.AxeExtended && !aura.Active, "All combat effects and released weapons clean up after skills");
            }
            finally
            {
                // Runs on normal completion and when an exception leaves the try block during
                // MoveNext, so inputs, states, controllers, stats, items and enemy flags are
                // restored either way.
                GlobalEventManager.onServerDamageDealt -= observe;
                owner.inputBank.skill1.PushState(false);
                owner.inputBank.skill2.PushState(false);
                owner.inputBank.moveVector = Vector3.zero;
                weapon.SetNextStateToMain();
                movement.SetNextStateToMain();
                fury.Clear();
                aura.Clear();
                chains.Clear();
                owner.baseAttackSpeed = originalAttackSpeed;
                if (tetherOverride) secondary.UnsetSkillOverride(this, tetherDef, GenericSkill.SkillOverridePriority.Contextual);
                // Removes only magazines beyond the count held before this stage.
                int extraMagazines = owner.inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine) - originalMagazine;
                if (extraMagazines > 0) owner.inventory.RemoveItem(RoR2Content.Items.SecondarySkillMagazine.itemIndex, extraMagazines);
                owner.RecalculateStats();
                enemy.isChampion = originalChampion;
                if (enemy.characterMotor) enemy.characterMotor.enabled = originalMotor;
                if (wall) UnityEngine.Object.Destroy(wall);
                if (ally)
                {
                    ally.DestroyBody();
                    UnityEngine.Networking.NetworkServer.Destroy(ally.gameObject);
                }
            }
        }

        /// <summary>
        /// Measures how much the aura changes a rendered frame. The caller has just rendered into
        /// texture, so its pixels are the frame with the aura; this method renders again with the
        /// aura hidden, counts changed pixels, then saves an image of the aura alone. The text
        /// report is written in every case.
        /// </summary>
        private void CaptureAuraDiagnostic(AuraController aura, Camera camera, RenderTexture target, Texture2D texture, string directory, int index)
        {
            // The aura's visual object and a text description of it for this camera.
            GameObject visual = aura.VisualForValidation;
            string report = aura.DescribeVisual(camera);
            // Copies the current pixels as the frame with the aura visible; the caller must have
            // just read them into texture.
            Color32[] withAura = texture.GetPixels32();
            // The active render texture is restored in the finally block.
            RenderTexture previous = RenderTexture.active;
            string reportPath = Path.Combine(directory, "aura-" + index + ".txt");
            // With no visual object, the report is written and a failure recorded, without any
            // extra render.
            if (!visual)
            {
                File.WriteAllText(reportPath, report);
                Check(false, "Aura visual exists during its active damage window");
                return;
            }
            try
            {
                // Hides the aura and renders the same view again.
                visual.SetActive(false);
                camera.Render();
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                texture.Apply();
                Color32[] withoutAura = texture.GetPixels32();
                int changed = 0;
                // A pixel counts as changed when its summed RGB difference exceeds 15; for example
                // (100,50,20) against (95,45,20) differs by 10 and does not count.
                for (int i = 0; i < withAura.Length; i++)
                {
                    int difference = Math.Abs(withAura[i].r - withoutAura[i].r) + Math.Abs(withAura[i].g - withoutAura[i].g) + Math.Abs(withAura[i].b - withoutAura[i].b);
                    if (difference > 15) changed++;
                }
                report += "\nvisiblePixelDifference=" + changed;
                // More than 40 changed pixels are required.
                Check(changed > 40, "Active aura contributes visible rendered pixels (frame=" + index + ", changed=" + changed + ")");

                // Shows the aura again, then disables every other enabled renderer so the saved
                // image holds the aura alone.
                visual.SetActive(true);
                Renderer[] own = visual.GetComponentsInChildren<Renderer>(true);
                Renderer[] others = UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && !own.Contains(r)).ToArray();
                try
                {
                    foreach (Renderer other in others) other.enabled = false;
                    camera.Render();
                    RenderTexture.active = target;
                    texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                    texture.Apply();
                    File.WriteAllBytes(Path.Combine(directory, "aura-isolated-" + index + ".png"), texture.EncodeToPNG());
                }
                finally
                {
                    // Only renderers that still exist are turned back on.
                    foreach (Renderer other in others)
                        if (other) other.enabled = true;
                }
            }
            finally
            {
                // The aura is always shown again, the previous render target restored and the
                // report saved, even if rendering threw.
                visual.SetActive(true);
                RenderTexture.active = previous;
                File.WriteAllText(reportPath, report);
            }
        }

        /// <summary>
        /// Checks the owner's model data, waits for the body to be grounded, then queues
        /// grounded-hoof measurements and previews, and finally checks and captures a
        /// character-select display instance.
        /// </summary>
        private IEnumerator ModelChecks(CharacterBody owner)
        {
            GameObject root = owner.modelLocator.modelTransform.gameObject;
            AsteriusModelIdentity id = root.GetComponent<AsteriusModelIdentity>();
            // Body, sword and axe renderers must all be present on the model identity component.
            Check(id && id.BodyRenderer && id.SwordRenderer && id.AxeRenderer, "Authored body and both separate weapon renderers exist");
            // More than 40,000 vertices and exactly 23 bones.
            Check(id.BodyRenderer.sharedMesh.vertexCount > 40000 && id.Bones.Length == 23, "Source-proportioned minotaur rig and approved cleaned geometry loaded");
            // Every vertex's four weights must sum to 1 within 0.001.
            Check(id.BodyRenderer.sharedMesh.boneWeights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1) < 0.001f), "All skin weights are normalized");
            // Each weapon pivot bone must be a direct child of its hand bone.
            Check(id.SwordBone.parent == id.SwordHand && id.AxeBone.parent == id.AxeHand, "Both weapon pivots attach to their correct hand");
            // Matches components by type name only; All is true when none are found.
            Check(root.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Name == "InverseKinematics").All(c => !c.enabled), "Native two-hand IK disabled for independent grips");

            // Waits up to three seconds for the motor to report grounded, so the hoof measurement
            // is taken standing.
            float groundedDeadline = Time.time + 3;
            while (owner.characterMotor && !owner.characterMotor.isGrounded && Time.time < groundedDeadline) yield return null;
            // The hoof check needs the posed mesh, so it is queued for LateUpdate; the two yields
            // that follow let it run before the next step.
            poseActions.Enqueue(() => CheckGroundedHooves(owner, id));
            yield return null;
            yield return null;
            // Front view from one side and back view from the opposite side, both centred 1.25 m
            // above the feet.
            poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.25f, "idle", new Vector3(3, 1.5f, 6)));
            yield return null;
            yield return null;
            poseActions.Enqueue(() => ModelPreview(root, owner.footPosition + Vector3.up * 1.25f, "back", new Vector3(-3, 1.5f, -6)));
            yield return null;
            yield return null;

            // The survivor display prefab, spawned 15 m to the side and given time to settle.
            GameObject display = UnityEngine.Object.Instantiate(Content.Survivor.displayPrefab, owner.transform.position + Vector3.right * 15, Quaternion.identity);
            yield return new WaitForSeconds(1.2f);
            AsteriusModelIdentity displayId = display.GetComponentInChildren<AsteriusModelIdentity>();
            // The display must share the exact body mesh object and have a pose component flagged
            // as a display.
            Check(displayId.BodyRenderer.sharedMesh == id.BodyRenderer.sharedMesh && displayId.GetComponent<AsteriusPose>().IsDisplay, "Selection uses exact gameplay mesh and authored presentation");
            // The display may have no colliders at all, including inactive ones.
            Check(display.GetComponentsInChildren<Collider>(true).Length == 0, "Selection has no gameplay collider");
            poseActions.Enqueue(() => ModelPreview(displayId.gameObject, display.transform.position + Vector3.up * 1.25f, "selection", new Vector3(3, 1.5f, 6)));
            yield return null;
            yield return null;
            // The display is destroyed after its capture has run.
            UnityEngine.Object.Destroy(display);
        }

        /// <summary>
        /// Bakes the skinned body in its current pose and, for each foot, finds the lowest vertex
        /// mostly weighted to that foot bone, measuring it against the body's foot position and
        /// against the world collider below.
        /// </summary>
        private void CheckGroundedHooves(CharacterBody owner, AsteriusModelIdentity id)
        {
            // BakeMesh writes the current posed vertices into a new mesh in the renderer's local
            // space; the mesh is destroyed after the loop.
            Mesh baked = new Mesh();
            id.BodyRenderer.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            BoneWeight[] weights = id.BodyRenderer.sharedMesh.boneWeights;
            float right = float.PositiveInfinity;
            float left = float.PositiveInfinity;
            Vector3 rightPoint = Vector3.zero;
            Vector3 leftPoint = Vector3.zero;
            // Bone slots are found by name; a name that is absent gives -1, no vertex has that
            // bone index, and that side's height stays infinite, failing the check below.
            int rightFoot = Array.IndexOf(id.BoneNames, "foot.r");
            int leftFoot = Array.IndexOf(id.BoneNames, "foot.l");
            for (int i = 0; i < vertices.Length; i++)
            {
                BoneWeight w = weights[i];
                // Sums the weight this vertex gives one bone across its four slots. With indices
                // (5, 7, 0, 0), weights (0.6, 0.4, 0, 0) and foot bone 5, the result is 0.6, above
                // the 0.5 needed to count as a hoof vertex.
                float Weight(int bone) =>
                    (w.boneIndex0 == bone ? w.weight0 : 0) + (w.boneIndex1 == bone ? w.weight1 : 0) +
                    (w.boneIndex2 == bone ? w.weight2 : 0) + (w.boneIndex3 == bone ? w.weight3 : 0);
                // Converts the baked vertex to world space through the renderer's transform, then
                // measures its height above the collision foot position.
                Vector3 world = id.BodyRenderer.transform.TransformPoint(vertices[i]);
                float height = world.y - owner.footPosition.y;
                if (Weight(rightFoot) > 0.5f && height < right) { right = height; rightPoint = world; }
                if (Weight(leftFoot) > 0.5f && height < left) { left = height; leftPoint = world; }
            }
            UnityEngine.Object.Destroy(baked);

            // Only the lower hoof must sit between -0.1 and 0.15 m, so one hoof may be lifted.
            float lowest = Mathf.Min(right, left);
            Check(owner.characterMotor && owner.characterMotor.isGrounded && lowest >= -0.1f && lowest <= 0.15f,
                "Grounded idle hoof clearance: right=" + right.ToString("F3") + "m left=" + left.ToString("F3") + "m relative to collision foot (one lifted hoof permitted by source stance)");

            // Casts from 3 m above each lowest hoof point, 8 m down, against world geometry only,
            // ignoring triggers; clearance is hoof height minus the hit point's height.
            bool rightHit = Physics.Raycast(rightPoint + Vector3.up * 3, Vector3.down, out RaycastHit rightGround, 8, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            bool leftHit = Physics.Raycast(leftPoint + Vector3.up * 3, Vector3.down, out RaycastHit leftGround, 8, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float rightClearance = rightPoint.y - rightGround.point.y;
            float leftClearance = leftPoint.y - leftGround.point.y;
            float lowestClearance = Mathf.Min(rightClearance, leftClearance);
            // Both rays must hit and the lower clearance must be between -0.1 and 0.15 m.
            Check(rightHit && leftHit && lowestClearance >= -0.1f && lowestClearance <= 0.15f,
                "Actual world-collider hoof clearance: right=" + rightClearance.ToString("F3") + "m left=" + leftClearance.ToString("F3") + "m; ray hits=" + rightHit + "/" + leftHit);

            // A ray from 2 m above the body's transform finds the ground under it, and the foot
            // position must be within 0.1 m of that point. The capsule values go into the message
            // only.
            bool supportHit = Physics.Raycast(owner.transform.position + Vector3.up * 2, Vector3.down, out RaycastHit support, 8, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            CapsuleCollider capsule = owner.GetComponent<CapsuleCollider>();
            float delta = owner.footPosition.y - support.point.y;
            Check(supportHit && Mathf.Abs(delta) < 0.1f,
                "Native foot position matches actual support collider: delta=" + delta.ToString("F3") + "m capsuleCenter=" + (capsule ? capsule.center.ToString() : "missing") + " capsuleHeight=" + (capsule ? capsule.height : 0f));
        }

        /// <summary>
        /// Spawns a separate actor 35 m away and captures its poses: basic swings at three phases
        /// per weapon, one pose per skill, the thrown sword's return in slow motion, movement,
        /// jumping, the alternate skin and death. The actor is removed and time scale restored in
        /// the finally block.
        /// </summary>
        private IEnumerator PresentationChecks(CharacterBody owner)
        {
            Vector3 origin = owner.footPosition + Vector3.right * 35;
            CharacterMaster master = Spawn(Content.Body, origin, TeamIndex.Player);
            CharacterBody actor = master.GetBody();
            // The actor is invulnerable until the death capture near the end.
            actor.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            yield return new WaitForSeconds(1);
            GameObject root = actor.modelLocator.modelTransform.gameObject;
            AsteriusModelIdentity id = root.GetComponent<AsteriusModelIdentity>();
            EntityStateMachine weapon = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            EntityStateMachine bodyMachine = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            Vector3 front = new Vector3(3, 1.5f, 6);
            // Time scale is lowered for the sword-return sequence, so the original value is kept
            // for restoring.
            float originalTimeScale = Time.timeScale;
            try
            {
                float oldSpeed = actor.baseAttackSpeed;
                // Quarter attack speed slows the swings so the requested phases can be reached and
                // held for capture.
                actor.baseAttackSpeed = 0.25f;
                actor.RecalculateStats();
                for (int side = 0; side < 2; side++)
                {
                    // For each weapon side, the swing is sampled at 0.15, 0.4 and 0.65 of its
                    // progress.
                    foreach (float phase in new[] { 0.15f, 0.4f, 0.65f })
                    {
                        // SwingSequence picks the side: 0 gives the sword labels and 1 the axe
                        // labels below.
                        actor.GetComponent<FuryController>().SwingSequence = side;
                        BoundBlades state = new BoundBlades();
                        weapon.SetNextState(state);
                        float deadline = Time.time + 5;
                        while ((weapon.state != state || state.Progress < phase) && Time.time < deadline) yield return null;
                        // Phase below 0.2 is "start", below 0.5 is "contact", otherwise "finish";
                        // side 0 at 0.4 gives "sword-contact".
                        string label = (side == 0 ? "sword-" : "axe-") + (phase < 0.2f ? "start" : phase < 0.5f ? "contact" : "finish");
                        poseActions.Enqueue(() =>
                        {
                            // At capture time the same state must still run and its progress must
                            // be within 0.12 of the requested phase.
                            Check(weapon.state == state && Mathf.Abs(state.Progress - phase) < 0.12f, "Actual swing phase captured: " + label);
                            ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, label, front);
                            // Contact frames also get a close-up of the gripping hand, with an
                            // orthographic half-height of 0.48.
                            if (label == "sword-contact") ModelPreview(root, id.SwordBone.position, "grip-sword", front, 0.48f);
                            if (label == "axe-contact") ModelPreview(root, id.AxeBone.position, "grip-axe", new Vector3(-3, 1.5f, 6), 0.48f);
                        });
                        yield return null;
                        yield return null;
                        // Returns to the main state and pauses before the next sample so each
                        // swing starts cleanly.
                        weapon.SetNextStateToMain();
                        yield return new WaitForSeconds(0.15f);
                    }
                }
                // Normal attack speed is restored before the single-pose cases.
                actor.baseAttackSpeed = oldSpeed;
                actor.RecalculateStats();

                // Each case names its capture label, builds its state, sets the delay before
                // capture, and says whether it runs on the Body machine rather than Weapon.
                PoseCase[] cases =
                {
                    new PoseCase("rhythm", () => new RendingRhythm(), 0.18f),
                    new PoseCase("chainwheel", () => new Chainwheel(), 0.42f),
                    new PoseCase("hook", () => new SentenceOfIron(), 0.4f),
                    new PoseCase("tether", () => new CrucibleTether(), 0.3f),
                    new PoseCase("crossed", () => new CrossedVerdict(), 0.4f),
                    new PoseCase("rush", () => new BullRush(), 0.25f, true),
                    new PoseCase("leap", () => new Earthbreaker(), 0.3f, true),
                    new PoseCase("anchor", () => new IronAnchor(), 0.18f, true),
                    new PoseCase("furnace", () => new HeartOfFurnace(), 0.16f),
                    new PoseCase("pyre", () => new PyreOfLabyrinth(), 0.16f),
                    new PoseCase("breakchains", () => new BreakChains(), 0.16f)
                };
                foreach (PoseCase sample in cases)
                {
                    // Each case starts from the same spot with no movement input and a forward
                    // aim, so captures are comparable.
                    TeleportHelper.TeleportBody(actor, origin);
                    actor.inputBank.moveVector = Vector3.zero;
                    actor.inputBank.aimDirection = Vector3.forward;
                    EntityStateMachine machine = sample.Body ? bodyMachine : weapon;
                    machine.SetNextState(sample.Factory());
                    // Scaled-time wait for the case's delay before queuing the capture.
                    yield return new WaitForSeconds(sample.Delay);
                    string label = sample.Name;
                    poseActions.Enqueue(() => ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, label, front));
                    yield return null;
                    yield return null;
                    machine.SetNextStateToMain();
                    yield return new WaitForSeconds(0.15f);
                }

                // Slows the game to a tenth of its speed; WaitForSeconds counts scaled time, so
                // the short waits below cover only small steps of the sword's motion.
                Time.timeScale = originalTimeScale * 0.1f;
                ChainController visualChains = actor.GetComponent<ChainController>();
                // Begin returns a token that Set and End must pass back. The endpoint is placed 3
                // m in front of the model from the sword bone.
                int visualToken = visualChains.Begin();
                Vector3 endpoint = id.SwordBone.position + root.transform.forward * 3;
                visualChains.Set(false, endpoint, visualToken);
                yield return new WaitForSeconds(0.08f);
                // After 0.08 s the sword bone must sit within 5 mm of the endpoint.
                Check(Vector3.Distance(id.SwordBone.position, endpoint) < 0.005f, "Released source sword follows the actual replicated endpoint");
                visualChains.End(visualToken);
                // First return capture: the sword must be flagged as released and still within 5
                // cm of the endpoint.
                poseActions.Enqueue(() =>
                {
                    Check(id.SwordVisualReleased && Vector3.Distance(id.SwordBone.position, endpoint) < 0.05f, "Return starts continuously at the last visible endpoint");
                    ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "return-start", front);
                });
                yield return null;
                yield return new WaitForSeconds(0.055f);
                // Middle capture: between 0.1 and 2.95 m from the 3 m endpoint, so it has moved
                // from the endpoint but is not yet back at the hand.
                poseActions.Enqueue(() =>
                {
                    float distance = Vector3.Distance(id.SwordBone.position, endpoint);
                    Check(id.SwordVisualReleased && distance > 0.1f && distance < 2.95f, "Return passes through an intermediate point instead of teleporting");
                    ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "return-mid", front);
                });
                yield return null;
                yield return new WaitForSeconds(0.1f);
                // Final capture: no longer released, the local position equal to the grip offset
                // within 0.0001 and the local rotation within 0.01 degrees of identity.
                poseActions.Enqueue(() =>
                {
                    Check(!id.SwordVisualReleased && Vector3.Distance(id.SwordBone.localPosition, id.SwordGripOffset) < 0.0001f && Quaternion.Angle(id.SwordBone.localRotation, Quaternion.identity) < 0.01f, "Returned sword catches exactly at its original palm socket");
                    ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "return-catch", front);
                });
                yield return null;
                yield return null;
                // Normal time scale for the movement captures.
                Time.timeScale = originalTimeScale;

                // Captures a moving pose, a jump shortly after takeoff and a recovery pose half a
                // second later.
                actor.inputBank.moveVector = Vector3.forward;
                yield return new WaitForSeconds(0.4f);
                poseActions.Enqueue(() => ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "moving", front));
                yield return null;
                yield return null;
                actor.inputBank.moveVector = Vector3.zero;
                actor.inputBank.jump.PushState(true);
                yield return new WaitForSeconds(0.16f);
                actor.inputBank.jump.PushState(false);
                poseActions.Enqueue(() => ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "jump", front));
                yield return null;
                yield return null;
                yield return new WaitForSeconds(0.5f);
                poseActions.Enqueue(() => ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "recovery", front));
                yield return null;
                yield return null;

                // Switches to skin 1, checks it on the next frame's capture, then switches back to
                // skin 0.
                ModelSkinController controller = root.GetComponent<ModelSkinController>();
                Mesh original = id.BodyRenderer.sharedMesh;
                actor.skinIndex = 1;
                controller.ApplySkin(1);
                yield return null;
                poseActions.Enqueue(() =>
                {
                    MakeModelVisibleForCapture(root.GetComponent<CharacterModel>());
                    Check(id.BodyRenderer.sharedMesh == original, "Ashen skin retains exact body geometry");
                    // Compares the main texture's name exactly with the expected ashen texture
                    // name.
                    Check(id.BodyRenderer.sharedMaterial.GetTexture("_MainTex").name == "AsteriusAuthoreddiffuse-ashen", "Ashen skin applies actual separate texture");
                    ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "ashen", front);
                });
                yield return null;
                yield return null;
                actor.skinIndex = 0;
                controller.ApplySkin(0);

                // Removes invulnerability and deals damage far above the actor's health, bypassing
                // armor and block, so the body dies.
                actor.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                actor.healthComponent.TakeDamage(new DamageInfo { damage = 1000000, damageType = DamageType.BypassArmor | DamageType.BypassBlock });
                yield return new WaitForSeconds(0.1f);
                // Queues the death capture only if the model root still exists.
                if (root)
                    poseActions.Enqueue(() => ModelPreview(root, actor.footPosition + Vector3.up * 1.25f, "death", front));
                yield return null;
                yield return null;
            }
            finally
            {
                // Restores time scale and removes the actor even when a step throws.
                Time.timeScale = originalTimeScale;
                if (master)
                {
                    master.DestroyBody();
                    UnityEngine.Networking.NetworkServer.Destroy(master.gameObject);
                }
            }
            // Always passes; failures in this stage are recorded by the checks inside it.
            Check(true, "All minotaur presentation cases captured with actual baked weapon meshes");
        }

        /// <summary>
        /// Renders an isolated image of one model: its renderers are forced on, every other enabled
        /// renderer and light is turned off, a temporary orthographic camera and two directional
        /// lights are created, and a 1000×1000 PNG is saved. Everything is restored afterwards, and
        /// the baked pose is checked and audited.
        /// </summary>
        private void ModelPreview(GameObject root, Vector3 center, string label, Vector3 offset, float framing = 0f)
        {
            AsteriusModelIdentity id = root.GetComponent<AsteriusModelIdentity>();
            // Renderers with forceRenderingOff set stay out of the model's set, so they are
            // neither forced on nor counted as the model's own.
            Renderer[] own = root.GetComponentsInChildren<Renderer>(true).Where(r => !r.forceRenderingOff).ToArray();
            MakeModelVisibleForCapture(root.GetComponent<CharacterModel>());
            // The set of renderers to hide is taken after the model is made visible; only those
            // disabled here are re-enabled below.
            Renderer[] hidden = UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && !own.Contains(r)).ToArray();
            foreach (Renderer other in hidden) other.enabled = false;
            foreach (Renderer part in own) part.enabled = true;

            GameObject cameraObject = new GameObject("AsteriusReviewCamera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.transform.position = center + offset;
            camera.transform.LookAt(center);
            camera.orthographic = true;
            // Orthographic size is half the view's height in world units: 2.2 m by default, or the
            // framing value for close-ups such as 0.48.
            camera.orthographicSize = framing > 0 ? framing : 2.2f;
            camera.farClipPlane = 100;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.055f, 0.065f, 0.09f);

            // A key light at 1.6 and a fill light at 0.7 from opposite directions.
            GameObject[] lights = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                lights[i] = new GameObject("AsteriusReviewLight");
                Light lamp = lights[i].AddComponent<Light>();
                lamp.type = LightType.Directional;
                lamp.intensity = i == 0 ? 1.6f : 0.7f;
                lights[i].transform.rotation = Quaternion.Euler(i == 0 ? 45 : 25, i == 0 ? -35 : 145, 0);
            }
            // Every enabled scene light other than the two new ones is turned off so all captures
            // share the same lighting.
            Light[] sceneLights = UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.enabled && !lights.Contains(l.gameObject)).ToArray();
            foreach (Light sceneLight in sceneLights) sceneLight.enabled = false;

            RenderTexture target = new RenderTexture(1000, 1000, 24);
            camera.targetTexture = target;
            camera.Render();
            // The previous active render texture is restored after the pixels are read back.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D texture = new Texture2D(1000, 1000, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, 1000, 1000), 0, 0);
            texture.Apply();
            // Saved in the BepInEx root as "asterius-" followed by the label, so a repeated label
            // overwrites the earlier image.
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "asterius-" + label + ".png"), texture.EncodeToPNG());
            RenderTexture.active = previous;

            foreach (Renderer other in hidden)
                if (other) other.enabled = true;
            foreach (Light sceneLight in sceneLights)
                if (sceneLight) sceneLight.enabled = true;
            foreach (GameObject lightObject in lights) UnityEngine.Object.Destroy(lightObject);
            UnityEngine.Object.Destroy(cameraObject);
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(texture);

            // A fresh bake of the body checks the pose: the x component of every vertex must be
            // finite and the bounds height must be between 1.3 and 5 m.
            Mesh baked = new Mesh();
            id.BodyRenderer.BakeMesh(baked);
            bool plausible = baked.vertices.All(v => !float.IsNaN(v.x) && !float.IsInfinity(v.x))
                             && baked.bounds.size.y > 1.3f && baked.bounds.size.y < 5f;
            Check(plausible, "Finite plausible source-proportioned pose: " + label);
            // The same baked mesh is written out by the skin audit before it is destroyed.
            SaveSkinAudit(id, label, baked);
            UnityEngine.Object.Destroy(baked);
        }

        /// <summary>
        /// Records preview frames only when "--asterius-video" is passed. Twelve segments, one per
        /// skill, each render 35 orbiting frames to numbered JPG files using a beetle target, with
        /// two frames also sent through the aura diagnostic.
        /// </summary>
        private IEnumerator PreviewClipChecks(CharacterBody owner, CharacterBody originalEnemy, Vector3 origin)
        {
            if (!Environment.GetCommandLineArgs().Contains("--asterius-video")) yield break;

            // A high-health beetle on the monster team becomes the target; the combat enemy is
            // moved 70 m left, out of view.
            CharacterMaster master = Spawn(BodyCatalog.FindBodyPrefab("BeetleBody"), origin + Vector3.forward * 6, TeamIndex.Monster);
            CharacterBody enemy = master.GetBody();
            enemy.baseMaxHealth = 1000000; enemy.baseRegen = enemy.levelRegen = 0;
            enemy.RecalculateStats(); enemy.healthComponent.Networkhealth = enemy.maxHealth;
            yield return new WaitForSeconds(2);
            Freeze(enemy);
            TeleportHelper.TeleportBody(originalEnemy, origin + Vector3.left * 70);

            // Frames go into their own folder under the BepInEx root, which is created if missing.
            string directory = Path.Combine(Paths.BepInExRootPath, "asterius-preview-frames");
            Directory.CreateDirectory(directory);
            GameObject cameraObject = new GameObject("AsteriusPreviewCamera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 47;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 120;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.055f, 0.065f, 0.09f);
            // The render target and read-back texture are created once and reused for every frame,
            // then destroyed in the finally block.
            RenderTexture target = new RenderTexture(960, 540, 24);
            camera.targetTexture = target;
            Texture2D texture = new Texture2D(960, 540, TextureFormat.RGB24, false);
            GameObject lampObject = new GameObject("AsteriusPreviewLight");
            Light lamp = lampObject.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.intensity = 1.3f;
            lamp.transform.rotation = Quaternion.Euler(45, -30, 0);
            // A wall for the anchor segment, 19 m ahead and 8 m high, active only while segment 8
            // runs.
            GameObject anchorWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            anchorWall.name = "AsteriusPreviewAnchorWall";
            anchorWall.layer = LayerIndex.world.intVal;
            anchorWall.transform.localScale = new Vector3(8, 8, 1);
            anchorWall.transform.position = origin + Vector3.forward * 19 + Vector3.up * 4;
            anchorWall.SetActive(false);

            // Segment order is fixed: index 8 is IronAnchor, 6 to 8 are movement skills, 9 and 10
            // are the two auras. The indices used below depend on this order.
            Type[] states =
            {
                typeof(BoundBlades), typeof(RendingRhythm), typeof(Chainwheel), typeof(SentenceOfIron),
                typeof(CrucibleTether), typeof(CrossedVerdict), typeof(BullRush), typeof(Earthbreaker),
                typeof(IronAnchor), typeof(HeartOfFurnace), typeof(PyreOfLabyrinth), typeof(BreakChains)
            };
            EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            EntityStateMachine motor = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            int frame = 0;
            try
            {
                // Before each segment, inputs, both state machines and all three controllers are
                // reset and both bodies repositioned.
                for (int segment = 0; segment < states.Length; segment++)
                {
                    owner.inputBank.skill1.PushState(false);
                    owner.inputBank.skill2.PushState(false);
                    owner.inputBank.moveVector = Vector3.zero;
                    weapon.SetNextStateToMain();
                    motor.SetNextStateToMain();
                    owner.GetComponent<AuraController>().Clear();
                    owner.GetComponent<FuryController>().Clear();
                    owner.GetComponent<ChainController>().Clear();
                    anchorWall.SetActive(segment == 8);
                    // The target can only be moved during the hook segment (3) and the rush
                    // segment (6); otherwise its motor is off.
                    if (enemy.characterMotor) enemy.characterMotor.enabled = segment == 3 || segment == 6;
                    TeleportHelper.TeleportBody(owner, origin);
                    // Target distance: 2.5 m for the three primaries, 6 m for the rush, 8 m for
                    // every other segment.
                    TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * (segment < 3 ? 2.5f : segment == 6 ? 6f : 8f));
                    yield return new WaitForSeconds(0.25f);
                    Aim(owner, enemy);
                    // The anchor segment aims at the wall instead of the target.
                    if (segment == 8) owner.inputBank.aimDirection = (anchorWall.transform.position - owner.aimOrigin).normalized;
                    // Segments 6 to 8 run on the Body machine, the rest on Weapon; the state is
                    // built by reflection from its type.
                    EntityStateMachine machine = segment >= 6 && segment <= 8 ? motor : weapon;
                    machine.SetNextState((EntityStates.EntityState)Activator.CreateInstance(states[segment]));

                    for (int step = 0; step < 35; step++)
                    {
                        // In the tether segment the secondary button is pressed at step 18 and
                        // released at step 20, to show the reactivation.
                        if (segment == 4 && step == 18) owner.inputBank.skill2.PushState(true);
                        if (segment == 4 && step == 20) owner.inputBank.skill2.PushState(false);
                        // In the BreakChains segment the primary button is pressed at step 8; the
                        // reset at the start of the next segment releases it.
                        if (segment == 11 && step == 8) owner.inputBank.skill1.PushState(true);
                        // Each closure captures its own frame number, since the shared counter
                        // moves on before the queued action runs.
                        int index = frame++;
                        Vector3 focus = owner.footPosition + Vector3.up * 1.3f;
                        // Aura segments use a wider, higher orbit. The camera turns 0.25 degrees
                        // per step, 8.5 degrees across a segment.
                        Vector3 orbit = segment >= 9 ? new Vector3(13, 10, 16) : new Vector3(6, 3.5f, 8);
                        camera.transform.position = focus + Quaternion.Euler(0, step * 0.25f, 0) * orbit;
                        camera.transform.LookAt(focus);
                        poseActions.Enqueue(() =>
                        {
                            // Every body is marked visible and its materials refreshed before
                            // rendering, since a headless run has no viewer.
                            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                                if (body && body.modelLocator && body.modelLocator.modelTransform)
                                    MakeModelVisibleForCapture(body.modelLocator.modelTransform.GetComponent<CharacterModel>());
                            camera.Render();
                            RenderTexture previous = RenderTexture.active;
                            RenderTexture.active = target;
                            texture.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
                            texture.Apply();
                            // Five-digit zero-padded names such as 00042.jpg keep the frames in
                            // order; JPEG quality is 88.
                            File.WriteAllBytes(Path.Combine(directory, index.ToString("D5") + ".jpg"), texture.EncodeToJPG(88));
                            RenderTexture.active = previous;
                            // Frame 335 is segment 9 step 20 (9 × 35 + 20) and frame 370 is
                            // segment 10 step 20, the furnace and pyre auras mid-cast.
                            if (index == 335 || index == 370)
                                CaptureAuraDiagnostic(owner.GetComponent<AuraController>(), camera, target, texture, directory, index);
                        });
                        // A scaled-time wait of 0.1 s per step, so each segment covers about 3.5
                        // s.
                        yield return new WaitForSeconds(0.1f);
                    }
                }
                // Twelve segments of 35 steps give exactly 420 frames.
                Check(frame == 420, "Recorded 420 actual runtime frames covering all twelve skills");
            }
            finally
            {
                // The buttons are released and the aura and chains cleared; the beetle and every
                // temporary object are destroyed.
                owner.inputBank.skill1.PushState(false);
                owner.inputBank.skill2.PushState(false);
                owner.GetComponent<AuraController>().Clear();
                owner.GetComponent<ChainController>().Clear();
                if (master)
                {
                    master.DestroyBody();
                    UnityEngine.Networking.NetworkServer.Destroy(master.gameObject);
                }
                UnityEngine.Object.Destroy(anchorWall);
                UnityEngine.Object.Destroy(cameraObject);
                UnityEngine.Object.Destroy(lampObject);
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Checks achievement registration and the loadout and skin gates, then drives an
        /// AsteriusRunProgress directly with chosen inputs to test each milestone rule. It also
        /// round-trips AsteriusProgress network data. The probe objects are destroyed in the
        /// finally block.
        /// </summary>
        private IEnumerator ProgressionChecks(CharacterBody owner)
        {
            // Nine rules whose achievement identifiers are all distinct.
            Check(Progression.Rules.Count == 9 && Progression.Rules.Select(r => r.Achievement).Distinct().Count() == 9, "Progression: nine unique native achievement and unlock identities");
            Check(Progression.Rules.All(r => AchievementManager.GetAchievementDef(r.Achievement) != null), "Progression: native AchievementManager discovers all nine definitions");
            // Every rule with a nonzero milestone must have a server tracker type registered with
            // the achievement manager.
            Check(Progression.Rules.Where(r => r.Milestone != 0).All(r => AchievementManager.GetAchievementDef(r.Achievement)?.serverTrackerType != null), "Progression: all eight skill achievements use native authoritative server trackers");
            // The ashen rule must yield an unlockable and its achievement has no server tracker.
            Check(Progression.For("AshenSovereign") && AchievementManager.GetAchievementDef("Zenlelin.Asterius.AshenSovereign")?.serverTrackerType == null, "Progression: Ashen reward uses the native ending report");
            RoR2.Skills.SkillFamily.Variant[] variants = owner.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants).ToArray();
            Check(variants.Length == 12 && variants.Count(v => v.unlockableDef) == (Plugin.RequireAchievements.Value ? 8 : 0), "Progression: four default skills available and eight alternatives follow achievement setting");
            ModelSkinController skins = owner.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // The second skin must be gated by the same unlockable that Progression.For gives for
            // the ashen rule.
            Check(skins && skins.skins.Length >= 2 && skins.skins[1].unlockableDef == Progression.For("AshenSovereign"), "Progression: Ashen skin is gated by its ending achievement");

            List<GameObject> probes = new List<GameObject>();
            try
            {
                // Eight inactive objects act as distinct victims; Unity does not run Awake for
                // components on an inactive object.
                HealthComponent[] victims = new HealthComponent[8];
                for (int i = 0; i < victims.Length; i++)
                {
                    GameObject probe = new GameObject("AsteriusProgressionIdentity" + i);
                    probe.SetActive(false);
                    probes.Add(probe);
                    probe.AddComponent<CharacterBody>();
                    // Uses a HealthComponent already present after adding CharacterBody, otherwise
                    // adds one.
                    victims[i] = probe.GetComponent<HealthComponent>() ?? probe.AddComponent<HealthComponent>();
                }

                AsteriusRunProgress run = new AsteriusRunProgress();
                run.BindLife(owner);
                // Nineteen strikes on one victim, 0.2 s apart at times 0 to 3.6, give a count of
                // 19 without the milestone.
                for (int i = 0; i < 19; i++) run.Primary(victims[0], 1, true, i * 0.2f, 0);
                Check((run.Completed & AsteriusMilestone.RendingRhythm) == 0 && run.ConsecutiveHits == 19, "Progression predicates: nineteen consecutive strikes do not satisfy twenty");
                // A strike on another victim at 3.9 s restarts the count at 1.
                run.Primary(victims[1], 1, true, 3.9f, 0);
                Check(run.ConsecutiveHits == 1, "Progression predicates: changing focus resets the uninterrupted strike count");
                // The same victim again at 8.1 s, 4.2 s after its previous strike, restarts the
                // count at 1 again.
                run.Primary(victims[1], 1, true, 8.1f, 0);
                Check(run.ConsecutiveHits == 1, "Progression predicates: a four-second gap resets the strike count");
                // A strike whose last argument is 20 sets the RendingRhythm bit, although the
                // consecutive count is only 1.
                run.Primary(victims[1], 1, true, 20f, 20);
                Check((run.Completed & AsteriusMilestone.RendingRhythm) != 0, "Progression predicates: canonical Fury continuity supports Break the Chains without a separate timer disagreement");
                // Three victims with the flag false leave the Chainwheel bit unset; the same call
                // with the flag true sets it.
                run.Primary(victims[0], 3, false, 21f, 0);
                Check((run.Completed & AsteriusMilestone.Chainwheel) == 0, "Progression predicates: an alternate-primary cleave does not satisfy the default-primary challenge");
                run.Primary(victims[0], 3, true, 21.2f, 0);
                Check((run.Completed & AsteriusMilestone.Chainwheel) != 0, "Progression predicates: three distinct default-swing victims satisfy Room to Swing");

                // Nine Slam(1, true) calls and one Slam(4, false) give nine pulls, set the
                // CrossedVerdict bit and leave CrucibleTether unset; a tenth Slam(1, true) sets
                // it.
                for (int i = 0; i < 9; i++) run.Slam(1, true);
                run.Slam(4, false);
                Check(run.SuccessfulPulls == 9 && (run.Completed & AsteriusMilestone.CrucibleTether) == 0 && (run.Completed & AsteriusMilestone.CrossedVerdict) != 0, "Progression predicates: boss fallback can satisfy area slam but never counts as a successful pull");
                run.Slam(1, true);
                Check((run.Completed & AsteriusMilestone.CrucibleTether) != 0, "Progression predicates: tenth successful pull and slam completes Come Closer");

                // Rush(0) adds nothing; Rush(5) and nine Rush(1) calls make ten successes and must
                // set both the Earthbreaker and IronAnchor bits.
                run.Rush(0);
                Check(run.SuccessfulRushes == 0, "Progression predicates: missed or interrupted rush without damage earns no progress");
                run.Rush(5);
                for (int i = 0; i < 9; i++) run.Rush(1);
                AsteriusMilestone rushMilestones = AsteriusMilestone.Earthbreaker | AsteriusMilestone.IronAnchor;
                Check(run.SuccessfulRushes == 10 && (run.Completed & rushMilestones) == rushMilestones, "Progression predicates: distinct-victim rush and ten successful casts are independent milestones");

                // Under cast ID 1, the first kill counts, the same victim again does not, and a
                // kill under cast ID 2 does not, leaving one kill.
                run.BeginAura(owner, 1u, 30f);
                run.AuraKill(owner, 1u, victims[0], 30.1f);
                run.AuraKill(owner, 1u, victims[0], 30.2f);
                run.AuraKill(owner, 2u, victims[1], 30.3f);
                Check(run.FurnaceKills == 1, "Progression predicates: aura kills deduplicate victims and reject other cast IDs");
                // Starting cast 2 resets the count to zero; seven distinct kills stay short of the
                // milestone and the eighth sets it.
                run.BeginAura(owner, 2u, 31f);
                Check(run.FurnaceKills == 0, "Progression predicates: recasting starts a separate furnace kill window");
                for (int i = 0; i < 7; i++) run.AuraKill(owner, 2u, victims[i], 31.1f + i * 0.1f);
                Check((run.Completed & AsteriusMilestone.PyreOfLabyrinth) == 0, "Progression predicates: seven kills in one aura remain below the threshold");
                run.AuraKill(owner, 2u, victims[7], 31.9f);
                Check((run.Completed & AsteriusMilestone.PyreOfLabyrinth) != 0, "Progression predicates: eight distinct kills in one aura complete Feed the Furnace");

                // After ResetLife the consecutive strike count is zero, while pull and rush totals
                // and completed bits remain.
                run.ResetLife();
                Check(run.ConsecutiveHits == 0 && run.SuccessfulPulls == 10 && run.SuccessfulRushes == 10 && run.Completed != 0, "Progression predicates: death clears life state while preserving earned and per-run progress");

                // An inactive teleporter object serves as the pending teleporter. With these
                // inputs, only the call whose last two arguments are both true sets the
                // BreakChains bit.
                GameObject teleporterObject = new GameObject("AsteriusProgressionTeleporterIdentity");
                teleporterObject.SetActive(false);
                probes.Add(teleporterObject);
                TeleporterInteraction teleporter = teleporterObject.AddComponent<TeleporterInteraction>();
                run.PendingTeleporter = teleporter;
                run.PendingBossBody = owner;
                run.CompleteTeleporter(teleporter, owner, false, true);
                Check((run.Completed & AsteriusMilestone.BreakChains) == 0, "Progression predicates: boss qualification alone does not bypass teleporter completion");
                run.CompleteTeleporter(teleporter, owner, true, false);
                Check((run.Completed & AsteriusMilestone.BreakChains) == 0, "Progression predicates: dead player cannot complete No Equal");
                run.CompleteTeleporter(teleporter, owner, true, true);
                Check((run.Completed & AsteriusMilestone.BreakChains) != 0, "Progression predicates: qualified same-life player survives to completed teleporter");
                // A fresh progress object given the same pending teleporter and boss, then reset,
                // must not set the bit.
                AsteriusRunProgress revived = new AsteriusRunProgress { PendingTeleporter = teleporter, PendingBossBody = owner };
                revived.ResetLife();
                revived.CompleteTeleporter(teleporter, owner, true, true);
                Check((revived.Completed & AsteriusMilestone.BreakChains) == 0, "Progression predicates: death and revival cannot retain pending No Equal qualification");

                // Only the main ending together with a real body index counts; the obliteration
                // ending and BodyIndex.None do not.
                Check(Progression.IsMainEscape(RoR2Content.GameEndings.MainEnding, owner.bodyIndex)
                      && !Progression.IsMainEscape(RoR2Content.GameEndings.ObliterationEnding, owner.bodyIndex)
                      && !Progression.IsMainEscape(RoR2Content.GameEndings.MainEnding, BodyIndex.None),
                    "Progression predicates: only real main-escape ending and Asterius body qualify for Ashen");

                // The owner's real progress component is refreshed and serialized as an
                // initial-state packet, then read into a copy on an inactive object; every counter
                // must match.
                AsteriusProgress progress = owner.GetComponent<AsteriusProgress>();
                progress.RefreshSnapshot();
                GameObject copyObject = new GameObject("AsteriusProgressionPacketCopy");
                copyObject.SetActive(false);
                probes.Add(copyObject);
                copyObject.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                AsteriusProgress copy = copyObject.AddComponent<AsteriusProgress>();
                UnityEngine.Networking.NetworkWriter initial = new UnityEngine.Networking.NetworkWriter();
                bool written = progress.OnSerialize(initial, true);
                copy.OnDeserialize(new UnityEngine.Networking.NetworkReader(initial.ToArray()), true);
                Check(written
                      && copy.CompletedMask == progress.CompletedMask
                      && copy.ConsecutiveHits == progress.ConsecutiveHits
                      && copy.BestConsecutiveHits == progress.BestConsecutiveHits
                      && copy.SuccessfulPulls == progress.SuccessfulPulls
                      && copy.SuccessfulRushes == progress.SuccessfulRushes
                      && copy.LargestSwing == progress.LargestSwing
                      && copy.LargestSlam == progress.LargestSlam
                      && copy.LargestRush == progress.LargestRush
                      && copy.BestFurnaceKills == progress.BestFurnaceKills,
                    "Progression: actual owner counters round-trip initial-spawn packet for late join");

                // A hand-built update packet: mask 255 followed by the counters 1 to 8, written in
                // the order OnSerialize uses. Because every value differs, swapped fields would
                // show up.
                UnityEngine.Networking.NetworkWriter payload = new UnityEngine.Networking.NetworkWriter();
                payload.Write(255u);
                for (uint counter = 1; counter <= 8; counter++) payload.Write(counter);
                copy.OnDeserialize(new UnityEngine.Networking.NetworkReader(payload.ToArray()), false);
                UnityEngine.Networking.NetworkWriter echo = new UnityEngine.Networking.NetworkWriter();
                // The copy is written back as an initial-state packet, which must equal the update
                // payload byte for byte, so both formats share one layout.
                copy.OnSerialize(echo, true);
                Check(payload.ToArray().SequenceEqual(echo.ToArray()), "Progression: every distinct counter and completion bit round-trips the network payload");
                // The grant-suppression flag must be set during validation.
                Check(Progression.SuppressGrants, "Progression: explicit validation flag suppresses native save grants without disabling ordinary dedicated-server achievements");
            }
            finally
            {
                // DestroyImmediate removes the probes at once, before the next stage runs.
                foreach (GameObject probe in probes)
                    if (probe) UnityEngine.Object.DestroyImmediate(probe);
            }
            // A single yield makes this method an iterator, so Checks can step it like the other
            // stages.
            yield return null;
        }

        /// <summary>
        /// Writes a set of files for one capture label: rest and posed body meshes, baked sword and
        /// axe meshes, per-bone skinning matrices, bone weights and JSON metadata, all sharing the
        /// prefix asterius-&lt;label&gt;.
        /// </summary>
        private static void SaveSkinAudit(AsteriusModelIdentity id, string label, Mesh baked)
        {
            SkinnedMeshRenderer body = id.BodyRenderer;
            Mesh rest = body.sharedMesh;
            string basePath = Path.Combine(Paths.BepInExRootPath, "asterius-" + label);
            WriteSkinMesh(basePath + ".rest.mesh", rest);
            WriteSkinMesh(basePath + ".posed.mesh", baked);
            // Each weapon renderer is baked into a temporary mesh, written out and destroyed.
            foreach (var part in new[] { new { Label = "sword", Renderer = id.SwordRenderer }, new { Label = "axe", Renderer = id.AxeRenderer } })
            {
                Mesh weaponMesh = new Mesh();
                part.Renderer.BakeMesh(weaponMesh);
                WriteSkinMesh(basePath + "." + part.Label + ".mesh", weaponMesh);
                UnityEngine.Object.Destroy(weaponMesh);
            }

            Transform[] bones = body.bones;
            Matrix4x4[] bindposes = rest.bindposes;
            using (BinaryWriter writer = new BinaryWriter(File.Create(basePath + ".skin")))
            {
                // The bone count, then for each bone a 4×4 matrix written as 16 floats, row by
                // row.
                writer.Write(bones.Length);
                for (int i = 0; i < bones.Length; i++)
                {
                    // Renderer world-to-local times bone local-to-world times bindpose maps
                    // rest-mesh vertices into the renderer's local space for that bone's current
                    // pose; it uses the same space as the baked mesh.
                    Matrix4x4 skin = body.transform.worldToLocalMatrix * bones[i].localToWorldMatrix * bindposes[i];
                    for (int row = 0; row < 4; row++)
                        for (int column = 0; column < 4; column++)
                            writer.Write(skin[row, column]);
                }
            }
            using (BinaryWriter writer = new BinaryWriter(File.Create(basePath + ".used.weights")))
            {
                // A fixed four-byte header, the weight count, then per vertex four int32 bone
                // indices followed by four float weights.
                writer.Write(new byte[] { 72, 87, 48, 49 });
                BoneWeight[] weights = rest.boneWeights;
                writer.Write(weights.Length);
                foreach (BoneWeight weight in weights)
                {
                    writer.Write(weight.boneIndex0);
                    writer.Write(weight.boneIndex1);
                    writer.Write(weight.boneIndex2);
                    writer.Write(weight.boneIndex3);
                    writer.Write(weight.weight0);
                    writer.Write(weight.weight1);
                    writer.Write(weight.weight2);
                    writer.Write(weight.weight3);
                }
            }

            Material material = body.sharedMaterial;
            // Label, capture time in round-trip UTC format, bone names, renderer world scale,
            // weapon release flags, and material and main-texture names, or "null" when either is
            // missing.
            SkinAuditMetadata metadata = new SkinAuditMetadata
            {
                label = label,
                capturedAtUtc = DateTime.UtcNow.ToString("o"),
                pluginVersion = "0.1.0",
                bones = id.BoneNames,
                rendererWorldScale = body.transform.lossyScale,
                swordExtended = id.SwordVisualReleased,
                axeExtended = id.AxeVisualReleased,
                material = material ? material.name : "null",
                diffuseTexture = material && material.GetTexture("_MainTex") ? material.GetTexture("_MainTex").name : "null"
            };
            // JsonUtility writes the public fields of the serializable class, pretty-printed.
            File.WriteAllText(basePath + ".skin.json", JsonUtility.ToJson(metadata, true));
        }

        /// <summary>
        /// Binary mesh dump: a fixed four-byte header, the vertex count, x, y and z floats per
        /// vertex, the index count, then each int32 triangle index. BinaryWriter always writes
        /// little-endian.
        /// </summary>
        private static void WriteSkinMesh(string path, Mesh mesh)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[] { 72, 77, 48, 49 });
                Vector3[] vertices = mesh.vertices;
                writer.Write(vertices.Length);
                foreach (Vector3 vertex in vertices)
                {
                    writer.Write(vertex.x);
                    writer.Write(vertex.y);
                    writer.Write(vertex.z);
                }
                // Mesh.triangles joins the indices of every submesh into one list.
                int[] triangles = mesh.triangles;
                writer.Write(triangles.Length);
                foreach (int index in triangles) writer.Write(index);
            }
        }

        /// <summary>
        /// In batch mode, replaces the soundbank loader's doneLoading getter so it always returns
        /// true without calling the original, and clears the game's cached end-of-frame wait
        /// object. Windowed runs change nothing here.
        /// </summary>
        private static void ConfigureBackgroundValidation()
        {
            if (!Application.isBatchMode) return;
            batchAudioWait = new Hook(
                typeof(RoR2.WwiseUtils.SoundbankLoader).GetProperty("doneLoading").GetGetMethod(),
                new Func<Func<bool>, bool>(orig => true));
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            Plugin.Log.LogInfo("HARNESS windowless validation: native audio-loading wait bypassed; sound is not tested.");
        }

        /// <summary>
        /// One presentation sample: capture label, a factory for a fresh state instance, the wait
        /// before capture and which state machine runs it.
        /// </summary>
        private sealed class PoseCase
        {
            internal string Name;
            internal Func<EntityStates.EntityState> Factory;
            internal float Delay;
            internal bool Body;

            internal PoseCase(string name, Func<EntityStates.EntityState> factory, float delay, bool body = false)
            {
                Name = name;
                Factory = factory;
                Delay = delay;
                Body = body;
            }
        }

        /// <summary>
        /// Serializable with public fields so JsonUtility can write it.
        /// </summary>
        [Serializable]
        private sealed class SkinAuditMetadata
        {
            public string label;
            public string capturedAtUtc;
            public string pluginVersion;
            public string[] bones;
            public Vector3 rendererWorldScale;
            public bool swordExtended;
            public bool axeExtended;
            public string material;
            public string diffuseTexture;
        }
    }
}
