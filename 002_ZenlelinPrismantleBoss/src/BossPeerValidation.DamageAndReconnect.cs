/*
 * Runs a host-and-client check of the Prismantle boss: one claw hit on a networked Player-team
 * Merc, and a client that drops mid-attack and rejoins the same run. Each host coroutine gets a
 * step number from Send and waits on WaitAck for labels such as ready, done or offline. The
 * matching client coroutine watches replicated state and answers through Ack. Reconnect also
 * passes step|bodyId through the rejoin-invite.txt record and step|rejoined|result through
 * ack.txt. Audio and Beast bone tracing write diagnostics, and the client's outcomes come from
 * whether failures stayed the same since the coroutine began.
 */
namespace Zenlelin.PrismantleBoss;
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using EntityStates;
using HG;
using HG.AssetLoading;
using HG.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

internal sealed partial class BossPeerValidation : MonoBehaviour
{
    /// <summary>
    /// Fixture height; CreateFloor puts the floor's top face exactly at this point.
    /// </summary>
    private static readonly Vector3 Origin = new(0f, 1500f, 0f);
    /// <summary>
    /// Reflection handle on a private CharacterBody field; GetField yields null if the field is not
    /// present.
    /// </summary>
    private static readonly FieldInfo NativeStatsDirty = typeof(CharacterBody).GetField("statsDirty", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo NativeTimedBuffs = typeof(CharacterBody).GetField("timedBuffs", BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly List<AssetOrDirectReference<GameObject>> peerStartupLobbyReferences = new();
    /// <summary>
    /// Ordinal comparison, so clip names that differ only by case or culture stay distinct.
    /// </summary>
    private readonly HashSet<string> encounterObservedClips = new(StringComparer.Ordinal);
    private readonly Dictionary<CombatDirector, UnityEngine.Events.UnityAction<GameObject>> encounterDirectorListeners = new();
    private readonly List<ConfigEntry<bool>> encounterEntries = new();
    private readonly List<bool> encounterValues = new();
    private readonly Dictionary<ConfigFile, bool> encounterSaveFlags = new();
    private readonly Dictionary<CombatDirector, bool> encounterDirectors = new();
    /// <summary>
    /// Event names already logged as playing, so each event name is reported at most once.
    /// </summary>
    private readonly HashSet<string> activeScavEvents = new();
    private void ObserveScavAudio(CharacterBody body)
    {
        // Skips headless runs, an uninitialised sound engine and destroyed bodies, since the
        // native queries below need a live engine and game object.
        if (Application.isBatchMode || !AkSoundEngine.IsInitialized() || !body) return;
        var presentation = body.GetComponent<PrismantleCombatPresentation>();
        // Nothing to confirm without a presentation and a nonzero last playing id, and an event
        // name already in the set is not checked again.
        if (!presentation || presentation.LastAudioPlayingId == 0 || activeScavEvents.Contains(presentation.LastAudioEvent)) return;
        var ids = new uint[16];
        // count goes in as the buffer capacity of 16, and the engine call updates it through ref.
        var count = (uint)ids.Length;
        var result = AkSoundEngine.GetPlayingIDsFromGameObject(body.gameObject, ref count, ids);
        var eventId = AkSoundEngine.GetEventIDFromPlayingID(presentation.LastAudioPlayingId);
        // Math.Min keeps Take inside the 16-slot buffer even if count came back larger. The event
        // counts as active only if its playing id is on this body's object and belongs to the
        // event named by LastAudioEvent.
        if (result == AKRESULT.AK_Success && ids.Take((int)Math.Min(count,16u)).Contains(presentation.LastAudioPlayingId) &&
            eventId == AkSoundEngine.GetIDFromString(presentation.LastAudioEvent))
        {
            activeScavEvents.Add(presentation.LastAudioEvent);
            Write("AUDIO native active voice event=" + presentation.LastAudioEvent + " playingId=" +
                presentation.LastAudioPlayingId + " eventId=" + eventId + " result=" + result +
                " No_Output diagnostic; not audible-mix proof");
        }
    }
    private void TraceEncounterBones(CharacterBody body)
    {
        // At most 1800 samples, one per 0.1 s of real time, so a full trace covers about 180 s.
        if (encounterBoneSamples >= 1800 || Time.realtimeSinceStartup < encounterNextBoneSample) return;
        encounterNextBoneSample = Time.realtimeSinceStartup + .1f;
        var rig = EncounterAssets(body);
        if (!rig || rig.Bones == null || rig.BoneNames == null) return;
        // The trace writer is made on the first accepted sample, with a host or client file name
        // and the header row written once.
        if (encounterBoneTrace == null)
        {
            encounterBoneTrace = new(Path.Combine(folder, host ? "host-encounter-beast-bones.tsv" : "client-encounter-beast-bones.tsv"), false);
            encounterBoneTrace.WriteLine("frame\trealtime\tbodyNetId\tclip\tclipNormalizedTime\tcontactCalibrated\tboneIndex\tboneName\tlocalX\tlocalY\tlocalZ\tlocalQx\tlocalQy\tlocalQz\tlocalQw\tlocalScaleX\tlocalScaleY\tlocalScaleZ\tactualBoneMatrixFinite");
            Write("REALTP actual Beast local bone samples; native Animator/PoseWeight are not deformation evidence; no image/visibility claim");
        }
        encounterBoneSamples++;
        var motion = rig.Motion;
        for (var i = 0; i < rig.Bones.Length && i < rig.BoneNames.Length; i++)
        {
            var bone = rig.Bones[i];
            if (!bone) continue;
            var p = bone.localPosition; var r = bone.localRotation; var s = bone.localScale;
            // Bone-to-root transform: the root's world-to-local matrix times the bone's
            // local-to-world matrix gives the bone's pose in rig-root space.
            var aggregate = rig.Root.transform.worldToLocalMatrix * bone.localToWorldMatrix;
            // The finite column is true only if all 16 matrix entries pass
            // PrismantleBeastAssets.Finite.
            var finite = true; for (var k = 0; k < 16; k++) finite &= PrismantleBeastAssets.Finite(aggregate[k]);
            encounterBoneTrace.WriteLine(Time.frameCount + "\t" + Number(Time.realtimeSinceStartup) + "\t" + Net(body) + "\t" + (motion ? motion.ActiveClip : "none") + "\t" + Number(motion ? motion.NormalizedTime : -1f) + "\t" + (motion && motion.ContactCalibrated) + "\t" + i + "\t" + rig.BoneNames[i] + "\t" + Number(p.x) + "\t" + Number(p.y) + "\t" + Number(p.z) + "\t" + Number(r.x) + "\t" + Number(r.y) + "\t" + Number(r.z) + "\t" + Number(r.w) + "\t" + Number(s.x) + "\t" + Number(s.y) + "\t" + Number(s.z) + "\t" + finite);
        }
        // Flushes every 60th sample (60, 120, …), so at most 59 samples sit buffered.
        if (encounterBoneSamples % 60 == 0) encounterBoneTrace.Flush();
    }
    /// <summary>
    /// Ready means the PrismantleModel reports Ready and exactly 16 MeshFilters under the model
    /// have names starting with "PrismantleLegArmor " (trailing space included). Fifteen or
    /// seventeen pieces both fail.
    /// </summary>
    private static bool ModelReady(CharacterBody body)
    {
        var instance = body ? body.GetComponent<PrismantleModel>() : null;
        return instance && instance.Ready && body.modelLocator && body.modelLocator.modelTransform &&
            body.modelLocator.modelTransform.GetComponentsInChildren<MeshFilter>()
                .Count(m => m.name.StartsWith("PrismantleLegArmor ", StringComparison.Ordinal)) == 16;
    }
    private void CreateFloor()
    {
        // Idempotent: a floor that already exists is kept.
        if (floor) return;
        floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "PrismantlePeerFixtureFloor";
        floor.layer = LayerIndex.world.intVal;
        // The cube is 1 unit tall and centred 0.5 below Origin, so its top sits at y = 1500 with a
        // 180 by 180 footprint.
        floor.transform.position = Origin - Vector3.up * .5f;
        floor.transform.localScale = new Vector3(180f, 1f, 180f);
    }
    private IEnumerator HostDamage(CharacterBody boss, EntityStateMachine weapon, uint bodyId)
    {
        // Spawns the victim on the Player team so the boss claw can hurt it. The master is swapped
        // to a Merc body, game over is blocked, and its AI is disabled so it neither moves nor
        // attacks.
        ownedVictim = new MasterSummon
        {
            masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
            position = boss.footPosition + Vector3.forward * 7 + Vector3.up,
            rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Player,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = false,
            preSpawnSetupCallback = master =>
            {
                master.bodyPrefab = BodyCatalog.FindBodyPrefab("MercBody");
                master.preventGameOver = true;
                foreach (var brain in master.GetComponents<BaseAI>()) brain.enabled = false;
            }
        }.Perform();
        // Waits up to 10 s for the body. The loop also stops if the master itself is destroyed.
        var deadline = Time.realtimeSinceStartup + 10;
        while (ownedVictim && !ownedVictim.GetBody() && Time.realtimeSinceStartup < deadline) yield return null;
        var target = ownedVictim ? ownedVictim.GetBody() : null;
        Check(target, "damage fixture native Player-team Merc body spawned");
        if (!target) yield break;
        // 100000 health with no level growth, and zero armor and regen, so the health drop equals
        // the raw claw damage.
        target.baseMaxHealth = 100000; target.levelMaxHealth = 0; target.baseArmor = target.levelArmor = target.baseRegen = target.levelRegen = 0;
        // RecalculateStats must run before health is set, or maxHealth would still hold the old
        // value.
        target.RecalculateStats(); target.healthComponent.Networkhealth = target.maxHealth;
        if (target.characterMotor) { target.characterMotor.velocity = Vector3.zero; target.characterMotor.enabled = false; }
        // Frozen motor and Idle states keep the victim at the spot it is teleported to.
        foreach (var machine in target.GetComponents<EntityStateMachine>()) machine.SetNextState(new Idle());
        TeleportHelper.TeleportBody(target, boss.footPosition + Vector3.forward * 7 + Vector3.up);
        // Moves physics to the teleported position at once, so the claw's hit check finds the
        // victim this frame.
        Physics.SyncTransforms();
        // Zero crit keeps the hit from doubling, which keeps the expected value fixed.
        boss.baseCrit = 0; boss.RecalculateStats();
        boss.inputBank.aimDirection = Vector3.forward;
        var bodyNet = target.GetComponent<NetworkIdentity>().netId.Value;
        var step = Send("damage-" + bodyNet, bodyId);
        // Attacks only after the client confirms it sees the victim with full health, so the
        // client has a before value to compare.
        yield return WaitAck(step, "ready", 15);
        var before = target.healthComponent.health;
        var claw = new Shatterclaw();
        weapon.SetNextState(claw);
        yield return WaitAck(step, "done", 10);
        var damage = before - target.healthComponent.health;
        // Expected claw damage is 2.5 × boss.damage, e.g. 40 damage gives 100. The measured drop
        // must be within 1 and come from one hit.
        var expected = boss.damage * 2.5f;
        var pass = claw.DamageHitCount == 1 && Mathf.Abs(damage - expected) < 1f;
        Check(pass,
            "server authoritative claw hits networked Player-team Merc once; hits=" + claw.DamageHitCount + " hpBefore=" + before + " hpAfter=" + target.healthComponent.health + " damage=" + damage + " expected=" + expected);
        // Destroys the body, then the master object if it still exists, and clears the reference.
        if (ownedVictim) { ownedVictim.DestroyBody(); if (ownedVictim)NetworkServer.Destroy(ownedVictim.gameObject); ownedVictim = null; }
    }
    private IEnumerator ClientDamage(int step, CharacterBody boss, uint victimId)
    {
        var initialFailures = failures;
        var deadline = Time.realtimeSinceStartup + 12;
        GameObject go = null; CharacterBody target = null;
        // Up to 12 s for the victim to replicate with at least 99999 health, which confirms the
        // 100000 value reached this peer.
        while (Time.realtimeSinceStartup < deadline)
        {
            go = ClientScene.FindLocalObject(new NetworkInstanceId(victimId));
            target = go ? go.GetComponent<CharacterBody>() : null;
            if (target && target.healthComponent && target.healthComponent.health >= 99999) break;
            yield return null;
        }
        Check(target && target.healthComponent && target.healthComponent.health >= 99999,
            "remote native HealthComponent receives 100k Player-team Merc fixture health");
        // Acks both labels as failed so the host moves on instead of waiting out both timeouts.
        if (!target) { Ack(step, "ready", false); Ack(step, "done", false); yield break; }
        observedVictim = target;
        var before = target.healthComponent.health; var previous = before; var decreases = 0;
        EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon");
        Shatterclaw observedClaw = null;
        Ack(step, "ready", true);
        deadline = Time.realtimeSinceStartup + 7;
        // Counts each frame where health fell by more than 0.01. Once a Shatterclaw has been seen
        // and the weapon has left it, the loop ends.
        while (boss && target && Time.realtimeSinceStartup < deadline)
        {
            if (weapon.state is Shatterclaw claw) observedClaw = claw;
            float health = target.healthComponent.health;
            if (health < previous - .01f) decreases++;
            previous = health;
            if (observedClaw != null && weapon.state is not Shatterclaw) break;
            yield return null;
        }
        // A 0.3 s grace period catches a health update that arrives after the claw state ended.
        yield return new WaitForSecondsRealtime(.3f);
        if (target && target.healthComponent.health < previous - .01f) decreases++;
        var damage = target ? before - target.healthComponent.health : -1;
        var expected = boss.damage * 2.5f;
        var remoteClawHitCount = observedClaw == null ? -1 : observedClaw.DamageHitCount;
        // The client copy of the claw must record zero hits, since only the server applies damage.
        // -1 in the message means no claw was seen.
        Check(observedClaw != null && observedClaw.DamageHitCount == 0,
            "remote claw state never applies client-side damage; local victim count=" + remoteClawHitCount);
        // Passes only if health changed exactly once and the drop matches the server's expected
        // value within 1.
        Check(target && decreases == 1 && Mathf.Abs(damage - expected) < 1,
            "remote native health agrees with one server claw hit; changes=" + decreases +
            " hpBefore=" + before + " hpAfter=" + (target ? target.healthComponent.health : -1) +
            " damage=" + damage + " expected=" + expected);
        Ack(step, "done", failures == initialFailures);
    }
    private static int ReadyRemoteCount()
    {
        // Counts remote peers that are ready, authenticated and bound to a NetworkUser. The host's
        // local connection is excluded.
        return NetworkServer.connections.Count(c => c != null && !Util.ConnectionIsLocal(c)
            && c.isReady && ServerAuthManager.FindAuthData(c) != null &&
            NetworkUser.readOnlyInstancesList.Any(u => u && u.connectionToClient == c));
    }
    private IEnumerator HostReconnect(CharacterBody boss, EntityStateMachine weapon, uint bodyId)
    {
        var originalRun = Run.instance;
        var originalRunId = originalRun ? originalRun.GetInstanceID() : 0;
        // One remote must stay connected while the other drops, so two are needed. With fewer, the
        // coroutine logs BLOCKED and stops.
        Check(ReadyRemoteCount() >= 2, "latejoin starts with two real authenticated remote clients");
        if (ReadyRemoteCount() < 2)
        {
            Write("BLOCKED latejoin requires a second distinct authenticated platform account; no identity rewriting/auth bypass and no sole-client disconnect attempted. Connected-peer tests do not establish reconnect coverage.");
            yield break;
        }
        var covered = false;
        // Up to three attempts, ending early once an attempt returns PASS.
        for (var attempt = 0; attempt < 3 && !covered; attempt++)
        {
        var step = Send("reconnect", bodyId);
        yield return WaitAck(step, "ready", 15);
        boss.inputBank.aimDirection = Vector3.forward;
        // Starts a volley so the client can disconnect during its windup.
        weapon.SetNextState(new PrismVolley());
        yield return WaitAck(step, "offline", 45);
        var anchorV = originalRun && Run.instance == originalRun && Stage.instance;
        var bossV = boss && boss.GetComponent<NetworkIdentity>().netId.Value == bodyId;
        // While the client is offline, the run and stage must be unchanged and the boss must keep
        // its netId, with exactly one remote left.
        var remainsV = anchorV && bossV && ReadyRemoteCount() == 1;
        Check(remainsV,
            "native anchor keeps original stage/run and preexisting boss alive while primary offline; runId=" +
            originalRunId + " bodyNetId=" + bodyId + " remotes=" + ReadyRemoteCount());
        if (!anchorV || !bossV) yield break;
        boss.inputBank.aimDirection = Vector3.forward;
        weapon.SetNextState(new PrismVolley());
        // The invite holds only the step and the boss netId. The client waits for it before
        // rejoining.
        Record("rejoin-invite.txt", step + "|" + bodyId);
        var waitUntil = Time.realtimeSinceStartup + 65;
        var result = "";
        // Polls up to 65 s for ack.txt to read step|rejoined|result. Whenever the weapon is not in
        // an attack, a new volley starts so the rejoining client's first snapshot likely lands
        // mid-attack.
        while (boss && Time.realtimeSinceStartup < waitUntil)
        {
            var parts = Read("ack.txt").Split('|');
            if (parts.Length == 3 && parts[0] == step.ToString() && parts[1] == "rejoined")
            {
                result = parts[2];
                break;
            }
            if (weapon.state is not PrismantleAttackState)
            {
                boss.inputBank.aimDirection = Vector3.forward;
                weapon.SetNextState(new PrismVolley());
            }
            yield return null;
        }
        // PASS ends the attempts, RETRY tries again, and FAIL or an empty result (timeout) stops
        // the loop.
        Check(result is "PASS" or "RETRY", "native rejoin acknowledgement attempt=" + attempt + " result=" + result);
        covered = result == "PASS";
        Check(originalRun && Run.instance == originalRun && Stage.instance && boss &&
            boss.GetComponent<NetworkIdentity>().netId.Value == bodyId && ReadyRemoteCount() >= 2,
            "native rejoin returns to unchanged live server run/boss identifiers; runId=" + originalRunId + " bodyNetId=" + bodyId);
        if (result is "FAIL" or "") break;
        // Between attempts it waits up to 4 s for the current attack to end, then 2 s more.
        waitUntil = Time.realtimeSinceStartup + 4;
        while (weapon.state is PrismantleAttackState && Time.realtimeSinceStartup < waitUntil) yield return null;
        yield return new WaitForSecondsRealtime(2);
        }
        Check(covered, "latejoin captured native existing attack snapshot age above0.1s within three attempts");
        var finalStep = Send("latejoin-finalize", bodyId);
        yield return WaitAck(finalStep, "done", 10);
    }
    private IEnumerator ClientReconnect(int step, CharacterBody beforeBoss, uint bodyId)
    {
        var initialFailures = failures;
        var manager = NetworkManagerSystem.singleton;
        EntityStateMachine weapon = beforeBoss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon");
        var deadline = Time.realtimeSinceStartup + 6;
        var sawWindup = false;
        while (beforeBoss && Time.realtimeSinceStartup < deadline)
        {
            // Waits up to 6 s for a volley between 0.15 s of presentation age and its Windup, so
            // the drop happens mid-windup.
            if (weapon.state is PrismVolley volley && volley.PresentationAge > .15f && volley.PresentationAge < volley.Windup)
            {
                sawWindup = true;
                break;
            }
            yield return null;
        }
        Check(sawWindup, "primary native client disconnects during observed production volley windup");
        // Clears observed references before disconnecting, because those objects are destroyed
        // during teardown.
        observedBoss = null; observedLeg = observedShell = null; observedVictim = null;
        // Disconnect is invoked through reflection with public and non-public flags, so it is
        // found whatever its visibility.
        typeof(NetworkManagerSystem).GetMethod("Disconnect", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(manager, null);
        deadline = Time.realtimeSinceStartup + 30;
        // Waits up to 30 s for full teardown: no client, run, stage or live body, and the offline
        // scene loaded.
        while (!(!NetworkClient.active && !Run.instance && !Stage.instance &&
            !CharacterBody.readOnlyInstancesList.Any(b => b) &&
            SceneManager.GetActiveScene().isLoaded &&
            SceneManager.GetActiveScene().name == manager.offlineScene) && Time.realtimeSinceStartup < deadline)
            yield return null;
        var generationSettled = Time.fixedTime;
        while (Time.fixedTime - generationSettled < 4.25f && Time.realtimeSinceStartup < deadline) yield return null;
        var offline = !NetworkClient.active && !Run.instance && !Stage.instance &&
            !CharacterBody.readOnlyInstancesList.Any(b => b) &&
            SceneManager.GetActiveScene().isLoaded &&
            SceneManager.GetActiveScene().name == manager.offlineScene &&
            Time.fixedTime - generationSettled >= 4.25f;
        Check(offline, "native offline scene teardown settled before reconnect");
        Ack(step, "offline", offline);
        // Writes FAIL straight away so the host's 65 s poll ends at once.
        if (!offline) { Record("ack.txt", step + "|rejoined|FAIL"); yield break; }
        deadline = Time.realtimeSinceStartup + 20;
        while (!Read("rejoin-invite.txt").StartsWith(step + "|", StringComparison.Ordinal) && Time.realtimeSinceStartup < deadline) yield return null;
        Check(Read("rejoin-invite.txt") == step + "|" + bodyId,
            "rejoin invitation contains only command sequence and preexisting network identifier");
        // Points desiredHost at the fixed local host endpoint, which starts the native reconnect.
        manager.desiredHost = new HostDescription(new AddressPortPair { address = "127.0.0.1", port = 7777 });
        deadline = Time.realtimeSinceStartup + 55;
        GameObject go = null;
        while (!(go = ClientScene.FindLocalObject(new NetworkInstanceId(bodyId))) && Time.realtimeSinceStartup < deadline) yield return null;
        var boss = go ? go.GetComponent<CharacterBody>() : null;
        observedBoss = boss;
        var state = boss ? boss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon").state as PrismantleAttackState : null;
        var age = state == null ? -1 : state.PresentationAge;
        // Covered only if the attack was already past 0.1 s and not beyond its Duration, e.g. age
        // 0.4 with Duration 2 counts, while age 0.05 gives RETRY.
        var ageCovered = state != null && age > .1f && age <= state.Duration;
        var fractured = boss && boss.GetComponent<PrismantleFracture>().Fractured;
        Write("LATEJOIN first native existing-body snapshot netId=" + bodyId + " state=" + (state == null ? "none" : state.GetType().Name) + " age=" + age.ToString("F3") + " phase=" + (state == null ? -1 : state.Phase) + " fracture=" + fractured);
        Check(boss && Run.instance && Stage.instance && NetworkClient.active && !NetworkServer.active, "native reconnect resolves preexisting boss in live replicated stage");
        Check(fractured, "persistent fracture arrives through initial native snapshot");
        // A dot product above 0.999 means the snapshot aim is within about 2.6° of forward.
        if (state != null) Check(Vector3.Dot(state.Direction, Vector3.forward) > .999f, "latejoin native committed aim snapshot");
        CreateFloor();
        // Removes every MapZone in the scene after placing the fixture floor.
        foreach (var zone in Object.FindObjectsOfType<MapZone>()) Object.Destroy(zone);
        deadline = Time.realtimeSinceStartup + 12;
        while (boss && !ModelReady(boss) && Time.realtimeSinceStartup < deadline) yield return null;
        Check(boss && ModelReady(boss), "latejoin model and sixteen articulated armor pieces ready within12s");
        if (boss) Check(boss.GetComponent<PrismantleFracture>().Fractured, "latejoin fracture persists after model assembly");
        // |= keeps an earlier success if a later attempt does not cover it.
        lateJoinCovered |= ageCovered && failures == initialFailures;
        // Any new failure gives FAIL. Otherwise age coverage decides between PASS and RETRY, the
        // values the host's poll acts on.
        var result = failures != initialFailures ? "FAIL" : ageCovered ? "PASS" : "RETRY";
        Record("ack.txt", step + "|rejoined|" + result);
    }
    private sealed partial class SetupAiLease : IDisposable
    {
        private readonly CharacterBody body;
        private readonly BaseAI[] brains;
        private readonly bool[] enabled;
        private readonly Action<string> log;
        private bool restored;
    }
}
