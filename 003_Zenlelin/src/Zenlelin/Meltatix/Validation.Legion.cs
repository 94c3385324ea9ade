/*
 * Runs a live coroutine test of an alternate special skill that summons ten soldier minions. It
 * temporarily swaps that skill into the owner's special slot, gives probe items, positions owner
 * and enemy, and fires the skill. It then checks the summoned legion step by step: roster and
 * status (including a serialization roundtrip), ownership, inheriting items, body setup, ping
 * focus, spear damage and cadence, friendly fire, regroup, recast replacement, the thirty-second
 * expiry, and cleanup when the owner dies. Later steps reuse the first legion's masters and
 * bodies, so the order matters. A try/finally puts back the damage subscription, ping, roster,
 * skill override, item counts and positions, and removes spawned fixtures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace Zenlelin.Meltatix
{
    sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that is meant to be driven by a caller that honours its yielded waits. The
        /// owner and enemy bodies must already exist, and origin is the spot where every fixture is
        /// placed.
        /// </summary>
        IEnumerator LegionChecks(CharacterBody owner, CharacterBody enemy, Vector3 origin)
        {
            var roster = owner.GetComponent<LegionRoster>();
            Check(roster, "Player owns a legion roster");
            // Returns before any state is changed, so there is nothing to restore yet.
            if (!roster) yield break;
            var special = owner.skillLocator.special;
            // Finds the legion skill by its activation state type, not by its name; the `d &&`
            // guard skips null defs, and FirstOrDefault yields null when no variant matches.
            var legionDef = special.skillFamily.variants.Select(v => v.skillDef)
                .FirstOrDefault(d => d && d.activationState.stateType == typeof(LegionCall));
            // Needing at least two variants shows the legion skill shares the family with another
            // choice.
            Check(legionDef && special.skillFamily.variants.Length >= 2, "Legion is an alternate R loadout skill");
            if (!legionDef) yield break;

            var saved = new Dictionary<ItemIndex, int>();
            var probeItems = new List<ItemDef> { RoR2Content.Items.Hoof, RoR2Content.Items.Syringe };
            // A CannotCopy stat item exercises the native tag filter. When none is available the result is logged.
            var excludedProbe = new ItemDef[] { RoR2Content.Items.BoostDamage, RoR2Content.Items.BoostHp }
                .FirstOrDefault(d => d && d.ContainsTag(ItemTag.CannotCopy));
            if (excludedProbe) probeItems.Add(excludedProbe);
            // Records the permanent count of each probe item before it is changed, so the finally
            // block can rebuild exactly these counts.
            foreach (var item in probeItems) saved[item.itemIndex] = owner.inventory.GetItemCountPermanent(item);
            var oldOwnerPosition = owner.footPosition;
            var oldEnemyPosition = enemy.footPosition;
            CharacterMaster allyMaster = null;
            CharacterMaster disposableOwnerMaster = null;
            CharacterMaster pingEnemyMaster = null;
            Action<DamageReport> observe = null;
            var pinger = owner.master.GetComponent<PingerController>();
            // When the master had no PingerController, one is added only for this test and flagged
            // so the finally block destroys it again.
            var addedPinger = !pinger;
            if (!pinger) pinger = owner.master.gameObject.AddComponent<PingerController>();
            var savedPing = pinger.currentPing;
            // The finally block unsets the override with the same source, def and priority, which
            // must match for the override to be removed.
            special.SetSkillOverride(this, legionDef, GenericSkill.SkillOverridePriority.Contextual);
            try
            {
                // Counts of one cannot prove copying.
                owner.inventory.GiveItemPermanent(RoR2Content.Items.Hoof, 2);
                owner.inventory.GiveItemPermanent(RoR2Content.Items.Syringe, 3);
                if (excludedProbe) owner.inventory.GiveItemPermanent(excludedProbe, 2);
                // Puts the enemy 20 units in front of the owner, so the first cast has a nearby
                // target.
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20f);
                Aim(owner, enemy);
                // Refilling stock lets ExecuteIfReady succeed whatever cooldown the slot was in;
                // its return value shows whether the skill actually fired.
                special.ResetStock();
                Check(special.ExecuteIfReady(), "Alternate R executes through the normal skill slot");
                yield return new WaitForSeconds(0.7f);

                var first = roster.Masters.ToArray();
                var bodies = first.Select(m => m.GetBody()).Where(b => b).ToArray();
                // Duplicate masters or bodies only fail this check. The early exit below fires
                // only on a wrong count, because later steps index first[0] and bodies[0].
                Check(first.Length == 10 && first.Distinct().Count() == 10 && bodies.Length == 10 && bodies.Distinct().Count() == 10,
                    "Legion creates exactly ten distinct masters and ten distinct living bodies");
                // A yield break inside the try still runs the finally block, so an early exit here
                // still restores everything.
                if (first.Length != 10 || bodies.Length != 10) yield break;
                var orders = first.Select(m => m.GetComponent<SoldierOrders>()).ToArray();
                // `o => o` uses Unity's null conversion, so a master missing SoldierOrders fails
                // this check.
                Check(orders.All(o => o) && orders.Select(o => o.FormationSlot).Distinct().Count() == 10 &&
                      orders.Select(o => o.FormationPosition).Distinct().Count() == 10,
                    "Ten soldiers receive distinct grounded formation slots");
                var status = owner.GetComponent<LegionStatus>();
                // About 0.7 s have passed since the cast, so a thirty-second lifetime should read
                // near 29.3, inside the (28, 30] window.
                Check(status && status.ActiveCount == 10 && status.RemainingSeconds > 28f &&
                    status.RemainingSeconds <= 30f && status.Generation == roster.Generation,
                    "Server legion status reports actual count, generation and bounded lifetime");
                if (status)
                {
                    // Serializes the live status with initialState true into a writer, then
                    // decodes it into a fresh component on a throwaway object, so the roundtrip
                    // runs without a second client.
                    var statusProbe = new GameObject("LegionStatusPayloadProbe");
                    var decoded = statusProbe.AddComponent<LegionStatus>();
                    var payload = new NetworkWriter();
                    status.OnSerialize(payload, true);
                    decoded.OnDeserialize(new NetworkReader(payload.ToArray()), true);
                    Check(decoded.ActiveCount == status.ActiveCount && decoded.Generation == status.Generation &&
                          Mathf.Abs(decoded.RemainingSeconds - status.RemainingSeconds) < 0.1f,
                        "Legion status serialization roundtrip preserves count and lifetime (transport requires multiplayer playtest)");
                    Object.Destroy(statusProbe);
                }
                // Enqueueing preserves every validation pose.
                poseActions.Enqueue(() => ModelPreview(bodies[0].modelLocator.modelTransform.gameObject,
                    bodies[0].footPosition + Vector3.up * 0.55f,
                    "soldier", new Vector3(3f, 1.5f, 6f), 0f));
                yield return null; // Let master/body/ownership Start hooks complete.
                // Ownership is checked through each master's minionOwnership link back to the
                // owner's master, and team membership through each body's team component.
                Check(first.All(m => m.minionOwnership && m.minionOwnership.ownerMaster == owner.master) &&
                      bodies.All(b => b.teamComponent.teamIndex == owner.teamComponent.teamIndex),
                    "All ten soldiers belong to the owner and share its team");
                Check(first.All(m => LegionInventoriesMatch(owner.inventory, m.inventory)),
                    "Every catalog item stack is inherited, including nontrivial initial stack counts");
                // Compares the CannotCopy item's count directly, since this tag would normally
                // keep it from being copied.
                if (excludedProbe)
                    Check(first.All(m => m.inventory.GetItemCountPermanent(excludedProbe) == owner.inventory.GetItemCountPermanent(excludedProbe)),
                        "Explicit include-all inheritance retains native CannotCopy item " + excludedProbe.name);
                else Plugin.Log.LogInfo("Legion validation: no safe native CannotCopy stat item was available for a separate filter probe.");
                // Lacking LegionRoster and a special slot stops soldiers from summoning their own
                // legions; exactly one GenericSkill leaves only the spear.
                Check(bodies.All(b => b.GetComponent<MeltatixSoldier>() && !b.GetComponent<LegionRoster>() &&
                      !b.GetComponent<ShieldController>() && !b.skillLocator.special && b.GetComponents<GenericSkill>().Length == 1),
                    "Soldiers have spear-only skills and cannot recursively summon or use the player shield");
                // Expects each soldier's model scale to be 0.45 times the owner's, with a
                // vector-distance tolerance of 0.001; an owner at (1,1,1) gives (0.45,0.45,0.45).
                Check(bodies.All(b => Vector3.Distance(b.modelLocator.modelTransform.localScale,
                    owner.modelLocator.modelTransform.localScale * 0.45f) < 0.001f),
                    "All ten Silvaxes use the intended miniature model scale");
                // The search includes inactive children, but a spear counts only if it is active
                // in the hierarchy and has at least one enabled renderer.
                Check(bodies.All(b => b.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).Any(t =>
                    t.name == "MeltatixSoldierSpear" && t.gameObject.activeInHierarchy && t.GetComponentsInChildren<Renderer>().Any(r => r.enabled))),
                    "All ten miniature models carry a visible spear");
                // The capsule height must match the model scale too; an owner capsule of height 2
                // gives 0.9, within 0.01.
                Check(bodies.All(b => b.GetComponent<CapsuleCollider>() &&
                      Mathf.Abs(b.GetComponent<CapsuleCollider>().height -
                        owner.GetComponent<CapsuleCollider>().height * 0.45f) < 0.01f),
                    "Physical collision capsules match miniature scale");

                // Both the add and removal paths must propagate to every soldier.
                owner.inventory.GiveItemPermanent(RoR2Content.Items.Syringe, 2);
                // After these calls the owner holds two more Syringes and one fewer Hoof than
                // before; the 0.25 s wait gives the change time to reach the soldiers.
                owner.inventory.RemoveItemPermanent(RoR2Content.Items.Hoof, 1);
                yield return new WaitForSeconds(0.25f);
                Check(first.All(m => LegionInventoriesMatch(owner.inventory, m.inventory)),
                    "All ten inventories update after both owner pickup and stack removal");

                // A newly created enemy receives a native ping. The fixture AI already has a
                // nearer enemy, so the updated commander + owner test isolates focus priority.
                pingEnemyMaster = Spawn(Content.Load<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab"),
                    origin + Vector3.forward * 32f + Vector3.right * 3f, TeamIndex.Monster);
                var pingEnemy = pingEnemyMaster ? pingEnemyMaster.GetBody() : null;
                Check(pingEnemy, "A farther enemy spawns for the live ping priority test");
                if (pingEnemy)
                {
                    Freeze(pingEnemy);
                    // Points every soldier's AI at the nearer enemy first and refreshes it, so a
                    // passing check proves the ping overrode an existing target.
                    foreach (var member in first)
                    {
                        var memberAI = member.GetComponent<BaseAI>();
                        memberAI.currentEnemy.gameObject = enemy.gameObject;
                        memberAI.currentEnemy.Update();
                    }
                    // Sends a ping through the normal command path at the farther beetle's network
                    // identity; the 0.45 s wait lets the ping reach the roster and the AIs.
                    pinger.CallCmdPing(new PingerController.PingInfo { active = true,
                        targetNetworkIdentity = pingEnemy.networkIdentity, origin = pingEnemy.corePosition });
                    yield return new WaitForSeconds(0.45f);
                    Check(pinger.currentPing.active && pinger.currentPing.targetGameObject == pingEnemy.gameObject &&
                          roster.CommandTarget == pingEnemy,
                        "A native enemy ping becomes the legion owner's live command target");
                    Check(first.All(m => m.GetComponent<BaseAI>().currentEnemy.gameObject == pingEnemy.gameObject),
                        "All ten native AIs prioritize the farther pinged enemy over their nearer target");
                    // A CommandSequence above zero shows the ping was acknowledged as a command,
                    // not just stored as a target.
                    Check(status && status.FocusTarget == pingEnemy && status.CommandSequence > 0 &&
                          status.LastCommand == LegionCommand.Focus,
                        "Native ping acknowledgement and focus target reach the replicated HUD status");
                    // Clear the synthetic ping with an empty ping.
                    pinger.CallCmdPing(default);
                    // Destroys the beetle now and nulls the reference, so the finally block does
                    // not try to destroy it a second time.
                    pingEnemyMaster.DestroyBody();
                    NetworkServer.Destroy(pingEnemyMaster.gameObject);
                    pingEnemyMaster = null;
                }

                // bodies[0] is first[0]'s body, because the count check above confirmed there were
                // ten bodies and none were filtered out.
                var probe = bodies[0];
                var target = origin + Vector3.right * 8f;
                TeleportHelper.TeleportBody(probe, target);
                // The enemy stands 1.7 units in front of the probe soldier and the ally 1.4 units
                // in front of it, so the ally sits between them, inside the spear's reach.
                TeleportHelper.TeleportBody(enemy, target + Vector3.forward * 1.7f);
                allyMaster = Spawn(Content.Load<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab"),
                    target + Vector3.forward * 1.4f + Vector3.right * 0.15f, owner.teamComponent.teamIndex);
                var ally = allyMaster ? allyMaster.GetBody() : null;
                Check(ally, "Friendly-fire probe ally spawns");
                // Health before settling is only logged, for comparison with the settled value.
                var allyBeforeStart = ally ? ally.healthComponent.combinedHealth : 0f;
                if (ally)
                {
                    Freeze(ally);
                    // Zero regen keeps healing from hiding spear damage in the health comparison
                    // below.
                    ally.levelRegen = ally.baseRegen = 0f;
                }
                yield return null; // Let ally passive/stat hooks run before comparing health.
                yield return new WaitForFixedUpdate();
                if (ally)
                {
                    // After a frame and a fixed update, stats are recalculated and health set to
                    // full, so the baseline does not drift as passives apply.
                    ally.RecalculateStats();
                    ally.healthComponent.Networkhealth = ally.healthComponent.fullHealth;
                }
                var allyHealth = ally ? ally.healthComponent.combinedHealth : 0f;
                Plugin.Log.LogInfo("Legion ally fixture: preStart=" + allyBeforeStart + " settled=" + allyHealth +
                    " full=" + (ally ? ally.healthComponent.fullCombinedHealth : 0f));

                int spearHits = 0, allyHits = 0;
                var procCorrect = true;
                // Counts only positive-damage hits from the probe on the enemy, and clears
                // procCorrect if any such hit's proc coefficient differs from the configured value
                // by 0.0001 or more.
                observe = report =>
                {
                    if (report.attackerBody == probe && report.victimBody == enemy && report.damageDealt > 0f)
                    {
                        spearHits++;
                        procCorrect &= Mathf.Abs(report.damageInfo.procCoefficient - LegionTuning.ProcCoefficient.Value) < 0.0001f;
                    }
                    if (report.victimBody == ally)
                    {
                        // A hit on the ally counts against the test only when a soldier dealt
                        // positive damage; all ally damage is logged either way.
                        if (report.attackerBody && report.attackerBody.GetComponent<MeltatixSoldier>() && report.damageDealt > 0f) allyHits++;
                        Plugin.Log.LogInfo("Legion ally damage: attacker=" +
                            (report.attackerBody ? report.attackerBody.name : "<none>") +
                            " damage=" + report.damageDealt + " proc=" + report.damageInfo.procCoefficient +
                            " dot=" + report.damageInfo.dotIndex + " type=" + report.damageInfo.damageType);
                    }
                };
                // The delegate is kept in observe so the finally block can unsubscribe it if the
                // test ends early.
                GlobalEventManager.onServerDamageDealt += observe;
                // Only the probe's own AI is aimed at the enemy; the other soldiers keep whatever
                // targets they had.
                var firstAI = first[0].GetComponent<BaseAI>();
                firstAI.currentEnemy.gameObject = enemy.gameObject;
                firstAI.currentEnemy.Update();
                Aim(probe, enemy);
                // The combat loop stops after two spear hits or five seconds of fixed time,
                // whichever comes first.
                var combatDeadline = Time.fixedTime + 5f;
                var observedIntervals = new List<float>();
                SoldierThrust previousThrust = null;
                var probeMachines = probe.GetComponents<EntityStateMachine>();
                while (spearHits < 2 && Time.fixedTime < combatDeadline)
                {
                    // Each unique thrust state object records one completed or interrupted animation. Convert the
                    // observed duration back to cadence by accounting for body attack speed, then compare all
                    // observed pair intervals against their separately randomized unhasted spawn periods.
                    foreach (var machine in probeMachines)
                        if (machine.state is SoldierThrust observed && observed != previousThrust)
                        {
                            previousThrust = observed;
                            // Normalizes each thrust to a multiple of the nominal interval; a
                            // Duration of 0.8 s at attack speed 1.25 with an interval of 1.0 gives
                            // 1.0. previousThrust keeps the same state object from being counted
                            // on every frame.
                            observedIntervals.Add(observed.Duration * probe.attackSpeed / LegionTuning.AttackInterval.Value);
                        }
                    yield return new WaitForFixedUpdate();
                }
                Check(spearHits > 0 && probe.GetComponent<MeltatixSoldier>().ThrustsStarted > 0 &&
                      probe.GetComponent<MeltatixSoldier>().ThrustsHit > 0,
                    "Native soldier AI performs a spear attack that damages a real enemy");
                Check(spearHits > 0 && procCorrect, "Observed spear damage reports use the configured proc coefficient");
                // Each sample must lie within 1 ± variance plus 0.001; with a variance of 0.2 that
                // is [0.799, 1.201]. A nonzero variance also needs a spread above 0.001 to show
                // the cadence really varies.
                Check(observedIntervals.Count >= 2 &&
                      observedIntervals.All(t => t >= 1f - LegionTuning.TimingVariance.Value - 0.001f &&
                                                 t <= 1f + LegionTuning.TimingVariance.Value + 0.001f) &&
                      (LegionTuning.TimingVariance.Value == 0f ||
                       observedIntervals.Max() - observedIntervals.Min() > 0.001f),
                    "Real spear states vary their cadence within the configured attack-speed-adjusted bounds");
                var allyAfter = ally ? ally.healthComponent.combinedHealth : 0f;
                // Passes only if no soldier hit the ally and its health stayed within 0.01 of the
                // settled baseline.
                Check(ally && allyHits == 0 && allyAfter >= allyHealth - 0.01f,
                    "Spear contact ignores an ally occupying the same attack volume (soldierHits=" + allyHits +
                    ", before=" + allyHealth + ", after=" + allyAfter + ")");
                GlobalEventManager.onServerDamageDealt -= observe;
                // Nulling the delegate tells the finally block that there is nothing left to
                // unsubscribe.
                observe = null;

                var remainingBeforeRegroup = status ? status.RemainingSeconds : 0f;
                var departedBefore = roster.DepartureCues;
                var identitiesBefore = roster.Masters.ToArray();
                // Regroup returns how many soldiers it moved; the 0.25 s wait below lets their
                // bodies settle at their formation anchors.
                Check(roster.Regroup() == 10, "Explicit regroup returns the full legion to safe formation points");
                yield return new WaitForSeconds(0.25f);
                Check(orders.All(o => Vector3.Distance(o.GetComponent<CharacterMaster>().GetBody().footPosition, o.FormationPosition) < 1.1f) &&
                      roster.Masters.SequenceEqual(identitiesBefore),
                    "Regroup preserves all masters and places their feet near distinct formation anchors");
                // Lifetime must have kept counting down; a regroup that reset it would read higher
                // than the value saved before.
                Check(status && status.RemainingSeconds < remainingBeforeRegroup &&
                      status.LastCommand == LegionCommand.Regroup,
                    "Regroup acknowledges the command without resetting the summon lifetime");
                Check(roster.ArrivalCues >= 10, "Summon transition cues were emitted for the legion");

                // Recast must replace, not stack.
                Check(roster.Summon() == 10, "Recast creates a full replacement legion");
                // Snapshots the replacement masters and the summon time; one fixed update then
                // lets Unity finish destroying the old masters.
                var replacement = roster.Masters.ToArray();
                var summonedAt = roster.LastSummonedAt;
                yield return new WaitForFixedUpdate();
                Check(first.All(m => !m) && replacement.Length == 10 &&
                      roster.Masters.Count() == 10 &&
                      replacement.All(m => !first.Contains(m)),
                    "Recast destroys all old masters before retaining exactly ten replacements");
                while (Time.fixedTime < summonedAt + 29.5f) yield return new WaitForFixedUpdate();
                Check(replacement.All(m => m && m.GetBody()) && roster.Masters.Count() == 10,
                    "Replacement legion remains present just before thirty seconds");
                while (Time.fixedTime < summonedAt + 30.2f) yield return new WaitForFixedUpdate();
                Check(replacement.All(m => !m) && !roster.Masters.Any(),
                    "All soldier bodies and masters expire at thirty seconds without remnants");
                // Expects at least twenty new departure cues: ten from the recast removing the
                // first legion and ten from the replacement expiring.
                Check(status && status.ActiveCount == 0 && status.RemainingSeconds <= 0.05f &&
                      status.LastCommand == LegionCommand.Expired && roster.DepartureCues >= departedBefore + 20,
                    "Recast and expiry emit departure cues and clear replicated legion status");

                // Steps the nested enumerator by hand and re-yields each wait, so its checks run
                // inside this try and stay covered by its cleanup.
                var polish = PolishChecks(owner, enemy, origin);
                while (polish.MoveNext()) yield return polish.Current;

                // Owner death must remove all generated soldiers immediately rather than leaving
                // ten independent masters active.
                disposableOwnerMaster = Spawn(Content.Body, origin + Vector3.left * 8f, owner.teamComponent.teamIndex);
                var disposableOwner = disposableOwnerMaster ? disposableOwnerMaster.GetBody() : null;
                Check(disposableOwner, "Disposable owner spawns for death-cleanup check");
                if (disposableOwner)
                {
                    Freeze(disposableOwner);
                    var disposableRoster = disposableOwner.GetComponent<LegionRoster>();
                    Check(disposableRoster && disposableRoster.Summon() == 10, "Disposable owner summons a complete legion");
                    // An empty fallback makes the count check fail instead of throwing when the
                    // roster is missing.
                    var orphans = disposableRoster ? disposableRoster.Masters.ToArray() : Array.Empty<CharacterMaster>();
                    disposableOwner.healthComponent.Suicide();
                    yield return new WaitForSeconds(0.2f);
                    Check(orphans.Length == 10 && orphans.All(m => !m),
                        "Owner death removes all ten owned soldiers immediately");
                }
            }
            finally
            {
                // Cleanup runs in dependency order: stop observing damage, restore the ping before
                // destroying any added pinger, clear the roster, then drop the skill override.
                if (observe != null) GlobalEventManager.onServerDamageDealt -= observe;
                if (pinger)
                {
                    pinger.CallCmdPing(savedPing);
                    if (addedPinger) Object.Destroy(pinger);
                }
                roster.Clear();
                special.UnsetSkillOverride(this, legionDef, GenericSkill.SkillOverridePriority.Contextual);
                // Resets each probe item to zero and then gives back the saved count; a Syringe
                // saved at 1 goes from its test count to 0, then to 1.
                foreach (var item in saved)
                {
                    owner.inventory.ResetItemPermanent(item.Key);
                    if (item.Value > 0) owner.inventory.GiveItemPermanent(item.Key, item.Value);
                }
                // Returns owner and enemy to where they stood before the test.
                TeleportHelper.TeleportBody(owner, oldOwnerPosition);
                TeleportHelper.TeleportBody(enemy, oldEnemyPosition);
                // Remove the disposable ally, ping enemy and owner fixtures.
                if (allyMaster) { allyMaster.DestroyBody(); NetworkServer.Destroy(allyMaster.gameObject); }
                if (pingEnemyMaster) { pingEnemyMaster.DestroyBody(); NetworkServer.Destroy(pingEnemyMaster.gameObject); }
                if (disposableOwnerMaster) { disposableOwnerMaster.DestroyBody(); NetworkServer.Destroy(disposableOwnerMaster.gameObject); }
            }
        }
    }
}
