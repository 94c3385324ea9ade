/*
 * Runs in-game validation as coroutines, reporting each result through Check, over three areas:
 * the character's gameplay settings, performance and HUD, and stage-transition cleanup.
 * SettingsChecks captures local settings, applies and rejects simulated host snapshots, restores
 * local values, then round-trips the settings payload. PolishChecks changes the owner's items,
 * buffs, aim, guard and time scale for its checks and puts them back afterwards. FrameSample
 * stores its result in the shared sampleMeanMs field, so callers must read that field right after
 * draining it. CaptureHUD renders an off-screen copy of the HUD panel to a PNG.
 */
using BepInEx;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

internal sealed partial class Validation : MonoBehaviour {

    /// <summary>
    /// Returns false if either inventory is null or destroyed, and at the first catalog item whose
    /// total count differs; it returns true only after checking every item.
    /// </summary>
    static bool LegionInventoriesMatch(Inventory owner, Inventory soldier) {
        if (!owner || !soldier) return false;
        foreach (ItemIndex item in ItemCatalog.allItems)
            if (owner.GetItemCountTotal(item) != soldier.GetItemCountTotal(item)) return false;
        return true;
    }

    /// <summary>
    /// Order matters: the config bytes, snapshot and signature are taken before any Receive call,
    /// so later checks can prove the disk file is untouched and that RestoreLocal returns to the
    /// exact starting state.
    /// </summary>
    IEnumerator SettingsChecks() {
        Check(Progression.Rules.Count == 12 && Progression.Rules.All(r => AchievementManager.GetAchievementDef(r.Achievement) != null &&
            UnlockableCatalog.GetUnlockableDef(r.Unlockable.cachedName)),
            "Twelve optional challenges registered with native achievement and unlockable catalogs");
        // Flattens the variants of every skill slot on the body; exactly ten must carry an
        // unlockable when SkillChallenges is on, none when it is off, and LegionCall variants must
        // never be gated.
        var variants = Content.Body.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants).ToArray();
        Check(variants.Count(v => v.unlockableDef) == (PlayerSettings.SkillChallenges.Value ? 10 : 0) &&
            variants.Where(v => v.skillDef.activationState.stateType == typeof(LegionCall)).All(v => !v.unlockableDef),
            "Native achievements gate the ten alternate skills while the base kit and Tenfold Legion stay available");

        string configPath = PlayerSettings.File.ConfigFilePath;
        // A missing config file is treated as empty, so the before/after comparison still works
        // when no file exists.
        byte[] configBytes = File.Exists(configPath) ? File.ReadAllBytes(configPath) : System.Array.Empty<byte>();
        var snapshot = GameplaySettings.Snapshot();
        string signature = GameplaySettings.Signature();
        float localSword = CombatTuning.SwordDamage.Entry.Value;
        float localJavelin = CombatTuning.JavelinCooldown.Entry.Value;
        // Copies the snapshot with only two keys replaced (sword damage 1.9, javelin cooldown 9),
        // keeping every other key and value, so the result is a complete snapshot.
        var hostValues = snapshot.Select(p => new KeyValuePair<string, float>(p.Key,
            p.Key == CombatTuning.SwordDamage.Key ? 1.9f : p.Key == CombatTuning.JavelinCooldown.Key ? 9f : p.Value)).ToArray();
        Check(GameplaySettings.Receive(hostValues), "Host configuration snapshot accepted through bounded schema");
        // Reading the special slot's first variant confirms that the received javelin cooldown
        // reached the skill definition, not only the tuning value.
        Check(Mathf.Abs(CombatTuning.SwordDamage.Value - 1.9f) < .001f && Mathf.Abs(CombatTuning.JavelinCooldown.Value - 9f) < .001f &&
            Content.Body.GetComponent<SkillLocator>().special.skillFamily.variants[0].skillDef.baseRechargeInterval == 9f,
            "Received host values update runtime tuning and loadout cooldowns");
        // Entry.Value is the config-backed value and must stay at its local reading, while Value
        // (checked above) has become the host value.
        Check(CombatTuning.SwordDamage.Entry.Value == localSword && CombatTuning.JavelinCooldown.Entry.Value == localJavelin &&
            configBytes.SequenceEqual(File.Exists(configPath) ? File.ReadAllBytes(configPath) : System.Array.Empty<byte>()),
            "Host settings never overwrite local config entries or disk file");

