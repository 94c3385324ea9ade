/*
 * Records and coordinates one peer's side of a multi-process boss test. On a peer that is neither
 * anchor, host nor in encounter mode, LateUpdate appends one tab-separated row of boss, attack,
 * model and victim state per frame. Read and Record pass short text values between processes
 * through files in `folder`, each framed with a length and SHA-256 trailer so that half-written
 * files read as "". Finish tears down encounter state, publishes a role-specific done file and
 * quits with an exit code. The encounter helpers force config switches on in memory, remember the
 * originals, and put them back in RestoreEncounter.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal sealed partial class BossPeerValidation : MonoBehaviour
    {
        private void LateUpdate()
        {
            // The encounter branch comes before the host check, so a host in encounter mode still
            // traces; only a non-host, non-anchor peer outside encounter mode writes rows below.
            if (anchor || finished || observations == null || !observedBoss) return;
            if (encounter) { TraceEncounterObservation(); return; }
            if (host) return;
            var boss = observedBoss;
            // When the "Weapon" machine is missing or is not in a PrismantleAttackState, `attack`
            // is null and the age and phase columns fall back to -1.
            var weapon = boss.GetComponents<EntityStateMachine>().FirstOrDefault(s => s.customName == "Weapon");
            var attack = weapon ? weapon.state as PrismantleAttackState : null;
            var presentation = boss.GetComponent<PrismantleCombatPresentation>();
            // Leg and shell transforms are cached once found. Until both are found, the model
            // hierarchy, inactive children included, is searched again each frame.
            if ((!observedLeg || !observedShell) && boss.modelLocator && boss.modelLocator.modelTransform)
            {
                var transforms = boss.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true);
                if (!observedLeg) observedLeg = transforms.FirstOrDefault(t => t.name.StartsWith("PrismantleLegArmor ", StringComparison.Ordinal));
                if (!observedShell) observedShell = transforms.FirstOrDefault(t => t.name == "PrismantleOriginalShell");
            }
            var position = boss.transform.position;
            var leg = observedLeg ? observedLeg.position : Vector3.zero;
            var direction = attack == null ? Vector3.zero : attack.Direction;
            // This scans every ProjectileController in the scene each frame and counts those whose
            // name has the crystal prefix.
            var crystals = FindObjectsOfType<ProjectileController>().Count(p => p.name.StartsWith("ZenlelinPrismantleCrystal", StringComparison.Ordinal));
            var fracture = boss.GetComponent<PrismantleFracture>();
            // Each row has 21 columns in a fixed order, and absent objects write "null", 0 or -1
            // in place of their values, so column positions stay stable.
            observations.WriteLine(string.Join("\t", new[]
            {
                Time.frameCount.ToString(),
                Number(Time.realtimeSinceStartup),
                boss.GetComponent<NetworkIdentity>().netId.Value.ToString(),
                weapon && weapon.state != null ? weapon.state.GetType().Name : "null",
                Number(attack == null ? -1f : attack.PresentationAge),
                (attack == null ? -1 : attack.Phase).ToString(),
                Number(presentation ? presentation.PoseWeight : 0f),
                Number(position.x), Number(position.y), Number(position.z),
                Number(observedShell ? observedShell.localPosition.y : 0f),
                Number(leg.x), Number(leg.y), Number(leg.z),
                (fracture && fracture.Fractured).ToString(),
                Number(direction.x), Number(direction.y), Number(direction.z),
                crystals.ToString(),
                (observedVictim ? observedVictim.GetComponent<NetworkIdentity>().netId.Value : 0u).ToString(),
                Number(observedVictim ? observedVictim.healthComponent.health : -1f)
            }));
            // Flushing every 60 frames bounds how many rows a crash can lose, without flushing
            // every frame.
            if (Time.frameCount % 60 == 0) observations.Flush();
        }
        private static string CoordinationHash(string payload)
        {
            // BitConverter gives uppercase byte pairs joined by dashes; once the dashes are
            // removed, the result is 64 uppercase hex characters, which Read compares ordinally.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
        }
        /// <summary>
        /// Missing files, sharing locks, truncated frames and hash mismatches all return "", so
        /// callers cannot tell an empty value from one not yet published. Only locks and bad frames
        /// bump coordinationReadRetries.
        /// </summary>
        private string Read(string name)
        {
            string text;
            try
            {
                // Sharing ReadWrite and Delete lets the writer truncate or recreate the file while
                // it is open here. Any partial content that results is caught by the trailer
                // check.
                using (var stream = new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
            }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
            catch (IOException e)
            {
                // The low 16 bits of HResult carry the Win32 error: 32 is a sharing violation and
                // 33 a lock violation, both transient, while any other IO error is rethrown.
                var code = e.HResult & 0xFFFF;
                if (code != 32 && code != 33) throw;
                coordinationReadRetries++; return "";
            }
            // LastIndexOf picks the final trailer even if the payload contains the trailer text. A
            // missing final "\n" marks a write that has not finished.
            var trailer = text.LastIndexOf(CoordinationTrailer, StringComparison.Ordinal);
            if (trailer < 0 || !text.EndsWith("\n", StringComparison.Ordinal)) { coordinationReadRetries++; return ""; }
            var payload = text.Substring(0, trailer);
            // For value "PASS failures=0", the tail after the trailer is "15:<hash>\n", which
            // splits into ["15", "<hash>"]. Both the length and the hash must match the
            // 15-character payload.
            var parts = text.Substring(trailer + CoordinationTrailer.Length).TrimEnd('\r', '\n').Split(':');
            int length;
            // NumberStyles.None rejects signs and whitespace. The length compared is a UTF-16 char
            // count, the same measure Record writes.
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out length) || length != payload.Length || !string.Equals(parts[1], CoordinationHash(payload), StringComparison.Ordinal))
            { coordinationReadRetries++; return ""; }
            // Trimming happens only after verification, because the hash covers the untrimmed
            // payload.
            return payload.Trim();
        }
        private void Record(string name, string value)
        {
            // The frame is the value, then CoordinationTrailer, then the char length, ":", the
            // hash and a closing newline, the format Read expects.
            var framed = value + CoordinationTrailer + value.Length.ToString(CultureInfo.InvariantCulture) + ":" + CoordinationHash(value) + "\n";
            // The loop makes up to six attempts with 2 ms sleeps between sharing or lock errors.
            // Any other error, or a failure on the sixth attempt, is rethrown.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    // FileMode.Create truncates the file in place, so a reader may briefly see
                    // partial text. That is why Read demands a complete trailer.
                    using (var stream = new FileStream(Path.Combine(folder, name), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(framed);
                    return;
                }
                catch (IOException e)
                {
                    var code = e.HResult & 0xFFFF;
                    if (code != 32 && code != 33 || attempt == 5) throw;
                    coordinationWriteRetries++;
                    Thread.Sleep(2);
                }
            }
            throw new IOException("Bounded coordination publication failed: " + name);
        }
        private void Finish()
        {
            // The `finished` flag makes Finish run once. Each cleanup failure goes through Check
            // instead of throwing, so the result is still recorded afterwards.
            if (finished) return;
            finished = true;
            try { RestoreEncounter(); } catch (Exception e) { Check(false, "encounter cleanup " + e.Message); }
            try { ReleasePeerStartupReferences(); } catch (Exception e) { Check(false, "startup reference cleanup " + e.Message); }
            if (observations != null) { observations.Dispose(); observations = null; }
            // Only the host, while the server is active, destroys the victim and master it
            // spawned.
            if (host && ownedVictim && NetworkServer.active) NetworkServer.Destroy(ownedVictim.gameObject);
            if (host && ownedMaster && NetworkServer.active) NetworkServer.Destroy(ownedMaster.gameObject);
            Write("Coordination framed read retries=" + coordinationReadRetries + " bounded write retries=" + coordinationWriteRetries + "; incomplete/hash-invalid records never acknowledged");
            // `failures` is read after the cleanup steps, so any failure they report through Check
            // can affect the recorded result.
            var result = (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures;
            Write("RESULT " + result + " native localhost dedicated-server/remote-client; native audio checks only when explicitly enabled; audible mix and Steam ownership not tested");
            // The done file is named by role: host, then anchor, otherwise client.
            Record(host ? "host-done.txt" : anchor ? "anchor-done.txt" : "client-done.txt", result);
            // The process exits with code 1 if any failure was counted, and 0 otherwise.
            Application.Quit(failures != 0 ? 1 : 0);
        }
        private void OnDestroy()
        {
            // This repeats cleanup without the `finished` guard. RestoreEncounter nulls what it
            // disposes and clears its collections, so running it after Finish has little left to
            // do.
            RestoreEncounter();
            ReleasePeerStartupReferences();
            Application.logMessageReceived -= Error;
            if (observations != null) observations.Dispose();
            if (audio != null) audio.Dispose();
            if (blur != null) blur.Dispose();
            if (floor) Destroy(floor);
        }
        private void EncounterRequire(bool condition, string message)
        { Check(condition, "REALTP " + message); if (!condition) throw new InvalidOperationException(message); }
        private void SetEncounterConfig(ConfigEntry<bool> entry)
        {
            if (entry == null) throw new InvalidOperationException("Missing fixture config");
            // The original value and the file's SaveOnConfigSet are captured only the first time
            // an entry or file is seen, so repeat calls never overwrite them with true. Turning
            // saving off keeps the forced value out of the config file on disk.
            if (!encounterEntries.Contains(entry)) { encounterEntries.Add(entry); encounterValues.Add(entry.Value); if (!encounterSaveFlags.ContainsKey(entry.ConfigFile)) { encounterSaveFlags.Add(entry.ConfigFile, entry.ConfigFile.SaveOnConfigSet); entry.ConfigFile.SaveOnConfigSet = false; } }
            entry.Value = true;
        }
        private void ConfigureEncounter()
        {
            SetEncounterConfig(PrismantlePlugin.EnableBossMonsters);
            SetEncounterConfig(PrismantlePlugin.EnablePrismantle);
            SetEncounterConfig(PrismantlePlugin.OnOathfall);
            // Forcing Oathfall happens only on the host, and only when the command-line switch is
            // present.
            if (host && Environment.GetCommandLineArgs().Contains("--prismantle-peer-force-oathfall"))
                SetEncounterConfig(PrismantlePlugin.ForceOnOathfall);
            // Another plugin is reached by its GUID, through reflection on a private-or-public
            // instance field and a static method. If the plugin is absent, EncounterRequire throws
            // before either is touched.
            BepInEx.PluginInfo oathfall; EncounterRequire(Chainloader.PluginInfos.TryGetValue("zenlelin.pantheon.oathfall", out oathfall), "matching Oathfall plugin present on this process");
            var type = oathfall.Instance.GetType();
            SetEncounterConfig((ConfigEntry<bool>)type.GetField("enabledFirstStage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oathfall.Instance));
            type.GetMethod("EnsureNativeDependencies", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            Write("REALTP fixture switches enabled in memory only on " + (host ? "dedicated server" : "remote") + "; native authentication unchanged; no Extended/anchor");
        }
        private void RestoreEncounter()
        {
            // Leases and fixtures are disposed and nulled first, and observed clips are published
            // before the visual and bone traces stop.
            if (activeAttackHealthFixture != null) { activeAttackHealthFixture.Dispose(); activeAttackHealthFixture = null; }
            if (activeSetupAiLease != null) { activeSetupAiLease.Dispose(); activeSetupAiLease = null; }
            // Clips are sorted before joining so the published value is stable, whatever order
            // they were seen in.
            if (encounterObservedClips.Count > 0) { var observedClips = string.Join(",", encounterObservedClips.OrderBy(c => c).ToArray()); Write("REALTP actual continuously observed authored clips=" + observedClips + "; Walk/Run only claimed if listed, no forced jump/hit/library-wide performance claim"); Record(host ? "host-observed-clips.txt" : "client-observed-clips.txt", observedClips); encounterObservedClips.Clear(); }
            if (encounterVisual != null) { encounterVisual.Stop(Check); encounterVisual = null; }
            if (encounterBoneTrace != null) { encounterBoneTrace.Dispose(); encounterBoneTrace = null; }
            // Listeners are removed only from directors that still exist. The dictionary is
            // cleared either way.
            foreach (var listener in encounterDirectorListeners) if (listener.Key && listener.Key.onSpawnedServer != null) listener.Key.onSpawnedServer.RemoveListener(listener.Value);
            encounterDirectorListeners.Clear();
            if (encounterRewardHook != null) { encounterRewardHook.Dispose(); encounterRewardHook = null; }
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= EncounterBegin;
            BossGroup.onBossGroupDefeatedServer -= EncounterDefeated;
            // The charge duration is restored only if this code changed it and the teleporter
            // still exists.
            if (encounterTp && encounterTp.holdoutZoneController && encounterDurationChanged)
                encounterTp.holdoutZoneController.baseChargeDuration = encounterOriginalDuration;
            encounterDurationChanged = false;
            if (encounterPlayer && encounterAddedBuff) encounterPlayer.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            encounterAddedBuff = false;
            foreach (var director in encounterDirectors) if (director.Key) director.Key.enabled = director.Value;
            encounterDirectors.Clear();
            // Values are restored by index from the parallel encounterValues list. This happens
            // before SaveOnConfigSet is restored, so putting the originals back does not trigger a
            // save.
            for (var i = encounterEntries.Count - 1; i >= 0; i--) encounterEntries[i].Value = encounterValues[i];
            encounterEntries.Clear(); encounterValues.Clear();
            foreach (var save in encounterSaveFlags) save.Key.SaveOnConfigSet = save.Value;
            encounterSaveFlags.Clear();
        }
        /// <summary>
        /// Both callbacks ignore events from any teleporter or boss group other than the captured
        /// one.
        /// </summary>
        private void EncounterBegin(TeleporterInteraction tp) { if (tp == encounterTp) { encounterBegin = true; Write("REALTP native charging callback tp=" + Net(tp)); } }
        private void EncounterDefeated(BossGroup group) { if (encounterTp && group == encounterTp.bossGroup) { encounterDefeated = true; Write("REALTP native BossGroup defeated"); } }
        /// <summary>
        /// Returns 0 when the component is null or has no NetworkIdentity. 0 is the value the
        /// readiness checks treat as "no network id".
        /// </summary>
        private static uint Net(Component component) { var id = component ? component.GetComponent<NetworkIdentity>() : null; return id ? id.netId.Value : 0; }
        private static PrismantleBeastAssets EncounterAssets(CharacterBody body)
        { var model = body ? body.GetComponent<PrismantleModel>() : null; return model && model.Ready && model.Shell ? model.Shell.GetComponent<PrismantleBeastAssets>() : null; }
        /// <summary>
        /// A body counts as ready once its model and model transform exist. If beast assets are
        /// available, it also needs ready motion, exactly 71 non-null bones and at least one
        /// renderer with a mesh.
        /// </summary>
        private static bool EncounterModelReady(CharacterBody body)
        {
            var model = body ? body.GetComponent<PrismantleModel>() : null;
            if (!model || !model.Ready || !body.modelLocator || !body.modelLocator.modelTransform) return false;
            if (!PrismantleBeastAssets.Available(null)) return true;
            var assets = EncounterAssets(body); return assets && assets.Motion && assets.Motion.Ready && assets.Bones != null && assets.Bones.Length == 71 && assets.Bones.All(b => b) && assets.Renderers != null && assets.Renderers.Any(r => r && r.sharedMesh);
        }
        private IEnumerator EncounterReady()
        {
            // Polls once per frame for up to 50 s of real time. Timing out falls through to
            // EncounterRequire, which records the failure and throws.
            var until = Time.realtimeSinceStartup + 50;
            while ((!SceneInfo.instance || SceneInfo.instance.sceneDef.baseSceneName != "pantheon_oathfall" || !TeleporterInteraction.instance || !ClassicStageInfo.instance) && Time.realtimeSinceStartup < until) yield return null;
            EncounterRequire(SceneInfo.instance && SceneInfo.instance.sceneDef.baseSceneName == "pantheon_oathfall" && TeleporterInteraction.instance && ClassicStageInfo.instance, "actual Oathfall SceneInfo/native teleporter ready");
            // The encounter must run on the real terrain, so a leftover fixture floor, whether
            // tracked or found by name, fails the check.
            EncounterRequire(!floor && !GameObject.Find("PrismantlePeerFixtureFloor"), "no flat fixture floor; original terrain/MapZones retained");
            encounterTp = TeleporterInteraction.instance;
            EncounterRequire(Net(encounterTp) != 0 && encounterTp.bossGroup && encounterTp.bossGroup.combatSquad && encounterTp.holdoutZoneController, "native TP netId, BossGroup, CombatSquad and holdout exist");
            Write("REALTP role=" + (host ? "server" : "remote") + " actualScene=" + SceneInfo.instance.sceneDef.baseSceneName + " stageOrder=" + SceneInfo.instance.sceneDef.stageOrder + " tpNetId=" + Net(encounterTp) + " bossGroupNetId=" + Net(encounterTp.bossGroup) + " squadNetId=" + Net(encounterTp.bossGroup.combatSquad));
        }
    }
}
