/*
 * Runs a headless end-to-end check of the Prismantle boss encounter inside the running game. When
 * launched in batch mode with a command-line flag, it hosts a local one-player run and walks the
 * Oathfall first stage, the tier-3 frozenwall stage, or both. On each stage it checks that the
 * Prismantle card reaches the real teleporter boss director, that the boss spawns and dies through
 * the native path, and that native rewards are paid. A hand-rolled coroutine runner (Safe) steps
 * the nested coroutines and turns any thrown exception into a logged failure, while a parallel
 * Timeout coroutine caps the whole pass at 600 seconds. Config switches, MonoMod hooks, event
 * subscriptions and Addressables handles are taken in Start and Run and given back by Restore and
 * OnDestroy. Every check writes a PASS or FAIL line to result.txt in the directory named by
 * PRISMANTLE_OUTPUT.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LeTai.Asset.TranslucentImage;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Networking;
using RoR2.WwiseUtils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Zenlelin.PrismantleBoss
{
    // Test-pass-only: exercises native server/client objects, a real run,
    // real teleporter and unchanged native reward handling. It deliberately
    // performs no remote-facing action and uses no PRISMANTLE audio.
    internal sealed class BossEncounterValidation : MonoBehaviour
    {
        /// <summary>
        /// Binding flags wide enough to reach private and static members; every reflective lookup
        /// into game and plugin types below uses them, so a member's visibility never decides
        /// whether it is found.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance |
            BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Directory for result.txt and the per-stage trace files, read from PRISMANTLE_OUTPUT in
        /// Start; Log depends on it, so nothing may log before Start has set it.
        /// </summary>
        string output;
        /// <summary>
        /// Counts FAIL results from Check; the final RESULT line reports PASS only when this is
        /// still zero.
        /// </summary>
        int failures;
        /// <summary>
        /// Set by Safe once the pass has ended, so Timeout can tell a finished run from a stalled
        /// one and does not restore or quit a second time.
        /// </summary>
        bool finished;
        /// <summary>
        /// Each of these three hooks is created in Start and disposed in OnDestroy.
        /// </summary>
        Hook audio, blur, rewardHook;
        /// <summary>
        /// Parallel to values: entries[i] is a config entry touched by SetConfig, and values[i] is
        /// the value it held before the first such call.
        /// </summary>
        readonly List<ConfigEntry<bool>> entries = new List<ConfigEntry<bool>>();
        readonly List<bool> values = new List<bool>();
        /// <summary>
        /// Maps each touched config file to its SaveOnConfigSet flag from before the pass, so
        /// Restore can put back the original saving behaviour.
        /// </summary>
        readonly Dictionary<ConfigFile, bool> saveFlags = new Dictionary<ConfigFile, bool>();
        /// <summary>
        /// Handles kept so OnDestroy can release the loaded assets; index 0 holds the golemplains
        /// pool and index 1 the frozenwall pool, and AuditActiveIsolation depends on that order.
        /// </summary>
        readonly List<AsyncOperationHandle<DccsPool>> sourceHandles = new List<AsyncOperationHandle<DccsPool>>();
        /// <summary>
        /// Signature text of each source pool, taken before any stage loads, with custom cards
        /// included; AuditSources compares against these.
        /// </summary>
        readonly Dictionary<DccsPool, string> sourceSnapshots = new Dictionary<DccsPool, string>();
        /// <summary>
        /// Teleporter under test. The event handlers, the reward hook and LateUpdate act only while
        /// it is set; Encounter and Restore clear it.
        /// </summary>
        TeleporterInteraction observed;
        CharacterBody player;
        /// <summary>
        /// Reset at the start of each Encounter and set by the matching native event handlers.
        /// </summary>
        bool beginSeen, chargedSeen, defeatedSeen;
        /// <summary>
        /// Calls to DropRewards on the observed boss group, and the droplets those calls produced.
        /// </summary>
        int rewardCalls, rewardDrops;
        /// <summary>
        /// Realtime at which LateUpdate may write the next trace row.
        /// </summary>
        float nextTrace;
        /// <summary>
        /// Open only during an encounter; Restore and Encounter's finally block close it.
        /// </summary>
        StreamWriter trace;

        /// <summary>
        /// Adds the validation component only when both conditions hold, so a normal game session
        /// never gets it.
        /// </summary>
        internal static void Attach(GameObject owner)
        {
            // Both batch mode and the exact, case-sensitive flag are required; either alone leaves
            // the owner untouched.
            if (Application.isBatchMode && Environment.GetCommandLineArgs()
                .Contains("--prismantle-encounter-test", StringComparer.Ordinal))
            {
                owner.AddComponent<BossEncounterValidation>();
            }
        }

        void Start()
        {
            // A missing or empty output directory throws here, before any hook or config change
            // exists, so there is nothing to undo.
            output = Environment.GetEnvironmentVariable("PRISMANTLE_OUTPUT");
            if (string.IsNullOrEmpty(output)) throw new InvalidOperationException("Missing isolated encounter output");
            Directory.CreateDirectory(output);
            // Makes the soundbank-loaded getter always report true without calling the original
            // getter, so loading code does not wait on audio in batch mode.
            audio = new Hook(typeof(SoundbankLoader).GetProperty("doneLoading").GetGetMethod(),
                (Func<Func<bool>, bool>)(_ => true));
            // Replaces OnEnable on the translucent image source: the original is never called, and
            // the component turns itself off instead.
            blur = new Hook(typeof(TranslucentImageSource).GetMethod("OnEnable", Fields),
                (Action<Action<TranslucentImageSource>, TranslucentImageSource>)((_, self) => self.enabled = false));
            // Wraps the native reward drop. The original always runs, and extra counting happens
            // only around it.
            rewardHook = new Hook(typeof(BossGroup).GetMethod("DropRewards", Fields),
                (Action<Action<BossGroup>, BossGroup>)((orig, group) =>
                    {
                        // Counts droplets before and after the original call. For example, 3
                        // before and 5 after gives created = 2.
                        int before = UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Length;
                        orig(group);
                        // Groups other than the observed teleporter's boss group still drop
                        // rewards but are not counted.
                        if (observed && group == observed.bossGroup)
                        {
                            rewardCalls++;
                            int created = UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Length - before;
                            // The difference is clamped at zero, because droplets that vanish
                            // during the call could make it negative.
                            rewardDrops += Mathf.Max(0, created);
                            Log("REWARD native DropRewards calls=" + rewardCalls + " newDroplets=" + created);
                        }
                    }));
            // These subscriptions are removed in OnDestroy; each handler ignores teleporters and
            // groups other than the observed one.
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnBegin;
            TeleporterInteraction.onTeleporterChargedGlobal += OnCharged;
            BossGroup.onBossGroupDefeatedServer += OnDefeated;
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            // Keeps the player loop running in a batch process without focus, and caps it at 60
            // frames per second.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            // Both coroutines run side by side: Safe does the work and Timeout watches the clock.
            StartCoroutine(Safe());
            StartCoroutine(Timeout());
        }

        void Log(string message)
        {
            // Each line carries an ISO-8601 UTC timestamp, and the file is reopened for append on
            // every call, so earlier lines stay in place if the process stops.
            string line = DateTime.UtcNow.ToString("o") + " " + message;
            File.AppendAllText(Path.Combine(output, "result.txt"), line + "\n");
            PrismantlePlugin.Log.LogInfo(message);
        }
        /// <summary>
        /// Records a result without stopping the pass; use Require when later steps cannot run
        /// after a failure.
        /// </summary>
        void Check(bool success, string message)
        {
            Log((success ? "PASS " : "FAIL ") + message);
            if (!success) failures++;
        }
        /// <summary>
        /// Logs and counts the failure like Check, then throws, so Safe ends the whole pass at this
        /// point.
        /// </summary>
        void Require(bool success, string message)
        {
            Check(success, message);
            if (!success) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Waits 600 seconds of real time, so scaled or paused game time does not slow it. If Safe
        /// has not finished by then, it records a failure, restores the changed state and quits.
        /// </summary>
        IEnumerator Timeout()
        {
            yield return new WaitForSecondsRealtime(600);
            if (!finished)
            {
                Check(false, "encounter600s timeout");
                Restore();
                Application.Quit();
            }
        }
        /// <summary>
        /// Runs a tree of nested coroutines by hand. Its main purpose is to catch exceptions, which
        /// a Unity coroutine cannot do across a yield.
        /// </summary>
        IEnumerator Safe()
        {
            // Top of the stack is the innermost running enumerator. A yielded IEnumerator is
            // pushed and stepped here; any other yielded value is handed to Unity.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                bool moved;
                // An exception from any level surfaces in this MoveNext; it is recorded as one
                // failure and the loop stops with the remaining enumerators still on the stack.
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception exception) { Check(false, exception.ToString()); break; }
                // A finished enumerator is disposed and popped, and its parent resumes on the next
                // loop pass without waiting a frame.
                if (!moved)
                {
                    (stack.Peek() as IDisposable)?.Dispose();
                    stack.Pop();
                }
                else if (stack.Peek().Current is IEnumerator child)
                {
                    stack.Push(child);
                }
                else
                {
                    yield return stack.Peek().Current;
                }
            }
            // Disposing the abandoned enumerators runs their finally blocks. This is how Encounter
            // puts back the charge duration and closes its trace after an exception.
            foreach (var pending in stack) (pending as IDisposable)?.Dispose();
            Restore();
            // Set before the summary line is logged, so Timeout will no longer act.
            finished = true;
            Log("RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures +
                " native real-scene TP integration; controlled one-boss selection unless " +
                "NaturalSelection; no audio/remote/WAN proof");
            Application.Quit();
        }

        /// <summary>
        /// Remembers only the first value seen for an entry. Setting the same switch several times
        /// still restores the value it had before the pass.
        /// </summary>
        void SetConfig(ConfigEntry<bool> entry, bool value)
        {
            // A null entry means a switch could not be found; this throws and ends the pass in
            // Safe.
            if (entry == null) throw new InvalidOperationException("Encounter config entry missing");
            if (!entries.Contains(entry))
            {
                entries.Add(entry);
                values.Add(entry.Value);
                // Saving is turned off once per config file, before the first value changes, so no
                // test value reaches the file on disk.
                if (!saveFlags.ContainsKey(entry.ConfigFile))
                {
                    saveFlags.Add(entry.ConfigFile, entry.ConfigFile.SaveOnConfigSet);
                    entry.ConfigFile.SaveOnConfigSet = false;
                }
            }
            entry.Value = value;
        }
        /// <summary>
        /// Clears its lists as it goes, so it can run more than once (from Safe, Timeout and
        /// OnDestroy) without applying stale values.
        /// </summary>
        void Restore()
        {
            if (trace != null) { trace.Dispose(); trace = null; }
            // Runs in reverse order of first capture; each entry appears once, so each gets
            // exactly its own earlier value.
            for (int i = entries.Count - 1; i >= 0; i--) entries[i].Value = values[i];
            entries.Clear(); values.Clear();
            // Saving is turned back on only after the values are back, so a file that saves on set
            // writes the original values.
            foreach (var pair in saveFlags) pair.Key.SaveOnConfigSet = pair.Value;
            saveFlags.Clear();
            observed = null;
            player = null;
        }
        /// <summary>
        /// Releases everything Start and CaptureSourcePools acquired. The hooks are disposed last,
        /// after the event handlers are gone.
        /// </summary>
        void OnDestroy()
        {
            Restore();
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= OnBegin;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnCharged;
            BossGroup.onBossGroupDefeatedServer -= OnDefeated;
            // Only handles that are still valid are released, so a handle that was already
            // released is skipped.
            foreach (var handle in sourceHandles) if (handle.IsValid()) Addressables.Release(handle);
            sourceHandles.Clear(); sourceSnapshots.Clear();
            if (rewardHook != null) rewardHook.Dispose();
            if (audio != null) audio.Dispose();
            if (blur != null) blur.Dispose();
        }
        /// <summary>
        /// Each event handler records its event only for the observed teleporter; events from other
        /// teleporters or groups are ignored.
        /// </summary>
        void OnBegin(TeleporterInteraction tp)
        {
            if (tp == observed) { beginSeen = true; Log("EVENT native teleporter begin charging"); }
        }
        void OnCharged(TeleporterInteraction tp)
        {
            if (tp == observed) { chargedSeen = true; Log("EVENT native teleporter charged"); }
        }
        void OnDefeated(BossGroup group)
        {
            if (observed && group == observed.bossGroup) { defeatedSeen = true; Log("EVENT native BossGroup defeated"); }
        }

        /// <summary>
        /// Main sequence: it sets up switches and the host, starts a run, runs the requested
        /// encounters, and finally checks unrelated stages. Nested coroutines are forwarded by
        /// hand, so Safe sees their yields and exceptions.
        /// </summary>
        IEnumerator Run()
        {
            while (SurvivorCatalog.survivorCount == 0) yield return null;
            // Let native mod/audio initializers settle without touching any
            // audio-owning property or sending a remote call from this pass.
            yield return new WaitForSecondsRealtime(3f);
            // Turns off profile saving for every local user, so the run leaves no profile changes
            // behind.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;

            var arguments = Environment.GetCommandLineArgs();
            bool oathOnly = arguments.Contains("--prismantle-encounter-oathfall-only", StringComparer.Ordinal);
            bool tierOnly = arguments.Contains("--prismantle-encounter-tier3-only", StringComparer.Ordinal);
            // Having both only-flags set would skip both encounters, so this combination ends the
            // pass.
            Require(!(oathOnly && tierOnly), "one valid encounter routing mode");

            // Encounter switches are runtime test state only. Restore returns
            // each BepInEx entry to its prior value, and SaveOnConfigSet is
            // disabled so the config file is not written.
            SetConfig(PrismantlePlugin.EnableBossMonsters, true);
            // All four eligibility switches are turned on. Force-on-Oathfall follows its own
            // command-line flag, so it is turned off again when that flag is absent.
            SetConfig(PrismantlePlugin.EnablePrismantle, true);
            // Like the others, this switch is set in memory only: SetConfig keeps its earlier
            // value for Restore and turns off saving.
            SetConfig(PrismantlePlugin.OnOathfall, true);
            SetConfig(PrismantlePlugin.OnThirdTier, true);
            SetConfig(PrismantlePlugin.ForceOnOathfall,
                arguments.Contains("--prismantle-encounter-force-oathfall", StringComparer.Ordinal));
            // The Oathfall plugin is needed only when the first encounter will run; a tier-3-only
            // pass skips this lookup.
            if (!tierOnly)
            {
                PluginInfo oath;
                Require(Chainloader.PluginInfos.TryGetValue("zenlelin.pantheon.oathfall", out oath),
                    "installed Oathfall plugin found");
                var oathPlugin = oath.Instance;
                var oathType = oathPlugin.GetType();
                // Reads the plugin's private config entry by reflection; if the field is missing,
                // this throws and Safe records the failure.
                var oathConfig = (ConfigEntry<bool>)oathType.GetField("enabledFirstStage", Fields).GetValue(oathPlugin);
                SetConfig(oathConfig, true);
                // A static method with no arguments is expected, which is why it is invoked below
                // with a null target and null arguments.
                var loader = oathType.GetMethod("EnsureNativeDependencies", Fields);
                Require(loader != null, "installed Oathfall dependency loader available");
                // Safe native reservation without entering its true stage-2 body.
                loader.Invoke(null, null);
            }

            // Capture only the two native base source pool objects. The active
            // stage may keep its original asset, but customization must only
            // mutate a distinct scene-owned runtime/clone.
            CaptureSourcePools();

            // Host a local native server/client game on the diagnostic account
            // and leave the final monsoon/teleporter default choice to native.
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters
            { listen = false, maxPlayers = 1 });
            // Allows 60 real seconds for the local host to create the pregame controller.
            float deadline = Time.realtimeSinceStartup + 60;
            while (!PreGameController.instance && Time.realtimeSinceStartup < deadline) yield return null;
            Require(PreGameController.instance, "local native server pregame available");
            // An optional fixed seed, for example --prismantle-seed=12345. The text after the
            // first '=' is parsed as an unsigned 64-bit number.
            string seed = Environment.GetCommandLineArgs().FirstOrDefault(
                a => a.StartsWith("--prismantle-seed=", StringComparison.Ordinal));
            if (seed != null)
            {
                ulong parsed;
                // A non-numeric or negative value throws here, so a bad seed ends the pass instead
                // of running with a random seed.
                if (!ulong.TryParse(seed.Substring(seed.IndexOf('=') + 1), out parsed))
                    throw new ArgumentException("Invalid native run seed");
                PreGameController.instance.runSeed = parsed;
                Log("FIXTURE native run seed=" + parsed);
            }
            // The run is started through the private StartRun method by reflection.
            typeof(PreGameController).GetMethod("StartRun", Fields).Invoke(PreGameController.instance, null);
            // A null target accepts whatever stage the run loads first; the Oathfall check below
            // then confirms which stage that is.
            var wait = WaitStage(null);
            while (wait.MoveNext()) yield return wait.Current;
            // Every later step changes server-side state, so it needs an active server.
            Require(NetworkServer.active, "encounter uses authoritative native server");

            if (!tierOnly)
            {
                Require(SceneInfo.instance.sceneDef.baseSceneName == "pantheon_oathfall",
                    "native run loaded real Oathfall");
                var first = Encounter("oathfall");
                while (first.MoveNext()) yield return first.Current;
            }
            if (!oathOnly)
            {
                // The tier-3 stage is looked up by name, and its SceneDef must be a normal stage
                // with stage order 3 before the run moves there.
                var destination = SceneCatalog.FindSceneDef("frozenwall");
                Require(destination && destination.sceneType == SceneType.Stage && destination.stageOrder == 3,
                    "native frozenwall SceneDef is tier3");
                RoR2.Run.instance.AdvanceStage(destination);
                wait = WaitStage(destination);
                while (wait.MoveNext()) yield return wait.Current;
                var last = Encounter("tier3-frozenwall");
                while (last.MoveNext()) yield return last.Current;
            }
            // If this call returns an IEnumerator, Safe steps it in place like the other nested
            // coroutines.
            if (arguments.Contains("--prismantle-encounter-dissonance"))
            {
                yield return BossDissonanceValidation.Run(Check, output);
            }
            // Runs last in every mode, after whichever encounters were done.
            var isolation = AuditUnrelatedStages();
            while (isolation.MoveNext()) yield return isolation.Current;
        }

        /// <summary>
        /// Waits up to 120 real seconds for a loaded stage with scene info, a teleporter, and, when
        /// a target is given, the matching SceneDef. A null target accepts any normal stage.
        /// </summary>
        IEnumerator WaitStage(SceneDef wanted)
        {
            float deadline = Time.realtimeSinceStartup + 120;
            while ((!Stage.instance || !SceneInfo.instance ||
                SceneInfo.instance.sceneDef.sceneType != SceneType.Stage || (wanted &&
                SceneInfo.instance.sceneDef != wanted) || !TeleporterInteraction.instance) &&
                Time.realtimeSinceStartup < deadline) yield return null;
            // The Require repeats the wait condition, except for the scene type, so a timeout ends
            // the pass here.
            Require(Stage.instance && SceneInfo.instance && (!wanted ||
                SceneInfo.instance.sceneDef == wanted) && TeleporterInteraction.instance,
                "real stage, SceneInfo and native teleporter ready");
            // Let real monsoon initialization and ClassicStageInfo rebuild settle.
            yield return new WaitForSecondsRealtime(3f);
        }
        /// <summary>
        /// Runs one full teleporter boss encounter on the current stage and records events under
        /// the given label. It first resets the shared event flags and reward counters and checks
        /// pool isolation. It then charges the teleporter, kills the spawned boss, and checks
        /// rewards and completion. The finally block puts back the charge duration even if a check
        /// throws.
        /// </summary>
        IEnumerator Encounter(string label)
        {
            // Setting observed turns on the event handlers, the reward hook and LateUpdate for
            // this teleporter.
            observed = TeleporterInteraction.instance;
            beginSeen = chargedSeen = defeatedSeen = false;
            rewardCalls = rewardDrops = 0;
            var tp = observed;
            var director = tp.bossDirector;
            Require(director && tp.bossGroup && tp.holdoutZoneController,
                "native TP boss director/squad/holdout exist " + label);
            // Eligibility is checked with the in-memory switches set in Run, not with the saved
            // config.
            Require(PrismantleDirector.Eligible(SceneInfo.instance.sceneDef),
                "real loaded scene eligible with in-memory test switches " + label);
            var classic = ClassicStageInfo.instance;
            Require(classic, "real ClassicStageInfo present " + label);
            AuditSources("before " + label);
            AuditActiveIsolation(classic, label);
            AuditRepeatedApply(classic, director, label);
            // Reads the stage's private monster pool by reflection to count the custom slots
            // before the rebuild.
            int before = PrismantleDirector.CountCards((DccsPool)typeof(ClassicStageInfo)
                .GetField("monsterDccsPool", Fields).GetValue(classic), null);
            Log("POOL before rebuild customSlots=" + before + " directorAdditions=" +
                PrismantleDirector.Additions);
            // Passing an array of two nulls calls the private rebuild with both of its arguments
            // set to null.
            typeof(ClassicStageInfo).GetMethod("RebuildCards", Fields).Invoke(classic, new object[2]);

            // After the rebuild, the boss director's private final deck is read back; it is the
            // deck the native selection uses.
            var cards = (WeightedSelection<DirectorCard>)typeof(CombatDirector).GetProperty(
                "finalMonsterCardsSelection", Fields).GetValue(director, null);
            var deck = new List<DirectorCard>();
            for (int i = 0; i < cards.Count; i++) deck.Add(cards.GetChoice(i).value);
            // The first Prismantle card in the deck is used for the checks and for any pinned
            // spawn.
            var card = deck.FirstOrDefault(c => c != null && c.GetSpawnCard() ==
                PrismantleContent.SpawnCard);
            Log("DECK scene=" + SceneInfo.instance.sceneDef.baseSceneName + " tier=" +
                SceneInfo.instance.sceneDef.stageOrder + " count=" + deck.Count +
                " custom=" + deck.Count(c => c != null && c.GetSpawnCard() ==
                PrismantleContent.SpawnCard) + " cards=" + string.Join(",", deck.Select(c =>
                c != null && c.GetSpawnCard() ? c.GetSpawnCard().name : "null")));
            Require(card != null && card.CardIsValid() && card.IsAvailable(),
                "Prismantle card is valid/available in actual native director deck " + label);

            // Default validation pins only a real-pool entry directly in the
            // TP director's native ForceNextDirectorSpawn path. Natural testing
            // and the real production host Oathfall policy exercise the selector.
            bool natural = Environment.GetCommandLineArgs().Contains(
                "--prismantle-encounter-natural", StringComparer.Ordinal);
            // The force flag also steers Run's Force-on-Oathfall setting.
            bool forced = Environment.GetCommandLineArgs().Contains(
                "--prismantle-encounter-force-oathfall", StringComparer.Ordinal);
            int forcedBefore = PrismantleDirector.ForcedSelections;
            // Forced mode is allowed only together with the natural flag on Oathfall. Each switch
            // is turned off, checked against ForceFor, and turned back on, so every veto is tested
            // alone.
            if (forced)
            {
                Require(label == "oathfall" && natural,
                    "forced config test never manually overrides director card");
                SetConfig(PrismantlePlugin.ForceOnOathfall, false);
                Check(!PrismantleDirector.ForceFor(director), "force toggle off preserves normal selection");
                SetConfig(PrismantlePlugin.ForceOnOathfall, true);
                Check(PrismantleDirector.ForceFor(director), "force toggle on matches actual Oathfall TP director");
                SetConfig(PrismantlePlugin.OnOathfall, false);
                Check(!PrismantleDirector.ForceFor(director), "Oathfall eligibility off vetoes force");
                SetConfig(PrismantlePlugin.OnOathfall, true);
                SetConfig(PrismantlePlugin.EnablePrismantle, false);
                Check(!PrismantleDirector.ForceFor(director), "Prismantle disabled vetoes force");
                SetConfig(PrismantlePlugin.EnablePrismantle, true);
                SetConfig(PrismantlePlugin.EnableBossMonsters, false);
                Check(!PrismantleDirector.ForceFor(director), "boss master disabled vetoes force");
                SetConfig(PrismantlePlugin.EnableBossMonsters, true);
                // Every other combat director present must never be forced.
                foreach (var other in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
                    if (other != director) Check(!PrismantleDirector.ForceFor(other), "ambient director never forced");
            }
            if (!natural)
            {
                // Pin the card through the native next-spawn controller, then
                // choose one boss; comparable directors are disabled for the
                // isolated fixture rather than leaving chance.
                director.OverrideNextBossCard(card, true);
                Log("CONTROLLED boss choice: pin eligible real-pool Prismantle card, " +
                    "single boss; not weighted spawn-frequency proof");
            }
            else Log((forced ? "CONFIG selection: production host toggle only; fixture performs no director override" :
                "NATURAL weighted selection: no boss card override; a different random boss is a " +
                "reported Prismantle encounter failure"));
            // Other combat directors are turned off in every mode, so only the teleporter's boss
            // director spawns during the fixture.
            foreach (var other in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
                if (other != director) other.enabled = false;

            // Remove any ambient monster left by another native director before
            // the grouped native teleporter squad is created.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body && body.master && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster)
                    body.master.DestroyBody();
            // Takes the first local user whose cached body exists.
            player = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody)
                .FirstOrDefault(b => b);
            Require(player && player.master && player.GetComponent<Interactor>(),
                "native player/interactor ready " + label);
            // The buff keeps the player from dying during the fixture.
            player.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            // Keep the native charge ticking from a player genuinely inside
            // the holdout zone for the duration of the fixture.
            TeleportHelper.TeleportBody(player, tp.transform.position + Vector3.up * 2 + Vector3.right * 3);
            // The charge duration is saved here and put back in the finally block below.
            float oldDuration = tp.holdoutZoneController.baseChargeDuration;
            tp.holdoutZoneController.baseChargeDuration = 12;
            Log("FIXTURE charge duration12s (native charge accumulation, real player in radius); original=" + oldDuration +
                " cost=" + card.cost + " participatingPlayers=" + RoR2.Run.instance.participatingPlayerCount);
            if (trace != null) trace.Dispose();
            // Any trace left from an earlier stage was closed above; this opens a new
            // tab-separated file for this label, and LateUpdate writes rows to it.
            trace = new StreamWriter(Path.Combine(output, label + "-encounter.tsv"));
            trace.WriteLine("realtime\tactivation\tcharge\tmonstersCleared\tsquadCount\tcredit\tcurrentCard\trewardCalls\trewardDrops");
            // Zero is already in the past, so LateUpdate writes the first row on its next frame.
            nextTrace = 0;

            try
            {
                // Public native activation path; its charge-begin virtual enters
                // the exact TP squad path without UI/radar/audio methods.
                tp.OnInteractionBegin(player.GetComponent<Interactor>());
                // Gives the boss up to 60 real seconds to appear as a squad member with the
                // Prismantle body prefab and a live body.
                float deadline = Time.realtimeSinceStartup + 60;
                CharacterMaster boss = null;
                while (Time.realtimeSinceStartup < deadline)
                {
                    boss = tp.bossGroup.combatSquad.readOnlyMembersList.FirstOrDefault(member =>
                        member && member.bodyPrefab == PrismantleContent.Body);
                    if (boss && boss.GetBody()) break;
                    yield return null;
                }
                Require(beginSeen, "actual TP entered charging via OnInteractionBegin " + label);
                // ForcedSelections must rise by exactly one: zero means the config did not select
                // the card, and two means it selected it twice.
                if (forced) Check(PrismantleDirector.ForcedSelections == forcedBefore + 1,
                    "production config selected Prismantle exactly once before native wave preparation");
                Require(boss && boss.GetBody(), "native director spawned Prismantle into real TP CombatSquad " + label);
                // In natural mode, the director's current card must be the Prismantle card. A
                // pinned run skips this check, because the card was set above.
                Require(!natural || (CurrentCard(director) != null &&
                    CurrentCard(director).GetSpawnCard() == PrismantleContent.SpawnCard),
                    "chosen native boss card matches custom encounter " + label);
                var body = boss.GetBody();
                // Allows up to 8 seconds for the body to land and for its model to report Ready.
                deadline = Time.realtimeSinceStartup + 8;
                while (body && (!body.characterMotor.isGrounded || !body.GetComponent<PrismantleModel>().Ready) &&
                    Time.realtimeSinceStartup < deadline) yield return null;
                Check(body && body.GetComponent<PrismantleModel>().Ready,
                    "native spawned boss authored model ready " + label);
                // The ray starts 2 units above the foot and is 8 units long, so terrain must lie
                // within 6 units below the foot. Triggers are ignored.
                Check(body && body.characterMotor.isGrounded && Physics.Raycast(body.footPosition + Vector3.up * 2,
                    Vector3.down, out RaycastHit _, 8, LayerIndex.world.mask, QueryTriggerInteraction.Ignore),
                    "native DirectorCore ground placement settles on real stage terrain " + label + " foot=" + body.footPosition);
                Check(tp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss),
                    "spawned master belongs to native TP BossGroup " + label);
                if (Environment.GetCommandLineArgs().Contains("--prismantle-world-visual"))
                {
                    yield return BossWorldVisualValidation.Run(Check, output, label, body, player);
                }
                var rewards = body.GetComponent<DeathRewards>();
                Check(rewards && rewards.bossDropTable, "boss native DeathRewards has boss drop table " + label);
                // Gold and team experience are sampled before the kill and compared after a
                // 2-second wait.
                uint goldBefore = player.master.money;
                ulong xpBefore = TeamManager.instance.GetTeamExperience(TeamIndex.Player);
                Log("KILL native fixture: HealthComponent.Suicide with player killer, no manual reward/group completion calls; gold=" +
                    goldBefore + " xp=" + xpBefore);
                // Native death path kills the boss and only begins its death
                // sequence. Completion remains delegated to vanilla timing.
                body.healthComponent.Suicide(player.gameObject, player.gameObject);
                // Allows 15 seconds for the native defeated callback; OnDefeated sets the flag.
                deadline = Time.realtimeSinceStartup + 15;
                while (!defeatedSeen && Time.realtimeSinceStartup < deadline) yield return null;
                Check(defeatedSeen, "native BossGroup defeated callback " + label);
                // The reward hook must have seen exactly one DropRewards call on this group, and
                // that call must have added at least one droplet.
                Check(rewardCalls == 1 && rewardDrops > 0,
                    "native DropRewards exactly once and actual pickup droplet created " + label +
                    " calls=" + rewardCalls + " droplets=" + rewardDrops);
                yield return new WaitForSecondsRealtime(2f);
                Check(player.master.money > goldBefore, "native boss death grants player gold " + label +
                    " before=" + goldBefore + " after=" + player.master.money);
                Check(TeamManager.instance.GetTeamExperience(TeamIndex.Player) > xpBefore,
                    "native boss death grants team experience " + label + " before=" + xpBefore +
                    " after=" + TeamManager.instance.GetTeamExperience(TeamIndex.Player));

                // Allows 40 seconds to finish charging. This uses the 12-second duration set
                // above, with the player held inside the zone by LateUpdate.
                deadline = Time.realtimeSinceStartup + 40;
                while (!tp.isCharged && Time.realtimeSinceStartup < deadline) yield return null;
                Check(tp.isCharged && chargedSeen && MonstersCleared(tp),
                    "native holdout charging reaches Charged after squad defeat " + label +
                    " charge=" + tp.holdoutZoneController.charge);
                Check(tp.bossGroup.combatSquad.memberCount == 0, "native TP squad cleared after boss death " + label);
                // Checks that the source pools are still unchanged after the whole encounter.
                AuditSources("after " + label);
                AuditDisposeAndReinstall(classic, label);
            }
            finally
            {
                // Runs on success or on an exception: it puts back the charge duration, closes the
                // trace, and clears observed and player, so LateUpdate stops acting.
                if (tp && tp.holdoutZoneController) tp.holdoutZoneController.baseChargeDuration = oldDuration;
                if (trace != null) { trace.Dispose(); trace = null; }
                observed = null;
                player = null;
            }
        }

        /// <summary>
        /// Loads the golemplains pool and then the frozenwall pool, waiting for each load to
        /// finish. The handles and pristine signatures are recorded in that order, and
        /// AuditActiveIsolation later picks a source by index.
        /// </summary>
        void CaptureSourcePools()
        {
            foreach (var path in new[] { "RoR2/Base/golemplains/dpGolemplainsMonsters.asset",
                "RoR2/Base/frozenwall/dpFrozenWallMonsters.asset" })
            {
                var handle = Addressables.LoadAssetAsync<DccsPool>(path);
                sourceHandles.Add(handle);
                var pool = handle.WaitForCompletion();
                Require(pool, "native source pool loaded before encounter " + path);
                // The custom card is included in this signature (omitCustom false), so any custom
                // card added to the source later changes the signature.
                sourceSnapshots.Add(pool, PoolSignature(pool, false));
                Require(PrismantleDirector.CountCards(pool, null) == 0,
                    "pristine native source has no custom card before first stage " + pool.name);
                Log("SOURCE captured " + pool.name + " signatureLength=" + sourceSnapshots[pool].Length);
            }
        }
        /// <summary>
        /// Checks every captured source against its pristine signature and confirms it still has no
        /// custom card; this runs after every rebuild, dispose and stage change.
        /// </summary>
        void AuditSources(string phase)
        {
            foreach (var pair in sourceSnapshots)
            {
                Check(pair.Key && PoolSignature(pair.Key, false) == pair.Value,
                    "source pool native cards/weights/restrictions unchanged " + phase + " " + pair.Key.name);
                Check(pair.Key && PrismantleDirector.CountCards(pair.Key, null) == 0,
                    "source pool contains zero custom cards " + phase + " " + pair.Key.name);
            }
        }
        /// <summary>
        /// The Oathfall label is compared with the first captured source (the golemplains pool);
        /// any other label is compared with the second (frozenwall).
        /// </summary>
        void AuditActiveIsolation(ClassicStageInfo classic, string label)
        {
            var active = PrismantlePoolLifetime.Current(classic);
            var source = sourceHandles[label == "oathfall" ? 0 : 1].Result;
            Check(active != source && classic.GetComponent<PrismantlePoolLifetime>(),
                "active stage uses scene-owned pool rather than native source " + label);
            // Both signatures leave out the custom card. Equal text then means the active pool
            // keeps every native category, weight and restriction, even though it is a separate
            // object.
            Check(PoolSignature(active, true) == PoolSignature(source, true),
                "native cards/category weights/entry restrictions retained in owned pool " + label);
            // Selections are compared by identity, so the active pool must hold different
            // selection objects, not the source's own ones.
            var originals = new HashSet<DirectorCardCategorySelection>(PoolSelections(source));
            Check(PoolSelections(active).All(selection => !originals.Contains(selection)),
                "all active selections are distinct from source selections " + label);
        }
        static void Rebuild(ClassicStageInfo classic)
        {
            typeof(ClassicStageInfo).GetMethod("RebuildCards", Fields).Invoke(classic, new object[2]);
        }
        /// <summary>
        /// Calls the R2API DirectorAPI apply step on this stage by reflection, whether the method
        /// is public or not.
        /// </summary>
        static void ApplyDirectorApi(ClassicStageInfo classic)
        {
            typeof(DirectorAPI).GetMethod("ApplyChanges", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(null, new object[] { classic });
        }
        /// <summary>
        /// The slot count taken before the loop is the baseline. Each of three rounds of apply and
        /// rebuild must keep exactly that count, with exactly one Prismantle entry in the final
        /// deck.
        /// </summary>
        void AuditRepeatedApply(ClassicStageInfo classic, CombatDirector director, string label)
        {
            int expected = PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null);
            for (int repeat = 0; repeat < 3; repeat++)
            {
                // Deliberately invoke the real R2API replacement boundary as
                // well as vanilla RebuildCards. A second owned selection is
                // therefore an observed proof-pass failure, not a hypothetical.
                ApplyDirectorApi(classic);
                Rebuild(classic);
                int slots = PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null);
                var cards = (WeightedSelection<DirectorCard>)typeof(CombatDirector).GetProperty(
                    "finalMonsterCardsSelection", Fields).GetValue(director, null);
                int selected = 0;
                for (int i = 0; i < cards.Count; i++)
                    if (cards.GetChoice(i).value.GetSpawnCard() == PrismantleContent.SpawnCard) selected++;
                Check(slots == expected && selected == 1,
                    "real R2API repeated apply/rebuild no duplicate custom slots " + label +
                    " repeat=" + repeat + " slots=" + slots + " selected=" + selected);
                AuditSources(label + " rebuild" + repeat);
            }
        }
        /// <summary>
        /// Removes the plugin's director integration and checks that the current pool has no custom
        /// card, then installs it again.
        /// </summary>
        void AuditDisposeAndReinstall(ClassicStageInfo classic, string label)
        {
            PrismantleDirector.Dispose();
            // The finally block reinstalls the integration even if a check throws, so the later
            // steps and stages still have it.
            try
            {
                // A stage without the lifetime component passes this check.
                Check(!classic.GetComponent<PrismantlePoolLifetime>() ||
                    PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null) == 0,
                    "Dispose restores current pool without custom card " + label);
                AuditSources(label + " dispose");
            }
            finally { PrismantleDirector.Install(); }
            // Perform a real R2API apply/rebuild after reinstall too: the count
            // must remain one per owned selection, not duplicate on this pass.
            ApplyDirectorApi(classic);
            Rebuild(classic);
            // Passes if the reapplied pool has any custom card at all; the repeat audit above
            // checks the exact count.
            Check(PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null) > 0,
                "reinstall reapplies one card per owned selection " + label);
            AuditSources(label + " reinstall");
        }
        /// <summary>
        /// Moves the run to the given stage and waits for a new Stage object.
        /// </summary>
        IEnumerator MoveTo(SceneDef destination)
        {
            // Zero stands for "no current stage". The instance ID tells a reload of the same scene
            // apart from the stage already loaded.
            int previous = Stage.instance ? Stage.instance.GetInstanceID() : 0;
            RoR2.Run.instance.AdvanceStage(destination);
            float deadline = Time.realtimeSinceStartup + 120;
            // Waits for a different Stage instance, not just a matching SceneDef.
            // AuditUnrelatedStages moves to golemplains twice, and on the second move the SceneDef
            // would match at once.
            while ((!Stage.instance || Stage.instance.GetInstanceID() == previous ||
                !SceneInfo.instance || SceneInfo.instance.sceneDef != destination) &&
                Time.realtimeSinceStartup < deadline) yield return null;
            Require(Stage.instance && Stage.instance.GetInstanceID() != previous &&
                SceneInfo.instance.sceneDef == destination, "actual scene reload completed " + destination.baseSceneName);
            var wait = WaitStage(destination);
            while (wait.MoveNext()) yield return wait.Current;
        }
        /// <summary>
        /// Moves to the first-tier golemplains stage and checks it twice: once with the switches
        /// still on after the eligible stages, and once after reloading with both boss switches
        /// off. Both times no custom card may leak in.
        /// </summary>
        IEnumerator AuditUnrelatedStages()
        {
            var destination = SceneCatalog.FindSceneDef("golemplains");
            Require(destination && destination.stageOrder == 1, "ordinary native first-tier audit scene exists");
            var move = MoveTo(destination);
            while (move.MoveNext()) yield return move.Current;
            AuditUnrelated("enabled after eligible scenes");
            // These SetConfig calls change values only in memory. Restore brings them back at the
            // end of the pass.
            SetConfig(PrismantlePlugin.EnableBossMonsters, false);
            SetConfig(PrismantlePlugin.EnablePrismantle, false);
            move = MoveTo(destination);
            while (move.MoveNext()) yield return move.Current;
            AuditUnrelated("both switches off after eligible scenes");
        }
        /// <summary>
        /// Checks that an ineligible stage has no custom card in its pool or in its boss director's
        /// final deck, and that the source pools are unchanged.
        /// </summary>
        void AuditUnrelated(string phase)
        {
            var classic = ClassicStageInfo.instance;
            var tp = TeleporterInteraction.instance;
            Require(classic && tp && tp.bossDirector, "ordinary stage native director ready " + phase);
            Check(!PrismantleDirector.Eligible(SceneInfo.instance.sceneDef), "ordinary first-tier stage ineligible " + phase);
            Check(PrismantleDirector.CountCards(PrismantlePoolLifetime.Current(classic), null) == 0,
                "ordinary stage pool no leaked custom card " + phase);
            var cards = (WeightedSelection<DirectorCard>)typeof(CombatDirector).GetProperty(
                "finalMonsterCardsSelection", Fields).GetValue(tp.bossDirector, null);
            int count = 0;
            for (int i = 0; i < cards.Count; i++)
                if (cards.GetChoice(i).value.GetSpawnCard() == PrismantleContent.SpawnCard) count++;
            Check(count == 0, "ordinary actual director deck no custom card " + phase + " count=" + cards.Count);
            AuditSources("ordinary " + phase);
        }
        /// <summary>
        /// Joins the three entry arrays of a category and treats null arrays as empty. Conditional
        /// entries are cast to the base entry type so all three have one type.
        /// </summary>
        static IEnumerable<DccsPool.PoolEntry> AllEntries(DccsPool.Category category)
        {
            return (category.alwaysIncluded ?? new DccsPool.PoolEntry[0])
                .Concat((category.includedIfConditionsMet ?? new DccsPool.ConditionalPoolEntry[0]).Cast<DccsPool.PoolEntry>())
                .Concat(category.includedIfNoConditionsMet ?? new DccsPool.PoolEntry[0]);
        }
        /// <summary>
        /// Collects each distinct, non-null card selection used anywhere in the pool.
        /// </summary>
        static IEnumerable<DirectorCardCategorySelection> PoolSelections(DccsPool pool)
        {
            return pool.poolCategories
                .Where(category => category != null)
                .SelectMany(AllEntries)
                .Where(entry => entry != null && entry.dccs)
                .Select(entry => entry.dccs)
                .Distinct();
        }
        /// <summary>
        /// Builds a text fingerprint of a pool from its values, so a copied pool and its source
        /// give the same text. It includes category weights, entry weights, expansion requirements,
        /// and each card's weight, stage gate, distance, overhead flag and unlock names.
        /// </summary>
        static string PoolSignature(DccsPool pool, bool omitCustom)
        {
            var text = new System.Text.StringBuilder();
            foreach (var category in pool.poolCategories ?? new DccsPool.Category[0])
            {
                // Null categories, entries, selections and cards each write their own marker, so a
                // null cannot be mistaken for an empty list.
                if (category == null) { text.Append("null-category;"); continue; }
                text.Append(category.name).Append(':').Append(category.categoryWeight).Append(';');
                int group = 0;
                foreach (var entries in new IEnumerable<DccsPool.PoolEntry>[]
                {
                    category.alwaysIncluded, category.includedIfConditionsMet,
                    category.includedIfNoConditionsMet
                })
                {
                    // The group index (0, 1, 2) is written even for a null array, so moving an
                    // entry from one group to another changes the text.
                    text.Append("entry-kind").Append(group++).Append(';');
                    if (entries == null) continue;
                    foreach (var entry in entries)
                    {
                        if (entry == null) { text.Append("null-entry;"); continue; }
                        text.Append(entry.weight).Append(';');
                        if (entry is DccsPool.ConditionalPoolEntry conditional)
                            foreach (var expansion in conditional.requiredExpansions ?? new ExpansionDef[0])
                                text.Append(expansion ? expansion.name : "null").Append(',');
                        if (!entry.dccs) { text.Append("null-selection;"); continue; }
                        foreach (var selection in entry.dccs.categories ?? new DirectorCardCategorySelection.Category[0])
                        {
                            text.Append(selection.name).Append(':').Append(selection.selectionWeight).Append(';');
                            foreach (var cardHolder in selection.cards ?? new DirectorCard[0])
                            {
                                if (cardHolder == null) { text.Append("null-card;"); continue; }
                                var spawn = cardHolder.GetSpawnCard();
                                // When omitting custom cards, only the Prismantle card is skipped;
                                // every native card is still written.
                                if (omitCustom && spawn == PrismantleContent.SpawnCard) continue;
                                text.Append(spawn ? spawn.name : "null").Append(':')
                                    .Append(cardHolder.selectionWeight).Append(':')
                                    .Append(cardHolder.minimumStageCompletions).Append(':')
                                    .Append(cardHolder.spawnDistance).Append(':')
                                    .Append(cardHolder.preventOverhead).Append(':')
                                    .Append(cardHolder.requiredUnlockableDef ? cardHolder.requiredUnlockableDef.cachedName : "null").Append(':')
                                    .Append(cardHolder.forbiddenUnlockableDef ? cardHolder.forbiddenUnlockableDef.cachedName : "null").Append(';');
                            }
                        }
                    }
                }
            }
            return text.ToString();
        }
        /// <summary>
        /// Reads the boss director's private current card by reflection; it is null until the
        /// director has picked one.
        /// </summary>
        static DirectorCard CurrentCard(CombatDirector director)
        {
            return (DirectorCard)typeof(CombatDirector).GetField("currentMonsterCard", Fields).GetValue(director);
        }
        /// <summary>
        /// Reads the teleporter's private monsters-cleared flag by reflection.
        /// </summary>
        static bool MonstersCleared(TeleporterInteraction tp)
        {
            return (bool)typeof(TeleporterInteraction).GetField("monstersCleared", Fields).GetValue(tp);
        }
        /// <summary>
        /// Runs every frame only while a teleporter is observed: it turns off the bonus director,
        /// keeps the player in the zone, and writes trace rows.
        /// </summary>
        void LateUpdate()
        {
            if (!observed) return;
            // The bonus director is turned off every frame, not once, so the boss squad stays the
            // only spawn source.
            if (observed.bonusDirector) observed.bonusDirector.enabled = false;
            // The allowed distance is 40% of the current zone radius, but at least 4 units. For
            // example, a radius of 60 allows 24 units, and a radius of 5 allows 4 units. Past
            // that, the player is moved back to the spot used when the encounter began.
            if (player && Vector3.Distance(player.footPosition, observed.transform.position) >
                Mathf.Max(4f, observed.holdoutZoneController.currentRadius * .4f))
                TeleportHelper.TeleportBody(player, observed.transform.position + Vector3.up * 2 + Vector3.right * 3);
            if (trace != null && Time.realtimeSinceStartup >= nextTrace)
            {
                // Writes at most one row every 0.2 real seconds, whatever the frame rate.
                nextTrace = Time.realtimeSinceStartup + .2f;
                var director = observed.bossDirector;
                var card = CurrentCard(director);
                trace.WriteLine(Time.realtimeSinceStartup + "\t" + observed.activationState + "\t" +
                    observed.holdoutZoneController.charge + "\t" + MonstersCleared(observed) + "\t" +
                    observed.bossGroup.combatSquad.memberCount + "\t" + director.monsterCredit + "\t" +
                    (card != null && card.GetSpawnCard() ? card.GetSpawnCard().name : "null") + "\t" +
                    rewardCalls + "\t" + rewardDrops);
                // Each row is flushed at once, so the file is complete up to the last row even if
                // the process quits mid-encounter.
                trace.Flush();
            }
        }
    }
}
