/*
 * Runs a two-process teleporter boss encounter in a real stage, with the host and client
 * coroutines coordinating through files in `folder`. The client writes encounter-client-stage.txt
 * once its body can interact, then polls command.txt for numbered commands and acknowledges each
 * one. The host sends those commands with Send and blocks on WaitAck. The host finds the remote
 * player's body, arranges the Prismantle card in the teleporter's boss director, mutes other
 * directors, shortens the charge and hooks reward drops, then has the client activate the
 * teleporter. It waits for the native spawn, runs the attacks, kills the boss and checks rewards
 * on both sides. Shared fields such as encounterTp, observedBoss, deathWitness and failures carry
 * state between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.CharacterAI;

namespace Zenlelin.PrismantleBoss {
    internal sealed partial class BossPeerValidation : MonoBehaviour {
        /// <summary>
        /// Host side of the encounter: each wait polls once per frame against a
        /// realtimeSinceStartup deadline, so Time.timeScale does not stretch or shrink the
        /// timeouts.
        /// </summary>
        private IEnumerator HostEncounter() {
            yield return EncounterReady();
            float until = Time.realtimeSinceStartup + 40f;
            while (!File.Exists(Path.Combine(folder, "encounter-client-stage.txt")) && Time.realtimeSinceStartup < until) yield return null;
            // The client writes this file only after its own body is ready, so a matching netId
            // shows both processes resolved the same replicated teleporter.
            EncounterRequire(Read("encounter-client-stage.txt") == Net(encounterTp).ToString(), "remote ready handshake matches native TP netId");
            EncounterRequire(ReadyRemoteCount() == 1 && Remote() != null, "exactly one native authenticated remote, no account/authentication bypass");
            // Matches the NetworkUser whose server-side connection is the remote connection, so
            // the body found belongs to the remote peer and not to the host's own user.
            NetworkUser user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && ((NetworkBehaviour)u).connectionToClient == Remote());
            encounterPlayer = user ? user.GetCurrentBody() : null;
            until = Time.realtimeSinceStartup + 15f;
            // The body can appear after the user does, so the current body is re-read every frame
            // for up to 15 seconds.
            while (!encounterPlayer && Time.realtimeSinceStartup < until) { encounterPlayer = user ? user.GetCurrentBody() : null; yield return null; }
            EncounterRequire(encounterPlayer && encounterPlayer.master, "actual authenticated remote player's body/master exists");
            // Exactly one stack is added, and encounterAddedBuff records that this stack came from
            // the fixture.
            encounterPlayer.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            encounterAddedBuff = true;
            Write("REALTP explicit ONE fixture-owned persistent HiddenInvincibility stack added before native pod/spawn exit; " + NativeHealthReadback(encounterPlayer));
            TeleporterInteraction tp = encounterTp;
            CombatDirector director = tp.bossDirector;
            EncounterRequire(director && !tp.skipCombat && PrismantleDirector.Eligible(SceneInfo.instance.sceneDef), "native eligible TP boss director requires combat");
            // The deck is read through reflection with both public and non-public binding flags.
            // The loop skips null choices and keeps the last entry whose spawn card is
            // PrismantleContent.SpawnCard, so card stays null when the deck has no such entry.
            WeightedSelection<DirectorCard> deck = (WeightedSelection<DirectorCard>)typeof(CombatDirector)
                .GetProperty("finalMonsterCardsSelection", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(director, null);
            DirectorCard card = null;
            for (int i = 0; i < deck.Count; i++) { DirectorCard candidate = deck.GetChoice(i).value; if (candidate != null && candidate.GetSpawnCard() == PrismantleContent.SpawnCard) card = candidate; }
            EncounterRequire(card != null && card.CardIsValid() && card.IsAvailable(), "custom card valid/available in actual native director deck");
            // Select the profile only for this fixture's eventual native director spawn.
            // This avoids mutating selection state during remote-presence waiting; the
            // boss member, squad, CharacterBody, and collider are all still native.
            // The force-setting runtime path uses host config and deliberately does not
            // override cards; this separate proof exercises the same native directive.
            bool forceSetting = Environment.GetCommandLineArgs().Contains("--prismantle-peer-force-oathfall");
            // Snapshotting the counter lets the force path later require an increase of exactly
            // one from the remote player's interaction.
            int forcedBefore = PrismantleDirector.ForcedSelections;
            if (!forceSetting) director.OverrideNextBossCard(card, true);
            Write(forceSetting
                ? "REALTP host config selects boss; no fixture card override, native counts/credits retained"
                : "REALTP CONTROLLED eligible real-pool card override singleboss; native placement/credit/squad/rewards; not weighted-frequency/balance proof");
            // Expansion-/scene-gated native directors, including unrelated independent
            // stage populations, could otherwise enter this scarce-credit fixture and
            // displace the native Prismantle card. Restore only the exact observed
            // components after the proof; squad, card, money and rewards stay native.
            TraceEncounterDirectors("before-native-TP-activation-original-snapshot");
            // Every CombatDirector other than the teleporter's boss director is disabled. Its
            // enabled flag is stored only the first time it is seen, so a director already
            // disabled by an earlier pass keeps its recorded original value instead of false.
            foreach (CombatDirector other in FindObjectsOfType<CombatDirector>()) if (other != director) {
                if (!encounterDirectors.ContainsKey(other)) encounterDirectors.Add(other, other.enabled);
                other.enabled = false;
            }
            // The original duration and the changed flag are stored before the 12 second value is
            // written.
            encounterOriginalDuration = tp.holdoutZoneController.baseChargeDuration;
            encounterDurationChanged = true;
            tp.holdoutZoneController.baseChargeDuration = 12f;
            Write("REALTP fixture chargeDuration12s original=" + encounterOriginalDuration + " remote teleport for interaction only; no traversal/full-run claim");
            // The checks after activation and after the kill read encounterBegin and
            // encounterDefeated.
            TeleporterInteraction.onTeleporterBeginChargingGlobal += EncounterBegin;
            BossGroup.onBossGroupDefeatedServer += EncounterDefeated;
            // Wraps BossGroup.DropRewards by counting PickupDropletController objects before and
            // after the original call. Only calls for this teleporter's boss group are counted,
            // and other groups pass through untouched. Example: 3 droplets before and 5 after add
            // 2. A drop in count is clamped to 0 rather than subtracted.
            encounterRewardHook = new Hook(typeof(BossGroup).GetMethod("DropRewards", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), (Action<Action<BossGroup>, BossGroup>)((orig, group) => {
                int before = FindObjectsOfType<PickupDropletController>().Length;
                orig(group);
                if (encounterTp && group == encounterTp.bossGroup) {
                    encounterRewardCalls++;
                    encounterRewardDrops += Mathf.Max(0, FindObjectsOfType<PickupDropletController>().Length - before);
                    Write("REALTP native DropRewards calls=" + encounterRewardCalls + " droplets=" + encounterRewardDrops);
                }
            }));
            // Send returns the command step, and WaitAck waits up to 30 seconds for the client's
            // "done" on that step. The interaction itself happens on the client, so charging here
            // proves a remote Interactor request started it.
            int activation = Send("tp-activate", Net(tp));
            yield return WaitAck(activation, "done", 30f);
            EncounterRequire(encounterBegin && tp.isCharging, "remote actual Interactor request entered native TP charging");
            TraceEncounterDirectors("after-native-TP-activation");
            // With the force flag, the host-config path must have selected the boss exactly once
            // during activation.
            if (forceSetting) EncounterRequire(PrismantleDirector.ForcedSelections == forcedBefore + 1,
                "host config selected boss exactly once for remote player's real interaction");

            CharacterMaster master = null;
            until = Time.realtimeSinceStartup + 60f;
            // Polls up to 60 seconds for a squad member whose bodyPrefab is the Prismantle body
            // and which already has a live body.
            while (Time.realtimeSinceStartup < until) {
                master = tp.bossGroup.combatSquad.readOnlyMembersList.FirstOrDefault(m => m && m.bodyPrefab == PrismantleContent.Body && m.GetBody());
                if (master) break;
                yield return null;
            }
            EncounterRequire(master && master.GetBody(), "native CombatDirector spawned Prismantle into actual TP CombatSquad");
            CharacterBody boss = master.GetBody();
            until = Time.realtimeSinceStartup + 12f;
            while (boss && !EncounterModelReady(boss) && Time.realtimeSinceStartup < until) yield return null;
            // Native replication/authentication and stage placement are ordinary dynamic
            // runtime facts. One downward world/ground probe observes that the already
            // routed boss settled; do not impose an authored floor or relocate an actor.
            bool grounded = boss && EncounterModelReady(boss) && boss.characterMotor.isGrounded;
            bool stageSupport = boss && Physics.Raycast(boss.footPosition + Vector3.up * 2f, Vector3.down, out RaycastHit supportHit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            EncounterRequire(grounded && stageSupport, "native authored boss settled on actual stage terrain");
            // Passes if at least one BaseAI on the master is enabled.
            EncounterRequire(((Component)master).GetComponents<BaseAI>().Any(ai => ai.enabled), "native boss AI remains enabled; no forced Weapon states");
            Write("REALTP server actualScene=" + SceneInfo.instance.sceneDef.baseSceneName
                + " tpNetId=" + Net(tp) + " masterNetId=" + Net(master) + " bossNetId=" + Net(boss) + " squadContains=True foot=" + boss.footPosition);
            yield return IsolateEncounterBossForMechanics(boss);
            // observedBoss is set before the tp-boss command, so the observation and attack code
            // can use it. The client uses the netId sent in the command to resolve the same body
            // locally.
            observedBoss = boss;
            int bossFact = Send("tp-boss", Net(boss));
            yield return WaitAck(bossFact, "done", 25f);
            yield return HostAllNaturalAttacks(boss);

            // Existing pickup netIds, gold and team experience are snapshotted before the kill, so
            // later checks accept only new pickups and strict increases.
            HashSet<uint> known = new HashSet<uint>(FindObjectsOfType<GenericPickupController>().Select(Net));
            uint gold = encounterPlayer.master.money;
            ulong xp = TeamManager.instance.GetTeamExperience(TeamIndex.Player);
            // The host's death witness starts first. The kill waits for the client's "ready" on
            // the rewards step, so both sides are observing before the death replicates.
            deathWitness = BossDeathWitness.Begin(boss, Path.Combine(folder, "host-death-cleanup.tsv"));
            int reward = Send("tp-rewards", Net(tp));
            yield return WaitAck(reward, "ready", 15f);
            Write("REALTP accelerated kill via native HealthComponent.Suicide(playerkiller), no manual DropRewards/squad/charge completion");
            // The remote player's object is passed as attacker and inflictor, and the gold and
            // experience checks below rely on the kill being credited to that player.
            boss.healthComponent.Suicide(encounterPlayer.gameObject, encounterPlayer.gameObject, default(DamageTypeCombo));
            GenericPickupController pickup = null;
            until = Time.realtimeSinceStartup + 25f;
            // Falls back to the teleporter's own position when the boss group has no dropPosition.
            Vector3 drop = tp.bossGroup.dropPosition ? tp.bossGroup.dropPosition.position : tp.transform.position;
            while (Time.realtimeSinceStartup < until) {
                // Accepts the first pickup with a nonzero netId that is absent from the snapshot,
                // is an item (itemIndex not None), and lies within 25 units of the reward origin.
                pickup = FindObjectsOfType<GenericPickupController>().FirstOrDefault(p => p && Net(p) != 0 && !known.Contains(Net(p))
                    && PickupCatalog.GetPickupDef(p.pickupIndex) != null
                    && PickupCatalog.GetPickupDef(p.pickupIndex).itemIndex != ItemIndex.None
                    && Vector3.Distance(p.transform.position, drop) < 25f);
                if (pickup) break;
                yield return null;
            }
            EncounterRequire(pickup, "native reward item pickup spawned near actual boss reward origin");
            // The client polls this file during tp-rewards and resolves the same object by this
            // netId.
            Record("encounter-reward-id.txt", Net(pickup).ToString());
            Write("REALTP server rewardNetId=" + Net(pickup) + " pickupIndex=" + pickup.pickupIndex);

            // This waits on the same step a second time, now for "done". The client sends it only
            // after finishing its own reward and death checks, up to 45 seconds.
            yield return WaitAck(reward, "done", 45f);
            EncounterRequire(encounterDefeated && encounterRewardCalls == 1 && encounterRewardDrops > 0, "native defeated event and exactly one DropRewards with real droplets");
            EncounterRequire(tp.bossGroup.combatSquad.memberCount == 0 && tp.isCharged,
                "server actual native squad cleared and TP Charged");
            EncounterRequire(encounterPlayer.master.money > gold && TeamManager.instance.GetTeamExperience(TeamIndex.Player) > xp,
                "server player gold/team experience increased through native death rewards");
            // Waits up to 15 seconds for the witness to complete. Finish then reports through
            // Check whether or not it completed.
            float deathUntil = Time.realtimeSinceStartup + 15f;
            while (!deathWitness.Complete && Time.realtimeSinceStartup < deathUntil) yield return null;
            deathWitness.Finish(Check);
            deathWitness = null;
            // The client leaves its command loop on "finish" without acknowledging it. The host
            // then allows 5 seconds for client-done.txt, which must start with "PASS".
            Send("finish", 0);
            float doneUntil = Time.realtimeSinceStartup + 5f;
            while (!File.Exists(Path.Combine(folder, "client-done.txt")) && Time.realtimeSinceStartup < doneUntil) yield return null;
            Check(File.Exists(Path.Combine(folder, "client-done.txt")) && Read("client-done.txt").StartsWith("PASS"), "REALTP remote final result PASS");
            Write("REALTP two-process encounter completed; no flat fixture/forced attack/weighted-selection/WAN/audio/balance claim");
        }

        /// <summary>
        /// Client side: waits up to 20 seconds for a local body that is alive, has a master, an
        /// input bank, an Interactor and effective authority. Only then does it write the stage
        /// file, so the host's 40 second wait ends only once the remote can interact.
        /// </summary>
        private IEnumerator ClientEncounter() {
            yield return EncounterReady();
            float ownerDeadline = Time.realtimeSinceStartup + 20f;
            CharacterBody readyOwner = null;
            while (Time.realtimeSinceStartup < ownerDeadline) {
                readyOwner = LocalUserManager.readOnlyLocalUsersList
                    .Select(u => u.cachedBody)
                    .FirstOrDefault(b => b && b.master && b.healthComponent && b.healthComponent.alive
                        && b.inputBank && b.GetComponent<Interactor>() && Util.HasEffectiveAuthority(b.gameObject));
                if (readyOwner) break;
                yield return null;
            }
            EncounterRequire(readyOwner, "remote local body, native Interactor and effective authority ready before interaction handshake");
            Write("REALTP owner bodyNetId=" + Net(readyOwner) + " masterNetId=" + Net(readyOwner.master)
                + " localUserCached=True authority=True");
            Record("encounter-client-stage.txt", Net(encounterTp).ToString());
            // Commands have the form "step|name|id". A line is run only when it has three fields,
            // both numbers parse, and step exceeds the last one run, so rereading the same file
            // every frame runs each command once. Example: with previous at 3, "4|tp-boss|1234"
            // runs; the next frame's identical read is skipped because 4 is not greater than 4.
            int previous = 0;
            while (!finished) {
                string[] command = Read("command.txt").Split('|');
                int step;
                uint id;
                if (command.Length != 3 || !int.TryParse(command[0], out step) || !uint.TryParse(command[2], out id) || step <= previous) { yield return null; continue; }
                previous = step;
                string name = command[1];
                if (name == "finish") break;
                // The failure count is snapshotted so each ack's success reflects only failures
                // raised while handling this command.
                int before = failures;
                if (name == "tp-activate") {
                    EncounterRequire(id == Net(encounterTp), "remote interaction target is actual replicated TP");
                    yield return RemoteActivateEncounter();
                    float until = Time.realtimeSinceStartup + 15f;
                    while (!encounterTp.isCharging && Time.realtimeSinceStartup < until) yield return null;
                    Check(encounterTp.isCharging, "REALTP remote observes native charging after own authenticated request");
                    Ack(step, "done", failures == before);
                } else if (name == "tp-boss") {
                    float until = Time.realtimeSinceStartup + 15f;
                    CharacterBody boss = null;
                    while (Time.realtimeSinceStartup < until) {
                        // Resolves the host's netId to the local replicated object. The loop ends
                        // when that body's model is ready and its master is in the replicated boss
                        // squad.
                        GameObject go = ClientScene.FindLocalObject(new NetworkInstanceId(id));
                        boss = go ? go.GetComponent<CharacterBody>() : null;
                        if (boss && EncounterModelReady(boss) && boss.master && encounterTp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss.master)) break;
                        yield return null;
                    }
                    EncounterRequire(boss && EncounterModelReady(boss) && boss.master && encounterTp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss.master),
                        "remote resolves same native boss/body and replicated actual TP squad membership");
                    observedBoss = boss;
                    Write("REALTP remote actualScene=" + SceneInfo.instance.sceneDef.baseSceneName + " tpNetId=" + Net(encounterTp)
                        + " masterNetId=" + Net(boss.master) + " bossNetId=" + Net(boss) + " squadContains=True");
                    Ack(step, "done", true);
                    boss = null;
                } else if (name.StartsWith("tp-attack-", StringComparison.Ordinal)) {
                    int attackIndex;
                    // "tp-attack-" is 10 characters, so Substring(10) yields the index;
                    // "tp-attack-2" gives 2. The index must be 0 to 2, and the id must equal the
                    // netId of the boss resolved under tp-boss.
                    EncounterRequire(int.TryParse(name.Substring(10), out attackIndex) && attackIndex >= 0 && attackIndex <= 2
                        && observedBoss && Net(observedBoss) == id, "bounded natural attack command targets exact replicated boss");
                    yield return ClientNaturalAttack(step, attackIndex);
                } else if (name == "tp-return") {
                    yield return RemoteReturnToHoldout();
                    Ack(step, "done", failures == before);
                } else if (name == "tp-rewards") {
                    // Audio is checked only outside batch mode. Each of the six event names must
                    // have at least one accepted post and appear in activeScavEvents.
                    if (!Application.isBatchMode) {
                        PrismantleCombatPresentation presentation = observedBoss
                            ? observedBoss.GetComponent<PrismantleCombatPresentation>() : null;
                        Check(presentation && PrismantleCombatPresentation.ScavengerBankReferenceOwned
                            && presentation.AudioPostsFailed == 0 && presentation.AudioPostsSkipped == 0,
                            "AUDIO rendered remote Scav bank owned and no rejected/skipped posts");
                        foreach (string expected in new[] {
                            "Play_scav_attack1_chargeup", "Play_scav_attack1_shoot", "Play_scav_attack2_chargeup",
                            "Play_scav_impact", "Play_scav_step", "Play_scav_attack2_explode"}) {
                            Check(presentation && presentation.AcceptedAudioPosts(expected) > 0 && activeScavEvents.Contains(expected),
                                "AUDIO natural remote attack active native voice verified " + expected
                                + " accepted=" + (presentation ? presentation.AcceptedAudioPosts(expected) : 0));
                        }
                        Write("AUDIO post acceptance telemetry, not audible mix proof: "
                            + (presentation ? presentation.AudioPostSnapshot : "missing"));
                    } else Write("AUDIO skipped: batch peer cannot verify native sound engine");
                    EncounterRequire(id == Net(encounterTp), "remote reward watch targets actual TP");
                    CharacterBody owner = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody).FirstOrDefault(b => b);
                    EncounterRequire(owner && owner.master, "remote native player/master for rewards");
                    CharacterMaster master = owner.master;
                    uint gold = master.money;
                    ulong xp = TeamManager.instance.GetTeamExperience(TeamIndex.Player);
                    // Snapshots gold, experience and existing pickup netIds before the kill, so
                    // only increases and new pickups count as rewards.
                    HashSet<uint> old = new HashSet<uint>(FindObjectsOfType<GenericPickupController>().Select(Net));
                    string deathFolder = Path.Combine(folder, "death");
                    Directory.CreateDirectory(deathFolder);
                    encounterVisual = BossRemoteVisualCapture.Begin(deathFolder, observedBoss, owner, -2);
                    deathWitness = BossDeathWitness.Begin(observedBoss, Path.Combine(folder, "client-death-cleanup.tsv"));
                    // The finally block stops the capture and finishes the witness whenever the
                    // block is left early, including through an exception.
                    try {
                        // Resolve/start the real-scene death observer before any possible
                        // immediate body/reward replication.
                        yield return null;
                        // The host kills the boss only after this "ready", so the observers
                        // started above exist before the death replicates.
                        Ack(step, "ready", true);
                        bool reward = false;
                        uint rewardId = 0;
                        float until = Time.realtimeSinceStartup + 40f;
                        while (Time.realtimeSinceStartup < until) {
                            // A reward counts only if the host's netId is nonzero, absent from the
                            // snapshot, resolves locally and is an item pickup.
                            if (uint.TryParse(Read("encounter-reward-id.txt"), out uint serverReward) && serverReward != 0 && !old.Contains(serverReward)) {
                                GameObject go = ClientScene.FindLocalObject(new NetworkInstanceId(serverReward));
                                GenericPickupController p = go ? go.GetComponent<GenericPickupController>() : null;
                                if (p && PickupCatalog.GetPickupDef(p.pickupIndex) != null && PickupCatalog.GetPickupDef(p.pickupIndex).itemIndex != ItemIndex.None) {
                                    reward = true;
                                    rewardId = serverReward;
                                }
                            }
                            // The loop leaves early only when every condition holds. Otherwise it
                            // runs the full 40 seconds, and the checks below report which
                            // condition failed. `!observedBoss` turns true once the replicated
                            // body is destroyed, because destroyed Unity objects compare equal to
                            // null.
                            if (reward && !observedBoss && deathWitness.Complete && encounterVisual.DeathComplete && encounterTp.bossGroup.combatSquad.memberCount == 0
                                && encounterTp.isCharged && master.money > gold && TeamManager.instance.GetTeamExperience(TeamIndex.Player) > xp) break;
                            yield return null;
                        }
                        Check(reward, "REALTP remote sees same new native reward pickup netId=" + rewardId);
                        Check(!observedBoss && encounterTp.bossGroup.combatSquad.memberCount == 0,
                            "REALTP remote observes native boss destruction and empty replicated squad");
                        Check(encounterTp.isCharged, "REALTP remote native TP reaches Charged (12s fixture)");
                        Check(master.money > gold && TeamManager.instance.GetTeamExperience(TeamIndex.Player) > xp,
                            "REALTP remote native gold and team experience replicated");
                    } finally {
                        if (encounterVisual != null) { encounterVisual.Stop(Check); encounterVisual = null; }
                        if (deathWitness) { deathWitness.Finish(Check); deathWitness = null; }
                    }
                    // "done" reports success only if no new failures were recorded during the
                    // rewards step.
                    Ack(step, "done", failures == before);
                } else EncounterRequire(false, "unexpected real-scene command " + name);
            }
        }

        /// <summary>
        /// Runs on the client to move its own body to the teleporter and interact with it through
        /// the native Interactor.
        /// </summary>
        private IEnumerator RemoteActivateEncounter() {
            CharacterBody owner = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody).FirstOrDefault(b => b);
            EncounterRequire(owner && Util.HasEffectiveAuthority(owner.gameObject) && owner.GetComponent<Interactor>(), "real remote owns native player body with Interactor");
            float until = Time.realtimeSinceStartup + 10f;
            float next = 0f;
            // While the body is still seated in its pod, it tries the seat interaction at most
            // once every 0.5 seconds, and only when the seat reports Available, for up to 10
            // seconds.
            while (owner.currentVehicle && Time.realtimeSinceStartup < until) {
                VehicleSeat seat = owner.currentVehicle;
                SurvivorPodController pod = seat.GetComponentInParent<SurvivorPodController>();
                Interactor interactor = owner.GetComponent<Interactor>();
                EncounterRequire(pod && seat.currentPassengerBody == owner, "only native own-pod exit; no forced ejection");
                if (Time.realtimeSinceStartup >= next && seat.GetInteractability(interactor) == Interactability.Available) {
                    next = Time.realtimeSinceStartup + 0.5f; interactor.AttemptInteraction(seat.gameObject);
                }
                yield return null;
            }
            EncounterRequire(!owner.currentVehicle, "native remote pod exit complete");
            // Vector3.back is world space (0,0,-1), so this point sits 2.2 units south of the
            // teleporter whatever its rotation.
            Vector3 from = encounterTp.transform.position + Vector3.back * 2.2f;
            // The ray drops 30 units from 10 above that point onto world geometry. A normal y
            // above 0.65 rejects surfaces steeper than about 49 degrees.
            EncounterRequire(Physics.Raycast(from + Vector3.up * 10f, Vector3.down, out RaycastHit support, 30f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && support.normal.y > 0.65f,
                "real stage support for remote TP interaction fixture");
            Write("REALTP remote owner-only TeleportHelper for interaction, NOT traversal proof; from="
                + owner.footPosition + " actualSupport=" + support.point + " collider=" + support.collider.name);
            // Movement input is cleared before the teleport. The body is placed 1.4 units above
            // the hit point and given 0.8 real seconds to settle before aiming.
            owner.inputBank.moveVector = Vector3.zero;
            TeleportHelper.TeleportBody(owner, support.point + Vector3.up * 1.4f);
            yield return new WaitForSecondsRealtime(0.8f);
            Interactor interactorAfter = owner.GetComponent<Interactor>();
            EncounterRequire(interactorAfter, "remote actual Interactor exists");
            // Aims the input bank from its aim origin toward the teleporter before the interaction
            // attempt.
            owner.inputBank.aimDirection = (encounterTp.transform.position - owner.inputBank.aimOrigin).normalized;
            interactorAfter.AttemptInteraction(encounterTp.gameObject);
            Write("REALTP actual remote Interactor.AttemptInteraction tp=" + Net(encounterTp)
                + " distance=" + Vector3.Distance(owner.corePosition, encounterTp.transform.position));
        }

        /// <summary>
        /// Appends one tab-separated row describing observedBoss at the current frame. The boss is
        /// dereferenced without a check, so the caller must ensure it is alive.
        /// </summary>
        private void TraceEncounterObservation() {
            CharacterBody boss = observedBoss;
            // Attack timing and phase come only from the state machine named "Weapon" when its
            // state is a PrismantleAttackState; otherwise those columns are -1.
            EntityStateMachine weaponMachine = boss.GetComponents<EntityStateMachine>().FirstOrDefault(s => s.customName == "Weapon");
            PrismantleAttackState attack = weaponMachine ? weaponMachine.state as PrismantleAttackState : null;
            PrismantleCombatPresentation presentation = boss.GetComponent<PrismantleCombatPresentation>();
            Vector3 foot = boss.footPosition;
            Animator animator = boss.modelLocator && boss.modelLocator.modelTransform
                ? boss.modelLocator.modelTransform.GetComponent<Animator>() : null;
            AnimatorStateInfo ai = default(AnimatorStateInfo);
            // Without a controller or any layer, the zeroed AnimatorStateInfo makes the hash and
            // normalized-time columns read 0.
            if (animator && animator.runtimeAnimatorController && animator.layerCount > 0) ai = animator.GetCurrentAnimatorStateInfo(0);
            // The holdout column is true only while the boss's master is still a member of the
            // teleporter's boss squad.
            bool holdout = encounterTp && encounterTp.bossGroup && boss.master && encounterTp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss.master);
            observations.WriteLine(Time.frameCount + "\t" + Number(Time.realtimeSinceStartup) + "\t" + (SceneInfo.instance ? SceneInfo.instance.sceneDef.baseSceneName : "none")
                + "\t" + Net(encounterTp) + "\t" + Net(boss.master) + "\t" + Net(boss) + "\t" + holdout
                + "\t" + (weaponMachine && weaponMachine.state != null ? weaponMachine.state.GetType().Name : "none")
                + "\t" + Number(attack != null ? attack.PresentationAge : -1f) + "\t" + (attack != null ? attack.Phase : -1)
                + "\t" + Number(presentation ? presentation.PoseWeight : 0f)
                + "\t" + Number(foot.x) + "\t" + Number(foot.y) + "\t" + Number(foot.z)
                + "\t" + (boss.characterMotor && boss.characterMotor.isGrounded)
                + "\t" + ai.fullPathHash + "\t" + Number(ai.normalizedTime)
                + "\t" + EncounterAttackFields(boss, attack));
            TraceEncounterBones(boss);
            ObserveScavAudio(boss);
            // Rows are flushed every 60 frames, so up to 59 recent rows can still be buffered at
            // any moment.
            if (Time.frameCount % 60 == 0) observations.Flush();
        }
    }
}
