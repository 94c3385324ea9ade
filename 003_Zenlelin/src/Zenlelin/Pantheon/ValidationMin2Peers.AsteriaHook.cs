/*
 * Drives a multi-peer validation of one hero's skill kit, in two parts. The first part is a static
 * audit: it compares twelve catalog skills against a fixed table, checks their native skill
 * definitions, and checks their audio mappings. The second part is a live hook test. The host
 * spawns a damage-sponge monster about 10 m away, writes a JSON record for peers, and subscribes
 * damage and hit observers. Each peer then loads that record, aims at the victim, samples the
 * drawn chain endpoint, and judges the result at the end. A rhythm phase reuses the same record
 * shape and spawn-and-settle routine with a different monster and skill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon;

internal sealed partial class ValidationMin2Peers : MonoBehaviour {
    private void AuditAsteria0713Gameplay() {
        // Row i describes skill 48+i, with columns in the order of the actual array below: damage,
        // cooldown, duration, radius, range, count, proc, interval, speed. Row 3 is skill 51, the
        // one the hook phase exercises. Its damage of 2.5 and interval of .5 are the same values
        // CheckAsteriaHook relies on.
        float[,] expected = {{2.2f,0f,.65f,9,30,1,1,.5f,35},{1.8f,0,.5f,.6f,13,2,1,.5f,35},{3.6f,0,1,7,30,1,1,.5f,35},
        {2.5f,8,1.1f,5,25,1,1,.5f,35},{6,9,.9f,6,30,1,1,.5f,35},{4.5f,8,.85f,1.5f,30,5,1,.5f,35},{0,10,5,5,14,1,1,.5f,35},
        {4.5f,8,2.5f,7,14,1,1,.5f,35},{3,7,.65f,16,30,1,1,.5f,35},{1.1f,22,6,10,35,12,.2f,.5f,35},{0,24,.5f,8,30,1,1,.5f,35},
        {16,24,.8f,9,40,1,.7f,.5f,35}};
        var chain = KitCatalog.Heroes.First(h => h.Id == HeroId.Asteria);
        // Base hero stats are folded into the same flag as the per-skill checks, so one message
        // covers both.
        bool good = chain.MoveSpeed == 8 && chain.HP == 140 && chain.Armor == 20;
        // The expected mode for each of the twelve skills, indexed the same way as the rows of
        // expected.
        var modes = new[]{ActionMode.Slash, ActionMode.Pierce, ActionMode.Slash, ActionMode.Pull, ActionMode.Guard, ActionMode.Pierce, ActionMode.Flight, ActionMode.Leap, ActionMode.Dash, ActionMode.Zone, ActionMode.Empower, ActionMode.Meteor};
        FeedbackAudio.EnsureManifest();
        bool complete = true;
        // Every skill must resolve both its cast and its impact name. Any one missing entry, zero
        // id, empty bank, or non-one-shot event clears complete.
        for (int i=0;i<12;i++) foreach (string name in new[]{AsteriaAudio.Cast(KitCatalog.Get(48+i)), AsteriaAudio.Impact(KitCatalog.Get(48+i))}) {
            complete &= FeedbackAudio.NativeEvents.TryGetValue(name, out FeedbackAudio.NativeEvent nativeEvent) && nativeEvent.OneShot && nativeEvent.Id != 0 && !string.IsNullOrEmpty(nativeEvent.Bank);
        }
        Check(complete, "ASTERIA0713 all12 cast/impact mappings resolve exact installed native one-shot event provenance; not an audition claim");

        for (int i=0;i<12;i++) {
            var skill = KitCatalog.Get(48+i);
            float[] actual = {skill.Damage,skill.Cooldown,skill.Duration,skill.Radius,skill.Range,skill.Count,skill.Proc,skill.Interval,skill.Speed};
            // Skills are laid out as four slots of three variants. For example, i=7 gives skill 55
            // in slot 2, variant 1. Only i=9 may have Follow set, and no skill may have Seek set.
            good &= skill.Mode == modes[i] && skill.Element == CombatElement.Physical && skill.Id == 48 + i && skill.Slot == i / 3 && skill.Variant == i % 3 && skill.Follow == (i == 9) && !skill.Seek;
            // Each field is compared with an absolute tolerance of 1e-5, so any retuned number
            // fails the audit.
            for (int k=0;k<actual.Length;k++) good &= Mathf.Abs(actual[k]-expected[i,k]) < 1e-5f;
            var definition = Content.Skills[skill.Id];
            // The native definition must copy the catalog cooldown and state type and use
            // single-stock charges. Only slot-2 skills start their cooldown when the skill ends;
            // the other slots start it on activation.
            good &= definition && Mathf.Abs(definition.baseRechargeInterval - skill.Cooldown) < 1e-5f && definition.activationState.stateType == skill.StateType && definition.baseMaxStock == 1 && definition.stockToConsume == 1 && definition.fullRestockOnAssign && definition.beginSkillCooldownOnSkillEnd == (skill.Slot == 2);
        }
        Check(good, "ASTERIA0713 immutable 12 skill damage/cooldown/duration/range/count/proc/cadence/speed/follow and native cooldown definitions retained; Chain Lash0.65s baseline unchanged");
    }

    /// <summary>
    /// Requires both the broader 0713 request and the explicit command-line switch, so a normal run
    /// never spawns this fixture.
    /// </summary>
    private static bool AsteriaHookRequested => Asteria0713Requested && Environment.GetCommandLineArgs().Contains("--pantheon-asteria-hook-impact");
    /// <summary>
    /// The hook fixture is tied to exactly one phase name; all other phases skip every hook method.
    /// </summary>
    private static bool AsteriaHookPhase(string phase) => AsteriaHookRequested && phase == "asteria-skill-03";
    /// <summary>
    /// The file name combines the command sequence and the actor's net id, so each peer can locate
    /// the exact record the host wrote for that command.
    /// </summary>
    private string AsteriaHookRecordPath(int commandSequence, uint actor) => Path.Combine(folder, "asteria-hook-fixture-" + commandSequence + "-" + actor + ".json");

    private IEnumerator AsteriaHookHostPrepare(CharacterBody actor, string phase) {
        // Observers and the victim left over from any earlier run are removed first, even when
        // this phase turns out not to apply.
        CleanupAsteriaHookFixtures();
        if (!AsteriaHookPhase(phase) || !host || !NetworkServer.active) yield break;
        asteriaHookActor = actor;
        Vector3 start = actor.footPosition + Vector3.forward * 10f + Vector3.up * 5f;
        // The ray starts 10 m ahead and 5 m up and probes 12 m down, so it reaches 7 m below the
        // actor's feet. A normal y below .9 rejects slopes, so the spawned victim can settle on
        // flat ground.
        if (!Physics.Raycast(start, Vector3.down, out RaycastHit floor, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || floor.normal.y < .9f) { Check(false, "ASTERIA HOOK native10m victim spawn floor supported"); yield break; }
        asteriaHookMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), floor.point + Vector3.up * 2f);
        CharacterBody victim = asteriaHookMaster ? asteriaHookMaster.GetBody() : null;
        if (!victim) { Check(false, "ASTERIA HOOK real server victim body spawned"); yield break; }
        asteriaHookVictim = victim;
        // Both the master and the body are moved to the monster team, so the actor's skills treat
        // the victim as hostile.
        asteriaHookMaster.teamIndex = victim.teamComponent.teamIndex = TeamIndex.Monster;
        foreach (var state in victim.GetComponents<EntityStateMachine>()) {
            state.mainStateType = new SerializableEntityStateType(typeof(Idle));
            // Every state machine is forced to Idle, so the victim neither attacks nor wanders
            // while it is being measured.
            state.SetNextState(new Idle());
        }
        // A 100000 health pool with no regeneration keeps the victim alive through the test. It
        // also makes the later health delta equal to the damage dealt.
        victim.baseMaxHealth = 100000; victim.baseRegen = victim.levelRegen = 0; victim.RecalculateStats();
        victim.healthComponent.Networkhealth = victim.maxHealth;
        // The victim has up to 8 s of real time to settle. stableAt is -1 whenever the victim is
        // not grounded within .3 m of the ray hit.
        float until = Time.realtimeSinceStartup + 8f, stableAt = -1f;
        bool ready = false;
        while (Time.realtimeSinceStartup < until) {
            bool grounded = victim && victim.characterMotor && victim.characterMotor.enabled && victim.characterMotor.isGrounded && Mathf.Abs(victim.footPosition.y - floor.point.y) < .3f;
            if (!grounded) stableAt = -1f; else if (stableAt < 0f) stableAt = Time.realtimeSinceStartup;
            // Only after 0.25 s of continuous grounding is a 1-damage, zero-proc probe applied.
            // The probe repeats every .1 s until health actually drops.
            if (stableAt >= 0f && Time.realtimeSinceStartup - stableAt >= .25f) {
                float before = victim.healthComponent.health;
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = actor.gameObject, inflictor = actor.gameObject, damage = 1f, procCoefficient = 0f, position = victim.corePosition });
                if (victim.healthComponent.health < before) { ready = true; break; }
            }
            yield return new WaitForSecondsRealtime(.1f);
        }
        // Readiness also needs a live, movable victim under server authority. Its horizontal
        // distance must fall strictly between 9 and 11 m, matching the 10 m forward offset.
        ready &= victim && victim.healthComponent && victim.healthComponent.alive && Combat.Movable(victim) && Util.HasEffectiveAuthority(victim.gameObject) && Vector3.ProjectOnPlane(victim.footPosition - actor.footPosition, Vector3.up).magnitude is > 9f and < 11f;
        Check(ready, "ASTERIA HOOK actual native movable server-owned monster is grounded10m away and accepts real readiness damage");
        if (!ready) yield break;
        asteriaHookRecord = new AsteriaHookRecord { actor = actor.netId.Value, victim = victim.netId.Value, initialFoot = victim.footPosition, health = victim.healthComponent.health, damage = actor.damage, armor = victim.armor, ready = true };
        // The record is written under sequence + 1, which ties it to the following command rather
        // than the current one.
        WritePeerRecord(AsteriaHookRecordPath(sequence + 1, actor.netId.Value), JsonUtility.ToJson(asteriaHookRecord));
        asteriaHookDamageObserver = report => {
            // Only damage from this actor to this victim is collected. Raw damage, proc
            // coefficient and crit come from the native report, not from assumptions.
            if (report.attackerBody != actor || report.victimBody != victim) return;
            asteriaHookRawDamage.Add(report.damageInfo.damage); asteriaHookProcs.Add(report.damageInfo.procCoefficient);
            Write("ASTERIA HOOK actual native DamageReport raw=" + report.damageInfo.damage + " dealt=" + report.damageDealt + " proc=" + report.damageInfo.procCoefficient + " crit=" + report.damageInfo.crit + " armor=" + victim.armor + " victim=" + victim.netId + " fixedTime=" + Time.fixedTime);
        };
        asteriaHookHitObserver = (owner, health, skill, amount) => {
            // Only accepted hits from skill 51 on the victim's health component are timed; other
            // skills hitting the same victim are ignored.
            if (owner != actor || health != victim.healthComponent || skill != 51) return;
            asteriaHookHitTimes.Add(Time.fixedTime); asteriaHookDelivered.Add(amount);
            Write("ASTERIA HOOK actual accepted skill51 health delta=" + amount + " fixedTime=" + Time.fixedTime);
        };
        GlobalEventManager.onServerDamageDealt += asteriaHookDamageObserver;
        CombatEvents.Hit += asteriaHookHitObserver;
    }

    private void ResetAsteriaHookLocal() {
        // Clears the per-phase flags and counters that ObserveAsteriaHook accumulates.
        asteriaHookLocalReady = asteriaHookInvalid = false; asteriaHookEndpointSamples = 0; asteriaHookMaxEndpointError = asteriaHookTravel = 0;
        // The minimum distance starts at +infinity, so the first Min keeps the first sample. The
        // capture marker starts at the current frame count, so a client needs a new capture before
        // its first draw sample counts.
        asteriaHookMinDistance = float.PositiveInfinity; asteriaHookNextLog = 0; asteriaHookImpacts.Clear(); asteriaHookLastCaptureFrame = animationFrames;
        asteriaHookPreRefreshMax = asteriaHookPostRenderDriftMax = 0;
    }

    private bool PrepareAsteriaHookLocal() {
        // Phases other than the hook phase pass through as ready.
        if (current == null || !AsteriaHookPhase(current[2])) return true;
        if (!asteriaHookLocalReady) {
            // The record is looked up under this command's sequence number and the target's net
            // id, the same shape of path the host writes.
            string path = AsteriaHookRecordPath(int.Parse(current[0]), target.netId.Value);
            if (!PeerRecordExists(path)) return false;
            asteriaHookRecord = JsonUtility.FromJson<AsteriaHookRecord>(ReadPeerRecord(path));
            // Returns false, not ready, while the record is absent, unreadable, not flagged ready,
            // or written for a different actor.
            if (asteriaHookRecord == null || !asteriaHookRecord.ready || asteriaHookRecord.actor != target.netId.Value) return false;
            // The host looks the victim up among server objects, and clients look it up among
            // their own spawned copies.
            GameObject victimObject = host ? NetworkServer.FindLocalObject(new NetworkInstanceId(asteriaHookRecord.victim)) : ClientScene.FindLocalObject(new NetworkInstanceId(asteriaHookRecord.victim));
            asteriaHookVictim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
            if (!asteriaHookVictim || !asteriaHookVictim.healthComponent || !asteriaHookVictim.healthComponent.alive) return false;
            asteriaHookLocalReady = true;
        }
        // Only the peer with authority over the actor steers its aim, pointing from the aim origin
        // to the victim's core.
        if (Util.HasEffectiveAuthority(target.gameObject)) target.inputBank.aimDirection = (asteriaHookVictim.corePosition - target.inputBank.aimOrigin).normalized;
        return true;
    }

    private void AsteriaHookOwnerAim() {
        // Re-aims each time it is called, so the aim keeps tracking a victim that the hook moves.
        if (current != null && AsteriaHookPhase(current[2]) && target && asteriaHookVictim && Util.HasEffectiveAuthority(target.gameObject))
            target.inputBank.aimDirection = (asteriaHookVictim.corePosition - target.inputBank.aimOrigin).normalized;
    }

    private void ObserveAsteriaHook() {
        if (current == null || !AsteriaHookPhase(current[2]) || !target || !asteriaHookLocalReady || !asteriaHookVictim) return;
        // Distances are measured on the horizontal plane, so height changes during the pull do not
        // count as closing in.
        float separation = Vector3.ProjectOnPlane(asteriaHookVictim.footPosition - target.footPosition, Vector3.up).magnitude;
        asteriaHookMinDistance = Mathf.Min(asteriaHookMinDistance, separation);
        // Travel keeps the largest horizontal displacement from the recorded spawn foot position,
        // which shows whether the victim was actually moved.
        asteriaHookTravel = Mathf.Max(asteriaHookTravel, Vector3.ProjectOnPlane(asteriaHookVictim.footPosition - asteriaHookRecord.initialFoot, Vector3.up).magnitude);
        // On a client, a draw sample counts only when the animation capture advanced since the
        // previous call and the capture rig has a scene camera. The host never relies on capture.
        bool captureFresh = !host && animationBody == target && animationCallback && animationFrames > asteriaHookLastCaptureFrame && animationRig && animationRig.sceneCam;
        asteriaHookLastCaptureFrame = animationFrames;
        var controller = target.GetComponent<PantheonCombatController>();
        if (controller) foreach (var visual in controller.OwnedVisuals.Where(v => v && v.SkillId == 51)) {
            // Kind 7 visuals belonging to skill 51 are collected as impact evidence.
            if (visual.Kind == 7) asteriaHookImpacts.Add(visual);
            var chain = visual.AsteriaVisual;
            // Only initialized kind-4 chain visuals with renderers are measured. On clients they
            // are measured only on frames where a capture is fresh.
            if (visual.Kind != 4 || !chain || !chain.Initialized || chain.RendererCount == 0 || !(host || captureFresh)) continue;
            float endpointError = Vector3.Distance(chain.RenderedTip, asteriaHookVictim.corePosition);
            // On the host the target match is taken as given. A client must prove the chain was
            // rendered this frame, by the capture camera, and at the victim's net id and body.
            bool sameTarget = host || chain.LastRenderFrame == Time.frameCount && chain.LastRenderCameraId == animationRig.sceneCam.GetInstanceID() && chain.SampledTrackedTargetNetId == asteriaHookVictim.netId.Value && chain.TrackedTarget == asteriaHookVictim;
            // These two errors are zero on the host. On a client they separate geometric error
            // (tip versus sampled core) from movement of the core after rendering.
            float geometricSampleError = host ? 0f : Vector3.Distance(chain.RenderedTip, chain.SampledTrackedCore);
            float hostCoreDrift = host ? 0f : Vector3.Distance(chain.SampledTrackedCore, asteriaHookVictim.corePosition);
            asteriaHookEndpointSamples++;
            asteriaHookMaxEndpointError = Mathf.Max(asteriaHookMaxEndpointError, endpointError);
            asteriaHookPreRefreshMax = Mathf.Max(asteriaHookPreRefreshMax, host ? 0f : chain.PreRenderEndpointDelta);
            asteriaHookPostRenderDriftMax = Mathf.Max(asteriaHookPostRenderDriftMax, hostCoreDrift);
            bool paired = sameTarget && chain.Owner == target && chain.AnchorsValid && endpointError <= .1f && geometricSampleError <= .1f && hostCoreDrift <= .1f;
            // A single failed sample marks the whole phase invalid; later good samples cannot
            // clear it.
            asteriaHookInvalid |= !paired;
            Write("ASTERIA HOOK paired draw pass=" + paired + " hostLateFallback=" + host + " frame=" + Time.frameCount + " captureFrame=" + animationFrames + " renderFrame=" + chain.LastRenderFrame + " renderCamera=" + chain.LastRenderCameraId + " expectedCamera=" + (animationRig && animationRig.sceneCam ? animationRig.sceneCam.GetInstanceID() : 0) + " target=" + asteriaHookVictim.netId.Value + " sampledTarget=" + chain.SampledTrackedTargetNetId + " sampledCore=" + chain.SampledTrackedCore.ToString("F6") + " currentCoreAfterRender=" + asteriaHookVictim.corePosition.ToString("F6") + " actualRenderedTip=" + chain.RenderedTip.ToString("F6") + " preRefreshDelta=" + chain.PreRenderEndpointDelta + " sampledGeometryError=" + geometricSampleError + " postRenderCoreDrift=" + hostCoreDrift + " actualEndpointError=" + endpointError);
        }
        // Periodic state logging is throttled to one line every 50 ms of real time.
        if (Time.realtimeSinceStartup < asteriaHookNextLog) return;
        asteriaHookNextLog = Time.realtimeSinceStartup + .05f;
        Write("ASTERIA HOOK actual observer body=" + target.netId + " authority=" + Util.HasEffectiveAuthority(target.gameObject) + " victim=" + asteriaHookVictim.netId + " victimServerAuthority=" + Util.HasEffectiveAuthority(asteriaHookVictim.gameObject) + " victimFoot=" + asteriaHookVictim.footPosition.ToString("F5") + " separation=" + separation + " health=" + asteriaHookVictim.healthComponent.health + " endpointMaxError=" + asteriaHookMaxEndpointError + " endpointSamples=" + asteriaHookEndpointSamples + " impactVisuals=" + asteriaHookImpacts.Count);
    }

    private bool CheckAsteriaHook() {
        if (current == null || !AsteriaHookPhase(current[2])) return true;
        if (!asteriaHookLocalReady || asteriaHookRecord == null || !asteriaHookVictim || !asteriaHookVictim.healthComponent) { Write("ASTERIA HOOK terminal FAIL missing actual native fixture/record"); return false; }
        // Passing requires at least two clean endpoint samples within .1 m and more than 2 m of
        // victim travel. The closest distance must drop below 8 m from the initial 9 to 11 m, and
        // at least two impact visuals must appear.
        bool ok = asteriaHookVictim.healthComponent.alive && !asteriaHookInvalid && asteriaHookEndpointSamples >= 2 && asteriaHookMaxEndpointError <= .1f && asteriaHookTravel > 2f && asteriaHookMinDistance < 8f && asteriaHookImpacts.Count >= 2;
        if (host) {
            float delta = asteriaHookVictim ? asteriaHookRecord.health - asteriaHookVictim.healthComponent.health : 0f;
            // Only the host sees the server damage. It needs exactly two of each observation and
            // proc 1 on every report. Raw damage must equal 2.5 times the recorded actor damage:
            // with damage 12, each hit must report 30 within .01. The recorded health minus
            // current health must match the delivered sum within .1.
            ok &= asteriaHookHitTimes.Count == 2 && asteriaHookRawDamage.Count == 2 && asteriaHookDelivered.Count == 2 && asteriaHookProcs.All(p => Mathf.Abs(p - 1) < .00001f) && asteriaHookRawDamage.All(d => Mathf.Abs(d - asteriaHookRecord.damage * 2.5f) < .01f) && Mathf.Abs(delta - asteriaHookDelivered.Sum()) < .1f;
            // Two hits must be 0.43 to 0.55 s apart, which brackets the skill's .5 interval.
            if (asteriaHookHitTimes.Count == 2) ok &= asteriaHookHitTimes[1] - asteriaHookHitTimes[0] is >= .43f and <= .55f;
            Write("ASTERIA HOOK native server damage actualHealthDelta=" + delta + " acceptedSkill51Hits=" + asteriaHookHitTimes.Count + " nativeDamageReports=" + asteriaHookRawDamage.Count + " rawExpected=" + (asteriaHookRecord.damage * 2.5f) + " armorAtStart=" + asteriaHookRecord.armor + " critAndArmorAccountedByActualNativeHealthDelta=True noAssumedFixedPostArmorDamage=True");
        }
        Write("ASTERIA HOOK terminal pass=" + ok + " actualServerVictim=" + (asteriaHookVictim ? asteriaHookVictim.netId.Value : 0) + " travel=" + asteriaHookTravel + " closest=" + asteriaHookMinDistance + " impactVisuals=" + asteriaHookImpacts.Count + " endpointSamples=" + asteriaHookEndpointSamples + " maxError=" + asteriaHookMaxEndpointError + " actualDamageGatedOnServer=" + host + " actualClientDrawWitness=" + (!host) + " preRefreshMax=" + asteriaHookPreRefreshMax + " postRenderDriftMax=" + asteriaHookPostRenderDriftMax);
        return ok;
    }

    private void CleanupAsteriaHookFixtures() {
        if (asteriaHookDamageObserver != null) { GlobalEventManager.onServerDamageDealt -= asteriaHookDamageObserver; asteriaHookDamageObserver = null; }
        if (asteriaHookHitObserver != null) { CombatEvents.Hit -= asteriaHookHitObserver; asteriaHookHitObserver = null; }
        // The fixture body is destroyed first, then the master object is removed from the network.
        if (asteriaHookMaster) { asteriaHookMaster.DestroyBody(); NetworkServer.Destroy(asteriaHookMaster.gameObject); asteriaHookMaster = null; }
        asteriaHookVictim = asteriaHookActor = null; asteriaHookRecord = null; asteriaHookHitTimes.Clear(); asteriaHookDelivered.Clear(); asteriaHookRawDamage.Clear(); asteriaHookProcs.Clear();
    }

    /// <summary>
    /// Rhythm runs only when the hook switch is given and the benchmark mode is off.
    /// </summary>
    private static bool AsteriaRhythmPhase(string phase) => AsteriaHookRequested && !Asteria0713Benchmark && phase == "asteria-rhythm";
    private static void ExtendAsteriaRhythmPhases(List<string> phases) {
        if (!AsteriaHookRequested || Asteria0713Benchmark) return;
        int position = phases.IndexOf("asteria-chain-moving");
        // Places the rhythm phase just before "asteria-chain-moving", or appends it to the end of
        // the list when that phase is absent.
        phases.Insert(position >= 0 ? position : phases.Count, "asteria-rhythm");
    }
    private string AsteriaRhythmRecordPath(int commandSequence, uint actor) => Path.Combine(folder, "asteria-rhythm-fixture-" + commandSequence + "-" + actor + ".json");
    private IEnumerator AsteriaRhythmHostPrepare(CharacterBody actor, string phase) {
        // The rhythm fixture is cleared before the phase check. Hook fixtures are cleared
        // afterwards, only when rhythm actually runs on the server.
        CleanupAsteriaRhythmFixture();
        if (!AsteriaRhythmPhase(phase) || !host || !NetworkServer.active) yield break;
        CleanupAsteriaHookFixtures();
        var controller = actor.GetComponent<PantheonCombatController>();
        // The actor must start with zero stacks, no rhythm buff and no empowered buff, so any
        // build-up observed later comes from real hits.
        if (!controller || controller.RhythmStacks != 0 || actor.GetBuffCount(Combat.Rhythm) != 0 || actor.HasBuff(Combat.Empowered)) { Check(false, "ASTERIA RHYTHM begins naturally at0 without empowered shortcut; no buff writes"); yield break; }
        Vector3 start = actor.footPosition + Vector3.forward * 7f + Vector3.up * 7f;
        // Same flat-floor rule as the hook, with the ray starting 7 m ahead and 7 m up and probing
        // 16 m down.
        if (!Physics.Raycast(start, Vector3.down, out RaycastHit floor, 16f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || floor.normal.y < .9f) { Check(false, "ASTERIA RHYTHM native7m fixture floor supported"); yield break; }
        // The monster is dropped 5 m above the floor and must settle before the readiness probe.
        asteriaRhythmMaster = Spawn(BodyCatalog.FindBodyPrefab("GolemBody"), floor.point + Vector3.up * 5f);
        var victim = asteriaRhythmMaster ? asteriaRhythmMaster.GetBody() : null;
        if (!victim) { Check(false, "ASTERIA RHYTHM actual native Golem spawned"); yield break; }
        asteriaRhythmVictim = victim;
        asteriaRhythmMaster.teamIndex = victim.teamComponent.teamIndex = TeamIndex.Monster;
        foreach (var state in victim.GetComponents<EntityStateMachine>()) { state.mainStateType = new SerializableEntityStateType(typeof(Idle)); state.SetNextState(new Idle()); }
        victim.baseMaxHealth = 100000; victim.baseRegen = victim.levelRegen = 0; victim.RecalculateStats();
        victim.healthComponent.Networkhealth = victim.maxHealth;
        // The settle-and-probe loop matches the hook version, but with a 5 s limit. Its probe
        // damage carries no inflictor.
        float until = Time.realtimeSinceStartup + 5f, stableAt = -1f;
        bool ready = false;
        while (Time.realtimeSinceStartup < until) {
            bool grounded = victim && victim.characterMotor && victim.characterMotor.enabled && victim.characterMotor.isGrounded && Mathf.Abs(victim.footPosition.y - floor.point.y) < .3f;
            if (!grounded) stableAt = -1f; else if (stableAt < 0f) stableAt = Time.realtimeSinceStartup;
            if (stableAt >= 0f && Time.realtimeSinceStartup - stableAt >= .25f) {
                float before = victim.healthComponent.health;
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = actor.gameObject, damage = 1f, procCoefficient = 0f, position = victim.corePosition });
                if (victim.healthComponent.health < before) { ready = true; break; }
            }
            yield return new WaitForSecondsRealtime(.1f);
        }
        Check(ready, "ASTERIA RHYTHM grounded native heavy monster accepts actual readiness damage"); if (!ready) yield break;
        // The hook record type is reused for rhythm, so peers read the same fields.
        asteriaRhythmRecord = new AsteriaHookRecord { actor = actor.netId.Value, victim = victim.netId.Value, initialFoot = victim.footPosition, health = victim.healthComponent.health, damage = actor.damage, armor = victim.armor, ready = true };
        WritePeerRecord(AsteriaRhythmRecordPath(sequence + 1, actor.netId.Value), JsonUtility.ToJson(asteriaRhythmRecord));
        // Counts accepted hits from skill 48 only, and logs the controller's live stack count with
        // each hit.
        asteriaRhythmHitObserver = (owner, health, skill, amount) => { if (owner == actor && health == victim.healthComponent && skill == 48) { asteriaRhythmHits++; asteriaRhythmLastHit = Time.fixedTime; Write("ASTERIA RHYTHM actual accepted native primary hit=" + asteriaRhythmHits + " amount=" + amount + " fixedTime=" + Time.fixedTime + " stacks=" + controller.RhythmStacks); } };
        CombatEvents.Hit += asteriaRhythmHitObserver;
    }
    /// <summary>
    /// The five-stack time uses -1 as a not-yet-reached marker; all flags and counters start from
    /// zero.
    /// </summary>
    private void ResetAsteriaRhythmLocal() { asteriaRhythmReady = asteriaRhythmFive = asteriaRhythmExpired = asteriaRhythmInvalid = false; asteriaRhythmCasts = 0; asteriaRhythmFiveAt = -1f; asteriaRhythmNextLog = 0f; }
}
