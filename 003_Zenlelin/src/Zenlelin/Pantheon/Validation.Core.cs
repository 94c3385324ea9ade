/*
 * Runs an automated in-game validation pass when the game is launched with the validate flag,
 * writing PASS/FAIL lines to a text file under the BepInEx root and then quitting. Attach adds the
 * component, Awake picks the output file and starts two coroutines: RunChecks drives the Checks
 * sequence step by step, and Timeout ends the run if it stalls. Checks first verifies catalog and
 * content counts, then starts a local single-player run, builds a raised test floor and steps
 * through preview-specific or full per-hero suites. Every result goes through Check, which counts
 * failures. Finish writes the overall result once and quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    [DefaultExecutionOrder(11000)]
    sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Each of these flags scans the full command line on every read; the preview flags only
        /// matter once Requested has let Attach add the component.
        /// </summary>
        internal static bool Requested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-validate");
        internal static bool VfxPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-vfx-preview");
        internal static bool FieldPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-field-preview");
        internal static bool AnimationPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-animation-preview");
        internal static bool SelectionPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-selection-preview");
        internal static bool OverhaulPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-overhaul-preview");
        internal static bool RiftPreviewRequested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-rift-preview");
        string output;
        int failures;
        bool finished;
        CharacterBody motionOwner;
        SkillSpec motionSkill;
        bool[] motionCaptured;
        int originalCaptureFramerate;
        bool motionSawAir;
        static MonoMod.RuntimeDetour.Hook batchAudioWait;

        internal static void Attach(GameObject plugin)
        {
            if (!Requested) return;
            ConfigureBackgroundValidation();
            plugin.AddComponent<Validation>();
        }

        void Awake()
        {
            // The first matching flag wins, in the order overhaul, rift, selection, animation,
            // field, vfx, so combining flags still writes to one file; with none set the file is
            // pantheon-validation.txt.
            output = Path.Combine(Paths.BepInExRootPath, OverhaulPreviewRequested ? "pantheon-overhaul-preview.txt" : RiftPreviewRequested ? "pantheon-rift-preview.txt" : SelectionPreviewRequested ? "pantheon-selection-preview.txt" : AnimationPreviewRequested ? "pantheon-animation-preview.txt" : FieldPreviewRequested ? "pantheon-field-preview.txt" : VfxPreviewRequested ? "pantheon-vfx-preview.txt" : "pantheon-validation.txt");
            // WriteAllText replaces any earlier report, so Check can append to a fresh file.
            File.WriteAllText(output, "Pantheon 0.6.1 native runtime validation\n");
            // The handler is subscribed to a static event, which is why OnDestroy removes it.
            Application.logMessageReceived += Error;
            // Running in the background and unlocking the cursor let an unattended or batch-mode
            // run keep advancing without capturing the mouse.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Cursor.lockState = CursorLockMode.None;
            StartCoroutine(RunChecks());
            StartCoroutine(Timeout());
        }
        IEnumerator Timeout()
        {
            // The limit is measured in real time, so it still fires if Time.timeScale is zero; at
            // 1800 seconds a hung suite reports a failure and quits after thirty minutes.
            yield return new WaitForSecondsRealtime(1800f);
            if (!finished) { Check(false, "Validation timeout"); Finish(); }
        }
        IEnumerator RunChecks()
        {
            while (SurvivorCatalog.survivorCount == 0) yield return null;
            yield return new WaitForSecondsRealtime(4f);
            IEnumerator iter = Checks();
            while (true)
            {
                bool next;
                // Stepping the enumerator by hand puts MoveNext inside try, because a yield return
                // cannot sit inside a try block that has a catch. Nested suites are also stepped
                // by hand inside Checks, so an exception thrown anywhere in them surfaces here as
                // one failure, stops the suite and still reaches Finish.
                try { next = iter.MoveNext(); }
                catch (Exception exception) { Check(false, exception.ToString()); break; }
                if (!next) break;
                yield return iter.Current;
            }
            Finish();
        }
        IEnumerator Checks()
        {
            IEnumerator preview;
            // A selection preview runs only the selection checks and stops before any run starts.
            if (SelectionPreviewRequested)
            {
                preview = SelectionPreviewChecks();
                while (preview.MoveNext()) yield return preview.Current;
                yield break;
            }
            // The full suite and the overhaul preview also run the selection checks first; the
            // other previews skip them.
            if (!VfxPreviewRequested && !FieldPreviewRequested && !AnimationPreviewRequested && !RiftPreviewRequested)
            {
                preview = SelectionPreviewChecks();
                while (preview.MoveNext()) yield return preview.Current;
            }
            // The skills sheet is built from the hero catalog and written to PANTHEON-SKILLS.txt
            // after the static checks below.
            StringBuilder killsheet = new StringBuilder("ZENLELIN'S PANTHEON 0.6.1 — SKILLS AND UNLOCKS\n\nAll damage percentages scale from character damage. Values are beta starting points.\n\n");
            foreach (var hero in KitCatalog.Heroes)
            {
                killsheet.AppendLine(hero.Name.ToUpperInvariant() + " — " + hero.Subtitle);
                killsheet.AppendLine("Passive: " + hero.PassiveName + ". " + hero.PassiveDescription);
                killsheet.AppendLine("Health " + hero.HP + "; armor " + hero.Armor + "; movement " + hero.MoveSpeed + "m/s.");
                foreach (var skill in hero.Skills)
                {
                    // Slot indexes 0 to 3 map to M1, M2, Shift and R; variant 0 is the default and
                    // higher variants print as Alternative 1, Alternative 2.
                    killsheet.AppendLine(new[] { "M1", "M2", "Shift", "R" }[skill.Slot] + " / " + (skill.Variant == 0 ? "Default" : "Alternative " + skill.Variant) + ": " + skill.Name);
                    killsheet.AppendLine("  " + skill.Description + " Cooldown: " + skill.Cooldown + "s.");
                    if (skill.Variant > 0) killsheet.AppendLine("  Achievement: " + skill.UnlockName + " — " + skill.UnlockDescription);
                }
                killsheet.AppendLine();
            }
            CheckConsolidation(killsheet);
            RetargetAssetChecks();
            CheckPortraits();
            CheckSkillIcons();
            EndingSkinChecks();
            MaterialPolishChecks();
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "PANTHEON-SKILLS.txt"), killsheet.ToString());
            Check(Application.isBatchMode && Cursor.lockState == CursorLockMode.None, "Hidden validation has no mouse capture");
            Check(Content.Bodies.Count == 6 && Content.Survivors.Count == 6, "Six separately selectable survivors");
            // Six heroes with twelve skills each gives the expected 72.
            Check(KitCatalog.Skills.Length == 72 && Content.Skills.Count == 72, "All72 active skills registered");
            foreach (var hero in KitCatalog.Heroes)
            {
                GenericSkill[] slots = Content.Bodies[hero.Id].GetComponents<GenericSkill>();
                // Four slots times three variants makes the twelve skills per hero.
                Check(slots.Length == 4 && slots.All(s => s.skillFamily.variants.Length == 3), hero.Name + ": four slots with three variants each");
                Check(System.Linq.Enumerable.Contains(SurvivorCatalog.allSurvivorDefs, Content.Survivors[hero.Id]) && !Content.Survivors[hero.Id].hidden && !Content.Survivors[hero.Id].unlockableDef, hero.Name + ": survivor available immediately");
                // Of the twelve variants per hero, the four defaults stay unlocked and the other
                // eight must carry an unlockable when achievements are required, or none when they
                // are not.
                Check(slots.Sum(s => s.skillFamily.variants.Count(v => v.unlockableDef)) == (Plugin.RequireAchievements.Value ? 8 : 0), hero.Name + ": eight native alternate locks");
                Check(hero.Skills.All(s => Content.Skills[s.Id].icon && Content.Skills[s.Id].icon.texture.width == 128), hero.Name + ": twelve skill icons assigned");
            }
            // Eight locked alternates per hero across six heroes gives 48 rules, and the Distinct
            // count catches any two rules sharing one identity.
            Check(Progression.Rules.Count == 48 && Progression.Rules.Select(r => r.Identity).Distinct().Count() == 48, "48 unique native achievement identities");
            Check(Progression.Rules.All(r => AchievementManager.GetAchievementDef(r.Identity) != null), "Native achievement manager discovers all48 challenges");
            // Profiles are made unsaveable before the test run so nothing done during the run is
            // saved to them.
            foreach (var localUser in LocalUserManager.readOnlyLocalUsersList) localUser.userProfile.canSave = false;
            // A non-listening host with one player slot starts a local server without network
            // exposure; the loop below waits up to 60 real seconds for the pre-game lobby.
            RoR2.Networking.NetworkManagerSystem.singleton.desiredHost = new RoR2.Networking.HostDescription(new RoR2.Networking.HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            float deadline = Time.realtimeSinceStartup + 60f;
            while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
            Check(PreGameController.instance && NetworkServer.active, "Local test server starts");
            if (!PreGameController.instance) yield break;
            // StartRun is non-public on PreGameController, so it is invoked through reflection.
            typeof(PreGameController).GetMethod("StartRun", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            deadline = Time.realtimeSinceStartup + 90f;
            while ((!RoR2.Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(5f);
            Check(RoR2.Run.instance && Stage.instance, "Actual gameplay stage loaded");
            if (!RoR2.Run.instance || !Stage.instance) yield break;
            // Directors are disabled and non-player bodies removed so nothing spawns into or
            // interferes with the controlled test area.
            foreach (var director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            foreach (var existing in CharacterBody.readOnlyInstancesList.ToArray()) if (existing && existing.master && existing.teamComponent && existing.teamComponent.teamIndex != TeamIndex.Player) existing.master.DestroyBody();
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) UnityEngine.Object.DestroyImmediate(zone);
            // Despite its name this is the highest top of any solid world collider, defaulting to
            // 300 when none exist. For a highest top at y 120 the origin is at y 320, and the
            // 1-unit-thick, 300 by 300 cube centred half a unit lower has its upper face exactly
            // at the origin.
            float lowest = UnityEngine.Object.FindObjectsOfType<Collider>().Where(c => !c.isTrigger && c.gameObject.layer == LayerIndex.world.intVal).Select(c => c.bounds.max.y).DefaultIfEmpty(300f).Max();
            Vector3 origin = new Vector3(0f, lowest + 200f, 0f);
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "PantheonValidationFloor";
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = origin - Vector3.up * .5f;
            floor.transform.localScale = new Vector3(300f, 1f, 300f);
            floor.GetComponent<Renderer>().material.color = new Color(.08f, .09f, .12f);
            foreach (var player in LocalUserManager.readOnlyLocalUsersList)
            {
                CharacterBody commando = player.cachedBody;
                if (!commando) continue;
                // Local player bodies are made invincible, moved 100 units off to the side of the
                // origin and frozen, so they stay clear of the spawned test bodies.
                commando.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(commando, origin + Vector3.left * 100f);
                Freeze(commando);
            }
            // The field, vfx and animation previews each run only their own suite on the floor and
            // end there.
            if (FieldPreviewRequested) { preview = NativeFieldProbeChecks(origin); while (preview.MoveNext()) yield return preview.Current; yield break; }
            if (VfxPreviewRequested) { preview = VfxPreviewChecks(origin); while (preview.MoveNext()) yield return preview.Current; yield break; }
            if (AnimationPreviewRequested) { preview = RetargetPreviewChecks(origin); while (preview.MoveNext()) yield return preview.Current; yield break; }
            // Rift checks run for every remaining mode; the rift preview stops right after them.
            IEnumerator rifts = HabeasRiftFlightChecks(origin);
            while (rifts.MoveNext()) yield return rifts.Current;
            if (RiftPreviewRequested) yield break;
            IEnumerator heavyOverhaul = HeavyOverhaulChecks(origin);
            while (heavyOverhaul.MoveNext()) yield return heavyOverhaul.Current;
            IEnumerator casterOverhaul = CasterOverhaulChecks(origin);
            while (casterOverhaul.MoveNext()) yield return casterOverhaul.Current;
            // Any failure so far, including from the static checks, skips everything that follows.
            if (failures > 0) yield break;
            IEnumerator sequences = LocomotionSequenceChecks(origin);
            while (sequences.MoveNext()) yield return sequences.Current;
            // The overhaul preview ends after the locomotion sequences, before the per-hero loop.
            if (OverhaulPreviewRequested) yield break;
            IEnumerator sjorn = SjornChecks(origin);
            while (sjorn.MoveNext()) yield return sjorn.Current;
            IEnumerator habeas = CombinedLegacyChecks(origin, true);
            while (habeas.MoveNext()) yield return habeas.Current;
            foreach (var hero in KitCatalog.Heroes)
            {
                CharacterMaster master = Spawn(Content.Bodies[hero.Id], origin, TeamIndex.Player);
                CharacterBody owner = master.GetBody();
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                // The target is a Merc on the monster team five units ahead of the hero, given
                // 1,000,000 base health with no regeneration and refilled to full so it survives
                // every skill.
                CharacterMaster enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 5f, TeamIndex.Monster);
                CharacterBody enemy = enemyMaster.GetBody();
                enemy.baseMaxHealth = 1000000f; enemy.baseRegen = enemy.levelRegen = 0f; enemy.RecalculateStats(); enemy.healthComponent.Networkhealth = enemy.maxHealth; Freeze(enemy);
                yield return new WaitForSeconds(2f);
                IEnumerator checks = ModelChecks(owner, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = ModelLocomotionChecks(owner, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = WingedGlideChecks(owner); while (checks.MoveNext()) yield return checks.Current;
                // Combat validation reports through Check and receives two callbacks: labels
                // enqueue model captures that LateUpdate runs later, and the label for the hero's
                // skill index Id times 12 plus 9 (for Id 2 that is skill-33) also captures a
                // combat scene; the third callback arms motion capture for a skill id.
                IEnumerator combat = CombatValidation.Run(owner, enemy, origin, Check, label => captures.Enqueue(() => { CaptureModel(owner, hero.Key + "-" + label); if (label == "skill-" + ((int)hero.Id * 12 + 9)) CaptureCombatScene(owner, hero.Key); }), id => ArmMotionCapture(owner, id)); while (combat.MoveNext()) yield return combat.Current;
                checks = ProgressChecks(owner, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = ProgressionChecks(owner, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = PresentationFeedbackChecks(owner, enemy, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = NativeVfxFamilyChecks(owner, enemy, hero); while (checks.MoveNext()) yield return checks.Current;
                checks = MaterialPolishVisualChecks(owner, hero.Key); while (checks.MoveNext()) yield return checks.Current;
                checks = EndingSkinVisualChecks(owner, hero.Key); while (checks.MoveNext()) yield return checks.Current;
                master.DestroyBody(); enemyMaster.DestroyBody();
                // After half a second the body references should compare equal to null under
                // Unity's destroyed-object check, which the retire check relies on.
                NetworkServer.Destroy(master.gameObject); NetworkServer.Destroy(enemyMaster.gameObject);
                yield return new WaitForSeconds(.5f);
                Check(!owner && !enemy, hero.Name + ": test bodies retire cleanly");
            }
            IEnumerator afterHabeas = CombinedLegacyChecks(origin, false);
            while (afterHabeas.MoveNext()) yield return afterHabeas.Current;
            Stage before = Stage.instance;
            // The run is advanced to golemplains, and the loop waits up to 90 seconds for a
            // different Stage instance whose scene matches it.
            SceneDef next = SceneCatalog.GetSceneDefFromSceneName("golemplains");
            RoR2.Run.instance.AdvanceStage(next);
            deadline = Time.realtimeSinceStartup + 90f;
            while ((Stage.instance == before || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef != next) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(3f);
            Check(Stage.instance && Stage.instance != before && SceneInfo.instance.sceneDef == next, "Actual stage transition completes");
            // This final line passes only if no earlier check in the run failed.
            Check(failures == 0, "Full Pantheon suite completed");
        }
        IEnumerator ProgressChecks(CharacterBody owner, HeroSpec hero)
        {
            // The hero's id doubles as the index into every per-hero counter array.
            int slot = (int)hero.Id; ProgressRecord progress = Progression.Record(owner.master);
            // The completed mask is saved and cleared so Evaluate starts from nothing; it is
            // restored below after the test.
            uint completed = progress.Completed[slot]; progress.Completed[slot] = 0;
            // Each counter sits one below the value the check treats as its threshold: 100 primary
            // hits, 20 primary kills, 30 secondary hits, 20 utility casts, 10 air kills and 20
            // special kills.
            progress.PrimaryHits[slot] = 99; progress.PrimaryKills[slot] = 19; progress.SecondaryHits[slot] = 29;
            progress.UtilityCasts[slot] = 19; progress.AirKills[slot] = 9; progress.SpecialKills[slot] = 19;
            progress.Evaluate(slot); Check(progress.Completed[slot] == 0, hero.Name + ": progression thresholds reject incomplete counts");
            progress.PrimaryHits[slot]++; progress.PrimaryKills[slot]++; progress.SecondaryHits[slot]++;
            progress.UtilityCasts[slot]++; progress.AirKills[slot]++; progress.SpecialKills[slot]++;
            // 119 is binary 1110111, so the check needs bits 0, 1, 2, 4, 5 and 6 set once every
            // counter has gained one, and ignores bit 3.
            progress.Evaluate(slot); Check((progress.Completed[slot] & 119) == 119, hero.Name + ": six count thresholds complete independently");
            progress.Completed[slot] = completed; Check(Progression.SuppressGrants, hero.Name + ": test achievement grants cannot write player saves");
            yield return null;
        }

        /// <summary>
        /// Spawns any body prefab inside the commando monster master, with its AI stripped and
        /// every state machine forced to Idle so the body only acts when a test drives it.
        /// </summary>
        static CharacterMaster Spawn(GameObject prefab, Vector3 position, TeamIndex team)
        {
            return new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"), position = position, rotation = Quaternion.identity, teamIndexOverride = team, ignoreTeamMemberLimit = true, useAmbientLevel = false, preSpawnSetupCallback = master => {
                master.bodyPrefab = prefab; master.preventGameOver = true;
                foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                // The master's private aiComponents array is emptied through reflection after its
                // AI components are destroyed.
                typeof(CharacterMaster).GetField("aiComponents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(master, Array.Empty<RoR2.CharacterAI.BaseAI>());
                foreach (var driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                // Both initial and main state types become Idle, so a state that finishes or
                // resets returns to Idle.
                foreach (var state in master.GetComponents<EntityStateMachine>()) { state.initialStateType = state.mainStateType = new SerializableEntityStateType(typeof(Idle)); state.SetNextState(new Idle()); }
            } }.Perform();
        }
        /// <summary>
        /// Forces every state machine back to Idle and disables the motor, so the body neither acts
        /// nor moves or falls until a test re-enables it.
        /// </summary>
        static void Freeze(CharacterBody body)
        {
            foreach (var state in body.GetComponents<EntityStateMachine>()) { state.mainStateType = new SerializableEntityStateType(typeof(Idle)); state.SetNextState(new Idle()); }
            if (body.characterMotor) body.characterMotor.enabled = false;
        }
        /// <summary>
        /// Motion frames and queued captures run here, after the frame's Update and animation work.
        /// An exception becomes a failure line instead of breaking later frames, and any captures
        /// still queued run on the next LateUpdate.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                CaptureMotionFrame();
                while (captures.Count > 0) captures.Dequeue()();
            }
            catch (Exception exception) { Check(false, "Capture " + exception); }
        }
        void Check(bool pass, string text)
        {
            if (!pass) failures++;
            string line = (pass ? "PASS " : "FAIL ") + text;
            // Each line is appended and flushed at once, so results recorded so far survive if the
            // process ends abruptly.
            File.AppendAllText(output, line + "\n");
            Plugin.Log.LogInfo(line);
        }
        void Error(string message, string stack, LogType type)
        {
            // Only errors and exceptions count, and nothing is recorded after Finish.
            if (finished || (type != LogType.Exception && type != LogType.Error)) return;
            // Logged errors count only when their stack mentions one of these namespaces or the
            // post-process volume frame; other errors and ones with no stack are ignored.
            if (stack == null || (!stack.Contains("PostProcessLayer+PPVolumeInfo") && !stack.Contains("Zenlelin.Pantheon.") && !stack.Contains("Zenlelin.Habeas.") && !stack.Contains("Zenlelin.Meltatix.") && !stack.Contains("Zenlelin.Asterius.") && !stack.Contains("Zenlelin.Sjorn."))) return;
            // Message and stack together form the key, so a repeating error is reported once.
            if (!errors.Add(message + stack)) return;
            Check(false, message + "\n" + stack);
        }
        void Finish()
        {
            EndMotionCapture();
            // Setting finished stops the log handler and the timeout from adding further failures
            // before the summary line is written.
            finished = true;
            File.AppendAllText(output, "RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures + "\n");
            Application.Quit();
        }
        void OnDestroy() => Application.logMessageReceived -= Error;
    }
}