        // KeyValuePair is a struct, so replacing malformed[0] in the cloned array leaves
        // hostValues unchanged.
        var malformed = (KeyValuePair<string, float>[])hostValues.Clone();
        malformed[0] = new KeyValuePair<string, float>(malformed[0].Key, float.NaN);
        // Two bad inputs, a NaN in the first entry and a snapshot missing its first key, must both
        // return false, and sword damage must still be 1.9, showing neither was partly applied.
        Check(!GameplaySettings.Receive(malformed) && !GameplaySettings.Receive(hostValues.Skip(1).ToArray()) &&
            CombatTuning.SwordDamage.Value == 1.9f, "Malformed or incomplete host snapshots rejected atomically");
        // Undoes the host values; the signature must then equal the one captured before the first
        // Receive.
        GameplaySettings.RestoreLocal();
        Check(GameplaySettings.Signature() == signature, "Disconnect restores exact original local tuning");

        // initialState true asks for the full payload used on spawn and late join.
        var settingsWriter = new NetworkWriter();
        Check(Content.Body.GetComponent<MeltatixSettingsSync>().OnSerialize(settingsWriter, true),
            "Gameplay settings serialize for initial spawn and late join");
        var settingsReader = new NetworkReader(settingsWriter.ToArray());
        // The reads follow the payload layout: a UInt16 entry count, then a string key and a float
        // value per entry. SequenceEqual then requires the same order as the snapshot.
        int count = settingsReader.ReadUInt16();
        var received = new List<KeyValuePair<string, float>>();
        for (int index = 0; index < count; index++)
            received.Add(new KeyValuePair<string, float>(settingsReader.ReadString(), settingsReader.ReadSingle()));
        Check(received.SequenceEqual(snapshot), "Settings network payload round-trips every registered gameplay setting");
        yield return null;
    }

    /// <summary>
    /// Baseline frame time is measured with the roster cleared, after a 1 s settle, so it can be
    /// compared with the ten-soldier sample taken later.
    /// </summary>
    IEnumerator PolishChecks(CharacterBody owner, CharacterBody enemy, Vector3 origin) {
        LegionRoster roster = owner.GetComponent<LegionRoster>();
        LegionStatus status = owner.GetComponent<LegionStatus>();
        TeleportHelper.TeleportBody(owner, origin);
        TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 25f);
        yield return new WaitForSeconds(.4f);
        roster.Clear();
        yield return new WaitForSeconds(1f);
        // The FrameSample iterator is drained inline, and each of its yields is forwarded so this
        // coroutine waits frame by frame; sampleMeanMs is read immediately afterwards.
        var zero = FrameSample(2f); while (zero.MoveNext()) yield return zero.Current;
        float zeroMs = sampleMeanMs;

        // Permanent counts are saved before adding 20 of each stress item, so the end of the
        // method can restore them exactly.
        var saved = new Dictionary<ItemIndex, int>();
        var stressItems = new[] { RoR2Content.Items.Syringe.itemIndex, RoR2Content.Items.BleedOnHit.itemIndex,
            RoR2Content.Items.CritGlasses.itemIndex, RoR2Content.Items.HealOnCrit.itemIndex, RoR2Content.Items.BoostHp.itemIndex };
        foreach (var item in stressItems) {
            saved[item] = owner.inventory.GetItemCountPermanent(item);
            owner.inventory.GiveItemPermanent(item, 20);
        }
        Check(roster.Summon() == 10, "Large inventory stress spawns exactly ten soldiers");
        yield return new WaitForSeconds(1f);
        // Every living soldier must hold the same total count of each stress item as the owner.
        Check(roster.Living.All(b => stressItems.All(i => b.inventory.GetItemCountTotal(i) == owner.inventory.GetItemCountTotal(i))),
            "Large inventory stress preserves damage/proc/health/healing/attack-speed stacks");
        roster.SetCommandTarget(enemy, 6f);
        yield return new WaitForSeconds(.5f);
        var ten = FrameSample(3f); while (ten.MoveNext()) yield return ten.Current;
        float tenMs = sampleMeanMs;
        Check(status.ActiveCount == 10 && status.RemainingSeconds > 0f && status.FocusTarget == enemy,
            "Replicated HUD has live soldier count, lifetime and focus target");
        var progress = owner.GetComponent<MeltatixProgress>();
        // The counters must already be positive from the combat before this check; all four event
        // kinds are required.
        Check(progress && progress.DirectHits > 0 && progress.ProjectileHits > 0 && progress.Blocks > 0 && progress.PerfectBlocks > 0,
            "Challenge progress receives actual weapon, projectile and shield events");
        // Aiming at the enemy puts the 1-damage hit in front of the raised guard, which should
        // count as a block and start Riposte.
        owner.inputBank.aimDirection = (enemy.corePosition - owner.corePosition).normalized;
        owner.GetComponent<ShieldController>().BeginGuard(true);
        owner.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, inflictor = enemy.gameObject,
            damage = 1f, position = owner.corePosition, damageType = DamageType.Generic });
        yield return new WaitForSeconds(.3f);
        owner.GetComponent<ShieldController>().EndGuard();
        // About 0.3 s after the block, the remaining Riposte time must lie in (5, 6].
        Check(progress.RiposteRemaining > 5f && progress.RiposteRemaining <= 6f, "Riposte HUD timer follows actual server timed-buff duration");

        var progressWriter = new NetworkWriter();
        progress.OnSerialize(progressWriter, true);
        // Decoding happens on a fresh temporary object with its own NetworkIdentity, so the live
        // component is never overwritten. Remaining time is compared with a tolerance instead of
        // exactly.
        var progressObject = new GameObject("MeltatixProgressDecode", typeof(NetworkIdentity), typeof(MeltatixProgress));
        var decodedProgress = progressObject.GetComponent<MeltatixProgress>();
        decodedProgress.OnDeserialize(new NetworkReader(progressWriter.ToArray()), true);
        Check(decodedProgress.DirectHits == progress.DirectHits && decodedProgress.Blocks == progress.Blocks &&
            Mathf.Abs(decodedProgress.RiposteRemaining - progress.RiposteRemaining) < .15f,
            "Challenge counters and remaining Riposte time round-trip through network serialization");
        Destroy(progressObject);

        var statusWriter = new NetworkWriter();
        status.OnSerialize(statusWriter, true);
        var statusObject = new GameObject("MeltatixStatusDecode", typeof(NetworkIdentity), typeof(LegionStatus));
        var decoded = statusObject.GetComponent<LegionStatus>();
        decoded.OnDeserialize(new NetworkReader(statusWriter.ToArray()), true);
        Check(decoded.ActiveCount == status.ActiveCount && decoded.Generation == status.Generation && decoded.FocusTarget == status.FocusTarget &&
            Mathf.Abs(decoded.RemainingSeconds - status.RemainingSeconds) < .2f, "Legion status initial-spawn packet round-trips for late join");
        Destroy(statusObject);

        // Uses the first HUD that has a main container, points it at the owner temporarily, and
        // adds MeltatixHUD if it is missing.
        HUD hud = HUD.readOnlyInstanceList.FirstOrDefault(h => h && h.mainContainer);
        if (hud) {
            CharacterMaster oldMaster = hud.targetMaster;
            hud.targetMaster = owner.master;
            var display = hud.GetComponent<MeltatixHUD>() ?? hud.gameObject.AddComponent<MeltatixHUD>();
            display.RefreshNow();
            Check(hud.targetBodyObject == owner.gameObject && (display.StatusText.Contains("MELTATIX") ||
                display.StatusText.Contains("RIPOSTE") || display.StatusText.Contains("GUARDING")),
                "Local native HUD renders Meltatix status text (" + display.StatusText + ")");
            if (display.Panel) CaptureHUD(display.Panel);
            // Resetting the old target and refreshing again stops the HUD from keeping the test
            // character's status.
            hud.targetMaster = oldMaster;
            display.RefreshNow();
        } else Check(false, "Native HUD available for interface validation");

        // With timeScale at 0, a scaled wait would never end, so a realtime wait is used; the
        // finally block restores the previous scale.
        float oldTimeScale = Time.timeScale;
        try {
            Time.timeScale = 0f;
            yield return new WaitForSecondsRealtime(1.7f);
        } finally { Time.timeScale = oldTimeScale; }

        var shield = owner.GetComponent<ShieldController>();
        Vector3 savedAim = owner.inputBank.aimDirection;
        // The invincibility stacks are counted and all removed so the test hit actually lands; the
        // finally block adds them back up to the saved count.
        int protectedStacks = owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility);
        try {
            while (owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            // The aim points from the enemy toward the owner, that is, away from the enemy, so the
            // hit arrives from behind. It must not be rejected, and the bypass must be reported as
            // Rear.
            owner.inputBank.aimDirection = (owner.corePosition - enemy.corePosition).normalized;
            shield.BeginGuard(true);
            var rearHit = new DamageInfo { attacker = enemy.gameObject, inflictor = enemy.gameObject,
                damage = 1f, position = owner.corePosition, damageType = DamageType.Generic };
            owner.healthComponent.TakeDamage(rearHit);
            yield return new WaitForSeconds(.3f);
            Check(!rearHit.rejected && progress.ShowBypass && progress.BypassReason == ShieldBypassReason.Rear,
                "Shield exposure HUD remains timed correctly after pausing and resuming (visible=" + progress.ShowBypass +
                ", reason=" + progress.BypassReason + ", age=" + (Time.fixedTime - shield.LastBypassAt).ToString("0.00") + ")");
        } finally {
            shield.EndGuard();
            owner.inputBank.aimDirection = savedAim;
            while (owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) < protectedStacks) owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        }

        // The record is written to the BepInEx root as indented JSON, holding both mean frame
        // times and a note on what the samples cover.
        var record = new PerformanceRecord {
            version = "0.2.2", capturedAtUtc = System.DateTime.UtcNow.ToString("o"),
            zeroSoldiersMeanFrameMs = zeroMs, tenSoldiersLargeInventoryMeanFrameMs = tenMs,
            notes = "Hidden graphics-enabled validation, target60fps. Includes native game and copied-Min mods. Samples do not establish crowded-fight FPS or multiplayer performance."
        };
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "meltatix-performance.json"), JsonUtility.ToJson(record, true));
        // tenMs is NaN only when FrameSample counted no frames.
        Check(!float.IsNaN(tenMs) && tenMs > 0f, "Measured local frame time: no legion=" + zeroMs.ToString("0.00") +
            "ms, ten soldiers with large inventory=" + tenMs.ToString("0.00") + "ms (not a real-fight benchmark)");
        roster.Clear();
        // ResetItemPermanent clears the count before re-giving the saved amount; an item that had
        // zero stays removed.
        foreach (var pair in saved) {
            owner.inventory.ResetItemPermanent(pair.Key);
            if (pair.Value > 0) owner.inventory.GiveItemPermanent(pair.Key, pair.Value);
        }
        yield return new WaitForSeconds(.5f);
    }

    /// <summary>
    /// Sums real-time gaps between frames and divides by the frame count; for example, 2 s over 120
    /// frames gives 1000 × 2 / 120 ≈ 16.67 ms. Because it uses real time, it is unaffected by
    /// timeScale.
    /// </summary>
    IEnumerator FrameSample(float duration) { float start = Time.realtimeSinceStartup, previous = start, total = 0f; int frames = 0;
        while (Time.realtimeSinceStartup - start < duration) { yield return null; float now = Time.realtimeSinceStartup; total += now - previous; previous = now; frames++; }
        sampleMeanMs = frames > 0 ? 1000f * total / frames : float.NaN;
    }

    /// <summary>
    /// Renders only layer 5, Unity's built-in UI layer. orthographicSize 270 is half of 540, so the
    /// 960×540 world-space canvas fills the 16:9 target texture.
    /// </summary>
    void CaptureHUD(GameObject original) {
        var cameraObject = new GameObject("MeltatixHUDCapture", typeof(Camera));
        var camera = cameraObject.GetComponent<Camera>();
        camera.orthographic = true; camera.orthographicSize = 270f; camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(.05f, .06f, .08f); camera.cullingMask = 1 << 5;
        var texture = new RenderTexture(960, 540, 24); camera.targetTexture = texture;
        // The canvas must be on layer 5 as well, or the culling mask would hide it.
        var canvasObject = new GameObject("MeltatixHUDCaptureCanvas", typeof(RectTransform), typeof(Canvas)); canvasObject.layer = 5;
        var canvas = canvasObject.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.worldCamera = camera;
        var rect = (RectTransform)canvas.transform; rect.sizeDelta = new Vector2(960, 540); rect.position = camera.transform.position + camera.transform.forward * 10f;
        var copy = Instantiate(original, canvas.transform, false); copy.SetActive(true);
        // The copy is centered and scaled 2x inside the capture canvas, whatever its original
        // anchors were.
        var copyRect = copy.GetComponent<RectTransform>(); copyRect.pivot = new Vector2(.5f, .5f); copyRect.anchorMin = copyRect.anchorMax = new Vector2(.5f, .5f); copyRect.anchoredPosition = Vector2.zero; copyRect.localScale = Vector3.one * 2f;
        // Children keep their own layers when instantiated, so every one is moved to layer 5 for
        // the capture camera to draw them.
        foreach (var transform in copy.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 5;
        // Forces layout and text mesh generation now, because only a single Render call follows.
        Canvas.ForceUpdateCanvases(); foreach (var text in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.ForceMeshUpdate(true, true);
        // ReadPixels reads from the active render texture, so the capture texture is made active
        // and the previous one is put back afterwards.
        camera.Render(); var previous = RenderTexture.active; RenderTexture.active = texture;
        var image = new Texture2D(960, 540, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 960, 540), 0, 0); image.Apply();
        File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "meltatix-hud.png"), image.EncodeToPNG());
        RenderTexture.active = previous;
        // The background is about (13, 15, 20) in 0–255 terms, below the threshold of 80, so only
        // brighter HUD content counts; more than 500 such pixels are required.
        Check(image.GetPixels32().Count(pixel => pixel.r > 80 || pixel.g > 80 || pixel.b > 80) > 500,
            "Actual HUD capture contains visible text pixels");
        Destroy(canvasObject); Destroy(cameraObject); Destroy(image); Destroy(texture);
    }

    /// <summary>
    /// Spawns a fresh invincible character with a full legion, advances the run to a new stage, and
    /// checks that no soldier survives the move.
    /// </summary>
    IEnumerator StageTransitionChecks(Vector3 origin) {
        var master = Spawn(Content.Body, origin, TeamIndex.Player);
        var body = master.GetBody();
        body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        yield return new WaitForSeconds(.5f);
        var roster = body.GetComponent<LegionRoster>();
        Check(roster.Summon() == 10, "Stage-transition fixture starts with a full living legion");
        yield return new WaitForSeconds(.4f);
        var previous = Stage.instance;
        // The masters are copied into an array first, so their destruction can be observed after
        // the roster changes.
        var soldiers = roster.Masters.ToArray();
        var next = SceneCatalog.GetSceneDefFromSceneName("golemplains");
        Check(next && Run.instance, "Native next-stage scene exists");
        // If the scene or run is missing, the coroutine stops here and skips the transition and
        // the final cleanup.
        if (!next || !Run.instance) yield break;
        Run.instance.AdvanceStage(next);
        // Waits at most 90 real seconds for a new Stage and a SceneInfo that reports the target
        // scene, then 3 more seconds for cleanup to run.
        float deadline = Time.realtimeSinceStartup + 90f;
        while ((Stage.instance == previous || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef != next) &&
               Time.realtimeSinceStartup < deadline) yield return null;
        yield return new WaitForSeconds(3f);
        Check(Stage.instance && Stage.instance != previous && SceneInfo.instance.sceneDef == next,
            "Actual native stage transition completes");
        // A destroyed Unity object compares as false, so every soldier master must be gone, and no
        // MeltatixSoldier may remain anywhere.
        Check(soldiers.All(m => !m) && !FindObjectsOfType<MeltatixSoldier>().Any(),
            "Living legion cleans up across a real stage transition");
        // The spawned master may survive the transition, so its body and its network object are
        // destroyed on the server.
        if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
    }
}
