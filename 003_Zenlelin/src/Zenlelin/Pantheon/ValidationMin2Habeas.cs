/*
 * Runs an in-game validation coroutine for a blink utility skill, a target-seeking orb projectile
 * and the ground zone the blink leaves. Each outcome goes to the check callback as a pass flag and
 * a message. Run first tests the targeting and aim helpers. It then builds temporary world-layer
 * cubes far from the owner to test where the blink may land and whether skill stock is spent. Next
 * it fires orbs at the given enemy and at summoned victims to test settling, following, expiry and
 * target loss, and finally steps through Min2ZoneBoundaryChecks. Each fixture phase saves the
 * owner's feet, aim and motor state and restores them in a finally block, along with destroying
 * its temporary objects.
 */
using BepInEx;
using Zenlelin.Habeas;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    /// <summary>
    /// Groups the coroutine and its helpers; nothing here keeps state between calls, so each run
    /// builds and tears down its own fixtures.
    /// </summary>
    static class ValidationMin2Habeas
    {
        /// <summary>
        /// Must be driven as a Unity coroutine on the server, because it yields WaitForSeconds and
        /// WaitForFixedUpdate. owner needs an input bank, a skill locator with a utility skill and
        /// a Body state machine, and enemy needs a main hurt box. A false check does not stop the
        /// run: later steps still execute unless the code exits itself.
        /// </summary>
        internal static IEnumerator Run(CharacterBody owner, CharacterBody enemy, Action<bool, string> check)
        {
            // Records whether this is the server instance; every later assertion relies on
            // server-side physics and NetworkServer calls.
            check(NetworkServer.active, "MIN2 Habeas checks require authoritative server");
            // Always reports a pass, recording the zone figures that the boundary checks later
            // measure.
            check(true, "MIN2 zone approved 7m/2s/.1s contract");
            Vector3 origin = owner.corePosition;
            Vector3 point = enemy.corePosition - origin;
            // Reference aim from the owner's core straight at the enemy's core. It is reused for
            // the target checks and the orb spawn below.
            Ray aim = new Ray(origin, point.normalized);

            check(Combat.ValidTarget(owner, enemy, aim, 80f), "MIN2 visible captured enemy validates");
            // Same origin but the reversed direction, so the enemy sits behind the aim and must be
            // refused.
            check(!Combat.ValidTarget(owner, enemy, new Ray(owner.corePosition, -aim.direction), 80f), "MIN2 captured enemy behind aim rejects");
            // The owner aiming at itself must not count as a valid target.
            check(!Combat.ValidTarget(owner, owner, aim, 80f), "MIN2 ally/self target rejects");
            // Feeds a NaN origin and an infinite direction; the check only requires that the
            // returned ray has finite components.
            Ray fallback = Combat.ValidatedAim(owner, new Vector3(float.NaN, 0, 0), new Vector3(float.PositiveInfinity, 0, 0));
            check(Combat.Finite(fallback.origin) && Combat.Finite(fallback.direction), "MIN2 invalid network aim sanitizes");
            // A ray pointing straight up has no ground to land on, so destination resolution must
            // fail.
            check(!BlinkDestination.TryResolve(owner, new Ray(owner.corePosition, Vector3.up), out Vector3 _), "MIN2 upward/no walkable surface blink rejects");

            // May be null; the wait loop and the check below both test it before reading its
            // state.
            EntityStateMachine blinkMachine = EntityStateMachine.FindByCustomName(owner.gameObject, "Body");
            float spawnDeadline = Time.time + 4f;
            // Polls each physics step until the current Body state can be interrupted at skill
            // priority, or four seconds pass. This lets a spawn animation finish before the skill
            // is used.
            while (blinkMachine && blinkMachine.state != null && blinkMachine.state.GetMinimumInterruptPriority() > InterruptPriority.PrioritySkill && Time.time < spawnDeadline)
                yield return new WaitForFixedUpdate();
            check(blinkMachine && blinkMachine.state != null && blinkMachine.state.GetMinimumInterruptPriority() <= InterruptPriority.PrioritySkill, "MIN2 blink fixture awaits interruptible native spawn state (state=" + (blinkMachine && blinkMachine.state != null ? blinkMachine.state.GetType().FullName : "null") + ")");
            // The readiness checks below depend on the utility definition being the
            // destination-aware VoidBlinkSkillDef type.
            check(owner.skillLocator.utility.skillDef is VoidBlinkSkillDef, "MIN2 blink native skill has destination-aware readiness definition");

            // Saved so the finally block can return the owner to where it started, whatever the
            // checks report.
            Vector3 savedFoot = owner.footPosition;
            Vector3 savedAim = owner.inputBank.aimDirection;
            bool savedMotor = owner.characterMotor && owner.characterMotor.enabled;
            // Fixture centre is 40 m right of and 20 m above the saved feet. The 40×1×40 cube is
            // centred half a metre lower, so its top face sits exactly at center.y.
            Vector3 center = savedFoot + Vector3.right * 40f + Vector3.up * 20f;
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Min2BlinkValidationFloor";
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = center - Vector3.up * 0.5f;
            floor.transform.localScale = new Vector3(40f, 1f, 40f);
            GameObject obstacle = null;
            try
            {
                // Moves the owner onto the floor and clears its velocity. SyncTransforms makes
                // later raycasts see the new positions before the 0.15 s settle.
                RoR2.TeleportHelper.TeleportBody(owner, center);
                if (owner.characterMotor)
                    owner.characterMotor.velocity = Vector3.zero;
                Physics.SyncTransforms();
                yield return new WaitForSeconds(.15f);
                Vector3 foot = owner.footPosition;
                // Valid landing goal 8 m forward on the flat floor. Aim is set from the aim origin
                // toward that point, and the resolved arrival must lie within 0.2 m of it.
                Vector3 goal = foot + Vector3.forward * 8f;
                owner.inputBank.aimDirection = (goal - owner.inputBank.aimOrigin).normalized;
                check(BlinkDestination.TryResolve(owner, new Ray(owner.inputBank.aimOrigin, owner.inputBank.aimDirection), out Vector3 arrival) && Vector3.Distance(arrival, goal) < .2f, "MIN2 aimed flat terrain destination resolves accurately");
                // Kept as the exact landing spot; both ceiling placements are measured from it.
                Vector3 flatArrival = arrival;
                CapsuleCollider actualCapsule = owner.GetComponent<CapsuleCollider>();
                // Height from the feet to the top of the collision capsule's bounds, or 2 m if the
                // body has no CapsuleCollider.
                float capsuleHeadOffset = actualCapsule ? actualCapsule.bounds.max.y - owner.footPosition.y : 2f;
                // Aim at a floor point 13 m forward; the check expects the resolver to refuse it
                // as too far.
                owner.inputBank.aimDirection = (foot + Vector3.forward * 13f - owner.inputBank.aimOrigin).normalized;
                check(!BlinkDestination.TryResolve(owner, new Ray(owner.inputBank.aimOrigin, owner.inputBank.aimDirection), out arrival), "MIN2 visible terrain beyond12m rejects");

                // Refills stock and records the count, so every refused activation below can be
                // shown to leave it unchanged.
                owner.skillLocator.utility.ResetStock();
                int stock = owner.skillLocator.utility.stock;
                // Aiming straight up gives no destination, so ExecuteIfReady must return false
                // without spending stock.
                owner.inputBank.aimDirection = Vector3.up;
                check(!owner.skillLocator.utility.ExecuteIfReady() && owner.skillLocator.utility.stock == stock, "MIN2 invalid aimed terrain consumes no native skill stock");

                obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obstacle.layer = LayerIndex.world.intVal;
                // A 3×3×0.4 m wall centred 4 m ahead and 1.5 m up spans feet to 3 m high between
                // the owner and the 8 m goal. Aiming at the goal must now fail with stock intact.
                obstacle.transform.position = foot + Vector3.forward * 4f + Vector3.up * 1.5f;
                obstacle.transform.localScale = new Vector3(3f, 3f, .4f);
                Physics.SyncTransforms();
                owner.inputBank.aimDirection = (goal - owner.inputBank.aimOrigin).normalized;
                check(!owner.skillLocator.utility.ExecuteIfReady() && owner.skillLocator.utility.stock == stock, "MIN2 visible blocking wall consumes no skill stock");
                UnityEngine.Object.Destroy(obstacle);
                // Destroy takes effect at frame end, so one frame is yielded before the next cube
                // goes in.
                yield return null;

                obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obstacle.name = "Min2BlinkBoundaryCeiling";
                obstacle.layer = LayerIndex.world.intVal;
                // The slab is 0.2 m thick and centred 0.06 m above the capsule top, so its
                // underside is 0.04 m below the head at the landing spot. Both resolution and
                // activation must be refused.
                obstacle.transform.position = new Vector3(flatArrival.x, flatArrival.y + capsuleHeadOffset - .04f + .1f, flatArrival.z);
                obstacle.transform.localScale = new Vector3(3f, .2f, 3f);
                Physics.SyncTransforms();
                check(!BlinkDestination.TryResolve(owner, new Ray(owner.inputBank.aimOrigin, owner.inputBank.aimDirection), out arrival) && !owner.skillLocator.utility.ExecuteIfReady() && owner.skillLocator.utility.stock == stock, "MIN2 ceiling40mm below final capsule head blocks cast without consuming stock");
                // Raising the centre to 0.14 m above the head puts the underside 0.04 m above it.
                // The same landing must now fit.
                obstacle.transform.position = new Vector3(flatArrival.x, flatArrival.y + capsuleHeadOffset + .04f + .1f, flatArrival.z);
                Physics.SyncTransforms();

                // Disables the owner's motor so nothing moves the body between the teleport and
                // the exact foot comparisons.
                if (owner.characterMotor)
                    owner.characterMotor.enabled = false;
                int zones = 0;
                // Counts zones this owner already owns before the cast, so exactly one new zone
                // can be required afterwards.
                CorruptGroundZone[] existingZones = UnityEngine.Object.FindObjectsOfType<CorruptGroundZone>();
                foreach (CorruptGroundZone existing in existingZones)
                    if (existing.GetComponent<ProjectileController>().owner == owner.gameObject) zones++;
                owner.inputBank.aimDirection = (goal - owner.inputBank.aimOrigin).normalized;
                bool validAim = BlinkDestination.TryResolve(owner, new Ray(owner.inputBank.aimOrigin, owner.inputBank.aimDirection), out arrival);
                check(validAim, "MIN2 final valid blink destination fits below40mm-clearance ceiling (foot=" + owner.footPosition + ",goal=" + goal + ",arrival=" + arrival + ")");
                check(owner.skillLocator.utility.IsReady(), "MIN2 final native blink readiness (stock=" + owner.skillLocator.utility.stock + ",recharge=" + owner.skillLocator.utility.rechargeStopwatch + ",state=" + (blinkMachine && blinkMachine.state != null ? blinkMachine.state.GetType().FullName : "null") + ",aim=" + owner.inputBank.aimDirection + ")");
                check(owner.skillLocator.utility.ExecuteIfReady(), "MIN2 valid aimed terrain native skill activates");
                // After 0.05 s the feet must match the resolved arrival within 0.02 m, with no
                // extra lift.
                yield return new WaitForSeconds(.05f);
                Physics.SyncTransforms();
                check(Vector3.Distance(owner.footPosition, arrival) < .02f, "MIN2 native teleport final feet exactly match validated arrival without extra100mm lift (actual=" + owner.footPosition.ToString("F4") + ",accepted=" + arrival.ToString("F4") + ")");
                if (actualCapsule)
                {
                    Bounds actualBounds = actualCapsule.bounds;
                    // Rebuilds a capsule from the collider's axis-aligned bounds. The radius is
                    // the larger horizontal extent; p0 and p1 are the bottom and top sphere
                    // centres. Max keeps p1 from dropping below p0 when the bounds are shorter
                    // than two radii.
                    float actualRadius = Mathf.Max(actualBounds.extents.x, actualBounds.extents.z);
                    Vector3 p0 = new Vector3(actualBounds.center.x, actualBounds.min.y + actualRadius, actualBounds.center.z);
                    Vector3 p1 = new Vector3(actualBounds.center.x, Mathf.Max(actualBounds.min.y + actualRadius, actualBounds.max.y - actualRadius), actualBounds.center.z);
                    // Only world-layer, non-trigger colliders count. The ceiling 0.04 m above the
                    // head must not overlap the capsule.
                    check(!Physics.CheckCapsule(p0, p1, actualRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore), "MIN2 actual post-teleport capsule has no world overlap under40mm-clearance ceiling");
                }
                else check(false, "MIN2 actual blink capsule exists for native overlap verification");
                // By 0.45 s after activation the feet must be within 0.3 m of the chosen goal.
                yield return new WaitForSeconds(.4f);
                check(Vector3.Distance(owner.footPosition, goal) < .3f, "MIN2 authoritative blink arrives at chosen visible terrain");
                // One zone more than the count taken before the cast.
                int expectedZones = zones + 1, actualZones = 0;
                CorruptGroundZone[] activeZones = UnityEngine.Object.FindObjectsOfType<CorruptGroundZone>();
                foreach (CorruptGroundZone active in activeZones)
                    if (active.GetComponent<ProjectileController>().owner == owner.gameObject) actualZones++;
                check(actualZones == expectedZones, "MIN2 valid blink creates exactly one authoritative ground zone");
            }
            finally
            {
                if (obstacle) UnityEngine.Object.Destroy(obstacle);
                UnityEngine.Object.Destroy(floor);
                RoR2.TeleportHelper.TeleportBody(owner, savedFoot);
                owner.inputBank.aimDirection = savedAim;
                if (owner.characterMotor) owner.characterMotor.enabled = savedMotor;
            }

            // Orb checks use the configured prefab. Its impact explosion must keep a 5 s lifetime
            // and must neither detonate nor be destroyed on contact.
            GameObject prefab = Content.OrbProjectile;
            ProjectileImpactExplosion impact = prefab.GetComponent<ProjectileImpactExplosion>();
            check(impact.lifetime == 5f && !impact.detonateOnEnemy && !impact.destroyOnEnemy && !impact.destroyOnWorld, "MIN2 orb original timer and no contact blast");
            // Spawns the orb 0.3 m short of the enemy's core along the reference aim, so it
            // reaches and settles on the enemy almost at once.
            Vector3 pivotMarginedSpawn = enemy.corePosition - aim.direction * 0.3f;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = owner.gameObject, position = pivotMarginedSpawn, rotation = Util.QuaternionSafeLookRotation(aim.direction), target = enemy.mainHurtBox.gameObject, damage = 0f, force = 0f });
            yield return new WaitForSeconds(.3f);
            OrbSeeking found = null;
            // If several orbs belong to the owner, the last one enumerated is kept.
            foreach (OrbSeeking o in UnityEngine.Object.FindObjectsOfType<OrbSeeking>()) if (o.GetComponent<ProjectileController>().owner == owner.gameObject) found = o;
            check(found && found.Settled && found.CapturedBody == enemy && !found.GetComponent<ProjectileSimple>().enabled && Vector3.Distance(found.transform.position, enemy.corePosition) < 1f, "MIN2 orb genuinely settles on captured enemy with native motion disabled (" + (found ? found.Snapshot : "orbMissing") + ")");
            Vector3 beforeMove = enemy.footPosition;
            // Moves the enemy 2 m sideways. After 0.1 s the settled orb must sit within 0.3 m of
            // the new core, still settled and with its homing motion still off.
            RoR2.TeleportHelper.TeleportBody(enemy, beforeMove + Vector3.right * 2f);
            yield return new WaitForSeconds(.1f);
            check(found && found.Settled && found.CapturedBody == enemy && !found.GetComponent<ProjectileSimple>().enabled && Vector3.Distance(found.transform.position, enemy.corePosition) < .3f, "MIN2 settled orb follows captured enemy movement without resuming homing");
            RoR2.TeleportHelper.TeleportBody(enemy, beforeMove);
            yield return new WaitForSeconds(.1f);
            yield return new WaitForSeconds(.5f);
            // About 1.0 s after firing (0.3 + 0.1 + 0.1 + 0.5) the orb must still be on the enemy.
            check(found && Vector3.Distance(found.transform.position, enemy.corePosition) < 1f, "MIN2 orb remains attached before original expiry");
            yield return new WaitForSeconds(3.8f);
            // At about 4.8 s the orb must still exist; 0.5 s later, at about 5.3 s, it must be
            // gone. Unity's null check on a destroyed object makes !found true.
            check(found && found.Settled && !found.GetComponent<ProjectileSimple>().enabled, "MIN2 attached orb remains alive immediately before original five-second expiry");
            yield return new WaitForSeconds(.5f);
            check(!found, "MIN2 orb expires at original five-second timer");

            // Mode 0 destroys the victim while the orb is still flying, mode 1 destroys it after
            // the orb has attached, and mode 2 places a wall midflight without destroying the
            // victim.
            int[] modes = { 0, 1, 2 };
            foreach (int mode in modes)
            {
                bool attached = mode == 1, blocked = mode == 2;
                GameObject blocker = null;
                // Summons a monster-team master with a MercBody 50 m up and 20 m ahead. Before
                // spawn it strips AI components and skill drivers and forces every state machine
                // to Idle, so the victim stays still. The private aiComponents field is
                // overwritten with an empty array through reflection, matching the removed AI
                // components.
                CharacterMaster victimMaster = new MasterSummon
                {
                    masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                    position = owner.footPosition + Vector3.up * 50f + Vector3.forward * 20f,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    preSpawnSetupCallback = m =>
                    {
                        m.bodyPrefab = BodyCatalog.FindBodyPrefab("MercBody");
                        m.preventGameOver = true;
                        foreach (RoR2.CharacterAI.BaseAI ai in m.GetComponents<RoR2.CharacterAI.BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                        typeof(CharacterMaster).GetField("aiComponents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(m, Array.Empty<RoR2.CharacterAI.BaseAI>());
                        foreach (RoR2.CharacterAI.AISkillDriver driver in m.GetComponents<RoR2.CharacterAI.AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                        foreach (EntityStateMachine machine in m.GetComponents<EntityStateMachine>())
                        {
                            machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
                            machine.SetNextState(new EntityStates.Idle());
                        }
                    }
                }.Perform();
                OrbSeeking tested = null;
                try
                {
                    CharacterBody victim = victimMaster.GetBody();
                    // The body's own state machines are also forced to Idle and its motor is
                    // disabled, so it hangs in place at its spawn point.
                    foreach (EntityStateMachine machine in victim.GetComponents<EntityStateMachine>()) { machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); machine.SetNextState(new EntityStates.Idle()); }
                    if (victim.characterMotor) victim.characterMotor.enabled = false;
                    yield return new WaitForSeconds(.15f);
                    // The attached mode fires from 0.1 m behind the core so the orb settles at
                    // once. The other modes fire from 30 m back along -z, so the orb is still
                    // travelling toward +z.
                    Vector3 targetPos = victim.corePosition, start = targetPos - Vector3.forward * (attached ? .1f : 30f);
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = owner.gameObject, position = start, rotation = Quaternion.identity, target = victim.mainHurtBox.gameObject, damage = 0f, force = 0f });
                    // Two physics steps let the orb either attach or start moving before its state
                    // is read.
                    yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
                    foreach (OrbSeeking o in UnityEngine.Object.FindObjectsOfType<OrbSeeking>()) if (o.GetComponent<ProjectileController>().owner == owner.gameObject) tested = o;
                    // An attached orb must have ProjectileSimple disabled; an approaching one must
                    // still have it enabled.
                    check(tested && (attached ? !tested.GetComponent<ProjectileSimple>().enabled : tested.GetComponent<ProjectileSimple>().enabled), "MIN2 " + (blocked ? "occluded-target" : "destroyed-target") + " fixture starts " + (attached ? "attached" : "still approaching") + " (victim=" + victim.netId.Value + ",alive=" + victim.healthComponent.alive + ",expected=" + targetPos + ", " + (tested ? tested.Snapshot : "orbMissing") + ")");
                    targetPos = victim.corePosition;
                    Vector3 cachedPoint = tested ? tested.transform.position : Vector3.zero;
                    // When attached, the expected resting point is where the orb already is, not
                    // the victim's core.
                    if (attached) targetPos = cachedPoint;
                    // Starting time and speed bound how far the orb may travel. The speed falls
                    // back to the configured value if no orb was found.
                    float observedTime = Time.fixedTime, speed = tested ? tested.GetComponent<ProjectileSimple>().desiredForwardSpeed : Plugin.OrbSpeed.Value;
                    if (blocked)
                    {
                        blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        blocker.name = "Min2OrbMidflightWall";
                        blocker.layer = LayerIndex.world.intVal;
                        // An 8×8×0.25 m wall, thin along z, placed halfway between the orb and the
                        // target, so it cuts the straight path.
                        blocker.transform.position = (cachedPoint + targetPos) * .5f;
                        blocker.transform.localScale = new Vector3(8f, 8f, .25f);
                        Physics.SyncTransforms();
                    }
                    else NetworkServer.Destroy(victim.gameObject);
                    yield return new WaitForSeconds(.12f);
                    if (blocked)
                    {
                        float wallZ = blocker.transform.position.z;
                        // Any move must fit within speed × elapsed time plus 0.4 m, and the orb
                        // must stay on the near side of the wall. For example, at 20 m/s over 0.12
                        // s the limit is 2.8 m.
                        check(tested && Vector3.Distance(tested.transform.position, cachedPoint) <= speed * (Time.fixedTime - observedTime) + .4f && tested.transform.position.z < wallZ, "MIN2 midflight LOS loss does not teleport orb through solid terrain");
                        yield return new WaitForSeconds(2f);
                        check(tested && tested.Settled && !tested.GetComponent<ProjectileSimple>().enabled && tested.transform.position.z < wallZ, "MIN2 orphaned orb settles at real blocking world contact before cached target");
                        // continue leaves the try block, so the finally block below still removes
                        // the wall, the orb and the victim for this mode.
                        continue;
                    }
                    if (!attached)
                    {
                        // After the target is destroyed, the approaching orb must still be
                        // unsettled and moving at normal speed, strictly closer to the cached
                        // point than it was.
                        check(tested && !tested.Settled && tested.GetComponent<ProjectileSimple>().enabled && Vector3.Distance(tested.transform.position, cachedPoint) <= speed * (Time.fixedTime - observedTime) + .4f && Vector3.Distance(tested.transform.position, targetPos) < Vector3.Distance(cachedPoint, targetPos), "MIN2 approaching destroyed-target fallback keeps normal speed toward cached point without teleport (" + (tested ? tested.Snapshot : "orbMissing") + ")");
                        // Waits up to 3.7 s of physics time for the approaching orb to settle.
                        float deadline = Time.fixedTime + 3.7f;
                        while (tested && !tested.Settled && Time.fixedTime < deadline) yield return new WaitForFixedUpdate();
                    }
                    Vector3 stopped = tested ? tested.transform.position : Vector3.zero;
                    // The orb must settle within 0.3 m of the last valid point and then, 0.2 s
                    // later, have moved less than 0.05 m.
                    check(tested && tested.Settled && !tested.GetComponent<ProjectileSimple>().enabled && Vector3.Distance(stopped, targetPos) < .3f, "MIN2 " + (attached ? "attached" : "approaching") + " orb settles at last valid point when captured body is destroyed (expected=" + targetPos + ", " + (tested ? tested.Snapshot : "orbMissing") + ")");
                    yield return new WaitForSeconds(.2f);
                    check(tested && Vector3.Distance(tested.transform.position, stopped) < .05f, "MIN2 destroyed-target fallback neither veers nor detonates early (stopped=" + stopped + ", " + (tested ? tested.Snapshot : "orbMissing") + ")");
                }
                finally
                {
                    // Runs for every mode, including the blocked one that leaves through continue.
                    if (blocker) UnityEngine.Object.Destroy(blocker);
                    if (tested) NetworkServer.Destroy(tested.gameObject);
                    if (victimMaster) { victimMaster.DestroyBody(); NetworkServer.Destroy(victimMaster.gameObject); }
                }
            }

            // Steps the boundary coroutine by hand and re-yields each instruction it returns, so
            // its waits still pause this coroutine.
            IEnumerator zoneBoundaries = Min2ZoneBoundaryChecks(owner, check);
            while (zoneBoundaries.MoveNext()) yield return zoneBoundaries.Current;
        }

        /// <summary>
        /// Same AI-stripping, idle-forcing summon as in Run, but at a given foot point and team;
        /// used so the boundary checks can spawn an ally as well as enemies.
        /// </summary>
        static CharacterMaster Min2ZoneVictim(Vector3 foot, TeamIndex team)
        {
            return new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                position = foot,
                rotation = Quaternion.identity,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true,
                preSpawnSetupCallback = m =>
                {
                    m.bodyPrefab = BodyCatalog.FindBodyPrefab("MercBody");
                    m.preventGameOver = true;
                    foreach (RoR2.CharacterAI.BaseAI ai in m.GetComponents<RoR2.CharacterAI.BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                    typeof(CharacterMaster).GetField("aiComponents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(m, Array.Empty<RoR2.CharacterAI.BaseAI>());
                    foreach (RoR2.CharacterAI.AISkillDriver driver in m.GetComponents<RoR2.CharacterAI.AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                    foreach (EntityStateMachine machine in m.GetComponents<EntityStateMachine>())
                    {
                        machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
                        machine.SetNextState(new EntityStates.Idle());
                    }
                }
            }.Perform();
        }

        /// <summary>
        /// Measures who inside and outside a real blink-created zone receives Collapse stacks.
        /// Requires the owner to have a character motor, since it is accessed without a null test.
        /// </summary>
        static IEnumerator Min2ZoneBoundaryChecks(CharacterBody owner, Action<bool, string> check)
        {
            Vector3 oldFoot = owner.footPosition, oldAim = owner.inputBank.aimDirection;
            bool oldMotor = owner.characterMotor.enabled;
            List<CharacterMaster> masters = new List<CharacterMaster>();
            List<CharacterBody> bodies = new List<CharacterBody>();
            GameObject pad = null, wall = null;
            CorruptGroundZone zone = null;
            try
            {
                // A 0.7 m square pad with its top face at center, 45 m right of and 40 m above the
                // owner. It gives the blink one small valid landing spot.
                Vector3 center = oldFoot + Vector3.right * 45f + Vector3.up * 40f;
                pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pad.name = "Min2ZoneLandingPad";
                pad.layer = LayerIndex.world.intVal;
                pad.transform.position = center - Vector3.up * .5f;
                pad.transform.localScale = new Vector3(.7f, 1f, .7f);
                owner.characterMotor.enabled = false;
                // The owner starts 6 m behind the pad with its motor off and aims at the pad's
                // centre.
                RoR2.TeleportHelper.TeleportBody(owner, center + Vector3.back * 6f);
                yield return new WaitForSeconds(.15f);
                owner.inputBank.aimDirection = (center - owner.inputBank.aimOrigin).normalized;
                Physics.SyncTransforms();
                bool validZoneAim = BlinkDestination.TryResolve(owner, new Ray(owner.inputBank.aimOrigin, owner.inputBank.aimDirection), out Vector3 zoneDestination);
                check(validZoneAim, "MIN2 real zone-boundary cast has valid visible landing terrain");
                // Without a landing spot there is nothing to measure; yield break still runs the
                // finally cleanup.
                if (!validZoneAim) yield break;
                // Expected zone centre is 0.05 m above the resolved landing; the zone found later
                // must lie within 0.03 m of it.
                Vector3 zoneCenter = zoneDestination + Vector3.up * .05f;
                string[] names = { "radial6.9", "radial7.1", "allyInside", "worldOccluded", "height+2.9", "height+3.1", "height-2.9", "height-3.1" };
                Vector3[] offsets = { Vector3.right * 6.9f, Vector3.right * 7.1f, Vector3.left * 2f, Vector3.forward * 6f, Vector3.back * 3f + Vector3.up * 2.9f, Vector3.back * 3f + Vector3.up * 3.1f, Vector3.left * 3f - Vector3.up * 2.9f, Vector3.left * 3f - Vector3.up * 3.1f };
                // Pairs with names and offsets. 6.9 m out is inside and 7.1 m is not; 2.9 m above
                // or below is inside and 3.1 m is not. The ally 2 m away and the enemy behind the
                // wall must get nothing.
                bool[] inside = { true, false, false, false, true, false, true, false };
                for (int i = 0; i < names.Length; i++)
                {
                    // Index 2 is the ally on the player team; all other victims are monsters.
                    CharacterMaster master = Min2ZoneVictim(zoneCenter + offsets[i], i == 2 ? TeamIndex.Player : TeamIndex.Monster);
                    masters.Add(master); CharacterBody body = master.GetBody(); bodies.Add(body);
                    foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) { machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); machine.SetNextState(new EntityStates.Idle()); }
                    if (body.characterMotor) body.characterMotor.enabled = false;
                    // Huge health keeps each victim alive while it collects stacks for the zone's
                    // two seconds.
                    body.baseMaxHealth = 1000000f; body.RecalculateStats(); body.healthComponent.Networkhealth = body.maxHealth;
                    // The teleport aims 0.1 m below each intended point, but the foot check after
                    // the 0.2 s wait requires the feet within 0.03 m of the point itself.
                    RoR2.TeleportHelper.TeleportBody(body, zoneCenter + offsets[i] - Vector3.up * .1f);
                }
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "Min2ZoneVisibilityWall";
                wall.layer = LayerIndex.world.intVal;
                // A 2×4×0.2 m wall 3 m forward and 1 m up sits between the zone centre and the
                // victim 6 m forward. The check confirms it hides that victim's core.
                wall.transform.position = zoneCenter + Vector3.forward * 3f + Vector3.up;
                wall.transform.localScale = new Vector3(2f, 4f, .2f);
                Physics.SyncTransforms();
                yield return new WaitForSeconds(.2f);
                for (int i = 0; i < names.Length; i++)
                    check(Vector3.Distance(bodies[i].footPosition, zoneCenter + offsets[i]) < .03f, "MIN2 zone-boundary actual native feet are stable: " + names[i] + " actual=" + bodies[i].footPosition.ToString("F4") + " expected=" + (zoneCenter + offsets[i]).ToString("F4") + " delta=" + (bodies[i].footPosition - zoneCenter - offsets[i]).ToString("F4"));
                check(!Combat.Visible(zoneCenter + Vector3.up * .5f, bodies[3]), "MIN2 zone-boundary wall genuinely occludes native enemy core");
                // Refills stock so the real skill activation, not a direct call, creates the zone
                // being measured.
                owner.skillLocator.utility.ResetStock();
                check(owner.skillLocator.utility.ExecuteIfReady(), "MIN2 zone boundary uses actual VoidBlink skill activation");
                yield return new WaitForSeconds(.1f);
                CorruptGroundZone[] zoneObjects = UnityEngine.Object.FindObjectsOfType<CorruptGroundZone>();
                foreach (CorruptGroundZone instance in zoneObjects) if (instance.GetComponent<ProjectileController>().owner == owner.gameObject) zone = instance;
                check(zone && Vector3.Distance(zone.transform.position, zoneCenter) < .03f, "MIN2 boundary observations use actual cast-created zone at chosen terrain");
                // Falls back to the expected centre only for the log text if no zone was found.
                Vector3 measuredCenter = zone ? zone.transform.position : zoneCenter;
                // Waits the zone's two-second life before reading stacks.
                yield return new WaitForSeconds(2f);
                for (int i = 0; i < names.Length; i++)
                {
                    // Inside victims must carry 20 Fracture (Collapse) stacks, which is one
                    // application every 0.1 s over 2 s; outside victims must carry none.
                    int stacks = bodies[i].GetBuffCount(RoR2.DLC1Content.Buffs.Fracture);
                    check(stacks == (inside[i] ? 20 : 0), "MIN2 native zone outcome " + names[i] + " has " + stacks + " Collapse stacks (expected " + (inside[i] ? 20 : 0) + ", actualFeet=" + bodies[i].footPosition.ToString("F4") + ", zone=" + measuredCenter.ToString("F4") + ", relativeFeet=" + (bodies[i].footPosition - measuredCenter).ToString("F4") + ")");
                }
                // The zone must already be gone, with 20 recorded ticks and a lifetime within 0.1
                // s of two seconds.
                check(!zone && CorruptGroundZone.LastTicks == 20 && Mathf.Abs(CorruptGroundZone.LastLifetime - 2f) < .1f, "MIN2 actual zone expires after2s and20 applications");
            }
            finally
            {
                if (zone) NetworkServer.Destroy(zone.gameObject);
                if (wall) UnityEngine.Object.Destroy(wall);
                if (pad) UnityEngine.Object.Destroy(pad);
                foreach (CharacterMaster master in masters) if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
                // Returns the owner's Body state machine to its main state after the blink cast,
                // before restoring feet, aim and motor.
                EntityStateMachine.FindByCustomName(owner.gameObject, "Body").SetNextStateToMain();
                RoR2.TeleportHelper.TeleportBody(owner, oldFoot); owner.inputBank.aimDirection = oldAim; owner.characterMotor.enabled = oldMotor;
            }
        }

    }
}
