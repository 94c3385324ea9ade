/*
 * Runs the live host and client halves of a test of the boss's three natural attacks. On the host,
 * HostAllNaturalAttacks goes through ids 1, 0 and 2. For each one it holds the boss's AI under a
 * setup lease until the boss settles, and adds a player health fixture for ids 1 and 2. It then
 * sends "tp-attack-<id>" and waits for the client's "ready", gives control back to production AI,
 * and samples the trial until the client acks "done". ClientNaturalAttack handles one such step.
 * It settles, places the owner, checks the host's "attack-health-fixture.txt" record, acks
 * "ready", measures health loss or projectile ids, and restores the owner's inputs. The host must
 * Record that metadata before sending the step, because the client Reads it after placement.
 */
using BepInEx;
using EntityStates;
using HG;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenlelin.PrismantleBoss {
    sealed partial class BossPeerValidation : MonoBehaviour {
        /// <summary>
        /// Host side of the whole sequence. The lease, the fixture and the trial are built fresh
        /// for each attack id and released in the per-id finally block. After all three trials the
        /// owner is returned and production AI must still be enabled.
        /// </summary>
        IEnumerator HostAllNaturalAttacks(CharacterBody boss) {
            // Waits up to five seconds for the native timed spawn protection to run out. At that
            // point the player should hold exactly one HiddenInvincibility stack, the persistent
            // guard, and no timed ones.
            float guardUntil = Time.realtimeSinceStartup + 5f;
            while (encounterPlayer && (NativeHiddenTimedCount(encounterPlayer) != 0 || encounterPlayer.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) != 1) && Time.realtimeSinceStartup < guardUntil) yield return null;
            EncounterRequire(encounterPlayer && NativeHiddenTimedCount(encounterPlayer) == 0 && encounterPlayer.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) == 1,
                "native timed spawn guard expired; exactly ONE persistent fixture-owned guard remains; " + NativeHealthReadback(encounterPlayer));
            // Order matters: claw (1), then volley (0), then rush (2). The rush needs the
            // courtyard relocation and a full utility stock, so it runs last.
            foreach (int id in new[] { 1, 0, 2 }) {
                SetupAiLease setup = null;
                AttackPlayerHealthFixture playerFixture = null;
                try {
                // The lease is also stored in activeSetupAiLease so it can be reached during the
                // setup window. Both are cleared in the finally block.
                setup = new SetupAiLease(boss, Write);
                activeSetupAiLease = setup;
                // Flat horizontal settling: only movement in the ground plane
                // resets the stability timer.
                float settleDeadline = Time.realtimeSinceStartup + 10f;
                // stableSince is reset on each horizontal move larger than 0.05. For example, if
                // the boss slides 0.1 at t=1.0, the earliest point it can count as settled is
                // t=1.4.
                float stableSince = Time.realtimeSinceStartup;
                Vector3 anchor = boss.transform.position;
                bool stable = false;
                // AI inputs are released again every frame because the suspended AI may still
                // leave inputs set. Settling needs the Weapon machine in Idle plus 0.4 seconds
                // without horizontal drift, within ten seconds.
                while (boss && Time.realtimeSinceStartup < settleDeadline) {
                    setup.ReleaseAiInputs();
                    EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Weapon");
                    // ProjectOnPlane removes the vertical part, so falling or stepping down never
                    // resets the stability timer.
                    if (Vector3.ProjectOnPlane(boss.transform.position - anchor, Vector3.up).magnitude > .05f) {
                        anchor = boss.transform.position;
                        stableSince = Time.realtimeSinceStartup;
                    }
                    if (weapon && weapon.state is Idle && Time.realtimeSinceStartup - stableSince >= .4f) {
                        stable = true;
                        break;
                    }
                    yield return null;
                }
                EncounterRequire(boss && stable,
                    "AI-suspended SETUP: existing native attack finished naturally, WeaponIdle/rootstable before owner placement=" + id);
                if (id == 2) {
                    // Positioning waits until the native utility is ready in
                    // the yard. It never resets a native cooldown or calls IsReady.
                    yield return RelocateRushBossToCourtyard(boss, setup);
                    // The rush must really sit in the utility slot as PrismantleContent.RushSkill.
                    // Otherwise waiting on its stock would measure the wrong skill.
                    SkillLocator locator = boss.GetComponent<SkillLocator>();
                    GenericSkill utility = locator ? locator.utility : null;
                    EncounterRequire(utility && utility.skillDef && utility.skillDef == PrismantleContent.RushSkill,
                        "actual native rush utility slot/SkillDef available for raw-stock setup precondition");
                    // Wait budget is the base recharge plus five, clamped to 5–30 seconds. A
                    // recharge of 8 gives 13 seconds, 40 gives 30, and 0 gives 5.
                    float budget = Mathf.Clamp(utility.skillDef.baseRechargeInterval + 5f, 5f, 30f);
                    float stockDeadline = Time.realtimeSinceStartup + budget;
                    Write("REALTP before rush placement wait RAW native utility stock=" + utility.stock
                        + " required=" + utility.skillDef.requiredStock
                        + " rechargeStopwatch=" + utility.rechargeStopwatch.ToString()
                        + " cooldownRemaining=" + utility.cooldownRemaining.ToString()
                        + " baseRecharge=" + utility.skillDef.baseRechargeInterval.ToString()
                        + " budget=" + budget.ToString()
                        + " ownerStaysAtPriorPosition=True noIsReady/navGate/cooldownWrites");
                    // AI remains suspended. No `IsReady`, cooldown, speed, or stock writes.
                    while (boss && utility && utility.stock < utility.skillDef.requiredStock
                        && Time.realtimeSinceStartup < stockDeadline) yield return null;
                    // The -1 fallbacks let the failure message be built even if the utility or its
                    // SkillDef is gone by the time the check runs.
                    EncounterRequire(boss && utility && utility.stock >= utility.skillDef.requiredStock,
                        "native rush raw stock ready BEFORE formula-qualified20m owner placement; stock=" + (utility ? utility.stock : -1)
                        + " required=" + (utility && utility.skillDef ? utility.skillDef.requiredStock : -1)
                        + " rechargeStopwatch=" + (utility ? utility.rechargeStopwatch : -1f).ToString()
                        + " cooldownRemaining=" + (utility ? utility.cooldownRemaining : -1f).ToString());
                }
                // The volley (id 0) gets no player health fixture. Only the claw and rush damage
                // checks use one.
                playerFixture = id == 0 ? null : new AttackPlayerHealthFixture(encounterPlayer, boss, id, folder, Write);
                activeAttackHealthFixture = playerFixture;
                if (playerFixture != null) {
                    // Waits up to ten seconds for the fixture's native BoostHp inventory and stats
                    // to settle before filling health and adding the guard.
                    float statsDeadline = Time.realtimeSinceStartup + 10f;
                    while (!playerFixture.NativeStatsReady && Time.realtimeSinceStartup < statsDeadline) yield return null;
                    EncounterRequire(playerFixture.NativeStatsReady, "server native BoostHp inventory/stat readiness; " + playerFixture.Readback);
                    playerFixture.FillNativeHealthAndGuard();
                    // Written as "id|count". The client splits on '|' and expects exactly these
                    // two integers.
                    Record("attack-health-fixture.txt", id + "|" + playerFixture.TargetPermanentCount);
                    Write("REALTP native health fixture prepared " + playerFixture.Readback);
                }
                // For the volley, the attack state already running before the step is sent is
                // passed into the trial. Its projectiles then do not count toward the fresh
                // measured attack.
                EntityStateMachine preSetupWeapon = boss.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Weapon");
                PrismantleAttackState preSetupAttack = preSetupWeapon ? preSetupWeapon.state as PrismantleAttackState : null;
                // Send returns the step number that both WaitAck calls below match against. The
                // client has up to 30 seconds to finish placement and ack "ready".
                int step = Send("tp-attack-" + id, Net(boss));
                yield return WaitAck(step, "ready", 30f);
                var trial = new NaturalAttackTrial(id, id == 0 ? preSetupAttack : null);
                // Inputs are released one last time before the lease is disposed. Production AI
                // then starts the measured trial from neutral inputs, and the check below needs at
                // least one enabled BaseAI.
                setup.ReleaseAiInputs();
                setup.Dispose();
                activeSetupAiLease = null;
                EncounterRequire(boss && boss.master && boss.master.GetComponents<BaseAI>().Any(ai => ai && ai.enabled),
                    "SETUP ended: native production AI enabled BEFORE measured trial=" + id);
                Write("REALTP MEASUREMENT begins attack=" + id
                    + " nativeAIEnabled=True inputsRecomputedByNativeAI=True no forced state/cooldown/stat writes to boss");
                // The ack enumerator is stepped by hand instead of yielded directly. This lets the
                // per-frame checks run between its steps, and wait.Current is passed on as this
                // coroutine's own yield.
                var wait = WaitAck(step, "done", 55f);
                float nextRushDiagnostic = 0f;
                while (wait.MoveNext()) {
                    // Any frame where the boss, its master or every BaseAI is missing or disabled
                    // fails the trial. The isolation rules are checked each frame in the same way.
                    if (!boss || !boss.master || !boss.master.GetComponents<BaseAI>().Any(ai => ai && ai.enabled))
                        EncounterRequire(false, "native boss AI must remain enabled throughout measured attack=" + id);
                    if (FindObjectsOfType<CombatDirector>().Any(d => d && d.enabled)) {
                        TraceEncounterDirectors("unexpected-reenable-during-trial");
                        EncounterRequire(false, "native director unexpectedly re-enabled during isolated mechanics trial=" + id);
                    }
                    CharacterBody[] ambient = EncounterAmbientMonsters(boss);
                    if (ambient.Length != 0)
                        EncounterRequire(false, "unexpected ambient Monster spawned during isolated mechanics trial=" + id
                            + " unexpected=" + string.Join(",", ambient.Select(b => b.name + "#" + Net(b)).ToArray()));
                    // Rush eligibility is traced at most once a second. nextRushDiagnostic starts
                    // at zero, so the first frame always traces.
                    if (id == 2 && Time.realtimeSinceStartup >= nextRushDiagnostic) {
                        TraceNativeRushEligibility(boss);
                        nextRushDiagnostic = Time.realtimeSinceStartup + 1f;
                    }
                    if (playerFixture != null) playerFixture.UpdateDamageWindow(boss, id);
                    trial.Sample(boss);
                    // Recorded once the volley trial completes, and written again on later frames.
                    // The client polls this record and compares it with its own projectile ids.
                    if (id == 0 && trial.Complete) Record("volley-authoritative-native-ids.txt", trial.NativeIds);
                    yield return wait.Current;
                }
                // One final sample after the client's "done", so a hit or state change from the
                // last frame still reaches the summary.
                trial.Sample(boss);
                EncounterRequire(trial.Complete, "server complete natural attack " + trial.Summary);
                if (playerFixture != null) {
                    // The claw or rush must hit one unique victim and produce one own DamageReport
                    // with no foreign ones. The measured loss must also be positive and within
                    // 0.25 of the reported damage. For example, a loss of 42.1 against a report of
                    // 42.0 passes.
                    EncounterRequire(trial.VictimCount == 1 && playerFixture.TraceHealthy
                        && playerFixture.OwnDamageReports == 1 && playerFixture.ForeignDamageReports == 0
                        && playerFixture.Loss > 0f && Mathf.Abs(playerFixture.Loss - playerFixture.ReportedDamage) < .25f,
                        "server native " + (id == 1 ? "claw" : "rush") + " exactlyone unique player victim and one matching native DamageReport; "
                        + playerFixture.Summary + " native hidden BoostHp fixture no balance claim");
                    Record("host-damage-" + id + ".txt", playerFixture.Summary);
                }
                Record("host-attack-" + id + ".txt", trial.Summary);
                } finally {
                    // The fixture and lease are released whether this id's iteration finishes or
                    // leaves early. The active fields are then cleared so nothing still points at
                    // disposed objects.
                    if (playerFixture != null) playerFixture.Dispose();
                    activeAttackHealthFixture = null;
                    if (setup != null) setup.Dispose();
                    activeSetupAiLease = null;
                }
            }
            // Returns the owner using encounterTp's net id. The last check confirms production AI
            // was still enabled after all three trials.
            int e = Send("tp-return", Net(encounterTp));
            yield return WaitAck(e, "done", 20f);
            EncounterRequire(boss && boss.master && boss.master.GetComponents<BaseAI>().Any(ai => ai && ai.enabled),
                "allthree native AI trials retain enabled production AI");
        }

        /// <summary>
        /// Client side of one attack step. It acks "ready" to the host once the boss is idle and
        /// settled, the owner is placed and any health fixture is confirmed. It acks "done" with a
        /// pass flag when measurement ends.
        /// </summary>
        IEnumerator ClientNaturalAttack(int step, int id) {
            CharacterBody boss = observedBoss;
            // The owner is the first local user body this client has effective authority over.
            // Every input write below goes to that body only.
            CharacterBody owner = LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody)
                .FirstOrDefault(b => b && Util.HasEffectiveAuthority(b.gameObject));
            EncounterRequire(boss && owner && owner.inputBank, "natural attack placement uses only authenticated owner's native body");
            // Move, aim and sprint are saved so the finally block can restore them after the
            // per-frame overrides in the measurement loop.
            Vector3 savedMove = owner.inputBank.moveVector, savedAim = owner.inputBank.aimDirection;
            bool savedSprint = owner.isSprinting;
            var trial = new NaturalAttackTrial(id, null);
            // Baseline failure count. The "done" ack reports success only if no Check or require
            // in this step added failures.
            int before = failures;
            try {
                EntityStateMachine initialWeapon = boss.GetComponents<EntityStateMachine>()
                    .FirstOrDefault(m => m.customName == "Weapon");
                float idleDeadline = Time.realtimeSinceStartup + 8f;
                // Waits up to eight seconds for any replicated PrismantleAttackState on the Weapon
                // machine to end. The state after that must be Idle.
                while (boss && initialWeapon && initialWeapon.state is PrismantleAttackState
                    && Time.realtimeSinceStartup < idleDeadline) yield return null;
                EncounterRequire(boss && initialWeapon && initialWeapon.state is Idle,
                    "previous native Weapon attack exited to Idle before initial range placement=" + id);
                // The same 0.05 horizontal, 0.4-second settle rule as the host, but read-only and
                // limited to four seconds.
                float settleUntil = Time.realtimeSinceStartup + 4f;
                // Boss horizontal root stability (not downward gravity).
                float stableSince = Time.realtimeSinceStartup;
                Vector3 replicaAnchor = boss.transform.position;
                bool replicaStable = false;
                while (boss && Time.realtimeSinceStartup < settleUntil) {
                    if (Vector3.ProjectOnPlane(boss.transform.position - replicaAnchor, Vector3.up).magnitude > .05f) {
                        replicaAnchor = boss.transform.position;
                        stableSince = Time.realtimeSinceStartup;
                    }
                    if (Time.realtimeSinceStartup - stableSince >= .4f && initialWeapon.state is Idle) {
                        replicaStable = true; break;
                    }
                    yield return null;
                }
                EncounterRequire(boss && replicaStable,
                    "actual native-replicated boss settled under setup AI lease before owner range search");
                Write("REALTP placement begins from actual native Weapon Idle attack=" + id
                    + " bossFoot=" + boss.footPosition + " ownerFoot=" + owner.footPosition);
                yield return PlaceOwnerForAttack(owner, boss, id, 0);
                if (id != 0) {
                    string[] metadata = Read("attack-health-fixture.txt").Split('|');
                    // The record must hold exactly two fields, the first matching this id. The
                    // second is the BoostHp count the owner's inventory must reach.
                    EncounterRequire(metadata.Length == 2 && int.TryParse(metadata[0], out int fixtureId)
                        && fixtureId == id && int.TryParse(metadata[1], out int targetCount),
                        "native BoostHp fixture command metadata valid");
                    // Parsed again because, under C#'s definite-assignment rules, the
                    // short-circuited condition does not count as assigning targetCount. The
                    // earlier TryParse already proved it parses.
                    targetCount = int.Parse(metadata[1]);
                    int stableFrames = 0;
                    // stableSince is reused here as a ten-second deadline, not as a timestamp.
                    stableSince = Time.realtimeSinceStartup + 10f;
                    while (owner && Time.realtimeSinceStartup < stableSince) {
                        HealthComponent owned = owner.healthComponent;
                        bool ready = owner.inventory && owner.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp) == targetCount
                            && NativeHealthStatsSettled(owner) && owned.fullHealth > 0f
                            && Mathf.Abs(owned.health - owned.fullHealth) < .1f
                            && Mathf.Abs(owned.shield - owned.fullShield) < .1f;
                        // Readiness needs two frames in a row. For example, frames ready, not,
                        // ready, ready give counts 1, 0, 1, 2 and then stop.
                        stableFrames = ready ? stableFrames + 1 : 0;
                        if (stableFrames >= 2) break; yield return null;
                    }
                    Write("REALTP remote native health fixture readiness " + NativeHealthReadback(owner));
                    EncounterRequire(stableFrames >= 2, "remote actual native BoostHp inventory and settled fullhealth/shield ready before baseline; " + NativeHealthReadback(owner));
                }
                // For the volley, stableSince becomes a 12-second deadline and settleUntil becomes
                // the time of the last horizontal move. Each new setup attack seen is logged as
                // unscored.
                if (id == 0) {
                    // Wait for the current native attack state to finish while
                    // the boss settles horizontally; only then arm a fresh
                    // idle-to-trigger measurement.
                    stableSince = Time.realtimeSinceStartup + 12f;
                    settleUntil = Time.realtimeSinceStartup;
                    replicaAnchor = boss.transform.position;
                    PrismantleAttackState lastSetupAttack = null;
                    bool setupIdle = false;
                    while (boss && Time.realtimeSinceStartup < stableSince) {
                        EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Weapon");
                        PrismantleAttackState active = weapon ? weapon.state as PrismantleAttackState : null;
                        if (active != null && active != lastSetupAttack) {
                            lastSetupAttack = active;
                            Write("REALTP UNSCORED setup attack before arming id=" + active.AttackId
                                + " age=" + active.PresentationAge.ToString()
                                + " localState=" + active.GetHashCode());
                        }
                        if (Vector3.ProjectOnPlane(boss.transform.position - replicaAnchor, Vector3.up).magnitude > .05f) {
                            replicaAnchor = boss.transform.position;
                            settleUntil = Time.realtimeSinceStartup;
                        }
                        if (Time.realtimeSinceStartup - settleUntil >= .4f && weapon && weapon.state is Idle) {
                            setupIdle = true; break;
                        }
                        yield return null;
                    }
                    EncounterRequire(setupIdle,
                        "read-only boss horizontal settle .4s then actual native Idle before trial ready; requested=" + id);
                    // The trial is rebuilt with the last setup attack seen, so that state's
                    // projectiles are left out of the measured volley.
                    trial = new NaturalAttackTrial(id, lastSetupAttack);
                    Write("REALTP armed fresh natural trial id=" + id
                        + " bossFoot=" + boss.footPosition.ToString()
                        + " excludedLastSetupState=" + (lastSetupAttack != null ? lastSetupAttack.GetHashCode() : 0));
                }
                string attackFolder = Path.Combine(folder, "attack-" + id);
                Directory.CreateDirectory(attackFolder);
                // Each attack's visual capture writes into its own attack-<id> folder. It is
                // stopped in the finally block.
                encounterVisual = BossRemoteVisualCapture.Begin(attackFolder, boss, owner, id);

                // Health, shield and barrier are summed so damage taken by any layer counts as
                // loss.
                float initialHealth = owner.healthComponent.health + owner.healthComponent.shield + owner.healthComponent.barrier;
                float previousHealth = initialHealth;
                float healthLoss = 0f;
                int healthDropSamples = 0;
                Ack(step, "ready", true);
                float until = Time.realtimeSinceStartup + 40f;
                // Runs up to 40 seconds or until the trial completes. The owner stands still, does
                // not sprint and aims at the boss's main hurtbox, with no transform writes.
                while (boss && owner && Time.realtimeSinceStartup < until && !trial.Complete) {
                    // Suppresses only the owner's movement input and sprinting
                    // and aims at the boss. No transform writes.
                    owner.inputBank.moveVector = Vector3.zero;
                    owner.isSprinting = false;
                    owner.inputBank.aimDirection = (boss.mainHurtBox.transform.position - owner.inputBank.aimOrigin).normalized;
                    trial.Sample(boss);
                    float combined = owner.healthComponent.health + owner.healthComponent.shield + owner.healthComponent.barrier;
                    // Counts frames where the combined pool fell by more than 0.01. healthLoss
                    // keeps the largest single-frame drop: 500, 480, 480 gives a loss of 20 from
                    // one drop sample.
                    if (combined < previousHealth - .01f) healthDropSamples++;
                    healthLoss = Mathf.Max(healthLoss, previousHealth - combined);
                    previousHealth = combined;
                    yield return null;
                }
                if (id != 0) {
                    settleUntil = Time.realtimeSinceStartup + 2f;
                    // For claw and rush, polls up to two more seconds only while no loss has been
                    // seen yet, since the hit may land after the trial completes.
                    while (owner && healthLoss <= 0f && Time.realtimeSinceStartup < settleUntil) {
                        float combined = owner.healthComponent.health + owner.healthComponent.shield + owner.healthComponent.barrier;
                        if (combined < previousHealth - .01f) healthDropSamples++;
                        healthLoss = Mathf.Max(healthLoss, previousHealth - combined);
                        previousHealth = combined;
                        yield return null;
                    }
                    // Passes only with one drop frame, a positive loss and no victims in the
                    // client's own trial.
                    bool healthLossOnce = healthLoss > 0f && healthDropSamples == 1 && trial.VictimCount == 0;
                    Check(healthLossOnce,
                        "REALTP remote native " + (id == 1 ? "claw" : "rush") + " health loss once; delta=" + healthLoss
                        + " observedDropSamples=" + healthDropSamples + " localAuthorityVictims=" + trial.VictimCount + " native BoostHp fixture; not balance proof");
                } else {
                    settleUntil = Time.realtimeSinceStartup + 2f;
                    // Polls up to two seconds for the host's recorded native ids to equal the
                    // client's. The check also needs exactly five projectiles.
                    while (Read("volley-authoritative-native-ids.txt") != trial.NativeIds && Time.realtimeSinceStartup < settleUntil)
                        yield return null;
                    Check(Read("volley-authoritative-native-ids.txt") == trial.NativeIds && trial.ProjectileCount == 5,
                        "REALTP remote actualfive native projectileIDs exactlymatchserver metadata; no projectile poses in coordination");
                }
                float idleUntil = Time.realtimeSinceStartup + 4f;
                // Gives the visual capture up to four seconds to record a complete phase plus an
                // idle sample before the checks.
                while (encounterVisual && !encounterVisual.HasCompletePhaseAndIdleSample && Time.realtimeSinceStartup < idleUntil)
                    yield return null;
                Check(trial.Complete, "REALTP remote complete natural attack " + trial.Summary);
                // No PrismantleTelegraph may exist, because warnings here come from animation
                // only.
                Check(!FindObjectsOfType<PrismantleTelegraph>().Any(),
                    "REALTP animation-led warning policy: no colored ground guides for attack=" + id);
                Record("client-attack-" + id + ".txt", trial.Summary);
                if (id != 0)
                    Record("client-damage-" + id + ".txt",
                        "nativeInitialCombined=" + initialHealth + " nativeCombinedLoss=" + healthLoss + " nativeFinalCombined=" + previousHealth
                        + " nativeDropSamples=" + healthDropSamples + " localAuthorityVictims=" + trial.VictimCount);
            } finally {
                // Uses a reference test instead of the truthiness check used on the capture
                // earlier, so Stop still runs on any captured instance that check would treat as
                // false.
                if (!ReferenceEquals(encounterVisual, null)) { encounterVisual.Stop(Check); encounterVisual = null; }
                if (owner && owner.inputBank) {
                    owner.inputBank.moveVector = savedMove; owner.inputBank.aimDirection = savedAim; owner.isSprinting = savedSprint;
                }
            }
            // Sent after the finally block, so the host gets "done" only once the owner's inputs
            // are restored.
            Ack(step, "done", failures == before);
        }
    }
}
