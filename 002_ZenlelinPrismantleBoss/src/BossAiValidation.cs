/*
 * Runs a server-side coroutine that checks the boss AI against a real player body, reporting every
 * outcome through the check callback as a pass flag plus message. It makes the target very durable
 * and immobile, summons the boss master beside it, and waits for the body and its model to be
 * ready. It then watches the AI through two target placements. During that time it records the
 * Weapon states seen, whether aim and facing stay on an active attack's direction, whether the AI
 * picks the player as its enemy, and how far the boss moves horizontally. The finally block
 * destroys the spawned master and restores the target's stats, health, position and motor, both on
 * normal completion and after any early yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal static class BossAiValidation
    {
        /// <summary>
        /// Needs an active server, a target with a health component and a registered boss master;
        /// otherwise it reports one failing check and ends before touching anything.
        /// </summary>
        internal static IEnumerator Run(Action<bool,string> check, Vector3 origin, CharacterBody target)
        {
            if (!NetworkServer.active || !target || !target.healthComponent || !PrismantleContent.Master) { check(false,"AI fixture requires server, live target and registered master"); yield break; }
            // These saved values are written back in the finally block, so the target leaves the
            // test as it came in.
            var savedPosition = target.transform.position;
            var savedMotorEnabled = target.characterMotor && target.characterMotor.enabled;
            float savedMax = target.baseMaxHealth, savedLevelHealth = target.levelMaxHealth, savedRegen = target.baseRegen, savedHealth = target.healthComponent.health;
            CharacterMaster master = null;
            try
            {
                // A huge base health with no per-level health or regen keeps the target alive
                // through roughly eighteen seconds of attacks; RecalculateStats must run before
                // health is set so maxHealth already reflects the new base.
                target.baseMaxHealth = 100000f; target.levelMaxHealth = 0f; target.baseRegen = 0f;
                target.RecalculateStats(); target.healthComponent.health = target.maxHealth;
                // With the motor off, the target stays exactly where Place puts it and acts as a
                // stationary target.
                if (target.characterMotor) { target.characterMotor.velocity = Vector3.zero; target.characterMotor.enabled = false; }
                Place(target, origin + Vector3.forward * 7f);
                // The Monster team makes the boss hostile to the player, and preventGameOver is
                // set on the master before it spawns.
                master = new MasterSummon { masterPrefab = PrismantleContent.Master, position = origin + Vector3.up * 2f, rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false, preSpawnSetupCallback = m => m.preventGameOver = true }.Perform();
                check(master, "AI native master spawned");
                if (!master) yield break;
                // Waits at most five game-time seconds, one frame per loop pass, for the master to
                // produce a body.
                float deadline = Time.time + 5f;
                while (master && !master.GetBody() && Time.time < deadline) yield return null;
                var bodyObject = master ? master.GetBody() : null;
                check(bodyObject, "AI native body spawned");
                if (!bodyObject) yield break;
                // Keep invulnerability live while model construction completes asynchronously.
                bodyObject.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                // The model budget uses real time, so time scale does not stretch it; the
                // component is re-fetched each frame because it may be added after the body
                // appears.
                float modelDeadline = Time.realtimeSinceStartup + 12f;
                var model = bodyObject.GetComponent<PrismantleModel>();
                while (bodyObject && (!model || !model.Ready) && Time.realtimeSinceStartup < modelDeadline)
                { yield return null; if (bodyObject && !model) model = bodyObject.GetComponent<PrismantleModel>(); }
                check(bodyObject && model && model.Ready, "AI authored model ready within 12 seconds before observation");
                if (!bodyObject || !model || !model.Ready) yield break;
                var ai = master.GetComponent<BaseAI>();
                // The Weapon machine is chosen by its customName, not by type.
                var weapon = bodyObject.GetComponents<EntityStateMachine>().FirstOrDefault(s => s.customName == "Weapon");
                check(ai && ai.enabled && weapon, "AI BaseAI enabled and native Weapon machine present");
                if (!ai || !weapon) yield break;
                var observed = new HashSet<string>(); bool acquired = false;
                // aimStayedCommitted only ever gets ANDed toward false, and lockedSamples counts
                // checks, so a run with no attack samples fails instead of passing by default.
                bool aimStayedCommitted = true; int lockedSamples = 0;
                Vector3 firstPosition = CombatGeometry.MotorPosition(bodyObject); float furthest = 0f;
                string lastState = null;
                for (int phase = 0; phase < 2; phase++)
                {
                    // Phase 0 puts the target 7 units forward for 6 seconds; phase 1 puts it 25
                    // units to the right for 12 seconds.
                    float separation = phase == 0 ? 7f : 25f; float seconds = phase == 0 ? 6f : 12f;
                    Place(target, bodyObject.footPosition + (phase == 0 ? Vector3.forward : Vector3.right) * separation);
                    float started = Time.time, nextTrace = started;
                    // Either phase ends early if either body disappears or the target dies.
                    while (Time.time - started < seconds && bodyObject && target && target.healthComponent.alive)
                    {
                        string state = weapon.state == null ? "null" : weapon.state.GetType().Name; observed.Add(state);
                        // Alignment is only sampled once an attack's PresentationAge passes 0.06
                        // seconds, which gives the attack time to set its direction.
                        if (weapon.state is PrismantleAttackState attack && attack.PresentationAge > 0.06f && bodyObject.inputBank)
                        {
                            lockedSamples++;
                            // A dot product above 0.995 means within about 5.7 degrees of the
                            // attack direction.
                            aimStayedCommitted &= Vector3.Dot(bodyObject.inputBank.aimDirection.normalized, attack.Direction.normalized) > 0.995f;
                            // Facing is compared on the horizontal plane only; the check is
                            // skipped when the attack points almost straight up or down and the
                            // flattened vector collapses.
                            var flatDirection = Vector3.ProjectOnPlane(attack.Direction, Vector3.up).normalized;
                            if (bodyObject.characterDirection && flatDirection.sqrMagnitude > 0.001f)
                                aimStayedCommitted &= Vector3.Dot(bodyObject.characterDirection.forward, flatDirection) > 0.995f;
                        }
                        acquired |= ai.currentEnemy.gameObject == target.gameObject;
                        // Tracks the largest horizontal distance from the first position, ignoring
                        // height; moving 3 right and 4 forward while rising 10 gives 5.
                        var position = CombatGeometry.MotorPosition(bodyObject); furthest = Mathf.Max(furthest, Vector3.ProjectOnPlane(position - firstPosition, Vector3.up).magnitude);
                        // A trace is emitted on every Weapon state change and otherwise at most
                        // once per second.
                        if (state != lastState || Time.time >= nextTrace)
                        {
                            check(true, "AI trace phase=" + phase + " elapsed=" + (Time.time - started).ToString("F2") + " weapon=" + state + " position=" + position.ToString("F2") + " targetDistance=" + Vector3.Distance(bodyObject.corePosition, target.corePosition).ToString("F2") + " acquiredTarget=" + (ai.currentEnemy.gameObject == target.gameObject));
                            lastState = state; nextTrace = Time.time + 1f;
                        }
                        yield return null;
                    }
                    check(bodyObject && target && target.healthComponent.alive, "AI phase " + phase + " bodies remain alive");
                    // Losing either body skips the remaining phase, but the summary checks below
                    // still judge what was observed.
                    if (!bodyObject || !target) break;
                }
                check(acquired, "AI naturally acquired stationary Player target");
                check(lockedSamples > 0 && aimStayedCommitted, "AI aim/facing remain committed through active attacks; samples=" + lockedSamples);
                // Names are compared with the state class names recorded from GetType().Name.
                check(observed.Contains("Shatterclaw"), "AI naturally selected Shatterclaw; observed=" + string.Join(",", observed.ToArray()));
                check(observed.Contains("PrismVolley"), "AI naturally selected PrismVolley");
                check(observed.Contains("BasaltRush"), "AI naturally selected BasaltRush");
                // Displacement must exceed 2 units, so the boss actually moved, and stay under 70.
                check(furthest > 2f && furthest < 70f, "AI actual horizontal displacement bounded; maximum=" + furthest.ToString("F2"));
            }
            finally
            {
                // The body is destroyed before the master's networked object is removed.
                if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
                if (target)
                {
                    target.baseMaxHealth = savedMax; target.levelMaxHealth = savedLevelHealth;
                    target.baseRegen = savedRegen; target.RecalculateStats();
                    // Restored health is clamped to the restored maxHealth.
                    target.healthComponent.health = Mathf.Min(savedHealth, target.maxHealth);
                    TeleportHelper.TeleportBody(target, savedPosition);
                    if (target.characterMotor) { target.characterMotor.velocity = Vector3.zero; target.characterMotor.enabled = savedMotorEnabled; }
                    // Syncs transforms so physics sees the teleport immediately.
                    Physics.SyncTransforms();
                }
            }
        }

        /// <summary>
        /// Teleports the body one unit above the given foot point, clears its velocity and syncs
        /// physics so the new position takes effect at once.
        /// </summary>
        private static void Place(CharacterBody target, Vector3 foot)
        {
            TeleportHelper.TeleportBody(target, foot + Vector3.up);
            if (target.characterMotor) target.characterMotor.velocity = Vector3.zero;
            Physics.SyncTransforms();
        }
    }
}
